/// <summary>
/// Two values, Bottom and Center; Bottom is the default zero.
/// </summary>
public enum BuildingAlignment
{
	Bottom,
	Center,
}
