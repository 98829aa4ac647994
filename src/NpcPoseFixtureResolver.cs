/*
 * Finds the one networked object that has a chair attach point or bed spawn point within 0.1 units
 * of a world point, and reports the animation and rotation for posing a character there. Resolve
 * looks at colliders within 1 unit, walks up from each to its ZNetView, and keeps only objects
 * whose own chairs or beds sit at the point. If two different objects qualify, it returns None.
 * TryResolvePose looks up that object's live instance and merges every matching fixture through
 * MergePose, and fails if they disagree. Beds always pose as "attach_bed"; chairs use their own
 * attach animation.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RoleplayNPCs
{
    internal static class NpcPoseFixtureResolver
    {
        internal static bool TryResolvePose(Vector3 origin, out string animation,
            out Quaternion rotation)
        {
            // Every false return leaves animation null, and the early false returns also leave
            // rotation as identity.
            animation = null;
            rotation = Quaternion.identity;

            ZDOID owner = Resolve(origin);
            // FindInstance is only called when an owner was found and the scene exists; otherwise
            // the prefab is null and the method fails.
            GameObject prefab = owner.IsNone() || ZNetScene.instance == null
                ? null
                : ZNetScene.instance.FindInstance(owner);
            if (prefab == null)
                return false;

            ZNetView view = prefab.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
                return false;

            // Counts the fixtures that agree with the first one accepted.
            int matches = 0;

            foreach (Chair chair in prefab.GetComponentsInChildren<Chair>(true))
            {
                // Chairs belonging to a nested networked child are skipped, since Resolve treats
                // that child as a separate owner.
                if (chair.m_attachPoint == null || chair.GetComponentInParent<ZNetView>() != view)
                    continue;
                // Because && short-circuits, MergePose runs only for fixtures in range, and any
                // disagreement aborts the whole resolution.
                if (Vector3.Distance(chair.m_attachPoint.position, origin) <= 0.1f
                    && !MergePose(ref matches, ref animation, ref rotation,
                        chair.m_attachAnimation, chair.m_attachPoint.rotation))
                {
                    animation = null;
                    return false;
                }
            }

            foreach (Bed bed in prefab.GetComponentsInChildren<Bed>(true))
            {
                if (bed.m_spawnPoint == null || bed.GetComponentInParent<ZNetView>() != view)
                    continue;
                // A chair posing "attach_chair" and a bed 0.08 units away (posing "attach_bed")
                // both match, but the names differ, so resolution fails.
                if (Vector3.Distance(bed.m_spawnPoint.position, origin) <= 0.1f
                    && !MergePose(ref matches, ref animation, ref rotation,
                        "attach_bed", bed.m_spawnPoint.rotation))
                {
                    animation = null;
                    return false;
                }
            }

            // Success needs at least one in-range fixture.
            if (matches > 0 && !string.IsNullOrEmpty(animation))
                return true;

            animation = null;
            return false;
        }

        private static bool MergePose(ref int matches, ref string animation,
            ref Quaternion rotation, string candidate, Quaternion candidateRotation)
        {
            // Rejects an empty animation, and after the first match it rejects a different name or
            // a rotation more than 1 degree off. For example, yaw 90 then yaw 90.5 differ by 0.5
            // degrees and are accepted.
            if (string.IsNullOrEmpty(candidate) || (matches > 0 && (animation != candidate ||
                Quaternion.Angle(rotation, candidateRotation) > 1f)))
                return false;

            // Only the first match sets the outputs; later agreeing fixtures just add to the
            // count.
            if (matches == 0)
            {
                animation = candidate;
                rotation = candidateRotation;
            }
            matches++;
            return true;
        }


        internal static ZDOID Resolve(Vector3 origin)
        {
            // Trigger colliders are ignored, and only the four named layers are searched.
            Collider[] hits = Physics.OverlapSphere(origin, 1f,
                LayerMask.GetMask("Default", "Default_small", "static_solid", "piece"),
                QueryTriggerInteraction.Ignore);
            // A window far above any real fixture's local clutter cannot have a unique owner.
            if (hits.Length > 64)
                return ZDOID.None;

            // Many colliders can belong to one object; the set makes each networked object be
            // checked once.
            HashSet<ZDOID> owners = new HashSet<ZDOID>();
            ZDOID owner = ZDOID.None;
            foreach (Collider hit in hits)
            {
                if (hit == null)
                    continue;
                ZNetView view = hit.GetComponentInParent<ZNetView>();
                // A view that is invalid or has a None id cannot be an owner.
                if (view == null || !view.IsValid() || view.GetZDO().m_uid.IsNone() ||
                    !owners.Add(view.GetZDO().m_uid))
                    continue;

                bool relevant = false;
                foreach (Chair chair in view.GetComponentsInChildren<Chair>(true))
                {
                    if (chair.m_attachPoint != null &&
                        chair.GetComponentInParent<ZNetView>() == view &&
                        Vector3.Distance(chair.m_attachPoint.position, origin) <= 0.1f)
                        relevant = true;
                }
                foreach (Bed bed in view.GetComponentsInChildren<Bed>(true))
                {
                    if (bed.m_spawnPoint != null &&
                        bed.GetComponentInParent<ZNetView>() == view &&
                        Vector3.Distance(bed.m_spawnPoint.position, origin) <= 0.1f)
                        relevant = true;
                }
                if (!relevant)
                    continue;

                // A second distinct object with a fixture at the point makes the answer ambiguous,
                // so None is returned.
                if (!owner.IsNone() && owner != view.GetZDO().m_uid)
                    return ZDOID.None;
                owner = view.GetZDO().m_uid;
            }
            // Still None when no collider led to a qualifying fixture.
            return owner;
        }
    }
}
