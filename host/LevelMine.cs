// The LevelGame scene, player side: the player, the forge's floor and the mine as tilemaps, the cameras, the area
// switch, the player's HUD, the inventory, the fade, lamps, the barrel, a slime and a secret room.
using System.Collections.Generic;
using GamePlay;
using GamePlay.Interaction;
using Spine.Unity;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.Tilemaps;
using UnityEngine.UI;

namespace Host
{
    public static partial class Scenes
    {
        /// <summary>
        /// Builds the player's side. The forge builder then looks up the interactor, tilemaps,
        /// trigger, dial and player made here.
        /// </summary>
        internal static void BuildLevelMine() => LevelMine.Make();

        /// The player's side of the level. Cells are 1 unit; the forge's floor is row -1 (its top at y = 0), the loft
        /// is row 3 on the left, the shaft down to the mine is column 0, the mine's rows start at -8.
        internal static class LevelMine
        {
            /// <summary>
            /// These layer indices serve as GameObject.layer values and, through Mask, as mask
            /// bits. The forge side recovers InteractableLayer from the interactor's mask.
            /// </summary>
            public const int GroundLayer = 6, BuildingsLayer = 7, PlatformLayer = 8, PlayerLayer = 9,
                InteractableLayer = 10, EnemyLayer = 11;
            /// <summary>
            /// These are cell coordinates: the shaft's column, the loft ladder's column, the loft's
            /// row, the mine's top row, and the bedrock floor row.
            /// </summary>
            public const int ShaftX = 0, LoftLadderX = -9, LoftY = 3, MineTopY = -8, MineBottomY = -47;
            /// <summary>
            /// The player starts in column -4, 0.4 above the forge floor's top.
            /// </summary>
            public static readonly Vector3 PlayerStart = new Vector3(-3.5f, 0.4f, 0f);

            /// <summary>
            /// BuildWorld sets these tilemaps, and BuildMine, Ore and BuildPlayer read them, so
            /// BuildWorld must run first.
            /// </summary>
            private static Tilemap ground, buildings, platforms, resources, foreground, cracks;

            public static void Make()
            {
                // A rebuild starts fresh: the cached pickup templates and their holder belonged to
                // the previous scene's objects.
                pickups.Clear();
                prefabs = null;
                // The order of calls matters. BuildWorld fills the tilemap fields, and BuildCanvas
                // runs before BuildPlayer, which reads the HUD's "Interaction Prompt".
                BuildWorld();
                var mine = Build.Make("Mine Objects");
                var forge = Build.Make("Forge Objects");
                BuildCameras(out var brain, out var forgeCamera, out var mineCamera);
                var hud = BuildCanvas();
                var player = BuildPlayer(hud);
                BuildMine(mine.transform);
                MakeLamp("Forge Lamp", forge.transform, new Vector3(4.5f, 2.5f, 0f), 3f);

                // The rescue point stands on the forge floor right of the shaft and is handed to
                // the HUD's MineRescueUI.
                var rescuePoint = Build.Make("Rescue Point");
                rescuePoint.transform.position = new Vector3(2.5f, 0.4f, 0f);
                hud.Get("mineRescue").Set("rescuePoint", rescuePoint.transform);

                // The shaft's mouth: the player leaves it downwards into the mine, or sideways onto the forge's floor.
                var entrance = Build.Make("Mine Entrance");
                // The trigger is 0.9 × 2.5 around (0.5, -0.25), so it spans x 0.05 to 0.95 and y
                // -1.5 to 1.0. That covers the shaft's top cell and a unit above the floor.
                entrance.transform.position = new Vector3(ShaftX + 0.5f, -0.25f, 0f);
                Box(entrance, new Vector2(0.9f, 2.5f), trigger: true);
                // This is the AreaModeTrigger whose collider the forge side gives to the
                // lumberjack's cutscene.
                entrance.AddComponent<AreaModeTrigger>();
                entrance.AddComponent<TriggerCameraSwitcher>()
                    .Set("brain", brain).Set("upCamera", forgeCamera).Set("bottomCamera", mineCamera);

                // After the camera switcher, so its Start (which cuts to the mine camera) runs first.
                Build.Add<GameModeController>("Game Mode")
                    .Set("brain", brain).Set("surfaceCamera", forgeCamera).Set("mineCamera", mineCamera)
                    .Set("buildingPlayer", player.GetComponent<BuildingPlayer>())
                    .Set("mineObjects", new List<GameObject> { mine })
                    .Set("forgeObjects", new List<GameObject> { forge });
            }

