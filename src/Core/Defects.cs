/*
 * Turns a design's check findings into running faults. Read folds the findings into four risk
 * values (surge, over-temperature, lean blowout, tip overspeed). DesignDerate gives a fixed thrust
 * factor from the counts of failing or warning checks. For turns the largest risk and the design's
 * tech year into failure limits, which Configure stores on the DefectRuntime. Step is then called
 * each frame with the risk and the live throttle, temperature, fuel-air ratio and altitude: it
 * rebuilds the thrust and fuel multipliers, accumulates damage, surge counts and overspeed time in
 * the runtime, raises FaultBook entries and latches a permanent failure once a limit is reached.
 */
using System;
using System.Collections.Generic;

namespace GaldeRo.Core
{
    /// <summary>
    /// 缺陷：把损伤/边界做成可涌现的真实故障，不是随机事件。
    ///
    /// 设计相对巡航判据不合格 -> 喘振条件从一开始就带着。喘振不立刻炸机，但每一次喘振 = 一次疲劳循环；
    /// 超温会烧蚀热端部件；叶尖超速带来降额；高空小油量是真实的燃气轮机贫油熄火。
    /// </summary>
    public static class Defects
    {
        /// <summary>
        /// Length of one surge cycle in seconds: the quiet part is SurgePeriod·(1−SurgeDuty) =
        /// 0.2475 s, and the stall part is at most SurgePeriod·SurgeDuty = 0.3025 s.
        /// </summary>
        public const double SurgePeriod = 0.55;    // 每轮喘振的循环起伏
        public const double SurgeDuty = 0.55;
        public const double SurgeThrust = 0.45;     // 喘振时推力落到这个倍数（可见的故障）
        public const double DamageGrace = 1.0;      // 损伤累计超过这个就烧穿降额
        /// <summary>
        /// Step adds damage at over/0.12/DamageSeconds per second. At 12% over the limit that is
        /// 1/90 per second; at 6% over, full damage takes 180 s.
        /// </summary>
        public const double DamageSeconds = 90.0;   // 超温 12% 约 90 秒烧穿
        public const double BurntDerate = 0.85;     // 烧蚀后的永久降额

        // ---- 设计自身缺陷（判据不合格：能跑、但本来就带病）----
        // 每多一条不合格判据再降 5%（最多再降 15%，下限 0.6）。
        public const double DerateFail = 0.78;
        /// <summary>
        /// Used only when there are warnings and no failures.
        /// </summary>
        public const double DerateWarn = 0.94;

        /// <summary>
        /// A null report gives 1.0. One failure gives 0.78, two give 0.73, and four or more give
        /// 0.63, because the extra count is capped at 3. Warnings alone give 0.94, and a report
        /// with neither gives 1.0.
        /// </summary>
        public static double DesignDerate(CheckReport rep)
        {
            if (rep == null) return 1.0;
            if (rep.Fails != null && rep.Fails.Count > 0)
            {
                double d = DerateFail - 0.05 * Math.Min(3, rep.Fails.Count - 1);
                return d < 0.6 ? 0.6 : d;
            }
            if (rep.Warns != null && rep.Warns.Count > 0) return DerateWarn;
            return 1.0;
        }

        /// <summary>
        /// Only the first failure message is named, or the first warning when there are no
        /// failures. The derate passed in is printed as given and is not recomputed from rep.
        /// </summary>
        public static string DescribeDerate(double derate, CheckReport rep)
        {
            if (rep == null) return Loc.T("判据未评估", "checks not evaluated");
            string cause = "";
            if (rep.Fails != null && rep.Fails.Count > 0) cause = rep.Fails[0].Message;
            else if (rep.Warns != null && rep.Warns.Count > 0) cause = rep.Warns[0].Message;
            if (cause.Length == 0)
                return string.Format(Loc.T("判据通过｜推力 ×{0:F2}", "checks pass | thrust x{0:F2}"), derate);
            return string.Format(Loc.T("判据{0}｜推力 ×{1:F2}｜{2}", "checks {0} | thrust x{1:F2} | {2}"),
                rep.Fails != null && rep.Fails.Count > 0 ? Loc.T("不成立（仍可运转）", "fails (still runs)") : Loc.T("有警告", "has warnings"), derate, cause);
        }

