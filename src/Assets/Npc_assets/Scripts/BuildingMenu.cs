/*
 * Runs the building menu window: a tabbed list of surface buildings, mine buildings, or character
 * upgrades, with a preview panel that shows prices and a button that starts placement, buys, or
 * upgrades. Choosing a tab rebuilds the item list from cloned templates, selects the first entry,
 * and refreshes the preview. Money, storage and portable-building events rebuild the player
 * summary rows and recheck whether the current choice is affordable. Opening the window records
 * and blocks player input, and closing it restores the recorded state. Arrow, confirm and
 * build-menu input is read in LateUpdate only while the window is active.
 */
using System.Collections.Generic;
using Febucci.UI.Actions;
using GamePlay;
using UnityEngine;
using UnityEngine.UI;

public class BuildingMenu : Core.Infrastructure.Foundation.Singleton<BuildingMenu>
{
    /// <summary>
    /// The integer values double as cycle positions in SelectAdjacentTab, which takes the tab count
    /// as (int)Upgrades + 1, so Upgrades must stay the last member and the values must stay
    /// contiguous from zero.
    /// </summary>
    private enum Tab
    {
        Surface = 0,
        Mine = 1,
        Upgrades = 2,
    }

    /// <summary>
    /// None means no upgrade is selected. RefreshSelection then falls through to the building
    /// preview path.
    /// </summary>
    private enum UpgradeKind
    {
        None = 0,
        Pickaxe = 1,
        Lantern = 2,
        Inventory = 3,
    }

    /// <summary>
    /// Serves both as the inspector Range bound for inventoryLevel and as the maximum level
    /// reported by GetUpgradeMaxLevel for the inventory upgrade.
    /// </summary>
    private const int MaxInventoryLevel = 3;

    [SerializeField]
    private GameObject window;

    /// <summary>
    /// Source list for the Surface tab. AddBuildingForForge appends to it, skipping null and
    /// repeated entries.
    /// </summary>
    [Header("Catalogs")] [SerializeField] private List<Building> buildingsCollection;

    /// <summary>
    /// Source list for the Mine tab. RebuildBuildingItems skips null entries when it builds rows
    /// from it.
    /// </summary>
    [SerializeField] private List<Building> playerBuildingsCollection;

    /// <summary>
    /// Owner of the portable building list. Its Changed event feeds the portable summary, and mine
    /// purchases are added to it.
    /// </summary>
    [SerializeField] private BuildingPlayer buildingPlayer;

    [Header("Upgrades")]
    [SerializeField]
    private PlayerMiner playerMiner;

    [SerializeField]
    private PlayerLantern playerLantern;

    [Header("Upgrade Icons")]
    [SerializeField]
    private Sprite pickaxeUpgradeIcon;

    [SerializeField]
    private Sprite lanternUpgradeIcon;

    [SerializeField]
    private Sprite inventoryUpgradeIcon;

    [Header("Upgrade Resources")]
    [SerializeField]
    private Item ironItem;

    [SerializeField]
    private Item coalItem;

    [SerializeField]
    private Button closeButton;

    [Header("Tabs")]

    [SerializeField] private Button surfaceTabButton;

    [SerializeField] private Button mineTabButton;

    [SerializeField]
    private Button upgradesTabButton;

    /// <summary>
    /// Initial unlock state for each tab. IsTabUnlocked reads these flags, and UnlockTab only ever
    /// sets them to true.
    /// </summary>
    [Header("Tab Availability")]
    [SerializeField]
    private bool forgeConstructionUnlocked;

    [SerializeField]
    private bool mineConstructionUnlocked;

    [SerializeField]
    private bool upgradesUnlocked;

    [Header("Building List")]
    [SerializeField]
    private Transform parentBuildingItems;

    /// <summary>
    /// Template cloned for every row in the item list. Start hides the template itself so only the
    /// clones are visible.
    /// </summary>
    [SerializeField] private UIScope _uiScopeBuildingItem;

    [Header("Preview Element")]
    [SerializeField]
    private TMPro.TMP_Text _previewTitle;

    [SerializeField]
    private Image _previewIcon;

    [SerializeField]
    private Button _previewButton;

    [SerializeField]
    private TMPro.TMP_Text _previewButtonText;

    [SerializeField]
    private TMPro.TMP_Text upgradeDetails;

    /// <summary>
    /// Template cloned for each price line in the preview. It is hidden in Start like the other
    /// templates.
    /// </summary>
    [SerializeField] private UIScope _uiScopePricePreview;

    [SerializeField] private Transform parentPricesPreview;

    [Header("Upgrade Levels")]
    [SerializeField, Range(1, MaxInventoryLevel)]
    private int inventoryLevel = 1;

    [Header("Player Summary")]
    [SerializeField]
    private TMPro.TMP_Text moneyText;

    /// <summary>
    /// Template for the storage and portable summary rows. Its clones go under storageItemsRoot or
    /// portableItemsRoot.
    /// </summary>
    [SerializeField]
    private UIScope summaryItemTemplate;

    [SerializeField]
    private Transform storageItemsRoot;

    [SerializeField]
    private Transform portableItemsRoot;

    [SerializeField]
    private GameObject storageEmptyState;

    [SerializeField]
    private GameObject portableEmptyState;

