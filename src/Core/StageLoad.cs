/*
 * Summarises per-stage temperature rise from a list of stage rows. Of groups rows by Part in
 * first-seen order and computes each stage's share of its part's total rise and its ratio to that
 * part's mean. It also keeps report-wide maxima for the heaviest stage and the largest
 * peak-to-trough ratio, and it records the first mass-flow drop. Headline and Describe turn those
 * fields into localised text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GaldeRo.Core
{
    /// <summary>
    /// 逐级负荷：逐级数据里每一级吃了多少温升。
    /// 最重级相对平均级的倍数越大，级间负荷越不平衡，喘振会先在那一级出现。
    /// 纯计算。
    /// </summary>
    public class StageLoadRow
    {
        public string Part = "";
        public int Index;
        public double DeltaT;
        public double Share;
        public double VsMean;
        public double Pi;
        public double MassFlow;
        /// <summary>这一级的质量流比上一级少了 0.5% 以上（放气）。</summary>
        public bool BleedHere;
    }

    public sealed class StageLoadReport
    {
        public bool Ok;
        public string Failure = "";
        public List<StageLoadRow> Rows = new List<StageLoadRow>();
        /// <summary>最重级相对平均级的倍数。</summary>
        public double WorstVsMean = 1.0;
        public string WorstStage = "";
        public double PeakToTrough = 1.0;
        public string PeakToTroughPart = "";
        /// <summary>第一次出现放气的那一级的 Index；没放气就是 0。</summary>
        public int BleedStage;
        public double BleedFlow;

        public static StageLoadReport Of(List<StageRow> stages)
        {
            var r = new StageLoadReport();
            if (stages == null || stages.Count == 0)
            {
                r.Ok = false;
                r.Failure = Loc.T("没有逐级数据：这个结果不是从级进级出的部件网络算出来的",
                    "No per-stage data: this result did not come from the stage-by-stage component network");
                return r;
            }

            // The order list keeps the sequence in which parts first appear, and the per-part loop
            // below follows it.
            var byPart = new Dictionary<string, List<StageRow>>();
            var order = new List<string>();
            for (int i = 0; i < stages.Count; i++)
            {
                StageRow s = stages[i];
                if (s == null) continue;
                string part = s.Part ?? "";
                if (!byPart.ContainsKey(part))
                {
                    byPart[part] = new List<StageRow>();
                    order.Add(part);
                }
                byPart[part].Add(s);
            }

            for (int p = 0; p < order.Count; p++)
            {
                List<StageRow> rows = byPart[order[p]];
                if (rows.Count == 0) continue;
                double sum = 0, peakDt = 0, troughDt = double.MaxValue;
                int peakIx = -1;
                for (int i = 0; i < rows.Count; i++)
                {
                    double dt = rows[i].TOut - rows[i].TIn;
                    // A negative or non-finite rise counts as zero, both in these totals and in
                    // the rows built below.
                    if (!GasState.IsFinite(dt) || dt < 0) dt = 0;
                    sum += dt;
                    if (dt > peakDt) { peakDt = dt; peakIx = i; }
                    if (dt < troughDt) troughDt = dt;
                }
                double mean = sum / rows.Count;
                if (troughDt == double.MaxValue) troughDt = 0;
                for (int i = 0; i < rows.Count; i++)
                {
                    StageRow s = rows[i];
                    double dt = s.TOut - s.TIn;
                    if (!GasState.IsFinite(dt) || dt < 0) dt = 0;

                    var row = new StageLoadRow();
                    row.Part = s.Part ?? "";
                    row.Index = s.Index;
                    row.DeltaT = dt;
                    row.Share = sum > 1e-9 ? dt / sum : 0;
                    // Example: rises of 30, 40 and 50 K give a sum of 120 and a mean of 40, so the
                    // 50 K stage has Share 0.417 and VsMean 1.25.
                    row.VsMean = mean > 1e-9 ? dt / mean : 0;
                    row.Pi = s.Pi;
                    row.MassFlow = s.MassFlow;
                    if (i > 0)
                    {
                        double prevMdot = rows[i - 1].MassFlow;
                        // Bleed is compared only against the previous stage of the same part. 20
                        // kg/s followed by 19.8 kg/s is below 19.9 and marks 0.2 kg/s of bleed.
                        // Only the first such drop in the whole report sets BleedStage and
                        // BleedFlow.
                        if (prevMdot > 1e-6 && s.MassFlow < prevMdot * 0.995)
                        {
                            row.BleedHere = true;
                            if (r.BleedStage == 0) { r.BleedStage = s.Index; r.BleedFlow = prevMdot - s.MassFlow; }
                        }
                    }
                    r.Rows.Add(row);
                    // WorstVsMean starts at 1.0, so a stage is recorded only when it is above its
                    // own part's mean, and with perfectly even loading WorstStage stays empty. The
                    // comparison spans all parts.
                    if (mean > 1e-9 && row.VsMean > r.WorstVsMean)
                    {
                        r.WorstVsMean = row.VsMean;
                        r.WorstStage = string.Format(CultureInfo.InvariantCulture, Loc.T("{0} 第 {1} 级", "{0} stage {1}"),
                            row.Part, row.Index);
                    }
                }
                // Needs at least two stages and a nonzero lightest rise, so a part with any
                // zero-rise stage is skipped. In the 30/40/50 K example the ratio is 50/30 ≈ 1.67.
                if (troughDt > 1e-9 && rows.Count >= 2)
                {
                    double r2 = peakDt / troughDt;
                    if (r2 > r.PeakToTrough)
                    {
                        r.PeakToTrough = r2;
                        r.PeakToTroughPart = string.Format(CultureInfo.InvariantCulture, Loc.T("{0} 第 {1} 级", "{0} stage {1}"),
                            rows[peakIx].Part, rows[peakIx].Index);
                    }
                }
            }
            // Ok is false only when every entry was null, since each non-null entry produces an
            // output row.
            r.Ok = r.Rows.Count > 0;
            if (!r.Ok) r.Failure = Loc.T("逐级数据里没有可用的级", "No usable stage in the per-stage data");
            return r;
        }

        /// <summary>一句结论：级间负荷是否均衡。</summary>
        public string Headline()
        {
            if (!Ok) return Failure;
            // Above 2.2 times the mean is reported as unbalanced, above 1.6 as heavy but within
            // trim, and anything else as even.
            if (WorstVsMean > 2.2)
                return string.Format(CultureInfo.InvariantCulture,
                    Loc.T("{0} 吃了平均级的 {1:F2} 倍温升：级间负荷没配平，喘振会先在那一级出现",
                        "{0} takes {1:F2}x the average stage temperature rise: loading is not balanced, surge will start at that stage"),
                    WorstStage, WorstVsMean);
            if (WorstVsMean > 1.6)
                return string.Format(CultureInfo.InvariantCulture,
                    Loc.T("{0} 吃了平均级的 {1:F2} 倍温升：偏重，但还在真机的配平范围里",
                        "{0} takes {1:F2}x the average stage temperature rise: heavy, still within real-engine trim"),
                    WorstStage, WorstVsMean);
            return string.Format(CultureInfo.InvariantCulture,
                Loc.T("级间负荷均匀（最重一级 {0:F2} 倍平均）", "Stage loading is even (heaviest stage {0:F2}x average)"),
                WorstVsMean);
        }

        /// <summary>逐级负荷的文字描述：结论、最重/最轻比、放气位置。</summary>
        public string Describe()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(Headline());
            // The peak-to-trough clause appears only when some part produced a ratio above 1 and
            // therefore a label.
            if (Ok && PeakToTrough > 1.0 && PeakToTroughPart.Length > 0)
                sb.Append(string.Format(CultureInfo.InvariantCulture,
                    Loc.T("；最重 {0}，最重/最轻 {1:F2}", "; heaviest {0}, heaviest/lightest {1:F2}"),
                    PeakToTroughPart, PeakToTrough));
            // A BleedStage of 0 means no bleed was found, and the clause is omitted.
            if (BleedStage > 0)
                sb.Append(string.Format(CultureInfo.InvariantCulture,
                    Loc.T("；第 {0} 级后放气 {1:F2} kg/s", "; bleeding {1:F2} kg/s after stage {0}"),
                    BleedStage, BleedFlow));
            return sb.ToString();
        }
    }
}
