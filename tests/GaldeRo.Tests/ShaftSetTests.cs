/*
 * Checks that a reduction gearbox lowers the inertia ShaftSet reports for the fan's shaft,
 * comparing the GTF1100 preset against a clone set to direct drive.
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
    }
}
