/*
 * Builds engine parts in the editor or in flight and checks thrust, readouts, afterburner modes,
 * shutdown, intake need, mass, cost, meshes and plumes. Engine builds a vessel from the engine
 * part, plus an intake part by default. In the editor it puts the parts on the editor ship; in
 * flight it gives them the vessel. It then starts their modules and activates the engine. Run sets
 * the main throttle, steps frames and returns finalThrust. Tests change the design through a clone
 * passed to ApplyDesign, fire module events or call Shutdown, and read the module's read* fields
 * and part state.
 */
using System.Linq;
using GaldeRo.Core;
using GaldeRo.KSP;
using UnityEngine;
using Waterfall;
using Xunit;

namespace GaldeRo.Tests
{
    [Collection("Game")]
    public class ModuleTests
    {
        // Parts made from their PART configs by the stand-in's PartLoader, placed and started as the game does.
        static ModuleGaldeRoEngine Engine(GameScenes scene, bool intake = true)
        {
            // The root is set first so the part configs load from the repo root, whatever path an
            // earlier test left behind.
            KSPUtil.ApplicationRootPath = Ui.Root();
            // Earlier objects are removed so that EngineLoop.Frame steps only this test's parts.
            EngineLoop.DestroySceneObjects();
            HighLogic.LoadedScene = scene;
            var v = new GameObject("vessel").AddComponent<Vessel>();
            v.situation = Vessel.Situations.FLYING;
            v.parts.Add(PartLoader.BuildPart(PartLoader.getPartInfoByName("GaldeRoEngine")));
            if (intake) v.parts.Add(PartLoader.BuildPart(PartLoader.getPartInfoByName("GaldeRoIntake")));
            v.rootPart = v.parts[0];
            // Editor parts go onto the EditorLogic ship and get no vessel. Run reads e.vessel, so
            // it is used only on flight engines.
            if (scene == GameScenes.EDITOR) new GameObject("editor").AddComponent<EditorLogic>().ship.parts.AddRange(v.parts);
            else foreach (Part p in v.parts) p.vessel = v;
            foreach (Part p in v.parts) p.StartModules(scene == GameScenes.EDITOR ? PartModule.StartState.Editor : PartModule.StartState.Flying);
            var e = v.rootPart.FindModuleImplementing<ModuleGaldeRoEngine>();
            e.Activate();
            return e;
        }

        static float Run(ModuleGaldeRoEngine e, float throttle, int frames = 200)
        {
            // The thrust returned is that of the last of FRAMES frames, 200 by default.
            e.vessel.ctrlState.mainThrottle = throttle;
            for (int i = 0; i < frames; i++) EngineLoop.Frame();
            return e.finalThrust;
        }

        [Fact]
        public void FlightThrustAndReadoutsFollowThrottle()
        {
            var e = Engine(GameScenes.FLIGHT);
            // Long enough for N1 to reach the governor's limit; the throttle must still come back from there.
            float full = Run(e, 1, 1500);
            Assert.True(full > 0 && e.readFuelFlow > 0 && e.readN1 > 98 && e.readEgt > 0, $"{full} kN {e.readFuelFlow} kg/s N1 {e.readN1} EGT {e.readEgt}");
            // The shown thrust must match finalThrust to within 0.1.
            Assert.Equal(full, e.readThrust, 0.1f);
            // The force on the part must point along its up axis: its up component must exceed 90
            // % of the full thrust value.
            Assert.True(Vector3.Dot(e.part.force, e.part.transform.up) > 0.9f * full);
            float part = Run(e, 0.3f);
            // The && evaluates in order. The idle Run only happens if the 0.3 thrust is below
            // full, so on failure the message's last value is the 0.3 thrust.
            Assert.True(part < full && Run(e, 0) < part, $"full {full} kN, 0.3 {part} kN, 0 {e.finalThrust} kN");
        }

        [Fact]
        public void AfterburnerEventCyclesModeAndLitAfterburnerRaisesThrust()
        {
            var e = Engine(GameScenes.FLIGHT);
            // The changes go on a clone and reach the engine only through ApplyDesign.
            EngineDesignData d = e.Design.Clone();
            d.Afterburner.Enabled = true;
            // With AutoLight off, the first press of the event sets abAuto and leaves the
            // afterburner unlit. The second press lights it.
            d.Afterburner.AutoLight = false;
            d.Afterburner.FuelRatio = 0.025;
            d.Nozzle = NozzleKind.ConvergingDiverging;
            e.ApplyDesign(d);
            float dry = Run(e, 1);
            var petals = e.part.FindModelTransform(GaldeRoMeshBuilder.PetalsName).GetComponent<GaldeRoMeshBuilder.PetalState>();
            // The petal opening is recorded at full dry throttle, so the later check compares lit
            // against dry.
            float dryOpen = petals.Open;
            BaseEvent ev = e.Events["ToggleAfterburnerEvent"];
            ev.Invoke();
            Assert.True(e.abAuto && !e.afterburnerLit);
            ev.Invoke();
            Assert.True(e.afterburnerLit);
            // Lit thrust must beat dry thrust by more than 5 %.
            Assert.True(Run(e, 1) > dry * 1.05f, $"dry {dry} kN, lit {e.finalThrust} kN");
            // The state line and the nozzle petals follow the lit afterburner.
            Assert.Equal("OK (afterburner)", e.readState);
            Assert.True(petals.Open > dryOpen + 0.01f, $"petals open {dryOpen} dry, {petals.Open} lit");
        }

