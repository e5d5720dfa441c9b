/*
 * Advances one engine by one tick and packs thrust, fuel flow, shaft speeds, temperatures and a
 * mode into a FlightStepResult. The caller owns the spool value and its init flag and passes both
 * by ref, so they carry over from tick to tick. An unlit or flamed-out engine eases spool toward
 * the windmill speed and reports zero thrust and fuel. A lit engine moves spool toward the floored
 * command, steps the afterburner state, samples the cycle, and accepts the thrust only when the
 * design flags allow it.
 */
namespace GaldeRo.Core
{
    public static class FlightStep
    {
        /// <summary>
        /// Thrust at or below this many newtons counts as none: the lit path then zeroes thrust and
        /// reports NotSustaining.
        /// </summary>
        public const double MinThrustN = 1.0;

        public static FlightStepResult Compute(
            PerformanceGrid grid,
            double inputThrottle,
            double dt,
            double alt,
            double mach,
            bool ignited,
            bool flameout,
            bool designOk,
            bool designSelfSustaining,
            ref double spool,
            ref bool spoolInit,
            double tauUp,
            double tauDown,
            double frontArea,
            double fallbackSfc,
            PerformanceGrid gridWet = null,
            AbState ab = null,
            double abTarget = 0.0,
            bool abCanLight = true,
            SpoolDynamics.Law spoolLaw = null)
        {
            // Wraps the dry grid and the optional wet grid in one sampler and passes every other
            // argument through unchanged, so both overloads run the same code.
            return Compute(new GridSampler(grid, gridWet), inputThrottle, dt, alt, mach, ignited, flameout,
                designOk, designSelfSustaining,
                ref spool, ref spoolInit, tauUp, tauDown, frontArea, fallbackSfc, ab, abTarget, abCanLight,
                spoolLaw);
        }

        public static FlightStepResult Compute(
            ICycleSampler sampler,
            double inputThrottle,
            double dt,
            double alt,
            double mach,
            bool ignited,
            bool flameout,
            bool designOk,
            bool designSelfSustaining,
            ref double spool,
            ref bool spoolInit,
            double tauUp,
            double tauDown,
            double frontArea,
            double fallbackSfc,
            AbState ab = null,
            double abTarget = 0.0,
            bool abCanLight = true,
            SpoolDynamics.Law spoolLaw = null)
        {
            var r = new FlightStepResult();
            r.Command = StockBridge.FloorInput(inputThrottle);

            if (!ignited || flameout)
            {
                r.Windmill = Windmill.Compute(null, alt, mach, frontArea);
                double floor = r.Windmill.Valid ? r.Windmill.SpoolStart : 0.0;
                // On the first tick after the flag is cleared, spool is raised to the windmill
                // floor rather than eased toward it.
                if (!spoolInit)
                {
                    spool = System.Math.Max(spool, floor);
                    spoolInit = true;
                }
                // Coasting uses one slow constant in both directions: three times tauUp (with
                // tauUp floored at 0.5), but never under 2.5. For example, tauUp 1.0 gives 3.0 and
                // tauUp 0.5 gives 2.5.
                double tau = System.Math.Max(2.5, System.Math.Max(tauUp, 0.5) * 3.0);
                spool = Spool.Step(spool, floor, dt, tau, tau);
                if (spool < floor) spool = floor;
                // Within 0.01 of the floor the rotation counts as stopped, so the mode falls to
                // Flameout or NotIgnited.
                bool discernible = spool > floor + 0.01;

                r.Mode = discernible ? FlightMode.Coasting : (ignited ? FlightMode.Flameout : FlightMode.NotIgnited);
                r.Throttle = spool;
                r.Spool = spool;
                r.Bridge = StockBridge.Compute(0.0, 0.0, r.Command);
                r.ThrustN = 0.0; r.FuelTps = 0.0; r.Sfc = 0.0;
                if (sampler != null)
                {
                    // Samples with the afterburner off and an area fraction of -1. A valid sample
                    // only supplies speeds, mass flow and scaled temperatures; thrust and fuel
                    // stay zero.
                    var ws = sampler.Sample(spool, alt, mach, 0.0, -1.0);
                    if (ws.Valid)
                    {
                        r.Sample = ws;
                        r.N1 = ws.N1; r.N2 = ws.N2; r.N3 = ws.N3;
                        r.MassFlow = ws.MassFlow;
                        r.Egt = ws.Egt * 0.45; r.T7 = ws.Egt * 0.30;
                    }
                }
                return r;
            }

            // On the first lit tick, spool jumps straight to the command instead of ramping up
            // from its stored value.
            if (!spoolInit) { spool = r.Command; spoolInit = true; }
            spool = (spoolLaw != null && spoolLaw.Valid)
                ? spoolLaw.Step(spool, r.Command, dt)
                : Spool.Step(spool, r.Command, dt, tauUp, tauDown);
            r.Throttle = spool;
            r.Spool = spool;

            double ab01 = 0.0, areaFrac = 0.0;
            if (ab != null)
            {
                // The afterburner state is stepped before sampling, so the sample sees this tick's
                // fraction and area.
                AfterburnerTransient.Step(ab, dt, abTarget, abCanLight);
                ab01 = ab.Frac;
                areaFrac = ab.AreaFrac;
            }
            var s = sampler != null ? sampler.Sample(spool, alt, mach, ab01, areaFrac)
                                    : new PerformanceGrid.Sample();
            r.AbFrac = ab01;
            r.AbAreaFrac = areaFrac;
            r.Sample = s;
            r.MassFlow = s.MassFlow;
            r.N1 = s.N1; r.N2 = s.N2; r.N3 = s.N3;
            r.Egt = s.Egt; r.T7 = s.T7;

            double thrust = s.Valid ? s.Thrust : 0.0;
            // Running needs real thrust plus both design flags. Otherwise thrust is dropped to
            // zero, but speeds, temperatures and any positive sampled fuel flow are still
            // reported.
            if (thrust > MinThrustN && designOk && designSelfSustaining)
            {
                r.Mode = FlightMode.Running;
            }
            else
            {
                thrust = 0.0;
                r.Mode = FlightMode.NotSustaining;
            }

            // Sfc falls back to fallbackSfc and then to 0.06, so the thrust-based fuel estimate
            // always has a positive factor.
            r.Sfc = s.Sfc > 1e-9 ? s.Sfc : fallbackSfc;
            if (r.Sfc <= 1e-9) r.Sfc = 0.06;
            r.ThrustN = thrust;
            // Without a sampled fuel flow, fuel comes from thrust times Sfc: 10000 N at Sfc 0.06
            // gives 10000 × 0.06 / 3600 / 1000 ≈ 0.000167.
            r.FuelTps = s.FuelFlow > 0.0 ? s.FuelFlow / 1000.0 : thrust * r.Sfc / 3600.0 / 1000.0;
            r.Bridge = StockBridge.Compute(thrust / 1000.0, r.FuelTps, r.Command);
            return r;
        }
    }
}