            // ---------------------------------------------------------------- tiles and tilemaps

            private static void BuildWorld()
            {
                // All six tilemaps are children of one Grid, so they share its cells.
                var grid = Build.Add<Grid>("Grid");
                // Only Ground gets a composite collider. Platforms and Buildings get plain tilemap
                // colliders, and the last three tilemaps have no collider and stay on layer 0.
                ground = MakeTilemap("Ground", grid.transform, GroundLayer, true, true);
                platforms = MakeTilemap("Platforms", grid.transform, PlatformLayer, true, false);
                buildings = MakeTilemap("Buildings", grid.transform, BuildingsLayer, true, false);
                // Platforms and ladders are one-way: stood on from above, passed from below and the sides.
                platforms.gameObject.AddComponent<PlatformEffector2D>();
                buildings.gameObject.AddComponent<PlatformEffector2D>();
                resources = MakeTilemap("Resources", grid.transform, 0, false, false);
                foreground = MakeTilemap("Foreground Rock", grid.transform, 0, false, false);
                cracks = MakeTilemap("Cracks", grid.transform, 0, false, false);

                // Tile assets are created once per name. Dirt, stone and deep stone take 1, 2 and
                // 4 hits to break, and bedrock cannot be dug.
                var floor = Data.Get<GameTile>("Forge Floor", t => t.Set("_type", TileType.Grass));
                var bedrock = Data.Get<BlockTile>("Bedrock", t => t.Set("_isDiggable", false));
                var dirt = Ground("Dirt", TileType.Dirt, 1);
                var stone = Ground("Stone", TileType.Stone, 2);
                var deep = Ground("Deep Stone", TileType.DeepStone, 4);
                var plank = Data.Get<GameTile>("Loft Plank");
                var rock = Data.Get<GameTile>("Foreground Rock", t => t.Set("_type", TileType.Stone));
                var ladder = LadderTile();

                // The forge: floor, walls, the loft with its ladder, the shaft's ladder down to the mine's chamber.
                for (int x = -16; x <= 15; x++)
                {
                    // Floor row -1 runs from wall to wall, with a gap at the shaft's column that
                    // the plank below fills.
                    if (x != ShaftX) ground.SetTile(new Vector3Int(x, -1, 0), floor);
                }
                for (int y = 0; y <= 9; y++)
                {
                    // The side walls use the floor tile in rows 0 to 9, at columns -16 and 15.
                    ground.SetTile(new Vector3Int(-16, y, 0), floor);
                    ground.SetTile(new Vector3Int(15, y, 0), floor);
                }
                // A ladder's top cell holds a platform: the player stands on it and climbs through it.
                for (int x = -15; x <= LoftLadderX; x++) platforms.SetTile(new Vector3Int(x, LoftY, 0), plank);
                // The plank over the shaft's gap lets the player stand there and climb down
                // through it.
                platforms.SetTile(new Vector3Int(ShaftX, -1, 0), plank);
                // The loft ladder covers rows 0 to 3, so its top cell shares row 3 with the loft's
                // planks. The shaft ladder below runs from row -1 down to -10, the chamber's floor
                // row.
                for (int y = 0; y <= LoftY; y++) buildings.SetTile(new Vector3Int(LoftLadderX, y, 0), ladder);
                for (int y = -1; y >= -10; y--) buildings.SetTile(new Vector3Int(ShaftX, y, 0), ladder);

                // Under the forge: the protected dirt, then the mine, bordered with bedrock.
                for (int y = -2; y >= MineBottomY; y--)
                {
                    for (int x = -16; x <= 15; x++)
                    {
                        var cell = new Vector3Int(x, y, 0);
                        // Bedrock fills the two wall columns and row -47. Other cells are filled
                        // unless IsOpen: rows -2 to -20 get dirt, -21 to -33 stone, and lower rows
                        // deep stone, so (5, -25) is stone. In IsOpen, && binds before ||, so (3,
                        // -8) is open while (3, -9) and (2, -10) stay filled as the chamber's
                        // steps.
                        if (x == -16 || x == 15 || y == MineBottomY) ground.SetTile(cell, bedrock);
                        else if (!IsOpen(x, y)) ground.SetTile(cell, y >= -20 ? dirt : y >= -33 ? stone : deep);
                    }
                }

                // Iron and coal get twelve cells each, wood three and sandstone two. They go on
                // the resources tilemap, drawn over the ground cell at the same place.
                Ore("Железо", new Vector3Int(-4, -10, 0), new Vector3Int(-6, -14, 0), new Vector3Int(10, -11, 0),
                    new Vector3Int(-7, -15, 0), new Vector3Int(7, -16, 0), new Vector3Int(-10, -20, 0), new Vector3Int(12, -19, 0),
                    new Vector3Int(-12, -28, 0), new Vector3Int(6, -31, 0), new Vector3Int(-5, -34, 0), new Vector3Int(13, -37, 0), new Vector3Int(-9, -44, 0));
                Ore("Уголь", new Vector3Int(4, -10, 0), new Vector3Int(2, -13, 0), new Vector3Int(10, -12, 0),
                    new Vector3Int(-9, -16, 0), new Vector3Int(9, -15, 0), new Vector3Int(-3, -21, 0), new Vector3Int(11, -21, 0),
                    new Vector3Int(-1, -28, 0), new Vector3Int(-13, -31, 0), new Vector3Int(9, -34, 0), new Vector3Int(-6, -37, 0), new Vector3Int(3, -44, 0));
                Ore("Дерево", new Vector3Int(-2, -12, 0), new Vector3Int(6, -11, 0), new Vector3Int(-2, -16, 0));
                Ore("Песчаник", new Vector3Int(-2, -17, 0), new Vector3Int(5, -22, 0));
                // Two foreground rock tiles are laid over the dirt just under the chamber, at
                // columns 1 and 2, on the tilemap the miner reads as foreground rock.
                foreground.SetTile(new Vector3Int(1, -11, 0), rock);
                foreground.SetTile(new Vector3Int(2, -11, 0), rock);
            }

