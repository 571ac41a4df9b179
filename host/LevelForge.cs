// The level's forge side, as the LevelGame scene file would hold it: storage, money, dialogue, the day and night,
// Longbeard, the order counter with its customers and orders, the crafting stations and their windows, building,
// and the story's cutscenes with the data assets they name.
using System.Collections.Generic;
using Febucci.TextAnimatorForUnity;
using GamePlay;
using GamePlay.Interaction;
using Spine.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.Tilemaps;
using UnityEngine.UI;

namespace Host
{
    public static partial class Scenes
    {
        /// Starts the level with Orchestrator's Debug start (its items, money and buildings) instead of the story.
        public static bool DebugStart;

        /// <summary>
        /// Builds the forge side into a scene the mine side has already filled. Make finds the
        /// player's interactor, the "Ground" and "Buildings" tilemaps, the shaft's AreaModeTrigger,
        /// the HUD's DayNightDial and CharacterMain by type or by name, and it reads the ladder and
        /// lamp Building assets that the mine side's BuildPlayer made.
        /// </summary>
        internal static void BuildLevelForge() => LevelForge.Make();

        /// <summary>
        /// Everything here is static. The one piece of shared state is interactableLayer, which
        /// Make sets before any Station or Trigger call places an object on that layer.
        /// </summary>
        internal static class LevelForge
        {
            // The forge's places in world units, on the mine side's tilemaps: the floor's top at y = 0, the loft's at y = 4
            // on the left with its ladder at column -9, the shaft at column 0, walls at columns -16 and 15.
            private const float Floor = 0.5f;
            /// <summary>
            /// Each position constant is a cell centre or a height half a unit above a surface. For
            /// example, 4.5 stands on the loft's top at y = 4 in the same way that Floor stands on
            /// y = 0.
            /// </summary>
            private const float Loft = 4.5f;
            /// <summary>
            /// 14.5 is the centre of column 14, the last open column before the right wall at
            /// column 15.
            /// </summary>
            private const float DoorX = 14.5f;
            /// <summary>
            /// -14.5 is the centre of column -15, so the counter stands right against the left
            /// wall.
            /// </summary>
            private const float CounterX = -14.5f;
            /// <summary>
            /// -8.5 is the centre of the loft ladder's column -9, so the ladder points line up with
            /// the tiles.
            /// </summary>
            private const float LadderX = -8.5f;
            private const float LongbeardX = -13f;
            /// <summary>
            /// The oven and the anvil stand at the centres of columns 6 and 9. The bellows are
            /// placed 1.5 units left of the oven, at x 5.0.
            /// </summary>
            private const float OvenX = 6.5f;
            private const float AnvilX = 9.5f;

            /// <summary>
            /// This holds a layer index, not a mask. Make sets it from the interactor's mask, and
            /// Trigger gives it to the counter and to every station.
            /// </summary>
            private static int interactableLayer;

