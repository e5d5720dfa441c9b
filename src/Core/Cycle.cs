/*
 * Provides the engine cycle's thermodynamic building blocks and the containers its results land
 * in. Static helpers turn component geometry and tech limits into several quantities: shaft
 * speeds, stage pressure ratios and temperature changes, size-scaled efficiencies, burner and
 * afterburner loss figures, and compressible mass flows. CycleResult and ScaleInfo carry the
 * numbers a solve produces. ShaftNames and SpoolReadout relabel shaft-numbered speeds as N1, N2
 * and so on. The design-point solve is handed to EngineNetwork.SolveDesign, and only its Result
 * comes back.
 */
using System;
using System.Collections.Generic;

namespace GaldeRo.Core
{
    /// <summary>
    /// One solved operating point: flows, station temperatures and pressures, component works,
    /// thrust, fuel, and compressor margin and choke flags. PiHpt, PiIpt, PiLpt and NozzleAreaRatio
    /// start at 1, so an unset turbine or nozzle reads as a neutral ratio rather than zero.
    /// </summary>
    public class CycleResult
    {
        public bool Ok = true;
        public List<string> Errors = new List<string>();
        public List<string> Warnings = new List<string>();
        public double MdotAir, MdotCore, Bpr, Opr, Fpr;
        public double T1, T2, T3, T4, T5, T7, P3, P5;
        public double NozzleMachE, NozzleExitArea, NozzleAreaRatio = 1.0;
        public double Far, FarAb;
        public double WLpc, WHpc, WComp, WFan, WTurbHpt, WTurbIpt, WTurbLpt;
        public double PiHpt = 1, PiIpt = 1, PiLpt = 1;
        public double Thrust, ThrustCore, ThrustBypass, FuelFlow, Sfc;
        public double VJetCore, VJetBypass, FnPerMdot;
        public double HpcSurgeMargin = -1, LpcSurgeMargin = -1;
        public double HpcChokeMargin = -1, LpcChokeMargin = -1;
        public double HpcStageSurgeMargin = -1, LpcStageSurgeMargin = -1;
        public bool HpcSurgeRisk, LpcSurgeRisk, HpcChoked, LpcChoked;
        public int HpcStageSurgeStage = -1, LpcStageSurgeStage = -1;
        public double HpcChartPr, HpcChartEta;
        public int HpcChartFlags;
        public List<StageRow> Stages = new List<StageRow>();
        public double DuctInletLoss, DuctCoreLoss, DuctExhaustLoss, DuctBypassLoss;
        public bool InletFlowLimited;
        public double InletAvailableMassFlow;
        public double InletMassFlowShortfall;
        public Dictionary<int, double> Rpm = new Dictionary<int, double>();
        public Dictionary<string, double> Spool = new Dictionary<string, double>();
        public Dictionary<string, ScaleInfo> Scale = new Dictionary<string, ScaleInfo>();
        public double FanTipSpeed, FanRpm;
        public bool GearboxTorsionPresent;
        public double GearboxTorque, GearboxTwistDeg, GearboxFreqHz;
        public double HpcBleedFraction, HpcBleedFlow;
        public bool SelfSustaining;
        public bool CompressorFlowLimited;
        public double CompressorSwallowLimit;
        public CompressorChart Chart;
    }

    /// <summary>
    /// Diagnostics filled by ScaleEta: the final and base efficiency, the Reynolds number,
    /// clearance over height, the two efficiency penalties, and the stretched blade height that was
    /// used.
    /// </summary>
    public class ScaleInfo
    {
        public double Eta, EtaBase;
        public double Re, ClrOverH;
        public double DClr, DRe;
        public double H;
    }

    public static class Cycle
    {
        /// <summary>
        /// One row per burner kind, read by position in BurnerPerformance. Index 0 is the
        /// fractional pressure loss, 1 the combustion efficiency, 2 the natural can count (0 for
        /// annular kinds) and 3 the liner length-to-diameter ratio.
        /// </summary>
        static readonly Dictionary<BurnerKind, double[]> BurnerTypes = new Dictionary<BurnerKind, double[]>
        {
            { BurnerKind.Can, new[] { 0.075, 0.970, 8, 3.0 } },
            { BurnerKind.Cannular, new[] { 0.060, 0.980, 10, 2.6 } },
            { BurnerKind.Annular, new[] { 0.045, 0.985, 0, 2.2 } },
            { BurnerKind.ShortAnnular, new[] { 0.055, 0.975, 0, 1.6 } }
        };
        /// <summary>
        /// One row per afterburner kind: index 0 is the efficiency and index 1 the fractional
        /// pressure loss, as read by AbPerformance.
        /// </summary>
        static readonly Dictionary<AfterburnerKind, double[]> AbTypes = new Dictionary<AfterburnerKind, double[]>
        {
            { AfterburnerKind.Ring, new[] { 0.93, 0.030 } },
            { AfterburnerKind.SprayRing, new[] { 0.95, 0.040 } },
            { AfterburnerKind.Dump, new[] { 0.90, 0.055 } }
        };

