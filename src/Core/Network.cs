/*
 * Solves one engine cycle by walking the ordered core nodes of a path template built from the
 * design, handing each component's outlet gas state to the next node through a switch keyed on the
 * node's part name. SolveDesign only forwards to SolveAt with NaN altitude and Mach. SolveAt
 * derives ambient and freestream totals and builds one SolverContext that every component shares;
 * fan and compressor power is added to it with AddDemand, and CheckShaftDemand later reads that
 * total. Absorb merges each ComponentResult into the CycleResult and station table. After the
 * loop, SolveAt solves the bypass nozzle, then net thrust, fuel and SFC, and runs port and map
 * checks that can only warn. Errors clear Ok but solving goes on; it returns early only on a null
 * design or a missing component outlet.
 */
using System;
using System.Collections.Generic;

namespace GaldeRo.Core
{
    // ================================================================
    //  网络求解器：按路径模板逐个部件求解
    // ================================================================
    //
    //  公共调用面：
    //
    //      NetworkSolution sol = EngineNetwork.SolveDesign(designData);
    //      sol.Result     -> 扁平读数
    //      sol.Path       -> 今天跑的是哪条路
    //      sol.Station(n) -> 任意工况站的状态
    //      sol.Parts      -> 每个部件各吐了什么（诊断用）

    /// <summary>路径图的一个有序节点：实际有序的部件执行表项。</summary>
    public sealed class PathNode
    {
        /// <summary>
        /// SolveAt matches this against literal names such as "INTAKE", "FAN", "SPLIT", "LPC",
        /// "HPC", "BURNER", the three turbines, "AFTERBURNER" and "NOZZLE"; any other name is
        /// skipped with a warning and the gas passes through unchanged.
        /// </summary>
        public string Part = "";
        public ComponentKind Kind = ComponentKind.Duct;
        /// <summary>
        /// Station indices are keys into NetworkSolution.StationTable; Describe turns them into
        /// names through Stations.Name.
        /// </summary>
        public int InletStation = -1;
        /// <summary>
        /// SolveAt and Absorb store a node's outlet gas in the station table only when this is 0 or
        /// more.
        /// </summary>
        public int OutletStation = -1;      // -1 = 无编号输出口（内部截面）
        /// <summary>
        /// In Describe, Bypass appends a bypass tag and a Shaft above 0 appends the shaft number,
        /// in that order; a core node on shaft 0 gets neither suffix.
        /// </summary>
        public FlowRole Flow = FlowRole.Core;
        public int Shaft = 0;
        public bool Present = true;

        public string Describe()
        {
            return string.Format("{0}[{1}] {2}→{3}{4}{5}",
                Part, Kind,
                Stations.Name(InletStation), Stations.Name(OutletStation),
                Flow == FlowRole.Bypass ? " 外涵" : "",
                Shaft > 0 ? " 轴" + Shaft : "");
        }
    }

    public static class EngineNetwork
    {
        // ---------------------------------------------------------------
        //  入口门
        // ---------------------------------------------------------------
        // 对着一台设计求解。返回 NetworkSolution；调用方读 .Result 得到读数。
        public static NetworkSolution SolveDesign(EngineDesignData d, IntakeInstall install = null, double flowScale = 1.0, int chokePass = 0)
        {
            // Speed fraction 1.0 plus NaN altitude and Mach make SolveAt fall back to d.DesignAlt
            // and d.DesignMach, so this is the design point.
            return SolveAt(d, double.NaN, double.NaN, 1.0, install, flowScale, chokePass);
        }

