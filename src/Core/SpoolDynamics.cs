/*
 * Estimates spool response from rotor inertia and turbine power surplus. Inertia and DesignOmega
 * give the kinetic energy ½·J·N*² at design speed. TauUp divides that energy by a surplus power,
 * such as the one from HeadroomW, and scales it by Calibration, while Law integrates the speed
 * fraction directly from a power model. SettleTime drives a Law at 60 Hz to measure how long a
 * given speed change takes.
 */
using System;

namespace GaldeRo.Core
{
    /// <summary>
    /// 用"转子惯量 + 剩余功率"代替固定的转速时间常数。
    /// 转子动能 E = (1/2) J N*^2，剩余功率 W 把它补满所需的时间就是时间常数：
    ///   tau ≈ K * (1/2) J N*^2 / W
    /// 积分时按 dn/dt = K * W / (J * n * N*^2) 逐子步推进。
    /// </summary>
    public static class SpoolDynamics
    {
        /// <summary>时间常数的校准系数。</summary>
        public const double Calibration = 1.66;

        /// <summary>时间常数上限（秒）。</summary>
        public static readonly double TauCeiling = 6.0;

        // --- 惯量 ---------------------------------------------------------

        public static double Inertia(EngineDesignData d)
        {
            // A null design and a mass estimate that throws or returns null all fall back to 20
            // kg·m².
            if (d == null) return 20.0;
            MassBreakdown mb;
            try { mb = MassCost.Estimate(d); }
            catch { return 20.0; }
            if (mb == null) return 20.0;

            double rFan = d.HasFan ? d.Fan.Diameter * 0.5 : d.InletDiameter * 0.5;
            // 压气机/涡轮没有指定直径时，按进口直径的比例取等效半径
            double rC = SpecRadius(d.Lpc, d.Hpc, d.InletDiameter * 0.24);
            double rT = SpecRadius(d.Lpt, d.Hpt, d.InletDiameter * 0.26);

            // Each component mass is treated as sitting at a radius of gyration that is a fixed
            // fraction of its radius. For example, 100 kg of fan at rFan 0.5 m contributes
            // 100·(0.225)² ≈ 5.1 kg·m². Negative masses count as zero.
            double J = Math.Max(0.0, mb.Fan)     * Sq(0.45 * rFan)
                     + Math.Max(0.0, mb.Compressor) * Sq(0.55 * rC)
                     + Math.Max(0.0, mb.Turbine) * Sq(0.55 * rT)
                     + Math.Max(0.0, mb.Shaft)   * Sq(0.60 * Math.Min(rC, rT));

            // 下界兜底
            return (J > 0.05) ? J : 0.05;
        }

        private static double SpecRadius(CompressorSpec primary, CompressorSpec secondary, double fallback)
        {
            // The primary spec wins if it has stages and a positive tip diameter, otherwise the
            // secondary, otherwise the inlet-based fallback floored at 0.02 m.
            if (primary != null && primary.Stages > 0 && primary.TipDiameter > 0)
                return primary.TipDiameter * 0.5;
            if (secondary != null && secondary.Stages > 0 && secondary.TipDiameter > 0)
                return secondary.TipDiameter * 0.5;
            return Math.Max(0.02, fallback);
        }

        private static double SpecRadius(TurbineSpec primary, TurbineSpec secondary, double fallback)
        {
            if (primary != null && primary.Stages > 0 && primary.TipDiameter > 0)
                return primary.TipDiameter * 0.5;
            if (secondary != null && secondary.Stages > 0 && secondary.TipDiameter > 0)
                return secondary.TipDiameter * 0.5;
            return Math.Max(0.02, fallback);
        }

        private static double Sq(double v) { return v * v; }

        // --- 设计转速锚 N*（rad/s）---------------------------------------

        public static double DesignOmega(EngineDesignData d)
        {
            if (d == null) return 700.0;
            TechLevel t = d.Tech;
            double r = d.HasFan ? d.Fan.Diameter * 0.5 : d.InletDiameter * 0.5;
            if (r < 0.02) r = 0.02;
            // ISA 声速 340 当马赫锚。
            // 有风扇取 MaxTipMachFan，没风扇取 MaxTipMachComp。
            double mach = d.HasFan ? t.MaxTipMachFan : t.MaxTipMachComp;
            // Angular speed is tip speed over radius: a tip Mach of 1.5 on a 0.5 m radius gives
            // 1.5·340/0.5 = 1020 rad/s.
            double n = mach * 340.0 / r;
            // Written as a negated comparison so that NaN is also replaced by the 50 rad/s floor.
            if (!(n > 50.0)) n = 50.0;
            return n;
        }

        // --- 剩余功率 -----------------------------------------------------

        /// <summary>涡轮气动上限功率减去当前涡轮功率；没有富余时为 0。</summary>
        public static double HeadroomW(OffDesignResult r)
        {
            if (r == null || !r.Ok) return 0.0;
            // 上限或当前功率读不出来时不算富余
            double wcap = r.CapHpt + r.CapIpt + r.CapLpt;
            double w = r.WHpt + r.WIpt + r.WLpt;
            if (wcap <= 0.0 || w <= 0.0) return 0.0;
            double h = wcap - w;
            return (h > 0.0) ? h : 0.0;
        }

