/*
 * Checks solver results for consistency with themselves, without solving anything. Each of the
 * three audit methods takes a design-point, intake or off-design result and returns a new list of
 * Issue records. Every failed check appends one Issue through Add, tagged with a section label and
 * a flag that marks a definite error apart from a suspicion. Inputs are only read, never clamped
 * or changed. Finite runs ahead of the range checks, because a NaN fails every comparison and
 * would slip past them. ErrorCount, Lines and Summarize then turn any such list into a count,
 * debug-panel rows or a one-line status.
 */
using System;
using System.Collections.Generic;

namespace GaldeRo.Core.Diagnostics
{
    /// <summary>
    /// 解算结果的自洽性自检。它不解物理，只问一个问题：
    /// 「求解器算出来的这些数，能不能同时成立」。
    ///
    ///   Ok=true 但带着一条错误      → 调用方不知道该不该信这一颗
    ///   推力为正、空气流量为 0       → 喷气凭空冒出来
    ///   喉道面积 = 0 仍是 Valid      → 这颗解本身就对不上
    ///   Tpr 藏着 NaN                → 它不进任何 "> 0" 判断，比较一律假，
    ///                                 于是静默失败
    ///
    /// 这里不把任何数钳进合法范围。钳住就看不见了 —— 唯一可取的态度是老实地指出
    /// 「这个结果和它自己说的情况对不上」。
    /// 区段：设计点 / 进气道 / 非设计点。
    /// </summary>
    public static class StateAudit
    {
        /// <summary>
        /// These labels fill Issue.Where, so each entry records which audit produced it.
        /// </summary>
        private const string WhereDesign = "设计点";
        private const string WhereIntake = "进气道";
        private const string WhereOff    = "非设计点";

        /// <summary>一.设计点 CycleResult 的自洽性。d == null 时只查结果内部能说的话。</summary>
        public static List<Issue> AuditDesign(CycleResult r, EngineDesignData d)
        {
            // The list is new on every call and belongs to the caller; an empty list means no
            // contradiction was found.
            var o = new List<Issue>();

            // A null result returns at once with a single error, because every later check reads
            // fields of r.
            if (r == null)
            {
                Add(o, WhereDesign, "结果为空：求解器没返回，下游拿到 null", true);
                return o;
            }

            // Reading Errors[0] is safe here: the && chain has already confirmed Count > 0.
            if (r.Ok && r.Errors != null && r.Errors.Count > 0)
                Add(o, WhereDesign,
                    $"Ok=true 但带着 {r.Errors.Count} 条错误：{r.Errors[0]}", true);

            if (!r.Ok && (r.Errors == null || r.Errors.Count == 0))
                Add(o, WhereDesign, "Ok=false 却一条错误都没写：下游不知道该修哪里", true);

            // —— 必须是数 ——
            Finite(o, WhereDesign, "空气流量 MdotAir",   r.MdotAir, isError: true);
            Finite(o, WhereDesign, "内涵流量 MdotCore",  r.MdotCore, isError: true);
            Finite(o, WhereDesign, "推力 Thrust",        r.Thrust, isError: true);
            Finite(o, WhereDesign, "内涵推力 ThrustCore", r.ThrustCore, isError: true);
            Finite(o, WhereDesign, "外涵推力 ThrustBypass", r.ThrustBypass, isError: true);
            Finite(o, WhereDesign, "总压比 Opr",         r.Opr, isError: true);
            Finite(o, WhereDesign, "涵道比 Bpr",         r.Bpr, isError: true);
            Finite(o, WhereDesign, "涡轮前温度 T4",      r.T4, isError: true);
            Finite(o, WhereDesign, "燃油流量 FuelFlow",  r.FuelFlow, isError: true);
            Finite(o, WhereDesign, "耗油率 Sfc",         r.Sfc, isError: true);

            // 推力和流量必须一起在或一起不在
            if (r.Thrust > 0 && r.MdotAir <= 0)
                Add(o, WhereDesign,
                    $"推力 {r.Thrust:F1} N 但空气流量 {r.MdotAir:F3} kg/s：没有气就没有推力",
                    true);

            // A NaN in FuelFlow or MdotCore makes this comparison false; Finite above has already
            // reported that case.
            if (r.FuelFlow > 0 && r.MdotCore <= 0)
                Add(o, WhereDesign,
                    $"在烧油（{r.FuelFlow:F4} kg/s）但内涵一点气都没有", true);

            if (d != null)
            {
                // Anything above 1e-6 counts as a real bypass ratio, so rounding noise on a
                // turbojet passes. Bpr 0.2 without a fan is an error.
                if (!d.HasFan && r.Bpr > 1e-6)
                    Add(o, WhereDesign,
                        $"涡喷却报了涵道比 {r.Bpr:F3}：外涵喷管会拿不存在的流量算推力",
                        true);

                if (d.HasFan && r.Bpr <= 0)
                    Add(o, WhereDesign,
                        "有风扇却涵道比为 0：外涵全是死气，推力会凭空少一截", true);
            }

            // Only judged for results marked Ok that burn fuel. T4 equal to T3 also fails, because
            // burning fuel must raise the temperature.
            if (r.Ok && r.FuelFlow > 0 && r.T4 <= r.T3)
                Add(o, WhereDesign,
                    $"烧了油但 T4 {r.T4:F1} K 不高于 T3 {r.T3:F1} K", true);

            // 出口超音却没有扩张段：这是疑点而不是错误。
            if (r.NozzleMachE > 1.02 && r.NozzleAreaRatio <= 1.001)
                Add(o, WhereDesign,
                    $"收缩喷管出口马赫 {r.NozzleMachE:F3} > 1，但没有扩张段", false);

            // 各轴转速
            if (r.Rpm != null)
                foreach (var kv in r.Rpm)
                    if (!GasState.IsFinite(kv.Value))
                        Add(o, WhereDesign, $"轴 {kv.Key} 的转速不是数", true);

            return o;
        }

