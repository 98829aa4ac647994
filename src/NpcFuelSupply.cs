/*
 * Lets NPC workers on the server refuel fireplaces from public containers, and makes animators
 * under a RoleplayNpc always pick idle 0. A caller builds an NpcRefuelTask and claims its fire
 * with Reserve, then later calls Commit or CommitLighting. Both recheck the reservation, expiry
 * and delivery safety before acting. The static Tasks map keyed by fire is shared state, so only
 * one live task can hold a fire.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs;

[HarmonyPatch(typeof(RandomIdle), "GetRandomIdle")]
internal static class NpcRandomIdlePatch
{
  [HarmonyPrefix]
  private static bool Prefix(Animator __0, ref int __result)
  {
    // Animators outside a RoleplayNpc fall through to the game's own method.
    if (__0 == null || __0.GetComponentInParent<RoleplayNpc>() == null) return true;
    // Returning false skips the original, so the result stays 0.
    __result = 0;
    return false;
  }
}

internal sealed class NpcRefuelTask
{
  internal RoleplayNpcAI Worker;
  internal Container Store;
  internal Fireplace Fire;
  internal string Prefab;
  internal Vector3 StoreApproach;
  internal Vector3 FireApproach;
  /// <summary>
  /// Compared with Time.time: Reserve drops tasks past this, and Commit and CommitLighting refuse
  /// them.
  /// </summary>
  internal float Expires;
  /// <summary>
  /// CommitLighting requires this flag; Commit does not check it.
  /// </summary>
  internal bool LightOnly;
}

internal static class NpcFuelSupply
{
  private static readonly Dictionary<Fireplace, NpcRefuelTask> Tasks = new Dictionary<Fireplace, NpcRefuelTask>();
  /// <summary>
  /// These reflection handles are null if the member is not found, and the callers below check for
  /// that.
  /// </summary>
  private static readonly MethodInfo LoadContainer = AccessTools.Method(typeof(Container), "Load");
  private static readonly MethodInfo WardEnabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
  private static readonly MethodInfo WardInside = AccessTools.Method(typeof(PrivateArea), "IsInside");
  private static readonly FieldInfo AllWards = AccessTools.Field(typeof(PrivateArea), "m_allAreas");

  internal static bool HasServerOwnership(Component component)
  {
    ZNetView view = component == null ? null : component.GetComponentInParent<ZNetView>();
    // Also rejects pieces on a Ship or under any Rigidbody.
    return ZNet.instance != null && ZNet.instance.IsServer() && view != null && view.IsValid() && view.IsOwner()
      && component.gameObject.activeInHierarchy && component.GetComponentInParent<Ship>() == null
      && component.GetComponentInParent<Rigidbody>() == null;
  }

  internal static bool IsProtected(Vector3 point)
  {
    // If the ward list or either method cannot be reached, every point counts as protected, so
    // CanUseStore fails.
    if (!(AllWards?.GetValue(null) is List<PrivateArea> wards) || WardEnabled == null || WardInside == null) return true;
    for (int i = 0; i < wards.Count; i++)
      if (wards[i] != null && wards[i].gameObject.activeInHierarchy && Utils.DistanceXZ(wards[i].transform.position, point) < wards[i].m_radius
        && (bool)WardEnabled.Invoke(wards[i], null) && (bool)WardInside.Invoke(wards[i], new object[] { point, 0f })) return true;
    return false;
  }

  internal static bool CanUseStore(Container store)
  {
    // The ZDO inUse flag is checked as well as the local IsInUse.
    return HasServerOwnership(store) && store.m_privacy == Container.PrivacySetting.Public && !store.IsInUse()
      && store.GetComponentInParent<ZNetView>().GetZDO().GetInt(ZDOVars.s_inUse) == 0
      && store.GetComponent<Piece>() != null && store.GetComponentInParent<NpcWardrobe>() == null
      && store.GetComponentInParent<TombStone>() == null && !IsProtected(store.transform.position);
  }

  internal static bool NeedsFuel(Fireplace fire)
  {
    if (!NpcFuelTarget.CanAccess(fire) || fire.m_infiniteFuel || fire.m_fuelItem == null) return false;
    string fuel = fire.m_fuelItem.gameObject.name;
    if (fuel != "Wood" && fuel != "Resin") return false;
    float amount = fire.GetComponentInParent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel);
    // The fire must be at most half full and have room for one whole unit. With m_maxFuel 1.5,
    // amount 0.5 passes (0.5 ≤ 0.75 and 1.5 ≤ 1.5), but 0.6 fails because 1.6 > 1.5.
    return amount >= 0f && amount <= fire.m_maxFuel * 0.5f && amount + 1f <= fire.m_maxFuel;
  }

  internal static ItemDrop.ItemData FindFuel(Container store, string prefab)
  {
    if (!CanUseStore(store)) return null;
    LoadContainer?.Invoke(store, null);
    // The store is checked again after Load, against its loaded state.
    if (!CanUseStore(store)) return null;
    Inventory inventory = store.GetInventory();
    if (inventory == null) return null;
    foreach (ItemDrop.ItemData item in inventory.GetAllItems())
      if (item.m_stack > 0 && item.m_dropPrefab != null && item.m_dropPrefab.name == prefab) return item;
    return null;
  }

  internal static bool Reserve(NpcRefuelTask task)
  {
    // Expired entries are gathered first, because the dictionary cannot be changed while it is
    // being enumerated.
    List<Fireplace> stale = new List<Fireplace>();
    foreach (KeyValuePair<Fireplace, NpcRefuelTask> pair in Tasks)
      if (pair.Key == null || pair.Value.Worker == null || Time.time > pair.Value.Expires) stale.Add(pair.Key);
    for (int i = 0; i < stale.Count; i++) Tasks.Remove(stale[i]);
    if (Tasks.ContainsKey(task.Fire)) return false;
    Tasks.Add(task.Fire, task);
    return true;
  }

  internal static void Release(NpcRefuelTask task)
  {
    // ReferenceEquals lets a destroyed fire, which Unity compares as null, still be released.
    if (task == null || ReferenceEquals(task.Fire, null)) return;
    // Only the task holding the entry can remove it, so a stale task never frees another's claim.
    if (Tasks.TryGetValue(task.Fire, out NpcRefuelTask reserved) && ReferenceEquals(reserved, task)) Tasks.Remove(task.Fire);
  }

  internal static bool Commit(NpcRefuelTask task)
  {
    if (task == null || task.Fire == null || task.Store == null || task.Worker == null
      || !Tasks.TryGetValue(task.Fire, out NpcRefuelTask reserved) || !ReferenceEquals(reserved, task)
      || Time.time > task.Expires || !NeedsFuel(task.Fire) || !task.Worker.HasSafeFuelDelivery(task.Fire, task.FireApproach)) return false;
    ItemDrop.ItemData fuel = FindFuel(task.Store, task.Prefab);
    // The checks run again after FindFuel, which loads the container. The fire's fuel prefab must
    // still match the task's prefab.
    if (fuel == null || !Tasks.TryGetValue(task.Fire, out reserved) || !ReferenceEquals(reserved, task)
      || Time.time > task.Expires || !CanUseStore(task.Store) || !NeedsFuel(task.Fire)
      || !task.Worker.HasSafeFuelDelivery(task.Fire, task.FireApproach)
      || task.Fire.m_fuelItem.gameObject.name != task.Prefab) return false;
    // The reservation is released before the item is removed, so a failed RemoveItem still frees
    // the fire.
    Release(task);
    if (!task.Store.GetInventory().RemoveItem(fuel, 1)) return false;
    NpcFuelTarget.AddOne(task.Fire);
    return true;
  }

  internal static bool CommitLighting(NpcRefuelTask task)
  {
    if (task == null || !task.LightOnly || task.Fire == null || task.Worker == null
      || !Tasks.TryGetValue(task.Fire, out NpcRefuelTask reserved) || !ReferenceEquals(reserved, task)
      || Time.time > task.Expires || !task.Worker.HasSafeFuelDelivery(task.Fire, task.FireApproach)) return false;
    // Lighting uses no store or fuel item.
    return NpcCandleLighting.Light(task.Fire);
  }
}