        /// <summary>从一次稳态赋值得到风险（被 CycleSolver 判据的余量读出来）。</summary>
        public sealed class Risk
        {
            public double Surge;
            public double OverTemp;
            public double Blowout;
            // 叶尖超速（步骤 E）：带来真降额。
            public double Overspeed;
            public string SurgeCause = "";
            public string TempCause = "";
            public string BlowCause = "";
            public string SpeedCause = "";
        }

        /// <summary>
        /// Each non-OK finding gets severity clamp(−MarginFrac·3, 0, 1). This is raised to at least
        /// 0.30 for FAIL, capped at 0.25 for any other level, and set to 0.05 if it comes out zero.
        /// For example, a FAIL at margin −0.2 gives 0.6, and a warning at margin +0.1 gives 0.05.
        /// Each finding goes to one category by its key. A category keeps its highest severity and
        /// the message of the first finding to reach it. Unmatched keys are ignored, and a null
        /// list yields all zeros.
        /// </summary>
        public static Risk Read(List<Finding> findings)
        {
            Risk r = new Risk();
            if (findings == null) return r;
            for (int i = 0; i < findings.Count; i++)
            {
                Finding f = findings[i];
                if (f == null || f.LevelValue == "OK") continue;
                double sev = Math.Max(0.0, Math.Min(1.0, -f.MarginFrac * 3.0));
                if (f.LevelValue == "FAIL") sev = Math.Max(sev, 0.30);
                else sev = Math.Min(sev, 0.25);
                if (sev <= 0) sev = 0.05;

                string k = f.Key ?? "";
                if (k.EndsWith(".surge", StringComparison.Ordinal)
                    || k.EndsWith(".phi_high", StringComparison.Ordinal)
                    || k.EndsWith(".stagepi", StringComparison.Ordinal)
                    || k.EndsWith(".stages", StringComparison.Ordinal))
                {
                    if (sev > r.Surge) { r.Surge = sev; r.SurgeCause = f.Message; }
                }
                else if (k == "T4" || k == "EGT" || k == "T3" || k.EndsWith(".temp", StringComparison.Ordinal))
                {
                    if (sev > r.OverTemp) { r.OverTemp = sev; r.TempCause = f.Message; }
                }
                else if (k == "LBO" || k == "burner.liner" || k == "rich" || k == "far")
                {
                    if (sev > r.Blowout) { r.Blowout = sev; r.BlowCause = f.Message; }
                }
                else if (k.EndsWith(".tip_speed", StringComparison.Ordinal)
                         || k.EndsWith(".overspeed", StringComparison.Ordinal)
                         || k.EndsWith(".ncor", StringComparison.Ordinal))
                {
                    if (sev > r.Overspeed) { r.Overspeed = sev; r.SpeedCause = f.Message; }
                }
            }
            return r;
        }

