// Stand-in for the Input System's action assets, maps, actions, bindings and control schemes (read from .inputactions JSON).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace UnityEngine.InputSystem
{
    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputActionMap> maps = new List<InputActionMap>();
        private readonly List<InputControlScheme> schemes = new List<InputControlScheme>();

        public IReadOnlyList<InputControlScheme> controlSchemes => schemes;

        /// <summary>
        /// Reads only names, binding paths, groups, composite flags and scheme device paths; ids,
        /// interactions and processors, which the Input System also reads from this JSON, are
        /// ignored.
        /// </summary>
        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            JsonElement root = JsonDocument.Parse(json).RootElement;
            asset.name = Text(root, "name");
            foreach (JsonElement m in Items(root, "maps"))
            {
                var map = new InputActionMap(Text(m, "name"));
                foreach (JsonElement a in Items(m, "actions"))
                {
                    map.actions.Add(new InputAction(Text(a, "name")));
                }
                foreach (JsonElement b in Items(m, "bindings"))
                {
                    map.FindAction(Text(b, "action"), true).bindingList.Add(new InputBinding
                    {
                        name = Text(b, "name"),
                        path = Text(b, "path"),
                        groups = Text(b, "groups"),
                        isComposite = Flag(b, "isComposite"),
                        isPartOfComposite = Flag(b, "isPartOfComposite"),
                    });
                }
                asset.maps.Add(map);
            }
            foreach (JsonElement s in Items(root, "controlSchemes"))
            {
                string[] devices = Items(s, "devices").Select(d => Text(d, "devicePath")).ToArray();
                asset.schemes.Add(new InputControlScheme(Text(s, "name"), Text(s, "bindingGroup"), devices));
            }
            return asset;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            // Matches names only, while the Input System also accepts a map's id here.
            InputActionMap map = maps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (map == null && throwIfNotFound)
            {
                throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{name}'");
            }
            return map;
        }

        /// "Map/Action" or an action name searched in every map.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            InputAction action = slash >= 0
                ? FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1))
                : maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
            if (action == null && throwIfNotFound)
            {
                throw new ArgumentException($"Cannot find action '{actionNameOrId}' in '{name}'");
            }
            return action;
        }

        private static string Text(JsonElement e, string key) =>
            e.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : string.Empty;

        private static bool Flag(JsonElement e, string key) =>
            e.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.True;

        private static IEnumerable<JsonElement> Items(JsonElement e, string key) =>
            e.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();
    }

    public class InputActionMap
    {
        internal readonly List<InputAction> actions = new List<InputAction>();

        public InputActionMap(string name) { this.name = name; }

        public string name { get; }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction action = actions.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (action == null && throwIfNotFound)
            {
                throw new ArgumentException($"Cannot find action '{actionNameOrId}' in map '{name}'");
            }
            return action;
        }
    }

    /// Reads the host-set device states directly: an action is pressed while any control its bindings name is.
    public class InputAction
    {
        internal readonly List<InputBinding> bindingList = new List<InputBinding>();

        public InputAction(string name) { this.name = name; }

        public string name { get; }
        public IReadOnlyList<InputBinding> bindings => bindingList;

        /// <summary>
        /// Works without Enable, unlike an Input System action, which reports nothing until it is
        /// enabled.
        /// </summary>
        public bool IsPressed() => Controls().Any(c => c.isPressed);
        public bool WasPressedThisFrame() => Controls().Any(c => c.isPressed) && !Controls().Any(c => c.before);
        public bool WasReleasedThisFrame() => !Controls().Any(c => c.isPressed) && Controls().Any(c => c.before);

        public T ReadValue<T>() where T : struct
        {
            Vector2 value = Vector2.zero;
            for (int i = 0; i < bindingList.Count; i++)
            {
                InputBinding b = bindingList[i];
                if (b.isPartOfComposite)
                {
                    continue;
                }
                int head = i;
                Func<string, float> part = b.isComposite
                    ? dir => bindingList.Skip(head + 1).TakeWhile(p => p.isPartOfComposite).Any(p => p.name == dir && Held(p.effectivePath)) ? 1f : 0f
                    : dir => Held(b.effectivePath + "/" + dir) ? 1f : 0f;
                Vector2 v = new Vector2(part("right") - part("left"), part("up") - part("down")).normalized;
                if (v.sqrMagnitude > value.sqrMagnitude)
                {
                    value = v;
                }
            }
            // Only a Vector2 read works here, because any other T throws InvalidCastException,
            // while the Input System's ReadValue supports other value types.
            return (T)(object)value;
        }

        /// The control's name made readable: "space" -> "Space", "leftArrow" -> "Left Arrow", "dpad/up" -> "Dpad Up".
        public string GetBindingDisplayString(int bindingIndex)
        {
            string path = bindingList[bindingIndex].effectivePath;
            string control = path.Substring(path.IndexOf('/') + 1).Replace('/', ' ');
            var text = new System.Text.StringBuilder();
            for (int i = 0; i < control.Length; i++)
            {
                char c = control[i];
                if (char.IsUpper(c) && i > 0 && control[i - 1] != ' ')
                {
                    text.Append(' ');
                }
                text.Append(i == 0 || control[i - 1] == ' ' ? char.ToUpperInvariant(c) : c);
            }
            return text.ToString();
        }

        private static bool Held(string path) => InputHost.Resolve(path).Any(c => c.isPressed);

        private IEnumerable<Controls.ButtonControl> Controls() =>
            bindingList.Where(b => !b.isComposite).SelectMany(b => InputHost.Resolve(b.effectivePath));
    }

    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        /// <summary>
        /// Ignores binding overrides, while the Input System's effectivePath gives the override
        /// path when one is set.
        /// </summary>
        public string effectivePath => path;
        public string groups { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
    }

    public struct InputControlScheme
    {
        internal readonly string[] devicePaths;

        public InputControlScheme(string name, string bindingGroup, string[] devicePaths)
        {
            this.name = name;
            this.bindingGroup = bindingGroup;
            this.devicePaths = devicePaths;
        }

        public string name { get; }
        public string bindingGroup { get; }
    }
}
