/*
 * Builds a self-test that runs once when the main menu first loads and writes each finding both to
 * the Unity log and to a trace file in the mod's folder. Start truncates that file and launches
 * the Run coroutine, and every later line goes through Log, which appends to the file at once. The
 * helpers fall into a few groups: probes that read the game's language through reflection,
 * field-by-field comparison of design data, transform counting and removal on parts, and lookup of
 * the design node in the game database. Each section method wraps its own checks in try/catch, so
 * one failing section only logs an exception and leaves the rest to run. When a marker file
 * exists, TryAutoFlightTest loads a test craft, sets AutoFlightPending and switches to the space
 * center scene, where another class reads the flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GaldeRo.Core;
using GaldeRo.FX;
using UnityEngine;

namespace GaldeRo.Diagnostics
{
    /// <summary>
    /// 构建完整性自检。装在游戏里、启动、跑完、吐结论。
    /// </summary>
    /// <remarks>
    /// 诊断设施不是日志点缀。用户能装上就能跑，失败了用户不知道看哪，
    /// 下一步就是让他发志愿跑调试 build。那又回到了"我来、你等"。
    /// 这个类把"失败时能自己看见哪里坏了"做进产物本身。
    /// </remarks>
    [KSPAddon(KSPAddon.Startup.MainMenu, false)]
    public partial class GaldeRoSelfTest : MonoBehaviour
    {
        /// <summary>
        /// Static, so it outlives each new instance the attribute creates on later main-menu loads;
        /// this keeps the test to one run per game process.
        /// </summary>
        private static bool _ran;

        /// <summary>
        /// Built from the game's root path on every access, so it always points at the same
        /// selftest.log under GameData/GaldeRo.
        /// </summary>
        private static string TracePath => Path.Combine(KSPUtil.ApplicationRootPath, "GameData/GaldeRo/selftest.log");

        /// <summary>有自动台架任务要跑，SpaceCenter 场景起来后由它去发射。</summary>
        internal static bool AutoFlightPending;

        /// <summary>
        /// The guard is set before anything else runs, so even a run that throws part way through
        /// is not repeated on the next main-menu visit.
        /// </summary>
        void Start()
        {
            if (_ran) return;
            _ran = true;
            // WriteAllText overwrites the file, so the trace holds only the current run; file
            // errors are swallowed and the test still runs with console output only.
            try { File.WriteAllText(TracePath, "GaldeRo 自检痕迹（每条立即落盘）\r\n"); } catch { }
            StartCoroutine(Run());
        }

        /// <summary>
        /// Writes a blank line and then the title between dashes, which sets sections apart in both
        /// outputs.
        /// </summary>
        void Section(string title) { Log(""); Log("—— " + title + " ——"); }

        /// <summary>
        /// Turns a check into the Chinese words for "right" and "not right" that the log lines use.
        /// </summary>
        static string YN(bool v) => v ? "对" : "不对";

        /// <summary>
        /// True when any character falls in the CJK Unified Ideographs block U+4E00–U+9FFF; null
        /// and empty strings count as having none.
        /// </summary>
        static bool HasHan(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++) if (s[i] >= '\u4e00' && s[i] <= '\u9fff') return true;
            return false;
        }

        /// <summary>
        /// Every line is appended and flushed on its own call, so the file still holds all lines up
        /// to a crash or hang.
        /// </summary>
        void Log(string s)
        {
            Debug.Log("[GaldeRo.SelfTest] " + s);
            // The timestamp has millisecond resolution, which lets the trace show how long each
            // step took.
            try { File.AppendAllText(TracePath, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s + "\r\n"); } catch { }
        }

        /// <summary>当前温度贴图的 B/R。</summary>
        static double Ratio(double t7, double thrustN, double refN)
        {
            // Only the first (top) colour from Colors is used; the other three outputs are
            // discarded.
            GaldeRoWaterfall.Colors(t7, thrustN, refN, out Color top, out _, out _, out _);
            // Returns 0 when red is at or below 1e-4 rather than dividing by it; for example top =
            // (0.8, 0.5, 0.4) gives 0.4 / 0.8 = 0.5.
            return top.r > 1e-4f ? (double)top.b / top.r : 0;
        }

        /// <summary>
        /// 打印零件上某个 thrustTransform 的局部朝向。
        /// 节流诊断的方向问题只能每次改了都重打一遍判断。
        /// </summary>
        void DumpThrustTransform(string partName, Part prefab, string transformName)
        {
            try
            {
                if (prefab == null) return;
                // Transform.Find only matches a direct child or a slash-separated path, so the
                // model-wide search is the fallback for deeper transforms.
                var t = prefab.transform.Find(transformName);
                if (t == null) t = prefab.FindModelTransform(transformName);
                if (t == null) { Log($"    [{partName}] 找不到施力变换 {transformName}"); return; }
                // Rotating Vector3.forward by the local rotation gives the transform's forward
                // axis in its parent's space, not in world space.
                Vector3 f = t.localRotation * Vector3.forward;
                Log($"    [{partName}] 施力变换 {t.name} 局部位置 {t.localPosition.x:F2}/{t.localPosition.y:F2}/{t.localPosition.z:F2} localForward {f.x:F2}/{f.y:F2}/{f.z:F2}");
            }
            catch (Exception e) { Log($"  施力变换打印异常: {e.Message}"); }
        }

        void TryAutoFlightTest()
        {
            try
            {
                // The whole auto test is opt-in: with no marker file the method returns before
                // logging anything.
                if (!File.Exists(Path.Combine(KSPUtil.ApplicationRootPath, "GameData/GaldeRo/autotest.marker"))) return;
                string craft = Path.Combine(KSPUtil.ApplicationRootPath, "Ships/VAB/GaldeRoTest.craft");
                Log("自动台架：标记在，" + (File.Exists(craft) ? "开始载入 " + craft : "但找不到 craft：" + craft));
                if (!File.Exists(craft)) return;
                // The craft is loaded only to prove it can be parsed and to log its part count;
                // the object is not kept.
                var ship = ShipConstruction.LoadShip(craft);
                if (ship == null) { Log("自动台架：LoadShip 返回 null（craft 读不进来）"); return; }
                Log("自动台架：craft 载入成功，零件 " + ship.parts.Count + " 个");
                // Without a current game the scene change below would have no save to run in, so
                // one is made from the default save folder.
                if (HighLogic.CurrentGame == null)
                {
                    // 没有存档的时候自己建一个。
                    HighLogic.SaveFolder = "default";
                    var g = GamePersistence.LoadGame("persistent", "default", true, false);
                    if (g == null) { Log("自动台架：借默认存档建游戏失败（LoadGame 返回 null）"); return; }
                    HighLogic.CurrentGame = g;
                    Log("自动台架：借默认存档 default/persistent 建好了当前游戏");
                }
                // The flag has to be set before LoadScene, since whatever handles the space center
                // scene reads it once that scene starts.
                AutoFlightPending = true;
                Log("自动台架：转到航天中心，起飞交给 GaldeRoAutoLaunch");
                HighLogic.LoadScene(GameScenes.SPACECENTER);
            }
            catch (Exception e) { Log("自动台架异常: " + e); }
        }

        /// <summary>
        /// 读游戏自己在用的界面语言。
        /// </summary>
        /// <remarks>
        /// 这条和 GameSettings.LANGUAGE 是两回事。偏好设置存的是轮换用的代号，
        /// 目录查找用的是这里的 CurrentLanguage。
        /// </remarks>
        static string KspLanguage()
        {
            // Localizer is reached by reflection by type name, so a missing type or property gives
            // a bracketed note instead of an exception.
            try
            {
                var t = Type.GetType("KSP.Localization.Localizer, Assembly-CSharp");
                var p = t != null ? t.GetProperty("CurrentLanguage") : null;
                if (p == null) return "（没有这个属性）";
                string v = p.GetValue(null, null) as string ?? "";
                // Adds a note on whether the property is writable, because TryFormatEnglish can
                // only switch languages when it is.
                return v.Length == 0 ? "（空）" : v + (p.CanWrite ? "（可写）" : "（只读）");
            }
            catch (Exception e) { return "（读失败：" + e.GetType().Name + "）"; }
        }


        /// <summary>
        /// Counts 1 for an empty result or one that still contains an "#autoLOC" tag (a key that
        /// was not resolved) and 0 otherwise, so adding results gives the number of failed lookups.
        /// </summary>
        static int LeakCount(string formatted)
        {
            if (string.IsNullOrEmpty(formatted)) return 1;
            return formatted.IndexOf("#autoLOC", StringComparison.Ordinal) >= 0 ? 1 : 0;
        }

        static string GameLanguage()
        {
            try
            {
                var t = Type.GetType("GameSettings, Assembly-CSharp");
                // LANGUAGE is read as a static field; anything that is not a string reads as empty
                // and is reported as such.
                var f = t != null ? t.GetField("LANGUAGE") : null;
                if (f == null) return "（没有这个字段）";
                string v = f.GetValue(null) as string ?? "";
                return v.Length == 0 ? "（空）" : v;
            }
            catch (Exception e) { return "（读失败：" + e.GetType().Name + "）"; }
        }

        /// <summary>
        /// On success both ref arguments hold the English titles; on false they keep whatever the
        /// caller passed in.
        /// </summary>
        static bool TryFormatEnglish(ref string engine, ref string intake)
        {
            try
            {
                var t = Type.GetType("KSP.Localization.Localizer, Assembly-CSharp");
                var p = t != null ? t.GetProperty("CurrentLanguage") : null;
                // A read-only property means the language cannot be switched for a moment, so this
                // gives up before touching anything.
                if (p == null || !p.CanWrite) return false;
                string cur = p.GetValue(null, null) as string ?? "English";
                // The language is changed globally only around the two Format calls; the saved
                // value (English if it read as null) is written back right after.
                p.SetValue(null, "English", null);
                engine = global::KSP.Localization.Localizer.Format("#autoLOC_JF_engine_title");
                intake = global::KSP.Localization.Localizer.Format("#autoLOC_JF_intake_title");
                p.SetValue(null, cur, null);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// 逐字段比较两份设计数据，返回不相等的字段名。
        /// </summary>
        /// <remarks>
        /// 浮点按容差 2e-6 比，TechLevel 按名字比，GaldeRo.Core 里的子对象递归比，
        /// 列表逐项比，遇到第一处不同就记下下标。
        /// </remarks>
        static void CmpFields(object a, object b, string path, List<string> diffs)
        {
            // Only public instance fields are walked; properties and private state play no part in
            // the comparison.
            foreach (var f in a.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // NodeName is skipped, so two designs that differ only in node name count as
                // equal.
                if (f.Name == "NodeName") continue;
                string p = path + "." + f.Name;
                Type t = f.FieldType;
                // When b is null, every value on its side reads as null.
                object va = f.GetValue(a), vb = b == null ? null : f.GetValue(b);
                if (t == typeof(double))
                {
                    // The tolerance is absolute, not relative: 1000.000001 against 1000.000002
                    // matches, and 0.1 against 0.1001 does not.
                    if (Math.Abs((double)va - (double)vb) > 2e-6) diffs.Add(p);
                }
                else if (t == typeof(TechLevel))
                {
                    string sa = va == null ? null : ((TechLevel)va).Name;
                    string sb = vb == null ? null : ((TechLevel)vb).Name;
                    if (sa != sb) diffs.Add(p);
                }
                else if (t.IsClass && t.Namespace == "GaldeRo.Core")
                {
                    if (va == null || vb == null) { if (va != vb) diffs.Add(p); }
                    else CmpFields(va, vb, p, diffs);
                }
                else if (va is IList)
                {
                    var la = (IList)va;
                    var lb = vb as IList;
                    // A list on one side and a non-list or null on the other counts as one
                    // difference at the field path.
                    if (lb == null) { diffs.Add(p); continue; }
                    if (la.Count != lb.Count) { diffs.Add(p); continue; }
                    for (int i = 0; i < la.Count; i++)
                    {
                        // Only entries boxed as double on both sides use the tolerance; everything
                        // else falls back to object.Equals.
                        if (la[i] is double && lb[i] is double)
                        {
                            if (Math.Abs((double)la[i] - (double)lb[i]) > 2e-6) { diffs.Add(p + "[" + i + "]"); break; }
                        }
                        else if (!Equals(la[i], lb[i])) { diffs.Add(p + "[" + i + "]"); break; }
                    }
                }
                else if (!Equals(va, vb)) diffs.Add(p);
            }
        }


        /// <summary>
        /// Counts every transform in the part's hierarchy, the root included, whose GameObject has
        /// exactly this name; a null part or empty name gives 0.
        /// </summary>
        static int CountByName(Part part, string name)
        {
            if (part == null || string.IsNullOrEmpty(name)) return 0;
            int n = 0;
            CountRecursive(part.transform, name, ref n);
            return n;
        }

        /// <summary>
        /// Depth-first over all children, inactive ones included, since childCount does not filter
        /// on active state.
        /// </summary>
        static void CountRecursive(Transform t, string name, ref int n)
        {
            if (t == null) return;
            if (t.gameObject.name == name) n++;
            for (int i = 0; i < t.childCount; i++) CountRecursive(t.GetChild(i), name, ref n);
        }

        static void DestroyByName(Part part, string name)
        {
            if (part == null) return;
            // Passing true takes in inactive children too, so hidden copies are removed as well.
            var all = part.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].gameObject.name == name) UnityEngine.Object.Destroy(all[i].gameObject);
        }

        /// <summary>
        /// 从游戏数据库读真实的设计节点。
        /// 先走 PartLoader 的 partConfig，取不到再扫数据库里的 PART 节点，
        /// 设计数据在模块节点下的 GALDERO_DESIGN 子节点里。
        /// </summary>
        static EngineDesignData LoadDesignFromGameDatabase()
        {
            try
            {
                // Tries the loaded part's stored config first; any exception on this path drops
                // through to the raw database scan below.
                var info = PartLoader.getPartInfoByName("GaldeRoEngine");
                if (info != null && info.partConfig != null)
                {
                    var pn0 = FromPartNode(info.partConfig);
                    if (pn0 != null) { Debug.Log("[GaldeRo.SelfTest] 设计来源：PartLoader.partConfig"); return EngineDesignData.Load(pn0); }
                }
                Debug.Log("[GaldeRo.SelfTest] PartLoader 路径没取到，partConfig=" + (info != null ? (info.partConfig != null ? "有" : "空") : "零件不存在"));
            }
            catch (Exception e) { Debug.Log("[GaldeRo.SelfTest] PartLoader 路径异常: " + e.Message); }

            // This method is static and cannot call Log, so its diagnostics reach only the Unity
            // log, not the trace file.
            var nodes = GameDatabase.Instance.GetConfigNodes("PART");
            Debug.Log("[GaldeRo.SelfTest] 数据库里 PART 节点 " + nodes.Length + " 个");
            for (int i = 0; i < nodes.Length; i++)
            {
                // The first PART named GaldeRoEngine that carries a design node wins. A result of
                // null means neither path found one.
                if (nodes[i].GetValue("name") != "GaldeRoEngine") continue;
                Debug.Log("[GaldeRo.SelfTest] 找到 PART，子节点：" + JoinNames(nodes[i].GetNodes()));
                var pn = FromPartNode(nodes[i]);
                if (pn != null) return EngineDesignData.Load(pn);
            }
            Debug.Log("[GaldeRo.SelfTest] 数据库扫描也没找到 GALDERO_DESIGN");
            return null;
        }

        /// <summary>取某个喷管类别下酌情度判据的第一条。</summary>
        static string FirstNozzleFinding(EngineDesignData d, NozzleKind kind, bool vector)
        {
            // Works on a clone so the caller's design keeps its own nozzle and vectoring settings.
            var probe = d.Clone(); probe.Nozzle = kind; probe.ThrustVectoring = vector;
            var all = Criteria.CheckVectoring(probe);
            return all.Count > 0 ? all[0].Line() : "（没有矢量判据）";
        }

        static string FirstControlFinding()
        {
            // Pairs the "1940s" tech level with Fadec control and returns only the first line that
            // CheckControl reports.
            var all = Criteria.CheckControl(new EngineDesignData { TechName = "1940s", Control = ControlKind.Fadec });
            return all.Count > 0 ? all[0].Line() : "（没有控制系统判据）";
        }

        static string JoinNames(ConfigNode[] nodes)
        {
            // Gives a comma-separated list of node names; an empty array gives an empty string.
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < nodes.Length; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(nodes[i].name);
            }
            return sb.ToString();
        }

        static ConfigNode FromPartNode(ConfigNode partNode)
        {
            var mods = partNode.GetNodes("MODULE");
            for (int j = 0; j < mods.Length; j++)
                if (mods[j].GetValue("name") == "ModuleGaldeRoEngine")
                {
                    Debug.Log("[GaldeRo.SelfTest] 找到模块节点，子节点：" + JoinNames(mods[j].GetNodes()));
                    // The first ModuleGaldeRoEngine decides. If it has no GALDERO_DESIGN child,
                    // this returns null without looking at later modules.
                    return mods[j].GetNode("GALDERO_DESIGN");
                }
            return null;
        }

        /// <summary>极端构型、随机参数空间体检、负推力判据、进气道判据。</summary>
        void SectionCorners()
        {
            try
            {
                // Collection initialisers on Burner and Afterburner set fields on the sub-objects
                // the new design already holds.
                var extreme = Cycle.SolveDesignPoint(new EngineDesignData
                {
                    InletDiameter = 3,
                    CoreInletDiameter = 1,
                    Length = 4,
                    Burner = { ExitTemp = 2200 },
                    Afterburner = { Enabled = true, FuelRatio = 0.02, ExitTemp = 2200 }
                }, null);
                Log($"极端构型（进气 3.0 m、涡轮前 2200 K、开加力）：成立 {YN(extreme.Ok)} 推力 {extreme.Thrust / 1000:F2} kN 进气 {extreme.MdotAir:F1} kg/s 理由={(extreme.Errors.Count > 0 ? extreme.Errors[0] : "无")}");

                Section("边界：随机撒 240 组极端参数，看会不会出荒唐数");
                // 固定种子的线性同余，每次跑出同一批样本，结果可复现。
                uint seed = 20261114u;
                // Counters are not exclusive: a run that throws adds only to bad, while a run that
                // returns NaN or infinite thrust adds to bad and also to ok or fail.
                int ok = 0, fail = 0, bad = 0, negative = 0;
                string negativeExample = "";
                var r = new double[8];
                for (int n = 0; n < 240; n++)
                {
                    for (int k = 0; k < r.Length; k++)
                    {
                        // One LCG step per sample; eight draws per design, 240 designs, 1920 steps
                        // from the same seed on every run.
                        seed = seed * 1664525u + 1013904223u;
                        // Keeps the top 24 bits and divides by 2^24, so each r[k] lies in [0, 1);
                        // for example seed>>8 = 8388608 gives exactly 0.5.
                        r[k] = (seed >> 8) / 16777216.0;
                    }
                    var d = new EngineDesignData();
                    d.InletDiameter = 0.2 + 2.8 * r[0];
                    d.Length = 0.5 + 9.5 * r[1];
                    // About 30% of samples get a core inlet diameter of 0; the rest land in
                    // 0.1–2.0 m.
                    d.CoreInletDiameter = r[2] < 0.3 ? 0 : 0.1 + 1.9 * r[2];
                    d.DesignMach = 2.5 * r[3];
                    d.DesignAlt = 20000 * r[4];
                    d.Fan.Diameter = 0.2 + 2.8 * r[5];
                    d.Lpc.Stages = (int)(9 * r[6]);
                    d.Hpc.Stages = 1 + (int)(12 * r[7]);
                    d.Burner.ExitTemp = 700 + 1500 * r[7];
                    try
                    {
                        var res = Cycle.SolveDesignPoint(d, null);
                        if (res.Ok) ok++; else fail++;
                        // Negative-thrust rejections are recognised only by the text at the start
                        // of the first error message.
                        if (!res.Ok && res.Errors.Count > 0 && res.Errors[0].StartsWith("设计点净推力"))
                        {
                            negative++;
                            if (negativeExample.Length == 0) negativeExample = res.Errors[0];
                        }
                        if (double.IsNaN(res.Thrust) || double.IsInfinity(res.Thrust) || double.IsNaN(res.MdotAir) || double.IsInfinity(res.MdotAir)) bad++;
                    }
                    catch (Exception) { bad++; }
                }
                Log($"参数空间体检 240 例：设计点成立 {ok}、不成立 {fail}、异常或荒唐数 {bad}｜负推力判据拦下 {negative} 例");
                if (negativeExample.Length > 0) Log("  其中一例：" + negativeExample);

                try
                {
                    // A fixed design with several stage counts and tip diameters set by hand,
                    // logged to show how the negative-thrust check handles it.
                    var neg = new EngineDesignData();
                    neg.InletDiameter = 1.36f;
                    neg.Fan.Diameter = 2.6f;
                    neg.CoreInletDiameter = 1.16f;
                    neg.Length = 8.23f;
                    neg.Lpc.Stages = 0;
                    neg.Hpc.Stages = 6;
                    neg.Hpt.Stages = 1;
                    neg.Ipt.Stages = 2;
                    neg.Lpt.Stages = 1;
                    neg.Lpc.TipDiameter = 0.36f;
                    neg.Hpc.TipDiameter = 0.39f;
                    neg.Hpt.TipDiameter = 1.05f;
                    neg.Ipt.TipDiameter = 1.43f;
                    neg.Lpt.TipDiameter = 1.36f;
                    neg.Burner.ExitTemp = 1486;
                    neg.DesignMach = 2.35;
                    neg.DesignAlt = 14493;
                    var negRes = Cycle.SolveDesignPoint(neg, null);
                    Log($"负推力判据：成立 {YN(negRes.Ok)} 推力 {negRes.Thrust / 1000:F1} kN｜{(negRes.Errors.Count > 0 ? negRes.Errors[0] : "无")}");
                }
                catch (Exception e) { Log("负推力判据异常: " + e); }

                // The inlet findings are looked up by key in the report, and a key that is not
                // found leaves "-" in the message.
                var sup = new EngineDesignData { DesignMach = 2, DesignAlt = 11000 };
                var supConst = OffDesign.DeriveDesignConstants(sup, null);
                var supRes = OffDesign.Solve(sup, 11000, 2, 1, 0, supConst, 40, -1, 0, 1, 0, null, -1);
                var supReport = Criteria.Evaluate(sup, Criteria.ViewOf(supRes, sup.HasFan ? sup.Fan.Shaft : 0), null, 0, -1);
                string supMsg = "-", subMsg = "-";
                // If the same key shows up more than once, the last matching finding decides the
                // message.
                for (int i = 0; i < supReport.Findings.Count; i++)
                {
                    if (supReport.Findings[i].Key == "inlet.supersonic") supMsg = supReport.Findings[i].Message;
                    if (supReport.Findings[i].Key == "inlet.subsonic") subMsg = supReport.Findings[i].Message;
                }
                Log("超声速设计点判据：" + supMsg);

                var sub = new EngineDesignData { DesignMach = 0.85, DesignAlt = 11000 };
                var subConst = OffDesign.DeriveDesignConstants(sub, null);
                var subRes = OffDesign.Solve(sub, 11000, 0.85, 1, 0, subConst, 40, -1, 0, 1, 0, null, -1);
                var subReport = Criteria.Evaluate(sub, Criteria.ViewOf(subRes, sub.HasFan ? sub.Fan.Shaft : 0), null, 0, -1);
                for (int i = 0; i < subReport.Findings.Count; i++)
                    if (subReport.Findings[i].Key == "inlet.subsonic") subMsg = subReport.Findings[i].Message;
                Log("亚声速设计点判据：" + subMsg);
            }
            catch (Exception e) { Log("参数角落异常: " + e); }
        }

        /// <summary>
        /// 转子加速律：四个预设和真机 0.2→0.95 的时间对比，再拿当前设计验量纲。
        /// </summary>
        void SectionSpoolSpeed(EngineDesignData design)
        {
            try
            {
                // Names and measured 0.2→0.95 times are matched by index; the loop stops at the
                // shorter array, and a preset that fails to build is skipped.
                string[] presets = { "J85", "J79", "J57", "RD-33" };
                double[] realSettle = { 2.9, 5.0, 5.2, 3.6 };
                double worst = 0;
                for (int i = 0; i < presets.Length && i < realSettle.Length; i++)
                {
                    var p = Presets.Build(presets[i]);
                    if (p == null) continue;
                    var dc = OffDesign.DeriveDesignConstants(p, null);
                    if (dc == null || !dc.Ok) { Log($"  {presets[i]}：设计点不成立，跳过"); continue; }
                    var full = OffDesign.Solve(p, 0, 0, 1, 0, dc, 40, -1, 0, 1, 0, null, -1);
                    var law = new SpoolDynamics.Law
                    {
                        W0 = full.WComp,
                        Inertia = SpoolDynamics.Inertia(p),
                        OmegaDesign = SpoolDynamics.DesignOmega(p)
                    };
                    double settle = SpoolDynamics.SettleTime(law, 0.2, 0.95, 30);
                    // Relative error; a modelled 3.2 s against a real 2.9 s gives |3.2 − 2.9| /
                    // 2.9 ≈ 0.10, logged as 10%.
                    double dev = Math.Abs(settle - realSettle[i]) / realSettle[i];
                    // NaN deviations are kept out of the maximum, so a preset whose settle time is
                    // NaN does not count against the ±25% check.
                    if (dev > worst && !double.IsNaN(dev)) worst = dev;
                    Log($"  {presets[i]}：压气机功 {full.WComp / 1e6:F1} MW｜惯量 {law.Inertia:F1} kg·m²｜设计转速 {law.OmegaDesign:F0} rad/s｜0.2→0.95 用 {settle:F2} s（真机约 {realSettle[i]:F2} s，偏差 {dev:P0}）");
                }
                Log($"  标定系数 {1.66:F2}｜四个预设最大偏差 {worst:P0}");

                // The player's own design is solved at zero altitude and zero speed and then used
                // as the base for the scaling checks.
                var ownConst = OffDesign.DeriveDesignConstants(design, null);
                var own = OffDesign.Solve(design, 0, 0, 1, 0, ownConst, 40, -1, 0, 1, 0, null, -1);
                var baseLaw = new SpoolDynamics.Law
                {
                    W0 = own.WComp,
                    Inertia = SpoolDynamics.Inertia(design),
                    OmegaDesign = SpoolDynamics.DesignOmega(design)
                };
                double tBase = SpoolDynamics.SettleTime(baseLaw, 0.2, 0.95, 30);
                // Each variant changes one input and keeps the other two, so the time ratios
                // isolate how power and inertia scale.
                double tPower = SpoolDynamics.SettleTime(new SpoolDynamics.Law { W0 = baseLaw.W0 * 2, Inertia = baseLaw.Inertia, OmegaDesign = baseLaw.OmegaDesign }, 0.2, 0.95, 30);
                double tInertia = SpoolDynamics.SettleTime(new SpoolDynamics.Law { W0 = baseLaw.W0, Inertia = baseLaw.Inertia * 2, OmegaDesign = baseLaw.OmegaDesign }, 0.2, 0.95, 30);
                Log($"  自洽：{tBase:F2} s｜功率翻倍 {tPower:F2} s（应减半）｜惯量翻倍 {tInertia:F2} s（应翻倍）");
                // One 0.02 s step from 0.20 toward 0.95; a result at or near 0.95 would mean the
                // units of the law are off by a large factor.
                double oneFrame = baseLaw.Step(0.2, 0.95, 0.02);
                Log($"  一帧（0.02 s）从 0.20 推到 {oneFrame:F3}（一帧冲到头就是量纲错了）");

                // Ratio checks: doubling power must give 0.48–0.52 of the base time, and doubling
                // inertia 1.94–2.06 of it.
                bool sameOrder = worst < 0.25;
                bool powerHalves = Math.Abs(tPower / tBase - 0.5) < 0.02;
                bool inertiaDoubles = Math.Abs(tInertia / tBase - 2) < 0.06;
                // One frame must move the spool above 0.20 and below 0.26, so it is moving but far
                // from the 0.95 target.
                bool notOneFrame = oneFrame > 0.2 && oneFrame < 0.26;
                Log($"  断言：与真机同量级（±25%） {YN(sameOrder)}｜功率翻倍减半 {YN(powerHalves)}｜惯量翻倍翻倍 {YN(inertiaDoubles)}｜不是一帧冲到头 {YN(notOneFrame)}");
            }
            catch (Exception e) { Log("  加速律异常: " + e.Message); }
        }

        /// <summary>高空推力衰减（两档模型对比）、慢车对满油门、风车阻力。</summary>
        void SectionAltitudeAndWindmill()
        {
            try
            {
                // The default design is run through both the full off-design solver and the simple
                // model, so the two can be compared at each altitude.
                var basic = new EngineDesignData();
                var dc = OffDesign.DeriveDesignConstants(basic, null);
                var simple = new SimpleDesign();
                var sc = Simple.DesignConstants(simple);
                // The sea-level static thrust of each model is the denominator for that model's
                // altitude fractions.
                double seaFull = OffDesign.Solve(basic, 0, 0, 1, 0, dc, 40, -1, 0, 1, 0, null, -1).NetThrust;
                double seaSimple = Simple.DesignPoint(simple).NetThrust;
                double[] alts = { 6000, 11000, 15000 };
                for (int i = 0; i < alts.Length; i++)
                {
                    Gas.Isa(alts[i], out double pressure, out _);
                    // Ambient pressure over standard sea-level pressure; the logged thrust
                    // fraction is divided by this to show how closely thrust tracks pressure.
                    double pr = pressure / 101325;
                    var full = OffDesign.Solve(basic, alts[i], 0, 1, 0, dc, 40, -1, 0, 1, 0, null, -1);
                    var easy = Simple.Solve(simple, alts[i], 0, 1, -1, sc);
                    // The Max with 1 N guards against a zero or negative sea-level thrust; with 20
                    // kN at sea level and 5 kN aloft, the fraction is 0.25.
                    double fullFrac = full.NetThrust / Math.Max(seaFull, 1);
                    double easyFrac = easy.NetThrust / Math.Max(seaSimple, 1);
                    // The last figure is the full model's fraction relative to the simple one's,
                    // as a signed percent; 0.25 against 0.20 prints +25.0%.
                    Log($"{alts[i]:F0} m 高空静止：气压只有海平面的 {pr:P0}；残酷模式 {full.NetThrust / 1000:F2} kN，是海平面的 {fullFrac:P0}（即气压比的 {fullFrac / Math.Max(pr, 1e-6):F2} 倍，流量系数 {full.WcFrac:F3}）；简单模式 {easy.NetThrust / 1000:F2} kN，是海平面的 {easyFrac:P0}（气压比的 {easyFrac / Math.Max(pr, 1e-6):F2} 倍）；两档差 {(fullFrac - easyFrac) / Math.Max(easyFrac, 1e-9) * 100:+0.0;-0.0}%");
                }
                // These two solves differ only in the fourth argument, 0 against 1, which the log
                // labels idle and full throttle.
                var idle = OffDesign.Solve(basic, 0, 0, 0, 0, dc, 40, -1, 0, 1, 0, null, -1);
                var max = OffDesign.Solve(basic, 0, 0, 1, 0, dc, 40, -1, 0, 1, 0, null, -1);
                Log($"慢车对满油门：进气 {idle.MdotAir:F1} 对 {max.MdotAir:F1} kg/s（{idle.MdotAir / Math.Max(max.MdotAir, 1e-9):P0}），推力只剩 {idle.NetThrust / Math.Max(max.NetThrust, 1e-9):P0}，换算转速 {idle.NCorrected:F3}（换算流量按转速线性走；改前是按转速平方走）");
            }
            catch (Exception e) { Log("高空衰减异常: " + e); }

            try
            {
                var wd = new EngineDesignData();
                // Frontal area for the windmill drag comes from the inlet radius of the generated
                // mesh, as a plain circle.
                double radius = GaldeRoMeshBuilder.InletRadius(wd);
                double area = Math.PI * radius * radius;
                double seaThrust = OffDesign.Solve(wd, 0, 0, 1, 0, OffDesign.DeriveDesignConstants(wd, null), 40, -1, 0, 1, 0, null, -1).NetThrust;
                Log($"风车迎风面积：进气口半径 {radius:F3} m → A={area:F3} m²");
                double[] alts = { 0, 5000, 11000 };
                double[] machs = { 0, 0.4, 0.8, 0.95 };
                // Three altitudes by four Mach numbers gives twelve cases, each reported as drag,
                // Cd, share of sea-level full thrust and N2 percent.
                for (int i = 0; i < alts.Length; i++)
                    for (int j = 0; j < machs.Length; j++)
                    {
                        var w = Windmill.Compute(wd, alts[i], machs[j], area);
                        double pct = Windmill.DragPercentOfMax(w, seaThrust);
                        Log($"  风车 {alts[i],5:F0} m M{machs[j]:F2}：阻力 {w.DragN / 1000,6:F2} kN\u3000Cd {w.Cd:F2}\u3000占海平面满推力 {pct,5:F1}%\u3000N2 {w.N2Pct:F0}%");
                    }
                // At zero altitude and zero Mach there is no incoming flow, so the logged drag is
                // expected to be zero.
                var still = Windmill.Compute(wd, 0, 0, area);
                Log($"风车静止：阻力 {still.DragN / 1000:F3} kN（应为 0，没有来流）｜再点火起点 {still.SpoolStart:P0}");
            }
            catch (Exception e) { Log("风车异常: " + e); }
        }
    }
}
