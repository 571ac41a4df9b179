/*
 * Scales a 2D light's intensity and a glow sprite's alpha by a factor from 0 to 1 given through
 * SetFactor, with optional Perlin-noise flicker on the light. SetFactor refreshes both; Update
 * refreshes only the light, since flicker never touches the glow.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace GamePlay
{
    public class DayNightLight : MonoBehaviour
    {
        [SerializeField] private Light2D targetLight;
        [Header("Glow")]
        [SerializeField] private SpriteRenderer glow;
        [Min(0f)]
        [SerializeField] private float maxIntensity = 1f;
        [Range(0f, 1f)]
        [SerializeField] private float maxGlowAlpha = 1f;

        [Header("Flicker")]
        [SerializeField] private bool flicker;
        [Range(0f, 1f)]
        [SerializeField] private float flickerAmount = 0.1f;
        [Min(0f)]
        [SerializeField] private float flickerSpeed = 3f;

        private float factor;
        private float flickerSeed;
        private bool factorInitialized;

        private void Awake()
        {
            // A random seed gives each light its own noise row, so several lights don't flicker in
            // step.
            flickerSeed = Random.Range(0f, 100f);
            UpdateGlow();
            UpdateLight();
            // Marks factor 0 as applied, so a later SetFactor(0) is skipped as unchanged.
            factorInitialized = true;
        }

		private void Update()
		{
            // At factor zero the light stays at 0 and needs no per-frame work.
            if (!flicker || factor <= 0)
            {
                return;
            }

            UpdateLight();
		}

		public void SetFactor(float value)
        {
            var clampedValue = Mathf.Clamp01(value); 
            // Before the first apply an equal value still passes, so the visuals get set at least
            // once.
            if (factorInitialized && Mathf.Approximately(factor, clampedValue))
            {
                return;
            }

            factor = clampedValue;
            factorInitialized = true;
            UpdateGlow();
            UpdateLight();
        }

        private void UpdateLight()
        {
            if (targetLight == null) return;

            var intensity = maxIntensity * factor;
            if (flicker && factor > 0f)
            {
                var noise = Mathf.PerlinNoise(flickerSeed, Time.time * flickerSpeed);
                // Example: flickerAmount 0.1 maps noise 0 to 1 onto a multiplier of 0.9 to 1.1, so
                // maxIntensity 1 at factor 0.5 swings between 0.45 and 0.55.
                var multiplier = Mathf.Lerp(1f - flickerAmount, 1f + flickerAmount, noise);
                intensity *= multiplier;
            }

            targetLight.intensity = intensity;
        }

        private void UpdateGlow()
        {
            if (glow == null) return;

            var color = glow.color;
            color.a = maxGlowAlpha * factor;
            glow.color = color;
        }
    }

}
