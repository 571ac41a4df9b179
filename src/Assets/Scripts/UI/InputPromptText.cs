/*
 * Renders a TMP label through InputPromptFormatter, expanding input tokens in either the inspector
 * text or a runtime override. It re-renders on enable and on every IconsChanged.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// The only text-label component that switches to input-prompt mode. Ordinary
/// TMP labels remain untouched because this component is not attached to them.
/// </summary>
[RequireComponent(typeof(TMP_Text))]
public sealed class InputPromptText : MonoBehaviour
{
    [SerializeField] private TMP_Text label;
    [TextArea]
    [SerializeField] private string text;

    private string runtimeText;
    private bool useRuntimeText;

    private void Awake()
    {
        if (label == null)
        {
            label = GetComponent<TMP_Text>();
        }
    }

    private void OnEnable()
    {
        InputIconService.IconsChanged += Refresh;
        Refresh();
    }

    private void OnDisable()
    {
        InputIconService.IconsChanged -= Refresh;
    }

    public void SetText(string value)
    {
        // Null is stored as empty text, so the override stays active and the label becomes blank.
        runtimeText = value ?? string.Empty;
        useRuntimeText = true;
        Refresh();
    }

    public void ClearRuntimeText()
    {
        runtimeText = null;
        // Goes back to the serialized inspector text.
        useRuntimeText = false;
        Refresh();
    }

    public void Refresh()
    {
        if (label == null)
        {
            return;
        }

        string source = useRuntimeText ? runtimeText : text;
        InputIconService service = InputIconService.I;
        if (service != null)
        {
            // Uses the current family's sprite set. Without the service, the sprite asset is left
            // alone and the formatter returns the source unchanged.
            label.spriteAsset = service.CurrentSpriteAsset;
        }

        label.text = InputPromptFormatter.Format(source);
    }
}
