// Stand-in for Unity's Grid and Tilemap: cells in a dictionary, grid coordinates through the parent Grid.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Grid : Behaviour
    {
        public Vector3 cellSize { get; set; } = new Vector3(1f, 1f, 0f);

        public Vector3Int WorldToCell(Vector3 worldPosition) => ToCell(transform.position, cellSize, worldPosition);

        public Vector3 CellToWorld(Vector3Int cellPosition) => ToWorld(transform.position, cellSize, cellPosition);

        /// <summary>
        /// Only the transform's position and cellSize are used, so the Grid's rotation, scale and
        /// cellGap, which Unity applies, have no effect here.
        /// </summary>
        internal static Vector3Int ToCell(Vector3 origin, Vector3 size, Vector3 world) =>
            new(Mathf.FloorToInt((world.x - origin.x) / size.x), Mathf.FloorToInt((world.y - origin.y) / size.y));

        internal static Vector3 ToWorld(Vector3 origin, Vector3 size, Vector3Int cell) =>
            new(origin.x + cell.x * size.x, origin.y + cell.y * size.y, origin.z);
    }
}

namespace UnityEngine.Tilemaps
{
    [Flags]
    public enum TileFlags { None = 0, LockColor = 1 }

    public class Tilemap : Behaviour
    {
        private sealed class Cell
        {
            public TileBase tile;
            public Color color;
            public TileFlags flags;
        }

        private readonly Dictionary<Vector3Int, Cell> cells = new();
        [NonSerialized] private BoundsInt? _bounds;
        [NonSerialized] private Grid _grid;

        public Color color { get; set; } = Color.white;

        internal Vector3 CellSize
        {
            get
            {
                if (_grid == null)
                    _grid = GetComponentInParent<Grid>();
                return _grid != null ? _grid.cellSize : new Vector3(1f, 1f, 0f);
            }
        }

        /// The cells that hold tiles (kept compressed).
        public BoundsInt cellBounds
        {
            get
            {
                if (_bounds != null)
                    return _bounds.Value;
                if (cells.Count == 0)
                    return (_bounds = new BoundsInt(Vector3Int.zero, Vector3Int.zero)).Value;
                int x0 = int.MaxValue, y0 = int.MaxValue, x1 = int.MinValue, y1 = int.MinValue;
                foreach (Vector3Int p in cells.Keys)
                {
                    x0 = Math.Min(x0, p.x);
                    y0 = Math.Min(y0, p.y);
                    x1 = Math.Max(x1, p.x);
                    y1 = Math.Max(y1, p.y);
                }
                return (_bounds = new BoundsInt(new Vector3Int(x0, y0), new Vector3Int(x1 - x0 + 1, y1 - y0 + 1, 1))).Value;
            }
        }

        /// <summary>
        /// The body is empty because cellBounds is always rebuilt tight from the occupied cells,
        /// while in Unity cellBounds only shrinks when this is called.
        /// </summary>
        public void CompressBounds() { }

        public Vector3Int WorldToCell(Vector3 worldPosition) => Grid.ToCell(transform.position, CellSize, worldPosition);

        public Vector3 CellToWorld(Vector3Int cellPosition) => Grid.ToWorld(transform.position, CellSize, cellPosition);

        public Vector3 GetCellCenterWorld(Vector3Int position)
        {
            Vector3 size = CellSize;
            return CellToWorld(position) + new Vector3(size.x * 0.5f, size.y * 0.5f, 0f);
        }

        public TileBase GetTile(Vector3Int position) => cells.TryGetValue(position, out Cell cell) ? cell.tile : null;

        public bool HasTile(Vector3Int position) => cells.ContainsKey(position);

        public void SetTile(Vector3Int position, TileBase tile)
        {
            _bounds = null;
            if (tile == null)
                cells.Remove(position);
            else
                cells[position] = new Cell
                {
                    tile = tile,
                    color = tile is Tile t ? t.color : Color.white,
                    flags = tile is Tile f ? f.flags : TileFlags.LockColor
                };
        }

        public void SetTiles(Vector3Int[] positionArray, TileBase[] tileArray)
        {
            for (int i = 0; i < positionArray.Length; i++)
                SetTile(positionArray[i], tileArray[i]);
        }

        public void ClearAllTiles()
        {
            cells.Clear();
            _bounds = null;
        }

        public Color GetColor(Vector3Int position) => cells.TryGetValue(position, out Cell cell) ? cell.color : Color.white;

        /// Ignored while the cell's tile has TileFlags.LockColor, as in Unity.
        public void SetColor(Vector3Int position, Color color)
        {
            if (cells.TryGetValue(position, out Cell cell) && (cell.flags & TileFlags.LockColor) == 0)
                cell.color = color;
        }

        public TileFlags GetTileFlags(Vector3Int position) => cells.TryGetValue(position, out Cell cell) ? cell.flags : TileFlags.None;

        public void SetTileFlags(Vector3Int position, TileFlags flags)
        {
            if (cells.TryGetValue(position, out Cell cell))
                cell.flags = flags;
        }

        public void RemoveTileFlags(Vector3Int position, TileFlags flags)
        {
            if (cells.TryGetValue(position, out Cell cell))
                cell.flags &= ~flags;
        }
    }

    public class TilemapRenderer : Renderer
    {
    }
}
