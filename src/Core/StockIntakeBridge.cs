/*
 * Converts a stock intake's config values into the IntakeSpec and IntakeUnit model.
 * PhysicalCaptureArea picks a capture area from a measured mouth diameter and the config area
 * times 64. SpecOf and UnitOf wrap the resulting diameter in an axial spec and unit with the
 * default throat ratio and face Mach. CurveOf and CurveStamp turn a parsed machCurve into an
 * interpolating function and a content string, SuppliesAt gates supply by a Mach limit, and
 * Describe prints the chain for display.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GaldeRo.Core
{
    public static class StockIntakeBridge
    {
        public const double DefaultThroatRatio = 0.9;
        public const double DefaultFaceMach = 0.5;
        public const double SeaLevelSoundSpeed = 340.29;
        public const double KspAreaToPhysical = 64.0;
        public const double MinMouthDiameter = 0.05;

        public static double SpeedToMach(double speedMS)
        {
            if (double.IsNaN(speedMS) || speedMS <= 0) { return 0; }
            // The fixed sea-level sound speed means altitude never changes the result; for
            // example, 680.58 m/s gives Mach 2.
            return speedMS / SeaLevelSoundSpeed;
        }

        // 物理捕获面积(m²)。口面几何面积(mouthDiameter>0.05 m)与 KSP area × 64 都有效时取二者较小者,
        // 只有一个有效时取那个。
        public static double PhysicalCaptureArea(double areaKps, double scale, double mouthDiameter)
        {
            // A mouth of 0.05 m or less, or NaN, counts as unmeasured. Example: a 1.0 m mouth
            // gives 0.785 m² and areaKps 0.01 gives 0.64 m², so 0.64 is returned; with neither
            // valid the result is 0.
            double area = 0;
            if (mouthDiameter > MinMouthDiameter && !double.IsNaN(mouthDiameter))
            {
                area = Math.PI * mouthDiameter * mouthDiameter / 4.0;
            }
            double cfg = 0;
            if (!double.IsNaN(areaKps) && areaKps > 0)
            {
                cfg = areaKps * KspAreaToPhysical;
            }
            // 口型取二者最小。
            if (area > 0 && cfg > 0) { return Math.Min(area, cfg); }
            if (area > 0) { return area; }
            return cfg;
        }

        public static double CaptureDiameterOf(double areaKps, double scale, double mouthDiameter)
        {
            double A = PhysicalCaptureArea(areaKps, scale, mouthDiameter);
            // Inverts the circle area: 0.64 m² gives about 0.903 m.
            if (A <= 0) { return 0; }
            return Math.Sqrt(4.0 * A / Math.PI);
        }

        public static IntakeSpec SpecOf(double areaKps, double scale, double mouthDiameter)
        {
            return new IntakeSpec
            {
                Kind = IntakeKind.Axial,
                CaptureDiameter = CaptureDiameterOf(areaKps, scale, mouthDiameter),
                ThroatRatio = DefaultThroatRatio,
                FaceMachDesign = DefaultFaceMach,
                BleedFrac = 0,
            };
        }

        /// <summary>
        /// 建一个原版进气的主进气单元。
        /// supply 给 cfg 的 machCurve;沿用 cfg 就传 null,此时性能系数恒 1.0。
        /// </summary>
        public static IntakeUnit UnitOf(double areaKps, double scale, string name,
            double faceDiameter, double mouthDiameter = 0,
            Func<double, double> supply = null, string supplyStamp = "",
            double machLimit = 0)
        {
            IntakeSpec spec = SpecOf(areaKps, scale, mouthDiameter);
            // Without a positive face diameter, the face is 0.9 of the capture diameter, floored
            // at 0.05 m; a 0.903 m capture gives about 0.812 m.
            double face = faceDiameter > 0 ? faceDiameter
                : Math.Max(spec.CaptureDiameter * DefaultThroatRatio, MinMouthDiameter);
            return new IntakeUnit(spec, face,
                string.IsNullOrEmpty(name) ? Loc.T("原版进气道", "Stock intake") : name,
                machLimit > 0 ? machLimit : 0, 0, supply, supplyStamp);
        }

        /// <summary>
        /// machLimit 的门:machLimit ≤ 0 = 无门;否则 Mach 不超过 machLimit × 1.01 才供气。
        /// </summary>
        public static bool SuppliesAt(double machLimit, double mach)
        {
            // Example: a limit of 2.0 still supplies up to Mach 2.02 because of the 1% margin.
            if (machLimit <= 0) { return true; }
            if (double.IsNaN(mach)) { return false; }
            return mach <= machLimit * 1.01;
        }

        /// <summary>
        /// 把解析出的 machCurve 包成按 Mach 线性插值的函数,两端外取端点值。曲线
        /// 非法(长度不等/Mach 不严格升序)返回 null=调用方沿用 cfg。
        /// </summary>
        public static Func<double, double> CurveOf(IList<double> machs, IList<double> values)
        {
            if (machs == null || values == null || machs.Count == 0 || values.Count != machs.Count)
            {
                return null;
            }
            // The values are copied into arrays, so later changes to the caller's lists do not
            // alter the returned function.
            double[] xs = new double[machs.Count];
            double[] ys = new double[machs.Count];
            for (int i = 0; i < machs.Count; i++)
            {
                xs[i] = machs[i];
                ys[i] = values[i];
            }
            // A repeated Mach point returns null, which also keeps the interpolation divisor
            // non-zero.
            for (int i = 1; i < xs.Length; i++)
            {
                if (xs[i] <= xs[i - 1]) { return null; }
            }
            return delegate(double m)
            {
                // Example with points (0, 1.0) and (2, 0.5): Mach 1 gives 0.75, Mach 3 gives 0.5,
                // and NaN or negative Mach gives 1.0.
                if (double.IsNaN(m)) { return ys[0]; }
                if (m <= xs[0]) { return ys[0]; }
                if (m >= xs[xs.Length - 1]) { return ys[ys.Length - 1]; }
                for (int i = 1; i < xs.Length; i++)
                {
                    if (m <= xs[i])
                    {
                        double f = (m - xs[i - 1]) / (xs[i] - xs[i - 1]);
                        return ys[i - 1] + (ys[i] - ys[i - 1]) * f;
                    }
                }
                return ys[ys.Length - 1];
            };
        }

        /// <summary>曲线戳:曲线内容变了(改点/改值),戳就变,缓存不会拿旧值伪装。"" = 没有曲线</summary>
        public static string CurveStamp(IList<double> machs, IList<double> values)
        {
            if (machs == null || values == null || machs.Count == 0 || values.Count != machs.Count)
            {
                return "";
            }
            // One ":mach=value" segment per point follows the prefix, written in round-trip
            // format, so any change to a point or value changes the stamp.
            StringBuilder sb = new StringBuilder("curve");
            for (int i = 0; i < machs.Count; i++)
            {
                sb.Append(':').Append(machs[i].ToString("R")).Append('=').Append(values[i].ToString("R"));
            }
            return sb.ToString();
        }

        public static string Describe(double areaKps, double scale, double mouthDiameter, string supplyStamp)
        {
            double physA = PhysicalCaptureArea(areaKps, scale, mouthDiameter);
            // Only a zero area from both sources lands here.
            if (physA <= 0) { return Loc.T("原版进气道：面积非法", "Stock intake: illegal area"); }
            // The source label says "measured" whenever the mouth is above 0.05 m, even if the
            // config area turned out smaller and was used.
            string src = mouthDiameter > MinMouthDiameter ? Loc.T("量外形", "measured from the mesh")
                : string.Format(Loc.T("按 cfg×{0:F0}", "stock cfg x {0:F0}"), KspAreaToPhysical);
            // A scale of 1e-6 or less is shown as 1.0, and the curve text depends only on whether
            // a stamp was given.
            return string.Format(Loc.T("原版进气道：cfg area {0:F4} × 缩放 {1:F2}｜{2} → 捕获 Ø{3:F3} m（{4:F3} m²）｜喉道比 {5:F2}｜{6}", "Stock intake: cfg area {0:F4} x scale {1:F2} | {2} -> capture D{3:F3} m ({4:F3} m2) | throat ratio {5:F2} | {6}"),
                areaKps, scale <= 1e-6 ? 1.0 : scale, src,
                CaptureDiameterOf(areaKps, scale, mouthDiameter), physA, DefaultThroatRatio,
                string.IsNullOrEmpty(supplyStamp) ? Loc.T("性能曲线：恒 1.0", "curve: constant 1.0") : Loc.T("性能曲线：按 cfg machCurve", "curve: per the stock machCurve"));
        }
    }
}
