/*
 * Translates a computed thrust and fuel flow into the two values the stock engine module uses,
 * maxFuelFlow and isp, so that the stock formula reproduces them at the current throttle.
 * FuelBridge holds the result and recomputes stock thrust and flow from it. RoundTripError
 * compares that recomputed thrust with the target.
 */
using System;

namespace GaldeRo.Core
{
    /// <summary>原版模块设置。</summary>
    public struct FuelBridge
    {
        public double MaxFuelFlow;
        public double Isp;
        public bool Idle;
        public string Note;

        /// <summary>原版算出的推力（kN）。</summary>
        public double StockThrust(double throttle)
        {
            double fuel = MaxFuelFlow * StockBridge.EffectiveThrottle(throttle);
            return fuel * Isp * 9.80665;
        }

        /// <summary>原版算出的燃料（t/s）。</summary>
        public double StockFlow(double throttle)
        {
            return MaxFuelFlow * StockBridge.EffectiveThrottle(throttle);
        }
    }

    /// <summary>
    /// 把引擎代码算出来的值，翻译成原版 ModuleEngines 能执行的字段。
    ///
    /// 原版的算法：
    ///   燃料流 = maxFuelFlow * (MinThrottle + (1 - MinThrottle) * throttle)
    ///   推力   = 燃料流 * isp * g0
    ///
    /// Compute 反推 maxFuelFlow 和 isp，让原版在当前油门下得到同样的推力和燃料流；
    /// 油门过低或没有推力时按关车处理。
    /// </summary>
    public static class StockBridge
    {
        /// <summary>油门为 0 时原版仍保留的燃料流比例。</summary>
        public const double MinThrottle = 0.02;

        /// <summary>关车时交给原版的极小燃料流。</summary>
        public const double IdleFlow = 0.0001;

        /// <summary>桥接对油门输入的下限。</summary>
        public const double InputFloor = 0.02;

        public static double FloorInput(double input)
        {
            if (double.IsNaN(input) || input < 0.0) input = 0.0;
            // NaN and negative input become 0, and anything below 0.02 is then raised to 0.02.
            return Math.Max(InputFloor, input);
        }

        /// <summary>
        /// 原版实际使用的油门比例：MinThrottle + (1 - MinThrottle) * input。
        /// </summary>
        public static double EffectiveThrottle(double input)
        {
            if (double.IsNaN(input) || input < 0.0) input = 0.0;
            if (input > 1.0) input = 1.0;
            // Input is clamped to 0–1 first; 0.5 gives 0.02 + 0.98·0.5 = 0.51, and 0 still gives
            // 0.02.
            return MinThrottle + (1.0 - MinThrottle) * input;
        }

        public static FuelBridge Compute(double thrustKN, double fuelTps, double throttle)
        {
            // Throttle below 0.02, or essentially zero thrust or fuel, returns the idle setting
            // with a tiny flow and an isp of 1.
            if (throttle < MinThrottle || fuelTps <= 1e-9 || thrustKN <= 1e-9)
            {
                return new FuelBridge
                {
                    MaxFuelFlow = IdleFlow,
                    Isp = 1.0,
                    Idle = true,
                    Note = "关车/停车",
                };
            }

            double isp = thrustKN / (fuelTps * 9.80665);
            // Example: 50 kN on 0.002 t/s at throttle 0.5 gives isp ≈ 2549 s and maxFuelFlow ≈
            // 0.00392 t/s. The stock side then computes 0.00392·0.51·2549·9.80665 ≈ 50 kN.
            double maxFuel = fuelTps / EffectiveThrottle(throttle);
            return new FuelBridge { MaxFuelFlow = maxFuel, Isp = isp, Idle = false, Note = "" };
        }

        /// <summary>
        /// 原版用这组值回算出来的推力相对目标推力的误差。
        /// </summary>
        public static double RoundTripError(double thrustKN, double fuelTps, double throttle, FuelBridge b)
        {
            if (b.Idle) return 0.0;
            double got = b.StockThrust(throttle);
            double want = thrustKN;
            if (Math.Abs(want) < 1e-9) return 0.0;
            // Returns a relative error, so 0.01 means the stock thrust is 1% high.
            return (got - want) / want;
        }
    }
}
