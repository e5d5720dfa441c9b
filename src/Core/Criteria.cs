/*
 * Turns solver results into a flat ResultView of named numbers and runs the acceptance checks
 * against it, collecting Finding entries graded OK, WARN or FAIL. The two ViewOf overloads bridge
 * the solvers to the checks. A design-point result brings the per-turbine work split and the rpm
 * map. An off-design result brings the flight condition, nozzle flags and per-turbine capacity
 * instead, so later checks look for the keys they need and stay silent without them. Evaluate runs
 * the full suite on an EngineDesignData, while EvaluateSimple runs only the subset that needs no
 * geometry; both put solver messages first and stop after the design-only checks when the solve
 * failed.
 */
using System.Collections.Generic;

namespace GaldeRo.Core
{
    /// <summary>
    /// 出厂前验收器。管的是相容性：单机会转起来、推力算得出有什么用，
    /// 零件装不装得进去、转起来会不会裂才是验收器的事。
    /// 只读快照，不改任何东西。
    /// </summary>
    public static partial class Criteria
    {
        /// <summary>单个转子的叶尖速度、超转、喘振裕度与流量系数判据。</summary>
        public static List<Finding> CheckRotor(string name, double mdot, double t, double p, double tipDiameter, double hubTipRatio, double u, double nPct, TechLevel tech, string kind = "comp")
        {
            // An empty list comes back for a zero or negative tip speed or diameter. This is what
            // happens when DesignRpm does not know the shaft and yields 0 rpm.
            var o = new List<Finding>();
            if (u <= 0 || tipDiameter <= 0) return o;

            // Tip Mach against the local sound speed only appears in the message. The verdict
            // compares against the sea-level reference a0, so the same tip speed gets the same
            // verdict at any inlet temperature.
            double machLocal = u / Gas.SoundSpeed(t);
            double a0 = Gas.SoundSpeed(288.15);
            // The limit is a tip Mach from the tech level times sea-level sound speed, about 340
            // m/s. For example, a fan tip Mach of 1.5 gives about 510 m/s. Any kind string other
            // than fan or turb uses the compressor limit.
            double limit = (kind == "fan" ? tech.MaxTipMachFan : kind == "turb" ? tech.MaxTipMachTurb : tech.MaxTipMachComp) * a0;
            // Above the limit warns and more than 10% above it fails: with a 510 m/s limit, 540
            // m/s warns and 570 m/s fails.
            string sev = u > limit * 1.10 ? "FAIL" : (u > limit ? "WARN" : "OK");
            o.Add(new Finding($"{name}.tip_speed", sev,
                string.Format(Loc.T("{0} 叶尖线速度 {1:F0} m/s（设计上限 {2:F0}，当地叶尖马赫 {3:F2}）", "{0} tip speed {1:F0} m/s (limit {2:F0}, local tip Mach {3:F2})"), name, u, limit, machLocal),
                u, limit, "m/s", name));

            // Overspeed is judged only when a speed percentage was passed; zero or negative skips
            // it.
            if (nPct > 0)
            {
                // OverspeedLimit is a fraction, so it is scaled to percent, and the FAIL band
                // starts 2% above it. For example, a 1.05 limit warns above 105% and fails above
                // 107.1%.
                string osev = nPct > tech.OverspeedLimit * 100 * 1.02 ? "FAIL"
                            : (nPct > tech.OverspeedLimit * 100 ? "WARN" : "OK");                    o.Add(new Finding($"{name}.overspeed", osev,
                        string.Format(
                            Loc.T("{0} 转速 {1:F0}%（超转线 {2:F0}%）", "{0} speed {1:F0}% (overspeed line {2:F0}%)"),
                            name, nPct,
                            tech.OverspeedLimit * 100),
                        nPct, tech.OverspeedLimit * 100, "%", name));

            }

            // 流量系数和喘振裕度只属于压气机
            if (kind == "turb")
            {
                // Turbines get only the tip speed and overspeed findings.
                return o;
            }

            // phi is annulus axial velocity divided by blade speed, with both taken from the same
            // tip diameter.
            double phi = FlowCoefficient(mdot, t, p, tipDiameter, hubTipRatio, u);
            double phiStall = kind == "fan" ? tech.StallPhiFan : tech.StallPhi;
            // Margin is the fractional distance of phi above the stall phi: phi 0.55 against a
            // stall phi of 0.50 gives 0.10, reported as 10%.
            double margin = phi / phiStall - 1.0;
            double need = tech.SurgeMarginReq;
            string fsev, fnote;
            // Falling below stall fails, and a positive margin under SurgeMarginReq warns. With a
            // 0.15 requirement, the 10% case above warns.
            if (margin < 0) { fsev = "FAIL"; fnote = Loc.T("已进失速区", "into the stall region"); }
            else if (margin < need) { fsev = "WARN"; fnote = Loc.T("裕度不足", "margin too thin"); }
            else { fsev = "OK"; fnote = ""; }
            // Value and reference are both stored in percent, so the report compares margin with
            // requirement on the same scale.
            o.Add(new Finding($"{name}.surge", fsev,
                string.Format(Loc.T("{0} 喘振裕度 {1:+0;-0}%（φ={2:F2}，失速 φ≈{3:F2}，要求 ≥{4:F0}%）{5}", "{0} surge margin {1:+0;-0}% (phi={2:F2}, stall phi about {3:F2}, need at least {4:F0}%){5}"),
                name, margin * 100, phi, phiStall, need * 100, fnote),
                margin * 100, need * 100, "%", name));

            // A high flow coefficient is a separate, warn-only finding added beside the surge one.
            // It quotes the axial Mach to show the annulus is narrow for the flow.
            double phiHi = kind == "fan" ? tech.PhiHighFan : tech.PhiHighComp;
            if (phi > phiHi)
            {
                double cax = AxialVelocity(mdot, t, p, tipDiameter, hubTipRatio);
                double maCa = cax / Gas.SoundSpeed(t);
                o.Add(new Finding($"{name}.phi_high", "WARN",
                    string.Format(
                        Loc.T("{0} 流量系数 φ={1:F2} 偏大（常见 {2:F2}~{3:F2}），轴向马赫 {4:F2}：流道对这个流量偏窄", "{0} flow coefficient phi={1:F2} is high (typical {2:F2} to {3:F2}), axial Mach {4:F2}: the annulus is narrow for this flow"),
                        name, phi, phiStall, phiHi, maCa),
                    phi, phiHi, "-", name));
            }

            return o;
        }

