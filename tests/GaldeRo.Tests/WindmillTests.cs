/*
 * Checks an unlit engine: coasting down to windmill spool, windmill drag, and the relight window.
 * Spool and the init flag are passed by reference, so each FlightStep call continues from the
 * state the previous call left.
 */
using GaldeRo.Core;
using Xunit;

namespace GaldeRo.Tests
{
    public class WindmillTests
    {
        [Fact]
        public void UnlitEngineCoastsDownToWindmillSpoolAndNoFurther()
        {
            // The windmill spool at 11000, Mach 0.8 is the floor the coasting engine must settle
            // on.
            double spool = 1.0, floor = Windmill.Compute(null, 11000, 0.8, 0.785).SpoolStart;
            bool init = true;
            // After one 0.1 step from spool 1.0, the engine must be coasting and still well above
            // the floor.
            var r = FlightStep.Compute((ICycleSampler)null, 0, 0.1, 11000, 0.8, false, false, true, true,
                ref spool, ref init, 1.2, 0.66, 0.785, 0.06);
            Assert.Equal(FlightMode.Coasting, r.Mode);
            Assert.InRange(spool, floor + 0.01, 0.999);
            // 600 steps of 0.1 make 60 time units, enough for spool to settle on the floor to 3
            // decimals and for the mode to become NotIgnited while drag is still positive.
            for (int i = 0; i < 600; i++)
                r = FlightStep.Compute((ICycleSampler)null, 0, 0.1, 11000, 0.8, false, false, true, true,
                    ref spool, ref init, 1.2, 0.66, 0.785, 0.06);
            Assert.True(floor > 0);
            Assert.Equal(floor, spool, 3);
            Assert.Equal(FlightMode.NotIgnited, r.Mode);
            Assert.True(r.Windmill.DragN > 0);
        }

        [Fact]
        public void DragIsZeroAtRestAndGrowsWithMach()
        {
            Assert.Equal(0.0, Windmill.Compute(null, 0, 0, 0.785).DragN);
            double d4 = Windmill.Compute(null, 0, 0.4, 0.785).DragN, d8 = Windmill.Compute(null, 0, 0.8, 0.785).DragN;
            Assert.True(d4 > 0 && d8 > d4);
            // The same Mach at 11000 gives less drag than at sea level.
            Assert.True(Windmill.Compute(null, 11000, 0.8, 0.785).DragN < d8);
        }

        [Theory]
        [InlineData(0, 0.8, -1, true)]     // windmill spool alone lands inside the window
        [InlineData(0, 0.0, -1, false)]    // no inflow, no spin: below the floor
        [InlineData(3000, 0.9, 0.8, false)] // above the ceiling
        [InlineData(22000, 0.9, 0.4, false)] // air too thin
        public void RelightOnlyInsideWindow(double alt, double mach, double spool, bool lights)
        {
            // Only CanLight is checked; a spool of -1 leaves the spool to the window itself.
            Assert.Equal(lights, Relight.Window(null, alt, mach, spool).CanLight);
        }
    }
}
