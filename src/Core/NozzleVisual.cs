/*
 * Turns the throat schedule into petal geometry. Each petal hinges at 0.975 of the exit radius and
 * tilts between -26° and 20°, and the exit factor is the hinge plus petal length times the sine of
 * the tilt, over the radius. OpenFor gets a target radius from RadiusScale, which reuses
 * NozzleSchedule's gain and dry factor, and OpenForRadius inverts the geometry into an opening
 * fraction. Vec3 backs ThrustVector, which leans thrust from the commands that VectorCommand
 * dead-bands and slew-limits.
 */
using System;

namespace GaldeRo.Core
{
    public static class NozzleVisual
    {
        public const double TiltMin = -26.0;
        public const double TiltMax = 20.0;
        public const double HingeFactor = 0.975;
        public const double LengthFactor = 0.48;
        public const double MinLength = 0.055;

        /// <summary>
        /// Below an rExit of about 0.115, the 0.055 floor sets the petal length instead of
        /// 0.48·rExit.
        /// </summary>
        public static double PetalLength(double rExit)
        {
            if (rExit <= 0.0)
            {
                return MinLength;
            }
            return Math.Max(MinLength, LengthFactor * rExit);
        }

        public static double PetalLength(double rExit, double lenFrac)
        {
            // A non-positive or NaN lenFrac counts as 1, and the result is clamped to 0.6..1.8.
            double f = (lenFrac > 0.0) ? lenFrac : 1.0;
            if (f < 0.6)
            {
                f = 0.6;
            }
            if (f > 1.8)
            {
                f = 1.8;
            }
            if (rExit <= 0.0)
            {
                return MinLength;
            }
            return Math.Max(MinLength, LengthFactor * rExit * f);
        }

        /// <summary>
        /// Null, zero or negative gives 16. Other counts are clamped to 8..32 and odd ones are
        /// rounded down, so 9 becomes 8 and 31 becomes 30, and the result is always even.
        /// </summary>
        public static int CountOf(EngineDesignData d)
        {
            int n = (d != null) ? d.PetalCount : 0;
            if (n <= 0)
            {
                return 16;
            }
            if (n < 8)
            {
                n = 8;
            }
            if (n > 32)
            {
                n = 32;
            }
            if ((n & 1) == 1)
            {
                n -= 1;
            }
            return n;
        }

        public static double TiltOf(double openFrac)
        {
            double f = openFrac < 0.0 ? 0.0 : openFrac > 1.0 ? 1.0 : openFrac;
            return TiltMin + (TiltMax - TiltMin) * f;
        }

        /// <summary>
        /// This is the inverse of TiltOf: -26° maps to 0, 20° maps to 1, and 0° maps to 26/46 ≈
        /// 0.565.
        /// </summary>
        public static double OpenOfTilt(double tiltDeg)
        {
            return Clamp01((tiltDeg - TiltMin) / (TiltMax - TiltMin));
        }

        public static double ExitFactor(double openFrac, double rExit)
        {
            return ExitFactor(openFrac, rExit, 1.0);
        }

        /// <summary>
        /// With rExit 1 and lenFrac 1, fully closed gives 0.975 − 0.48·sin 26° ≈ 0.765 and fully
        /// open gives 0.975 + 0.48·sin 20° ≈ 1.139.
        /// </summary>
        public static double ExitFactor(double openFrac, double rExit, double lenFrac)
        {
            double petalLen = PetalLength(rExit, lenFrac);
            double rad = TiltOf(openFrac) * Math.PI / 180.0;
            // A near-zero radius would make the division blow up, so the hinge factor alone is
            // returned.
            if (rExit <= 1e-06)
            {
                return HingeFactor;
            }
            return HingeFactor + (petalLen * Math.Sin(rad) / rExit);
        }

        public static double OpenForRadius(double rExit, double rTarget)
        {
            return OpenForRadius(rExit, rTarget, 1.0);
        }

        public static double OpenForRadius(double rExit, double rTarget, double lenFrac)
        {
            if (rExit <= 1e-06)
            {
                return 0.0;
            }
            double petalLen = PetalLength(rExit, lenFrac);
            // Solves for sin θ. Clamping x to ±1 keeps Asin from returning NaN when the target is
            // beyond the petal's reach, and OpenOfTilt then clamps to the tilt range.
            double x = ((rTarget / rExit) - HingeFactor) * rExit / petalLen;
            if (x < -1.0)
            {
                x = -1.0;
            }
            if (x > 1.0)
            {
                x = 1.0;
            }
            return OpenOfTilt(Math.Asin(x) * 180.0 / Math.PI);
        }

