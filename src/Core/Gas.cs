/*
 * Provides gas properties and flow relations: temperature-dependent gamma and Cp, a two-layer
 * standard atmosphere, isentropic stagnation values, choked mass flow, and two nozzle models.
 * Nozzle is a simple convergent model that either chokes at the fixed critical pressure ratio or
 * expands fully to ambient. NozzleFlow fills a NozzleState and chooses among three paths: a
 * supersonic converging-diverging case, a subsonic throat case solved by bisection on mass flow,
 * and a general path that also receives rejected converging-diverging cases. MachFromAreaRatio
 * inverts the isentropic area–Mach relation, and DesignAreaRatio gives the fully expanded area
 * ratio for a pressure ratio.
 */
using System;

namespace GaldeRo.Core
{
    // 气体动力学：比热、音速、标准大气、滞止参数与喷管流动
    public static class Gas
    {
        public const double R = 287.05;           // 气体常数（焦耳/（公斤·开））
        public const double G0 = 9.80665;         // 标准重力（米/秒²）
        public const double CpAir = 1004.5;       // 空气定压比热（焦耳/（公斤·开））
        public const double GammaAir = 1.4;

        public const double LhvJet = 4.3e7;       // 航空煤油低热值（焦耳/公斤）
        /// <summary>
        /// Equals 1.2^3.5, the sonic pressure ratio for gamma 1.4. It stays fixed even where
        /// Gamma(tt) is lower.
        /// </summary>
        public const double NprCrit = 1.893;      // 临界喷管压比

        public const double T0 = 288.15;          // 海平面标准温度（开）
        public const double P0 = 101325.0;        // 海平面标准压力（帕）

        // 比热比：随温度与油气比升高而下降，限在 1.1~1.4
        public static double Gamma(double t, double far = 0.0)
        {
            // Gamma only starts falling above 300 K: at 1300 K and zero fuel-air ratio it is 1.4 −
            // 0.1 × 0.5 = 1.35.
            double g = GammaAir - 0.1 * Math.Max((t - 300.0) * 0.0005, 0.0) * (1.0 + far);
            return Math.Min(GammaAir, Math.Max(1.1, g));
        }

        // 定压比热：随温度与油气比升高，限在 CpAir~1404.5
        public static double Cp(double t, double far = 0.0)
        {
            // Uses the same temperature term as Gamma: 1300 K at zero fuel-air ratio gives 1004.5
            // + 250 × 0.5 = 1129.5.
            double cp = CpAir + 250.0 * Math.Max((t - 300.0) * 0.0005, 0.0) * (1.0 + 10.0 * far);
            return Math.Min(1404.5, Math.Max(CpAir, cp));
        }

        // 国际标准大气：对流层与平流层下段
        public static void Isa(double altM, out double p, out double t)
        {
            // Below 11 km, temperature falls 6.5 K per km and pressure follows a power law with
            // exponent g0 / (R × 0.0065). Negative altitudes use the same formula. From 11 km up,
            // the layer stays isothermal at 216.65 K, and no higher layer is modeled.
            if (altM < 11000.0)
            {
                t = T0 - 0.0065 * altM;
                p = P0 * Math.Pow(t / T0, 5.255932362359814);
            }
            else
            {
                t = 216.65;
                p = 22632.06 * Math.Exp(-G0 * (altM - 11000.0) / (R * t));
            }
        }

        public static double SoundSpeed(double t)
        {
            // Uses a fixed gamma of 1.4, not Gamma(t); at 288.15 K this gives about 340.3 m/s.
            return Math.Sqrt(401.87 * t); // 1.4 × R = 401.87
        }

        // 由静压、静温与马赫数求滞止压力与滞止温度
        public static void Total(double p, double t, double mach, out double pt, out double tt)
        {
            // Also uses a fixed gamma of 1.4: Mach 0.8 raises total temperature by a factor of
            // 1.128.
            tt = t * (1.0 + 0.5 * (GammaAir - 1.0) * mach * mach);
            pt = p * Math.Pow(tt / t, GammaAir / (GammaAir - 1.0));
        }

