// Stand-in for Unity UI's graphics: Graphic, MaskableGraphic, VertexHelper, Image and Material (nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => transform as RectTransform;

        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;

        /// <summary>
        /// The default mesh stays empty in this stub, while Unity's Graphic adds a coloured quad
        /// over the rect.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();

        internal void Rebuild() => OnPopulateMesh(new VertexHelper());
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    /// The mesh a graphic builds: vertices (position, colour, uv) and triangles.
    public class VertexHelper
    {
        private readonly List<(Vector3 position, Color color, Vector2 uv)> vertices = new List<(Vector3, Color, Vector2)>();
        private readonly List<int> indices = new List<int>();

        public int currentVertCount => vertices.Count;

        public void Clear()
        {
            vertices.Clear();
            indices.Clear();
        }

        public void AddVert(Vector3 position, Color color, Vector2 uv0) => vertices.Add((position, color, uv0));

        public void AddTriangle(int idx0, int idx1, int idx2) => indices.AddRange(new[] { idx0, idx1, idx2 });
    }

    public class Image : MaskableGraphic
    {
        /// <summary>
        /// Unity's Image.Type also has Sliced and Tiled.
        /// </summary>
        public enum Type { Simple, Filled }

        public Sprite sprite;
        public Type type;
        public float fillAmount = 1f;
        public bool preserveAspect;
    }
}

namespace UnityEngine
{
    public class Material : Object
    {
    }
}
