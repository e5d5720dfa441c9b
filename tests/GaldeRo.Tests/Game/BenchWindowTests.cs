/*
 * Opens the designer and starts the test bench's Mach sweep, then checks the screen trace for a
 * five-row summary and a kN row at Mach 1.60.
 */
using GaldeRo.KSP;
using UnityEngine;
using Xunit;

namespace GaldeRo.Tests
{
    [Collection("Game")]
    public class BenchWindowTests
    {
        [Fact]
        public void MachSweepPrintsRows()
        {
            Ui.Editor<ModuleGaldeRoEngine>().Events["OpenDesigner"].Invoke();
            Ui.Click("Performance grid", "Engine test bench");
            Ui.Click("Mach", "Start");
            Assert.Contains("5 rows", ScreenTrace.Lines);
            Assert.Contains(ScreenTrace.Lines, l => l.Contains("Ma1.60") && l.Contains("kN"));
        }
    }
}
