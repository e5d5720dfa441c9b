namespace GaldeRo.Core
{
    /// <summary>构建信息：名称与版本字符串。</summary>
    public static class BuildInfo
    {
        /// <summary>
        /// This is independent of GaldeRoVersion.Number, and nothing here keeps them in step.
        /// </summary>
        public const string Version = "0.1.0";
        public const string Name = "GaldeRo";
    }
}
