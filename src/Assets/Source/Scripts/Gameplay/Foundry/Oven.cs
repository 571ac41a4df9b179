using System.Collections.Generic;
using GamePlay.Interaction;
using UnityEngine;

/// <summary>
/// The oven's smelting state: its recipe list, the running recipe and the combined quality of the
/// ingredients taken for it.
/// </summary>
public class Oven : MonoBehaviour, IInteractable, ICraftUIClient
{
    [Header("Smelting")]
    [SerializeField] private List<CraftRecipe> recipes = new List<CraftRecipe>();
    [SerializeField] private SpriteRenderer moltenGlow;

    /// <summary>
    /// The recipe and ingredient quality stay set from TryStart until CompleteSmelting succeeds;
    /// IsBusy follows activeRecipe.
    /// </summary>
    private CraftRecipe activeRecipe;
    private ItemQualityData activeIngredientQuality;

    public IReadOnlyList<CraftRecipe> Recipes => recipes;
    public CraftRecipe ActiveRecipe => activeRecipe;
    public bool IsBusy => activeRecipe != null;
    public bool IsInteractable => !IsBusy && CraftUI.I != null;
    public string InteractionPrompt => "Загрузить печь";
    public string WindowTitle => "ПЕЧЬ";
    public string WindowSubtitle => "Выберите металл для плавки";
    public string ReadyStatusText => "Загрузите печь, затем раздуйте мехи";
    public string StartButtonText => "НАЧАТЬ ПЛАВКУ";

    /// <summary>
    /// A new settings object with these fixed values is built on each access.
    /// </summary>
    public BellowsMinigameSettings MinigameSettings => new BellowsMinigameSettings(
        duration: 6f, initialHeat: 0.3f, workingHeatMinimum: 0.55f, workingHeatMaximum: 0.8f,
        heatingRate: 0.5f, coolingRate: 0.1f, airDrainRate: 0.25f, pumpPressAirCost: 0.05f,
        airRefillRate: 0.4f, inertiaBuildDuration: 0.5f, inertiaDecayDuration: 0.8f,
        exhaustionRecoveryAir: 0.5f, coldProgressLossPerSecond: 0.5f, coolingEntryQualityPenalty: 0.1f,
        overheatEntryQualityPenalty: 0.15f, overheatQualityLossPerSecond: 0.2f, extinguishThreshold: 0.05f);

    /// <summary>
    /// Closes any open craft or bellows window for this oven so neither keeps working with a
    /// disabled oven.
    /// </summary>
    private void OnDisable()
    {
        if (CraftUI.I != null)
            CraftUI.I.Close(this);
        if (BellowsUI.I != null)
            BellowsUI.I.Close(this);
    }

    public bool Interact(GameObject interactor)
        => IsInteractable && CraftUI.I.Open(this);

    public static Oven FindClosestBusy(Vector3 position, float radius)
    {
        Oven closest = null;
        // Squared distances avoid square roots, e.g. radius 2 gives a limit of 4 and an oven 1.5
        // away (2.25) qualifies; on a tie the oven found later wins, and null means no busy oven
        // in range.
        float closestDistance = radius * radius;
        foreach (Oven oven in FindObjectsByType<Oven>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            float distance = (oven.transform.position - position).sqrMagnitude;
            if (oven.IsBusy && distance <= closestDistance)
            {
                closest = oven;
                closestDistance = distance;
            }
        }

        return closest;
    }

    public bool CanStart(CraftRecipe recipe)
    {
        if (IsBusy || recipe == null || recipe.Station != CraftStation.Oven || recipe.Result == null)
            return false;

        if (!recipes.Contains(recipe) || recipe.Ingredients.Count == 0)
            return false;

        // Room for one result is checked before any ingredient is taken.
        if (Storage.I == null || !Storage.I.CanAdd(recipe.Result, 1))
            return false;

        foreach (RecipeIngredient ingredient in recipe.Ingredients)
        {
            if (ingredient.Item == null || ingredient.Amount <= 0)
                return false;
        }

        // Totals make an item listed twice count once with its summed amount, e.g. lines of 2 and
        // 3 ore need 5 in storage.
        foreach (var required in GetIngredientTotals(recipe))
        {
            if (!Storage.I.Has(required.Key, required.Value))
                return false;
        }

        return true;
    }

    public bool TryStart(CraftRecipe recipe)
    {
        if (!CanStart(recipe))
            return false;

        // Records what was taken, with its qualities, so a failed removal later in the loop can
        // return it all.
        var removed = new Dictionary<Item, List<ItemQualityData>>();
        var ingredientQuality = new ItemQualityData();
        foreach (var required in GetIngredientTotals(recipe))
        {
            if (!Storage.I.TryRemove(required.Key, required.Value, out List<ItemQualityData> qualities))
            {
                foreach (var ingredient in removed)
                    Storage.I.TryAdd(ingredient.Key, ingredient.Value);
                return false;
            }

            removed.Add(required.Key, qualities);
            // Each item's qualities are combined, then merged into the running total for the whole
            // batch.
            ingredientQuality = ingredientQuality.Combine(ItemQualityData.Combine(qualities));
        }

        activeRecipe = recipe;
        activeIngredientQuality = ingredientQuality;
        return true;
    }

    public void OnCraftStarted(CraftRecipe recipe)
    {
        SetSmeltingProgress(0f);
        SoundManager.I.PlaySound(SoundID.Furnace);
    }

    public void OnCraftUIClosed()
    {
    }

    public void SetSmeltingProgress(float progress)
    {
        if (moltenGlow != null)
            moltenGlow.color = new Color(1f, 1f, 1f, Mathf.Clamp01(progress));
    }

    public bool CompleteSmelting(float qualityScore)
    {
        if (!IsBusy || Storage.I == null)
            return false;

        CraftRecipe recipe = activeRecipe;
        // The result's quality is the ingredient quality with this score added as a sample; if
        // storage refuses the result, the oven stays busy with its recipe and quality kept, so
        // completion can be tried again.
        if (!Storage.I.TryAdd(recipe.Result, 1, activeIngredientQuality.AddSample(qualityScore)))
            return false;

        activeRecipe = null;
        activeIngredientQuality = default;
        SetSmeltingProgress(0f);
        if (OrderSystem.I != null)
            OrderSystem.I.OnItemCrafted(recipe.Result, recipe, qualityScore);
        return true;
    }

    private static Dictionary<Item, int> GetIngredientTotals(CraftRecipe recipe)
    {
        var totals = new Dictionary<Item, int>();
        foreach (RecipeIngredient ingredient in recipe.Ingredients)
        {
            // A missing item leaves current at 0, so the first line for it starts the total.
            totals.TryGetValue(ingredient.Item, out int current);
            totals[ingredient.Item] = current + ingredient.Amount;
        }

        return totals;
    }
}
