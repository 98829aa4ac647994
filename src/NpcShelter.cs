/*
 * Answers shelter questions for NPCs: whether it is wet, whether a floor point or an NPC is under
 * a roof, and whether a chair's seat is covered, the last cached per chair.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoleplayNPCs;

internal static class NpcShelter
{
    internal static bool Raining => EnvMan.instance != null && EnvMan.IsWet();

    internal static bool Covered(Vector3 floor)
    {
        return Cover.IsUnderRoof(floor + Vector3.up * 1.4f);
    }

    internal static bool Covered(RoleplayNpc npc)
    {
        if (npc == null) return false;
        var mind = npc.GetComponent<RoleplayNpcAI>();
        // Either a covered standing position or the AI's covered-seat flag is enough.
        return Covered(npc.transform.position) || mind != null && mind.IsSeatedUnderRoof;
    }

    // Seat and standing-floor queries are distinct. Seat answers are cached
    // between bounded refreshes, never queried once per tick.
    private sealed class Roof
    {
        internal float Until;
        internal bool Covered;
    }

    private static readonly ConditionalWeakTable<Chair, Roof> Roofs =
        new ConditionalWeakTable<Chair, Roof>();

    internal static bool SeatCovered(Chair chair, bool refresh)
    {
        if (chair == null) return false;
        var roof = Roofs.GetOrCreateValue(chair);
        // Until starts at zero, so the first refreshing call computes; calls without refresh
        // return the cached value, which is false for a chair never refreshed.
        if (refresh && Time.time >= roof.Until)
        {
            roof.Covered = Cover.IsUnderRoof(
                NpcSeatingProtocol.GetAttachPosition(chair) + Vector3.up * 0.8f);
            roof.Until = Time.time + 30f;
        }
        return roof.Covered;
    }
}
