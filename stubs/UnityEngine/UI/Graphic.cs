// Stand-in for the Unity engine (UI area): graphics, meshes built on demand, masks, effects, fitter and the graphic raycaster.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine {
    /// <summary>Holds the mesh of the Graphic on its object; nothing is drawn.</summary>
    public sealed partial class CanvasRenderer : Component {
        Mesh mesh;
        public bool cull { get; set; }
        /// <summary>Rebuilds from the graphic's OnPopulateMesh and mesh modifiers when it is dirty.</summary>
        public Mesh GetMesh() {
            var graphic = GetComponent<Graphic>();
            if (graphic && graphic.meshDirty && graphic.IsActive()) {
                graphic.meshDirty = false;
                mesh = graphic.BuildMesh(mesh);
            }
            return mesh;
        }
        public void Clear() => mesh = null;
    }
}

namespace UnityEngine.UI {
    public partial class VertexHelper {
        readonly List<Vector3> positions = new List<Vector3>();
        readonly List<Color32> colors = new List<Color32>();
        readonly List<Vector4> uv0 = new List<Vector4>();
        readonly List<int> indices = new List<int>();

        public int currentVertCount => positions.Count;
        public void Clear() { positions.Clear(); colors.Clear(); uv0.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) { positions.Add(position); colors.Add(color); this.uv0.Add(uv0); }
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
        public void PopulateUIVertex(ref UIVertex vertex, int i) { vertex.position = positions[i]; vertex.color = colors[i]; vertex.uv0 = uv0[i]; }
        public void SetUIVertex(UIVertex vertex, int i) { positions[i] = vertex.position; colors[i] = vertex.color; uv0[i] = vertex.uv0; }
        /// <summary>
        /// Only positions, colours and triangles reach the mesh here. Unity's FillMesh also writes
        /// the UV channels, normals and tangents, so the uv0 stored on vertices never reaches the
        /// Mesh.
        /// </summary>
        public void FillMesh(Mesh mesh) {
            mesh.Clear();
            mesh.vertices = positions.ToArray();
            mesh.colors32 = colors.ToArray();
            mesh.triangles = indices.ToArray();
        }

        /// <summary>Puts an offset, recoloured copy of the mesh underneath it (Shadow).</summary>
        internal void AddShadow(Color32 color, Vector2 offset) {
            int n = positions.Count;
            positions.InsertRange(0, positions.Select(p => new Vector3(p.x + offset.x, p.y + offset.y, p.z)).ToArray());
            colors.InsertRange(0, colors.Select(c => { var s = color; s.a = (byte)(s.a * c.a / 255); return s; }).ToArray());
            uv0.InsertRange(0, uv0.ToArray());
            var copy = indices.ToArray();
            for (int i = 0; i < indices.Count; i++) indices[i] += n;
            indices.InsertRange(0, copy);
        }

        internal void AddQuad(Rect r, Color32 color) {
            int start = currentVertCount;
            AddVert(new Vector3(r.xMin, r.yMin, 0), color, new Vector4(0, 0, 0, 0));
            AddVert(new Vector3(r.xMin, r.yMax, 0), color, new Vector4(0, 1, 0, 0));
            AddVert(new Vector3(r.xMax, r.yMax, 0), color, new Vector4(1, 1, 0, 0));
            AddVert(new Vector3(r.xMax, r.yMin, 0), color, new Vector4(1, 0, 0, 0));
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }
    }

    public abstract partial class Graphic : UIBehaviour {
        Color m_Color = Color.white;
        Material m_Material;
        CanvasRenderer m_Renderer;
        internal bool meshDirty = true;