            // Empty cells: the shaft, the chamber at its foot (with two steps up to its ceiling on the right), the
            // slime's cave and the barrel's hollow.
            private static bool IsOpen(int x, int y) =>
                x == ShaftX && y >= MineTopY ||
                y >= -10 && y <= MineTopY && x >= -3 && x <= 3 && !(x == 2 && y == -10 || x == 3 && y <= -9) ||
                y == -10 && x >= -11 && x <= -8 ||
                y == -10 && x == 7;

            private static Tilemap MakeTilemap(string name, Transform grid, int layer, bool collider, bool composite)
            {
                // The layer is set before the colliders are added, so they collide as that layer.
                var go = Build.Make(name, grid);
                go.layer = layer;
                var map = go.AddComponent<Tilemap>();
                go.AddComponent<TilemapRenderer>();
                if (collider) go.AddComponent<TilemapCollider2D>();
                if (composite) go.AddComponent<CompositeCollider2D>();
                return map;
            }

            /// <summary>
            /// Ground is cached by name, so the type and hit count apply only when a tile is first
            /// created.
            /// </summary>
            private static BlockRuleTile Ground(string name, TileType type, int hits) =>
                Data.Get<BlockRuleTile>(name, t => t.Set("_type", type).Set("_hitsToBreak", hits));

            /// <summary>
            /// One ladder tile asset serves the shaft, the loft ladder and the portable ladder
            /// building.
            /// </summary>
            private static BuildingTile LadderTile() =>
                Data.Get<BuildingTile>("Ladder Tile", t => t.Set("_type", BuildingType.Ladder));

            private static void Ore(string item, params Vector3Int[] cells)
            {
                // Each item gets one ore tile, named after it, that drops that item's pickup
                // template, 1 per cell.
                var tile = Data.Get<BlockTile>(item + " Ore", t => t.Set("_pickupPrefab", Pickup(item)).Set("_resourceAmount", 1));
                foreach (var cell in cells) resources.SetTile(cell, tile);
            }

            // The item's drop, an active template under the inactive "Prefabs" holder, as a prefab asset would be.
            private static readonly Dictionary<string, ItemPickup> pickups = new Dictionary<string, ItemPickup>();