    /// <summary>
    /// Live clones of _uiScopeBuildingItem, in display order. A row's position in this list is the
    /// itemIndex its click handler captured, and navigation indexes into it.
    /// </summary>
    private readonly List<GameObject> buildingItems = new();
    private readonly List<GameObject> priceItems = new();
    private readonly List<GameObject> storageSummaryItems = new();
    private readonly List<GameObject> portableSummaryItems = new();
    private Building selectedBuilding;
    private UpgradeKind selectedUpgrade;
    private Tab selectedTab;
    /// <summary>
    /// Index into buildingItems of the selected row, or -1 when nothing is selected.
    /// SelectAdjacentItem treats -1 as "start at the first row".
    /// </summary>
    private int selectedItemIndex = -1;
    /// <summary>
    /// Frame on which Open ran. LateUpdate skips the build-menu and confirm checks on that frame so
    /// the press that opened the window cannot also close it or trigger the action.
    /// </summary>
    private int openedFrame = -1;
    /// <summary>
    /// Frame of the last preview action. It stops a button click and a confirm press from running
    /// the action twice in the same frame.
    /// </summary>
    private int primaryActionFrame = -1;
    /// <summary>
    /// Baselines for the summary totals. Each change handler compares the new total with its
    /// baseline to decide whether to play the "added" HUD effect, then stores the new total.
    /// </summary>
    private int previousMoney;
    private int previousStorageAmount;
    private int previousPortableAmount;
    /// <summary>
    /// Stays false until Start has captured the baselines. Events arriving earlier update the
    /// summary without playing effects.
    /// </summary>
    private bool playerSummaryInitialized;
    /// <summary>
    /// Whether input was already blocked before the window opened, so closing restores that state
    /// instead of always unblocking.
    /// </summary>
    private bool inputWasBlocked;
    /// <summary>
    /// True between CaptureAndBlockInput and RestoreInputState. It stops a second capture from
    /// overwriting inputWasBlocked with the menu's own block, and makes restoring a no-op when
    /// nothing was captured.
    /// </summary>
    private bool inputBlockCaptured;

    public void AddBuildingForForge(Building building)
    {
        // Null and repeated buildings are ignored, so the Surface list holds each building at most
        // once.
        if (building == null || buildingsCollection.Contains(building))
        {
            return;
        }

        buildingsCollection.Add(building);
    }

    /// <summary>
    /// Appends to the Mine list as given. RebuildBuildingItems later skips null entries in it.
    /// </summary>
    public void AddBuildingForMine(Building building)
    {
        playerBuildingsCollection.Add(building);
    }

    public bool IsForgeConstructionUnlocked => forgeConstructionUnlocked;

    public bool IsMineConstructionUnlocked => mineConstructionUnlocked;

    public bool IsUpgradesUnlocked => upgradesUnlocked;

    private void Start()
    {
        // Hides the templates so that only their instantiated copies appear. Every Create method
        // re-activates the clone it makes.
        _uiScopeBuildingItem.gameObject.SetActive(false);
        _uiScopePricePreview.gameObject.SetActive(false);
        summaryItemTemplate.gameObject.SetActive(false);
        surfaceTabButton.onClick.AddListener(() => SelectTab(Tab.Surface));
        mineTabButton.onClick.AddListener(() => SelectTab(Tab.Mine));
        upgradesTabButton.onClick.AddListener(() => SelectTab(Tab.Upgrades));
        _previewButton.onClick.AddListener(OnPreviewButtonClicked);
        closeButton.onClick.AddListener(Close);
        // Subscriptions are removed in OnDestroy. Money and storage changes also call
        // RefreshSelection, so the preview's red counts and button state follow the player's
        // resources while the window is open.
        ForgeManager.I.MoneyChanged += OnMoneyChanged;
        Core.Foundation.SingletonMono<Storage>.I.Changed += OnStorageChanged;
        buildingPlayer.Changed += OnPortableChanged;
        RefreshTabButtons();
        // Starts with an empty list and preview. Content for a tab is built only when Open or a
        // tab button calls SelectTab.
        ClearTabContent();
        RefreshPlayerSummary();
        // Baselines are captured before the flag is set, so the first real increase after startup
        // is the first one to play an effect.
        CapturePlayerSummaryState();
        playerSummaryInitialized = true;
    }

    private void LateUpdate()
    {
        // All menu input is ignored while the window is hidden.
        if (!window.activeSelf)
        {
            return;
        }

        // Up moves to the previous row and down to the next, both wrapping around. Left and right
        // cycle through the unlocked tabs.
        var navigationDirection = InputS.GetPressedNavigationDirection();
        if (navigationDirection.y > 0)
        {
            SelectAdjacentItem(-1);
        }
        else if (navigationDirection.y < 0)
        {
            SelectAdjacentItem(1);
        }

        if (navigationDirection.x < 0)
        {
            SelectAdjacentTab(-1);
        }
        else if (navigationDirection.x > 0)
        {
            SelectAdjacentTab(1);
        }

        // Called every frame with the selected row's button, which is null when no row is
        // selected, so focus stays inside the item list.
        UIKeyboardNavigation.KeepFocusOn(parentBuildingItems, GetBuildingItemButton(selectedItemIndex));

        // Navigation above still runs on the opening frame. Only the close and confirm checks
        // below are skipped.
        if (Time.frameCount == openedFrame)
        {
            return;
        }

        if (InputS.WasBuildMenuPressed())
        {
            Close();
            return;
        }

        // The confirm press is consumed here, and OnPreviewButtonClicked's frame guard prevents a
        // second run if the button was also clicked this frame.
        if (InputS.ConsumeConfirmPressed())
        {
            OnPreviewButtonClicked();
        }
    }

    protected override void OnDestroy()
    {
        // Each source is null-checked before unsubscribing, so teardown works when those objects
        // are destroyed first.
        if (ForgeManager.I != null)
        {
            ForgeManager.I.MoneyChanged -= OnMoneyChanged;
        }

        if (Core.Foundation.SingletonMono<Storage>.I != null)
        {
            Core.Foundation.SingletonMono<Storage>.I.Changed -= OnStorageChanged;
        }

        if (buildingPlayer != null)
        {
            buildingPlayer.Changed -= OnPortableChanged;
        }

        UIKeyboardNavigation.Close(this);
        // Releases the input block if the menu is destroyed while still open.
        RestoreInputState();
        base.OnDestroy();
    }


