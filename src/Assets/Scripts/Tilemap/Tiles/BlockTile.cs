/*
 * Tile asset holding per-tile digging data: whether it can be dug, how many hits break it, and
 * which pickup prefab and resource amount it yields.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

[CreateAssetMenu(fileName = "Block Tile", menuName = "Tiles/Block Tile")]
public sealed class BlockTile : Tile, IDiggableTile
{
    [Header("Digging")]
    [SerializeField] private bool _isDiggable = true;
    [SerializeField, Min(1)] private int _hitsToBreak = 1;

    [Header("Reward")]
    [SerializeField] private ItemPickup _pickupPrefab;
    [SerializeField, Min(0)] private int _resourceAmount;

    public bool IsDiggable => _isDiggable;
    public int HitsToBreak => _hitsToBreak;
    public ItemPickup ItemPickup => _pickupPrefab;
    public int ResourceAmount => _resourceAmount;
}
