/*
 * Holds an intake duct as an ordered list of IntakeSection stations plus an optional conical
 * spinner, and derives the figures read off it: capture, throat and exit areas, compression angle
 * and stage count, centreline bend and wetted area. Validate checks the ordering, finiteness and
 * positive sizes that most derived getters assume; the getters themselves guard only against a
 * null or too-short list. Sample blends neighbouring stations at any axial position, and
 * SpinnerRadiusAt gives the hub radius along the same axis.
 */
using System;
using System.Collections.Generic;

namespace GaldeRo.Core
{
    /// <summary>
    /// The whole intake: an ordered list of sections from the mouth (low X) to the throat/face of
    /// the engine (high X), plus the optional spinner/centerbody in front of the lip.
    /// Between the sections the size is interpolated linearly, so the cowl is springy and can follow
    /// the fuselage lines.
    /// </summary>
    public sealed class IntakeProfile
    {
        /// <summary>
        /// The list does not enforce these bounds itself; Validate reports a count outside them.
        /// </summary>
        public const int MinSections = 2;
        public const int MaxSections = 24;

        /// <summary>
        /// Stations must run in strictly increasing X; Sample, Length and the angle getters read
        /// them by index and rely on that order. The field is public and may be replaced or nulled,
        /// hence the null tests below.
        /// </summary>
        public List<IntakeSection> Sections = new List<IntakeSection>();

        /// <summary>
        /// A length above 1e-4 m turns the spinner on (HasSpinner); Default leaves it at 0, so no
        /// hub.
        /// </summary>
        public double SpinnerLength;
        public double SpinnerRadiusRatio;
        /// <summary>
        /// Sets the hub's growth rate in SpinnerRadiusAt and is added, limited to 30°, in
        /// CompressionDeg.
        /// </summary>
        public double SpinnerHalfAngleDeg = 8.0;
        /// <summary>
        /// Axial station where the hub starts; SpinnerRadiusAt measures distance from here.
        /// </summary>
        public double SpinnerTipX;

        /// <summary>
        /// Non-positive inputs fall back to 0.6 m and 1 m. Example: length 2, diameter 0.5 gives
        /// round stations at 0, 0.64, 1.32 and 2 m with diameters 0.5, 0.44, 0.48 and 0.5, so the
        /// throat is station 1 and ThroatRatio is 0.88² = 0.7744.
        /// </summary>
        public static IntakeProfile Default(double length, double captureDiameter)
        {
            double d = captureDiameter > 0 ? captureDiameter : 0.6;
            double L = length > 0 ? length : 1.0;
            return new IntakeProfile
            {
                Sections =
                {
                    new IntakeSection(0.0,        d,        d),
                    new IntakeSection(0.32 * L, 0.88 * d, 0.88 * d),
                    new IntakeSection(0.66 * L, 0.96 * d, 0.96 * d),
                    new IntakeSection(L,        d,        d)
                }
            };
        }

        public bool HasSpinner { get { return SpinnerLength > 1e-4; } }

        /// <summary>
        /// The ratio actually used. 0/negative => 0.6 (old file, older version or a fresh profile
        /// where the user has not touched the slider); clamped to <=0.95 so the hub cannot swallow the lip.
        /// </summary>
        public double EffectiveSpinnerRatio
        {
            get
            {
                // The negated test also sends NaN to the 0.6 default, since NaN > 1e-3 is false.
                if (!(SpinnerRadiusRatio > 1e-3)) return 0.6;
                return Math.Min(SpinnerRadiusRatio, 0.95);
            }
        }

        /// <summary>
        /// Every station is cloned, polygon included, so editing the copy leaves this profile
        /// untouched.
        /// </summary>
        public IntakeProfile Clone()
        {
            var c = new IntakeProfile
            {
                SpinnerLength = SpinnerLength,
                SpinnerRadiusRatio = SpinnerRadiusRatio,
                SpinnerHalfAngleDeg = SpinnerHalfAngleDeg,
                SpinnerTipX = SpinnerTipX
            };
            for (int i = 0; i < Sections.Count; i++) c.Sections.Add(Sections[i].Clone());
            return c;
        }

