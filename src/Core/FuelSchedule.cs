/*
 * Builds a nine-point fuel-flow table by sampling the cycle at evenly spaced spools for one
 * altitude, Mach number and afterburner fraction, then reads it in both directions. Build stores
 * failed points as NaN and raises each valid point to at least the previous valid one, so the
 * valid entries never decrease. FuelAt interpolates fuel from spool, and SpoolFor inverts the
 * table; both work around NaN entries. FuelLoop calls SpoolFor to turn its fuel decision into a
 * target spool.
 */
using System;

namespace GaldeRo.Core
{
    // 同一高度、同一马赫数、同一加力比例下的油量-转速表：转速在 0.15~1.0 之间均分九点
    public sealed class FuelSchedule
    {
        public const int Points = 9;
        public const double LoSpool = 0.15;
        public const double HiSpool = 1.0;

        public double Alt, Mach;
        public double AbFrac;              // 做这张表时的加力比例
        public double FullThrust;          // 最高转速点的推力（牛）
        public double MinFuel { get { return Valid ? Fuel[0] : 0.0; } }
        public double MaxFuel { get { return Valid ? Fuel[Points - 1] : 0.0; } }

        public readonly double[] Spool = new double[Points];
        public readonly double[] Fuel = new double[Points];
        public bool Valid;

        public static FuelSchedule Build(ICycleSampler sampler, double alt, double mach, double abFrac)
        {
            var s = new FuelSchedule();
            s.Alt = alt;
            s.Mach = mach;
            s.AbFrac = abFrac;
            if (sampler == null) return s;

            double prev = 0.0;
            bool any = false;
            for (int i = 0; i < Points; i++)
            {
                // Spools step by 0.85 / 8 = 0.10625, so i = 4 lands on 0.575 and i = 8 on 1.0.
                double sp = LoSpool + (HiSpool - LoSpool) * i / (Points - 1);
                s.Spool[i] = sp;
                var r = sampler.Sample(sp, alt, mach, abFrac, -1.0);
                double f = r.Valid && r.FuelFlow > 0.0 ? r.FuelFlow : 0.0;
                if (!r.Valid || f <= 0.0)
                {
                    s.Fuel[i] = double.NaN;
                    continue;
                }
                // prev carries across NaN gaps, so each point is compared with the last valid one,
                // not with its direct neighbor.
                if (f < prev) f = prev; // 钳成单调不减
                prev = f;
                s.Fuel[i] = f;
                // FullThrust is set only when the top point is valid; otherwise it keeps its
                // default.
                if (i == Points - 1) s.FullThrust = r.Thrust;
                any = true;
            }
            // Valid needs at least one usable point; a table where every sample failed reports
            // zero for both fuel ends.
            s.Valid = any && prev > 0.0;
            return s;
        }

        // 按转速线性插值油量（公斤/秒），区间外取端点
        public double FuelAt(double spool)
        {
            if (!Valid) return 0.0;
            if (spool <= Spool[0]) return Fuel[0];
            if (spool >= Spool[Points - 1]) return Fuel[Points - 1];

            for (int i = 0; i < Points - 1; i++)
            {
                // Picks the first segment whose upper spool is at or above the input. For 0.6,
                // that is 0.575 to 0.68125, with t ≈ 0.235.
                if (!(spool > Spool[i + 1]))
                {
                    double a = Fuel[i], b = Fuel[i + 1];
                    // A NaN neighbor makes the segment return the other end instead of
                    // interpolating.
                    if (double.IsNaN(a) && double.IsNaN(b)) return 0.0;
                    if (double.IsNaN(a)) return b;
                    if (double.IsNaN(b)) return a;
                    double t = (spool - Spool[i]) / Math.Max(Spool[i + 1] - Spool[i], 1e-6);
                    return a + (b - a) * t;
                }
            }
            return Fuel[Points - 1];
        }

        // 按油量反查转速：落在两点之间做线性内插；低于最低点返回 0
        public double SpoolFor(double fuelKgPerSec)
        {
            if (!Valid || double.IsNaN(fuelKgPerSec)) return 0.0;
            double lo = double.NaN;
            // Takes the first non-NaN fuel entry as the table's low end.
            for (int k = 0; k < Points && double.IsNaN(lo); k++) lo = Fuel[k];
            if (fuelKgPerSec < lo) return 0.0;
            // 高于最大点返回最大点

            for (int i = 0; i < Points - 1; i++)
            {
                double a = Fuel[i], b = Fuel[i + 1];
                if (!double.IsNaN(a) && !double.IsNaN(b) && fuelKgPerSec <= b)
                {
                    // Flat segments, which monotonic clamping can leave behind, return the upper
                    // spool rather than dividing by nearly zero. Otherwise, a = 0.2, b = 0.3 and
                    // fuel 0.25 give t = 0.5, halfway between the two spools.
                    if (b - a < 1e-9) return Spool[i + 1];
                    double t = (fuelKgPerSec - a) / (b - a);
                    return Spool[i] + (Spool[i + 1] - Spool[i]) * t;
                }
            }
            return Spool[Points - 1];
        }

        public string Describe()
        {
            if (!Valid) return Loc.T("油量-转速表：建不起来（解算器没给出有效点）", "Fuel-to-speed table: cannot be built (the solver gave no valid point)");
            // Samples fuel at 0.15, 0.6 and 1.0 through FuelAt, so the 0.6 figure is interpolated
            // between table points.
            return string.Format(
                Loc.T("油量-转速表：{0:F0} m / M{1:F2}｜油量 {2:F3}~{3:F3} kg/s｜", "Fuel-to-speed table: {0:F0} m / M{1:F2} | fuel {2:F3}~{3:F3} kg/s |")
                    + "0.15→{4:F3}、0.60→{5:F3}、1.00→{6:F3}",
                Alt, Mach, MinFuel, MaxFuel, FuelAt(LoSpool), FuelAt(0.6), FuelAt(1.0));
        }
    }
}
