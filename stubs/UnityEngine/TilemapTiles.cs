// Stand-in for Unity's tile assets: TileBase, Tile, and the 2D Tilemap Extras RuleTile.
using System;

namespace UnityEngine.Tilemaps
{
    public abstract class TileBase : ScriptableObject
    {
        /// Whether a TilemapCollider2D makes a box for a cell holding this tile.
        internal virtual bool HasCollider => true;
    }

    public class Tile : TileBase
    {
        public Color color { get; set; } = Color.white;
        public TileFlags flags { get; set; } = TileFlags.LockColor;
    }

    public class RuleTile : TileBase
    {
        public class TilingRuleOutput
        {
            public class Neighbor
            {
                public const int This = 1;
                public const int NotThis = 2;
            }
        }

        public virtual bool RuleMatch(int neighbor, TileBase other) => neighbor switch
        {
            TilingRuleOutput.Neighbor.This => other == this,
            TilingRuleOutput.Neighbor.NotThis => other != this,
            _ => true
        };
    }

    public class RuleTile<T> : RuleTile
    {
    }
}
