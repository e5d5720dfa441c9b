/*
 * Updates held only when force is set or the target moves at least band away; with band 0.1, a
 * move from 0.5 to 0.55 is ignored.
 */
using System;

namespace GaldeRo.Core
{
    public static class Held
    {
        public static double Of(double target, ref double held, double band, bool force)
        {
            if (force || Math.Abs(target - held) >= band)
            {
                held = target;
            }
            return held;
        }
    }
}
