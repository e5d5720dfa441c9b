/*
 * Checks shaft models built from preset designs. A fan geared through a reduction gearbox gives
 * its shaft less inertia than the same fan at gear ratio 1. In the J57's off-design solve at its
 * own design altitude and Mach, the low-pressure compressor's load on its shaft must exceed a
 * fifth of that shaft's turbine power.
 */
using GaldeRo.Core;
using Xunit;

namespace GaldeRo.Tests
{
    public class ShaftSetTests
    {
        [Fact]
        public void ReductionGearboxLightensTheFanShaft()
        {
            var geared = Presets.Build("GTF1100");
            var direct = geared.Clone();
            direct.Fan.GearRatio = 1.0;
            int fan = geared.Fan.Shaft;
            Assert.True(Inertia(geared, fan) < Inertia(direct, fan));
        }

        static double Inertia(EngineDesignData d, int id) => ShaftSet.Build(d).Defs.Find(x => x.Id == id).Inertia;

        [Fact]
        public void OffDesignChargesTheLowPressureCompressorToItsOwnShaft()
        {
            var j57 = Presets.Build("J57");
            var r = OffDesign.Solve(j57, j57.DesignAlt, j57.DesignMach, 1.0, 0.0, null);
            var lp = TorqueBalance.Build(j57, r, null).Find(t => t.Id == j57.Lpc.Shaft);
            Assert.True(lp.LoadPower > 0.2 * lp.TurbinePower, lp.Describe());
        }
    }
}
