/*
 * Temperature and primary combustion checks against the tech level, shared by Evaluate and
 * EvaluateSimple. Each temperature present is graded OK, WARN above its limit, or FAIL above a
 * fixed margin over the limit, and zero or missing values are skipped.
 */
using System.Collections.Generic;

namespace GaldeRo.Core
{
    /// <summary>
    /// 出厂前验收器。管的是相容性：单机会转起来、推力算得出有什么用，
    /// 零件装不装得进去、转起来会不会裂才是验收器的事。
    /// 只读快照，不改任何东西。
    /// </summary>
    public static partial class Criteria
    {
        // --- 逐项判据（温度全在这里）---

        /// <summary>
        /// 温度限判据。T3 是压气机出口（盘与叶片材料），T4 是涡轮入口，
        /// EGT 是排气温度，加力出口 T7 只在开了加力时评判。
        /// </summary>
        public static List<Finding> CheckTemperatures(ResultView v, TechLevel tech)
        {
            var o = new List<Finding>();
            double t3 = v.Get("T3"), t4 = v.Get("T4"), t5 = v.Get("T5"), t7 = v.Get("T7");

            if (t3 > 0)
            {
                // T3 and EGT fail at 5% over the limit, while T4 and T7 fail at only 2% over. With
                // a T4Limit of 1600 K, 1620 K warns and 1640 K fails.
                string sev = t3 > tech.T3Limit * 1.05 ? "FAIL" : (t3 > tech.T3Limit ? "WARN" : "OK");
                o.Add(new Finding("T3", sev,
                    string.Format(Loc.T("压气机出口 {0:F0} K（盘/叶片材料限 {1:F0} K）", "Compressor exit {0:F0} K (disc and blade material limit {1:F0} K)"), t3, tech.T3Limit),
                    t3, tech.T3Limit, "K", ""));
            }
            if (t4 > 0)
            {
                double lim = tech.T4Limit;
                string sev = t4 > lim * 1.02 ? "FAIL" : (t4 > lim ? "WARN" : "OK");
                o.Add(new Finding("T4", sev,
                    string.Format(Loc.T("涡轮入口 {0:F0} K（上限 {1:F0} K）", "Turbine inlet {0:F0} K (limit {1:F0} K)"), t4, lim),
                    t4, lim, "K", ""));
            }
            // 排气温上限 = EgtRatio × T4Limit
            double egtLim = tech.EgtRatio * tech.T4Limit;
            // For example, an EgtRatio of 0.7 with a T4Limit of 1600 K gives an EGT limit of 1120
            // K.
            if (t5 > 0)
            {
                string sev = t5 > egtLim * 1.05 ? "FAIL" : (t5 > egtLim ? "WARN" : "OK");
                o.Add(new Finding("EGT", sev,
                    string.Format(Loc.T("排气温度 {0:F0} K（上限 {1:F0} K）", "Exhaust gas {0:F0} K (limit {1:F0} K)"), t5, egtLim),
                    t5, egtLim, "K", ""));
            }
            // 加力出口温度：只在真的开了加力（有加力油气比）时评判
            if (t7 > 0 && v.Get("far_ab") > 0)
            {
                // The afterburner limit comes from Cycle.AbMaxTemp rather than from a field on the
                // tech level.
                double abLim = Cycle.AbMaxTemp(tech);
                string sev = t7 > abLim * 1.02 ? "FAIL" : (t7 > abLim ? "WARN" : "OK");
                o.Add(new Finding("T7", sev,
                    string.Format(Loc.T("加力出口 {0:F0} K（上限 {1:F0} K）", "Afterburner exit {0:F0} K (limit {1:F0} K)"), t7, abLim),
                    t7, abLim, "K", ""));
            }

            return o;
        }

        // --- 燃烧判据 ---

        /// <summary>
        /// 主燃区油气比判据（贫油熄火线~富油线）。FAR 高于富油线会冒烟、低于贫油限会熄火。
        /// </summary>
        public static List<Finding> CheckCombustion(ResultView v, TechLevel tech)
        {
            var o = new List<Finding>();
            double far = v.Get("far");
            // A zero or negative fuel/air ratio means there is no combustion figure, so nothing is
            // reported.
            if (far > 0)
            {
                // Falling outside the band on either side fails, and the OK finding uses the rich
                // line as its reference value.
                if (far < tech.FarLbo)
                    o.Add(new Finding("LBO", "FAIL",
                        string.Format(Loc.T("主燃油气比 {0:F4} 低于贫油熄火线 {1:F4}：会熄火", "Core fuel/air {0:F4} is below the lean blowout line {1:F4}: it will flame out"), far, tech.FarLbo),
                        far, tech.FarLbo, "-", ""));
                else if (far > tech.FarRich)
                    o.Add(new Finding("rich", "FAIL",
                        string.Format(Loc.T("主燃油气比 {0:F4} 超过富油线 {1:F4}：冒烟/熄火", "Core fuel/air {0:F4} is past the rich line {1:F4}: smoke, then flameout"), far, tech.FarRich),
                        far, tech.FarRich, "-", ""));
                else
                    o.Add(new Finding("far", "OK",
                        string.Format(Loc.T("主燃油气比 {0:F4}（熄火区间 {1:F4}~{2:F4}）", "Core fuel/air {0:F4} (blowout band {1:F4} to {2:F4})"), far, tech.FarLbo, tech.FarRich),
                        far, tech.FarRich, "-", ""));
            }
            return o;
        }

    }
}