        /// <summary>
        /// 本趟的失效门槛（按设计现有判据余量定，由 Configure 一次写入运行态；
        /// 一台合格设计要比病态设计多撑一阵子）。
        ///
        /// 裕度 m = 1 − max(喘振、超温、超速风险)，年代 = (年份 − 1950)/50，
        /// 耐受度 = 0.7·m + 0.3·年代（均夹在 0..1）。
        /// 喘振次数 ≈ 3 + 10·耐受度，烧穿 8 + 32·耐受度 秒，超速 10 + 40·耐受度 秒。
        /// </summary>
        public static FailureLimits For(EngineDesignData d, CheckReport rep)
        {
            double m = 1.0;                 // m = 1 − 最大风险
            if (rep != null)
            {
                Risk risk = Read(rep.Findings);
                // Blowout risk is left out of the margin, so it never shortens the limits.
                m = 1.0 - Math.Max(risk.Surge, Math.Max(risk.OverTemp, risk.Overspeed));
            }
            if (m < 0) m = 0; if (m > 1) m = 1;
            // 年代只做微调（30% 权重）；主导项是裕度。
            double era = d != null && d.Tech != null ? (d.Tech.Year - 1950.0) / 50.0 : 0.5;
            if (era < 0) era = 0; if (era > 1) era = 1;
            // Example: a largest risk of 0.3 and year 1970 give m = 0.7, era = 0.4 and endured =
            // 0.61. That means 9 surges, 27.5 s burn-through and 34.4 s overspeed.
            double endured = 0.7 * m + 0.3 * era;
            if (endured < 0) endured = 0; if (endured > 1) endured = 1;
            FailureLimits L = new FailureLimits();
            // Math.Round defaults to banker's rounding, so endured 0.55 gives 8.5, which rounds to
            // 8 surge events.
            L.SurgeEvents = (int)Math.Round(3 + 10 * endured);
            L.BurnSeconds = 8 + 32 * endured;
            L.SpeedSeconds = 10 + 40 * endured;
            L.Basis = string.Format(
                Loc.T("裕度 {0:P0}｜年代 {1:F0} → 喘振 {2} 次、烧穿 {3:F0} s、超速 {4:F0} s",
                      "margin {0:P0} | era {1:F0} gives {2} surges, {3:F0} s burn-through, {4:F0} s overspeed"),
                m, d != null && d.Tech != null ? d.Tech.Year : 1960.0,
                L.SurgeEvents, L.BurnSeconds, L.SpeedSeconds);
            return L;
        }

        /// <summary>
        /// Stores the limits from For. A repeated call replaces them without resetting the counters
        /// already accumulated.
        /// </summary>
        public static void Configure(DefectRuntime rt, FailureLimits limits)
        {
            if (rt != null) rt.Limits = limits;
        }

