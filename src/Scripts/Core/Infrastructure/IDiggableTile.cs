/*
 * Tile contract for diggability, hit count, dropped pickup and resource amount.
 */
using GamePlay.Interaction;

public interface IDiggableTile
{
    bool IsDiggable { get; }
    int HitsToBreak { get; }
    ItemPickup ItemPickup { get; }
    int ResourceAmount { get; }
}
