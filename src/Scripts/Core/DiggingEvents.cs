using System;
using UnityEngine;
using UnityEngine.Tilemaps;

/// <summary>
/// Static event channel for digging notifications that visual and audio
/// systems can consume without knowing implementation details.
/// </summary>
public static class DiggingEvents
{
    /// <summary>
    /// Invoked when a tilemap cell has been destroyed.
    /// </summary>
    public static event Action<Tilemap, Vector3Int> TileDestroyed;

    public static event Action<Tilemap, Vector3Int> TileDestructionParticlesRequested;

    /// <summary>
    /// Publishes that a tilemap cell has just been destroyed.
    /// </summary>
    /// <param name="tilemap">The affected tilemap.</param>
    /// <param name="cell">The destroyed cell.</param>
    public static void NotifyTileDestroyed(Tilemap tilemap, Vector3Int cell)
    {
        TileDestroyed?.Invoke(tilemap, cell);
    }

    public static void RequestTileDestructionParticles(Tilemap tilemap, Vector3Int cell)
    {
        TileDestructionParticlesRequested?.Invoke(tilemap, cell);
    }

    /// <summary>
    /// Clears all subscribers so they do not survive into the next Play Mode
    /// session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset()
    {
        TileDestroyed = null;
        TileDestructionParticlesRequested = null;
    }
}
