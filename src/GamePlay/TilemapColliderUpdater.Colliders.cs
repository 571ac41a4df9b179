/*
 * Fetches the TilemapCollider2D and CompositeCollider2D from a tilemap's GameObject and reports
 * whether both exist; a null tilemap gives two nulls and false.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

namespace GamePlay
{
    internal static partial class TilemapColliderUpdater
    {
        private static bool TryGetColliders(Tilemap tilemap, out TilemapCollider2D tilemapCollider, out CompositeCollider2D composite)
        {
            tilemapCollider = tilemap != null ? tilemap.GetComponent<TilemapCollider2D>() : null;
            composite = tilemap != null ? tilemap.GetComponent<CompositeCollider2D>() : null;
            // Succeeds only with both colliders, so on failure one out value may still hold a
            // collider.
            return tilemapCollider != null && composite != null;
        }
    }
}
