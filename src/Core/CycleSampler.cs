/*
 * Provides two ways to turn throttle, altitude, Mach and afterburner fraction into a performance
 * sample. GridSampler interpolates a precomputed dry table and, when a wet table exists, blends
 * thrust, fuel flow and T7 toward it by the afterburner fraction. RealtimeSampler runs the
 * off-design solver for each requested point. It can reuse its last sample when inputs move less
 * than set tolerances, or when the last solve is newer than the Hz interval. The last sample and
 * its input keys are shared under one lock.
 */
using System;
using System.Diagnostics;

namespace GaldeRo.Core
{
    /// <summary>Design point table (built offline) -> one interp per frame.</summary>
    public sealed class GridSampler : ICycleSampler
    {
        public PerformanceGrid Dry, Wet;
        public GridSampler(PerformanceGrid dry, PerformanceGrid wet = null) { Dry = dry; Wet = wet; }
        public PerformanceGrid.Sample Sample(double throttle, double alt, double mach, double abFrac, double a8Frac = -1)
        {
            var s = Dry != null ? Dry.Interp(throttle, alt, mach) : new PerformanceGrid.Sample();
            // Blending needs positive abFrac and valid dry and wet samples. abFrac 0.5 between 50
            // kN dry and 70 kN wet gives 60 kN. Fields other than thrust, fuel flow and T7 keep
            // their dry values.
            if (Wet != null && abFrac > 0 && s.Valid)
            {
                var w = Wet.Interp(throttle, alt, mach);
                if (w.Valid)
                {
                    s.Thrust += (w.Thrust - s.Thrust) * abFrac;
                    s.FuelFlow += (w.FuelFlow - s.FuelFlow) * abFrac;
                    s.T7 += (w.T7 - s.T7) * abFrac;
                    // SFC is recomputed from the blended values as fuel flow × 3600 / thrust.
                    // Thrust at or below 1e-6 keeps the dry SFC.
                    s.Sfc = s.Thrust > 1e-6 ? s.FuelFlow * 3600.0 / s.Thrust : s.Sfc;
                }
            }
            return s;
        }
        public string Describe() => Dry == null ? "网格：没有"
            : $"网格：{Dry.Nt}×{Dry.Na}×{Dry.Nm} 点{(Wet != null ? "，另有一张加力表" : "")}（预解插值）";
    }

    /// <summary>Solve the off-design point itself, each frame.</summary>
    public sealed class RealtimeSampler : ICycleSampler
    {
        readonly EngineDesignData _design;
        readonly DesignConstants _consts;
        readonly int _maxIter;
        /// <summary>
        /// Static, so every RealtimeSampler measures time on one shared clock.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public IntakeInstall Install;
        private readonly object _lock = new object();
        PerformanceGrid.Sample _last = new PerformanceGrid.Sample();
        bool _hasLast;
        /// <summary>
        /// Inputs of the last solve. NaN in _lastKeyT marks that there is nothing to match against.
        /// </summary>
        double _lastKeyT = double.NaN, _lastKeyA, _lastKeyM, _lastKeyAb, _lastKeyA8;
        /// <summary>
        /// Maximum solves per second. Zero or less solves on every call that the cache does not
        /// serve.
        /// </summary>
        public double Hz;
        public bool UseToleranceCache;
        public double TolThrottle = 0.01, TolAlt = 15.0, TolMach = 0.02, TolAb = 0.02;
        public int SolveCount;
        public double LastMs;
        public string LastError = "";
        double _lastSolveMs;

        public RealtimeSampler(EngineDesignData d, DesignConstants c, int maxIter = 24, IntakeInstall install = null)
        { _design = d; Install = install; _consts = c; _maxIter = maxIter; }

