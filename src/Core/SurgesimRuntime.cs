/*
 * Simulates compressor surge as a per-frame state machine kept in a SurgeRuntime. Each Step
 * recomputes a risk from the throttle slam rate, spool lag behind throttle, intake distortion or a
 * Mach proxy, and the design's own margin. When no event is running and none is blocked, a risk of
 * 1 or more starts an event that oscillates thrust and raises exhaust temperature for a timed
 * period, after which a cooldown blocks new events. Blade wear grows with each event and
 * permanently scales the thrust factor, and Short, Describe and Explain format the state.
 */
using System;

namespace GaldeRo.Core
{
    /// <summary>喘振等过程风险的运行态。</summary>
    public sealed class SurgeRuntime
    {
        /// <summary>
        /// Active, Timer, Phase and Cooldown track an event in progress, while Risk and PeakRisk
        /// are refreshed on each Step.
        /// </summary>
        public bool Active;
        public double Timer;
        public double Phase;
        public double Cooldown;

        public double Risk;
        public double PeakRisk;
        public int Events;

        /// <summary>喘振时附加的排气温度升高（K）。</summary>
        public double EgtKick;

        /// <summary>喘振与叶片磨损共同作用下的推力倍数。</summary>
        public double ThrustFactor = 1.0;

        /// <summary>累计叶片磨损（0…1），永久性。</summary>
        public double Wear;

        public string Note = "";

        /// <summary>
        /// Also clears Wear, undoing the permanent damage that Step accumulates.
        /// </summary>
        public void Reset()
        {
            Active = false;
            Timer = 0.0;
            Phase = 0.0;
            Cooldown = 0.0;
            Risk = 0.0;
            PeakRisk = 0.0;
            Events = 0;
            ThrustFactor = 1.0;
            EgtKick = 0.0;
            Wear = 0.0;
            Note = "";
        }
    }

    /// <summary>
    /// 喘振过程：按油门猛推、转速滞后、进气畸变（或马赫代理）和设计裕度算风险，
    /// 越过门槛就进入一段推力周期性拍动、排气温度上窜的喘振，并留下永久叶片磨损。
    /// </summary>
    public static class Surge
    {
        /// <summary>油门变化率（/s）达到这个值，猛推项记满 1。</summary>
        public const double SlamRate = 1.1;

        /// <summary>风险达到这个值就触发喘振。</summary>
        public const double TriggerRisk = 1.0;

        /// <summary>油门高于这个值才会触发喘振。</summary>
        public const double MinThrottle = 0.55;

        /// <summary>一次喘振结束后的冷却时间（秒），期间不再触发。</summary>
        public const double CooldownSeconds = 1.8;

        /// <summary>一次喘振持续时间的上下限（秒）。</summary>
        public const double MinSeconds = 0.6;
        public const double MaxSeconds = 1.6;

        /// <summary>
        /// 喘振期间推力按周期在 BangLow 与 BangHigh 之间拍动；BangDuty 是每个周期里低推力段的占比。
        /// </summary>
        public const double BangPeriod = 0.22;
        public const double BangDuty = 0.45;
        public const double BangLow = 0.35;
        public const double BangHigh = 0.92;

        /// <summary>喘振低推力段附加的排气温度升高（K），高推力段取其四分之一。</summary>
        public const double EgtKickK = 150.0;

        /// <summary>
        /// 每次喘振留下的叶片磨损，按越线程度放大；磨损是永久性的。
        /// </summary>
        public const double WearPerEvent = 0.012;

        /// <summary>磨损到 1 时推力损失的比例。</summary>
        public const double WearDerate = 0.10;

        /// <summary>
        /// 进气畸变超出基线的部分按权重计入风险。
        /// </summary>
        public const double DistortionBaseline = 0.02;
        public const double DistortionWeight = 0.57;

        private static double Clamp01(double v)
        {
            if (v < 0.0) return 0.0;
            if (v > 1.0) return 1.0;
            return v;
        }

        /// <summary>油门变化率（/s）。</summary>
        public static double Rate(double prev, double now, double dt)
        {
            // Intervals of 0.1 ms or less return 0 rather than dividing by a near-zero time.
            if (dt <= 1e-4) return 0.0;
            return Math.Abs(now - prev) / dt;
        }

