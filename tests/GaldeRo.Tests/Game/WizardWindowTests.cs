using GaldeRo.KSP;
using GaldeRo.UI;
using UnityEngine;
using Xunit;

namespace GaldeRo.Tests
{
    [Collection("Game")]
    public class WizardWindowTests
    {
        [Fact]
        public void FighterDraftAppliesAndUndoes()
        {
            var engine = Ui.Editor<ModuleGaldeRoEngine>();
            double fan = engine.Design.Fan.Diameter;
            engine.Events["OpenDesigner"].Invoke();
            Ui.Click("Design wizard");
            ScreenTrace.QueueSlide("Design Mach", 2f);
            Ui.Click("Generate draft", "Put it on this engine");
            Assert.Equal(2.0, engine.Design.DesignMach, 6);
            Assert.True(engine.Design.Afterburner.Enabled);
            GaldeRoWizardWindow.Open(engine);
            Ui.Click("Undo (1");
            Assert.Equal(fan, engine.Design.Fan.Diameter);
            Assert.False(engine.Design.Afterburner.Enabled);
        }
    }
}
