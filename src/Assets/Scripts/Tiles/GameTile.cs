/*
 * Tilemap tile asset carrying an inspector-set TileType, exposed read-only through ITypedTile.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

[CreateAssetMenu(fileName = "Game Tile", menuName = "Tiles/Game Tile")]
public class GameTile : Tile, ITypedTile
{
    [SerializeField] private TileType _type;

    public TileType Type => _type;
}