        public PerformanceGrid.Sample Sample(double throttle, double alt, double mach, double abFrac, double a8Frac = -1)
        {
            // The tolerance cache is checked before the rate limit, so a close match returns even
            // after the interval has passed.
            if (TryGetCached(throttle, alt, mach, abFrac, a8Frac, out var cached)) return cached;
            double now = Clock.Elapsed.TotalMilliseconds;
            if (Hz > 0 && _hasLast)
            {
                // At Hz 30 the interval is about 33.3 ms, counted from the end of the previous
                // solve.
                double interval = 1000.0 / Hz;
                if (now - _lastSolveMs < interval)
                {
                    lock (_lock) { return _last; }  // held sample, no recompute this frame
                }
            }
            var s = SolveNow(throttle, alt, mach, abFrac, a8Frac);
            lock (_lock) { _last = s; _hasLast = true; }
            return s;
        }

        private bool TryGetCached(double throttle, double alt, double mach, double abFrac, double a8Frac, out PerformanceGrid.Sample s)
        {
            s = null;
            if (!UseToleranceCache) return false;
            lock (_lock)
            {
                // Invalidate sets both of these conditions, and either one blocks a match.
                if (!_hasLast || double.IsNaN(_lastKeyT)) return false;
                if (Math.Abs(throttle - _lastKeyT) > TolThrottle) return false;
                if (Math.Abs(alt - _lastKeyA) > TolAlt) return false;
                if (Math.Abs(mach - _lastKeyM) > TolMach) return false;
                if (Math.Abs(abFrac - _lastKeyAb) > TolAb) return false;
                // a8Frac is compared only when it is given (non-negative), and it reuses TolAb as
                // its tolerance.
                if (a8Frac >= 0 && Math.Abs(a8Frac - _lastKeyA8) > TolAb) return false;
                s = _last;
                return true;
            }
        }

        private PerformanceGrid.Sample SolveNow(double throttle, double alt, double mach, double abFrac, double a8Frac = -1)
        {
            var sw = Stopwatch.StartNew();
            var s = new PerformanceGrid.Sample();
            try
            {
                OffDesignResult r = OffDesign.Solve(_design, alt, mach, throttle, abFrac, _consts, _maxIter, -1, 0.0, 1.0, 0, Install, a8Frac);
                s.Thrust = r.Ok ? r.NetThrust : 0;
                s.Sfc = r.Ok ? r.Sfc : 0;
                s.MassFlow = r.MdotAir;
                s.MdotCore = r.MdotCore;
                s.ThrustCore = r.ThrustCore;
                s.FuelFlow = r.FuelFlow;
                s.N1 = r.N1Pct; s.N2 = r.N2Pct; s.N3 = r.N3Pct;
                s.Egt = r.T5; s.T7 = r.T7; s.T4 = r.T4; s.WComp = r.WComp;
                s.SurplusW = SpoolDynamics.HeadroomW(r);
                // A converged point with zero or negative net thrust is still marked invalid.
                s.Valid = r.Ok && r.NetThrust > 0;
                LastError = r.Ok ? "" : (r.Errors.Count > 0 ? r.Errors[0] : "");
            }
            catch (Exception e) { LastError = e.GetType().Name + ": " + e.Message; s.Valid = false; }
            sw.Stop();
            LastMs = sw.Elapsed.TotalMilliseconds;
            _lastSolveMs = Clock.Elapsed.TotalMilliseconds;
            SolveCount++;
            // Keys are stored even when the solve failed or threw. The cache can then return that
            // invalid sample for nearby inputs until they move away or Invalidate runs.
            lock (_lock)
            {
                _lastKeyT = throttle;
                _lastKeyA = alt;
                _lastKeyM = mach;
                _lastKeyAb = abFrac;
                _lastKeyA8 = a8Frac;
            }
            return s;
        }

        /// <summary>Drop the cache so the next call recomputes (after a design edit).</summary>
        public void Invalidate()
        {
            // Clearing _hasLast also stops the rate limit from handing back the old sample.
            lock (_lock)
            {
                _hasLast = false;
                _lastKeyT = double.NaN;
            }
        }

        public string Describe() => $"实时：{(Hz > 0 ? $"{Hz:F0} Hz" : "每帧算")}｜已算 {SolveCount} 次｜最近 {LastMs:F2} ms"
            + (string.IsNullOrEmpty(LastError) ? "" : "｜上一处不成立：" + LastError);
    }
}
