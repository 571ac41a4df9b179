using UnityEngine;
using UnityEngine.Tilemaps;

[CreateAssetMenu(fileName = "Building Tile", menuName = "Tiles/Building Tile")]
public class BuildingTile : Tile, IBuildingTile
{
    [SerializeField] private BuildingType _type;

    public BuildingType Type => _type;
}
