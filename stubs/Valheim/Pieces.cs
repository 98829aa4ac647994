// Stand-in for the host (Valheim): pieces - Piece, Container, ItemStand, Feast, Bed, Chair, Barber, Door, stations (CookingStation, Fireplace, Smelter, CraftingStation), PrivateArea and the lid dynamics.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class DropTable { }

[Serializable]
public class EffectList { }

[Serializable]
public class ItemConversion
{
    public ItemDrop m_from;
    public ItemDrop m_to;
}

public class StaticTarget : MonoBehaviour { }
public class Switch : MonoBehaviour { }
public class TombStone : MonoBehaviour { }
public class Ship : MonoBehaviour { }

public class Piece : StaticTarget
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public Sprite m_icon;
    public PieceCategory m_category;

    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }
}

public class Container : MonoBehaviour, Interactable
{
    public enum PrivacySetting { Private = 0, Group = 1, Public = 2 }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_open;
    public GameObject m_closed;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();

    private ZNetView m_nview;
    private Inventory m_inventory;
    private uint m_lastRevision = uint.MaxValue;
    private byte[] m_lastData;
    private bool m_loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        m_nview.Register<long>("RPC_RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("RPC_OpenRespons", RPC_OpenRespons);
        m_nview.Register<long>("RPC_RequestStack", RPC_RequestStack);
        m_nview.Register<long>("RPC_RequestTakeAll", RPC_RequestTakeAll);
        Load();
    }

    private void Update() => CheckForChanges();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckForChanges()
    {
        if (m_nview == null || !m_nview.IsValid() || m_inventory == null) return;
        Load();
        UpdateUseVisual();
        if (m_autoDestroyEmpty && m_nview.IsOwner() && !IsInUse() && m_inventory.GetAllItems().Count == 0) m_nview.Destroy();
    }

    public Inventory GetInventory() => m_inventory;

    // E on a chest asks its owner to open it; the answer shows it in the inventory screen.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RPC_RequestOpen", character is Player player ? player.GetPlayerID() : 0L);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;

    internal void SetInUse(bool inUse)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsInUse() == inUse) return;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        UpdateUseVisual();
    }

    private void UpdateUseVisual()
    {
        bool open = IsInUse();
        if (m_open != null) m_open.SetActive(open);
        if (m_closed != null) m_closed.SetActive(!open);
    }

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview.IsOwner()) Save();
    }

    // Reloads only when the ZDO's data revision moved and the stored items differ from the last ones seen.
    private bool Load()
    {
        if (m_inventory == null || !m_nview.IsValid()) return false;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray(ZDOVars.s_items);
        if (SameData(data, m_lastData)) return true;
        m_lastData = data;
        m_loading = true;
        if (data == null) m_inventory.RemoveAll();
        else m_inventory.Load(new ZPackage(data));
        m_loading = false;
        return true;
    }

    private void Save()
    {
        if (m_inventory == null || !m_nview.IsValid()) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        byte[] data = pkg.GetArray();
        m_nview.GetZDO().Set(ZDOVars.s_items, data);
        m_lastRevision = m_nview.GetZDO().DataRevision;
        m_lastData = data;
    }

    private static bool SameData(byte[] a, byte[] b) => a == null || b == null ? a == b : a.AsSpan().SequenceEqual(b);

    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        bool granted = !IsInUse();
        if (granted) m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "RPC_OpenRespons", granted);
    }

    private void RPC_OpenRespons(long uid, bool granted)
    {
        if (granted && InventoryGui.instance != null) InventoryGui.instance.Show(this);
    }

    /// <summary>
    /// Both request handlers have empty bodies in this stub, so stack and take-all requests do
    /// nothing; in Valheim the chest's owner handles each request and answers the requesting player
    /// with a response RPC.
    /// </summary>
    private void RPC_RequestStack(long uid, long playerID) { }
    private void RPC_RequestTakeAll(long uid, long playerID) { }
}

public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    public enum Orientation { Vertical, Horizontal }

    public ZNetView m_netViewOverride;
    public Transform m_attachOther;
    public bool m_canBeRemoved = true;
    public Orientation m_orientationType;

    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = m_netViewOverride != null ? m_netViewOverride : GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_DestroyAttachment", RPC_DestroyAttachment);
    }

    public string GetAttachedItem() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_item, "") : "";

    public bool HaveAttachment() => GetAttachedItem() != "";

    public string GetHoverText() => HaveAttachment() ? "Item stand (" + GetAttachedItem() + ")" : "Item stand\n[1-8] Hang";

    public string GetHoverName() => "Item stand";

    public bool Interact(Humanoid user, bool hold, bool alt) => false;

    // Vanilla: an item used on an empty stand is hung on it, one taken from the user's inventory.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || item.m_dropPrefab == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_item, item.m_dropPrefab.name);
        user.GetInventory().RemoveItem(item, 1);
        return true;
    }

    public void RPC_DestroyAttachment(long sender)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && HaveAttachment()) m_nview.GetZDO().Set(ZDOVars.s_item, "");
    }
}

