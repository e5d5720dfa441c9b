/*
 * Turns a throttle command into a fuel flow and then, through a FuelSchedule, into a target spool
 * for one engine. Without Fadec, the lever maps straight onto the idle-to-max fuel range. With
 * Fadec, a thrust loop rate-limits the lever and the thrust target, then adds a proportional term
 * and a clamped integral term on the normalized thrust error. All state lives in public fields
 * that persist between Step calls. Reset returns them to idle and clears Primed, so the next Step
 * seeds its targets directly; Describe reads what the last Step left behind.
 */
using System;

namespace GaldeRo.Core
{
    public sealed class FuelLoop
    {
        // 目标推力跟随：杆位与目标推力每秒最多摆过满量程的一半
        public const double TargetSlewPerSec = 0.5;

        // 推力环比例/积分增益（单位：1/推力误差占满推力的比例）
        public const double Kp = 0.8;
        /// <summary>
        /// With Kp 0.8, a thrust error of 10% of full thrust adds 0.08 to the fuel fraction at
        /// once, and Ki 1.5 adds 0.15 per second of that error to the integral.
        /// </summary>
        public const double Ki = 1.5;

        // 推力环积分上限（单位：油量占满量程的比例）
        public const double IntegralClamp = 0.3;

        // 不知道最大油量时的退路：按慢车油量的倍数估算
        public const double FallbackFuelRatio = 8.0;

        // ---- 外部状态（按引擎实例） ----
        public bool Fadec;        // 是否由数字电子控制（闭环推力环）
        public double IdleFuel;    // 慢车油量
        public double MaxFuel;     // 最大油量
        public double Trim;        // 油量在慢车到最大区间里的比例
        public double Fuel;         // 实际该送进去的燃料供给
        public bool BelowIdle;     // 油量已经低于慢车油量

        // ---- 内部状态（按引擎实例） ----
        public double TargetSpool; // 当前拍喂进去的目标转速
        public double ThrottleRamp; // 按变化率限制跟随指令的杆位
        public double TargetThrustN; // 当前拍的目标推力（牛，被每拍最大变化率环节拦着慢慢摆过去）
        public double ActualThrustN; // 传进来的实测推力（牛）
        public double Integral;     // 推力环积分项
        public bool Saturated;     // 本拍是不是顶在油量的底或顶上
        public bool Held;          // 限温限转正在作用且推力误差为正，积分暂停
        public bool Primed;        // 首拍已经初始化过目标

        // 复位：从慢车油量起步，杆位插值参数回到慢车处
        public void Reset()
        {
            // With no MaxFuel the trim starts at 0.3. Otherwise it is idle over max: idle 0.2 and
            // max 1.0 give 0.2, so the lever ramp also starts at idle.
            Trim = MaxFuel > 0.0 ? Clamp(IdleFuel / MaxFuel, 0.0, 1.0) : 0.3;
            Fuel = IdleFuel;
            BelowIdle = false;
            TargetSpool = 0.0;
            ThrottleRamp = Trim;
            TargetThrustN = 0.0;
            ActualThrustN = 0.0;
            Integral = 0.0;
            Saturated = false;
            Held = false;
            Primed = false;
        }

