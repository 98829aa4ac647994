/*
 * Runs a server-side resident NPC through meals while seated, routine rest seats at work, rain
 * shelter and the Skald performance handshake. The per-tick handlers TickCommittedSeatMeal,
 * TickRoutineRest and TickRainShelter return true when they have driven the NPC for this tick, and
 * false to let other behaviour run. Periodic work is gated by Time.time deadline fields, and
 * shared seat or shelter searches also need a slot from NpcBackgroundScans.TryAcquire; when a slot
 * is refused, a short retry delay replaces the normal interval. Seat searches go through
 * TryRoutineSeat, which sets _checkingWorkRoute and _requireCoveredSeat only for the duration of
 * the search. The Skald methods run in order: accept, begin preparation, prepare or check the
 * start, begin, hold each tick, then finish. Each step compares a stage snapshot with the current
 * workplace, and _skaldInternalTransition marks the EnterIdle calls these methods make themselves.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI : BaseAI
    {
        /// <summary>
        /// True only when the NPC holds authority, is alive, counts as seated on exactly this chair
        /// and is within 0.35 units of its attach point, so a chair that is only reserved or being
        /// approached fails.
        /// </summary>
        private bool ServingNpcSeatCurrent(Chair chair)
        {
            return _npc != null && isActiveAndEnabled && _npc.AutonomousEnabled && NpcRelationships.Authority(_npc)
                && m_character != null && !m_character.IsDead() && _isSeated && _seatTarget != null
                && _seatTarget.Chair == chair && CanContinueSeat(true, true)
                && Vector3.Distance(transform.position, chair.m_attachPoint.position) <= 0.35f;
        }

        /// <summary>
        /// Besides the daily-meal test, bath and barber seats are excluded, and so is any state
        /// already in the food pipeline, so a second reservation cannot start while one is in
        /// progress.
        /// </summary>
        private bool ServingNpcNeedsMeal()
        {
            return ShouldAttemptDailyMeal() && !_worldReactionActive && !_harlotService
                && !ShouldWaitForScheduledSleep() && _seatTarget != null
                && !NpcBarberSeats.IsSeat(_seatTarget.Chair)
                && !NpcWorkTerritory.IsBathSeat(_seatTarget.Chair)
                && _state != ResidentState.ReservingFood && _state != ResidentState.ConsumingFood
                && _state != ResidentState.Eating;
        }

        private void NotifyServedSeatMeal(Chair chair)
        {
            // Zeroing the deadline lets the next TrySeatedMealOpportunity pass its
            // _nextSeatedMealCheck gate at once instead of waiting out the 60-second backoff.
            if (ServingNpcSeatCurrent(chair) && ServingNpcNeedsMeal()) _nextSeatedMealCheck = 0f;
        }

        internal bool HasPatronDiningSeat()
        {
            // Needs the NPC to be physically settled on its current target chair and that chair to
            // be a work seat of this NPC.
            return _seatTarget != null && ServingNpcSeatCurrent(_seatTarget.Chair) && NpcWorkTerritory.IsWorkSeat(_npc, _seatTarget.Chair);
        }

        /// <summary>
        /// Dispatches to the handler for whichever food state is active and reports true so the
        /// caller skips its other behaviour this tick; any other state returns false and nothing is
        /// run.
        /// </summary>
        private bool TickCommittedSeatMeal(float dt)
        {
            if (_state == ResidentState.ReservingFood) UpdateReservingFood(dt);
            else if (_state == ResidentState.ConsumingFood) UpdateConsumingFood(dt);
            else if (_state == ResidentState.Eating) UpdateEating(dt);
            else return false;
            return true;
        }

        private bool TrySeatedMealOpportunity()
        {
            // The cheap guards come first. Only the server that owns a seated NPC's view may start
            // a meal, and not while it is speaking, serving a nearby customer, drinking, on retry
            // cooldown, due for sleep, or on a bath or barber seat.
            if (_state != ResidentState.Sitting || !_isSeated || _npc == null || _npc.View == null
                || !_npc.View.IsValid() || !_npc.View.IsOwner() || ZNet.instance == null
                || !ZNet.instance.IsServer() || _worldReactionActive || _harlotService
                || _npc.IsSpeechActive || WorkCustomerNearby()
                || Time.time < _seatedDrinkUntil || Time.time < _nextSeatedMealCheck
                || _foodRetryTimer > 0f || ShouldWaitForScheduledSleep() || !ShouldAttemptDailyMeal()
                || !CanContinueSeat(true, true) || _seatTarget == null
                || NpcBarberSeats.IsSeat(_seatTarget.Chair)
                || NpcWorkTerritory.IsBathSeat(_seatTarget.Chair)) return false;
            // The scan slot is shared, so a refusal retries after half a second instead of
            // consuming the full one-minute interval.
            if (!NpcBackgroundScans.TryAcquire())
            {
                _nextSeatedMealCheck = Time.time + 0.5f;
                return false;
            }
            // The 60-second backoff is set before the target search, so failing to find food also
            // waits a full minute before the next try.
            _nextSeatedMealCheck = Time.time + 60f;
            NpcEatingTarget target;
            if (!TryChooseSeatedEatingTarget(out target)) return false;
            // Cancelling the conversation can disturb the seat, so seating is checked again before
            // food is reserved.
            CancelConversation();
            if (!_isSeated || !CanContinueSeat(true, true)) return false;
            BeginFoodReservation(target);
            return true;
        }

        /// <summary>
        /// The default reason covers the missing-chair and missing-network-object exits; TrySupport
        /// and TryValidate overwrite it with their own failure text.
        /// </summary>
        private bool HasSafeChairExit(Chair chair, Vector3 approach, out string reason)
        {
            reason = "chair exit fixture is unavailable";
            if (chair == null || chair.m_attachPoint == null) return false;
            ZNetView view = chair.GetComponentInParent<ZNetView>();
            // The chair must sit under a networked object with a real ZDO id, because that id is
            // handed to the traversal physics.
            if (view == null || !view.IsValid() || view.GetZDO().m_uid.IsNone()) return false;
            RaycastHit supportHit;
            if (!NpcSafePlacement.TrySupport(approach, 0.20f, 0.40f, m_character, out supportHit, out reason)) return false;
            // The last argument records whether the ground found under the approach point belongs
            // to a built Piece.
            NpcExitTraversal traversal = new NpcExitTraversal(new NpcExitTraversalPhysics(
                m_character, transform, view.GetZDO().m_uid, supportHit.collider.GetComponentInParent<Piece>() != null));
            return traversal.TryValidate(NpcSeatingProtocol.GetAttachPosition(chair), approach, out reason);
        }

        /// <summary>
        /// Reports where this NPC currently claims seat space. Seated or exit-recovering NPCs
        /// report their own position. Pose or bath state stored in the ZDO also counts, and so,
        /// when includeApproaches is set, does a still-valid lease held while reserving or walking
        /// to a chair, which reports the chair's attach position instead.
        /// </summary>
        internal bool TryGetSeatSpace(out Vector3 point, bool includeApproaches)
        {
            point = transform.position;
            if (_isSeated || IsRecoveringExit)
                return true;
            if (_npc != null && _npc.View != null && _npc.View.IsValid())
            {
                ZDO zdo = _npc.View.GetZDO();
                // The networked values keep a seat animation or a pending pose or bath exit
                // counting even when the local seated flags are clear; the current position is
                // used as the default attach point.
                if (!string.IsNullOrEmpty(zdo.GetString(SeatAnimationKey, string.Empty))
                    || (zdo.GetBool(PoseExitPending, false) && BathExitNear(zdo.GetVec3(PoseAttachPoint, point), point))
                    || (zdo.GetBool(BathExitPending, false) && BathExitNear(zdo.GetVec3(BathAttachPoint, point), point)))
                    return true;
            }
            if (!includeApproaches || _seatTarget == null || _seatTarget.Chair == null
                || (_state != ResidentState.ReservingSeat && _state != ResidentState.MovingToSeat)
                || _npc == null || !NpcSeatingProtocol.HasValidLease(_seatTarget.Chair, _seatLeaseToken, _npc.UniqueId))
                return false;
            point = NpcSeatingProtocol.GetAttachPosition(_seatTarget.Chair);
            return true;
        }

        private bool CoveredWorkCounter()
        {
            // The roof test is cached and runs at most every 2 seconds, but it reruns at once if
            // the work position has moved since the last test.
            if (Time.time >= _nextCounterRoofCheck || _counterRoofPoint != _npc.WorkPosition)
            {
                _counterRoofPoint = _npc.WorkPosition;
                _counterRoofCovered = NpcShelter.Covered(_counterRoofPoint);
                _nextCounterRoofCheck = Time.time + 2f;
            }
            return _counterRoofCovered;
        }

        /// <summary>
        /// Picks the area in priority order: the social schedule's spot during social time, then
        /// the workplace when WorkAuthority holds, otherwise home.
        /// </summary>
        private void RoutineArea(out Vector3 center, out float radius)
        {
            NpcSocialSchedule social = NpcSocialSchedule.IsSocialTime(_npc) ? NpcSocialSchedule.Read(_npc) : null;
            if (social != null)
            {
                center = social.Position;
                radius = social.Radius;
                return;
            }
            if (WorkAuthority())
            {
                center = _npc.WorkPosition;
                radius = _npc.WorkRadius;
                return;
            }
            center = _npc.HomePosition;
            radius = _npc.HomeRadius;
        }

        private bool HasWeatherWorkCommitment()
        {
            return _workActivity != null || HasHomeServing || _homeCookingDisplay
                || _homeKitchenPose || _refuelTask != null;
        }

        /// <summary>
        /// A wider set than HasWeatherWorkCommitment. It adds service, reactions, water recovery,
        /// bed rest, food states and a nearby customer, any of which keeps weather and rest logic
        /// from taking over.
        /// </summary>
        private bool WeatherCommitment
        {
            get
            {
                return HasWeatherWorkCommitment() || _harlotService
                    || _worldReactionActive || IsRecoveringFromWater || IsRestingInBed
                    || _state == ResidentState.ReservingFood || _state == ResidentState.ConsumingFood
                    || _state == ResidentState.Eating
                    || WorkCustomerNearby();
            }
        }

        /// <summary>
        /// A single 180-second cooldown covers every shelter remark, so rain-break lines and "The
        /// rain has passed." never follow each other quickly.
        /// </summary>
        private void ShelterRemark(string line)
        {
            if (Time.time < _nextShelterRemark) return;
            _nextShelterRemark = Time.time + 180f;
            _npc.Say(line, 6f, -1, false);
        }

        /// <summary>
        /// A Tavernkeeper with work authority never takes a routine seat, and an existing routine
        /// rest is broken off unless the seat is kept for player dialogue.
        /// </summary>
        private bool MustStandDuringWork()
        {
            return _npc != null && _npc.Profession == NpcProfession.Tavernkeeper && WorkAuthority();
        }

        private bool HasSettledConversationSeat()
        {
            return _isSeated && _state == ResidentState.Sitting && _seatTarget != null
                && _npc != null
                && (_npc.Profession == NpcProfession.Patron || NpcSocialSchedule.IsSocialTime(_npc))
                && !NpcWorkTerritory.IsBathSeat(_seatTarget.Chair)
                && !NpcBarberSeats.IsSeat(_seatTarget.Chair)
                && CanContinueSeat(true, true);
        }

        private bool KeepInteractionSeat()
        {
            return _npc != null && _isSeated && _state == ResidentState.Sitting && _seatTarget != null
                && !NpcDutySchedule.SleepDue(_npc)
                && NpcProfessionProtocol.CanKeepSeatForPlayerDialogue(_npc)
                && !NpcWorkTerritory.IsBathSeat(_seatTarget.Chair)
                && !NpcBarberSeats.IsSeat(_seatTarget.Chair)
                && CanContinueSeat(true, true);
        }

        internal bool IsSeatedUnderRoof
        {
            get { return _isSeated && _seatTarget != null && _seatTarget.Chair != null
                && NpcShelter.SeatCovered(_seatTarget.Chair, true); }
        }

        /// <summary>
        /// coveredOnly reaches TryChooseSeat only through the _requireCoveredSeat field. The
        /// finally block restores the route flag and clears the cover flag on every exit path.
        /// _routineRest becomes true only if the reservation actually produced a seat activity.
        /// </summary>
        private bool TryRoutineSeat(bool coveredOnly)
        {
            if (MustStandDuringWork()) return false;
            Vector3 center; float radius;
            RoutineArea(out center, out radius);
            NpcSeatTarget target; string failure;
            bool previousRouteCheck = _checkingWorkRoute;
            _checkingWorkRoute = WorkAuthority() || NpcSocialSchedule.IsSocialTime(_npc);
            _requireCoveredSeat = coveredOnly;
            try
            {
                if (!TryChooseSeat(out target, out failure, null, center, radius, false)) return false;
                BeginSeatReservation(target);
                _routineRest = IsSeatActivity;
                return _routineRest;
            }
            finally { _checkingWorkRoute = previousRouteCheck; _requireCoveredSeat = false; }
        }

        private void UpdateRestSeat(float dt)
        {
            if (_state == ResidentState.ReservingSeat) UpdateReservingSeat(dt);
            else if (_state == ResidentState.MovingToSeat) UpdateMovingToSeat(dt);
            else if (_state == ResidentState.Sitting)
            {
                // Keeps _sitTimer at no less than 10 seconds on every tick of a routine rest, so
                // the end of the rest is decided by these handlers' deadlines.
                _sitTimer = Mathf.Max(_sitTimer, 10f);
                UpdateSitting(dt);
            }
        }

        private void BeginRoutineRestAfterSitting()
        {
            // Fishermen and rain-shelter seats get no timed rest here. Harlot and Skald get
            // _restUntil 0, which TickRoutineRest treats as no timeout. Others rest 25 to 45
            // seconds, and the first 8 seconds are a settle window with no activity checks.
            if (!_routineRest || _rainShelter || _npc.Profession == NpcProfession.Fisherman) return;
            _restUntil = _npc.Profession == NpcProfession.Harlot || _npc.Profession == NpcProfession.Skald
                ? 0f : Time.time + UnityEngine.Random.Range(25f, 45f);
            _restSettledUntil = Time.time + 8f;
        }

        private void EndRoutineRest()
        {
            // The cooldown is applied only when a routine rest actually ended seated. Mathf.Max
            // keeps any longer cooldown already pending, and Harlot uses 10 to 20 seconds against
            // 90 to 150 for others.
            if (_routineRest && _isSeated)
                _nextRoutineSeat = Mathf.Max(_nextRoutineSeat, Time.time + (_npc != null && _npc.Profession == NpcProfession.Harlot
                    ? UnityEngine.Random.Range(10f, 20f) : UnityEngine.Random.Range(90f, 150f)));
            _restUntil = _restSettledUntil = 0f;
        }

        /// <summary>
        /// The order of checks matters. Commitments and the Tavernkeeper standing rule come first,
        /// then losing work authority or a customer arriving. After that come the fishing-wind or
        /// timeout exits, the settle window and the periodic activity check. For example, with
        /// _restUntil at T+30, the first tick at or after T+30 calls EnterIdle and returns false.
        /// </summary>
        private bool TickRoutineRest(float dt)
        {
            if (HasWeatherWorkCommitment())
            {
                return false;
            }
            if (_routineRest && MustStandDuringWork() && !NpcProfessionProtocol.CanKeepSeatForPlayerDialogue(_npc))
            {
                EnterIdle();
                return false;
            }
            if (HasWorkSocial) return false;
            if (!_routineRest || _rainShelter) return false;
            if (!WorkAuthority() || WorkCustomerNearby())
            {
                // A customer nearby ends the rest unless the seat is one the NPC may keep for
                // dialogue, in which case it stays seated and is driven here.
                if (WorkCustomerNearby() && KeepInteractionSeat()) { UpdateSitting(dt); return true; }
                EnterIdle();
                return false;
            }
            if (WeatherCommitment) return false;
            bool fisher = _npc.Profession == NpcProfession.Fisherman;
            // The wind intensity is passed as NaN when there is no environment manager.
            float fishingWind = EnvMan.instance == null ? float.NaN : EnvMan.instance.GetWindIntensity();
            if ((fisher && FishingWindReady(fishingWind)) || (!fisher && _restUntil > 0f && Time.time >= _restUntil))
            {
                EnterIdle();
                return false;
            }
            if (!_isSeated) { UpdateRestSeat(dt); return true; }
            // During the 8-second settle window non-fishers only keep sitting; fishers skip the
            // window.
            if (!fisher && _isSeated && Time.time < _restSettledUntil) { UpdateRestSeat(dt); return true; }
            if (_isSeated && (HarlotConversationTime() || _npc.Profession == NpcProfession.Skald)
                && TryBeginWorkSocial()) return true;
            if (Time.time >= _nextRestCheck)
            {
                // Every 5 to 8 seconds a fisherman tries a weather errand and anyone else tries a
                // work activity; either one, once started, takes the tick.
                _nextRestCheck = Time.time + UnityEngine.Random.Range(5f, 8f);
                if (fisher ? TryFishingWeatherErrand(fishingWind)
                    : TryBeginWorkActivity(false)) return true;
            }
            UpdateRestSeat(dt);
            return true;
        }

        private bool TryWorkRest()
        {
            if (MustStandDuringWork()) return false;
            // A Blacksmith must stay idle 60 seconds in a row before resting; _smithIdleSince is
            // reset to -1 only when a seat is found.
            if (_npc.Profession == NpcProfession.Blacksmith)
            {
                if (_smithIdleSince < 0f) _smithIdleSince = Time.time;
                if (Time.time - _smithIdleSince < 60f) return false;
            }
            if (Time.time < _nextRoutineSeat || !WorkAuthority() || WeatherCommitment
                || HasWorkRoutePlans || _workRouteDeferred || _workActivity != null || Social.Workplace
                || (RequiresCounterDwell() && _counterDwellRemaining > 0f)) return false;
            // The 10 to 20 second cooldown is set before searching, so a failed search waits too;
            // a refused scan slot overwrites it with a 0.3-second retry.
            _nextRoutineSeat = Time.time + UnityEngine.Random.Range(10f, 20f);
            if (!NpcBackgroundScans.TryAcquire()) { _nextRoutineSeat = Time.time + 0.3f; return false; }
            if (!TryRoutineSeat(false)) return false;
            _smithIdleSince = -1f;
            _restUntil = 0f;
            return true;
        }

        /// <summary>
        /// Has two phases. While _rainShelter is set it keeps the sheltering NPC seated, resting,
        /// walking to cover or retrying a covered seat. Otherwise, while it rains, it looks in
        /// order for a covered seat already held, a new covered seat, or a covered standing point
        /// reached on foot.
        /// </summary>
        private bool TickRainShelter(float dt)
        {
            if (HasWeatherWorkCommitment())
            {
                return false;
            }
            if (_routineRest && MustStandDuringWork() && !NpcProfessionProtocol.CanKeepSeatForPlayerDialogue(_npc))
            {
                EnterIdle();
                return false;
            }
            if (HasWorkSocial) return false;
            // A counter worker whose counter is under a roof stays at work in the rain, and any
            // shelter break already running is ended.
            if (WorkAuthority() && RequiresCounterDwell() && !WeatherCommitment && !NpcSocialSchedule.IsSocialTime(_npc)
                && (NpcShelter.Raining || _rainShelter)
                && CoveredWorkCounter())
            {
                if (_rainShelter) EnterIdle();
                return false;
            }
            bool socialTime = NpcSocialSchedule.IsSocialTime(_npc);
            // Ends shelter when social time starts or stops, or when the schedule settings object
            // is replaced; ReferenceEquals compares identity, so a new object counts as a change
            // even with equal values.
            if (!WeatherCommitment && (_socialDuty != socialTime
                || (socialTime && !ReferenceEquals(_socialDutySettings, NpcSocialSchedule.Read(_npc)))))
            {
                EnterIdle();
                return false;
            }
            if (_rainShelter && WorkCustomerNearby())
            {
                if (KeepInteractionSeat()) { UpdateSitting(dt); return true; }
                EnterIdle();
                return false;
            }
            if (!_npc.AutonomousEnabled || WeatherCommitment) return false;
            Vector3 center; float radius;
            RoutineArea(out center, out radius);
            // A shelter belongs to the area it was started in, so a changed area or a due sleep
            // drops it.
            if (_rainShelter && (center != _shelterCenter || radius != _shelterRadius || NpcDutySchedule.SleepDue(_npc)))
            {
                _rainShelter = _shelterWalking = false;
                EnterIdle();
                return false;
            }
            if (Time.time >= _nextRainCheck)
            {
                // Rain is polled every 1 to 2 seconds rather than every tick.
                _nextRainCheck = Time.time + UnityEngine.Random.Range(1f, 2f);
                if (!NpcShelter.Raining)
                {
                    if (_rainShelter)
                    {
                        _rainShelter = _shelterWalking = false;
                        if (_isSeated && _seatTarget != null && CanContinueSeat(true, true))
                        {
                            // Once the rain stops, a kept seat becomes routine rest only for a
                            // non-Patron with work authority outside social time; otherwise the
                            // timed rest is skipped and the NPC just stays seated.
                            _routineRest = !socialTime && _npc.Profession != NpcProfession.Patron && WorkAuthority();
                            BeginRoutineRestAfterSitting();
                        }
                        else EnterIdle();
                        ShelterRemark("The rain has passed.");
                    }
                    return false;
                }
                // A shelter that no longer keeps the NPC dry, with neither the standing spot nor
                // the seat covered, is dropped and a new search is allowed at once.
                if (_rainShelter && !_shelterWalking && !NpcShelter.Covered(transform.position)
                    && (!_isSeated || _seatTarget == null || !NpcShelter.SeatCovered(_seatTarget.Chair, true)))
                {
                    _rainShelter = false;
                    EnterIdle();
                    _nextShelterSearch = Time.time;
                }
            }
            if (_rainShelter)
            {
                // Patrons, social-time sitters and non-routine shelter seats simply keep sitting;
                // clearing _routineRest prevents routine-rest timing from ending the seat.
                if (_isSeated && (!_routineRest || _npc.Profession == NpcProfession.Patron || NpcSocialSchedule.IsSocialTime(_npc)))
                {
                    _routineRest = false;
                    UpdateSitting(dt);
                    return true;
                }
                if (_routineRest)
                {
                    if (_isSeated && Time.time >= _nextRestCheck && WorkAuthority())
                    {
                        _nextRestCheck = Time.time + UnityEngine.Random.Range(5f, 8f);
                        if (TryBeginWorkActivity(false)) return true;
                    }
                    UpdateRestSeat(dt);
                    // If UpdateRestSeat dropped the routine rest, for example a lost seat, the
                    // next shelter search may run immediately.
                    if (!_routineRest) _nextShelterSearch = Time.time;
                    return true;
                }
                if (_shelterWalking)
                {
                    // The walk fails if another state took over or the timeout passed, and the
                    // search then waits 10 seconds.
                    if (_state != ResidentState.MovingToPointOfInterest || Time.time >= _shelterUntil)
                    {
                        _rainShelter = _shelterWalking = false;
                        EnterIdle();
                        _nextShelterSearch = Time.time + 10f;
                        return true;
                    }
                    // On arrival within 0.3 units the NPC becomes a "shelter" point of interest
                    // and stops moving.
                    if (MoveWalking(dt, _shelterPoint, 0.3f))
                    {
                        _shelterWalking = false;
                        _hasDestination = false;
                        _state = ResidentState.AtPointOfInterest;
                        _pointOfInterestType = "shelter";
                        StopWalking();
                    }
                    return true;
                }
                if (Time.time >= _nextRestCheck && WorkAuthority())
                {
                    _nextRestCheck = Time.time + UnityEngine.Random.Range(5f, 8f);
                    if (TryBeginWorkActivity(false)) { _rainShelter = false; return true; }
                }
                if (Time.time >= _nextShelterSearch)
                {
                    // While waiting under cover without a seat, a covered seat is retried every
                    // CasualSitMinSeconds; a social-duty NPC may instead begin a work social, and
                    // then false is returned.
                    _nextShelterSearch = Time.time + CasualSitMinSeconds;
                    if (NpcBackgroundScans.TryAcquire() && TryRoutineSeat(true)) return true;
                    if (_socialDuty && TryBeginWorkSocial()) return false;
                }
                StopWalking();
                return true;
            }
            if (!NpcShelter.Raining || NpcDutySchedule.SleepDue(_npc) || Time.time < _nextShelterSearch) return false;
            _nextShelterSearch = Time.time + UnityEngine.Random.Range(3f, 5f);
            // An NPC already on a covered seat inside the area turns that seat into a rain break;
            // _routineRest stays false when the seat is a settled conversation seat, so it is not
            // timed out as a rest.
            if (!MustStandDuringWork() && IsSeatActivity && _seatTarget != null
                && !NpcWorkTerritory.IsBathSeat(_seatTarget.Chair)
                && !NpcBarberSeats.IsSeat(_seatTarget.Chair)
                && Utils.DistanceXZ(NpcSeatingProtocol.GetAttachPosition(_seatTarget.Chair), center) <= radius
                && NpcShelter.SeatCovered(_seatTarget.Chair, true))
            {
                _routineRest = !HasSettledConversationSeat();
                BeginRainBreak(center, radius);
                return true;
            }
            // A seat activity whose NPC is already standing under cover stays as it is.
            if (IsSeatActivity && _seatTarget != null && NpcShelter.Covered(transform.position)) return false;
            if (!NpcBackgroundScans.TryAcquire()) { _nextShelterSearch = Time.time + UnityEngine.Random.Range(0.1f, 0.3f); return false; }
            if (TryRoutineSeat(true))
            {
                BeginRainBreak(center, radius);
                return true;
            }
            Vector3 point;
            // The current position is used when it is already covered and inside the area;
            // otherwise a covered floor is searched.
            if (Utils.DistanceXZ(transform.position, center) <= radius && NpcShelter.Covered(transform.position)) point = transform.position;
            else if (!TryStandingShelter(center, radius, out point)) return false;
            EnterIdle();
            // Once the idle state is entered, the start may be deferred; true is returned without
            // marking a rain break.
            if (DeferResidentActivityStart()) return true;
            BeginRainBreak(center, radius);
            _shelterPoint = point;
            if (Vector3.Distance(point, transform.position) > 0.4f)
            {
                // The walk timeout is distance / 0.5 + 20 seconds, clamped to 30..600. For
                // example, 10 units gives 40 s, 2 units gives 24 which is raised to 30, and 400
                // units gives 820 which is capped at 600.
                float timeout = Mathf.Clamp(Vector3.Distance(point, transform.position) / 0.5f
                    + 20f,
                    30f, 600f);
                EnterMovementState(ResidentState.MovingToPointOfInterest, point, timeout);
                _shelterWalking = true;
                _shelterUntil = Time.time + timeout;
            }
            return true;
        }

        private void BeginRainBreak(Vector3 center, float radius)
        {
            _rainShelter = true; _shelterWalking = false; _shelterCenter = center; _shelterRadius = radius;
            ShelterRemark(NpcWeatherPolicy.RainBreakLine(NpcShelter.Covered(transform.position) || IsSeatedUnderRoof));
        }

        /// <summary>
        /// Looks for a covered standing point on floor pieces inside the area. The piece list is
        /// cached for 30 seconds per center and radius. Each call visits at most 16 pieces in
        /// round-robin order starting at a saved cursor. Only the first two floors that pass the
        /// cheap checks get the costlier approach validation.
        /// </summary>
        private bool TryStandingShelter(Vector3 center, float radius, out Vector3 point)
        {
            point = Vector3.zero;
            List<Piece> pieces = _shelterPieces;
            if (Time.time >= _shelterPiecesUntil || center != _shelterPiecesCenter || radius != _shelterPiecesRadius)
            {
                pieces.Clear();
                Piece.GetAllPiecesInRadius(center, radius, pieces);
                _shelterPiecesUntil = Time.time + 30f;
                _shelterPiecesCenter = center;
                _shelterPiecesRadius = radius;
            }
            // The cursor wraps by modulo. For example, with 40 pieces and a cursor of 35, the
            // visit order is 35..39 then 0..10.
            int firstPiece = pieces.Count == 0 ? 0 : _shelterPieceCursor % pieces.Count, supports = 0;
            bool previousRouteCheck = _checkingWorkRoute;
            _checkingWorkRoute = WorkAuthority() || NpcSocialSchedule.IsSocialTime(_npc);
            try
            {
            for (int i = 0; i < Mathf.Min(16, pieces.Count); i++)
            {
                int index = (firstPiece + i) % pieces.Count;
                _shelterPieceCursor = index + 1;
                Piece piece = pieces[index];
                // Only pieces whose name contains "floor", case-insensitively, are considered.
                if (piece == null || !piece.name.ToLowerInvariant().Contains("floor")) continue;
                Vector3 ground;
                // A floor is rejected if no standing ground is found, the ground is uncovered, it
                // lies outside the area horizontally or more than 12 units off vertically, or it
                // is protected fuel-supply ground.
                if (!NpcSafePlacement.TryFloor(piece.transform.position + Vector3.up * 0.5f, 1f, out ground, true, m_character) || !NpcShelter.Covered(ground)
                    || Utils.DistanceXZ(ground, center) > radius || Mathf.Abs(ground.y - center.y) > 12f
                    || NpcFuelSupply.IsProtected(ground))
                    continue;
                // Counting before validation caps the costly approach checks at two per call, even
                // if both fail.
                if (++supports > 2) break;
                Vector3 approach; float requiredDistance; string failure;
                // The approach must itself lie inside the area and under cover; the NPC's work
                // territory bounds the approach search.
                if (TryValidateApproach(ground, NpcWorkTerritory.Center(_npc), NpcWorkTerritory.Radius(_npc), null, null, out approach, out requiredDistance, out failure)
                    && Utils.DistanceXZ(approach, center) <= radius && NpcShelter.Covered(approach))
                {
                    point = approach; return true;
                }
            }
            }
            finally { _checkingWorkRoute = previousRouteCheck; }
            return false;
        }

        /// <summary>
        /// Counts as active while a performance is running or the 100-second preparation window has
        /// not yet expired.
        /// </summary>
        internal bool HasSkaldActivity { get { return _skaldPerformance || Time.time < _skaldPreparingUntil; } }

        /// <summary>
        /// reason keeps "ready" on success; callers check for that value to tell whether a later
        /// failure came from somewhere else.
        /// </summary>
        private bool SkaldAuthority(out string reason)
        {
            reason = "ready";
            if (_npc == null || _npc.Profession != NpcProfession.Skald || !_npc.AutonomousEnabled || !NpcRelationships.Authority(_npc))
            {
                reason = "the Skald is unavailable";
                return false;
            }
            if (!_npc.HasWorkplace)
            {
                reason = "the Skald needs an assigned performance place";
                return false;
            }
            if (_worldReactionActive || IsDangerEventAt(transform.position) || m_character == null
                || m_character.IsDead() || m_character.IsSwimming() || IsRestingInBed
                || ShouldWaitForScheduledSleep())
            {
                reason = "the Skald cannot perform safely just now";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Wider than SkaldCommittedActivity: it also counts work socials, social targets and
        /// conversation invites, which block starting or holding a performance but not accepting
        /// one.
        /// </summary>
        private bool SkaldOtherCommitment
        {
            get
            {
                return HasWorkActivity || HasHomeServing || HasWorkSocial || Social.Target != null
                    || ConversationInviter != null || _harlotService || _state == ResidentState.ReservingFood
                    || _state == ResidentState.ConsumingFood || _state == ResidentState.Eating;
            }
        }

        private bool SkaldCommittedActivity
        {
            get
            {
                return HasWorkActivity || HasHomeServing || _harlotService || _state == ResidentState.ReservingFood
                    || _state == ResidentState.ConsumingFood || _state == ResidentState.Eating;
            }
        }

        internal bool CanAcceptSkaldPerformance(out string reason)
        {
            if (!SkaldAuthority(out reason) || !CanAdmitResidentActivity(out reason)) return false;
            if (HasSkaldActivity || SkaldCommittedActivity) { reason = "finishing another committed activity"; return false; }
            // Acceptance needs 190 of the requested time units before sleep, while
            // CanStartSkaldPerformance later needs 100.
            if (!NpcSkaldAdmission.HasRequestedTime(_npc, 190d))
            {
                reason = "there is not enough time before sleep for preparation and a complete performance";
                return false;
            }
            return true;
        }

        internal bool BeginSkaldPreparation(out string reason)
        {
            if (!CanAcceptSkaldPerformance(out reason)) return false;
            // The flag makes CancelSkaldPerformance return early, so this idle transition does not
            // cancel the performance being set up.
            _skaldInternalTransition = true;
            try { EnterIdle(); }
            finally { _skaldInternalTransition = false; }
            // Authority and commitments are checked again because entering idle may have changed
            // them; if reason is still "ready", authority passed and another commitment took over.
            if (!SkaldAuthority(out reason) || SkaldOtherCommitment) { if (reason == "ready") reason = "another committed activity took control"; return false; }
            // The stage is snapshotted here; every later step compares it with the live workplace
            // and aborts if it moved, turned or changed radius.
            _skaldStage = _npc.WorkPosition;
            _skaldForward = _npc.WorkForward;
            _skaldStageRadius = _npc.WorkRadius;
            _skaldPreparingUntil = Time.time + 100f;
            _nextSkaldPreparationRoute = 0f;
            return true;
        }

        internal bool PrepareSkaldPerformance(out string reason)
        {
            // Requires an open preparation window; an expired window or a changed workplace
            // releases the preparation entirely.
            if (!SkaldAuthority(out reason) || _skaldPerformance || SkaldOtherCommitment || _skaldPreparingUntil <= 0f) { if (reason == "ready") reason = "finishing another activity"; return false; }
            if (Time.time >= _skaldPreparingUntil || _npc.WorkPosition != _skaldStage
                || _npc.WorkRadius != _skaldStageRadius || _npc.WorkForward != _skaldForward)
            {
                ReleaseSkaldPreparation();
                reason = "the performance preparation expired or the workplace changed";
                return false;
            }
            if (!CanAdmitResidentActivity(out reason)) return false;
            // The Skald must stand within 0.6 units of the stage and not be seated before the
            // start checks run.
            if (Vector3.Distance(transform.position, _skaldStage) > 0.6f || IsSeatActivity) { reason = "walking to the performance place"; return false; }
            return CanStartSkaldPerformance(out reason);
        }

        internal bool CanStartSkaldPerformance(out string reason)
        {
            if (!SkaldAuthority(out reason) || !CanAdmitResidentActivity(out reason)) return false;
            if (!NpcSkaldAdmission.HasRequestedTime(_npc, 100d))
            {
                reason = "there is not enough time before sleep for a complete performance";
                return false;
            }
            // Repeats the stage and timing checks so a start requested directly still needs an
            // unexpired preparation window and an NPC standing on the stage.
            if (SkaldOtherCommitment || _npc.IsSpeechActive || IsSeatActivity || _skaldPerformance
                || Time.time >= _skaldPreparingUntil
                || Vector3.Distance(transform.position, _skaldStage) > 0.6f
                || _npc.WorkPosition != _skaldStage || _npc.WorkRadius != _skaldStageRadius || _npc.WorkForward != _skaldForward)
            { reason = "the Skald is not ready at the performance place"; return false; }
            return true;
        }

        internal bool BeginSkaldPerformance(out string reason)
        {
            if (!CanStartSkaldPerformance(out reason)) return false;
            _skaldInternalTransition = true;
            try { EnterIdle(); }
            finally { _skaldInternalTransition = false; }
            // Entering idle can seat or block the NPC, so admission is checked again before the
            // performance flag is set.
            if (!CanAdmitResidentActivity(out reason) || IsSeatActivity) return false;
            // Clearing the preparation deadline while setting _skaldPerformance keeps
            // HasSkaldActivity true without relying on the window.
            _skaldPreparingUntil = 0f;
            _skaldPerformance = true;
            StopWalking();
            LookTowards(_skaldForward);
            return true;
        }

        /// <summary>
        /// Called each tick during a performance. It allows 0.8 units of drift, more than the 0.6
        /// needed to start, and holds the NPC still facing the stage direction.
        /// </summary>
        internal bool HoldSkaldPerformance(out string reason)
        {
            if (!_skaldPerformance || !SkaldAuthority(out reason) || !CanAdmitResidentActivity(out reason))
            {
                reason = "the performance was interrupted";
                return false;
            }
            if (SkaldOtherCommitment || IsSeatActivity
                || Vector3.Distance(transform.position, _skaldStage) > 0.8f
                || _npc.WorkPosition != _skaldStage || _npc.WorkRadius != _skaldStageRadius
                || _npc.WorkForward != _skaldForward)
            { reason = "the performance place changed or the Skald was displaced"; return false; }
            StopWalking();
            LookTowards(_skaldForward);
            reason = "performing";
            return true;
        }

        internal void ReleaseSkaldPreparation()
        {
            // Release and finish share one path, so an abandoned preparation also clears state and
            // returns the NPC to idle.
            FinishSkaldPerformance();
        }

        internal void FinishSkaldPerformance()
        {
            // Enters idle only if something was actually active, so repeated calls are harmless
            // no-ops.
            bool wasActive = _skaldPerformance || _skaldPreparingUntil > 0f;
            _skaldPerformance = false;
            _skaldPreparingUntil = 0f;
            if (!wasActive) return;
            _skaldInternalTransition = true;
            try { EnterIdle(); }
            finally { _skaldInternalTransition = false; }
        }

        private void CancelSkaldPerformance()
        {
            // Skips the Skald's own transitions and inactive states; otherwise it clears local
            // state and notifies NpcSkaldProtocol with a cancellation reason.
            if (_skaldInternalTransition || (!_skaldPerformance && _skaldPreparingUntil <= 0f)) return;
            _skaldPerformance = false;
            _skaldPreparingUntil = 0f;
            NpcSkaldProtocol.Cancel(_npc, "the resident's activity changed");
        }

        /// <summary>
        /// During preparation, while still walking to the "work" point with an unchanged stage, a
        /// failed approach resets to idle and retries after 0.5 seconds with the navigation cache
        /// invalidated.
        /// </summary>
        private bool TryRetrySkaldApproach(string reason)
        {
            string failure;
            if (_skaldPerformance || Time.time >= _skaldPreparingUntil
                || _state != ResidentState.MovingToPointOfInterest || _pointOfInterestType != "work"
                || !SkaldAuthority(out failure) || _npc.WorkPosition != _skaldStage
                || _npc.WorkRadius != _skaldStageRadius || _npc.WorkForward != _skaldForward)
                return false;
            _skaldInternalTransition = true;
            try { EnterIdle(); }
            finally { _skaldInternalTransition = false; }
            _nextSkaldPreparationRoute = Time.time + 0.5f;
            NpcNavigationCache.Invalidate(this, Time.time);
            // The failure is recorded with a "performance approach: " prefix so it can be told
            // apart from other activity failures.
            _lastActivityFailure = "performance approach: " + reason;
            return true;
        }
    }
}
