/*
 * Sets the game area when the player leaves this trigger: leaving above it selects Surface,
 * otherwise Mine.
 */
using Core.Foundation;
using UnityEngine;

public class AreaModeTrigger : MonoBehaviour
{
    private void OnTriggerExit2D(Collider2D other)
    {
        if (!other.CompareTag("Player")) return;
        var exitedAbove = other.transform.position.y > transform.position.y;
        var area = exitedAbove ? AreaMode.Surface : AreaMode.Mine;
        SingletonMono<GameModeController>.I.SetArea(area);
    }
}
