/*
 * Converts IntakeSpec to and from ConfigNode key-value pairs. Numbers are written in invariant
 * round-trip form, and on reading, a missing or unparsable key keeps the value already in the
 * spec. The cross-section profile is packed into one text value: semicolon-separated sections,
 * then optional "|spinner:" and "|poly:" extensions. ParseProfile reverses this and returns null
 * when the section list is malformed or the profile fails its own validation. Load fills in the
 * fallback instance it is given, so the caller's object is modified.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GaldeRo.Core
{
    /// <summary>
    /// <see cref="IntakeSpec"/> 与 ConfigNode 键值之间的编解码；截面轮廓序列化为单行文本。
    /// </summary>
    public static class IntakeSpecCodec
    {
        /// <summary>进气道 spec 在 cfg 里的节点名。</summary>
        public const string NodeName = "INTAKE";

        public static void Save(ConfigNode node, IntakeSpec spec)
        {
            if (node == null) return;
            IntakeSpec s = spec != null ? spec : new IntakeSpec();
            // Enum values are stored by name; ParseKind and ParseModel read them back
            // case-insensitively.
            node.SetValue("kind", s.Kind.ToString(), true);
            node.SetValue("captureDiameter", F(s.CaptureDiameter), true);
            node.SetValue("throatRatio", F(s.ThroatRatio), true);
            node.SetValue("faceMach", F(s.FaceMachDesign), true);
            node.SetValue("bleed", F(s.BleedFrac), true);
            node.SetValue("lipRadius", F(s.LipRadius), true);
            node.SetValue("coneTipShift", F(s.ConeTipShift), true);
            node.SetValue("ductBend", F(s.DuctBendDeg), true);
            node.SetValue("alpha", F(s.AlphaDeg), true);
            node.SetValue("beta", F(s.BetaDeg), true);
            node.SetValue("recoveryModel", s.Model.ToString(), true);
            // Stored as "1"/"0"; B also accepts "true"/"false" when reading.
            node.SetValue("variableGeometry", s.VariableGeometry ? "1" : "0", true);
            string prof = ProfileToString(s.Shape);
            // A profile with fewer than two sections, or none at all, is written as an empty
            // string.
            node.SetValue("profile", string.IsNullOrEmpty(prof) ? "" : prof, true);
        }

        public static IntakeSpec Load(ConfigNode node, IntakeSpec fallback)
        {
            // With no node, the fallback is returned untouched, and it may be null.
            if (node == null) return fallback;
            // Loads into the fallback object itself rather than into a copy.
            IntakeSpec r = fallback != null ? fallback : new IntakeSpec();
            r.Kind = ParseKind(node.GetValue("kind"), r.Kind);
            r.CaptureDiameter = D(node, "captureDiameter", r.CaptureDiameter);
            r.ThroatRatio = D(node, "throatRatio", r.ThroatRatio);
            r.FaceMachDesign = D(node, "faceMach", r.FaceMachDesign);
            r.BleedFrac = D(node, "bleed", r.BleedFrac);
            r.LipRadius = D(node, "lipRadius", r.LipRadius);
            r.ConeTipShift = D(node, "coneTipShift", r.ConeTipShift);
            r.DuctBendDeg = D(node, "ductBend", r.DuctBendDeg);
            r.AlphaDeg = D(node, "alpha", r.AlphaDeg);
            r.BetaDeg = D(node, "beta", r.BetaDeg);
            r.Model = ParseModel(node.GetValue("recoveryModel"), r.Model);
            r.VariableGeometry = B(node, "variableGeometry", r.VariableGeometry);
            // The profile is always replaced: a missing or invalid profile value clears Shape to
            // null, even if the fallback had one.
            r.Shape = ParseProfile(node.GetValue("profile"));
            return r;
        }

        /// <summary>截面轮廓 → 单行文本，供 ConfigNode 与存档持久化。
        /// 格式：x,width,height,offY,offZ,exponent,shape,wall,tiltPitch,tiltYaw;... |spinner:len,radiusRatio,halfAngle,tipX |poly:sectionIndex:u1,w1;u2,w2;...</summary>
        public static string ProfileToString(IntakeProfile p)
        {
            // An empty result stands for "no profile"; ParseProfile turns it back into null.
            if (p == null || p.Sections == null || p.Sections.Count < 2) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < p.Sections.Count; i++)
            {
                IntakeSection s = p.Sections[i];
                // Null sections are skipped without writing a placeholder.
                if (s == null) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(F(s.X)).Append(',')
                    .Append(F(s.Width)).Append(',')
                    .Append(F(s.Height)).Append(',')
                    .Append(F(s.OffsetY)).Append(',')
                    .Append(F(s.OffsetZ)).Append(',')
                    .Append(F(s.Exponent)).Append(',')
                    .Append(((int)s.Shape).ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(F(s.Wall)).Append(',')
                    .Append(F(s.TiltPitchDeg)).Append(',')
                    .Append(F(s.TiltYawDeg));
            }

            if (p.HasSpinner)
                sb.Append("|spinner:")
                    .Append(F(p.SpinnerLength)).Append(',')
                    .Append(F(p.SpinnerRadiusRatio)).Append(',')
                    .Append(F(p.SpinnerHalfAngleDeg)).Append(',')
                    .Append(F(p.SpinnerTipX));
            for (int k = 0; k < p.Sections.Count; k++)
            {
                IntakeSection s = p.Sections[k];
                if (s == null || !s.HasPolygon) continue;
                // Each polygon extension carries the index of its section in the list, followed by
                // its u,w points.
                sb.Append("|poly:").Append(k.ToString(CultureInfo.InvariantCulture)).Append(':');
                for (int j = 0; j < s.Polygon.Count; j++)
                {
                    if (j > 0) sb.Append(';');
                    sb.Append(F(s.Polygon[j].U)).Append(',').Append(F(s.Polygon[j].W));
                }
            }
            return sb.ToString();
        }

        /// <summary>逆向 <see cref="ProfileToString"/>，解析或校验失败返回 null。</summary>
        public static IntakeProfile ParseProfile(string s)
        {
            // Null or empty text means no profile.
            if (string.IsNullOrEmpty(s)) return null;
            string trimmed = s.Trim();
            string[] extensions = trimmed.Split('|');
            // Only the text before the first '|' holds the sections; the rest are extensions.
            trimmed = extensions.Length > 0 ? extensions[0].Trim() : "";
            if (trimmed.Length == 0) return null;
            IntakeProfile p = new IntakeProfile();
            string[] parts = trimmed.Split(';');
            foreach (string part in parts)
            {
                string[] q = part.Split(',');
                // A section with fewer than three fields rejects the whole profile.
                if (q.Length < 3) return null;
                IntakeSection sec = new IntakeSection();
                if (!TryD(q[0], out sec.X) || !TryD(q[1], out sec.Width) || !TryD(q[2], out sec.Height)) return null;
                // TryD writes 0 on failure, so an unreadable optional field becomes 0 rather than
                // keeping the section's initial value.
                if (q.Length > 3) TryD(q[3], out sec.OffsetY);
                if (q.Length > 4) TryD(q[4], out sec.OffsetZ);
                if (q.Length > 5) TryD(q[5], out sec.Exponent);
                double shapeNumber;
                if (q.Length > 6 && TryD(q[6], out shapeNumber)) sec.Shape = (IntakeSectionShape)(int)Math.Round(shapeNumber);
                if (q.Length > 7) TryD(q[7], out sec.Wall);
                if (q.Length > 8) TryD(q[8], out sec.TiltPitchDeg);
                if (q.Length > 9) TryD(q[9], out sec.TiltYawDeg);
                p.Sections.Add(sec);
            }
            for (int i = 1; i < extensions.Length; i++)
            {
                string extension = extensions[i].Trim();
                if (extension.Length == 0) continue;
                // Anything after the first colon is the spinner data; fewer than two values leave
                // the spinner fields unset.
                if (extension.StartsWith("spinner", StringComparison.OrdinalIgnoreCase))
                {
                    string body = extension;
                    int separator = body.IndexOf(':');
                    if (separator >= 0) body = body.Substring(separator + 1);
                    string[] spinnerParts = body.Split(',');
                    if (spinnerParts.Length >= 2)
                    {
                        TryD(spinnerParts[0], out p.SpinnerLength);
                        TryD(spinnerParts[1], out p.SpinnerRadiusRatio);
                        if (spinnerParts.Length > 2) TryD(spinnerParts[2], out p.SpinnerHalfAngleDeg);
                        if (spinnerParts.Length > 3) TryD(spinnerParts[3], out p.SpinnerTipX);
                    }
                }
                else if (extension.StartsWith("poly", StringComparison.OrdinalIgnoreCase))
                {
                    int firstColon = extension.IndexOf(':');
                    if (firstColon < 0) continue;
                    int secondColon = extension.IndexOf(':', firstColon + 1);
                    double row;
                    // A missing second colon or an unreadable index skips this polygon without
                    // failing the profile.
                    if (secondColon < 0 || !TryD(extension.Substring(firstColon + 1, secondColon - firstColon - 1), out row))
                        continue;
                    int rowIndex = (int)Math.Round(row);
                    // A section index outside the parsed list is ignored.
                    if (rowIndex < 0 || rowIndex >= p.Sections.Count) continue;
                    List<SectionPoint> points = new List<SectionPoint>();
                    string[] pointParts = extension.Substring(secondColon + 1).Split(';');
                    bool valid = true;
                    for (int pointIndex = 0; pointIndex < pointParts.Length; pointIndex++)
                    {
                        string[] coordinate = pointParts[pointIndex].Split(',');
                        // A single bad point drops the whole polygon, and that section keeps its
                        // default shape.
                        if (coordinate.Length < 2) { valid = false; break; }
                        double u, w;
                        if (!TryD(coordinate[0], out u) || !TryD(coordinate[1], out w)) { valid = false; break; }
                        points.Add(new SectionPoint(u, w));
                    }
                    // Fewer than three points cannot form a polygon, so the section is left
                    // unchanged.
                    if (valid && points.Count >= 3)
                        p.Sections[rowIndex].Polygon = points;
                }
            }

            string err;
            // Even a well-formed string yields null if the profile fails its own validation.
            return p.Validate(out err) ? p : null;
        }

        private static bool TryD(string s, out double v)
        {
            v = 0;
            if (string.IsNullOrEmpty(s)) return false;
            // NaN and infinity are rejected, so values reaching the spec are finite.
            return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !double.IsNaN(v) && !double.IsInfinity(v);
        }

        public static RecoveryModel ParseModel(string s, RecoveryModel fallback)
        {
            if (string.IsNullOrEmpty(s)) return fallback;
            // Enum.Parse also accepts numeric strings; anything it cannot parse returns the
            // fallback.
            try { return (RecoveryModel)Enum.Parse(typeof(RecoveryModel), s.Trim(), true); }
            catch { return fallback; }
        }

        public static IntakeKind ParseKind(string s, IntakeKind fallback)
        {
            if (string.IsNullOrEmpty(s)) return fallback;
            try { return (IntakeKind)Enum.Parse(typeof(IntakeKind), s.Trim(), true); }
            catch { return fallback; }
        }

        // ---- 数值格式助手 ----

        private static string F(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) v = 0.0;
            // NaN and infinity are written as 0; "R" keeps enough digits for the value to read
            // back unchanged.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }
        private static double D(ConfigNode n, string key, double def)
        {
            string s = n.GetValue(key);
            if (string.IsNullOrEmpty(s)) return def;
            double v;
            // NumberStyles.Float allows surrounding whitespace, so no trim is needed here.
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return def;
            if (double.IsNaN(v) || double.IsInfinity(v)) return def;
            return v;
        }
        private static bool B(ConfigNode n, string key, bool def)
        {
            string s = n.GetValue(key);
            if (string.IsNullOrEmpty(s)) return def;
            s = s.Trim();
            if (s == "1") return true;
            if (s == "0") return false;
            bool b;
            if (bool.TryParse(s, out b)) return b;
            return def;
        }
    }
}
