/*
 * Defines the gas-path components: intake, fan, compressor, splitter, burner and turbine. Each
 * constructor declares its ports with station numbers, and these numbers link one component's
 * outlet to the next one's inlet. Each Solve takes an inlet GasState and the SolverContext and
 * returns a ComponentResult holding outlet states, pressure ratio, temperature rise, power or fuel
 * flow, and named diagnostics added through Put. The fan and compressors report PowerRequired.
 * Turbines read ctx.ShaftDemand for their shaft and produce exactly that power, so the demand has
 * to be in the context before a turbine solves. Hard failures come back as ComponentResult.Failed
 * or are recorded with r.Fail, and warnings are kept.
 */
using System;
using System.Collections.Generic;

namespace GaldeRo.Core
{
    /// <summary>Inlet total-pressure recovery and free capture area.</summary>
    public sealed class IntakeComponent : EngineComponentBase
    {
        /// <summary>Intake solution from the last Solve.</summary>
        public IntakeSolution Last;
        /// <summary>Installed intake solution; when set, it is used instead of solving
        /// from the flight condition.</summary>
        public IntakeSolution Installed;

        /// <summary>
        /// The ram port is station 0 and the face port is station 1; the fan's inlet port also
        /// reads station 1.
        /// </summary>
        public IntakeComponent()
        {
            ComponentId = "INTAKE";
            Kind = ComponentKind.Intake;
            Port(new ComponentPort("ram", PortRole.Inlet, FlowRole.Core, 0));
            Port(new ComponentPort("face", PortRole.Outlet, FlowRole.Core, 1));
        }

        public override ComponentResult Solve(GasState inlet, SolverContext ctx)
        {
            // Physics goes through the explicit solver so components don't call formulas.
            // Prefer an installed intake solution when present.
            IntakeSolution sol = Installed != null
                ? Installed
                : IntakeSolver.Solve(ctx.Design, ctx.Mach, 0.0, ctx.Altitude);
            // Last is stored before the validity check, so a failed intake solution can still be
            // inspected afterwards.
            Last = sol;
            if (!sol.Valid) return ComponentResult.Failed(sol.FailureCode, sol.Describe());

            ComponentResult r = new ComponentResult();
            // The inlet state is only guarded here; the outlet below is built entirely from the
            // intake solution's pressure, temperature and mass flow.
            if (!GuardInlet(inlet, r)) return r;
            foreach (string w in sol.Warnings) r.Warn(w);

            // mass flow from the intake solution's legacy mass flow
            double mdot = sol.LegacyMassFlow;
            GasState f = GasState.FromTotal(Stations.IntakeExit, sol.Pt2, sol.Tt2, mdot, FlowRole.Core);
            // Face Mach and face area set the static state of the station.
            f.Mach = sol.FaceMach;
            f.SolveStaticFromArea(sol.FaceArea);
            r.Outlets.Add(f);
            r.PressureRatio = sol.Tpr;
            r.TemperatureRise = 0;
            r.Put("tpr", sol.Tpr);
            r.Put("face_mach", sol.FaceMach);
            r.Put("capture_area", sol.CaptureArea);
            // loss diagnostics
            r.Put("throat_area", sol.ThroatArea);
            r.Put("face_area", sol.FaceArea);
            r.Put("captured", sol.CapturedMassFlow);
            r.Put("available", sol.AvailableMassFlow);
            r.Put("spillage", sol.SpillageMassFlow);
            r.Put("inlet_drag", sol.InletDrag);
            r.Put("distortion", sol.DistortionIndex);
            r.Put("legacy_mdot", sol.LegacyMassFlow);
            return r;
        }

        /// <summary>Flags intake geometry outside the feasible ranges.</summary>
        public override void Validate(EngineDesignData d, List<string> errors)
        {
            // With no intake spec there is nothing to check. The checks run on the resolved spec,
            // and each range is tested on its own, so one spec can add up to three errors.
            if (d.Intake == null) return;
            IntakeSpec i = d.Intake.Resolved();
            if (i.ThroatRatio < 0.35 || i.ThroatRatio > 1.20) errors.Add(string.Format(Loc.T("进气道喉道比 {0:F2} 超出可行范围 0.35~1.20", "Intake throat ratio {0:F2} is outside the feasible 0.35-1.20"), i.ThroatRatio));
            if (i.BleedFrac < 0 || i.BleedFrac > 0.25) errors.Add(string.Format(Loc.T("进气道抽气比例 {0:P0} 超出 0~25%", "Intake bleed fraction {0:P0} is outside 0-25%"), i.BleedFrac));
            if (i.DuctBendDeg < 0 || i.DuctBendDeg > 60) errors.Add(string.Format(Loc.T("进气道管道弯曲 {0:F0}° 超出 0~60°", "Intake duct bend {0:F0} deg is outside 0-60 deg"), i.DuctBendDeg));
        }
    }

