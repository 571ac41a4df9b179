public enum CraftStation
{
    Unknown,
    Oven,
    Anvil,
    Workbench,
    Grindstone
}