        // throttle: 0~1 指令油量（可超出，内部先限幅）
        // dt      : 积分步长（秒）
        // sched   : 油量-转速表
        // demandThrustN : 这拍的请求推力（牛）；<=0 时按杆位在慢车到满推力之间插值
        // actualThrustN : 实测推力（牛）
        // fullThrustN   : 满推力（牛）
        // limiterActive : 限温或限转的保护环节这一拍是不是正在作用
        // 返回：目标转速（归一化，0~1）
        public double Step(double throttle, double dt, FuelSchedule sched, double demandThrustN = 0.0,
            double actualThrustN = 0.0, double fullThrustN = 0.0, bool limiterActive = false)
        {
            if (double.IsNaN(throttle)) throttle = 0.0;
            throttle = Clamp(throttle, 0.0, 1.0);
            if (double.IsNaN(dt) || dt < 0.0) dt = 0.0;

            // 上界取最大油量；没有时按慢车油量的倍数估算，且不低于慢车油量
            double max = MaxFuel > 0.0 ? MaxFuel : (IdleFuel > 0.0 ? IdleFuel * FallbackFuelRatio : 0.0);
            if (max < IdleFuel) max = IdleFuel;
            double floor = max > 0.0 ? Clamp(IdleFuel / max, 0.0, 1.0) : 0.0;
            Saturated = false;
            Held = false;
            ActualThrustN = Math.Max(actualThrustN, 0.0);

            double fuel;
            if (!Fadec)
            {
                // 无控：杆位直接对应油量
                fuel = IdleFuel + (max - IdleFuel) * throttle;
                // Trim equals the clamped throttle whenever max exceeds idle. The integral is
                // cleared so that a later switch to Fadec starts with no stale correction.
                Trim = max > IdleFuel ? (fuel - IdleFuel) / (max - IdleFuel) : 0.0;
                ThrottleRamp = throttle;
                TargetThrustN = fullThrustN > 0.0 ? fullThrustN * Trim : 0.0;
                Integral = 0.0;
            }
            else
            {
                // Thrust scale in newtons, kept at least 1 so the error division cannot hit zero.
                // idle01 is the lever's linear target between idle thrust and full thrust.
                double max01 = Math.Max(fullThrustN, 1.0);
                double floorN = max01 * floor;
                double idle01 = floorN + Math.Max(max01 - floorN, 0.0) * throttle;
                // 目标推力跟随：按指令油量对着慢车到满推力的区间做线性插值，再以
                // 每秒最多 0.5 倍满推力的速度向它摆过去
                double g = Clamp(throttle, 0.0, 1.0);
                if (!Primed)
                {
                    ThrottleRamp = g;
                    TargetThrustN = demandThrustN > 0.0 ? demandThrustN : idle01;
                    Primed = true;
                }
                else
                {
                    // After priming, the lever ramp moves at most 0.5 × dt per tick and the thrust
                    // target at most half of full thrust per second. A positive demandThrustN
                    // replaces the lever-derived target.
                    double maxStepN = 0.5 * max01 * dt;
                    ThrottleRamp += Clamp(g - ThrottleRamp, -0.5 * dt, 0.5 * dt);
                    double target = demandThrustN > 0.0 ? demandThrustN : idle01;
                    TargetThrustN += Clamp(target - TargetThrustN, -maxStepN, maxStepN);
                }
                double err = (TargetThrustN - ActualThrustN) / max01;
                double pTerm = Kp * err;
                // The floor offset keeps trim at the idle fraction when the ramp and the error are
                // both zero. Example: floor 0.125, ramp 0.5 and err 0.1 give 0.125 + 0.4375 + 0.08
                // = 0.6425 before the integral.
                double decided = floor + (1.0 - floor) * ThrottleRamp + pTerm + Integral;
                bool upper = decided >= 1.0;
                bool lower = decided <= 0.0;
                // 限温限转正在作用且推力还差着时，积分不再累计，免得松手后顶过头
                Held = limiterActive && err > 0.0;
                // The integral grows only while the output sits off both limits and no limiter is
                // holding. With dt 0.02, the example adds 1.5 × 0.1 × 0.02 = 0.003, giving 0.6455.
                if (!upper && !lower && !Held)
                {
                    Integral = Clamp(Integral + Ki * err * dt, -Math.Abs(IntegralClamp), Math.Abs(IntegralClamp));
                    decided = floor + (1.0 - floor) * ThrottleRamp + pTerm + Integral;
                }

                // Saturation is judged after the integral update, so it reflects the value that
                // actually gets clamped.
                Saturated = decided >= 1.0 || decided <= 0.0;

                double trim = Clamp(decided, 0.0, 1.0);
                Trim = trim;
                // Closed-loop fuel is max times trim, so a negative error can push fuel below
                // idle; BelowIdle then reports it. Example: 0.8 × 0.6455 ≈ 0.516.
                fuel = max * trim;
            }

            Fuel = fuel;
            // 留 0.1% 容差，避开浮点抖动
            BelowIdle = IdleFuel > 0.0 && fuel < IdleFuel * 0.999;
            // Without a usable schedule, the clamped throttle itself becomes the target spool.
            if (sched == null || !sched.Valid)
            {
                TargetSpool = throttle;
                return TargetSpool;
            }

            // Fuel below the schedule's lowest valid point maps to spool 0, not to the lowest
            // table spool.
            TargetSpool = sched.SpoolFor(fuel);
            return TargetSpool;
        }

        public string Describe()
        {
            if (!Fadec)
            {
                return string.Format(
                    Loc.T("{0}｜油量 {1:F3} kg/s（慢车 {2:F3}）｜目标转速 {3:F1}%{4}", "{0} | fuel {1:F3} kg/s (idle {2:F3}) | target speed {3:F1}%{4}"),
                    Loc.T("无控 杆位即油量", "no control: throttle feeds fuel"), Fuel, IdleFuel, TargetSpool * 100.0,
                    BelowIdle
                        ? Loc.T("｜低于最低油量", " | below minimum fuel flow")
                        : "");
            }

            string below = BelowIdle
                ? Loc.T("｜低于最低油量", " | below minimum fuel flow")
                : "";
            // The saturation note takes priority over the limiter note when both flags are set.
            string note = Saturated
                ? Loc.T("｜油量已经到头", " | fuel at its limit")
                : (Held ? Loc.T("｜限温限转在压油门", " | temperature/speed limiter is holding") : "");
            return string.Format(
                Loc.T("有控 目标推力 {0:F1} kN / 实测 {1:F1} kN｜油量 {2:F3} kg/s（满 {3:F3}）｜目标转速 {4:F1}%{5}{6}", "controlled: target thrust {0:F1} kN / actual {1:F1} kN | fuel {2:F3} kg/s (max {3:F3}) | target speed {4:F1}%{5}{6}"),
                TargetThrustN / 1000.0, ActualThrustN / 1000.0, Fuel, MaxFuel, TargetSpool * 100.0,
                below, note);
        }

        private static double Clamp(double v, double lo, double hi)
        {
            // NaN maps to the lower bound, so a NaN input settles at the low end of its range.
            if (double.IsNaN(v)) return lo;
            return v < lo ? lo : (v > hi ? hi : v);
        }
    }
}
