/*
 * Runs a diagnostic pass over the engine model and logs each result as a readable line.
 * Real-engine presets are solved and listed next to their reference figures. Compressor-kind and
 * burner-shape variants are built from fresh design data and compared. Scripted throttle moves
 * drive the surge model, and the engine part's panel fields are listed by reflection. Separate
 * sections check the idle floor against the stock thrust bridge and step the flight model from
 * fixed inputs. Every block has its own try/catch, so an exception is logged and the blocks after
 * it still run.
 */
using System;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using KSP.UI.Screens;
using GaldeRo.Core;
using GaldeRo.KSP;

namespace GaldeRo.Diagnostics
{
    public partial class GaldeRoSelfTest : MonoBehaviour
    {
        // ====================================================================
        // 预设机型、压气机与燃烧室形式、喘振、PAW
        // ====================================================================

        void SectionPresetsFormsAndPaw(EngineDesignData design)
        {
            // Each preset is solved from its own built design, so the incoming design is not used
            // here; it is only passed on to SectionDefectChain further down.
            try
            {
                // 每台真机预设算一遍设计点，与手册数据并排列出
                var presets = Presets.All;
                Section("预设机型：每一台算什么数，和真机手册差多少");
                // The count comes from Presets.All, so adding a preset there adds a row here
                // without touching this loop.
                Log(string.Format("真机预设：{0} 台，点一下换整套参数（几何照手册抄，psi 拟合到真机 OPR）", presets.Count));
                for (int i = 0; i < presets.Count; i++)
                {
                    var info = presets[i];
                    var pd = Presets.Build(info.Key);
                    // A null second argument is used for every design-point solve in this file, so
                    // the results depend only on the design data given.
                    var r = Cycle.SolveDesignPoint(pd, null);
                    double dry = MassCost.Estimate(pd).TotalDry;
                    // Each pair prints the model value first and the reference value from the
                    // preset info second. Thrust is divided by 1000 to match the kN reference, so
                    // a 50 000 N result prints as 50.0.
                    Log(string.Format("  {0,-6} OPR {1:F2}/{2:F1}　推力 {3:F1}/{4:F1} kN　流量 {5:F1}/{6:F1} kg/s　SFC {7:F3}/{8:F3}　干重 {9:F0}/{10:F0} kg　设计点 {11}",
                        info.Key, r.Opr, info.RealOpr, r.Thrust / 1000.0, info.RealThrustKN, r.MdotAir, info.RealMdot,
                        r.Sfc, info.RealSfc, dry, info.RealDryKg, r.Ok ? "成立" : "不成立"));
                    Log(string.Format("    进气口径 {0:F2} m（等效捕获面积，不是真机口径）｜{1}", pd.InletDiameter, info.Note));
                    Log("    " + GaldeRoMeshBuilder.DescribeProportions(pd));
                }
            }
            catch (Exception e) { Log("真机预设异常: " + e); }

            // Runs between the presets block and the compressor block, outside both try blocks, so
            // an exception it throws is not caught by this method.
            SectionSpoolReadout();

            // ------------------------------------------------------------------
            // 压气机形式：同一台机器换成离心，压比和分部件数一起变。
            // 全程只用新建的设计数据，不读状态。
            // ------------------------------------------------------------------
            try
            {
                var ax = new EngineDesignData();   // 缺省：9 级轴流
                // Kind, stage count and PsiScale are all set explicitly rather than left at
                // defaults, so the nine-stage axial baseline stays fixed even if EngineDesignData
                // defaults change.
                ax.Hpc.Kind = CompressorKind.Axial; ax.Hpc.Stages = 9; ax.Hpc.PsiScale = 1.0;
                var ax2 = ax.Clone(); ax2.Hpc.Stages = 2;
                // Every variant is cloned from ax and then only the compressor kind or stage count
                // is changed. That way OPR differences come from those two fields alone.
                var cf2 = ax.Clone(); cf2.Hpc.Kind = CompressorKind.Centrifugal; cf2.Hpc.Stages = 2;
                var cf3 = ax.Clone(); cf3.Hpc.Kind = CompressorKind.Centrifugal; cf3.Hpc.Stages = 3;
                var dAx = Cycle.SolveDesignPoint(ax, null);
                var dA2 = Cycle.SolveDesignPoint(ax2, null);
                var dC2 = Cycle.SolveDesignPoint(cf2, null);
                Log(string.Format("压气机形式：9 级轴流 OPR {0:F2}（{1}）｜2 级轴流 OPR {2:F2}｜2 级离心 OPR {3:F2}（{4}）",
                    dAx.Opr, dAx.Ok ? "成立" : "不成立", dA2.Opr, dC2.Opr, dC2.Ok ? "成立" : "不成立"));
                // The divisor is floored at 0.01, so a zero two-stage axial OPR cannot divide by
                // zero. For example, 6.0 over 3.0 prints 2.00. The ψ factor 1.9 in this message is
                // a literal; only the efficiency penalty is read from CompressorPhysics.
                Log(string.Format("  2 级离心 / 2 级轴流 = {0:F2} 倍（离心 ψ 系数 {1:F2}、效率罚 {2:F3}）",
                    dC2.Opr / Math.Max(dA2.Opr, 0.01), 1.9,
                    CompressorPhysics.EtaDelta(CompressorKind.Centrifugal)));
                // 离心级数超过 2 级靠判据——求解器和这里读的是同一份 Evaluate。
                string centWarn = "无";
                {
                    // The three-stage centrifugal case is solved and its result passed to Criteria
                    // through ViewOf. Only a WARN on comp.hpc.stages is kept, and if several
                    // match, the last message wins.
                    var r = Criteria.Evaluate(cf3, Criteria.ViewOf(Cycle.SolveDesignPoint(cf3, null)));
                    foreach (var f in r.Findings)
                        if (f.Key == "comp.hpc.stages" && f.LevelValue == "WARN") centWarn = f.Message;
                }
                Log("  3 级离心判据：" + centWarn);
                // 轴流和离心各画一份，比较分部件数。
                int nAx = GaldeRoMeshBuilder.BuildComponents(ax, false).Count;
                // Both counts come from BuildComponents with the same false flag, so the
                // difference reflects only the compressor kind.
                int nCf = GaldeRoMeshBuilder.BuildComponents(cf2, false).Count;
                Log(string.Format("  分部件数：轴流 {0} 个 → 离心 {1} 个（离心盘鼓出核心机一圈）", nAx, nCf));
            }
            catch (Exception e) { Log("压气机形式异常: " + e); }

            // ------------------------------------------------------------------
            // 燃烧室形状：罐式与环形各算一份燃烧性能，再看火焰筒太短、太长的代价，
            // 以及火焰筒太短、罐数太少时的判据。
            // ------------------------------------------------------------------
            try
            {
                var can = new EngineDesignData();         // 罐式
                can.Burner.Kind = BurnerKind.Can;
                var ann = can.Clone();
                ann.Burner.Kind = BurnerKind.Annular;     // 环形
                var annShort = ann.Clone(); annShort.Burner.LinerLd = 1.0;   // 火焰筒太短
                var annLong = ann.Clone(); annLong.Burner.LinerLd = 5.0;     // 火焰筒太长
                // BurnerPerformance takes only the burner block, so these four results do not need
                // a full cycle solve.
                var pc = Cycle.BurnerPerformance(can.Burner);
                var pa = Cycle.BurnerPerformance(ann.Burner);
                var ps = Cycle.BurnerPerformance(annShort.Burner);
                var pl = Cycle.BurnerPerformance(annLong.Burner);
                // Pressure loss is printed as 1 − Sigma. A Sigma of 0.95 therefore shows as 0.050.
                Log(string.Format("燃烧室形状：罐式 {0} 罐 L/H {1:F2} η {2:F3} ΔP/P {3:F3} 不均 {4:F2}",
                    pc.Cans, pc.Ld, pc.Eta, 1.0 - pc.Sigma, pc.PatternFactor));
                Log(string.Format("  环形 L/H {0:F2} η {1:F3} ΔP/P {2:F3} 不均 {3:F2}｜短 L/H1.0 η {4:F3}｜长 L/H5.0 ΔP/P {5:F3}",
                    pa.Ld, pa.Eta, 1.0 - pa.Sigma, pa.PatternFactor, ps.Eta, 1.0 - pl.Sigma));
                var dA = Cycle.SolveDesignPoint(ann, null);
                var dS = Cycle.SolveDesignPoint(annShort, null);
                // The last value is the relative SFC change of the short liner against the default
                // annular one. The format string forces a sign, so 0.0210 against 0.0200 prints
                // +5.0%. The 1e-9 floor guards against a zero baseline SFC.
                Log(string.Format("  设计点（锁 T4）：L/H 缺省 {0:F2} kN SFC {1:F4}｜L/H 1.0 {2:F2} kN SFC {3:F4}（{4:+0.0;-0.0}%）",
                    dA.Thrust / 1000.0, dA.Sfc, dS.Thrust / 1000.0, dS.Sfc,
                    (dS.Sfc / Math.Max(dA.Sfc, 1e-9) - 1.0) * 100.0));
                // 火焰筒太短的判据、罐数太少的判据——判据和求解器读的是同一份。
                string warnShort = "无", warnCans = "无";
                // Non-WARN findings are skipped first, so information-level findings with the same
                // keys never overwrite the "无" placeholders.
                foreach (var f in Criteria.Evaluate(annShort, Criteria.ViewOf(Cycle.SolveDesignPoint(annShort, null))).Findings)
                {
                    if (f.LevelValue != "WARN") continue;
                    if (f.Key == "burner.liner") warnShort = f.Message;
                    if (f.Key == "burner.cans") warnCans = f.Message;
                }
                Log("  火焰筒太短判据：" + warnShort);
                // The can-count check runs on a can-type clone with CanCount 2. A burner.cans
                // warning here replaces any message picked up from the short-liner run above.
                var three = can.Clone(); three.Burner.CanCount = 2;
                foreach (var f in Criteria.Evaluate(three, Criteria.ViewOf(Cycle.SolveDesignPoint(three, null))).Findings)
                    if (f.Key == "burner.cans" && f.LevelValue == "WARN") warnCans = f.Message;
                Log("  罐数太少判据：" + warnCans);
                // 形状只改机匣段的隆起：分部件数两边对照，再列出机匣段半径系数。
                {
                    // Both meshes are built from the unmodified can and annular designs. The log
                    // compares their part counts with the shell radius factors.
                    int m1 = GaldeRoMeshBuilder.BuildComponents(can, false).Count,
                        m2 = GaldeRoMeshBuilder.BuildComponents(ann, false).Count;
                    Log(string.Format("  半径：罐式机匣段 {0:F2}×RCore，环形 {1:F2}×RCore（隆起在核心机轮廓里，部件数都是 {2}/{3} 不变）",
                        GaldeRoMeshBuilder.BurnerShellFactor(can), GaldeRoMeshBuilder.BurnerShellFactor(ann), m1, m2));
                }
            }
            catch (Exception e) { Log("燃烧室形状异常: " + e); }

            // These sections run in this fixed order between the burner and surge blocks. Only
            // SectionDefectChain receives the caller's design.
            SectionMyDesign();
            SectionAfterburnerLight();
            SectionRelightWindow();
            SectionDefectChain(design);

            // ------------------------------------------------------------------
            // 喘振：缓推是安全的，猛推才会喘；同一次中等推油门，
            // 只有设计差的那台会喘。
            // ------------------------------------------------------------------
            try
            {
                // 缓推：0.2/s，压气机一直追得上
                var sA = new SurgeRuntime();
                // cA is the throttle and cdA a lagged value that trails it. Both start at 0.2, and
                // each 0.02 s step adds 0.004, so 200 steps bring the throttle exactly to 1.0.
                double cA = 0.2, cdA = 0.2; const double dtA = 0.02;
                for (int i = 0; i < 200; i++)
                {
                    double end = Math.Min(1.0, cA + 0.2 * dtA);                       // 0.2/s，压气机一直追得上
                    double ra = Surge.Rate(cA, end, dtA);
                    // A first-order lag with gain dt/1.2 ≈ 0.0167 per step, capped at 1. cdA
                    // therefore trails the ramp by roughly 1.2 s of throttle travel.
                    cdA += (end - cdA) * Math.Min(1.0, dtA / 1.2);
                    Surge.Step(sA, end, ra, cdA, 0.30, 0.10, dtA);
                    cA = end;
                }
                Log(string.Format("  缓推 0.20→1.00（0.20/s）：{0}｜风险 {1:F2}｜喘 {2} 次",
                    sA.Active ? "喘振中" : "平稳", sA.Risk, sA.Events));

                // 猛推：一步从 0.2 推到 1.0，压气机转不过来
                var sB = new SurgeRuntime();
                // The whole 0.2→1.0 jump is handed to Rate as a single 0.02 s step, so the rate it
                // returns is far above the 0.2/s ramp.
                double ryes = Surge.Rate(0.2, 1.0, dtA);
                Log("  猛推风险：" + Surge.Explain(1.0, ryes, 0.25, 0.30, 0.10));
                // The third argument here is 0.25, well below the target 1.0. In the slow ramp the
                // lagged value stays close to the throttle.
                Surge.Step(sB, 1.0, ryes, 0.25, 0.30, 0.10, dtA);
                Log(string.Format("  猛推 0.20→1.00（{0:F0}/s）：{1}｜喘 {2} 次｜叶片磨损 {3:P1}",
                    ryes, sB.Active ? "喘振中" : "平稳", sB.Events, sB.Wear));

                // 喘振发作的样子：推力掉、温度猛涨
                double minF = 9, maxF = 0, maxEgt = 0;
                // Sixty steps of 1/60 s cover one second of the surge already triggered on sB. The
                // rate is passed as 0, so any further surge comes from the existing state.
                for (int i = 0; i < 60; i++)
                {
                    Surge.Step(sB, 1.0, 0.0, 0.95, 0.30, 0.10, 1.0/60.0);
                    minF = Math.Min(minF, sB.ThrustFactor);
                    maxF = Math.Max(maxF, sB.ThrustFactor);
                    maxEgt = Math.Max(maxEgt, sB.EgtKick);
                }
                Log(string.Format("  喘振拍子：推力 ×{0:F2}~×{1:F2}｜排气温度上冲 {2:F0} K｜{3}",
                    minF, maxF, maxEgt, Surge.Describe(sB)));

                // 同一次推油门（0.55/s 中等）加上不同的设计裕度
                var bad = new SurgeRuntime();
                var good = new SurgeRuntime();
                // Both runtimes get identical inputs for 40 steps of 1/30 s (about 1.33 s). Only
                // the sixth argument differs, 0.6 for bad and 0.1 for good.
                for (int i = 0; i < 40; i++)
                {
                    Surge.Step(bad,  0.90, 0.55, 0.70, 0.30, 0.6, 1.0/30.0);
                    Surge.Step(good, 0.90, 0.55, 0.70, 0.30, 0.1, 1.0/30.0);
                }
                Log(string.Format("  中等推 0.55/s：坏设计（裕度 0.60）喘 {0} 次｜好设计（裕度 0.10）喘 {1} 次",
                    bad.Events, good.Events));

                bool slowOk = sA.Events == 0;
                bool surgeSeen = sB.Events > 0;
                // The flutter check needs all three conditions: the thrust factor dipping below
                // 0.45, recovering above 0.85, and an EGT kick over 100 K during that second.
                bool flutter = minF < 0.45 && maxF > 0.85 && maxEgt > 100;
                bool onlyBad = bad.Events > 0 && good.Events == 0;
                Log(string.Format("  断言：缓推不喘：{0}｜猛推必喘：{1}｜拍子与温升都对：{2}｜只有坏设计才喘：{3}",
                    YN(slowOk), YN(surgeSeen), YN(flutter), YN(onlyBad)));
            }
            catch (Exception e) { Log("喘振链路异常: " + e); }

            // ------------------------------------------------------------------
            // 发动机面板：列出 PAW 上显示的字段，与原版重复的字段单独计数。
            // ------------------------------------------------------------------
            try
            {
                int shownFields = 0, dupFields = 0;
                var names = new System.Collections.Generic.List<string>();
                // Only public instance fields are scanned, and only those carrying a KSPField
                // attribute with guiActive set count as shown.
                foreach (var f in typeof(GaldeRo.KSP.ModuleGaldeRoEngine)
                             .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    var attrs = f.GetCustomAttributes(typeof(KSPField), true);
                    if (attrs.Length == 0) continue;
                    var ka = (KSPField)attrs[0];
                    if (!ka.guiActive) continue;
                    // A field whose name is in StockPawKeys is counted as a duplicate and left out
                    // of the shown list and count.
                    if (Array.IndexOf(GaldeRo.KSP.ModuleGaldeRoEngine.StockPawKeys, f.Name) >= 0) { dupFields++; continue; }
                    shownFields++;
                    names.Add(ka.guiName);
                }
                Log(string.Format("PAW：{0} 项——{1}", shownFields, string.Join(" / ", names.ToArray())));
                Log(string.Format("  原版重复项已关掉 {0} 个：同一块面板上挂着两组口径不同的数，比少一行更难查", dupFields));
            }
            catch (Exception e) { Log("PAW 清单异常: " + e); }
        }

