using System;

namespace GaldeRo.Core
{
    public sealed class TorsionResult
    {
        public bool Present;

        public double Radius;

        public double Wall;

        public double Length;

        public double Mass;

        public double Stiffness;

        public double Torque;

        public double TwistDeg;

        public double FreqHz;

        public string Note = "";
    }

    /// <summary>
    /// Steady-torque twist of the gearbox output hollow shaft: fan torque over
    /// the torsional stiffness of a steel tube as long as the gearbox.
    /// </summary>
    public static class Torsion
    {
        /// <summary>Steel shear modulus G for gearbox output shaft.</summary>
        public const double ShearModulus = 7.93e10;

        /// <summary>Steel density, kg/m³.</summary>
        public const double SteelDensity = 7850.0;

        /// <summary>Output shaft radius ≈ 0.30·r_fan.</summary>
        public const double RingRadiusFrac = 0.30;

        /// <summary>Gearbox output-shaft mass (kg) from fan power and gear ratio.</summary>
        public static double GearboxMass(double fanPowerKW, double ratio)
        {
            double p = fanPowerKW > 0.0 && GasState.IsFinite(fanPowerKW) ? fanPowerKW : 0.0;
            double gr = ratio > 1.0001 && GasState.IsFinite(ratio) ? ratio : 1.0;
            // 40 kg plus 0.0055 kg per kW per unit of ratio. E.g. 20 000 kW at ratio 3 gives 370
            // kg.
            return 40.0 + 0.0055 * p * gr;
        }

        /// <summary>
        /// Evaluate the torsional path.  Returns an empty result when there is no
        /// geared fan or the power or speed is not usable.
        /// </summary>
        public static TorsionResult Evaluate(EngineDesignData d, double fanPowerW, double fanRpm)
        {
            TorsionResult r = new TorsionResult();
            if (d == null || d.Fan == null || !d.HasFan)
                return r;

            double gr = d.Fan.GearRatio;
            // Written as negated comparisons so NaN fails the check as well.
            if (!(gr > 1.0001) || !GasState.IsFinite(gr))
                return r;
            if (!(fanPowerW > 0.0) || !GasState.IsFinite(fanPowerW))
                return r;
            if (!(fanRpm > 1.0) || !GasState.IsFinite(fanRpm))
                return r;

            double rFan = System.Math.Max(d.Fan.Diameter * 0.5, 0.02);
            double R = System.Math.Max(RingRadiusFrac * rFan, 0.02);
            double L = System.Math.Max(EngineLength.GearboxLength(d.Fan.Diameter, gr), 0.02);

            double m = GearboxMass(fanPowerW / 1000.0, gr);
            // Wall thickness from treating the mass as a thin tube, m = 2πRLtρ. It is held between
            // 4 mm and 0.45 R.
            double t = m / (2.0 * System.Math.PI * SteelDensity * R * L);
            t = System.Math.Min(System.Math.Max(t, 0.004), 0.45 * R);

            double outerR = R;
            double innerR = System.Math.Max(outerR - t, 0.0);
            // Polar moment of a hollow circular section, π/2·(Ro⁴ − Ri⁴).
            double J = 0.5 * System.Math.PI * (outerR * outerR * outerR * outerR
                - innerR * innerR * innerR * innerR);

            // Torsional stiffness GJ/L, in N·m per radian.
            double k = ShearModulus * J / L;
            double omega = fanRpm * 2.0 * System.Math.PI / 60.0;
            // E.g. 20 MW at 3000 rpm (314 rad/s) gives about 63.7 kN·m.
            double T = fanPowerW / System.Math.Max(omega, 1.0e-6);
            double twistRad = T / System.Math.Max(k, 1.0e-6);

            // Disc inertia ½·m·R², taking the shaft mass at the output-shaft radius.
            double iDisk = 0.5 * m * (RingRadiusFrac * rFan) * (RingRadiusFrac * rFan);
            // Natural frequency √(k/I)/2π in Hz; zero when the disc inertia is negligible.
            double fHz = iDisk > 1.0e-9
                ? System.Math.Sqrt(k / iDisk) / (2.0 * System.Math.PI)
                : 0.0;

            r.Present = true;
            r.Radius = R;
            r.Wall = t;
            r.Length = L;
            r.Mass = m;
            r.Stiffness = k;
            r.Torque = T;
            r.TwistDeg = twistRad * 180.0 / System.Math.PI;
            r.FreqHz = fHz;
            return r;
        }
    }
}
