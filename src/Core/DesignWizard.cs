/*
 * Generates an editable engine design from a role, a design point, a technology era and a thrust
 * target. Build validates ranges and picks a template name through PickBasis. It builds that
 * template from Presets, applies the design point and afterburner choice, and repairs it with up
 * to ten RepairOnce passes. It then bisects a uniform geometric scale through Scaled and SolveAt
 * until solved thrust is within 1% of the target. Notes explain each step, and conflicts are
 * reported without altering the design. WizardTarget compares two inputs, and DetailSpec maps
 * detail levels to part counts on its own.
 */
using System;
using System.Collections.Generic;

namespace GaldeRo.Core
{
    /// <summary>
    /// 设计向导的输入一式。接在 IMGUI 下拉框背后的就是它。
    /// </summary>
    public sealed class WizardInput
    {
        /// <summary>用途，只用来给个缺省加力建议与在日志里说清楚。</summary>
        public WizardRole Role;
        /// <summary>null 表示按用途取缺省：战斗机/攻击机开、运输/教练机关。</summary>
        public bool? Afterburner;
        /// <summary>
        /// Defaults are Ma 2.0 at 11000 m, 80 kN and the "1980s" era; Build range-checks each one
        /// before use.
        /// </summary>
        public double DesignMach = 2.0;
        public double DesignAlt = 11000;   // m
        public double ThrustKN = 80;       // kN
        public string Tech = "1980s";
    }

    /// <summary>判断两份向导输入是不是同一个设计目标（数值按容差比较）。</summary>
    public static class WizardTarget
    {
        /// <summary>
        /// The tolerances are 0.001 in Mach, 1 m in altitude and 0.05 kN in thrust. Role and the
        /// Tech string must match exactly, and string comparison is ordinal. The nullable
        /// Afterburner makes null equal only to null, so a role default and an explicit value that
        /// resolves to the same setting still count as different targets.
        /// </summary>
        public static bool SameTarget(WizardInput a, WizardInput b)
        {
            if (a == null || b == null) return false;
            if (Math.Abs(a.DesignMach - b.DesignMach) >= 0.001) return false;
            if (Math.Abs(a.DesignAlt - b.DesignAlt) >= 1.0) return false;
            if (Math.Abs(a.ThrustKN - b.ThrustKN) >= 0.05) return false;
            if (a.Role != b.Role) return false;
            if (a.Tech != b.Tech) return false;
            return a.Afterburner == b.Afterburner;
        }
    }

    /// <summary>向导的输出：生成的设计、实算推力、说明与冲突。</summary>
    public sealed class WizardResult
    {
        /// <summary>
        /// Build sets Ok only as its last step, and every failure path returns before Design is
        /// assigned, so a failed result carries Failure text and a null Design.
        /// </summary>
        public bool Ok;
        public EngineDesignData Design;
        /// <summary>实算推力，单位：kN。</summary>
        public double ThrustKN;
        /// <summary>目标推力，单位：kN。</summary>
        public double TargetKN;
        public string Failure = "";
        public string Basis = "";
        public readonly List<string> Notes = new List<string>();
        public readonly List<string> Conflicts = new List<string>();
    }

    /// <summary>
    /// 设计向导：给 用途 + 设计点 + 技术年代 + 目标推力，生成一台能飞的可编辑设计。
    ///
    /// 工作方式是"起手模板 + 变量代换 → 求解器验证"：
    ///   1. 用途与年代选一台真实机型（早年代战斗机 → J79，新年代 → RD-33，运输 → J57/GTF1100，教练 → J85）
    ///   2. 那台机器的真参数就是这一年代下的合理热端与压缩参数（涡前温度/效率/压比）
    ///   3. 只把推力缩放到目标——缩放的是几何尺寸（风扇直/叶尖直/进气捕获直），
    ///      热端温度与各级效率保持标定值不动
    ///   4. 二分直到实算推力落进 ±1%；差得多就写进冲突
    ///
    /// 跟 Presets 的关系：预设只当起手式，向导把几何按设计点重新缩放。
    /// </summary>
    public static class DesignWizard
    {
        /// <summary>
        /// Thrust bounds are in kN and are compared directly against WizardInput.ThrustKN.
        /// </summary>
        private const double MinThrustKN = 3.0;
        private const double MaxThrustKN = 400.0;
        private const double MinMach = 0.2;
        private const double MaxMach = 3.5;
        /// <summary>设计高度上限，单位：m。</summary>
        private const double MaxAlt = 25000;

