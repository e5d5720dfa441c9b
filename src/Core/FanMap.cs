/*
 * Scales a fan's design pressure ratio and flow with corrected speed nc, where nc 1 is the design
 * point, and inverts the pressure curve by bisection. The self-check confirms both curves hit
 * their design values at nc 1.
 */
using System;

namespace GaldeRo.Core
{
    public static class FanMap
    {
        public const double NcDesign = 1.0;

        public static double PsiRatio(double nc)
        {
            if (nc <= 0.0)
            {
                return 0.0;
            }

            if (nc < NcDesign)
            {
                // Below design speed the ratio drops with the square of the speed deficit: nc 0.5
                // gives 1 - 0.62 * 0.25 = 0.845, never below 0.02.
                double k = 1.0 - nc;
                double sag = 1.0 - 0.62 * k * k;
                return sag < 0.02 ? 0.02 : sag;
            }

            double riseC = 1.0 + 0.05 * (nc - NcDesign);
            return riseC > 1.25 ? 1.25 : riseC;
        }

        public static double PressureRatio(double fprDesign, double nc)
        {
            if (fprDesign <= 1.0)
            {
                return 1.0;
            }
            // For fprDesign 1.6 and nc 0.5: 1 + 0.6 * 0.845 * 0.25 ≈ 1.127.
            double fpr = 1.0 + (fprDesign - 1.0) * PsiRatio(nc) * nc * nc;
            return fpr < 1.0 ? 1.0 : fpr;
        }

        public static double SpeedForPressureRatio(double fprDesign, double fpr)
        {
            if (fprDesign <= 1.0001)
            {
                return 1.0;
            }
            if (fpr <= 1.0)
            {
                return 0.05;
            }
            if (fpr >= fprDesign)
            {
                return 1.0;
            }

            // Forty halvings of [0.05, 1] narrow the bracket to under 1e-12; the search relies on
            // PressureRatio rising with nc across it.
            double lo = 0.05;
            double hi = 1.0;
            for (int i = 0; i < 40; i++)
            {
                double mid = 0.5 * (lo + hi);
                if (PressureRatio(fprDesign, mid) < fpr)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            return 0.5 * (lo + hi);
        }
        public static double FlowFrac(double nc)
        {
            if (nc <= 0.0)
            {
                return 0.0;
            }
            if (nc > 1.15)
            {
                return 1.15;
            }
            // Flow goes as nc to the 0.8 power, so nc 0.5 gives about 0.574; above nc 1.15 it
            // returns exactly 1.15.
            double f = Math.Pow(nc, 0.8);
            return f < 0.02 ? 0.02 : f;
        }
        public static bool DesignPointSelfCheck(double fprDesign, out string msg)
        {
            double fp = PressureRatio(fprDesign, NcDesign);
            double f = FlowFrac(NcDesign);
            bool ok = Math.Abs(fp - fprDesign) < 1e-9 && Math.Abs(f - 1.0) < 1e-9;
            msg = string.Format(
                "fpr 设计点 {0:F4}（应 {1:F4}）｜流量系数 {2:F4}（应 1）", fp, fprDesign, f);
            return ok;
        }

        /// <summary>
        /// Zero work when there is no pressure rise. With γ 1.4 and etaPol 0.9 the exponent is
        /// 0.3175.
        /// </summary>
        public static double FanWorkPerKg(double t2, double fpr, double etaPol, double gamma, double cp)
        {
            if (fpr <= 1.0)
            {
                return 0.0;
            }
            // With cp 1005, t2 288 and fpr 1.6 the work is about 46,600.
            double n = (gamma - 1.0) / (gamma * etaPol);
            return cp * t2 * (Math.Pow(fpr, n) - 1.0);
        }
    }
}
