/*
 * Recipe asset binding a crafting station and a result item to a list of ingredients, each an item
 * with an inspector-enforced amount of at least 1. It is exposed through read-only properties.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class RecipeIngredient
{
    [SerializeField] private Item _item;
    [SerializeField, Min(1)] private int _amount = 1;

    public Item Item => _item;
    public int Amount => _amount;
}

[CreateAssetMenu(menuName = "Game/Recipe", fileName = "Recipe")]
public class CraftRecipe : ScriptableObject
{
    [SerializeField] private CraftStation station;
    [SerializeField] private Item _result;
    [SerializeField] private List<RecipeIngredient> _ingredients = new();

    public CraftStation Station => station;
    public Item Result => _result;
    public IReadOnlyList<RecipeIngredient> Ingredients => _ingredients;
}
