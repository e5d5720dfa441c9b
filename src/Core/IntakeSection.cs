/*
 * Describes one duct station either analytically, as a circle, ellipse or superellipse of Width ×
 * Height, or as a free polygon whose U and W are scaled by the half-width and half-height. Area,
 * Perimeter and OutlinePoint branch on HasPolygon, so a polygon of three or more points overrides
 * Shape and Exponent. Presets, mirroring and quarter symmetry leave the polygon counter-clockwise
 * with a canonical first vertex; presets, quarter symmetry and point insert or remove also re-bake
 * the mirror base that SetMirror reflects from.
 */
using System;
using System.Collections.Generic;

namespace GaldeRo.Core
{
    /// <summary>
    /// One cross-section of the intake along the axis. All dimensions are in metres.
    /// Width is the diameter across Y (fuselage radial), Height the diameter across Z (fuselage vertical).
    /// Width==Height is a round cowl; Width!=Height an elliptic one (e.g. tall fuselage instead of the wide cab).
    /// </summary>
    public sealed class IntakeSection
    {
        /// <summary>
        /// Axial station in metres; IntakeProfile requires it to increase from station to station.
        /// </summary>
        public double X;
        /// <summary>Opening width in the local coordinate (metres).</summary>
        public double Width = 0.6;
        /// <summary>Opening height in the local coordinate (metres).</summary>
        public double Height = 0.6;
        /// <summary>
        /// Shifts of the section centre along Y and Z; IntakeProfile uses them for centreline
        /// length in WettedArea and turning in BendDeg.
        /// </summary>
        public double OffsetY;
        public double OffsetZ;
        /// <summary>
        /// Read only when Shape is Superellipse, then clamped to 2–16 by EffectiveExponent.
        /// </summary>
        public double Exponent = 2.0;
        public IntakeSectionShape Shape;
        /// <summary>Wall thickness, metres; 0 or less means automatic.</summary>
        public double Wall;

        /// <summary>
        /// Tilt of the section plane in degrees, applied by AxialShift after clamping to
        /// ±MaxTiltDeg.
        /// </summary>
        public double TiltPitchDeg;
        public double TiltYawDeg;
        public const double MaxTiltDeg = 45.0;

        /// <summary>
        /// Normalized outline: U times Width/2, W times Height/2 gives metres. Null or fewer than
        /// three points means the analytic shape is used.
        /// </summary>
        public List<SectionPoint> Polygon;
        /// <summary>
        /// Reference outline that SetMirror reflects; the two flags record which reflections
        /// Polygon currently carries.
        /// </summary>
        private List<SectionPoint> _mirrorBase;
        private bool _mirrorX;
        private bool _mirrorY;

        public IntakeSection()
        {
        }

