/*
 * Exercises mining in the mine area by feeding scripted input to the running level: which tiles
 * break and after how many hits, which digs are refused, how drops reach the inventory, upgrade
 * caps, the lantern's burn-down and refill, lamp light, the slime fight and the secret room. Every
 * test starts from InMine, then passes command text to Play.Run. It checks the tilemaps, the
 * returned text (sound lines and screen dumps) and singleton state. The assertions depend on the
 * frame counts in the scripts, so changing Dig or a wait shifts what holds.
 */
using System.Linq;
using System.Text.RegularExpressions;
using GamePlay;
using Host;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.Tilemaps;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// The tests share scene singletons such as CharacterMain.I and Inventory.I, so each one
    /// rebuilds its own start through InMine instead of using state another test left behind.
    /// </summary>
    public class DiggingTests
    {
        // One swing of the pickaxe: its hit lands 15 frames in, the swing ends at 30.
        private const string Dig = "hold f\nwait 2\nrelease f\nwait 30";

        /// <summary>
        /// Looks the tilemap up by GameObject name; the names used here are Ground, Resources and
        /// Cracks.
        /// </summary>
        private static Tilemap Map(string name) => GameObject.Find(name).GetComponent<Tilemap>();

        /// <summary>
        /// Cells are whole tile indices on layer z = 0; a player at x = -2.5, y = -9.6 stands in
        /// cell (-3, -10), so the block to its left is (-4, -10).
        /// </summary>
        private static bool Has(string map, int x, int y) => Map(map).HasTile(new Vector3Int(x, y, 0));

        /// <summary>
        /// Returns null while the dialogue panel is inactive; otherwise returns its text with
        /// rich-text tags such as &lt;b&gt; removed, so assertions can match plain words.
        /// </summary>
        private static string Dialogue() => ((GameObject)DialogueService.I.Get("dialoguePanel")).activeSelf
            ? Regex.Replace(((TMPro.TMP_Text)DialogueService.I.Get("dialogueText")).text, "<[^>]*>", "") : null;

        /// <summary>
        /// The part is escaped so that "[sound] BlockBreak" is matched literally instead of "[...]"
        /// being read as a character class.
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        /// <summary>
        /// Only pickups active in the hierarchy are counted, matched by the "Pickup " name prefix
        /// followed by the item name.
        /// </summary>
        private static int Drops(string item) =>
            Object.FindObjectsByType<ItemPickup>(FindObjectsSortMode.None).Count(p => p.gameObject.activeInHierarchy && p.name.StartsWith("Pickup " + item));

        /// The level in its Debug start, the player put in the mine at (x, y) (its cell dug out), with the lantern or without.
        private static CharacterMain InMine(float x, float y = -9.6f, bool lantern = false)
        {
            Play.Debug();
            Play.Run("wait 2");
            GameModeController.I.SetArea(AreaMode.Mine);
            if (lantern) CharacterActions.I.GiveLantern();
            // Clears the Ground tile at the floored position so the player does not start inside a
            // block; (-2.5, -9.6) clears cell (-3, -10).
            Map("Ground").SetTile(new Vector3Int(Mathf.FloorToInt(x), Mathf.FloorToInt(y), 0), null);
            CharacterMain.I.transform.position = new Vector3(x, y, 0f);
            // Gives the level a few frames after the teleport before the caller's commands run.
            Play.Run("wait 3");
            return CharacterMain.I;
        }

        [Fact]
        public void Digging_left_up_down_and_right_breaks_the_blocks_with_sound_particles_and_the_ore()
        {
            var player = InMine(-2.5f);
            // Holding a faces the player left while one Dig swing runs, so the swing targets (-4,
            // -10).
            var output = Play.Run("hold a\n" + Dig + "\nrelease a");
            Assert.False(Has("Ground", -4, -10));
            // Both layers are checked because this cell carries ore in Resources as well as
            // ground.
            Assert.False(Has("Resources", -4, -10));
            // The hit sound and the break sound must be adjacent lines in this order.
            Assert.Contains("[sound] PickaxeHitDirt\n[sound] BlockBreak", output);
            var particles = player.transform.Find("tileDestroyedParticles").GetComponent<ParticleSystem>();
            Assert.True(particles.IsAlive());
            // The particles sit at the centre of the broken cell: (-4, -10) has its centre at
            // (-3.5, -9.5).
            Assert.Equal(new Vector3(-3.5f, -9.5f, 0f), particles.transform.position);
            Assert.Equal(1, Drops("Железо"));
            // Finding the ore opens a dialogue, which must be dismissed before the next script can
            // move the player.
            Assert.Contains("худшую кирку", Dialogue());

            // Walking left for 15 frames takes the player into the emptied cell, so up and down
            // hit (-4, -9) and (-4, -11). After wait 20 the player is in the lower cell, so
            // digging right hits (-3, -11).
            output = Play.Run(Play.Dismiss + "\nhold a\nwait 15\nrelease a\nhold w\n" + Dig + "\nrelease w\nhold s\n" + Dig + "\nrelease s\nwait 20\nhold d\n" + Dig + "\nrelease d");
            Assert.False(Has("Ground", -4, -9));
            Assert.False(Has("Ground", -4, -11));
            Assert.False(Has("Ground", -3, -11));
            // Up, down and right each broke a block, giving three break lines in this output.
            Assert.Equal(3, Count(output, "[sound] BlockBreak"));
            Assert.Null(Dialogue());
        }

        [Fact]
        public void Hits_to_break_follow_the_ground_type_and_the_pickaxe_level_with_cracks_between()
        {
            // Pockets dug out in stone (row -25) and deep stone (row -40).
            InMine(5.5f, -24.6f, lantern: true);
            // The Cracks layer holds the damage overlay on a cell, and its tile name carries the
            // percentage.
            var cracks = Map("Cracks");
            Play.Run("hold a\n" + Dig + "\nrelease a");
            // One hit at the base pickaxe leaves stone at 50%, so stone takes two hits.
            Assert.Equal("Crack 50", cracks.GetTile(new Vector3Int(4, -25, 0)).name);
            Play.Run("hold a\n" + Dig + "\nrelease a\n" + Play.Dismiss);
            Assert.False(Has("Ground", 4, -25));
            Assert.Null(cracks.GetTile(new Vector3Int(4, -25, 0)));

            // Deep stone: the same pocket is cut at row -40 and the player is placed in it.
            Map("Ground").SetTile(new Vector3Int(5, -40, 0), null);
            CharacterMain.I.transform.position = new Vector3(5.5f, -39.6f, 0f);
            Play.Run("wait 3\nhold d\n" + Dig + "\nrelease d");
            // At the base level one hit on deep stone reaches only 25%.
            Assert.Equal("Crack 25", cracks.GetTile(new Vector3Int(6, -40, 0)).name);
            CharacterActions.I.UpgradePickaxe();
            Play.Run("hold d\n" + Dig + "\nrelease d");
            // Damage carries over an upgrade. After one upgrade the next hit adds 50, taking 25 to
            // 75, so the following hit breaks the block.
            Assert.Equal("Crack 75", cracks.GetTile(new Vector3Int(6, -40, 0)).name);
            Play.Run("hold d\n" + Dig + "\nrelease d");
            Assert.False(Has("Ground", 6, -40));

            CharacterActions.I.UpgradePickaxe();
            CharacterActions.I.UpgradePickaxe();
            // At the fourth pickaxe level, one swing down breaks the deep stone under the cleared
            // cell.
            Play.Run("hold s\n" + Dig + "\nrelease s");
            Assert.False(Has("Ground", 6, -41));

            // The mine's bedrock border takes no hit.
            Map("Ground").SetTile(new Vector3Int(-15, -40, 0), null);
            CharacterMain.I.transform.position = new Vector3(-14.5f, -39.6f, 0f);
            var output = Play.Run("wait 3\nhold a\n" + Dig + "\nrelease a");
            // The swing still plays its own sound, but no hit lands.
            Assert.Contains("[sound] PickaxeSwing", output);
            Assert.True(Has("Ground", -16, -40));
        }

        [Fact]
        public void Digging_is_refused_in_the_dark_under_foreground_rock_and_on_the_protected_surface()
        {
            var player = InMine(1.5f);
            // Without a lantern the dig is refused: the tile stays and no pickaxe sound is played
            // at all.
            var output = Play.Run("hold d\n" + Dig + "\nrelease d");
            Assert.True(Has("Ground", 2, -10));
            Assert.DoesNotContain("Pickaxe", output);
            // The dialogue must be exactly one of these lines.
            Assert.Contains(Dialogue(), new[] { "Темно. Я туда киркой не полезу.", "Либо свет, либо завещание.",
                "Я ничего не вижу. Даже собственных плохих решений.", "Нет света, нет работы. Мне нравится это правило.",
                "Копать в полной темноте? Отличный способ узнать, что у меня под ногами. Один раз." });

            Play.Run(Play.Dismiss);
            CharacterActions.I.GiveLantern();
            output = Play.Run("hold s\n" + Dig + "\nrelease s");
            // With light, the cell below is still refused and gives the Invulnerable sound instead
            // of a dialogue.
            Assert.Contains("[sound] Invulnerable", output);
            Assert.True(Has("Ground", 1, -11));
            Assert.Null(Dialogue());

            // On the step under the chamber's ceiling: the row above holds up the forge.
            player.transform.position = new Vector3(3.5f, -7.6f, 0f);
            Play.Run("wait 3\nhold w\n" + Dig + "\nrelease w");
            Assert.True(Has("Ground", 3, -7));
            // The screen dump must still show this text after the refused dig above.
            Assert.Contains("Малодуб", Play.Run("screen"));
        }

        [Fact]
        public void A_drop_is_picked_into_the_inventory_window_and_refused_when_the_inventory_is_full()
        {
            InMine(-2.5f);
            Play.Run("hold a\n" + Dig + "\nrelease a\n" + Play.Dismiss + "\nwait 60");
            var screen = Play.Run("screen");
            // At the starting capacity the window shows seven slots, and a pickup prompt appears
            // once the drop has had 60 frames.
            Assert.Equal(7, Count(screen, "image Slot "));
            Assert.Contains("text \"[e] Подобрать Железо\"", screen);

            // Seven different items fill all seven slots, so the iron has nowhere to go.
            for (int i = 1; i <= 7; i++) Inventory.I.TryAdd(Data.Item("Камень " + i), 2);
            var output = Play.Run("press e\nwait 5");
            // A refused pickup plays no pickup sound and leaves the drop lying in the level.
            Assert.DoesNotContain("ItemPickup", output);
            Assert.Equal(1, Drops("Железо"));

            // Emptying the last slot gives the next press of e a place for the iron.
            Inventory.I.TryRemove(Data.Item("Камень 7"), 2);
            screen = Play.Run("press e\nwait 5\nscreen");
            Assert.Contains("[sound] ItemPickup", screen);
            Assert.Equal(0, Drops("Железо"));
            Assert.Equal(1, Inventory.I.GetAmount(Data.Item("Железо")));
            Assert.Contains("image Slot 1 Slot\n    text \"2\"\n  image Slot 2 Slot", screen);
            // Slot 1 keeps its 2 stones, and the iron lands in the freed slot 7 with amount 1.
            Assert.Contains("image Slot 7 Slot\n    image Icon Железо\n    text \"1\"", screen);
        }

        [Fact]
        public void Upgrades_stop_at_their_maximum_levels()
        {
            InMine(-2.5f);
            CharacterActions.I.UpgradeLantern();
            var lantern = CharacterMain.I.GetComponent<PlayerLantern>();
            // An upgrade before the lantern is given leaves the level at 1.
            Assert.Equal(1, lantern.LanternLevel);
            CharacterActions.I.GiveLantern();
            // Four rounds exceed every cap, so equality with each Max constant shows that the
            // extra calls are ignored.
            for (int i = 0; i < 4; i++)
            {
                CharacterActions.I.UpgradeLantern();
                CharacterActions.I.UpgradePickaxe();
                CharacterActions.I.UpgradeInventory();
            }
            Assert.Equal(PlayerLantern.MaxLanternLevel, lantern.LanternLevel);
            Assert.Equal(PlayerMiner.MaxPickaxeLevel, CharacterMain.I.GetComponent<PlayerMiner>().PickaxeLevel);
            Assert.Equal(Inventory.MaxInventoryCapacity, Inventory.I.Capacity);
            var screen = Play.Run("screen");
            Assert.Equal(9, Count(screen, "image Slot "));
            // At full capacity the window shows nine slots. The lantern label reads level 3 with
            // 90 s, which matches 30 s per level (30 at level 1, 60 at level 2).
            Assert.Contains("text \"УР. 3  90с\"", screen);
        }

        [Fact]
        public void The_barrel_gives_money_and_the_lantern_once_which_burns_down_and_refills_in_the_mine()
        {
            InMine(7.5f);
            int money = ForgeManager.I.Money;
            // The player stands by the barrel; pressing e plays the quest sound and gives the
            // lantern full at level 1 with 30 s.
            var screen = Play.Run("wait 10\npress e\nwait 2\nscreen");
            Assert.Contains("[sound] Quest", screen);
            Assert.Contains("image Lantern Fill Lantern Fill fill 1\n  text \"УР. 1  30с\"", screen);
            Assert.Contains("фонарь Бродача", Dialogue());
            Assert.Equal(money + 50, ForgeManager.I.Money);

            screen = Play.Run(Play.Dismiss + "\nwait 10\npress e\nwait 2");
            // A second use gives neither the sound nor more money.
            Assert.DoesNotContain("[sound] Quest", screen);
            Assert.Equal(money + 50, ForgeManager.I.Money);
            // After 100 frames, 28 of 30 seconds remain, which the fill shows as 0.93.
            Assert.Contains("fill 0.93\n  text \"УР. 1  28с\"", Play.Run("wait 100\nscreen"));

            GameModeController.I.SetArea(AreaMode.Surface);
            // On the surface the lantern HUD is hidden; returning to the mine shows it full again.
            Assert.DoesNotContain("УР.", Play.Run("wait 2\nscreen"));
            GameModeController.I.SetArea(AreaMode.Mine);
            Assert.Contains("fill 1\n  text \"УР. 1  30с\"", Play.Run("wait 1\nscreen"));
            CharacterActions.I.UpgradeLantern();
            // An upgrade both raises the duration to 60 s and fills the lantern.
            Assert.Contains("fill 1\n  text \"УР. 2  60с\"", Play.Run("wait 1\nscreen"));
        }

        [Fact]
        public void An_empty_lantern_leaves_the_player_in_the_dark_where_only_a_lamp_lights_the_cells()
        {
            var player = InMine(1.5f, lantern: true);
            var lantern = player.GetComponent<PlayerLantern>();
            // Writes the lantern's remainingSeconds field by name, so the light runs out within
            // the following 5 frames.
            lantern.Set("remainingSeconds", 0.05f);
            Assert.Contains("fill 0\n  text \"УР. 1  0с\"", Play.Run("wait 5\nscreen"));
            Assert.False(lantern.HasLight);
            Play.Run("hold d\n" + Dig + "\nrelease d");
            Assert.True(Has("Ground", 2, -10));
            Assert.NotNull(Dialogue());

            BuildingPlayer.I.AddBuilding(Data.Get<Building>("Фонарь"), 1);
            // Pressing q places the Фонарь building given just before, and its light lets the
            // refused dig succeed.
            Play.Run(Play.Dismiss + "\npress q\nwait 2\nhold d\n" + Dig + "\nrelease d");
            Assert.False(Has("Ground", 2, -10));
            Assert.True(Lamp.CheckIllumination(new Vector2(3.9f, -9.5f)));
            // The placed lamp's light on that row ends between x = 3.9 and x = 4.1.
            Assert.False(Lamp.CheckIllumination(new Vector2(4.1f, -9.5f)));
        }

        [Fact]
        public void Lamps_flicker_and_light_nothing_while_their_area_is_away()
        {
            InMine(-2.5f);
            var light = GameObject.Find("Mine Lamp").GetComponent<Light2D>();
            float low = 1f, high = 0f;
            // Samples the intensity once per frame for 60 frames, keeping the lowest and highest
            // values.
            for (int i = 0; i < 60; i++)
            {
                Play.Run("wait 1");
                low = Mathf.Min(low, light.intensity);
                high = Mathf.Max(high, light.intensity);
            }
            // Flicker means the values stay within 0.92 to 1 yet spread by more than 0.01; the
            // message prints the range when the check fails.
            Assert.True(low >= 0.92f && high <= 1f && high - low > 0.01f, $"{low}..{high}");
            Assert.True(Lamp.CheckIllumination(new Vector2(-2.5f, -9.6f)));
            GameModeController.I.SetArea(AreaMode.Surface);
            // With the mine away, its lamp no longer lights the chamber point, while a surface
            // point at (4.5, 1) is lit.
            Assert.False(Lamp.CheckIllumination(new Vector2(-2.5f, -9.6f)));
            Assert.True(Lamp.CheckIllumination(new Vector2(4.5f, 1f)));
        }

        [Fact]
        public void The_pickaxe_kills_the_slime_that_hurts_the_player()
        {
            var player = InMine(-8.5f);
            var slime = GameObject.Find("Slime").GetComponent<Health>();
            Play.Run("wait 20");
            // Standing beside the slime for 20 frames costs health, leaving 4.
            Assert.Equal(4, player.Health.Current);

            // Tapping a turns the player left toward the slime; holding f then keeps swinging.
            Play.Run("hold a\nwait 1\nrelease a\nhold f\nwait 20");
            Assert.Equal(2, slime.Current);
            Play.Run("wait 60\nrelease f\nwait 30");
            // The == comparison uses Unity's object equality, so this is true once the slime's
            // object has been destroyed.
            Assert.True(slime == null);
            int hurt = player.Health.Current;
            Assert.True(hurt >= 2 && player.IsAlive);
            Play.Run("wait 70");
            // With the slime gone, 70 more frames cost no health.
            Assert.Equal(hurt, player.Health.Current);
        }

        [Fact]
        public void The_secret_room_opens_with_its_sound_and_a_camera_shake_and_drops_its_ore()
        {
            InMine(7.5f, lantern: true);
            var camera = Camera.main.transform;
            var rest = CinemachineCamera.Live.transform.position;
            // Before the dig, the main camera sits exactly at the live Cinemachine camera.
            Assert.Equal(rest, camera.position);
            var output = Play.Run("hold d\nhold f\nwait 2\nrelease f\nwait 15\nrelease d");
            Assert.Contains("[sound] SecretRoomReveal", output);
            // The shake moves the camera away from its rest position while the wall has not yet
            // opened.
            Assert.NotEqual(rest, camera.position);
            Assert.True(Has("Ground", 10, -11));

            Play.Run("wait 40");
            Assert.Equal(rest, camera.position);
            // 40 frames later the camera is back at rest, the room's cells are cleared, and its
            // ore lies as one iron and one coal drop.
            Assert.False(Has("Ground", 10, -11) || Has("Ground", 9, -12) || Has("Resources", 10, -12));
            Assert.Equal(1, Drops("Железо"));
            Assert.Equal(1, Drops("Уголь"));
        }
    }
}
