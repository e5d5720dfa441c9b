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
            ScreenTrace.QueueType("Design Mach", "2");
            Ui.Click("Generate draft", "Put it on this engine");
            Assert.Equal(2.0, engine.Design.DesignMach, 6);
            Assert.True(engine.Design.Afterburner.Enabled);
            GaldeRoWizardWindow.Open(engine);
            Ui.Click("Undo (1");
            Assert.Equal(fan, engine.Design.Fan.Diameter);
            Assert.False(engine.Design.Afterburner.Enabled);
        }

        [Fact]
        public void TransportAtCruiseMachGenerates()
        {
            Ui.Editor<ModuleGaldeRoEngine>().Events["OpenDesigner"].Invoke();
            Ui.Click("Design wizard", "Close");
            Ui.Click("Transport", "2010s");
            ScreenTrace.QueueType("Design Mach", "0.8");
            ScreenTrace.QueueType("Design thrust", "25");
            Ui.Click("Generate draft");
            Assert.Contains(ScreenTrace.Lines, l => l.StartsWith("Draft ready"));
            Ui.Click("Fighter"); // the window outlives the scene: give back the role it opens with
        }
    }
}
