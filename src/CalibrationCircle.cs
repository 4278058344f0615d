/*
 * Draws a ring 3 units wide, inscribed in the smaller side of the rect. It uses 129 pairs of outer
 * and inner vertices and two triangles for each of the 128 segments. The last pair repeats angle
 * 0, so the ring closes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DravaRio {
    /// <summary>绘制内切于矩形、宽 3 像素的圆环。</summary>
    public sealed class CalibrationCircle : MaskableGraphic {
        protected override void OnPopulateMesh(VertexHelper mesh) {
            mesh.Clear();
            Rect r = rectTransform.rect;
            float radius = Mathf.Min(r.width, r.height) / 2;
            const int segments = 128;
            for (int i = 0; i <= segments; i++) {
                float a = i * Mathf.PI * 2 / segments;
                Vector2 n = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                mesh.AddVert(r.center + n * radius, color, Vector2.zero);
                mesh.AddVert(r.center + n * (radius - 3), color, Vector2.zero);
                if (i < segments) {
                    int o = i * 2;
                    // Each quad joins this pair of vertices to the next one.
                    mesh.AddTriangle(o, o + 1, o + 2);
                    mesh.AddTriangle(o + 1, o + 3, o + 2);
                }
            }
        }
    }
}
