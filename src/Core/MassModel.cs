/*
 * Estimates an engine design's dry mass, thrust-to-weight ratio and cost from its geometry.
 * Estimate fills a MassBreakdown part by part. Rotor stages come from annulus area plus a
 * diameter-squared disk term. Casing, combustor, nozzle and afterburner are thin cylinders of wall
 * thickness times CasingDensity. Shaft and accessory fractions go on top. It then solves the
 * design point through Cycle for thrust and fan work, adds a gearbox for geared fans, and derives
 * cost and entry cost. Per-rotor masses go under the keys FAN, LPC, HPC, HPT, IPT and LPT.
 */
using System;
using System.Collections.Generic;

namespace GaldeRo.Core
{
    /// <summary>
    /// Masses are the kilogram figures the summary lines print; Cost and EntryCost are in funds.
    /// Parts the design lacks stay at zero.
    /// </summary>
    public sealed class MassBreakdown
    {
        public double Fan;
        public double Compressor;
        public double Turbine;
        public double Burner;
        public double Casing;
        public double Shaft;
        public double Nozzle;
        public double Accessory;
        public double AccessoryGearbox;
        public double Afterburner;
        public double NozzleActuator;
        public double Gearbox;
        public double TotalDry;
        public double ThrustToWeight;
        public double Cost;
        public double EntryCost;
        public string Note = "";
        /// <summary>
        /// Text is in whichever language was current when Estimate ran.
        /// </summary>
        public List<string> Lines = new List<string>();
        public Dictionary<string, double> RotorParts = new Dictionary<string, double>();
    }

    public static class MassCost
    {
        /// <summary>
        /// The blade-row terms multiply annulus area by thickness, density and taper; each DiskK
        /// constant adds a per-stage mass proportional to diameter squared.
        /// </summary>
        private const double RotorT = 0.075;
        private const double RotorDensity = 2600.0;
        private const double Taper = 0.62;
        private const double TurbTaper = 0.850;
        private const double TurbineFactor = 2.0;
        private const double DiskKComp = 10.0;
        private const double DiskKTurb = 16.0;
        private const double DiskKFan = 30.0;

        private const double FanT = 0.090;
        private const double FanDensity = 2200.0;
        private const double CasingT = 0.008;
        private const double FanCaseT = 0.011;
        private const double CasingDensity = 8100.0;
        private const double BurnerFactor = 2.6;
        private const double NozzleT = 0.005;
        private const double ShaftFrac = 0.045;
        private const double AccessoryFrac = 0.14;
        private const double CostPerKg = 1.8;
        private const double EntryCostFactor = 12.0;

        /// <summary>
        /// ScaleF multiplies rotor mass by (D/0.76)^0.6, clamped to 0.55–1.9; ScaleFWall uses the
        /// plain ratio D/0.76, clamped to 0.42–1.9.
        /// </summary>
        private const double ScaleRefD = 0.76;
        private const double ScaleExp = 0.6;

