/*
 * Drives the engine designer window with queued input and checks both what it draws and what it
 * writes to the engine part. Each test gets the engine module from the editor craft through
 * Ui.Editor and opens the window with the OpenDesigner event. It then queues clicks, slides, keys,
 * hovers or typing on ScreenTrace and runs EngineLoop.Frame so the window handles that input in
 * one frame. Assertions read ScreenTrace.Lines, the text the window drew, finding values by label:
 * Ui.After returns the line right after a label, and ReadoutLine finds a line by its prefix.
 */
using System.IO;
using GaldeRo.KSP;
using GaldeRo.UI;
using UnityEngine;
using Xunit;

namespace GaldeRo.Tests
{
    [Collection("Game")]
    public class DesignerWindowTests
    {
        // The Readout page's line that starts with START.
        static string ReadoutLine(string start)
        {
            // Clicking the page caption runs a frame, so Lines holds a fresh Readout page. Find
            // returns null when no line has the prefix, and a null then counts as a value in the
            // NotEqual checks.
            Ui.Click("Readout");
            return ScreenTrace.Lines.Find(l => l.StartsWith(start));
        }

        [Fact]
        public void SlideAppliesToPartAndCtrlZUndoesDraft()
        {
            var engine = Ui.Editor<ModuleGaldeRoEngine>();
            engine.Events["OpenDesigner"].Invoke();
            ScreenTrace.QueueSlide("Fan diameter", 1.5f);
            // One frame handles both clicks in order: the Fan page opens, then Apply only writes
            // the slid 1.5 m onto the part's design.
            Ui.Click("Fan", "Apply only");
            Assert.Equal(1.5, engine.Design.Fan.Diameter, 6);
            // The key is queued with its flag set. After one frame the window's draft label reads
            // 1.20 m again, so the key undid the slide in the draft.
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
            // The spool rows: shaft speeds in rpm, then each in percent of its design speed.
            Assert.Matches(@"^N1 +\d+\.\d rpm$", ScreenTrace.Lines.Find(l => l.StartsWith("N1 ")));
            // At the design point each spool runs at its design speed, so the percent row must
            // read exactly 100.0 %.
            Assert.Matches(@"^N1% +100\.0 %$", ScreenTrace.Lines.Find(l => l.StartsWith("N1%")));
            Ui.Click("General", "1940s");
            Ui.Click("Readout");
            Assert.NotEqual(before, ScreenTrace.Lines.Find(l => l.StartsWith("Thrust")));
        }

        [Fact]
        public void HoverOnHintedLabelShowsItsHint()
        {
            Ui.Editor<ModuleGaldeRoEngine>().Events["OpenDesigner"].Invoke();
            ScreenTrace.QueueHover("Design Mach");
            EngineLoop.Frame();
            // The hint must appear as one whole drawn line, equal to what HintOfPublic returns for
            // the label.
            Assert.Contains(GaldeRoDesignerWindow.HintOfPublic("Design Mach"), ScreenTrace.Lines);
        }

        [Fact]
        public void MyDesignsSavesADesignAndLoadsItBack()
        {
            var engine = Ui.Editor<ModuleGaldeRoEngine>();
            // The random folder name ending in a separator becomes the game root, so designs saved
            // here land under it. The finally block restores the repo root and deletes the folder
            // even if an assertion fails.
            string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
            KSPUtil.ApplicationRootPath = temp;
            try
            {
                engine.Events["OpenDesigner"].Invoke();
                ScreenTrace.QueueSlide("Design Mach", 0.8f);
                EngineLoop.Frame();
                Ui.Click("Save current as");
                // The draft is changed after saving: a name is typed and Design Mach is slid to
                // 0.3. Reading 0.80 after clicking JF-1 shows that the click loaded the design
                // saved at 0.8 rather than keeping the draft.
                ScreenTrace.QueueType("Name", "Other");
                ScreenTrace.QueueSlide("Design Mach", 0.3f);
                EngineLoop.Frame();
                Ui.Click("JF-1");
                Assert.Equal("0.80", Ui.After("Design Mach"));
            }
            finally
            {
                KSPUtil.ApplicationRootPath = Ui.Root();
                if (Directory.Exists(temp)) Directory.Delete(temp, true);
            }
        }

        [Fact]
        public void ApplyAfterFailingDesignPutsAppliedThrustOnPart()
        {
            var engine = Ui.Editor<ModuleGaldeRoEngine>();
            engine.Events["OpenDesigner"].Invoke();
            Ui.Click("Burner");
            // An exit temperature of 700 is applied and rebuilt first. The J85 preset is then
            // applied over the result of that design.
            ScreenTrace.QueueSlide("Exit temperature T4", 700f);
            Ui.Click("Apply and rebuild");
            Ui.Click("General", "J85", "Apply and rebuild");
            // The part's readThrust must equal DpThrust scaled by 1/1000, to three decimals. This
            // ties the shown thrust to the design that was applied last.
            Assert.Equal((float)(engine.DpThrust() / 1000.0), engine.readThrust, 3);
        }

        [Fact]
        public void StageCountMovesPreview()
        {
            Ui.Editor<ModuleGaldeRoEngine>().Events["OpenDesigner"].Invoke();
            string before = ReadoutLine("Overall pressure ratio");
            Ui.Click("Compressor");
            // Moving the compressor to 6 stages must change the overall pressure ratio line on the
            // Readout page.
            ScreenTrace.QueueSlide("Stages", 6f);
            EngineLoop.Frame();
            Assert.NotEqual(before, ReadoutLine("Overall pressure ratio"));
        }

        [Fact]
        public void AfterburnerAndBleedInputsRecomputeTheReadout()
        {
            var engine = Ui.Editor<ModuleGaldeRoEngine>();
            // The bleed is set on the part's design before the window opens, so the window starts
            // from a design with 5 % bleed.
            engine.Design.Hpc.BleedFrac = 0.05;
            engine.Events["OpenDesigner"].Invoke();
            // The same caption toggles the afterburner. The first click fits it and makes the
            // readout report a choking nozzle, and the second click removes it and the note goes
            // away.
            Ui.Click("Afterburner", "Fitted with afterburner");
            Ui.Click("Readout");
            Assert.Contains(ScreenTrace.Lines, l => l.Contains("Nozzle is choking"));
            Ui.Click("Afterburner", "Fitted with afterburner");
            Ui.Click("Readout");
            Assert.DoesNotContain(ScreenTrace.Lines, l => l.Contains("Nozzle is choking"));
            string before = ScreenTrace.Lines.Find(l => l.StartsWith("Thrust"));
            Ui.Click("Compressor");
            // Raising the bleed fraction from 0.05 to 0.2 must change the thrust line drawn on the
            // Readout page.
            ScreenTrace.QueueSlide("Bleed fraction", 0.2f);
            EngineLoop.Frame();
            Assert.NotEqual(before, ReadoutLine("Thrust"));
        }

        [Fact]
        public void DesignLabelIsSpeccedAsText()
        {
            // This check reads only the design schema and needs no window.
            Assert.Equal(GaldeRo.Core.FieldKind.Text, GaldeRo.Core.DesignSchema.Find("DesignName").Kind);
        }
    }
}
