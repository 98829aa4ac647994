// Stand-in for the host (Valheim): characters - Character movement and attachment, Humanoid equipment, Player, BaseAI pathing, skills.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates Valheim's character classes with reduced behaviour. Health, attachment state and player
/// identity live in the object's ZDO, and the owner steps motion in each fixed update. Humanoids
/// keep one item per equipment slot and pass the equipped prefab names to VisEquipment. Players
/// keep up to three foods whose timers count down. BaseAI follows paths from Pathfinding, reusing
/// the last result when asked again within half a second for nearly the same target.
/// </summary>
public class HitData
{
    public enum DamageModifier { Normal }

    internal float m_damage;

    internal float GetTotalDamage() => m_damage;
}

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public string m_drawAnimationState = "";
}

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, ForestMonsters }
    public enum GroundTiltType { None }

    private static readonly List<Character> s_characters = new List<Character>();
    private static readonly int s_health = "health".GetStableHashCode();
    private static readonly int s_inBed = "inBed".GetStableHashCode();
    private static readonly int s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction;
    public bool m_boss;
    public float m_health = 10f;
    public float m_crouchSpeed = 2f;
    public float m_walkSpeed = 5f;
    public float m_speed = 10f;
    public float m_runSpeed = 20f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public float m_acceleration = 1f;
    public float m_jumpForce = 10f;
    public float m_jumpForceForward;
    public bool m_canSwim = true;
    public float m_swimDepth = 2f;
    public float m_swimSpeed = 2f;
    public float m_swimTurnSpeed = 100f;
    public float m_swimAcceleration = 0.05f;
    public GroundTiltType m_groundTilt;
    public float m_groundTiltSpeed = 50f;
    public bool m_tolerateWater = true;
    public bool m_tolerateSmoke;
    public float m_staggerDamageFactor;
    public Transform m_eye;

    private protected ZNetView m_nview;
    private protected Rigidbody m_body;
    private protected ZSyncAnimation m_zanim;
    private protected Animator m_animator;
    private protected SEMan m_seman;
    private protected Transform m_attachPoint;
    private bool m_attached;
    private Vector3 m_detachOffset;
    private string m_attachAnimation = "";
    private Vector3 m_moveDir;
    private Vector3 m_lookDir;
    private bool m_walk;
    private bool m_run;
    private bool m_walking;
    private bool m_running;
    private Vector3 m_currentVel;
    private float m_currentTurnVel;
    private Vector3 m_lastPos;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_seman = new SEMan(this, m_nview);
        if (m_eye == null) m_eye = Utils.FindChild(transform, "EyePos");
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    private void FixedUpdate() => StepFixed();

    private protected void StepFixed()
    {
        if (m_nview != null && m_nview.IsValid()) CustomFixedUpdate(Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void CustomFixedUpdate(float dt)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_seman.Update(dt);
        if (m_attached) UpdateAttach();
        else UpdateMotion(dt);
    }

    // Walks along the move direction at the requested gait, turns toward the look (or move) direction and keeps the feet on the floor.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMotion(float dt)
    {
        m_lastPos = transform.position;
        Vector3 move = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (move.sqrMagnitude > 1f) move.Normalize();
        bool moving = move.sqrMagnitude > 1e-4f;
        m_running = m_run && moving;
        m_walking = m_walk && moving && !m_running;
        if (m_body != null && m_body.isKinematic)
        {
            m_currentVel = Vector3.zero;
            m_currentTurnVel = 0f;
            return;
        }

        float yaw = transform.rotation.eulerAngles.y;
        Vector3 face = m_lookDir.sqrMagnitude > 0f ? m_lookDir : move;
        if (face.sqrMagnitude > 1e-4f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(face), (m_running ? m_runTurnSpeed : m_turnSpeed) * dt);
        m_currentTurnVel = dt > 0f ? Mathf.DeltaAngle(yaw, transform.rotation.eulerAngles.y) / dt : 0f;

        // The position is set on the transform and dropped onto the floor found by a downward ray,
        // with no gravity or collision response. The game instead drives the rigidbody through the
        // physics simulation.
        m_currentVel = move * (m_running ? m_runSpeed : m_walking ? m_walkSpeed : m_speed);
        if (moving)
        {
            Vector3 position = transform.position + m_currentVel * dt;
            if (Physics.Raycast(position + Vector3.up * 0.6f, Vector3.down, out RaycastHit hit, 50f, s_solidMask, QueryTriggerInteraction.Ignore))
                position.y = hit.point.y;
            transform.position = position;
        }
        if (m_body != null) m_body.linearVelocity = m_currentVel;
    }

    private void UpdateAttach()
    {
        if (m_attachPoint == null)
        {
            AttachStop();
            return;
        }
        transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        m_walking = m_running = false;
        m_currentVel = Vector3.zero;
        m_currentTurnVel = 0f;
        m_lastPos = transform.position;
    }

    public virtual void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached || attachPoint == null) return;
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation ?? "";
        if (m_zanim != null && m_attachAnimation.Length > 0) m_zanim.SetBool(m_attachAnimation, true);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_inBed, isBed);
        UpdateAttach();
    }

    internal void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = false;
        m_attachPoint = null;
        if (m_zanim != null && m_attachAnimation.Length > 0) m_zanim.SetBool(m_attachAnimation, false);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_inBed, false);
    }

    public virtual bool IsAttached() => m_attached;
    public virtual bool InBed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_inBed);
    public virtual bool IsSitting() => m_attached && !InBed();
    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsTeleporting() => false;
    public bool InInterior() => transform.position.y > 3000f;
    public float GetLiquidLevel() => Floating.GetLiquidLevel(transform.position, 1f, LiquidType.All);
    public bool IsSwimming() => m_canSwim && GetLiquidLevel() - transform.position.y > m_swimDepth;

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetWalk(bool walk) => m_walk = walk;
    public bool GetWalk() => m_walk;
    public bool IsWalking() => m_walking;
    public void SetRun(bool run) => m_run = run;
    public bool IsRunning() => m_running;
    public Vector3 GetVelocity() => m_currentVel;

    internal void SetLookDir(Vector3 dir)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude > 1e-6f) m_lookDir = dir.normalized;
    }

    internal float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_health, m_health) : m_health;

    internal void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_health, health);
    }

    public virtual bool IsDead() => GetHealth() <= 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // Calls RPC_Damage directly with sender 0 instead of sending the hit to the owner over the
        // network as the game does. A hit on a character this peer does not own is therefore
        // dropped.
        if (m_nview != null && m_nview.IsValid()) RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        ApplyDamage(hit, true, true);
    }

    /// <summary>
    /// showDamageText, triggerEffects and mod are ignored here. The hit only lowers the stored
    /// health, clamped at zero, without the resistances, effects and death handling the game
    /// applies.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (hit == null || IsDead()) return;
        SetHealth(Mathf.Max(0f, GetHealth() - hit.GetTotalDamage()));
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() => Localization.instance.Localize(m_name);

    public virtual string GetHoverName() => Localization.instance.Localize(m_name);

    protected virtual bool TakeInput() => true;

    public SEMan GetSEMan() => m_seman;
    public ZSyncAnimation GetZAnim() => m_zanim;
}

