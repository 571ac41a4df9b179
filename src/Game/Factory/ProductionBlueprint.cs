/*
 * Keeps an editable list of craft recipes in an asset and returns the one for a given craft
 * station, or null when none matches.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Game/Production", fileName = "Production")]
public class ProductionBlueprint : ScriptableObject
{
    [SerializeField] private List<CraftRecipe> steps = new();

    public CraftRecipe GetStep(CraftStation station)
    {
        foreach (CraftRecipe step in steps)
        {
            // Null list entries are skipped, and when two recipes share a station the first one in
            // list order wins.
            if (step != null && step.Station == station)
                return step;
        }

        return null;
    }
}
