/// <summary>
/// Kinds of placeable buildings, with None as the zero value.
/// </summary>
public enum BuildingType
{
	None,
	Ladder,
	Anvil,
	Furnace,
	Chest,
	Workbench
}
