/*
 * A building asset for placement: its name and icon, money and item costs, footprint size,
 * alignment, whether it needs a floor, and either a prefab or a tile list. GetTile reads the tile
 * list by the offset of a cell from the building's bottom-left cell.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

[CreateAssetMenu(menuName = "Game/Building", fileName = "Building")]
public class Building : ScriptableObject
{
    [SerializeField] private string buildingName;
    [SerializeField] private Sprite icon;

    [Header("Cost")]
    [SerializeField, Min(0)] private int moneyCost;
    [SerializeField] private List<Storage.Stack> itemCosts = new();

    [Header("Placement")]
    [SerializeField] private Vector2Int size = Vector2Int.one;
    [SerializeField] private BuildingAlignment alignment;
    [SerializeField] private bool requiresFloor = true;
    [Tooltip("Тайлы по строкам снизу вверх, слева направо.")]
    [SerializeField] private List<TileBase> tiles = new();
    [SerializeField] private GameObject prefab;

    public string Name => buildingName;
    public Sprite Icon => icon;
    public int MoneyCost => moneyCost;
    public IReadOnlyList<Storage.Stack> ItemCosts => itemCosts;
    public Vector2Int Size => size;
    public BuildingAlignment Alignment => alignment;
    public bool RequiresFloor => requiresFloor;
    public bool HasPrefab => prefab != null;
    public GameObject Prefab => prefab;

    public TileBase GetTile(int x, int y)
    {
        // Row-major from the bottom-left, e.g. with size 3x2 the cell (1, 1) is index 4; a column
        // outside the width or a missing list entry gives null.
        int index = y * size.x + x;
        return x < size.x && index < tiles.Count ? tiles[index] : null;
    }
}