        /// <summary>
        /// 用途 + 技术年代 + 设计马赫 → 起手模板。
        ///
        /// 轰炸机设计马赫 1.5 以上从 J57 换成 J79：更高的设计马赫需要更富裕的
        /// 压缩系统与更强的热端。
        /// </summary>
        public static string PickBasis(WizardRole role, double mach, string tech)
        {
            // Example: Fighter at Ma 2.0 with "1980s" passes mach > 1.8 and decade 1980 is not
            // below 1970, giving RD-33. Fighter at Ma 1.5 with "1970s" falls through to decade
            // 1970 < 1980, giving J79. Any role not listed takes the fighter branch.
            int decade = DecadeOf(tech);
            switch (role)
            {
                case WizardRole.Transport:
                    return decade < 1990 ? "J57" : "GTF1100";
                case WizardRole.Trainer:
                    return "J85";
                case WizardRole.Bomber:
                    return mach > 1.5 ? "J79" : "J57";
                case WizardRole.Interceptor:
                    return decade < 1970 ? "J79" : "RD-33";
                default:
                    // fighter
                    if (mach > 1.8) return decade < 1970 ? "J79" : "RD-33";
                    return decade < 1980 ? "J79" : "RD-33";
            }
        }

        /// <summary>
        /// 按用途的缺省加力。战斗机/截击机/轰炸机默认开，运输/教练机默认关。
        /// </summary>
        public static bool DefaultAfterburner(WizardRole role)
        {
            // Build uses this only when WizardInput.Afterburner is null.
            return role == WizardRole.Interceptor || role == WizardRole.Fighter || role == WizardRole.Bomber;
        }

        /// <summary>开头连续数字就是年代（"1980s" → 1980）。读不出来取 1970，不因输入怪就失败。</summary>
        private static int DecadeOf(string tech)
        {
            // Only the first four characters are parsed, with the invariant culture. "1980s" gives
            // 1980, while "80s" (parsed whole) or "19a0s" fail and fall back to 1970.
            if (string.IsNullOrEmpty(tech)) return 1970;
            var t = tech.Trim();
            int v;
            if (int.TryParse(t.Length >= 4 ? t.Substring(0, 4) : t,
                    System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v))
                return v;
            return 1970;
        }