            private static ItemPickup Pickup(string title)
            {
                // The found != null check also catches a template destroyed with an earlier scene,
                // because Unity compares destroyed objects equal to null.
                if (pickups.TryGetValue(title, out var found) && found != null) return found;
                var go = Build.Make("Pickup " + title, Prefabs());
                go.layer = InteractableLayer;
                var body = go.AddComponent<Rigidbody2D>();
                // A pickup's box ignores the player, interactable and enemy layers: mask 512 |
                // 1024 | 2048 = 3584.
                Box(go, new Vector2(0.4f, 0.4f)).excludeLayers = Mask(PlayerLayer, InteractableLayer, EnemyLayer);
                // Each new template sets the item's icon, replacing any earlier one. The item is
                // then pointed back at its pickup.
                var item = Data.Item(title).Set("icon", Blank(title));
                var pickup = go.AddComponent<ItemPickup>().Set("item", item).Set("amount", 1).Set("body", body);
                item.Set("pickupPrefab", pickup);
                return pickups[title] = pickup;
            }

            private static Transform prefabs;

            private static Transform Prefabs()
            {
                // The holder is created lazily and inactive; Make resets it to null on every
                // build.
                if (prefabs != null) return prefabs;
                var go = Build.Make("Prefabs");
                go.SetActive(false);
                return prefabs = go.transform;
            }

            // ---------------------------------------------------------------- the mine's objects

            private static void BuildMine(Transform root)
            {
                // The mine lamp sits in the chamber with radius 1.5.
                MakeLamp("Mine Lamp", root, new Vector3(-2.5f, -9.5f, 0f), 1.5f);

                var slime = Build.Make("Slime", root);
                slime.layer = EnemyLayer;
                // The slime stands in the cave cells -11 to -8 of row -10. Its 0.5-tall box
                // centred at -9.75 rests its bottom on y -10.
                slime.transform.position = new Vector3(-9.5f, -9.75f, 0f);
                slime.AddComponent<Rigidbody2D>();
                // The slime has 3 health and is destroyed when it dies.
                slime.AddComponent<Health>().Set("maxHealth", 3).Set("destroyOnDeath", true);
                Box(slime, new Vector2(0.7f, 0.5f));
                slime.AddComponent<SlimeEnemy>().Set("moveSpeed", 1f);

                var barrel = Build.Make("Barrel", root);
                barrel.layer = InteractableLayer;
                // The barrel stands at the centre of cell (7, -10), the one-cell hollow.
                barrel.transform.position = new Vector3(7.5f, -9.5f, 0f);
                Box(barrel, new Vector2(0.8f, 0.8f), trigger: true);
                barrel.AddComponent<Barrel>();

                var hint = Build.Make("Building Hint", root);
                // The hint trigger covers the shaft's foot cell, (0, -10).
                hint.transform.position = new Vector3(ShaftX + 0.5f, -9.5f, 0f);
                Box(hint, new Vector2(1f, 1f), trigger: true);
                hint.AddComponent<BuildingHintTrigger>();

                // The secret room: a 3x3 pocket of dirt right of the barrel, opened by digging any cell next to it.
                var room = new List<Vector3Int>();
                var entrance = new List<Vector3Int>();
                // Scans the 5 × 5 square x 8–12, y -13 to -9. Its inner 3 × 3 cells are the room.
                // The 16-cell ring minus its 4 corners leaves 12 entrance cells; for example, (8,
                // -10) beside the barrel is an entrance, while (8, -9) is a skipped corner.
                for (int x = 8; x <= 12; x++)
                {
                    for (int y = -13; y <= -9; y++)
                    {
                        bool inside = x >= 9 && x <= 11 && y >= -12 && y <= -10;
                        bool corner = (x == 8 || x == 12) && (y == -13 || y == -9);
                        if (inside) room.Add(new Vector3Int(x, y, 0));
                        else if (!corner) entrance.Add(new Vector3Int(x, y, 0));
                    }
                }
                var secret = Build.Make("Secret Room", root);
                var content = Build.Make("Secret Room Light", secret.transform);
                // The light sits at the centre of the room's middle cell, (10, -11).
                content.transform.position = new Vector3(10.5f, -10.5f, 0f);
                Light(content, 2f, 0.8f);
                secret.AddComponent<SecretRoom>()
                    .Set("groundTilemap", ground).Set("resourceTilemap", resources).Set("roomContent", content)
                    .Set("entranceCells", entrance).Set("revealCells", room);
            }

