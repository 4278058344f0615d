using UnityEngine;
using UnityEngine.UI;

namespace DravaRio {
    /// <summary>Draws a closed 1-unit outline around its rect with rounded corners.</summary>
    public sealed class RoundedOutline : MaskableGraphic {
        protected override void OnPopulateMesh(VertexHelper mesh) {
            mesh.Clear();
            Rect r = rectTransform.rect;
            // Matches the 16-unit corners of the group faces; a lower rect becomes a pill.
            float radius = Mathf.Min(16f, Mathf.Min(r.width, r.height) / 2);
            const int steps = 8;
            // Each corner runs a quarter turn from its own start angle: top right, top left,
            // bottom left, bottom right. Every point adds an outer and an inner vertex.
            for (int c = 0; c < 4; c++) {
                Vector2 centre = new Vector2(c == 0 || c == 3 ? r.xMax - radius : r.xMin + radius, c < 2 ? r.yMax - radius : r.yMin + radius);
                for (int i = 0; i <= steps; i++) {
                    float a = (c + i / (float)steps) * Mathf.PI / 2;
                    Vector2 n = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    mesh.AddVert(centre + n * radius, color, Vector2.zero);
                    mesh.AddVert(centre + n * (radius - 1), color, Vector2.zero);
                }
            }
            // The last pair joins the first, which closes the outline.
            int pairs = 4 * (steps + 1);
            for (int i = 0; i < pairs; i++) {
                int o = i * 2, next = (i + 1) % pairs * 2;
                mesh.AddTriangle(o, o + 1, next);
                mesh.AddTriangle(o + 1, next + 1, next);
            }
        }
    }
}