        // ====================================================================
        // flight link: the slow-run floor + the stock-thrust bridge round trip
        // ====================================================================

        void SectionIdleFloor()
        {
            try
            {
                // 慢车抬底：输入油门 0 顶到慢车，再核对原版 API 算回的推力与热力图一致。

                var d = new GaldeRo.Core.EngineDesignData();
                // The grid is built from derived design constants. The nulls leave its optional
                // inputs unset, so this section depends only on a default design.
                var consts = GaldeRo.Core.OffDesign.DeriveDesignConstants(d);
                var grid = GaldeRo.Core.GridFactory.Build(d, consts, null, null, null);

                // In this section every Interp call keeps the second and third arguments at 0, so
                // loads are compared at a single condition.
                var full = grid.Interp(1.0, 0, 0);
                double inF = GaldeRo.Core.StockBridge.FloorInput(0);      // 输入 0 → 顶到地面慢车
                var idle = grid.Interp(inF, 0, 0);
                // Full thrust is floored at 1 N before dividing, so a zero full-thrust result
                // cannot divide by zero.
                Log(string.Format("慢车抬底：输入油门 0 → 生效 {0:F2}；满油门 {1:F2} kN，慢车 {2:F2} kN（{3:F1}%）N2 {4:F1}%",
                    inF, full.Thrust/1000.0, idle.Thrust/1000.0, idle.Thrust/Math.Max(1.0, full.Thrust)*100.0, idle.N2));

                // 没抬底时油门 0 直接算：就是慢车在游戏里消失的证据
                var unfloored = GaldeRo.Core.StockBridge.Compute(idle.Thrust/1000.0, idle.FuelFlow/1000.0, 0.0);
                // The same idle thrust and fuel flow are bridged with a throttle of 0.
                // StockThrust(0.0) is then read back to show what the stock side yields without
                // the floor.
                Log(string.Format("  不抬底（原版油门 0）：油门为 0 时慢车：{0}；原版算回推力 {1:F3} kN —— 慢车在游戏里根本不存在",
                    YN(unfloored.Idle), unfloored.StockThrust(0.0)));

                // 抬底后原版 API 真实反算出的推力
                var res = GaldeRo.Core.StockBridge.Compute(idle.Thrust/1000.0, idle.FuelFlow/1000.0, inF);
                // With the floored throttle inF, the value read back from StockThrust(inF) is
                // printed beside the model's idle thrust for direct comparison.
                Log(string.Format("  抬底后：maxFuelFlow {0:F6} t/s　Isp {1:F0} s　原版算回 {2:F2} kN（模型 {3:F2}）",
                    res.MaxFuelFlow, res.Isp, res.StockThrust(inF), idle.Thrust/1000.0));

                // 三档负载
                double maxDelta = 0;
                for (int k = 0; k < 3; k++)
                {
                    // Loads are 0.05, 0.5 and 1.0, covering near-idle, mid and full throttle.
                    double load = k == 0 ? 0.05 : k == 1 ? 0.5 : 1.0;
                    var p = grid.Interp(load, 0, 0);
                    var fb = GaldeRo.Core.StockBridge.Compute(p.Thrust/1000.0, p.FuelFlow/1000.0, load);
                    double stockP = fb.StockThrust(load) * 1000.0;
                    // The error is the relative difference in percent, with thrust floored at 1e-6
                    // N. Only the largest of the three is kept for the assertion.
                    double pctOff = Math.Abs(stockP - p.Thrust) / Math.Max(p.Thrust, 1e-6) * 100.0;
                    if (pctOff > maxDelta) maxDelta = pctOff;
                    Log(string.Format("  原版桥往返：油门 {0:P0} → 我们 {1:F2} kN｜原版算回 {2:F2} kN｜偏差 {3:F2}%",
                        load, p.Thrust/1000.0, stockP/1000.0, pctOff));
                }
                // The round trip passes when the worst of the three deviations is under 0.5%.
                Log(string.Format("  断言：原版算回的推力与热力图一致 {0}（最差偏差 {1:F2}%）",
                    maxDelta < 0.5 ? "对" : "不对", maxDelta));
            }
            catch (Exception e) { Log("慢车异常: " + e); }
        }

