namespace GaldeRo.Core
{
    /// <summary>
    /// State of the afterburner light-up, growth and wind-down.
    /// </summary>
    public sealed class AbState
    {
        /// <summary>Reheat fraction driving heat and thrust (0..1).</summary>
        public double Frac;
        /// <summary>Reheat fraction fed into the nozzle area; lags behind Frac.</summary>
        public double AreaFrac;
        /// <summary>Afterburner phase for the cockpit readout.</summary>
        public AbPhase Phase;
    }

    /// <summary>
    /// Frac and AreaFrac move at fixed linear rates: 0 to 1 takes LightSeconds for Frac and
    /// AreaSeconds for the nozzle.
    /// </summary>
    public static class AfterburnerTransient
    {
        /// <summary>Seconds from no reheat to full augmentor thrust.</summary>
        public const double LightSeconds = 1.3;
        /// <summary>Seconds to wind from full reheat back to off on an ordinary cut.</summary>
        public const double ExtinguishSeconds = 0.6;
        /// <summary>Seconds to lose the flame when the duct can no longer hold it.
        /// Distinct from ExtinguishSeconds: a failure is not the crew cutting the
        /// throttle, it is the flame going out on its own.</summary>
        public const double FailSeconds = 0.4;
        /// <summary>Seconds for the nozzle area fraction to open fully; it lags the reheat
        /// fraction.</summary>
        public const double AreaSeconds = 2.2;

        /// <summary>
        /// Advance toward <paramref name="target"/> by dt seconds.
        /// <paramref name="canLight"/> says whether the duct holds (AfterburnerLight.Check),
        /// otherwise it can only wind down.
        /// </summary>
        public static void Step(AbState st, double dt, double target, bool canLight)
        {
            // Frac (heat/thrust) first
            StepFrac(st, dt, target, canLight);
            // StepFrac already ignores a null state. This return keeps the area step from
            // dereferencing it.
            if (st == null) return;

            // AreaFrac follows Frac with its own opening and closing rates
            if (dt <= 0) { st.AreaFrac = st.Frac; return; }
            if (dt > 1.0) dt = 1.0; // guard against an overlong step
            double tgt = st.Frac;
            if (st.AreaFrac < tgt)
            {
                // AreaFrac never overshoots Frac in either direction. Opening from 0 to 1 takes
                // 2.2 s and closing takes 1.32 s, so the nozzle closes faster than it opens.
                st.AreaFrac += dt / AreaSeconds;
                if (st.AreaFrac > tgt) st.AreaFrac = tgt;
            }
            else if (st.AreaFrac > tgt)
            {
                st.AreaFrac -= dt / 1.32;  // closing rate
                if (st.AreaFrac < tgt) st.AreaFrac = tgt;
            }
        }

        private static void StepFrac(AbState st, double dt, double target, bool canLight)
        {
            if (st == null) return;
            // Target is clamped to 0..1 and NaN reads as 0. A duct that cannot hold forces 0, so
            // canLight false always winds down.
            if (double.IsNaN(target) || target < 0) target = 0;
            if (target > 1) target = 1;
            if (!canLight) target = 0;
            if (dt <= 0) { st.Frac = target; st.Phase = st.Frac >= 0.999 ? AbPhase.Lit : (st.Frac > 0 ? AbPhase.Lighting : AbPhase.Off); return; }
            if (dt > 1.0) dt = 1.0;
            // The 1e-9 band keeps a Frac that sits on its target from stepping back and forth.
            if (target > st.Frac + 1e-9)
            {
                // Example: dt = 0.1 s adds 0.1 / 1.3 ≈ 0.077 per step, about 13 steps from off to
                // full.
                st.Frac += dt / LightSeconds;
                if (st.Frac > target) st.Frac = target;
                // Phase reads Lit from 0.999 upward, so a target just below 1 still shows as Lit.
                st.Phase = st.Frac >= 0.999 ? AbPhase.Lit : AbPhase.Lighting;
            }
            else if (target < st.Frac - 1e-9)
            {
                // A lost light (the duct no longer holds) winds down faster than an ordinary cut.
                double rate = canLight ? ExtinguishSeconds : FailSeconds;
                st.Frac -= dt / rate;
                if (st.Frac < target) st.Frac = target;
                // Below 1e-6 the fraction snaps to exactly 0. A partial reduction to a nonzero
                // target reports Lighting, not Extinguishing.
                if (st.Frac <= 1e-6) { st.Frac = 0; st.Phase = AbPhase.Off; }
                else st.Phase = target > 0 ? AbPhase.Lighting : AbPhase.Extinguishing;
            }
            else
            {
                if (st.Frac <= 1e-6) st.Phase = AbPhase.Off; else st.Phase = st.Frac >= 0.999 ? AbPhase.Lit : AbPhase.Lighting;
            }
        }

