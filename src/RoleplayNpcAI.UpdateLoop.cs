/*
 * Runs one resident NPC's behaviour each frame on the server. UpdateAI first checks the server
 * role and ownership, then runs a fixed priority chain of tick handlers, where the first one that
 * claims the frame returns early; otherwise it dispatches on the current ResidentState to a
 * per-state update. The internal methods below are entry points for commands, config reloads and
 * territory, bed, point-of-interest or profession changes: they validate the request, cancel
 * competing activities and move the state machine through EnterIdle, EnterMovementState or the
 * reservation starters. UpdateIdle makes the autonomous choices, trying scheduled sleep before
 * rotating through seat, point of interest and conversation. Refusals are kept as text in
 * _lastActivityFailure and handed back as reason strings.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI : BaseAI
    {
        /// <summary>
        /// Returns false when this instance must not drive the character (not the server, or the
        /// base AI declined) and true when it handled the frame, even if it only stopped walking.
        /// Order matters: ownership edges are handled before any tick, retry timers are decremented
        /// once before state handlers read them, and each early-returning Tick call outranks
        /// everything below it.
        /// </summary>
        public override bool UpdateAI(float dt)
        {
            // Off the server, transient route, counter-return and sleep-retry state is dropped and
            // nothing else runs, so none of it outlives the loss of server role.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { _socialWalkRoute = null; _counterReturnPending = false; _sleepRetryHome.Clear(); return false; }
            if (_npc == null) { _npc  = GetComponent<RoleplayNpc>(); }
            // owner is true only when the resident component, its net view and local ownership are
            // all present; a null _npc makes it false.
            bool owner  = _npc != null && _npc.View != null && _npc.View.IsValid() && _npc.View.IsOwner();
            if (!owner)
            {
                _socialWalkRoute = null;
                _counterReturnPending = false;
                _sleepRetryHome.Clear();
            }
            // Runs only on the frame ownership is gained, by comparing with _wasOwner. Persisted
            // seat and activity animations are cleared, and the crafting pose is reset unless a
            // work or home-kitchen pose is meant to keep it.
            if (owner && !_wasOwner) { PreparePoseExitReload(); ClearPersistedSeatAnimation(); ClearPersistedActivityAnimation(); if (!_workCraftingPose && !_homeKitchenPose) { SetCraftingPose(0); } }
            // Runs only on the frame ownership is lost, dropping pose-exit recovery and the bath
            // exit hold.
            if (!owner && _wasOwner) { ClearPoseExitRecovery(); ReleaseBathExitHold(); }
            _wasOwner = owner;
            // The rod is treated as retiring whenever this instance is not the owner or the
            // resident is sleeping, seated, working or reacting to the world.
            MaintainRetiringFishingRod(!owner || _isSleeping || _isSeated || HasWorkActivity || _worldReactionActive);
            // A departing owned resident only stands still; a non-owner falls through to the base
            // AI.
            if (_departing) { if (owner) { _socialWalkRoute = null; StopWalking(); return true; } }
            // When the base AI refuses the frame, every activity, reservation and animation is
            // torn down so nothing is left half-held while the base logic drives the character.
            if (!base.UpdateAI(dt)) { CancelSkaldPerformance(); ClearWorkRoutePlanning(); CancelFishing(); MaintainRetiringFishingRod(true); _socialDuty = false; _socialTravelling = false; _socialWalkRoute = null; CancelWorkActivity(); CancelRefuelling(); CancelEatingActivity(true); CancelSeatingActivity(true); CancelSleepingActivity(true); CancelConversation(); StopPointOfInterestAnimation(); return false; }
            // The component lookup at the top may have failed; returning true keeps the base AI
            // result while skipping all resident logic.
            if (_npc == null) { StopWalking(); return true; }
            TickSeatChangeTimeout();
            CancelInterruptedSeatedDrink();
            // Resident recovery outranks every scheduled activity below and abandons any social
            // walk route.
            if (TickResidentRecovery(dt)) { _socialWalkRoute = null; return true; }
            LogScheduleDecision();
            if (_socialGestureUntil > 0f && Time.time >= _socialGestureUntil) { StopSocialGesture(); }
            TickPatronArrivals();
            TickStuckRecovery();
            // Retry and cooldown timers count down by dt and are read elsewhere as ready once at
            // or below zero. A 10 second timer at 60 frames per second reaches zero after about
            // 600 frames.
            if (_returnRetryTimer > 0f) { _returnRetryTimer -= dt; }
            if (_foodRetryTimer > 0f) { _foodRetryTimer -= dt; }
            if (_bedRetryTimer > 0f) { _bedRetryTimer -= dt; }
            if (_conversationCooldownTimer > 0f) { _conversationCooldownTimer -= dt; }
            if (_doorRetryTimer > 0f) { _doorRetryTimer -= dt; }
            // While an uncompleted service visit runs, its follow timer counts down from the value
            // set in StartHarlotVisit. The visit is aborted through AbortSleep if the peer is no
            // longer available or the timer runs out, and the frame ends either way.
            if (_harlotService && !_harlotServiceCompleted) { _harlotServiceTimer -= dt; if (!NpcProfessionProtocol.IsPeerAvailable(_harlotServicePeer, _harlotServicePlayer)) { AbortSleep("the client disconnected", false); return true; } if (_harlotServiceTimer <= 0f) { AbortSleep("the client did not follow to the bed in time", false); return true; } }
            // From here down, each handler returning true owns the frame; world reactions also
            // cancel any skald performance.
            if (UpdateWorldReaction()) { CancelSkaldPerformance(); return true; }
            if (IsRestingInBed) { UpdateSleeping(dt); return true; }
            if (TickSkaldActivity(dt)) { return true; }
            if (TickCommittedSeatMeal(dt)) { return true; }
            if (TrySeatedMealOpportunity()) { return true; }
            if (TickHomeServing(dt)) { return true; }
            if (TickWorkRouteFallback()) { return true; }
            // Route planning is only advanced here and never ends the frame.
            TickWorkRoutePlanning();
            if (TickRainShelter(dt)) { return true; }
            if (TickRoutineRest(dt)) { return true; }
            if (TickSocialDuty(dt)) { return true; }
            TickFuelStockWarning();
            // The trip home starts only outside the home radius, when not already returning, once
            // the return retry timer has run out, when staying outside is not allowed, and never
            // during any of the three meal states, so meals are not broken off.
            if (_state != ResidentState.ReturningHome && _returnRetryTimer <= 0f && _state != ResidentState.ReservingFood && _state != ResidentState.ConsumingFood && _state != ResidentState.Eating && _npc.DistanceFromHome > _npc.HomeRadius && !MayStayOutsideHome) { BeginReturningHome(); }
            // When sleep is due, most active states are reset to Idle so UpdateIdle can start
            // scheduled sleep. Idle, returning home, the bed states, the meal states, a service
            // visit, a pending sleep-retry home trip and professions still bound to work are
            // exempt.
            if (NpcDutySchedule.SleepDue(_npc) && !ContinuingSleepRetryHome && !NpcProfessionProtocol.ShouldRemainAtWork(_npc) && !_harlotService && _npc.AutonomousEnabled && _state != ResidentState.Idle && _state != ResidentState.ReturningHome && _state != ResidentState.ReservingBed && _state != ResidentState.MovingToBed && _state != ResidentState.Sleeping && _state != ResidentState.ReservingFood && _state != ResidentState.ConsumingFood && _state != ResidentState.Eating) { EnterIdle(); }
            // A seated bath ends once _bathUntil has passed; zero means no bath is timed.
            if (_isSeated && _bathUntil > 0f && Time.time >= _bathUntil) { EnterIdle(); return true; }
            TickCounterDwell(dt);
            if (TickWorkSocial(dt)) { return true; }
            if (TickWorkActivities(dt)) { return true; }
            // While work routes are pending the resident stands still, which blocks the fisherman,
            // social and state-dispatch logic until planning finishes.
            if (HasPendingWorkRoutes) { StopWalking(); return true; }
            if (TickFisherman(dt)) { return true; }
            if (HarlotConversationTime() && TryBeginWorkSocial()) { return true; }
            TickCounterReturn();
            // The four refuelling states share one handler. Sleeping is dispatched here as well as
            // through IsRestingInBed above. Any state not listed does nothing this frame and still
            // returns true.
            switch (_state) { case ResidentState.MovingToFuelStore:
                case ResidentState.CollectingFuel:
                case ResidentState.MovingToFireplace:
                case ResidentState.Refuelling:
                    UpdateRefuelling(dt); break; case ResidentState.Idle: UpdateIdle(dt); break; case ResidentState.Wander: UpdateWander(dt); break; case ResidentState.MovingToConversation: UpdateMovingToConversation(dt); break; case ResidentState.Conversing: UpdateConversing(dt); break; case ResidentState.ReservingSeat: UpdateReservingSeat(dt); break; case ResidentState.MovingToSeat: UpdateMovingToSeat(dt); break; case ResidentState.Sitting: UpdateSitting(dt); break; case ResidentState.ReservingFood: UpdateReservingFood(dt); break; case ResidentState.ConsumingFood: UpdateConsumingFood(dt); break; case ResidentState.Eating: UpdateEating(dt); break; case ResidentState.ReservingBed: UpdateReservingBed(dt); break; case ResidentState.MovingToBed: UpdateMovingToBed(dt); break; case ResidentState.Sleeping: UpdateSleeping(dt); break; case ResidentState.MovingToPointOfInterest: UpdateMovingToPointOfInterest(dt); break; case ResidentState.AtPointOfInterest: UpdateAtPointOfInterest(dt); break; case ResidentState.ReturningHome: UpdateReturningHome(dt); break; }
            return true;
        }
        internal void ResetToIdleAfterLoad() { EnterIdle(); }
        /// <summary>
        /// Only an idle resident re-rolls its wait, so a changed idle range applies at once; other
        /// states keep their timers.
        /// </summary>
        internal void OnConfigurationReloaded() { if (_state == ResidentState.Idle) { _stateTimer = RandomDuration(RoleplayNPCPlugin.Settings.IdleMinSeconds.Value, RoleplayNPCPlugin.Settings.IdleMaxSeconds.Value, DefaultIdleMinSeconds, DefaultIdleMaxSeconds); } }
        /// <summary>
        /// Outside the home radius the resident heads home; otherwise navigation preparation is
        /// reset before going idle.
        /// </summary>
        internal void OnHomeTerritoryChanged()
        {
            if (_npc == null) { _npc = GetComponent<RoleplayNpc>(); }
            if (_npc != null && _npc.DistanceFromHome > _npc.HomeRadius) { BeginReturningHome(); return; }
            ResetNavigationPreparation();
            EnterIdle();
        }
        /// <summary>
        /// All checks, including choosing a destination, run before anything is cancelled, so a
        /// refusal leaves the current activity as it was. DeferResidentActivityStart can still
        /// postpone after the cancellations, and its reason comes from _lastActivityFailure.
        /// </summary>
        internal bool BeginManualWalk(out string reason)
        {
            if (!CanStartManualActivity(out reason)) { _lastActivityFailure = reason; return false; }
            Vector3 destination;
            if (!TryChooseWanderDestination(out destination)) { reason = "no reachable in-territory walk destination was found"; _lastActivityFailure = reason; return false; }
            CancelWorkActivity();
            CancelEatingActivity(true);
            CancelSeatingActivity(true);
            CancelSleepingActivity(true);
            CancelConversation();
            StopPointOfInterestAnimation();
            if (DeferResidentActivityStart()) { reason = _lastActivityFailure; return false; }
            // The wander timer is drawn from the configured range, with the defaults passed in as
            // well.
            EnterMovementState(ResidentState.Wander, destination, RandomDuration(RoleplayNPCPlugin.Settings.WanderMinSeconds.Value, RoleplayNPCPlugin.Settings.WanderMaxSeconds.Value, DefaultWanderMinSeconds, DefaultWanderMaxSeconds));
            reason = "ready"; _lastActivityFailure = "none"; return true;
        }
        internal bool BeginManualSit(out string reason)
        {
            if (!CanStartManualActivity(out reason)) { _lastActivityFailure = reason; return false; }
            NpcSeatTarget target;
            // Seat choice fills reason on failure; a successful choice clears the failure text
            // before the reservation, which may set its own.
            if (!TryChooseSeat(out target, out reason)) { _lastActivityFailure = reason; return false; }
            _lastActivityFailure = "none";
            if (!BeginSeatReservation(target)) { reason = _lastActivityFailure; return false; }
            return true;
        }
        internal bool BeginManualPointOfInterest(string type, out string reason)
        {
            if (!CanStartManualActivity(out reason)) { _lastActivityFailure = reason; return false; }
            // Baths are started by TryBeginBath and skip the generic point-of-interest validation.
            if (type == "bath") { return TryBeginBath(out reason); }
            Vector3 anchor;
            Vector3 forward;
            float arrivalRadius;
            if (!TryGetValidatedPointOfInterest(type, out anchor, out forward, out arrivalRadius, out reason)) { _lastActivityFailure = reason; return false; }
            if (!BeginPointOfInterest(type, anchor, forward, arrivalRadius)) { reason = _lastActivityFailure; return false; }
            return true;
        }
        internal bool BeginManualConversation(out string reason)
        {
            if (!CanStartManualActivity(out reason)) { _lastActivityFailure = reason; return false; }
            if (!TryBeginConversation(out reason, false)) { _lastActivityFailure = reason; return false; }
            return true;
        }
        internal void OnPointOfInterestChanged(string type)
        {
            // Only a resident heading to or at a point of interest of the changed type is reset;
            // the type match ignores case.
            if ((_state == ResidentState.MovingToPointOfInterest || _state == ResidentState.AtPointOfInterest) && string.Equals(_pointOfInterestType, type, StringComparison.OrdinalIgnoreCase)) { _lastActivityFailure = "point of interest " + type + " was changed"; EnterIdle(); }
        }
        internal void OnAssignedBedChanged()
        {
            // Sleep-retry state and the missing-bed fallback are cleared on any bed change, but
            // only bed-bound states are forced to Idle.
            _sleepRetryHome.Clear();
            ClearMissingHarlotBedFallback();
            if (_state == ResidentState.ReservingBed || _state == ResidentState.MovingToBed || _state == ResidentState.Sleeping) { _lastActivityFailure = "assigned bed was changed"; EnterIdle(); }
        }
        /// <summary>
        /// Fallback flags and the retry delay are cleared so the new profession or workplace is
        /// tried at once, not after a cooldown.
        /// </summary>
        internal void OnProfessionChanged()
        {
            _missingHarlotBedFallback = false;
            _workFallbackRequested = false;
            _workHomeFallbackUntil = 0f;
            _professionRetryAfter = 0f;
            _lastActivityFailure = "profession or workplace changed";
            EnterIdle();
        }
        /// <summary>
        /// Returns true when the resident is performing, working, resting, sheltering or on its way
        /// to work, and false with a reason otherwise. Checks run in order: hard blocks first, then
        /// per-profession shortcuts, then a throttled route validation that starts the work point
        /// of interest.
        /// </summary>
        internal bool EnsureProfessionWork(out string reason)
        {
            if (HasSkaldActivity) { reason = "preparing or performing"; return true; }
            if (IsRestingInBed) { reason = "the resident is sleeping"; return false; }
            if (!CanAdmitResidentActivity(out reason)) { return false; }
            if (_npc == null || !_npc.AutonomousEnabled) { reason = "autonomy disabled"; return false; }
            if (WorkHomeFallbackActive) { reason = "doing a home routine while the workplace route cools down"; return false; }
            if (HasHomeServing) { reason = "finishing a household meal delivery"; return false; }
            reason = "ready";
            // Fisherman work is run by TickFisherman in UpdateAI, so it needs neither workplace
            // nor route checks here.
            if (_npc.Profession == NpcProfession.Fisherman) { return true; }
            if (Time.time < _professionRetryAfter) { reason = "waiting before retrying the workplace route"; return false; }
            if (_npc == null || !_npc.HasWorkplace) { reason = "no workplace is assigned"; return false; }
            if (HasWorkActivity || HasWorkSocial) { return true; }
            if (KeepInteractionSeat()) { reason = "talking from the current seat"; return true; }
            string missingReason;
            if (TryMissingHarlotBedFallback(out missingReason)) { reason = missingReason; return false; }
            // Routine rest and rain shelter count as on duty, so they are not interrupted for the
            // work route.
            if (_routineRest || _rainShelter) { return true; }
            // Inside the work radius, outside meals and service visits, this profession counts as
            // on duty. If it was standing at the work point it drops to Idle, letting the
            // work-area branch of UpdateIdle choose its activity.
            if (_npc.Profession == NpcProfession.Harlot && InWorkRadius(base.transform.position) && !_harlotService && _state != ResidentState.ReservingFood && _state != ResidentState.ConsumingFood && _state != ResidentState.Eating) { if (IsAtProfessionWork) { EnterIdle(); } return true; }
            // With work authority, inside the radius and away from danger, this profession is held
            // in Idle. A work activity is started directly only if no customer is nearby, no rest
            // began and the cached work task time has passed.
            if (_npc.Profession == NpcProfession.Blacksmith && WorkAuthority() && InWorkRadius(base.transform.position) && !_harlotService && _state != ResidentState.ReservingFood && _state != ResidentState.ConsumingFood && _state != ResidentState.Eating && !IsDangerEventAt(base.transform.position)) { if (_state != ResidentState.Idle) { EnterIdle(); } if (!WorkCustomerNearby() && !TryWorkRest() && Time.time >= _nextCachedWorkTask) { TryBeginWorkActivity(false); } return true; }
            // Already at work counts only while still moving there or within 2 metres of
            // WorkPosition; otherwise the resident is reset and the route is revalidated below.
            if (IsAtProfessionWork) { if (_state == ResidentState.MovingToPointOfInterest || Vector3.Distance(base.transform.position, _npc.WorkPosition) <= 2f) { return true; } EnterIdle(); }
            if (_state == ResidentState.ReservingFood || _state == ResidentState.ConsumingFood || _state == ResidentState.Eating || _harlotService) { reason = "finishing another committed activity"; return false; }
            // Scans share one throttle. Without a slot, the retry waits a random 0.05 to
            // TerritoryPathEpsilon seconds, so deferred residents do not all retry on the same
            // frame.
            if (!NpcBackgroundScans.TryAcquire()) { reason = "workplace search deferred to another frame"; _professionRetryAfter = Time.time + UnityEngine.Random.Range(0.05f, TerritoryPathEpsilon); return false; }
            Vector3 target;
            float arrivalRadius;
            bool valid = _npc.Profession == NpcProfession.Harlot ? TryValidateHarlotAreaApproach(out target, out arrivalRadius, out reason) : TryValidateWorkApproach(out target, out arrivalRadius, out reason, false);
            // On an invalid route the failure is recorded and a nearby closed door may be opened
            // before rechecking. The log is written at most once every 30 seconds. The retry waits
            // NavigationPreparationRetrySeconds while preparation is pending, or 10 seconds
            // otherwise, and the work-route fallback is requested only when no preparation is
            // pending.
            if (!valid) { _lastActivityFailure = "workplace: " + reason; RecordFailedRoute(reason); if (TryOpenDoorForFailedWorkRoute(reason)) { _lastActivityFailure = "workplace: waiting for a nearby closed door, then rechecking the route"; return false; } if (Time.time >= _nextWorkRouteLog) { _nextWorkRouteLog = Time.time + 30f; RoleplayNPCPlugin.DebugLog("[Workplace] " + _npc.DisplayName + " cannot reach work anchor: " + reason + "; position=" + base.transform.position + "; work=" + _npc.WorkPosition); } _professionRetryAfter = Time.time + (_navigationPreparationPending ? NavigationPreparationRetrySeconds : 10f); if (!_navigationPreparationPending) { RequestWorkRouteFallback(reason); } return false; }
            if (!BeginPointOfInterest("work", target, _npc.WorkForward, arrivalRadius)) { reason = _lastActivityFailure; return false; }
            return true;
        }
        internal void EndProfessionDuty()
        {
            // Committed interactions are left to finish, and social duty is kept while social time
            // lasts.
            if (HasCommittedInteraction) { return; }
            if (_socialDuty && NpcSocialSchedule.IsSocialTime(_npc)) { return; }
            // Drops to Idle when at profession work, or when a patron sits in a workplace chair
            // for duty outside a meal; other activities go on.
            if (IsAtProfessionWork || (_professionSeatDuty && _npc != null && _npc.Profession == NpcProfession.Patron && IsSeatActivity && _seatTarget != null && NpcWorkTerritory.IsWorkSeat(_npc, _seatTarget.Chair) && _state != ResidentState.ReservingFood && _state != ResidentState.ConsumingFood && _state != ResidentState.Eating)) { EnterIdle(); }
        }
        /// <summary>
        /// Returns true while the resident keeps a workplace seat, a work social, a rest or
        /// shelter, and false with a reason otherwise. Seat searches are throttled like the work
        /// route in EnsureProfessionWork.
        /// </summary>
        internal bool EnsurePatronDuty(out string reason)
        {
            if (!CanAdmitResidentActivity(out reason)) { return false; }
            if (_npc == null || !_npc.AutonomousEnabled) { reason = "autonomy disabled"; return false; }
            reason = "ready";
            if (!NpcProfessionProtocol.ShouldRemainAtWork(_npc)) { reason = "off duty"; return false; }
            if (HasWorkSocial) { return true; }
            if (KeepInteractionSeat()) { reason = "talking from the current seat"; return true; }
            if (_rainShelter || _routineRest) { return true; }
            if (_state == ResidentState.Idle && TryBeginWorkSocial()) { return true; }
            if (Time.time < _professionRetryAfter) { reason = "waiting before retrying workplace chairs"; return false; }
            if (_npc == null || !_npc.HasWorkplace) { reason = "no workplace is assigned"; return false; }
            // A seat whose attach point is within PatronChairRadius of WorkPosition already counts
            // as duty and is marked so EndProfessionDuty can release it.
            if (IsSeatActivity && _seatTarget != null && _seatTarget.Chair != null && UnityEngine.Vector3.Distance(NpcSeatingProtocol.GetAttachPosition(_seatTarget.Chair), _npc.WorkPosition) <= PatronChairRadius) { _professionSeatDuty = true; return true; }
            if (_state == ResidentState.ReservingFood || _state == ResidentState.ConsumingFood || _state == ResidentState.Eating || _harlotService) { reason = "finishing another committed activity"; return false; }
            if (!NpcBackgroundScans.TryAcquire()) { reason = "workplace seat search deferred to another frame"; _professionRetryAfter = Time.time + UnityEngine.Random.Range(0.05f, TerritoryPathEpsilon); return false; }
            NpcSeatTarget target;
            // The chosen chair is stored in _lastScheduledChair and duty is marked only after the
            // reservation starts.
            if (TryChooseSeat(out target, out reason, _lastScheduledChair, _npc.WorkPosition, PatronChairRadius, true)) { _lastScheduledChair = target.Chair; if (!BeginSeatReservation(target)) { reason = _lastActivityFailure; return false; } _professionSeatDuty = true; return true; }
            if (IsAtProfessionWork) { EnterIdle(); }
            _lastActivityFailure = "patron workplace chair: " + reason;
            // The retry wait is NavigationPreparationRetrySeconds while navigation preparation is
            // pending, otherwise 10 seconds.
            _professionRetryAfter = Time.time + (_navigationPreparationPending ? NavigationPreparationRetrySeconds : 10f);
            return false;
        }
        /// <summary>
        /// Checks run from plain state checks to building a route to the assigned bed. On success
        /// the returned reason is a message meant for the player, not a diagnostic.
        /// </summary>
        internal bool BeginHarlotService(long peer, ZDOID playerId, out string reason)
        {
            if (!CanAdmitResidentActivity(out reason)) { return false; }
            if (_npc == null || _npc.Profession != NpcProfession.Harlot) { reason = "this resident is not offering that service"; return false; }
            if (_harlotService) { reason = "this resident is already accompanying someone"; return false; }
            if (_worldReactionActive || IsDangerEventAt(base.transform.position)) { reason = "there is danger nearby"; return false; }
            if (NpcHarlotDuty.IsResting(_npc)) { reason = "today's visit is complete"; return false; }
            if (NpcHarlotDuty.CurrentDay < 0 || !_npc.AutonomousEnabled || !NpcProfessionProtocol.ShouldRemainAtWork(_npc)) { reason = "the resident is off duty"; return false; }
            if (_npc.AssignedBedId.IsNone()) { reason = "no bed is assigned"; return false; }
            if (!InWorkRadius(base.transform.position)) { reason = "the resident has not reached the work area"; return false; }
            // A resident already bound for its bed can take the visit while moving or sleeping if
            // sleep can go on; while still reserving, the request is refused.
            if (_state == ResidentState.ReservingBed || _state == ResidentState.MovingToBed || _state == ResidentState.Sleeping)
            {
                if (_state == ResidentState.ReservingBed || !CanContinueSleep(true)) { reason = "please wait until I have settled at my bed"; return false; }
                StartHarlotVisit(peer, playerId); reason = _isSleeping ? "Come closer. I am already here." : "Follow me to my bed."; return true;
            }
            if (!CanStartManualActivity(out reason)) { return false; }
            if (!ReconcileAssignedBed(out reason)) { reason = "bed: " + reason; return false; }
            NpcBedTarget target;
            // The route flag is raised only while the bed target is built, and the finally block
            // restores the old value even if building throws.
            bool prior = _checkingHarlotRoute;
            _checkingHarlotRoute = true;
            bool valid;
            try { valid = TryBuildAssignedBedTarget(out target, out reason); } finally { _checkingHarlotRoute = prior; }
            if (!valid) { reason = "bed: " + reason; return false; }
            // The visit is started before the reservation, so the reservation runs with
            // _harlotService already true.
            StartHarlotVisit(peer, playerId);
            if (!BeginBedReservation(target, true)) { reason = _lastActivityFailure; return false; }
            // Returns _harlotService, so the result is false if the reservation ended the visit.
            reason = "Follow me to my bed."; return _harlotService;
        }
        /// <summary>
        /// Resets completion and arrival dwell and starts the follow timeout that UpdateAI counts
        /// down.
        /// </summary>
        private void StartHarlotVisit(long peer, ZDOID playerId) { _harlotService = true; _harlotServiceCompleted = false; _harlotServicePeer = peer; _harlotServicePlayer = playerId; _harlotServiceTimer = HarlotFollowTimeoutSeconds; _harlotArrivalDwell = 0f; }
        internal bool BeginManualSleep(out string reason)
        {
            // Already sleeping counts as success, and no other checks are made.
            if (_isSleeping) { reason = "already sleeping"; return true; }
            if (!NpcSchedule.IsSleepTime(_npc)) { reason = "it is outside the resident's sleeping hours"; _lastActivityFailure = reason; return false; }
            if (!CanStartManualActivity(out reason)) { _lastActivityFailure = reason; return false; }
            if (!ReconcileAssignedBed(out reason)) { _lastActivityFailure = "bed: " + reason; return false; }
            NpcBedTarget target;
            if (!TryBuildAssignedBedTarget(out target, out reason)) { _lastActivityFailure = "bed: " + reason; return false; }
            if (!BeginBedReservation(target)) { reason = _lastActivityFailure; return false; }
            return true;
        }
        /// <summary>
        /// Only bed-bound states can be woken. Setting the bed retry timer stops UpdateIdle from
        /// starting scheduled sleep again on the next frame.
        /// </summary>
        internal bool WakeUp(out string reason)
        {
            if (_state != ResidentState.ReservingBed && _state != ResidentState.MovingToBed && _state != ResidentState.Sleeping) { reason = "resident is not sleeping or approaching a bed"; return false; }
            _sleepRetryHome.Clear();
            _bedRetryTimer = BedRetrySeconds;
            reason = "awake"; EnterIdle(); return true;
        }
        /// <summary>
        /// Shared gate for manual commands: meals, the trip home and the bed states must finish or
        /// be woken first.
        /// </summary>
        private bool CanStartManualActivity(out string reason)
        {
            if (!CanAdmitResidentActivity(out reason)) { return false; }
            if (_state == ResidentState.ReservingFood || _state == ResidentState.ConsumingFood || _state == ResidentState.Eating) { reason = "the resident is completing a daily meal"; return false; }
            if (_state == ResidentState.ReturningHome) { reason = "the resident must finish returning home first"; return false; }
            if (_state == ResidentState.ReservingBed || _state == ResidentState.MovingToBed || _state == ResidentState.Sleeping) { reason = "the resident is sleeping; use rpnpc_wake first"; return false; }
            reason = "ready";
            return true;
        }
        /// <summary>
        /// The work activity is cancelled even when _npc is null; the other activities are
        /// cancelled only with a resident present.
        /// </summary>
        internal void BeginReturningHome()
        {
            CancelWorkActivity();
            if (_npc == null) { return; }
            CancelEatingActivity(true);
            CancelSeatingActivity(true);
            CancelSleepingActivity(true);
            CancelConversation();
            StopPointOfInterestAnimation();
            if (DeferResidentActivityStart()) { return; }
            _returnRetryTimer = 0f;
            float configuredWander = NpcPersistence.FiniteOrDefault(RoleplayNPCPlugin.Settings.WanderMaxSeconds.Value, DefaultWanderMaxSeconds);
            // The return timeout is twice the straight-line walk time plus 15 seconds, at least
            // the configured wander maximum and clamped to 15-600. Example: distance 40, walk
            // speed 2, wander 60 gives 40/2*2+15=55, so 60 is used.
            EnterMovementState(ResidentState.ReturningHome, _npc.HomePosition, Mathf.Clamp(Mathf.Max(configuredWander, Vector3.Distance(base.transform.position, _npc.HomePosition) / Mathf.Max(0.5f, m_character.m_walkSpeed) * 2f + 15f), 15f, 600f));
        }
        /// <summary>
        /// The resident stands still while deciding, and several early exits leave _stateTimer
        /// untouched so it keeps its time.
        /// </summary>
        private void UpdateIdle(float dt)
        {
            StopWalking();
            // Outside the home radius UpdateAI already starts the trip home, unless an active
            // harlot work area lets the resident stay out.
            if (_npc.DistanceFromHome > _npc.HomeRadius && !NpcHarlotWorkArea.IsActive(_npc)) { return; }
            if (!_npc.AutonomousEnabled) { return; }
            // A resident due at work idles here outside its work area; EnsureProfessionWork starts
            // work trips instead.
            if (NpcProfessionProtocol.ShouldRemainAtWork(_npc) && !WorkHomeFallbackActive && !NpcHarlotWorkArea.Contains(_npc, base.transform.position)) { return; }
            // A pending invite whose inviter targets this resident is answered by facing the
            // inviter at head height (1.2 up); otherwise the invite is stale and this resident's
            // own social state is cancelled.
            if (ConversationInviter != null) { if (ConversationInviter.Social.Target == transform) { LookAt(ConversationInviter.transform.position + Vector3.up * 1.2f); return; } Social.Cancel(); }
            string validationReason;
            ZDOID assignedBed = _npc.AssignedBedId;
            // The assigned bed is checked each idle frame, but a failure is only recorded and does
            // not block the other activities.
            if (!assignedBed.IsNone() && !ReconcileAssignedBed(out validationReason)) { _lastActivityFailure = "bed: " + validationReason; }
            if (NpcSchedule.IsSleepTime(_npc))
            {
                ZDOID sleepBed = _npc.AssignedBedId;
                if (!sleepBed.IsNone() && _bedRetryTimer <= 0f)
                {
                    // The pending flag is cleared first so the retry interval below reflects only
                    // this attempt.
                    _navigationPreparationPending = false;
                    NpcBedTarget bedTarget;
                    string bedReason;
                    if (TryBuildAssignedBedTarget(out bedTarget, out bedReason))
                    {
                        _scheduledSleepAttempt = true;
                        BeginBedReservation(bedTarget);
                        return;
                    }
                    _lastActivityFailure = "bed: " + bedReason;
                    RecordFailedRoute(bedReason);
                    // A failed scheduled sleep retries after NavigationPreparationRetrySeconds if
                    // navigation preparation became pending, otherwise after BedRetrySeconds, and
                    // then lets home activities run meanwhile.
                    _bedRetryTimer = _navigationPreparationPending ? NavigationPreparationRetrySeconds : BedRetrySeconds;
                    AllowHomeActivityAfterSleepFailure(bedReason);
                    RoleplayNPCPlugin.DebugLog("[RoleplayNpcAI] " + _npc.DisplayName + " could not start scheduled sleep: " + bedReason + ".");
                }
            }
            if (TickSleepRetryHomeIdle()) { return; }
            if (ShouldWaitForScheduledSleep()) { return; }
            if (WorkHomeFallbackActive && NpcHarlotWorkArea.IsActive(_npc)) { return; }
            // The idle wait counts down only after the sleep and work-area waits above have
            // passed.
            _stateTimer -= dt;
            if (_stateTimer > 0f) { return; }
            if (!NpcBackgroundScans.TryAcquire()) { _stateTimer = UnityEngine.Random.Range(0.05f, TerritoryPathEpsilon); return; }
            if (TryBeginRefuelling()) { return; }
            // In an active work area the order is: social (when off cooldown), a cached work task,
            // a bath unless the last activity was a bath, a seat, then a bath anyway. If nothing
            // starts, the idle wait is rolled again.
            if (NpcHarlotWorkArea.IsActive(_npc))
            {
                if (_conversationCooldownTimer <= 0f && TryBeginWorkSocial()) { return; }
                if (Time.time >= _nextCachedWorkTask && TryBeginWorkActivity(true)) { return; }
                if (_lastScheduledActivity != 1 && TryBeginBath(out validationReason)) { _lastScheduledActivity = 1; return; }
                if (TryBeginScheduledSeat()) { _lastScheduledActivity = 0; return; }
                if (TryBeginBath(out validationReason)) { _lastScheduledActivity = 1; return; }
                _lastActivityFailure = "work area: no available seat, bath or conversation; " + validationReason; EnterIdle(); return;
            }
            _navigationPreparationPending = false;
            // Activity codes: 0 is a seat, 1 a point of interest, 2 a conversation. With no
            // history the order is random, for example 2, then (2+1+1)%3=1, then 3-2-1=0. With a
            // last activity of 1, codes 2 and 0 come first in random order and 1 is tried last.
            int[] activityOrder = new int[3];
            if (_lastScheduledActivity < 0) { activityOrder[0] = UnityEngine.Random.Range(0, 3); activityOrder[1] = (activityOrder[0] + 1 + UnityEngine.Random.Range(0, 2)) % 3; activityOrder[2] = 3 - activityOrder[0] - activityOrder[1]; }
            else { activityOrder[0] = (_lastScheduledActivity + 1) % 3; activityOrder[1] = (_lastScheduledActivity + 2) % 3; if (UnityEngine.Random.value < 0.5f) { int swap = activityOrder[0]; activityOrder[0] = activityOrder[1]; activityOrder[1] = swap; } activityOrder[2] = _lastScheduledActivity; }
            string seatCheck = "not checked";
            string poiCheck = "not checked";
            string conversationCheck = "not checked";
            for (int attempt = 0; attempt < activityOrder.Length; attempt++)
            {
                int activity = activityOrder[attempt];
                bool started;
                if (activity == 0) { started = TryBeginScheduledSeat(); if (!started) { seatCheck = _lastActivityFailure; } }
                else if (activity == 1) { started = TryBeginAnyScheduledPointOfInterest(); if (!started) { poiCheck = _lastActivityFailure; } }
                else { if (_conversationCooldownTimer > 0f) { started = false; conversationCheck = "cooldown " + Mathf.CeilToInt(_conversationCooldownTimer) + "s"; } else { started = TryBeginConversation(out conversationCheck, true); } }
                // The first activity that starts wins and becomes the one moved to the back next
                // time.
                if (started) { _lastScheduledActivity = activity; return; }
            }
            _lastActivityFailure = seatCheck + "; " + poiCheck + "; conversation: " + conversationCheck;
            RecordFailedRoute(_lastActivityFailure);
            RoleplayNPCPlugin.DebugLog("[RoleplayNpcAI] " + _npc.DisplayName + " found no usable scheduled activity; waiting. Checks: " + _lastActivityFailure + ".");
            // The pending flag is read before EnterIdle. If preparation was pending, the new idle
            // wait is capped at 1 second so the attempt comes back quickly.
            bool deferred = _navigationPreparationPending;
            EnterIdle();
            if (deferred) { _stateTimer = Mathf.Min(_stateTimer, 1f); }
        }
    }
}