        /// <summary>
        /// Clamps T4Limit + 400 into the range 1800 to 2100. A T4Limit of 1600 gives 2000, 1300
        /// gives 1800, and 1900 gives 2100.
        /// </summary>
        public static double AbMaxTemp(TechLevel tech) => Math.Min(Math.Max(tech.T4Limit + 400.0, 1800.0), 2100.0);

        public static void AbPerformance(AfterburnerKind kind, out double eta, out double dp)
        {
            // A kind missing from the table falls back to the Ring figures.
            double[] p = AbTypes.ContainsKey(kind) ? AbTypes[kind] : AbTypes[AfterburnerKind.Ring];
            eta = p[0]; dp = p[1];
        }

        /// <summary>Burner behaviour resolved from the part + its layout.</summary>
        public struct BurnerPerf { public double Sigma, Eta, PatternFactor; public int Cans; public double Ld; }

        public static BurnerPerf BurnerPerformance(BurnerSpec b)
        {
            // A kind missing from the table uses the Annular row.
            double[] p = BurnerTypes.ContainsKey(b.Kind) ? BurnerTypes[b.Kind] : BurnerTypes[BurnerKind.Annular];
            double dp = p[0], eta = p[1];
            // A DpRatio of exactly 0 counts as explicit and removes all loss; only a negative
            // value keeps the table loss. EtaComb, by contrast, must be positive to override.
            if (b.DpRatio >= 0) dp = b.DpRatio;      // explicit part stats win
            if (b.EtaComb > 0) eta = b.EtaComb;
            // a very short burner mixes poorly: efficiency falls off below 0.3 m
            if (b.Length < 0.3) eta *= Math.Max(0.8, 0.55 + 1.5 * Math.Max(b.Length, 0));
            // The factor 0.55 + 1.5·Length reaches 1 at 0.3 m, so there is no jump at the
            // threshold. A 0.2 m burner keeps 0.85 of its efficiency, and anything under about
            // 0.167 m stops at the 0.8 floor.
            int natCans = p.Length > 2 ? (int)p[2] : 0;
            double natLd = p.Length > 3 ? p[3] : 2.2;
            // Annular kinds are forced to zero cans even if the part sets CanCount. Other kinds
            // take CanCount when it is positive, and the table count otherwise.
            int cans = (b.Kind == BurnerKind.Annular || b.Kind == BurnerKind.ShortAnnular) ? 0
                       : (b.CanCount > 0 ? b.CanCount : natCans);
            double ld = b.LinerLd > 0 ? b.LinerLd : natLd;
            // L/D shapes both the pressure loss and the exit profile:
            if (ld < 1.6) eta *= Math.Max(0.45, 0.55 + 0.28 * ld);   // stubby burner mixes poorly
            // An ld of 4.5 adds 0.012 to the loss. The 0.20 cap that follows bounds the total loss
            // however long the liner is.
            if (ld > 3.5) dp += 0.012 * (ld - 3.5);                  // long liner: wall loss
            if (dp > 0.20) dp = 0.20;
            // Pattern factor starts at 0.09. It gains 0.045 for any cans, 0.02 more above 12 cans,
            // and up to 0.05 as ld falls below 2.2, all capped at 0.4. The Can defaults (8 cans,
            // ld 3.0) give 0.135; ShortAnnular (ld 1.6) gives about 0.104.
            double pf = 0.09;
            if (cans > 0) pf += 0.045;                               // can exits are peaky
            if (cans > 12) pf += 0.02;
            pf += 0.05 * Math.Max(0, 2.2 - ld) / 2.2;                // short liners give a peaky exit
            if (pf > 0.4) pf = 0.4;
            // Sigma is the total pressure retained, one minus the fractional loss.
            return new BurnerPerf { Sigma = 1.0 - dp, Eta = eta, PatternFactor = pf, Cans = cans, Ld = ld };
        }

