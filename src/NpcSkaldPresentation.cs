/*
 * Draws a generated lyre on nearby NPCs that report an instrumental performance. It also plays one
 * locally built clip for the nearest audible performer while lowering the game's own music by the
 * same fade. Tick rechecks the player and world on every call. Every 0.25 s it runs Discover,
 * which keeps up to 64 lyre visuals within 25 m and picks a selected performer. Play or FadeSound
 * then drive one shared AudioSource. A Harmony patch around MusicMan.Update restores the native
 * music volume before that update and lowers it again afterwards, and Reset tears everything down.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>
    /// Each instance shows one NPC's lyre as a child object of that NPC's left hand. The mesh and
    /// both materials are static, shared by all instances and built once on the first successful
    /// Show.
    /// </summary>
    internal sealed class NpcSkaldLyreVisual
    {
        private static Mesh _mesh;
        private static Material _wood;
        private static Material _string;
        private GameObject _visual;
        private Transform _hand;
        internal bool Alive { get { return _visual != null; } }
        /// <summary>
        /// If the existing object is still parented to the same hand, Show returns true without
        /// rebuilding. Otherwise it clears and reattaches, so a replaced hand transform gets a
        /// fresh object. It returns false when there is no VisEquipment or left hand, or when
        /// geometry cannot be built.
        /// </summary>
        internal bool Show(RoleplayNpc npc)
        {
            var visual = npc.GetComponent<VisEquipment>();
            var hand = visual == null ? null : visual.m_leftHand;
            if (_visual != null && hand == _hand && _visual.transform.parent == hand) return true;
            Clear();
            if (hand == null) return false;
            if (_mesh == null && !Build()) return false;
            _visual = new GameObject("Skald six-string lyre (visual)");
            // worldPositionStays is false, so the position and rotation below are offsets relative
            // to the hand.
            _visual.transform.SetParent(hand, false);
            _hand = hand;
            _visual.transform.localPosition = new Vector3(0.025f, -0.03f, 0.02f);
            _visual.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            _visual.AddComponent<MeshFilter>().sharedMesh = _mesh;
            // The material order matches the mesh's submeshes: wood is submesh 0 and strings are
            // submesh 1.
            _visual.AddComponent<MeshRenderer>().sharedMaterials = new Material[] { _wood, _string };
            return true;
        }
        internal void Clear()
        {
            if (_visual != null) UnityEngine.Object.Destroy(_visual);
            _visual = null; _hand = null;
        }
        /// <summary>
        /// Reset calls this only after clearing every visual. The next Show rebuilds the assets
        /// through Build.
        /// </summary>
        internal static void ResetGeometry()
        {
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            if (_wood != null) UnityEngine.Object.Destroy(_wood);
            if (_string != null) UnityEngine.Object.Destroy(_string);
            _mesh = null; _string = null; _wood = null;
        }
        /// <summary>
        /// Prefers the Standard shader. If that is missing, it copies the material of the first
        /// Renderer under the "Wood" item prefab. When neither exists it returns false with nothing
        /// assigned, so a later Show tries again.
        /// </summary>
        private static bool Build()
        {
            var shader = Shader.Find("Standard");
            Material template = null;
            if (shader == null && ObjectDB.instance != null)
            {
                var wood = ObjectDB.instance.GetItemPrefab("Wood");
                var renderer = wood == null ? null : wood.GetComponentInChildren<Renderer>();
                template = renderer == null ? null : renderer.sharedMaterial;
            }
            if (shader == null && template == null) return false;
            _wood = template == null ? new Material(shader) : new Material(template);
            _string = template == null ? new Material(shader) : new Material(template);
            // HasProperty guards the case where a copied template material uses a shader without
            // _Color.
            if (_wood.HasProperty("_Color")) _wood.color = new Color(.33f, .19f, .075f);
            if (_string.HasProperty("_Color")) _string.color = new Color(.74f, .64f, .40f);
            var vertices = new List<Vector3>(); var woodTriangles = new List<int>(); var stringTriangles = new List<int>();
            // Every box appends to one shared vertex list. Sizes are full extents in metres around
            // each center.
            Box(vertices, woodTriangles, new Vector3(0f, -.19f, 0f), new Vector3(.30f, .22f, .045f));
            Box(vertices, woodTriangles, new Vector3(-.125f, .02f, 0f), new Vector3(.035f, .28f, .040f));
            Box(vertices, woodTriangles, new Vector3(.125f, .02f, 0f), new Vector3(.035f, .28f, .040f));
            Box(vertices, woodTriangles, new Vector3(0f, .16f, 0f), new Vector3(.285f, .035f, .045f));
            Box(vertices, woodTriangles, new Vector3(0f, -.09f, .03f), new Vector3(.205f, .020f, .025f));
            // Six strings are placed 0.036 apart, running from x -0.09 (index 0) to x 0.09 (index
            // 5). Each string has a small wood block at y 0.184 above it.
            for (int index = 0; index < 6; index++)
            {
                var offset = -.09f + index * .036f;
                Box(vertices, stringTriangles, new Vector3(offset, .026f, .025f), new Vector3(.0016f, .235f, .0016f));
                Box(vertices, woodTriangles, new Vector3(offset, .184f, 0f), new Vector3(.012f, .025f, .014f));
            }
            _mesh = new Mesh(); _mesh.name = "Original Skald six-string lyre"; _mesh.vertices = vertices.ToArray();
            _mesh.subMeshCount = 2; _mesh.SetTriangles(woodTriangles.ToArray(), 0); _mesh.SetTriangles(stringTriangles.ToArray(), 1);
            _mesh.RecalculateNormals(); _mesh.RecalculateBounds();
            return true;
        }
        /// <summary>
        /// Each face gets its own four vertices, 24 per box, so RecalculateNormals gives flat
        /// per-face normals instead of smoothing across corners.
        /// </summary>
        private static void Box(List<Vector3> vertices, List<int> triangles, Vector3 center, Vector3 size)
        {
            // Corner ids store one sign per axis in their bits: bit 0 is x, bit 1 is y, bit 2 is
            // z. A clear bit means the negative half-extent, so id 5 (binary 101) is (+x/2, -y/2,
            // +z/2). Each group of four ids is one face in winding order.
            int[] order = { 0, 2, 3, 1, 4, 5, 7, 6, 0, 1, 5, 4, 2, 6, 7, 3, 0, 4, 6, 2, 1, 3, 7, 5 };
            for (int face = 0; face < 6; face++)
            {
                int start = vertices.Count;
                for (int item = 0; item < 4; item++)
                {
                    int id = order[face * 4 + item];
                    vertices.Add(center + new Vector3((id & 1) == 0 ? -size.x / 2 : size.x / 2, (id & 2) == 0 ? -size.y / 2 : size.y / 2, (id & 4) == 0 ? -size.z / 2 : size.z / 2));
                }
                // The quad is split into two triangles that share its first and third corners.
                triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
                triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
            }
        }
    }

    /// <summary>
    /// Lowers one native AudioSource to baseline*(1-gain) and remembers the baseline so it can be
    /// put back. It restores the volume only while the source still holds the value this class
    /// wrote, so a volume set elsewhere in the meantime is kept.
    /// </summary>
    internal sealed class NpcSkaldMusicLease
    {
        private AudioSource _native;
        private float _baseline, _applied, _gain;
        private bool _wrote;
        internal bool Current(AudioSource source) { return _native != null && _native == source; }
        internal bool Acquire(AudioSource source, float volume) { return Apply(source, volume, 1f); }
        /// <summary>
        /// Releases the lease and returns false for a null, muted or non-finite source volume, a
        /// non-finite or non-positive master, or a non-finite gain. A new source releases the old
        /// one and captures the new source's current volume as its baseline. For the same source,
        /// the baseline is re-read when nothing was written since BeforeNativeUpdate or when the
        /// volume drifted from the written value.
        /// </summary>
        internal bool Apply(AudioSource source, float master, float gain)
        {
            if (source == null || source.mute || !NpcSkaldRepertoire.Finite(master) || master <= 0f || !NpcSkaldRepertoire.Finite(source.volume) || !NpcSkaldRepertoire.Finite(gain)) { Release(); return false; }
            if (_native != source) { Release(); _native = source; _baseline = source.volume; }
            else if (!_wrote || Mathf.Abs(source.volume - _applied) > 0.00001f) _baseline = source.volume;
            // The gain is clamped to 0..1, so the written volume stays between 0 and the baseline.
            // For example, baseline 0.8 with gain 0.25 writes 0.6.
            _gain = Mathf.Clamp01(gain);
            Write();
            return true;
        }
        /// <summary>
        /// Puts the baseline back so the native update starts from, and adjusts, its own value.
        /// Clearing _wrote makes the next Apply adopt whatever volume that update leaves as the new
        /// baseline.
        /// </summary>
        internal void BeforeNativeUpdate()
        {
            if (_native == null) return;
            if (_wrote && Mathf.Abs(_native.volume - _applied) <= 0.00001f)
                _native.volume = _baseline;
            _wrote = false;
        }
        /// <summary>
        /// Re-applies the last gain after the native update. It does nothing when no source is
        /// leased.
        /// </summary>
        internal void AfterNativeUpdate(AudioSource source, float master)
        {
            if (_native != null) Apply(source, master, _gain);
        }
        private void Write() { _applied = _baseline * (1 - _gain); _native.volume = _applied; _wrote = true; }
        /// <summary>
        /// The 0.00001 tolerance treats float round-trip noise as "still our value".
        /// </summary>
        internal void Release()
        {
            if (_native != null && _wrote && Mathf.Abs(_native.volume - _applied) <= 0.00001f)
                _native.volume = _baseline;
            _native = null; _wrote = false; _baseline = _applied = _gain = 0f;
        }
    }

    /// <summary>
    /// Ramps a gain from 0 to 1 over Seconds while audible and back down while not. Time only
    /// accumulates while the direction is unchanged and the clock moves forward, so the first step
    /// after a reset or a direction change adds nothing.
    /// </summary>
    internal sealed class NpcSkaldFade
    {
        internal const float Seconds = 1.25f;
        private float _last;
        private float _gain;
        private bool _clock, _target;
        internal float Gain { get { return _gain; } }
        internal float Step(float now, bool audible)
        {
            if (!NpcSkaldRepertoire.Finite(now)) return _gain;
            // Example: gain 0.5, audible, last 10.0, now 10.25 gives delta 0.25, and the gain
            // becomes 0.5 + 0.25/1.25 = 0.7.
            var delta = _clock && audible == _target && now >= _last ? now - _last : 0f;
            _last = now; _clock = true; _target = audible;
            _gain = Mathf.Clamp01(_gain + (audible ? delta : -delta) / Seconds);
            // Values are snapped at both ends so callers can test gain <= 0 exactly.
            if (_gain < 0.00001f) _gain = 0f;
            else if (_gain > 0.99999f) _gain = 1f;
            return _gain;
        }
        internal void Reset() { _clock = _target = false; _last = _gain = 0f; }
    }

    internal static class NpcSkaldPresentation
    {
        /// <summary>
        /// This private field is read by reflection. If it is not found, NativeSource returns null
        /// and playback is stopped.
        /// </summary>
        private static readonly FieldInfo MusicSource = AccessTools.Field(typeof(MusicMan), "m_musicSource");
        /// <summary>
        /// SetData(float[], int) is looked up by reflection. A null result makes EnsureClip fail.
        /// </summary>
        private static readonly MethodInfo SetClipData = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });
        private static readonly NpcSkaldMusicLease Lease = new NpcSkaldMusicLease();
        private static readonly NpcSkaldFade Fade = new NpcSkaldFade();
        private static Player _player;
        private static ZNet _net;
        /// <summary>
        /// A change in the player, the ZNet instance or the world UID triggers a full Reset.
        /// </summary>
        private static long _world;
        private static readonly Dictionary<RoleplayNpc, NpcSkaldLyreVisual> Visuals = new Dictionary<RoleplayNpc, NpcSkaldLyreVisual>();
        private static readonly HashSet<RoleplayNpc> Seen = new HashSet<RoleplayNpc>();
        /// <summary>
        /// Reusable scratch list, because Visuals cannot be modified while it is being enumerated.
        /// </summary>
        private static readonly List<RoleplayNpc> Remove = new List<RoleplayNpc>();
        private static readonly Dictionary<RoleplayNpc, NpcSkaldVisualState> States = new Dictionary<RoleplayNpc, NpcSkaldVisualState>();
        /// <summary>
        /// Together with _token and _song, this identifies the performance the AudioSource is
        /// playing. StopSound clears all three.
        /// </summary>
        private static RoleplayNpc _audible;
        private static long _token;
        private static int _song = -1;
        private static GameObject _audioObject;
        private static AudioSource _audio;
        private static AudioClip _clip;
        private static Task<NpcSkaldAudioData> _pendingData;
        private static NpcSkaldAudioData _data;
        private static bool _audioFailed;
        private static bool _resetting;
        private static float _nextScan;
        /// <summary>
        /// Rotating start index. Each scan inspects up to 64 loaded NPCs, and the next scan
        /// continues where this one stopped.
        /// </summary>
        private static int _scanCursor;
        private static RoleplayNpc _selected;

        /// <summary>
        /// Accepts only an active state with a nonzero token, positive start ticks, a song from 0
        /// to 4, a finite elapsed in [0, Duration) and a finite positive rate.
        /// </summary>
        internal static bool Valid(NpcSkaldVisualState state)
        {
            return state.Active && state.Token != 0L && state.StartTicks > 0L && state.Song >= 0 && state.Song < 5
                && NpcSkaldRepertoire.Finite(state.Elapsed) && state.Elapsed >= 0f && state.Elapsed < NpcSkaldSession.Duration
                && NpcSkaldRepertoire.Finite(state.Rate) && state.Rate > 0f;
        }
        internal static bool Audible(float distance, bool visible) { return visible && NpcSkaldRepertoire.Finite(distance) && distance >= 0f && distance <= 10f; }

        /// <summary>
        /// Scans are throttled to 0.25 s of unscaled time, but the selected performer is rechecked
        /// on every tick. Leaving range or losing line of hearing therefore starts a fade-out
        /// without waiting for the next scan.
        /// </summary>
        internal static void Tick()
        {
            var player = Player.m_localPlayer;
            var net = ZNet.instance;
            if (player == null || net == null || net.GetWorld() == null || player.IsDead() || player.IsTeleporting()) { Reset(); return; }
            var world = net.GetWorldUID();
            if (_player != player || _net != net || _world != world) { Reset(); _player = player; _net = net; _world = world; }
            if (Time.unscaledTime >= _nextScan) { _nextScan = Time.unscaledTime + 0.25f; Discover(player); }
            NpcSkaldVisualState state;
            if (_selected != null && NpcSkaldProtocol.TryVisual(_selected, out state) && Valid(state) && NpcSkaldRepertoire.IsInstrumental(state.Song) && Audible(Vector3.Distance(player.transform.position, _selected.transform.position), ClearLine(player, _selected))) Play(_selected, state);
            else
            {
                if (_selected != null)
                {
                    // The lyre is dropped only when the performance itself ended or became
                    // invalid. A performer who is merely out of hearing keeps the visual.
                    if (!NpcSkaldProtocol.TryVisual(_selected, out state) || !Valid(state) || !NpcSkaldRepertoire.IsInstrumental(state.Song))
                    {
                        NpcSkaldLyreVisual visual;
                        if (Visuals.TryGetValue(_selected, out visual)) { visual.Clear(); Visuals.Remove(_selected); }
                    }
                }
                _selected = null;
                FadeSound(false);
            }
        }

        /// <summary>
        /// Works in three phases. First it revalidates tracked NPCs, keeping those still
        /// instrumental within 25 m. Then it adds new ones from a rotating window. Finally it
        /// chooses the selected performer from States.
        /// </summary>
        private static void Discover(Player player)
        {
            Seen.Clear(); States.Clear();
            foreach (var pair in Visuals)
            {
                NpcSkaldVisualState state;
                if (pair.Key != null && NpcSkaldProtocol.TryVisual(pair.Key, out state) && Valid(state) && NpcSkaldRepertoire.IsInstrumental(state.Song) && Vector3.Distance(player.transform.position, pair.Key.transform.position) <= 25f)
                {
                    Seen.Add(pair.Key); States[pair.Key] = state; pair.Value.Show(pair.Key);
                }
            }
            Remove.Clear();
            foreach (var pair in Visuals) if (pair.Key == null || !Seen.Contains(pair.Key)) Remove.Add(pair.Key);
            foreach (var old in Remove) { Visuals[old].Clear(); Visuals.Remove(old); }
            const float Radius = 25f;
            const int CandidateBudget = 64;
            const int TrackingLimit = 64;
            var loaded = RoleplayNpc.GetLoadedSnapshot();
            var inspect = Mathf.Min(CandidateBudget, loaded.Length);
            // Example: with 100 loaded, cursor 90 and budget 64, indices 90..99 and then 0..53 are
            // inspected, and the cursor becomes (90+64)%100 = 54.
            var firstIndex = loaded.Length == 0 ? 0 : _scanCursor % loaded.Length;
            for (int offset = 0; offset < inspect; offset++)
            {
                var npc = loaded[(firstIndex + offset) % loaded.Length];
                NpcSkaldVisualState state;
                if (npc == null || Visuals.ContainsKey(npc) || !NpcSkaldProtocol.TryVisual(npc, out state) || !Valid(state) || !NpcSkaldRepertoire.IsInstrumental(state.Song)) continue;
                var distance = Vector3.Distance(player.transform.position, npc.transform.position);
                if (!NpcSkaldRepertoire.Finite(distance) || distance > Radius) continue;
                // At the 64 limit, the tracked NPC farthest from the player is evicted, but only
                // if it is farther than the new candidate and is not the one currently playing. If
                // none qualifies, the candidate is skipped.
                if (Visuals.Count >= TrackingLimit)
                {
                    RoleplayNpc losingCandidate = null;
                    var losingDistance = distance;
                    foreach (var candidate in Visuals.Keys)
                    {
                        var candidateDistance = Vector3.Distance(player.transform.position, candidate.transform.position);
                        if (candidate != _audible && candidateDistance > losingDistance)
                        {
                            losingCandidate = candidate;
                            losingDistance = candidateDistance;
                        }
                    }
                    if (losingCandidate == null) continue;
                    Visuals[losingCandidate].Clear();
                    Visuals.Remove(losingCandidate);
                    States.Remove(losingCandidate);
                    Seen.Remove(losingCandidate);
                }
                var visual = new NpcSkaldLyreVisual();
                Visuals.Add(npc, visual);
                visual.Show(npc);
                Seen.Add(npc); States[npc] = state;
            }
            _scanCursor = loaded.Length == 0 ? 0 : (firstIndex + inspect) % loaded.Length;
            RoleplayNpc next = null;
            var nextDistance = float.MaxValue;
            // The NPC already being heard with the same token wins outright: its distance is set
            // to -1 and later entries are ignored. Otherwise the nearest audible NPC wins, which
            // avoids switching between performers while one is playing.
            foreach (var pair in States)
            {
                var npc = pair.Key;
                var state = pair.Value;
                var distance = Vector3.Distance(player.transform.position, npc.transform.position);
                if (!NpcSkaldRepertoire.Finite(distance)) continue;
                // ClearLine is only queried within 10 m, because Audible rejects anything farther
                // anyway.
                var lineOfSight = distance <= 10f && ClearLine(player, npc);
                if (!Audible(distance, lineOfSight)) continue;
                if (npc == _audible && state.Token == _token) { next = npc; nextDistance = -1f; continue; }
                if (nextDistance < 0f || distance >= nextDistance) continue;
                next = npc; nextDistance = distance;
            }
            _selected = next;
        }

        private static bool ClearLine(Player player, RoleplayNpc npc)
        {
            return NpcSkaldProtocol.CanHear(npc, player);
        }

        private static AudioSource NativeSource()
        {
            var man = MusicMan.instance;
            return man == null || MusicSource == null ? null : MusicSource.GetValue(man) as AudioSource;
        }

        /// <summary>
        /// A non-positive master volume, or a missing or muted native source, stops the sound at
        /// once. A new performer, token or song fades the old sound out first. The new one starts
        /// only after the gain reaches zero and StopSound clears the playback state.
        /// </summary>
        private static void Play(RoleplayNpc npc, NpcSkaldVisualState state)
        {
            if (!NpcSkaldRepertoire.IsInstrumental(state.Song)) { FadeSound(false); return; }
            var native = NativeSource();
            var volume = MusicMan.m_masterMusicVolume;
            if (!NpcSkaldRepertoire.Finite(volume) || volume <= 0f || native == null || native.mute) { StopSound(); return; }
            var changedSource = _audible != npc || _token != state.Token || _song != state.Song;
            if (changedSource && _audio != null && _audio.isPlaying && Fade.Gain > 0f)
            {
                FadeSound(false);
                return;
            }
            // EnsureClip returns false while the data is still loading, so the sound fades out in
            // the meantime.
            if (!EnsureClip()) { FadeSound(false); return; }
            try
            {
                if (_audio == null)
                {
                    // The source is created once and reused. spatialBlend 0 makes it
                    // non-positional, so its loudness comes only from the volume set in FadeSound.
                    _audioObject = new GameObject("Skald local music"); _audio = _audioObject.AddComponent<AudioSource>(); _audioObject.AddComponent<NpcSkaldAudioLifetime>();
                    _audio.playOnAwake = false; _audio.loop = false; _audio.spatialBlend = 0f; _audio.pitch = 1f;
                }
                _audio.outputAudioMixerGroup = MusicMan.instance.m_musicMixer;
                _audio.clip = _clip;
                if (changedSource || !_audio.isPlaying)
                {
                    // Playback starts silent and fades in. It seeks to the performance's elapsed
                    // time so a listener joins mid-song, capped at 89.95 s.
                    _audio.volume = 0f;
                    _audio.time = Mathf.Min(state.Elapsed, 89.95f);
                    _audio.Play();
                    if (!_audio.isPlaying) { StopSound(); return; }
                }
                else if (Mathf.Abs(_audio.time - state.Elapsed) > 1.5f) _audio.time = Mathf.Min(state.Elapsed, 89.95f);
                _audible = npc; _token = state.Token; _song = state.Song;
                FadeSound(true);
            }
            catch (Exception) { ClipUnavailable(); }
        }

        /// <summary>
        /// Works across several calls. The first starts NpcSkaldAudioData.Load on the thread pool
        /// and returns false. Later calls return false until the task completes. The clip is then
        /// created on the calling thread from the finished data.
        /// </summary>
        private static bool EnsureClip()
        {
            if (_audioFailed) return false;
            if (_clip != null) return true;
            if (_data == null)
            {
                if (_pendingData == null)
                {
                    _pendingData = Task.Factory.StartNew(delegate { return NpcSkaldAudioData.Load(); }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
                    return false;
                }
                if (!_pendingData.IsCompleted) return false;
                var done = _pendingData; _pendingData = null;
                // A faulted or cancelled load latches audio as unavailable until the next Reset.
                if (done.IsFaulted || done.IsCanceled)
                {
                    if (done.IsFaulted) { done.Exception.GetBaseException(); }
                    ClipUnavailable(); return false;
                }
                _data = done.Result;
            }
            try
            {
                _clip = AudioClip.Create("The Bard's Tale (Example Composer, CC0)", NpcSkaldAudioData.Frames, 1, NpcSkaldAudioData.SampleRate, false);
                // A null clip, a missing SetData method or a false return all count as failure.
                if (_clip == null || SetClipData == null || !(bool)SetClipData.Invoke(_clip, new object[] { _data.Samples, 0 }))
                {
                    ClipUnavailable();
                    return false;
                }
                return true;
            }
            catch (Exception) { ClipUnavailable(); return false; }
        }

        /// <summary>
        /// Latches _audioFailed so the warning is logged once. Reset clears the latch.
        /// </summary>
        private static void ClipUnavailable()
        {
            StopSound();
            if (_clip != null) UnityEngine.Object.Destroy(_clip);
            _clip = null;
            if (!_audioFailed) RoleplayNPCPlugin.Log.LogWarning("Embedded Skald audio unavailable. Spoken performance remains available.");
            _audioFailed = true;
        }

        /// <summary>
        /// Advances the shared fade and applies it both ways. The native music is lowered by gain
        /// through the lease, while the local source rises to 0.65 of master volume times gain.
        /// Example: master 0.8 with gain 0.5 gives a local volume of 0.26, and the native music at
        /// half its baseline.
        /// </summary>
        private static void FadeSound(bool wanted)
        {
            // With nothing playing, this stops everything, which also resets the fade and releases
            // the lease.
            if (_audio == null || !_audio.isPlaying) { StopSound(); return; }
            var native = NativeSource();
            var volume = MusicMan.m_masterMusicVolume;
            var gain = Fade.Step(Time.unscaledTime, wanted);
            if (!Lease.Apply(native, volume, gain)) { StopSound(); return; }
            _audio.volume = Mathf.Clamp01(volume) * 0.65f * gain;
            if (!wanted && gain <= 0f) StopSound();
        }

        internal static void BeforeNativeMusicUpdate()
        {
            Lease.BeforeNativeUpdate();
        }

        /// <summary>
        /// Runs as the Harmony postfix. It re-lowers the native music after its update, and stops
        /// when that source is gone, muted or the master volume is not positive.
        /// </summary>
        internal static void RefreshMusicLease()
        {
            if (_audio == null || !_audio.isPlaying) return;
            var native = NativeSource();
            if (native == null || native.mute || !NpcSkaldRepertoire.Finite(MusicMan.m_masterMusicVolume) || MusicMan.m_masterMusicVolume <= 0f) { StopSound(); return; }
            Lease.AfterNativeUpdate(native, MusicMan.m_masterMusicVolume);
        }

        /// <summary>
        /// Stops playback, restores the native volume through Release, zeroes the fade and forgets
        /// the current performance. The AudioSource object and the clip are kept for reuse.
        /// </summary>
        private static void StopSound()
        {
            if (_audio != null) _audio.Stop();
            Lease.Release();
            Fade.Reset();
            _audible = null; _token = 0; _song = -1;
        }
        /// <summary>
        /// Ignored while Reset runs, since Reset destroys the object itself, and for any other
        /// object. Otherwise the references are dropped so the next Play creates a new source.
        /// </summary>
        internal static void AudioObjectLost(GameObject lost)
        {
            if (_resetting || lost != _audioObject) return;
            StopSound();
            _audio = null;
            _audioObject = null;
            if (lost != null) UnityEngine.Object.Destroy(lost);
        }

        /// <summary>
        /// _resetting blocks reentry. Clearing _audioFailed lets the clip be rebuilt later, and
        /// _data and any pending load are kept so that rebuild reuses them.
        /// </summary>
        internal static void Reset()
        {
            if (_resetting) return;
            _resetting = true;
            try
            {
                StopSound();
                foreach (var visual in Visuals.Values) visual.Clear();
                Visuals.Clear(); Seen.Clear(); Remove.Clear(); States.Clear(); _selected = null;
                var old = _audioObject; _audioObject = null; _audio = null; if (old != null) UnityEngine.Object.Destroy(old);
                if (_clip != null) UnityEngine.Object.Destroy(_clip); _clip = null; _song = -1;
                NpcSkaldLyreVisual.ResetGeometry();
                _player = null; _net = null; _world = 0; _nextScan = 0f; _scanCursor = 0; _audioFailed = false;
            }
            finally { _resetting = false; }
        }
    }

    /// <summary>
    /// The prefix and postfix bracket every MusicMan.Update, so the native code never sees the
    /// lowered volume as its own.
    /// </summary>
    [HarmonyPatch(typeof(MusicMan), "Update")]
    internal static class NpcSkaldNativeMusicPatch
    {
        [HarmonyPrefix] private static void Prefix() { NpcSkaldPresentation.BeforeNativeMusicUpdate(); }
        [HarmonyPostfix] private static void Postfix() { NpcSkaldPresentation.RefreshMusicLease(); }
    }
}
