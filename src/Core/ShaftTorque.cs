using System.Collections.Generic;

namespace GaldeRo.Core
{
    /// <summary>
    /// The power balance of one shaft.
    ///
    /// J·dω/dt is the only real source of spool speed in a jet engine — fuel
    /// flow, bleed and geometry all move speed only because they change this
    /// balance.
    /// </summary>
    public sealed class ShaftTorque
    {
        /// <summary>
        /// Same envelope as ShaftState; keep the two in step.
        /// </summary>
        public const double MinFraction = 0.02;
        public const double MaxFraction = 1.06;

        public int Id;
        public string Name = "N1";
        public double MechanicalEfficiency = 1.0;
        /// <summary>The rotating mass this shaft stores energy in, kg·m².</summary>
        public double Inertia;
        /// <summary>Angular speed at 100 % speed, rad/s — the reference the
        /// percentages are measured against.</summary>
        public double OmegaDesign;
        /// <summary>Current angular speed, rad/s.  Never tied to airflow.</summary>
        public double Omega;
        public double TurbinePower;
        public double LoadPower;
        public double AccessoryPower;

        /// <summary>Current speed as a fraction of design.</summary>
        public double Fraction
        {
            get { return OmegaDesign > 1e-9 ? Omega / OmegaDesign : 0.0; }
            // Floors at 1e-6 rad/s, unlike ShaftState, which floors at 1 rad/s.
            set { Omega = System.Math.Max(OmegaDesign * value, 1e-6); }
        }
        public double NetPower
        {
            // Mechanical efficiency scales only the turbine term; it defaults to 1.0.
            get { return TurbinePower * MechanicalEfficiency - LoadPower - AccessoryPower; }
        }
        /// <summary>
        /// The 1 rad/s floor in the divisor keeps torque finite at rest.
        /// </summary>
        public double NetTorque { get { return NetPower / System.Math.Max(Omega, 1.0); } }
        public double AngularAcceleration
        {
            get { return Inertia > 1e-9 ? NetTorque / Inertia : 0.0; }
        }
        public double Rpm { get { return Omega * 60.0 / (2.0 * System.Math.PI); } }

        /// <summary>One explicit-Euler step toward a new speed estimate.  Returns
        /// the speed the step added, so a caller can check it never steps the
        /// engine outside the envelope.</summary>
        public double Step(double dt)
        {
            if (dt <= 0.0 || Inertia <= 1e-9) return 0.0;
            // Same Euler step as ShaftState.Integrate, (P/ω)/J·dt, but with efficiency applied to
            // the turbine power.
            double delta = AngularAcceleration * dt;
            double before = Omega;
            Omega = System.Math.Max(Omega + delta, OmegaDesign * MinFraction);
            if (Omega > OmegaDesign * MaxFraction) Omega = OmegaDesign * MaxFraction;
            // Returns the change after clamping, so it can differ from AngularAcceleration·dt.
            return Omega - before;
        }

        /// <summary>True when the turbine and the driven load sit inside
        /// tolerance of each other, i.e. the speed is steady.</summary>
        public bool Balanced(double tolerancePct = 0.1)
        {
            // Tolerance is relative to the summed magnitudes. 10 MW turbine plus 10 MW load at 0.1
            // % allows 20 kW. A shaft with no power at all counts as balanced.
            double scale = System.Math.Abs(TurbinePower * MechanicalEfficiency)
                         + System.Math.Abs(LoadPower) + 1e-9;
            return System.Math.Abs(NetPower) <= scale * tolerancePct / 100.0;
        }

        public string Describe()
        {
            return string.Format(
                "{0} {1,5:F2}%｜J {2,7:F1} kg·m²｜涡轮 {3,8:F1} kW｜负载 {4,8:F1} kW｜附件 {5,5:F1} kW｜净转矩 {6,8:F1} N·m｜dω/dt {7,7:F2} rad/s²",
                Name, Fraction * 100.0, Inertia,
                TurbinePower / 1000.0, LoadPower / 1000.0, AccessoryPower / 1000.0,
                NetTorque, AngularAcceleration);
        }
    }