        /// <summary>
        /// Rim speed in m/s for a diameter in metres: π·D·rpm/60.
        /// </summary>
        public static double TipSpeed(double diameter, double rpm) => Math.PI * diameter * rpm / 60.0;

        /// <summary>
        /// A shaft's design rpm is the lowest speed at which one of its components reaches that
        /// component's tip-Mach limit, using the sound speed at tRef. No component on the shaft
        /// then exceeds its limit. Shafts 1 to ShaftCount (at least 1) are always listed, at 0 rpm
        /// if nothing sits on them. A component on a higher shaft number adds its own entry.
        /// </summary>
        public static Dictionary<int, double> DesignShaftSpeeds(EngineDesignData d, double tRef)
        {
            var lim = new Dictionary<int, List<double>>();
            for (int s = 1; s <= Math.Max(d.ShaftCount, 1); s++) lim[s] = new List<double>();
            TechLevel tech = d.Tech;
            double a = Gas.SoundSpeed(tRef);
            Action<int, double, double> upd = (shaft, diam, mach) =>
            {
                if (diam <= 0 || mach <= 0) return;
                if (!lim.ContainsKey(shaft)) lim[shaft] = new List<double>();
                // rpm = M·a·60/(π·D). A tip Mach of 1.5 with a = 340 m/s on a 1.0 m rotor gives
                // about 9740 rpm. Entries with a non-positive diameter or Mach are skipped.
                lim[shaft].Add(mach * a * 60.0 / (Math.PI * diam));
            };
            if (d.HasFan) upd(d.Fan.Shaft, d.Fan.Diameter, tech.MaxTipMachFan);
            if (d.Lpc.Stages > 0) upd(d.Lpc.Shaft, d.Lpc.MaxTip(), tech.MaxTipMachComp);
            if (d.Hpc.Stages > 0) upd(d.Hpc.Shaft, d.Hpc.MaxTip(), tech.MaxTipMachComp);
            if (d.Hpt.Stages > 0) upd(d.Hpt.Shaft, d.Hpt.MaxTip(), tech.MaxTipMachTurb);
            if (d.Ipt.Stages > 0) upd(d.Ipt.Shaft, d.Ipt.MaxTip(), tech.MaxTipMachTurb);
            if (d.Lpt.Stages > 0) upd(d.Lpt.Shaft, d.Lpt.MaxTip(), tech.MaxTipMachTurb);
            var rpm = new Dictionary<int, double>();
            // Min reads v[0] without checking, hence the Count test first.
            foreach (var kv in lim) rpm[kv.Key] = kv.Value.Count > 0 ? Min(kv.Value) : 0.0;
            return rpm;
        }
        static double Min(List<double> v) { double m = v[0]; for (int i = 1; i < v.Count; i++) if (v[i] < m) m = v[i]; return m; }

        /// <summary>
        /// Sutherland's law for air, in Pa·s with t in kelvin.
        /// </summary>
        public static double AirViscosity(double t) => 1.458e-6 * Math.Pow(t, 1.5) / (t + 110.4);

        /// <summary>
        /// Equals (tip diameter - hub diameter)/2, floored at zero when hubTipRatio exceeds 1.
        /// </summary>
        public static double AnnulusHeight(double tipDiameter, double hubTipRatio)
            => Math.Max(0.5 * tipDiameter * (1.0 - hubTipRatio), 0.0);

