/*
 * Holds the player's buildings as a list in which copies of one building sit together, plus the
 * selected building. TryBuild places the selection at the player's cell while the area is in Mine
 * mode, as a prefab instance or as tiles, records it under its bottom-left cell and uses up one
 * copy. TryRemove clears what is recorded at the player's cell and returns the copy through
 * AddBuilding. Every change of the list raises Changed and refreshes the HUD in Mine mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.Infrastructure.Foundation;
using UnityEngine;
using UnityEngine.Tilemaps;

public class BuildingPlayer : Singleton<BuildingPlayer>
{
    [SerializeField] private Tilemap groundTilemap;
    [SerializeField] private Tilemap buildingsTilemap;
    [SerializeField] private Transform buildingsRoot;
    [SerializeField] private List<Building> buildings = new();

    /// <summary>
    /// Keyed only by the bottom-left cell, so TryRemove finds a building only when standing on that
    /// cell; Instance is null for tile buildings.
    /// </summary>
    private readonly Dictionary<Vector3Int, (Building Building, GameObject Instance)> placed = new();
    private Building current;

    public event Action Changed;

    public IReadOnlyList<Building> Buildings => buildings;

    public void AddBuilding(Building building, int amount = 1)
    {
        // Inserting after the last copy keeps copies grouped, e.g. [A, A, B] plus A gives [A, A,
        // A, B]; a new building goes to the end.
        int index = buildings.LastIndexOf(building);
        buildings.InsertRange(index < 0 ? buildings.Count : index + 1, Enumerable.Repeat(building, amount));
        if (current == null)
            current = building;
        OnChanged();
    }

    public void NextPlayerBuilding()
    {
        // Moving on from the last copy skips the other copies, so this cycles through kinds, e.g.
        // [A, A, B] goes from A to index 2 (B), then to 3 % 3 = 0 (A); with nothing selected
        // LastIndexOf is -1 and index 0 is chosen.
        current = buildings.Count > 0 ? buildings[(buildings.LastIndexOf(current) + 1) % buildings.Count] : null;
        RefreshHUD();
    }

    public bool TryBuild()
    {
        Vector3Int cell = buildingsTilemap.WorldToCell(transform.position);
        if (current == null || GameModeController.I.Area.State != AreaMode.Mine || !CanBuild(cell, current))
            return false;

        GameObject instance = null;
        if (current.HasPrefab)
            instance = Instantiate(current.Prefab, buildingsTilemap.GetCellCenterWorld(cell), Quaternion.identity, buildingsRoot);
        else
            foreach (Vector3Int at in Cells(cell, current))
                buildingsTilemap.SetTile(at, current.GetTile(at.x - cell.x, at.y - cell.y));

        placed[cell] = (current, instance);
        // Once the last copy is used, the entry that slid into its index becomes the selection,
        // wrapping to the start, e.g. building B from [A, B, C] leaves [A, C] with C selected.
        int index = buildings.IndexOf(current);
        buildings.RemoveAt(index);
        if (!buildings.Contains(current))
            current = buildings.Count > 0 ? buildings[index % buildings.Count] : null;

        SoundManager.I.PlaySound(SoundID.BuildingPlace);
        OnChanged();
        return true;
    }

    public bool TryRemove()
    {
        Vector3Int cell = buildingsTilemap.WorldToCell(transform.position);
        if (!placed.TryGetValue(cell, out var entry))
            return false;

        placed.Remove(cell);
        if (entry.Instance != null)
            Destroy(entry.Instance);
        else
            foreach (Vector3Int at in Cells(cell, entry.Building))
                buildingsTilemap.SetTile(at, null);

        SoundManager.I.PlaySound(SoundID.BuildingRemove);
        // Puts the copy back into the list, which also raises Changed.
        AddBuilding(entry.Building);
        return true;
    }

    public void RefreshHUD()
    {
        if (current == null)
            HUD.I.HidePlayerBuilding();
        else
            HUD.I.ShowPlayerBuilding(current.Icon, buildings.Count(building => building == current));
    }

    // The building's mine cells must be free of ground and buildings, with ground below its bottom row when it needs a floor.
    private bool CanBuild(Vector3Int cell, Building building)
    {
        return Cells(cell, building).All(at => !groundTilemap.HasTile(at) && !buildingsTilemap.HasTile(at) && !placed.ContainsKey(at) &&
               (!building.RequiresFloor || at.y > cell.y || groundTilemap.HasTile(at + Vector3Int.down)));
    }

    // The cells a building takes from its bottom-left cell, by rows from the bottom up.
    private static IEnumerable<Vector3Int> Cells(Vector3Int cell, Building building)
    {
        for (int y = 0; y < building.Size.y; y++)
            for (int x = 0; x < building.Size.x; x++)
                yield return cell + new Vector3Int(x, y, 0);
    }

    private void OnChanged()
    {
        // The HUD is refreshed only in Mine mode, but listeners are told of every change.
        if (GameModeController.I.Area.State == AreaMode.Mine)
            RefreshHUD();
        Changed?.Invoke();
    }
}
