/*
 * Precomputes engine performance over a throttle × altitude × Mach lattice, stores it in flat
 * parallel arrays, interpolates it, and round-trips it through CSV. GridFactory fills a grid by
 * calling a per-node solver (a RealtimeSampler or Simple.Solve) and memoizes grids in a static
 * dictionary keyed by design signature, intake signature and afterburner fraction. PlumeMath turns
 * nozzle exit conditions into exhaust-plume geometry, colour and opacity. Presets holds reference
 * engines and tunes a clone of each design through repeated design-point solves until airflow,
 * pressure ratio and surge margin fit. TechLevel supplies per-era limits and efficiencies, picked
 * by index from eight-value lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GaldeRo.Core
{
    #region Performance grid

    /// <summary>
    /// 离线预计算的性能栅格：油门 ×（高度 × 马赫）。
    /// <c>Interp(throttle, alt, mach)</c> 直接在三个轴上线性插值读表。
    /// 数组下标约定：idx = (((ti*Na) + ai)*Nm + mi)，节点轴 Throttle↑、Alt↑、Mach↑。
    /// </summary>
    public class PerformanceGrid
    {
        /// <summary>
        /// Axis nodes must be ascending, because AxisWeights scans them left to right. Fill copies
        /// the caller's arrays, and FromCsv rebuilds them sorted.
        /// </summary>
        public double[] Throttle = new double[0];
        public double[] Alt = new double[0];
        public double[] Mach = new double[0];

        /// <summary>
        /// Every data array holds Nt*Na*Nm values in Index order. The optional arrays (MdotCore,
        /// ThrustCore, N3, T7) count as absent when their length differs from their base array, and
        /// readers then fall back to that base.
        /// </summary>
        public double[] Thrust = new double[0];
        public double[] Sfc = new double[0];
        public double[] MassFlow = new double[0];
        /// <summary>核心机流量；缺列时退回总流量。</summary>
        public double[] MdotCore = new double[0];
        /// <summary>核心推力（内涵道）；缺列时 CSV 读写退回总推力。</summary>
        public double[] ThrustCore = new double[0];
        public double[] FuelFlow = new double[0];
        public double[] N1 = new double[0];
        public double[] N2 = new double[0];
        /// <summary>高压（N3）转速：三转子机型的参数；缺列时 CSV 读写退回 N2。</summary>
        public double[] N3 = new double[0];
        public double[] Egt = new double[0];
        /// <summary>T7 温度；缺列时退回 EGT。</summary>
        public double[] T7 = new double[0];
        /// <summary>
        /// Interp averages all non-thrust quantities over valid nodes only, and Summary counts only
        /// valid nodes.
        /// </summary>
        public bool[] Valid = new bool[0];

        /// <summary>
        /// Fill sets these two fields. ToCsv does not write them, so a grid from FromCsv keeps the
        /// empty string and zero.
        /// </summary>
        public string BuiltAt = "";
        public double BuildSeconds;

        /// <summary>
        /// Sizes come from the axis lengths, so replacing an axis changes the index layout, and
        /// every data array has to be reallocated with it.
        /// </summary>
        public int Na { get { return Alt.Length; } }
        public int Nm { get { return Mach.Length; } }
        public int Nt { get { return Throttle.Length; } }
        /// <summary>
        /// Mach varies fastest. Example with Na=7, Nm=8: (ti=1, ai=2, mi=3) gives (1*7+2)*8+3 = 75.
        /// </summary>
        public int Index(int ti, int ai, int mi) { return (ti * Na + ai) * Nm + mi; }

        public sealed class Sample
        {
            /// <summary>
            /// Holds one interpolated or solved point. When Valid is false, only Thrust (and any
            /// averaged values) should be relied on.
            /// </summary>
            public double Thrust, Sfc, MassFlow, MdotCore, ThrustCore, FuelFlow, N1, N2, N3, Egt, T7, T4;
            public double WComp, SurplusW;
            public bool Valid;
        }

        /// <summary>三线性插值（油门/高度/马赫方向都按节点线性插值）。返回插值结果。</summary>
        public Sample Interp(double throttle, double alt, double mach)
        {
            // If any axis is empty, the result is an all-zero sample with Valid false.
            var r = new Sample();
            if (Nt == 0 || Na == 0 || Nm == 0) return r;

            // Each axis yields two node indices and two weights that sum to 1. At or beyond an
            // edge, W[1] is 0, so that corner drops out below.
            var wT = AxisWeights(Throttle, throttle);
            var wA = AxisWeights(Alt, alt);
            var wM = AxisWeights(Mach, mach);

            double S = 0, Sf = 0, Mf = 0, Mc = 0, Tc = 0, Ff = 0, N1s = 0, N2s = 0, N3s = 0, Es = 0, T7s = 0;
            double W = 0;

            // Visits the 8 corners of the enclosing cell. The product weights sum to 1 across all
            // corners.
            for (int a = 0; a < 2; a++)
                for (int b = 0; b < 2; b++)
                    for (int c = 0; c < 2; c++)
                    {
                        double w = wT.W[a] * wA.W[b] * wM.W[c];
                        // Skips zero-weight corners. This includes the duplicate index that
                        // clamping produces, so no node is counted twice.
                        if (w <= 0) continue;
                        int id = Index(wT.I[a], wA.I[b], wM.I[c]);
                        // Guards against data arrays shorter than the axes imply, for example a
                        // grid whose axes were replaced without reallocation.
                        if (id < 0 || id >= Thrust.Length) continue;
                        // 推力插值不按 Valid 过滤（哪怕离散点失效也能插值出趋势）；其它量仅用有效点累加
                        S += w * Thrust[id];
                        if (Valid[id])
                        {
                            Sf += w * Sfc[id];
                            Mf += w * MassFlow[id];
                            // A missing MdotCore falls back to MassFlow. A missing ThrustCore adds
                            // 0 here, whereas ToCsv writes Thrust in that case.
                            Mc += w * (MdotCore.Length == MassFlow.Length ? MdotCore[id] : MassFlow[id]);
                            Tc += w * (ThrustCore.Length == MassFlow.Length ? ThrustCore[id] : 0);
                            Ff += w * FuelFlow[id];
                            N1s += w * N1[id];
                            N2s += w * N2[id];
                            // A missing N3 adds nothing, so N3 comes out 0. A missing T7 uses Egt
                            // instead.
                            if (N3.Length == N2.Length) N3s += w * N3[id];
                            Es += w * Egt[id];
                            if (T7.Length == Egt.Length) T7s += w * T7[id]; else T7s += w * Egt[id];
                            // W is the weight of valid corners only. Dividing by it re-normalizes
                            // each average over those corners.
                            W += w;
                        }
                    }

            // No corner carries valid weight, so only the unfiltered thrust is returned and the
            // other fields stay 0.
            if (W <= 1e-9)
            {
                // 推力仍可用，其余量归零
                r.Thrust = S;
                r.Valid = false;
                return r;
            }
            // Thrust is not divided by W because its weights already sum to 1. The other fields
            // are renormalized: if corners of weight 0.3 and 0.7 straddle a point and only the 0.7
            // corner is valid, Sfc = 0.7*sfc/0.7, which is that node's own value.
            r.Thrust = S;
            r.Sfc = Sf / W;
            r.MassFlow = Mf / W;
            r.MdotCore = Mc / W;
            r.ThrustCore = Tc / W;
            r.FuelFlow = Ff / W;
            r.N1 = N1s / W;
            r.N2 = N2s / W;
            r.N3 = N3s / W;
            r.Egt = Es / W;
            r.T7 = T7s / W;
            // At least half the interpolation weight must come from valid nodes. With W=0.7 the
            // sample is valid; with W=0.3 the values are still filled in but Valid is false.
            r.Valid = W >= 0.5 - 1e-9;
            return r;
        }

        /// <summary>
        /// Holds the two bracketing node indices and their linear weights for one axis.
        /// </summary>
        private struct AxisW { public int[] I; public double[] W; }

        /// <summary>轴节点两侧权。x 出界按钳制到边界节点（飞出范围不外推）。</summary>
        private static AxisW AxisWeights(double[] axis, double x)
        {
            var w = new AxisW { I = new int[2], W = new double[2] };
            int n = axis.Length;
            // An axis with zero or one node puts all weight on index 0. Interp never reaches here
            // with an empty axis, since it returns earlier.
            if (n == 0) { w.I[0] = w.I[1] = 0; w.W[0] = 1; return w; }
            if (n == 1) { w.I[0] = w.I[1] = 0; w.W[0] = 1; return w; }
            // Values outside the axis clamp to the end node at full weight, so the table never
            // extrapolates.
            if (x <= axis[0]) { w.I[0] = w.I[1] = 0; w.W[0] = 1; return w; }
            if (x >= axis[n - 1]) { w.I[0] = w.I[1] = n - 1; w.W[0] = 1; return w; }
            int i = 0;
            while (i < n - 2 && x > axis[i + 1]) i++;
            double d = axis[i + 1] - axis[i];
            // For a zero-width segment (repeated nodes), k=0 puts all weight on the lower node and
            // avoids dividing by zero.
            double k = d > 1e-9 ? (x - axis[i]) / d : 0;
            w.I[0] = i; w.I[1] = i + 1;
            w.W[0] = 1 - k; w.W[1] = k;
            return w;
        }

        /// <summary>
        /// Counts valid nodes, takes peak thrust over valid nodes (printed in kN, so Thrust is
        /// stored in N) and finds the lowest positive SFC. With no positive SFC, bestSfc stays
        /// infinite and prints as 0.
        /// </summary>
        public string Summary()
        {
            int ok = 0; double peakTh = 0; double bestSfc = double.PositiveInfinity;
            for (int i = 0; i < Thrust.Length; i++)
            {
                if (!Valid[i]) continue;
                ok++;
                if (Thrust[i] > peakTh) peakTh = Thrust[i];
                if (Sfc[i] > 0 && Sfc[i] < bestSfc) bestSfc = Sfc[i];
            }
            return string.Format(
                "{0} 油门 × {1} 高度 × {2} 马赫 = {3} 点；有效 {4}；峰值推力 {5:F1} kN；最低 SFC {6:F4} kg/(N·h)；构建 {7:F2} s",
                Nt, Na, Nm, Thrust.Length, ok, peakTh / 1000.0,
                double.IsInfinity(bestSfc) ? 0 : bestSfc, BuildSeconds);
        }

        /// <summary>CSV 往返：写出整张栅格。</summary>
        public void ToCsv(string path)
        {
            // Columns 0–10 are the base set that FromCsv reads by position. Columns 11–14 are
            // optional additions detected by header name.
            var sb = new StringBuilder();
            sb.AppendLine("throttle,alt_m,mach,thrust_n,sfc,mass_flow,fuel_flow,n1_pct,n2_pct,egt_k,valid,t7_k,n3_pct,mdot_core,thrust_core");
            // Invariant culture keeps '.' as the decimal mark, so commas separate fields only.
            // Throttle and Mach are rounded to 3 decimals and altitude to 1, which FromCsv then
            // rounds to 4 when rebuilding the axes.
            var ci = CultureInfo.InvariantCulture;
            for (int ti = 0; ti < Nt; ti++)
                for (int ai = 0; ai < Na; ai++)
                    for (int mi = 0; mi < Nm; mi++)
                    {
                        int idx = Index(ti, ai, mi);
                        // Rows go throttle-outer, Mach-inner, matching Index. Optional columns are
                        // written with fallback values, so every row has 15 fields.
                        sb.AppendLine(string.Format(ci, "{0:F3},{1:F1},{2:F3},{3:F1},{4:F6},{5:F3},{6:F4},{7:F2},{8:F2},{9:F1},{10},{11:F1},{12:F2},{13:F3},{14:F1}",
                            Throttle[ti], Alt[ai], Mach[mi], Thrust[idx], Sfc[idx], MassFlow[idx], FuelFlow[idx],
                            N1[idx], N2[idx], Egt[idx], Valid[idx] ? 1 : 0,
                            T7.Length == Egt.Length ? T7[idx] : Egt[idx],
                            N3.Length == N2.Length ? N3[idx] : N2[idx],
                            MdotCore.Length == MassFlow.Length ? MdotCore[idx] : MassFlow[idx],
                            ThrustCore.Length == MassFlow.Length ? ThrustCore[idx] : Thrust[idx]));
                    }
            // Replaces any existing file at the path.
            File.WriteAllText(path, sb.ToString());
        }

        /// <summary>
        /// Rebuilds the axes from the distinct values found in the file, so rows may appear in any
        /// order.
        /// </summary>
        public static PerformanceGrid FromCsv(string path)
        {
            var g = new PerformanceGrid();
            var lines = File.ReadAllLines(path);
            // An empty file or a header-only file gives an empty grid, and Interp then returns an
            // all-zero sample.
            if (lines.Length < 2) return g;
            var rows = new List<double[]>();
            var flags = new List<bool>();
            // 后续列可能因升级缺失。这里用列名重建可选遥测，避免把N3、Tt7、核心流量或核心推力误填成N2、Egt或Thrust。
            bool hasN3 = lines[0].IndexOf("n3_pct", StringComparison.OrdinalIgnoreCase) >= 0;
            bool hasT7 = lines[0].IndexOf("t7_k", StringComparison.OrdinalIgnoreCase) >= 0;
            bool hasMdotCore = lines[0].IndexOf("mdot_core", StringComparison.OrdinalIgnoreCase) >= 0;
            bool hasThrustCore = lines[0].IndexOf("thrust_core", StringComparison.OrdinalIgnoreCase) >= 0;
            var ci = CultureInfo.InvariantCulture;
            for (int li = 1; li < lines.Length; li++)
            {
                if (string.IsNullOrWhiteSpace(lines[li])) continue;
                var parts = lines[li].Split(',');
                // Rows with fewer than 11 fields are dropped. A field that fails to parse leaves
                // 0, because TryParse writes 0 on failure.
                if (parts.Length < 11) continue;
                // Slot layout: 0–9 base fields, 10 N3, 11 T7, 13 MdotCore, 14 ThrustCore. Slot 12
                // is never filled.
                var v = new double[15];
                for (int k = 0; k < 10; k++) double.TryParse(parts[k], NumberStyles.Float, ci, out v[k]);
                if (hasN3 && parts.Length > 12) double.TryParse(parts[12], NumberStyles.Float, ci, out v[10]);
                if (hasT7 && parts.Length > 11) double.TryParse(parts[11], NumberStyles.Float, ci, out v[11]);
                if (hasMdotCore && parts.Length > 13) double.TryParse(parts[13], NumberStyles.Float, ci, out v[13]);
                if (hasThrustCore && parts.Length > 14) double.TryParse(parts[14], NumberStyles.Float, ci, out v[14]);
                rows.Add(v);
                // A node is valid only when its flag field is exactly "1" after trimming.
                flags.Add(parts[10].Trim() == "1");
            }
            if (rows.Count == 0) return g;
            g.Throttle = DistinctCol(rows, 0);
            g.Alt = DistinctCol(rows, 1);
            g.Mach = DistinctCol(rows, 2);
            // Combinations missing from the file stay zero with Valid false, so Interp averages
            // around them and only their thrust is counted.
            int n = g.Nt * g.Na * g.Nm;
            g.Thrust = new double[n]; g.Sfc = new double[n]; g.MassFlow = new double[n];
            g.MdotCore = new double[n]; g.ThrustCore = new double[n]; g.FuelFlow = new double[n];
            g.N1 = new double[n]; g.N2 = new double[n]; g.N3 = new double[n]; g.Egt = new double[n];
            g.T7 = new double[n]; g.Valid = new bool[n];
            int ri = 0;
            foreach (var v in rows)
            {
                // Each row maps to its nearest node. If two rows map to the same node, the later
                // row overwrites the earlier one.
                int ti = ArrayIndex(g.Throttle, v[0]);
                int ai = ArrayIndex(g.Alt, v[1]);
                int mi = ArrayIndex(g.Mach, v[2]);
                int idx = g.Index(ti, ai, mi);
                g.Thrust[idx] = v[3]; g.Sfc[idx] = v[4]; g.MassFlow[idx] = v[5];
                g.FuelFlow[idx] = v[6]; g.N1[idx] = v[7]; g.N2[idx] = v[8]; g.Egt[idx] = v[9];
                // T7 falls back when it is at most 1, which covers a missing or unparsed value. N3
                // falls back only when its header is absent, and MdotCore and ThrustCore fall back
                // when they are not positive.
                g.T7[idx] = hasT7 && v[11] > 1 ? v[11] : v[9]; // 旧表没有T7就把EGT当成T7用
                g.N3[idx] = hasN3 ? v[10] : v[8];
                g.MdotCore[idx] = hasMdotCore && v[13] > 0 ? v[13] : v[5];
                g.ThrustCore[idx] = hasThrustCore && v[14] > 0 ? v[14] : v[3];
                // ri advances in the same order rows were added, which keeps each flag paired with
                // its row.
                g.Valid[idx] = flags[ri++];
            }
            return g;
        }

        /// <summary>
        /// Values are rounded to 4 decimals before de-duplication, so 0.3 and 0.30001 become one
        /// node. The result is sorted ascending, as Interp requires.
        /// </summary>
        private static double[] DistinctCol(List<double[]> rows, int col)
        {
            var set = new List<double>();
            foreach (var r in rows) if (!set.Contains(Math.Round(r[col], 4))) set.Add(Math.Round(r[col], 4));
            set.Sort();
            return set.ToArray();
        }

        /// <summary>
        /// Finds the nearest node by absolute distance. The strict '&lt;' makes ties pick the lower
        /// index.
        /// </summary>
        private static int ArrayIndex(double[] axis, double x)
        {
            int best = 0; double bd = double.MaxValue;
            for (int i = 0; i < axis.Length; i++)
            {
                double d = Math.Abs(axis[i] - x);
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }
    }
    #endregion

    #region Grid factory

    /// <summary>
    /// 性能栅格的构建与缓存。每个节点就是一次实时解算（与 <see cref="RealtimeSampler"/> 同一映射），
    /// 所以表和实时在节点上一致；缓存按设计内容（签名）+ 进气装配 + 加力分数取，克隆设计也能命中。
    /// </summary>
    public static class GridFactory
    {
        /// <summary>
        /// Cached increments these counters and ClearCache resets them.
        /// </summary>
        public static int CacheHits, CacheMisses;
        /// <summary>
        /// The cache is unbounded and static. A hit returns the same grid instance each time, so
        /// changing a returned grid changes what later callers receive.
        /// </summary>
        private static readonly Dictionary<string, PerformanceGrid> Cache = new Dictionary<string, PerformanceGrid>();
        /// <summary>
        /// The default lattice has 7 × 7 × 8 = 392 nodes, and each node costs one solver call.
        /// </summary>
        private static readonly double[] DefThrottle = { 0.05, 0.2, 0.4, 0.6, 0.8, 0.9, 1.0 };
        private static readonly double[] DefAlt = { 0, 2000, 4000, 6000, 8000, 11000, 15000 };
        private static readonly double[] DefMach = { 0, 0.3, 0.6, 0.9, 1.1, 1.3, 1.6, 2.0 };

        public static PerformanceGrid Build(EngineDesignData d, DesignConstants c, double[] throttles = null, double[] alts = null,
                                            double[] machs = null, double abFrac = 0, IntakeInstall install = null)
        {
            // One sampler serves every node. abFrac is captured by the lambda and applied
            // uniformly.
            var rt = new RealtimeSampler(d, c, 40, install);
            return Fill(throttles ?? DefThrottle, alts ?? DefAlt, machs ?? DefMach, (t, a, m) => rt.Sample(t, a, m, abFrac));
        }

        public static PerformanceGrid BuildCoarse(EngineDesignData d, DesignConstants c)
        {
            // The coarse lattice has 4 × 4 × 5 = 80 nodes, dry, with no intake installation, and
            // it is not cached.
            return Build(d, c, new[] { 0.05, 0.4, 0.7, 1.0 }, new[] { 0.0, 4000, 8000, 12000 }, new[] { 0.0, 0.3, 0.6, 0.9, 1.3 });
        }

        public static PerformanceGrid BuildCached(EngineDesignData d, DesignConstants c, double abFrac = 0, IntakeInstall install = null)
        {
            // The key joins the design signature, the intake signature (empty when install is
            // null) and the round-trip form of abFrac. For example, abFrac 0 with no intake ends
            // in "||0". Cached grids always use the default axes.
            return Cached(DesignSignature.Of(d) + "|" + (install != null ? install.Signature : "") + "|" + abFrac.ToString("R", CultureInfo.InvariantCulture),
                () => Build(d, c, null, null, null, abFrac, install));
        }

        public static PerformanceGrid BuildSimpleCached(SimpleDesign sd, SimpleConstants c, double abFrac)
        {
            // 加力表用设计自己的加力油气比，干态表给 0
            return Cached(DesignSignature.Of(sd) + "|" + abFrac.ToString("R", CultureInfo.InvariantCulture),
                () => Fill(DefThrottle, DefAlt, DefMach, (t, a, m) =>
                {
                    // Only the sign of abFrac reaches the solver. Any two positive fractions, such
                    // as 0.5 and 1.0, therefore build identical tables under separate cache keys.
                    var r = Simple.Solve(sd, a, m, t, abFrac > 0 ? -1.0 : 0.0, c);
                    // A failed solve zeroes thrust and SFC, but the other fields are still copied.
                    // Valid also requires positive net thrust, and EGT is taken from T5.
                    return new PerformanceGrid.Sample
                    {
                        Thrust = r.Ok ? r.NetThrust : 0, Sfc = r.Ok ? r.Sfc : 0, MassFlow = r.MdotAir, MdotCore = r.MdotCore,
                        ThrustCore = r.ThrustCore, FuelFlow = r.FuelFlow, N1 = r.N1Pct, N2 = r.N2Pct, N3 = r.N3Pct,
                        Egt = r.T5, T7 = r.T7, Valid = r.Ok && r.NetThrust > 0
                    };
                }));
        }

        /// <summary>
        /// Drops every cached grid and zeroes both counters, so the next request rebuilds.
        /// </summary>
        public static void ClearCache() { Cache.Clear(); CacheHits = 0; CacheMisses = 0; }

        private static PerformanceGrid Cached(string key, Func<PerformanceGrid> build)
        {
            PerformanceGrid g;
            // The builder runs only on a miss. If it throws, nothing is stored and the miss has
            // already been counted.
            if (Cache.TryGetValue(key, out g)) { CacheHits++; return g; }
            CacheMisses++;
            g = build();
            Cache[key] = g;
            return g;
        }

        private static PerformanceGrid Fill(double[] throttles, double[] alts, double[] machs, Func<double, double, double, PerformanceGrid.Sample> solve)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Axes are cloned so that later edits to the caller's arrays, or to the shared
            // defaults, cannot change this grid's layout.
            var g = new PerformanceGrid { Throttle = (double[])throttles.Clone(), Alt = (double[])alts.Clone(), Mach = (double[])machs.Clone() };
            int n = g.Nt * g.Na * g.Nm;
            g.Thrust = new double[n]; g.Sfc = new double[n]; g.MassFlow = new double[n];
            g.MdotCore = new double[n]; g.ThrustCore = new double[n]; g.FuelFlow = new double[n];
            g.N1 = new double[n]; g.N2 = new double[n]; g.N3 = new double[n]; g.Egt = new double[n];
            g.T7 = new double[n]; g.Valid = new bool[n];
            for (int ti = 0; ti < g.Nt; ti++)
                for (int ai = 0; ai < g.Na; ai++)
                    for (int mi = 0; mi < g.Nm; mi++)
                    {
                        // Nodes are solved sequentially in Index order, and each sample's fields
                        // are copied into the parallel arrays.
                        var s = solve(g.Throttle[ti], g.Alt[ai], g.Mach[mi]);
                        int k = g.Index(ti, ai, mi);
                        g.Thrust[k] = s.Thrust; g.Sfc[k] = s.Sfc; g.MassFlow[k] = s.MassFlow;
                        g.MdotCore[k] = s.MdotCore; g.ThrustCore[k] = s.ThrustCore; g.FuelFlow[k] = s.FuelFlow;
                        g.N1[k] = s.N1; g.N2[k] = s.N2; g.N3[k] = s.N3; g.Egt[k] = s.Egt;
                        g.T7[k] = s.T7; g.Valid[k] = s.Valid;
                    }
            // The build time is recorded in local time with invariant formatting.
            g.BuiltAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            g.BuildSeconds = sw.Elapsed.TotalSeconds;
            return g;
        }
    }
    #endregion

    #region PlumeMath

    public static class PlumeMath
    {
        public struct PlumeSpec
        {
            public bool Visible;
            public double Length;
            public double RadiusStart;
            public double RadiusEnd;
            public double CoreLength;
            public double CoreRadius;
            public float R, G, B, A;
            public string Note;
        }

        /// <summary>
        /// Returns a plume spec with Visible false and a reason in Note when the exhaust is too
        /// weak. Otherwise it derives sizes from exit radius, Mach, afterburner state and throttle,
        /// and colour and alpha from exit temperature.
        /// </summary>
        public static PlumeSpec Compute(double exitRadius, double exitVelocity, double exitTemp, double exitMach,
                                        double throttle, bool afterburner)
        {
            var s = new PlumeSpec { Visible = false, Note = "" };
            // No plume appears for a near-zero radius, an exit velocity of 1 m/s or less, or an
            // exit temperature of 100 K or less.
            if (exitRadius <= 1e-4 || exitVelocity <= 1 || exitTemp <= 100) {
                s.Visible = false;
                s.Note = "无喷流：出口速度或温度不成立";
                return s;
            }
            // Throttle is clamped to 0..1 and exit Mach to 0..4 before any scaling. Below 0.03
            // throttle the plume is hidden.
            double th = Clamp(throttle, 0, 1);
            double mach = Clamp(exitMach, 0, 4);
            if (th < 0.03) {
                s.Visible = false;
                s.Note = "无喷流：油门过低";
                return s;
            }
            // Length grows with supersonic Mach, afterburner and throttle. Example: radius 0.4 m,
            // Mach 1.5, dry, full throttle gives 2*0.4*(3+0.6)*1.0 = 2.88 m.
            double length = 2.0 * exitRadius * (3.0 + 1.2 * Math.Max(0, mach - 1) + (afterburner ? 1.5 : 0)) * (0.55 + 0.45 * th);
            // The same example gives an end radius of 0.4*(1.05+0.33) = 0.552 m.
            double radEnd = exitRadius * (1.05 + 0.22 * mach + (afterburner ? 0.18 : 0));
            // The core fraction is 0.28+0.1*Mach, clamped to 0.25..0.55. Mach 1.5 gives 0.43, so
            // the core is 1.24 m of the 2.88 m plume; the fraction reaches its 0.55 ceiling at
            // Mach 2.7.
            double coreLength = length * Clamp(0.28 + 0.1 * mach, 0.25, 0.55);
            double coreRadius = exitRadius * 0.72;
            s.Visible = true;
            s.Length = length;
            s.RadiusStart = exitRadius;
            s.RadiusEnd = radEnd;
            s.CoreLength = coreLength;
            s.CoreRadius = coreRadius;
            // Maps 600..1700 K onto heat 0..1. For example, 1150 K gives 0.5.
            double heat = Clamp((exitTemp - 600.0) / 1100.0, 0, 1);
            float r, g, b;
            // Two colour segments meet at heat 0.5, both at (1, 0.72, 0.28), so the colour changes
            // continuously. It runs from orange toward a pale blue-white.
            if (heat < 0.5) {
                double k = heat / 0.5;
                r = (float)Lerp(1.0, 1.0, k);
                g = (float)Lerp(0.3, 0.72, k);
                b = (float)Lerp(0.08, 0.28, k);
            } else {
                double k = (heat - 0.5) / 0.5;
                r = (float)Lerp(1.0, 0.72, k);
                g = (float)Lerp(0.72, 0.86, k);
                b = (float)Lerp(0.28, 1.0, k);
            }
            s.R = r; s.G = g; s.B = b;
            // Alpha runs from 0.30 to 0.68 with heat and is scaled by the square root of throttle.
            // Heat 0.5 at throttle 0.25 gives 0.49*0.5 = 0.245.
            s.A = (float)(0.30 + 0.38 * heat) * (float)Math.Sqrt(th);
            s.Note = string.Format("长 {0:F2} m / 出口半径 {1:F3} m / 出口 {2:F0} m/s {3:F0} K Ma{4:F2}{5}",
                length, exitRadius, exitVelocity, exitTemp, mach, afterburner ? " / 加力" : "");
            return s;
        }

        private static double Clamp(double x, double lo, double hi) { return x < lo ? lo : (x > hi ? hi : x); }
        private static double Lerp(double a, double b, double k) { return a + (b - a) * k; }
    }
    #endregion

    #region Engine presets

    /// <summary>
    /// 预设型号表。每个条目带实测锚点（干推力 kN、空气流量 kg/s、总压比、干态 SFC、
    /// 干重 kg，SFC 为 SI）；<see cref="Presets.Build"/> 以条目的设计包打底，再调
    /// <c>Lpc/Hpc.PsiScale</c> 使气路总压比匹配 <see cref="PresetInfo.RealOpr"/>。
    /// 调参结论写在各条目的 <see cref="PresetInfo.Note"/>。
    /// </summary>
    public class PresetInfo
    {
        /// <summary>
        /// Presets.Get matches Key case-insensitively. Build uses only RealMdot and RealOpr from
        /// these anchors.
        /// </summary>
        public string Key;
        public string Label;
        public string Note;
        public double RealOpr;
        public double RealThrustKN;     // 干推力，kN
        public double RealMdot;         // 空气流量，kg/s
        public double RealSfc;          // 干态 SFC，SI kg/(N·h)（换算自 lb/(lbf·h)）
        public double RealDryKg;        // 干重，kg
        // 预设的设计包；Build 在它的克隆上调整。
        internal EngineDesignData Base;
    }

    public static class Presets
    {
        // 换算：1 lb/(lbf·h) = 0.10197162 kg/(N·h)。
        private const double SfcLbToSI = 0.10197162;

        private static List<PresetInfo> _all;
        /// <summary>
        /// The table is built on first access and then reused for every later call.
        /// </summary>
        public static IList<PresetInfo> All { get { if (_all == null) _all = BuildTable(); return _all; } }

        /// <summary>
        /// A linear case-insensitive search. An unknown key gives null, and Build then returns
        /// null.
        /// </summary>
        public static PresetInfo Get(string key)
        {
            foreach (var p in All)
                if (string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        /// <summary>
        /// 构造预设型号的设计包：在克隆上先交替两遍 FitInlet→FitPsi（对准空气流量和总压比），
        /// 再 FitSurge 补喘振裕度、FitPsi 复调总压比，最后再做一次 FitSurge。
        /// </summary>
        public static EngineDesignData Build(string key)
        {
            var p = Get(key);
            if (p == null) return null;
            // Tuning mutates only the clone, so repeated Build calls start from the same base.
            var d = p.Base.Clone();
            // Each fit adjusts only its own parameters but re-solves the whole cycle, so a later
            // step can move what an earlier one matched. That is why FitPsi re-targets the
            // pressure ratio after the surge-driven diameter cuts.
            FitInlet(d, p.RealMdot);
            FitPsi(d, p.RealOpr);
            FitInlet(d, p.RealMdot);
            FitPsi(d, p.RealOpr);
            FitSurge(d, 24);
            FitPsi(d, p.RealOpr);
            FitSurge(d, 24);
            return d;
        }

        /// <summary>按喘振裕度诊断缩小对应部件直径（每次 ×0.93），直到 Fan/LPC/HPC 喘振裕度都不再 FAIL。</summary>
        public static void FitSurge(EngineDesignData d, int passes = 24)
        {
            if (d == null) return;
            // Runs at most `passes` times. It stops early when the design point fails, when no
            // surge failure remains, or when the failing key has an unrecognized prefix.
            for (int iter = 0; iter < passes; iter++)
            {
                var res = Cycle.SolveDesignPoint(d, null);
                if (!res.Ok) return;
                var rep = Criteria.Evaluate(d, Criteria.ViewOf(res), d.Tech, 101325.0, 0.0);
                string worst = null;
                foreach (var f in rep.Findings)
                    if (f != null && f.LevelValue == "FAIL" && f.Key != null && f.Key.EndsWith(".surge", StringComparison.Ordinal) && f.Value < 0) { worst = f.Key; break; }
                if (worst == null) return;
                // The key prefix selects the component. Each pass multiplies one diameter by 0.93,
                // so three passes on the HPC leave 0.804 of its tip diameter, and 24 passes would
                // leave about 0.175.
                if (worst.StartsWith("HPC")) d.Hpc.TipDiameter *= 0.93;
                else if (worst.StartsWith("LPC")) d.Lpc.TipDiameter *= 0.93;
                else if (worst.StartsWith("Fan")) d.Fan.Diameter *= 0.93;
                else return;
            }
        }
        /// <summary>二分搜索 PsiScale（0.15..1.6，22 次）使当前气路总压比趋近目标。</summary>
        public static void FitPsi(EngineDesignData d, double targetOpr)
        {
            if (d == null || targetOpr <= 1) return;
            double lo = 0.15, hi = 1.6;
            // Bisects a single scale shared by LPC and HPC, on the assumption that OPR rises with
            // it. After 22 halvings the 1.45-wide bracket narrows to about 3.5e-7.
            for (int iter = 0; iter < 22; iter++)
            {
                double mid = 0.5 * (lo + hi);
                d.Lpc.PsiScale = mid;
                d.Hpc.PsiScale = mid;
                var res = Cycle.SolveDesignPoint(d, null);
                // A failed solve or a non-positive OPR is treated as overshoot, which pulls the
                // upper bound down.
                if (!res.Ok || res.Opr <= 0) { hi = mid; continue; }
                if (res.Opr < targetOpr) lo = mid; else hi = mid;
            }
            // The final midpoint is written back, because the last loop iteration may have left
            // either bound's value on the components.
            double psi = 0.5 * (lo + hi);
            d.Lpc.PsiScale = psi;
            d.Hpc.PsiScale = psi;
        }
        /// <summary>迭代调 InletDiameter（风扇直径/核心进气口径随同）使空气流量趋近目标，≤3 次。</summary>
        public static void FitInlet(EngineDesignData d, double targetMdot)
        {
            if (d == null || targetMdot <= 0) return;
            for (int iter = 0; iter < 3; iter++)
            {
                var res = Cycle.SolveDesignPoint(d, null);
                if (!res.Ok || res.MdotAir <= 1e-6) return;
                // Airflow scales with area, which goes as diameter squared, hence the square root.
                // Example: 60 kg/s solved against a 77 kg/s target gives a scale of sqrt(1.283) =
                // 1.133.
                double scale = Math.Sqrt(targetMdot / res.MdotAir);
                // The loop stops once the diameter correction is under 0.2 %, which is about 0.4 %
                // in airflow.
                if (Math.Abs(scale - 1) < 0.002) return;
                d.InletDiameter *= scale;
                // Fan and core-inlet diameters scale with the inlet. The core inlet is scaled only
                // when it is set (positive).
                if (d.HasFan) d.Fan.Diameter *= scale;
                if (d.CoreInletDiameter > 0) d.CoreInletDiameter *= scale;
            }
        }

        private static List<PresetInfo> BuildTable()
        {
            // In the entries below, forms like `Lpc = { Stages = 0 }` are nested object
            // initializers. They set members on the instance the design already holds, whereas
            // `new CompressorSpec {...}` replaces it.
            var list = new List<PresetInfo>();

            // ---------- J79-GE-17（1955 单转子涡喷，17 级压气机）
            var j79 = new EngineDesignData {
                DesignName = "J79-GE-17",
                Kind = EngineKind.Turbojet, TechName = "1960s", Length = 5.2, LengthAuto = false,
                NacelleDiameter = 0.99,
                Lpc = { Stages = 0 },
                Hpc = new CompressorSpec { Name = "HPC", Stages = 17, TipDiameter = 0.76, PsiScale = 0.662, Shaft = 1 },
                Hpt = new TurbineSpec { Name = "HPT", Stages = 3, TipDiameter = 0.70, Shaft = 1 },
                Lpt = new TurbineSpec { Name = "LPT", Stages = 0, Shaft = 1 }, Ipt = new TurbineSpec { Name = "IPT", Stages = 0, Shaft = 1 },
                Burner = { ExitTemp = 1210.0, Kind = BurnerKind.Cannular, CanCount = 8, LinerLd = 2.4 },
                Afterburner = { Enabled = false, ExitTemp = 1900.0 },
                ShaftCount = 1, OverrideBpr = 0.0,
            };
            // The PsiScale values in each base only seed the first design solves; Build's FitPsi
            // overwrites LPC and HPC with one shared value. RealSfc is stored in SI, for example
            // 0.84 × 0.10197 = 0.0857 kg/(N·h).
            list.Add(new PresetInfo {
                Key = "J79", Label = "J79-GE-17（1955 单转子涡喷，17 级压气机）",
                Note = "干态 SFC 比手册低 7.2%：手册 TIT 1210 K 反解要 1361 K，是老手册系统性偏低。加力可自行打开。",
                RealOpr = 13.5, RealThrustKN = 52.8, RealMdot = 77.0, RealSfc = 0.84 * SfcLbToSI, RealDryKg = 1740, Base = j79
            });

            // ---------- J57 / JT3C-7（1953 双转子涡喷，低压 9 级 + 高压 7 级，无加力）
            var j57 = new EngineDesignData {
                DesignName = "J57 / JT3C-7",
                Kind = EngineKind.Turbojet, TechName = "1960s", Length = 4.66, LengthAuto = false,
                NacelleDiameter = 1.06,
                Lpc = new CompressorSpec { Name = "LPC", Stages = 9, TipDiameter = 0.90, PsiScale = 0.677, Shaft = 1 },   // 低压轴
                Hpc = new CompressorSpec { Name = "HPC", Stages = 7, TipDiameter = 0.72, PsiScale = 0.677, Shaft = 2 },   // 高压轴
                Hpt = new TurbineSpec { Name = "HPT", Stages = 1, TipDiameter = 0.68, Shaft = 2 },          // 高压涡轮（1 级），接高压轴
                Lpt = new TurbineSpec { Name = "LPT", Stages = 2, TipDiameter = 0.78, Shaft = 1 },          // 低压涡轮（2 级），接低压轴
                Ipt = new TurbineSpec { Name = "IPT", Stages = 0, Shaft = 2 },
                Burner = { ExitTemp = 1143.0, Kind = BurnerKind.Cannular, CanCount = 8, LinerLd = 2.6 },
                Afterburner = { Enabled = false, ExitTemp = 1900.0 },
                ShaftCount = 2, OverrideBpr = 0.0,
            };
            list.Add(new PresetInfo {
                Key = "J57", Label = "J57 / JT3C-7（1953 双转子涡喷，9 级低压 + 7 级高压）",
                Note = "干态 SFC 低 4.0%。双转子是这台机器的重点：低压轴挂 LPC + LPT，高压轴挂 HPC + HPT。",
                RealOpr = 12.5, RealThrustKN = 53.5, RealMdot = 81.7, RealSfc = 0.785 * SfcLbToSI, RealDryKg = 2347, Base = j57
            });

            // ---------- J85-GE-13（1957 小推力单转子涡喷，9 级压气机，环形燃烧室）
            var j85 = new EngineDesignData {
                DesignName = "J85-GE-13",
                Kind = EngineKind.Turbojet, TechName = "1960s", Length = 2.9, LengthAuto = false,
                NacelleDiameter = 0.45,
                Lpc = { Stages = 0 },
                Hpc = new CompressorSpec { Name = "HPC", Stages = 9, TipDiameter = 0.45, PsiScale = 0.964, Shaft = 1 },
                Hpt = new TurbineSpec { Name = "HPT", Stages = 2, TipDiameter = 0.42, Shaft = 1 },
                Lpt = new TurbineSpec { Name = "LPT", Stages = 0, Shaft = 1 }, Ipt = new TurbineSpec { Name = "IPT", Stages = 0, Shaft = 1 },
                Burner = { ExitTemp = 1253.0, Kind = BurnerKind.Annular, CanCount = 0, LinerLd = 1.9 },
                Afterburner = { Enabled = false, ExitTemp = 1900.0 },
                ShaftCount = 1, OverrideBpr = 0.0,
            };
            list.Add(new PresetInfo {
                Key = "J85", Label = "J85-GE-13（1957 小推力单转子涡喷，9 级压气机）",
                Note = "SFC 低 29.5% 是手册数据自相矛盾（燃油比反解要 T4=1564 K，标称 1253 K），不是模型问题；干重也偏重 38%。",
                RealOpr = 8.3, RealThrustKN = 16.0, RealMdot = 24.0, RealSfc = 1.24 * SfcLbToSI, RealDryKg = 310, Base = j85
            });

            // ---------- RD-33（1970s 双转子低涵道比涡扇，BPR 0.49，收扩喷管）
            var rd33 = new EngineDesignData {
                DesignName = "RD-33",
                Kind = EngineKind.Turbofan, TechName = "1970s", Length = 4.2, LengthAuto = false,
                NacelleDiameter = 1.04,
                Fan = new FanSpec { Diameter = 0.78, Stages = 4, HubTipRatio = 0.40, Shaft = 1 },
                Lpc = { Stages = 0 },
                Hpc = new CompressorSpec { Name = "HPC", Stages = 9, TipDiameter = 0.60, PsiScale = 0.690, Shaft = 2 },
                Hpt = new TurbineSpec { Name = "HPT", Stages = 1, TipDiameter = 0.58, Shaft = 2 },
                Lpt = new TurbineSpec { Name = "LPT", Stages = 2, TipDiameter = 0.62, Shaft = 1 },
                Ipt = new TurbineSpec { Name = "IPT", Stages = 0, Shaft = 2 },
                Burner = { ExitTemp = 1600.0, Kind = BurnerKind.Annular, CanCount = 0, LinerLd = 2.0 },
                Afterburner = { Enabled = false, ExitTemp = 1900.0, FuelRatio = 0.022 },
                ShaftCount = 2, OverrideBpr = 0.490, Nozzle = NozzleKind.ConvergingDiverging,
            };
            list.Add(new PresetInfo {
                Key = "RD-33", Label = "RD-33（1970s 双转子低涵道比涡扇，BPR 0.49）",
                Note = "干态 SFC 低 6.7%。涵道比 0.49 是覆盖值（真机风扇直径 0.78 m 推不出这么小的涵道比）；加力喷油量已预填。",
                RealOpr = 21.0, RealThrustKN = 50.0, RealMdot = 75.5, RealSfc = 0.735 * SfcLbToSI, RealDryKg = 1055, Base = rd33
            });

            // ---------- PW1100G 级齿轮传动涡扇（技术 = 2010s，风扇 Ø2.06 m，齿轮比 3.0）
            var gtf1100 = new EngineDesignData {
                DesignName = "GTF-1100（齿轮传动涡扇）",
                Kind = EngineKind.Turbofan, TechName = "2010s", Length = 3.85, LengthAuto = false,
                NacelleDiameter = 2.15,
                Fan = new FanSpec { Diameter = 2.06, Stages = 1, HubTipRatio = 0.30, BladeCount = 18, PressureRatio = 1.10, Shaft = 1, GearRatio = 3.0, GearEta = 0.995 },
                Lpc = new CompressorSpec { Name = "LPC", Stages = 3, TipDiameter = 0.66, PsiScale = 0.720, Shaft = 1 },  // 低压压气机（风扇轴）
                Hpc = new CompressorSpec { Name = "HPC", Stages = 11, TipDiameter = 0.52, PsiScale = 0.720, Shaft = 2 },  // 高压压气机（核心轴）
                Hpt = new TurbineSpec { Name = "HPT", Stages = 2, TipDiameter = 0.52, Shaft = 2 },
                Lpt = new TurbineSpec { Name = "LPT", Stages = 5, TipDiameter = 0.66, Shaft = 1 },
                Ipt = new TurbineSpec { Name = "IPT", Stages = 0, Shaft = 2 },
                Burner = { ExitTemp = 1800.0, Kind = BurnerKind.Annular, CanCount = 0, LinerLd = 1.6 },
                Afterburner = { Enabled = false },
                ShaftCount = 2, OverrideBpr = 0.0, Nozzle = NozzleKind.Converging,
            };
            // 0.51 lb/(lbf·h) converts to about 0.0520 kg/(N·h).
            list.Add(new PresetInfo {
                Key = "GTF1100", Label = "PW1100G 级齿轮传动涡扇（GTF，风扇 Ø2.06 m，齿轮比 3.0）",
                Note = "齿轮比 3.0：低压轴约 4600 rpm、风扇约 1500 rpm。想比较直驱/齿轮传动的差别，把齿轮比改回 1 再看同一个设计点。已知偏差：模型算出的涵道比 6.8（真机 12.5）——核心机通流面积在本模型里由叶尖直径定，压不到真机那么小；推力/流量/SFC 三项是按真机标定过的。",
                RealOpr = 50.0, RealThrustKN = 110.0, RealMdot = 480.0, RealSfc = 0.51 * SfcLbToSI, RealDryKg = 2858, Base = gtf1100
            });

            // List order is the order of All and the order Get searches.
            return list;
        }
    }
    #endregion

    #region Technology eras

    /// <summary>
    /// 技术年代表：每个年代一组材料、效率与气动上限。名字以年代开头（"1970s"），
    /// <see cref="Get"/> 查不到给 null；<c>new TechLevel()</c> 按 1970s 取值。
    /// </summary>
    public class TechLevel
    {
        /// <summary>
        /// The index into this array is the era index used by every At list. Each list must have
        /// eight values in this order.
        /// </summary>
        private static readonly string[] Names = { "1940s", "1950s", "1960s", "1970s", "1980s", "1990s", "2000s", "2010s" };
        /// <summary>
        /// Filled once by the first Get call. Later calls return these same instances.
        /// </summary>
        private static TechLevel[] _all;

        public readonly string Name;
        public readonly double Year;                       // 年代中点（1970s → 1975）
        public readonly double T3Limit, T4Limit, EgtRatio;  // K；排气温上限 = EgtRatio × T4Limit
        public readonly double FarLbo, FarRich;             // 主燃区油气比：贫油熄火线 / 富油线
        public readonly double OverspeedLimit;              // 超转线（分数）
        public readonly double MaxTipMachFan, MaxTipMachComp, MaxTipMachTurb;  // 叶尖马赫（按海平面声速）
        public readonly double StallPhi, StallPhiFan, PhiHighFan, PhiHighComp, SurgeMarginReq;
        public readonly double FanEtaPol, LpcEtaPol, HpcEtaPol, HptEtaPol, LptEtaPol;
        public readonly double MechEfficiency, BurnerEta, BurnerDpRatio, NozzleEta, NozzleNprFixedMax;
        public readonly double FanPsi, CompressorPsi, TurbinePsi, TurbStagePrMax;  // 载荷系数 cp·ΔT/U²；单级落压比上限
        public readonly double ClearanceM, ClearanceRefFrac, ClearanceSens;         // 叶尖间隙 m、参考间隙/叶高、每单位间隙比的效率损失
        public readonly double ReRef, ReExponent;                                   // 雷诺数修正

        /// <summary>
        /// Builds a fresh 1970s instance, separate from the one that Get returns.
        /// </summary>
        public TechLevel() : this(3) { }

        private TechLevel(int i)
        {
            Name = Names[i];
            Year = 1945 + 10 * i;
            T3Limit = At(i, 620, 700, 780, 850, 900, 950, 990, 1040);
            T4Limit = At(i, 1100, 1200, 1350, 1650, 1750, 1850, 1950, 2000);
            EgtRatio = At(i, 0.88, 0.84, 0.80, 0.76, 0.73, 0.70, 0.68, 0.66);
            FarLbo = At(i, 0.010, 0.009, 0.008, 0.007, 0.0065, 0.006, 0.0055, 0.005);
            FarRich = At(i, 0.036, 0.038, 0.040, 0.044, 0.046, 0.048, 0.050, 0.052);
            OverspeedLimit = At(i, 1.02, 1.03, 1.04, 1.05, 1.06, 1.07, 1.08, 1.09);
            MaxTipMachFan = At(i, 1.10, 1.20, 1.30, 1.40, 1.45, 1.50, 1.55, 1.55);
            MaxTipMachComp = At(i, 1.00, 1.15, 1.30, 1.40, 1.45, 1.50, 1.55, 1.60);
            MaxTipMachTurb = At(i, 0.95, 1.05, 1.15, 1.25, 1.30, 1.35, 1.40, 1.45);
            StallPhi = At(i, 0.38, 0.36, 0.34, 0.32, 0.31, 0.30, 0.29, 0.28);
            StallPhiFan = At(i, 0.36, 0.34, 0.32, 0.30, 0.29, 0.28, 0.27, 0.26);
            PhiHighFan = At(i, 0.70, 0.72, 0.74, 0.76, 0.78, 0.80, 0.80, 0.80);
            PhiHighComp = At(i, 0.65, 0.67, 0.69, 0.71, 0.73, 0.75, 0.75, 0.75);
            SurgeMarginReq = At(i, 0.25, 0.22, 0.20, 0.18, 0.16, 0.15, 0.14, 0.12);
            FanEtaPol = At(i, 0.82, 0.84, 0.86, 0.88, 0.895, 0.905, 0.915, 0.925);
            LpcEtaPol = At(i, 0.82, 0.84, 0.86, 0.88, 0.89, 0.90, 0.91, 0.92);
            HpcEtaPol = At(i, 0.835, 0.855, 0.875, 0.90, 0.905, 0.91, 0.915, 0.92);
            HptEtaPol = At(i, 0.83, 0.845, 0.86, 0.89, 0.90, 0.905, 0.91, 0.915);
            LptEtaPol = At(i, 0.85, 0.865, 0.88, 0.905, 0.915, 0.92, 0.925, 0.93);
            MechEfficiency = At(i, 0.97, 0.975, 0.98, 0.985, 0.99, 0.99, 0.995, 0.995);
            BurnerEta = At(i, 0.96, 0.97, 0.98, 0.985, 0.99, 0.99, 0.995, 0.995);
            BurnerDpRatio = At(i, 0.08, 0.07, 0.06, 0.05, 0.045, 0.04, 0.04, 0.035);
            NozzleEta = At(i, 0.94, 0.95, 0.96, 0.97, 0.975, 0.98, 0.98, 0.985);
            NozzleNprFixedMax = At(i, 3, 3, 3, 4, 4, 4, 5, 5);
            FanPsi = At(i, 0.16, 0.18, 0.20, 0.22, 0.24, 0.26, 0.28, 0.30);
            CompressorPsi = At(i, 0.14, 0.155, 0.17, 0.20, 0.22, 0.24, 0.26, 0.28);
            TurbinePsi = At(i, 1.3, 1.4, 1.5, 1.65, 1.8, 1.95, 2.1, 2.25);
            TurbStagePrMax = At(i, 1.9, 2.1, 2.3, 2.5, 2.8, 3.1, 3.4, 3.7);
            ClearanceM = At(i, 0.0012, 0.0010, 0.0008, 0.0006, 0.0005, 0.0004, 0.00035, 0.0003);
            ClearanceRefFrac = At(i, 0.020, 0.018, 0.016, 0.014, 0.012, 0.011, 0.010, 0.010);
            ClearanceSens = At(i, 1.6, 1.6, 1.5, 1.5, 1.4, 1.4, 1.3, 1.3);
            ReRef = At(i, 3e5, 3e5, 2.5e5, 2.5e5, 2e5, 2e5, 2e5, 2e5);
            ReExponent = 0.2;
        }

        /// <summary>
        /// Selects the i-th value from the era list. Only the private constructor calls it, with
        /// indexes 0..7.
        /// </summary>
        private static double At(int i, params double[] byEra) { return byEra[i]; }

        /// <summary>按年代名取（不分大小写）；不认识的名字给 null。</summary>
        public static TechLevel Get(string name)
        {
            if (_all == null)
            {
                var all = new TechLevel[Names.Length];
                for (int i = 0; i < all.Length; i++) all[i] = new TechLevel(i);
                _all = all;
            }
            // Compares names case-insensitively. A null or unknown name matches nothing and
            // returns null.
            foreach (var t in _all)
                if (string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }

        /// <summary>
        /// 这个年代普通轴对称进气道的总压恢复：亚声速 0.95~0.99，超声速按 1−k·(M−1)^1.35 折减
        /// （k 随年代从 0.10 降到 0.07）；1970 年前的材料在 Ma2.6 以上扛不住进气总温，再往下掉。
        /// </summary>
        public double IntakeTpr(double mach)
        {
            // k runs from 0 for the 1940s (1945) to 1 at 2015. For the 1970s, k = 30/70 = 0.4286,
            // giving a subsonic recovery of 0.967; at Mach 2 the factor is 1−0.0871, which gives
            // 0.883.
            double k = (Year - 1945.0) / 70.0;
            double tpr = 0.95 + 0.04 * k;
            if (mach > 1.0) tpr *= 1.0 - (0.10 - 0.03 * k) * Math.Pow(mach - 1.0, 1.35);
            // This applies only to eras whose midpoint year is before 1970 (the 1940s–1960s). At
            // Mach 3 it multiplies recovery by a further 0.88.
            if (Year < 1970 && mach > 2.6) tpr *= 1.0 - 0.3 * (mach - 2.6);
            // The floor keeps the recovery positive even at extreme Mach.
            return Math.Max(tpr, 0.05);
        }
    }
    #endregion
}
