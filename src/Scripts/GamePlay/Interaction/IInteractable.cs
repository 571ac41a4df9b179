/*
 * Contract for objects that report whether they can be used, give a prompt text, and return a bool
 * from Interact for an interactor GameObject.
 */
using Core.Infrastructure.Foundation;
using UnityEngine;

namespace GamePlay.Interaction
{
    public interface IInteractable
    {
        bool IsInteractable { get; }
        string InteractionPrompt { get; }
        bool Interact(GameObject interactor);
    }
}
