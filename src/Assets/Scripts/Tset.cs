/*
 * An interactable that is always available, logs an error when used and reports success.
 */
using GamePlay.Interaction;
using UnityEngine;

public class Tset : MonoBehaviour, IInteractable
{
    public bool IsInteractable => true;
    public string InteractionPrompt { get; }
    public bool Interact(GameObject interactor)
    {
        Debug.LogError("!!!!!!!!!!!");
        return true;
    }
}
