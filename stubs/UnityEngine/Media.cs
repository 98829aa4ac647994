// Stand-in for the host (Unity): animation, audio, renderers, meshes, materials, shaders, line renderers and particle systems - plain objects that keep what is set on them.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.Audio;
using ValheimStandIn;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
    }

    public class AnimationEvent { }

    public class Motion : Object { }

    public class AnimationClip : Motion
    {
        [SerializeField] internal float m_length = 1f;
        private AnimationEvent[] m_events = new AnimationEvent[0];

        public float length => m_length;
        public AnimationEvent[] events { get => (AnimationEvent[])m_events.Clone(); set => m_events = value == null ? new AnimationEvent[0] : (AnimationEvent[])value.Clone(); }
    }

    // Parameters, layers and states belong to the controller, as in Unity; the host fills them in (full-path state hashes).
    public class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimationClip> m_clips = new List<AnimationClip>();
        internal readonly List<AnimatorControllerParameter> m_parameters = new List<AnimatorControllerParameter>();
        internal readonly List<string> m_layers = new List<string> { "Base Layer" };
        internal readonly HashSet<int> m_states = new HashSet<int>();
        // A trigger that moves a layer into a state for the length of the clip the state plays, then back to the layer's first state.
        internal readonly Dictionary<int, (int Layer, int State, string Clip)> m_triggeredStates = new Dictionary<int, (int, int, string)>();
        internal readonly Dictionary<int, int> m_layerEntryStates = new Dictionary<int, int>();

        internal RuntimeAnimatorController() { }

        internal virtual RuntimeAnimatorController Definition => this;
        public virtual AnimationClip[] animationClips => m_clips.ToArray();
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly RuntimeAnimatorController m_controller;
        private readonly Dictionary<string, AnimationClip> m_overrides = new Dictionary<string, AnimationClip>();

        public AnimatorOverrideController(RuntimeAnimatorController controller) { m_controller = controller; }

        internal override RuntimeAnimatorController Definition => m_controller == null ? this : m_controller.Definition;
        private AnimationClip[] Originals => m_controller == null ? new AnimationClip[0] : m_controller.animationClips;

        public AnimationClip this[string name]
        {
            get
            {
                if (m_overrides.TryGetValue(name, out AnimationClip clip)) return clip;
                foreach (AnimationClip original in Originals) if (original != null && original.name == name) return original;
                return null;
            }
            set
            {
                if (value == null) m_overrides.Remove(name);
                else m_overrides[name] = value;
            }
        }

        public override AnimationClip[] animationClips =>
            Array.ConvertAll(Originals, c => c != null && m_overrides.TryGetValue(c.name, out AnimationClip o) ? o : c);
    }

    public struct AnimatorStateInfo
    {
        private readonly int m_fullPathHash;
        internal AnimatorStateInfo(int fullPathHash) { m_fullPathHash = fullPathHash; }
        public int fullPathHash => m_fullPathHash;
        public bool IsName(string name) => Animator.StringToHash(name) == m_fullPathHash;
    }

    public struct AnimatorClipInfo
    {
        private readonly AnimationClip m_clip;
        public AnimationClip clip => m_clip;
    }

    public class StateMachineBehaviour : ScriptableObject { }

    public class Animator : Behaviour
    {
        [SerializeField] private RuntimeAnimatorController m_controller;
        private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
        private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
        private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> m_currentStates = new Dictionary<int, int>();
        private readonly Dictionary<int, float> m_stateEnds = new Dictionary<int, float>();

        // Unity's hash: the CRC-32 of the UTF-8 name.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1u)));
            }
            return (int)~crc;
        }

        public RuntimeAnimatorController runtimeAnimatorController { get => m_controller; set => m_controller = value; }
        private RuntimeAnimatorController Definition => m_controller == null ? null : m_controller.Definition;

        public AnimatorControllerParameter[] parameters => Definition == null ? new AnimatorControllerParameter[0] : Definition.m_parameters.ToArray();

        internal void AddParameter(string name, AnimatorControllerParameterType type)
        {
            if (m_controller == null) m_controller = new RuntimeAnimatorController();
            List<AnimatorControllerParameter> list = Definition.m_parameters;
            if (!list.Exists(p => p.name == name)) list.Add(new AnimatorControllerParameter { name = name, type = type });
        }

        /// <summary>
        /// Setting a parameter that the controller does not define only stores the value here,
        /// while Unity logs a warning that the parameter does not exist.
        /// </summary>
        public void SetBool(int id, bool value) => m_bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_bools.TryGetValue(id, out bool value) && value;
        public void SetInteger(int id, int value) => m_ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_ints.TryGetValue(id, out int value) ? value : 0;
        public void SetFloat(int id, float value) => m_floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_floats.TryGetValue(id, out float value) ? value : 0f;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));

        /// <summary>
        /// In Unity a trigger stays set until a transition uses it. Here, a trigger that the host
        /// tied to a state moves its layer there at once, with no transition, and the trigger is
        /// then cleared. The layer goes back to its entry state once the clip's length has passed,
        /// or 1 s if there is no clip. Other triggers only set the flag.
        /// </summary>
        public void SetTrigger(int id)
        {
            m_bools[id] = true;
            if (Definition == null || !Definition.m_triggeredStates.TryGetValue(id, out var entry)) return;
            AnimationClip clip = m_controller is AnimatorOverrideController overrides ? overrides[entry.Clip] : Array.Find(m_controller.animationClips, c => c != null && c.name == entry.Clip);
            m_currentStates[entry.Layer] = entry.State;
            m_stateEnds[entry.Layer] = Time.time + (clip != null ? clip.length : 1f);
            m_bools[id] = false;
        }
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => m_bools[id] = false;

        public int layerCount => Definition == null ? 0 : Definition.m_layers.Count;
        public int GetLayerIndex(string layerName) => Definition == null ? -1 : Definition.m_layers.IndexOf(layerName);
        /// <summary>
        /// States are kept for the whole controller, so any layer in range accepts a state of any
        /// other layer, while Unity checks the given layer.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => layerIndex >= 0 && layerIndex < layerCount && Definition.m_states.Contains(stateID);

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            // Layer -1 means layer 0 here, whereas Unity plays the first state with that hash in
            // any layer. normalizedTime is ignored.
            if (layer < 0) layer = 0;
            m_stateEnds.Remove(layer);
            if (HasState(layer, stateNameHash)) m_currentStates[layer] = stateNameHash;
            else HostLog.Write("[Warning: Unity Log] Animator.Play: State could not be found");
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            // The return to the entry state happens only when this is read, not as time passes.
            if (m_stateEnds.TryGetValue(layerIndex, out float end) && Time.time >= end)
            {
                m_stateEnds.Remove(layerIndex);
                m_currentStates[layerIndex] = Definition != null && Definition.m_layerEntryStates.TryGetValue(layerIndex, out int entry) ? entry : 0;
            }
            // A layer that has never been played or triggered reports hash 0, while Unity reports
            // the layer's default state.
            return new AnimatorStateInfo(m_currentStates.TryGetValue(layerIndex, out int hash) ? hash : 0);
        }

        // The host's controller: a layer whose first state is `entry`, and a trigger that plays a clip in one of its states.
        internal void AddTriggeredState(string layer, string entry, string trigger, string state, AnimationClip clip)
        {
            AddParameter(trigger, AnimatorControllerParameterType.Trigger);
            RuntimeAnimatorController controller = Definition;
            if (!controller.m_layers.Contains(layer)) controller.m_layers.Add(layer);
            int index = controller.m_layers.IndexOf(layer);
            controller.m_layerEntryStates[index] = StringToHash(layer + "." + entry);
            controller.m_states.Add(StringToHash(layer + "." + entry));
            controller.m_states.Add(StringToHash(layer + "." + state));
            controller.m_clips.Add(clip);
            controller.m_triggeredStates[StringToHash(trigger)] = (index, StringToHash(layer + "." + state), clip.name);
        }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
        /// <summary>
        /// This does nothing here, while Unity's Animator.Update moves the animator forward by
        /// deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
    }

    public class AudioBehaviour : Behaviour { }

    public sealed class AudioClip : Object
    {
        private int m_samples, m_channels, m_frequency;
        private bool m_stream;
        internal float[] m_data;

        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length, channels and frequency of a created clip must be larger than 0");
            return new AudioClip { name = name, m_samples = lengthSamples, m_channels = channels, m_frequency = frequency, m_stream = stream, m_data = new float[(long)lengthSamples * channels] };
        }

        // As Unity: the data are written from offsetSamples on and wrap around at the end of the clip.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new NullReferenceException("data");
            if (offsetSamples < 0 || offsetSamples >= m_samples) return false;
            for (int i = 0; i < data.Length && i < m_data.Length; i++) m_data[((long)offsetSamples * m_channels + i) % m_data.Length] = data[i];
            return true;
        }
    }

    public class AudioSource : AudioBehaviour
    {
        private bool m_playing;

        [field: SerializeField] public AudioClip clip { get; set; }
        [field: SerializeField] public AudioMixerGroup outputAudioMixerGroup { get; set; }
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public bool mute { get; set; }
        [field: SerializeField] public bool playOnAwake { get; set; } = true;
        [field: SerializeField] public float volume { get; set; } = 1f;
        [field: SerializeField] public float pitch { get; set; } = 1f;
        [field: SerializeField] public float spatialBlend { get; set; }
        public float time { get; set; }

        public bool isPlaying => m_playing && isActiveAndEnabled;
        /// <summary>
        /// No sound plays and time never moves on, so a source stays playing until Stop even when
        /// its clip is not looped, unlike Unity, where it stops at the clip's end.
        /// </summary>
        public void Play() => m_playing = clip != null && isActiveAndEnabled;
        public void Stop() => m_playing = false;
    }

    // Reached by reflection only: its own "enabled" property, as Unity's Cloth has.
    public sealed class Cloth : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
    }

    public class Renderer : Component
    {
        [SerializeField] private Material[] m_materials = new Material[0];

        [field: SerializeField] public bool enabled { get; set; } = true;

        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value == null ? new Material[0] : (Material[])value.Clone(); }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0) m_materials = new Material[1];
                m_materials[0] = value;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        internal readonly List<int[]> m_triangles = new List<int[]> { new int[0] };

        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Bounds bounds { get; set; }

        public int subMeshCount
        {
            get => m_triangles.Count;
            set
            {
                while (m_triangles.Count < value) m_triangles.Add(new int[0]);
                if (value >= 0 && m_triangles.Count > value) m_triangles.RemoveRange(value, m_triangles.Count - value);
            }
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0 || submesh >= m_triangles.Count)
            {
                HostLog.Write("[Error  : Unity Log] Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            // The indices are not checked against the vertices, while Unity refuses triangles that
            // point past the vertex count.
            m_triangles[submesh] = triangles == null ? new int[0] : (int[])triangles.Clone();
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            Bounds b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals() { }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        private Shader() { }

        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Any name yields a shader, made the first time it is asked for, whereas Unity's
            // Shader.Find returns null for a shader it does not know.
            if (!s_shaders.TryGetValue(name, out Shader shader) || shader == null) s_shaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader) { m_shader = shader; }

        public Material(Material source)
        {
            m_shader = source.m_shader;
            color = source.color;
            name = source.name;
        }

        internal Shader m_shader;
        public Color color { get; set; } = Color.white;

        // The stand-in's shaders have one property, the main colour that `color` reads and writes.
        public bool HasProperty(string name) => name == "_Color";
    }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] m_positions = new Vector3[0];

        [field: SerializeField] public bool useWorldSpace { get; set; } = true;
        [field: SerializeField] public float widthMultiplier { get; set; } = 1f;
        [field: SerializeField] public Color startColor { get; set; } = Color.white;
        [field: SerializeField] public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index >= 0 && index < m_positions.Length) m_positions[index] = position;
        }
    }

    public sealed class ParticleSystem : Component
    {
        [SerializeField] internal bool m_emissionEnabled = true;

        public EmissionModule emission => new EmissionModule(this);

        public struct EmissionModule
        {
            private readonly ParticleSystem m_system;
            internal EmissionModule(ParticleSystem system) { m_system = system; }
            public bool enabled { get => m_system.m_emissionEnabled; set => m_system.m_emissionEnabled = value; }
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