            public static void Make()
            {
                // Stations and the counter sit on the layer the player's interactor looks at.
                int mask = (LayerMask)Object.FindFirstObjectByType<PlayerInteractor>(FindObjectsInactive.Include).Get("interactMask");
                // TrailingZeroCount turns the one-bit mask into its layer index. The mine side
                // builds the mask as 1 << 10 = 1024, which has 10 trailing zeros, so the layer is
                // 10. If the mask had several bits set, the lowest layer would be taken.
                interactableLayer = System.Numerics.BitOperations.TrailingZeroCount(mask);
                var root = Build.Make("Forge").transform;
                // This holder is made inactive at once, so the templates built into it stay
                // inactive: the workbench and grindstone prefabs and the regular customers.
                var templates = Build.Make("Prefabs", root);
                templates.SetActive(false);
                var canvas = Object.FindFirstObjectByType<Canvas>(FindObjectsInactive.Include);
                // The windows go on the first Canvas found in the scene. A "ForgeCanvas" is made
                // only when the scene has no canvas at all.
                var ui = canvas != null ? canvas.transform : Build.Canvas("ForgeCanvas").transform;

                // Data: items, recipes, orders and buildings, named as the dialogue names them.
                Item iron = Item("Железо"), coal = Item("Уголь"), wood = Item("Дерево"), sandstone = Item("Песчаник");
                Item molten = Item("Расплавленное железо"), axeHead = Item("Головка топора"), axe = Item("Железный топор");
                Item horseshoe = Item("Подкова"), nails = Item("Гвозди"), sharpAxe = Item("Заточенный топор");
                Item sword = Item("Меч"), sharpSword = Item("Острый меч");
                // Each recipe is one station step from ingredients to a result. For example,
                // smelting on the Oven turns 1 iron and 1 coal into molten iron. Assets are cached
                // by type and name, so a recipe, an order, a blueprint and an item can share one
                // title without clashing.
                CraftRecipe smelting = Recipe("Расплавленное железо", CraftStation.Oven, molten, (iron, 1), (coal, 1));
                CraftRecipe axeHeadRecipe = Recipe("Головка топора", CraftStation.Anvil, axeHead, (molten, 1));
                CraftRecipe axeRecipe = Recipe("Железный топор", CraftStation.Workbench, axe, (axeHead, 1), (wood, 1));
                CraftRecipe horseshoeRecipe = Recipe("Подкова", CraftStation.Anvil, horseshoe, (molten, 1));
                CraftRecipe nailsRecipe = Recipe("Гвозди", CraftStation.Anvil, nails, (molten, 1));
                CraftRecipe sharpeningRecipe = Recipe("Заточенный топор", CraftStation.Grindstone, sharpAxe, (axe, 1));
                CraftRecipe swordRecipe = Recipe("Меч", CraftStation.Anvil, sword, (molten, 1));
                CraftRecipe swordSharpening = Recipe("Острый меч", CraftStation.Grindstone, sharpSword, (sword, 1));
                // The order arguments are title, result, amount, money reward and the recipe
                // chain. For example, the lumberjack's order is 1 axe for 40, made by smelting,
                // then the axe head on the anvil, then the axe on the workbench. The horseshoe and
                // nails orders each ask for 2, for 25 and 20.
                CraftOrder lumberjackOrder = Order("Железный топор", axe, 1, 40, smelting, axeHeadRecipe, axeRecipe);
                CraftOrder horseshoeOrder = Order("Подковы", horseshoe, 2, 25, smelting, horseshoeRecipe);
                CraftOrder nailsOrder = Order("Гвозди", nails, 2, 20, smelting, nailsRecipe);
                CraftOrder knightOrder = Order("Острый меч", sharpSword, 1, 60, smelting, swordRecipe, swordSharpening);

                var buildingsRoot = Build.Make("Buildings", root).transform;
                // The workbench and the grindstone are buildings the player can buy. Each one's
                // station object is built at x 0 under the inactive templates holder and serves as
                // the building's prefab. The workbench costs 20 money; the grindstone costs 50
                // money plus one sandstone.
                Building workbench = Building("Верстак", 20, Station<Workbench>("Workbench", templates.transform, 0f, 2f)
                    .Set("recipes", new List<CraftRecipe> { axeRecipe }).gameObject);
                Building grindstone = Building("Точильный круг", 50, Station<Grindstone>("Grindstone", templates.transform, 0f, 1f)
                    .Set("recipes", new List<CraftRecipe> { sharpeningRecipe, swordSharpening }).gameObject, new Storage.Stack { item = sandstone, amount = 1 });
                // These are fetched with no init, so they are the portable ladder and lamp assets
                // that the mine side's BuildPlayer already created and filled. If this call came
                // first, Get would create them empty.
                Building ladder = Data.Get<Building>("Лестница"), lamp = Data.Get<Building>("Фонарь");

                // Services: storage, money, orders, dialogue.
                Build.Add<Storage>("Storage", root);
                // ForgeManager starts with an empty list of player buildings.
                Build.Add<ForgeManager>("ForgeManager", root).Set("playerBuildings", new List<Building>());
                Build.Add<OrderSystem>("OrderSystem", root);
                BuildDialogue(ui);

                // The day and night, with the surface light and a night lamp in the forge.
                var surfaceLight = Build.Add<Light2D>("SurfaceLight", root);
                var nightLamp = Build.Add<DayNightLight>("ForgeNightLamp", root);
                // The night lamp drives a Light2D that sits on its own object.
                nightLamp.Set("targetLight", nightLamp.gameObject.AddComponent<Light2D>());
                var sky = new Gradient();
                // The sky colour is dusky blue at 0, white at 0.5 and the same blue at 1. The
                // gradient and both curves below hold equal values at their two ends, so a wrap
                // from 1 back to 0 shows no jump.
                sky.SetKeys(new[] { new GradientColorKey(new Color(0.2f, 0.25f, 0.45f), 0f), new GradientColorKey(Color.white, 0.5f), new GradientColorKey(new Color(0.2f, 0.25f, 0.45f), 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
                // The surface intensity goes 0.2, then 1, then 0.2 over the same span. The night
                // lights start at 1, are fully out from 0.3 to 0.8, and climb back to 1 at the
                // end.
                var dayNight = Build.Add<DayNightController>("DayNightController", root)
                    .Set("surfaceLight", surfaceLight).Set("surfaceColor", sky)
                    .Set("surfaceIntensity", new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.2f)))
                    .Set("nightLightsIntensity", new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.3f, 0f), new Keyframe(0.8f, 0f), new Keyframe(1f, 1f)))
                    .Set("nightLights", new[] { nightLamp });
                // The dial in the HUD, built by the mine side, gets this controller as its clock.
                Object.FindFirstObjectByType<DayNightDial>(FindObjectsInactive.Include).Set("timeSource", dayNight);

