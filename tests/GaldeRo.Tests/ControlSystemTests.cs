using GaldeRo.Core;
using Xunit;

namespace GaldeRo.Tests
{
    public class ControlSystemTests
    {
        [Fact]
        public void HotEngineStillTakesAThrottleCut()
        {
            // T4 at its limit, past the temperature band: a rising demand is held, a cut slews down at the full rate.
            var rt = new ControlRuntime { Primed = true, Command = 0.5 };
            Assert.True(ControlSystem.Step(rt, ControlKind.Hydro, 1, 0.9, 90, 1500, 1500, 0, 0.1) < 0.5);
            rt.Command = 1.0;
            double c = ControlSystem.Step(rt, ControlKind.Hydro, 0, 0.9, 90, 1500, 1500, 0, 0.1);
            Assert.True(c <= 1.0 - ControlSystem.HydroDecelPerSec * 0.1 - 0.05, $"command {c}");
        }
    }
}
