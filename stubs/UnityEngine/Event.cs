// Stand-in for the game engine's GUI input event: one per frame, set by ScreenTrace.BeginFrame.
namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, Repaint, Used }

    public enum KeyCode { None, Z }

    public class Event
    {
        public static Event current { get; internal set; } = new Event();

        public EventType type = EventType.Repaint;
        public KeyCode keyCode;
        public bool control, command, shift;
        public int button;
        // The pointer rests off every window unless the player has queued a hover at a point.
        public Vector2 mousePosition = new Vector2(-1f, -1f);

        public void Use() { type = EventType.Used; }
    }
}
