/*
 * Checks that FuelSchedule.Build keeps an unsolved lowest point as a NaN fuel entry, and that
 * SpoolFor maps fuel below the first solved point to zero spool.
 */
using GaldeRo.Core;
using Xunit;

namespace GaldeRo.Tests
{
    public class FuelScheduleTests
    {
        // Fuel rises with spool; the lowest point (spool 0.15) fails to solve.
        sealed class LowPointFails : ICycleSampler
        {
            public PerformanceGrid.Sample Sample(double throttle, double alt, double mach, double abFrac, double a8Frac = -1.0)
            {
                // At throttle 0.15, Valid is false because 0.15 ≤ 0.2, so Fuel[0] must be NaN;
                // fuel equals throttle, so 0.05 lies below every solved point.
                return new PerformanceGrid.Sample { Valid = throttle > 0.2, FuelFlow = throttle, Thrust = 1000 * throttle };
            }
            public string Describe() { return ""; }
        }

        [Fact]
        public void FuelBelowFirstSolvedPointGivesZeroSpool()
        {
            var s = FuelSchedule.Build(new LowPointFails(), 0, 0, 0);
            Assert.True(s.Valid && double.IsNaN(s.Fuel[0]));
            Assert.Equal(0.0, s.SpoolFor(0.05));
        }
    }
}
