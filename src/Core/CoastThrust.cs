using System;

namespace GaldeRo.Core
{
    /// <summary>
    /// Coast residual thrust when fuel is cut: slides with spool along
    /// (N1_now/N1_cut)², and is zero below <see cref="FloorKN"/>.
    /// <see cref="Step"/> decays it over time with time constant <see cref="TauSeconds"/>.
    /// </summary>
    public static class CoastThrust
    {
        /// <summary>Thrust roll toward zero with spool — exponent of (N1_now/N1_cut).</summary>
        public const double SpoolExponent = 2.0;

        /// <summary>Residual thrust below this, kN, is reported as zero.</summary>
        public const double FloorKN = 0.02;

        /// <summary>
        /// Spool fractions at or below this give zero thrust and fuel.
        /// </summary>
        public const double MinSpoolFraction = 0.02;

        /// <summary>First-order decay time constant, s.</summary>
        public const double TauSeconds = 0.22;

        public static double Slide(double thrustAtCutKN, double spoolAtCut, double spoolNow)
        {
            // Any NaN input gives zero rather than propagating.
            if (Double.IsNaN(thrustAtCutKN) || Double.IsNaN(spoolAtCut) || Double.IsNaN(spoolNow))
                return 0.0;
            if (thrustAtCutKN <= 0.0)
                return 0.0;
            if (spoolAtCut <= MinSpoolFraction)
                return 0.0;
            if (spoolNow <= MinSpoolFraction)
                return 0.0;

            // E.g. 50 kN at cut with spool 0.9 falling to 0.45 gives 50·0.5² = 12.5 kN.
            double slide = thrustAtCutKN * Ratio(spoolAtCut, spoolNow);
            return slide < FloorKN ? 0.0 : slide;
        }

        /// <summary>
        /// Fuel rate slides with spool exactly as thrust; the cut point is the entry value.
        /// </summary>
        public static double SlideFuel(double fuelAtCutTps, double spoolAtCut, double spoolNow)
        {
            if (Double.IsNaN(fuelAtCutTps) || Double.IsNaN(spoolAtCut) || Double.IsNaN(spoolNow))
                return 0.0;
            if (fuelAtCutTps <= 0.0)
                return 0.0;
            if (spoolAtCut <= MinSpoolFraction)
                return 0.0;
            if (spoolNow <= MinSpoolFraction)
                return 0.0;

            // Unlike thrust, fuel has no floor and can stay small but non-zero.
            return fuelAtCutTps * Ratio(spoolAtCut, spoolNow);
        }

        private static double Ratio(double spoolAtCut, double spoolNow)
        {
            double ratio = spoolNow / spoolAtCut;
            // Capped at 1, so a spool above its cut speed never raises the value above the cut
            // value.
            if (ratio > 1.0)
                ratio = 1.0;
            if (ratio < 0.0)
                ratio = 0.0;

            return System.Math.Pow(ratio, SpoolExponent);
        }

        /// <summary>
        /// Thrust after <paramref name="dt"/> seconds of exponential decay from
        /// <paramref name="prevKN"/>; zero once it drops below <see cref="FloorKN"/>.
        /// </summary>
        public static double Step(double prevKN, double dt)
        {
            if (Double.IsNaN(prevKN) || prevKN <= 0.0)
                return 0.0;
            // A NaN or non-positive dt returns the thrust unchanged.
            if (Double.IsNaN(dt) || dt <= 0.0)
                return prevKN;

            // With τ = 0.22 s, 10 kN drops under the 0.02 kN floor after about 0.22·ln 500 ≈ 1.37
            // s.
            double next = prevKN * System.Math.Exp(-dt / TauSeconds);
            return next < FloorKN ? 0.0 : next;
        }

        public static string Describe(double fromKN)
        {
            return string.Format(
                Loc.T("残余推力 {0:F2} kN 起，按 (转速/熄火转速)^{1:F1} 随转速一起溜，低于 {2:F2} kN 归零",
                    "Residual thrust starts at {0:F2} kN and falls as (speed/flameout speed)^{1:F1} with spool, reaching zero below {2:F2} kN"),
                fromKN, SpoolExponent, FloorKN);
        }
    }
}
