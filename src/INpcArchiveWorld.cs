/*
 * Declares what an archive needs from a world: its uid, the resident ids, and per-id capture,
 * validation, restore and wardrobe restore of a resident record.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace RoleplayNPCs
{
    internal interface INpcArchiveWorld
    {
        long WorldUid { get; }
        IEnumerable<string> ResidentIds();
        NpcArchiveResident Capture(string id);
        void Validate(string id, NpcArchiveResident resident);
        void Restore(string id, NpcArchiveResident resident);
        void RestoreWardrobe(string id, NpcArchiveResident resident);
    }
}