public class Feast : MonoBehaviour
{
    public ItemDrop m_foodItem;
    public float m_useDistance = 2f;
    [SerializeField] internal int m_eatStacks = 5;

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_OnEat", RPC_OnEat);
        UpdateVisual();
    }

    // The ZDO keeps 0 until the first serving is eaten (a full feast); -1 marks an eaten-out one.
    public int GetStack()
    {
        int stack = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_value, 0) : 0;
        return stack == 0 ? m_eatStacks : stack;
    }

    public void UpdateVisual() { }

    private void RPC_OnEat(long sender) => UpdateVisual();
}

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;

    public Vector3 GetSpawnPoint() => m_spawnPoint.position;

    // Using the bed lies the user down at its spawn point, as the game does for the bed's owner (claiming, spawn point and
    // the can-sleep checks are left out).
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat) return false;
        human.AttachStart(m_spawnPoint, human.gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "Bed";

    public string GetHoverName() => "Bed";
}

public class Chair : MonoBehaviour, Interactable
{
    public string m_attachAnimation = "attach_chair";
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public bool m_inShip;
    public float m_useDistance = 2f;

    public bool IsInUse()
    {
        if (m_attachPoint == null) return false;
        foreach (Player player in Player.GetAllPlayers())
            if (player != null && player.GetAttachPoint() == m_attachPoint) return true;
        return false;
    }

    // E on a free seat within reach sits the player down on it.
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player) || IsInUse() || Vector3.Distance(player.transform.position, m_attachPoint.position) >= m_useDistance) return false;
        player.AttachStart(m_attachPoint, gameObject, false, false, m_inShip, m_attachAnimation, m_detachOffset);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Barber : MonoBehaviour
{
    public string m_attachAnimation = "attach_chair";
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public float m_useDistance = 2f;
}

public class Door : MonoBehaviour, Interactable
{
    public ItemDrop m_keyItem;

    private ZNetView m_nview;
    private BoxCollider m_leaf;
    private Vector3 m_closedCenter;
    private Vector3 m_closedSize;
    private int m_shownState;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<bool>("UseDoor", RPC_UseDoor);
        m_leaf = GetComponent<BoxCollider>();
        if (m_leaf != null)
        {
            m_closedCenter = m_leaf.center;
            m_closedSize = m_leaf.size;
        }
    }

    // As Valheim's door follows its ZDO state: an open leaf swings on its hinge (the left edge) to the side of the state,
    // so the doorway is free; a closed leaf fills it again.
    private void Update()
    {
        if (m_leaf == null || m_nview == null || !m_nview.IsValid()) return;
        int state = m_nview.GetZDO().GetInt(ZDOVars.s_state, 0);
        if (state == m_shownState) return;
        m_shownState = state;
        float width = m_closedSize.x, depth = m_closedSize.z;
        m_leaf.size = state == 0 ? m_closedSize : new Vector3(depth, m_closedSize.y, width);
        m_leaf.center = state == 0 ? m_closedCenter : m_closedCenter + new Vector3((depth - width) / 2f, 0f, state * (width + depth) / 2f);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        // Without the key, this stub returns true and does nothing else; Valheim also shows the
        // player a centre-screen message that the door needs its key.
        if (m_keyItem != null && character.GetInventory().CountItems(m_keyItem.m_itemData.m_shared.m_name) == 0) return true;
        Vector3 toUser = (character.transform.position - transform.position).normalized;
        m_nview.InvokeRPC("UseDoor", Vector3.Dot(transform.forward, toUser) < 0f);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // State 0 is closed; 1 and -1 are open away from the side the user stood on.
    private void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        int state = m_nview.GetZDO().GetInt(ZDOVars.s_state, 0);
        m_nview.GetZDO().Set(ZDOVars.s_state, state == 0 ? (forward ? 1 : -1) : 0);
    }
}

public class CraftingStation : MonoBehaviour
{
    public int m_useAnimation;
    internal float m_lastUseTime = -1f;

    public void PokeInUse() => m_lastUseTime = Time.time;
}

public class Fireplace : MonoBehaviour, Interactable, Hoverable
{
    internal static readonly List<Fireplace> s_fireplaces = new List<Fireplace>();

