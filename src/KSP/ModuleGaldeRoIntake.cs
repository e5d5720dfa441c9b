/*
 * A Kerbal Space Program part module for a standalone air intake whose mesh is generated from an
 * IntakeSpec, plus a helper that copies that setup onto symmetry counterparts. Sizes chain from
 * one another: capture diameter gives capture area, a clamped throat ratio gives throat area, and
 * face diameter comes from exitDiameter or from throat area. Mass, cost, mesh, shape and solver
 * calls all read these values. In the editor, Update polls a layered RefreshStamp every 15 frames
 * and rebuilds the mesh when the geometry layer differs; RefreshMesh rebuilds unconditionally and
 * records the stamp. In flight, each physics tick writes clamped angle of attack and sideslip into
 * Spec, and the spec persists in one child config node.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GaldeRo.Core;

namespace GaldeRo.KSP
{
    /// <summary>独立进气道（GALDERO_INTAKE），程序化网格。</summary>
    public class ModuleGaldeRoIntake : PartModule, IPartMassModifier, IPartCostModifier
    {
        /// <summary>
        /// OnSave removes any node with this name before adding a fresh one, so a saved part holds
        /// at most one.
        /// </summary>
        public const string NodeName = "GALDERO_INTAKE";
        [KSPField(isPersistant = true)] public string intakeName = "JF 进气道";
        [KSPField(isPersistant = true)] public double length = 1.2;
        /// <summary>
        /// Zero or NaN (the default) makes FaceDiameter derive from throat area instead.
        /// </summary>
        [KSPField(isPersistant = true)] public double exitDiameter;
        [KSPField(isPersistant = true)] public string techName = "1970s";

        public IntakeSpec Spec = new IntakeSpec();
        public TechLevel Tech { get { return TechLevel.Get(techName); } }
        public string DisplayName { get { return string.IsNullOrEmpty(intakeName) ? "JF 进气道" : intakeName; } }
        /// <summary>
        /// Falls back to a resolved default spec when Spec is null, so the derived size properties
        /// never dereference null.
        /// </summary>
        public IntakeSpec ResolvedSpec { get { return Spec != null ? Spec.Resolved() : new IntakeSpec().Resolved(); } }

        public double CaptureDiameter
        {
            // A non-positive resolved capture diameter falls back to 0.6 m.
            get { double d = ResolvedSpec.CaptureDiameter; return d > 0.0 ? d : 0.6; }
        }

        public double CaptureArea
        {
            get { double d = CaptureDiameter; return Math.PI * d * d / 4.0; }
        }

        public double ThroatArea
        {
            get
            {
                // Throat ratio is clamped to [0.2, 1.2]; e.g. capture diameter 0.6 m gives area
                // ≈0.2827 m², and ratio 0.5 gives throat ≈0.1414 m².
                double tr = Math.Min(Math.Max(ResolvedSpec.ThroatRatio, 0.2), 1.2);
                return CaptureArea * tr;
            }
        }

        public double FaceDiameter
        {
            get
            {
                if (exitDiameter > 0 && !double.IsNaN(exitDiameter)) return exitDiameter;
                double area = ThroatArea;
                // Diameter of a circle with the throat area: sqrt(4·0.1414/π) ≈ 0.424 m for the
                // example above; near-zero area falls back to 0.2 m.
                return area <= 1e-9 ? 0.2 : Math.Sqrt(4.0 * area / Math.PI);
            }
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            if (Spec == null) Spec = new IntakeSpec();
            RefreshMesh();
        }

        /// <summary>
        /// Geometry, performance and presentation fingerprints; RefreshPlan.Compare reports which
        /// layers differ from the stored stamp.
        /// </summary>
        private RefreshStamp CurrentStamp()
        {
            return new RefreshStamp(
                RefreshStamps.IntakeGeometry(Spec, FaceDiameter, length),
                RefreshStamps.IntakePerformance(Spec, Tech),
                RefreshStamps.IntakePresentation(Spec, "5slot"));
        }

        private RefreshStamp _stamp;
        private int _stampAge;

        public RefreshPlan RefreshIfNeeded(bool force = false)
        {
            RefreshStamp cur = CurrentStamp();
            RefreshPlan plan = force
                ? new RefreshPlan { Layers = RefreshLayer.All, Why = "强制" }
                : RefreshPlan.Compare(_stamp, cur);
            // Only the geometry layer triggers a mesh rebuild here; other changed layers just
            // update the stored stamp.
            if (plan.Geometry && part != null)
                GaldeRoMeshBuilder.RefreshIntakeMesh(part, Spec, FaceDiameter, length);
            // The stamp is stored even when nothing was rebuilt, so the next compare runs against
            // this state.
            _stamp = cur; return plan;
        }

        /// <summary>飞行 AoA/侧滑外推（对外来流角）。</summary>
        public void UpdateFlightAngles()
        {
            if (Spec == null || part == null || vessel == null) return;
            Vector3d hv = vessel.srf_velocity;
            // Below 1 m/s of surface speed the angles reset to zero.
            if (hv.sqrMagnitude < 1.0) { Spec.AlphaDeg = 0; Spec.BetaDeg = 0; return; }
            // Velocity is moved into the part's local frame; y is taken as forward, -z as vertical
            // and -x as lateral.
            Vector3d body = (Vector3d)part.transform.InverseTransformDirection((Vector3)hv);
            double fwd = body.y;
            // With every component near zero the previous angles are kept.
            if (Math.Abs(fwd) < 1e-6 && Math.Abs(body.x) < 1e-6 && Math.Abs(body.z) < 1e-6) return;
            double lateral = -body.x; double vertical = -body.z;
            // A tiny forward component of either sign becomes +1e-6. Flow from behind keeps its
            // negative sign: vertical 1 and forward -10 give atan2 ≈ 174.3°, which the clamp below
            // turns into 20°.
            double fd = Math.Abs(fwd) > 1e-6 ? fwd : 1e-6;
            double a = Math.Atan2(vertical, fd) * 180.0 / Math.PI;
            double b = Math.Atan2(lateral, fd) * 180.0 / Math.PI;
            Spec.AlphaDeg = Math.Min(Math.Max(a, -20.0), 20.0);
            Spec.BetaDeg = Math.Min(Math.Max(b, -20.0), 20.0);
        }

        public override void OnFixedUpdate()
        {
            // Flight angles are refreshed on each physics tick.
            UpdateFlightAngles();
        }

        private void Update()
        {
            if (!HighLogic.LoadedSceneIsEditor) return;
            // The stamp check runs on every 15th frame in the editor, and the counter
            // resets only when it fires.
            if (++_stampAge < 15) return; _stampAge = 0;
            RefreshIfNeeded(false);
        }

        public override void OnUpdate()
        {
            // When the transform named GaldeRoIntakeBody is missing or OwnsVisual returns false
            // for it, the mesh is rebuilt.
            if (part == null || !HighLogic.LoadedSceneIsEditor) return;
            Transform body = part.FindModelTransform("GaldeRoIntakeBody");
            if (body != null && GaldeRoMeshBuilder.OwnsVisual(part, body, "GaldeRoIntakeBody")) return;
            RefreshMesh();
        }

        public void RefreshMesh()
        {
            if (part == null) return;
            GaldeRoMeshBuilder.RefreshIntakeMesh(part, Spec, FaceDiameter, length);
            // The stamp is taken after each mesh build, so the next check does not rebuild
            // the same shape.
            _stamp = CurrentStamp();
        }

        /// <summary>部件几何 = 设计器轮廓（推荐：表面积/阻力走这里）。</summary>
        public IntakeShape Shape
        {
            // Built from the same spec, face diameter and length that the mesh uses.
            get { return IntakeGeometry.OfPart(Spec, FaceDiameter, length); }
        }

        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            ConfigNode sn = node.GetNode(NodeName);
            // Without a saved node, the field defaults and the current Spec stay as they are.
            if (sn == null) return;
            if (Spec == null) Spec = new IntakeSpec();
            IntakeSpecCodec.Load(sn, Spec);
            // The recovery model is set to Shock after every load, whatever was saved.
            Spec.Model = RecoveryModel.Shock;
            // length is taken from the saved profile only when it has at least two sections and
            // measures more than 0.05 m.
            if (Spec.Shape != null && Spec.Shape.Sections != null && Spec.Shape.Sections.Count >= 2)
            {
                double L = Spec.Shape.Length;
                if (L > 0.05) length = L;
            }
        }

        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            node.RemoveNodes(NodeName);
            IntakeSpecCodec.Save(node.AddNode(NodeName), Spec ?? new IntakeSpec());
        }

        public IntakeSolution Solve(double alt, double mach)
        {
            // 部件系数 + 设计器轮廓（推荐：气动按谁生效，就让谁说话）。
            return IntakeSolver.SolvePart(Spec, FaceDiameter, Tech, alt, mach, 0.0, double.NaN, length);
        }

        public double MassKg()
        {
            double dIn = CaptureDiameter;
            // Diameter of a circle with the throat area.
            double dThroat = Math.Sqrt(4.0 * ThroatArea / Math.PI);
            double dExit = Math.Max(FaceDiameter, 0.05);
            // With capture 0.6 m and throat and exit both 0.424 m: 0.25·(0.6+0.424+0.424+0.512) =
            // 0.49 m.
            double dMid = 0.25 * (dIn + dThroat + dExit + 0.5 * (dIn + dExit));
            // π·0.49·1.2 ≈ 1.847 m², so 9 kg/m² adds ≈16.6 kg; the rim term adds ≈8.0 kg and the
            // fixed 6 kg gives ≈30.7 kg. The result is floored at 12 kg.
            double lat = Math.PI * dMid * Math.Max(length, 0.1);
            double m = 9.0 * lat;
            m += 2.5 * (Math.PI * dIn + Math.PI * dExit);
            IntakeKind kind = ResolvedSpec.Kind;
            // Ramp and cone kinds add 6 kg per m² of capture area, ≈1.7 kg in the example.
            if (kind == IntakeKind.Ramp || kind == IntakeKind.Cone) m += 6.0 * CaptureArea;
            m += 6.0;
            // Variable-geometry mass is added only when the kind allows it and the spec requests
            // it.
            if (CanVary() && ResolvedSpec.VariableGeometry) m += Intake.VariableGeometryMassKg(CaptureArea);
            return Math.Max(m, 12.0);
        }

        public bool CanVary()
        {
            IntakeKind kind = ResolvedSpec.Kind;
            return kind == IntakeKind.Ramp || kind == IntakeKind.Cone;
        }

        public double CostFunds()
        {
            double dIn = CaptureDiameter;
            double dExit = Math.Max(FaceDiameter, 0.05);
            // Same example: π·0.5·1.024·1.2 ≈ 1.930 m², so cost ≈ 420 + 1737 + 170 ≈ 2327.
            double lat = Math.PI * 0.5 * (dIn + dExit) * Math.Max(length, 0.1);
            double c = 420.0 + 900.0 * lat + 600.0 * CaptureArea;
            if (CanVary() && ResolvedSpec.VariableGeometry) c += Intake.VariableGeometryCost(CaptureArea);
            return c;
        }

        public float GetModuleMass(float defaultMass, ModifierStagingSituation sit)
        {
            // MassKg is in kilograms and the game's mass is in tonnes, so it is divided by 1000
            // before the default is subtracted.
            return (float)(MassKg() / 1000.0 - defaultMass);
        }

        public ModifierChangeWhen GetModuleMassChangeWhen() { return ModifierChangeWhen.FIXED; }

        public float GetModuleCost(float defaultCost, ModifierStagingSituation sit)
        {
            return (float)(CostFunds() - defaultCost);
        }

        public ModifierChangeWhen GetModuleCostChangeWhen() { return ModifierChangeWhen.FIXED; }

        [KSPEvent(guiActiveEditor = true, guiActive = false, guiActiveUnfocused = true, unfocusedRange = 8f, guiName = "#autoLOC_JF_e_intake_designer")]
        public void OpenDesigner()
        {
            // Outside the editor the designer is refused with an on-screen message instead of
            // opening.
            if (!HighLogic.LoadedSceneIsEditor)
            {
                ScreenMessages.PostScreenMessage("进气道设计器只能在机库里用。飞行中改设计不会重建外形。", 4f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            GaldeRo.UI.GaldeRoIntakeWindow.Open(this);
        }

        public override string GetInfo()
        {
            IntakeSpec r = Spec != null ? Spec.Resolved() : new IntakeSpec().Resolved();
            string kind = Intake.KindNameOf(r.Kind);
            return string.Format(
                "进气道（独立部件）\n{0}\n捕获 Ø{1:F2} m｜喉道 {2:F3} m²（喉道/捕获 {3:F2}）\n出口 Ø{4:F2} m｜技术代 {5}\n干重 {6:F0} kg｜造价 {7:F0}",
                kind, CaptureDiameter, ThroatArea, r.ThroatRatio, FaceDiameter, techName, MassKg(), CostFunds());
        }
    }

    public static class SymmetryCopy
    {
        private static List<Part> Twins(Part source)
        {
            var outList = new List<Part>();
            if (source == null) return outList;
            if (source.symmetryCounterparts != null)
            {
                for (int i = 0; i < source.symmetryCounterparts.Count; i++)
                {
                    Part t = source.symmetryCounterparts[i];
                    if (t == null || t == source) continue;
                    if (t.partInfo == null || source.partInfo == null) continue;
                    if (t.partInfo.name != source.partInfo.name) continue;
                    outList.Add(t);
                }
            }
            return outList;
        }

        public static int Intake(ModuleGaldeRoIntake src)
        {
            // Returns how many counterparts were updated; zero when there is no source or part.
            if (src == null || src.part == null) return 0;
            List<Part> twins = Twins(src.part);
            int n = 0;
            for (int i = 0; i < twins.Count; i++)
            {
                ModuleGaldeRoIntake m = twins[i].FindModuleImplementing<ModuleGaldeRoIntake>();
                if (m == null || m == src) continue;
                // Each twin receives src.Spec.Clone() rather than the source's reference, or a new
                // spec when the source has none.
                m.Spec = src.Spec != null ? src.Spec.Clone() : new IntakeSpec();
                m.exitDiameter = src.exitDiameter;
                m.techName = src.techName;
                m.length = src.length;
                // RefreshMesh also records the twin's stamp, so its own editor polling does not
                // rebuild the same shape again.
                m.RefreshMesh(); n++;
            }
            return n;
        }
    }
}
