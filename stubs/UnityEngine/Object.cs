// Stand-in for the host (Unity): the object model - Object with Unity's "destroyed object == null" rule, GameObject, Component,
// Behaviour, MonoBehaviour, ScriptableObject - with Instantiate (a copy of the serialised fields, as Unity makes one), Destroy and FindObjectsByType.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using ValheimStandIn;

namespace UnityEngine
{
    /// <summary>
    /// Gives every Object a rising instance ID and makes it compare equal to null once its
    /// destroyed flag is set. GameObject creation, component adds, enable and active changes,
    /// destruction, Instantiate and FindObjectsByType are forwarded to Lifecycle.
    /// </summary>
    public enum FindObjectsSortMode { None }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int s_nextId;
        private int m_instanceId = ++s_nextId;
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value ?? ""; }

        public int GetInstanceID() => m_instanceId;

        private static bool IsNull(Object o) => o is null || o.m_destroyed;

        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => m_instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj, float t = 0f) => Lifecycle.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => Lifecycle.DestroyNow(obj);
        /// <summary>
        /// Does nothing in this stub; in Unity it keeps the target from being destroyed when a new
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Lifecycle.Instantiate(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            (T)Lifecycle.Instantiate(original, parent, instantiateInWorldSpace, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Lifecycle.Instantiate(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Lifecycle.Instantiate(original, parent, true, (position, rotation));

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Lifecycle.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();

        internal Object CloneShallow()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_instanceId = ++s_nextId;
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private readonly Transform m_transform;
        internal bool m_activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            Lifecycle.Register(this);
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => m_transform;
        public int layer { get; set; }
        /// <summary>
        /// Accepts any string, whereas Unity throws when a tag not defined in its tag manager is
        /// assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (was != activeInHierarchy) Lifecycle.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.m_gameObject = this;
            m_components.Add(component);
            Lifecycle.ComponentAdded(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T t && !c.m_destroyed) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            List<T> result = new List<T>();
            foreach (Component c in m_components) if (c is T t && !c.m_destroyed) result.Add(t);
            return result.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            Collect(m_transform, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> result)
        {
            GameObject go = node.gameObject;
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_components) if (c is T t && !c.m_destroyed) result.Add(t);
            for (int i = 0; i < node.childCount; i++) Collect(node.GetChild(i), includeInactive, result);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform node = m_transform; node != null; node = node.parent)
            {
                if (!includeInactive && !node.gameObject.activeInHierarchy) continue;
                T found = node.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                Lifecycle.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => m_enabled && !m_destroyed && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;
        internal bool m_onEnableCalled;

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Only constructs the type; Unity's CreateInstance also runs the new object's Awake and
        /// OnEnable.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal object m_waitFor;
        internal float m_resumeAt;
        internal int m_yieldFrame;
        internal bool m_done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float m_until;
        public WaitForSecondsRealtime(float time) { m_until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < m_until;
    }

    // Game time, advanced by ValheimStandIn.Frames one frame at a time.
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        /// <summary>
        /// Both return game time as advanced frame by frame, so WaitForSecondsRealtime waits on
        /// game time here; in Unity, unscaledTime ignores timeScale and realtimeSinceStartup
        /// follows the real clock.
        /// </summary>
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; internal set; }
    }
}
