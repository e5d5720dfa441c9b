namespace GaldeRo.Core
{
    /// <summary>
    /// The engine's overall length, estimated from its design data alone — no solved
    /// components are needed, so it can be shown before any solve runs.
    ///
    /// Each section sums a base allowance plus a term proportional to the relevant
    /// diameter; rotating sections add a per-stage length scaled by the tip diameter.
    /// </summary>
    public static class EngineLength
    {
        /// <summary>Metres of axial length per unit of tip diameter per stage, plus a fixed
        /// per-stage bias.</summary>
        public const double AxialPerStageSlope = 0.06;
        public const double AxialPerStageBias = 0.08;
        public const double TurbineStageSlope = 0.085;
        public const double TurbineStageBias = 0.06;
        /// <summary>Front of the fan module, from the nacelle diameter. A geared layout gets
        /// a gearbox added by <see cref="GearboxLength"/>.</summary>
        public const double FrontBase = 0.26;
        public const double FrontPerDiameter = 0.24;
        /// <summary>Interstage duct between two compressors, from the rear compressor's tip.</summary>
        public const double MidDuctBase = 0.16;
        public const double MidDuctPerDiameter = 0.22;
        public const double DiffuserBase = 0.22;
        public const double DiffuserPerDiameter = 0.28;
        public const double BurnerBase = 0.3;
        public const double BurnerPerDiameter = 0.55;
        public const double NozzleBase = 0.35;
        public const double NozzlePerDiameter = 0.4;
        /// <summary>Floor on the estimated length.</summary>
        public const double MinLength = 0.4;
        /// <summary>Factor applied to each turbine's rotor length.</summary>
        private const double TurbineScale = 1.0357142857142858;

        public static double Estimate(EngineDesignData d)
        {
            // A null design gets the floor length rather than throwing.
            if (d == null) return MinLength;
            double nacelle = FrontDiameter(d), core = CoreDiameter(d);
            double total = FrontBase + FrontPerDiameter * nacelle;
            // The fallback to the nacelle diameter applies only when there is no fan. A fan with a
            // zero diameter instead gets RotorLength's own 0.5 m fallback.
            total += RotorLength(d.Fan?.Stages ?? 0, d.Fan?.Diameter ?? nacelle);
            // Ratios at or within 0.0001 of 1 count as direct drive and add no gearbox.
            if (d.HasFan && d.Fan.GearRatio > 1.0001)
                total += GearboxLength(d.Fan.Diameter, d.Fan.GearRatio);

            bool hasLpc = d.Lpc != null && d.Lpc.Stages > 0;
            bool hasHpc = d.Hpc != null && d.Hpc.Stages > 0;
            if (hasLpc) total += RotorLength(d.Lpc.Stages, TipOr(d.Lpc, nacelle));
            // The interstage duct exists only when both compressors have stages.
            if (hasLpc && hasHpc) total += MidDuctBase + MidDuctPerDiameter * TipOr(d.Hpc, core);
            if (hasHpc) total += RotorLength(d.Hpc.Stages, TipOr(d.Hpc, core));

            total += DiffuserBase + DiffuserPerDiameter * core;
            total += BurnerLength(d, core);
            // A missing turbine, or one with zero stages, adds nothing.
            total += RotorLength(TurbineStages(d.Hpt), TipOr(d.Hpt, core)) * TurbineScale;
            total += RotorLength(TurbineStages(d.Ipt), TipOr(d.Ipt, core)) * TurbineScale;
            total += RotorLength(TurbineStages(d.Lpt), TipOr(d.Lpt, core)) * TurbineScale;
            if (d.Afterburner != null && d.Afterburner.Enabled)
                total += d.Afterburner.Length > 0 ? d.Afterburner.Length : BurnerBase + 0.8 * core;

            total += NozzleBase + NozzlePerDiameter * core;
            // NaN or infinite totals, and anything below 0.4 m, all collapse to MinLength.
            return IsFinite(total) && total >= MinLength ? total : MinLength;
        }

        /// <summary>Extra length a geared fan's gearbox adds, from the fan diameter and the
        /// gear ratio.</summary>
        public static double GearboxLength(double fanDiameter, double gearRatio)
        {
            double nacelle = IsFinite(fanDiameter) && fanDiameter > 0 ? fanDiameter : 1.0;
            double ratio = IsFinite(gearRatio) && gearRatio > 1 ? gearRatio : 1.0;
            // Non-positive or non-finite inputs fall back to 1 m and ratio 1. Example: a 1.5 m fan
            // at ratio 3 gives 0.1 + 0.18 + 0.04 = 0.32 m.
            return 0.1 + 0.12 * nacelle + 0.02 * (ratio - 1);
        }

        public static double RotorLength(int stages, double tipDiameter)
        {
            if (stages <= 0) return 0;
            double tip = IsFinite(tipDiameter) && tipDiameter > 0 ? tipDiameter : 0.5;
            // Example: 10 stages at a 0.6 m tip give 10 × (0.036 + 0.08) = 1.16 m.
            return stages * (AxialPerStageSlope * tip + AxialPerStageBias);
        }

        /// <summary>The combustor's length, which floors at the component's own stated
        /// <c>Length</c>.</summary>
        public static double BurnerLength(EngineDesignData d, double coreDiameter)
        {
            double length = BurnerBase + BurnerPerDiameter * coreDiameter;
            // A stated length can only lengthen the burner; a shorter one is ignored.
            if (d?.Burner != null && d.Burner.Length > length) length = d.Burner.Length;
            return length;
        }

        /// <summary>The front diameter (m): the nacelle diameter, else the fan's, else the
        /// inlet diameter, else 0.5 m.</summary>
        public static double FrontDiameter(EngineDesignData d)
        {
            if (d == null) return 0.5;
            double nacelle = 0;
            if (d.NacelleDiameter > 0) nacelle = d.NacelleDiameter;
            else if (d.Fan != null && d.Fan.Diameter > 0) nacelle = d.Fan.Diameter;
            else if (d.InletDiameter > 0) nacelle = d.InletDiameter;
            return nacelle > 0 ? nacelle : 0.5;
        }

        /// <summary>The core diameter (m): the high-pressure compressor's tip, else the
        /// core inlet diameter, else 0.5 m.</summary>
        public static double CoreDiameter(EngineDesignData d)
        {
            if (d == null) return 0.5;
            if (d.Hpc != null && d.Hpc.TipDiameter > 0) return d.Hpc.TipDiameter;
            if (d.CoreInletDiameter > 0) return d.CoreInletDiameter;
            return 0.5;
        }

        private static double TipOr(CompressorSpec c, double fallback) => c != null && c.TipDiameter > 0 ? c.TipDiameter : fallback;
        private static double TipOr(TurbineSpec t, double fallback) => t != null && t.TipDiameter > 0 ? t.TipDiameter : fallback;
        private static int TurbineStages(TurbineSpec t) => t?.Stages ?? 0;
        /// <summary>
        /// double.IsFinite is not available on .NET Framework.
        /// </summary>
        private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        /// <summary>The per-section breakdown behind the estimate:
        /// <c>进气 0.68｜风扇 0.91｜高压 0.74…</c></summary>
        public static string Breakdown(EngineDesignData d)
        {
            // A null design yields an empty string, not the floor length.
            if (d == null) return "";
            double nacelle = FrontDiameter(d), core = CoreDiameter(d);
            var sb = new System.Text.StringBuilder();
            sb.Append($"进气 {FrontBase + FrontPerDiameter * nacelle:F2}");
            // The breakdown has no gearbox, interstage duct, diffuser or MinLength floor, so its
            // figures need not sum to Estimate.
            if (d.Fan != null && d.Fan.Stages > 0) sb.Append($"｜风扇 {RotorLength(d.Fan.Stages, d.Fan.Diameter):F2}");
            if (d.Lpc != null && d.Lpc.Stages > 0) sb.Append($"｜低压 {RotorLength(d.Lpc.Stages, TipOr(d.Lpc, nacelle)):F2}");
            if (d.Hpc != null && d.Hpc.Stages > 0) sb.Append($"｜高压 {RotorLength(d.Hpc.Stages, TipOr(d.Hpc, core)):F2}");
            sb.Append($"｜燃烧 {BurnerLength(d, core):F2}");
            // All three turbines are shown as one combined figure.
            double turbine = RotorLength(TurbineStages(d.Hpt), TipOr(d.Hpt, core)) * TurbineScale
                           + RotorLength(TurbineStages(d.Ipt), TipOr(d.Ipt, core)) * TurbineScale
                           + RotorLength(TurbineStages(d.Lpt), TipOr(d.Lpt, core)) * TurbineScale;
            sb.Append($"｜涡轮 {turbine:F2}");
            if (d.Afterburner != null && d.Afterburner.Enabled)
                sb.Append($"｜加力 {(d.Afterburner.Length > 0 ? d.Afterburner.Length : BurnerBase + 0.8 * core):F2}");
            sb.Append($"｜喷管 {NozzleBase + NozzlePerDiameter * core:F2}");
            return sb.ToString();
        }
    }
}
