/*
 * Each frame, tests whether the cell under the character holds the ladder tile; vertical input
 * there starts climbing, which turns off gravity and sets vertical speed from input, and leaving
 * the ladder restores the gravity saved in Awake.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

/// <summary>
/// Detects overlap with a ladder tile and toggles character climbing state
/// </summary>
public class CharacterLadder : MonoBehaviour
{
    [SerializeField]
    private float climbSpeed = 3f;

    [SerializeField]
    private Rigidbody2D body;

    [SerializeField]
    private Tilemap tilemap;

    [SerializeField]
    private TileBase ladderTile;

    private float defaultGravity;

    public bool IsClimbing
    { get; private set; }

    private void Awake()
    {
        defaultGravity = body.gravityScale;
    }

    private void Update()
    {
        float verticalInput = InputS.GetVerticalMovementRaw();
        bool isOnLadder = IsOnLadder();

        if (!isOnLadder)
        {
            StopClimbing();
            return;
        }

        // Once climbing, zero input keeps it on: with gravity off, velocity.y becomes 0 and the
        // character hangs still.
        if (!IsClimbing && verticalInput != 0f)
        {
            IsClimbing = true;
        }

        if (!IsClimbing)
        {
            return;
        }

        body.gravityScale = 0f;

        Vector2 velocity = body.linearVelocity;
        velocity.y = verticalInput * climbSpeed;

        body.linearVelocity = velocity;
    }

    private bool IsOnLadder()
    {
        Vector3Int cell = tilemap.WorldToCell(transform.position);
        return tilemap.GetTile(cell) == ladderTile;
    }

    private void StopClimbing()
    {
        // This guard keeps gravity from being reset every frame while off the ladder.
        if (!IsClimbing)
        {
            return;
        }

        IsClimbing = false;
        body.gravityScale = defaultGravity;
    }
}
