/*
 * Recolors each vertex of the face graphic by height: darker toward the bottom, lighter toward the
 * top. Vertices that are strongly red, with red above 0.7 and green below 0.55, count as accent
 * and get a milder gradient. For those, Hover adds up to 0.06 more white. Alpha is kept as it was.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DravaRio {
    /// <summary>竖直渐变：上缘提亮、下缘压暗，悬停时强调色略微提亮。</summary>
    public sealed class ButtonSurface : BaseMeshEffect {
        /// <summary>
        /// Set by ButtonMotion, which marks the vertices dirty so the mesh is rebuilt with the new
        /// value.
        /// </summary>
        public float Hover;

        public override void ModifyMesh(VertexHelper vertices) {
            if (!IsActive()) return;
            Rect r = graphic.rectTransform.rect;
            UIVertex v = default;
            for (int i = 0; i < vertices.currentVertCount; i++) {
                vertices.PopulateUIVertex(ref v, i);
                Color c = v.color;
                bool accent = c.r > 0.7f && c.g < 0.55f;
                float t = Mathf.InverseLerp(r.yMin, r.yMax, v.position.y);
                Color shade = Color.Lerp(c, Color.black, accent ? 0.035f : 0.012f);
                Color lit = Color.Lerp(c, Color.white, accent ? 0.2f + Hover * 0.06f : 0.64f);
                Color color = Color.Lerp(shade, lit, t);
                color.a = c.a;
                v.color = color;
                vertices.SetUIVertex(v, i);
            }
        }
    }
}
