// Stand-in for the game engine's immediate-mode GUI: controls write their text to ScreenTrace and take the
// player's queued clicks and values from it; layout is not computed.
using System;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080; Unity reports the actual size of the screen or game window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static readonly GUISkin defaultSkin = new GUISkin();
        static GUISkin _skin = defaultSkin;
        // Setting null goes back to the default skin.
        public static GUISkin skin { get => _skin; set => _skin = value ?? defaultSkin; }
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static string tooltip { get; internal set; } = "";

        public static void Label(Rect position, string text) { ScreenTrace.Label(text); }
        public static void Box(Rect position, string text) { if (!string.IsNullOrEmpty(text)) ScreenTrace.Write(text); }
        public static void Box(Rect position, string text, GUIStyle style) { Box(position, text); }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        static readonly GUILayoutOption option = new GUILayoutOption();

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            ScreenTrace.Label("== " + text + " ==");
            func(id);
            return screenRect;
        }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return Window(id, screenRect, func, text, options);
        }

        public static void Label(string text, params GUILayoutOption[] options) { ScreenTrace.Label(text); }
        public static void Label(GUIContent content, params GUILayoutOption[] options) { ScreenTrace.Label(content); }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            ScreenTrace.Write("[" + text + "]");
            return ScreenTrace.Click(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            ScreenTrace.Write((value ? "[x] " : "[ ] ") + text);
            return ScreenTrace.Click(text) ? !value : value;
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return Toggle(value, text, options);
        }

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            int chosen = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                ScreenTrace.Write((i == selected ? "[x] " : "[ ] ") + texts[i]);
                if (ScreenTrace.Click(texts[i])) chosen = i;
            }
            return chosen;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            if (ScreenTrace.Slide(out float slid)) value = slid;
            return Mathf.Clamp(value, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue));
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            if (ScreenTrace.Type(out string typed)) text = typed;
            ScreenTrace.Write("<" + text + ">");
            return text;
        }

        /// <summary>
        /// Returns the position unchanged, so nothing ever scrolls; Unity returns the position
        /// after the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        /// <summary>
        /// Every option is one shared object that keeps no size, so the values passed here have no
        /// effect; Unity's options carry their values into the layout.
        /// </summary>
        public static GUILayoutOption Width(float width) => option;
        public static GUILayoutOption Height(float height) => option;
        public static GUILayoutOption MinWidth(float minWidth) => option;
        public static GUILayoutOption ExpandWidth(bool expand) => option;
        public static GUILayoutOption ExpandHeight(bool expand) => option;
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// Always placed at the origin with the requested size; Unity reserves space in the current
        /// layout and returns its position there.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) { return new Rect(0f, 0f, width, height); }
    }
}
