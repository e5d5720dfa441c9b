// Stand-in for the game engine's screen: what each frame's OnGUI draws is written here as text, and the
// player's queued clicks and values are handed to the controls drawn under their caption or label.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class ScreenTrace
    {
        /// <summary>Text drawn during the last frame's OnGUI pass.</summary>
        public static readonly List<string> Lines = new List<string>();

        public static void BeginFrame() { }
        public static void EndFrame() { }
        public static void QueueClick(string caption) { }
        public static void QueueSlide(string label, float value) { }
        public static void QueueType(string label, string text) { }
    }
}