        public static double RadiusScale(double throttle, double abFrac)
        {
            return RadiusScale(throttle, abFrac, true);
        }

        /// <summary>
        /// Radius goes as the square root of area, so both factors enter under roots. Full throttle
        /// with full afterburner gives √1.36 ≈ 1.166, and idle without afterburner gives √0.94 ≈
        /// 0.970. A fixed nozzle drops both parts and gives 1.
        /// </summary>
        public static double RadiusScale(double throttle, double abFrac, bool canVary)
        {
            double frac = abFrac;
            if (frac < 0.0)
            {
                frac = 0.0;
            }
            if (frac > 1.0)
            {
                frac = 1.0;
            }
            if (!canVary)
            {
                frac = 0.0;
            }
            double th = throttle;
            if (th < 0.0)
            {
                th = 0.0;
            }
            if (th > 1.0)
            {
                th = 1.0;
            }
            double area = 1.0 + (NozzleSchedule.AbAreaGain * frac);
            double dry = Math.Sqrt(NozzleSchedule.DryFactor(th, canVary));
            return Math.Sqrt(area) * dry;
        }

        public static double NominalFactor
        {
            get { return HingeFactor; }
        }

        public static double OpenFor(EngineDesignData d, double throttle, double abFrac)
        {
            if (d == null) return OpenFor(1.0, throttle, abFrac, false);
            return OpenFor(GaldeRoMeshBuilder.NozzleExitRadius(d), throttle, abFrac, d.Nozzle == NozzleKind.ConvergingDiverging,
                NozzleSchedule.CanVary(d.Nozzle), d.PetalLengthFrac);
        }

        public static double OpenFor(double rExit, double throttle, double abFrac, bool cd)
        {
            return OpenFor(rExit, throttle, abFrac, cd, true);
        }

        public static double OpenFor(double rExit, double throttle, double abFrac, bool cd, bool canVary)
        {
            return OpenFor(rExit, throttle, abFrac, cd, canVary, 1.0);
        }

        public static double OpenFor(double rExit, double throttle, double abFrac, bool cd, bool canVary, double lenFrac)
        {
            // Example: rExit 1, full throttle and full afterburner with no CD give an rTarget of
            // about 1.137, a tilt of about 19.7° and an opening of about 0.994. The 4 % extra for
            // a converging-diverging nozzle pushes the target past 20°, so the opening clamps to
            // 1.
            double rTarget = rExit * NominalFactor * RadiusScale(throttle, abFrac, canVary) * (cd ? 1.04 : 1.0);
            return OpenForRadius(rExit, rTarget, lenFrac);
        }

        public static string Describe(double rExit)
        {
            double fClosed = ExitFactor(0.0, rExit);
            double fOpen = ExitFactor(1.0, rExit);
            // √1.36 ≈ 1.166, the radius growth that a 36 % area gain gives.
            double boost = Math.Sqrt(1.0 + 0.36);
            return string.Format(
                "花瓣：铰在 {0:F3}·r，长度 {1:F3} m｜倾角 {2:F0}°~{3:F0}°｜出口 {4:F3}→{5:F3} rExit｜满加力按 √(1+{6:F2}) = {7:F3} 倍张开",
                HingeFactor,
                PetalLength(rExit),
                TiltMin,
                TiltMax,
                fClosed,
                fOpen,
                NozzleSchedule.AbAreaGain,
                boost);
        }

        private static double Clamp01(double v)
        {
            if (v < 0.0)
            {
                return 0.0;
            }
            if (v > 1.0)
            {
                return 1.0;
            }
            return v;
        }
    }

    public struct Vec3
    {
        public double X, Y, Z;

