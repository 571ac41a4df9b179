/*
 * Carries the result of a forge minigame to its result screen and keeps a best score for each
 * minigame type in PlayerPrefs. MinigameResultData clamps the quality score to 0..1 and replaces
 * null stats with an empty list, so readers of Stats need no null check. MinigameRecordStore turns
 * a score into a whole percent and saves it under a key for that minigame type whenever it beats
 * the stored best.
 */
using System.Collections.Generic;
using UnityEngine;

public readonly struct MinigameResultStat
{
    public string Label { get; }
    public string Value { get; }

    public MinigameResultStat(string label, string value)
    {
        Label = label;
        Value = value;
    }
}

public sealed class MinigameResultData
{
    public ForgeMinigameType MinigameType { get; }
    public Item ResultItem { get; }
    public float QualityScore { get; }
    public IReadOnlyList<MinigameResultStat> Stats { get; }

    public MinigameResultData(ForgeMinigameType minigameType, Item resultItem,
        float qualityScore, IReadOnlyList<MinigameResultStat> stats)
    {
        MinigameType = minigameType;
        ResultItem = resultItem;
        QualityScore = Mathf.Clamp01(qualityScore);
        Stats = stats ?? new List<MinigameResultStat>();
    }
}

public readonly struct MinigameRecordResult
{
    public int CurrentPercent { get; }
    public int BestPercent { get; }
    public bool IsNewRecord { get; }

    public MinigameRecordResult(int currentPercent, int bestPercent, bool isNewRecord)
    {
        CurrentPercent = currentPercent;
        BestPercent = bestPercent;
        IsNewRecord = isNewRecord;
    }
}

public static class MinigameRecordStore
{
    private const string KeyPrefix = "HeartOfTheForge.MinigameRecord.";

    public static int ToPercent(float qualityScore)
    {
        return Mathf.RoundToInt(Mathf.Clamp01(qualityScore) * 100f);
    }

    public static int GetBestPercent(ForgeMinigameType minigameType)
    {
        return PlayerPrefs.GetInt(GetKey(minigameType), 0);
    }

    public static MinigameRecordResult Register(ForgeMinigameType minigameType, float qualityScore)
    {
        // Example: a score of 0.876 gives 88. With a stored best of 90 the result is current 88,
        // best 90, not a record, and nothing is written.
        string key = GetKey(minigameType); int currentPercent = ToPercent(qualityScore);
        // A missing key counts as a new record even at 0%, so the first play of each type always
        // stores a value.
        bool hadRecord = PlayerPrefs.HasKey(key);
        int previousBest = PlayerPrefs.GetInt(key, 0);
        // Only a strictly higher percent counts as a record, so matching the best gives
        // IsNewRecord false.
        bool isNewRecord = !hadRecord || currentPercent > previousBest;
        int bestPercent = isNewRecord ? currentPercent : previousBest;

        if (isNewRecord)
        {
            PlayerPrefs.SetInt(key, bestPercent);
            PlayerPrefs.Save();
        }

        return new MinigameRecordResult(currentPercent, bestPercent, isNewRecord);
    }

    public static string GetKey(ForgeMinigameType minigameType)
    {
        // Concatenation puts the enum member's name into the key, so renaming a member starts its
        // record again from zero.
        return KeyPrefix + minigameType + ".QualityPercent";
    }
}
