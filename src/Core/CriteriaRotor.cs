/*
 * Per-shaft power balance and gearbox torsion checks, both reading the result view. CheckShafts
 * gathers every shaft used by a fan, compressor or turbine and sums load and turbine supply per
 * shaft; it needs the design-point work split. CheckTorsion applies only to a geared fan and
 * grades the twist and housing frequency stored by ViewOf.
 */
using System.Collections.Generic;
using System.Linq;

namespace GaldeRo.Core
{
    /// <summary>
    /// 出厂前验收器（逐转子判据部分）。管的是相容性：单机会转起来、推力算得出有什么用，
    /// 零件装不装得进去、转起来会不会裂才是验收器的事。
    /// 只读快照，不改任何东西。
    /// </summary>
    public static partial class Criteria
    {
        /// <summary>
        /// 逐轴功率平衡判据。
        /// OK   = 涡轮功至少是这根轴负载的 98%。
        /// FAIL = 涡轮功不够带这根轴上的风扇与压气机。
        /// 没有逐级涡轮功分量的结果跳过。
        /// </summary>
        public static List<Finding> CheckShafts(EngineDesignData design, ResultView v)
        {
            var o = new List<Finding>();
            // A view with neither numbers nor stage rows yields nothing.
            if (v.Num.Count == 0 && v.Stages.Count == 0) return o;
            if (!v.HasTurbineSplit)
            {
                o.Add(new Finding("shafts.skipped", "OK",
                    Loc.T("非设计点结果未给逐级功分量，轴平衡判据已跳过", "Off-design reported no per-stage work, so the shaft balance check was skipped"),
                    0, 0, "", ""));
                return o;
            }

            // 收集零件会用到的全部轴号（支持任意轴数）
            var shafts = new HashSet<int>();
            // The set keeps each shaft once even when several parts share it, and shafts are
            // checked in ascending order.
            if (design.HasFan) shafts.Add(design.Fan.Shaft);
            if (design.Lpc.Stages > 0) shafts.Add(design.Lpc.Shaft);
            if (design.Hpc.Stages > 0) shafts.Add(design.Hpc.Shaft);
            if (design.Hpt.Stages > 0) shafts.Add(design.Hpt.Shaft);
            if (design.Ipt.Stages > 0) shafts.Add(design.Ipt.Shaft);
            if (design.Lpt.Stages > 0) shafts.Add(design.Lpt.Shaft);

            foreach (int sh in shafts.OrderBy(x => x))
            {
                double load = 0, avail = 0;
                // 负载：风扇 + LPC + HPC（按份额）
                if (design.HasFan && design.Fan.Shaft == sh) load += v.Get("W_fan");
                // Compressor loads come from Share, so a result carrying only W_comp is split by
                // stage counts.
                if (design.Lpc.Stages > 0 && design.Lpc.Shaft == sh) load += Share(design, v, "lpc");
                if (design.Hpc.Stages > 0 && design.Hpc.Shaft == sh) load += Share(design, v, "hpc");
                // 供给：HPT + IPT + LPT
                if (design.Hpt.Stages > 0 && design.Hpt.Shaft == sh) avail += v.Get("W_turb_hpt");
                if (design.Ipt.Stages > 0 && design.Ipt.Shaft == sh) avail += v.Get("W_turb_ipt");
                if (design.Lpt.Stages > 0 && design.Lpt.Shaft == sh) avail += v.Get("W_turb_lpt");

                // Shafts with 1 W or less on both sides are left out.
                if (load > 1.0 || avail > 1.0)
                {
                    // Supply must reach 98% of load: 9.8 MW against 10 MW passes, while 9.7 MW
                    // fails.
                    string sev = avail >= load * 0.98 ? "OK" : "FAIL";
                    o.Add(new Finding($"shaft{sh}.balance", sev,
                        string.Format(Loc.T("轴 {0}：涡轮 {1:F2} MW vs 负载 {2:F2} MW", "Shaft {0}: turbine {1:F2} MW vs load {2:F2} MW"), sh, avail / 1e6, load / 1e6),
                        avail / 1e6, load / 1e6, "MW", ""));
                }
            }
            return o;
        }

        // --- 齿轮箱扭振判据：扭转过软或本体扭振频率过低时 WARN ---
        public static List<Finding> CheckTorsion(EngineDesignData design, ResultView v)
        {
            var o = new List<Finding>();
            if (design == null || design.Fan == null) return o;
            // 直驱（GearRatio=1）不求扭振，这条不评判
            if (!(design.Fan.GearRatio > 1.0001)) return o;
            // Only the design view writes gearbox_present, along with twist, frequency and torque.
            if (v.Get("gearbox_present") < 0.5) return o;
            double twist = v.Get("gearbox_twist");
            double fn = v.Get("gearbox_freq");
            double tq = v.Get("gearbox_torque");
            // Twist over 0.10° warns, and torque is shown in kN·m by dividing by 1000.
            if (twist > 0.10)
                o.Add(new Finding("gearbox.soft", "WARN",
                    string.Format(Loc.T("齿轮箱在 {0:F0} kN·m 下扭 {1:F2}°：风扇响应会滞后于油门", "Gearbox twists {1:F2} deg at {0:F0} kN m: the fan lags the throttle"), tq / 1000.0, twist),
                    twist, 0.10, "°", ""));
            else
                o.Add(new Finding("gearbox.twist", "OK",
                    string.Format(Loc.T("齿轮箱扭 {0:F3}°（{1:F0} kN·m 下）", "Gearbox twists {0:F3} deg ({1:F0} kN m)"), twist, tq / 1000.0),
                    twist, 0.10, "°", ""));
            // A housing mode between 1 and 300 Hz warns; values at or below 1 Hz add nothing.
            if (fn > 1.0 && fn < 300.0)
                o.Add(new Finding("gearbox.mode", "WARN",
                    string.Format(Loc.T("齿轮箱本体扭振只有 {0:F0} Hz：箱体偏薄，齿频容易撞上它", "Gearbox body torsion is only {0:F0} Hz: thin housing, gear mesh can drive it"), fn),
                    fn, 300.0, "Hz", ""));
            return o;
        }
    }
}
