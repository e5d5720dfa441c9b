/*
 * Drives the Waterfall plume effects on one engine part by finding its ModuleWaterfallFX modules
 * by moduleID and steering them only through reflection. Sync must succeed first: it locates the
 * nine per-class modules, picks a dry class from the design, picks an afterburner (wet) class from
 * the design's exit temperature, and rescales the templates. SetHotState can later move the wet
 * class with the live exit temperature. SetLevel is called repeatedly: it switches modules on or
 * off, pushes levels into each module's "throttle" controller and retries anything that did not
 * take. SetVisualState tints the enabled modules' materials by temperature and thrust, and
 * SetSurge adds a flicker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GaldeRo.Core;
using GaldeRo.KSP;
using UnityEngine;

namespace GaldeRo.FX
{
    /// <summary>
    /// One instance serves one part; _probed and _available are the only static state and are
    /// shared by all instances. Nearly every call into Waterfall goes through reflection and
    /// swallows exceptions, so a missing member or a failed call shows up as a false return or a
    /// Note text rather than a throw.
    /// </summary>
    public sealed class GaldeRoWaterfall
    {
        /// <summary>
        /// Plume class thresholds and scale factors, read by ClassifyHot, Classify, PlumeScale,
        /// ApplyScale and DryLevel, so editing a constant moves that threshold or factor.
        /// </summary>
        public const double JetWarmCut = 1850.0;
        public const double JetHotCut = 2000.0;
        public const double FanWarmCut = 1900.0;
        public const double FanHotCut = 2050.0;
        public const double RefNozzleRadius = 0.35;
        public const double MinScale = 0.12;
        public const double MaxScale = 1.6;
        public const double PlumeRadiusFactor = 0.84;
        public const double HazeRadiusFactor = 0.85;
        public const double WetHazeAuthoredR = 0.6;
        public const double DryHazeAuthoredR = 0.7;
        /// <summary>
        /// Set by ApplyScale to the nozzle exit radius times HazeRadiusFactor.
        /// </summary>
        public double HazeRadius;
        /// <summary>
        /// Only Sync sets this, to true, once at least one class module has been found. Most public
        /// methods return early while it is false.
        /// </summary>
        public bool Attached;
        /// <summary>
        /// Number of the nine module IDs that FindModule resolved on the part during the first
        /// successful Sync.
        /// </summary>
        public int FoundModules;
        /// <summary>
        /// Dry template scale from PlumeScale, clamped to [MinScale, MaxScale]. It is 0 if the
        /// radius was unusable.
        /// </summary>
        public double ScaleR;
        public double ScaleRWet;
        /// <summary>
        /// An equivalent plume length in metres, computed as dryR × 25 × ScaleR. It is only shown
        /// by Describe and Short.
        /// </summary>
        public double ScaleL;
        /// <summary>
        /// Holds the wet-template haze scale, computed as hazeR / WetHazeAuthoredR, or ScaleR when
        /// there is no haze radius.
        /// </summary>
        public double HazeScale = 1.0;
        /// <summary>
        /// Latest human-readable status or error text. It is overwritten by Sync, ApplyScale and
        /// PushLevel.
        /// </summary>
        public string Note = "";
        public PlumeClass DryClass;
        public PlumeClass WetClass = PlumeClass.WetJetMid;
        /// <summary>
        /// Must equal the length of ModuleIds, TemplateNames and every per-class array, and must
        /// match the PlumeClass ordinals. Those ordinals index the arrays directly.
        /// </summary>
        public const int ClassCount = 9;
        /// <summary>
        /// A bypass ratio strictly above 2.5 selects DryHigh. Exactly 2.5, or a ratio that could
        /// not be read, gives DryLow.
        /// </summary>
        public const double HighBypassCut = 2.5;
        /// <summary>
        /// A tech year of 1958 or earlier selects DryOld for turbojets.
        /// </summary>
        public const int OldJetEraCut = 1958;
        /// <summary>
        /// Set once the module lookup has succeeded, so the part's module list is scanned only
        /// until modules are found.
        /// </summary>
        private bool _routed;
        private bool _isTurbojet;
        private ModuleGaldeRoEngine _engine;
        private EngineDesignData _design;
        /// <summary>
        /// Indexed by PlumeClass ordinal. The first three entries are dry classes and the other six
        /// are wet, which IsWetClass relies on.
        /// </summary>
        private static readonly string[] ModuleIds = new string[ClassCount] { "galdero_dry_low", "galdero_dry_high", "galdero_dry_old", "galdero_wet_jet_warm", "galdero_wet_jet_mid", "galdero_wet_jet_hot", "galdero_wet_fan_warm", "galdero_wet_fan_mid", "galdero_wet_fan_hot" };
        private static readonly string[] TemplateNames = new string[ClassCount] { "GaldeRo-Dry-LowBypass", "GaldeRo-Dry-HighBypass", "GaldeRo-Dry-OldJet", "GaldeRo-Wet-Jet-Warm", "GaldeRo-Wet-Jet-Mid", "GaldeRo-Wet-Jet-Hot", "GaldeRo-Wet-Fan-Warm", "GaldeRo-Wet-Fan-Mid", "GaldeRo-Wet-Fan-Hot" };
        /// <summary>
        /// Cached module per class. An entry is null where the part has no module with that ID.
        /// </summary>
        private readonly PartModule[] _mods = new PartModule[ClassCount];
        /// <summary>
        /// Cached "throttle" controller per class. An entry is nulled whenever that class is newly
        /// selected, so PushLevel looks the controller up again.
        /// </summary>
        private readonly object[] _throttleCtrl = new object[ClassCount];
        private bool _scaleApplied;
        private float _scaleTick;
        /// <summary>
        /// Current nozzle opening fraction. ApplyScale passes it to PlumeRadiusLimited, and
        /// SyncScale updates it.
        /// </summary>
        private float _openFrac = 1f;
        private bool _wetPushed;
        private bool _dryPushed;
        private float _noPush;
        private bool _noPushWarned;
        private float _darkTick;
        /// <summary>
        /// Opening fraction at the last successful scale. The -1 start value guarantees SyncScale's
        /// first comparison sees a change.
        /// </summary>
        private float _scaleOpen = -1f;
        private bool _hazeOn = true;
        private string _sig = "";
        /// <summary>
        /// Last levels pushed. The -1 values are sentinels that force the first comparison in
        /// SetLevel to push.
        /// </summary>
        private double _wetLevel = -1.0;
        private double _dryLevel = -1.0;
        /// <summary>
        /// Bit 0 is the wet push result and bit 1 the dry push result. The -1 start value makes the
        /// first SetLevel always log.
        /// </summary>
        private int _pushState = -1;
        private bool _wetOn = true;
        private bool _allowWet = true;
        /// <summary>
        /// Desired enabled state per class. EnableOnly and SetLevel write it, and EnsureEnabled
        /// applies it.
        /// </summary>
        private readonly bool[] _wantOn = new bool[ClassCount];
        /// <summary>
        /// Enabled state per class as last applied successfully. It is meaningful only where _known
        /// is true.
        /// </summary>
        private readonly bool[] _isOn = new bool[ClassCount];
        /// <summary>
        /// False means the class's enabled state has not yet been confirmed, so EnsureEnabled will
        /// apply it again.
        /// </summary>
        private readonly bool[] _known = new bool[ClassCount];
        /// <summary>
        /// True once a zero level has been pushed to a module that is meant to be off. This limits
        /// that push to once per enable change.
        /// </summary>
        private readonly bool[] _darkPushed = new bool[ClassCount];
        private bool _enableLogged;
        private bool _hasAb = true;
        private bool _plumeShown = true;
        /// <summary>
        /// Values from the last repaint. The -1 start values force SetVisualState to paint on its
        /// first call.
        /// </summary>
        private double _visT7 = -1.0;
        private float _visGlow = -1f;
        private float _visFlick = -1f;
        private string _visNote = "还没着色";
        public const double DryFadeWithAb = 0.85;
        private Part _part;
        /// <summary>
        /// Caches the Waterfall assembly probe for the whole process. Available only sets _probed
        /// once and never clears it.
        /// </summary>
        private static bool _probed;
        private static bool _available;
        private bool _surgeOn;
        private float _surgePhase;
        private float _surgeStrength;
        private int _visWritten;

        /// <summary>
        /// Converts a plume radius in metres to a template scale against the 0.35 m reference
        /// nozzle. A radius of 0.35 gives 0.35×0.84/0.35 = 0.84. A radius of 1.0 gives 2.4, clamped
        /// to 1.6. A radius of 0.04 gives 0.096, raised to 0.12.
        /// </summary>
        public static double PlumeScale(double nozzleRadius)
        {
            // Zero, negative and tiny radii return 0 instead of MinScale. ApplyScale treats 0 as
            // "no usable plume" and stops.
            if (nozzleRadius <= 0.001)
            {
                return 0.0;
            }

            double scale = nozzleRadius * PlumeRadiusFactor / RefNozzleRadius;
            if (scale < MinScale)
            {
                scale = MinScale;
            }

            if (scale > MaxScale)
            {
                scale = MaxScale;
            }

            return scale;
        }

        /// <summary>
        /// Maps a class to its Waterfall moduleID. Out-of-range values fall back to the first entry
        /// instead of throwing.
        /// </summary>
        public static string ModuleIdOf(PlumeClass c)
        {
            int index = (int)c;
            if (index < 0 || index >= ClassCount)
            {
                return ModuleIds[0];
            }

            return ModuleIds[index];
        }

        /// <summary>
        /// Same ordinal lookup as ModuleIdOf, but into the template names. It is used only for
        /// display and logging.
        /// </summary>
        public static string TemplateOf(PlumeClass c)
        {
            int index = (int)c;
            if (index < 0 || index >= ClassCount)
            {
                return TemplateNames[0];
            }

            return TemplateNames[index];
        }

        /// <summary>
        /// Moves the wet class to match a live exit temperature. For example, a turbojet at 1900 K
        /// lies in [1850, 2000) and becomes WetJetMid. The call is ignored when detached, when
        /// afterburning is not allowed, or below 400 K, and nothing changes if the class is
        /// unchanged.
        /// </summary>
        public void SetHotState(double t7)
        {
            if (!Attached || !_allowWet || t7 < 400.0)
            {
                return;
            }

            PlumeClass plumeClass = ClassifyHot(_isTurbojet, t7);
            if (plumeClass == WetClass)
            {
                return;
            }

            WetClass = plumeClass;
            // Re-marks every module as unconfirmed, so the next SetLevel re-applies on/off states.
            // This includes switching off the previous wet class.
            EnableOnly(DryClass, plumeClass);
            // Clearing these flags and the wet level makes the next SetLevel push fresh levels
            // into the newly chosen modules.
            _wetPushed = false;
            _dryPushed = false;
            _wetLevel = -1.0;
            // Drops the cached controller of the new class so PushLevel resolves it from that
            // class's module.
            _throttleCtrl[(int)plumeClass] = null;
            try
            {
                Debug.Log("[GaldeRo] 羽流换档：" + TemplateOf(plumeClass) + "（实际加力出口 " + t7.ToString("F0") + " K）");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Temperature bands are half-open. For a turbojet, below 1850 K is Warm, 1850 up to but
        /// not including 2000 K is Mid, and 2000 K or more is Hot. For other engine kinds the cuts
        /// are 1900 and 2050 K, so 2050 K exactly is Hot.
        /// </summary>
        public static PlumeClass ClassifyHot(bool turbojet, double t7)
        {
            if (turbojet)
            {
                if (t7 < JetWarmCut)
                {
                    return PlumeClass.WetJetWarm;
                }
                if (t7 < JetHotCut)
                {
                    return PlumeClass.WetJetMid;
                }
                return PlumeClass.WetJetHot;
            }
            if (t7 < FanWarmCut)
            {
                return PlumeClass.WetFanWarm;
            }
            if (t7 < FanHotCut)
            {
                return PlumeClass.WetFanMid;
            }
            return PlumeClass.WetFanHot;
        }

        /// <summary>
        /// Chooses a class from design data alone. A null design is treated as a turbojet. Wet
        /// classes use the same bands as ClassifyHot. Dry classes depend on era for turbojets and
        /// on bypass ratio for other kinds.
        /// </summary>
        public static PlumeClass Classify(EngineDesignData d, bool wantWet)
        {
            bool isJet = d == null || d.Kind == EngineKind.Turbojet;
            if (wantWet)
            {
                // The default used when there is no afterburner data. It lands in Mid for both
                // engine kinds: 1900 is at least 1850 and below 2000 for jets, and at least 1900
                // and below 2050 for fans.
                double exitTemp = 1900.0;
                try
                {
                    if (d != null && d.Afterburner != null)
                    {
                        exitTemp = d.Afterburner.ExitTemp;
                    }
                }
                catch
                {
                }

                if (isJet)
                {
                    if (exitTemp < JetWarmCut)
                    {
                        return PlumeClass.WetJetWarm;
                    }
                    if (exitTemp < JetHotCut)
                    {
                        return PlumeClass.WetJetMid;
                    }
                    return PlumeClass.WetJetHot;
                }
                if (exitTemp < FanWarmCut)
                {
                    return PlumeClass.WetFanWarm;
                }
                if (exitTemp < FanHotCut)
                {
                    return PlumeClass.WetFanMid;
                }
                return PlumeClass.WetFanHot;
            }
            if (isJet)
            {
                // With a null design, EraYear returns 1970, so a null design falls through to
                // DryLow.
                if (EraYear(d) <= OldJetEraCut)
                {
                    return PlumeClass.DryOld;
                }
                return PlumeClass.DryLow;
            }
            double bpr = 0.0;
            try
            {
                bpr = d.BypassRatio();
            }
            catch
            {
            }

            // Written as a negated comparison so a NaN bypass ratio also falls to DryLow.
            if (!(bpr > HighBypassCut))
            {
                return PlumeClass.DryLow;
            }
            return PlumeClass.DryHigh;
        }

        /// <summary>
        /// Takes the first digits in the tech name, stopping once four have been collected. Four
        /// digits are read as a year; "jet1955" gives 1955. Exactly two digits get 1900 added;
        /// "t57" gives 1957. Any other count, a null design or a failure gives the default of 1970.
        /// </summary>
        private static int EraYear(EngineDesignData d)
        {
            try
            {
                if (d == null || d.Tech == null || string.IsNullOrEmpty(d.Tech.Name))
                {
                    return 1970;
                }

                string name = d.Tech.Name;
                string digits = "";
                int result;
                for (int i = 0; i < name.Length && digits.Length < 4; i++)
                {
                    if (name[i] >= '0' && name[i] <= '9')
                    {
                        digits += name[i];
                    }
                }

                if (digits.Length == 4 && int.TryParse(digits, out result))
                {
                    return result;
                }

                if (digits.Length == 2 && int.TryParse(digits, out result))
                {
                    return 1900 + result;
                }
            }
            catch
            {
            }

            return 1970;
        }

        /// <summary>
        /// Looks for a loaded assembly named "Waterfall" on the first call only. Later calls return
        /// the cached answer, and a failed scan is cached as false.
        /// </summary>
        public static bool Available()
        {
            if (_probed)
            {
                return _available;
            }

            _probed = true;
            try
            {
                for (int i = 0; i < AssemblyLoader.loadedAssemblies.Count; i++)
                {
                    AssemblyLoader.LoadedAssembly loadedAssembly = AssemblyLoader.loadedAssemblies[i];
                    if (loadedAssembly != null && loadedAssembly.assembly != null && loadedAssembly.assembly.GetName().Name == "Waterfall")
                    {
                        _available = true;
                        break;
                    }
                }
            }
            catch
            {
                _available = false;
            }

            return _available;
        }

        /// <summary>
        /// Returns the first ModuleWaterfallFX on the part whose moduleID field, read as text,
        /// equals moduleId. It returns null when nothing matches or any step throws.
        /// </summary>
        private static PartModule FindModule(Part part, string moduleId)
        {
            try
            {
                if (part.Modules == null)
                {
                    return null;
                }

                for (int i = 0; i < part.Modules.Count; i++)
                {
                    PartModule partModule = part.Modules[i];
                    if (partModule != null && partModule.moduleName == "ModuleWaterfallFX")
                    {
                        BaseField field = partModule.Fields["moduleID"];
                        if (((field != null) ? field.GetValue(partModule).ToString() : "") == moduleId)
                        {
                            return partModule;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private static bool ApplyOffsets(PartModule mod, Vector3 s, bool zeroPosition)
        {
            return ApplyOffsets(mod, s, s, zeroPosition);
        }

        /// <summary>
        /// Applies scales to every effect in a module. Effects named "refraction" get hazeS and all
        /// others get s. The template's own position and rotation offsets are read back and passed
        /// through, so that only the scale changes. With zeroPosition, the position is reset to
        /// zero instead.
        /// </summary>
        private static bool ApplyOffsets(PartModule mod, Vector3 s, Vector3 hazeS, bool zeroPosition)
        {
            bool result = false;
            IEnumerator enumerator = FxList(mod).GetEnumerator();
            {
                while (enumerator.MoveNext())
                {
                    object current = enumerator.Current;
                    try
                    {
                        Type type = current.GetType();
                        Vector3 fxScale = ((FxName(current) == "refraction") ? hazeS : s);
                        Vector3 position = Vector3.zero;
                        Vector3 rotation = Vector3.zero;
                        PropertyInfo positionProperty = type.GetProperty("TemplatePositionOffset", BindingFlags.Instance | BindingFlags.Public);
                        if (positionProperty != null)
                        {
                            position = (Vector3)positionProperty.GetValue(current, null);
                        }

                        PropertyInfo rotationProperty = type.GetProperty("TemplateRotationOffset", BindingFlags.Instance | BindingFlags.Public);
                        if (rotationProperty != null)
                        {
                            rotation = (Vector3)rotationProperty.GetValue(current, null);
                        }

                        if (zeroPosition)
                        {
                            position = Vector3.zero;
                        }

                        // The preferred path, which sets position, rotation and scale together.
                        // When no three-Vector3 overload exists, the code falls back to writing
                        // TemplateScaleOffset on its own.
                        MethodInfo applyOffsets = type.GetMethod("ApplyTemplateOffsets", BindingFlags.Instance | BindingFlags.Public, null, new Type[3]
                        {
                            typeof(Vector3),
                            typeof(Vector3),
                            typeof(Vector3)
                        }, null);
                        if (applyOffsets != null)
                        {
                            applyOffsets.Invoke(current, new object[3] { position, rotation, fxScale });
                            result = true;
                            continue;
                        }

                        PropertyInfo scaleProperty = type.GetProperty("TemplateScaleOffset", BindingFlags.Instance | BindingFlags.Public);
                        if (scaleProperty != null && scaleProperty.CanWrite)
                        {
                            scaleProperty.SetValue(current, fxScale, null);
                            result = true;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // True if at least one effect accepted a scale. ApplyScale uses this to decide whether
            // scaling has really happened.
            return result;
        }

        /// <summary>
        /// Debug text showing the scale of the module's first effect only. Other effects in the
        /// same module are not checked.
        /// </summary>
        public static string DescribeScale(Part part, string moduleId)
        {
            PartModule partModule = FindModule(part, moduleId);
            if (partModule == null)
            {
                return moduleId + "：没有这个模块";
            }

            IList list = FxList(partModule);
            if (list == null || list.Count == 0)
            {
                return moduleId + "：FX 还没建";
            }

            try
            {
                object fx = list[0];
                PropertyInfo scaleProperty = fx.GetType().GetProperty("TemplateScaleOffset", BindingFlags.Instance | BindingFlags.Public);
                if (scaleProperty == null)
                {
                    return moduleId + "：没有 TemplateScaleOffset";
                }

                Vector3 scale = (Vector3)scaleProperty.GetValue(fx, null);
                return $"{moduleId}：缩放 {scale.x:F3}/{scale.y:F3}/{scale.z:F3}";
            }
            catch (Exception ex)
            {
                return moduleId + "：读不出（" + ex.Message + "）";
            }
        }

        /// <summary>
        /// Forces a class's throttle controller to a level. It first switches the controller to
        /// override mode using SetOverride(bool) or else the _overridden field. It then writes the
        /// value with Set(float), or else an overrideValue property, or else an _overrideValue
        /// field, whichever exists. False makes SetLevel retry on its next call.
        /// </summary>
        private bool PushLevel(PartModule mod, PlumeClass cls, double level)
        {
            if (mod == null)
            {
                return false;
            }

            int index = (int)cls;
            object ctrl = _throttleCtrl[index];
            // A failed lookup leaves the cache null, so the search is repeated on every call until
            // the controller appears.
            if (ctrl == null)
            {
                ctrl = FindController(mod, "throttle");
                _throttleCtrl[index] = ctrl;
            }

            if (ctrl == null)
            {
                return false;
            }

            try
            {
                Type type = ctrl.GetType();
                MethodInfo setOverride = type.GetMethod("SetOverride", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[1] { typeof(bool) }, null);
                if (setOverride != null)
                {
                    setOverride.Invoke(ctrl, new object[1] { true });
                }
                else
                {
                    SetField(type, ctrl, "_overridden", true);
                }

                MethodInfo setValue = type.GetMethod("Set", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[1] { typeof(float) }, null);
                if (setValue != null)
                {
                    setValue.Invoke(ctrl, new object[1] { (float)level });
                }
                else
                {
                    PropertyInfo overrideProperty = type.GetProperty("overrideValue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (overrideProperty != null && overrideProperty.CanWrite)
                    {
                        overrideProperty.SetValue(ctrl, (float)level, null);
                    }
                    else
                    {
                        SetField(type, ctrl, "_overrideValue", (float)level);
                    }
                }
            }
            catch (Exception ex)
            {
                Note = "灌比例失败：" + ex.Message;
                return false;
            }

            // Verifies the push through the controller's values array. When there is nothing to
            // read back, the push is counted as a success.
            double readBack = ReadFirstValue(ctrl);
            if (double.IsNaN(readBack))
            {
                return true;
            }

            // Allows a tolerance of 0.02. For example, pushing 0.50 and reading back 0.51
            // succeeds, while reading back 0.55 fails and triggers a re-push.
            return Math.Abs(readBack - level) <= 0.02;
        }

        /// <summary>
        /// Returns values[0] of the controller as a double, or NaN when the array is missing, empty
        /// or unreadable.
        /// </summary>
        private static double ReadFirstValue(object ctrl)
        {
            try
            {
                FieldInfo field = ctrl.GetType().GetField("values", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                Array values = ((field != null) ? (field.GetValue(ctrl) as Array) : null);
                if (values == null || values.Length < 1)
                {
                    return double.NaN;
                }

                return Convert.ToDouble(values.GetValue(0));
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Does nothing if the field does not exist, so the caller gets no sign that the write was
        /// skipped.
        /// </summary>
        private static void SetField(Type t, object o, string name, object v)
        {
            FieldInfo field = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                field.SetValue(o, v);
            }
        }

        /// <summary>
        /// Searches the "Controllers" list first and then "allControllers", returning the first
        /// controller whose name matches.
        /// </summary>
        private static object FindController(PartModule mod, string name)
        {
            object obj = PickController(ReadList(mod, "Controllers"), name);
            if (obj != null)
            {
                return obj;
            }

            return PickController(ReadList(mod, "allControllers"), name);
        }

        /// <summary>
        /// A property is used only when it yields a non-empty list. Otherwise a field with the same
        /// name is returned, even if that list is empty or null.
        /// </summary>
        private static IList ReadList(PartModule mod, string member)
        {
            try
            {
                Type type = mod.GetType();
                PropertyInfo property = type.GetProperty(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.CanRead && property.GetValue(mod, null) is IList result && result.Count > 0)
                {
                    return result;
                }

                FieldInfo field = type.GetField(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    return field.GetValue(mod) as IList;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Matches on a "name" property first and a "name" field second. The first match wins, and
        /// exceptions end the search with null.
        /// </summary>
        private static object PickController(IList list, string name)
        {
            if (list == null)
            {
                return null;
            }

            try
            {
                for (int i = 0; i < list.Count; i++)
                {
                    object obj = list[i];
                    if (obj == null)
                    {
                        continue;
                    }

                    Type type = obj.GetType();
                    PropertyInfo property = type.GetProperty("name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    string ctrlName = ((property != null) ? (property.GetValue(obj, null) as string) : null);
                    if (ctrlName == null)
                    {
                        FieldInfo field = type.GetField("name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        ctrlName = ((field != null) ? (field.GetValue(obj) as string) : null);
                    }

                    if (ctrlName == name)
                    {
                        return obj;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        public string Diag()
        {
            if (!Attached)
            {
                return "未挂";
            }

            // Status of the throttle controllers of the current wet and dry modules, used in log
            // lines.
            return "湿 " + DescribeController(_part, ModuleIdOf(WetClass), "throttle") + "｜干 " + DescribeController(_part, ModuleIdOf(DryClass), "throttle");
        }

        public string DescribeScaleText()
        {
            if (!Attached || _part == null)
            {
                return "羽流未挂";
            }

            return DescribeScale(_part, ModuleIdOf(DryClass)) + "｜" + DescribeScale(_part, ModuleIdOf(WetClass));
        }

        /// <summary>
        /// Reads the module's config field as a ConfigNode and lists the names of its CONTROLLER
        /// children, joined with "/". It reports counts and errors as text instead of throwing.
        /// </summary>
        public static string ConfControllerNames(Part part, string moduleId)
        {
            PartModule partModule = FindModule(part, moduleId);
            if (partModule == null)
            {
                return moduleId + "：没有模块";
            }

            try
            {
                FieldInfo field = partModule.GetType().GetField("config", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (!(((field != null) ? (field.GetValue(partModule) as ConfigNode) : null) is ConfigNode configNode))
                {
                    return moduleId + "：没有 config 节点";
                }

                ConfigNode[] nodes = configNode.GetNodes("CONTROLLER");
                if (nodes == null || nodes.Length == 0)
                {
                    return moduleId + "：cfg 里 0 个控制器";
                }

                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                for (int i = 0; i < nodes.Length; i++)
                {
                    if (i > 0)
                    {
                        stringBuilder.Append("/");
                    }

                    stringBuilder.Append(nodes[i].GetValue("name"));
                }

                return $"{moduleId}：{nodes.Length} 个（{stringBuilder}）";
            }
            catch (Exception ex)
            {
                return moduleId + "：读 config 抛了 " + ex.Message;
            }
        }

        private static void SetEnabled(PartModule mod, bool enabled)
        {
            ApplyEnabled(mod, enabled);
        }

        /// <summary>
        /// Calls SetEnabled on each effect in the module. It returns false when the module is null,
        /// has no FX list or has an empty list. EnsureEnabled treats a false result as "not applied
        /// yet" and tries again on a later call.
        /// </summary>
        private static bool ApplyEnabled(PartModule mod, bool enabled)
        {
            if (mod == null)
            {
                return false;
            }

            bool result = false;
            IEnumerator enumerator = FxList(mod).GetEnumerator();
            {
                while (enumerator.MoveNext())
                {
                    object current = enumerator.Current;
                    try
                    {
                        MethodInfo method = current.GetType().GetMethod("SetEnabled", BindingFlags.Instance | BindingFlags.Public);
                        if (method != null)
                        {
                            method.Invoke(current, new object[1] { enabled });
                            result = true;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the public FX property as a list. It returns null if the module is null, the
        /// property is absent or reading it fails.
        /// </summary>
        private static IList FxList(PartModule mod)
        {
            if (mod == null)
            {
                return null;
            }

            try
            {
                PropertyInfo property = mod.GetType().GetProperty("FX", BindingFlags.Instance | BindingFlags.Public);
                if (property == null)
                {
                    return null;
                }

                return property.GetValue(mod, null) as IList;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns -1 when the module or its FX list is missing, which tells it apart from an
        /// existing but empty list (0).
        /// </summary>
        public static int FxCount(Part part, string moduleId)
        {
            IList list = FxList(FindModule(part, moduleId));
            if (list == null)
            {
                return -1;
            }

            return list.Count;
        }

        /// <summary>
        /// One-line dump of a controller's override flag, override value and values[0], using "?"
        /// for members that could not be read.
        /// </summary>
        public static string DescribeController(Part part, string moduleId, string controllerName)
        {
            PartModule partModule = FindModule(part, moduleId);
            if (partModule == null)
            {
                return moduleId + "：没有这个模块";
            }

            object ctrl = FindController(partModule, controllerName);
            if (ctrl == null)
            {
                return moduleId + "：没有 " + controllerName + " 控制器";
            }

            Type type = ctrl.GetType();
            FieldInfo overriddenField = type.GetField("_overridden", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            PropertyInfo overrideProperty = type.GetProperty("overrideValue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            bool overridden = overriddenField != null && overriddenField.GetValue(ctrl) is bool && (bool)overriddenField.GetValue(ctrl);
            string overrideText = ((overrideProperty != null) ? Convert.ToString(overrideProperty.GetValue(ctrl, null)) : "?");
            string firstValue = "?";
            FieldInfo valuesField = type.GetField("values", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Array values = ((valuesField != null) ? (valuesField.GetValue(ctrl) as Array) : null);
            if (values != null && values.Length > 0)
            {
                object value = values.GetValue(0);
                firstValue = ((value is float f) ? f.ToString("F3") : Convert.ToString(value));
            }

            return $"{moduleId}/{controllerName}：override={overridden} 值={overrideText} values[0]={firstValue}";
        }

        /// <summary>
        /// Requires a non-null part and design. Module lookup is retried on each call until at
        /// least one module is found. The class, afterburner state and design signature are
        /// refreshed on every call.
        /// </summary>
        public void Sync(Part part, EngineDesignData d, bool wantWet)
        {
            if (part == null || d == null)
            {
                return;
            }

            // The part is stored even when Waterfall is missing, so later diagnostics can still
            // refer to it.
            _part = part;
            if (!Available())
            {
                Note = "未装 Waterfall，用自绘尾焰";
                return;
            }

            if (!_routed)
            {
                int found = 0;
                for (int i = 0; i < ClassCount; i++)
                {
                    _mods[i] = FindModule(part, ModuleIds[i]);
                    if (_mods[i] != null)
                    {
                        found++;
                    }
                }

                // Leaves Attached false and _routed unset, so the next Sync scans the part again.
                if (found == 0)
                {
                    Note = "cfg 里没有 ModuleWaterfallFX（补丁没生效或 Waterfall 版本不认 TEMPLATE？）";
                    return;
                }

                Attached = true;
                _routed = true;
                _scaleApplied = false;
                FoundModules = found;
                _part = part;
            }

            // The dry class is recomputed on every call. The wet class, which SetHotState moves
            // with the live exit temperature, is reset with the modules only when the design
            // signature changes or no scale has been applied yet.
            DryClass = Classify(d, wantWet: false);
            _isTurbojet = d.Kind == EngineKind.Turbojet;
            _design = d;
            _hasAb = d.Afterburner != null && d.Afterburner.Enabled;
            // Afterburner plumes are allowed only when the caller wants them and the design has an
            // enabled afterburner.
            bool allowWet = wantWet && d.Afterburner != null && d.Afterburner.Enabled;
            // A change in that permission clears the wet push state, so SetLevel re-pushes the wet
            // level or the zero level.
            if (allowWet != _allowWet)
            {
                _allowWet = allowWet;
                _wetOn = !allowWet;
                _wetLevel = -1.0;
                _wetPushed = false;
            }

            string sig;
            try
            {
                sig = DesignSignature.Of(d);
            }
            catch
            {
                sig = "";
            }

            // Also runs again while no module has accepted a scale. In that case ApplyScale is
            // repeated on every Sync until a module accepts.
            if (!_scaleApplied || sig != _sig)
            {
                WetClass = Classify(d, wantWet: true);
                ApplyScale(d);
                EnableOnly(DryClass, WetClass);
                _sig = sig;
                _wetLevel = -1.0;
                _dryLevel = -1.0;
                _wetPushed = false;
                _dryPushed = false;
                _throttleCtrl[(int)WetClass] = null;
                _throttleCtrl[(int)DryClass] = null;
            }
        }

        /// <summary>
        /// Works out the dry and wet radii for the current opening, converts them to template
        /// scales, and writes them into every found module. Wet classes get ScaleRWet and dry
        /// classes get ScaleR. Any failure is recorded in Note instead of being thrown.
        /// </summary>
        private void ApplyScale(EngineDesignData d)
        {
            try
            {
                double dryR = GaldeRoMeshBuilder.PlumeRadiusLimited(d, ab: false, _openFrac);
                double wetR = GaldeRoMeshBuilder.PlumeRadiusLimited(d, ab: true, _openFrac);
                // Each radius falls back to the other, so a design with only one usable radius
                // still gets scaled. When both are unusable the method returns without touching
                // any module.
                if (dryR <= 0.001)
                {
                    dryR = wetR;
                }

                if (wetR <= 0.001)
                {
                    wetR = dryR;
                }

                if (wetR <= 0.001)
                {
                    return;
                }

                ScaleR = PlumeScale(dryR);
                ScaleRWet = PlumeScale(wetR);
                // For example, dryR 0.35 gives ScaleR 0.84 and ScaleL 0.35 × 25 × 0.84 = 7.35 m.
                ScaleL = dryR * 25 * ScaleR;
                if (ScaleR <= 0.0)
                {
                    return;
                }

                // The haze radius follows the core nozzle exit, not the plume radius. For example,
                // an exit radius of 0.5 m gives hazeR 0.425, so wet haze scales by 0.425/0.6 ≈
                // 0.71 and dry haze by 0.425/0.7 ≈ 0.61.
                double hazeR = GaldeRoMeshBuilder.NozzleExitRadius(d) * HazeRadiusFactor;
                HazeRadius = hazeR;
                double wetHazeScale = ((hazeR > 0.001) ? (hazeR / WetHazeAuthoredR) : ScaleR);
                HazeScale = wetHazeScale;
                bool applied = false;
                for (int i = 0; i < ClassCount; i++)
                {
                    if (_mods[i] != null)
                    {
                        double scale = (IsWetClass((PlumeClass)i) ? ScaleRWet : ScaleR);
                        double authoredR = (IsWetClass((PlumeClass)i) ? WetHazeAuthoredR : DryHazeAuthoredR);
                        double hazeScale = ((hazeR > 0.001) ? (hazeR / authoredR) : scale);
                        applied |= ApplyOffsets(_mods[i], new Vector3((float)scale, (float)scale, (float)scale), new Vector3((float)hazeScale, (float)hazeScale, (float)hazeScale), zeroPosition: false);
                    }
                }

                // Records success only if some effect accepted a scale. The opening fraction is
                // stored only on success, so a failed attempt keeps SyncScale retrying.
                _scaleApplied = applied;
                _scaleTick = Time.time;
                if (applied)
                {
                    _scaleOpen = _openFrac;
                }

                Note = string.Format("干喷口 {0:F2} m / 加力出口 {1:F2} m｜模板缩放 {2:F2} / {3:F2}｜热浪半径 {4:F2} m（按核心喷口×{5:F2}，干/湿各按自己模板的 {6:F2}/{7:F2} 归一）", dryR, wetR, ScaleR, ScaleRWet, hazeR, HazeRadiusFactor, DryHazeAuthoredR, WetHazeAuthoredR);
            }
            catch (Exception ex)
            {
                Note = "缩放失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Follows a changing nozzle opening. The call returns for a null design or a converging
        /// nozzle, so those designs are only rescaled through Sync.
        /// </summary>
        private void SyncScale(EngineDesignData d, double throttle, double abFrac)
        {
            if (d == null || d.Nozzle == NozzleKind.Converging)
            {
                return;
            }

            double throttleNow = throttle;
            ModuleGaldeRoEngine engine = _engine;
            if (engine == null && _part != null)
            {
                engine = _part.FindModuleImplementing<ModuleGaldeRoEngine>();
                _engine = engine;
            }

            if (engine != null)
            {
                // When the engine module is found, its ConvertedSpeedNow replaces the throttle
                // argument as the input to the opening calculation.
                throttleNow = engine.ConvertedSpeedNow;
            }

            float open = (float)NozzleVisual.OpenFor(GaldeRoMeshBuilder.NozzleExitRadius(d), throttleNow, abFrac, d.Nozzle == NozzleKind.ConvergingDiverging, d.Nozzle != NozzleKind.Converging, d.PetalLengthFrac);
            // Rescales when the opening moved by 0.02 or more, when more than one second has
            // passed since the last scale, or when no scale has been applied yet. The one-second
            // rule means rescaling happens at least once a second while SetLevel keeps running.
            bool due = Time.time - _scaleTick > 1f;
            if (!(Math.Abs(open - _scaleOpen) >= 0.02) && !due && _scaleApplied)
            {
                return;
            }

            _openFrac = open;
            ApplyScale(d);
        }

        /// <summary>
        /// Depends on the enum order shared with ModuleIds, where ordinals 0–2 are dry and 3 and
        /// above are wet.
        /// </summary>
        public static bool IsWetClass(PlumeClass c)
        {
            return (int)c >= 3;
        }

        /// <summary>
        /// Wants only the given dry class on, plus the wet class if afterburning is allowed. Every
        /// module is marked unconfirmed so EnsureEnabled re-applies all nine states.
        /// </summary>
        private void EnableOnly(PlumeClass dry, PlumeClass wet)
        {
            for (int i = 0; i < ClassCount; i++)
            {
                _wantOn[i] = i == (int)dry || (i == (int)wet && _allowWet);
                _known[i] = false;
                _darkPushed[i] = false;
            }
        }

        /// <summary>
        /// Applies each module's wanted state where it is unconfirmed or different from the last
        /// applied state. It returns true while any module still refuses, typically because its FX
        /// list is still empty.
        /// </summary>
        private bool EnsureEnabled()
        {
            bool result = false;
            for (int i = 0; i < ClassCount; i++)
            {
                PartModule partModule = _mods[i];
                if (partModule != null && (!_known[i] || _isOn[i] != _wantOn[i]))
                {
                    if (ApplyEnabled(partModule, _wantOn[i]))
                    {
                        _known[i] = true;
                        _isOn[i] = _wantOn[i];
                        _darkPushed[i] = false;
                    }
                    else
                    {
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The per-frame driver. It clamps the inputs, works out the dry level, makes sure the
        /// right modules are on, follows the nozzle scale, pushes zero to modules that are off,
        /// pushes the wet and dry levels when they change, and logs push results and failures.
        /// </summary>
        public void SetLevel(double abFrac, double throttle)
        {
            if (!Attached)
            {
                return;
            }

            abFrac = Clamp01(abFrac);
            throttle = Clamp01(throttle);
            // With an afterburner, the dry plume fades as the afterburner rises. For example,
            // throttle 1 and abFrac 0.5 give 1 × (1 − 0.85 × 0.5) = 0.575.
            double dryLevel = DryLevel(_design, throttle, abFrac);
            if (_design == null || _design.Afterburner == null || !_design.Afterburner.Enabled)
            {
                // Without an afterburner, the dry module shows a faint level from HazeLevel
                // instead. Full throttle gives 0.35.
                dryLevel = HazeLevel(throttle);
            }

            // The wet module counts as on only above 2% afterburner, so tiny abFrac values leave
            // it off.
            bool wetOn = _allowWet && abFrac > 0.02;
            _wetOn = wetOn;
            _wantOn[(int)WetClass] = wetOn;
            _wantOn[(int)DryClass] = true;
            if (EnsureEnabled() && !_enableLogged)
            {
                _enableLogged = true;
                Debug.Log("[GaldeRo] 羽流模块开关还没落地（FX 表为空＝还没 Start），继续重试｜" + Diag());
            }

            SyncScale(_design, throttle, abFrac);
            // At most once every half second, each module that should be off gets a single
            // zero-level push. The _darkPushed flag stops repeats until EnableOnly or
            // EnsureEnabled clears it.
            if (Time.time - _darkTick > 0.5f)
            {
                _darkTick = Time.time;
                for (int i = 0; i < ClassCount; i++)
                {
                    if (!_wantOn[i] && _mods[i] != null && !_darkPushed[i] && PushLevel(_mods[i], (PlumeClass)i, 0.0))
                    {
                        _darkPushed[i] = true;
                    }
                }
            }

            // With afterburning disallowed, the current wet class is held at zero. The zero push
            // is repeated until it succeeds.
            if (!_allowWet)
            {
                if (_wetLevel != 0.0 || !_wetPushed)
                {
                    _wetLevel = 0.0;
                    _wetPushed = PushLevel(_mods[(int)WetClass], WetClass, 0.0);
                }
            }
            else if (Math.Abs(abFrac - _wetLevel) > 0.01 || !_wetPushed)
            {
                _wetLevel = abFrac;
                _wetPushed = PushLevel(_mods[(int)WetClass], WetClass, abFrac);
            }

            if (Math.Abs(dryLevel - _dryLevel) > 0.01 || !_dryPushed)
            {
                _dryLevel = dryLevel;
                _dryPushed = PushLevel(_mods[(int)DryClass], DryClass, dryLevel);
            }

            int pushState = (_wetPushed ? 1 : 0) | (_dryPushed ? 2 : 0);
            if (pushState != _pushState)
            {
                _pushState = pushState;
                Debug.Log("[GaldeRo] 羽流灌入 湿=" + (_wetPushed ? "OK" : "未生效") + " 干=" + (_dryPushed ? "OK" : "未生效") + "｜" + Diag());
            }

            // Builds up time while the wet module is wanted but its push keeps failing. One
            // warning with the config's controller names is logged once 1.5 s has built up.
            if (wetOn && !_wetPushed)
            {
                _noPush += Time.deltaTime;
                if (_noPush > 1.5 && !_noPushWarned)
                {
                    _noPushWarned = true;
                    Debug.LogWarning("[GaldeRo] 加力羽流 1.5 秒还没灌进控制器｜" + Diag() + "｜" + ConfControllerNames(_part, ModuleIdOf(WetClass)));
                }
            }
        }

        public bool SetPlumeLayers(bool show)
        {
            return SetPlumeLayers(show, hazeOn: true);
        }

        /// <summary>
        /// Shows or hides the dry and wet plume effects. With hazeOn, "refraction" effects stay on
        /// even when hidden. The call returns true immediately when nothing changed. The new state
        /// is recorded only if some effect accepted it, so a failed call is tried again next time.
        /// </summary>
        public bool SetPlumeLayers(bool show, bool hazeOn)
        {
            if (!Attached)
            {
                return false;
            }

            if (show == _plumeShown && hazeOn == _hazeOn)
            {
                return true;
            }

            bool applied = ApplyPlumeLayers(_mods[(int)DryClass], show, hazeOn);
            // The wet module is touched only when afterburning is allowed or when hiding. This
            // means showing the plume never lights a disallowed wet module.
            if (_allowWet || !show)
            {
                applied = ApplyPlumeLayers(_mods[(int)WetClass], show, hazeOn) || applied;
            }

            if (applied)
            {
                _plumeShown = show;
                _hazeOn = hazeOn;
            }

            return applied;
        }

        private static bool ApplyPlumeLayers(PartModule mod, bool show)
        {
            return ApplyPlumeLayers(mod, show, hazeOn: true);
        }

        private static bool ApplyPlumeLayers(PartModule mod, bool show, bool hazeOn)
        {
            IList list = FxList(mod);
            if (list == null || list.Count == 0)
            {
                return false;
            }

            bool result = false;
            for (int i = 0; i < list.Count; i++)
            {
                object obj = list[i];
                if (obj == null)
                {
                    continue;
                }

                try
                {
                    // An effect stays enabled when the plume is shown, or when it is a
                    // "refraction" effect and haze is on.
                    bool enable = show || (FxName(obj) == "refraction" && hazeOn);
                    MethodInfo method = obj.GetType().GetMethod("SetEnabled", BindingFlags.Instance | BindingFlags.Public);
                    if (method != null)
                    {
                        method.Invoke(obj, new object[1] { enable });
                        result = true;
                    }
                }
                catch
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Reads an effect's name field. Null is returned when the field is missing or unreadable,
        /// which never matches "refraction".
        /// </summary>
        private static string FxName(object fx)
        {
            try
            {
                FieldInfo field = fx.GetType().GetField("name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null)
                {
                    return null;
                }

                return field.GetValue(fx) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Stores the surge state. The phase is wrapped into [0, 1), so 1.3 becomes 0.3, and the
        /// strength is clamped. Switching the surge on or off clears _visT7 to force a repaint.
        /// </summary>
        public void SetSurge(bool active, double phase01, double strength)
        {
            bool changed = active != _surgeOn;
            _surgeOn = active;
            _surgePhase = (active ? ((float)(phase01 - Math.Floor(phase01))) : 0f);
            _surgeStrength = (active ? ((float)Clamp01(strength)) : 0f);
            if (changed)
            {
                _visT7 = -1.0;
            }
        }

        /// <summary>
        /// A pulse over one phase cycle. It rises linearly over 0–0.45, falls back to 0 by 0.7, and
        /// stays dark until 1. For example, phase 0.225 or 0.575 at strength 1 gives 0.5, and phase
        /// 0.3 gives about 0.67.
        /// </summary>
        public static float Flicker(double phase01, double strength)
        {
            float phase = (float)(phase01 - Math.Floor(phase01));
            float a;
            if (phase < 0.45f)
            {
                a = phase / 0.45f;
            }
            else if (phase < 0.7f)
            {
                a = 1f - (phase - 0.45f) / 0.25f;
            }
            else
            {
                a = 0f;
            }

            return Mathf.Clamp01(a) * (float)Clamp01(strength);
        }

        private float SurgeFlicker()
        {
            if (!_surgeOn)
            {
                return 0f;
            }

            return Flicker(_surgePhase, _surgeStrength);
        }

        /// <summary>
        /// Works out the tints, adds the surge effect, and repaints only when something moved
        /// enough. The first call always paints because of the -1 sentinels.
        /// </summary>
        public void SetVisualState(double t7, double thrustN, double refThrustN)
        {
            if (Attached)
            {
                Colors(t7, thrustN, refThrustN, out var start, out var end, out var glow, out var tNorm);
                float flicker = SurgeFlicker();
                if (flicker > 0.001f)
                {
                    // At full flicker, glow grows by up to 2.35×. The start tint moves toward pale
                    // white and the end tint toward orange, each by up to 60%.
                    glow *= 1f + 1.35f * flicker;
                    start = Color.Lerp(start, new Color(1f, 0.97f, 0.9f), 0.6f * flicker);
                    end = Color.Lerp(end, new Color(1f, 0.52f, 0.18f), 0.6f * flicker);
                }

                // Thresholds are 8 K of temperature, 0.02 of glow and 0.04 of flicker. Written as
                // negated comparisons, so a NaN input also triggers a repaint.
                if (!(Math.Abs(t7 - _visT7) < 8.0) || !(Math.Abs(glow - _visGlow) < 0.02) || !(Math.Abs(flicker - _visFlick) < 0.04))
                {
                    _visT7 = t7;
                    _visGlow = glow;
                    _visFlick = flicker;
                    int painted = 0;
                    for (int i = 0; i < _mods.Length; i++)
                    {
                        // Only modules confirmed as on are tinted. A module that turns on later is
                        // tinted at the next repaint.
                        if (_known[i] && _isOn[i])
                        {
                            painted += Paint(FxList(_mods[i]), start, end);
                        }
                    }

                    _visWritten = painted;
                    _visNote = $"T7 {t7:F0} K → 温度档 {tNorm:F2}｜亮 {glow:F2}×｜着色 {painted} 个渲染体";
                }
            }
        }

        /// <summary>
        /// Maps 750–2050 K onto norm 0–1. For example, 1400 K gives 0.5, which is about 91% of the
        /// way from warm orange to light amber. Above norm 0.55 the tints blend toward blue; 1900 K
        /// gives norm ≈ 0.885 and a blue blend of ≈ 0.74.
        /// </summary>
        public static void Colors(double t7, double thrustN, double refThrustN, out Color start, out Color end, out float glow, out float tNorm)
        {
            float norm = (float)Clamp01((t7 - 750.0) / 1300.0);
            tNorm = norm;
            start = Color.Lerp(new Color(1f, 0.7f, 0.28f), new Color(1f, 0.88f, 0.62f), Mathf.Clamp01(norm / 0.55f));
            end = Color.Lerp(new Color(0.95f, 0.42f, 0.16f), new Color(0.78f, 0.62f, 0.86f), Mathf.Clamp01(norm / 0.55f));
            if (norm > 0.55f)
            {
                float t = Mathf.Clamp01((norm - 0.55f) / 0.45f);
                start = Color.Lerp(start, new Color(0.8f, 0.86f, 1f), t);
                end = Color.Lerp(end, new Color(0.46f, 0.36f, 1f), t);
            }

            // A floor of 1 N on the reference avoids division by zero. Glow runs from 0.75 at zero
            // thrust to 1.6 at or above the reference.
            double refThrust = ((refThrustN > 1.0) ? refThrustN : 1.0);
            glow = 0.75f + 0.85f * (float)Clamp01(thrustN / refThrust);
            // Unity's Color times float scales all four channels, so alpha is multiplied by glow
            // as well.
            start *= glow;
            end *= glow;
        }

        public static string DescribeColor(double t7, double thrustN, double refThrustN)
        {
            Colors(t7, thrustN, refThrustN, out Color start, out Color end, out float glow, out _);
            // The blue-to-red ratio of the start tint is a quick check of how blue the plume is.
            // It is 0 when red is near zero.
            double blueRed = ((start.r > 0.0001) ? (start.b / start.r) : 0.0);
            return $"T7 {t7:F0} K：起 {start.r:F2},{start.g:F2},{start.b:F2} 尾 {end.r:F2},{end.g:F2},{end.b:F2}｜亮 {glow:F2}×｜蓝红比 {blueRed:F2}";
        }

        public string VisualNote => _visNote;

        /// <summary>
        /// Writes _StartTint and _EndTint on each material in an effect's effectRendererMaterials
        /// list. It returns how many materials had at least one of these properties, and any effect
        /// that throws is skipped.
        /// </summary>
        private static int Paint(IList fxList, Color start, Color end)
        {
            if (fxList == null)
            {
                return 0;
            }

            int count = 0;
            foreach (object fx in fxList)
            {
                if (fx == null)
                {
                    continue;
                }

                try
                {
                    FieldInfo field = fx.GetType().GetField("effectRendererMaterials", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    IList list = ((field != null) ? (field.GetValue(fx) as IList) : null);
                    if (list == null)
                    {
                        continue;
                    }

                    foreach (object item in list)
                    {
                        Material material = item as Material;
                        if (material == null)
                        {
                            continue;
                        }

                        bool tinted = false;
                        if (material.HasProperty("_StartTint"))
                        {
                            material.SetColor("_StartTint", start);
                            tinted = true;
                        }

                        if (material.HasProperty("_EndTint"))
                        {
                            material.SetColor("_EndTint", end);
                            tinted = true;
                        }

                        if (tinted)
                        {
                            count++;
                        }
                    }
                }
                catch
                {
                }
            }

            return count;
        }

        private static double Clamp01(double v)
        {
            if (v < 0.0)
            {
                return 0.0;
            }

            if (v > 1.0)
            {
                return 1.0;
            }

            return v;
        }

        /// <summary>
        /// Returns 0 when there is no enabled afterburner, and SetLevel then uses HazeLevel
        /// instead. Otherwise it clamps both inputs, and the dry level falls to 15% of throttle at
        /// full afterburner. For example, throttle 0.8 and abFrac 1 give 0.12.
        /// </summary>
        public static double DryLevel(EngineDesignData d, double throttle, double abFrac)
        {
            if (d == null || d.Afterburner == null || !d.Afterburner.Enabled)
            {
                return 0.0;
            }

            if (throttle < 0.0)
            {
                throttle = 0.0;
            }

            if (throttle > 1.0)
            {
                throttle = 1.0;
            }

            if (abFrac < 0.0)
            {
                abFrac = 0.0;
            }

            if (abFrac > 1.0)
            {
                abFrac = 1.0;
            }

            return throttle * (1.0 - DryFadeWithAb * abFrac);
        }

        /// <summary>
        /// A level that rises sublinearly and tops out at 0.35. For example, throttle 0.5 gives
        /// 0.35 × 0.5^0.8 ≈ 0.20.
        /// </summary>
        public static double HazeLevel(double throttle)
        {
            if (throttle < 0.0)
            {
                throttle = 0.0;
            }

            if (throttle > 1.0)
            {
                throttle = 1.0;
            }

            return 0.35 * Math.Pow(throttle, 0.8);
        }

        public void Toggle(bool wet)
        {
        }

        /// <summary>
        /// Long status line with attach state, template names, scale, equivalent length and the
        /// latest Note.
        /// </summary>
        public string Describe()
        {
            if (!Available())
            {
                return "Waterfall：未安装（没有羽流）";
            }

            return $"Waterfall：{(Attached ? "已挂" : "未挂")}｜干={TemplateOf(DryClass)}｜加力={TemplateOf(WetClass)}｜缩放 {ScaleR:F2}｜等效羽流 {ScaleL:F1} m｜{Note}";
        }

        /// <summary>
        /// Compact status that puts the equivalent plume length and the dry scale first.
        /// </summary>
        public string Short()
        {
            if (!Available())
            {
                return "没有 Waterfall";
            }

            if (!Attached)
            {
                return "未挂上（看日志）";
            }

            return $"{ScaleL:F1} m｜{ScaleR:F2}×";
        }
    }
}