    /// <summary>
    /// Builds per-spool torque state from the same power terms the cycle and the
    /// spool-up sim already agree on, so there is exactly one definition of "power
    /// the turbine provides" and one of "power the load absorbs".
    /// </summary>
    public static class TorqueBalance
    {
        public const double MinFraction = 0.02;
        public const double MaxFraction = 1.06;

        /// <summary>Per-shaft torque state from an off-design point and the
        /// per-shaft speed fractions the transient integrator holds.</summary>
        public static List<ShaftTorque> Build(EngineDesignData d, OffDesignResult r,
                                              System.Func<int, double> fraction)
        {
            List<ShaftDefinition> defs;
            List<ShaftTorque> list = Rows(d, fraction, out defs);
            // When the off-design point failed, the rows still carry inertia and speed but zero
            // power.
            if (r == null || !r.Ok) return list;

            // The off-design solve keeps LPC and HPC work as one lump, WComp. An LPC on a shaft of
            // its own takes its design-point share of it; the design point is solved once here.
            double lpcShare = 0.0;
            if (d.Hpc != null && d.Hpc.Stages > 0 && d.Lpc != null && d.Lpc.Stages > 0 && d.Lpc.Shaft != d.Hpc.Shaft)
            {
                CycleResult c = Cycle.SolveDesignPoint(d);
                if (c != null && c.WComp > 0) lpcShare = c.WLpc / c.WComp;
            }

            // Index pairing relies on Rows filling list and defs in the same order.
            for (int i = 0; i < list.Count && i < defs.Count; i++)
                Assign(d, defs[i], r, lpcShare, list[i]);
            return list;
        }

        /// <summary>Per-shaft torque state from the design cycle.
        /// Same <see cref="Rows"/> path as off-design; power terms come from the
        /// <see cref="CycleResult"/> fields the design point already computed.</summary>
        public static List<ShaftTorque> Build(EngineDesignData d, CycleResult c,
                                              System.Func<int, double> fraction)
        {
            List<ShaftDefinition> defs;
            List<ShaftTorque> list = Rows(d, fraction, out defs);
            if (c == null) return list;

            for (int i = 0; i < list.Count && i < defs.Count; i++)
                Assign(d, defs[i], c, list[i]);
            return list;
        }

        private static List<ShaftTorque> Rows(EngineDesignData d, System.Func<int, double> fraction,
                                              out List<ShaftDefinition> defs)
        {
            defs = new List<ShaftDefinition>();
            List<ShaftTorque> list = new List<ShaftTorque>();
            if (d == null) return list;

            ShaftSet set = null;
            // Any failure in ShaftSet.Build falls back to a single shaft with id 0.
            try { set = ShaftSet.Build(d); }
            catch { set = null; }

            if (set == null || set.Count == 0)
            {
                ShaftDefinition solo = new ShaftDefinition();
                solo.Id = 0;
                solo.Name = "N1";
                solo.Inertia = SpoolDynamics.Inertia(d);
                solo.OmegaDesign = SpoolDynamics.DesignOmega(d);
                defs.Add(solo);
                list.Add(Make(solo, fraction));
                return list;
            }
            for (int i = 0; i < set.Defs.Count; i++)
            {
                defs.Add(set.Defs[i]);
                list.Add(Make(set.Defs[i], fraction));
            }
            return list;
        }

        private static ShaftTorque Make(ShaftDefinition def, System.Func<int, double> fraction)
        {
            ShaftTorque t = new ShaftTorque();
            t.Id = def.Id;
            t.Name = def.Name;
            // Missing inertia or design speed defaults to 1.0 so the step and the percentages stay
            // finite.
            t.Inertia = def.Inertia > 1e-6 ? def.Inertia : 1.0;
            t.OmegaDesign = def.OmegaDesign > 1e-6 ? def.OmegaDesign : 1.0;
            // A null callback places every shaft at design speed.
            double frac = fraction != null ? fraction.Invoke(def.Id) : 1.0;
            t.Fraction = frac;
            t.AccessoryPower = System.Math.Max(def.AccessoryLoad, 0.0);
            return t;
        }