        public IntakeSection(double x, double width, double height)
        {
            X = x;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// For a polygon the normalized bounding box is scaled by the half-sizes: the Diamond
        /// preset spans ±1 and gives exactly Width × Height, while the Lens preset spans W only
        /// just under ±0.55, so heightM is about 0.55·Height.
        /// </summary>
        public void RealExtent(out double widthM, out double heightM)
        {
            if (!HasPolygon)
            {
                widthM = Width;
                heightM = Height;
                return;
            }
            double minU = 1.0, maxU = -1.0, minW = 1.0, maxW = -1.0;
            for (int i = 0; i < Polygon.Count; i++)
            {
                SectionPoint p = Polygon[i];
                if (p.U < minU) minU = p.U;
                if (p.U > maxU) maxU = p.U;
                if (p.W < minW) minW = p.W;
                if (p.W > maxW) maxW = p.W;
            }
            widthM = 0.5 * Width * (maxU - minU);
            heightM = 0.5 * Height * (maxW - minW);
        }

        /// <summary>
        /// The polygon is deep-copied but the mirror base and flags are not, so the copy reports no
        /// mirroring and its first SetMirror bakes from its current outline.
        /// </summary>
        public IntakeSection Clone()
        {
            return new IntakeSection
            {
                X = X,
                Width = Width,
                Height = Height,
                OffsetY = OffsetY,
                OffsetZ = OffsetZ,
                Exponent = Exponent,
                Shape = Shape,
                Wall = Wall,
                TiltPitchDeg = TiltPitchDeg,
                TiltYawDeg = TiltYawDeg,
                Polygon = ClonePolygon(Polygon)
            };
        }

        /// <summary>
        /// NaN becomes 0 so it cannot reach Math.Tan.
        /// </summary>
        public static double ClampTilt(double deg)
        {
            if (double.IsNaN(deg)) return 0;
            if (deg > MaxTiltDeg) return MaxTiltDeg;
            if (deg < -MaxTiltDeg) return -MaxTiltDeg;
            return deg;
        }

        /// <summary>
        /// Axial offset of point (u, w) on the tilted plane, in the units of u and w: pitch 10° and
        /// w = 0.3 gives about 0.053; at the 45° limit the shift equals the coordinate.
        /// </summary>
        public double AxialShift(double u, double w)
        {
            double yaw = ClampTilt(TiltYawDeg) * (Math.PI / 180.0);
            double pit = ClampTilt(TiltPitchDeg) * (Math.PI / 180.0);
            double tanY = Math.Tan(yaw);
            double tanP = Math.Tan(pit);
            return tanY * u + tanP * w;
        }

        /// <summary>
        /// Builds new SectionPoint objects, so the copy can be edited without touching the source;
        /// null stays null.
        /// </summary>
        public static List<SectionPoint> ClonePolygon(List<SectionPoint> src)
        {
            if (src == null) return null;
            List<SectionPoint> o = new List<SectionPoint>(src.Count);
            for (int i = 0; i < src.Count; i++) o.Add(new SectionPoint { U = src[i].U, W = src[i].W });
            return o;
        }

        /// <summary>
        /// Shoelace sum in normalized units: positive for counter-clockwise order in (U, W),
        /// negative for clockwise.
        /// </summary>
        public double SignedArea
        {
            get
            {
                if (!HasPolygon) return 0;
                double sum = 0;
                for (int i = 0; i < Polygon.Count; i++)
                {
                    SectionPoint p0 = Polygon[i];
                    SectionPoint p1 = Polygon[(i + 1) % Polygon.Count];
                    sum += p0.U * p1.W - p1.U * p0.W;
                }
                return sum * 0.5;
            }
        }

        public bool HasPolygon
        {
            get { return Polygon != null && Polygon.Count >= 3; }
        }

        /// <summary>
        /// Reverses in place only when clockwise and reports whether it did; zero area is left
        /// alone.
        /// </summary>
        public bool EnsureCounterClockwise()
        {
            if (!HasPolygon || Polygon.Count < 3) return false;
            if (SignedArea >= 0) return false;
            Polygon.Reverse();
            return true;
        }

        /// <summary>
        /// Rotates the ring to start at the vertex with the largest U, ties within 1e-9 going to
        /// the larger W, keeping vertex order, so equal shapes share a start. Polygon becomes a new
        /// list.
        /// </summary>
        public void CanonicalStart()
        {
            if (!HasPolygon || Polygon.Count < 3) return;
            int best = 0;
            for (int i = 1; i < Polygon.Count; i++)
            {
                SectionPoint p = Polygon[i];
                SectionPoint b = Polygon[best];
                if (p.U > b.U + 1e-9 || (Math.Abs(p.U - b.U) <= 1e-9 && p.W > b.W)) best = i;
            }
            if (best == 0) return;
            var rot = new List<SectionPoint>(Polygon.Count);
            for (int i = 0; i < Polygon.Count; i++) rot.Add(Polygon[(best + i) % Polygon.Count]);
            Polygon = rot;
        }

        /// <summary>
        /// Samples OutlinePoint at equal steps of θ and divides by the same 0.001 m-floored
        /// half-sizes, so scaling back restores the outline for sizes above 1 mm. A polygon is
        /// resampled by arc length, not angle; zero or negative points gives an empty list.
        /// </summary>
        public List<SectionPoint> ToPolygon(int points = 32)
        {
            var result = new List<SectionPoint>(Math.Max(8, points));
            double a = Math.Max(Width, 0.001) * 0.5;
            double b = Math.Max(Height, 0.001) * 0.5;
            for (int i = 0; i < points; i++)
            {
                double t = 2 * Math.PI * i / points;
                OutlinePoint(t, out double u, out double w);
                result.Add(new SectionPoint { U = u / a, W = w / b });
            }
            return result;
        }

        public double EffectiveExponent
        {
            get
            {
                if (Shape != IntakeSectionShape.Superellipse) return 2.0;
                return Math.Min(Math.Max(Exponent, 2.0), 16.0);
            }
        }

        public double Area
        {
            get
            {
                double a = Math.Max(Width, 0.0001) * 0.5;
                double b = Math.Max(Height, 0.0001) * 0.5;
                // Shoelace area is in normalized units, so a·b converts it to m²; the absolute
                // value makes winding irrelevant.
                if (HasPolygon)
                {
                    double sum = 0;
                    for (int i = 0; i < Polygon.Count; i++)
                    {
                        SectionPoint p0 = Polygon[i];
                        SectionPoint p1 = Polygon[(i + 1) % Polygon.Count];
                        sum += p0.U * p1.W - p1.U * p0.W;
                    }
                    return Math.Abs(sum) * 0.5 * a * b;
                }
                double n = EffectiveExponent;
                // Otherwise 4ab·Γ(1+1/n)²/Γ(1+2/n). At n = 2 the factor is (√π/2)² = π/4, matching
                // the πab shortcut; as n grows it tends to 1 and the area to the 4ab rectangle.
                if (n <= 2.0001) return Math.PI * a * b;
                return 4.0 * a * b * SuperellipseFactor(n);
            }
        }

        public void OutlinePoint(double theta, out double u, out double w)
        {
            double a = Math.Max(Width, 0.001) * 0.5;
            double b = Math.Max(Height, 0.001) * 0.5;
            if (HasPolygon)
            {
                // For a polygon θ is a fraction of the perimeter, not a polar angle: θ = π lands
                // halfway round the outline from the first vertex.
                double s = theta / (2.0 * Math.PI);
                s -= Math.Floor(s);
                PolygonPoint(s, out double pu, out double pw);
                u = pu * a;
                w = pw * b;
                return;
            }
            // Each cosine and sine is raised to 2/n keeping its sign; at n = 2 this is the plain
            // ellipse a·cosθ, b·sinθ.
            double p = 2.0 / EffectiveExponent;
            double c = Math.Cos(theta);
            double si = Math.Sin(theta);
            u = Math.Sign(c) * Math.Pow(Math.Abs(c), p) * a;
            w = Math.Sign(si) * Math.Pow(Math.Abs(si), p) * b;
        }

        /// <summary>
        /// Normalized ring length, floored at 1e-6; it reads Polygon directly, so a polygon must be
        /// present.
        /// </summary>
        public double PolygonPerimeter()
        {
            double sum = 0;
            for (int i = 0; i < Polygon.Count; i++)
            {
                SectionPoint a = Polygon[i];
                SectionPoint b = Polygon[(i + 1) % Polygon.Count];
                double du = b.U - a.U;
                double dw = b.W - a.W;
                sum += Math.Sqrt(du * du + dw * dw);
            }
            return Math.Max(sum, 1e-6);
        }

        /// <summary>
        /// Walks edges until the one holding s·perimeter and interpolates along it; degenerate
        /// edges are skipped and the last edge absorbs rounding. Diamond preset, starting (1,0)
        /// with perimeter 4√2: s = 0.25 ends exactly at vertex (0,1).
        /// </summary>
        public void PolygonPoint(double s, out double u, out double w)
        {
            double total = PolygonPerimeter();
            s -= Math.Floor(s);
            double target = s * total;
            double acc = 0;
            for (int i = 0; i < Polygon.Count; i++)
            {
                SectionPoint a = Polygon[i];
                SectionPoint b = Polygon[(i + 1) % Polygon.Count];
                double du = b.U - a.U;
                double dw = b.W - a.W;
                double len = Math.Sqrt(du * du + dw * dw);
                if (len < 1e-12) continue;
                if (acc + len >= target || i == Polygon.Count - 1)
                {
                    double t = Math.Min(Math.Max((target - acc) / len, 0.0), 1.0);
                    u = a.U + du * t;
                    w = a.W + dw * t;
                    return;
                }
                acc += len;
            }
            // Reached only when every edge has near-zero length.
            u = Polygon[0].U;
            w = Polygon[0].W;
        }

        /// <summary>
        /// Inserts the midpoint of the edge after index; an out-of-range index uses the closing
        /// edge back to the first point. Re-baking makes the current outline, mirrored or not, the
        /// new base with both flags cleared.
        /// </summary>
        public void InsertPolygonPoint(int index)
        {
            if (!HasPolygon) return;
            if (index < 0 || index >= Polygon.Count) index = Polygon.Count - 1;
            SectionPoint a = Polygon[index];
            SectionPoint b = Polygon[(index + 1) % Polygon.Count];
            Polygon.Insert(index + 1, new SectionPoint { U = (a.U + b.U) * 0.5, W = (a.W + b.W) * 0.5 });
            BakeMirrorBase();
        }

        public bool RemovePolygonPoint(int index)
        {
            // Never drops below three points.
            if (!HasPolygon || Polygon.Count <= 3) return false;
            if (index < 0 || index >= Polygon.Count) return false;
            Polygon.RemoveAt(index);
            BakeMirrorBase();
            return true;
        }

        public bool MirrorXOn { get { return _mirrorX; } }
        public bool MirrorYOn { get { return _mirrorY; } }

        public void BakeMirrorBase()
        {
            _mirrorBase = HasPolygon ? ClonePolygon(Polygon) : null;
            _mirrorX = false;
            _mirrorY = false;
        }

        /// <summary>
        /// Flags are absolute and apply to the baked base rather than toggling the current outline:
        /// yAxis negates U, xAxis negates W. A base whose count no longer matches is re-baked
        /// first. Reflection flips winding, so orientation and start are restored; the base is not
        /// re-baked afterwards, so later calls reflect the same reference.
        /// </summary>
        public bool SetMirror(bool xAxis, bool yAxis)
        {
            if (!HasPolygon) return false;
            if (_mirrorBase == null || _mirrorBase.Count != Polygon.Count) BakeMirrorBase();
            if (_mirrorBase == null) return false;
            var m = new List<SectionPoint>(_mirrorBase.Count);
            for (int i = 0; i < _mirrorBase.Count; i++)
            {
                SectionPoint p = _mirrorBase[i];
                m.Add(new SectionPoint { U = yAxis ? -p.U : p.U, W = xAxis ? -p.W : p.W });
            }
            Polygon = m;
            EnsureCounterClockwise();
            CanonicalStart();
            _mirrorX = xAxis;
            _mirrorY = yAxis;
            return true;
        }

        public bool MirrorUpDown() { return SetMirror(!_mirrorX, _mirrorY); }
        public bool MirrorLeftRight() { return SetMirror(_mirrorX, !_mirrorY); }

        public bool MirrorQuarter() { string why; return MirrorQuarter(out why); }

        /// <summary>
        /// Keeps points with U and W both at least −1e-6, clamped to 0, origin excluded. Fewer than
        /// two triggers folding every point in by absolute value, which also skips the symmetry
        /// check below. Any failure after the rebuild restores the original outline.
        /// </summary>
        public bool MirrorQuarter(out string why)
        {
            why = "";
            if (!HasPolygon)
            {
                why = "这不是自由多边形（圆/椭圆/超矩形本来就对称，不用拼）";
                return false;
            }
            // A shallow copy suffices because later steps create new SectionPoint objects and
            // never modify existing ones.
            var orig = new List<SectionPoint>(Polygon);

            bool allowNegative = false;
            var quad = new List<SectionPoint>();
            for (int i = 0; i < Polygon.Count; i++)
            {
                SectionPoint p = Polygon[i];
                if (p.U < -1e-6 || p.W < -1e-6) continue;
                double u = Math.Max(p.U, 0.0), w = Math.Max(p.W, 0.0);
                if (u < 1e-9 && w < 1e-9) continue;
                quad.Add(new SectionPoint { U = u, W = w });
            }
            if (quad.Count < 2)
            {
                var abs = new List<SectionPoint>(Polygon.Count);
                for (int i = 0; i < Polygon.Count; i++)
                {
                    SectionPoint p = Polygon[i];
                    double u = Math.Abs(p.U), w = Math.Abs(p.W);
                    if (u < 1e-9 && w < 1e-9) continue;
                    AddUnique(abs, u, w);
                }
                if (abs.Count < 2)
                {
                    why = "第一象限里的点不够（至少要 2 个），而且整圈折进来也不够";
                    return false;
                }
                quad = abs;
                allowNegative = true;
            }

            // Points on an axis mirror onto themselves and AddUnique drops the repeats: (1,0),
            // (0.7,0.7) and (0,1) give 2 + 4 + 2 = 8 points.
            var pts = new List<SectionPoint>(quad.Count * 4);
            for (int i = 0; i < quad.Count; i++)
            {
                SectionPoint p = quad[i];
                AddUnique(pts, p.U, p.W);
                AddUnique(pts, -p.U, p.W);
                AddUnique(pts, p.U, -p.W);
                AddUnique(pts, -p.U, -p.W);
            }
            if (pts.Count < 3) return false;

            // Ascending atan2 from −π to π orders the points counter-clockwise around the origin.
            pts.Sort((a, b) => Math.Atan2(a.W, a.U).CompareTo(Math.Atan2(b.W, b.U)));

            var cleaned = new List<SectionPoint>(pts.Count);
            for (int i = 0; i < pts.Count; i++)
            {
                SectionPoint p = pts[i];
                double ang = Math.Atan2(p.W, p.U);
                double r2 = p.U * p.U + p.W * p.W;
                // Points at the same polar angle collapse into the one farthest from the centre.
                if (cleaned.Count > 0)
                {
                    SectionPoint last = cleaned[cleaned.Count - 1];
                    if (Math.Abs(Math.Atan2(last.W, last.U) - ang) < 1e-6)
                    {
                        if (r2 > last.U * last.U + last.W * last.W) cleaned[cleaned.Count - 1] = p;
                        continue;
                    }
                }
                cleaned.Add(p);
            }
            if (cleaned.Count < 3)
            {
                Polygon = orig;
                why = "拼出来的轮廓闭合不了（点数不够），没动形状";
                return false;
            }
            Polygon = cleaned;
            EnsureCounterClockwise();

            if (!allowNegative)
            {
                // Compares ray-cast radii of old and new outlines in 24 directions 15° apart; a
                // relative change above 12%, such as 1.0 against 0.85, rejects the result and
                // restores the original.
                double maxDev = 0;
                const int sample = 24;
                for (int i = 0; i < sample; i++)
                {
                    double th = i * (Math.PI * 2.0 / sample);
                    double oldR = RingRadius(orig, th);
                    double newR = RingRadius(Polygon, th);
                    if (oldR <= 1e-6) continue;
                    double dev = Math.Abs(newR - oldR) / oldR;
                    if (dev > maxDev) maxDev = dev;
                }
                if (maxDev > 0.12)
                {
                    Polygon = orig;
                    why = string.Format("这个形状上下/左右不对称：拼成四象限后外轮廓最大偏了 {0:P0}，已经不是原来那条线了。要么先用对称的预设，要么别开 XY 轴对称", maxDev);
                    return false;
                }
            }
            CanonicalStart();
            BakeMirrorBase();
            return true;
        }

        /// <summary>
        /// Solves origin + s·(cosθ, sinθ) = a + t·(b − a) per edge, keeping hits with t in [0, 1]
        /// and positive s, and returns the nearest s. Edges parallel to the ray are skipped; no hit
        /// gives 0.
        /// </summary>
        private static double RingRadius(List<SectionPoint> ring, double theta)
        {
            if (ring == null || ring.Count < 3) return 0;
            double dx = Math.Cos(theta), dy = Math.Sin(theta);
            double best = double.MaxValue;
            for (int i = 0; i < ring.Count; i++)
            {
                SectionPoint a = ring[i], b = ring[(i + 1) % ring.Count];
                double ex = b.U - a.U, ey = b.W - a.W;
                double denom = -ex * dy + dx * ey;
                if (Math.Abs(denom) < 1e-12) continue;
                double t = (a.U * dy - dx * a.W) / denom;
                double s = (-ex * a.W + a.U * ey) / denom;
                if (t < -1e-9 || t > 1.0 + 1e-9 || s <= 1e-9) continue;
                if (s < best) best = s;
            }
            return best == double.MaxValue ? 0 : best;
        }

        /// <summary>
        /// Treats points within 1e-6 in both coordinates as the same; the scan is linear in list
        /// size.
        /// </summary>
        private static void AddUnique(List<SectionPoint> into, double u, double w)
        {
            for (int i = 0; i < into.Count; i++)
            {
                if (Math.Abs(into[i].U - u) < 1e-6 && Math.Abs(into[i].W - w) < 1e-6) return;
            }
            into.Add(new SectionPoint { U = u, W = w });
        }

        public double Perimeter
        {
            get
            {
                double a = Math.Max(Width, 0.0001) * 0.5;
                double b = Math.Max(Height, 0.0001) * 0.5;
                if (HasPolygon)
                {
                    double sum = 0;
                    for (int i = 0; i < Polygon.Count; i++)
                    {
                        SectionPoint p0 = Polygon[i];
                        SectionPoint p1 = Polygon[(i + 1) % Polygon.Count];
                        // Edges are scaled by a and b separately because the outline stretches
                        // unevenly when Width and Height differ.
                        double dx = (p1.U - p0.U) * a;
                        double dy = (p1.W - p0.W) * b;
                        sum += Math.Sqrt(dx * dx + dy * dy);
                    }
                    return sum;
                }
                double n = EffectiveExponent;
                if (n > 2.0001)
                {
                    // Swaps the superellipse for the equal-area ellipse: scaling both semi-axes by
                    // k = √(4·factor/π) turns πab into 4ab·factor.
                    double k = Math.Sqrt(SuperellipseFactor(n) * 4.0 / Math.PI);
                    a *= k;
                    b *= k;
                }
                double major = Math.Max(a, b);
                double minor = Math.Min(a, b);
                double h = (major - minor) / (major + minor);
                // Ramanujan's ellipse perimeter approximation; with a = b, h is 0 and it gives
                // 2πr, 1.885 m for a 0.6 m circle.
                return Math.PI * (major + minor) * (1.0 + 3.0 * h * h / (10.0 + Math.Sqrt(4.0 - 3.0 * h * h)));
            }
        }

        public double EffectiveWall
        {
            get
            {
                // An explicit wall is capped at 0.2 m; otherwise 3% of the mean diameter within
                // 1–50 mm: 0.6 × 0.6 gives 0.018 m, a 2 m section hits 0.05 m.
                if (Wall > 0) return Math.Min(Wall, 0.2);
                return Math.Min(Math.Max(0.5 * (Width + Height) * 0.03, 0.001), 0.05);
            }
        }

        internal static double SuperellipseFactor(double n)
        {
            // With n between 2 and 16 as EffectiveExponent supplies, both arguments stay between
            // 1.0625 and 2, clear of Gamma's NaN and reflection branches.
            double numerator = Gamma(1.0 + 1.0 / n);
            double denominator = Gamma(1.0 + 2.0 / n);
            return numerator * numerator / denominator;
        }

        internal static double Gamma(double x)
        {
            // Non-positive input gives NaN; below 0.5 the reflection Γ(x)·Γ(1−x) = π/sin(πx) moves
            // the work to 1 − x, otherwise a fixed-coefficient series is summed.
            if (x <= 0) return double.NaN;
            double[] g =
            {
                0.99999999999980993, 676.5203681218851, -1259.1392167224028,
                771.32342877765313, -176.61502916214059, 12.507343278686905,
                -0.13857109526572012, 9.9843695780195716e-6, 1.5056327351493116e-7
            };
            if (x < 0.5)
            {
                return Math.PI / (Math.Sin(Math.PI * x) * Gamma(1.0 - x));
            }
            x -= 1.0;
            double a = g[0];
            double t = x + 7.5;
            for (int i = 1; i < 9; i++) a += g[i] / (x + i);
            return Math.Sqrt(2.0 * Math.PI) * Math.Pow(t, x + 0.5) * Math.Exp(-t) * a;
        }

        public void ApplyPreset(SectionPreset preset)
        {
            // Circle and the ellipses clear the polygon and reset Height from Width floored at
            // 0.02 m (TallEllipse on Width 0.5 gives 0.8); RoundedRect and Rect keep both sizes.
            // Polygon presets keep Shape, Exponent and sizes, which the polygon then overrides.
            double dia = Math.Max(Width, 0.02);
            switch (preset)
            {
                case SectionPreset.Circle:
                    Shape = IntakeSectionShape.Circle; Exponent = 2; Polygon = null; Height = dia;
                    break;
                case SectionPreset.WideEllipse:
                    Shape = IntakeSectionShape.Ellipse; Exponent = 2; Polygon = null; Height = Math.Max(0.62 * dia, 0.02);
                    break;
                case SectionPreset.TallEllipse:
                    Shape = IntakeSectionShape.Ellipse; Exponent = 2; Polygon = null; Height = 1.6 * dia;
                    break;
                case SectionPreset.RoundedRect:
                    Shape = IntakeSectionShape.Superellipse; Exponent = 6; Polygon = null;
                    break;
                case SectionPreset.Rect:
                    Shape = IntakeSectionShape.Superellipse; Exponent = 12; Polygon = null;
                    break;
                case SectionPreset.Diamond:
                    // Listed clockwise; the calls after the switch reverse it and rotate the
                    // start, giving (1,0), (0,1), (−1,0), (0,−1).
                    Polygon = new List<SectionPoint>
                    {
                        new SectionPoint { U = 0,  W = 1 },
                        new SectionPoint { U = 1,  W = 0 },
                        new SectionPoint { U = 0,  W = -1 },
                        new SectionPoint { U = -1, W = 0 }
                    };
                    break;
                case SectionPreset.Trapezoid:
                    Polygon = new List<SectionPoint>
                    {
                        new SectionPoint { U = -0.6, W = 1 },
                        new SectionPoint { U = 0.6,  W = 1 },
                        new SectionPoint { U = 1,    W = -1 },
                        new SectionPoint { U = -1,   W = -1 }
                    };
                    break;
                case SectionPreset.Lens:
                    Polygon = LensPoints(14);
                    break;
                case SectionPreset.Barrel:
                    Polygon = BarrelPoints(24);
                    break;
            }
            // Runs for every preset, even an unrecognised one; after an analytic preset the base
            // becomes null and both flags clear.
            EnsureCounterClockwise();
            CanonicalStart();
            BakeMirrorBase();
        }

        /// <summary>
        /// Upper arc w = 0.55(1 − u²) through n points from u = −1 to 1, then the lower arc back
        /// through its n − 2 interior points, sharing the tips: n = 14 gives 26 points.
        /// </summary>
        private static List<SectionPoint> LensPoints(int n)
        {
            if (n < 3) n = 3;
            var pts = new List<SectionPoint>(n * 2);
            for (int i = 0; i < n; i++)
            {
                double u = -1.0 + 2.0 * i / (n - 1);
                double w = 0.55 * (1.0 - u * u);
                pts.Add(new SectionPoint { U = u, W = w });
            }
            for (int i = n - 2; i >= 1; i--)
            {
                double u = -1.0 + 2.0 * i / (n - 1);
                double w = -0.55 * (1.0 - u * u);
                pts.Add(new SectionPoint { U = u, W = w });
            }
            return pts;
        }

        private static List<SectionPoint> BarrelPoints(int n)
        {
            if (n < 6) n = 6;
            var pts = new List<SectionPoint>(n);
            for (int i = 0; i < n; i++)
            {
                double a = 2.0 * Math.PI * i / n;
                // Radius is 1 at a = 0 and π (U = ±1) and 0.88/1.12 ≈ 0.786 at ±90°, so the barrel
                // is wider than tall; 24 points step 15°.
                double r = (1.0 + 0.12 * Math.Cos(2.0 * a)) / 1.12;
                pts.Add(new SectionPoint { U = r * Math.Cos(a), W = r * Math.Sin(a) });
            }
            return pts;
        }
    }
}