        // 喉道壅塞时通过给定面积的质量流量（公斤/秒）
        public static double ChokedFlow(double area, double pt, double tt, double gamma = 0.0)
        {
            if (area <= 0.0 || pt <= 0.0 || tt <= 0.0) return 0.0;
            // A gamma of zero or less means it is derived from tt.
            double g = gamma > 0.0 ? gamma : Gamma(tt);
            return area * pt * Math.Sqrt(g / (R * tt))
                * Math.Pow(1.0 + 0.5 * (g - 1.0), -0.5 * (g + 1.0) / (g - 1.0));
        }

        // 收敛喷管：出口速度、出口面积、出口压力与推力
        public static void Nozzle(double mdot, double pt, double tt, double pAmb, double etaN,
            out double ve, out double ae, out double pe, out double thrust, out bool choked)
        {
            ve = 0.0;
            ae = 0.0;
            pe = pAmb;
            thrust = 0.0;
            choked = false;
            if (mdot <= 0.0 || pt <= 0.0 || tt <= 0.0) return;

            double g = Gamma(tt);
            double npr = pt / Math.Max(pAmb, 1.0);
            double tRatio;
            // At or above the critical ratio, the exit stays sonic at pt / 1.893 and the leftover
            // pressure appears as pressure thrust; below it, the jet expands fully to ambient.
            if (npr >= NprCrit)
            {
                tRatio = 2.0 / (g + 1.0);
                pe = pt / NprCrit;
                choked = true;
            }
            else
            {
                tRatio = Math.Pow(1.0 / npr, (g - 1.0) / g);
                pe = pAmb;
            }
            double cp = Cp(tt);
            double veIdeal = Math.Sqrt(Math.Max(2.0 * cp * tt * (1.0 - tRatio), 0.0));
            // Efficiency scales kinetic energy, so velocity takes its square root, while the exit
            // area is sized with the ideal velocity.
            ve = veIdeal * Math.Sqrt(Math.Max(etaN, 0.0));
            double te = tt * tRatio;
            double rho = pe / (R * te);
            if (rho > 0.0 && veIdeal > 0.0) ae = mdot / (rho * veIdeal);
            thrust = mdot * ve + (pe - pAmb) * ae;
        }

        // 由面积比反求马赫数（二分法），supersonic 选超声速支
        public static double MachFromAreaRatio(double areaRatio, double g, bool supersonic)
        {
            // Ratios at or below 1 return Mach 1, the throat condition.
            if (areaRatio <= 1.000000001) return 1.0;
            double expo = (g + 1.0) / (2.0 * (g - 1.0));
            Func<double, double> areaOf = m =>
                1.0 / m * Math.Pow(2.0 / (g + 1.0) * (1.0 + 0.5 * (g - 1.0) * m * m), expo);
            double lo = supersonic ? 1.0 : 1e-4;
            double hi = supersonic ? 12.0 : 1.0;
            // Eighty halvings bracket the root. A/A* rises with Mach above 1 and falls below it,
            // which is why the two branches move lo on opposite comparisons. Supersonic results
            // are capped at Mach 12. Example: a ratio of 1.6875 with gamma 1.4 gives Mach 2.
            for (int i = 0; i < 80; i++)
            {
                double mid = 0.5 * (lo + hi);
                double ar = areaOf(mid);
                if (supersonic)
                {
                    if (ar < areaRatio) lo = mid;
                    else hi = mid;
                }
                else if (ar > areaRatio) lo = mid;
                else hi = mid;
            }
            return 0.5 * (lo + hi);
        }

        // 完全膨胀所需的出口/喉道面积比
        public static double DesignAreaRatio(double pt, double pAmb, double tt)
        {
            double g = Gamma(tt);
            double npr = pt / Math.Max(pAmb, 1.0);
            if (npr <= NprCrit) return 1.0;
            // me is the fully expanded exit Mach. With tt at or below 300 K (gamma 1.4), a
            // pressure ratio of 7.824 gives Mach 2 and an area ratio of 1.6875.
            double me = Math.Sqrt(Math.Max(2.0 / (g - 1.0) * (Math.Pow(npr, (g - 1.0) / g) - 1.0), 0.0));
            if (me < 1.0) return 1.0;
            double expo = (g + 1.0) / (2.0 * (g - 1.0));
            return 1.0 / me * Math.Pow(2.0 / (g + 1.0) * (1.0 + 0.5 * (g - 1.0) * me * me), expo);
        }

