using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI : BaseAI
    {
        private sealed partial class WorkActivityHost : INpcWorkActivityHost
        {
            /// <summary>
            /// Pushed work goes to the AI's interruption path. Otherwise the resident goes idle,
            /// and a counter return is queued only when the activity reports it completed, so
            /// unfinished work ends in plain idle.
            /// </summary>
            public void Finish(bool pushed)
            {
                if (pushed) _ai.InterruptPushedWork();
                else { _ai.EnterIdle(); if (_activity.Completed) _ai.QueueCounterReturn(); }
            }
            public void Cancelled(NpcWorkActivity activity) { _ai.WorkActivityCancelled(activity); }
        }
        /// <summary>
        /// Mutable record of one route toward a work fixture; it carries data only and has no logic
        /// of its own.
        /// </summary>
        private sealed class WorkRoute
        {
            internal Transform Fixture;
            internal Vector3 FixturePosition;
            internal Vector3 Origin;
            internal Vector3 Center;
            internal Vector3 Approach;
            internal float Radius;
            internal float Length;
            internal float Until;
            internal int Probe;
            internal bool Complete;
            internal bool Success;
            internal string Reason;
        }
        /// <summary>
        /// Every member has an explicit value, so reordering or inserting names leaves existing
        /// numbers unchanged; a new state needs an unused value.
        /// </summary>
        private enum ResidentState
        {
            Idle = 0, Wander = 1, MovingToConversation = 2, Conversing = 3,
            ReservingSeat = 4, MovingToSeat = 5, Sitting = 6, ReservingFood = 7,
            ConsumingFood = 8, Eating = 9, ReservingBed = 10, MovingToBed = 11,
            Sleeping = 12, MovingToPointOfInterest = 13, AtPointOfInterest = 14,
            ReturningHome = 15, MovingToFuelStore = 16, CollectingFuel = 17,
            MovingToFireplace = 18, Refuelling = 19
        }
        /// <summary>
        /// Waits 2.2 seconds, then checks departure rules, clears bed claims and destroys the
        /// resident. Every outcome that gets past the scene check sends a reply to the requester.
        /// </summary>
        private IEnumerator WaitThenDepart(ZNetScene world, long requester)
        {
            try
            {
                yield return new WaitForSeconds(2.2f);
                // If the scene was unloaded or replaced during the wait, the coroutine stops
                // without replying.
                if (world == null || ZNetScene.instance != world) yield break;
                string reason;
                if (!CanDepart(out reason))
                {
                    NpcAdminProtocol.ReplyAfterDelay(requester, false,
                        "Departure cancelled: " + reason);
                    yield break;
                }
                int holders;
                // Bed claims are cleared before anything is destroyed, so a failure here keeps the
                // resident intact and no bed is left claimed by a removed resident.
                if (!NpcBedProtocol.ClearResidentAssignments(_npc, out holders))
                {
                    NpcAdminProtocol.ReplyAfterDelay(requester, false,
                        "Departure cancelled: bed assignments could not be cleared.");
                    yield break;
                }
                // The name is read before the network view is destroyed on the next lines.
                var name = _npc.DisplayName;
                _npc.DestroyWardrobe();
                _npc.View.Destroy();
                NpcAdminProtocol.ReplyAfterDelay(requester, true,
                    "'" + name + "' departed through the veil and was permanently removed.");
            }
            finally
            {
                // Runs on every early exit, on an exception and at the normal end, so the
                // departure flag never stays set after this coroutine finishes.
                _departing = false;
            }
        }
    }

    /// <summary>
    /// Per-frame token shared by all callers: the first call in a frame returns true and later
    /// calls in that frame return false. This allows at most one background scan per frame across
    /// every resident.
    /// </summary>
    internal static class NpcBackgroundScans
    {
        /// <summary>
        /// Starts at -1 so the very first call succeeds whatever the current frame count is.
        /// </summary>
        private static int _frame = -1;
        internal static bool TryAcquire()
        {
            if (_frame == Time.frameCount) return false;
            _frame = Time.frameCount;
            return true;
        }
    }

    /// <summary>
    /// The prefix stores a Stopwatch timestamp in the Harmony state, and the postfix measures how
    /// long the AI update took.
    /// </summary>
    [HarmonyPatch(typeof(RoleplayNpcAI), "UpdateAI")]
    internal static class NpcSlowUpdateLog
    {
        private static float _nextReport;
        private static void Prefix(out long __state) { __state = Stopwatch.GetTimestamp(); }
        private static void Postfix(RoleplayNpcAI __instance, long __state)
        {
            // Ticks are converted to milliseconds. With a Frequency of 10,000,000, a difference of
            // 200,000 ticks gives 20 ms, which is over the 15 ms limit.
            var ms = (Stopwatch.GetTimestamp() - __state) * 1000.0 / Stopwatch.Frequency;
            // Fast updates return before the GetComponent lookup. Report measures again, so the
            // logged time also includes that lookup.
            if (ms < 15.0 || Time.unscaledTime < _nextReport) return;
            var npc = __instance.GetComponent<RoleplayNpc>();
            Report(__state, (npc == null ? "Resident" : npc.DisplayName) + ": AI update; state=" + __instance.StateName);
        }
        /// <summary>
        /// The rate limit is shared with the profession patch. After one warning, all warnings from
        /// either patch are dropped, not queued, for 10 unscaled seconds.
        /// </summary>
        internal static void Report(long started, string activity)
        {
            var ms = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            if (ms < 15.0 || Time.unscaledTime < _nextReport) return;
            _nextReport = Time.unscaledTime + 10f;
            RoleplayNPCPlugin.Log.LogWarning("[Performance] " + activity + " took " + ms.ToString("F1") + "ms");
        }
    }

    /// <summary>
    /// Times each profession scheduler tick and reports through the same 15 ms limit and the same
    /// shared 10-second rate limit.
    /// </summary>
    [HarmonyPatch(typeof(NpcProfessionProtocol), nameof(NpcProfessionProtocol.Tick))]
    internal static class NpcSlowProfessionLog
    {
        private static void Prefix(out long __state) { __state = Stopwatch.GetTimestamp(); }
        private static void Postfix(long __state) { NpcSlowUpdateLog.Report(__state, "Profession scheduler"); }
    }

    /// <summary>
    /// Gives a suitable barber a child Chair, named SeatName, that copies the barber's attach
    /// settings, so seating code can treat the barber as a chair.
    /// </summary>
    internal static class NpcBarberSeats
    {
        private const string SeatName = "__RPNPC_BarberSeat";

        internal static void RegisterLoaded()
        {
            foreach (var barber in UnityEngine.Object.FindObjectsByType<Barber>(FindObjectsSortMode.None))
                Ensure(barber);
        }

        internal static void Register(GameObject root)
        {
            foreach (var barber in root.GetComponentsInChildren<Barber>()) Ensure(barber);
        }

        /// <summary>
        /// Returns null for a null barber, a missing attach point, an inactive object, an invalid
        /// view, more than one Barber under the view, or a barber on a ship. Otherwise it finds or
        /// creates the seat and copies the barber's settings again on every call.
        /// </summary>
        internal static Chair Ensure(Barber barber)
        {
            if (barber == null || barber.m_attachPoint == null || !barber.gameObject.activeInHierarchy)
                return null;
            var view = barber.GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid() ||
                view.GetComponentsInChildren<Barber>().Length != 1 ||
                barber.GetComponentInParent<Ship>() != null)
                return null;
            var holder = barber.transform.Find(SeatName);
            if (holder == null)
            {
                // The object is created inactive, so the Chair's Awake is deferred until after
                // Configure. The component stays disabled, so it never receives Start or Update.
                var created = new GameObject(SeatName);
                created.SetActive(false);
                created.transform.SetParent(barber.transform, false);
                var chair = created.AddComponent<Chair>();
                chair.enabled = false;
                holder = created.transform;
                Configure(chair, barber);
                created.SetActive(true);
            }
            // A child with the seat name but no Chair yields null.
            var registered = holder.GetComponent<Chair>();
            if (registered != null) Configure(registered, barber);
            return registered;
        }

        private static void Configure(Chair chair, Barber barber)
        {
            chair.m_attachPoint = barber.m_attachPoint;
            chair.m_attachAnimation = barber.m_attachAnimation;
            chair.m_detachOffset = barber.m_detachOffset;
            chair.m_useDistance = barber.m_useDistance;
            chair.m_inShip = false;
        }

        /// <summary>
        /// Requires both the reserved name and a Barber parent, so an ordinary chair is never
        /// treated as a barber seat.
        /// </summary>
        internal static bool IsSeat(Chair chair)
        {
            return chair != null && chair.gameObject.name == SeatName &&
                chair.GetComponentInParent<Barber>() != null;
        }

        /// <summary>
        /// Only players are checked: the seat counts as occupied when any player stands within 0.1
        /// m of the attach point.
        /// </summary>
        internal static bool IsOccupied(Chair chair)
        {
            return IsSeat(chair) && chair.m_attachPoint != null &&
                Player.GetClosestPlayer(chair.m_attachPoint.position, 0.1f) != null;
        }

        /// <summary>
        /// Ordinary chairs are always allowed. A barber seat is allowed only outside work, social
        /// and sleep time, and only when its attach point lies within the home radius, measured in
        /// XZ.
        /// </summary>
        internal static bool CanUseAtHome(RoleplayNpc npc, Chair chair)
        {
            if (!IsSeat(chair)) return true;
            return npc != null && !NpcProfessionProtocol.ShouldRemainAtWork(npc) &&
                !NpcSocialSchedule.IsSocialTime(npc) && !NpcSchedule.IsSleepTime(npc) &&
                Utils.DistanceXZ(NpcSeatingProtocol.GetAttachPosition(chair), npc.HomePosition) <= npc.HomeRadius;
        }
    }

    internal static class NpcBathFuel
    {
        internal static bool IsBath(Component fixture)
        {
            var view = fixture == null ? null : fixture.GetComponentInParent<ZNetView>();
            // Compares the owning ZDO's prefab hash with the stable hash of the bathtub prefab
            // name.
            return view != null && view.IsValid() && view.GetZDO().GetPrefab() == "piece_bathtub".GetStableHashCode();
        }

        internal static bool NeedsFuel(Piece piece)
        {
            // True only for a bath whose child Fireplace the fuel supply reports as needing fuel.
            return IsBath(piece) && NpcFuelSupply.NeedsFuel(piece.GetComponentInChildren<Fireplace>());
        }
    }

    internal static class NpcBathPolicy
    {
        /// <summary>
        /// Bath durations and the cooldown, in seconds.
        /// </summary>
        internal const float MinSeconds = 30f, MaxSeconds = 60f, CooldownSeconds = 300f;
        /// <summary>
        /// A non-finite input becomes 2. The result is clamped to [1, 3] for baths and to [1, 1.75]
        /// otherwise. For example, 2.5 stays 2.5 for a bath but becomes 1.75 for a seat, and 0.4
        /// becomes 1.
        /// </summary>
        internal static float SeatUseDistance(float nativeDistance, bool bath)
        {
            if (float.IsNaN(nativeDistance) || float.IsInfinity(nativeDistance)) nativeDistance = 2f;
            return Math.Min(bath ? 3f : 1.75f, Math.Max(1f, nativeDistance));
        }
        /// <summary>
        /// For a bath, the base (useDistance + 0.15 - arrival, at least 0.2) is scaled by (ring +
        /// 1) / 4. With a use distance of 2 and an arrival of 0.5, the base is 1.65, ring 0 gives
        /// 0.4125 and ring 3 gives 1.65. Other seats use fixed radii, and any ring outside 0-2 gets
        /// 1.5.
        /// </summary>
        internal static float ApproachRadius(int ring, float useDistance, float arrivalDistance, bool bath)
        {
            return bath
                ? Math.Max(0.2f, useDistance + 0.15f - arrivalDistance) * (ring + 1) / 4f
                : ring == 2 ? 1.3f : ring == 1 ? 0.95f : ring == 0 ? 0.65f : 1.5f;
        }
        /// <summary>
        /// Each bound is widened by 0.28. A point exactly on a widened edge still counts as inside.
        /// </summary>
        internal static bool OutsideFootprint(float x, float z, float minX, float maxX, float minZ, float maxZ)
        {
            const float Wall = 0.28f;
            return x < minX - Wall || x > maxX + Wall || z < minZ - Wall || z > maxZ + Wall;
        }
    }

    /// <summary>
    /// Builds diagnostic lines about what a resident's standing capsule would overlap at candidate
    /// points. It allows at most 12 queries, at most 6 of them for placement stages, and at most 16
    /// collider details over the object's lifetime.
    /// </summary>
    internal sealed class NpcBedAdmissionInspection
    {
        private readonly Character _self;
        private readonly ZDOID _source;
        private readonly List<string> _lines;
        private int _queries;
        private int _placementQueries;
        private readonly HashSet<int> _shown = new HashSet<int>();
        private readonly HashSet<string> _samples = new HashSet<string>();

        internal NpcBedAdmissionInspection(Character self, ZDOID source, List<string> lines)
        {
            _self = self; _source = source; _lines = lines;
        }

        internal void Standing(string stage, Vector3 point)
        {
            var key = stage + NpcDryRoute.Position(point);
            var placement = stage.StartsWith("placement");
            // && binds tighter than ||. A key is added to _samples only when neither cap has been
            // hit, so a repeated stage and position is skipped.
            if (placement && _placementQueries >= 6 || _queries >= 12 || !_samples.Add(key)) return;
            _queries++; if (placement) _placementQueries++;
            Vector3 bottom, top; float radius;
            if (!NpcStandingCapsule.TryGet(_self, point, out bottom, out top, out radius))
            { _lines.Add("[BED BODY] " + stage + "; unsupported body shape"); return; }
            var layers = LayerMask.GetMask("Default", "Default_small", "static_solid",
                "piece", "terrain", "vehicle", "character", "character_net");
            // A fresh array is used on each call. A count equal to 64 is flagged as saturated,
            // because more overlaps may have been cut off.
            var hits = new Collider[64];
            var count = Physics.OverlapCapsuleNonAlloc(bottom, top, radius, hits, layers, QueryTriggerInteraction.Ignore);
            var hitIds = new List<string>();
            // Unused slots of the fresh array stay null, so looping over the full length with null
            // checks is the same as using count.
            for (var i = 0; i < hits.Length; i++) if (hits[i] != null && hitIds.Count < 16) hitIds.Add(hits[i].GetInstanceID().ToString());
            _lines.Add("[BED BODY] " + stage + "; root=" + NpcDryRoute.Position(point) +
                "; bottom=" + NpcDryRoute.Position(bottom) + "; top=" + NpcDryRoute.Position(top) +
                "; radius=" + NpcDryRoute.Number(radius) + "; source=" + _source + "; hits=" + count +
                "; hitInstances=" + string.Join(",", hitIds.ToArray()) +
                (count == hits.Length ? "; saturated=True" : string.Empty));
            foreach (var hit in hits)
            {
                // Skips the resident's own colliders. _shown persists between calls, so each
                // collider is described once per inspection.
                if (hit == null || _self != null && hit.GetComponentInParent<Character>() == _self ||
                    _shown.Count >= 16 || !_shown.Add(hit.GetInstanceID())) continue;
                var view = hit.GetComponentInParent<ZNetView>();
                var zdo = view == null ? null : view.GetZDO();
                var bed = hit.GetComponentInParent<Bed>();
                var piece = hit.GetComponentInParent<Piece>();
                var path = hit.transform.name;
                var parent = hit.transform.parent;
                // Prefixes up to five ancestor names to build a short hierarchy path.
                for (var depth = 0; parent != null && depth < 5; depth++, parent = parent.parent)
                    path = parent.name + "/" + path;
                _lines.Add("[BED COLLIDER] at=" + stage + "; instance=" + hit.GetInstanceID() +
                    "; name=" + hit.name + "; piece=" + (piece == null ? "none" : piece.name) +
                    "; hierarchy=" + path + "; viewValid=" + (view != null && view.IsValid()) +
                    "; id=" + (zdo == null ? "none" : zdo.m_uid.ToString()) +
                    "; source=" + _source + "; isSource=" + (view != null && view.IsValid() && zdo != null && zdo.m_uid == _source) +
                    "; min=" + NpcDryRoute.Position(hit.bounds.min) + "; max=" + NpcDryRoute.Position(hit.bounds.max) +
                    "; bedAttach=" + (bed == null || bed.m_spawnPoint == null ? "none" : NpcDryRoute.Position(bed.m_spawnPoint.position)));
            }
        }
    }

    internal static class NpcBedDiagnostics
    {
        /// <summary>
        /// Read-only report comparing the saved bed id with loaded objects, then listing candidate
        /// beds, including inactive ones; no assignment is changed.
        /// </summary>
        internal static string Describe(RoleplayNpc npc)
        {
            if (npc == null) return "\n[BED] resident unavailable";
            var result = new System.Text.StringBuilder();
            var saved = npc.AssignedBedId;
            var manager = ZDOMan.instance;
            // With no ZDO manager, the saved record reports as missing.
            var savedZdo = manager == null ? null : manager.GetZDO(saved);
            var savedObject = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(saved);
            result.Append("\n[BED] npcIdentity=").Append(npc.UniqueId)
                .Append(" server=").Append(ZNet.instance != null && ZNet.instance.IsServer())
                .Append(" npcViewValid=").Append(npc.View != null && npc.View.IsValid())
                .Append(" npcOwner=").Append(npc.View != null && npc.View.IsValid() && npc.View.IsOwner());
            result.Append("\n[BED] savedId=").Append(saved)
                .Append(" recordPrefabHash=").Append(savedZdo == null ? "missing" : savedZdo.GetPrefab().ToString())
                .Append(" recordClaim=").Append(NpcBedProtocol.GetRawAssignedNpc(savedZdo))
                .Append(" instance=").Append(savedObject == null ? "not loaded" : savedObject.name);
            if (savedObject != null)
            {
                var bed = savedObject.GetComponentInChildren<Bed>(true);
                result.Append(" validation=").Append(Validation(bed, saved));
            }

            var beds = UnityEngine.Object.FindObjectsByType<Bed>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            var matches = 0; var usable = 0; var near = 0; var shown = 0;
            for (var i = 0; i < beds.Length; i++)
            {
                var bed = beds[i];
                if (bed == null) continue;
                var view = bed.GetComponentInParent<ZNetView>();
                var zdo = view == null ? null : view.GetZDO();
                var claim = NpcBedProtocol.GetRawAssignedNpc(zdo);
                // An empty resident id never matches a claim.
                var claimed = !string.IsNullOrEmpty(npc.UniqueId) && claim == npc.UniqueId;
                var distance = Utils.DistanceXZ(bed.transform.position, npc.HomePosition);
                var nearHome = distance <= npc.HomeRadius;
                if (nearHome) near++;
                // A claimed bed counts as usable only when TryGetBedView succeeds.
                ZNetView fixtureView; ZDO fixtureZdo; var live = NpcBedProtocol.TryGetBedView(bed, out fixtureView, out fixtureZdo);
                if (claimed) { matches++; if (live) usable++; }
                // Details are capped at 12 beds, but every counter still covers all beds that were
                // found.
                if ((claimed || nearHome || zdo != null && zdo.m_uid == saved) && shown < 12)
                {
                    shown++;
                    result.Append("\n[BED candidate] ").Append(bed.name)
                        .Append(" id=").Append(zdo == null ? "none" : zdo.m_uid.ToString())
                        .Append(" claim=").Append(string.IsNullOrEmpty(claim) ? "unassigned" : claim)
                        .Append(" homeDistance=").Append(distance.ToString("F1"))
                        .Append(" validation=").Append(Validation(bed, zdo == null ? ZDOID.None : zdo.m_uid));
                }
            }
            result.Append("\n[BED summary] discoveredIncludingInactive=").Append(beds.Length)
                .Append(" nearHome=").Append(near)
                .Append(" matchingClaims=").Append(matches)
                .Append(" usableMatches=").Append(usable)
                .Append(" (details capped at 12; no assignments changed)");
            return result.ToString();
        }

        /// <summary>
        /// Checks run in order and the first failure is returned; "usable" requires the parent ZDO
        /// id to equal the expected id.
        /// </summary>
        internal static string Validation(Bed bed, ZDOID expected)
        {
            if (bed == null) return "no Bed component";
            if (bed.m_spawnPoint == null) return "missing spawn point";
            if (!bed.gameObject.activeInHierarchy) return "inactive object";
            if (bed.GetComponentInParent<Ship>() != null) return "on ship";
            var view = bed.GetComponentInParent<ZNetView>();
            if (view == null) return "missing parent ZNetView";
            if (!view.IsValid()) return "invalid ZNetView";
            var zdo = view.GetZDO();
            if (zdo == null) return "missing ZDO";
            if (zdo.m_uid != expected) return "parent ZDO ID mismatch";
            return "usable";
        }
    }

    internal static class NpcBedExitAttachment
    {
        /// <summary>
        /// True only when the fixture is loaded with a valid view of the same id, exactly one
        /// non-rigidbody Bed of that view has its spawn point within 0.1 m of origin, and no Chair
        /// of that view has its attach point that close.
        /// </summary>
        internal static bool IsVerified(Vector3 origin, ZDOID fixture)
        {
            var loaded = !fixture.IsNone() && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(fixture) : null;
            if (loaded == null) return false;
            var view = loaded.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO().m_uid != fixture) return false;
            var attachments = 0;
            foreach (var bed in loaded.GetComponentsInChildren<Bed>(true))
                if (bed.m_spawnPoint != null && bed.GetComponentInParent<ZNetView>() == view &&
                    bed.GetComponentInParent<Rigidbody>() == null &&
                    Vector3.Distance(bed.m_spawnPoint.position, origin) <= .1f) attachments++;
            if (attachments != 1) return false;
            foreach (var chair in loaded.GetComponentsInChildren<Chair>(true))
                if (chair.m_attachPoint != null && chair.GetComponentInParent<ZNetView>() == view &&
                    Vector3.Distance(chair.m_attachPoint.position, origin) <= .1f) return false;
            return true;
        }
    }

    /// <summary>
    /// Watches the animator after a bed pose ends. Once the exit is committed, it snaps a lingering
    /// bed animation to Movement and resets the cloth. It gives up after 4 unscaled seconds, on
    /// another pose, on a replacement exit, or when an unrelated state plays.
    /// </summary>
    internal sealed class NpcBedExitPresentation : MonoBehaviour
    {
        private static readonly int Movement = Animator.StringToHash("Base Layer.Movement");
        private ZNetView _view;
        private Character _character;
        private Animator _animator;
        private bool _observedBed;
        private float _clearedAt = -1f;
        private void Awake()
        {
            _view = GetComponent<ZNetView>(); _character = GetComponent<Character>();
            _animator = GetComponentInChildren<Animator>();
        }
        /// <summary>
        /// Also used as the reset helper that ends the current observation.
        /// </summary>
        private void OnDisable() { _observedBed = false; _clearedAt = -1f; }
        private void LateUpdate()
        {
            if (_view == null || !_view.IsValid() || _animator == null || _animator.runtimeAnimatorController == null ||
                _animator.layerCount == 0 || _character == null || _character.IsDead())
            { OnDisable(); return; }
            if (HasOtherPose() || RoleplayNpcAI.HasBedExitReplacement(_view.GetZDO())) { OnDisable(); return; }
            // While the bed flag is set, the resident is marked as seen in bed and the clear timer
            // is restarted.
            if (Bool("attach_bed")) { _observedBed = true; _clearedAt = -1f; return; }
            if (!_observedBed) return;
            // The first frame after the flag clears starts the timer, and 4 seconds later the
            // watch stops.
            if (_clearedAt < 0f) _clearedAt = Time.unscaledTime;
            else if (Time.unscaledTime - _clearedAt > 4f) { OnDisable(); return; }
            var state = _animator.GetCurrentAnimatorStateInfo(0);
            var transitioning = _animator.IsInTransition(0);
            var next = transitioning ? _animator.GetNextAnimatorStateInfo(0) : state;
            // If the current or next state is neither a bed state nor Movement, another animation
            // has taken over and the watch stops.
            if (!BedState(state) && state.fullPathHash != Movement ||
                transitioning && !BedState(next) && next.fullPathHash != Movement) { OnDisable(); return; }
            // Waits, for up to the 4-second window, for the exit to be committed.
            if (!RoleplayNpcAI.IsBedExitCommitted(_view.GetZDO())) return;
            // Resets first, so the snap and the cloth reset happen once per observation.
            OnDisable();
            if (!_animator.HasState(0, Movement)) return;
            // Snaps only while still in a bed state; Update(0) applies the new state at once. If
            // there is no Movement state, the method returns earlier and the cloth is not reset.
            if (BedState(state) || transitioning && BedState(next)) { _animator.Play(Movement, 0, 0f); _animator.Update(0f); }
            NpcBedExitCloth.Reset(gameObject);
        }
        /// <summary>
        /// A missing parameter reads as false instead of being queried on the animator.
        /// </summary>
        private bool Bool(string name)
        {
            foreach (var parameter in _animator.parameters)
                if (parameter.name == name && parameter.type == AnimatorControllerParameterType.Bool)
                    return _animator.GetBool(name);
            return false;
        }
        /// <summary>
        /// True when any other attach_ or emote_ bool is set, or when the crafting integer is not
        /// zero.
        /// </summary>
        private bool HasOtherPose()
        {
            foreach (var parameter in _animator.parameters)
            {
                if (parameter.type == AnimatorControllerParameterType.Bool &&
                    parameter.name != "attach_bed" &&
                    (parameter.name.StartsWith("attach_", StringComparison.Ordinal) ||
                        parameter.name.StartsWith("emote_", StringComparison.Ordinal)) &&
                    _animator.GetBool(parameter.name)) return true;
                if (parameter.name == "crafting" && parameter.type == AnimatorControllerParameterType.Int &&
                    _animator.GetInteger(parameter.name) != 0) return true;
            }
            return false;
        }
        private static bool BedState(AnimatorStateInfo state)
        {
            return state.IsName("Base Layer.Sleeping") || state.IsName("Base Layer.Laydown") || state.IsName("Base Layer.standup");
        }
    }

    internal static class NpcBedExitCloth
    {
        /// <summary>
        /// Reflection caches keyed by type. A null lookup result is cached too, so a missing member
        /// is looked up only once per type.
        /// </summary>
        private static readonly Dictionary<Type, System.Reflection.MethodInfo> Resets =
            new Dictionary<Type, System.Reflection.MethodInfo>();
        private static readonly Dictionary<Type, System.Reflection.PropertyInfo> Enabled =
            new Dictionary<Type, System.Reflection.PropertyInfo>();

        internal static void Reset(GameObject resident)
        {
            // Includes inactive children, so cloth on hidden parts is reset as well.
            var components = resident.GetComponentsInChildren<Component>(true);
            for (var i = 0; i < components.Length; i++)
            {
                var component = components[i];
                if (component == null) continue;
                var type = component.GetType();
                try
                {
                    if (type.FullName == "MagicaCloth2.MagicaCloth")
                    {
                        System.Reflection.MethodInfo reset;
                        if (!Resets.TryGetValue(type, out reset))
                        { reset = type.GetMethod("ResetCloth", System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.Public, null,
                            new[] { typeof(bool) }, null); Resets[type] = reset; }
                        // Calls the MagicaCloth ResetCloth(bool) overload with false.
                        if (reset != null) reset.Invoke(component, new object[] { false });
                    }
                    else if (type.FullName == "UnityEngine.Cloth")
                    {
                        System.Reflection.PropertyInfo enabled;
                        if (!Enabled.TryGetValue(type, out enabled))
                        { enabled = type.GetProperty("enabled"); Enabled[type] = enabled; }
                        // Unity Cloth is switched off and on again only if it is currently
                        // enabled; disabled cloth is left alone.
                        if (enabled != null && enabled.CanRead && enabled.CanWrite &&
                            enabled.PropertyType == typeof(bool) && (bool)enabled.GetValue(component, null))
                        { enabled.SetValue(component, false, null); enabled.SetValue(component, true, null); }
                    }
                }
                catch (Exception exception)
                {
                    // A failure on one component is logged with its type name, and the loop goes
                    // on to the rest.
                    RoleplayNPCPlugin.DebugLog(
                        "[Bed exit] Cloth reset unavailable for " +
                        type.Name + ": " + exception.GetType().Name);
                }
            }
        }
    }

    [HarmonyPatch(typeof(Bed), nameof(Bed.GetHoverText))]
    internal static class NpcBedHover
    {
        private static void Postfix(Bed __instance, ref string __result)
        {
            var line = NpcBedProtocol.AssignmentHover(__instance);
            // Adds the assignment line on a new line and treats a null hover text as empty.
            if (!string.IsNullOrEmpty(line)) __result = (__result ?? string.Empty) + "\n" + line;
        }
    }

    /// <summary>
    /// Holds a chosen bed with its id, sleep point, approach point, path length and local walk
    /// route.
    /// </summary>
    internal sealed class NpcBedTarget
    {
        internal Bed Bed; internal ZDOID BedId; internal Transform SleepPoint;
        internal Vector3 ApproachPoint; internal float PathLength; internal NpcLocalWalkRoute LocalRoute;
    }
}
