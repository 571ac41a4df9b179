/*
 * Checks movement in the level through scripted input and direct calls: walking, jumping, running
 * and jump upgrades in the mine, ladders, the shaft switch between surface and mine with its
 * cameras, music and HUD, the run summary and depth record, the SOS rescue, animations and
 * scripted moves. Level runs the Debug start and places the player; Rise samples the height after
 * every command line to find a jump's peak. Positions depend on the fixed coordinates ShaftX,
 * FloorY and ChamberY.
 */
using System.Linq;
using Cysharp.Threading.Tasks;
using GamePlay;
using Host;
using Spine;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Tilemaps;
using Xunit;

namespace Game.Tests
{
    /// Moving about the level, the two areas, the mine run and its rescue.
    public class MovingTests
    {
        // The level with the Orchestrator's Debug start: no story takes the player away.
        private static CharacterMain Level(float x, float y)
        {
            Play.Debug();
            Play.Run("wait 2");
            Put(x, y);
            return CharacterMain.I;
        }

        /// <summary>
        /// Sets the transform directly, so the body's velocity is left as it was.
        /// </summary>
        private static void Put(float x, float y) => CharacterMain.I.transform.position = new Vector3(x, y, 0f);

        private static Vector3 At => CharacterMain.I.transform.position;

        /// <summary>
        /// Reads the Spine track entry held in CharacterView's currentEntry field and returns its
        /// animation name.
        /// </summary>
        private static string Animation() =>
            ((TrackEntry)CharacterMain.I.GetComponent<CharacterView>().Get("currentEntry")).Animation.Name;

        // How high the player rises while the commands run, and what was heard.
        private static (float, string) Rise(string commands)
        {
            // top starts at the start height, so commands that only fall give a rise of 0.
            float start = At.y, top = start;
            var heard = "";
            foreach (var line in commands.Split('\n'))
            {
                // Each line runs on its own so the height can be sampled between frames; the
                // outputs are joined into one string.
                heard += Play.Run(line);
                top = Mathf.Max(top, At.y);
            }
            return (top - start, heard);
        }

        /// <summary>
        /// Frames(3) gives "wait 1\nwait 1\nwait 1", one sample per frame when passed to Rise.
        /// </summary>
        private static string Frames(int n) => string.Join("\n", Enumerable.Repeat("wait 1", n));

        // The shaft's mouth, inside the area trigger, on the plank over the ladder.
        private const float ShaftX = 0.5f, FloorY = 0.4f, ChamberY = -9.6f;

        [Fact]
        public void Walks_stops_at_the_wall_jumps_and_lands()
        {
            var player = Level(-13f, FloorY);
            Play.Run("hold a\nwait 30");
            // Walking left on the surface moves at 2.5 units per second.
            Assert.Equal(-2.5f, player.GetComponent<Rigidbody2D>().linearVelocityX);
            var sounds = Play.Run("wait 30\nrelease a");
            // The wall stops the player between -14.7 and -14.65.
            Assert.InRange(At.x, -14.7f, -14.65f);
            Assert.Contains("[sound] Footstep", sounds);

            var (rise, heard) = Rise("press space\n" + Frames(40));
            // A surface jump peaks 1.2 to 1.45 above the floor and lands back on FloorY.
            Assert.InRange(rise, 1.2f, 1.45f);
            Assert.Equal(FloorY, At.y, 2);
            Assert.True(player.IsGrounded);
            Assert.Contains("[sound] Land", heard);
        }

        [Fact]
        public void Runs_only_in_the_mine_at_full_stick_and_jumps_higher_there_by_level()
        {
            var player = Level(-1.5f, ChamberY);
            var body = player.GetComponent<Rigidbody2D>();
            // Input is blocked so that SetMove alone drives the stick; Speed sets it and reads the
            // velocity one frame later.
            PlayerInputController.I.SetBlockInput(true);
            float Speed(float stick)
            {
                player.SetMove(stick);
                Play.Run("wait 1");
                return body.linearVelocityX;
            }

            Assert.True(player.UpgradeJumpHeight());
            Assert.Equal(2.5f, Speed(1f), 3);
            // The jump upgrade does not change the surface jump speed of 9.
            Assert.Equal(9f, player.CurrentJumpSpeed, 3);
            GameModeController.I.SetArea(AreaMode.Mine);
            Assert.Equal(4f, Speed(1f), 3);
            // In the mine a full stick runs at 4, but half a stick walks at 2.5 × 0.5 = 1.25, so
            // running needs full stick.
            Assert.Equal(2.5f * 0.5f, Speed(0.5f), 3);
            // Each jump level adds 15% in the mine: 9 × 1.15 at level 1 and 9 × 1.3 at level 2.
            Assert.Equal(9f * 1.15f, player.CurrentJumpSpeed, 3);
            player.SetMove(0f);
            PlayerInputController.I.SetBlockInput(false);
            float low = Rise("press space\n" + Frames(40)).Item1;
            Assert.True(player.UpgradeJumpHeight());
            // The second upgrade succeeds and a third is refused, so two levels is the maximum.
            Assert.False(player.UpgradeJumpHeight());
            Assert.Equal(9f * 1.3f, player.CurrentJumpSpeed, 3);
            Assert.InRange(low, 1.65f, 1.8f);
            // The level 2 jump peaks higher (2.1 to 2.25 against 1.65 to 1.8) and is given 45
            // frames to land back on ChamberY.
            Assert.InRange(Rise("press space\n" + Frames(45)).Item1, 2.1f, 2.25f);
            Assert.Equal(ChamberY, At.y, 2);
        }

