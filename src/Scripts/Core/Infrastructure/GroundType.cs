/// <summary>
/// Three values, Dirt, Stone and DeepStone; Dirt is the default.
/// </summary>
public enum GroundType
{
    Dirt,
    Stone,
    DeepStone,
}
