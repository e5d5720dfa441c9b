/*
 * Runs a series of engine-model self-checks and writes every result, timing and pass/fail verdict
 * through Log. Each section is wrapped in its own try/catch, so an exception is logged under that
 * section's label and the caller can still go on to other sections. State that outlives a section
 * is tidied away before it returns: the GridFactory cache is cleared before and after the table
 * test, and the temporary design directory is deleted before and after use. The defect section is
 * the only one that takes an outside design; the others build engines from presets, defaults or
 * the game database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using UnityEngine;
using GaldeRo.Core;

namespace GaldeRo.Diagnostics
{
    public partial class GaldeRoSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Times one cold table build, then four lookups from field-copied clones, and logs the
        /// hit/miss counters so a working cache shows one miss and four hits.
        /// </summary>
        private void SectionDesignTables()
        {
            try
            {
                // —— 自检前先清，免得和别的章节串味 ——
                GridFactory.ClearCache();

                // —— 表缓存：MP 进场时最要命的是「同一台机要算四遍」。这一节证明它真的只算一遍。 ——
                var cacheEng = new EngineDesignData();
                // Constants are derived from the same engine object that is passed to BuildCached,
                // so table and constants always describe the same design.
                var baseC = OffDesign.DeriveDesignConstants(cacheEng);
                var swC = Stopwatch.StartNew();
                var pgCold = GridFactory.BuildCached(cacheEng, baseC);
                // The cold time is read before Restart, so the warm figure covers only the four
                // clone lookups and their DeriveDesignConstants calls.
                double coldMs = swC.Elapsed.TotalMilliseconds;
                swC.Restart();
                // 同型号再进四次：每次各拿一个 Clone（贴字段复制）再求
                for (int i = 0; i < 4; i++)
                {
                    // Each pass uses a separate object with copied fields, so the counters show
                    // whether the cache matches designs by content rather than by instance.
                    var sameEng = cacheEng.Clone();
                    GridFactory.BuildCached(sameEng, OffDesign.DeriveDesignConstants(sameEng));
                }
                double warmMs = swC.Elapsed.TotalMilliseconds;
                Log(string.Format(CultureInfo.InvariantCulture,
                    "表缓存：冷建一张 {0:F0} ms；四台同型号再取 4 次 {1:F1} ms（未命中 {2} 次，命中 {3} 次）",
                    coldMs, warmMs, GridFactory.CacheMisses, GridFactory.CacheHits));
                // Estimates the cost without a cache as four cold builds, e.g. BuildSeconds 0.25 →
                // 0.25 × 1000 × 4 = 1000 ms.
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  若没有缓存，四台各建一张约 {0:F0} ms —— 载入存档时的卡顿就是这么多",
                    pgCold.BuildSeconds * 1000.0 * 4.0));
                // 真的改了字段，缓存必须失效并如实反映新值（而不是死守旧表）
                var cacheEng2 = cacheEng.Clone();
                // The change is made on a clone, so cacheEng and pgCold stay as they were and
                // remain a valid baseline for the comparison below.
                cacheEng2.Fan.Diameter += 0.05;
                var pgBig = GridFactory.BuildCached(cacheEng2, OffDesign.DeriveDesignConstants(cacheEng2));
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  改了风扇直径之后是另一张表：{0}（推力 {1:F2} → {2:F2} kN）",
                    YN(!ReferenceEquals(pgBig, pgCold)), pgCold.Interp(1.0, 0, 0).Thrust / 1000.0, pgBig.Interp(1.0, 0, 0).Thrust / 1000.0));
                GridFactory.ClearCache();   // 别把半成品留到别的章节里
            }
            catch (Exception e) { Log("表缓存异常: " + e); }
        }

        /// <summary>
        /// Builds two J79 presets that differ only in Length and compares design-point thrust and
        /// duct losses.
        /// </summary>
        private void SectionEngineLength()
        {
            try
            {
                // 整机长度真的进了模型：两台机型只差 Length，推力与涵道损失必须不一样。
                var shorter = Presets.Build("J79");
                var longer = Presets.Build("J79");
                // Length is scaled by 1.7 but capped at 8.5 m, e.g. 4.0 m → 6.8 m, while 5.3 m →
                // 9.01 m is capped to 8.5 m.
                longer.Length = Math.Min(longer.Length * 1.7, 8.5);
                var cS = Cycle.SolveDesignPoint(shorter);
                var cL = Cycle.SolveDesignPoint(longer);
                // The percentage divides by at least 1 N, so a zero thrust does not divide by
                // zero; e.g. 50000 → 50500 N gives +1.00%.
                Log(string.Format(CultureInfo.InvariantCulture,
                    "整机长度：{0:F2} m → 推力 {1:F2} kN｜{2:F2} m → 推力 {3:F2} kN（{4:+0.00;-0.00}%）",
                    shorter.Length, cS.Thrust / 1000.0, longer.Length, cL.Thrust / 1000.0,
                    (cL.Thrust - cS.Thrust) / Math.Max(cS.Thrust, 1.0) * 100.0));
                // The loss values are fractions printed with P2, e.g. 0.0123 prints as 1.23%.
                Log("  " + string.Format(CultureInfo.InvariantCulture,
                    "设计点管道损失：进气 {0:P2}｜核心 {1:P2}｜排气 {2:P2}｜外涵 {3:P2}（整机 {4:F2} m）",
                    cS.DuctInletLoss, cS.DuctCoreLoss, cS.DuctExhaustLoss, cS.DuctBypassLoss, shorter.Length));
            }
            catch (Exception e) { Log("长度影响异常: " + e); }
        }

        /// <summary>
        /// Solves one-, two- and three-shaft engines at the same operating point and logs the
        /// N1/N2/N3 readouts, real shaft speeds and a starved-turbine case.
        /// </summary>
        private void SectionSpoolReadout()
        {
            try
            {
                // 单转子：N1 读数必须就是满油门百分比，N2/N3 留空
                var single = Presets.Build("J85");
                // Every Solve call in this method passes the same four leading arguments, so the
                // readouts differ only by the engine and its derived constants.
                var rs = OffDesign.Solve(single, 0, 0, 1.0, 0, OffDesign.DeriveDesignConstants(single));
                Log(string.Format(CultureInfo.InvariantCulture,
                    "转速读数 单转子 J85：N1 {0:F1}%　N2 {1:F1}%　N3 {2:F1}%（真机只有 N1）",
                    rs.N1Pct, rs.N2Pct, rs.N3Pct));
                // 双轴
                var two = new EngineDesignData();
                var r2 = OffDesign.Solve(two, 0, 0, 1.0, 0, OffDesign.DeriveDesignConstants(two));
                Log(string.Format(CultureInfo.InvariantCulture,
                    "转速读数 双轴 JF-1：N1 {0:F1}%　N2 {1:F1}%　N3 {2:F1}%",
                    r2.N1Pct, r2.N2Pct, r2.N3Pct));
                // 三轴个例
                var three = new EngineDesignData();
                // Shaft layout: fan and LPT on shaft 1, LPC and IPT on shaft 2, HPC and HPT on
                // shaft 3.
                three.ShaftCount = 3;
                three.Fan.Shaft = 1; three.Lpc.Stages = 3; three.Lpc.TipDiameter = 0.78; three.Lpc.Shaft = 2;
                three.Hpc.Stages = 6; three.Hpc.TipDiameter = 0.52; three.Hpc.Shaft = 3;
                three.Hpt.Stages = 1; three.Hpt.Shaft = 3; three.Ipt.Stages = 1;
                three.Ipt.TipDiameter = 0.70; three.Ipt.Shaft = 2; three.Lpt.Stages = 3; three.Lpt.Shaft = 1;
                // Constants are derived only after all layout edits; deriving them earlier would
                // describe the default two-shaft engine.
                var dcT = OffDesign.DeriveDesignConstants(three);
                var rT = OffDesign.Solve(three, 0, 0, 1.0, 0, dcT);
                Log(string.Format(CultureInfo.InvariantCulture,
                    "转速读数 三轴：N1 {0:F1}%　N2 {1:F1}%　N3 {2:F1}%（N2/N3 同比例是共用换算转速的简化，物理转速不同）",
                    rT.N1Pct, rT.N2Pct, rT.N3Pct));
                // 三根轴各有各的真实转速——同比例只是读数口径忽略了这一点
                double minGap = double.MaxValue;
                // Keys are copied to an array so every pair can be indexed; e.g. rpm 3000, 7000
                // and 12000 give gaps of 4000, 9000 and 5000, so 4000 is logged. With fewer than
                // two shafts, minGap stays double.MaxValue.
                int[] shaftIds = new int[rT.Rpm.Count];
                rT.Rpm.Keys.CopyTo(shaftIds, 0);
                for (int s1 = 0; s1 < shaftIds.Length; s1++)
                    for (int s2 = s1 + 1; s2 < shaftIds.Length; s2++)
                        minGap = Math.Min(minGap, Math.Abs(rT.Rpm[shaftIds[s1]] - rT.Rpm[shaftIds[s2]]));
                double maxTip = 0;
                // Starts at 0, so an empty TipSpeed map logs 0 m/s.
                foreach (var kv in rT.TipSpeed) maxTip = Math.Max(maxTip, kv.Value);
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  三根轴最小转速差 {0:F0} rpm　最大叶尖线速度 {1:F0} m/s", minGap, maxTip));

                // —— 把 IPT 削到带不动，看哪根轴掉了转、IPT 需/供之比和 N2/N3 读数
                var sp = three.Clone();
                sp.Ipt.PsiScale = 0.45;   // IPT 带不动 LPT
                // Constants are re-derived after PsiScale changes so the solve sees the weakened
                // IPT.
                var dcS = OffDesign.DeriveDesignConstants(sp);
                var rS = OffDesign.Solve(sp, 0, 0, 1.0, 0, dcS);
                // Stays "无" when no shaft falls short; otherwise each entry is appended with a
                // trailing space, which Trim removes at logging. Values print with P0, e.g. 0.12 →
                // 12%.
                string shortfallDesc = "无";
                if (rS.SpoolShortfall.Count > 0)
                {
                    shortfallDesc = "";
                    foreach (var kv in rS.SpoolShortfall)
                        shortfallDesc += string.Format(CultureInfo.InvariantCulture, "轴{0}×{1:P0} ", kv.Key, kv.Value);
                }
                // Demand/supply ratio with the supply floored at 1; e.g. WIpt 1300 over CapIpt
                // 1000 gives 1.30, meaning demand exceeds capacity by 30%.
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  边缘涡轮（IPT psi 0.45）：满油门 掉转 {0}｜IPT 需/供 {1:F2}｜N2 {2:F1}% < N3 {3:F1}%",
                    shortfallDesc.Trim(), rS.WIpt / Math.Max(rS.CapIpt, 1.0), rS.N2Pct, rS.N3Pct));
            }
            catch (Exception e) { Log("转速读数异常: " + e); }
        }

        /// <summary>
        /// Saves a design to a throwaway directory, lists it, loads it back and compares fields,
        /// tries to load a missing file, then deletes the design and the directory.
        /// </summary>
        private void SectionMyDesign()
        {
            try
            {
                // 自检专用目录，放完清掉，不污染玩家那边
                string dir = KSPUtil.ApplicationRootPath + "GameData/GaldeRo/UserDesigns/_selftest";
                // Clears anything left from an earlier run, so the listed count reflects only this
                // run's save.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);

                var mine = LoadDesignFromGameDatabase();
                // The name contains a '/', so the file name logged below shows what Save turned it
                // into.
                mine.DesignName = "自检/三轴 加力";
                mine.ShaftCount = 3;
                mine.Afterburner.Enabled = true;
                mine.Nozzle = NozzleKind.ConvergingDiverging;
                // The returned path, or null on failure, is what the Load and Delete calls below
                // work on.
                string saved = UserLibrary.Save(dir, mine.DesignName, mine);
                Log("我的设计：存到 " + (saved ?? "(失败)"));

                var metas = UserLibrary.List(dir);
                Log(string.Format("  目录里 {0} 个｜净化后的文件名 {1}",
                    metas.Count, metas.Count > 0 ? Path.GetFileName(metas[0].Path) : "(无)"));

                string why;
                // Load reports failure as null plus a reason in why, not by throwing.
                var back = UserLibrary.Load(saved, out why);
                if (back == null) Log("  读不回来：" + why);
                else
                {
                    // 逐字段比
                    var diffs = new List<string>();
                    // CmpFields appends one text per mismatched field, prefixed from "design";
                    // only the count and the first entry are logged.
                    CmpFields(mine, back, "design", diffs);
                    Log(string.Format(CultureInfo.InvariantCulture,
                        "  读回来字段不一致 {0} 处｜轴数 {1}｜燃烧室 L/H {2:F2}｜加力 {3}",
                        diffs.Count, back.ShaftCount, back.Burner.LinerLd, back.Afterburner.Enabled ? "有" : "没有"));
                    if (diffs.Count > 0) Log("    第一处：" + diffs[0]);
                }

                // 读不出就返回 null + 理由，调用方据此决定下一步
                var bad = UserLibrary.Load(dir + "/不存在.cfg", out why);
                Log("  坏文件：设计=" + (bad == null ? "null" : "有") + "｜理由=" + why);

                // The list is re-read after Delete, so the logged count shows whether the file is
                // really gone.
                bool del = UserLibrary.Delete(saved);
                Log("  删除这份设计：" + (del ? "删掉了" : "没删掉")
                    + "｜删完还剩 " + UserLibrary.List(dir).Count + " 个");
                // Removes the directory again so nothing from the test stays under UserDesigns.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            catch (Exception e) { Log("我的设计异常: " + e); }
        }

        /// <summary>
        /// Checks afterburner light-off at four flight points, at lean and rich fuel ratios, and
        /// checks whether the design criteria flag a design point where it cannot light.
        /// </summary>
        private void SectionAfterburnerLight()
        {
            try
            {
                var ab = LoadDesignFromGameDatabase();
                ab.Afterburner.Enabled = true;
                ab.Afterburner.FuelRatio = 0.035;
                ab.Afterburner.ExitTemp = 0;
                // 地面、11km、20km 亚声速与 20km 超声速四个测点
                var seaLevel = AfterburnerLight.Check(ab, 0, 0, true);
                var hi = AfterburnerLight.Check(ab, 11000, 0.9, true);
                var lo = AfterburnerLight.Check(ab, 20000, 0.9, true);
                var fa = AfterburnerLight.Check(ab, 20000, 2.0, true);
                Log(string.Format(CultureInfo.InvariantCulture,
                    "加力点火：SL {0}/{1:F0}kPa｜11km {2}/{3:F0}｜20km M0.9 {4}/{5:F0}｜20km M2 {6}/{7:F0}",
                    seaLevel.Status, seaLevel.DuctKPa, hi.Status, hi.DuctKPa, lo.Status, lo.DuctKPa, fa.Status, fa.DuctKPa));
                Log("  点不着的原因：" + lo.Note);
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  加力高度上限：M0.90 ≈ {0:F0} m", AfterburnerLight.CeilingMeters(ab, 0.9)));
                // 贫油与富油
                var lean = ab.Clone(); lean.Afterburner.FuelRatio = 0.002;
                var r1 = AfterburnerLight.Check(lean, 0, 0, true);
                var rich = ab.Clone(); rich.Afterburner.FuelRatio = 0.08;
                var r2 = AfterburnerLight.Check(rich, 0, 0, true);
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  贫油 0.002 → {0}｜富油 0.080 → {1}", r1.Status, r2.Status));
                // 把设计点飞行条件改到加力管不住的地方（20km M0.9），判据应当标出来
                var badAlt = ab.Clone();
                // Only the design altitude and Mach change; the loop below looks for an "ab.light"
                // finding at level WARN, and failFound stays false if none exists.
                badAlt.DesignAlt = 20000; badAlt.DesignMach = 0.9;
                var vv = Cycle.SolveDesignPoint(badAlt);
                var cc = Criteria.Evaluate(badAlt, Criteria.ViewOf(vv), null, 0, -1);
                bool failFound = false;
                foreach (var f in cc.Findings)
                {
                    if (f.Key == "ab.light" && f.LevelValue == "WARN") failFound = true;
                }
                Log("  设计点定在 20km M0.9，判据标出「点不着」：" + (failFound ? "是" : "不是"));
            }
            catch (Exception e) { Log("加力点火异常: " + e); }
        }

        /// <summary>
        /// Compares relight windows at different altitudes and spool speeds, and relight ceilings
        /// for each controller kind on the same engine.
        /// </summary>
        private void SectionRelightWindow()
        {
            try
            {
                var cad = LoadDesignFromGameDatabase();
                // This design's effective controller; it supplies the logged controller name and
                // the auto-relight answer.
                var ctrl1 = ControlSystem.Effective(cad);
                // Same altitude and Mach at 40% and 6% spool speed, then 40% at 22 km, so each
                // failing case has a single cause.
                var slow = Relight.Window(cad, 3000, 0.9, 0.40);
                var idle = Relight.Window(cad, 3000, 0.9, 0.06);
                var high = Relight.Window(cad, 22000, 0.9, 0.40);
                Log(string.Format(CultureInfo.InvariantCulture,
                    "再起动：3km 转速 40% {0}｜3km 转速 6% {1}｜22km 转速 40% {2}",
                    slow.CanLight ? "能点" : "点不着", idle.CanLight ? "能点" : "点不着", high.CanLight ? "能点" : "点不着"));
                Log("  转速太低的理由：" + idle.Reason);
                Log("  空气太稀的理由：" + high.Reason);
                // 同一台机、同一测点，各种控制器的再点火高度上限
                var mechC = Relight.CeilingMeters(cad, 0.9, ControlKind.Mechanical);
                var hydC = Relight.CeilingMeters(cad, 0.9, ControlKind.Hydro);
                var anaC = Relight.CeilingMeters(cad, 0.9, ControlKind.Analog);
                var fadC = Relight.CeilingMeters(cad, 0.9, ControlKind.Fadec);
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  点火高度上限（Ma0.9）：机械 {0:F0} m｜液压 {1:F0} m｜模拟 {2:F0} m｜数字 {3:F0} m｜本机（{4}）自动再点火 {5}",
                    mechC, hydC, anaC, fadC, ControlSystem.KindName(ctrl1), Relight.AutoRelight(ctrl1) ? "有" : "没有"));
            }
            catch (Exception e) { Log("再起动窗口异常: " + e); }
        }

        /// <summary>
        /// Runs the defect chain: design findings to a risk profile, runtime stepping with derating
        /// and failures, design-derived failure thresholds, and the fault ledger.
        /// </summary>
        private void SectionDefectChain(EngineDesignData design)
        {
            try
            {
                var cur = LoadDesignFromGameDatabase();

                // ---------- ① 判据→缺陷档案 ----------
                var report = Criteria.Evaluate(cur, Criteria.ViewOf(Cycle.SolveDesignPoint(cur)), null, 0, -1);
                // Turns the design-point findings into per-mode risk values that drive the runtime
                // stepping below.
                var profile = Defects.Read(report.Findings);
                Log(string.Format(CultureInfo.InvariantCulture,
                    "缺陷档案：喘振 {0:F2}｜超温 {1:F2}｜熄火 {2:F2}｜超速 {3:F2}",
                    profile.Surge, profile.OverTemp, profile.Blowout, profile.Overspeed));

                // ---------- ② 运行时累积/恢复 + 喘振/烧穿 + 降额 ----------
                var dr = new DefectRuntime();
                var risk = new Defects.Risk();   // 全 0 的风险
                // 120 steps of 1/30 s make the 4 s in the log, at EGT 900 against a 1200 limit.
                for (int i = 0; i < 120; i++)
                    Defects.Step(risk, dr, 1.0 / 30, 1.0, 900, 1200, 0.02, 0, 0, false);
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  健康机满油门 4 秒（EGT 900/上限 1200）：{0}｜推力 ×{1:F3}｜损伤 {2:F0}%",
                    dr.State, dr.ThrustScale, dr.Damage * 100.0));

                // 同一 4 秒，喂本机判据读出的风险：EGT 快顶上限
                var dr2 = new DefectRuntime();
                // minScale starts at 1 and peakS at 0 so they track the lowest and highest
                // ThrustScale over the run.
                double minScale = 1.0, peakS = 0;
                for (int i = 0; i < 120; i++)
                {
                    // EGT 1150 sits 50 below the 1200 limit, with this engine's own profile as the
                    // risk.
                    Defects.Step(profile, dr2, 1.0 / 30, 0.92, 1150, 1200, 0.012, 8000, 0, false);
                    minScale = Math.Min(minScale, dr2.ThrustScale);
                    peakS = Math.Max(peakS, dr2.ThrustScale);
                }
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  实战风险 4 秒：{0}（{1}）｜推力 ×{2:F2}~×{3:F2}｜损伤 {4:F0}%",
                    dr2.State, Defects.Describe(profile, dr2), minScale, peakS, dr2.Damage * 100.0));

                // 降额：本机判据表；再造一条 FAIL；全 OK
                double sys = Defects.DesignDerate(report);
                var ok = new CheckReport();
                // Findings are copied into a new report so the real report keeps its own FAIL
                // count.
                foreach (var f in report.Findings) ok.Findings.Add(f);
                ok.Findings.Add(new Finding("test.fail", "FAIL", "测试用 FAIL", 0, 0, "", ""));
                double syso = Defects.DesignDerate(ok);
                double sysz = Defects.DesignDerate(new CheckReport());   // 全 OK
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  降额：本机 {0:F2}（{1} 条 FAIL）｜造一条 FAIL {2:F2}｜全 OK {3:F2}｜{4}",
                    sys, report.Fails.Count, syso, sysz, Defects.DescribeDerate(syso, ok)));
                // 断言：有 FAIL 降；OK 不降；最大限 0.78 以下
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  断言：全 OK 不降额 {0}｜有 FAIL 落到 0.78 以下 {1}｜降到地板也只到 0.60 {2}",
                    Math.Abs(sysz - 1.0) < 1e-9 ? "对" : "不对", syso < 0.781 ? "对" : "不对",
                    syso >= 0.60 ? "对" : "不对"));

                // 喘振/烧穿
                var d = new DefectRuntime();
                // Surge is flagged when i % 3 == 0, i.e. frames 0, 3, …, 39, which is 14 events in
                // 40 frames.
                for (int i = 0; i < 40; i++) Defects.Step(new Defects.Risk(), d, 1.0 / 30, 1.0, 900, 1400, 0.02, 0, 0, i % 3 == 0);
                var d3 = new DefectRuntime();
                // 400 frames is about 13.3 s at the 12.0 value the log reports as g; this run is
                // expected to leave thrust intact.
                for (int i = 0; i < 400; i++) Defects.Step(new Defects.Risk(), d3, 1.0 / 30, 1.0, 900, 1400, 0.02, 0, 12.0, false);
                var d4 = new DefectRuntime();
                var hot = new Defects.Risk { OverTemp = 1.0 };
                // 4000 frames × 1/30 s ≈ 133.3 s of EGT 1350 over a 1200 limit at full
                // over-temperature risk.
                for (int i = 0; i < 4000; i++) Defects.Step(hot, d4, 1.0 / 30, 1.0, 1350, 1200, 0.02, 0, 0, false);
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  故障：喘振 {0} 次 → {1}｜12 g 拉 400 帧 → {2}（峰值 {3:F1} g）｜烧蚀后超温 133 s → {4}",
                    d.SurgeEvents, d.Failed ? d.FailNote : "未断", d3.Failed ? d3.FailNote : "未断", d3.GPeak,
                    d4.Failed ? d4.FailNote : "未断"));
                // A failure counts only if thrust also drops below 1e-9.
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  断言：喘振与烧穿都断推 {0}｜断了以后推力为 0 {1}｜12 g 不断推、推力不打折 {2}",
                    d.Failed && d4.Failed ? "对" : "不对",
                    d.ThrustScale < 1e-9 && d4.ThrustScale < 1e-9 ? "对" : "不对",
                    !d3.Failed && d3.ThrustScale > 0.99 ? "对" : "不对"));

                // ---------- ③ 门槛从设计推（不写死）：差机器 HPC 级数/直径明显小，门槛更少/更短 ----------
                var poor = design.Clone();
                // HPC stages drop to 55%, rounded, with a floor of 4; e.g. 10 → 5.5 → 6
                // (Math.Round rounds halves to even), and 6 → 3.3 → 3 → 4.
                poor.Hpc.Stages = (int)Math.Max(4, Math.Round(design.Hpc.Stages * 0.55));
                poor.Hpc.TipDiameter = design.Hpc.TipDiameter * 0.86;
                poor.Fan.Diameter = design.Fan.Diameter * 0.90;
                var rP = Criteria.Evaluate(poor, Criteria.ViewOf(Cycle.SolveDesignPoint(poor)), null, 101325, 0);
                var lmt = Defects.For(design, report);
                var lmp = Defects.For(poor, rP);
                var dp = new DefectRuntime();
                // The poor engine's limits must be applied before stepping, or dp runs with
                // default thresholds.
                Defects.Configure(dp, lmp);
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  故障门槛（按设计推）：本机 {0}", lmt.Basis));
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  差机器（HPC {0} 级 × {1:F2} m）：{2}", poor.Hpc.Stages, poor.Hpc.TipDiameter, lmp.Basis));
                // The range assertion accepts 3 to 13 surge events and 8 to 40 s of burn, with
                // 1e-9 tolerance on the seconds.
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  断言：好机器门槛不比差机器松 {0}｜门槛都落在 3~13 次 / 8~40 s {1}",
                    lmt.SurgeEvents >= lmp.SurgeEvents && lmt.BurnSeconds >= lmp.BurnSeconds - 1e-9 ? "对" : "不对",
                    lmt.SurgeEvents >= 3 && lmt.SurgeEvents <= 13 && lmt.BurnSeconds >= 8.0 - 1e-9 && lmt.BurnSeconds <= 40.0 + 1e-9 ? "对" : "不对"));
                // 差机器在一样的三帧喘振里更早断
                for (int i = 0; i < 400 && !dp.Failed; i++)
                    Defects.Step(new Defects.Risk(), dp, 1.0 / 30, 1.0, 900, 1400, 0.02, 0, 0, i % 3 == 0);
                // The loop above stops as soon as dp fails, so FailNote reflects the first failure
                // within 400 frames.
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  同样每三帧一次喘振：差机器 {0}", dp.Failed ? dp.FailNote : "未断"));
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  断言：差机器先断 {0}", dp.Failed ? "对" : "不对"));

                // ---------- ④ 缺陷台账（造一例） ----------
                var rep = new CheckReport();
                // The same description text is reused in Raise and is expected back from the
                // overlap check.
                rep.Findings.Add(new Finding("hpc.stage_load", "FAIL", "高压压气机级负荷过高（自检例）",
                    0.62, 0.55, "", ""));
                var bk = new FaultBook();
                bk.BookFindings(rep, null);
                // The assertion expects false: the same fault raised at another tier must not
                // count as a new defect.
                bool added = bk.Raise("高压压气机级负荷过高（自检例）", FaultTier.Risk, FaultSeverity.Major,
                    "喘振强度", 0.55, 1.0, "", "推力 ×0.45", "收油门");
                string overlapWhy;
                bool overlap = bk.DesignOverlapsRuntime(rep, out overlapWhy);
                // Advances the ledger one frame before Describe so the text reflects stepped
                // state.
                bk.Step(1.0 / 30);
                // Newlines are replaced with " / " to keep each description on one log line.
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  缺陷台账（造例）：{0}", bk.Describe(3).Replace("\n", " / ")));
                // dr2's ledger comes from the earlier 4 s risk run; if it is empty, a placeholder
                // is logged.
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  实战台账：{0}", dr2.Book.Count > 0 ? dr2.Book.Describe(2).Replace("\n", " / ") : "空（这一趟没犯病）"));
                Log(string.Format(CultureInfo.InvariantCulture,
                    "  断言：同码跨级不算新缺陷 {0}｜认得出设计判据与运行风险重叠 {1}｜重叠的是那条判据 {2}",
                    added ? "不对" : "对", overlap ? "对" : "不对", overlapWhy == "高压压气机级负荷过高（自检例）" ? "对" : "不对"));
            }
            catch (Exception e) { Log("缺陷链路异常: " + e); }
        }
    }
}
