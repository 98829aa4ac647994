/*
 * Shows a settler's pretend cooking on a cooking station through a lease string
 * "raw;cooked;slot;cookTicks;untilTicks" stored in the station's ZDO. Every client derives from
 * that lease a decorative raw item that switches to the cooked item at the cook tick and
 * disappears at the until tick. The server calls NpcCookingDisplay.Begin to pick a free slot and
 * recipe, polls Active, and calls End to cancel. NpcCookingDisplayProtocol writes the lease
 * directly when the server owns the station; otherwise it routes a request to the owner, which
 * validates it in Apply. A Harmony postfix on UpdateVisual calls Refresh to keep the model and
 * NpcCookingDisplayEffects in step with the ZDO, and a prefix on Update lets UpdateBakingLid drive
 * an oven lid while the meal is raw.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    // A settler may work a cooking fixture only while the station still reports
    // live heat. The lit fire itself is the simple visible cooking state.
    internal static class NpcCookingDisplay
    {
        /// <summary>
        /// ZDO key holding the current lease. An empty string means no display, and Begin and Apply
        /// treat a lease whose until tick has passed as free.
        /// </summary>
        internal const string State = "RPNPC_CookingDisplay";
        /// <summary>
        /// These private vanilla arrays are read by reflection. If a lookup fails the field is
        /// null, and callers that check it report no slots or skip the effect.
        /// </summary>
        private static readonly FieldInfo Slots = AccessTools.Field(typeof(CookingStation), "m_slots");
        private static readonly MethodInfo IsFireLitMethod = AccessTools.Method(typeof(CookingStation), "IsFireLit");
        private static readonly MethodInfo GetFuelMethod = AccessTools.Method(typeof(CookingStation), "GetFuel");
        /// <summary>
        /// Per-station render state on this client, keyed weakly, so an entry lives only as long as
        /// its CookingStation object and needs no explicit removal.
        /// </summary>
        private static readonly ConditionalWeakTable<CookingStation, Visual> Visuals =
            new ConditionalWeakTable<CookingStation, Visual>();
        /// <summary>
        /// Model is the spawned decoration, Name the item prefab it shows, and Slot its slot index,
        /// which is -1 before anything has been shown.
        /// </summary>
        private sealed class Visual { internal GameObject Model; internal string Name; internal int Slot = -1; }
        /// <summary>
        /// Network time in DateTime ticks, 10,000,000 to a second, as the cook-time conversion in
        /// Begin assumes. It falls back to 0 when no ZNet instance exists.
        /// </summary>
        private static long Now => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
        private static ZNetView View(CookingStation station) => station == null ? null : station.GetComponent<ZNetView>();

        // Fuelled ovens burn while they hold fuel; other stations while their fire is lit.
        internal static bool Burning(CookingStation station)
        {
            if (station == null) return false;
            // Stations that use no fuel are heated according to the private IsFireLit. If the
            // reflection lookup failed, the station counts as cold, so no display can start.
            if (!station.m_useFuel) return IsFireLitMethod != null && (bool)IsFireLitMethod.Invoke(station, null);
            // Fuelled stations count as burning while any fuel above zero remains.
            return GetFuelMethod != null && (float)GetFuelMethod.Invoke(station, null) > 0f;
        }

        // Fixtures without a cooking station are always workable.
        internal static bool CanWorkAt(Component fixture)
        {
            // The station is searched among children as well, so a fixture whose station sits on a
            // child object is still gated by heat.
            CookingStation station = fixture == null ? null : fixture.GetComponentInChildren<CookingStation>();
            return station == null || Burning(station);
        }

        // A short-lived ZDO lease is the shared reservation. The server may route
        // it over RPC, but the station owner sets it and ZDO synchronisation
        // keeps every client's display identical, including late joiners.
        internal static string Begin(CookingStation station, out float duration)
            => Begin(station, out duration, out _);

        // Item prefabs keep their display meshes under attach_cook or attach.
        // Only accept meshes without any MonoBehaviour.
        internal static Transform DisplayModel(Transform root)
        {
            if (root == null) return null;
            // attach_cook is preferred and attach is the fallback; an item with neither child
            // yields null.
            Transform model = root.Find("attach_cook") ?? root.Find("attach");
            // Any MonoBehaviour, inactive ones included through the true flag, disqualifies the
            // mesh, so the copy Refresh instantiates carries no item scripts.
            return model != null && model.GetComponentsInChildren<MonoBehaviour>(true).Length == 0
                ? model : null;
        }

        /// <summary>
        /// Runs on the server and returns the lease on success or null. reason holds the last
        /// failed check, or on success the recipe as "raw -&gt; cooked". duration is the cook time
        /// plus 2 seconds; for example, a 25 s cook gives 27.
        /// </summary>
        internal static string Begin(CookingStation station, out float duration, out string reason)
        {
            duration = 0f;
            reason = "station is unavailable or not owned";
            ZNetView view = View(station);
            // Only the server may start a display, and CanRequest also requires the station owner
            // to be the server or a connected peer.
            if (view == null || !view.IsValid() || ZNet.instance == null
                || !ZNet.instance.IsServer() || !NpcCookingDisplayProtocol.CanRequest(view)) return null;
            reason = station.m_useFuel ? "oven has no fuel" : "cooking station has no heat";
            if (!Burning(station)) return null;
            reason = "item catalog is unavailable";
            if (ObjectDB.instance == null) return null;
            ZDO zdo = view.GetZDO();
            // Splitting an empty string yields one element, so a station with no lease passes the
            // five-part check below.
            string[] current = zdo.GetString(State, "").Split(';');
            reason = "another cooking display is active";
            // A lease blocks new ones until its fifth field, the until tick, passes, including the
            // five seconds in which the cooked item is shown.
            if (current.Length == 5 && long.TryParse(current[4], out long currentUntil) && currentUntil > Now) return null;
            reason = "cooking slots are unavailable";
            Transform[] slots = Slots == null ? null : Slots.GetValue(station) as Transform[];
            if (slots == null) return null;
            int slot = -1;
            for (int i = 0; i < slots.Length; i++)
            {
                // Picks the first slot whose transform exists and whose ZDO "slotN" key is empty.
                // A non-empty key means that slot holds player food.
                if (slots[i] != null && zdo.GetString("slot" + i, "") == "") { slot = i; break; }
            }
            reason = "all cooking slots contain player food";
            if (slot < 0) return null;
            List<CookingStation.ItemConversion> conversions = new List<CookingStation.ItemConversion>();
            foreach (CookingStation.ItemConversion c in station.m_conversion)
            {
                // Recipes with a cook time outside (0, 120] seconds are skipped, which keeps the
                // cook tick inside the 120-second window that Apply accepts.
                if (c.m_from == null || c.m_to == null || c.m_cookTime <= 0f || c.m_cookTime > 120f) continue;
                string raw = c.m_from.gameObject.name, cooked = c.m_to.gameObject.name;
                // Fuelled ovens only show the two listed baked results, and other stations only
                // the three listed raw meats, matched by prefab name.
                bool suitable = station.m_useFuel
                    ? cooked == "Bread" || cooked == "LoxPie"
                    : raw == "RawMeat" || raw == "DeerMeat" || raw == "NeckTail";
                if (!suitable) continue;
                Transform fromModel = DisplayModel(c.m_from.transform), toModel = DisplayModel(c.m_to.transform);
                // Both items need a script-free display mesh, because Refresh shows the raw one
                // and then the cooked one.
                if (fromModel != null && toModel != null) conversions.Add(c);
            }
            reason = "no supported recipe with safe display meshes";
            if (conversions.Count == 0) return null;
            // The integer overload of Random.Range excludes its upper bound, so every index in the
            // list can be picked.
            CookingStation.ItemConversion chosen = conversions[UnityEngine.Random.Range(0, conversions.Count)];
            duration = chosen.m_cookTime + 2f;
            // Example: at Now = T with a 25 s cook time, cook = T + 250,000,000 and until = cook +
            // 50,000,000. The raw item then shows for 25 s and the cooked one for 5 s.
            long cook = Now + (long)(chosen.m_cookTime * 10000000f);
            string lease = chosen.m_from.gameObject.name + ";" + chosen.m_to.gameObject.name + ";" +
                           slot + ";" + cook + ";" + (cook + 50000000L);
            // When the server is not the owner this only sends a request. Success then means
            // "sent", and Active reports the lease through Waiting until the owner's ZDO update
            // arrives.
            if (!NpcCookingDisplayProtocol.Begin(station, lease))
            {
                reason = "cooking display owner is unavailable";
                return null;
            }
            reason = chosen.m_from.gameObject.name + " -> " + chosen.m_to.gameObject.name;
            return lease;
        }

        /// <summary>
        /// Polled while the settler works. It is true while the ZDO holds this lease, the until
        /// tick has not passed and the slot has no player food. Before the ZDO holds the lease, it
        /// is true only while the routed request is still pending.
        /// </summary>
        internal static bool Active(CookingStation station, string lease)
        {
            ZNetView view = View(station);
            if (view == null || !view.IsValid()) return false;
            // A mismatch can mean the request is pending, was rejected, or the lease was replaced
            // or cleared. Only the pending case keeps the display alive.
            if (view.GetZDO().GetString(State, "") != lease) return NpcCookingDisplayProtocol.Waiting(view, lease);
            string[] parts = lease.Split(';');
            return parts.Length == 5 && int.TryParse(parts[2], out int slot)
                && long.TryParse(parts[4], out long until) && Now < until
                && view.GetZDO().GetString("slot" + slot, "") == "";
        }

        /// <summary>
        /// Cancellation clears the ZDO only when it still holds exactly this lease, so ending a
        /// stale lease cannot remove a newer one.
        /// </summary>
        internal static void End(CookingStation station, string lease) => NpcCookingDisplayProtocol.End(station, lease);

        // While a leased meal is still raw, drive the oven lid with the vanilla
        // dynamics and tell the caller to skip the vanilla update.
        internal static bool UpdateBakingLid(CookingStation station, Dynamics.FloatDynamics dynamics)
        {
            // Applies only to fuelled ovens set up to move an object while cooking, and never to
            // placement ghosts.
            if (station == null || !station.m_useFuel || !station.m_moveObjectWhileCooking
                || dynamics == null || station.m_objectToMove == null
                || station.m_notCookingPosition == null || station.m_cookingPosition == null
                || Player.IsPlacementGhost(station.gameObject)) return false;
            ZNetView view = View(station);
            if (view == null || !view.IsValid() || ZNet.instance == null || !Burning(station)) return false;
            // The lid moves only on a client that has already spawned the raw model through
            // Refresh.
            if (!Visuals.TryGetValue(station, out Visual visual) || visual.Model == null) return false;
            string[] parts = view.GetZDO().GetString(State, "").Split(';');
            // The lid is driven only while the meal is raw: before the cook tick, with the shown
            // model matching the lease's raw name and slot, and with the slot free. Otherwise the
            // vanilla Update runs again.
            if (parts.Length != 5 || !int.TryParse(parts[2], out int slot)
                || !long.TryParse(parts[3], out long cook) || !long.TryParse(parts[4], out long until)
                || Now >= cook || Now >= until || slot != visual.Slot || visual.Name != parts[0]
                || view.GetZDO().GetString("slot" + slot, "") != "") return false;
            // A target of 1 moves the lid toward the cooking position; LerpUnclamped keeps any
            // overshoot the dynamics produce.
            float value = dynamics.Update(Time.deltaTime, 1f, float.NegativeInfinity, false);
            station.m_objectToMove.localPosition = Vector3.LerpUnclamped(
                station.m_notCookingPosition.localPosition, station.m_cookingPosition.localPosition, value);
            // Returning true makes NpcBakingLidPatch skip the whole vanilla Update for this frame.
            return true;
        }

        // Keep only the decorative food consistent on every client.
        internal static void Refresh(CookingStation station, bool fireLit)
        {
            // Runs after every vanilla UpdateVisual and after Apply on every client. It works only
            // from the ZDO and network time, so all clients reach the same model.
            ZNetView view = View(station);
            string lease = view == null || !view.IsValid() ? "" : view.GetZDO().GetString(State, "");
            if (!Visuals.TryGetValue(station, out Visual visual))
            {
                // No entry is created until a lease appears, so stations a settler never used
                // carry no state.
                if (lease.Length == 0) return;
                visual = Visuals.GetValue(station, _ => new Visual());
            }
            // Nothing is shown and there is nothing to show, so there is nothing to tear down.
            if (lease.Length == 0 && visual.Model == null) return;
            // For ovens with a lease, the fire flag vanilla passed is replaced by the fuel check
            // that Begin and Apply use.
            if (lease.Length != 0 && station.m_useFuel) fireLit = Burning(station);
            string name = null;
            int slot = -1;
            Transform[] liveSlots = null;
            if (fireLit && view != null && view.IsValid() && ZNet.instance != null)
            {
                ZDO zdo = view.GetZDO();
                string[] parts = lease.Split(';');
                // name becomes the raw item before the cook tick and the cooked item until the
                // until tick. After that, or without heat, or with player food in the slot, name
                // stays null and the model is removed below.
                if (parts.Length == 5 && int.TryParse(parts[2], out slot)
                    && long.TryParse(parts[3], out long cook) && long.TryParse(parts[4], out long until)
                    && Now < until
                    && zdo.GetString("slot" + slot, "") == "")
                {
                    liveSlots = Slots.GetValue(station) as Transform[];
                    if (liveSlots != null && slot >= 0 && slot < liveSlots.Length && liveSlots[slot] != null)
                        name = Now < cook ? parts[0] : parts[1];
                }
            }
            // Turns off the effects at the old slot when the display moves or ends. A Slot of -1
            // does nothing, because Set ignores negative slots.
            if (visual.Slot != slot || name == null) NpcCookingDisplayEffects.Set(station, visual.Slot, false, false);
            if (name != null)
            {
                string[] parts = lease.Split(';');
                // The done effect is enabled only once the cooked item is the one shown.
                NpcCookingDisplayEffects.Set(station, slot, true, parts.Length == 5 && name == parts[1]);
            }
            // If nothing changed, the model is kept. A missing model while a name is set falls
            // through and retries the spawn.
            if (visual.Name == name && visual.Slot == slot && (name == null || visual.Model != null)) return;
            if (visual.Model != null) UnityEngine.Object.Destroy(visual.Model);
            // State is recorded before spawning, so a failed spawn still updates name and slot and
            // a later refresh can retry.
            visual.Model = null; visual.Name = name; visual.Slot = slot;
            if (name == null || ObjectDB.instance == null) return;
            // liveSlots was filled whenever name is non-null, so indexing it below follows from
            // that branch.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            Transform source = prefab == null ? null : DisplayModel(prefab.transform);
            if (source == null) return;
            // Parented to the station and placed at the slot's world position and rotation.
            visual.Model = UnityEngine.Object.Instantiate(source.gameObject,
                liveSlots[slot].position, liveSlots[slot].rotation, station.transform);
            // Decorations neither collide nor simulate physics.
            foreach (Collider collider in visual.Model.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            foreach (Rigidbody body in visual.Model.GetComponentsInChildren<Rigidbody>(true))
            {
                body.isKinematic = true;
                body.useGravity = false;
            }
            visual.Model.SetActive(true);
        }
    }

    /// <summary>
    /// __0 is the first argument of the vanilla method and is passed on as the fire-lit flag.
    /// </summary>
    [HarmonyPatch(typeof(CookingStation), "UpdateVisual")]
    internal static class NpcCookingDisplayPatch
    {
        private static void Postfix(CookingStation __instance, bool __0) => NpcCookingDisplay.Refresh(__instance, __0);
    }

    // The vanilla update is skipped while a settler's display drives the lid.
    [HarmonyPatch(typeof(CookingStation), "Update")]
    internal static class NpcBakingLidPatch
    {
        /// <summary>
        /// A Harmony prefix returning false skips the original. ___m_moveObjectDynamics is
        /// Harmony's injection of that private field.
        /// </summary>
        private static bool Prefix(CookingStation __instance, Dynamics.FloatDynamics ___m_moveObjectDynamics)
            => !NpcCookingDisplay.UpdateBakingLid(__instance, ___m_moveObjectDynamics);
    }

    // Only the settler's timed lease controls a slot's smoke, done effect and sound.
    internal static class NpcCookingDisplayEffects
    {
        /// <summary>
        /// Per-slot arrays indexed by slot number; a slot beyond an array's length is skipped.
        /// </summary>
        private static readonly FieldInfo Smoke = AccessTools.Field(typeof(CookingStation), "m_ps");
        private static readonly FieldInfo Done = AccessTools.Field(typeof(CookingStation), "m_donePS");
        private static readonly FieldInfo Sound = AccessTools.Field(typeof(CookingStation), "m_as");

        /// <summary>
        /// active enables the slot's smoke and unmutes its sound, and ready additionally enables
        /// the done effect. Negative slots are ignored.
        /// </summary>
        internal static void Set(CookingStation station, int slot, bool active, bool ready)
        {
            if (station == null || slot < 0) return;
            ZNetView view = station.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()
                || view.GetZDO().GetString("slot" + slot, "") != "") return;
            // Each slot can cook independently, so its leased meal controls
            // only its own effects; slots holding player food are left alone.
            Emit(Smoke, station, slot, active);
            Emit(Done, station, slot, active && ready);
            AudioSource[] sounds = Sound == null ? null : Sound.GetValue(station) as AudioSource[];
            // When inactive, the sound is muted rather than stopped.
            if (sounds != null && slot < sounds.Length && sounds[slot] != null) sounds[slot].mute = !active;
        }
        private static void Emit(FieldInfo field, CookingStation station, int slot, bool enabled)
        {
            ParticleSystem[] systems = field == null ? null : field.GetValue(station) as ParticleSystem[];
            if (systems == null || slot >= systems.Length || systems[slot] == null) return;
            // EmissionModule is a struct wrapper, but setting enabled on it changes the particle
            // system itself.
            ParticleSystem.EmissionModule emission = systems[slot].emission;
            emission.enabled = enabled;
        }
    }

    // Non-owners request display begin/cancel through the station owner and
    // learn the outcome from this routed owner's ZDO synchronisation.
    internal static class NpcCookingDisplayProtocol
    {
        private const string RequestRpc = "RPNPC_CookingDisplayRequest";
        private const string ReplyRpc = "RPNPC_CookingDisplayReply";
        private static readonly FieldInfo Slots = AccessTools.Field(typeof(CookingStation), "m_slots");
        /// <summary>
        /// The ZRoutedRpc instance the handlers are registered on. A different instance causes
        /// re-registration and clears all pending state.
        /// </summary>
        private static ZRoutedRpc _registered;
        private static float _nextPrune;
        /// <summary>
        /// Lease is the one sent, Owner the station owner at send time, and Until the expiry five
        /// seconds after sending. Rejected is set from the owner's reply.
        /// </summary>
        private sealed class Pending { internal string Lease; internal long Owner; internal float Until; internal bool Rejected; }
        /// <summary>
        /// Keyed by station ZDO, so each station has at most one pending request.
        /// </summary>
        private static readonly Dictionary<ZDOID, Pending> Requests = new Dictionary<ZDOID, Pending>();
        // Bounded negative cache for out-of-order begin/cancel requests. ZDOIDs
        // can legitimately be reused, so never record one cancellation forever.
        private static readonly Dictionary<string, float> Cancelled = new Dictionary<string, float>();

        /// <summary>
        /// Called at the start of Begin and End. It registers lazily and prunes expired entries at
        /// most once every five seconds.
        /// </summary>
        internal static void Register()
        {
            if (ZRoutedRpc.instance == null) return;
            if (_registered != ZRoutedRpc.instance)
            {
                // Entries from the previous RPC instance refer to a stale session, so they are
                // dropped.
                Requests.Clear(); Cancelled.Clear(); _nextPrune = 0f;
                _registered = ZRoutedRpc.instance;
                _registered.Register<ZPackage>(RequestRpc, Receive);
                _registered.Register<ZPackage>(ReplyRpc, Reply);
            }
            if (Time.time < _nextPrune) return;
            _nextPrune = Time.time + 5f;
            List<ZDOID> expired = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, Pending> item in Requests)
                if (Time.time >= item.Value.Until) expired.Add(item.Key);
            foreach (ZDOID id in expired) Requests.Remove(id);
            List<string> dead = new List<string>();
            foreach (KeyValuePair<string, float> item in Cancelled)
                if (Time.time >= item.Value) dead.Add(item.Key);
            foreach (string id in dead) Cancelled.Remove(id);
        }

        /// <summary>
        /// Only the server may request. It must be the owner itself, or the owner ID must be
        /// non-zero and known to ZNet as a peer.
        /// </summary>
        internal static bool CanRequest(ZNetView view) => view != null && view.IsValid() && ZNet.instance != null
            && ZNet.instance.IsServer() && (view.IsOwner() || (ZRoutedRpc.instance != null
            && view.GetZDO().GetOwner() != 0L && ZNet.instance.GetPeer(view.GetZDO().GetOwner()) != null));

        internal static bool Begin(CookingStation station, string lease)
        {
            Register();
            ZNetView view = station == null ? null : station.GetComponent<ZNetView>();
            if (!CanRequest(view)) return false;
            // A second begin for the same station is refused while a request is unexpired, even
            // after the owner answered that request with success.
            if (Requests.TryGetValue(view.GetZDO().m_uid, out Pending pending) && Time.time < pending.Until) return false;
            if (view.IsOwner()) return Apply(station, lease, true);
            // At most 64 requests are outstanding at once.
            if (Requests.Count >= 64) return false;
            Requests[view.GetZDO().m_uid] = new Pending
                { Lease = lease, Owner = view.GetZDO().GetOwner(), Until = Time.time + 5f };
            // Returns true before the owner has decided; Waiting and Reply report the outcome.
            Send(view, lease, true);
            return true;
        }
        /// <summary>
        /// A request counts as waiting only while its lease matches, it is not rejected, it is
        /// under five seconds old and the station owner is unchanged. A change of owner ends the
        /// wait.
        /// </summary>
        internal static bool Waiting(ZNetView view, string lease) => Requests.TryGetValue(view.GetZDO().m_uid, out Pending pending)
            && pending.Lease == lease && !pending.Rejected && Time.time < pending.Until
            && pending.Owner == view.GetZDO().GetOwner();

        internal static void End(CookingStation station, string lease)
        {
            Register();
            ZNetView view = station == null ? null : station.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Dropping the pending entry lets Begin send a new request at once.
            if (Requests.TryGetValue(view.GetZDO().m_uid, out Pending pending) && pending.Lease == lease)
                Requests.Remove(view.GetZDO().m_uid);
            if (view.IsOwner()) { Apply(station, lease, false); return; }
            // A cancel is sent even while the begin may still be in flight; Apply's cancellation
            // cache then rejects that begin if it arrives later.
            if (CanRequest(view)) Send(view, lease, false);
        }

        /// <summary>
        /// Payload order is ZDOID, lease, begin flag; Receive reads them back in that order.
        /// </summary>
        private static void Send(ZNetView view, string lease, bool begin)
        {
            ZPackage payload = new ZPackage();
            payload.Write(view.GetZDO().m_uid);
            payload.Write(lease);
            payload.Write(begin);
            _registered.InvokeRoutedRPC(view.GetZDO().GetOwner(), RequestRpc, payload);
        }

        private static void Receive(long sender, ZPackage package)
        {
            // Requests are processed only when NpcWardrobeRpc.IsServerSender accepts the sender
            // and the payload is at most 1024 bytes.
            if (!NpcWardrobeRpc.IsServerSender(sender) || package == null || package.Size() > 1024) return;
            try
            {
                ZDOID id = package.ReadZDOID();
                string lease = package.ReadString();
                bool begin = package.ReadBool();
                GameObject instance = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(id);
                CookingStation station = instance == null ? null : instance.GetComponent<CookingStation>();
                bool ok = station != null && Apply(station, lease, begin);
                // Only begins get a reply, because Waiting needs to learn about rejection; cancels
                // are one-way.
                if (!begin) return;
                ZPackage payload = new ZPackage();
                payload.Write(id);
                payload.Write(lease);
                payload.Write(ok);
                _registered.InvokeRoutedRPC(sender, ReplyRpc, payload);
            }
            catch (Exception ex) { RoleplayNPCPlugin.DebugLog("[Cooking] Invalid display request: " + ex.GetType().Name); }
        }

        private static void Reply(long sender, ZPackage package)
        {
            // Only the server handles replies. Matching on owner and lease ignores replies from a
            // previous owner or for another lease.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null || package.Size() > 1024) return;
            try
            {
                ZDOID id = package.ReadZDOID();
                string lease = package.ReadString();
                bool ok = package.ReadBool();
                if (Requests.TryGetValue(id, out Pending pending) && pending.Owner == sender && pending.Lease == lease)
                    pending.Rejected = !ok;
            }
            catch (Exception ex) { RoleplayNPCPlugin.DebugLog("[Cooking] Invalid display reply: " + ex.GetType().Name); }
        }

        // Must run on the owner. Cancellation remembers its lease briefly, so
        // an early begin delivery cannot overwrite it.
        internal static bool Apply(CookingStation station, string lease, bool begin)
        {
            // Returns true for an accepted begin or any well-formed cancel. A lease over 512
            // characters or without five valid parts is refused.
            ZNetView view = station == null ? null : station.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null
                || string.IsNullOrEmpty(lease) || lease.Length > 512) return false;
            string[] parts = lease.Split(';');
            long time = ZNet.instance.GetTime().Ticks;
            if (parts.Length != 5 || !int.TryParse(parts[2], out int slot)
                || !long.TryParse(parts[3], out long cook) || !long.TryParse(parts[4], out long until)
                || slot < 0) return false;
            ZDO zdo = view.GetZDO();
            // The cache key ties the lease to this station's ID, so equal lease strings on
            // different stations stay separate.
            string key = zdo.m_uid.ToString() + ":" + lease;
            if (!begin)
            {
                // A cancel is remembered for 130 s, longer than the 125 s a lease can live (cook
                // at most 120 s ahead plus 5 s). New keys stop once 512 entries exist, but an
                // existing key is still refreshed.
                if (Cancelled.Count < 512 || Cancelled.ContainsKey(key)) Cancelled[key] = Time.time + 130f;
                if (zdo.GetString(NpcCookingDisplay.State, "") == lease)
                {
                    zdo.Set(NpcCookingDisplay.State, "");
                    NpcCookingDisplay.Refresh(station, false);
                }
                return true;
            }
            // A begin is refused if it was cancelled or the cache is full, if its cook tick is not
            // in the future or is over 120 s ahead, if until is not exactly 5 s after cook, if the
            // station is cold, or if NpcFuelSupply.IsProtected returns true.
            if (Cancelled.ContainsKey(key) || Cancelled.Count >= 512 || cook <= time || cook - time > 1200000000L
                || until - cook != 50000000L || !NpcCookingDisplay.Burning(station)
                || NpcFuelSupply.IsProtected(station.transform.position)) return false;
            Transform[] slots = Slots == null ? null : Slots.GetValue(station) as Transform[];
            if (slots == null || slot >= slots.Length || slots[slot] == null || zdo.GetString("slot" + slot, "") != "") return false;
            bool supported = false;
            // The named pair must be one of this station's recipes with display meshes. This is
            // the same mesh check Begin uses, without its name and cook-time filters.
            foreach (CookingStation.ItemConversion c in station.m_conversion)
                if (c.m_from != null && c.m_to != null && c.m_from.gameObject.name == parts[0]
                    && c.m_to.gameObject.name == parts[1]
                    && NpcCookingDisplay.DisplayModel(c.m_from.transform) != null
                    && NpcCookingDisplay.DisplayModel(c.m_to.transform) != null)
                    supported = true;
            if (!supported) return false;
            string current = zdo.GetString(NpcCookingDisplay.State, "");
            string[] currentParts = current.Split(';');
            // Another unexpired lease wins. Resending the identical lease is accepted and rewrites
            // it.
            if (current != lease && currentParts.Length == 5 && long.TryParse(currentParts[4], out long currentUntil) && currentUntil > time) return false;
            zdo.Set(NpcCookingDisplay.State, lease);
            // The owner refreshes at once; other clients follow through ZDO synchronisation and
            // their UpdateVisual postfix.
            NpcCookingDisplay.Refresh(station, true);
            return true;
        }
    }
}
