/*
 * Hides a room behind ground tiles until one of its entrance cells is dug out. While enabled, the
 * room listens to DiggingEvents.TileDestroyed. Destroying an entrance cell in groundTilemap calls
 * Discover once, which shows roomContent, plays a sound and a camera shake, and starts RevealRoom.
 * RevealRoom erases the reveal cells row by row from top to bottom with a delay, collecting
 * diggable resources under them as drops. It then rebuilds the ground collider geometry and spawns
 * the drops after a fixed update. If the room is disabled mid-reveal, the cleared rows still get
 * their geometry rebuilt and their drops spawned, and OnEnable restarts the reveal.
 */
using System.Collections;
using System.Collections.Generic;
using Core.Infrastructure.Foundation;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.Tilemaps;

namespace GamePlay
{
    public sealed class SecretRoom : MonoBehaviour
    {
        [SerializeField] private Tilemap groundTilemap;
        [SerializeField] private Tilemap resourceTilemap;
        [SerializeField] private GameObject roomContent;
		/// <summary>
		/// Ground cells whose destruction in groundTilemap triggers discovery.
		/// </summary>
		[SerializeField, HideInInspector] private List<Vector3Int> entranceCells = new();
		/// <summary>
		/// Ground cells erased during the reveal; empty and duplicate entries are skipped when the
		/// reveal runs.
		/// </summary>
		[FormerlySerializedAs("breakCells")]
		[SerializeField, HideInInspector] private List<Vector3Int> revealCells = new();
        /// <summary>
        /// Seconds between erasing rows; 0 moves on one row per frame.
        /// </summary>
        [SerializeField, Min(0f)] private float revealRowDelay = 0.06f;
		[SerializeField, HideInInspector] private bool previewEnabled = true;
		[SerializeField, HideInInspector, Range(0f, 1f)] private float previewOpacity = 0.15f;

        /// <summary>
        /// Set only by Discover and never cleared, so a room is discovered at most once per
        /// component instance.
        /// </summary>
        private bool _discovered;
        /// <summary>
        /// Non-null while a reveal is running, so OnEnable and OnDisable can tell whether one was
        /// cut short.
        /// </summary>
        private Coroutine _revealCoroutine;
        /// <summary>
        /// Drops gathered as rows are erased, held until the collider geometry has been rebuilt.
        /// </summary>
        private readonly List<ResourceDrop> _pendingResourceDrops = new();

        public Tilemap GroundTilemap => groundTilemap;
        public IReadOnlyList<Vector3Int> EntranceCells => entranceCells;
        public IReadOnlyList<Vector3Int> RevealCells => revealCells;
        public bool PreviewEnabled => previewEnabled;
        public float PreviewOpacity => previewOpacity;

        private void Awake()
        {
            // Reveal cells are forced fully opaque at runtime, whatever tint they carry in the
            // scene.
            RestoreRevealCellsOpacity();
            // Works together with the explicit GenerateGeometry calls after a reveal ends or is
            // interrupted.
            TilemapColliderUpdater.EnableManualGeneration(groundTilemap);

            if (roomContent != null)
            {
                // Room content stays inactive until Discover turns it on.
                roomContent.SetActive(false);
            }
        }

        private void OnEnable()
        {
            DiggingEvents.TileDestroyed += OnTileDestroyed;

            // Restarts a reveal that disabling cut short. After a finished reveal this runs again
            // too, but it finds the reveal cells already empty and ends.
            if (_discovered && _revealCoroutine == null)
            {
                _revealCoroutine = StartCoroutine(RevealRoom());
            }
        }

        private void OnDisable()
        {
            DiggingEvents.TileDestroyed -= OnTileDestroyed;

            // The rows already erased stay erased, so their geometry is rebuilt and their drops
            // spawned here rather than lost. The remaining rows wait for OnEnable.
            if (_revealCoroutine != null)
            {
                StopCoroutine(_revealCoroutine);
                _revealCoroutine = null;
                TilemapColliderUpdater.GenerateGeometry(groundTilemap);
                SpawnPendingResources();
            }
        }

        private void OnTileDestroyed(Tilemap tilemap, Vector3Int cell)
        {
            // Only the first entrance cell destroyed in the ground tilemap counts; later events
            // are ignored.
            if (_discovered) return;

            if (tilemap != groundTilemap)
            {
                return;
            }

            if (!entranceCells.Contains(cell))
            {
                return;
            }

            Discover();
        }

