/*
 * Drives the design wizard through three cases. A Mach 2 fighter draft is put on an engine and
 * then undone, and a transport draft is generated at Mach 0.8. Undo must revert the engine the
 * draft went on, not the one the wizard is later opened for.
 */
using GaldeRo.Core;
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
            // The Mach 2 fighter draft put on the engine must enable the afterburner.
            Ui.Click("Generate draft", "Put it on this engine");
            Assert.Equal(2.0, engine.Design.DesignMach, 6);
            Assert.True(engine.Design.Afterburner.Enabled);
            // After reopening the wizard on the same engine, undoing the one applied draft must
            // give back the earlier fan and turn the afterburner off.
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

        [Fact]
        public void UndoRevertsTheEngineTheDraftWentOn()
        {
            var first = Ui.Editor<ModuleGaldeRoEngine>();
            double fan = first.Design.Fan.Diameter;
            Part part = PartLoader.BuildPart(PartLoader.getPartInfoByName("GaldeRoEngine"));
            part.StartModules(PartModule.StartState.Editor);
            EditorLogic.fetch.ship.parts.Add(part);
            var second = part.FindModuleImplementing<ModuleGaldeRoEngine>();
            EngineDesignData d = second.Design.Clone();
            d.Fan.Diameter *= 1.3;
            // The second engine gets its own 1.3× fan, so undo on the wrong engine would show up
            // in its signature.
            second.ApplyDesign(d, true, false);
            string secondSig = DesignSignature.Of(second.Design);
            first.Events["OpenDesigner"].Invoke();
            Ui.Click("Design wizard");
            ScreenTrace.QueueType("Design Mach", "2");
            Ui.Click("Generate draft", "Put it on this engine");
            // The wizard is reopened on the second engine, yet undo must restore the first engine
            // and leave the second's signature unchanged.
            GaldeRoWizardWindow.Open(second);
            Ui.Click("Undo (1");
            Assert.Equal(fan, first.Design.Fan.Diameter);
            Assert.Equal(secondSig, DesignSignature.Of(second.Design));
        }
    }
}
