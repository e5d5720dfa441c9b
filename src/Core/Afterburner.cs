namespace GaldeRo.Core
{
    /// <summary>
    /// Result of one light check. Far and DuctKPa stay 0 when the afterburner is absent or not
    /// commanded, because both early returns happen before they are computed.
    /// </summary>
    public struct AbResult
    {
        public AbLightStatus Status;
        public double Far;
        public double DuctKPa;
        public string Note;

        /// <summary>Whether the control system watches the light (analog control and above).</summary>
        public bool Monitored;

        /// <summary>Whether the control system cuts the fuel here.</summary>
        public bool AutoCut;

        public bool Lit => Status == AbLightStatus.Lit;
    }

    /// <summary>
    /// The afterburner light condition.
    ///
    /// Two things have to be right: the duct pressure has to be high enough to keep the
    /// flame in (ram building pressure with Mach), and the fuel-air ratio has to sit
    /// between the lean-blowout limit and the rich-blowout limit.
    /// </summary>
    public static class AfterburnerLight
    {
        /// <summary>Lean blowout: below this the flame cannot hold.</summary>
        public const double FarLean = 0.004;
        /// <summary>Rich blowout ceiling.</summary>
        public const double FarRich = 0.065;
        /// <summary>
        /// Minimum total pressure at the afterburner duct, kPa, for the hydromechanical control.
        /// The floor for other control systems lives in <see cref="MinDuctKPaOf"/>.
        /// </summary>
        public const double MinDuctKPa = 25.0;
        /// <summary>
        /// Duct total pressure as a multiple of ambient static pressure, before the ram rise.
        /// </summary>
        public const double DuctOverAmbient = 2.0;
        /// <summary>Default fuel-air ratio per afterburner type, used when FuelRatio isn't set.</summary>
        public static double DefaultFar(AfterburnerSpec ab)
        {
            switch (ab.Kind)
            {
                case AfterburnerKind.SprayRing: return 0.040; // spray ring type
                case AfterburnerKind.Dump: return 0.055;      // dump type, needs a richer mix to light
                default: return 0.030;                          // other types
            }
        }
        /// <summary>Fuel-air ratio in use: the spec's own if set, otherwise the type default.</summary>
        public static double EffectiveFar(AfterburnerSpec ab)
        {
            // A FuelRatio of zero or below counts as unset. A negative value therefore falls back
            // to the type default and does not reach the lean check.
            return ab.FuelRatio > 0 ? ab.FuelRatio : DefaultFar(ab);
        }

        /// <summary>
        /// The duct pressure floor, kPa, for a given control system era:
        /// no control or mechanical 40, hydromechanical and analog 25, digital (FADEC) 22.
        /// </summary>
        public static double MinDuctKPaOf(ControlKind control)
        {
            switch (control)
            {
                case ControlKind.None:
                case ControlKind.Mechanical:
                    // heavier floor: no low-level flame source and limited control authority.
                    return 40.0;
                case ControlKind.Hydro: return MinDuctKPa;          // factory value, never touched
                case ControlKind.Analog: return 25.0;
                case ControlKind.Fadec: return 22.0;                // can light at high altitude
                default: return MinDuctKPa;
            }
        }

        /// <summary>
        /// Uses the hydromechanical control, so the floor is MinDuctKPa (25 kPa) and AutoCut is
        /// never set.
        /// </summary>
        public static AbResult Check(EngineDesignData d, double alt, double mach, bool commanded)
        {
            return Check(d, alt, mach, commanded, ControlKind.Hydro);
        }

        public static AbResult Check(EngineDesignData d, double alt, double mach, bool commanded, ControlKind control)
        {
            AbResult r = new AbResult();
            // This is set before the early returns, so Off results still report whether the
            // control would watch the light.
            r.Monitored = ControlSystem.Rank(control) >= ControlSystem.Rank(ControlKind.Analog);
            if (d == null || d.Afterburner == null || !d.Afterburner.Enabled)
            {
                r.Status = AbLightStatus.Off; r.Note = Loc.T("这台没配加力", "No afterburner fitted"); return r;
            }
            if (!commanded)
            {
                r.Status = AbLightStatus.Off; r.Note = Loc.T("加力关", "Afterburner off"); return r;
            }
            r.Far = EffectiveFar(d.Afterburner);
            double ta, pa;
            Gas.Isa(alt, out pa, out ta);
            // The ram rise is the isentropic total-to-static ratio for gamma 1.4, (1 + 0.2
            // M²)^3.5. pa is in Pa, and dividing by 1000 gives kPa. Example: pa = 101325 at Mach 1
            // gives 101325 × 2 × 1.893 / 1000 ≈ 383.6 kPa.
            double ductP = pa * 2.0 * System.Math.Pow(1.0 + 0.2 * mach * mach, 3.5) / 1000.0;
            r.DuctKPa = ductP;
            double minKPa = MinDuctKPaOf(control);
            // Checks run lean, then rich, then pressure, and only the first failure is reported. A
            // lean mix at altitude therefore shows TooLean, not LowPressure. The mix limits do not
            // depend on altitude or Mach.
            if (r.Far < FarLean)
            {
                // Too lean for the flame to hold.
                r.Status = AbLightStatus.TooLean;
                r.Note = string.Format(Loc.T("油气比 {0:F4} 低于贫油熄火极限 {1:F3}，火焰留不住", "Fuel/air ratio {0:F4} is below the lean blowout limit {1:F3}; the flame will not hold"), r.Far, FarLean);
                return MarkCut(r, control);
            }
            if (r.Far > FarRich)
            {
                r.Status = AbLightStatus.TooRich;
                r.Note = string.Format(Loc.T("油气比 {0:F4} 高于富油吹熄极限 {1:F3}，会把火吹灭", "Fuel/air ratio {0:F4} is above the rich blowout limit {1:F3}; it blows the flame out"), r.Far, FarRich);
                return MarkCut(r, control);
            }
            if (ductP < minKPa)
            {
                r.Status = AbLightStatus.LowPressure;
                r.Note = string.Format(Loc.T("加力段只有 {0:F1} kPa（低于 {1:F0} kPa 点不着），高度 {2:F0} m 太高了", "The afterburner duct sees only {0:F1} kPa (below the {1:F0} kPa light-off floor); {2:F0} m is too high"), ductP, minKPa, alt);
                return MarkCut(r, control);
            }
            // A lit result skips MarkCut, so AutoCut is only ever true on a failed light.
            r.Status = AbLightStatus.Lit;
            r.Note = string.Format(Loc.T("油气比 {0:F4}，加力段 {1:F0} kPa", "Fuel/air ratio {0:F4}, afterburner duct {1:F0} kPa"), r.Far, ductP);
            return r;
        }

        private static AbResult MarkCut(AbResult r, ControlKind control)
        {
            // Only FADEC rank and above cuts the fuel. Lower eras return the failure unchanged.
            if (ControlSystem.Rank(control) >= ControlSystem.Rank(ControlKind.Fadec))
            {
                r.AutoCut = true;
                r.Note = r.Note + Loc.T("｜数字控制断油（不试第二次）", " | digital control cut the fuel (no second attempt)");
            }
            return r;
        }

        /// <summary>
        /// Highest altitude at which the afterburner is still Lit, for a given Mach.
        ///
        /// Found by bisection between 0 and 30 km.
        /// </summary>
        public static double CeilingMeters(EngineDesignData d, double mach)
        {
            return CeilingMeters(d, mach, ControlKind.Hydro);
        }

        public static double CeilingMeters(EngineDesignData d, double mach, ControlKind control)
        {
            // Forty halvings of 30 km leave an interval of about 2.7e-8 m. This assumes Lit holds
            // below some altitude and fails above it. If it never lights (no afterburner, or the
            // mix out of range), the result is 0. If it lights at 30 km, the result approaches
            // 30000 without reaching it.
            double lo = 0, hi = 30000.0;
            for (int i = 0; i < 40; i++)
            {
                double mid = 0.5 * (lo + hi);
                if (Check(d, mid, mach, true, control).Lit) lo = mid; else hi = mid;
            }
            return lo;
        }
    }
}
