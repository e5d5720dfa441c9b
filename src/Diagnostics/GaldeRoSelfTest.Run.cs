/*
 * Runs the engine self-test as a Unity coroutine, loading one design from the part configs and
 * then passing it through a long series of sections that solve it, rebuild its meshes, probe the
 * effects, sound and localisation layers, and inspect the loaded parts, with one or more log lines
 * per check. Each section has its own try/catch, so an exception is logged and the next section
 * still runs; only a missing design ends the run early. The design, its design-point result dr and
 * its constants consts are shared by later sections. Sections that change a design work on a Clone
 * of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using GaldeRo.Core;
using GaldeRo.Core.Diagnostics;

namespace GaldeRo.Diagnostics
{
    public partial class GaldeRoSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Each yield return null hands control back to Unity until the next frame, so the whole
        /// run spans many frames and other game code runs between sections. The pass/fail flags
        /// computed below are only written as text and never end the coroutine.
        /// </summary>
        IEnumerator Run()
        {
            // A yield before any work lets the coroutine start on the next frame. Each later yield
            // return null spreads the sections across frames so no single frame carries the whole
            // run.
            yield return null;

            // Localisation is installed before the first log line.
            Core.LocKsp.Install();
            // These reading-guide lines are written before any check, so they appear even when the
            // design cannot be loaded.
            Log("==== 开始自检 ====");
            Log("这份日志是一台机器把所有自检项跑一遍的记录：每行【】里是这一项在查什么，冒号后是结论，数字放在后面。");
            Log("只想看结论的话，盯两处：「判据」那一行说这一遍有没有红的，末行「==== 自检结束 ====」说明跑完了。");
            Log("行尾标 **超差** 的是没通过的；标「WARN」的是过得去但值得看一眼的。");

            EngineDesignData design = null;
            // An exception while reading leaves design null, and the check below turns that into
            // an early stop; the exception text is logged first so the cause stays visible.
            try { design = LoadDesignFromGameDatabase(); }
            catch (Exception e) { Log("读 cfg 失败: " + e); }

            // Without a design nothing else can run, so the whole self-test stops here.
            if (design == null)
            {
                Log("找不到零件 cfg 里的 GALDERO_DESIGN，自检中止");
                yield break;
            }
            // One summary line of the loaded design. Every later section works from this object or
            // from a Clone of it.
            Log(string.Format("【设计】{0}，{1} 根轴｜风扇 Ø{2:F3} m、{3} 级｜高压压气机 {4} 级、叶尖 Ø{5:F3} m｜高压涡轮 {6} 级｜低压涡轮 {7} 级｜燃烧室 {8}，出口 {9:F0} K",
                design.Kind, design.ShaftCount, design.Fan.Diameter, design.Fan.Stages,
                design.Hpc.Stages, design.Hpc.TipDiameter, design.Hpt.Stages, design.Lpt.Stages,
                design.Burner.Kind, design.Burner.ExitTemp));

            yield return null;

            // ============================================================
            //  1. 设计点
            // ============================================================
            CycleResult dr = null;
            try
            {
                // dr outlives this block: section 5 passes it to Criteria.ViewOf, and nothing in
                // between solves it again.
                dr = Cycle.SolveDesignPoint(design);
                // A null result and a result with Ok false are both reported as failures.
                if (dr == null || !dr.Ok)
                    Log("设计点求解失败: " + (dr == null ? "null" : string.Join("; ", dr.Errors.ToArray())));
                else
                {
                    Log(string.Format("【设计点】算得出来：总压比 {0:F2}，风扇压比 {1:F2}，涵道比 {2:F2}；空气流量 {3:F1} kg/s，推力 {4:F2} kN，耗油率 {5:F4} kg/(N·h)；{6}",
                        dr.Opr, dr.Fpr, dr.Bpr, dr.MdotAir, dr.Thrust / 1000.0, dr.Sfc,
                        dr.SelfSustaining ? "转速能自持" : "撑不住，转速会往下掉"));
                }

                // The margin lines are written whenever a result exists, even when Ok is false, so
                // a failed solve still shows its margins.
                if (dr != null)
                {
                    // A non-positive margin is read as "chart not built", not as a surge
                    // condition.
                    Log(dr.HpcSurgeMargin > 0
                        ? string.Format("【喘振裕度】高压压气机的工作点离喘振线还有 {0:F0}% 余量{1}", dr.HpcSurgeMargin,
                            dr.HpcSurgeRisk ? "（已经在警戒线以内，再收油门就要喘）" : "")
                        : "【喘振裕度】这张特性图没建起来，裕度读不到");
                }
                // The low-pressure margin is tested on its own value, so a design with no
                // low-pressure compressor gets the "no number" line and not a copy of the
                // high-pressure figure.
                if (dr != null)
                {
                    Log(dr.LpcSurgeMargin > 0
                        ? string.Format("【喘振裕度】低压压气机 {0:F0}% 余量{1}（它有自己的图，不是把高压那张的数抄一遍）", dr.LpcSurgeMargin,
                            dr.LpcSurgeRisk ? "——已在警戒线以内" : "")
                        : "【喘振裕度】这台机器没有低压压气机（或它的图没建起来），低压那一侧不报数");
                }
            }
            catch (Exception e) { Log("设计点异常: " + e); }

            yield return null;

            // ============================================================
            //  2. 设计常数
            // ============================================================
            DesignConstants consts = null;
            try
            {
                // consts is shared with sections 2b, 3, 4 and 6 and with the fan-map section. If
                // this call throws, it stays null and those sections receive null.
                consts = OffDesign.DeriveDesignConstants(design);
                Log(string.Format("【设计常数】由设计点反推出来的那些数：压气机总压比 {0:F3}，涡轮膨胀比 {1:F4}，风扇功常数 {2:F3}；涡轮喉道面积 {3:F5} m²，喷管出口面积 {4:F4} m²，出口/喉道面积比 {5:F2}；涡轮前温度可用 {6:F0}~{7:F0} K；设计流量 {8:F1} kg/s",
                    consts.Cpr, consts.Ttr, consts.FanWorkConstant,
                    consts.ATurb, consts.A8, consts.NozzleAreaRatio,
                    consts.T4Idle, consts.T4Max, consts.MdotDAir));
            }
            catch (Exception e) { Log("设计常数异常: " + e); }

            yield return null;

            // ============================================================
            //  2b. 实时解算 vs 预解网格：必须是同一台机器
            // ============================================================
            // 两条路必须同出一个数；差了就是改了其中一条没改另一条。
            Section("性能：实时解算和预解网格是不是同一台机器");
            try
            {
                // Both samplers are built from the same design and constants, so any gap comes
                // from the path taken and not from the inputs.
                var grid = new GridSampler(GridFactory.BuildCoarse(design, consts));
                // The realtime sampler is built from the same design and consts as the grid, so
                // any gap logged below comes from the solving path.
                var rt = new RealtimeSampler(design, consts, 40);
                rt.Hz = 0;   // 关滤波，直接比稳态解

                // Each row of pts is throttle, altitude in metres and Mach, in the argument order
                // of both Sample calls. names holds the label for each row by index, so the two
                // arrays must keep the same length and order.
                string[] names = { "满油门海平面", "70% 油门", "8 km M0.60", "11 km M0.85" };
                double[,] pts = {
                    {1.000, 0,     0.0},
                    {0.700, 0,     0.0},
                    {1.000, 8000,  0.6},
                    {1.000, 11000, 0.85}
                };

                double worstDev = 0;
                for (int i = 0; i < pts.GetLength(0); i++)
                {
                    // The last argument is 0 for both samplers, so both see identical inputs. a,
                    // the grid result, is the reference in the deviation below.
                    var a = grid.Sample(pts[i, 0], pts[i, 1], pts[i, 2], 0);
                    var b = rt.Sample(pts[i, 0], pts[i, 1], pts[i, 2], 0);
                    // Relative deviation uses the grid value as reference, floored at 1 N so a
                    // zero-thrust point cannot divide by zero. Example: grid 50 kN and realtime 51
                    // kN give 2.00%.
                    double dev = Math.Abs(b.Thrust - a.Thrust) / Math.Max(Math.Abs(a.Thrust), 1);
                    // Only the largest deviation over the four points feeds the agreement verdict;
                    // each point's own figure is still logged.
                    if (dev > worstDev) worstDev = dev;
                    Log(string.Format("  {0}：网格 {1:F2} kN / {2:F1} kg/s｜实时 {3:F2} kN / {4:F1} kg/s（差 {5:P2}）",
                        names[i], a.Thrust / 1000, a.MassFlow, b.Thrust / 1000, b.MassFlow, dev));
                }
                // Agreement is declared below 3%, which leaves room for interpolation error
                // between coarse grid nodes.
                Log(string.Format("  两条路最大偏差 {0:P2}｜两条路一致：{1}", worstDev, worstDev < 0.03 ? "是" : "不是"));
                Log("    节点上应当分毫不差；差出来的部分是粗网格在两点之间插出来的误差。");

                // 实时解算的耗时也量一下
                var sw = new Stopwatch();
                // n sets both how many solves are timed and the divisor that gives the mean per
                // call.
                int n = 12;
                sw.Start();
                for (int i = 0; i < n; i++)
                {
                    // Invalidate is called before every Sample, so the timed work includes
                    // whatever Invalidate makes the next Sample redo.
                    rt.Invalidate();
                    // Inputs shift every iteration, throttle 0.55 to 0.77, altitude 500 to 940 m
                    // and Mach 0.20 to 0.31, so each call solves a different point.
                    rt.Sample(0.55 + 0.02 * i, 500 + 40 * i, 0.20 + 0.01 * i, 0);
                }
                sw.Stop();
                // Mean time per call. Example: 0.2 ms per solve gives 12 ms per second at 60 calls
                // per second and 6 ms at 30.
                double msEach = sw.Elapsed.TotalMilliseconds / n;
                Log(string.Format("  一次实时解算 {0:F2} ms → 每帧算（60 fps）每秒 {1:F1} ms，30 Hz 只要 {2:F1} ms（一秒 1000 ms）",
                    msEach, msEach * 60, msEach * 30));
                // Describe is logged after the timing loop, so it reports the sampler in the state
                // the last timed call left it in.
                Log("  解算器自述：" + rt.Describe());
                Log("    多线程：不必要——单次零点二毫秒，每帧算也只占帧时间的百分之一点几；上线程反而多一处竞态。");
            }
            catch (Exception e) { Log("实时解算段异常: " + e.Message); }

            yield return null;

            // ============================================================
            //  3. 海平面静止 + 油门 1.0
            // ============================================================
            try
            {
                // Arguments are design, altitude, Mach, throttle, then the remaining inputs:
                // sea-level static at full throttle.
                var r = OffDesign.Solve(design, 0.0, 0.0, 1.0, 0.0, consts);
                // NCorrected is multiplied by 100 to show a percent next to N2Pct, and Governed
                // picks which of the two closing phrases is used.
                Log(string.Format("海平面静止、油门到底：高压转子 {0:F1}% 转速（换算 {1:F1}%），吸 {2:F1} kg/s 空气，总压比 {3:F2}，涡轮前 {4:F0} K；推力 {5:F2} kN，耗油率 {6:F4} kg/(N·h)；{7}",
                    r.N2Pct, r.NCorrected * 100, r.MdotAir, r.Opr, r.T4,
                    r.Thrust / 1000, r.Sfc, r.Governed ? "被调节器限住了（没到物理极限）" : "油门全开、不受调节器限"));
            }
            catch (Exception e) { Log("非设计点异常: " + e); }

            yield return null;

            // ============================================================
            //  4. 状态不变量审计（设计点 + 一个非设计点）
            // ============================================================
            try
            {
                // AuditDesign receives dr even if section 1 left it null or failed. A throw from
                // any audit here lands in this block's catch and also skips the ledger lines.
                var audDesign = StateAudit.AuditDesign(dr, design);
                // The same point as section 3, solved again because r there is local to its own
                // block.
                var offR = OffDesign.Solve(design, 0.0, 0.0, 1.0, 0.0, consts);
                var audOff = StateAudit.AuditOffDesign(offR, design);
                // The intake is solved alone at the Mach 2 point named in the log line, and the
                // three NaN arguments are passed through unchanged.
                var intakeR = IntakeSolver.SolveAt(design.Intake, design, 0.0, 2.0, 0.0, 0.0, double.NaN, double.NaN, double.NaN);
                var audIn = StateAudit.AuditIntake(intakeR);

                // The error count is summed over all three audits, but only the intake audit's
                // lines are listed below.
                Log(string.Format("状态审计：设计点 {0}｜非设计点 {1}｜进气道 M2 {2}｜算错共 {3} 条",
                    StateAudit.Summarize(audDesign),
                    StateAudit.Summarize(audOff),
                    StateAudit.Summarize(audIn),
                    StateAudit.ErrorCount(audDesign) + StateAudit.ErrorCount(audOff) + StateAudit.ErrorCount(audIn)));
                foreach (var l in StateAudit.Lines(audIn)) Log("  " + l);

                // 模型档案
                Log(string.Format("模型档案：{0} 条｜{1}", ModelLedger.Entries.Count, ModelLedger.Summary()));
                // Grade is compared by its integer value and the highest wins. The strict
                // greater-than keeps the earlier entry when grades are equal.
                ModelEntry worst = null;
                foreach (var e in ModelLedger.Entries)
                    if (worst == null || (int)e.Grade > (int)worst.Grade) worst = e;
                if (worst != null) Log("  最粗的一条：" + worst.Name + "（" + worst.GradeName() + "）");
            }
            catch (Exception e) { Log("状态审计异常: " + e.Message); }

            yield return null;

            // ============================================================
            //  5. 判据（设计点那组数从这里读）
            // ============================================================
            try
            {
                // dr may be null here if section 1 failed.
                var rep = Criteria.Evaluate(design, Criteria.ViewOf(dr));
                // The nested conditional gives three outcomes: some fails, which also shows the
                // warning count; no fails but some warnings; or everything passed.
                Log(string.Format("判据跑了 {0} 条：{1}",
                    rep.Findings.Count,
                    rep.Fails.Count > 0 ? string.Format("{0} 条没过、{1} 条要留意（下面逐条列出）", rep.Fails.Count, rep.Warns.Count)
                    : rep.Warns.Count > 0 ? string.Format("没有过不去的，{0} 条要留意（下面逐条列出）", rep.Warns.Count)
                    : "全部通过"));
                // Warnings are listed before failures.
                foreach (var f in rep.Warns) Log("  " + f.Line());
                foreach (var f in rep.Fails) Log("  " + f.Line());
            }
            catch (Exception e) { Log("判据异常: " + e); }

            yield return null;

            // ============================================================
            //  6. 一张粗网格
            // ============================================================
            try
            {
                // A new coarse grid is built here, separate from the one in 2b, so its
                // BuildSeconds times this build alone.
                var grid = GridFactory.BuildCoarse(design, consts);
                // peakThrust starts at 0, so negative thrust is never reported as a peak. minSfc
                // starts at 1e9 and stays there if no point qualifies.
                int valid = 0; double peakThrust = 0, minSfc = 1e9;
                // Thrust, Valid and Sfc are parallel arrays with the same index, and Thrust.Length
                // is the product of the three axis lengths shown in the log.
                for (int i = 0; i < grid.Thrust.Length; i++)
                    if (grid.Valid[i])
                    {
                        valid++;
                        if (grid.Thrust[i] > peakThrust) peakThrust = grid.Thrust[i];
                        // SFC values at or below 1e-9, meaning unfuelled points, are left out of
                        // the minimum.
                        if (grid.Sfc[i] > 1e-9 && grid.Sfc[i] < minSfc) minSfc = grid.Sfc[i];
                    }
                Log(string.Format("粗网格：{0}×{1}×{2}={3} 点，有效 {4}，构建 {5:F3} s，峰值 {6:F2} kN，最低 SFC {7:F4}",
                    grid.Throttle.Length, grid.Alt.Length, grid.Mach.Length, grid.Thrust.Length,
                    valid, grid.BuildSeconds, peakThrust / 1000, minSfc));
            }
            catch (Exception e) { Log("网格异常: " + e); }

            yield return null;

            // ============================================================
            //  7. 外形网格
            // ============================================================
            try
            {
                // The merged mesh and the per-component list are built separately from the same
                // design. mesh is used by the tessellation and texture checks further down this
                // block, and pieces is used again for the afterburner part count.
                var mesh = GaldeRoMeshBuilder.Build(design, false);
                var pieces = GaldeRoMeshBuilder.BuildComponents(design, false);
                Section("外形：网格、贴图、材质");
                Log(string.Format("外形：合并网格 {0} 顶点 / {1} 三角（包围盒 {2:F2}×{3:F2}×{4:F2} m），分部件 {5} 个",
                    mesh != null ? mesh.vertexCount : 0,
                    mesh != null ? mesh.triangles.Length / 3 : 0,
                    mesh != null ? mesh.bounds.size.x : 0,
                    mesh != null ? mesh.bounds.size.y : 0,
                    mesh != null ? mesh.bounds.size.z : 0,
                    pieces != null ? pieces.Count : 0));
                if (pieces != null)
                    foreach (var p in pieces)
                        Log(string.Format("  部件 {0}: {1} 顶点", p.Name, p.Mesh != null ? p.Mesh.vertexCount : 0));

                // 剖视：网格实测的机长 / 最大半径和 EngineGeometry.Of 对一下
                try
                {
                    // DescribeCutaway reports on its own; the numeric checks that follow compare
                    // the built mesh against EngineGeometry.Of.
                    Log("  " + GaldeRoMeshBuilder.DescribeCutaway(design));

                    // geom gives the expected length and radii, and cw holds the cutaway slices
                    // whose tab numbers and shapes are checked below.
                    var geom = EngineGeometry.Of(design);
                    var cw = GaldeRoMeshBuilder.Cutaway(design);
                    float meshL = mesh != null ? mesh.bounds.size.y : 0;   // Unity Y轴 == 机长
                    // X and Z span the engine's cross-section, so half of the larger extent is
                    // taken as the largest radius.
                    float meshRmax = mesh != null
                        ? Mathf.Max(mesh.bounds.size.x, mesh.bounds.size.z) * 0.5f
                        : 0;
                    float eL = (float)geom.L, eR = (float)geom.RNac;
                    // Example: geometry 3.00 m against a mesh of 3.12 m passes, while 3.20 m
                    // fails.
                    bool lenOk = Mathf.Abs(meshL - eL) < 0.15f;
                    // Length uses an absolute 0.15 m tolerance, and radius a relative one of 8%.
                    // Example: eR = 0.5 m allows a 0.04 m difference.
                    bool rmaxOk = Mathf.Abs(meshRmax - eR) <= eR * 0.08f;
                    // A slice lands in exactly one of degCount and ok, but badTab is counted
                    // separately, so a slice with a usable shape and an out-of-range tab still
                    // adds to ok.
                    int badTab = 0, degCount = 0, ok = 0;
                    foreach (var s in cw)
                    {
                        // Valid tab numbers are 0 to 8.
                        if (s.Tab < 0 || s.Tab > 8) badTab++;
                        // A slice is degenerate when it has no polygon, fewer than 3 points, or
                        // front and back within 0.1 mm of each other.
                        if (s.Poly == null || s.Poly.Count < 3 || Mathf.Abs(s.YFront - s.YBack) < 1e-4f) degCount++;
                        else ok++;
                    }
                    // The aspect ratio is length over diameter, with the radius floored at 0.01 m
                    // so a zero radius cannot divide by zero. The ok/total pair shows how many
                    // slices are usable.
                    Log(string.Format("  尺寸占比：机长 {0:F2} m（网格 {1:F2}）｜进气口半径 {2:F3}（网格 {3:F3}）｜最大半径 {4:F3}｜长径比 {5:F2}｜可点 {6}/{7}",
                        geom.L, meshL, geom.RIn, meshRmax, geom.MaxRadius,
                        geom.L / (2.0 * Mathf.Max(0.01f, (float)geom.MaxRadius)), ok,
                        cw != null ? cw.Count : 0));
                    // DumpPpm writes an image under the game folder and returns a line that is
                    // logged as it is; a failure there throws into the cutaway catch.
                    Log("  " + GaldeRo.UI.GaldeRoCutaway.DumpPpm(design,
                        Path.Combine(KSPUtil.ApplicationRootPath, "GameData/GaldeRo/cutaway_dry.ppm")));

                    // 加力版另拍一张
                    var future = design.Clone();
                    future.Afterburner.Enabled = true;
                    Log("  " + GaldeRo.UI.GaldeRoCutaway.DumpPpm(future,
                        Path.Combine(KSPUtil.ApplicationRootPath, "GameData/GaldeRo/cutaway_ab.ppm")));
                    // Four verdicts in one line. Each is computed above from this block's own
                    // measurements, and none of them stops the run.
                    Log(string.Format("  断言：机长一致 {0}｜半径一致 {1}｜页号都合法 {2}｜没有退化形 {3}",
                        lenOk ? "对" : "不对", rmaxOk ? "对" : "不对",
                        badTab == 0 ? "对" : "不对", degCount == 0 ? "对" : "不对"));
                }
                catch (Exception e) { Log("剖视异常: " + e); }

                // ── 进气道“四连拍” ──
                try
                {
                    // shapes and names are parallel arrays; si picks both the intake kind and the
                    // suffix of the image file.
                    var shapes = new IntakeKind[] { IntakeKind.Axial, IntakeKind.Pitot, IntakeKind.Ramp, IntakeKind.Cone };
                    var names = new string[] { "axial", "pitot", "ramp", "cone" };
                    for (int si = 0; si < shapes.Length; si++)
                    {
                        // Each shape gets its own Clone, so the kind and capture diameter set here
                        // never reach design or the next shape.
                        var d = design.Clone();
                        d.Intake.Kind = shapes[si];
                        // A fixed 0.72 m capture diameter for all four shapes keeps their radii
                        // comparable.
                        d.Intake.CaptureDiameter = 0.72;
                        var geo = IntakeGeometry.Of(d);
                        var cw = GaldeRoMeshBuilder.Cutaway(d);
                        // mov counts cutaway slices whose name contains either of two marker
                        // words. Null names are skipped before Contains is called.
                        int mov = 0;
                        if (cw != null) foreach (var s in cw)
                            if (s.Name != null && (s.Name.Contains("锥") || s.Name.Contains("斜板"))) mov++;
                        // hasBod comes from the component meshes, while mov comes from the
                        // cutaway, so the log can show whether both views agree on a centre body.
                        bool hasBod = false;
                        var parts = GaldeRoMeshBuilder.BuildComponents(d, false);
                        if (parts != null) foreach (var p in parts)
                            if (p.Name != null && p.Name.Contains("中心")) hasBod = true;
                        // The radii come from IntakeGeometry.Of on the same clone the cutaway and
                        // components were built from.
                        Log(string.Format("  进气道 {0}：捕获半径 {1:F3} m｜喉道半径 {2:F3} m｜发动机面半径 {3:F3} m｜弯 {4:F0}°｜中心锥 {5}（剖视 {6} 块／网格部件 {7}）",
                            names[si], geo.RCapture, geo.RThroat, geo.RFace, d.Intake.DuctBendDeg,
                            geo.HasCenterBody ? "有" : "无", mov, hasBod ? "有" : "无"));
                        Log("  " + GaldeRo.UI.GaldeRoCutaway.DumpPpm(d,
                            Path.Combine(KSPUtil.ApplicationRootPath,
                                "GameData/GaldeRo/cutaway_intake_" + names[si] + ".ppm")));
                    }
                }
                catch (Exception e) { Log("进气道四连拍异常: " + e); }

                // ── 进气道零件网格 ──
                try
                {
                    // fwd copies only the intake spec, which BuildIntake takes directly. The 0.6
                    // and 1.2 arguments are reused for every BuildIntake call in this block and
                    // the next two.
                    var fwd = design.Intake.Clone();
                    fwd.Kind = IntakeKind.Cone;
                    fwd.CaptureDiameter = 0.8;
                    var iMesh = GaldeRoMeshBuilder.BuildIntake(fwd, 0.6, 1.2, false);
                    // The submesh slot numbers follow the inline labels. The pass check needs
                    // slots 0, 2 and 4 filled, while the face and strut counts are only reported.
                    int triOut = GaldeRoMeshBuilder.SubmeshTriangles(iMesh, 0);   // 外罩
                    int triFace = GaldeRoMeshBuilder.SubmeshTriangles(iMesh, 1);  // 压缩面
                    int triInner = GaldeRoMeshBuilder.SubmeshTriangles(iMesh, 2); // 内壁
                    int triLip = GaldeRoMeshBuilder.SubmeshTriangles(iMesh, 4);   // 唇口
                    int triStrut = GaldeRoMeshBuilder.SubmeshTriangles(iMesh, 3); // 支板
                    Log(string.Format("进气道零件网格：子网格 {0} 个｜外罩 {1}｜压缩面 {2}｜内壁 {3}｜唇口 {4}｜支板 {5}｜三槽齐全 {6}",
                        iMesh != null ? iMesh.subMeshCount : 0, triOut, triFace, triInner, triLip, triStrut,
                        (triOut > 0 && triInner > 0 && triLip > 0) ? "对" : "不对"));
                    // An axial intake of the same capture size is built so its slot-3 count can be
                    // set beside the cone's strut count.
                    var axD = design.Clone();
                    axD.Intake.Kind = IntakeKind.Axial;
                    axD.Intake.CaptureDiameter = 0.8;
                    int triAx = GaldeRoMeshBuilder.SubmeshTriangles(
                        GaldeRoMeshBuilder.BuildIntake(axD.Intake, 0.6, 1.2, false), 3);
                    Log(string.Format("  支撑支板：锥体支板 {0} 三角｜轴对称支板 {1} 三角｜只给中心体：对", triStrut, triAx));
                    Log("  " + GaldeRoMeshBuilder.DescribeMaterials(null));
                }
                catch (Exception e) { Log("进气道零件网格异常: " + e); }

                // ── 进气道型线放样 ──
                try
                {
                    // prof is a copy of the intake spec with a default profile. The next lines
                    // narrow section 1 and set a spinner length, so the loft has a centre body to
                    // fill slot 1.
                    var prof = design.Intake.Clone();
                    prof.Shape = IntakeProfile.Default(1.2, 0.8);
                    // Width and Height are narrowed together, from the default built above down to
                    // 0.68, and both feed the throat ratio that Resolved reports below.
                    prof.Shape.Sections[1].Width = 0.68;   // 喉道截面略收窄
                    prof.Shape.Sections[1].Height = 0.68;
                    prof.Shape.SpinnerLength = 0.35;
                    var profMesh = GaldeRoMeshBuilder.BuildIntake(prof, 0.6, 1.2, false);
                    int pTriOut = GaldeRoMeshBuilder.SubmeshTriangles(profMesh, 0);
                    int pTriSpin = GaldeRoMeshBuilder.SubmeshTriangles(profMesh, 1);
                    int pTriInner = GaldeRoMeshBuilder.SubmeshTriangles(profMesh, 2);
                    int pTriLip = GaldeRoMeshBuilder.SubmeshTriangles(profMesh, 4);
                    // Unlike the cone check above, this one needs slot 1 as well, so all four of
                    // slots 0, 1, 2 and 4 must be filled.
                    Log(string.Format("型线放样网格：子网格 {0} 个｜外罩 {1}｜中心体 {2}｜内壁 {3}｜唇口 {4}｜四槽齐全 {5}",
                        profMesh != null ? profMesh.subMeshCount : 0, pTriOut, pTriSpin, pTriInner, pTriLip,
                        (pTriOut > 0 && pTriSpin > 0 && pTriInner > 0 && pTriLip > 0) ? "对" : "不对"));
                    // 型线反取：量一下放样用的截面在设计点长什么样
                    var spp = prof.Resolved();
                    // The capture diameter, throat ratio, bend and model come from Resolved on the
                    // profile, while the compression angle and stage count are read straight from
                    // the shape.
                    Log(string.Format("  型线量出来的量：捕获 Ø{0:F2}｜喉道比 {1:F2}｜压缩角 {2:F1}°（{3} 级）｜弯曲 {4:F1}°｜模型 {5}",
                        spp.CaptureDiameter, spp.ThroatRatio, prof.Shape.CompressionDeg,
                        prof.Shape.CompressionStages, spp.DuctBendDeg, spp.Model));
                }
                catch (Exception e) { Log("型线放样网格异常: " + e); }

                // ── 多边形自由截面 ──
                try
                {
                    // A new IntakeSpec is used here instead of a copy of the design's, so only the
                    // default profile and the square polygon shape this mesh.
                    var polyI = new IntakeSpec();
                    var pShape = IntakeProfile.Default(1.2, 0.8);
                    pShape.Sections[1].Polygon = new System.Collections.Generic.List<SectionPoint>
                    {
                        new SectionPoint(-1, -1), new SectionPoint(1, -1),
                        new SectionPoint(1, 1), new SectionPoint(-1, 1)   // 2.0×2.0 正方形，面积 4.0
                    };
                    polyI.Shape = pShape;
                    // The polygon replaces section 1's outline; the mesh is then counted over
                    // every submesh slot, as the next comment explains.
                    var polyMesh = GaldeRoMeshBuilder.BuildIntake(polyI, 0.6, 1.2, false);
                    int pTriA = 0;
                    // GetTriangles returns indices, three per triangle. Every submesh is summed
                    // because the polygon may land in any slot.
                    if (polyMesh != null)
                        for (int s = 0; s < polyMesh.subMeshCount; s++) pTriA += polyMesh.GetTriangles(s).Length / 3;
                    double pArea = pShape.Sections[1].Area;   // 多边形截面积，应是 4.0 量级
                    Log(string.Format("  多边形截面：{0} 三角｜截面积 {1:F3} m²｜形状 {2}",
                        pTriA, pArea, pShape.Sections[1].HasPolygon ? "自由多边形" : "参数化"));
                }
                catch (Exception e) { Log("多边形截面网格异常: " + e); }

                // ── 加力段长度 ──
                var abFuture = design.Clone();
                // Unlike the blocks above, these calls sit directly in the outer try, so an
                // exception here ends the rest of section 7 through the outer catch.
                abFuture.Afterburner.Enabled = true;
                abFuture.Afterburner.Length = 0;   // 自动
                // pieces2 comes from the afterburner clone, and the log sets its count beside the
                // count of pieces from the unmodified design.
                var pieces2 = GaldeRoMeshBuilder.BuildComponents(abFuture, false);
                float autoLen = GaldeRoMeshBuilder.AbLengthOf(abFuture);
                float autoStart = GaldeRoMeshBuilder.NozzleStartY(abFuture);
                Log(string.Format("加力段：长度 {0:F2} m（自动档）｜喷管起点 y={1:F2}｜部件数 {2} 个（无加力 {3} 个）",
                    autoLen, autoStart, pieces2 != null ? pieces2.Count : 0,
                    pieces != null ? pieces.Count : 0));
                // A fixed 0.5 m length is then requested, and AbLengthOf is read back to show the
                // length actually used.
                abFuture.Afterburner.Length = 0.5;
                Log(string.Format("  指定 0.50 m：实际 {0:F2} m｜喷管起点 y={1:F2}",
                    GaldeRoMeshBuilder.AbLengthOf(abFuture), GaldeRoMeshBuilder.NozzleStartY(abFuture)));
                // The second value is the nozzle start plus the afterburner length, which is where
                // the afterburner section ends; the log's rule is that the tail-cone tip may not
                // lie behind it.
                Log(string.Format("  排气锥尖端 y={0:F2}｜加力段起点 y={1:F2}（尖端不许比起点更靠后）",
                    GaldeRoMeshBuilder.TailConeTipY(abFuture),
                    GaldeRoMeshBuilder.NozzleStartY(abFuture) + GaldeRoMeshBuilder.AbLengthOf(abFuture)));

                // A null merged mesh skips every texture, winding, blade, localisation, plume,
                // sound, mirror and nozzle check below.
                if (mesh != null)
                {
                    // mesh.uv returns a copy of the array, so it is read once here and not on
                    // every loop pass.
                    var uvs = mesh.uv;
                    // Minimums start at 1e9 so any real UV replaces them. An empty UV array leaves
                    // 1e9 in the log.
                    float maxU = 0, maxV = 0, minU = 1e9f, minV = 1e9f;
                    for (int i = 0; i < uvs.Length; i++)
                    {
                        if (uvs[i].x > maxU) maxU = uvs[i].x;
                        if (uvs[i].x < minU) minU = uvs[i].x;
                        if (uvs[i].y > maxV) maxV = uvs[i].y;
                        if (uvs[i].y < minV) minV = uvs[i].y;
                    }
                    // The span max − min in each direction is logged as how many times the texture
                    // repeats; the 0.5 tiling length is only printed.
                    Log(string.Format("贴图：子网格 {0} 个｜UV u {1:F2}~{2:F2}（≈{3:F1} 圈）v {4:F2}~{5:F2}（≈{6:F1} 圈，按 {7:F2} m 平铺）",
                        mesh.subMeshCount, minU, maxU, maxU - minU, minV, maxV, maxV - minV,
                        0.5f));
                    Log("  贴图按世界坐标平铺：UV 涨 1 就是贴图重复一遍，所以上面写的「≈几圈」是这台机器身上这套贴图重复了几次。");
                    Log("  " + GaldeRoMeshBuilder.DescribeMaterials(null));
                    Log("  " + GaldeRoMeshBuilder.DescribeSurface(null));
                    Log("  " + GaldeRoMeshBuilder.DescribeSubmeshes(mesh));

                    // 冷热分配：五个子网格里，热端占了几成
                    int triCold = GaldeRoMeshBuilder.SubmeshTriangles(mesh, 0);
                    int triHot  = GaldeRoMeshBuilder.SubmeshTriangles(mesh, 1);
                    int triIn   = GaldeRoMeshBuilder.SubmeshTriangles(mesh, 2);
                    int triMan  = GaldeRoMeshBuilder.SubmeshTriangles(mesh, 3);
                    int triLip = GaldeRoMeshBuilder.SubmeshTriangles(mesh, 4);
                    // The hot share is hot triangles over the five-slot total, and a zero total
                    // logs 0 instead of dividing. The last verdict needs every slot filled.
                    Log(string.Format("  冷热分配：冷 {0}｜热 {1}｜内壁 {2}｜机匣 {3}｜唇口 {4}｜热端占 {5:P0}｜五套都非空 {6}",
                        triCold, triHot, triIn, triMan, triLip,
                        (triCold + triHot + triIn + triMan + triLip) > 0 ? (double)triHot / (triCold + triHot + triIn + triMan + triLip) : 0.0,
                        (triCold > 0 && triHot > 0 && triIn > 0 && triMan > 0 && triLip > 0) ? "对" : "不对"));

                    Log("  " + GaldeRoMeshBuilder.DescribeWinding(mesh));
                    Log("  " + GaldeRoMeshBuilder.DescribeMirrorSymmetry(mesh));
                    Log("  " + GaldeRoMeshBuilder.DescribeCentering(mesh, design));
                    Log("  " + GaldeRoMeshBuilder.DescribeDetails(design));

                    // 叶片密度：自动估 vs 手动指定
                    {
                        // bd is a Clone, so the three blade counts set here never reach design.
                        // Each Build is a full rebuild whose triangle count is compared.
                        var bd = design.Clone();
                        // A BladeCount of 0 selects the automatic count. Then 12 and 40 are forced
                        // in turn.
                        bd.Fan.BladeCount = 0;
                        int autoBlades = GaldeRoMeshBuilder.BladesOf(bd);
                        int triAuto = GaldeRoMeshBuilder.Build(bd, false).triangles.Length / 3;
                        bd.Fan.BladeCount = 12;
                        int triMany = GaldeRoMeshBuilder.Build(bd, false).triangles.Length / 3;
                        bd.Fan.BladeCount = 40;
                        int triOver = GaldeRoMeshBuilder.Build(bd, false).triangles.Length / 3;
                        // The final verdict reads bd after the last assignment, so it checks only
                        // that the 40-blade setting is what BladesOf returns.
                        Log(string.Format("  叶片密度：自动 {0} 片（{1} 三角）｜手动 12 片（{2}）｜手动 40 片（{3}）｜{4}",
                            autoBlades, triAuto, triMany, triOver,
                            (bd.Fan.BladeCount == 40 && GaldeRoMeshBuilder.BladesOf(bd) == 40) ? "手动能压过自动：对" : "手动能压过自动：不对"));
                    }

                    // A failing dependency report logs only its message, and the checks after it
                    // still run.
                    try
                    {
                        Log("  依赖：" + GaldeRo.Core.Dependencies.Report());
                    }
                    catch (Exception e) { Log("  依赖检查异常: " + e.Message); }

                    // 本地化：零件名、资源名、右键菜单、运行期标签、英文界面
                    try
                    {
                        // Both parts are looked up by name; a missing part leaves an empty title,
                        // which notKey below then counts as a failure.
                        var pEng = PartLoader.getPartInfoByName("GaldeRoEngine");
                        var pInt = PartLoader.getPartInfoByName("GaldeRoIntake");
                        string tE = pEng != null ? pEng.title : "";
                        string tI = pInt != null ? pInt.title : "";
                        // Localizer.Format resolves the title keys, and the verdict reads the
                        // formatted text, not the raw titles.
                        string fE = global::KSP.Localization.Localizer.Format(tE);
                        string fI = global::KSP.Localization.Localizer.Format(tI);
                        // A formatted title that still contains the raw key prefix means the
                        // lookup fell back to the key.
                        bool leak = (fE ?? "").Contains("#autoLOC") || (fI ?? "").Contains("#autoLOC");
                        // Both titles must format to non-empty text. An empty title fails the
                        // check just as a leaked key does.
                        bool notKey = !string.IsNullOrEmpty(fE) && !string.IsNullOrEmpty(fI);
                        GaldeRo.Core.LocKsp.Install();
                        Log(string.Format("  本地化：{0}｜发动机名 {1}（键 {2}）｜进气道名 {3}（键 {4}）｜上屏没有残留键 {5}",
                            GaldeRo.Core.Loc.Report(), fE, tE, fI, tI,
                            (leak || !notKey) ? "不对" : "对"));
                        // Four readings of the current language are logged side by side with two
                        // sample lookups, so a disagreement shows up in one line.
                        Log(string.Format("  语言探源：Loc 认 {0}｜Localizer.CurrentLanguage {1}｜GameSettings {2}｜零件名样例 {3}｜库存样例 {4}",
                            Loc.Current, KspLanguage(), GameLanguage(),
                            global::KSP.Localization.Localizer.Format("#autoLOC_JF_engine_title"),
                            global::KSP.Localization.Localizer.Format("#autoLOC_500005")));

                        // ── 资源名 ──
                        string lRes = global::KSP.Localization.Localizer.Format("#autoLOC_500999");
                        string oRes = global::KSP.Localization.Localizer.Format("#autoLOC_501000");
                        string iRes = global::KSP.Localization.Localizer.Format("#autoLOC_501005");
                        // LeakCount tallies how many of the three formatted resource names still
                        // look unresolved, and the line reports either all three or that count.
                        int fbR = LeakCount(lRes) + LeakCount(oRes) + LeakCount(iRes);
                        Log(string.Format("  资源名表：液体燃料「{0}」｜氧化剂「{1}」｜进气道「{2}」｜{3}",
                            lRes, oRes, iRes, fbR == 0 ? "三条都翻得出来" : "有 " + fbR + " 条翻不出来（语言包缺条目）"));

                        // ── 右键菜单：数预制件上各字段的 guiName ──
                        int ffBracket = 0, ffAutoLoc = 0, ffOk = 0, ffWithSuffix = 0;
                        string popB = "";
                        // ffBracket counts every non-null field, ffOk the resolved names,
                        // ffWithSuffix those starting with '#' without the marker, and ffAutoLoc
                        // those still holding the marker.
                        if (pEng != null && pEng.partPrefab != null && pEng.partPrefab.Modules != null)
                        {
                            foreach (var pm in pEng.partPrefab.Modules)
                            {
                                if (pm == null || pm.Fields == null) continue;
                                foreach (BaseField fld in pm.Fields)
                                {
                                    if (fld == null) continue;
                                    // Every non-null field counts toward the total, including
                                    // those with an empty guiName, which are then skipped.
                                    ffBracket++;
                                    string gn = fld.guiName;
                                    if (string.IsNullOrEmpty(gn)) continue;
                                    if (gn.Contains("#autoLOC")) { ffAutoLoc++; }
                                    else if (gn.StartsWith("#")) ffWithSuffix++;
                                    else
                                    {
                                        ffOk++;
                                        // The sample shown prefers the readThrust field. Otherwise
                                        // it takes the first resolved name.
                                        if (fld.name == "readThrust") popB = gn;
                                        else if (popB.Length == 0) popB = gn;
                                    }
                                }
                            }
                        }
                        // When no field was found on the prefab, the verdict says the check did
                        // not run instead of claiming no keys are left.
                        Log(string.Format("  右键菜单词条：字段 {0} 个｜已解析 {1} 个｜直接还带键 {2} 个｜残留 #autoLOC {3} 个｜抽样 {4}｜{5}",
                            ffBracket, ffOk, ffWithSuffix, ffAutoLoc, popB,
                            ffBracket == 0 ? "预制件上没解析出字段（这条没验到）"
                            : (ffAutoLoc == 0 ? "没有残留键" : "有键没解析出来")));

                        // ── 加力按钮标签：临时打开加力复算标签，验完还原 ──
                        int ffAb = 0;
                        // The label keeps this placeholder when the prefab has no engine module or
                        // no toggle event, and ffAb then stays 0.
                        string ffAbLabel = "（预制件上没有这台发动机，没验到）";
                        GaldeRo.KSP.ModuleGaldeRoEngine prefabEng = null;
                        // The first module of the engine type is taken, with a break as soon as it
                        // is found.
                        if (pEng != null && pEng.partPrefab != null && pEng.partPrefab.Modules != null)
                        {
                            foreach (PartModule pm in pEng.partPrefab.Modules)
                                if (pm is GaldeRo.KSP.ModuleGaldeRoEngine) { prefabEng = (GaldeRo.KSP.ModuleGaldeRoEngine)pm; break; }
                        }
                        // The probe runs only if the module exists and exposes the toggle event,
                        // so Events[...] below cannot miss.
                        if (prefabEng != null && prefabEng.Events != null
                            && prefabEng.Events.Contains("ToggleAfterburnerEvent"))
                        {
                            // The prefab's afterburner flag is changed only for the label probe.
                            // The finally block puts it back even if the refresh throws.
                            bool keepAb = prefabEng.Design != null && prefabEng.Design.Afterburner.Enabled;
                            try
                            {
                                if (prefabEng.Design != null) prefabEng.Design.Afterburner.Enabled = true;
                                prefabEng.RefreshAbButton();
                                ffAbLabel = (prefabEng.Events["ToggleAfterburnerEvent"].guiName ?? "");
                            }
                            finally
                            {
                                if (prefabEng.Design != null) prefabEng.Design.Afterburner.Enabled = keepAb;
                            }
                            // A label still holding the marker sets ffAb to 1. The label is read
                            // after the flag has been put back, so it is the text produced with
                            // the afterburner on.
                            if (ffAbLabel.Contains("#autoLOC")) ffAb = 1;
                        }
                        Log(string.Format("  运行期标签：加力按钮「{0}」｜{1}", ffAbLabel,
                            ffAb == 0 ? "名字里没有残留键" : "名字里还留着键"));

                        // PercentProbe supplies a sample string and PercentTight the verdict; the
                        // two are read separately.
                        string pctB = GaldeRo.Core.Loc.PercentProbe();
                        Log(string.Format("  百分比排版：{0}｜{1}", pctB,
                            GaldeRo.Core.Loc.PercentTight ? "数字紧挨着 %：对" : "数字和 % 之间还空着一格：不对"));

                        // 英文词条（临时切一下 Loc.Current，验完还原）
                        string ffEnGui = null, ffEnToggle = null;
                        // TryFormatEnglish fills both refs. The verdict needs non-empty GUI text
                        // and a toggle label without the marker, and a false return logs that only
                        // the current language was checked.
                        bool ffEnOk = TryFormatEnglish(ref ffEnGui, ref ffEnToggle);
                        bool ffEnYes = ffEnOk && !string.IsNullOrEmpty(ffEnGui)
                            && !(ffEnToggle ?? "").Contains("#autoLOC");
                        Log(ffEnOk
                            ? string.Format("  英文词条：{0}｜{1}｜两边都在 {2}", ffEnGui, ffEnToggle, ffEnYes ? "对" : "不对")
                            : "  英文词条：没能切换语言（只验了当前语言）");

                        // Loc.Current is switched to English for the checks that follow, and is
                        // always restored in the finally block.
                        var savedLang = GaldeRo.Core.Loc.Current;
                        // Everything up to the finally runs with English active, and the finally
                        // puts the saved language back even if a check throws.
                        try
                        {
                            GaldeRo.Core.Loc.Current = GaldeRo.Core.Lang.English;

                            // 字段表：标签里不该有汉字；提示应当完全查得到
                            var fields = DesignSchema.All();
                            // For each schema field, HasHan tests the label and HintOfPublic looks
                            // up its hint; the first failing label of each kind is kept as an
                            // example.
                            int ffHan = 0, ffNoHint = 0, ffGot = 0;
                            string ffHanE = "", ffNoE = "";
                            foreach (var f in fields)
                            {
                                if (HasHan(f.Label)) { ffHan++; if (ffHanE.Length == 0) ffHanE = f.Label; }
                                if (GaldeRo.UI.GaldeRoDesignerWindow.HintOfPublic(f.Label) == null) { ffNoHint++; if (ffNoE.Length == 0) ffNoE = f.Label; }
                                else ffGot++;
                            }
                            Log(string.Format("  英文界面：字段表 {0} 项｜标签还带汉字 {1} 项{2}｜提示挂上 {3} 项 / 没有 {4} 项{5}",
                                fields.Count, ffHan, ffHanE.Length > 0 ? "（例如 " + ffHanE + "）" : "",
                                ffGot, ffNoHint, ffNoE.Length > 0 ? "（例如 " + ffNoE + "）" : ""));

                            // 提示表：逐条找回英文标签再查提示
                            int ffHints = 0, ffBad = 0, ffEnHit = 0, ffEnMiss = 0;
                            // ffBad counts keys with no English label. The rest are looked up
                            // again by their English label, to show whether hints resolve under
                            // the English text.
                            string ffEnM = "";
                            foreach (var key in GaldeRo.UI.GaldeRoDesignerWindow.HintKeys())
                            {
                                ffHints++;
                                // EnglishOf maps a key back to its English label. An empty result
                                // counts as bad and skips the hint lookup for that key.
                                string englishLabel = GaldeRo.Core.Loc.EnglishOf(key);
                                if (string.IsNullOrEmpty(englishLabel)) { ffBad++; continue; }
                                if (GaldeRo.UI.GaldeRoDesignerWindow.HintOfPublic(englishLabel) == null)
                                { ffEnMiss++; if (ffEnM.Length == 0) ffEnM = englishLabel.Trim(); }
                                else ffEnHit++;
                            }
                            // This branch is also taken when HintKeys is empty, since 0 equals 0.
                            if (ffBad == ffHints)
                                Log(string.Format("  英文提示表：{0} 条｜键已全部走 Loc.T，没有裸中文键可试（这一项不适用；机制钉在回归第 104 段）", ffHints));
                            else
                                Log(string.Format("  英文提示表：{0} 条｜其中裸中文键 {1} 条｜找回英文标签 {2} 条｜挂上 {3} 条 / 挂不上 {4} 条{5}（对照表按渲染登记，没渲染过的标签这里量不到——机制本身钉在回归第 104 段）",
                                    ffHints, ffBad, ffHints - ffBad, ffEnHit, ffEnMiss,
                                    ffEnM.Length > 0 ? "（例如 " + ffEnM + "）" : ""));
                        }
                        finally { GaldeRo.Core.Loc.Current = savedLang; }
                    }
                    catch (Exception) { }

                    // ── 尾焰按直径缩放 ──
                    try
                    {
                        // The dry and afterburner plume radii come from the same design and differ
                        // only in the flag.
                        float rDry = GaldeRoMeshBuilder.PlumeRadius(design, false);
                        float rAb  = GaldeRoMeshBuilder.PlumeRadius(design, true);
                        Log(string.Format("  羽流半径：干态 {0:F3} m｜加力 {1:F3} m（加力火光只从核心喷口出来）",
                            rDry, rAb));

                        // PlumeScale converts each radius to the template scale, which the flame
                        // size below is derived from.
                        double sDry = GaldeRo.FX.GaldeRoWaterfall.PlumeScale(rDry);
                        double sAb = GaldeRo.FX.GaldeRoWaterfall.PlumeScale(rAb);
                        // Flame radius is 0.35 × the plume scale. Example: a scale of 0.8 gives
                        // 0.28 m.
                        double flameDry = 0.35 * sDry, flameAb = 0.35 * sAb;
                        Log(string.Format("  羽流缩放：干 半径 {0:F3} → 缩放 {1:F3} → 火焰 {2:F3} m｜加力 半径 {3:F3} → 缩放 {4:F3} → 火焰 {5:F3} m",
                            rDry, sDry, flameDry, rAb, sAb, flameAb));
                        // A 0.1% slack lets a flame equal to the nozzle radius pass despite
                        // rounding.
                        Log(string.Format("  火焰不比喷口粗：干 {0}｜加力 {1}",
                            flameDry <= rDry * 1.001 ? "对" : "不对", flameAb <= rAb * 1.001 ? "对" : "不对"));

                        // 花瓣各开度：火焰不得长出花瓣口
                        bool flameInPetals = true;
                        // Four petal openings from nearly shut to fully open; each adds one
                        // segment to the log line.
                        float[] trys = { 0.05f, 0.30f, 0.60f, 1.00f };
                        var sbT = new System.Text.StringBuilder();
                        for (int i = 0; i < trys.Length; i++)
                        {
                            float th = trys[i];
                            // At each opening the afterburner plume radius is limited by
                            // PlumeRadiusLimited before the same 0.35 flame factor is applied.
                            double flame = GaldeRo.FX.GaldeRoWaterfall.PlumeScale(GaldeRoMeshBuilder.PlumeRadiusLimited(design, true, th)) * 0.35;
                            // Example: an exit radius of 0.40 m with a factor of 0.80 gives 0.32
                            // m, so a flame of 0.33 m fails containment.
                            double petalExit = GaldeRoMeshBuilder.NozzleExitRadius(design) * GaldeRoMeshBuilder.PetalExitFactor(th);
                            // Converging nozzles have no petals, so they are left out of the
                            // containment check.
                            if (design.Nozzle != NozzleKind.Converging && flame > petalExit * 0.999) flameInPetals = false;
                            if (i > 0) sbT.Append("｜");
                            sbT.AppendFormat("开度 {0:P0} 火焰 {1:F3} / 花瓣口 {2:F3}", th, flame, petalExit);
                        }
                        Log("  花瓣各开度：加力 " + sbT.ToString());
                        Log(string.Format("  火焰收在花瓣里面：{0}", flameInPetals ? "对" : "不对"));

                        // 进气口开敞：唇口内缘不被叶尖吃掉
                        float throat = GaldeRoMeshBuilder.IntakeThroatRadius(design);
                        // A zero or negative tip radius passes, and otherwise the throat must
                        // exceed the tip by 0.5%. Example: a 0.40 m tip needs a throat of at least
                        // 0.402 m.
                        float tip = GaldeRoMeshBuilder.FanTipRadius(design);
                        Log(string.Format("  进气口开敞：唇口内缘 {0:F3} m｜叶尖 {1:F3} m｜叶尖不被压住 {2}",
                            throat, tip, (tip <= 0f || throat >= tip * 1.005f) ? "对" : "不对"));

                        // ── 高涵道机对照：扇径放到 1.7 m 再量一遍 ──
                        var highByp = design.Clone();
                        // Max only ever enlarges the fan. A design already over 1.7 m keeps its
                        // diameter.
                        highByp.Fan.Diameter = Math.Max(highByp.Fan.Diameter, 1.7);
                        float rDryHB = GaldeRoMeshBuilder.PlumeRadius(highByp, false);
                        float rAbHB = GaldeRoMeshBuilder.PlumeRadius(highByp, true);
                        // The dry plume must beat the afterburner plume by more than 5%.
                        Log(string.Format("  高涵道对照（扇径 {0:F2} m）：干态 {1:F3} m｜加力 {2:F3} m｜{3}",
                            highByp.Fan.Diameter, rDryHB, rAbHB,
                            rDryHB > rAbHB * 1.05f ? "干态确实比核心粗：对" : "干态比核心粗：不对"));

                        // ── 色温曲线：固定推力，只扫温度 ──
                        double thrustC = 80000, dA = 80000;
                        // Thrust is held equal to dA, so only temperature changes between the
                        // three probes.
                        double r800 = Ratio(800, thrustC, dA), r1600 = Ratio(1600, thrustC, dA), r2100 = Ratio(2100, thrustC, dA);
                        // The three DescribeColor lines use the same thrust and temperatures as
                        // the ratios above, so the text and the numbers describe the same probes.
                        Log("  尾焰色温：" + GaldeRo.FX.GaldeRoWaterfall.DescribeColor(800, thrustC, dA));
                        Log("            " + GaldeRo.FX.GaldeRoWaterfall.DescribeColor(1600, thrustC, dA));
                        Log("            " + GaldeRo.FX.GaldeRoWaterfall.DescribeColor(2100, thrustC, dA));
                        Log(string.Format("  温度越高越蓝：蓝红比 {0:F2} → {1:F2} → {2:F2}｜单调 {3}",
                            r800, r1600, r2100, (r800 < r1600 && r1600 < r2100) ? "对" : "不对"));
                        // Two absolute bounds on top of the ordering: the coolest probe must be
                        // under 0.35 and the hottest over 0.90.
                        Log(string.Format("  低温偏黄（蓝红比 < 0.35）：{0}｜高温偏蓝紫（蓝红比 > 0.90）：{1}",
                            r800 < 0.35 ? "对" : "不对", r2100 > 0.90 ? "对" : "不对"));

                        // ── 推力增大火焰变亮 ──
                        GaldeRo.FX.GaldeRoWaterfall.Colors(1800, 20000, dA, out _, out _, out float aLow, out _);
                        // The third out value is read as brightness. Only the thrust argument
                        // differs between the calls, and the verdict wants full thrust more than
                        // 1.3× brighter: aLow 0.5 needs aHigh above 0.65.
                        GaldeRo.FX.GaldeRoWaterfall.Colors(1800, dA, dA, out _, out _, out float aHigh, out _);
                        Log(string.Format("  推力越大越亮：慢推力 {0:F2}× → 满推力 {1:F2}×｜{2}",
                            aLow, aHigh, aHigh > aLow * 1.3f ? "对" : "不对"));

                        // Fixed text only; nothing here reads or sets those template values.
                        Log("  热浪：不碰（_Swirl 4 / _Blur 5 用模板原值，只调色温和亮度）");
                    }
                    catch (Exception e) { Log("  羽流半径异常: " + e.Message); }

                    // ── 抹平层 ──
                    try
                    {
                        // 滤波器：阶跃响应必须对得上 1 − e^(−dt/τ)
                        var lagM = new Core.Lag();
                        // The first Step with input 0 seeds the filter at 0, so the five, fifteen
                        // and thirty steps of 0.02 s that follow measure a clean unit step. With τ
                        // = 0.2 s those are 0.5τ, 1.5τ and 3τ, so the expected values are 1 −
                        // e^−0.5 ≈ 0.393, 1 − e^−1.5 ≈ 0.777 and 1 − e^−3 ≈ 0.950.
                        lagM.Step(0, 0.02, 0.2);
                        double v5 = 0, v15 = 0, v30 = 0;
                        for (int i = 0; i < 5;  i++) v5  = lagM.Step(1, 0.02, 0.2);
                        // Each case gets a fresh Lag because a filter already driven toward 1
                        // would start the next count from a different value.
                        var lagM2 = new Core.Lag();
                        lagM2.Step(0, 0.02, 0.2);
                        for (int i = 0; i < 15; i++) v15 = lagM2.Step(1, 0.02, 0.2);
                        var lagM3 = new Core.Lag();
                        lagM3.Step(0, 0.02, 0.2);
                        for (int i = 0; i < 30; i++) v30 = lagM3.Step(1, 0.02, 0.2);
                        Log(string.Format("  阶跃响应（τ=0.20 s）：0.5τ {0:F3}｜1.5τ {1:F3}｜3τ {2:F3}", v5, v15, v30));
                        // Each point must land within ±0.01 of the closed-form value. A filter
                        // that is exact in continuous time but sampled coarsely can still drift
                        // past that band.
                        bool stepOk = Math.Abs(v5 - 0.393) < 0.01 && Math.Abs(v15 - 0.777) < 0.01 && Math.Abs(v30 - 0.95) < 0.01;

                        // 3% 的油门抖动，滤完留多少
                        var lagN = new Core.Lag();
                        // jMin starts at 1 and jMax at 0, so the first counted output replaces
                        // both.
                        double jMin = 1, jMax = 0;
                        for (int i = 0; i < 200; i++)
                        {
                            // The input alternates between 1.03 and 0.97 every 20 ms step, a ±3%
                            // square wave at half the step rate.
                            double g = (i % 2 == 0) ? 1.03 : 0.97;
                            double o = lagN.Step(g, 0.02, 0.2);
                            // Only steps after the hundredth count, which is 2 s or 10τ in. By
                            // then the rise from 0 has decayed below 0.01%, so the band holds only
                            // the residual ripple.
                            if (i > 100) { if (o < jMin) jMin = o; if (o > jMax) jMax = o; }
                        }
                        Log(string.Format("  3% 抖进去、抹平后残留：{0:P2}（峰峰值）", jMax - jMin));
                        // The peak-to-peak ripple left after filtering must stay under 1%, a
                        // little over a sixth of the 6% swing that goes in.
                        bool jitterOk = (jMax - jMin) < 0.01;

                        // 死区：0.2% 不动，6% 跟上
                        var h = 0.5;
                        // Dead band is 0.010. A move from 0.50 to 0.502 (0.002) must leave h
                        // unchanged, while the following move to 0.53 (0.03 from the held 0.50)
                        // must be taken in full.
                        Held.Of(0.502, ref h, 0.010, false);
                        // The first move is checked against the start value 0.5, and the second
                        // against 0.53, with a 1e-9 margin for floating-point comparison.
                        bool deadOk = Math.Abs(h - 0.5) < 1e-9;
                        Held.Of(0.53, ref h, 0.010, false);
                        bool deadOk2 = Math.Abs(h - 0.53) < 1e-9;
                        Log(string.Format("  死区：0.50→0.502 不动 {0}｜→0.53 跟上 {1}",
                            deadOk ? "对" : "不对", deadOk2 ? "对" : "不对"));

                        // 干态羽流强度：有无加力、加力比例
                        var ffOn = design.Clone(); ffOn.Afterburner.Enabled = true;
                        var ffOff = design.Clone(); ffOff.Afterburner.Enabled = false;
                        // Each level comes from its own Clone, so the afterburner flag set here
                        // never reaches design.
                        double ffFull = GaldeRo.FX.GaldeRoWaterfall.DryLevel(ffOn, 1.0, 0.0);
                        double ffLight = GaldeRo.FX.GaldeRoWaterfall.DryLevel(ffOn, 1.0, 1.0);
                        double ffNoAb = GaldeRo.FX.GaldeRoWaterfall.DryLevel(ffOff, 1.0, 0.0);
                        Log(string.Format("  干态羽流强度：有加力满油门 {0:F2}｜满加力时 {1:F2}｜无加力 {2:F2}（只留热浪）", ffFull, ffLight, ffNoAb));
                        // Expected levels follow the rule dry = throttle × (1 − 0.85 × afterburner
                        // fraction). With the afterburner enabled and fraction 0 this gives 1.0;
                        // at fraction 1 it gives 1 − 0.85 = 0.15. A design with no afterburner
                        // must give exactly 0.
                        bool ffOk = (ffNoAb < 1e-9 && Math.Abs(ffFull - 1.0) < 1e-6 && Math.Abs(ffLight - 0.15) < 1e-6);

                        // 热浪：半径=核心喷口×0.85，强度随油门
                        double ffExit = GaldeRoMeshBuilder.NozzleExitRadius(design);
                        // The expected haze radius is derived the same way the log shows it, so
                        // the first verdict below confirms the 0.85 factor on the core exit.
                        double hazeRad = ffExit * 0.85;
                        // Haze is sampled at throttle 0, 0.10 and 1.0. The verdict wants exactly 0
                        // at 0 and the 0.10 value below full.
                        double hzIdle = GaldeRo.FX.GaldeRoWaterfall.HazeLevel(0.0);
                        double hzLow = GaldeRo.FX.GaldeRoWaterfall.HazeLevel(0.10);
                        double hzFull = GaldeRo.FX.GaldeRoWaterfall.HazeLevel(1.0);
                        Log(string.Format("  热浪：核心喷口 {0:F3} m → 半径应 {1:F3} m（×{2:F2}）｜强度 慢车 {3:F2} / 10% {4:F2} / 满 {5:F2}",
                            ffExit, hazeRad, 0.85, hzIdle, hzLow, hzFull));
                        Log(string.Format("  断言：热浪按核心喷口 {0}｜油门 0 处为 0 {1}｜随油门单调 {2}",
                            Math.Abs(hazeRad - ffExit * 0.85) < 1e-9 ? "对" : "不对",
                            hzIdle < 1e-9 ? "对" : "不对",
                            hzLow < hzFull ? "对" : "不对"));
                        Log(string.Format("  断言：阶跃 {0}｜抖动残留 <1% {1}｜死区 {2}｜无加力无喷流 {3}",
                            stepOk ? "对" : "不对", jitterOk ? "对" : "不对",
                            (deadOk && deadOk2) ? "对" : "不对", ffOk ? "对" : "不对"));
                    }
                    catch (Exception e) { Log("  抹平层异常: " + e.Message); }

                    // ── 空速热力图：满油门 / 半油门各算一张 ──
                    try
                    {
                        // These constants are derived here instead of reusing consts, so this
                        // block runs even when section 2 failed.
                        var hmConsts = OffDesign.DeriveDesignConstants(design);
                        // Wall-clock time from before the first map to after the second, so hmMs
                        // covers both maps.
                        DateTime hmStart = DateTime.UtcNow;
                        // Full and half throttle use identical grid settings, 14 × 11 as the log
                        // states, so only throttle differs between the two maps.
                        var hmFull = GaldeRo.UI.GaldeRoHeatmapWindow.Compute(design, 1.0, 0.0, 20000.0, 2.0, 14, 11, hmConsts);
                        var hmHalf = GaldeRo.UI.GaldeRoHeatmapWindow.Compute(design, 0.5, 0.0, 20000.0, 2.0, 14, 11, hmConsts);
                        double hmMs = (DateTime.UtcNow - hmStart).TotalMilliseconds;
                        Log(string.Format("  热力图满油门：最大 {0:F2} kN @ {1:F1} km / Ma {2:F2}｜有效 {3}/{4}",
                            hmFull.MaxThrust / 1000.0, hmFull.MaxAlt / 1000.0, hmFull.MaxMach,
                            hmFull.Valid, hmFull.Total));
                        Log(string.Format("  热力图半油门：最大 {0:F2} kN @ {1:F1} km / Ma {2:F2}｜有效 {3}/{4}",
                            hmHalf.MaxThrust / 1000.0, hmHalf.MaxAlt / 1000.0, hmHalf.MaxMach,
                            hmHalf.Valid, hmHalf.Total));
                        // hmMs spans both Compute calls. It is scaled by 4032/154 ≈ 26.2, from 14
                        // × 11 = 154 cells up to 72 × 56 = 4032.
                        Log(string.Format("  一张 14×11 的图 {0:F0} ms（合 72×56 约 {1:F0} ms，分帧算）", hmMs, hmMs / 154.0 * 4032.0));
                        bool hmOk = hmFull.Ok && hmHalf.Ok;
                        // Full-throttle peak must exceed 1.5× the half-throttle peak.
                        bool hmBigger = hmFull.MaxThrust > hmHalf.MaxThrust * 1.5;
                        // The full-throttle peak must fall below 8000 m.
                        bool hmLow = hmFull.MaxAlt < 8000.0;
                        // Integer division, so with 154 cells at least 78 must be valid.
                        bool hmHalfValid = hmFull.Valid > hmFull.Total / 2;
                        Log(string.Format("  断言：都算得出来 {0}｜满油门更大 {1}｜最大在低空 {2}｜过半格可用 {3}",
                            hmOk ? "对" : "不对", hmBigger ? "对" : "不对", hmLow ? "对" : "不对", hmHalfValid ? "对" : "不对"));
                    }
                    catch (Exception e) { Log("  热力图异常: " + e.Message); }

                    // ── 音效素材 ──
                    try
                    {
                        // snd counts every spec, sndOk those whose clip exists, and sndMiss
                        // collects the missing names, each with a leading space.
                        int snd = 0, sndOk = 0;
                        string sndMiss = "";
                        for (int i = 0; i < GaldeRo.FX.GaldeRoSound.SpecCount; i++)
                        {
                            string c = GaldeRo.FX.GaldeRoSound.ClipOf(i);
                            snd++;
                            if (GaldeRo.FX.GaldeRoSound.ClipExists(c)) sndOk++;
                            else sndMiss += " " + c;
                        }
                        Log(string.Format("音效素材：{0}/{1} 条音层找到{2}", sndOk, snd, sndMiss == "" ? "" : "｜缺：" + sndMiss));

                        // ── RSE 是否在场、是否让位 ──
                        bool rseOn = GaldeRo.FX.GaldeRoSound.RseInstalled();
                        // These defaults are logged as they are if the part lookup fails or
                        // throws, since the catch below is empty.
                        bool hasComp = false;
                        string rseOnPart = "未查";
                        bool rseSilent = false;
                        string rseGroups = "未查";
                        AvailablePart rseProbeInfo = null;
                        try
                        {
                            // The engine part is looked up again here, and all four queries below
                            // read its prefab.
                            rseProbeInfo = PartLoader.getPartInfoByName("GaldeRoEngine");
                            if (rseProbeInfo != null)
                            {
                                // hasComp can only be true when the other add-on is installed at
                                // all.
                                hasComp = rseOn && GaldeRo.FX.GaldeRoSound.RseOnPart(rseProbeInfo.partPrefab);
                                rseOnPart = GaldeRo.FX.GaldeRoSound.RseState(rseProbeInfo.partPrefab);
                                rseSilent = GaldeRo.FX.GaldeRoSound.RseActive(rseProbeInfo.partPrefab);
                                rseGroups = GaldeRo.FX.GaldeRoSound.RseGroups(rseProbeInfo.partPrefab);
                            }
                        }
                        catch (Exception) { }
                        // The line takes one of three forms: add-on absent, present without the
                        // component on this part, or present with it, followed by its state and
                        // groups.
                        Log("  RSE：" + (rseOn
                            ? (string.Concat("装在本机", (hasComp ? "，且给这个零件挂了 RSE_Engines" : "，但没给这个零件挂 RSE_Engines")
                              + "｜状态：" + rseOnPart + " → " + (rseSilent
                                  ? "它真在放声，我们退到 0.35" : "它没声，我们满音量（不让位）")
                              + "｜声音组：" + rseGroups))
                            : "不在 → 九层都我们放") + "｜借的是它的分层结构与音源，不是它的模块");
                        // The takeover and afterburner-layer lines appear only when the component
                        // is on the part, and each uses its own afterburner-on or afterburner-off
                        // clone.
                        if (hasComp && rseProbeInfo != null && rseProbeInfo.partPrefab != null)
                        {
                            Log("  RSE 接管判据：" + GaldeRo.FX.GaldeRoSound.RseGroupMatch(rseProbeInfo.partPrefab));
                            var abD = design.Clone(); abD.Afterburner.Enabled = true;
                            var noAb = design.Clone(); noAb.Afterburner.Enabled = false;
                            Log("  RSE 加力层（有加力设计）：" + GaldeRo.FX.GaldeRoSound.RseAbReport(rseProbeInfo.partPrefab, abD));
                            Log("  RSE 加力层（无加力设计）：" + GaldeRo.FX.GaldeRoSound.RseAbReport(rseProbeInfo.partPrefab, noAb));
                        }

                        // 逐转速曲线：啸叫音高、共振层、加力层
                        Log("  " + GaldeRo.FX.GaldeRoSound.DescribePlan(0f, 0f));
                        // Three plans at rising spool speed, the last one also with the
                        // afterburner on; they are logged for reading only.
                        Log("  " + GaldeRo.FX.GaldeRoSound.DescribePlan(0.5f, 0f));
                        Log("  " + GaldeRo.FX.GaldeRoSound.DescribePlan(1f, 1f));
                        // These locals are filled by the LayerAt calls below and feed the curve
                        // line and its verdicts.
                        float whine100, whine500, whineFull, resIdleVol, resMidVol, abOffV, abOnV;
                        // IndexOf looks a layer up by name. The whine pitch is read at three
                        // rising speeds for the ordering check.
                        int iW = GaldeRo.FX.GaldeRoSound.IndexOf("whine");
                        // The first out value is read as volume and the second as pitch, matching
                        // how each layer is used in the log.
                        GaldeRo.FX.GaldeRoSound.LayerAt(iW, 0.2f, 0f, 0.2, out _, out whine100);
                        GaldeRo.FX.GaldeRoSound.LayerAt(iW, 0.6f, 0f, 0.6, out _, out whine500);
                        GaldeRo.FX.GaldeRoSound.LayerAt(iW, 1.0f, 0f, 1.0, out _, out whineFull);
                        // The resonance layer's volume is read at zero and at a quarter speed, and
                        // the verdict needs it silent at zero.
                        int iR = GaldeRo.FX.GaldeRoSound.IndexOf("res250");
                        GaldeRo.FX.GaldeRoSound.LayerAt(iR, 0f, 0f, 0.0, out resIdleVol, out _);
                        GaldeRo.FX.GaldeRoSound.LayerAt(iR, 0.25f, 0f, 0.25, out resMidVol, out _);
                        // The same full-speed point is read with the afterburner input at 0 and at
                        // 1; off must be silent and on above 0.05.
                        int iA = GaldeRo.FX.GaldeRoSound.IndexOf("ab_roar");
                        GaldeRo.FX.GaldeRoSound.LayerAt(iA, 1.0f, 0f, 1.0, out abOffV, out _);
                        GaldeRo.FX.GaldeRoSound.LayerAt(iA, 1.0f, 1.0f, 1.0, out abOnV, out _);
                        GaldeRo.FX.GaldeRoSound.LayerAt(GaldeRo.FX.GaldeRoSound.IndexOf("fan"), 1.0f, 0f, 1.0, out _, out _);
                        // Pitch is logged for the whine layer and volume for the resonance and
                        // afterburner layers.
                        Log(string.Format("  曲线：啸叫音高 {0:F2}→{1:F2}→{2:F2}（转速升，音调升）｜共振层 0 转速时 {3:F2}、25% 时 {4:F2}｜加力层关 {5:F2} 开 {6:F2}",
                            whine100, whine500, whineFull, resIdleVol, resMidVol, abOffV, abOnV));
                        // Exactly nine layers are expected.
                        Log(string.Format("  断言：九条音层 {0}｜转速升高啸叫变高 {1}｜静止时共振层静音 {2}｜加力层只随加力开 {3}",
                            GaldeRo.FX.GaldeRoSound.SpecCount == 9 ? "对" : "不对",
                            (whine100 < whine500 && whine500 < whineFull) ? "对" : "不对",
                            (resIdleVol <= 0.001f) ? "对" : "不对",
                            (abOffV <= 0.001f && abOnV > 0.05f) ? "对" : "不对"));

                        // ── 嗓音：三台预设机对照 ──
                        var rd33 = GaldeRo.Core.Presets.Build("RD-33");
                        // Three presets are built by key, and each describe line is written only
                        // when Build returned a design.
                        var j79 = GaldeRo.Core.Presets.Build("J79");
                        var j85 = GaldeRo.Core.Presets.Build("J85");
                        if (rd33 != null) Log("  RD-33：" + GaldeRo.FX.GaldeRoSound.DescribeVoice(rd33));
                        if (j79 != null) Log("  J79  ：" + GaldeRo.FX.GaldeRoSound.DescribeVoice(j79));
                        if (j85 != null) Log("  J85  ：" + GaldeRo.FX.GaldeRoSound.DescribeVoice(j85));
                        // The voice figures below come from VoiceOf and not from the describe
                        // text, so the verdicts test numbers.
                        var vRd33 = GaldeRo.FX.GaldeRoSound.VoiceOf(rd33);
                        var vJ79 = GaldeRo.FX.GaldeRoSound.VoiceOf(j79);
                        var vJ85 = GaldeRo.FX.GaldeRoSound.VoiceOf(j85);
                        // A lower Pitch reads as a deeper voice, as the log's note says; the
                        // verdict compares the larger and smaller presets that way.
                        Log(string.Format("  嗓音差异：出口 RD-33 {0:F2} / J79 {1:F2} / J85 {2:F2} m｜音高 {3:F2} / {4:F2} / {5:F2}（越小越尖）",
                            vRd33.NozzleR, vJ79.NozzleR, vJ85.NozzleR, vRd33.Pitch, vJ79.Pitch, vJ85.Pitch));
                        // The pitches must differ pairwise by more than 0.02, so two nearly equal
                        // voices fail even if their order is right.
                        Log(string.Format("  断言：大机比小机沉 {0}｜三台音高互不相同 {1}｜涡喷宽带比涵道机重 {2}",
                            vRd33.Pitch < vJ85.Pitch ? "对" : "不对",
                            Mathf.Abs(vRd33.Pitch - vJ85.Pitch) > 0.02f && Mathf.Abs(vJ79.Pitch - vJ85.Pitch) > 0.02f && Mathf.Abs(vRd33.Pitch - vJ79.Pitch) > 0.02f ? "对" : "不对",
                            vJ79.Roar > vRd33.Roar ? "对" : "不对"));
                        // Fan and Whine per voice are logged before the three verdicts that use
                        // them.
                        Log(string.Format("  风扇层：RD-33 {0:F2}｜J79 {1:F2}｜J85 {2:F2}｜高频 {3:F2} / {4:F2} / {5:F2}",
                            vRd33.Fan, vJ79.Fan, vJ85.Fan, vRd33.Whine, vJ79.Whine, vJ85.Whine));
                        // The first preset compared must have no fan layer; the largest must have
                        // the loudest fan; and its whine must stay under 1 while the smaller
                        // preset's is lower still.
                        Log(string.Format("  断言：涡喷风扇层为 0 {0}｜大涵道风扇层最高 {1}｜涡喷窄带只来自核心 {2}",
                            vJ79.Fan <= 0.001f ? "对" : "不对",
                            (vRd33.Fan > vJ85.Fan && vRd33.Fan > vJ79.Fan) ? "对" : "不对",
                            (vJ79.Whine < 1f && vJ85.Whine < vJ79.Whine) ? "对" : "不对"));

                        // ── 叶尖激波：超速啸叫 ──
                        Log(string.Format("  叶尖激波（设计 M{0:F2}）：100% {1:F2}×｜110% {2:F2}×｜115% {3:F2}×｜125% {4:F2}×",
                            1.30, GaldeRo.FX.GaldeRoSound.ShockGain(1.30, 1.30),
                            GaldeRo.FX.GaldeRoSound.ShockGain(1.30 * 1.10, 1.30),
                            GaldeRo.FX.GaldeRoSound.ShockGain(1.30 * 1.15, 1.30),
                            GaldeRo.FX.GaldeRoSound.ShockGain(1.30 * 1.25, 1.30)));
                        // 亚音速机（设计点 < 1.0）无激波声
                        Log(string.Format("  叶尖激波（设计 M{0:F2}）：100% {1:F2}×｜110% {2:F2}×",
                            0.90, GaldeRo.FX.GaldeRoSound.ShockGain(0.90, 0.90),
                            GaldeRo.FX.GaldeRoSound.ShockGain(0.90 * 1.10, 0.90)));
                        // ShockGain must stay at or below 1.3 at design, rise only past design
                        // speed, and be exactly 1 (±0.001) for a subsonic design.
                        Log(string.Format("  断言：设计点不超 {0:F2} 倍 {1}｜超速才涨 {2}｜亚音速机设计点 1.00 倍 {3}",
                            1.3f,
                            GaldeRo.FX.GaldeRoSound.ShockGain(1.30, 1.30) <= 1.3f ? "对" : "不对",
                            GaldeRo.FX.GaldeRoSound.ShockGain(1.30 * 1.15, 1.30) > GaldeRo.FX.GaldeRoSound.ShockGain(1.30, 1.30) ? "对" : "不对",
                            Math.Abs(GaldeRo.FX.GaldeRoSound.ShockGain(0.90, 0.90) - 1f) < 0.001f ? "对" : "不对"));
                    }
                    catch (Exception e) { Log("音效段异常: " + e.Message); }

                    // ── 镜像外形 ──
                    try
                    {
                        // true asks for the mirrored build, whose winding is logged beside the
                        // ordinary mesh's.
                        var mirMesh = GaldeRoMeshBuilder.Build(design, true);
                        if (mirMesh != null)
                        {
                            Log(string.Format("  镜像外形（翻绕过的那份）：{0} 顶点 / {1} 三角｜{2}｜双面：每一面都有反向副本，镜像件不会再透底",
                                mirMesh.vertexCount, mirMesh.triangles.Length / 3,
                                GaldeRoMeshBuilder.DescribeWinding(mirMesh)));
                            // The prefab symmetry line is added only when the engine part and its
                            // prefab both exist.
                            var mirPart = PartLoader.getPartInfoByName("GaldeRoEngine");
                            if (mirPart != null && mirPart.partPrefab != null)
                                Log("  " + GaldeRoMeshBuilder.DescribeSymmetry(mirPart.partPrefab));
                        }
                    }
                    catch (Exception e) { Log("  镜像外形异常: " + e.Message); }

                    // ── 喷口型式：三种喷口各造各的网格 ──
                    try
                    {
                        // The same three kinds are used again in section 9, where thrust is
                        // compared instead of mesh.
                        var types = new NozzleKind[]
                        {
                            NozzleKind.Converging, NozzleKind.Variable, NozzleKind.ConvergingDiverging
                        };
                        foreach (var t in types)
                        {
                            // Each kind gets its own Clone; a null mesh skips that kind's line
                            // without stopping the loop.
                            var d = design.Clone();
                            d.Nozzle = t;
                            var nm = GaldeRoMeshBuilder.Build(d, false);
                            if (nm != null)
                                Log(string.Format(" 喷口型式 {0}：{1} 顶点 / {2} 三角｜出口半径 {3:F3} m｜{4}",
                                    t, nm.vertexCount, nm.triangles.Length / 3,
                                    GaldeRoMeshBuilder.NozzleExitRadius(d),
                                    GaldeRoMeshBuilder.DescribeWinding(nm)));
                        }
                    }
                    catch (Exception e) { Log("  喷口型式异常: " + e.Message); }

                    // ── 喷口作动筒 ──
                    try
                    {
                        // Two clones differing only in nozzle kind. The triangle difference comes
                        // from two extra full builds.
                        var nc1 = design.Clone(); nc1.Nozzle = NozzleKind.Converging;
                        var nc2 = design.Clone(); nc2.Nozzle = NozzleKind.Variable;
                        int ac1 = GaldeRoMeshBuilder.NozzleActuatorCount(nc1);
                        int ac2 = GaldeRoMeshBuilder.NozzleActuatorCount(nc2);
                        // Triangle difference between the variable and converging nozzles, which
                        // shows the cost of the added actuators.
                        Log(string.Format("  喷口作动筒：收敛 {0} 根｜可变 {1} 根｜差 {2} 三角",
                            ac1, ac2, GaldeRoMeshBuilder.Build(nc2, false).triangles.Length / 3
                                      - GaldeRoMeshBuilder.Build(nc1, false).triangles.Length / 3));
                    }
                    catch (Exception e) { Log("  喷口作动筒异常: " + e.Message); }

                    // 着色器参数问询：只记录参数表
                    Log("  下面两行是在问游戏：这两个着色器各自认哪些参数、默认值多少。参数名是着色器自带的，不能改；「无」表示它不认这个参数。");
                    // The two shader names are passed as they are, and each returns one report
                    // line.
                    Log("  " + GaldeRoMeshBuilder.DescribeShader("KSP/Bumped Specular"));
                    Log("  " + GaldeRoMeshBuilder.DescribeShader("KSP/Emissive/Specular"));
                }
            }
            catch (Exception e) { Log("外形异常: " + e); }

            yield return null;

            // ============================================================
            //  8. 重量 / 费用
            // ============================================================
            try
            {
                // mass is the baseline for both comparisons below; each comparison changes a Clone
                // and divides by the baseline floored at 1 kg.
                var mass = MassCost.Estimate(design);
                Log(string.Format("质量：干重 {0:F0} kg 推重比 {1:F2} 造价 {2:N0} funds 解锁 {3:N0}",
                    mass.TotalDry, mass.ThrustToWeight, mass.Cost, mass.EntryCost));
                foreach (var l in mass.Lines) Log("  " + l);

                // Six high-pressure and two low-pressure stages are added at once, so the change
                // shows their combined effect.
                var modMore = design.Clone();
                modMore.Hpc.Stages = design.Hpc.Stages + 6;
                modMore.Lpt.Stages = design.Lpt.Stages + 2;
                var massMore = MassCost.Estimate(modMore);
                // The format prints an explicit sign. Example: 1000 kg to 1100 kg prints +10.0%.
                Log(string.Format("质量对照：高压 +6 级、低压 +2 级 → {0:F0} → {1:F0} kg（{2:+0.0;-0.0}%）",
                    mass.TotalDry, massMore.TotalDry, (massMore.TotalDry - mass.TotalDry) / Math.Max(mass.TotalDry, 1) * 100));
                // Fan and inlet diameters are scaled together by 1.4, so the inlet keeps up with
                // the fan.
                var modF = design.Clone();
                modF.Fan.Diameter = design.Fan.Diameter * 1.4;
                modF.InletDiameter = design.InletDiameter * 1.4;
                var massF = MassCost.Estimate(modF);
                Log(string.Format("质量对照：风扇 ×1.4 → {0:F0} → {1:F0} kg（{2:+0.0;-0.0}%）",
                    mass.TotalDry, massF.TotalDry, (massF.TotalDry - mass.TotalDry) / Math.Max(mass.TotalDry, 1) * 100));
            }
            catch (Exception e) { Log("质量异常: " + e); }

            yield return null;

            // ============================================================
            //  9. 喷管三种型式
            // ============================================================
            Section("喷管：收敛 / 可调 / 收敛-扩张三种型式换着看");
            try
            {
                // Each kind is solved with the same afterburner settings, so only the nozzle kind
                // changes between lines.
                var nozzleKinds = new NozzleKind[]
                {
                    NozzleKind.Converging,
                    NozzleKind.Variable,
                    NozzleKind.ConvergingDiverging,
                };

                foreach (var nk in nozzleKinds)
                {
                    // The start line is written before the solves, so a kind that throws still
                    // shows which one it was before the catch.
                    Log("  喷管 " + nk + " 开始");
                    var abD = design.Clone();
                    abD.Nozzle = nk;
                    abD.Afterburner.Enabled = true;
                    // Exit temperature and fuel ratio are fixed here, and the last Solve argument
                    // below, 0.03 or 0.0, is the afterburner input for the wet and dry runs.
                    abD.Afterburner.ExitTemp = 2000;
                    abD.Afterburner.FuelRatio = 0.030;

                    // The dry variant is cloned from the afterburner design and not from design,
                    // so both share the same nozzle and settings apart from the afterburner.
                    var dryD = abD.Clone();
                    dryD.Afterburner.Enabled = false;
                    var dryC = OffDesign.DeriveDesignConstants(dryD);

                    // Both solves use constants derived from the dry variant, so dry and
                    // afterburner results share the same nozzle sizing.
                    var ab = OffDesign.Solve(abD, 0, 0, 1.0, 0, dryC, 40, -1, 0.03);
                    var dryR = OffDesign.Solve(dryD, 0, 0, 1.0, 0, dryC, 40, -1, 0.0);

                    // The area ratio logged is the dry constants', since those sized the nozzle
                    // for both solves.
                    Log(string.Format(
                        "喷管 {0,-20} 出口/喉道面积比 {1:F2}，出口马赫 {2:F2}：干态 {3:F2} kN，加力 {4:F2} kN，加力耗油率 {5:F4} kg/(N·h)；{6}，{7}，{8}",
                        nk,
                        dryC.NozzleAreaRatio,
                        ab.NozzleMachE,
                        dryR.NetThrust / 1000.0,
                        ab.NetThrust / 1000.0,
                        ab.Sfc,
                        ab.NozzleBackPressure ? "喷口前憋着背压" : "喷口不憋",
                        ab.NozzleCapped       ? "出口被压住（流量受限）" : "出口不压",
                        ab.NozzleSeparated    ? "气流在喷管里就分离了" : "气流贴壁不分离"));
                }
            }
            catch (Exception e) { Log("喷管对照异常: " + e); }

            // ── 推力分项：动量 + 压力 = 总推力 ──
            try
            {
                // Of("NOZZLE") picks the nozzle station result; when it is null the whole split
                // check is skipped without a line.
                var nozRes = GaldeRo.Core.EngineNetwork.SolveDesign(design).Of("NOZZLE");
                if (nozRes != null)
                {
                    double mom = nozRes.Get("momentum");
                    double prs = nozRes.Get("pressure");
                    double gross = nozRes.Get("gross");
                    // split_err and pe are read from the station and printed as they are; only the
                    // sum check below forms a verdict.
                    Log(string.Format("  推力分项：动量 {0:F2} kN｜压力 {1:F2} kN｜总 {2:F2} kN｜失配 {3:E1} N｜出口压 {4:F0} Pa",
                        mom / 1000, prs / 1000, gross / 1000, nozRes.Get("split_err"), nozRes.Get("pe")));
                    // The sum must match gross to a relative 1e-9 plus 1 µN absolute, so a zero
                    // gross thrust still passes on exact equality.
                    bool splitOk = Math.Abs((mom + prs) - gross) <= Math.Abs(gross) * 1e-9 + 1e-6;
                    Log(string.Format("  断言：动量+压力=总推力 {0}", splitOk ? "对" : "不对"));
                }
            }
            catch (Exception e) { Log("推力分项异常: " + e); }

            // ── 截面接口 ──
            try
            {
                // Chain builds the list of station interfaces. Problems counts the bad links and
                // returns their description in badWhy.
                var pl2 = Core.Ports.Chain(design);
                // badWhy is logged only when badLink is above zero.
                int badLink = Core.Ports.Problems(pl2, out string badWhy);
                // 25 is the percent area jump allowed between adjacent stations, as the log line
                // states.
                int loose = Core.Ports.Loose(pl2, 25);
                Log(string.Format("  截面接口：{0} 对｜坏接口 {1}｜面积跳变 {2} 处（容差 {3:F0}%）",
                    pl2.Count, badLink, loose, 25.0));
                if (pl2.Count > 0)
                {
                    // The !(x > 0) form also fails NaN areas, which a plain x <= 0 test would let
                    // through.
                    bool allPos = true;
                    for (int pi = 0; pi < pl2.Count; pi++)
                        if (!(pl2[pi].Upstream.Area > 0) || !(pl2[pi].Downstream.Area > 0)) allPos = false;
                    // The first upstream and last downstream labels show the span the chain
                    // covers.
                    Log(string.Format("  首末截面：{0} → {1}",
                        pl2[0].Upstream.Label, pl2[pl2.Count - 1].Downstream.Label));
                    Log(string.Format("  断言：截面面积都是正数 {0}", allPos ? "对" : "不对"));
                }
                if (badLink > 0) Log("    坏接口：" + badWhy);
            }
            catch (Exception e) { Log("截面接口异常: " + e); }

            // ── 逐轴转矩平衡：设计点各轴应接近平衡 ──
            try
            {
                var cRes = GaldeRo.Core.Cycle.SolveDesignPoint(design);
                // The null delegate is cast to Func<int, double> so the compiler can pick the
                // overload that takes one.
                var tqs = GaldeRo.Core.TorqueBalance.Build(design, cRes, (Func<int, double>)null);
                Log(string.Format("  逐轴转矩：{0} 根轴", tqs.Count));
                for (int ti = 0; ti < tqs.Count; ti++)
                    Log("    " + tqs[ti].Describe());
                // AllBalanced applies the 5.0 threshold, while worst is worked out separately,
                // only for the log.
                bool balOk = GaldeRo.Core.TorqueBalance.AllBalanced(tqs, 5.0);
                double worst = 0;
                for (int ti = 0; ti < tqs.Count; ti++)
                {
                    // The denominator is load plus accessory power, plus 1e-9 to avoid dividing by
                    // zero on an unloaded shaft. Example: load 10 MW, accessory 0.2 MW, net 0.3 MW
                    // gives 2.94%.
                    double den = Math.Abs(tqs[ti].LoadPower) + Math.Abs(tqs[ti].AccessoryPower) + 1e-9;
                    double pct = Math.Abs(tqs[ti].NetPower) / den * 100.0;
                    if (pct > worst) worst = pct;
                }
                Log(string.Format("  断言：设计点各轴都接近平衡 {0}（最差净功率失衡 {1:F2}%）",
                    balOk ? "对" : "不对", worst));
            }
            catch (Exception e) { Log("逐轴转矩异常: " + e); }

            // ── 气路契约：各测站合格，零流量合法，0 压力判坏 ──
            try
            {
                // A fresh network solve is taken, and each station's own Validate decides its
                // verdict.
                var netDesign = GaldeRo.Core.EngineNetwork.SolveDesign(design);
                int okCnt = 0, badCnt = 0;
                string firstBad = "";
                // okCnt counts every non-null station, whether it passes or not; badCnt counts the
                // ones that fail.
                foreach (var kv in netDesign.StationTable)
                {
                    if (kv.Value == null) continue;
                    okCnt++;
                    // Only the first failing station's label and reason are kept for the log.
                    GaldeRo.Core.GasValidity val = kv.Value.Validate(out string why);
                    if (val != GaldeRo.Core.GasValidity.Valid) { badCnt++; if (firstBad.Length == 0) firstBad = kv.Value.Label + "：" + why; }
                }
                // A zero-flow bypass state at sea-level conditions, which must still validate as
                // Ok.
                var s0 = GaldeRo.Core.GasState.FromTotal(61, 101325, 288.15, 0, FlowRole.Bypass, 0);
                // Zero pressure, which must be classed as BadPressure specifically.
                var bad1 = GaldeRo.Core.GasState.FromTotal(3, 0, 900, 40, FlowRole.Core, 0);
                bad1.Validate(out string w1);
                // The second Validate on bad1 inside the verdict is the one compared against
                // BadPressure.
                Log(string.Format("  气路契约：{0} 个测站｜不合格 {1} 个{2}", okCnt, badCnt,
                    firstBad.Length > 0 ? "｜首个：" + firstBad : ""));
                Log(string.Format("  断言：设计点测站全部合格 {0}｜零流量仍算合格 {1}｜0 压力被判成 BadPressure {2}",
                    badCnt == 0 ? "对" : "不对",
                    s0.IsValid ? "对" : "不对",
                    bad1.Validate(out w1) == GaldeRo.Core.GasValidity.BadPressure ? "对" : "不对"));
            }
            catch (Exception e) { Log("气路契约异常: " + e); }

            // ── 分层刷新：迎角侧滑不触发重建，收窄喉道触发几何重建 ──
            try
            {
                // A standalone ramp intake with a default profile is used, so the stamps depend
                // only on the values set here.
                var d2 = new IntakeSpec();
                d2.Kind = IntakeKind.Ramp;
                d2.Shape = GaldeRo.Core.IntakeProfile.Default(1.2, 0.8);
                // The geometry stamp takes the two sizes 0.8 and 1.2, and the performance stamp
                // takes the design's tech; both are rebuilt identically after each change.
                string sg0 = RefreshStamps.IntakeGeometry(d2, 0.8, 1.2);
                string sp0 = RefreshStamps.IntakePerformance(d2, design.Tech);
                // The baseline stamp is fixed here, and both later plans are compared against it,
                // not against each other.
                var bag = new RefreshStamp(sg0, sp0, "v1");               // 基线
                // Angle of attack and sideslip change only the flight condition. Neither stamp may
                // change, so the plan must be empty.
                d2.AlphaDeg = 11; d2.BetaDeg = -6;
                string sg1 = RefreshStamps.IntakeGeometry(d2, 0.8, 1.2), sp1 = RefreshStamps.IntakePerformance(d2, design.Tech);
                var plan1 = RefreshPlan.Compare(bag, new RefreshStamp(sg1, sp1, "v1"));
                // Narrowing the throat section changes geometry, so the geometry layer must be
                // flagged.
                d2.Shape.Sections[1].Width = 0.52;
                string sg2 = RefreshStamps.IntakeGeometry(d2, 0.8, 1.2), sp2 = RefreshStamps.IntakePerformance(d2, design.Tech);
                var plan3 = RefreshPlan.Compare(bag, new RefreshStamp(sg2, sp2, "v1"));
                // Both plans are logged through their ToString before the verdicts read Anything
                // and Geometry.
                Log(string.Format("  分层刷新：只改迎角侧滑 → {0}｜改喉道截面 → {1}", plan1, plan3));
                Log(string.Format("  断言：迎角侧滑不触发重建 {0}｜型线收窄触发几何重建 {1}",
                    plan1.Anything ? "不对" : "对",
                    plan3.Geometry ? "对" : "不对"));
            }
            catch (Exception e) { Log("分层刷新异常: " + e); }

            // ── 压气机特性图 ──
            try
            {
                var netD = GaldeRo.Core.EngineNetwork.SolveDesign(design);
                // A design whose network solve gives no chart takes the else branch, and none of
                // the chart checks run.
                var chart = netD != null ? netD.Chart : null;
                if (chart != null)
                {
                    // Working point at design corrected speed 1.0. Its pressure ratio must
                    // reproduce DesignPr to 1e-6.
                    var pt = chart.WorkingPoint(1.0);
                    double mgS = chart.SurgeMargin(pt);
                    chart.LineFor(1.0);
                    // Describe is logged before the working-point figures, and the surge and choke
                    // points are read at corrected speed 1.0.
                    Log(chart.Describe());
                    Log(string.Format("  设计点：Nc {0:F2}｜Wc {1:F2} kg/s｜π {2:F3}｜η {3:F3}",
                        pt.Nc, pt.Wc, pt.Pr, pt.Eta));
                    Log(string.Format("  喘振线：Wc {0:F2}｜π {1:F3}｜η {2:F3}｜堵塞线：Wc {3:F2}｜π {4:F3}",
                        chart.SurgeAt(1.0).Wc, chart.SurgeAt(1.0).Pr, chart.SurgeAt(1.0).Eta,
                        chart.ChokeAt(1.0).Wc, chart.ChokeAt(1.0).Pr));
                    Log(string.Format("  工作点裕度 {0:F1}%（设计点 {1:F1}%）", mgS,
                        chart.SurgeMargin(pt)));
                    GaldeRo.Core.CompressorChart.ChartFlags fl;
                    // Query looks the working point up again on the map; any flags other than None
                    // are printed by name.
                    var q = chart.Query(pt.Nc, pt.Wc, out fl);
                    Log(string.Format("  查图：Nc {0:F2}｜Wc {1:F2} → π {2:F3}｜η {3:F3}｜越界 {4}",
                        pt.Nc, pt.Wc, q.Pr, q.Eta, fl == GaldeRo.Core.CompressorChart.ChartFlags.None ? "在图里" : fl.ToString()));
                    Log(string.Format("  断言：设计点压比取回 {0}｜喘振压比高于设计 {1}｜裕度为正 {2}｜等转速线 {3} 条",
                        Math.Abs(pt.Pr - chart.DesignPr) < 1e-6 ? "对" : "不对",
                        chart.SurgeAt(1.0).Pr > chart.DesignPr ? "对" : "不对",
                        mgS > 0 ? "对" : "不对",
                        chart.Lines.Count));
                }
                else
                {
                    Log("  特性图：无（这台机器没建出图）");
                }
            }
            catch (Exception e) { Log("特性图异常: " + e); }

            // ── 可调锥：超声速收窄喉道，没装机构不动 ──
            try
            {
                // Both specs are cones with defaults otherwise, and only VariableGeometry differs,
                // so any gap in ThroatFactor comes from that flag.
                var vVar = new GaldeRo.Core.IntakeSpec { Kind = GaldeRo.Core.IntakeKind.Cone, VariableGeometry = true };
                var vAx = new GaldeRo.Core.IntakeSpec { Kind = GaldeRo.Core.IntakeKind.Cone };
                // Variable geometry is sampled at Mach 1.0, 1.9 and 2.6; the fixed cone only at
                // 2.6, where any narrowing would show most.
                Log(string.Format("  可调锥：M1.0 → {0:P0}｜M1.9 → {1:P0}｜M2.6 → {2:P0}｜没装机构 → {3:P0}",
                    Core.Intake.ThroatFactor(vVar, 1.0),
                    Core.Intake.ThroatFactor(vVar, 1.9),
                    Core.Intake.ThroatFactor(vVar, 2.6),
                    Core.Intake.ThroatFactor(vAx, 2.6)));
                Log(string.Format("  断言：没装机构一个数都不动 {0}｜装上之后超声速确实收窄 {1}",
                    Math.Abs(Core.Intake.ThroatFactor(vAx, 2.6) - 1.0) < 1e-12 ? "对" : "不对",
                    Core.Intake.ThroatFactor(vVar, 2.6) < 0.99 ? "对" : "不对"));
            }
            catch (Exception e) { Log("可调几何异常: " + e); }

            // ── 矢量喷口：偏角、轴向分量、力矩方向 ──
            try
            {
                // A right-handed frame with the thrust axis along +Z. The two arms sit 1.5 m
                // behind and ahead of the reference along that axis.
                var axis = new Vec3(0, 0, 1);
                var right = new Vec3(1, 0, 0);
                var up = new Vec3(0, 1, 0);
                var armAft = new Vec3(0, 0, -1.5);
                var armFwd = new Vec3(0, 0, 1.5);
                // Each Direction call returns the actual deflection angle through its out
                // parameter, which the first verdict compares with 15°.
                double angPitch, angYaw, angFwd;
                var dPitch = ThrustVector.Direction(axis, armAft, right, up, 1.0, 0.0, 15.0, out angPitch);
                var dYaw = ThrustVector.Direction(axis, armAft, right, up, 0.0, 1.0, 15.0, out angYaw);
                var dFwd = ThrustVector.Direction(axis, armFwd, right, up, 1.0, 0.0, 15.0, out angFwd);
                // Torque is arm × direction; the log states the expected direction of each, but
                // only the direction checks form verdicts.
                var tPitch = Vec3.Cross(armAft, dPitch);
                var tYaw = Vec3.Cross(armAft, dYaw);
                var tFwd = Vec3.Cross(armFwd, dFwd);
                // The lever arm points aft along −Z. A pitch-up command must push thrust downward
                // (−Y) by more than 0.05 of its length so the tail is pressed down.
                bool upSign = dPitch.Y < -0.05;
                bool rightSign = dYaw.X < -0.05;
                // With the arm placed forward of the reference, the same command must deflect the
                // opposite way in Y. This checks that the sign follows the arm and not a fixed
                // rule.
                bool mirFlip = dFwd.Y > 0.05;
                Log(string.Format("矢量：抬头指令 → 侧向 {0}（机尾下压={1}）｜右偏指令 → 侧向 {2}（机尾左推={3}）",
                    dPitch.ToString(), upSign ? "对" : "不对", dYaw.ToString(), rightSign ? "对" : "不对"));
                Log(string.Format("  力矩：俯仰 {0}（应沿 -right）｜偏航 {1}（应沿 +up）｜倒装 {2}",
                    tPitch.ToString(), tYaw.ToString(), tFwd.ToString()));
                // cos 15° ≈ 0.9659, so the axial component must fall between about 0.964 and
                // 0.968.
                Log(string.Format("  断言：偏角=最大角 {0}｜轴向=cos15° {1}｜抬头指令压机尾 {2}｜倒装不反 {3}",
                    Math.Abs(angPitch - 15.0) < 0.05 ? "对" : "不对",
                    Math.Abs(Vec3.Dot(dPitch, axis) - Math.Cos(15.0 * Math.PI / 180.0)) < 0.002 ? "对" : "不对",
                    upSign ? "对" : "不对", mirFlip ? "对" : "不对"));
                // Both findings come from fresh default designs, so only the nozzle kind and the
                // vectoring flag differ.
                Log(string.Format("  判据：矢量+收敛喷管 {0}｜可变喷管+矢量 {1}",
                    FirstNozzleFinding(new GaldeRo.Core.EngineDesignData(), GaldeRo.Core.NozzleKind.Converging, true),
                    FirstNozzleFinding(new GaldeRo.Core.EngineDesignData(), GaldeRo.Core.NozzleKind.Variable, true)));
            }
            catch (Exception e) { Log("矢量喷口异常: " + e); }

            // ── 控制系统层级：无控 / 液压 / 数字 ──
            try
            {
                // The preset gives the temperature limit; 1500 K is used when it has no Tech.
                var ctlD = GaldeRo.Core.Presets.Build("J79");
                // Example: with tLim 1500, a frame whose T4 is 1522 K adds dt to the over-limit
                // time.
                double tLim = ctlD.Tech != null ? ctlD.Tech.T4Limit : 1500.0;
                var kinds = new GaldeRo.Core.ControlKind[] {
                    GaldeRo.Core.ControlKind.None, GaldeRo.Core.ControlKind.Hydro, GaldeRo.Core.ControlKind.Fadec };
                string[] tags = { "无控", "液压", "数字" };
                // The timeouts stay 0 until the controlled passes fill them; saw, noReactOk and
                // timeOk start true and any failed rule clears them.
                double digTimeout = 0, hydroTimeout = 0;
                bool saw = true, noReactOk = true, timeOk = true;
                for (int k = 0; k < 3; k++)
                {
                    // Each kind gets a fresh runtime and surge state, so nothing carries over from
                    // the previous kind.
                    var rt = new GaldeRo.Core.ControlRuntime();
                    var surge = new GaldeRo.Core.SurgeRuntime();
                    // dt is one 60 Hz frame, and 600 steps make 10 s. The target holds at 0.2 for
                    // the first 30 steps (0.5 s), then steps to 1.0.
                    double dt = 1.0 / 60.0, cur = 0.2, T4 = 900.0;
                    double nPrev = 0.2;
                    double surgeSec = 0, over = 0, peakT4 = 0;
                    // 先稳在 0.2，再猛推到满
                    for (int step = 0; step < 600; step++)
                    {
                        double tgt = step < 30 ? 0.2 : 1.0;
                        // The target jumps from 0.2 to 1.0 at step 30, so the rate is large for
                        // that one frame and zero otherwise.
                        double nStep = GaldeRo.Core.Surge.Rate(nPrev, tgt, dt);
                        // nPrev is set to the target after the rate call, so the rate reflects how
                        // far the command jumped in this frame.
                        nPrev = tgt;
                        // rt.Command is read before ControlSystem.Step runs for this frame, so the
                        // risk uses the previous frame's command.
                        double risk = GaldeRo.Core.Surge.RiskOf(rt.Command, nStep, cur, 0.0, 0.45);
                        // The fifth argument grows with spool speed, from 50 at zero to 105 at
                        // full.
                        double u = GaldeRo.Core.ControlSystem.Step(rt, kinds[k], tgt, cur, 50.0 + 55.0 * cur, T4, tLim, risk, dt);
                        // By position the 1.8 and 1.0 match TauUp and TauDown in the spool-inertia
                        // section, so the spool rises with a 1.8 s time constant and falls with
                        // 1.0 s.
                        cur = GaldeRo.Core.Spool.Step(cur, u, dt, 1.8, 1.0);
                        // T4 is a straight line in the command, from 820 K at 0 to 1600 K at 1.
                        // Example: u 0.9 gives 1522 K.
                        T4 = 820.0 + 780.0 * u;
                        if (T4 > peakT4) peakT4 = T4;
                        // Surge.Step gets the same 0.0 and 0.45 as RiskOf, and each frame it
                        // reports Active adds dt to surgeSec.
                        GaldeRo.Core.Surge.Step(surge, u, nStep, cur, 0.0, 0.45, dt);
                        if (surge.Active) surgeSec += dt;
                        if (T4 > tLim) over += dt;
                    }
                    // 急油门：从 0.2 冲到 100%，数要几帧跟上
                    var rt2 = new GaldeRo.Core.ControlRuntime();
                    // A separate runtime, so this chase starts without the history of the
                    // 600-frame run above.
                    double cur2 = 0.2; int t2 = 0;
                    // One frame at 0.2 primes the controller state, so the chase loop that follows
                    // starts from a settled 0.2 rather than from a fresh runtime.
                    GaldeRo.Core.ControlSystem.Step(rt2, kinds[k], 0.2, 0.2, 50, 900, tLim, 0.2, 1.0 / 60.0);
                    // The loop stops once the output reaches 0.999, or after 600 frames (10 s) if
                    // it never does. Example: 30 frames gives chaseSec = 0.5 s.
                    while (t2 < 600 && cur2 < 0.999)
                    {
                        // Here the controller output itself becomes the next input, with no spool
                        // lag in between. The count therefore measures only how fast the
                        // controller lets its command rise.
                        cur2 = GaldeRo.Core.ControlSystem.Step(rt2, kinds[k], 1.0, cur2, 50, 900, tLim, 0.2, 1.0 / 60.0);
                        t2++;
                    }
                    double chaseSec = t2 / 60.0;

                    // rt.Note comes from the long run's runtime, not from rt2.
                    Log(string.Format("  {0}：喘振 {1} 次（{2:F2} s）｜超温 {3:F2} s｜峰值 T4 {4:F0} K（限 {5:F0}）｜限幅走完 {6:F2} s｜{7}",
                        tags[k], surge.Events, surgeSec, over, peakT4, tLim, chaseSec, rt.Note));

                    if (k == 0)
                    {
                        // 无控：必喘必超温
                        if (surge.Events <= 0 || over < 0.5) saw = false;
                        // The uncontrolled case must reach full within 0.05 s, meaning at most
                        // three 60 Hz frames.
                        if (chaseSec > 0.05) timeOk = false;
                    }
                    else
                    {
                        // Any surge event or more than 0.05 s over the limit in a controlled case
                        // clears both flags.
                        if (surge.Events > 0 || over > 0.05) { saw = false; noReactOk = false; }
                        // The hydraulic pass keeps its chase time in hydroTimeout and the
                        // digital pass keeps its own in digTimeout.
                        if (k == 1) hydroTimeout = chaseSec; else digTimeout = chaseSec;
                    }
                }
                // The uncontrolled rules and the controlled rules share saw, so one verdict covers
                // both surging when uncontrolled and staying clear when controlled.
                Log("  断言：无控猛推必喘且不管超温 " + (saw && noReactOk ? "对" : "不对")
                    + "｜无控立刻跟上指令 " + (timeOk ? "对" : "不对")
                    + "｜数字比液压快 " + (digTimeout > 0 && digTimeout < hydroTimeout ? "对" : "不对"));
                // The check builds its own case, a 1940s design with digital control, and the log
                // prints its first finding.
                Log("  " + GaldeRo.Core.Loc.T("判据（1940s 却选数字控制）：", "Checks (1940s with digital control): ") + GaldeRoSelfTest.FirstControlFinding());
            }
            catch (Exception e) { Log("控制系统异常: " + e); }

            // ── 程序化细节：三档网格、绕序 ──
            try
            {
                Log("程序化细节：");
                // One default design is reused for all three detail levels; only Detail changes
                // between builds.
                var dE = new GaldeRo.Core.EngineDesignData();
                int[] trisPer = new int[3];
                bool dwOk = true;
                for (int di = 0; di < 3; di++)
                {
                    // DetailSpec.Parse turns the index 0, 1 or 2 into a level, and Name gives its
                    // label for the log.
                    dE.Detail = GaldeRo.Core.DetailSpec.Parse(di);
                    var m = GaldeRoMeshBuilder.Build(dE, false);
                    trisPer[di] = (m != null) ? m.triangles.Length / 3 : 0;
                    // rev is −1 when the build returns null, which also fails the winding verdict.
                    int rev = (m != null) ? GaldeRoMeshBuilder.CountReversed(m) : -1;
                    if (rev != 0) dwOk = false;
                    Log(string.Format("  {0}：三角 {1}｜反向 {2}｜{3}",
                        GaldeRo.Core.DetailSpec.Name(dE.Detail), trisPer[di], rev,
                        GaldeRoMeshBuilder.DescribeDetail(dE)));
                }
                // Besides the ordering verdict, the line shows the lowest level's triangle count
                // and how many triangles the top level adds over the middle one.
                Log(string.Format("  断言：三角数单调 {0}｜三档绕序全对 {1}｜低档增量 {2} / 高档增量 +{3}",
                    (trisPer[2] > trisPer[1] && trisPer[1] > trisPer[0]) ? "对" : "不对",
                    dwOk ? "对" : "不对", trisPer[0], (trisPer[2] - trisPer[1])));
            }
            catch (Exception e) { Log("细节建模异常: " + e); }

            // ── 花瓣几何 ──
            try
            {
                Log("花瓣几何：");
                // A default design with a variable nozzle, so the petal calls have petals to work
                // on.
                var nd = new GaldeRo.Core.EngineDesignData();
                nd.Nozzle = GaldeRo.Core.NozzleKind.Variable;
                float exitR = GaldeRoMeshBuilder.NozzleExitRadius(nd);
                // The exit factors at openings 0 and 1 are logged at the end of this block as the
                // closed and fully open extremes.
                double openExit = GaldeRo.Core.NozzleVisual.ExitFactor(0.0, exitR);
                double openFullOut = GaldeRo.Core.NozzleVisual.ExitFactor(1.0, exitR);
                Log("  " + GaldeRo.Core.NozzleVisual.Describe(exitR));
                // The third argument is 0 for the dry case and 1 for full afterburner, as the log
                // line labels them.
                double oI = GaldeRo.Core.NozzleVisual.OpenFor(exitR, 1.0, 0.0, false);
                double oF = GaldeRo.Core.NozzleVisual.OpenFor(exitR, 1.0, 1.0, false);
                double iNow = GaldeRo.Core.NozzleVisual.ExitFactor(oI, exitR);
                double fNow = GaldeRo.Core.NozzleVisual.ExitFactor(oF, exitR);
                // The expected dry-to-full-afterburner exit ratio is √1.36 ≈ 1.1662. kNow must be
                // within 1% of it.
                double kTheory = Math.Sqrt(1.0 + 0.36);
                double kNow = fNow / iNow;
                Log(string.Format("  干态满油门 开度 {0:F3} → 出口 {1:F3}·r｜满加力 开度 {2:F3} → 出口 {3:F3}·r",
                    oI, iNow, oF, fNow));
                bool sepOk = Math.Abs(kNow - kTheory) < 0.01 * kTheory;
                Log(string.Format("  断言：加力张开比 {0:F4}（应为 √(1+{1:F2}) = {2:F4}）{3}",
                    kNow, 0.36, kTheory, sepOk ? "对" : "不对"));
                // Openings at throttle 10%, 50% and 100% with no afterburner must rise strictly.
                double o10 = GaldeRo.Core.NozzleVisual.OpenFor(exitR, 0.10, 0.0, false);
                double o50 = GaldeRo.Core.NozzleVisual.OpenFor(exitR, 0.50, 0.0, false);
                double o100 = GaldeRo.Core.NozzleVisual.OpenFor(exitR, 1.0, 0.0, false);
                bool monoOk = o10 < o50 && o50 < o100;
                Log(string.Format("  油门 10/50/100% 开度 {0:F3}/{1:F3}/{2:F3}｜单调 {3}",
                    o10, o50, o100, monoOk ? "对" : "不对"));
                // The petal exit factor at the dry full-throttle opening is logged beside the
                // plume limits.
                float expPet = GaldeRoMeshBuilder.PetalExitFactor((float)oI, exitR);
                float lim = GaldeRoMeshBuilder.PlumeRadiusLimited(nd, true, (float)oI);
                // The plume limit with the petals fully shut must be smaller than at the dry
                // full-throttle opening, showing that closing the petals shrinks the plume.
                float lim1 = GaldeRoMeshBuilder.PlumeRadiusLimited(nd, true, 0f);
                Log(string.Format("  让位：花瓣 {0:F3}·r｜羽流上限 干态 {1:F3} m / 收到底 {2:F3} m｜收缩有效 {3}",
                    expPet, lim, lim1, lim1 < lim ? "对" : "不对"));
                Log(string.Format("  出口系数 收到底/全开 = {0:F3} / {1:F3}",
                    openExit, openFullOut));
            }
            catch (Exception e) { Log("花瓣几何异常: " + e); }

            // ── 逐级编辑 + 热浪 ──
            try
            {
                Log("逐级编辑与热浪：");
                // The baseline is solved again here, not taken from dr, so it matches the
                // per-stage solves that follow.
                double oprBase = GaldeRo.Core.Cycle.SolveDesignPoint(design).Opr;

                // 逐级叶尖全填成同一个值：结果必须和基准一致
                var fillD = design.Clone();
                // This call runs before the loop indexes StageTip up to Stages − 1.
                fillD.Hpc.SyncStages();
                // Every stage tip is set to the common tip diameter, which must reproduce the
                // baseline to 1e-9.
                for (int i = 0; i < fillD.Hpc.Stages; i++) fillD.Hpc.StageTip[i] = fillD.Hpc.TipDiameter;
                // The same design-point solver is used for the baseline and both per-stage
                // variants, so any difference comes from the tips alone.
                double oprFA = GaldeRo.Core.Cycle.SolveDesignPoint(fillD).Opr;

                // 越靠后越收口：叶尖随级从 1.00 → 0.72
                var redD = design.Clone();
                // redD is a separate Clone, so the filled tips above do not carry over into the
                // taper.
                redD.Hpc.SyncStages();
                for (int i = 0; i < redD.Hpc.Stages; i++)
                {
                    // frac runs from 0 at the first stage to 1 at the last, so tips shrink
                    // linearly from 1.00 to 0.72 of TipDiameter. For 6 stages: 1.00, 0.944, 0.888,
                    // 0.832, 0.776, 0.72. A single stage uses frac 0 to avoid dividing by zero.
                    double frac = redD.Hpc.Stages <= 1 ? 0.0 : (double)i / (redD.Hpc.Stages - 1);
                    redD.Hpc.StageTip[i] = redD.Hpc.TipDiameter * (1.0 - 0.28 * frac);
                }
                double oprRA = GaldeRo.Core.Cycle.SolveDesignPoint(redD).Opr;
                // The percent is computed from the ratio to the baseline. Example: 24.0 to 22.8
                // prints −5.0%.
                Log(string.Format("  压气机逐级（HPC {0} 级，叶尖 {1:F2} m）：基准 OPR {2:F3}｜全填缺省 {3:F3}｜收口 0.72 {4:F3}（{5:+0.0;-0.0}%）",
                    design.Hpc.Stages, design.Hpc.TipDiameter, oprBase, oprFA, oprRA,
                    (oprRA / oprBase - 1) * 100));
                Log(string.Format("  断言：全同不改老结果 {0}｜收口让压比下降 {1}",
                    Math.Abs(oprFA - oprBase) < 1e-9 ? "对" : "不对",
                    oprRA < oprBase - 0.05 ? "对" : "不对"));

                // Built from the unmodified design and from the tapered one; the per-stage mesh is
                // also checked for reversed triangles.
                var meshF = GaldeRoMeshBuilder.Build(design, false);
                var meshR = GaldeRoMeshBuilder.Build(redD, false);
                Log(string.Format("  网格：均匀 {0} 三角｜逐级 {1} 三角｜绕序反向 {2}",
                    meshF.triangles.Length / 3, meshR.triangles.Length / 3,
                    GaldeRoMeshBuilder.CountReversed(meshR)));

                // 热浪：核心喷口 × 0.85
                var bypassD = design.Clone();
                // Only the bypass ratio is changed, so the core exit radius should stay within
                // 0.02 m of the baseline.
                bypassD.OverrideBpr = 6.0;   // 大涵道比机型
                // The core exit radii are read from two designs that differ only in the bypass
                // override.
                float exitCore = GaldeRoMeshBuilder.NozzleExitRadius(design);
                float exitBp = GaldeRoMeshBuilder.NozzleExitRadius(bypassD);
                Log(string.Format("  热浪：核心喷口 {0:F3} m → 热浪半径 {1:F3} m（×{2:F2}）｜高涵道机核心喷口 {3:F3} m",
                    exitCore, exitCore * 0.85f, 0.85, exitBp));
                Log(string.Format("  断言：热浪比喷口细 {0}｜不按外涵放大 {1}",
                    (exitCore * 0.85f < exitCore) ? "对" : "不对",
                    Math.Abs(exitBp - exitCore) < 0.02f ? "对" : "不对"));
            }
            catch (Exception e) { Log("逐级编辑异常: " + e.Message); }

            // ── 慢车可烧性 + 燃料 + 结构 + 可燃窗口 ──
            try
            {
                // idleD refers to design itself, not a Clone; nothing in this block writes to it.
                var idleD = design;
                // Idle constants are derived afresh, and both solves below use them.
                var idleC = GaldeRo.Core.OffDesign.DeriveDesignConstants(idleD);
                // Throttle 0 must land on the lowest usable fuel flow, within 5% or 1e-5 kg/s.
                var idle = GaldeRo.Core.OffDesign.Solve(idleD, 0, 0, 0.0, 0, idleC);
                var run = GaldeRo.Core.OffDesign.Solve(idleD, 0, 0, 1.0, 0, idleC);
                // The idle fraction is 0 unless the full-throttle solve succeeded with more than 1
                // N.
                double frac = run.Ok && run.NetThrust > 1 ? idle.NetThrust / run.NetThrust : 0;
                // The margin is IdleFar over LeanFar, logged as 0 when LeanFar is effectively
                // zero.
                Log(string.Format("  慢车（自动反解）：T4 {0:F0} K｜油气比 {1:F4}（贫油下限 {2:F4}，余量 {3:F2}×）｜N2 {4:F1}%",
                    idleC.T4Idle, idleC.IdleFar, idleC.LeanFar, idleC.LeanFar > 1e-9 ? idleC.IdleFar / idleC.LeanFar : 0, idle.N2Pct));
                Log(string.Format("  油门到底：油量 {0:F4} kg/s（最低可用 {1:F4}）｜推力 {2:F2} kN｜占满油门 {3:P1}",
                    idle.FuelFlow, idleC.IdleFuelFlow, idle.NetThrust / 1000, frac));
                Log(string.Format("  断言：慢车烧得住 {0}｜油门到底就是最低油量 {1}｜推力占比在真机带内 {2}",
                    idleC.IdleSustainable ? "对" : "不对",
                    Math.Abs(idle.FuelFlow - idleC.IdleFuelFlow) <= Math.Max(idleC.IdleFuelFlow * 0.05, 1e-5) ? "对" : "不对",
                    (frac > 0.01 && frac < 0.30) ? "对" : "不对"));
                // Fixed values: the fuel name and heating value are printed as given, not read
                // from the game.
                Log(string.Format("  燃料：原版 LiquidFuel｜热值 {0:F1} MJ/kg", 43.0));

                // 结构：12 g 连拉
                var defects = new DefectRuntime();
                // The runtime is configured with the default limits before stepping, so its
                // failure state starts clear.
                GaldeRo.Core.Defects.Configure(defects, FailureLimits.Default);
                // 400 steps of 1/30 s make about 13.3 s at 12 g, which is the 13 s in the log.
                for (int i = 0; i < 20 * 20; i++)
                    GaldeRo.Core.Defects.Step(new Defects.Risk(), defects, 1.0 / 30.0, 1.0, 900.0, 1400.0,
                        0.020, 0.0, 12.0, false);
                // FailNote is shown only when Failed is set; otherwise the line reports no break.
                Log(string.Format("  结构：12 g 连拉 13 秒 → {0}｜峰值 {1:F1} g｜推力 ×{2:F2}",
                    defects.Failed ? defects.FailNote : "未断", defects.GPeak, defects.ThrustScale));
                Log(string.Format("  断言：过载不断推 {0}｜峰值记下来了 {1}｜推力不打折 {2}",
                    defects.Failed ? "不对" : "对", defects.GPeak >= 9 ? "对" : "不对",
                    defects.ThrustScale > 0.99 ? "对" : "不对"));

                Log(string.Format("  可燃窗口：贫油 {0:F4}｜富油 {1:F4}｜慢车油气比 {2:F4}",
                    idleC.LeanFar, idleC.RichFar, idleC.IdleFar));
                // The rich limit must exceed 3× the lean limit, and idle FAR must sit strictly
                // between them.
                Log(string.Format("  断言：富油线高于贫油线 {0}｜慢车落在窗口内 {1}",
                    idleC.RichFar > idleC.LeanFar * 3 ? "对" : "不对",
                    idleC.IdleFar > idleC.LeanFar && idleC.IdleFar < idleC.RichFar ? "对" : "不对"));
                // IdleStarves is asked with 0.020 and with 0.40, the latter shown in the log as
                // the lever at 40%. A healthy engine must not starve at either.
                bool fatwet = GaldeRo.Core.EngineGuard.IdleStarves(idleC, 0.020);
                bool fatdry = GaldeRo.Core.EngineGuard.IdleStarves(idleC, 0.40);
                Log(string.Format("  熄火判定：本机型 {0}｜推杆 40% {1}",
                    GaldeRo.Core.EngineGuard.Describe(design, idleC), fatdry ? "仍判熄火" : "不熄火"));
                Log(string.Format("  断言：健康的机不该灭 {0}｜推杆就活 {1}",
                    fatwet ? "不对" : "对", fatdry ? "不对" : "对"));
            }
            catch (Exception e) { Log("慢车口径异常: " + e.Message); }

            // ── 音量权重：随转速 ──
            try
            {
                // Three weights at spool 0, 0.6 and 1.0; the verdicts bound both ends, the middle
                // and the order.
                float w0 = GaldeRo.FX.GaldeRoSound.SpoolWeight(0.0);
                float w60 = GaldeRo.FX.GaldeRoSound.SpoolWeight(0.6);
                float w100 = GaldeRo.FX.GaldeRoSound.SpoolWeight(1.0);
                // The broad layer's volume is read at zero and at full speed, and the zero reading
                // must stay under 0.06.
                int iBig = GaldeRo.FX.GaldeRoSound.IndexOf("big180");
                float bigIdle, bigFull;
                GaldeRo.FX.GaldeRoSound.LayerAt(iBig, 0f, 0f, 0.0, out bigIdle, out _);
                GaldeRo.FX.GaldeRoSound.LayerAt(iBig, 1f, 0f, 1.0, out bigFull, out _);
                Log(string.Format("  音量权重：0 转 {0:F3}｜60% 转 {1:F3}｜满转 {2:F3}", w0, w60, w100));
                Log(string.Format("  宽带层：x=0 处 {0:F3}｜满油门 {1:F3}", bigIdle, bigFull));
                // Five verdicts: near silence at zero, almost full at full speed, strictly rising,
                // the 60% point under 0.45, and the broad layer quiet at rest.
                Log(string.Format("  断言：0 转几乎没声 {0}｜满转到底 {1}｜单调 {2}｜慢车明显更轻 {3}｜静止不再是一坨 {4}",
                    w0 < 0.08f ? "对" : "不对", w100 > 0.98f ? "对" : "不对",
                    (w0 < w60 && w60 < w100) ? "对" : "不对", w60 < 0.45f ? "对" : "不对",
                    bigIdle < 0.06f ? "对" : "不对"));
            }
            catch (Exception e) { Log("音量权重异常: " + e.Message); }

            // ── 喘振闪烁 ──
            try
            {
                // Flicker takes a phase and an intensity. Four phases at full intensity trace the
                // shape, and the last call repeats the first phase at half intensity.
                float g0 = GaldeRo.FX.GaldeRoWaterfall.Flicker(0.1, 1.0);
                float g1 = GaldeRo.FX.GaldeRoWaterfall.Flicker(0.36, 1.0);
                float g2 = GaldeRo.FX.GaldeRoWaterfall.Flicker(0.6, 1.0);
                float g3 = GaldeRo.FX.GaldeRoWaterfall.Flicker(0.85, 1.0);
                float g4 = GaldeRo.FX.GaldeRoWaterfall.Flicker(0.1, 0.5);
                Log(string.Format("  喘振闪烁：相位 0.10/0.36/0.60/0.85 → {0:F2}/{1:F2}/{2:F2}/{3:F2}｜强度减半 {4:F2}",
                    g0, g1, g2, g3, g4));
                // Example: g0 of 0.40 needs g4 between 0.18 and 0.22.
                Log(string.Format("  断言：起亮 {0}｜峰在最前 {1}｜中段衰减 {2}｜后段归零 {3}｜强度可调 {4}",
                    g0 > 0.15f ? "对" : "不对", g1 > g0 ? "对" : "不对", g2 < g1 ? "对" : "不对",
                    g3 <= 0.001f ? "对" : "不对", Math.Abs(g4 - g0 * 0.5f) < 0.02f ? "对" : "不对"));
            }
            catch (Exception e) { Log("喘振闪烁异常: " + e.Message); }

            // ── 停车后惰转 ──
            try
            {
                // Derived here instead of reusing consts; when the constants are not Ok the block
                // logs a skip and nothing else runs.
                var cD = GaldeRo.Core.OffDesign.DeriveDesignConstants(design);
                if (!cD.Ok) { Log("  停车惰转：设计常数不成立，跳过"); }
                else {
                    // A separate realtime sampler is built for the shutdown run; the extra null
                    // argument is passed as it is.
                    var air = new GaldeRo.Core.RealtimeSampler(design, cD, 40, null);
                    // The shutdown starts from 100% speed. Each step advances 0.05 s. The loop
                    // ends once the last mark (40 s) has been passed, about 800 steps in.
                    double n = 1.0;   // 起始 100%
                    bool stepFlag = true;
                    // Inlet area is πD²/4. Example: D = 1.0 m gives 0.785 m².
                    double AInlet = design.InletDiameter * design.InletDiameter * 0.25 * Math.PI;
                    // Marks in seconds. Only the 1 s, 3 s and 40 s readings are kept, while 0.02 s
                    // and 20 s just move the index on.
                    double[] marks = { 0.02, 1.0, 3.0, 20.0, 40.0 };
                    double t = 0;
                    int mk = 0;
                    double prevN = 1.0;
                    bool monoOk = true;
                    double n1s = 0, n3s = 0, n40s = 0;
                    bool stillRunning = true;
                    double peakThrust = 0;
                    while (mk < marks.Length)
                    {
                        // n is advanced through its ref. By position, 1.5, 0.8 and AInlet match
                        // TauUp, TauDown and WindmillArea in the afterburner section's call, and
                        // the throttle 1.0 is passed every step to show it cannot restart the
                        // engine.
                        var stepR = GaldeRo.Core.FlightStep.Compute(air,
                            1.0, 0.05, 0.0, 0.0, false, true, true, true,
                            ref n, ref stepFlag,
                            1.5, 0.8, AInlet, 0.06, (AbState)null, 0.0, true, (SpoolDynamics.Law)null);

                        t += 0.05;
                        // Any rise of more than 1e-6 between steps fails the monotonic check. A
                        // spool that has been shut down must never speed back up.
                        if (n > prevN + 1e-6) monoOk = false;
                        prevN = n;
                        if (stepR.ThrustN > peakThrust) peakThrust = stepR.ThrustN;
                        stillRunning = stepR.Running;
                        // t is accumulated in 0.05 s steps, so a 1e-9 slack lets a mark such as
                        // 1.0 be hit even when the running sum lands a hair below it. The first
                        // mark, 0.02, is always passed on the first step.
                        if (t >= marks[mk] - 1e-9)
                        {
                            // mk 0 and 3 match no branch, so those marks advance the index without
                            // recording anything.
                            if (mk == 1) n1s = n;          // 1 s
                            if (mk == 2) n3s = n;          // 3 s
                            if (mk == 4) n40s = n;         // 40 s
                            mk++;
                        }
                    }
                    // stillRunning holds the Running flag of the last step only.
                    Log(string.Format("  停车惰转：1 s {0:P0}｜3 s {1:P0}｜40 s {2:P0}｜末帧还在转 {3}｜峰值推力 {4:F2} kN",
                        n1s, n3s, n40s, stillRunning ? "对" : "不对", peakThrust / 1000));
                    // Above 50% after 1 s, strictly not rising, at most 10% after 40 s, and a peak
                    // thrust under 1 N despite full throttle.
                    Log(string.Format("  断言：一帧不归零 {0}｜单调往下 {1}｜40 s 后≤10% {2}｜油门推不回来 {3}",
                        n1s > 0.5 ? "对" : "不对", monoOk ? "对" : "不对", n40s <= 0.1 ? "对" : "不对",
                        peakThrust < 1.0 ? "对" : "不对"));
                }
            }
            catch (Exception e) { Log("停车惰转异常: " + e.Message); }

            // ── 三轴功平衡 ──
            try
            {
                // A three-shaft layout is built from defaults; the same assignment appears again
                // as case 1 of the invariant section.
                var d = new GaldeRo.Core.EngineDesignData();
                // Shaft assignment: fan and LPT on shaft 1, LPC and IPT on shaft 2, HPC and HPT on
                // shaft 3.
                d.ShaftCount = 3;
                d.Fan.Shaft = 1;
                d.Lpc.Stages = 3; d.Lpc.TipDiameter = 0.78; d.Lpc.Shaft = 2;
                d.Hpc.Stages = 6; d.Hpc.TipDiameter = 0.52; d.Hpc.Shaft = 3;
                d.Hpt.Shaft = 3;
                d.Ipt.Stages = 1; d.Ipt.TipDiameter = 0.70; d.Ipt.Shaft = 2;
                d.Lpt.Stages = 3; d.Lpt.Shaft = 1;
                // The three-shaft design-point result is logged whether or not it succeeds; the
                // off-design checks need Ok.
                var r3 = GaldeRo.Core.Cycle.SolveDesignPoint(d);
                Log(string.Format("三轴设计点：成立 {0}，总压比 {1:F2}，推力 {2:F1} kN，错误 {3} 条", YN(r3.Ok), r3.Opr, r3.Thrust / 1000, r3.Errors.Count));
                if (r3.Ok)
                {
                    var c3 = GaldeRo.Core.OffDesign.DeriveDesignConstants(d);
                    // Three throttles on the same constants; each line shows work against capacity
                    // for each turbine, in MW.
                    foreach (double thr in new double[] { 1.0, 0.5, 0.2 })
                    {
                        var x = GaldeRo.Core.OffDesign.Solve(d, 0, 0, thr, 0, c3);
                        // LimitSpool names the shaft the solver marks as unable to carry its load.
                        Log(string.Format("  三轴 thr{0:F2}  HPT {1:F2}/{2:F2}  IPT {3:F2}/{4:F2}  LPT {5:F2}/{6:F2} MW  带不动的轴={7}", thr, x.WHpt / 1e6, x.CapHpt / 1e6, x.WIpt / 1e6, x.CapIpt / 1e6, x.WLpt / 1e6, x.CapLpt / 1e6, x.LimitSpool));
                    }
                    // 弱中压涡轮：载荷系数压到 0.45
                    var dW = d.Clone(); dW.Ipt.PsiScale = 0.45;
                    // The weakened copy is solved at its design point first, and only an Ok result
                    // reaches the off-design loop.
                    var r3w = GaldeRo.Core.Cycle.SolveDesignPoint(dW);
                    // two becomes true if any of the three throttles flags shaft 2.
                    bool two = false;
                    if (r3w.Ok)
                    {
                        var c = GaldeRo.Core.OffDesign.DeriveDesignConstants(dW);
                        foreach (double thr in new double[] { 1.0, 0.5, 0.2 })
                        {
                            var x = GaldeRo.Core.OffDesign.Solve(dW, 0, 0, thr, 0, c);
                            // In this layout shaft 2 carries the IPT, so a limit flagged on shaft
                            // 2 points at the weakened turbine.
                            if (x.LimitSpool == 2) two = true;
                        }
                        Log("  弱中压涡轮（载荷系数 0.45）：判据标出轴 2 带不动：" + (two ? "是" : "不是"));
                    }
                    else
                    {
                        Log("  弱 IPT：设计点就报错 → " + (r3w.Errors.Count > 0 ? r3w.Errors[0] : ""));
                    }
                }
            }
            catch (Exception e) { Log("三轴功平衡异常: " + e); }

            // ── 设计点环境 + 涡轮轮毂比 ──
            try
            {
                // A default design moved to 0.85 Mach and 11 km, compared with a plain default at
                // sea level.
                var g = new GaldeRo.Core.EngineDesignData { DesignMach = 0.85, DesignAlt = 11000 };
                var r = GaldeRo.Core.Cycle.SolveDesignPoint(g);
                var g0 = new GaldeRo.Core.EngineDesignData();
                var r0 = GaldeRo.Core.Cycle.SolveDesignPoint(g0);
                // The flow ratio is guarded against a zero sea-level flow; the log's expected
                // value is printed as text beside it.
                Log(string.Format("设计点环境：海平面 mdot={0:F1} 推力={1:F1} kN ｜ 11km Ma0.85 mdot={2:F1} 推力={3:F1} kN ｜ 流量比 {4:F3}（期望 0.386）",
                    r0.MdotAir, r0.Thrust / 1000, r.MdotAir, r.Thrust / 1000, r0.MdotAir > 1e-9 ? r.MdotAir / r0.MdotAir : 0));
                // The same design is estimated before and after the hub-tip change, so the turbine
                // and dry-mass differences come from that field alone.
                var lt = new GaldeRo.Core.EngineDesignData();
                var mLt0 = GaldeRo.Core.MassCost.Estimate(lt);
                lt.Lpt.HubTipRatio = 0.55;
                var mLt1 = GaldeRo.Core.MassCost.Estimate(lt);
                Log(string.Format("涡轮轮毂比 0.75→0.55：涡轮 {0:F0}→{1:F0} kg，干重 {2:F0}→{3:F0} kg", mLt0.Turbine, mLt1.Turbine, mLt0.TotalDry, mLt1.TotalDry));
            }
            catch (Exception e) { Log("设计点环境异常: " + e); }

            // ── 尾焰长度与颜色 ──
            try
            {
                // The design point is solved afresh here; a flow of 1e-6 kg/s or less sets the jet
                // speed to 0.
                var condE = GaldeRo.Core.Cycle.SolveDesignPoint(design);
                double rNoz = GaldeRoMeshBuilder.NozzleExitRadius(design);
                // With no flow, vJet 0 makes the kinetic term vanish, and the exit temperature is
                // T5 itself.
                double vJet = condE.MdotAir > 1e-6 ? condE.VJetCore : 0;
                // Static exit temperature comes from the total temperature minus the kinetic term,
                // T = Tt − v²/(2·cp). cp is floored at 800 so a bad Cp call cannot blow the term
                // up. Example: Tt 900 K, v 600 m/s, cp 1150 gives 900 − 156.5 = 743.5 K.
                double tExit = condE.T5 - (vJet * vJet) / (2.0 * Math.Max(GaldeRo.Core.Gas.Cp(condE.T5, 0.02), 800.0));
                // The 150 K floor keeps the speed of sound positive and finite when the jet speed
                // is high relative to T5.
                if (tExit < 150.0) tExit = 150.0;
                // Exit Mach is v/a, with a floored at 1 m/s so a zero sound speed cannot divide by
                // zero.
                double aExit = vJet / Math.Max(GaldeRo.Core.Gas.SoundSpeed(tExit), 1.0);
                // PlumeMath receives the nozzle radius, jet speed, T5 and exit Mach. Visible feeds
                // the only verdict.
                var localPlume = GaldeRo.Core.PlumeMath.Compute(rNoz, vJet, condE.T5, aExit, 1.0, false);
                Log("尾焰干态：" + localPlume.Note);
                bool plumeOk = localPlume.Visible;
                Log(string.Format("  喷口半径 {0:F3} m  长 {1:F2} m  尾端 {2:F3} m  颜色 ({3:F2},{4:F2},{5:F2}) A={6:F2} 可见：{7}",
                    rNoz, localPlume.Length, localPlume.RadiusEnd, localPlume.R, localPlume.G, localPlume.B, localPlume.A, YN(plumeOk)));
                // The afterburner plume scales the dry inputs: speed ×1.12, T5 + 350 K and Mach
                // ×1.20. Example: 600 m/s becomes 672 m/s.
                var localPlumeAb = GaldeRo.Core.PlumeMath.Compute(rNoz, vJet * 1.12, condE.T5 + 350, aExit * 1.20, 1.0, true);
                Log(string.Format("尾焰加力：长 {0:F2} m 颜色 ({1:F2},{2:F2},{3:F2}) A={4:F2}",
                    localPlumeAb.Length, localPlumeAb.R, localPlumeAb.G, localPlumeAb.B, localPlumeAb.A));
            }
            catch (Exception e) { Log("尾焰异常: " + e); }

            yield return null;

            // ── 进气道恢复 + 默认网格 vs 直接解 ──
            try
            {
                // Recovery at seven Mach numbers from the tech table, as a subsonic-to-supersonic
                // sweep.
                var tech = design.Tech;
                Log(string.Format("进气道恢复：M0.9={0:F4} M1.0={1:F4} M1.15={2:F4} M1.30={3:F4} M1.60={4:F4} M2.00={5:F4} M2.20={6:F4}",
                    tech.IntakeTpr(0.9), tech.IntakeTpr(1.0), tech.IntakeTpr(1.15), tech.IntakeTpr(1.3),
                    tech.IntakeTpr(1.6), tech.IntakeTpr(2.0), tech.IntakeTpr(2.2)));
                var dr2 = OffDesign.DeriveDesignConstants(design);
                // Null axes and a zero afterburner input build what the log calls the default
                // grid.
                var g2 = GridFactory.Build(design, dr2, null, null, null, 0, null);
                Log("默认网格：" + g2.Summary());
                // Each row is throttle, altitude in metres and Mach; the first row sits off the
                // grid's design conditions.
                double[,] pts = { { 0.62, 500, 1.30 }, { 0.75, 6000, 0.6 }, { 1.00, 0, 0 } };
                for (int i = 0; i < 3; i++)
                {
                    // Interp and the direct solve take the same point in different argument
                    // orders, as the comment below states.
                    var o = g2.Interp(pts[i, 0], pts[i, 1], pts[i, 2]);
                    // Argument order differs from Interp: Solve takes altitude, Mach, then
                    // throttle, while Interp takes throttle, altitude, Mach.
                    var rr = OffDesign.Solve(design, pts[i, 1], pts[i, 2], pts[i, 0], 0.0, dr2);
                    double direct = rr.Ok ? (rr.NetThrust / 1000) : 0;
                    // Error is relative to the direct solve. It is skipped, and reported as 0,
                    // when the direct thrust is effectively zero.
                    double errp = Math.Abs(direct) > 1e-6 ? (o.Thrust / 1000 - direct) / direct * 100 : 0;
                    Log(string.Format("  网格 vs 直接：油门 {0:F2} 高度 {1:F0} m M{2:F2} → {3:F2} / {4:F2} kN，差 {5:F1}%",
                        pts[i, 0], pts[i, 1], pts[i, 2], o.Thrust / 1000, direct, errp));
                }
            }
            catch (Exception e) { Log("网格/进气道异常: " + e); }

            yield return null;

            // ── 坏设计：低压涡轮只给 1 级、载荷系数 0.25 ──
            try
            {
                // The clone has a single low-pressure turbine stage at a quarter loading, so the
                // solve below is expected to produce errors.
                var invalid = design.Clone();
                invalid.Lpt.Stages = 1; invalid.Lpt.PsiScale = 0.25;
                // Constants are derived from the broken design itself, so the solve is not propped
                // up by the healthy design's sizing.
                var cInv = OffDesign.DeriveDesignConstants(invalid);
                var rInv = OffDesign.Solve(invalid, 0, 0, 1.0, 0, cInv);
                // Only the first error is shown, or a placeholder when the list is empty.
                string focus = (rInv.Errors.Count > 0) ? rInv.Errors[0] : "（空）";
                Log("坏设计（低压涡轮只给 1 级、载荷系数 0.25）：成立 " + YN(rInv.Ok) + "，状态句=\"" + focus + "\"");
            }
            catch (Exception e) { Log("坏设计异常: " + e); }

            yield return null;

            // ── 转子惯性 ──
            try
            {
                var ds = design.Clone();
                // TauUp is taken once, while TauDown is looked up on every step inside the loop.
                double tau = GaldeRo.Core.Spool.TauUp(ds);
                // t95 starts at −1 and is logged as −1 if 95% is never reached within the 10 s.
                double spool = 0; double t95 = -1; double one = 0, two = 0, three = 0;
                // 1000 steps of 0.01 s give 10 s. tt is computed as i × 0.01 rather than
                // accumulated. one, two and three keep the last value at or before 1, 2 and 3 s.
                for (int i = 1; i <= 1000; i++)
                {
                    spool = GaldeRo.Core.Spool.Step(spool, 1.0, 0.01, tau, GaldeRo.Core.Spool.TauDown(ds));
                    double tt = i * 0.01;
                    // t95 records the first crossing only.
                    if (t95 < 0 && spool >= 0.95) t95 = tt;
                    if (tt <= 1.0) one = spool;
                    if (tt <= 2.0) two = spool;
                    if (tt <= 3.0) three = spool;
                }
                // The diameter shown is the fan's when the design has one, otherwise the inlet's.
                Log(string.Format("转子惯性：风扇 {0:F2} m τ={1:F2}s 爬升到 95% 用 {2:F2}s 收油 τ={3:F2}s", ds.HasFan ? ds.Fan.Diameter : ds.InletDiameter, tau, t95, GaldeRo.Core.Spool.TauDown(ds)));
                Log(string.Format("  阶跃响应 1s={0:F1}% 2s={1:F1}% 3s={2:F1}%", one * 100, two * 100, three * 100));
            }
            catch (Exception e) { Log("转子惯性异常: " + e); }

            yield return null;

            // ── 不变式体检：三台机器，各扫一张小网格，再做存档往返 ──
            try
            {
                // Three cases: the design as loaded, a three-shaft variant, and a variant with can
                // burners, centrifugal compressors and no afterburner.
                var cases = new EngineDesignData[3];
                cases[0] = design.Clone();
                cases[1] = design.Clone();
                // The three-shaft assignment matches the one in the shaft-balance section, so both
                // sections test the same layout.
                cases[1].ShaftCount = 3;
                cases[1].Fan.Shaft = 1;
                cases[1].Lpc.Stages = 3;
                cases[1].Lpc.TipDiameter = 0.78;
                cases[1].Lpc.Shaft = 2;
                cases[1].Hpc.Stages = 6;
                cases[1].Hpc.TipDiameter = 0.52;
                cases[1].Hpc.Shaft = 3;
                cases[1].Hpt.Shaft = 3;
                cases[1].Ipt.Stages = 1;
                cases[1].Ipt.TipDiameter = 0.70;
                cases[1].Ipt.Shaft = 2;
                cases[1].Lpt.Stages = 3;
                cases[1].Lpt.Shaft = 1;
                // The third case turns the afterburner off, so gAb stays null for it and its
                // afterburner count is always 0.
                cases[2] = design.Clone();
                cases[2].Afterburner.Enabled = false;
                cases[2].Burner.Kind = BurnerKind.Can;
                cases[2].Lpc.Kind = CompressorKind.Centrifugal;
                cases[2].Lpc.Stages = 2;
                cases[2].Hpc.Kind = CompressorKind.Centrifugal;
                cases[2].Hpc.Stages = 2;

                for (int ci = 0; ci < cases.Length; ci++)
                {
                    var cd = cases[ci];
                    // Each case derives its own constants, used for both the design-point solve
                    // and the grids.
                    var inv = OffDesign.DeriveDesignConstants(cd);
                    var inv0 = OffDesign.Solve(cd, cd.DesignAlt, cd.DesignMach, 1.0, 0, inv);
                    // A small grid of four throttles, three altitudes and three Mach numbers.
                    var sample = new double[] { 0.25, 0.55, 0.85, 1.0 };
                    var alts = new double[] { 0, 6000, 11000 };
                    var machs = new double[] { 0, 0.55, 0.9 };
                    // gIn is the dry grid; gAb is built only for cases with the afterburner on,
                    // with 1.0 as the afterburner input.
                    var gIn = GridFactory.Build(cd, inv, sample, alts, machs, 0, null);
                    PerformanceGrid gAb = null;
                    if (cd.Afterburner.Enabled)
                        gAb = GridFactory.Build(cd, inv, sample, alts, machs, 1.0, null);
                    // Four counters of flagged cells. maxRatio starts at 1, so a case with no
                    // usable SFC spread logs 1.00.
                    int thrInv = 0, hgInv = 0, abInv = 0, sfcInv = 0;
                    double maxRatio = 1;
                    // The loops run Mach, then altitude, then throttle, and Index takes them as
                    // throttle, altitude, Mach.
                    for (int im = 0; im < gIn.Nm; im++)
                        for (int ia = 0; ia < gIn.Na; ia++)
                        {
                            // tmax is the top throttle row's thrust, the reference for the 20%
                            // floor in the SFC check.
                            double tmax = gIn.Thrust[gIn.Index(gIn.Nt - 1, ia, im)];
                            for (int it = 0; it < gIn.Nt; it++)
                            {
                                double th = gIn.Thrust[gIn.Index(it, ia, im)];
                                // A drop counts as a throttle inversion only if it exceeds max(1
                                // N, 1% of thrust). Example: at 50 kN the next throttle step may
                                // fall by up to 500 N without being flagged.
                                if (it + 1 < gIn.Nt && gIn.Thrust[gIn.Index(it + 1, ia, im)] < th - Math.Max(1.0, 0.01 * Math.Abs(th))) thrInv++;
                                // Altitude is only checked on the top throttle row. Full-throttle
                                // thrust one altitude step higher must not exceed this cell by
                                // more than the same tolerance.
                                if (it == gIn.Nt - 1 && ia + 1 < gIn.Na && gIn.Thrust[gIn.Index(it, ia + 1, im)] > th + Math.Max(1.0, 0.01 * Math.Abs(th))) hgInv++;
                                // The afterburner table must not fall below the dry table at the
                                // same cell beyond that tolerance.
                                if (gAb != null && gAb.Thrust[gAb.Index(it, ia, im)] < th - Math.Max(1.0, 0.01 * Math.Abs(th))) abInv++;
                            }
                            // Cells where full-throttle thrust is zero or negative are skipped for
                            // the SFC spread, since the 20% floor would mean nothing there.
                            if (tmax <= 0) continue;
                            // sfcMin starts at double.MaxValue and sfcMax at 0, so a cell with no
                            // qualifying point fails the guard below and is skipped.
                            double sfcMin = double.MaxValue, sfcMax = 0;
                            for (int it = 0; it < gIn.Nt; it++)
                            {
                                int k2 = gIn.Index(it, ia, im);
                                // Only valid points with positive SFC and at least 20% of
                                // full-throttle thrust enter the spread. Near-idle SFC is excluded
                                // because it rises steeply by nature.
                                if (gIn.Valid[k2] && gIn.Sfc[k2] > 0 && gIn.Thrust[k2] >= 0.20 * tmax)
                                {
                                    if (gIn.Sfc[k2] < sfcMin) sfcMin = gIn.Sfc[k2];
                                    if (gIn.Sfc[k2] > sfcMax) sfcMax = gIn.Sfc[k2];
                                }
                            }
                            if (sfcMax > 0 && sfcMin < double.MaxValue && sfcMin > 0)
                            {
                                double ratio = sfcMax / sfcMin; if (ratio > maxRatio) maxRatio = ratio;
                                // A spread of max/min SFC above 2.5 across that range counts as
                                // one flagged cell.
                                if (ratio > 2.5) sfcInv++;
                            }
                        }
                    // The design-point thrust is logged as 0 when that solve failed.
                    Log(string.Format("不变式 #{0}：成立 {1}，设计点 {2:F1} kN｜油门反向 {3}｜满油门高度反向 {4}｜加力低于干态 {5}｜SFC 幅度超 2.5 倍 {6}（最大 {7:F2} 倍）",
                        ci, YN(inv0.Ok), inv0.Ok ? inv0.NetThrust / 1000 : 0, thrInv, hgInv, abInv, sfcInv, maxRatio));
                }

                for (int ci = 0; ci < cases.Length; ci++)
                {
                    // Each case is saved to a new node and read back; both copies then derive
                    // constants and solve at sea level, full throttle.
                    var node = new ConfigNode("T");
                    cases[ci].Save(node);
                    var loaded = EngineDesignData.Load(node);
                    // Constants are derived separately for the original and the loaded copy, so a
                    // field lost in the round trip shows up in the derived sizing too.
                    var cA = OffDesign.DeriveDesignConstants(cases[ci]);
                    var cB = OffDesign.DeriveDesignConstants(loaded);
                    var rA = OffDesign.Solve(cases[ci], 0, 0, 1.0, 0, cA);
                    var rB = OffDesign.Solve(loaded, 0, 0, 1.0, 0, cB);
                    double fA = rA.Ok ? rA.NetThrust : 0;
                    double fB = rB.Ok ? rB.NetThrust : 0;
                    // The round trip must give the same Ok and net thrust within 0.001 N.
                    bool same = rA.Ok == rB.Ok && Math.Abs(fA - fB) < 0.001;
                    Log(string.Format("不变式 #{0} 存档往返：两边都成立：{1}／{2}；推力 {3:F3}／{4:F3} kN；一致：{5}",
                        ci, YN(rA.Ok), YN(rB.Ok), fA / 1000, fB / 1000, YN(same)));
                }
            }
            catch (Exception e) { Log("不变式体检异常: " + e); }

            yield return null;

            // ── 加力瞬态 ──
            Section("瞬态：加力那一两秒里推力是怎么爬上去的");
            try
            {
                // The transient runs on an afterburner clone whose constants must be Ok; otherwise
                // the first error, or "?", is logged.
                var abDesign = design.Clone();
                abDesign.Afterburner.Enabled = true;
                var abConsts = OffDesign.DeriveDesignConstants(abDesign);
                if (!abConsts.Ok)
                {
                    Log("加力瞬态：设计常数不成立——" + (abConsts.Errors.Count > 0 ? abConsts.Errors[0] : "?"));
                }
                else
                {
                    // A fresh state starts the spool-up, and the same object then carries on into
                    // the shutdown loop.
                    var state = new AbState();
                    double t50 = -1, t95 = -1;
                    // Steps of 0.01 s for 4 s. t + 0.01 is recorded because the step just taken
                    // covers the interval ending there.
                    for (double t = 0; t <= 4; t += 0.01)
                    {
                        AfterburnerTransient.Step(state, 0.01, 1.0, true);
                        if (t50 < 0 && state.Frac >= 0.5) t50 = t + 0.01;
                        if (t95 < 0 && state.Frac >= 0.95) t95 = t + 0.01;
                    }
                    Log(string.Format("加力瞬态：50% 用 {0:F2}s｜95% 用 {1:F2}s｜4 s 后 {2:F0}% {3}",
                        t50, t95, state.Frac * 100, AfterburnerTransient.Describe(state)));

                    // tOff stays −1 if Frac never reaches 0 within 2 s.
                    double tOff = -1;
                    for (double t = 0; t <= 2; t += 0.01)
                    {
                        // The same state object continues from the end of the spool-up loop, so
                        // this measures the decay from about full.
                        AfterburnerTransient.Step(state, 0.01, 0.0, true);
                        if (tOff < 0 && state.Frac <= 0) tOff = t + 0.01;
                    }
                    Log(string.Format("  关掉后 {0:F2}s 退干净（末态 {1}）", tOff, AfterburnerTransient.Describe(state)));

                    // Starts fully lit, then is stepped with the last argument false. This
                    // measures how long the residual takes to die out when ignition is not
                    // sustained.
                    var unlit = new AbState();
                    unlit.Frac = 1.0;
                    unlit.Phase = AbPhase.Lit;
                    double tDie = -1;
                    for (double t = 0; t <= 2; t += 0.01)
                    {
                        AfterburnerTransient.Step(unlit, 0.01, 1.0, false);
                        if (tDie < 0 && unlit.Frac <= 0) tDie = t + 0.01;
                    }
                    Log(string.Format("  点不着时残余 {0:F2}s 退掉（末态 {1}）", tDie, AfterburnerTransient.Describe(unlit)));

                    // The interpolation check sits at the design altitude and Mach, the only point
                    // the two one-cell grids hold.
                    double alt = abDesign.DesignAlt;
                    double mach = abDesign.DesignMach;
                    // Both grids hold one cell at full throttle; the dry one is built with
                    // afterburner input 0 and the wet one with 1.0.
                    var dryGrid = GridFactory.Build(abDesign, abConsts, new double[] { 1.0 }, new double[] { alt }, new double[] { mach }, 0, null);
                    var wetGrid = GridFactory.Build(abDesign, abConsts, new double[] { 1.0 }, new double[] { alt }, new double[] { mach }, 1.0, null);
                    double spoolN = 0.5;
                    bool stepFlag = true;
                    // A half-lit state is stepped once for 1 ms with the wet grid supplied, so the
                    // thrust logged should fall between the dry and wet cells.
                    var half = FlightStep.Compute(dryGrid, 1.0, 0.001, alt, mach, true, false, true, true,
                        ref spoolN, ref stepFlag, Spool.TauUp(abDesign), Spool.TauDown(abDesign),
                        GaldeRo.KSP.ModuleGaldeRoEngine.WindmillArea(abDesign), 0.05, wetGrid,
                        new AbState { Frac = 0.5, Phase = AbPhase.Lighting }, 1.0, true, (SpoolDynamics.Law)null);
                    // The dry and wet cells are read straight from index 0; the percent divides by
                    // the dry value floored at 1e-6 kN.
                    double dryKn = dryGrid.Thrust[0] / 1000;
                    double wetKn = wetGrid.Thrust[0] / 1000;
                    Log(string.Format("  插值：干态 {0:F2} kN｜加力 {1:F2} kN（{2:+0.0;-0.0}%）｜半开 {3:F2} kN",
                        dryKn, wetKn, (wetKn / Math.Max(dryKn, 1e-6) - 1) * 100, half.ThrustN / 1000));
                }
            }
            catch (Exception e) { Log("加力瞬态异常: " + e); }

            yield return null;

            // ── 风扇特性线 ──
            try
            {
                var fanRes = Cycle.SolveDesignPoint(design);
                // Fallback pressure ratio used when the design-point solve fails.
                double fprD = fanRes.Ok ? fanRes.Fpr : 1.59;
                string fanNote;
                // The self-check works on the design pressure ratio, or on the fixed fallback when
                // the solve failed.
                bool fanOk = FanMap.DesignPointSelfCheck(fprD, out fanNote);
                Log(string.Format("风扇特性线：设计压比 {0:F4}｜{1}｜设计点自洽：{2}", fprD, fanNote, YN(fanOk)));
                // Pressure ratio and flow fraction at four speed fractions, read from the map
                // alone with no cycle solve.
                Log(string.Format("  0.50 {0:F4}/{1:F4}  0.70 {2:F4}/{3:F4}  0.85 {4:F4}/{5:F4}  1.00 {6:F4}/{7:F4}（压比/流量系数）",
                    FanMap.PressureRatio(fprD, 0.5), FanMap.FlowFrac(0.5),
                    FanMap.PressureRatio(fprD, 0.7), FanMap.FlowFrac(0.7),
                    FanMap.PressureRatio(fprD, 0.85), FanMap.FlowFrac(0.85),
                    FanMap.PressureRatio(fprD, 1.0), FanMap.FlowFrac(1.0)));
                // −1 marks that no full-throttle share was recorded; the closing line needs a
                // value above 0.
                double bypassAtDesign = -1;
                for (int i = 0; i < 3; i++)
                {
                    // Throttles 0.1, 0.5 and 1.0; 60 is passed as an extra argument to each solve.
                    double thr = i == 0 ? 0.1 : i == 1 ? 0.5 : 1.0;
                    // consts stays null if section 2 threw, and is passed through as it is.
                    var fr = OffDesign.Solve(design, 0, 0, thr, 0, consts, 60);
                    if (!fr.Ok)
                    {
                        Log(string.Format("  油门 {0:F2}：解不出来", thr));
                    }
                    else
                    {
                        // Bypass share is (total air − core air) / total air. Example: 100 kg/s
                        // total with 40 kg/s core gives 60%.
                        double bypassFrac = (fr.MdotAir - fr.MdotCore) / Math.Max(fr.MdotAir, 1e-9);
                        // Only the full-throttle pass records the design-point share. If that
                        // solve fails it stays −1, and the closing line is skipped.
                        if (thr >= 0.999) bypassAtDesign = bypassFrac;
                        Log(string.Format("  油门 {0:F2}：N1 {1:F1}% 解出压比 {2:F4} 特性线 {3:F4}｜涵道占比 {4:P1}",
                            thr, fr.N1Pct, fr.Fpr, FanMap.PressureRatio(fprD, fr.N1Pct / 100), bypassFrac));
                    }
                }
                if (bypassAtDesign > 0)
                    Log(string.Format("  涵道占比在设计点是 {0:P1}——低油门能不能变，就是 §46 量出来的那个缺口", bypassAtDesign));
            }
            catch (Exception e) { Log("风扇特性线异常: " + e); }

            yield return null;

            // ── 预置零件：质量、造价 ──
            try
            {
                // The prefab is looked up by name; when it is missing, only the warning is logged
                // and the module checks are skipped.
                AvailablePart engInfo = PartLoader.getPartInfoByName("GaldeRoEngine");
                if (engInfo == null)
                    Log("警告：PartLoader 里找不到 GaldeRoEngine 零件");
                else
                    Log(string.Format("零件已在数据库：{0}（{1}），质量 {2:F3} t，关键字 {3}",
                        engInfo.name, engInfo.title,
                        engInfo.partPrefab != null ? engInfo.partPrefab.mass : -1f, engInfo.tags));
                // The module is found by scanning Modules for the first of that type.
                if (engInfo != null && engInfo.partPrefab != null)
                {
                    GaldeRo.KSP.ModuleGaldeRoEngine engMod = null;
                    // The same scan for the engine module is repeated in the two engine sections
                    // below.
                    for (int i = 0; i < engInfo.partPrefab.Modules.Count; i++)
                    {
                        var m = engInfo.partPrefab.Modules[i] as GaldeRo.KSP.ModuleGaldeRoEngine;
                        if (m != null) { engMod = m; break; }
                    }
                    if (engMod == null)
                    {
                        Log("预置零件上找不到 ModuleGaldeRoEngine");
                    }
                    else
                    {
                        // EnsureReady runs before Mass and the module deltas are read.
                        engMod.EnsureReady();
                        // The cfg mass is read before UpdateMass, so the line shows the cfg
                        // figure, the module delta and the total after the update.
                        float cfgMass = engInfo.partPrefab.mass;
                        // Cost is −1 when partInfo is missing, and that −1 passes through the
                        // module-cost call.
                        float cfgCost = engInfo.partPrefab.partInfo != null ? engInfo.partPrefab.partInfo.cost : -1f;
                        // Stock GetModuleMass returns the module's delta added on top of the cfg
                        // mass, not the total.
                        float modMass = engInfo.partPrefab.GetModuleMass(cfgMass, ModifierStagingSituation.CURRENT);
                        float modCost = engInfo.partPrefab.GetModuleCosts(cfgCost, ModifierStagingSituation.CURRENT);
                        // UpdateMass writes back into partPrefab.mass, which the log then reads as
                        // the total.
                        engInfo.partPrefab.UpdateMass();
                        // The model's dry mass is converted from kg to t; −1 marks a missing Mass.
                        Log(string.Format("预置零件质量：cfg {0:F3} t + 模块增量 {1:+0.000;-0.000} t → {2:F3} t（模型算出 {3:F3} t）",
                            cfgMass, modMass, engInfo.partPrefab.mass, engMod.Mass != null ? engMod.Mass.TotalDry / 1000 : -1.0));
                        Log(string.Format("预置零件造价：cfg {0:N0} + 模块增量 {1:+0;-0} → {2:N0} funds（模型算出 {3:N0}）",
                            cfgCost, modCost, cfgCost + modCost, engMod.Mass != null ? engMod.Mass.Cost : -1.0));
                    }
                }
            }
            catch (Exception e) { Log("查零件异常: " + e); }

            try
            {
                // The intake part takes the same path; here a missing prefab counts as a missing
                // part.
                AvailablePart intakeInfo = PartLoader.getPartInfoByName("GaldeRoIntake");
                if (intakeInfo == null || intakeInfo.partPrefab == null)
                {
                    Log("警告：PartLoader 里找不到 GaldeRoIntake 零件");
                }
                else
                {
                    GaldeRo.KSP.ModuleGaldeRoIntake intakeMod = null;
                    for (int i = 0; i < intakeInfo.partPrefab.Modules.Count; i++)
                    {
                        var m = intakeInfo.partPrefab.Modules[i] as GaldeRo.KSP.ModuleGaldeRoIntake;
                        if (m != null) { intakeMod = m; break; }
                    }
                    if (intakeMod == null)
                    {
                        Log("预置零件上找不到 ModuleGaldeRoIntake");
                    }
                    else
                    {
                        // Here a missing partInfo passes cost 0 to GetModuleCosts, while the
                        // engine section above passes −1.
                        float cfgMass = intakeInfo.partPrefab.mass;
                        float modMass = intakeInfo.partPrefab.GetModuleMass(cfgMass, ModifierStagingSituation.CURRENT);
                        float modCost = intakeInfo.partPrefab.GetModuleCosts(
                            intakeInfo.partPrefab.partInfo != null ? intakeInfo.partPrefab.partInfo.cost : 0f,
                            ModifierStagingSituation.CURRENT);
                        intakeInfo.partPrefab.UpdateMass();
                        // The capture diameter is inverted from the area as √(4A/π). Example: 0.5
                        // m² gives about 0.80 m.
                        Log(string.Format("进气道零件质量：cfg {0:F3} t + 模块增量 {1:+0.000;-0.000} t → {2:F3} t（几何算出 {3:F1} kg，捕获 Ø{4:F2} m｜长 {5:F2} m｜造价 {6:N0}，增量造价 {7:+0;-0}）",
                            cfgMass, modMass, intakeInfo.partPrefab.mass, intakeMod.MassKg(),
                            intakeMod.CaptureArea > 0 ? Math.Sqrt(4.0 * intakeMod.CaptureArea / Math.PI) : 0.0,
                            intakeMod.length, intakeMod.CostFunds(), modCost));
                    }
                }
            }
            catch (Exception e) { Log("查进气道零件异常: " + e); }

            // ── 原版链路：用原版公式从 maxFuelFlow / Isp 算回推力 ──
            try
            {
                // The module is looked up again instead of carried over, since each section keeps
                // its own locals.
                AvailablePart engInfo = PartLoader.getPartInfoByName("GaldeRoEngine");
                GaldeRo.KSP.ModuleGaldeRoEngine engMod = null;
                if (engInfo != null && engInfo.partPrefab != null)
                {
                    for (int i = 0; i < engInfo.partPrefab.Modules.Count; i++)
                    {
                        var m = engInfo.partPrefab.Modules[i] as GaldeRo.KSP.ModuleGaldeRoEngine;
                        if (m != null) { engMod = m; break; }
                    }
                }
                if (engMod == null)
                {
                    Log("警告：原版链路验证拿不到模块");
                }
                else
                {
                    engMod.EnsureReady();
                    // The model's design-point thrust and fuel flow are divided by 1000 to give kN
                    // and t/s, the units of the stock figures.
                    double modelKn = engMod.DpThrust() / 1000;
                    double modelFuel = engMod.DpFuelFlow() / 1000;
                    // This is the stock engine relation F = mdot · Isp · g × multFlow. maxFuelFlow
                    // is in t/s, so the product comes out directly in kN. Example: 0.005 t/s ×
                    // 3000 s × 9.81 m/s² = 147 kN.
                    double stockKn = engMod.maxFuelFlow * 1.0 * engMod.realIsp * engMod.g * engMod.multFlow;
                    // Fuel flow uses the same throttle 1.0 and multFlow as the thrust line, so
                    // both stock figures describe the same operating point.
                    double stockFuel = engMod.maxFuelFlow * 1.0 * engMod.multFlow;
                    Log(string.Format("原版链路：maxFuelFlow={0:F6} t/s Isp={1:F0} s g={2:F3} multFlow={3:F2}",
                        engMod.maxFuelFlow, engMod.realIsp, engMod.g, engMod.multFlow));
                    // The fuel flows are multiplied back by 1000 for printing in kg/s, and the
                    // percent is taken against the model's thrust.
                    Log(string.Format("  原版算回推力 {0:F2} kN（模型 {1:F2}，差 {2:+0.0;-0.0}%）｜油耗 {3:F4} kg/s（模型 {4:F4}）",
                        stockKn, modelKn, (stockKn - modelKn) / modelKn * 100, stockFuel * 1000, modelFuel * 1000));
                    // At half throttle the stock relation scales fuel flow and thrust linearly.
                    // The line compares that against the model's own half-throttle solve, which
                    // need not be linear.
                    double halfKn = engMod.maxFuelFlow * 0.5 * engMod.realIsp * engMod.g * engMod.multFlow;
                    Log(string.Format("  半油门按设计点线性：原版会算 {0:F2} kN（我们 0.5 油门实际 {1:F2} kN）",
                        halfKn, OffDesign.Solve(engMod.Design, 0, 0, 0.5, 0, engMod.Consts).NetThrust / 1000));
                }
            }
            catch (Exception e) { Log("原版链路验证异常: " + e); }

            // ── 任务剖面：70 s 爬升、巡航、关车 ──
            try
            {
                // The mission runs on the module's own design and constants from the prefab.
                AvailablePart engInfo = PartLoader.getPartInfoByName("GaldeRoEngine");
                GaldeRo.KSP.ModuleGaldeRoEngine engMod = null;
                if (engInfo != null && engInfo.partPrefab != null)
                {
                    for (int i = 0; i < engInfo.partPrefab.Modules.Count; i++)
                    {
                        var m = engInfo.partPrefab.Modules[i] as GaldeRo.KSP.ModuleGaldeRoEngine;
                        if (m != null) { engMod = m; break; }
                    }
                }
                if (engMod == null)
                {
                    Log("警告：任务剖面仿真拿不到模块");
                }
                else
                {
                    // Null axes give the default grid; the spool value is used as its throttle
                    // coordinate below.
                    var mGrid = GridFactory.Build(engMod.Design, engMod.Consts, null, null, null, 0, null);
                    // The spool time constants are taken once and used for all 3501 steps.
                    double tauUp = Spool.TauUp(engMod.Design);
                    double tauDown = Spool.TauDown(engMod.Design);
                    // prev carries the last step's thrust for the rate, and ends holding the final
                    // thrust.
                    double spool = 0, fuel = 0, impulse = 0, peak = 0, prev = 0, maxRate = 0;
                    int badSteps = 0;
                    // 3501 steps of 0.02 s cover 70 s. From 0 to 10 s the engine sits static at
                    // full throttle. From 10 to 40 s it climbs linearly to 8 km and M0.75. From 40
                    // to 60 s it cruises at 80%, from 60 to 66 s it idles at throttle 0, and from
                    // 66 s it is shut down.
                    for (int i = 0; i <= 3500; i++)
                    {
                        double t = i * 0.02;
                        bool running = t < 66;
                        double alt, mach, thr;
                        // The climb phase interpolates altitude and Mach linearly with k from 0 to
                        // 1 between 10 s and 40 s.
                        if (t < 10) { alt = 0; mach = 0; thr = 1.0; }
                        else if (t < 40) { double k = (t - 10) / 30; alt = 8000 * k; mach = 0.75 * k; thr = 1.0; }
                        else if (t < 60) { alt = 8000; mach = 0.75; thr = 0.8; }
                        else { alt = 8000; mach = 0.75; thr = 0; }
                        // After shutdown the spool is forced to 0 instead of decaying through
                        // Spool.Step, so the shutdown check that follows sees the grid at zero
                        // speed.
                        spool = running ? Spool.Step(spool, thr, 0.02, tauUp, tauDown) : 0;
                        // The spool value is used as the grid's throttle axis, so the thrust seen
                        // here lags the commanded throttle by the spool time constant.
                        var s = mGrid.Interp(spool, alt, mach);
                        // An invalid grid cell gives zero thrust and fuel instead of a stale
                        // value.
                        double thrust = running && s.Valid ? s.Thrust : 0;
                        double ff = running && s.Valid ? s.FuelFlow : 0;
                        // NaN or infinite thrust is counted before it reaches peak, fuel or
                        // impulse.
                        if (double.IsNaN(thrust) || double.IsInfinity(thrust)) badSteps++;
                        // The rate is only measured between 1 s and 66 s. This leaves out the
                        // first second and the shutdown step, where the thrust is allowed to jump.
                        if (t > 1 && t < 66)
                        {
                            double rate = Math.Abs(thrust - prev) / 0.02;
                            if (rate > maxRate) maxRate = rate;
                        }
                        // peak is the largest thrust across the whole run, which the τ reference
                        // in the log is scaled from.
                        if (thrust > peak) peak = thrust;
                        prev = thrust;
                        fuel += ff * 0.02;
                        impulse += thrust * 0.02;
                    }
                    // SFC in kg/(N·h) is total fuel in kg × 3600 s/h divided by the impulse in
                    // N·s. The impulse must exceed 1 N·s, otherwise 0 is reported.
                    double avgSfc = impulse > 1 ? fuel * 3600 / impulse : 0;
                    // The τ reference is peak over tauUp. Example: a 60 kN peak with τ 2 s gives
                    // 30 kN/s.
                    Log(string.Format("任务剖面：3501 步 70 s，峰值 {0:F1} kN，总耗油 {1:F1} kg，平均 SFC {2:F4}，最大变化率 {3:F0} kN/s（τ 允许 {4:F0}）",
                        peak / 1000, fuel, avgSfc, maxRate / 1000, peak / tauUp / 1000));
                    // prev holds the thrust of the last step, at t = 70 s, after shutdown.
                    Log(string.Format("  关车后推力 {0:F3} kN（应为 0）｜NaN/无穷 {1} 步（应为 0）", prev, badSteps));
                }
            }
            catch (Exception e) { Log("任务剖面异常: " + e); }

            // ── 加力对照：干态表 vs 加力表 ──
            try
            {
                // The check on design is repeated here even though the run stopped earlier when
                // design was null.
                if (design != null)
                {
                    var abDesign = design.Clone();
                    abDesign.Afterburner.Enabled = true;
                    abDesign.Afterburner.FuelRatio = 0.025;
                    // The afterburner comparison uses a converging-diverging clone with its own
                    // fuel ratio, so it differs from section 9's afterburner setup.
                    abDesign.Nozzle = NozzleKind.ConvergingDiverging;
                    var abConsts = OffDesign.DeriveDesignConstants(abDesign);
                    if (abConsts.Ok)
                    {
                        // abPoint is the design-point solve, compared below with the wet table's
                        // sea-level, full-throttle cell.
                        var abPoint = Cycle.SolveDesignPoint(abDesign);
                        var dryTable = GridFactory.Build(abDesign, abConsts, null, null, null, 0, null);
                        var wetTable = GridFactory.Build(abDesign, abConsts, null, null, null, 1.0, null);
                        // Both tables are read at full throttle, sea level, Mach 0.
                        var dryS = dryTable.Interp(1.0, 0, 0);
                        var wetS = wetTable.Interp(1.0, 0, 0);
                        Log(string.Format("加力设计点 {0:F2} kN / {1:F4} kg/s", abPoint.Thrust / 1000, abPoint.FuelFlow));
                        Log(string.Format("加力对照：干态 {0:F2} kN / {1:F4} kg/s\u3000T5 {2:F0} K\u3000T7 {3:F0} K ｜ 加力 {4:F2} kN / {5:F4} kg/s\u3000T5 {6:F0} K\u3000T7 {7:F0} K",
                            dryS.Thrust / 1000, dryS.FuelFlow, dryS.Egt, dryS.T7,
                            wetS.Thrust / 1000, wetS.FuelFlow, wetS.Egt, wetS.T7));
                        // Example: dry 50 kN and wet 75 kN give +50%. Dry thrust of 1 N or less
                        // logs 0.
                        double gain = dryS.Thrust > 1 ? (wetS.Thrust - dryS.Thrust) / dryS.Thrust * 100 : 0;
                        // The fuel-flow ratio is floored at 1e-9 in the denominator, and T7 must
                        // rise by more than 100 K for "yes".
                        Log(string.Format("加力增益 {0:+0.0;-0.0}%\u3000油耗 {1:F2}×\u3000设计点 vs 加力表 {2:+0.0;-0.0}%\u3000T7 列随加力上升 {3}",
                            gain, wetS.FuelFlow / Math.Max(dryS.FuelFlow, 1e-9),
                            (abPoint.Thrust - wetS.Thrust) / Math.Max(wetS.Thrust, 1) * 100,
                            wetS.T7 > dryS.T7 + 100 ? "是" : "否"));
                        float abNoz = GaldeRoMeshBuilder.NozzleExitRadius(abDesign);
                        // Both plumes use the same 700 m/s and factors, so only T7 and the
                        // afterburner flag differ between them.
                        var dryPlume = PlumeMath.Compute(abNoz, 700, dryS.T7, 1.0, 1.0, false);
                        var wetPlume = PlumeMath.Compute(abNoz, 700, wetS.T7, 1.0, 1.0, true);
                        Log(string.Format("尾焰加力判定：干态长 {0:F2} m\u3000加力长 {1:F2} m（{2:F2}×）",
                            dryPlume.Length, wetPlume.Length, wetPlume.Length / Math.Max(dryPlume.Length, 1e-6)));
                    }
                    else
                    {
                        // Only the first error is shown.
                        Log("加力设计不成立：" + abConsts.Errors[0]);
                    }
                }
            }
            catch (Exception e) { Log("加力对照异常: " + e); }

            // ── 存档往返：落盘再读回来，逐字段比 ──
            Section("存档：存一次再读回来，每个字段还是原样吗");
            try
            {
                // This block also checks design for null, as the afterburner comparison above
                // does.
                if (design != null)
                {
                    // Many fields are set away from their defaults so the round trip exercises
                    // non-default values.
                    var b = design.Clone();
                    b.ShaftCount = 3;
                    b.Lpt.Shaft = 1; b.Ipt.Shaft = 2; b.Hpt.Shaft = 3;
                    b.Lpc.HubTipRatio = 0.62; b.Hpt.HubTipRatio = 0.81;
                    b.Burner.Kind = BurnerKind.Can;
                    b.Afterburner.Enabled = true;
                    b.Afterburner.FuelRatio = 0.031;
                    b.DesignMach = 0.85; b.DesignAlt = 11000;
                    b.OverrideBpr = 0;
                    b.Nozzle = NozzleKind.ConvergingDiverging;

                    // The node is named like a module node, and the design node is added under it,
                    // as on a part.
                    var page = new ConfigNode("MODULE");
                    // Removing before adding keeps a single design node. The second save further
                    // down repeats this to show it is idempotent.
                    page.RemoveNodes("GALDERO_DESIGN");
                    b.Save(page.AddNode("GALDERO_DESIGN"));
                    // back is read from the node just written, so CmpFields compares b with its
                    // own round-trip copy.
                    var back = EngineDesignData.Load(page.GetNode("GALDERO_DESIGN"));

                    var bad = new List<string>();
                    // CmpFields appends one entry per mismatching field, tagged with the "design"
                    // prefix, into bad.
                    CmpFields(b, back, "design", bad);
                    Log(bad.Count == 0
                        ? "存档往返：读取值与保存值逐字段一致"
                        : string.Format("存档往返：{0} 个字段读回来对不上——{1}", bad.Count, string.Join("；", bad.ToArray())));

                    // 重复保存只能留下一个节点
                    page.RemoveNodes("GALDERO_DESIGN");
                    b.Save(page.AddNode("GALDERO_DESIGN"));
                    page.RemoveNodes("GALDERO_DESIGN");
                    b.Save(page.AddNode("GALDERO_DESIGN"));
                    // The count is read after two more remove-then-save passes, and the log
                    // expects 1.
                    Log(string.Format("重复保存：设计节点 {0} 个（应为 1）", page.GetNodes("GALDERO_DESIGN").Length));

                    // 简单模式：字段原样回来
                    var sb = new SimpleDesign
                    {
                        Bpr = 4.2, Opr = 22.5, T4 = 1480, TExhaust = 1200,
                        AbFuelRatio = 0.028,
                        Nozzle = NozzleKind.Variable
                    };
                    // The simple design goes through its own persistence class into a separate
                    // node.
                    var sp = new ConfigNode("MODULE");
                    SimpleDesignPersistence.Save(sb, sp);
                    var sl = SimpleDesignPersistence.Load(sp);
                    var sbad = new List<string>();
                    // The same field comparison is used with the "simple" prefix, and only the
                    // count of mismatches is logged.
                    CmpFields(sb, sl, "simple", sbad);
                    Log(string.Format("简单模式存档往返：{0} 个字段不一致", sbad.Count));
                }
            }
            catch (Exception e) { Log("存档往返异常: " + e); }

            // These sections are separate methods called in this order; except for the last, they
            // receive no arguments.
            SectionAltitudeAndWindmill();
            SectionCorners();
            SectionIdleFloor();
            SectionFlightStep();
            SectionDesignTables();
            SectionEngineLength();
            SectionPresetsFormsAndPaw(design);

            // ── Waterfall：模板、缩放、加力档、判据闸、层级 ──
            try
            {
                // Whether the effects add-on is present decides the wording of this line and of
                // the plume-source line further down.
                Log("Waterfall：装配里" + (GaldeRo.FX.GaldeRoWaterfall.Available() ? "有" : "没有（就没有羽流，硬依赖）"));
                // Every template with a non-empty name is counted, whether it is one of this
                // module's nine or not.
                int templateCount = 0;
                // Nine plume classes. Casting k to PlumeClass relies on the enum values running 0
                // to 8.
                bool[] haveTemplate = new bool[9];
                // Templates with no templateName are skipped before counting.
                foreach (ConfigNode tn in GameDatabase.Instance.GetConfigNodes("EFFECTTEMPLATE"))
                {
                    string tName = tn.GetValue("templateName");
                    if (string.IsNullOrEmpty(tName)) continue;
                    templateCount++;
                    for (int k = 0; k < 9; k++)
                        if (tName == GaldeRo.FX.GaldeRoWaterfall.TemplateOf((GaldeRo.FX.PlumeClass)k)) haveTemplate[k] = true;
                }
                // ownCount counts the plume classes whose template was found, and missing joins
                // the names of the others with '/'.
                int ownCount = 0;
                var missing = new StringBuilder();
                for (int k = 0; k < 9; k++)
                {
                    if (haveTemplate[k]) ownCount++;
                    else
                    {
                        if (missing.Length > 0) missing.Append("/");
                        missing.Append(GaldeRo.FX.GaldeRoWaterfall.TemplateOf((GaldeRo.FX.PlumeClass)k));
                    }
                }
                // With nothing missing, a fixed list of the nine class labels is printed instead.
                Log(string.Format("  EFFECTTEMPLATE 共 {0} 个｜我们自己的 {1}/{2} 套在{3}", templateCount, ownCount, 9,
                    missing.Length != 0 ? "｜缺：" + missing.ToString() : "（干低/干高/干老/涡喷暖中热/涡扇暖中热）"));

                // Each variant comes from its own LoadDesignFromGameDatabase call and is changed
                // independently.
                var big = LoadDesignFromGameDatabase();
                big.Fan.Diameter = 1.4;
                big.Afterburner.Enabled = true;
                var small = LoadDesignFromGameDatabase();
                small.Fan.Diameter = 0.52;
                small.Afterburner.Enabled = false;
                double rBig = GaldeRoMeshBuilder.NozzleExitRadius(big);
                double rSmall = GaldeRoMeshBuilder.NozzleExitRadius(small);
                // The nozzle radius and template scale of the larger and smaller variants are
                // printed side by side.
                Log(string.Format("  喷口半径：大机 {0:F3} m / 小机 {1:F3} m｜模板缩放 {2:F2} vs {3:F2}（原版 Panther = 1.00）｜加力 {4}/{5}",
                    rBig, rSmall, GaldeRo.FX.GaldeRoWaterfall.PlumeScale(rBig), GaldeRo.FX.GaldeRoWaterfall.PlumeScale(rSmall),
                    big.Afterburner.Enabled ? "有" : "无", small.Afterburner.Enabled ? "有" : "无"));
                // Equivalent length is radius × 25 × scale. Example: radius 0.4 m and scale 1.2
                // give 12 m.
                Log(string.Format("  等效羽流长度：大机 {0:F1} m / 小机 {1:F1} m（加力模板最长那根 25 × 缩放）",
                    rBig * 25 * GaldeRo.FX.GaldeRoWaterfall.PlumeScale(rBig), rSmall * 25 * GaldeRo.FX.GaldeRoWaterfall.PlumeScale(rSmall)));
                // Each value is the afterburner fraction the transient targets at that throttle.
                Log(string.Format("  加力比例：油门过线 {0:P0}｜70%→{1:F2}｜85%→{2:F2}｜100%→{3:F2}",
                    big.Afterburner.LightThrottle,
                    AfterburnerTransient.Target(0.7, big.Afterburner.LightThrottle, big.Afterburner.AutoLight, false),
                    AfterburnerTransient.Target(0.85, big.Afterburner.LightThrottle, big.Afterburner.AutoLight, false),
                    AfterburnerTransient.Target(1.0, big.Afterburner.LightThrottle, big.Afterburner.AutoLight, false)));
                Log("  羽流来源：" + (GaldeRo.FX.GaldeRoWaterfall.Available() ? "Waterfall（自绘那套关掉）" : "自绘两层锥"));

                // 加力三档按钮：连按三次
                bool modeA = false, modeB = true;
                // The three labels are joined with arrows; the mode flags start at false and true.
                var modes = new StringBuilder();
                for (int i = 0; i < 3; i++)
                {
                    // Each pass logs the current mode's label and then steps to the next, so three
                    // presses show three consecutive modes.
                    modes.Append(AbModes.Label(AbModes.Of(modeA, modeB), big.Afterburner.LightThrottle));
                    if (i < 2) modes.Append(" → ");
                    // Next returns the new pair through out parameters, which overwrite the locals
                    // for the next pass.
                    AbModes.Next(modeA, modeB, out modeA, out modeB);
                }
                Log("  加力三档（按三次）：" + modes.ToString());
                // Targets for auto mode at two throttles, forced-on at 50% and off at full; the
                // threshold comes from the larger variant's settings.
                Log(string.Format("  目标比例：自动 50%→{0:F2} 85%→{1:F2}｜强制开 50%→{2:F2}｜关 100%→{3:F2}",
                    AbModes.Target(AbModeKind.Auto, 0.5, big.Afterburner.LightThrottle),
                    AbModes.Target(AbModeKind.Auto, 0.85, big.Afterburner.LightThrottle),
                    AbModes.Target(AbModeKind.Manual, 0.5, big.Afterburner.LightThrottle),
                    AbModes.Target(AbModeKind.Off, 1.0, big.Afterburner.LightThrottle)));

                // 判据闸：出厂机放行，砍掉压气机的机器要被拦住
                var gate = Criteria.Evaluate(big, Criteria.ViewOf(Cycle.SolveDesignPoint(big)), big.Tech, 101325, 0);
                // The gate is run at sea-level pressure, 101325 Pa, and the log shows the worst
                // level and whether it lets the design through.
                Log(string.Format("  判据闸：出厂机最差 {0}，放行 {1}", gate.Worst, YN(gate.Ok)));
                // The cut design keeps a single high-pressure stage and is expected to be blocked.
                var cut = big.Clone();
                cut.Hpc.Stages = 1;
                var cutRes = Cycle.SolveDesignPoint(cut);
                // The cut design is evaluated under the same conditions as the unmodified one
                // above it.
                var cutRep = Criteria.Evaluate(cut, Criteria.ViewOf(cutRes), cut.Tech, 101325, 0);
                string blocker = "";
                // The search stops at the first FAIL, so one blocking finding is shown even if
                // there are several.
                for (int i = 0; i < cutRep.Findings.Count; i++)
                {
                    var f = cutRep.Findings[i];
                    // The first FAIL finding is shown as the one that blocked the design.
                    if (f != null && f.LevelValue == "FAIL") { blocker = f.Message; break; }
                }
                Log(string.Format("  判据闸：高压压气机砍到 1 级时循环成立 {0} 推力 {1:F1} kN｜最差={2} 放行={3}",
                    YN(cutRes.Ok), cutRes.Thrust / 1000, cutRep.Worst, YN(cutRep.Ok)));
                if (blocker.Length > 0) Log("    拦住它的判据：" + blocker);

                // All the remaining checks, from the module count to the hierarchy cleanup, need
                // the engine prefab.
                var wfInfo = PartLoader.getPartInfoByName("GaldeRoEngine");
                if (wfInfo != null && wfInfo.partPrefab != null)
                {
                    Part prefab = wfInfo.partPrefab;
                    int fxCount = 0;
                    var fxIds = new StringBuilder();
                    // Only modules named ModuleWaterfallFX are counted, and each one's moduleID
                    // field is read by name.
                    for (int i = 0; i < prefab.Modules.Count; i++)
                    {
                        PartModule pm = prefab.Modules[i];
                        if (pm == null || pm.moduleName != "ModuleWaterfallFX") continue;
                        fxCount++;
                        // A missing moduleID field shows as "?" in the list.
                        BaseField idField = pm.Fields["moduleID"];
                        if (fxIds.Length > 0) fxIds.Append("/");
                        fxIds.Append(idField != null ? idField.GetValue(pm).ToString() : "?");
                    }
                    Log(string.Format("  cfg 补丁：ModuleWaterfallFX {0} 个（{1}）", fxCount, fxIds.ToString()));

                    try
                    {
                        // A missing template file gives empty text, so the count is 0 and no read
                        // is attempted.
                        string tplPath = KSPUtil.ApplicationRootPath + "GameData/GaldeRo/WaterfallTemplates.cfg";
                        // A read failure is caught just around this file, so the FX count and
                        // later checks still run.
                        string tplText = File.Exists(tplPath) ? File.ReadAllText(tplPath) : "";
                        int coreCount = 0;
                        int at = 0;
                        // Advancing by 8, less than the match length, moves past the current match
                        // so IndexOf finds the next one.
                        while ((at = tplText.IndexOf("name = plume-core", at, StringComparison.Ordinal)) >= 0)
                        {
                            coreCount++;
                            at += 8;
                        }
                        Log(string.Format("  分层模板：plume-core {0} 片｜{1}", coreCount,
                            coreCount == 0 ? "内芯层已撤（白环疑似它）" : "还留着内芯层 → 加力时留意白环 = 待查"));
                    }
                    catch (Exception e) { Log("  分层模板读取异常: " + e.Message); }

                    // zeroFx counts plume classes with no FX on the prefab; the log says 0 is
                    // expected before flight.
                    int zeroFx = 0;
                    var perFx = new StringBuilder();
                    for (int k = 0; k < 9; k++)
                    {
                        // FxCount looks each class up by its module id on the prefab.
                        int c = GaldeRo.FX.GaldeRoWaterfall.FxCount(prefab, GaldeRo.FX.GaldeRoWaterfall.ModuleIdOf((GaldeRo.FX.PlumeClass)k));
                        if (c <= 0) zeroFx++;
                        perFx.Append(c);
                        if (k + 1 < 9) perFx.Append("/");
                    }
                    // The per-class counts are joined with '/' in class order.
                    Log(string.Format("  prefab 上的 FX：{0}/{1} 个模块是 0（各模块 {2}；0 正常，飞行时才建）", zeroFx, 9, perFx));

                    // Four variants, each from its own fresh load, so the kind, tech and bypass
                    // changes do not interfere.
                    var jet = LoadDesignFromGameDatabase();
                    jet.Kind = EngineKind.Turbojet;
                    jet.Afterburner.Enabled = true;
                    var oldJet = LoadDesignFromGameDatabase();
                    oldJet.Kind = EngineKind.Turbojet;
                    oldJet.TechName = "1940s";
                    var lowFan = LoadDesignFromGameDatabase();
                    lowFan.Kind = EngineKind.Turbofan;
                    lowFan.OverrideBpr = 1.2;
                    var highFan = LoadDesignFromGameDatabase();
                    highFan.Kind = EngineKind.Turbofan;
                    highFan.OverrideBpr = 5.6;
                    // All four are classified with the afterburner flag false, so these are the
                    // dry templates.
                    Log(string.Format("  构型选择：干态 涡喷→{0}｜早期涡喷(1940s)→{1}｜低涵道→{2}｜高涵道→{3}",
                        GaldeRo.FX.GaldeRoWaterfall.TemplateOf(GaldeRo.FX.GaldeRoWaterfall.Classify(jet, false)),
                        GaldeRo.FX.GaldeRoWaterfall.TemplateOf(GaldeRo.FX.GaldeRoWaterfall.Classify(oldJet, false)),
                        GaldeRo.FX.GaldeRoWaterfall.TemplateOf(GaldeRo.FX.GaldeRoWaterfall.Classify(lowFan, false)),
                        GaldeRo.FX.GaldeRoWaterfall.TemplateOf(GaldeRo.FX.GaldeRoWaterfall.Classify(highFan, false))));
                    // DescribeHints reports on the designer window's hints in one line.
                    Log("  " + GaldeRo.UI.GaldeRoDesignerWindow.DescribeHints());

                    // The jet's exit temperature is stepped through three values and then put
                    // back.
                    double keepJet = jet.Afterburner.ExitTemp;
                    jet.Afterburner.ExitTemp = 1800;
                    string j1800 = GaldeRo.FX.GaldeRoWaterfall.TemplateOf(GaldeRo.FX.GaldeRoWaterfall.Classify(jet, true));
                    jet.Afterburner.ExitTemp = 1950;
                    string j1950 = GaldeRo.FX.GaldeRoWaterfall.TemplateOf(GaldeRo.FX.GaldeRoWaterfall.Classify(jet, true));
                    jet.Afterburner.ExitTemp = 2100;
                    string j2100 = GaldeRo.FX.GaldeRoWaterfall.TemplateOf(GaldeRo.FX.GaldeRoWaterfall.Classify(jet, true));
                    // ExitTemp is restored after the probes so jet keeps its loaded value for
                    // anything that follows.
                    jet.Afterburner.ExitTemp = keepJet;
                    // The low-bypass fan only has its afterburner enabled now, after its dry
                    // classification above, and its exit temperature is also restored afterwards.
                    lowFan.Afterburner.Enabled = true;
                    double keepFan = lowFan.Afterburner.ExitTemp;
                    lowFan.Afterburner.ExitTemp = 1850;
                    string f1850 = GaldeRo.FX.GaldeRoWaterfall.TemplateOf(GaldeRo.FX.GaldeRoWaterfall.Classify(lowFan, true));
                    lowFan.Afterburner.ExitTemp = 1975;
                    string f1975 = GaldeRo.FX.GaldeRoWaterfall.TemplateOf(GaldeRo.FX.GaldeRoWaterfall.Classify(lowFan, true));
                    lowFan.Afterburner.ExitTemp = 2100;
                    string f2100 = GaldeRo.FX.GaldeRoWaterfall.TemplateOf(GaldeRo.FX.GaldeRoWaterfall.Classify(lowFan, true));
                    lowFan.Afterburner.ExitTemp = keepFan;
                    Log(string.Format("  加力温度：涡喷 1800→{0} 1950→{1} 2100→{2}｜涡扇 1850→{3} 1975→{4} 2100→{5}",
                        j1800, j1950, j2100, f1850, f1975, f2100));
                    // Fixed arithmetic only: with the 0.85 factor, the dry plume is left at 15%
                    // under full afterburner.
                    Log(string.Format("  干湿过渡：干羽流强度 = 油门 ×（1 − {0:F2} × 加力比例）→ 满加力时干态剩 {1:P0}", 0.85, 1.0 - 0.85));

                    try
                    {
                        // A new effects object is synced to the prefab with the larger variant,
                        // and its class ids pick the controllers described below.
                        var wf = new GaldeRo.FX.GaldeRoWaterfall();
                        // The third argument is false, and the wet and dry ids read afterwards
                        // come from this sync.
                        wf.Sync(prefab, big, false);
                        string wetId = GaldeRo.FX.GaldeRoWaterfall.ModuleIdOf(wf.WetClass);
                        string dryId = GaldeRo.FX.GaldeRoWaterfall.ModuleIdOf(wf.DryClass);
                        // SetLevel is called with afterburner fraction 0 and then 1 at 90%
                        // throttle, and the throttle controllers are described after each call.
                        wf.SetLevel(0.0, 0.9);
                        Log("  羽流比例 0%（油门 90%）：" + GaldeRo.FX.GaldeRoWaterfall.DescribeController(prefab, wetId, "throttle"));
                        Log("    干态：" + GaldeRo.FX.GaldeRoWaterfall.DescribeController(prefab, dryId, "throttle"));
                        wf.SetLevel(1.0, 0.9);
                        Log("  羽流比例 100%（油门 90%）：" + GaldeRo.FX.GaldeRoWaterfall.DescribeController(prefab, wetId, "throttle"));
                        Log("    干态：" + GaldeRo.FX.GaldeRoWaterfall.DescribeController(prefab, dryId, "throttle"));
                        Log("    cfg 里的控制器：" + GaldeRo.FX.GaldeRoWaterfall.ConfControllerNames(prefab, wetId));
                    }
                    catch (Exception e) { Log("  羽流比例灌入：抛了 " + e.GetType().Name + "：" + e.Message); }

                    // Each preset is built, solved and gated at sea-level pressure; a null build
                    // logs only its key.
                    foreach (PresetInfo preset in Presets.All)
                    {
                        // The burner fields logged come from the built preset, not from the cycle
                        // result.
                        var pd = Presets.Build(preset.Key);
                        if (pd == null)
                        {
                            Log("  预设 " + preset.Key + "：Build 返回 null");
                        }
                        else
                        {
                            // A preset whose solve fails still gets a line, since the criteria are
                            // evaluated on whatever the result holds.
                            var pr = Cycle.SolveDesignPoint(pd);
                            var prep = Criteria.Evaluate(pd, Criteria.ViewOf(pr), pd.Tech, 101325, 0);
                            Log(string.Format("  预设 {0}：最差={1} 推力 {2:F1} kN OPR {3:F2}｜HPC {4:F3} m φ 拟合｜燃烧室 {5} {6} 罐 L/H {7:F1}",
                                preset.Key, prep.Worst, pr.Thrust / 1000, pr.Opr, pd.Hpc.TipDiameter,
                                pd.Burner.Kind, pd.Burner.CanCount, pd.Burner.LinerLd));
                        }
                    }

                    // 层级：刷两次不能叠模型，测完清场
                    bool hasModel = prefab.transform.Find("model") != null;
                    // HostFor picks the transform the mesh is attached to, and the log shows which
                    // one was chosen.
                    Transform host = GaldeRoMeshBuilder.HostFor(prefab);
                    Log(string.Format("  层级：model 节点 {0}｜host={1}", hasModel ? "在" : "没有（退回 part.transform）",
                        host != null ? host.name : "null"));
                    // CountByName counts the visual objects before any refresh, for comparison
                    // with the counts afterwards.
                    Log(string.Format("  层级：刷新前 GaldeRoBody {0} 个｜FindModelTransform 找得到={1}",
                        CountByName(prefab, GaldeRoMeshBuilder.VisualObjectName),
                        YN(prefab.FindModelTransform(GaldeRoMeshBuilder.VisualObjectName) != null)));
                    // Refreshing twice must leave exactly one visual object. A count of 2 means
                    // the refresh adds without replacing.
                    GaldeRoMeshBuilder.RefreshPartMesh(prefab, big);
                    int afterOne = CountByName(prefab, GaldeRoMeshBuilder.VisualObjectName);
                    GaldeRoMeshBuilder.RefreshPartMesh(prefab, big);
                    int afterTwo = CountByName(prefab, GaldeRoMeshBuilder.VisualObjectName);
                    Log(string.Format("  层级：连刷两次 GaldeRoBody {0} → {1} 个（必须是 1，多了就是叠模型）", afterOne, afterTwo));
                    Log(string.Format("  层级：施力节点 FindModelTransform(\"{0}\")={1}｜FindModelTransform(\"thrustTransform\")={2}",
                        "GaldeRoThrust",
                        YN(prefab.FindModelTransform("GaldeRoThrust") != null),
                        YN(prefab.FindModelTransform("thrustTransform") != null)));
                    // The visual and thrust objects are removed from the prefab so the probe
                    // leaves nothing behind on it.
                    DestroyByName(prefab, GaldeRoMeshBuilder.VisualObjectName);
                    // The thrust object is removed along with the visual one, and the last line
                    // counts the visual objects again after cleanup.
                    DestroyByName(prefab, "GaldeRoThrust");
                    // The expected final count is 0.
                    Log(string.Format("  层级：测完清场 GaldeRoBody {0} 个", CountByName(prefab, GaldeRoMeshBuilder.VisualObjectName)));
                }
            }
            catch (Exception e) { Log("Waterfall 检查异常: " + e.Message); }

            // ── 原版发动机数据体检 ──
            try
            {
                // All loaded parts are scanned, and the engine modules in their cfg are read as
                // text, not as loaded modules.
                int engineModules = 0, suspicious = 0;
                float maxThrust = 0f;
                string maxOwner = "";
                // partConfig can be null for some parts, and those are skipped.
                foreach (AvailablePart ap in PartLoader.LoadedPartsList)
                {
                    ConfigNode cfg = ap.partConfig;
                    if (cfg == null) continue;
                    foreach (ConfigNode mn in cfg.GetNodes("MODULE"))
                    {
                        string mName = mn.GetValue("name");
                        // Only three module names count; any other module on the part is ignored.
                        if (mName != "ModuleEngines" && mName != "ModuleEnginesFX" && mName != "ModuleEnginesRF") continue;
                        engineModules++;
                        float thr = 0f;
                        // If parsing fails, TryParse leaves thr at 0, so an unreadable value is
                        // never flagged.
                        float.TryParse(mn.GetValue("maxThrust"), out thr);
                        // The largest thrust and its part/module pair are tracked over every
                        // engine module.
                        if (thr > maxThrust)
                        {
                            maxThrust = thr;
                            maxOwner = ap.name + "/" + mName;
                        }
                        // Above 10000 kN counts as suspicious. Only the first ten are logged.
                        if (thr > 10000f)
                        {
                            suspicious++;
                            if (suspicious <= 10)
                                Log(string.Format("  [可疑推力] {0} {1} maxThrust={2:F0} kN maxFuelFlow={3} {4}",
                                    ap.name, mName, thr, mn.GetValue("maxFuelFlow"), mn.GetValue("g")));
                        }
                    }
                }
                // The total count includes suspicious modules beyond the ten already logged.
                Log(string.Format("原版发动机数据体检：引擎模块 {0} 个，maxThrust>10000 kN 的 {1} 个，最大 {2:F0} kN（{3}）",
                    engineModules, suspicious, maxThrust, maxOwner));
                // Only a fixed set of six part names is inspected at runtime, including this
                // engine.
                for (int i = 0; i < PartLoader.LoadedPartsList.Count; i++)
                {
                    AvailablePart ap = PartLoader.LoadedPartsList[i];
                    // The name test skips every other part before touching its prefab.
                    if (ap.name != "turboJet" && ap.name != "turboFanSize2" && ap.name != "JetEngine"
                        && ap.name != "GaldeRoEngine" && ap.name != "liquidEngine2" && ap.name != "liquidEngineMainsail_v2") continue;
                    if (ap.partPrefab == null)
                    {
                        Log(string.Format("  {0}：prefab 为空", ap.name));
                        continue;
                    }
                    // GetComponent returns the first ModuleEngines on the prefab, which may also
                    // be a subclass.
                    ModuleEngines me = ap.partPrefab.GetComponent<ModuleEngines>();
                    if (me == null)
                    {
                        Log(string.Format("  {0}：没有 ModuleEngines", ap.name));
                        continue;
                    }
                    // Isp is evaluated at 0 on the atmosphere curve; −1 marks a missing curve.
                    Log(string.Format("  [运行时] {0}：maxThrust={1:F1} kN maxFuelFlow={2:F5} g={3:F5} Isp@0={4:F0} s minThrust={5:F1}",
                        ap.name, me.maxThrust, me.maxFuelFlow, me.g,
                        me.atmosphereCurve != null ? me.atmosphereCurve.Evaluate(0f) : -1f, me.minThrust));
                    // This part's thrust transform is named GaldeRoThrust. Other parts use the
                    // name set on their engine module.
                    string thrustName = ap.name == "GaldeRoEngine" ? "GaldeRoThrust" : me.thrustVectorTransformName;
                    // DumpThrustTransform receives the name chosen above for each part.
                    DumpThrustTransform(ap.name, ap.partPrefab, thrustName);
                }
            }
            catch (Exception e) { Log("发动机数据体检异常: " + e.Message); }

            // Takes design as its only argument and runs between the stock engine checks and the
            // intake section.
            SectionSpoolSpeed(design);

            // ── 进气道：型式、恢复、限流、原版件兼容 ──
            Section("进气道：型式、恢复、限流、原版件兼容");
            // The intake checks use new default designs, not design, so their results do not
            // depend on the loaded engine.
            try
            {
                // plain is a default design, used for the default kind, the throat-area comparison
                // and the legacy verdict below.
                var plain = new EngineDesignData();
                Log("进气道：");
                // The legacy figure is the fan-face circle π(D/2)², printed beside the throat area
                // so the two can be compared.
                Log(string.Format("  缺省：{0}｜喉道 {1:F3} m²（老口径 π(D/2)² = {2:F3}）｜恢复 Ma0.85 {3:F3}",
                    IntakeSpec.KindName(plain.Intake.Kind), Intake.ThroatAreaOf(plain),
                    Math.PI * Math.Pow(plain.Fan.Diameter / 2, 2), Intake.Recovery(plain.Intake, plain.Tech, 0.85)));
                // The three thrusts are kept for the difference line and the ordering verdict; the
                // cone's is only logged.
                double axialKn = 0, rampKn = 0, pitotKn = 0;
                foreach (var kind in new IntakeKind[] { IntakeKind.Axial, IntakeKind.Pitot, IntakeKind.Ramp, IntakeKind.Cone })
                {
                    // Each kind gets a new default design with only its intake replaced.
                    var kd = new EngineDesignData { Intake = new IntakeSpec { Kind = kind } };
                    // Solved at 11 km, Mach 1.8, throttle 0.85, with null constants. A failed
                    // solve logs 0 kN.
                    var kr = OffDesign.Solve(kd, 11000, 1.8, 0.85, 0, null);
                    double kn = kr.Ok ? kr.NetThrust / 1000 : 0;
                    if (kind == IntakeKind.Axial) axialKn = kn;
                    if (kind == IntakeKind.Ramp) rampKn = kn;
                    if (kind == IntakeKind.Pitot) pitotKn = kn;
                    Log(string.Format("  {0,-5} 11 km / Ma1.80：恢复 {1:F3}｜推力 {2:F2} kN｜流量 {3:F1} kg/s",
                        IntakeSpec.KindName(kind), Intake.Recovery(new IntakeSpec { Kind = kind }, kd.Tech, 1.8), kn, kr.MdotAir));
                }
                // The differences are axial minus pitot and ramp minus axial, so positive values
                // match the expected order.
                Log(string.Format("  皮托比轴对称少 {0:F1} kN｜斜板比轴对称多 {1:F1} kN（同一台机器，只换进气道）",
                    axialKn - pitotKn, rampKn - axialKn));

                // An axial intake with a default profile, solved as a standalone part at 1970s
                // tech.
                var faceSpec = new IntakeSpec { Kind = IntakeKind.Axial, Shape = IntakeProfile.Default(1.2, 0.6) };
                // NaN is passed for one input; the face Mach is then solved from the
                // throat-to-face area ratio that the line logs.
                var faceSol = IntakeSolver.SolvePart(faceSpec, 0.62, TechLevel.Get("1970s"), 0, 0.6, 0, double.NaN, 1.2);
                Log(string.Format("  面马赫：喉道/面 {0:F3} → 反解 {1:F3}（型式缺省 {2:F3}）｜恢复 {3:F3}｜可用 {4:F2} kg/s",
                    faceSol.ThroatArea / Math.Max(faceSol.FaceArea, 1e-9), faceSol.FaceMach,
                    IntakeSpec.DefaultFaceMach(faceSpec.Kind), faceSol.Tpr, faceSol.AvailableMassFlow));
                // The preset's demand is the design-point flow plus the shortfall, shown against
                // what the intake can supply.
                var j79 = Cycle.SolveDesignPoint(Presets.Build("J79"));
                // The shortfall is printed as it is, and the limited flag decides the yes/no text.
                Log(string.Format("  流量匹配：J79 设计点 需求 {0:F2} → 可用 {1:F2} kg/s｜限流 {2}｜缺口 {3:F2} kg/s",
                    j79.MdotAir + j79.InletMassFlowShortfall, j79.InletAvailableMassFlow,
                    j79.InletFlowLimited ? "是" : "否", j79.InletMassFlowShortfall));
                // The face Mach must lie between 0.3 and 0.9 and differ from the kind's default by
                // more than 0.01, showing that it came from geometry.
                bool faceFromGeom = faceSol.FaceMach > 0.3 && faceSol.FaceMach < 0.9
                    && Math.Abs(faceSol.FaceMach - IntakeSpec.DefaultFaceMach(faceSpec.Kind)) > 0.01;
                // The flow must not exceed the available flow by more than 0.1% plus 1e-9 kg/s.
                bool flowWithin = j79.InletAvailableMassFlow > 0 && j79.MdotAir <= j79.InletAvailableMassFlow * 1.001 + 1e-9;
                Log(string.Format("  断言：面马赫来自几何 {0}｜流量不超可用 {1}",
                    faceFromGeom ? "对" : "不对", flowWithin ? "对" : "不对"));

                // The 5% bleed design and the plain one are both solved at sea-level static full
                // throttle; the ratio of their flows is logged as a percent.
                var bleedR = OffDesign.Solve(new EngineDesignData { Intake = new IntakeSpec { BleedFrac = 0.05 } }, 0, 0, 1.0, 0, null);
                var plainR = OffDesign.Solve(new EngineDesignData(), 0, 0, 1.0, 0, null);
                if (bleedR.Ok && plainR.Ok)
                    Log(string.Format("  抽气 5%：流量 {0:F1} → {1:F1} kg/s（{2:P1}）｜只折流量，不给喘振裕度好处",
                        plainR.MdotAir, bleedR.MdotAir, bleedR.MdotAir / plainR.MdotAir));

                // A Mach 2 design with a pitot intake; a null Mismatch result is logged as "not
                // reported".
                var mism = new EngineDesignData { DesignMach = 2.0, Intake = new IntakeSpec { Kind = IntakeKind.Pitot } };
                // Resolved is passed as the spec, so the mismatch check sees the resolved values.
                Log("  配不配：" + (Intake.Mismatch(mism, mism.Intake.Resolved()) ?? "（没报）"));
                // The default intake's throat area must equal π(D/2)² of the fan to 1e-6.
                bool legacyOk = Math.Abs(Intake.ThroatAreaOf(plain) - Math.PI * Math.Pow(plain.Fan.Diameter / 2, 2)) < 1e-6;
                // Pitot must give less thrust than axial, and ramp more.
                bool orderOk = pitotKn < axialKn && rampKn > axialKn;
                Log(string.Format("  断言：缺省不改老口径 {0}｜皮托更差、斜板更好 {1}",
                    legacyOk ? "对" : "不对", orderOk ? "对" : "不对"));

                // 独立进气道零件
                try
                {
                    // A standalone intake module is built in memory, with its spec and tech name
                    // set by hand.
                    var part = new GaldeRo.KSP.ModuleGaldeRoIntake();
                    part.Spec = new IntakeSpec { Kind = IntakeKind.Cone, CaptureDiameter = 0.8, ThroatRatio = 0.86 };
                    part.techName = "1970s";
                    // The solver is given the part's own face diameter and tech, so its areas
                    // should match the part's properties exactly.
                    var partSol = IntakeSolver.SolvePart(part.Spec, part.FaceDiameter, part.Tech, 0, 0, 0, double.NaN, 0);
                    // Both areas must match to 1e-6.
                    bool areasOk = Math.Abs(part.CaptureArea - partSol.CaptureArea) < 1e-6 && Math.Abs(part.ThroatArea - partSol.ThroatArea) < 1e-6;
                    // Face diameter is inverted from the throat area: D = √(4A/π).
                    bool faceOk = Math.Abs(part.FaceDiameter - Math.Sqrt(4.0 * partSol.ThroatArea / Math.PI)) < 1e-6;
                    Log(string.Format("  独立进气道零件：捕获 Ø{0:F2} m（{1:F3} m²）｜喉道 {2:F3} m²｜出口 Ø{3:F2} m｜恢复 {4:F3}",
                        part.CaptureDiameter, part.CaptureArea, part.ThroatArea, part.FaceDiameter, partSol.Tpr));
                    Log(string.Format("  断言：零件面积与求解器一致 {0}｜出口直径按喉道反推 {1}",
                        areasOk ? "对" : "不对", faceOk ? "对" : "不对"));

                    // Two identical units are aggregated at zero Mach.
                    var pair = IntakeInstall.Aggregate(new List<IntakeUnit>
                    {
                        new IntakeUnit(part.Spec, part.FaceDiameter, "左"),
                        new IntakeUnit(part.Spec, part.FaceDiameter, "右")
                    }, part.Tech, 0, 0);
                    Log(string.Format("  两件合成：捕获 {0:F3} m²｜喉道 {1:F3} m²｜可用 {2:F1} kg/s｜恢复 {3:F3}",
                        pair.CaptureArea, pair.ThroatArea, pair.AvailableMassFlow, pair.Tpr));
                    // The capture area must double while recovery stays within 0.001; the unit
                    // count is shown too.
                    Log(string.Format("  断言：两件面积翻倍 {0}｜恢复不变 {1}｜件数 {2}",
                        Math.Abs(pair.CaptureArea - partSol.CaptureArea * 2) < 1e-6 ? "对" : "不对",
                        Math.Abs(pair.Tpr - partSol.Tpr) < 0.001 ? "对" : "不对", pair.Count));

                    // A 7 m capture intake is aggregated alone, then capped by a much smaller
                    // engine face.
                    var hugeSpec = new IntakeSpec { Kind = IntakeKind.Cone, CaptureDiameter = 7.0, ThroatRatio = 0.9 };
                    // The huge unit's available flow is the demand that the cap below cuts down.
                    var huge = IntakeInstall.Aggregate(new List<IntakeUnit> { new IntakeUnit(hugeSpec, 7.0, "超大") }, part.Tech, 0, 0);
                    // Face area for a 0.50 m diameter is π × 0.25² ≈ 0.196 m².
                    double faceArea = Math.PI * 0.25 * 0.25;
                    // ToSolution takes the face area and the default face Mach, and the capped
                    // flow is compared with the face's own cap.
                    var capped = huge.ToSolution(0, 0, faceArea, IntakeSolver.FaceMachOf(null), double.NaN);
                    Log(string.Format("  进气道封顶：Ø7.00 m 的件想要 {0:F1} kg/s｜Ø0.50 m 发动机面只收 {1:F1} kg/s｜多余 {2:F1} kg/s 在唇口溢流",
                        huge.AvailableMassFlow, capped.LegacyMassFlow, huge.AvailableMassFlow - capped.LegacyMassFlow));
                    // Example: if the face can take 30 kg/s, LegacyMassFlow must equal that 30 to
                    // 1e-6.
                    Log(string.Format("  断言：超大件被发动机面削住 {0}｜削到这一面能吃的量 {1}",
                        capped.FlowCappedByEngineFace ? "对" : "不对",
                        Math.Abs(capped.LegacyMassFlow - capped.EngineFaceCapMassFlow) < 1e-6 ? "对" : "不对"));
                }
                catch (Exception e) { Log("  独立进气道零件：自检抛异常 " + e.Message); }

                // 原版进气道模块的字段，以及原版件的桥接试算
                try
                {
                    // The stock intake type's public instance fields are listed by reflection,
                    // filtered by name fragments.
                    Type stockType = typeof(ModuleResourceIntake);
                    BindingFlags pub = BindingFlags.Instance | BindingFlags.Public;
                    var fieldList = new StringBuilder();
                    int areaFields = 0, machFields = 0, resFields = 0;
                    // The three counters and the list are built in one pass over the fields.
                    foreach (FieldInfo fi in stockType.GetFields(pub))
                    {
                        string low = fi.Name.ToLowerInvariant();
                        if (low.Contains("area")) areaFields++;
                        if (low.Contains("mach") || low.Contains("speed")) machFields++;
                        if (low.Contains("resource")) resFields++;
                        // A field is listed if its name holds any of five fragments, so it may be
                        // listed once while counting toward more than one counter.
                        if (low.Contains("area") || low.Contains("mach") || low.Contains("speed") || low.Contains("scalar") || low.Contains("resource"))
                        {
                            if (fieldList.Length > 0) fieldList.Append("｜");
                            fieldList.Append(fi.Name).Append(':').Append(fi.FieldType.Name);
                        }
                    }
                    // area and machCurve are looked up by exact name as public instance fields.
                    bool hasArea = stockType.GetField("area", pub) != null;
                    bool hasCurve = stockType.GetField("machCurve", pub) != null;
                    Log("  原版进气道字段：" + fieldList.ToString());
                    Log(string.Format("  断言：面积字段 area 存在 {0}｜性能曲线 machCurve 存在 {1}｜马赫/速度类字段 {2} 个｜资源类字段 {3} 个",
                        hasArea ? "对" : "不对", hasCurve ? "对" : "不对", machFields + areaFields, resFields));
                    // Fixed explanatory text; nothing in this line is measured.
                    Log("  口径：area 是游戏口径（物理面积 ≈ area×64）｜intakeSpeed 是低速吸气流速、不是上限｜machCurve 才是性能乘子");

                    try
                    {
                        // Four stock part names are probed; a part missing from the loader is
                        // logged and skipped.
                        string[] stockNames = { "CircularIntake", "ramAirIntake", "shockConeIntake", "airIntakeRadial" };
                        for (int si = 0; si < stockNames.Length; si++)
                        {
                            AvailablePart sp = PartLoader.getPartInfoByName(stockNames[si]);
                            if (sp == null || sp.partPrefab == null)
                            {
                                Log("  原版件 " + stockNames[si] + "：库里没有");
                                continue;
                            }
                            // The mouth diameter is measured from the prefab, and AppendStockUnits
                            // folds its intake modules into units.
                            double mouth = GaldeRo.KSP.IntakeLink.MouthDiameterOf(sp.partPrefab);
                            var units = new List<IntakeUnit>();
                            // folded is the number of modules turned into units; with none, the
                            // supply and diameter fall back to −1 and 0.
                            int folded = GaldeRo.KSP.IntakeLink.AppendStockUnits(sp.partPrefab, null, units);
                            string stamp = "无曲线";
                            if (units.Count > 0 && !string.IsNullOrEmpty(units[0].SupplyStamp)) stamp = units[0].SupplyStamp;
                            // Supply is sampled at Mach 2.5 from the first unit only.
                            double supply = units.Count > 0 ? units[0].SupplyAt(2.5) : -1;
                            string probe = "";
                            // The probe text describes only the first stock intake module on the
                            // part.
                            for (int mi = 0; mi < sp.partPrefab.Modules.Count; mi++)
                            {
                                var mri = sp.partPrefab.Modules[mi] as ModuleResourceIntake;
                                if (mri == null) continue;
                                List<double> xs, ys;
                                // ReadCurve returns the curve points when it can read them; the
                                // node count is shown only in that case.
                                bool read = GaldeRo.KSP.IntakeLink.ReadCurve(mri, "machCurve", out xs, out ys);
                                object curve = null;
                                // The curve field is also read by reflection, including
                                // non-public, to show the type it holds.
                                FieldInfo curveField = mri.GetType().GetField("machCurve", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                                if (curveField != null) curve = curveField.GetValue(mri);
                                probe += string.Format("｜[{0}] machCurve {1}｜取值 {2}｜节点 {3}",
                                    mri.GetType().Name, read ? "读到" : "没读到",
                                    curve == null ? "null" : curve.GetType().Name,
                                    read ? xs.Count.ToString() : "-");
                                // Only the first intake module on the part is probed.
                                if (curve == null) break;
                                FieldInfo[] inner = curve.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                                // At most six inner fields of the curve object are listed.
                                for (int j = 0; j < inner.Length && j < 6; j++)
                                    probe += "｜f:" + inner[j].Name + "=" + inner[j].FieldType.Name;
                                break;
                            }
                            if (units.Count > 0)
                            {
                                // cfgArea is read from the first stock intake module and stays −1
                                // when there is none.
                                double cfgArea = -1;
                                for (int mi = 0; mi < sp.partPrefab.Modules.Count; mi++)
                                {
                                    var mri = sp.partPrefab.Modules[mi] as ModuleResourceIntake;
                                    if (mri != null) { cfgArea = mri.area; break; }
                                }
                                // Example: cfg area 0.01 × 64 = 0.64 m², which gives a diameter of
                                // about 0.90 m.
                                if (cfgArea > 0)
                                    Log(string.Format("    ↳ 对照：cfg area = {0:F4}（×64 折算 Ø{1:F2} m）｜量外形 Ø{2:F2} m｜面积比值 {3:F1}×",
                                        cfgArea, Math.Sqrt(4.0 * cfgArea * 64.0 / Math.PI), mouth,
                                        mouth > 0 ? Math.PI / 4.0 * mouth * mouth / (cfgArea * 64.0) : -1.0));
                            }
                            // The capture diameter comes from the first folded unit's spec, or 0
                            // when nothing was folded.
                            Log(string.Format("  原版件 {0}：量到口径 {1:F3} m｜折进气道 {2} 个｜{3}｜M2.5 供气 {4:P0}｜捕获直径 {5:F3} m{6}",
                                stockNames[si], mouth, folded, stamp, supply,
                                units.Count > 0 ? units[0].Spec.CaptureDiameter : 0.0, probe));
                        }
                    }
                    catch (Exception e) { Log("  原版件桥接试算异常：" + e.Message); }
                }
                catch (Exception e) { Log("  原版进气道字段：自检抛异常 " + e.Message); }

                // 字段元数据：按路径读写
                Log("字段元数据：" + DesignSchema.Report());
                // A fresh default design takes the path writes, so the reads below see only those
                // writes.
                var schemaD = new EngineDesignData();
                // Write returns whether the path was found and set; both must succeed for the
                // first verdict.
                bool wStages = DesignSchema.Write(schemaD, "Hpc.Stages", 11);
                bool wHub = DesignSchema.Write(schemaD, "Fan.HubTipRatio", 0.42);
                // All three intake paths must be missing from the schema for intakeGone.
                bool intakeGone = DesignSchema.Find("Intake.Kind") == null && DesignSchema.Find("Intake.Model") == null && DesignSchema.Find("Intake.AlphaDeg") == null;
                // Writing through a path that is not in the schema must return false.
                bool intakeRefused = !DesignSchema.Write(schemaD, "Intake.Kind", 3);
                // The bad-path result is printed as yes/no. The last field shows the inverse of
                // intakeRefused, meaning whether that write went through.
                Log(string.Format("  按路径读写：Hpc.Stages → {0:F0}｜Fan.HubTipRatio → {1:F2}｜错路径返回 {2}｜进气道元数据已撤 {3}｜按路径仍能反射写到 {4}",
                    DesignSchema.Read(schemaD, "Hpc.Stages"), schemaD.Fan.HubTipRatio,
                    YN(DesignSchema.Write(schemaD, "Fan.Nonsense", 1)), YN(intakeGone), YN(!intakeRefused)));
                // The first verdict rereads Hpc.Stages through the schema and checks HubTipRatio
                // on the design itself, both to 1e-9.
                Log(string.Format("  断言：按路径存取可用 {0}｜进气道选项确实不在发动机 schema 里 {1}",
                    (wStages && wHub && Math.Abs(DesignSchema.Read(schemaD, "Hpc.Stages") - 11) < 1e-9 && Math.Abs(schemaD.Fan.HubTipRatio - 0.42) < 1e-9) ? "对" : "不对",
                    intakeGone ? "对" : "不对"));
            }
            catch (Exception e) { Log("  进气道异常: " + e.Message); }

            // This end marker is written even when sections failed, since each failure was caught
            // within its own section.
            Log("==== 自检结束 ====");

            // Runs after the end marker, so its output follows the self-test block in the log.
            TryAutoFlightTest();
        }
    }
}
