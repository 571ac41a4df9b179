/*
 * When an object tagged Player enters this 2D trigger, it starts the inherited cutscene, in which
 * Oakling speaks two building hints through the DialogueService singleton.
 */
using Core.Infrastructure.Foundation;
using Cysharp.Threading.Tasks;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class BuildingHintTrigger : AbstractCutscene
{
    private const string BuildingIntroduction =
        "Ага... Бородач же говорил: в шахте можно ставить <color=#F2C94C>лестницы</color> и <color=#F2C94C>фонари</color>.";

    private const string BuildingControls =
        "Так... <color=#6FCF97>{input:BuildMenu}</color> выбрать постройку, <color=#6FCF97>{input:Build}</color> поставить, <color=#EB5757>{input:RemoveBuilding}</color> убрать.";

    private void OnTriggerEnter2D(Collider2D other)
    {
        // Colliders not tagged Player are ignored.
        if (!other.CompareTag("Player"))
        {
            return;
        }

        Play();
    }

    protected override async UniTask PlayCutscene()
    {
        // With no dialogue service present, it logs a warning and ends without speaking.
        if (DialogueService.I == null)
        {
            Debug.LogWarning("BuildingHintTrigger requires DialogueService in the scene.", this);
            return;
        }

        await DialogueService.I.Say(Actor.Oakling, BuildingIntroduction);
        // The introduction is awaited first, so this line comes only after it completes.
        await DialogueService.I.Say(Actor.Oakling, BuildingControls);
    }
}
