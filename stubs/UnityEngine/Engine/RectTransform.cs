// Stand-in for the Unity engine (core): RectTransform layout math, computed on every read.
namespace UnityEngine
{
    public sealed partial class RectTransform : Transform
    {
        Vector2 aMin = new Vector2(.5f, .5f), aMax = new Vector2(.5f, .5f), piv = new Vector2(.5f, .5f);
        Vector2 ap, sd = new Vector2(100, 100);

        internal RectTransform() { }

        /// <summary>The root canvas that sizes and places this transform to the screen, or null.</summary>
        Canvas Driver
        {
            get
            {
                foreach (var c in go.components) if (c is Canvas canvas && canvas.DrivesScreen) return canvas;
                return null;
            }
        }

        Vector2 ScreenSize(Canvas c) { float s = c.scaleFactor; return new Vector2(Screen.width / s, Screen.height / s); }

        public Vector2 anchorMin { get => Driver is null ? aMin : default; set => aMin = value; }
        public Vector2 anchorMax { get => Driver is null ? aMax : default; set => aMax = value; }
        public Vector2 pivot { get => Driver is null ? piv : new Vector2(.5f, .5f); set => piv = value; }

        public Vector2 anchoredPosition
        {
            get => Driver is null ? ap : new Vector2(Screen.width / 2f, Screen.height / 2f);
            set => ap = value;
        }

        public Vector3 anchoredPosition3D
        {
            get { var a = anchoredPosition; return new Vector3(a.x, a.y, localPos.z); }
            set { ap = new Vector2(value.x, value.y); localPos.z = value.z; }
        }

        public Vector2 sizeDelta { get => Driver is Canvas c ? ScreenSize(c) : sd; set => sd = value; }

        public Vector2 offsetMin
        {
            get { Vector2 a = anchoredPosition, s = sizeDelta, p = pivot; return new Vector2(a.x - s.x * p.x, a.y - s.y * p.y); }
            set
            {
                var o = offsetMin; float dx = value.x - o.x, dy = value.y - o.y;
                sd = new Vector2(sd.x - dx, sd.y - dy);
                ap = new Vector2(ap.x + dx * (1 - piv.x), ap.y + dy * (1 - piv.y));
            }
        }

        public Vector2 offsetMax
        {
            get { Vector2 a = anchoredPosition, s = sizeDelta, p = pivot; return new Vector2(a.x + s.x * (1 - p.x), a.y + s.y * (1 - p.y)); }
            set
            {
                var o = offsetMax; float dx = value.x - o.x, dy = value.y - o.y;
                sd = new Vector2(sd.x + dx, sd.y + dy);
                ap = new Vector2(ap.x + dx * piv.x, ap.y + dy * piv.y);
            }
        }

        Rect ParentRect => parentT is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        public Rect rect
        {
            get
            {
                Vector2 size;
                if (Driver is Canvas c) size = ScreenSize(c);
                else { var pr = ParentRect; size = new Vector2(pr.width * (aMax.x - aMin.x) + sd.x, pr.height * (aMax.y - aMin.y) + sd.y); }
                var p = pivot;
                return new Rect(-p.x * size.x, -p.y * size.y, size.x, size.y);
            }
        }

        internal override Transform Space => Driver is null ? parentT : null;

        internal override Vector3 LocalScale { get { var c = Driver; return c is null ? localScl : new Vector3(c.scaleFactor, c.scaleFactor, c.scaleFactor); } }

        /// <summary>The pivot's position in the parent: the anchor reference point plus anchoredPosition.</summary>
        internal override Vector3 LocalPos
        {
            get
            {
                if (Driver is not null) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
                var r = AnchorReference;
                return new Vector3(r.x + ap.x, r.y + ap.y, localPos.z);
            }
            set { var r = AnchorReference; ap = new Vector2(value.x - r.x, value.y - r.y); localPos.z = value.z; }
        }

        Vector2 AnchorReference
        {
            get
            {
                var pr = ParentRect;
                return new Vector2(pr.x + pr.width * (aMin.x + (aMax.x - aMin.x) * piv.x), pr.y + pr.height * (aMin.y + (aMax.y - aMin.y) * piv.y));
            }
        }

        /// <summary>World corners: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
    }

    /// <summary>Screen space is world space for overlay canvases, the only kind the stand-in shows on screen.</summary>
    public partial class RectTransformUtility
    {
        /// <summary>
        /// cam is ignored in this stub, so the point's x and y are always returned; Unity does that
        /// only for a null camera and projects through the camera when one is given.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);

        /// <summary>
        /// cam is ignored here too, so the screen point is always treated as an overlay point in
        /// world space; Unity maps it through the camera when one is given.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam = null)
        {
            var p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0));
            var r = rect.rect;
            return p.x >= r.xMin && p.x <= r.xMax && p.y >= r.yMin && p.y <= r.yMax;
        }
    }
}
