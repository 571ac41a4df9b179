/*
 * Digs tiles out of a terrain tilemap for the player. A direction is mapped to the cell at the
 * mining distance from the player. Each hit on a diggable cell adds the pickaxe level as damage,
 * tracked per cell, and shows crack overlays at 25, 50 and 75 percent. When the damage reaches the
 * tile's hit count, the cell is cleared, colliders are rebuilt, a tile-destroyed event is raised,
 * and a diggable resource tile in the same cell drops a pickup. Cells under foreground rock can't
 * be mined. The first broken block plays a one-time dialogue with input blocked.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using System.Collections.Generic;
using System;
using Core.Foundation;
using Core.Infrastructure.Foundation;
using Cysharp.Threading.Tasks;

namespace GamePlay
{
    public class PlayerMiner : MonoBehaviour
    {
        public const int MaxPickaxeLevel = 4;

        [SerializeField]
        [Range(1, MaxPickaxeLevel)]
        private int pickaxeLevel = 1;

        [SerializeField]
        private float distanceMining;

        [SerializeField]
        private Tilemap _tilemap;

        [SerializeField]
        private Tilemap _foregroundRockTilemap;

        [SerializeField]
        private Tilemap _tilemapResources;

        [SerializeField]
        private Tilemap _cracksTilemap;

        [SerializeField]
        private TileBase _crack25Tile;
        [SerializeField]
        private TileBase _crack50Tile;
        [SerializeField]
        private TileBase _crack75Tile;

        /// <summary>
        /// The flag lives only on this instance, so the dialogue plays once per component lifetime.
        /// </summary>
        private bool hasShownFirstBrokenBlockDialogue;

        /// <summary>
        /// Holds accumulated damage only for cells still being mined. An entry is removed when its
        /// cell breaks, so an untouched cell has no entry.
        /// </summary>
        private readonly Dictionary<Vector3Int, int> miningDamage = new();

        public int PickaxeLevel => pickaxeLevel;
        /// <summary>
        /// Power equals level, so a level 4 pickaxe deals 4 damage per hit; PlayerCombat reads this
        /// value for its damage as well.
        /// </summary>
        public int PickaxePower => pickaxeLevel;
        public float MiningDistance => distanceMining;

        private void Awake()
        {
            // Terrain colliders are rebuilt explicitly after each broken tile, through
            // GenerateGeometry in Mine.
            TilemapColliderUpdater.EnableManualGeneration(_tilemap);
        }

        /// <summary>
        /// Editor context-menu helper. It logs each resource cell next to the terrain cell at the
        /// same world position, to check whether the two tilemaps line up.
        /// </summary>
        [ContextMenu("Debug Resource Tilemap")]
        void DebugResourceTilemap()
        {
            if (_tilemapResources == null)
            {
                Debug.LogError("Resource Tilemap is NULL");
                return;
            }

            _tilemapResources.CompressBounds();

            BoundsInt bounds = _tilemapResources.cellBounds;

            Debug.Log
            (
                "RESOURCE TILEMAP\n" +
                $"Transform Position: {_tilemapResources.transform.position}\n" +
                $"Local Position: {_tilemapResources.transform.localPosition}\n" +
                $"Bounds: {bounds}"
            );

            foreach (var cell in bounds.allPositionsWithin)
            {
                if (_tilemapResources.HasTile(cell))
                {
                    Vector3 resourceWorld = _tilemapResources.GetCellCenterWorld(cell);

                    Vector3Int resourceWorldCell =
                        _tilemap.WorldToCell(resourceWorld);

                    Vector3 terrainWorld =
                        _tilemap.GetCellCenterWorld(resourceWorldCell);

                    Debug.Log
                    (
                        "===== RESOURCE TILE FOUND =====\n" +
                        $"Resource Cell: {cell}\n" +
                        $"Resource World: {resourceWorld}\n" +

                        $"Ground Cell from same World: {resourceWorldCell}\n" +
                        $"Ground World: {terrainWorld}\n" +
                        $"Ground HasTile: {_tilemap.HasTile(resourceWorldCell)}"
                    );
                }
            }
        }

        public bool UpgradePickaxe()
        {
            if (pickaxeLevel >= MaxPickaxeLevel)
            {
                return false;
            }

            pickaxeLevel++;
            return true;
        }

        internal bool TryGetMiningCell(Vector2 direction, out Vector3Int cellPosition)
        {
            cellPosition = default;
            // A zero direction has no facing, so no cell is chosen.
            if (_tilemap == null || direction.sqrMagnitude <= Mathf.Epsilon)
            {
                return false;
            }

            direction.Normalize();
            // The point starts at the transform position. For example, a player at (2.5, 3.5)
            // mining in direction (0,-1) with distance 1 targets the cell containing (2.5, 2.5).
            Vector2 miningPoint = (Vector2)transform.position + direction * distanceMining;
            cellPosition = _tilemap.WorldToCell(miningPoint);
            // cellPosition is still filled in when the cell isn't diggable, but the false result
            // tells the caller not to use it.
            return IsDiggable(cellPosition);
        }

        /// <summary>
        /// Returns the point half a cell back from the tile centre along the dominant axis of the
        /// direction, which is the face the player strikes. Ties go to the x axis. With one-unit
        /// cells and direction (1, 0.2), this is the tile centre minus 0.5 in x.
        /// </summary>
        internal Vector3 GetMiningImpactPosition(Vector3Int cellPosition, Vector2 direction)
        {
            if (_tilemap == null)
            {
                return transform.position;
            }

            Vector3 tileCenter = _tilemap.GetCellCenterWorld(cellPosition);
            Vector3Int facingCell;
            if (Mathf.Abs(direction.x) >= Mathf.Abs(direction.y))
            {
                facingCell = new Vector3Int(direction.x >= 0 ? 1 : -1, 0, 0);
            }
            else
            {
                facingCell = new Vector3Int(0, direction.y >= 0 ? 1 : -1, 0);
            }

            Vector3 nextCellCenter = _tilemap.GetCellCenterWorld(cellPosition + facingCell);
            return tileCenter - (nextCellCenter - tileCenter) * 0.5f;
        }

        internal bool Mine(Vector3Int cellPosition)
        {
            // Diggability is rechecked here, so any cell can be passed in. Foreground cover is
            // only tested at this point.
            if (!IsDiggable(cellPosition) || IsCoveredByForegroundRock(cellPosition))
            {
                return false;
            }

            IDiggableTile tile = _tilemap.GetTile(cellPosition) as IDiggableTile;
            // At least one hit is always required, so a tile reporting 0 or less breaks on the
            // first hit.
            int hitsToBreak = Mathf.Max(1, tile.HitsToBreak);
            // An untouched cell yields 0 from TryGetValue.
            miningDamage.TryGetValue(cellPosition, out int damage);
            damage += PickaxePower;

            // Example: with HitsToBreak 5 and power 2, the first hit reaches 2 (40%, 25% crack)
            // and the second reaches 4 (80%, 75% crack). The third reaches 6, which is at least 5,
            // so the tile breaks.
            if (damage < hitsToBreak)
            {
                miningDamage[cellPosition] = damage;
                UpdateCracks(cellPosition, damage, hitsToBreak);
                return true;
            }

            // The damage entry and crack overlay are cleared along with the tile, so anything
            // later placed in that cell starts undamaged.
            miningDamage.Remove(cellPosition);
            if (_cracksTilemap != null)
            {
                _cracksTilemap.SetTile(cellPosition, null);
            }
            _tilemap.SetTile(cellPosition, null);
            GamepadVibration.PlayBlockMined();
            DiggingEvents.NotifyTileDestroyed(_tilemap, cellPosition);
            // Colliders are rebuilt after the tile is removed so physics matches the new terrain.
            TilemapColliderUpdater.GenerateGeometry(_tilemap);
            ShowFirstBrokenBlockDialogue();

            // The resource layer is looked up with the same cell coordinates as the terrain layer.
            IDiggableTile tileInResourceMap = _tilemapResources.GetTile(cellPosition) as IDiggableTile;
            if (tileInResourceMap == null)
            {
                return true;
            }

            if (!tileInResourceMap.IsDiggable)
            {
                return true;
            }

            Vector3 worldPosition = _tilemapResources.GetCellCenterWorld(cellPosition);
            DropItem(tileInResourceMap.ItemPickup, worldPosition);
            // The resource tile is removed after its pickup spawns, so the same cell can't drop
            // twice.
            _tilemapResources.SetTile(cellPosition, null);

            return true;
        }

        internal bool IsCoveredByForegroundRock(Vector3Int cellPosition)
        {
            if (_tilemap == null || _foregroundRockTilemap == null)
            {
                return false;
            }

            // Converting through world space lets the foreground tilemap have its own grid
            // placement.
            Vector3 worldPosition = _tilemap.GetCellCenterWorld(cellPosition);
            Vector3Int foregroundCell = _foregroundRockTilemap.WorldToCell(worldPosition);
            return _foregroundRockTilemap.HasTile(foregroundCell);
        }

        private void ShowFirstBrokenBlockDialogue()
        {
            if (hasShownFirstBrokenBlockDialogue)
            {
                return;
            }

            hasShownFirstBrokenBlockDialogue = true;
            // Forget runs the dialogue without awaiting it, so Mine returns straight away.
            PlayFirstBrokenBlockDialogue().Forget();
        }

        private async UniTask PlayFirstBrokenBlockDialogue()
        {
            if (DialogueService.I == null)
            {
                return;
            }

            if (PlayerInputController.I != null)
            {
                // Input is blocked and the character stopped while the line plays. The finally
                // block unblocks input even if Say throws or is cancelled.
                PlayerInputController.I.SetBlockInput(true, true);
                CharacterActions.I.Stop();
            }

            try
            {
                await DialogueService.I.Say(
                    Actor.Oakling,
                    "Ну конечно. Мне Бродач выдал <color=#EB5757>худшую кирку</color>, а <color=#F2C94C>лучшую</color> оставил себе. Наверное, под голову подкладывает, работать-то ей некогда.");
            }
            finally
            {
                if (PlayerInputController.I != null)
                {
                    PlayerInputController.I.SetBlockInput(false, true);
                }
            }
        }

        void UpdateCracks(Vector3Int cellPosition, int damage, int hitsToBreak)
        {
            if (_cracksTilemap == null)
            {
                return;
            }

            // Below 25 percent, crackTile stays null, which clears any overlay in the cell.
            float progress = (float)damage / hitsToBreak;
            TileBase crackTile = null;

            if (progress >= 0.75f) crackTile = _crack75Tile;
            else if (progress >= 0.5f) crackTile = _crack50Tile;
            else if (progress >= 0.25f) crackTile = _crack25Tile;

            _cracksTilemap.SetTile(cellPosition, crackTile);
        }

        void DropItem(ItemPickup itemPickup, Vector3 position)
        {
            if (itemPickup == null)
            {
                return;
            }

            var entity = Instantiate(itemPickup, position, Quaternion.identity);
            entity.Setup(1);
            // The pickup is thrown with a random horizontal speed between -1.5 and 1.5 and an
            // upward speed of 3, so drops scatter.
            entity.Throw(new Vector2(UnityEngine.Random.Range(-1.5f, 1.5f), 3));

        }

        /// <summary>
        /// A cell is diggable only when a tile is present, the tile implements IDiggableTile, and
        /// it reports IsDiggable.
        /// </summary>
        bool IsDiggable(Vector3Int cellPosition)
        {
            if (_tilemap == null || !_tilemap.HasTile(cellPosition))
            {
                return false;
            }

            IDiggableTile tile = _tilemap.GetTile(cellPosition) as IDiggableTile;
            if (tile == null)
            {
                return false;
            }

            return tile.IsDiggable;
        }
    }
}
