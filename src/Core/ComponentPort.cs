/*
 * Describes how one engine component is wired and solved. Each component registers its ports
 * through Port, which sorts them into inlet and outlet lists by role. A solve takes an inlet gas
 * state and a SolverContext, which carries the flight condition, a speed fraction and per-shaft
 * tables that persist between component solves. It returns a ComponentResult with outlets, powers
 * and diagnostics. Solve implementations are expected to call GuardInlet first and return the
 * result unchanged when it reports false.
 */
namespace GaldeRo.Core
{
    public sealed class ComponentPort
    {
        public PortRole Role;
        public FlowRole Flow;
        public string   PortId = "";
        /// <summary>
        /// Stays at -1 unless the constructor sets a station.
        /// </summary>
        public int      Station = -1;
        /// <summary>
        /// NaN means no area is known, and Describe then leaves the area out.
        /// </summary>
        public double   Area = double.NaN;
        public ComponentPort() { }
        public ComponentPort(string id, PortRole role, FlowRole flow, int station, double area = double.NaN)
        {
            PortId = id; Role = role; Flow = flow; Station = station; Area = area;
        }
        /// <summary>
        /// Describe builds the id, a plain arrow for an inlet or the localized out-arrow for any
        /// other role, then the flow and the station name; " A=" with four decimals is added only
        /// when Area is finite.
        /// </summary>
        public string Describe() => $"{PortId}{(Role == PortRole.Inlet ? "→" : Loc.T("→出", "→out"))}/{Flow}/{Stations.Name(Station)}{(GasState.IsFinite(Area) ? $" A={Area:F4}m²" : "")}";
    }
    public sealed class SolverContext
    {
        public EngineDesignData Design;
        public TechLevel Tech;
        public double Altitude;
        public double Mach;
        /// <summary>Speed fraction this solve is run at; scales the design shaft speeds.</summary>
        public double SpeedFrac = 1.0;
        /// <summary>Ambient static pressure/temperature at the inlet face (Pa, K) and the
        /// flight velocity.</summary>
        public double AmbientPressure;
        public double AmbientTemperature;
        public double FlightVelocity;
        /// <summary>Per-shaft mechanical power absorbed by compressor/fan components (W).</summary>
        public System.Collections.Generic.Dictionary<int, double> ShaftDemand = new System.Collections.Generic.Dictionary<int, double>();
        /// <summary>
        /// Demand only builds up, because non-positive or NaN watts add zero (NaN &gt; 0 is false).
        /// For example, AddDemand(1, 5e6) followed by AddDemand(1, -2e6) leaves shaft 1 at 5e6 W.
        /// </summary>
        public void AddDemand(int shaft, double watts) { ShaftDemand.TryGetValue(shaft, out double c); ShaftDemand[shaft] = c + (watts > 0 ? watts : 0); }
        public System.Collections.Generic.Dictionary<int, double> RpmDesign = new System.Collections.Generic.Dictionary<int, double>();
        public System.Collections.Generic.List<string> Warnings = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Returns 0 for a shaft that never received demand.
        /// </summary>
        public double Demand(int shaft) => ShaftDemand.TryGetValue(shaft, out double w) ? w : 0;
        /// <summary>
        /// Scales the design speed by SpeedFrac, so 10000 rpm at 0.9 gives 9000. A shaft with no
        /// design entry gives 0 at any fraction.
        /// </summary>
        public double ShaftRpm(int shaft) => RpmDesign.TryGetValue(shaft, out double n) ? n * SpeedFrac : 0;
    }
    public sealed class ComponentResult
    {
        /// <summary>
        /// Starts true. Only Failed, or a caller that sets it, makes it false; Fail just records a
        /// message in Errors.
        /// </summary>
        public bool   Success = true;
        public string FailureCode = "";
        public string FailureMessage = "";
        public System.Collections.Generic.List<GasState> Outlets = new System.Collections.Generic.List<GasState>();
        /// <summary>First outlet — components with a single main gas path read this.</summary>
        public GasState Outlet => Outlets.Count > 0 ? Outlets[0] : null;
        /// <summary>Power absorbed and produced by this component (W).</summary>
        public double PowerRequired;
        public double PowerProduced;
        /// <summary>
        /// Defaults to 1 for components that never set it.
        /// </summary>
        public double PressureRatio = 1;
        /// <summary>Fuel mass flow this component burns (kg/s).</summary>
        public double FuelFlow;
        public double TemperatureRise;
        public System.Collections.Generic.List<StageRow> Stages = new System.Collections.Generic.List<StageRow>();
        public System.Collections.Generic.Dictionary<string, ScaleInfo> Scale = new System.Collections.Generic.Dictionary<string, ScaleInfo>();
        public System.Collections.Generic.List<string> Warnings = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Errors = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.Dictionary<string, double> Diagnostics = new System.Collections.Generic.Dictionary<string, double>();
        public void Warn(string s) => Warnings.Add(s);
        public void Fail(string s) => Errors.Add(s);
        /// <summary>
        /// Overwrites any value already stored under the key.
        /// </summary>
        public void Put(string key, double v) => Diagnostics[key] = v;
        /// <summary>
        /// Returns the fallback when the key was never Put.
        /// </summary>
        public double Get(string key, double fallback = 0) => Diagnostics.TryGetValue(key, out double v) ? v : fallback;
        public static ComponentResult Failed(string code, string message) =>
            new ComponentResult { Success = false, FailureCode = code, FailureMessage = message };
        /// <summary>
        /// Shows the first outlet, or a localized placeholder when there are no outlets.
        /// </summary>
        public string Describe() => Outlet != null ? Outlet.Describe() : Loc.T("(无出口)", "(no outlet)");
    }
    public abstract class EngineComponentBase : IEngineComponent
    {
        public string ComponentId = "";
        public ComponentKind Kind = ComponentKind.Duct;
        /// <summary>
        /// The interface's IList views and the public Inlets/Outlets return these same list
        /// instances, so changes made through either are shared.
        /// </summary>
        private readonly System.Collections.Generic.List<ComponentPort> _in = new System.Collections.Generic.List<ComponentPort>();
        private readonly System.Collections.Generic.List<ComponentPort> _out = new System.Collections.Generic.List<ComponentPort>();
        string IEngineComponent.ComponentId => ComponentId;
        ComponentKind IEngineComponent.Kind => Kind;
        System.Collections.Generic.IList<ComponentPort> IEngineComponent.InletPorts => _in;
        System.Collections.Generic.IList<ComponentPort> IEngineComponent.OutletPorts => _out;
        public System.Collections.Generic.List<ComponentPort> Inlets => _in;
        public System.Collections.Generic.List<ComponentPort> Outlets => _out;
        /// <summary>
        /// Any role other than Inlet is filed as an outlet.
        /// </summary>
        protected void Port(ComponentPort p) { if (p.Role == PortRole.Inlet) _in.Add(p); else _out.Add(p); }
        /// <summary>
        /// Fills r with NO_INLET for a null state or BAD_INLET for an invalid one and returns
        /// false; the message names ComponentId. The result is only changed on failure.
        /// </summary>
        protected bool GuardInlet(GasState inlet, ComponentResult r)
        {
            if (inlet == null)
            {
                r.Success = false; r.FailureCode = "NO_INLET";
                r.FailureMessage = string.Format(Loc.T("{0} 没拿到入口状态", "{0}: no inlet state"), ComponentId);
                return false;
            }
            GasValidity validity = inlet.Validate(out string why);
            // Only Valid passes; any other validity is reported with its reason and value.
            if (validity != GasValidity.Valid)
            {
                r.Success = false; r.FailureCode = "BAD_INLET";
                r.FailureMessage = string.Format(Loc.T("{0} 的入口状态不能用：{1}（{2}）", "{0}: inlet state unusable — {1} ({2})"), ComponentId, why, validity);
                return false;
            }
            return true;
        }
        public abstract ComponentResult Solve(GasState inlet, SolverContext ctx);
        /// <summary>
        /// The default adds no errors, so it only needs overriding for components with design rules
        /// to check.
        /// </summary>
        public virtual void Validate(EngineDesignData d, System.Collections.Generic.List<string> errors) { }
    }
}