                // Longbeard on his loft.
                var brodach = Build.Make("Longbeard", root);
                // Longbeard stands on the loft. Task01's pointNearLongbeard is set 1.5 units to
                // his right.
                brodach.transform.position = new Vector3(LongbeardX, Loft, 0f);
                // Skeleton() adds these six animations with their lengths only the first time the
                // "Longbeard" skeleton asset is created.
                brodach.AddComponent<Brodach>().Set("skeletonAnimation", Skeleton(brodach.transform, "Longbeard",
                    ("Br_idle_awak", 2f), ("Br_idle_sleep_01", 3f), ("Br_idle_sleep_02", 3f), ("Br_idle_talk", 1f), ("Br_into_sleep", 1f), ("Br_outo_sleep", 1f)));

                // Stations standing in the forge: the oven with its bellows and the anvil.
                var oven = Station<Oven>("Oven", buildingsRoot, OvenX, 2f).Set("recipes", new List<CraftRecipe> { smelting });
                var glow = Build.Add<SpriteRenderer>("MoltenGlow", oven.transform);
                glow.sprite = Sprite.Placeholder("MoltenGlow");
                oven.Set("moltenGlow", glow);
                // The bellows get a 1-unit-wide trigger and no recipes.
                Station<Bellows>("Bellows", buildingsRoot, OvenX - 1.5f, 1f);
                // The anvil's list holds the sword and horseshoe recipes. The axe-head and nails
                // recipes go to the lumberjack's cutscene and to the Orchestrator instead.
                Station<Anvil>("Anvil", buildingsRoot, AnvilX, 1f).Set("recipes", new List<CraftRecipe> { swordRecipe, horseshoeRecipe });

                // The order counter, its sign and the customers.
                var counter = Build.Make("OrderCounter", root);
                counter.transform.position = new Vector3(CounterX, Floor, 0f);
                // The counter gets a 1×1 trigger on the interactable layer so the player's
                // interactor can find it. The same collider is handed to Task01.
                var counterCollider = Trigger(counter, new Vector2(1f, 1f));
                Build.Add<SpriteRenderer>("View", counter.transform).sprite = Sprite.Placeholder("OrderCounter");
                // Customers wait 2.5 units left of the counter, at x -17, which is outside the
                // left wall's column.
                var customerPoint = Point("CustomerPoint", root, CounterX - 2.5f);
                // The sign's skeleton has four states: closed, opening, open and closing.
                var orderCounter = counter.AddComponent<OrderCounter>()
                    .Set("signAnimation", Skeleton(counter.transform, "Sign", ("Close_state", 1f), ("Close_to_open", 0.5f), ("Open_state", 1f), ("Open_to_close", 0.5f)))
                    .Set("customerPoint", customerPoint);
                var customers = Build.Make("Customers", root).transform;
                // The story customers start further left, one unit apart, from -22 to -24. Only
                // the horse is built as a CharacterHorse.
                var horse = Customer<CharacterHorse>("Horse", customers, -22f);
                var lumberjack = Customer<AbstractCharacter>("Lumberjack", customers, -23f);
                var knight = Customer<AbstractCharacter>("Knight", customers, -24f);
                // The lumberjack's cutscene gets his order, the axe-head recipe, the workbench
                // building, and the collider of the AreaModeTrigger that the mine side put at the
                // shaft's mouth.
                var lumberjackCutscene = lumberjack.gameObject.AddComponent<LumberjackOrder>()
                    .Set("lumberjackOrder", lumberjackOrder).Set("AxeHeadRecipe", axeHeadRecipe).Set("buildingWorkbench", workbench)
                    .Set("returnForgeCollider", Object.FindFirstObjectByType<AreaModeTrigger>(FindObjectsInactive.Include).GetComponent<Collider2D>());
                // Each story customer's currentCutscene is the component added to its own object.
                lumberjack.Set("currentCutscene", lumberjackCutscene);
                // The horse wants the horseshoes that later become its regular order; the knight, his sword sharpened.
                horse.Set("currentCutscene", horse.gameObject.AddComponent<StoryOrder>().Set("order", horseshoeOrder));
                knight.Set("currentCutscene", knight.gameObject.AddComponent<StoryOrder>().Set("order", knightOrder));

                // Regular customers come by the schedule from the left.
                Build.Add<RegularOrderManager>("RegularOrderManager", root)
                    .Set("orderCounter", orderCounter).Set("spawnPoint", Point("RegularSpawn", root, -22f)).Set("customersRoot", customers)
                    .Set("minSpawnInterval", 30f).Set("maxSpawnInterval", 60f)
                    .Set("catalog", new List<RegularOrderDefinition>
                    {
                        Regular(horseshoeOrder, Customer<AbstractCharacter>("Horse1", templates.transform, 0f), Actor.Horse1, "Иго-го. Мне бы пару новых подков."),
                        Regular(nailsOrder, Customer<AbstractCharacter>("Peasant", templates.transform, 0f), Actor.Peasant, "Здорово, кузнец! Гвоздей бы мне, крышу латать."),
                        Regular(lumberjackOrder, Customer<AbstractCharacter>("LumberjackRegular", templates.transform, 0f), Actor.Lumberjack, "Снова я. Нужен ещё один топор... для дерева."),
                    });

