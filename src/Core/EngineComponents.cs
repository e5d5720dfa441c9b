/*
 * Three flow-network components, each turning one inlet gas state into outlet states plus named
 * diagnostic values in a ComponentResult. Each Solve first calls GuardInlet and returns its result
 * unchanged if the inlet is rejected. The afterburner adds heat and fuel from either a fuel ratio
 * or a target exit temperature. The nozzle computes exit velocity, area, pressure and gross thrust
 * against ambient pressure, and the duct copies totals to a new station.
 */
using System;
using System.Linq;
using UnityEngine;

namespace GaldeRo.Core
{
    public sealed class AfterburnerComponent : EngineComponentBase
    {
        public AfterburnerComponent()
        {
            ComponentId = "AFTERBURNER";
            Kind = ComponentKind.Afterburner;
            Port(new ComponentPort("in", PortRole.Inlet, FlowRole.Core, 5));
            Port(new ComponentPort("out", PortRole.Outlet, FlowRole.Core, 7));
        }

        public override ComponentResult Solve(GasState inlet, SolverContext ctx)
        {
            var d = ctx.Design;
            var tech = ctx.Tech;
            var r = new ComponentResult();
            if (!GuardInlet(inlet, r)) return r;
            var ab = d.Afterburner;

            // When the afterburner is disabled, totals, flow and fuel-air ratio pass to the
            // afterburner exit with no loss.
            if (!ab.Enabled)
            {
                r.Outlets.Add(GasState.FromTotal(Stations.AfterburnerExit, inlet.TotalPressure, inlet.TotalTemperature, inlet.MassFlow, inlet.Role, inlet.FuelAirRatio));
                r.PressureRatio = 1.0;
                r.Put("far_ab", 0);
                return r;
            }

            double eta, dpfrac;
            Cycle.AbPerformance(ab.Kind, out eta, out dpfrac);
            double t6 = inlet.TotalTemperature, p6 = inlet.TotalPressure;

            // 加热方式：油气比（kerosene LHV ≈ 43 MJ/kg）或出口温度
            double t7, far;
            double fuel = 0;
            if (ab.FuelRatio > 0)
            {
                // Fuel-ratio mode caps f at 0.045. Heat per kg of gas is f·LHV·η, for example
                // 0.02·43 MJ/kg·0.9 = 774 kJ/kg, and dividing by cp·(1 + f) gives the temperature
                // rise.
                double f = Math.Min(ab.FuelRatio, 0.045);
                double q = f * 43.0e6 * eta;
                t7 = t6 + q / Gas.Cp(t6, 0) / Math.Max(1.0 + f, 1e-6);
                double tCap = Cycle.AbMaxTemp(tech);
                if (t7 > tCap)
                {
                    // When the cap applies, the ratio is reduced to the value that reaches the capped temperature.
                    double dTc = tCap - t6, cp6 = Gas.Cp(t6, 0);
                    // Above the technology temperature cap, f is re-solved as cp·ΔT/(LHV·η −
                    // cp·ΔT) for the capped rise. It is 0 if the inlet is already at or above the
                    // cap.
                    f = dTc > 0 ? cp6 * dTc / (43.0e6 * eta - cp6 * dTc) : 0;
                    t7 = tCap;
                }
                far = f;
            }
            else if (ab.ExitTemp > t6)
            {
                // Exit-temperature mode caps the target first. f then follows from the energy
                // balance, and is 0 when the denominator is not positive.
                t7 = Math.Min(ab.ExitTemp, Cycle.AbMaxTemp(tech));
                double dT = t7 - t6;
                double den = 43.0e6 * eta - Gas.Cp(t7, 0) * dT;
                double f = den > 0 ? Gas.Cp(t6, 0) * dT / den : 0;
                far = f;
            }
            else { t7 = t6; far = 0; }

            fuel = 0; double ma7 = inlet.MassFlow;
            bool burning = far > 0;
            // Fuel mass and the burner pressure loss apply only when far is positive; otherwise
            // outlet pressure equals inlet pressure.
            if (burning) { fuel = inlet.MassFlow * far; ma7 = inlet.MassFlow + fuel; p6 *= 1.0 - dpfrac; }

            // The afterburner fuel-air ratio is added onto the inlet's own ratio.
            var out7 = GasState.FromTotal(Stations.AfterburnerExit, p6, t7, ma7, inlet.Role, inlet.FuelAirRatio + far);
            r.Outlets.Add(out7);
            r.PressureRatio = 1.0 - dpfrac;
            r.TemperatureRise = t7 - t6;
            r.FuelFlow = fuel;
            r.Put("far_ab", far);
            r.Put("eta", eta);
            r.Put("dp", dpfrac);
            r.Put("t7", t7);
            return r;
        }
    }