        private void Discover()
        {
            if (_discovered) return;

            _discovered = true;
            // Starts the drop list empty for this reveal.
            _pendingResourceDrops.Clear();
            _revealCoroutine = StartCoroutine(RevealRoom());

            if (roomContent != null)
            {
                roomContent.SetActive(true);
            }

            // The sound plays only when a SoundManager exists and has this sound registered.
            if (SoundManager.I != null && SoundManager.I.HasSound(SoundID.SecretRoomReveal))
            {
                SoundManager.I.PlaySound(SoundID.SecretRoomReveal);
            }

            CameraShake.Shake(CameraShakeType.SecretRoom);
            Debug.Log($"Secret room discovered: {name}");
        }

        private IEnumerator RevealRoom()
        {
            // Without a ground tilemap the reveal ends at once, although the room stays discovered
            // and its content active.
            if (groundTilemap == null)
            {
                _revealCoroutine = null;
                yield break;
            }

            // Waits one frame, so erasing starts after the frame in which the entrance tile was
            // destroyed.
            yield return null;

            // Keeps each cell once, and only if it still holds a ground tile. Cells dug out
            // beforehand are not erased again and get no particles.
            var groundCells = new List<Vector3Int>(revealCells.Count);
            foreach (var cell in revealCells)
            {
                if (!groundTilemap.HasTile(cell))
                {
                    continue;
                }
                if (groundCells.Contains(cell))
                {
                    continue;
                }
                groundCells.Add(cell);
            }

            if (groundCells.Count == 0)
            {
                _revealCoroutine = null;
                yield break;
            }

            // Sorts by row from top to bottom (higher y first), then left to right. For example,
            // (0,2), (1,1), (-1,2) become (-1,2), (0,2), (1,1).
            groundCells.Sort(CompareRevealOrder);
            var rowCount = CountRows(groundCells);
            // The rumble length covers the delays between the first and last rows plus 0.18. For
            // example, 5 rows at 0.06 give 4 × 0.06 + 0.18 = 0.42.
            GamepadVibration.PlaySecretRoomReveal(Mathf.Max(0f, rowCount - 1) * revealRowDelay + 0.18f);

            var batchGroundCells = new List<Vector3Int>();
            var batchResourceCells = new List<Vector3Int>();
            // One WaitForSeconds is reused for every row; with a zero delay it stays null and rows
            // advance one frame apart.
            var rowDelay = revealRowDelay > 0f ? new WaitForSeconds(revealRowDelay) : null;
            var index = 0;
            while (index < groundCells.Count)
            {
                batchGroundCells.Clear();
                batchResourceCells.Clear();

                // After sorting, cells that share this y are consecutive, so the inner loop takes
                // exactly one row.
                var rowY = groundCells[index].y;
                while (index < groundCells.Count && groundCells[index].y == rowY)
                {
                    var groundCell = groundCells[index];
                    batchGroundCells.Add(groundCell);
                    // Resource cells are erased in the same batch as the ground above them.
                    CollectResource(groundCell, batchResourceCells, _pendingResourceDrops);
                    index++;
                }

                RevealBatch(batchGroundCells, batchResourceCells);

                // Stops straight after the last row, so no delay follows it.
                if (index >= groundCells.Count)
                {
                    break;
                }

                if (rowDelay != null)
                {
                    yield return rowDelay;
                    continue;
                }

                yield return null;
            }

            // After the last row: wait a frame, rebuild the geometry, and wait for a fixed update
            // before spawning the drops.
            yield return null;
            TilemapColliderUpdater.GenerateGeometry(groundTilemap);
            yield return new WaitForFixedUpdate();

            SpawnPendingResources();
            // Clearing the handle marks the reveal finished, so OnDisable has nothing left to
            // complete.
            _revealCoroutine = null;
        }

        private void RevealBatch(List<Vector3Int> groundCells, List<Vector3Int> resourceCells)
        {
            // A default TileBase array holds only nulls, so SetTiles erases every listed cell in
            // one call.
            var emptyGround = new TileBase[groundCells.Count];
            groundTilemap.SetTiles(groundCells.ToArray(), emptyGround);

            if (resourceTilemap != null && resourceCells.Count > 0)
            {
                var emptyResources = new TileBase[resourceCells.Count];
                resourceTilemap.SetTiles(resourceCells.ToArray(), emptyResources);
            }

            foreach (var groundCell in groundCells)
            {
                // Particles are requested after the tiles are erased, one per ground cell.
                DiggingEvents.RequestTileDestructionParticles(groundTilemap, groundCell);
            }
        }

