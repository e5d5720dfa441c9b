/*
 * Per-structure checks for the intake, the inlet flow assumption, the flow path through each
 * rotor, windmilling, nozzle pressure ratio, nozzle geometry and petals. CheckFlowPath estimates
 * inlet temperature and pressure for the fan and each compressor. It uses stage rows when present
 * and overall ratios otherwise, turns design rpm into tip speed, and hands each rotor to
 * CheckRotor. The nozzle checks combine the view's nozzle flags with the design's nozzle kind.
 * CheckNozzleGeometry also re-solves the design point when an afterburner is enabled and finishes
 * with the vectoring check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaldeRo.Core
{
    /// <summary>
    /// 出厂前验收器（逐结构判据部分）。管的是相容性：单机会转起来、推力算得出有什么用，
    /// 零件装不装得进去、转起来会不会裂才是验收器的事。
    /// 只读快照，不改任何东西。
    /// </summary>
    public static partial class Criteria
    {
        /// <summary>设计结果里某转子的设计转速（shaft → rpm）。0 = 不认识。</summary>
        static double DesignRpm(EngineDesignData d, int shaft)
        {
            // Shaft speeds are computed for a 288.15 K inlet. An unknown shaft gives 0, which
            // makes the tip speed 0 so CheckRotor returns nothing.
            double rpm;
            return Cycle.DesignShaftSpeeds(d, 288.15).TryGetValue(shaft, out rpm) ? rpm : 0.0;
        }

        /// <summary>
        /// 进气道判据：形式与设计马赫是否相配、设计点与亚声速段的总压恢复、
        /// 喉道与捕获面积、抽气比例、可调几何是否有意义以及这个年代造不造得出。
        /// </summary>
        public static List<Finding> CheckIntake(EngineDesignData d)
        {
            var o = new List<Finding>();
            if (d == null) return o;
            // A missing intake or tech level is replaced by defaults, so these checks still run on
            // a bare design.
            var ik = d.Intake != null ? d.Intake.Resolved() : new IntakeSpec().Resolved();
            var tech = d.Tech ?? new TechLevel();
            double m = d.DesignMach;
            double rec = Intake.Recovery(ik, tech, m);
            // Recovery is taken at the design Mach and again at Ma 0.9, which gives the subsonic
            // figure shown in the OK line.
            double recSub = Intake.Recovery(ik, tech, 0.9);
            // A non-empty mismatch text from Intake replaces the OK line with a warning.
            string mis = Intake.Mismatch(d, ik);
            if (!string.IsNullOrEmpty(mis))
            {
                // 错配只报 WARN，不判 FAIL
                o.Add(new Finding("intake.kind", "WARN", mis, 0, 0, "", ""));
            }
            else
            {
                o.Add(new Finding("intake.kind", "OK",
                    string.Format(Loc.T("{0}进气道：Ma {1:F2} 设计点恢复 {2:F3}（亚声速段 {3:F3}）", "{0} intake: recovery {2:F3} at the Ma {1:F2} design point (subsonic {3:F3})"), IntakeSpec.KindName(ik.Kind), m, rec, recSub),
                    0, 0, "", ""));
            }
            // Diameters are recovered from areas as sqrt(4A/π), so a 0.5 m² throat prints as ⌀0.80
            // m.
            double thr = Intake.ThroatAreaOf(d), mdotU = Intake.CaptureAreaOf(d);
            o.Add(new Finding("intake.area", "OK",
                string.Format(
                    Loc.T("喉道 ⌀{0:F2} m（{1:F3} m²）｜捕捉 ⌀{2:F2} m｜喉道/捕获 {3:F2}", "Throat dia {0:F2} m ({1:F3} m2), capture dia {2:F2} m, throat/capture {3:F2}"),
                    Math.Sqrt(4.0 * thr / Math.PI), thr, Math.Sqrt(4.0 * mdotU / Math.PI), ik.ThroatRatio),
                0, 0, "", ""));
            if (ik.BleedFrac > 0)
            {
                // Any bleed adds a finding, and more than 10% warns.
                string bsev = ik.BleedFrac > 0.10 ? "WARN" : "OK";
                o.Add(new Finding("intake.bleed", bsev, string.Format(Loc.T("抽气 {0:P0}：这部分气不参与做功，进气道喘振裕度会好一些（本模型只折流量、不给裕度好处）", "Bleed {0:P0}: that air does no work, and a real intake gains surge margin from it (this model only discounts the flow)"), ik.BleedFrac), 0, 0, "", ""));
            }
            if (ik.VariableGeometry)
            {
                // Only ramp and cone intakes can use variable geometry; for the other kinds the
                // switch just warns.
                bool variable = ik.Kind == IntakeKind.Ramp || ik.Kind == IntakeKind.Cone;
                // Variable geometry counts as buildable from tech year 1960 on, and a design
                // without a tech level counts as not buildable.
                bool lev = d != null && d.Tech != null && d.Tech.Year >= 1960;
                if (!variable)
                {
                    o.Add(new Finding("intake.vg", "WARN", Loc.T("可调几何只对二维斜板与锥体有意义：皮托与轴对称没有可动压缩面，这个开关现在不起作用", "Variable geometry only means something for a 2D ramp or a cone: a pitot or an axisymmetric intake has no moving compression surface, so this switch does nothing"), 0, 0, "", ""));
                }
                else
                {
                    // The OK text quotes a start Mach of 1.2 and 18% full travel, both written
                    // into the message itself.
                    o.Add(new Finding("intake.vg", lev ? "OK" : "WARN",
                        lev
                            ? string.Format(Loc.T("可调压缩面：Ma {0:F2} 起收窄喉道，全行程收 {1:P0}；作动系统按捕获面积计入重量与造价", "Variable ramp: the throat narrows from Ma {0:F2}, {1:P0} over the full travel; actuators are counted in mass and cost by capture area"), 1.2, 0.18)
                            : string.Format(Loc.T("{0} 造不出可调压缩面：这个年头只有固定式进气口，飞行中动的机构要液压与作动筒，重量与工艺都不到。设计里留着它不会报错，但别指望那个年代真有这本事", "{0} could not build a variable ramp: that era had fixed intakes only, and a mechanism that moves in flight needs hydraulics and actuators that mass and tooling could not deliver. Leaving it in raises no error, but do not expect that era to have it"), d != null && d.Tech != null ? d.Tech.Name : Loc.T("这个年代", "this era")),
                        0, 0, "", ""));
                }
            }
            return o;
        }

        /// <summary>
        /// 进气道流量假设判据。本模型按面马赫固定 0.5 算流量，只适用于亚声速进气道；
        /// 设计马赫超过 1.2 就是在这个假设外面算超声速工况，报这一条。
        /// </summary>
        public static List<Finding> CheckInletAssumption(EngineDesignData design)
        {
            var o = new List<Finding>();
            // A null design reads as Mach 0 and produces no finding.
            double m = design != null ? design.DesignMach : 0;
            // Above Ma 1.2 warns. At or below it, an OK is added only when both design altitude
            // and Mach are positive, so a static sea-level design gets nothing.
            if (m > 1.2)
            {
                o.Add(new Finding("inlet.supersonic", "WARN",
                    string.Format(Loc.T("设计马赫 {0:F2} 属于超声速：本模型按面马赫固定 0.5 算流量，只适用于亚声速进气道，", "Design Mach {0:F2} is supersonic: this model fixes face Mach at 0.5 to get flow, which only holds for subsonic intakes,") +
                    Loc.T("超声速时进气道捕获面积与喉道会限制进气，这一点的流量和推力偏乐观", "at supersonic speed capture area and throat limit the flow, so this flow and thrust read optimistic"), m), 0, 0, "", ""));
            }
            else if (design != null && design.DesignAlt > 0 && m > 0)
            {
                o.Add(new Finding("inlet.subsonic", "OK",
                    string.Format(Loc.T("设计点马赫 {0:F2}，面马赫固定 0.5 的换算流量假设成立", "Design Mach {0:F2}: the fixed 0.5 face Mach flow assumption holds"), m), 0, 0, "", ""));
            }
            return o;
        }

        /// <summary>逐个转子的流通判据：风扇、低压与高压压气机各跑一遍 <see cref="CheckRotor"/>。</summary>
        public static List<Finding> CheckFlowPath(EngineDesignData design, ResultView v, TechLevel tech)
        {
            var o = new List<Finding>();
            // 各部件的叶尖直径都取自 design。

            double mdotCore = v.Get("mdot_core"), mdotAir = v.Get("mdot_air");
            // Non-positive FPR and OPR read as 1 and T1 as 288 K, which keeps the estimates below
            // defined.
            double fpr = v.Get("fpr") > 0 ? v.Get("fpr") : 1.0;
            double opr = v.Get("opr") > 0 ? v.Get("opr") : 1.0;
            double t1 = v.Get("T1") > 0 ? v.Get("T1") : 288;
            double p3 = v.Get("P3");

            // 核心流道入口静压 ≈ P3 / OPR（近似：核心静压回落到压气机进口附近）
            double pCore = p3 > 0 ? p3 / Math.Max(opr, 1e-6) : 0;

            // 逐级行按部件归组，取首级的进口状态
            var rowsByPart = new Dictionary<string, List<StageRow>>();
            // Stage rows are grouped by Part so each compressor can take the inlet state of its
            // first row.
            foreach (var s in v.Stages)
            {
                if (!rowsByPart.ContainsKey(s.Part)) rowsByPart[s.Part] = new List<StageRow>();
                rowsByPart[s.Part].Add(s);
            }

            // A shaft with no speed entry counts as 100%.
            Func<int, double> npctOf = (int shaft) => {
                double x;
                return v.Npct.TryGetValue(shaft, out x) ? x : 100.0;
            };

            // 风扇
            if (design.HasFan && design.Fan.Diameter > 0)
            {
                        // Tip speed is π·D·rpm·(n%/100)/60, so a 1.2 m fan at 6000 rpm and 100%
                        // turns at about 377 m/s. The fan is checked with total air flow at T1 and
                        // the core pressure estimate.
                        double u = Math.PI * design.Fan.Diameter * DesignRpm(design, design.Fan.Shaft) * (npctOf(design.Fan.Shaft) / 100.0) / 60;
                o.AddRange(CheckRotor(Loc.T("风扇", "fan"), mdotAir, t1, pCore, design.Fan.Diameter, design.Fan.HubTipRatio, u, npctOf(design.Fan.Shaft), tech, "fan"));
            }

            // 低/高压压气机
            int nLpc = Math.Max(design.Lpc.Stages, 0);
            int nHpc = Math.Max(design.Hpc.Stages, 0);
            // stagePi is the pressure ratio beyond the fan, and lpcShare is the LPC fraction of
            // compressor stages. For example, OPR 20, FPR 2 and 3 of 12 stages give 10 and 0.25.
            double stagePi = Math.Max(opr / Math.Max(fpr, 1e-6), 1.0);
            double lpcShare = (nLpc + nHpc) > 0 ? (double)nLpc / (double)(nLpc + nHpc) : 0.0;

            var comps = new[] { design.Lpc, design.Hpc };
            var names = new[] { "LPC", "HPC" };
            for (int i = 0; i < 2; i++)
            {
                CompressorSpec c = comps[i];
                string nm = names[i];
                if (c.Stages <= 0) continue;

                double tIn, pIn;
                List<StageRow> rows;
                // Stage rows supply the actual first-stage inlet state when present.
                if (rowsByPart.TryGetValue(nm, out rows) && rows.Count > 0)
                {
                    tIn = rows[0].TIn;
                    pIn = rows[0].PIn;
                }
                else if (i == 0)
                {
                    // Without rows, the LPC starts at T2 (or T1) and at pCore times FPR.
                    tIn = v.Get("T2") > 0 ? v.Get("T2") : t1;
                    pIn = pCore * fpr;
                }
                else
                {
                    // Without rows, the HPC inlet temperature is 85% of T3 (or of T1). Its
                    // pressure is scaled by stagePi to the power lpcShare, which is 10^0.25 ≈ 1.78
                    // in the example above.
                    tIn = ((v.Get("T3") > 0 ? v.Get("T3") : t1) * 0.85);
                    pIn = pCore * fpr * Math.Pow(stagePi, lpcShare);
                }

                double u = Math.PI * c.TipDiameter * DesignRpm(design, c.Shaft) * (npctOf(c.Shaft) / 100.0) / 60;
                // Both compressors are checked with core flow and the compressor limits.
                o.AddRange(CheckRotor(nm, mdotCore, tIn, pIn, c.TipDiameter, c.HubTipRatio, u, npctOf(c.Shaft), tech, "comp"));
            }

            return o;
        }

        /// <summary>停车风车判据：报风车状态下的推力（负值即阻力）。</summary>
        public static List<Finding> CheckWindmill(ResultView v)
        {
            // Only views flagged as windmilling yield a finding.
            if (!v.Num.ContainsKey("windmill") || v.Get("windmill") < 0.5) return new List<Finding>();
            var o = new List<Finding>();
            // 停车风车时推力为负（阻力），这里给出提示。
            double th = v.Get("thrust");
            o.Add(new Finding("windmill", "OK", string.Format(Loc.T("停车风车：{0:F1} kN（负值即阻力）", "Windmilling at cutoff: {0:F1} kN (negative is drag)"), th / 1000.0), th / 1000.0, 0, "", ""));
            return o;
        }

        // --- 喷管判据 ---

        /// <summary>
        /// 核心喷管压比判据。压比 &lt; 1 是出口倒流（FAIL）；
        /// 固定收敛喷管超过这个年代的压比上限时欠膨胀损失明显（WARN）。
        /// </summary>
        public static List<Finding> CheckNozzle(ResultView v, EngineDesignData design, TechLevel tech)
        {
            var o = new List<Finding>();
            // p_amb exists only when Evaluate could derive it; without it, or without P5, nothing
            // is reported.
            double pAmb = v.Get("p_amb");
            double p5 = v.Get("P5");
            if (pAmb > 0 && p5 > 0)
            {
                double npr = p5 / pAmb;
                // NPR<1：出口倒流
                if (npr < 1.0)
                    o.Add(new Finding("nozzle.reverse", "FAIL", string.Format(Loc.T("核心喷管压比 {0:F2} < 1：出口倒流", "Core nozzle pressure ratio {0:F2} below 1: the exit flows backwards"), npr), npr, 1.0, "-", ""));
                else
                {
                    // Only a fixed converging nozzle has a pressure ratio cap; other kinds get
                    // 1e9, so they never warn.
                    double nMax = design.Nozzle == NozzleKind.Converging ? tech.NozzleNprFixedMax : 1e9;
                    string nsev = npr > nMax ? "WARN" : "OK";
                    var nmsg = string.Format(Loc.T("核心喷管压比 {0:F2}", "Core nozzle pressure ratio {0:F2}"), npr);
                    if (nsev == "WARN") nmsg += string.Format(Loc.T("（固定收敛喷管超过 {0:F0} 后欠膨胀损失明显，需要可变面积）", "(a fixed converging nozzle loses a lot past {0:F0}: it needs variable area)"), nMax);
                    o.Add(new Finding("nozzle.npr", nsev, nmsg, npr, nMax, "-", ""));
                }
            }
            return o;
        }

        /// <summary>
        /// 喷管几何判据：收扩喷管的面积比与出口马赫、过膨胀分离，
        /// 固定收敛喷管的背压与加力流量容量，最后附上矢量喷口判据。
        /// </summary>
        public static List<Finding> CheckNozzleGeometry(EngineDesignData d, ResultView v)
        {
            var o = new List<Finding>();
            if (d == null) return o;
            double far_ab = v.Get("far_ab");
            // The afterburner counts as on when the design enables it or the result carries a
            // positive afterburner fuel/air ratio.
            bool abOn = d.Afterburner.Enabled || far_ab > 1e-6;
            // 面积比与出口马赫由非设计点求解自报
            double ar = v.Get("nozzle_arearatio");
            double me = v.Get("nozzle_mache");
            if (d.Nozzle == NozzleKind.ConvergingDiverging)
            {
                // Separation comes from the solver's flag, and the OK line quotes the area ratio
                // and exit Mach read from the view.
                if (v.Get("nozzle_separated") > 0.5)
                    o.Add(new Finding("nozzle.separated", "WARN", string.Format(Loc.T("收扩喷管面积比 {0:F2} 在当前压比下过膨胀，喷流会在管内分离（真实表现为抖动与推力损失）", "C-D nozzle area ratio {0:F2} is over-expanded here and the jet separates inside the nozzle (shudder and thrust loss in reality)"), ar), ar, 0, "", ""));
                else
                    o.Add(new Finding("nozzle.cd", "OK", string.Format(Loc.T("收扩喷管面积比 {0:F2}，出口马赫 {1:F2}", "C-D nozzle area ratio {0:F2}, exit Mach {1:F2}"), ar, me), ar, 0, "", ""));
            }
            // Backpressure warns for any nozzle kind whenever the view carries the flag.
            if (v.Get("nozzle_backpressure") > 0.5)
                o.Add(new Finding("nozzle.backpressure", "WARN", Loc.T("固定收敛喷管喉道吃不下当前流量：真实加力推力会低于本模型读数", "A fixed converging throat cannot pass this flow: real afterburner thrust would be lower than this reading"), v.Get("mdot_core"), 0, "", ""));
            if (d.Afterburner.Enabled)
            {
                try
                {
                    double fa_dry = 1.0;
                    // Solves the design altitude and Mach again with 1.0 for both trailing
                    // arguments. When that run reports the nozzle capped, the capped air flow it
                    // used is quoted.
                    var off = OffDesign.Solve(d, d.DesignAlt, d.DesignMach, 1.0, fa_dry);
                    if (off != null && off.Ok && off.NozzleCapped)
                        o.Add(new Finding("nozzle.capacity", "WARN",
                            string.Format(Loc.T("满加力时排气喷管吃不下这么多流量（{0}）：求解器把进气量压到 {1:F1} kg/s 重解，这一点加力推力因此低于干态。真机靠液压把 A8 撑开 20~35%，固定收敛喷口做不到", "Full afterburner asks for more flow than the nozzle can pass ({0}): the solver re-ran with intake flow capped at {1:F1} kg/s, so this afterburner thrust sits below dry. A real engine opens A8 by 20-35% with hydraulics; a fixed converging nozzle cannot"),
                            d.Nozzle == NozzleKind.Converging ? Loc.T("固定收敛", "fixed converging") : Loc.T("可变面积", "variable area"),
                            off.MdotAir),
                            off.MdotAir, 0, "", ""));
                }
                catch (Exception) { /* 设计点本身求不出来时这条判据静默 */ }
            }
            // The generic afterburner-on-fixed-nozzle warning is skipped when the backpressure
            // warning already fired.
            if (abOn && d.Nozzle == NozzleKind.Converging && v.Get("nozzle_backpressure") < 0.5)
                o.Add(new Finding("nozzle.ab_fixed", "WARN", Loc.T("加力配固定收敛喷管：干态没问题，加力段推力被喉道上限压着，通常应改成可变面积或收扩", "Afterburner on a fixed converging nozzle: fine dry, but the throat caps afterburner thrust; normally you switch to variable area or a converging-diverging nozzle"), 0, 0, "", ""));
            // Vectoring findings always close the list, so this check returns at least one line
            // for any non-null design.
            o.AddRange(CheckVectoring(d));
            return o;
        }

        // --- 尾喷管花瓣判据 ---

        /// <summary>
        /// 尾喷管花瓣几何判据。数量与长度直接影响能不能造——
        /// 12 片以下的真机没见过；长度超过基准一倍半，根部弯矩与颤振风险都上来。
        /// 只有可变型才评判：固定喉道没有这玩意儿。
        /// </summary>
        static List<Finding> CheckPetals(EngineDesignData d)
        {
            var o = new List<Finding>();
            if (d == null) return o;
            if (d.Nozzle == NozzleKind.Converging)
            {
                o.Add(new Finding("nozzle.petals", "OK", Loc.T("固定收敛喷管：没有花瓣", "Fixed converging nozzle: no petals"), 0, 0, "", ""));
                return o;
            }

            // NozzleVisual decides the built petal count, which can differ from the requested
            // PetalCount.
            int act = NozzleVisual.CountOf(d);
            // Fewer than 12 built petals warns, and the requested count is mentioned only when one
            // was given and changed. A changed count of 12 or more gets an OK note instead.
            if (act < 12)
                o.Add(new Finding("nozzle.petals", "WARN",
                    d.PetalCount > 0 && act != d.PetalCount
                        ? string.Format(Loc.T("填了 {0} 片，按 {1} 片做（8~32 之间取偶）：这么少每片缝大得能看穿，真机至少 12 片", "Asked for {0} petals, built {1} (even, 8 to 32): that few leaves gaps you can see through; real engines use at least 12"), d.PetalCount, act)
                        : string.Format(Loc.T("只有 {0} 片：每片缝大得能看穿，真机至少 12 片", "Only {0} petals: the gaps are see-through; real engines use at least 12"), act),
                    0, 0, "", ""));
            else if (d.PetalCount > 0 && act != d.PetalCount)
                o.Add(new Finding("nozzle.petals", "OK",
                    string.Format(Loc.T("花瓣数填 {0}，实际按 {1} 片做（8~32 之间取偶：奇数片会让对面的缝错位）", "Petal count {0} becomes {1} (even, 8 to 32: an odd count misaligns the opposite gaps)"), d.PetalCount, act),
                    0, 0, "", ""));

            // 长度：1.0 基准；没有这个设定旧档点是基准 1.0
            double len = d.PetalLengthFrac > 0 ? d.PetalLengthFrac : 1.0;
            // A length above 1.5 or below 0.7 times baseline warns.
            if (len > 1.5)
                o.Add(new Finding("nozzle.petals", "WARN",
                    string.Format(Loc.T("叶片长到 {0:F2}×基准：根部弯矩与颤振风险都上来了，真机很少超过 1.5×", "Petals at {0:F2} times baseline: root bending and flutter risk climb together, real engines rarely pass 1.5x"), len),
                    0, 0, "", ""));
            else if (len < 0.7)
                o.Add(new Finding("nozzle.petals", "WARN",
                    string.Format(Loc.T("叶片只有 {0:F2}×基准：撑不开足够的出口面积，加力全开时喉道与出口挤在一起", "Petals only {0:F2} times baseline: not enough exit area, so at full afterburner throat and exit crowd together"), len),
                    0, 0, "", ""));

            // The summary OK appears only when nothing was added above. That means at least 12
            // petals matching any request, and a length from 0.7 to 1.5.
            if (o.Count == 0)
                o.Add(new Finding("nozzle.petals", "OK", string.Format(Loc.T("{0} 片 × {1:F2}×基准长度：机构上没问题", "{0} petals at {1:F2} times baseline length: mechanically fine"), act, len), 0, 0, "", ""));

            return o;
        }
    }
}
