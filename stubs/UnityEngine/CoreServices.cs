// Stand-in for Unity's services: Debug (to standard error), PlayerPrefs (in a file), Application, SceneManager
// (scenes built by the host's registered builders) and the script attributes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        /// <summary>
        /// The context object is dropped here, while Unity uses it to link the message to that
        /// object in the editor's console.
        /// </summary>
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    public static class PlayerPrefs
    {
        /// The file that keeps the values; the host and the tests name it.
        public static string FilePath;
        private static Dictionary<string, string> values;

        private static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, string>();
                if (FilePath != null && File.Exists(FilePath))
                {
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab > 0) values[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
                }
                return values;
            }
        }

        public static void Reload() => values = null;

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void SetInt(string key, int value) => Values[key] = value.ToString(CultureInfo.InvariantCulture);
        public static void SetFloat(string key, float value) => Values[key] = value.ToString("R", CultureInfo.InvariantCulture);
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) ? r : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : defaultValue;

        public static void Save()
        {
            if (FilePath != null) File.WriteAllLines(FilePath, Values.Select(p => p.Key + "\t" + p.Value.Replace("\n", " ")));
        }
    }

    public static class Application
    {
        public static bool QuitRequested { get; internal set; }

        /// Ends the host's loop after this frame; the values in PlayerPrefs are saved, as Unity does on quit.
        public static void Quit()
        {
            QuitRequested = true;
            PlayerPrefs.Save();
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    /// <summary>
    /// The Header, Tooltip, Min, Range and ContextMenu stubs drop their arguments, while Unity's
    /// attributes keep them in public fields (header, tooltip, min, max, menuItem).
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute() { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public readonly int order;
        public DefaultExecutionOrder(int order) => this.order = order;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethod : Attribute
    {
        public readonly RuntimeInitializeLoadType loadType;
        public RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType loadType = RuntimeInitializeLoadType.AfterSceneLoad) => this.loadType = loadType;
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute { public FormerlySerializedAsAttribute(string oldName) { } }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal static readonly Scene DontDestroy = new Scene { handle = -1, name = "DontDestroyOnLoad", buildIndex = -1 };
        internal int handle;
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object other) => other is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        private static readonly List<(string name, Action build)> builders = new List<(string, Action)>();
        private static Scene active;
        private static int? pending;
        private static int handles;

        /// The host registers each scene of the build's list, in order, with the builder that makes its objects.
        public static void Register(string name, Action build) => builders.Add((name, build));
        public static void ClearRegistrations() => builders.Clear();

        internal static void Reset()
        {
            active = default;
            pending = null;
        }

        /// <summary>
        /// Before the first LoadNow, this returns a default scene with handle 0 and no name, while
        /// Unity always has an active scene.
        /// </summary>
        public static Scene GetActiveScene() => active;
        public static void LoadScene(int sceneBuildIndex)
        {
            // An index outside the registered list throws here, while Unity logs an error and
            // loads nothing.
            if (sceneBuildIndex < 0 || sceneBuildIndex >= builders.Count) throw new ArgumentException($"Scene {sceneBuildIndex} is not in the build");
            pending = sceneBuildIndex;
        }

        /// Loads a scene at once (the host's first scene, and the end of a frame that asked for one).
        public static void LoadNow(int index)
        {
            pending = null;
            foreach (var go in Objects.All.Where(g => g.transform.parent == null && g.scene != Scene.DontDestroy).ToList()) Objects.DestroyNow(go);
            active = new Scene { handle = ++handles, name = builders[index].name, buildIndex = index };
            int before = Objects.All.Count;
            Lifecycle.Loading = true;
            try
            {
                builders[index].build();
            }
            finally
            {
                Lifecycle.Loading = false;
            }
            var made = Objects.All.Skip(before).ToList();
            Lifecycle.Wake(made.SelectMany(g => g.components));
        }

        internal static void ProcessLoad()
        {
            if (pending.HasValue) LoadNow(pending.Value);
        }
    }
}