public class Humanoid : Character
{
    [Serializable] public class ItemSet { }
    [Serializable] public class RandomItem { }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];

    private protected Inventory m_inventory;
    private protected VisEquipment m_visEquipment;
    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_leftItem;
    private ItemDrop.ItemData m_chestItem;
    private ItemDrop.ItemData m_legItem;
    private ItemDrop.ItemData m_helmetItem;
    private ItemDrop.ItemData m_shoulderItem;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    private static bool TwoHanded(ItemDrop.ItemData item) =>
        item != null && item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Bow;

    /// <summary>
    /// triggerEquipEffects is ignored here, while the game uses it to decide whether equip effects
    /// play.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (IsItemEquiped(item)) return true;
        if (m_inventory == null || !m_inventory.ContainsItem(item) || InAttack() || InDodge()) return false;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                if (type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || TwoHanded(m_leftItem)) m_leftItem = null;
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                if (type != ItemDrop.ItemData.ItemType.Shield || TwoHanded(m_rightItem)) m_rightItem = null;
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; break;
            default: return false;
        }
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!IsItemEquiped(item)) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        SetupEquipment();
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem || item == m_shoulderItem);

    private void SetupEquipment()
    {
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
    }

    private static string PrefabName(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!isRagdoll)
        {
            visEq.SetLeftItem(PrefabName(m_leftItem), 0);
            visEq.SetRightItemVisual(PrefabName(m_rightItem));
        }
        visEq.SetChestItem(PrefabName(m_chestItem));
        visEq.SetLegItem(PrefabName(m_legItem));
        visEq.SetHelmetItem(PrefabName(m_helmetItem));
        visEq.SetShoulderItem(PrefabName(m_shoulderItem), 0);
    }

    // Vanilla: an item used on the hovered object goes to it first (e.g. hung on an item stand); otherwise equipable
    // items toggle their equipped state and consumables are eaten.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || inventory == null || !inventory.ContainsItem(item)) return;
        GameObject hover = fromInventoryGui ? null : GetHoverObject();
        Interactable target = hover != null && hover.GetComponentInParent<Hoverable>() != null ? hover.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item)) return;
        if (IsItemEquiped(item)) UnequipItem(item);
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) ConsumeItem(inventory, item);
        else EquipItem(item);
    }

    internal virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item) => false;

    public virtual GameObject GetHoverObject() => null;
}

