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

        [Fact]
        public void ApplyAfterFailingDesignPutsAppliedThrustOnPart()
        {
            var engine = Ui.Editor<ModuleGaldeRoEngine>();
            engine.Events["OpenDesigner"].Invoke();
            Ui.Click("Burner");
            ScreenTrace.QueueSlide("Exit temperature T4", 700f);
            Ui.Click("Apply and rebuild");
            Ui.Click("General", "J85", "Apply and rebuild");
            Assert.Equal((float)(engine.DpThrust() / 1000.0), engine.readThrust, 3);
        }

        [Fact]
        public void StageCountMovesPreview()
        {
            Ui.Editor<ModuleGaldeRoEngine>().Events["OpenDesigner"].Invoke();
            Ui.Click("Readout");
            string before = ScreenTrace.Lines.Find(l => l.StartsWith("Overall pressure ratio"));
            Ui.Click("Compressor");
            ScreenTrace.QueueSlide("Stages", 6f);
            EngineLoop.Frame();
            Ui.Click("Readout");
            Assert.NotEqual(before, ScreenTrace.Lines.Find(l => l.StartsWith("Overall pressure ratio")));
        }
    }
}
