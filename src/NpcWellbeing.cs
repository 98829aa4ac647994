/*
 * Tracks each NPC's daily wellbeing and keeps the shared rules for its work activities. Tick
 * samples surroundings about every ten seconds and Record stamps meal, work or conversation days.
 * Both keep their state as JSON on the NPC's networked object and write it back only under
 * authority. Assess turns those day stamps into points that fade after one day, then blends in
 * spouse happiness. NpcWorkActivity reserves its fixtures through NpcWorkReservations, visits an
 * optional source before its target, and calls its host at each step, releasing the reservation
 * however it ends.
 */
using System; using System.Runtime.CompilerServices; using Newtonsoft.Json; using UnityEngine;
namespace RoleplayNPCs {
    internal static class NpcWellbeing {
        /// <summary>
        /// Hash of a fixed string, used as the ZDO field that Read, Save and Tick all share for the
        /// JSON state.
        /// </summary>
        private static readonly int Key = "RPNPC_Wellbeing".GetStableHashCode();
        /// <summary>
        /// Per-NPC sample timers held weakly, so an entry disappears with its NPC; they are never
        /// stored, so a reloaded NPC starts a fresh stagger.
        /// </summary>
        private static readonly ConditionalWeakTable<RoleplayNpc, Clock> Clocks = new ConditionalWeakTable<RoleplayNpc, Clock>();
        /// <summary>
        /// Next is when the next sample runs, with 0 meaning not yet set up; Last is the previous
        /// sample time; Nearby is a reused overlap buffer capped at 48 hits.
        /// </summary>
        private sealed class Clock { internal float Next, Last; internal readonly Collider[] Nearby = new Collider[48]; }
        /// <summary>
        /// An NPC without a valid view, or with no stored data, gets a fresh default state.
        /// Oversized, unparsable or out-of-range data returns null, which Record and Tick treat as
        /// "leave alone", so bad data is never overwritten.
        /// </summary>
        internal static NpcWellbeingState Read(RoleplayNpc npc) {
            if (npc == null || npc.View == null || !npc.View.IsValid()) return new NpcWellbeingState();
            string json = npc.View.GetZDO().GetString(Key, "");
            if (json.Length == 0) return new NpcWellbeingState();
            try {
                if (json.Length > 2048) return null;
                // Accepted only at version 1 with each counter inside the cap Tick applies: warmth
                // 0..60, social 0..120, rain 0..30.
                var s = NpcStateJson.Read<NpcWellbeingState>(json, "observedDay"); return s != null && s.version == 1 && s.warmthSeconds >= 0 && s.warmthSeconds <= 60 && s.socialSeconds >= 0 && s.socialSeconds <= 120 && s.rainSeconds >= 0 && s.rainSeconds <= 30 ? s : null;
            } catch (Exception) { return null; }
        }
        /// <summary>
        /// A peer without authority silently drops the write.
        /// </summary>
        private static void Save(RoleplayNpc npc, NpcWellbeingState s) { if (NpcRelationships.Authority(npc)) npc.View.GetZDO().Set(Key, NpcStateJson.Write(s)); }
        /// <summary>
        /// Stamps today's day for the event; any reason other than Meal or Work counts as
        /// conversation. A stamp never moves back or repeats within a day, so a second call on the
        /// same day saves nothing.
        /// </summary>
        internal static void Record(RoleplayNpc npc, NpcWellbeingEvent reason) {
            if (!NpcRelationships.Authority(npc) || NpcRelationships.Day < 0) return;
            var s = Read(npc); if (s == null) return;
            int d = NpcRelationships.Day;
            // Example: with meal stamped 5, a call on day 5 returns without saving, while a call
            // on day 6 sets 6 and saves.
            if (reason == NpcWellbeingEvent.Meal) { if (d <= s.meal) return; s.meal = d; }
            else if (reason == NpcWellbeingEvent.Work) { if (d <= s.work) return; s.work = d; }
            else { if (d <= s.conversation) return; s.conversation = d; }
            Save(npc, s);
        }
        /// <summary>
        /// Averages happiness across Spouse entries after advancing each to the current day, or
        /// returns -1 when there are none. Integer division truncates, so 70 and 45 give 57.
        /// </summary>
        internal static int SpouseHappiness(RoleplayNpc npc) {
            var rel = NpcRelationships.Read(npc); int total = 0, count = 0;
            if (rel != null) foreach (var entry in rel.entries) if (entry.kind == NpcRelationKind.Spouse) {
                NpcRelationshipPolicy.Advance(entry, NpcRelationships.Day); total += entry.happiness; count++;
            }
            return count == 0 ? -1 : total / count;
        }
        internal static int Score(RoleplayNpc npc) { return Assess(npc).Score; }
        /// <summary>
        /// Read may return null, which the policy reports as unknown rather than as a low score.
        /// </summary>
        internal static NpcWellbeingAssessment Assess(RoleplayNpc npc) { return NpcWellbeingPolicy.Assess(Read(npc), NpcRelationships.Day, SpouseHappiness(npc)); }
        internal static void Tick(RoleplayNpc npc) {
            if (!NpcRelationships.Authority(npc) || NpcRelationships.Day < 0) return;
            var clock = Clocks.GetOrCreateValue(npc);
            // The first call only sets up the timer: 1 plus the id hash modulo 9 delays the first
            // sample by 1 to 9 seconds, spreading NPCs across frames.
            if (clock.Next == 0f) { clock.Last = Time.time; clock.Next = Time.time + 1f + NpcRelationshipPolicy.Hash(npc.UniqueId) % 9u; return; }
            if (Time.time < clock.Next) return;
            // Credited seconds are floored and clamped to 0..10, so a 37-second hitch still counts
            // as 10. Later samples run every 10 seconds.
            int elapsed = Mathf.Clamp(Mathf.FloorToInt(Time.time - clock.Last), 0, 10); clock.Last = Time.time; clock.Next = Time.time + 10f;
            // A stored day ahead of the current day means the clock went back; the sample is
            // skipped so that data is not reset.
            var s = Read(npc); if (s == null || NpcRelationships.Day < s.observedDay) return;
            // Snapshot of the serialized state, compared at the end so the ZDO is written only
            // when something changed.
            string old = NpcStateJson.Write(s); int d = NpcRelationships.Day;
            // On a new day the per-day counters reset, but the day stamps stay, so yesterday's
            // events still earn half points.
            if (s.observedDay != d) { s.observedDay = d; s.warmthSeconds = s.socialSeconds = s.rainSeconds = 0; }
            // 120 seconds inside the social area during social time, about twelve samples, stamps
            // social for today.
            if (NpcSocialSchedule.IsSocialTime(npc) && NpcSocialSchedule.Contains(npc, npc.transform.position)) {
                s.socialSeconds = Math.Min(120, s.socialSeconds + elapsed); if (s.socialSeconds >= 120) s.social = d;
            }
            // Roof is stamped only while the NPC is within 12 units of a covered home.
            if (Vector3.Distance(npc.transform.position, npc.HomePosition) <= 12f && NpcShelter.Covered(npc.HomePosition)) s.roof = d;
            // Once fire is stamped today the overlap query is skipped.
            if (s.fire != d) {
                int count = Physics.OverlapSphereNonAlloc(npc.transform.position, 4f, clock.Nearby);
                for (int index = 0; index < count; index++) {
                    // The slot is cleared right after reading so the shared buffer holds no stale
                    // colliders.
                    Collider hit = clock.Nearby[index]; clock.Nearby[index] = null;
                    var fire = hit == null ? null : hit.GetComponentInParent<Fireplace>();
                    // The overlap can hit a child collider whose fireplace lies further away, so
                    // the fireplace's own position is checked against 4 units.
                    if (fire == null || !fire.IsBurning() || Vector3.Distance(fire.transform.position, npc.transform.position) > 4f) continue;
                    // A fire hidden behind pieces, static geometry or terrain, tested one unit
                    // above both points, earns no warmth.
                    if (Physics.Linecast(npc.transform.position + Vector3.up, fire.transform.position + Vector3.up, LayerMask.GetMask("piece", "static_solid", "terrain"))) continue;
                    // Only the first qualifying fire adds time, so several fires don't stack; 60
                    // seconds stamps fire.
                    s.warmthSeconds = Math.Min(60, s.warmthSeconds + elapsed); if (s.warmthSeconds >= 60) s.fire = d; break;
                }
            }
            var player = Player.m_localPlayer;
            // Rain time is counted only while a local player is outdoors within 32 units and 8
            // units of height, because the environment is read locally. Without a local player,
            // rain never accrues.
            if (player != null && !player.InInterior() && Vector3.Distance(player.transform.position, npc.transform.position) <= 32f && Mathf.Abs(player.transform.position.y - npc.transform.position.y) <= 8f && EnvMan.instance != null) {
                var env = EnvMan.instance.GetCurrentEnvironment();
                // Snow buildup excludes the weather; 30 uncovered seconds stamp rain.
                if (env != null && env.m_isWet && env.m_snowBuildup <= 0f && !NpcShelter.Covered(npc.transform.position)) {
                    s.rainSeconds = Math.Min(30, s.rainSeconds + elapsed); if (s.rainSeconds >= 30) s.rain = d;
                }
            }
            if (old != NpcStateJson.Write(s)) Save(npc, s);
        }
    }
    /// <summary>
    /// Day stamps default to -1, meaning never; the counters belong to observedDay; Read rejects
    /// any version but 1.
    /// </summary>
    [Serializable] internal sealed class NpcWellbeingState { public int meal = -1, conversation = -1, work = -1, social = -1, fire = -1, rain = -1, roof = -1, warmthSeconds, socialSeconds, rainSeconds, observedDay = -1, version = 1; }
    internal sealed class NpcWellbeingAssessment {
        /// <summary>
        /// Subdued needs a known state with a score below 45.
        /// </summary>
        internal readonly int Score; internal readonly bool Known; internal readonly int Meal, Conversation, Work, Social, Fire, Roof, Rain; internal readonly string Concern; internal bool Subdued { get { return Known && Score < 45; } }
        internal NpcWellbeingAssessment(int score, bool known, int meal, int conversation, int work, int social, int fire, int roof, int rain, string concern) {
            Score = score; Known = known; Meal = meal; Conversation = conversation; Work = work; Social = social; Fire = fire; Roof = roof; Rain = rain; Concern = concern;
        }
    }
    internal static class NpcWellbeingPolicy {
        /// <summary>
        /// Full points on the event day, integer half the next day, and zero otherwise, including
        /// for -1 or future stamps. Example: 5 points a day later give 2.
        /// </summary>
        internal static int Recent(int eventDay, int day, int points) { return eventDay >= 0 && eventDay <= day ? day == eventDay ? points : day == eventDay + 1 ? points / 2 : 0 : 0; }
        internal static int Score(NpcWellbeingState s, int day, int spouseHappiness) { return Assess(s, day, spouseHappiness).Score; }
        internal static NpcWellbeingAssessment Assess(NpcWellbeingState s, int day, int spouseHappiness) {
            // A null state or negative day yields known false; the default stamps then score 0
            // points each, leaving a base of 50.
            bool known = s != null && day >= 0; s = s ?? new NpcWellbeingState();
            int meal = Recent(s.meal, day, 10), conversation = Recent(s.conversation, day, 5), work = Recent(s.work, day, 8), social = Recent(s.social, day, 8), fire = Recent(s.fire, day, 5), roof = Recent(s.roof, day, 7), rain = Recent(s.rain, day, 12);
            // Base 50 plus at most 43 positive points (10+5+8+8+5+7), minus 12 for rain, clamped
            // to 0..100.
            int wellbeing = Math.Max(0, Math.Min(100, 50 + meal + conversation + work + social + fire + roof - rain));
            // Spouse happiness is clamped to 0..100 and weighed equally; wellbeing 80 with a
            // spouse at 30 gives 55.
            int total = spouseHappiness < 0 ? wellbeing : (wellbeing + Math.Max(0, Math.Min(100, spouseHappiness))) / 2;
            // Priority order: unknown, spouse below 40, rain today or yesterday, content at 75 or
            // more, then the first missing need among meal, fire, social or conversation, work,
            // roof. Half points count as present, so yesterday's meal does not raise "meal".
            string concern = !known ? "unknown" : spouseHappiness >= 0 && spouseHappiness < 40 ? "spouse" : rain > 0 ? "rain" : total >= 75 ? "content" : meal == 0 ? "meal" : fire == 0 ? "fire" : social == 0 || conversation == 0 ? "social" : work == 0 ? "work" : roof == 0 ? "roof" : "content";
            return new NpcWellbeingAssessment(total, known, meal, conversation, work, social, fire, roof, rain, concern);
        }
    }
    internal static class NpcWorkActivityPolicy {
        /// <summary>
        /// Exact, case-sensitive prefab names.
        /// </summary>
        internal static bool IsMetal(string prefab) { return prefab == "Copper" || prefab == "Tin" || prefab == "Bronze" || prefab == "Iron" || prefab == "Silver" || prefab == "BlackMetal" || prefab == "FlametalNew"; }
        internal static bool IsSafeOre(string prefab) { return prefab == "CopperOre" || prefab == "TinOre" || prefab == "CopperScrap" || prefab == "IronScrap" || prefab == "SilverOre" || prefab == "BlackMetalScrap" || prefab == "FlametalOreNew"; }
        /// <summary>
        /// Tavernkeepers also match oven and cooking-station prefixes; Traders match only the
        /// workbench; every other profession matches nothing.
        /// </summary>
        internal static bool MatchesFixture(NpcProfession profession, string prefab) { if (string.IsNullOrEmpty(prefab)) return false; return profession == NpcProfession.Tavernkeeper ? prefab == "piece_cauldron" || prefab == "piece_fermenter" || prefab == "piece_meadcauldron" || prefab.StartsWith("piece_oven") || prefab.StartsWith("piece_cookingstation") || prefab.StartsWith("cookingstation") : profession == NpcProfession.Blacksmith ? prefab == "forge" || prefab == "blackforge" || prefab == "piece_workbench" || prefab == "piece_artisanstation" || prefab == "smelter" || prefab == "blastfurnace" || prefab == "charcoal_kiln" : profession == NpcProfession.Trader && prefab == "piece_workbench"; }
    }
    internal static class NpcWorkReservations {
        /// <summary>
        /// Maps each reserved component to the activity holding it. Targets and sources share one
        /// map, so a component can't serve two activities in either role.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Component, NpcWorkActivity> Active = new System.Collections.Generic.Dictionary<Component, NpcWorkActivity>();
        /// <summary>
        /// Stale entries are purged first: a destroyed key, a missing worker or a passed expiry. A
        /// target or source already held refuses the request, and a source equal to the target is
        /// keyed once.
        /// </summary>
        internal static bool Reserve(NpcWorkActivity activity) { var stale = new System.Collections.Generic.List<Component>(); foreach (var pair in Active) if (pair.Key == null || pair.Value.Worker == null || Time.time > pair.Value.Expires) stale.Add(pair.Key); foreach (var key in stale) Active.Remove(key); if (activity.Target == null || Active.ContainsKey(activity.Target) || activity.Source != null && Active.ContainsKey(activity.Source)) return false; Active.Add(activity.Target, activity); if (activity.Source != null && activity.Source != activity.Target) Active.Add(activity.Source, activity); return true; }
        /// <summary>
        /// Requires an unexpired activity whose keys still map to this same instance. A Source
        /// never assigned skips the source check, while an assigned but destroyed one fails it.
        /// </summary>
        internal static bool Owns(NpcWorkActivity activity) { NpcWorkActivity current; return activity != null && activity.Target != null && Time.time <= activity.Expires && Active.TryGetValue(activity.Target, out current) && ReferenceEquals(current, activity) && (ReferenceEquals(activity.Source, null) || activity.Source != null && Active.TryGetValue(activity.Source, out current) && ReferenceEquals(current, activity)); }
        internal static void Release(NpcWorkActivity activity) { if (activity == null) return; ReleaseKey(activity.Target, activity); ReleaseKey(activity.Source, activity); }
        /// <summary>
        /// Removes a key only if it still maps to this activity, so releasing a purged reservation
        /// leaves a newer holder intact.
        /// </summary>
        private static void ReleaseKey(Component key, NpcWorkActivity activity) { NpcWorkActivity current; if (!ReferenceEquals(key, null) && Active.TryGetValue(key, out current) && ReferenceEquals(current, activity)) Active.Remove(key); }
    }
    /// <summary>
    /// Harmony postfix that swaps a chest between its open and closed models while an NPC's
    /// brief-open deadline is live.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Container), "CheckForChanges")] internal static class NpcWorkChestVisual {
        private static readonly int UntilKey = "rpnpc_work_chest_until".GetStableHashCode();
        /// <summary>
        /// Stores a deadline two seconds ahead in network-time ticks on the container's ZDO.
        /// </summary>
        internal static void OpenBriefly(Container store) { if (NpcFuelSupply.CanUseStore(store) && ZNet.instance != null) store.GetComponentInParent<ZNetView>().GetZDO().Set(UntilKey, ZNet.instance.GetTime().AddSeconds(2).Ticks); }
        private static void Postfix(Container __instance) {
            var view = __instance.GetComponentInParent<ZNetView>(); if (view == null || !view.IsValid() || ZNet.instance == null) return;
            long until = view.GetZDO().GetLong(UntilKey, 0), now = ZNet.instance.GetTime().Ticks; if (until == 0) return;
            // Open while the deadline is in the future and at most three seconds ahead, so a
            // far-future value is ignored, or while the chest is in use. The owner asks the
            // container, and other peers read the inUse field.
            bool open = until > now && until <= now + TimeSpan.TicksPerSecond * 3 || (view.IsOwner() ? __instance.IsInUse() : view.GetZDO().GetInt(ZDOVars.s_inUse) == 1);
            if (__instance.m_open != null) __instance.m_open.SetActive(open);
            if (__instance.m_closed != null) __instance.m_closed.SetActive(!open);
        }
    }
    /// <summary>
    /// Single-use state machine driven by Tick: reserve, walk to the source if any, animate, route
    /// to the target, animate, commit. Every end path goes through Cancel, which releases the
    /// reservation.
    /// </summary>
    internal sealed class NpcWorkActivity {
        private INpcWorkActivityHost _host;
        private bool _started;
        /// <summary>
        /// Blocks a re-entrant Tick while the host's Commit runs.
        /// </summary>
        private bool _committing;
        internal RoleplayNpcAI Worker;
        internal bool Completed { get; private set; }
        internal bool VisitedSource { get; private set; }
        internal bool Active { get; private set; }
        internal bool Animating { get; private set; }
        internal bool RequiresSource { get; private set; }
        internal Component Source, Target; internal Container Store; internal string Prefab; internal bool Ore; internal bool LightOnly;
        internal int RouteRetries { get; private set; }
        internal Vector3 Approach { get; private set; }
        internal Vector3 SourcePosition { get; private set; }
        internal Vector3 WorkPosition { get; private set; }
        internal float Expires { get; private set; }
        internal float GestureUntil { get; private set; }
        internal float NextGesture { get; private set; }
        internal float Started { get; private set; }
        /// <summary>
        /// Fails when already started, without a target, or with a Source assigned but destroyed.
        /// Expiry is 180 seconds after start, and a failed reservation leaves the activity
        /// inactive.
        /// </summary>
        internal bool Start(INpcWorkActivityHost host, Vector3 approach) {
            if (_started || Target == null || !ReferenceEquals(Source, null) && Source == null) return false;
            RequiresSource = !ReferenceEquals(Source, null); Approach = approach; SourcePosition = (RequiresSource ? Source : Target).transform.position;
            Started = host.Now; Expires = host.Now + 180f;
            if (!NpcWorkReservations.Reserve(this)) return false;
            _host = host; _started = Active = true; return true;
        }
        /// <summary>
        /// Rechecked after every host callback, since a callback may end or replace this activity.
        /// </summary>
        private bool Current { get { return Active && _host.Current(this); } }
        /// <summary>
        /// Finish runs only while still current, and Cancel runs even if Finish throws.
        /// </summary>
        private void End(bool pushed) { try { if (Current) _host.Finish(pushed); } finally { Cancel(); } }
        /// <summary>
        /// Only while animating: expiry moves to 5 seconds after the cooking time, and the next
        /// gesture to just past it, so no gesture repeats.
        /// </summary>
        internal void SetCookingDuration(float duration) { if (!Active || !Animating) return; GestureUntil = _host.Now + duration; Expires = GestureUntil + 5f; NextGesture = GestureUntil + 1f; }
        internal void Tick(float dt) {
            if (!Current || _committing) return;
            // Owns also covers expiry, so a timed-out activity ends here.
            if (!NpcWorkReservations.Owns(this) || Target == null || RequiresSource && Source == null || !_host.CanContinue(this)) { End(false); return; }
            // The source comes first when required and not yet visited.
            var destination = RequiresSource && !VisitedSource ? Source : Target;
            if (!_host.CanAccess(destination)) { End(false); return; }
            if (!Current) return;
            if (!Animating) {
                if (!_host.Arrive(this, destination, dt) || !Current) return;
                if (!_host.CanInteract(destination)) { End(false); return; }
                if (!Current) return;
                // The work position is kept for the host's displacement checks.
                Animating = true; WorkPosition = _host.Position;
                GestureUntil = _host.Now + _host.Duration(this, destination);
                // Without a Prefab, expiry tightens to 5 seconds after the gesture; with one, the
                // 180-second limit from Start stands.
                if (Prefab == null) Expires = GestureUntil + 5f;
                NextGesture = _host.Now + _host.GestureDelay(); _host.BeginPose(this, destination);
                if (!Current) return;
            }
            // Being pushed ends the activity with pushed set to true.
            if (_host.Displaced(this, destination)) { End(true); return; }
            if (!_host.HoldPose(destination) || !Current) return;
            // Gestures repeat only before GestureUntil.
            if (_host.Now >= NextGesture && _host.Now < GestureUntil) { NextGesture = _host.Now + _host.GestureDelay(); _host.RepeatGesture(destination); if (!Current) return; }
            if (_host.Now < GestureUntil) return;
            if (RequiresSource && !VisitedSource) {
                // Leaving the source clears Animating, so the next ticks run the arrival step
                // again, now at the target.
                VisitedSource = true; Animating = false; Vector3 route;
                if (!_host.Route(this, Target, false, out route)) { End(false); return; }
                if (!Current) return;
                Approach = route; RouteRetries = 0; _host.Move(this);
            } else {
                // If Commit throws, the activity ends and the exception propagates.
                _committing = true; bool completed;
                try { completed = _host.Commit(this); } catch { End(false); throw; }
                if (!Current) return;
                // Completed is set only when Commit returned while this activity was still
                // current.
                Completed = completed; End(false);
            }
        }
        /// <summary>
        /// While walking, up to two reroutes to the current destination; arrival at the source
        /// resets the count.
        /// </summary>
        internal bool TryRecover() { if (!Current || Animating || RouteRetries >= 2 || RequiresSource && Source == null) return false; var destination = RequiresSource && !VisitedSource ? Source : Target; if (destination == null || !_host.CanAccess(destination)) return false; RouteRetries++; Vector3 approach; if (!_host.Route(this, destination, true, out approach) || !Current) return false; Approach = approach; _host.Move(this); return true; }
        /// <summary>
        /// Cancel can be called more than once, since Active guards it; it releases the reservation
        /// before notifying the host.
        /// </summary>
        internal void Cancel() {
            if (!Active) return;
            Active = false; NpcWorkReservations.Release(this); _host.Cancelled(this);
        }
    }
    internal static class NpcWorkFixtureAccess {
        /// <summary>
        /// Needs the server, an active fixture with a valid view, no ship or Rigidbody parent, and
        /// an unprotected position.
        /// </summary>
        internal static bool CanObserve(Component fixture) { var view = fixture == null ? null : fixture.GetComponentInParent<ZNetView>(); return ZNet.instance != null && ZNet.instance.IsServer() && fixture != null && fixture.gameObject.activeInHierarchy && view != null && view.IsValid() && fixture.GetComponentInParent<Ship>() == null && fixture.GetComponentInParent<Rigidbody>() == null && !NpcFuelSupply.IsProtected(fixture.transform.position); }
    }
    internal static class NpcWorkReach {
        /// <summary>
        /// Within 0.65 of the approach point and 2.75 of the fixture.
        /// </summary>
        internal static bool HasArrived(float approachDistance, float fixtureDistance) { return approachDistance <= 0.65f && fixtureDistance <= 2.75f; }
        /// <summary>
        /// Light sources also accept 1.0 from the approach point when the height differs by no more
        /// than 0.35.
        /// </summary>
        internal static bool HasArrived(float approachDistance, float fixtureDistance, float heightDifference, bool lightSource) { return HasArrived(approachDistance, fixtureDistance) || lightSource && approachDistance <= 1f && fixtureDistance <= 2.75f && Math.Abs(heightDifference) <= 0.35f; }
        /// <summary>
        /// Ends once the NPC moves over 0.85 from its work position or ends up more than 2.75 from
        /// the fixture.
        /// </summary>
        internal static bool Interrupted(float displacement, float fixtureDistance) { return displacement > 0.85f || fixtureDistance > 2.75f; }
    }
    internal static class NpcWorkRecency {
        /// <summary>
        /// Orders kinds 0..2: never completed first, then least recently completed, with ties
        /// rotated from first. Example: completed [2,0] with first 1 gives [1,2,0].
        /// </summary>
        internal static System.Collections.Generic.List<int> Order(System.Collections.Generic.List<int> completed, int first) { var result = new System.Collections.Generic.List<int>(); for (int rank = -1; rank < completed.Count; rank++) for (int offset = 0; offset < 3; offset++) { int kind = (first + offset) % 3; if (completed.IndexOf(kind) == rank) result.Add(kind); } return result; }
        /// <summary>
        /// Moves the kind to the end, marking it most recent.
        /// </summary>
        internal static void Complete(System.Collections.Generic.List<int> completed, int kind) { completed.Remove(kind); completed.Add(kind); }
    }
    internal static class NpcWorkRouteBudget {
        /// <summary>
        /// Round-robin over workers, granting one route per frame; the list resets when the scene
        /// object changes.
        /// </summary>
        private static readonly System.Collections.Generic.List<object> Workers = new System.Collections.Generic.List<object>();
        private static object _scene; private static int _cursor, _frame = -1;
        internal static void Register(object worker, object scene) { if (!ReferenceEquals(_scene, scene)) { Workers.Clear(); _scene = scene; _cursor = 0; _frame = -1; } if (!Workers.Contains(worker)) Workers.Add(worker); }
        /// <summary>
        /// Granted only if no grant has been made this frame and the cursor points at this worker.
        /// With A, B, C, frame 10 grants A and refuses B; frame 11 grants B.
        /// </summary>
        internal static bool TryAcquire(object worker, object scene, int frame) { Register(worker, scene); if (_frame == frame || !ReferenceEquals(Workers[_cursor], worker)) return false; _frame = frame; _cursor = (_cursor + 1) % Workers.Count; return true; }
        /// <summary>
        /// Shifts the cursor so the same worker stays next, wrapping to 0.
        /// </summary>
        internal static void Remove(object worker) { int index = Workers.IndexOf(worker); if (index < 0) return; Workers.RemoveAt(index); if (index < _cursor) _cursor--; if (_cursor >= Workers.Count) _cursor = 0; }
    }
    internal static class NpcWorkSocialPolicy {
        internal const float MaximumRange = 5f;
        /// <summary>
        /// Every condition must hold, with at most 1.25 moved and within 5 of the spot.
        /// </summary>
        internal static bool CanContinue(float moved, float distance, bool inside, bool available, float remaining) { return available && inside && moved <= 1.25f && distance <= MaximumRange && remaining > 0f; }
        internal static bool KeepSeat(bool seated, float distance) { return seated && distance <= 3f; }
    }
    internal static class NpcWorkTerritory {
        internal static UnityEngine.Vector3 Center(RoleplayNpc npc) { return NpcSocialSchedule.IsSocialTime(npc) ? NpcSocialSchedule.RouteCenter(npc) : ServiceCenter(npc); }
        internal static float Radius(RoleplayNpc npc) { return NpcSocialSchedule.IsSocialTime(npc) ? NpcSocialSchedule.RouteRadius(npc) : ServiceRadius(npc); }
        /// <summary>
        /// Midpoint between home and work.
        /// </summary>
        internal static UnityEngine.Vector3 ServiceCenter(RoleplayNpc npc) { return npc.HasWorkplace ? (npc.HomePosition + npc.WorkPosition) * 0.5f : npc.HomePosition; }
        /// <summary>
        /// Example: home radius 10, work radius 6, home and work 20 apart horizontally: 10 + 10 + 5
        /// = 25.
        /// </summary>
        internal static float ServiceRadius(RoleplayNpc npc) { return npc.HasWorkplace ? UnityEngine.Mathf.Max(npc.HomeRadius, npc.WorkRadius) + Utils.DistanceXZ(npc.HomePosition, npc.WorkPosition) * 0.5f + 5f : npc.HomeRadius; }
        internal static bool ContainsService(RoleplayNpc npc, UnityEngine.Vector3 point) { return npc != null && Utils.DistanceXZ(point, ServiceCenter(npc)) <= ServiceRadius(npc) + 0.15f; }
        /// <summary>
        /// The 0.15 margin keeps points on the edge inside.
        /// </summary>
        internal static bool Contains(RoleplayNpc npc, UnityEngine.Vector3 point) { return npc != null && Utils.DistanceXZ(point, Center(npc)) <= Radius(npc) + 0.15f; }
        internal static bool IsBathSeat(Chair chair) { var view = chair == null ? null : chair.GetComponentInParent<ZNetView>(); return view != null && view.IsValid() && view.GetZDO().GetPrefab() == "piece_bathtub".GetStableHashCode(); }
        /// <summary>
        /// Seat within the work radius horizontally and 12 units vertically, excluding bath and
        /// barber seats.
        /// </summary>
        internal static bool IsWorkSeat(RoleplayNpc npc, Chair chair) { return npc != null && npc.HasWorkplace && NpcProfessionProtocol.ShouldRemainAtWork(npc) && chair != null && !IsBathSeat(chair) && !NpcBarberSeats.IsSeat(chair) && Utils.DistanceXZ(NpcSeatingProtocol.GetAttachPosition(chair), npc.WorkPosition) <= npc.WorkRadius && UnityEngine.Mathf.Abs(NpcSeatingProtocol.GetAttachPosition(chair).y - npc.WorkPosition.y) <= 12f; }
        /// <summary>
        /// Checked in order: barber home rule, social time, no bath seats for Patrons, active work
        /// area, work seat. Otherwise both the NPC and the chair must lie within the home radius.
        /// </summary>
        internal static bool CanReserveSeat(RoleplayNpc npc, Chair chair) { if (npc == null || chair == null) return false; if (!NpcBarberSeats.CanUseAtHome(npc, chair)) return false; if (NpcSocialSchedule.IsSocialTime(npc)) return !IsBathSeat(chair) && NpcSocialSchedule.Contains(npc, NpcSeatingProtocol.GetAttachPosition(chair)) && Contains(npc, npc.transform.position); if (npc.Profession==NpcProfession.Patron&&IsBathSeat(chair)) return false; if (NpcHarlotWorkArea.IsActive(npc)) return NpcHarlotWorkArea.Contains(npc, NpcSeatingProtocol.GetAttachPosition(chair)) && Contains(npc, npc.transform.position); if (IsWorkSeat(npc, chair)) return Contains(npc, npc.transform.position); return npc.DistanceFromHome <= npc.HomeRadius + 0.15f && Utils.DistanceXZ(NpcSeatingProtocol.GetAttachPosition(chair), npc.HomePosition) <= npc.HomeRadius + 0.15f; }
    }
}