                // The forge's door and the way back from the mine.
                var door = Build.Make("ForgeDoor", root).AddComponent<BoxCollider2D>();
                // The door is a solid 0.5 × 2 box, neither a trigger nor on the interactable
                // layer. It spans y 0 to 2 in column 14, and Task01 gets it as its door collider.
                door.size = new Vector2(0.5f, 2f);
                door.transform.position = new Vector3(DoorX, 1f, 0f);

                BuildStationWindows(ui);
                // The building menu takes the ladder and lamp as the player's portable buildings,
                // and iron and coal as its iron and coal items.
                BuildBuildingMenu(ui, buildingsRoot, ladder, lamp, iron, coal);

                // The story: Task01-03 under the Orchestrator.
                var story = Build.Make("Story", root).transform;
                // Task01 gets the two colliders and the lamp and ladder assets. Its walk points
                // are public fields, set below.
                var task01 = Build.Add<Task01>("Task01", story)
                    .Set("dayNightController", dayNight).Set("customerHorse", horse)
                    .Set("doorBoxCollider", door).Set("counterBoxCollider", counterCollider).Set("Lamp", lamp).Set("Ladder", ladder);
                // Task01's route points are the door (14.5), three units inside (11.5), the
                // ladder's foot (-8.5) and top (-8.5, 4.5), beside Longbeard (-11.5, 4.5), and one
                // unit right of the counter (-13.5).
                task01.pointStart = Point("PointStart", story, DoorX);
                task01.pointFirstInForge = Point("PointFirstInForge", story, DoorX - 3f);
                task01.pointLadderBottom = Point("PointLadderBottom", story, LadderX);
                task01.pointLadderUp = Point("PointLadderUp", story, LadderX, Loft);
                task01.pointNearLongbeard = Point("PointNearLongbeard", story, LongbeardX + 1.5f, Loft);
                task01.pointOrderCounter = Point("PointOrderCounter", story, CounterX + 1f);
                var task02 = Build.Add<Task02>("Task02", story).Set("customerLumberjack", lumberjack);
                var task03 = Build.Add<Task03>("Task03", story)
                    .Set("grindstoneBuilding", grindstone).Set("horseshoeOrder", horseshoeOrder).Set("axeOrder", lumberjackOrder).Set("customerKnight", knight);
                var orchestrator = Build.Add<Orchestrator>("Orchestrator", story)
                    .Set("task01", task01).Set("task02", task02).Set("task03", task03).Set("NailsRecipe", nailsRecipe);
                // The story's horseshoe and nails orders are reused as the horse1 and peasant
                // orders.
                orchestrator.horse1Order = horseshoeOrder;
                orchestrator.PeasantOrder = nailsOrder;
                // The debug start's item list leaves out horseshoes, nails and the two sharpened
                // items.
                orchestrator.items = new List<Item> { iron, coal, wood, sandstone, molten, axeHead, axe, sword };
                orchestrator.buildings = new List<Building> { workbench, grindstone };
                orchestrator.money = 100;
                orchestrator.Debug = DebugStart;
            }

            /// <summary>
            /// Builds a dialogue panel with an avatar image, a speaker name and a typewriter-driven
            /// text. It is wired to a DialogueService on the UI root, and the panel is left hidden.
            /// </summary>
            private static void BuildDialogue(Transform ui)
            {
                var panel = Ui("DialoguePanel", ui);
                var avatar = Build.Image("Avatar", panel.transform);
                var name = Label("ActorName", panel.transform);
                var text = Label("DialogueText", panel.transform);
                var typewriter = text.gameObject.AddComponent<TypewriterComponent>();
                var service = Build.Add<DialogueService>("DialogueService", ui)
                    .Set("dialoguePanel", panel).Set("actorName", name).Set("typewriter", typewriter).Set("dialogueText", text).Set("avatar", avatar);
                // Each speaker gets a placeholder sprite in the field named after it plus
                // "Avatar". For example, "knight" fills knightAvatar.
                foreach (var who in new[] { "oakling", "longbeard", "lumberjack", "knight", "horse", "horse1", "peasant" })
                {
                    service.Set(who + "Avatar", Sprite.Placeholder(who + "Avatar"));
                }
                panel.SetActive(false);
            }

