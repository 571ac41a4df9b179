// The host's screen: prints the active UI as text, one element a line, and clicks an element by name or label.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Print and Click walk the same tree: canvases with no parent transform, skipping each hidden
    /// object together with its whole subtree.
    /// </summary>
    public static class ScreenPrinter
    {
        /// Every root object with a Canvas, then its visible descendants, indented by depth among the printed ones;
        /// the event system's selected element starts with "> ".
        public static string Print()
        {
            var screen = new StringBuilder();
            // Collects the texts already printed as labels of buttons, sliders and toggles, so a
            // later visit to the same text object does not print it again; one set is shared by
            // all canvases in a call.
            var labels = new HashSet<TMP_Text>();
            foreach (Canvas canvas in Roots())
            {
                Print(screen, canvas.transform, 0, labels);
            }
            return screen.ToString();
        }

        /// The mouse clicks the first visible element whose object name or shown text is the given one.
        public static bool Click(string name)
        {
            EventSystem eventSystem = EventSystem.current;
            // Matching is depth-first through the root canvases in unsorted order, so with two
            // matches the one found first is not fixed; objects that Print shows no line for can
            // match too.
            GameObject target = Roots().SelectMany(canvas => Visible(canvas.transform))
                .FirstOrDefault(go => go.name == name || go.TryGetComponent(out TMP_Text text) && Shown(text) == name);
            // Without a current event system or a match, nothing is clicked.
            if (eventSystem == null || target == null) return false;
            eventSystem.Click(target);
            return true;
        }

        /// The text as TextMeshPro shows it: tags stripped, inline sprites as [name], up to maxVisibleCharacters.
        public static string Shown(TMP_Text text)
        {
            // Sprite tags are rewritten before the general tag strip, which would otherwise delete
            // them, e.g. <sprite name="key"> becomes "[key]".
            string shown = Regex.Replace(text.text ?? string.Empty, "<sprite name=\"?([^\">]*)\"?[^>]*>", "[$1]");
            shown = Regex.Replace(shown, "<[^>]*>", string.Empty);
            // The cut counts characters of the stripped string.
            if (shown.Length > text.maxVisibleCharacters) shown = shown.Substring(0, text.maxVisibleCharacters);
            // Line breaks become " / " so each element stays on one printed line.
            return shown.Replace("\n", " / ").Trim();
        }

        private static IEnumerable<Canvas> Roots() =>
            Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Where(canvas => canvas.transform.parent == null);

        /// <summary>
        /// Only activeSelf is checked, which is enough because the walk stops at any hidden parent.
        /// </summary>
        private static bool IsHidden(GameObject go) =>
            !go.activeSelf || go.TryGetComponent(out CanvasGroup group) && group.enabled && group.alpha <= 0.001f;

        private static IEnumerable<GameObject> Visible(Transform t)
        {
            if (IsHidden(t.gameObject)) yield break;
            yield return t.gameObject;
            foreach (Transform child in t)
            {
                foreach (GameObject go in Visible(child)) yield return go;
            }
        }

        private static void Print(StringBuilder screen, Transform t, int depth, HashSet<TMP_Text> labels)
        {
            if (IsHidden(t.gameObject)) return;
            string line = Describe(t.gameObject, labels);
            if (line != null)
            {
                bool selected = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == t.gameObject;
                // Each line starts with a two-character marker, "> " or two spaces, then two
                // spaces per depth level.
                screen.Append(selected ? "> " : "  ").Append(' ', depth * 2).Append(line).Append('\n');
                // Depth grows only when a line was printed, so children of undescribed containers
                // keep the container's indentation.
                depth++;
            }
            foreach (Transform child in t)
            {
                Print(screen, child, depth, labels);
            }
        }

        private static string Describe(GameObject go, HashSet<TMP_Text> labels)
        {
            // The label is recorded here, before the children are walked, which is what keeps it
            // from being printed again as plain text.
            if (go.TryGetComponent(out Selectable selectable) && selectable.enabled)
            {
                TMP_Text label = go.GetComponentInChildren<TMP_Text>();
                if (label != null) labels.Add(label);
                string text = label != null ? $" \"{Shown(label)}\"" : string.Empty;
                string state = selectable.IsInteractable() ? string.Empty : " (disabled)";
                return selectable switch
                {
                    Slider slider => $"slider {go.name}{text} {Format(slider.value)}{state}",
                    Toggle toggle => $"toggle {go.name}{text} {(toggle.isOn ? "on" : "off")}{state}",
                    _ => $"button {go.name}{text}{state}",
                };
            }

            if (go.TryGetComponent(out TMP_Text tmp) && tmp.enabled && tmp.color.a > 0f && !labels.Contains(tmp))
            {
                string shown = Shown(tmp);
                // Empty shown text prints nothing; "(red)" appears only when the colour equals
                // Color.red exactly.
                return shown.Length > 0 ? $"text \"{shown}\"" + (tmp.color.Equals(Color.red) ? " (red)" : string.Empty) : null;
            }

            if (go.TryGetComponent(out Image image) && image.enabled && image.color.a > 0f
                && (image.sprite != null || image.type == Image.Type.Filled))
            {
                return $"image {go.name}"
                       + (image.sprite != null ? $" {image.sprite.name}" : string.Empty)
                       + (image.type == Image.Type.Filled ? $" fill {Format(image.fillAmount)}" : string.Empty);
            }

            // A bar, zone or marker that a minigame places by its anchors: its horizontal span.
            if (go.TryGetComponent(out RectTransform rect) && (!rect.anchorMin.Equals(Centre) || !rect.anchorMax.Equals(Centre)))
            {
                // One value when both x anchors are equal, otherwise a range, e.g. anchors 0.2 and
                // 0.35 print "bar Zone 0.2-0.35".
                string to = rect.anchorMax.x != rect.anchorMin.x ? "-" + Format(rect.anchorMax.x) : string.Empty;
                return $"bar {go.name} {Format(rect.anchorMin.x)}{to}";
            }

            return null;
        }

        /// <summary>
        /// RectTransforms with both anchors at the centre are skipped as plain layout.
        /// </summary>
        private static readonly Vector2 Centre = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// Up to two decimals in the invariant culture, e.g. 1 gives "1" and 0.333 gives "0.33".
        /// </summary>
        private static string Format(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