        private static void Assign(EngineDesignData d, ShaftDefinition def,
                                   OffDesignResult r, double lpcShare, ShaftTorque t)
        {
            double turbine = 0.0, load = 0.0;

            // Turbine power available on this shaft.
            if (d.Hpt != null && d.Hpt.Stages > 0 && d.Hpt.Shaft == def.Id) turbine += r.CapHpt;
            if (d.Ipt != null && d.Ipt.Stages > 0 && d.Ipt.Shaft == def.Id) turbine += r.CapIpt;
            if (d.Lpt != null && d.Lpt.Stages > 0 && d.Lpt.Shaft == def.Id) turbine += r.CapLpt;

            // Load: fan power on the fan shaft, compressor power on the HPC
            // shaft (or on every non-fan shaft when there is no HPC), less the
            // share of an LPC on another shaft, which goes to that shaft.
            if (d.HasFan && d.Fan.Shaft == def.Id) load += r.WFan;
            // Without an HPC, WComp is added in full to each non-fan shaft, not split between
            // them.
            if (d.Hpc != null && d.Hpc.Stages > 0)
            {
                if (d.Hpc.Shaft == def.Id) load += r.WComp * (1.0 - lpcShare);
                if (lpcShare > 0 && d.Lpc.Shaft == def.Id) load += r.WComp * lpcShare;
            }
            else if (!d.HasFan || d.Fan.Shaft != def.Id)
                load += r.WComp;

            t.TurbinePower = turbine;
            t.LoadPower = load;
        }

        private static void Assign(EngineDesignData d, ShaftDefinition def,
                                   CycleResult c, ShaftTorque t)
        {
            double turbine = 0.0, load = 0.0;
            if (d.Hpt != null && d.Hpt.Stages > 0 && d.Hpt.Shaft == def.Id) turbine += c.WTurbHpt;
            if (d.Ipt != null && d.Ipt.Stages > 0 && d.Ipt.Shaft == def.Id) turbine += c.WTurbIpt;
            if (d.Lpt != null && d.Lpt.Stages > 0 && d.Lpt.Shaft == def.Id) turbine += c.WTurbLpt;
            if (d.HasFan && d.Fan.Shaft == def.Id) load += c.WFan;
            if (d.Lpc != null && d.Lpc.Stages > 0 && d.Lpc.Shaft == def.Id) load += c.WLpc;
            if (d.Hpc != null && d.Hpc.Stages > 0 && d.Hpc.Shaft == def.Id) load += c.WHpc;
            t.TurbinePower = turbine;
            t.LoadPower = load;
        }

        /// <summary>Advance every shaft one Euler step and report the change made.</summary>
        public static double[] Step(List<ShaftTorque> shafts, double dt)
        {
            if (shafts == null) return new double[0];
            double[] deltas = new double[shafts.Count];
            // deltas[i] belongs to shafts[i].
            for (int i = 0; i < shafts.Count; i++) deltas[i] = shafts[i].Step(dt);
            return deltas;
        }

        public static bool AllBalanced(List<ShaftTorque> shafts, double tolerancePct)
        {
            // An empty or null list reports not balanced.
            if (shafts == null || shafts.Count == 0) return false;
            for (int i = 0; i < shafts.Count; i++)
                if (!shafts[i].Balanced(tolerancePct)) return false;
            return true;
        }

        /// <summary>One line per shaft for the fault report and the status panel.</summary>
        public static string Describe(List<ShaftTorque> shafts)
        {
            if (shafts == null || shafts.Count == 0) return "转矩平衡：无轴";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < shafts.Count; i++)
            {
                if (i > 0) sb.Append("\n  ");
                sb.Append(shafts[i].Describe());
            }
            return sb.ToString();
        }
    }
}