public class Player : Humanoid
{
    public class Food
    {
        public ItemDrop.ItemData m_item;
        internal float m_time;

        internal bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static readonly int s_playerName = "playerName".GetStableHashCode();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private readonly List<Food> m_foods = new List<Food>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }

    // As the game: the local player's hotbar keys use the items in the inventory's first row.
    private void Update()
    {
        if (m_localPlayer != this || !TakeInput()) return;
        for (int index = 1; index <= 8; index++)
            if (ZInput.GetButtonDown("Hotbar" + index)) UseHotbarItem(index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        StepFixed();
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        foreach (Food food in m_foods) food.m_time -= Time.fixedDeltaTime;
        m_foods.RemoveAll(food => food.m_time <= 0f);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = maxRange;
        foreach (Player player in s_players)
        {
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance < best)
            {
                best = distance;
                closest = player;
            }
        }
        return closest;
    }

    public static Player GetPlayer(long playerID)
    {
        foreach (Player player in s_players)
            if (player.GetPlayerID() == playerID) return player;
        return null;
    }

    /// <summary>
    /// Always false here, while the game reports whether the object is a building placement ghost.
    /// </summary>
    public static bool IsPlacementGhost(GameObject obj) => false;

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : 0L;

    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_playerName, "...") : "...";

    internal void SetPlayerID(long playerID, string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(s_playerName, name);
    }

    public int GetPlayerModel() => m_visEquipment != null ? m_visEquipment.m_modelIndex : 0;

    public Transform GetAttachPoint() => m_attachPoint;

    public List<Food> GetFoods() => m_foods;

    // What the local player's view meets first along the camera ray, not counting the player's own body.
    public override GameObject GetHoverObject()
    {
        if (this != m_localPlayer || GameCamera.instance == null) return null;
        Transform eye = GameCamera.instance.transform;
        RaycastHit[] hits = Physics.RaycastAll(eye.position, eye.forward, 50f, ~LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
            if (!hit.collider.transform.IsChildOf(transform)) return hit.collider.gameObject;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null) =>
        base.AttachStart(attachPoint, colliderRoot, hideWeapons, isBed, onShip, attachAnimation, detachOffset, cameraPos);

    internal bool ReadsInput() => TakeInput();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool TakeInput() => !global::Console.IsVisible() && !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !Menu.IsVisible();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.m_gridPos.x == index - 1 && item.m_gridPos.y == 0)
            {
                UseItem(null, item, false);
                return;
            }
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, false);
    }

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food food in m_foods)
            if (food.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                if (food.CanEatAgain()) return true;
                if (showMessages) Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_nomore"));
                return false;
            }
        foreach (Food food in m_foods)
            if (food.CanEatAgain()) return true;
        if (m_foods.Count < 3) return true;
        if (showMessages) Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_isfull"));
        return false;
    }

    internal override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f && item.m_shared.m_foodEitr <= 0f) return false;
        if (!CanEat(item, true)) return false;
        Food slot = m_foods.Find(food => food.m_item.m_shared.m_name == item.m_shared.m_name);
        if (slot == null && m_foods.Count >= 3) slot = m_foods.Find(food => food.CanEatAgain());
        if (slot == null) m_foods.Add(slot = new Food());
        slot.m_item = item;
        slot.m_time = item.m_shared.m_foodBurnTime;
        inventory.RemoveItem(item, 1);
        return true;
    }
}

public class PlayerController : MonoBehaviour
{
    /// <summary>
    /// Always true here, while the game's check refuses input while menus, chat and similar screens
    /// are open.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput(bool look = false) => true;