        /// <summary>二.进气道解的自洽性。</summary>
        public static List<Issue> AuditIntake(IntakeSolution s)
        {
            var o = new List<Issue>();

            // A null solution gets one error and an immediate return, since the checks below read
            // its fields.
            if (s == null)
            {
                Add(o, WhereIntake, "结果为空：没有进气道解，发动机等于在真空里吸气",
                    true);
                return o;
            }

            // An invalid solution returns an empty list. The checks below apply only to a solution
            // that claims to be Valid, so Valid=false is not itself a contradiction.
            if (!s.Valid)
                return o;

            Finite(o, WhereIntake, "总压恢复 Tpr",        s.Tpr, isError: true);
            Finite(o, WhereIntake, "迎面马赫 FaceMach",   s.FaceMach, isError: true);
            Finite(o, WhereIntake, "喉道面积 ThroatArea", s.ThroatArea, isError: true);
            Finite(o, WhereIntake, "捕获面积 CaptureArea", s.CaptureArea, isError: true);
            Finite(o, WhereIntake, "发动机面面积 FaceArea", s.FaceArea, isError: true);
            Finite(o, WhereIntake, "捕获流量 CapturedMassFlow", s.CapturedMassFlow, isError: true);
            Finite(o, WhereIntake, "可用流量 AvailableMassFlow", s.AvailableMassFlow, isError: true);

            // —— 面积必须是正数 ——
            if (s.ThroatArea <= 0)
                Add(o, WhereIntake,
                    $"喉道面积 {s.ThroatArea:F4} m²（不是正数），这颗解不该是 Valid", true);

            if (s.CaptureArea <= 0)
                Add(o, WhereIntake,
                    $"捕获面积 {s.CaptureArea:F4} m²（不是正数）", true);

            // —— 恢复系数不可能 > 1，也不可能 ≤ 0 ——
            if (s.Tpr > 1.0001)
                Add(o, WhereIntake,
                    $"总压恢复 {s.Tpr:F4} > 1：进气道不会自己升压", true);

            // Together with the check above, the accepted band is (0, 1.0001]; the 0.0001 allows
            // rounding just above one.
            if (s.Tpr <= 0)
                Add(o, WhereIntake,
                    $"总压恢复 {s.Tpr:F4} ≤ 0：把进气口堵死了", true);

            if (s.Started && s.Unstarted)
                Add(o, WhereIntake, "同一档工况同时标了起动和未起动", true);

            // 捕获流量不可能大于需求 —— 大于就是凭空多吸气
            if (s.CapturedMassFlow > s.RequiredMassFlow + Math.Max(0.01 * s.RequiredMassFlow, 0.01))
                Add(o, WhereIntake,
                    $"捕获 {s.CapturedMassFlow:F2} kg/s 大于需求 {s.RequiredMassFlow:F2} kg/s：唇口凭空多吸气",
                    true);

            // 溢流与标记
            if (s.Spilling != (s.SpillageMassFlow > 1e-6))
                Add(o, WhereIntake,
                    $"溢流 {s.SpillageMassFlow:F3} kg/s 与「正在溢流」标记 {s.Spilling} 不一致", true);

            // Spill drag should equal spilled flow times flight speed, within 1% or 1 N, whichever
            // is larger. For 2 kg/s at 300 m/s the expected value is 600 N and 594–606 N passes.
            // Below 1 m/s, or with no spill, the check is skipped.
            if (s.FlightVelocity > 1 && s.SpillageMassFlow > 1e-6)
            {
                double expected = s.SpillageMassFlow * s.FlightVelocity;
                if (Math.Abs(expected - s.InletDrag) > Math.Max(0.01 * Math.Abs(expected), 1.0))
                    Add(o, WhereIntake,
                        $"溢流阻力 {s.InletDrag:F0} N ≠ 溢流 {s.SpillageMassFlow:F2} kg/s × 速度 {s.FlightVelocity:F1} m/s",
                        true);
            }

            // The 1e-9 threshold treats a vanishing available flow as zero.
            if (s.CapturedMassFlow > 1e-6 && s.AvailableMassFlow <= 1e-9)
                Add(o, WhereIntake,
                    $"捕获了 {s.CapturedMassFlow:F2} kg/s，可用流量却是 0：气进去了出不来", true);

            if (s.AvailableMassFlow < -1e-9)
                Add(o, WhereIntake, $"可用流量为负（{s.AvailableMassFlow:F3}）", true);

            if (s.BleedMassFlow < -1e-9)
                Add(o, WhereIntake, $"抽气流量为负（{s.BleedMassFlow:F4}）", true);

            // 发动机面马赫应 ≤ 1
            if (s.FaceMach > 1.000001)
                Add(o, WhereIntake,
                    $"发动机面马赫 {s.FaceMach:F2} > 1：压气机前面还有激波", false);

            // A face Mach above 1 is only a suspicion, but zero or negative is an error.
            if (s.FaceMach <= 0)
                Add(o, WhereIntake,
                    "发动机面马赫 ≤ 0：空气没在动", true);

            // 壅塞标记与余量自相矛盾
            if (s.ThroatChoked && s.ThroatMargin > 1e-3)
                Add(o, WhereIntake,
                    $"标了喉道壅塞，但喉道余量还有 {s.ThroatMargin:F3}", true);

            // A margin within ±1e-3 passes with either flag state, so a throat right at the edge
            // of choking is not flagged.
            if (!s.ThroatChoked && s.ThroatMargin < -1e-3)
                Add(o, WhereIntake,
                    $"喉道余量已经 {s.ThroatMargin:F3}（负数）却没标壅塞", true);

            // Distortion outside 0–0.4 is a suspicion, not an error.
            if (s.DistortionIndex < -1e-9 || s.DistortionIndex > 0.4)
                Add(o, WhereIntake,
                    $"进气畸变 {s.DistortionIndex:F3} 超出 0~0.4 的经验范围", false);

            if (s.InletDrag < -1e-6)
                Add(o, WhereIntake, $"溢流阻力为负（{s.InletDrag:F1} N）", true);

            return o;
        }

