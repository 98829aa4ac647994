// Stand-in for the host (Valheim and BepInEx): one game session on a listen server - loads a plug-in as BepInEx's
// chainloader does, starts the world (content, ObjectDB, network, terrain, the local player) in the order the game uses,
// saves and reloads the world, and shuts everything down. The example and the tests both start here.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimStandIn
{
    internal sealed class HostWorld : IDisposable
    {
        internal const long PlayerID = 1001L;
        internal const string PlayerName = "Ragnar";
        internal readonly string Folder;
        internal GameObject PluginObject;
        internal GameObject GameMain;
        internal GameObject Network;
        internal Player Player;

        private HostWorld(string folder)
        {
            Folder = Path.GetFullPath(folder);
        }

        internal string WorldFile(string name = "world") => Path.Combine(Folder, "worlds", name + ".db");

        internal static HostWorld Start(string folder, Assembly plugins)
        {
            HostWorld world = new HostWorld(folder);
            Directory.CreateDirectory(world.Folder);
            HostLog.Lines.Clear();
            Paths.ConfigPath = Path.Combine(world.Folder, "BepInEx", "config");
            HostContent.Build();
            world.LoadPlugins(plugins);
            Localization.instance.SetupLanguage(Localization.instance.GetSelectedLanguage());
            world.GameMain = new GameObject("_GameMain");
            world.GameMain.SetActive(false);
            ObjectDB db = world.GameMain.AddComponent<ObjectDB>();
            db.m_items.AddRange(HostContent.Items);
            db.m_StatusEffects.AddRange(HostContent.StatusEffects);
            GameObject camera = new GameObject("_GameCamera");
            camera.transform.SetParent(world.GameMain.transform, false);
            camera.AddComponent<GameCamera>();
            world.GameMain.AddComponent<MessageHud>();
            world.GameMain.AddComponent<Console>();
            world.GameMain.AddComponent<Chat>();
            world.GameMain.AddComponent<StoreGui>();
            world.GameMain.AddComponent<InventoryGui>();
            world.GameMain.AddComponent<Menu>();
            world.GameMain.AddComponent<MusicMan>();
            world.GameMain.SetActive(true);
            GameObject terrain = new GameObject("Terrain");
            terrain.transform.SetParent(world.GameMain.transform, false);
            terrain.layer = LayerMask.NameToLayer("terrain");
            terrain.AddComponent<Heightmap>();
            Ground(terrain);
            world.StartSession();
            return world;
        }

        // Flat ground at height 0 around a pond (x and z 40..70): its bed lies 3 m down, its water 1 m below the ground.
        internal static readonly Bounds Pond = new Bounds(new Vector3(55f, -2f, 55f), new Vector3(30f, 2f, 30f));

        private static void Ground(GameObject terrain)
        {
            const float edge = 4000f;
            Vector3 low = Pond.min, high = Pond.max;
            GroundBox(terrain, -edge, -edge, low.x, edge, 0f);
            GroundBox(terrain, high.x, -edge, edge, edge, 0f);
            GroundBox(terrain, low.x, -edge, high.x, low.z, 0f);
            GroundBox(terrain, low.x, high.z, high.x, edge, 0f);
            GroundBox(terrain, low.x, low.z, high.x, high.z, low.y);
            GameObject water = new GameObject("Pond");
            water.transform.SetParent(terrain.transform, false);
            water.layer = LayerMask.NameToLayer("Water");
            BoxCollider surface = water.AddComponent<BoxCollider>();
            surface.center = Pond.center;
            surface.size = Pond.size;
            surface.isTrigger = true;
            water.AddComponent<WaterVolume>();
        }

        private static void GroundBox(GameObject terrain, float minX, float minZ, float maxX, float maxZ, float top)
        {
            BoxCollider box = terrain.AddComponent<BoxCollider>();
            box.size = new Vector3(maxX - minX, 10f, maxZ - minZ);
            box.center = new Vector3((minX + maxX) / 2f, top - 5f, (minZ + maxZ) / 2f);
        }

        // BepInEx's chainloader: every [BepInPlugin] class becomes a component of the manager object, so its Awake runs.
        private void LoadPlugins(Assembly assembly)
        {
            PluginObject = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(PluginObject);
            foreach (Type type in assembly.GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() != null)
                    PluginObject.AddComponent(type);
        }

        // A world session as the game starts one: the network manager (ZNet loads the world, ZNetScene registers the prefabs),
        // the world systems, then the local player at the origin.
        private void StartSession()
        {
            ZNet.SetServer(new World { m_name = "Standin", m_uid = 424242L }, WorldFile());
            Network = new GameObject("_NetworkManager");
            Network.SetActive(false);
            Network.AddComponent<ZNet>();
            Network.AddComponent<ZNetScene>().m_prefabs.AddRange(HostContent.Networked);
            Network.AddComponent<ZoneSystem>();
            Network.AddComponent<Pathfinding>();
            Network.AddComponent<EnvMan>();
            Network.AddComponent<RandEventSystem>();
            Network.SetActive(true);
            ZoneSystem.instance.LocationsGenerated = true;
            ZoneSystem.instance.LoadZonesNear(Vector3.zero, 2);
            GameObject player = Object.Instantiate(HostContent.Prefab("Player"), Vector3.zero, Quaternion.identity);
            Player = player.GetComponent<Player>();
            Player.m_localPlayer = Player;
            Player.SetPlayerID(PlayerID, PlayerName);
            Frames.Step();
        }

        internal void Save(string name = null)
        {
            ZNet.instance.Save();
            if (name != null) File.Copy(WorldFile(), WorldFile(name), true);
        }

        // Leaves the session and starts it again from the saved world (or from a named copy of it).
        internal void Reload(string name = null)
        {
            if (name != null) File.Copy(WorldFile(name), WorldFile(), true);
            EndSession();
            StartSession();
        }

        private void EndSession()
        {
            foreach (GameObject go in Lifecycle.AllObjects())
                if (!go.m_destroyed && go.transform.parent == null && go.GetComponent<ZNetView>() != null) Lifecycle.DestroyNow(go);
            Lifecycle.DestroyNow(Network);
            Player.m_localPlayer = null;
        }

        internal GameObject Spawn(string prefab, Vector3 position, Quaternion rotation)
        {
            GameObject source = ZNetScene.instance.GetPrefab(prefab);
            return source == null ? null : Object.Instantiate(source, position, rotation);
        }

        public void Dispose()
        {
            EndSession();
            foreach (GameObject go in Lifecycle.AllObjects())
                if (!go.m_destroyed && go.transform.parent == null && go != PluginObject && go != HostContent.Root) Lifecycle.DestroyNow(go);
            Lifecycle.DestroyNow(PluginObject);
        }
    }
}