        public static WizardResult Build(WizardInput input)
        {
            var r = new WizardResult();
            // TargetKN is recorded before the range checks, so a rejected result still carries the
            // requested thrust. Checks run thrust, Mach, altitude, then era, and the first failure
            // returns.
            if (input == null) { r.Failure = Loc.T("没有输入", "No input"); return r; }
            r.TargetKN = input.ThrustKN;

            // IsFinite comes first because NaN fails both comparisons and would otherwise pass the
            // range test.
            if (!GasState.IsFinite(input.ThrustKN) || input.ThrustKN < MinThrustKN || input.ThrustKN > MaxThrustKN)
            {
                r.Failure = string.Format(Loc.T("目标推力 {0} kN 超出范围（{1:F0}~{2:F0} kN）",
                    "Target thrust {0} kN is out of range ({1:F0}-{2:F0} kN)"), input.ThrustKN, MinThrustKN, MaxThrustKN);
                return r;
            }
            if (!GasState.IsFinite(input.DesignMach) || input.DesignMach < MinMach || input.DesignMach > MaxMach)
            {
                r.Failure = string.Format(Loc.T("设计马赫 {0} 超出范围（{1:F1}~{2:F1}）",
                    "Design Mach {0} is out of range ({1:F1}-{2:F1})"), input.DesignMach, MinMach, MaxMach);
                return r;
            }
            if (!GasState.IsFinite(input.DesignAlt) || input.DesignAlt < 0 || input.DesignAlt > MaxAlt)
            {
                r.Failure = string.Format(Loc.T("设计高度 {0:F0} m 超出范围（0~{1:F0} m）", "Design altitude {0:F0} m is out of range (0-{1:F0} m)"), input.DesignAlt, MaxAlt);
                return r;
            }
            // TechLevel.Get validates the era, but PickBasis below still receives the raw input
            // string and derives the decade itself.
            var tech = TechLevel.Get(input.Tech);
            if (tech == null) { r.Failure = string.Format(Loc.T("不认识的技术年代「{0}」", "Unknown technology era 「{0}」"), input.Tech); return r; }

            string basis = PickBasis(input.Role, input.DesignMach, input.Tech);
            var d = Presets.Build(basis);
            if (d == null) { r.Failure = string.Format(Loc.T("找不到起手模板「{0}」", "No starting template for 「{0}」"), basis); return r; }
            r.Basis = basis;
            // When Presets.Get has no entry, the note falls back to the basis name and an empty
            // description.
            var info = Presets.Get(basis);
            r.Notes.Add(string.Format(Loc.T("起手模板：{0}（{1}）", "Starting template: {0} ({1})"), info != null ? info.Label : basis, info != null ? info.Note : ""));
            r.Notes.Add(Loc.T(
                "为什么不用空白设计：压比、效率、涡轮前温度这些经验参数是逐台标定过的，只有尺寸可以随便缩",
                "Why not start from a blank design: pressure ratio, efficiency and turbine inlet temperature are calibrated per engine; only the dimensions scale freely."));

            d.DesignMach = input.DesignMach;
            d.DesignAlt = input.DesignAlt;
            d.TechName = tech.Name;
            // An explicit choice wins; null takes the role default.
            bool ab = input.Afterburner.HasValue ? input.Afterburner.Value : DefaultAfterburner(input.Role);
            d.Afterburner.Enabled = ab;
            r.Notes.Add(string.Format(Loc.T("设计点：{0:F0} m / Ma{1:F2}，{2}", "Design point: {0:F0} m / Ma{1:F2}, {2}"),
                input.DesignAlt, input.DesignMach, ab ? Loc.T("开加力", "afterburner on") : Loc.T("干态", "dry")));
            r.Notes.Add(ab ? Loc.T("加力：按用途默认打开（战斗机不打开力等于白给）", "Afterburner: on by default for this role (a fighter without it is a waste of weight)")
                : Loc.T("加力：按用途默认关闭（运输/教练机装加力只是白白增重）", "Afterburner: off by default for this role (on a transport or trainer it is just dead weight)"));

            // 先对起手模板做自动修正（级数不够、风扇压比不足），之后的缩放重解不再动结构，只改几何。
            double abFrac = ab ? 1.0 : 0.0;
            var baseRes = SolveAt(d, abFrac);
            // Each RepairOnce changes one thing, either one extra stage or a +0.05 fan pressure
            // ratio, and the template is solved again. The loop stops on a solve, after ten
            // rounds, or when nothing more can be changed. A null solve also stops it because
            // RepairOnce returns false on null.
            for (int it = 0; it < 10 && (baseRes == null || !baseRes.Ok); it++)
            {
                if (!RepairOnce(baseRes, d, r)) break;
                baseRes = SolveAt(d, abFrac);
            }
            if (baseRes == null || !baseRes.Ok)
            {
                r.Failure = baseRes != null && baseRes.Errors.Count > 0
                    ? Loc.T("起手模板在这个设计点上算不出来：", "The template does not solve at this design point: ") + baseRes.Errors[0]
                    : Loc.T("起手模板在这个设计点上算不出来", "The template does not solve at this design point");
                return r;
            }

            // NetThrust is in N; everything after this compares in kN.
            double baseKN = baseRes.NetThrust / 1000.0;
            if (baseKN <= 0)
            {
                r.Failure = string.Format(Loc.T("起手模板在这个设计点上推力 {0:F1} kN（不是正数），没法和目标比", "The template gives {0:F1} kN at this design point (not positive), so there is nothing to compare with the target"), baseKN);
                return r;
            }

            // ---- 缩放因子估算 ----
            // 推力 ∝ 面积：先按 √(目标/当前) 估缩放因子，再用求解器做一维二分，结果夹在 ±1% 内。
            double s = 1.0;
            // Within 0.5% of target the factor stays 1. Example: base 45 kN and target 80 kN give
            // s = sqrt(1.778) ≈ 1.333, so the bracket becomes lo ≈ 0.733 and hi 2.4.
            if (Math.Abs(baseKN - input.ThrustKN) > input.ThrustKN * 0.005) s = Math.Sqrt(input.ThrustKN / baseKN);
            double lo = s * 0.55, hi = s * 1.8;
            EngineDesignData best = null; double bestErr = double.MaxValue;
            // A failed or non-positive solve is treated as too small and raises lo. The 22
            // halvings shrink a bracket of width 1.25·s to about 3e-7·s. best keeps the
            // lowest-error candidate even when the 1% band is never reached, and s records its
            // factor.
            for (int it = 0; it < 22; it++)
            {
                double mid = 0.5 * (lo + hi);
                // Scaled clones, so d stays the repaired, unscaled template in every iteration.
                var cand = Scaled(d, mid);
                var res = SolveAt(cand, abFrac);
                if (res == null || !res.Ok || res.NetThrust <= 0) { lo = mid; continue; }
                double kn = res.NetThrust / 1000.0;
                double err = Math.Abs(kn - input.ThrustKN);
                if (err < bestErr) { bestErr = err; best = cand; s = mid; }
                if (err <= input.ThrustKN * 0.01) break;
                if (kn < input.ThrustKN) lo = mid; else hi = mid;
            }
            if (best == null)
            {
                r.Failure = Loc.T("按推力缩放时求解器一直算不出可用状态：目标推力可能超出了这个年代能做到的范围",
                    "Scaling to the thrust target never reached a usable state: the target may exceed what this era can build.");
                return r;
            }
            d = best;

            // The chosen candidate is solved once more to read T4, OPR and SFC for the notes. A
            // thrown exception arrives here as null and becomes a failure.
            var solved = SolveAt(d, abFrac);
            if (solved == null || !solved.Ok)
            {
                r.Failure = Loc.T("缩放后的设计点算不出来：", "The scaled design point does not solve: ") + (solved != null && solved.Errors.Count > 0 ? solved.Errors[0] : Loc.T("未知", "unknown"));
                return r;
            }
            r.ThrustKN = solved.NetThrust / 1000.0;
            r.Design = d;

            // This is a signed percent error. For example, 80.6 kN solved against 80 kN gives
            // +0.75%.
            double relErr = (r.ThrustKN - input.ThrustKN) / input.ThrustKN * 100.0;
            r.Notes.Add(string.Format(Loc.T(
                "几何整体缩放 {0:F3} 倍（推力 ∝ 面积，先按 √ 估，再用求解器二分）",
                "Whole geometry scaled by {0:F3} (thrust goes with area: estimate with a square root first, then bisect on the solver)"), s));
            r.Notes.Add(string.Format(Loc.T("风扇直径 {0:F2} m｜高压压气机叶尖 {1:F2} m｜进气捕获 {2:F2} m",
                "Fan dia {0:F2} m | HPC tip {1:F2} m | intake capture {2:F2} m"),
                d.Fan.Diameter, d.Hpc.TipDiameter, d.Intake.CaptureDiameter));
            r.Notes.Add(string.Format(Loc.T("实算推力 {0:F1} kN（目标 {1:F1} kN，差 {2:+0.0;-0.0;0.0}%）",
                "Solved thrust {0:F1} kN (target {1:F1} kN, off by {2:+0.0;-0.0;0.0}%)"),
                r.ThrustKN, input.ThrustKN, relErr));
            r.Notes.Add(string.Format(Loc.T("涡前温度 {0:F0} K（上限 {1:F0} K）｜总压比 {2:F2}｜耗油率 {3:F4} kg/(N·h)",
                "Turbine inlet {0:F0} K (limit {1:F0} K) | overall pressure ratio {2:F2} | SFC {3:F4} kg/(N h)"),
                solved.T4, tech.T4Limit, solved.Opr, solved.Sfc));

            // ---- 冲突直接写进结果，不静默改参数凑过目 ----
            if (Math.Abs(relErr) > 5)
                r.Conflicts.Add(string.Format(Loc.T("实算推力与目标差 {0:F1}%：缩放已经到头，这个年代的部件口径撑不到这个推力",
                    "Thrust misses the target by {0:F1}%: the scaling ran out - parts of this era cannot be pushed further."), relErr));
            // The decade uses the same four-character parse as PickBasis. The recovery value is
            // computed from the scaled intake at the design Mach.
            if (input.DesignMach > 2.6 && DecadeOf(input.Tech) < 1970)
                r.Conflicts.Add(string.Format(Loc.T("{0} 的材料在 Ma{1:F1} 下扛不住进气总温：进气道恢复会掉到 {2:F2}，这不是 bug",
                    "Materials of the {0} cannot take the inlet total temperature at Ma{1:F1}: recovery drops to {2:F2}. This is not a bug."),
                    input.Tech, input.DesignMach, Intake.Recovery(d.Intake, tech, input.DesignMach, d.DesignMach)));
            if (ab && input.DesignMach < 0.85)
                r.Conflicts.Add(Loc.T("亚声速机装加力：结构与油耗都要付出代价，只在短时爬升时划算",
                    "An afterburner on a subsonic machine: structure and fuel burn both pay for it; only worth it for short climbs."));
            // This uses the same 98% threshold as the "on the limit" note in DesignVerdict.
            if (solved.T4 > tech.T4Limit * 0.98)
                r.Conflicts.Add(string.Format(Loc.T("涡前温度 {0:F0} K 已经贴住上限 {1:F0} K：寿命与可靠性的账还没算进来",
                    "Turbine inlet {0:F0} K sits on the {1:F0} K limit: life and reliability are not in the bill yet."),
                    solved.T4, tech.T4Limit));
            if (solved.Opr < 6 && input.ThrustKN > 60)
                r.Conflicts.Add(string.Format(Loc.T("总压比只有 {0:F2}：大推力配低压比，耗油率会很差", "Overall pressure ratio is only {0:F2}: big thrust on a low ratio burns a lot of fuel."), solved.Opr));
            if (!d.HasFan && input.ThrustKN > 90)
                r.Conflicts.Add(Loc.T("涡喷在这条路线上已经到顶：再加推力只能堆尺寸，耗油率会继续恶化",
                    "A turbojet has hit its ceiling on this path: more thrust now only means more size, and SFC keeps getting worse."));
            // The fan diameter is read after scaling, so this reflects the final geometry.
            if (d.Fan.Diameter > 3.0)
                r.Conflicts.Add(string.Format(Loc.T("风扇 Ø{0:F2} m 偏大：本模型在 Ma0.8 巡航上给的推力密度偏低（静推标定的几何直接飞马赫，涵道排气速度跟不上），",
                    "Fan dia {0:F2} m is on the large side: this model gives low thrust density at Ma0.8 cruise (geometry calibrated on static thrust flown straight at Mach leaves the bypass exhaust too slow),")
                    + Loc.T("真实同级发动机的风扇要小一截。这个尺寸能飞，但别拿它当图纸",
                    "real engines of the same class use a smaller fan. This size flies, but do not treat it as a drawing."), d.Fan.Diameter));
            // Conflicts never clear Ok; a design with conflicts is still returned as usable.
            r.Ok = true;
            return r;
        }