        /// <summary>
        /// Lowers the polytropic efficiency for small blades. A tip clearance large relative to
        /// blade height and a Reynolds number below tech.ReRef each subtract a penalty, and the
        /// result is clamped to 0.50 to 0.97. With no annulus height or no blade speed it returns
        /// etaPol unchanged and leaves info null.
        /// </summary>
        public static double ScaleEta(double tipDiameter, double hubTipRatio, double u, double t, double p, double etaPol, TechLevel tech, double growth, out ScaleInfo info)
        {
            info = null;
            double h = AnnulusHeight(tipDiameter, hubTipRatio);
            if (h <= 0 || u <= 0) return etaPol;
            // `growth` stretches this axis's blade height before clearance
            // and Reynolds losses are read off it.
            double hEff = Math.Max(h * growth, 1e-4);
            // Clearance is the larger of the absolute minimum and the reference fraction of
            // height. dClr therefore stays zero until the absolute clearance exceeds that fraction
            // of the blade.
            double clr = Math.Max(tech.ClearanceM, tech.ClearanceRefFrac * hEff);
            double dClr = Math.Max(tech.ClearanceSens * (clr / hEff - tech.ClearanceRefFrac), 0.0);
            // Density p/(R·T), times blade speed, times a length of hEff/2.5, divided by
            // viscosity.
            double re = p / (287.05 * t) * u * (hEff / 2.5) / AirViscosity(t);
            double dRe = 0;
            // The Reynolds penalty scales the loss share (1 - etaPol) by (ReRef/re)^exponent - 1.
            // For example, etaPol 0.9, ReRef four times re and exponent 0.2 give 0.1 × 0.32 ≈
            // 0.032.
            if (re < tech.ReRef && re > 1e-6)
                dRe = (1.0 - etaPol) * (Math.Pow(tech.ReRef / re, tech.ReExponent) - 1.0);
            double eta = Math.Min(Math.Max(etaPol - dClr - dRe, 0.50), 0.97);
            info = new ScaleInfo { Eta = eta, EtaBase = etaPol, Re = re, ClrOverH = clr / hEff, DClr = dClr, DRe = dRe, H = hEff };
            return eta;
        }

        /// <summary>
        /// Turns the stage temperature-rise fraction psi·U²/(cp·T) into a pressure ratio through
        /// the polytropic relation. With cp 1005, γ 1.4, T 288 K, psi 0.5, U 400 m/s and etaPol
        /// 0.9, the rise is 0.276 and the ratio about 2.16. A non-positive rise returns 1.
        /// </summary>
        public static double StagePi(double u, double tIn, double etaPol, double psi)
        {
            double cp = Gas.Cp(tIn), g = Gas.Gamma(tIn), cpd = psi * u * u / (cp * tIn);
            if (cpd <= 0) return 1.0;
            return Math.Pow(1 + cpd, g * etaPol / (g - 1.0));
        }

        public static double StageDTComp(double u, double tIn, double psi) => psi * u * u / Gas.Cp(tIn);
        /// <summary>
        /// Uses a fixed cp of 1004.5 and divides by etaPol. StageDTComp instead reads cp at the
        /// inlet temperature and has no efficiency term.
        /// </summary>
        public static double TurbineDT(double u, double etaPol, double psi) => psi * u * u / 1004.5 / etaPol;

        /// <summary>Total temperature drop a turbine's stage array can reach
        /// at `rpm`/`tIn`/`etaPol`. `prBound` is set when the stage pressure
        /// ratio ceiling (not the psi*U^2 work per stage) limited the drop.</summary>
        public static double TurbineCapacityDt(TurbineSpec spec, TechLevel tech, double rpm, double tIn, double etaPol, double psiBase, out bool prBound)
        {
            prBound = false;
            // The negated comparisons also reject NaN temperature or efficiency, returning 0.
            if (spec == null || spec.Stages <= 0 || !(tIn > 0) || !(etaPol > 0.05)) return 0.0;
            double total = 0.0, t = tIn;
            for (int i = 0; i < spec.Stages; i++)
            {
                double u = TipSpeed(spec.TipOf(i), rpm);
                double dt = TurbineDT(u, etaPol, psiBase * spec.PsiOf(i));
                double g = Gas.Gamma(t);
                // The temperature ratio a stage reaches at the maximum stage pressure ratio. With
                // TurbStagePrMax 2.5, γ 1.33 and etaPol 0.9 it is about 0.815, so a 1500 K inlet
                // caps that stage's drop near 277 K.
                double ceiling = Math.Pow(tech.TurbStagePrMax, -(g - 1.0) * etaPol / g);
                double prLimited = t * (1.0 - ceiling);
                if (prLimited < dt) { dt = prLimited; prBound = true; }
                total += dt;
                // The running temperature is floored at a quarter of the inlet temperature, so
                // later stages never work from a non-positive temperature.
                t = Math.Max(0.25 * tIn, t - dt);
            }
            return total;
        }