        /// <summary>把设计点结果转成验收器读的快照（带逐级涡轮功分量）。</summary>
        public static ResultView ViewOf(CycleResult r)
        {
            // HasTurbineSplit set to true lets CheckShafts read the W_turb values. Stages feeds
            // CheckStageLoad and the inlet states in CheckFlowPath.
            var v = new ResultView { Ok = r.Ok, HasTurbineSplit = true, Stages = r.Stages };
            v.Errors.AddRange(r.Errors);
            v.Warnings.AddRange(r.Warnings);
            v.Set("mdot_air", r.MdotAir);
            v.Set("mdot_core", r.MdotCore);
            v.Set("bpr", r.Bpr);
            v.Set("opr", r.Opr);
            v.Set("fpr", r.Fpr);
            v.Set("T1", r.T1);
            v.Set("T2", r.T2);
            v.Set("T3", r.T3);
            v.Set("T4", r.T4);
            v.Set("T5", r.T5);
            v.Set("T7", r.T7);
            v.Set("P3", r.P3);
            v.Set("P5", r.P5);
            v.Set("far", r.Far);
            v.Set("far_ab", r.FarAb);
            v.Set("thrust", r.Thrust);
            // The design result carries a single thrust figure, so the gross and net keys hold the
            // same value.
            v.Set("thrust_gross", r.Thrust);
            v.Set("sfc", r.Sfc);
            v.Set("fuel_flow", r.FuelFlow);
            v.Set("W_comp", r.WComp);
            v.Set("W_lpc", r.WLpc);
            v.Set("W_hpc", r.WHpc);
            v.Set("W_fan", r.WFan);
            v.Set("W_turb_hpt", r.WTurbHpt);
            v.Set("W_turb_ipt", r.WTurbIpt);
            v.Set("W_turb_lpt", r.WTurbLpt);

            // 设计点各轴都在 100%
            foreach (var kv in r.Rpm)
                v.Npct[kv.Key] = 100.0;
            // n1_pct and n2_pct are what CheckCorrectedSpeed falls back to when Npct is empty.
            // They start at 100 and are replaced by N1 and N2 entries from the spool map when
            // present.
            double n1 = 100.0, n2 = 100.0;
            if (r.Spool != null)
            {
                double x;
                if (r.Spool.TryGetValue("N1", out x)) n1 = x;
                if (r.Spool.TryGetValue("N2", out x)) n2 = x;
            }
            v.Set("n1_pct", n1);
            v.Set("n2_pct", n2);

            // Booleans are stored as 1.0 or 0.0 because the view holds only numbers, and the
            // checks test them against 0.5.
            v.Set("self_sustaining", r.SelfSustaining ? 1.0 : 0.0);
            v.Set("hpc_surge", r.HpcSurgeMargin);
            v.Set("lpc_surge", r.LpcSurgeMargin);
            v.Set("hpc_choke", r.HpcChokeMargin);
            v.Set("lpc_choke", r.LpcChokeMargin);
            v.Set("hpc_choked", r.HpcChoked ? 1.0 : 0.0);
            v.Set("lpc_choked", r.LpcChoked ? 1.0 : 0.0);
            v.Set("hpc_stage_sm", r.HpcStageSurgeMargin);
            // The stage index is stored as a double and rounded back to an int by StageOne.
            v.Set("hpc_stage_idx", r.HpcStageSurgeStage);
            v.Set("lpc_stage_sm", r.LpcStageSurgeMargin);
            v.Set("lpc_stage_idx", r.LpcStageSurgeStage);
            v.Set("gearbox_present", r.GearboxTorsionPresent ? 1.0 : 0.0);
            v.Set("gearbox_torque", r.GearboxTorque);
            v.Set("gearbox_twist", r.GearboxTwistDeg);
            v.Set("gearbox_freq", r.GearboxFreqHz);
            v.Set("fan_rpm", r.FanRpm);
            return v;
        }