        /// <summary>进气条件项：有畸变就按畸变算，没有就用马赫 1.2 以上的代理。</summary>
        private static double PoorTerm(double mach, double distortion)
        {
            if (double.IsNaN(distortion) || distortion < 0.0)
            {
                // 不知道畸变：退回马赫代理
                if (!(mach > 1.2)) return 0.0;
                // Without distortion data, only Mach above 1.2 adds risk: Mach 1.5 gives 0.3·0.3 =
                // 0.09.
                return (mach - 1.2) * 0.30;
            }
            // A distortion of 0.10 gives (0.10 − 0.02)·0.57 ≈ 0.046.
            double over = distortion - DistortionBaseline;
            if (over <= 0.0) return 0.0;
            return over * DistortionWeight;
        }

        /// <summary>
        /// 风险：throttle 是目标油门，spoolFrac 是当前实际转速（0…1）。
        /// designRisk 来自设计本身的喘振裕度（0…1）。
        /// </summary>
        public static double RiskOf(double throttle, double rate, double spoolFrac, double mach,
                                    double designRisk)
        {
            return RiskOf(throttle, rate, spoolFrac, mach, designRisk, double.NaN);
        }

        /// <summary>
        /// 同上，带进气畸变；畸变为 NaN 或负值时用马赫代理。
        /// </summary>
        public static double RiskOf(double throttle, double rate, double spoolFrac, double mach,
                                    double designRisk, double distortion)
        {
            double sw = Clamp01(rate / SlamRate);  // slam weight
            double lag = Clamp01(throttle - spoolFrac - DistortionBaseline);  // spool-lag weight
            double poor = PoorTerm(mach, distortion); // intake weight
            // Example: designRisk 0.2, a 1.1/s slam (sw 1), and a target throttle of 1.0 with
            // spool at 0.5 (lag 0.48) and no intake term give 0.2 + 0.7 + 0.45·0.48 ≈ 1.12, enough
            // to trigger. The lag term uses the distortion baseline as a dead band and BangDuty as
            // its weight.
            return Clamp01(designRisk) * TriggerRisk + 0.7 * sw + BangDuty * lag + poor;
        }

        /// <summary>推进一步，没有畸变数据。</summary>
        public static void Step(SurgeRuntime rt, double throttle, double rate, double spoolFrac,
                                double mach, double designRisk, double dt)
        {
            Step(rt, throttle, rate, spoolFrac, mach, designRisk, dt, double.NaN);
        }

        /// <summary>
        /// 推进一步：算风险；没在喘时，油门够高、冷却已过、风险越过门槛就触发喘振；
        /// 在喘时推进计时并让推力拍动，结束后进入冷却。最后按磨损折算推力。
        /// </summary>
        public static void Step(SurgeRuntime rt, double throttle, double rate, double spoolFrac,
                                double mach, double designRisk, double dt, double distortion)
        {
            if (rt == null) return;
            // A zero or negative dt still recomputes risk but leaves the timers unchanged.
            double step = dt > 0.0 ? dt : 0.0;

            // Output fields are reset on each call, so the thrust and EGT effects last only while
            // Step keeps setting them.
            rt.ThrustFactor = 1.0;
            rt.EgtKick = 0.0;
            rt.Risk = RiskOf(throttle, rate, spoolFrac, mach, designRisk, distortion);
            if (rt.Risk > rt.PeakRisk) rt.PeakRisk = rt.Risk;

            // Cooldown is counted down before the trigger test and may go below zero; only values
            // at or below zero allow a new event.
            if (rt.Cooldown > 0.0) rt.Cooldown -= step;

            if (!rt.Active)
            {
                if (throttle > MinThrottle && rt.Cooldown <= 0.0 && rt.Risk >= TriggerRisk)
                {
                    rt.Active = true;
                    rt.Events++;
                    rt.Phase = 0.0;
                    double overshoot = rt.Risk - TriggerRisk;
                    // 越线越深，喘得越久
                    rt.Timer = Math.Min(MaxSeconds, MinSeconds + MinThrottle * overshoot);

                    // 越线越深，磨损越重
                    rt.Wear = Math.Min(1.0, rt.Wear + WearPerEvent * (1.0 + overshoot));
                    rt.Note = string.Format(Loc.T("喘振（第 {0} 次）", "Surge (event {0})"), rt.Events);
                }
                else
                {
                    rt.Note = rt.Risk > 0.8
                        ? Loc.T("接近喘振边界", "near the surge line")
                        : "";
                    // Quiet frames still apply wear, so a worn engine stays derated between
                    // events.
                    ApplyWear(rt);
                    return;
                }
            }

            // A newly triggered event falls through to here, so it counts down and oscillates in
            // the same frame it starts.
            rt.Timer -= step;
            rt.Phase += step;

            // Within each 0.22 s period, the first 0.099 s gives BangLow thrust (0.35) with the
            // full 150 K kick, and the rest gives BangHigh (0.92) with 37.5 K.
            bool hi = (rt.Phase % BangPeriod) < (BangPeriod * BangDuty);
            rt.ThrustFactor = hi ? BangLow : BangHigh;
            rt.EgtKick = hi ? EgtKickK : EgtKickK * 0.25;
            rt.Note = string.Format(Loc.T("喘振（第 {0} 次，{1:F1} s）", "Surge (event {0}, {1:F1} s)"),
                rt.Events, Math.Max(0.0, rt.Timer));

            if (rt.Timer <= 0.0)
            {
                rt.Active = false;
                rt.Timer = 0.0;
                // Cooldown starts only when the event ends, so a new surge can follow no sooner
                // than 1.8 s later.
                rt.Cooldown = CooldownSeconds;
                rt.Note = Loc.T("喘振刚停", "surge just ended");
            }

            ApplyWear(rt);
        }

