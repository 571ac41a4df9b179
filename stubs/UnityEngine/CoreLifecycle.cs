// Stand-in for Unity's object lifecycle: the registry of live objects, Awake/OnEnable/Start/OnDisable/OnDestroy,
// deferred Destroy, and Instantiate's clone of a hierarchy with its serialized fields.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the list of live GameObjects, their immediate and deferred destruction, and
    /// Instantiate's copy of a hierarchy with its serialized fields. Lifecycle records which
    /// components have woken and been enabled, and sends Awake, OnEnable, Start, OnDisable and the
    /// per-frame messages sorted by DefaultExecutionOrder and then by the order in which components
    /// first woke.
    /// </summary>
    internal static class Objects
    {
        private static int order;
        public static readonly List<GameObject> All = new List<GameObject>();
        private static readonly List<(Object obj, float time)> pendingDestroy = new List<(Object, float)>();

        public static void Register(GameObject go)
        {
            go.order = ++order;
            All.Add(go);
        }

        public static void Reset()
        {
            All.Clear();
            pendingDestroy.Clear();
        }

        public static object Create(Type type)
        {
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        public static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            foreach (var go in All.ToArray())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) yield return g;
                foreach (var c in go.components.ToArray())
                {
                    if (c is T t && !c.destroyed && (includeInactive || !(c is Behaviour b) || b.enabled)) yield return t;
                }
            }
        }

        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            pendingDestroy.Add((obj, Time.time + t));
        }

        /// End of frame: the objects whose Destroy is due go now.
        public static void ProcessDestroy()
        {
            var due = pendingDestroy.Where(p => p.time <= Time.time).ToList();
            pendingDestroy.RemoveAll(p => p.time <= Time.time);
            foreach (var (obj, _) in due) DestroyNow(obj);
        }

        public static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                    foreach (var c in go.components.ToArray()) DestroyComponent(c);
                    go.transform.parentTransform?.children.Remove(go.transform);
                    go.destroyed = true;
                    All.Remove(go);
                    break;
                // Destroying a Transform here destroys its whole GameObject, unlike Unity, which
                // refuses to destroy a Transform component and logs an error instead.
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.gameObject.components.Remove(c);
                    break;
                // Any other object, such as a ScriptableObject, is only marked destroyed in this
                // stub, whereas Unity also sends a ScriptableObject its OnDisable and OnDestroy
                // messages.
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c.enabledCalled) Lifecycle.Disable(c);
            if (c.awoken) Messages.Call(c, "OnDestroy", null);
            if (c is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
                mb.CancelDestroyToken();
            }
            Lifecycle.Remove(c);
            c.destroyed = true;
        }

        public static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Create(so.GetType());
                CopyFields(so, copy, new Dictionary<Object, Object>());
                copy.name = so.name + "(Clone)";
                return copy;
            }
            var sourceGo = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            bool wasLoading = Lifecycle.Loading;
            Lifecycle.Loading = true;
            var clone = CloneTree(sourceGo, map);
            foreach (var pair in map)
            {
                if (pair.Key is Component c) CopyFields(c, (Component)pair.Value, map);
            }
            clone.name = sourceGo.name + "(Clone)";
            if (parent != null) clone.transform.SetParent(parent, worldPositionStays);
            if (position.HasValue) clone.transform.position = position.Value;
            if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            Lifecycle.Loading = wasLoading;
            if (!wasLoading && clone.activeInHierarchy) Lifecycle.Activate(clone);
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform.GetType()) { layer = source.layer, tag = source.tag };
            if (!source.activeSelf) go.SetActive(false);
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Create(c.GetType());
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (var child in source.transform.children)
            {
                var childClone = CloneTree(child.gameObject, map);
                childClone.transform.parentTransform = go.transform;
                go.transform.children.Add(childClone.transform);
            }
            return go;
        }

        private static bool IsStubType(Type t) => t.Assembly == typeof(Object).Assembly;

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (var t = source.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly && !IsStubType(t)) continue;
                    if (!IsStubType(t) && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!IsStubType(t) && !IsSerializable(f.FieldType)) continue;
                    f.SetValue(target, CloneValue(f.GetValue(source), map, 0));
                }
            }
        }

        private static bool IsSerializable(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)) return true;
            if (type.IsArray) return IsSerializable(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(type.GetGenericArguments()[0]);
            return type.IsValueType || type.IsSerializable;
        }

        private static object CloneValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _:
                    return value;
                case Array array:
                    var arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(CloneValue(array.GetValue(i), map, depth + 1), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) listCopy.Add(CloneValue(item, map, depth + 1));
                    return listCopy;
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || depth > 8 || typeof(Delegate).IsAssignableFrom(type)) return value;
            if (!type.IsValueType && !type.IsSerializable) return value;
            // A public or [SerializeField] field of a System type such as Dictionary passes the
            // checks in CopyFields and is then shared by reference between original and clone;
            // Unity does not serialize a Dictionary, so there the clone keeps whatever its own
            // constructor or field initializer set.
            if (type.Namespace != null && type.Namespace.StartsWith("System")) return value;
            var copy = type.IsValueType ? value : Create(type);
            CopyFields(value, copy, map);
            return copy;
        }
    }

    internal static class Lifecycle
    {
        public static bool Loading;
        private static int sequence;
        private static readonly Dictionary<Component, (int order, int seq)> behaviours = new Dictionary<Component, (int, int)>();
        private static List<Component> sorted;
        private static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();

        public static void Reset()
        {
            behaviours.Clear();
            sorted = null;
            pendingStart.Clear();
            Loading = false;
        }

        private static int OrderOf(Type type) => type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        /// Awake then OnEnable for each component, in execution order, as a scene load or an activation does.
        public static void Wake(IEnumerable<Component> components)
        {
            foreach (var c in components.OrderBy(c => OrderOf(c.GetType())).ToList())
            {
                if (c.destroyed || c.awoken || !c.gameObject.activeInHierarchy) continue;
                c.awoken = true;
                if (!behaviours.ContainsKey(c))
                {
                    behaviours[c] = (OrderOf(c.GetType()), ++sequence);
                    sorted = null;
                }
                Messages.Call(c, "Awake", null);
                if (!c.destroyed && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled)) Enable(c);
            }
        }

        public static void Activate(GameObject root)
        {
            var list = new List<Component>();
            Collect(root.transform, list);
            Wake(list.Where(c => !c.awoken));
            foreach (var c in list)
            {
                if (c.awoken && !c.enabledCalled && !c.destroyed && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled)) Enable(c);
            }
        }

        private static void Collect(Transform t, List<Component> list)
        {
            if (!t.gameObject.activeSelf) return;
            list.AddRange(t.gameObject.components);
            foreach (var child in t.children) Collect(child, list);
        }

        public static void ActiveChanged(GameObject go, bool nowActive)
        {
            if (Loading) return;
            if (nowActive)
            {
                Activate(go);
                return;
            }
            // The object itself is no longer active; its components and its active children's are disabled.
            var list = new List<Component>(go.components);
            foreach (var child in go.transform.children) Collect(child, list);
            foreach (var c in list)
            {
                if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                if (c.enabledCalled) Disable(c);
            }
        }

        public static void SetEnabled(Behaviour b, bool value)
        {
            if (value && !b.enabledCalled) Enable(b);
            else if (!value && b.enabledCalled) Disable(b);
        }

        private static void Enable(Component c)
        {
            c.enabledCalled = true;
            if (c is MonoBehaviour mb && !mb.started && !pendingStart.Contains(mb)) pendingStart.Add(mb);
            Messages.Call(c, "OnEnable", null);
        }

        public static void Disable(Component c)
        {
            c.enabledCalled = false;
            Messages.Call(c, "OnDisable", null);
        }

        public static void Remove(Component c)
        {
            if (behaviours.Remove(c)) sorted = null;
        }

        public static void RunStarts()
        {
            while (pendingStart.Count > 0)
            {
                var batch = pendingStart.OrderBy(b => behaviours.TryGetValue(b, out var k) ? k.order : 0).ToList();
                pendingStart.Clear();
                foreach (var mb in batch)
                {
                    if (mb.started || !mb || !mb.isActiveAndEnabled) continue;
                    mb.started = true;
                    Messages.Call(mb, "Start", null);
                }
            }
        }

        /// Calls a per-frame message on every enabled, active component, in execution order.
        public static void Broadcast(string message)
        {
            sorted ??= behaviours.OrderBy(p => p.Value.order).ThenBy(p => p.Value.seq).Select(p => p.Key).ToList();
            foreach (var c in sorted.ToArray())
            {
                if (c.destroyed || !c.enabledCalled) continue;
                if (c is MonoBehaviour mb && !mb.started) continue;
                if (Messages.Find(c.GetType(), message) != null) Messages.Call(c, message, null);
            }
        }
    }
}