        /// <summary>把非设计点结果转成验收器读的快照（没有逐级涡轮功分量）。</summary>
        public static ResultView ViewOf(OffDesignResult r, int fanShaft)
        {
            // Off-design has no per-turbine work split, so CheckShafts skips it and
            // CheckSpoolBalance uses the w_ and cap_ keys set below instead. FanShaft is taken
            // from the caller here, but Evaluate overwrites it from the design.
            var v = new ResultView { Ok = r.Ok, HasTurbineSplit = false, FanShaft = fanShaft };
            v.Errors.AddRange(r.Errors);
            v.Warnings.AddRange(r.Warnings);
            v.Set("mdot_air", r.MdotAir);
            v.Set("mdot_core", r.MdotCore);
            v.Set("bpr", r.Bpr);
            v.Set("opr", r.Opr);
            v.Set("fpr", r.Fpr);
            v.Set("T1", r.T1);
            v.Set("T2", r.T2);
            v.Set("T3", r.T3);
            v.Set("T4", r.T4);
            v.Set("T5", r.T5);
            v.Set("T7", r.T7);
            v.Set("P3", r.P3);
            v.Set("P5", r.P5);
            v.Set("far", r.Far);
            v.Set("far_ab", r.FarAb);
            v.Set("thrust_gross", r.Thrust);
            // Net thrust is used when the solver gave a non-zero one; otherwise it falls back to
            // gross, and thrust then equals thrust_gross.
            v.Set("thrust", r.NetThrust != 0 ? r.NetThrust : r.Thrust);
            v.Set("sfc", r.Sfc);
            v.Set("fuel_flow", r.FuelFlow);
            v.Set("W_comp", r.WComp);
            v.Set("W_fan", r.WFan);
            v.Set("n1_pct", r.N1Pct);
            v.Set("n2_pct", r.N2Pct);
            // alt lets Evaluate and EvaluateSimple derive ambient pressure when the caller passes
            // neither pressure nor altitude.
            v.Set("alt", r.Alt);
            v.Set("mach", r.Mach);
            v.Set("throttle", r.Throttle);
            v.Set("self_sustaining", r.SelfSustaining ? 1.0 : 0.0);
            v.Set("windmill", r.Windmill ? 1.0 : 0.0);
            v.Set("nozzle_backpressure", r.NozzleBackPressure ? 1.0 : 0.0);
            v.Set("nozzle_capped", r.NozzleCapped ? 1.0 : 0.0);
            v.Set("nozzle_separated", r.NozzleSeparated ? 1.0 : 0.0);
            v.Set("nozzle_arearatio", r.NozzleAreaRatio);
            v.Set("nozzle_mache", r.NozzleMachE);
            v.Set("w_hpt", r.WHpt);
            v.Set("w_ipt", r.WIpt);
            v.Set("w_lpt", r.WLpt);
            v.Set("cap_hpt", r.CapHpt);
            v.Set("cap_ipt", r.CapIpt);
            v.Set("cap_lpt", r.CapLpt);
            // spool_limit is a shaft number that CheckSpoolBalance reads back; any value above
            // zero raises its warning.
            v.Set("spool_limit", r.LimitSpool);
            return v;
        }