            /// <summary>
            /// LightFlicker and Lamp share the one Light2D made here.
            /// </summary>
            private static Lamp MakeLamp(string name, Transform parent, Vector3 position, float radius)
            {
                var go = Build.Make(name, parent);
                go.transform.position = position;
                var light = Light(go, radius, 1f);
                go.AddComponent<LightFlicker>().Set("light2D", light);
                return go.AddComponent<Lamp>().Set("light2D", light);
            }

            // The portable lamp the player places in the mine: a prefab under the holder.
            private static GameObject LampPrefab()
            {
                // This runs only inside the lamp building's init in BuildPlayer, so the template
                // is made when that asset is first created.
                var lamp = MakeLamp("Lamp", Prefabs(), Vector3.zero, 2.5f);
                return lamp.gameObject;
            }

            private static Light2D Light(GameObject go, float outer, float inner)
            {
                var light = go.AddComponent<Light2D>();
                light.pointLightOuterRadius = outer;
                light.pointLightInnerRadius = inner;
                light.intensity = 1f;
                return light;
            }

            // ---------------------------------------------------------------- cameras

            private static void BuildCameras(out CinemachineBrain brain, out CinemachineCamera forgeCamera, out CinemachineCamera mineCamera)
            {
                // The main camera and the forge camera both stand at y 4, and the mine camera at y
                // -14. A z of -10 keeps them all in front of the tiles at z 0.
                var main = Build.Make("Main Camera");
                main.tag = "MainCamera";
                main.transform.position = new Vector3(0f, 4f, -10f);
                main.AddComponent<Camera>();
                brain = main.AddComponent<CinemachineBrain>();
                forgeCamera = Build.Add<CinemachineCamera>("Forge Camera");
                forgeCamera.transform.position = new Vector3(0f, 4f, -10f);
                mineCamera = Build.Add<CinemachineCamera>("Mine Camera");
                mineCamera.transform.position = new Vector3(0f, -14f, -10f);
            }

            // ---------------------------------------------------------------- the player

