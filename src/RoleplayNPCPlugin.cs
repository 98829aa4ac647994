/*
 * Plugin entry point that ties the mod's static subsystems to the Unity lifecycle. Awake publishes
 * the shared statics, applies every Harmony patch in the assembly and registers console commands;
 * Update ticks or registers each subsystem once per frame in a fixed order; OnGUI draws the
 * logbook, interaction menu, a fade and an optional debug panel; OnDestroy resets subsystems and
 * removes the patches. Other code reaches configuration and logging through the static Settings,
 * Log and Instance fields, which stay null until Awake runs.
 */
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class RoleplayNPCPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.roleplaynpcs.valheim";
        public const string PluginName = "RoleplayNPCs";
        public const string PluginVersion = "0.9.35";

        internal static ManualLogSource Log;
        internal static RoleplayNpcConfig Settings;
        internal static bool DebugOverlayEnabled;
        internal static RoleplayNPCPlugin Instance;

        private Harmony _harmony;
        private GUIStyle _debugStyle;

        private void Awake()
        {
            // Log and Settings are assigned before PatchAll and command registration, so anything
            // those steps run can already use them; the debug overlay always starts off.
            Instance = this;
            Log = Logger;
            Settings = new RoleplayNpcConfig(Config);
            DebugOverlayEnabled = false;
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();
            NpcConsoleCommands.Register();
            Log.LogInfo("RoleplayNPCs 0.9.35 loaded (professions, trading, gambling, POI schedules, conversations, sitting, meals, sleeping, and wardrobes).");
        }

        private void OnDestroy()
        {
            // Static subsystem state is cleared before unpatching; the null check covers a destroy
            // that happens without a completed Awake.
            NpcServerSimulation.Reset();
            NpcAdminAccess.Reset();
            NpcSkaldPresentation.Reset();
            NpcSkaldProtocol.Reset();
            NpcResidentLogbook.Close();
            NpcInteractionMenu.Cleanup();
            NpcModalInput.Reset();
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        private void Update()
        {
            // The Register calls here run every frame rather than once, so each has to be harmless
            // when it is already registered.
            NpcServerSimulation.Tick();
            NpcAdminAccess.Tick();
            NpcArchiveLifecycle.Tick();
            NpcSeatingProtocol.Register();
            NpcBedProtocol.Register();
            NpcFuelStoreAccess.Register();
            NpcCookingDisplayProtocol.Register();
            NpcAdminProtocol.Register();
            NpcDialogueContent.Tick();
            NpcSummoningRitual.Register();
            NpcProfessionProtocol.Tick();
            NpcSkaldProtocol.Tick();
            NpcSkaldPresentation.Tick();
            NpcSkaldLocalization.Tick();
            NpcEatingProtocol.Tick();
            NpcWardrobeRpc.Tick();
            NpcModalInput.Tick();
            NpcInteractionMenu.Tick();
            NpcResidentLogbook.Tick();
        }

        private void OnGUI()
        {
            // Blocking is sampled before and after drawing, so the GUI event is consumed if modal
            // input blocked gameplay at either point, such as when drawing opens or closes a menu;
            // the finally block consumes it even if drawing throws.
            bool blocked = NpcModalInput.BlocksGameplay;
            try
            {
                DrawGui();
            }
            finally { if (blocked || NpcModalInput.BlocksGameplay) NpcModalInput.ConsumeGuiEvent(); }
        }

        private void DrawGui()
        {
            // The logbook and menu always draw; while a profession fade shows, only the fade
            // follows and the debug panel is skipped.
            NpcResidentLogbook.Draw();
            NpcInteractionMenu.Draw();
            if (NpcProfessionClientEffects.IsFading) { NpcProfessionClientEffects.DrawFade(); return; }
            if (!DebugOverlayEnabled || Player.m_localPlayer == null) return;

            // Targets the NPC under the crosshair within the configured command range, else the
            // closest within 20 metres of the local player; nothing draws if neither exists or the
            // AI or Character component is missing.
            RoleplayNpc npc = NpcConsoleCommands.FindLookNpc(Settings.CommandRange.Value);
            if (npc == null) npc = RoleplayNpc.FindClosest(Player.m_localPlayer.transform.position, 20f);
            if (npc == null) return;
            RoleplayNpcAI ai = npc.GetComponent<RoleplayNpcAI>();
            Character character = npc.GetComponent<Character>();
            if (ai == null || character == null) return;
            // Built lazily because GUI.skin is only usable inside OnGUI, then reused on later
            // frames.
            if (_debugStyle == null)
            {
                _debugStyle = new GUIStyle(GUI.skin.box);
                _debugStyle.alignment = TextAnchor.UpperLeft;
                _debugStyle.fontSize = 14;
                _debugStyle.normal.textColor = Color.white;
                _debugStyle.padding = new RectOffset(10, 10, 8, 8);
            }

            Vector3 velocity = character.GetVelocity();
            // Vertical motion is ignored, so falling does not count as walking; velocity (1.2, -3,
            // 1.6) gives 2.00 m/s.
            float horizontalSpeed = new Vector2(velocity.x, velocity.z).magnitude;
            StringBuilder text = new StringBuilder();
            text.AppendLine("RoleplayNPCs WALK verifier");
            text.AppendLine("NPC: " + npc.DisplayName);
            text.AppendLine("State: " + ai.StateName);
            text.AppendLine("Destination: " + (ai.HasDestination ? FormatVector(ai.Destination) : "none"));
            text.AppendLine("Distance: " + (ai.HasDestination ? ai.DistanceToDestination.ToString("F2") + " m" : "-"));
            text.AppendLine("Requested locomotion: " + ai.LocomotionMode);
            text.AppendLine("Engine: GetWalk=" + character.GetWalk() + " IsWalking=" + character.IsWalking() + " IsRunning=" + character.IsRunning());
            text.AppendLine("Horizontal speed: " + horizontalSpeed.ToString("F2") + " m/s");
            text.AppendLine("Home distance/radius: " + npc.DistanceFromHome.ToString("F2") + " / " + npc.HomeRadius.ToString("F2") + " m");
            text.AppendLine("POI: " + ai.PointOfInterestName);
            text.AppendLine("Bed: " + ai.BedStatus);
            text.AppendLine("Animation: " + ai.ActivityAnimationName);
            text.AppendLine("Conversation: " + ai.ConversationTargetName);
            text.AppendLine("Conversation cooldown: " + ai.ConversationCooldownRemainingSeconds.ToString("F1") + " s");
            text.AppendLine("Last failure: " + ai.LastActivityFailure);
            GUI.Box(new Rect(20f, 180f, 560f, 315f), text.ToString(), _debugStyle);
        }

        internal static void RefreshRuntimeConfiguration()
        {
            // Each non-null NPC from the loaded snapshot is told to pick up the current settings.
            RoleplayNpc[] npcs = RoleplayNpc.GetLoadedSnapshot();
            for (int index = 0; index < npcs.Length; index++)
                if (npcs[index] != null) npcs[index].RefreshRuntimeConfiguration();
        }

        internal static void ReloadConfiguration()
        {
            // Does nothing before Awake has set Instance; otherwise rereads the config file and
            // then refreshes loaded NPCs so the new values apply to them.
            if (Instance == null) return;
            Instance.Config.Reload();
            RefreshRuntimeConfiguration();
        }

        internal static void DebugLog(string message)
        {
            // Messages are dropped until Awake has created Settings and Log, and whenever
            // DebugLogging is off.
            if (Settings != null && Settings.DebugLogging.Value && Log != null) Log.LogInfo(message);
        }

        private static string FormatVector(Vector3 value)
        {
            // One decimal per axis, so (1.234, 0, -5.67) becomes "1.2, 0.0, -5.7".
            return value.x.ToString("F1") + ", " + value.y.ToString("F1") + ", " + value.z.ToString("F1");
        }
    }
}
