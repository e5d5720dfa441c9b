/*
 * Holds one engine design as public fields with default values, derives sizes from them (effective
 * length, core inlet and engine-face diameter, bypass ratio), and converts the whole design to and
 * from a ConfigNode tree. Save writes flat keys plus one child node per part (FAN, LPC, HPC, HPT,
 * IPT, LPT, BURNER, AFTERBURNER, INTAKE), and Load reads the same names back. When a key is
 * missing or fails to parse, Load keeps a default instead. Load also compares the stored schema
 * number with SchemaVersion and sets MigrationNote when they differ. Clone copies the design and
 * gives the copy new Fan, Burner and Afterburner objects plus the results of each stage spec's and
 * the intake's own Clone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GaldeRo.Core
{
    public class EngineDesignData
    {
        public string DesignName = "JF-1";
        public EngineKind Kind = EngineKind.Turbofan;

        /// <summary>
        /// Looked up by name through TechLevel.Get each time Tech is read; it is saved and loaded
        /// as plain text.
        /// </summary>
        public string TechName = "1970s";

        /// <summary>
        /// EngineGeometry uses this as the lower bound for the inlet radius. EngineFaceDiameter
        /// falls back to 70 percent of it when there is neither a fan nor a core diameter.
        /// </summary>
        public double InletDiameter = 1.0;

        /// <summary>
        /// Read only when LengthAuto is false; EffectiveLength then raises anything below 0.4 to
        /// 0.4.
        /// </summary>
        public double Length = 3.0;

        /// <summary>
        /// When true, EffectiveLength ignores Length and uses EngineLength.Estimate instead.
        /// </summary>
        public bool LengthAuto = true;

        public FanSpec Fan = new FanSpec();
        /// <summary>
        /// Name, Stages and TipDiameter of these defaults are what LoadComp and LoadTurb keep when
        /// a part node or those keys are missing; other fields take fixed fallbacks there.
        /// </summary>
        public CompressorSpec Lpc = new CompressorSpec { Name = "LPC", Stages = 2, TipDiameter = 0.62, Shaft = 1 };
        public CompressorSpec Hpc = new CompressorSpec { Name = "HPC", Stages = 8, TipDiameter = 0.50, Shaft = 2 };
        public TurbineSpec Hpt = new TurbineSpec { Name = "HPT", Stages = 1, TipDiameter = 0.55, Shaft = 2 };
        /// <summary>
        /// With zero stages EngineGeometry sets HasIpt to false, and this spec adds nothing to the
        /// turbine stage count used for the nozzle radius.
        /// </summary>
        public TurbineSpec Ipt = new TurbineSpec { Name = "IPT", Stages = 0, TipDiameter = 0.58, Shaft = 2 };
        public TurbineSpec Lpt = new TurbineSpec { Name = "LPT", Stages = 3, TipDiameter = 0.62, Shaft = 1 };
        public BurnerSpec Burner = new BurnerSpec();
        public AfterburnerSpec Afterburner = new AfterburnerSpec();

        public IntakeSpec Intake = new IntakeSpec();

        /// <summary>
        /// Stored as an integer string; a fractional value in a file is truncated by the int cast
        /// in Load.
        /// </summary>
        public int ShaftCount = 2;

        /// <summary>
        /// Zero leaves the nacelle radius to EngineGeometry's own minimum; a positive value can
        /// only widen it, never shrink it below that minimum.
        /// </summary>
        public double NacelleDiameter;

        /// <summary>
        /// Zero means CoreInletD derives the diameter from the compressor tip diameters instead.
        /// </summary>
        public double CoreInletDiameter;

        public double DesignMach;

        public double DesignAlt;

        /// <summary>
        /// Any positive value replaces the diameter-based estimate in BypassRatio, but only when
        /// HasFan is true.
        /// </summary>
        public double OverrideBpr;

        public NozzleKind Nozzle = NozzleKind.Converging;
        public bool ThrustVectoring;
        public double GimbalMaxDeg = 15.0;
        /// <summary>
        /// Written only when positive, so a zero or negative count comes back from Load as 0.
        /// </summary>
        public int PetalCount;
        /// <summary>
        /// Saved only when it differs from 1 by more than 1e-9; Load's default of 1.0 restores the
        /// omitted value.
        /// </summary>
        public double PetalLengthFrac = 1.0;
        public bool VectorPitch = true;
        public bool VectorYaw = true;
        public bool VectorRoll;
        /// <summary>
        /// Saved and loaded as the enum's integer value, not its name.
        /// </summary>
        public ControlKind Control = ControlKind.Mechanical;

        public DetailLevel Detail = DetailLevel.Medium;
        public double SoundGain = 1.0;
        public bool ForceOwnBaseSound;
        public double IdleThrustFrac;

        public double IdleN2Pct;

        /// <summary>
        /// Never below 0.4: a manual Length of 0.2 gives 0.4, and an automatic estimate under 0.4
        /// is raised the same way.
        /// </summary>
        public double EffectiveLength
        {
            get
            {
                if (!LengthAuto)
                {
                    return Length > 0.4 ? Length : 0.4;
                }
                double est = EngineLength.Estimate(this);
                return est < 0.4 ? 0.4 : est;
            }
        }

        public TechLevel Tech
        {
            get { return TechLevel.Get(TechName); }
        }

        /// <summary>
        /// A turbofan with a zero or negative fan diameter counts as fanless, so BypassRatio
        /// returns 0 and EngineFaceDiameter falls back to the core.
        /// </summary>
        public bool HasFan
        {
            get { return Kind == EngineKind.Turbofan && Fan.Diameter > 0; }
        }

        /// <summary>
        /// With no explicit diameter it takes the larger tip diameter among compressors that have
        /// stages; the defaults give max(0.62, 0.50) = 0.62, and with both at zero stages it
        /// returns 0.
        /// </summary>
        public double CoreInletD
        {
            get
            {
                if (CoreInletDiameter > 0)
                {
                    return CoreInletDiameter;
                }
                double lpc = Lpc.Stages > 0 ? Lpc.TipDiameter : 0.0;
                double hpc = Hpc.Stages > 0 ? Hpc.TipDiameter : 0.0;
                return Math.Max(lpc, hpc);
            }
        }

        /// <summary>
        /// Treats the ring between fan and core as bypass area relative to core area: fan 1.0 and
        /// core 0.62 give (1.0 - 0.3844) / 0.3844 ≈ 1.60.
        /// </summary>
        public double BypassRatio()
        {
            if (!HasFan)
            {
                return 0.0;
            }
            if (OverrideBpr > 0)
            {
                return OverrideBpr;
            }
            double dFan = Fan.Diameter;
            // Capping the core at 95 percent of the fan keeps the ratio positive; a core as large
            // as the fan yields (1 - 0.9025) / 0.9025 ≈ 0.108.
            double dCore = Math.Min(CoreInletD, dFan * 0.95);
            if (dCore <= 0)
            {
                return 0.0;
            }
            return Math.Max((dFan * dFan - dCore * dCore) / (dCore * dCore), 0.0);
        }

        /// <summary>
        /// Uses the fan diameter when there is a fan, otherwise the core inlet diameter, and only
        /// when both are missing a size derived from the inlet.
        /// </summary>
        public double EngineFaceDiameter()
        {
            if (HasFan)
            {
                return Fan.Diameter;
            }
            double c = CoreInletD;
            // Example: no fan, no core and InletDiameter 1.0 give 0.7; the 0.05 floor takes over
            // once InletDiameter is below about 0.0714.
            return c > 0 ? c : Math.Max(InletDiameter * 0.7, 0.05);
        }

        public double EngineFaceArea()
        {
            // Circle area from the face diameter; a diameter of 1.0 gives about 0.785.
            double d = EngineFaceDiameter();
            return Math.PI * 0.25 * d * d;
        }

        public double EngineFaceMach()
        {
            // A null Intake hands null to IntakeSolver.FaceMachOf rather than a resolved spec.
            return IntakeSolver.FaceMachOf(Intake != null ? Intake.Resolved() : null);
        }

        public EngineDesignData Clone()
        {
            // MemberwiseClone copies every field, including LoadedSchema and MigrationNote, but
            // the part objects are still shared at this point, so each one is replaced below.
            EngineDesignData d = (EngineDesignData)MemberwiseClone();
            d.Fan = new FanSpec
            {
                Diameter = Fan.Diameter,
                Stages = Fan.Stages,
                HubTipRatio = Fan.HubTipRatio,
                PressureRatio = Fan.PressureRatio,
                Shaft = Fan.Shaft,
                BladeCount = Fan.BladeCount,
                GearRatio = Fan.GearRatio,
                GearEta = Fan.GearEta,
            };

            d.Lpc = Lpc.Clone();
            d.Hpc = Hpc.Clone();
            d.Hpt = Hpt.Clone();
            d.Ipt = Ipt.Clone();
            d.Lpt = Lpt.Clone();
            d.Burner = new BurnerSpec
            {
                Kind = Burner.Kind,
                Length = Burner.Length,
                ExitTemp = Burner.ExitTemp,
                DpRatio = Burner.DpRatio,
                EtaComb = Burner.EtaComb,
                LinerLd = Burner.LinerLd,
                CanCount = Burner.CanCount,
            };

            d.Afterburner = new AfterburnerSpec
            {
                Enabled = Afterburner.Enabled,
                ExitTemp = Afterburner.ExitTemp,
                FuelRatio = Afterburner.FuelRatio,
                Kind = Afterburner.Kind,
                AutoLight = Afterburner.AutoLight,
                LightThrottle = Afterburner.LightThrottle,
                Length = Afterburner.Length,
            };

            // A null Intake on the source becomes a fresh default IntakeSpec on the copy.
            d.Intake = Intake != null ? Intake.Clone() : new IntakeSpec();
            return d;
        }

        /// <summary>
        /// Save writes this as the schema key; Load compares the stored number against it to choose
        /// a MigrationNote.
        /// </summary>
        public const int SchemaVersion = 1;

        /// <summary>
        /// Stays 0 on a design built in code, and is 0 after Load when the file has no schema key.
        /// </summary>
        public int LoadedSchema { get; private set; }

        /// <summary>
        /// Set only by Load, and only when the stored schema is zero, negative, missing or above
        /// SchemaVersion.
        /// </summary>
        public string MigrationNote { get; private set; }

        /// <summary>
        /// Null when there is no note, so callers can skip the line entirely.
        /// </summary>
        public string MigrationLine
        {
            get
            {
                return string.IsNullOrEmpty(MigrationNote)
                    ? null
                    : Loc.T("存档版本：", "Save version: ") + MigrationNote;
            }
        }

        public const string NodeName = "GALDERO_DESIGN";
        /// <summary>
        /// Writes every scalar as an invariant-culture string under a fixed key and each part as a
        /// child node; the optional keys are left out only when they hold the value Load would
        /// default to anyway.
        /// </summary>
        public void Save(ConfigNode node)
        {
            node.SetValue("schema", SchemaVersion.ToString(), true);
            node.SetValue("name", DesignName, true);
            node.SetValue("kind", Kind.ToString(), true);
            node.SetValue("tech", TechName, true);
            node.SetValue("inletDiameter", F(InletDiameter), true);
            node.SetValue("nacelleDiameter", F(NacelleDiameter), true);
            node.SetValue("length", F(Length), true);
            node.SetValue("lengthAuto", LengthAuto ? "1" : "0", true);
            node.SetValue("coreInletDiameter", F(CoreInletDiameter), true);
            node.SetValue("shaftCount", ShaftCount.ToString(), true);
            node.SetValue("designMach", F(DesignMach), true);
            node.SetValue("designAlt", F(DesignAlt), true);
            node.SetValue("overrideBpr", F(OverrideBpr), true);
            node.SetValue("nozzle", Nozzle.ToString(), true);
            node.SetValue("vectoring", ThrustVectoring.ToString(), true);
            node.SetValue("gimbalMax", F(GimbalMaxDeg), true);
            if (PetalCount > 0)
            {
                node.SetValue("petalCount", PetalCount.ToString(), true);
            }

            if (Math.Abs(PetalLengthFrac - 1.0) > 1e-9)
            {
                node.SetValue("petalLen", F(PetalLengthFrac), true);
            }

            node.SetValue("vecPitch", VectorPitch.ToString(), true);
            node.SetValue("vecYaw", VectorYaw.ToString(), true);
            node.SetValue("vecRoll", VectorRoll.ToString(), true);
            node.SetValue("control", ((int)Control).ToString(), true);
            node.SetValue("detail", ((int)Detail).ToString(), true);
            node.SetValue("soundGain", F(SoundGain), true);
            // Flags here use two spellings, 1/0 and the bool's ToString; GetB reads both, but
            // forceOwnBase is read with GetD and so needs the numeric form.
            node.SetValue("forceOwnBase", ForceOwnBaseSound ? "1" : "0", true);
            node.SetValue("idleThrustFrac", F(IdleThrustFrac), true);
            node.SetValue("idleN2Pct", F(IdleN2Pct), true);

            ConfigNode fan = node.AddNode("FAN");
            fan.SetValue("diameter", F(Fan.Diameter), true);
            fan.SetValue("stages", Fan.Stages.ToString(), true);
            fan.SetValue("hubTip", F(Fan.HubTipRatio), true);
            fan.SetValue("pressureRatio", F(Fan.PressureRatio), true);
            fan.SetValue("shaft", Fan.Shaft.ToString(), true);
            fan.SetValue("bladeCount", Fan.BladeCount.ToString(), true);
            // A gear ratio is written only above 1.0001, and gearEta only alongside it; an
            // ungeared fan therefore loads back with ratio 1.0 and eta 0.
            if (Fan.GearRatio > 1.0001)
            {
                fan.SetValue("gearRatio", F(Fan.GearRatio), true);
                if (Fan.GearEta > 0)
                {
                    fan.SetValue("gearEta", F(Fan.GearEta), true);
                }
            }

            SaveComp(node, "LPC", Lpc);
            SaveComp(node, "HPC", Hpc);
            SaveTurb(node, "HPT", Hpt);
            SaveTurb(node, "IPT", Ipt);
            SaveTurb(node, "LPT", Lpt);
            ConfigNode b = node.AddNode("BURNER");
            b.SetValue("kind", Burner.Kind.ToString(), true);
            b.SetValue("length", F(Burner.Length), true);
            b.SetValue("exitTemp", F(Burner.ExitTemp), true);
            b.SetValue("dpRatio", F(Burner.DpRatio), true);
            b.SetValue("etaComb", F(Burner.EtaComb), true);
            b.SetValue("linerLd", F(Burner.LinerLd), true);
            b.SetValue("canCount", Burner.CanCount.ToString(), true);
            ConfigNode ab = node.AddNode("AFTERBURNER");
            ab.SetValue("enabled", Afterburner.Enabled.ToString(), true);
            ab.SetValue("exitTemp", F(Afterburner.ExitTemp), true);
            ab.SetValue("fuelRatio", F(Afterburner.FuelRatio), true);
            ab.SetValue("kind", Afterburner.Kind.ToString(), true);
            ab.SetValue("autoLight", Afterburner.AutoLight.ToString(), true);
            ab.SetValue("lightThrottle", F(Afterburner.LightThrottle), true);
            ab.SetValue("length", F(Afterburner.Length), true);
            // A null Intake is saved as a default IntakeSpec, so an INTAKE node is written in
            // every case.
            IntakeSpecCodec.Save(node.AddNode("INTAKE"), Intake ?? new IntakeSpec());
        }

        /// <summary>
        /// Joins values with commas; a null or empty list gives an empty string, which SplitList
        /// turns back into an empty list.
        /// </summary>
        private static string JoinList(List<double> v)
        {
            if (v == null || v.Count == 0)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < v.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                // The invariant culture keeps the decimal point a dot, so it cannot clash with the
                // comma separator on locales that use a decimal comma.
                sb.Append(v[i].ToString("G17", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses each comma-separated piece and silently drops pieces that fail, so 1,x,3 yields
        /// [1, 3] with later values shifted down one index.
        /// </summary>
        private static List<double> SplitList(string text)
        {
            List<double> r = new List<double>();
            if (string.IsNullOrEmpty(text))
            {
                return r;
            }
            string[] parts = text.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                double d;
                if (double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                {
                    r.Add(d);
                }
            }
            return r;
        }
        /// <summary>
        /// G17 with the invariant culture writes enough digits to read the same double back: 0.1 is
        /// written as 0.10000000000000001.
        /// </summary>
        private static string F(double v)
        {
            return v.ToString("G17", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Vigv and Bleed are written only when false and BleedFrac only above 1e-9, matching
        /// LoadComp's defaults of true, true and 0.
        /// </summary>
        private static void SaveComp(ConfigNode node, string tag, CompressorSpec c)
        {
            ConfigNode n = node.AddNode(tag);
            n.SetValue("name", c.Name, true);
            n.SetValue("stages", c.Stages.ToString(), true);
            n.SetValue("tipDiameter", F(c.TipDiameter), true);
            n.SetValue("psiScale", F(c.PsiScale), true);
            n.SetValue("shaft", c.Shaft.ToString(), true);
            n.SetValue("hubTip", F(c.HubTipRatio), true);
            n.SetValue("kind", c.Kind.ToString(), true);
            n.SetValue("stageTip", JoinList(c.StageTip), true);
            n.SetValue("stagePsi", JoinList(c.StagePsi), true);
            if (!c.Vigv) n.SetValue("vigv", "0", true);
            if (!c.Bleed) n.SetValue("bleed", "0", true);
            if (c.BleedFrac > 1e-9) n.SetValue("bleedFrac", F(c.BleedFrac), true);
        }

        private static void SaveTurb(ConfigNode node, string tag, TurbineSpec t)
        {
            ConfigNode n = node.AddNode(tag);
            n.SetValue("name", t.Name, true);
            n.SetValue("stages", t.Stages.ToString(), true);
            n.SetValue("tipDiameter", F(t.TipDiameter), true);
            n.SetValue("psiScale", F(t.PsiScale), true);
            n.SetValue("shaft", t.Shaft.ToString(), true);
            n.SetValue("hubTip", F(t.HubTipRatio), true);
            n.SetValue("stageTip", JoinList(t.StageTip), true);
            n.SetValue("stagePsi", JoinList(t.StagePsi), true);
        }

        /// <summary>
        /// Returns a new design in every case: a null node yields the constructor defaults, and a
        /// missing child node or a key that is missing or fails to parse keeps a default.
        /// </summary>
        public static EngineDesignData Load(ConfigNode node)
        {
            EngineDesignData d = new EngineDesignData();
            if (node == null)
            {
                return d;
            }
            // A missing or unparsable schema key reads as 0; a value such as 1.9 is truncated to
            // 1.
            d.LoadedSchema = (int)GetD(node, "schema", 0);
            // The note is chosen from the schema number alone; a file whose schema equals
            // SchemaVersion gets none.
            if (d.LoadedSchema <= 0)
            {
                d.MigrationNote = Loc.T(
                    "这份设计没有版本标记（本模组更早的版本存的）：新加的参数按缺省填了，数值可能跟你当年调的不一样。",
                    "This design carries no version stamp (saved by an earlier build): newer "
                        + "parameters were filled with defaults, so the numbers may differ from what "
                        + "you tuned.");
            }
            else if (d.LoadedSchema > SchemaVersion)
            {
                d.MigrationNote = string.Format(Loc.T(
                    "这份设计来自更新的版本（存档 {0}，本模组认到 {1}）：不认识的键被忽略了，改动后存回去会丢掉它们。",
                    "This design comes from a newer build (file {0}, this build reads {1}): "
                        + "unknown keys were ignored and will be lost if you save over it."),
                    d.LoadedSchema, SchemaVersion);
            }

            // Only a missing key keeps the default name; ?? does not catch a present but empty
            // value.
            d.DesignName = node.GetValue("name") ?? d.DesignName;
            d.Kind = ParseEnum(node.GetValue("kind"), EngineKind.Turbofan);
            d.TechName = node.GetValue("tech") ?? d.TechName;
            d.InletDiameter = GetD(node, "inletDiameter", d.InletDiameter);
            d.NacelleDiameter = GetD(node, "nacelleDiameter", 0);
            d.Length = GetD(node, "length", d.Length);
            d.LengthAuto = GetB(node, "lengthAuto", true);
            d.CoreInletDiameter = GetD(node, "coreInletDiameter", 0);
            // Integer fields are read as doubles and then cast, so fractions truncate toward zero.
            d.ShaftCount = (int)GetD(node, "shaftCount", 2);
            d.DesignMach = GetD(node, "designMach", 0);
            d.DesignAlt = GetD(node, "designAlt", 0);
            d.OverrideBpr = GetD(node, "overrideBpr", 0);
            d.Nozzle = ParseEnum(node.GetValue("nozzle"), NozzleKind.Converging);
            d.ThrustVectoring = GetB(node, "vectoring", false);
            d.GimbalMaxDeg = GetD(node, "gimbalMax", 15.0);
            d.PetalCount = (int)GetD(node, "petalCount", 0);
            d.PetalLengthFrac = GetD(node, "petalLen", 1.0);
            d.VectorPitch = GetB(node, "vecPitch", true);
            d.VectorYaw = GetB(node, "vecYaw", true);
            d.VectorRoll = GetB(node, "vecRoll", false);
            // Any integer is cast straight to ControlKind, with no check that it names a defined
            // member.
            d.Control = (ControlKind)(int)GetD(node, "control", 0);
            d.Detail = DetailSpec.Parse((int)GetD(node, "detail", (int)DetailLevel.Medium));
            d.SoundGain = GetD(node, "soundGain", 1.0);
            // Read numerically: values above 0.5 mean true, and a text value such as True fails
            // parsing and reads as false.
            d.ForceOwnBaseSound = GetD(node, "forceOwnBase", 0) > 0.5;
            d.IdleThrustFrac = GetD(node, "idleThrustFrac", 0.0);
            d.IdleN2Pct = GetD(node, "idleN2Pct", 0.0);

            // Without a FAN node the constructor's FanSpec stays. With one, missing keys fall back
            // to the current fan values for diameter, stages and hub ratio, and to fixed numbers
            // for the rest.
            ConfigNode fan = node.GetNode("FAN");
            if (fan != null)
            {
                d.Fan.Diameter = GetD(fan, "diameter", d.Fan.Diameter);
                d.Fan.Stages = (int)GetD(fan, "stages", d.Fan.Stages);
                d.Fan.HubTipRatio = GetD(fan, "hubTip", d.Fan.HubTipRatio);
                d.Fan.PressureRatio = GetD(fan, "pressureRatio", 0);
                d.Fan.Shaft = (int)GetD(fan, "shaft", 1);
                d.Fan.BladeCount = (int)GetD(fan, "bladeCount", 0);
                d.Fan.GearRatio = GetD(fan, "gearRatio", 1.0);
                d.Fan.GearEta = GetD(fan, "gearEta", 0.0);
                // Ratios below 1.0 are raised to 1.0, so a stored 0.5 loads as 1.0.
                if (d.Fan.GearRatio < 1.0)
                {
                    d.Fan.GearRatio = 1.0;
                }
            }

            // Each missing child node keeps that part's constructor default.
            d.Lpc = LoadComp(node.GetNode("LPC"), d.Lpc);
            d.Hpc = LoadComp(node.GetNode("HPC"), d.Hpc);
            d.Hpt = LoadTurb(node.GetNode("HPT"), d.Hpt);
            d.Ipt = LoadTurb(node.GetNode("IPT"), d.Ipt);
            d.Lpt = LoadTurb(node.GetNode("LPT"), d.Lpt);
            ConfigNode burner = node.GetNode("BURNER");
            if (burner != null)
            {
                d.Burner.Kind = ParseEnum(burner.GetValue("kind"), BurnerKind.Annular);
                d.Burner.Length = GetD(burner, "length", d.Burner.Length);
                d.Burner.ExitTemp = GetD(burner, "exitTemp", d.Burner.ExitTemp);
                // Without these keys DpRatio and EtaComb become -1 rather than keeping the
                // BurnerSpec values.
                d.Burner.DpRatio = GetD(burner, "dpRatio", -1);
                d.Burner.LinerLd = GetD(burner, "linerLd", 0);
                d.Burner.CanCount = (int)GetD(burner, "canCount", 0);
                d.Burner.EtaComb = GetD(burner, "etaComb", -1);
            }

            ConfigNode ab = node.GetNode("AFTERBURNER");
            if (ab != null)
            {
                d.Afterburner.Enabled = GetB(ab, "enabled", false);
                d.Afterburner.ExitTemp = GetD(ab, "exitTemp", 1900);
                d.Afterburner.FuelRatio = GetD(ab, "fuelRatio", 0);
                d.Afterburner.Kind = ParseEnum(ab.GetValue("kind"), AfterburnerKind.Ring);
                d.Afterburner.AutoLight = GetB(ab, "autoLight", true);
                d.Afterburner.LightThrottle = GetD(ab, "lightThrottle", 0.7);
                d.Afterburner.Length = GetD(ab, "length", 0);
            }

            // The intake is loaded into the existing IntakeSpec object rather than replaced.
            ConfigNode intake = node.GetNode("INTAKE");
            if (intake != null)
            {
                if (d.Intake == null)
                {
                    d.Intake = new IntakeSpec();
                }
                IntakeSpecCodec.Load(intake, d.Intake);
            }

            return d;
        }

        private static CompressorSpec LoadComp(ConfigNode n, CompressorSpec def)
        {
            if (n == null)
            {
                // Returns the given default object itself, not a copy.
                return def;
            }
            // PsiScale, Shaft and HubTipRatio fall back to fixed values (1.0, 1 and 0.75), not to
            // def, so an HPC node without a shaft key loads with Shaft 1 instead of 2.
            return new CompressorSpec
            {
                Name = n.GetValue("name") ?? def.Name,
                Stages = (int)GetD(n, "stages", def.Stages),
                TipDiameter = GetD(n, "tipDiameter", def.TipDiameter),
                PsiScale = GetD(n, "psiScale", 1.0),
                Shaft = (int)GetD(n, "shaft", 1),
                HubTipRatio = GetD(n, "hubTip", 0.75),
                Kind = ParseKind(n.GetValue("kind"), def.Kind),
                StageTip = SplitList(n.GetValue("stageTip")),
                StagePsi = SplitList(n.GetValue("stagePsi")),
                Bleed = GetB(n, "bleed", true),
                BleedFrac = GetD(n, "bleedFrac", 0.0),
                Vigv = GetB(n, "vigv", true),
            };
        }

        /// <summary>
        /// Empty text or text that Enum.Parse rejects returns def; matching ignores case, and a
        /// numeric string is taken as the underlying value.
        /// </summary>
        private static CompressorKind ParseKind(string s, CompressorKind def)
        {
            if (string.IsNullOrEmpty(s))
            {
                return def;
            }
            try
            {
                return (CompressorKind)Enum.Parse(typeof(CompressorKind), s, true);
            }
            catch
            {
                return def;
            }
        }

        /// <summary>
        /// Same fallbacks as LoadComp, but a TurbineSpec gets no Kind, bleed or vigv values.
        /// </summary>
        private static TurbineSpec LoadTurb(ConfigNode n, TurbineSpec def)
        {
            if (n == null)
            {
                return def;
            }
            return new TurbineSpec
            {
                Name = n.GetValue("name") ?? def.Name,
                Stages = (int)GetD(n, "stages", def.Stages),
                TipDiameter = GetD(n, "tipDiameter", def.TipDiameter),
                PsiScale = GetD(n, "psiScale", 1.0),
                Shaft = (int)GetD(n, "shaft", 1),
                HubTipRatio = GetD(n, "hubTip", 0.75),
                StageTip = SplitList(n.GetValue("stageTip")),
                StagePsi = SplitList(n.GetValue("stagePsi")),
            };
        }

        /// <summary>
        /// Missing or unparsable text returns def; parsing uses the invariant culture to match F.
        /// </summary>
        private static double GetD(ConfigNode n, string key, double def)
        {
            string v = n.GetValue(key);
            double d;
            return v != null && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : def;
        }

        /// <summary>
        /// Tries true/false text first, then a number, where anything above 0.5 is true; empty or
        /// unparsable text returns def.
        /// </summary>
        private static bool GetB(ConfigNode n, string key, bool def)
        {
            string v = n.GetValue(key);
            if (string.IsNullOrEmpty(v))
            {
                return def;
            }
            bool b;
            if (bool.TryParse(v, out b))
            {
                return b;
            }

            double d;
            return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d > 0.5 : def;
        }

        /// <summary>
        /// Looks names up ignoring case; null returns def directly, and any exception from
        /// Enum.Parse, such as for empty or unknown text, also returns def.
        /// </summary>
        private static T ParseEnum<T>(string s, T def)
        {
            try
            {
                return s != null ? (T)Enum.Parse(typeof(T), s, true) : def;
            }
            catch (Exception)
            {
                return def;
            }
        }
    }
}
