/*
 * Design-only checks for the combustor and the afterburner, which Evaluate runs even when the
 * solve failed. CheckBurnerShape asks Cycle.BurnerPerformance for liner length-to-diameter,
 * efficiency, pressure loss, pattern factor and can count, then grades them. CheckAfterburnerLight
 * asks AfterburnerLight whether the afterburner lights at the design altitude and Mach under the
 * effective control level. It then grades the effective afterburner fuel/air ratio and reports the
 * lighting ceiling.
 */
using System.Collections.Generic;

namespace GaldeRo.Core
{
    /// <summary>
    /// 出厂前验收器（高级零件判据部分：燃烧室与加力）。管的是相容性：
    /// 单机会转起来、推力算得出有什么用，零件装不装得进去、转起来会不会裂才是验收器的事。
    /// 只读快照，不改任何东西。
    /// </summary>
    public static partial class Criteria
    {
        // --- 燃烧室几何判据 ---

        /// <summary>
        /// 火焰筒形状判据。长径比过短（油滴来不及烧完）或过长（总压损失大）报 WARN，
        /// 缺省长径比按燃烧室种类取；出口温度不均匀度过高报 WARN；
        /// 环形燃烧室填了罐数、罐式/罐环式罐数不在 4~18 之间也报 WARN。
        /// </summary>
        public static List<Finding> CheckBurnerShape(EngineDesignData d)
        {
            var o = new List<Finding>();
            if (d == null || d.Burner == null) return o;

            // Liner and can figures come from BurnerPerformance rather than the raw spec; only the
            // annular warning reads the raw CanCount.
            var bp = Cycle.BurnerPerformance(d.Burner);
            // lo is the default length-to-diameter for each kind: can 3.0, can-annular 2.6, short
            // annular 1.6 and any other kind 2.2. It is only quoted in the message, and the
            // grading bands below are 1.6 and 4.5 for every kind.
            double lo = d.Burner.Kind == BurnerKind.Can ? 3.0 : (d.Burner.Kind == BurnerKind.Cannular ? 2.6 : (d.Burner.Kind == BurnerKind.ShortAnnular ? 1.6 : 2.2));
            if (bp.Ld < 1.6)
            {
                o.Add(new Finding("burner.liner", "WARN",
                    string.Format(Loc.T("火焰筒长径比 {0:F2}（缺省 {1:F1}）：筒太短，油滴来不及烧完，效率只剩 {2:F3}", "Liner length/diameter {0:F2} (default {1:F1}): too short for the fuel to burn out, efficiency down to {2:F3}"), bp.Ld, lo, bp.Eta),
                    0, 0, "", ""));
            }
            else if (bp.Ld > 4.5)
            {
                // Pressure loss is 1 - Sigma, so a Sigma of 0.95 prints as 5.0%.
                o.Add(new Finding("burner.liner", "WARN",
                    string.Format(Loc.T("火焰筒长径比 {0:F2} 太长：摩擦与掺混损失叠加后总压损失 {1:P1}，比环形机该有的高", "Liner length/diameter {0:F2} too long: friction plus mixing push total pressure loss to {1:P1}, above what an annular chamber needs"), bp.Ld, 1.0 - bp.Sigma),
                    0, 0, "", ""));
            }
            else
            {
                o.Add(new Finding("burner.liner", "OK",
                    string.Format(Loc.T("火焰筒长径比 {0:F2}，效率 {1:F3}，总压损失 {2:P1}", "Liner length/diameter {0:F2}, efficiency {1:F3}, total pressure loss {2:P1}"), bp.Ld, bp.Eta, 1.0 - bp.Sigma),
                    0, 0, "", ""));
            }

            // The hot-spot rise is pattern factor times the design exit temperature, so 0.20 at
            // 1500 K reads as about 300 K.
            if (bp.PatternFactor > 0.16)
            {
                o.Add(new Finding("burner.pattern", "WARN",
                    string.Format(Loc.T("出口温度不均匀度估计 {0:F2}（罐式常见 0.12~0.18）：涡轮进口热点会比平均温高约 {1:F0} K，", "Exit temperature non-uniformity {0:F2} (can combustors run 0.12 to 0.18): the turbine inlet hot spot sits about {1:F0} K above the mean,") +
                    Loc.T("真实发动机要按热点定涡轮寿命", "real engines size turbine life against that hot spot"),
                        bp.PatternFactor, bp.PatternFactor * d.Burner.ExitTemp),
                    0, 0, "", ""));
            }

            // Annular kinds only warn about a can count that was filled in. Can and can-annular
            // chambers are graded on the resolved can count, and anything outside 4 to 18 warns.
            if (d.Burner.Kind == BurnerKind.Annular || d.Burner.Kind == BurnerKind.ShortAnnular)
            {
                if (d.Burner.CanCount > 0)
                {
                    o.Add(new Finding("burner.shape", "WARN",
                        string.Format(Loc.T("环形燃烧室没有「罐」，罐数 {0} 被忽略（罐式/罐环才需要）", "An annular combustor has no cans, so can count {0} is ignored (only can and can-annular need it)"), d.Burner.CanCount),
                        0, 0, "", ""));
                }
            }
            else
            {
                // 罐式/罐环才有"罐数"，数值落在 4~18。违规只报，不改用户输入
                if (bp.Cans < 4 || bp.Cans > 18)
                    o.Add(new Finding("burner.cans", "WARN",
                        string.Format(Loc.T("{0} 罐数 {1}：真机一般 6~16 罐，太多装不下、太少火焰太长", "{0} can count {1}: real engines run 6 to 16 cans; more will not fit, fewer makes the flame too long"), d.Burner.Kind == BurnerKind.Can ? Loc.T("罐式", "can") : Loc.T("罐环式", "can-annular"), bp.Cans),
                        0, 0, "", ""));
            }
            return o;
        }

