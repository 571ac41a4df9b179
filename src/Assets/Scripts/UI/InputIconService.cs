/*
 * Classifies the device that PlayerInput is using as keyboard and mouse, Xbox, PlayStation or a
 * generic gamepad. It turns action names into TMP sprite markup or binding text for prompts. Awake
 * publishes the instance as I, and OnEnable subscribes to onControlsChanged. Each control change
 * reclassifies the device and raises the static IconsChanged so prompt components redraw. Binding
 * text comes from the action of that name in the Player map, using the first non-composite binding
 * in the current scheme's group, or else the first non-composite binding of any scheme. It also
 * hands the current Gamepad to rumble code.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Central display-only service. It never enables, listens to or handles input;
/// those responsibilities stay with native Unity callbacks and PlayerInput events.
/// </summary>
[DefaultExecutionOrder(-9000)]
[RequireComponent(typeof(PlayerInput))]
public sealed partial class InputIconService : MonoBehaviour
{
    [Header("Input")]
    [SerializeField] private PlayerInput playerInput;

    [Header("Icons")]
    [SerializeField] private TMP_SpriteAsset keyboardMouseIcons;
    [SerializeField] private TMP_SpriteAsset xboxIcons;
    [SerializeField] private TMP_SpriteAsset playStationIcons;
    [SerializeField] private TMP_SpriteAsset genericGamepadIcons;

    /// <summary>
    /// Set by the latest Awake; OnDestroy clears it only if it still points to the destroyed
    /// instance.
    /// </summary>
    public static InputIconService I { get; private set; }
    /// <summary>
    /// Static, so subscribers must unsubscribe themselves; ResetStatics drops any left over from an
    /// earlier play session.
    /// </summary>
    public static event Action IconsChanged;

    public InputDeviceFamily CurrentDeviceFamily { get; private set; } = InputDeviceFamily.KeyboardMouse;
    /// <summary>
    /// Every family other than KeyboardMouse counts as a gamepad.
    /// </summary>
    public bool IsGamepadCurrent => CurrentDeviceFamily != InputDeviceFamily.KeyboardMouse;
    public TMP_SpriteAsset CurrentSpriteAsset =>
        CurrentDeviceFamily switch
        {
            InputDeviceFamily.Xbox => xboxIcons,
            InputDeviceFamily.PlayStation => playStationIcons,
            InputDeviceFamily.GenericGamepad => genericGamepadIcons,
            _ => keyboardMouseIcons
        };

    private void Awake()
    {
        I = this;
        if (playerInput == null)
        {
            playerInput = GetComponent<PlayerInput>();
        }
        // Classifies the device in Awake so that early callers get an answer. Start repeats the
        // check and raises IconsChanged once, so listeners enabled before it can refresh.
        RefreshDeviceFamily();
    }

    private void OnEnable()
    {
        if (playerInput != null)
        {
            playerInput.onControlsChanged += OnControlsChanged;
        }
    }

    private void Start()
    {
        RefreshDeviceFamily();
        NotifyChanged();
    }

    private void OnDisable()
    {
        if (playerInput != null)
        {
            playerInput.onControlsChanged -= OnControlsChanged;
        }
    }

    private void OnDestroy()
    {
        if (I == this)
        {
            I = null;
        }
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        I = null;
        IconsChanged = null;
    }

    /// <summary>
    /// Display-only inline icon markup. Keyboard and mouse sprites are tinted;
    /// unknown actions fall back to a bracketed active binding.
    /// </summary>
    public string GetInlineIcon(string actionName)
    {
        if (TryGetIcon(actionName, out TMP_SpriteAsset _, out string spriteName))
        {
            // Only keyboard and mouse sprites get the #F2C94C tint. If "Jump" has no icon and no
            // matching action exists, the result is "[Jump]".
            return IsGamepadCurrent
                ? $"<sprite name=\"{spriteName}\">"
                : $"<sprite name=\"{spriteName}\" color=#F2C94C>";
        }

        string bindingName = GetBindingDisplayName(actionName);
        return $"[{bindingName}]";
    }

    public string GetBindingDisplayName(string actionName)
    {
        InputAction action = FindAction(actionName);
        if (action == null)
        {
            return actionName;
        }

        int bindingIndex = FindCurrentBindingIndex(action);
        // Falls back to the raw action name when the action or a usable binding is missing.
        return bindingIndex < 0
            ? actionName
            : action.GetBindingDisplayString(bindingIndex);
    }

    private InputAction FindAction(string actionName)
    {
        return playerInput == null || playerInput.actions == null
            ? null
            : playerInput.actions.FindAction($"Player/{actionName}");
    }

    public bool TryGetCurrentGamepad(out Gamepad gamepad)
    {
        gamepad = null;
        // Returns the first Gamepad among the paired devices, and only while a gamepad family is
        // current.
        if (!IsGamepadCurrent || playerInput == null)
        {
            return false;
        }

        foreach (InputDevice device in playerInput.devices)
        {
            if (device is Gamepad currentGamepad)
            {
                gamepad = currentGamepad;
                return true;
            }
        }

        return false;
    }

    private void OnControlsChanged(PlayerInput input)
    {
        RefreshDeviceFamily();
        NotifyChanged();
    }

    private void RefreshDeviceFamily()
    {
        if (playerInput == null)
        {
            CurrentDeviceFamily = InputDeviceFamily.KeyboardMouse;
            return;
        }

        // The scheme name must match "KeyboardMouse" exactly; any other scheme, or none, goes on
        // to inspect the devices.
        if (playerInput.currentControlScheme == "KeyboardMouse")
        {
            CurrentDeviceFamily = InputDeviceFamily.KeyboardMouse;
            return;
        }

        // Classify the hardware specifically before falling back to any gamepad.
        foreach (InputDevice device in playerInput.devices)
        {
            // Devices are checked in order, so the first DualShock or XInput device found decides
            // the family.
            if (device is UnityEngine.InputSystem.DualShock.DualShockGamepad)
            {
                CurrentDeviceFamily = InputDeviceFamily.PlayStation;
                return;
            }

            if (device is UnityEngine.InputSystem.XInput.XInputController)
            {
                CurrentDeviceFamily = InputDeviceFamily.Xbox;
                return;
            }
        }

        foreach (InputDevice device in playerInput.devices)
        {
            if (device is Gamepad)
            {
                CurrentDeviceFamily = InputDeviceFamily.GenericGamepad;
                return;
            }
        }

        // Reached when no paired device is a gamepad.
        CurrentDeviceFamily = InputDeviceFamily.KeyboardMouse;
    }

    private int FindCurrentBindingIndex(InputAction action)
    {
        string currentBindingGroup = GetCurrentBindingGroup();

        // Prefer a direct binding for the current scheme.
        for (int i = 0; i < action.bindings.Count; i++)
        {
            InputBinding binding = action.bindings[i];
            // Composites and their parts are skipped, so an action bound only through composites
            // yields -1 and shows its name.
            if (!binding.isComposite
                && !binding.isPartOfComposite
                && BindingBelongsToGroup(binding, currentBindingGroup))
            {
                return i;
            }
        }

        // Fall back to the first direct binding of any scheme.
        for (int i = 0; i < action.bindings.Count; i++)
        {
            InputBinding binding = action.bindings[i];
            if (!binding.isComposite && !binding.isPartOfComposite)
            {
                return i;
            }
        }

        return -1;
    }

    private string GetCurrentBindingGroup()
    {
        if (playerInput == null)
        {
            return null;
        }

        string currentControlScheme = playerInput.currentControlScheme;
        if (string.IsNullOrEmpty(currentControlScheme))
        {
            // A null group matches every binding, which makes the first loop in
            // FindCurrentBindingIndex take the first direct binding.
            return null;
        }

        foreach (InputControlScheme controlScheme in playerInput.actions.controlSchemes)
        {
            if (controlScheme.name == currentControlScheme)
            {
                return controlScheme.bindingGroup;
            }
        }

        // A scheme missing from the asset has its own name used as the group.
        return currentControlScheme;
    }

    private static bool BindingBelongsToGroup(InputBinding binding, string group)
    {
        if (string.IsNullOrEmpty(group))
        {
            return true;
        }

        if (string.IsNullOrEmpty(binding.groups))
        {
            return false;
        }

        // Groups are separated by ';' and compared case-insensitively, so "Gamepad;KeyboardMouse"
        // matches "gamepad". A binding with no groups matches only when no group is required.
        foreach (string bindingGroup in binding.groups.Split(';'))
        {
            if (string.Equals(bindingGroup, group, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string NormalizeControlPath(string controlPath)
    {
        return controlPath.Replace("/", "_");
    }

    private static void NotifyChanged()
    {
        IconsChanged?.Invoke();
    }
}
