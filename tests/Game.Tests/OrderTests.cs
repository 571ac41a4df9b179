/*
 * Drives the order counter and the order system through the running game. Each test that needs the
 * scene starts it anew through Play, steers it with command lines such as waits, key presses and
 * screen dumps, and then checks the printed screen and singletons like OrderCounter.I and
 * OrderSystem.I. Story customers, regular customers from the schedule, and accepting, rejecting,
 * making and handing over orders are followed end to end. The last three tests call OrderSystem,
 * the quality utilities and RegularOrderScheduler directly. Tests run one at a time, as Play's
 * assembly attribute sets, because they share those singletons.
 */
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
        /// <summary>
        /// X of the counter in world units. The player put at CounterX + 1 is near enough for a
        /// jump to open or close it; at CounterX + 4, tried in the first test, a jump leaves it
        /// closed.
        /// </summary>
        private const float CounterX = -14.5f;

        // The level's Debug start (items, money, buildings), the player standing beside the counter.
        private static void StartAtCounter(bool open = true, float spawnInterval = 30f)
        {
            Play.Debug();
            // Minimum and maximum spawn interval get the same value, so the wait before a regular
            // customer has no spread; the schedule test passes 2 to have one arrive within its
            // WaitFor.
            RegularOrderManager.I.Set("minSpawnInterval", spawnInterval).Set("maxSpawnInterval", spawnInterval);
            // The Debug start's items and money arrive only some frames after the scene starts;
            // the oven test in StationsTests shows the oven unable to start before this same
            // 130-frame wait.
            Play.Run("wait 130");
            CharacterMain.I.transform.position = new Vector3(CounterX + 1f, 0.4f, 0f);
            // A jump beside the counter opens it, as the first test checks with the same waits.
            if (open) Play.Run("wait 5\npress space\nwait 40");
        }

        /// <summary>
        /// Matches the GameObject name's prefix; First throws when no character matches, so a
        /// missing customer fails the test at once.
        /// </summary>
        private static AbstractCharacter Customer(string name) =>
            UnityEngine.Object.FindObjectsByType<AbstractCharacter>(FindObjectsSortMode.None).First(c => c.name.StartsWith(name));

        private static CraftOrder Order(string title) => Data.Get<CraftOrder>(title);

        private static Item Item(string title) => Data.Get<Item>(title);

        /// <summary>
        /// The quest marker counts as shown when its markerRoot object is active, read through the
        /// Get helper.
        /// </summary>
        private static bool Marked(AbstractCharacter customer) => ((GameObject)customer.GetComponent<QuestCustomerMarker>().Get("markerRoot")).activeSelf;

        /// <summary>
        /// The dialogue counts as open while its dialoguePanel object is active.
        /// </summary>
        private static bool Dialogue() => ((GameObject)DialogueService.I.Get("dialoguePanel")).activeSelf;

        /// <summary>
        /// The dump also lists world objects with their x position, e.g. "Horse (-17.0)", which is
        /// how the tests follow customers walking.
        /// </summary>
        private static bool ScreenHas(string text) => Play.Run("screen").Contains(text);

        private static DayNightController Clock() => UnityEngine.Object.FindFirstObjectByType<DayNightController>();

        // Presses the interact key (which also turns the dialogue's pages) until the condition holds.
        private static void Talk(Func<bool> until, int limit = 100)
        {
            // Each press of e comes 3 frames after the last. Since e also turns dialogue pages,
            // this pages through any talk until the condition holds; if the limit runs out, the
            // assert fails with the condition still false.
            for (int i = 0; i < limit && !until(); i++) Play.Run("press e\nwait 3");
            Assert.True(until());
        }

        private static void WaitFor(Func<bool> until, int limit = 600)
        {
            // Polls every 5 frames, so the default limit covers 3000 frames.
            for (int i = 0; i < limit && !until(); i++) Play.Run("wait 5");
            Assert.True(until());
        }

        [Fact]
        public void Jumping_beside_the_counter_opens_and_closes_it_and_the_clock_closes_it_sending_customers_home()
        {
            StartAtCounter(open: false);
            // From beside the counter, the first jump opens it and the second closes it again.
            Assert.Contains("counter open", Play.Run("press space\nwait 40\nscreen"));
            Assert.Contains("counter closed", Play.Run("press space\nwait 40\nscreen"));
            // Four units from the counter a jump no longer reaches it, so it stays closed.
            CharacterMain.I.transform.position = new Vector3(CounterX + 4f, 0.4f, 0f);
            Assert.Contains("counter closed", Play.Run("wait 5\npress space\nwait 40\nscreen"));

            // Opening through the property skips the jump. The horse then walks to the counter
            // spot, printed as x -17.0, and gets its quest marker.
            OrderCounter.I.IsOpen = true;
            var horse = Customer("Horse");
            OrderCounter.I.ReceiveStoryCustomer(horse);
            Assert.Contains("Horse (-17.0)", Play.Run("wait 150\nscreen"));
            Assert.True(Marked(horse));
            // Starting the next day closes the counter and sends the waiting customer off to x
            // -22.
            Clock().StartNextDay();
            Assert.False(OrderCounter.I.IsOpen);
            Assert.DoesNotContain("Horse (", Play.Run("wait 130\nscreen"));
            Assert.Equal(-22f, horse.transform.position.x);

            // Opened again, the customer at the counter comes back; at the closing hour it goes home again.
            OrderCounter.I.IsOpen = true;
            Assert.Contains("Horse (-17.0)", Play.Run("wait 130\nscreen"));
            // Hour 20 counts as closing time: the counter closes by itself and the horse walks
            // back to -22.
            Clock().SetHour(20f);
            Assert.Contains("counter closed", Play.Run("wait 130\nscreen"));
            Assert.Equal(-22f, horse.transform.position.x);
        }

        [Fact]
        public void A_story_customer_walks_to_the_counter_and_talking_plays_the_lumberjack_order_with_its_guidance()
        {
            StartAtCounter();
            // Taking away the molten iron, axe head and axe of the Debug start means each guidance
            // step below waits for the item the test adds. It also leaves no finished axe to hand
            // over early, as checked before the axe is added.
            foreach (var made in new[] { "Расплавленное железо", "Головка топора", "Железный топор" }) Storage.I.TryRemove(Item(made), 1);
            var lumberjack = Customer("Lumberjack");
            OrderCounter.I.ReceiveStoryCustomer(lumberjack);
            var screen = Play.Run("wait 200\nscreen");
            Assert.Contains("[e] Принять заказ", screen);
            Assert.Contains("Lumberjack (-17.0)", screen);
            Assert.True(Marked(lumberjack));
            Assert.Contains("Добрый день. Мне нужен топор.", Play.Run("press e\nwait 30\nscreen"));
            // Talking pages through the greeting until the order offer appears.
            Talk(() => RegularOrderOfferUI.I.IsVisible);
            screen = Play.Run("screen");
            Assert.Contains("text \"Железный топор\"", screen);
            // A story order cannot be refused: its reject button is shown disabled.
            Assert.Contains("button RejectButton \"Отказать\" (disabled)", screen);
            // Enter accepts; the order becomes current and is unlocked for the regular schedule as
            // well.
            Assert.Contains("Пора тратить деньги с первого заказа!", Play.Run("press enter\nwait 30\nscreen"));
            Assert.Equal(Order("Железный топор"), OrderSystem.I.CurrentOrder.Order);
            Assert.True(RegularOrderManager.I.IsUnlocked(Order("Железный топор")));

            // Guidance through the stations: the workbench put up, iron and coal to the oven (the player is already in
            // the forge), the molten iron to the anvil, the axe head and wood to the workbench.
            Talk(() => !Dialogue());
            // Puts up the workbench without the build menu; the guidance notices it and moves to
            // its next line.
            UnityEngine.Object.Instantiate(Data.Get<Building>("Верстак").Prefab);
            WaitFor(() => ScreenHas("Другое дело!"));
            Talk(() => ScreenHas("Железо и уголь есть. Загрузи их в печь"));
            Talk(() => !Dialogue());
            // Each added item moves the guidance one step, checked by waiting for the line that
            // follows.
            Storage.I.TryAdd(Item("Расплавленное железо"), 1);
            WaitFor(() => ScreenHas("Неси его к наковальне"));
            Talk(() => !Dialogue());
            Storage.I.TryAdd(Item("Головка топора"), 1);
            WaitFor(() => ScreenHas("Головка и дерево готовы"));
            Talk(() => !Dialogue());
            // Back beside the counter, with no axe made yet, there is nothing to hand over.
            CharacterMain.I.transform.position = new Vector3(CounterX + 1f, 0.4f, 0f);
            Assert.DoesNotContain("Отдать заказ", Play.Run("wait 10\nscreen"));

            // The axe made: Longbeard sends the player to the counter; the order is handed over there.
            Storage.I.TryAdd(Item("Железный топор"), 1, ItemQualityData.FromScore(0.8f));
            OrderSystem.I.OnItemCrafted(Item("Железный топор"), null, 0.8f);
            WaitFor(() => Dialogue() && ScreenHas("Топор готов."));
            Talk(() => !Dialogue());
            Assert.Contains("[e] Отдать заказ", Play.Run("wait 5\nscreen"));
            screen = Play.Run("press e\nwait 30\nscreen");
            Assert.Contains("Готово. Железный топор.", screen);
            // Money is checked as soon as the order line is spoken, before the separate quality
            // line with its own 40 coins.
            Assert.Contains("money 140", screen);
            Talk(() => ScreenHas("Качество"));
            Assert.Contains("Качество: Хорошее. Вот 40 монет.", Play.Run("screen"));
            // The customer is released only after its cutscene ends; released, it walks to x -23
            // and its marker goes.
            Talk(() => !Dialogue() && lumberjack.CurrentCutscene.IsFinished);
            OrderCounter.I.ReleaseCustomer(lumberjack);
            Play.Run("wait 200");
            Assert.False(Marked(lumberjack));
            Assert.Equal(-23f, lumberjack.transform.position.x);
        }

        [Fact]
        public void A_regular_customer_comes_by_the_schedule_greets_offers_and_goes_away_when_rejected()
        {
            // An interval of 2 brings the first regular customer soon after opening; none is there
            // at the start.
            StartAtCounter(spawnInterval: 2f);
            Assert.Equal(0, OrderCounter.I.RegularCustomerCount);
            WaitFor(() => OrderCounter.I.RegularCustomerCount > 0);
            var screen = Play.Run("wait 150\nscreen");
            // Its arrival plays the reception call and offers to discuss the order.
            Assert.Contains("[sound] CallToReception", screen);
            Assert.Contains("[e] Обсудить заказ", screen);
            var customer = OrderCounter.I.CurrentCustomerRequest;
            Assert.Equal(OrderType.Regular, customer.Type);
            // The first press plays the greeting; the next opens the offer with the item, quantity
            // 2 and 20.
            Assert.Contains("Здорово, кузнец! Гвоздей бы мне, крышу латать.", Play.Run("press e\nwait 60\nscreen"));
            screen = Play.Run("press e\nwait 5\nscreen");
            Assert.Contains("text \"Гвозди\"", screen);
            Assert.Contains("text \"Количество: 2\"", screen);
            Assert.Contains("text \"20\"", screen);

            // Cancel closes the offer and the customer waits, the next one queued behind; talking again skips the greeting.
            screen = Play.Run("press escape\nwait 60\nscreen");
            Assert.DoesNotContain("AcceptButton", screen);
            // The second regular customer waits at the queue spot, x -17.8, behind the counter
            // spot at -17.0.
            Assert.Contains("RegularCustomer_Подковы (-17.8)", screen);
            Assert.Same(customer, OrderCounter.I.CurrentCustomerRequest);
            // Talking again skips the greeting and opens the offer with the accept button
            // selected, marked by ">".
            Assert.Contains("> button AcceptButton", Play.Run("press e\nwait 5\nscreen"));

            // Rejected, the customer goes away and the next in the queue steps up to the counter.
            screen = Play.Run("click Отказать\nwait 150\nscreen");
            Assert.True(customer.Customer == null);
            Assert.Null(OrderSystem.I.CurrentOrder);
            Assert.Contains("RegularCustomer_Подковы (-17.0)", screen);
            Assert.DoesNotContain("Гвозди (", screen);
        }

        [Fact]
        public void A_story_customer_goes_before_a_regular_one_who_has_not_accepted_yet()
        {
            StartAtCounter();
            // Spawns a regular customer at once instead of waiting for the schedule.
            Assert.True(RegularOrderManager.I.TrySpawnOrderNow(Order("Подковы")));
            Assert.Contains("RegularCustomer_Подковы (-17.0)", Play.Run("wait 150\nscreen"));
            Talk(() => RegularOrderOfferUI.I.IsVisible);
            var lumberjack = Customer("Lumberjack");
            OrderCounter.I.ReceiveStoryCustomer(lumberjack);
            // Receiving a character already received yields false.
            Assert.False(OrderCounter.I.ReceiveStoryCustomer(lumberjack).GetAwaiter().GetResult());
            // The story customer takes the counter. The regular one steps back to the queue spot
            // and becomes the first waiting request; its offer closes and player input is left
            // unblocked.
            var screen = Play.Run("wait 250\nscreen");
            Assert.Contains("Lumberjack (-17.0)", screen);
            Assert.Contains("RegularCustomer_Подковы (-17.8)", screen);
            Assert.Contains("[e] Принять заказ", screen);
            Assert.Same(lumberjack, OrderCounter.I.CurrentCustomerRequest.Customer);
            Assert.Equal(OrderType.Regular, OrderCounter.I.WaitingRequests[0].Type);
            Assert.False(RegularOrderOfferUI.I.IsVisible);
            Assert.False(PlayerInputController.I.IsInputBlocked);

            // Once the story customer leaves, the regular one steps up again.
            OrderCounter.I.ReleaseCustomer(lumberjack);
            Assert.Contains("RegularCustomer_Подковы (-17.0)", Play.Run("wait 60\nscreen"));
            // With the story customer gone, the regular one is back at the counter and its prompt
            // returns.
            Assert.Contains("[e] Обсудить заказ", Play.Run("wait 60\nscreen"));

            // A story offer that another offer takes the place of is taken, so its story goes on.
            var story = RegularOrderOfferUI.I.ShowStoryOrder(Order("Гвозди"));
            RegularOrderOfferUI.I.Show(OrderCounter.I.CurrentCustomerRequest, () => false, null, null);
            Assert.True(story.GetAwaiter().IsCompleted);
            Assert.True(RegularOrderOfferUI.I.IsVisible);
        }

        [Fact]
        public void An_accepted_order_made_and_handed_over_pays_and_the_next_customer_steps_up()
        {
            StartAtCounter();
            RegularOrderManager.I.TrySpawnOrderNow(Order("Гвозди"));
            Play.Run("wait 150");
            Talk(() => RegularOrderOfferUI.I.IsVisible);
            // Enter accepts, and the HUD tracks progress as made/needed, here 0 of 2.
            Assert.Contains("order Гвозди 0/2", Play.Run("press enter\nwait 5\nscreen"));
            Assert.True(OrderCounter.I.CurrentCustomerRequest.IsAccepted);

            // A story customer now queues behind the accepted order.
            var knight = Customer("Knight");
            OrderCounter.I.ReceiveStoryCustomer(knight);
            var screen = Play.Run("wait 250\nscreen");
            Assert.Contains("Knight (-17.8)", screen);
            Assert.Contains("RegularCustomer_Гвозди (-17.0)", screen);
            Assert.DoesNotContain("[e]", screen);
            Assert.DoesNotContain("[sound] Sell", Play.Run("press e\nwait 5\nscreen"));

            // The nails made (one counted before the other): the order is ready only with both.
            var nails = Item("Гвозди");
            // Both nails are stored at once, but progress moves only with each crafted notice: 1/2
            // after the first, then 2/2 and the hand-over prompt after the second.
            Storage.I.TryAdd(nails, 2, ItemQualityData.FromScore(1f));
            OrderSystem.I.OnItemCrafted(nails, null, 1f);
            Assert.Contains("order Гвозди 1/2", Play.Run("wait 5\nscreen"));
            OrderSystem.I.OnItemCrafted(nails, null, 1f);
            screen = Play.Run("wait 5\nscreen");
            Assert.Contains("order Гвозди 2/2", screen);
            Assert.Contains("[e] Отдать заказ", screen);

            // Handing over plays the sale sound and pays. It also clears the order line and takes
            // both nails from storage; nails at score 1 give Masterwork, and the money counter is
            // scaled above 1.
            screen = Play.Run("press e\nwait 5\nscreen");
            Assert.Contains("[sound] Sell", screen);
            Assert.Contains("money 120", screen);
            Assert.DoesNotContain("order ", screen);
            Assert.Equal(0, Storage.I.GetAmount(nails));
            Assert.Equal(CraftQuality.Masterwork, OrderSystem.I.LastCompletedQuality);
            Assert.True(((Transform)HUD.I.Get("stocks").Get("money")).localScale.x > 1f);

            // Afterwards the nails customer leaves, the knight steps up, and the manager counts no
            // active regular customer.
            screen = Play.Run("wait 200\nscreen");
            Assert.DoesNotContain("Гвозди (", screen);
            Assert.Contains("Knight (-17.0)", screen);
            Assert.Equal(0, RegularOrderManager.I.ActiveCustomerCount);
        }

        [Fact]
        public void An_order_completes_only_when_ready_and_with_its_goods_in_storage_paying_money_and_reward_with_their_quality()
        {
            // Plain LevelGame start without the Debug start. The order is built in code: 2 rings
            // needed, with 3 gems and 30 money as reward.
            Play.Start("LevelGame");
            Item ring = Item("Кольцо"), gem = Item("Самоцвет");
            var order = ScriptableObject.CreateInstance<CraftOrder>().Set("result", ring).Set("amount", 2)
                .Set("reward", gem).Set("rewardAmount", 3).Set("moneyReward", 30);
            var system = OrderSystem.I;
            var completed = new List<(CraftOrder, OrderType)>();
            system.CompletedDetailed += (o, t) => completed.Add((o, t));
            int money = ForgeManager.I.Money;

            // Null is refused, and a second order, even a story one, is refused while one runs.
            Assert.False(system.TryStartOrder(null, OrderType.Regular));
            Assert.True(system.TryStartOrder(order, OrderType.Regular));
            Assert.False(system.TryStartOrder(Order("Гвозди"), OrderType.Story));
            // Task that finishes once the order completes, checked a frame after completion below.
            var done = system.WaitForComplete();

            // Other items don't count; not ready, nothing is paid.
            system.OnItemCrafted(gem, null, 1f);
            system.OnItemCrafted(ring, null, 0.6f);
            Storage.I.TryAdd(ring, 1, ItemQualityData.FromScore(0.6f));
            Assert.Equal(1, system.CurrentOrder.Progress);
            Assert.False(system.CompleteOrder());

            // Ready, but the goods are not all in storage.
            system.OnItemCrafted(ring, null, 1f);
            Assert.True(system.CurrentOrder.IsReady);
            Assert.False(system.CompleteOrder());
            Assert.Equal(money, ForgeManager.I.Money);
            Assert.Equal(1, Storage.I.GetAmount(ring));

            // With both rings stored it completes: rings removed, 30 paid, 3 gems given. The
            // scores 0.6 and 1.0 average 0.8, the gems' quality, which lies in the Fine tier.
            Storage.I.TryAdd(ring, 1, ItemQualityData.FromScore(1f));
            Assert.True(system.CompleteOrder());
            Assert.Null(system.CurrentOrder);
            Assert.Equal(money + 30, ForgeManager.I.Money);
            Assert.Equal(30, system.LastCompletedMoneyReward);
            Assert.Equal(CraftQuality.Fine, system.LastCompletedQuality);
            Assert.Equal(0, Storage.I.GetAmount(ring));
            Assert.Equal(3, Storage.I.GetAmount(gem));
            Assert.Equal(0.8f, Storage.I.Stacks.First(st => st.item == gem).Quality.Score, 3);
            // CompletedDetailed fired once, with the order and its Regular type. Completing again
            // fails, as no order is left.
            Assert.Equal(new[] { (order, OrderType.Regular) }, completed);
            Assert.False(system.CompleteOrder());
            Play.Run("wait 1");
            Assert.True(done.GetAwaiter().IsCompleted);

            // A reward that no longer fits in storage leaves the goods there, the money unpaid and the order open.
            var next = ScriptableObject.CreateInstance<CraftOrder>().Set("result", ring).Set("amount", 1)
                .Set("reward", Item("Жемчуг")).Set("rewardAmount", 1).Set("moneyReward", 30);
            Assert.True(system.TryStartOrder(next, OrderType.Regular));
            system.OnItemCrafted(ring, null, 1f);
            Storage.I.TryAdd(ring, 2);
            Item stone = Item("Камень");
            // Fills every free storage slot with full stacks of stone, so the pearl cannot be
            // added. Completion then fails, keeping both rings, paying nothing more and leaving
            // the order current.
            Storage.I.TryAdd(stone, (Storage.I.Capacity - Storage.I.Stacks.Count) * stone.MaxStackSize);
            Assert.False(system.CompleteOrder());
            Assert.Equal(2, Storage.I.GetAmount(ring));
            Assert.Equal(money + 30, ForgeManager.I.Money);
            Assert.Same(next, system.CurrentOrder.Order);
        }

        [Fact]
        public void Quality_tiers_follow_the_score_and_a_blueprint_gives_the_step_of_a_station()
        {
            // Scores on each side of the tier bounds 0.5, 0.75 and 0.9: 0.49 is still the lowest
            // tier, 0.5 the next, 0.89 the third and 0.9 the top.
            var scores = new[] { 0f, 0.49f, 0.5f, 0.74f, 0.75f, 0.89f, 0.9f, 1f };
            Assert.Equal(new[] { "Грубое", "Грубое", "Обычное", "Обычное", "Хорошее", "Хорошее", "Мастерское", "Мастерское" },
                scores.Select(score => CraftQualityUtility.GetDisplayName(CraftQualityUtility.FromScore(score))));
            // The colours over all CraftQuality values come to four distinct ones.
            Assert.Equal(4, Enum.GetValues<CraftQuality>().Select(CraftQualityUtility.GetColor).Distinct().Count());

            var oven = ScriptableObject.CreateInstance<CraftRecipe>().Set("station", CraftStation.Oven);
            var anvil = ScriptableObject.CreateInstance<CraftRecipe>().Set("station", CraftStation.Anvil);
            // The null step is passed over: GetStep returns the step whose station matches, and
            // null when none does.
            var blueprint = ScriptableObject.CreateInstance<ProductionBlueprint>().Set("steps", new List<CraftRecipe> { null, oven, anvil });
            Assert.Same(anvil, blueprint.GetStep(CraftStation.Anvil));
            Assert.Same(oven, blueprint.GetStep(CraftStation.Oven));
            Assert.Null(blueprint.GetStep(CraftStation.Workbench));
        }

        [Fact]
        public void The_schedule_counts_only_while_open_under_the_customer_limit_and_only_after_an_unlock()
        {
            // The random source is used in turn. 0.5 sets the first wait to 10 + 0.5 × (30 − 10) =
            // 20 seconds, 0.9 picks the second of the two unlocked orders, and 0 sets the next
            // wait to 10.
            var randoms = new Queue<float>(new[] { 0.5f, 0.9f, 0f });
            var scheduler = new RegularOrderScheduler(10f, 30f, 2, () => randoms.Dequeue());
            CraftOrder first = Order("Подковы"), second = Order("Гвозди");
            // Nothing is due before an order is unlocked; unlocking the same order twice returns
            // false.
            Assert.False(scheduler.Tick(100f, true, 0, out _));
            Assert.True(scheduler.Unlock(first));
            Assert.False(scheduler.Unlock(first));
            Assert.True(scheduler.Unlock(second));
            Assert.Equal(20f, scheduler.RemainingSeconds);
            // A closed counter, or a customer count at the limit of 2, keeps the timer still, so
            // the 100 seconds of those ticks are not counted. Then 19 seconds and 1 second, open
            // with one customer, reach the 20.
            Assert.False(scheduler.Tick(100f, false, 0, out _));
            Assert.False(scheduler.Tick(100f, true, 2, out _));
            Assert.False(scheduler.Tick(19f, true, 1, out _));
            Assert.True(scheduler.Tick(1f, true, 1, out var order));
            Assert.Same(second, order);
            Assert.Equal(10f, scheduler.RemainingSeconds);
        }
    }
}
