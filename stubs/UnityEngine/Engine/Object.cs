// Stand-in for the Unity engine (core): UnityEngine.Object identity, destruction and lookup.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public partial class Object
    {
        string objectName = "";
        internal bool destroyed;

        internal virtual bool Alive => !destroyed;

        public string name
        {
            get => this is Component c && c.go is not null ? c.go.name : objectName;
            set { if (this is Component c && c.go is not null) c.go.name = value; else objectName = value; }
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object o) => o is not null && o.Alive;

        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return b is null || !b.Alive;
            if (b is null) return !a.Alive;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Copies this object for Instantiate; assets with their own data override it.</summary>
        protected internal virtual Object Duplicate()
        {
            var copy = (Object)MemberwiseClone();
            copy.destroyed = false;
            copy.objectName = objectName + "(Clone)";
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)original.Duplicate();

        /// <summary>Takes effect at the end of the current frame.</summary>
        public static void Destroy(Object obj) { if (obj) PlayerLoop.destroyQueue.Add(obj); }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var c in PlayerLoop.ActiveComponents()) if (c is T t) return t;
            return null;
        }

        /// <summary>
        /// sortMode is ignored here, so results always come in the order of the hierarchy walk,
        /// while Unity sorts them by instance ID when given InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var c in PlayerLoop.ActiveComponents()) if (c is T t) found.Add(t);
            return found.ToArray();
        }
    }
}
