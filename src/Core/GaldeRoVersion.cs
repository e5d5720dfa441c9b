/*
 * Holds the release number and its display text as two independent constants.
 */
namespace GaldeRo.Core
{
    /// <summary>发布版本号与其显示形式。</summary>
    public static class GaldeRoVersion
    {
        public const string Number = "1.0.1";
        public const string Display = "v1.0.1";
    }
}
