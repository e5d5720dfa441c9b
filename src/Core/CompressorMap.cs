using System;

namespace GaldeRo.Core
{
    /// <summary>
    /// One compressor's working line. Turns a corrected shaft speed into pressure ratio
    /// and mass flow.
    ///
    /// Speed is clamped to 0.02…1.15 of design, and flow is reported as a fraction of its
    /// design value, which the off-design machine scales the real mass flow by.
    /// </summary>
    public static class CompressorMap
    {
        /// <summary>
        /// Working-line exponent for an axial machine:
        ///     PR = 1 + (PR_design − 1)·(N/N_design)^k
        ///
        /// k makes the off-design pressure rise concave rather than the straight line
        /// through the design point a linear rule gives.
        /// </summary>
        public const double AxialExponent = 2.45;

        /// <summary>Working-line exponent for a centrifugal stage.</summary>
        public const double CentrifugalExponent = 2.0;

        /// <summary>
        /// Pressure ratio at corrected speed <paramref name="nc"/> (1.0 = design).
        /// At nc = 1 this returns exactly <paramref name="cprDesign"/> for any exponent.
        /// </summary>
        public static double PressureRatio(double cprDesign, double nc, CompressorKind kind)
        {
            // A design ratio at or below 1 means no compression, so 1 is returned at any speed.
            if (cprDesign <= 1.0) return 1.0;
            double k = kind == CompressorKind.Centrifugal ? CentrifugalExponent : AxialExponent;
            // Speed clamped to 0.02…1.15, the same span FlowFrac uses.
            double n = nc < 0.02 ? 0.02
                : (nc > 1.15 ? 1.15 : nc);
            // E.g. an axial design ratio of 20 at 0.8 speed gives 1 + 19·0.8^2.45 ≈ 12.0. A
            // centrifugal stage gives 1 + 19·0.64 ≈ 13.2.
            return 1.0 + (cprDesign - 1.0) * Math.Pow(n, k);
        }

        /// <summary>Corrected mass flow as a fraction of design, clamped to the working-line span.</summary>
        public static double FlowFrac(double nc)
        {
            double n = nc < 0.02 ? 0.02
                : (nc > 1.15 ? 1.15 : nc);
            // Flow fraction equals the clamped speed, so flow is linear in speed.
            return n;
        }

        /// <summary>
        /// Self-check at design corrected speed (nc = 1.0): the working line must
        /// reproduce exactly the design pressure ratio and a flow fraction of 1.0.
        /// Returns false on any mismatch.
        /// </summary>
        public static bool DesignPointSelfCheck(double cprDesign, CompressorKind kind,
                                                out string msg)
        {
            double pr = PressureRatio(cprDesign, 1.0, kind);
            double fr = FlowFrac(1.0);
            // Pressure ratio is checked to an absolute 1e-6 and flow to 1e-9.
            bool ok = Math.Abs(pr - cprDesign) < 1e-6 && Math.Abs(fr - 1.0) < 1e-9;
            msg = string.Format("设计压比 {0:F4} → 工作线给 {1:F4}，流量系数 {2:F4}",
                cprDesign, pr, fr);
            return ok;
        }
    }
}
