/*
 * Thin front for the gameplay HUD: it shows and hides the player building indicator, the lantern
 * gauge and the depth readout, and updates their sprite, fill and text. It passes stocks, mine run
 * summary and mine rescue calls straight to their own components. Every widget is a scene
 * reference assigned in the inspector, so each method only flips a GameObject or sets a value on
 * it. Callers reach the single instance through the Singleton base.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HUD : Core.Infrastructure.Foundation.Singleton<HUD>
{
    [SerializeField] private GameObject playerBuilding;
    [SerializeField] private Image playerBuildingImage;
    [SerializeField] private TMP_Text playerBuildingCount;
    [Header("Lantern")]
    [SerializeField] private GameObject lantern;
    [SerializeField] private Image lanternFill;
    [SerializeField] private TMP_Text lanternTime;
    [Header("Depth")]
    [SerializeField] private GameObject depth;
    [SerializeField] private TMP_Text depthValue;
    [Header("Stocks")]
    [SerializeField] private StockHud stocks;
    [Header("Mine Run Summary")]
    [SerializeField] private MineRunSummaryWindow mineRunSummary;
    [Header("Mine Rescue")]
    [SerializeField] private MineRescueUI mineRescue;

    /// <summary>
    /// Activates the indicator and sets sprite and count in one call; preserveAspect keeps the
    /// sprite's proportions inside the image rect instead of stretching it.
    /// </summary>
    public void ShowPlayerBuilding(Sprite sprite, int count)
    {
        playerBuilding.SetActive(true);
        playerBuildingImage.sprite = sprite;
        playerBuildingCount.text = count.ToString();

        playerBuildingImage.preserveAspect = true;
    }

    public void HidePlayerBuilding()
    {
        playerBuilding.SetActive(false);
    }

    /// <summary>
    /// This overload only re-activates the indicator, so it shows whatever sprite and count were
    /// last set.
    /// </summary>
    public void ShowPlayerBuilding()
    {
        playerBuilding.SetActive(true);
    }

    public void SetPlayerBuildingImage(Sprite sprite)
    {
        playerBuildingImage.sprite = sprite;
    }

    public void SetPlayerBuildingCount(int count)
    {
        playerBuildingCount.text = count.ToString();
    }

    /// <summary>
    /// Image.fillAmount expects 0..1, so the fill is clamped first, e.g. 1.3 becomes 1 and -0.2
    /// becomes 0; the label combines the level and the whole seconds.
    /// </summary>
    public void ShowLantern(float fill, int seconds, int level)
    {
        lantern.SetActive(true);
        lanternFill.fillAmount = Mathf.Clamp01(fill);
        lanternTime.text = $"УР. {level}  {seconds}с";
    }

    public void HideLantern() => lantern.SetActive(false);

    public void ShowDepth()
    {
        depth.SetActive(true);
    }

    public void HideDepth()
    {
        depth.SetActive(false);
    }

    public void SetDepth(int meters)
    {
        // Negative depths are shown as 0, e.g. -4 displays as "0 м".
        depthValue.text = $"{Mathf.Max(0, meters)} м";
    }

    /// <summary>
    /// Only forwards the data; whether the run is a new record is decided by the caller.
    /// </summary>
    public void ShowMineRunSummary(System.Collections.Generic.IReadOnlyDictionary<Item, int> collectedResources,
        int runDepth, int allTimeMaxDepth, bool isNewRecord)
    {
        mineRunSummary.Show(collectedResources, runDepth, allTimeMaxDepth, isNewRecord);
    }

    public void ShowMineRescue()
    {
        mineRescue.Show();
    }

    public void HideMineRescue()
    {
        mineRescue.Hide();
    }

    /// <summary>
    /// Forwards to TryOpenConfirmation, so MineRescueUI decides whether the confirmation actually
    /// opens.
    /// </summary>
    public void OpenMineRescueConfirmation()
    {
        mineRescue.TryOpenConfirmation();
    }

    /// <summary>
    /// All stocks members below forward one-to-one to the StockHud component with no extra logic.
    /// </summary>
    public void ShowStocks() => stocks.Show();
    public void HideStocks() => stocks.Hide();
    public void SetStocksVisible(bool visible) => stocks.SetVisible(visible);
    public void ExpandStocks() => stocks.Expand();
    public void CollapseStocks() => stocks.Collapse();
    public void ToggleStocks() => stocks.Toggle();
    public void SetStocksExpanded(bool expanded) => stocks.SetExpanded(expanded);
    public void NotifyStocks() => stocks.Notify();
    public void ClearStocksNotification() => stocks.ClearNotification();
    public void SetStocksNotification(bool visible) => stocks.SetNotification(visible);
    public void PlayStocksMoneyAddedEffect() => stocks.PlayMoneyAddedEffect();
    public void PlayStocksStorageAddedEffect() => stocks.PlayStorageAddedEffect();
    public void PlayStocksPortableAddedEffect() => stocks.PlayPortableAddedEffect();
    public void RefreshStocksLayout() => stocks.RefreshLayout();
}
