// Stand-in for the Unity engine (UI area): UnityEngine.Events, the persistent-free UnityEvent.
using System.Collections.Generic;

namespace UnityEngine.Events {
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract partial class UnityEventBase { }

    public partial class UnityEvent : UnityEventBase {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        // A snapshot, so listeners may add or remove listeners while it runs.
        public void Invoke() { foreach (var call in calls.ToArray()) call(); }
    }

    public partial class UnityEvent<T0> : UnityEventBase {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public void Invoke(T0 arg0) { foreach (var call in calls.ToArray()) call(arg0); }
    }
}
