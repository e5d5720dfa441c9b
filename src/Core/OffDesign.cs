/*
 * Predicts engine performance away from the design point, at any altitude, Mach number and
 * throttle setting. DeriveDesignConstants solves the design cycle once and reduces it to a
 * DesignConstants record. That record holds throat areas, temperature ratio, efficiencies, turbine
 * work shares, shaft speeds and an idle calibration, and Solve reads it for every condition. Solve
 * finds the compressor pressure ratio the turbine can hold at a given T4, then derives airflow,
 * the fan, afterburner and nozzles, thrust and shaft speeds. DeriveDesignConstants calls Solve
 * itself for idle, but only after filling the constants Solve reads. Solve can re-run itself with
 * less inlet flow when the exhaust throat chokes.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace GaldeRo.Core
{
    public static class OffDesign
    {
        /// <summary>
        /// Sea-level standard total temperature (K) and pressure (Pa). They are the references for
        /// corrected speed, through θ = Tt/T0Sl, and for corrected flow, through δ = pt/P0Sl.
        /// </summary>
        public const double T0Sl = 288.15;
        public const double P0Sl = 101325.0;

        /// <summary>
        /// Upper bound on the main-burner fuel/air ratio inside SolveAtT4. After the solve
        /// converges, Solve recomputes the uncapped ratio and compares it with this bound to raise
        /// the rich error.
        /// </summary>
        public const double FarRichLimit = 0.07;

        /// <summary>
        /// Drag coefficient applied to the nacelle frontal area when Solve computes RamDrag.
        /// </summary>
        public const double NacCd = 0.08;

        /// <summary>
        /// Mass flow through a choked throat: A·pt/√Tt·√(γ/R)·(2/(γ+1))^((γ+1)/(2(γ−1))), with R =
        /// 287.05 J/(kg·K). For example, A = 1 m², pt = 101325 Pa, Tt = 288.15 K and γ = 1.4 give
        /// about 241 kg/s. Callers pass area 1 to get flow per unit area, then divide a mass flow
        /// by it to size a throat.
        /// </summary>
        public static double ChokedMassFlow(double area, double pt, double tt, double gamma = 0.0)
        {
            // Any non-positive area, pressure or temperature returns zero flow instead of NaN.
            // Solve reads a zero turbine capacity as "no cap".
            if (area <= 0 || pt <= 0 || tt <= 0) return 0;
            // A positive gamma argument is used as given. Zero or a negative value means gamma is
            // looked up from Gas.Gamma at the total temperature.
            double g = gamma > 0 ? gamma : Gas.Gamma(tt);
            return area * pt / Math.Sqrt(tt) * Math.Sqrt(g / 287.05)
                 * Math.Pow(2.0 / (g + 1), (g + 1) / (2 * (g - 1)));
        }

        /// <summary>
        /// Annulus area is π/4·D²·(1 − h²). For example, a 1 m tip with hub/tip 0.75 gives 0.7854 ×
        /// 0.4375 ≈ 0.344 m².
        /// </summary>
        public static double AnnulusArea(double tipDiameter, double hubTipRatio = 0.75)
        {
            return Math.PI / 4.0 * tipDiameter * tipDiameter * (1 - hubTipRatio * hubTipRatio);
        }

        /// <summary>
        /// Runs the design-point cycle and turns its outputs into the fixed quantities Solve scales
        /// from. The order matters: efficiencies, speeds and areas must be set before the idle
        /// calibration at the end, because that calibration calls Solve with this partly built
        /// record.
        /// </summary>
        public static DesignConstants DeriveDesignConstants(EngineDesignData d,
                                                            IntakeInstall install = null)
        {
            var c = new DesignConstants();
            CycleResult dp = Cycle.SolveDesignPoint(d, install);
            // Design errors and Ok are copied through, but the method carries on either way. Solve
            // checks Ok and refuses to run on a failed design.
            c.Errors.AddRange(dp.Errors);
            c.Warnings.AddRange(dp.Warnings);
            c.Ok = dp.Ok;
            // The pressure ratio is floored just above 1, so the SolveAtT4 starting guess never
            // sits at or below the windmill threshold.
            c.Cpr = Math.Max(dp.Opr, 1.001);
            c.Bpr = dp.Bpr;
            c.FprD = dp.Fpr > 0 ? dp.Fpr : 1.0;
            // The full-throttle T4 is the lower of the burner's rated exit temperature and the
            // material limit. The throttle interpolates up to this value.
            c.T4Max = Math.Min(d.Burner.ExitTemp, d.Tech.T4Limit);
            c.MdotDAir = dp.MdotAir;
            c.MdotDCore = dp.MdotCore;

            // Turbine throat area is the area that just chokes the design core flow at the burner
            // exit, at P3·σ and T4. Without HPT stages ATurb keeps its initial value, and Solve
            // rejects any non-positive ATurb as "no high-pressure turbine".
            if (d.Hpt.Stages > 0 && dp.MdotCore > 0 && dp.P3 > 0 && dp.T4 > 0)
            {
                double sigma = Cycle.BurnerPerformance(d.Burner).Sigma;
                double ptIn = dp.P3 * sigma;
                double chokedQ = ChokedMassFlow(1.0, ptIn, dp.T4);
                c.ATurb = dp.MdotCore / Math.Max(chokedQ, 1e-9);
            }

            if (dp.T4 > 0 && dp.T5 > 0)
                c.Ttr = Math.Max(Math.Min(dp.T5 / dp.T4, 0.98), 0.50);

            double mCore = dp.MdotCore, p5 = dp.P5, t7 = dp.T7, far = dp.Far;
            // With an afterburner, the design point is solved again dry on a clone, so the nozzle
            // throat is sized for unheated exhaust. The dry values replace the afterburning ones
            // only when that solve succeeds with positive flow, pressure and temperature.
            if (d.Afterburner.Enabled)
            {
                EngineDesignData dp0 = d.Clone();
                dp0.Afterburner.Enabled = false;
                CycleResult nab = Cycle.SolveDesignPoint(dp0, install);
                if (nab.Ok && nab.MdotCore > 0 && nab.P5 > 0 && nab.T7 > 0)
                {
                    mCore = nab.MdotCore;
                    p5 = nab.P5;
                    t7 = nab.T7;
                    far = nab.Far;
                }
            }
            if (mCore > 0 && p5 > 0 && t7 > 0)
            {
                // Exit flow includes the main-burner fuel, so it is core flow times (1 + far). A8
                // is that flow divided by the choked flow per unit area at p5 and T7.
                double mExit = mCore * (1 + far);
                double chokedQ = ChokedMassFlow(1.0, p5, t7);
                c.A8 = mExit / Math.Max(chokedQ, 1e-9);
                c.T7D = t7;
                Gas.Isa(d.DesignAlt, out double pAmb, out _);
                // The expansion ratio comes from design turbine-exit pressure against ambient
                // static pressure at the design altitude. Solve passes it to every later nozzle
                // calculation.
                c.NozzleAreaRatio = Gas.DesignAreaRatio(p5, pAmb, t7);
            }

            if (dp.WComp > 0)
                c.FanWorkConstant = Math.Max(dp.WFan / dp.WComp, 0.0);

            if (dp.T4 > 0 && dp.T5 > 0 && dp.T5 < dp.T4)
                c.WTurbDesign = Gas.Cp(dp.T4) * (dp.T4 - dp.T5);

            // Accessory load fraction. In Solve the load is zero at design turbine work and grows
            // to this fraction of design work as turbine work falls to zero.
            c.AccessoryFrac = 0.03;

            double wTurbTot = dp.WTurbHpt + dp.WTurbIpt + dp.WTurbLpt;
            // Design shares of total turbine work. CheckSpoolBalance multiplies the off-design
            // compressor-plus-fan power by these shares to get each turbine's demand. When total
            // work is zero the shares stay at their initial values.
            if (wTurbTot > 0)
            {
                c.ShareHpt = dp.WTurbHpt / wTurbTot;
                c.ShareIpt = dp.WTurbIpt / wTurbTot;
                c.ShareLpt = dp.WTurbLpt / wTurbTot;
            }

            c.RpmDesign = Cycle.DesignShaftSpeeds(d, T0Sl);

            Cycle.BurnerPerf bp = Cycle.BurnerPerformance(d.Burner);
            // Burner pressure recovery is clamped to 0.60–0.99 and combustion efficiency to
            // 0.60–0.999. Each duct efficiency is one minus its design loss, clamped to 0.70–1.0.
            // These bounds keep Solve's pressure chain and fuel balance finite when a design value
            // is extreme.
            c.BurnerSigma = Math.Max(Math.Min(bp.Sigma, 0.99), 0.60);
            c.BurnerEta = Math.Max(Math.Min(bp.Eta, 0.999), 0.60);
            c.DuctEtaIn = Math.Max(Math.Min(1.0 - dp.DuctInletLoss, 1.0), 0.70);
            c.DuctEtaCore = Math.Max(Math.Min(1.0 - dp.DuctCoreLoss, 1.0), 0.70);
            c.DuctEtaExhaust = Math.Max(Math.Min(1.0 - dp.DuctExhaustLoss, 1.0), 0.70);

            // Values of 1 K or less are read as unset. T1 then falls back to ISA temperature at
            // the design altitude, and compressor-entry T2 falls back to T1.
            Gas.Isa(d.DesignAlt, out _, out double t0ref);
            double tt1 = dp.T1 > 1.0 ? dp.T1 : t0ref;
            double ttComp = dp.T2 > 1.0 ? dp.T2 : tt1;

            // Core pressure ratio with the fan stripped out: OPR divided by FPR, with FPR floored
            // at 1 so a fanless engine keeps its full OPR.
            double oprReal = dp.Opr / Math.Max(dp.Fpr, 1.0);
            // Recovers the polytropic efficiency the design cycle actually gave from η =
            // ln(π)·(γ−1)/γ / ln(T3/T2), with γ taken at T3. For example, π 10 from 300 K to 620 K
            // at γ 1.4 gives about 0.906. The result is clamped to 85–102% of the technology HPC
            // efficiency.
            if (dp.T3 > ttComp * 1.001 && oprReal > 1.001)
            {
                double gm = Gas.Gamma(dp.T3);
                double etaImplied = Math.Log(oprReal) * (gm - 1.0) / gm
                                  / Math.Log(dp.T3 / ttComp);
                double lo = d.Tech.HpcEtaPol * 0.85;
                double hi = d.Tech.HpcEtaPol * 1.02;
                c.EtaCoreDesign = Math.Max(Math.Min(etaImplied, hi), lo);
            }

            // The same recovery for the fan, from FPR and T2/T1 with γ at T2, clamped to 85–102%
            // of the technology fan efficiency. It runs only when the fan raises both pressure and
            // temperature.
            if (dp.Fpr > 1.001 && dp.T2 > tt1 * 1.001)
            {
                double gm = Gas.Gamma(dp.T2);
                double etaImplied = Math.Log(dp.Fpr) * (gm - 1.0) / gm
                                  / Math.Log(dp.T2 / tt1);
                double lo = d.Tech.FanEtaPol * 0.85;
                double hi = d.Tech.FanEtaPol * 1.02;
                c.EtaFanDesign = Math.Max(Math.Min(etaImplied, hi), lo);
            }

            double realOpr = dp.Opr / Math.Max(dp.Fpr, 1.0);
            // Design corrected core speed is the speed fraction at which the stage model
            // reproduces the design core pressure ratio from sea-level temperature. A result of
            // 0.05 or below, including the zero InvertSpeed returns for ratios at or below 1.001,
            // falls back to 1.0.
            double nc = InvertSpeed(d, realOpr, T0Sl, c.RpmDesign);
            c.NcDesign = nc > 0.05 ? nc : 1.0;

            // T4Idle is calibrated first. The sea-level static idle solve after it runs at that
            // temperature to record idle fuel/air ratio, fuel flow and thrust.
            c.T4Idle = CalibrateIdleAuto(d, c);
            var r = Solve(d, 0, 0, 0, 0, c, maxIter: 30, t4Override: c.T4Idle);
            // The idle fuel/air ratio is fuel flow over core flow when core flow is meaningful,
            // otherwise the solver's own Far. A failed idle solve gives 0.
            c.IdleFar = r.Ok && r.MdotCore > 1e-6 ? r.FuelFlow / r.MdotCore 
                      : r.Ok ? r.Far : 0;
            c.IdleFuelFlow = r.Ok ? Math.Max(r.FuelFlow, 0) : 0;
            c.IdleSustainable = !(r.Ok) || c.IdleFar <= 0 || c.IdleFar >= c.LeanFar;
            // A sea-level static full-throttle solve is the reference for IdleThrustFrac. The
            // fraction is 0 when that solve fails or gives 1 N of net thrust or less.
            var rFull = Solve(d, 0, 0, 1, 0, c, maxIter: 30);
            double idleThrustFrac = rFull.Ok && rFull.NetThrust > 1.0
                                  ? r.NetThrust / rFull.NetThrust : 0.0;
            c.IdleThrustFrac = idleThrustFrac;
            c.IdleClamped = false;

            double farDesign = dp.MdotCore > 1e-6 ? dp.FuelFlow / dp.MdotCore : 0.0;
            // The rich fuel/air bound is 1.9 times the design ratio, never below 0.04. For
            // example, a design far of 0.025 gives 0.0475.
            c.RichFar = Math.Max(0.04, farDesign * 1.9);

            // Three-shaft engines, and any engine with IPT stages, get a warning that every shaft
            // is scaled by one corrected speed.
            if (d.ShaftCount >= 3 || d.Ipt.Stages > 0)
                c.Warnings.Add(Loc.T(
                    "三轴非设计点：各轴共用一个转速比例（缺少压气机特性线时，",
                    "Three-shaft off-design: all shafts share one speed ratio (without compressor maps") +
                    Loc.T(   "三根轴的独立转速是欠定的）；但每台涡轮的需/供已逐台核对，",
                       "the independent speeds are under-determined); demand and supply are still checked per turbine,") +
                    Loc.T(  "见结果里的 spool_limit 与 w_*/cap_*。",
                          "see spool_limit and w_*/cap_* in the result."));
            return c;
        }

        /// <summary>
        /// Calibrates idle on a target N2 fraction alone. A thrust fraction of zero selects the N2
        /// goal in the four-argument overload.
        /// </summary>
        public static double CalibrateIdle(EngineDesignData d, DesignConstants c, double targetN2)
        {
            return CalibrateIdle(d, c, targetN2, 0.0);
        }

        /// <summary>
        /// Bisects T4 for the lowest idle temperature at which a sea-level static, zero-throttle
        /// solve succeeds and burns at least 1.6 times the lean fuel/air ratio (0.005 when LeanFar
        /// is unset). It assumes the fuel/air ratio rises with T4.
        /// </summary>
        public static double CalibrateIdleAuto(EngineDesignData d, DesignConstants c)
        {
            CycleResult design = Cycle.SolveDesignPoint(d);
            // The bracket runs from 2% above design T3, or 408 K without one, to 98% of T4Max. For
            // example, T3 700 K and T4Max 1700 K give 714–1666 K, which shrinks below 2 K after
            // nine halvings.
            double tLow = (design.T3 > 0 ? design.T3 : 400.0) * 1.02;
            double tHigh = c.T4Max * 0.98;
            // A bracket with no width means T4Max barely exceeds T3, and 75% of T4Max is returned
            // without probing.
            if (tHigh <= tLow) return c.T4Max * 0.75;

            double floor = (c.LeanFar > 1e-6 ? c.LeanFar : 0.005) * 1.6;
            double answer = -1.0;

            const int steps = 24;
            for (int i = 0; i < steps; i++)
            {
                double mid = 0.5 * (tLow + tHigh);
                var probe = Solve(d, 0, 0, 0, 0, c, maxIter: 30, t4Override: mid);
                double far = probe.Ok ? (probe.MdotCore > 1e-6 ? probe.FuelFlow / probe.MdotCore : probe.Far)
                                      : 0.0;
                // A passing probe becomes the new upper bound and is recorded. A failed or
                // too-lean probe raises the lower bound. So the answer moves down toward the
                // leanest T4 that still passes.
                if (probe.Ok && far >= floor)
                {
                    answer = mid;
                    tHigh = mid;
                }
                else
                {
                    tLow = mid;
                }
                if (tHigh - tLow < 2.0) break;
            }

            if (answer > 0.0) return answer;
            // When no probe passed, an existing positive T4Idle is kept. Otherwise the result is
            // 72% of T4Max, capped at 1000 K.
            return c.T4Idle > 0.0 ? c.T4Idle : Math.Min(c.T4Max * 0.72, 1000.0);
        }

        /// <summary>
        /// Bisects idle T4 until a sea-level static idle solve reaches a goal. The goal is either
        /// N2Pct/100 against targetN2, or, with a positive thrust target, net thrust as a fraction
        /// of full-throttle net thrust. It takes 18 halvings or stops at a 5 K bracket, and assumes
        /// the measured fraction rises with T4.
        /// </summary>
        public static double CalibrateIdle(EngineDesignData d, DesignConstants c,
                                           double targetN2, double targetThrustFrac)
        {
            CycleResult design = Cycle.SolveDesignPoint(d);
            double tLow = (design.T3 > 0 ? design.T3 : 400.0) * 1.02;
            double tHigh = c.T4Max * 0.98;
            if (tHigh <= tLow) return c.T4Max * 0.75;

            double fullRef = 0.0;
            // A thrust goal needs a positive full-throttle reference. Without one the goal
            // silently reverts to the N2 target.
            if (targetThrustFrac > 0.0)
            {
                var baseline = Solve(d, 0, 0, 1.0, 0, c);
                fullRef = baseline.Ok ? baseline.NetThrust : 0.0;
                if (fullRef <= 0) targetThrustFrac = 0.0;
            }

            double fallback = 0.0;
            const int steps = 18;
            for (int i = 0; i < steps; i++)
            {
                double mid = 0.5 * (tLow + tHigh);
                var r = Solve(d, 0, 0, 0, 0, c, maxIter: 30, t4Override: mid);
                // Remembers the lowest probed T4 whose solve succeeded, as a fallback for a
                // failing final point.
                if (r.Ok && (fallback <= 0 || mid < fallback)) fallback = mid;
                double frac;
                if (targetThrustFrac > 0.0)
                    frac = r.Ok ? r.NetThrust / fullRef : 0.0;
                else
                    frac = r.Ok ? r.N2Pct / 100.0 : 0.0;
                double goal = targetThrustFrac > 0.0 ? targetThrustFrac : targetN2;
                // A failed probe measures 0, so it counts as too cold and raises the lower bound.
                if (frac < goal) tLow = mid; else tHigh = mid;
                if (Math.Abs(tHigh - tLow) < 5.0) break;
            }
            double thiDown = 0.5 * (tLow + tHigh);
            // The bracket midpoint is re-solved once. If that solve fails, the lowest successful
            // probe is returned when one exists, otherwise the midpoint anyway.
            var final = Solve(d, 0, 0, 0, 0, c, maxIter: 30, t4Override: thiDown);
            if (!final.Ok && fallback > 0) return fallback;
            return thiDown;
        }

        /// <summary>
        /// Builds overall LPC·HPC pressure ratio at a fraction of design shaft speed, stage by
        /// stage. Each stage ratio comes from tip speed, the running total temperature, a
        /// speed-adjusted polytropic efficiency and a loading coefficient. The fan is not included.
        /// InvertSpeed calls this repeatedly.
        /// </summary>
        public static double OprAtSpeed(EngineDesignData d, double speedFrac, double ttIn,
                                        Dictionary<int, double> rpmDesign)
        {
            TechLevel tech = d.Tech;
            double prat = 1.0;
            double tt = ttIn;
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 0 is the LPC and pass 1 the HPC. tt is not reset between passes, so the HPC
                // starts at the LPC exit temperature.
                CompressorSpec comp = pass == 0 ? d.Lpc : d.Hpc;
                double etaPol = (pass == 0 ? tech.LpcEtaPol : tech.HpcEtaPol)
                              + CompressorPhysics.EtaDelta(comp.Kind);
                etaPol = CompressorPhysics.OffDesignEta(etaPol, speedFrac);
                if (comp.Stages <= 0) continue;
                double nDesign;
                // A shaft missing from rpmDesign leaves nDesign at 0.
                rpmDesign.TryGetValue(comp.Shaft, out nDesign);
                for (int i = 0; i < comp.Stages; i++)
                {
                    double u = Cycle.TipSpeed(comp.TipOf(i), nDesign * speedFrac);
                    if (u <= 0) continue;
                    double psi = tech.CompressorPsi * comp.PsiOf(i) * CompressorPhysics.PsiFactor(comp.Kind);
                    prat *= Cycle.StagePi(u, tt, etaPol, psi);
                    // Each stage's temperature rise feeds the next stage's inlet temperature, so
                    // later stages produce less pressure ratio for the same tip speed.
                    tt += Cycle.StageDTComp(u, tt, psi);
                }
            }
            return prat;
        }

        public static double OprAtCorrectedSpeed(EngineDesignData d, double nc,
                                                 Dictionary<int, double> rpmDesign)
        {
            // Corrected speed means speed evaluated at sea-level inlet temperature, so θ = 1 and
            // nc is used directly as the speed fraction.
            return OprAtSpeed(d, nc, T0Sl, rpmDesign);
        }

        /// <summary>
        /// Bisects the speed fraction over 0.05–1.45 in 44 halvings, assuming pressure ratio rises
        /// with speed. A target beyond reach returns a value pinned near 1.45. One below the low
        /// end returns about 0.05, and a target of 1.001 or less returns 0.
        /// </summary>
        public static double InvertSpeed(EngineDesignData d, double targetOpr, double ttIn,
                                         Dictionary<int, double> rpmDesign)
        {
            if (targetOpr <= 1.001) return 0.0;
            double lo = 0.05, hi = 1.45;
            for (int i = 0; i < 44; i++)
            {
                double mid = 0.5 * (lo + hi);
                double f = OprAtSpeed(d, mid, ttIn, rpmDesign);
                if (f < targetOpr) lo = mid; else hi = mid;
            }
            return 0.5 * (lo + hi);
        }

        /// <summary>
        /// Corrected-flow capacity as a fraction of design, against corrected speed. It is zero at
        /// non-positive speed, linear up to 1.0 with a 0.02 floor, then rises with slope 0.55 to a
        /// cap of 1.12. For example, 0.5 gives 0.5, 1.1 gives 1.055, and 1.3 would give 1.165 but
        /// is capped at 1.12.
        /// </summary>
        public static double WcCapacityFrac(double nc)
        {
            if (nc <= 0) return 0.0;
            if (nc <= 1.0) return Math.Max(nc, 0.02);
            return Math.Min(1.0 + 0.55 * (nc - 1.0), 1.12);
        }

        /// <summary>
        /// Turbine expansion at a fixed temperature ratio, unless ambient pressure forbids it. The
        /// pressure ratio needed is ttr^(−γ/((γ−1)η)). For example, ttr 0.75, γ 1.33 and η 0.9 need
        /// about 3.63. If pt4/pAmb is only 3, the ratio is cut to 3, T5/T4 becomes 3^(−0.223) ≈
        /// 0.78, and limited is set.
        /// </summary>
        internal static void TurbineExit(double t4, double pt4, double pAmb, double ttr, double etaT,
                                         out double t5, out double piT, out bool limited)
        {
            double g = Gas.Gamma(t4);
            double piStatic = Math.Pow(ttr, -g / ((g - 1) * etaT));
            // Ambient pressure is floored at 1 Pa and the available ratio at 1. A turbine fed
            // below ambient then simply does no work instead of failing.
            double piAvail = Math.Max(pt4 / Math.Max(pAmb, 1.0), 1.0);
            if (piStatic <= piAvail)
            {
                t5 = t4 * ttr;
                piT = piStatic;
                limited = false;
            }
            else
            {
                double e = -(g - 1) * etaT / g;
                t5 = t4 * Math.Pow(piAvail, e);
                piT = piAvail;
                limited = true;
            }
        }

        /// <summary>
        /// Off-design point. T4 comes from the throttle, 0 to 1, interpolated between T4Idle and
        /// T4Max, unless t4Override is non-negative. abFrac or abFuelRatio lights the afterburner,
        /// and a non-negative a8Frac overrides the nozzle schedule fraction. flowCapScale and
        /// capPasses are used by the nozzle-choke re-solve. Fatal stages return early with Ok
        /// false. Later limit checks set errors but still fill every output.
        /// </summary>
        public static OffDesignResult Solve(EngineDesignData d,
                                            double alt, double mach, double throttle,
                                            double abFrac = 0.0,
                                            DesignConstants consts = null,
                                            int maxIter = 40,
                                            double t4Override = -1.0,
                                            double abFuelRatio = 0.0,
                                            double flowCapScale = 1.0,
                                            int capPasses = 0,
                                            IntakeInstall install = null,
                                            double a8Frac = -1.0)
        {
            var res = new OffDesignResult { Alt = alt, Mach = mach, Throttle = throttle };

            TechLevel tech = d.Tech;
            // Null constants are derived here. That runs the full design derivation, including its
            // idle solves, on every call, so repeated callers should pass constants in.
            if (consts == null) consts = DeriveDesignConstants(d);
            if (!consts.Ok)
            {
                res.Ok = false;
                res.Errors.AddRange(consts.Errors);
                return res;
            }
            if (consts.ATurb <= 0)
            {
                res.Ok = false;
                res.Errors.Add(Loc.T(
                    "没有高压涡轮：核心机没有功率来源",
                    "No high-pressure turbine: the core has no source of power"));
                return res;
            }

            double cLever = Math.Min(Math.Max(throttle, 0.0), 1.0);
            res.Ttr = consts.Ttr;

            Gas.Isa(alt, out double p0, out double t0);
            // A present installed intake whose solution is valid supplies the pressure recovery,
            // and later the throat capacity. In every other case partFed is cleared and the
            // built-in intake solver is used for capacity.
            IntakeState st = Intake.Evaluate(d, mach, 0.0);
            bool partFed = install != null && install.Present;
            IntakeSolution part = partFed
                ? install.ToSolution(alt, mach, d.EngineFaceArea(), d.EngineFaceMach(), double.NaN)
                : null;
            if (part != null && part.Valid)
            {
                st.Tpr = part.Tpr;
                st.Ok = true;
                res.IntakeFromPart = true;
            }
            else
            {
                partFed = false;
            }
            double pt0, tt0;
            // Flight Mach converts static to total conditions. At zero or negative Mach the totals
            // equal ambient static values.
            if (mach > 0)
                Gas.Total(p0, t0, mach, out pt0, out tt0);
            else
            {
                pt0 = p0;
                tt0 = t0;
            }
            // Fan-face total pressure takes intake recovery and inlet-duct efficiency. Total
            // temperature is unchanged, as in an adiabatic inlet.
            double pt1 = pt0 * st.Tpr * consts.DuctEtaIn;
            double tt1 = tt0;
            // Flight speed from Mach and ambient sound speed. Each nozzle thrust subtracts its own
            // inlet momentum, mass flow × vAmb.
            double vAmb = mach * Gas.SoundSpeed(t0);
            res.T1 = tt1;

            // With T4Idle 1000 K, T4Max 1700 K and throttle 0.5, the request is 1350 K.
            double t4 = t4Override >= 0 ? t4Override
                                        : consts.T4Idle + cLever * (consts.T4Max - consts.T4Idle);

            // These efficiencies start at the calibrated design values. The later sweeps change
            // them in place, and SolveAtT4 and FanPrOf capture them by closure.
            double etaC = consts.EtaCoreDesign > 0 ? consts.EtaCoreDesign : tech.HpcEtaPol;
            double etaF = consts.EtaFanDesign > 0 ? consts.EtaFanDesign : tech.FanEtaPol;
            double bpr = consts.Bpr;
            double fc = consts.FanWorkConstant;

            // Fan pressure ratio from specific turbine work. The accessory load comes off first.
            // The fan's fc/(1+fc) share is then spread over 1 + bpr kg of air per kg of core flow
            // and turned into a ratio with the fan polytropic efficiency. For example, 600 kJ/kg
            // usable, fc 0.5, bpr 5 and T1 288 K give a 33 K rise and FPR ≈ 1.41.
            double FanPrOf(double prat3v, double wt)
            {
                if (bpr <= 0 || fc <= 0) return 1.0;
                // Accessory load is zero at design turbine work and grows linearly to
                // AccessoryFrac × WTurbDesign as turbine work falls to zero. Half of design work
                // costs 1.5% of design work.
                double wAcc = consts.AccessoryFrac * consts.WTurbDesign
                            * Math.Max(0.0, 1.0 - wt / Math.Max(consts.WTurbDesign, 1e-9));
                double wTurbAvail = Math.Max(wt - wAcc, 0.0);
                double dtFan = wTurbAvail * fc / (1.0 + fc) / ((1.0 + bpr) * Gas.Cp(tt1));
                if (dtFan <= 0) return 1.0;
                double g = Gas.Gamma(tt1);
                return Math.Pow(1.0 + dtFan / tt1, g * etaF / (g - 1.0));
            }

            // Fixed-point iteration on the overall pressure ratio at a fixed T4. Each pass takes a
            // ratio, gets T3, fuel/air ratio, turbine exit and work, and turns the compressor
            // temperature rise that work supports back into a new ratio. It stops when the ratio
            // moves less than 1%, returns null when the burner balance fails, and otherwise
            // returns the last state with Converged false.
            Sol SolveAtT4(double t4In, double prat3Guess, int iters)
            {
                double prat3Shaft = Math.Max(prat3Guess, 1.001);
                var sol = new Sol { T3 = tt1, T4 = t4In, WT = 0.0, PiT = 1.0 };

                for (int it = 1; it <= iters; it++)
                {
                    sol.Iters = it;
                    double g = Gas.Gamma(tt1);
                    double tt3 = tt1 * Math.Pow(prat3Shaft, (g - 1.0) / g / etaC);
                    // Turbine-inlet total pressure: fan-face pressure times the overall ratio,
                    // burner recovery and core-duct efficiency.
                    double pt3Out = pt1 * prat3Shaft * consts.BurnerSigma * consts.DuctEtaCore;

                    double fret = t4In - tt3;
                    double f;
                    double t4Eff;
                    // A requested T4 at or below T3 burns no fuel, and the turbine then sees
                    // compressor-exit temperature.
                    if (fret <= 0)
                    {
                        t4Eff = tt3;
                        f = 0.0;
                    }
                    else
                    {
                        double cpAvg = Gas.Cp(tt3);
                        double cpNew = Gas.Cp(t4In);
                        // Burner energy balance with a fuel heating value of 4.3e7 J/kg: f =
                        // cp·ΔT/(LHV·eta − cp4·ΔT). For example, ΔT 800 K, cp 1150 and eta 0.99
                        // give about 0.022. A non-positive denominator makes SolveAtT4 return null,
                        // which the caller reports as an energy imbalance.
                        double denom = 4.3e7 * consts.BurnerEta - cpNew * fret;
                        if (denom <= 0) return null;
                        // The fuel/air ratio is capped at FarRichLimit, but t4Eff keeps the
                        // requested temperature. The uncapped check after convergence reports the
                        // overshoot.
                        f = Math.Min(cpAvg * fret / denom, FarRichLimit);
                        t4Eff = t4In;
                    }

                    TurbineExit(t4Eff, pt3Out, p0, consts.Ttr, tech.HptEtaPol,
                                out double tt5, out double piT, out bool limited);
                    // Specific turbine work in J per kg of core flow, with cp taken at turbine
                    // inlet temperature.
                    double wt = Gas.Cp(t4Eff) * (t4Eff - tt5);

                    double wAcc = consts.AccessoryFrac * consts.WTurbDesign
                                * Math.Max(0.0, 1.0 - wt / Math.Max(consts.WTurbDesign, 1e-9));
                    double wTurbAvail = Math.Max(wt - wAcc, 0.0);
                    double wFanNet = wTurbAvail / (1.0 + fc);
                    // wCount is the fan temperature rise FanPrOf computes. wFanNet/cp is the rise
                    // from the remaining 1/(1+fc) share acting on core air only, and tt2 sums
                    // both. For example, fc 0.5, bpr 5, 600 kJ/kg and cp 1005 give 33 K plus 398 K
                    // over T1.
                    double wCount = (wTurbAvail - wFanNet) / ((1.0 + bpr) * Gas.Cp(tt1));
                    double tt2 = tt1 + wCount + wFanNet / Gas.Cp(tt1);

                    // A turbine that cannot lift the temperature yields ratio 1, which later trips
                    // the windmill check.
                    double prat3New = tt2 <= tt1 ? 1.0
                                 : Math.Pow(tt2 / tt1, g * etaC / (g - 1.0));

                    sol.T3 = tt3;
                    sol.T4 = t4Eff;
                    sol.Far = f;
                    sol.WT = wt;
                    sol.PiT = piT;
                    sol.TurbineLimited = limited;

                    if (Math.Abs(prat3New - prat3Shaft) < 0.01 * Math.Max(prat3Shaft, 1.0))
                    {
                        prat3Shaft = prat3New;
                        sol.Prat3 = prat3Shaft;
                        sol.Converged = true;
                        return sol;
                    }
                    // The first pass takes the new ratio outright. Later passes average old and
                    // new, which halves each step and damps the swing between too high and too
                    // low.
                    prat3Shaft = it > 1 ? 0.5 * (prat3Shaft + prat3New) : prat3New;
                    sol.Prat3 = prat3Shaft;
                }
                return sol;
            }

            // The design pressure ratio seeds the first solve, so the design point converges in
            // about one pass.
            Sol p = SolveAtT4(t4, consts.Cpr, maxIter);
            if (p == null)
            {
                res.Ok = false;
                res.Errors.Add(Loc.T(
                    "燃烧室温升过高，能量不守恒",
                    "Combustor temperature rise too high; energy does not balance"));
                return res;
            }

            // Corrected-speed ceiling: OverspeedLimit/√θ, but never above OverspeedLimit itself,
            // so cold air does not raise it. For example, a limit of 1.05 at 320 K gives about
            // 0.996.
            Func<double, double> TurbCorrectedLimit = ttIn =>
            {
                double ratio = Math.Max(ttIn / T0Sl, 0.001);
                return Math.Min(tech.OverspeedLimit, tech.OverspeedLimit / Math.Sqrt(ratio));
            };

            Func<double, double, double> fprOf = (prat3v, wt) => FanPrOf(prat3v, wt);

            // Core compressor pressure ratio: overall ratio divided by fan ratio, with the fan
            // ratio floored at 1.
            Func<Sol, double> corePrOf = s =>
                s.Prat3 / Math.Max(fprOf(s.Prat3, s.WT), 1.0);

            // Fan exit temperature from the fan's share of the full turbine work, without the
            // accessory deduction FanPrOf makes. It is T1 when there is no bypass or fan work
            // share.
            Func<Sol, double> TT2Of = s =>
            {
                if (bpr <= 0 || fc <= 0) return tt1;
                double wFan = s.WT * fc / (1.0 + fc);
                return tt1 + Math.Max(wFan, 0.0)
                           / ((1.0 + bpr) * Gas.Cp(tt1));
            };

            // Corrected core speed, found by inverting the stage model on the core pressure ratio
            // at sea-level temperature.
            Func<Sol, double> NcOf = s => InvertSpeed(d, corePrOf(s), T0Sl, consts.RpmDesign);

            // SolveAtT4 captures etaC and etaF by closure, so changing them here changes every later
            // SolveAtT4 call. Each sweep moves etaC 60% of the way toward the off-design efficiency
            // at the current corrected speed. That target is scaled so that NcDesign reproduces
            // the design efficiency, and clamped to 60–102% of it. The loop stops after 5 sweeps
            // or once the step is under 0.0003.
            for (int sweep = 0; sweep < 5; sweep++)
            {
                double oprReal = p.Prat3 / Math.Max(fprOf(p.Prat3, p.WT), 1.0);
                double nc = InvertSpeed(d, oprReal, T0Sl, consts.RpmDesign);
                double etaComp = consts.EtaCoreDesign > 0 ? consts.EtaCoreDesign : tech.HpcEtaPol;
                double imp = CompressorPhysics.OffDesignEta(etaComp, Math.Max(consts.NcDesign, 0.05));
                // The raw off-design efficiency is divided by its value at NcDesign and multiplied
                // by the design efficiency, so at NcDesign the target equals the design
                // efficiency.
                double ratio = imp > 1e-6 ? etaComp * CompressorPhysics.OffDesignEta(etaComp, nc) / imp
                                          : CompressorPhysics.OffDesignEta(etaComp, nc);
                double tgtEtaC = Math.Min(
                    Math.Max(ratio, etaComp * 0.60), etaComp * 1.02);
                double dEta = tgtEtaC - etaC;
                if (Math.Abs(dEta) < 0.0003) break;
                etaC += 0.6 * dEta;
                Sol p2 = SolveAtT4(t4, p.Prat3, maxIter);
                if (p2 == null) break;
                p = p2;
            }

            // Fan efficiency refinement for turbofans with a fan diameter. Fan PR gives a total
            // enthalpy rise. Dividing by FanPsi·stages gives tip speed squared, and u·60/(πD)
            // gives rpm. Relative to design fan rpm, that sets the off-design efficiency. etaF
            // moves 60% of the way toward it per pass, for up to five passes, re-solving each
            // time.
            if (bpr > 0 && fc > 0 && d.Fan.Diameter > 0)
            {
                double denom = Math.PI * d.Fan.Diameter;
                double nDesign;
                consts.RpmDesign.TryGetValue(d.Fan.Shaft, out nDesign);
                for (int pass = 0; pass < 5; pass++)
                {
                    double gm = Gas.Gamma(tt1);
                    double dhSqrd = (Math.Pow(fprOf(p.Prat3, p.WT), (gm - 1.0) / (gm * etaF)) - 1.0)
                                  * Gas.Cp(tt1) * tt1 / (tech.FanPsi * Math.Max(d.Fan.Stages, 1));
                    double ut = Math.Sqrt(Math.Max(dhSqrd, 0)) * 60.0 / denom;
                    // A fan shaft missing from the design speeds leaves nDesign 0, and the speed
                    // ratio falls back to 1.
                    double nRatio = nDesign > 0 ? ut / nDesign : 1.0;
                    double impFan = CompressorPhysics.OffDesignEta(
                                        consts.EtaFanDesign > 0 ? consts.EtaFanDesign : tech.FanEtaPol,
                                        nRatio);
                    double dEta = impFan - etaF;
                    if (Math.Abs(dEta) < 0.0003) break;
                    etaF += 0.6 * dEta;
                    Sol p2 = SolveAtT4(t4, p.Prat3, maxIter);
                    if (p2 == null) break;
                    p = p2;
                }
            }

            // Square root of θ at the fan face, with θ floored at 0.001. It converts corrected
            // flow and fan tip limits to physical values.
            double sqrtTheta = Math.Sqrt(Math.Max(tt1 / T0Sl, 0.001));

            Func<Sol, double> NrFreeOf = s => TurbCorrectedLimit(TT2Of(s));

            double ncCore = NcOf(p);
            double nrCeil = NrFreeOf(p);
            res.NCorrectedLimit = nrCeil;
            // Governor: when corrected core speed exceeds the ceiling by more than 0.2%, T4 is
            // bisected between just above T3 and the commanded T4. The target is the core pressure
            // ratio the stage model gives at the ceiling speed, held in ncTarget despite its name.
            // Twenty-two halvings shrink a 1000 K bracket below 0.001 K.
            if (ncCore > nrCeil * 1.002)
            {
                double ncTarget = OprAtCorrectedSpeed(d, nrCeil, consts.RpmDesign);
                double tLo = p.T3 * 1.001;
                double tHi = t4;
                double target = ncTarget * Math.Max(fprOf(p.Prat3, p.WT), 1.0);
                Sol capped = p;
                const int iters = 22;
                for (int i = 0; i < iters; i++)
                {
                    double tMid = 0.5 * (tLo + tHi);
                    Sol probe = SolveAtT4(tMid, target, maxIter);
                    // A failed probe counts as too hot. Each good probe seeds the next guess with
                    // its own prat3, which keeps SolveAtT4 near the current branch.
                    if (probe == null) { tHi = tMid; continue; }
                    capped = probe;
                    target = probe.Prat3;
                    if (corePrOf(probe) > ncTarget) tHi = tMid; else tLo = tMid;
                }
                // The last successful probe becomes the operating point. Speed and ceiling are
                // then recomputed from it for the flow and rpm steps below.
                p = capped;
                res.Governed = true;
                res.T4Command = t4;
                res.Warnings.Add(string.Format(
                    Loc.T("换算转速顶到 {0:F0}% 上限：燃油量被转速调节器压到 T4={1:F0}K（指令 {2:F0}K），高空/大马赫下推不满",
                          "Corrected speed hit the {0:F0}% ceiling: the governor pulled fuel back to T4={1:F0} K (asked {2:F0} K); high and fast, it cannot deliver full thrust"),
                    nrCeil * 100.0, p.T4, t4));
                ncCore = NcOf(p);
                nrCeil = NrFreeOf(p);
            }

            res.Iterations = p.Iters;
            res.Converged = p.Converged;
            if (!p.Converged)
                res.Warnings.Add(string.Format(
                    Loc.T("压比迭代 {0} 次未收敛（prat3={1:F2}）",
                          "Pressure ratio did not converge in {0} sweeps (prat3={1:F2})"),
                    p.Iters, p.Prat3));

            // An overall ratio at or below 1.001 means the turbine cannot drive the compressor at
            // this T4. The point is reported as windmilling and returned with no flow or thrust.
            if (p.Prat3 <= 1.001)
            {
                res.Ok = false;
                res.Windmill = true;
                res.Errors.Add(Loc.T(
                    "压比降到 1 以下：这个油门点核心机转不起来（风车状态）",
                    "Pressure ratio fell below 1: the core will not turn at this throttle setting (windmilling)"));
                return res;
            }

            double t3 = p.T3, t4e = p.T4, fHpc = p.Far, wt = p.WT;
            double pt3 = pt1 * p.Prat3;
            double ptTurbIn = pt3 * consts.BurnerSigma * consts.DuctEtaCore;
            // T5 is recomputed from turbine work, so Ttr on the result reflects any
            // ambient-pressure limit TurbineExit applied, not the design ratio.
            double tt5 = t4e - wt / Math.Max(Gas.Cp(t4e), 1e-6);
            res.Ttr = t4e > 0 ? tt5 / t4e : consts.Ttr;

            res.Opr = p.Prat3;
            res.T3 = t3;
            res.P3 = pt3;
            res.T4 = t4e;
            res.Far = fHpc;
            res.T5 = tt5;

            // Repeats the burner energy balance from final T3 and T4, without the cap SolveAtT4
            // applied. A ratio above FarRichLimit adds a warning and an error and clears Ok, but
            // the remaining outputs are still filled.
            if (t4e > t3 + 1.0)
            {
                double cpY = Gas.Cp(t3);
                double cpX = Gas.Cp(t4e);
                double dt = t4e - t3;
                double denom = 4.3e7 * consts.BurnerEta - cpX * dt;
                if (denom > 0)
                {
                    double farH = cpY * dt / denom;
                    if (farH > FarRichLimit)
                    {
                        res.Warnings.Add(string.Format(
                            Loc.T("油气比 f={0:F3} 超过可燃上限 {1:F3}：这段温升实际烧不出来，T4 被截断",
                                  "Fuel/air ratio f={0:F3} is past the flammable limit {1:F3}: that much temperature rise cannot be burned, so T4 was capped"),
                            farH, FarRichLimit));
                        res.Errors.Add(string.Format(
                            Loc.T("富油：油气比 f={0:F3} 超过上限 {1:F3}，这段温升烧不出来",
                                  "Rich: fuel/air ratio f={0:F3} is past the limit {1:F3}; that temperature rise cannot be burned"),
                            farH, FarRichLimit));
                        res.Ok = false;
                    }
                }
            }

            // Airflow scales the design airflow by δ/√θ, by capacity at this corrected speed
            // relative to capacity at design speed, by flowCapScale and by the intake flow factor.
            // For example, ncCore 0.9 against NcDesign 1.0 at design inlet conditions gives 90% of
            // design flow.
            double delta = pt1 / P0Sl;
            double frac = WcCapacityFrac(ncCore) / Math.Max(WcCapacityFrac(consts.NcDesign), 1e-3);
            double mdotAir = consts.MdotDAir * (delta / sqrtTheta) * frac
                           * flowCapScale * st.FlowFactor;
            if (mdotAir <= 0)
            {
                res.Ok = false;
                res.Errors.Add(Loc.T(
                    "换算流量为零：进不去气",
                    "Corrected flow is zero: no air is getting in"));
                return res;
            }

            // Intake capacity comes from the installed part when it is being used, otherwise from
            // the intake solver. Airflow more than 0.05% above a valid positive capacity is cut to
            // the capacity and flagged.
            IntakeSolution solSec = partFed ? part
                : IntakeSolver.SolveAt(d.Intake, d, alt, mach, 0.0, double.NaN);
            res.IntakeTpr = solSec.Tpr;
            res.IntakeCapacity = solSec.AvailableMassFlow;
            if (solSec.Valid && solSec.AvailableMassFlow > 0
                && mdotAir > solSec.AvailableMassFlow * 1.0005)
            {
                res.IntakeLimited = true;
                res.Warnings.Add(string.Format(
                    Loc.T("进气道喉道限流：这个工况想吞 {0:F1} kg/s，喉道只放过 {1:F1} kg/s（M={2:F2}，面马赫 {3:F2}，溢流 {4:F2} kg/s）",
                          "Intake throat limits the flow: this condition wants {0:F1} kg/s, the throat passes {1:F1} kg/s (M={2:F2}, face Mach {3:F2}, spillage {4:F2} kg/s)"),
                    mdotAir, solSec.AvailableMassFlow, mach, solSec.FaceMach,
                    solSec.SpillageMassFlow));
                mdotAir = solSec.AvailableMassFlow;
            }

            // Core flow is split off with the design bypass ratio. The choked turbine throat then
            // caps it, and total airflow is rescaled with the same ratio.
            double mCore = mdotAir / (1.0 + bpr);
            double mTurbCap = ChokedMassFlow(consts.ATurb, ptTurbIn, t4e);
            if (mTurbCap > 0 && mCore > mTurbCap)
            {
                mCore = mTurbCap;
                mdotAir = mCore * (1.0 + bpr);
            }
            if (mCore <= 0)
            {
                res.Ok = false;
                res.Errors.Add(Loc.T(
                    "涡轮流量为零",
                    "Turbine flow is zero"));
                return res;
            }

            double massAir = mdotAir;
            double outBpr = bpr;
            res.MdotCore = mCore;
            res.MdotAir = massAir;
            res.Bpr = outBpr;
            res.WcFrac = frac;

            double fprReal = 1.0;
            double t2 = tt1;
            double p2dt = pt1;
            double bprEff = bpr;

            // Fan loop: the fan's share of turbine work, spread over 1 + bpr kg of air, sets the
            // fan rise and FPR using the technology fan efficiency rather than the refined etaF.
            // The fan map converts FPR to speed and flow fraction, giving a new bypass ratio. It
            // is relaxed by 0.7 for up to three passes, with a 0.01 tolerance.
            if (bpr > 0)
            {
                double dt = p.WT * fc / (1.0 + fc);
                double g = Gas.Gamma(tt1);
                double bprIter = bpr;
                for (int it = 0; it < 3; it++)
                {
                    double dtFan = dt / ((1.0 + bprIter) * Gas.Cp(tt1));
                    t2 = tt1 + dtFan;
                    fprReal = Math.Pow(t2 / tt1, g * tech.FanEtaPol / (g - 1.0));
                    double ncF = FanMap.SpeedForPressureRatio(consts.FprD, fprReal);
                    double bprNew = bpr * FanMap.FlowFrac(ncF);
                    if (Math.Abs(bprNew - bprIter) < 0.01) { bprIter = bprNew; break; }
                    bprIter += 0.7 * (bprNew - bprIter);
                }
                double dtFan2 = dt / ((1.0 + bprIter) * Gas.Cp(tt1));
                t2 = tt1 + dtFan2;
                fprReal = Math.Pow(t2 / tt1, g * tech.FanEtaPol / (g - 1.0));

                consts.RpmDesign.TryGetValue(d.Fan.Shaft, out double nDesFan);
                if (nDesFan > 0 && d.Fan.Diameter > 0)
                {
                    // Fan tip speed is capped at OverspeedLimit·√θ times design rpm. The highest
                    // FPR that tip speed supports is (1 + ψ·stages·U²/(cp·T1))^(γη/(γ−1)). Above
                    // it, FPR and T2 are clipped and the limit is flagged.
                    double tipLimit = tech.OverspeedLimit * sqrtTheta;
                    double tipCeil = Math.PI * d.Fan.Diameter * nDesFan * tipLimit / 60.0;
                    double fprMax = Math.Pow(1.0 + tech.FanPsi * d.Fan.Stages * tipCeil * tipCeil
                                             / (Gas.Cp(tt1) * tt1), g * tech.FanEtaPol / (g - 1.0));
                    if (fprReal > fprMax)
                    {
                        fprReal = Math.Max(fprMax, 1.0);
                        t2 = tt1 * Math.Pow(fprReal, (g - 1.0) / (g * tech.FanEtaPol));
                        res.FanSpeedLimited = true;
                        res.Warnings.Add(string.Format(
                            Loc.T("风扇换算转速顶到 {0:F0}% 上限：风扇压比被夹到 {1:F2}，旁路射流速度下降",
                                  "Fan corrected speed hit the {0:F0}% ceiling: fan pressure ratio clipped to {1:F2}, so the bypass jet slows down"),
                            tech.OverspeedLimit * 100, fprReal));
                    }
                }

                // Bypass nozzle total pressure is fan-face pressure times FPR, with no bypass-duct
                // loss applied.
                p2dt = pt1 * fprReal;
            }
            if (bpr > 0)
            {
                // The reported bypass ratio comes from the final, possibly clipped, FPR through
                // the fan map. Total airflow is rebuilt on the unchanged core flow.
                double ncFFree = FanMap.SpeedForPressureRatio(consts.FprD, fprReal);
                bprEff = bpr * FanMap.FlowFrac(ncFFree);
                massAir = mCore * (1.0 + bprEff);
                outBpr = bprEff;
                res.MdotAir = massAir;
                res.Bpr = outBpr;
            }

            res.Fpr = fprReal;
            res.T2 = t2;
            // Compressor and fan powers in watts, each mass flow × cp(T1) × temperature rise.
            // CheckSpoolBalance splits their sum among the turbines.
            res.WComp = mCore * Gas.Cp(tt1) * (t3 - tt1);
            res.WFan = massAir * Gas.Cp(tt1) * (t2 - tt1);

            double t7 = tt5, farAB = 0.0, abFuel = 0.0;
            if (d.Afterburner.Enabled && (abFrac > 0 || abFuelRatio > 0))
            {
                // Afterburner exit cap is T4Limit + 400 K, held within 1800–2100 K, then lowered
                // to the burner's rated exit temperature if one is set. For example, T4Limit 1300
                // K gives 1800 K and 1700 K gives 2100 K.
                double t7Cap = Math.Min(Math.Max(tech.T4Limit + 400.0, 1800.0), 2100.0);
                if (d.Afterburner.ExitTemp > 0) t7Cap = Math.Min(t7Cap, d.Afterburner.ExitTemp);
                if (abFuelRatio > 0)
                {
                    // A direct fuel ratio, capped at 0.045, heats T5 with a heating value of 4.3e7
                    // J/kg at 0.95 efficiency. For example, 0.02 with cp 1200 adds about 667 K,
                    // then the cap applies.
                    double fuel = Math.Min(abFuelRatio, 0.045);
                    t7 = tt5 + fuel * 4.3e7 * 0.95 / Gas.Cp(tt5) / (1.0 + fuel);
                    t7 = Math.Min(t7, t7Cap);
                }
                else
                {
                    // Otherwise abFrac, clamped to 0–1, places T7 linearly between T5 and the cap.
                    // For example, 0.5 between 1000 K and 2000 K gives 1500 K.
                    t7 = tt5 + Math.Min(Math.Max(abFrac, 0.0), 1.0) * (t7Cap - tt5);
                }
                double dtAB = t7 - tt5;
                if (dtAB > 0)
                {
                    double cpMix = Gas.Cp(t7);
                    double denom = 4.3e7 * 0.95 - cpMix * dtAB;
                    if (denom > 0)
                    {
                        farAB = Gas.Cp(tt5) * dtAB / denom;
                        // Afterburner fuel is its fuel/air ratio applied to core gas that already
                        // carries the main-burner fuel.
                        abFuel = mCore * (1.0 + fHpc) * farAB;
                    }
                }
            }
            res.FarAb = farAB;
            res.T7 = t7;
            res.FuelFlow = mCore * fHpc + abFuel;

            // Turbine-exit total pressure: turbine-inlet pressure over the turbine ratio, times
            // exhaust-duct efficiency.
            double p5raw = ptTurbIn / Math.Max(p.PiT, 1.0) * consts.DuctEtaExhaust;
            res.P5 = p5raw;
            res.TurbineNozzleLimited = p.TurbineLimited;

            double mExit = mCore * (1.0 + fHpc);

            // Nozzle schedule fraction: a8Frac when given, else abFrac. When that is zero but
            // afterburner fuel is burning, the fraction is the afterburner fuel/air ratio over its
            // effective ratio, capped at 1.
            double frac8 = a8Frac >= 0 ? a8Frac : abFrac;
            if (frac8 <= 0 && farAB > 0)
                frac8 = Math.Min(1.0, farAB / Math.Max(AfterburnerLight.EffectiveFar(d.Afterburner), 1e-9));
            double a8 = NozzleSchedule.ThroatAreaInstalled(d, consts, frac8, ncCore, t7, ControlSystem.Effective(d));
            double a8Need = NozzleSchedule.ThroatAreaNeed(d, consts, ncCore, t7);
            res.A8Used = a8;
            res.A8FracUsed = frac8;
            res.A8Need = a8Need;
            res.A8OpenRatio = a8Need > 1e-9 ? a8 / a8Need : 0.0;
            // Only variable nozzles warn when the installed throat exceeds the needed throat by
            // more than 15%.
            if (NozzleSchedule.CanVary(d.Nozzle) && res.A8OpenRatio > 1.15)
                res.Warnings.Add(string.Format(
                    Loc.T("喷口开得比需要的大 {0:P0}（A8 {1:F4} 对需要 {2:F4}）：落压比掉了，压力推力白丢。加力油气比没跟上时就会这样",
                          "The nozzle is {0:P0} open beyond what is needed (A8 {1:F4} against {2:F4}): pressure ratio drops and pressure thrust is thrown away. Happens when the afterburner fuel does not keep up"),
                    res.A8OpenRatio - 1.0, a8, a8Need));
            Gas.NozzleState nz8 = Gas.NozzleFlow(mExit, p5raw, t7, p0, tech.NozzleEta, d.Nozzle,
                                          a8, consts.NozzleAreaRatio);
            double ve = nz8.Ve;
            // Core thrust subtracts only core-air inlet momentum. The fuel mass in the jet gets no
            // matching inlet term.
            double thrustCore = nz8.Thrust - mCore * vAmb;

            res.ChokedNozzle = nz8.Choked;
            res.NozzleSeparated = nz8.Separated;
            res.NozzleBackPressure = nz8.BackPressure;
            res.NozzleAreaRatio = consts.NozzleAreaRatio;
            res.NozzleExitArea = nz8.Ae;
            res.NozzleMachE = nz8.MachE;
            res.NozzleAeMismatch = nz8.AeMismatch;

            double a8Flow = Gas.ChokedFlow(a8, p5raw, t7, 0.0);
            // When exit flow exceeds the throat's choked capacity by more than 2%, the whole point
            // is re-solved with the flow scale multiplied by 1 + 0.8·(ratio − 1), floored at 0.5.
            // For example, 90 against 100 kg/s scales by 0.92. capPasses stops the recursion after
            // two re-solves, and the re-solved result replaces this one.
            if (capPasses < 2 && a8Flow > 1e-6 && mExit > a8Flow * 1.02)
            {
                double ratio = a8Flow / mExit;
                double flowScale = 1.0 + (ratio - 1.0) * 0.8;
                if (flowScale < 0.5) flowScale = 0.5;
                var capped = Solve(d, alt, mach, throttle, abFrac, consts, maxIter,
                                   t4Override, abFuelRatio,
                                   flowCapScale * flowScale, capPasses + 1, install, a8Frac);
                capped.NozzleCapped = true;
                capped.Warnings.Insert(0, string.Format(
                    Loc.T("排气喷管限流：要过 {0:F1} kg/s，喉道 {1:F4} m² 在 p5={2:F0} kPa、T7={3:F0} K 下只能过 {4:F1} kg/s，进气量压到 {5:P0} 重解",
                          "Exhaust nozzle limits the flow: asked for {0:F1} kg/s, a {1:F4} m2 throat passes {4:F1} kg/s at p5={2:F0} kPa and T7={3:F0} K; inlet flow was cut to {5:P0} and resolved"),
                    mExit, a8, p5raw / 1000.0, t7, a8Flow, flowCapScale * flowScale));
                return capped;
            }
            if (nz8.BackPressure)
            {
                res.Warnings.Add(string.Format(
                    Loc.T("固定收敛喷管憋住了：要过 {0:F1} kg/s，喉道 {1:F4} m² 只能过 {2:F1} kg/s。加力时推力会被低估，应选可变面积或收扩喷管。",
                          "A fixed converging nozzle blocks the flow: it must pass {0:F1} kg/s but a {1:F4} m2 throat takes {2:F1} kg/s. Thrust is understated with the afterburner lit; use a variable or converging-diverging nozzle."),
                    mExit, a8, Gas.ChokedFlow(a8, p5raw, t7, 0.0)));
            }

            double thrustBypass = 0.0;
            double vBypass = 0.0;
            // Bypass flow is the bypass fraction of total air, expanded from fan-exit pressure and
            // temperature. Its thrust subtracts the bypass inlet momentum.
            if (outBpr > 0)
            {
                double mBypass = massAir * (outBpr / (1.0 + outBpr));
                bool chBp;
                double veBp, ttcBp, peBp, thBp;
                Gas.Nozzle(mBypass, p2dt, t2, p0, tech.NozzleEta,
                           out veBp, out ttcBp, out peBp, out thBp, out chBp);
                vBypass = veBp;
                thrustBypass = thBp - mBypass * vAmb;
            }

            res.VJetCore = ve;
            res.VJetBypass = vBypass;
            res.ThrustCore = thrustCore;
            res.ThrustBypass = thrustBypass;
            res.Thrust = thrustCore + thrustBypass;

            // Nacelle drag is ½ρV²·A·NacCd, with ρ = p0/(287.05·t0) and A from the fan diameter,
            // or the inlet diameter when there is no fan.
            double nacSq = d.Fan.Diameter > 0 ? d.Fan.Diameter : d.InletDiameter;
            double nacA = Math.PI * Math.Pow(nacSq / 2.0, 2);
            res.RamDrag = 0.5 * (p0 / (287.05 * t0)) * vAmb * vAmb * nacA * NacCd;

            res.NetThrust = res.Thrust - res.RamDrag;
            // SFC in kg of fuel per N of net thrust per hour. It is zero whenever net thrust is
            // not positive.
            res.Sfc = res.NetThrust > 0 ? res.FuelFlow * 3600.0 / Math.Max(Math.Abs(res.NetThrust), 1e-9) : 0;

            double nCorr = ncCore;
            res.NCorrected = nCorr;
            double thetaRel = Math.Sqrt(Math.Max(TT2Of(p) / T0Sl, 0.001));
            res.Rpm = new Dictionary<int, double>();
            // Every shaft gets design rpm × corrected speed × √θ, with θ taken at fan exit
            // temperature. The fan shaft is then overwritten by the rpm that delivers the final
            // FPR.
            foreach (var kv in consts.RpmDesign)
                res.Rpm[kv.Key] = kv.Value * (nCorr * thetaRel);
            if (bpr > 0 && d.Fan.Diameter > 0)
            {
                double g2 = Gas.Gamma(tt1);
                double dtFanPr = (Math.Pow(fprReal, (g2 - 1.0) / (g2 * etaF)) - 1.0)
                               * Gas.Cp(tt1) * tt1 / (tech.FanPsi * Math.Max(d.Fan.Stages, 1));
                double denom = Math.PI * d.Fan.Diameter;
                double utFan = Math.Sqrt(Math.Max(dtFanPr, 0)) * 60.0 / denom;
                res.Rpm[d.Fan.Shaft] = utFan;
            }

            // Runs after rpm is set and before the shortfall scaling below, so turbine capacities
            // use the unscaled speeds.
            CheckSpoolBalance(d, res, tech, consts, mCore * (1.0 + fHpc), t4e);

            if (res.Rpm == null) res.Rpm = new Dictionary<int, double>();
            if (res.SpoolShortfall == null) res.SpoolShortfall = new Dictionary<int, double>();
            res.SpeedPct = new Dictionary<int, double>();
            res.TipSpeed = new Dictionary<int, double>();
            int slReportFan = d.HasFan ? d.Fan.Shaft : -1;
            // Walks a copy of the keys because the loop writes res.Rpm. Non-fan shafts that the
            // turbine cannot drive are slowed by their shortfall factor, then percentage and tip
            // speed are taken from the final rpm.
            foreach (int slRep in new List<int>(res.Rpm.Keys))
            {
                double slDes;
                consts.RpmDesign.TryGetValue(slRep, out slDes);
                double slRpm = res.Rpm[slRep];
                if (slRep != slReportFan && res.SpoolShortfall.ContainsKey(slRep))
                    slRpm *= res.SpoolShortfall[slRep];
                res.Rpm[slRep] = slRpm;
                res.SpeedPct[slRep] = slDes > 0 ? 100.0 * slRpm / slDes : 0.0;
                res.TipSpeed[slRep] = ShaftTipSpeed(d, slRep, slRpm);
            }

            Dictionary<string, double> spool = Cycle.SpoolReadout(d, res.Rpm, res.SpeedPct);
            res.Spool = spool;
            // N1, N2 and N3 percentages come from the named readout, and a missing name reads 0.
            res.N1Pct = ReadNamed(spool, "N1%");
            res.N2Pct = ReadNamed(spool, "N2%");
            res.N3Pct = ReadNamed(spool, "N3%");
            foreach (var physKv in res.SpeedPct)
            {
                if (physKv.Value > 105.0 && GasState.IsFinite(physKv.Value))
                    res.Warnings.Add(string.Format(
                        Loc.T("轴 {0} 物理转速 {1:F1}%（设计点 100%）：模型限的是换算转速 N/√θ，真机会限油；长时间这样飞等于超转",
                              "Shaft {0} physical speed {1:F1}% (100% at the design point): what this model limits is corrected speed N/sqrt(theta); a real engine cuts fuel instead. Flying like this for long is overspeeding."),
                        physKv.Key, physKv.Value));
            }

            // Needing more than 1 K above the material limit is an error. Outputs stay filled so
            // the caller can see the point.
            if (t4e > tech.T4Limit + 1.0)
            {
                res.Errors.Add(string.Format(
                    Loc.T("需要 T4={0:F0}K，超过材料上限 {1:F0}K",
                          "T4={0:F0} K is needed, past the material limit {1:F0} K"),
                    t4e, tech.T4Limit));
                res.Ok = false;
            }

            // Turbine-exit pressure more than 1% below ambient is a reversed-nozzle error. Between
            // 99% and 100% of ambient, P5 is raised to ambient and the core nozzle, thrust and SFC
            // are recomputed, so slightly sub-ambient exits still report a result.
            if (p5raw < p0 * 0.99)
            {
                res.Warnings.Add(string.Format(
                    Loc.T("涡轮出口总压 {0:F1} kPa 低于环境 {1:F1} kPa：喷管倒流，该油门点维持不住",
                          "Turbine exit total pressure {0:F1} kPa is below ambient {1:F1} kPa: the nozzle reverses and this throttle setting cannot hold"),
                    p5raw / 1000.0, p0 / 1000.0));
                res.Errors.Add(string.Format(
                    Loc.T("喷管倒流：涡轮出口总压 {0:F1} kPa 低于环境 {1:F1} kPa",
                          "Nozzle reversed: turbine exit total pressure {0:F1} kPa is below ambient {1:F1} kPa"),
                    p5raw / 1000.0, p0 / 1000.0));
                res.Ok = false;
            }
            else if (p5raw < p0)
            {
                res.P5 = p0;
                Gas.NozzleState nzSub = Gas.NozzleFlow(mExit, p0, t7, p0, tech.NozzleEta,
                                               d.Nozzle, a8, consts.NozzleAreaRatio);
                res.VJetCore = nzSub.Ve;
                res.ThrustCore = nzSub.Thrust - mCore * vAmb;
                res.ChokedNozzle = nzSub.Choked;
                res.NozzleSeparated = nzSub.Separated;
                res.NozzleMachE = nzSub.MachE;
                res.Thrust = res.ThrustCore + thrustBypass;
                res.NetThrust = res.Thrust - res.RamDrag;
                res.Sfc = res.NetThrust > 0 ? res.FuelFlow * 3600.0 / Math.Max(Math.Abs(res.NetThrust), 1e-9) : 0;
            }

            if (res.NetThrust < 0)
                res.Warnings.Add(Loc.T(
                    "净推力为负：进气道冲压阻力超过可用推力",
                    "Net thrust is negative: intake ram drag exceeds available thrust"));

            // Self-sustaining needs Ok, a converged pressure ratio, positive net thrust, T4 within
            // the material limit and no windmill.
            res.SelfSustaining = res.Ok && p.Converged && res.NetThrust > 0 &&
                                 t4e <= tech.T4Limit && !res.Windmill;
            return res;
        }

        /// <summary>
        /// A null dictionary or missing key reads as 0.
        /// </summary>
        private static double ReadNamed(Dictionary<string, double> named, string key)
        {
            return named != null && named.TryGetValue(key, out double v) ? v : 0.0;
        }

        /// <summary>
        /// Sums turbine power demand and capacity per shaft, so two turbines on one shaft add
        /// together. Turbines without stages, or with neither demand nor capacity, are skipped.
        /// </summary>
        private static void AddShaftLoad(Dictionary<int, double> dem, Dictionary<int, double> cap,
                                         TurbineSpec spec, double wDemand, double wCapacity)
        {
            if (spec.Stages <= 0) return;
            if (wDemand <= 0 && wCapacity <= 0) return;
            int sh = spec.Shaft;
            if (!dem.ContainsKey(sh)) { dem[sh] = 0; cap[sh] = 0; }
            dem[sh] += wDemand;
            cap[sh] += wCapacity;
        }

        /// <summary>
        /// Largest tip speed among the fan and any staged compressor or turbine on the shaft, and 0
        /// when none is mounted there.
        /// </summary>
        private static double ShaftTipSpeed(EngineDesignData d, int shaft, double rpm)
        {
            double u = 0;
            if (d.HasFan && d.Fan.Shaft == shaft) u = Math.Max(u, Cycle.TipSpeed(d.Fan.Diameter, rpm));
            if (d.Lpc.Stages > 0 && d.Lpc.Shaft == shaft) u = Math.Max(u, Cycle.TipSpeed(d.Lpc.MaxTip(), rpm));
            if (d.Hpc.Stages > 0 && d.Hpc.Shaft == shaft) u = Math.Max(u, Cycle.TipSpeed(d.Hpc.MaxTip(), rpm));
            if (d.Hpt.Stages > 0 && d.Hpt.Shaft == shaft) u = Math.Max(u, Cycle.TipSpeed(d.Hpt.MaxTip(), rpm));
            if (d.Ipt.Stages > 0 && d.Ipt.Shaft == shaft) u = Math.Max(u, Cycle.TipSpeed(d.Ipt.MaxTip(), rpm));
            if (d.Lpt.Stages > 0 && d.Lpt.Shaft == shaft) u = Math.Max(u, Cycle.TipSpeed(d.Lpt.MaxTip(), rpm));
            return u;
        }

        /// <summary>
        /// Splits compressor-plus-fan power among HPT, IPT and LPT by design shares. It then walks
        /// them in flow order, each inlet temperature lowered by the drop upstream, to get each
        /// turbine's power capacity. Shafts whose capacity falls short get a speed factor
        /// √(capacity/demand), and the worst turbine names the limiting shaft.
        /// </summary>
        private static void CheckSpoolBalance(EngineDesignData d, OffDesignResult res,
                                              TechLevel tech, DesignConstants consts,
                                              double mTurb, double t4)
        {
            if (mTurb <= 0 || t4 <= 0) return;
            double wComp = res.WComp + Math.Max(res.WFan, 0);
            if (wComp <= 0) return;

            double wHpt = wComp * consts.ShareHpt;
            double wIpt = wComp * consts.ShareIpt;
            double wLpt = wComp * consts.ShareLpt;

            double tIn = t4;
            double capH = CapDemand("HPT", d.Hpt, wHpt, tech.HptEtaPol,
                          tech.TurbinePsi * d.Hpt.PsiScale, consts, res, mTurb, tech, ref tIn);
            double capI = CapDemand("IPT", d.Ipt, wIpt, tech.HptEtaPol,
                          tech.TurbinePsi * d.Ipt.PsiScale, consts, res, mTurb, tech, ref tIn);
            double capL = CapDemand("LPT", d.Lpt, wLpt, tech.LptEtaPol,
                          tech.TurbinePsi * d.Lpt.PsiScale, consts, res, mTurb, tech, ref tIn);

            res.WHpt = wHpt;
            res.WIpt = wIpt;
            res.WLpt = wLpt;
            res.CapHpt = capH;
            res.CapIpt = capI;
            res.CapLpt = capL;

            var demand = new Dictionary<int, double>();
            var capacity = new Dictionary<int, double>();
            AddShaftLoad(demand, capacity, d.Hpt, wHpt, capH);
            AddShaftLoad(demand, capacity, d.Ipt, wIpt, capI);
            AddShaftLoad(demand, capacity, d.Lpt, wLpt, capL);

            res.SpoolShortfall = new Dictionary<int, double>();
            bool bound = false;
            foreach (var kv in demand)
            {
                double wDem = kv.Value;
                double wCap = capacity[kv.Key];
                // Shafts with 1 W or less of demand or capacity are ignored. Factors of 0.995 or
                // more count as balanced, and recorded factors are floored at 0.4. For example, 8
                // MW capacity against 10 MW demand gives about 0.894.
                if (wDem <= 1.0 || wCap <= 1.0) continue;
                double shortfall = Math.Sqrt(wCap / wDem);
                if (shortfall >= 0.995) continue;
                res.SpoolShortfall[kv.Key] = Math.Max(shortfall, 0.4);
                bound = true;
            }
            if (bound)
                foreach (var kv in res.SpoolShortfall)
                    res.Warnings.Add(string.Format(
                        Loc.T("轴 {0} 掉转：涡轮供不上压气机需求，转速降到设计值的 {1:P0}（真实发动机就是这样自己找回平衡的）",
                              "Shaft {0} sags: the turbine cannot feed the compressor, so speed drops to {1:P0} of design (that is how a real engine finds its own balance)"),
                        kv.Key, kv.Value));

            // Demand over capacity per turbine. Above 1.01 the worst one sets LimitSpool, with
            // ties going to HPT, then IPT, then LPT. LimitSpool stays 0 when every turbine keeps
            // up.
            double rH = capH > 1.0 ? wHpt / capH : 0.0;
            double rI = capI > 1.0 ? wIpt / capI : 0.0;
            double rL = capL > 1.0 ? wLpt / capL : 0.0;
            double rMax = Math.Max(rH, Math.Max(rI, rL));
            res.LimitSpool = 0;
            if (rMax > 1.01)
            {
                string who; int shaft;
                if (rH >= rMax) { who = "HPT"; shaft = d.Hpt.Shaft; }
                else if (rI >= rMax) { who = "IPT"; shaft = d.Ipt.Shaft; }
                else { who = "LPT"; shaft = d.Lpt.Shaft; }
                res.LimitSpool = shaft;
                res.Warnings.Add(string.Format(
                    Loc.T("{0} 带不动轴 {1}：需要 {2:F2} MW，当前转速下只能挤出 {3:F2} MW（差 {4:F0}%）；",
                          "The {0} cannot drive shaft {1}: it needs {2:F2} MW, at this speed it can only make {3:F2} MW ({4:F0}% short);")
                    + Loc.T("真实发动机会掉转直到压气机需求降到能供的水平",
                            "A real engine sags in speed until the compressor demand falls to what the turbine can supply"),
                    who, shaft,
                    (rH >= rMax ? wHpt : rI >= rMax ? wIpt : wLpt) / 1e6,
                    (rH >= rMax ? capH : rI >= rMax ? capI : capL) / 1e6,
                    (rMax - 1.0) * 100.0));
            }
        }

        /// <summary>
        /// Power capacity of one turbine at its current rpm, or design rpm when none is recorded.
        /// Efficiency is rescaled by Cycle.ScaleEta and falls back to the given value when that
        /// result is 0.05 or less. Capacity is the temperature drop TurbineCapacityDt allows × cp ×
        /// flow.
        /// </summary>
        private static double CapDemand(string name, TurbineSpec spec, double wDemand,
                                        double etaPol, double psi,
                                        DesignConstants consts, OffDesignResult res,
                                        double mTurb, TechLevel tech,
                                        ref double tIn)
        {
            if (spec.Stages <= 0) return 0.0;
            consts.RpmDesign.TryGetValue(spec.Shaft, out double nDesign);
            double nAct = nDesign;
            if (res.Rpm != null && res.Rpm.TryGetValue(spec.Shaft, out double nR)) nAct = nR;
            double u = Cycle.TipSpeed(spec.MaxTip(), nAct);
            double eta = etaPol;
            if (spec.MaxTip() > 0 && u > 0)
            {
                eta = Cycle.ScaleEta(spec.MaxTip(), spec.HubTipRatio, u,
                                     Math.Max(tIn, 120.0), Math.Max(res.P5, 1000.0),
                                     etaPol, tech, 1.4, out _);
            }
            if (eta <= 0.05) eta = etaPol;

            double cap = Cycle.TurbineCapacityDt(spec, tech, nAct, Math.Max(tIn, 120.0),
                                                  eta, tech.TurbinePsi, out _);
            double cpIn = Gas.Cp(Math.Max(tIn, 120.0));
            double wcap = cap * cpIn * mTurb;

            // The drop actually taken is the demand's drop, capped at capacity, and the exit
            // temperature is floored at 40% of the inlet. Through ref, that exit temperature
            // becomes the next turbine's inlet.
            double drop = Math.Min(wDemand / Math.Max(mTurb * cpIn, 1e-9), cap);
            tIn = Math.Max(tIn - drop, 0.4 * tIn);
            return wcap;
        }

        /// <summary>
        /// State of one SolveAtT4 pass. Prat3 is the overall pressure ratio, WT the turbine work
        /// per kg of core, PiT the turbine pressure ratio and Far the capped main fuel/air ratio.
        /// </summary>
        private class Sol
        {
            public double Prat3;
            public double T3;
            public double T4;
            public double Far;
            public double WT;
            public double PiT;
            public bool TurbineLimited;
            public bool Converged;
            public int Iters;
        }
    }
}
