/*
 * Runs workplace conversations for a resident and answers queries about its movement limits, work
 * readiness and displayed state. TryBeginWorkSocial scans nearby residents and players, ranks
 * them, and starts a conversation through Social.Begin, using TryWorkSocialApproach to find a
 * standing point when needed. TickWorkSocial then drives the approach and the speech each frame,
 * and EndWorkSocial returns the speaker to its seat or to idle. Both validation methods set
 * _checkingWorkRoute and restore it afterwards, so AllowsMovementPoint limits route points to the
 * work territory while they run. Cooldowns are set on both partners, and
 * _completedWorkConversations keeps up to 32 recent listeners for ranking.
 */
using System;
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI : BaseAI
    {
        /// <summary>
        /// Returns true only when Social.Begin accepted a partner. Every other path returns false,
        /// including a scan that found no usable partner.
        /// </summary>
        bool TryBeginWorkSocial()
        {
            // Zero means no attempt has been scheduled yet. The first call only sets a time 10–20
            // s ahead, so the check below returns false on that call.
            if (_nextWorkSocial == 0f)
                _nextWorkSocial = Time.time + UnityEngine.Random.Range(10f, 20f);
            if (Time.time < _nextWorkSocial || _conversationCooldownTimer > 0f || HasWorkSocial)
                return false;
            // The next attempt is scheduled before the remaining gates run, so a failed scan still
            // waits 30–50 s. Past this point, an on-duty patron or skald qualifies. Any other
            // resident needs social time or harlot conversation time, and the speaker itself must
            // stand inside the social work area.
            _nextWorkSocial = Time.time + UnityEngine.Random.Range(30f, 50f);
            // A workplace conversation is an inexpensive server-local scan.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !WorkSocialAvailable() ||
                ((_npc.Profession != NpcProfession.Patron && _npc.Profession != NpcProfession.Skald || !NpcProfessionProtocol.ShouldRemainAtWork(_npc)) && !NpcSocialSchedule.IsSocialTime(_npc) && !HarlotConversationTime()) ||
                !InsideSocialWork(base.transform.position))
                return false;
            // localTargets counts accepted partners (at most 3) and consideredTargets counts those
            // that reach the line-of-sight test (at most 16), which bounds the work done in one
            // scan.
            int localTargets = 0, consideredTargets = 0;
            // _workSocialCandidates is a shared list, and the finally block empties it on every
            // exit, including the early returns inside the loop.
            try
            {
                // Candidates are loaded residents other than this one, and players, standing
                // inside the social work area within 5 m whose patron greeting is not cooling
                // down.
                foreach (RoleplayNpc other in RoleplayNpc.GetLoadedSnapshot())
                    if (other != null && other != _npc && !PatronGreetingCoolingDown(other.transform) &&
                        InsideSocialWork(other.transform.position) && Vector3.Distance(base.transform.position, other.transform.position) <= 5f)
                        _workSocialCandidates.Add(other.transform);
                foreach (var player in Player.GetAllPlayers())
                    if (player != null && !PatronGreetingCoolingDown(player.transform) && InsideSocialWork(player.transform.position) &&
                        Vector3.Distance(base.transform.position, player.transform.position) <= 5f)
                        _workSocialCandidates.Add(player.transform);
            // During social time, bonds decide the order. Otherwise the sort ranks new patron
            // arrivals first, then repeat history, then distance.
            if (NpcSocialSchedule.IsSocialTime(_npc)) OrderSocialCandidatesByBond();
                else _workSocialCandidates.Sort((a, b) =>
                {
                    // Comparing b against a puts arrivals (true) ahead of everyone else (false).
                    int arrivalPriority = IsPatronArrival(b).CompareTo(IsPatronArrival(a));
                    if (arrivalPriority != 0) return arrivalPriority;
                    // Freshly converged residents have never spoken here yet; later
                    // meetings go to those furthest from their conversation cycle.
                    int completedPriority = _completedWorkConversations.IndexOf(a).CompareTo(_completedWorkConversations.IndexOf(b));
                    // IndexOf gives -1 for an unrecorded listener. With history [A, B], the order
                    // is any unrecorded target, then A, then B (the most recent).
                    if (completedPriority != 0) return completedPriority;
                    // Remaining ties go to the nearest target. Squared distances keep the same
                    // order without a square root.
                    Vector3 aOffset = a.position - base.transform.position, bOffset = b.position - base.transform.position;
                    return (aOffset.sqrMagnitude).CompareTo(bOffset.sqrMagnitude);
                });
                // The loop stops after 16 considered targets or 3 accepted ones, whichever comes
                // first.
                for (int index = 0; index < _workSocialCandidates.Count && consideredTargets < 16 && localTargets < 3; index++)
                {
                    Transform target = _workSocialCandidates[index];
                    // An entry may have been destroyed since collection. Unity's null check on
                    // Transform catches that case.
                    if (target == null || Vector3.Distance(base.transform.position, target.position) > 5f) continue;
                    var other = target.GetComponent<RoleplayNpcAI>();
                    Player playerTarget = target.GetComponent<Player>();
                    // In harlot conversation time outside social time, with the harlot work area
                    // inactive, only harlot residents are eligible listeners.
                    if (HarlotConversationTime() && !NpcHarlotWorkArea.IsActive(_npc) && !NpcSocialSchedule.IsSocialTime(_npc) &&
                        (other == null || other._npc == null || other._npc.Profession != NpcProfession.Harlot)) continue;
                    if (other == null && playerTarget == null) continue;
                    // A seated speaker only looks at targets within 3 m.
                    if (_isSeated && Vector3.Distance(base.transform.position, target.position) > 3f) continue;
                    // A resident partner needs a valid ZDO with the same owner as this speaker's,
                    // and must not be speaking, invited or on cooldown. It must also have a
                    // committed interaction or be available for work social.
                    if (other != null && (other._npc == null || other._npc.View == null || !other._npc.View.IsValid() ||
                        other._npc.View.GetZDO() == null || other._npc.View.GetZDO().GetOwner() != _npc.View.GetZDO().GetOwner() ||
                        other.HasWorkSocial || other.ConversationInviter != null || other._conversationCooldownTimer > 0f) ||
                        (other != null && !(other.HasCommittedInteraction || other.WorkSocialAvailable()))) continue;
                    // A player qualifies only when alive, not teleporting, and moving slower than
                    // 0.4 m/s (0.16 is that speed squared).
                    if (playerTarget != null && (playerTarget.IsDead() || playerTarget.IsTeleporting() ||
                        playerTarget.GetVelocity().sqrMagnitude > 0.16f)) continue;
                    // Only targets that passed the cheaper checks count toward the limit of 16.
                    consideredTargets++;
                    // An obstructed pair is skipped rather than conversing through a wall.
                    if (target == null || target == base.transform || !InsideSocialWork(target.position) || !HasClearConversationLine(target)) continue;
                    // The peer may decline based on this speaker's appearance model index.
                    if (other != null && other.RefuseCommittedConversation(_npc.Appearance.ModelIndex)) continue;
                    // The server can process both residents in one pass. A short
                    // approach remains revocable until its peer has committed.
                    if (other != null && (!other.WorkSocialAvailable() || other.HasWorkSocial || other.ConversationInviter != null ||
                        other._conversationCooldownTimer > 0f || other._npc.View.GetZDO().GetOwner() != _npc.View.GetZDO().GetOwner())) continue;
                    if (playerTarget != null && (playerTarget.IsDead() || playerTarget.IsTeleporting() ||
                        playerTarget.GetVelocity().sqrMagnitude > 0.16f)) continue;
                    // A slot is used before the approach is tried, so a failed approach still
                    // counts toward the limit of 3.
                    localTargets++;
                    // KeepSeat decides from the seated flag and the distance whether the
                    // conversation happens from the current seat.
                    bool seatedConversation = NpcWorkSocialPolicy.KeepSeat(_isSeated,
                        Vector3.Distance(base.transform.position, target.position));
                    Vector3 approachOrigin = NavigationOrigin;
                    // An approach point is only searched when the speaker is more than 2.6 m from
                    // the target. Otherwise NavigationOrigin is used as it is.
                    if (!seatedConversation && Vector3.Distance(approachOrigin, target.position) > 2.6f &&
                        !TryWorkSocialApproach(target.position, out approachOrigin))
                    {
                        // A failed approach to a new patron arrival pushes that arrival's next
                        // greeting 30 s into the future.
                        if (_patronNewArrivals.Contains(target)) _patronGreetingRetry[target] = Time.time + 30f;
                        continue;
                    }
                    // A standing conversation first releases any seat. CancelConversation then
                    // clears any earlier conversation before the new one begins.
                    if (!seatedConversation) CancelSeatingActivity(true);
                    CancelConversation();
                    // When the start is deferred, the scan ends with false, and the cancellations
                    // above have already taken effect.
                    if (DeferResidentActivityStart()) return false;
                    string targetName = other != null ? other._npc.DisplayName : playerTarget.GetPlayerName();
                    // Arguments: the target, its display name, the peer's social state (null for a
                    // player), the workplace flag, and a deadline 65 s out, which TickWorkSocial
                    // checks.
                    if (Social.Begin(target, targetName, other == null ? null : other.Social, true, Time.time + 65f))
                    {
                        if (_patronNewArrivals.Contains(target)) RoleplayNPCPlugin.DebugLog("[Patron] " + _npc.DisplayName + ": greeting new arrival " + targetName + ".");
                        // Both partners get the cooldown, which also makes the peer fail the
                        // cooldown checks in other speakers' scans.
                        _conversationCooldownTimer = ConversationCooldownSeconds;
                        if (other != null) other._conversationCooldownTimer = ConversationCooldownSeconds;
                        // A seated speaker talks at once. Otherwise a movement state starts with a
                        // 45 s timer, which TickWorkSocial counts down.
                        if (seatedConversation) BeginConversationSpeech();
                        else EnterMovementState(ResidentState.MovingToConversation, approachOrigin, 45f);
                        return true;
                    }
                }
            }
            finally { _workSocialCandidates.Clear(); }
            return false;
        }

        /// <summary>
        /// Tries four standing points 1.8 m from the target, one per quarter turn, starting on the
        /// speaker's side. A point is accepted when its route stays inside the work territory, the
        /// path is at most 5 m, and the validated point is inside the social work area within 2.6 m
        /// of the target.
        /// </summary>
        bool TryWorkSocialApproach(Vector3 target, out Vector3 approach)
        {
            approach = Vector3.zero;
            Vector3 outward = base.transform.position - target;
            outward.y = 0f;
            // When the speaker is within 0.1 m horizontally of the target, world forward replaces
            // a direction that cannot be normalized.
            outward = outward.sqrMagnitude < 0.01f ? Vector3.forward : outward.normalized;
            // The previous value is saved and restored in finally, so an enclosing check that
            // already set the flag keeps it.
            bool wasChecking = _checkingWorkRoute;
            _checkingWorkRoute = true;
            try
            {
                for (int direction = 0; direction < 4; direction++)
                {
                    // Direction 0 faces the speaker. Directions 1, 2 and 3 rotate that offset by
                    // 90°, 180° and 270° about the vertical axis.
                    Vector3 standing = target + Quaternion.Euler(0f, direction * 90f, 0f) * outward * 1.8f;
                    float length; string failure;
                    if (InsideSocialWork(standing) && TryValidateApproach(standing, NpcWorkTerritory.Center(_npc),
                        NpcWorkTerritory.Radius(_npc), null, null, out approach, out length, out failure) &&
                        length <= 5f && InsideSocialWork(approach) && Vector3.Distance(approach, target) <= 2.6f)
                        return true;
                }
                return false;
            }
            finally { _checkingWorkRoute = wasChecking; }
        }

        /// <summary>
        /// Returns true when this frame was handled by workplace conversation logic, including
        /// frames that end the conversation. Returns false when no workplace conversation applies,
        /// leaving the frame to the caller.
        /// </summary>
        bool TickWorkSocial(float dt)
        {
            if (!Social.Workplace)
            {
                // Listener role: this resident is the peer of another resident's workplace
                // conversation.
                RoleplayNpcAI inviter = ConversationInviter;
                if (inviter == null || !inviter.Social.Workplace)
                    return false;
                // The listener ends the inviter's conversation if it is no longer available, the
                // inviter is talking to someone else, or the 65 s deadline has passed.
                if (!WorkSocialAvailable() || inviter.ConversationPartner != this || Time.time > inviter.Social.Deadline)
                {
                    inviter.EndWorkSocial();
                    return false;
                }
                StopWalking();
                // The listener keeps its seat pose, or looks at a point 1.2 m above the inviter's
                // root.
                if (_isSeated) HoldSeatPose(); else LookAt(inviter.transform.position + Vector3.up * 1.2f);
                return true;
            }
            // Speaker role from here on. The target may be a player, which is checked for death
            // and teleporting below.
            Player targetPlayer = Social.Target != null ? Social.Target.GetComponent<Player>() : null;
            // The speaker must be autonomous, not reacting to the world, on duty or in social or
            // harlot time, free of trade customers, and able to keep any seat. A resident listener
            // must still name this speaker as its inviter.
            bool speakerPresent = _npc != null && _npc.AutonomousEnabled && !_worldReactionActive &&
                (NpcProfessionProtocol.ShouldRemainAtWork(_npc) || NpcSocialSchedule.IsSocialTime(_npc) || HarlotConversationTime()) &&
                !NpcProfessionProtocol.HasActiveTradeCustomer(_npc) &&
                Social.Target != null && Social.Target.gameObject.activeInHierarchy &&
                (!_isSeated || CanContinueSeat(true, true)) &&
                (targetPlayer == null || (!targetPlayer.IsDead() && !targetPlayer.IsTeleporting())) &&
                (ConversationPartner == null || (ConversationPartner.ConversationInviter == this &&
                 ConversationPartner.WorkSocialAvailable()));
            // A tavernkeeper in the tavern room is checked against fixed anchors: both bodies
            // within 1.25 m of their anchors, at most 10 m apart, and before the deadline. Any
            // other case is decided by NpcWorkSocialPolicy.CanContinue from the listener's drift,
            // the separation, its location and the time left.
            bool internalTavernRoom = _tavernRoomConversation && _npc != null && _npc.Profession == NpcProfession.Tavernkeeper;
            bool workTargetStays = speakerPresent && (internalTavernRoom
                // The sole innkeeper is bodily anchored in the rear seat room.
                ? WorkAuthority() && InsideSocialWork(base.transform.position) &&
                    Vector3.Distance(base.transform.position, _tavernRoomAnchor) <= 1.25f &&
                    Social.Deadline > Time.time &&
                    Vector3.Distance(Social.Target.position, Social.TargetAnchor) <= 1.25f &&
                    Vector3.Distance(base.transform.position, Social.Target.position) <= 10f &&
                    InsideSocialWork(Social.Target.position)
                : NpcWorkSocialPolicy.CanContinue(Vector3.Distance(Social.Target.position, Social.TargetAnchor),
                    Vector3.Distance(base.transform.position, Social.Target.position),
                    InsideSocialWork(Social.Target.position), speakerPresent, Social.Deadline - Time.time));
            // Speaker focus may fail once the listener has walked behind the
            // counter or under a balcony, even though both residents remain
            // inside the work's shared network and on their declared anchors.
            if (!speakerPresent || !workTargetStays || !HasClearConversationLine(Social.Target))
            {
                // Ending still returns true, because this frame belonged to the conversation.
                EndWorkSocial(); return true;
            }
            // During the approach, _stateTimer holds the 45 s timeout set when movement began.
            _stateTimer -= dt;
            // On the arrival frame, speech starts with no elapsed time, so dt is not counted
            // twice.
            float speechDt = dt;
            if (_state == ResidentState.MovingToConversation)
            {
                if (_stateTimer <= 0f)
                {
                    AbortConversation("short workplace approach timed out");
                    return true;
                }
                // MoveWalking returns false while the destination has not been reached, and the
                // frame ends there.
                if (!MoveWalking(dt, _destination, ArrivalDistance))
                    return true;
                if (!Social.Workplace) return true;
                // On arrival, the listener must still be within 3 m, or the conversation is
                // aborted.
                if (Vector3.Distance(base.transform.position, Social.Target.position) > 3f)
                {
                    AbortConversation("the listener left speaking range");
                    return true;
                }
                _state = ResidentState.Conversing;
                _hasDestination = false;
                BeginConversationSpeech();
                speechDt = 0f;
            }
            StopWalking();
            if (_isSeated) HoldSeatPose(); else FaceConversationTarget();
            // The seated serving room can be acoustically wider than a walking gossip
            // circle, so the advertised face-to-face predicate has a higher bound.
            if (Vector3.Distance(base.transform.position, Social.Target.position) > (internalTavernRoom ? 10f : 3f)) { EndWorkSocial(); return true; }
            // TickConversationSpeech returns true once the speech has finished.
            if (TickConversationSpeech(speechDt))
            {
                // A completed talk clears the listener's new-arrival status and any pending retry.
                _patronNewArrivals.Remove(Social.Target);
                _patronGreetingRetry.Remove(Social.Target);
                // Only consecutive repetition matters. A completed workplace
                // conversation moves that listener to the lowest repeat priority
                // instead of permanently excluding an otherwise useful partner.
                _completedWorkConversations.RemoveAll(target => target == null || target == Social.Target);
                // The history is capped at 32 entries. For example, with 32 entries and no
                // duplicate, index 0 (the oldest) is dropped and the listener is appended at index
                // 31.
                if (_completedWorkConversations.Count >= 32) _completedWorkConversations.RemoveAt(0);
                _completedWorkConversations.Add(Social.Target);
                RoleplayNPCPlugin.DebugLog("[Work social] " + _npc.DisplayName + ": completed conversation with " +
                    Social.TargetName + "; listener moved to lowest repeat priority.");
                EndWorkSocial();
            }
            return true;
        }

        /// <summary>
        /// Keeps a still-valid seat and only clears the conversation. Otherwise the resident goes
        /// to idle.
        /// </summary>
        void EndWorkSocial()
        {
            // A seated resident, such as a tavernkeeper at the serving position
            // talking with a passing player, keeps his body in the seat rather
            // than standing up at the end.
            if (_isSeated && CanContinueSeat(true, true))
            {
                CancelConversation();
                // Only the two conversation states fall back to Sitting. Any other state is left
                // unchanged.
                if (_state == ResidentState.MovingToConversation || _state == ResidentState.Conversing)
                    _state = ResidentState.Sitting;
                return;
            }
            EnterIdle();
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true for a harlot or skald activity
        /// inside the service territory, or for an on-duty or social-time resident inside the work
        /// territory. Either case also requires autonomy and no world reaction.
        /// </summary>
        bool MayStayOutsideHome
        {
            get
            {
                return _npc != null && _npc.AutonomousEnabled && !_worldReactionActive &&
                    ((_harlotService || HasSkaldActivity) && NpcWorkTerritory.ContainsService(_npc, base.transform.position) ||
                    (NpcProfessionProtocol.ShouldRemainAtWork(_npc) || NpcSocialSchedule.IsSocialTime(_npc)) &&
                    NpcWorkTerritory.Contains(_npc, base.transform.position));
            }
        }

        /// <summary>
        /// The rules apply in order and the first match decides: service territory, then
        /// social-duty or harlot work territory, then work-related checks, then the way home, then
        /// the home radius.
        /// </summary>
        bool AllowsMovementPoint(Vector3 point)
        {
            if (_npc == null)
                return false;
            if (_checkingHarlotRoute || _checkingSkaldRoute || _harlotService || HasSkaldActivity)
                return NpcWorkTerritory.ContainsService(_npc, point);
            if (_socialDuty && NpcSocialSchedule.IsSocialTime(_npc))
                return NpcWorkTerritory.Contains(_npc, point);
            if (NpcHarlotWorkArea.IsActive(_npc))
                return NpcWorkTerritory.Contains(_npc, point);
            if (_checkingWorkRoute || _rainShelter || _routineRest ||
                IsAtProfessionWork || (IsSeatActivity && _seatTarget != null && NpcWorkTerritory.IsWorkSeat(_npc, _seatTarget.Chair)))
                return NpcWorkTerritory.Contains(_npc, point);
            // A residence remains a hard boundary. If walking or collision knockback
            // has carried the body outside it, however, every safe route back to that
            // same home is legitimate.
            if (_state == ResidentState.ReturningHome)
                return Utils.DistanceXZ(point, _npc.HomePosition) <=
                    Mathf.Max(_npc.HomeRadius, Utils.DistanceXZ(base.transform.position, _npc.HomePosition)) +
                    TerritoryPathEpsilon;
            return Utils.DistanceXZ(point, _npc.HomePosition) <= _npc.HomeRadius;
        }

        /// <summary>
        /// Validates a route to WorkPosition: the point must be free of characters, an approach
        /// must validate, it must be on the same level, the exact point must validate, and a dry
        /// route must exist. Both route flags are restored in finally.
        /// </summary>
        bool TryValidateWorkApproach(out Vector3 position, out float pathLength,
            out string reason, bool useServiceTerritory = false)
        {
            bool wasChecking = _checkingWorkRoute;
            bool wasCheckingSkald = _checkingSkaldRoute;
            _checkingWorkRoute = true;
            // The OR keeps a skald check that was already set, so useServiceTerritory can only
            // widen the territory to the service one.
            _checkingSkaldRoute = _checkingSkaldRoute || useServiceTerritory;
            try
            {
            _navigationPreparationPending = false;
            position = _npc.WorkPosition;
            Vector3 territoryCenter = HasSkaldActivity || _checkingSkaldRoute ? NpcWorkTerritory.ServiceCenter(_npc) : NpcWorkTerritory.Center(_npc);
            float territoryRadius = HasSkaldActivity || _checkingSkaldRoute ? NpcWorkTerritory.ServiceRadius(_npc) : NpcWorkTerritory.Radius(_npc);
            // Only character layers count for clearance, so scenery does not make the point
            // occupied.
            int characterMask = LayerMask.GetMask("character", "character_net");
            // Treat the exact occupied standing point as unusable until the
            // occupying character actually moves away.
            if (!NpcSafePlacement.HasClearance(position, characterMask, m_character))
            {
                pathLength = 0f; reason = "workplace standing point is occupied by a character"; return false;
            }
            _candidatePath.Clear();
            Vector3 validatedWorkFace;
            if (!TryValidateApproach(position, territoryCenter, territoryRadius, null, null, out validatedWorkFace, out pathLength, out reason))
                return false;
            // The preferred visible workplace point can differ from the public
            // work face by a fraction of a metre on sloped terrain. Treat a
            // different elevation as a different standing place, not as equal work.
            if (Mathf.Abs(validatedWorkFace.y - position.y) > 0.35f)
            {
                reason = "workplace approach is on a different level"; return false;
            }
            // A 0.01 m tolerance checks the work position itself, not merely a point near it.
            if (!TryValidateApproachPoint(position, position, 0.01f, territoryCenter,
                territoryRadius, null, null, out reason)) return false;
            // Finish with a dry route check from the current origin to the workplace.
            return HasDryCandidateRoute(NavigationOrigin, position, out reason);
            }
            finally { _checkingWorkRoute = wasChecking; _checkingSkaldRoute = wasCheckingSkald; }
        }
        /// <summary>
        /// True while sleeping or while seated in a bath seat.
        /// </summary>
        internal bool ShouldHideActivityClothing
        {
            get
            {
                return _isSleeping || (_isSeated && _seatTarget != null && NpcWorkTerritory.IsBathSeat(_seatTarget.Chair));
            }
        }
        /// <summary>
        /// Falls back to 5 m when no RoleplayNpc is attached.
        /// </summary>
        float PatronChairRadius { get { return _npc == null ? 5f : _npc.WorkRadius; } }

        public string StateName
        {
            get
            {
                // An exit recovery label takes precedence over the state label.
                return IsRecoveringExit ? "Recovering seat/bed/bath exit" : StateLabel(_state);
            }
        }

        internal bool IsPoseLocked
        {
            // True while seated, sleeping, holding a pose exit, or holding a bath exit.
            get { return _isSeated || _isSleeping || PoseExitHolding || _bathExitHold.Active; }
        }

        /// <summary>
        /// Remaining idle wait; zero in every other state.
        /// </summary>
        public float WaitRemainingSeconds
        {
            get
            {
                if (_state != ResidentState.Idle)
                    return 0f;
                return Mathf.Max(0f, _stateTimer);
            }
        }

        public float ConversationCooldownRemainingSeconds
        {
            get { return Mathf.Max(0f, _conversationCooldownTimer); }
        }

        public bool HasDestination { get { return _hasDestination; } }
        public Vector3 Destination { get { return _destination; } }
        /// <summary>
        /// Horizontal distance, or 0 when no destination is set.
        /// </summary>
        public float DistanceToDestination
        {
            get
            {
                if (!_hasDestination)
                    return 0f;
                return Utils.DistanceXZ(base.transform.position, _destination);
            }
        }
        public string LocomotionMode { get { return _locomotionMode; } }
        public string LastActivityFailure { get { return _lastActivityFailure; } }
        public string PointOfInterestName
        {
            get { return string.IsNullOrEmpty(_pointOfInterestType) ? "none" : _pointOfInterestType; }
        }

        /// <summary>
        /// "sleeping" replaces the bed id while asleep. "none" means no resident or no assigned
        /// bed.
        /// </summary>
        public string BedStatus
        {
            get
            {
                if (_npc == null || _npc.AssignedBedId.IsNone())
                    return "none";
                if (_isSleeping)
                    return "sleeping";
                return _npc.AssignedBedId.ToString();
            }
        }

        /// <summary>
        /// Priority: recovery pose during an exit hold, then seat animation, then activity
        /// animation, then "none".
        /// </summary>
        public string ActivityAnimationName
        {
            get
            {
                if (PoseExitHolding && !string.IsNullOrEmpty(_recoveryPoseAnimation))
                    return _recoveryPoseAnimation;
                if (_isSeated && !string.IsNullOrEmpty(_seatAnimation))
                    return _seatAnimation;
                if (!string.IsNullOrEmpty(_activityAnimation))
                    return _activityAnimation;
                return "none";
            }
        }

        /// <summary>
        /// Shows the speaker's own target while approaching or conversing. Otherwise it shows the
        /// inviter's name with a prefix.
        /// </summary>
        public string ConversationTargetName
        {
            get
            {
                if ((_state == ResidentState.MovingToConversation || _state == ResidentState.Conversing) && !string.IsNullOrEmpty(Social.TargetName))
                    return Social.TargetName;
                if (ConversationInviter != null && ConversationInviter._npc != null)
                    return "invited-by:" + ConversationInviter._npc.DisplayName;
                return "none";
            }
        }
        /// <summary>
        /// A workplace conversation counts as being at work, as does a point-of-interest state
        /// whose type is "work" in any letter case.
        /// </summary>
        internal bool IsAtProfessionWork
        {
            get
            {
                return Social.Workplace || HasWorkActivity ||
                    ((_state == ResidentState.MovingToPointOfInterest || _state == ResidentState.AtPointOfInterest) && string.Equals(_pointOfInterestType, "work", StringComparison.OrdinalIgnoreCase));
            }
        }
        internal bool IsSeatActivity
        {
            get { return _isSeated || _state == ResidentState.ReservingSeat || _state == ResidentState.MovingToSeat; }
        }
        internal bool IsWorldReactionActive { get { return _worldReactionActive; } }

        /// <summary>
        /// Checks run in order: resident admission, assigned workplace, danger, duty hours, then
        /// profession-specific rules. Each failure stops with its own reason.
        /// </summary>
        internal bool CanUseProfession(out string reason)
        {
            if (!CanAdmitResidentActivity(out reason))
                return false;
            // Default reason; a later failing check overwrites it.
            reason = "ready";
            // A resident without a workplace has nothing to serve from.
            if (_npc == null || !_npc.HasWorkplace)
            {
                reason = "no workplace is assigned"; return false;
            }
            if (_worldReactionActive || IsDangerEventAt(base.transform.position))
            {
                reason = "the resident is responding to nearby danger"; return false;
            }
            if (!NpcProfessionProtocol.ShouldRemainAtWork(_npc))
            {
                reason = "the resident is off duty";
                return false;
            }
            if (NpcProfessionUtility.IsMerchant(_npc.Profession))
            {
                // A fisherman serves anywhere within his work radius while not
                // swimming; an idle blacksmith serves anywhere within it too.
                if (_npc.Profession == NpcProfession.Fisherman)
                    return _npc.AutonomousEnabled && InWorkRadius(base.transform.position) && !m_character.IsSwimming();
                if (_npc.Profession == NpcProfession.Blacksmith && _npc.AutonomousEnabled && InWorkRadius(base.transform.position) && _state == ResidentState.Idle && !HasWorkActivity)
                    return true;
                if (HasWorkActivity)
                {
                    reason = "the resident is returning to the counter";
                    return false;
                }
                // Other traders serve only once they stand at the counter.
                bool atCounter = _state == ResidentState.AtPointOfInterest && string.Equals(_pointOfInterestType, "work", StringComparison.OrdinalIgnoreCase) &&
                    UnityEngine.Vector3.Distance(base.transform.position, _npc.WorkPosition) <= 2f && _npc.AutonomousEnabled;
                if (!atCounter) reason = "the trader has not reached the counter";
                return atCounter;
            }
            // A patron must be seated in a chair whose attach position lies within
            // PatronChairRadius of the work position, and the seat must still be continuable.
            if (_npc.Profession == NpcProfession.Patron)
            {
                // Require the body to be physically attached near the declared seat,
                // not merely to have an internal pose flag after a partial failure.
                bool seatedAtPost = _isSeated && _seatTarget != null && _seatTarget.Chair != null &&
                    UnityEngine.Vector3.Distance(NpcSeatingProtocol.GetAttachPosition(_seatTarget.Chair), _npc.WorkPosition) <= PatronChairRadius &&
                    CanContinueSeat(true, true);
                if (!seatedAtPost) reason = "the patron is not seated at the workplace";
                return seatedAtPost;
            }
            // Professions that are neither merchants nor patrons always report no workplace
            // interaction.
            reason = "this profession does not use a workplace interaction";
            return false;
        }

        /// <summary>
        /// _npc is fetched before ResetToIdleAfterLoad, which runs last after base setup,
        /// navigation settings and protocol registration.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            ResetFuelStockObservation();
            _npc = GetComponent<RoleplayNpc>();
            // Walk with the humanoid pathing agent that does not swim.
            m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
            // Keep the resident out of water.
            m_avoidWater = true;
            NpcSeatingProtocol.Register();
            NpcBedProtocol.Register();
            ResetToIdleAfterLoad();
        }
        /// <summary>
        /// Ends fishing, a work activity or a workplace conversation by going idle. Otherwise it
        /// only cancels a work social conversation. In both cases the next cached work task waits
        /// 10 s.
        /// </summary>
        internal void RequestReturnToCounter()
        {
            if (_fishingPose || _fishingTravel) EnterIdle();
            if (HasWorkActivity || Social.Workplace) EnterIdle();
            else if (HasWorkSocial) CancelConversation();
            _nextCachedWorkTask = Time.time + 10f;
        }

        /// <summary>
        /// Clears the routes and pending flags, then cancels every activity. Pose animation, exit
        /// physics and seat collisions are restored only after that, and the base class is called
        /// last.
        /// </summary>
        protected override void OnDisable()
        {
            _socialWalkRoute = null;
            _sleepRetryHome.Clear();
            _counterReturnPending = false;
            CancelSkaldPerformance();
            StopSocialGesture();
            ClearWorkRoutePlanning();
            CancelFishing();
            MaintainRetiringFishingRod(true);
            CancelWorkActivity();
            CancelRefuelling();
            CancelConversation();
            CancelEatingActivity(true);
            CancelSeatingActivity(true);
            CancelSleepingActivity(true);
            StopPointOfInterestAnimation();
            ReleaseExitPhysicsForDisable();
            RestoreSeatedCharacterCollisions();
            base.OnDisable();
        }
    }
}