        // 按喷管形态与几何求出口状态
        public static NozzleState NozzleFlow(double mdot, double pt, double tt, double pAmb, double etaN,
            NozzleKind kind, double aThroat, double areaRatio)
        {
            var s = new NozzleState();
            s.Pe = pAmb;
            if (mdot <= 0.0 || pt <= 0.0 || tt <= 0.0) return s;

            double g = Gamma(tt);
            double cp = Cp(tt);
            double npr = pt / Math.Max(pAmb, 1.0);
            bool critical = npr >= NprCrit;
            s.Choked = critical;
            double chokedFlow = aThroat > 1e-12 ? ChokedFlow(aThroat, pt, tt) : 0.0;
            // The throat counts as full when no throat area is given or the flow reaches 98% of
            // its choked capacity. A part-filled throat clears Choked even above the critical
            // ratio.
            bool throatFull = aThroat <= 1e-12 || mdot >= chokedFlow * 0.98;
            if (!throatFull) s.Choked = false;

            // 收扩喷管：喉道壅塞时按面积比走超声速支
            if (kind == NozzleKind.ConvergingDiverging && critical && throatFull && areaRatio > 1.000001)
            {
                double me = MachFromAreaRatio(areaRatio, g, true);
                double pe = pt / Math.Pow(1.0 + 0.5 * (g - 1.0) * me * me, g / (g - 1.0));
                // Exit pressure below ambient means over-expansion. That case, and an exit the
                // flow fills to less than 98%, both set Separated and fall through to the general
                // path, which recomputes velocity, pressure, Mach and area.
                if (pe >= pAmb)
                {
                    double te = tt / (1.0 + 0.5 * (g - 1.0) * me * me);
                    double veIdeal = Math.Sqrt(Math.Max(2.0 * cp * (tt - te), 0.0));
                    s.MachE = me;
                    s.Supersonic = me > 1.0;
                    s.Pe = pe;
                    s.Te = te;
                    s.Ve = veIdeal * Math.Sqrt(Math.Max(etaN, 0.0));
                    double rho = pe / (R * te);
                    double aExit = areaRatio > 0.0 ? areaRatio * aThroat : 0.0;
                    double aFlow = 0.0;
                    if (rho > 0.0 && veIdeal > 0.0) aFlow = mdot / (rho * veIdeal);
                    // Accepted when the geometry is unknown or the flow fills at least 98% of the
                    // exit. AeMismatch then records how far the continuity area exceeds or falls
                    // short of the geometric exit.
                    if (aExit <= 0.0 || aFlow <= 0.0 || aFlow >= aExit * 0.98)
                    {
                        if (aExit > 0.0)
                        {
                            s.Ae = aExit;
                            s.AeGeometric = true;
                            s.AeMismatch = aFlow > 0.0 ? (aFlow - aExit) / aExit : 0.0;
                        }
                        else
                        {
                            s.Ae = aFlow;
                        }
                        s.Momentum = mdot * s.Ve;
                        s.Pressure = (s.Pe - pAmb) * s.Ae;
                        s.Thrust = s.Momentum + s.Pressure;
                        return s;
                    }
                    s.Separated = true;
                    s.AeMismatch = (aFlow - aExit) / aExit;
                }
                s.Separated = true;
            }

            double tRatio = critical ? 2.0 / (g + 1.0) : Math.Pow(1.0 / npr, (g - 1.0) / g);

            // 亚临界且给了喉道面积：按流量反求喉道马赫数
            if (!critical && kind == default(NozzleKind) && aThroat > 1e-12)
            {
                double expo = (g + 1.0) / (2.0 * (g - 1.0));
                double flowParam = aThroat * pt / Math.Sqrt(tt) * Math.Sqrt(g / R);
                double lo = 1e-5;
                double hi = 1.0;
                for (int i = 0; i < 60; i++)
                {
                    double mid = 0.5 * (lo + hi);
                    if (flowParam * mid * Math.Pow(1.0 + 0.5 * (g - 1.0) * mid * mid, -expo) < mdot) lo = mid;
                    else hi = mid;
                }
                double mach = 0.5 * (lo + hi);
                double tr = 1.0 / (1.0 + 0.5 * (g - 1.0) * mach * mach);
                double te = tt * tr;
                double pe = pt * Math.Pow(tr, g / (g - 1.0));
                // If the throat static pressure would drop below ambient, it is held at ambient,
                // Separated and BackPressure are set, and velocity comes from continuity at
                // ambient density.
                if (pe < pAmb)
                {
                    s.Separated = true;
                    s.BackPressure = true;
                    pe = pAmb;
                    double rho = pAmb / (R * te);
                    s.Ve = mdot / (rho * aThroat) * Math.Sqrt(Math.Max(etaN, 0.0));
                }
                else
                {
                    s.Ve = mach * Math.Sqrt(Math.Max(g * R * te, 0.0)) * Math.Sqrt(Math.Max(etaN, 0.0));
                }
                s.MachE = mach;
                s.Te = te;
                s.Pe = pe;
                s.Ae = aThroat;
                s.Momentum = mdot * s.Ve;
                s.Pressure = (s.Pe - pAmb) * s.Ae;
                s.Thrust = s.Momentum + s.Pressure;
                return s;
            }

            double veIdeal2 = Math.Sqrt(Math.Max(2.0 * cp * tt * (1.0 - tRatio), 0.0));
            s.Ve = veIdeal2 * Math.Sqrt(Math.Max(etaN, 0.0));
            s.Te = tt * tRatio;
            s.Pe = critical ? pt / NprCrit : pAmb;
            // Critical flow exits at Mach 1; otherwise the Mach number is the one fully expanded
            // to ambient from npr.
            s.MachE = critical
                ? 1.0
                : Math.Sqrt(Math.Max(2.0 / (g - 1.0) * (Math.Pow(npr, (g - 1.0) / g) - 1.0), 0.0));
            double rhoE = s.Pe / (R * s.Te);
            // A given throat area is taken as the exit area, with AeMismatch comparing the
            // continuity area against it. Without one, the continuity area itself is used.
            if (aThroat > 1e-12)
            {
                s.Ae = aThroat;
                s.AeGeometric = true;
                if (rhoE > 0.0 && veIdeal2 > 0.0)
                    s.AeMismatch = (mdot / (rhoE * veIdeal2) - aThroat) / aThroat;
            }
            else if (rhoE > 0.0 && veIdeal2 > 0.0)
            {
                s.Ae = mdot / (rhoE * veIdeal2);
            }
            s.Momentum = mdot * s.Ve;
            s.Pressure = (s.Pe - pAmb) * s.Ae;
            s.Thrust = s.Momentum + s.Pressure;
            // A converging nozzle fed more than 102% of its choked capacity is flagged
            // BackPressure, and its thrust is left as computed.
            if (kind == NozzleKind.Converging && critical && aThroat > 0.0)
            {
                double cap = ChokedFlow(aThroat, pt, tt, g);
                if (mdot > cap * 1.02) s.BackPressure = true;
            }
            return s;
        }

        // 喷管出口状态
        public struct NozzleState
        {
            public double Ve;         // 出口速度（米/秒，已计入喷管效率）
            public double Ae;         // 出口面积（平方米）
            public double Pe, Te, Thrust, MachE;
            public double Momentum, Pressure; // 动量推力与压力推力（牛）
            /// <summary>
            /// Supersonic is set only on the converging-diverging path, and nothing later clears
            /// it.
            /// </summary>
            public bool Choked, Supersonic, Separated, BackPressure;
            public bool AeGeometric;  // Ae 取的是喷管几何面积
            /// <summary>
            /// Positive when the flow needs more area than the geometry gives; 0.1 means 10% more.
            /// </summary>
            public double AeMismatch; // 流量所需面积相对几何面积的偏差
        }
    }
}
