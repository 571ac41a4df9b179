/*
 * Plays the forge stations through the running game and checks their minigames, results and
 * storage: the oven's bellows, the anvil, the workbench and the grindstone. Most tests use the
 * Debug start, walk or build to a station with key commands, and play its minigame by timing input
 * against positions and status text exposed by the UI singletons. They then read the result window
 * from the screen dump. Ingredients leave storage when a job starts, and the oven and anvil tests
 * show the product arriving when the result window closes. The last tests drive
 * BellowsMinigameState, GrindstoneMinigameSettings, MinigameRecordStore and the stations' start
 * and cancel rules directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Game.Tests
{
    public class StationsTests
    {
        /// <summary>
        /// Holding d for 240 frames brings the player to the oven and 312 frames to the anvil,
        /// where the next e opens the station's window.
        /// </summary>
        private const string ToOven = "hold d\nwait 240\nrelease d\nwait 10\n";
        private const string ToAnvil = "hold d\nwait 312\nrelease d\nwait 10\n";
        /// <summary>
        /// Confirms the building chosen in the build menu opened with tab, then waits 12 frames
        /// before the new station is used.
        /// </summary>
        private const string BuildSelected = "click СОЗДАТЬ\nwait 2\npress enter\nwait 12\n";
        // Opens the station's window, starts its chosen recipe and presses the interact key once more.
        private const string StartSelected = "press e\nwait 2\npress enter\nwait 2\npress e\nwait 2\n";

        // The level with the Debug start's items, money and buildings, once they have been handed out.
        private static void Level(string prefs = null)
        {
            Play.Debug(prefs);
            // The Debug start's items come only after this wait; before it the oven cannot start
            // its recipe, as the oven test checks.
            Play.Run("wait 130");
        }

        private static int Stored(string item) => Storage.I.GetAmount(Data.Item(item));

        // Runs frames until the condition holds, as a player waits for what the window shows.
        private static void Until(Func<bool> condition, int frames = 300)
        {
            // Steps single frames through Program.Frames, with no command output, so a timing
            // window is caught on its first frame.
            for (int i = 0; i < frames && !condition(); i++) Program.Frames(1);
            Assert.True(condition());
        }

        [Fact]
        public void Craft_window_lists_the_anvils_recipes_refuses_without_ingredients_and_starts_the_chosen_one()
        {
            Level();
            var molten = Data.Item("Расплавленное железо");
            // The Debug start holds one molten iron; without it the horseshoe shows 0/1 and cannot
            // start.
            Storage.I.TryRemove(molten, 1);
            var screen = Play.Run(ToAnvil + "press e\nwait 2\nscreen\npress enter\nwait 2\nscreen");
            Assert.Contains("text \"НАКОВАЛЬНЯ\"", screen);
            Assert.Contains("text \"Гвозди\"", screen);
            Assert.Contains("text \"Подкова\"", screen);
            Assert.Contains("text \"0/1\"", screen);
            Assert.Contains("button StartButton \"НЕДОСТУПНО\" (disabled)", screen);
            // The refusal text sits right above the disabled start button and the close button, at
            // the end of the window's part of the dump, before its "world:" section.
            Assert.EndsWith("text \"Не хватает ресурсов или места в хранилище\"\n  button StartButton \"НЕДОСТУПНО\" (disabled)\n  button CloseButton \"Закрыть\"\n",
                screen.Substring(0, screen.LastIndexOf("world:")));
            Assert.False(Anvil.I.IsBusy);

            // Closed and opened again; the list follows the storage.
            Play.Run("press escape\nwait 2\npress e\nwait 2");
            Storage.I.TryAdd(molten, 1);
            screen = Play.Run("press downArrow\nscreen");
            Assert.Contains("text \"1/1\"", screen);
            Assert.Contains("image ResultIcon Подкова", screen);
            Assert.Contains("button StartButton \"НАЧАТЬ КОВКУ\"", screen);
            screen = Play.Run("press enter\nwait 2\nscreen");
            // Starting closes the list, makes the anvil busy and takes the iron from storage at
            // once.
            Assert.Contains("text \"КОВКА: Подкова\"\n  text \"Нажмите E или Space, чтобы начать ковку\"", screen);
            Assert.DoesNotContain("НАКОВАЛЬНЯ", screen);
            Assert.True(Anvil.I.IsBusy);
            Assert.Equal(0, Stored("Расплавленное железо"));
        }

        [Fact]
        public void Oven_smelts_under_the_bellows_and_the_molten_iron_goes_to_storage()
        {
            Level();
            // The last e begins the smelting; the iron and coal have already left storage.
            var screen = Play.Run(ToOven + StartSelected + "screen\npress e\nwait 2\nscreen");
            Assert.Contains("НАЖМИТЕ [e] ЧТОБЫ НАЧАТЬ", screen);
            Assert.Contains("text \"ЗАЖМИТЕ КНОПКУ ДЛЯ РАЗОГРЕВА\"", screen);
            Assert.Equal(0, Stored("Железо") + Stored("Уголь"));

            // Pumped in short strokes, the heat stays in the working zone all the way.
            Play.Run("hold e\nwait 36\nrelease e\nwait 40");
            for (int i = 0; i < 7; i++) Play.Run("hold e\nwait 16\nrelease e\nwait 40");
            screen = Play.Run("screen\nwait 40\nscreen");
            Assert.Contains("text \"МЕТАЛЛ РАСПЛАВЛЕН!\"", screen);
            Assert.Contains("text \"СБОИ  0\"", screen);
            Assert.Contains("text \"КАЧЕСТВО  Мастерское — 100%\"", screen);
            Assert.Contains("text \"Перегревы\"\n  text \"0\"", screen);
            // While the result is shown, only the Debug start's one molten iron is stored; the new
            // one arrives when the window is closed with e.
            Assert.Equal(1, Stored("Расплавленное железо"));
            Play.Run("wait 30\npress e\nwait 2");
            Assert.Equal(2, Stored("Расплавленное железо"));
            Assert.False(UnityEngine.Object.FindFirstObjectByType<Oven>().IsBusy);
        }

        [Fact]
        public void Anvil_counts_misses_and_strikes_and_the_horseshoe_counts_toward_the_order()
        {
            Level();
            // A horseshoe order makes the anvil's result count toward it.
            Assert.True(OrderSystem.I.TryStartOrder(Data.Get<CraftOrder>("Подковы"), OrderType.Regular));
            Play.Run(ToAnvil + "press e\nwait 2\npress downArrow\npress enter\nwait 2\npress e");
            // A press at once misses; it is counted as the first of five strikes.
            var screen = Play.Run("press e\nscreen\nwait 14\nscreen");
            Assert.Contains("text \"Мимо! Изделие получится грубее\"\n  text \"УДАРЫ  1/5\"", screen);
            Assert.Contains("text \"Приготовьтесь к следующему удару\"", screen);
            // Waits up to 120 frames for the target to pass unstruck, which the results count as
            // the second miss.
            Until(() => Play.Run("screen").Contains("Цель пропущена!"), 120);
            for (int i = 0; i < 3; i++)
            {
                Play.Run("wait 30");
                // Strikes when the marker is within a tenth of the success zone's width from the
                // zone's position; each such strike counts as perfect.
                Until(() => Mathf.Abs(AnvilUI.I.MarkerPosition - AnvilUI.I.SuccessZonePosition) < AnvilUI.I.SuccessZoneWidth * 0.1f, 120);
                Assert.Contains("[sound] AnvilSuccess", Play.Run("press e"));
            }
            screen = Play.Run("wait 40\nscreen");
            // Two misses and three perfect strikes give 58, 59 or 60 percent.
            Assert.Matches("text \"Подкова\"\n  text \"КАЧЕСТВО  Обычное — (58|59|60)%\"", screen);
            Assert.Contains("text \"Промахи\"\n  text \"2\"", screen);
            Assert.Contains("text \"Идеальные удары\"\n  text \"3\"", screen);
            // Progress stays 0 until the result window closes; then the horseshoe is stored and
            // counted, though the order is not yet ready.
            Assert.Equal(0, OrderSystem.I.CurrentOrder.Progress);

            Play.Run("wait 30\npress e\nwait 2");
            Assert.Equal(1, Stored("Подкова"));
            Assert.Equal(1, OrderSystem.I.CurrentOrder.Progress);
            Assert.False(OrderSystem.I.CurrentOrder.IsReady);
            Assert.False(Anvil.I.IsBusy);
        }

        [Fact]
        public void Workbench_is_built_and_balanced_with_its_tension_sound()
        {
            Level();
            // Tab opens the build menu; the first entry is built and its recipe started, which
            // begins the balancing.
            var screen = Play.Run("press tab\nwait 2\n" + BuildSelected + StartSelected + "screen");
            Assert.Contains("text \"Удерживайте стрелку в золотой зоне [a] / [d]\"", screen);
            // Escape does not end the assembly; its title stays on screen.
            Assert.Contains("СБОРКА: Железный топор", Play.Run("press escape\nscreen"));
            // Kept balanced throughout, the tension loop sounds and the result is 100% with no
            // balance failures.
            Assert.Contains("[sound] WorkbenchTensionLoop", Balance());
            screen = Play.Run("wait 40\nscreen");
            Assert.Contains("text \"Железный топор\"\n  text \"КАЧЕСТВО  Мастерское — 100%\"", screen);
            Assert.Contains("text \"Срывы баланса\"\n  text \"0\"", screen);
            // Closing the result with enter stores a second axe next to the Debug start's one and
            // uses up the head and wood.
            Play.Run("wait 30\npress enter\nwait 2");
            Assert.Equal(2, Stored("Железный топор"));
            Assert.Equal(0, Stored("Головка топора") + Stored("Дерево"));

            // With no result window in the scene the axe is made all the same.
            UnityEngine.Object.Destroy(MinigameResultWindow.I.gameObject);
            Storage.I.TryAdd(Data.Item("Головка топора"), 1);
            Storage.I.TryAdd(Data.Item("Дерево"), 1);
            Play.Run("wait 2\n" + StartSelected);
            Balance();
            Play.Run("wait 40");
            Assert.Equal(3, Stored("Железный топор"));
            Assert.False(UnityEngine.Object.FindFirstObjectByType<Workbench>().IsBusy);
        }

        // Holds the workbench's marker in the middle with a and d until the balance is kept; returns what was heard.
        private static string Balance()
        {
            // Key now held, or null when none.
            string held = null;
            var sounds = new StringWriter();
            for (int i = 0; i < 600 && WorkbenchUI.I.IsBalancing; i++)
            {
                float marker = WorkbenchUI.I.MarkerPosition;
                // A dead band from 0.48 to 0.52 holds no key; below it d is held, above it a.
                string want = marker < 0.48f ? "d" : marker > 0.52f ? "a" : null;
                // Commands go out only when the wanted key changes, releasing the old key first,
                // so a key stays held across frames instead of being tapped.
                if (want != held) sounds.Write(Play.Run((held != null ? "release " + held + "\n" : "") + (want != null ? "hold " + want : "")));
                held = want;
                // Each frame's output is kept, since sounds appear in it.
                sounds.Write(Play.Run("wait 1"));
            }
            // Lets go of a key still held when balancing ends or the 600 frames run out.
            if (held != null) Play.Run("release " + held);
            return sounds.ToString();
        }

        [Fact]
        public void Grindstone_sharpens_while_the_hold_button_is_held_in_the_green_zones_and_penalises_red()
        {
            Level();
            // The second build entry is built; starting it takes the axe from storage.
            var screen = Play.Run("press tab\nwait 2\npress downArrow\nwait 2\n" + BuildSelected + StartSelected + "screen");
            Assert.Contains("ЗАТОЧКА: Заточенный топор", screen);
            Assert.Equal(0, Stored("Железный топор"));
            // One red press costs quality: 87 to 89 percent, with one red press and no missed
            // green zone.
            Sharpen(redOnce: true);
            screen = Play.Run("wait 40\nscreen");
            Assert.Matches("text \"Заточенный топор\"\n  text \"КАЧЕСТВО  Хорошее — 8[789]%\"", screen);
            Assert.Contains("text \"Нажатия в красной зоне\"\n  text \"1\"\n  text \"Пропуски зелёной зоны\"\n  text \"0\"", screen);
            Play.Run("wait 30\npress enter\nwait 2");
            Assert.Equal(1, Stored("Заточенный топор"));
            Assert.False(UnityEngine.Object.FindFirstObjectByType<Grindstone>().IsBusy);

            // With no result window in the scene the axe is sharpened all the same.
            UnityEngine.Object.Destroy(MinigameResultWindow.I.gameObject);
            Storage.I.TryAdd(Data.Item("Железный топор"), 1);
            Play.Run("wait 2\n" + StartSelected);
            Sharpen(redOnce: false);
            Play.Run("wait 40");
            Assert.Equal(2, Stored("Заточенный топор"));
            Assert.False(UnityEngine.Object.FindFirstObjectByType<Grindstone>().IsBusy);
        }

        // Presses the hold button when the yellow margin before a green zone comes and lets go in the yellow after it;
        // the first time held on into red when asked.
        private static void Sharpen(bool redOnce)
        {
            var button = UnityEngine.Object.FindFirstObjectByType<GrindstoneHoldButton>();
            // A left-button pointer event handed straight to the hold button's handlers, as a
            // mouse press would.
            var mouse = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            var status = (TMPro.TMP_Text)GrindstoneUI.I.Get("statusText");
            // At most twelve rounds, stopping once the status text contains "ГОТОВ".
            for (int i = 0; i < 12 && !status.text.Contains("ГОТОВ"); i++)
            {
                // Waits up to 80 frames for the status to announce the yellow margin before a
                // green zone.
                Until(() => status.text.StartsWith("ЖЁЛТАЯ ЗОНА"), 80);
                button.OnPointerDown(mouse);
                // 29 frames carry the hold through the green zone into the yellow after it; 38
                // frames run on into red, where the status asks to let go.
                Play.Run(i == 0 && redOnce ? "wait 38" : "wait 29");
                if (i == 0 && redOnce) Assert.Equal("ОШИБКА — отпустите кнопку!", status.text);
                button.OnPointerUp(mouse);
                // A pause of 16 frames before looking for the next zone.
                Play.Run("wait 16");
            }
        }

        [Fact]
        public void Records_are_kept_per_minigame_across_starts()
        {
            // A real temp file shared by both starts, so the second start reads the records the
            // first saved.
            var prefs = Path.GetTempFileName();
            Play.Start("Bootstrap", prefs);
            // Scores become whole percents: 0.5 is 50, and 0.404 gives 40, below the best and so
            // not a record.
            Assert.True(MinigameRecordStore.Register(ForgeMinigameType.Anvil, 0.5f).IsNewRecord);
            var lower = MinigameRecordStore.Register(ForgeMinigameType.Anvil, 0.404f);
            Assert.False(lower.IsNewRecord);
            Assert.Equal((40, 50), (lower.CurrentPercent, lower.BestPercent));
            Assert.True(MinigameRecordStore.Register(ForgeMinigameType.Anvil, 0.7f).IsNewRecord);
            // The first score of a minigame is a record even at 0.
            Assert.True(MinigameRecordStore.Register(ForgeMinigameType.Grindstone, 0f).IsNewRecord);
            // After a restart with the same prefs, the Anvil's best is 70. An equal 0 for the
            // Grindstone is no new record, and the never-played Bellows reads 0.
            Play.Start("Bootstrap", prefs);
            Assert.Equal(70, MinigameRecordStore.GetBestPercent(ForgeMinigameType.Anvil));
            Assert.False(MinigameRecordStore.Register(ForgeMinigameType.Grindstone, 0f).IsNewRecord);
            Assert.Equal(0, MinigameRecordStore.GetBestPercent(ForgeMinigameType.Bellows));
        }

        [Fact]
        public void Bellows_heat_zones_cost_quality_progress_and_air()
        {
            EngineLoop.Reset();
            // Runs without the scene: EngineLoop is reset and a lone Oven supplies the minigame
            // settings.
            var state = new BellowsMinigameState(new GameObject("Oven").AddComponent<Oven>().MinigameSettings);
            // Advances the state in 1/60-second steps with the pump on or off, for up to 1200
            // steps (20 seconds), until the condition holds.
            void Run(bool pump, Func<bool> until)
            {
                for (int i = 0; i < 1200 && !until(); i++)
                {
                    state.SetPumping(pump);
                    state.Advance(1f / 60f);
                }
                Assert.True(until());
            }

            Assert.Equal(BellowsHeatZone.Cold, state.Zone);
            // Pumping heats from Cold to the Safe zone without a mistake. On into Hot, progress
            // has been made, one overheat is counted and quality drops to 0.85.
            Run(true, () => state.Zone == BellowsHeatZone.Safe);
            Assert.Equal(0, state.MistakeCount);
            Run(true, () => state.Zone == BellowsHeatZone.Hot);
            float progress = state.Progress;
            Assert.True(progress > 0f);
            Assert.Equal(1, state.OverheatCount);
            Assert.Equal(0.85f, state.QualityScore, 2);
            // Pumping on locks the air: progress stops, quality falls under 0.6 and an exhaustion
            // is counted.
            Run(true, () => state.IsAirLocked);
            Assert.Equal(progress, state.Progress);
            Assert.True(state.QualityScore < 0.6f);
            Assert.Equal(1, state.ExhaustionCount);
            // Let go until Cold, the air frees and a cooling mistake brings the mistakes to 3.
            Run(false, () => state.Zone == BellowsHeatZone.Cold);
            Assert.False(state.IsAirLocked);
            Assert.Equal((1, 3), (state.CoolingMistakeCount, state.MistakeCount));
            progress = state.Progress;
            int frames = 0;
            // 60 steps, one second in the cold, cost 0.5 progress.
            Run(false, () => ++frames > 60);
            Assert.Equal(progress - 0.5f, state.Progress, 2);
            // Left cold, the fire goes out: heat and progress drop to 0, and this is the fourth
            // mistake.
            Run(false, () => state.ExtinguishCount == 1);
            Assert.Equal((0f, 0f), (state.Heat, state.Progress));
            Assert.Equal(4, state.MistakeCount);
        }

        [Fact]
        public void Grindstone_settings_clamp_zones_and_penalise_red_and_missed_green()
        {
            // Built from plain arguments, the green zone width comes out clamped to 94, with
            // cursor speed 10 and hold time 0.5 derived from them.
            var settings = new GrindstoneMinigameSettings(3, 200f, 12f, 1f, 0f, 2f, 0.08f, 0.25f);
            Assert.Equal(94f, settings.GreenZoneWidth);
            Assert.Equal((10f, 0.5f), (settings.CursorSpeed, settings.RequiredGreenHoldTime));
            // A missed green zone takes a 0.9 score to 0. A red press at 0.5 costs 0.125, the 0.25
            // argument times 0.5, and 0.08 more when the flag is set.
            Assert.Equal(0f, settings.ApplyMissedGreenPenalty(0.9f));
            Assert.Equal(1f - 0.08f - 0.125f, settings.ApplyRedPenalty(1f, 0.5f, true), 4);
            Assert.Equal(1f - 0.125f, settings.ApplyRedPenalty(1f, 0.5f, false), 4);
        }

        [Fact]
        public void Oven_refuses_without_ingredients_and_keeps_them_when_its_bellows_window_closes()
        {
            Play.Debug();
            var oven = UnityEngine.Object.FindFirstObjectByType<Oven>();
            var smelting = Data.Get<CraftRecipe>("Расплавленное железо");
            // Before the Debug start's items arrive the oven cannot start the smelting.
            Assert.False(oven.CanStart(smelting));
            Assert.False(oven.TryStart(smelting));
            Play.Run("wait 130");
            // After the wait it can, but not the anvil's horseshoe, and not a second smelting
            // while busy.
            Assert.False(oven.CanStart(Data.Get<CraftRecipe>("Подкова")));
            Assert.True(oven.TryStart(smelting));
            Assert.False(oven.CanStart(smelting));
            // Starting takes the iron and coal at once.
            Assert.Equal(0, Stored("Железо") + Stored("Уголь"));

            Assert.True(BellowsUI.I.Open(oven));
            // Deactivating the oven ends the bellows window, but the oven stays busy and the
            // ingredients are not returned.
            oven.gameObject.SetActive(false);
            Assert.False(BellowsUI.I.IsSmelting);
            Assert.True(oven.IsBusy);
            Assert.Equal(0, Stored("Железо") + Stored("Уголь"));
            oven.gameObject.SetActive(true);
            // CompleteSmelting then stores the result, giving 2 molten iron together with the
            // Debug start's one.
            Assert.True(oven.CompleteSmelting(0.5f));
            Assert.False(oven.IsBusy);
            Assert.Equal(2, Stored("Расплавленное железо"));
        }

        [Fact]
        public void Grindstone_refuses_without_ingredients_and_gives_them_back_when_it_goes_mid_sharpening()
        {
            Level();
            var axe = Data.Item("Железный топор");
            // A grindstone added to the scene with the sharpened-axe recipe as its only recipe.
            var grindstone = Build.Add<Grindstone>("Grindstone").Set("recipes", new List<CraftRecipe> { Data.Get<CraftRecipe>("Заточенный топор") });
            var recipe = grindstone.Recipes[0];
            // Without the Debug start's axe it cannot start; an axe at quality 0.4 is then stored.
            Storage.I.TryRemove(axe, 1);
            Assert.False(grindstone.TryStart(recipe));
            Storage.I.TryAdd(axe, 1, ItemQualityData.FromScore(0.4f));

            // Closing the list without starting takes nothing.
            Assert.True(GrindstoneUI.I.Open(grindstone));
            Play.Run("press escape\nwait 2");
            Assert.False(grindstone.IsBusy);
            Assert.Equal(1, Stored("Железный топор"));

            Assert.True(GrindstoneUI.I.Open(grindstone));
            // Enter starts sharpening, making the grindstone busy and taking the axe.
            Assert.Contains("ЗАТОЧКА: Заточенный топор", Play.Run("press enter\nwait 2\nscreen"));
            Assert.True(grindstone.IsBusy);
            Assert.Equal(0, Stored("Железный топор"));
            // Deactivating it mid-sharpening ends the job and gives the axe back with its 0.4
            // quality; a frame later the window is gone.
            grindstone.gameObject.SetActive(false);
            Assert.False(grindstone.IsBusy);
            Assert.Equal(0.4f, Storage.I.Stacks.First(s => s.item == axe).Quality.Score, 3);
            Assert.Equal(1, Stored("Железный топор"));
            Assert.DoesNotContain("ЗАТОЧКА", Play.Run("wait 1\nscreen"));
        }
    }
}