        /// <summary>
        /// How demanding the augmenter should be, given the throttle.
        ///
        /// <para>With auto light, the augmenter comes in above the light throttle:
        ///
        ///     frac = (throttle - lightThrottle) / (1 - lightThrottle)</para>
        ///
        /// <para>so the light throttle gives 0, full forward gives 1.
        /// Manual pins the augmenter at full.</para>
        /// </summary>
        public static double Target(double throttle, double lightThrottle, bool autoLight, bool manual)
        {
            double tgt = 0;
            // A light throttle at or above 0.995 turns auto off and keeps the divisor away from
            // zero. Example: light 0.8 and throttle 0.9 give 0.1 / 0.2 = 0.5. Below the light
            // throttle the result is negative and clamps to 0.
            if (autoLight && lightThrottle < 0.995)
                tgt = (throttle - lightThrottle) / (1.0 - lightThrottle);
            // After the clamp below, manual always yields 1 whatever the throttle.
            if (manual) tgt = System.Math.Max(tgt, 1.0);
            if (double.IsNaN(tgt) || tgt < 0) tgt = 0;
            if (tgt > 1) tgt = 1;
            return tgt;
        }

        public static string Describe(AbState st)
        {
            if (st == null) return "";
            switch (st.Phase)
            {
                case AbPhase.Lighting: return string.Format(Loc.T("加力建立中 {0:F0}%", "Afterburner lighting {0:F0}%"), st.Frac * 100.0);
                case AbPhase.Extinguishing: return string.Format(Loc.T("加力退出中 {0:F0}%", "Afterburner shutting down {0:F0}%"), st.Frac * 100.0);
                case AbPhase.Lit: return Loc.T("加力", "Afterburner");
                default: return Loc.T("加力关", "Afterburner off");
            }
        }
    }

    public static class AbModes
    {
        public static AbModeKind Of(bool manual, bool auto)
        {
            // Manual wins when both flags are set.
            if (manual) return AbModeKind.Manual;
            if (!auto) return AbModeKind.Off;
            return AbModeKind.Auto;
        }

        public static void Next(bool manual, bool auto, out bool nextManual, out bool nextAuto)
        {
            // Repeated presses cycle Off → Auto → Manual → Off. An input with both flags set
            // counts as Manual and goes to Off.
            if (manual)     { nextManual = false; nextAuto = false; }   // Manual → Off
            else if (auto) { nextManual = true;  nextAuto = false; }   // Auto → Manual
            else            { nextManual = false; nextAuto = true;  }   // Off  → Auto
        }

        public static string Label(AbModeKind kind, double lightThrottle)
        {
            switch (kind)
            {
                // P0 prints the fraction as a percentage, so 0.85 shows as 85%.
                case AbModeKind.Auto: return string.Format(Loc.T("自动（油门 {0:P0} 起）", "Auto (from {0:P0} throttle)"), lightThrottle);
                case AbModeKind.Manual: return Loc.T("强制开", "Forced on");
                default: return Loc.T("关", "Off");
            }
        }

        /// <summary>
        /// Desired reheat fraction for a mode/throttle (feed to AfterburnerTransient.Step).
        ///  Off    → 0 regardless of throttle.
        ///  Auto   → AfterburnerTransient.Target(throttle, light, auto=true, manual=false).
        ///  Manual → 1.0 regardless of throttle.
        /// </summary>
        public static double Target(AbModeKind kind, double throttle, double lightThrottle)
        {
            switch (kind)
            {
                case AbModeKind.Auto: return AfterburnerTransient.Target(throttle, lightThrottle, true, false);
                case AbModeKind.Manual: return 1.0;
                default: return 0.0;
            }
        }
    }
}
