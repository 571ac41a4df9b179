/*
 * One-shot interactable: the first Interact call grants 50 money and the lantern, plays a sound
 * and starts dialogue without awaiting it.
 */
using Core.Foundation;
using Core.Infrastructure.Foundation;
using Cysharp.Threading.Tasks;
using GamePlay;
using GamePlay.Interaction;
using UnityEngine;

public class Barrel : MonoBehaviour, IInteractable
{
    private bool triggered;

    public bool IsInteractable => !triggered;
    public string InteractionPrompt => "Бочка";

    public bool Interact(GameObject interactor)
    {
        if (triggered)
            return true;

        // Set before the rewards, so IsInteractable turns false and repeat calls return true with
        // no effect.
        triggered = true;
        ForgeManager.I.Money += 50;
        CharacterActions.I.GiveLantern();
        SoundManager.I.PlaySound(SoundID.Quest);
        DialogueService.I.Say(Actor.Oakling, "Ага, фонарь Бродача. И 50 монет. Кажется, эта бочка честнее моего начальника.").Forget();
        return true;
    }
}