    /// <summary>
    /// Fan on a shaft with an optional reduction gearbox; efficiency is scaled by size and
    /// tip speed. The pressure ratio comes from the spec, or from the stage loading.
    /// </summary>
    public sealed class FanComponent : EngineComponentBase
    {
        public FanComponent()
        {
            ComponentId = "FAN";
            Kind = ComponentKind.Fan;
            Port(new ComponentPort("core_in", PortRole.Inlet, FlowRole.Core, 1));
            Port(new ComponentPort("core_out", PortRole.Outlet, FlowRole.Core, 2));
        }

        public override ComponentResult Solve(GasState inlet, SolverContext ctx)
        {
            EngineDesignData d = ctx.Design;
            TechLevel t = ctx.Tech;
            ComponentResult r = new ComponentResult();
            if (!GuardInlet(inlet, r)) return r;

            double ttIn = inlet.TotalTemperature;
            double ptIn = inlet.TotalPressure;
            // With no fan, pi stays 1, so ttOut equals ttIn, the total pressure passes through
            // unchanged and no shaft power is charged.
            double pi = 1.0, etaP = t.FanEtaPol;
            double gizm = 1.0, geta = 1.0;
            if (d.HasFan)
            {
                // A gear ratio of 1 or less means direct drive with gear efficiency 1.0. Otherwise
                // a given efficiency is clamped to 0.90..1.0, and 0.995 is used when none is
                // given. Example: ratio 3 on a 9000 rpm shaft gives a fan speed of 3000 rpm.
                gizm = d.Fan.GearRatio > 1.0 ? d.Fan.GearRatio : 1.0;
                geta = d.Fan.GearEta > 0 ? Math.Min(Math.Max(d.Fan.GearEta, 0.90), 1.0) : 0.995;
                if (gizm <= 1.0001) geta = 1.0;
                double nFan = ctx.ShaftRpm(d.Fan.Shaft) / gizm;                 // fan speed after the gearbox
                double vtip = Cycle.TipSpeed(d.Fan.Diameter, nFan);
                ScaleInfo sc;
                etaP = Cycle.ScaleEta(d.Fan.Diameter, d.Fan.HubTipRatio, vtip, ttIn, ptIn, t.FanEtaPol, t, 0.8, out sc);
                if (sc != null) r.Scale["FAN"] = sc;
                double psiF = Cycle.StagePi(vtip, ttIn, etaP, t.FanPsi);
                // The per-stage ratio is compounded over the stages, for example 1.2 over 2 stages
                // gives 1.44. This value is used only when the spec gives no explicit
                // PressureRatio.
                double stagePi = Math.Pow(psiF, d.Fan.Stages);
                pi = d.Fan.PressureRatio > 0 ? d.Fan.PressureRatio : stagePi;
                r.Put("fan_rpm", nFan); r.Put("fan_tip", vtip); r.Put("gear", gizm); r.Put("gear_eta", geta);
            }

            double gamma = Gas.Gamma(ttIn);
            // Exit temperature comes from the pressure ratio with gamma taken at inlet
            // temperature. Example: 288 K, pi 1.5, gamma 1.4, eta 0.9 gives 1.5^0.2857 = 1.1228,
            // so the rise is 0.1228 * 288 / 0.9 = 39.3 K and ttOut is about 327 K.
            double ttOut = ttIn + (Math.Pow(pi, (gamma - 1.0) / gamma) - 1.0) * ttIn / etaP;
            double ptOut = ptIn * pi;
            GasState o = GasState.FromTotal(Stations.FanExit, ptOut, ttOut, inlet.MassFlow, FlowRole.Core);
            r.Outlets.Add(o);
            r.PressureRatio = pi;
            r.TemperatureRise = ttOut - ttIn;
            if (d.HasFan && pi > 1.0001)
            {
                // Shaft power: Cp*dT over the mechanical and gearbox efficiencies.
                r.PowerRequired = inlet.MassFlow * Gas.Cp(ttOut) * (ttOut - ttIn)
                    / (t.MechEfficiency * geta);
            }
            r.Put("fpr", pi); r.Put("eta", etaP);
            r.Put("work", r.PowerRequired);
            return r;
        }
    }

