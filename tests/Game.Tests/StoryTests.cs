/*
 * Drives the game scene frame by frame as a player would, sending scripted input to Play, and
 * checks story, dialogue, clock, counter and highlight behaviour. It reads private fields with Get
 * and the text that screen captures return. The helpers build on one another. Until advances
 * frames, confirming any open dialogue, until a condition holds. StartPast and StartAfter load the
 * level with chosen cutscenes marked finished. TakeOrderAtCounter and HandOver wait for the
 * counter's prompt and press the interaction key. Make puts goods straight into storage and
 * reports them as crafted.
 */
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
        /// <summary>
        /// Talking reads the dialogue panel's active flag; Free also needs player input unblocked,
        /// which is when scripted movement and presses reach the character.
        /// </summary>
        private static bool Talking => ((GameObject)DialogueService.I.Get("dialoguePanel")).activeSelf;
        private static bool Free => !Talking && !PlayerInputController.I.IsInputBlocked;
        private static bool Offered => ((GameObject)RegularOrderOfferUI.I.Get("window")).activeSelf;
        /// <summary>
        /// A null source text counts as empty, so Says is simply false before any line is set;
        /// Prompt treats a null prompt the same way.
        /// </summary>
        private static bool Says(string text) => ((string)DialogueService.I.Get("dialogueSourceText") ?? "").Contains(text);
        private static bool Prompt(string text) =>
            ((string)CharacterMain.I.GetComponent<PlayerInteractor>().Get("displayedPrompt") ?? "").Contains(text);
        /// <summary>
        /// Inactive objects are included, so controllers on disabled objects are still found.
        /// </summary>
        private static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>(FindObjectsInactive.Include);

        // Plays on as a player does, confirming each line of dialogue, until the condition holds.
        private static void Until(Func<bool> done, int max = 2500)
        {
            // The limit counts frames from the start, not loop passes. Each pass advances one
            // frame and first confirms any showing line, so a default wait fails after 2500
            // frames.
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
            // Each unit is reported separately, so an order for two items gets two crafted calls
            // after both items already sit in storage.
            for (int i = 0; i < amount; i++) OrderSystem.I.OnItemCrafted(Data.Item(title), null, 1f);
        }

        // Starts the level with the named cutscenes already played, as a save past them would.
        private static void StartPast(params Type[] played)
        {
            Play.Start("LevelGame");
            foreach (var type in played)
            {
                // The hidden field behind IsFinished is written on the first cutscene whose exact
                // type matches; First throws if the scene holds none of that type.
                typeof(AbstractCutscene).GetField("<IsFinished>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(UnityEngine.Object.FindObjectsByType<AbstractCutscene>(FindObjectsSortMode.None).First(c => c.GetType() == type), true);
            }
        }

        // After the next task's first lines, walks to the counter and opens it by jumping at its sign.
        private static void StartAfter(params Type[] played)
        {
            StartPast(played);
            Play.Run("wait 70");
            // Movement only reaches the character once Free holds, so the walk waits until the
            // opening lines are confirmed.
            Until(() => Free);
            Play.Run("hold a\nwait 250\nrelease a\npress space\nwait 40");
            // Asserting here makes a missed jump fail at once instead of as a timeout in
            // TakeOrderAtCounter.
            Assert.True(OrderCounter.I.IsOpen);
        }

        private static void TakeOrderAtCounter(string accept = "press e")
        {
            // The wait needs both the prompt and Free, since a press during dialogue would only
            // confirm a line; accept lets a caller use another input.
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

        private static string Heard(Action act)
        {
            var heard = new System.IO.StringWriter();
            var console = Console.Out;
            // Console output is redirected only while act runs and is restored in finally even if
            // act throws, so sound log lines from a single call can be checked.
            Console.SetOut(heard);
            try
            {
                act();
            }
            finally
            {
                Console.SetOut(console);
            }
            return heard.ToString();
        }

        /// <summary>
        /// Counts placed buildings by their object name.
        /// </summary>
        private static int Count(string building) => BuildingPlayer.I.Buildings.Count(b => b.name == building);

        [Fact]
        public void The_story_starts_in_the_dark_and_the_first_day_ends_with_the_boots()
        {
            Play.Start("LevelGame");
            var clock = Find<DayNightController>();
            var fade = (UnityEngine.UI.Image)UIFade.I.Get("image");
            Play.Run("wait 60");
            // After 60 frames the fade image is fully opaque; by the first line it has cleared and
            // the clock is between 7 and 7.5.
            Assert.Equal(1f, fade.color.a);
            Until(() => Says("Бродач! Твой ученик"));
            Assert.Equal(0f, fade.color.a);
            Assert.InRange(clock.Hour, 7f, 7.5f);
            // The captures before and after Enter hold the speakers' names, the typing sound and
            // the completed line.
            var screen = Play.Run("wait 10\nscreen\npress enter\nscreen");
            Assert.Contains("text \"Малодуб\"", screen);
            Assert.Contains("[sound] DialogueType\n", screen);
            Assert.Contains("text \"Брода\"", screen);
            Assert.Contains("text \"Бродач! Твой ученик готов к работе!\"", screen);
            // Once that line is confirmed, the first speaker's name is gone from the screen.
            Assert.DoesNotContain("Малодуб", Play.Run("wait 1\npress enter\nwait 1\nscreen"));

            Until(() => Prompt("Принять заказ"));
            // The intro leaves ten ladders and five lanterns placed.
            Assert.Equal(10, Count("Лестница"));
            Assert.Equal(5, Count("Фонарь"));
            Assert.True(OrderCounter.I.IsOpen && Free);
            Assert.Contains("image Money Money", Play.Run("screen"));

            // The horse's horseshoes, made at the stations and handed over at the counter.
            TakeOrderAtCounter();
            Assert.Equal("Подковы", OrderSystem.I.CurrentOrder.Order.Title);
            Make("Подкова", 2);
            HandOver();
            // Handing over the two horseshoes brings money to 25, then the boots raise the jump
            // height level to 3.
            Assert.Equal(25, ForgeManager.I.Money);
            Until(() => Says("сапоги-высокопрыги"));
            Until(() => Says("Ну чего стоишь"));
            Assert.Equal(3, CharacterMain.I.JumpHeightLevel);
            Assert.True(Find<Task01>().IsFinished);
        }

        [Fact]
        public void Debug_start_gives_the_items_money_and_buildings_and_no_story()
        {
            Play.Debug();
            Play.Run("wait 150");
            // The debug start grants 100 money, one iron and both building unlocks, with no task
            // or dialogue running.
            Assert.Equal(100, ForgeManager.I.Money);
            Assert.Equal(1, Storage.I.GetAmount(Data.Item("Железо")));
            Assert.True(BuildingMenu.I.IsForgeConstructionUnlocked && BuildingMenu.I.IsUpgradesUnlocked);
            Assert.False(Find<Task01>().IsPlaying || Talking || PlayerInputController.I.IsInputBlocked);
            // Tab opens the building menu, which lists the workbench and the grindstone.
            var screen = Play.Run("press tab\nwait 2\nscreen");
            Assert.Contains("text \"Верстак\"", screen);
            Assert.Contains("text \"Точильный круг\"", screen);
        }

        [Fact]
        public void The_lumberjack_wants_an_axe_and_Longbeard_has_the_workbench_built()
        {
            StartAfter(typeof(Task01));
            // Money is set to 25 so the workbench is affordable; after building it the balance is
            // 5, a cost of 20.
            ForgeManager.I.Money = 25;
            TakeOrderAtCounter();
            Assert.Equal("Железный топор", OrderSystem.I.CurrentOrder.Order.Title);
            Until(() => Says("построй <color=#F2C94C>верстак"));
            Until(() => Free);
            // Walks right for 240 frames, opens the building menu and confirms twice to place the
            // workbench.
            Play.Run("hold d\nwait 240\nrelease d\npress tab\nwait 3\npress enter\nwait 3\npress enter\nwait 3");
            Assert.Equal(5, ForgeManager.I.Money);
            Until(() => Says("Верстак</color> готов"));
            Make("Железный топор", 1);
            Until(() => Says("Топор готов"));
            // The tutorial highlight pulses on the counter until the axe is handed over.
            Until(() => Free);
            Play.Run("wait 2");
            var counterView = OrderCounter.I.GetComponentInChildren<SpriteRenderer>();
            // The highlight tints the counter's sprite away from white while the axe is pending.
            Assert.NotEqual(Color.white, counterView.color);
            Play.Run("hold a\nwait 250\nrelease a");
            HandOver();
            Until(() => Says("Хорошая работа"));
            // The axe brings 40, taking money from 5 to 45, and two frames later the sprite is
            // white again.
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
                // Each order's result item is made in the amount the order asks for, whatever its
                // title.
                Make(OrderSystem.I.CurrentOrder.Order.Result.Title, OrderSystem.I.CurrentOrder.Order.Amount);
                HandOver();
            }
            Until(() => Says("Подковы проданы"));
            Until(() => Free);
            // After the two orders the balance is 65; building the grindstone below leaves 15, a
            // cost of 50.
            Assert.Equal(65, ForgeManager.I.Money);
            Storage.I.TryAdd(Data.Item("Песчаник"), 1);
            // downArrow moves the menu selection once before the two confirmations.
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
            // The sword order takes the balance from 15 to 75, and Task03 finishes.
            Assert.Equal(75, ForgeManager.I.Money);
            Assert.True(Find<Task03>().IsFinished);
        }

        [Fact]
        public void Dialogue_types_with_its_sound_skips_then_advances_and_shows_the_current_devices_keys()
        {
            Play.Debug();
            // Down the shaft to the building hint.
            Play.Run("wait 120\nhold d\nwait 96\nrelease d\nhold s");
            Until(() => Talking);
            var screen = Play.Run("release s\nwait 10\nscreen");
            Assert.Contains("[sound] DialogueType\n", screen);
            Assert.Contains("text \"Ага...\"", screen);
            // Confirm finishes the typing; a press right after it is taken as the key still held, the next advances.
            screen = Play.Run("press enter\nscreen\npress enter\nscreen\nwait 1\npress enter\nwait 6\nscreen");
            // Splitting on the whole line and subtracting one counts it. The first two captures
            // show it complete; the third, six frames into the next line, shows only its start.
            Assert.Equal(2, screen.Split("Ага... Бородач же говорил: в шахте можно ставить лестницы и фонари.").Length - 1);
            Assert.Contains("text \"Та\"", screen);
            screen = Play.Run("press enter\nscreen\npad buttonNorth\nscreen\npress a\nscreen");
            // The keys named in the line follow the last device used: keyboard keys first, gamepad
            // buttons after a pad press, then keyboard again after a key press.
            Assert.Contains("\"Так... [tab] выбрать постройку, [q] поставить, [x] убрать.\"", screen);
            Assert.Contains("\"Так... [buttonNorth] выбрать постройку, [rightShoulder] поставить, [leftShoulder] убрать.\"", screen);
            // The last text line of the final capture, before its world section, shows the
            // keyboard names.
            Assert.EndsWith("[x] убрать.\"", screen.Substring(0, screen.LastIndexOf("\nworld")).Split('\n')[^1]);
            // Cancel dismisses the line at once; the hint plays only once.
            Play.Run("press escape");
            Assert.False(Talking);
            // Walking up and back down the shaft does not replay the hint.
            Play.Run("hold w\nwait 60\nrelease w\nhold s\nwait 90\nrelease s");
            Assert.False(Talking);
        }

        [Fact]
        public void Hours_pass_faster_with_the_key_the_light_and_dial_follow_and_the_counter_closes_at_night()
        {
            Play.Debug();
            var clock = Find<DayNightController>();
            var sun = (UnityEngine.Rendering.Universal.Light2D)clock.Get("surfaceLight");
            float hour = clock.Hour;
            Play.Run("wait 60");
            // At normal speed 60 frames move the clock about 0.08 hours; holding left shift makes
            // it about ten times faster.
            Assert.InRange(clock.Hour - hour, 0.075f, 0.085f);
            hour = clock.Hour;
            Play.Run("hold leftShift\nwait 60\nrelease leftShift");
            Assert.InRange(clock.Hour - hour, 0.75f, 0.85f);
            // The dial reads twelve-fifty-something, and at that hour the sun light is bright and
            // the lamp is off.
            Assert.Contains("text \"12:5", Play.Run("screen"));
            var lamp = (UnityEngine.Rendering.Universal.Light2D)Find<DayNightLight>().Get("targetLight");
            Assert.True(sun.intensity > 0.9f && lamp.intensity == 0f);

            // Walks to the counter, jumps to open it, and keeps left shift held so evening comes
            // sooner.
            Play.Run("hold a\nwait 250\nrelease a\npress space\nwait 2\nhold leftShift");
            Assert.True(OrderCounter.I.IsOpen);
            Until(() => clock.Hour >= 19.9f);
            // The counter is open at 19.9 hours and closed ten frames later, when the sun has
            // dimmed and the lamp has lit.
            Assert.True(OrderCounter.I.IsOpen);
            Play.Run("wait 10");
            Assert.False(OrderCounter.I.IsOpen);
            Assert.True(sun.intensity < 0.6f && lamp.intensity > 0.05f);
            Assert.Contains("image Moon Moon", Play.Run("screen"));
            Until(() => clock.CurrentDay == 2);
            // The second day is shown on screen, and the rooster sound is logged shortly after the
            // clock passes 6.9.
            Assert.Contains("text \"День 2\"", Play.Run("wait 1\nscreen"));
            Until(() => clock.Hour >= 6.9f);
            Assert.Contains("[sound] Rooster", Play.Run("wait 10"));
        }

        [Fact]
        public void A_dismissed_line_ends_at_once_and_silences_the_lines_said_right_after_it()
        {
            Play.Debug();
            Play.Run("wait 90");
            var first = DialogueService.I.Say(Actor.Longbeard, "Раз");
            Play.Run("wait 1");
            DialogueService.I.DismissCurrent();
            Play.Run("wait 1");
            // Dismissing ends the first line within a frame and completes its task.
            Assert.True(first.GetAwaiter().IsCompleted);
            Assert.False(Talking);
            // A line said right after a dismissal completes at once, without showing the panel or
            // blocking input.
            Assert.True(DialogueService.I.Say(Actor.Longbeard, "Два").GetAwaiter().IsCompleted);
            Assert.False(Talking || PlayerInputController.I.IsInputBlocked);
            Play.Run("wait 10");
            // Ten frames later lines show again: the knight's line sets the name, avatar and input
            // block.
            var third = DialogueService.I.Say(Actor.Knight, "Три");
            var screen = Play.Run("wait 5\nscreen");
            Assert.Contains("text \"Рыцарь\"", screen);
            Assert.Contains("image Avatar knightAvatar", screen);
            Assert.True(PlayerInputController.I.IsInputBlocked);
            // A held Confirm skips the typing but does not run on through the line.
            Play.Run("hold enter\nwait 30");
            // Thirty frames of held Enter leave the line unfinished; only a release and a fresh
            // press complete it and unblock input.
            Assert.False(third.GetAwaiter().IsCompleted);
            Play.Run("release enter\nwait 1\npress enter\nwait 1");
            Assert.True(third.GetAwaiter().IsCompleted);
            Assert.False(PlayerInputController.I.IsInputBlocked);
        }

        [Fact]
        public void Longbeard_sleeps_wakes_when_the_player_comes_talks_and_falls_asleep_again()
        {
            Play.Debug();
            var brodach = Find<Brodach>();
            string State() => brodach.Get("currentState").ToString();
            Play.Run("wait 90");
            Assert.Equal("Sleeping", State());
            // Placing the player one unit away wakes him: LeavingSleep within 400 frames, then
            // Awake within 200.
            CharacterMain.I.transform.position = brodach.transform.position + new Vector3(1f, 0f, 0f);
            Play.Run("wait 2");
            Until(() => State() == "LeavingSleep", 400);
            Until(() => State() == "Awake", 200);
            // While his line plays the state is Talking, returning to Awake once the dialogue
            // closes.
            DialogueService.I.Say(Actor.Longbeard, "Не отвлекай начальство.").Forget();
            Play.Run("wait 2");
            Assert.Equal("Talking", State());
            Until(() => !Talking);
            Assert.Equal("Awake", State());
            // With the player moved away he stays awake for at least 290 frames, begins falling
            // asleep within 30 more, and sleeps within 120.
            CharacterMain.I.transform.position = new Vector3(5f, 0.4f, 0f);
            Play.Run("wait 290");
            Assert.Equal("Awake", State());
            Until(() => State() == "EnteringSleep", 30);
            Until(() => State() == "Sleeping", 120);
        }

        [Fact]
        public void The_highlight_stays_while_any_request_holds_and_gives_the_colours_back()
        {
            Play.Debug();
            var view = OrderCounter.I.GetComponentInChildren<SpriteRenderer>();
            // Two requests cover the same counter, one through the component and one through its
            // game object.
            var outer = TutorialObjectHighlight.Show(OrderCounter.I);
            var inner = TutorialObjectHighlight.Show(OrderCounter.I.gameObject);
            Play.Run("wait 2");
            inner.Dispose();
            // Disposing the inner request twice still leaves the highlight on while the outer
            // request holds.
            inner.Dispose();
            Play.Run("wait 2");
            Assert.NotEqual(Color.white, view.color);
            outer.Dispose();
            // Disposing the last request restores white at once, without waiting a frame.
            Assert.Equal(Color.white, view.color);
            // A null target still yields a request that can be disposed.
            TutorialObjectHighlight.Show((Component)null).Dispose();
        }

        [Fact]
        public void A_grindstone_standing_before_or_built_during_the_regular_orders_brings_the_knight_at_once()
        {
            var grindstone = new Vector3(3.5f, 0.5f, 0f);
            // Each StartPast starts the level again, so the two halves of the test run separately.
            StartPast(typeof(Task01), typeof(Task02));
            Assert.True(BuildingSystem.I.TryBuild(grindstone, Data.Get<Building>("Точильный круг")));
            // A grindstone built right away brings the finishing line within 200 frames, with no
            // order taken.
            Until(() => Says("Круг стоит!"), 200);
            Assert.Null(OrderSystem.I.CurrentOrder);

            StartPast(typeof(Task01), typeof(Task02));
            Until(() => Says("точильный круг"));
            Until(() => Free);
            Assert.True(BuildingSystem.I.TryBuild(grindstone, Data.Get<Building>("Точильный круг")));
            bool sold = false;
            // sold records whether the sale line ever appeared during the wait, so the assertion
            // shows that the grindstone line came first.
            Until(() => (sold |= Says("Подковы проданы")) || Says("Круг стоит!"), 100);
            Assert.False(sold);
        }

        [Fact]
        public void The_clock_turns_days_both_ways_crows_once_a_day_on_the_surface_and_a_new_day_closes_the_counter()
        {
            Play.Debug();
            var clock = Find<DayNightController>();
            int turned = 0;
            clock.DayChanged += day => turned = day;
            clock.SetTimeRunning(false);
            Play.Run("wait 30");
            // With time stopped, the hour stays at 12 through 30 frames.
            Assert.Equal(12f, clock.Hour);

            clock.SetTime(2, 1f);
            // Going back two hours from one o'clock on day 2 gives 23 on day 1 and raises
            // DayChanged with 1.
            clock.AdvanceHours(-2f);
            Assert.Equal((1, 23f, 1), (clock.CurrentDay, clock.Hour, turned));
            clock.SetHour(1f);
            // The same step on day 1 wraps the hour to 23 but leaves the day at 1.
            clock.AdvanceHours(-2f);
            Assert.Equal((1, 23f), (clock.CurrentDay, clock.Hour));

            // Crossing seven o'clock in the mine is silent and uses up the day's crow.
            GameModeController.I.SetArea(AreaMode.Mine);
            Assert.DoesNotContain("Rooster", Heard(() => clock.StartNextDay(6f)) + Heard(() => clock.AdvanceHours(2f)));
            GameModeController.I.SetArea(AreaMode.Surface);
            // Back on the surface, passing seven on the same day stays silent; a new day started
            // at eight crows.
            Assert.DoesNotContain("Rooster", Heard(() => clock.SetHour(6f)) + Heard(() => clock.SetHour(8f)));
            Assert.Contains("[sound] Rooster", Heard(() => clock.StartNextDay(8f)));

            OrderCounter.I.OpenForTutorial();
            // Starting the next day closes a counter that was opened for the tutorial.
            clock.StartNextDay(9f);
            Assert.False(OrderCounter.I.IsOpen);
        }
    }
}
