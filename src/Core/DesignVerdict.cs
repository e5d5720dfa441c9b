/*
 * Turns a design, its design-point solve and an optional check report into a headline, a worst
 * level and plain-language detail lines. Of works through early exits for a missing design, a
 * failed solve and zero thrust or flow. It then appends lines in a fixed order: performance, paper
 * versus solved thrust, thermal, intake and nozzle limits, size and slenderness, and at most three
 * non-OK findings. Describe folds the headline and the first line into one string for a collapsed
 * row.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GaldeRo.Core
{
    /// <summary>
    /// 设计判据白话正文：把 DesignCheck 的工况与四检项翻成三栏可以摆出来的话。
    ///
    /// 为什么单开一个类：DesignCheck 产出的是带等级的 Finding 列表，"设计判据"
    /// 三栏只是在它外面套一层排序与措辞——把表面逻辑抽干净，IMGUI 层才不用再长一倍缩进。
    /// 这里不碰 UnityEngine，编辑器测试直接跑。
    /// </summary>
    public sealed class DesignVerdict
    {
        /// <summary>一句可以判生死的话：能不能飞，哪几条不合格。</summary>
        public string Headline = "";
        /// <summary>白话明细，供下拉三栏正文：每条一句。</summary>
        public List<string> Lines = new List<string>();
        /// <summary>FAIL / WARN / OK：整机最坏等级，界面据此定主色。</summary>
        public string Worst = "OK";

        /// <summary>
        /// 从设计与它在设计点的求解结果汇流成正文。
        ///
        /// 解释的是"为什么"：推力为什么这么大、总压比为什么定在这里、热端卡在哪。
        /// 末尾最多列出三条非 OK 的判据条目，其余只报条数。
        /// </summary>
        public static DesignVerdict Of(EngineDesignData d, OffDesignResult p, CheckReport rep, double paperThrust = double.NaN)
        {
            var v = new DesignVerdict();
            // Each early exit returns before the report is read, so its Worst comes only from the
            // literal set in that branch.
            if (d == null)
            {
                v.Headline = Loc.T("还没有设计", "No design yet");
                v.Worst = "WARN";
                return v;
            }
            if (p == null || !p.Ok)
            {
                v.Headline = Loc.T("这台机器算不出来，先看左边那几条错误",
                    "This engine does not solve; start with the errors on the left");
                v.Worst = "FAIL";
                // A failed solve contributes its error strings as the detail lines; a null solve
                // leaves Lines empty.
                if (p != null) foreach (var e in p.Errors) v.Lines.Add(e);
                return v;
            }
            // The report's level is taken here, but the zero-thrust branch below still forces FAIL
            // whatever the report said.
            if (rep != null) v.Worst = rep.Worst;

            // Written as negated comparisons so NaN thrust or flow also lands here, not just zero
            // or negative values.
            if (!(p.NetThrust > 0) || !(p.MdotAir > 0))
            {
                v.Headline = Loc.T("这台机器还没有成形：推力或进气是 0，先填风扇直径与设计点",
                    "This engine is not formed yet: thrust or inlet flow is zero, so set the fan diameter and the design point first");
                v.Worst = "FAIL";
                v.Lines.Add(string.Format(Loc.T(
                    "实算推力 {0:F1} kN｜进气 {1:F2} kg/s：这两个是 0 就说明没有做功能量",
                    "Solved thrust {0:F1} kN | inlet flow {1:F2} kg/s: zero in either means there is no working energy"),
                    p.NetThrust / 1000.0, p.MdotAir));
                return v;
            }

            // A null report gives zero failures and zero warnings, which selects the all-pass
            // headline.
            int fails = rep != null ? rep.Fails.Count : 0;
            int warns = rep != null ? rep.Warns.Count : 0;
            if (fails > 0)
                v.Headline = string.Format(Loc.T("现在飞不起来：{0} 条不合格、{1} 条要留意",
                    "It will not fly: {0} failures, {1} warnings"), fails, warns);
            else if (warns > 0)
                v.Headline = string.Format(Loc.T("能飞，但有 {0} 处要留意", "It flies, with {0} things to watch"), warns);
            else v.Headline = Loc.T("能飞，判据全过", "It flies; every criterion passes");

            v.Lines.Add(string.Format(Loc.T(
                "性能：设计点 {0:F1} kN｜耗油率 {1:F4}｜总压比 {2:F2}",
                "Performance: design point {0:F1} kN | SFC {1:F4} | overall pressure ratio {2:F2}"),
                p.NetThrust / 1000.0, p.Sfc, p.Opr));

            // paperThrust is in N like NetThrust, and the NaN default, zero and negatives skip the
            // line. Example: paper 80000 N and solved 76000 N give rel = -0.05, outside the 3%
            // band, so the line shows 80.0 kN, 76.0 kN (-5.0%).
            if (paperThrust > 0 && GasState.IsFinite(paperThrust))
            {
                double rel = (p.NetThrust - paperThrust) / paperThrust;
                if (System.Math.Abs(rel) > 0.03)
                    v.Lines.Add(string.Format(Loc.T(
                        "纸面 {0:F1} kN，满油门实飞 {1:F1} kN（{2:+0.0;-0.0}%）：差在满油门这条路上喉道或风扇先到限，不是算错",
                        "Paper {0:F1} kN, full-throttle in flight {1:F1} kN ({2:+0.0;-0.0}%): on the full-throttle path the throat or the fan runs out first; this is not a miscalculation"),
                        paperThrust / 1000.0, p.NetThrust / 1000.0, 100.0 * rel));
            }

            if (!d.HasFan && p.NetThrust < 20000)
                v.Lines.Add(Loc.T(
                    "推力偏小：涡喷靠加大直径最有效，加级数只加长不加直径",
                    "Thrust too low: on a turbojet a larger diameter helps most; more stages only add length, not diameter"));

            double t4lim = d.Tech != null ? d.Tech.T4Limit : 0;
            string t4note = t4lim > 0 && p.T4 > t4lim * 0.98 ? Loc.T("（贴上限）", " (on the limit)") : "";
            v.Lines.Add(string.Format(Loc.T(
                "热力：涡前 {0:F0} K{1}｜涡轮后 {2:F0} K｜转速 {3:F0}%",
                "Thermal: turbine inlet {0:F0} K{1} | turbine exit {2:F0} K | speed {3:F0}%"),
                p.T4, t4note, p.T5, p.N1Pct));
            if (t4note.Length > 0)
                v.Lines.Add(string.Format(Loc.T(
                    "涡前温度贴着材料上限（{0:F0} K）：想再多就换代（材料）或减级数，别硬推",
                    "Turbine inlet sits on the material limit ({0:F0} K): to go higher, change era (materials) or drop stages; do not force it"),
                    t4lim));

            if (p.IntakeLimited)
                v.Lines.Add(Loc.T(
                    "进气道供不上这么多气：进气量被喉道压下来了，加大捕获直径或提高喉道比",
                    "The intake cannot feed that much air: the throat is capping the flow, so enlarge the capture diameter or raise the throat ratio"));
            if (p.NozzleCapped)
                v.Lines.Add(Loc.T(
                    "喷管喉道过不去这股气：加大 A8 或减少加力油气比",
                    "The nozzle throat cannot pass this flow: open A8 or lean the afterburner"));
            // A8OpenRatio is a ratio to the needed area, so 1.20 is shown as 20% too open.
            if (p.A8OpenRatio > 1.15)
                v.Lines.Add(string.Format(Loc.T(
                    "喷口开得比需要的大 {0:P0}：落压比白掉，压力推力丢了",
                    "The nozzle is {0:P0} open beyond what is needed: pressure ratio is wasted and pressure thrust is lost"),
                    p.A8OpenRatio - 1.0));

            // An exception from the mass estimate is treated as zero mass, which drops the size
            // line instead of aborting the whole verdict.
            double mass = 0; try { mass = MassCost.Estimate(d).TotalDry; } catch { mass = 0; }
            double len = d.EffectiveLength;
            // The maximum diameter is the fan diameter on fan engines and the inlet diameter
            // otherwise, so a turbojet's slenderness is measured against its inlet.
            double dia = d.HasFan && d.Fan != null ? d.Fan.Diameter : d.InletDiameter;
            if (mass > 0 && dia > 0)
                v.Lines.Add(string.Format(Loc.T("尺寸：长 {0:F2} m｜最大 Ø{1:F2} m｜{2:F0} kg",
                    "Size: {0:F2} m long | max dia {1:F2} m | {2:F0} kg"), len, dia, mass));
            // Example: 4.2 m long on a 0.5 m diameter gives 8.4, which is over 8 and adds the
            // line.
            if (len > 0 && dia > 0 && len / dia > 8)
                v.Lines.Add(string.Format(Loc.T("长径比 {0:F1}：细长得离谱，减级数或加大直径",
                    "Length/diameter {0:F1}: absurdly slender; drop stages or enlarge the diameter"), len / dia));

            // 非 OK 的判据条最多列出三条，其余只报条数。
            if (rep != null && rep.Findings.Count > 0)
            {
                var notes = new List<Finding>();
                // Report order is kept. With five non-OK findings, three Watch lines are added and
                // then "2 more".
                foreach (var f in rep.Findings) if (f.LevelValue != "OK") notes.Add(f);
                if (notes.Count == 0)
                    v.Lines.Add(Loc.T("判据：全部通过", "Criteria: all pass"));
                else
                {
                    int shown = 0;
                    foreach (var f in notes)
                    {
                        v.Lines.Add(Loc.T("要留意：", "Watch:") + f.Message);
                        if (++shown >= 3) break;
                    }
                    if (notes.Count > 3)
                        v.Lines.Add(string.Format(Loc.T("……还有 {0} 条，见判据页", "... {0} more on the criteria page"), notes.Count - 3));
                }
            }
            return v;
        }

        /// <summary>折叠行用的一句话：结论加第一条明细，让下拉折叠时仍有判断依据。</summary>
        public string Describe()
        {
            // The first detail line is normally the performance line. After a zero-thrust exit it
            // is the thrust and flow line instead, and after a failed solve it is the first error.
            var sb = new StringBuilder();
            sb.Append(Headline);
            if (Lines.Count > 0) sb.Append("｜").Append(Lines[0]);
            return sb.ToString();
        }
    }
}
