/*
 * Plays a story cutscene in which a customer orders an axe, then starts that order and coaches the
 * player through making it until it is handed in. PlayCutscene blocks input, runs the dialogue,
 * offers and starts the order, unlocks the anvil recipe and the workbench building, then runs
 * GuideOrder alongside the wait for the order to complete. GuideOrder loops: each pass it re-reads
 * owned item counts and order progress, picks the hint for the furthest stage the player can
 * reach, highlights the matching object and waits until something changes. WaitForStage and
 * IsCurrentOrder stop the guidance as soon as the captured order is no longer the current one.
 * Shout blocks input for each hint and releases it in a finally block.
 */
using Core.Infrastructure.Foundation;
using Cysharp.Threading.Tasks;
using GamePlay;
using UnityEngine;

public class LumberjackOrder : AbstractCutscene
{
    private const string HighlightColor = "#F2C94C";
    private const string ActionColor = "#6FCF97";

    /// <summary>
    /// The story order that is offered, started through OrderSystem and unlocked for the regular
    /// order manager.
    /// </summary>
    [SerializeField] private CraftOrder lumberjackOrder;
    /// <summary>
    /// Added to the anvil once the order starts. GuideOrder also uses it as the forging recipe when
    /// the order has no production blueprint.
    /// </summary>
    [SerializeField] private CraftRecipe AxeHeadRecipe;
    /// <summary>
    /// Added to the forge's building menu so the player can place a workbench for assembly.
    /// </summary>
    [SerializeField] private Building buildingWorkbench;

    [Header("Tutorial")]
    [Tooltip(
        "Коллайдер ReturnForge, через который игрок возвращается в кузню по лестнице.")]
    [SerializeField] private Collider2D returnForgeCollider;

    /// <summary>
    /// Input stays blocked for the whole opening dialogue. It is released before guidance starts,
    /// blocked again for the closing dialogue and released at the end. The early return also
    /// releases it when the order cannot start.
    /// </summary>
    protected override async UniTask PlayCutscene()
    {
        // Blocks input and stops the character first, so the player cannot move or act while the
        // lines play.
        Singleton<PlayerInputController>.I.SetBlockInput(true, true);
        Singleton<CharacterActions>.I.Stop();

        await Singleton<DialogueService>.I.Say(Actor.Lumberjack, "Добрый день. Мне нужен <color=#F2C94C>топор</color>.");
        await Singleton<DialogueService>.I.Say(Actor.Lumberjack, "Рабочий топор. Надёжный топор. Чтобы долго не тупился... топор.");
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "Железный топор подойдёт?");
        await Singleton<DialogueService>.I.Say(Actor.Lumberjack, "Да.");