    public bool m_canTurnOff;
    public ItemDrop m_fuelItem;
    public bool m_infiniteFuel;
    public float m_maxFuel = 10f;
    [SerializeField] internal float m_startFuel = 3f;
    [SerializeField] internal float m_secPerFuel = 3f;

    private ZNetView m_nview;
    private float m_burnTimer;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        s_fireplaces.Add(this);
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) == -1f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_ToggleOn", RPC_ToggleOn);
    }

    private void OnDestroy() => s_fireplaces.Remove(this);

    // E adds one fuel item from the user's inventory; Shift+E turns a fire that can be turned off on or off.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (alt && m_canTurnOff)
        {
            m_nview.InvokeRPC("RPC_ToggleOn");
            return true;
        }
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (m_infiniteFuel || user.GetInventory().CountItems(fuel) == 0) return false;
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // The fire burns one fuel per m_secPerFuel seconds of game time, written every two seconds by the owner.
    private void Update()
    {
        if (m_infiniteFuel || !IsBurning() || !m_nview.IsOwner()) return;
        m_burnTimer += Time.deltaTime;
        if (m_burnTimer < 2f) return;
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - m_burnTimer / m_secPerFuel));
        m_burnTimer = 0f;
    }

    public string GetHoverName() => GetComponentInParent<Piece>()?.m_name ?? name;

    // As the game shows it: the fuel, rounded up, out of the maximum; and whether it is turned off.
    public string GetHoverText() => GetHoverName() + " ( " + Mathf.CeilToInt(m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f)) + "/" + m_maxFuel + " )" +
        (IsOn() ? "" : " off") + "\n[<color=yellow><b>$KEY_Use</b></color>] Add fuel";

    private bool IsOn() => m_nview.GetZDO().GetInt(ZDOVars.s_state, 1) != 2;

    public bool IsBurning() => m_nview != null && m_nview.IsValid() && IsOn() && (m_infiniteFuel || m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f);

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        float fuel = Mathf.Clamp(m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f), 0f, m_maxFuel);
        if (Mathf.CeilToInt(fuel) >= m_maxFuel) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(fuel + 1f, m_maxFuel));
    }

    private void RPC_ToggleOn(long uid)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_state, IsOn() ? 2 : 1);
    }
}

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public Switch m_addFoodSwitch;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[0];
    public ParticleSystem[] m_donePS = new ParticleSystem[0];
    public Transform m_spawnPoint;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    [SerializeField] internal int m_secPerFuel = 5000;
    public bool m_moveObjectWhileCooking;
    public Transform m_objectToMove;
    public Transform m_cookingPosition;
    public Transform m_notCookingPosition;

    private ZNetView m_nview;
    private ParticleSystem[] m_ps = new ParticleSystem[0];
    private AudioSource[] m_as = new AudioSource[0];
    private Dynamics.FloatDynamics m_moveObjectDynamics;
    private float m_cookTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_moveObjectDynamics = new Dynamics.FloatDynamics(1f, 1f, 0f, 0f);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_ps = new ParticleSystem[m_slots.Length];
        m_as = new AudioSource[m_slots.Length];
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (m_slots[i] == null) continue;
            m_ps[i] = m_slots[i].GetComponent<ParticleSystem>();
            m_as[i] = m_slots[i].GetComponent<AudioSource>();
        }
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private void OnDestroy() => OnDestroyed();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroyed() { }

    // Every frame: the lid follows whether food is cooking; once a second the owner burns fuel and advances the slots.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        bool fireLit = IsFireLit();
        if (m_moveObjectWhileCooking && m_objectToMove != null && m_cookingPosition != null && m_notCookingPosition != null)
        {
            float value = m_moveObjectDynamics.Update(Time.deltaTime, fireLit && HaveFood() ? 1f : 0f);
            m_objectToMove.localPosition = Vector3.LerpUnclamped(m_notCookingPosition.localPosition, m_cookingPosition.localPosition, value);
        }
        m_cookTimer += Time.deltaTime;
        if (m_cookTimer >= 1f)
        {
            if (fireLit && m_nview.IsOwner()) UpdateCooking(m_cookTimer);
            m_cookTimer = 0f;
        }
        UpdateVisual(IsFireLit());
    }

    // A slot holds an item name ("slot0") and its cooking time ("slot0_time"); raw food turns into its product after m_cookTime.
    private void UpdateCooking(float dt)
    {
        ZDO zdo = m_nview.GetZDO();
        if (m_useFuel) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = zdo.GetString("slot" + i, "");
            ItemConversion conversion = item.Length == 0 ? null : m_conversion.Find(c => c.m_from != null && c.m_to != null && c.m_from.gameObject.name == item);
            if (conversion == null) continue;
            int timeKey = ("slot" + i + "_time").GetStableHashCode();
            float time = zdo.GetFloat(timeKey, 0f) + dt;
            if (time < conversion.m_cookTime)
            {
                zdo.Set(timeKey, time);
                continue;
            }
            zdo.Set("slot" + i, conversion.m_to.gameObject.name);
            zdo.Set(timeKey, 0f);
        }
    }

    private bool HaveFood()
    {
        for (int i = 0; i < m_slots.Length; i++) if (m_nview.GetZDO().GetString("slot" + i, "") != "") return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateVisual(bool fireLit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        for (int i = 0; i < m_ps.Length; i++)
        {
            if (m_ps[i] == null || m_nview.GetZDO().GetString("slot" + i, "") == "") continue;
            ParticleSystem.EmissionModule emission = m_ps[i].emission;
            emission.enabled = fireLit;
        }
    }

    private float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    private bool IsFireLit()
    {
        if (m_useFuel) return GetFuel() > 0f;
        foreach (Fireplace fire in Fireplace.s_fireplaces)
            if (fire != null && fire.IsBurning() && Vector3.Distance(fire.transform.position, transform.position) <= 2f) return true;
        return false;
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        float fuel = GetFuel();
        if (fuel + 1f <= m_maxFuel) m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel + 1f);
    }
}

