// Stand-in for the game engine's Time: advanced by EngineLoop.Frame.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float timeSinceLevelLoad { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Settable here; Unity's deltaTime is read-only.
        /// </summary>
        public static float deltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }
}
