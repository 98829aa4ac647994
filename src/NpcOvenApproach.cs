/*
 * Limits where an NPC may stand at an oven to the working side. The front direction comes from the
 * cooking station's food switch, or else its spawn point, flattened to the ground plane. Allows
 * combines these checks, and ProbeAngle supplies fanned-out angles for trying nearby points.
 */
using System;
using UnityEngine;

namespace RoleplayNPCs
{
    internal static class NpcOvenApproach
    {
        internal static bool IsOven(Transform fixture)
        {
            var piece = fixture == null ? null : fixture.GetComponentInParent<Piece>();
            return piece != null && piece.name.StartsWith("piece_oven", StringComparison.Ordinal);
        }

        internal static bool TryFront(Transform fixture, out Vector3 origin, out Vector3 front)
        {
            var piece = fixture.GetComponentInParent<Piece>();
            origin = piece == null ? fixture.position : piece.transform.position;
            front = Vector3.zero;
            var station = piece == null ? null : piece.GetComponentInChildren<CookingStation>();
            if (station == null) return false;
            if (station.m_addFoodSwitch != null) front = station.m_addFoodSwitch.transform.position - origin;
            front.y = 0f;
            // Falls back to the spawn point when there is no switch or it sits almost directly
            // above or below the origin.
            if (front.sqrMagnitude < .01f && station.m_spawnPoint != null) { front = station.m_spawnPoint.position - origin; front.y = 0f; }
            if (front.sqrMagnitude < .01f) return false;
            front.Normalize(); return true;
        }

        internal static float ProbeAngle(int slot)
        {
            if (slot == 0 || slot == 7) return 0f;
            // Integer division pairs slots into widening angles with alternating sign: slot 1
            // gives 10, 2 gives -10, 3 gives 20, 6 gives -30.
            return (slot + 1) / 2 * 10f * (slot % 2 == 1 ? 1f : -1f);
        }

        internal static bool InFront(float forward, float sideways)
        { return forward >= .5f && Math.Abs(sideways) <= forward; }

        internal static bool Allows(Transform fixture, Vector3 point)
        {
            // Non-oven fixtures accept any point; an oven with no usable front accepts none.
            if (!IsOven(fixture)) return true;
            if (!TryFront(fixture, out Vector3 origin, out Vector3 front)) return false;
            Vector3 offset = point - origin;
            return InFront(Vector3.Dot(offset, front), Vector3.Dot(offset, Vector3.Cross(Vector3.up, front)));
        }
    }
}