    private void SelectTab(Tab tab)
    {
        // A locked tab cannot be selected, even by a direct call. The current tab and contents
        // stay as they are.
        if (!IsTabUnlocked(tab))
        {
            return;
        }

        selectedTab = tab;
        RefreshTabButtons();
        // The action button label depends on the tab. RefreshUpgradeSelection may later replace it
        // for the unavailable or maxed-out upgrade states.
        _previewButtonText.text = tab switch
        {
            Tab.Surface => "СОЗДАТЬ",
            Tab.Mine => "КУПИТЬ",
            _ => "УЛУЧШИТЬ",
        };
        RebuildBuildingItems();
        // Selecting the first row fires its click handler, so the preview is filled before
        // keyboard navigation is refreshed with the preferred selectable.
        SelectFirstItem();
        UIKeyboardNavigation.Refresh(this, GetPreferredSelectable());
    }

    private void RebuildBuildingItems()
    {
        // Old rows are always cleared first, so a locked tab or null source leaves an empty list
        // rather than stale rows.
        ClearBuildingItems();
        if (!IsTabUnlocked(selectedTab))
        {
            return;
        }

        // The upgrade tab has a fixed set of three rows, created in this order: light, pickaxe,
        // inventory.
        if (selectedTab == Tab.Upgrades)
        {
            CreateUpgradeItem(UpgradeKind.Lantern, lanternUpgradeIcon, "Свет");
            CreateUpgradeItem(UpgradeKind.Pickaxe, pickaxeUpgradeIcon, "Кирка");
            CreateUpgradeItem(UpgradeKind.Inventory, inventoryUpgradeIcon, "Инвентарь");
            return;
        }

        var source = selectedTab == Tab.Surface ? buildingsCollection : playerBuildingsCollection;
        if (source == null)
        {
            return;
        }

        foreach (var building in source)
        {
            if (building == null)
            {
                continue;
            }

            var item = Instantiate(_uiScopeBuildingItem, parentBuildingItems);
            var itemGameObject = item.gameObject;
            var itemButton = item.Button("Button");
            var icon = item.Image("Icon");
            var name = item.Text("Name");

            itemGameObject.SetActive(true);
            icon.sprite = building.Icon;
            name.text = building.Name;
            // Taken before the Add below, so it equals this row's position in buildingItems. It is
            // captured per iteration, so each click handler selects its own row index.
            var itemIndex = buildingItems.Count;
            itemButton.onClick.AddListener(() => SelectBuilding(building, itemIndex));
            buildingItems.Add(itemGameObject);
        }
    }

    private void ClearBuildingItems()
    {
        foreach (var item in buildingItems)
        {
            // Destroy only takes effect at the end of the frame, so deactivating first removes the
            // row from view and layout immediately.
            item.SetActive(false);
            Destroy(item);
        }

        buildingItems.Clear();
    }

    private void CreateUpgradeItem(UpgradeKind upgrade, Sprite sprite, string titleText)
    {
        // Built like a building row, but its click handler selects an upgrade kind instead of a
        // Building.
        var item = Instantiate(_uiScopeBuildingItem, parentBuildingItems);
        var itemGameObject = item.gameObject;
        itemGameObject.SetActive(true);
        item.Image("Icon").sprite = sprite;
        item.Text("Name").text = titleText;
        var itemIndex = buildingItems.Count;
        item.Button("Button").onClick.AddListener(() => SelectUpgrade(upgrade, itemIndex));
        buildingItems.Add(itemGameObject);
    }

    /// <summary>
    /// Selecting a building clears any selected upgrade, so RefreshSelection takes the building
    /// path.
    /// </summary>
    private void SelectBuilding(Building building, int itemIndex)
    {
        selectedBuilding = building;
        selectedUpgrade = UpgradeKind.None;
        selectedItemIndex = itemIndex;
        RefreshSelection();
    }

    /// <summary>
    /// Selecting an upgrade clears selectedBuilding. RefreshSelection checks the upgrade first, and
    /// OnPreviewButtonClicked routes to PurchaseSelectedUpgrade on the Upgrades tab.
    /// </summary>
    private void SelectUpgrade(UpgradeKind upgrade, int itemIndex)
    {
        selectedBuilding = null;
        selectedUpgrade = upgrade;
        selectedItemIndex = itemIndex;
        RefreshSelection();
    }

    /// <summary>
    /// Resets the preview to an empty, non-interactive state and sets selectedItemIndex to -1,
    /// which leaves no row for LateUpdate to keep focused.
    /// </summary>
    private void ClearSelection()
    {
        selectedBuilding = null;
        selectedUpgrade = UpgradeKind.None;
        selectedItemIndex = -1;
        _previewTitle.text = string.Empty;
        _previewIcon.sprite = null;
        _previewIcon.enabled = false;
        _previewButton.interactable = false;
        upgradeDetails.text = string.Empty;
        upgradeDetails.gameObject.SetActive(false);
        ClearPriceItems();
    }

    private void SelectFirstItem()
    {
        if (buildingItems.Count == 0)
        {
            ClearSelection();
            return;
        }

        SelectItem(0);
    }

    private void SelectAdjacentItem(int direction)
    {
        if (buildingItems.Count == 0)
        {
            return;
        }

        // Example: with 3 rows and row 0 selected, moving up (direction -1) gives (0 - 1 + 3) % 3
        // = 2, the last row. Adding the count keeps the left side of the modulo non-negative.
        var index = selectedItemIndex < 0
            ? 0
            : (selectedItemIndex + direction + buildingItems.Count) % buildingItems.Count;
        SelectItem(index);
    }

