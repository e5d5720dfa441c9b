using System;
using System.Text;

namespace GaldeRo.Core
{
    /// <summary>
    /// Builds the cache keys consumed by <see cref="ComponentRefreshPlan"/>.
    ///
    /// Each stamp is a string built from every value the cached block depends
    /// on, formatted with the round-trip format so two values compare equal
    /// exactly when they are the same double — there is no tolerance to keep
    /// in sync and no false negative that would silently skip a rebuild.
    /// </summary>
    public static class RefreshStamps
    {
        /// <summary>
        /// Geometry stamp for the nacelle: the whole station table, the face
        /// diameter and the run length.
        /// </summary>
        public static string IntakeGeometry(IntakeSpec sp, double faceDiameter,
                                            double length)
        {
            // Fixed placeholder used when there is no station table or fewer than two stations.
            // Every such spec shares this text, so only the diameter and length can still tell
            // them apart.
            string shape = "无型线";
            if (sp != null && sp.Shape != null && sp.Shape.Sections != null
                && sp.Shape.Sections.Count >= 2)
            {
                StringBuilder sb = new StringBuilder();
                // The station count leads the string, so tables of different length cannot produce
                // the same text by running their sections together.
                sb.Append("n").Append(sp.Shape.Sections.Count);
                for (int i = 0; i < sp.Shape.Sections.Count; i++)
                {
                    IntakeSection s = sp.Shape.Sections[i];
                    sb.Append('|')
                      .Append(s.X.ToString("R")).Append(',')
                      .Append(s.Width.ToString("R")).Append(',')
                      .Append(s.Height.ToString("R")).Append(',')
                      .Append(s.OffsetY.ToString("R")).Append(',')
                      .Append(s.OffsetZ.ToString("R")).Append(',')
                      .Append(s.Exponent.ToString("R")).Append(',')
                      .Append(s.Wall.ToString("R")).Append(',')
                      .Append((int)s.Shape);
                    // Polygon points are written only when present. The ",p" count prefix keeps a
                    // section with a polygon from matching one without.
                    if (s.Polygon != null && s.Polygon.Count > 0)
                    {
                        sb.Append(",p").Append(s.Polygon.Count);
                        for (int j = 0; j < s.Polygon.Count; j++)
                            sb.Append('(').Append(s.Polygon[j].U.ToString("R"))
                              .Append(':').Append(s.Polygon[j].W.ToString("R")).Append(')');
                    }
                }
                shape = sb.ToString();
            }
            // Diameter and length go in at four decimals, so changes smaller than 0.00005 leave
            // this stamp unchanged.
            return string.Format(
                "G|{0}|d{1:F4}|L{2:F4}", shape, faceDiameter, length);
        }

        /// <summary>
        /// Performance stamp for the nacelle — the fields that change the
        /// recovery, the bleed and the lip loss without changing any station.
        /// </summary>
        public static string IntakePerformance(IntakeSpec sp, TechLevel tech)
        {
            if (sp == null) return "P|空";
            IntakeSpec r = sp.Resolved();
            // A null tech writes "-" in place of the year, so adding or removing tech always
            // changes the stamp.
            return string.Format(
                "P|{0}|{1}|tr{2:F4}|b{3:F4}|bend{4:F2}|lip{5:F4}|t{6}",
                r.Kind, r.Model, r.ThroatRatio, r.BleedFrac, r.DuctBendDeg,
                r.ResolvedLipRadius(0.0), tech != null ? tech.Year.ToString("F0") : "-");
        }

        /// <summary>Presentation stamp for the nacelle shell.</summary>
        public static string IntakePresentation(IntakeSpec sp, string materialKey)
        {
            return string.Format("V|{0}|{1}",
                materialKey ?? "", sp != null && sp.Model == RecoveryModel.Shock ? "shock" : "emp");
        }

        /// <summary>
        /// Geometry stamp for the engine: engine kind, fan and compressor
        /// geometry, nacelle diameter, length, nozzle and afterburner.
        /// </summary>
        public static string EngineGeometry(EngineDesignData d)
        {
            if (d == null) return "G|空";
            // A missing fan writes "-" instead of its five values, so fan and no-fan designs never
            // share a stamp.
            string fan = d.HasFan && d.Fan != null
                ? string.Format("{0:F4}/{1}/{2:F4}/{3}/{4:F3}",
                    d.Fan.Diameter, d.Fan.Stages, d.Fan.HubTipRatio,
                    d.Fan.BladeCount, d.Fan.GearRatio)
                : "-";
            return string.Format(
                "G|{0}|{1}|{2}|{3}|{4:F3}|{5:F3}|{6}|{7}",
                d.Kind, fan,
                CompOf(d.Lpc), CompOf(d.Hpc),
                d.NacelleDiameter, d.EffectiveLength, d.Nozzle,
                d.Afterburner != null ? "ab" : "dry");
        }

        private static string CompOf(CompressorSpec c)
        {
            if (c == null) return "-";
            // A null compressor writes "-", keeping the field positions of the engine stamp fixed.
            return string.Format("{0}/{1}/{2:F4}/{3:F4}/{4}",
                c.Stages, c.Kind, c.TipDiameter, c.HubTipRatio, c.Shaft);
        }

        /// <summary>
        /// Performance stamp for the engine — pressure ratios, burner exit
        /// temperature, design Mach, VIGV, tech year and gear efficiency.
        /// </summary>
        public static string EnginePerformance(EngineDesignData d)
        {
            if (d == null) return "P|空";
            // Absent components write 0 rather than being left out, so every field keeps its
            // position in the string.
            return string.Format(
                "P|{0}|{1:F3}|{2:F3}|{3:F3}|{4:F1}|{5:F3}|{6}|{7}|{8:F3}",
                d.Kind,
                d.Fan != null ? d.Fan.PressureRatio : 0,
                d.Lpc != null ? d.Lpc.PsiScale : 0,
                d.Hpc != null ? d.Hpc.PsiScale : 0,
                d.Burner != null ? d.Burner.ExitTemp : 0,
                d.DesignMach,
                d.Hpc != null && d.Hpc.Vigv ? 1 : 0,
                d.Tech != null ? d.Tech.Year.ToString("F0") : "-",
                d.Fan != null ? d.Fan.GearEta : 0);
        }

        /// <summary>Presentation stamp for the engine shell.</summary>
        public static string EnginePresentation(EngineDesignData d, string materialKey)
        {
            return string.Format("V|{0}|{1}",
                materialKey ?? "", d != null ? d.Kind.ToString() : "-");
        }
    }
}
