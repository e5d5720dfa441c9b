using System;

namespace GaldeRo.Core
{
    /// <summary>
    /// First-order lag. The first finite target is taken directly, so readouts do not ramp up from
    /// 0.
    /// </summary>
    public sealed class Lag
    {
        private double _v;
        private bool _init;

        public double Value
        {
            get { return _v; }
        }

        public bool Primed
        {
            get { return _init; }
        }
        public void Reset()
        {
            _init = false;
            _v = 0.0;
        }
        /// <summary>
        /// The blend factor is 1 − e^(−dt/τ): a step with dt = τ covers 63.2% of the gap. NaN or
        /// infinite targets are ignored and do not prime the lag. dt ≤ 0 holds the value, and τ ≤
        /// 1e-5 snaps to the target.
        /// </summary>
        public double Step(double target, double dt, double tau)
        {
            if (double.IsNaN(target) || double.IsInfinity(target))
            {
                return _v;
            }
            if (!_init)
            {
                _init = true;
                _v = target;
                return _v;
            }
            if (dt <= 0)
            {
                return _v;
            }
            if (tau <= 1e-5)
            {
                _v = target;
                return _v;
            }
            double a = 1.0 - Math.Exp(-dt / tau);
            _v += (target - _v) * a;
            return _v;
        }
    }
}
