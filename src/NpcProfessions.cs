/*
 * Lets resident NPCs do profession work and trade services through the game's networked objects.
 * Fuel, daily-shift state and the harlot fee are stored on ZDOs, so the object's owner writes them
 * and other peers read them or send RPCs. A paid visit is a handshake: the client holds one
 * pending visit under a token, the server holds one per peer and completes it only for the same
 * NPC, within the time window and in range, and the client then checks the matching token and fee
 * before removing coins from its own inventory. Inspiration is a status effect added to ObjectDB
 * by two Harmony postfixes, and a prefix on skill raising scales gains only while the marker
 * recorded by Apply is still the active effect. Hand props copy item meshes into the right hand
 * for the length of a seated drink or meal animation.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs;

/// <summary>
/// Adds one unit of fuel to a fireplace, cooking station or smelter. The fuel
/// lives on the station's ZDO, so the change is made directly by the owner or
/// requested from the owning peer through the vanilla fuel RPC.
/// </summary>
internal static class NpcFuelTarget
{
    /// <summary>
    /// The target is a fuel station the NPC can observe, and its ZDO owner is
    /// local, unassigned or a connected peer.
    /// </summary>
    internal static bool CanAccess(Component target)
    {
        // The type pattern rejects anything other than the three station kinds before any network
        // lookup is made.
        if (target is not (Fireplace or CookingStation or Smelter))
            return false;
        if (!NpcWorkFixtureAccess.CanObserve(target))
            return false;
        ZNetView view = target.GetComponentInParent<ZNetView>();
        long owner = view.GetZDO().GetOwner();
        // A station owned by another peer is accessible only while that peer is connected, because
        // AddOne must route the RPC to it.
        return view.IsOwner()
               || owner == 0L // unowned; the local peer claims it when adding fuel
               || ZRoutedRpc.instance != null && ZNet.instance.GetPeer(owner) != null;
    }

    internal static void AddOne(Component target)
    {
        ZNetView view = target.GetComponentInParent<ZNetView>();
        ZDO zdo = view.GetZDO();
        // Claiming an unowned ZDO makes this peer the owner, so the check below takes the
        // direct-write branch.
        if (zdo.GetOwner() == 0)
            zdo.SetOwner(ZNet.GetUID());
        if (view.IsOwner()) // set the field outright — RPC_AddFuel shows a message
            zdo.Set(ZDOVars.s_fuel, zdo.GetFloat(ZDOVars.s_fuel, 0f) + 1f);
        else
            view.InvokeRPC(zdo.GetOwner(), "RPC_AddFuel");
    }
}

/// <summary>
/// A visible object held in the right hand of an otherwise vanilla humanoid
/// while a seated drinking or eating animation plays.
/// </summary>
internal sealed class NpcHandProp : MonoBehaviour
{
    /// <summary>
    /// Root object under the right hand that holds the copied meshes; null while no prop is shown.
    /// </summary>
    private GameObject _visual;
    /// <summary>
    /// Time.time after which Update clears the prop; only read while _visual exists.
    /// </summary>
    private float _until;
    /// <summary>
    /// Seated animation in progress; Tick returning false ends both the animation and the prop.
    /// </summary>
    private NpcSeatedSip _sip;

    internal void Show(int hash, float duration)
    {
        // Clearing first removes any earlier prop and restores its animation before a new one
        // starts.
        Clear();
        if (hash == 0 || ObjectDB.instance == null)
            return;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
        Transform attach = prefab == null ? null : prefab.transform.Find("attach");
        VisEquipment vis = GetComponent<VisEquipment>();
        Transform hand = vis == null ? null : vis.m_rightHand;
        // Tankard selects the sip animation and every other item hash selects eating; in both
        // branches the caller's duration is replaced by the animation's own length.
        bool tankard = hash == "Tankard".GetStableHashCode();
        if (tankard)
        {
            // The tankard needs a visible prop before its sip starts, so no sip plays
            // empty-handed.
            if (attach == null || hand == null)
                return;
            _sip = NpcSeatedSip.Begin(GetComponentInChildren<Animator>());
            if (_sip == null)
            {
                RoleplayNPCPlugin.DebugLog("[Drink] Seated sip skipped: compatible chair/upper-body clips unavailable.");
                return;
            }
            duration = NpcSeatedSip.Duration; // clip plus the pause after committing the swallow
        }
        else
        {
            _sip = NpcSeatedSip.BeginEating(GetComponentInChildren<Animator>());
            if (_sip == null)
            {
                RoleplayNPCPlugin.DebugLog("[Meal] Seated eating skipped: compatible chair/upper-body clip unavailable.");
                return;
            }
            duration = NpcSeatedSip.EatingDuration;
        }
        // For food the eating animation has already started, so it keeps playing without a prop
        // when the attach point or hand is missing; Update still ends it through Tick.
        if (attach == null || hand == null)
            return;
        // Preserve real scale without letting any parent carry the total beyond
        // 1×. Many vanilla attach children already inherit a small resource's own
        // scale; copying those local scales into one root against its exact size
        // doubles the visible object when the animation unparents it.
        Vector3 sourceScale = attach.lossyScale;
        // Zero, NaN or infinite components are rejected, since the per-mesh division below would
        // break on them.
        if (!ValidScale(sourceScale))
            return;
        _visual = new GameObject("Resident hand prop");
        _visual.transform.SetParent(hand, false);
        // The root is placed at the hand origin and takes the attach point's world scale as its
        // local scale.
        _visual.transform.localScale = sourceScale;
        foreach (MeshFilter mesh in attach.GetComponentsInChildren<MeshFilter>(true))
        {
            MeshRenderer renderer = mesh.GetComponent<MeshRenderer>();
            if (renderer == null || mesh.sharedMesh == null)
                continue;
            Vector3 meshScale = mesh.transform.lossyScale;
            if (!ValidScale(meshScale))
                continue;
            // Each mesh scale is expressed relative to the attach root, so root times relative
            // gives back the mesh's own world scale: attach 0.5 and mesh 0.25 give relative 0.5,
            // and 0.5 × 0.5 = 0.25, before any scale of the hand.
            Vector3 relative = new Vector3(meshScale.x / sourceScale.x, meshScale.y / sourceScale.y, meshScale.z / sourceScale.z);
            if (!ValidScale(relative))
                continue;
            GameObject copy = new GameObject("Prop mesh");
            copy.transform.SetParent(_visual.transform, false);
            // Position and rotation are taken in attach space so each copy keeps its offset from
            // the attach point under the new root.
            copy.transform.localPosition = attach.InverseTransformPoint(mesh.transform.position);
            copy.transform.localRotation = Quaternion.Inverse(attach.rotation) * mesh.transform.rotation;
            copy.transform.localScale = relative;
            // Mesh and materials are shared with the prefab, so destroying _visual removes only
            // the new GameObjects.
            copy.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
            copy.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
        }
        // Clamped to 0.1–10 seconds; a duration of 30 would end the prop 10 seconds from now.
        _until = Time.time + Mathf.Clamp(duration, 0.1f, 10f);
    }

    private static bool ValidScale(Vector3 scale) =>
        FiniteNonzero(scale.x) && FiniteNonzero(scale.y) && FiniteNonzero(scale.z);

    private static bool FiniteNonzero(float value) =>
        value != 0f && !float.IsNaN(value) && !float.IsInfinity(value);

    internal void Clear()
    {
        // Restore the character before removing its temporary prop. Destroy is
        // the fallback for an unexpected early teardown.
        if (_sip != null)
            _sip.Dispose();
        // Both fields end up null, so calling Clear twice, as OnDisable followed by OnDestroy
        // does, does no further work.
        _sip = null;
        if (_visual != null)
            UnityEngine.Object.Destroy(_visual);
        _visual = null;
    }

    private void Update()
    {
        Character character = GetComponent<Character>();
        // The prop ends when the animation reports it is finished, when the character dies, or
        // when the visual's time runs out.
        if (_sip != null && !_sip.Tick() ||
            character != null && character.IsDead() ||
            _visual != null && Time.time >= _until)
            Clear();
    }

    private void OnDisable() => Clear();

    private void OnDestroy() => Clear();
}

/// <summary>
/// Per-resident labor cadence. Harlots complete their shift attempt exactly
/// once per game day and become unavailable until the next day.
/// </summary>
internal static class NpcHarlotDuty
{
    /// <summary>
    /// ZDO key for the game day on which the shift was completed; reading it with -1 as the default
    /// means no shift has been completed.
    /// </summary>
    internal static readonly int CompletedDayKey = "RPNPC_HarlotCompletedDay".GetStableHashCode();

    /// <summary>
    /// Resting while the completed day is the current day or later. An unknown
    /// current day counts as resting once any day has been completed.
    /// </summary>
    internal static bool RestDay(int completedDay, int currentDay)
    {
        // Completed 5 with current 5 is resting, and with current 6 it is working again; -1 is
        // never resting; completed 5 with unknown current (-1) is resting.
        return completedDay >= 0 && (currentDay < 0 || completedDay >= currentDay);
    }

    /// <summary>
    /// -1 when no EnvMan exists, which RestDay and CanComplete treat as an unknown day.
    /// </summary>
    internal static int CurrentDay => EnvMan.instance == null ? -1 : EnvMan.instance.GetDay();

    /// <summary>
    /// The completed day persists with the ZDO so saves, relogs and owner
    /// changes preserve it.
    /// </summary>
    internal static bool IsResting(RoleplayNpc npc)
    {
        // Non-harlots and residents without a valid view are never reported as resting.
        if (npc == null || npc.Profession != NpcProfession.Harlot || npc.View == null || !npc.View.IsValid())
            return false;
        ZDO zdo = npc.View.GetZDO();
        return zdo != null && RestDay(zdo.GetInt(CompletedDayKey, -1), CurrentDay);
    }

    /// <summary>
    /// Only the server, as owner of the resident, may complete the day's shift,
    /// and only while she is not already resting.
    /// </summary>
    internal static bool CanComplete(RoleplayNpc npc)
    {
        // A known day is required so that a real day is stored, and the final IsResting check
        // stops a second completion on the same day.
        return npc != null && npc.Profession == NpcProfession.Harlot && CurrentDay >= 0 &&
               ZNet.instance != null && ZNet.instance.IsServer() && npc.View != null &&
               npc.View.IsValid() && npc.View.IsOwner() && npc.View.GetZDO() != null && !IsResting(npc);
    }

    internal static bool Complete(RoleplayNpc npc)
    {
        if (!CanComplete(npc))
            return false;
        // Storing today's day makes IsResting true until the day counter advances.
        npc.View.GetZDO().Set(CompletedDayKey, CurrentDay, false);
        return true;
    }
}

/// <summary>
/// A harlot's fee is published by her server owner. Every nearby client may
/// display it, but only the validated client claiming the service deducts it.
/// The server keeps one pending visit per peer; the client keeps its own.
/// </summary>
internal static class NpcHarlotPayment
{
    /// <summary>
    /// ZDO key holding the fee the server published for a resident.
    /// </summary>
    private static readonly int FeeKey = "RPNPC_HarlotFee".GetStableHashCode();
    /// <summary>
    /// Server-side pending visits keyed by peer id; BeginServer for the same peer replaces the
    /// earlier visit.
    /// </summary>
    private static readonly Dictionary<long, Visit> Visits = new Dictionary<long, Visit>();
    /// <summary>
    /// The client's single pending visit, paired with _player below; the two are always set and
    /// cleared together.
    /// </summary>
    private static Visit _local;
    private static Player _player;

    /// <summary>
    /// The server reports the live settings value. Clients read the copy the
    /// server published on the resident's ZDO.
    /// </summary>
    internal static int Fee(RoleplayNpc npc)
    {
        // The server clamps to 1–10,000 and uses 25 without settings; a setting of 0 gives 1 and
        // 50,000 gives 10,000.
        if (ZNet.instance != null && ZNet.instance.IsServer())
            return Mathf.Clamp(RoleplayNPCPlugin.Settings == null
                ? 25 : RoleplayNPCPlugin.Settings.HarlotFee.Value, 1, 10_000);
        // Clients clamp the published value again and read 25 when nothing has been published.
        if (npc != null && npc.View != null && npc.View.IsValid())
            return Mathf.Clamp(npc.View.GetZDO().GetInt(FeeKey, 25), 1, 10_000);
        return 25;
    }

    internal static string PriceLine(RoleplayNpc npc)
    {
        // With a fee of 40 the line is "@rpnpc|harlot_price|40".
        return "@rpnpc|harlot_price|" + Fee(npc);
    }

    internal static void Publish(RoleplayNpc npc)
    {
        // Only the server that owns the resident writes the fee, so clients see one shared value.
        if (npc != null && npc.Profession == NpcProfession.Harlot && npc.View != null && npc.View.IsValid() &&
            npc.View.IsOwner() && ZNet.instance != null && ZNet.instance.IsServer())
            npc.View.GetZDO().Set(FeeKey, Fee(npc), false);
    }

    internal static void Reset()
    {
        Visits.Clear();
        _local = null;
        _player = null;
    }

    /// <summary>
    /// The client visit is dropped when the local player has changed, died or is teleporting, or
    /// after 150 unscaled seconds; server visits expire on time or when their peer is no longer
    /// available.
    /// </summary>
    internal static void Tick()
    {
        if (_local != null)
        {
            if (_player == null || _player != Player.m_localPlayer || _player.IsDead() || _player.IsTeleporting() ||
                Time.unscaledTime > _local.Until)
            {
                _local = null;
                _player = null;
            }
        }
        if (Visits.Count == 0)
            return;
        // Keys are collected first because removing entries while enumerating a Dictionary throws.
        List<long> expired = new List<long>();
        foreach (KeyValuePair<long, Visit> pair in Visits)
            if (Time.unscaledTime > pair.Value.Until ||
                !NpcProfessionProtocol.IsPeerAvailable(pair.Key, pair.Value.Character))
                expired.Add(pair.Key);
        foreach (long peer in expired)
            Visits.Remove(peer);
    }

    /// <summary>
    /// Tick runs first so an expired visit does not block a new one; only one visit may be pending,
    /// and a zero token is refused because zero means no token.
    /// </summary>
    internal static bool BeginClient(RoleplayNpc npc, long token)
    {
        Tick();
        Player player = Player.m_localPlayer;
        ZDOID ownerId;
        if (_local != null || player == null || player.IsDead() || player.IsTeleporting() ||
            NpcProfessionClientEffects.IsFading || npc == null || npc.View == null || !npc.View.IsValid() ||
            token == 0L || !LocalOwner(player, out ownerId))
            return false;
        _player = player;
        // Records the NPC's ZDO id, the character, the world, the fee at that moment and a
        // deadline 150 unscaled seconds away.
        _local = new Visit { Npc = npc.View.GetZDO().m_uid, Character = ownerId, World = ZNet.instance.GetWorldUID(), Token = token, Fee = Fee(npc), Until = Time.unscaledTime + 150f };
        return true;
    }

    /// <summary>
    /// Gives back the stored token only while the same player, NPC, character and world still hold.
    /// </summary>
    internal static bool TryPendingClient(RoleplayNpc npc, out long token)
    {
        token = 0L;
        Tick();
        Player player = Player.m_localPlayer;
        ZDOID ownerId;
        if (_local == null || player != _player || npc == null || npc.Profession != NpcProfession.Harlot ||
            npc.View == null || !npc.View.IsValid() || _local.Npc != npc.View.GetZDO().m_uid ||
            !LocalOwner(player, out ownerId) || ownerId != _local.Character ||
            _local.World != ZNet.instance.GetWorldUID())
            return false;
        token = _local.Token;
        return token != 0L;
    }

    /// <summary>
    /// The player must be the local player, owned here, alive, not teleporting, and its ZDO id must
    /// equal LocalPlayerCharacterID.
    /// </summary>
    private static bool LocalOwner(Player player, out ZDOID character)
    {
        character = ZDOID.None;
        if (player == null || player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting() || ZNet.instance == null)
            return false;
        ZNetView view = player.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO() == null ||
            view.GetZDO().m_uid != ZNet.instance.LocalPlayerCharacterID)
            return false;
        character = view.GetZDO().m_uid;
        return !character.IsNone();
    }

    internal static string ClientBlockReason()
    {
        // Reasons are checked in order and the first match is returned; the generic last line
        // covers failures such as an invalid NPC or failed ownership check.
        if (_local != null)
            return "another visit request is pending; remaining " +
                   Math.Max(0f, _local.Until - Time.unscaledTime).ToString("F1") + "s";
        Player player = Player.m_localPlayer;
        if (player == null)
            return "local character unavailable";
        if (player.IsDead())
            return "local character is dead";
        if (player.IsTeleporting())
            return "local character is teleporting";
        if (NpcProfessionClientEffects.IsFading)
            return "service fade still active";
        return "request could not start";
    }

    internal static void CancelClient(ZDOID npc, long token)
    {
        // NPC and token must both match, so cancelling an older request cannot clear a newer one.
        if (_local != null && _local.Npc == npc && _local.Token == token)
        {
            _local = null;
            _player = null;
        }
    }

    /// <summary>
    /// Server visits record no world id and replace any earlier visit from the same peer; the
    /// deadline is 150 unscaled seconds.
    /// </summary>
    internal static void BeginServer(long peer, RoleplayNpc npc, ZDOID character, long token, int fee) =>
        Visits[peer] = new Visit {
            Npc = npc.View.GetZDO().m_uid, Character = character,
            Token = token, Fee = fee, Until = Time.unscaledTime + 150f
        };

    /// <summary>
    /// Returns the removed visit's token, or 0 when the peer had none.
    /// </summary>
    internal static long CancelServer(long peer)
    {
        Visit v;
        if (!Visits.TryGetValue(peer, out v))
            return 0L;
        Visits.Remove(peer);
        return v.Token;
    }

    internal static bool CompleteServer(long peer, RoleplayNpc npc, out long token, out int fee)
    {
        token = 0L; fee = 0;
        Visit v;
        // The visit is consumed only on success; a failed check leaves it in place until Tick
        // expires it. The peer must be within 3 m.
        if (!Visits.TryGetValue(peer, out v) || v.Npc != npc.View.GetZDO().m_uid || Time.unscaledTime > v.Until ||
            !NpcProfessionProtocol.IsPeerNear(peer, v.Character, npc.transform.position, 3f))
            return false;
        Visits.Remove(peer);
        token = v.Token;
        fee = v.Fee;
        return true;
    }

    internal static bool CompleteClient(ZDOID npcId, long token, int fee)
    {
        Visit visit = _local;
        Player player = _player;
        // Token, NPC id, fee, deadline and player must all match the local visit.
        if (visit == null || token == 0L || visit.Token != token || visit.Npc != npcId || visit.Fee != fee ||
            Time.unscaledTime > visit.Until || player == null || player != Player.m_localPlayer ||
            player.IsDead() || player.IsTeleporting())
            return false;
        // Cleared before the distance and coin checks, so a later failure still ends this visit
        // and a new BeginClient is needed.
        _local = null;
        _player = null;
        RoleplayNpc npc = RoleplayNpc.FindByZdoId(npcId);
        // The client allows 3.5 m, slightly more than the server's 3 m check.
        if (npc == null || Vector3.Distance(player.transform.position, npc.transform.position) > 3.5f)
            return false;

        GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("Coins");
        ItemDrop coins = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (coins == null)
            return false;
        Inventory inventory = player.GetInventory();
        string coinName = coins.m_itemData.m_shared.m_name;
        // Coins are counted by shared item name; with a fee of 25 and 40 coins, 25 are removed and
        // success requires 15 to remain.
        int beforeInventory = inventory.CountItems(coinName, -1, true);
        if (beforeInventory < fee)
        {
            if (Chat.instance != null)
                Chat.instance.SetNpcText(npc.gameObject, Vector3.up * 2f, 20f, 5f, npc.DisplayName, NpcDialogue.Localize("You no longer have the agreed coins. Another time, perhaps."), false);
            return false;
        }
        inventory.RemoveItem(coinName, fee, -1, true);
        // True only when the count fell by exactly the fee.
        return inventory.CountItems(coinName, -1, true) == beforeInventory - fee;
    }

    private sealed class Visit
    {
        internal long Token, World;
        internal ZDOID Npc, Character;
        internal int Fee; internal float Until;
    }
}

/// <summary>
/// While a harlot is at work, her roaming area is her workplace; otherwise it
/// is her home.
/// </summary>
internal static class NpcHarlotWorkArea
{
    /// <summary>
    /// Work mode applies only to a harlot with a workplace who should currently remain at work.
    /// </summary>
    internal static bool IsActive(RoleplayNpc npc)
    {
        return npc != null && npc.Profession == NpcProfession.Harlot && npc.HasWorkplace &&
               NpcProfessionProtocol.ShouldRemainAtWork(npc);
    }

    internal static Vector3 Center(RoleplayNpc npc) => IsActive(npc) ? npc.WorkPosition : npc.HomePosition;

    internal static float Radius(RoleplayNpc npc) => IsActive(npc) ? npc.WorkRadius : npc.HomeRadius;

    internal static bool Contains(RoleplayNpc npc, Vector3 point)
    {
        // False whenever work mode is off, even for points at home; a 5 m work radius accepts a
        // point 5.1 m away but not 5.2 m, within 12 m vertically.
        return IsActive(npc) && Utils.DistanceXZ(point, npc.WorkPosition) <= npc.WorkRadius + 0.15f &&
               Mathf.Abs(point.y - npc.WorkPosition.y) <= 12f;
    }

    /// <summary>
    /// Home upkeep is capped at 20 m; a home radius of 35 gives 20.
    /// </summary>
    internal static float UpkeepRadius(RoleplayNpc npc) =>
        IsActive(npc) ? npc.WorkRadius : Mathf.Min(npc.HomeRadius, 20f);

    internal static bool AllowsUpkeep(RoleplayNpc npc, Vector3 point)
    {
        return npc != null && Utils.DistanceXZ(point, Center(npc)) <= UpkeepRadius(npc) &&
               Mathf.Abs(point.y - Center(npc).y) <= 12f;
    }
}

/// <summary>
/// Adds a single-purpose status effect without cloning or mutating any vanilla
/// entry. While it is active on the local player, skill gains are multiplied by
/// 1.5, 1.75 or 2.
/// </summary>
internal static class NpcInspiration
{
    internal const string EffectName = "RPNPC_Inspiration";
    internal const float Lifetime = 1200f; // twenty minutes
    private static readonly int EffectHash = "RPNPC_Inspiration".GetStableHashCode();
    /// <summary>
    /// Keys players weakly so grants do not keep them alive; each Grant stores the rate, the world
    /// and the exact effect instance.
    /// </summary>
    private static ConditionalWeakTable<Player, Grant> _grants = new ConditionalWeakTable<Player, Grant>();
    /// <summary>
    /// Lets Reset remove the effect from the last player granted it.
    /// </summary>
    private static WeakReference<Player> _lastOwner;
    private sealed class Grant
    {
        internal float Rate;
        internal long World;
        internal StatusEffect Marker;
    }

    internal static void Register(ObjectDB db)
    {
        if (db == null || db.m_StatusEffects == null)
            return;
        // An entry with this name already present means registration is done, so repeated Awake
        // and CopyOtherDB calls add it only once.
        foreach (StatusEffect existing in db.m_StatusEffects)
            if (existing != null && existing.name == EffectName)
                return;

        Sprite icon = null;
        foreach (StatusEffect effect in db.m_StatusEffects)
            if (effect != null && effect.name == "Rested" && effect.m_icon != null)
            {
                icon = effect.m_icon;
                break;
            }
        // Without the Rested icon, the first entry with any icon is used; with no icon at all
        // nothing is registered.
        if (icon == null)
            foreach (StatusEffect effect in db.m_StatusEffects)
                if (effect != null && effect.m_icon != null)
                {
                    icon = effect.m_icon;
                    break;
                }
        if (icon == null)
            return;

        // A fresh instance, so no vanilla entry is copied or changed.
        StatusEffect clone = ScriptableObject.CreateInstance<StatusEffect>();
        clone.name = EffectName;
        clone.m_name = "$rpnpc_inspiration";
        clone.m_tooltip = "$rpnpc_inspiration_tooltip";
        clone.m_ttl = Lifetime;
        clone.m_icon = icon;
        clone.m_hidden = false;
        db.m_StatusEffects.Add(clone);
    }

    internal static bool Apply(Player player, float rate)
    {
        if (!ValidRate(rate) || !LocalOwner(player) || player.IsDead() || ZNet.instance == null)
            return false;
        // Registers again in case the current ObjectDB lacks the entry.
        Register(ObjectDB.instance);
        SEMan seman = player.GetSEMan();
        if (seman == null)
            return false;
        seman.AddStatusEffect(EffectHash, true);
        // The instance found after adding becomes the Marker; Modify requires this exact instance,
        // so an effect re-added without Apply gives no boost.
        StatusEffect effect = seman.GetStatusEffect(EffectHash);
        if (effect == null)
            return false;
        // Refresh to the full marker duration; never accumulate multiple markers.
        effect.m_ttl = Lifetime;
        Grant grant = _grants.GetOrCreateValue(player);
        // A later Apply overwrites the rate and world, so the last grant wins.
        grant.Rate = rate; grant.Marker = effect; grant.World = ZNet.instance.GetWorldUID();
        _lastOwner = new WeakReference<Player>(player);
        return true;
    }

    internal static bool ValidRate(float rate)
    {
        // 1.5, 1.75 and 2 are exact in binary floating point, so comparing with these literals is
        // exact.
        return rate == 1.5f || rate == 1.75f || rate == 2f;
    }

    private static bool LocalOwner(Player player)
    {
        if (player == null || player != Player.m_localPlayer)
            return false;
        ZNetView view = player.GetComponent<ZNetView>();
        return view != null && view.IsValid() && view.IsOwner();
    }

    internal static void Modify(Player player, Skills.SkillType skillType, ref float factor)
    {
        // Skips non-local players, dead players, undefined skills and non-positive or non-finite
        // factors.
        if (!LocalOwner(player) || player.IsDead() || skillType == Skills.SkillType.None ||
            !Enum.IsDefined(typeof(Skills.SkillType), skillType) || factor <= 0f ||
            float.IsNaN(factor) || float.IsInfinity(factor) || ZNet.instance == null)
            return;
        Grant grant;
        if (!_grants.TryGetValue(player, out grant) || !ValidRate(grant.Rate) ||
            ZNet.instance.GetWorldUID() != grant.World ||
            player.GetSEMan() == null ||
            !object.ReferenceEquals(player.GetSEMan().GetStatusEffect(EffectHash), grant.Marker) ||
            grant.Marker.IsDone())
            return;
        // A factor of 1 with rate 1.75 becomes 1.75; an infinite product leaves the factor
        // unchanged.
        float stacked = factor * grant.Rate;
        if (!float.IsInfinity(stacked))
            factor = stacked;
    }

    /// <summary>
    /// Removes the effect from the last granted player if it is still owned here, then replaces the
    /// table so every grant is forgotten.
    /// </summary>
    internal static void Reset()
    {
        Player player;
        if (_lastOwner != null && _lastOwner.TryGetTarget(out player) && player != null)
        {
            ZNetView view = player.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner() && player.GetSEMan() != null)
                player.GetSEMan().RemoveStatusEffect(EffectHash, false);
        }
        _lastOwner = null;
        _grants = new ConditionalWeakTable<Player, Grant>();
    }
}

/// <summary>Inserts Inspiration once in the current shared StatusEffect list.</summary>
[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class NpcInspirationAwakePatch
{
    /// <summary>
    /// Runs after ObjectDB.Awake so the status effect list already exists.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(ObjectDB __instance)
    {
        NpcInspiration.Register(__instance);
    }
}

[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
internal static class NpcInspirationCopyPatch
{
    /// <summary>
    /// A copied ObjectDB gets the entry too; Register's name check prevents duplicates.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(ObjectDB __instance)
    {
        NpcInspiration.Register(__instance);
    }
}

/// <summary>
/// Scales skill gains while Inspiration is active.
/// </summary>
[HarmonyPatch(typeof(Skills), "RaiseSkill")]
internal static class NpcInspirationSkillPatch
{
    /// <summary>
    /// Runs before RaiseSkill so the scaled factor is used; ___m_player is Harmony's injection of
    /// the private field of the same name.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(Skills.SkillType skillType, ref float factor, Player ___m_player)
    {
        NpcInspiration.Modify(___m_player, skillType, ref factor);
    }
}