        /// <summary>三.非设计点结果的自洽性。</summary>
        public static List<Issue> AuditOffDesign(OffDesignResult r, EngineDesignData d)
        {
            var o = new List<Issue>();

            // A null off-design result gets one error and an immediate return.
            if (r == null)
            {
                Add(o, WhereOff, "结果为空", true);
                return o;
            }

            if (r.Ok && r.Errors != null && r.Errors.Count > 0)
                Add(o, WhereOff,
                    $"Ok=true 但带着 {r.Errors.Count} 条错误：{r.Errors[0]}", true);

            Finite(o, WhereOff, "净推力 NetThrust", r.NetThrust, isError: true);
            Finite(o, WhereOff, "空气流量 MdotAir", r.MdotAir, isError: true);
            Finite(o, WhereOff, "总压比 Opr",       r.Opr, isError: true);
            Finite(o, WhereOff, "涡轮前温度 T4",    r.T4, isError: true);

            // Thrust, not NetThrust, is compared with airflow here.
            if (r.MdotAir <= 0 && r.Thrust > 0)
                Add(o, WhereOff,
                    $"推力 {r.Thrust:F1} N 但空气流量 {r.MdotAir:F3} kg/s", true);

            // 油门为 0 却仍在烧油
            if (r.Throttle <= 1e-6 && r.FuelFlow > 1e-3 && !r.Windmill && !r.SelfSustaining)
                Add(o, WhereOff,
                    $"油门 0 却仍在烧 {r.FuelFlow:F4} kg/s", false);

            // Unlike the design-point audit, only the turbojet direction is checked; a fan engine
            // with zero Bpr passes here.
            if (d != null && !d.HasFan && r.Bpr > 1e-6)
                Add(o, WhereOff,
                    $"涡喷却报了涵道比 {r.Bpr:F3}", true);

            // A non-finite speed skips the range tests through continue. Otherwise, below -1% or
            // above 130% is an error, and above 105% up to 130% is a suspicion. So 110% gives a
            // suspicion, 131% an error, and exactly 105% nothing.
            if (r.SpeedPct != null)
                foreach (var kv in r.SpeedPct)
                {
                    if (!GasState.IsFinite(kv.Value))
                    {
                        Add(o, WhereOff, $"轴 {kv.Key} 的转速百分比不是数", true);
                        continue;
                    }

                    if (kv.Value < -1.0 || kv.Value > 130.0)
                        Add(o, WhereOff,
                            $"轴 {kv.Key} 的转速 {kv.Value:F1}% 离谱（积分发散或没夹住）", true);
                    else if (kv.Value > 105.0)
                        Add(o, WhereOff,
                            $"轴 {kv.Key} 物理转速 {kv.Value:F1}% 超过 105%：本模型限的是换算转速，真机会限油", false);
                }

            // Non-convergence under Ok is only a suspicion; the iteration count is included to
            // help diagnosis.
            if (r.Ok && !r.Converged)
                Add(o, WhereOff,
                    $"Ok=true 但没收敛（迭代 {r.Iterations} 次）", false);

            if (!GasState.IsFinite(r.NozzleAeMismatch))
                Add(o, WhereOff, "喷管出口面积偏差不是数", true);

            // ── 有流量就必须有出口面积 ─────────────────────────────────────
            if (r.MdotAir > 0 && r.NozzleExitArea <= 0)
                Add(o, WhereOff,
                    $"有 {r.MdotAir:F1} kg/s 在流，喷管出口面积却是 {r.NozzleExitArea:F5} m²", true);

            // 喷流已分离，出口面积却比喉道还大
            if (r.NozzleSeparated && r.A8Used > 0 && r.NozzleExitArea > r.A8Used * 1.02)
                Add(o, WhereOff,
                    $"喷流已分离，出口面积 {r.NozzleExitArea:F5} m² 却比喉道 {r.A8Used:F5} m² 还大", true);

            // ── 收扩喷管壅塞且未分离，面积比却没体现在出口面积上 ──────────────
            if (d != null && d.Nozzle == NozzleKind.ConvergingDiverging
                && r.ChokedNozzle && !r.NozzleSeparated
                && r.NozzleAreaRatio > 1.01 && r.A8Used > 0
                && r.NozzleExitArea < r.A8Used * 1.005)
                Add(o, WhereOff,
                    $"收扩喷管壅塞且未分离，出口/喉道 = {r.NozzleExitArea / r.A8Used:F3}，面积比 {r.NozzleAreaRatio:F3} 没起作用", true);

            return o;
        }

