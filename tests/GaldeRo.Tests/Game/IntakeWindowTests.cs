/*
 * Checks the intake designer in the editor: Sync same type must copy a bleed fraction to every
 * intake of that type, and the readouts must count the engine on the editor craft.
 */
using GaldeRo.KSP;
using UnityEngine;
using Xunit;

namespace GaldeRo.Tests
{
    [Collection("Game")]
    public class IntakeWindowTests
    {
        [Fact]
        public void SyncSameTypeReachesSecondIntakeInEditor()
        {
            var intake = Ui.Editor<ModuleGaldeRoIntake>();
            Part second = PartLoader.BuildPart(PartLoader.getPartInfoByName("GaldeRoIntake"));
            second.StartModules(PartModule.StartState.Editor);
            // The second intake is started in editor state and added to the editor ship so that
            // Sync same type can reach it.
            EditorLogic.fetch.ship.parts.Add(second);
            intake.Events["OpenDesigner"].Invoke();
            ScreenTrace.QueueSlide("Bleed fraction", 0.1f);
            Ui.Click("Sync same type");
            Assert.Equal(0.1, intake.Spec.BleedFrac, 6);
            Assert.Equal(0.1, second.FindModuleImplementing<ModuleGaldeRoIntake>().Spec.BleedFrac, 6);
        }

        [Fact]
        public void ReadoutsCountEngineOnEditorCraft()
        {
            Ui.Editor<ModuleGaldeRoIntake>().Events["OpenDesigner"].Invoke();
            Ui.Click("Readouts");
            EngineLoop.Frame();
            // The two-space indented line must count exactly one engine.
            Assert.Contains(ScreenTrace.Lines, l => l.StartsWith("  Feeding 1 engine"));
        }
    }
}
