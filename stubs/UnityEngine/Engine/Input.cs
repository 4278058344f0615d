// Stand-in for the Unity engine (core): keyboard input fed by PlayerHost.Press, and IMGUI key events.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        Backspace = 8, Return = 13, Space = 32,
        A = 97, M = 109, Z = 122, F1 = 282,
    }

    public static partial class Input
    {
        internal static readonly HashSet<KeyCode> pending = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();

        internal static void NextFrame()
        {
            down.Clear();
            lock (pending) { down.UnionWith(pending); pending.Clear(); }
        }

        /// <summary>True in the frame after PlayerHost.Press.</summary>
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>A pressed key counts as held for that one frame.</summary>
        public static bool GetKey(KeyCode key) => down.Contains(key);
    }

    public enum EventType { KeyDown = 4 }

    [System.Flags]
    public enum EventModifiers { Control = 2, Command = 8 }

    public sealed partial class Event
    {
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
    }
}
