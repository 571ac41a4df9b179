/// <summary>
/// Crafting station kinds, with None as 0, plus an extension that maps each station to a display
/// name and falls back to a generic label for None or any other value.
/// </summary>
public enum CraftStation
{
    None = 0,
    Oven,
    Anvil,
    Workbench,
    Grindstone
}

public static class CraftStationExtensions
{
    public static string GetDisplayName(this CraftStation station)
    {
        switch (station)
        {
            case CraftStation.Oven: return "Печь";
            case CraftStation.Anvil: return "Наковальня";
            case CraftStation.Workbench: return "Верстак";
            case CraftStation.Grindstone: return "Точильный круг";
            default: return "Рабочее место";
        }
    }
}