        /// <summary>
        /// 推进一步：风险 + 实际状态 -> 当前推力倍数与油耗扰动（运行态只在这里变）。
        /// throttle 0..1，t4 是当前热段温度，t4Limit 是该设计允许的上限；gLoad（步骤 E）
        /// 是合成加速度倍数，只记录峰值；surging（外部喘振状态）的每个上升沿记一次疲劳事件，
        /// 累计到 Limits.SurgeEvents 即失效。
        /// </summary>
        public static void Step(Risk risk, DefectRuntime rt, double dt, double throttle, double t4,
                                double t4Limit, double far, double alt,
                                double gLoad = 0.0, bool surging = false)
        {
            if (rt == null) return;
            rt.JustBlownOut = false;
            // The outputs are rebuilt on every call, so a fault lasts only while its conditions
            // hold. Damage, the counters, the surge phase and timer, and Failed carry over between
            // calls.
            rt.ThrustScale = 1.0;
            rt.FuelScale = 1.0;
            rt.Surging = false;
            rt.Cause = "";
            rt.State = Loc.T("正常", "normal");

            // Failure is latched: once set, every later call outputs zero thrust and fuel and
            // skips the FaultBook update.
            if (rt.Failed)
            {
                rt.ThrustScale = 0.0; rt.FuelScale = 0.0;
                rt.State = Loc.T("故障：", "Failure:") + rt.FailNote;
                return;
            }
            // With no risk, the outputs stay at their normal values and no counters advance.
            if (risk == null) return;

            FaultBook F = rt.Book;
            bool busy = throttle > 0.55;
            // nearLimit means above 80% of the allowed T4, e.g. over 1200 K for a 1500 K limit.
            bool nearLimit = t4 > t4Limit * 0.8;

            // 喘振：由使用状态触发。
            if (risk.Surge > 0.05 && busy && nearLimit)
            {
                // The timer and phase move only while all three conditions hold; leaving that
                // region freezes them mid-cycle. Each 0.2475 s quiet phase starts a stall only
                // when risk exceeds 0.25. The stall lasts 0.3025·min(1, risk+0.2) s, e.g. 0.212 s
                // at risk 0.5.
                if (rt.SurgeTimer > 0.0) rt.SurgeTimer -= Math.Max(dt, 0.0);
                else
                {
                    rt.SurgePhase += Math.Max(dt, 0.0);
                    if (rt.SurgePhase >= SurgePeriod * (1 - SurgeDuty))
                    {
                        rt.SurgePhase = 0.0;
                        // 只有风险足够高才真正失速
                        if (risk.Surge > 0.25) rt.SurgeTimer = SurgePeriod * SurgeDuty * Math.Min(1.0, risk.Surge + 0.2);
                    }
                }
                if (rt.SurgeTimer > 0.0)
                {
                    rt.Surging = true;
                    rt.ThrustScale = SurgeThrust;
                    // Fuel flow rises by the inverse of the thrust factor, about ×2.22.
                    rt.FuelScale = 1.0 / SurgeThrust;
                    rt.State = Loc.T("喘振", "surge");
                    rt.Cause = risk.SurgeCause;
                    if (F != null) F.Raise(CauseCode(risk.SurgeCause, Loc.T("喘振", "surge")), FaultTier.Risk,
                        risk.Surge >= 0.6 ? FaultSeverity.Major : FaultSeverity.Minor,
                        Loc.T("喘振强度", "surge severity"), risk.Surge, 1, "",
                        string.Format(Loc.T("推力 ×{0:F2}、油耗 ×{1:F2}，叶片受一次疲劳", "thrust x{0:F2}, fuel flow x{1:F2}, one fatigue cycle on the blades"), SurgeThrust, 1.0 / SurgeThrust),
                        Loc.T("收油门/转速回落到 55% 以下", "ease the throttle, spool back below 55%"));
                }
                else if (risk.Surge > 0.3)
                {
                    // 数值边缘喘振：未真正失速，但裕度已耗尽，Dash 要看到原因
                    rt.State = Loc.T("喘振边缘", "surge edge");
                    // A risk above 0.3 that is not in a stall at this moment changes only the
                    // displayed state and cause, not thrust or fuel.
                    if (risk.SurgeCause.Length > 0) rt.Cause = risk.SurgeCause;
                }
            }

            // 超温损伤累计：满 1.0 就烧穿降额。
            bool wasBurnt = rt.Damage >= 1.0;
            // Damage grows only when T4 is actually above the limit. A high OverTemp risk with T4
            // under the limit leaves over at zero and adds nothing.
            if ((risk.OverTemp > 0.05
                || (t4Limit > 0 && t4 > t4Limit * 1.0)))
            {
                double over = t4Limit > 0 ? Math.Max(0.0, t4 / t4Limit - 1.0) : 0.0;
                // 超温 12% 约 DamageSeconds 秒烧穿
                double per = over / 0.12 / Defects.DamageSeconds;
                if (per > 0)
                {
                    // Damage is capped at 1.0 and never decreases.
                    rt.Damage = Math.Min(1.0, rt.Damage + per * Math.Max(dt, 0.0));
                    if (rt.Damage < 1.0)
                    {
                        // A surge already in progress keeps its state label and cause, but the
                        // over-temperature fault is still raised.
                        rt.State = rt.Surging ? Loc.T("喘振", "surge") : Loc.T("涡轮超温", "turbine overtemperature");
                        rt.Cause = rt.Cause.Length > 0 ? rt.Cause : risk.TempCause;
                        if (F != null) F.Raise(CauseCode(risk.TempCause, Loc.T("涡轮超温", "turbine overtemperature")), FaultTier.Risk,
                            over > 0.06 ? FaultSeverity.Major : FaultSeverity.Minor,
                            Loc.T("涡轮进口温度", "turbine inlet temperature"), t4, t4Limit, "K",
                            string.Format(Loc.T("热端累计损伤 {0:P0}，满了就烧穿降额", "hot section damage {0:P0}; at full it burns through and derates"), rt.Damage),
                            Loc.T("收油门让 T4 回到 1.00 倍限值以下", "ease the throttle to bring T4 back under 1.00 of the limit"));
                    }
                }
            }

            // 烧蚀：不可自愈的永久降额（真实涡轮超温会让推力永久掉）
            if (rt.Damage >= 1.0)
            {
                // This multiplies rather than replaces, so a surge on a burnt turbine gives 0.45 ×
                // 0.85 ≈ 0.38 thrust. It applies on every later step, because damage never falls.
                rt.ThrustScale *= Defects.BurntDerate;
                rt.State = rt.Surging ? Loc.T("喘振（涡轮已烧蚀）", "surge (turbine already burned)") : Loc.T("涡轮烧蚀降额", "turbine burn derate");
                if (risk.TempCause.Length > 0) rt.Cause = risk.TempCause;
                if (F != null && !wasBurnt) F.Raise(Loc.T("涡轮烧蚀降额", "turbine burn derate"), FaultTier.Event,
                    FaultSeverity.Critical, Loc.T("温端累计损伤", "hot section cumulative damage"), rt.Damage, 1, "",
                    string.Format(Loc.T("推力 ×{0:F2} 且不可恢复", "thrust x{0:F2} and not recoverable"), Defects.BurntDerate),
                    Loc.T("回编辑器重造（这一趟到此为止）", "rebuild it in the editor (this flight is done)"));
            }

            // 贫油熄火：高空 + 小油量（油气比低于 0.0055）。
            bool farLean = far > 0 && far < 0.0055;
            // All four conditions are needed, and the result is not latched: a later step with a
            // richer mixture, lower altitude or more throttle restores thrust. The fuel scale is
            // left unchanged.
            bool highAlt = alt > 9000;
            if (risk.Blowout > 0.05 && farLean && highAlt && throttle < 0.75)
            {
                rt.JustBlownOut = true;
                rt.ThrustScale = 0.0;
                rt.State = Loc.T("贫油熄火", "lean blowout");
                rt.Cause = risk.BlowCause;
                if (F != null) F.Raise(CauseCode(risk.BlowCause, Loc.T("贫油熄火", "lean blowout")), FaultTier.Risk,
                    FaultSeverity.Major, Loc.T("余气系数", "excess air ratio"), far, 0.0055, "",
                    Loc.T("推力间断、要重新点火", "thrust stumbles; relight needed"),
                    Loc.T("推油门到 75% 以上或下降高度", "push the throttle past 75% or descend"));
            }

            // 叶尖超速（步骤 E）：真实燃气轮机超速带来真降额。
            // 喘振/烧蚀/熄火都先占着，这里只在一切安稳时才动推力。
            if (risk.Overspeed > 0.05 && !rt.Surging && rt.Damage < 1.0 && !rt.JustBlownOut)
            {
                // Example: overspeed risk 0.4 gives thrust ×0.96 and fuel ×1.04.
                rt.ThrustScale *= 1.0 - 0.1 * risk.Overspeed;
                rt.FuelScale *= 1.0 + 0.1 * risk.Overspeed;
                if (F != null) F.Raise(CauseCode(risk.SpeedCause, Loc.T("叶尖超速", "tip overspeed")), FaultTier.Risk,
                    risk.Overspeed > 0.5 ? FaultSeverity.Major : FaultSeverity.Minor,
                    Loc.T("超速强度", "overspeed severity"), risk.Overspeed, 1, "",
                    string.Format(Loc.T("推力 ×{0:F2}、油耗 ×{1:F2}，叶盘寿命折损",
                        "thrust x{0:F2}, fuel flow x{1:F2}, disc life shortened"),
                        1.0 - 0.1 * risk.Overspeed, 1.0 + 0.1 * risk.Overspeed),
                    Loc.T("收油门，让叶尖马赫回落到设计值", "ease the throttle to bring tip Mach back to design"));
                // The state is renamed only if no earlier branch changed it, checked by comparing
                // against the same localized text.
                if (rt.State == Loc.T("正常", "normal"))
                {
                    rt.State = Loc.T("叶尖超速", "tip overspeed");
                    rt.Cause = risk.SpeedCause;
                }
            }

            // ---- 疲劳/失效累计（会慢慢坏光）----
            // 外部 surging 的每个上升沿 = 一次疲劳事件
            double dtp = Math.Max(dt, 0.0);
            // Counts the caller's surging flag, not rt.Surging, and only on its false-to-true
            // edge, so a surge held across many steps is one event.
            if (surging && !rt.WasSurging) rt.SurgeEvents++;
            rt.WasSurging = surging;
            // rt.Limits must already have been set through Configure, because its fields are read
            // here without a check.
            FailureLimits L = rt.Limits;
            if (gLoad > rt.GPeak) rt.GPeak = gLoad;
            // Burn time counts only after full damage and while T4 is still above its limit.
            // Overspeed time counts whenever risk exceeds 0.5, whatever the throttle.
            if (rt.Damage >= 1.0 && t4Limit > 0 && t4 > t4Limit) rt.BurnSeconds += dtp;
            if (risk.Overspeed > 0.5) rt.SpeedSeconds += dtp;

            string failCause = null;
            // The checks run in this order, so when several limits are met in the same step, surge
            // fatigue is the reported cause.
            if (rt.SurgeEvents >= L.SurgeEvents)
                failCause = string.Format(Loc.T("压气机叶片疲劳断裂（累计 {0} 次喘振）",
                    "compressor blade fatigue fracture ({0} surges accumulated)"), rt.SurgeEvents);
            else if (rt.BurnSeconds >= L.BurnSeconds)
                failCause = string.Format(Loc.T("涡轮叶片烧穿（烧蚀后仍超温 {0:F0} 秒）",
                    "turbine blade burn-through (still over temperature {0:F0} s after burning)"), rt.BurnSeconds);
            else if (rt.SpeedSeconds >= L.SpeedSeconds)
                failCause = string.Format(Loc.T("叶盘超速爆裂（持续 {0:F0} 秒）", "disc burst from overspeed ({0:F0} s sustained)"), rt.SpeedSeconds);
            if (failCause != null)
            {
                // Setting Failed makes every later Step return at its top with zero output.
                rt.Failed = true; rt.FailNote = failCause;
                rt.ThrustScale = 0; rt.FuelScale = 0; rt.Cause = failCause;
                rt.State = Loc.T("故障：", "Failure:") + failCause;
                if (F != null) F.Raise(failCause, FaultTier.Event, FaultSeverity.Critical, rt.State, 1, 1, "",
                    Loc.T("推力已断，这一趟不可恢复", "thrust is gone; this flight is not recoverable"),
                    Loc.T("回编辑器重造", "rebuild it in the editor"));
            }

            // The FaultBook advances once per non-failed step, using the time step clamped at
            // zero.
            if (F != null) F.Step(Math.Max(dt, 0.0));
        }

