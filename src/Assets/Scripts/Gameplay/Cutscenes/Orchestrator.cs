/*
 * Runs the scene's scripted opening from Start: it starts forge ambience, collapses the stock HUD,
 * waits a second, starts music and unlocks mine construction. With the debug flag set, it fades
 * in, grants unlocks, items, money, buildings and orders at once, and stops there. Otherwise it
 * awaits three assigned tasks in order, skipping any left unassigned, and unlocks forge
 * construction, upgrades, two orders and the nails recipe between the first and second. A closing
 * dialogue runs with input blocked.
 */
using System.Collections.Generic;
using Core.Foundation;
using Core.Infrastructure.Foundation;
using GamePlay;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class Orchestrator : MonoBehaviour
{
    [SerializeField]
    private Task01 task01;
    [SerializeField]
    private Task02 task02;
    [SerializeField]
    private Task03 task03;

    [Header("Debug")]
    public List<Item> items;
    public List<Building> buildings;
    public int money = 0;
    public bool Debug = false;
    public CraftOrder horse1Order;
    public CraftOrder PeasantOrder;
    [SerializeField] private CraftRecipe NailsRecipe;

    [Header("Initial Fade")]
    [SerializeField][Min(0)] private float initialFadeDuration = 1f;

    private void Start()
    {
        // Forget starts the sequence without awaiting it, so Start returns at once while the steps
        // continue over later frames.
        Play().Forget();
    }

    private async UniTask Play()
    {
        SoundManager.I.PlayAmbience(SoundID.AmbienceForge);
        HUD.I.CollapseStocks();
        await Cutscene.Wait(1);
        SoundManager.I.PlayMusic(SoundID.MusicForge);
        BuildingMenu.I.UnlockMineConstruction();

        // The debug path skips all three tasks and the closing dialogue, and it is the only path
        // that fades in.
        if (this.Debug)
        {
            if (UIFade.I != null)
            {
                await UIFade.I.FadeFromBlack(initialFadeDuration);
            }
            BuildingMenu.I.UnlockForgeConstruction();
            BuildingMenu.I.UnlockUpgrades();
            // Called twice, so the jump upgrade is applied two times.
            CharacterMain.I.UpgradeJumpHeight();
            CharacterMain.I.UpgradeJumpHeight();
            Anvil.I.AddRecipe(this.NailsRecipe);

            // Each list entry adds one unit, so a duplicated item adds two.
            foreach (var i in this.items)
            {
                Storage.I.TryAdd(i, 1);
            }

            ForgeManager.I.Money += this.money;

            foreach (var b in this.buildings)
            {
                BuildingMenu.I.AddBuildingForForge(b);
            }

            // A missing order manager skips these unlocks instead of throwing.
            RegularOrderManager.I?.Unlock(this.horse1Order);
            RegularOrderManager.I?.Unlock(this.PeasantOrder);

            return;
        }

        if (this.task01 != null)
        {
            await this.task01.PlayWait();
        }

        BuildingMenu.I.UnlockForgeConstruction();
        BuildingMenu.I.UnlockUpgrades();

        RegularOrderManager.I?.Unlock(this.horse1Order);
        RegularOrderManager.I?.Unlock(this.PeasantOrder);
        Anvil.I.AddRecipe(this.NailsRecipe);

        if (this.task02 != null)
        {
            await this.task02.PlayWait();
        }

        if (this.task03 != null)
        {
            await this.task03.PlayWait();
        }

        await PlayDemoEnding();
    }

    private static async UniTask PlayDemoEnding()
    {
        PlayerInputController.I.SetBlockInput(true, true);
        CharacterActions.I.Stop();
        // The finally lifts the input block even if a dialogue line throws.
        try
        {
            await DialogueService.I.Say(Actor.Longbeard, "Пять заказов за три дня. Кузня снова приносит деньги — и, что удивительно, всё ещё стоит.");
            await DialogueService.I.Say(Actor.Oakling, "Это была похвала или предупреждение?");
            await DialogueService.I.Say(Actor.Longbeard, "Можешь продолжить исследовать шахту и улучшать снаряжение.");
        }
        finally
        {
            PlayerInputController.I.SetBlockInput(false, true);
        }
    }
}
