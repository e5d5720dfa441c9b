using GaldeRo.KSP;
using UnityEngine;
using Xunit;

namespace GaldeRo.Tests
{
    [Collection("Game")]
    public class ProfileWindowTests
    {
        [Fact]
        public void AddedSectionReachesPart()
        {
            var intake = Ui.Editor<ModuleGaldeRoIntake>();
            intake.Events["OpenDesigner"].Invoke();
            EngineLoop.Frame();
            int n = intake.Spec.Shape.Sections.Count;
            Ui.Click("Open profile window", "+ Section");
            EngineLoop.Frame();
            EngineLoop.Frame();
            Assert.Equal(n + 1, intake.Spec.Shape.Sections.Count);
        }
    }
}
