/*
 * Tracks whether a UI element is held with the left pointer button as IsHeld, for other code to
 * poll; releasing any button, leaving the element, disabling the component or calling ResetHold
 * clears it.
 */
using Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class GrindstoneHoldButton : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IPointerUpHandler, UnityEngine.EventSystems.IPointerExitHandler
{
    public bool IsHeld { get; private set; }

    public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
    {
        // Other buttons leave IsHeld unchanged, but releasing them still clears it.
        if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left) IsHeld = true;
    }

    public void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)
    {
        IsHeld = false;
    }

    /// <summary>
    /// Dragging off the element ends the hold, and moving back on does not restore it.
    /// </summary>
    public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
    {
        IsHeld = false;
    }

    public void ResetHold()
    {
        IsHeld = false;
    }

    private void OnDisable()
    {
        IsHeld = false;
    }
}
