/// <summary>
/// Turns a craft score into one of four quality tiers and gives each tier a display name and a hex
/// colour string.
/// </summary>
public static class CraftQualityUtility
{
    public static CraftQuality FromScore(float score)
    {
        // Thresholds are tested from the highest down, e.g. 0.8 gives Fine and 0.5 gives Standard;
        // anything under 0.5, negatives included, gives Rough.
        if (score >= 0.9f) return CraftQuality.Masterwork;
        if (score >= 0.75f) return CraftQuality.Fine;
        if (score >= 0.5f) return CraftQuality.Standard;
        return CraftQuality.Rough;
    }

    public static string GetDisplayName(CraftQuality quality)
    {
        switch (quality)
        {
            case CraftQuality.Masterwork: return "Мастерское";
            case CraftQuality.Fine: return "Хорошее";
            case CraftQuality.Standard: return "Обычное";
            // The default also covers any value not listed above.
            default: return "Грубое";
        }
    }

    public static string GetColor(CraftQuality quality)
    {
        switch (quality)
        {
            case CraftQuality.Masterwork: return "#F2C94C";
            case CraftQuality.Fine: return "#6FCF97";
            case CraftQuality.Standard: return "#E0E0E0";
            default: return "#EB5757";
        }
    }
}
