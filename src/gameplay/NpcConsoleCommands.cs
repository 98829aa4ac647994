/*
 * Defines the rpnpc_ admin console commands that place, schedule, inspect and restyle roleplay
 * residents. Register wraps each handler so it first checks admin rights. Unless the command is
 * local-only, the wrapper then tries to forward it through NpcAdminProtocol before running it on
 * this machine. Most handlers resolve their resident with RequireTarget, which takes a trailing
 * name or id: prefix, falls back to the protocol's request target, and finally to a crosshair
 * raycast. Output goes through Write, which feeds the console, the protocol's captured response,
 * the BepInEx log and, outside server-executed requests, the resident logbook.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoleplayNPCs
{
    internal static class NpcConsoleCommands
    {
        /// <summary>
        /// Guards Register so each command and its admin action is only added once per process,
        /// however many times Register is called.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Adds every rpnpc_ command with its usage text; the flag is set before the first Add, so
        /// a repeated call returns without touching anything.
        /// </summary>
        internal static void Register()
        {
            if (_registered)
            {
                return;
            }

            _registered = true;
            Add("rpnpc_setradius_home", "<meters> [name] - set home radius", SetRadius);
            Add("rpnpc_setradius_work", "<5..100 meters> [name] - set work-area radius", SetWorkRadius);
            Add("rpnpc_setradius_social", "<5..100 meters> [name] - set social area radius", SocialRadius);
            Add("rpnpc_sethours_work", "<HH:mm> <HH:mm> [name] - set working hours", WorkHours);
            Add("rpnpc_sethours_social", "<HH:mm> <HH:mm> [name] - enable social hours (requires social area)", SocialHours);
            Add("rpnpc_sethours_sleep", "<HH:mm> <HH:mm> [name] - set sleeping hours", SleepHours);
            Add("rpnpc_spawn", "<female|male> <name> - choose permanent sex and spawn a randomized resident", Spawn);
            Add("rpnpc_rescue", "[name] - move a nearby resident free of active interactions to safe floor beside you, preserving all assignments", Rescue);
            Add("rpnpc_remove", "[name] - permanently remove a resident", Remove);
            Add("rpnpc_autonomy", "<on|off> [name] - enable or pause autonomous routines", Autonomy);
            Add("rpnpc_sethome", "[name] - set a resident's home to your position", SetHome);
            Add("rpnpc_walk", "[name] - send a resident on one walk", Walk);
            Add("rpnpc_returnhome", "[name] - send a resident home at walk speed", ReturnHome);
            Add("rpnpc_list", "list loaded residents", List);
            Add("rpnpc_state", "[name] - show resident state and locomotion", State);
            Add("rpnpc_visual", "[name] - inspect this client's resident pose and network snapshot", VisualState);
            Add("rpnpc_sit", "[name] - immediately try the nearest reachable chair", Sit);
            Add("rpnpc_seats", "[name] - explain which loaded chairs are reachable", Seats);
            Add("rpnpc_setpoi", "<kitchen|bath> [name] - save your position as a point of interest", SetPointOfInterest);
            Add("rpnpc_clearpoi", "<kitchen|bath> [name] - clear a point of interest", ClearPointOfInterest);
            Add("rpnpc_pois", "[name] - list a resident's points of interest", PointsOfInterest);
            Add("rpnpc_goto", "<kitchen|bath> [name] - test walking to a point of interest", GoToPointOfInterest);
            Add("rpnpc_chat", "[name] - start one nearby conversation", Chat);
            Add("rpnpc_setnearestbed", "[name] - assign the bed nearest to your character, or explain why it is invalid", SetNearestBed);
            Add("rpnpc_clearbed", "[name] - remove sleeping from a resident's schedule", ClearBed);
            Add("rpnpc_bed", "[name] - inspect the assigned bed and route", BedState);
            Add("rpnpc_sleep", "[name] - test assigned-bed sleeping during sleep hours", Sleep);
            Add("rpnpc_wake", "[name] - wake a sleeping resident", Wake);
            Add("rpnpc_profession", "<none|harlot|trader|patron|tavernkeeper|blacksmith|fisherman|skald> [name] - assign a profession", SetProfession);
            Add("rpnpc_relation", "<acquaintance|friend|rival|spouse> <n:NPC-ID|p:character-ID> [auto|fixed] [name] - set a relationship", SetRelationship);
            Add("rpnpc_setwork", "[name] - set a work-area center, counter or performance place", SetWorkplace);
            Add("rpnpc_clearwork", "[name] - clear the work-area/counter/performance assignment", ClearWorkplace);
            Add("rpnpc_work", "[name] - inspect profession and work-area state", WorkState);
            Add("rpnpc_schedule", "[default] [name] - inspect schedule or restore automatic hours", Schedule);
            Add("rpnpc_payment", "inspect your outstanding stock payment receipt without changing it", Payment);
            Add("rpnpc_stockpayment", "[name] - inspect the resident's outstanding stock quote (admins only)", StockPayment);
            Add("rpnpc_setsocial", "[name] - set social area to your position (does not enable hours)", SetSocial);
            Add("rpnpc_social", "[off] [name] - inspect or disable optional social time", Social);
            Add("rpnpc_sethours", "<work start> <work end> <sleep start> <sleep end> [name] - set both windows atomically", AllHours);
            Add("rpnpc_audit", "[name] - review immersion, routes, and profession setup", Audit);
            Add("rpnpc_wardrobe", "[name] - open a resident wardrobe (admins only)", OpenWardrobe);
            Add("rpnpc_reload", "reload the RoleplayNPCs config", Reload);
            Add("rpnpc_dialogue_reload", "reload server dialogue overrides for new conversations", ReloadDialogue);
            Add("rpnpc_dialogue_debug", "[name] - show mood, temperament and actual dialogue selection evidence (on demand)", DialogueDebug);
            Add("rpnpc_debug", "toggle the walk verification overlay", Debug);
            Add("rpnpc_log", "[on|off] - show or change detailed BepInEx logging", DebugLog);
            Add("rpnpc_resetmodel", "[name] - randomize appearance, keeping current sex and outfit", ResetModel);
            Add("rpnpc_hair", "<prefab|none> [name] - set resident hair", SetHair);
            Add("rpnpc_beard", "<prefab|none> [name] - set resident beard", SetBeard);
            Add("rpnpc_skin", "<r> <g> <b> [name] - set resident skin color (0..1)", SetSkin);
            Add("rpnpc_haircolor", "<r> <g> <b> [name] - set resident hair color (0..1)", SetHairColor);
            Add("rpnpc_chest", "<prefab|none> [name] - set resident chest visual", SetChest);
            Add("rpnpc_legs", "<prefab|none> [name] - set resident leg visual", SetLegs);
            Add("rpnpc_helmet", "<prefab|none> [name] - set resident helmet visual", SetHelmet);
            Add("rpnpc_cape", "<prefab|none> [name] - set resident cape visual", SetCape);
        }

        /// <summary>
        /// Returns the resident the local player is aiming at, or null when there is no local
        /// player or nothing suitable is in view. It uses the camera when one exists, otherwise the
        /// player transform. A thin ray is tried first and only the first solid hit counts. If that
        /// fails, a 0.4 m sphere cast chooses among residents that have a clear line of sight. The
        /// search stops at the first non-resident obstacle.
        /// </summary>
        internal static RoleplayNpc FindLookNpc(float maximumRange)
        {
            if (Player.m_localPlayer == null)
            {
                return null;
            }

            // The caller's range is clamped again here, so a direct caller passing zero or a huge
            // value still gets 0.5 to 100 m.
            maximumRange = ClampCommandTargetRange(maximumRange);
            Transform origin = GameCamera.instance == null ? Player.m_localPlayer.transform : GameCamera.instance.transform;
            // The layer mask ~4 clears bit 2 and keeps every other layer. Triggers are excluded
            // both by the query option and by the isTrigger check below. RaycastAll returns hits
            // in no set order, hence the sort by distance.
            RaycastHit[] hits = Physics.RaycastAll(origin.position, origin.forward, maximumRange, ~4, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, delegate(RaycastHit left, RaycastHit right) { return left.distance.CompareTo(right.distance); });

            for (int index = 0; index < hits.Length; index++)
            {
                Collider collider = hits[index].collider;
                // Colliders belonging to the local player are skipped, so the ray can start inside
                // the player's own body without blocking the look.
                if (collider == null || collider.isTrigger || IsLocalPlayerCollider(collider))
                {
                    continue;
                }

                RoleplayNpc exactHit = FindNpcFromCollider(collider);
                if (exactHit != null)
                {
                    return exactHit;
                }
                // The first solid non-player collider ends the exact pass even when it is not a
                // resident, so a wall in front of a resident does not let the ray pick the
                // resident behind it.
                break;
            }

            // The fallback sphere cast widens the aim to forgive slightly off-centre looks at thin
            // or moving bodies.
            RaycastHit[] sphereHits = Physics.SphereCastAll(origin.position, 0.4f, origin.forward, maximumRange, ~4, QueryTriggerInteraction.Ignore);
            Array.Sort(sphereHits, delegate(RaycastHit left, RaycastHit right) { return left.distance.CompareTo(right.distance); });
            RoleplayNpc best = null;
            float bestScore = float.MaxValue;
            for (int index = 0; index < sphereHits.Length; index++)
            {
                Collider collider = sphereHits[index].collider;
                if (collider == null || collider.isTrigger || IsLocalPlayerCollider(collider))
                {
                    continue;
                }

                RoleplayNpc npc = FindNpcFromCollider(collider);
                if (npc == null)
                {
                    // The candidate list is sorted nearest first. The first non-resident collider
                    // therefore acts as a blocker, and residents beyond it are never considered.
                    break;
                }

                // A sphere can brush a resident whose centre is hidden, so each candidate also
                // needs an unobstructed thin ray to its chest point.
                if (!HasClearTargetLine(origin, npc, maximumRange))
                {
                    continue;
                }

                // Scores by how far the chest point (1 m above the pivot) lies off the view axis,
                // weighted 100 times, plus forward distance weighted 0.01. For example, a resident
                // 0.3 m off-axis at 10 m scores 0.09*100 + 10*0.01 = 9.1, while one dead-centre at
                // 20 m scores 0.2 and wins. Points behind the camera add no distance term.
                Vector3 toChest = npc.transform.position + Vector3.up - origin.position;
                float alongView = Vector3.Dot(toChest, origin.forward);
                Vector3 sideways = toChest - origin.forward * alongView;
                float score = sideways.sqrMagnitude * 100f + Mathf.Max(0f, alongView) * 0.01f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = npc;
                }
            }

            return best;
        }

        /// <summary>
        /// True only when the first solid non-player collider along the ray to the target's chest
        /// point belongs to that same target. Returns false for null inputs, for targets beyond
        /// maximumRange, and when the ray hits nothing at all.
        /// </summary>
        private static bool HasClearTargetLine(Transform origin, RoleplayNpc target, float maximumRange)
        {
            if (origin == null || target == null)
            {
                return false;
            }

            Vector3 targetPoint = target.transform.position + Vector3.up;
            Vector3 delta = targetPoint - origin.position;
            float distance = delta.magnitude;
            // A target closer than 1 cm counts as visible, since the ray direction would be
            // undefined. Anything farther than the range counts as hidden.
            if (distance < 0.01f || distance > maximumRange)
            {
                return distance < 0.01f;
            }

            RaycastHit[] hits = Physics.RaycastAll(origin.position, delta / distance, distance, ~4, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, delegate(RaycastHit left, RaycastHit right) { return left.distance.CompareTo(right.distance); });
            for (int index = 0; index < hits.Length; index++)
            {
                Collider collider = hits[index].collider;
                if (collider == null || collider.isTrigger || IsLocalPlayerCollider(collider))
                {
                    continue;
                }

                return FindNpcFromCollider(collider) == target;
            }

            return false;
        }

        /// <summary>
        /// Looks for a RoleplayNpc on the collider or its parents first. Only when none is found
        /// and the collider has an attached rigidbody does it try that rigidbody's GameObject.
        /// Otherwise it returns null.
        /// </summary>
        private static RoleplayNpc FindNpcFromCollider(Collider collider)
        {
            if (collider == null)
            {
                return null;
            }

            RoleplayNpc component = collider.GetComponentInParent<RoleplayNpc>();
            Rigidbody body = collider.attachedRigidbody;
            return component != null || body == null ? component : body.GetComponent<RoleplayNpc>();
        }

        private static bool IsLocalPlayerCollider(Collider collider)
        {
            // Compares against the Player found in the collider's parents, so colliders on child
            // objects of the local player also count as the player.
            return collider != null && Player.m_localPlayer != null && collider.GetComponentInParent<Player>() == Player.m_localPlayer;
        }

        /// <summary>
        /// Writes each diagnostic line straight to the captured response and the console instead of
        /// through Write, so these lines reach neither the logbook nor the BepInEx log.
        /// </summary>
        private static void DialogueDebug(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc npc = RequireTarget(args, 1);
            if (npc == null)
            {
                return;
            }

            foreach (string line in NpcDialogueDiagnostics.Describe(npc))
            {
                NpcAdminProtocol.CaptureResponse(line);
                if (args != null && args.Context != null)
                {
                    args.Context.AddString(line);
                }
            }
        }

        private static void ReloadDialogue(Terminal.ConsoleEventArgs args)
        {
            // Refuses on clients and whenever ZNet is not running, because the overrides are
            // reloaded only where ZNet reports IsServer.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                Write(args, "Dialogue overrides must be reloaded on the server.");
                return;
            }

            string result;
            // Reload reports its outcome through the out string, which is echoed whether or not it
            // succeeded.
            NpcDialogueContent.Reload(out result);
            Write(args, result);
        }

        /// <summary>
        /// Wraps a handler with the access checks and routing every rpnpc_ command shares. Four
        /// commands are local-only: debug, wardrobe, payment and visual. They are never registered
        /// as admin actions and never forwarded. Debug and payment are the only ones that skip the
        /// admin check.
        /// </summary>
        private static void Add(string name, string description, Terminal.ConsoleEvent action)
        {
            bool localOnly = name == "rpnpc_debug" || name == "rpnpc_wardrobe" || name == "rpnpc_payment" || name == "rpnpc_visual";
            bool requiresAdmin = name != "rpnpc_debug" && name != "rpnpc_payment";
            if (!localOnly)
            {
                // Registering the action by name is what lets NpcAdminProtocol run this handler
                // for a request that arrives from another peer.
                NpcAdminProtocol.RegisterAction(name, action);
            }

            Terminal.ConsoleEvent handler = delegate(Terminal.ConsoleEventArgs args)
            {
                // The admin check runs before forwarding, so a non-admin is refused locally and
                // nothing is sent.
                if (requiresAdmin && !NpcAdminAccess.CanManage)
                {
                    Write(args, "Only a server administrator can manage RoleplayNPCs.");
                    return;
                }
                // When ForwardToServer reports it has taken the request, the local handler does
                // not run. The reply is expected to come back through the protocol instead.
                if (!localOnly && NpcAdminProtocol.ForwardToServer(args))
                {
                    return;
                }
                action(args);
            };
            // The constructed command is not stored here.
            new Terminal.ConsoleCommand(name, description, handler, false, false, false, false, true, false, null, false, false, false);
        }

        /// <summary>
        /// Validates the sex and name, then starts a summoning ritual near the requester. The
        /// resident is only created later, in CompleteSummoning, when the ritual calls back with an
        /// arrival point. The checks run in a set order: requester pose and loaded scene first,
        /// then the registered prefab, then the arguments.
        /// </summary>
        private static void Spawn(Terminal.ConsoleEventArgs args)
        {
            Vector3 playerPosition;
            Vector3 playerForward;
            if (!NpcAdminProtocol.TryGetRequesterPose(out playerPosition, out playerForward) || ZNetScene.instance == null)
            {
                Write(args, "A local player and loaded world are required.");
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab("RP_HumanNPC");
            if (prefab == null)
            {
                Write(args, "RoleplayNPC prefab is not registered. Check the BepInEx log.");
                return;
            }

            // Needs at least the sex and one name word. The sex matches either word
            // case-insensitively; any other word prints the usage text.
            if (args.Length < 3 || (!string.Equals(args[1], "male", StringComparison.OrdinalIgnoreCase) && !string.Equals(args[1], "female", StringComparison.OrdinalIgnoreCase)))
            {
                Write(args, "Usage: rpnpc_spawn <male|female> <name>. Sex is chosen at spawn and preserved by rpnpc_resetmodel.");
                return;
            }

            string gender = args[1].ToLowerInvariant();
            // The sex becomes a model index: male is 0 and female is 1. ResetModel reads it back
            // from the saved appearance to keep the same body.
            int modelIndex = gender == "male" ? 0 : 1;
            // The name is every argument from index 2 joined by single spaces. For example,
            // "rpnpc_spawn female Astrid the Bold" gives the name "Astrid the Bold".
            string name = JoinArguments(args, 2).Trim();
            if (string.IsNullOrEmpty(name))
            {
                Write(args, "A resident name is required: rpnpc_spawn <male|female> <name>.");
                return;
            }
            // The requester peer is captured now because the arrival and failure callbacks run
            // later, outside this command's context, and must still reply to the right peer.
            long summoner = NpcAdminProtocol.RequesterPeer;
            // BeginNearPlayer returning false is reported as a busy ritual. Failures after a
            // successful start are sent by its reason callback through ReplyAfterDelay, not
            // through Write.
            if (!NpcSummoningRitual.BeginNearPlayer(summoner, playerPosition, playerForward, delegate(Vector3 arrival) { CompleteSummoning(prefab, arrival, playerForward, modelIndex, name, gender, summoner); }, reason => NpcAdminProtocol.ReplyAfterDelay(summoner, false, reason)))
            {
                Write(args, "The veil is busy. Wait a moment before calling another resident.");
                return;
            }
            Write(args, "Calling '" + name + "' through the veil. Preparing the arrival area; stay nearby and keep it clear.");
        }

        /// <summary>
        /// Arrival callback from the summoning ritual. It instantiates the prefab facing opposite
        /// the requester's forward direction, seeds the network record with a new id, the name, a
        /// random appearance, home data and autonomy, and marks it persistent. It replies to the
        /// summoner on both success and failure.
        /// </summary>
        private static void CompleteSummoning(GameObject prefab, Vector3 position, Vector3 playerForward, int modelIndex, string name, string gender, long summoner)
        {
            if (prefab == null)
            {
                return;
            }
            GameObject spawned = Object.Instantiate(prefab, position, Quaternion.LookRotation(-playerForward));
            ZNetView netView = spawned.GetComponent<ZNetView>();
            // Without a ZDO nothing could be saved, so the half-made object is destroyed and the
            // summoner is told.
            if (netView == null || netView.GetZDO() == null)
            {
                Object.Destroy(spawned);
                NpcAdminProtocol.ReplyAfterDelay(summoner, false, "Spawn failed: the network object did not receive a ZDO.");
                return;
            }

            ZDO zdo = netView.GetZDO();
            // The id is a GUID in "N" format, 32 hex digits without dashes. rpnpc_list shows its
            // first 8 characters as the id: handle.
            zdo.Set(NpcPersistence.UniqueId, Guid.NewGuid().ToString("N"));
            zdo.Set(NpcPersistence.Name, name);
            // The appearance is randomized for the chosen model index and stored serialized. Later
            // edits read it back through ReadPersistedAppearance.
            zdo.Set(NpcPersistence.Appearance, NpcAppearance.Randomized(modelIndex).Serialize());
            // Home starts at the arrival point with the default home radius. Autonomy is stored as
            // 1, meaning on.
            zdo.Set(NpcPersistence.HomePosition, position);
            zdo.Set(NpcPersistence.HasHomePosition, true);
            zdo.Set(NpcPersistence.HomeRadius, NpcPersistence.DefaultHomeRadius);
            zdo.Set(NpcPersistence.AutonomousEnabled, 1);
            zdo.Persistent = true;

            RoleplayNpc npc = spawned.GetComponent<RoleplayNpc>();
            if (npc != null)
            {
                // InitializeFromZdo runs after every field is written, so the component reads the
                // complete seeded record.
                npc.InitializeFromZdo();
                NpcArrivalSpeech.Queue(npc, false);
            }
            NpcAdminProtocol.ReplyAfterDelay(summoner, true, "Spawned randomized " + gender + " resident '" + name + "' with home radius " + zdo.GetFloat(NpcPersistence.HomeRadius, 0f).ToString("F1") + "m.");
        }

        /// <summary>
        /// Moves a loaded resident to free floor beside the requester while keeping its
        /// assignments. The steps are, in order: target and pose, the AI's own rescue check, a 30 m
        /// distance limit, and a floor search. Any failure stops the command before anything is
        /// changed.
        /// </summary>
        private static void Rescue(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc target = RequireTarget(args, 1);
            Vector3 playerPosition;
            Vector3 playerForward;
            if (target == null || !NpcAdminProtocol.TryGetRequesterPose(out playerPosition, out playerForward))
            {
                return;
            }
            RoleplayNpcAI ai = target.GetComponent<RoleplayNpcAI>();
            string reason = "resident AI unavailable";
            // The reason string starts with a default so the refusal message still reads correctly
            // when the AI component is missing.
            if (ai == null || !ai.CanRescue(out reason, true))
            {
                Write(args, "Rescue refused: " + reason);
                return;
            }
            if (Vector3.Distance(target.transform.position, playerPosition) > 30f)
            {
                Write(args, "Stand within 30m of the resident.");
                return;
            }
            Vector3 floor;
            if (!NpcSafePlacement.TryNearPlayer(playerPosition, playerForward, out floor))
            {
                Write(args, "No clear supported floor beside you. Move to an open floor and retry.");
                return;
            }

            ZDO zdo = target.View.GetZDO();
            // Missing autonomy data reads as 1, so a resident without the field counts as
            // autonomous.
            int previousAutonomy = zdo.GetInt(NpcPersistence.AutonomousEnabled, 1);
            bool completed = false;
            // Autonomy is switched off while RescueTo runs. When the move completes it is set to 1
            // whatever it was before. If RescueTo throws, the finally block writes the previous
            // value back and the exception propagates.
            zdo.Set(NpcPersistence.AutonomousEnabled, 0);
            try
            {
                ai.RescueTo(floor, "administrator rescue");
                completed = true;
            }
            finally
            {
                zdo.Set(NpcPersistence.AutonomousEnabled, completed ? 1 : previousAutonomy);
            }
            NpcArrivalSpeech.Queue(target, true);
            Write(args, "Moved '" + target.DisplayName + "' to safe floor; autonomy restarted, inventory and assignments preserved.");
        }

        /// <summary>
        /// Starts a resident's departure. The command takes two forms: "rpnpc_remove id:&lt;id&gt;"
        /// first tries NpcResidentRecords for a resident that is not loaded, and otherwise a loaded
        /// resident chosen by RequireTarget begins a departure through its AI.
        /// </summary>
        private static void Remove(Terminal.ConsoleEventArgs args)
        {
            string removalMessage;
            // The unloaded-record path applies only to exactly one "id:" argument. If
            // TryRemoveUnloaded fails, the same arguments fall through to RequireTarget, which
            // treats the text after "id:" as a prefix of a loaded resident's id.
            if (args != null && args.Length == 2 && args[1].StartsWith("id:", StringComparison.OrdinalIgnoreCase) && NpcResidentRecords.TryRemoveUnloaded(args[1].Substring(3), out removalMessage))
            {
                Write(args, removalMessage);
                return;
            }

            RoleplayNpc target = RequireTarget(args, 1);
            if (target == null)
            {
                return;
            }

            // The name is captured before departure begins, so the confirmation still has it
            // whatever BeginDeparture changes on the resident.
            string departedName = target.DisplayName;
            ZNetView netView = target.View;
            if (netView == null || !netView.IsValid())
            {
                Write(args, "Selected resident has no valid network view.");
                return;
            }

            RoleplayNpcAI ai = target.GetComponent<RoleplayNpcAI>();
            string reason = "resident AI unavailable";
            // The requester peer is passed to BeginDeparture along with the request. A false
            // result or a missing AI leaves the resident in place and reports why.
            if (ai == null || !ai.BeginDeparture(NpcAdminProtocol.RequesterPeer, out reason))
            {
                Write(args, "Departure unavailable: " + reason);
                return;
            }
            Write(args, "'" + departedName + "' is departing through the veil.");
        }

        /// <summary>
        /// Sets home to the requester's position, snapped to the floor when ZoneSystem finds one.
        /// The floor search starts 0.5 m above the position so a slightly sunken position still
        /// finds the surface under it. Without a floor, or without ZoneSystem, the raw position is
        /// used.
        /// </summary>
        private static void SetHome(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc target = RequireTarget(args, 1);
            Vector3 playerPosition;
            Vector3 playerForward;
            if (target == null || !NpcAdminProtocol.TryGetRequesterPose(out playerPosition, out playerForward))
            {
                return;
            }

            float floorY;
            if (ZoneSystem.instance != null && ZoneSystem.instance.FindFloor(playerPosition + Vector3.up * 0.5f, out floorY))
            {
                playerPosition.y = floorY;
            }
            target.SetHome(playerPosition);
            Write(args, "Set '" + target.DisplayName + "' home to " + FormatVector(playerPosition) + ".");
        }

        /// <summary>
        /// Turns the stored autonomy flag on or off. The words "on" and "off" are matched
        /// case-sensitively, so "ON" prints the usage text.
        /// </summary>
        private static void Autonomy(Terminal.ConsoleEventArgs args)
        {
            if (args.Length < 2 || (args[1] != "on" && args[1] != "off"))
            {
                Write(args, "Usage: rpnpc_autonomy <on|off> [name]");
                return;
            }

            RoleplayNpc target = RequireTarget(args, 2);
            if (target == null || target.View == null || !target.View.IsValid())
            {
                return;
            }

            // Ownership is claimed before writing the ZDO field, which also needs a valid network
            // view. A target without one is skipped without any message.
            target.View.ClaimOwnership();
            target.View.GetZDO().Set(NpcPersistence.AutonomousEnabled, args[1] == "on" ? 1 : 0);
            Write(args, target.DisplayName + ": autonomy " + args[1] + ". Committed interactions finish safely.");
        }

        /// <summary>
        /// Prints the resident's schedule. A leading "default" (any case) first saves a null
        /// schedule, which restores automatic hours, and moves the optional name to argument 2.
        /// Then it prints the schedule, a bed note and the social details.
        /// </summary>
        private static void Schedule(Terminal.ConsoleEventArgs args)
        {
            bool reset = args.Length > 1 && string.Equals(args[1], "default", StringComparison.OrdinalIgnoreCase);
            RoleplayNpc target = RequireTarget(args, reset ? 2 : 1);
            if (target == null)
            {
                return;
            }
            if (reset && !NpcSchedule.Save(target, null))
            {
                Write(args, "Schedule was not changed: server ownership unavailable.");
                return;
            }

            // A null result from Read means automatic hours, so the default rules are described
            // instead of the times.
            NpcSchedule schedule = NpcSchedule.Read(target);
            // CurrentMinute below zero means game time cannot be read yet, and "unavailable" is
            // printed instead of a time.
            Write(args, target.DisplayName + (schedule == null
                ? ": default schedule (merchants work during daytime, or continuously without a bed; patrons stay on duty; assigned-bed sleep at night when free)."
                : ": custom work " + NpcSchedule.Format(schedule.WorkStart) + "-" + NpcSchedule.Format(schedule.WorkEnd) + ", sleep " + NpcSchedule.Format(schedule.SleepStart) + "-" + NpcSchedule.Format(schedule.SleepEnd)) + " Current game time: " + (NpcSchedule.CurrentMinute < 0 ? "unavailable" : NpcSchedule.Format(NpcSchedule.CurrentMinute)) + ".");
            // Without an assigned bed the sleep window still exists. This line explains that it
            // only shows as quiet time.
            if (target.AssignedBedId.IsNone())
            {
                Write(args, "No assigned bed: sleep hours mean quiet time at home, not a sleeping pose.");
            }
            WriteSocial(args, target);
        }

        /// <summary>
        /// Local-only and exempt from the admin check, so any player can print their own pending
        /// receipt.
        /// </summary>
        private static void Payment(Terminal.ConsoleEventArgs args)
        {
            Write(args, NpcStockRequestProtocol.DescribePending());
        }

        /// <summary>
        /// Writes three lines: the schedule diagnostics with the game clock, the stored social
        /// settings, and the live social status. Every social edit and the schedule command use it
        /// to show the result.
        /// </summary>
        private static void WriteSocial(Terminal.ConsoleEventArgs args, RoleplayNpc npc)
        {
            Write(args, "[Schedule] " + npc.DisplayName + " game=" + NpcScheduleDiagnostics.Clock() + ": " + NpcScheduleDiagnostics.Describe(npc) + "; autonomous=" + npc.AutonomousEnabled + ".");
            NpcSocialSchedule social = NpcSocialSchedule.Read(npc);
            // Social time reads as enabled only when both the Enabled flag and an area are set.
            // Having hours alone still shows disabled/incomplete.
            Write(args, social == null ? "Social time: disabled (not configured)."
                : "Social time: " + (social.Enabled && social.HasArea ? "enabled" : "disabled/incomplete") + "; hours " + NpcSchedule.Format(social.Start) + "-" + NpcSchedule.Format(social.End) + "; area " + (social.HasArea ? FormatVector(social.Position) : "not set") + "; radius " + social.Radius.ToString("F1") + "m. Sleep takes priority; social time overrides work. Home/work schedules are unchanged.");
            Write(args, npc.DisplayName + ": social status=" + NpcSocialSchedule.Status(npc) + "; game time=" + (NpcSchedule.CurrentMinute < 0 ? "unavailable" : NpcSchedule.Format(NpcSchedule.CurrentMinute)) + "; autonomous=" + npc.AutonomousEnabled + ".");
        }
        /// <summary>
        /// Returns an editable schedule. When nothing is stored it is a new default one. Otherwise
        /// it is the stored one passed through Serialize and Parse, so edits go to the parsed
        /// object rather than to the one Read returned, and each edit keeps the other stored
        /// fields.
        /// </summary>
        private static NpcSocialSchedule EditSocial(RoleplayNpc npc)
        {
            NpcSocialSchedule current = NpcSocialSchedule.Read(npc);
            return current == null ? new NpcSocialSchedule() : NpcSocialSchedule.Parse(current.Serialize());
        }
        /// <summary>
        /// If Save returns false, neither the settings nor the printed status change. On success
        /// the saved state is printed back.
        /// </summary>
        private static void SaveSocial(Terminal.ConsoleEventArgs args, RoleplayNpc npc, NpcSocialSchedule schedule)
        {
            if (!NpcSocialSchedule.Save(npc, schedule))
            {
                Write(args, "Social settings unchanged: server ownership unavailable or invalid settings.");
                return;
            }
            WriteSocial(args, npc);
        }
        /// <summary>
        /// Sets only the social area centre to the requester's position and marks the area as
        /// present. It does not enable social hours, which stays the job of rpnpc_sethours_social.
        /// </summary>
        private static void SetSocial(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc npc = RequireTarget(args, 1);
            Vector3 position, forward;
            if (npc == null || !NpcAdminProtocol.TryGetRequesterPose(out position, out forward)) { return; }
            NpcSocialSchedule schedule = EditSocial(npc);
            schedule.Position = position;
            schedule.HasArea = true;
            SaveSocial(args, npc, schedule);
        }
        private static void SocialRadius(Terminal.ConsoleEventArgs args)
        {
            float value;
            // The radius is range-checked to 5 to 100 m before a target is looked up. For example,
            // 4.9 or NaN is rejected at once and no resident is touched.
            if (!args.TryParameterFloat(1, out value) || !NpcPersistence.IsFinite(value) || value < 5f || value > 100f) { Write(args, "Social radius must be a finite number from 5 to 100 metres."); return; }
            RoleplayNpc npc = RequireTarget(args, 2);
            if (npc == null) { return; }
            NpcSocialSchedule schedule = EditSocial(npc);
            schedule.Radius = value;
            SaveSocial(args, npc, schedule);
        }
        private static void SocialHours(Terminal.ConsoleEventArgs args)
        {
            int start, end;
            // Start and end must both parse and must differ. An overnight window such as 22:00 to
            // 02:00 is accepted as it is.
            if (args.Length < 3 || !NpcSchedule.TryTime(args[1], out start) || !NpcSchedule.TryTime(args[2], out end) || start == end) { Write(args, "Use two different HH:mm times; overnight windows are supported. Sleep takes priority."); return; }
            RoleplayNpc npc = RequireTarget(args, 3);
            if (npc == null) { return; }
            NpcSocialSchedule schedule = EditSocial(npc);
            schedule.Start = start;
            schedule.End = end;
            // Setting hours also turns social time on. It still shows as incomplete until an area
            // has been set.
            schedule.Enabled = true;
            SaveSocial(args, npc, schedule);
        }
        private static void Social(Terminal.ConsoleEventArgs args)
        {
            // "off" (any case) in the first position disables social time and moves the name to
            // argument 2. With any other first argument, the whole argument list is read as the
            // target name.
            bool disable = args.Length > 1 && string.Equals(args[1], "off", StringComparison.OrdinalIgnoreCase);
            RoleplayNpc npc = RequireTarget(args, disable ? 2 : 1);
            if (npc == null) { return; }
            if (disable) { NpcSocialSchedule schedule = EditSocial(npc); schedule.Enabled = false; SaveSocial(args, npc, schedule); return; }
            WriteSocial(args, npc);
        }

        /// <summary>
        /// Work hours only; the first two arguments fill the work window.
        /// </summary>
        private static void WorkHours(Terminal.ConsoleEventArgs args)
        {
            SetHours(args, true, false);
        }

        /// <summary>
        /// Sleep hours only; the first two arguments fill the sleep window.
        /// </summary>
        private static void SleepHours(Terminal.ConsoleEventArgs args)
        {
            SetHours(args, false, false);
        }

        /// <summary>
        /// All four times in one save: arguments 1 and 2 are work, 3 and 4 are sleep.
        /// </summary>
        private static void AllHours(Terminal.ConsoleEventArgs args)
        {
            SetHours(args, true, true);
        }

        /// <summary>
        /// Shared hour editor. The work flag picks which window arguments 1 and 2 fill. The both
        /// flag adds arguments 3 and 4 as the sleep window and moves the name to index 5. Every
        /// time is parsed before any target is resolved. The edited schedule starts as a parsed
        /// copy of the stored one, or a new one, so untouched windows keep their values. It must
        /// pass Valid before Save is attempted.
        /// </summary>
        private static void SetHours(Terminal.ConsoleEventArgs args, bool work, bool both)
        {
            int start;
            int end;
            int sleepStart = 0;
            int sleepEnd = 0;
            // The short-circuit order matters: the sleep arguments are parsed only in both mode,
            // and only after the argument count has been checked.
            if (args.Length < (both ? 5 : 3) || !NpcSchedule.TryTime(args[1], out start) || !NpcSchedule.TryTime(args[2], out end) || (both && (!NpcSchedule.TryTime(args[3], out sleepStart) || !NpcSchedule.TryTime(args[4], out sleepEnd))))
            {
                Write(args, "Use HH:mm (00:00-23:59). For both windows: rpnpc_sethours <work start> <work end> <sleep start> <sleep end> [name].");
                return;
            }
            RoleplayNpc target = RequireTarget(args, both ? 5 : 3);
            if (target == null)
            {
                return;
            }
            NpcSchedule current = NpcSchedule.Read(target);
            NpcSchedule schedule = current == null ? new NpcSchedule() : NpcSchedule.Parse(current.Serialize());
            if (work)
            {
                schedule.WorkStart = start;
                schedule.WorkEnd = end;
            }
            else
            {
                schedule.SleepStart = start;
                schedule.SleepEnd = end;
            }
            // In both mode the sleep window is always set from arguments 3 and 4, after the work
            // window has been set from 1 and 2.
            if (both)
            {
                schedule.SleepStart = sleepStart;
                schedule.SleepEnd = sleepEnd;
            }
            // Valid is checked before Save, so an invalid window leaves the stored schedule
            // unchanged.
            if (!schedule.Valid())
            {
                Write(args, "Not changed: hours must be valid times with different start/end points. Overlap is allowed; sleep takes priority.");
                return;
            }
            if (!NpcSchedule.Save(target, schedule))
            {
                Write(args, "Not changed: server ownership unavailable.");
                return;
            }
            Write(args, target.DisplayName + ": work " + NpcSchedule.Format(schedule.WorkStart) + "-" + NpcSchedule.Format(schedule.WorkEnd) + "; sleep " + NpcSchedule.Format(schedule.SleepStart) + "-" + NpcSchedule.Format(schedule.SleepEnd) + ". Saved on server. In-progress services/committed meals finish safely before schedule transitions.");
        }

        /// <summary>
        /// Range-checks the work radius to 5 to 100 m before resolving the target. The message
        /// reads back WorkRadius after a true result, and reports no change when SetWorkRadius
        /// returns false.
        /// </summary>
        private static void SetWorkRadius(Terminal.ConsoleEventArgs args)
        {
            float value;
            if (!args.TryParameterFloat(1, out value) || !NpcPersistence.IsFinite(value) || value < 5f || value > 100f)
            {
                Write(args, "Work radius must be a finite number from 5 to 100 metres.");
                return;
            }
            RoleplayNpc target = RequireTarget(args, 2);
            if (target == null)
            {
                return;
            }
            Write(args, target.SetWorkRadius(value) ? target.DisplayName + ": work radius=" + target.WorkRadius.ToString("F1") + "m." : "Work radius was not changed.");
        }

        /// <summary>
        /// Only requires a finite number here. Unlike the work and social radii, no range is
        /// checked in this method. The reply reads HomeRadius back after the set, so it shows the
        /// value actually stored rather than the typed one.
        /// </summary>
        private static void SetRadius(Terminal.ConsoleEventArgs args)
        {
            float radius;
            if (!args.TryParameterFloat(1, out radius))
            {
                Write(args, "Usage: rpnpc_setradius_home <meters> [name]");
                return;
            }
            if (!NpcPersistence.IsFinite(radius))
            {
                Write(args, "Home radius must be a finite number.");
                return;
            }

            RoleplayNpc target = RequireTarget(args, 2);
            if (target == null)
            {
                return;
            }

            target.SetHomeRadius(radius);
            Write(args, "Set '" + target.DisplayName + "' home radius to " + target.HomeRadius.ToString("F1") + "m.");
        }

        /// <summary>
        /// Claims ownership before asking the AI to begin one manual walk. The AI's reason is
        /// reported when it refuses, and "AI is missing" when there is no AI.
        /// </summary>
        private static void Walk(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc target = RequireTarget(args, 1);
            if (target == null)
            {
                return;
            }

            RoleplayNpcAI ai = target.GetComponent<RoleplayNpcAI>();
            target.ClaimOwnership();
            string reason = "AI is missing";
            if (ai == null || !ai.BeginManualWalk(out reason))
            {
                Write(args, "Could not start a walk for '" + target.DisplayName + "': " + reason + ".");
                return;
            }
            Write(args, "'" + target.DisplayName + "' is walking (never jogging/running).");
        }

        /// <summary>
        /// Prints nothing at all when the resident has no AI. Otherwise it claims ownership and
        /// starts the walk home.
        /// </summary>
        private static void ReturnHome(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc target = RequireTarget(args, 1);
            if (target == null)
            {
                return;
            }
            RoleplayNpcAI ai = target.GetComponent<RoleplayNpcAI>();
            if (ai != null)
            {
                target.ClaimOwnership();
                ai.BeginReturningHome();
                Write(args, "'" + target.DisplayName + "' is returning home at walk speed.");
            }
        }

        /// <summary>
        /// Lists loaded residents first, then server records with no loaded instance. Each line
        /// shows the target=id: handle that RequireTarget and rpnpc_remove accept.
        /// </summary>
        private static void List(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc[] npcs = RoleplayNpc.GetLoadedSnapshot();
            Write(args, "Loaded RoleplayNPCs: " + npcs.Length);
            for (int index = 0; index < npcs.Length; index++)
            {
                RoleplayNpc npc = npcs[index];
                if (npc != null)
                {
                    // The handle is the first 8 characters of the id, or the whole id when it is
                    // shorter. It matches RequireTarget's prefix rule as long as no two loaded ids
                    // share those characters.
                    Write(args, "  " + npc.DisplayName + " id=" + npc.UniqueId + " target=id:" + (npc.UniqueId.Length > 8 ? npc.UniqueId.Substring(0, 8) : npc.UniqueId) + " pos=" + FormatVector(npc.transform.position) + " homeRadius=" + npc.HomeRadius.ToString("F1"));
                }
            }
            try
            {
                // A record counts as unloaded when no loaded resident has its ZDO id. Any
                // exception from the record listing is reported as a line of output and does not
                // end the command.
                foreach (ZDO record in NpcResidentRecords.Residents())
                {
                    if (RoleplayNpc.FindByZdoId(record.m_uid) == null)
                    {
                        string recordId = record.GetString(NpcPersistence.UniqueId, string.Empty);
                        Write(args, "  [server record; not loaded] " + record.GetString(NpcPersistence.Name, "Resident") + " target=id:" + recordId + " pos=" + FormatVector(record.GetPosition()));
                    }
                }
            }
            catch (Exception exception)
            {
                Write(args, "Server record listing unavailable: " + exception.Message);
            }
        }

        /// <summary>
        /// Local-only view of how this client renders the resident. It compares the transform
        /// against the network record's position and rotation, and also shows ownership, ZDO type,
        /// data revision and the networked right-hand item.
        /// </summary>
        private static void VisualState(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc npc = RequireTarget(args, 1);
            if (npc == null || npc.View == null || !npc.View.IsValid())
            {
                return;
            }
            ZDO zdo = npc.View.GetZDO();
            RoleplayNpcAI ai = npc.GetComponent<RoleplayNpcAI>();
            // rotationDifference is the angle in degrees between the rendered and the networked
            // rotation. A large value means the visible pose and the synchronized one disagree.
            Write(args, "[LOCAL VISUAL] " + npc.DisplayName + "; owner=" + npc.View.IsOwner() + "; type=" + zdo.Type + "; revision=" + zdo.DataRevision +
                "; renderedPosition=" + FormatVector(npc.transform.position) + "; networkPosition=" + FormatVector(zdo.GetPosition()) +
                "; rotationDifference=" + Quaternion.Angle(npc.transform.rotation, zdo.GetRotation()).ToString("F1") +
                "; networkRightItem=" + zdo.GetInt(ZDOVars.s_rightItem));
            if (ai != null)
            {
                Write(args, ai.DescribePoseAnimation());
                Write(args, ai.DescribeExitRecovery());
            }
        }

        /// <summary>
        /// Prints one long line of AI and movement state, followed by the pose and exit-recovery
        /// descriptions. It needs both the AI and the Character component.
        /// </summary>
        private static void State(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc npc = RequireTarget(args, 1);
            if (npc == null)
            {
                return;
            }

            RoleplayNpcAI ai = npc.GetComponent<RoleplayNpcAI>();
            Character character = npc.GetComponent<Character>();
            if (ai == null || character == null)
            {
                Write(args, "Selected resident is missing its AI or Character component.");
                return;
            }

            Vector3 velocity = character.GetVelocity();
            // Speed uses only the horizontal part of the velocity, so falling or climbing does not
            // inflate it. For example, a velocity of (3, -9, 4) gives 5.00 m/s.
            float horizontalSpeed = new Vector2(velocity.x, velocity.z).magnitude;
            // owner is true only when this machine holds a valid network view and owns it.
            bool ownsSimulation = npc.View != null && npc.View.IsValid() && npc.View.IsOwner();
            Write(args, npc.DisplayName + ": state=" + ai.StateName + " autonomous=" + npc.AutonomousEnabled
                + " owner=" + ownsSimulation
                + " wait=" + ai.WaitRemainingSeconds.ToString("F1") + "s"
                + " chatCooldown=" + ai.ConversationCooldownRemainingSeconds.ToString("F1") + "s"
                + " destination=" + (ai.HasDestination ? FormatVector(ai.Destination) : "none")
                + " distance=" + (ai.HasDestination ? ai.DistanceToDestination.ToString("F2") : "-")
                + " locomotion=" + ai.LocomotionMode
                + " GetWalk=" + character.GetWalk() + " IsWalking=" + character.IsWalking() + " IsRunning=" + character.IsRunning()
                + " speed=" + horizontalSpeed.ToString("F2") + "m/s"
                + " lastMealDay=" + NpcEatingProtocol.GetLastEatDay(npc)
                + " profession=" + npc.Profession + " workArea=" + (npc.HasWorkplace ? FormatVector(npc.WorkPosition) : "none")
                + " poi=" + ai.PointOfInterestName + " bed=" + ai.BedStatus
                + " animation=" + ai.ActivityAnimationName + " conversation=" + ai.ConversationTargetName
                + " lastFailure=" + ai.LastActivityFailure);
            Write(args, ai.DescribePoseAnimation());
            Write(args, ai.DescribeExitRecovery());
        }

        /// <summary>
        /// Returns the closest non-null bed by squared distance. Squaring changes no ordering and
        /// avoids square roots. An empty array, or one with only nulls, returns null.
        /// </summary>
        private static Bed FindNearestBed(Bed[] beds, Vector3 origin)
        {
            Bed nearest = null;
            float bestDistance = float.MaxValue;
            foreach (Bed bed in beds)
            {
                if (bed == null)
                {
                    continue;
                }
                float distance = (bed.transform.position - origin).sqrMagnitude;
                if (distance < bestDistance)
                {
                    nearest = bed;
                    bestDistance = distance;
                }
            }

            return nearest;
        }

        /// <summary>
        /// Assigns the single bed nearest the requester, never a farther one. The order of steps:
        /// find the bed, validate it through the AI, claim it on the network, and save it on the
        /// resident. If the save fails, the claim is undone. Loaded residents that held the same
        /// bed lose it. The route is checked again only for the report.
        /// </summary>
        private static void SetNearestBed(Terminal.ConsoleEventArgs args)
        {
            Vector3 playerPosition;
            Vector3 playerForward;
            if (!NpcAdminProtocol.TryGetRequesterPose(out playerPosition, out playerForward))
            {
                Write(args, "Your character position is unavailable; bed assignment unchanged.");
                return;
            }

            RoleplayNpc target = RequireTarget(args, 1);
            if (target == null)
            {
                return;
            }

            // Only beds currently loaded in the scene are searched.
            Bed[] beds = Object.FindObjectsByType<Bed>(FindObjectsSortMode.None);
            RoleplayNpcAI ai = target.GetComponent<RoleplayNpcAI>();
            if (ai == null)
            {
                Write(args, "Selected resident has no AI component.");
                return;
            }

            Bed bed = FindNearestBed(beds, playerPosition);
            if (bed == null)
            {
                Write(args, "No loaded bed was found near your character; assignment unchanged.");
                return;
            }

            string rejectionReason;
            float pathDistance;
            ZDOID validatedBedId;
            // Validation yields the bed id used for the rest of the command. A rejection names the
            // bed and its distance, and the assignment is left unchanged.
            if (!ai.ValidateBedForAssignment(bed, out rejectionReason, out pathDistance, out validatedBedId))
            {
                Write(args, "Nearest bed '" + bed.gameObject.name + "' at " + FormatVector(bed.transform.position) + " (" +
                    Vector3.Distance(playerPosition, bed.transform.position).ToString("F1") + "m from your character) cannot be assigned: " + rejectionReason + ". Assignment unchanged; no farther bed selected.");
                return;
            }

            string previousBedId;
            // Assign reports the previous claimant's id through previousBedId. That id is needed
            // to roll back if the resident's own save fails.
            if (!NpcBedProtocol.Assign(bed, target.UniqueId, out previousBedId))
            {
                Write(args, "The nearest bed could not be claimed on the network.");
                return;
            }
            // Rollback: with no previous claimant, the new claim is released using the resident's
            // ZDO id. Otherwise the bed is reassigned to the previous claimant. Either way, the
            // resident's stored bed is left as it was.
            if (!target.SetAssignedBed(validatedBedId))
            {
                if (string.IsNullOrEmpty(previousBedId))
                {
                    ZDO residentZdo = target.View == null ? null : target.View.GetZDO();
                    if (residentZdo != null)
                    {
                        NpcBedProtocol.ReleaseAssignment(validatedBedId, target.UniqueId, residentZdo.m_uid);
                    }
                }
                else
                {
                    string restoreReason;
                    NpcBedProtocol.Assign(bed, previousBedId, out restoreReason);
                }
                Write(args, "The bed was not assigned because the resident state could not be saved.");
                return;
            }
            // After a successful save, any other loaded resident pointing at the same bed id has
            // it cleared, so a bed ends up with one loaded owner.
            foreach (RoleplayNpc otherResident in RoleplayNpc.GetLoadedSnapshot())
            {
                if (otherResident != null && otherResident != target && otherResident.AssignedBedId == validatedBedId)
                {
                    otherResident.ClearAssignedBed();
                    Write(args, "Removed this bed from '" + otherResident.DisplayName + "'.");
                }
            }
            float directDistance = Vector3.Distance(playerPosition, bed.transform.position);
            // The route is validated again after assignment only to word the report. A failed
            // route check does not undo the assignment.
            bool routeVerified = ai.ValidateAssignedBed(out rejectionReason, out pathDistance);
            Write(args, "Assigned nearest bed '" + bed.gameObject.name + "' to '" + target.DisplayName + "' (distance from your character " + directDistance.ToString("F1") + "m; " + (routeVerified ? "path " + pathDistance.ToString("F1") + "m" : "current route unavailable: " + rejectionReason) + "). Sleeping follows the resident's schedule.");
        }

        /// <summary>
        /// ClearResidentAssignments returns false, with nothing reported as changed, when ownership
        /// or world records are unavailable. Otherwise the count covers claims removed from loaded
        /// and unloaded beds alike.
        /// </summary>
        private static void ClearBed(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc target = RequireTarget(args, 1);
            if (target == null)
            {
                return;
            }

            int removedClaims;
            if (!NpcBedProtocol.ClearResidentAssignments(target, out removedClaims))
            {
                Write(args, "Could not clear bed claims: server ownership or world records are unavailable.");
                return;
            }
            Write(args, "Cleared '" + target.DisplayName + "' assigned bed and " + removedClaims + " bed claim(s)/labels, including unloaded beds; sleeping is removed from its schedule.");
        }

        private static void BedState(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc target = RequireTarget(args, 1);
            if (target == null)
            {
                return;
            }
            RoleplayNpcAI ai = target.GetComponent<RoleplayNpcAI>();
            Write(args, ai == null ? "Selected resident has no AI component." : ai.GetBedDiagnostics());
        }

        /// <summary>
        /// Claims ownership before BeginManualSleep. On failure the reply points to rpnpc_bed for
        /// the detailed bed diagnostics.
        /// </summary>
        private static void Sleep(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc target = RequireTarget(args, 1);
            if (target == null)
            {
                return;
            }

            RoleplayNpcAI ai = target.GetComponent<RoleplayNpcAI>();
            string reason = "AI is missing";
            target.ClaimOwnership();
            if (ai == null || !ai.BeginManualSleep(out reason))
            {
                Write(args, "Could not start sleeping for '" + target.DisplayName + "': " + reason + ". Run rpnpc_bed " + target.DisplayName + " for details.");
                return;
            }
            Write(args, "'" + target.DisplayName + "' is reserving and walking to the assigned bed.");
        }

        /// <summary>
        /// Claims ownership and asks the AI to wake the resident. The message states a 30-second
        /// retry pause, which is taken from the AI's wake handling.
        /// </summary>
        private static void Wake(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc target = RequireTarget(args, 1);
            if (target == null)
            {
                return;
            }

            RoleplayNpcAI ai = target.GetComponent<RoleplayNpcAI>();
            string reason = "AI is missing";
            target.ClaimOwnership();
            if (ai == null || !ai.WakeUp(out reason))
            {
                Write(args, "Could not wake '" + target.DisplayName + "': " + reason + ".");
                return;
            }
            Write(args, "'" + target.DisplayName + "' woke up and will not retry for 30 seconds.");
        }

        /// <summary>
        /// Claims ownership, then asks the AI for an immediate seat attempt. On failure the reply
        /// points to rpnpc_seats for diagnostics.
        /// </summary>
        private static void Sit(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc target = RequireTarget(args, 1);
            if (target == null)
            {
                return;
            }

            RoleplayNpcAI ai = target.GetComponent<RoleplayNpcAI>();
            string reason = "AI is missing";
            target.ClaimOwnership();
            if (ai == null || !ai.BeginManualSit(out reason))
            {
                Write(args, "Could not start sitting for '" + target.DisplayName + "': " + (ai == null ? "AI is missing" : reason) + ". Run rpnpc_seats " + target.DisplayName + " for details.");
                return;
            }
            Write(args, "'" + target.DisplayName + "' is reserving and walking to a reachable chair.");
        }

        /// <summary>
        /// Writes each seat diagnostic line that the AI returns. An empty list prints nothing.
        /// </summary>
        private static void Seats(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc target = RequireTarget(args, 1);
            if (target == null)
            {
                return;
            }

            RoleplayNpcAI ai = target.GetComponent<RoleplayNpcAI>();
            if (ai == null)
            {
                Write(args, "Selected resident has no AI component.");
                return;
            }

            List<string> diagnostics = ai.GetSeatDiagnostics();
            for (int index = 0; index < diagnostics.Count; index++)
            {
                Write(args, diagnostics[index]);
            }
        }

        /// <summary>
        /// Stores a kitchen or bath point at the requester's position and facing. The point must
        /// lie inside the home radius measured on the ground plane only. For example, with a home
        /// radius of 10 m, a point 12 m away horizontally is refused even at the same height.
        /// </summary>
        private static void SetPointOfInterest(Terminal.ConsoleEventArgs args)
        {
            string type;
            if (!TryGetPointType(args, out type))
            {
                return;
            }

            RoleplayNpc target = RequireTarget(args, 2);
            Vector3 playerPosition;
            Vector3 playerForward;
            if (target == null || !NpcAdminProtocol.TryGetRequesterPose(out playerPosition, out playerForward))
            {
                return;
            }

            if (Utils.DistanceXZ(playerPosition, target.HomePosition) > target.HomeRadius)
            {
                Write(args, "That position is outside '" + target.DisplayName + "' home radius.");
                return;
            }

            target.SetPointOfInterest(type, playerPosition, playerForward);
            Write(args, "Set '" + target.DisplayName + "' " + type + " point to " + FormatVector(playerPosition) + ". Use rpnpc_goto " + type + " " + target.DisplayName + " to test it.");
        }

        private static void ClearPointOfInterest(Terminal.ConsoleEventArgs args)
        {
            string type;
            if (!TryGetPointType(args, out type))
            {
                return;
            }

            RoleplayNpc target = RequireTarget(args, 2);
            if (target == null)
            {
                return;
            }

            // The type was already limited to kitchen or bath, so only those two keys ever reach
            // ClearPointOfInterest.
            target.ClearPointOfInterest(type);
            Write(args, "Cleared '" + target.DisplayName + "' " + type + " point.");
        }

        /// <summary>
        /// Reports both supported point types in a fixed order: kitchen, then bath.
        /// </summary>
        private static void PointsOfInterest(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc target = RequireTarget(args, 1);
            if (target == null)
            {
                return;
            }

            WritePointOfInterest(args, target, "kitchen");
            WritePointOfInterest(args, target, "bath");
        }

        /// <summary>
        /// Shows where the AI resolves the point, the path length, and whether the point still lies
        /// inside the home radius on the ground plane. Points can end up outside if the home was
        /// moved or its radius was shrunk after they were set.
        /// </summary>
        private static void WritePointOfInterest(Terminal.ConsoleEventArgs args, RoleplayNpc npc, string type)
        {
            Vector3 position;
            Vector3 forward;
            float distance;
            string rejection = "AI is missing";
            string name = "none";
            RoleplayNpcAI ai = npc.GetComponent<RoleplayNpcAI>();
            if (ai == null || !ai.TryResolvePointOfInterest(type, out position, out forward, out distance, out rejection, out name))
            {
                Write(args, npc.DisplayName + " " + type + ": unavailable (" + (ai == null ? "AI is missing" : rejection) + ")");
                return;
            }

            Write(args, npc.DisplayName + " " + type + ": " + name + " at " + FormatVector(position) + " path=" + distance.ToString("F1") + "m"
                + " homeDistance=" + Utils.DistanceXZ(position, npc.HomePosition).ToString("F1") + "m"
                + " " + (Utils.DistanceXZ(position, npc.HomePosition) <= npc.HomeRadius ? "inside home" : "OUTSIDE HOME"));
        }

        /// <summary>
        /// Claims ownership and starts a manual walk to the resolved kitchen or bath point. The
        /// type argument comes before the optional name.
        /// </summary>
        private static void GoToPointOfInterest(Terminal.ConsoleEventArgs args)
        {
            string type;
            if (!TryGetPointType(args, out type))
            {
                return;
            }

            RoleplayNpc target = RequireTarget(args, 2);
            if (target == null)
            {
                return;
            }

            RoleplayNpcAI ai = target.GetComponent<RoleplayNpcAI>();
            string reason = "AI is missing";
            target.ClaimOwnership();
            if (ai == null || !ai.BeginManualPointOfInterest(type, out reason))
            {
                Write(args, "Could not send '" + target.DisplayName + "' to " + type + ": " + (ai == null ? "AI is missing" : reason) + ".");
                return;
            }
            Write(args, "'" + target.DisplayName + "' is walking to the " + type + " point.");
        }

        /// <summary>
        /// Claims ownership and asks the AI to start one conversation with a nearby target,
        /// reporting the AI's reason on refusal.
        /// </summary>
        private static void Chat(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc target = RequireTarget(args, 1);
            if (target == null)
            {
                return;
            }

            RoleplayNpcAI ai = target.GetComponent<RoleplayNpcAI>();
            string reason = "AI is missing";
            target.ClaimOwnership();
            if (ai == null || !ai.BeginManualConversation(out reason))
            {
                Write(args, "Could not start a conversation for '" + target.DisplayName + "': " + reason + ".");
                return;
            }
            Write(args, "'" + target.DisplayName + "' is walking to a nearby conversation target.");
        }

        /// <summary>
        /// Lower-cases argument 1 and accepts only "kitchen" or "bath". Missing arguments become an
        /// empty string, which fails with the same message.
        /// </summary>
        private static bool TryGetPointType(Terminal.ConsoleEventArgs args, out string type)
        {
            type = args != null && args.Length > 1 ? args[1].ToLowerInvariant() : string.Empty;
            if (type == "kitchen" || type == "bath")
            {
                return true;
            }

            Write(args, "Point type must be 'kitchen' or 'bath'.");
            return false;
        }

        /// <summary>
        /// Local-only. When no target is found, RequireTarget has already written the reason, so
        /// nothing else is printed.
        /// </summary>
        private static void OpenWardrobe(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc target = RequireTarget(args, 1);
            if (target != null)
            {
                NpcWardrobeRpc.RequestOpen(target);
            }
        }

        /// <summary>
        /// Parses the profession name. A None result is accepted only when the literal word was
        /// "none" (any case), so unknown words are rejected rather than quietly clearing the
        /// profession.
        /// </summary>
        private static void SetProfession(Terminal.ConsoleEventArgs args)
        {
            if (args == null || args.Length < 2)
            {
                Write(args, "Usage: rpnpc_profession <none|harlot|trader|patron|tavernkeeper|blacksmith|fisherman|skald> [name]");
                return;
            }

            NpcProfession profession = NpcProfessionUtility.Parse(args[1]);
            if (profession == NpcProfession.None && !string.Equals(args[1], "none", StringComparison.OrdinalIgnoreCase))
            {
                Write(args, "Profession must be none, harlot, trader, patron, tavernkeeper, blacksmith, fisherman, or skald.");
                return;
            }

            RoleplayNpc target = RequireTarget(args, 2);
            if (target == null)
            {
                return;
            }
            target.SetProfession(profession);
            // Adds a follow-up hint: a harlot needs a bed, and merchants, patrons and skalds need
            // a work place from rpnpc_setwork. Other professions get no hint.
            string warning = profession == NpcProfession.Harlot ? " Assign a bed before offering the service."
                : NpcProfessionUtility.IsMerchant(profession) || profession == NpcProfession.Patron || profession == NpcProfession.Skald ? " Use rpnpc_setwork to assign the work area or performance place." : string.Empty;
            Write(args, "Set '" + target.DisplayName + "' profession to " + profession + "." + warning);
        }

        /// <summary>
        /// Sets the work place to the requester's position and facing. Unlike points of interest,
        /// it is not checked against the home radius.
        /// </summary>
        private static void SetWorkplace(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc target = RequireTarget(args, 1);
            Vector3 playerPosition;
            Vector3 playerForward;
            if (target == null || !NpcAdminProtocol.TryGetRequesterPose(out playerPosition, out playerForward))
            {
                return;
            }
            target.SetWorkplace(playerPosition, playerForward);
            Write(args, "Set '" + target.DisplayName + "' work assignment to " + FormatVector(playerPosition) + " facing your character's direction. Work area may be outside the home radius.");
        }

        private static void ClearWorkplace(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc target = RequireTarget(args, 1);
            if (target == null)
            {
                return;
            }
            target.ClearWorkplace();
            Write(args, "Cleared '" + target.DisplayName + "' work assignment.");
        }

        /// <summary>
        /// Prints profession, work area, radius and whether the resident should stay at work now.
        /// Stock units are added only for merchants with a valid network record.
        /// </summary>
        private static void WorkState(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc target = RequireTarget(args, 1);
            if (target == null)
            {
                return;
            }
            string stock = string.Empty;
            if (NpcProfessionUtility.IsMerchant(target.Profession) && target.View != null && target.View.IsValid() && target.View.GetZDO() != null)
            {
                stock = " stockUnits=" + NpcTraderStock.CountAvailable(target.View.GetZDO().GetString(NpcPersistence.TraderStock, string.Empty));
            }
            Write(args, target.DisplayName + ": profession=" + target.Profession + " workArea=" + (target.HasWorkplace ? FormatVector(target.WorkPosition) : "none") + " workRadius=" + target.WorkRadius.ToString("F1") + "m onDuty=" + NpcProfessionProtocol.ShouldRemainAtWork(target) + stock);
        }

        /// <summary>
        /// Prints the AI's audit lines in order. A missing AI is reported as a blocker instead.
        /// </summary>
        private static void Audit(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc target = RequireTarget(args, 1);
            if (target == null)
            {
                return;
            }

            RoleplayNpcAI ai = target.GetComponent<RoleplayNpcAI>();
            if (ai == null)
            {
                Write(args, "[BLOCKER] Selected resident has no AI component.");
                return;
            }
            List<string> lines = ai.GetImmersionAudit();
            for (int index = 0; index < lines.Count; index++)
            {
                Write(args, lines[index]);
            }
        }

        private static void Reload(Terminal.ConsoleEventArgs args)
        {
            RoleplayNPCPlugin.ReloadConfiguration();
            Write(args, "Reloaded RoleplayNPCs configuration and refreshed loaded residents.");
        }

        /// <summary>
        /// Local-only toggle of a process-wide flag. Each call flips it, so two calls restore the
        /// original state.
        /// </summary>
        private static void Debug(Terminal.ConsoleEventArgs args)
        {
            RoleplayNPCPlugin.DebugOverlayEnabled = !RoleplayNPCPlugin.DebugOverlayEnabled;
            Write(args, "RoleplayNPCs debug overlay: " + (RoleplayNPCPlugin.DebugOverlayEnabled ? "ON" : "OFF"));
        }

        /// <summary>
        /// With no argument it only prints the current setting. "on" or "off" (any case) changes
        /// the config value first. Any other word prints the usage text and changes nothing.
        /// </summary>
        private static void DebugLog(Terminal.ConsoleEventArgs args)
        {
            if (RoleplayNPCPlugin.Settings == null)
            {
                Write(args, "RoleplayNPCs configuration is unavailable.");
                return;
            }
            if (args.Length > 1)
            {
                string value = args[1].ToLowerInvariant();
                if (value != "on" && value != "off")
                {
                    Write(args, "Usage: rpnpc_log [on|off]");
                    return;
                }
                RoleplayNPCPlugin.Settings.DebugLogging.Value = value == "on";
            }
            Write(args, "RoleplayNPCs detailed logging: " + (RoleplayNPCPlugin.Settings.DebugLogging.Value ? "ON" : "OFF"));
        }

        /// <summary>
        /// Admin-only, unlike rpnpc_payment. Describes the quote held by the targeted resident
        /// rather than the requester's own receipt.
        /// </summary>
        private static void StockPayment(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc target = RequireTarget(args, 1);
            if (target != null)
            {
                Write(args, NpcStockRequestProtocol.DescribeQuote(target));
            }
        }

        /// <summary>
        /// Rerolls the face only: hair, beard, hair colour and skin colour are taken from a fresh
        /// random appearance for the same model index. Body and outfit fields are kept from the
        /// saved appearance.
        /// </summary>
        private static void ResetModel(Terminal.ConsoleEventArgs args)
        {
            RoleplayNpc target = RequireTarget(args, 1);
            if (target == null)
            {
                return;
            }

            NpcAppearance appearance = target.ReadPersistedAppearance();
            NpcAppearance randomized = NpcAppearance.Randomized(appearance.ModelIndex);
            appearance.Hair = randomized.Hair;
            appearance.Beard = randomized.Beard;
            appearance.HairColor = randomized.HairColor;
            appearance.SkinColor = randomized.SkinColor;
            target.SetAppearance(appearance);
            // Model index 0 is reported as male and anything else as female, matching the mapping
            // used in Spawn.
            Write(args, "Randomized appearance for '" + target.DisplayName + "'; kept " + (appearance.ModelIndex == 0 ? "male" : "female") + " body and outfit. Hair=" + appearance.Hair + ", beard=" + (string.IsNullOrEmpty(appearance.Beard) ? "none" : appearance.Beard) + ".");
        }

        private static void SetHair(Terminal.ConsoleEventArgs args)
        {
            SetStringAppearance(args, "hair");
        }

        private static void SetBeard(Terminal.ConsoleEventArgs args)
        {
            SetStringAppearance(args, "beard");
        }

        private static void SetChest(Terminal.ConsoleEventArgs args)
        {
            SetStringAppearance(args, "chest");
        }

        private static void SetLegs(Terminal.ConsoleEventArgs args)
        {
            SetStringAppearance(args, "legs");
        }

        private static void SetHelmet(Terminal.ConsoleEventArgs args)
        {
            SetStringAppearance(args, "helmet");
        }

        private static void SetCape(Terminal.ConsoleEventArgs args)
        {
            SetStringAppearance(args, "cape");
        }

        /// <summary>
        /// Sets one string field of the saved appearance. "none" in any case stores an empty
        /// string. Any other value is stored exactly as typed, keeping its case. The field names
        /// come only from the six wrappers above, so each maps to a switch case.
        /// </summary>
        private static void SetStringAppearance(Terminal.ConsoleEventArgs args, string field)
        {
            if (args.Length < 2)
            {
                Write(args, "A prefab name or 'none' is required before the optional NPC name.");
                return;
            }

            RoleplayNpc target = RequireTarget(args, 2);
            if (target == null)
            {
                return;
            }

            string value = args[1].ToLowerInvariant() == "none" ? string.Empty : args[1];
            NpcAppearance appearance = target.ReadPersistedAppearance();
            switch (field)
            {
                case "hair":
                    appearance.Hair = value;
                    break;
                case "beard":
                    appearance.Beard = value;
                    break;
                case "chest":
                    appearance.Chest = value;
                    break;
                case "legs":
                    appearance.Legs = value;
                    break;
                case "helmet":
                    appearance.Helmet = value;
                    break;
                case "cape":
                    appearance.Cape = value;
                    break;
            }
            target.SetAppearance(appearance);
            Write(args, "Updated " + field + " visual for '" + target.DisplayName + "'.");
        }

        private static void SetSkin(Terminal.ConsoleEventArgs args)
        {
            SetColorAppearance(args, false);
        }

        private static void SetHairColor(Terminal.ConsoleEventArgs args)
        {
            SetColorAppearance(args, true);
        }

        /// <summary>
        /// Parses three floats for red, green and blue, with the name from argument 4. NaN or
        /// infinity is refused. Finite values are clamped to 0..1, so 1.5 becomes 1 and -0.2
        /// becomes 0.
        /// </summary>
        private static void SetColorAppearance(Terminal.ConsoleEventArgs args, bool hair)
        {
            float r;
            float g;
            float b;
            if (!args.TryParameterFloat(1, out r) || !args.TryParameterFloat(2, out g) || !args.TryParameterFloat(3, out b))
            {
                Write(args, "Usage: " + (hair ? "rpnpc_haircolor" : "rpnpc_skin") + " <r> <g> <b> [name]");
                return;
            }

            RoleplayNpc target = RequireTarget(args, 4);
            if (target == null)
            {
                return;
            }
            // This finiteness check runs after target resolution, so a bad colour still reports a
            // missing target first.
            if (!NpcPersistence.IsFinite(r) || !NpcPersistence.IsFinite(g) || !NpcPersistence.IsFinite(b))
            {
                Write(args, "Color values must be finite numbers.");
                return;
            }

            Vector3 value = new Vector3(NpcPersistence.ClampFinite(r, 0f, 1f, 0f), NpcPersistence.ClampFinite(g, 0f, 1f, 0f), NpcPersistence.ClampFinite(b, 0f, 1f, 0f));
            NpcAppearance appearance = target.ReadPersistedAppearance();
            if (hair)
            {
                appearance.HairColor = value;
            }
            else
            {
                appearance.SkinColor = value;
            }
            target.SetAppearance(appearance);
            Write(args, "Updated " + (hair ? "hair" : "skin") + " color for '" + target.DisplayName + "'.");
        }

        /// <summary>
        /// Resolves the resident a command acts on. With arguments from nameStartIndex on, they are
        /// joined into one name. "id:" plus a non-empty prefix matches the start of a unique id;
        /// anything else must match a display name exactly, ignoring case. A second match makes the
        /// result null with an ambiguity message. Without a name, the protocol's request target is
        /// used, then the crosshair.
        /// </summary>
        private static RoleplayNpc RequireTarget(Terminal.ConsoleEventArgs args, int nameStartIndex)
        {
            if (args != null && args.Length > nameStartIndex)
            {
                string name = JoinArguments(args, nameStartIndex);
                // "id:" with nothing after it gives an empty prefix, which matches no one, so it
                // reports not found.
                bool byId = name.StartsWith("id:", StringComparison.OrdinalIgnoreCase);
                string idPrefix = byId ? name.Substring(3) : string.Empty;
                RoleplayNpc[] candidates = RoleplayNpc.GetLoadedSnapshot();
                RoleplayNpc found = null;
                for (int index = 0; index < candidates.Length; index++)
                {
                    RoleplayNpc candidate = candidates[index];
                    // Names must match in full. For example, "rpnpc_walk old bjorn" finds "Old
                    // Bjorn" but not "Old Bjorn Jr".
                    bool matches = candidate != null && (byId ? idPrefix.Length > 0 && candidate.UniqueId.StartsWith(idPrefix, StringComparison.OrdinalIgnoreCase) : string.Equals(candidate.DisplayName, name, StringComparison.OrdinalIgnoreCase));
                    if (!matches)
                    {
                        continue;
                    }
                    if (found != null)
                    {
                        Write(args, byId ? "More than one loaded RoleplayNPC matches '" + name + "'. Use more ID characters from rpnpc_list." : "More than one loaded RoleplayNPC is named '" + name + "'. Use crosshair targeting or an id:<prefix> from rpnpc_list.");
                        return null;
                    }
                    found = candidate;
                }

                if (found == null)
                {
                    Write(args, byId ? "No loaded RoleplayNPC matching '" + name + "' was found." : "No loaded RoleplayNPC named '" + name + "' was found.");
                }
                return found;
            }

            // A target carried with the request is preferred over the crosshair. For forwarded
            // requests the executing side may have no local camera aim to use.
            RoleplayNpc exactTarget = NpcAdminProtocol.GetRequestTarget();
            if (exactTarget != null)
            {
                return exactTarget;
            }

            // The configured range is clamped to 0.5..100 m, and the same clamped value appears in
            // the failure message.
            float range = ClampCommandTargetRange(RoleplayNPCPlugin.Settings.CommandRange.Value);
            RoleplayNpc target = FindLookNpc(range);
            if (target == null)
            {
                Write(args, "Look directly at a RoleplayNPC within " + range.ToString("F0") + "m.");
            }
            return target;
        }

        /// <summary>
        /// Joins arguments from startIndex with single spaces and trims the result. A startIndex at
        /// or past the end yields an empty string.
        /// </summary>
        private static string JoinArguments(Terminal.ConsoleEventArgs args, int startIndex)
        {
            string result = "";
            for (int index = startIndex; index < args.Length; index++)
            {
                if (index > startIndex)
                {
                    result += " ";
                }
                result += args[index];
            }
            return result.Trim();
        }

        /// <summary>
        /// ClampFinite limits the value to 0.5..100 m; 12 is passed as its fourth argument.
        /// </summary>
        private static float ClampCommandTargetRange(float range)
        {
            return NpcPersistence.ClampFinite(range, 0.5f, 100f, 12f);
        }

        /// <summary>
        /// Central output path. The logbook entry is skipped while a server request is executing.
        /// The captured response is always recorded, so forwarded commands can send their output
        /// back. The console line and the BepInEx info log are each written only when available.
        /// </summary>
        private static void Write(Terminal.ConsoleEventArgs args, string message)
        {
            if (!NpcAdminProtocol.IsExecutingServerRequest)
            {
                NpcResidentLogbook.Record(message);
            }
            NpcAdminProtocol.CaptureResponse(message);
            if (args != null && args.Context != null)
            {
                args.Context.AddString(message);
            }
            if (RoleplayNPCPlugin.Log != null)
            {
                RoleplayNPCPlugin.Log.LogInfo(message);
            }
        }

        /// <summary>
        /// Invariant culture keeps "." as the decimal mark, so the commas stay unambiguous
        /// separators. For example, (12.34, 5, -7.06) prints as 12.3,5.0,-7.1.
        /// </summary>
        private static string FormatVector(Vector3 value)
        {
            return value.x.ToString("F1", CultureInfo.InvariantCulture) + "," +
                   value.y.ToString("F1", CultureInfo.InvariantCulture) + "," +
                   value.z.ToString("F1", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Sets a relationship between the targeted resident and the party named in argument 2. An
        /// optional "auto" or "fixed" at argument 3 shifts the name start to 4; without it the mode
        /// is Fixed. NpcRelationships.Set writes the outcome text that gets printed.
        /// </summary>
        private static void SetRelationship(Terminal.ConsoleEventArgs args)
        {
            NpcRelationKind kind;
            // Enum.TryParse also accepts numeric text, so IsDefined is what rejects a number with
            // no named relation kind, such as "99".
            if (args == null || args.Length < 3 || !Enum.TryParse(args[1], true, out kind) || !Enum.IsDefined(typeof(NpcRelationKind), kind))
            {
                Write(args, "Usage: rpnpc_relation <acquaintance|friend|rival|spouse> <n:NPC-ID|p:character-ID> [auto|fixed] [name]");
                return;
            }
            NpcRelationMode mode = NpcRelationMode.Fixed;
            int nameStart = 3;
            if (args.Length > 3 && (string.Equals(args[3], "auto", StringComparison.OrdinalIgnoreCase) || string.Equals(args[3], "fixed", StringComparison.OrdinalIgnoreCase)))
            {
                mode = string.Equals(args[3], "auto", StringComparison.OrdinalIgnoreCase) ? NpcRelationMode.Auto : NpcRelationMode.Fixed;
                nameStart = 4;
            }
            RoleplayNpc subject = RequireTarget(args, nameStart);
            if (subject == null)
            {
                return;
            }
            string result;
            NpcRelationships.Set(subject, args[2], kind, mode, out result);
            Write(args, result);
        }
    }
}