            /// <summary>
            /// Builds one window per station minigame, plus the result window and the regular-offer
            /// window. Each window is a panel tree, and its parts are wired by field name to a UI
            /// component that sits on the UI root, not on the window itself.
            /// </summary>
            private static void BuildStationWindows(Transform ui)
            {
                // The craft window lists a station's recipes.
                var craft = Ui("CraftWindow", ui);
                var c = craft.transform;
                TMP_Text title = Label("Title", c), subtitle = Label("Subtitle", c);
                var recipes = Ui("Recipes", c).transform;
                var resultTitle = Label("ResultTitle", c);
                var resultIcon = Build.Image("ResultIcon", c);
                var ingredients = Ui("Ingredients", c).transform;
                var status = Label("Status", c);
                var start = Btn("StartButton", c, "НАЧАТЬ");
                // Recipe rows and ingredient rows are cloned from Scope templates. Their node
                // names (Button, Icon, Name, Count) decide which component each node gets.
                Build.Add<CraftUI>("CraftUI", ui)
                    .Set("window", craft).Set("windowTitle", title).Set("windowSubtitle", subtitle)
                    .Set("recipesRoot", recipes).Set("recipeTemplate", Scope("RecipeTemplate", recipes, "Button", "Icon", "Name"))
                    .Set("resultTitle", resultTitle).Set("resultIcon", resultIcon)
                    .Set("ingredientsRoot", ingredients).Set("ingredientTemplate", Scope("IngredientTemplate", ingredients, "Icon", "Name", "Count"))
                    .Set("recipeStatusText", status).Set("startButton", start).Set("startButtonText", start.GetComponentInChildren<TMP_Text>(true))
                    .Set("closeButton", Btn("CloseButton", c, "Закрыть"));

                // The smelting window has heat, progress and air bars, a safe zone between two
                // boundary rects, and a pump button. All of its bars are anchor-stretched Fill
                // images.
                var smelting = Ui("SmeltingWindow", ui);
                var smeltingPanel = Ui("Panel", smelting.transform).GetComponent<RectTransform>();
                Build.Add<BellowsUI>("BellowsUI", ui)
                    .Set("smeltingWindow", smelting).Set("smeltingPanel", smeltingPanel)
                    .Set("titleText", Label("Title", smeltingPanel)).Set("statusText", Label("Status", smeltingPanel))
                    .Set("progressText", Label("Progress", smeltingPanel)).Set("airText", Label("Air", smeltingPanel))
                    .Set("mistakeText", Label("Mistakes", smeltingPanel)).Set("heatFill", Fill("HeatFill", smeltingPanel))
                    .Set("safeZone", Rect("SafeZone", smeltingPanel)).Set("leftBoundary", Rect("LeftBoundary", smeltingPanel))
                    .Set("rightBoundary", Rect("RightBoundary", smeltingPanel)).Set("progressFill", Fill("ProgressFill", smeltingPanel))
                    .Set("airFill", Fill("AirFill", smeltingPanel)).Set("pumpButton", Btn("PumpButton", smeltingPanel, "МЕХИ"));

                // The anvil window has only a success zone, a marker and a hit button; it has no
                // bars.
                var forge = Ui("ForgeWindow", ui);
                var forgePanel = Ui("Panel", forge.transform);
                Build.Add<AnvilUI>("AnvilUI", ui)
                    .Set("forgeWindow", forge).Set("forgePanel", forgePanel)
                    .Set("forgeTitle", Label("Title", forgePanel.transform)).Set("forgeStatusText", Label("Status", forgePanel.transform))
                    .Set("forgeProgressText", Label("Progress", forgePanel.transform)).Set("successZone", Rect("SuccessZone", forgePanel.transform))
                    .Set("marker", Rect("Marker", forgePanel.transform)).Set("hitButton", Btn("HitButton", forgePanel.transform, "УДАР"));

                var balance = Ui("BalanceWindow", ui);
                var balancePanel = Ui("Panel", balance.transform).GetComponent<RectTransform>();
                // Only this window's progress bar is built as a Filled image, driven by fill
                // amount. Every other Fill here is a Simple image stretched by its anchors.
                Build.Add<WorkbenchUI>("WorkbenchUI", ui)
                    .Set("balanceWindow", balance).Set("balancePanel", balancePanel)
                    .Set("balanceTitle", Label("Title", balancePanel)).Set("balanceStatusText", Label("Status", balancePanel))
                    .Set("balanceProgressText", Label("Progress", balancePanel)).Set("successZone", Rect("SuccessZone", balancePanel))
                    .Set("marker", Rect("Marker", balancePanel)).Set("progressFill", Fill("ProgressFill", balancePanel, true));

                var sharpen = Ui("SharpenWindow", ui);
                var sharpenPanel = Ui("Panel", sharpen.transform).GetComponent<RectTransform>();
                var grindstone = Build.Add<GrindstoneUI>("GrindstoneUI", ui)
                    .Set("sharpenWindow", sharpen).Set("feedbackPanel", sharpenPanel).Set("circularScaleRoot", Rect("Scale", sharpenPanel))
                    .Set("sharpenTitle", Label("Title", sharpenPanel)).Set("statusText", Label("Status", sharpenPanel))
                    .Set("progressText", Label("Progress", sharpenPanel)).Set("mistakeText", Label("Mistakes", sharpenPanel))
                    .Set("progressFill", Fill("ProgressFill", sharpenPanel));
                // GrindstoneHoldButton is added on top of the Button that Btn made, and both are
                // handed over. The looping sound's AudioSource sits on GrindstoneUI's own object.
                var hold = Btn("HoldButton", sharpenPanel, "ДЕРЖАТЬ");
                grindstone.Set("holdButton", hold.gameObject.AddComponent<GrindstoneHoldButton>()).Set("holdButtonSelectable", hold)
                    .Set("holdLoopSource", grindstone.gameObject.AddComponent<AudioSource>());

                var result = Ui("ResultWindow", ui);
                var resultWindow = Build.Add<MinigameResultWindow>("MinigameResultWindow", ui)
                    .Set("window", result).Set("resultIcon", Build.Image("Icon", result.transform))
                    .Set("resultTitle", Label("Title", result.transform)).Set("qualityText", Label("Quality", result.transform))
                    .Set("recordText", Label("Record", result.transform));
                // The badge's text is set here, but the window is given the badge's GameObject,
                // not the label.
                var badge = Label("NewRecord", result.transform);
                badge.text = "НОВЫЙ РЕКОРД";
                var stats = Ui("Stats", result.transform).transform;
                resultWindow.Set("newRecordBadge", badge.gameObject)
                    .Set("statsRoot", stats).Set("statTemplate", Scope("StatTemplate", stats, "Name", "Value"))
                    .Set("continueButton", Btn("ContinueButton", result.transform, "ДАЛЕЕ"));

                var offer = Ui("OfferWindow", ui);
                Build.Add<RegularOrderOfferUI>("RegularOrderOfferUI", ui)
                    .Set("window", offer).Set("title", Label("Title", offer.transform)).Set("icon", Build.Image("Icon", offer.transform))
                    .Set("amount", Label("Amount", offer.transform)).Set("reward", Label("Reward", offer.transform))
                    .Set("acceptButton", Btn("AcceptButton", offer.transform, "Принять")).Set("rejectButton", Btn("RejectButton", offer.transform, "Отказать"));
                // Finds both buttons again by name under the offer window, so those names must
                // match the ones Btn was given.
                Build.Row(offer.transform.Find("AcceptButton").GetComponent<Button>(), offer.transform.Find("RejectButton").GetComponent<Button>());
            }

