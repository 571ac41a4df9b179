using UnityEngine;

/// <summary>
/// Determines whether a character is standing on a ground surface and exposes
/// the result through <see cref="IsGrounded"/>.
/// </summary>
public class GroundSensor : MonoBehaviour
{
    [SerializeField]
    private Transform checkPoint;

    [SerializeField]
    private Vector2 checkSize = new(0.6f, 0.1f);

    [SerializeField]
    private LayerMask groundMask;

    /// <summary>
    /// The latest grounded state published by <see cref="Refresh"/>.
    /// </summary>
    public bool IsGrounded
    { get; private set; }

    /// <summary>
    /// Checks whether the current ground surface overlaps the sensor area.
    /// </summary>
    public void Refresh()
    {
        Vector2 position = checkPoint != null
            ? checkPoint.position
            : transform.position;

        IsGrounded = Physics2D.OverlapBox(
            position,
            checkSize,
            0f,
            groundMask) != null;
    }
}