    internal bool ReadsInput() => TakeInput();
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public bool m_mistVision;
    public EffectList m_idleSound = new EffectList();
    public float m_idleSoundChance = 0.5f;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_moveMinAngle = 10f;
    public bool m_smoothMovement = true;
    public bool m_serpentMovement;
    public float m_jumpInterval;
    public float m_randomMoveRange = 4f;
    public float m_randomMoveInterval = 5f;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public bool m_avoidWater = true;
    public bool m_aggravatable;

    protected Character m_character;
    private ZNetView m_nview;
    private readonly List<Vector3> m_path = new List<Vector3>();
    private float m_lastFindPathTime = -1000f;
    private Vector3 m_lastFindPathTarget;
    private bool m_lastFindPathResult;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    protected virtual void OnDisable() { }

    private void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) UpdateAI(Time.fixedDeltaTime);
    }

    public virtual bool UpdateAI(float dt) => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    private static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    // Valheim's path following: true once within dist (XZ) or when no path is found; otherwise steers toward the next waypoint.
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (DistanceXZ(point, transform.position) <= dist || !FindPath(point))
        {
            StopMoving();
            return true;
        }
        float reach = run ? 1f : 0.5f;
        while (m_path.Count > 1 && DistanceXZ(m_path[0], transform.position) < reach) m_path.RemoveAt(0);
        if (m_path.Count == 0 || (m_path.Count == 1 && DistanceXZ(m_path[0], transform.position) < 0.05f))
        {
            StopMoving();
            return true;
        }
        MoveTowards(m_path[0] - transform.position, run);
        return false;
    }

    private bool FindPath(Vector3 target)
    {
        if (Time.time - m_lastFindPathTime < 0.5f && Vector3.Distance(target, m_lastFindPathTarget) < 0.1f) return m_lastFindPathResult;
        m_lastFindPathTime = Time.time;
        m_lastFindPathTarget = target;
        m_lastFindPathResult = Pathfinding.instance != null && Pathfinding.instance.GetPath(transform.position, target, m_path, m_pathAgentType);
        if (!m_lastFindPathResult) m_path.Clear();
        return m_lastFindPathResult;
    }

    private void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 1e-6f)
        {
            StopMoving();
            return;
        }
        dir.Normalize();
        LookTowards(dir);
        Vector3 move = dir;
        if (m_smoothMovement && m_moveMinAngle > 0f)
        {
            Vector3 forward = transform.forward;
            forward.y = 0f;
            forward.Normalize();
            move = forward * (1f - Mathf.Clamp01(Vector3.Angle(dir, forward) / m_moveMinAngle));
        }
        m_character.SetMoveDir(move);
        m_character.SetRun(run);
    }

    protected bool FoundPath() => m_lastFindPathResult;

    public void StopMoving()
    {
        if (m_character != null) m_character.SetMoveDir(Vector3.zero);
    }

    protected void LookAt(Vector3 point)
    {
        Vector3 from = m_character != null && m_character.m_eye != null ? m_character.m_eye.position : transform.position;
        Vector3 dir = point - from;
        if (DistanceXZ(point, from) < 0.01f) return;
        LookTowards(dir.normalized);
    }

    public void LookTowards(Vector3 dir)
    {
        if (m_character != null) m_character.SetLookDir(dir);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    /// <summary>
    /// Only compares factions. The game's rule also treats some factions as allies and takes tamed
    /// creatures into account.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b) => a != null && b != null && a != b && a.m_faction != b.m_faction;
}

public class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;

    private void Awake() => m_character = GetComponentInParent<Character>();
}

public class RandomIdle : StateMachineBehaviour
{
    internal int m_animations = 4;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private int GetRandomIdle(Animator anim) => UnityEngine.Random.Range(0, m_animations);
}

public class Talker : MonoBehaviour { }

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10,
        Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105,
        Farming = 106, Crafting = 107, Ride = 110, All = 999
    }

    internal sealed class Skill
    {
        internal float m_level;
        internal float m_accumulator;
    }

    private Player m_player;
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private void Awake() => m_player = GetComponent<Player>();

    internal Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill)) m_skillData[skillType] = skill = new Skill();
        return skill;
    }

    // Valheim's rule: the accumulator gains factor per raise; a level is gained at floor(level + 1)^1.5 * 0.5 + 0.5.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(Skills.SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        if (skill.m_level >= 100f) return;
        skill.m_accumulator += factor;
        if (skill.m_accumulator < Mathf.Pow(Mathf.Floor(skill.m_level + 1f), 1.5f) * 0.5f + 0.5f) return;
        skill.m_level = Mathf.Min(skill.m_level + 1f, 100f);
        skill.m_accumulator = 0f;
    }
}
