using System;

namespace GaldeRo.Core
{
    /// <summary>
    /// Petals hinge at 0.975·rExit and swing between -26° (closed) and +20° (open). An open
    /// fraction of 0..1 maps linearly onto that tilt range.
    /// </summary>
    public static class NozzleVisual
    {
        public const double TiltMin = -26.0;
        public const double TiltMax = 20.0;
        public const double HingeFactor = 0.975;
        public const double LengthFactor = 0.48;
        public const double MinLength = 0.055;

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
            // A non-positive lenFrac means the default length; other values clamp to 0.6..1.8.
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
            // Example: rExit 0.5 gives 0.24, floored at 0.055.
            return Math.Max(MinLength, LengthFactor * rExit * f);
        }

        public static int CountOf(EngineDesignData d)
        {
            // A missing or non-positive count gives 16. Other counts clamp to 8..32, and odd
            // counts drop to the next even one, so 13 becomes 12. Both bounds are even, so the
            // result stays in range.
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
            // Example: 0.5 gives -3°.
            return TiltMin + (TiltMax - TiltMin) * f;
        }

        public static double OpenOfTilt(double tiltDeg)
        {
            return Clamp01((tiltDeg - TiltMin) / (TiltMax - TiltMin));
        }

        public static double ExitFactor(double openFrac, double rExit)
        {
            return ExitFactor(openFrac, rExit, 1.0);
        }

        public static double ExitFactor(double openFrac, double rExit, double lenFrac)
        {
            double petalLen = PetalLength(rExit, lenFrac);
            double rad = TiltOf(openFrac) * Math.PI / 180.0;
            // Guards the division by a near-zero radius.
            if (rExit <= 1e-06)
            {
                return HingeFactor;
            }
            // Exit radius as a multiple of rExit. With rExit 0.5 the factor runs from about 0.765
            // at -26° to about 1.139 at +20°.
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
            // Inverts ExitFactor. Clamping x keeps Asin defined, and OpenOfTilt then saturates
            // targets that are out of reach at 0 or 1.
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
            // Radius follows the square root of area. Full afterburner at full throttle gives
            // √1.36 ≈ 1.166, and idle dry gives √0.94 ≈ 0.970. A fixed nozzle always gives 1.0.
            double dry = Math.Sqrt(NozzleSchedule.DryFactor(th, canVary));
            return Math.Sqrt(area) * dry;
        }

        public static double NominalFactor
        {
            get { return HingeFactor; }
        }

        public static double OpenFor(EngineDesignData d, double throttle, double abFrac)
        {
            return OpenFor(1.0, throttle, abFrac, false);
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
            // Converging-diverging nozzles aim 4% wider. Example: full dry throttle on a variable
            // nozzle gives a target of 0.975·rExit, tilt 0° and an open fraction of 26/46 ≈ 0.565.
            double rTarget = rExit * NominalFactor * RadiusScale(throttle, abFrac, canVary) * (cd ? 1.04 : 1.0);
            return OpenForRadius(rExit, rTarget, lenFrac);
        }

        public static string Describe(double rExit)
        {
            double fClosed = ExitFactor(0.0, rExit);
            double fOpen = ExitFactor(1.0, rExit);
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
}
