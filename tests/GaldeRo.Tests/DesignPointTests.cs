/*
 * Checks the design-point solver on three cases: the default design converges with finite,
 * positive thrust and specific fuel consumption; a richer afterburner setting past the temperature
 * cap changes neither the fuel-air ratio nor the fuel flow; and, at cruise Mach and altitude, the
 * bypass stream keeps most of the total pressure it gained from ram. Each test builds its own
 * EngineDesignData, so the tests share no state.
 */
using GaldeRo.Core;
using Xunit;

namespace GaldeRo.Tests
{
    public class DesignPointTests
    {
        [Fact]
        public void DefaultDesignSolvesWithPositiveThrustAndSfc()
        {
            var r = Cycle.SolveDesignPoint(new EngineDesignData());
            // The joined error list becomes the failure message, so a failed solve shows why it
            // failed.
            Assert.True(r.Ok, string.Join("; ", r.Errors));
            Assert.True(r.Thrust > 0 && !double.IsInfinity(r.Thrust));
            Assert.True(r.Sfc > 0 && !double.IsInfinity(r.Sfc));
        }

        [Fact]
        public void AfterburnerPastItsTemperatureCapBurnsNoMoreFuel()
        {
            var d = new EngineDesignData();
            d.Afterburner.Enabled = true;
            d.Afterburner.FuelRatio = 0.040;
            var lean = Cycle.SolveDesignPoint(d);
            d.Afterburner.FuelRatio = 0.045;
            var rich = Cycle.SolveDesignPoint(d);
            // The rich run must sit exactly at the cap, and because the lean run must match it to
            // 9 places, 0.040 is also expected to be past the cap, with the solver clipping both
            // to the same ratio.
            Assert.Equal(Cycle.AbMaxTemp(d.Tech), rich.T7, 6);
            Assert.Equal(lean.FarAb, rich.FarAb, 9);
            Assert.Equal(lean.FuelFlow, rich.FuelFlow, 9);
        }

        [Fact]
        public void BypassStreamKeepsTheRamRiseInFlight()
        {
            var sol = EngineNetwork.SolveDesign(new EngineDesignData { DesignMach = 0.85, DesignAlt = 11000 });
            // Station 62's total pressure must stay above 90% of station 2's when solved at Mach
            // 0.85 and altitude 11000.
            Assert.True(sol.StationTable[62].TotalPressure > 0.9 * sol.StationTable[2].TotalPressure);
        }
    }
}