        [Fact]
        public void Climbs_the_loft_ladder_through_the_platform_steps_off_and_climbs_down()
        {
            var player = Level(-8.5f, FloorY);
            var collider = player.GetComponent<BoxCollider2D>();
            // Builds the layer-mask bit of the Platforms layer to test against the collider's
            // excluded layers.
            int platform = 1 << GameObject.Find("Platforms").layer;
            var sounds = Play.Run("hold w\nwait 65");
            Assert.True(player.IsClimbing);
            // While climbing, the platform layer is excluded so the player passes up through the
            // loft floor.
            Assert.NotEqual(0, collider.excludeLayers.value & platform);
            Assert.Contains("[sound] LadderClimb", sounds);
            Assert.Equal("Climb_ladder", Animation());
            Play.Run("wait 30\nrelease w\nwait 10");
            Assert.False(player.IsClimbing);
            Assert.Equal(4.4f, At.y, 2);
            // Leaving the ladder at the loft height of 4.4 restores collision with the platform.
            Assert.Equal(0, collider.excludeLayers.value & platform);

            Play.Run("hold a\nwait 20\nrelease a\nwait 5");
            // Walking left on the loft keeps the player on the platform at 4.4.
            Assert.Equal(4.4f, At.y, 2);
            // Walking right to the ladder and holding s climbs back down to x -8.5 on the floor.
            Play.Run("hold d\nwait 20\nrelease d\nhold s\nwait 100\nrelease s\nwait 5");
            Assert.Equal(-8.5f, At.x, 1);
            Assert.Equal(FloorY, At.y, 2);
        }

        [Fact]
        public void A_ladder_placed_in_the_mine_holds_the_player_at_its_top()
        {
            var player = Level(-2.5f, -10.6f);
            // Clears the player's cell (-3, -11) below the chamber floor so that the ladder can
            // stand there.
            GameObject.Find("Ground").GetComponent<Tilemap>().SetTile(new Vector3Int(-3, -11, 0), null);
            GameModeController.I.SetArea(AreaMode.Mine);
            BuildingPlayer.I.AddBuilding(Data.Get<Building>("Лестница"));
            // Pressing q places the Лестница building with its placement sound.
            Assert.Contains("[sound] BuildingPlace", Play.Run("wait 10\npress q"));

            Play.Run("hold w\nwait 30\nrelease w\nwait 30");
            Assert.False(player.IsClimbing);
            // Climbing up stops at the ladder's top, and the player ends standing on the chamber
            // floor, no longer climbing.
            Assert.Equal(ChamberY, At.y, 2);
            Play.Run("hold s\nwait 30\nrelease s");
            Assert.Equal(-10.6f, At.y, 1);
            Play.Run("hold w\nwait 30\nrelease w\nhold d\nwait 20\nrelease d\nwait 10");
            Assert.Equal(ChamberY, At.y, 2);
            // Climbing up again and walking right steps off the ladder onto the chamber floor.
            Assert.True(At.x > -1.5f);
        }

