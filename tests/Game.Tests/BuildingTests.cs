using System.Collections.Generic;
using Core.Infrastructure.Foundation;
using GamePlay;
using Host;
using UnityEngine;
using UnityEngine.Tilemaps;
using Xunit;

namespace Game.Tests
{
    public class BuildingTests
    {
        // The Debug start: its items (one each), 100 money, the workbench and grindstone, every tab unlocked.
        private static void StartDebug()
        {
            Play.Debug();
            Play.Run("wait 125");
        }

        // The player stands in the mine's chamber, left of the shaft (off the building hint).
        private static void IntoMine(float x = -1.5f)
        {
            CharacterMain.I.transform.position = new Vector3(x, -9.6f, 0f);
            GameModeController.I.SetArea(AreaMode.Mine);
            Play.Run("wait 3");
        }

        private static Building Get(string name) => Data.Get<Building>(name);

        private static int Amount(string item) => Core.Foundation.SingletonMono<Storage>.I.GetAmount(Data.Item(item));

        [Fact]
        public void Menu_moves_through_items_and_tabs_with_prices_and_the_stocks_summary()
        {
            StartDebug();
            var screen = Play.Run("press tab\npress downArrow\nscreen");
            Assert.Contains("  text \"Точильный круг\"\n  image PreviewIcon Точильный круг\n  text \"50\"\n  image Icon Песчаник\n  text \"1\"\n" +
                            "  button PreviewButton \"СОЗДАТЬ\"\n  text \"100\"\n", screen);
            Assert.Contains("  text \"Песчаник\"\n  text \"x1\"\n", screen);
            Assert.Contains("text \"Нет построек\"", screen);

            screen = Play.Run("press rightArrow\npress e\npress e\nscreen");
            Assert.Contains("button MineTab \"Шахта\" (disabled)", screen);
            Assert.Contains("  text \"Лестница\"\n  text \"x2\"\n", screen);
            Assert.Contains("  button PreviewButton \"КУПИТЬ\"\n  text \"90\"\n", screen);

            screen = Play.Run("press rightArrow\npress upArrow\npress upArrow\nscreen");
            Assert.Contains("  text \"Кирка\"\n  image PreviewIcon PickaxeUpgrade\n  text \"Уровень 1/4 / Сила удара: 1 → 2\"\n" +
                            "  text \"35\"\n  image Icon Железо\n  text \"3\" (red)\n  button PreviewButton \"УЛУЧШИТЬ\" (disabled)\n", screen);
            Assert.Contains("  text \"Верстак\"\n  image PreviewIcon Верстак", Play.Run("press rightArrow\nscreen"));
            Assert.DoesNotContain("PreviewButton", Play.Run("press tab\nscreen"));
        }

        [Fact]
        public void Tabs_stay_locked_until_the_story_unlocks_them()
        {
            Play.Start("LevelGame");
            var screen = Play.Run("wait 10\npress tab\npress rightArrow\nscreen");
            Assert.Contains("  button SurfaceTab \"Кузня\" (disabled)\n  button MineTab \"Шахта\" (disabled)\n  button UpgradesTab \"Улучшения\" (disabled)\n" +
                            "  button PreviewButton \"\" (disabled)\n  text \"0\"\n  text \"Склад пуст\"\n", screen);

            // A second into the story the mine's tab opens; with no money the ladder's price is red and buying is refused.
            screen = Play.Run("wait 55\npress rightArrow\npress e\nscreen");
            Assert.Contains("  text \"5\" (red)\n  button PreviewButton \"КУПИТЬ\" (disabled)\n", screen);
            Assert.Contains("button SurfaceTab \"Кузня\" (disabled)", screen);
            Assert.Empty(BuildingPlayer.I.Buildings);

            Singleton<BuildingMenu>.I.UnlockUpgrades();
            Assert.Contains("  text \"Свет\"\n  image PreviewIcon LanternUpgrade\n  text \"Фонарь ещё не получен\"\n  button PreviewButton \"НЕДОСТУПНО\" (disabled)",
                Play.Run("press rightArrow\nscreen"));
        }

