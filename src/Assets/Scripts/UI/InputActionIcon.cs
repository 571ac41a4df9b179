/*
 * Shows one action's prompt in a TMP label, as a sprite from InputIconService when one is found,
 * otherwise as the binding's display text. It refreshes whenever it is enabled and whenever
 * IconsChanged fires.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// Keeps an independent prompt element synchronised with the active input device.
/// </summary>
[RequireComponent(typeof(TMP_Text))]
public sealed class InputActionIcon : MonoBehaviour
{
    [SerializeField] private string actionName;
    [SerializeField] private TMP_Text label;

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

    public void Refresh()
    {
        if (label == null)
        {
            return;
        }

        InputIconService service = InputIconService.I;
        if (service == null)
        {
            // The label keeps its old text; the service's Start raises IconsChanged, which
            // refreshes it later.
            return;
        }

        if (service.TryGetIcon(actionName, out TMP_SpriteAsset spriteAsset, out string spriteName))
        {
            label.spriteAsset = spriteAsset;
            // The sprite asset is set together with the markup so that the sprite name resolves
            // against it.
            label.text = $"<sprite name=\"{spriteName}\">";
        }
        else
        {
            label.text = service.GetBindingDisplayName(actionName);
        }
    }
}