        [Fact]
        public void Going_down_the_shaft_switches_to_the_mine_and_back_up_to_the_forge()
        {
            Level(ShaftX, FloorY);
            // The first mine object stays inactive while the player is on the surface.
            var mine = GameModeController.I.mineObjects[0];
            var inventory = GameObject.Find("Inventory").GetComponent<Inventory>();
            var window = (GameObject)inventory.Get("inventoryWindow");
            Assert.False(mine.activeSelf);

            // After the forge's music has started.
            var heard = Play.Run("wait 60\nhold s\nwait 50\nrelease s\nwait 60\nscreen");
            // Going down the shaft switches the area, camera, active objects and music, and shows
            // the inventory window, a depth of 0 м and the SOS button.
            Assert.Equal(AreaMode.Mine, GameModeController.I.Area.State);
            Assert.Equal("Mine Camera", CinemachineCamera.Live.name);
            Assert.True(mine.activeSelf);
            Assert.False(GameModeController.I.forgeObjects[0].activeSelf);
            Assert.True(window.activeSelf);
            Assert.Contains("[sound] MusicMine", heard);
            Assert.Contains("[sound] AmbienceMine", heard);
            Assert.Contains("text \"0 м\"", heard);
            Assert.Contains("button SOS Button", heard);

            heard = Play.Run("hold w\nwait 50\nrelease w\nhold d\nwait 30\nrelease d\nwait 60\nscreen");
            // Climbing back up and walking right returns to the surface and the forge camera, and
            // shows the run summary without the SOS button.
            Assert.Equal(AreaMode.Surface, GameModeController.I.Area.State);
            Assert.Equal("Forge Camera", CinemachineCamera.Live.name);
            Assert.False(mine.activeSelf);
            Assert.False(window.activeSelf);
            Assert.Contains("[sound] MusicForge", heard);
            Assert.Contains("[sound] AmbienceForge", heard);
            Assert.Contains("text \"ИТОГИ ВЫЛАЗКИ\"", heard);
            Assert.DoesNotContain("SOS", heard);

            // The forge's music asked for again while it still fades out to the mine's: the forge's plays.
            SoundManager.I.PlayMusic(SoundID.MusicMine);
            Play.Run("wait 5");
            SoundManager.I.PlayMusic(SoundID.MusicForge);
            heard = Play.Run("wait 120");
            Assert.Contains("[sound] MusicForge", heard);
            Assert.DoesNotContain("MusicMine", heard);
        }

        [Fact]
        public void The_mine_run_summary_counts_what_was_collected_and_keeps_the_deepest_record()
        {
            Level(ShaftX, -2f);
            var iron = Data.Item("Железо");
            var coal = Data.Item("Уголь");
            Inventory.I.TryAdd(iron, 2);

            // One run: enter the mine at y = -2, add the found items, go down by depth for one
            // frame, then come up and read the summary before closing it.
            string Run(float depth, params Item[] found)
            {
                Put(ShaftX, -2f);
                GameModeController.I.SetArea(AreaMode.Mine);
                foreach (var item in found) Inventory.I.TryAdd(item, 1);
                Put(ShaftX, -2f - depth);
                Play.Run("wait 1");
                Put(2.5f, FloorY);
                GameModeController.I.SetArea(AreaMode.Surface);
                return Play.Run("wait 1\nscreen\nclick Close");
            }

            var first = Run(12.5f, iron, coal);
            Assert.Contains("text \"12 м\"\n  text \"12 м\"\n  text \"Новый рекорд!\"", first);
            // The inventory holds three iron by now, but the summary lists only the one added
            // during the run.
            Assert.Contains("text \"Железо\"\n  text \"x1\"", first);
            Assert.Contains("text \"Уголь\"", first);
            Assert.Contains("> button Close \"ПЕРЕМЕСТИТЬ НА СКЛАД\"", first);
            // A depth of 12.5 is shown and stored as 12 whole metres, and the record is kept under
            // this PlayerPrefs key.
            Assert.Equal(12, PlayerPrefs.GetInt("HeartOfTheForge.Mine.MaxDepth"));

            var second = Run(5f);
            Assert.Contains("text \"5 м\"\n  text \"12 м\"", second);
            Assert.DoesNotContain("Новый рекорд", second);
            Assert.Contains("Ничего не добыто", second);
            // With nothing collected, the close button gets a different label and the record stays
            // 12.
            Assert.Contains("> button Close \"ЗАКРЫТЬ\"", second);
            Assert.Equal(12, PlayerPrefs.GetInt("HeartOfTheForge.Mine.MaxDepth"));
        }

