/*
 * Varies a 2D light's intensity every frame with Perlin noise, scaling the intensity it had at
 * Awake, and restores that value when disabled.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class LightFlicker : MonoBehaviour
{
    [SerializeField]
    private Light2D light2D;

    [SerializeField, Range(0f, 1f)]
    private float amount = 0.08f;

    [SerializeField]
    private float speed = 2f;

    private float _baseIntensity;
    private float _noiseOffset;

    private void Awake()
    {
        if (light2D == null)
            light2D = GetComponent<Light2D>();

        _baseIntensity = light2D.intensity;
        // A random offset keeps several flickering lights out of step.
        _noiseOffset = Random.Range(0f, 100f);
    }

    private void Update()
    {
        float noise = Mathf.PerlinNoise(_noiseOffset, Time.time * speed);

        // With amount 0.08 the intensity stays between 92% and 100% of the base.
        float multiplier = Mathf.Lerp(1f - amount, 1f, noise);

        light2D.intensity = _baseIntensity * multiplier;
    }

    private void OnDisable()
    {
        if (light2D != null)
            light2D.intensity = _baseIntensity;
    }
}
