/*
 * Running quality value made of a score sum and a sample count, whose Score is their average
 * clamped to 0..1. It is immutable, so AddSample and Combine return new values. The default value
 * has no samples and reports Score 0. Example: samples 0.8 and 0.6 give total 1.4 over 2, so Score
 * is 0.7.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public struct ItemQualityData
{
    [SerializeField] private float scoreTotal;
    [SerializeField] private int sampleCount;

    public float ScoreTotal => scoreTotal;
    public int SampleCount => sampleCount;
    public bool HasValue => sampleCount > 0;
    public float Score => HasValue ? Mathf.Clamp01(scoreTotal / sampleCount) : 0f;

    public ItemQualityData(float scoreTotal, int sampleCount)
    {
        // Negative inputs are raised to zero, so the sum and count never go below zero.
        this.scoreTotal = Mathf.Max(0f, scoreTotal);
        this.sampleCount = Mathf.Max(0, sampleCount);
    }

    public static ItemQualityData FromScore(float score)
    {
        // The score is clamped before it is stored, e.g. 1.5 counts as one sample of 1.
        return new ItemQualityData(Mathf.Clamp01(score), 1);
    }

    public static ItemQualityData Combine(IReadOnlyList<ItemQualityData> qualities)
    {
        var result = new ItemQualityData();

        // A null list yields the empty value rather than an error.
        if (qualities == null) return result;

        foreach (var quality in qualities)
            result = result.Combine(quality);

        return result;
    }

    public ItemQualityData AddSample(float score)
    {
        return Combine(FromScore(score));
    }

    public ItemQualityData Combine(ItemQualityData other)
    {
        return new ItemQualityData(
            scoreTotal + other.scoreTotal,
            sampleCount + other.sampleCount);
    }
}