        private static OffDesignResult SolveAt(EngineDesignData d, double abFrac)
        {
            // The solve runs at the design point with throttle 1.0 and the given afterburner
            // fraction. Any exception is collapsed to null, so Build treats a throw the same as a
            // non-solve.
            try { return OffDesign.Solve(d, d.DesignAlt, d.DesignMach, 1.0, abFrac, null, 80, -1.0, 0.0, 1.0, 0, null, -1.0); }
            catch (Exception) { return null; }
        }

        /// <summary>按报错判级数不够：HPT/IPT/LPT/LPC/HPC 踩单级落压比上限就补一级。改了返回 true。</summary>
        private static bool NeedsMoreStages(OffDesignResult res, EngineDesignData d)
        {
            if (res == null || d == null) return false;
            for (int i = 0; i < res.Errors.Count; i++)
            {
                string e = res.Errors[i];
                // Only errors containing the current-language "limit" or "exceeds" text are
                // considered. Tags are tested in the order HPT, IPT, LPT, LPC, HPC. The first tag
                // still under its cap (3, 3, 6, 6, 14) gains one stage in place on d, and only one
                // stage is added per call.
                if (e == null || (!e.Contains(Loc.T("极限", "limit")) && !e.Contains(Loc.T("超过", "exceeds")))) continue;
                if (e.Contains("HPT") && d.Hpt.Stages < 3) { d.Hpt.Stages++; return true; }
                if (e.Contains("IPT") && d.Ipt != null && d.Ipt.Stages < 3) { d.Ipt.Stages++; return true; }
                if (e.Contains("LPT") && d.Lpt.Stages < 6) { d.Lpt.Stages++; return true; }
                if (e.Contains("LPC") && d.Lpc.Stages < 6) { d.Lpc.Stages++; return true; }
                if (e.Contains("HPC") && d.Hpc.Stages < 14) { d.Hpc.Stages++; return true; }
            }
            return false;
        }

