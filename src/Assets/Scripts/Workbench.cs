/*
 * Runs one craft at a time at a workbench. CanStart checks the recipe and the stock, TryStart
 * takes the ingredients out of Storage and records their combined quality, and CompleteCraft adds
 * one result to Storage and tells OrderSystem. The active recipe is the busy state, so TryStart
 * must succeed before CompleteCraft, and a new craft can start only after CompleteCraft clears it.
 * The bench is opened through the shared WorkbenchUI.I.
 */
using Core.Foundation;
using Core.Infrastructure.Foundation;
using System.Collections.Generic;
using GamePlay.Interaction;
using UnityEngine;

public class Workbench : MonoBehaviour, IInteractable
{
    [Header("Assembly")]
    [SerializeField] private List<CraftRecipe> recipes = new List<CraftRecipe>();

    private CraftRecipe activeRecipe;
    private ItemQualityData activeIngredientQuality;

    public IReadOnlyList<CraftRecipe> Recipes => recipes;
    public CraftRecipe ActiveRecipe => activeRecipe;
    public bool IsBusy => activeRecipe != null;
    public bool IsInteractable => !IsBusy && WorkbenchUI.I != null;
    public string InteractionPrompt => "Использовать верстак";

    private void OnDisable()
    {
        if (WorkbenchUI.I != null)
            WorkbenchUI.I.Close(this);
    }

    public bool Interact(GameObject interactor)
        => IsInteractable && WorkbenchUI.I.Open(this);

    public void AddRecipe(CraftRecipe recipe)
    {
        // Null and duplicate recipes are ignored, so each recipe is listed at most once.
        if (recipe == null || recipes.Contains(recipe))
            return;

        recipes.Add(recipe);
    }

    public bool CanStart(CraftRecipe recipe)
    {
        if (IsBusy || recipe == null || recipe.Station != CraftStation.Workbench ||
            recipe.Result == null)
            return false;

        if (!recipes.Contains(recipe) || recipe.Ingredients.Count == 0)
            return false;

        // Room for exactly one result is needed, since CompleteCraft adds one item.
        if (Storage.I == null || !Storage.I.CanAdd(recipe.Result, 1))
            return false;

        foreach (RecipeIngredient ingredient in recipe.Ingredients)
        {
            if (ingredient.Item == null || ingredient.Amount <= 0)
                return false;
        }

        // Totals are used so an item listed twice is checked against its summed amount; for
        // example, 2 plus 3 of one item needs 5 in storage.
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

        var totals = GetIngredientTotals(recipe);
        var removed = new Dictionary<Item, List<ItemQualityData>>();
        var ingredientQuality = new ItemQualityData();

        foreach (var required in totals)
        {
            // If a removal fails after earlier ones succeeded, the items already taken are put
            // back before returning false.
            if (!Storage.I.TryRemove(required.Key, required.Value,
                                     out List<ItemQualityData> qualities))
            {
                RestoreIngredients(removed);
                return false;
            }

            removed.Add(required.Key, qualities);
            ingredientQuality = ingredientQuality.Combine(
                ItemQualityData.Combine(qualities)
            );
        }

        activeRecipe = recipe;
        activeIngredientQuality = ingredientQuality;
        return true;
    }

    public bool CompleteCraft(float qualityScore = 0.65f)
    {
        if (!IsBusy || Storage.I == null)
            return false;

        CraftRecipe recipe = activeRecipe;
        Item result = activeRecipe.Result;
        // The caller's quality score is added as one more sample on top of the combined ingredient
        // quality.
        ItemQualityData resultQuality = activeIngredientQuality.AddSample(qualityScore);

        // If the result does not fit, the craft stays active, so CompleteCraft can be called again
        // later.
        if (!Storage.I.TryAdd(result, 1, resultQuality))
            return false;

        activeRecipe = null;
        activeIngredientQuality = default;

        if (OrderSystem.I != null)
            OrderSystem.I.OnItemCrafted(result, recipe, qualityScore);

        return true;
    }

    private static Dictionary<Item, int> GetIngredientTotals(CraftRecipe recipe)
    {
        var totals = new Dictionary<Item, int>();

        foreach (RecipeIngredient ingredient in recipe.Ingredients)
        {
            // TryGetValue leaves current at 0 for an item not yet counted.
            totals.TryGetValue(ingredient.Item, out int current);
            totals[ingredient.Item] = current + ingredient.Amount;
        }

        return totals;
    }

    private static void RestoreIngredients(
        Dictionary<Item, List<ItemQualityData>> ingredients)
    {
        // Puts each removed item back together with the quality list it was removed with.
        foreach (var ingredient in ingredients)
            Storage.I.TryAdd(ingredient.Key, ingredient.Value);
    }
}