    public sealed class NozzleComponent : EngineComponentBase
    {
        public NozzleComponent(bool bypass)
        {
            _bypass = bypass;
            ComponentId = bypass ? "BYPASS_NOZZLE" : "NOZZLE";
            Kind = ComponentKind.Nozzle;
            Port(new ComponentPort("in", PortRole.Inlet, bypass ? FlowRole.Bypass : FlowRole.Core, bypass ? 61 : 7));
            Port(new ComponentPort("out", PortRole.Outlet, bypass ? FlowRole.Bypass : FlowRole.Core, bypass ? 62 : 9));
        }
        private readonly bool _bypass;

        public override ComponentResult Solve(GasState inlet, SolverContext ctx)
        {
            var d = ctx.Design;
            var tech = ctx.Tech;
            var r = new ComponentResult();
            if (!GuardInlet(inlet, r)) return r;
            double pAmb = ctx.AmbientPressure;
            double pt = inlet.TotalPressure, tt = inlet.TotalTemperature, mass = inlet.MassFlow;

            double ve, ae, pe, gross; bool choked;
            double mach = 0.0;
            double areaRatio = 1.0;
            // Only a core nozzle with a converging-diverging design takes this branch. Bypass
            // nozzles always use Gas.Nozzle, leaving mach at 0 and the area ratio at 1.
            if (!_bypass && d.Nozzle == NozzleKind.ConvergingDiverging)
            {
                areaRatio = Gas.DesignAreaRatio(pt, pAmb, tt); // 先求设计扩张比
                var full = Gas.NozzleFlow(mass, pt, tt, pAmb, tech.NozzleEta, NozzleKind.ConvergingDiverging,
                    mass / Math.Max(Gas.ChokedFlow(1.0, pt, tt, 0), 1e-9), areaRatio);
                ve = full.Ve; ae = full.Ae; pe = full.Pe; gross = full.Thrust; choked = full.Choked;
                mach = full.MachE;
            }
            else Gas.Nozzle(mass, pt, tt, pAmb, tech.NozzleEta, out ve, out ae, out pe, out gross, out choked);

            var o = GasState.FromTotal(_bypass ? 62 : 9, pt, tt, mass, inlet.Role, inlet.FuelAirRatio);
            // Exit Mach comes from the converging-diverging solution when positive; otherwise it
            // is estimated from mass, pressure and exit area.
            o.Mach = mach > 0 ? mach : Math.Sqrt(Math.Max(mass * mass / Math.Max(pt * pt * ae * ae, 1e-12) - 1, 0) * 2.0);
            r.Outlets.Add(o);
            r.Put("ve", ve);
            r.Put("ae", ae);
            r.Put("pe", pe);
            r.Put("gross", gross);
            double momentum = mass * ve;
            double pressure = (pe - pAmb) * ae;
            r.Put("momentum", momentum);
            r.Put("pressure", pressure);
            // Gross thrust should equal momentum plus pressure thrust, and the absolute difference
            // is reported as a consistency check.
            r.Put("split_err", Math.Abs(momentum + pressure - gross));
            r.Put("choked", choked ? 1 : 0);
            r.Put("mach_e", mach);
            r.Put("area_ratio", areaRatio);
            r.Put("pt", pt);
            return r;
        }
    }

    /// <summary>等总量直通件：总压、总温、流量与油气比原样传到出口站。</summary>
    public sealed class DuctComponent : EngineComponentBase
    {
        public DuctComponent(string id, int stationIn, int stationOut, FlowRole flow)
        {
            ComponentId = id; Kind = ComponentKind.Duct;
            _in = stationIn; _out = stationOut; _flow = flow;
            Port(new ComponentPort("in", PortRole.Inlet, flow, stationIn));
            Port(new ComponentPort("out", PortRole.Outlet, flow, stationOut));
        }
        private readonly int _in, _out;
        private readonly FlowRole _flow;

        public override ComponentResult Solve(GasState inlet, SolverContext ctx)
        {
            var r = new ComponentResult();
            if (!GuardInlet(inlet, r)) return r;
            // The outlet takes this component's own station number and flow role, not the inlet's.
            r.Outlets.Add(GasState.FromTotal(_out, inlet.TotalPressure, inlet.TotalTemperature, inlet.MassFlow, _flow, inlet.FuelAirRatio));
            r.PressureRatio = 1.0;
            return r;
        }
    }
}
