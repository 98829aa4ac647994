/*
 * Runs a resident's workplace duties, such as refuelling hearths, ovens and smelters from nearby
 * chests, lighting candles, working at fixtures that match the profession and carrying loose metal
 * drops into storage. TryCachedWorkTask and TryBeginMetalCollection choose a task, and
 * StartWorkActivity reserves it and starts movement toward an approach point found by probing
 * around the fixture. The started NpcWorkActivity is held in _workActivity and advanced by
 * TickWorkActivities. At delivery time, CommitWorkActivity or CommitMetalDelivery re-reads every
 * ownership, range and capacity condition before moving any item. All route probing in one pass
 * draws on the shared _workPathProbeBudget, and a helper that sets _workRouteDeferred ends the
 * whole pass.
 */
using System.Collections.Generic;
using System.Globalization;
using System;
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI : BaseAI
    {
        /// <summary>
        /// Picks at most one workplace task from the cached fixture and store lists, in priority
        /// order: blacksmith chores, tavern upkeep, bath upkeep, then per-fixture refuelling,
        /// lighting and work. Returns true only when an activity was started. After each helper, a
        /// set _workRouteDeferred ends the pass so that nothing lower in the order starts in the
        /// same pass.
        /// </summary>
        private bool TryCachedWorkTask()
        {
            // Cleared first so that the deferral checks below react only to helpers called during
            // this pass.
            _workRouteDeferred = false;
            if (!NpcProfessionUtility.IsMerchant(_npc.Profession) ||
                Time.time < _nextCachedWorkTask || WorkCustomerNearby() ||
                !InWorkRadius(transform.position)) return false;
            // Scans are throttled globally. When no slot is free, a retry is scheduled 0.05 to
            // 0.15 s later, and the random spread keeps waiting residents from all retrying on the
            // same frame.
            if (!NpcBackgroundScans.TryAcquire())
            {
                _workScanRetry = Time.time + UnityEngine.Random.Range(0.05f, 0.15f);
                return false;
            }
            //	Demand is bounded by hearth/forge fixtures and by eligible
            //	accessible-storage/ground-item queries only on the low-frequency
            //	idle task pass, not churned every AI frame.
            _nextCachedWorkTask = Time.time + (_npc.Profession == NpcProfession.Blacksmith
                ? 2f : CasualSitMinSeconds);
            // Every approach probe in this pass decrements this budget. With 32 probes and at most
            // 16 per fixture, about two full fixture searches fit in one pass.
            _workPathProbeBudget = 32;
            // Cached entries that are destroyed, that now lie outside the work radius or whose
            // store can no longer be used are pruned before any helper sees them.
            _workKnownFixtures.RemoveAll(piece => piece == null ||
                !InWorkRadius(piece.transform.position));
            _workKnownStores.RemoveAll(store => store == null ||
                !InWorkRadius(store.transform.position) ||
                !NpcFuelSupply.CanUseStore(store));
            // Each helper gets a copy of the store cache, so any sorting or filtering it does
            // leaves _workKnownStores in its cached order.
            if (TryBlacksmithChore(new List<Container>(_workKnownStores), 16)) return true;
            if (_workRouteDeferred) return false;
            var cachedFixtures = new List<Piece>();
            // The fixture list is rotated to begin at the cursor. With 5 fixtures and cursor 7,
            // ordinal 0 maps to index (7+0)%5 = 2, which gives the order 2,3,4,0,1. Masking the
            // cursor and widening to long keep the index non-negative.
            for (int ordinal = 0; ordinal < _workKnownFixtures.Count; ordinal++)
                cachedFixtures.Add(_workKnownFixtures[(int)(((long)(_workFixtureCursor &
                    int.MaxValue) + ordinal) % _workKnownFixtures.Count)]);
            PreferUnvisitedFixtures(cachedFixtures);
            if (TryTavernMaintenance(cachedFixtures, new List<Container>(_workKnownStores)))
                return true;
            if (_workRouteDeferred) return false;
            if (TryBathMaintenance(cachedFixtures,
                new List<Container>(_workKnownStores))) return true;
            if (_workRouteDeferred) return false;
            // At most two fixtures that are not cooling down are examined per pass. Cooling-down
            // fixtures are skipped without using either of the two checks.
            for (int checkedCount = 0, ordinal = 0;
                checkedCount < 2 && ordinal < cachedFixtures.Count; ordinal++)
            {
                Piece candidate = cachedFixtures[ordinal];
                if (FixtureCoolingDown(candidate)) continue;
                checkedCount++;
                // Fixtures that cannot be observed, or whose network prefab cannot be resolved,
                // are deferred so that later passes do not retry them straight away.
                if (!CanObserveWorkFixture(candidate))
                {
                    DeferFailedFixture(candidate);
                    continue;
                }
                ZNetView view = candidate.GetComponentInParent<ZNetView>();
                GameObject prefab = view == null || !view.IsValid() ? null :
                    ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab());
                if (prefab == null)
                {
                    DeferFailedFixture(candidate);
                    continue;
                }
                // Refuelling is tried before lighting or work. Ovens get fuel, then fireplaces are
                // lit, then fireplaces are fuelled. All three depend on the HouseholdRefuelling
                // setting.
                var refuelableOven = candidate.GetComponentInChildren<CookingStation>();
                if (refuelableOven != null &&
                    RoleplayNPCPlugin.Settings != null &&
                    RoleplayNPCPlugin.Settings.HouseholdRefuelling.Value &&
                    NpcOvenFuel.NeedsFuel(refuelableOven) &&
                    TryBeginWorkSupply(refuelableOven,
                        refuelableOven.m_fuelItem.gameObject.name, false,
                        new List<Container>(_workKnownStores))) return true;
                if (_workRouteDeferred) return false;
                var refuelable = candidate.GetComponentInChildren<Fireplace>();
                if (refuelable != null &&
                    RoleplayNPCPlugin.Settings != null &&
                    RoleplayNPCPlugin.Settings.HouseholdRefuelling.Value &&
                    NpcCandleLighting.NeedsLighting(refuelable) &&
                    StartWorkActivity(new NpcWorkActivity
                    {
                        Worker = this, Target = refuelable,
                        LightOnly = true
                    })) return true;
                if (_workRouteDeferred) return false;
                if (refuelable != null &&
                    RoleplayNPCPlugin.Settings != null &&
                    RoleplayNPCPlugin.Settings.HouseholdRefuelling.Value &&
                    NpcFuelSupply.NeedsFuel(refuelable) &&
                    TryBeginWorkSupply(refuelable,
                        refuelable.m_fuelItem.gameObject.name, false,
                        new List<Container>(_workKnownStores))) return true;
                if (_workRouteDeferred) return false;
                // For traders, a container on the fixture becomes the work target instead of the
                // fixture itself.
                var sale = _npc.Profession == NpcProfession.Trader
                    ? candidate.GetComponentInChildren<Container>() : null;
                // For example, a trader standing at a fixture outside their profession's list can
                // still work when it has a usable container. Any other profession defers such a
                // fixture.
                if (!NpcWorkActivityPolicy.MatchesFixture(_npc.Profession, prefab.name))
                {
                    //	A fixture that does not match the profession is only
                    //	usable when a trader can work at an accessible container.
                    if (sale == null || !NpcFuelSupply.CanUseStore(sale))
                    {
                        DeferFailedFixture(candidate);
                        continue;
                    }
                }
                var activity = new NpcWorkActivity
                {
                    Worker = this,
                    Target = sale == null ? (Component)candidate : sale
                };
                if (StartWorkActivity(activity))
                {
                    // The cursor advances whether or not an activity started, so the next pass
                    // begins its rotation one fixture later. The 0x7fffffff mask wraps the value
                    // back into the non-negative range.
                    _workFixtureCursor = (_workFixtureCursor + 1) & 0x7fffffff;
                    return true;
                }
                if (_workRouteDeferred) return false;
            }
            _workFixtureCursor = (_workFixtureCursor + 1) & 0x7fffffff;
            return false;
        }

        /// <summary>
        /// Records the latest outcome and logs it together with the seconds left until
        /// _nextWorkActivity. The remaining time is clamped at zero, so an overdue scan shows as
        /// 0s.
        /// </summary>
        private void ReportWorkResult(string reason)
        {
            _workLastResult = reason;
            RoleplayNPCPlugin.DebugLog("[Workplace t=" + Time.time.ToString("F1") +
                "] " + _npc.DisplayName + ": " + reason +
                "; next bounded scan in " + Mathf.Max(0f, _nextWorkActivity -
                Time.time).ToString("F0") + "s.");
        }

        /// <summary>
        /// Starts a supply run that carries one item of the given prefab from a stocked chest to
        /// the target. The fixture approach is checked once before any chest, so an unreachable
        /// target is deferred without probing chests. At most 8 stocked chests are tried, nearest
        /// to the worker first.
        /// </summary>
        private bool TryBeginWorkSupply(Component target, string prefab, bool ore,
            List<Container> stores)
        {
            // Stores are rescanned across the work radius. For fuel (ore false), FindWorkStores
            // also requests fuel store access. A null result means the scan exceeded its candidate
            // limit.
            stores = FindWorkStores(!ore); if (stores == null) return false;
            stores.Sort((a, b) => Vector3.Distance(transform.position, a.transform.position)
                .CompareTo(Vector3.Distance(transform.position, b.transform.position)));
            var supplied = stores.FindAll(store => NpcFuelSupply.FindFuel(store,
                prefab) != null);
            if (supplied.Count == 0)
            {
                _workLastResult = "no accessible stored " + prefab; return false;
            }
            if (!TryWorkFixtureApproach(target.transform, out _, out _, out string reason))
            {
                _workLastResult = target.name + ": " + reason;
                DeferFailedFixture(target);
                return false;
            }
            int checkedSources = 0;
            foreach (var store in supplied)
            {
                // Fuel is looked up again just before each attempt, because an earlier failed
                // attempt may have changed what the chest holds.
                if (NpcFuelSupply.FindFuel(store, prefab) == null) continue;
                if (++checkedSources > 8 || _workPathProbeBudget <= 0) break;
                var activity = new NpcWorkActivity { Worker = this, Source = store,
                    Store = store, Target = target, Prefab = prefab, Ore = ore };
                if (StartWorkActivity(activity)) return true;
                if (_workRouteDeferred) return false;
            }
            return false;
        }

        /// <summary>
        /// Admits and starts one activity. It checks admission, that no work or home serving is
        /// already running, work authority, and the target and source. It then finds an approach,
        /// reserves the fixture through activity.Start and enters movement.
        /// </summary>
        private bool StartWorkActivity(NpcWorkActivity activity)
        {
            if (!CanAdmitResidentActivity(out string admissionReason)) return false;
            // The ReferenceEquals check separates "no source given" from a source that was
            // assigned but whose Unity object has since been destroyed, which compares equal to
            // null under Unity's overloaded ==. Only the destroyed case is rejected.
            if (_workActivity != null || HasHomeServing || !WorkAuthority() ||
                activity.Target == null || (!ReferenceEquals(activity.Source, null) &&
                activity.Source == null)) return false;
            // Plain fixture work, meaning no prefab to carry and no lighting, is refused at
            // cooking stands that lack heat or fuel.
            if (activity.Prefab == null && !activity.LightOnly &&
                !NpcCookingDisplay.CanWorkAt(activity.Target))
            {
                _workLastResult = activity.Target.name +
                    ": cooking needs working heat beneath the stand or fuel in the oven";
                return false;
            }
            // With a source, the worker walks to the source first (the chest or drop). Otherwise
            // the worker walks straight to the target.
            Component destination =
                activity.Source == null ? activity.Target : activity.Source;
            if (!TryWorkFixtureApproach(destination.transform, out Vector3 approach,
                out _, out string reason))
            {
                _workLastResult = destination.name + ": " + reason;
                DeferFailedFixture(activity.Target);
                return false;
            }
            //	Never walk to an approach point that is exposed to the rain.
            if (NpcShelter.Raining && !NpcShelter.Covered(approach)) return false;
            // Start fails when the fixture is already reserved. That fixture is then deferred like
            // one with no route.
            if (!activity.Start(CreateWorkActivityHost(activity), approach))
            {
                _workLastResult = destination.name + ": fixture already reserved";
                DeferFailedFixture(activity.Target);
                return false;
            }
            CancelSeatingActivity(true);
            // If the resident's start is deferred after reservation, the activity is cancelled so
            // it does not stay started without being tracked in _workActivity.
            if (DeferResidentActivityStart())
            {
                activity.Cancel(); return false;
            }
            _rainShelter = _shelterWalking = false;
            _workActivity = activity; _smithIdleSince = -1f;
            // The log names the task type. An ItemDrop destination means collecting metal, and any
            // other destination with a prefab means supplying the target.
            ReportWorkResult("approaching " + destination.name +
                (activity.Prefab == null ? "; task=fixture work" :
                    "; task=" + (destination is ItemDrop ? "collect "
                                : "supply ") + activity.Prefab +
                    " -> " + activity.Target.name));
            EnterMovementState(ResidentState.MovingToPointOfInterest,
                approach, 180f);
            return true;
        }

        /// <summary>
        /// Searches up to 16 points in two rings around the fixture and returns the first one that
        /// the territory check validates and that lies within 2.5 m, is clear of the avoided point,
        /// is in front of an oven where relevant and has a clear line to the fixture. reason holds
        /// the last rejection cause.
        /// </summary>
        private bool TryWorkFixtureApproachImmediate(Transform fixture, out Vector3 approach,
            out float length, out string reason, Vector3? avoid = null,
            int firstProbe = 0, int probeCount = 16)
        {
            approach = Vector3.zero; length = 0f; reason = "no safe workplace approach";
            if (fixture == null || !InWorkRadius(fixture.position)) return false;
            // The previous flag is saved and restored in finally, so a nested probe leaves
            // _checkingWorkRoute as its caller had it, even on an early return.
            bool wasProbing = _checkingWorkRoute;
            _checkingWorkRoute = true;
            try
            {
                // The probe frame faces from the fixture toward the worker. When the worker is
                // within 0.1 m horizontally (squared length under 0.01), the fixture's forward is
                // used instead to avoid normalising a near-zero vector.
                Vector3 flat = transform.position - fixture.position; flat.y = 0f;
                flat = flat.sqrMagnitude < 0.01f ? fixture.forward : flat.normalized;
                bool oven = NpcOvenApproach.IsOven(fixture);
                Vector3 origin = NpcWallTorchApproach.FloorOrigin(fixture);
                if (oven && !NpcOvenApproach.TryFront(fixture, out origin, out flat))
                {
                    reason = "oven has no usable front interaction marker";
                    return false;
                }
                Vector3 perpendicular = Vector3.Cross(Vector3.up, flat);
                // firstProbe and probeCount allow a partial sweep, but the ordinal is capped at 16
                // in every case. For example, firstProbe 12 with probeCount 16 tests ordinals 12
                // to 15 only.
                for (int ordinal = firstProbe; ordinal < Mathf.Min(16,
                    firstProbe + probeCount); ordinal++)
                {
                    // The budget is checked and decremented before every probe, so exhaustion can
                    // stop a search part way through its rings.
                    if (_workPathProbeBudget-- <= 0)
                    {
                        reason = "workplace route probe budget exhausted; retry later";
                        return false;
                    }
                    //	Two rings of eight probes around the fixture: 1.0/1.6m on
                    //	ordinary fixtures, 2.0/2.4m around a bath. Ovens use their
                    //	own front-facing probe angles.
                    float angle = oven
                        ? NpcOvenApproach.ProbeAngle(ordinal % 8) * Mathf.Deg2Rad
                        : (ordinal % 8) * Mathf.PI * 0.25f;
                    // For example, ordinal 10 on an ordinary fixture gives angle (10%8)*45° = 90°
                    // at ConversationDistance, which puts the probe along the perpendicular axis
                    // in the outer ring.
                    float distance = NpcBathFuel.IsBath(fixture)
                        ? (ordinal < 8 ? 2f : 2.4f)
                        : (ordinal < 8 ? 1f : ConversationDistance);
                    Vector3 probe = origin + (flat * Mathf.Cos(angle) +
                        perpendicular * Mathf.Sin(angle)) * distance;
                    if (!InWorkRadius(probe) || !TryValidateApproach(probe,
                        NpcWorkTerritory.Center(_npc), NpcWorkTerritory.Radius(_npc),
                        null, null, out approach, out length, out reason)) continue;
                    // Validation can snap the probe onto the navigation surface, so the snapped
                    // point is checked again for the work radius and the 2.5 m use range.
                    if (!InWorkRadius(approach) || Vector3.Distance(approach,
                        fixture.position) > 2.5f)
                    {
                        reason = "reachable approach is outside fixture use range";
                        continue;
                    }
                    if (avoid.HasValue && Vector3.Distance(approach,
                        avoid.Value) < 0.7f)
                    {
                        reason = "approach repeats the stalled route"; continue;
                    }
                    //	Snapping can move an oven approach to either side or
                    //	behind the oven. Accept only one that is genuinely in front.
                    if (!NpcOvenApproach.Allows(fixture, approach))
                    {
                        reason = "oven front is blocked or navigation snapped beside/behind it";
                        continue;
                    }
                    if (!HasClearFixtureLine(fixture, approach))
                    {
                        reason = "fixture interaction is blocked by an obstacle";
                        continue;
                    }
                    return true;
                }
                return false;
            }
            finally { _checkingWorkRoute = wasProbing; }
        }

        /// <summary>
        /// Returns true when a work activity exists and received this tick, and false when there is
        /// nothing to advance.
        /// </summary>
        private bool TickWorkActivities(float dt)
        {
            if (_workActivity == null) return false;
            _workActivity.Tick(dt); return true;
        }

        private bool TryRecoverWorkApproach()
        {
            return _workActivity != null && _workActivity.TryRecover();
        }

        /// <summary>
        /// Containers need store access, and drops must be collectible metal. Any other component
        /// needs server ownership and must lie outside protected areas.
        /// </summary>
        private bool HasWorkFixtureAccess(Component fixture)
        {
            var store = fixture as Container;
            if (store != null) return NpcFuelSupply.CanUseStore(store);
            var drop = fixture as ItemDrop;
            if (drop != null) return CanCollectMetal(drop);
            return NpcFuelSupply.HasServerOwnership(fixture) &&
                !NpcFuelSupply.IsProtected(fixture.transform.position);
        }

        private bool CanObserveWorkFixture(Component fixture)
        {
            //	Containers and drops need actual access; other fixtures only
            //	need to be observable, their approach is checked separately.
            return fixture is Container || fixture is ItemDrop
                ? HasWorkFixtureAccess(fixture)
                : NpcWorkFixtureAccess.CanObserve(fixture);
        }

        /// <summary>
        /// Responds to being pushed while working by entering idle. The stop emote and the
        /// complaint run only if no work activity remains after EnterIdle, and the complaint is
        /// limited to once per CasualSitMinSeconds.
        /// </summary>
        private void InterruptPushedWork()
        {
            EnterIdle();
            if (_workActivity != null) return;
            var anim = m_character == null ? null : m_character.GetZAnim();
            if (anim != null) anim.SetTrigger("emote_stop");
            if (_npc != null && Time.time >= _nextWorkPushReply)
            {
                _nextWorkPushReply = Time.time + CasualSitMinSeconds;
                _npc.Say("Hey, don't push!", 4f, -1, false);
            }
        }

        /// <summary>
        /// Home serving is cancelled first. When no activity exists, lingering work effects are
        /// still cleared directly.
        /// </summary>
        private void CancelWorkActivity()
        {
            CancelHomeServing();
            var activity = _workActivity;
            if (activity != null) activity.Cancel();
            else ClearWorkActivityEffects();
        }

        /// <summary>
        /// Checks that one more unit fits. Fuel needs the smelter's own fuel prefab and fuel+1
        /// within m_maxFuel: with max 10, fuel 9 passes and fuel 9.5 fails. Ore needs the queue
        /// below m_maxOre and a conversion recipe that takes this prefab.
        /// </summary>
        private static bool SmelterHasRoom(Smelter smelter, string prefab, bool ore)
        {	//	Ownership and protection are the pre-path admissibility decision;
            //	checking them again at commit could silently transfer supplies.
            if ((ore ? !NpcFuelSupply.HasServerOwnership(smelter) :
                    !NpcFuelTarget.CanAccess(smelter)) ||
                NpcFuelSupply.IsProtected(smelter.transform.position)) return false;
            ZDO zdo = smelter.GetComponentInParent<ZNetView>().GetZDO();
            if (!ore)
            {
                return !string.IsNullOrEmpty(prefab) &&
                    smelter.m_fuelItem != null &&
                    smelter.m_fuelItem.gameObject.name == prefab &&
                    zdo.GetFloat(ZDOVars.s_fuel, 0f) >= 0f &&
                    zdo.GetFloat(ZDOVars.s_fuel, 0f) + 1f <= smelter.m_maxFuel;
            }
            if (zdo.GetInt(ZDOVars.s_queued, 0) >= smelter.m_maxOre) return false;
            foreach (var recipe in smelter.m_conversion)
                if (recipe.m_from != null &&
                    recipe.m_from.gameObject.name == prefab) return true;
            return false;
        }

        /// <summary>
        /// Delivers one fuel or ore unit from the store to the target once the worker has visited
        /// the source. Every live reference is rechecked first. The reservation is released before
        /// the item leaves the chest, and the chest is saved afterwards.
        /// </summary>
        private bool CommitWorkActivity(NpcWorkActivity activity)
        {	//	The retained Component refs are intentionally rechecked here:
            //	a worker can move before release.
            if (!CurrentWorkCommit(activity) || !activity.VisitedSource ||
                activity.Store == null || !NpcFuelSupply.CanUseStore(activity.Store) ||
                WorkSaveContainer == null ||
                !InWorkRadius(activity.Store.transform.position) ||
                activity.Source == null || Vector3.Distance(activity.Source.transform.position,
                activity.SourcePosition) > 0.5f || !HasClearFixtureLine(
                activity.Target.transform, transform.position)) return false;
            var drop = activity.Source as ItemDrop;
            // When the source is an item drop, the run is a metal pickup, so the rest of the
            // commit goes to CommitMetalDelivery.
            if (drop != null) return CommitMetalDelivery(activity, drop);
            ItemDrop.ItemData supply = NpcFuelSupply.FindFuel(activity.Store,
                activity.Prefab);
            if (supply == null) return false;
            var fireplace = activity.Target as Fireplace;
            var smelter = activity.Target as Smelter;
            var oven = activity.Target as CookingStation;
            if (fireplace != null && (!NpcFuelSupply.NeedsFuel(fireplace) ||
                fireplace.m_fuelItem.gameObject.name != activity.Prefab)) return false;
            if (smelter != null &&
                !SmelterHasRoom(smelter, activity.Prefab, activity.Ore)) return false;
            if (oven != null && (!NpcOvenFuel.NeedsFuel(oven) ||
                oven.m_fuelItem.gameObject.name != activity.Prefab)) return false;
            // The target must be a fireplace, smelter or cooking station, and each kind is
            // rechecked for current need and matching fuel prefab.
            if (fireplace == null && smelter == null && oven == null) return false;
            //	Ore can only be delivered to a smelter.
            if (activity.Ore && smelter == null) return false;
            if (!WorkCommitSourceValid(activity)) return false;
            NpcWorkReservations.Release(activity);
            if (!activity.Store.GetInventory().RemoveItem(supply, 1))
                return false;
            var targetZdo = activity.Target.GetComponentInParent<ZNetView>().GetZDO();
            // Ore is appended to the smelter's queue. With queued 3, the prefab is written under
            // "item3" and the count becomes 4, so the keys run item0 to itemN-1. The cheated flag
            // is copied from the unit removed.
            if (activity.Ore)
            {
                int queued = targetZdo.GetInt(ZDOVars.s_queued, 0);
                targetZdo.Set("item" + queued.ToString(CultureInfo.InvariantCulture),
                    activity.Prefab);
                targetZdo.Set(ZDOVars.s_queued, queued + 1);
                targetZdo.Set(ZDOVars.s_cheatedQueued, supply.m_cheated);
            }
            else NpcFuelTarget.AddOne(activity.Target);
            // WorkSaveContainer is invoked with no arguments on the store after its inventory
            // changed.
            WorkSaveContainer.Invoke(activity.Store, null);
            ReportWorkResult("delivered one " + activity.Prefab + " to " + activity.Target.name +
                " at " + activity.Target.transform.position.ToString("F1"));
            return true;
        }

        /// <summary>
        /// A drop is collectible only when an ownership refresh succeeds first and the refreshed
        /// drop then passes the metal checks.
        /// </summary>
        private static bool CanCollectMetal(ItemDrop drop)
        {
            return RefreshOwnedDrop(drop) && CanCollectLoadedMetal(drop);
        }

        /// <summary>
        /// Requires an active, non-empty metal drop that is not on a ship and not in a protected
        /// area. The server must own it and it must have spawned at least 100,000,000 ticks (10 s)
        /// ago. It also counts only when settled: a squared velocity under 0.04 means slower than
        /// 0.2 m/s.
        /// </summary>
        private static bool CanCollectLoadedMetal(ItemDrop drop)
        {
            if (drop == null || !drop.gameObject.activeInHierarchy ||
                drop.m_itemData == null || drop.m_itemData.m_stack <= 0 ||
                drop.m_itemData.m_dropPrefab == null ||
                !NpcWorkActivityPolicy.IsMetal(drop.m_itemData.m_dropPrefab.name) ||
                drop.GetComponentInParent<Ship>() != null ||
                NpcFuelSupply.IsProtected(drop.transform.position)) return false;
            var view = drop.GetComponent<ZNetView>();
            var body = drop.GetComponent<Rigidbody>();
            if (view != null && view.IsValid() && view.IsOwner() && ZNet.instance != null &&
                ZNet.instance.IsServer() && view.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) <=
                ZNet.instance.GetTime().Ticks - 100000000L && drop.CanPickup(false))
                return body == null || body.linearVelocity.sqrMagnitude < 0.04f;
            return false;
        }

        /// <summary>
        /// Only the server's owned copy is reloaded. Ownership is checked again after the invoke
        /// because the reload itself may change it.
        /// </summary>
        private static bool RefreshOwnedDrop(ItemDrop drop)
        {
            if (drop == null || WorkLoadDrop == null || ZNet.instance == null ||
                !ZNet.instance.IsServer()) return false;
            var view = drop.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;
            //	Public refresh can hand ownership away. Private Load is the
            //	game's cached ItemDrop state mutator, not another physics poke.
            WorkLoadDrop.Invoke(drop, null);
            return view.IsValid() && view.IsOwner();
        }

        /// <summary>
        /// Collects distinct usable chests from pieces in the work radius. Null means more than
        /// WorkCandidateLimit usable chests were found, and callers treat that as an aborted scan
        /// rather than as an empty area.
        /// </summary>
        private List<Container> FindWorkStores(bool acquireFuelAccess = false)
        {
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(_npc.WorkPosition, _npc.WorkRadius, pieces);
            var stores = new List<Container>();
            foreach (var piece in pieces)
            {
                if (piece == null) continue;
                Container store = piece.GetComponentInChildren<Container>();
                //	Fuel access is requested for every container in the work
                //	radius, including ones rejected below.
                if (store != null && acquireFuelAccess && InWorkRadius(
                    store.transform.position)) NpcFuelStoreAccess.TryAcquire(store);
                if (store == null || !InWorkRadius(store.transform.position) ||
                    !NpcFuelSupply.CanUseStore(store) || stores.Contains(store)) continue;
                if (stores.Count >= WorkCandidateLimit)
                {
                    ReportWorkResult("storage scan exceeds " +
                        WorkCandidateLimit + " accessible chests; narrow the work radius");
                    return null;
                }
                stores.Add(store);
            }
            return stores;
        }

        /// <summary>
        /// Scans item-layer colliders in the work radius and takes up to 4 collectible metal drops.
        /// For each drop it tries to start a run that carries the drop into a chest. The shared
        /// _workDrops buffer is cleared on every exit so it holds no stale references.
        /// </summary>
        private bool TryBeginMetalCollection(List<Container> stores)
        {
            int length = Physics.OverlapSphereNonAlloc(_npc.WorkPosition,
                _npc.WorkRadius, _workDrops, LayerMask.GetMask("item"),
                QueryTriggerInteraction.Ignore);
            bool storesLoaded = false;
            int metalFound = 0;
            for (int index = 0; index < length && metalFound < 4; index++)
            {
                var drop = _workDrops[index] == null ? null :
                    _workDrops[index].GetComponentInParent<ItemDrop>();
                if (drop == null || !InWorkRadius(drop.transform.position) ||
                    !CanCollectMetal(drop)) continue;
                metalFound++;
                // Stores are loaded once, on the first collectible drop, and reused for later
                // drops. A null or empty result ends the scan.
                if (!storesLoaded)
                {
                    stores = FindWorkStores();
                    storesLoaded = true;
                    if (stores == null || stores.Count == 0) break;
                }
                string prefab = drop.m_itemData.m_dropPrefab.name;
                var hasMetal = new Dictionary<Container, bool>();
                foreach (var store in stores)
                    hasMetal[store] = NpcFuelSupply.FindFuel(store, prefab) != null;
                bool anyMatch = hasMetal.ContainsValue(true);
                //	Nearby empty containers do not compete with a nearby same-alloy stash.
                //	Fall back to nearest capacity only when no accessible store already
                //	stocks this exact metal, e.g. a residence's first acquisition.
                stores.Sort((a, b) =>
                {
                    bool aMatch = hasMetal[a];
                    bool bMatch = hasMetal[b];
                    if (aMatch != bMatch) return aMatch ? -1 : 1;
                    return Vector3.Distance(drop.transform.position, a.transform.position)
                        .CompareTo(Vector3.Distance(drop.transform.position, b.transform.position));
                });
                int checkedSources = 0;
                foreach (var store in stores)
                {
                    if (anyMatch && !hasMetal[store]) continue;
                    NpcFuelSupply.FindFuel(store, prefab);
                    string storePlace = prefab + " storage at " +
                        store.transform.position.ToString("F1");
                    if (!CanStoreOne(store.GetInventory(), drop.m_itemData))
                    { ReportWorkResult(storePlace + ": no compatible capacity"); continue; }
                    // After 8 chests with room, or once the probe budget is spent, no further
                    // chests are tried for this drop.
                    if (++checkedSources > 8 || _workPathProbeBudget <= 0) break;
                    if (!TryWorkFixtureApproach(store.transform, out _, out _,
                        out string reason))
                    {
                        if (_workRouteDeferred)
                        {
                            System.Array.Clear(_workDrops, 0, _workDrops.Length);
                            return false;
                        }
                        ReportWorkResult(storePlace + ": " + reason); continue;
                    }
                    if (StartWorkActivity(new NpcWorkActivity { Worker = this,
                        Source = drop, Target = store, Store = store, Prefab = prefab }))
                    {
                        ReportWorkResult(storePlace + (anyMatch
                            ? "; matching metal" : "; no matching metal in accessible work-area chests"));
                        System.Array.Clear(_workDrops, 0, _workDrops.Length); return true;
                    }
                    if (_workRouteDeferred)
                    {
                        System.Array.Clear(_workDrops, 0, _workDrops.Length);
                        return false;
                    }
                }
            }
            System.Array.Clear(_workDrops, 0, _workDrops.Length);
            return false;
        }

        /// <summary>
        /// Reports room for one unit when a stack with the same name, quality and world level is
        /// below its max size, or when item count is below width times height. For example, an 8x4
        /// chest holding 31 stacks still has a free slot.
        /// </summary>
        private static bool CanStoreOne(Inventory inventory, ItemDrop.ItemData item)
        {
            if (inventory == null || item == null) return false;
            foreach (var existing in inventory.GetAllItems())
                if (existing.m_shared.m_name == item.m_shared.m_name &&
                    existing.m_quality == item.m_quality &&
                    existing.m_worldLevel == item.m_worldLevel &&
                    existing.m_stack < existing.m_shared.m_maxStackSize) return true;
            return inventory.GetAllItems().Count <
                inventory.GetWidth() * inventory.GetHeight();
        }

        /// <summary>
        /// Moves up to three units of the drop into the chest. Each unit is taken off the drop
        /// before it is added, and the drop's stack is restored if the add fails. The chest is
        /// saved only when something moved, and the drop object is destroyed once its stack reaches
        /// zero.
        /// </summary>
        private bool CommitMetalDelivery(NpcWorkActivity activity, ItemDrop drop)
        {	//	Every storage predicate is re-read at commit.
            if (!CurrentWorkCommit(activity) || !CanCollectMetal(drop) ||
                !InWorkRadius(drop.transform.position) ||
                drop.m_itemData.m_dropPrefab.name != activity.Prefab ||
                Vector3.Distance(drop.transform.position,
                    activity.SourcePosition) > 0.5f) return false;
            // Collectibility and capacity are read again after the first round of checks, just
            // before the reservation is released.
            NpcFuelSupply.FindFuel(activity.Store, activity.Prefab);
            var inventory = activity.Store.GetInventory();
            if (!CanCollectMetal(drop) ||
                drop.m_itemData.m_dropPrefab.name != activity.Prefab ||
                !NpcFuelSupply.CanUseStore(activity.Store) ||
                !CanStoreOne(inventory, drop.m_itemData)) return false;
            if (!WorkCommitSourceValid(activity)) return false;
            NpcWorkReservations.Release(activity);
            //	Move up to three units per visit; stop as soon as the batch is
            //	no longer valid or the store runs out of room.
            int stored = 0;
            for (int iteration = 0; iteration < 3 && drop.m_itemData.m_stack > 0;
                iteration++)
            {
                // From the second unit on, the batch continues only while the activity, authority,
                // metal drop and ranges all still hold. With a stack of 2, two units move and the
                // emptied drop is destroyed.
                if (iteration > 0 && !CanContinueMetalBatch(activity, drop)) break;
                if (!CanStoreOne(inventory, drop.m_itemData)) break;
                var unit = drop.m_itemData.Clone(); unit.m_stack = 1;
                int before = drop.m_itemData.m_stack;
                drop.SetStack(before - 1);
                if (!inventory.AddItem(unit)) { drop.SetStack(before); break; }
                stored++;
            }
            if (stored > 0) WorkSaveContainer.Invoke(activity.Store, null);
            if (drop.m_itemData.m_stack == 0)
                ZNetScene.instance.Destroy(drop.gameObject);
            return stored > 0;
        }

        /// <summary>
        /// A commit belongs to this worker only when the activity is still active, is the one held
        /// in _workActivity, this side has work authority and the reservation is still owned.
        /// </summary>
        private bool CurrentWorkCommit(NpcWorkActivity activity)
        {
            return activity != null && activity.Active &&
                ReferenceEquals(_workActivity, activity) && WorkAuthority() &&
                NpcWorkReservations.Owns(activity);
        }

        private bool WorkCommitSourceValid(NpcWorkActivity activity)
        {
            return WorkCommitInRange(activity) && CurrentWorkCommit(activity);
        }

        /// <summary>
        /// Same live checks as a commit, except reservation ownership, which was released before
        /// the batch loop began.
        /// </summary>
        private bool CanContinueMetalBatch(NpcWorkActivity activity, ItemDrop drop)
        {
            return activity.Active && ReferenceEquals(_workActivity, activity) &&
                WorkAuthority() && CanCollectLoadedMetal(drop) &&
                drop.m_itemData.m_dropPrefab.name == activity.Prefab &&
                WorkCommitInRange(activity);
        }

        /// <summary>
        /// Source, store and target must still exist inside the work radius, with the source moved
        /// no more than 0.5 m. The worker must be within 2.75 m of the target and 1 m of the
        /// approach point, with a clear line to the target.
        /// </summary>
        private bool WorkCommitInRange(NpcWorkActivity activity)
        {
            return activity.Source != null && activity.Store != null &&
                NpcFuelSupply.CanUseStore(activity.Store) &&
                InWorkRadius(activity.Store.transform.position) &&
                InWorkRadius(activity.Source.transform.position) &&
                Vector3.Distance(activity.Source.transform.position,
                    activity.SourcePosition) <= 0.5f &&
                activity.Target != null && InWorkRadius(activity.Target.transform.position) &&
                Vector3.Distance(transform.position,
                    activity.Target.transform.position) <= 2.75f &&
                Vector3.Distance(transform.position, activity.Approach) <= 1f &&
                HasClearFixtureLine(activity.Target.transform, transform.position);
        }
    }
}
