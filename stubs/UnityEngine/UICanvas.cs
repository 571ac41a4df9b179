// Stand-in for Unity's UI canvas parts: Canvas, CanvasGroup, CanvasRenderer, RectTransform, LayoutElement, Outline.
using UnityEngine.UI;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        /// Rebuilds the mesh of every active graphic (nothing is drawn; the mesh only goes through OnPopulateMesh).
        public static void ForceUpdateCanvases()
        {
            foreach (Graphic graphic in FindObjectsByType<Graphic>(FindObjectsSortMode.None))
            {
                if (graphic.isActiveAndEnabled) graphic.Rebuild();
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        /// <summary>
        /// This is taken as localPosition directly. In Unity it is measured from the anchor
        /// reference point, so the two differ once the anchors or the parent's pivot move away from
        /// the parent's centre.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Scale(sizeDelta, pivot);
            set
            {
                Vector2 delta = value - offsetMin;
                sizeDelta -= delta;
                anchoredPosition += Scale(delta, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 delta = value - offsetMax;
                sizeDelta += delta;
                anchoredPosition += Scale(delta, pivot);
            }
        }

        /// The rectangle around the pivot: sizeDelta plus the anchors' share of the parent's rectangle.
        public Rect rect
        {
            get
            {
                Rect parentRect = parent is RectTransform parentRectTransform ? parentRectTransform.rect : default;
                float width = sizeDelta.x + (anchorMax.x - anchorMin.x) * parentRect.width;
                float height = sizeDelta.y + (anchorMax.y - anchorMin.y) * parentRect.height;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        private static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }
}

namespace UnityEngine.UI
{
    public sealed class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout;
    }

    public sealed class Outline : MonoBehaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
        public bool useGraphicAlpha = true;
    }
}
