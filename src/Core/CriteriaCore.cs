/*
 * Checks compressor form, corrected speed, turbine loading, choke margin, stage load spread and
 * per-stage surge margin. CheckCompressorKind works from the design alone and re-solves the design
 * point to find the heaviest stage. The other checks read keys that ViewOf wrote, so each returns
 * nothing, or a single not-judged OK, when its keys are absent. Several keys use -1 to mean there
 * is no usable compressor map, and the helpers ChokeOne and StageOne return whether they added a
 * finding.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaldeRo.Core
{
    /// <summary>
    /// 出厂前验收器。管的是相容性：单机会转起来、推力算得出有什么用，
    /// 零件装不装得进去、转起来会不会裂才是验收器的事。
    /// 只读快照，不改任何东西。
    /// </summary>
    public static partial class Criteria
    {
        /// <summary>
        /// Runs CheckOne for the LPC and then the HPC, passing the design so each call can re-solve
        /// the design point.
        /// </summary>
        public static List<Finding> CheckCompressorKind(EngineDesignData d)
        {
            var o = new List<Finding>();
            if (d == null) return o;
            CheckOne(o, d.Lpc, "LPC", d);
            CheckOne(o, d.Hpc, "HPC", d);
            return o;
        }

        /// <summary>
        /// 单台压气机的形式判据：级数是否超过这种形式的实用上限，
        /// 以及设计点上最重的一级压比是否超过这种形式的合理上限。
        /// </summary>
        static void CheckOne(List<Finding> o, CompressorSpec c, string name, EngineDesignData d)
        {
            // Absent compressors, or those with no stages, are skipped; finding keys take the form
            // comp.lpc or comp.hpc.
            if (c == null || c.Stages <= 0) return;
            string key = "comp." + name.ToLowerInvariant();
            int maxStages = CompressorPhysics.PracticalStageLimit(c.Kind);
            // Too many stages warns. A centrifugal compressor within its limit gets an OK note
            // instead, while an axial one within its limit adds nothing here.
            if (c.Stages > maxStages)
                o.Add(new Finding(key + ".stages", "WARN",
                    string.Format(Loc.T("{0} 设成 {1} 级{2}压气机：真机这种形式很少超过 {3} 级，", "{0} set to a {1}-stage {2} compressor: real engines of this form rarely pass {3} stages,") +
                    Loc.T("超过之后每级的通流面积小到装不下，读数只能当趋势看", "past that each stage gets too small to pass the flow, so read it as a trend only"),
                        name, c.Stages, c.Kind == CompressorKind.Centrifugal ? Loc.T("离心", "centrifugal") : Loc.T("轴流", "axial"), maxStages),
                    0, 0, "", ""));
            else if (c.Kind == CompressorKind.Centrifugal)
                o.Add(new Finding(key + ".kind", "OK",
                    string.Format(Loc.T("{0} 为离心压气机（{1} 级，载荷系数按轴流的 {2:F2} 倍算）", "{0} is a centrifugal compressor ({1} stages, load coefficient counted as {2:F2} times axial)"), name, c.Stages, 1.9),
                    0, 0, "", ""));

            if (d != null)
            {
                // The design point is solved again for every compressor checked. Stage rows are
                // matched by a Part equal to LPC or HPC.
                var dp = Cycle.SolveDesignPoint(d, null);
                if (dp != null && dp.Stages != null)
                {
                    // worstPi starts at 0, so when no rows match it stays 0 and never passes the
                    // limit.
                    double worstPi = 0;
                    int worstIdx = 0;
                    foreach (StageRow s in dp.Stages)
                    {
                        if (s.Part == name && s.Pi > worstPi)
                        {
                            worstPi = s.Pi;
                            worstIdx = s.Index;
                        }
                    }
                    double maxPi = CompressorPhysics.MaxStagePi(c.Kind);
                    if (worstPi > maxPi)
                        o.Add(new Finding(key + ".stagepi", "WARN",
                            string.Format(Loc.T("{0} 第 {1} 级压比 {2:F2} 超过{3}压气机的合理上限 {4:F2}：叶轮转速太高了", "{0} stage {1} pressure ratio {2:F2} is past the sane limit {4:F2} for a {3} compressor: the impeller is spinning too fast"),
                                name, worstIdx, worstPi, c.Kind == CompressorKind.Centrifugal ? Loc.T("离心", "centrifugal") : Loc.T("轴流", "axial"), maxPi),
                            0, 0, "", ""));
                }
            }
        }

        /// <summary>
        /// 换算转速判据。压气机特性线画的是换算转速：转速不动、大气往下掉，
        /// 压气机照样会被推到特性线外面。判据吃实际折合温度 θ = T/288.15。
        /// 第一根转子（风扇轴）用进口温度 T1，其余转子用 T2；T2 没有时退回 T1。
        /// </summary>
        /// <param name="tech">时代上限：超转线 = tech.OverspeedLimit</param>
        public static List<Finding> CheckCorrectedSpeed(ResultView v, TechLevel tech)
        {
            var o = new List<Finding>();
            // A missing or non-positive T2 falls back to T1, and a missing T1 ends the check.
            double t1 = v.Get("T1"), t2 = v.Get("T2");
            if (t1 <= 0) return o;
            if (t2 <= 0) t2 = t1;
            // theta is inlet temperature over the 288.15 K standard; the first rotor uses T1 and
            // every later rotor uses T2.
            double thetaC = t1 / 288.15;
            double thetaT = t2 / 288.15;
            // 过流条件不明的结果不评判
            if (thetaC <= 0.05) return o;

            double lim = tech.OverspeedLimit * 100.0;

            // 先装满再统一编号：N1 恒指风扇轴，其余按轴号排序。
            var rotors = new List<KeyValuePair<string, double>>();
            // Evaluate sets FanShaft from the design, and it is 0 when there is no fan.
            int fanShaft = v.FanShaft;
            if (v.Npct.Count > 0)
            {
                // 第 1 台转子必须是风扇轴（合法可以为 0）；2 号及以后按轴号排序。
                var pick = new List<int>();
                // Example: Npct keys 0, 1 and 2 with fan shaft 1 give N1 = shaft 1, N2 = shaft 0
                // and N3 = shaft 2. If the fan shaft is not a key, numbering starts at the lowest
                // shaft.
                if (v.Npct.ContainsKey(fanShaft)) pick.Add(fanShaft);
                foreach (int k in v.Npct.Keys.Where(k => k != fanShaft).OrderBy(k => k))
                    pick.Add(k);
                for (int i = 0; i < pick.Count; i++)
                    rotors.Add(new KeyValuePair<string, double>("N" + (i + 1), v.Npct[pick[i]]));
            }
            else
            {
                // Without a per-shaft map, the view's n1_pct and n2_pct supply exactly two rotors.
                rotors.Add(new KeyValuePair<string, double>("N1", v.Get("n1_pct")));
                rotors.Add(new KeyValuePair<string, double>("N2", v.Get("n2_pct")));
            }

            for (int i = 0; i < rotors.Count; i++)
            {
                double pct = rotors[i].Value;
                // A rotor at zero or negative speed is skipped.
                if (pct <= 0) continue;
                double theta = (i == 0) ? thetaC : thetaT;
                // Corrected speed is physical speed over sqrt(theta). Example: T1 of 250 K gives
                // theta 0.868, so 100% physical reads 107.4% corrected. With a 105% limit that
                // warns, and it would fail only above 110.25%.
                double corr = pct / Math.Sqrt(theta);
                string sev = corr > lim * 1.05 ? "FAIL" : corr > lim ? "WARN" : "OK";
                string note = string.Format(
                    Loc.T("{0} {1:F0}% 物理转速 → 换算 {2:F0}%（θ={3:F3}，上限 {4:F0}%）", "{0} {1:F0}% physical speed becomes {2:F0}% corrected (theta={3:F3}, limit {4:F0}%)"),
                    rotors[i].Key, pct, corr, theta, lim);
                if (sev != "OK") note += Loc.T("：超出压气机特性线，流量与压比都可能是高估", ": off the compressor map, both flow and pressure ratio may be overestimated");
                o.Add(new Finding($"{rotors[i].Key}.ncor", sev, note, corr, lim, "%", rotors[i].Key));
            }

            return o;
        }

        // --- 转子功率 ---

        /// <summary>
        /// 每根涡轮的负荷：需要的功与它能提供的功之比，超过 1.01 报 WARN；
        /// 另报带不动自己那级压气机的轴。
        /// </summary>
        public static List<Finding> CheckSpoolBalance(EngineDesignData design, ResultView v)
        {
            var o = new List<Finding>();
            if (design == null) return o;
            // Only the off-design view writes w_hpt, so this check runs for off-design results
            // while CheckShafts covers the design point.
            if (!v.Num.ContainsKey("w_hpt")) return o;

            string[] nm = { "HPT", "IPT", "LPT" };
            string[] kw = { "w_hpt", "w_ipt", "w_lpt" };
            string[] ck = { "cap_hpt", "cap_ipt", "cap_lpt" };
            int[] ax = { design.Hpt.Shaft, design.Ipt.Shaft, design.Lpt.Shaft };
            int[] st = { design.Hpt.Stages, design.Ipt.Stages, design.Lpt.Stages };
            for (int i = 0; i < 3; i++)
            {
                if (st[i] <= 0) continue;
                double need = v.Get(kw[i]), cap = v.Get(ck[i]);
                // Turbines with no stages, or with need or capacity at or below 1 W, are left out.
                if (cap <= 1 || need <= 1) continue;
                // Load is need over capacity: 10.2 MW needed against 10 MW available is 1.02,
                // which passes the 1.01 line and warns.
                double load = need / cap;
                o.Add(new Finding("shaft." + nm[i].ToLowerInvariant(), load > 1.01 ? "WARN" : "OK",
                    string.Format(Loc.T("{0}（轴 {1}）需 {2:F2} MW / 可提供 {3:F2} MW（负荷 {4:P0}）", "{0} (shaft {1}) needs {2:F2} MW, supply is {3:F2} MW (load {4:P0})"), nm[i], ax[i], need / 1e6, cap / 1e6, load),
                    load, 1.0, "", nm[i]));
            }

            // 带不动自己那级压气机的轴
            int lim = (int)Math.Round(v.Get("spool_limit"));
            // spool_limit holds a shaft number rounded to an int, and 0 means no shaft is limited.
            if (lim > 0)
                o.Add(new Finding("shaft.limited", "WARN",
                    string.Format(Loc.T("轴 {0} 带不动自己那级的压气机：真实发动机会掉转，", "Shaft {0} cannot drive its own compressor: a real engine would spool down,") +
                    Loc.T("本模型按共用转速比例算，这一点的读数偏乐观", "this model holds one speed ratio for everything, so this reading is optimistic"), lim),
                    lim, 0, "", "shaft"));

            return o;
        }

        // --- 堵塞侧裕度 ---

        /// <summary>
        /// 堵塞侧判据：压气机越过或贴近堵塞线时，再加油门就是流量涨、压比几乎不涨。
        /// 没有可判的压气机图时给一条不评价的 OK。
        /// </summary>
        public static List<Finding> CheckChoke(ResultView v)
        {
            var o = new List<Finding>();
            bool any = false;           // 没有可判的压气机图就只报一条不评价
            // The HPC is reported before the LPC, and any becomes true once either adds a finding.
            any |= ChokeOne(o, v, "hpc", Loc.T("高压压气机", "high-pressure compressor"));
            any |= ChokeOne(o, v, "lpc", Loc.T("低压压气机", "low-pressure compressor"));
            if (!any)
                o.Add(new Finding("comp.choke", "OK", Loc.T("堵塞侧：这台机器没有可判的压气机图，这条不评价", "Choke side: this engine has no usable compressor map, so this is not judged"), 0, 0, "", ""));
            return o;
        }

        /// <summary>
        /// Adds one choke finding for the compressor whose view keys start with pre and returns
        /// true. It returns false when the key is missing or holds -1.
        /// </summary>
        static bool ChokeOne(List<Finding> o, ResultView v, string pre, string name)
        {
            if (!v.Num.ContainsKey(pre + "_choke")) return false;
            double c = v.Get(pre + "_choke");
            if (Math.Abs(c + 1.0) < 1e-9) return false;   // -1 表示没有可判的特性图
            // A choked flag takes precedence over the margin. The margin is then negative and the
            // message prints its negation, so -4 reads as 4% past the line. A margin under 3%
            // warns even when the flag is not set.
            if (v.Get(pre + "_choked") > 0.5)
                o.Add(new Finding($"comp.choke.{pre}", "WARN",
                    string.Format(
                        Loc.T("{0}已经越过堵塞线（换算流量比这条转速线能过的多 {1:F0}%）：再加油门只有流量没有压比", "{0} is past the choke line (corrected flow {1:F0}% above what this speed line can pass): more throttle buys flow, not pressure ratio"),
                        name, -c),
                    c, 0, "%", name));
            else if (c < 3.0)
                o.Add(new Finding($"comp.choke.{pre}", "WARN",
                    string.Format(
                        Loc.T("{0}贴着堵塞线（只剩 {1:F1}% 横向余量）：油门再往上推只会把流量推出去", "{0} is hugging the choke line ({1:F1}% lateral margin left): pushing the throttle further only spills flow"),
                        name, c),
                    c, 3.0, "%", name));
            else
                o.Add(new Finding($"comp.choke.{pre}", "OK", string.Format(Loc.T("{0}离堵塞线还有 {1:F0}% 横向余量", "{0} has {1:F0}% lateral margin to the choke line"), name, c), c, 3.0, "%", name));
            return true;
        }

        // --- 级负荷分布 ---

        /// <summary>
        /// 把 <see cref="StageLoadReport"/> 抬进验收器：最重一级的负荷超过平均的 2.2 倍报 WARN。
        /// </summary>
        public static List<Finding> CheckStageLoad(ResultView v)
        {
            var o = new List<Finding>();
            var rep = StageLoadReport.Of(v.Stages);
            // StageLoadReport decides whether the stage rows can be used; when they cannot,
            // nothing is reported.
            if (!rep.Ok) return o;

            // A worst stage at 2.5 times the mean load warns, while 2.0 times is OK.
            string sev = rep.WorstVsMean > 2.2 ? "WARN" : "OK";
            o.Add(new Finding("comp.stageload", sev, rep.Describe(), rep.WorstVsMean, 2.2, "×", rep.WorstStage));
            return o;
        }

        // --- 每级喘振裕度（整机远离喘振线也可能某一级已经穿了）---

        /// <summary>
        /// 整机喘振裕度够，但最前级（或任一级）可能先喘。
        /// 这条判据读每级裕度中最差的一级。
        /// </summary>
        public static List<Finding> CheckStageMargin(ResultView v)
        {
            var o = new List<Finding>();
            bool any = false;
            // Unlike CheckChoke, no placeholder is added when neither compressor has per-stage
            // data.
            any |= StageOne(o, v, "hpc", Loc.T("高压压气机", "high-pressure compressor"));
            any |= StageOne(o, v, "lpc", Loc.T("低压压气机", "low-pressure compressor"));
            return o;
        }

        /// <summary>
        /// Reads the worst stage margin and its index from the pre_stage_sm and pre_stage_idx keys.
        /// A margin of -1, or an index of 0 or below, counts as no data.
        /// </summary>
        static bool StageOne(List<Finding> o, ResultView v, string pre, string name)
        {
            if (!v.Num.ContainsKey(pre + "_stage_sm")) return false;
            double sm = v.Get(pre + "_stage_sm");
            int idx = (int)Math.Round(v.Get(pre + "_stage_idx"));
            if (Math.Abs(sm + 1.0) < 1e-9 || idx <= 0) return false;

            // The whole-compressor margin is shown only for contrast and reads -1 when absent; it
            // does not change the severity.
            double whole = v.Num.ContainsKey(pre + "_surge") ? v.Get(pre + "_surge") : -1.0;
            // A margin below 0, or below 3%, warns, and anything else is OK; this check never
            // fails.
            if (sm < 0)
                o.Add(new Finding($"comp.stage.{pre}", "WARN",
                    string.Format(Loc.T(
                        "{0}第 {1} 级已经越过单级喘振边界（{2:F1}%）：整机还报 {3:F0}%，但前级先喘，这时候该动可调静子或级间放气",
                        "{0} stage {1} is past its own surge boundary ({2:F1}%): the whole compressor still reads {3:F0}%, but front stages stall first, which is what variable stators and interstage bleed are for"),
                        name, idx, sm, whole),
                    sm, 0, "%", name));
            else if (sm < 3.0)
                o.Add(new Finding($"comp.stage.{pre}", "WARN",
                    string.Format(Loc.T(
                        "{0}第 {1} 级只剩 {2:F1}% 单级喘振余量（整机 {3:F0}%）：级间负荷不均，前级在前、后级偏堵塞",
                        "{0} stage {1} has only {2:F1}% margin of its own (whole compressor {3:F0}%): the load is uneven, front stages lead and rear stages run near choke"),
                        name, idx, sm, whole),
                    sm, 3.0, "%", name));
            else
                o.Add(new Finding($"comp.stage.{pre}", "OK", string.Format(Loc.T("{0}最差的一级是第 {1} 级，单级余量 {2:F0}%", "{0} worst stage is stage {1} at {2:F0}% margin"), name, idx, sm), sm, 3.0, "%", name));
            return true;
        }
    }
}
