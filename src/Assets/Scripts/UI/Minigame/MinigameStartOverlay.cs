/*
 * Builds at runtime a full-size dark overlay with a centered prompt that asks the player to press
 * the confirm input to start, and switches that overlay on and off. Create returns the overlay
 * inactive, or null when there is no parent. SetVisible moves the overlay to the last sibling
 * before activating it, so it draws above the parent's other children.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class MinigameStartOverlay
{
    private const string Prompt = "НАЖМИТЕ {input:Confirm} ЧТОБЫ НАЧАТЬ";

    public static GameObject Create(RectTransform parent, TMP_Text styleSource)
    {
        if (parent == null)
        {
            return null;
        }

        var overlayObject = new GameObject(
            "StartOverlay",
            typeof(RectTransform),
            typeof(CanvasRenderer),
            typeof(Image),
            typeof(LayoutElement));
        overlayObject.layer = parent.gameObject.layer;
        // Passing false keeps the local values, so the anchors set next are relative to the
        // parent.
        overlayObject.transform.SetParent(parent, false);

        var overlayRect = overlayObject.GetComponent<RectTransform>();
        Stretch(overlayRect);

        var background = overlayObject.GetComponent<Image>();
        background.color = new Color(0f, 0f, 0f, 0.9f);
        // The background catches raycasts, so clicks do not reach controls underneath while the
        // overlay is shown.
        background.raycastTarget = true;

        // ignoreLayout keeps a layout group on the parent from sizing or placing the overlay, so
        // the full stretch holds.
        overlayObject.GetComponent<LayoutElement>().ignoreLayout = true;

        var promptObject = new GameObject(
            "Prompt",
            typeof(RectTransform),
            typeof(CanvasRenderer),
        typeof(TextMeshProUGUI),
        typeof(Outline));
        promptObject.layer = overlayObject.layer;
        promptObject.transform.SetParent(overlayRect, false);

        var promptRect = promptObject.GetComponent<RectTransform>();
        // Insets the prompt 8% from each side and 15% from the top and bottom, with zero pixel
        // offsets.
        promptRect.anchorMin = new Vector2(0.08f, 0.15f);
        promptRect.anchorMax = new Vector2(0.92f, 0.85f);
        promptRect.offsetMin = Vector2.zero;
        promptRect.offsetMax = Vector2.zero;

        var promptText = promptObject.GetComponent<TextMeshProUGUI>();
        var promptBinding = promptObject.AddComponent<InputPromptText>();
        promptBinding.SetText(Prompt);
        promptText.alignment = TextAlignmentOptions.Center;
        promptText.fontStyle = FontStyles.Bold;
        promptText.color = new Color(1f, 0.86f, 0.48f, 1f);
        // Auto sizing fits the prompt between 18 and 34 points inside the inset rect, whatever
        // text the binding produces.
        promptText.enableAutoSizing = true;
        promptText.fontSizeMin = 18f;
        promptText.fontSizeMax = 34f;
        promptText.raycastTarget = false;

        // Without a style source the prompt keeps the default TextMeshPro font.
        if (styleSource != null)
        {
            promptText.font = styleSource.font;
            promptText.fontSharedMaterial = styleSource.fontSharedMaterial;
        }

        var shadow = promptObject.GetComponent<Outline>();
        shadow.effectColor = new Color(0f, 0f, 0f, 0.9f);
        shadow.effectDistance = new Vector2(2f, -2f);
        shadow.useGraphicAlpha = true;

        overlayObject.SetActive(false);
        return overlayObject;
    }

    public static void SetVisible(GameObject overlay, bool visible)
    {
        if (overlay == null)
        {
            return;
        }

        if (visible)
        {
            overlay.transform.SetAsLastSibling();
        }

        overlay.SetActive(visible);
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }
}
