using System.Collections.Generic;

namespace GaldeRo.Core
{
    /// <summary>
    /// One shaft in a multi-spool engine.
    ///
    /// A two-spool design has an outer HP shaft and an inner LP shaft; a
    /// three-spool design adds an intermediate shaft.  Each shaft carries its
    /// own inertia and its own design speed.
    ///
    /// RpmDesign and OmegaDesign copy the design point that
    /// <see cref="GaldeRo.Core.Cycle.DesignShaftSpeeds"/> sizes the engine to,
    /// so a shaft whose fraction is 1.0 reproduces the design condition exactly.
    /// </summary>
    public sealed class ShaftDefinition
    {
        public int Id;
        public string Name = "N1";
        public double RpmDesign;
        public double OmegaDesign;
        public double Inertia;
        public double AccessoryLoad;
        public List<string> Rotors = new List<string>();
        public List<string> Turbines = new List<string>();

        public string Describe()
        {
            return string.Format("{0}：{1:F0} rpm · J={2:F2} kg·m² · 转子[{3}] · 涡轮[{4}]",
                Name, RpmDesign, Inertia,
                Rotors.Count == 0 ? "-" : string.Join("/", Rotors.ToArray()),
                Turbines.Count == 0 ? "-" : string.Join("/", Turbines.ToArray()));
        }
    }

    /// <summary>
    /// The run state of one shaft.
    ///
    /// Turns a power surplus into a change of angular speed and clamps the
    /// result into the envelope the engine can run through.
    /// </summary>
    public sealed class ShaftState
    {
        /// <summary>
        /// Run envelope of 2 % to 106 % of design speed. TorqueBalance and ShaftTorque repeat these
        /// bounds, so change them together.
        /// </summary>
        public const double MinFraction = 0.02;
        public const double MaxFraction = 1.06;

        public int Id;
        public string Name = "N1";
        /// <summary>Current angular speed, rad/s.  Never tied to airflow.</summary>
        public double Omega;
        /// <summary>Design angular speed — the denominator of <see cref="Percent"/>.</summary>
        public double OmegaDesign;
        public double Inertia;
        /// <summary>Turbine power driving this shaft, W.</summary>
        public double TurbinePower;
        /// <summary>Power the compressor(s) on this shaft absorb, W.</summary>
        public double LoadPower;
        /// <summary>Gearbox and accessory drag, W.</summary>
        public double AccessoryPower;

        /// <summary>
        /// Converts rad/s to rpm, e.g. 1000 rad/s is about 9549 rpm.
        /// </summary>
        public double Rpm { get { return Omega * 60.0 / (2.0 * System.Math.PI); } }
        /// <summary>
        /// Current speed as a fraction of design.  Setting it never drops the
        /// angular speed below 1 rad/s.
        /// </summary>
        public double SpeedFraction
        {
            get { return OmegaDesign > 1e-9 ? Omega / OmegaDesign : 0.0; }
            // The 1 rad/s floor keeps Omega positive for the divisions below. Setting 0 on a 900
            // rad/s shaft leaves 1 rad/s, not 0.
            set { Omega = System.Math.Max(OmegaDesign * value, 1.0); }
        }
        public double Percent { get { return SpeedFraction * 100.0; } }
        public double SurplusW { get { return TurbinePower - LoadPower - AccessoryPower; } }
        /// <summary>
        /// Dividing by at least 1 rad/s keeps the torque finite on a shaft at rest.
        /// </summary>
        public double NetTorque { get { return SurplusW / System.Math.Max(Omega, 1.0); } }

        public void UpdatePower(double turbineW, double loadW)
        {
            // Negative inputs become zero, so neither term can reverse sign.
            TurbinePower = System.Math.Max(turbineW, 0.0);
            LoadPower = System.Math.Max(loadW, 0.0);
        }

