/*
 * Runs a resident NPC's activities: reacting to danger during random events, wandering, taking a
 * scheduled seat, kitchen and bath visits, conversations with other characters, dwelling at points
 * of interest, and the bed reservation and sleep cycle. Each activity starts through a Try/Begin
 * method that cancels competing activities and stores a readable reason in _lastActivityFailure
 * when it cannot start. On success it enters a movement state whose timeout comes from the path
 * length. Per-frame Update methods count _stateTimer down, switch to the dwelling state on
 * arrival, or abort back to idle. Sleep adds a step: a reservation request whose reply, matched by
 * lease token in OnBedReservationReply, must arrive before the NPC walks to the bed and is locked
 * into its pose.
 */
using System;
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI : BaseAI
    {
        /// <summary>
        /// Returns true when the danger reaction has taken control for this frame, meaning the NPC
        /// is holding still. Returns false when normal activity logic should run, including while
        /// the NPC is still walking home.
        /// </summary>
        private bool UpdateWorldReaction()
        {
            // No reaction while the NPC is eating, is not autonomous, or no environment manager
            // exists.
            if (_npc == null || !_npc.AutonomousEnabled || EnvMan.instance == null || _state == ResidentState.ConsumingFood) { return false; }
            // Events are polled at most every 2 seconds. Between polls, true is returned only
            // while a reaction is active and the NPC is idle, which is the state it settles into
            // after reaching home.
            if (Time.time < _nextWorldReactionCheck) { return _worldReactionActive && _state == ResidentState.Idle; }
            _nextWorldReactionCheck = Time.time + 2f;

            // Before a reaction starts, only the NPC's own position counts. Once it is reacting,
            // an event covering the home position also keeps the reaction alive, so an NPC already
            // outside the event area still heads home.
            bool dangerNearby = IsDangerEventAt(transform.position) || _worldReactionActive && IsDangerEventAt(_npc.HomePosition);
            // "raid" is the only kind produced here. The null branch is what ends an active
            // reaction.
            string event_kind = dangerNearby ? "raid" : null;
            if (string.IsNullOrEmpty(event_kind))
            {
                if (_worldReactionActive)
                {
                    _worldReactionActive = false;
                    _worldReactionKind = null;
                    _npc.Say("The alarm has ended. Back to our lives.", 5.0f);
                    EnterIdle();
                }
                return false;
            }

            // The warning is spoken only when a reaction starts or its kind changes, not on every
            // 2-second poll.
            if (!_worldReactionActive || _worldReactionKind != event_kind)
            {
                _worldReactionActive = true;
                _worldReactionKind = event_kind;
                _npc.Say("Danger nearby! Stay close to home!", 6.0f);
                if (_state != ResidentState.ReturningHome) { BeginReturningHome(); }
            }

            if (Vector3.Distance(transform.position, _npc.HomePosition) > HomeArrivalDistance)
            {
                // While a return retry timer is running, the NPC stands still and claims the
                // frame. Once the timer reaches zero, the return home is restarted.
                if (_returnRetryTimer > 0f)
                {
                    StopWalking();
                    return true;
                }
                if (_state != ResidentState.ReturningHome) { BeginReturningHome(); }
                return false;
            }

            // Within HomeArrivalDistance of home, the NPC is forced idle and stopped, and the
            // reaction claims the frame.
            if (_state != ResidentState.Idle) { EnterIdle(); }
            StopWalking();
            return true;
        }

        /// <summary>
        /// Both the active event and the current random event are checked; either one covering the
        /// position counts as danger.
        /// </summary>
        private static bool IsDangerEventAt(Vector3 position)
        {
            if (RandEventSystem.instance == null || !RandEventSystem.HaveActiveEvent()) { return false; }
            RandomEvent ev = RandEventSystem.instance.GetActiveEvent();
            RandomEvent legacy = RandEventSystem.instance.GetCurrentRandomEvent();
            return EventContains(ev, position) || EventContains(legacy, position);
        }

        private static bool EventContains(RandomEvent ev, Vector3 position)
        {
            // Uses horizontal distance only, and positions higher than 3000 never count. Example:
            // event at x=0, z=0 with range 50 and a position at x=30, z=40 gives distance 50,
            // which is not below 50, so the position is outside.
            return ev != null && position.y <= 3000f && Utils.DistanceXZ(position, ev.m_pos) < ev.m_eventRange;
        }

        /// <summary>
        /// Wandering ends either when its time budget runs out or when the walk reaches the
        /// destination, and both cases return to idle.
        /// </summary>
        private void UpdateWander(float dt)
        {
            _stateTimer -= dt;
            if (_stateTimer <= 0f)
            {
                EnterIdle();
                return;
            }
            if (MoveWalking(dt, _destination, ArrivalDistance)) { EnterIdle(); }
        }

        private bool TryBeginScheduledSeat()
        {
            NpcSeatTarget target; string reason;
            // While the harlot work area is active, the seat search is restricted to the work
            // position and radius. Both searches receive the last scheduled chair.
            bool seat_found = NpcHarlotWorkArea.IsActive(_npc) ? TryChooseSeat(out target, out reason, _lastScheduledChair, _npc.WorkPosition, _npc.WorkRadius, true) : TryChooseSeat(out target, out reason, _lastScheduledChair);
            if (!seat_found)
            {
                _lastActivityFailure = "seat: " + reason;
                return false;
            }
            // The chosen chair is stored so the next scheduled search receives it.
            _lastScheduledChair = target.Chair;
            return BeginSeatReservation(target);
        }

        // Alternate between kitchen and bath; if the first cannot be admitted, still try the other.
        private bool TryBeginAnyScheduledPointOfInterest()
        {
            // With no history, the first pick is a 50/50 coin flip. After that it is the opposite
            // of the last success: last "kitchen" gives first "bath", second "kitchen".
            string first = string.IsNullOrEmpty(_lastScheduledPointType) ? UnityEngine.Random.value < 0.5f ? "kitchen" : "bath" : _lastScheduledPointType == "kitchen" ? "bath" : "kitchen";
            string second = first == "kitchen" ? "bath" : "kitchen";
            if (TryBeginScheduledPointOfInterest(first)) { _lastScheduledPointType = first; return true; }
            // Saved because the second attempt overwrites _lastActivityFailure. The combined
            // message reads "first reason; second reason".
            string first_failure = _lastActivityFailure;
            if (TryBeginScheduledPointOfInterest(second)) { _lastScheduledPointType = second; return true; }
            _lastActivityFailure = first_failure + "; " + _lastActivityFailure;
            return false;
        }

        /// <summary>
        /// Cheap admission checks run first and a target is chosen before anything is cancelled, so
        /// a failed search leaves the current activity untouched. The deferral check runs after the
        /// cancellations, so a deferred start has already ended the previous activity.
        /// </summary>
        private bool TryBeginConversation(out string reason, bool applyScheduledCooldown)
        {
            if (HasCommittedInteraction) { reason = "finishing a requested visit or performance"; return false; }
            if (IsRestingInBed) { reason = "the resident is sleeping"; return false; }
            if (!CanAdmitResidentActivity(out reason)) { return false; }
            if (NpcArrivalSpeech.IsPending(_npc)) { reason = "the resident is reacting to arrival"; return false; }
            Transform target; string target_name; Vector3 anchor; float path_length;
            if (!TryChooseConversationTarget(out target, out target_name, out anchor, out path_length, out reason)) { return false; }

            CancelWorkActivity();
            CancelEatingActivity(true); CancelSeatingActivity(true); CancelSleepingActivity(true);
            StopPointOfInterestAnimation(); CancelConversation();
            if (DeferResidentActivityStart()) { reason = _lastActivityFailure; return false; }

            // A target without a RoleplayNpcAI above it gets no partner checks, and Social.Begin
            // receives a null partner.
            RoleplayNpcAI partner = target.GetComponentInParent<RoleplayNpcAI>();
            if (partner != null && partner.RefuseCommittedConversation(_npc.Appearance.ModelIndex)) { reason = "the listener is finishing a requested visit or performance"; return false; }
            if (partner != null && !partner.CanAdmitResidentActivity(out reason)) { return false; }
            if (!Social.Begin(target, target_name, partner == null ? null : partner.Social, false, 0f))
            { reason = "the listener is no longer available"; return false; }
            // Cooldowns apply only to scheduled conversations, and to both participants when the
            // listener is a resident.
            if (partner != null && applyScheduledCooldown) { partner._conversationCooldownTimer = ConversationCooldownSeconds; }
            if (applyScheduledCooldown) { _conversationCooldownTimer = ConversationCooldownSeconds; }
            _lastActivityFailure = "none";
            // Timeout is twice the walking time plus 10 s, with walk speed floored at 0.5, then
            // clamped to between CasualSitMinSeconds and 50. Example: a 12 m path at speed 2 gives
            // 12/2*2+10 = 22 s before clamping.
            float timeout = NpcPersistence.ClampFinite(path_length / Mathf.Max(0.5f, m_character.m_walkSpeed) * 2f + 10f, CasualSitMinSeconds, 50f, 30f);
            EnterMovementState(ResidentState.MovingToConversation, anchor, timeout);
            reason = "ready"; return true;
        }
        private void UpdateMovingToConversation(float dt)
        {
            // Aborts if the target is more than 5 m from the NPC at any point during the approach,
            // or has drifted more than 2.5 m horizontally from the anchor chosen when the
            // conversation began.
            if (Social.Target == null || !Social.Target.gameObject.activeInHierarchy || Vector3.Distance(transform.position, Social.Target.position) > 5f || Utils.DistanceXZ(Social.Target.position, Social.TargetAnchor) > 2.5f)
            { AbortConversation("the conversation target moved away"); return; }
            _stateTimer -= dt; if (_stateTimer <= 0f) { AbortConversation("movement timeout"); return; }
            // On arrival the state is switched directly rather than through EnterMovementState,
            // with a 22-second upper limit on the conversation.
            if (MoveWalking(dt, _destination, ArrivalDistance)) {
                ResidentState previous = _state; _state = ResidentState.Conversing;
                _hasDestination = false; _stateTimer = 22f; StopWalking(); FaceConversationTarget();
                BeginConversationSpeech();
                LogTransition(previous, _state);
            }
        }
        private void UpdateConversing(float dt)
        {
            StopWalking();
            // A resident partner must still list this NPC as its inviter and be available for
            // social work. Otherwise the conversation is treated as abandoned.
            if (!ConversationTargetIsValid(5f) || !HasClearConversationLine(Social.Target) || (ConversationPartner != null && (ConversationPartner.ConversationInviter != this || !ConversationPartner.WorkSocialAvailable())))
            { AbortConversation("the conversation target left"); return; }
            FaceConversationTarget();
            _stateTimer -= dt;
            // Ends on the 22-second limit or when the speech ticker reports it is finished,
            // whichever comes first.
            if (_stateTimer <= 0f || TickConversationSpeech(dt))
                EnterIdle();
        }
        private bool ConversationTargetIsValid(float maximumDistance)
        { return Social.Target != null && Social.Target.gameObject.activeInHierarchy && Vector3.Distance(transform.position, Social.Target.position) <= maximumDistance; }
        private void FaceConversationTarget()
        { if (Social.Target != null) { LookAt(Social.Target.position + Vector3.up * 1.2f); } }
        private void AbortConversation(string reason)
        {
            // Falls back to the word "target" when the partner has no name.
            _lastActivityFailure = "conversation with " + (string.IsNullOrEmpty(Social.TargetName) ? "target" : Social.TargetName) + ": " + reason;
            EnterIdle();
        }
        // Player dialogue ends any social activity. Seated residents remain seated while the
        // prompt is open.
        internal void PrepareForPlayerDialogue()
        {
            // Nothing to undo when there is no conversation target, no inviter and no workplace
            // social activity.
            if (Social.Target == null && ConversationInviter == null && !Social.Workplace)
            { return; }
            // When the seat is still valid, the conversation is dropped but the state is put back
            // to Sitting, so the NPC stays in its chair instead of going idle.
            if (_isSeated && CanContinueSeat(true, true))
            { CancelConversation(); if (_state == ResidentState.MovingToConversation || _state == ResidentState.Conversing) { _state = ResidentState.Sitting; } }
            else if (_state == ResidentState.MovingToConversation || _state == ResidentState.Conversing) { EnterIdle(); }
            else { CancelConversation(); }
        }
        private void CancelConversation()
        {
            Social.Cancel();
        }
        /// <summary>
        /// Picks a line by priority: danger nearby, then a job-specific ambient line, then a
        /// profession set, then a night set, then a generic set that differs for NPC and player
        /// listeners.
        /// </summary>
        private string ChooseConversationLine(bool speakingToNpc)
        {
            if (IsDangerEventAt(transform.position)) { return PickConversationLine(new[] { "Keep your head down until the danger passes.", "This is no time to linger outside." }); }
            string job_line; if (NpcDialogue.TryAmbientLine(_npc, out job_line)) { return job_line; }
            // A trader without a workplace always gets the profession's missing-workplace line.
            // Otherwise the set depends on whether the trader should currently be at work.
            if (_npc != null && _npc.Profession == NpcProfession.Trader)
            { if (!_npc.HasWorkplace) { return NpcProfessionUtility.MissingWorkplaceLine(_npc.Profession); } return PickConversationLine(NpcProfessionProtocol.ShouldRemainAtWork(_npc) ? new[] { "Count your goods twice before you tie the bundle.", "Travelers always need wood and good leather.", "Business has its own kind of weather.", "I should return to the counter soon." } : new[] { "The counter can wait. Even a trader needs a little peace.", "The goods will still be there when I return.", "Even a trader must rest sometime." }); }
            if (_npc != null && _npc.Profession == NpcProfession.Tavernkeeper) { return PickConversationLine(new[] { "A warm meal and a little mead make the road easier.", "There is always work to do in a kitchen." }); }
            if (_npc != null && _npc.Profession == NpcProfession.Blacksmith) { return PickConversationLine(new[] { "Good iron takes patience.", "Keep your tools sound, and they will see you home." }); }
            if (_npc != null && _npc.Profession == NpcProfession.Patron) { return PickConversationLine(new[] { "Fortune turns when she pleases.", "A steady hand still needs a lucky throw.", "The next wager is always the tempting one.", "I know better than to chase a loss. Usually." }); }
            // Harlot lines are chosen by resting first, then on duty, then a general fallback set.
            if (_npc != null && _npc.Profession == NpcProfession.Harlot)
            { return PickConversationLine(NpcHarlotDuty.IsResting(_npc) ? new[] { "I have finished work for today. A little quiet at home will suit me.", "A friendly chat is welcome, but I am not receiving another guest today." } : NpcProfessionProtocol.ShouldRemainAtWork(_npc) ? new[] { "I meet guests at the tavern, but my own bed is at home.", "One visit is enough work for a day. I like to give it my full attention." } : new[] { "Everyone carries a story they do not tell.", "A kind word costs less than most comforts." }); }
            if (EnvMan.IsNight()) { return PickConversationLine(new[] { "May the night pass quietly.", "Keep close to the fire after dark.", "May the night pass without trouble." }); }
            return PickConversationLine(speakingToNpc ? new[] { "How fares your day?", "I should return to my duties soon.", "It is good to see you.", "Have you heard any news?" } : new[] { "Good day.", "Safe travels.", "Have you heard any news?", "It is good to see a friendly face." });
        }

        /// <summary>
        /// Starts at a random index and scans cyclically for the first line that differs from the
        /// one spoken last. Example: lines [A, B], last A, start 0 gives A skipped and B returned.
        /// A line repeats only when every entry matches the last line. Null or empty input returns
        /// an empty string and leaves the memory unchanged.
        /// </summary>
        private string PickConversationLine(string[] lines)
        {
            if (lines == null || lines.Length == 0) { return string.Empty; }
            int start = UnityEngine.Random.Range(0, lines.Length);
            for (int offset = 0; offset < lines.Length; ++offset)
            {
                string candidate = lines[(start + offset) % lines.Length];
                if (!string.Equals(candidate, _lastConversationLine, StringComparison.Ordinal))
                {
                    _lastConversationLine = candidate;
                    return candidate;
                }
            }
            _lastConversationLine = lines[start];
            return _lastConversationLine;
        }

        /// <summary>
        /// Returns false without starting anything when the activity start is deferred, but the
        /// other activities have already been cancelled at that point.
        /// </summary>
        private bool BeginPointOfInterest(string type, Vector3 position, Vector3 forward, float pathLength)
        {
            // Turns the sleep retry-home sequence off before the visit begins.
            _sleepRetryHome.Running = false;
            CancelWorkActivity();
            CancelConversation();
            CancelEatingActivity(true);
            CancelSeatingActivity(true);
            CancelSleepingActivity(true);
            StopPointOfInterestAnimation();
            if (DeferResidentActivityStart()) { return false; }
            _pointOfInterestType = type;
            _pointOfInterestForward = forward;
            _lastActivityFailure = "none";
            // Work visits may take up to 600 s, other types 50 s. Example: a 40 m path at speed 1
            // gives 40*2+10 = 90 s, which a work visit keeps and any other type clamps to 50.
            float timeout = NpcPersistence.ClampFinite(pathLength / Mathf.Max(0.5f, m_character.m_walkSpeed) * 2f + 10f, CasualSitMinSeconds, type == "work" ? 600f : 50f, 30f);
            EnterMovementState(ResidentState.MovingToPointOfInterest, position, timeout);
            return true;
        }

        /// <summary>
        /// Baths go through TryBeginBath. Every other type must first pass point validation, and
        /// its failure reason is recorded.
        /// </summary>
        private bool TryBeginScheduledPointOfInterest(string type)
        {
            string reason;
            if (type == "bath")
            {
                bool bath_started = TryBeginBath(out reason);
                if (!bath_started) { _lastActivityFailure = reason; }
                return bath_started;
            }
            Vector3 position; Vector3 forward; float path_length;
            if (!TryGetValidatedPointOfInterest(type, out position, out forward, out path_length, out reason))
            {
                _lastActivityFailure = reason;
                return false;
            }
            return BeginPointOfInterest(type, position, forward, path_length);
        }

        private void UpdateMovingToPointOfInterest(float dt)
        {
            _stateTimer -= dt;
            if (_stateTimer <= 0f) { AbortPointOfInterest("movement timeout"); return; }
            // Arrival tolerance per type: work uses TerritoryPathEpsilon, the kitchen a tight 0.25
            // m, and everything else ArrivalDistance.
            float arrival_distance = _pointOfInterestType == "work" ? TerritoryPathEpsilon : _pointOfInterestType == "kitchen" ? 0.25f : ArrivalDistance;
            if (MoveWalking(dt, _destination, arrival_distance)) {
                if (_pointOfInterestType == "work" && _npc != null) {
                    // Harlots and blacksmiths arriving at work go idle instead of entering the
                    // dwell state.
                    if (_npc.Profession == NpcProfession.Harlot || _npc.Profession == NpcProfession.Blacksmith) { EnterIdle(); return; }
                }
                ResidentState previous = _state; _state = ResidentState.AtPointOfInterest;
                // Dwell lasts a random time between the casual sit bounds. The arrival position is
                // recorded so later kitchen pushes can be measured from it.
                _hasDestination = false; BeginCounterDwell(); _stateTimer = UnityEngine.Random.Range(CasualSitMinSeconds, CasualSitMaxSeconds);
                _kitchenWorkPosition = transform.position; StopWalking(); FacePointOfInterestDirection();
                StartPointOfInterestAnimation();
                LogTransition(previous, _state);
            }
        }

        private void UpdateAtPointOfInterest(float dt)
        {
            // A kitchen worker who has been moved away from the recorded position gets its work
            // interrupted.
            if (_pointOfInterestType == "kitchen" && NpcWorkReach.Interrupted(Vector3.Distance(transform.position, _kitchenWorkPosition), 0f)) { InterruptPushedWork(); return; }
            StopWalking(); FacePointOfInterestDirection();
            // While the NPC should remain at work, each branch below resets the timer and returns
            // before the countdown at the end of this method. The dwell therefore cannot expire
            // until the work condition ends, after which the last reset value (8 or 10 s) counts
            // down.
            if (_pointOfInterestType == "work" && _npc != null && NpcProfessionProtocol.ShouldRemainAtWork(_npc))
            {
                if (_npc.Profession == NpcProfession.Skald) { string skald_reason; EnsureSkaldDuty(out skald_reason); _stateTimer = 8f; return; }
                if (_npc.Profession == NpcProfession.Harlot)
                {
                    // The NPC rests only when no work activity could start and no customer is
                    // nearby.
                    if (!TryBeginWorkActivity(false) && !WorkCustomerNearby()) { TryWorkRest(); }
                    if (_routineRest || HasWorkActivity) { return; }
                    _stateTimer = 10f; return;
                }
                if (NpcProfessionUtility.IsMerchant(_npc.Profession))
                {
                    if (!TryBeginWorkActivity(false) && !WorkCustomerNearby()) { TryWorkRest(); }
                    // A merchant without a work activity may make contact with a tavern room, and
                    // that takes over the frame.
                    if (!HasWorkActivity && TryTavernRoomContact()) { return; }
                    if (_routineRest) { return; }
                    _stateTimer = 10f; return;
                }
            }
            if (_pointOfInterestType == "kitchen")
            {
                // Feast visits and the cooking display take priority. Only when neither claims the
                // frame does the interaction timer run.
                if (TickHomeFeastVisit()) { return; }
                if (TickHomeCookingDisplay()) { return; }
                _pointOfInterestAnimationTimer -= dt;
                if (_pointOfInterestAnimationTimer <= 0f) { TriggerHomeKitchenInteraction(); }
            }
            _stateTimer -= dt;
            if (_stateTimer <= 0f) { EnterIdle(); }
        }

        private void FacePointOfInterestDirection()
        {
            Vector3 facing = _pointOfInterestForward;
            facing.y = 0f;
            // A forward vector shorter than 0.1 after flattening is ignored, so the NPC keeps its
            // current facing.
            if (facing.sqrMagnitude > 0.01f) { LookTowards(facing.normalized); }
        }

        /// <summary>
        /// A skald retry takes priority over aborting. Failed work visits wait 30 s before the next
        /// profession attempt when blocked by "character traffic", otherwise 10 s, and request a
        /// fallback route.
        /// </summary>
        private void AbortPointOfInterest(string reason)
        {
            if (TryRetrySkaldApproach(reason))
                return;
            if (_pointOfInterestType == "work")
                _professionRetryAfter = Time.time + ((reason != null && reason.Contains("character traffic")) ? 30f : 10f);
            if (_pointOfInterestType == "work") { RequestWorkRouteFallback(reason); }
            _lastActivityFailure = "point of interest " + _pointOfInterestType + ": " + reason;
            RoleplayNPCPlugin.DebugLog("[RoleplayNpcAI] " + _npc.DisplayName + " aborted point of interest " + _pointOfInterestType + ": " + reason + ".");
            EnterIdle();
        }

        private void StartPointOfInterestAnimation()
        {
            if (_pointOfInterestType == "bath")
            {
                // _activityAnimation is set even when the animator lacks the parameter, so
                // stopping will still send emote_stop.
                _activityAnimation = BathAnimation;
                ZSyncAnimation zanim = m_character == null ? null : m_character.GetZAnim();
                if (zanim != null && zanim.HasParameter(BathAnimation, AnimatorControllerParameterType.Bool))
                { zanim.SetBool(BathAnimation, true); PersistActivityAnimation(BathAnimation); }
            }
            else if (_pointOfInterestType == "kitchen") { StartHomeKitchenVisit(); }
        }

        private void TriggerKitchenInteraction()
        {
            // Interactions repeat at random intervals of 4.5 to 8 seconds.
            _pointOfInterestAnimationTimer = UnityEngine.Random.Range(4.5f, 8.0f);
            ZSyncAnimation zanim = m_character == null ? null : m_character.GetZAnim();
            if (zanim != null && zanim.HasParameter(InteractAnimation, AnimatorControllerParameterType.Trigger))
            { zanim.SetTrigger(InteractAnimation); }
        }

        private void StopPointOfInterestAnimation()
        {
            StopHomeKitchenPose();
            // The stop emote and the cleared persisted value are sent only when an activity
            // animation was recorded. The timer is reset in every case.
            if (!string.IsNullOrEmpty(_activityAnimation))
            {
                ClearSynchronizedPoseAnimation(_activityAnimation);
                ZSyncAnimation zanim = m_character == null ? null : m_character.GetZAnim();
                if (zanim != null) { zanim.SetTrigger("emote_stop"); }
                PersistActivityAnimation(string.Empty);
            }
            _activityAnimation = null;
            _pointOfInterestAnimationTimer = 0f;
        }
        private void PersistActivityAnimation(string animation)
        {
            // Only the NPC that owns the pose exit writes the shared animation key, and a null
            // animation is stored as an empty string.
            if (!OwnsPoseExit())
                return;
            ZDO zdo = _npc.View.GetZDO();
            if (zdo != null) { zdo.Set(ActivityAnimationKey, animation ?? string.Empty); }
        }
        /// <summary>
        /// Defaults to not preserving harlot service.
        /// </summary>
        private bool BeginBedReservation(NpcBedTarget target) { return BeginBedReservation(target, false); }
        private bool BeginBedReservation(NpcBedTarget target, bool preserveHarlotService)
        {
            CancelWorkActivity();
            CancelRefuelling();
            if (target == null || target.Bed == null || _npc == null) { EnterIdle(); return false; }
            CancelEatingActivity(true);
            CancelSeatingActivity(true);
            // Harlot service state is kept only when the caller asked to preserve it.
            CancelSleepingActivity(true, !preserveHarlotService);
            CancelConversation();
            StopPointOfInterestAnimation();
            if (DeferResidentActivityStart()) { return false; }
            ResidentState previous = _state;
            _state = ResidentState.ReservingBed;
            _bedTarget = target;
            // A zero token lets the first reply be accepted whatever token it carries.
            _bedLeaseToken = 0L;
            _stateTimer = BedRpcTimeoutSeconds;
            _hasDestination = false;
            _lastActivityFailure = "none";
            StopWalking();
            LogTransition(previous, _state);
            // The state is rechecked afterwards because this call may already have moved it on. A
            // zero token means no request was sent.
            long token = NpcBedProtocol.RequestReservation(target.Bed, this, _npc.UniqueId, preserveHarlotService);
            if (_state == ResidentState.ReservingBed) { _bedLeaseToken = token; if (token == 0L) { AbortSleep("could not send bed reservation request"); } }
            // Reports success whenever the NPC is reserving, already walking to the bed, or
            // already asleep.
            return _state == ResidentState.ReservingBed || _state == ResidentState.MovingToBed || _state == ResidentState.Sleeping;
        }

        internal void OnBedReservationReply(long token, bool granted)
        {
            // Replies are ignored unless the NPC is still reserving and the token matches the
            // stored one, or no token has been stored yet.
            if (_state != ResidentState.ReservingBed || _bedTarget == null || (_bedLeaseToken != 0L && _bedLeaseToken != token)) { return; }
            _bedLeaseToken = token;
            // A reply arriving after the wait timer has run out still ends the attempt.
            if (_stateTimer <= 0f) { AbortSleep("bed reservation reply timed out"); return; }
            if (!granted || !CanContinueSleep(true)) { AbortSleep(granted ? "bed became invalid" : "bed reservation was denied"); return; }
            // The walk timeout uses the same path formula, capped at HarlotFollowTimeoutSeconds
            // during harlot service and 50 s otherwise.
            float timeout = NpcPersistence.ClampFinite(_bedTarget.PathLength / Mathf.Max(0.5f, m_character.m_walkSpeed) * 2f + 10f, CasualSitMinSeconds, _harlotService ? HarlotFollowTimeoutSeconds : 50f, 30f);
            EnterMovementState(ResidentState.MovingToBed, _bedTarget.ApproachPoint, timeout);
        }

        private void UpdateReservingBed(float dt)
        {
            StopWalking();
            _stateTimer -= dt;
            // Once a token is known, the bed is revalidated each frame without requiring a lease,
            // since the grant has not arrived yet.
            if (_stateTimer <= 0f || (_bedLeaseToken != 0L && !CanContinueSleep(false))) { AbortSleep(_stateTimer <= 0f ? "bed reservation reply timed out" : "bed reservation target became invalid while waiting"); }
        }

        private void UpdateMovingToBed(float dt)
        {
            _stateTimer -= dt;
            if (_bedTarget == null || _bedTarget.SleepPoint == null || !CanContinueSleep()) { AbortSleep("bed destination became invalid"); return; }
            // Validity is checked before timeout. A timeout passes retryApproach so a harlot
            // approach can be retried instead of abandoned.
            if (_stateTimer <= 0f) { AbortSleep("movement timeout", true); return; }
            if (MoveToBedApproach(dt)) { EnterSleeping(); }
        }

        private void EnterSleeping()
        {
            Bed bed = _bedTarget == null ? null : _bedTarget.Bed;
            Transform point = _bedTarget == null ? null : _bedTarget.SleepPoint;
            ZSyncAnimation zanim = m_character == null ? null : m_character.GetZAnim();
            // Requires the bed animation parameter. Without it no sleep pose is possible.
            if (!CanContinueSleep() || bed == null || point == null || zanim == null || !zanim.HasParameter(BedAnimation, AnimatorControllerParameterType.Bool))
            { AbortSleep("bed animation or sleep point is unavailable"); return; }
            // The approach point must be within 2.5 m of the sleep point, or the NPC is not really
            // at the bed.
            if (Vector3.Distance(transform.position, point.position) > 2.5f)
            {
                AbortSleep("arrived approach point is too far from the bed");
                return;
            }
            string safety_reason;
            if (!HasSafeBedExit(bed, _bedTarget.ApproachPoint, out safety_reason)) { AbortSleep("bed exit is unsafe: " + safety_reason); return; }
            StopSocialGesture();
            StopWalking();
            RememberPoseExit(point.position, _bedTarget.ApproachPoint, bed);
            _sleepBody = GetComponent<Rigidbody>();
            // The body's gravity and kinematic flags are saved before being overwritten, along
            // with the colliders whose mutual collisions are ignored.
            _sleepBodyUsedGravity = _sleepBody != null && _sleepBody.useGravity;
            _sleepBodyWasKinematic = _sleepBody != null && _sleepBody.isKinematic;
            _npcSleepColliders = GetComponentsInChildren<Collider>(true);
            ZNetView bed_view = bed.GetComponentInParent<ZNetView>();
            // Uses every collider under the bed's network object when it has one, so collision
            // with the whole bed piece is ignored.
            _bedSleepColliders = bed_view == null ? bed.GetComponentsInChildren<Collider>(true) : bed_view.GetComponentsInChildren<Collider>(true);
            SetSleepCollisionIgnored(true);
            if (_sleepBody != null)
            {
                // Velocities are zeroed before the body becomes kinematic, so no leftover motion
                // carries into the pose.
                if (!_sleepBody.isKinematic) { _sleepBody.linearVelocity = Vector3.zero; _sleepBody.angularVelocity = Vector3.zero; }
                _sleepBody.useGravity = false;
                _sleepBody.isKinematic = true;
            }
            zanim.SetBool(BedAnimation, true);
            _activityAnimation = BedAnimation;
            ZDO animationZdo = _npc.View == null || !_npc.View.IsValid() ? null : _npc.View.GetZDO();
            // Only the owner writes the bed animation into the shared object.
            if (animationZdo != null && _npc.View.IsOwner()) { animationZdo.Set(ActivityAnimationKey, BedAnimation); }
            _isSleeping = true; _sleepRetryHome.Clear(); _npc.ClearSpeech();
            HoldSleepPose();
            ResidentState previous = _state; _state = ResidentState.Sleeping; _hasDestination = false;
            LogTransition(previous, _state);
        }

        /// <summary>
        /// Outside harlot service this method only validates the bed and holds the pose. With
        /// service, the peer must stay within 3 m for HarlotArrivalDwellSeconds without a break,
        /// since leaving resets the dwell. A completion pose then follows.
        /// </summary>
        private void UpdateSleeping(float dt)
        {
            if (!CanContinueSleep())
            {
                AbortSleep(_harlotService ? "the service bed lease, occupancy, assignment, or ownership was lost" : NpcSchedule.IsSleepTime(_npc) ? "bed lease, occupancy, assignment, or ownership was lost" : "sleeping hours ended");
                return;
            }
            HoldSleepPose();
            if (_harlotService)
            {
                if (!_harlotServiceCompleted)
                {
                    if (NpcProfessionProtocol.IsPeerNear(_harlotServicePeer, _harlotServicePlayer, transform.position, 3f))
                    {
                        _harlotArrivalDwell += dt;
                        if (_harlotArrivalDwell >= HarlotArrivalDwellSeconds)
                        {
                            if (!NpcProfessionProtocol.CompleteHarlotService(_harlotServicePeer, _npc)) { AbortSleep("the visit could not be completed"); return; }
                            _harlotServiceCompleted = true; _harlotServiceTimer = HarlotCompletionPoseSeconds;
                        }
                    }
                    else
                    {
                        _harlotArrivalDwell = 0f;
                    }
                }
                else if (_harlotServiceCompleted)
                {
                    _harlotServiceTimer -= dt;
                    if (_harlotServiceTimer <= 0f)
                    {
                        // After service during sleep hours, the service fields are cleared and the
                        // NPC keeps sleeping in the same bed. Otherwise it goes idle.
                        if (NpcSchedule.IsSleepTime(_npc) && _npc.AutonomousEnabled)
                        {
                            _harlotService = false; _harlotServiceCompleted = false; _harlotServicePeer = 0L; _harlotServicePlayer = ZDOID.None;
                            _harlotArrivalDwell = 0f;
                            return;
                        }
                        EnterIdle();
                    }
                }
            }
        }

        /// <summary>
        /// Harlot service bypasses the autonomy and sleep-hours requirements. The bed must still be
        /// assigned, owned, not occupied by a player, leased when required, and its sleep point
        /// must lie within HomeRadius plus TerritoryPathEpsilon of home horizontally.
        /// </summary>
        private bool CanContinueSleep(bool requireLease = true)
        {
            if (_npc == null || (!_npc.AutonomousEnabled && !_harlotService) || (!NpcSchedule.IsSleepTime(_npc) && !_harlotService) || (_bedTarget == null || _bedTarget.Bed == null || _bedTarget.SleepPoint == null || _npc.AssignedBedId != _bedTarget.BedId || _npc.View == null || !_npc.View.IsValid() || !_npc.View.IsOwner() || NpcBedProtocol.IsPlayerOccupied(_bedTarget.Bed) || (requireLease && !NpcBedProtocol.HasValidLease(_bedTarget.Bed, _bedLeaseToken, _npc.UniqueId))))
            { return false; }
            return Utils.DistanceXZ(_bedTarget.SleepPoint.position, _npc.HomePosition) <= _npc.HomeRadius + TerritoryPathEpsilon;
        }

        /// <summary>
        /// Pins the transform and rigidbody to the sleep point each frame and reapplies the
        /// kinematic, no-gravity settings, so physics or locomotion cannot drift the sleeper.
        /// </summary>
        private void HoldSleepPose()
        {
            if (!_isSleeping || _bedTarget == null || _bedTarget.SleepPoint == null) { return; }
            MaintainPoseAnimation(BedAnimation);
            Transform resting = _bedTarget.SleepPoint;
            transform.position = resting.position;
            transform.rotation = resting.rotation;
            if (_sleepBody != null)
            {
                _sleepBody.position = resting.position;
                _sleepBody.rotation = resting.rotation;
                _sleepBody.useGravity = false;
                _sleepBody.isKinematic = true;
            }
            StopWalking();
            _locomotionMode = "Sleeping";
        }

        /// <summary>
        /// The bed retry delay is always applied. A failed scheduled sleep also permits home
        /// activities, so the NPC is not left waiting on the bed.
        /// </summary>
        private void AbortSleep(string reason, bool retryApproach = false)
        {
            if (retryApproach && TryRetryHarlotApproach(reason)) return;
            _lastActivityFailure = "bed: " + reason;
            _bedRetryTimer = BedRetrySeconds;
            if (_scheduledSleepAttempt) AllowHomeActivityAfterSleepFailure(reason);
            if (_npc != null) { RoleplayNPCPlugin.DebugLog("[RoleplayNpcAI] " + _npc.DisplayName + " stopped sleeping: " + reason + "."); }
            EnterIdle();
        }
    }
}
