using GaldeRo.KSP;
using UnityEngine;
using Xunit;

namespace GaldeRo.Tests
{
    [Collection("Game")]
    public class SectionWindowTests
    {
        [Fact]
        public void PresetReachesPart()
        {
            var intake = Ui.Editor<ModuleGaldeRoIntake>();
            intake.Events["OpenDesigner"].Invoke();
            Ui.Click("Edit outline of section", "Diamond");
            EngineLoop.Frame();
            EngineLoop.Frame();
            Assert.True(intake.Spec.Shape.Sections[0].HasPolygon);
        }

        [Fact]
        public void ToParametricFinishesTheWindow()
        {
            Ui.Editor<ModuleGaldeRoIntake>().Events["OpenDesigner"].Invoke();
            Ui.Click("Edit outline of section", "Diamond");
            Ui.Click("To parametric");
            Assert.Contains(ScreenTrace.Lines, l => l.StartsWith("  Area "));
        }
    }
}