        public virtual Color color { get => m_Color; set { m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get; set; } = true;
        /// <summary>
        /// With no material set, this returns null. Unity instead returns the graphic's default
        /// material. Setting a material here also marks nothing dirty, where Unity marks the
        /// material dirty.
        /// </summary>
        public virtual Material material { get => m_Material; set => m_Material = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer {
            get {
                if (!m_Renderer) m_Renderer = GetComponent<CanvasRenderer>();
                if (!m_Renderer) m_Renderer = gameObject.AddComponent<CanvasRenderer>();
                return m_Renderer;
            }
        }

        /// <summary>
        /// Only the mesh is marked dirty here. Unity's SetAllDirty also marks layout and material
        /// dirty.
        /// </summary>
        public virtual void SetAllDirty() => SetVerticesDirty();
        public virtual void SetVerticesDirty() => meshDirty = true;

        protected override void OnEnable() => SetAllDirty();
        protected override void OnDisable() { if (m_Renderer || GetComponent<CanvasRenderer>()) canvasRenderer.Clear(); meshDirty = true; }

        /// <summary>The default mesh: one quad over the rect in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) {
            vh.Clear();
            vh.AddQuad(rectTransform.rect, color);
        }

        internal Mesh BuildMesh(Mesh mesh) {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            foreach (var c in GetComponents<Component>())
                if (c is IMeshModifier modifier && (!(c is Behaviour b) || b.enabled)) modifier.ModifyMesh(vh);
            if (!mesh) mesh = new Mesh();
            vh.FillMesh(mesh);
            return mesh;
        }
    }

