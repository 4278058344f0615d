// Stand-in for the Unity engine (core): Component, Behaviour and MonoBehaviour.
using System.Collections;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject go;
        internal bool awoken, enabledNow, started;

        internal override bool Alive => !destroyed && go is not null;
        internal virtual bool IsEnabled => true;

        public GameObject gameObject => go;
        public Transform transform => go.transform;

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        bool isEnabled = true;

        internal override bool IsEnabled => isEnabled;

        /// <summary>Gates Update and LateUpdate (not coroutines); toggling calls OnEnable/OnDisable.</summary>
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (value == isEnabled) return;
                isEnabled = value;
                if (go is null || !go.activeInHierarchy) return;
                if (value) PlayerLoop.Wake(this); else PlayerLoop.Sleep(this);
            }
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.Start(this, routine);
    }
}