public class Smelter : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    [SerializeField] internal int m_fuelPerProduct = 4;
    [SerializeField] internal float m_secPerProduct = 10f;
    [SerializeField] internal Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;
    private float m_accumulator;
    private float m_bakeTimer;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        if (fuel + 1f <= m_maxFuel) m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel + 1f);
    }

    // The queue is "item0".."itemN-1" with s_queued; each second of work burns fuel and, after m_secPerProduct,
    // the first ore leaves the queue and its product drops at the output point.
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_accumulator += Time.deltaTime;
        if (m_accumulator < 1f) return;
        m_accumulator -= 1f;
        ZDO zdo = m_nview.GetZDO();
        int queued = zdo.GetInt(ZDOVars.s_queued, 0);
        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        if (queued <= 0 || (m_maxFuel > 0 && fuel <= 0f)) return;
        if (m_maxFuel > 0) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - m_fuelPerProduct / m_secPerProduct));
        m_bakeTimer += 1f;
        if (m_bakeTimer < m_secPerProduct) return;
        m_bakeTimer = 0f;
        string ore = zdo.GetString("item0", "");
        for (int i = 0; i < queued - 1; i++) zdo.Set("item" + i, zdo.GetString("item" + (i + 1), ""));
        zdo.Set("item" + (queued - 1), "");
        zdo.Set(ZDOVars.s_queued, queued - 1);
        ItemConversion conversion = m_conversion.Find(c => c.m_from != null && c.m_to != null && c.m_from.gameObject.name == ore);
        if (conversion == null) return;
        Transform output = m_outputPoint != null ? m_outputPoint : transform;
        UnityEngine.Object.Instantiate(conversion.m_to.gameObject, output.position, output.rotation);
    }
}

public class PrivateArea : MonoBehaviour
{
    private static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    private bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled", false);

    private bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;
}

namespace Dynamics
{
    // Second-order smoothing (frequency, damping, initial response) of a value that follows a moving target.
    public abstract class SecondOrderDynamicsBase<T>
    {
        protected readonly float m_k1;
        protected readonly float m_k2;
        protected readonly float m_k3;

        protected SecondOrderDynamicsBase(float frequency, float damping, float response)
        {
            float w = 2f * Mathf.PI * frequency;
            m_k1 = damping / (Mathf.PI * frequency);
            m_k2 = 1f / (w * w);
            m_k3 = response * damping / w;
        }
    }

    public class FloatDynamics : SecondOrderDynamicsBase<float>
    {
        private float m_previousTarget;
        private float m_value;
        private float m_velocity;

        public FloatDynamics(float frequency, float damping, float response, float initial) : base(frequency, damping, response)
        {
            m_previousTarget = initial;
            m_value = initial;
        }

        public float Update(float dt, float target, float targetVelocity = float.NegativeInfinity, bool snap = false)
        {
            if (snap)
            {
                m_previousTarget = m_value = target;
                m_velocity = 0f;
                return m_value;
            }
            if (dt <= 0f) return m_value;
            if (float.IsNegativeInfinity(targetVelocity)) targetVelocity = (target - m_previousTarget) / dt;
            m_previousTarget = target;
            float k2 = Mathf.Max(m_k2, Mathf.Max(dt * dt / 2f + dt * m_k1 / 2f, dt * m_k1));
            m_value += dt * m_velocity;
            m_velocity += dt * (target + m_k3 * targetVelocity - m_value - m_k1 * m_velocity) / k2;
            return m_value;
        }
    }
}
