// Stand-in for UnityEngine's object model: Object (with Unity's null), GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject; messages by method name, as Unity sends them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Models Unity's object graph. A GameObject owns its Transform and its other components,
    /// components reach their siblings and the hierarchy through it, and destroyed objects compare
    /// equal to null. Lifecycle messages go by method name through Messages, which caches the
    /// method it finds for each type and starts a coroutine when a MonoBehaviour's message returns
    /// an IEnumerator.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None }
    public enum FindObjectsInactive { Exclude, Include }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        private static int nextId;
        [NonSerialized] internal int id = ++nextId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private string objectName;

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public override string ToString() => $"{name} ({GetType().Name})";

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => id;

        public static void Destroy(Object obj, float t = 0f) => Objects.Destroy(obj, t);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // The object's root is moved even when the target is a child, unlike Unity, which only
            // logs a warning for a GameObject that is not a root.
            if (go != null) go.transform.root.gameObject.scene = Scene.DontDestroy;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Objects.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Objects.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Objects.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Objects.Clone(original, parent, false, position, rotation);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Objects.Find<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => Objects.Find<T>(inactive == FindObjectsInactive.Include).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => Objects.Find<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => Objects.Find<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal Transform transformComponent;
        [NonSerialized] internal Scene scene;
        [NonSerialized] internal int order;
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            var transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transformComponent = (Transform)Objects.Create(transformType);
            Attach(transformComponent);
            Objects.Register(this);
            foreach (var type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        internal void Attach(Component c)
        {
            c.gameObjectRef = this;
            components.Add(c);
        }

        public Transform transform => transformComponent;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transformComponent.parent == null || transformComponent.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool before = activeInHierarchy;
            active = value;
            if (before != activeInHierarchy) Lifecycle.ActiveChanged(this, activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                var t = (Transform)Objects.Create(type);
                t.CopyFrom(transformComponent);
                components[components.IndexOf(transformComponent)] = t;
                t.gameObjectRef = this;
                transformComponent = t;
                return t;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                // Only the first type a RequireComponent names is added here; Unity also adds its
                // second and third types.
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            }
            var c = (Component)Objects.Create(type);
            Attach(c);
            if (!Lifecycle.Loading && activeInHierarchy) Lifecycle.Wake(new[] { c });
            return c;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public Component GetComponent(Type type) => transform.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => transform.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // The options are ignored, so a message with no receiver passes silently, unlike
            // Unity, where the default RequireReceiver logs an error.
            foreach (var c in components.ToArray())
            {
                if (c) Messages.Call(c, methodName, value);
            }
        }

        /// <summary>
        /// The name is compared whole, unlike Unity, which treats a name containing '/' as a path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Objects.All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject gameObjectRef;
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool enabledCalled;

        public GameObject gameObject => gameObjectRef;
        public Transform transform => gameObjectRef?.transform;
        public override string name { get => gameObjectRef?.name; set => gameObjectRef.name = value; }
        public bool CompareTag(string t) => gameObjectRef.tag == t;

        public T GetComponent<T>() => gameObjectRef.components.OfType<T>().FirstOrDefault(c => (c as Object) != null);
        public Component GetComponent(Type type) => gameObjectRef.components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => gameObjectRef.components.Where(c => c).OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }

        // From the object down: a template kept under an inactive holder searches as the prefab asset it stands for.
        private static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            result.AddRange(t.gameObject.components.Where(c => c).OfType<T>());
            foreach (var child in t.children) Collect(child, includeInactive, result);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (awoken && gameObject.activeInHierarchy) Lifecycle.SetEnabled(this, value);
            }
        }

        public bool isActiveAndEnabled => isEnabled && enabledCalled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] private CancellationTokenSource destroyCts;
        [NonSerialized] internal bool started;

        public CancellationToken destroyCancellationToken => (destroyCts ??= destroyed ? CancelledSource() : new CancellationTokenSource()).Token;

        private static CancellationTokenSource CancelledSource()
        {
            var cts = new CancellationTokenSource();
            cts.Cancel();
            return cts;
        }

        internal void CancelDestroyToken() => destroyCts?.Cancel();

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);
        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(routine);
        public void StopAllCoroutines() => Coroutines.StopAll(this);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Objects.Create(type);
            so.name = type.Name;
            Messages.Call(so, "Awake", null);
            Messages.Call(so, "OnEnable", null);
            return so;
        }
    }

    /// Calls Unity's messages (Awake, Update, OnTriggerEnter2D, ...) by method name, public or private.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        public static MethodInfo Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out var found)) return found;
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition);
                if (found != null) break;
            }
            return cache[(type, name)] = found;
        }

        public static object Call(Object target, string name, object arg)
        {
            var method = Find(target.GetType(), name);
            if (method == null) return null;
            var parameters = method.GetParameters();
            if (parameters.Length == 1 && arg != null && !parameters[0].ParameterType.IsInstanceOfType(arg)) return null;
            try
            {
                var result = method.Invoke(target, parameters.Length == 1 ? new[] { arg } : null);
                if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
                return result;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }
    }
}