    private void SelectItem(int index)
    {
        // A missing, inactive or non-interactable button leaves the selection unchanged.
        var button = GetBuildingItemButton(index);
        if (button == null || !button.IsInteractable())
        {
            return;
        }

        button.Select();
        // Selection goes through the row's own click handler, so keyboard selection and mouse
        // clicks share the same SelectBuilding or SelectUpgrade path.
        button.onClick.Invoke();
    }

    private void SelectAdjacentTab(int direction)
    {
        var tabIndex = (int)selectedTab;
        // Tries each tab at most once, moving in the given direction and skipping locked ones.
        // Example: from Surface (0) going left gives (0 - 1 + 3) % 3 = 2, Upgrades; if that is
        // locked, Mine (1) is tried next. If no other tab is unlocked, the loop comes back to the
        // current tab and reselects it.
        for (var i = 0; i < (int)Tab.Upgrades + 1; i++)
        {
            tabIndex = (tabIndex + direction + ((int)Tab.Upgrades + 1)) % ((int)Tab.Upgrades + 1);
            var tab = (Tab)tabIndex;
            if (!IsTabUnlocked(tab))
            {
                continue;
            }

            SelectTab(tab);
            return;
        }
    }


    private void RefreshSelection()
    {
        if (selectedUpgrade != UpgradeKind.None)
        {
            RefreshUpgradeSelection();
            UIKeyboardNavigation.Refresh(this);
            return;
        }

        // With neither an upgrade nor a building selected, the preview is emptied.
        if (selectedBuilding == null)
        {
            ClearSelection();
            UIKeyboardNavigation.Refresh(this);
            return;
        }

        _previewTitle.text = selectedBuilding.Name;
        _previewIcon.sprite = selectedBuilding.Icon;
        _previewIcon.enabled = selectedBuilding.Icon != null;
        upgradeDetails.gameObject.SetActive(false);
        ClearPriceItems();
        // Affordability comes from CanAfford, which adds up repeated items. The red markings below
        // compare each cost line on its own, so the button can be disabled without any line shown
        // in red.
        var canAfford = CanAfford(selectedBuilding);

        // A zero or negative money cost produces no money line.
        if (selectedBuilding.MoneyCost > 0)
        {
            var priceItem = CreatePriceItem();
            var count = priceItem.Text("Count");
            count.text = selectedBuilding.MoneyCost.ToString();

            if (ForgeManager.I.Money < selectedBuilding.MoneyCost)
            {
                count.color = Color.red;
            }
        }

        foreach (var cost in selectedBuilding.ItemCosts)
        {
            var priceItem = CreatePriceItem();
            var icon = priceItem.Image("Icon");
            var count = priceItem.Text("Count");
            icon.sprite = cost.item.Icon;
            count.text = cost.amount.ToString();

            if (Core.Foundation.SingletonMono<Storage>.I.GetAmount(cost.item) < cost.amount)
            {
                count.color = Color.red;
            }
        }

        // The button only becomes interactive when CanAfford is true. It stays false for a
        // building with a null or non-positive item cost.
        _previewButton.interactable = canAfford;
        UIKeyboardNavigation.Refresh(this);
    }

    private void RefreshUpgradeSelection()
    {
        var level = GetUpgradeLevel(selectedUpgrade);
        var maxLevel = GetUpgradeMaxLevel(selectedUpgrade);
        _previewTitle.text = GetUpgradeTitle(selectedUpgrade);
        _previewIcon.sprite = GetUpgradeIcon(selectedUpgrade);
        _previewIcon.enabled = _previewIcon.sprite != null;
        upgradeDetails.gameObject.SetActive(true);
        ClearPriceItems();

        // A missing lantern is checked before the level. Its row shows an unavailable message even
        // if its level value is already at maximum.
        if (selectedUpgrade == UpgradeKind.Lantern && !playerLantern.HasLantern)
        {
            upgradeDetails.text = "Фонарь ещё не получен";
            _previewButtonText.text = "НЕДОСТУПНО";
            _previewButton.interactable = false;
            return;
        }

        // At or above the maximum, only the final stats are shown, with no price lines, and the
        // button is disabled.
        if (level >= maxLevel)
        {
            upgradeDetails.text = GetMaxUpgradeDetails(selectedUpgrade, level, maxLevel);
            _previewButtonText.text = "МАКСИМУМ";
            _previewButton.interactable = false;
            return;
        }

        // Example: pickaxe at level 1 targets level 2, which GetUpgradePrice prices at 35 money
        // plus 3 of ironItem.
        var targetLevel = level + 1;
        var price = GetUpgradePrice(selectedUpgrade, targetLevel);

        upgradeDetails.text = GetUpgradeDetails(selectedUpgrade, level, targetLevel, maxLevel);

        // The null item marks this as the money line, and CreatePriceLine leaves its icon as the
        // template has it. A zero amount adds no line.
        CreatePriceLine(price.Money, null, ForgeManager.I.Money >= price.Money);

        foreach (var cost in price.Items)
        {
            var hasItem = cost.Item != null && Core.Foundation.SingletonMono<Storage>.I.Has(cost.Item, cost.Amount);
            CreatePriceLine(cost.Amount, cost.Item, hasItem);
        }

        // Restores the upgrade label, since an earlier unavailable or maxed-out state may have
        // replaced the button text.
        _previewButtonText.text = "УЛУЧШИТЬ";
        _previewButton.interactable = CanAfford(price);
    }

    private string GetUpgradeTitle(UpgradeKind upgrade)
    {
        return upgrade switch
        {
            UpgradeKind.Pickaxe => "Кирка",
            UpgradeKind.Lantern => "Свет",
            UpgradeKind.Inventory => "Инвентарь",
            _ => string.Empty,
        };
    }