        public static MassBreakdown Estimate(EngineDesignData d)
        {
            MassBreakdown b = new MassBreakdown();
            // A null design returns all zeros with only this note and no summary lines.
            if (d == null) { b.Note = Loc.T("没有设计", "No design"); return b; }

            const double g0 = 9.80665;

            if (d.HasFan && d.Fan != null)
            {
                // Stage counts below 1 are treated as 1. Example: D 1.0 m, hub/tip 0.3, one stage:
                // annulus ≈ 0.715 m², blades ≈ 0.715 × 0.09 × 2200 ≈ 141.5 kg, plus 30 kg disk, so
                // the fan is about 172 kg.
                double fan = Annulus(d.Fan.Diameter, d.Fan.HubTipRatio) * FanT * FanDensity
                           / Math.Sqrt(Math.Max(d.Fan.Stages, 1)) + DiskKFan * d.Fan.Diameter * d.Fan.Diameter;
                b.Fan = fan * Math.Max(d.Fan.Stages, 1);
                b.RotorParts["FAN"] = b.Fan;
            }
            foreach (CompressorSpec c in new CompressorSpec[] { d.Lpc, d.Hpc })
            {
                if (c == null || c.Stages <= 0) { continue; }
                // Example: D 0.76 m, hub/tip 0.5: annulus ≈ 0.340 m² and ScaleF = 1. Blades ≈
                // 0.340 × 0.62 × 0.075 × 2600 ≈ 41.1 kg, disk 5.8 kg, so each stage is about 46.9
                // kg.
                double one = Annulus(c.TipDiameter, c.HubTipRatio) * Taper * RotorT * RotorDensity * ScaleF(c.TipDiameter)
                           + DiskKComp * c.TipDiameter * c.TipDiameter;
                b.Compressor += one * c.Stages;
                // The key is chosen by reference identity against the design's Lpc field.
                b.RotorParts[object.ReferenceEquals(c, d.Lpc) ? "LPC" : "HPC"] = one * c.Stages;
            }
            foreach (TurbineSpec t in new TurbineSpec[] { d.Hpt, d.Ipt, d.Lpt })
            {
                if (t == null || t.Stages <= 0) { continue; }
                // Same form as the compressor, but with taper 0.85, an extra factor of 2 and a
                // 16·D² disk term.
                double one = Annulus(t.TipDiameter, t.HubTipRatio) * TurbTaper * RotorT * RotorDensity * TurbineFactor * ScaleF(t.TipDiameter)
                           + DiskKTurb * t.TipDiameter * t.TipDiameter;
                b.Turbine += one * t.Stages;
                b.RotorParts[object.ReferenceEquals(t, d.Hpt) ? "HPT" : (object.ReferenceEquals(t, d.Ipt) ? "IPT" : "LPT")] = one * t.Stages;
            }

            // The core casing diameter is the largest of the core inlet (at least 0.1 m) and any
            // staged compressor tip.
            double corePipe = Math.Max(d.CoreInletD, 0.1);
            for (int i = 0; i < 2; i++)
            {
                CompressorSpec c = i == 0 ? d.Lpc : d.Hpc;
                if (c != null && c.Stages > 0) { corePipe = Math.Max(corePipe, c.TipDiameter); }
            }
            double coreR = corePipe * 0.5;
            // The core casing spans 55% of effective length with a fan and 70% without. Effective
            // length is floored at 0.4 m here and in every length below.
            double coreLen = Math.Max(d.EffectiveLength, 0.4) * (d.HasFan ? 0.55 : 0.7);
            b.Casing = Math.PI * (2.0 * coreR) * coreLen * CasingT * ScaleFWall(corePipe) * CasingDensity;

            if (d.HasFan && d.Fan != null)
            {
                double fanR = d.Fan.Diameter * 0.5;
                double fanLen = Math.Max(d.EffectiveLength, 0.4) * 0.30;
                // The fan case is a cylinder over 30% of the length, using the thicker FanCaseT
                // wall.
                b.Casing += Math.PI * (2.0 * fanR) * fanLen * FanCaseT * ScaleFWall(d.Fan.Diameter) * CasingDensity;
            }

            double[] bv = BurnerVolumeFactor(d.Burner);
            // When the burner's own Length is positive, the multiply and divide by effective
            // length cancel, so that Length is used directly; otherwise the combustor is 18% of
            // effective length.
            double combLen = Math.Max(d.EffectiveLength, 0.4) * (d.Burner != null && d.Burner.Length > 0 ? d.Burner.Length / Math.Max(d.EffectiveLength, 0.4) : 0.18);
            double combR = coreR * bv[1];
            // bv[1] has already widened the radius; bv[0] scales the final mass by burner kind.
            b.Burner = Math.PI * (2.0 * combR) * combLen * 0.0045 * BurnerFactor * ScaleFWall(combR * 2.0) * CasingDensity * bv[0];

            // The nozzle radius is 45% of the core inlet diameter, floored at 0.05 m. A
            // converging-diverging nozzle is 35% longer.
            double nozRadius = Math.Max(d.CoreInletD * 0.5 * 0.9, 0.05);
            double nozLen = Math.Max(d.EffectiveLength, 0.4) * 0.12;
            if (d.Nozzle == NozzleKind.ConvergingDiverging) { nozLen *= 1.35; }
            b.Nozzle = Math.PI * (2.0 * nozRadius) * nozLen * NozzleT * CasingDensity;

            if (d.Afterburner != null && d.Afterburner.Enabled)
            {
                // The afterburner shell is 8% wider than the core and 16% of effective length,
                // with no diameter scaling.
                b.Afterburner = Math.PI * (2.0 * coreR * 1.08) * Math.Max(d.EffectiveLength, 0.4) * 0.16 * CasingT * CasingDensity;
            }

            int nocount = NozzleVisual.CountOf(d);

            // For variable nozzles, the petal fraction (1.0 if unset) is clamped to 0.6–1.8.
            // Actuators weigh 10 kg plus 30% of nozzle and afterburner mass, adjusted 2% per count
            // away from 16. Example: a 20 kg nozzle, no afterburner and a count of 16 give 16 kg.
            double petalScale = NozzleSchedule.CanVary(d.Nozzle)
                ? Math.Max(0.6, Math.Min(1.8, d.PetalLengthFrac > 0 ? d.PetalLengthFrac : 1.0)) : 1.0;
            b.NozzleActuator = NozzleSchedule.CanVary(d.Nozzle)
                ? (10.0 + 0.3 * (b.Nozzle + b.Afterburner)) * (1.0 + 0.02 * (nocount - 16)) : 0.0;

            // Applied after the actuator mass, so actuators use the unscaled nozzle; a petal
            // fraction of 1.5 adds 9%.
            b.Nozzle *= 1.0 + 0.18 * (petalScale - 1.0);

            double coreParts = b.Fan + b.Compressor + b.Turbine;
            // Shafts are 4.5% of rotating parts. Accessories are 14% of everything summed so far,
            // shafts included. The accessory gearbox is a 45% share reported inside that figure,
            // not added again.
            b.Shaft = coreParts * ShaftFrac;

            b.TotalDry = coreParts + b.Casing + b.Burner + b.Nozzle + b.Afterburner + b.NozzleActuator + b.Shaft;
            b.Accessory = b.TotalDry * AccessoryFrac;
            b.AccessoryGearbox = b.Accessory * 0.45;
            b.TotalDry += b.Accessory;

            // The dry mass above is already fixed; only the gearbox and the thrust ratio use this
            // result.
            CycleResult point = Cycle.SolveDesignPoint(d, null);

            if (d.HasFan && d.Fan != null && d.Fan.GearRatio > 1.0001)
            {
                // Example: WFan 20,000,000 and ratio 3 give 40 + 0.0055 × 20000 × 3 = 370 kg.
                // Ratios of 1.0001 or below add no gearbox.
                double fanLoad = Math.Max(point.WFan, 0.0) / 1000.0;
                double ratio = d.Fan.GearRatio;
                b.Gearbox = 40.0 + 0.0055 * fanLoad * ratio;
                b.TotalDry += b.Gearbox;
            }
            double thrust = point.Ok ? point.Thrust : 0.0;
            // Thrust counts only when the point solved, and a mass of 1 kg or less gives a ratio
            // of zero instead of dividing by a near-zero mass.
            b.ThrustToWeight = b.TotalDry > 1.0 ? thrust / (b.TotalDry * g0) : 0.0;

            double techCost = TechCostFactor(d.Tech);
            // DiskKComp doubles as the rounding step of 10. Example: 1000 kg at factor 1.15 gives
            // 2070 funds; 12 × 2070 = 24840, which rounds to 24,800 entry cost.
            b.Cost = Math.Round((b.TotalDry * CostPerKg * techCost) / DiskKComp) * DiskKComp;
            b.EntryCost = Math.Round((b.Cost * EntryCostFactor) / 100.0) * 100.0;

            if (!point.Ok) { b.Note = Loc.T("设计点没解出来，推重比按 0 计", "Design point did not solve; thrust/weight counted as zero"); }

            b.Lines.Add(string.Format(Loc.T("风扇 {0:F0} kg · 压气机 {1:F0} kg · 涡轮 {2:F0} kg", "Fan {0:F0} kg · compressor {1:F0} kg · turbine {2:F0} kg"), b.Fan, b.Compressor, b.Turbine));
            b.Lines.Add(string.Format(Loc.T("机匣 {0:F0} kg · 燃烧室 {1:F0} kg · 喷管 {2:F0} kg", "Casing {0:F0} kg · combustor {1:F0} kg · nozzle {2:F0} kg"), b.Casing, b.Burner, b.Nozzle));
            if (b.Afterburner > 0.5 || b.NozzleActuator > 0.5)
            {
                b.Lines.Add(string.Format(Loc.T("加力段 {0:F0} kg · 喷管作动 {1:F0} kg", "Afterburner {0:F0} kg · nozzle actuators {1:F0} kg"), b.Afterburner, b.NozzleActuator));
            }
            b.Lines.Add(string.Format(Loc.T("主轴 {0:F0} kg · 附件 {1:F0} kg · 干重 {2:F0} kg", "Shafts {0:F0} kg · accessories {1:F0} kg · dry mass {2:F0} kg"), b.Shaft, b.Accessory, b.TotalDry));
            if (b.Gearbox > 0.5)
            {
                b.Lines.Add(string.Format(Loc.T("风扇减速齿轮箱 {0:F0} kg（比值 {1:F2}）", "Fan gearbox {0:F0} kg (ratio {1:F2})"), b.Gearbox, d.Fan.GearRatio));
            }
            b.Lines.Add(string.Format(Loc.T("推重比 {0:F2} · 造价 {1:N0} funds", "Thrust/weight {0:F2} · cost {1:N0} funds"), b.ThrustToWeight, b.Cost));

            return b;
        }

