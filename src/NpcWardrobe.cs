/*
 * Keeps an outfit container bound to an NPC across the network and provides the NPC's in-world
 * interaction prompt. NpcWardrobe removes the container's vanilla open, stack and take-all RPC
 * handlers and forwards inventory changes to NpcWardrobeRpc. Once a second it moves itself to its
 * linked NPC, takes ownership on the server and destroys itself when the NPC's ZDO stays gone.
 * SeedFromAppearance fills an empty container with the NPC's visible clothing, and
 * NpcWardrobeInteraction opens the interaction menu for the local player.
 */
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>
    /// Networked outfit storage owned by an NPC.
    /// </summary>
    public sealed class NpcWardrobe : MonoBehaviour
    {
        internal const string PrefabName = "RP_NPCWardrobe";
        internal const string NpcWardrobeKey = "RPNPC_WardrobeZDO";
        internal const string WardrobeNpcKey = "RPNPC_WardrobeNpcZDO";

        private ZNetView _view;
        private Container _container;
        private float _followTimer;
        private int _missingNpcChecks;
        /// <summary>
        /// Guards the inventory change handler against double subscription and tells OnDestroy
        /// whether to remove it.
        /// </summary>
        private bool _inventorySubscribed;

        internal ZNetView View { get { return _view; } }
        internal Container Container { get { return _container; } }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _container = GetComponent<Container>();
            DisableVanillaRequests(_view);
            // Subscription is retried in Start and in every Update because the inventory may not
            // exist yet at Awake.
            TrySubscribeInventory();
        }

        private void Start()
        {
            TrySubscribeInventory();
        }

        private void OnDestroy()
        {
            if (_inventorySubscribed && _container != null && _container.GetInventory() != null)
                _container.GetInventory().m_onChanged -= OnInventoryChanged;
            _inventorySubscribed = false;
        }

        private void OnInventoryChanged()
        {
            NpcWardrobeRpc.NotifyInventoryChanged(this);
        }

        private void TrySubscribeInventory()
        {
            if (_inventorySubscribed || _container == null || _container.GetInventory() == null)
                return;
            _container.GetInventory().m_onChanged += OnInventoryChanged;
            _inventorySubscribed = true;
        }

        internal static void DisableVanillaRequests(ZNetView view)
        {
            if (view == null)
                return;
            view.Unregister("RPC_RequestOpen");
            view.Unregister("RPC_RequestStack");
            view.Unregister("RPC_RequestTakeAll");
        }

        private void Update()
        {
            TrySubscribeInventory();

            // The timer starts at zero, so the first Update does the work, and later ones do it at
            // most once per second.
            _followTimer -= Time.deltaTime;
            if (_followTimer > 0f || _view == null || !_view.IsValid())
                return;
            _followTimer = 1f;

            ZDO zdo = _view.GetZDO();
            if (zdo == null)
                return;
            // The server takes the ZDO unless NpcWardrobeRpc reports it leased, then rereads the
            // ZDO before using it.
            if (ZNet.instance != null && ZNet.instance.IsServer() && !_view.IsOwner()
                && !NpcWardrobeRpc.IsLeased(zdo.m_uid))
            {
                _view.ClaimOwnership();
                zdo = _view.GetZDO();
                if (zdo == null)
                    return;
            }

            ZDOID npcId = zdo.GetZDOID(WardrobeNpcKey);
            if (npcId.IsNone())
                return;
            RoleplayNpc npc = RoleplayNpc.FindByZdoId(npcId);
            if (npc == null)
            {
                // The counter grows only on the owner while ZDOMan has no ZDO for the NPC id, and
                // it resets whenever the NPC is found; the tenth such miss destroys the wardrobe.
                if (_view.IsOwner() && ZDOMan.instance != null
                    && ZDOMan.instance.GetZDO(npcId) == null
                    && ++_missingNpcChecks >= 10)
                    _view.Destroy();
                return;
            }
            _missingNpcChecks = 0;
            // Every client moves the wardrobe locally, but only the owner writes the position into
            // the ZDO.
            transform.position = npc.transform.position;
            if (_view.IsOwner())
                zdo.SetPosition(transform.position);
        }

        internal static void SeedFromAppearance(Container container, NpcAppearance appearance)
        {
            if (container == null || appearance == null || ObjectDB.instance == null)
                return;
            Inventory inventory = container.GetInventory();
            // Seeding only into an empty inventory keeps existing outfits from being duplicated.
            if (inventory == null || inventory.GetAllItems().Count != 0)
                return;

            AddVisualItem(inventory, appearance.Chest);
            AddVisualItem(inventory, appearance.Legs);
            AddVisualItem(inventory, appearance.Helmet);
            AddVisualItem(inventory, appearance.Cape);
        }

        private static void AddVisualItem(Inventory inventory, string prefabName)
        {
            // Slots that are empty or "none", unknown prefabs, and items NpcWardrobeRpc does not
            // count as clothing add nothing; every other slot adds one item.
            if (string.IsNullOrEmpty(prefabName) || prefabName == "none")
                return;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null || !NpcWardrobeRpc.IsSupportedClothing(drop.m_itemData))
                return;
            inventory.AddItem(prefab, 1);
        }
    }

    /// <summary>
    /// In-world opener for an NPC's interaction menu.
    /// </summary>
    public sealed class NpcWardrobeInteraction : MonoBehaviour, Interactable, Hoverable
    {
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap by the local player opens the menu, and the method returns false in every
            // case.
            if (hold || user == null || user != Player.m_localPlayer)
                return false;
            var npc = GetComponent<RoleplayNpc>();
            if (npc == null)
                return false;
            NpcInteractionMenu.Open(npc);
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public string GetHoverName()
        {
            var npc = GetComponent<RoleplayNpc>();
            return npc == null || string.IsNullOrEmpty(npc.DisplayName) ? "Resident" : npc.DisplayName;
        }

        public string GetHoverText()
        {
            string text = GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] "
                + NpcDialogue.Localize("Actions");
            // Without a localization instance, only the name is shown, without the key hint.
            return Localization.instance == null ? GetHoverName() : Localization.instance.Localize(text);
        }

        public float GetHoverOffset()
        {
            return 1.6f;
        }
    }
}
