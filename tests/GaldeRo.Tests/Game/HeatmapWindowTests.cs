/*
 * Opens the heat map from the performance grid and runs thirteen frames so the map can finish
 * across frames, then reads its legend and hover text from the screen trace. The last test cuts T4
 * to 700 and rebuilds the map to check the colour scale.
 */
using GaldeRo.KSP;
using UnityEngine;
using Xunit;

namespace GaldeRo.Tests
{
    [Collection("Game")]
    public class HeatmapWindowTests
    {
        [Fact]
        public void MapFinishesOverFrames()
        {
            Ui.Editor<ModuleGaldeRoEngine>().Events["OpenDesigner"].Invoke();
            Ui.Click("Performance grid", "Heat map (window)");
            for (int i = 0; i < 13; i++) EngineLoop.Frame();
            Assert.Contains(ScreenTrace.Lines, l => l.StartsWith("Max ") && l.Contains("valid cells"));
        }

        [Fact]
        public void HoverOnMapReadsThatCell()
        {
            Ui.Editor<ModuleGaldeRoEngine>().Events["OpenDesigner"].Invoke();
            Ui.Click("Performance grid", "Heat map (window)");
            for (int i = 0; i < 13; i++) EngineLoop.Frame();
            ScreenTrace.QueueHover(300f, 200f);
            EngineLoop.Frame();
            // A hover at (300, 200) must end the thrust tip with that cell's altitude and Mach.
            Assert.Contains(ScreenTrace.Lines, l => l.StartsWith("Thrust ") && l.EndsWith("\n13.6 km / Ma 1.16"));
        }

        [Fact]
        public void MapWithNoThrustDropsOldScale()
        {
            Ui.Editor<ModuleGaldeRoEngine>().Events["OpenDesigner"].Invoke();
            Ui.Click("Performance grid", "Heat map (window)");
            for (int i = 0; i < 13; i++) EngineLoop.Frame();
            Ui.Click("Burner");
            ScreenTrace.QueueSlide("Exit temperature T4", 700f);
            EngineLoop.Frame();
            Ui.Click("Performance grid", "Heat map (window)");
            for (int i = 0; i < 13; i++) EngineLoop.Frame();
            // With no thrust anywhere, the red end must read 0.0 kN, so the scale from the first
            // map is not carried over.
            Assert.Contains("0 kN (blue) -> 0.0 kN (red)", ScreenTrace.Lines);
        }
    }
}
