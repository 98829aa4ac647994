/*
 * Lists the three kinds of source an NPC eats from.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoleplayNPCs
{
    internal enum NpcEatingSourceKind
    {
        ItemStand,
        Feast,
        PlacedFood
    }
}
