// Stand-in for the Input System's devices and controls: keyboard, mouse and gamepads holding the states the host sets.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class InputControl
    {
        public InputControl(InputDevice device, string name)
        {
            this.device = device;
            this.name = name;
        }

        public InputDevice device { get; }
        public string name { get; }
    }

    public class ButtonControl : InputControl
    {
        internal bool next;
        internal bool now;
        internal bool before;

        public ButtonControl(InputDevice device, string name) : base(device, name) { }

        public bool isPressed => now;
        public bool wasPressedThisFrame => now && !before;
        public bool wasReleasedThisFrame => !now && before;
    }

    /// Four buttons read together as a direction (d-pad, or a stick driven digitally by the host).
    public class DpadControl : InputControl
    {
        public DpadControl(InputDevice device, string name) : base(device, name)
        {
            up = device.Control(name + "/up");
            down = device.Control(name + "/down");
            left = device.Control(name + "/left");
            right = device.Control(name + "/right");
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
    }

    public class StickControl : DpadControl
    {
        public StickControl(InputDevice device, string name) : base(device, name) { }
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice
    {
        private readonly Dictionary<string, ButtonControl> controls = new Dictionary<string, ButtonControl>(StringComparer.OrdinalIgnoreCase);

        internal IEnumerable<ButtonControl> AllControls => controls.Values;

        internal ButtonControl Control(string path)
        {
            // Any path gets a control the first time it is asked for, while an Input System device
            // has only the controls its layout defines.
            if (!controls.TryGetValue(path, out ButtonControl control))
            {
                control = new ButtonControl(this, path.Substring(path.LastIndexOf('/') + 1));
                controls[path] = control;
            }
            return control;
        }

        internal bool TryGetControl(string path, out ButtonControl control) => controls.TryGetValue(path, out control);

        /// "<Gamepad>" names this device's class or one of its base classes.
        internal bool Matches(string layout)
        {
            for (Type t = GetType(); t != typeof(InputDevice); t = t.BaseType)
            {
                if (string.Equals("<" + t.Name + ">", layout, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// Takes the host's states; true when a control went down (the device was used).
        internal virtual bool Advance()
        {
            bool used = false;
            foreach (ButtonControl c in controls.Values)
            {
                c.before = c.now;
                c.now = c.next;
                used |= c.now && !c.before;
            }
            return used;
        }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current => InputHost.keyboard;

        public ButtonControl enterKey => Control("enter");
        public ButtonControl spaceKey => Control("space");
        public ButtonControl upArrowKey => Control("upArrow");
        public ButtonControl downArrowKey => Control("downArrow");
        public ButtonControl leftArrowKey => Control("leftArrow");
        public ButtonControl rightArrowKey => Control("rightArrow");
    }

    public class Mouse : InputDevice
    {
        public static Mouse current => InputHost.mouse;

        public ButtonControl leftButton => Control("leftButton");
    }

    public class Gamepad : InputDevice
    {
        private float low;
        private float high;

        public Gamepad()
        {
            dpad = new DpadControl(this, "dpad");
            leftStick = new StickControl(this, "leftStick");
        }

        public static Gamepad current => InputHost.pad;
        /// <summary>
        /// Holds at most the current pad, whereas the Input System's Gamepad.all lists every
        /// connected gamepad.
        /// </summary>
        public static IReadOnlyList<Gamepad> all => InputHost.pad == null ? Array.Empty<Gamepad>() : new[] { InputHost.pad };

        public ButtonControl buttonSouth => Control("buttonSouth");
        public DpadControl dpad { get; }
        public StickControl leftStick { get; }

        /// Prints one line when the motors start from rest.
        public void SetMotorSpeeds(float lowFrequency, float highFrequency)
        {
            if (low == 0f && high == 0f && (lowFrequency != 0f || highFrequency != 0f))
            {
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[rumble] low={0:0.##} high={1:0.##}", lowFrequency, highFrequency));
            }
            // Only stores the speeds, while the Input System sends them to the gamepad's motors.
            low = lowFrequency;
            high = highFrequency;
        }

        public void ResetHaptics() => SetMotorSpeeds(0f, 0f);
    }
}

namespace UnityEngine.InputSystem.DualShock
{
    public class DualShockGamepad : Gamepad { }
}

namespace UnityEngine.InputSystem.XInput
{
    public class XInputController : Gamepad { }
}