        private static void ApplyWear(SurgeRuntime rt)
        {
            if (rt.Wear <= 0.0) return;
            // 磨损永久折掉一部分推力
            rt.ThrustFactor *= (1.0 - WearDerate * rt.Wear);
        }

        /// <summary>简写：供表格显示。</summary>
        public static string Short(SurgeRuntime rt)
        {
            // The checks run in priority order, so the near-line hint is not shown while wear is
            // above 0.1%.
            if (rt == null) return Loc.T("未启用", "not enabled");
            if (rt.Active) return string.Format(Loc.T("喘振中（第 {0} 次）", "Surging (event {0})"), rt.Events);
            if (rt.Wear > 0.001) return string.Format(Loc.T("平稳｜叶片磨损 {0:P0}", "Steady | blade wear {0:P0}"), rt.Wear);
            if (rt.Risk > 0.8) return Loc.T("接近喘振边界", "near the surge line");
            return Loc.T("平稳", "steady");
        }

        /// <summary>详尽语句。</summary>
        public static string Describe(SurgeRuntime rt)
        {
            if (rt == null) return Loc.T("喘振：未启用", "Surge: not enabled");
            // Wear is shown only above 0.1%, together with the fraction of thrust it removes.
            string wear = rt.Wear > 0.001
                ? string.Format(
                    Loc.T("叶片磨损 {0:P0}（永久掉 {1:P1}）", "blade wear {0:P0} (permanently loses {1:P1})"),
                    rt.Wear, WearDerate * rt.Wear)
                : Loc.T("叶片完好", "blades intact");
            return string.Format(
                Loc.T("喘振：风险 {0:F2}｜{1}｜已喘 {2} 次｜峰值风险 {3:F2}｜{4}",
                    "Surge: risk {0:F2} | {1} | {2} events | peak risk {3:F2} | {4}"),
                rt.Risk,
                rt.Active ? Loc.T("喘振中", "surging") : rt.Risk > 0.8 ? Loc.T("接近边界", "near the line") : Loc.T("平稳", "steady"),
                rt.Events, rt.PeakRisk, wear);
        }

        /// <summary>一行风险构成说明。</summary>
        public static string Explain(double throttle, double rate, double spoolFrac, double mach,
                                     double designRisk)
        {
            return Explain(throttle, rate, spoolFrac, mach, designRisk, double.NaN);
        }

        /// <summary>同上，但显示真实畸变而非马赫代理。</summary>
        public static string Explain(double throttle, double rate, double spoolFrac, double mach,
                                     double designRisk, double distortion)
        {
            double sw = Clamp01(rate / SlamRate);
            double lag = Clamp01(throttle - spoolFrac - DistortionBaseline);
            double poor = PoorTerm(mach, distortion);
            string poorLabel = (double.IsNaN(distortion) || distortion < 0.0)
                ? "马赫代理"
                : string.Format("畸变 {0:F3}", distortion);
            // Builds the same three terms as RiskOf so that each can be shown next to the total.
            return string.Format(
                "油门 {0:P0}｜变化率 {1:F2}/s（猛推项 {2:F2}）｜转速滞后 {3:F2}｜{4}（项 {5:F2}）｜设计裕度 {6:F2}｜合计 {7:F2}",
                throttle, rate, sw, lag, poorLabel, poor, designRisk,
                RiskOf(throttle, rate, spoolFrac, mach, designRisk, distortion));
        }
    }
}
