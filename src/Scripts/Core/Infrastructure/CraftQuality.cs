/// <summary>
/// Four quality values ordered from Rough (0) to Masterwork (3).
/// </summary>
public enum CraftQuality
{
	Rough,
	Standard,
	Fine,
	Masterwork,
}
