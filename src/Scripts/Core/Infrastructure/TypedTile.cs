/*
 * Tile contract that exposes a TileType through its Type property.
 */
using GamePlay.Interaction;

public interface ITypedTile
{
    TileType Type { get; }
}
