/// <summary>
/// Two values, Mine and Surface; Mine is the default zero.
/// </summary>
public enum AreaMode
{
    Mine,
    Surface
}