        [Fact]
        public void Buying_the_grindstone_places_it_and_it_sharpens()
        {
            StartDebug();
            Play.Run("press tab\npress downArrow\npress e\nwait 2");
            Assert.True(BuildingSystem.I.IsPlacementMode);
            var screen = Play.Run("press e\nwait 2\nscreen");
            Assert.False(BuildingSystem.I.IsPlacementMode);
            Assert.Equal(new Vector3(-3.5f, 0.5f, 0f), BuildingSystem.I.GetPlacedBuildingInstance(Get("Точильный круг")).transform.position);
            Assert.Contains("[e] Использовать точильный круг", screen);
            Assert.Contains("money 50", screen);
            Assert.Equal(0, Amount("Песчаник"));
            Assert.Contains("  text \"50\"\n  image Icon Песчаник\n  text \"1\" (red)\n  button PreviewButton \"СОЗДАТЬ\" (disabled)\n",
                Play.Run("press tab\npress downArrow\nscreen\npress tab"));

            screen = Play.Run("press e\nwait 2\nscreen");
            Assert.Contains("text \"ТОЧИЛЬНЫЙ КРУГ\"", screen);
            Assert.Contains("  text \"Железный топор\"\n  text \"1/1\"\n", screen);
        }

        [Fact]
        public void Placement_is_refused_where_the_building_cannot_stand()
        {
            StartDebug();
            // The player's cell is -4. In the air, over the shaft (0) and on the bellows (5): refused, nothing spent.
            Play.Run("press tab\npress downArrow\npress e\nwait 2\npress upArrow\npress e\npress downArrow\n" +
                     "press rightArrow\npress rightArrow\npress rightArrow\npress rightArrow\npress e");
            Play.Run("press rightArrow\npress rightArrow\npress rightArrow\npress rightArrow\npress rightArrow\npress e");
            Assert.True(BuildingSystem.I.IsPlacementMode);
            Assert.Equal(100, ForgeManager.I.Money);

            // Cancel goes back to the menu; the two cells wide workbench stands on -5 and -4.
            Assert.Contains("> button Button\n  image Icon Верстак", Play.Run("press escape\nwait 2\nscreen"));
            Play.Run("press e\nwait 2\npress e\nwait 2");
            Assert.Equal(80, ForgeManager.I.Money);

            // The grindstone can stand neither on it nor left of it on -5, but on -6.
            Play.Run("press tab\npress downArrow\npress e\nwait 2\npress e\npress leftArrow\npress e");
            Assert.True(BuildingSystem.I.IsPlacementMode);
            Play.Run("press leftArrow\npress e\nwait 2");
            Assert.False(BuildingSystem.I.IsPlacementMode);
            Assert.Equal(-5.5f, BuildingSystem.I.GetPlacedBuildingInstance(Get("Точильный круг")).transform.position.x);
            Assert.Equal(30, ForgeManager.I.Money);
        }

        [Fact]
        public void Tile_buildings_fill_their_cells_by_rows_need_floor_under_the_bottom_row_and_are_removed_whole()
        {
            Play.Start("LevelGame");
            Play.Run("wait 2");
            Tile a = ScriptableObject.CreateInstance<Tile>(), b = ScriptableObject.CreateInstance<Tile>();
            var shelf = ScriptableObject.CreateInstance<Building>().Set("size", new Vector2Int(2, 2))
                .Set("tiles", new List<TileBase> { a, b, null, a });
            var map = GameObject.Find("Grid").transform.Find("Buildings").GetComponent<Tilemap>();
            var system = BuildingSystem.I;

            Assert.False(system.TryBuild(new Vector3(1.5f, 0.5f), shelf));
            Assert.True(system.TryBuild(new Vector3(-3.5f, 0.5f), shelf));
            Assert.Equal(new TileBase[] { a, b, null, a },
                new[] { map.GetTile(new Vector3Int(-5, 0, 0)), map.GetTile(new Vector3Int(-4, 0, 0)), map.GetTile(new Vector3Int(-5, 1, 0)), map.GetTile(new Vector3Int(-4, 1, 0)) });
            Assert.False(system.TryBuild(new Vector3(-2.5f, 0.5f), shelf));
            Assert.True(system.TryBuild(new Vector3(-1.5f, 0.5f), shelf));

            Assert.True(system.TryRemove(new Vector3(-3.5f, 1.5f)));
            Assert.Null(map.GetTile(new Vector3Int(-5, 0, 0)));
            Assert.False(system.TryRemove(new Vector3(-4.5f, 0.5f)));
            Assert.True(system.TryBuild(new Vector3(-3.5f, 0.5f), shelf));
        }

