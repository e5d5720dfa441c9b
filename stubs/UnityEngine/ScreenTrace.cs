// Stand-in for the game engine's screen: what each frame's OnGUI draws is written here as text, and the
// player's queued clicks and values are handed to the controls drawn under their caption or label; a queued
// hover rests the pointer on a caption or a window point for one frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class ScreenTrace
    {
        /// <summary>Text drawn during the last frame's OnGUI pass.</summary>
        public static readonly List<string> Lines = new List<string>();

        // Clicks land in the order queued and wait until a control with that caption is drawn.
        static readonly List<string> clicks = new List<string>();
        static readonly List<KeyValuePair<string, float>> slides = new List<KeyValuePair<string, float>>();
        static readonly List<KeyValuePair<string, string>> types = new List<KeyValuePair<string, string>>();
        static readonly Queue<Event> keys = new Queue<Event>();
        static string lastLabel = "";
        static string hover, hovered;
        static Vector2? point;

        public static void BeginFrame()
        {
            Lines.Clear();
            lastLabel = "";
            Event.current = keys.Count > 0 ? keys.Dequeue() : new Event();
            if (point.HasValue) Event.current.mousePosition = point.Value;
            point = null;
            hovered = hover;
            hover = null;
            GUI.tooltip = "";
        }

        public static void EndFrame() { }
        public static void QueueClick(string caption) { clicks.Add(caption); }
        public static void QueueSlide(string label, float value) { slides.Add(new KeyValuePair<string, float>(label, value)); }
        public static void QueueType(string label, string text) { types.Add(new KeyValuePair<string, string>(label, text)); }

        /// <summary>The pointer rests, for the next frame, on the control whose caption contains this text.</summary>
        public static void QueueHover(string caption) { hover = caption; }

        /// <summary>The pointer rests, for the next frame, at this window point.</summary>
        public static void QueueHover(float x, float y) { point = new Vector2(x, y); }

        /// <summary>A key pressed at the start of the next frame, e.g. QueueKey(KeyCode.Z, true) for Ctrl+Z.</summary>
        public static void QueueKey(KeyCode key, bool control)
        {
            keys.Enqueue(new Event { type = EventType.KeyDown, keyCode = key, control = control });
        }

        internal static void Write(string text) { Lines.Add(text); }

        internal static void Label(string text)
        {
            Lines.Add(text);
            lastLabel = text ?? "";
        }

        // The hovered control's tip is the frame's tooltip.
        internal static void Label(GUIContent content)
        {
            Label(content.text);
            if (hovered == null || content.text == null || !content.text.Contains(hovered)) return;
            hovered = null;
            GUI.tooltip = content.tooltip;
        }

        // The control's press ends in a release, which is the event the rest of the pass sees.
        internal static bool Click(string text)
        {
            if (!GUI.enabled || clicks.Count == 0 || text == null || !text.Contains(clicks[0])) return false;
            clicks.RemoveAt(0);
            Event.current.type = EventType.MouseUp;
            return true;
        }

        internal static bool Take<T>(List<KeyValuePair<string, T>> queue, EventType release, out T value)
        {
            for (int i = 0; i < queue.Count; i++)
                if (lastLabel.Contains(queue[i].Key))
                {
                    value = queue[i].Value;
                    queue.RemoveAt(i);
                    Event.current.type = release;
                    return true;
                }
            value = default(T);
            return false;
        }

        internal static bool Slide(out float value) { return Take(slides, EventType.MouseUp, out value); }
        internal static bool Type(out string text) { return Take(types, EventType.KeyUp, out text); }
    }
}
