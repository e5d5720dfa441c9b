using GaldeRo.KSP;
using UnityEngine;
using Xunit;

namespace GaldeRo.Tests
{
    [Collection("Game")]
    public class DesignerWindowTests
    {
        [Fact]
        public void SlideAppliesToPartAndCtrlZUndoesDraft()
        {
            var engine = Ui.Editor<ModuleGaldeRoEngine>();
            engine.Events["OpenDesigner"].Invoke();
            ScreenTrace.QueueSlide("Fan diameter", 1.5f);
            Ui.Click("Fan", "Apply only");
            Assert.Equal(1.5, engine.Design.Fan.Diameter, 6);
            ScreenTrace.QueueKey(KeyCode.Z, true);
            EngineLoop.Frame();
            Assert.Equal("1.20 m", Ui.After("Fan diameter"));
        }

        [Fact]
        public void ChosenEraTakesEffectInPreview()
        {
            Ui.Editor<ModuleGaldeRoEngine>().Events["OpenDesigner"].Invoke();
            Ui.Click("Readout");
            string before = ScreenTrace.Lines.Find(l => l.StartsWith("Thrust"));
            Ui.Click("General", "1940s");
            Ui.Click("Readout");
            Assert.NotEqual(before, ScreenTrace.Lines.Find(l => l.StartsWith("Thrust")));
        }
    }
}
