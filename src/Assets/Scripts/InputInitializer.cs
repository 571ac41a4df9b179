using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Gives static input consumers one owner-provided action asset. It must run
/// before gameplay scripts that may read InputS in Awake or OnEnable.
/// </summary>
[DefaultExecutionOrder(-10000)]
[RequireComponent(typeof(PlayerInput))]
public sealed class InputInitializer : MonoBehaviour
{
    [SerializeField] private PlayerInput playerInput;

    private InputActionAsset initializedActions;

    private void Awake()
    {
        if (playerInput == null)
        {
            playerInput = GetComponent<PlayerInput>();
        }

        initializedActions = playerInput.actions;
        if (initializedActions == null)
        {
            Debug.LogError("PlayerInput has no Input Action Asset assigned.", this);
            return;
        }

        InputS.Initialize(initializedActions);
    }

    private void OnDestroy()
    {
        if (initializedActions == null)
        {
            return;
        }

        InputS.Shutdown(initializedActions);
        initializedActions = null;
    }
}
