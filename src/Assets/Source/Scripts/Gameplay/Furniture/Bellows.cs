/*
 * Opens the bellows UI on the nearest busy oven within ovenSearchRadius; IsInteractable and
 * Interact each repeat the search.
 */
using Core.Infrastructure.Foundation;
using GamePlay.Interaction;
using UnityEngine;

public class Bellows : MonoBehaviour, IInteractable
{
    [SerializeField, Min(0.1f)] private float ovenSearchRadius = 6f;

    public bool IsInteractable => FindTargetOven() != null && BellowsUI.I != null;
    public string InteractionPrompt => "Раздуть печь";

    public bool Interact(GameObject interactor)
    {
        Oven targetOven = FindTargetOven();
        // Returns false when no busy oven is in range, no BellowsUI instance exists, or Open
        // refuses.
        return targetOven != null && BellowsUI.I != null && BellowsUI.I.Open(targetOven);
    }

    private Oven FindTargetOven()
    {
        return Oven.FindClosestBusy(transform.position, ovenSearchRadius);
    }
}
