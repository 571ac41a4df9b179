/*
 * Runs the third tutorial cutscene, where a grindstone must exist before a knight customer
 * arrives. If a grindstone is already placed, the cutscene goes straight to the knight. Otherwise
 * it plays a preparation dialogue that adds the grindstone to the build menu. It then polls to
 * keep the horseshoe and axe regular orders spawned until both are completed or a grindstone
 * appears, and finally waits for a grindstone. Completions come in through
 * OrderSystem.CompletedDetailed into a HashSet, and the handler is subscribed only during that
 * polling loop.
 */
using System;
using System.Collections.Generic;
using Core.Infrastructure.Foundation;
using Cysharp.Threading.Tasks;
using GamePlay;
using UnityEngine;

public class Task03 : AbstractCutscene
{
    [Header("Preparation")]
    [SerializeField] private Building grindstoneBuilding;
    [SerializeField] private CraftOrder horseshoeOrder;
    [SerializeField] private CraftOrder axeOrder;

    [Header("Customer")]
    [SerializeField] private AbstractCharacter customerKnight;

    /// <summary>
    /// Filled by OnOrderCompleted and cleared at the start of each preparation loop; as a set, it
    /// counts a repeated completion of the same order only once.
    /// </summary>
    private readonly HashSet<CraftOrder> completedPreparationOrders = new HashSet<CraftOrder>();

    private const string HighlightColor = "#F2C94C";
    private const string ActionColor = "#6FCF97";

    protected override async UniTask PlayCutscene()
    {
        // With no grindstone building configured, the whole cutscene is skipped.
        if (grindstoneBuilding == null)
        {
            return;
        }

        var grindstone = FindPlacedGrindstone();

        if (grindstone == null)
        {
            await PlayPreparationIntro();

            // Checked again after the dialogue; if a grindstone is found now, the order loop and
            // the wait are both skipped.
            grindstone = FindPlacedGrindstone();

            if (grindstone == null)
            {
                await CompleteTwoRegularOrders();
                grindstone = await WaitForGrindstone();
            }
        }

        if (grindstone == null)
        {
            return;
        }

        await AnnounceKnight();
        await PlayKnightOrder();
    }

    private async UniTask PlayPreparationIntro()
    {
        PlayerInputController.I.SetBlockInput(true,true);
        CharacterActions.I.Stop();

        await DialogueService.I.Say(Actor.Longbeard,
            "За перевалом вчера была большая битва.");
        await DialogueService.I.Say(Actor.Oakling, "Кто победил?");
        await DialogueService.I.Say(Actor.Longbeard,
            "Пока не знаю. Но по звону железа точно победили кузнецы.");
        await DialogueService.I.Say(Actor.Longbeard,
            $"Скоро сюда потянутся рыцари: доспехи мятые, мечи тупые, а кошельки ещё целые. Нам нужен <color={HighlightColor}>точильный круг</color>.");
        await DialogueService.I.Say(Actor.Oakling, "Он у нас хотя бы есть?");
        await DialogueService.I.Say(Actor.Longbeard,
            "Конечно нет. Иначе это был бы короткий рабочий день.");

        BuildingMenu.I?.AddBuildingForForge(grindstoneBuilding);

        await DialogueService.I.Say(Actor.Longbeard,
            $"Круг стоит <color={HighlightColor}>{grindstoneBuilding.MoneyCost} монет</color> и один кусок <color={HighlightColor}>песчаника</color>.");
        await DialogueService.I.Say(Actor.Oakling, $"У нас есть {grindstoneBuilding.MoneyCost} монет?");
        await DialogueService.I.Say(Actor.Longbeard, "У нас есть стойка заказов и оптимизм.");
        await DialogueService.I.Say(Actor.Oakling, "А песчаник тоже клиент принесёт?");
        await DialogueService.I.Say(Actor.Longbeard,
            $"Если клиент — дерево. Следи за его <color={HighlightColor}>корнями</color>: они тянутся к песчанику. Ищи <color={ActionColor}>глубже 10 метров</color>.");
        await DialogueService.I.Say(Actor.Longbeard,
            $"Заработай деньги, добудь песчаник и потом <color={ActionColor}>построй точильный круг</color> через меню строительства.");
        PlayerInputController.I.SetBlockInput(false,true);
    }

    private async UniTask CompleteTwoRegularOrders()
    {
        if (OrderSystem.I == null)
        {
            return;
        }

        // The set is cleared and the handler subscribed before the loop. The unsubscribe sits in
        // finally, so it also runs when the Delay throws on destruction. OrderSystem.I is checked
        // again there because it may be gone by then.
        completedPreparationOrders.Clear();
        OrderSystem.I.CompletedDetailed += OnOrderCompleted;
        try
        {
            // Polls every 250 ms. Each pass respawns any preparation order that is neither active
            // nor completed. The loop ends when both orders are done or a grindstone is placed
            // early.
            while (!ArePreparationOrdersCompleted() && FindPlacedGrindstone() == null)
            {
                EnsureRegularOrderAvailable(horseshoeOrder);
                EnsureRegularOrderAvailable(axeOrder);
                await UniTask.Delay(250, cancellationToken: destroyCancellationToken);
            }
        }
        finally
        {
            if (OrderSystem.I != null)
            {
                OrderSystem.I.CompletedDetailed -= OnOrderCompleted;
            }
        }

        // When the loop ended because a grindstone appeared before both orders were completed, the
        // closing dialogue is skipped.
        if (!ArePreparationOrdersCompleted())
        {
            return;
        }

        PlayerInputController.I.SetBlockInput(true,true);
        CharacterActions.I.Stop();

        await DialogueService.I.Say(Actor.Longbeard,
            "Подковы проданы, топор отдан. Вот теперь у нас есть капитал, ответственность и новая причина спуститься в шахту.");
        await DialogueService.I.Say(Actor.Oakling, "Из трёх вещей мне не нравится ответственность.");
        PlayerInputController.I.SetBlockInput(false,true);
    }