    private Sprite GetUpgradeIcon(UpgradeKind upgrade)
    {
        return upgrade switch
        {
            UpgradeKind.Pickaxe => pickaxeUpgradeIcon,
            UpgradeKind.Lantern => lanternUpgradeIcon,
            UpgradeKind.Inventory => inventoryUpgradeIcon,
            _ => null,
        };
    }

    /// <summary>
    /// Builds the text shown for the current level against the maximum, plus the change the next
    /// level brings. For the pickaxe it shows the current PickaxePower next to the target level
    /// number, and for the inventory it shows the current Capacity and Capacity + 1.
    /// </summary>
    private string GetUpgradeDetails(UpgradeKind upgrade, int level, int nextLevel, int maxLevel)
    {
        return upgrade switch
        {
            UpgradeKind.Pickaxe => $"Уровень {level}/{maxLevel}\n" +
                                   $"Сила удара: {playerMiner.PickaxePower} → {nextLevel}",
            UpgradeKind.Lantern => $"Уровень {level}/{maxLevel}\n" +
                                   "Время работы: " +
                                   $"{playerLantern.DurationSeconds} → " +
                                   $"{PlayerLantern.GetDurationSecondsForLevel(nextLevel)} сек.",
            UpgradeKind.Inventory => $"Уровень {level}/{maxLevel}\n" +
                                     $"Вместимость: {Inventory.I.Capacity} → " +
                                     $"{Inventory.I.Capacity + 1}",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Same layout as GetUpgradeDetails, without the arrow to a next value, followed by a
    /// fully-upgraded line.
    /// </summary>
    private string GetMaxUpgradeDetails(UpgradeKind upgrade, int level, int maxLevel)
    {
        return upgrade switch
        {
            UpgradeKind.Pickaxe => $"Уровень {level}/{maxLevel}\n" +
                                   $"Сила удара: {playerMiner.PickaxePower}\n" +
                                   "Улучшено полностью",
            UpgradeKind.Lantern => $"Уровень {level}/{maxLevel}\n" +
                                   $"Время работы: {playerLantern.DurationSeconds} сек.\n" +
                                   "Улучшено полностью",
            UpgradeKind.Inventory => $"Уровень {level}/{maxLevel}\n" +
                                     $"Вместимость: {Inventory.I.Capacity}\n" +
                                     "Инвентарь улучшен полностью",
            _ => string.Empty,
        };
    }

    private void CreatePriceLine(int amount, Item item, bool enough)
    {
        // Zero or negative amounts produce no line. For example, the zero money of an out-of-range
        // price adds nothing.
        if (amount <= 0)
        {
            return;
        }

        var priceItem = CreatePriceItem();
        var count = priceItem.Text("Count");
        if (item != null)
        {
            var icon = priceItem.Image("Icon");
            icon.sprite = item.Icon;
        }

        count.text = amount.ToString();

        // Only the count text turns red. The template's color is left as is when the player has
        // enough.
        if (!enough)
        {
            count.color = Color.red;
        }
    }

    private UIScope CreatePriceItem()
    {
        var item = Instantiate(_uiScopePricePreview, parentPricesPreview);
        item.gameObject.SetActive(true);
        // Tracked so that ClearPriceItems can remove it on the next refresh.
        priceItems.Add(item.gameObject);
        return item;
    }

    private void ClearPriceItems()
    {
        foreach (var item in priceItems)
        {
            item.SetActive(false);
            Destroy(item);
        }

        priceItems.Clear();
    }

    private void RefreshPlayerSummary()
    {
        RefreshMoney();
        RebuildStorageSummary();
        RebuildPortableSummary();
    }

    private void RefreshMoney()
    {
        moneyText.text = ForgeManager.I.Money.ToString();
    }

    /// <summary>
    /// Also called when money goes down. The HUD effect only plays on an increase after
    /// initialization, for example from 40 to 55, but never from 55 to 40.
    /// </summary>
    private void OnMoneyChanged()
    {
        var money = ForgeManager.I.Money;
        if (playerSummaryInitialized && money > previousMoney)
        {
            Core.Infrastructure.Foundation.Singleton<HUD>.I.PlayStocksMoneyAddedEffect();
        }

        previousMoney = money;
        RefreshMoney();
        // Rechecks affordability against the new balance for whatever is currently previewed.
        RefreshSelection();
    }

    private void OnStorageChanged()
    {
        // The total is read before the rebuild and compared afterwards. A change that keeps the
        // total the same, such as swapping one item for another, plays no effect.
        var storageAmount = GetStorageAmount();
        RebuildStorageSummary();
        if (playerSummaryInitialized && storageAmount > previousStorageAmount)
        {
            Core.Infrastructure.Foundation.Singleton<HUD>.I.PlayStocksStorageAddedEffect();
        }

        previousStorageAmount = storageAmount;
        RefreshSelection();
    }

    /// <summary>
    /// Unlike the money and storage handlers, this one does not refresh the preview selection.
    /// </summary>
    private void OnPortableChanged()
    {
        var portableAmount = GetPortableAmount();
        RebuildPortableSummary();
        if (playerSummaryInitialized && portableAmount > previousPortableAmount)
        {
            Core.Infrastructure.Foundation.Singleton<HUD>.I.PlayStocksPortableAddedEffect();
        }

        previousPortableAmount = portableAmount;
    }

    private void CapturePlayerSummaryState()
    {
        previousMoney = ForgeManager.I.Money;
        previousStorageAmount = GetStorageAmount();
        previousPortableAmount = GetPortableAmount();
    }

    /// <summary>
    /// Adds up amounts across all storage stacks, ignoring empty and item-less ones. Example:
    /// stacks of 5 and 3 give 8.
    /// </summary>
    private static int GetStorageAmount()
    {
        var total = 0;
        foreach (var stack in Core.Foundation.SingletonMono<Storage>.I.Stacks)
        {
            if (stack.item != null && stack.amount > 0)
            {
                total += stack.amount;
            }
        }

        return total;
    }

    /// <summary>
    /// Counts non-null entries in the portable building list, so three copies of the same building
    /// count as 3.
    /// </summary>
    private int GetPortableAmount()
    {
        var total = 0;
        foreach (var building in buildingPlayer.Buildings)
        {
            if (building != null)
            {
                total++;
            }
        }

        return total;
    }

    private void RebuildStorageSummary()
    {
        ClearSummaryItems(storageSummaryItems);

        // Stacks of the same item are merged into one row. Example: two iron stacks of 5 and 3
        // show as a single "x8" row.
        var amounts = new Dictionary<Item, int>();
        foreach (var stack in Core.Foundation.SingletonMono<Storage>.I.Stacks)
        {
            if (stack.item == null || stack.amount <= 0)
            {
                continue;
            }

            amounts.TryGetValue(stack.item, out var current);
            amounts[stack.item] = current + stack.amount;
        }

        foreach (var pair in amounts)
        {
            CreateSummaryItem(storageItemsRoot, pair.Key.Icon, pair.Key.Title, pair.Value, storageSummaryItems);
        }

        // The empty-state object is shown only when no row was created.
        storageEmptyState.SetActive(storageSummaryItems.Count == 0);
        Core.Infrastructure.Foundation.Singleton<HUD>.I.RefreshStocksLayout();
    }

    private void RebuildPortableSummary()
    {
        ClearSummaryItems(portableSummaryItems);

        // Repeated buildings are grouped into one row with their count, so two identical entries
        // show as "x2".
        var amounts = new Dictionary<Building, int>();
        foreach (var building in buildingPlayer.Buildings)
        {
            if (building == null)
            {
                continue;
            }

            amounts.TryGetValue(building, out var current);
            amounts[building] = current + 1;
        }

        foreach (var pair in amounts)
        {
            CreateSummaryItem(portableItemsRoot, pair.Key.Icon, pair.Key.Name, pair.Value, portableSummaryItems);
        }

        portableEmptyState.SetActive(portableSummaryItems.Count == 0);
        Core.Infrastructure.Foundation.Singleton<HUD>.I.RefreshStocksLayout();
    }

    private void CreateSummaryItem(Transform parent, Sprite icon, string title, int amount,
        List<GameObject> items)
    {
        var item = Instantiate(summaryItemTemplate, parent);
        item.gameObject.SetActive(true);
        item.Image("Icon").sprite = icon;
        item.Text("Name").text = title;
        item.Text("Count").text = $"x{amount}";
        items.Add(item.gameObject);
    }

    private void ClearSummaryItems(List<GameObject> items)
    {
        foreach (var item in items)
        {
            item.SetActive(false);
            Destroy(item);
        }

        items.Clear();
    }

    /// <summary>
    /// The frame check comes before every other test, so even a call that is rejected later still
    /// uses up this frame's action.
    /// </summary>
    private void OnPreviewButtonClicked()
    {
        if (primaryActionFrame == Time.frameCount)
        {
            return;
        }
        primaryActionFrame = Time.frameCount;

        if (!IsTabUnlocked(selectedTab))
        {
            return;
        }

        if (selectedTab == Tab.Upgrades)
        {
            PurchaseSelectedUpgrade();
            return;
        }

        if (selectedBuilding == null)
        {
            return;
        }

        // Nothing is spent on the Surface tab. Affordability is only checked, then the menu closes
        // and the building goes to BuildingSystem for placement at the player's position. The
        // public Spend methods are how other code can charge for a building.
        if (selectedTab == Tab.Surface)
        {
            if (!CanAfford(selectedBuilding))
            {
                RefreshSelection();
                return;
            }

            var placementBuilding = selectedBuilding;
            // Closing first releases the captured input block before placement begins.
            Close();
            BuildingSystem.I.BeginPlacement(placementBuilding, buildingPlayer.transform.position);
            return;
        }

        // On the Mine tab, paying and adding the building to buildingPlayer happen together. A
        // failed payment only refreshes the preview to show what is missing.
        if (!TrySpend(selectedBuilding))
        {
            RefreshSelection();
            return;
        }

        buildingPlayer.AddBuilding(selectedBuilding);
        RefreshSelection();
    }

    private void PurchaseSelectedUpgrade()
    {
        if (selectedUpgrade == UpgradeKind.None)
        {
            return;
        }

        if (selectedUpgrade == UpgradeKind.Lantern && !playerLantern.HasLantern)
        {
            RefreshSelection();
            return;
        }

        var currentLevel = GetUpgradeLevel(selectedUpgrade);
        var targetLevel = currentLevel + 1;
        // Refuses to go past the maximum, matching the disabled button that
        // RefreshUpgradeSelection shows.
        if (targetLevel > GetUpgradeMaxLevel(selectedUpgrade))
        {
            return;
        }

        var price = GetUpgradePrice(selectedUpgrade, targetLevel);
        if (!TrySpend(price))
        {
            RefreshSelection();
            return;
        }

        // Runs only after the payment succeeded. RefreshSelection then reads the new level and
        // shows the next price or the maximum state.
        UpgradeSelectedCharacterAction();
        RefreshSelection();
    }

    private void UpgradeSelectedCharacterAction()
    {
        switch (selectedUpgrade)
        {
            case UpgradeKind.Pickaxe:
                CharacterActions.I.UpgradePickaxe();
                break;
            case UpgradeKind.Lantern:
                CharacterActions.I.UpgradeLantern();
                break;
            case UpgradeKind.Inventory:
                CharacterActions.I.UpgradeInventory();
                // This menu keeps the inventory level itself, so it is increased here alongside
                // the character action.
                inventoryLevel += 1;
                break;
        }

        SoundManager.I.PlaySound(SoundID.Buy);
    }

    private int GetUpgradeLevel(UpgradeKind upgrade)
    {
        return upgrade switch
        {
            UpgradeKind.Pickaxe => playerMiner.PickaxeLevel,
            UpgradeKind.Lantern => playerLantern.LanternLevel,
            UpgradeKind.Inventory => inventoryLevel,
            _ => 0,
        };
    }

    private int GetUpgradeMaxLevel(UpgradeKind upgrade)
    {
        return upgrade switch
        {
            UpgradeKind.Pickaxe => PlayerMiner.MaxPickaxeLevel,
            UpgradeKind.Lantern => PlayerLantern.MaxLanternLevel,
            UpgradeKind.Inventory => MaxInventoryLevel,
            _ => 0,
        };
    }

    /// <summary>
    /// Prices are keyed by the level being bought. Pickaxe has prices for levels 2 to 4, lantern
    /// for 2 and 3, and inventory for 2 and 3 with money only. Any other level gets a zero price,
    /// which CanAfford rejects.
    /// </summary>
    private HardcodedUpgradePrice GetUpgradePrice(UpgradeKind upgrade, int targetLevel)
    {
        switch (upgrade)
        {
            case UpgradeKind.Pickaxe:
                return targetLevel switch
                {
                    2 => new HardcodedUpgradePrice(35,
                        new HardcodedItemCost(ironItem, 3)),
                    3 => new HardcodedUpgradePrice(90,
                        new HardcodedItemCost(ironItem, 8),
                        new HardcodedItemCost(coalItem, 4)),
                    4 => new HardcodedUpgradePrice(180,
                        new HardcodedItemCost(ironItem, 12),
                        new HardcodedItemCost(coalItem, 8)),
                    _ => new HardcodedUpgradePrice(0),
                };
            case UpgradeKind.Lantern:
                return targetLevel switch
                {
                    2 => new HardcodedUpgradePrice(30,
                        new HardcodedItemCost(coalItem, 4)),
                    3 => new HardcodedUpgradePrice(90,
                        new HardcodedItemCost(coalItem, 10),
                        new HardcodedItemCost(ironItem, 2)),
                    _ => new HardcodedUpgradePrice(0),
                };
            case UpgradeKind.Inventory:
                return targetLevel switch
                {
                    2 => new HardcodedUpgradePrice(40),
                    3 => new HardcodedUpgradePrice(100),
                    _ => new HardcodedUpgradePrice(0),
                };
            default:
                return new HardcodedUpgradePrice(0);
        }
    }

    private bool CanAfford(HardcodedUpgradePrice price)
    {
        // A price with no positive money component never counts as affordable, so the zero price
        // for an unlisted level cannot be bought.
        if (price.Money <= 0 || ForgeManager.I.Money < price.Money)
        {
            return false;
        }

        foreach (var cost in price.Items)
        {
            // Each item line is checked separately. A null item or a non-positive amount makes the
            // whole price unaffordable.
            if (cost.Item == null || cost.Amount <= 0 || !Core.Foundation.SingletonMono<Storage>.I.Has(cost.Item, cost.Amount))
            {
                return false;
            }
        }

        return true;
    }

    private bool TrySpend(HardcodedUpgradePrice price)
    {
        if (!CanAfford(price))
        {
            return false;
        }

        // Money is taken first, then each item line is removed from storage. The sound is played
        // by UpgradeSelectedCharacterAction, not here.
        ForgeManager.I.Money -= price.Money;
        foreach (var cost in price.Items)
        {
            Core.Foundation.SingletonMono<Storage>.I.TryRemove(cost.Item, cost.Amount);
        }

        return true;
    }

    private readonly struct HardcodedItemCost
    {
        public HardcodedItemCost(Item item, int amount)
        {
            Item = item;
            Amount = amount;
        }

        public Item Item { get; }
        public int Amount { get; }
    }

    private readonly struct HardcodedUpgradePrice
    {
        /// <summary>
        /// With params, a call with only a money amount gets an empty array, so Items is an empty
        /// list rather than null.
        /// </summary>
        public HardcodedUpgradePrice(int money, params HardcodedItemCost[] items)
        {
            Money = money;
            Items = items;
        }

        public int Money { get; }
        public IReadOnlyList<HardcodedItemCost> Items { get; }
    }


    private bool CanAfford(Building building)
    {
        return CanAfford(building, out _);
    }

    /// <summary>
    /// Also returns the item costs added up per item for TrySpend to remove. Example: two cost
    /// lines of 2 and 3 of the same item become one requirement of 5, checked with a single Has
    /// call.
    /// </summary>
    private bool CanAfford(Building building, out Dictionary<Item, int> itemCostTotals)
    {
        itemCostTotals = new Dictionary<Item, int>();
        // The dictionary is created before any early return, so callers always receive a non-null
        // one, though it may be incomplete when the result is false.
        if (building == null || ForgeManager.I.Money < building.MoneyCost)
        {
            return false;
        }

        foreach (var cost in building.ItemCosts)
        {
            if (cost.item == null || cost.amount <= 0)
            {
                return false;
            }

            itemCostTotals.TryGetValue(cost.item, out var current);
            itemCostTotals[cost.item] = current + cost.amount;
        }

        foreach (var pair in itemCostTotals)
        {
            if (!Core.Foundation.SingletonMono<Storage>.I.Has(pair.Key, pair.Value))
            {
                return false;
            }
        }

        return true;
    }

    private bool TrySpend(Building building)
    {
        if (!CanAfford(building, out var itemCostTotals))
        {
            return false;
        }

        // Money and the summed item totals are taken only after the full check passed, then the
        // purchase sound plays.
        ForgeManager.I.Money -= building.MoneyCost;
        foreach (var pair in itemCostTotals)
        {
            Core.Foundation.SingletonMono<Storage>.I.TryRemove(pair.Key, pair.Value);
        }

        SoundManager.I.PlaySound(SoundID.Buy);
        return true;
    }

    /// <summary>
    /// Public entry point that charges for a building and reports whether it was paid.
    /// </summary>
    public bool Spend(Building building)
    {
        return TrySpend(building);
    }

    /// <summary>
    /// Charges for the currently selected building and ignores the result. A null selection fails
    /// inside CanAfford.
    /// </summary>
    public void Spend()
    {
        TrySpend(selectedBuilding);
    }

    public void UnlockForgeConstruction()
    {
        UnlockTab(Tab.Surface);
    }

    public void UnlockMineConstruction()
    {
        UnlockTab(Tab.Mine);
    }

    public void UnlockUpgrades()
    {
        UnlockTab(Tab.Upgrades);
    }

    /// <summary>
    /// Unlocking only sets flags. The tab's content is rebuilt right away only when the window is
    /// open and this tab is already the selected one.
    /// </summary>
    private void UnlockTab(Tab tab)
    {
        switch (tab)
        {
            case Tab.Surface:
                forgeConstructionUnlocked = true;
                break;
            case Tab.Mine:
                mineConstructionUnlocked = true;
                break;
            case Tab.Upgrades:
                upgradesUnlocked = true;
                break;
        }

        RefreshTabButtons();
        if (window.activeSelf && selectedTab == tab)
        {
            SelectTab(tab);
        }
    }

    private bool IsTabUnlocked(Tab tab)
    {
        return tab switch
        {
            Tab.Surface => forgeConstructionUnlocked,
            Tab.Mine => mineConstructionUnlocked,
            Tab.Upgrades => upgradesUnlocked,
            _ => false,
        };
    }

    private void RefreshTabButtons()
    {
        // The current tab's button is made non-interactive along with any locked tab, so only
        // other unlocked tabs can be clicked.
        surfaceTabButton.interactable = forgeConstructionUnlocked && selectedTab != Tab.Surface;
        mineTabButton.interactable = mineConstructionUnlocked && selectedTab != Tab.Mine;
        upgradesTabButton.interactable = upgradesUnlocked && selectedTab != Tab.Upgrades;
    }

    private void ClearTabContent()
    {
        ClearBuildingItems();
        ClearSelection();
        // Clears the action label as well, since no tab content is being shown.
        _previewButtonText.text = string.Empty;
    }

    public void Open()
    {
        // The menu can only be opened while the area mode is Surface. Otherwise the call does
        // nothing.
        if (GameModeController.I.Area.State != AreaMode.Surface)
        {
            return;
        }

        // Input is captured only when moving from hidden to shown, so calling Open again on an
        // open window keeps the original recorded state.
        if (!window.activeSelf)
        {
            CaptureAndBlockInput();
        }

        window.SetActive(true);
        openedFrame = Time.frameCount;
        RefreshPlayerSummary();
        // Reopening goes back to the last selected tab and rebuilds it from current data. A tab
        // that is still locked leaves the content empty.
        if (IsTabUnlocked(selectedTab))
        {
            SelectTab(selectedTab);
        }
        else
        {
            RefreshTabButtons();
            ClearTabContent();
        }

        UIKeyboardNavigation.Open(this, window, Close, GetPreferredSelectable());
    }

    public void Close()
    {
        UIKeyboardNavigation.Close(this);
        window.SetActive(false);
        RestoreInputState();
    }

    public void Toggle()
    {
        if (window.activeSelf)
        {
            Close();
            return;
        }

        Open();
    }

    /// <summary>
    /// Focus goes to the first item row if possible, then to the first interactive tab button, and
    /// to the close button last.
    /// </summary>
    private Selectable GetPreferredSelectable()
    {
        var firstItemButton = GetBuildingItemButton(0);
        if (firstItemButton != null && firstItemButton.IsInteractable())
        {
            return firstItemButton;
        }

        if (surfaceTabButton.IsInteractable())
        {
            return surfaceTabButton;
        }

        if (mineTabButton.IsInteractable())
        {
            return mineTabButton;
        }

        if (upgradesTabButton.IsInteractable())
        {
            return upgradesTabButton;
        }

        return closeButton;
    }

    private Button GetBuildingItemButton(int index)
    {
        // Returns null for -1 and other out-of-range indices, and for rows that are destroyed or
        // inactive, so callers can pass selectedItemIndex directly.
        if (index < 0 || index >= buildingItems.Count)
        {
            return null;
        }

        var item = buildingItems[index];
        if (item == null || !item.activeInHierarchy)
        {
            return null;
        }

        var scope = item.GetComponent<UIScope>();
        return scope != null ? scope.Button("Button") : null;
    }

    private void CaptureAndBlockInput()
    {
        // Does nothing if input is already captured or there is no input controller, in which case
        // RestoreInputState will also do nothing.
        if (inputBlockCaptured || PlayerInputController.I == null)
        {
            return;
        }

        inputWasBlocked = PlayerInputController.I.IsInputBlocked;
        inputBlockCaptured = true;
        // Current character actions are stopped before input is blocked.
        CharacterActions.I?.Stop();
        PlayerInputController.I.SetBlockInput(true, true);
    }

    private void RestoreInputState()
    {
        if (!inputBlockCaptured)
        {
            return;
        }

        if (PlayerInputController.I != null)
        {
            // Puts back whether input was blocked before opening, instead of always unblocking it.
            PlayerInputController.I.SetBlockInput(inputWasBlocked, true);
        }

        inputBlockCaptured = false;
    }
}