    public abstract partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        Sprite m_Sprite;
        Type m_Type;
        FillMethod m_FillMethod = FillMethod.Radial360;
        float m_FillAmount = 1;
        public Sprite sprite { get => m_Sprite; set { m_Sprite = value; SetAllDirty(); } }
        public Type type { get => m_Type; set { m_Type = value; SetVerticesDirty(); } }
        public FillMethod fillMethod { get => m_FillMethod; set { m_FillMethod = value; SetVerticesDirty(); } }
        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Math.Clamp(value, 0f, 1f); SetVerticesDirty(); } }

        /// <summary>A quad; a horizontal or vertical fill shortens it by fillAmount.</summary>
        protected override void OnPopulateMesh(VertexHelper vh) {
            Rect r = rectTransform.rect;
            // Only horizontal and vertical fills shorten the quad, and always from the rect's
            // minimum corner. Radial fills draw the whole quad for any fillAmount above zero,
            // unlike Unity, which cuts a wedge. Sliced and Tiled types draw a plain quad instead
            // of using sprite borders.
            if (m_Type == Type.Filled && m_FillMethod == FillMethod.Horizontal) r = new Rect(r.x, r.y, r.width * m_FillAmount, r.height);
            if (m_Type == Type.Filled && m_FillMethod == FillMethod.Vertical) r = new Rect(r.x, r.y, r.width, r.height * m_FillAmount);
            vh.Clear();
            if (m_Type != Type.Filled || m_FillAmount > 0) vh.AddQuad(r, color);
        }
    }

    public partial class RawImage : MaskableGraphic {
        Texture m_Texture;
        public Texture texture { get => m_Texture; set => m_Texture = value; }
    }

    /// <summary>Clips raycasts (and, in Unity, drawing) of its object and children to its graphic's rect.</summary>
    public partial class Mask : UIBehaviour {
        public bool showMaskGraphic { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class RectMask2D : UIBehaviour {
        public RectTransform rectTransform => transform as RectTransform;
    }

    public interface IMeshModifier {
        void ModifyMesh(VertexHelper verts);
    }

    public abstract partial class BaseMeshEffect : UIBehaviour, IMeshModifier {
        public Graphic graphic => GetComponent<Graphic>();
        public abstract void ModifyMesh(VertexHelper vh);
        protected override void OnEnable() { if (graphic) graphic.SetVerticesDirty(); }
        protected override void OnDisable() { if (graphic) graphic.SetVerticesDirty(); }
    }

    public partial class Shadow : BaseMeshEffect {
        Color m_EffectColor = new Color(0, 0, 0, 0.5f);
        Vector2 m_EffectDistance = new Vector2(1, -1);
        public Color effectColor { get => m_EffectColor; set { m_EffectColor = value; if (graphic) graphic.SetVerticesDirty(); } }
        public Vector2 effectDistance { get => m_EffectDistance; set { m_EffectDistance = value; if (graphic) graphic.SetVerticesDirty(); } }
        public override void ModifyMesh(VertexHelper vh) { if (IsActive()) vh.AddShadow(m_EffectColor, m_EffectDistance); }
    }

    /// <summary>
    /// Hits the graphics of its Screen Space Overlay canvas (world units are screen pixels there):
    /// active and enabled, raycastTarget, containing the point, not clipped by a Mask or RectMask2D
    /// on the object or an ancestor, not under a CanvasGroup that blocks no raycasts. Transparent
    /// graphics count. depth is the draw order.
    /// </summary>
    public partial class GraphicRaycaster : BaseRaycaster {
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) {
            var canvas = GetComponent<Canvas>();
            // Only Screen Space Overlay canvases are hit here. Unity also raycasts Screen Space
            // Camera and World Space canvases through their event camera, and it sorts its hits
            // front-most first rather than in hierarchy order.
            if (!canvas || canvas.renderMode != RenderMode.ScreenSpaceOverlay) return;
            int depth = 0;
            Visit(canvas.transform, canvas, eventData.position, ref depth, resultAppendList);
        }

        void Visit(Transform t, Canvas canvas, Vector2 point, ref int depth, List<RaycastResult> results) {
            if (!t.gameObject.activeSelf) return;
            var graphic = t.GetComponent<Graphic>();
            if (graphic) {
                int order = depth++;
                if (graphic.enabled && graphic.raycastTarget && !graphic.canvasRenderer.cull && Contains(graphic.rectTransform, point) && !Clipped(t, canvas.transform, point))
                    results.Add(new RaycastResult { gameObject = graphic.gameObject, module = this, depth = order, sortingOrder = canvas.sortingOrder });
            }
            foreach (Transform child in t) Visit(child, canvas, point, ref depth, results);
        }

        static bool Clipped(Transform t, Transform root, Vector2 point) {
            for (; t != null; t = t == root ? null : t.parent) {
                var group = t.GetComponent<CanvasGroup>();
                if (group && group.enabled && !group.blocksRaycasts) return true;
                var mask = t.GetComponent<Mask>();
                if (mask && mask.IsActive() && !Contains(mask.rectTransform, point)) return true;
                var rectMask = t.GetComponent<RectMask2D>();
                if (rectMask && rectMask.IsActive() && !Contains(rectMask.rectTransform, point)) return true;
            }
            return false;
        }

        static bool Contains(RectTransform rect, Vector2 point) => rect && RectTransformUtility.RectangleContainsScreenPoint(rect, point);
    }

    public partial class AspectRatioFitter : UIBehaviour {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        AspectMode m_AspectMode;
        float m_AspectRatio = 1;
        public AspectMode aspectMode { get => m_AspectMode; set { m_AspectMode = value; Apply(); } }
        public float aspectRatio { get => m_AspectRatio; set { m_AspectRatio = value; Apply(); } }
        protected override void OnEnable() => Apply();

        /// <summary>FitInParent: the largest rect of the ratio inside the parent, centred by the pivot; EnvelopeParent: the smallest covering it.</summary>
        void Apply() {
            // WidthControlsHeight and HeightControlsWidth change nothing here, and the fit is
            // applied only from the setters and OnEnable. Unity's fitter handles those modes and
            // reapplies whenever the rect's dimensions change.
            if (m_AspectMode != AspectMode.FitInParent && m_AspectMode != AspectMode.EnvelopeParent || m_AspectRatio <= 0) return;
            var rect = transform as RectTransform;
            var parent = rect ? rect.parent as RectTransform : null;
            if (!parent) return;
            Vector2 size = parent.rect.size;
            bool byWidth = (size.y * m_AspectRatio > size.x) == (m_AspectMode == AspectMode.FitInParent);
            var target = byWidth ? new Vector2(size.x, size.x / m_AspectRatio) : new Vector2(size.y * m_AspectRatio, size.y);
            rect.anchorMin = new Vector2(0, 0);
            rect.anchorMax = new Vector2(1, 1);
            rect.anchoredPosition = new Vector2(0, 0);
            rect.sizeDelta = new Vector2(target.x - size.x, target.y - size.y);
        }
    }
}