        private static double ScaleF(double diameter)
        {
            // Non-positive diameters give factor 1 in both scale helpers.
            if (diameter <= 0) { return 1.0; }
            return Math.Min(Math.Max(Math.Pow(diameter / ScaleRefD, ScaleExp), 0.55), 1.9);
        }

        private static double ScaleFWall(double diameter)
        {
            if (diameter <= 0) { return 1.0; }
            return Math.Min(Math.Max(Math.Pow(diameter / ScaleRefD, 1.0), 0.42), 1.9);
        }

        private static double Annulus(double tipDiameter, double hubTipRatio)
        {
            if (tipDiameter <= 0) { return 0.0; }
            // Clamping means even a zero hub/tip ratio leaves a 0.2 hub, and the annulus never
            // closes fully.
            double ratio = Math.Min(Math.Max(hubTipRatio, 0.2), 0.95);
            return Math.PI / 4.0 * tipDiameter * tipDiameter * (1.0 - ratio * ratio);
        }

        /// <summary>
        /// 返回 { 质量系数, 直径系数 }。
        /// </summary>
        private static double[] BurnerVolumeFactor(BurnerSpec burner)
        {
            // A null burner is treated as annular, and kinds not listed also get {1, 1}.
            switch (burner == null ? BurnerKind.Annular : burner.Kind)
            {
                case BurnerKind.Can: return new double[] { 1.35, 1.1 };
                case BurnerKind.Cannular: return new double[] { 1.15, 1.04 };
                case BurnerKind.ShortAnnular: return new double[] { 0.8, 0.98 };
                default: return new double[] { 1.0, 1.0 };
            }
        }

        private static double TechCostFactor(TechLevel t)
        {
            // Matching is by name prefix. A null tech counts as 1970s (1.15), and any other
            // prefix, such as 1950 or 1980, gets 2.1.
            string n = t == null ? "1970s" : t.Name;
            if (n.StartsWith("1940")) { return 0.75; }
            if (n.StartsWith("1960")) { return 0.95; }
            if (n.StartsWith("1970")) { return 1.15; }
            if (n.StartsWith("1990")) { return 1.55; }
            return 2.1;
        }
    }
}