        /// <summary>
        /// One explicit-Euler step of J·dω/dt = P_turbine − P_compressor.
        /// Returns the change in angular speed so a caller can check it.
        /// </summary>
        public double Integrate(double dt)
        {
            // No step for non-positive dt or near-zero inertia; this also keeps the division below
            // away from zero.
            if (dt <= 0.0 || Inertia <= 1e-9) return 0.0;
            double omega = System.Math.Max(Omega, 1.0);
            // From J·ω·dω/dt = surplus power. E.g. 100 kW surplus, J = 2 kg·m², ω = 1000 rad/s
            // gives 50 rad/s², so 1 rad/s over dt = 0.02 s.
            double dOmega = (SurplusW / (Inertia * omega)) * dt;
            // The floor is applied before the ceiling. The returned dOmega is the unclamped step,
            // not the change actually made.
            Omega = System.Math.Max(Omega + dOmega, OmegaDesign * MinFraction);
            if (Omega > OmegaDesign * MaxFraction) Omega = OmegaDesign * MaxFraction;
            return dOmega;
        }

        /// <summary>
        /// Move this shaft toward a target fraction using first-order inertia
        /// lag, limited by what the surplus power allows, then clamp to the
        /// envelope.  Returns the change in angular speed.
        /// </summary>
        public double StepToward(double targetFraction, double dt)
        {
            if (dt <= 0.0) return 0.0;
            // The target is clamped to the envelope before the gap is measured.
            double target = System.Math.Min(System.Math.Max(targetFraction, MinFraction), MaxFraction);
            double current = SpeedFraction;
            double delta = target - current;
            // Within 1e-5 of target, snap to it and report 0, even though Omega may move slightly
            // in the snap.
            if (System.Math.Abs(delta) < 1e-5)
            {
                SpeedFraction = target;
                return 0.0;
            }
            double surplus = System.Math.Abs(SurplusW);
            double tauSec;
            if (surplus > 1.0 && Inertia > 1e-6)
            {
                // The lag time is stored kinetic energy over surplus power. E.g. J = 2, ω = 1000
                // stores 1 MJ; at 500 kW surplus τ is 2 s. It is then held between 0.15 and 6 s.
                double stored = 0.5 * Inertia * Omega * Omega;
                tauSec = stored / surplus;
            }
            else
                tauSec = 1.0;
            tauSec = System.Math.Min(System.Math.Max(tauSec, 0.15), 6.0);
            // The fraction of the remaining gap closed this step. dt = 0.02 s with τ = 2 s closes
            // about 1 %.
            double alpha = 1.0 - System.Math.Exp(-dt / tauSec);
            double before = Omega;
            double frac = current + delta * alpha;
            // The surplus caps the move at what one Euler step would reach. If the surplus sign
            // opposes the target direction, maxStep lies on the far side of current and wins, so
            // the shaft follows its power balance.
            if (surplus > 1.0 && Inertia > 1e-6)
            {
                double netTorque = SurplusW / (Inertia * System.Math.Max(Omega, 1.0));
                double maxStep = current + (netTorque * dt) / System.Math.Max(OmegaDesign, 1e-9);
                frac = delta > 0.0
                    ? System.Math.Min(frac, maxStep)
                    : System.Math.Max(frac, maxStep);
            }
            // Clamped again to the envelope; the setter also floors Omega at 1 rad/s.
            SpeedFraction = System.Math.Min(System.Math.Max(frac, MinFraction), MaxFraction);
            return Omega - before;
        }
    }

    /// <summary>
    /// The engine's shafts, their run state, and the jobs that need every shaft
    /// at once: deriving the split from a machine, stepping them all together
    /// and reporting them.
    /// </summary>
    public sealed class ShaftSet
    {
        public List<ShaftDefinition> Defs = new List<ShaftDefinition>();
        public Dictionary<int, ShaftState> States = new Dictionary<int, ShaftState>();

        public int Count { get { return Defs.Count; } }

        public ShaftState this[int shaft]
        {
            // An unknown id returns null rather than throwing.
            get { ShaftState s; return States.TryGetValue(shaft, out s) ? s : null; }
        }