    /// <summary>
    /// LPC or HPC multi-stage compression on a shaft. Variable inlet guide vanes cost
    /// efficiency at part speed; the HPC can bleed at its middle stage when requested.
    /// </summary>
    public sealed class CompressorComponent : EngineComponentBase
    {
        private readonly CompressorSpec _spec;
        private readonly string _name;
        /// <summary>
        /// The outlet station is used both for the outlet port and for the station of the produced
        /// gas state.
        /// </summary>
        private readonly int _outStation;
        /// <summary>
        /// Selects the LPC or HPC efficiency, and keeps the LPC from taking mid-stage bleed.
        /// </summary>
        private readonly bool _lowPressure;

        public CompressorComponent(CompressorSpec spec, string name, int outStation, bool lowPressure)
        {
            _spec = spec;
            _name = name;
            _outStation = outStation;
            _lowPressure = lowPressure;
            ComponentId = name;
            Kind = ComponentKind.Compressor;
            Port(new ComponentPort("in", PortRole.Inlet, FlowRole.Core, -1));
            Port(new ComponentPort("out", PortRole.Outlet, FlowRole.Core, outStation));
        }

        /// <summary>Mid-stage bleed fraction for an axial compressor of at least 4 stages with
        /// bleed on: the spec's own fraction (capped at 25%) if set, otherwise a schedule that
        /// opens below 92% speed (capped at 12%). 0 when off.</summary>
        public static double BleedOf(CompressorSpec spec, double nc)
        {
            if (spec == null || !spec.Bleed) return 0;
            if (spec.Stages < 4 || spec.Kind != CompressorKind.Axial) return 0;
            // An explicit fraction wins.
            if (spec.BleedFrac > 1e-6) return Math.Min(spec.BleedFrac, 0.25);
            // The explicit fraction is returned at any speed. Without one, bleed grows as speed
            // falls below 92%: at nc 0.77 it is 0.10 * 0.15 / 0.30 = 0.05, and at nc 0.50 it would
            // be 0.14 but is capped at 0.12.
            if (nc >= 0.92) return 0;
            double b = 0.10 * (0.92 - nc) / 0.30;
            return b > 0.12 ? 0.12 : (b > 0 ? b : 0);
        }

