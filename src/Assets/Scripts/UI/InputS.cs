/*
 * Static query layer over the Player action map. Initialize caches each named action and throws if
 * the map or any action is missing. Until then, and after Shutdown, the action fields are null and
 * every action query returns false or zero. Movement is zeroed per axis below a threshold. The
 * primary action, confirm, cancel, pause and help can be consumed. A Consume call records
 * Time.frameCount, after which the matching Was query returns false for the rest of that frame, so
 * one press reaches only one consumer. Consuming cancel or pause also consumes the other when both
 * fired in the same frame.
 */
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Polls the player action map and exposes frame-based input queries,
/// including per-frame consumption of shared presses.
/// </summary>
public static class InputS
{
    private const string PlayerMapName = "Player";
    /// <summary>
    /// Horizontal input below 0.2 and vertical input below 0.5 read as zero; values above are
    /// passed through unscaled, so (0.3, 0.4) becomes (0.3, 0).
    /// </summary>
    private const float HorizontalMovementThreshold = 0.2f;
    private const float VerticalMovementThreshold = 0.5f;

    private static InputActionAsset inputActions;
    private static InputActionMap playerMap;
    private static InputAction moveAction;
    private static InputAction navigateLeftAction;
    private static InputAction navigateRightAction;
    private static InputAction navigateUpAction;
    private static InputAction navigateDownAction;
    private static InputAction jumpAction;
    private static InputAction interactAction;
    private static InputAction confirmAction;
    private static InputAction cancelAction;
    private static InputAction pauseAction;
    private static InputAction helpAction;
    private static InputAction miningAction;
    private static InputAction buildAction;
    private static InputAction removeBuildingAction;
    private static InputAction buildMenuAction;
    private static InputAction timeAccelerationAction;

    /// <summary>
    /// -1 marks a press as not consumed, since Time.frameCount never equals -1.
    /// </summary>
    private static int consumedPrimaryActionFrame = -1;
    private static int consumedConfirmFrame = -1;
    private static int consumedCancelFrame = -1;
    private static int consumedPauseFrame = -1;
    private static int consumedHelpFrame = -1;

    public static void Initialize(InputActionAsset actions)
    {
        if (actions == null)
        {
            throw new System.ArgumentNullException(nameof(actions));
        }

        // Clearing first drops every action from a previous asset, even if a lookup below throws.
        ClearReferences();
        inputActions = actions;
        playerMap = inputActions.FindActionMap(PlayerMapName, true);
        moveAction = FindAction("Move");
        navigateLeftAction = FindAction("NavigateLeft");
        navigateRightAction = FindAction("NavigateRight");
        navigateUpAction = FindAction("NavigateUp");
        navigateDownAction = FindAction("NavigateDown");
        jumpAction = FindAction("Jump");
        interactAction = FindAction("Interact");
        confirmAction = FindAction("Confirm");
        cancelAction = FindAction("Cancel");
        pauseAction = FindAction("Pause");
        helpAction = FindAction("Help");
        miningAction = FindAction("Mining");
        buildAction = FindAction("Build");
        removeBuildingAction = FindAction("RemoveBuilding");
        buildMenuAction = FindAction("BuildMenu");
        timeAccelerationAction = FindAction("TimeAcceleration");
        ResetState();
    }

    public static void Shutdown(InputActionAsset actions)
    {
        // Ignores a different asset, so tearing down a stale owner cannot wipe a newer
        // initialization.
        if (inputActions != actions)
        {
            return;
        }

        ClearReferences();
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        ClearReferences();
    }

    // Horizontal Movement
    public static float GetHorizontalMovement()
    {
        return GetMovement().x;
    }

    public static float GetHorizontalMovementRaw()
    {
        // Returns the same thresholded x value as GetHorizontalMovement.
        return GetMovement().x;
    }

    public static float GetVerticalMovementRaw()
    {
        return GetMovement().y;
    }

    public static Vector2Int GetPressedNavigationDirection()
    {
        return GetNavigationDirection(true);
    }

    public static Vector2Int GetHeldNavigationDirection()
    {
        return GetNavigationDirection(false);
    }

    public static bool WasJumpPressed()
    {
        return WasPressed(jumpAction);
    }

    /// <summary>
    /// Consuming the primary action also hides interact presses for the rest of the frame.
    /// </summary>
    public static bool WasInteractPressed()
    {
        return consumedPrimaryActionFrame != Time.frameCount && WasInteractPressedRaw();
    }

    public static bool WasPrimaryActionPressed()
    {
        // Interact or jump counts as the primary action.
        return consumedPrimaryActionFrame != Time.frameCount && WasPrimaryActionPressedRaw();
    }

    public static bool ConsumePrimaryActionPressed()
    {
        // Only the first caller in a frame gets true; later callers in that frame see the press as
        // already used.
        if (!WasPrimaryActionPressed())
        {
            return false;
        }

        consumedPrimaryActionFrame = Time.frameCount;
        return true;
    }

    public static bool WasLeftMouseReleased()
    {
        // Reads the mouse directly, bypassing the action map and frame consumption.
        return Mouse.current != null && Mouse.current.leftButton.wasReleasedThisFrame;
    }

    public static bool IsPrimaryActionHeld()
    {
        return IsHeld(interactAction) || IsHeld(jumpAction);
    }

    public static bool IsLeftMouseHeld()
    {
        return Mouse.current != null && Mouse.current.leftButton.isPressed;
    }

    public static bool WasConfirmPressed()
    {
        return consumedConfirmFrame != Time.frameCount && WasPressed(confirmAction);
    }