        /// <summary>
        /// Derive the shafts from a machine.
        ///
        /// Rotor masses come from <see cref="GaldeRo.Core.MassCost.Estimate"/>
        /// and design speeds from <see cref="GaldeRo.Core.Cycle.DesignShaftSpeeds"/>;
        /// each shaft's inertia is built from the rotor parts it carries, its
        /// share of the shaft mass and, on the fan shaft, the gearbox.
        /// </summary>
        public static ShaftSet Build(EngineDesignData d)
        {
            ShaftSet set = new ShaftSet();
            if (d == null) return set;

            MassBreakdown m;
            // If the mass estimate fails, m stays null. Every rotor, gearbox and shaft-mass term
            // is then skipped, so each shaft falls to the 0.02 kg·m² inertia floor.
            try { m = MassCost.Estimate(d); }
            catch { m = null; }

            // Design speeds at 288.15 K. Ids are sorted so Defs come out in ascending id order;
            // TorqueBalance pairs its lists with Defs by index.
            Dictionary<int, double> rpm = Cycle.DesignShaftSpeeds(d, 288.15);
            List<int> ids = new List<int>(rpm.Keys);
            ids.Sort();
            Dictionary<int, string> names = Cycle.ShaftNames(d, ids);

            // Characteristic radii, metres: half the largest blade-tip diameter
            // of each component, used as the moment arm of its rotor mass.
            double rFan = d.HasFan ? System.Math.Max(d.Fan.Diameter * 0.5, 0.02)
                                   : System.Math.Max(d.InletDiameter * 0.5, 0.02);
            // Absent components get radius 0, and addRotor skips any part with zero radius.
            double rLpc = d.Lpc != null && d.Lpc.Stages > 0 ? System.Math.Max(d.Lpc.MaxTip() * 0.5, 0.02) : 0.0;
            double rHpc = d.Hpc != null && d.Hpc.Stages > 0 ? System.Math.Max(d.Hpc.MaxTip() * 0.5, 0.02) : 0.0;
            double rHpt = d.Hpt != null && d.Hpt.Stages > 0 ? System.Math.Max(d.Hpt.MaxTip() * 0.5, 0.02) : 0.0;
            double rIpt = d.Ipt != null && d.Ipt.Stages > 0 ? System.Math.Max(d.Ipt.MaxTip() * 0.5, 0.02) : 0.0;
            double rLpt = d.Lpt != null && d.Lpt.Stages > 0 ? System.Math.Max(d.Lpt.MaxTip() * 0.5, 0.02) : 0.0;

            // Only read when m is non-null, so the 1.0 fallback never enters a result.
            double totalMass = m != null
                ? System.Math.Max(m.Fan + m.Compressor + m.Turbine, 1e-6) : 1.0;

            foreach (int id in ids)
            {
                ShaftDefinition def = new ShaftDefinition();
                def.Id = id;
                def.Name = names.ContainsKey(id) ? names[id] : ("N" + id);
                // 维度收口：直接用 OmegaDesign（rad/s）；RpmDesign 仅供展示/编辑，在这里转 rad/s。
                double rpmDesign;
                // An id missing from the speed table leaves 0 here. The run state below is lifted
                // to 1 rad/s.
                rpm.TryGetValue(id, out rpmDesign);
                def.RpmDesign = rpmDesign;
                // E.g. 3000 rpm is 314.16 rad/s.
                def.OmegaDesign = rpmDesign * 2.0 * System.Math.PI / 60.0;

                double inertia = 0.0;
                double massOnShaft = 0.0;

                // Each rotor part adds m·(factor·r)².
                System.Action<string, double, double> addRotor =
                    delegate (string part, double radius, double factor)
                    {
                        double mass = 0.0;
                        if (m != null && m.RotorParts.ContainsKey(part))
                            mass = m.RotorParts[part];
                        if (mass <= 0.0 || radius <= 0.0) return;
                        // E.g. a 100 kg rotor at r = 0.5 m with factor 0.55 adds 100·0.275² ≈ 7.56
                        // kg·m².
                        inertia += mass * Sq(factor * radius);
                        massOnShaft += mass;
                    };

                // 风扇带减速箱时，风扇的力臂系数除以减速比，齿轮箱自身惯量另加一份。
                double gearRatio = d.HasFan && d.Fan.GearRatio > 1.0 ? d.Fan.GearRatio : 1.0;
                if (d.HasFan && d.Fan.Shaft == id)
                {
                    // Because the arm factor is divided by the gear ratio, the fan term shrinks with
                    // its square. Ratio 3 gives one ninth of the direct-drive value.
                    addRotor("FAN", rFan, 0.45 / gearRatio);
                    def.Rotors.Add(gearRatio > 1.0001 ? "风扇（齿轮减速）" : "风扇");
                }
                if (d.HasFan && d.Fan.Shaft == id)
                    inertia += GearboxInertia(d, m);
                if (d.Lpc != null && d.Lpc.Stages > 0 && d.Lpc.Shaft == id)
                {
                    addRotor("LPC", rLpc, 0.55);
                    def.Rotors.Add("低压压气机");
                }
                if (d.Hpc != null && d.Hpc.Stages > 0 && d.Hpc.Shaft == id)
                {
                    addRotor("HPC", rHpc, 0.55);
                    def.Rotors.Add("高压压气机");
                }
                if (d.Hpt != null && d.Hpt.Stages > 0 && d.Hpt.Shaft == id)
                {
                    addRotor("HPT", rHpt, 0.55);
                    def.Turbines.Add("高压涡轮");
                }
                if (d.Ipt != null && d.Ipt.Stages > 0 && d.Ipt.Shaft == id)
                {
                    addRotor("IPT", rIpt, 0.55);
                    def.Turbines.Add("中压涡轮");
                }
                if (d.Lpt != null && d.Lpt.Stages > 0 && d.Lpt.Shaft == id)
                {
                    addRotor("LPT", rLpt, 0.55);
                    def.Turbines.Add("低压涡轮");
                }

                // The shaft mass is shared out by each shaft's share of the
                // rotor mass and carried at the smaller of the compressor and
                // turbine radii present.
                if (m != null && m.Shaft > 0.0 && totalMass > 0.0)
                {
                    double attached = m.Shaft * (massOnShaft / totalMass);
                    // The arm is the smaller of the first compressor radius present (LPC, else
                    // HPC) and the first turbine radius present (HPT, else LPT), at least 0.02 m.
                    // IPT never sets it.
                    double arm = System.Math.Max(
                        System.Math.Min(rLpc > 0.0 ? rLpc : rHpc,
                                        rHpt > 0.0 ? rHpt : rLpt), 0.02);
                    inertia += attached * Sq(0.6 * arm);
                }
                // The 0.02 floor keeps Integrate from treating the shaft as massless.
                def.Inertia = System.Math.Max(inertia, 0.02);

                set.Defs.Add(def);

                ShaftState state = new ShaftState();
                state.Id = id;
                state.Name = def.Name;
                // The run state starts at design speed, with design speed at least 1 rad/s.
                state.OmegaDesign = def.OmegaDesign > 1.0 ? def.OmegaDesign : 1.0;
                state.Inertia = def.Inertia;
                state.Omega = state.OmegaDesign;
                set.States[id] = state;
            }

            // The compressor-driving shaft (the HPC shaft, else the highest id)
            // carries no standing accessory load.
            int coreShaft = ids.Count > 0 ? ids[ids.Count - 1] : 1;
            if (d.Hpc != null && d.Hpc.Stages > 0) coreShaft = d.Hpc.Shaft;
            ShaftDefinition coreDef = null;
            for (int i = 0; i < set.Defs.Count; i++)
                if (set.Defs[i].Id == coreShaft) coreDef = set.Defs[i];
            if (coreDef != null) coreDef.AccessoryLoad = 0.0;
            return set;
        }

