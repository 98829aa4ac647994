/*
 * Answers the traversal's floor and clearance questions for one character using Valheim and Unity
 * physics. TryFloor finds a floor through NpcSafePlacement and rejects warded points. For building
 * attachments it also requires a Piece under that floor. HasBodyClearance builds the standing
 * capsule at the start point and rejects overlaps there. It then casts the capsule toward the exit
 * and reports the first blocking collider. Colliders under the resident and those of the source
 * fixture do not count as blockers. Peers that agree to separate and lie on the far side of the
 * move do not count either.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>Unity adapter for one attachment's floor and body-sized capsule sweeps.</summary>
    internal sealed class NpcExitTraversalPhysics : INpcExitTraversalWorld
    {
        private readonly Character _character;
        private readonly Transform _resident;
        private readonly ZDOID _fixture;
        private readonly bool _building;
        internal NpcExitTraversalPhysics(Character character, Transform resident, ZDOID fixture, bool building) { _character = character; _resident = resident; _fixture = fixture; _building = building; }

        public bool TryFloor(Vector3 requested, bool destination, out Vector3 floor, out string reason)
        {
            // The destination uses TryFloor, while intermediate samples use TryTransitFloor with
            // IsSourceFixture as its filter.
            bool found = destination
                ? NpcSafePlacement.TryFloor(requested, 0.3f, out floor, true, _character, out reason)
                : NpcSafePlacement.TryTransitFloor(requested, 0.3f, _character, IsSourceFixture, out floor, out reason);
            if (!found) return false;
            if (NpcFuelSupply.IsProtected(floor)) { reason = "exit route is warded"; return false; }
            if (_building)
            {
                RaycastHit support;
                if (!NpcSafePlacement.TryTransitSupport(floor, 0.2f, 0.5f, _character,
                    destination ? null : new System.Predicate<Collider>(IsSourceFixture), out support, out reason)) return false;
                if (support.collider.GetComponentInParent<Piece>() == null)
                {
                    reason = "saved building support is missing along exit route";
                    return false;
                }
            }
            reason = "ready";
            return true;
        }

        public bool HasBodyClearance(Vector3 start, Vector3 exit, out string reason)
        {
            reason = "ready";
            int mask = LayerMask.GetMask("Default", "Default_small", "static_solid", "piece", "terrain", "vehicle", "character", "character_net");
            Vector3 bottom, top; float radius;
            if (!NpcStandingCapsule.TryGet(_character, start, out bottom, out top, out radius)) { reason = "exit body shape is unsupported"; return false; }
            // Peers that overlap at the start and may separate are remembered, so the later sweep
            // also ignores their hits.
            HashSet<Collider> separating = new HashSet<Collider>();
            foreach (Collider blocker in Physics.OverlapCapsule(bottom, top, radius, mask, QueryTriggerInteraction.Ignore))
            {
                if (SeparatingPeer(blocker, exit - start)) separating.Add(blocker);
                else if (Obstructed(blocker, out reason)) { reason += "; origin overlap at standing height " + start.y.ToString("F2") + BodyDescription(top, radius); return false; }
            }
            Vector3 direction = exit - start;
            // A route shorter than 0.001 gets only the overlap check.
            if (direction.magnitude > 0.001f)
                foreach (RaycastHit hit in Physics.CapsuleCastAll(bottom, top, radius, direction.normalized, direction.magnitude, mask, QueryTriggerInteraction.Ignore))
                {
                    if (separating.Contains(hit.collider)) continue;
                    if (Obstructed(hit.collider, out reason))
                    {
                        reason = reason + "; body sweep from standing height " + start.y.ToString("F2")
                            + " to " + exit.y.ToString("F2") + BodyDescription(top, radius) + "; contact="
                            + hit.point.ToString("F3");
                        return false;
                    }
                }
            reason = "ready";
            return true;
        }

        private static string BodyDescription(Vector3 top, float radius)
        {
            return "; body top=" + (top.y + radius).ToString("F3") + "; radius=" + radius.ToString("F3");
        }

        /// <summary>
        /// Compares horizontal directions only. A peer counts as separating when the move does not
        /// point toward it, meaning resident-minus-peer dotted with the move is zero or more.
        /// Example: with a peer to the east, a move west gives a positive dot. A purely vertical
        /// move is never separating.
        /// </summary>
        private bool SeparatingPeer(Collider collider, Vector3 delta)
        {
            RoleplayNpcAI peer = collider == null ? null : collider.GetComponentInParent<RoleplayNpcAI>();
            if (peer == null || !peer.CanSeparatePoseExit(_resident.position, _fixture)) return false;
            Vector3 side = _resident.position - peer.transform.position; side.y = delta.y = 0f;
            return delta.sqrMagnitude > 0.001f && Vector3.Dot(side, delta) >= 0f;
        }

        private bool IsSourceFixture(Collider collider)
        {
            // With no fixture recorded, no collider is exempted as the source.
            if (collider == null || _fixture.IsNone()) return false;
            ZNetView view = collider.GetComponentInParent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO().m_uid == _fixture;
        }

        private bool Obstructed(Collider collider, out string reason)
        {
            reason = "ready";
            // Any other collider is a blocker, and the reason names its piece or collider along
            // with its vertical bounds.
            if (collider == null || collider.transform.IsChildOf(_resident) || IsSourceFixture(collider)) return false;
            Piece piece = collider.GetComponentInParent<Piece>();
            reason = "exit crosses " + (piece == null ? collider.name : piece.name) + "; collider height=" + collider.bounds.min.y.ToString("F2") + ".." + collider.bounds.max.y.ToString("F2");
            return true;
        }
    }
}