        public override ComponentResult Solve(GasState inlet, SolverContext ctx)
        {
            EngineDesignData d = ctx.Design;
            TechLevel t = ctx.Tech;
            ComponentResult r = new ComponentResult();
            if (!GuardInlet(inlet, r)) return r;

            double ptIn = inlet.TotalPressure;
            double ttIn = inlet.TotalTemperature;
            double tt = ttIn;
            double mdot = inlet.MassFlow;
            // The base polytropic efficiency is corrected by a per-kind delta before any size or
            // speed scaling.
            double etaP = (_lowPressure ? t.LpcEtaPol : t.HpcEtaPol) + CompressorPhysics.EtaDelta(_spec.Kind);
            double bleed = 0;
            int bStage = 0;
            // With zero stages the scaling, VIGV and bleed adjustments are skipped and the loop
            // does not run. The outlet then repeats the inlet totals, with ratio 1 and zero work.
            if (_spec.Stages > 0)
            {
                double n = ctx.ShaftRpm(_spec.Shaft);
                double vtip = Cycle.TipSpeed(_spec.MaxTip(), n);
                ScaleInfo sc;
                etaP = Cycle.ScaleEta(_spec.MaxTip(), _spec.HubTipRatio, vtip, ttIn, ptIn, etaP, t, 0.55, out sc);
                if (sc != null) r.Scale[_name] = sc;
                // Part speed: variable inlet guide vanes cost efficiency as speed drops.
                double nc = ctx.SpeedFrac > 1e-6 ? ctx.SpeedFrac : 1.0;
                if (nc < 0.999 && _spec.Vigv && _spec.Stages >= 4 && _spec.Kind == CompressorKind.Axial) etaP *= (1.0 - 0.020 * (1.0 - nc));
                bleed = BleedOf(_spec, nc);
                // Example: a bleed of 0.05 multiplies the efficiency by 0.9995.
                if (bleed > 0) etaP *= (1.0 - 0.010 * bleed);   // efficiency penalty for bleed
            }
            // Bleed is taken at the middle stage, HPC only
            bStage = bleed > 0 && !_lowPressure && _spec.Stages >= 2 ? _spec.Stages / 2 : 0;
            double work = 0;

            // The stages are chained: each stage uses its own tip diameter and loading, starts
            // from the previous stage's exit temperature and pressure, and adds work at the
            // current flow. Stages after the bleed point therefore do work on less air.
            for (int i = 0; i < _spec.Stages; i++)
            {
                double n = ctx.ShaftRpm(_spec.Shaft);
                double vtip = Cycle.TipSpeed(_spec.TipOf(i), n);
                double psi = t.CompressorPsi * _spec.PsiOf(i) * CompressorPhysics.PsiFactor(_spec.Kind);
                double stagePi = Cycle.StagePi(vtip, tt, etaP, psi);
                double ttStageIn = tt;
                tt = ttStageIn + Cycle.StageDTComp(vtip, ttStageIn, psi);
                // Work uses the mean of Cp at stage inlet and stage exit, divided by the
                // mechanical efficiency.
                work += mdot * 0.5 * (Gas.Cp(ttStageIn) + Gas.Cp(tt)) * (tt - ttStageIn) / t.MechEfficiency;
                // PIn is recorded before ptIn is advanced, so each row shows that stage's own
                // inlet pressure.
                r.Stages.Add(new StageRow { Part = _name, Index = i + 1, Pi = stagePi, TIn = ttStageIn, TOut = tt, PIn = ptIn, MassFlow = mdot });
                ptIn *= stagePi;
                if (bStage > 0 && (i + 1) == bStage)
                {
                    // Mid-compressor bleed: the flow after this stage is reduced.
                    double bleedFlow = mdot * bleed;
                    // The bled air is not emitted as an outlet; it only leaves the core flow and
                    // is recorded through Put.
                    mdot -= bleedFlow;
                    r.Put("bleed_flow", bleedFlow);
                    r.Put("bleed_stage", bStage);
                    r.Put("bleed_frac", bleed);
                }
            }

            // The outlet keeps the inlet's flow role, and its mass flow is net of any bleed.
            GasState o = GasState.FromTotal(_outStation, ptIn, tt, mdot, inlet.Role);
            r.Outlets.Add(o);
            // pressure ratio over the compressor inlet
            r.PressureRatio = inlet.TotalPressure > 1e-9 ? ptIn / inlet.TotalPressure : 1.0;
            r.TemperatureRise = tt - ttIn;
            r.PowerRequired = work;
            r.Put("opr", r.PressureRatio); r.Put("work", work);
            return r;
        }

        public override void Validate(EngineDesignData d, List<string> errors)
        {
            if (_spec.Stages < 0) errors.Add(_name + Loc.T(" 级数为负", " has a negative stage count"));
            if (_spec.Stages > 20) errors.Add(_name + Loc.T(" 级数超过 20（不是发动机，是一台风机）", " has more than 20 stages (that is a fan, not an engine)"));
        }
    }

    /// <summary>
    /// Splits the flow into core and bypass by the bypass ratio.
    /// </summary>
    public sealed class SplitterComponent : EngineComponentBase
    {
        public SplitterComponent()
        {
            ComponentId = "SPLITTER";
            Kind = ComponentKind.Splitter;
            // The inlet and core ports share station 2; the bypass branch goes to station 61.
            Port(new ComponentPort("in", PortRole.Inlet, FlowRole.Core, 2));
            Port(new ComponentPort("core", PortRole.Outlet, FlowRole.Core, 2));
            Port(new ComponentPort("bypass", PortRole.Outlet, FlowRole.Bypass, 61));
        }