        /// <summary>
        /// 完整验收：先报求解器自己的错误与警告和只看设计的判据，
        /// 求解成功时再跑所有依赖结果的判据，最后报净推力。
        /// </summary>
        public static CheckReport Evaluate(EngineDesignData design, ResultView v, TechLevel tech = null, double pAmb = 0, double alt = -1)
        {
            // Ambient pressure is chosen in this order: an explicit positive pAmb, then the alt
            // argument, then an alt entry in the view. With none of these, p_amb stays unset and
            // CheckNozzle reports nothing.
            if (tech == null) tech = design.Tech;
            if (pAmb <= 0)
            {
                double h = alt >= 0 ? alt : (v.Num.ContainsKey("alt") ? v.Get("alt") : -1);
                if (h >= 0)
                {
                    double p, t;
                    Gas.Isa(h, out p, out t);
                    pAmb = p;
                }
            }
            if (pAmb > 0) v.Set("p_amb", pAmb);
            // FanShaft always comes from the design here, overriding any value passed to ViewOf,
            // so rotor numbering in CheckCorrectedSpeed follows the design. It is 0 when there is
            // no fan.
            v.FanShaft = design.HasFan ? design.Fan.Shaft : 0;

            var rep = new CheckReport();
            // Solver errors become FAIL findings and solver warnings become WARN findings, ahead
            // of every other check.
            foreach (string e in v.Errors)
                rep.Add(new Finding("solver", "FAIL", e, 0, 0, "", ""));
            foreach (string w in v.Warnings)
                rep.Add(new Finding("solver.warn", "WARN", w, 0, 0, "", ""));

            // 只看设计的判据：求解失败也照样报
            rep.AddRange(CheckInletAssumption(design));
            rep.AddRange(CheckBurnerShape(design));
            rep.AddRange(CheckCompressorKind(design));
            rep.AddRange(CheckIntake(design));
            rep.AddRange(CheckAfterburnerLight(design));
            rep.AddRange(CheckRelight(design));
            // After a failed solve, no result value is judged. The report then ends with solver
            // messages and design-only findings, with no thrust line.
            if (!v.Ok) return rep;

            // These checks read the view; some also read or re-solve the design, such as
            // CheckNozzleGeometry, which runs OffDesign.Solve when an afterburner is enabled.
            rep.AddRange(CheckTemperatures(v, tech));
            rep.AddRange(CheckCorrectedSpeed(v, tech));
            rep.AddRange(CheckCombustion(v, tech));
            rep.AddRange(CheckNozzle(v, design, tech));
            rep.AddRange(CheckNozzleGeometry(design, v));
            rep.AddRange(CheckPetals(design));
            rep.AddRange(CheckControl(design));
            rep.AddRange(CheckSustain(v));
            rep.AddRange(CheckWindmill(v));
            rep.AddRange(CheckShafts(design, v));
            rep.AddRange(CheckSpoolBalance(design, v));
            rep.AddRange(CheckFlowPath(design, v, tech));
            rep.AddRange(CheckStageLoad(v));
            rep.AddRange(CheckChoke(v));
            rep.AddRange(CheckStageMargin(v));
            rep.AddRange(CheckTorsion(design, v));

            // Thrust is in newtons and the OK finding reports kN, so 85000 N reads 85.0 kN.
            double thrust = v.Get("thrust");
            if (thrust <= 0)
                rep.Add(new Finding("thrust", "FAIL", Loc.T("净推力 ≤ 0：这台发动机推不动自己", "Net thrust is at or below zero: this engine cannot push itself"), 0, 0, "", ""));
            else
                rep.Add(new Finding("thrust", "OK",
                    string.Format(Loc.T("净推力 {0:F1} kN，SFC {1:F4} kg/(N·h)", "Net thrust {0:F1} kN, SFC {1:F4} kg/(N·h)"), thrust / 1000.0, v.Get("sfc")),
                    thrust / 1000.0, 0, "", ""));
            return rep;
        }

