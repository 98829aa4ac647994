/*
 * Keeps a networked resident character's lasting state (home, bed, profession, workplace, kitchen
 * and bath points, appearance) in its ZDO and mirrors it into visuals and AI notifications.
 * Setters call ClaimOwnership, write the ZDO, then tell RoleplayNpcAI so it can react. Speech goes
 * from the owner through the Say and ClearSay RPCs to every peer, and each receiver checks that
 * the sender owns the ZDO and that its local player is in range before showing a chat bubble.
 * Initialization waits until the ZDO holds a unique id, a name and appearance data, and Update
 * retries it each frame. On the server owner, Update also ticks dialogue, relationships and
 * wellbeing and keeps a linked wardrobe container alive.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed class RoleplayNpc : MonoBehaviour
    {
        /// <summary>
        /// RPC names registered in Awake; every handler drops calls whose sender is not the current
        /// ZDO owner.
        /// </summary>
        private const string SayRpc = "RPNPC_Say";
        private const string ClearSayRpc = "RPNPC_ClearSay";
        /// <summary>
        /// Checked on the receiving side in HandleSay, so each client decides for itself whether
        /// its local player is close enough to see a bubble.
        /// </summary>
        private const float SpeechRange = 10f;
        /// <summary>
        /// Client-side expiry time for the bubble shown by HandleSay; Update clears the chat text
        /// once Time.time passes it or the local player is gone. Zero means no bubble is shown.
        /// </summary>
        private float _localSpeechUntil;

        private const string HandPropRpc = "RPNPC_HandProp";

        /// <summary>
        /// Static registry filled in Awake and emptied in OnDestroy; lookups null-check entries
        /// because Unity objects can already be destroyed.
        /// </summary>
        private static readonly List<RoleplayNpc> LoadedNpcs = new List<RoleplayNpc>();

        private ZNetView _view;
        private Humanoid _humanoid;
        private VisEquipment _visuals;
        private RoleplayNpcAI _ai;
        /// <summary>
        /// _initialized turns true only at the end of a TryInitialize that found all required ZDO
        /// fields; _started marks that Start has run, so appearance is applied only after Start.
        /// </summary>
        private bool _initialized;
        private bool _started;
        /// <summary>
        /// Cached copies that Update compares with the ZDO, so visuals are rebuilt only when the
        /// appearance string or the undressed flag changes.
        /// </summary>
        private string _lastAppearanceData;
        private bool _lastActivityUndressed;
        /// <summary>
        /// Starts at zero, so the first server-owner Update calls EnsureWardrobe; after that it
        /// calls it every 5 seconds.
        /// </summary>
        private float _wardrobeRetryTimer;
        internal string CachedScheduleData;
        internal NpcSchedule CachedSchedule;
        internal int LastExchangeVariant = -1;

        public string UniqueId { get; private set; }
        public string DisplayName { get; private set; }
        public NpcAppearance Appearance { get; private set; }
        /// <summary>
        /// Read from the ZDO on each access; nothing is cached here.
        /// </summary>
        internal NpcTemperament Personality => NpcPersonality.Read(GetZdo());
        public Vector3 HomePosition
        {
            // Falls back to the current transform position when there is no ZDO or no stored home.
            get
            {
                ZDO zdo = GetZdo();
                return zdo == null ? transform.position : zdo.GetVec3(NpcPersistence.HomePosition, transform.position);
            }
        }

        public float HomeRadius
        {
            get
            {
                ZDO zdo = GetZdo();
                // Bounded to 2..50 by ClampFinite, with DefaultHomeRadius passed as its fallback.
                float radius = zdo == null ? NpcPersistence.DefaultHomeRadius : zdo.GetFloat(NpcPersistence.HomeRadius, NpcPersistence.DefaultHomeRadius);
                return NpcPersistence.ClampFinite(radius, 2f, 50f, NpcPersistence.DefaultHomeRadius);
            }
        }

        public bool AutonomousEnabled
        {
            get
            {
                ZDO zdo = GetZdo();
                // A missing key reads as 1, so autonomy is on unless a 0 was stored; with no ZDO
                // it reports false.
                return zdo != null && zdo.GetInt(NpcPersistence.AutonomousEnabled, 1) != 0;
            }
        }

        public float DistanceFromHome
        {
            get { return Utils.DistanceXZ(transform.position, HomePosition); }
        }
        public ZDOID AssignedBedId
        {
            get
            {
                ZDO zdo = GetZdo();
                // Uses a literal key rather than an NpcPersistence constant; SetAssignedBed and
                // ReconnectAssignedBed write the same literal.
                return zdo == null ? ZDOID.None : zdo.GetZDOID("RPNPC_AssignedBed");
            }
        }
        public NpcProfession Profession
        {
            get
            {
                ZDO zdo = GetZdo();
                // An empty string goes to Parse when there is no ZDO.
                return NpcProfessionUtility.Parse(zdo == null ? string.Empty : zdo.GetString(NpcPersistence.Profession));
            }
        }

        public bool HasWorkplace
        {
            get
            {
                ZDO zdo = GetZdo();
                return zdo != null && zdo.GetBool(NpcPersistence.HasWorkplace);
            }
        }

        public Vector3 WorkPosition
        {
            get
            {
                ZDO zdo = GetZdo();
                // Falls back to the current position, so callers should check HasWorkplace first;
                // ClearWorkplace leaves the stored position in place.
                return zdo == null ? transform.position : zdo.GetVec3(NpcPersistence.WorkPosition, transform.position);
            }
        }

        public Vector3 WorkForward
        {
            get
            {
                ZDO zdo = GetZdo();
                // Flattened to the horizontal plane. A squared length under 0.01 (length under
                // 0.1) falls back to forward, so a stored (0,1,0) becomes (0,0,0) after y is
                // zeroed and reads back as (0,0,1).
                Vector3 forward = zdo == null ? Vector3.forward : zdo.GetVec3(NpcPersistence.WorkForward, Vector3.forward);
                forward.y = 0f;
                return forward.sqrMagnitude >= 0.01f ? forward.normalized : Vector3.forward;
            }
        }
        public float WorkRadius
        {
            get
            {
                ZDO zdo = GetZdo();
                // Default 50 when absent, bounded to 5..100.
                return NpcPersistence.ClampFinite(zdo == null ? 50f : zdo.GetFloat(NpcPersistence.WorkRadius, 50f), 5f, 100f, 50f);
            }
        }
        internal bool SetWorkRadius(float radius)
        {
            // Server only, and out-of-range values are rejected rather than clamped: 120 returns
            // false and writes nothing, unlike SetHomeRadius.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !NpcPersistence.IsFinite(radius) || radius < 5f || radius > 100f) return false;
            ClaimOwnership();
            ZDO zdo = GetZdo();
            // The ownership check after ClaimOwnership confirms the claim took effect before
            // anything is written.
            if (zdo == null || !_view.IsOwner()) return false;
            zdo.Set(NpcPersistence.WorkRadius, radius);
            if (_ai != null) _ai.OnProfessionChanged();
            return true;
        }

        internal ZNetView View { get { return _view; } }

        internal bool TrySleepReply(long peer)
        {
            // Returns whether the resident is resting, whether or not a reply went out. The
            // cooldown and the rotating line index live in _nextSleepReply and _sleepReplyIndex,
            // which TryTake updates by ref.
            bool resting = _ai != null && _ai.IsRestingInBed;
            bool authoritative = _view != null && _view.IsValid() && _view.IsOwner() && ZNet.instance != null && ZNet.instance.IsServer();
            if (NpcSleepReplies.TryTake(resting, authoritative, Time.time, ref _nextSleepReply, ref _sleepReplyIndex))
            {
                // Stored so that ClearSpeechIf can match it; _speechUntil is not set here, so
                // IsSpeechActive does not reflect sleep replies.
                _lastAuthoritativeSpeech = NpcDialogueContent.Snapshot(NpcSleepReplies.Line(_sleepReplyIndex));
                NpcDialogueDiagnostics.Record(this, "sleep/reply", "sleeping; authenticated request; 10s sleep reply cooldown", NpcSleepReplies.Line(_sleepReplyIndex), null, null, null, 0, 0);
                NpcDialogueDiagnostics.Spoken(this, NpcSpeechGrammar.Pack(NpcDialogueContent.Snapshot(NpcSleepReplies.Line(_sleepReplyIndex)), Appearance.ModelIndex, NpcSpeechContext.PeerModel(peer)));
                // Duration comes from the line text with a 4 second base; the listener model comes
                // from the requesting peer.
                _view.InvokeRPC(ZNetView.Everybody, SayRpc, NpcSpeechGrammar.Pack(NpcDialogueContent.Snapshot(NpcSleepReplies.Line(_sleepReplyIndex)), Appearance.ModelIndex, NpcSpeechContext.PeerModel(peer)), NpcSpeechTiming.Duration(_lastAuthoritativeSpeech, 4f));
            }
            return resting;
        }
        private float _nextSleepReply;
        private int _sleepReplyIndex = -1;
        private float _speechUntil;

        /// <summary>
        /// Only meaningful on the owner, because _speechUntil is set only by Say and cleared only
        /// by ClearSpeech.
        /// </summary>
        internal bool IsSpeechActive { get { return Time.time < _speechUntil; } }

        internal void Say(string text, float duration, int listenerModel = -1, bool exactTiming = false)
        {
            // A resident resting in bed stays silent, and only the ZDO owner may broadcast.
            if (_ai != null && _ai.IsRestingInBed) return;
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || string.IsNullOrEmpty(text)) return;
            // With exactTiming the caller's value is only clamped (30 becomes 15, 1 becomes 2);
            // otherwise NpcSpeechTiming derives it from the text.
            duration = exactTiming ? Mathf.Clamp(duration, 2f, 15f) : NpcSpeechTiming.Duration(text, duration);
            _speechUntil = Time.time + duration;
            // Stores the snapshot, not the raw text, so ClearSpeechIf compares like with like.
            _lastAuthoritativeSpeech = NpcDialogueContent.Snapshot(text);
            NpcDialogueDiagnostics.Spoken(this, NpcSpeechGrammar.Pack(NpcDialogueContent.Snapshot(text), Appearance.ModelIndex, listenerModel));
            _view.InvokeRPC(ZNetView.Everybody, SayRpc,
                NpcSpeechGrammar.Pack(NpcDialogueContent.Snapshot(text), Appearance.ModelIndex, listenerModel), duration);
        }

        internal void ClearSpeech()
        {
            // Only the owner resets its timer and broadcasts the clear; on other peers this does
            // nothing.
            if (_view != null && _view.IsValid() && _view.IsOwner())
            {
                _speechUntil = 0f;
                _lastAuthoritativeSpeech = string.Empty;
                _view.InvokeRPC(ZNetView.Everybody, ClearSayRpc);
            }
        }

        internal void ClearSpeechIf(string expectedText)
        {
            // Clears only if the current line is still the expected one, so a newer line spoken in
            // the meantime is not cut off.
            if (!string.IsNullOrEmpty(expectedText) && string.Equals(_lastAuthoritativeSpeech, NpcDialogueContent.Snapshot(expectedText), StringComparison.Ordinal)) ClearSpeech();
        }

        private string _lastAuthoritativeSpeech = string.Empty;

        // Re-delivers an active authoritative speech bubble to a newly connected player.
        internal void ReplaySpeech(long peer, string text, float remaining)
        {
            // Sends to one peer only. Lines with less than 2 seconds left are skipped because
            // receivers show bubbles for at least 2 seconds, and the time is capped at the 15
            // second maximum.
            if (peer == 0L || remaining < 2f || _view == null || !_view.IsValid() || !_view.IsOwner() || (_ai != null && _ai.IsRestingInBed) || string.IsNullOrEmpty(text)) return;
            _view.InvokeRPC(peer, SayRpc,
                NpcSpeechGrammar.Pack(NpcDialogueContent.Snapshot(text), Appearance.ModelIndex, -1), Mathf.Min(15f, remaining));
        }

        internal void ShowHandProp(int hash, float duration)
        {
            if (_view != null && _view.IsValid() && _view.IsOwner())
                _view.InvokeRPC(ZNetView.Everybody, HandPropRpc, hash, duration);
        }

        private void HandleHandProp(long sender, int hash, float duration)
        {
            // Rejects calls from anyone but the owner. The prop component is added lazily and only
            // for a nonzero hash, so hash 0 on a resident without one does nothing.
            ZDO zdo = GetZdo();
            if (zdo == null || zdo.GetOwner() != sender) return;
            NpcHandProp prop = GetComponent<NpcHandProp>();
            if (prop == null && hash != 0) prop = gameObject.AddComponent<NpcHandProp>();
            if (prop != null) prop.Show(hash, duration);
        }

        private void HandleSay(long sender, string text, float duration)
        {
            ZDO zdo = GetZdo();
            // Runs on every peer, sender included; the owner check stops other peers from spoofing
            // this resident's speech.
            if (zdo == null || zdo.GetOwner() != sender || string.IsNullOrEmpty(text) || Chat.instance == null) return;
            if (Player.m_localPlayer == null || Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) > SpeechRange) return;
            // Uses the same 2..15 clamp as the sender, so the local expiry matches the bubble's
            // own display time.
            _localSpeechUntil = Time.time + Mathf.Clamp(duration, 2f, 15f);
            Chat.instance.SetNpcText(gameObject, Vector3.up * 2f, 20f, Mathf.Clamp(duration, 2f, 15f), DisplayName ?? "Resident", NpcDialogue.Localize(text), false);
        }

        private void HandleClearSay(long sender)
        {
            ZDO zdo = GetZdo();
            // Only the owner's clear is honoured, matching HandleSay.
            if (zdo != null && zdo.GetOwner() == sender && Chat.instance != null)
            {
                _localSpeechUntil = 0f;
                Chat.instance.ClearNpcText(gameObject);
            }
        }

        internal bool SetAssignedBed(ZDOID bedId)
        {
            // Writes the new id before releasing the old bed, and releases only when the id
            // actually changed. Reassigning the same bed keeps its claim. Returns false only when
            // there is no ZDO.
            ClaimOwnership();
            ZDO zdo = GetZdo();
            if (zdo == null) return false;
            ZDOID old = zdo.GetZDOID("RPNPC_AssignedBed");
            zdo.Set("RPNPC_AssignedBed", bedId);
            if (old != bedId && !old.IsNone()) NpcBedProtocol.ReleaseAssignment(old, UniqueId, zdo.m_uid);
            if (_ai != null) _ai.OnAssignedBedChanged();
            return true;
        }

        internal bool ReconnectAssignedBed(ZDOID bedId)
        {
            // Restores a link only on the server owner and only when the bed resolves and still
            // names this UniqueId. Unlike SetAssignedBed it never releases an older bed.
            if (bedId.IsNone() || ZNet.instance == null || !ZNet.instance.IsServer()
                || View == null || !View.IsValid() || !View.IsOwner()) return false;
            Bed bed; ZNetView view; ZDO bedZdo;
            if (!NpcBedProtocol.TryResolveBed(bedId, out bed, out view, out bedZdo)
                || NpcBedProtocol.GetAssignedNpc(bed) != UniqueId) return false;
            ZDO zdo = GetZdo();
            if (zdo == null) return false;
            zdo.Set("RPNPC_AssignedBed", bedId);
            if (_ai != null) _ai.OnAssignedBedChanged();
            return true;
        }

        internal bool ClearAssignedBed()
        {
            // Passing None makes SetAssignedBed release the old bed's assignment.
            return SetAssignedBed(ZDOID.None);
        }

        internal void SetHome(Vector3 position)
        {
            ClaimOwnership();
            ZDO zdo = GetZdo();
            if (zdo == null) return;
            zdo.Set(NpcPersistence.HomePosition, position);
            // The flag records that a home was set explicitly, apart from the fallback position.
            zdo.Set(NpcPersistence.HasHomePosition, true);
            if (_ai != null) _ai.OnHomeTerritoryChanged();
        }

        internal void SetHomeRadius(float radius)
        {
            ClaimOwnership();
            ZDO zdo = GetZdo();
            if (zdo == null) return;
            // Clamps rather than rejects, unlike SetWorkRadius.
            zdo.Set(NpcPersistence.HomeRadius, NpcPersistence.ClampFinite(radius, 2f, 50f, NpcPersistence.DefaultHomeRadius));
            if (_ai != null) _ai.OnHomeTerritoryChanged();
        }

        internal void SetProfession(NpcProfession profession)
        {
            ClaimOwnership();
            ZDO zdo = GetZdo();
            if (zdo == null) return;
            zdo.Set(NpcPersistence.Profession, NpcProfessionUtility.Serialize(profession));
            if (_ai != null) _ai.OnProfessionChanged();
            // The profession protocol is notified after the AI, using the value just written.
            NpcProfessionProtocol.OnProfessionChanged(this);
        }
        internal void SetWorkplace(Vector3 position, Vector3 forward)
        {
            ClaimOwnership();
            ZDO zdo = GetZdo();
            if (zdo == null) return;
            forward.y = 0f;
            // Same normalization as WorkForward, so stored directions are always horizontal unit
            // vectors.
            forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
            zdo.Set(NpcPersistence.WorkPosition, position);
            zdo.Set(NpcPersistence.WorkForward, forward);
            zdo.Set(NpcPersistence.HasWorkplace, true);
            if (_ai != null) _ai.OnProfessionChanged();
        }

        internal void ClearWorkplace()
        {
            ClaimOwnership();
            ZDO zdo = GetZdo();
            if (zdo == null) return;
            // Only the flag is cleared; the position and forward stay stored and are reused if
            // HasWorkplace is set again.
            zdo.Set(NpcPersistence.HasWorkplace, false);
            if (_ai != null) _ai.OnProfessionChanged();
        }
        internal bool TryGetPointOfInterest(string type, out Vector3 position, out Vector3 forward)
        {
            position = Vector3.zero;
            forward = Vector3.forward;
            ZDO zdo = GetZdo();
            if (zdo == null) return false;
            // Any type other than "kitchen" (case-insensitive) uses the bath keys.
            bool kitchen = string.Equals(type, "kitchen", StringComparison.OrdinalIgnoreCase);
            int pointKey = kitchen ? NpcPersistence.HasKitchenPoint : NpcPersistence.HasBathPoint;
            // When the flag is unset, the outputs stay at zero and forward.
            if (!zdo.GetBool(pointKey)) return false;
            position = zdo.GetVec3(kitchen ? NpcPersistence.KitchenPosition : NpcPersistence.BathPosition, transform.position);
            forward = zdo.GetVec3(kitchen ? NpcPersistence.KitchenForward : NpcPersistence.BathForward, Vector3.forward);
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward; else forward.Normalize();
            return true;
        }

        internal void SetPointOfInterest(string type, Vector3 position, Vector3 forward)
        {
            ClaimOwnership();
            ZDO zdo = GetZdo();
            if (zdo == null) return;
            // Uses the same kitchen-or-bath mapping as TryGetPointOfInterest, so any unknown type
            // writes the bath point.
            bool kitchen = string.Equals(type, "kitchen", StringComparison.OrdinalIgnoreCase);
            forward.y = 0f;
            forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
            zdo.Set(kitchen ? NpcPersistence.KitchenPosition : NpcPersistence.BathPosition, position);
            zdo.Set(kitchen ? NpcPersistence.KitchenForward : NpcPersistence.BathForward, forward);
            zdo.Set(kitchen ? NpcPersistence.HasKitchenPoint : NpcPersistence.HasBathPoint, true);
            if (_ai != null) _ai.OnPointOfInterestChanged(type);
        }

        internal void ClearPointOfInterest(string type)
        {
            ClaimOwnership();
            ZDO zdo = GetZdo();
            if (zdo == null) return;
            bool kitchen = string.Equals(type, "kitchen", StringComparison.OrdinalIgnoreCase);
            // Only the flag is cleared; the stored position and forward remain.
            zdo.Set(kitchen ? NpcPersistence.HasKitchenPoint : NpcPersistence.HasBathPoint, false);
            if (_ai != null) _ai.OnPointOfInterestChanged(type);
        }

        internal void SetAppearance(NpcAppearance appearance)
        {
            if (appearance == null) return;
            // On the server, take ownership of the resident before writing its appearance.
            ClaimOwnership();

            // The in-memory appearance changes even without a ZDO. When written,
            // _lastAppearanceData is updated too, so Update does not deserialize this write again.
            Appearance = appearance;
            ZDO zdo = GetZdo();
            if (zdo != null)
            {
                _lastAppearanceData = appearance.Serialize();
                zdo.Set(NpcPersistence.Appearance, _lastAppearanceData);
            }

            ApplyAppearance();
        }

        internal NpcAppearance ReadPersistedAppearance()
        {
            // With no ZDO this returns the in-memory appearance or the default; with a ZDO it
            // reads only stored data and ignores the in-memory copy.
            ZDO zdo = GetZdo();
            if (zdo == null)
            {
                return Appearance ?? NpcAppearance.Default();
            }

            string data = zdo.GetString(NpcPersistence.Appearance, "");
            if (!string.IsNullOrEmpty(data))
            {
                return NpcAppearance.Deserialize(data);
            }

            return NpcAppearance.Default();
        }

        internal void ApplyAppearance()
        {
            if (_visuals == null || Appearance == null)
            {
                return;
            }

            // ModelIndex is clamped to 0 or 1, and beards apply only to model 0; an index of 3
            // becomes model 1 with no beard.
            int model = Mathf.Clamp(Appearance.ModelIndex, 0, 1);
            _visuals.SetModel(model);
            _visuals.SetHairItem(HashOrZero(Appearance.Hair));
            _visuals.SetBeardItem(model == 0 ? HashOrZero(Appearance.Beard) : 0);
            _visuals.SetHairColor(Appearance.HairColor);
            _visuals.SetSkinColor(Appearance.SkinColor);

            ZDO zdo = GetZdo();
            // The undressed flag strips chest, legs, helmet and cape; hair, beard and colours
            // stay.
            bool activityUndressed = zdo != null && zdo.GetBool(NpcPersistence.ActivityUndressed);
            _visuals.SetChestItem(activityUndressed ? 0 : HashOrZero(Appearance.Chest));
            _visuals.SetLegItem(activityUndressed ? 0 : HashOrZero(Appearance.Legs));
            _visuals.SetHelmetItem(activityUndressed ? 0 : HashOrZero(Appearance.Helmet));
            _visuals.SetShoulderItem(activityUndressed ? 0 : HashOrZero(Appearance.Cape), 0, 1);
        }

        internal static RoleplayNpc[] GetLoadedSnapshot()
        {
            // A copy, so callers can iterate while instances are added or removed.
            return LoadedNpcs.ToArray();
        }

        internal static RoleplayNpc FindByZdoId(ZDOID id)
        {
            if (id.IsNone()) return null;
            // A linear scan that skips entries whose view or ZDO is not available.
            for (int i = 0; i < LoadedNpcs.Count; i++)
            {
                RoleplayNpc candidate = LoadedNpcs[i];
                if (candidate != null && candidate._view != null && candidate._view.IsValid()
                    && candidate._view.GetZDO() != null && candidate._view.GetZDO().m_uid == id)
                    return candidate;
            }
            return null;
        }

        internal void DestroyWardrobe()
        {
            // Runs on the server or when ZNet.instance is absent.
            if (ZNet.instance != null && !ZNet.instance.IsServer()) return;
            ZDO zdo = GetZdo();
            if (zdo == null || ZDOMan.instance == null) return;
            ZDOID wardrobeId = zdo.GetZDOID("RPNPC_WardrobeZDO");
            if (wardrobeId.IsNone()) return;
            ZDO wardrobe = ZDOMan.instance.GetZDO(wardrobeId);
            // The container is destroyed only if it is the wardrobe prefab and its back-link names
            // this resident; otherwise only the link here is cleared.
            if (wardrobe != null && wardrobe.GetPrefab() == "RP_NPCWardrobe".GetStableHashCode()
                && wardrobe.GetZDOID("RPNPC_WardrobeNpcZDO") == zdo.m_uid)
            {
                // Ownership is taken first. A loaded instance is destroyed through its view, and
                // an unloaded one has its ZDO destroyed directly.
                wardrobe.SetOwner(ZNet.GetUID());
                GameObject instance = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(wardrobeId);
                ZNetView wardrobeView = instance == null ? null : instance.GetComponent<ZNetView>();
                if (wardrobeView != null && wardrobeView.IsValid()) wardrobeView.Destroy();
                else ZDOMan.instance.DestroyZDO(wardrobe);
            }
            // Reached on every path past the None check, so a stale or foreign link is always
            // dropped.
            zdo.Set("RPNPC_WardrobeZDO", ZDOID.None);
        }

        internal void ClaimOwnership()
        {
            // Does nothing on clients; only the server (or a run without ZNet) claims the view.
            if (ZNet.instance != null && !ZNet.instance.IsServer()) return;
            if (_view != null && _view.IsValid() && !_view.IsOwner()) _view.ClaimOwnership();
        }
        internal static RoleplayNpc FindClosest(Vector3 position, float maximumDistance)
        {
            RoleplayNpc closest = null;
            float distance = maximumDistance;

            for (int i = 0; i < LoadedNpcs.Count; i++)
            {
                RoleplayNpc candidate = LoadedNpcs[i];
                if (candidate == null)
                {
                    continue;
                }

                // Full 3D distance with a strict less-than, so a resident exactly at
                // maximumDistance is excluded and the first of equal candidates wins.
                float candidateDistance = Vector3.Distance(position, candidate.transform.position);
                if (candidateDistance < distance)
                {
                    closest = candidate;
                    distance = candidateDistance;
                }
            }

            return closest;
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _humanoid = GetComponent<Humanoid>();
            _visuals = GetComponent<VisEquipment>();
            _ai = GetComponent<RoleplayNpcAI>();

            if (_view != null)
            {
                // Handlers are registered before the first TryInitialize, so RPCs arriving right
                // after spawn are not lost.
                _view.Register<string, float>(SayRpc, HandleSay);
                _view.Register(ClearSayRpc, new Action<long>(HandleClearSay));
                _view.Register<int, float>(HandPropRpc, HandleHandProp);
            }

            LoadedNpcs.Add(this);
            // The ZDO may not exist yet; then TryInitialize returns early and Update retries it.
            TryInitialize();
        }

        private void Start()
        {
            _started = true;
            TryInitialize();
            // Covers the case where initialization finished in Awake before _started was set, when
            // TryInitialize skipped ApplyAppearance.
            if (_initialized)
            {
                ApplyAppearance();
            }
        }

        internal void InitializeFromZdo()
        {
            // Resetting the flag forces a full re-read of id, name and appearance from the ZDO.
            _initialized = false;
            TryInitialize();
        }

        internal void RefreshRuntimeConfiguration()
        {
            NpcPrefabManager.ApplyMovementConfiguration(_humanoid);
            if (_ai != null) _ai.OnConfigurationReloaded();
        }

        private void Update()
        {
            // Local bubble cleanup runs on every peer, before the initialization gate.
            if (_localSpeechUntil > 0f && (Time.time >= _localSpeechUntil || Player.m_localPlayer == null))
            {
                if (Chat.instance != null) Chat.instance.ClearNpcText(gameObject);
                _localSpeechUntil = 0f;
            }

            // The server reclaims ownership every frame, so the checks below keep the server
            // authoritative.
            if (ZNet.instance != null && ZNet.instance.IsServer() && _view != null
                && _view.IsValid() && !_view.IsOwner())
            {
                _view.ClaimOwnership();
            }
            NpcNetworkPriority.Maintain(_view);

            // Until the required ZDO fields exist, only ownership and network priority are kept
            // up.
            if (!_initialized)
            {
                TryInitialize();
                return;
            }

            ZDO zdo = GetZdo();
            if (zdo != null)
            {
                if (_view.IsOwner() && ZNet.instance != null && ZNet.instance.IsServer())
                {
                    // The server owner mirrors the AI's clothing request into the ZDO, writing
                    // only on change to avoid needless replication.
                    bool hideClothing = _ai != null && _ai.isActiveAndEnabled && _ai.ShouldHideActivityClothing;
                    if (zdo.GetBool(NpcPersistence.ActivityUndressed) != hideClothing)
                        zdo.Set(NpcPersistence.ActivityUndressed, hideClothing);
                }
                bool activityUndressed = zdo.GetBool(NpcPersistence.ActivityUndressed);
                string data = zdo.GetString(NpcPersistence.Appearance, "");
                // Runs on all peers. An empty appearance string is ignored and the last applied
                // appearance is kept.
                if (!string.IsNullOrEmpty(data) && (data != _lastAppearanceData || activityUndressed != _lastActivityUndressed))
                {
                    _lastActivityUndressed = activityUndressed;
                    _lastAppearanceData = data;
                    Appearance = NpcAppearance.Deserialize(data);
                    ApplyAppearance();
                }
            }

            if (_view != null && _view.IsOwner() && ZNet.instance != null && ZNet.instance.IsServer())
            {
                // These ticks run only on the server owner, after the appearance sync.
                NpcPersonality.Ensure(zdo);
                NpcDialogue.Tick(this);
                NpcRelationships.Tick(this);
                NpcWellbeing.Tick(this);
                _wardrobeRetryTimer -= Time.deltaTime;
                if (_wardrobeRetryTimer <= 0f)
                {
                    _wardrobeRetryTimer = 5f;
                    EnsureWardrobe();
                }
            }
        }

        private void OnDestroy()
        {
            LoadedNpcs.Remove(this);
        }

        private void OnDisable()
        {
            ZDO zdo = GetZdo();
            // Only the server owner resets the flag and redresses, so a disabled resident does not
            // persist in its activity state.
            if (zdo != null && _view.IsOwner() && ZNet.instance != null && ZNet.instance.IsServer())
            {
                zdo.Set(NpcPersistence.ActivityUndressed, false);
                _lastActivityUndressed = false;
                ApplyAppearance();
            }
        }

        private void TryInitialize()
        {
            ZDO zdo = GetZdo();
            if (_initialized || zdo == null)
            {
                return;
            }

            // Only the owner seeds defaults. On the server, a missing WorkRadius is filled from
            // settings, clamped to 5..100.
            if (_view.IsOwner())
            {
                NpcPersistence.EnsureDefaults(zdo, transform.position);
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    // The -1 default marks a missing key; any stored negative value is also
                    // treated as missing and replaced.
                    if (zdo.GetFloat(NpcPersistence.WorkRadius, -1f) < 0f)
                        zdo.Set(NpcPersistence.WorkRadius, NpcPersistence.ClampFinite(RoleplayNPCPlugin.Settings == null ? 50f : RoleplayNPCPlugin.Settings.DefaultWorkRadius.Value, 5f, 100f, 50f));
                }
            }

            string uniqueId = zdo.GetString(NpcPersistence.UniqueId, "");
            // Called on every attempt, including ones that return early below.
            NpcArchiveLifecycle.Track(zdo);
            string name = zdo.GetString(NpcPersistence.Name, "");
            string appearanceData = zdo.GetString(NpcPersistence.Appearance, "");

            // All three fields must be non-empty; otherwise Update calls this again next frame.
            if (string.IsNullOrEmpty(uniqueId) || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(appearanceData))
            {
                return;
            }

            UniqueId = uniqueId;
            DisplayName = name;
            // ClaimOwnership is performed by Update before TryInitialize. A non-owner
            // neither mutates remote-owner ZDO state nor caches optional defaults.
            if (_view.IsOwner() && ZNet.instance != null && ZNet.instance.IsServer()) NpcPersonality.Ensure(zdo);
            Appearance = NpcAppearance.Deserialize(appearanceData);
            _lastAppearanceData = appearanceData;
            // A stale undressed flag can survive a restart. Only the authoritative
            // server clears it; joining clients keep whatever the server last replicated.
            if (_view.IsOwner() && ZNet.instance != null && ZNet.instance.IsServer())
                zdo.Set(NpcPersistence.ActivityUndressed, false);
            _lastActivityUndressed = zdo.GetBool(NpcPersistence.ActivityUndressed);

            if (_humanoid != null)
            {
                _humanoid.m_name = DisplayName;
            }

            if (_started)
            {
                ApplyAppearance();
            }

            // Reapplies movement settings and AI configuration for the freshly loaded state before
            // the AI is reset to idle.
            RefreshRuntimeConfiguration();
            if (_ai != null)
            {
                _ai.ResetToIdleAfterLoad();
            }

            _initialized = true;
        }

        // Creates the linked wardrobe once. Existing containers are reused by
        // their stored ZDO ID so reloading an area cannot duplicate inventories.
        private void EnsureWardrobe()
        {
            ZDO zdo = GetZdo();
            // Only the server owner with live scene managers may create wardrobes; otherwise this
            // returns, and it is tried again in 5 seconds.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || zdo == null || _view == null || !_view.IsOwner() || ZDOMan.instance == null || ZNetScene.instance == null) return;

            ZDOID wardrobeId = zdo.GetZDOID("RPNPC_WardrobeZDO");
            ZDO existing = wardrobeId.IsNone() ? null : ZDOMan.instance.GetZDO(wardrobeId);
            // An existing wardrobe is kept only if its prefab matches and its back-link names this
            // resident.
            if (existing != null && existing.GetPrefab() == "RP_NPCWardrobe".GetStableHashCode()
                && existing.GetZDOID("RPNPC_WardrobeNpcZDO") == zdo.m_uid)
                return;
            // A stale or foreign link is cleared before a new container is created.
            if (!wardrobeId.IsNone()) zdo.Set("RPNPC_WardrobeZDO", ZDOID.None);

            GameObject prefab = ZNetScene.instance.GetPrefab("RP_NPCWardrobe");
            if (prefab == null) return;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, transform.position, Quaternion.identity);
            ZNetView wardrobeView = instance.GetComponent<ZNetView>();
            NpcWardrobe wardrobe = instance.GetComponent<NpcWardrobe>();
            ZDO wardrobeZdo = wardrobeView == null ? null : wardrobeView.GetZDO();
            // Without a ZDO the instance is discarded and the link stays None, so the next retry
            // tries again.
            if (wardrobeZdo == null) { UnityEngine.Object.Destroy(instance); return; }
            // Linked in both directions, and made persistent so the container survives unloading;
            // DestroyWardrobe checks this same back-link.
            wardrobeZdo.Set("RPNPC_WardrobeNpcZDO", zdo.m_uid);
            wardrobeZdo.Persistent = true;
            zdo.Set("RPNPC_WardrobeZDO", wardrobeZdo.m_uid);
            // New containers are seeded from the current appearance.
            if (wardrobe != null) NpcWardrobe.SeedFromAppearance(wardrobe.Container, Appearance);
        }

        private ZDO GetZdo()
        {
            // Null without a view; the view itself may also have no ZDO yet.
            return _view == null ? null : _view.GetZDO();
        }

        private static int HashOrZero(string prefabName)
        {
            // "none" in any case, null or empty maps to 0, which the visuals treat as no item.
            if (string.IsNullOrEmpty(prefabName) || prefabName.ToLowerInvariant() == "none")
            {
                return 0;
            }

            return prefabName.GetStableHashCode();
        }
    }
}
