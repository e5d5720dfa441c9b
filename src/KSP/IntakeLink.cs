using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using GaldeRo.Core;
using UnityEngine;

namespace GaldeRo.KSP
{
    /// <summary>
    /// Aggregates every GaldeRo intake on a vessel into one install view for an engine.
    /// Live-vessel only; the pure capture/drag math lives in IntakeInstall / IntakeSpec.
    /// </summary>
    public static class IntakeLink
    {
        /// <summary>
        /// Default distance gate: none (any intake on the vessel feeds every engine).
        /// </summary>
        public const double MaxDistance = double.PositiveInfinity;

        public static IntakeUnit UnitOf(ModuleGaldeRoIntake m)
        {
            return new IntakeUnit(m.Spec, m.FaceDiameter, m.DisplayName, 0.0, m.length);
        }

        /// <summary>
        /// Any intake (GaldeRo or stock) on the vessel supplies any engine.
        /// Nearest-first for a deterministic / order-independent install; the distance gate is opt-in
        /// (default none).
        /// </summary>
        public static List<IntakeUnit> UnitsOf(Part enginePart, double maxDistance = double.PositiveInfinity)
        {
            List<IntakeUnit> result = new List<IntakeUnit>();
            if (enginePart == null || enginePart.vessel == null)
                return result;

            // Squaring lets distances be compared without a square root. An infinite gate squares
            // to infinity, and the unlimited flag skips the position math entirely.
            double maxSqr = maxDistance * maxDistance;
            bool unlimited = double.IsInfinity(maxDistance);

            List<Part> candidates = new List<Part>();
            List<Part> parts = enginePart.vessel.parts;
            for (int i = 0; i < parts.Count; i++)
            {
                Part p = parts[i];
                if (p == null || p == enginePart) continue;
                if (!unlimited)
                {
                    double sqr = (p.transform.position - enginePart.transform.position).sqrMagnitude;
                    if (sqr > maxSqr) continue;
                }
                candidates.Add(p);
            }

            // Sorting by squared distance gives the same nearest-first order as true distance.
            // Stamp relies on this order being repeatable, so changing it changes every stamp.
            candidates.Sort(delegate(Part a, Part b)
            {
                double da = (a.transform.position - enginePart.transform.position).sqrMagnitude;
                double db = (b.transform.position - enginePart.transform.position).sqrMagnitude;
                return da.CompareTo(db);
            });

            for (int i = 0; i < candidates.Count; i++)
            {
                Part p = candidates[i];
                // A part carrying a GaldeRo intake contributes exactly one unit, and any stock
                // intake modules on that part are then ignored. Other parts may contribute one
                // unit per accepted stock module, or none.
                ModuleGaldeRoIntake ours = p.FindModuleImplementing<ModuleGaldeRoIntake>();
                if (ours != null)
                {
                    result.Add(UnitOf(ours));
                    continue;
                }
                AppendStockUnits(p, enginePart, result);
            }
            return result;
        }

        /// <summary>
        /// Append every ModuleResourceIntake on <paramref name="p"/> that <see cref="TryStockUnit"/> accepts
        /// as an IntakeUnit; returns how many were appended.
        /// </summary>
        public static int AppendStockUnits(Part p, Part enginePart, List<IntakeUnit> into)
        {
            if (p == null || into == null) return 0;
            if (p.Modules == null || p.Modules.Count == 0) return 0;
            int appended = 0;
            for (int i = 0; i < p.Modules.Count; i++)
            {
                ModuleResourceIntake mri = p.Modules[i] as ModuleResourceIntake;
                if (mri == null) continue;
                IntakeUnit u;
                if (TryStockUnit(p, mri, enginePart, out u))
                {
                    into.Add(u);
                    appended++;
                }
            }
            return appended;
        }