        // --- 加力判据 ---
        // 加力段的点火、油气比与高度上限，干态判据管不到，得单挂。

        /// <summary>
        /// 加力判据：设计点能不能点着、加力油气比是否在可燃范围、点火高度上限。
        /// 没有加力数据 → 不报；加力未启用 → 一条 OK 占位。
        /// </summary>
        public static List<Finding> CheckAfterburnerLight(EngineDesignData d)
        {
            var o = new List<Finding>();
            // No afterburner data gives nothing, while a disabled afterburner gives one OK line
            // showing that it was considered.
            if (d == null || d.Afterburner == null) return o;
            if (!d.Afterburner.Enabled)
            { o.Add(new Finding("ab.none", "OK", Loc.T("这台没配加力", "no afterburner fitted"), 0, 0, "", "")); return o; }

            // The ratio judged is the effective one from AfterburnerLight, not a raw input.
            double far = AfterburnerLight.EffectiveFar(d.Afterburner);
            double h = d.DesignAlt;
            // The light check uses both the design altitude and Mach, while the ceiling uses only
            // the Mach.
            double m = d.DesignMach;
            // 控制调度释放上限与"能不能点着"是两件事：等级高到能推开限制，仍要过着火/温升判据
            AbResult res = AfterburnerLight.Check(d, h, m, true, ControlSystem.Effective(d));
            // 告知是否点得着
            if (res.Lit)
                o.Add(new Finding("ab.light", "OK", string.Format(Loc.T("设计点能点着：{0}", "Lights at the design point: {0}"), res.Note), 0, 0, "", ""));
            else
                o.Add(new Finding("ab.light", "WARN", string.Format(Loc.T("设计点加力点不着：{0}", "Afterburner will not light at the design point: {0}"), res.Note), 0, 0, "", ""));
            // 加力油气比落在着火窄缝
            if (far < 0.006)
                o.Add(new Finding("ab.far_lean", "WARN",
                    string.Format(Loc.T("加力油气比 {0:F4} 偏低（贫油熄火极限 {1:F3}）：再小一点就点不着，正常做法是 0.03~0.05", "Afterburner fuel/air {0:F4} is low (lean blowout at {1:F3}): a bit less and it will not light; normal is 0.03 to 0.05"), far, 0.004),
                    0, 0, "", ""));
            else if (far > 0.05525)
                o.Add(new Finding("ab.far_rich", "WARN",
                    string.Format(Loc.T("加力油气比 {0:F4} 偏高（富油吹熄极限 {1:F3}）：真机这个量级会放炮再熄火", "Afterburner fuel/air {0:F4} is high (rich blowout at {1:F3}): a real engine would bang and flame out at this level"), far, 0.065),
                    0, 0, "", ""));
            // 高度上限
            double ceil = AfterburnerLight.CeilingMeters(d, m);
            // The ceiling is always reported as OK because it is information, not a verdict.
            o.Add(new Finding("ab.ceiling", "OK",
                string.Format(Loc.T("按 M{0:F2} 算，加力能点着的高度上限约 {1:F0} m（再高压力不够）", "At M{0:F2} the afterburner lights up to about {1:F0} m (pressure runs out above that)"), m, ceil),
                0, 0, "", ""));
            return o;
        }
    }
}
