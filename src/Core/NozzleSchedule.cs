/*
 * Sizes the nozzle throat area from design constants, the afterburner fraction and a speed value,
 * and can pull it toward a temperature-based demand. ThroatArea gives the open-loop schedule,
 * ThroatAreaNeed scales the dry area by a temperature ratio, and ThroatAreaInstalled blends the
 * two by a weight taken from the control kind's rank. NozzleVisual reuses AbAreaGain and
 * DryFactor, so the drawn petals follow the same schedule.
 */
using System;
using GaldeRo.Core;

namespace GaldeRo.Core
{
    public static class NozzleSchedule
    {
        /// <summary>
        /// Full afterburner enlarges the throat area by 36 %; for example, an A8 of 0.5 becomes
        /// 0.68.
        /// </summary>
        public const double AbAreaGain = 0.36;
        public const double DryIdleFactor = 0.94;

        /// <summary>
        /// Ranks are compared rather than kinds. Any kind ranked at or above Fadec gets weight 1,
        /// and any kind ranked at or above Analog but below Fadec gets 0.5. Lower kinds get 0 and
        /// keep the pure schedule.
        /// </summary>
        public static double ClosedLoopWeight(ControlKind control)
        {
            int rank = ControlSystem.Rank(control);
            if (rank >= ControlSystem.Rank(ControlKind.Fadec))
            {
                return 1.0;
            }
            if (rank >= ControlSystem.Rank(ControlKind.Analog))
            {
                return 0.5;
            }
            return 0.0;
        }

        public static double ThroatAreaInstalled(EngineDesignData d, DesignConstants c, double abFrac,
            double nc, double t7, ControlKind control)
        {
            double scheduled = ThroatArea(d, c, abFrac, nc);

            double weight = ClosedLoopWeight(control);
            if (weight <= 0.0)
            {
                return scheduled;
            }

            // ThroatAreaNeed takes no afterburner fraction, so at full weight the result depends
            // only on nc and t7.
            double need = ThroatAreaNeed(d, c, nc, t7);
            if (need <= 0.0 || scheduled <= 0.0)
            {
                return scheduled;
            }

            if (weight >= 1.0)
            {
                return need;
            }

            // Example: weight 0.5, scheduled 0.68 and need 0.60 give 0.64.
            return scheduled * (1.0 - weight) + need * weight;
        }

        public static bool CanVary(NozzleKind kind)
        {
            return kind == NozzleKind.Variable || kind == NozzleKind.ConvergingDiverging;
        }

        public static double ThroatArea(EngineDesignData d, DesignConstants c, double abFrac)
        {
            return ThroatArea(d, c, abFrac, 1.0);
        }

        public static double ThroatArea(EngineDesignData d, DesignConstants c, double abFrac, double nc)
        {
            if (d == null || c == null)
            {
                return 0.0;
            }

            // The fraction is clamped to 0..1, and a fixed nozzle then discards it entirely.
            double frac = abFrac;
            if (frac < 0.0)
            {
                frac = 0.0;
            }
            if (frac > 1.0)
            {
                frac = 1.0;
            }
            bool varies = CanVary(d.Nozzle);
            if (!varies)
            {
                frac = 0.0;
            }
            return c.A8 * DryFactor(nc, varies) * (1.0 + AbAreaGain * frac);
        }

        public static double ThroatAreaNeed(EngineDesignData d, DesignConstants c, double nc, double t7)
        {
            if (d == null || c == null || !CanVary(d.Nozzle))
            {
                return 0.0;
            }
            if (c.T7D <= 0.0 || t7 <= 0.0 || double.IsNaN(t7) || double.IsInfinity(t7))
            {
                // A missing or non-finite temperature falls back to the dry area with a ratio of
                // 1.
                return c.A8 * DryFactor(nc, true);
            }

            // Area grows with the square root of t7 over T7D. A t7 of 1.5 times T7D gives 1.225,
            // anything below design is held at 1, and twice design is capped at 1.414.
            double ratio = Math.Sqrt(t7 / c.T7D);
            if (ratio < 1.0)
            {
                ratio = 1.0;
            }
            const double cap = 1.414;
            if (ratio > cap)
            {
                ratio = cap;
            }
            return c.A8 * DryFactor(nc, true) * ratio;
        }

        public static double DryFactor(double nc, bool canVary)
        {
            if (!canVary)
            {
                return 1.0;
            }
            double n = nc;
            if (double.IsNaN(n) || n < 0.0)
            {
                return 1.0;
            }
            if (n > 1.0)
            {
                n = 1.0;
            }
            // The factor runs linearly from 0.94 at nc 0 to 1 at nc 1, so nc 0.5 gives 0.97. A NaN
            // or negative nc returns 1, not the idle value.
            return DryIdleFactor + (1.0 - DryIdleFactor) * n;
        }

        public static string Describe(EngineDesignData d)
        {
            if (d == null)
            {
                return "";
            }
            if (!CanVary(d.Nozzle))
            {
                return Loc.T("固定收敛喷管：加力时喷口不能放大，推力会被憋掉一部分",
                    "Fixed converging nozzle: it cannot open up with the afterburner lit, so some thrust is choked away");
            }
            // AbAreaGain is formatted with P0 and shows as a whole percentage, for example 36 %.
            return string.Format(
                Loc.T("可变喷口：满加力时喉道放大约 {0:P0}", "Variable nozzle: at full afterburner the throat opens about {0:P0}"),
                AbAreaGain);
        }
    }
}