        [Fact]
        public void Ladders_and_lamps_bought_for_the_mine_are_built_chosen_and_removed()
        {
            StartDebug();
            Play.Run("press tab\npress rightArrow\npress e\npress e\npress downArrow\npress e\npress tab");
            IntoMine();
            var screen = Play.Run("press q\nwait 2\nscreen");
            Assert.Contains("  image Player Building Icon Лестница\n  text \"1\"\n", screen);
            Assert.DoesNotContain("PreviewButton", screen);
            Assert.Contains("[sound] BuildingPlace", screen);

            // The ladder is climbed.
            Play.Run("hold w\nwait 20\nrelease w");
            Assert.True(CharacterMain.I.transform.position.y > -9f);
            Play.Run("wait 40");

            screen = Play.Run("press tab\nscreen");
            Assert.Contains("  image Player Building Icon Фонарь\n  text \"1\"\n", screen);
            Play.Run("hold d\nwait 18\nrelease d\nwait 10\npress q\nwait 2");
            Assert.True(Lamp.CheckIllumination(new Vector2(0.5f, -7.5f)));
            Assert.Contains("  image Player Building Icon Лестница\n  text \"1\"\n", Play.Run("screen"));

            screen = Play.Run("press x\nwait 2\nscreen");
            Assert.Contains("[sound] BuildingRemove", screen);
            Assert.False(Lamp.CheckIllumination(new Vector2(0.5f, -7.5f)));
            Assert.Contains("  image Player Building Icon Фонарь\n  text \"1\"\n", Play.Run("press tab\nscreen"));
        }

        [Fact]
        public void Mine_buildings_stand_only_where_they_may_and_removal_gives_them_back()
        {
            StartDebug();
            var player = BuildingPlayer.I;
            Building ladder = Get("Лестница"), lamp = Get("Фонарь");
            player.AddBuilding(lamp);
            player.AddBuilding(ladder, 2);
            player.AddBuilding(lamp);
            Assert.Equal(new[] { lamp, lamp, ladder, ladder }, player.Buildings);
            Assert.False(player.TryBuild());

            IntoMine();
            player.transform.position = new Vector3(-1.5f, -12.5f, 0f);
            Assert.False(player.TryBuild());
            player.transform.position = new Vector3(-1.5f, -8.5f, 0f);
            Assert.False(player.TryBuild());
            player.NextPlayerBuilding();
            Assert.True(player.TryBuild());
            Assert.False(player.TryBuild());
            player.transform.position = new Vector3(0.5f, -9.5f, 0f);
            Assert.False(player.TryBuild());
            Assert.False(player.TryRemove());

            // With the ladders used up the lamp is chosen; with nothing left the HUD hides; removal gives back.
            player.transform.position = new Vector3(-2.5f, -9.5f, 0f);
            Assert.True(player.TryBuild());
            player.transform.position = new Vector3(-0.5f, -9.5f, 0f);
            Assert.True(player.TryBuild());
            player.transform.position = new Vector3(1.5f, -9.5f, 0f);
            Assert.True(player.TryBuild());
            Assert.Empty(player.Buildings);
            Assert.DoesNotContain("Player Building", Play.Run("screen"));
            player.transform.position = new Vector3(-1.5f, -8.5f, 0f);
            Assert.True(player.TryRemove());
            Assert.False(player.TryRemove());
            Assert.Equal(new[] { ladder }, player.Buildings);
            Assert.Contains("  image Player Building Icon Лестница\n  text \"1\"\n", Play.Run("screen"));

            // A building two cells wide needs both free, takes both and is removed whole.
            Tile left = ScriptableObject.CreateInstance<Tile>(), right = ScriptableObject.CreateInstance<Tile>();
            var bench = ScriptableObject.CreateInstance<Building>().Set("size", new Vector2Int(2, 1))
                .Set("requiresFloor", false).Set("tiles", new List<TileBase> { left, right });
            var map = GameObject.Find("Grid").transform.Find("Buildings").GetComponent<Tilemap>();
            player.AddBuilding(bench);
            player.NextPlayerBuilding();
            player.transform.position = new Vector3(-1.5f, -9.5f, 0f);
            Assert.False(player.TryBuild());
            player.transform.position = new Vector3(-1.5f, -8.5f, 0f);
            Assert.True(player.TryBuild());
            Assert.Equal(new TileBase[] { left, right }, new[] { map.GetTile(new Vector3Int(-2, -9, 0)), map.GetTile(new Vector3Int(-1, -9, 0)) });
            Assert.True(player.TryRemove());
            Assert.Null(map.GetTile(new Vector3Int(-1, -9, 0)));
        }

