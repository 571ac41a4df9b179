/// <summary>
/// Names the characters; Horse and Horse1 are separate values.
/// </summary>
public enum Actor
{
    Oakling,
    Longbeard,
    Horse,
    Lumberjack,
    Knight,
    Peasant,
    Horse1
}
