/*
 * Checks the gas-dynamics helpers against known values: normal and oblique shock relations, the
 * weak-wave choice near maximum deflection, and choking in a convergent nozzle.
 */
using GaldeRo.Core;
using Xunit;

namespace GaldeRo.Tests
{
    public class GasTests
    {
        [Fact]
        public void ShockRelationsMatchTextbookAndRampsBeatOneNormalShock()
        {
            // A Mach 2 normal shock keeps 0.7209 of the total pressure and leaves Mach 0.5774
            // behind it; below Mach 1 no shock forms, so the ratio is 1.
            Assert.Equal(0.7209, Shock.NormalShockPtRatio(2.0), 4);
            Assert.Equal(0.5774, Shock.NormalShockMach(2.0), 4);
            Assert.Equal(1.0, Shock.NormalShockPtRatio(0.9));
            Assert.True(Shock.CompressionsTotal(2.0, 16, 2, out _, out double pt));
            Assert.True(pt > Shock.NormalShockPtRatio(2.0) + 0.1);
            Assert.InRange(Shock.MaxDeflectionDeg(2.0), 22.5, 23.5);
            Assert.False(Shock.ObliqueShock(2.0, 25, out _, out _, out _));
        }

        [Fact]
        public void ConvergentNozzleChokesPastCriticalPressureRatio()
        {
            Gas.Nozzle(10, 3 * Gas.P0, 900, Gas.P0, 1.0, out double ve, out _, out double pe, out double f, out bool choked);
            Assert.True(choked);
            // At 3 P0 the nozzle is choked, so the exit pressure is pt / NprCrit and pressure
            // thrust adds to 10·ve. At 1.5 P0 it is unchoked, so the exit matches ambient and
            // thrust is exactly 10·ve.
            Assert.Equal(3 * Gas.P0 / Gas.NprCrit, pe, 6);
            Assert.True(f > 10 * ve);
            Gas.Nozzle(10, 1.5 * Gas.P0, 900, Gas.P0, 1.0, out ve, out _, out pe, out f, out choked);
            Assert.False(choked);
            Assert.Equal(Gas.P0, pe);
            Assert.Equal(10 * ve, f, 6);
        }

        [Fact]
        public void ObliqueShockNearMaxDeflectionTakesTheWeakWave()
        {
            Assert.True(Shock.ObliqueShock(1.1, 1.5, out double beta, out _, out _));
            Assert.InRange(beta, 70.0, 76.3);
        }
    }
}
