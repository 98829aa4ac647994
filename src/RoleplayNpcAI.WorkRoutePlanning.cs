/*
 * Work-duty routing and diagnostics for a resident NPC. Workplace fixture approaches are planned a
 * little at a time: TryWorkFixtureApproach queues a WorkRoute, TickWorkRoutePlanning runs one
 * probe per budget slot, and results are cached until the fixture, the workplace or the NPC moves.
 * When no workplace task can be started, RequestWorkRouteFallback and TickWorkRouteFallback switch
 * the NPC to a timed home routine. TryResumeNearbyCounter can end that routine early for counter
 * professions. Cancelling a task defers the failed fixture or demotes the completed one so other
 * fixtures are chosen next. Audit text is built from the same fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI : BaseAI
    {
        internal bool HasSafeFuelDelivery(Fireplace fire, Vector3 approach)
        {
            if (fire == null)
            {
                return false;
            }
            // Because && binds tighter than ||, this reads as: there is a refuel task for this
            // same fire and at least one stop condition holds. The conditions are sleep being due
            // outside a continuing sleep-retry stay, social time, being held at work outside an
            // active harlot area and outside the home fallback, the fire's position not allowing
            // upkeep, or a non-light-only task whose store is missing or not allowed.
            if (_refuelTask != null && _refuelTask.Fire == fire && (NpcDutySchedule.SleepDue(_npc)
                && !ContinuingSleepRetryHome || NpcSocialSchedule.IsSocialTime(_npc)
                || NpcProfessionProtocol.ShouldRemainAtWork(_npc) && !NpcHarlotWorkArea.IsActive(_npc) && !WorkHomeFallbackActive
                || !NpcHarlotWorkArea.AllowsUpkeep(_npc, fire.transform.position) || !_refuelTask.LightOnly && (_refuelTask.Store == null
                || !NpcHarlotWorkArea.AllowsUpkeep(_npc, _refuelTask.Store.transform.position))))
            {
                return false;
            }
            // Delivery also needs the NPC to stand within 1 m of the chosen approach point and
            // within 3 m of the fire, with a clear line to it.
            return fire != null && Vector3.Distance(base.transform.position, approach) <= 1f
                && Vector3.Distance(base.transform.position, fire.transform.position) <= 3f
                && HasClearFixtureLine(fire.transform, base.transform.position);
        }

        /// <summary>
        /// Appends one human-readable diagnostic line per active concern. Every countdown is
        /// clamped at zero, so an overdue timer prints 0s rather than a negative value.
        /// </summary>
        internal void AppendWorkActivityAudit(List<string> lines)
        {
            if (SleepRetryHomeActive)
            {
                lines.Add("[SLEEP RETRY] Home activities until the next bed attempt in "
                    + Mathf.Max(0f, _bedRetryTimer).ToString("F0") + "s; cause=" + _sleepRetryHome.Cause + ".");
            }
            if (_workFallbackRequested || WorkHomeFallbackActive)
            {
                lines.Add("[ROUTING] Workplace alternative: " + (_workFallbackRequested
                    ? "checking reachable errands" : "home routine") + "; work retry in "
                    + Mathf.Max(0f, _professionRetryAfter - Time.time).ToString("F0")
                    + "s; next nearby counter check in " + Mathf.Max(0f, _nextWorkFallbackScan - Time.time).ToString("F0")
                    + "s; cause=" + _workFallbackCause + ".");
            }
            if (_npc.Profession == NpcProfession.Tavernkeeper)
            {
                AppendTavernServingAudit(lines);
            }
            if (_npc.Profession == NpcProfession.Fisherman)
            {
                lines.Add("[FISHING] " + FishingStatus());
            }
            if (RequiresCounterDwell())
            {
                lines.Add("[WORK] Counter dwell remaining: " + _counterDwellRemaining.ToString("F0")
                    + "s; state=" + _state + "; point=" + _pointOfInterestType + "; counter distance="
                    + Vector3.Distance(base.transform.position, _npc.WorkPosition).ToString("F1")
                    + "m; rain shelter=" + _rainShelter
                    + "; route retry=" + Mathf.Max(0f, _professionRetryAfter - Time.time).ToString("F1") + "s.");
            }
            lines.Add("[WORK] " + _workLastResult + "; next scan in " + Mathf.Max(0f, _nextWorkActivity - Time.time).ToString("F0")
                + "s; scans remain bounded to 64 pieces.");
            if (NpcProfessionUtility.IsMerchant(_npc.Profession))
            {
                lines.Add("[WORK] " + _npc.Profession + ": " + _workKnownFixtures.Count + " cached fixtures; next local task in "
                    + Mathf.Max(0f, _nextCachedWorkTask - Time.time).ToString("F0") + "s.");
                // These counts only cover cached fixtures that still exist inside the work radius.
                // A piece is counted as a fuel target by its first Fireplace, else CookingStation,
                // else Smelter child.
                int visited = 0;
                int owned = 0;
                int fuelTargets = 0;
                foreach (Piece piece in _workKnownFixtures)
                {
                    if (piece == null || !InWorkRadius(piece.transform.position))
                    {
                        continue;
                    }
                    if (CanObserveWorkFixture(piece))
                    {
                        visited++;
                    }
                    if (HasWorkFixtureAccess(piece))
                    {
                        owned++;
                    }
                    Component fuelTarget = piece.GetComponentInChildren<Fireplace>();
                    if (fuelTarget == null)
                    {
                        fuelTarget = piece.GetComponentInChildren<CookingStation>();
                    }
                    if (fuelTarget == null)
                    {
                        fuelTarget = piece.GetComponentInChildren<Smelter>();
                    }
                    if (NpcFuelTarget.CanAccess(fuelTarget))
                    {
                        fuelTargets++;
                    }
                }
                lines.Add("[WORK ACCESS] Stationary fixtures available for cosmetic visits=" + visited
                    + "; locally owned fixtures=" + owned + "; fuel targets with a reachable owner=" + fuelTargets
                    + ". Inventory errands still require accessible stock and a usable route.");
            }
            foreach (WorkRoute route in _workRoutes)
            {
                // Probe is zero-based, so a route on its first attempt prints 1/16, which matches
                // the 16-probe limit in TickWorkRoutePlanning.
                lines.Add("[WORK ROUTE] " + (route.Fixture == null ? "unloaded" : route.Fixture.name)
                    + ": " + (route.Complete ? (route.Success ? "ready" : "failed: " + route.Reason)
                    : "preparing approach " + (route.Probe + 1) + "/16")
                    + "; expires in " + Mathf.Max(0f, route.Until - Time.time).ToString("F1") + "s.");
            }
            if (_workActivity == null)
            {
                return;
            }
            NpcWorkActivity activity = _workActivity;
            // The lease line reports whether the reservation registry still lists this activity as
            // owned.
            lines.Add((NpcWorkReservations.Owns(activity) ? "OK" : "FAIL") + " workplace task lease: "
                + (activity.Prefab ?? "fixture animation") + "; source visited=" + activity.VisitedSource
                + "; expires in " + Mathf.Max(0f, activity.Expires - Time.time).ToString("F0") + "s");
            if (activity.Target == null || !InWorkRadius(activity.Target.transform.position))
            {
                lines.Add("FAIL workplace task target missing/outside assigned work radius");
            }
        }

        /// <summary>
        /// The crafting pose is reset only if no work activity exists after the cooking display
        /// ends and again after route planning is cleared. A task present at either check leaves
        /// the pose in place.
        /// </summary>
        void ClearWorkActivityEffects()
        {
            EndCookingDisplay();
            if (_workActivity != null)
            {
                return;
            }
            ClearWorkRoutePlanning();
            if (_workActivity != null)
            {
                return;
            }
            SetCraftingPose(0);
            _workCraftingPose = false;
        }

        void WorkActivityCancelled(NpcWorkActivity activity)
        {
            // Tavern serving is released for every cancelled activity, even one that is no longer
            // the current task.
            ReleaseTavernServing(activity);
            if (!ReferenceEquals(_workActivity, activity))
            {
                return;
            }
            _workActivity = null;
            ClearWorkActivityEffects();
            // An interrupted task puts its fixture on the 30 s failure cooldown. For a blacksmith
            // it also blocks that chore slot for 30 s: index 0 when the source is an ItemDrop, 2
            // for ore, otherwise 1.
            if (!activity.Completed)
            {
                DeferFailedFixture(activity.Target);
                if (_npc.Profession == NpcProfession.Blacksmith && activity.Prefab != null)
                {
                    _smithChoreRetry[activity.Source is ItemDrop ? 0 : (activity.Ore ? 2 : 1)] = Time.time + 30f;
                }
            }
            if (activity.Completed)
            {
                NpcWellbeing.Record(_npc, NpcWellbeingEvent.Work);
            }
            if (activity.Completed && activity.Target != null)
            {
                Piece pieceFixture = activity.Target.GetComponentInParent<Piece>();
                // A fixture is recorded by its parent Piece when it has one, so child components
                // of the same build piece count as one fixture.
                Component completed = pieceFixture == null ? activity.Target : pieceFixture;
                // The recent list holds at most three fixtures, oldest first, and the newest goes
                // last at the lowest priority. Example: [A,B,C] completing D gives [B,C,D].
                // Completing B from [A,B,C] removes B and then appends it, giving [A,C,B].
                // Destroyed entries are purged before the size check.
                _recentWorkFixtures.Remove(completed);
                _recentWorkFixtures.RemoveAll(entry => entry == null);
                if (_recentWorkFixtures.Count >= 3)
                {
                    _recentWorkFixtures.RemoveAt(0);
                }
                _recentWorkFixtures.Add(completed);
                ReportWorkResult("completed fixture moved to lowest fixture priority: " + completed.name);
            }
            if (activity.Completed && _npc.Profession == NpcProfession.Blacksmith && activity.Prefab != null)
            {
                int chore = activity.Source is ItemDrop ? 0 : (activity.Ore ? 2 : 1);
                NpcWorkRecency.Complete(_completedSmithChores, chore);
                ReportWorkResult("completed errand moved to lowest chore priority: " + (chore == 1
                    ? "supply coal" : (chore == 0 ? "collect bars" : "load ore/wood")));
            }
            ReportWorkResult((activity.Completed ? "finished session at " : "interrupted session at ")
                + (activity.Target == null ? "unloaded fixture" : activity.Target.name)
                + "; elapsed " + (Time.time - activity.Started).ToString("F1") + "s");
            // Counter professions begin a new dwell of CasualSitMinSeconds to 25 s after each
            // session.
            if (RequiresCounterDwell())
            {
                _counterDwellRemaining = UnityEngine.Random.Range(CasualSitMinSeconds, 25f);
            }
            // Blacksmiths scan again after 2 s. Other professions wait a random 20 s to
            // CasualSitMaxSeconds.
            _nextWorkActivity = Time.time + (_npc.Profession == NpcProfession.Blacksmith
                ? 2f : UnityEngine.Random.Range(20f, CasualSitMaxSeconds));
        }

        bool TryOpenDoorForFailedWorkRoute(string reason)
        {
            // Only the exact "no complete route" pathfinding failure triggers a door attempt. It
            // also needs the NPC to be idle, to hold work authority and to have no other
            // engagement.
            if (reason != "pathfinding found no complete route" || _navigationPreparationPending
                || Time.time < _nextWorkDoorCheck || _state != ResidentState.Idle || !WorkAuthority()
                || HasWorkActivity || HasWorkSocial || HasHomeServing || HasCommittedInteraction
                || ConversationInviter != null || Social.Target != null || _worldReactionActive
                || _harlotService || _isSeated || IsRestingInBed)
            {
                return false;
            }
            // The 30 s throttle is set before the attempt, so a failed door search is not repeated
            // every tick.
            _nextWorkDoorCheck = Time.time + 30f;
            bool checkingWorkRoute = _checkingWorkRoute;
            int doorAttempts = _doorAttempts;
            // TryOpenBlockingDoor runs in work-route mode with a zeroed attempt counter. The
            // finally restores both fields, so the caller's own door bookkeeping is unchanged
            // whether the call returns or throws.
            try
            {
                _checkingWorkRoute = true;
                _doorAttempts = 0;
                if (!TryOpenBlockingDoor(_npc.WorkPosition, true)) return false;
            }
            finally
            {
                _checkingWorkRoute = checkingWorkRoute;
                _doorAttempts = doorAttempts;
            }
            // After a door opens, cached paths are invalidated and the next profession retry is
            // held for at least 2 s.
            NpcNavigationCache.Invalidate(this, Time.time);
            _professionRetryAfter = Mathf.Max(_professionRetryAfter, Time.time + 2f);
            return true;
        }

        /// <summary>
        /// A piece is cooling down only while its recorded expiry is still in the future. Pieces
        /// that are null or unknown are never cooling down.
        /// </summary>
        bool FixtureCoolingDown(Piece piece)
        {
            float expires;
            return piece != null && _failedWorkFixtures.TryGetValue(piece, out expires) && Time.time < expires;
        }

        void DeferFailedFixture(Component fixture)
        {
            // A fixture whose route is still being prepared, or any fixture while planning is
            // deferred, is not penalised. The failure there comes from planning not being
            // finished, not from the fixture.
            if (_workRouteDeferred || WorkFixtureRoutePending(fixture))
            {
                return;
            }
            // Expired and destroyed keys are gathered first and removed afterward, because the
            // dictionary cannot change while it is being enumerated.
            List<Piece> expired = new List<Piece>();
            foreach (KeyValuePair<Piece, float> kv in _failedWorkFixtures)
            {
                if (kv.Key == null || Time.time >= kv.Value)
                {
                    expired.Add(kv.Key);
                }
            }
            foreach (Piece key in expired)
            {
                _failedWorkFixtures.Remove(key);
            }
            Piece piece = fixture == null ? null : fixture.GetComponentInParent<Piece>();
            if (piece != null)
            {
                // Cooldowns are keyed by the parent Piece, so any child component of that piece
                // maps to the same 30 s entry.
                _failedWorkFixtures[piece] = Time.time + 30f;
            }
        }

        bool WorkHomeFallbackActive
        {
            get
            {
                // The fallback lapses on its own if its window ends, the profession changes, the
                // workplace moves by TerritoryPathEpsilon or more from the snapshot anchor, duty
                // ends, sleep or social time begins, a customer arrives or harlot service starts.
                return _npc != null && Time.time < _workHomeFallbackUntil && _npc.HasWorkplace
                    && _npc.Profession == _workFallbackProfession
                    && Vector3.Distance(_npc.WorkPosition, _workFallbackAnchor) < TerritoryPathEpsilon
                    && NpcProfessionProtocol.ShouldRemainAtWork(_npc) && !NpcDutySchedule.SleepDue(_npc)
                    && !NpcSocialSchedule.IsSocialTime(_npc) && !WorkCustomerNearby()
                    && !_harlotService;
            }
        }

        /// <summary>
        /// Snapshots the workplace and profession so later ticks can detect changes. Example: a
        /// request at t=100 with _professionRetryAfter=103 sets the retry floor to max(105, 103) =
        /// 105 and allows planning until 108. Scanning starts at once.
        /// </summary>
        void RequestWorkRouteFallback(string cause = null)
        {
            if (_npc == null)
            {
                return;
            }
            _workFallbackRequested = true;
            _workFallbackAnchor = _npc.WorkPosition;
            _workFallbackProfession = _npc.Profession;
            _workFallbackCause = cause ?? _lastActivityFailure;
            _workFallbackRetryNotBefore = Mathf.Max(Time.time + 5f, _professionRetryAfter);
            _nextWorkFallbackScan = 0f;
            _workFallbackPlanningUntil = Time.time + 8f;
        }

        bool TickWorkRouteFallback()
        {
            // Without a pending request, this tick only checks whether a counter NPC can leave the
            // home fallback.
            if (!_workFallbackRequested) return TryResumeNearbyCounter();
            string reason;
            // Any change in admission, authority, profession, workplace, customer, service or
            // schedule drops the request without starting the fallback.
            if (!CanAdmitResidentActivity(out reason) || !WorkAuthority() || _npc.Profession != _workFallbackProfession
                || Vector3.Distance(_npc.WorkPosition, _workFallbackAnchor) >= TerritoryPathEpsilon || WorkCustomerNearby()
                || _harlotService || NpcDutySchedule.SleepDue(_npc) || NpcSocialSchedule.IsSocialTime(_npc))
            {
                _workFallbackRequested = false;
                return false;
            }
            if (_state != ResidentState.Idle || HasWorkActivity || HasWorkSocial) return false;
            if (Time.time < _nextWorkFallbackScan) return false;
            // Scans every 0.3 s. Forcing _nextWorkActivity to now lets TryBeginWorkActivity try
            // immediately instead of waiting for its own timer.
            _nextWorkFallbackScan = Time.time + 0.3f;
            _nextWorkActivity = Time.time;
            _tryingAlternateWork = true;
            try
            {
                if (TryBeginWorkActivity(false))
                {
                    _workFallbackRequested = false;
                    return true;
                }
                // While routes are still being prepared or the scan retry is pending, this keeps
                // waiting until the 8 s planning window ends, and only then gives up.
                if (_workRouteDeferred || HasPendingWorkRoutes || Time.time < _workScanRetry)
                {
                    if (Time.time < _workFallbackPlanningUntil) return false;
                }
            }
            finally
            {
                _tryingAlternateWork = false;
            }
            _workFallbackRequested = false;
            _workFallbackAnchor = _npc.WorkPosition;
            _workFallbackProfession = _npc.Profession;
            // Continuing the earlier example, a give-up at t=108 sets the fallback to end at 168,
            // the next scan to max(113, 105) = 113, and the profession retry to at least 168.
            _workHomeFallbackUntil = Time.time + 60f;
            _nextWorkFallbackScan = Mathf.Max(Time.time + 5f, _workFallbackRetryNotBefore);
            _professionRetryAfter = Mathf.Max(_professionRetryAfter, _workHomeFallbackUntil);
            // Outside its home radius, the NPC heads home only if an approach to the home position
            // validates in work-route mode and the home spot has clearance on the character
            // layers. Inside the radius, it tries a scheduled point of interest instead. Both
            // branches return true because the tick has handled the fallback.
            if (_npc.DistanceFromHome > _npc.HomeRadius)
            {
                bool checkingWorkRoute = _checkingWorkRoute;
                _checkingWorkRoute = true;
                Vector3 approach;
                float pathLength;
                bool valid;
                try
                {
                    valid = TryValidateApproach(_npc.HomePosition, NpcWorkTerritory.Center(_npc),
                        NpcWorkTerritory.Radius(_npc), null, null, out approach, out pathLength, out reason);
                }
                finally
                {
                    _checkingWorkRoute = checkingWorkRoute;
                }
                if (valid && NpcSafePlacement.HasClearance(_npc.HomePosition, LayerMask.GetMask(
                    "character", "character_net"), m_character))
                {
                    BeginReturningHome();
                }
                else
                {
                    _lastActivityFailure = "workplace fallback: home is currently unreachable; retry after the cooldown";
                }
            }
            else if (!TryBeginAnyScheduledPointOfInterest())
            {
                _lastActivityFailure = "workplace fallback: using the normal home routine until the next work retry";
            }
            return true;
        }

        bool TryResumeNearbyCounter()
        {
            // Only a Tavernkeeper or Trader in an active home fallback qualifies, and only when
            // idle, free of every engagement and within 6 m of its counter.
            if (!WorkHomeFallbackActive || (_npc.Profession != NpcProfession.Tavernkeeper
                && _npc.Profession != NpcProfession.Trader) || !_npc.AutonomousEnabled || _state != ResidentState.Idle
                || _hasDestination || HasWorkActivity || HasWorkSocial || HasHomeServing || HasCommittedInteraction
                || ConversationInviter != null || Social.Target != null || _isSeated || IsRestingInBed
                || _worldReactionActive || _rainShelter || _routineRest || Vector3.Distance(
                transform.position, _npc.WorkPosition) > 6f || Time.time < _nextWorkFallbackScan)
            {
                return false;
            }
            // Each attempt pushes the next check 5 s out, even if it then fails. A shared
            // background-scan slot is also required.
            _nextWorkFallbackScan = Time.time + 5f;
            string reason;
            if (!CanAdmitResidentActivity(out reason) || !NpcBackgroundScans.TryAcquire()) return false;
            Vector3 approach;
            float pathLength;
            if (!TryValidateWorkApproach(out approach, out pathLength, out reason, false))
            {
                return false;
            }
            if (!BeginPointOfInterest("work", approach, _npc.WorkForward, pathLength))
            {
                return false;
            }
            // A resumed counter ends the fallback and clears the profession retry so normal duty
            // scheduling takes over at once.
            _workHomeFallbackUntil = 0f;
            _professionRetryAfter = 0f;
            RoleplayNPCPlugin.DebugLog("[Workplace] " + _npc.DisplayName
                + ": nearby counter route is clear; resumed duty.");
            return true;
        }

        bool HasPendingWorkRoutes
        {
            get { return _workRoutes.Exists(route => !route.Complete); }
        }

        bool HasWorkRoutePlans
        {
            get { return _workRoutes.Count > 0; }
        }

        /// <summary>
        /// A cached route is stale once its fixture is destroyed or expired, or the workplace
        /// center or radius differs in any way, which is an exact comparison. It is also stale once
        /// the fixture has moved 0.3 m or the NPC has moved 1.5 m from where planning began.
        /// </summary>
        bool WorkRouteCurrent(WorkRoute route)
        {
            return route.Fixture != null && Time.time < route.Until
                && route.Center == _npc.WorkPosition && route.Radius == _npc.WorkRadius
                && Vector3.Distance(route.Fixture.position, route.FixturePosition) < 0.3f
                && Vector3.Distance(transform.position, route.Origin) < 1.5f;
        }

        /// <summary>
        /// Drops every cached route and unregisters from the shared probe budget.
        /// </summary>
        void ClearWorkRoutePlanning()
        {
            _workRoutes.Clear();
            _workRouteDeferred = false;
            NpcWorkRouteBudget.Remove(this);
        }

        void PruneWorkRoutes()
        {
            foreach (WorkRoute route in _workRoutes)
            {
                // A pending route that reaches its deadline becomes a failure kept for 5 s. Its
                // new Until lets it survive the removal below unless it is stale for another
                // reason.
                if (!route.Complete && Time.time >= route.Until)
                {
                    route.Complete = true;
                    route.Success = false;
                    route.Reason = "workplace route preparation timed out";
                    route.Until = Time.time + 5f;
                }
            }
            _workRoutes.RemoveAll(route => !WorkRouteCurrent(route));
        }

        void ResumeWorkRoutePlanning()
        {
            // Clears the scan retry and schedules the cached task and the rest check within 0.3 s,
            // so planning results are consumed quickly.
            _workScanRetry = 0f;
            _nextCachedWorkTask = Time.time + 0.3f;
            _nextRestCheck = Mathf.Min(_nextRestCheck, Time.time + 0.3f);
        }

        bool WorkFixtureRoutePending(Component fixture)
        {
            Piece piece = fixture == null ? null : fixture.GetComponentInParent<Piece>();
            // A route matches on the same transform or on any transform under the same parent
            // Piece, provided it is still incomplete and current.
            return fixture != null && _workRoutes.Exists(route => !route.Complete && WorkRouteCurrent(route)
                && (route.Fixture == fixture.transform
                    || (piece != null && route.Fixture.GetComponentInParent<Piece>() == piece)));
        }

        bool TryWorkFixtureApproach(Transform fixture, out Vector3 approach, out float length,
            out string reason, Vector3? avoid = null)
        {
            // With a task in progress or a point to avoid, the approach is computed in this call
            // across all 16 probes, and no route is queued.
            if (_workActivity != null || avoid != null)
            {
                return TryWorkFixtureApproachImmediate(fixture, out approach, out length, out reason, avoid, 0, 16);
            }
            approach = Vector3.zero;
            length = 0f;
            reason = "workplace route is preparing";
            if (fixture == null || !InWorkRadius(fixture.position)) return false;
            PruneWorkRoutes();
            WorkRoute route = _workRoutes.Find(candidate => candidate.Fixture == fixture);
            if (route == null)
            {
                // Holds at most 16 cached routes by evicting the oldest. A new route gets 20 s to
                // finish preparing.
                if (_workRoutes.Count >= 16)
                {
                    _workRoutes.RemoveAt(0);
                }
                route = new WorkRoute
                {
                    Fixture = fixture,
                    FixturePosition = fixture.position,
                    Origin = transform.position,
                    Center = _npc.WorkPosition,
                    Radius = _npc.WorkRadius,
                    Until = Time.time + 20f
                };
                _workRoutes.Add(route);
            }
            // An incomplete route returns false with the "preparing" reason and registers this NPC
            // with the shared probe budget so TickWorkRoutePlanning advances it.
            if (!route.Complete)
            {
                _workRouteDeferred = true;
                NpcWorkRouteBudget.Register(this, ZNetScene.instance);
                ResumeWorkRoutePlanning();
                return false;
            }
            approach = route.Approach;
            length = route.Length;
            reason = route.Reason;
            // A cached success is checked again against the current radius, line of sight, oven
            // rules and approach validity. If any check fails, the route is discarded and planning
            // restarts, so a stale approach is never returned.
            if (route.Success && (!InWorkRadius(approach) || !HasClearFixtureLine(fixture, approach)
                || !NpcOvenApproach.Allows(fixture, approach)
                || !TryValidateApproachPoint(approach, approach,
                    0.01f, NpcWorkTerritory.Center(_npc), NpcWorkTerritory.Radius(_npc),
                    null, null, out reason)))
            {
                _workRoutes.Remove(route);
                _workRouteDeferred = true;
                ResumeWorkRoutePlanning();
                return false;
            }
            return route.Success;
        }

        void TickWorkRoutePlanning()
        {
            // Planning stops entirely, and the smith idle timer resets, when work authority is
            // lost, a customer is near or a task is already running.
            if (!WorkAuthority() || WorkCustomerNearby() || _workActivity != null)
            {
                _smithIdleSince = -1f;
                ClearWorkRoutePlanning();
                return;
            }
            PruneWorkRoutes();
            WorkRoute route = _workRoutes.Find(candidate => !candidate.Complete);
            if (route == null)
            {
                NpcWorkRouteBudget.Remove(this);
                return;
            }
            // At most one probe of one pending route runs per granted budget slot, which spreads
            // pathfinding cost across NPCs and frames.
            if (!NpcWorkRouteBudget.TryAcquire(this, ZNetScene.instance, Time.frameCount))
            {
                return;
            }
            int previousBudget = _workPathProbeBudget;
            // The probe budget is forced to 1 so the call tests only the approach at index
            // route.Probe. The finally restores it.
            _workPathProbeBudget = 1;
            long started = Stopwatch.GetTimestamp();
            try
            {
                _navigationPreparationPending = false;
                route.Success = TryWorkFixtureApproachImmediate(route.Fixture, out route.Approach,
                    out route.Length, out route.Reason, null, route.Probe, 1);
                // The probe index advances only on a failure with no navigation preparation
                // pending, so a pending probe is retried at the same index. After 16 failed
                // indices the route completes as a failure. Success is cached for 30 s, failure
                // for 5 s.
                if (route.Success || !_navigationPreparationPending && ++route.Probe >= 16)
                {
                    route.Complete = true;
                    route.Until = Time.time + (route.Success ? 30f : 5f);
                }
                ResumeWorkRoutePlanning();
            }
            finally
            {
                _workPathProbeBudget = previousBudget;
                // Elapsed stopwatch time is reported even when the probe throws.
                NpcSlowUpdateLog.Report(started, _npc.DisplayName + ": workplace route probe for "
                    + route.Fixture.name);
            }
        }

        bool HasWorkSocial
        {
            get
            {
                // True when this NPC's own social is a workplace one, or when it was invited into
                // one.
                return Social.Workplace || (ConversationInviter != null
                    && ConversationInviter.Social.Workplace);
            }
        }

        bool WorkSocialAvailable()
        {
            if (NpcArrivalSpeech.IsPending(_npc)) return false;
            string reason;
            // Before sleep is due, or while held at work, the NPC can join a work social only if
            // it is idle, seated in a seat it can keep, or at its work point. It must also own a
            // valid network view and have no active trade customer.
            return !IsRestingInBed && CanAdmitResidentActivity(out reason) && Time.time >= _seatedDrinkUntil
                && _npc != null && _npc.AutonomousEnabled
                && !_worldReactionActive && !_harlotService && !HasWorkActivity && !HasHomeServing && !HasSkaldActivity
                && _npc.View != null && _npc.View.IsValid() && _npc.View.IsOwner()
                && !NpcProfessionProtocol.HasActiveTradeCustomer(_npc)
                && (!ShouldWaitForScheduledSleep()
                    || NpcProfessionProtocol.ShouldRemainAtWork(_npc))
                && (_state == ResidentState.Idle
                    || _state == ResidentState.Sitting
                        && CanContinueSeat(true, true)
                    || _state == ResidentState.AtPointOfInterest
                        && _pointOfInterestType == "work");
        }

        /// <summary>
        /// The allowed area depends on the time. In social time it is the schedule's social area.
        /// During harlot conversation time when off duty, it is the home radius, measured
        /// horizontally, with at most 3 m of height difference. Otherwise it is the work radius
        /// under the same 3 m height limit.
        /// </summary>
        bool InsideSocialWork(Vector3 position)
        {
            if (NpcSocialSchedule.IsSocialTime(_npc))
            {
                return NpcSocialSchedule.Contains(_npc, position);
            }
            if (HarlotConversationTime()
                && !NpcProfessionProtocol.ShouldRemainAtWork(_npc))
            {
                return Utils.DistanceXZ(position, _npc.HomePosition) <= _npc.HomeRadius
                    && Mathf.Abs(position.y - _npc.HomePosition.y) <= 3f;
            }
            return _npc != null && _npc.HasWorkplace
                && Utils.DistanceXZ(position, _npc.WorkPosition) <= _npc.WorkRadius
                && Mathf.Abs(position.y - _npc.WorkPosition.y) <= 3f;
        }

        bool HarlotConversationTime()
        {
            // Only for a Harlot who is not due to sleep, not in the home fallback, not serving and
            // not reacting to the world.
            return _npc != null && _npc.Profession == NpcProfession.Harlot
                && !NpcDutySchedule.SleepDue(_npc) && !WorkHomeFallbackActive
                && !_harlotService && !_worldReactionActive;
        }
    }
}