            /// <summary>
            /// Adds a BuildingSystem under the forge root, set on the scene's Grid and on the mine
            /// side's tilemaps found by name. Then it builds the building menu with its tabs,
            /// preview, prices, stock lists and close button, and hides it.
            /// </summary>
            private static void BuildBuildingMenu(Transform ui, Transform buildingsRoot, Building ladder, Building lamp, Item iron, Item coal)
            {
                var tilemaps = Object.FindObjectsByType<Tilemap>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                // Map returns null when no tilemap has that name. "Ground" and "Buildings" are the
                // names the mine side gives its tilemaps.
                Tilemap Map(string name) => System.Array.Find(tilemaps, t => t.name == name);
                // The preview tilemap is made under Ground's parent, the Grid, so it shares the
                // same cells.
                var preview = Build.Make("Preview", Map("Ground").transform.parent).AddComponent<Tilemap>();
                Build.Add<BuildingSystem>("BuildingSystem", buildingsRoot.parent)
                    .Set("grid", Object.FindFirstObjectByType<Grid>(FindObjectsInactive.Include))
                    .Set("groundTilemap", Map("Ground")).Set("buildingTilemap", Map("Buildings")).Set("previewTilemap", preview)
                    .Set("buildingsRoot", buildingsRoot);

                var window = Ui("BuildingMenuWindow", ui);
                var w = window.transform;
                Button surfaceTab = Btn("SurfaceTab", w, "Кузня"), mineTab = Btn("MineTab", w, "Шахта"), upgradesTab = Btn("UpgradesTab", w, "Улучшения");
                var items = Ui("Items", w).transform;
                var previewTitle = Label("PreviewTitle", w);
                var previewIcon = Build.Image("PreviewIcon", w);
                var details = Label("UpgradeDetails", w);
                var prices = Ui("Prices", w).transform;
                var previewButton = Btn("PreviewButton", w, "КУПИТЬ");
                var money = Label("Money", w);
                var storageItems = Ui("StorageItems", w).transform;
                // Each empty-state label is a child of the list it stands in for, with its text
                // set here.
                var storageEmpty = Label("StorageEmpty", storageItems);
                storageEmpty.text = "Склад пуст";
                var portableItems = Ui("PortableItems", w).transform;
                var portableEmpty = Label("PortableEmpty", portableItems);
                portableEmpty.text = "Нет построек";
                // The menu reads the player's BuildingPlayer, PlayerMiner and PlayerLantern from
                // the object that holds CharacterMain.
                var player = Object.FindFirstObjectByType<CharacterMain>(FindObjectsInactive.Include);
                // The surface building list starts empty, and the portable list holds the ladder
                // and the lamp.
                Build.Add<BuildingMenu>("BuildingMenu", ui)
                    .Set("window", window).Set("buildingsCollection", new List<Building>()).Set("playerBuildingsCollection", new List<Building> { ladder, lamp })
                    .Set("buildingPlayer", player.GetComponent<BuildingPlayer>()).Set("playerMiner", player.GetComponent<PlayerMiner>())
                    .Set("playerLantern", player.GetComponent<PlayerLantern>())
                    .Set("pickaxeUpgradeIcon", Sprite.Placeholder("PickaxeUpgrade")).Set("lanternUpgradeIcon", Sprite.Placeholder("LanternUpgrade"))
                    .Set("inventoryUpgradeIcon", Sprite.Placeholder("InventoryUpgrade")).Set("ironItem", iron).Set("coalItem", coal)
                    .Set("surfaceTabButton", surfaceTab).Set("mineTabButton", mineTab).Set("upgradesTabButton", upgradesTab)
                    .Set("parentBuildingItems", items).Set("_uiScopeBuildingItem", Scope("BuildingItemTemplate", items, "Button", "Icon", "Name"))
                    .Set("_previewTitle", previewTitle).Set("_previewIcon", previewIcon).Set("upgradeDetails", details)
                    .Set("_uiScopePricePreview", Scope("PriceTemplate", prices, "Icon", "Count")).Set("parentPricesPreview", prices)
                    .Set("_previewButton", previewButton).Set("_previewButtonText", previewButton.GetComponentInChildren<TMP_Text>(true))
                    .Set("moneyText", money).Set("summaryItemTemplate", Scope("SummaryTemplate", storageItems, "Icon", "Name", "Count"))
                    .Set("storageItemsRoot", storageItems).Set("portableItemsRoot", portableItems)
                    .Set("storageEmptyState", storageEmpty.gameObject).Set("portableEmptyState", portableEmpty.gameObject)
                    .Set("closeButton", Btn("CloseButton", w, "Закрыть"));
                window.SetActive(false);
            }

