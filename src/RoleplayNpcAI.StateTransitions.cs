/*
 * Moves a resident NPC between its idle and movement states and provides the helpers around those
 * moves: stopping locomotion, sampling walking progress to detect stalls, logging state changes
 * and picking random durations. EnterIdle shuts down every running activity and then starts a
 * timed wait. It returns early, leaving the current state untouched, if a work activity survives
 * CancelWorkActivity. EnterMovementState sets a destination and a timeout, then reseeds the
 * progress guard, which UpdateProgressGuard samples every half second while walking. The file also
 * declares the class's per-resident fields and the host adapters that plug the AI into the work
 * and social activity interfaces.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI : BaseAI
    {
        /// <summary>
        /// Resets routes, detours, shelter and traffic flags, and cancels skald, fishing, work,
        /// refuelling, conversation, eating, seating, sleeping and point-of-interest animation
        /// before choosing an idle wait.
        /// </summary>
        private void EnterIdle()
        {
            _socialWalkRoute = null;
            _sleepRetryHome.Running = false;
            _scheduledSleepAttempt = false;
            CancelSkaldPerformance();
            // Read before any of the cancel calls below, so the value reflects whether the
            // resident was seated on entry.
            bool residentRecoveringFromPose = _isSeated;
            _trafficDetour = false;
            _rainShelter = _shelterWalking = false;
            // Also read before CancelConversation, so a resident leaving a conversation or
            // workplace social gets the short 1 to 3 second wait applied further down.
            bool residentStillInConversation = Social.Workplace || _state == ResidentState.Conversing || _state == ResidentState.MovingToConversation;
            CancelFishing();
            _trafficSince = -1.0f;
            _hasTrafficStep = false;
            CancelWorkActivity();
            // A work activity that survives cancellation wins. The method stops here without
            // changing the state or timer, without stopping the walk and without logging.
            if(_workActivity != null)
            {
                return;
            }
            CancelRefuelling();
            ResidentState previous = _state;
            CancelConversation();
            CancelEatingActivity(true);
            CancelSeatingActivity(true);
            CancelSleepingActivity(true);
            StopPointOfInterestAnimation();
            _state = ResidentState.Idle;
            _pointOfInterestType = null;
            _hasDestination = false;
            // With no Settings loaded the wait is a fixed 3 seconds. Otherwise it is a random
            // value in the configured idle range, and RandomDuration applies the defaults and the
            // 0.25 second floor.
            _stateTimer = RoleplayNPCPlugin.Settings == null ? 3.0f : RandomDuration(RoleplayNPCPlugin.Settings.IdleMinSeconds.Value, RoleplayNPCPlugin.Settings.IdleMaxSeconds.Value, DefaultIdleMinSeconds, DefaultIdleMaxSeconds);
            if(residentStillInConversation)
            {
                _stateTimer = UnityEngine.Random.Range(1.0f, 3.0f);
            }
            // Applied last, so it overrides the conversation timer as well. A resident leaving a
            // seat idles for zero seconds, except while IsRecoveringExit is still true.
            if(residentRecoveringFromPose && !IsRecoveringExit)
            {
                _stateTimer = 0.0f;
            }

            StopWalking();
            LogTransition(previous, _state);
        }

        /// <summary>
        /// Switches to a movement state aimed at the destination, with a timeout. Unlike EnterIdle
        /// it leaves eating, seating, sleeping and conversation alone and only clears routing and
        /// traffic bookkeeping.
        /// </summary>
        private void EnterMovementState(ResidentState state, Vector3 destination, float duration)
        {
            _socialWalkRoute = null;
            _trafficDetour = false;
            StopSocialGesture();
            CancelFishing();
            _trafficSince = -1.0f;
            _hasTrafficStep = false;
            // Refuelling is kept when the move itself is a leg of a refuelling trip, to the fuel
            // store or to the fireplace. Cancelling it there would abort the trip this move is
            // serving.
            if(state != ResidentState.MovingToFuelStore && state != ResidentState.MovingToFireplace)
            {
                CancelRefuelling();
            }
            ResidentState previous = _state;
            _state = state;
            _destination = destination;
            _hasDestination = true;
            // The duration goes through ClampFinite with a lower bound of 1 and a fallback of 1,
            // so the state timer starts no lower than one second.
            _stateTimer = NpcPersistence.ClampFinite(duration, 1.0f, float.MaxValue, 1.0f);
            _verticalRouteKickActive = false;
            _doorAttempts = 0;
            // Must run after _hasDestination and _destination are set, because ResetProgressGuard
            // reads both to seed the starting distance. Calling it earlier would seed a stale
            // distance or float.MaxValue.
            ResetProgressGuard();
            LogTransition(previous, _state);
        }

        /// <summary>
        /// Halts movement, clears both the run and walk flags when a character exists, and records
        /// "Stopped" as the locomotion label.
        /// </summary>
        private void StopWalking()
        {
            StopMoving();
            if(m_character != null)
            {
                m_character.SetRun(false);
                m_character.SetWalk(false);
            }
            _locomotionMode = "Stopped";
        }

        /// <summary>
        /// Accumulates dt and takes a sample only every 0.5 seconds. It returns true once the
        /// resident has moved less than 0.12 m horizontally per sample for a combined 3 seconds.
        /// For example, six samples of 0.05 m each add up 0.5 seconds apiece to reach 3.0, and the
        /// method returns true. Any sample of 0.12 m or more resets the count. _noApproachSeconds
        /// is tracked alongside but does not affect the return value.
        /// </summary>
        private bool UpdateProgressGuard(float dt, float destinationDistance)
        {
            _progressSampleTimer += dt;
            if(_progressSampleTimer < 0.5f)
            {
                return false;
            }

            // Uses the time actually accumulated rather than a fixed 0.5, because frame steps
            // overshoot. Two frames of 0.3 seconds add 0.6 to the stall counters.
            float sampleSeconds = _progressSampleTimer;
            _progressSampleTimer = 0.0f;
            float latestMovement = Utils.DistanceXZ(transform.position, _progressSamplePosition);
            _progressSamplePosition = transform.position;
            if(latestMovement < 0.12f)
            {
                _stalledSeconds += sampleSeconds;
            }
            else
            {
                _stalledSeconds = 0.0f;
            }

            // The distance must shrink by more than 0.05 m between samples to count as
            // approaching. Going from 10.00 to 9.97 is not below 9.95, so _noApproachSeconds still
            // grows.
            if(destinationDistance < _lastProgressDistance - 0.05f)
            {
                _noApproachSeconds = 0.0f;
            }
            else
            {
                _noApproachSeconds += sampleSeconds;
            }

            _lastProgressDistance = destinationDistance;
            return _stalledSeconds >= 3.0f;
        }

        /// <summary>
        /// Reseeds the sample position at the current spot and zeroes all counters. With no
        /// destination the last distance is float.MaxValue, so the first sample after the reset
        /// always counts as approaching.
        /// </summary>
        private void ResetProgressGuard()
        {
            _progressSamplePosition = transform.position;
            _progressSampleTimer = 0.0f;
            _stalledSeconds = 0.0f;
            _lastProgressDistance = _hasDestination ? Utils.DistanceXZ(transform.position, _destination) : float.MaxValue;
            _noApproachSeconds = 0.0f;
        }

        /// <summary>
        /// Builds the static layer mask lazily on first use. Zero is the marker for "not built
        /// yet".
        /// </summary>
        private static void EnsureSolidMask()
        {
            if(_solidMask == 0)
            {
                _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece");
            }
        }

        /// <summary>
        /// Logs only actual changes, and only when an NPC record is attached, because the line
        /// needs its display name.
        /// </summary>
        private void LogTransition(ResidentState previous, ResidentState next)
        {
            if(previous != next && _npc != null)
            {
                RoleplayNPCPlugin.DebugLog("[RoleplayNpcAI] " + _npc.DisplayName + ": " + StateLabel(previous) + " -> " + StateLabel(next));
            }
        }

        /// <summary>
        /// Idle is logged as "Waiting" and Wander as "ManualWalk". Every other state uses its enum
        /// name.
        /// </summary>
        private static string StateLabel(ResidentState state)
        {
            if(state == ResidentState.Idle)
            {
                return "Waiting";
            }

            if(state == ResidentState.Wander)
            {
                return "ManualWalk";
            }

            return state.ToString();
        }
        /// <summary>
        /// Non-finite bounds fall back to the defaults, reversed bounds are swapped, and both
        /// bounds are floored at 0.25 seconds. For example, (10, 4) draws from 4 to 10. (0.1, 0.2)
        /// gives low = 0.25 and high = max(0.25, 0.2) = 0.25, so it always returns 0.25.
        /// </summary>
        private static float RandomDuration(float minimum, float maximum, float defaultMinimum, float defaultMaximum)
        {
            minimum = NpcPersistence.FiniteOrDefault(minimum, defaultMinimum);
            maximum = NpcPersistence.FiniteOrDefault(maximum, defaultMaximum);
            float low = Mathf.Max(0.25f, Mathf.Min(minimum, maximum));
            float high = Mathf.Max(low, Mathf.Max(minimum, maximum));
            return NpcPersistence.ClampFinite(UnityEngine.Random.Range(low, high), 0.25f, float.MaxValue, low);
        }
        private readonly NpcExitPhysicsHold _bathExitHold = new NpcExitPhysicsHold();
        private string _lastBedDetour = "not attempted";
        private readonly List<string> _bedAdmissionDetails = new List<string>();
        private float _smithIdleSince = -1.0f;
        private readonly List<int> _completedSmithChores = new List<int>();
        /// <summary>
        /// One retry slot per smith chore, three in all.
        /// </summary>
        private readonly float[] _smithChoreRetry = new float[3];
        private string _counterReturnReason = "not requested";
        private float _fishingCalmSince = -1.0f, _fishingRodMissingSince = -1.0f, _fishingWeatherSince = -1.0f;
        private string _homeServingStatus = "waiting for a seated hungry spouse";
        private readonly object _homeServingRouteTicket = new object();
        private readonly HashSet<Transform> _patronPresent = new HashSet<Transform>();
        private readonly HashSet<Transform> _patronNewArrivals = new HashSet<Transform>();
        private readonly Dictionary<Transform, float> _patronGreetingRetry = new Dictionary<Transform, float>();
        private readonly Dictionary<Transform, float> _patronArrivalMemory = new Dictionary<Transform, float>();
        private readonly NpcExitPhysicsHold _poseExitHold = new NpcExitPhysicsHold();
        private ZDOID _poseExitSourceFixture = ZDOID.None;
        private string _refuelLastResult = "not checked";
        private readonly NpcResidentControl _residentControl = new NpcResidentControl();
        private readonly List<SeatCollisionMask> _seatCharacterMasks = new List<SeatCollisionMask>();
        private readonly List<Piece> _shelterPieces = new List<Piece>();
        private readonly NpcSleepRetryHome _sleepRetryHome = new NpcSleepRetryHome();
        private readonly Dictionary<Transform, float> _tavernContactUntil = new Dictionary<Transform, float>();
        /// <summary>
        /// Keys are held weakly, so a serving attached to a work activity does not keep that
        /// activity alive once nothing else references it.
        /// </summary>
        private readonly ConditionalWeakTable<NpcWorkActivity, TavernServing> _tavernServings = new ConditionalWeakTable<NpcWorkActivity, TavernServing>();
        /// <summary>
        /// Fixed 128-slot collider buffers, allocated once per resident and reused.
        /// </summary>
        private readonly Collider[] _servingFood = new Collider[128];
        private string _tavernServingStatus = "waiting for the first occupied-seat scan";
        private float _lastServingSeatScan = -1.0f;
        private float _trafficSince = -1.0f;
        private float _trafficLastBlocked = -1.0f;
        private readonly NpcTrafficDetourHistory _trafficDetourHistory = new NpcTrafficDetourHistory();
        private readonly List<Vector3> _waterRoute = new List<Vector3>();
        private float _counterDwellRemaining = 20.0f;
        private readonly List<Component> _recentWorkFixtures = new List<Component>();
        private readonly Collider[] _workDrops = new Collider[128];
        private readonly List<Piece> _workKnownFixtures = new List<Piece>();
        private string _workLastResult = "waiting for first workplace scan";
        private readonly List<Container> _workKnownStores = new List<Container>();
        private readonly Dictionary<Piece, float> _failedWorkFixtures = new Dictionary<Piece, float>();
        private string _workFallbackCause = "not requested";
        private readonly List<WorkRoute> _workRoutes = new List<WorkRoute>();
        private readonly List<Transform> _workSocialCandidates = new List<Transform>();
        private readonly List<Transform> _completedWorkConversations = new List<Transform>();
        private string _locomotionMode = "Stopped";
        private int _foodDay = -1;
        private string _lastActivityFailure = "none";
        private ZDOID _harlotServicePlayer = ZDOID.None;
        private int _lastScheduledActivity = -1;
        private readonly List<Vector3> _candidatePath = new List<Vector3>();
        private readonly List<Piece> _automaticPointPieces = new List<Piece>();
        /// <summary>
        /// String keys are hashed once with GetStableHashCode and stored as ints for later lookups.
        /// </summary>
        private static readonly int BathExitPending = "RPNPC_BathExitPending".GetStableHashCode();
        private static readonly int BathExitPoint = "RPNPC_BathExitPoint".GetStableHashCode();
        private static readonly int BathAttachPoint = "RPNPC_BathAttachPoint".GetStableHashCode();
        private static readonly int HomeServingGiftDay = "RPNPC_HomeMealGiftDay".GetStableHashCode();
        /// <summary>
        /// Reflection handle on ZSyncAnimation's private m_boolHashes field. GetField yields null
        /// if no such field exists.
        /// </summary>
        private static readonly System.Reflection.FieldInfo NativePoseBoolHashes = typeof(ZSyncAnimation).GetField("m_boolHashes", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        private static readonly int PoseExitPending = "RPNPC_PoseExitPending".GetStableHashCode();
        private static readonly int PoseExitPoint = "RPNPC_PoseExitPoint".GetStableHashCode();
        private static readonly int PoseAttachPoint = "RPNPC_PoseAttachPoint".GetStableHashCode();
        private static readonly int PoseExitLegacy = "RPNPC_PoseExitLegacy".GetStableHashCode();
        private static readonly int PoseExitBuilding = "RPNPC_PoseExitBuilding".GetStableHashCode();
        /// <summary>
        /// Static, so this guest map is shared by every resident rather than held per NPC.
        /// </summary>
        private static readonly Dictionary<string, NpcWorkActivity> ServingGuests = new Dictionary<string, NpcWorkActivity>();
        /// <summary>
        /// Static frame stamp shared by all residents. -1 means no traffic snapshot has been taken
        /// yet.
        /// </summary>
        private static int _trafficSnapshotFrame = -1;
        private static readonly int LastDryPointKey = "RPNPC_LastDryPoint".GetStableHashCode();
        private static readonly int HasDryPointKey = "RPNPC_HasDryPoint".GetStableHashCode();
        /// <summary>
        /// Reflection handles for Container.Save and ItemDrop.Load, resolved once through Harmony's
        /// AccessTools.
        /// </summary>
        private static readonly System.Reflection.MethodInfo WorkSaveContainer = HarmonyLib.AccessTools.Method(typeof(Container), "Save");
        private static readonly System.Reflection.MethodInfo WorkLoadDrop = HarmonyLib.AccessTools.Method(typeof(ItemDrop), "Load");
        internal static readonly int SeatAnimationKey = "RPNPC_SeatAnimation".GetStableHashCode();
        private static readonly int ActivityAnimationKey = "RPNPC_ActivityAnimation".GetStableHashCode();
        /// <summary>
        /// Snapshot taken when a home meal is planned. Home and Radius are compared with the live
        /// home in HomeServingHost.CanContinue, so moving the home cancels the meal.
        /// </summary>
        private sealed class HomeMealPlan
        {
            internal TavernServing Meal;
            internal Vector3 Home;
            internal Vector3 SeatPosition;
            internal Vector3 SeatApproach;
            internal float Radius;
            internal float Until;
            internal int Probe;
        }

        /// <summary>
        /// Work-activity host for serving a meal to a seated spouse at home. It walks to a fixed
        /// seat approach, gestures for 2 seconds per step, and commits through the tavern serving
        /// path.
        /// </summary>
        private sealed class HomeServingHost : INpcWorkActivityHost
        {
            private readonly RoleplayNpcAI _ai;
            private readonly HomeMealPlan _plan;
            private float _nextValidation;
            internal HomeServingHost(RoleplayNpcAI ai, HomeMealPlan plan) { _ai = ai; _plan = plan; }
            public float Now { get { return Time.time; } } public Vector3 Position { get { return _ai.transform.position; } }
            public bool Current(NpcWorkActivity a) { return ReferenceEquals(_ai._homeServingActivity, a); }
            /// <summary>
            /// The cheap checks run on every call: authority, unchanged home, guest still seated
            /// and hungry, same day, and the same ZoneSystem instance. CanContinueServing runs at
            /// most once per second. For example, at Now 10.2 with _nextValidation 10.9 it returns
            /// true at once. At 11.0 it validates and moves the next check to 12.0.
            /// </summary>
            public bool CanContinue(NpcWorkActivity a) { if (!_ai.HomeServingAuthority() || _ai._npc.HomePosition != _plan.Home || _ai._npc.HomeRadius != _plan.Radius || !_ai.ServingGuestStillSeated(_plan.Meal) || !_ai.ServingGuestNeedsMeal(_plan.Meal) || _plan.Meal.Day != NpcRelationships.Day || !ReferenceEquals(_plan.Meal.World, ZoneSystem.instance)) return false; if (Now < _nextValidation) return true; _nextValidation = Now + 1f; return _ai.CanContinueServing(a, _plan.Meal); }
            public bool CanAccess(Component fixture) { return _ai.CanReadServingFixture(fixture, true); }
            /// <summary>
            /// Being within 0.35 m of the approach counts as arrived. Otherwise it keeps walking
            /// with a 0.25 m tolerance.
            /// </summary>
            public bool Arrive(NpcWorkActivity a, Component f, float dt) { return Vector3.Distance(Position, a.Approach) <= 0.35f || _ai.MoveWalking(dt, a.Approach, 0.25f); }
            public bool CanInteract(Component f) { return _ai.HasClearFixtureLine(f.transform, Position); }
            public float Duration(NpcWorkActivity a, Component f) { return 2f; }
            public float GestureDelay() { return 5f; }
            public void BeginPose(NpcWorkActivity a, Component f) { _ai.TriggerKitchenInteraction(); }
            public bool Displaced(NpcWorkActivity a, Component f) { return Vector3.Distance(Position, a.WorkPosition) > 1f; }
            public bool HoldPose(Component f) { _ai.StopWalking(); _ai.LookAt(f.transform.position + Vector3.up); return true; }
            public void RepeatGesture(Component f) { _ai.TriggerKitchenInteraction(); }
            /// <summary>
            /// The route is always the planned seat approach and is refused on recovery, so a
            /// stalled home serving is never rerouted. The approach must also validate inside the
            /// home radius and have a clear line to the fixture.
            /// </summary>
            public bool Route(NpcWorkActivity a, Component f, bool recovery, out Vector3 approach) { approach = _plan.SeatApproach; return !recovery && _ai.TryValidateApproachPoint(approach, approach, 0.01f, _plan.Home, _plan.Radius, null, null, out _) && _ai.HasClearFixtureLine(f.transform, approach); }
            public void Move(NpcWorkActivity a) { _ai.EnterMovementState(ResidentState.MovingToPointOfInterest, a.Approach, Mathf.Max(1f, a.Expires - Now)); }
            public bool Commit(NpcWorkActivity a) { return _ai.CommitTavernServing(a, _plan.Meal); }
            /// <summary>
            /// The activity field is cleared before Cancel runs, so Current reports false for it
            /// from then on. The resident then drops to idle.
            /// </summary>
            public void Finish(bool pushed) { NpcWorkActivity a = _ai._homeServingActivity; _ai._homeServingActivity = null; if (a != null) a.Cancel(); _ai.EnterIdle(); }
            /// <summary>
            /// A completed activity marks the daily gift as used. Only statuses that were mid-task
            /// ("bringing", "preparing") are rewritten as interrupted. Either way, the next home
            /// serving waits 20 seconds.
            /// </summary>
            public void Cancelled(NpcWorkActivity a) { _ai.ReleaseTavernServing(a); if (ReferenceEquals(_ai._homeServingActivity, a)) _ai._homeServingActivity = null; if (a.Completed) _ai._homeServingStatus = "free spouse meal gift placed; daily gift used"; else if (_ai._homeServingStatus.StartsWith("bringing", StringComparison.Ordinal) || _ai._homeServingStatus.StartsWith("preparing", StringComparison.Ordinal)) _ai._homeServingStatus = "home meal interrupted before placement"; _ai._nextHomeServing = Now + 20f; }
        }

        private sealed class SeatCollisionMask
        {
            internal Collider Collider;
            internal int Added;
        }

        /// <summary>
        /// Social host. Other casts the partner host to SocialActivityHost, so both participants
        /// must use this type or the cast throws InvalidCastException.
        /// </summary>
        private sealed class SocialActivityHost : INpcSocialActivityHost
        {
            internal readonly RoleplayNpcAI Ai;
            internal SocialActivityHost(RoleplayNpcAI ai) { Ai = ai; }
            private static RoleplayNpcAI Other(INpcSocialActivityHost host) { return ((SocialActivityHost)host).Ai; }
            /// <summary>
            /// A tavern room conversation uses the tavern exchange. Otherwise the general dialogue
            /// planner pairs the two residents.
            /// </summary>
            public NpcConversationPlan CreateExchange(INpcSocialActivityHost listener)
            {
                return Ai._tavernRoomConversation
                    ? Ai.TavernRoomExchange(Other(listener)._npc)
                    : NpcDialogue.PlanExchange(Ai._npc, Other(listener)._npc);
            }
            /// <summary>
            /// Returns the spoken line's duration so the caller can wait that long before moving
            /// on.
            /// </summary>
            public float Greet(Transform target)
            {
                string line = Ai.ChooseConversationLine(false);
                float duration = NpcSpeechTiming.Duration(line, 4.0f);
                Ai._npc.Say(line, duration, NpcSpeechContext.TargetModel(target), false);
                Ai.TrySocialGesture("emote_wave");
                return duration;
            }
            /// <summary>
            /// Every line is shown for 4 seconds. The first line gets a wave, and later lines
            /// containing "perhaps", "maybe" or "don't know" (ignoring case) get a shrug.
            /// </summary>
            public void Speak(string line, int index, INpcSocialActivityHost listener)
            {
                Ai._npc.Say(line, 4f, Other(listener)._npc.Appearance.ModelIndex, false);
                if (index == 0) Ai.TrySocialGesture("emote_wave");
                else if (line.IndexOf("perhaps", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    line.IndexOf("maybe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    line.IndexOf("don't know", StringComparison.OrdinalIgnoreCase) >= 0) Ai.TrySocialGesture("emote_shrug");
            }
            public void Completed(INpcSocialActivityHost listener, NpcConversationIntent intent) { NpcRelationships.Conversation(Ai._npc, Other(listener)._npc, intent); }
            public void ClearSpeech() { Ai.StopSocialGesture(); }
            /// <summary>
            /// Ending a workplace conversation with a patron who just arrived delays greeting that
            /// patron again by 30 seconds.
            /// </summary>
            public void Cancelled(Transform target, bool workplace)
            {
                Ai._tavernRoomConversation = false;
                if (workplace && target != null && Ai._patronNewArrivals.Contains(target)) Ai._patronGreetingRetry[target] = Time.time + 30f;
            }
            /// <summary>
            /// Shortens a pending idle wait to at most 3 seconds. It never lengthens one.
            /// </summary>
            public void ReservationReleased() { if (Ai._state == ResidentState.Idle) Ai._stateTimer = Mathf.Min(Ai._stateTimer, 3f); }
            public void Interrupted() { Ai.EndWorkSocial(); }
        }

        /// <summary>
        /// One meal delivery: guest and seat, the serving surface and point, the day and world it
        /// belongs to. For home meals it also holds the home bounds and the gift record with its
        /// previous gift day.
        /// </summary>
        private sealed class TavernServing
        {
            internal Chair Seat; internal RoleplayNpc Resident; internal Player Player;
            internal string Guest; internal string Prefab; internal string Revision; internal int Day;
            internal Piece Surface; internal Vector3 Point; internal ZoneSystem World;
            internal bool Home; internal Vector3 HomePosition; internal float HomeRadius;
            internal ZDO HomeGiftRecord; internal int PreviousHomeGiftDay;
        }

        /// <summary>
        /// Wraps an existing work host. It adds guest-seated, guest-hungry and same-day checks, a 2
        /// second duration, kitchen gestures, looking at the serving point, and the serving commit.
        /// Arrival, routing, movement and finishing are delegated to the wrapped host.
        /// </summary>
        private sealed class TavernServingHost : INpcWorkActivityHost
        {
            private readonly RoleplayNpcAI _ai; private readonly INpcWorkActivityHost _work;
            private readonly TavernServing _serving; private float _nextValidation;
            internal TavernServingHost(RoleplayNpcAI ai, INpcWorkActivityHost work, TavernServing serving) { _ai = ai; _work = work; _serving = serving; }
            public float Now { get { return _work.Now; } } public Vector3 Position { get { return _work.Position; } }
            public bool Current(NpcWorkActivity a) { return _work.Current(a); }
            public bool CanContinue(NpcWorkActivity a)
            {
                // The wrapped host is checked first, so any work-level stop condition also ends
                // the serving. The expensive validation below is limited to once per second.
                if (!_work.CanContinue(a) || !_ai.ServingGuestStillSeated(_serving) ||
                    !_ai.ServingGuestNeedsMeal(_serving) || _serving.Day != NpcRelationships.Day) return false;
                if (Now < _nextValidation) return true;
                _nextValidation = Now + 1f;
                return _ai.CanContinueServing(a, _serving);
            }
            public bool CanAccess(Component f) { return _ai.CanReadServingFixture(f); }
            public bool Arrive(NpcWorkActivity a, Component f, float dt) { return _work.Arrive(a, f, dt); }
            public bool CanInteract(Component f) { return _work.CanInteract(f); }
            public float Duration(NpcWorkActivity a, Component f) { return 2f; }
            public float GestureDelay() { return 5f; }
            public void BeginPose(NpcWorkActivity a, Component f) { _ai.TriggerKitchenInteraction(); }
            public bool Displaced(NpcWorkActivity a, Component f) { return _work.Displaced(a, f); }
            public bool HoldPose(Component f) { _ai.StopWalking(); _ai.LookAt(_serving.Point); return true; }
            public void RepeatGesture(Component f) { _ai.TriggerKitchenInteraction(); }
            public bool Route(NpcWorkActivity a, Component f, bool recovery, out Vector3 approach) { return _work.Route(a, f, recovery, out approach); }
            public void Move(NpcWorkActivity a) { _work.Move(a); }
            public bool Commit(NpcWorkActivity a) { return _ai.CommitTavernServing(a, _serving); }
            public void Finish(bool pushed) { _work.Finish(pushed); }
            public void Cancelled(NpcWorkActivity a) { _work.Cancelled(a); }
        }

        private sealed partial class WorkActivityHost : INpcWorkActivityHost
        {
            /// <summary>
            /// Host for ordinary work activities: crafting at fixtures, fuel or item deliveries,
            /// and light-only candle jobs. _fuelStoreWaitUntil is the wait deadline that
            /// EnsureFuelStore updates by reference.
            /// </summary>
            private readonly RoleplayNpcAI _ai; private readonly NpcWorkActivity _activity; private float _fuelStoreWaitUntil;
            internal WorkActivityHost(RoleplayNpcAI ai, NpcWorkActivity activity) { _ai = ai; _activity = activity; }
            public float Now { get { return Time.time; } } public Vector3 Position { get { return _ai.transform.position; } }
            public bool Current(NpcWorkActivity activity) { return ReferenceEquals(_ai._workActivity, activity); }
            /// <summary>
            /// Authority and the work radius (target, plus source when present) are checked on
            /// every call. The customer check runs at most once per second through the AI-wide
            /// _workCustomerCheck, and any nearby customer stops the work.
            /// </summary>
            public bool CanContinue(NpcWorkActivity activity) { if(!_ai.WorkAuthority() || !_ai.InWorkRadius(activity.Target.transform.position) || (activity.Source != null && !_ai.InWorkRadius(activity.Source.transform.position))) return false; if(Time.time < _ai._workCustomerCheck) return true; _ai._workCustomerCheck=Time.time+1f; return !_ai.WorkCustomerNearby(); }
            /// <summary>
            /// The first matching rule wins. A light-only target uses fuel-target access. A store
            /// that is also the source of a non-ore delivery uses store eligibility. Crafting
            /// without a prefab needs CanWorkAt. Non-ore deliveries into fireplaces, cooking
            /// stations or smelters use fuel-target access. Otherwise crafting needs observation
            /// and deliveries need fixture access, and a null fixture is refused.
            /// </summary>
            public bool CanAccess(Component fixture) { if(_activity.LightOnly && fixture == _activity.Target) return NpcFuelTarget.CanAccess(fixture); if(_activity.Prefab != null && !_activity.Ore && fixture == _activity.Store && ReferenceEquals(_activity.Source, _activity.Store)) return NpcFuelStoreAccess.IsEligible(_activity.Store); if(_activity.Prefab==null && !_activity.LightOnly && !NpcCookingDisplay.CanWorkAt(fixture)) return false; if(fixture!=null && ReferenceEquals(fixture,_activity.Target) && _activity.Prefab!=null && !_activity.Ore && !_activity.LightOnly && (fixture is Fireplace || fixture is CookingStation || fixture is Smelter)) return NpcFuelTarget.CanAccess(fixture); return fixture==null?false:_activity.Prefab==null&&!_activity.LightOnly?_ai.CanObserveWorkFixture(fixture):_ai.HasWorkFixtureAccess(fixture); }
            public bool Arrive(NpcWorkActivity activity, Component fixture, float dt) { return NpcWorkReach.HasArrived(Vector3.Distance(Position,activity.Approach), Vector3.Distance(Position,fixture.transform.position), Position.y-activity.Approach.y, fixture is Fireplace) || _ai.MoveWalking(dt, activity.Approach, 0.25f); }
            /// <summary>
            /// Leaving the oven's front work area fails the interaction with a reported reason.
            /// Otherwise it needs a clear line to the fixture.
            /// </summary>
            public bool CanInteract(Component fixture) { if(!NpcOvenApproach.Allows(fixture.transform,Position)) { _ai.ReportWorkResult("oven approach ended outside the front work area"); return false; } return _ai.HasClearFixtureLine(fixture.transform,Position); }
            /// <summary>
            /// Light-only jobs and prefab deliveries take 1.5 seconds. Crafting at a non-container
            /// fixture takes 25 to 45 seconds for a tavernkeeper and 60 to 90 seconds for a
            /// blacksmith. All other crafting takes 5 to 9 seconds.
            /// </summary>
            public float Duration(NpcWorkActivity activity, Component fixture) { if(activity.LightOnly) return 1.5f; bool longCraftingSession=activity.Prefab==null && !(fixture is Container) && (_ai._npc.Profession==NpcProfession.Blacksmith || _ai._npc.Profession==NpcProfession.Tavernkeeper); return activity.Prefab == null ? (!longCraftingSession ? UnityEngine.Random.Range(5f, 9f) : _ai._npc.Profession == NpcProfession.Tavernkeeper ? UnityEngine.Random.Range(25f, 45f) : UnityEngine.Random.Range(60f, 90f)) : 1.5f; }
            public float GestureDelay() { return UnityEngine.Random.Range(5f, 9f); }
            /// <summary>
            /// Uses the station's crafting pose only when the animator has an int "crafting"
            /// parameter, and falls back to the kitchen gesture otherwise. Observable fixtures also
            /// start the cooking display, and chests are opened briefly.
            /// </summary>
            public void BeginPose(NpcWorkActivity activity, Component fixture) { _ai.ReportWorkResult("arrived at " + fixture.name + "; gesture started for " + (activity.GestureUntil - Time.time).ToString("F0") + "s"); var craftingStation = fixture.GetComponentInChildren<CraftingStation>(); var zanim = _ai.m_character == null ? null : _ai.m_character.GetZAnim(); if (craftingStation != null && zanim != null && zanim.HasParameter("crafting",UnityEngine.AnimatorControllerParameterType.Int)) { _ai.SetCraftingPose(craftingStation.m_useAnimation); _ai._workCraftingPose=true; craftingStation.PokeInUse(); } if(!_ai._workCraftingPose) _ai.TriggerKitchenInteraction(); if(_ai.CanObserveWorkFixture(fixture)) _ai.BeginCookingDisplay(fixture,activity); var chest=fixture as Container; if(chest!=null) NpcWorkChestVisual.OpenBriefly(chest); }
            public bool Displaced(NpcWorkActivity activity, Component fixture) { bool moved=NpcWorkReach.Interrupted(Vector3.Distance(Position,activity.WorkPosition), Vector3.Distance(Position,fixture.transform.position)) || !NpcOvenApproach.Allows(fixture.transform,Position); if(moved) _ai.ReportWorkResult("displaced outside the fixture work area"); return moved; }
            /// <summary>
            /// For deliveries drawn from a fuel store, the pose fails if EnsureFuelStore reports
            /// the store unavailable. Otherwise the cooking display tick decides whether the pose
            /// continues.
            /// </summary>
            public bool HoldPose(Component fixture) { _ai.StopWalking(); _ai.LookAt(fixture.transform.position+Vector3.up); if(_activity.Prefab!=null && !_activity.Ore && _activity.Store!=null && ReferenceEquals(_activity.Source,_activity.Store) && !_ai.EnsureFuelStore(_activity.Store,ref _fuelStoreWaitUntil)) return false; return _ai.TickCookingDisplay(); }
            /// <summary>
            /// The kitchen gesture repeats only when neither a crafting pose nor a cooking display
            /// lease is active. The crafting station is poked on every repeat.
            /// </summary>
            public void RepeatGesture(Component fixture) { if(!_ai._workCraftingPose && _ai._displayCookingLease==null) _ai.TriggerKitchenInteraction(); var craftingStation = fixture.GetComponentInChildren<CraftingStation>(); if (craftingStation != null) craftingStation.PokeInUse(); }
            /// <summary>
            /// Resets the path probe budget to 16 before each search. On recovery the previous
            /// approach is passed in and the messages are worded as a reroute.
            /// </summary>
            public bool Route(NpcWorkActivity activity, Component fixture, bool recovery, out Vector3 approach) { _ai._workPathProbeBudget = 16; if (!_ai.TryWorkFixtureApproach(fixture.transform, out approach, out float _, out string failure, recovery ? (Vector3?)activity.Approach : null)) { _ai.ReportWorkResult((recovery ? "stalled delivery cannot reroute: " : "delivery approach failed: ") + failure); return false; } if (recovery) _ai.ReportWorkResult("retrying stalled approach to " + fixture.name + " at " + approach.ToString("F1")); return true; }
            /// <summary>
            /// The movement timeout is the activity's remaining lifetime, but at least 1 second.
            /// </summary>
            public void Move(NpcWorkActivity activity) { _ai.EnterMovementState(ResidentState.MovingToPointOfInterest, activity.Approach, Mathf.Max(1f, activity.Expires - Time.time)); }
            /// <summary>
            /// A delivery is pushed only with a clear line to the target and within 1 m of the
            /// approach. Jobs without a prefab succeed outright unless they are light-only, in
            /// which case the candle lighting result decides. The next cached work task is always
            /// delayed by 5 to 10 seconds.
            /// </summary>
            public bool Commit(NpcWorkActivity activity) { bool pushed = false; if (activity.Prefab != null && _ai.HasClearFixtureLine(activity.Target.transform, Position) && Vector3.Distance(Position, activity.Approach) <= 1f) pushed = _ai.CommitWorkActivity(activity); if (activity.Prefab == null) pushed = !activity.LightOnly || NpcCandleLighting.Light(activity.Target as Fireplace); _ai._nextCachedWorkTask = Time.time + UnityEngine.Random.Range(5.0f, 10.0f); return pushed; }
        }
    }
}