        public Vec3(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public static Vec3 Zero
        {
            get { return new Vec3(0, 0, 0); }
        }

        public double Length
        {
            get { return Math.Sqrt(X * X + Y * Y + Z * Z); }
        }

        // A zero vector normalizes to Zero rather than NaN.
        public Vec3 Normalized
        {
            get { double l = Length; return l > 1e-12 ? this * (1.0 / l) : Zero; }
        }

        public static double Dot(Vec3 a, Vec3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        public static Vec3 Cross(Vec3 a, Vec3 b)
        {
            return new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static Vec3 operator +(Vec3 a, Vec3 b) { return new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vec3 operator -(Vec3 a, Vec3 b) { return new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vec3 operator *(Vec3 a, double k) { return new Vec3(a.X * k, a.Y * k, a.Z * k); }

        public override string ToString()
        {
            return string.Format("({0:F3}, {1:F3}, {2:F3})", X, Y, Z);
        }
    }

    /// <summary>
    /// Nozzle deflection. Pitch leans the thrust along up and yaw along right, each signed so the
    /// torque about the centre of mass turns the nose the commanded way (the sign follows whether
    /// the nozzle sits aft or forward of the centre of mass); roll leans it tangentially about the
    /// axis, which needs the nozzle off the centreline.
    /// </summary>
    public static class ThrustVector
    {
        public static Vec3 Direction(Vec3 axis, Vec3 arm, Vec3 right, Vec3 up, double pitch, double yaw, double maxDeg, out double angleDeg)
        {
            return Direction(axis, arm, right, up, pitch, yaw, 0.0, true, true, false, maxDeg, out angleDeg);
        }

        public static Vec3 Direction(Vec3 axis, Vec3 arm, Vec3 right, Vec3 up, double pitch, double yaw, double roll,
            bool pitchOn, bool yawOn, bool rollOn, double maxDeg, out double angleDeg)
        {
            // Lateral basis: right across the axis, and up across both. When up lies along the axis
            // the cross product stands in for it.
            Vec3 e1 = (right - axis * Vec3.Dot(right, axis)).Normalized;
            Vec3 e2 = Vec3.Cross(axis, e1);
            // Cross(axis, e1) can point up or down depending on how the inputs are arranged, so it
            // is flipped to agree with up.
            if (Vec3.Dot(e2, up) < 0.0) e2 = e2 * -1.0;
            // A positive arm·axis flips both the pitch and yaw signs, so the same command turns
            // the nose the same way on either side of the centre of mass.
            double k = Vec3.Dot(arm, axis) > 0.0 ? -1.0 : 1.0;
            Vec3 side = Vec3.Zero;
            if (pitchOn) side = side - e2 * (k * pitch);
            if (yawOn) side = side - e1 * (k * yaw);
            // Roll leans along axis × the arm's radial part. With the nozzle on the centreline
            // that part normalizes to Zero, so roll adds nothing.
            if (rollOn) side = side + Vec3.Cross(axis, (arm - axis * Vec3.Dot(arm, axis)).Normalized) * roll;
            // Example: full command at 15° gives 15° and an axial share of cos 15° = 0.966.
            angleDeg = maxDeg * Math.Min(1.0, side.Length);
            double rad = angleDeg * Math.PI / 180.0;
            return axis * Math.Cos(rad) + side.Normalized * Math.Sin(rad);
        }

        /// <summary>Cosine between the torque of the thrust's sideways part about the centre of
        /// mass and the commanded axis; 0 when either is zero.</summary>
        public static double TorqueAlign(Vec3 arm, Vec3 axis, Vec3 thrustDir, Vec3 ctrlDir)
        {
            // Only the off-axis part of the thrust is kept, and arm × side gives the direction of
            // its torque.
            Vec3 side = thrustDir - axis * Vec3.Dot(thrustDir, axis);
            return Vec3.Dot(Vec3.Cross(arm, side).Normalized, ctrlDir.Normalized);
        }
    }

    /// <summary>
    /// Pilot input per vectoring axis after a 4 % dead band (rescaled so the command stays
    /// continuous) and a slew limit, so SAS jitter does not shake the petals.
    /// </summary>
    public class VectorCommand
    {
        public const double DeadBand = 0.04;
        public const double SlewPerSec = 2.0;

        public double Pitch { get; private set; }
        public double Yaw { get; private set; }
        public double Roll { get; private set; }

        public void Step(float pitch, float yaw, float roll, double dt, bool pitchOn, bool yawOn, bool rollOn)
        {
            Pitch = Axis(Pitch, pitch, dt, pitchOn);
            Yaw = Axis(Yaw, yaw, dt, yawOn);
            Roll = Axis(Roll, roll, dt, rollOn);
        }

        public void Reset()
        {
            Pitch = 0; Yaw = 0; Roll = 0;
        }

        static double Axis(double current, double input, double dt, bool on)
        {
            // A disabled axis drops to 0 at once, without slewing.
            if (!on) return 0.0;
            double mag = Math.Abs(input);
            // Input 0.52 gives (0.52 − 0.04)/0.96 = 0.5, and an input of 1 still reaches 1.
            double target = mag < DeadBand ? 0.0 : Math.Sign(input) * (mag - DeadBand) / (1.0 - DeadBand);
            double step = SlewPerSec * dt;
            // Each call moves at most 2·dt. With dt 0.02, going from 0 to 1 takes 25 calls, or
            // half a second.
            return current + Math.Max(-step, Math.Min(step, target - current));
        }
    }
}