        /// <summary>
        /// Model check. If this is false, no honest geometry can be produced; why holds the reason.
        /// </summary>
        public bool Validate(out string why)
        {
            // Checks run in a fixed order and the first failure wins: count, then per station
            // null, finite values, positive size, polygon vertices, strictly increasing X, and
            // finally spinner length. The spinner ratio, half-angle and tip are not checked; why
            // is empty on success.
            if (Sections == null || Sections.Count < MinSections)
            {
                why = string.Format("型线至少要 {0} 个截面（现在 {1} 个），一个截面的气道没有长度",
                    MinSections, Sections == null ? 0 : Sections.Count);
                return false;
            }
            if (Sections.Count > MaxSections)
            {
                why = string.Format("截面最多 {0} 个（现在 {1} 个）", MaxSections, Sections.Count);
                return false;
            }
            for (int i = 0; i < Sections.Count; i++)
            {
                IntakeSection s = Sections[i];
                if (s == null)
                {
                    why = string.Format("第 {0} 个截面是空的", i);
                    return false;
                }
                if (!Finite(s.X) || !Finite(s.Width) || !Finite(s.Height) || !Finite(s.OffsetY) || !Finite(s.OffsetZ))
                {
                    why = string.Format("第 {0} 个截面有非有限数（NaN/Inf）", i);
                    return false;
                }
                if (s.Width <= 0 || s.Height <= 0)
                {
                    why = string.Format("第 {0} 个截面尺寸不是正数（{1:F2}×{2:F2} m），截面面积为 0 → 气道断开了",
                        i, s.Width, s.Height);
                    return false;
                }
                // A one- or two-point polygon fails here, although HasPolygon elsewhere would
                // simply ignore it and use the analytic shape.
                if (s.Polygon != null)
                {
                    if (s.Polygon.Count < 3)
                    {
                        why = string.Format("第 {0} 个截面的多边形只有 {1} 个顶点，闭合不了", i, s.Polygon.Count);
                        return false;
                    }
                    for (int k = 0; k < s.Polygon.Count; k++)
                    {
                        SectionPoint p = s.Polygon[k];
                        if (p == null || !Finite(p.U) || !Finite(p.W))
                        {
                            why = string.Format("第 {0} 个截面的第 {1} 个顶点有非有限数", i, k);
                            return false;
                        }
                    }
                }
                // Each station must lie more than 1e-6 m past the previous one: 0.5 followed by
                // 0.5000005 fails.
                if (i > 0 && s.X <= Sections[i - 1].X + 1e-6)
                {
                    why = string.Format("第 {0} 个截面的轴向位置 {1:F3} m 没有比前一个（{2:F3} m）更靠后：截面必须按顺序排",
                        i, s.X, Sections[i - 1].X);
                    return false;
                }
            }
            if (!Finite(SpinnerLength) || SpinnerLength < 0)
            {
                why = "中心体长度不是非负数";
                return false;
            }
            why = "";
            return true;
        }

        private static bool Finite(double v)
        {
            return !(double.IsNaN(v) || double.IsInfinity(v));
        }

        /// <summary>Length from the first to the last section (metres).</summary>
        public double Length { get { return Sections == null || Sections.Count < 2 ? 0.0 : Sections[Sections.Count - 1].X - Sections[0].X; } }

        /// <summary>Section area at the mouth (first section), m².</summary>
        public double CaptureArea { get { return Sections == null || Sections.Count <= 0 ? 0.0 : Sections[0].Area; } }

        /// <summary>Section area at the face of the engine (last section), m².</summary>
        public double ExitArea { get { return Sections == null || Sections.Count <= 0 ? 0.0 : Sections[Sections.Count - 1].Area; } }

        /// <summary>
        /// Strict comparison makes the first of equal minima win; an empty list gives 0.
        /// </summary>
        public int ThroatIndex
        {
            get
            {
                if (Sections == null || Sections.Count == 0) return 0;
                int best = 0;
                double bestA = double.MaxValue;
                for (int i = 0; i < Sections.Count; i++)
                {
                    double a = Sections[i].Area;
                    if (a < bestA)
                    {
                        bestA = a;
                        best = i;
                    }
                }
                return best;
            }
        }

        public double ThroatArea { get { return Sections == null || Sections.Count == 0 ? 0.0 : Sections[ThroatIndex].Area; } }

        /// <summary>ThroatArea/CaptureArea. 1 = straight duct, <1 = converging (compression), >1 = diffusing.</summary>
        public double ThroatRatio
        {
            get
            {
                double A0 = CaptureArea;
                // A near-zero mouth area yields 0 instead of dividing.
                return A0 <= 1e-9 ? 0.0 : ThroatArea / A0;
            }
        }

        /// <summary>Equivalent capture diameter in metres: diameter of a circle with the mouth's area.</summary>
        public double EquivalentCaptureDiameter
        {
            get
            {
                double A0 = CaptureArea;
                if (A0 <= 0) return 0.0;
                // Inverts A = πD²/4: an area of 0.2827 m² gives 2·√0.09 = 0.6 m.
                return 2.0 * Math.Sqrt(A0 / Math.PI);
            }
        }