            private static GameObject BuildPlayer(HUD hud)
            {
                var go = Build.Make("Oakling");
                go.tag = "Player";
                go.layer = PlayerLayer;
                go.transform.position = PlayerStart;

                var body = go.AddComponent<Rigidbody2D>();
                // Gravity is tripled.
                body.gravityScale = 3f;
                var collider = Box(go, new Vector2(0.6f, 0.8f));
                // The body ignores the interactable layer, so pickups, which are solid boxes on
                // that layer, never push the player.
                collider.excludeLayers = Mask(InteractableLayer);

                var feet = Build.Make("Feet", go.transform);
                // The feet point at -0.4 is the bottom edge of the 0.8-tall collider.
                feet.transform.localPosition = new Vector3(0f, -0.4f, 0f);
                // The ground mask is 64 | 256 = 320, so the player counts as grounded on both
                // ground and platforms.
                var sensor = go.AddComponent<GroundSensor>().Set("checkPoint", feet.transform)
                    .Set("checkSize", new Vector2(0.5f, 0.1f)).Set("groundMask", Mask(GroundLayer, PlatformLayer));

                // The prompt is found by name in the HUD, so BuildCanvas must have created it
                // first.
                var prompt = hud.transform.Find("Interaction Prompt").GetComponent<TMP_Text>();
                // The interaction mask is 1 << 10 = 1024, the mask the forge side reads back to
                // find its layer.
                var interactor = go.AddComponent<PlayerInteractor>().Set("interactionRange", 1.5f)
                    .Set("interactMask", Mask(InteractableLayer)).Set("interactionPrompt", prompt);

                // The crack tiles are blank Tile assets, fetched once each by name.
                var miner = go.AddComponent<PlayerMiner>().Set("distanceMining", 0.8f)
                    .Set("_tilemap", ground).Set("_foregroundRockTilemap", foreground)
                    .Set("_tilemapResources", resources).Set("_cracksTilemap", cracks)
                    .Set("_crack25Tile", Data.Get<Tile>("Crack 25")).Set("_crack50Tile", Data.Get<Tile>("Crack 50"))
                    .Set("_crack75Tile", Data.Get<Tile>("Crack 75"));

                var lanternLight = Build.Make("Lantern Light", go.transform);
                var lantern = go.AddComponent<PlayerLantern>().Set("playerLight", Light(lanternLight, 3f, 1f));
                var combat = go.AddComponent<PlayerCombat>().Set("playerMiner", miner).Set("enemyMask", Mask(EnemyLayer));
                var health = go.AddComponent<Health>().Set("maxHealth", 5);
                var view = go.AddComponent<CharacterView>().Set("skeletonAnimation", Skeleton(go.transform));
                // Six particle systems are made as children, each wired to the view field with the
                // same name.
                foreach (var dust in new[] { "jumpStartDust", "landingDust", "walkDust", "runDust", "pickaxeGroundHitParticles", "tileDestroyedParticles" })
                {
                    view.Set(dust, Build.Add<ParticleSystem>(dust, go.transform));
                }

                // Walk, run and jump speeds are 2.5, 4 and 9.
                go.AddComponent<CharacterMain>()
                    .Set("walkSpeed", 2.5f).Set("runSpeed", 4f).Set("jumpSpeed", 9f)
                    .Set("body", body).Set("bodyCollider", collider).Set("buildingsTilemap", buildings)
                    .Set("platformMask", Mask(PlatformLayer))
                    .Set("groundSensor", sensor).Set("playerInteractor", interactor).Set("playerMiner", miner)
                    .Set("playerLantern", lantern).Set("playerCombat", combat).Set("health", health)
                    .Set("characterView", view);

                // Placed buildings go under a root at the scene's top level, not under the player.
                var placed = Build.Make("Placed Buildings");
                var building = go.AddComponent<BuildingPlayer>().Set("groundTilemap", ground)
                    .Set("buildingsTilemap", buildings).Set("buildingsRoot", placed.transform);
                // The input controller reads CharacterMain back with GetComponent, so it must be
                // added after CharacterMain.
                go.AddComponent<PlayerInputController>().Set("_character", go.GetComponent<CharacterMain>())
                    .Set("_buildingPlayer", building);
                go.AddComponent<CharacterActions>();

                // The portable buildings, named as the dialogue names them.
                Data.Get<Building>("Лестница", b => b.Set("buildingName", "Лестница").Set("icon", Blank("Лестница"))
                    .Set("moneyCost", 5).Set("requiresFloor", false).Set("tiles", new List<TileBase> { LadderTile() }));
                // The lamp costs 10 and places LampPrefab. The ladder above costs 5, needs no
                // floor and places the ladder tile. Both inits run only on first creation, and the
                // forge side reads these assets later.
                Data.Get<Building>("Фонарь", b => b.Set("buildingName", "Фонарь").Set("icon", Blank("Фонарь"))
                    .Set("moneyCost", 10).Set("prefab", LampPrefab()));
                return go;
            }

            private static SkeletonAnimation Skeleton(Transform player)
            {
                // Adds 24 animations: seven for each area, plus run, two looks, talk and climb,
                // three bites and two misses.
                var asset = Data.Get<SkeletonDataAsset>("Oakling Skeleton", a =>
                {
                    var data = a.SkeletonData;
                    foreach (var area in new[] { "Forge_", "Mine_" })
                    {
                        foreach (var idle in new[] { "idle_01", "idle_02", "idle_03" }) data.AddAnimation(area + idle, 2f);
                        // The walk lasts 0.8 and raises a Footstep event at 0.2 and at 0.6.
                        data.AddAnimation(area + "walk", 0.8f, (0.2f, "Footstep"), (0.6f, "Footstep"));
                        data.AddAnimation(area + "jump_start", 0.3f);
                        data.AddAnimation(area + "jump_fall", 0.3f);
                        data.AddAnimation(area + "jump_landing", 0.25f, (0.02f, "Land"));
                    }
                    data.AddAnimation("Mine_run", 0.5f, (0.1f, "Footstep"), (0.35f, "Footstep"));
                    data.AddAnimation("Mine_look_up", 1f);
                    data.AddAnimation("Mine_look_down", 1f);
                    data.AddAnimation("Forge_talk", 1f);
                    data.AddAnimation("Climb_ladder", 0.6f, (0.15f, "ClimbStep"), (0.45f, "ClimbStep"));
                    foreach (var bit in new[] { "Mine_bit_side", "Mine_bit_up", "Mine_bit_down" })
                    {
                        data.AddAnimation(bit, 0.5f, (0.25f, "PickaxeHit"));
                    }
                    data.AddAnimation("Mine_bit_side_miss", 0.5f, (0.25f, "PickaxeMiss"));
                    // Only the side and up bites have miss versions.
                    data.AddAnimation("Mine_bit_up_miss", 0.5f, (0.25f, "PickaxeMiss"));
                });
                return Build.Add<SkeletonAnimation>("Skeleton", player).Set("skeletonDataAsset", asset);
            }