        /// <summary>
        /// Inverts the polytropic temperature relation. With γ 1.33 and etaPol 0.9, a drop from
        /// 1500 K to 1200 K gives a ratio near 2.72. No drop, or a rise, returns 1, and the
        /// temperature ratio is floored at 1e-6 to keep the power finite.
        /// </summary>
        public static double PrFromTr(double tIn, double tOut, double etaPol)
        {
            if (tOut >= tIn) return 1.0;
            double g = Gas.Gamma(tIn);
            return Math.Pow(Math.Max(tOut / tIn, 1e-6), -g / ((g - 1.0) * etaPol));
        }

        /// <summary>
        /// Compressible mass flow through an area at total conditions and a given Mach number. At
        /// Mach 1 this is the choked maximum for that area.
        /// </summary>
        public static double MassFlow(double area, double pt, double tt, double mach)
        {
            double g = Gas.Gamma(tt), r = 287.05;
            return area * pt / Math.Sqrt(tt) * Math.Sqrt(g / r) * mach * Math.Pow(1.0 + 0.5 * (g - 1.0) * mach * mach, -(g + 1.0) / (2.0 * (g - 1.0)));
        }

        /// <summary>
        /// Keys each speed by its N-label, or by "N" plus the shaft number when ShaftNames gives no
        /// label. Percentages go under the same label with a "%" suffix. A null or empty rpm map
        /// gives an empty result.
        /// </summary>
        public static Dictionary<string, double> SpoolReadout(EngineDesignData d, Dictionary<int, double> rpm, Dictionary<int, double> nPct)
        {
            var o = new Dictionary<string, double>();
            if (rpm == null || rpm.Count == 0) return o;
            var shafts = new List<int>(rpm.Keys);
            shafts.Sort();
            var names = ShaftNames(d, shafts);
            foreach (KeyValuePair<int, double> kv in rpm)
                o[names.ContainsKey(kv.Key) ? names[kv.Key] : "N" + kv.Key] = kv.Value;
            if (nPct != null)
                foreach (KeyValuePair<int, double> kv in nPct)
                {
                    string name = names.ContainsKey(kv.Key) ? names[kv.Key] : "N" + kv.Key;
                    o[name + "%"] = kv.Value;
                }
            return o;
        }

        /// <summary>Shaft to N-label map: the fan axis is N1, the rest follow by falling diameter</summary>
        public static Dictionary<int, string> ShaftNames(EngineDesignData d, List<int> shafts)
        {
            var names = new Dictionary<int, string>();
            if (shafts == null || shafts.Count == 0 || d == null) return names;
            var sorted = new List<int>(shafts);
            sorted.Sort();
            // Without a fan, the lowest-numbered shaft takes the N1 label.
            int fan = d.HasFan ? d.Fan.Shaft : sorted[0];
            if (sorted.Count == 1) names[sorted[0]] = "N1";
            else if (sorted.Count == 2)
            {
                // If the fan's shaft is not among the two, the lowest-numbered shaft becomes N1.
                int low = sorted.Contains(fan) ? fan : sorted[0];
                foreach (int s in sorted) names[s] = (s == low) ? "N1" : "N2";
            }
            else
            {
                if (!sorted.Contains(fan)) fan = sorted[0];
                names[fan] = "N1";
                var rest = new List<int>();
                foreach (int s in sorted) if (s != fan) rest.Add(s);
                // The remaining shafts are ordered by their largest compressor tip, biggest first.
                // With shaft 1 carrying the fan and shafts 2 and 3 carrying 0.9 m and 0.6 m
                // compressors, shafts 2 and 3 become N2 and N3.
                rest.Sort((a, b) => DiameterOn(d, b).CompareTo(DiameterOn(d, a)));   // bigger diameter = lower spool
                for (int i = 0; i < rest.Count; i++) names[rest[i]] = "N" + (i + 2);
            }
            return names;
        }

        /// <summary>
        /// Only LPC and HPC tips count, so a shaft with neither scores 0 and sorts last.
        /// </summary>
        static double DiameterOn(EngineDesignData d, int shaft)
        {
            double m = 0;
            if (d.Lpc.Stages > 0 && d.Lpc.Shaft == shaft) m = Math.Max(m, d.Lpc.MaxTip());
            if (d.Hpc.Stages > 0 && d.Hpc.Shaft == shaft) m = Math.Max(m, d.Hpc.MaxTip());
            return m;
        }

        public static CycleResult SolveDesignPoint(EngineDesignData d, IntakeInstall install = null)
        {
            return EngineNetwork.SolveDesign(d, install).Result;
        }
    }
}