        [Fact]
        public void Inventory_upgrade_is_bought_in_the_menu()
        {
            StartDebug();
            var screen = Play.Run("press tab\npress leftArrow\npress upArrow\nscreen");
            Assert.Contains("  text \"Уровень 1/3 / Вместимость: 7 → 8\"\n  text \"40\"\n  button PreviewButton \"УЛУЧШИТЬ\"\n", screen);
            screen = Play.Run("press e\nwait 2\nscreen");
            Assert.Contains("  text \"Уровень 2/3 / Вместимость: 8 → 9\"\n  text \"100\" (red)\n  button PreviewButton \"УЛУЧШИТЬ\" (disabled)\n", screen);
            Assert.Contains("[sound] Buy", screen);
            Assert.Equal(8, Inventory.I.Capacity);
            Assert.Equal(60, ForgeManager.I.Money);
        }

        [Fact]
        public void Upgrades_take_money_and_items_up_to_the_maximum_and_the_lantern_only_once_found()
        {
            StartDebug();
            var storage = Core.Foundation.SingletonMono<Storage>.I;
            storage.TryAdd(Data.Item("Железо"), 29);
            storage.TryAdd(Data.Item("Уголь"), 29);
            ForgeManager.I.Money = 1000;
            var screen = Play.Run("press tab\npress leftArrow\npress e\nscreen");
            Assert.Contains("button PreviewButton \"НЕДОСТУПНО\" (disabled)", screen);
            Assert.Equal(1000, ForgeManager.I.Money);

            CharacterActions.I.GiveLantern();
            screen = Play.Run("press downArrow\npress upArrow\nscreen");
            Assert.Contains("  text \"Уровень 1/3 / Время работы: 30 → 60 сек.\"\n  text \"30\"\n  image Icon Уголь\n  text \"4\"\n", screen);
            screen = Play.Run("press e\npress e\npress e\nscreen");
            Assert.Contains("  text \"Уровень 3/3 / Время работы: 90 сек. / Улучшено полностью\"\n  button PreviewButton \"МАКСИМУМ\" (disabled)\n", screen);

            screen = Play.Run("press downArrow\npress e\npress e\npress e\npress e\nscreen");
            Assert.Contains("  text \"Уровень 4/4 / Сила удара: 4 / Улучшено полностью\"\n  button PreviewButton \"МАКСИМУМ\" (disabled)\n", screen);
            Assert.Equal(1000 - 30 - 90 - 35 - 90 - 180, ForgeManager.I.Money);
            Assert.Equal(30 - 2 - 3 - 8 - 12, Amount("Железо"));
            Assert.Equal(30 - 4 - 10 - 4 - 8, Amount("Уголь"));
            Assert.Equal(4, CharacterMain.I.GetComponent<PlayerMiner>().PickaxeLevel);
        }
    }
}
