/*
 * Compares two engine designs side by side. Run solves each design's cycle point and estimates its
 * mass, cost and length. If both solve, it adds one CompareRow per metric with a direction flag.
 * CompareRow decides within a relative tolerance which side wins its row, and CompareResult
 * tallies the wins for each side. If either design is missing or fails to solve, the result
 * carries an error for that side and no rows.
 */
using System;
using System.Collections.Generic;

namespace GaldeRo.Core
{
    /// <summary>对比图里的一行对比。</summary>
    public sealed class CompareRow
    {
        public string Label = "";
        public double A;            // 单位已换算进 Unit（kN / kg / funds 等）
        public double B;
        public string Unit = "";
        public string Format = "F2";
        /// <summary>
        /// Rows with 0 never produce a winner, so they never add to BetterA or BetterB.
        /// </summary>
        public int Better = 0;      // +1 大者更好 / -1 小者更好 / 0 看向不判

        public double Delta { get { return A - B; } }

        /// <summary>眼可辨差（相对 1e-6，避免把同值浮动误判成赢家）。</summary>
        public bool Differs
        {
            get
            {
                // The tolerance is one millionth of the larger magnitude, but at least 1e-9. For
                // 1000 vs 1000.0005, the gap of 0.0005 is under 0.001, so the row counts as a tie.
                double m = Math.Max(Math.Abs(A), Math.Abs(B));
                return Math.Abs(A - B) > Math.Max(1e-9, m * 1e-6);
            }
        }

        /// <summary>+1 A 更好 / -1 B 更好 / 0 看向不判。</summary>
        public int Winner()
        {
            if (Better == 0 || !Differs) return 0;
            // Multiplying by Better flips the sign for smaller-is-better rows. For dry mass with A
            // = 800 and B = 900, the score is −100 × −1 = +100, so A wins.
            double score = Delta * Better;
            return score > 0 ? 1 : (score < 0 ? -1 : 0);
        }
    }

    public sealed class CompareResult
    {
        public List<CompareRow> Rows = new List<CompareRow>();
        public bool BothOk = true;
        public string ErrorA = "";
        public string ErrorB = "";

        /// <summary>
        /// Recounted from the rows on every read.
        /// </summary>
        public int BetterA { get { int c = 0; foreach (var r in Rows) if (r.Winner() > 0) c++; return c; } }
        public int BetterB { get { int c = 0; foreach (var r in Rows) if (r.Winner() < 0) c++; return c; } }
    }

    /// <summary>
    /// 方案 A/B 对比：同一台稳态点分析分别算两侧，推力/SFC/造价/重量/
    /// 尺寸/喘振裕度并排。定值 design point 计算（Cycle+
    /// MassCost+EngineLength）；每侧解不出来就报哪侧，绝不静默。
    /// </summary>
    public static class DesignCompare
    {
        public static CompareResult Run(EngineDesignData a, EngineDesignData b)
        {
            var res = new CompareResult();
            if (a == null || b == null)
            {
                res.BothOk = false;
                res.ErrorA = a == null ? Loc.T("没有这个设计", "no such design") : "";
                res.ErrorB = b == null ? Loc.T("没有这个设计", "no such design") : "";
                return res;
            }
            var ca = Cycle.SolveDesignPoint(a, null);
            var cb = Cycle.SolveDesignPoint(b, null);
            var ma = MassCost.Estimate(a);
            var mb = MassCost.Estimate(b);
            double lenA = EngineLength.Estimate(a);
            double lenB = EngineLength.Estimate(b);
            // Both sides are checked before returning, so failures on both sides are reported
            // together. Mass and length are estimated even when a cycle fails.
            if (ca == null || !ca.Ok) { res.BothOk = false; res.ErrorA = ca == null ? "null" : First(ca); }
            if (cb == null || !cb.Ok) { res.BothOk = false; res.ErrorB = cb == null ? "null" : First(cb); }
            if (!res.BothOk) return res;

            // Thrust is divided by 1000 to match the kN unit label.
            Add(res, Loc.T("推力", "Thrust"), ca.Thrust / 1000, cb.Thrust / 1000, "kN", "F2", 1);
            Add(res, Loc.T("SFC", "SFC"), ca.Sfc, cb.Sfc, "kg/(N·h)", "F4", -1);
            Add(res, Loc.T("总压比", "Overall pressure ratio"), ca.Opr, cb.Opr, "", "F2", 1);
            Add(res, Loc.T("涵道比", "Bypass ratio"), ca.Bpr, cb.Bpr, "", "F2", 0);
            Add(res, Loc.T("涡轮前温", "Turbine inlet"), ca.T4, cb.T4, "K", "F0", -1);
            Add(res, Loc.T("进口流量", "Inlet mass flow"), ca.MdotAir, cb.MdotAir, "kg/s", "F2", 0);
            Add(res, Loc.T("高压喘振裕度", "HPC surge margin"), ca.HpcSurgeMargin, cb.HpcSurgeMargin, "%", "F1", 1);
            Add(res, Loc.T("整机长度", "Overall length"), lenA, lenB, "m", "F2", -1);
            Add(res, Loc.T("干重", "Dry mass"), ma.TotalDry, mb.TotalDry, "kg", "F0", -1);
            Add(res, Loc.T("造价", "Cost"), ma.Cost, mb.Cost, "funds", "F0", -1);
            return res;
        }

        static string First(CycleResult r)
        {
            // Only the first error message is kept for display.
            return (r.Errors != null && r.Errors.Count > 0) ? r.Errors[0] : Loc.T("解不出来，但没有说明原因", "it did not solve, with no reason given");
        }

        static void Add(CompareResult res, string label, double a, double b, string unit, string format, int better)
        {
            res.Rows.Add(new CompareRow { Label = label, A = a, B = b, Unit = unit, Format = format, Better = better });
        }
    }
}