        /// <summary>在指定高度/马赫数/转速比下求解；NaN 表示取设计点。</summary>
        public static NetworkSolution SolveAt(EngineDesignData d, double alt, double mach, double speedFrac,
            IntakeInstall install = null, double flowScale = 1.0, int chokePass = 0)
        {
            NetworkSolution sol = new NetworkSolution();
            CycleResult res = sol.Result;
            // With no design the solution carries only Ok = false and a single error; no path,
            // stations or readouts are filled in.
            if (d == null)
            {
                res.Ok = false;
                res.Errors.Add(Loc.T("没有设计", "no design"));
                return sol;
            }

            // Non-finite altitude or Mach, as judged by GasState.IsFinite, falls back to the
            // design values.
            double altitude = GasState.IsFinite(alt) ? alt : d.DesignAlt;
            double flightMach = GasState.IsFinite(mach) ? mach : d.DesignMach;
            // Zero, negative or non-finite speed fractions become 1.0; for example 0 is treated as
            // full speed rather than as a stopped engine.
            double speed = speedFrac > 0.0 && GasState.IsFinite(speedFrac) ? speedFrac : 1.0;
            TechLevel tech = d.Tech;

            double pAmb, tAmb;
            Gas.Isa(altitude, out pAmb, out tAmb);
            double pt0, tt0;
            // At Mach 0 or below, freestream totals equal the static ambient values; otherwise
            // Gas.Total converts static to total.
            if (flightMach > 0.0)
            {
                Gas.Total(pAmb, tAmb, flightMach, out pt0, out tt0);
            }
            else
            {
                pt0 = pAmb;
                tt0 = tAmb;
            }
            // Flight velocity feeds the ram-drag term later on: net thrust = gross - mdot * v0.
            double v0 = flightMach * Gas.SoundSpeed(tAmb);
            // Seeded with freestream total temperature; the INTAKE case overwrites it with the
            // intake-exit value.
            res.T1 = tt0;

            // This one context is passed to every component of this solve; besides the flight and
            // design data it accumulates per-shaft power demand through AddDemand.
            SolverContext ctx = new SolverContext
            {
                Design = d,
                Tech = tech,
                Altitude = altitude,
                Mach = flightMach,
                AmbientPressure = pAmb,
                AmbientTemperature = tAmb,
                FlightVelocity = v0,
                SpeedFrac = speed,
                RpmDesign = Cycle.DesignShaftSpeeds(d, tt0)
            };
            // An installed intake solution is built only when an install is supplied, present and
            // valid; otherwise the IntakeComponent gets null for Installed.
            IntakeSolution installed = install != null && install.Present && install.Valid
                ? install.ToSolution(altitude, flightMach, d.EngineFaceArea(), d.EngineFaceMach(), double.NaN)
                : null;
            res.Rpm = ctx.RpmDesign;

            // Path errors go into a local list and warnings straight into res.Warnings; each error
            // clears Ok but the solve keeps running.
            sol.Path = GasPathTemplate.ForDesign(d);
            List<string> pathErrs = new List<string>();
            sol.Path.Validate(d, pathErrs, res.Warnings);
            foreach (string e in pathErrs)
            {
                res.Errors.Add(e);
                res.Ok = false;
            }
            // Spec problems are likewise recorded as errors without stopping the walk.
            ValidateSpecs(d, res);

            // The ambient station starts with freestream totals and zero mass flow; mass flow is
            // first set by the intake component.
            GasState gas = GasState.FromTotal(Stations.Ambient, pt0, tt0, 0.0, FlowRole.Core, 0.0);
            sol.StationTable[Stations.Ambient] = gas;
            // Stays null unless a SPLIT node returns a second outlet, and the bypass nozzle block
            // after the loop runs only when it is non-null.
            GasState bypass = null;
            double mdotAir = 0.0, mdotCore = 0.0, mdotBypass = 0.0;
            double fuelCore = 0.0, fuelAb = 0.0;
            double vJetCore = 0.0, vJetBypass = 0.0;
            double nozzleInletPt = 0.0;
            double grossCore = 0.0, grossBypass = 0.0;
            double wFan = 0.0, wLpc = 0.0, wHpc = 0.0;
            // shaftChecked stops CheckShaftDemand from running twice; nozzleSolved keeps the
            // net-thrust error from firing when no NOZZLE node ran.
            bool shaftChecked = false;
            bool nozzleSolved = false;

            // Nodes run in template order and each case replaces gas with its component's outlet,
            // so upstream demand and stations must already exist when a later node reads them, as
            // the burner and turbine cases do.
            foreach (PathNode node in sol.Path.Core)
            {
                // Guards the case where gas has become null; the walk then stops and the post-loop
                // steps run on whatever was solved.
                if (gas == null) break;

                switch (node.Part)
                {
                    case "INTAKE":
                    {
                        IntakeComponent intake = new IntakeComponent { Installed = installed };
                        ComponentResult ir = intake.Solve(gas, ctx);
                        sol.Intake = intake.Last;
                        // Absorb returns false when the component gave no outlet; the solve then
                        // returns at once with only the stations solved so far.
                        if (!Absorb(sol, node, ir, ref res)) return sol;
                        gas = ir.Outlet;

                        double inLossA, inLossB;
                        // DuctLoss.Apply runs on the intake outlet before its mass flow and
                        // temperature are read, and its return value is kept as DuctInletLoss.
                        DuctLoss.Inlet(d, out inLossA, out inLossB);
                        res.DuctInletLoss = DuctLoss.Apply(gas, inLossA, inLossB);
                        mdotAir = gas.MassFlow;
                        res.MdotAir = mdotAir;
                        res.T1 = gas.TotalTemperature;

                        // 进气道给不出那么多流量：下游按可用流量算
                        if (sol.Intake != null && GasState.IsFinite(sol.Intake.AvailableMassFlow) && sol.Intake.AvailableMassFlow > 0.0)
                        {
                            double available = sol.Intake.AvailableMassFlow;
                            res.InletAvailableMassFlow = available;
                            // 0.1% tolerance: with 50 kg/s available, a demand of 50.04 passes,
                            // while 50.06 is cut to 50 with a shortfall of 0.06; the warning
                            // rebuilds the original demand as available plus shortfall.
                            if (mdotAir > available * 1.001)
                            {
                                res.InletFlowLimited = true;
                                res.InletMassFlowShortfall = mdotAir - available;
                                gas.MassFlow = available;
                                mdotAir = available;
                                res.MdotAir = available;
                                sol.Warn(string.Format(
                                    Loc.T("进气道限流：需求 {0:F3} kg/s > 可用 {1:F3} kg/s（缺 {2:F3}），下游按可用流量重算",
                                          "Intake flow limited: demanded {0:F3} kg/s > available {1:F3} kg/s (short {2:F3}); downstream re-solved at the available flow"),
                                    available + res.InletMassFlowShortfall, available, res.InletMassFlowShortfall));
                            }
                        }

                        // 部分转速下前排级吞不下的流量
                        if (speed < 0.999 && sol.Intake != null && GasState.IsFinite(sol.Intake.LegacyMassFlow) && sol.Intake.LegacyMassFlow > 0.0)
                        {
                            // The swallow limit scales LegacyMassFlow linearly with speed: 60 kg/s
                            // at speed 0.8 gives 48, so any flow above 48.048 is cut to 48. It
                            // applies only below 0.999 speed and acts on flow already clipped by
                            // the availability check above.
                            double swallow = sol.Intake.LegacyMassFlow * speed;
                            res.CompressorSwallowLimit = swallow;
                            if (mdotAir > swallow * 1.001)
                            {
                                res.CompressorFlowLimited = true;
                                double excess = mdotAir - swallow;
                                sol.Warn(string.Format(
                                    Loc.T("压气机吞不下：转速 {0:F0}% 的前排级最多 {1:F3} kg/s，进气道给了 {2:F3}，多出来的 {3:F3} 只能憋在进气道里",
                                          "Compressor cannot swallow it: at {0:F0}% speed the front stages take at most {1:F3} kg/s but the intake delivers {2:F3}, and the extra {3:F3} has nowhere to go but back into the intake"),
                                    speed * 100.0, swallow, mdotAir, excess));
                                gas.MassFlow = swallow;
                                mdotAir = swallow;
                                res.MdotAir = swallow;
                            }
                        }

                        // With no fan, these readouts are filled here (all flow is core, BPR 0,
                        // FPR 1, T2 = intake exit), since the FAN and SPLIT cases would otherwise
                        // set them.
                        if (!d.HasFan)
                        {
                            mdotCore = mdotAir;
                            mdotBypass = 0.0;
                            res.MdotCore = mdotAir;
                            res.Bpr = 0.0;
                            res.T2 = gas.TotalTemperature;
                            res.Fpr = 1.0;
                        }
                        break;
                    }
                    case "FAN":
                    {
                        // Fan power is charged to the fan's shaft in ctx; gearbox torsion readouts
                        // are written only when Torsion.Evaluate reports Present.
                        ComponentResult fr = new FanComponent().Solve(gas, ctx);
                        if (!Absorb(sol, node, fr, ref res)) return sol;
                        gas = fr.Outlet;
                        wFan = fr.PowerRequired;
                        ctx.AddDemand(d.Fan.Shaft, wFan);
                        res.Fpr = fr.PressureRatio;
                        res.T2 = gas.TotalTemperature;
                        res.FanTipSpeed = fr.Get("fan_tip", 0.0);
                        res.FanRpm = fr.Get("fan_rpm", 0.0);
                        TorsionResult torsion = Torsion.Evaluate(d, wFan, res.FanRpm);
                        if (torsion.Present)
                        {
                            res.GearboxTorsionPresent = true;
                            res.GearboxTorque = torsion.Torque;
                            res.GearboxTwistDeg = torsion.TwistDeg;
                            res.GearboxFreqHz = torsion.FreqHz;
                        }
                        break;
                    }
                    case "SPLIT":
                    {
                        // Outlet 0 carries on as the core gas and outlet 1, if any, is held back
                        // for the bypass nozzle; the split flows and BPR are read by key,
                        // defaulting to 0.
                        ComponentResult sr = new SplitterComponent().Solve(gas, ctx);
                        if (!Absorb(sol, node, sr, ref res)) return sol;
                        gas = sr.Outlets[0];
                        if (sr.Outlets.Count > 1) bypass = sr.Outlets[1];
                        mdotCore = sr.Get("mdot_core", 0.0);
                        mdotBypass = sr.Get("mdot_bypass", 0.0);
                        res.Bpr = sr.Get("bpr", 0.0);
                        res.MdotCore = mdotCore;
                        break;
                    }
                    case "LPC":
                    case "HPC":
                    {
                        // LPC and HPC share one branch; isLpc picks the spec and which result
                        // fields (work, margins, chart readouts, bleed) get written.
                        bool isLpc = node.Part == "LPC";
                        CompressorSpec spec = isLpc ? d.Lpc : d.Hpc;
                        // The inlet state is kept so the map step can use the compressor-face
                        // flow, temperature and pressure.
                        GasState inlet = gas;
                        ComponentResult cr = new CompressorComponent(spec, node.Part, node.OutletStation, isLpc).Solve(gas, ctx);
                        if (!Absorb(sol, node, cr, ref res)) return sol;
                        gas = cr.Outlet;
                        if (isLpc) wLpc = cr.PowerRequired;
                        else wHpc = cr.PowerRequired;
                        // This demand is what CheckShaftDemand later compares against the shafts
                        // that have turbines.
                        ctx.AddDemand(spec.Shaft, cr.PowerRequired);

                        // 特性图：喘振/堵塞裕度
                        if (inlet != null && gas != null && inlet.TotalPressure > 0.0)
                        {
                            try
                            {
                                CompressorChart chart = CompressorChart.DesignChart(d, isLpc, ctx.Tech);
                                if (chart != null && chart.DesignWc > 0.0 && gas.MassFlow > 0.0)
                                {
                                    // Corrected flow wc = m * sqrt(T/288.15) / (P/101325); for
                                    // example 20 kg/s at 288.15 K and 50662.5 Pa gives 40 kg/s.
                                    // Delta is floored at 1e-6, and nc is the raw speed fraction
                                    // floored at 0.001, with no temperature correction.
                                    double theta = inlet.TotalTemperature / 288.15;
                                    double delta = inlet.TotalPressure / 101325.0;
                                    double wc = inlet.MassFlow * Math.Sqrt(theta) / Math.Max(delta, 1e-6);
                                    double nc = speed > 0.001 ? speed : 0.001;

                                    // The warning is deduplicated by prefix, so an off-map speed
                                    // is reported once per solve even when both compressors are
                                    // off the map.
                                    if ((chart.FlagsOf(nc, wc) & (CompressorChart.ChartFlags.NcBelowMap | CompressorChart.ChartFlags.NcAboveMap)) != 0
                                        && !sol.Warnings.Exists(w => w.StartsWith(Loc.T("换算转速在特性图范围外", "converted speed outside the map"))))
                                    {
                                        sol.Warn(string.Format(
                                            Loc.T("换算转速在特性图范围外：Nc {0:F2} 不在图上（{1:F2}~{2:F2}），按最近的转速线限幅——这一段压比与效率只有形状，没有精度",
                                                  "Converted speed outside the map: Nc {0:F2} is off the map ({1:F2} to {2:F2}), clamped to the nearest speed line — pressure ratio and efficiency here have shape but no accuracy"),
                                            nc, chart.NcMin, chart.NcMax));
                                    }

                                    // flowRatio compares corrected flow with design flow scaled by
                                    // speed: DesignWc 40 at nc 0.8 expects 32, so a wc of 22 gives
                                    // 0.69, which is outside 0.75 to 1.3 and blanks the margins.
                                    double flowRatio = wc / Math.Max(chart.DesignWc * nc, 1e-9);
                                    double pr = gas.TotalPressure / inlet.TotalPressure;
                                    if (flowRatio < 0.75 || flowRatio > 1.3)
                                    {
                                        if (isLpc)
                                        {
                                            // -1 marks both margins as not reported for this
                                            // compressor.
                                            res.LpcSurgeMargin = -1.0;
                                            res.LpcChokeMargin = -1.0;
                                        }
                                        else
                                        {
                                            res.HpcSurgeMargin = -1.0;
                                            res.HpcChokeMargin = -1.0;
                                        }
                                        if (!sol.Warnings.Exists(w => w.StartsWith(Loc.T("压气机特性图不适用", "compressor map not applicable"))))
                                        {
                                            sol.Warn(string.Format(
                                                Loc.T("压气机特性图不适用：换算流量 {0:F1} kg/s 是设计转速线（Nc {1:F2}）的 {2:F0}%。流量按转速给、图按换算流量给，两者只在设计工况对齐，这一点的裕度不报数",
                                                      "Compressor map not applicable: the converted flow {0:F1} kg/s is {2:F0}% of the design speed line (Nc {1:F2}). Flow follows speed while the map follows converted flow; they agree only at the design point, so no margin is reported here"),
                                                wc, nc, flowRatio * 100.0));
                                        }
                                    }
                                    else
                                    {
                                        // The operating point pairs the actual pressure ratio with
                                        // the chart's design efficiency; the chart lookup at (nc,
                                        // wc) is stored only for the HPC.
                                        MapPoint op = new MapPoint(nc, wc, pr, chart.DesignEta);
                                        CompressorChart.ChartFlags flags;
                                        MapPoint onMap = chart.Query(nc, wc, out flags);
                                        if (!isLpc)
                                        {
                                            res.HpcChartPr = onMap.Pr;
                                            res.HpcChartEta = onMap.Eta;
                                            res.HpcChartFlags = (int)flags;
                                        }

                                        double surge = chart.SurgeMargin(op);
                                        if (isLpc) res.LpcSurgeMargin = surge;
                                        else res.HpcSurgeMargin = surge;
                                        double choke = chart.ChokeMargin(op);
                                        if (isLpc) res.LpcChokeMargin = choke;
                                        else res.HpcChokeMargin = choke;

                                        // 逐级喘振裕度：找最紧的那一级
                                        double[] stageMargins = chart.StageSurgeMargins(op, spec.Stages, spec.Vigv);
                                        // The smallest stage margin wins, ties keep the earlier
                                        // stage, and the stored stage number is 1-based.
                                        if (stageMargins.Length != 0)
                                        {
                                            int worst = 0;
                                            for (int i = 1; i < stageMargins.Length; i++)
                                                if (stageMargins[i] < stageMargins[worst]) worst = i;
                                            if (isLpc)
                                            {
                                                res.LpcStageSurgeMargin = stageMargins[worst];
                                                res.LpcStageSurgeStage = worst + 1;
                                            }
                                            else
                                            {
                                                res.HpcStageSurgeMargin = stageMargins[worst];
                                                res.HpcStageSurgeStage = worst + 1;
                                            }
                                            // Any stage below 3% margin raises the uneven-loading
                                            // warning, once per solve thanks to the prefix check.
                                            if (stageMargins[worst] < 3.0
                                                && !sol.Warnings.Exists(w => w.StartsWith(Loc.T(Loc.T("级间负荷不均", "stage load uneven"), "Uneven stage loading"))))
                                            {
                                                sol.Warn(string.Format(
                                                    Loc.T(Loc.T("级间负荷不均：{0}第 {1} 级只剩 {2:F1}% 喘振余量（整机 {3:F0}%）。前级在前、后级偏堵塞，这是可调静子与级间放气要解决的问题",
                                                                "Uneven stage load: stage {1} of the {0} is down to {2:F1}% surge margin (engine {3:F0}%). Front stages run forward, rear stages sit near choke — that is what variable stators and interstage bleed are for"),
                                                          "Uneven stage loading: {0} stage {1} has only {2:F1}% surge margin of its own (whole compressor {3:F0}%). Front stages lead and rear stages run near choke, which is what variable stators and interstage bleed are for"),
                                                    isLpc ? Loc.T(Loc.T("低压压气机", "LPC"), "low-pressure compressor")
                                                          : Loc.T(Loc.T("高压压气机", "HPC"), "high-pressure compressor"),
                                                    worst + 1, stageMargins[worst], isLpc ? res.LpcSurgeMargin : res.HpcSurgeMargin));
                                            }
                                        }

                                        // The printed overshoot is -choke, which ties a past-choke
                                        // point to a negative choke margin.
                                        if (chart.Choked(op))
                                        {
                                            if (isLpc) res.LpcChoked = true;
                                            else res.HpcChoked = true;
                                            sol.Warn(string.Format(
                                                Loc.T("{0}越过堵塞边界：换算流量 {1:F2} kg/s 超过 Nc {2:F2} 这条线能过的 {3:F2}（多 {4:F0}%），再挤只有流量没有压比",
                                                      "{0} past the choke boundary: converted flow {1:F2} kg/s exceeds the {3:F2} that the Nc {2:F2} line can pass (by {4:F0}%); squeezing further adds flow without pressure ratio"),
                                                isLpc ? Loc.T("低压压气机", "LPC") : Loc.T("压气机", "compressor"),
                                                wc, nc, chart.ChokeAt(nc).Wc, -choke));
                                        }

                                        // -1 是"不报数"的标记，不算贴近喘振
                                        if (Math.Abs(surge + 1.0) > 1e-6 && surge < 15.0)
                                        {
                                            // Margins below 15 flag surge risk; for example 12
                                            // sets the flag and warns, while the -1 sentinel is
                                            // excluded by the check above.
                                            if (isLpc) res.LpcSurgeRisk = true;
                                            else res.HpcSurgeRisk = true;
                                            sol.Warn(string.Format(
                                                Loc.T("{0}贴近喘振：换算转速 {1:F2} 的工作点离喘振线只剩 {2:F0}% 裕度（换算流量 {3:F2} kg/s）",
                                                      "{0} close to surge: at Nc {1:F2} the operating point has only {2:F0}% margin to the surge line (converted flow {3:F2} kg/s)"),
                                                isLpc ? Loc.T("低压压气机", "LPC") : Loc.T("压气机", "compressor"),
                                                nc, surge, wc));
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any exception from the map step turns into this warning; the
                                // loop carries on, and margins already written for this compressor
                                // stay as they are.
                                sol.Warn(string.Format(
                                    Loc.T("{0}特性图那一步没算成（{1}：{2}），这个工况的喘振/堵塞裕度是空的",
                                          "{0} map step failed ({1}: {2}); surge and choke margins are blank at this operating point"),
                                    isLpc ? Loc.T("低压", "low pressure") : Loc.T("高压", "high pressure"),
                                    ex.GetType().Name, ex.Message));
                            }
                        }

                        if (!isLpc)
                        {
                            // HPC bleed readouts are written only when the bleed fraction exceeds
                            // 1e-9.
                            double bleedFrac = cr.Get("bleed_frac", 0.0);
                            if (bleedFrac > 1e-9)
                            {
                                res.HpcBleedFraction = bleedFrac;
                                res.HpcBleedFlow = cr.Get("bleed_flow", 0.0);
                            }
                        }
                        break;
                    }
                    case "BURNER":
                    {
                        double coreA, coreB, coreC;
                        // Core duct loss is applied to the gas entering the burner, before the
                        // burner solves.
                        DuctLoss.Core(d, out coreA, out coreB, out coreC);
                        res.DuctCoreLoss = DuctLoss.Apply(gas, coreA, coreB, coreC);
                        ComponentResult br = new BurnerComponent().Solve(gas, ctx);
                        // Absorb's return value is not used here; the outlet check below does the
                        // early return, so a burner that reports failure but still gives an outlet
                        // lets the walk continue.
                        Absorb(sol, node, br, ref res);
                        if (br.Outlet == null) return sol;
                        gas = br.Outlet;
                        fuelCore = br.FuelFlow;
                        res.T4 = br.Get("t4", gas.TotalTemperature);
                        res.Far = br.Get("far", 0.0);
                        res.Ok = res.Ok && br.Success;
                        // Fan and compressor nodes come before the burner in the walk, so every
                        // shaft demand is already registered when it is checked here.
                        CheckShaftDemand(d, ctx, res);
                        shaftChecked = true;
                        break;
                    }
                    case "LPT":
                    case "HPT":
                    case "IPT":
                    {
                        // Any part name other than HPT or IPT maps to the LPT spec. A missing or
                        // zero-stage turbine passes a clone of the gas through and leaves no entry
                        // in Parts.
                        TurbineSpec spec = node.Part == "HPT" ? d.Hpt : node.Part == "IPT" ? d.Ipt : d.Lpt;
                        if (spec == null || spec.Stages <= 0)
                        {
                            gas = gas.Clone();
                            break;
                        }
                        ComponentResult tr = new TurbineComponent(spec, node.Part, node.OutletStation).Solve(gas, ctx);
                        if (!Absorb(sol, node, tr, ref res)) return sol;
                        gas = tr.Outlet;
                        // OPR is set here from the stored HPC-exit and intake-exit stations and is
                        // recomputed after the loop.
                        res.Opr = sol.Station(Stations.HpcExit) != null && sol.Station(Stations.IntakeExit) != null
                            ? sol.Station(Stations.HpcExit).TotalPressure / sol.Station(Stations.IntakeExit).TotalPressure
                            : res.Opr;
                        if (node.Part == "HPT")
                        {
                            res.PiHpt = tr.PressureRatio;
                            res.WTurbHpt = tr.PowerProduced;
                        }
                        else if (node.Part == "IPT")
                        {
                            res.PiIpt = tr.PressureRatio;
                            res.WTurbIpt = tr.PowerProduced;
                        }
                        else
                        {
                            res.PiLpt = tr.PressureRatio;
                            res.WTurbLpt = tr.PowerProduced;
                        }
                        // Each turbine overwrites T5, P5 and T7, so the last turbine in the path
                        // wins; the afterburner may later replace T7.
                        res.T5 = gas.TotalTemperature;
                        res.P5 = gas.TotalPressure;
                        res.T7 = gas.TotalTemperature;
                        break;
                    }
                    case "AFTERBURNER":
                    {
                        // This warning goes straight into res.Warnings and does not stop the
                        // afterburner from being solved.
                        if (d.Afterburner.Enabled && d.Nozzle == NozzleKind.Converging)
                        {
                            res.Warnings.Add(Loc.T("配了加力却用固定收敛喷管：加力后落压比升到 5–6，欠膨胀损失会吃掉不少推力，真实加力机都用可变面积喷管",
                                                   "Afterburner with a fixed convergent nozzle: with the burner lit the pressure ratio climbs to 5-6, and underexpansion eats a good share of the thrust; real afterburning engines all use a variable-area nozzle"));
                        }
                        ComponentResult ar = new AfterburnerComponent().Solve(gas, ctx);
                        if (!Absorb(sol, node, ar, ref res)) return sol;
                        gas = ar.Outlet;
                        fuelAb = ar.FuelFlow;
                        res.T7 = ar.Get("t7", gas.TotalTemperature);
                        res.FarAb = ar.Get("far_ab", 0.0);
                        break;
                    }
                    case "NOZZLE":
                    {
                        double exA, exB;
                        DuctLoss.Exhaust(d, out exA, out exB);
                        res.DuctExhaustLoss = DuctLoss.Apply(gas, exA, exB);
                        // Captured after the exhaust duct loss call and used after the loop for
                        // the reverse-flow check against ambient pressure.
                        nozzleInletPt = gas.TotalPressure;
                        // false builds the core nozzle; the bypass nozzle after the loop uses
                        // true.
                        ComponentResult nr = new NozzleComponent(false).Solve(gas, ctx);
                        if (!Absorb(sol, node, nr, ref res)) return sol;
                        gas = nr.Outlet;
                        grossCore = nr.Get("gross", 0.0);
                        vJetCore = nr.Get("ve", 0.0);
                        nozzleSolved = true;
                        // Area ratio and exit Mach are read only for a convergent-divergent
                        // nozzle.
                        if (d.Nozzle == NozzleKind.ConvergingDiverging)
                        {
                            res.NozzleAreaRatio = nr.Get("area_ratio", 1.0);
                            res.NozzleMachE = nr.Get("mach_e", 0.0);
                        }
                        break;
                    }
                    default:
                        // Unknown parts leave gas untouched, so the station store below copies the
                        // incoming state to the node's outlet station.
                        res.Warnings.Add(string.Format(Loc.T("模板里有未知部件 {0}，已跳过", "unknown component {0} in the template, skipped"), node.Part));
                        break;
                }

                // Stores a clone of the current gas at the node's outlet station, overwriting what
                // Absorb may have stored; this also covers nodes whose case never called Absorb,
                // such as skipped turbines and unknown parts.
                if (node.OutletStation >= 0 && gas != null)
                    sol.StationTable[node.OutletStation] = gas.Clone();
            }

            // Covers paths with no BURNER node, so shaft demand is always checked once.
            if (!shaftChecked) CheckShaftDemand(d, ctx, res);

            GasState compInlet = sol.Station(Stations.IntakeExit);
            // Falls back to the LPC exit when there is no HPC exit station; OPR, T3 and P3 are set
            // only when both ends exist.
            GasState compExit = sol.Station(Stations.HpcExit) ?? sol.Station(Stations.LpcExit);
            if (compInlet != null && compExit != null)
            {
                res.Opr = compExit.TotalPressure / compInlet.TotalPressure;
                res.T3 = compExit.TotalTemperature;
                res.P3 = compExit.TotalPressure;
            }

            // Zero stages on both compressors is reported as an error, but the rest of the
            // readouts are still computed.
            if (d.Hpc.Stages == 0 && d.Lpc.Stages == 0)
            {
                res.Errors.Add(Loc.T("没有任何压气机级：这只是一台冲压发动机，不是涡喷/涡扇", "No compressor stages at all: this is a ramjet, not a turbojet or turbofan"));
                res.Ok = false;
            }

            // 外涵喷管
            if (bypass != null && sol.Path.Find("BYPASS_NOZZLE") != null)
            {
                // Runs only when a splitter produced a bypass stream and the template contains a
                // BYPASS_NOZZLE node.
                NozzleComponent bypassNozzle = new NozzleComponent(true);
                // The bypass nozzle inlet is rebuilt from freestream total pressure times fan pressure
                // ratio times intake recovery, at fan exit temperature T2. Only the mass flow
                // comes from the splitter's bypass stream.
                GasState bypassIn = GasState.FromTotal(Stations.BypassExit, pt0 * res.Fpr * Intake.Recovery(d.Intake, tech, flightMach), res.T2, bypass.MassFlow, FlowRole.Bypass, 0.0);
                double bpA, bpB;
                DuctLoss.Bypass(d, out bpA, out bpB);
                res.DuctBypassLoss = DuctLoss.Apply(bypassIn, bpA, bpB);
                ComponentResult bnr = bypassNozzle.Solve(bypassIn, ctx);
                // Absorb's return value is ignored and the bypass outlet is stored at
                // BypassNozzleExit even if it is null.
                Absorb(sol, sol.Path.Find("BYPASS_NOZZLE"), bnr, ref res);
                sol.StationTable[Stations.BypassNozzleExit] = bnr.Outlet;
                grossBypass = bnr.Get("gross", 0.0);
                vJetBypass = bnr.Get("ve", 0.0);
            }

            // Per-stream net thrust subtracts ram drag: gross 60 kN, 50 kg/s and v0 250 m/s give
            // 47.5 kN. When static (v0 = 0) net equals gross; fuel mass is not part of the
            // ram-drag term.
            double netCore = grossCore - mdotCore * v0;
            double netBypass = grossBypass - mdotBypass * v0;
            res.VJetCore = vJetCore;
            res.VJetBypass = vJetBypass;
            res.ThrustCore = netCore;
            res.ThrustBypass = netBypass;
            res.Thrust = netCore + netBypass;
            res.WComp = wLpc + wHpc;
            res.WFan = wFan;
            res.WLpc = wLpc;
            res.WHpc = wHpc;

            if (pAmb > 0.0 && nozzleInletPt / pAmb < 1.0)
            {
                res.Errors.Add(Loc.T("涡轮出口总压低于环境压力：喷管会倒流，设计不可行", "Turbine exit total pressure is below ambient: the nozzle would reverse flow, the design is not flyable"));
                res.Ok = false;
            }
            // Only a solved core nozzle makes non-positive thrust an error; the message shows
            // thrust in kN.
            if (res.Thrust <= 0.0 && nozzleSolved)
            {
                res.Errors.Add(string.Format(
                    Loc.T("设计点净推力 {0:F1} kN ≤ 0：排气速度比来流还慢，这组参数飞不动（喷口 Vj={1:F0} m/s，来流 {2:F0} m/s）",
                          "Design-point net thrust {0:F1} kN <= 0: the exhaust is slower than the incoming stream, these numbers cannot fly (Vj={1:F0} m/s vs {2:F0} m/s incoming)"),
                    res.Thrust / 1000.0, vJetCore, v0));
                res.Ok = false;
            }

            double fuel = fuelCore + fuelAb;
            res.FuelFlow = fuel;
            // SFC = fuel * 3600 / thrust with thrust floored at 1e-9: 1.2 kg/s and 60000 N give
            // 0.072. Zero or negative thrust hits the floor and yields a very large SFC, and
            // FnPerMdot uses the same kind of floor on air flow.
            res.Sfc = fuel * 3600.0 / Math.Max(res.Thrust, 1e-9);
            res.FnPerMdot = res.Thrust / Math.Max(mdotAir, 1e-9);
            // Self-sustaining needs all three: no errors, T4 within the tech limit, and positive
            // thrust.
            res.SelfSustaining = res.Ok && res.T4 <= tech.T4Limit && res.Thrust > 0.0;

            // Every spool is reported at 100% whatever speedFrac was passed.
            Dictionary<int, double> spoolPct = new Dictionary<int, double>();
            foreach (KeyValuePair<int, double> kv in ctx.RpmDesign)
                spoolPct[kv.Key] = 100.0;
            res.Spool = Cycle.SpoolReadout(d, ctx.RpmDesign, spoolPct);
            // Complete is set before the port and map checks, which can only add warnings.
            sol.Complete = true;

            // 截面接口：节点 i 出口 = 节点 i+1 入口
            try
            {
                List<PortLink> links = Ports.Chain(d);
                sol.Ports = links;
                string problems;
                if (Ports.Problems(links, out problems) > 0)
                    sol.Warn(Loc.T("截面接口：", "Section interfaces: ") + problems);
                // Counts interfaces whose area jumps by more than 25%; the warning treats these as
                // geometry to inspect, not as errors.
                int loose = Ports.Loose(links, 25.0);
                if (loose > 0)
                {
                    sol.Warn(string.Format(
                        Loc.T("截面接口：{0} 处面积跳变超过 {1:F0}%（几何上该看一眼，不是算错）",
                              "Section interfaces: {0} places where the area jumps by more than {1:F0}% (worth a look at the geometry, not a calculation error)"),
                        loose, 25.0));
                }
            }
            catch (Exception ex)
            {
                sol.Warn(string.Format(Loc.T("截面接口校核异常：{0}", "Section interface check failed: {0}"), ex.Message));
            }

            try
            {
                // The HPC design chart (isLpc false) is attached to both the solution and its
                // result; a failure here becomes a warning.
                sol.Chart = CompressorChart.DesignChart(d, false, tech);
                if (sol.Result != null) sol.Result.Chart = sol.Chart;
            }
            catch (Exception ex)
            {
                sol.Warn(string.Format(Loc.T("特性图异常：{0}", "Compressor map error: {0}"), ex.Message));
            }

            return sol;
        }

        /// <summary>
        /// Builds throwaway components only to run their Validate checks, with fixed station
        /// numbers. IPT is checked only when it has stages, while the other parts are checked
        /// whenever they are non-null; any error clears Ok.
        /// </summary>
        private static void ValidateSpecs(EngineDesignData d, CycleResult res)
        {
            List<string> errs = new List<string>();
            if (d.Intake != null) new IntakeComponent().Validate(d, errs);
            if (d.Lpc != null) new CompressorComponent(d.Lpc, "LPC", 25, true).Validate(d, errs);
            if (d.Hpc != null) new CompressorComponent(d.Hpc, "HPC", 3, false).Validate(d, errs);
            if (d.Burner != null) new BurnerComponent().Validate(d, errs);
            if (d.Hpt != null) new TurbineComponent(d.Hpt, "HPT", 45).Validate(d, errs);
            if (d.Ipt != null && d.Ipt.Stages > 0) new TurbineComponent(d.Ipt, "IPT", 46).Validate(d, errs);
            if (d.Lpt != null) new TurbineComponent(d.Lpt, "LPT", 5).Validate(d, errs);
            if (errs.Count > 0)
            {
                foreach (string e in errs) res.Errors.Add(e);
                res.Ok = false;
            }
        }

        /// <summary>
        /// Records r under the node's part name (a repeated name overwrites the earlier one) and
        /// merges warnings, errors, scale entries and stage rows into res. A failed result adds its
        /// code and message as one more error. It returns true exactly when the component produced
        /// an outlet.
        /// </summary>
        private static bool Absorb(
            NetworkSolution sol, PathNode n, ComponentResult r, ref CycleResult res)
        {
            if (n != null && !string.IsNullOrEmpty(n.Part))
            {
                sol.Parts[n.Part] = r;
            }
            foreach (string w in r.Warnings) res.Warnings.Add(w);
            foreach (string e in r.Errors) { res.Errors.Add(e); res.Ok = false; }
            if (!r.Success)
            {
                res.Errors.Add(r.FailureCode + ": " + r.FailureMessage);
                res.Ok = false;
            }
            // Scale entries are merged by key, so a later component overwrites an earlier one with
            // the same key.
            foreach (KeyValuePair<string, ScaleInfo> kv in r.Scale) res.Scale[kv.Key] = kv.Value;
            foreach (StageRow s in r.Stages) res.Stages.Add(s);

            // 出口站入字典（out=NULL 时跳过）
            if (r.Outlet != null && n != null && n.OutletStation >= 0)
                sol.StationTable[n.OutletStation] = r.Outlet;

            // 出口状态自检：不合格只告警
            if (r.Outlet != null)
            {
                string why;
                // An invalid outlet state only adds a warning; the outlet is still stored and
                // passed downstream.
                GasValidity validity = r.Outlet.Validate(out why);
                if (validity != GasValidity.Valid)
                {
                    // The label falls back from part name to kind, and to a fixed word when there
                    // is no node.
                    string who = n != null && !string.IsNullOrEmpty(n.Part) ? n.Part : n != null ? n.Kind.ToString() : "部件";
                    sol.Warn(string.Format(Loc.T("{0} 出口状态不合格（{1}）：{2}", "{0} exit state invalid ({1}): {2}"), who, validity, why));
                }
            }
            return r.Outlet != null;
        }

        // ---------------------------------------------------------------
        //  轴功需求检查：每根有压气机负载的轴是否有涡轮驱动
        // ---------------------------------------------------------------
        private static void CheckShaftDemand(
            EngineDesignData d, SolverContext ctx, CycleResult res)
        {
            // A shaft counts as driven only if some turbine with at least one stage sits on it.
            HashSet<int> driven = new HashSet<int>();
            if (d.Hpt != null && d.Hpt.Stages > 0) driven.Add(d.Hpt.Shaft);
            if (d.Ipt != null && d.Ipt.Stages > 0) driven.Add(d.Ipt.Shaft);
            if (d.Lpt != null && d.Lpt.Stages > 0) driven.Add(d.Lpt.Shaft);
            foreach (KeyValuePair<int, double> sd in ctx.ShaftDemand)
            {
                // Demand above 1 W on an undriven shaft is an error; the message divides by 1e6 to
                // show it in MW.
                if (sd.Value > 1.0 && !driven.Contains(sd.Key))
                {
                    res.Errors.Add(string.Format(
                        Loc.T("轴 {0} 上有 {1:F2} MW 的压气机负载，但没有涡轮驱动它 → 转不起来",
                              "Shaft {0} carries {1:F2} MW of compressor load but no turbine drives it, so it cannot spin up"),
                        sd.Key, sd.Value / 1e6));
                    res.Ok = false;
                }
            }
        }

    }
}