        /// <summary>
        /// Higher y comes first, then lower x. The reveal loop and CountRows both depend on rows
        /// being contiguous in this order.
        /// </summary>
        private static int CompareRevealOrder(Vector3Int left, Vector3Int right)
        {
            var rowComparison = right.y.CompareTo(left.y);
            if (rowComparison != 0)
            {
                return rowComparison;
            }

            return left.x.CompareTo(right.x);
        }

        /// <summary>
        /// Counts runs of equal y in a list already sorted by row. An unsorted list would count a
        /// split row more than once.
        /// </summary>
        private static int CountRows(List<Vector3Int> sortedCells)
        {
            if (sortedCells.Count == 0)
            {
                return 0;
            }

            var rowCount = 1;
            var currentY = sortedCells[0].y;
            for (var i = 1; i < sortedCells.Count; i++)
            {
                var y = sortedCells[i].y;
                if (y != currentY)
                {
                    rowCount++;
                    currentY = y;
                }
            }

            return rowCount;
        }

        private void CollectResource(Vector3Int groundCell, List<Vector3Int> resourceCells, List<ResourceDrop> resourceDrops)
        {
            if (resourceTilemap == null)
            {
                return;
            }

            // The mapping goes through the ground cell's world center, so the resource tilemap may
            // use a different cell size or offset.
            var resourceCell = resourceTilemap.WorldToCell(groundTilemap.GetCellCenterWorld(groundCell));
            // Several ground cells in one row can map to the same resource cell, so this skips a
            // cell already queued. Across rows the earlier erase leaves GetTile null, so the cell
            // is not collected twice.
            if (resourceCells.Contains(resourceCell))
            {
                return;
            }

            // Only tiles that implement IDiggableTile and report IsDiggable are removed; other
            // resource tiles stay in place.
            if (resourceTilemap.GetTile(resourceCell) is not IDiggableTile resourceTile || !resourceTile.IsDiggable)
            {
                return;
            }

            // The cell is erased even when it has no pickup; in that case no drop is queued.
            resourceCells.Add(resourceCell);
            var pickup = resourceTile.ItemPickup;
            if (pickup == null)
            {
                return;
            }

            var position = resourceTilemap.GetCellCenterWorld(resourceCell);
            // The spawn point and the throw are fixed now, because the tile is gone by spawn time.
            // The throw has a random horizontal part between -1.5 and 1.5 and an upward part of 3.
            resourceDrops.Add(new ResourceDrop(pickup, position, new Vector2(Random.Range(-1.5f, 1.5f), 3f)));
        }

        private static void SpawnResource(ResourceDrop drop)
        {
            var pickup = Instantiate(drop.Prefab, drop.Position, Quaternion.identity);
            // Each drop is set up with 1, independent of the tile's ResourceAmount.
            pickup.Setup(1);
            pickup.Throw(drop.ThrowForce);
        }

        private void SpawnPendingResources()
        {
            foreach (var drop in _pendingResourceDrops)
            {
                SpawnResource(drop);
            }
            // Emptied after spawning, so a restarted reveal spawns only the drops from rows it
            // erases itself.
            _pendingResourceDrops.Clear();
        }

        /// <summary>
        /// Sets each existing reveal cell's alpha to 1. LockColor is removed first because
        /// Tilemap.SetColor has no effect while that flag is set, then the cell's original flags
        /// are put back.
        /// </summary>
        private void RestoreRevealCellsOpacity()
        {
            if (groundTilemap == null)
            {
                return;
            }

            foreach (var cell in revealCells)
            {
                if (!groundTilemap.HasTile(cell))
                {
                    continue;
                }

                var flags = groundTilemap.GetTileFlags(cell);
                groundTilemap.RemoveTileFlags(cell, TileFlags.LockColor);
                var color = groundTilemap.GetColor(cell);
                color.a = 1f;
                groundTilemap.SetColor(cell, color);
                groundTilemap.SetTileFlags(cell, flags);
            }
        }

        /// <summary>
        /// Holds what is needed to spawn a pickup once the reveal finishes: the prefab, the world
        /// position of the erased cell, and the throw force.
        /// </summary>
        private readonly struct ResourceDrop
        {
            public ResourceDrop(ItemPickup prefab, Vector3 position, Vector2 throwForce)
            {
                Prefab = prefab;
                Position = position;
                ThrowForce = throwForce;
            }

            public ItemPickup Prefab { get; }
            public Vector3 Position { get; }
            public Vector2 ThrowForce { get; }
        }
    }
}