        private static double Sq(double v) { return v * v; }

        /// <summary>
        /// Inertia of the fan reduction gearbox: half its mass carried at 0.3
        /// of the fan tip radius.  Zero without a reduction gearbox.
        /// </summary>
        public static double GearboxInertia(EngineDesignData d, MassBreakdown m)
        {
            if (d == null || m == null) return 0.0;
            if (!d.HasFan || d.Fan == null || d.Fan.GearRatio <= 1.0001) return 0.0;
            if (m.Gearbox <= 0.0) return 0.0;
            double rFan = System.Math.Max(d.Fan.Diameter * 0.5, 0.02);
            double radius = System.Math.Max(0.3 * rFan, 0.02);
            return 0.5 * m.Gearbox * Sq(radius);
        }

        /// <summary>
        /// Hand every shaft the power the design point already computed and put
        /// it back at its design speed.  Used to open and re-sync the run so a
        /// state left over from an edit or a throttle move cannot make the first
        /// frame of the spool-up jump.
        /// </summary>
        public void SyncDesignPoint(EngineDesignData d, CycleResult r)
        {
            if (d == null || r == null) return;
            foreach (ShaftDefinition def in Defs)
            {
                ShaftState st = this[def.Id];
                if (st == null) continue;
                double turbine = 0.0, load = 0.0;
                // Turbine and load powers are summed per shaft, so two turbines on one shaft add.
                if (d.Hpt != null && d.Hpt.Stages > 0 && d.Hpt.Shaft == def.Id) turbine += r.WTurbHpt;
                if (d.Ipt != null && d.Ipt.Stages > 0 && d.Ipt.Shaft == def.Id) turbine += r.WTurbIpt;
                if (d.Lpt != null && d.Lpt.Stages > 0 && d.Lpt.Shaft == def.Id) turbine += r.WTurbLpt;
                if (d.HasFan && d.Fan.Shaft == def.Id) load += r.WFan;
                if (d.Lpc != null && d.Lpc.Stages > 0 && d.Lpc.Shaft == def.Id) load += r.WLpc;
                if (d.Hpc != null && d.Hpc.Stages > 0 && d.Hpc.Shaft == def.Id) load += r.WHpc;
                st.UpdatePower(turbine, load);
                // Only shafts with a usable design speed are reset to 100 %.
                if (st.OmegaDesign > 1.0) st.SpeedFraction = 1.0;
            }
            // Accessory drag is 3 % of the HP turbine power, carried by the
            // shaft that holds the HP turbine.
            double accessoryLoss = 0.0;
            // E.g. 20 MW of HP turbine power gives 600 kW of drag.
            if (r.WTurbHpt > 0.0) accessoryLoss = 0.03 * r.WTurbHpt;
            foreach (ShaftDefinition def in Defs)
                if (def.Turbines.Contains("高压涡轮"))
                {
                    ShaftState st = this[def.Id];
                    if (st != null) st.AccessoryPower = accessoryLoss;
                }
        }