        [Fact]
        public void ShutDownEngineCoastsDownWithoutException()
        {
            var e = Engine(GameScenes.FLIGHT);
            float full = Run(e, 1), n1 = e.readN1;
            e.Shutdown();
            e.vessel.mach = 0.8; // unlit, the coasting step has no sample
            // UpdateThrottle is called directly 100 times with no frames. N1 and thrust must both
            // fall from their full-throttle values.
            for (int i = 0; i < 100; i++) e.UpdateThrottle();
            Assert.True(e.readN1 < n1 && e.finalThrust < full, $"N1 {n1} -> {e.readN1}, {e.finalThrust} kN");
        }

        [Fact]
        public void EngineWithoutIntakeDoesNotLight()
        {
            var e = Engine(GameScenes.FLIGHT, intake: false);
            // Without an intake part, full throttle gives exactly zero thrust, and the state line
            // names the missing intake.
            Assert.Equal(0f, Run(e, 1));
            Assert.Equal(Loc.T("缺进气道（不吸气，点不着）", "no intake (no airflow, will not light)"), e.readState);
        }

        [Fact]
        public void EditorMassAndCostFollowFanSize()
        {
            var e = Engine(GameScenes.EDITOR);
            Part p = e.part;
            // The prefab mass and catalog cost are the base values passed in. The module's
            // additions are compared before and after the fan grows by 30 %.
            float mass = p.GetModuleMass(p.prefabMass), cost = p.GetModuleCosts(p.partInfo.cost);
            EngineDesignData d = e.Design.Clone();
            d.Fan.Diameter *= 1.3;
            e.ApplyDesign(d);
            Assert.True(p.GetModuleMass(p.prefabMass) > mass && p.GetModuleCosts(p.partInfo.cost) > cost);
        }

        [Fact]
        public void MeshBuilderGivesPartBodyAndThrustTransform()
        {
            Part p = Engine(GameScenes.EDITOR).part;
            // The built body mesh must have vertices, and the thrust transform must exist by name.
            Assert.NotEmpty(p.FindModelTransform("GaldeRoBody").GetComponent<MeshFilter>().sharedMesh.vertices);
            Assert.NotNull(p.FindModelTransform("GaldeRoThrust"));
        }

        [Fact]
        public void PlumeModulesAreFoundAndThrottleDriven()
        {
            var e = Engine(GameScenes.FLIGHT);
            Run(e, 1);
            Assert.True(e.PlumeVisible);
            var plumes = e.part.Modules.OfType<ModuleWaterfallFX>().ToList();
            // At least one plume module's throttle controller must carry a positive value after
            // the full-throttle run.
            Assert.Contains(plumes, m => m.Controllers.Single(c => c.name == "throttle").values[0] > 0);
            // The dry engine's plume shows while it burns, hides after shutdown, and its length follows the nozzle.
            Assert.Contains(plumes, m => m.FX.All(f => f.enabled));
            string length = e.readPlume.Split(' ')[0];
            // The first word of readPlume is parsed with the invariant culture as the plume
            // length. It must be positive while the engine burns.
            Assert.True(float.Parse(length, System.Globalization.CultureInfo.InvariantCulture) > 0, e.readPlume);
            e.Shutdown();
            // Twenty zero-throttle frames after shutdown must disable every effect on every plume
            // module.
            Run(e, 0, 20);
            Assert.DoesNotContain(plumes, m => m.FX.Any(f => f.enabled));
            EngineDesignData d = e.Design.Clone();
            d.Fan.Diameter *= 1.3;
            e.ApplyDesign(d);
            // A 30 % larger fan must change the plume length word.
            Assert.NotEqual(length, e.readPlume.Split(' ')[0]);
        }

        [Fact]
        public void PartInfoShowsSpoolSpeedsInPercent()
        {
            // The two speeds are separated by an ideographic space, so a plain space would not
            // match.
            Assert.Contains("N1 100%　N2 100%", Engine(GameScenes.EDITOR).GetInfo());
        }

        [Fact]
        public void ResyncKeepsTheWetPlumeClassTheExitTemperatureChose()
        {
            var e = Engine(GameScenes.FLIGHT);
            EngineDesignData d = e.Design.Clone();
            d.Afterburner.Enabled = true;
            var plume = new GaldeRo.FX.GaldeRoWaterfall();
            // SetHotState(700) picks the wet plume class. A second Sync with the same part and
            // design must keep that class.
            plume.Sync(e.part, d, true);
            plume.SetHotState(700);
            var hot = plume.WetClass;
            plume.Sync(e.part, d, true);
            Assert.Equal(hot, plume.WetClass);
        }
    }
}
