/*
 * Launches the saved GaldeRoTest craft straight into flight and activates its single engine. After
 * 300 frames at full throttle and then 300 at 0.3, thrust must be positive both times and lower at
 * 0.3.
 */
using System.Linq;
using GaldeRo.KSP;
using UnityEngine;
using Xunit;

namespace GaldeRo.Tests
{
    public class StartTests
    {
        [Fact]
        public void LaunchedEngineThrustFollowsThrottle()
        {
            KSPUtil.ApplicationRootPath = Ui.Root();
            FlightDriver.StartWithNewLaunch(Ui.Root() + "Ships/VAB/GaldeRoTest.craft", "", "LaunchPad", null);
            var engine = FlightGlobals.ActiveVessel.parts.Select(p => p.FindModuleImplementing<ModuleGaldeRoEngine>()).Single(e => e != null);
            engine.Activate();
            float Run(float throttle)
            {
                // Throttle goes through FlightInputHandler here, not through the vessel's
                // ctrlState as ModuleTests.Run does.
                FlightInputHandler.state.mainThrottle = throttle;
                for (int i = 0; i < 300; i++) EngineLoop.Frame();
                return engine.finalThrust;
            }
            float full = Run(1f), low = Run(0.3f);
            Assert.True(full > 0f && low > 0f && low < full, $"full {full} kN, 0.3 throttle {low} kN");
        }
    }
}
