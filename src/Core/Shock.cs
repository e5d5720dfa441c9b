/*
 * Ideal-gas shock relations with a default gamma of 1.4, used by the intake recovery model. They
 * cover the normal-shock total-pressure ratio and downstream Mach, the oblique-shock weak solution
 * found by bisection on the theta-beta-M relation, and its maximum deflection. A cone estimate is
 * built from the oblique result, and multi-stage compressions end in a normal shock. Detachment is
 * signalled by a false return or, for the cone, by -1, and callers then fall back to a normal
 * shock.
 */
using System;

namespace GaldeRo.Core
{
    /// <summary>
    /// 激波与压缩：
    /// <para>
    /// 正激波 p₀₂/p₀₁、M₂；斜激波 θ-β-M 关系（弱解）；
    /// 最大折转角 θmax；N 级斜激波压缩后接正激波的总压损失。
    /// </para>
    /// </summary>
    public static class Shock
    {
        public const double Gamma = 1.4;

        /// <summary>正激波总压比 p02/p01，结果限制在 [1e-6, 1]；M₁≤1 时为 1。</summary>
        public static double NormalShockPtRatio(double m1, double gamma = Gamma)
        {
            if (!GasState.IsFinite(m1) || m1 <= 1.0) return 1.0;
            double g = gamma;
            double m = m1 * m1;
            double a = (g + 1) * m / ((g - 1) * m + 2);
            double b = (g + 1) / (2 * g * m - (g - 1));
            // Example: M1 = 2 gives a = 2.667 and b = 0.222, so the ratio is 2.667^3.5 × 0.222^2.5
            // ≈ 0.721.
            double r = Math.Pow(a, g / (g - 1)) * Math.Pow(b, 1.0 / (g - 1));
            if (!GasState.IsFinite(r)) return 1.0;
            return Math.Min(Math.Max(r, 1e-6), 1.0);
        }

        /// <summary>正激波下游 M₂（M₁≤1 时原样返回）。</summary>
        public static double NormalShockMach(double m1, double gamma = Gamma)
        {
            if (!GasState.IsFinite(m1) || m1 <= 1.0) return Math.Max(m1, 0.0);
            double g = gamma;
            double m = m1 * m1;
            // Squared downstream Mach; for example, M1 = 2 gives 1.8/5.4 = 0.333, so M2 ≈ 0.577.
            double m2 = ((1 + (g - 1) * 0.5 * m) / (g * m - (g - 1) * 0.5));
            if (!GasState.IsFinite(m2)) return 0.0;
            return Math.Sqrt(Math.Max(m2, 0.0));
        }

        /// <summary>θ-β-M：给定激波角 β（弧度）求折转角 θ（°）。</summary>
        private static double DeflectionForWaveAngle(double m1, double betaRad, double gamma)
        {
            double s = Math.Sin(betaRad);
            double cos2b = Math.Cos(2.0 * betaRad);
            double mn2 = m1 * m1;
            // tan θ = 2 cot β (M² sin² β - 1) / (M² (γ + cos 2β) + 2); below the Mach angle the
            // bracket is negative.
            double lhs = 2.0 * (cos2b == 0 ? 0.0 : (Math.Cos(betaRad) / Math.Sin(betaRad))) * (mn2 * s * s - 1.0);
            double rhs = mn2 * (gamma + cos2b) + 2.0;
            // A vanishing denominator is treated as a 90 degree deflection.
            if (Math.Abs(rhs) < 1e-12) return 90.0;
            return Math.Atan(lhs / rhs) * (180.0 / Math.PI);
        }

        /// <summary>θmax：沿激波角 β 二分搜索 θ-β-M 的最大折转角（°）。</summary>
        public static double MaxDeflectionDeg(double m1, double gamma = Gamma)
        {
            return MaxDeflectionDeg(m1, gamma, out _);
        }

        /// <summary>θmax（°），并给出达到它的激波角 peakRad（弧度）。</summary>
        private static double MaxDeflectionDeg(double m1, double gamma, out double peakRad)
        {
            peakRad = Math.PI * 0.5 - 1e-6;
            if (!GasState.IsFinite(m1) || m1 <= 1.0) return 0.0;
            // The search runs from just above the Mach angle to just below 90 degrees, where the
            // deflection first rises and then falls.
            double lo = Math.Asin(1.0 / m1) + 1e-4;
            double hi = Math.PI * 0.5 - 1e-6;
            double best = 0.0;
            for (int i = 0; i < 200; i++)
            {
                double mid = 0.5 * (lo + hi);
                double d1 = DeflectionForWaveAngle(m1, mid, gamma);
                double d2 = DeflectionForWaveAngle(m1, mid + 1e-4, gamma);
                // A small forward difference decides the side: a rising deflection means the peak
                // lies at a larger wave angle.
                if (d2 >= d1) { best = d2; lo = mid; } else { hi = mid; }
            }
            peakRad = hi;
            if (!GasState.IsFinite(best)) return 0.0;
            // Example: at M1 = 2, theta-max comes out near 23 degrees.
            return Math.Max(best, 0.0);
        }