        /// <summary>
        /// Build one IntakeUnit from a resource-intake module, or false. Area: mri.area else unitScalar;
        /// mouth face: measured mesh mouth diameter. Design Mach: machLimit else maxIntakeSpeed→Mach.
        /// Curve: machCurve else none.
        /// </summary>
        public static bool TryStockUnit(Part p, ModuleResourceIntake mri, Part enginePart, out IntakeUnit unit)
        {
            unit = default(IntakeUnit);
            if (p == null || mri == null) return false;

            // Air resources only (or anything if no resourceName can be read).
            string res = StringField(mri, "resourceName");
            // An empty or unreadable resourceName is accepted. Only a named resource other than
            // IntakeAir or IntakeAtm rejects the module.
            if (!string.IsNullOrEmpty(res) && !(res == "IntakeAir" || res == "IntakeAtm"))
                return false;

            // FloatField treats zero and negative values as missing, so a non-positive area falls
            // through to unitScalar.
            double area = FloatField(mri, "area", 0);
            if (area <= 0) area = FloatField(mri, "unitScalar", 0);
            double scale = PartScaleOf(p);
            double partDiameter = MouthDiameterOf(p);

            // MeasureMouth returns 0 for any mouth of 0.05 or less. In practice this rejects only
            // modules with neither a positive area nor a measurable mesh mouth.
            if (area <= 0 && partDiameter <= 0.05) return false;

            double maxMach = FloatField(mri, "machLimit", 0);
            // Used only when machLimit is missing or non-positive; the speed limit is converted to
            // a Mach number instead.
            if (maxMach <= 0)
                maxMach = GaldeRo.Core.StockIntakeBridge.SpeedToMach(FloatField(mri, "maxIntakeSpeed", 0));

            List<double> machs, vals;
            Func<double, double> curve = null;
            // Stays empty when the curve is missing or unreadable, so curve-less intakes still
            // stamp consistently.
            string curveStamp = "";
            if (ReadCurve(mri, "machCurve", out machs, out vals))
            {
                curve = GaldeRo.Core.StockIntakeBridge.CurveOf(machs, vals);
                curveStamp = GaldeRo.Core.StockIntakeBridge.CurveStamp(machs, vals);
            }

            string label = (p.partInfo != null && !string.IsNullOrEmpty(p.partInfo.title)) ? p.partInfo.title : p.partName;
            // Stays 0 when the engine part has no GaldeRo engine module or that module has no
            // Design.
            double engineFace = 0.0;
            ModuleGaldeRoEngine engMod = enginePart != null ? enginePart.FindModuleImplementing<ModuleGaldeRoEngine>() : null;
            if (engMod != null && engMod.Design != null)
                engineFace = engMod.Design.EngineFaceDiameter();

            unit = GaldeRo.Core.StockIntakeBridge.UnitOf(area, scale, label, engineFace, partDiameter, curve, curveStamp, maxMach);
            // A unit whose spec ends up with no positive capture diameter is rejected, even though
            // unit has already been filled in.
            return unit.Spec != null && unit.Spec.CaptureDiameter > 0;
        }

        /// <summary>
        /// Inlet mouth diameter of a part: the smaller of the X and Z extents of the bounds
        /// encapsulating every (world-scaled) mesh in p. Cached per part once measured.
        /// </summary>
        public static double MouthDiameterOf(Part p)
        {
            if (p == null) return 0.0;
            MouthBox cached;
            // Only positive measurements are cached, so a part that measured 0 is measured again
            // on every call. A cached value is kept for the part's lifetime, even if its meshes
            // later change. The weak table releases the entry once the Part is collected.
            if (_mouthCache.TryGetValue(p, out cached))
                return cached.Value;
            double m = MeasureMouth(p);
            if (m > 0) _mouthCache.Add(p, new MouthBox { Value = m });
            return m;
        }

        private sealed class MouthBox { public double Value; }

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Part, MouthBox>
            _mouthCache = new System.Runtime.CompilerServices.ConditionalWeakTable<Part, MouthBox>();

        private static double MeasureMouth(Part p)
        {
            MeshFilter[] meshes = p.GetComponentsInChildren<MeshFilter>();
            if (meshes == null || meshes.Length == 0) return 0;
            bool any = false;
            Bounds combined = default(Bounds);
            for (int i = 0; i < meshes.Length; i++)
            {
                MeshFilter mf = meshes[i];
                if (mf == null || mf.sharedMesh == null) continue;
                // Absolute lossy scale keeps mirrored (negatively scaled) meshes from producing
                // negative sizes.
                Vector3 s = mf.transform.lossyScale;
                Bounds b = mf.sharedMesh.bounds;
                Vector3 sz = new Vector3(b.size.x * System.Math.Abs(s.x),
                                         b.size.y * System.Math.Abs(s.y),
                                         b.size.z * System.Math.Abs(s.z));
                // Every mesh box is centred at the origin, so Encapsulate yields the largest size
                // per axis, not the spatial union. For example, meshes sized 1.0×2.0 and 1.5×0.5
                // in X×Z combine to 1.5×2.0, giving a mouth of 1.5.
                if (!any) { combined = new Bounds(Vector3.zero, sz); any = true; }
                else combined.Encapsulate(new Bounds(Vector3.zero, sz));
            }
            if (!any) return 0;
            double m = System.Math.Min(combined.size.x, combined.size.z);
            // Only mouths in (0.05, 8.0] are accepted. NaN or anything outside that range reads as
            // 0, meaning unmeasured.
            if (double.IsNaN(m) || m <= 0.05 || m > 8.0) return 0;
            return m;
        }

