/*
 * In a flight scene, at a fixed interval the probe finds every ModuleGaldeRoEngine on the active
 * vessel and appends one line per engine to flight.log. Start truncates the log and writes a
 * header; Update then does the sampling. Each tick can also add two once-per-vessel notes, keyed
 * by root part flightID: the mount geometry, and a warning when the thrust node is tilted or
 * thrust opposes motion. While the autotest marker file exists, the tick is one second, the first
 * loaded vessel stands in for a missing active vessel, and ScriptedThrottle drives the main
 * throttle.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GaldeRo.KSP;
using UnityEngine;

namespace GaldeRo.Diagnostics
{
    // 飞行探针：进飞行场景后开始每 2 秒写一行
    // 时间 | 高度 | 马赫 | 油门 | 模型推力 | 场上推力 | 原版推力 | 油耗 | 进气量 | Isp
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class GaldeRoFlightProbe : MonoBehaviour
    {
        private const float Interval = 2f;
        /// <summary>
        /// Time.time at which the next sample is due; Start seeds it and each sampling tick moves
        /// it forward.
        /// </summary>
        private float _next;
        private int _lines;

        /// <summary>
        /// Checks the file system on each read, so creating or deleting the marker mid-flight
        /// changes the interval and throttle control from the next tick on.
        /// </summary>
        private static bool AutoTest
        {
            get
            {
                try { return System.IO.File.Exists(System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData/GaldeRo/autotest.marker")); }
                catch { return false; }
            }
        }

        private static string TracePath
        {
            get { return System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData/GaldeRo/flight.log"); }
        }

        private void Start()
        {
            try
            {
                // WriteAllText replaces the file, so each flight scene load starts the log over.
                System.IO.File.WriteAllText(TracePath,
                    "GaldeRo 飞行探针（每 2 秒一行，写完即关）\r\n" +
                    "自动台架=" + (AutoTest ? "开" : "关") + "\r\n" +
                    "时间  高度m  马赫  油门  模型推力kN(本帧)  场上推力kN  原版推力kN  油耗kg/s  原版流量kg/s  进气kg/s  Isp  N1%  N2%  EGT  点火  熄火  尾焰  加力  状态  施力点数  施力点高度m  油门命令  施力方向(零件坐标)  速度m/s  速度dot  羽流缩放  音效\r\n");
            }
            catch { }
            _next = Time.time + Interval;
        }

        // 自动台架用的油门时间表（秒，按 Time.timeSinceLevelLoad）
        // 3 点火  22 推力 50%  30 关油门  45 关机
        private bool _activated;
        /// <summary>
        /// t is Time.timeSinceLevelLoad, counted from the flight scene load. Before 22 s the throttle is always 1,
        /// and before 3 s the engine is not yet activated. Past 45 s, Shutdown is retried on every
        /// tick while the engine stays ignited.
        /// </summary>
        private float ScriptedThrottle(float t, ModuleGaldeRoEngine e)
        {
            // _activated makes activation a one-time step per probe instance; because exceptions
            // are swallowed, a failed Activate is still marked done and is not retried.
            if (t >= 3f && !_activated)
            {
                _activated = true;
                // After activating, the part's "Activate" event is hidden.
                try { e.Activate(); ((PartModule)e).Events["Activate"].active = false; } catch { }
            }
            if (t < 8f) return 1f;
            if (t < 22f) return 1f;
            if (t < 30f) return 0.5f;
            // Example: t = 25 gives 0.5, t = 40 gives 0, and any t of 45 or more also calls
            // Shutdown while the engine reports ignited.
            if (t < 45f) return 0f;
            try { if (e.EngineIgnited) e.Shutdown(); } catch { }
            return 0f;
        }

        // 已记过装法、已发过方向告警的载具（按根零件 flightID）
        private readonly List<ModuleGaldeRoEngine> _found = new List<ModuleGaldeRoEngine>();
        private readonly HashSet<uint> _mountSeen = new HashSet<uint>();
        private readonly HashSet<uint> _dirWarned = new HashSet<uint>();

        private void Update()
        {
            if (Time.time < _next) return;
            // Example: a tick at Time.time = 10 schedules the next at 11 with the marker present,
            // or at 12 without it.
            _next = Time.time + (AutoTest ? 1f : Interval);
            try
            {
                Vessel v = FlightGlobals.ActiveVessel;
                // 自动台架的本意就是没人操控，也照样记录。
                // 载具不在场景里也记一行，免得再盯着空白日志发愣。
                if (v == null && AutoTest)
                {
                    try
                    {
                        // Takes the first non-null loaded vessel; this fallback runs only in
                        // autotest mode.
                        if (FlightGlobals.VesselsLoaded != null)
                            for (int i0 = 0; i0 < FlightGlobals.VesselsLoaded.Count; i0++)
                                if (FlightGlobals.VesselsLoaded[i0] != null) { v = FlightGlobals.VesselsLoaded[i0]; break; }
                    }
                    catch { }
                }
                if (v == null)
                {
                    // A null Vessels or VesselsLoaded collection is written as a count of -1.
                    if (AutoTest) System.IO.File.AppendAllText(TracePath, DateTime.Now.ToString("HH:mm:ss") + "  无载具：ActiveVessel=null，Vessels=" + (FlightGlobals.Vessels == null ? -1 : FlightGlobals.Vessels.Count) + "，VesselsLoaded=" + (FlightGlobals.VesselsLoaded == null ? -1 : FlightGlobals.VesselsLoaded.Count) + "\r\n");
                    return;
                }

                // The list is rebuilt on every tick, so engines that leave the vessel drop out of
                // the next line.
                _found.Clear();
                foreach (Part pt in v.parts)
                {
                    foreach (PartModule pm in pt.Modules)
                    {
                        ModuleGaldeRoEngine eng = pm as ModuleGaldeRoEngine;
                        if (eng != null) _found.Add(eng);
                    }
                }
                if (_found.Count == 0)
                {
                    if (AutoTest) System.IO.File.AppendAllText(TracePath, DateTime.Now.ToString("HH:mm:ss") + "  载具在（" + v.vesselName + "，" + v.parts.Count + " 零件）但没找到 ModuleGaldeRoEngine\r\n");
                    return;
                }

                // 一次性的装法自证。装法在编辑器里定，起飞后不会再变。
                try
                {
                    // HashSet.Add returns false for a flightID already seen, so the mount line is
                    // written once per root part.
                    if (_mountSeen.Add(v.rootPart.flightID))
                    {
                        Transform tt0 = null;
                        for (int i = 0; i < _found.Count; i++)
                        {
                            ModuleGaldeRoEngine eg0 = _found[i];
                            // Uses the first engine whose first thrust transform is non-null; if
                            // none qualifies, nothing is written, and the ID stays marked anyway.
                            if (eg0.thrustTransforms != null && eg0.thrustTransforms.Count > 0 && eg0.thrustTransforms[0] != null) { tt0 = eg0.thrustTransforms[0]; break; }
                        }
                        if (tt0 != null)
                        {
                            // The thrust axis is taken as -forward of the thrust transform; a
                            // printed up=1.00, fwd=0.00, right=0.00 means it points along the
                            // vessel's up axis.
                            Vector3 oo = -tt0.forward;
                            System.IO.File.AppendAllText(TracePath, string.Format(
                                "装法：载具={0} 零件数={1} 发动机={2} 台｜推力轴·up={3:F2} 推力轴·fwd={4:F2} 推力轴·right={5:F2}｜零件up·载具up={6:F2}\r\n",
                                v.vesselName, v.parts.Count, _found.Count,
                                Vector3.Dot(oo, v.transform.up), Vector3.Dot(oo, v.transform.forward), Vector3.Dot(oo, v.transform.right),
                                Vector3.Dot(_found[0].part.transform.up, v.transform.up)));
                        }
                    }
                }
                catch { }

                if (AutoTest)
                {
                    // Only the first engine found receives the scripted activation and shutdown,
                    // while mainThrottle applies to the whole vessel.
                    float thr = ScriptedThrottle(Time.timeSinceLevelLoad, _found[0]);
                    try { FlightInputHandler.state.mainThrottle = thr; } catch { }
                }

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < _found.Count; i++)
                {
                ModuleGaldeRoEngine e = _found[i];
                double mdot = e.requestedMassFlow;
                // Flow times Isp times standard gravity gives thrust; since the flow is printed
                // ×1000 as kg/s, it is in t/s and the result is kN, e.g. 0.01 × 3000 × 9.80665 ≈
                // 294.2 kN.
                double mF = mdot * e.realIsp * 9.80665;
                // 推力方向 3 个数 + 速度方向点积。
                string tDir = "-"; string dotV = "-"; string dotN = "-";
                double vSpd = 0; double gV = 0; double gN = 0;
                Transform tt = (e.thrustTransforms != null && e.thrustTransforms.Count > 0) ? e.thrustTransforms[0] : null;
                if (tt != null)
                {
                    // Expressed in part coordinates, a correctly mounted thrust node reads about
                    // 0.00/1.00/0.00.
                    Vector3 dlocal = e.part.transform.InverseTransformDirection(-tt.forward);
                    tDir = string.Format("{0:F2}/{1:F2}/{2:F2}", dlocal.x, dlocal.y, dlocal.z);
                    Vector3d sv = (Vector3d)v.GetSrfVelocity();
                    vSpd = sv.magnitude;
                    // Below 0.05 m/s no unit velocity is formed, so the dot columns stay "-" and
                    // gV and gN stay 0.
                    if (vSpd > 0.05)
                    {
                        dotV = string.Format("{0:F2}", Vector3d.Dot(sv / vSpd, -tt.forward));
                        dotN = string.Format("{0:F2}", Vector3d.Dot(sv / vSpd, v.transform.forward));
                        gV = Vector3d.Dot(sv / vSpd, -tt.forward);
                        gN = Vector3d.Dot(sv / vSpd, v.transform.forward);
                    }

                    // 装法证据当场落盘。只在装法或方向不对时落盘，每艘载具一次，避免日志被刷满。
                    bool wrongMount = dlocal.y < 0.95f || Mathf.Abs(dlocal.x) > 0.1f || Mathf.Abs(dlocal.z) > 0.1f;
                    // A mount counts as wrong when its part-local thrust has y below 0.95 or an x
                    // or z magnitude above 0.1. Direction counts as wrong when the nose points
                    // along the velocity while thrust points against it, e.g. gN = 0.9 with gV =
                    // -0.9.
                    bool wrongDir = vSpd > 0.05 && gN > 0.2 && gV < -0.2;
                    // Only the first warning per root flightID is written, and when both
                    // conditions hold the message names the mount problem.
                    if ((wrongMount || wrongDir) && _dirWarned.Add(v.rootPart.flightID))
                    {
                        System.IO.File.AppendAllText(TracePath, string.Format(
                            "[方向告警] {0}：施力方向(零件坐标)={1}｜父节点={2}｜零件 up·载具 up={3:F2}｜机头dot={4}｜速度dot={5}\r\n",
                            wrongMount ? "施力节点朝向不对，力会被劈歪" : "机头朝前但速度朝后，推力方向反了",
                            tDir, tt.parent == null ? "(无)" : tt.parent.name,
                            Vector3.Dot(e.part.transform.up, v.transform.up), dotN, dotV));
                    }
                }
                // Sentinels keep the line complete: -999 for the thrust node height when there is
                // no transform, and a thrust ratio of 0 when maxThrust is 0.001 or less, which
                // avoids dividing by zero.
                sb.AppendFormat("{0}  h={1:F0}  Ma={2:F2}  thr={3:F3}  F模型={4:F2}  F场上={5:F2}  F原版={6:F2}  油耗={7:F4}  原版流量={8:F4}  进气={9:F1}  Isp={10:F0}  N1={11:F1}  N2={12:F1}  EGT={13:F0}  点火={14}  熄火={15}  尾焰={16}  加力={17}  状态={18}  风车={19}  施力点={20}  施力高度={21:F2}  油门命令={22:F3}  施力方向={23}  速度={24:F1}  速度dot={25}  机头dot={26}  羽流缩放={27}  音效={28}  喘振={29}  推力比={30:F3}  最大推力={31:F1}",
                    DateTime.Now.ToString("HH:mm:ss"), v.altitude, v.mach, e.currentThrottle,
                    e.modelThrustN / 1000.0, e.finalThrust, mF, e.readFuelFlow,
                    mdot * 1000, e.readMassFlow, e.realIsp, e.readN1, e.readN2, e.readEgt,
                    e.EngineIgnited, e.flameout, e.PlumeVisible ? "有" : "无", e.afterburnerLit ? "开" : "关",
                    e.readState, string.IsNullOrEmpty(e.readWindmill) ? "-" : e.readWindmill,
                    e.thrustTransforms == null ? -1 : e.thrustTransforms.Count,
                    (e.thrustTransforms != null && e.thrustTransforms.Count > 0 && e.thrustTransforms[0] != null) ? e.thrustTransforms[0].localPosition.y : -999d,
                    v.ctrlState != null ? v.ctrlState.mainThrottle : 0.0f,
                    tDir, vSpd, dotV, dotN,
                    string.IsNullOrEmpty(e.readPlumeScale) ? "-" : e.readPlumeScale,
                    string.IsNullOrEmpty(e.readSound) ? "-" : e.readSound,
                    string.IsNullOrEmpty(e.readSurge) ? "-" : e.readSurge,
                    e.maxThrust > 0.001f ? e.finalThrust / e.maxThrust : 0f,
                    e.maxThrust);
                // Engines are joined with line breaks, and the closing break is added when the
                // block is written, so each tick ends on a fresh line.
                if (i < _found.Count - 1) sb.Append("\r\n");
                }
                System.IO.File.AppendAllText(TracePath, sb.ToString() + "\r\n");
                _lines++;
            }
            catch (Exception ex)
            {
                // Only the exception's type name and message are kept, and a failure of this write
                // is itself swallowed.
                try { System.IO.File.AppendAllText(TracePath, "探针异常：" + ex.GetType().Name + ": " + ex.Message + "\r\n"); }
                catch { }
            }
        }
    }
}
