// Stand-in for the host (Unity): the engine side of the object model - live objects, the MonoBehaviour messages
// (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy), Instantiate's copy and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimStandIn
{
    /// <summary>
    /// Plays the engine's part in the object model. GameObjects passed to Register are kept in a
    /// list, and each MonoBehaviour that is added or cloned is tracked. Wake sends Awake once, and
    /// sends OnEnable only while the behaviour is enabled and active in the hierarchy. Sleep sends
    /// OnDisable only after an OnEnable, so the two alternate. Destroy queues an object with a due
    /// time, and ProcessPendingDestroys tears down the due ones, sending OnDisable to a whole tree
    /// before any OnDestroy. Instantiate rebuilds the tree, copies serialised fields through one
    /// original-to-copy map, then wakes the active clones.
    /// </summary>
    internal static class Lifecycle
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, float>> s_pendingDestroy = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject go) => s_objects.Add(go);

        internal static List<GameObject> AllObjects() => new List<GameObject>(s_objects);

        internal static List<T> FindAll<T>(bool includeInactive) where T : Object
        {
            List<T> result = new List<T>();
            foreach (GameObject go in AllObjects())
            {
                if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T self) { result.Add(self); continue; }
                foreach (Component c in go.m_components) if (c is T t && !c.m_destroyed) result.Add(t);
            }
            return result;
        }

        internal static MethodInfo FindMessage(Type type, string name)
        {
            if (s_messages.TryGetValue((type, name), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            s_messages[(type, name)] = found;
            return found;
        }

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = FindMessage(behaviour.GetType(), message);
            if (method == null) return;
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { HostLog.Exception(e.InnerException ?? e, behaviour.GetType().Name + "." + message); }
        }

        private static void Wake(MonoBehaviour behaviour)
        {
            if (behaviour.m_destroyed) return;
            if (!behaviour.m_awoken)
            {
                behaviour.m_awoken = true;
                Send(behaviour, "Awake");
            }
            if (behaviour.m_enabled && !behaviour.m_onEnableCalled && !behaviour.m_destroyed && behaviour.gameObject.activeInHierarchy)
            {
                behaviour.m_onEnableCalled = true;
                Send(behaviour, "OnEnable");
            }
        }

        private static void Sleep(MonoBehaviour behaviour)
        {
            if (!behaviour.m_onEnableCalled) return;
            behaviour.m_onEnableCalled = false;
            Send(behaviour, "OnDisable");
        }

        internal static void ComponentAdded(Component component)
        {
            if (component is not MonoBehaviour behaviour) return;
            s_behaviours.Add(behaviour);
            if (component.gameObject.activeInHierarchy) Wake(behaviour);
        }

        internal static void EnabledChanged(Behaviour component)
        {
            if (component is not MonoBehaviour behaviour || !component.gameObject.activeInHierarchy) return;
            if (behaviour.m_enabled) Wake(behaviour);
            else Sleep(behaviour);
        }

        internal static void ActiveChanged(GameObject root, bool nowActive)
        {
            foreach (GameObject go in Hierarchy(root))
            {
                if (go.activeInHierarchy != nowActive) continue;
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c is not MonoBehaviour behaviour) continue;
                    if (nowActive) Wake(behaviour);
                    else
                    {
                        Sleep(behaviour);
                        Coroutines.StopAll(behaviour);
                    }
                }
            }
        }

        private static List<GameObject> Hierarchy(GameObject root)
        {
            List<GameObject> result = new List<GameObject>();
            void Walk(Transform node)
            {
                result.Add(node.gameObject);
                foreach (Transform child in node.m_children.ToArray()) Walk(child);
            }
            Walk(root.transform);
            return result;
        }

        internal static void Destroy(Object obj, float delay)
        {
            if (obj == null) return;
            s_pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
        }

        internal static void ProcessPendingDestroys()
        {
            for (int i = 0; i < s_pendingDestroy.Count; i++)
            {
                if (Time.time < s_pendingDestroy[i].Value) continue;
                Object obj = s_pendingDestroy[i].Key;
                s_pendingDestroy.RemoveAt(i--);
                DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go:
                    List<GameObject> all = Hierarchy(go);
                    foreach (GameObject node in all)
                        foreach (Component c in node.m_components.ToArray())
                            if (c is MonoBehaviour b) Sleep(b);
                    foreach (GameObject node in all)
                        foreach (Component c in node.m_components.ToArray())
                            if (c is MonoBehaviour b) Retire(b);
                    foreach (GameObject node in all)
                    {
                        foreach (Component c in node.m_components) c.m_destroyed = true;
                        node.m_destroyed = true;
                        s_objects.Remove(node);
                    }
                    go.transform.parent?.m_children.Remove(go.transform);
                    break;
                case Transform:
                    HostLog.Write("Destroying the transform component is not allowed.");
                    break;
                case Component component:
                    if (component is MonoBehaviour behaviour)
                    {
                        Sleep(behaviour);
                        Retire(behaviour);
                    }
                    component.m_destroyed = true;
                    component.gameObject?.m_components.Remove(component);
                    break;
                default:
                    obj.m_destroyed = true;
                    break;
            }
        }

        private static void Retire(MonoBehaviour behaviour)
        {
            Coroutines.StopAll(behaviour);
            s_behaviours.Remove(behaviour);
            if (behaviour.m_awoken && !behaviour.m_destroyed) Send(behaviour, "OnDestroy");
        }

        internal static Object Instantiate(Object original, Transform parent, bool worldSpace, (Vector3, Quaternion)? pose)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = original.CloneShallow();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(source, map);
            clone.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component from && from is not Transform) CopySerializedFields(from, pair.Value, map, 0);

            Transform t = clone.transform;
            if (pose.HasValue)
            {
                t.localPosition = pose.Value.Item1;
                t.localRotation = pose.Value.Item2;
                t.SetParent(parent, true);
            }
            else
            {
                t.localPosition = source.transform.localPosition;
                t.localRotation = source.transform.localRotation;
                if (parent != null)
                {
                    if (worldSpace)
                    {
                        t.localPosition = source.transform.position;
                        t.localRotation = source.transform.rotation;
                    }
                    t.SetParent(parent, worldSpace);
                }
            }

            if (clone.activeInHierarchy)
                foreach (GameObject go in Hierarchy(clone))
                {
                    if (!go.activeInHierarchy) continue;
                    foreach (Component c in go.m_components.ToArray())
                        if (c is MonoBehaviour b) Wake(b);
                }

            if (original is Component originalComponent) return map[originalComponent];
            return clone;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject clone = new GameObject(source.name);
            clone.m_activeSelf = source.m_activeSelf;
            clone.layer = source.layer;
            clone.tag = source.tag;
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.localScale = source.transform.localScale;
            foreach (Component c in source.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_gameObject = clone;
                if (c is Behaviour behaviour) ((Behaviour)copy).m_enabled = behaviour.m_enabled;
                clone.m_components.Add(copy);
                if (copy is MonoBehaviour mb) s_behaviours.Add(mb);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.m_children)
            {
                GameObject childClone = CloneTree(child.gameObject, map);
                Transform ct = childClone.transform;
                ct.localPosition = child.localPosition;
                ct.localRotation = child.localRotation;
                ct.localScale = child.localScale;
                ct.SetParent(clone.transform, false);
            }
            return clone;
        }

        private static bool IsSerialized(FieldInfo field)
        {
            if (field.IsInitOnly || field.IsLiteral || field.IsNotSerialized) return false;
            if (field.DeclaringType == typeof(Behaviour) || field.DeclaringType == typeof(MonoBehaviour) || field.DeclaringType == typeof(Component)) return false;
            return field.IsPublic || field.GetCustomAttribute<SerializeField>() != null;
        }

        // Unity copies what it serialises: plain values, references to objects (remapped inside the copied tree),
        // [Serializable] classes, arrays and lists of those. Anything else keeps the new component's own value.
        private static bool TryCopy(object value, Type declared, Dictionary<Object, Object> map, int depth, out object copy)
        {
            copy = null;
            if (depth > 10 || typeof(Delegate).IsAssignableFrom(declared) || declared.IsInterface || declared == typeof(object)) return false;
            if (value == null) return !declared.IsValueType;
            if (value is Object unityObject)
            {
                copy = map.TryGetValue(unityObject, out Object mapped) ? mapped : unityObject;
                return true;
            }
            Type type = value.GetType();
            // Any struct is copied here as it stands. Unity copies a custom struct only when it is
            // marked [Serializable], and otherwise the clone keeps its own default.
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsValueType)
            {
                copy = value;
                return true;
            }
            if (type.IsArray)
            {
                Array source = (Array)value;
                Type element = type.GetElementType();
                Array target = Array.CreateInstance(element, source.Length);
                for (int i = 0; i < source.Length; i++)
                    if (TryCopy(source.GetValue(i), element, map, depth + 1, out object item)) target.SetValue(item, i);
                copy = target;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.GetGenericArguments()[0];
                IList target = (IList)Activator.CreateInstance(type);
                foreach (object entry in (IList)value)
                    target.Add(TryCopy(entry, element, map, depth + 1, out object item) ? item : null);
                copy = target;
                return true;
            }
            if (type.IsGenericType || !type.IsSerializable) return false;
            object instance = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            CopySerializedFields(value, instance, map, depth + 1);
            copy = instance;
            return true;
        }

        private static void CopySerializedFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (IsSerialized(field) && TryCopy(field.GetValue(from), field.FieldType, map, depth, out object value))
                        field.SetValue(to, value);
        }
    }
}
