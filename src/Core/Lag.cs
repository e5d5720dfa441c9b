/*
 * Smooths a value toward a target with a first-order exponential lag, snapping to the first valid
 * target and ignoring NaN or infinite ones.
 */
using System;

namespace GaldeRo.Core
{
    public sealed class Lag
    {
        private double _value;
        private bool _init;

        public double Value
        {
            get { return _value; }
        }

        public bool Primed
        {
            get { return _init; }
        }
        /// <summary>
        /// After Reset, the next valid Step snaps straight to its target.
        /// </summary>
        public void Reset()
        {
            _init = false;
            _value = 0.0;
        }
        public double Step(double target, double dt, double tau)
        {
            if (double.IsNaN(target) || double.IsInfinity(target))
            {
                return _value;
            }
            if (!_init)
            {
                _init = true;
                _value = target;
                return _value;
            }
            if (dt <= 0)
            {
                return _value;
            }
            if (tau <= 1e-5)
            {
                _value = target;
                return _value;
            }
            // The blend fraction depends on dt/tau: a step of one tau moves the value about 63
            // percent of the remaining gap.
            double a = 1.0 - Math.Exp(-dt / tau);
            _value += (target - _value) * a;
            return _value;
        }
    }
}