        [Fact]
        public void The_rescue_brings_the_player_back_without_the_inventory_and_is_refused_at_the_entrance()
        {
            var player = Level(ShaftX, FloorY);
            // On the surface no SOS button exists, and the click reports that it found nothing.
            Assert.Contains("[click] nothing named SOS Button", Play.Run("click SOS Button"));
            HUD.I.OpenMineRescueConfirmation();
            Assert.DoesNotContain("Rescue Confirm", Play.Run("wait 1\nscreen"));
            // Both the confirmation and the rescue itself are refused at the entrance.
            Assert.False(GameModeController.I.RescueFromMine(player.transform));

            Play.Run("hold s\nwait 50\nrelease s");
            Inventory.I.TryAdd(Data.Item("Железо"), 3);
            var screen = Play.Run("click SOS Button\nscreen\nclick Нет\nscreen");
            Assert.Contains("> button Rescue Cancel \"Нет\"", screen);
            Assert.Equal(AreaMode.Mine, GameModeController.I.Area.State);
            // Cancelling keeps the player in the mine with input free.
            Assert.False(PlayerInputController.I.IsInputBlocked);

            screen = Play.Run("click SOS Button\nclick Да\nwait 50\nscreen");
            Assert.Equal(AreaMode.Surface, GameModeController.I.Area.State);
            Assert.Equal(new Vector3(2.5f, FloorY, 0f), At);
            // The rescue moves the player to (2.5, FloorY), empties every stack and shows a fade.
            Assert.DoesNotContain(Inventory.I.Stacks, s => s.item != null && s.amount > 0);
            Assert.Contains("image UI Fade", screen);
            screen = Play.Run("wait 60\nscreen");
            Assert.DoesNotContain("image UI Fade", screen);
            Assert.Contains("text \"Бродач\"", screen);
            // After the fade a dialogue shows, while the run summary does not.
            Assert.DoesNotContain("ИТОГИ ВЫЛАЗКИ", screen);
        }

        [Fact]
        public void A_player_killed_by_the_slime_is_rescued_alive_and_walks_on_the_surface()
        {
            var player = Level(-8.5f, ChamberY);
            GameModeController.I.SetArea(AreaMode.Mine);
            Play.Run("wait 330");
            // 330 frames beside the slime kill the player.
            Assert.False(player.IsAlive);

            // Longbeard's five lines.
            Play.Run("click SOS Button\nclick Да\nwait 110\n" + string.Join("\n", Enumerable.Repeat(Play.Dismiss, 5)));
            Play.Run("hold d\nwait 30\nrelease d");
            Assert.True(player.IsAlive);
            Assert.True(At.x > 3f, At.ToString());
        }

        [Fact]
        public void Animations_follow_the_moves()
        {
            Level(-3.5f, FloorY);
            Play.Run("hold d\nwait 5");
            Assert.Equal("Forge_walk", Animation());
            Put(-1.5f, ChamberY);
            GameModeController.I.SetArea(AreaMode.Mine);
            Play.Run("wait 5");
            Assert.Equal("Mine_run", Animation());
            Play.Run("release d\npress space\nwait 10");
            Assert.Equal("Mine_jump_start", Animation());
            var heard = Play.Run("wait 40");
            Assert.Contains("[sound] Land", heard);
            // After landing, either the landing or the idle animation may be current.
            Assert.Contains(Animation(), new[] { "Mine_jump_landing", "Mine_idle_01" });
        }

        [Fact]
        public void Scripted_moves_end_at_the_point_and_the_climb_ends_where_the_ladder_does()
        {
            var player = Level(-3.5f, FloorY);
            PlayerInputController.I.SetBlockInput(true);
            var point = new GameObject("Point").transform;
            // Starts the scripted action toward the point and steps up to 200 frames until its
            // task completes, then returns the task.
            UniTask Go(System.Func<Transform, UniTask> action, float x, float y)
            {
                point.position = new Vector3(x, y, 0f);
                var task = action(point);
                for (int i = 0; i < 200 && !task.GetAwaiter().IsCompleted; i++) Play.Run("wait 1");
                return task;
            }

            Assert.True(Go(CharacterActions.I.MoveTo, -8.5f, 0f).GetAwaiter().IsCompleted);
            Play.Run("wait 10");
            Assert.InRange(At.x, -8.55f, -8.45f);

            Assert.True(Go(CharacterActions.I.ClimbTo, -8.5f, 2f).GetAwaiter().IsCompleted);
            Assert.InRange(At.y, 1.95f, 2.05f);
            // ClimbTo a point partway up stops there with the player still on the ladder.
            Assert.True(player.IsClimbing);
            Assert.True(Go(CharacterActions.I.ClimbTo, -8.5f, 10f).GetAwaiter().IsCompleted);
            Play.Run("wait 20");
            // A target above the ladder ends the climb at its top, 4.4, with the player off the
            // ladder.
            Assert.Equal(4.4f, At.y, 2);
            Assert.False(player.IsClimbing);
        }
    }
}
