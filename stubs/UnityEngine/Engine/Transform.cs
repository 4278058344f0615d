// Stand-in for the Unity engine (core): Transform hierarchy and transform math.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPos;
        internal Quaternion localRot = new Quaternion(0, 0, 0, 1);
        internal Vector3 localScl = new Vector3(1, 1, 1);

        internal Transform() { }

        // RectTransform derives these from its anchors and the parent rect.
        internal virtual Vector3 LocalPos { get => localPos; set => localPos = value; }
        internal virtual Vector3 LocalScale => localScl;
        /// <summary>The transform whose space this one is placed in (an overlay canvas has none).</summary>
        internal virtual Transform Space => parentT;

        public Transform parent => parentT;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 localPosition { get => LocalPos; set => LocalPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => LocalScale; set => localScl = value; }
        public Vector3 localEulerAngles { get => TMath.ToEuler(localRot); set => localRot = TMath.Euler(value); }

        public Vector3 position
        {
            get => Space is null ? LocalPos : Space.TransformPoint(LocalPos);
            set => LocalPos = Space is null ? value : Space.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => Space is null ? localRot : TMath.Mul(Space.rotation, localRot);
            set => localRot = Space is null ? value : TMath.Mul(TMath.Inverse(Space.rotation), value);
        }

        public Vector3 lossyScale
        {
            get
            {
                var s = LocalScale;
                if (Space is null) return s;
                var p = Space.lossyScale;
                return new Vector3(s.x * p.x, s.y * p.y, s.z * p.z);
            }
        }

        public Vector3 up => TMath.Rotate(rotation, new Vector3(0, 1, 0));
        public Vector3 forward => TMath.Rotate(rotation, new Vector3(0, 0, 1));

        public Vector3 TransformPoint(Vector3 p)
        {
            var s = LocalScale;
            var r = TMath.Rotate(localRot, new Vector3(p.x * s.x, p.y * s.y, p.z * s.z));
            var lp = LocalPos;
            var local = new Vector3(lp.x + r.x, lp.y + r.y, lp.z + r.z);
            return Space is null ? local : Space.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (Space is not null) p = Space.InverseTransformPoint(p);
            var lp = LocalPos;
            var r = TMath.Rotate(TMath.Inverse(localRot), new Vector3(p.x - lp.x, p.y - lp.y, p.z - lp.z));
            var s = LocalScale;
            return new Vector3(s.x == 0 ? 0 : r.x / s.x, s.y == 0 ? 0 : r.y / s.y, s.z == 0 ? 0 : r.z / s.z);
        }

        /// <summary>
        /// Nothing stops a transform being parented under its own descendant here; Unity refuses
        /// such a parent and logs an error.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentT)) return;
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            bool before = go.activeInHierarchy;
            Siblings.Remove(this);
            parentT = parent;
            Siblings.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var p = Space is null ? new Vector3(1, 1, 1) : Space.lossyScale;
                localScl = new Vector3(p.x == 0 ? 0 : scale.x / p.x, p.y == 0 ? 0 : scale.y / p.y, p.z == 0 ? 0 : scale.z / p.z);
            }
            PlayerLoop.Propagate(go, before);
        }

        internal List<Transform> Siblings => parentT is null ? PlayerLoop.roots : parentT.children;

        public void SetAsLastSibling() { Siblings.Remove(this); Siblings.Add(this); }

        /// <summary>Direct children, inactive ones included; "a/b" walks down a path.</summary>
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var child in t.children) if (child.name == part) { next = child; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }
    }

    /// <summary>Quaternion and Euler math on the raw fields (Unity's Z, X, Y Euler order).</summary>
    static class TMath
    {
        public static Quaternion Mul(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Vector3 Rotate(Quaternion q, Vector3 v)
        {
            float tx = 2 * (q.y * v.z - q.z * v.y), ty = 2 * (q.z * v.x - q.x * v.z), tz = 2 * (q.x * v.y - q.y * v.x);
            return new Vector3(v.x + q.w * tx + q.y * tz - q.z * ty, v.y + q.w * ty + q.z * tx - q.x * tz, v.z + q.w * tz + q.x * ty - q.y * tx);
        }

        static Quaternion Axis(float x, float y, float z, float degrees)
        {
            double h = degrees * Math.PI / 360, s = Math.Sin(h);
            return new Quaternion((float)(x * s), (float)(y * s), (float)(z * s), (float)Math.Cos(h));
        }

        public static Quaternion Euler(Vector3 e) => Mul(Mul(Axis(0, 1, 0, e.y), Axis(1, 0, 0, e.x)), Axis(0, 0, 1, e.z));

        public static Vector3 ToEuler(Quaternion q)
        {
            double m12 = 2 * (q.y * q.z - q.w * q.x), m10 = 2 * (q.x * q.y + q.w * q.z), m11 = 1 - 2 * (q.x * q.x + q.z * q.z);
            double m02 = 2 * (q.x * q.z + q.w * q.y), m22 = 1 - 2 * (q.x * q.x + q.y * q.y);
            double x = Math.Asin(Math.Clamp(-m12, -1, 1)), y = Math.Atan2(m02, m22), z = Math.Atan2(m10, m11);
            static float Deg(double r) { var d = (float)(r * 180 / Math.PI) % 360; return d < 0 ? d + 360 : d; }
            return new Vector3(Deg(x), Deg(y), Deg(z));
        }
    }
}
