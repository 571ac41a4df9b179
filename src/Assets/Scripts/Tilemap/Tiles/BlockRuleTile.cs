/*
 * A rule tile whose neighbor rules can match tiles by their TileType instead of by tile asset, so
 * different assets of the same type tile together. It also exposes dig and reward settings through
 * its interfaces.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

[CreateAssetMenu(fileName = "Block Rule Tile", menuName = "Tiles/Block Rule Tile")]
public sealed class BlockRuleTile : RuleTile<BlockRuleTile.Neighbor>, IDiggableTile, ITypedTile
{
    [Header("Tile")]
    [SerializeField] private TileType _type;

    [Header("Digging")]
    [SerializeField] private bool _isDiggable = true;
    [SerializeField, Min(1)] private int _hitsToBreak = 1;

    [Header("Reward")]
    [SerializeField] private ItemPickup _pickupPrefab;
    [SerializeField, Min(0)] private int _resourceAmount;

    public TileType Type => _type;
    public bool IsDiggable => _isDiggable;
    public int HitsToBreak => _hitsToBreak;
    public ItemPickup ItemPickup => _pickupPrefab;
    public int ResourceAmount => _resourceAmount;

    public override bool RuleMatch(int neighbor, TileBase other)
    {
        switch (neighbor)
        {
            case Neighbor.Dirt:
                // Any ITypedTile of the matching type counts, whatever its class. An empty cell or
                // a tile without ITypedTile never matches these codes.
                return other is ITypedTile dirtTile && dirtTile.Type == TileType.Dirt;
            case Neighbor.Stone:
                return other is ITypedTile stoneTile && stoneTile.Type == TileType.Stone;
            case Neighbor.DeepStone:
                return other is ITypedTile deepStoneTile && deepStoneTile.Type == TileType.DeepStone;
            case Neighbor.Grass:
                return other is ITypedTile grassTile && grassTile.Type == TileType.Grass;
            default:
                // Other codes, such as the built-in This and NotThis, keep the standard RuleTile
                // behavior.
                return base.RuleMatch(neighbor, other);
        }
    }

    public class Neighbor : RuleTile.TilingRuleOutput.Neighbor
    {
        /// <summary>
        /// Numbering starts at 3 because RuleTile already uses 1 for This and 2 for NotThis.
        /// </summary>
        public const int Dirt = 3;
        public const int Stone = 4;
        public const int DeepStone = 5;
        public const int Grass = 6;
    }
}
