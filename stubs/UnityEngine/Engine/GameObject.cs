// Stand-in for the Unity engine (core): GameObject, its components and activation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            Attach(t);
            PlayerLoop.roots.Add(t);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == active) return;
            bool before = activeInHierarchy;
            active = value;
            PlayerLoop.Propagate(this, before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) || type == typeof(Canvas) || typeof(EventSystems.UIBehaviour).IsAssignableFrom(type))
            {
                UseRectTransform();
                if (type == typeof(RectTransform)) return transform;
            }
            if (typeof(UI.Graphic).IsAssignableFrom(type) && GetComponent<CanvasRenderer>() is null) AddComponent(typeof(CanvasRenderer));
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            PlayerLoop.Added(c);
            if (activeInHierarchy) PlayerLoop.Wake(c);
            return c;
        }

        void Attach(Component c) { c.go = this; components.Add(c); }

        /// <summary>Swaps the plain Transform for a RectTransform in the same place of the hierarchy.</summary>
        void UseRectTransform()
        {
            var old = transform;
            if (old is RectTransform) return;
            var rt = new RectTransform { go = this };
            rt.parentT = old.parentT;
            rt.children.AddRange(old.children);
            foreach (var child in rt.children) child.parentT = rt;
            var siblings = old.parentT is null ? PlayerLoop.roots : old.parentT.children;
            siblings[siblings.IndexOf(old)] = rt;
            rt.localRotation = old.localRotation;
            rt.localScale = old.localScale;
            rt.localPosition = old.localPosition;
            components[0] = rt;
            old.destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components) if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is not null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(this, list, includeInactive, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(this, list, includeInactive, false);
            return list.ToArray();
        }

        static bool Collect<T>(GameObject go, List<T> list, bool includeInactive, bool first)
        {
            foreach (var c in go.components) if (c is T t) { list.Add(t); if (first) return true; }
            foreach (var child in go.transform.children)
                if ((includeInactive || child.go.activeSelf) && Collect(child.go, list, includeInactive, first)) return true;
            return false;
        }

        /// <summary>The first active object with this name, in hierarchy order.</summary>
        public static GameObject Find(string name)
        {
            // Only exact names match here; Unity also reads a name containing '/' as a path
            // through the hierarchy, so "Parent/Child" finds nothing in this stub.
            foreach (var go in PlayerLoop.ActiveObjects()) if (go.name == name) return go;
            return null;
        }
    }
}