    /// <summary>
    /// Does nothing for a null order, an already completed one, a missing manager or an order that
    /// is already active. The TrySpawnOrderNow result is ignored, so a failed spawn is simply tried
    /// again on the next poll.
    /// </summary>
    private void EnsureRegularOrderAvailable(CraftOrder order)
    {
        if (order == null ||
            completedPreparationOrders.Contains(order) ||
            RegularOrderManager.I == null ||
            RegularOrderManager.I.HasActiveOrder(order))
        {
            return;
        }

        RegularOrderManager.I.TrySpawnOrderNow(order);
    }

    private void OnOrderCompleted(CraftOrder order, OrderType orderType)
    {
        // Only Regular orders that are the same reference as one of the two preparation orders are
        // recorded.
        if (orderType != OrderType.Regular || order == null)
        {
            return;
        }

        if (order == horseshoeOrder || order == axeOrder)
        {
            completedPreparationOrders.Add(order);
        }
    }

    /// <summary>
    /// An unassigned order counts as done. For example, with the horseshoe order set and the axe
    /// order null, only the horseshoe completion is needed; with both null, the loop exits at once.
    /// </summary>
    private bool ArePreparationOrdersCompleted()
    {
        bool horseshoesDone = horseshoeOrder == null || completedPreparationOrders.Contains(horseshoeOrder);
        bool axeDone = axeOrder == null || completedPreparationOrders.Contains(axeOrder);
        return horseshoesDone && axeDone;
    }

    /// <summary>
    /// Returns immediately if a grindstone already exists. Otherwise the predicate assigns each
    /// lookup to the captured local, so the returned value is the instance the wait saw.
    /// Cancellation on destroy throws rather than returning null.
    /// </summary>
    private async UniTask<Grindstone> WaitForGrindstone()
    {
        var grindstone = FindPlacedGrindstone();
        if (grindstone != null)
        {
            return grindstone;
        }

        await UniTask.WaitUntil(
            () => (grindstone = FindPlacedGrindstone()) != null,
            cancellationToken: destroyCancellationToken);
        return grindstone;
    }

    /// <summary>
    /// First asks the building system for the placed instance and searches its children, including
    /// inactive ones. Failing that, it returns the first active and enabled Grindstone in the
    /// scene; the search is unsorted, so which one comes back among several is not fixed. Returns
    /// null when none is found.
    /// </summary>
    private Grindstone FindPlacedGrindstone()
    {
        if (BuildingSystem.I != null)
        {
            var placedBuilding = BuildingSystem.I.GetPlacedBuildingInstance(grindstoneBuilding);
            if (placedBuilding != null)
            {
                var placedGrindstone = placedBuilding.GetComponentInChildren<Grindstone>(true);
                if (placedGrindstone != null)
                {
                    return placedGrindstone;
                }
            }
        }

        var grindstones = FindObjectsByType<Grindstone>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        foreach (var grindstone in grindstones)
        {
            if (grindstone.isActiveAndEnabled)
            {
                return grindstone;
            }
        }

        return null;
    }

    private static async UniTask AnnounceKnight()
    {
        PlayerInputController.I.SetBlockInput(true,true);
        CharacterActions.I.Stop();

        await DialogueService.I.Say(Actor.Longbeard,
            "Круг стоит! А вот и первый звон доспехов. Постарайся не спрашивать рыцаря, кто победил.");
        await DialogueService.I.Say(Actor.Oakling, "Почему?");
        await DialogueService.I.Say(Actor.Longbeard,
            "Если он проиграл — обидится. Если победил — попросит скидку.");
        PlayerInputController.I.SetBlockInput(false,true);
    }

    /// <summary>
    /// Follows the same counter, highlight and two-stage wait pattern as the earlier tasks, but
    /// returns nothing; it exits quietly when the knight is unassigned or refused.
    /// </summary>
    private async UniTask PlayKnightOrder()
    {
        if (customerKnight == null)
        {
            return;
        }

        if (!await OrderCounter.I.ReceiveCustomer(customerKnight))
        {
            return;
        }

        using (TutorialObjectHighlight.Show(OrderCounter.I))
        {
            await UniTask.WaitUntil(
                () => customerKnight.CurrentCutscene != null &&
                      (customerKnight.CurrentCutscene.IsPlaying ||
                       customerKnight.CurrentCutscene.IsFinished),
                cancellationToken: destroyCancellationToken);
        }

        await UniTask.WaitUntil(
            () => customerKnight.CurrentCutscene != null &&
                  customerKnight.CurrentCutscene.IsFinished,
            cancellationToken: destroyCancellationToken);
        OrderCounter.I.ReleaseCustomer(customerKnight).Forget();
    }
}
