/*
 * Flies engines taken from the editor. Launch applies an edited design, saves the editor ship to a
 * temp craft file, starts a flight from it and activates the one engine aboard. The tests then
 * check that the design survives the trip and that pitch input tilts a vectoring engine's force. A
 * separate process checks that the example's self-test log follows the probe's throttle steps.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GaldeRo.Core;
using GaldeRo.KSP;
using UnityEngine;
using Xunit;

namespace GaldeRo.Tests
{
    [Collection("Game")]
    public class LaunchTests
    {
        // The start's `launch`: a design applied in the editor, then the editor's ship saved as a craft, flown and staged.
        static ModuleGaldeRoEngine Launch(Action<EngineDesignData> edit, out string applied)
        {
            var editor = Ui.Editor<ModuleGaldeRoEngine>();
            // Edits go to a clone, so ApplyDesign receives the whole edited design in one call.
            EngineDesignData d = editor.Design.Clone();
            edit(d);
            editor.ApplyDesign(d);
            // The signature is taken after applying, so it reflects what ApplyDesign stored.
            applied = DesignSignature.Of(editor.Design);
            string craft = Path.GetTempFileName();
            EditorLogic.fetch.ship.SaveShip().Save(craft);
            FlightDriver.StartWithNewLaunch(craft, "", "LaunchPad", null);
            File.Delete(craft);
            // Single throws unless exactly one part carries the engine module.
            var e = FlightGlobals.ActiveVessel.parts.Select(p => p.FindModuleImplementing<ModuleGaldeRoEngine>()).Single(m => m != null);
            e.Activate();
            return e;
        }

        [Fact]
        public void LaunchCarriesAppliedDesignIntoFlight()
        {
            var e = Launch(d => { d.Afterburner.Enabled = true; d.Nozzle = NozzleKind.ConvergingDiverging; }, out string applied);
            Assert.True(e.Design.Afterburner.Enabled);
            Assert.Equal(applied, DesignSignature.Of(e.Design));
        }

        [Fact]
        public void PilotPitchTurnsVectoringEngineThrust()
        {
            var e = Launch(d => { d.ThrustVectoring = true; d.Nozzle = NozzleKind.ConvergingDiverging; }, out _);
            FlightInputHandler.state.mainThrottle = 1f;
            FlightInputHandler.state.pitch = 1f;
            for (int i = 0; i < 100; i++) EngineLoop.Frame();
            FlightInputHandler.state.pitch = 0f;
            float axial = Vector3.Dot(e.part.force.normalized, e.part.transform.up);
            // 0.99 is the cosine of about 8.1°, so the force must lean further than that from the
            // part's up axis; pitch was zeroed only after the frames ran.
            Assert.True(e.part.force.magnitude > 0f && axial < 0.99f, $"{e.part.force.magnitude} kN at cos {axial}: {e.readVector}");
        }

        [Fact]
        public void AutoLaunchAfterSelfTestFollowsProbeThrottleSchedule()
        {
            // The start's `selftest --autotest` in a game folder of its own.
            string root = Ui.CopyRoot("GameData", "Ships");
            var run = Process.Start(new ProcessStartInfo("dotnet", $"\"{AppContext.BaseDirectory}GaldeRo.Example.dll\" selftest --autotest --root \"{root}\"") { RedirectStandardOutput = true });
            // Standard output is drained before WaitForExit so that a full pipe cannot stall the
            // child process.
            run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            string log = File.Exists(root + "GameData/GaldeRo/flight.log") ? File.ReadAllText(root + "GameData/GaldeRo/flight.log") : "";
            Directory.Delete(root, true);
            // Each engine line: thrust on the field and the throttle the probe commanded (1 to 22 s, 0.5 to 30 s, 0 to 45 s, then shut down).
            var rows = Regex.Matches(log, @"F场上=([\d.]+).*油门命令=([\d.]+)").Select(m => (f: double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), cmd: m.Groups[2].Value)).ToList();
            // Returns the thrust of the last burning row for a command, or 0 from the default
            // tuple when there is none. A missing log therefore fails at the first comparison,
            // before rows.Last() could throw.
            double Last(string cmd) => rows.LastOrDefault(r => r.cmd == cmd && r.f > 0).f;
            Assert.True(Last("1.000") > Last("0.500") && Last("0.500") > Last("0.000") && Last("0.000") > 0 && rows.Last().f == 0, log);
        }
    }
}
