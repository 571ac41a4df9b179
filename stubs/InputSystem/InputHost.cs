// Stand-in for the Input System's device backend: the host (or a test) sets key and button states here.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.DualShock;
using UnityEngine.InputSystem.XInput;

namespace UnityEngine.InputSystem
{
    public static class InputHost
    {
        internal static readonly List<PlayerInput> players = new List<PlayerInput>();
        internal static Keyboard keyboard = new Keyboard();
        internal static Mouse mouse = new Mouse();
        internal static Gamepad pad;
        internal static InputDevice lastUsed = keyboard;

        static InputHost()
        {
            EngineLoop.InputPhase += Advance;
            EngineLoop.Resetting += Reset;
        }

        internal static IEnumerable<InputDevice> Devices
        {
            get
            {
                yield return keyboard;
                yield return mouse;
                if (pad != null)
                {
                    yield return pad;
                }
            }
        }

        /// A key named as in `<Keyboard>/NAME` bindings: "space", "e", "enter", "escape", "leftArrow", "leftShift", "tab", ...
        public static void SetKey(string name, bool down) => keyboard.Control(name).next = down;

        /// A control named as in `<Gamepad>/NAME` bindings: "buttonSouth", "start", "dpad/up", "leftStick/left", ...
        public static void SetPad(string button, bool down) => (pad ??= new Gamepad()).Control(button).next = down;

        /// The controls a binding path like "<Keyboard>/space" or "<Gamepad>/leftStick" names (a stick or d-pad gives its four directions).
        internal static IEnumerable<ButtonControl> Resolve(string path)
        {
            // Only a layout before the first slash and a control name after it are understood
            // here. Input System paths with wildcards or usages match nothing in this stub.
            int slash = path.IndexOf('/');
            if (slash < 0)
            {
                yield break;
            }
            string layout = path.Substring(0, slash);
            string control = path.Substring(slash + 1);
            foreach (InputDevice device in Devices.Where(d => d.Matches(layout)))
            {
                if (device.TryGetControl(control, out ButtonControl button))
                {
                    yield return button;
                }
                foreach (string dir in new[] { "/up", "/down", "/left", "/right" })
                {
                    if (device.TryGetControl(control + dir, out ButtonControl part))
                    {
                        yield return part;
                    }
                }
            }
        }

        private static void Advance()
        {
            foreach (InputDevice device in Devices.ToList())
            {
                if (device.Advance())
                {
                    lastUsed = device;
                }
            }
            foreach (PlayerInput playerInput in players.ToList())
            {
                playerInput.CheckControlsChanged();
            }
        }

        private static void Reset()
        {
            keyboard = new Keyboard();
            mouse = new Mouse();
            pad = null;
            lastUsed = keyboard;
            players.Clear();
        }
    }
}