        public override ComponentResult Solve(GasState inlet, SolverContext ctx)
        {
            ComponentResult r = new ComponentResult();
            if (!GuardInlet(inlet, r)) return r;
            // A negative bypass ratio is clamped to 0, which sends all the flow to the core.
            // Example: 100 kg/s at bpr 4 gives 20 kg/s core and 80 kg/s bypass, both at the
            // inlet's total pressure and temperature.
            double bpr = Math.Max(ctx.Design.BypassRatio(), 0.0);
            double mCore = inlet.MassFlow / (1.0 + bpr);
            double mBy = inlet.MassFlow - mCore;
            GasState core = GasState.FromTotal(Stations.FanExit, inlet.TotalPressure, inlet.TotalTemperature, mCore, FlowRole.Core);
            GasState by = GasState.FromTotal(Stations.BypassExit, inlet.TotalPressure, inlet.TotalTemperature, mBy, FlowRole.Bypass);
            r.Outlets.Add(core); r.Outlets.Add(by);
            r.Put("bpr", bpr); r.Put("mdot_core", mCore); r.Put("mdot_bypass", mBy);
            // The failure is a fresh result, so the outlets and values already put on r are
            // dropped.
            if (inlet.MassFlow > 0 && mCore <= 0) return ComponentResult.Failed("CORE_FLOW_ZERO", Loc.T("核心机流量为零：检查风扇轮毂比 / 涵道比", "Core flow is zero: check the fan hub/tip ratio and the bypass ratio"));
            return r;
        }
    }

    /// <summary>
    /// Burner: heats the core flow to T4 (capped at the technology limit) and finds the
    /// fuel-air ratio from the energy balance.
    /// </summary>
    public sealed class BurnerComponent : EngineComponentBase
    {
        public BurnerComponent()
        {
            ComponentId = "BURNER";
            Kind = ComponentKind.Burner;
            Port(new ComponentPort("in", PortRole.Inlet, FlowRole.Core, 3));
            Port(new ComponentPort("out", PortRole.Outlet, FlowRole.Core, 4));
        }

        public override ComponentResult Solve(GasState inlet, SolverContext ctx)
        {
            EngineDesignData d = ctx.Design;
            TechLevel t = ctx.Tech;
            ComponentResult r = new ComponentResult();
            if (!GuardInlet(inlet, r)) return r;

            Cycle.BurnerPerf bp = Cycle.BurnerPerformance(d.Burner);
            // The burner's pressure loss is applied by multiplying the inlet total pressure by
            // sigma.
            double ptAfter = inlet.TotalPressure * bp.Sigma;
            // Requested T4 is clamped to the technology limit; only a warning is raised and
            // solving continues.
            double t4 = Math.Min(d.Burner.ExitTemp, t.T4Limit);
            if (d.Burner.ExitTemp > t.T4Limit)
                r.Warn(string.Format(Loc.T("设定 T4={0:F0} K 超过技术上限 {1:F0} K，已按上限", "Requested T4={0:F0} K is above the {1:F0} K technology limit, clamped to the limit"), d.Burner.ExitTemp, t.T4Limit));

            r.Put("sigma", bp.Sigma); r.Put("eta", bp.Eta); r.Put("pattern", bp.PatternFactor); r.Put("t4", t4);

            // Both failure paths still emit a burner-exit state at T4, with unchanged mass flow
            // and the inlet fuel-air ratio. Warnings are copied across because Failed creates a
            // new result.
            if (t4 <= inlet.TotalTemperature)
            {
                ComponentResult fail = ComponentResult.Failed("T4_BELOW_COMPRESSOR", string.Format(Loc.T("T4={0:F0}K 不高于压气机出口 {1:F0}K：无法加热", "T4={0:F0} K is not above the compressor exit {1:F0} K: nothing to heat"), t4, inlet.TotalTemperature));
                foreach (string w in r.Warnings) fail.Warn(w);
                fail.Put("t4", t4); fail.Put("far", 0.0);
                fail.Outlets.Add(GasState.FromTotal(Stations.BurnerExit, ptAfter, t4, inlet.MassFlow, FlowRole.Core, inlet.FuelAirRatio));
                return fail;
            }

            double cpIn = Gas.Cp(inlet.TotalTemperature);
            double cp4 = Gas.Cp(t4);
            double dT4 = t4 - inlet.TotalTemperature;
            // The denominator is the heat released per kg of fuel, 43 MJ/kg times combustion
            // efficiency, minus the heat needed to bring that fuel up to T4. If it is zero or
            // below, no fuel-air ratio can balance the energy.
            double den = 43.0e6 * bp.Eta - cp4 * dT4;
            if (den <= 0)
            {
                ComponentResult fail = ComponentResult.Failed("BURNER_ENERGY", Loc.T("燃烧室温升过高，能量不守恒（检查 T4 与 LHV 模型）", "Burner temperature rise is too high and the energy does not balance (check T4 and the LHV model)"));
                foreach (string w in r.Warnings) fail.Warn(w);
                fail.Put("t4", t4); fail.Put("far", 0.0);
                fail.Outlets.Add(GasState.FromTotal(Stations.BurnerExit, ptAfter, t4, inlet.MassFlow, FlowRole.Core, inlet.FuelAirRatio));
                return fail;
            }

            // Example: 700 K in, T4 1600 K, Cp 1100 in and 1250 at T4, eta 0.99. Then den =
            // 42.57e6 - 1.125e6 = 41.445e6 and far = 1100 * 900 / 41.445e6 = 0.0239.
            double far = cpIn * dT4 / den;
            // A high ratio only warns; the solution is still returned.
            if (far > 0.08) r.Warn(string.Format(Loc.T("油气比 f={0:F3} 偏高（典型上限 ~0.068），燃烧室可能熄火", "Fuel/air ratio f={0:F3} is high (typical ceiling ~0.068); the burner may blow out"), far));

            double fuelF = inlet.MassFlow * far;
            // The outlet mass flow includes the fuel, and the fuel-air ratio travels with the gas
            // to later components.
            GasState o = GasState.FromTotal(Stations.BurnerExit, ptAfter, t4, inlet.MassFlow + fuelF, FlowRole.Core, far);
            r.Outlets.Add(o);
            r.PressureRatio = bp.Sigma;
            r.TemperatureRise = dT4;
            r.FuelFlow = fuelF;
            r.Put("far", far); r.Put("fuel", fuelF); r.Put("mdot_out", o.MassFlow);
            return r;
        }

