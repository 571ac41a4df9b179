/*
 * Shows a pulsing marker over a quest customer. Each frame while the marker root is active, its
 * scale and the glow text's alpha follow the same sine wave. Hiding the marker restores the scale
 * cached in Awake.
 */
using TMPro;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class QuestCustomerMarker : MonoBehaviour
{
    [SerializeField] private GameObject markerRoot;
    [SerializeField] private TMP_Text diamond;
    [SerializeField] private TMP_Text glow;
    [SerializeField, Min(0)] private float pulseSpeed = 2f;
    [SerializeField, Range(0f, 0.5f)] private float pulseScale = 0.12f;
    [SerializeField, Range(0f, 1f)] private float minGlowAlpha = 0.2f;
    [SerializeField, Range(0f, 1f)] private float maxGlowAlpha = 0.65f;

    private Vector3 _initialScale = Vector3.one;

    private void Awake()
    {
        if (markerRoot != null)
        {
            _initialScale = markerRoot.transform.localScale;
        }

        // The marker starts hidden until a caller turns it on.
        SetVisible(false);
    }

    private void Update()
    {
        if (markerRoot == null || !markerRoot.activeSelf)
        {
            return;
        }

        // Unscaled time keeps the pulse running while time scale is zero. The pulse maps the sine
        // into 0..1, so with pulseScale 0.12 the scale swings between 1x and 1.12x.
        float pulse = (Mathf.Sin(Time.unscaledTime * pulseSpeed) + 1f) * 0.5f;
        markerRoot.transform.localScale = _initialScale * (1f + pulse * pulseScale);

        if (glow != null)
        {
            Color color = glow.color;
            color.a = Mathf.Lerp(minGlowAlpha, maxGlowAlpha, pulse);
            glow.color = color;
        }
    }

    public void SetVisible(bool visible)
    {
        if (markerRoot == null)
        {
            return;
        }

        markerRoot.SetActive(visible);
        if (!visible)
        {
            // The scale is reset so that the next show starts from the cached size instead of a
            // mid-pulse value.
            markerRoot.transform.localScale = _initialScale;
        }
    }
}