            // ---------------------------------------------------------------- HUD, inventory, fade

            private static HUD BuildCanvas()
            {
                var canvas = Build.Canvas("Canvas").gameObject;
                var hud = UI("HUD", canvas.transform).AddComponent<HUD>();
                var h = hud.transform;

                var stocksObject = UI("Stocks", h);
                var stocksPanel = UI("Stocks Panel", stocksObject.transform);
                var expanded = UI("Expanded", stocksPanel.transform);
                // The stock HUD's money, storage and portable entries are images inside the
                // expanded content.
                var stocks = stocksObject.AddComponent<StockHud>().Set("root", stocksPanel).Set("expandedContent", expanded)
                    .Set("notificationMark", Img("Notification", stocksPanel.transform).gameObject)
                    .Set("money", Img("Money", expanded.transform).transform)
                    .Set("storage", Img("Storage", expanded.transform).transform)
                    .Set("portable", Img("Portable", expanded.transform).transform);

                var playerBuilding = UI("Player Building", h);
                var lantern = UI("Lantern", h);
                var depth = UI("Depth", h);
                hud.Set("playerBuilding", playerBuilding)
                    .Set("playerBuildingImage", Img("Player Building Icon", playerBuilding.transform))
                    .Set("playerBuildingCount", Text("Player Building Count", playerBuilding.transform, "0"))
                    .Set("lantern", lantern)
                    .Set("lanternFill", Filled(Img("Lantern Fill", lantern.transform)))
                    .Set("lanternTime", Text("Lantern Time", lantern.transform, ""))
                    .Set("depth", depth)
                    .Set("depthValue", Text("Depth Value", depth.transform, "0 м"))
                    .Set("stocks", stocks)
                    .Set("mineRunSummary", MineRunSummary(h))
                    .Set("mineRescue", MineRescue(h));
                // BuildPlayer finds this prompt by this exact name.
                Text("Interaction Prompt", h, "").gameObject.AddComponent<InputPromptText>();
                DayNightDial(h);

                BuildInventory(canvas.transform);

                // The fade has a canvas of its own, drawn over the HUD canvas and the windows the forge puts on it.
                var fade = Img("UI Fade", Build.Canvas("Fade Canvas").transform);
                // The fade starts fully opaque black.
                fade.color = new Color(0f, 0f, 0f, 1f);
                // Turning off raycasts keeps the full-screen image from blocking clicks on the UI
                // beneath it.
                fade.raycastTarget = false;
                fade.gameObject.AddComponent<UIFade>().Set("image", fade);
                return hud;
            }

            private static MineRunSummaryWindow MineRunSummary(Transform parent)
            {
                var summary = UI("Mine Run Summary", parent);
                var window = UI("Mine Run Summary Window", summary.transform);
                var w = window.transform;
                Text("Title", w, "ИТОГИ ВЫЛАЗКИ");
                var runDepth = Text("Run Depth", w, "0 м");
                var maxDepth = Text("Max Depth", w, "0 м");
                var record = Text("New Record", w, "Новый рекорд!").gameObject;
                var list = UI("Resources", w);
                // The resource row template is a UIScope with an icon, a name and a count node.
                var row = UI("Resource Row", list.transform).AddComponent<UIScope>();
                Node(Img("Icon", row.transform));
                Node(Text("Name", row.transform, ""));
                Node(Text("Count", row.transform, ""));
                var empty = Text("Empty", w, "Ничего не добыто").gameObject;
                var close = Btn("Close", w, "ЗАКРЫТЬ");
                var secondary = Btn("Secondary Close", w, "ОК");
                Build.Row(close, secondary);
                return summary.AddComponent<MineRunSummaryWindow>().Set("window", window)
                    .Set("runDepthValue", runDepth).Set("maxDepthValue", maxDepth).Set("newRecordBadge", record)
                    .Set("resourcesRoot", list.transform).Set("resourceTemplate", row).Set("emptyState", empty)
                    .Set("closeButton", close).Set("secondaryCloseButton", secondary)
                    .Set("textCloseButton", close.GetComponentInChildren<TMP_Text>(true));
            }

