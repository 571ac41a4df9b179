/*
 * Tile contract that exposes a BuildingType through its Type property.
 */
using GamePlay.Interaction;

public interface IBuildingTile
{
    BuildingType Type { get; }
}