            private static Item Item(string title)
            {
                var item = Data.Item(title);
                // A placeholder icon is set only when the item has none, so icons given earlier by
                // the mine side's ore drops are kept.
                return item.Icon != null ? item : item.Set("icon", Sprite.Placeholder(title));
            }

            // A surface building; its prefab is this scene's template, set anew each time the scene is built.
            private static Building Building(string name, int money, GameObject prefab, params Storage.Stack[] costs)
            {
                // The init sets name, icon, money and item costs only when the asset is first
                // created, but prefab is set after Get on every call. A rebuilt scene therefore
                // keeps the grindstone's 50 money and one sandstone, while pointing it at the new
                // template.
                return Data.Get<Building>(name, b => b.Set("buildingName", name).Set("icon", Sprite.Placeholder(name))
                    .Set("moneyCost", money).Set("itemCosts", new List<Storage.Stack>(costs))).Set("prefab", prefab);
            }

            private static CraftRecipe Recipe(string name, CraftStation station, Item result, params (Item item, int amount)[] ingredients)
            {
                return Data.Get<CraftRecipe>(name, r =>
                {
                    var list = new List<RecipeIngredient>();
                    // Each (item, amount) pair becomes one RecipeIngredient, in the order given.
                    foreach (var (item, amount) in ingredients) list.Add(new RecipeIngredient().Set("_item", item).Set("_amount", amount));
                    r.Set("station", station).Set("_result", result).Set("_ingredients", list);
                });
            }

            private static CraftOrder Order(string title, Item result, int amount, int money, params CraftRecipe[] steps)
            {
                // The blueprint and the order share a title, but they are different types, so the
                // cache keeps them as separate assets. The order points to its blueprint of steps.
                var production = Data.Get<ProductionBlueprint>(title, p => p.Set("steps", new List<CraftRecipe>(steps)));
                return Data.Get<CraftOrder>(title, o => o.Set("title", title).Set("result", result).Set("amount", amount)
                    .Set("production", production).Set("moneyReward", money));
            }

            private static RegularOrderDefinition Regular(CraftOrder order, AbstractCharacter prefab, Actor actor, string greeting)
            {
                // RegularOrderCustomer is added to the template itself, and that template becomes
                // the customer prefab, pointing back at its own character.
                return new RegularOrderDefinition().Set("order", order).Set("customerPrefab", prefab.gameObject.AddComponent<RegularOrderCustomer>().Set("character", prefab))
                    .Set("actor", actor).Set("greeting", greeting);
            }