        // --- 积分与时间常数 ------------------------------------------------

        public static double SettleTime(Law law, double from, double to, double limitSeconds = 30.0)
        {
            if (law == null || !law.Valid) return double.NaN;
            double f = from;
            for (double t = 0.0; t < limitSeconds; t += 1.0 / 60.0)
            {
                f = law.Step(f, to, 1.0 / 60.0);
                // Finishes once the value comes within 0.001 of the target from the side it
                // started on; the returned time includes the step just taken.
                if (to >= from ? f >= to - 0.001 : f <= to + 0.001) return t + 1.0 / 60.0;
                // 超过 1 秒仍原地不动，判定追不上
                if (Math.Abs(f - from) < 1e-9 && t > 1.0) return double.NaN;
            }
            return double.NaN;
        }

        public static double TauUp(EngineDesignData d, double surplusW)
        {
            double J = Inertia(d);
            double N = DesignOmega(d);
            double denom = 0.5 * J * N * N;
            // 没有剩余功率就取上限
            if (surplusW <= 0.0 || double.IsNaN(surplusW)) return TauCeiling;
            // Example: J 10 kg·m² and N 1000 rad/s store 5 MJ; with 2 MW of surplus, tau =
            // 1.66·5/2 = 4.15 s, inside the 0.25–6 s clamp.
            double tau = Calibration * denom / surplusW;
            return Clamp(tau, 0.25, TauCeiling);
        }

        public static double TauDown(double tauUp)
        {
            // Spool-down is 0.55 of spool-up, kept between 0.2 s and 3 s, so any tauUp of 5.45 s
            // or more yields 3 s.
            return Clamp(0.55 * tauUp, 0.20, 3.0);
        }

        public static string Describe(EngineDesignData d, double surplusW)
        {
            double J = Inertia(d);
            double N = DesignOmega(d);
            double tau = TauUp(d, surplusW);
            return string.Format("惯量 {0:F1} kg·m²｜设计转速 {1:F0} rad/s｜剩余功率 {2:F1} MW｜时间常数 {3:F2} s",
                J, N, surplusW / 1e6, tau);
        }

        private static double Clamp01(double v)
        {
            if (double.IsNaN(v)) return 0.0;
            if (v < 0.0) return 0.0;
            if (v > 1.0) return 1.0;
            return v;
        }

        private static double Clamp(double v, double lo, double hi)
        {
            // NaN returns the upper bound, so a NaN time constant becomes the slowest allowed
            // response.
            if (double.IsNaN(v)) return hi;
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        /// <summary>按剩余功率积分转速：剩余功率按 W0·n²·(target - n) 估算。</summary>
        public sealed class Law
        {
            /// <summary>
            /// W0 scales the surplus-power model, Inertia is J in kg·m² and OmegaDesign is N* in
            /// rad/s; Step only integrates when all three are positive.
            /// </summary>
            public double W0;
            public double Inertia;
            public double OmegaDesign;

            /// <summary>单个积分子步的上限（秒）。</summary>
            public const double MaxSubStep = 0.02;

            public bool Valid
            {
                get { return W0 > 0.0 && Inertia > 0.0 && OmegaDesign > 0.0; }
            }

            public double Step(double current, double target, double dt)
            {
                if (double.IsNaN(current) || double.IsNaN(target)) return 0.0;
                target = Clamp01(target);
                if (double.IsNaN(dt) || dt <= 0) return Clamp01(current);
                if (!Valid) return current;
                if (Math.Abs(target - current) < 1e-4) return target;

                // Sub-steps last at most 0.02 s, with at most 400 of them. A 0.05 s frame runs 3
                // steps of 0.0167 s, and frames longer than 8 s use longer sub-steps.
                int steps = (int)Math.Ceiling(dt / MaxSubStep);
                if (steps < 1) steps = 1;
                if (steps > 400) steps = 400;
                double h = dt / steps;
                // The 0.02 floor keeps the division by n finite, and the working value stays
                // within 0.02–1.06 until the final 0–1 clamp.
                double n = Clamp(current, 0.02, 1.06);
                for (int i = 0; i < steps; i++)
                {
                    double w = W0 * n * n * (target - n);
                    // Since W is proportional to n², dn/dt reduces to Calibration·W0·n·(target −
                    // n)/(Inertia·OmegaDesign²), so the response is slower at low speed.
                    double dn = Calibration * w / (Inertia * n * OmegaDesign * OmegaDesign);
                    n += dn * h;
                    if (n < 0.02) n = 0.02;
                    if (n > 1.06) n = 1.06;
                    if (Math.Abs(target - n) < 1.5e-4)
                    {
                        n = target;
                        break;
                    }
                }
                return Clamp01(n);
            }

            /// <summary>
            /// Step uses this per-instance Calibration rather than the outer constant; both start
            /// at 1.66.
            /// </summary>
            public double Calibration = 1.66;
        }
    }
}