        /// <summary>
        /// Falls back to the generic label when the finding had no message.
        /// </summary>
        private static string CauseCode(string cause, string fallback)
        {
            return string.IsNullOrEmpty(cause) ? fallback : cause;
        }

        /// <summary>
        /// A failed runtime shows its failure note. Otherwise this shows the state, the current
        /// multipliers and damage, the surge count and peak g only when nonzero, and the cause when
        /// set.
        /// </summary>
        public static string Describe(Risk risk, DefectRuntime rt)
        {
            if (rt == null) return Loc.T("缺陷：未评估", "Defect: not evaluated");
            if (rt.Failed) return string.Format(Loc.T("故障：{0}｜推力已断｜损伤 {1:P0}", "Failure: {0} | thrust cut | damage {1:P0}"), rt.FailNote, rt.Damage);
            string s = string.Format(Loc.T("缺陷：{0}｜推力 ×{1:F2}｜油耗 ×{2:F2}｜损伤 {3:P0}", "Defect: {0} | thrust x{1:F2} | fuel flow x{2:F2} | damage {3:P0}"), rt.State, rt.ThrustScale, rt.FuelScale, rt.Damage);
            if (rt.SurgeEvents > 0) s += string.Format(Loc.T("｜喘振 {0} 次", " | {0} surges"), rt.SurgeEvents);
            if (rt.GPeak > 0) s += string.Format(Loc.T("｜峰值 {0:F1} g", " | peak {0:F1} g"), rt.GPeak);
            return rt.Cause.Length > 0 ? s + Loc.T("｜起因：", " | Cause:") + rt.Cause : s;
        }
    }
}
