/*
 * Tints every SpriteRenderer under a GameObject toward an orange color with a pulsing strength
 * while at least one caller holds a scope returned by Show. Show adds the component if it is
 * missing and raises a request count. The first request snapshots the renderers and their colors,
 * Update blends from those snapshots each frame, and disposing the last scope restores them.
 * Disabling or destroying the component while requests remain also restores the colors.
 */
using UnityEngine;

public sealed class TutorialObjectHighlight : MonoBehaviour
{
    private const float PulseSpeed = 4f;
    private const float MinimumBlend = 0.2f;
    private const float MaximumBlend = 0.65f;
    private static readonly Color HighlightColor = new Color(1f, 0.68f, 0f);

    private SpriteRenderer[] renderers = System.Array.Empty<SpriteRenderer>();
    private Color[] originalColors = System.Array.Empty<Color>();
    /// <summary>
    /// Number of scopes not yet disposed; only the step from 0 to 1 takes the color snapshot, and
    /// only the step from 1 to 0 restores it.
    /// </summary>
    private int activeRequests;

    public static System.IDisposable Show(Component target)
    {
        // A null target gets a do-nothing scope, so callers can dispose the result without
        // checking it.
        return target != null ? Show(target.gameObject) : EmptyScope.Instance;
    }

    public static System.IDisposable Show(GameObject target)
    {
        if (target == null)
        {
            return EmptyScope.Instance;
        }

        var highlight = target.GetComponent<TutorialObjectHighlight>();
        if (highlight == null)
        {
            highlight = target.AddComponent<TutorialObjectHighlight>();
        }

        highlight.Begin();
        return new HighlightScope(highlight);
    }

    private void Update()
    {
        if (activeRequests <= 0)
        {
            return;
        }

        // Maps the sine from -1..1 to 0..1; unscaled time keeps the pulse running even when
        // Time.timeScale is zero.
        float pulse = (Mathf.Sin(Time.unscaledTime * PulseSpeed) + 1f) * 0.5f;
        // Blend runs from 0.2 to 0.65; for example, a pulse of 0.5 gives 0.425.
        float blend = Mathf.Lerp(MinimumBlend, MaximumBlend, pulse);
        for (int index = 0; index < renderers.Length; index++)
        {
            SpriteRenderer renderer = renderers[index];
            if (renderer == null)
            {
                continue;
            }

            Color original = originalColors[index];
            Color target = HighlightColor;
            // Keeps each sprite's own alpha so that only its color shifts.
            target.a = original.a;
            renderer.color = Color.Lerp(original, target, blend);
        }
    }

    private void OnDisable()
    {
        if (activeRequests > 0)
        {
            RestoreColors();
        }
    }

    private void OnDestroy()
    {
        if (activeRequests > 0)
        {
            RestoreColors();
        }
    }

    private void Begin()
    {
        activeRequests++;
        if (activeRequests > 1)
        {
            return;
        }

        // Includes inactive children; renderers added after this snapshot are not tinted.
        renderers = GetComponentsInChildren<SpriteRenderer>(true);
        originalColors = new Color[renderers.Length];
        for (int index = 0; index < renderers.Length; index++)
        {
            if (renderers[index] != null)
            {
                originalColors[index] = renderers[index].color;
            }
        }
    }

    private void End()
    {
        activeRequests = Mathf.Max(0, activeRequests - 1);
        if (activeRequests == 0)
        {
            RestoreColors();
        }
    }

    private void RestoreColors()
    {
        if (renderers.Length != originalColors.Length)
        {
            return;
        }

        for (int index = 0; index < renderers.Length; index++)
        {
            if (renderers[index] != null)
            {
                renderers[index].color = originalColors[index];
            }
        }
    }

    private sealed class HighlightScope : System.IDisposable
    {
        private TutorialObjectHighlight highlight;

        public HighlightScope(TutorialObjectHighlight highlight)
        {
            this.highlight = highlight;
        }

        public void Dispose()
        {
            // A second Dispose returns here, so one scope never lowers the count twice.
            if (highlight == null)
            {
                return;
            }

            highlight.End();
            highlight = null;
        }
    }

    private sealed class EmptyScope : System.IDisposable
    {
        public static readonly EmptyScope Instance = new EmptyScope();

        public void Dispose()
        {
        }
    }
}