        /// <summary>
        /// 解斜激波：给定 M₁、折转角 θ (°)，求激波角 β（"weak solution"）、下游
        /// M₂ = Mn₂/sin(β−θ)、p0 损失（正激波算子作用在 Mn₁ = M₁ sin β 上）。
        /// 折转角必须小于 θmax，否则返回 false（shock detaches）。
        /// </summary>
        public static bool ObliqueShock(double m1, double deflectionDeg, out double waveAngleDeg,
                                        out double m2, out double ptRatio, double gamma = Gamma)
        {
            waveAngleDeg = 90.0;
            m2 = Math.Max(m1, 0.0);
            ptRatio = 1.0;
            // A subsonic flow or a negligible deflection makes no shock: returns true with no loss
            // and the Mach unchanged.
            if (!GasState.IsFinite(m1) || m1 <= 1.0 || !GasState.IsFinite(deflectionDeg) || deflectionDeg <= 1e-6) return true;
            double peak;
            double thetaMax = MaxDeflectionDeg(m1, gamma, out peak);
            double deflMax = Math.Min(deflectionDeg, 89.0);
            // A deflection above theta-max means the shock detaches, and the outputs keep their
            // no-shock defaults.
            if (deflMax > thetaMax) return false;
            double lo = Math.Asin(1.0 / m1) + 1e-6;
            // The upper bound is the wave angle of maximum deflection, keeping the search on the weak branch.
            double hi = Math.Min(peak + 1e-4, Math.PI * 0.5 - 1e-6);
            double target = deflMax;
            for (int i = 0; i < 120; i++)
            {
                double mid = 0.5 * (lo + hi);
                double d = DeflectionForWaveAngle(m1, mid, gamma);
                // The deflection rises with the wave angle on the weak branch, so a deflection
                // below the target means β must grow.
                if (d < target) lo = mid; else hi = mid;
            }
            double beta = 0.5 * (lo + hi);
            double mn1 = m1 * Math.Sin(beta);
            // A normal component at or below 1 is not a shock, so this is treated as a failure.
            if (mn1 <= 1.0) return false;
            waveAngleDeg = beta * (180.0 / Math.PI);
            double m2n = NormalShockMach(mn1, gamma);
            double denom = Math.Sin(beta - target * Math.PI / 180.0);
            m2 = denom > 1e-6 ? m2n / denom : m2n;
            // Example: M1 = 2 and 10 degrees give β ≈ 39.3 degrees, Mn1 ≈ 1.27, M2 ≈ 1.64 and a
            // ratio of about 0.985.
            ptRatio = NormalShockPtRatio(mn1, gamma);
            return GasState.IsFinite(m2) && GasState.IsFinite(ptRatio);
        }

        /// <summary>尖锥（半锥角 deg）按等效折转角斜激波近似的 p0 比。激波脱体时返回 -1。</summary>
        public static double ConeShockPtRatio(double m1, double halfAngleDeg, out double m2, double gamma = Gamma)
        {
            m2 = Math.Max(m1, 0.0);
            double beta; double mDn; double pt;
            if (!ObliqueShock(m1, halfAngleDeg, out beta, out mDn, out pt, gamma)) return -1.0;
            m2 = mDn;
            // 锥激波损失按斜激波损失的 1.25 倍折合，损失上限 0.95。
            double frac = Math.Min(Math.Max(0.0, 1.0 - pt) * 1.25, 0.95);
            return Math.Min(Math.Max(1.0 - frac, 0.05), 1.0);
        }

        /// <summary>
        /// N 级斜激波压缩后接一道正激波：各级折转角相同，总压比逐级相乘；
        /// 落到亚声速即停止；任一级激波脱体返回 false。
        /// </summary>
        public static bool Compressions(double m1, double perStageDeflectionDeg, int stages,
                                        out double mAtThroat, out double ptRatio, double gamma = Gamma)
        {
            // Defaults returned for a subsonic or invalid input; a subsonic input reports no loss.
            mAtThroat = Math.Max(m1, 1.0);
            ptRatio = 1.0;
            if (!GasState.IsFinite(m1)) return false;
            if (m1 <= 1.0) return true;

            double mx = m1;
            int n = Math.Max(1, stages);
            for (int i = 0; i < n; i++)
            {
                double bmax, m2, pt;
                if (!ObliqueShock(mx, perStageDeflectionDeg, out bmax, out m2, out pt, gamma)) return false;
                ptRatio *= pt;
                mx = m2;
                // Once a stage reaches subsonic flow, the remaining stages are skipped.
                if (mx <= 1.0) break;                       // 已落到亚声速：不必再压
            }
            mAtThroat = mx;
            // The closing normal shock adds no loss if the flow is already subsonic, because the
            // ratio is 1 at or below Mach 1.
            ptRatio *= NormalShockPtRatio(mx, gamma);
            return GasState.IsFinite(ptRatio);
        }

        /// <summary>把总折转角（°）均分到 N 级（N≥1 保护）：各级 θstage=总/N。</summary>
        public static bool CompressionsTotal(double m1, double totalDeflectionDeg, int stages,
                                             out double mAtThroat, out double ptRatio, double gamma = Gamma)
        {
            int n = Math.Max(1, stages);
            // Example: 20 degrees over 2 stages is 10 degrees per stage, and zero or negative
            // stage counts become one stage.
            return Compressions(m1, totalDeflectionDeg / n, n, out mAtThroat, out ptRatio, gamma);
        }
    }
}
