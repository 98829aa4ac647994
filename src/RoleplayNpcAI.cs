/*
 * Part of the resident AI covering three jobs: refuelling bath fixtures, bringing a resident back
 * out of a bath seat, and reporting on bed detours. It also declares the constants and most fields
 * the rest of the class uses. RememberBathExit saves the seat's attach point, the exit point, the
 * fixture id and a pending flag in the resident's ZDO, on the server owner only. While that flag
 * is set, TickBathExitRecovery keeps the resident idle and physically held. Every five seconds it
 * tries the saved exit, then a ring of nearby candidates, each checked by TryBathExitCandidate.
 * ClearBathExit ends the recovery.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI : BaseAI
    {
        /// <summary>
        /// Returns true once a supply errand has started. It looks at no more than two fixtures per
        /// call, and only counts ones that pass every filter. It stops early when the shared work
        /// probe budget is zero. The budget is only read here, never lowered.
        /// </summary>
        private bool TryBathMaintenance(List<Piece> pieces, List<Container> stores)
        {
            // With the settings missing or household refuelling switched off, no bath is ever
            // refuelled.
            if (RoleplayNPCPlugin.Settings == null || !RoleplayNPCPlugin.Settings.HouseholdRefuelling.Value)
            {
                return false;
            }
            int inspected = 0;
            foreach (Piece piece in pieces)
            {
                if (inspected >= 2 || _workPathProbeBudget <= 0)
                {
                    break;
                }
                // Cheap checks such as null and radius come before the cooldown, visibility and
                // fuel checks. Pieces that fail any of them don't count toward the limit of two.
                if (piece == null || !InWorkRadius(piece.transform.position) || FixtureCoolingDown(piece)
                    || !CanObserveWorkFixture(piece) || !NpcBathFuel.NeedsFuel(piece))
                {
                    continue;
                }
                inspected++;
                Fireplace fireplace = piece.GetComponentInChildren<Fireplace>();
                // The fireplace's fuel item is passed by its game object name. The false argument
                // and the store list go straight to the shared supply routine.
                if (TryBeginWorkSupply(fireplace, fireplace.m_fuelItem.gameObject.name, false, stores))
                {
                    return true;
                }
                // When the route check was deferred rather than failed, the method stops without
                // marking the fixture. That lets the same fixture be tried again once the route
                // check finishes.
                if (_workRouteDeferred)
                {
                    return false;
                }
                // A fixture that failed outright is marked so the loop can go on to the next
                // candidate.
                DeferFailedFixture(piece);
            }
            return false;
        }

        /// <summary>
        /// Builds a one-line diagnostic from the persisted ZDO values and the local probe state.
        /// ZDO positions fall back to the resident's current position. The two failure strings read
        /// "not probed here" until TrySavedBathExit has run on this instance.
        /// </summary>
        private string DescribeBathExitRecovery()
        {
            ZDO zdo = _npc.View.GetZDO();
            return "[BATH EXIT] pending=" + zdo.GetBool(BathExitPending, false)
                + "; attach=" + zdo.GetVec3(BathAttachPoint, transform.position).ToString("F3")
                + "; exit=" + zdo.GetVec3(BathExitPoint, transform.position).ToString("F3")
                + "; fixture=" + zdo.GetZDOID(BathFixtureId)
                + "; localVerifiedFixture=" + _bathExitSourceFixture
                + "; localHold=" + _bathExitHold.Active
                + "; savedExitFailure=" + (_savedBathExitFailure ?? "not probed here")
                + "; lastProbeFailure=" + (_bathExitFailure ?? "not probed here");
        }

        /// <summary>
        /// Starts the physics hold only under three conditions: this AI owns the pose exit, no
        /// water recovery is running, and the resident is still near the saved attach point with
        /// the pending flag set. The conditions match IsRecoveringBathExit except for the seated
        /// and sleeping checks.
        /// </summary>
        private void BeginBathExitHold()
        {
            if (!OwnsPoseExit() || IsRecoveringFromWater
                || !_npc.View.GetZDO().GetBool(BathExitPending, false)
                || !BathExitNear(_npc.View.GetZDO().GetVec3(BathAttachPoint, transform.position),
                    transform.position))
            {
                return;
            }
            _bathExitHold.Begin(transform, GetComponent<Rigidbody>());
        }

        /// <summary>
        /// Checked every recovery tick. Losing pose-exit ownership only drops the local hold. Water
        /// recovery cancels the whole bath exit, because ClearBathExit also clears the pending flag
        /// on the server owner.
        /// </summary>
        private void HoldBathExitPhysics()
        {
            if (!OwnsPoseExit())
            {
                _bathExitHold.Release();
                return;
            }
            if (IsRecoveringFromWater)
            {
                ClearBathExit();
                return;
            }
            _bathExitHold.Maintain();
        }

        private void ReleaseBathExitHold()
        {
            _bathExitHold.Release();
        }
        /// <summary>
        /// True while a bath exit is still unresolved: the resident is neither seated nor asleep,
        /// owns the pose exit, isn't in water recovery, has the pending flag set, and stands within
        /// BathExitNear range of the attach point.
        /// </summary>
        internal bool IsRecoveringBathExit => !_isSeated && !_isSleeping && OwnsPoseExit()
            && !IsRecoveringFromWater
            && _npc.View.GetZDO().GetBool(BathExitPending, false)
            && BathExitNear(_npc.View.GetZDO().GetVec3(BathAttachPoint, transform.position), transform.position);

        /// <summary>
        /// ZDO key holding the bath fixture's ZDOID. TrySavedBathExit may overwrite it when it
        /// verifies a different fixture.
        /// </summary>
        private const string BathFixtureId = "RPNPC_BathExitFixture";

        /// <summary>
        /// Persists everything recovery needs. Writes happen only for a bath seat on a valid, owned
        /// view on the server, so clients never write these keys. The attach point comes from the
        /// chair, so later checks measure from the seat rather than from the resident.
        /// </summary>
        private void RememberBathExit(Chair chair, Vector3 exit)
        {
            if (!NpcWorkTerritory.IsBathSeat(chair) || _npc == null || _npc.View == null || !_npc.View.IsValid()
                || !_npc.View.IsOwner() || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            // The fixture id is the uid of the nearest ZNetView above the chair. FindBathExitChair
            // later requires that same view to match.
            ZNetView fixtureView = chair.GetComponentInParent<ZNetView>();
            ZDO zdo = _npc.View.GetZDO();
            zdo.Set(BathExitPoint, exit);
            zdo.Set(BathAttachPoint, NpcSeatingProtocol.GetAttachPosition(chair));
            zdo.Set(BathFixtureId, fixtureView.GetZDO().m_uid);
            // The pending flag is set last, once the positions and fixture id it depends on are
            // already stored.
            zdo.Set(BathExitPending, true);
        }

        /// <summary>
        /// The local hold is released on every peer. The pending flag is cleared only by the server
        /// owner. The other bath keys stay in the ZDO but are ignored while the flag is false.
        /// </summary>
        private void ClearBathExit()
        {
            ReleaseBathExitHold();
            if (_npc != null && _npc.View != null && _npc.View.IsValid() && _npc.View.IsOwner()
                && ZNet.instance != null && ZNet.instance.IsServer())
            {
                _npc.View.GetZDO().Set(BathExitPending, false);
            }
        }

        /// <summary>
        /// Both points must have finite coordinates, be within 4 m in 3D, and differ by at most 1.5
        /// m in height. Example: origin (0,0,0) and exit (3,1,2) are 3.74 m apart with a 1 m rise,
        /// so this passes; exit (3,2,0) is 3.6 m away but rises 2 m, so it fails.
        /// </summary>
        private static bool BathExitNear(Vector3 origin, Vector3 exit)
        {
            return NpcPersistence.IsFinite(origin.x) && NpcPersistence.IsFinite(origin.y)
                && NpcPersistence.IsFinite(origin.z) && NpcPersistence.IsFinite(exit.x)
                && NpcPersistence.IsFinite(exit.y) && NpcPersistence.IsFinite(exit.z)
                && Vector3.Distance(origin, exit) <= 4f && Mathf.Abs(origin.y - exit.y) <= 1.5f;
        }

        /// <summary>
        /// Earliest Time.time for the next saved-exit attempt. TickBathExitRecovery moves it
        /// forward by 5 seconds per attempt.
        /// </summary>
        private float _nextBathExitRetry;
        /// <summary>
        /// Fixture uid verified in the last probe, or ZDOID.None when no matching chair was found.
        /// It is passed to the traversal physics and shown in diagnostics.
        /// </summary>
        private ZDOID _bathExitSourceFixture;
        /// <summary>
        /// Rolling cursor into the 48 ring slots. It persists between calls, so each attempt
        /// carries on where the previous one stopped.
        /// </summary>
        private int _bathExitProbe;
        private string _savedBathExitFailure;
        private string _bathExitFailure;

        /// <summary>
        /// Returns the resident's position until a candidate passes. Both the saved exit and the
        /// resident must be near the attach point. Each call first tries the saved exit, then up to
        /// 16 ring slots.
        /// </summary>
        private bool TrySavedBathExit(out Vector3 exit)
        {
            exit = transform.position;
            if (!OwnsPoseExit())
            {
                return false;
            }
            ZDO claim = _npc.View.GetZDO();
            Vector3 origin = claim.GetVec3(BathAttachPoint, transform.position);
            // When no exit point was saved, the requested exit defaults to the attach point
            // itself.
            Vector3 requested = claim.GetVec3(BathExitPoint, origin);
            // Cleared first so a failed probe never leaves a fixture from an earlier call in the
            // diagnostics. The preset message covers the early return just below.
            _bathExitSourceFixture = ZDOID.None;
            _bathExitFailure = "saved exit or resident is outside the attachment level";
            if (!BathExitNear(origin, requested) || !BathExitNear(origin, transform.position))
            {
                _savedBathExitFailure = _bathExitFailure;
                return false;
            }
            // Tries the stored fixture id first. If that fails, it resolves a fixture at the
            // attach point, which covers a fixture that was replaced or got a new uid.
            Chair chair = FindBathExitChair(claim.GetZDOID(BathFixtureId), origin);
            if (chair == null)
            {
                chair = FindBathExitChair(NpcPoseFixtureResolver.Resolve(origin), origin);
            }
            _bathExitSourceFixture = chair == null ? ZDOID.None
                : chair.GetComponentInParent<ZNetView>().GetZDO().m_uid;
            // Only a verified, different fixture is written back. A failed lookup never erases the
            // stored id.
            if (!_bathExitSourceFixture.IsNone() && claim.GetZDOID(BathFixtureId) != _bathExitSourceFixture)
            {
                claim.Set(BathFixtureId, _bathExitSourceFixture);
            }
            NpcExitTraversal route = new NpcExitTraversal(new NpcExitTraversalPhysics(
                m_character, transform, _bathExitSourceFixture, false));
            if (TryBathExitCandidate(requested, origin, chair, route, out exit))
            {
                _savedBathExitFailure = "ready";
                return true;
            }
            // The saved exit's own failure reason is kept apart before ring probing overwrites
            // _bathExitFailure.
            _savedBathExitFailure = _bathExitFailure;
            // The horizontal direction from the seat to the saved exit. Ring candidates must lie
            // far enough along it.
            Vector3 outward = requested - origin;
            outward.y = 0f;
            float outwardDistance = outward.magnitude;
            outward = outward.normalized;
            for (int attempt = 0; attempt < 16; attempt++)
            {
                // Slots 0 to 47 form 6 rings of 8 compass directions. Example: slot 13 is ring 1
                // at 5 × 45 = 225°, offset 0.8 m from the requested exit. Sixteen attempts cover
                // two rings, so all 48 slots take three calls.
                int slot = _bathExitProbe++ % 48;
                int ring = slot / 8;
                Vector3 direction = Quaternion.AngleAxis((slot % 8) * 45f, Vector3.up) * Vector3.forward;
                Vector3 candidate = requested + direction * (0.4f * (ring + 1));
                // This filter applies only when the saved exit lay at least 0.1 m from the seat
                // horizontally. Candidates that project less than half that distance along the
                // outward direction are skipped. Example: a 2 m outward distance needs a dot
                // product of at least 1. Skipped slots still use up the cursor.
                if (outwardDistance >= 0.1f
                    && Vector3.Dot(candidate - origin, outward) < outwardDistance * 0.5f)
                {
                    continue;
                }
                if (TryBathExitCandidate(candidate, origin, chair, route, out exit))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a chair only when it belongs directly to the given fixture's net view, is a bath
        /// seat, has an attach point, and its attach position is within 0.1 m of the saved origin.
        /// Inactive children are searched too.
        /// </summary>
        private Chair FindBathExitChair(ZDOID fixture, Vector3 origin)
        {
            GameObject fixtureObject = fixture.IsNone() || ZNetScene.instance == null ? null
                : ZNetScene.instance.FindInstance(fixture);
            if (fixtureObject == null)
            {
                return null;
            }
            foreach (Chair chair in fixtureObject.GetComponentsInChildren<Chair>(true))
            {
                ZNetView view = chair.GetComponentInParent<ZNetView>();
                if (view != null && view.IsValid() && view.GetZDO().m_uid == fixture
                    && NpcWorkTerritory.IsBathSeat(chair) && chair.m_attachPoint != null
                    && Vector3.Distance(NpcSeatingProtocol.GetAttachPosition(chair), origin) <= 0.1f)
                {
                    return chair;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs its checks in order, setting _bathExitFailure before each one. On failure the
        /// caller sees the reason for the first check that failed. On success exit holds the floor
        /// point found, not the raw request.
        /// </summary>
        private bool TryBathExitCandidate(Vector3 requested, Vector3 origin, Chair chair,
            NpcExitTraversal route, out Vector3 exit)
        {
            exit = requested;
            _bathExitFailure = "candidate is outside the attachment level";
            if (!BathExitNear(origin, requested))
            {
                return false;
            }
            // Looks for a floor within 0.5 m of the request. The placement helper writes its own
            // failure text.
            if (!NpcSafePlacement.TryFloor(requested, 0.5f, out exit, true, m_character, out _bathExitFailure))
            {
                return false;
            }
            _bathExitFailure = "support is outside the saved exit level";
            // The floor point found must still be level with the attach point and within 0.5 m of
            // the request. This rejects support found on another floor or far off to the side.
            if (!BathExitNear(origin, exit) || Vector3.Distance(requested, exit) > 0.5f)
            {
                return false;
            }
            _bathExitFailure = "exit is warded";
            if (NpcFuelSupply.IsProtected(exit))
            {
                return false;
            }
            _bathExitFailure = "exit is inside the tub footprint";
            // The tub footprint check needs a verified chair, so it is skipped when none was
            // found.
            if (chair != null && !BathExitOutsideFixture(chair, exit))
            {
                return false;
            }
            // The last check asks whether the resident can actually walk from the seat to the
            // exit. The traversal sets the final failure text.
            return route.TryValidate(origin, exit, out _bathExitFailure);
        }

        /// <summary>
        /// Returns false when bath recovery doesn't apply, leaving the rest of the tick free.
        /// Returns true while it has taken over the resident. Only the server owner with a pending
        /// flag proceeds.
        /// </summary>
        private bool TickBathExitRecovery()
        {
            if (_isSeated || _isSleeping || _npc == null || _npc.View == null || !_npc.View.IsValid()
                || !_npc.View.IsOwner() || ZNet.instance == null || !ZNet.instance.IsServer()
                || !_npc.View.GetZDO().GetBool(BathExitPending, false))
            {
                return false;
            }
            // Water recovery takes priority. If the resident has drifted out of range of the
            // attach point, the saved exit no longer applies, so the pending state is dropped.
            if (IsRecoveringFromWater || !BathExitNear(
                    _npc.View.GetZDO().GetVec3(BathAttachPoint, transform.position), transform.position))
            {
                ClearBathExit();
                return false;
            }
            // Begin and then maintain the hold in the same tick, so the resident stays pinned
            // while waiting for an exit.
            BeginBathExitHold();
            HoldBathExitPhysics();
            if (_state != ResidentState.Idle)
            {
                EnterIdle();
            }
            // Any work route planning and walking is cancelled, so other behaviour can't move the
            // resident off the attach point.
            ClearWorkRoutePlanning();
            StopWalking();
            _locomotionMode = "Waiting for a safe bath exit";
            // While a rescue isn't allowed the resident simply waits. The retry timer isn't
            // touched, so the probe runs as soon as a rescue becomes possible.
            if (!CanRescue(out _, true))
            {
                return true;
            }
            if (Time.time < _nextBathExitRetry)
            {
                return true;
            }
            // The timer is set before probing, so a failed probe also waits the full 5 seconds.
            _nextBathExitRetry = Time.time + 5f;
            if (TrySavedBathExit(out Vector3 exit))
            {
                RescueTo(exit, "restored saved bath exit");
                // Starting the bath cooldown stops the resident from heading straight back to a
                // bath.
                _nextBathTime = Time.time + NpcBathPolicy.CooldownSeconds;
            }
            else
            {
                // Both reasons are logged: why the saved exit failed, and why the last ring
                // candidate failed.
                _lastActivityFailure = "saved bath exit blocked: " + _savedBathExitFailure
                    + "; nearby exit: " + _bathExitFailure;
                RoleplayNPCPlugin.DebugLog("[Bath recovery] " + _npc.DisplayName + ": " + _lastActivityFailure);
            }
            return true;
        }

        /// <summary>
        /// Copies the recorded bed admission details into the caller's list, in order.
        /// </summary>
        private void AppendBedAdmissionAudit(List<string> lines)
        {
            foreach (string detail in _bedAdmissionDetails)
            {
                lines.Add(detail);
            }
        }

        /// <summary>
        /// With no active detour route, this reports only the last fallback and the planning time.
        /// Otherwise it also shows progress, for example "next=3/3; waypoint=arrived" once the
        /// index reaches the corner count.
        /// </summary>
        private string DescribeBedDetour()
        {
            NpcLocalWalkRoute route = _bedTarget == null ? null : _bedTarget.LocalRoute;
            return "[BED DETOUR] lastFallback=" + _lastBedDetour
                + "; planningMs=" + _lastBedDetourMilliseconds.ToString("F1")
                + (route == null
                    ? "; active=False"
                    : "; active=True; entered=" + route.Entered + "; next=" + route.Next + "/"
                        + route.Corners.Length + "; waypoint="
                        + (route.Next < route.Corners.Length
                            ? NpcDryRoute.Position(route.Corners[route.Next])
                            : "arrived"));
        }

        /// <summary>
        /// Wraps the core builder with a stopwatch. The finally block records the elapsed time
        /// whether the core returns true, returns false or throws.
        /// </summary>
        private bool TryBuildBedDetourTarget(Bed bed, ZDOID bedId, Vector3 sleep, Vector3 forward, Vector3 side,
            Vector3 center, float radius, Vector3 home, float homeRadius, out NpcBedTarget target, out string reason)
        {
            Stopwatch timer = Stopwatch.StartNew();
            try
            {
                return TryBuildBedDetourTargetCore(bed, bedId, sleep, forward, side, center, radius, home,
                    homeRadius, out target, out reason);
            }
            finally
            {
                _lastBedDetourMilliseconds = timer.Elapsed.TotalMilliseconds;
            }
        }
        private const string BathAnimation = "emote_sit";
        private const float TavernCallRange = 10f;
        private const float TavernConversationRange = 10f;
        private const int WorkCandidateLimit = 64;
        private const float ArrivalDistance = 0.75f;
        private const float HomeArrivalDistance = 1f;
        private const float TerritoryPathEpsilon = 0.15f;
        private const float ApproachFloorBelowTolerance = 1.75f;
        private const float ApproachFloorAboveTolerance = 0.75f;
        private const int DestinationAttempts = 12;
        private const float DefaultIdleMinSeconds = 2f;
        private const float DefaultIdleMaxSeconds = 6f;
        private const float DefaultWanderMinSeconds = 5f;
        private const float DefaultWanderMaxSeconds = 30f;
        private const float SeatArrivalDistance = 0.55f;
        private const float SeatedFoodReach = 2.1f;
        private const float SeatRpcTimeoutSeconds = 5f;
        private const float CasualSitMinSeconds = 15f;
        private const float CasualSitMaxSeconds = 40f;
        private const float DinnerSitMinSeconds = 75f;
        private const float DinnerSitMaxSeconds = 210f;
        private const float FoodRpcTimeoutSeconds = 5f;
        private const float FoodRetrySeconds = 30f;
        /// <summary>
        /// Set by TryBuildBedDetourTarget and read by DescribeBedDetour.
        /// </summary>
        private double _lastBedDetourMilliseconds;
        private const float BedArrivalDistance = 0.65f;
        private const float BedRpcTimeoutSeconds = 5f;
        private const float BedRetrySeconds = 30f;
        private const float HarlotFollowTimeoutSeconds = 120f;
        private const float HarlotArrivalDwellSeconds = 2f;
        private const float HarlotCompletionPoseSeconds = 5f;
        private const float ConversationDistance = 1.6f;
        private const float ConversationSearchDistance = 5f;
        private const float ConversationCooldownSeconds = 30f;
        private const float AutomaticPointVerticalSearch = 20f;
        private const float NavigationPreparationSeconds = 10f;
        private const float NavigationPreparationRetrySeconds = 1f;
        private const float NavigationPreparationCooldownSeconds = 20f;
        private const string BedAnimation = "attach_bed";
        /// <summary>
        /// ZDO key shared with other types in the assembly, which is why it is internal.
        /// </summary>
        internal const string PoseExitFixture = "RPNPC_PoseExitFixture";
        private const string InteractAnimation = "interact";
        private const int ZSyncBoolBaseHash = 438569;

        private int _smithChoreCursor;
        private int _smithFurnaceCursor;
        private float _nextCommittedInteractionReply;

        private CookingStation _displayCookingStation;
        private string _displayCookingLease;
        private float _displayCookingCheck;
        private float _displayCookingTake;
        private bool _displayCookingTaken;
        private float _displayCookingEnd;
        private bool _homeCookingDisplay;
        private bool _homeCookingAttempted;

        private bool _counterReturnPending;
        private float _nextCounterReturnTry;
        private float _counterReturnUntil;
        private Vector3 _counterReturnAnchor;
        private bool _departing;
        private string _lastDryRouteFailure;
        private float _lastDryRouteFailureAt;
        private bool _dryRouteDiagnosticsSuppressed;
        private RaycastHit _drySupportHit;
        private string _drySupportReason;
        private Vector3 _lastDryRoutePoint;
        private bool _hasDryRouteSample;
        private bool _fishingTravel;
        private bool _fishingPose;
        private bool _hasFishingSite;
        private float _fishingNext;
        private float _fishingUntil;
        private float _fishingGesture;
        private Vector3 _fishingFloor;
        private Vector3 _fishingCast;
        private ItemDrop.ItemData _fishingRod;
        private ItemDrop.ItemData _retiringFishingRod;
        private float _retiringFishingRodUntil;
        private int _fishingSearchPage;
        private float _fishingSearchLog;
        private int _fishingCastPhase;
        private float _fishingCastUntil;
        private float _fishingReleaseUntil;
        private string _fishingDrawState;
        private bool _fishingWindStopped;
        private float _fishingFloorCheck;
        private float _nextFishingRodCheck;
        private float _nextFishingWeatherRemark;
        private float _nextFishingWeatherErrand;
        private bool _fishingSeatPending;

        private float _nextFuelStockCheck;
        private float _nextFuelStockWarning;
        private string _observedFuelShortage;
        private Vector3 _observedFuelCenter;
        private float _observedFuelRadius;

        private bool _missingHarlotBedFallback;
        private float _nextMissingBedRemark;

        private HomeMealPlan _homeMealPlan;
        private NpcWorkActivity _homeServingActivity;
        private float _nextHomeServing;
        private int _homeChairCursor;
        private float _bathUntil;
        private float _nextBathTime;
        private CraftingStation _homeKitchenStation;
        private bool _homeKitchenPose;
        private float _homeFeastVisitUntil;
        private float _nextPatronArrivalScan;
        private float _nextPatronGreetingTry;
        private NpcSeatTarget _pendingSeatChange;
        private long _pendingSeatChangeToken;
        private float _pendingSeatChangeUntil;
        private float _nextSeatChange;
        private int _seatChangeSearchCursor;
        private string _seatChangeStatus;
        private string _seatChangeFailureReply;
        private float _nextPoseExitRetry;
        private float _nextPoseExitLog;
        private int _poseExitProbe;
        private string _poseExitFailure;
        private string _savedPoseExitFailure;
        private bool _poseExitIsBed;
        private string _recoveryPoseAnimation;
        private Quaternion _recoveryPoseRotation;
        private Rigidbody _recoveryPoseBody;
        private NpcRefuelTask _refuelTask;

        private float _nextRefuelCheck;
        private int _refuelCandidateCursor;
        private float _refuelStoreWaitUntil;
        private float _nextScheduleDiagnostic;
        private string _lastScheduleDiagnostic;
        private float _nextSeatedMealCheck;
        private bool _requireCoveredSeat;
        private bool _routineRest;
        private bool _rainShelter;
        private bool _shelterWalking;
        private float _nextRainCheck;
        private float _nextShelterSearch;
        private float _nextShelterRemark;
        private float _shelterUntil;
        private float _nextRestCheck;
        private float _nextRoutineSeat;
        private float _restUntil;
        private float _restSettledUntil;
        private Vector3 _shelterCenter;
        private Vector3 _shelterPoint;
        private float _shelterRadius;
        private int _roofSeatCursor;
        private int _shelterPieceCursor;
        private float _shelterPiecesUntil;
        private float _shelterPiecesRadius;
        private Vector3 _shelterPiecesCenter;
        private float _nextCounterRoofCheck;
        private bool _counterRoofCovered;
        private Vector3 _counterRoofPoint;

        private bool _skaldPerformance;
        private bool _skaldInternalTransition;
        private float _skaldPreparingUntil;
        private float _nextSkaldPreparationRoute;
        private Vector3 _skaldStage;
        private Vector3 _skaldForward;
        private float _skaldStageRadius;
        private float _nextSleepRetryHomeCheck;
        private bool _scheduledSleepAttempt;
        private NpcSocialActivity _social;
        private bool _socialDuty;
        private bool _socialTravelling;
        private float _socialRetry;
        private NpcSocialSchedule _socialDutySettings;
        private float _nextSocialGesture;
        private float _socialGestureUntil;
        private float _nextSeatedDrink;
        private float _seatedDrinkUntil;
        private NpcLocalWalkRoute _socialWalkRoute;

        /// <summary>
        /// True only when the character exists and is alive and the resident is free of every
        /// listed activity. Those are: not resting in bed, no water recovery, no world reaction, no
        /// harlot service, no social target, no conversation inviter, no trade customer, and no
        /// danger at its own position.
        /// </summary>
        internal bool CanSpeakArrival => m_character != null && !m_character.IsDead() && !IsRestingInBed
            && !IsRecoveringFromWater && !_worldReactionActive && !_harlotService && Social.Target == null
            && ConversationInviter == null && !NpcProfessionProtocol.HasActiveTradeCustomer(_npc)
            && !IsDangerEventAt(transform.position);

        private int _strandedFailures;
        private float _strandedSince;
        private float _strandedLast;
        private float _recoveryCheck;
        private float _recoveryAfter;
        private Vector3 _strandedOrigin;

        private bool _tavernRoomConversation;
        private Vector3 _tavernRoomAnchor;
        private float _nextTavernContact;
        /// <summary>
        /// Static, so every resident shares this value.
        /// </summary>
        private static ZoneSystem _servingWorld;
        private float _nextServingScan;
        private int _servingSeatCursor;
        private TavernServing _pendingTavernServing;
        private float _pendingServingUntil;
        private int _servingPlayerCursor;
        private int _servingInspectedSeats;
        private int _servingLocalSeats;

        /// <summary>
        /// Static array shared by all residents rather than held per instance.
        /// </summary>
        private static RoleplayNpc[] _trafficResidents;
        private float _trafficProbeAfter;
        private float _nextTrafficRequest;
        private Vector3 _trafficStep;
        private Vector3 _trafficHeading;
        private bool _hasTrafficStep;
        private bool _trafficDetour;
        private Vector3 _trafficDetourPoint;
        private float _trafficDetourUntil;
        private float _nextTrafficDetour;
        private Vector3 _trafficRejoinPoint;
        private bool _trafficHasRejoin;
        private float _nextTrafficLegCheck;
        private int _trafficDetourProbe;
        private Vector3 _trafficHistoryTarget;
        private bool _hasTrafficHistoryTarget;

        private bool _waterRecovery;
        private float _waterSince;
        private float _waterProgressAt;
        private float _waterSearchAt;
        private float _dryRecordAt;
        private float _waterRescueAt;
        private Vector3 _waterProgressPosition;
        private Vector3 _waterLanding;
        private int _waterCorner;
        private int _waterSearchPage;

        private NpcWorkActivity _workActivity;
        private float _nextWorkActivity;
        private float _nextWorkPushReply;
        private float _workCustomerCheck;
        private bool _workCraftingPose;
        /// <summary>
        /// TryBathMaintenance stops inspecting fixtures once this reaches zero.
        /// </summary>
        private int _workPathProbeBudget;
        private int _workCandidateCursor;
        private float _nextCachedWorkTask;
        private float _nextWorkRouteLog;
        private float _workScanRetry;
        private int _workFixtureCursor;
        private float _nextWorkDoorCheck;
        private bool _workFallbackRequested;
        private bool _tryingAlternateWork;
        private float _workHomeFallbackUntil;
        private float _workFallbackPlanningUntil;
        private float _nextWorkFallbackScan;
        private float _workFallbackRetryNotBefore;
        private Vector3 _workFallbackAnchor;
        private NpcProfession _workFallbackProfession;
        /// <summary>
        /// Checked right after a supply attempt. When it is set, the failed fixture is not marked.
        /// </summary>
        private bool _workRouteDeferred;
        private float _nextWorkSocial;
        private bool _checkingWorkRoute;
        private bool _checkingHarlotRoute;
        private bool _checkingSkaldRoute;
        private bool _professionSeatDuty;

        /// <summary>
        /// Owning resident. Its view's ZDO holds the persisted bath exit state, which is why the
        /// bath methods check it for null, validity and ownership.
        /// </summary>
        private RoleplayNpc _npc;
        private ResidentState _state;
        private float _stateTimer;
        private Vector3 _destination;
        private bool _hasDestination;
        private float _returnRetryTimer;
        private Vector3 _progressSamplePosition;
        private float _progressSampleTimer;
        private float _stalledSeconds;
        private float _lastProgressDistance;
        private float _noApproachSeconds;
        private bool _verticalRouteKickActive;
        private float _foodRetryTimer;
        private NpcEatingTarget _foodTarget;
        private long _foodLeaseToken;
        private NpcSeatTarget _seatTarget;
        private long _seatLeaseToken;
        private bool _isSeated;
        private float _sitTimer;
        private Rigidbody _seatBody;
        private bool _seatBodyUsedGravity;
        private bool _seatBodyWasKinematic;
        private Collider[] _npcSeatColliders;
        private Collider[] _chairSeatColliders;
        private string _seatAnimation;
        private Chair _recentlyFailedChair;
        private float _failedChairRetryAfter;
        private string _pointOfInterestType;
        private Vector3 _pointOfInterestForward;
        private float _pointOfInterestAnimationTimer;
        private bool _wasOwner;
        private NpcBedTarget _bedTarget;
        private long _bedLeaseToken;
        private bool _isSleeping;
        private float _bedRetryTimer;
        private Rigidbody _sleepBody;
        private bool _sleepBodyUsedGravity;
        private bool _sleepBodyWasKinematic;
        private Collider[] _npcSleepColliders;
        private Collider[] _bedSleepColliders;
        private string _activityAnimation;
        private bool _harlotService;
        private bool _harlotServiceCompleted;
        private long _harlotServicePeer;
        private float _harlotServiceTimer;
        private float _harlotArrivalDwell;
        private float _conversationCooldownTimer;
        private string _lastConversationLine;
        private float _doorRetryTimer;
        private int _doorAttempts;
        private float _nextWorldReactionCheck;
        private float _professionRetryAfter;
        private bool _worldReactionActive;
        private string _worldReactionKind;
        private bool _navigationPreparationPending;
        private float _navigationPreparationDeadline;
        private float _navigationPreparationRetryAfter;
        private Vector3 _navigationPreparationOrigin;
        private Pathfinding _navigationPreparationSource;
        private string _lastScheduledPointType;
        private Chair _lastScheduledChair;
        /// <summary>
        /// Static mask shared across all instances.
        /// </summary>
        private static int _solidMask;

        private Vector3 _kitchenWorkPosition;
        private int _seatSearchCursor;
    }
}