        /* ---------------- reflection helpers ---------------- */

        /// <summary>Read an Animation-like curve into Mach/value key lists; false on unreadable.</summary>
        public static bool ReadCurve(object owner, string field, out List<double> machs, out List<double> values)
        {
            machs = null; values = null;
            if (owner == null || string.IsNullOrEmpty(field)) return false;
            object curveObj = MemberValue(owner, field);
            if (curveObj == null) return false;
            Keyframe[] keys = KeyframesOf(curveObj);
            // A curve needs at least two keys to count.
            if (keys == null || keys.Length < 2) return false;
            machs = new List<double>(keys.Length);
            values = new List<double>(keys.Length);
            for (int i = 0; i < keys.Length; i++)
            {
                machs.Add(keys[i].time); values.Add(keys[i].value);
            }
            // Key times must strictly increase. On any repeat or reversal, both lists are reset to
            // null and the whole curve is rejected.
            for (int i = 1; i < machs.Count; i++)
                if (machs[i] <= machs[i - 1]) { machs = null; values = null; return false; }
            return true;
        }

        /// <summary>FloatCurve/AnimationCurve → Keyframe[]: fCurve.keys, curve.keys, or any IEnumerable&lt;Keyframe&gt; / Keyframe[].</summary>
        private static Keyframe[] KeyframesOf(object curve)
        {
            object inner = null;
            string[] candidates = new string[] { "fCurve", "curve", "animCurve", "Curve" };
            // The first candidate member that is non-null wins. If none exists, the object itself
            // is treated as the curve.
            for (int i = 0; i < candidates.Length; i++)
            {
                inner = MemberValue(curve, candidates[i]);
                if (inner != null) break;
            }
            if (inner == null) inner = curve;

            object keysObj = MemberValue(inner, "keys");
            Keyframe[] direct = keysObj as Keyframe[];
            if (direct != null) return direct;
            System.Collections.IEnumerable enumerable = keysObj as System.Collections.IEnumerable;
            if (enumerable == null) return null;
            List<Keyframe> list = new List<Keyframe>();
            // Elements that are not Keyframes are skipped. An enumerable with no Keyframes yields
            // null rather than an empty array.
            foreach (object o in enumerable)
                if (o is Keyframe) list.Add((Keyframe)o);
            return list.Count > 0 ? list.ToArray() : null;
        }

        /// <summary>
        /// The install view of every intake feeding <paramref name="enginePart"/>'s engine (any intake
        /// on the vessel, per-unit results aggregated). Returns None when the engine links to no intake.
        /// </summary>
        public static IntakeInstall For(Part enginePart, GaldeRo.Core.TechLevel tech, double alt, double mach, double maxDistance = double.PositiveInfinity)
        {
            List<IntakeUnit> units = UnitsOf(enginePart, maxDistance);
            // Returned when the engine is missing, is off-vessel, or has no intake within the
            // gate.
            if (units.Count == 0) return IntakeInstall.None;
            return IntakeInstall.Aggregate(units, tech, alt, mach);
        }

        /// <summary>
        /// Supply-signature stamp for every intake that could feed <paramref name="enginePart"/>'s engine
        /// (nearest-first, same selection as <see cref="UnitsOf"/>), so a change in any supplying intake
        /// changes the stamp. Keyed by the capture spec (kind/diameter/ratio/Mach/bleed/lip/bend),
        /// the face diameter, the max Mach and the unit's supply stamp.
        /// Empty string when no intake is on the vessel.
        /// </summary>
        public static string Stamp(Part enginePart, double maxDistance = double.PositiveInfinity)
        {
            // An empty string covers a missing engine, a part with no vessel, and a vessel with no
            // supplying intake alike.
            if (enginePart == null || enginePart.vessel == null) return "";
            List<IntakeUnit> units = UnitsOf(enginePart, maxDistance);
            if (units.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < units.Count; i++)
            {
                IntakeUnit u = units[i];
                // A null spec is stamped with default IntakeSpec values, so the stamp can always
                // be built.
                IntakeSpec s = u.Spec ?? new IntakeSpec();
                // The "R" round-trip format makes any change in a double, however small, change
                // the stamp. Fields are separated by '|' and units by ';'.
                sb.Append((int)s.Kind).Append('|')
                  .Append(s.CaptureDiameter.ToString("R")).Append('|')
                  .Append(s.ThroatRatio.ToString("R")).Append('|')
                  .Append(s.FaceMachDesign.ToString("R")).Append('|')
                  .Append(s.BleedFrac.ToString("R")).Append('|')
                  .Append(s.LipRadius.ToString("R")).Append('|')
                  .Append(s.DuctBendDeg.ToString("R")).Append('|')
                  .Append(u.FaceDiameter.ToString("R")).Append('|')
                  .Append(u.MaxMach.ToString("R")).Append('|')
                  .Append(u.SupplyStamp ?? "").Append(';');
            }
            return sb.ToString();
        }

