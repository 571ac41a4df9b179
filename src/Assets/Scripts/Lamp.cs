/*
 * Keeps a static registry of enabled lamps, which OnEnable and OnDisable fill and empty, and
 * answers whether a world point lies inside the outer radius of any lit, active lamp.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class Lamp : MonoBehaviour
{
    public static List<Lamp> lamps = new List<Lamp>();

    [SerializeField]
    private Light2D light2D;

    /// <summary>
    /// Runs before the first scene loads, so the list starts empty even when statics survive
    /// between play sessions.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset()
    {
        lamps.Clear();
    }

    private void OnEnable()
    {
        lamps.Add(this);
    }

    private void OnDisable()
    {
        lamps.Remove(this);
    }

    public static bool CheckIllumination(Vector2 position)
    {
        foreach (Lamp lamp in lamps)
        {
            if (lamp == null ||
                lamp.light2D == null ||
                !lamp.light2D.enabled ||
                !lamp.gameObject.activeInHierarchy)
                continue;

            float distance = Vector2.Distance(
                lamp.light2D.transform.position,
                position
            );

            // Example: a lamp at (0,0) with outer radius 3 lights (2,2), which is about 2.83 away.
            if (distance <= lamp.light2D.pointLightOuterRadius)
                return true;
        }

        return false;
    }
}