            private static MineRescueUI MineRescue(Transform parent)
            {
                var rescue = UI("Mine Rescue", parent);
                var sos = UI("SOS", rescue.transform);
                var sosButton = Btn("SOS Button", sos.transform, "SOS");
                var confirmation = UI("Rescue Confirmation", rescue.transform);
                Text("Rescue Question", confirmation.transform, "Позвать Бродача? Всё из инвентаря пропадёт.");
                var yes = Btn("Rescue Confirm", confirmation.transform, "Да");
                var no = Btn("Rescue Cancel", confirmation.transform, "Нет");
                Build.Row(yes, no);
                return rescue.AddComponent<MineRescueUI>().Set("sosButtonRoot", sos).Set("sosButton", sosButton)
                    .Set("confirmationWindow", confirmation).Set("confirmButton", yes).Set("cancelButton", no);
            }

            // The dial's clock (timeSource) is the forge's DayNightController, set by the forge's builder.
            private static void DayNightDial(Transform parent)
            {
                var dial = UI("Day Night Dial", parent);
                var d = dial.transform;
                UI("Dial Face", d).AddComponent<DayNightDialGraphic>();
                var sun = Img("Sun", d);
                var moon = Img("Moon", d);
                dial.AddComponent<DayNightDial>()
                    .Set("dayLabel", Text("Day", d, "")).Set("timeLabel", Text("Time", d, ""))
                    .Set("timeHand", (RectTransform)UI("Hand", d).transform)
                    .Set("sunMarker", (RectTransform)sun.transform).Set("moonMarker", (RectTransform)moon.transform)
                    .Set("sunCanvasGroup", sun.gameObject.AddComponent<CanvasGroup>())
                    .Set("moonCanvasGroup", moon.gameObject.AddComponent<CanvasGroup>());
            }

            private static void BuildInventory(Transform canvas)
            {
                var inventory = UI("Inventory", canvas);
                var window = UI("Inventory Window", inventory.transform);
                var slots = UI("Slots", window.transform);
                var slot = Img("Slot", slots.transform).gameObject;
                slot.AddComponent<UIScope>();
                Node(Img("Icon", slot.transform));
                Node(Text("Amount", slot.transform, ""));
                window.SetActive(false);
                // The inventory holds 7 slots. Each slot is cloned from an Image carrying a
                // UIScope with icon and amount nodes, and the window starts hidden.
                inventory.AddComponent<Inventory>().Set("capacity", 7).Set("inventoryWindow", window)
                    .Set("slotsRoot", slots.transform).Set("slotTemplate", slot);
            }

            // ---------------------------------------------------------------- small helpers

            private static GameObject UI(string name, Transform parent) => Build.Panel(name, parent);

            private static Image Img(string name, Transform parent) => Build.Image(name, parent, name);

            private static TMP_Text Text(string name, Transform parent, string text) => Build.Text(name, parent, text);

            private static Button Btn(string name, Transform parent, string label) => Build.Selectable<Button>(name, parent, label);

            private static Image Filled(Image image)
            {
                image.type = Image.Type.Filled;
                return image;
            }

            private static void Node(Component c) => c.gameObject.AddComponent<UINode>();

            private static BoxCollider2D Box(GameObject go, Vector2 size, bool trigger = false)
            {
                var box = go.AddComponent<BoxCollider2D>();
                box.size = size;
                box.isTrigger = trigger;
                return box;
            }

            private static LayerMask Mask(params int[] layers)
            {
                // Each layer sets its own bit. For example, Mask(GroundLayer, PlatformLayer) gives
                // 64 | 256 = 320.
                int mask = 0;
                foreach (int layer in layers) mask |= 1 << layer;
                return mask;
            }

            private static Sprite Blank(string name) => Sprite.Placeholder(name);
        }
    }
}
