/// <summary>
/// Four values: Bellows, Anvil, Workbench and Grindstone, numbered 0 to 3.
/// </summary>
public enum ForgeMinigameType
{
	Bellows,
	Anvil,
	Workbench,
	Grindstone
}
