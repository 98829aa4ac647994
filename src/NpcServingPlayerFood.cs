/*
 * Shares how many food slots a player has filled and which foods they hold, so any peer can judge
 * whether that player wants a meal. The owning local player writes its slot count, name hashes and
 * a network timestamp to its ZDO at most every two seconds, driven by the FixedUpdate postfix.
 * NeedsMeal and CanUseMeal read live foods for the local owner and the published sample for
 * everyone else.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs;

// Advertisement of the three observed player food slots.
// Only the current owner may publish.
internal static class NpcServingPlayerFood
{
    private sealed class Clock
    {
        internal float Next;
    }

    private static readonly int CountKey = "RPNPC_ObservedFoodSlots".GetStableHashCode();
    private static readonly int TimeKey = "RPNPC_ObservedFoodSlotsTime".GetStableHashCode();
    private static readonly int[] ItemKeys = new[]
    {
        "RPNPC_ObservedFoodSlot0".GetStableHashCode(),
        "RPNPC_ObservedFoodSlot1".GetStableHashCode(),
        "RPNPC_ObservedFoodSlot2".GetStableHashCode()
    };
    /// <summary>
    /// Weakly keyed per player, so a throttle clock disappears along with its player.
    /// </summary>
    private static readonly ConditionalWeakTable<Player, Clock> Clocks =
        new ConditionalWeakTable<Player, Clock>();

    internal static void Publish(Player player)
    {
        if (player == null || player != Player.m_localPlayer || ZNet.instance == null) return;
        var view = player.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        var clock = Clocks.GetOrCreateValue(player);
        if (Time.time < clock.Next) return;
        clock.Next = Time.time + 2f;
        var foods = player.GetFoods();
        // More than three foods, or any slot without a name, publishes nothing, so readers keep
        // the older sample until it goes stale.
        if (foods == null || foods.Count > 3) return;
        for (var i = 0; i < foods.Count; i++)
            if (foods[i] == null || foods[i].m_item == null ||
                foods[i].m_item.m_shared == null ||
                string.IsNullOrEmpty(foods[i].m_item.m_shared.m_name)) return;

        // Absent slots are written zero; the sample time is written last.
        for (var i = 0; i < 3; i++)
            view.GetZDO().Set(ItemKeys[i],
                i < foods.Count ? foods[i].m_item.m_shared.m_name.GetStableHashCode() : 0, false);
        view.GetZDO().Set(CountKey, foods.Count, false);
        view.GetZDO().Set(TimeKey, ZNet.instance.GetTime().Ticks);
    }

    internal static bool NeedsMeal(Player player, out string reason)
    {
        reason = "player food slots are unknown or stale";
        if (player == null || player.IsDead() || ZNet.instance == null) return false;
        var view = player.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return false;
        int count;
        if (player == Player.m_localPlayer && view.IsOwner())
        {
            var foods = player.GetFoods();
            if (foods == null) return false;
            count = foods.Count;
        }
        else
        {
            // Ticks are 100 ns units: a sample written 2 s ago gives 20,000,000 and passes, while
            // a timestamp ahead of the clock gives a negative age and is rejected.
            var age = ZNet.instance.GetTime().Ticks - view.GetZDO().GetLong(TimeKey, 0L);
            if (age < 0L || age > 60000000L) return false; // 6s stale-sample guard
            // A missing count reads -1 and fails the range check below.
            count = view.GetZDO().GetInt(CountKey, -1);
        }
        if (count < 0 || count > 3) return false;
        // Every early return leaves the unknown-or-stale reason in place.
        reason = count < 3 ? "player has an available food slot" : "player already has three food slots";
        return count < 3;
    }

    internal static bool CanUseMeal(Player player, GameObject prefab)
    {
        if (!NeedsMeal(player, out _) || prefab == null) return false;
        var item = prefab.GetComponent<ItemDrop>();
        if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null ||
            string.IsNullOrEmpty(item.m_itemData.m_shared.m_name)) return false;
        var name = item.m_itemData.m_shared.m_name;
        var view = player.GetComponent<ZNetView>();
        // View is non-null here because NeedsMeal has already returned true.
        if (player == Player.m_localPlayer && view.IsOwner())
        {
            var foods = player.GetFoods();
            for (var i = 0; i < foods.Count; i++)
                if (foods[i] == null || foods[i].m_item == null || foods[i].m_item.m_shared == null)
                    return false;
                else if (foods[i].m_item.m_shared.m_name == name) return false;
            return player.CanEat(item.m_itemData, false);
        }
        // NeedsMeal already bounded this count to 0 through 3, so ItemKeys stays in range. A zero
        // hash counts as unknown and refuses: with hashes A and B and count 2, food C is accepted
        // and A refused.
        var count = view.GetZDO().GetInt(CountKey, -1);
        var target = name.GetStableHashCode();
        for (var i = 0; i < count; i++)
        {
            var hash = view.GetZDO().GetInt(ItemKeys[i], 0);
            if (hash == 0 || hash == target) return false;
        }
        return true;
    }
}

[HarmonyPatch(typeof(Player), "FixedUpdate")]
internal static class NpcServingPlayerFoodPatch
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        // Publish filters to the owning local player and throttles itself, so it writes at most
        // every two seconds despite running every physics step.
        NpcServingPlayerFood.Publish(__instance);
    }
}