        await Singleton<DialogueService>.I.Say(Actor.Lumberjack, "...А этому дереву сколько лет?");
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "Какому дереву?");
        await Singleton<DialogueService>.I.Say(Actor.Lumberjack, "Ну этому.");
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "Мы сейчас про топор?");
        await Singleton<DialogueService>.I.Say(Actor.Lumberjack, "Да-да... Топор.");
        await Singleton<DialogueService>.I.Say(Actor.Lumberjack, "Чтобы рукоять была крепкой.");
        await Singleton<DialogueService>.I.Say(Actor.Lumberjack, "Кора у него везде такая толстая?");
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "У топора?");
        await Singleton<DialogueService>.I.Say(Actor.Lumberjack, "У дерева.");

        await Singleton<DialogueService>.I.Say(Actor.Oakling, "...");

        await Singleton<DialogueService>.I.Say(Actor.Oakling, "Итак, топор: какой нужен размер и вес?");
        await Singleton<DialogueService>.I.Say(Actor.Lumberjack, "Такой, чтобы рука не уставала.");
        await Singleton<DialogueService>.I.Say(Actor.Lumberjack, "...А корни у него глубоко уходят?");
        await Singleton<DialogueService>.I.Say(Actor.Lumberjack, "...А внутри ствол был полый или вы специально выдолбили комнаты?");
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "Я ничего не знаю. Работаю тут второй день.");
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "К чему все эти вопросы про дерево?");
        await Singleton<DialogueService>.I.Say(Actor.Lumberjack, "А? Ты о каком дереве говоришь? Странный ты малый.");
        await Singleton<DialogueService>.I.Say(Actor.Lumberjack, "Не забудь взять хорошую сталь для моего топора.");
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "<color=#F2C94C>Железный топор</color>. Хорошая сталь, удобная рукоять.");
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "Я пойду делать топор?");
        await Singleton<DialogueService>.I.Say(Actor.Lumberjack, "Да-да... Топор...");
        await Singleton<DialogueService>.I.Say(Actor.Lumberjack, "...А молния в него когда-нибудь попадала?");
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "<shake>До свидания.</shake>");
        await Singleton<DialogueService>.I.Say(Actor.Lumberjack, "<wiggle>До свидания.</wiggle>");

        // The offer UI is optional; without it the order is started directly.
        if (Singleton<RegularOrderOfferUI>.I != null)
        {
            await Singleton<RegularOrderOfferUI>.I.ShowStoryOrder(lumberjackOrder);
        }

        // If the order system refuses to start the order, input is released and the cutscene ends.
        // No recipes or buildings are unlocked and no guidance runs.
        if (!Singleton<OrderSystem>.I.TryStartOrder(lumberjackOrder, OrderType.Story))
        {
            Singleton<PlayerInputController>.I.SetBlockInput(false, true);
            return;
        }

        Singleton<RegularOrderManager>.I?.Unlock(lumberjackOrder);
        Singleton<Anvil>.I.AddRecipe(AxeHeadRecipe);
        Singleton<BuildingMenu>.I.AddBuildingForForge(buildingWorkbench);

        // Captured once. Every later check compares OrderSystem.CurrentOrder with this reference
        // to tell whether the same order is still active.
        ActiveOrder activeOrder = Singleton<OrderSystem>.I.CurrentOrder;
        // Decided once, before guidance. It adds the build-menu dialogue here and makes GuideOrder
        // wait for a workbench before anything else.
        bool needsWorkbench = FindWorkbench() == null;

        if (needsWorkbench)
        {
            await Singleton<DialogueService>.I.Say(Actor.Longbeard,
                "Пора тратить деньги с первого заказа! Нажми <color=#6FCF97>{input:BuildMenu}</color> и построй <color=#F2C94C>верстак</color>. Без него топор не собрать.");
            await Singleton<DialogueService>.I.Say(Actor.Oakling, "Как же ты держал кузню без верстака?");
            await Singleton<DialogueService>.I.Say(Actor.Longbeard, "Я... я его обменял. На эту кровать... За работу!");
        }

        Singleton<PlayerInputController>.I.SetBlockInput(false, true);

        // GuideOrder is started without being awaited, so its hints run while WaitForComplete is
        // pending. Awaiting it afterwards lets its last wait finish before the closing dialogue
        // blocks input.
        UniTask guideTask = GuideOrder(activeOrder, needsWorkbench);
        await Singleton<OrderSystem>.I.WaitForComplete();
        await guideTask;

        Singleton<PlayerInputController>.I.SetBlockInput(true, true);
        Singleton<CharacterActions>.I.Stop();

        // Quality and reward are read from the values OrderSystem recorded for the completed order
        // and are shown in the lumberjack's line below.
        CraftQuality quality = Singleton<OrderSystem>.I.LastCompletedQuality;
        int reward = Singleton<OrderSystem>.I.LastCompletedMoneyReward;

        await Singleton<DialogueService>.I.Say(Actor.Oakling, "Готово. Железный топор.");
        await Singleton<DialogueService>.I.Say(Actor.Lumberjack,
            $"Хорошая работа. Качество: <color={CraftQualityUtility.GetColor(quality)}>{CraftQualityUtility.GetDisplayName(quality)}</color>. Вот {reward} монет. И дерево почти не пострадало.");
        await Singleton<DialogueService>.I.Say(Actor.Oakling, "А почему оно должно было...");
        await Singleton<DialogueService>.I.Say(Actor.Lumberjack, "<wiggle>До свидания.</wiggle>");

        Singleton<PlayerInputController>.I.SetBlockInput(false, true);
    }

    /// <summary>
    /// Walks the player through three recipe stages: smelting at the oven, forging at the anvil and
    /// assembly at the workbench. The molten metal and axe head items produced between stages serve
    /// as progress markers. It returns early, with no hints, if any stage recipe or intermediate
    /// item is missing, or if no oven is in the scene.
    /// </summary>
    private async UniTask GuideOrder(ActiveOrder activeOrder, bool needsWorkbench)
    {
        // When a blueprint exists, each stage recipe comes from its step for that station. Without
        // a blueprint, smelting and assembly are null, so the check below ends guidance.
        ProductionBlueprint production = activeOrder.Order.Production;
        CraftRecipe smeltingRecipe = production != null ? production.GetStep(CraftStation.Oven) : null;
        CraftRecipe forgingRecipe = production != null ? production.GetStep(CraftStation.Anvil) : AxeHeadRecipe;
        CraftRecipe assemblyRecipe = production != null ? production.GetStep(CraftStation.Workbench) : null;
        Item moltenMetal = smeltingRecipe != null ? smeltingRecipe.Result : null;
        Item axeHead = forgingRecipe != null ? forgingRecipe.Result : null;
        if (smeltingRecipe == null || forgingRecipe == null || assemblyRecipe == null ||
            moltenMetal == null || axeHead == null)
        {
            return;
        }

        // Ovens and bellows are collected once here. Stations that appear later are not considered
        // by the hints.
        Oven[] ovens = FindObjectsByType<Oven>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        Bellows[] bellows = FindObjectsByType<Bellows>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        if (ovens.Length == 0)
        {
            return;
        }

        // With no workbench yet, guidance first waits for one to be built. The follow-up shout
        // already covers gathering, so gatheringExplained starts true in that case.
        if (needsWorkbench)
        {
            if (!await WaitForStage(activeOrder, () => FindWorkbench() != null))
            {
                return;
            }

            await Shout(
                "Другое дело! <color=#F2C94C>Верстак</color> готов — осталось раздобыть железо, уголь и дерево.",
                "Какие-нибудь мудрые советы?",
                "Следи за карманами — ты не сможешь вынести всё необходимое разом.");
        }

        // These flags make each long explanation play once per run. The bellows and oven hints
        // have no flag and repeat whenever the loop reaches them.
        bool gatheringExplained = needsWorkbench;
        bool forgingExplained = false;
        bool assemblyExplained = false;
        // This is how much molten metal one axe head needs. For example, a forging recipe listing
        // molten metal with Amount 2 gives 2; a recipe that does not list it gives 1.
        int moltenMetalPerAxeHead = GetRequiredAmount(forgingRecipe, moltenMetal, 1);

        // Stages are checked from last to first: assembly, forging, smelting in progress, starting
        // a smelt, gathering. The player is therefore pointed at the furthest stage their current
        // items allow.
        while (IsCurrentOrder(activeOrder) && !activeOrder.IsReady)
        {
            // The workbench is looked up again every pass. If it has been removed, the player is
            // told to rebuild it, and the loop restarts once one exists.
            Workbench workbench = FindWorkbench();
            if (workbench == null)
            {
                await Shout(
                    "Без <color=#F2C94C>верстака</color> топор не собрать. Нажми <color=#6FCF97>{input:BuildMenu}</color> и поставь новый.");
                if (!await WaitForStage(activeOrder, () => FindWorkbench() != null))
                {
                    return;
                }

                continue;
            }

            // These are snapshots taken before waiting. Each wait below ends as soon as any of
            // these values rises, so the loop re-evaluates after every bit of progress.
            int progressBefore = activeOrder.Progress;
            int axeHeadsBefore = GetOwnedAmount(axeHead);
            int moltenBefore = GetOwnedAmount(moltenMetal);

            if (HasIngredients(assemblyRecipe))
            {
                if (!assemblyExplained)
                {
                    await Shout(
                        "Головка и дерево готовы. Теперь к <color=#F2C94C>верстаку</color>: нажми <color=#6FCF97>{input:Interact}</color>, выбери топор и начни сборку.",
                        "А потом?",
                        "Удерживай маркер в золотой области: <color=#6FCF97>{input:NavigateLeft}</color> / <color=#6FCF97>{input:NavigateRight}</color>.");
                    assemblyExplained = true;
                }

                // The using block removes the highlight when the wait ends, including when the
                // method returns from inside it.
                using (TutorialObjectHighlight.Show(workbench))
                {
                    if (!await WaitForStage(activeOrder,
                            () => activeOrder.Progress > progressBefore || activeOrder.IsReady))
                    {
                        return;
                    }
                }

                continue;
            }

            // Forging is suggested once the player holds enough molten metal for one axe head, as
            // computed above.
            if (GetOwnedAmount(moltenMetal) >= moltenMetalPerAxeHead)
            {
                if (!forgingExplained)
                {
                    await Shout(
                        "Расплавленное железо готово. Неси его к <color=#F2C94C>наковальне</color> и выкуй головку топора.",
                        "Опять ловить золотую область?",
                        "Именно. Нажми <color=#6FCF97>{input:Interact}</color>, начни ковку и бей, когда маркер окажется в цели.");
                    forgingExplained = true;
                }

                using (TutorialObjectHighlight.Show(Singleton<Anvil>.I))
                {
                    if (!await WaitForStage(activeOrder,
                            () => GetOwnedAmount(axeHead) > axeHeadsBefore || activeOrder.Progress > progressBefore ||
                                  activeOrder.IsReady))
                    {
                        return;
                    }
                }

                continue;
            }

            // A busy oven means a smelt is already running, so the hint moves on to the bellows
            // instead of loading.
            Oven busyOven = FindBusyOven(ovens);
            if (busyOven != null)
            {
                await Shout(
                    "Печь загружена. Подходи к <color=#F2C94C>мехам</color>, нажми <color=#6FCF97>{input:Interact}</color> и удерживай жар в зелёной зоне: зажимай для нагрева, отпускай для наполнения мехов.");
                // The bellows nearest to the busy oven is highlighted.
                Bellows bellow = FindClosest(bellows, busyOven.transform.position);
                using (TutorialObjectHighlight.Show(bellow))
                {
                    if (!await WaitForStage(activeOrder,
                            () => GetOwnedAmount(moltenMetal) > moltenBefore ||
                                  GetOwnedAmount(axeHead) > axeHeadsBefore ||
                                  activeOrder.Progress > progressBefore || activeOrder.IsReady))
                    {
                        return;
                    }
                }

                continue;
            }
            else if (HasIngredients(smeltingRecipe))
            {
                // Before telling the player to load the oven, this waits until they touch the
                // return collider or the area mode is Surface.
                if (!await WaitForStage(activeOrder,
                        () => IsPlayerAtForgeEntrance() || GameModeController.I.Area.State == AreaMode.Surface))
                {
                    return;
                }

                await Shout(
                    "Железо и уголь есть. Загрузи их в <color=#F2C94C>печь</color>: нажми <color=#6FCF97>{input:Interact}</color> и начни плавку.");
                // Falls back to this component's position when there is no player character, so
                // FindClosest still gets a point.
                Vector3 playerPosition = Singleton<CharacterMain>.I != null
                    ? Singleton<CharacterMain>.I.transform.position
                    : transform.position;
                Oven oven = FindClosest(ovens, playerPosition);
                using (TutorialObjectHighlight.Show(oven))
                {
                    if (!await WaitForStage(activeOrder,
                            () => FindBusyOven(ovens) != null || GetOwnedAmount(moltenMetal) > moltenBefore ||
                                  GetOwnedAmount(axeHead) > axeHeadsBefore || activeOrder.Progress > progressBefore ||
                                  activeOrder.IsReady))
                    {
                        return;
                    }
                }

                continue;
            }

            // Reached only when no stage can start. The gathering explanation plays once, and the
            // wait below watches for either ingredient set or any progress.
            if (!gatheringExplained)
            {
                await Shout(
                    "Для топора нужны <color=#F2C94C>железо, уголь и дерево</color>. Спускайся в шахту и принеси всё необходимое.",
                    "А верстак за меня поработает?",
                    "Если будешь долго стоять — раньше тебя научится.");
                gatheringExplained = true;
            }

            if (!await WaitForStage(activeOrder,
                    () => HasIngredients(smeltingRecipe) || HasIngredients(assemblyRecipe) ||
                          GetOwnedAmount(moltenMetal) > moltenBefore || GetOwnedAmount(axeHead) > axeHeadsBefore ||
                          activeOrder.Progress > progressBefore || activeOrder.IsReady))
            {
                return;
            }
        }

        // The loop also exits when the order stops being current. The delivery hint is shown only
        // if the same order is still current and ready.
        if (!IsCurrentOrder(activeOrder) || !activeOrder.IsReady)
        {
            return;
        }

        // This short pause is cancelled if this object is destroyed. The order is checked again
        // afterwards because it may have been handed in meanwhile.
        await UniTask.Delay(800, cancellationToken: destroyCancellationToken);
        if (!IsCurrentOrder(activeOrder))
        {
            return;
        }

        await Shout(
            "Топор готов. Неси его к <color=#F2C94C>стойке заказов</color> и нажми <color=#6FCF97>{input:Interact}</color> — клиент ждёт.");
        // The order counter stays highlighted until the order is no longer the current one.
        using (TutorialObjectHighlight.Show(Singleton<OrderCounter>.I))
        {
            await UniTask.WaitUntil(() => !IsCurrentOrder(activeOrder), cancellationToken: destroyCancellationToken);
        }
    }

    /// <summary>
    /// Polls every frame until OrderSystem is gone, the current order has changed, or the stage
    /// condition holds. It is cancelled through destroyCancellationToken when this component is
    /// destroyed.
    /// </summary>
    private async UniTask<bool> WaitForStage(ActiveOrder activeOrder, System.Func<bool> stageReached)
    {
        await UniTask.WaitUntil(() =>
                Singleton<OrderSystem>.I == null || Singleton<OrderSystem>.I.CurrentOrder != activeOrder ||
                stageReached(),
            cancellationToken: destroyCancellationToken);
        // The condition is evaluated again here. The result is true only if the order is still
        // current and the stage was reached; on false, callers abandon guidance.
        return IsCurrentOrder(activeOrder) && stageReached();
    }

    /// <summary>
    /// Plays a Longbeard line, an optional Oakling reply and an optional Longbeard follow-up; null
    /// or empty lines are skipped. Input is blocked during the lines and, if a
    /// PlayerInputController exists, released in the finally block whether the dialogue ends
    /// normally or throws. The release happens regardless of whether input was blocked before the
    /// call.
    /// </summary>
    private async UniTask Shout(string longbeardLine, string oaklingLine = null, string followUpLine = null)
    {
        // Without a dialogue service the hint is skipped without touching input.
        if (Singleton<DialogueService>.I == null)
        {
            return;
        }

        if (Singleton<PlayerInputController>.I != null)
        {
            Singleton<PlayerInputController>.I.SetBlockInput(true, true);
            Singleton<CharacterActions>.I?.Stop();
        }

        try
        {
            await Singleton<DialogueService>.I.Say(Actor.Longbeard, longbeardLine);
            if (!string.IsNullOrEmpty(oaklingLine))
            {
                await Singleton<DialogueService>.I.Say(Actor.Oakling, oaklingLine);
            }

            if (!string.IsNullOrEmpty(followUpLine))
            {
                await Singleton<DialogueService>.I.Say(Actor.Longbeard, followUpLine);
            }
        }
        finally
        {
            if (Singleton<PlayerInputController>.I != null)
            {
                Singleton<PlayerInputController>.I.SetBlockInput(false, true);
            }
        }
    }

    /// <summary>
    /// Returns the first workbench that is active and enabled, or null if there is none. It is
    /// called from wait predicates, so the scene search runs on every poll of those waits.
    /// </summary>
    private static Workbench FindWorkbench()
    {
        foreach (Workbench workbench in
                 FindObjectsByType<Workbench>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (workbench != null && workbench.isActiveAndEnabled)
            {
                return workbench;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first oven in the array that reports IsBusy, skipping destroyed entries; returns
    /// null if none is busy.
    /// </summary>
    private static Oven FindBusyOven(Oven[] ovens)
    {
        foreach (Oven oven in ovens)
        {
            if (oven != null && oven.IsBusy)
            {
                return oven;
            }
        }

        return null;
    }

    /// <summary>
    /// Compares squared distances, which ranks the same as real distances without a square root.
    /// Destroyed or inactive components are skipped, and on equal distance the earlier one is kept.
    /// An empty or fully inactive array gives null.
    /// </summary>
    private static T FindClosest<T>(T[] components, Vector3 position) where T : Component
    {
        T closest = null;
        float closestDistance = float.MaxValue;
        foreach (T component in components)
        {
            if (component == null || !component.gameObject.activeInHierarchy)
            {
                continue;
            }

            float distance = (component.transform.position - position).sqrMagnitude;
            if (distance >= closestDistance)
            {
                continue;
            }

            closest = component;
            closestDistance = distance;
        }

        return closest;
    }

    /// <summary>
    /// Adds up every ingredient entry matching the item, times craftAmount, then clamps to at least
    /// 1. For example, entries of 2 and 1 with craftAmount 1 give 3, and no matching entry gives 1.
    /// </summary>
    private static int GetRequiredAmount(CraftRecipe recipe, Item item, int craftAmount)
    {
        int amount = 0;
        foreach (RecipeIngredient ingredient in recipe.Ingredients)
        {
            if (ingredient.Item == item)
            {
                amount += ingredient.Amount * craftAmount;
            }
        }

        return Mathf.Max(1, amount);
    }

    /// <summary>
    /// True only when every ingredient is owned in at least its Amount. An ingredient with a null
    /// item counts as missing, and an empty ingredient list returns true.
    /// </summary>
    private static bool HasIngredients(CraftRecipe recipe)
    {
        if (recipe == null || Singleton<OrderSystem>.I == null)
        {
            return false;
        }

        foreach (RecipeIngredient ingredient in recipe.Ingredients)
        {
            if (ingredient.Item == null ||
                Singleton<OrderSystem>.I.GetOwnedAmount(ingredient.Item) < ingredient.Amount)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns 0 when the item or the order system is missing, so the progress comparisons above
    /// never see a null.
    /// </summary>
    private static int GetOwnedAmount(Item item)
    {
        return item != null && Singleton<OrderSystem>.I != null
            ? Singleton<OrderSystem>.I.GetOwnedAmount(item)
            : 0;
    }

    /// <summary>
    /// Compares references, so a different ActiveOrder instance for the same order counts as not
    /// current.
    /// </summary>
    private static bool IsCurrentOrder(ActiveOrder activeOrder)
    {
        return Singleton<OrderSystem>.I != null && Singleton<OrderSystem>.I.CurrentOrder == activeOrder;
    }

    /// <summary>
    /// Checks whether the collider on the PlayerInputController's object is at the return-to-forge
    /// collider. Either a physics contact or overlapping axis-aligned bounds counts, so a near
    /// overlap without a reported contact still passes. Returns false if either collider is
    /// missing.
    /// </summary>
    private bool IsPlayerAtForgeEntrance()
    {
        if (returnForgeCollider == null || Singleton<PlayerInputController>.I == null)
        {
            return false;
        }

        Collider2D playerCollider =
            Singleton<PlayerInputController>.I.GetComponent<Collider2D>();
        if (playerCollider == null)
        {
            return false;
        }

        return returnForgeCollider.IsTouching(playerCollider) ||
               returnForgeCollider.bounds.Intersects(playerCollider.bounds);
    }
}
