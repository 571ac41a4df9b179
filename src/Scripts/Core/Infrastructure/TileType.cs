/// <summary>
/// Terrain kinds of a tile, with None as the zero value.
/// </summary>
public enum TileType
{
    None,
    Dirt,
    Stone,
    DeepStone,
    Grass,
}
