// Stand-in for the game engine's GUI skin and styles: plain holders, nothing is measured.
namespace UnityEngine
{
    public class GUISkin
    {
        public GUIStyle button { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle window { get; } = new GUIStyle();
    }

    public class GUIStyle
    {
        public bool wordWrap;
        public int fontSize;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);

        public GUIStyle() { }
        /// <summary>
        /// Ignores other and keeps default fields; Unity's copy constructor copies every setting of
        /// the style.
        /// </summary>
        public GUIStyle(GUIStyle other) { }

        public float CalcHeight(GUIContent content, float width) { return 20f; }
    }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom) { }
    }

    public class GUIContent
    {
        public string text, tooltip;
        public GUIContent(string text) : this(text, "") { }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    }
}
