/*
 * Decides whether a throttle command sits at the bottom of its range and whether the design's idle
 * point can be held there, and formats the idle figures for display.
 */
namespace GaldeRo.Core
{
    public static class EngineGuard
    {
        public const double BottomBand = 0.012;

        public static bool AtBottom(double command)
        {
            // command == command is false only for NaN, so a NaN command never counts as at
            // bottom.
            return command == command && command <= 0.032;
        }

        public static bool IdleStarves(DesignConstants c, double command)
        {
            return c != null && AtBottom(command) && !c.IdleSustainable;
        }

        public static string Describe(EngineDesignData d, DesignConstants c)
        {
            if (c == null)
            {
                return "";
            }
            string sustain = c.IdleSustainable ? Loc.T("可稳定", "Stable") : Loc.T("贫油熄火", "Lean blowout");
            return string.Format(Loc.T(
                "推力 {0:P1}｜油气比 {1:F4}｜贫油 {2:F4}｜{3}",
                "Thrust {0:P1} | fuel/air {1:F4} | lean limit {2:F4} | {3}"),
                c.IdleThrustFrac, c.IdleFar, c.LeanFar, sustain);
        }
    }
}