        /// <summary>
        /// Compression angle in degrees: the wall angle relative to the axis from the first section
        /// to the throat, plus the spinner half-angle (at most 30°) when there is a spinner; capped at 45°.
        /// </summary>
        public double CompressionDeg
        {
            get
            {
                if (Sections == null || Sections.Count < 2) return 0.0;
                int ti = ThroatIndex;
                // When the mouth is itself the throat, station 1 is used so there is still a
                // segment to measure.
                if (ti == 0) ti = 1;
                IntakeSection a = Sections[0];
                IntakeSection b = Sections[ti];
                double dx = b.X - a.X;
                if (dx <= 1e-6) return 0.0;
                double r1 = Math.Max(a.Height * 0.5, 0.0001);
                double r2 = Math.Max(b.Height * 0.5, 0.0001);
                // Only Height counts, and only narrowing: a widening duct gives 0°. Default with
                // length 1 and diameter 0.6: r1 = 0.3, r2 = 0.264 at x = 0.32, so atan(0.036/0.32)
                // ≈ 6.4° before any spinner angle.
                double deg = Math.Atan2(Math.Max(r1 - r2, 0.0), dx) * (180.0 / Math.PI);
                double spin = HasSpinner ? Math.Min(Math.Abs(SpinnerHalfAngleDeg), 30.0) : 0.0;
                double cap = deg + spin;
                if (cap > 45.0) cap = 45.0;
                return cap;
            }
        }

        /// <summary>
        /// Count of strong compression stations before the throat (at most 3).
        /// </summary>
        public int CompressionStages
        {
            get
            {
                // With fewer than three stations or the throat at index 0 or 1 there is no later
                // segment to compare, so one stage.
                if (Sections == null || Sections.Count < 3) return 1;
                int ti = ThroatIndex;
                if (ti < 2) return 1;
                int stages = 1;
                double prev = SegmentAngle(0, 1);
                for (int i = 1; i < ti; i++)
                {
                    double cur = SegmentAngle(i, i + 1);
                    // A segment starts a new stage when its angle exceeds 1.35 times the previous
                    // plus 0.75°: after 2° the next must pass 3.45°. Since prev moves every step,
                    // a rise in steps each under that threshold adds no stage.
                    if (cur > prev * 1.35 + 0.75) stages++;
                    prev = cur;
                }
                return Math.Min(stages, 3);
            }
        }

        /// <summary>
        /// Same half-height wall angle as CompressionDeg for any pair; narrowing only, and 0 when
        /// the pair does not advance, when j is past the end or i is negative.
        /// </summary>
        public double SegmentAngle(int i, int j)
        {
            if (Sections == null || j >= Sections.Count || i < 0) return 0.0;
            IntakeSection a = Sections[i], b = Sections[j];
            double dx = b.X - a.X;
            if (dx <= 1e-6) return 0.0;
            double r1 = Math.Max(a.Height * 0.5, 0.0001);
            double r2 = Math.Max(b.Height * 0.5, 0.0001);
            return Math.Atan2(Math.Max(r1 - r2, 0.0), dx) * (180.0 / Math.PI);
        }

        public double BendDeg
        {
            get
            {
                if (Sections == null || Sections.Count < 3) return 0.0;
                double sum = 0;
                // Sums the turn at each interior station between incoming and outgoing centreline
                // segments in (X, OffsetY, OffsetZ). Stations (0,0), (1,0.1), (2,0.1) turn by
                // atan(0.1) ≈ 5.7°; the total is capped at 90°.
                for (int i = 1; i < Sections.Count - 1; i++)
                {
                    double ax = Sections[i].X - Sections[i - 1].X;
                    double ay = Sections[i].OffsetY - Sections[i - 1].OffsetY;
                    double az = Sections[i].OffsetZ - Sections[i - 1].OffsetZ;
                    double bx = Sections[i + 1].X - Sections[i].X;
                    double by = Sections[i + 1].OffsetY - Sections[i].OffsetY;
                    double bz = Sections[i + 1].OffsetZ - Sections[i].OffsetZ;
                    double la = Math.Sqrt(ax * ax + ay * ay + az * az);
                    double lb = Math.Sqrt(bx * bx + by * by + bz * bz);
                    if (la < 1e-6 || lb < 1e-6) continue;
                    double cos = (ax * bx + ay * by + az * bz) / (la * lb);
                    // Rounding can push the cosine just past ±1, where Acos would return NaN.
                    cos = Math.Min(Math.Max(cos, -1.0), 1.0);
                    sum += Math.Acos(cos) * 180.0 / Math.PI;
                }
                return Math.Min(sum, 90.0);
            }
        }

