/*
 * Keeps the player's money and a cursor over their buildings. Setting Money raises MoneyChanged
 * only when the value really changes. Next and Previous move the cursor with wraparound, and
 * GetCurrentPlayerBuilding reads the building at the cursor.
 */
using Core.Infrastructure.Foundation;
using System;
using System.Collections.Generic;
using UnityEngine;

public class ForgeManager : Singleton<ForgeManager>
{
    public event Action MoneyChanged;

    [SerializeField] private int money;
    public int Money
    {
        get => money;
        set
        {
            if (money == value) return; // Aynı değer gelirse event fırlatmaya gerek yok
            money = value;
            MoneyChanged?.Invoke();     // Değer değişirse alarm veriyoruz
        }
    }

    [SerializeField]private List<Building> playerBuildings;
    public List<Building> PlayerBuildings { get => playerBuildings; set => playerBuildings = value; }
    private int indexPlayerBuilding = 0;

    public Building GetCurrentPlayerBuilding()
    {
        return playerBuildings[indexPlayerBuilding];
    }

    public void NextPlayerBuilding()
    {
        indexPlayerBuilding++;
        // With three buildings, index 2 steps to 3 and wraps back to 0.
        if (indexPlayerBuilding >=  playerBuildings.Count) indexPlayerBuilding = 0;
    }
    public void PreviousPlayerBuilding()
    {
        indexPlayerBuilding--;
        // Stepping back from index 0 wraps to the last building, which is index 2 when there are
        // three.
        if(indexPlayerBuilding < 0) indexPlayerBuilding = playerBuildings.Count - 1;
    }
}
