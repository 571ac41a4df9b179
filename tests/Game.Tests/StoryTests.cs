using System;
using System.Linq;
using System.Reflection;
using GamePlay;
using GamePlay.Interaction;
using Host;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class StoryTests
    {
        private static bool Talking => ((GameObject)DialogueService.I.Get("dialoguePanel")).activeSelf;
        private static bool Free => !Talking && !PlayerInputController.I.IsInputBlocked;
        private static bool Offered => ((GameObject)RegularOrderOfferUI.I.Get("window")).activeSelf;
        private static bool Says(string text) => ((string)DialogueService.I.Get("dialogueSourceText") ?? "").Contains(text);
        private static bool Prompt(string text) =>
            ((string)CharacterMain.I.GetComponent<PlayerInteractor>().Get("displayedPrompt") ?? "").Contains(text);
        private static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>(FindObjectsInactive.Include);

        // Plays on as a player does, confirming each line of dialogue, until the condition holds.
        private static void Until(Func<bool> done, int max = 2500)
        {
            for (int start = Time.frameCount; !done(); )
            {
                Assert.True(Time.frameCount - start < max, "timed out");
                Play.Run(Talking ? "press enter\nwait 1" : "wait 1");
            }
        }

        // The stations' work, made elsewhere: the goods come into storage and count for the order.
        private static void Make(string title, int amount)
        {
            Storage.I.TryAdd(Data.Item(title), amount);
            for (int i = 0; i < amount; i++) OrderSystem.I.OnItemCrafted(Data.Item(title), null, 1f);
        }

        // Starts the level with the named cutscenes already played, as a save past them would.
        private static void StartAfter(params Type[] played)
        {
            Play.Start("LevelGame");
            foreach (var type in played)
            {
                typeof(AbstractCutscene).GetField("<IsFinished>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(UnityEngine.Object.FindObjectsByType<AbstractCutscene>(FindObjectsSortMode.None).First(c => c.GetType() == type), true);
            }
            // After the next task's first lines, walks to the counter and opens it by jumping at its sign.
            Play.Run("wait 70");
            Until(() => Free);
            Play.Run("hold a\nwait 250\nrelease a\npress space\nwait 40");
            Assert.True(OrderCounter.I.IsOpen);
        }

        private static void TakeOrderAtCounter(string accept = "press e")
        {
            Until(() => Prompt("заказ") && Free);
            Play.Run(accept);
            Until(() => Offered);
            Play.Run("press enter\nwait 2");
        }

        private static void HandOver()
        {
            Until(() => Prompt("Отдать заказ") && Free);
            Play.Run("press e\nwait 2");
        }

        private static int Count(string building) => BuildingPlayer.I.Buildings.Count(b => b.name == building);

        [Fact]
        public void The_story_starts_in_the_dark_and_the_first_day_ends_with_the_boots()
        {
            Play.Start("LevelGame");
            var clock = Find<DayNightController>();
            var fade = (UnityEngine.UI.Image)UIFade.I.Get("image");
            Play.Run("wait 60");
            Assert.Equal(1f, fade.color.a);
            Until(() => Says("Бродач! Твой ученик"));
            Assert.Equal(0f, fade.color.a);
            Assert.InRange(clock.Hour, 7f, 7.5f);
            var screen = Play.Run("wait 10\nscreen\npress enter\nscreen");
            Assert.Contains("text \"Малодуб\"", screen);
            Assert.Contains("[sound] DialogueType\n", screen);
            Assert.Contains("text \"Брода\"", screen);
            Assert.Contains("text \"Бродач! Твой ученик готов к работе!\"", screen);
            Assert.DoesNotContain("Малодуб", Play.Run("wait 1\npress enter\nwait 1\nscreen"));

            Until(() => Prompt("Принять заказ"));
            Assert.Equal(10, Count("Лестница"));
            Assert.Equal(5, Count("Фонарь"));
            Assert.True(OrderCounter.I.IsOpen && Free);
            Assert.Contains("image Money Money", Play.Run("screen"));

            // The horse's horseshoes, made at the stations and handed over at the counter.
            TakeOrderAtCounter();
            Assert.Equal("Подковы", OrderSystem.I.CurrentOrder.Order.Title);
            Make("Подкова", 2);
            HandOver();
            Assert.Equal(25, ForgeManager.I.Money);
            Until(() => Says("сапоги-высокопрыги"));
            Until(() => Says("Ну чего стоишь"));
            Assert.Equal(3, CharacterMain.I.JumpHeightLevel);
            Assert.True(Find<Task01>().IsFinished);
        }

        [Fact]
        public void Debug_start_gives_the_items_money_and_buildings_and_no_story()
        {
            Scenes.DebugStart = true;
            try
            {
                Play.Start("LevelGame");
                Play.Run("wait 150");
            }
            finally
            {
                Scenes.DebugStart = false;
            }
            Assert.Equal(100, ForgeManager.I.Money);
            Assert.Equal(1, Storage.I.GetAmount(Data.Item("Железо")));
            Assert.True(BuildingMenu.I.IsForgeConstructionUnlocked && BuildingMenu.I.IsUpgradesUnlocked);
            Assert.False(Find<Task01>().IsPlaying || Talking || PlayerInputController.I.IsInputBlocked);
            var screen = Play.Run("press tab\nwait 2\nscreen");
            Assert.Contains("text \"Верстак\"", screen);
            Assert.Contains("text \"Точильный круг\"", screen);
        }

        [Fact]
        public void The_lumberjack_wants_an_axe_and_Longbeard_has_the_workbench_built()
        {
            StartAfter(typeof(Task01));
            ForgeManager.I.Money = 25;
            TakeOrderAtCounter();
            Assert.Equal("Железный топор", OrderSystem.I.CurrentOrder.Order.Title);
            Until(() => Says("построй <color=#F2C94C>верстак"));
            Until(() => Free);
            Play.Run("hold d\nwait 240\nrelease d\npress tab\nwait 3\npress enter\nwait 3\npress enter\nwait 3");
            Assert.Equal(5, ForgeManager.I.Money);
            Until(() => Says("Верстак</color> готов"));
            Make("Железный топор", 1);
            Until(() => Says("Топор готов"));
            // The tutorial highlight pulses on the counter until the axe is handed over.
            Until(() => Free);
            Play.Run("wait 2");
            var counterView = OrderCounter.I.GetComponentInChildren<SpriteRenderer>();
            Assert.NotEqual(Color.white, counterView.color);
            Play.Run("hold a\nwait 250\nrelease a");
            HandOver();
            Until(() => Says("Хорошая работа"));
            Assert.Equal(45, ForgeManager.I.Money);
            Play.Run("wait 2");
            Assert.Equal(Color.white, counterView.color);
        }

        [Fact]
        public void The_grindstone_is_earned_by_two_regular_orders_then_the_knight_comes_and_the_demo_ends()
        {
            StartAfter(typeof(Task01), typeof(Task02));
            foreach (var title in new[] { "Подковы", "Железный топор" })
            {
                TakeOrderAtCounter();
                Assert.Equal(title, OrderSystem.I.CurrentOrder.Order.Title);
                Make(OrderSystem.I.CurrentOrder.Order.Result.Title, OrderSystem.I.CurrentOrder.Order.Amount);
                HandOver();
            }
            Until(() => Says("Подковы проданы"));
            Until(() => Free);
            Assert.Equal(65, ForgeManager.I.Money);
            Storage.I.TryAdd(Data.Item("Песчаник"), 1);
            Play.Run("hold d\nwait 240\nrelease d\npress tab\nwait 3\npress downArrow\nwait 3\npress enter\nwait 3\npress enter\nwait 3");
            Assert.Equal(15, ForgeManager.I.Money);
            Until(() => Says("Круг стоит!"));
            Until(() => Free);
            Play.Run("hold a\nwait 250\nrelease a");
            TakeOrderAtCounter();
            Assert.Equal("Острый меч", OrderSystem.I.CurrentOrder.Order.Title);
            Make("Острый меч", 1);
            HandOver();
            Until(() => Says("Пять заказов за три дня"));
            Until(() => Free);
            Assert.Equal(75, ForgeManager.I.Money);
            Assert.True(Find<Task03>().IsFinished);
        }
    }
}