    public static bool ConsumeConfirmPressed()
    {
        if (!WasConfirmPressed())
        {
            return false;
        }

        consumedConfirmFrame = Time.frameCount;
        return true;
    }

    public static bool IsConfirmInputActive()
    {
        // True while held and also on the frame of release, so callers can act on the release.
        return IsPressedOrReleased(confirmAction);
    }

    public static bool WasCancelPressed()
    {
        return consumedCancelFrame != Time.frameCount && WasPressed(cancelAction);
    }

    public static bool ConsumeCancelPressed()
    {
        if (!WasCancelPressed())
        {
            return false;
        }

        consumedCancelFrame = Time.frameCount;
        // Also consumes pause if it fired this frame, so a press that triggers both reaches only
        // one handler.
        if (WasPressed(pauseAction))
        {
            consumedPauseFrame = Time.frameCount;
        }
        return true;
    }

    public static bool WasPausePressed()
    {
        return consumedPauseFrame != Time.frameCount && WasPressed(pauseAction);
    }

    public static bool ConsumePausePressed()
    {
        if (!WasPausePressed())
        {
            return false;
        }

        consumedPauseFrame = Time.frameCount;
        if (WasPressed(cancelAction))
        {
            consumedCancelFrame = Time.frameCount;
        }
        return true;
    }

    public static bool WasHelpPressed()
    {
        return consumedHelpFrame != Time.frameCount && WasPressed(helpAction);
    }

    public static bool ConsumeHelpPressed()
    {
        if (!WasHelpPressed())
        {
            return false;
        }

        consumedHelpFrame = Time.frameCount;
        return true;
    }

    public static bool IsMiningHeld()
    {
        return IsHeld(miningAction);
    }

    public static bool WasBuildPressed()
    {
        return WasPressed(buildAction);
    }

    public static bool WasRemoveBuildingPressed()
    {
        return WasPressed(removeBuildingAction);
    }

    public static bool WasBuildMenuPressed()
    {
        return WasPressed(buildMenuAction);
    }

    public static bool IsTimeAccelerationHeld()
    {
        return IsHeld(timeAccelerationAction);
    }

    // BODY
    private static Vector2 GetMovement()
    {
        if (moveAction == null)
        {
            return Vector2.zero;
        }

        Vector2 movement = moveAction.ReadValue<Vector2>();
        movement.x = ApplyMovementThreshold(movement.x, HorizontalMovementThreshold);
        movement.y = ApplyMovementThreshold(movement.y, VerticalMovementThreshold);
        return movement;
    }

    private static float ApplyMovementThreshold(float value, float threshold)
    {
        // Keeps the sign and full value at or above the threshold: with 0.2, -0.19 becomes 0 and
        // -0.2 stays -0.2.
        return Mathf.Abs(value) >= threshold ? value : 0f;
    }

    private static Vector2Int GetNavigationDirection(bool pressedThisFrame)
    {
        int horizontal = GetNavigationAxis(navigateLeftAction, navigateRightAction, pressedThisFrame);
        int vertical = GetNavigationAxis(navigateDownAction, navigateUpAction, pressedThisFrame);
        return new Vector2Int(horizontal, vertical);
    }

    private static int GetNavigationAxis(InputAction negativeAction, InputAction positiveAction, bool pressedThisFrame)
    {
        bool negative = pressedThisFrame ? WasPressed(negativeAction) : IsHeld(negativeAction);
        bool positive = pressedThisFrame ? WasPressed(positiveAction) : IsHeld(positiveAction);
        // Opposite directions cancel out: left and right together give 0, and up alone gives +1.
        return (positive ? 1 : 0) - (negative ? 1 : 0);
    }

    private static bool WasInteractPressedRaw()
    {
        return WasPressed(interactAction);
    }

    private static bool WasPrimaryActionPressedRaw()
    {
        return WasInteractPressedRaw() || WasPressed(jumpAction);
    }

    // PRIVATE
    private static InputAction FindAction(string actionName)
    {
        // Throws when the action is missing; needs playerMap to be set first.
        return playerMap.FindAction(actionName, true);
    }

    private static bool WasPressed(InputAction action)
    {
        // Null-safe, which lets queries return false before Initialize or after Shutdown.
        return action != null && action.WasPressedThisFrame();
    }

    private static bool IsHeld(InputAction action)
    {
        return action != null && action.IsPressed();
    }

    private static bool WasReleased(InputAction action)
    {
        return action != null && action.WasReleasedThisFrame();
    }

    private static bool IsPressedOrReleased(InputAction action)
    {
        return IsHeld(action) || WasReleased(action);
    }

    private static void ResetState()
    {
        consumedPrimaryActionFrame = -1;
        consumedConfirmFrame = -1;
        consumedCancelFrame = -1;
        consumedPauseFrame = -1;
        consumedHelpFrame = -1;
    }

    private static void ClearReferences()
    {
        inputActions = null;
        playerMap = null;
        moveAction = null;
        navigateLeftAction = null;
        navigateRightAction = null;
        navigateUpAction = null;
        navigateDownAction = null;
        jumpAction = null;
        interactAction = null;
        confirmAction = null;
        cancelAction = null;
        pauseAction = null;
        helpAction = null;
        miningAction = null;
        buildAction = null;
        removeBuildingAction = null;
        buildMenuAction = null;
        timeAccelerationAction = null;
        // Resetting here means a re-initialized asset starts with no consumed presses.
        ResetState();
    }
}