        public override void Validate(EngineDesignData d, List<string> errors)
        {
            if (d.Burner.ExitTemp <= 0) errors.Add(Loc.T("燃烧室出口温度未设定（必须 > 0）", "Burner exit temperature is not set (must be > 0)"));
            if (d.Burner.Length <= 0) errors.Add(Loc.T("燃烧室长度必须为正", "Burner length must be positive"));
        }
    }

    /// <summary>
    /// HPT or LPT on a shaft: efficiency scaled by size and tip speed, work capacity from the
    /// stage count, and the temperature drop set by the shaft's power demand.
    /// </summary>
    public sealed class TurbineComponent : EngineComponentBase
    {
        private readonly TurbineSpec _spec;
        private readonly string _name;
        private readonly int _outStation;

        public TurbineComponent(TurbineSpec spec, string name, int outStation)
        {
            _spec = spec;
            _name = name;
            _outStation = outStation;
            ComponentId = name;
            Kind = ComponentKind.Turbine;
            Port(new ComponentPort("in", PortRole.Inlet, FlowRole.Core, -1));
            Port(new ComponentPort("out", PortRole.Outlet, FlowRole.Core, outStation));
        }

        public override ComponentResult Solve(GasState inlet, SolverContext ctx)
        {
            TechLevel t = ctx.Tech;
            ComponentResult r = new ComponentResult();
            if (!GuardInlet(inlet, r)) return r;

            // A turbine with no stages passes the gas through unchanged and produces no power.
            if (_spec.Stages <= 0)
            {
                r.Outlets.Add(GasState.FromTotal(_outStation, inlet.TotalPressure, inlet.TotalTemperature,
                    inlet.MassFlow, inlet.Role, inlet.FuelAirRatio));
                r.PressureRatio = 1.0;
                return r;
            }

            double n = ctx.ShaftRpm(_spec.Shaft);
            double vtip = Cycle.TipSpeed(_spec.MaxTip(), n);
            // Only the exact name "LPT" picks the LPT efficiency; every other name uses the HPT
            // value.
            double eta = _name == "LPT" ? t.LptEtaPol : t.HptEtaPol;
            ScaleInfo sc;
            eta = Cycle.ScaleEta(_spec.MaxTip(), _spec.HubTipRatio, vtip, inlet.TotalTemperature, inlet.TotalPressure,
                eta, t, 1.4, out sc);
            if (sc != null) r.Scale[_name] = sc;
            bool prBound;
            // cap is the largest temperature drop the stages can deliver. prBound reports whether
            // the per-stage pressure-ratio limit, rather than tip speed, set that cap.
            double cap = Cycle.TurbineCapacityDt(_spec, t, n, inlet.TotalTemperature, eta, t.TurbinePsi, out prBound);
            // If no demand is recorded for this shaft, demand is 0, so the turbine takes no
            // temperature drop.
            double demand = ctx.ShaftDemand.ContainsKey(_spec.Shaft) ? ctx.ShaftDemand[_spec.Shaft] : 0.0;

            double tt4 = inlet.TotalTemperature;
            double pt4 = inlet.TotalPressure;
            // The needed drop is demand over mdot times Cp at turbine inlet, with a floor so the
            // division cannot be by zero. Example: 20 MW at 50 kg/s with Cp 1200 needs about 333
            // K.
            double dTNeed = demand / Math.Max(inlet.MassFlow * Gas.Cp(tt4), 1e-9);
            r.Put("demand", demand); r.Put("capacity", cap); r.Put("dT_need", dTNeed);
            if (prBound)
            {
                r.Put("pr_bound", 1.0);
                r.Warn(string.Format(Loc.T("{0} 的单级落压比顶到 {1:F2} 的极限：这一级的功被压比卡住，不是叶尖速度不够", "{0} is at the {1:F2} per-stage pressure limit: this stage is capped by pressure ratio, not by tip speed"), _name, t.TurbStagePrMax));
            }
            // Stage-short failure; get over it by adding stages, but don't magic work.
            if (dTNeed > cap * 1.02)
            {
                r.Fail(string.Format(prBound
                    ? Loc.T("{0} 级数不足（单级落压比已顶到 {2:F2} 的极限）：需要 ΔT={1:F1}K，{3} 级只能提供 {4:F1}K——要更多功得加级", "{0} has too few stages (a single stage is already at the {2:F2} pressure limit): needs dT={1:F1} K, {3} stage(s) give only {4:F1} K - add a stage for more work")
                    : Loc.T("{0} 级数不足：需要 ΔT={1:F1}K，{3} 级只能提供 {4:F1}K", "{0} has too few stages: needs dT={1:F1} K, {3} stage(s) give only {4:F1} K"),
                    _name, dTNeed, t.TurbStagePrMax, _spec.Stages, cap));
                dTNeed = cap;
                r.Put("stage_short", 1.0);
            }

            double tOut = tt4 - dTNeed;
            double prTurb = Cycle.PrFromTr(tt4, tOut, eta);
            // The total pressure ratio may not exceed the per-stage limit over all stages.
            double stageCapPr = Math.Pow(t.TurbStagePrMax, _spec.Stages);
            if (prTurb > stageCapPr)
                r.Fail(string.Format(Loc.T("{0} 落压比 {1:F2} 超过 {2} 级的极限 {3:F2}", "{0} pressure ratio {1:F2} exceeds the {2}-stage limit {3:F2}"), _name, prTurb, _spec.Stages, stageCapPr));
            // Warns when the outlet temperature falls below 40% of the inlet temperature.
            if (tOut < 0.4 * tt4) r.Warn(string.Format(Loc.T("{0} 温降过大（{1:F0}→{2:F0}K），涡轮可能超负荷", "{0} temperature drop is too large ({1:F0} to {2:F0} K); the turbine may be overloaded"), _name, tt4, tOut));

            // Outlet pressure is the inlet pressure divided by the turbine ratio, with the ratio
            // floored to avoid dividing by zero. The fuel-air ratio and flow role carry through.
            GasState o = GasState.FromTotal(_outStation, pt4 / Math.Max(prTurb, 1e-9), tOut, inlet.MassFlow, inlet.Role, inlet.FuelAirRatio);
            r.Outlets.Add(o);
            r.PowerProduced = demand;
            r.PressureRatio = prTurb;
            r.TemperatureRise = tOut - tt4;
            r.Put("pi", prTurb); r.Put("t_out", tOut);
            return r;
        }

        public override void Validate(EngineDesignData d, List<string> errors)
        {
            // Only bladed turbines are checked; a shaft number below 1 counts as not mounted.
            if (_spec.Stages > 0 && _spec.Shaft < 1) errors.Add(_name + Loc.T(" 没有挂在任何轴上", " is not mounted on any shaft"));
        }
    }
}