            // A customer walks on the street; its view (the first child) shows while it moves, its marker while it is awaited.
            private static T Customer<T>(string name, Transform parent, float x) where T : AbstractCharacter
            {
                var go = Build.Make(name, parent);
                go.transform.position = new Vector3(x, Floor, 0f);
                var view = Build.Add<SpriteRenderer>("View", go.transform);
                view.sprite = Sprite.Placeholder(name);
                var marker = Build.Make("QuestMarker", go.transform);
                // The marker's diamond and glow are two text labels under a "QuestMarker" child.
                go.AddComponent<QuestCustomerMarker>().Set("markerRoot", marker).Set("diamond", Label("Diamond", marker.transform)).Set("glow", Label("Glow", marker.transform));
                var character = go.AddComponent<T>();
                // CustomerMover is read with GetComponent after T is added, so it must be on the
                // object by then. Every customer walks at speed 3, and names starting with "Horse"
                // (Horse and Horse1) get horse footsteps.
                character.Set("customerMover", go.GetComponent<CustomerMover>().Set("speed", 3f)
                    .Set("footstep", name.StartsWith("Horse") ? SoundID.HorseFootstep : SoundID.Footstep));
                return character;
            }

            /// <summary>
            /// Stands a station on the floor at x, with a placeholder sprite and a trigger both
            /// width × 1 in size, on the interactable layer. T is added last and returned.
            /// </summary>
            private static T Station<T>(string name, Transform parent, float x, float width) where T : Component
            {
                var go = Build.Make(name, parent);
                go.transform.position = new Vector3(x, Floor, 0f);
                go.AddComponent<SpriteRenderer>().sprite = Sprite.Placeholder(name, width, 1f);
                Trigger(go, new Vector2(width, 1f));
                return go.AddComponent<T>();
            }

            private static BoxCollider2D Trigger(GameObject go, Vector2 size)
            {
                // This relies on Make having set interactableLayer first; until then the field
                // holds 0.
                go.layer = interactableLayer;
                var box = go.AddComponent<BoxCollider2D>();
                box.size = size;
                box.isTrigger = true;
                return box;
            }

            /// <summary>
            /// The y value defaults to Floor, so points stand on the forge floor unless a height is
            /// given.
            /// </summary>
            private static Transform Point(string name, Transform parent, float x, float y = Floor)
            {
                var point = Build.Make(name, parent).transform;
                point.position = new Vector3(x, y, 0f);
                return point;
            }

            private static SkeletonAnimation Skeleton(Transform parent, string name, params (string name, float duration)[] animations)
            {
                // Skeleton assets are cached by name, so the animations go in only when an asset
                // is first created. A later call with the same name but other animations still
                // gets the first set.
                var data = Data.Get<SkeletonDataAsset>(name, d =>
                {
                    foreach (var (animation, duration) in animations) d.SkeletonData.AddAnimation(animation, duration);
                });
                return Build.Add<SkeletonAnimation>(name + "Skeleton", parent).Set("skeletonDataAsset", data);
            }

            private static GameObject Ui(string name, Transform parent) => Build.Panel(name, parent);

            private static RectTransform Rect(string name, Transform parent) => Ui(name, parent).GetComponent<RectTransform>();

            private static TMP_Text Label(string name, Transform parent) => Build.Text(name, parent);

            private static Button Btn(string name, Transform parent, string label) => Build.Selectable<Button>(name, parent, label);

            // A bar: filled by its fill amount, or (unfilled) stretched by its anchors.
            private static Image Fill(string name, Transform parent, bool filled = false)
            {
                var image = Build.Image(name, parent);
                image.type = filled ? Image.Type.Filled : Image.Type.Simple;
                // Setting anchorMin to zero lets a Simple bar's length follow its anchorMax.
                if (!filled) image.rectTransform.anchorMin = Vector2.zero;
                return image;
            }

            // A list row template: UINode children named as the window reads them.
            private static UIScope Scope(string name, Transform parent, params string[] nodes)
            {
                var go = Ui(name, parent);
                foreach (var node in nodes)
                {
                    var child = Ui(node, go.transform);
                    child.AddComponent<UINode>();
                    // The node's name decides its component: "Button" gets a Button, "Icon" gets
                    // an Image, and any other name gets a TextMeshProUGUI. Every node also gets a
                    // UINode.
                    if (node == "Button") child.AddComponent<Button>();
                    else if (node == "Icon") child.AddComponent<Image>();
                    else child.AddComponent<TextMeshProUGUI>();
                }
                // The UIScope sits on the row's root, above its nodes.
                return go.AddComponent<UIScope>();
            }
        }
    }
}
