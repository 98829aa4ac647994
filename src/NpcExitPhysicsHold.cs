/*
 * Pins a transform, and its Rigidbody if there is one, at an anchor point. Begin records the
 * body's gravity and kinematic flags and freezes it. Maintain reasserts the freeze and the
 * position each time it is called, and MoveTo shifts the anchor. Release restores the recorded
 * flags and drops both references. Begin must come first, because the other calls do nothing while
 * the hold is inactive.
 */
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>Temporarily remove the raised node's capsule from ordinary physics resolution.</summary>
    internal sealed class NpcExitPhysicsHold
    {
        private Transform _transform;
        private Rigidbody _body;
        private Vector3 _anchor;
        private bool _gravity;
        private bool _kinematic;

        internal bool Active { get; private set; }

        internal void Begin(Transform transform, Rigidbody body)
        {
            // A second Begin while the hold is active is ignored, so the flags saved by the first
            // call are kept.
            if (Active) return;
            _transform = transform;
            _body = body;
            _anchor = transform.position;
            _gravity = body != null && body.useGravity;
            _kinematic = body != null && body.isKinematic;
            Active = true;
            Maintain();
        }

        internal void Maintain()
        {
            if (!Active) return;
            if (_body != null)
            {
                _body.useGravity = false;
                _body.isKinematic = true;
                _body.position = _anchor;
            }
            // The transform is moved even when there is no body.
            _transform.position = _anchor;
        }

        internal void MoveTo(Vector3 point)
        {
            if (!Active) return;
            _anchor = point;
            Maintain();
        }

        internal void Release()
        {
            if (Active && _body != null)
            {
                _body.isKinematic = _kinematic;
                // Velocities are zeroed only when the body becomes non-kinematic again, so it does
                // not resume with stale motion.
                if (!_kinematic)
                {
                    _body.linearVelocity = Vector3.zero;
                    _body.angularVelocity = Vector3.zero;
                }
                _body.useGravity = _gravity;
            }
            Active = false;
            _body = null;
            _transform = null;
        }
    }
}
