/*
 * Drives a resident's optional social hours. Each tick, TickSocialDuty checks whether social time
 * applies, walks the resident into the configured social area, then seats it, and retries on
 * timers when a route or seat fails. While the resident walks, a rejected navigation step can be
 * replaced by a short checked detour that TryRepairSocialWalkingStep builds and MoveSocialApproach
 * follows. These paths share _socialDuty, _socialTravelling, _socialWalkRoute, _socialRetry and
 * _socialDutySettings, and they clear or reset those fields together. Seated residents sometimes
 * sip from a tankard prop, idle ones may play short emotes, and AuditSocialArea reports the same
 * setup as diagnostic lines.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI
    {
        /// <summary>
        /// True while the resident is in harlot service or in any food step; social duty neither
        /// takes over nor sends the resident back to idle during these.
        /// </summary>
        private bool SocialCommitment => _harlotService || _state == ResidentState.ReservingFood ||
            _state == ResidentState.ConsumingFood || _state == ResidentState.Eating;

        /// <summary>
        /// Returns true when social duty owns this tick and other routines should be skipped; false
        /// hands control back. An active world reaction clears all social state outright.
        /// </summary>
        private bool TickSocialDuty(float dt)
        {
            if (_worldReactionActive)
            {
                _socialDuty = false;
                _socialTravelling = false;
                _socialWalkRoute = null;
                return false;
            }

            // Outside social time, only an unfinished duty with no commitment is returned to idle;
            // a committed resident keeps its current activity.
            bool active = _npc != null && _npc.AutonomousEnabled && NpcSocialSchedule.IsSocialTime(_npc);
            if (!active)
            {
                _socialWalkRoute = null;
                if (_socialDuty && !SocialCommitment)
                {
                    _socialDuty = false;
                    _socialTravelling = false;
                    EnterIdle();
                }
                return false;
            }
            if (SocialCommitment) { _socialWalkRoute = null; return false; }

            NpcSocialSchedule schedule = NpcSocialSchedule.Read(_npc);
            // A new duty, or a schedule instance that changed by reference, restarts from idle. If
            // the start is deferred, _socialDutySettings is left as it was, so the next tick tries
            // the start again.
            if (!_socialDuty || !ReferenceEquals(schedule, _socialDutySettings))
            {
                EnterIdle();
                _socialDuty = true;
                _socialTravelling = false;
                if (DeferResidentActivityStart()) { return true; }
                _socialDutySettings = schedule;
                _socialRetry = 0f;
                RoleplayNPCPlugin.DebugLog("[Social] " + _npc.DisplayName + ": social duty started at " + NpcSchedule.Format(NpcSchedule.CurrentMinute) + ".");
            }

            if (TickWorkSocial(dt)) { return true; }
            // The state left MovingToPointOfInterest without this routine ending the trip, so the
            // trip is dropped and the next attempt waits 30 seconds.
            if (_socialTravelling && _state != ResidentState.MovingToPointOfInterest)
            {
                _socialTravelling = false;
                _socialWalkRoute = null;
                _socialRetry = Time.time + 30f;
            }
            if (IsSeatActivity)
            {
                if (_state == ResidentState.ReservingSeat) { UpdateReservingSeat(dt); }
                else if (_state == ResidentState.MovingToSeat) { UpdateMovingToSeat(dt); }
                else { UpdateSitting(dt); }
                return true;
            }
            // _stateTimer holds the travel budget set below. When it runs out, the trip is
            // abandoned with a 30 s backoff; on arrival the resident goes idle so the next tick
            // can seat it.
            if (_socialTravelling)
            {
                _stateTimer -= dt;
                if (_stateTimer <= 0f) { _socialTravelling = false; EnterIdle(); _socialRetry = Time.time + 30f; }
                else if (MoveSocialApproach(dt)) { _socialTravelling = false; EnterIdle(); }
                return true;
            }
            if (Time.time < _socialRetry) { StopWalking(); return true; }

            if (!NpcSocialSchedule.Contains(_npc, transform.position))
            {
                if (TryValidateApproach(schedule.Position, NpcSocialSchedule.RouteCenter(_npc), NpcSocialSchedule.RouteRadius(_npc), null, null, out Vector3 destination, out float route, out string approachFailure)
                    && NpcSocialSchedule.Contains(_npc, destination))
                {
                    // The travel budget is two seconds per metre plus 20, clamped to 30–600
                    // seconds; a 40 m route gives 40/0.5+20 = 100 s, and a 400 m route would give
                    // 820 s, capped at 600.
                    EnterMovementState(ResidentState.MovingToPointOfInterest, destination, Mathf.Clamp(route / 0.5f + 20f, 30f, 600f));
                    _socialTravelling = true;
                    RoleplayNPCPlugin.DebugLog("[Social] " + _npc.DisplayName + ": approaching social area; route=" + route.ToString("F1") + "m.");
                }
                else
                {
                    _lastActivityFailure = "social area: " + approachFailure;
                    // While navigation preparation is pending, the shorter preparation retry is
                    // used and no log line is written.
                    _socialRetry = Time.time + (_navigationPreparationPending ? NavigationPreparationRetrySeconds : 30f);
                    if (!_navigationPreparationPending) { RoleplayNPCPlugin.DebugLog("[Social] " + _npc.DisplayName + ": " + _lastActivityFailure + "; retry in 30s."); }
                    StopWalking();
                }
                return true;
            }
            if (TryBeginWorkSocial()) { return true; }

            // The retry is set before a seat is chosen, so a failed choice waits 30–60 s. Clearing
            // the pending flag lets TryChooseSeat raise it again if preparation is still needed,
            // which switches to the shorter retry below.
            _socialRetry = Time.time + Random.Range(30f, 60f);
            _navigationPreparationPending = false;
            if (TryChooseSeat(out NpcSeatTarget chair, out string failure, _lastScheduledChair, schedule.Position, schedule.Radius, true))
            {
                // The chosen chair is remembered and handed to the next TryChooseSeat call.
                _lastScheduledChair = chair.Chair;
                BeginSeatReservation(chair);
            }
            else
            {
                _lastActivityFailure = "social seating: " + failure;
                if (_navigationPreparationPending) { _socialRetry = Time.time + NavigationPreparationRetrySeconds; }
                else { RoleplayNPCPlugin.DebugLog("[Social] " + _npc.DisplayName + ": " + _lastActivityFailure + "; retry in " + (_socialRetry - Time.time).ToString("F0") + "s."); }
                StopWalking();
            }
            return true;
        }

        /// <summary>
        /// Appends diagnostic lines, adding to blockers when hours are enabled without an area and
        /// to warnings when the approach route fails; it returns early once a line settles the
        /// status.
        /// </summary>
        private void AuditSocialArea(List<string> lines, ref int blockers, ref int warnings)
        {
            NpcSocialSchedule schedule = NpcSocialSchedule.Read(_npc);
            if (schedule == null || !schedule.Enabled)
            {
                lines.Add("[INFO] Optional social time is disabled.");
                return;
            }
            lines.Add("[INFO] Social hours " + NpcSchedule.Format(schedule.Start) + "-" + NpcSchedule.Format(schedule.End) +
                "; radius=" + schedule.Radius.ToString("F1") + "m; active=" + NpcSocialSchedule.IsSocialTime(_npc) + "; sleep has priority.");
            lines.Add("[INFO] Social status=" + NpcSocialSchedule.Status(_npc) + "; game time=" + (NpcSchedule.CurrentMinute < 0 ? "unavailable" : NpcSchedule.Format(NpcSchedule.CurrentMinute)) + ".");
            if (!schedule.HasArea)
            {
                blockers++;
                lines.Add("[BLOCKER] Social hours are enabled without a social area. Use rpnpc_setsocial.");
                return;
            }
            if (!NpcSocialSchedule.IsSocialTime(_npc))
            { lines.Add("[INFO] Re-run during active social hours to inspect the live social commute."); return; }
            if (NpcSocialSchedule.Contains(_npc, transform.position))
            { lines.Add("[OK] Resident is inside the social area. Live chair/conversation availability is checked by the routine."); return; }
            // The route check runs with _checkingWorkRoute set, and finally restores the previous
            // value even if the check throws.
            bool wasChecking = _checkingWorkRoute;
            _checkingWorkRoute = true;
            try
            {
                if (TryValidateApproach(schedule.Position, NpcSocialSchedule.RouteCenter(_npc), NpcSocialSchedule.RouteRadius(_npc), null, null, out Vector3 approach, out float route, out string failure)
                    && NpcSocialSchedule.Contains(_npc, approach)) { lines.Add("[OK] Social approach route=" + route.ToString("F1") + "m; doors/physics still need a live walk."); }
                else { warnings++; lines.Add("[WARN] Native social commute is not ready: " + failure + "; movement may attempt a bounded checked local repair after a rejected step."); }
            }
            finally { _checkingWorkRoute = wasChecking; }
        }

        /// <summary>
        /// Plays one of three emote triggers only for a locally owned, living resident that is
        /// idle, at a point of interest or conversing, not seated or otherwise busy, and past its
        /// cooldown; returns whether the trigger was set.
        /// </summary>
        internal bool TrySocialGesture(string trigger) {
            if (trigger != "emote_wave" && trigger != "emote_shrug" &&
                trigger != "emote_comehere") { return false; }
            if (_npc == null || !_npc.AutonomousEnabled || _npc.View == null || !_npc.View.IsOwner() || _isSeated ||
                IsRestingInBed || _worldReactionActive || _harlotService || HasWorkActivity ||
                _fishingPose || _fishingTravel || (_state != ResidentState.Idle && _state != ResidentState.AtPointOfInterest &&
                _state != ResidentState.Conversing) || Time.time < _nextSocialGesture || m_character == null || m_character.IsDead()) { return false; }
            ZSyncAnimation animation = m_character.GetZAnim();
            if (animation == null || !animation.HasParameter(trigger, AnimatorControllerParameterType.Trigger)) { return false; }
            animation.SetTrigger(trigger);
            // The cooldown reuses CasualSitMinSeconds, and _socialGestureUntil marks a 2.5 s
            // window that StopSocialGesture ends.
            _nextSocialGesture = Time.time + CasualSitMinSeconds;
            _socialGestureUntil = Time.time + 2.5f;
            return true;
        }

        /// <summary>
        /// Sends emote_stop only for a marked gesture on an owned, standing resident, but clears
        /// the marker in every case, so the stop is sent at most once per gesture.
        /// </summary>
        private void StopSocialGesture()
        {
            if (_socialGestureUntil <= 0f) { return; }
            ZSyncAnimation animation = m_character == null ? null : m_character.GetZAnim();
            if (animation != null && _npc != null && _npc.View != null && _npc.View.IsOwner() && !_isSeated &&
                !IsRestingInBed)
            { animation.SetTrigger("emote_stop"); }
            _socialGestureUntil = 0f;
        }

        private void BeginSeatedDrinkDelay() { _nextSeatedDrink = Time.time + Random.Range(45f, 90f); _seatedDrinkUntil = 0f; }
        /// <summary>
        /// A zero _nextSeatedDrink means no delay has been scheduled yet, so the first sip waits
        /// 45–90 s after the first check.
        /// </summary>
        private void TickSeatedDrink()
        {
            if (_nextSeatedDrink == 0f) { _nextSeatedDrink = Time.time + Random.Range(45f, 90f); }
            if (Time.time < _nextSeatedDrink || _state != ResidentState.Sitting || !_isSeated ||
                _seatTarget == null || NpcWorkTerritory.IsBathSeat(_seatTarget.Chair) ||
                NpcBarberSeats.IsSeat(_seatTarget.Chair) ||
                HasWorkSocial || Social.Target != null || ConversationInviter != null || _worldReactionActive ||
                NpcProfessionProtocol.HasActiveTradeCustomer(_npc)) { return; }
            // The next sip is scheduled 90–180 s ahead before the prefab lookup, so a missing
            // Tankard item does not trigger a retry every tick.
            _nextSeatedDrink = Time.time + Random.Range(90f, 180f);
            GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("Tankard");
            if (prefab == null) { return; }
            _seatedDrinkUntil = Time.time + NpcSeatedSip.Duration;
            // The prop is chosen by the stable hash of the item name; _seatedDrinkUntil lets
            // CancelInterruptedSeatedDrink hide it early.
            _npc.ShowHandProp("Tankard".GetStableHashCode(), NpcSeatedSip.Duration);
        }

        /// <summary>
        /// Hides the tankard when sitting is interrupted by leaving the seat, a world reaction, a
        /// conversation or a trade customer; once the sip's time is over, it only clears the
        /// marker.
        /// </summary>
        private void CancelInterruptedSeatedDrink()
        {
            if (_seatedDrinkUntil <= 0f) { return; }
            if (Time.time >= _seatedDrinkUntil) { _seatedDrinkUntil = 0f; return; }
            if (!_isSeated || _worldReactionActive || _state != ResidentState.Sitting ||
                HasWorkSocial || Social.Target != null || ConversationInviter != null ||
                NpcProfessionProtocol.HasActiveTradeCustomer(_npc))
            { _npc.ShowHandProp(0, 0f); _seatedDrinkUntil = 0f; }
        }

        /// <summary>
        /// Without a detour, the resident walks normally toward _destination. With one, it follows
        /// the detour under local physics bounded by the social route area. When the detour
        /// finishes, the detour is dropped, the navigation cache is invalidated, the progress guard
        /// is reset, and arrival is reported only within ArrivalDistance of the destination.
        /// </summary>
        private bool MoveSocialApproach(float dt)
        {
            NpcLocalWalkRoute route = _socialWalkRoute;
            if (route == null) { return MoveWalking(dt, _destination, ArrivalDistance); }
            NpcLocalWalkPhysics physics = new NpcLocalWalkPhysics(m_character, NpcSocialSchedule.RouteCenter(_npc),
                NpcSocialSchedule.RouteRadius(_npc), route.Entry.y);
            if (!MoveCheckedLocalWalk(dt, route, physics, "social detour")) { return false; }
            _socialWalkRoute = null;
            NpcNavigationCache.Invalidate(this, Time.time);
            ResetProgressGuard();
            return Vector3.Distance(transform.position, _destination) <= ArrivalDistance;
        }

        /// <summary>
        /// After a walking step is rejected, builds a short checked detour, but only during an
        /// active social trip whose schedule has not changed and that has no detour yet; returns
        /// true once _socialWalkRoute is set.
        /// </summary>
        private bool TryRepairSocialWalkingStep(Vector3 rejectedHeading)
        {
            if (!_socialDuty || !_socialTravelling || _socialWalkRoute != null ||
                _state != ResidentState.MovingToPointOfInterest || _pointOfInterestType != null ||
                SocialCommitment || _worldReactionActive || _npc == null || !_npc.AutonomousEnabled ||
                !NpcSocialSchedule.IsSocialTime(_npc) || !ReferenceEquals(NpcSocialSchedule.Read(_npc), _socialDutySettings)) { return false; }
            StopWalking();
            Vector3 start = transform.position;
            NpcLocalWalkPhysics physics = new NpcLocalWalkPhysics(m_character, NpcSocialSchedule.RouteCenter(_npc),
                NpcSocialSchedule.RouteRadius(_npc), start.y);
            List<Vector3> points = new List<Vector3>();
            string reason;
            // A destination within 6 m, on the same level within TerritoryPathEpsilon, and passing
            // the physics check is walked to directly.
            bool directLocal = Vector3.Distance(start, _destination) <= 6f &&
                               Mathf.Abs(start.y - _destination.y) <= TerritoryPathEpsilon &&
                               physics.TryPoint(_destination, out Vector3 fallbackPoint, out reason);
            if (directLocal) { points.Add(_destination); }
            else
            {
                if (Pathfinding.instance == null) { return false; }
                _candidatePath.Clear();
                // Otherwise a full path is requested, and the repair gives up if the path is empty
                // or any point on it is disallowed.
                if (!Pathfinding.instance.GetPath(start, _destination, _candidatePath, m_pathAgentType, true, false, false) || _candidatePath.Count == 0) { return false; }
                foreach (Vector3 raw in _candidatePath) { if (!AllowsMovementPoint(raw)) { return false; } }
                rejectedHeading.y = 0f;
                rejectedHeading.Normalize();
                Vector3 previous = start;
                float coveredDistance = 0f;
                int scanned = 0;
                foreach (Vector3 target in _candidatePath)
                {
                    float segment = Vector3.Distance(previous, target);
                    if (float.IsNaN(segment) || float.IsInfinity(segment) || segment > 80f) { return false; }
                    // Each segment is sampled every 0.4 m within the first 6 m of path, up to 16
                    // samples and 8 kept points; a 2 m segment gives ceil(2/0.4) = 5 samples.
                    int steps = Mathf.Max(1, Mathf.CeilToInt(segment / 0.4f));
                    for (int step = 1; step <= steps && scanned < 16 && points.Count < 8; step++)
                    {
                        scanned++;
                        Vector3 point = Vector3.Lerp(previous, target, step / (float)steps);
                        if (coveredDistance + segment * step / steps > 6f) { break; }
                        // Samples more than 0.6 m above or below the start are skipped; the rest
                        // are flattened to the start height.
                        if (Mathf.Abs(point.y - start.y) > 0.6f) { continue; }
                        point.y = start.y;
                        // A sample is kept only if its offset from the start projects more than
                        // 0.8 onto the flattened rejected heading and it passes physics. Kept
                        // points closer than 0.3 m to the previous one are dropped.
                        if (Vector3.Dot(point - start, rejectedHeading) <= 0.8f ||
                            !physics.TryPoint(point, out fallbackPoint, out _)) { continue; }
                        if (points.Count == 0 || Vector3.Distance(points[points.Count - 1], fallbackPoint) >= 0.3f)
                        { points.Add(fallbackPoint); }
                    }
                    coveredDistance += segment;
                    previous = target;
                    if (coveredDistance >= 6f || scanned >= 16 ||
                        points.Count >= 8) { break; }
                }
            }
            if (points.Count == 0 || !NpcLocalWalkRoute.TryFind(start, points, physics, out NpcLocalWalkRoute detour,
                out reason)) { return false; }
            // For a path-based detour, the remaining trip from the detour's last corner must also
            // pathfind through allowed points, and its end must pass TryValidateApproachPoint
            // against the destination within the social route area.
            if (!directLocal)
            {
                Vector3 fallbackExit = detour.Corners[detour.Corners.Length - 1];
                _candidatePath.Clear();
                if (!Pathfinding.instance.GetPath(fallbackExit, _destination, _candidatePath, m_pathAgentType, true, false, false) ||
                    _candidatePath.Count == 0) { return false; }
                foreach (Vector3 point in _candidatePath) { if (!AllowsMovementPoint(point)) { return false; } }
                Vector3 exit = _candidatePath[_candidatePath.Count - 1];
                if (!TryValidateApproachPoint(exit, _destination, 0.8f, NpcSocialSchedule.RouteCenter(_npc),
                    NpcSocialSchedule.RouteRadius(_npc), null, null, out _)) { return false; }
            }
            _socialWalkRoute = detour;
            ResetProgressGuard();
            RoleplayNPCPlugin.DebugLog("[Social] " + _npc.DisplayName + ": checked local repair of rejected walking step; route=" + detour.Length.ToString("F1") + "m.");
            return true;
        }
    }
}
