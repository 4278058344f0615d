// Stand-in for the Unity engine (core): coroutines and yield instructions.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    /// <summary>Runs as a nested enumerator: the coroutine waits a frame at a time while keepWaiting.</summary>
    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>Waits on the real clock (plus PlayerHost.Advance), measured from the first check.</summary>
    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float waitTime;
        double until = -1;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = PlayerLoop.Clock + waitTime;
                if (PlayerLoop.Clock < until) return true;
                until = -1;
                return false;
            }
        }

        public override void Reset() => until = -1;
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal bool done, atEndOfFrame;
        internal Coroutine waitFor;
        internal int resumeFrame;
    }
}
