/*
 * Holds immutable grindstone minigame settings, clamped on construction. It also provides two
 * helpers that subtract penalties from a quality score and keep the result in 0..1. The green
 * width limit assumes the zones, plus a yellow margin on each side, share 360 units.
 */
using UnityEngine;

public readonly struct GrindstoneMinigameSettings
{
    public int GreenZoneCount { get; }
    public float GreenZoneWidth { get; }
    public float YellowToleranceWidth { get; }
    public float CursorSpeed { get; }
    public float RequiredGreenHoldTime { get; }
    public float MissedGreenPenalty { get; }
    public float RedMistakePenalty { get; }
    public float RedQualityLossPerSecond { get; }

    public GrindstoneMinigameSettings(
        int greenZoneCount,
        float greenZoneWidth,
        float yellowToleranceWidth,
        float cursorSpeed,
        float requiredGreenHoldTime,
        float missedGreenPenalty,
        float redMistakePenalty,
        float redQualityLossPerSecond)
    {
        GreenZoneCount = Mathf.Clamp(greenZoneCount, 1, 8);
        YellowToleranceWidth = Mathf.Clamp(yellowToleranceWidth, 0f, 45f);
        // For 4 zones with a tolerance of 10, the limit is 360/4 - 20 - 2 = 68, so the width is
        // clamped to 5..68. The floor of 5 keeps the Clamp range valid: for 8 zones with a
        // tolerance of 45 the raw limit is -47, so the width becomes exactly 5.
        float maxGreenWidth = Mathf.Max(5f, 360f / GreenZoneCount - YellowToleranceWidth * 2f - 2f);
        GreenZoneWidth = Mathf.Clamp(greenZoneWidth, 5f, maxGreenWidth);
        CursorSpeed = Mathf.Max(10f, cursorSpeed);
        RequiredGreenHoldTime = Mathf.Max(0.5f, requiredGreenHoldTime);
        MissedGreenPenalty = Mathf.Clamp01(missedGreenPenalty);
        RedMistakePenalty = Mathf.Clamp01(redMistakePenalty);
        RedQualityLossPerSecond = Mathf.Clamp01(redQualityLossPerSecond);
    }

    public float ApplyMissedGreenPenalty(float qualityScore)
    {
        return Mathf.Clamp01(qualityScore - MissedGreenPenalty);
    }

    public float ApplyRedPenalty(float qualityScore, float deltaTime, bool isNewMistake)
    {
        float impact = isNewMistake ? RedMistakePenalty : 0f;
        // For a quality of 0.8, a mistake penalty of 0.1, a loss of 0.2/s and deltaTime 0.5, a new
        // mistake gives 0.8-0.1-0.1 = 0.6 and a continuing one gives 0.7. A negative deltaTime
        // counts as 0.
        return Mathf.Clamp01(qualityScore - impact - RedQualityLossPerSecond * Mathf.Max(0f, deltaTime));
    }
}
