/*
 * Handles a resident's home-side routines: a throttled warning about low wood and resin in nearby
 * chests, retries and a no-bed fallback for the harlot visit, a once-per-day free meal gift to a
 * seated spouse, bath-seat footprint checks, and a short direct-walk test. The meal gift runs in
 * three stages across ticks. TickHomeServing first scans chairs and builds a HomeMealPlan. It then
 * probes approach directions under a route-budget ticket. StartHomeServing finally turns the plan
 * into an NpcWorkActivity, which is ticked until it ends. The plan, the activity, the
 * ServingGuests map keyed by guest and the gift day stored on the NPC's ZDO under
 * HomeServingGiftDay are shared by all these steps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI : BaseAI
    {
        /// <summary>
        /// Sums wood and resin from storage in the work area (while the NPC should stay at work) or
        /// the home area. It speaks a warning only when the same shortage is seen on two scans in a
        /// row for the same center and radius. After speaking, it waits 300 seconds before another
        /// warning.
        /// </summary>
        private void TickFuelStockWarning()
        {
            // Scans run only on the owning server, while the NPC is idle or at a point of interest
            // and has no social, work, trade, sleep or social-time business.
            if (Time.time < _nextFuelStockCheck || Time.time < _nextFuelStockWarning || _npc == null
                || !_npc.AutonomousEnabled || _npc.IsSpeechActive || _worldReactionActive
                || ((_state != ResidentState.Idle) && (_state != ResidentState.AtPointOfInterest))
                || Social.Target != null || ConversationInviter != null || HasWorkSocial || HasWorkActivity
                || NpcSchedule.IsSleepTime(_npc) || NpcSocialSchedule.IsSocialTime(_npc)
                || NpcProfessionProtocol.HasActiveTradeCustomer(_npc)
                || ZNet.instance == null || !ZNet.instance.IsServer() || _npc.View == null
                || !_npc.View.IsValid() || !_npc.View.IsOwner())
                return;
            // The background-scan budget is shared. When it is exhausted, the check is retried
            // after 0.1 to 0.3 seconds instead of waiting the full 30-second interval.
            if (!NpcBackgroundScans.TryAcquire())
            {
                _nextFuelStockCheck = Time.time + UnityEngine.Random.Range(0.1f, 0.3f);
                return;
            }
            // The 30-second interval is set before scanning, so every early return below still
            // waits for the next regular check.
            _nextFuelStockCheck = Time.time + 30f;
            bool professionSupply = _npc.HasWorkplace && NpcProfessionProtocol.ShouldRemainAtWork(_npc);
            Vector3 center = professionSupply ? _npc.WorkPosition : _npc.HomePosition;
            float radius = professionSupply ? _npc.WorkRadius : _npc.HomeRadius;
            // The NPC must itself stand inside the area it is checking, measured on the horizontal
            // plane.
            if (Utils.DistanceXZ(transform.position, center) > radius)
                return;
            List<Piece> pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(center, radius, pieces);
            HashSet<Container> containers = new HashSet<Container>();
            int wood = 0, resin = 0;
            foreach (Piece piece in pieces)
            {
                if (piece == null) continue;
                Container container = piece.GetComponentInChildren<Container>();
                // The HashSet keeps each container to one count even when several pieces lead to
                // it. Containers more than 12 units above or below the center are ignored.
                if (container == null || !NpcFuelSupply.CanUseStore(container)
                    || Utils.DistanceXZ(container.transform.position, center) > radius
                    || Mathf.Abs(container.transform.position.y - center.y) > 12f
                    || !containers.Add(container))
                    continue;
                // With more containers than the candidate limit, the scan gives up and drops any
                // pending observation, so no warning is spoken.
                if (containers.Count > WorkCandidateLimit)
                {
                    _observedFuelShortage = null;
                    return;
                }
                NpcFuelSupply.FindFuel(container, "Wood");
                Inventory inventory = container.GetInventory();
                // A container without an inventory aborts the whole scan and resets the pending
                // observation.
                if (inventory == null)
                {
                    _observedFuelShortage = null;
                    return;
                }
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item.m_dropPrefab == null || item.m_stack <= 0)
                        continue;
                    // Each stack adds at most 5. For example, wood stacks of 3 and 40 add up to 8,
                    // so a single large stack already meets the threshold of 5.
                    if (item.m_dropPrefab.name == "Wood") wood += Mathf.Min(item.m_stack, 5);
                    if (item.m_dropPrefab.name == "Resin") resin += Mathf.Min(item.m_stack, 5);
                }
                // Once both totals reach 5, the remaining containers are skipped and any pending
                // shortage is cleared.
                if (wood >= 5 && resin >= 5)
                {
                    _observedFuelShortage = null;
                    return;
                }
            }
            // No usable containers means there is nothing to warn about, and any half-confirmed
            // shortage is dropped.
            if (containers.Count == 0)
            {
                _observedFuelShortage = null;
                return;
            }
            // A null result from the policy returns without touching the pending observation.
            string shortage = NpcFuelStockPolicy.Warning(wood, resin, professionSupply);
            if (shortage == null) return;
            // Consecutive observations prevent one transient chest move from becoming a village warning.
            if (shortage != _observedFuelShortage || center != _observedFuelCenter || radius != _observedFuelRadius)
            {
                // First sighting: the shortage is only recorded here. The next scan, 30 seconds
                // later, must match it before anything is said.
                _observedFuelShortage = shortage;
                _observedFuelCenter = center;
                _observedFuelRadius = radius;
                return;
            }
            // Second matching sighting: the pending shortage is cleared, further warnings are
            // blocked for 300 seconds, and the line is shown for 6 seconds.
            _observedFuelShortage = null;
            _nextFuelStockWarning = Time.time + 300f;
            _npc.Say(shortage, 6f);
        }

        /// <summary>
        /// Re-sends a harlot who is walking to a bed for a visit back to the bed's approach point,
        /// provided the visit, the peer, the bed and the NPC's own condition are all still valid.
        /// The remaining service timer, at least 0.5 seconds, becomes the movement timeout. The
        /// navigation cache is invalidated so a new path is computed. It returns false, changing
        /// nothing, when any condition fails.
        /// </summary>
        private bool TryRetryHarlotApproach(string reason)
        {
            if (!_harlotService || _harlotServiceCompleted || _harlotServiceTimer <= 0f
                || _state != ResidentState.MovingToBed || _worldReactionActive || _npc == null
                || _npc.Profession != NpcProfession.Harlot || !_npc.AutonomousEnabled
                || m_character == null || m_character.IsDead() || m_character.IsSwimming()
                || IsDangerEventAt(transform.position)
                || !NpcProfessionProtocol.IsPeerAvailable(_harlotServicePeer, _harlotServicePlayer)
                || _bedTarget == null || _bedTarget.SleepPoint == null || !CanContinueSleep(true))
                return false;
            StopWalking();
            EnterMovementState(ResidentState.MovingToBed, _bedTarget.ApproachPoint, Mathf.Max(0.5f, _harlotServiceTimer));
            NpcNavigationCache.Invalidate(this, Time.time);
            _lastActivityFailure = "visit approach: " + reason;
            return true;
        }

        /// <summary>
        /// Covers a harlot who should be at work but has no assigned bed. Whenever that applies, it
        /// returns true with a reason, even if it leaves the NPC untouched. Otherwise it leaves the
        /// workstation, requests the errand/home work-route fallback once, and now and then tells a
        /// nearby visible player why the service is unavailable.
        /// </summary>
        private bool TryMissingHarlotBedFallback(out string reason)
        {
            reason = null;
            if (_npc == null || _npc.Profession != NpcProfession.Harlot || !_npc.AssignedBedId.IsNone()
                || !_npc.HasWorkplace || !NpcProfessionProtocol.ShouldRemainAtWork(_npc))
                return false;
            reason = "no bed is assigned; doing errands or the home routine";
            _lastActivityFailure = reason;
            // Visits, work activities, work socials and eating are not interrupted; the caller is
            // still told the case was handled.
            if (_harlotService || HasWorkActivity || HasWorkSocial || _state == ResidentState.ReservingFood
                || _state == ResidentState.ConsumingFood || _state == ResidentState.Eating)
                return true;
            if (IsAtProfessionWork)
                EnterIdle();
            // The marker flag lets ClearMissingHarlotBedFallback reset only fallback state that
            // this path requested.
            if (!_workFallbackRequested)
            {
                _missingHarlotBedFallback = true;
                RequestWorkRouteFallback(null);
            }
            if (Time.time >= _nextMissingBedRemark && !_npc.IsSpeechActive && CanOfferAmbientRemark)
            {
                Player player = Player.GetClosestPlayer(transform.position, 8f);
                if (player != null && !player.IsDead())
                {
                    // Line of sight is checked between points 1.4 units above the NPC and above
                    // the closest player within 8 units. A remark is made at most once every 180
                    // seconds.
                    int sightMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
                    if (!Physics.Linecast(transform.position + Vector3.up * 1.4f, player.transform.position + Vector3.up * 1.4f, sightMask))
                    {
                        _nextMissingBedRemark = Time.time + 180f;
                        _npc.Say(NpcProfessionUtility.ServiceUnavailableLine("no bed is assigned"), 5f);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Does nothing unless the no-bed fallback set its flag, so fallbacks requested for other
        /// reasons keep their retry timers.
        /// </summary>
        private void ClearMissingHarlotBedFallback()
        {
            if (!_missingHarlotBedFallback)
                return;
            _missingHarlotBedFallback = false;
            _workFallbackRequested = false;
            _workHomeFallbackUntil = 0f;
            _professionRetryAfter = 0f;
        }

        /// <summary>
        /// Probes eight points on a ring around the work position, 45 degrees apart and starting
        /// toward the NPC, then the work position itself. It takes the first validated approach
        /// that lies inside the harlot work area. The ring radius is min(3, WorkRadius/2); a work
        /// radius of 4 gives 2. On failure, the outputs hold the last attempt's values.
        /// </summary>
        private bool TryValidateHarlotAreaApproach(out Vector3 approach, out float length, out string reason)
        {
            approach = _npc.WorkPosition;
            length = 0f;
            reason = "no reachable entrance to the work area";
            bool wasCheckingRoute = _checkingWorkRoute;
            // The route-check flag is set for the probes and restored in finally, so a nested call
            // keeps the caller's earlier value.
            _checkingWorkRoute = true;
            try
            {
                Vector3 outward = transform.position - _npc.WorkPosition;
                outward.y = 0f;
                // When the NPC stands almost exactly on the work position, there is no direction
                // to rotate, so world forward is used.
                outward = outward.sqrMagnitude < 0.01f ? Vector3.forward : outward.normalized;
                float ring = Mathf.Min(3f, _npc.WorkRadius * 0.5f);
                for (int probe = 0; probe < 9; probe++)
                {
                    Vector3 offset = probe == 8 ? Vector3.zero : Quaternion.Euler(0f, probe * 45f, 0f) * outward * ring;
                    if (TryValidateApproach(_npc.WorkPosition + offset, NpcWorkTerritory.Center(_npc), NpcWorkTerritory.Radius(_npc), null, null, out approach, out length, out reason)
                        && NpcHarlotWorkArea.Contains(_npc, approach))
                        return true;
                    // If a validation has left navigation preparation pending, probing stops early
                    // and the result is retried later.
                    if (_navigationPreparationPending)
                        return false;
                }
                return false;
            }
            finally
            {
                _checkingWorkRoute = wasCheckingRoute;
            }
        }

        /// <summary>
        /// True both while a plan is being prepared and while the serving activity runs.
        /// </summary>
        internal bool HasHomeServing => _homeServingActivity != null || _homeMealPlan != null;

        /// <summary>
        /// Home serving requires relationship authority, autonomy, a "home" duty slot, not resting,
        /// no world reaction, no harlot visit, no pending scheduled sleep and no waiting work
        /// customer. It then defers to ResidentControlDecision.AllowsActivity.
        /// </summary>
        private bool HomeServingAuthority()
        {
            if (_npc != null && NpcRelationships.Authority(_npc) && _npc.AutonomousEnabled
                && NpcDutySchedule.Resolve(_npc) == "home" && !IsRestingInBed && !_worldReactionActive
                && !_harlotService && !ShouldWaitForScheduledSleep() && !WorkCustomerNearby())
                return ResidentControlDecision.AllowsActivity;
            return false;
        }

        private bool ServingAuthority(bool home)
        {
            if (!home)
                return WorkAuthority();
            return HomeServingAuthority();
        }

        /// <summary>
        /// Home serving uses the home radius on the horizontal plane plus a 12-unit vertical band;
        /// work serving uses the work radius check.
        /// </summary>
        private bool ServingInArea(Vector3 point, bool home)
        {
            if (!home)
                return InWorkRadius(point);
            return Utils.DistanceXZ(point, _npc.HomePosition) <= _npc.HomeRadius
                && Mathf.Abs(point.y - _npc.HomePosition.y) <= 12f;
        }

        /// <summary>
        /// A chair or table counts only if it is active and networked, not attached to a ship or
        /// any Rigidbody, inside the serving area and not protected. Authority is checked first for
        /// the chosen mode.
        /// </summary>
        private bool CanReadServingFixture(Component fixture, bool home)
        {
            ZNetView view = fixture == null ? null : fixture.GetComponentInParent<ZNetView>();
            return ServingAuthority(home) && fixture != null && fixture.gameObject.activeInHierarchy
                && view != null && view.IsValid()
                && fixture.GetComponentInParent<Ship>() == null
                && fixture.GetComponentInParent<Rigidbody>() == null
                && ServingInArea(fixture.transform.position, home)
                && !NpcFuelSupply.IsProtected(fixture.transform.position);
        }

        /// <summary>
        /// Compares by reference so that callbacks from a replaced or cancelled activity are not
        /// mistaken for the current one.
        /// </summary>
        private bool ServingActivityCurrent(NpcWorkActivity activity, bool home)
        {
            return object.ReferenceEquals(home ? _homeServingActivity : _workActivity, activity);
        }

        private bool IsServingSpouse(string guest)
        {
            NpcRelationship relationship = NpcRelationships.Find(NpcRelationships.Read(_npc), guest);
            return relationship != null && relationship.kind == NpcRelationKind.Spouse;
        }

        /// <summary>
        /// Home meals go only to a spouse. An NPC guest's own AI decides hunger, with a
        /// meal-territory test once a surface is known. For players, &amp;&amp; binds tighter than
        /// ||, so a tavern (non-home) meal returns true here, while a home meal needs hunger and,
        /// if chosen, a usable prefab.
        /// </summary>
        private bool ServingGuestNeedsMeal(TavernServing meal)
        {
            if (meal.Home && !IsServingSpouse(meal.Guest))
                return false;
            if (meal.Resident != null)
            {
                RoleplayNpcAI residentAI = meal.Resident.GetComponent<RoleplayNpcAI>();
                return residentAI != null && residentAI.ServingNpcNeedsMeal()
                    && (meal.Surface == null || NpcMealTerritory.Allows(meal.Resident, meal.Seat.m_attachPoint.position, meal.Point, meal.Surface.transform.position));
            }
            string hungerReason;
            return !meal.Home || NpcServingPlayerFood.NeedsMeal(meal.Player, out hungerReason)
                && (meal.Prefab == null || NpcServingPlayerFood.CanUseMeal(meal.Player, ObjectDB.instance.GetItemPrefab(meal.Prefab)));
        }

        private bool HomeServingFoodCurrent(TavernServing meal)
        {
            GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(meal.Prefab);
            return HomeServingAuthority() && NpcServingFoodPolicy.CraftedEarlyMeal(prefab);
        }

        /// <summary>
        /// Tavern meals use the shared ledger. A home meal counts as served when the stored gift
        /// day is at least the meal day, and a missing or invalid view also counts as served, which
        /// blocks the gift.
        /// </summary>
        private bool ServingAlreadyServed(TavernServing meal)
        {
            if (!meal.Home)
                return NpcTavernServingLedger.Served(meal.Guest, meal.Day);
            return _npc == null || _npc.View == null || !_npc.View.IsValid()
                || _npc.View.GetZDO().GetInt(HomeServingGiftDay, -1) >= meal.Day;
        }

        /// <summary>
        /// For home meals, the day is written to the NPC's ZDO and read back to confirm. The
        /// previous value is kept for RollbackServing. The world, the day and authority must still
        /// match, and an existing gift for the day makes the mark fail.
        /// </summary>
        private bool MarkServing(TavernServing meal)
        {
            if (!meal.Home)
                return NpcTavernServingLedger.Mark(meal.Guest, meal.Day);
            if (!HomeServingAuthority() || !object.ReferenceEquals(meal.World, ZoneSystem.instance)
                || meal.Day != NpcRelationships.Day || ServingAlreadyServed(meal))
                return false;
            meal.HomeGiftRecord = _npc.View.GetZDO();
            meal.PreviousHomeGiftDay = meal.HomeGiftRecord.GetInt(HomeServingGiftDay, -1);
            meal.HomeGiftRecord.Set(HomeServingGiftDay, meal.Day, false);
            return meal.HomeGiftRecord.GetInt(HomeServingGiftDay, -1) == meal.Day;
        }

        /// <summary>
        /// Rollback runs only with authority in the same world and day. The home record is restored
        /// only if it is the same ZDO and still holds this meal's day, so a later mark is not
        /// overwritten.
        /// </summary>
        private void RollbackServing(TavernServing meal)
        {
            if (!NpcRelationships.Authority(_npc) || !object.ReferenceEquals(meal.World, ZoneSystem.instance)
                || meal.Day != NpcRelationships.Day)
                return;
            if (!meal.Home)
            {
                NpcTavernServingLedger.Rollback(meal.Guest, meal.Day);
                return;
            }
            if (object.ReferenceEquals(meal.HomeGiftRecord, _npc.View.GetZDO())
                && meal.HomeGiftRecord.GetInt(HomeServingGiftDay, -1) == meal.Day)
                meal.HomeGiftRecord.Set(HomeServingGiftDay, meal.PreviousHomeGiftDay, false);
        }

        /// <summary>
        /// A plan stays valid for 20 seconds. Home position and radius must be unchanged, the seat
        /// must have moved less than 0.1 units, and the guest must still be seated, hungry,
        /// unserved and not already claimed by another serving.
        /// </summary>
        private bool HomePlanCurrent(HomeMealPlan plan)
        {
            TavernServing meal = plan.Meal;
            return HomeServingAuthority() && Time.time < plan.Until
                && object.ReferenceEquals(meal.World, ZoneSystem.instance)
                && _npc.HomePosition == plan.Home && _npc.HomeRadius == plan.Radius
                && meal.Day == NpcRelationships.Day && meal.Seat != null
                && Vector3.Distance(meal.Seat.m_attachPoint.position, plan.SeatPosition) < 0.1f
                && ServingGuestStillSeated(meal) && ServingGuestNeedsMeal(meal) && HomeServingFoodCurrent(meal)
                && !ServingGuests.ContainsKey(meal.Guest) && !ServingAlreadyServed(meal);
        }

        /// <summary>
        /// Returns true when home serving used this tick: an active activity is ticked, a pending
        /// plan is advanced, or a new plan is created. Returning false lets the caller do other
        /// routines.
        /// </summary>
        private bool TickHomeServing(float dt)
        {
            if (_homeServingActivity != null)
            {
                _homeServingActivity.Tick(dt);
                return true;
            }
            if (_homeMealPlan != null)
            {
                HomeMealPlan plan = _homeMealPlan;
                if (!HomePlanCurrent(plan))
                {
                    CancelHomeServing();
                    return false;
                }
                // While the route budget is awaited, the NPC holds its seat pose or stands still.
                if (_isSeated)
                    HoldSeatPose();
                else
                    StopWalking();
                // The per-frame route budget is not granted yet; returning true keeps the plan
                // waiting without advancing the probe.
                if (!NpcWorkRouteBudget.TryAcquire(_homeServingRouteTicket, ZNetScene.instance, Time.frameCount))
                    return true;
                // Cleared first so that an approach check can raise it again to report navigation
                // still being prepared.
                _navigationPreparationPending = false;
                Vector3 seatApproach;
                // The approach must be within 2.75 units of the meal point, so the NPC can reach
                // the table from where it stops.
                if (TryHomeServingApproach(plan.Meal.Seat, plan.Probe, out seatApproach)
                    && Vector3.Distance(seatApproach, plan.Meal.Point) <= 2.75f)
                {
                    plan.SeatApproach = seatApproach;
                    StartHomeServing(plan);
                }
                else if (!_navigationPreparationPending && ++plan.Probe >= 8)
                {
                    // The probe index advances only on a real failure. After eight failures,
                    // covering every 45-degree direction, the plan is abandoned.
                    CancelHomeServing();
                }
                return true;
            }
            if (Time.time < _nextHomeServing || !HomeServingAuthority() || HasWorkActivity || HasWorkSocial
                || Social.Target != null || ConversationInviter != null || _npc.IsSpeechActive
                || (_state != ResidentState.Idle && _state != ResidentState.Sitting))
                return false;
            string admission;
            if (!CanAdmitResidentActivity(out admission))
                return false;
            // One gift per world day: with gift day 12 stored and day 12 current, the NPC waits 20
            // seconds before asking again.
            if (_npc.View.GetZDO().GetInt(HomeServingGiftDay, -1) >= NpcRelationships.Day)
            {
                _homeServingStatus = "daily spouse gift already given; waiting for another world day";
                _nextHomeServing = Time.time + 20f;
                return false;
            }
            // With no scan budget, it retries after 1 second instead of the 20-second scan
            // interval.
            if (!NpcBackgroundScans.TryAcquire())
            {
                _nextHomeServing = Time.time + 1f;
                return false;
            }
            _nextHomeServing = Time.time + 20f;
            if (!NpcTavernServingLedger.Ready)
                return false;
            // When the world instance changes, guest claims from the previous world are dropped.
            if (!object.ReferenceEquals(_servingWorld, ZoneSystem.instance))
            {
                ServingGuests.Clear();
                _servingWorld = ZoneSystem.instance;
            }
            // Claims whose worker is gone, whose activity is inactive or whose expiry has passed
            // are released so those guests can be served again.
            List<string> staleGuests = new List<string>();
            foreach (KeyValuePair<string, NpcWorkActivity> entry in ServingGuests)
            {
                if (entry.Value.Worker == null || !entry.Value.Active || Time.time > entry.Value.Expires)
                    staleGuests.Add(entry.Key);
            }
            foreach (string guest in staleGuests)
                ServingGuests.Remove(guest);
            // A cursor walks the snapshot round-robin across scans. With 10 chairs and a limit of
            // 4, one scan checks chairs 0-3 and the next checks 4-7. An empty snapshot gives zero
            // candidates, so the modulo never divides by zero.
            Chair[] chairs = NpcSeatDiscovery.Snapshot(false);
            int candidates = Math.Min(WorkCandidateLimit, chairs.Length);
            for (int i = 0; i < candidates; i++)
            {
                Chair chair = chairs[_homeChairCursor++ % chairs.Length];
                if (!NpcSeatingProtocol.IsUsable(chair) || !CanReadServingFixture(chair, true))
                    continue;
                TavernServing meal = new TavernServing
                {
                    Home = true,
                    Seat = chair,
                    Day = NpcRelationships.Day,
                    World = ZoneSystem.instance,
                    HomePosition = _npc.HomePosition,
                    HomeRadius = _npc.HomeRadius
                };
                // The need check is repeated after FindServingSurface, since ServingGuestNeedsMeal
                // also applies the meal-territory test whenever meal.Surface is set.
                if (!FindServingGuest(meal) || !IsServingSpouse(meal.Guest) || !ServingGuestNeedsMeal(meal)
                    || ServingGuests.ContainsKey(meal.Guest) || ServingAlreadyServed(meal)
                    || !FindServingSurface(meal) || !ServingGuestNeedsMeal(meal) || ServingFoodPresent(meal))
                    continue;
                // A missing gift food ends the whole scan rather than trying further chairs,
                // because the menu check does not depend on the chair for NPC guests.
                if (!FindHomeServingFood(meal))
                {
                    _homeServingStatus = "no eligible low-tier crafted spouse gift";
                    return false;
                }
                // The plan snapshots home, radius and seat position; HomePlanCurrent later
                // compares against them within the 20-second window.
                _homeMealPlan = new HomeMealPlan
                {
                    Meal = meal,
                    Home = _npc.HomePosition,
                    Radius = _npc.HomeRadius,
                    SeatPosition = chair.m_attachPoint.position,
                    Until = Time.time + 20f
                };
                _homeServingStatus = "preparing a free spouse meal gift for " + meal.Guest;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Picks a gift by rotating the menu by the NPC's id hash plus the day, both taken modulo
        /// the menu length in unsigned math, with negative days clamped to 0. With seed%9 = 4 and
        /// day 7, start is 2, so "GrilledNeckTail" is tried first. The first entry that passes the
        /// food policy (and for players, usability) is chosen.
        /// </summary>
        private bool FindHomeServingFood(TavernServing meal)
        {
            string[] menu = new string[]
            {
                "CookedMeat", "CookedDeerMeat", "GrilledNeckTail", "CookedFish", "BoarJerky",
                "DeerStew", "MincedMeatSauce", "CarrotSoup", "QueensJam"
            };
            uint seed = (uint)StringExtensionMethods.GetStableHashCode(_npc.UniqueId ?? "");
            uint length = (uint)menu.Length;
            int start = (int)((seed % length + (uint)Math.Max(0, meal.Day) % length) % length);
            for (int i = 0; i < menu.Length; i++)
            {
                string name = menu[(start + i) % menu.Length];
                GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(name);
                if (!NpcServingFoodPolicy.CraftedEarlyMeal(prefab))
                    continue;
                if (meal.Player == null || NpcServingPlayerFood.CanUseMeal(meal.Player, prefab))
                {
                    meal.Prefab = name;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries one point one unit from the fixture, in the direction of the NPC rotated by
        /// probe×45 degrees (the fixture's forward if the NPC is on top of it). It accepts only a
        /// validated approach inside the home area, within 2.5 units and with a clear line to the
        /// fixture.
        /// </summary>
        private bool TryHomeServingApproach(Component fixture, int probe, out Vector3 approach)
        {
            approach = Vector3.zero;
            if (!CanReadServingFixture(fixture, true))
                return false;
            Vector3 direction = transform.position - fixture.transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f)
                direction = fixture.transform.forward;
            direction = Quaternion.AngleAxis(probe * 45f, Vector3.up) * direction.normalized;
            float length;
            string reason;
            return TryValidateApproach(fixture.transform.position + direction, _npc.HomePosition, _npc.HomeRadius, null, null, out approach, out length, out reason)
                && ServingInArea(approach, true)
                && Vector3.Distance(approach, fixture.transform.position) <= 2.5f
                && HasClearFixtureLine(fixture.transform, approach);
        }

        /// <summary>
        /// Rechecks the plan, starts the activity, and registers it against the meal and the guest
        /// before the plan and route ticket are released. If the resident activity start is
        /// deferred, the registered activity is cancelled. Otherwise the NPC walks to the approach
        /// point with a 180-second timeout.
        /// </summary>
        private void StartHomeServing(HomeMealPlan plan)
        {
            if (!HomePlanCurrent(plan))
            {
                CancelHomeServing();
                return;
            }
            NpcWorkActivity activity = new NpcWorkActivity
            {
                Worker = this,
                Target = plan.Meal.Seat,
                Prefab = plan.Meal.Prefab
            };
            if (!activity.Start(new HomeServingHost(this, plan), plan.SeatApproach))
            {
                CancelHomeServing();
                return;
            }
            _tavernServings.Add(activity, plan.Meal);
            ServingGuests.Add(plan.Meal.Guest, activity);
            _homeMealPlan = null;
            NpcWorkRouteBudget.Remove(_homeServingRouteTicket);
            CancelSeatingActivity(true);
            if (DeferResidentActivityStart())
            {
                activity.Cancel();
                return;
            }
            _homeServingActivity = activity;
            _routineRest = _rainShelter = _shelterWalking = false;
            EnterMovementState(ResidentState.MovingToPointOfInterest, plan.SeatApproach, 180f);
            _homeServingStatus = "bringing a free spouse meal gift to " + plan.Meal.Guest;
        }

        /// <summary>
        /// The 10-second retry delay applies only when a plan or activity was actually in progress.
        /// </summary>
        private void CancelHomeServing()
        {
            bool hadServing = HasHomeServing;
            _homeMealPlan = null;
            NpcWorkRouteBudget.Remove(_homeServingRouteTicket);
            NpcWorkActivity activity = _homeServingActivity;
            _homeServingActivity = null;
            if (activity != null)
                activity.Cancel();
            if (hadServing)
                _nextHomeServing = Time.time + 10f;
        }

        private void AppendHomeServingAudit(List<string> lines)
        {
            lines.Add("[HOME MEAL] " + _homeServingStatus + "; active=" + HasHomeServing
                + "; home duty=" + HomeServingAuthority() + ".");
        }

        /// <summary>
        /// Returns whether the point lies outside the bath fixture's footprint on the fixture-local
        /// horizontal plane. Non-bath seats always pass, and a fixture without a ZNetView fails.
        /// The footprint is the box around the corners of every enabled solid collider that belongs
        /// directly to that fixture.
        /// </summary>
        private bool BathExitOutsideFixture(Chair chair, Vector3 point)
        {
            if (!NpcWorkTerritory.IsBathSeat(chair))
                return true;
            ZNetView fixture = chair.GetComponentInParent<ZNetView>();
            if (fixture == null)
                return false;
            Bounds footprint = default(Bounds);
            bool hasFootprint = false;
            Quaternion toLocal = Quaternion.Inverse(fixture.transform.rotation);
            foreach (Collider part in fixture.GetComponentsInChildren<Collider>())
            {
                if (part == null || !part.enabled || !part.gameObject.activeInHierarchy || part.isTrigger
                    || part.GetComponentInParent<ZNetView>() != fixture)
                    continue;
                BoxCollider box = part as BoxCollider;
                MeshCollider mesh = part as MeshCollider;
                SphereCollider sphere = part as SphereCollider;
                CapsuleCollider capsule = part as CapsuleCollider;
                Bounds bounds = part.bounds;
                bool localBounds = true;
                if (box != null)
                {
                    // Shape-specific bounds are in the collider's local space and are later
                    // transformed. Unknown collider types fall back to world-space part.bounds,
                    // which are used untransformed.
                    bounds = new Bounds(box.center, box.size);
                }
                else if (mesh != null && mesh.sharedMesh != null)
                {
                    bounds = mesh.sharedMesh.bounds;
                }
                else if (sphere != null)
                {
                    bounds = new Bounds(sphere.center, Vector3.one * sphere.radius * 2f);
                }
                else if (capsule != null)
                {
                    Vector3 size = Vector3.one * capsule.radius * 2f;
                    // The capsule's axis length is at least its diameter, so a capsule shorter
                    // than its width is treated as a sphere.
                    size[capsule.direction] = Mathf.Max(capsule.height, capsule.radius * 2f);
                    bounds = new Bounds(capsule.center, size);
                }
                else
                {
                    localBounds = false;
                }
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of the corner index choose max over min for x, y and z;
                    // corner 5 means max x, min y and max z.
                    Vector3 vertex = new Vector3(
                        (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (corner & 4) == 0 ? bounds.min.z : bounds.max.z);
                    if (localBounds)
                        vertex = part.transform.TransformPoint(vertex);
                    // Rotating the offset into the fixture's frame keeps the footprint aligned
                    // with a rotated fixture instead of widening into a world-axis box.
                    vertex = toLocal * (vertex - fixture.transform.position);
                    if (!hasFootprint)
                    {
                        footprint = new Bounds(vertex, Vector3.zero);
                        hasFootprint = true;
                    }
                    else
                    {
                        footprint.Encapsulate(vertex);
                    }
                }
            }
            Vector3 localPoint = toLocal * (point - fixture.transform.position);
            // With no solid collider found, the point is not treated as outside.
            return hasFootprint && NpcBathPolicy.OutsideFootprint(localPoint.x, localPoint.z,
                footprint.min.x, footprint.max.x, footprint.min.z, footprint.max.z);
        }

        /// <summary>
        /// A collider is a seat's own floor only for bath or barber seats and only when both belong
        /// to the same networked object.
        /// </summary>
        private bool IsSeatFixtureFloor(Chair chair, Collider collider)
        {
            if (chair == null || collider == null || (!NpcWorkTerritory.IsBathSeat(chair) && !NpcBarberSeats.IsSeat(chair)))
                return false;
            return collider.GetComponentInParent<ZNetView>() == chair.GetComponentInParent<ZNetView>();
        }

        /// <summary>
        /// A seated NPC plans movement from the seat's approach point, not from the seat position
        /// itself.
        /// </summary>
        private Vector3 NavigationOrigin
        {
            get
            {
                if (!_isSeated || _seatTarget == null)
                    return transform.position;
                return _seatTarget.ApproachPoint;
            }
        }

        /// <summary>
        /// Accepts a direct walk only up to 6 units with at most 0.25 units of height change. The
        /// standing capsule must be clear at the origin and along the sweep, and ground is sampled
        /// every 0.4 units in three lanes 0.2 apart. A distance of 2 gives 5 steps, which means 6
        /// samples × 3 lanes = 18 rays.
        /// </summary>
        private bool HasSafeDirectWalk(Vector3 target)
        {
            Vector3 origin = NavigationOrigin;
            float distance = Vector3.Distance(origin, target);
            if (_npc == null || distance > 6f || Mathf.Abs(origin.y - target.y) > 0.25f
                || !AllowsMovementPoint(origin) || !AllowsMovementPoint(target))
                return false;
            EnsureSolidMask();
            Vector3 capsuleStart, capsuleEnd;
            float capsuleRadius;
            if (!NpcStandingCapsule.TryGet(m_character, origin, out capsuleStart, out capsuleEnd, out capsuleRadius))
                return false;
            foreach (Collider blocker in Physics.OverlapCapsule(capsuleStart, capsuleEnd, capsuleRadius, _solidMask, QueryTriggerInteraction.Ignore))
            {
                // Hits on the NPC's own child colliders are ignored; any other solid collider
                // blocks the walk.
                if (blocker != null && !blocker.transform.IsChildOf(transform))
                    return false;
            }
            if (distance > 0.01f)
            {
                foreach (RaycastHit hit in Physics.CapsuleCastAll(capsuleStart, capsuleEnd, capsuleRadius, (target - origin) / distance, distance, _solidMask, QueryTriggerInteraction.Ignore))
                {
                    if (hit.collider != null && !hit.collider.transform.IsChildOf(transform))
                        return false;
                }
            }
            int steps = Mathf.Max(1, Mathf.CeilToInt(distance / 0.4f));
            Vector3 side = Vector3.Cross(Vector3.up, target - origin).normalized * 0.2f;
            for (int step = 0; step <= steps; step++)
            {
                Vector3 center = Vector3.Lerp(origin, target, (float)step / steps);
                for (int lane = -1; lane <= 1; lane++)
                {
                    Vector3 probe = center + side * lane;
                    RaycastHit ground;
                    // Each ray starts 0.25 units up and reaches 0.5 down. It rejects rigidbody
                    // ground, slopes with a normal y below 0.8, height steps beyond the path
                    // epsilon and liquid more than 0.25 units above the ground.
                    if (!Physics.Raycast(probe + Vector3.up * 0.25f, Vector3.down, out ground, 0.5f, _solidMask, QueryTriggerInteraction.Ignore)
                        || ground.collider.attachedRigidbody != null || ground.normal.y < 0.8f
                        || Mathf.Abs(ground.point.y - center.y) > TerritoryPathEpsilon
                        || Floating.GetLiquidLevel(ground.point, 1f, LiquidType.All) > ground.point.y + 0.25f)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Fails with a cooldown reason until the bath timer elapses, then with the seat chooser's
        /// reason. If the seat reservation fails, it reports the last activity failure. On success
        /// it records "bath" as the scheduled point type.
        /// </summary>
        private bool TryBeginBath(out string reason)
        {
            reason = "bath: cooling down after the last visit";
            if (Time.time < _nextBathTime)
                return false;
            NpcSeatTarget seat;
            if (!TryChooseBathSeat(out seat, out reason))
                return false;
            if (!BeginSeatReservation(seat))
            {
                reason = _lastActivityFailure;
                return false;
            }
            _lastScheduledPointType = "bath";
            return true;
        }
    }
}
