/*
 * Lists who controls an NPC, routine plus unavailable, departing, dead and three recovery owners,
 * and declares local walk point and segment checks.
 */
using UnityEngine;

namespace RoleplayNPCs
{
    internal enum NpcControlOwner
    {
        Routine = 0, Unavailable = 1, Departing = 2, Dead = 3,
        WaterRecovery = 4, PoseExitRecovery = 5, BathExitRecovery = 6
    }

    internal interface INpcLocalWalkWorld
    {
        bool TryPoint(Vector3 requested, out Vector3 point, out string reason);
        bool ClearSegment(Vector3 start, Vector3 end, out string reason);
    }
}
