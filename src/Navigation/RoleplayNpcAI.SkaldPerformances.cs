/*
 * Runs the resident's skald role each tick. A live performance is either held or cancelled. Before
 * it starts, the resident walks to the reserved stage and then waits there facing the stage's
 * forward direction. TickSkaldActivity returns true when it has handled the tick, and false when
 * the caller should go on to other behaviour.
 */
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI
    {
        private bool TickSkaldActivity(float dt)
        {
            if (!HasSkaldActivity)
            {
                // Preparation that is still pending after the activity has ended gets cancelled,
                // so it does not linger.
                if (_skaldPreparingUntil > 0f) { CancelSkaldPerformance(); }
                return false;
            }
            if (_skaldPerformance)
            {
                if (!HoldSkaldPerformance(out _)) { CancelSkaldPerformance(); return false; }
                return true;
            }
            // The stage position, radius and forward direction recorded at preparation must still
            // match the NPC's work assignment exactly; any change cancels the preparation.
            if (!SkaldAuthority(out _) || _npc.WorkPosition != _skaldStage || _npc.WorkRadius != _skaldStageRadius
                || _npc.WorkForward != _skaldForward) { CancelSkaldPerformance(); return false; }
            if (!CanAdmitResidentActivity(out _)) { return true; }
            // Within 0.6 units the resident counts as on stage and just holds position and facing.
            if (Vector3.Distance(transform.position, _skaldStage) <= 0.6f)
            {
                StopWalking();
                LookTowards(_skaldForward);
                return true;
            }
            if (_state == ResidentState.MovingToPointOfInterest && _pointOfInterestType == "work")
            {
                UpdateMovingToPointOfInterest(dt);
                return true;
            }
            if (Time.time >= _nextSkaldPreparationRoute)
            {
                // Route attempts happen at most once per second and also need a free background
                // scan slot. Until a route starts, the resident stands still.
                _nextSkaldPreparationRoute = Time.time + 1f;
                if (NpcBackgroundScans.TryAcquire() && TryValidateWorkApproach(out Vector3 destination,
                    out float route, out _))
                {
                    BeginPointOfInterest("work", destination, _skaldForward, route);
                }
            }
            StopWalking();
            return true;
        }

        internal bool EnsureSkaldDuty(out string reason)
        {
            reason = HasSkaldActivity ? "preparing or performing"
                : "the stage is reserved for requested performances";
            return HasSkaldActivity;
        }
    }
}
