/*
 * Builds two network prefabs when ZNetScene starts and registers them in the scene's public prefab
 * list and its private name-hash lookup. The NPC prefab is cloned from the vanilla Player:
 * player-only components are removed, a Humanoid and custom AI are added and configured, animation
 * events are rebound, and network sync is tuned. The wardrobe prefab is built from an empty object
 * as a networked public 4x2 Container. Both sit under one inactive, DontDestroyOnLoad container,
 * and Register skips any name the scene already resolves, so repeated calls add no duplicates.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    internal static class NpcPrefabManager
    {
        internal const string PrefabName = "RP_HumanNPC";

        /// <summary>
        /// Resolved once by reflection; RegisterPrefab throws if the field cannot be read as the
        /// expected dictionary.
        /// </summary>
        private static readonly FieldInfo NamedPrefabsField =
            AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

        /// <summary>
        /// Created lazily on first registration and kept alive across scene loads.
        /// </summary>
        private static GameObject _container;

        internal static void Register(ZNetScene scene)
        {
            if (scene == null)
                return;

            // Must run before either builder, because both parent their prefab under _container.
            EnsureContainer();
            // GetPrefab finds prefabs by name through the dictionary that RegisterPrefab fills,
            // which is what makes this skip work.
            if (scene.GetPrefab(PrefabName) == null)
                RegisterNpcPrefab(scene);
            if (scene.GetPrefab("RP_NPCWardrobe") == null)
                RegisterWardrobePrefab(scene);
        }

        private static void EnsureContainer()
        {
            if (_container != null)
                return;

            _container = new GameObject("RoleplayNPCs_Prefabs");
            UnityEngine.Object.DontDestroyOnLoad(_container);
            // Anything parented here is inactive in the hierarchy, so the templates do not run as
            // live scene objects.
            _container.SetActive(false);
        }

        private static void RegisterNpcPrefab(ZNetScene scene)
        {
            GameObject source = scene.GetPrefab("Player");
            if (source == null)
            {
                RoleplayNPCPlugin.Log.LogError(
                    "Cannot create RoleplayNPC prefab: vanilla Player prefab was not found.");
                return;
            }

            // Cloning under the inactive container keeps the copied Player components from
            // starting on the template.
            GameObject prefab = UnityEngine.Object.Instantiate(source, _container.transform, false);
            prefab.name = PrefabName;

            // DestroyImmediate is used because Destroy is deferred to the end of the frame, which
            // would leave these components present while the new ones are added.
            DestroyComponent<PlayerController>(prefab);
            DestroyComponent<Player>(prefab);
            DestroyComponent<Talker>(prefab);
            DestroyComponent<Skills>(prefab);

            Humanoid humanoid = prefab.AddComponent<Humanoid>();
            ConfigureHumanoid(humanoid);
            // Must follow AddComponent<Humanoid>, since the anim-event component is pointed at
            // this new Humanoid.
            RetargetAnimationEvents(prefab, humanoid);

            RoleplayNpcAI ai = prefab.AddComponent<RoleplayNpcAI>();
            ConfigureAi(ai);

            prefab.AddComponent<RoleplayNpc>();
            prefab.AddComponent<NpcBedExitPresentation>();
            prefab.AddComponent<NpcWardrobeInteraction>();

            ZNetView view = prefab.GetComponent<ZNetView>();
            // On failure the partly built clone is destroyed and nothing is registered, so a later
            // Register call tries again.
            if (view == null)
            {
                RoleplayNPCPlugin.Log.LogError(
                    "Cannot create RoleplayNPC prefab: cloned Player has no ZNetView.");
                UnityEngine.Object.DestroyImmediate(prefab);
                return;
            }

            view.m_persistent = true;
            view.m_distant = false; // zone persistence controls ownership; avoid owner thrash.
            view.m_type = ZDO.ObjectType.Prioritized;
            view.m_syncInitialScale = false;

            ZSyncTransform sync = prefab.GetComponent<ZSyncTransform>();
            if (sync != null)
            {
                sync.m_syncPosition = true;
                sync.m_syncRotation = true;
                sync.m_syncScale = false;
                sync.m_syncBodyVelocity = false;
                sync.m_characterParentSync = false; // an NPC is not a player's vehicle.
            }

            ZSyncAnimation animation = prefab.GetComponent<ZSyncAnimation>();
            if (animation != null)
            {
                animation.m_smoothCharacterSpeeds = true;
                // Parameters in these lists are replicated by ZSyncAnimation; "attach_bed" matches
                // the bed pose that the pose resolver reports.
                EnsureSynchronizedBool(animation, "attach_bed");
                EnsureSynchronizedBool(animation, "emote_sit");
                EnsureSynchronizedBool(animation, "fishingrod_charge");
                // The lists may be null on the clone, so they are created on demand; the Contains
                // checks keep entries unique.
                if (animation.m_syncInts == null)
                    animation.m_syncInts = new List<string>();
                if (!animation.m_syncInts.Contains("crafting"))
                    animation.m_syncInts.Add("crafting");
            }

            RegisterPrefab(scene, prefab);
            RoleplayNPCPlugin.Log.LogInfo(
                "Registered network prefab " + PrefabName + ".");
        }

        private static void EnsureSynchronizedBool(ZSyncAnimation animation, string parameter)
        {
            if (animation.m_syncBools == null)
                animation.m_syncBools = new List<string>();
            if (!animation.m_syncBools.Contains(parameter))
                animation.m_syncBools.Add(parameter);
        }

        private static void RegisterWardrobePrefab(ZNetScene scene)
        {
            // Built from an empty GameObject and parented under the inactive container before any
            // components are added.
            GameObject prefab = new GameObject("RP_NPCWardrobe");
            prefab.transform.SetParent(_container.transform, false);

            ZNetView view = prefab.AddComponent<ZNetView>();
            view.m_persistent = true;
            view.m_distant = false;
            view.m_type = ZDO.ObjectType.Default;
            view.m_syncInitialScale = false;

            Container container = prefab.AddComponent<Container>();
            container.m_name = "NPC wardrobe";
            // 4 by 2 gives 8 slots.
            container.m_width = 4;
            container.m_height = 2;
            container.m_privacy = Container.PrivacySetting.Public;
            container.m_checkGuardStone = false;
            container.m_autoDestroyEmpty = false;
            // Fresh empty instances are assigned rather than leaving these fields unset.
            container.m_defaultItems = new DropTable();
            container.m_openEffects = new EffectList();
            container.m_closeEffects = new EffectList();

            prefab.AddComponent<NpcWardrobe>();
            RegisterPrefab(scene, prefab);
            RoleplayNPCPlugin.Log.LogInfo(
                "Registered network prefab RP_NPCWardrobe.");
        }

        internal static void ApplyMovementConfiguration(Humanoid humanoid)
        {
            // Nothing changes when the humanoid or the plugin settings are missing.
            if (humanoid == null || RoleplayNPCPlugin.Settings == null)
                return;

            // The setting is passed with the bounds 0.5 and 4 and the value 1.6.
            float walkSpeed = NpcPersistence.ClampFinite(
                RoleplayNPCPlugin.Settings.WalkSpeed.Value, 0.5f, 4f, 1.6f);
            humanoid.m_walkSpeed = walkSpeed;
            // The same value goes into walk, normal and run speed, so the NPC never moves faster
            // when asked to run.
            humanoid.m_speed = walkSpeed;
            humanoid.m_runSpeed = walkSpeed;
            humanoid.m_acceleration = 0.1f;
            humanoid.m_turnSpeed = 120f;
            humanoid.m_runTurnSpeed = 120f;
        }

        private static void ConfigureHumanoid(Humanoid humanoid)
        {
            humanoid.m_name = "Resident";
            humanoid.m_group = "RoleplayNPCs";
            humanoid.m_faction = Character.Faction.Players;
            humanoid.m_boss = false;
            humanoid.m_health = 100f;
            ApplyMovementConfiguration(humanoid);
            // Read after ApplyMovementConfiguration so crouch and swim follow the configured walk
            // speed; without settings they copy Humanoid's own default.
            humanoid.m_crouchSpeed = humanoid.m_walkSpeed;
            humanoid.m_jumpForce = 8f;
            humanoid.m_jumpForceForward = 2f;

            humanoid.m_canSwim = true;
            humanoid.m_swimDepth = 2.0f;
            humanoid.m_swimSpeed = humanoid.m_walkSpeed;
            humanoid.m_swimTurnSpeed = 100f;
            humanoid.m_swimAcceleration = 0.05f;
            humanoid.m_groundTilt = Character.GroundTiltType.None;
            humanoid.m_groundTiltSpeed = 50f;
            humanoid.m_tolerateWater = true;
            humanoid.m_tolerateSmoke = true;
            humanoid.m_staggerDamageFactor = 0f;

            // Empty arrays rather than null for every starting-equipment list.
            humanoid.m_defaultItems = new GameObject[0];
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
            humanoid.m_randomItems = new Humanoid.RandomItem[0];

            // Needs an "EyePos" child in the cloned Player hierarchy.
            humanoid.m_eye = Utils.FindChild(humanoid.gameObject.transform, "EyePos");
        }

        private static void ConfigureAi(RoleplayNpcAI ai)
        {
            // Zero view and hearing ranges.
            ai.m_viewRange = 0f;
            ai.m_viewAngle = 0f;
            ai.m_hearRange = 0f;
            ai.m_mistVision = false;
            ai.m_idleSound = new EffectList();
            ai.m_idleSoundChance = 0f;
            ai.m_pathAgentType = Pathfinding.AgentType.HumanoidNoSwim;
            ai.m_moveMinAngle = 80f;
            ai.m_smoothMovement = true;
            ai.m_serpentMovement = false;
            ai.m_jumpInterval = 0f;
            // Zero range with a 9999-second interval.
            ai.m_randomMoveRange = 0f;
            ai.m_randomMoveInterval = 9999f;
            ai.m_avoidFire = false;
            ai.m_afraidOfFire = false;
            ai.m_avoidWater = true;
            ai.m_aggravatable = false;
        }

        private static void RetargetAnimationEvents(GameObject prefab, Humanoid humanoid)
        {
            // Inactive children are included in the search.
            CharacterAnimEvent animationEvent = prefab.GetComponentInChildren<CharacterAnimEvent>(true);
            if (animationEvent == null)
                return;

            // The private character field is set by reflection and silently skipped if not found.
            // The clone's reference pointed at a component removed above.
            FieldInfo characterField = AccessTools.Field(typeof(CharacterAnimEvent), "m_character");
            if (characterField != null)
                characterField.SetValue(animationEvent, humanoid);
        }

        private static void RegisterPrefab(ZNetScene scene, GameObject prefab)
        {
            // Both the public list and the hash dictionary are filled; GetPrefab lookups go
            // through the dictionary.
            scene.m_prefabs.Add(prefab);

            Dictionary<int, GameObject> namedPrefabs = NamedPrefabsField.GetValue(scene)
                as Dictionary<int, GameObject>;
            if (namedPrefabs == null)
                throw new InvalidOperationException(
                    "ZNetScene.m_namedPrefabs could not be accessed.");
            // The indexer overwrites any entry with the same name hash instead of throwing.
            namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }

        private static void DestroyComponent<T>(GameObject gameObject) where T : Component
        {
            // A no-op when the component is absent.
            T component = gameObject.GetComponent<T>();
            if (component != null)
                UnityEngine.Object.DestroyImmediate(component);
        }
    }
}