        /// <summary>
        /// 按本次暴露的错误修一处：先补级数，再提风扇压比。改了返回 true。
        /// </summary>
        private static bool RepairOnce(OffDesignResult res, EngineDesignData d, WizardResult r)
        {
            if (res == null || d == null) return false;
            if (NeedsMoreStages(res, d))
            {
                r.Notes.Add(Loc.T("级数不够：换到新的设计点后原模板的落压比超了单级上限，加了一级（流道变长，代价记在长度与质量上）",
                    "Not enough stages: at the new design point the template's pressure ratio broke the per-stage limit, so one stage was added (a longer duct, paid for in length and mass)"));
                return true;
            }
            for (int i = 0; i < res.Errors.Count; i++)
            {
                string e = res.Errors[i];
                if (e == null) continue;
                // The fan ratio is raised by 0.05 and clamped to [1.12, 1.85]. For example, 1.60
                // becomes 1.65, 1.83 becomes 1.85, and 1.00 becomes 1.12. It only counts as a
                // repair if the value actually rose by more than 1e-6.
                if (e.Contains(Loc.T("排气速度比来流还慢", "the exhaust is slower than the incoming stream")) && d.HasFan && !(d.Fan.PressureRatio >= 1.85))
                {
                    double before = d.Fan.PressureRatio;
                    d.Fan.PressureRatio = Math.Min(1.85, Math.Max(1.12, before + 0.05));
                    if (d.Fan.PressureRatio > before + 1e-6)
                    {
                        r.Notes.Add(string.Format(Loc.T("风扇压比 {0:F2} → {1:F2}：Ma{2:F2} 巡航要让涵道排气快过来流，静态标定值在这个马赫上只会拖后腿",
                            "Fan pressure ratio {0:F2} -> {1:F2}: at Ma{2:F2} cruise the bypass exhaust has to beat the incoming flow; the static calibration only drags here."),
                            before, d.Fan.PressureRatio, d.DesignMach));
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>核心流道以几何缩放系数 s 做克隆。比例律 ∝ s，见下面 ApplyScale 的逐条注释。</summary>
        public static EngineDesignData Scaled(EngineDesignData src, double s)
        {
            // The clone keeps the caller's design unchanged, so Build can try many factors from
            // the same template.
            var d = src.Clone();
            ApplyScale(d, s);
            return d;
        }

        private static void ApplyScale(EngineDesignData d, double s)
        {
            // ---- 尺寸直径 ----  （推力 ∝ 直径²，这是把几何调到目标推力上的主钮）
            d.Fan.Diameter       *= s;
            // Every tip diameter takes the same factor as the fan, and area grows as s². For
            // example, s = 1.1 gives about 21% more area.
            d.Lpc.TipDiameter    *= s;
            d.Hpc.TipDiameter    *= s;
            d.Hpt.TipDiameter    *= s;
            d.Lpt.TipDiameter    *= s;
            // IPT exists only on some designs, hence the null check. Capture diameter is scaled
            // only when positive.
            if (d.Ipt != null) d.Ipt.TipDiameter *= s;
            // 进气捕获直径
            if (d.Intake.CaptureDiameter > 0) d.Intake.CaptureDiameter *= s;
            // 长度不缩放，保持 LengthAuto 走自动模式。
            d.LengthAuto = true;
        }
    }

    /// <summary>
    /// 细节层级的**规格**：这个类只回答"哪一级该摆多少个部件"，
    /// 不碰 GameObject 与材质。规格是纯函数，编辑器测试能测。
    ///
    /// 三级的取舍原则只有一条：对远景的剪影没有贡献的部件一律不出现。
    /// 叶片按**单面**报数量。
    /// </summary>
    public static class DetailSpec
    {
        // 随语言的名字：首次读到时建，语言切换之后的读取按新语言重建。
        private static string[] _names; private static Lang _namesLang;
        public static string[] Names
        {
            // The array is rebuilt whenever Loc.Current differs from the language it was built in,
            // so a cached reference taken before a switch keeps the old names.
            get { if (_names == null || _namesLang != Loc.Current) { _names = new[] { Loc.T("低", "Low"), Loc.T("中", "Medium"), Loc.T("高", "High") }; _namesLang = Loc.Current; } return _names; }
        }
        /// <summary>
        /// An out-of-range enum value falls back to the Medium name.
        /// </summary>
        public static string Name(DetailLevel lv) { int i = (int)lv; var n = Names; return i >= 0 && i < n.Length ? n[i] : n[1]; }
        /// <summary>
        /// Clamps any integer: 0 and below give Low, 2 and above give High, and only 1 gives
        /// Medium.
        /// </summary>
        public static DetailLevel Parse(int i) { return i <= 0 ? DetailLevel.Low : (i >= 2 ? DetailLevel.High : DetailLevel.Medium); }

        /// <summary>风扇与各压气机级的转子叶片**数量**（单面）。</summary>
        public static int RotorBlades(DetailLevel lv) { return lv == DetailLevel.Low ? 0 : (lv == DetailLevel.Medium ? 14 : 22); }
        /// <summary>风扇后静子整流叶片数量（单面，同 RotorBlades）。只有高档出静子。</summary>
        public static int StatorVanes(DetailLevel lv) { return lv == DetailLevel.High ? 18 : 0; }
        /// <summary>各涡轮级的转子叶片**数量**（单面）。</summary>
        public static int TurbineBlades(DetailLevel lv) { return lv == DetailLevel.Low ? 0 : (lv == DetailLevel.Medium ? 16 : 24); }
        /// <summary>风扇机匣与喷口法兰（高档才出）。</summary>
        public static bool Flanges(DetailLevel lv) { return lv == DetailLevel.High; }
        /// <summary>附件机匣（中档起出）。</summary>
        public static bool Accessories(DetailLevel lv) { return lv != DetailLevel.Low; }
        /// <summary>燃烧室两侧的点火器小凸起。</summary>
        public static bool Igniters(DetailLevel lv) { return lv != DetailLevel.Low; }

        public static string Describe(DetailLevel lv)
        {
            switch (lv)
            {
                case DetailLevel.Low:    return Loc.T("低：只有外形与主要部件，最省三角", "Low: shell and main parts only, fewest triangles");
                case DetailLevel.Medium: return Loc.T("中：加压气机/涡轮叶片排、附件机匣、点火器", "Medium: adds compressor and turbine blade rows, accessory gearbox, igniters");
                // The default branch covers High and any other enum value.
                default:                 return Loc.T("高：再加静子叶排与机匣法兰，叶片数也加密", "High: adds stator rows and casing flanges, and denser blade counts");
            }
        }
    }
}
