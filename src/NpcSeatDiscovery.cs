/*
 * Supports NPC seating in several ways. It builds a one-line summary of an NPC's schedule, and
 * keeps a cached chair list that rescans the scene every 90 seconds, or sooner once a chair or
 * barber object is added. Harmony patches let an NPC's AI keep seated physics and hold locomotion
 * still while a pose is locked. NpcSeatedSip plays the eat or drink clip once on the upper-body
 * layer through a temporary override controller and then puts the original controller back. The
 * pose-lock patch reuses the per-character AI cache that the physics patch builds.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    internal static class NpcScheduleDiagnostics
    {
        /// <summary>
        /// Returns one semicolon-separated string that lists each duty's state in priority order.
        /// The sleep window is only appended while rest is due. Without a schedule it starts at
        /// 1080. For example, 1080 plus a 600-minute duration gives (1680 % 1440) = 240, so the end
        /// wraps past the 1440 modulus.
        /// </summary>
        internal static string Describe(RoleplayNpc npc)
        {
            // An explicit sleep schedule counts the same as an assigned bed here. That is why the
            // "no bed" wording can still appear under an active sleep.
            var hasBed = NpcSchedule.Read(npc) != null || !npc.AssignedBedId.IsNone();
            var sleeping = NpcDutySchedule.SleepDue(npc);
            var resting = NpcDutySchedule.RestDue(npc);
            var social = NpcSocialSchedule.IsSocialTime(npc);
            var working = NpcSchedule.IsWorkTime(npc);
            var duty = NpcDutySchedule.Resolve(npc);
            var schedule = NpcSchedule.Read(npc);
            // Work shows as "eligible, overridden by" plus the resolved duty when work hours apply
            // but rest or social time outranks them. Home is always reported as the fallback.
            return "priority=rest > social > work > home" +
                "; scheduled=" + duty +
                "; sleep=" + (!hasBed ? "absent (no bed or explicit sleep hours)"
                    : sleeping ? (npc.AssignedBedId.IsNone() ? "active (quiet time at home; no bed)" : "active")
                    : resting ? "finished; awake rest at home" : "outside rest hours") +
                (hasBed && resting ? "; sleep window=" + NpcSchedule.Format(schedule == null ? 1080 : schedule.SleepStart) + "-" +
                    NpcSchedule.Format(((schedule == null ? 1080 : schedule.SleepStart) + NpcSchedule.SleepDurationMinutes(npc)) % 1440) : "") +
                "; social=" + NpcSocialSchedule.Status(npc) +
                "; work=" + (!npc.HasWorkplace ? "absent (no workplace)" : working
                    ? resting || social ? "eligible, overridden by " + duty : "active"
                    : "outside work hours or profession has no work duty") +
                "; home=fallback";
        }

        /// <summary>
        /// A negative current minute means the clock can't be read, so it is reported as
        /// unavailable rather than formatted.
        /// </summary>
        internal static string Clock()
        {
            return NpcSchedule.CurrentMinute >= 0 ? NpcSchedule.Format(NpcSchedule.CurrentMinute) : "unavailable";
        }
    }

    /// <summary>Dynamically discovers newly loaded chairs without repeating scene scans every frame.</summary>
    internal static class NpcSeatDiscovery
    {
        /// <summary>
        /// Cached scan result. Snapshot hands out copies, so callers can't change the cache.
        /// </summary>
        private static Chair[] _chairs = new Chair[0];
        private static ZNetScene _scene;
        /// <summary>
        /// Time.time after which the next Snapshot rescans. A value of 0 forces a scan on the next
        /// call.
        /// </summary>
        private static float _refreshAfter;

        /// <summary>
        /// Only ever moves the deadline earlier, to at most one second from now. For example, with
        /// the deadline at 100 and the time at 20 it becomes 21, so a burst of loads within that
        /// second leads to a single scan.
        /// </summary>
        internal static void Changed()
        {
            _refreshAfter = Mathf.Min(_refreshAfter, Time.time + 1f);
        }

        internal static Chair[] Snapshot(bool refresh = false)
        {
            // With no scene, all state is cleared so that the next scene triggers a fresh scan.
            if (ZNetScene.instance == null)
            {
                _scene = null;
                _chairs = new Chair[0];
                _refreshAfter = 0f;
                return new Chair[0];
            }
            // Rescans when forced, when the scene instance has been replaced, or once the deadline
            // has passed.
            if (refresh || !ReferenceEquals(_scene, ZNetScene.instance) || Time.time >= _refreshAfter)
            {
                _scene = ZNetScene.instance;
                // Barber seats are registered before the chair search on every scan, so seats they
                // set up can be found by the same scan.
                NpcBarberSeats.RegisterLoaded();
                // FindObjectsByType with no sorting returns loaded objects in no guaranteed order,
                // so callers must not rely on the order.
                _chairs = UnityEngine.Object.FindObjectsByType<Chair>(FindObjectsSortMode.None);
                _refreshAfter = Time.time + 90f;
            }
            var snapshot = new Chair[_chairs.Length];
            Array.Copy(_chairs, snapshot, snapshot.Length);
            return snapshot;
        }
    }

    /// <summary>Marks chair discovery dirty when any chair instance finishes loading.</summary>
    [HarmonyPatch(typeof(ZNetScene), "AddInstance")]
    internal static class NpcSeatDiscoveryLoadPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ZNetView __1)
        {
            // The true argument makes the search include inactive children. A barber also marks
            // discovery dirty, because barber seats are registered during the scan.
            if (__1 != null && (__1.GetComponentInChildren<Chair>(true) != null || __1.GetComponentInChildren<Barber>(true) != null))
            {
                NpcSeatDiscovery.Changed();
            }
        }
    }

    /// <summary>Lets an NPC's AI maintain its seated physics after each fixed update.</summary>
    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    internal static class NpcSeatedPhysicsPatch
    {
        /// <summary>
        /// Keyed weakly by Character, so an entry goes away with its character. The first lookup
        /// result is stored even when it is null, and later calls return that stored result.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, CachedAi> AiCache = new ConditionalWeakTable<Character, CachedAi>();

        private sealed class CachedAi
        {
            internal RoleplayNpcAI Value;
        }

        internal static RoleplayNpcAI GetAi(Character character)
        {
            if (character == null)
            {
                return null;
            }
            // The factory runs once per character and caches whatever GetComponent returns at that
            // moment.
            return AiCache.GetValue(character, value => new CachedAi { Value = value.GetComponent<RoleplayNpcAI>() }).Value;
        }

        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            if (__instance == null)
            {
                return;
            }
            var ai = GetAi(__instance);
            if (ai != null && ai.isActiveAndEnabled)
            {
                // Runs after the vanilla fixed update, so the AI's seated adjustments take
                // priority over that frame's physics.
                ai.MaintainSeatedPhysics();
            }
        }
    }

    /// <summary>Prevents vanilla root motion from sampling a scripted work-pose gesture.</summary>
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class NpcPoseLockedMotionPatch
    {
        /// <summary>
        /// Returning false skips the vanilla UpdateMotion while the AI holds a pose. Velocities and
        /// the walking and running flags are zeroed, and the last position is set to the current
        /// one, so the next motion update finds no displacement.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(
            Character __instance,
            ref bool ___m_walking,
            ref bool ___m_running,
            ref Vector3 ___m_currentVel,
            ref float ___m_currentTurnVel,
            ref Vector3 ___m_lastPos)
        {
            var ai = NpcSeatedPhysicsPatch.GetAi(__instance);
            if (ai == null || !ai.isActiveAndEnabled || !ai.IsPoseLocked)
            {
                return true;
            }

            ___m_walking = false;
            ___m_running = false;
            ___m_currentVel = Vector3.zero;
            ___m_currentTurnVel = 0f;
            ___m_lastPos = __instance.transform.position;

            // Locomotion parameters are forced to a grounded idle, so no movement blend can pull
            // root motion into the gesture.
            var animator = __instance.GetZAnim();
            if (animator != null)
            {
                animator.SetFloat("forward_speed", 0f);
                animator.SetFloat("sideway_speed", 0f);
                animator.SetFloat("turn_speed", 0f);
                animator.SetBool("onGround", true);
                animator.SetBool("falling", false);
                animator.SetBool("inWater", false);
                animator.SetBool("flying", false);
                animator.SetBool("encumbered", false);
                animator.SetBool("slipping", false);
                animator.SetBool("skating", false);
                animator.SetBool("skategliding", false);
            }
            return false;
        }
    }

    /// <summary>Plays the real upper-body eating clip on a single presentation pass.</summary>
    internal sealed class NpcSeatedSip
    {
        /// <summary>
        /// Full-path hashes of states on the upperbody layer. Begin requires both states to exist
        /// there.
        /// </summary>
        private static readonly int EatState = Animator.StringToHash("upperbody.eat");
        private static readonly int EmptyState = Animator.StringToHash("upperbody.None");
        private readonly Animator _animator;
        private readonly RuntimeAnimatorController _original;
        private readonly AnimatorOverrideController _override;
        private readonly AnimationClip _clip;
        private readonly int _layer;
        private readonly float _started;
        private readonly float _duration;
        private bool _entered;
        private bool _disposed;

        /// <summary>
        /// Upper time limits in seconds: Duration for a drinking sip and EatingDuration for eating.
        /// </summary>
        internal const float Duration = 4.6f;
        internal const float EatingDuration = 2f;

        /// <summary>
        /// The override maps the controller's eat clip name to the copy, so the existing eat state
        /// plays the presentation clip. Swapping the controller before firing the trigger makes the
        /// trigger play the substituted clip.
        /// </summary>
        private NpcSeatedSip(Animator animator, AnimationClip eat, AnimationClip presentation, int layer, float duration)
        {
            _animator = animator;
            _original = animator.runtimeAnimatorController;
            _layer = layer;
            // Play a copy of the clip stripped of its animation events.
            _clip = UnityEngine.Object.Instantiate(presentation);
            _clip.events = new AnimationEvent[0];
            _override = new AnimatorOverrideController(_original);
            _override[eat.name] = _clip;
            _started = Time.time;
            _duration = duration;
            animator.runtimeAnimatorController = _override;
            animator.SetTrigger("eat");
        }

        internal static NpcSeatedSip Begin(Animator animator)
        {
            return Begin(animator, false);
        }

        internal static NpcSeatedSip BeginEating(Animator animator)
        {
            return Begin(animator, true);
        }

        /// <summary>
        /// Returns null unless the NPC is seated and the upperbody layer has both states. The
        /// animator also needs an "eat" trigger and clips named "Eat" and the requested
        /// presentation clip.
        /// </summary>
        private static NpcSeatedSip Begin(Animator animator, bool eating)
        {
            if (animator == null || animator.runtimeAnimatorController == null || !Seated(animator))
            {
                return null;
            }
            var layer = animator.GetLayerIndex("upperbody");
            if (layer < 0 || !animator.HasState(layer, EatState) || !animator.HasState(layer, EmptyState))
            {
                return null;
            }
            var hasTrigger = false;
            foreach (var parameter in animator.parameters)
            {
                if (parameter.name == "eat" && parameter.type == AnimatorControllerParameterType.Trigger)
                {
                    hasTrigger = true;
                }
            }
            if (!hasTrigger)
            {
                return null;
            }
            AnimationClip eat = null, drink = null;
            foreach (var clip in animator.runtimeAnimatorController.animationClips)
            {
                if (clip.name == "Eat")
                {
                    eat = clip;
                }
                if (clip.name == "drink")
                {
                    drink = clip;
                }
            }
            // A sip presents the drink clip but still needs the Eat clip, because its name is the
            // override key.
            var presentation = eating ? eat : drink;
            return eat == null || presentation == null ? null
                : new NpcSeatedSip(animator, eat, presentation, layer, eating ? EatingDuration : Duration);
        }

        /// <summary>
        /// Seated means either the chair or the throne attachment bool is set.
        /// </summary>
        private static bool Seated(Animator animator)
        {
            foreach (var parameter in animator.parameters)
            {
                if (parameter.type == AnimatorControllerParameterType.Bool &&
                    (parameter.name == "attach_chair" || parameter.name == "attach_throne") && animator.GetBool(parameter.name))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts a transition into the eat state as sipping, so the first frames after the trigger
        /// are not taken as a finished sip.
        /// </summary>
        private bool InSip()
        {
            var state = _animator.GetCurrentAnimatorStateInfo(_layer);
            if (state.fullPathHash == EatState)
            {
                return true;
            }
            return _animator.IsInTransition(_layer) && _animator.GetNextAnimatorStateInfo(_layer).fullPathHash == EatState;
        }

        /// <summary>
        /// Call once per frame and stop calling after the first false. It also ends the sip when
        /// another controller has replaced the override or the NPC has stood up.
        /// </summary>
        internal bool Tick()
        {
            if (_disposed)
            {
                return false;
            }
            if (_animator == null || _animator.runtimeAnimatorController != _override || !Seated(_animator))
            {
                Dispose();
                return false;
            }
            var sipping = InSip();
            if (sipping)
            {
                _entered = true;
            }
            // Ends in three cases: after the eat state has been entered and then left, when the
            // state is never entered within one second, or at the time limit. For example, an
            // eating pass ends after 2 seconds even if its clip runs longer.
            if ((_entered && !sipping) || (!_entered && Time.time - _started > 1f) || Time.time - _started >= _duration)
            {
                Dispose();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Safe to call more than once. The original controller is restored only if the override is
        /// still installed. A sip in progress is first cut to the empty state, so the restored
        /// controller does not resume a half-played gesture.
        /// </summary>
        internal void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            if (_animator != null && _animator.runtimeAnimatorController == _override)
            {
                _animator.ResetTrigger("eat");
                if (InSip())
                {
                    _animator.Play(EmptyState, _layer, 0f);
                }
                _animator.runtimeAnimatorController = _original;
            }
            // The override and the clip copy are destroyed in every case, because this instance
            // created both.
            UnityEngine.Object.Destroy(_override);
            UnityEngine.Object.Destroy(_clip);
        }
    }

    /// <summary>One free chair and the path to its approach point.</summary>
    internal sealed class NpcSeatTarget
    {
        internal Chair Chair;
        internal Vector3 ApproachPoint;
        /// <summary>
        /// Length of the path to ApproachPoint, in world units.
        /// </summary>
        internal float PathLength;
    }
}