        public double WettedArea
        {
            get
            {
                double total = 0;
                if (Sections != null)
                {
                    for (int i = 1; i < Sections.Count; i++)
                    {
                        IntakeSection a = Sections[i - 1];
                        IntakeSection b = Sections[i];
                        double dist = Math.Sqrt(
                            Math.Pow(b.X - a.X, 2.0) + Math.Pow(b.OffsetY - a.OffsetY, 2.0) + Math.Pow(b.OffsetZ - a.OffsetZ, 2.0));
                        // Trapezoid estimate: mean of the two perimeters times the straight
                        // centreline distance between the stations.
                        total += 0.5 * (a.Perimeter + b.Perimeter) * dist;
                    }
                }
                if (HasSpinner)
                {
                    double r = SpinnerRadius;
                    // The hub counts as a cone of height SpinnerLength and base SpinnerRadius; its
                    // lateral area π·r·slant does not use the half-angle.
                    double slant = Math.Sqrt(SpinnerLength * SpinnerLength + r * r);
                    total += Math.PI * r * slant;
                }
                return total;
            }
        }

        /// <summary>Spinner radius in metres: EffectiveSpinnerRatio times half the first section's height.</summary>
        public double SpinnerRadius => (HasSpinner && Sections != null && Sections.Count > 0) ? EffectiveSpinnerRatio * Sections[0].Height * 0.5 : 0.0;

        /// <summary>
        /// Linear interpolation of the section at position X (clamped to the ends).
        /// </summary>
        public IntakeSection Sample(double x)
        {
            if (Sections == null || Sections.Count == 0)
            {
                // With no stations a fresh 0.6 m round section is returned rather than null.
                return new IntakeSection(0, 0.6, 0.6);
            }
            // Results at or beyond either end are copies, so callers may modify them freely.
            if (Sections.Count == 1 || x <= Sections[0].X)
            {
                return Sections[0].Clone();
            }
            int count = Sections.Count;
            if (x >= Sections[count - 1].X)
            {
                return Sections[count - 1].Clone();
            }
            for (int i = 1; i < count; i++)
            {
                if (x <= Sections[i].X)
                {
                    IntakeSection a = Sections[i - 1];
                    IntakeSection b = Sections[i];
                    double span = b.X - a.X;
                    // Stations at 0 and 1 m with widths 0.6 and 0.4 sampled at 0.25 m give t =
                    // 0.25 and width 0.55.
                    double t = span > 1e-9 ? (x - a.X) / span : 0.0;
                    // Numeric fields blend linearly, Shape switches to b's at the halfway point,
                    // and Polygon stays null, so a sample between polygon stations comes out
                    // analytic.
                    return new IntakeSection
                    {
                        X = x,
                        Width = a.Width + (b.Width - a.Width) * t,
                        Height = a.Height + (b.Height - a.Height) * t,
                        OffsetY = a.OffsetY + (b.OffsetY - a.OffsetY) * t,
                        OffsetZ = a.OffsetZ + (b.OffsetZ - a.OffsetZ) * t,
                        Exponent = a.Exponent + (b.Exponent - a.Exponent) * t,
                        Shape = t < 0.5 ? a.Shape : b.Shape,
                        Wall = a.Wall + (b.Wall - a.Wall) * t,
                        TiltPitchDeg = a.TiltPitchDeg + (b.TiltPitchDeg - a.TiltPitchDeg) * t,
                        TiltYawDeg = a.TiltYawDeg + (b.TiltYawDeg - a.TiltYawDeg) * t
                    };
                }
            }
            // Reached when no comparison succeeds, as for a NaN position.
            return Sections[count - 1].Clone();
        }

        /// <summary>
        /// Spinner (hub) radius at axial station x:
        /// zero at and before the tip of the spinner, then growing at the half-angle up to the spinner radius.
        /// </summary>
        public double SpinnerRadiusAt(double x)
        {
            // Zero with no spinner, at or before the tip, and beyond tip plus SpinnerLength; in
            // between tan(half-angle)·distance up to SpinnerRadius. With 8° (tan ≈ 0.1405), 0.5 m
            // past the tip gives about 0.070 m.
            if (!HasSpinner) return 0.0;
            double d = x - SpinnerTipX;
            if (d <= 0 || d > SpinnerLength) return 0.0;
            double cap = SpinnerRadius;  // already clamped by EffectiveSpinnerRatio
            return Math.Min(Math.Tan(SpinnerHalfAngleDeg * Math.PI / 180.0) * d, cap);
        }
    }
}
