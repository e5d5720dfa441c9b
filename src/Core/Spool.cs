/*
 * Models spool speed lag as a first-order lag on a 0–1 fraction. TauUp sizes the time constant
 * from the fan or inlet diameter, TauDown takes 0.55 of it, and Step moves the current value
 * toward the target by one frame.
 */
using System;

namespace GaldeRo.Core
{
    /// <summary>
    /// 转速滞后：真机转速不能瞬间跳档，从慢档到快档要几秒。
    /// 把"目标转速"和"实际显示转速"拆开，用一阶惯性响应追：
    ///   dn/dt = (target - n) / tau
    /// 推大了要等几秒才真起来，直接解析离散化：
    ///   n[t+dt] = target + (n[t] - target)*exp(-dt/tau)
    /// tau 是增大转速的时间常数（秒），减小时用更小的 tau（0.55 倍）。
    /// </summary>
    public static class Spool
    {
        /// <summary>增大转速的时间常数（秒）。</summary>
        public static double TauUp(EngineDesignData d)
        {
            double dia = (d != null && d.HasFan) ? d.Fan.Diameter
                       : (d != null ? d.InletDiameter : 0.76);
            // 直径越大转得越慢
            return Clamp(1.2 * Math.Pow(Math.Max(dia, 0.3) / 0.76, 0.5), 0.5, 4.0);
        }

        /// <summary>减小转速的时间常数（秒），比增大更快。</summary>
        public static double TauDown(EngineDesignData d)
        {
            return TauUp(d) * 0.55;
        }

        /// <summary>离散一步。current/target 都在 0~1。</summary>
        public static double Step(double current, double target, double dt,
                                  double tauUp, double tauDown)
        {
            if (double.IsNaN(current) || double.IsNaN(target)) return 0.0;
            target = Clamp(target, 0.0, 1.0);
            if (double.IsNaN(dt) || dt <= 0) return Clamp(current, 0.0, 1.0);

            // 已经很接近就直接到位，省得永远逼近不到 100%
            if (Math.Abs(target - current) < 1e-6) return target;

            double tau = (target > current) ? tauUp : tauDown;
            if (tau < 0.001) tau = 0.001;

            // 精确一阶响应（对常数 dt 精确离散化）
            double k = 1.0 - Math.Exp(-dt / tau);
            double next = current + (target - current) * k;
            return Clamp(next, 0.0, 1.0);
        }

        /// <summary>约三倍时间常数走完 95%。</summary>
        public static double Settle95(double tauUp)
        {
            // Three time constants leave e^-3 ≈ 5% of the gap.
            return 3.0 * tauUp;
        }

        private static double Clamp(double v, double lo, double hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }
    }
}
