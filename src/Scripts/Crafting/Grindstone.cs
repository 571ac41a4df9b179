using System.Collections.Generic;
using GamePlay.Interaction;
using UnityEngine;

public class Grindstone : MonoBehaviour, IInteractable
{
    [Header("Sharpening")]
    [SerializeField] private List<CraftRecipe> recipes = new List<CraftRecipe>();

    /// <summary>
    /// Ingredients taken from storage are kept with their qualities, so a cancel returns them
    /// unchanged.
    /// </summary>
    private readonly Dictionary<Item, List<ItemQualityData>> activeIngredients = new Dictionary<Item, List<ItemQualityData>>();
    private CraftRecipe activeRecipe;
    private ItemQualityData activeIngredientQuality;

    public IReadOnlyList<CraftRecipe> Recipes => recipes;
    public bool IsBusy => activeRecipe != null;
    public bool IsInteractable => !IsBusy && GrindstoneUI.I != null;
    public string InteractionPrompt => "Использовать точильный круг";

    /// <summary>
    /// A new settings value is built on every read.
    /// </summary>
    public GrindstoneMinigameSettings MinigameSettings => new GrindstoneMinigameSettings(
        greenZoneCount: 3, greenZoneWidth: 40f, yellowToleranceWidth: 12f, cursorSpeed: 120f,
        requiredGreenHoldTime: 3f, missedGreenPenalty: 0.1f, redMistakePenalty: 0.08f,
        redQualityLossPerSecond: 0.25f);

    private void OnDisable()
    {
        if (GrindstoneUI.I != null)
            GrindstoneUI.I.Close(this);
    }

    public bool Interact(GameObject interactor)
        => IsInteractable && GrindstoneUI.I.Open(this);

    public bool CanStart(CraftRecipe recipe)
    {
        if (IsBusy || recipe == null || recipe.Station != CraftStation.Grindstone || recipe.Result == null)
            return false;

        if (!recipes.Contains(recipe) || recipe.Ingredients.Count == 0)
            return false;

        // Room for the result is checked before any ingredient is taken.
        if (Storage.I == null || !Storage.I.CanAdd(recipe.Result, 1))
            return false;

        foreach (RecipeIngredient ingredient in recipe.Ingredients)
        {
            if (ingredient.Item == null || ingredient.Amount <= 0)
                return false;
        }

        // Amounts are summed per item, so a recipe that lists an item twice needs the total in
        // storage.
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

        foreach (var required in GetIngredientTotals(recipe))
        {
            if (!Storage.I.TryRemove(required.Key, required.Value, out List<ItemQualityData> qualities))
            {
                // If a removal fails partway, the items already removed go back to storage.
                RestoreIngredients();
                return false;
            }

            // Each item appears only once in the totals, so each key is added only once here.
            activeIngredients.Add(required.Key, qualities);
            activeIngredientQuality = activeIngredientQuality.Combine(ItemQualityData.Combine(qualities));
        }

        activeRecipe = recipe;
        return true;
    }

    public bool CompleteCraft(float qualityScore, int mistakeCount)
    {
        if (!IsBusy || Storage.I == null)
            return false;

        CraftRecipe recipe = activeRecipe;
        // If the result does not fit, the craft stays active and keeps its ingredients, so
        // completing it can be tried again.
        if (!Storage.I.TryAdd(recipe.Result, 1, activeIngredientQuality.AddSample(qualityScore)))
            return false;

        activeRecipe = null;
        activeIngredients.Clear();
        activeIngredientQuality = default;
        // The order is told only after the result is in storage.
        if (OrderSystem.I != null)
            OrderSystem.I.OnItemCrafted(recipe.Result, recipe, qualityScore);
        return true;
    }

    // The sharpening was left unfinished: the ingredients go back to storage.
    public void CancelCraft()
    {
        if (!IsBusy)
            return;

        RestoreIngredients();
        activeRecipe = null;
    }

    private void RestoreIngredients()
    {
        foreach (var ingredient in activeIngredients)
            Storage.I.TryAdd(ingredient.Key, ingredient.Value);

        activeIngredients.Clear();
        activeIngredientQuality = default;
    }

    private static Dictionary<Item, int> GetIngredientTotals(CraftRecipe recipe)
    {
        var totals = new Dictionary<Item, int>();
        foreach (RecipeIngredient ingredient in recipe.Ingredients)
        {
            totals.TryGetValue(ingredient.Item, out int current);
            totals[ingredient.Item] = current + ingredient.Amount;
        }

        return totals;
    }
}