        /// <summary>有几条是算错（不是疑点）。</summary>
        public static int ErrorCount(List<Issue> issues)
        {
            // Null counts as zero, the same as an empty list. Only entries with IsError set are
            // counted.
            int n = 0;
            if (issues == null) return 0;
            for (int i = 0; i < issues.Count; i++)
                if (issues[i].IsError) n++;
            return n;
        }

        /// <summary>调试面板的每行文本。</summary>
        public static List<string> Lines(List<Issue> issues)
        {
            // Each row is a bracketed marker (错 for an error, 疑 for a suspicion) followed by What.
            // Where is not printed.
            var o = new List<string>();
            if (issues == null) return o;
            for (int i = 0; i < issues.Count; i++)
                o.Add($"[{(issues[i].IsError ? "错" : "疑")}] {issues[i].What}");
            return o;
        }

        /// <summary>一行概括，给界面状态栏用。</summary>
        public static string Summarize(List<Issue> issues)
        {
            // Null and empty both give the consistent message. Otherwise the total comes first and
            // the error count second: 3 issues with 2 errors shows 3 then 2.
            if (issues == null || issues.Count == 0) return "数据自洽";
            return $"{issues.Count} 条自相矛盾（其中 {ErrorCount(issues)} 条算错）";
        }

        /// <summary>
        /// Issue is a value type, so list entries are copies. Add fills every field before
        /// appending.
        /// </summary>
        public struct Issue
        {
            /// <summary>设计点 / 进气道 / 非设计点。</summary>
            public string Where;
            public string What;
            public bool IsError;
        }

        /// <summary>
        /// NaN and infinity are reported with different messages. Any finite value passes, zero and
        /// negatives included; those are left to the range checks.
        /// </summary>
        private static void Finite(List<Issue> o, string where, string label,
            double v, bool isError)
        {
            if (double.IsNaN(v))
                Add(o, where, label + " 是 NaN：所有 \"> 0\" 判断都会静默失败", isError);
            else if (double.IsInfinity(v))
                Add(o, where, label + " 是无穷大", isError);
        }

        private static void Add(List<Issue> o, string where, string what, bool isError)
        {
            var it = new Issue();
            it.Where = where;
            it.What = what;
            it.IsError = isError;
            o.Add(it);
        }
    }
}
