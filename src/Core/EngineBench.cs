/*
 * Produces test-bench rows by running the off-design solver at a chosen altitude, Mach and
 * throttle. Point derives the design constants, solves with afterburner fraction 0, and copies the
 * result into a BenchRow with thrust converted to kN. Sweep and ThrottleLine call Point over fixed
 * five-point grids. BenchRow.Line formats one row for the printout.
 */
using System.Collections.Generic;

namespace GaldeRo.Core
{
    /// <summary>
    /// 一行试车记录：飞行状态 + 实飞净推力 + 耗油率 + 关键热工。
    /// </summary>
    public sealed class BenchRow
    {
        public double Alt;
        public double Mach;
        /// <summary>油门，单位：0~1（0=慢车，1=最大状态）。</summary>
        public double Throttle;
        public bool Ok;
        /// <summary>净推力，单位：kN（N/1000）。</summary>
        public double NetThrust;
        /// <summary>总推力，单位：kN。</summary>
        public double GrossThrust;
        /// <summary>耗油率，单位：kg/(N·h)。</summary>
        public double Sfc;
        /// <summary>进气质量流量，单位：kg/s。</summary>
        public double MdotAir;
        public double Opr;
        /// <summary>涡前温度，单位：K。</summary>
        public double T4;
        public double Bpr;
        public string Spool = "";
        public string Note = "";

        /// <summary>台架打印页的一行。</summary>
        public string Line()
        {
            // An unsolved row prints only the flight state and its note, since its numeric fields
            // were never filled.
            if (!Ok)
                return string.Format(
                    "{0,5:F0} m｜Ma{1:F2}｜油门 {2,3:F0}%\u3000算不出来：{3}",
                    Alt, Mach, Throttle * 100.0, Note);
            return string.Format(
                "{0,5:F0} m｜Ma{1:F2}｜油门 {2,3:F0}%\u3000净推力 {3,7:F2} kN｜耗油率 {4:F4} kg/(N·h)｜进气 {5,6:F1} kg/s｜压比 {6,5:F2}｜涡轮前 {7,4:F0} K｜{8}",
                Alt, Mach, Throttle * 100.0, NetThrust, Sfc, MdotAir, Opr, T4, Spool);
        }
    }

    /// <summary>
    /// 台架 v1：包线切片，全部复用现有求解器，不另造模型。
    ///   - 单点、按高度或按马赫扫一行、油门线
    /// </summary>
    public static class EngineBench
    {
        /// <summary>包线上的一个点（海平面静推之类）。</summary>
        public static BenchRow Point(EngineDesignData d, double alt, double mach, double throttle, IntakeInstall install = null)
        {
            var row = new BenchRow { Alt = alt, Mach = mach, Throttle = throttle };
            if (d == null) { row.Note = "没有设计"; return row; }
            // Design constants are derived again on every call, so a sweep repeats the work once
            // per point. If they fail, the row returns with Ok false.
            var dc = OffDesign.DeriveDesignConstants(d, null);
            if (dc == null || !dc.Ok) { row.Note = "设计点本身不成立，先修设计再上台架"; return row; }
            // The afterburner fraction argument is 0.0, so every bench row is dry even when the
            // design has an afterburner enabled.
            var res = OffDesign.Solve(d, alt, mach, throttle, 0.0, dc, 40, -1.0, 0.0, 1.0, 0, install, -1.0);
            if (res == null) { row.Note = "求解没返回结果"; return row; }

            row.Ok = res.Ok;
            // 求解器的 res.NetThrust 与 Thrust 以 N 为单位，这里换算 kN 显示：
            row.NetThrust = res.NetThrust / 1000.0;
            row.GrossThrust = res.Thrust / 1000.0;
            row.Sfc = res.Sfc;
            row.MdotAir = res.MdotAir;
            row.Opr = res.Opr;
            row.T4 = res.T4;
            row.Bpr = res.Bpr;
            // Only spool entries whose key ends in "%" are kept, with that sign moved after the
            // value. For example, key "N1%" with 97.25 prints as "N1 97.3%".
            if (res.Spool != null && res.Spool.Count > 0)
            {
                var sb = new List<string>();
                foreach (KeyValuePair<string, double> kv in res.Spool)
                    if (kv.Key != null && kv.Key.EndsWith("%")) sb.Add(string.Format("{0} {1:F1}%", kv.Key.Substring(0, kv.Key.Length - 1), kv.Value));
                row.Spool = string.Join("｜", sb.ToArray());
            }
            // Only the first solver error is kept as the note, with a generic fallback when there
            // is none.
            if (!res.Ok) row.Note = res.Errors != null && res.Errors.Count > 0 ? res.Errors[0] : "求解失败";
            return row;
        }

        /// <summary>
        /// 包线扫描：按高度扫一行（马赫固定 0.9，油门 1.0），或按马赫扫一行（海平面，油门 1.0）。
        /// </summary>
        public static List<BenchRow> Sweep(EngineDesignData d, bool byAltitude, IntakeInstall install = null)
        {
            var rows = new List<BenchRow>();
            if (byAltitude)
            {
                // The altitude sweep holds Mach 0.9 at full throttle; the Mach sweep below holds
                // sea level at full throttle.
                double[] alts = { 0, 3000, 8000, 11000, 15000 };
                for (int i = 0; i < alts.Length; i++) rows.Add(Point(d, alts[i], 0.9, 1.0, install));
            }
            else
            {
                double[] macs = { 0, 0.5, 0.9, 1.2, 1.6 };
                for (int i = 0; i < macs.Length; i++) rows.Add(Point(d, 0, macs[i], 1.0, install));
            }
            return rows;
        }

        /// <summary>单轴转速线：油门从 0 到 1.0 五档。</summary>
        public static List<BenchRow> ThrottleLine(EngineDesignData d, double alt, double mach, IntakeInstall install = null)
        {
            // Five throttle settings at the given flight state, from idle to maximum.
            double[] thr = { 0.0, 0.25, 0.5, 0.75, 1.0 };
            var rows = new List<BenchRow>();
            for (int i = 0; i < thr.Length; i++) rows.Add(Point(d, alt, mach, thr[i], install));
            return rows;
        }
    }
}