        void SectionFlightStep()
        {
            try
            {
                // ------------------------------------------------------------------
                // 飞行链路：纯模型，不读 FlightGlobals。
                // ------------------------------------------------------------------
                var d = new GaldeRo.Core.EngineDesignData();
                var consts = GaldeRo.Core.OffDesign.DeriveDesignConstants(d);
                var grid   = GaldeRo.Core.GridFactory.Build(d, consts, null, null, null);
                // The up and down time constants come from the same design as the grid, so spool
                // lag matches the engine being stepped.
                double tauUp = GaldeRo.Core.Spool.TauUp(d);
                double tauDown = GaldeRo.Core.Spool.TauDown(d);
                double R = GaldeRoMeshBuilder.InletRadius(d);
                // Inlet capture area is πR². A 0.5 m radius gives about 0.785 m².
                double area = Math.PI * R * R;
                double fullT = grid.Interp(1.00, 0, 0).Thrust;

                // 慢车：油门收光，过 18 秒
                double n = 0; bool placed = false;
                // n and placed are passed by reference, so they carry over between steps. The 900
                // steps of 0.020 s give 18 s, and the full-throttle step below starts from that
                // settled state.
                GaldeRo.Core.FlightStepResult idle = default;
                for (int i = 0; i < 900; i++)
                    idle = GaldeRo.Core.FlightStep.Compute(grid, 0.0, 0.020, 0, 0, true, false, true, true,
                                                 ref n, ref placed, tauUp, tauDown, area, 0.0527);
                Log(string.Format("飞行链路（收光油门 18 s）：推力 {0:F2} kN（占满油门 {1:F1}%）模式 {2} 命令 {3:F3}",
                    idle.ThrustN / 1000.0, idle.ThrustN / Math.Max(1.0, fullT) * 100.0, idle.Mode, idle.Command));

                // 满油门：下一帧的推力——转子有惯性，不是开关
                var snap = GaldeRo.Core.FlightStep.Compute(grid, 1.0, 0.020, 0, 0, true, false, true, true,
                                                 ref n, ref placed, tauUp, tauDown, area, 0.0527);
                // Only one 0.020 s step is taken after the throttle jump, so the thrust shows how
                // far the spool has risen in that step, not the steady full value.
                Log(string.Format("  满油门后一帧：{0:F2} kN（满油门 {1:F2} kN）——转子有惯性，不是开关",
                    snap.ThrustN / 1000.0, fullT / 1000.0));

                // 11 km M0.8 熄火时：风车阻力 + 再点火转速
                double n2 = 0; bool p2 = false;
                // n2 and p2 start fresh, so this case at 11 km and Mach 0.8 does not inherit the
                // ground idle state. The fifth argument is false here, where the ground runs use
                // true. n2 is read after the call and scaled by 100 for the restart speed.
                var fast = GaldeRo.Core.FlightStep.Compute(grid, 0.0, 0.020, 11000, 0.8, false, false, true, true,
                                                 ref n2, ref p2, tauUp, tauDown, area, 0.0527);
                Log(string.Format("  11km M0.8 熄火：风车 {0:F2} kN　再点火起点转速 {1:F0}%　模式 {2}",
                    fast.Windmill.DragN / 1000.0, n2 * 100.0, fast.Mode));
            }
            catch (Exception e) { Log("飞行链路异常: " + e); }
        }

        readonly StringBuilder _sb = new StringBuilder();
    }
}
