/*
 * Draws a 24-hour dial as a custom UI mesh. The mesh has a filled disc, a ring split into a
 * day-coloured upper half and a night-coloured lower half, and 24 hour ticks just inside the ring.
 * OnPopulateMesh clears the mesh, works out both radii from the rect, then adds the three parts in
 * order. Each part reads currentVertCount before adding vertices, so its triangle indices point
 * only at its own vertices.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GamePlay
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class DayNightDialGraphic : MaskableGraphic
    {
        /// <summary>
        /// The disc and the ring share this angular step count. With an even count the day/night
        /// split falls exactly on segment edges; 96 gives 3.75° steps, with an edge at 180°.
        /// </summary>
        [SerializeField, Min(24)] private int segments = 96;
        [SerializeField, Min(1f)] private float ringThickness = 12f;
        [SerializeField, Min(0f)] private float edgePadding = 5f;
        [SerializeField] private Color dialColor = new Color(0.055f, 0.035f, 0.025f, 0.98f);
        [SerializeField] private Color dayColor = new Color(0.98f, 0.65f, 0.2f, 1f);
        [SerializeField] private Color nightColor = new Color(0.22f, 0.42f, 0.72f, 1f);
        [SerializeField] private Color tickColor = new Color(1f, 0.91f, 0.69f, 0.72f);

        protected override void OnPopulateMesh(VertexHelper vertexHelper)
        {
            // The whole mesh is rebuilt each time, so vertices from the previous build are dropped
            // first.
            vertexHelper.Clear();

            var rect = GetPixelAdjustedRect();
            var center = rect.center;
            // Fits the smaller rect side minus the padding, and never goes below 1. A 100×80 rect
            // with padding 5 gives 80 × 0.5 − 5 = 35, and a thickness of 12 then gives an inner
            // radius of 23.
            var outerRadius = Mathf.Max(1f, Mathf.Min(rect.width, rect.height) * 0.5f - edgePadding);
            // If ringThickness exceeds the outer radius, the inner radius is clamped to 1 instead
            // of going negative.
            var innerRadius = Mathf.Max(1f, outerRadius - ringThickness);

            // The ticks are added after the disc, so they lie over its fill.
            AddDisc(vertexHelper, center, innerRadius);
            AddRing(vertexHelper, center, innerRadius, outerRadius);
            AddTicks(vertexHelper, center, innerRadius);
        }

        private void AddDisc(VertexHelper vertexHelper, Vector2 center, float radius)
        {
            // The center vertex is the hub of a triangle fan.
            var centerIndex = vertexHelper.currentVertCount;
            vertexHelper.AddVert(center, dialColor, Vector2.zero);

            // Adds segments + 1 rim vertices, the last at 2π, which repeats the first. The final
            // triangle can then close the fan without wrapping its index.
            for (var i = 0; i <= segments; i++)
            {
                var angle = i * Mathf.PI * 2f / segments;
                var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                vertexHelper.AddVert(center + direction * radius, dialColor, Vector2.zero);
            }

            for (var i = 0; i < segments; i++)
            {
                // The rim vertices start one past the center vertex, so triangle i uses rim
                // vertices i and i + 1.
                vertexHelper.AddTriangle(centerIndex, centerIndex + i + 1, centerIndex + i + 2);
            }
        }

        private void AddRing(VertexHelper vertexHelper, Vector2 center, float innerRadius, float outerRadius)
        {
            // Each segment gets four vertices of its own, so it keeps one flat colour. Shared
            // vertices would blend day and night colours across the boundary.
            for (var i = 0; i < segments; i++)
            {
                var angleA = i * Mathf.PI * 2f / segments;
                var angleB = (i + 1) * Mathf.PI * 2f / segments;

                // The sine of the segment's middle angle picks the colour. A non-negative value
                // means the upper half (0° to 180°), which gets dayColor; the lower half gets
                // nightColor.
                var segmentColor = Mathf.Sin((angleA + angleB) * 0.5f) >= 0f ? dayColor : nightColor;
                var directionA = new Vector2(Mathf.Cos(angleA), Mathf.Sin(angleA));
                var directionB = new Vector2(Mathf.Cos(angleB), Mathf.Sin(angleB));
                var segmentIndex = vertexHelper.currentVertCount;

                vertexHelper.AddVert(center + directionA * innerRadius, segmentColor, Vector2.zero);
                vertexHelper.AddVert(center + directionA * outerRadius, segmentColor, Vector2.zero);
                vertexHelper.AddVert(center + directionB * outerRadius, segmentColor, Vector2.zero);
                vertexHelper.AddVert(center + directionB * innerRadius, segmentColor, Vector2.zero);

                // Two triangles form the quad inner A, outer A, outer B, inner B.
                vertexHelper.AddTriangle(segmentIndex, segmentIndex + 1, segmentIndex + 2);
                vertexHelper.AddTriangle(segmentIndex, segmentIndex + 2, segmentIndex + 3);
            }
        }

        private void AddTicks(VertexHelper vertexHelper, Vector2 center, float innerRadius)
        {
            for (var hour = 0; hour < 24; hour++)
            {
                // Hour h sits at 270° − 15h, so hours run clockwise from the bottom: 0 at the
                // bottom, 6 at the left, 12 at the top inside the day half, and 18 at the right.
                var angle = (270f - hour * 15f) * Mathf.Deg2Rad;
                var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                // This is perpendicular to the radial direction and gives each tick its width.
                var tangent = new Vector2(-direction.y, direction.x);
                // Hours 0, 6, 12 and 18 get longer, thicker ticks.
                var isMajor = hour % 6 == 0;
                var tickLength = isMajor ? 8f : 4f;
                var tickHalfWidth = isMajor ? 1.4f : 0.7f;
                // Ticks start 2 units inside the ring and run inward. With an inner radius of 23,
                // a major tick spans radii 13 to 21 and a minor tick spans 17 to 21.
                var outerPoint = center + direction * (innerRadius - 2f);
                var innerPoint = center + direction * (innerRadius - 2f - tickLength);
                var tickIndex = vertexHelper.currentVertCount;

                vertexHelper.AddVert(innerPoint - tangent * tickHalfWidth, tickColor, Vector2.zero);
                vertexHelper.AddVert(outerPoint - tangent * tickHalfWidth, tickColor, Vector2.zero);
                vertexHelper.AddVert(outerPoint + tangent * tickHalfWidth, tickColor, Vector2.zero);
                vertexHelper.AddVert(innerPoint + tangent * tickHalfWidth, tickColor, Vector2.zero);

                vertexHelper.AddTriangle(tickIndex, tickIndex + 1, tickIndex + 2);
                vertexHelper.AddTriangle(tickIndex, tickIndex + 2, tickIndex + 3);
            }
        }
    }
}
