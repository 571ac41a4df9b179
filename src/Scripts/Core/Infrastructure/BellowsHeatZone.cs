/*
 * Three values, Cold, Safe and Hot, numbered 0 to 2.
 */
using GamePlay.Interaction;

public enum BellowsHeatZone
{
    Cold,
    Safe,
    Hot
}
