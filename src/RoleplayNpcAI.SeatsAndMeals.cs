/*
 * Runs a resident NPC through chair seating, a once-per-day seated meal, walking and bed checks.
 * Seat and food requests each return a lease token at once, and later replies are matched against
 * that token before the state moves on. _stateTimer bounds each wait, and every failure path logs
 * a reason and either returns the resident to idle or, during a meal, back to plain sitting.
 * _seatTarget, _seatLeaseToken, _foodTarget, _foodLeaseToken and _isSeated carry the shared state
 * between phases. A common walking routine handles vertical route steps, stalls, nearby doors and
 * lost paths, and sends each failure to the abort of whichever movement state is active.
 */
using System;
using BepInEx;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI : BaseAI
    {
        /// <summary>
        /// Returns true when the resident ends in ReservingSeat, MovingToSeat or Sitting. The last
        /// two are listed because the state can change during the reservation call itself.
        /// </summary>
        private bool BeginSeatReservation(NpcSeatTarget target)
        {
            // Fishing, work, refuelling and the home sleep retry are cancelled before the target
            // is checked, so even a null target leaves none of them running.
            _sleepRetryHome.Running = false;
            CancelFishing();
            CancelWorkActivity();
            CancelRefuelling();
            if (target == null || target.Chair == null || _npc == null)
            {
                EnterIdle();
                return false;
            }

            CancelEatingActivity(true);
            CancelSeatingActivity(true);
            CancelSleepingActivity(true);
            CancelConversation();
            StopPointOfInterestAnimation();
            // When the start is deferred, the activities above are already cancelled but no seat
            // state has been entered.
            if (DeferResidentActivityStart()) return false;

            ResidentState oldState = _state;
            _state = ResidentState.ReservingSeat;
            _seatTarget = target;
            // A zero token means no reservation is outstanding. While it is zero,
            // OnSeatReservationReply adopts whatever token the reply carries.
            _seatLeaseToken = 0L;
            _lastActivityFailure = "none";
            _stateTimer = SeatRpcTimeoutSeconds;
            _hasDestination = false;
            StopWalking();
            LogTransition(oldState, _state);

            long token = NpcSeatingProtocol.RequestReservation(target.Chair, this, _npc.UniqueId);
            // The state is checked again because the request can change it. Storing the token only
            // while still reserving keeps a newer state from being overwritten.
            if (_state == ResidentState.ReservingSeat)
            {
                _seatLeaseToken = token;
                // A zero return means the request was not sent, so the reservation is given up at
                // once.
                if (token == 0L) AbortSeat("could not send chair reservation request");
            }
            return _state == ResidentState.ReservingSeat ||
                   _state == ResidentState.MovingToSeat || _state == ResidentState.Sitting;
        }

        /// <summary>
        /// Seat-change replies are handled first. Other replies are dropped unless the resident is
        /// still reserving with a target, and unless the token matches any token already stored.
        /// </summary>
        internal void OnSeatReservationReply(long token, bool granted)
        {
            if (HandleSeatChangeReply(token, granted)) return;
            if (_state != ResidentState.ReservingSeat || _seatTarget == null ||
                (_seatLeaseToken != 0L && _seatLeaseToken != token)) return;
            _seatLeaseToken = token;
            // The timer may have run out before UpdateReservingSeat aborted, so a late grant is
            // still refused.
            if (_stateTimer <= 0f) { AbortSeat("chair reservation reply timed out"); return; }
            // Player occupancy is not checked at grant time. MovingToSeat checks it on every tick.
            if (!granted || !CanContinueSeat(checkPlayerOccupancy: false))
            {
                AbortSeat(granted ? "chair became invalid" : "chair reservation was denied");
                return;
            }
            // Path length is known only after the approach point has been selected.
            // Give the actual route enough time instead of a distance-only deadline.
            float terrainAwareTimeout = NpcPersistence.ClampFinite(
                _seatTarget.PathLength / Mathf.Max(0.5f, m_character.m_walkSpeed) * 2f + 10f,
                CasualSitMinSeconds, NpcWorkTerritory.IsWorkSeat(_npc, _seatTarget.Chair) ? 600f : 50f,
                30f);
            EnterMovementState(ResidentState.MovingToSeat, _seatTarget.ApproachPoint, terrainAwareTimeout);
        }

        /// <summary>
        /// The resident stands still while waiting. Once a token exists, the chair is rechecked
        /// without requiring a granted lease, since no grant has arrived yet.
        /// </summary>
        private void UpdateReservingSeat(float dt)
        {
            StopWalking();
            _stateTimer -= dt;
            if (_stateTimer <= 0f || (_seatLeaseToken != 0L && !CanContinueSeat(false, requireLease: false)))
                AbortSeat(_stateTimer <= 0f ? "chair reservation timed out" : "chair became invalid while awaiting reservation");
        }

        private bool ShouldWaitForScheduledSleep()
        {
            return NpcDutySchedule.SleepDue(_npc);
        }

        /// <summary>
        /// Validity is tested before the timer, so a chair that became invalid is reported as such
        /// even if time also ran out. Reaching the approach point within SeatArrivalDistance
        /// attaches the resident.
        /// </summary>
        private void UpdateMovingToSeat(float dt)
        {
            _stateTimer -= dt;
            if (!CanContinueSeat(true))
            {
                AbortSeat("chair destination became invalid (lease, occupancy or territory changed)");
                return;
            }
            if (_stateTimer <= 0f)
            {
                AbortSeat("chair walk timed out before reaching the approach point");
                return;
            }
            if (MoveWalking(dt, _seatTarget.ApproachPoint, SeatArrivalDistance))
                EnterSeated();
        }

        /// <summary>
        /// Every check must pass before anything is changed. The checks, in order: the chair's bool
        /// animation parameter exists, no other resident sits there, the attach point is within use
        /// distance plus TerritoryPathEpsilon, entry is unobstructed, and the exit is safe. Only
        /// then are exit points remembered, physics frozen and the pose applied.
        /// </summary>
        private void EnterSeated()
        {
            Chair chair = _seatTarget == null ? null : _seatTarget.Chair;
            ZSyncAnimation zanim = m_character == null ? null : m_character.GetZAnim();
            if (!CanContinueSeat(true) || chair == null || chair.m_attachPoint == null ||
                zanim == null || string.IsNullOrEmpty(chair.m_attachAnimation) ||
                !zanim.HasParameter(chair.m_attachAnimation, AnimatorControllerParameterType.Bool))
            {
                AbortSeat("chair animation or attach point is unavailable"); return;
            }
            // The resident's own id is passed, so only occupancy by someone else fails here.
            if (NpcSeatOccupancy.IsOccupied(chair, _npc.UniqueId, false))
            {
                AbortSeat("another resident occupies the physical seat"); return;
            }
            float useDistance = NpcBathPolicy.SeatUseDistance(
                chair.m_useDistance, NpcWorkTerritory.IsBathSeat(chair));
            if (Vector3.Distance(transform.position, NpcSeatingProtocol.GetAttachPosition(chair)) > useDistance + TerritoryPathEpsilon)
            {
                AbortSeat("arrived approach point is too far from the chair"); return;
            }
            if (!HasClearChairEntry(chair, transform.position,
                NpcSeatingProtocol.GetAttachPosition(chair)))
            {
                AbortSeat("a solid obstruction blocks the chair attach point"); return;
            }
            if (!HasSafeChairExit(chair, _seatTarget.ApproachPoint, out string exitReason))
            {
                AbortSeat("chair exit is unsafe: " + exitReason);
                return;
            }
            // Both exit memories use the approach point the resident walked to. Pose exits are
            // recorded only for non-bath seats, while the bath exit call is made for every seat.
            RememberBathExit(chair, _seatTarget.ApproachPoint);
            if (!NpcWorkTerritory.IsBathSeat(chair))
                RememberPoseExit(NpcSeatingProtocol.GetAttachPosition(chair), _seatTarget.ApproachPoint, chair);
            StopSocialGesture();
            StopWalking();
            // Zero any dynamic state of the body first, then make it kinematic.
            _seatBody = GetComponent<Rigidbody>();
            _seatBodyUsedGravity = _seatBody != null && _seatBody.useGravity;
            _seatBodyWasKinematic = _seatBody != null && _seatBody.isKinematic;
            _npcSeatColliders = GetComponentsInChildren<Collider>(true);
            ZNetView chairView = chair.GetComponentInParent<ZNetView>();
            // Colliders are gathered from the chair's networked root when there is one, so every
            // part of the seat object, not just the chair component's children, is handed to
            // SetSeatCollisionIgnored.
            _chairSeatColliders = chairView != null ? chairView.GetComponentsInChildren<Collider>(true) : chair.GetComponentsInChildren<Collider>(true);
            SetSeatCollisionIgnored(true);
            if (_seatBody != null)
            {
                // Velocities are zeroed only on a non-kinematic body, because a kinematic body
                // does not simulate velocity.
                if (!_seatBody.isKinematic)
                {
                    _seatBody.linearVelocity = Vector3.zero;
                    _seatBody.angularVelocity = Vector3.zero;
                }
                _seatBody.useGravity = false;
                _seatBody.isKinematic = true;
            }
            // Apply the vanilla Chair's boolean immediately and replicate it
            // through the owned ZDO.
            _seatAnimation = chair.m_attachAnimation;
            zanim.SetBool(_seatAnimation, true);
            // Only the owner of the resident's ZDO writes the animation name, so other peers
            // receive it through replication rather than writing it themselves.
            if (_npc.View != null && _npc.View.IsValid()) { ZDO zdo = _npc.View.GetZDO(); if (zdo != null && _npc.View.IsOwner()) zdo.Set(SeatAnimationKey, _seatAnimation); }
            _isSeated = true;
            BeginSeatedDrinkDelay();
            UpdateSeatedCharacterCollisions();

            // The sit duration is chosen in layers. The casual range is replaced by the bath
            // range, and a patron or social-time resident then gets 90–180 s, overriding even a
            // bath timer. In that case _bathUntil keeps the earlier bath duration.
            _sitTimer = UnityEngine.Random.Range(CasualSitMinSeconds, CasualSitMaxSeconds);
            if (NpcWorkTerritory.IsBathSeat(chair))
            {
                _sitTimer = UnityEngine.Random.Range(NpcBathPolicy.MinSeconds, NpcBathPolicy.MaxSeconds);
                _bathUntil = Time.time + _sitTimer;
                RoleplayNPCPlugin.DebugLog($"[Bath t={Time.time:F1}] {_npc.DisplayName} seated for {_sitTimer:F0}s; exit={_seatTarget.ApproachPoint}");
            }
            if (_npc != null && (_npc.Profession == NpcProfession.Patron ||
                NpcSocialSchedule.IsSocialTime(_npc)))
                _sitTimer = UnityEngine.Random.Range(90f, 180f);
            HoldSeatPose();
            // With a seat change pending, the resident is posed but the Sitting state is not
            // entered here.
            if (_pendingSeatChange != null) { TickSeatChangeTimeout(); return; }
            ResidentState old = _state;
            _state = ResidentState.Sitting;
            BeginRoutineRestAfterSitting();
            _hasDestination = false;
            LogTransition(old, _state);
        }

        /// <summary>
        /// Order matters: the seat-change timeout runs first, then seat validity, then the pose,
        /// any interaction hold, social work and the drink. The sit timer is judged last.
        /// </summary>
        private void UpdateSitting(float dt)
        {
            TickSeatChangeTimeout();
            if (!CanContinueSeat(true)) { AbortSeat("chair lease, player occupancy, or NPC ownership was lost"); return; }
            HoldSeatPose();
            if (KeepInteractionSeat()) return;
            if (_npc != null && (_npc.Profession == NpcProfession.Patron ||
                (NpcHarlotWorkArea.IsActive(_npc) && !NpcWorkTerritory.IsBathSeat(_seatTarget.Chair)) ||
                NpcSocialSchedule.IsSocialTime(_npc)) && TryBeginWorkSocial())
                return;
            TickSeatedDrink();
            // The timer still counts down while drinking, but expiry is only acted on once the
            // drink ends. A timer that went negative mid-drink ends the sit on the next tick.
            if (Time.time < _seatedDrinkUntil) { _sitTimer -= dt; return; }
            _sitTimer -= dt;
            if (_sitTimer <= 0f)
            {
                // An expired timer is renewed for 90–180 s on seats that are neither bath nor
                // barber seats, during social time or while a patron should stay at work.
                // Otherwise the resident goes idle, and patrons then restore their duty.
                if (!NpcWorkTerritory.IsBathSeat(_seatTarget.Chair) &&
                    !NpcBarberSeats.IsSeat(_seatTarget.Chair) &&
                    (NpcSocialSchedule.IsSocialTime(_npc) || (_npc.Profession == NpcProfession.Patron && NpcProfessionProtocol.ShouldRemainAtWork(_npc))))
                {
                    _sitTimer = UnityEngine.Random.Range(90f, 180f);
                    return;
                }
                EnterIdle();
                if (_npc != null && _npc.Profession == NpcProfession.Patron)
                {
                    string ignored;
                    EnsurePatronDuty(out ignored);
                }
            }
        }

        /// <summary>
        /// Fails on a missing resident or chair, lost autonomy, an unusable chair, or a missing
        /// lease when one is required. It also fails on a territory refusal (skipped while
        /// consuming food), occupancy by a player or barber customer when asked, or another sitter
        /// before the resident is seated. The home barber rule decides the final result.
        /// </summary>
        private bool CanContinueSeat(bool checkPlayerOccupancy, bool requireLease = true)
        {
            Chair chair = _seatTarget == null ? null : _seatTarget.Chair;
            if (_npc == null || !_npc.AutonomousEnabled ||
                chair == null || !NpcSeatingProtocol.IsUsable(chair) ||
                (requireLease && !NpcSeatingProtocol.HasValidLease(chair, _seatLeaseToken, _npc.UniqueId))) return false;
            if (_state != ResidentState.ConsumingFood &&
                !NpcWorkTerritory.CanReserveSeat(_npc, chair)) return false;
            if (checkPlayerOccupancy && (chair.IsInUse() || NpcBarberSeats.IsOccupied(chair))) return false;
            // A reserving NPC has not physically sat down yet. A seated reservation
            // may occupy its own current seat, but may not take another sitter's seat.
            if (!_isSeated && NpcSeatOccupancy.IsOccupied(chair, _npc.UniqueId, false)) return false;
            return NpcBarberSeats.CanUseAtHome(_npc, chair);
        }

        /// <summary>
        /// The body is snapped to the attach point on every call, and kinematic mode is forced
        /// again each time rather than trusted from EnterSeated.
        /// </summary>
        private void HoldSeatPose()
        {
            Chair chair = _seatTarget == null ? null : _seatTarget.Chair;
            if (!_isSeated || chair == null || chair.m_attachPoint == null) return;
            MaintainPoseAnimation(_seatAnimation);
            // The vanilla attach Transform is rotated and raised for each seat/bed prefab.
            Vector3 anchor = chair.m_attachPoint.position;
            Quaternion anchorRot = chair.m_attachPoint.rotation;
            if (_seatBody != null)
            {
                _seatBody.useGravity = false;
                _seatBody.isKinematic = true;
                _seatBody.position = anchor;
                _seatBody.rotation = anchorRot;
            }
            else transform.SetPositionAndRotation(anchor, anchorRot);
            StopWalking();
            _locomotionMode = "Seated";
        }

        /// <summary>
        /// When the control owner is water recovery, pending pose-exit and bath-exit recovery are
        /// cleared before the hold calls run.
        /// </summary>
        internal void MaintainSeatedPhysics()
        {
            if (!isActiveAndEnabled) return;
            // A resident that was not the owner prepares its pose exit for a reload before the
            // holds are applied.
            if (!_wasOwner) PreparePoseExitReload();
            if (ResidentControlDecision.Owner == NpcControlOwner.WaterRecovery)
            {
                ClearPoseExitRecovery();
                ClearBathExit();
            }
            HoldPoseExitPhysics();
            HoldBathExitPhysics();
            UpdateSeatedCharacterCollisions();
            if (_isSeated) HoldSeatPose();
            if (_isSleeping) HoldSleepPose();
        }

        /// <summary>
        /// The chair is remembered as failed, so it is retried no sooner than 30 s later (an abort
        /// at time 100 allows a retry at 130). Patrons also delay their next profession attempt by
        /// 10 s.
        /// </summary>
        private void AbortSeat(string reason)
        {
            // A failed chair is retried only after a cooldown.
            _recentlyFailedChair = _seatTarget == null ? null : _seatTarget.Chair;
            _failedChairRetryAfter = Time.time + 30f;
            if (_npc != null && _npc.Profession == NpcProfession.Patron)
                _professionRetryAfter = Time.time + 10f;
            _lastActivityFailure = "seat: " + reason;
            if (_npc != null) RoleplayNPCPlugin.DebugLog($"[RoleplayNpcAI] {_npc.DisplayName} aborted sitting: {reason}.");
            EnterIdle();
        }

        /// <summary>
        /// Meals are taken from the current seat, so the pose is held while the seat, the meal
        /// conditions and the reservation timer are all checked.
        /// </summary>
        private void UpdateReservingFood(float dt)
        {
            HoldSeatPose();
            _stateTimer -= dt;
            if (!CanContinueSeat(true) || !CanContinueMeal(true) || _stateTimer <= 0f)
                AbortDailyMeal("reservation timed out or became invalid");
        }

        /// <summary>
        /// Unlike reservation, this phase does not recheck meal conditions. It waits only on the
        /// seat, the target and the acknowledgement timer.
        /// </summary>
        private void UpdateConsumingFood(float dt)
        {
            HoldSeatPose();
            FaceFoodSource();
            _stateTimer -= dt;
            if (!CanContinueSeat(true) || _foodTarget == null || _stateTimer <= 0f)
                AbortDailyMeal("consume acknowledgement timed out or the seat was lost");
        }

        /// <summary>
        /// After the eating time runs out, the resident returns to Sitting with the dinner sit
        /// timer set in OnFoodConsumptionReply. Losing the seat goes straight to idle rather than
        /// through AbortDailyMeal.
        /// </summary>
        private void UpdateEating(float dt)
        {
            HoldSeatPose();
            FaceFoodSource();
            _stateTimer -= dt;
            if (!CanContinueSeat(true)) { EnterIdle(); return; }
            if (_stateTimer <= 0f)
            {
                ResidentState oldState = _state;
                _state = ResidentState.Sitting;
                _hasDestination = false;
                LogTransition(oldState, _state);
            }
        }

        /// <summary>
        /// Allows one meal per game day. A recorded eat day equal to or later than today, or a
        /// consumption still pending for today, blocks another attempt.
        /// </summary>
        private bool ShouldAttemptDailyMeal()
        {
            if (_npc == null || !_npc.AutonomousEnabled || EnvMan.instance == null ||
                !NpcMealTerritory.IsMealTime(_npc) || string.IsNullOrEmpty(_npc.UniqueId)) return false;
            int day = EnvMan.instance.GetDay();
            if (NpcEatingProtocol.GetLastEatDay(_npc) >= day ||
                NpcEatingProtocol.HasPendingConsumption(this, day)) return false;
            return true;
        }

        /// <summary>
        /// No walk is started, because the meal is eaten from the chair already held.
        /// CanContinueMeal requires _isSeated when the reply arrives. A missing target or
        /// environment sets the food retry timer and goes idle.
        /// </summary>
        private void BeginFoodReservation(NpcEatingTarget target)
        {
            if (target == null || target.Source == null || EnvMan.instance == null)
            { _foodRetryTimer = FoodRetrySeconds; EnterIdle(); return; }
            CancelEatingActivity(true);
            ResidentState oldState = _state;
            _state = ResidentState.ReservingFood;
            _foodTarget = target;
            // The day is fixed here, so IsMealWindowValid rejects the meal if the game day changes
            // before it finishes.
            _foodDay = EnvMan.instance.GetDay();
            _foodLeaseToken = 0L;
            _stateTimer = FoodRpcTimeoutSeconds;
            _hasDestination = false;
            HoldSeatPose();
            LogTransition(oldState, _state);

            long token = NpcEatingProtocol.RequestReservation(
                target.Source, this, _npc.UniqueId, _foodDay, target.ItemHash);
            if (_state == ResidentState.ReservingFood)
            {
                _foodLeaseToken = token;
                // As with seats, the state is checked again after the request, and a zero token
                // means the request was not sent.
                if (token == 0L) AbortDailyMeal("could not send reservation request");
            }
        }

        /// <summary>
        /// Consumption needs the lease token from the granted reservation. It restarts the
        /// acknowledgement timer with FoodRpcTimeoutSeconds.
        /// </summary>
        private void BeginFoodConsumption()
        {
            if (_foodTarget == null || _foodLeaseToken == 0L)
            { AbortDailyMeal("food reservation was lost before arrival"); return; }
            ResidentState oldState = _state;
            _state = ResidentState.ConsumingFood;
            _hasDestination = false;
            _stateTimer = FoodRpcTimeoutSeconds;
            StopWalking();
            FaceFoodSource();
            LogTransition(oldState, _state);
            // The abort runs only if the request failed and the state was not already changed
            // during the call.
            if (!NpcEatingProtocol.RequestConsumption(_foodTarget.Source, this, _foodLeaseToken, _npc.UniqueId, _foodDay, _foodTarget.ItemHash) && _state == ResidentState.ConsumingFood)
                AbortDailyMeal("could not send consume request");
        }

        /// <summary>
        /// Uses the same token rule as seat replies: a stored token must match, and a zero token
        /// adopts the reply's token. A grant is then checked against the attached food source
        /// before consumption is requested.
        /// </summary>
        internal void OnFoodReservationReply(long token, bool granted)
        {
            if (_state != ResidentState.ReservingFood || _foodTarget == null ||
                (_foodLeaseToken != 0L && _foodLeaseToken != token)) return;
            _foodLeaseToken = token;
            if (!granted || !CanContinueMeal(true))
            {
                AbortDailyMeal(granted ? "reservation became invalid" : "food source reservation was denied");
                return;
            }
            BeginFoodConsumption();
        }

        /// <summary>
        /// The token must match exactly here, with no adoption of a new token. A consumed meal that
        /// cannot be recorded as eaten today is still treated as a failure.
        /// </summary>
        internal void OnFoodConsumptionReply(long token, bool consumed)
        {
            if (_state != ResidentState.ConsumingFood || _foodLeaseToken != token ||
                _foodTarget == null) return;
            if (!consumed || !NpcEatingProtocol.MarkAteToday(_npc, _foodDay))
            {
                AbortDailyMeal(consumed ? "could not persist the completed meal" : "food source owner rejected the consume request");
                return;
            }
            // Clearing the token makes any repeated consumption reply fail the token match above.
            _foodLeaseToken = 0L;
            // Eating keeps the resident at the table for a dining period.
            _sitTimer = UnityEngine.Random.Range(DinnerSitMinSeconds, DinnerSitMaxSeconds);
            NpcDialogue.RecordMeal(_npc, _foodTarget.ItemHash);
            RoleplayNPCPlugin.DebugLog($"[RoleplayNpcAI] {_npc.DisplayName} consumed a seated meal for day {_foodDay} and will remain at the table for {_sitTimer:F0}s.");
            ZSyncAnimation zanim = m_character == null ? null : m_character.GetZAnim();
            // The eat trigger fires only when not seated. Example: with EatAnimationSeconds of 6,
            // the hand prop shows for 4 s while Eating lasts 6 s.
            if (zanim != null && !_isSeated) zanim.SetTrigger("eat");
            _npc.ShowHandProp(_foodTarget.ItemHash, Mathf.Min(_foodTarget.EatAnimationSeconds, 4f));
            ResidentState oldState = _state;
            _state = ResidentState.Eating;
            _stateTimer = _foodTarget.EatAnimationSeconds;
            _hasDestination = false;
            HoldSeatPose();
            FaceFoodSource();
            LogTransition(oldState, _state);
        }

        /// <summary>
        /// Needs a seated resident within the same meal day and meal time. Territory must allow
        /// both the seat's attach point and the food position, and the food must be within
        /// SeatedFoodReach of the attach point. With requireAttachedFood set, the source must also
        /// still be alive and hold the reserved item.
        /// </summary>
        private bool CanContinueMeal(bool requireAttachedFood)
        {
            if (!_isSeated || !IsMealWindowValid() || _foodTarget == null ||
                _foodTarget.Source == null) return false;
            if (requireAttachedFood && !NpcEatingProtocol.IsSourceAlive(_foodTarget.Source)) return false;
            Vector3 attach = NpcSeatingProtocol.GetAttachPosition(_seatTarget.Chair);
            if (!NpcMealTerritory.Allows(
                    _npc, attach, _foodTarget.SourcePosition,
                    NpcEatingProtocol.GetSourceRootPosition(_foodTarget.Source)) ||
                Vector3.Distance(_foodTarget.SourcePosition, attach) > SeatedFoodReach)
                return false;
            return !requireAttachedFood ||
                   NpcEatingProtocol.MatchesFood(_foodTarget.Source, _foodTarget.ItemHash);
        }

        private bool IsMealWindowValid()
        {
            return _npc != null && _npc.AutonomousEnabled && EnvMan.instance != null &&
                NpcMealTerritory.IsMealTime(_npc) && EnvMan.instance.GetDay() == _foodDay;
        }

        private void FaceFoodSource()
        {
            if (_foodTarget != null && _foodTarget.Source != null)
                LookAt(_foodTarget.SourcePosition);
        }

        /// <summary>
        /// Cancels the meal and sets the food retry timer. A resident still validly seated with sit
        /// time left goes back to Sitting; all others go idle.
        /// </summary>
        private void AbortDailyMeal(string reason)
        {
            if (_npc != null)
                RoleplayNPCPlugin.DebugLog($"[RoleplayNpcAI] {_npc.DisplayName} aborted daily meal: {reason}.");
            _foodRetryTimer = FoodRetrySeconds;
            CancelEatingActivity(true);
            if (_isSeated && CanContinueSeat(true) && _sitTimer > 0f)
            {
                ResidentState oldState = _state;
                _state = ResidentState.Sitting;
                _hasDestination = false;
                HoldSeatPose();
                LogTransition(oldState, _state);
                return;
            }
            EnterIdle();
        }

        /// <summary>
        /// The destination is refreshed from HomePosition every tick. Arrival is tested before the
        /// timeout, so reaching home on the last tick still counts as success. A timeout retries
        /// after 5 s.
        /// </summary>
        private void UpdateReturningHome(float dt)
        {
            _destination = _npc.HomePosition;
            _hasDestination = true;
            _stateTimer -= dt;

            if (MoveWalking(dt, _destination, HomeArrivalDistance))
            {
                EnterIdle();
                return;
            }

            if (_stateTimer <= 0f)
            {
                RoleplayNPCPlugin.DebugLog($"[RoleplayNpcAI] {_npc.DisplayName} could not reach home before the movement timeout.");
                _returnRetryTimer = 5f;
                EnterIdle();
            }
        }

        /// <summary>
        /// Returns true only on arrival. Every other outcome returns false; failures also call
        /// AbortMovement or a recovery routine, which may change the state.
        /// </summary>
        private bool MoveWalking(float dt, Vector3 target, float stopDistance)
        {
            float distance = Vector3.Distance(transform.position, target);
            if (distance <= stopDistance)
            {
                StopWalking();
                return true;
            }

            m_character.SetRun(false);
            m_character.SetWalk(true);
            _locomotionMode = "WALK (SetWalk=true, SetRun=false)";
            // A traffic-side detour defines its own temporary target and walk
            // mode. Do not combine it with the vertical route-kick block, which
            // would immediately overwrite that lane with a route corner.
            if (FollowTrafficDetour()) return false;
            Vector3 moveTarget = target;
            float moveStopDistance = stopDistance;
            bool verticalRouteKick = false;
            // When the destination is almost directly above or below us, force
            // a step onto an adjacent path corner before the vertical arrival test.
            float baseArrivalDistance = Mathf.Max(stopDistance, 0.5f);
            if (Utils.DistanceXZ(transform.position, target) <= baseArrivalDistance &&
                Mathf.Abs(transform.position.y - target.y) > stopDistance)
            {
                if (!TryFindVerticalRouteKick(target, baseArrivalDistance, out moveTarget))
                {
                    StopWalking();
                    if (_state == ResidentState.ReturningHome) _returnRetryTimer = 5f;
                    AbortMovement("no horizontal path corner connects the current floor to the destination level");
                    return false;
                }
                moveStopDistance = 0.2f;
                verticalRouteKick = true;
            }

            // Reset a vertical route-kick guard when switching between the
            // absolute destination and the repathed step. Their distances are
            // deliberately different metrics.
            if (verticalRouteKick != _verticalRouteKickActive)
            {
                _verticalRouteKickActive = verticalRouteKick;
                ResetProgressGuard();
            }
            // During a vertical step, progress is measured toward the corner rather than the final
            // target.
            float progressDistance = verticalRouteKick
                ? Vector3.Distance(transform.position, moveTarget)
                : distance;
            // Only count progress toward the current requested point.
            if (UpdateProgressGuard(dt, progressDistance))
            {
                if (TryOpenBlockingDoor(moveTarget))
                {
                    ResetProgressGuard();
                    return false;
                }
                RoleplayNPCPlugin.DebugLog($"[RoleplayNpcAI] {_npc.DisplayName} stopped an activity after making no movement progress.");
                if (TryRecoverWorkApproach()) return false;
                if (TryRepairSocialWalkingStep(m_character.GetMoveDir())) return false;
                if (_state == ResidentState.ReturningHome) _returnRetryTimer = 5f;
                AbortMovement("made no movement progress");
                return false;
            }

            Vector3 localMove;
            // When a supported direct line exists, pathfinding is skipped and the resident steers
            // straight at the target, unless yielding to another character.
            if (!verticalRouteKick && HasSafeDirectWalk(target))
            {
                if (YieldToCharacter(target, true)) return false;
                localMove = target - transform.position; localMove.y = 0f;
                LookTowards(localMove.normalized);
                m_character.SetMoveDir(localMove.normalized);
                _locomotionMode = "WALK (clear supported local route)";
                return false;
            }

            // The pathfinding call sets the move direction, and that direction is then checked for
            // dry footing and for characters ahead.
            bool foundPath = base.MoveTo(dt, moveTarget, moveStopDistance, run: false);

            localMove = m_character.GetMoveDir();
            localMove.y = 0f;
            if (localMove.sqrMagnitude > 0.01f &&
                !CanTakeDryWalkingStep(localMove, out string blockedStepReason))
            {
                StopWalking();
                // The navigation cache is invalidated so that a blocked step is not reused from
                // the cache.
                NpcNavigationCache.Invalidate(this, Time.time);
                if (TryRecoverWorkApproach()) return false;
                if (TryRepairSocialWalkingStep(localMove)) return false;
                AbortMovement(blockedStepReason);
                return false;
            }
            if (localMove.sqrMagnitude > 0.01f &&
                YieldToCharacter(transform.position + localMove.normalized * 2f, true)) return false;

            // A lost path means the pathfinder call succeeded but no path is held while the
            // resident is still more than 0.25 m beyond the stop distance. While a door retry is
            // active, the resident waits instead of aborting.
            if (foundPath && !verticalRouteKick &&
                Vector3.Distance(transform.position, target) > stopDistance + 0.25f &&
                !base.FoundPath())
            {
                if (_doorRetryTimer > 0f || TryOpenBlockingDoor(moveTarget))
                {
                    StopWalking();
                    ResetProgressGuard();
                    return false;
                }

                RoleplayNPCPlugin.DebugLog(
                    $"[RoleplayNpcAI] Path lost for {_npc.DisplayName} at distance {distance:F1}m.");
                if (_state == ResidentState.ReturningHome)
                    _returnRetryTimer = 5f;
                StopWalking();
                AbortMovement("path lost at " + distance.ToString("F1") + "m");
                return false;
            }

            // Walk mode is set again after the pathfinding call.
            m_character.SetRun(false);
            m_character.SetWalk(true);
            return false;
        }

        /// <summary>
        /// Allows at most two attempts while _doorAttempts is below 2, and adds a 2 s cooldown
        /// after each success. Candidates come from a 2.2 m sphere centred 0.9 m above the feet.
        /// They must be keyless, within 2 m of height, in allowed movement space, report state 0
        /// and lie roughly ahead.
        /// </summary>
        private bool TryOpenBlockingDoor(Vector3 moveTarget, bool respectWard = false)
        {
            Humanoid actor = m_character as Humanoid;
            if (actor == null || _doorRetryTimer > 0f || _doorAttempts >= 2) return false;
            EnsureSolidMask();
            Collider[] hits = Physics.OverlapSphere(transform.position + Vector3.up * 0.9f,
                2.2f, _solidMask, QueryTriggerInteraction.Ignore);
            Door best = null;
            float bestScore = float.MaxValue;
            Vector3 forward = moveTarget - transform.position; forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f) return false;
            forward.Normalize();
            for (int i = 0; i < hits.Length; i++)
            {
                Door door = hits[i] == null ? null : hits[i].GetComponentInParent<Door>();
                if (door == null || door.m_keyItem != null) continue;
                if (respectWard && NpcFuelSupply.IsProtected(door.transform.position)) continue;
                if (Mathf.Abs(door.transform.position.y - transform.position.y) > 2f) continue;
                if (!AllowsMovementPoint(door.transform.position)) continue;
                ZNetView view = door.GetComponentInParent<ZNetView>();
                ZDO zdo = view == null || !view.IsValid() ? null : view.GetZDO();
                // Only doors whose networked state value is 0 are considered, which the log below
                // treats as closed.
                if (zdo == null || zdo.GetInt(ZDOVars.s_state, 0) != 0) continue;

                Vector3 fromDoor = door.transform.position - transform.position;
                fromDoor.y = 0f;
                float distance = fromDoor.magnitude;
                if (distance < 0.05f) continue;
                // Only open a door we are nearly facing.
                float ahead = Vector3.Dot(forward, fromDoor / distance);
                // A dot product of at least 0.65 keeps doors within about 49 degrees of the
                // walking direction.
                if (ahead < 0.65f) continue;
                // Example: a door 1.5 m away straight ahead scores 1.0, while one 1.2 m away with
                // a dot of 0.7 scores 0.85 and is preferred.
                float score = distance - ahead * 0.5f;
                if (score < bestScore) { bestScore = score; best = door; }
            }
            if (best == null) return false;

            // The attempt is counted before interacting, so a refused interaction still uses up
            // one of the two tries.
            _doorAttempts++;
            if (!best.Interact(actor, false, false)) return false;
            _doorRetryTimer = 2f;
            _lastActivityFailure = "none";
            RoleplayNPCPlugin.DebugLog($"[RoleplayNpcAI] {_npc.DisplayName} requested a nearby closed door interaction; the route still requires validation.");
            return true;
        }

        /// <summary>
        /// Plans a full path to the target and returns the first corner more than 0.2 m beyond the
        /// arrival distance horizontally. It fails when there is no path, the route is not dry, or
        /// every corner is that close.
        /// </summary>
        private bool TryFindVerticalRouteKick(Vector3 target, float baseArrivalDistance, out Vector3 routeTarget)
        {
            routeTarget = Vector3.zero;
            if (Pathfinding.instance == null) return false;
            _candidatePath.Clear();
            if (!Pathfinding.instance.GetPath(transform.position, target, _candidatePath,
                    m_pathAgentType, true, true, true) || _candidatePath.Count == 0)
                return false;
            float cornerDistance = baseArrivalDistance + 0.2f;
            if (!HasDryCandidateRoute(transform.position, target, out string ignored))
                return false;
            for (int i = 0; i < _candidatePath.Count; i++)
            {
                Vector3 candidate = _candidatePath[i];
                if (Utils.DistanceXZ(transform.position, candidate) > cornerDistance)
                {
                    routeTarget = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Records the failed route unless a skald activity is running, then hands off to the seat,
        /// point-of-interest or bed abort. Other states store a state-prefixed reason and go idle.
        /// </summary>
        private void AbortMovement(string reason)
        {
            if (!HasSkaldActivity) RecordFailedRoute(reason);
            if (_state == ResidentState.MovingToSeat) { AbortSeat(reason); return; }
            if (_state == ResidentState.MovingToPointOfInterest) { AbortPointOfInterest(reason); return; }
            if (_state == ResidentState.MovingToBed) { AbortSleep(reason, true); return; }
            _lastActivityFailure = _state + ": " + reason;
            EnterIdle();
        }

        /// <summary>
        /// Tells an unresolved bed with a loaded world record apart from one with no record, then
        /// reports night, occupancy, assignment, lease, the distance from home and either the path
        /// length or the reason the bed is not ready.
        /// </summary>
        internal string GetBedDiagnostics()
        {
            if (_npc == null || _npc.AssignedBedId.IsNone())
                return "Bed: none assigned; sleeping is absent from the schedule.";
            if (!NpcBedProtocol.TryResolveBed(_npc.AssignedBedId, out Bed bed, out ZNetView view, out ZDO ignored))
            {
                bool recordWasLoaded = ZDOMan.instance != null && ZDOMan.instance.GetZDO(_npc.AssignedBedId) != null;
                return "Bed: assigned id=" + _npc.AssignedBedId + (recordWasLoaded ? " has a world record but no usable loaded bed; awaiting matching resident claim." : " has no world record; awaiting matching resident claim after reload.")
                    + NpcBedDiagnostics.Describe(_npc);
            }
            bool ready = TryBuildAssignedBedTarget(out NpcBedTarget target, out string reason);
            return "Bed: " + bed.gameObject.name + " id=" + _npc.AssignedBedId + " night=" + EnvMan.IsNight() +
                " playerOccupied=" + NpcBedProtocol.IsPlayerOccupied(bed) +
                " assignment=" + NpcBedProtocol.GetAssignmentDescription(bed) +
                " lease=" + NpcBedProtocol.GetLeaseDescription(bed) +
                " homeDistance=" + Utils.DistanceXZ(bed.GetSpawnPoint(), _npc.HomePosition).ToString("F1") + "m " +
                (ready ? "READY path=" + target.PathLength.ToString("F1") + "m" : reason) + NpcBedDiagnostics.Describe(_npc);
        }

        /// <summary>
        /// A resident already sleeping with a valid lease is reported ready with a path length of
        /// 0. Otherwise the answer comes from building the assigned bed target, and the path length
        /// is 0 whenever it fails.
        /// </summary>
        internal bool ValidateAssignedBed(out string reason, out float pathLength)
        {
            if (_isSleeping && CanContinueSleep(true))
            {
                reason = "already resting in the assigned bed with a valid lease";
                pathLength = 0f;
                return true;
            }
            bool ready = TryBuildAssignedBedTarget(out NpcBedTarget target, out reason, false);
            pathLength = ready ? target.PathLength : 0f;
            return ready;
        }
    }
}