        /// <summary>
        /// The speed fraction of the slowest shaft; 1.0 when there are no shafts.
        /// </summary>
        public double GoverningFraction
        {
            get
            {
                double slowest = 1.0;
                bool any = false;
                foreach (ShaftState s in States.Values)
                {
                    // The flag makes the first shaft set the value even when it runs above 100 %.
                    if (!any || s.SpeedFraction < slowest) { slowest = s.SpeedFraction; any = true; }
                }
                return any ? slowest : 1.0;
            }
        }

        /// <summary>Every shaft tracks the common target.</summary>
        public void StepToward(double targetFraction, double dt)
        {
            // Each shaft approaches the shared target at its own rate, limited by its own surplus.
            foreach (ShaftState s in States.Values) s.StepToward(targetFraction, dt);
        }

        /// <summary>
        /// Step every shaft independently on its own surplus.
        /// </summary>
        public void Integrate(double dt)
        {
            foreach (ShaftState s in States.Values) s.Integrate(dt);
        }

        /// <summary>Per-shaft speed in percent, keyed by shaft id.</summary>
        public Dictionary<int, double> SpeedPct()
        {
            Dictionary<int, double> d = new Dictionary<int, double>();
            foreach (ShaftState s in States.Values) d[s.Id] = s.Percent;
            return d;
        }

        /// <summary>One line per shaft for the status bar and reports.</summary>
        public string Describe()
        {
            List<string> parts = new List<string>();
            foreach (ShaftState s in States.Values)
                parts.Add(string.Format("{0} {1:F0}%", s.Name, s.Percent));
            return parts.Count == 0 ? "没有轴" : string.Join(" · ", parts.ToArray());
        }
    }
}