        /// <summary>
        /// 简单模式验收：只有目标没有几何，所以只判温度、换算转速、燃烧与喷管压比，
        /// 几何类判据跳过。
        /// </summary>
        public static CheckReport EvaluateSimple(SimpleDesign sd, ResultView v, double alt = -1)
        {
            // A null design, or one without a tech level, falls back to the 1970s tech level.
            TechLevel tech = sd != null && sd.Tech != null ? sd.Tech : TechLevel.Get("1970s");
            double pAmb = 0;
            // Unlike Evaluate, no explicit pressure can be passed; only the alt argument or the
            // view's alt entry yields p_amb.
            double h = alt >= 0 ? alt : (v.Num.ContainsKey("alt") ? v.Get("alt") : -1);
            if (h >= 0)
            {
                double p, t;
                Gas.Isa(h, out p, out t);
                pAmb = p;
            }
            if (pAmb > 0) v.Set("p_amb", pAmb);

            var rep = new CheckReport();
            foreach (string e in v.Errors)
                rep.Add(new Finding("solver", "FAIL", e, 0, 0, "", ""));
            foreach (string w in v.Warnings)
                rep.Add(new Finding("solver.warn", "WARN", w, 0, 0, "", ""));
            // A failed solve returns only the solver messages, without the skipped-geometry note
            // or a thrust line.
            if (!v.Ok) return rep;

            rep.AddRange(CheckTemperatures(v, tech));
            rep.AddRange(CheckCorrectedSpeed(v, tech));
            rep.AddRange(CheckCombustion(v, tech));

            // The nozzle check is written out here because CheckNozzle needs an EngineDesignData.
            // A missing SimpleDesign is treated as a fixed converging nozzle, and other kinds get
            // a 1e9 cap that never warns.
            if (pAmb > 0)
            {
                double p5 = v.Get("P5");
                if (p5 > 0)
                {
                    double npr = p5 / pAmb;
                    if (npr < 1.0)
                        rep.Add(new Finding("nozzle.reverse", "FAIL", string.Format(Loc.T("核心喷管压比 {0:F2} < 1：出口倒流", "Core nozzle pressure ratio {0:F2} below 1: the exit flows backwards"), npr), npr, 1.0, "-", ""));
                    else
                    {
                        double nMax = (sd == null || sd.Nozzle == NozzleKind.Converging) ? tech.NozzleNprFixedMax : 1e9;
                        rep.Add(new Finding("nozzle.npr", npr > nMax ? "WARN" : "OK", string.Format(Loc.T("核心喷管压比 {0:F2}", "Core nozzle pressure ratio {0:F2}"), npr), npr, nMax, "-", ""));
                    }
                }
            }

            // The OK note records that the geometry checks were skipped, so the report does not
            // read as if they passed.
            rep.Add(new Finding("geometry.skipped", "OK",
                Loc.T("简单模式只给目标不给几何：叶轮叶尖速度、流道流量系数、轴功率平衡三类判据跳过", "Simple mode gives targets, not geometry, so tip speed, flow coefficient and shaft power checks are skipped") +
                Loc.T("（想验这些请切到残酷模式）", "(switch to full mode to check those)"),
                0, 0, "", ""));

            double thrust = v.Get("thrust");
            if (thrust <= 0)
                rep.Add(new Finding("thrust", "FAIL", Loc.T("净推力 ≤ 0：这台发动机推不动自己", "Net thrust is at or below zero: this engine cannot push itself"), 0, 0, "", ""));
            else
                rep.Add(new Finding("thrust", "OK",
                    string.Format(Loc.T("净推力 {0:F1} kN，SFC {1:F4} kg/(N·h)", "Net thrust {0:F1} kN, SFC {1:F4} kg/(N·h)"), thrust / 1000.0, v.Get("sfc")),
                    thrust / 1000.0, 0, "", ""));
            return rep;
        }
    }
}
