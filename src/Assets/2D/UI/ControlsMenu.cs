/*
 * Shows a controls panel whose back button, and the back action it registers with
 * UIKeyboardNavigation, call the callback given to Show until Hide clears it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public sealed class ControlsMenu : MonoBehaviour
{
    [SerializeField] private Button backButton = null;

    private Action backRequested;

    private void Awake()
    {
        backButton.onClick.AddListener(Back);
    }

    private void OnDestroy()
    {
        // Also closes navigation if the panel is destroyed while still shown.
        UIKeyboardNavigation.Close(this);
        backButton.onClick.RemoveListener(Back);
    }

    public void Show(Action onBack)
    {
        backRequested = onBack;
        gameObject.SetActive(true);
        UIKeyboardNavigation.Open(this, gameObject, Back, backButton, true);
    }

    public void Hide()
    {
        UIKeyboardNavigation.Close(this);
        // Cleared so Back invokes nothing once hidden.
        backRequested = null;
        gameObject.SetActive(false);
    }

    private void Back()
    {
        backRequested?.Invoke();
    }
}