        /// <summary>The parts of the craft this part is on. Editor parts have no vessel, so the editor's ship
        /// is walked there; null with neither.</summary>
        public static List<Part> CraftParts(Part part)
        {
            return EditorLogic.fetch != null && EditorLogic.fetch.ship != null ? EditorLogic.fetch.ship.parts
                : part.vessel != null ? part.vessel.parts : null;
        }

        /// <summary>How many GaldeRo engines run on air supplied by this intake part (distance-gated).</summary>
        public static int EnginesFedBy(Part intakePart, double maxDistance = double.PositiveInfinity)
        {
            if (intakePart == null) return 0;
            int n = 0;
            double maxSqr = maxDistance * maxDistance;
            bool unlimited = double.IsInfinity(maxDistance);
            List<Part> parts = CraftParts(intakePart);
            if (parts == null) return 0;
            for (int i = 0; i < parts.Count; i++)
            {
                Part p = parts[i];
                if (p == null || p == intakePart) continue;
                // Every GaldeRo engine part inside the gate is counted, matching UnitsOf, where
                // any intake on the vessel feeds every engine.
                if (p.FindModuleImplementing<ModuleGaldeRoEngine>() == null) continue;
                if (!unlimited)
                {
                    if ((p.transform.position - intakePart.transform.position).sqrMagnitude > maxSqr) continue;
                }
                n++;
            }
            return n;
        }

        /// <summary>Part linear scale inferred from a TweakScale-like module (currentScale / scaleFactor / scale), default 1.</summary>
        public static double PartScaleOf(Part p)
        {
            if (p == null) return 1.0;
            for (int i = 0; i < p.Modules.Count; i++)
            {
                PartModule m = p.Modules[i];
                if (m == null) continue;
                string cls = m.ClassName;
                if (string.IsNullOrEmpty(cls)) cls = m.GetType().Name;
                // Any module whose class name contains "Scale" qualifies. The first positive value
                // among currentScale, scaleFactor and scale wins.
                if (cls.IndexOf("TweakScale", StringComparison.OrdinalIgnoreCase) < 0
                    && cls.IndexOf("Scale", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                double f = NumberMember(m, "currentScale");
                if (f > 0) return f;
                f = NumberMember(m, "scaleFactor");
                if (f > 0) return f;
                f = NumberMember(m, "scale");
                if (f > 0) return f;
            }
            return 1.0;
        }

        /* ---------------- small reflection utilities ---------------- */

        private static object MemberValue(object o, string name)
        {
            if (o == null || string.IsNullOrEmpty(name)) return null;
            Type t = o.GetType();
            // A public instance field takes precedence over a property of the same name.
            // Non-public members are never read.
            FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (f != null) return f.GetValue(o);
            PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p != null && p.CanRead) return p.GetValue(o, null);
            return null;
        }

        private static double NumberMember(object o, string name)
        {
            if (o == null) return 0;
            Type t = o.GetType();
            FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (f != null)
            {
                object v = f.GetValue(o);
                // Only float, double and int are converted. Any other type falls through to the
                // property check and finally to 0.
                if (v is float) return (float)v;
                if (v is double) return (double)v;
                if (v is int) return (int)v;
            }
            PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (p != null && p.CanRead)
            {
                object v = p.GetValue(o, null);
                if (v is float) return (float)v;
                if (v is double) return (double)v;
                if (v is int) return (int)v;
            }
            return 0;
        }

        private static double FloatField(object o, string name, double fallback)
        {
            double v = NumberMember(o, name);
            // Zero and negative values are treated as absent.
            return v > 0 ? v : fallback;
        }

        private static string StringField(object o, string name)
        {
            if (o == null) return null;
            // Reads fields only, never properties. A non-string field yields null.
            FieldInfo f = o.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (f == null) return null;
            return f.GetValue(o) as string;
        }
    }
}
