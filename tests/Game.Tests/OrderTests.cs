using System;
using System.Collections.Generic;
using System.Linq;
using GamePlay;
using Host;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class OrderTests
    {
        private const float CounterX = -14.5f, CustomerPointX = -17f;

        // The level's Debug start (items, money, buildings), the player standing beside the counter.
        private static void StartAtCounter(bool open = true, float spawnInterval = 30f)
        {
            Scenes.DebugStart = true;
            Play.Start("LevelGame");
            Scenes.DebugStart = false;
            RegularOrderManager.I.Set("minSpawnInterval", spawnInterval).Set("maxSpawnInterval", spawnInterval);
            Play.Run("wait 130");
            CharacterMain.I.transform.position = new Vector3(CounterX + 1f, 0.4f, 0f);
            if (open) Play.Run("wait 5\npress space\nwait 40");
        }

        private static AbstractCharacter Customer(string name) =>
            UnityEngine.Object.FindObjectsByType<AbstractCharacter>(FindObjectsSortMode.None).First(c => c.name.StartsWith(name));

        private static CraftOrder Order(string title) => Data.Get<CraftOrder>(title);

        private static Item Item(string title) => Data.Get<Item>(title);

        private static bool Marked(AbstractCharacter customer) => ((GameObject)customer.GetComponent<QuestCustomerMarker>().Get("markerRoot")).activeSelf;

        private static bool Dialogue() => ((GameObject)DialogueService.I.Get("dialoguePanel")).activeSelf;

        private static bool ScreenHas(string text) => Play.Run("screen").Contains(text);

        private static DayNightController Clock() => UnityEngine.Object.FindFirstObjectByType<DayNightController>();

        // Presses the interact key (which also turns the dialogue's pages) until the condition holds.
        private static string Talk(Func<bool> until, int limit = 100)
        {
            var s = "";
            for (int i = 0; i < limit && !until(); i++) s += Play.Run("press e\nwait 3");
            Assert.True(until());
            return s;
        }

        private static void WaitFor(Func<bool> until, int limit = 600)
        {
            for (int i = 0; i < limit && !until(); i++) Play.Run("wait 5");
            Assert.True(until());
        }

        [Fact]
        public void Jumping_beside_the_counter_opens_and_closes_it_and_the_clock_closes_it_sending_customers_home()
        {
            StartAtCounter(open: false);
            Assert.Contains("counter open", Play.Run("press space\nwait 40\nscreen"));
            Assert.Contains("counter closed", Play.Run("press space\nwait 40\nscreen"));
            CharacterMain.I.transform.position = new Vector3(CounterX + 4f, 0.4f, 0f);
            Assert.Contains("counter closed", Play.Run("wait 5\npress space\nwait 40\nscreen"));

            OrderCounter.I.IsOpen = true;
            var horse = Customer("Horse");
            OrderCounter.I.ReceiveStoryCustomer(horse);
            Assert.Contains("Horse (-17.0)", Play.Run("wait 300\nscreen"));
            Assert.True(Marked(horse));
            Clock().StartNextDay();
            Assert.False(OrderCounter.I.IsOpen);
            Assert.DoesNotContain("Horse (", Play.Run("wait 200\nscreen"));
            Assert.Equal(-22f, horse.transform.position.x);

            // Opened again, the customer at the counter comes back; at the closing hour it goes home again.
            OrderCounter.I.IsOpen = true;
            Assert.Contains("Horse (-17.0)", Play.Run("wait 200\nscreen"));
            Clock().SetHour(20f);
            Assert.Contains("counter closed", Play.Run("wait 200\nscreen"));
            Assert.Equal(-22f, horse.transform.position.x);
        }

        [Fact]
        public void A_story_customer_walks_to_the_counter_and_talking_plays_the_lumberjack_order_with_its_guidance()
        {
            StartAtCounter();
            var lumberjack = Customer("Lumberjack");
            OrderCounter.I.ReceiveStoryCustomer(lumberjack);
            var screen = Play.Run("wait 200\nscreen");
            Assert.Contains("[e] Принять заказ", screen);
            Assert.Contains("Lumberjack (-17.0)", screen);
            Assert.True(Marked(lumberjack));
            Assert.Contains("Добрый день. Мне нужен топор.", Play.Run("press e\nwait 30\nscreen"));
            Talk(() => RegularOrderOfferUI.I.IsVisible);
            screen = Play.Run("screen");
            Assert.Contains("text \"Железный топор\"", screen);
            Assert.Contains("button RejectButton \"Отказать\" (disabled)", screen);
            Assert.Contains("Пора тратить деньги с первого заказа!", Play.Run("press enter\nwait 30\nscreen"));
            Assert.Equal(Order("Железный топор"), OrderSystem.I.CurrentOrder.Order);
            Assert.True(RegularOrderManager.I.IsUnlocked(Order("Железный топор")));

            // Guidance: the workbench put up, then the axe head and wood in storage lead to the workbench.
            Talk(() => !Dialogue());
            UnityEngine.Object.Instantiate(Data.Get<Building>("Верстак").Prefab);
            WaitFor(() => ScreenHas("Другое дело!"));
            Talk(() => Dialogue() && ScreenHas("Головка и дерево готовы"));
            Talk(() => !Dialogue());
            Assert.DoesNotContain("Отдать заказ", Play.Run("wait 10\nscreen"));

            // The axe made: Longbeard sends the player to the counter; the order is handed over there.
            Storage.I.TryAdd(Item("Железный топор"), 1, ItemQualityData.FromScore(0.8f));
            OrderSystem.I.OnItemCrafted(Item("Железный топор"), null, 0.8f);
            WaitFor(() => Dialogue() && ScreenHas("Топор готов."));
            Talk(() => !Dialogue());
            Assert.Contains("[e] Отдать заказ", Play.Run("wait 5\nscreen"));
            screen = Play.Run("press e\nwait 30\nscreen");
            Assert.Contains("Готово. Железный топор.", screen);
            Assert.Contains("money 140", screen);
            Talk(() => ScreenHas("Качество"));
            Assert.Contains("Качество: Хорошее. Вот 40 монет.", Play.Run("screen"));
            Talk(() => !Dialogue() && lumberjack.CurrentCutscene.IsFinished);
            OrderCounter.I.ReleaseCustomer(lumberjack);
            Play.Run("wait 200");
            Assert.False(Marked(lumberjack));
            Assert.Equal(-23f, lumberjack.transform.position.x);
        }

        [Fact]
        public void A_regular_customer_comes_by_the_schedule_greets_offers_and_goes_away_when_rejected()
        {
            StartAtCounter(spawnInterval: 2f);
            Assert.Equal(0, OrderCounter.I.RegularCustomerCount);
            WaitFor(() => OrderCounter.I.RegularCustomerCount > 0);
            var screen = Play.Run("wait 150\nscreen");
            Assert.Contains("[sound] CallToReception", screen);
            Assert.Contains("[e] Обсудить заказ", screen);
            var customer = OrderCounter.I.CurrentCustomerRequest;
            Assert.Equal(OrderType.Regular, customer.Type);
            Assert.Contains("Здорово, кузнец! Гвоздей бы мне, крышу латать.", Play.Run("press e\nwait 60\nscreen"));
            screen = Play.Run("press e\nwait 5\nscreen");
            Assert.Contains("text \"Гвозди\"", screen);
            Assert.Contains("text \"Количество: 2\"", screen);
            Assert.Contains("text \"20\"", screen);

            // Cancel closes the offer and the customer waits, the next one queued behind; talking again skips the greeting.
            screen = Play.Run("press escape\nwait 60\nscreen");
            Assert.DoesNotContain("AcceptButton", screen);
            Assert.Contains("RegularCustomer_Подковы (-17.8)", screen);
            Assert.Same(customer, OrderCounter.I.CurrentCustomerRequest);
            Assert.Contains("> button AcceptButton", Play.Run("press e\nwait 5\nscreen"));

            // Rejected, the customer goes away and the next in the queue steps up to the counter.
            screen = Play.Run("click Отказать\nwait 150\nscreen");
            Assert.True(customer.Customer == null);
            Assert.Null(OrderSystem.I.CurrentOrder);
            Assert.Contains("RegularCustomer_Подковы (-17.0)", screen);
            Assert.DoesNotContain("Гвозди (", screen);
        }
    }
}
