// Stand-in for TextMeshPro: TMP_Text and TextMeshProUGUI hold the text and its style; TMP_SpriteAsset names its sprites.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Center }

    public enum FontStyles { Normal = 0, Bold = 1 }

    public class TMP_FontAsset : Object
    {
    }

    public class TMP_SpriteAsset : ScriptableObject
    {
        /// The names of the asset's sprites (the host fills it as the asset file would).
        public List<string> spriteNames = new List<string>();

        public int GetSpriteIndexFromName(string name) => spriteNames.IndexOf(name);
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text = string.Empty;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public TMP_SpriteAsset spriteAsset;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;
        public bool enableAutoSizing;
        public float fontSizeMin;
        public float fontSizeMax;
        public int maxVisibleCharacters = 99999;

        /// Fills {0}, {1} with the values (a format after the colon, e.g. {0:00}, as in .NET).
        public void SetText(string sourceText, float arg0, float arg1 = 0f, float arg2 = 0f)
            => text = string.Format(CultureInfo.InvariantCulture, sourceText, arg0, arg1, arg2);

        public void ForceMeshUpdate()
        {
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
