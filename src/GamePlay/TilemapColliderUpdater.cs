/*
 * Puts a tilemap's composite collider into manual generation and rebuilds its shape on request, so
 * collider geometry changes only when GenerateGeometry runs; both methods do nothing when
 * TryGetColliders finds no collider pair.
 */
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace GamePlay
{
    internal static partial class TilemapColliderUpdater
    {
        private static readonly ProfilerMarker GenerateGeometryMarker = new ProfilerMarker("GamePlay.TilemapCollider.GenerateGeometry");

        public static void EnableManualGeneration(Tilemap tilemap)
        {
            if (!TryGetColliders(tilemap, out _, out var composite))
            {
                return;
            }

            composite.generationType = CompositeCollider2D.GenerationType.Manual;
        }

        public static void GenerateGeometry(Tilemap tilemap)
        {
            if (!TryGetColliders(tilemap, out var tilemapCollider, out var composite))
            {
                return;
            }

            // Set again here so a rebuild works even without an earlier EnableManualGeneration
            // call.
            composite.generationType = CompositeCollider2D.GenerationType.Manual;
            using (GenerateGeometryMarker.Auto())
            {
                // Tile edits go into the TilemapCollider2D first, because the composite merges its
                // shapes; the reverse order would build from stale shapes.
                tilemapCollider.ProcessTilemapChanges();
                composite.GenerateGeometry();
            }
        }
    }
}
