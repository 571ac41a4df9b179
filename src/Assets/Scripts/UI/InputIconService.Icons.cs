using TMPro;
using UnityEngine.InputSystem;

public sealed partial class InputIconService
{
    /// <summary>
    /// The sprite of the action's current binding in the current device family's
    /// sprite asset, named after the control path ("space", "buttonSouth", "dpad_up").
    /// </summary>
    public bool TryGetIcon(string actionName, out TMP_SpriteAsset asset, out string spriteName)
    {
        asset = CurrentSpriteAsset;
        spriteName = null;
        InputAction action = FindAction(actionName);
        if (asset == null || action == null)
        {
            return false;
        }

        int bindingIndex = FindCurrentBindingIndex(action);
        if (bindingIndex < 0)
        {
            return false;
        }

        string path = action.bindings[bindingIndex].effectivePath;
        spriteName = NormalizeControlPath(path.Substring(path.IndexOf('/') + 1));
        return asset.GetSpriteIndexFromName(spriteName) >= 0;
    }
}
