/// <summary>
/// Two values, Story and Regular; Story is the default zero.
/// </summary>
public enum OrderType
{
    Story,
    Regular
}
