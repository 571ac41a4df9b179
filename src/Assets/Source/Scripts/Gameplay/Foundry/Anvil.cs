/*
 * Holds the anvil's recipe list and at most one crafting job. TryStart validates a recipe through
 * CanStart, removes the summed ingredients from Storage and records their combined quality.
 * CompleteCraft later adds the result with that quality plus a hit score and reports it to
 * OrderSystem. While a recipe is active, the anvil is busy: it cannot be interacted with or start
 * another job.
 */
using System.Collections.Generic;
using Core.Infrastructure.Foundation;
using GamePlay.Interaction;
using UnityEngine;

public class Anvil : Singleton<Anvil>, IInteractable
{
    [Header("Forging")]
    [SerializeField] private List<CraftRecipe> recipes = new();
    [SerializeField, Min(1)] private int successfulHitsRequired = 5;

    /// <summary>
    /// Recipes in reverse order, so the most recently added comes first; rebuilt lazily by Recipes.
    /// </summary>
    private readonly List<CraftRecipe> reversedRecipes = new();
    /// <summary>
    /// Starts at -1 so the first read of Recipes always builds the reversed view.
    /// </summary>
    private int cachedRecipeCount = -1;
    private CraftRecipe activeRecipe;
    private ItemQualityData activeIngredientQuality;

    public IReadOnlyList<CraftRecipe> Recipes
    {
        get
        {
            if (cachedRecipeCount != recipes.Count)
                RebuildRecipeView();

            return reversedRecipes;
        }
    }
    public CraftRecipe ActiveRecipe => activeRecipe;
    /// <summary>
    /// Never below 1.
    /// </summary>
    public int SuccessfulHitsRequired => Mathf.Max(1, successfulHitsRequired);
    public bool IsBusy => activeRecipe != null;
    public bool IsInteractable => !IsBusy && AnvilUI.I != null;
    public string InteractionPrompt => "Использовать наковальню";

    private void OnDisable()
    {
        if (AnvilUI.I != null)
            AnvilUI.I.Close(this);
    }

    public bool Interact(GameObject interactor)
    {
        if (!IsInteractable)
            return false;

        return AnvilUI.I.Open(this);
    }

    public void AddRecipe(CraftRecipe recipe)
    {
        if (recipe == null)
            return;

        recipes.Add(recipe);
        // Marks the reversed view stale so the next read of Recipes rebuilds it.
        cachedRecipeCount = -1;
    }

    private void RebuildRecipeView()
    {
        reversedRecipes.Clear();
        for (int i = recipes.Count - 1; i >= 0; i--)
            reversedRecipes.Add(recipes[i]);

        cachedRecipeCount = recipes.Count;
    }

    public bool CanStart(CraftRecipe recipe)
    {
        if (IsBusy || recipe == null || recipe.Station != CraftStation.Anvil || recipe.Result == null)
            return false;

        // Only recipes registered on this anvil can start, and a recipe with no ingredients is
        // refused.
        if (!recipes.Contains(recipe) || recipe.Ingredients.Count == 0)
            return false;

        if (Storage.I == null)
            return false;

        foreach (var ingredient in recipe.Ingredients)
        {
            if (ingredient.Item == null || ingredient.Amount <= 0)
                return false;
        }

        // Checks per-item totals, so duplicate entries for one item are summed before Storage is
        // asked.
        foreach (var requirement in GetIngredientTotals(recipe))
        {
            if (!Storage.I.Has(requirement.Key, requirement.Value))
                return false;
        }

        return true;
    }

    public bool TryStart(CraftRecipe recipe)
    {
        if (!CanStart(recipe))
            return false;

        var requirements = GetIngredientTotals(recipe);
        var removedIngredients = new Dictionary<Item, List<ItemQualityData>>();
        ItemQualityData ingredientQuality = default;
        foreach (var requirement in requirements)
        {
            // If any removal fails, everything removed so far is put back with its qualities and
            // the start fails.
            if (!Storage.I.TryRemove(requirement.Key, requirement.Value, out var removedQuality))
            {
                RestoreIngredients(removedIngredients);
                return false;
            }

            removedIngredients.Add(requirement.Key, removedQuality);
            // Each item's removed qualities are merged, then folded into the running quality
            // across all items.
            ingredientQuality = ingredientQuality.Combine(ItemQualityData.Combine(removedQuality));
        }

        // Room for the result is checked after the ingredients are taken out, so the space they
        // free counts. If there is no room, the ingredients are restored.
        if (!Storage.I.CanAdd(recipe.Result, 1))
        {
            RestoreIngredients(removedIngredients);
            return false;
        }

        activeRecipe = recipe;
        activeIngredientQuality = ingredientQuality;
        return true;
    }

    public bool CompleteCraft(float qualityScore = 0.65f)
    {
        if (!IsBusy || Storage.I == null)
            return false;

        var completedRecipe = activeRecipe;
        var result = activeRecipe.Result;
        // The hit score is added as one more quality sample on top of the ingredient quality.
        var outputQuality = activeIngredientQuality.AddSample(qualityScore);
        // If the result cannot be added, the recipe stays active and the anvil stays busy, so the
        // call can be retried.
        if (!Storage.I.TryAdd(result, 1, outputQuality))
            return false;

        activeRecipe = null;
        activeIngredientQuality = default;
        if (OrderSystem.I != null)
            OrderSystem.I.OnItemCrafted(result, completedRecipe, qualityScore);
        return true;
    }

    /// <summary>
    /// Example: entries of Iron 2 and Iron 3 for the same item give a single total of Iron 5.
    /// </summary>
    private static Dictionary<Item, int> GetIngredientTotals(CraftRecipe recipe)
    {
        var totals = new Dictionary<Item, int>();
        foreach (var ingredient in recipe.Ingredients)
        {
            totals.TryGetValue(ingredient.Item, out int current);
            totals[ingredient.Item] = current + ingredient.Amount;
        }

        return totals;
    }

    private static void RestoreIngredients(Dictionary<Item, List<ItemQualityData>> ingredients)
    {
        foreach (var ingredient in ingredients)
            Storage.I.TryAdd(ingredient.Key, ingredient.Value);
    }
}
