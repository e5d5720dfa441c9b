/*
 * Holds design-level checks for the control system, thrust vectoring and air relight, plus a
 * result-level self-sustaining check. It also holds the flow helpers that CheckRotor and
 * CheckShafts use. The control, vectoring and relight checks read only EngineDesignData and rely
 * on ControlSystem and Relight for era caps, ceilings and ignition windows. CheckSustain reads
 * flags that ViewOf stored as 1.0 or 0.0. AxialVelocity and FlowCoefficient turn mass flow and
 * annulus geometry into velocities, and Share splits compressor work between LPC and HPC.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaldeRo.Core
{
    /// <summary>
    /// 出厂前验收器（控制与启动部分）。管的是相容性：单机会转起来、推力算得出有什么用，
    /// 零件装不装得进去、转起来会不会裂才是验收器的事。
    /// 只读快照，不改任何东西。
    /// </summary>
    public static partial class Criteria
    {
        // --- 控制 · 矢量器 · 空中再起动 · 自持 ---

        /// <summary>
        /// 控制判据。选了这个年代造不出的控制系统时报一条 WARN：设计里不会报错，
        /// 但运行时按年代上限生效——验收器要把这件事说清楚，而不是静默。
        /// 随后按控制形式报它能做什么、不能做什么。
        /// </summary>
        public static List<Finding> CheckControl(EngineDesignData d)
        {
            var o = new List<Finding>();
            if (d == null) return o;

            // The warning compares ranks, so choosing a control kind below what the era allows
            // raises nothing.
            ControlKind ceiling = ControlSystem.Allowed(d.Tech);
            if (ControlSystem.Rank(d.Control) > ControlSystem.Rank(ceiling))
                o.Add(new Finding("control.era", "WARN",
                    string.Format(Loc.T("{0} 造不出「{1}」，只能做「{2}」：设计里选高的也不会报错，运行时按年代上限生效", "{0} could not build 「{1}」, only 「{2}」: picking the higher one raises no error, but at runtime the era cap applies"), d.TechName, ControlSystem.KindName(d.Control), ControlSystem.KindName(ceiling)),
                    0, 0, "", ""));

            // Each control kind adds one descriptive OK line; any kind not listed falls through to
            // the full-authority digital text.
            switch (d.Control)
            {
                case ControlKind.None:
                    o.Add(new Finding("control.none", "OK", Loc.T("无控：油门直接给油，没有限温/限转/加速度限幅。猛推就喘、超温就烧，这是年代特征不是 bug", "No control: the throttle feeds fuel directly, with no temperature, speed or acceleration limiting. Slam it and it surges, overtemp it and it burns. That is the era, not a bug"), 0, 0, "", ""));
                    break;
                case ControlKind.Mechanical:
                    o.Add(new Finding("control.mech", "OK", Loc.T("纯机械调速器：离心配重压转速（98.5%），0.40/s 加速度限幅；没有热电偶反馈，所以不限温——超温只反映在涡轮寿命上", "Pure mechanical governor: flyweights hold 98.5%, acceleration limited to 0.40/s; no thermocouple feedback so no temperature limiting, and overtemp only shows up in turbine life"), 0, 0, "", ""));
                    break;
                case ControlKind.Hydro:
                    // The extra warning applies only to hydromechanical control with an enabled
                    // afterburner that does not auto-light.
                    if (d.Afterburner != null && d.Afterburner.Enabled && !d.Afterburner.AutoLight)
                        o.Add(new Finding("control.hydro_ab", "WARN", Loc.T("机械液压 + 手动加力：液压系统不认加力段的温度，靠飞行员记着别在低空长时间开加力", "Hydromechanical with manual afterburner: the hydraulics ignore afterburner temperature; the pilot has to remember not to hold it low and slow"), 0, 0, "", ""));
                    o.Add(new Finding("control.hydro", "OK", Loc.T("机械液压：有限温、限转与 0.90/s 的加速度限幅；不认识喘振裕度，猛推仍会喘", "Hydromechanical: temperature and speed limiting, 0.90/s acceleration limit; blind to surge margin, so a hard slam still surges"), 0, 0, "", ""));
                    break;
                case ControlKind.Analog:
                    o.Add(new Finding("control.analog", "OK", Loc.T("模拟式 FADEC：限温（0.5% 余地）、限转（99.5%）、2.20/s 加速度限幅；算不出喘振裕度，也不会超转切油", "Analog FADEC: temperature limiting (0.5% margin), speed 99.5%, 2.20/s acceleration limit; it cannot compute surge margin and will not cut fuel on overspeed"), 0, 0, "", ""));
                    break;
                case ControlKind.Fadec:
                default:
                    o.Add(new Finding("control.fadec", "OK", Loc.T("全权限数字：限温（0.5% 余地）、限转（100%）、2.20/s 加速度限幅，喘振裕度见底时主动压油门", "Full-authority digital: temperature limiting (0.5% margin), speed 100%, 2.20/s acceleration limit, and it backs the throttle off when surge margin bottoms out"), 0, 0, "", ""));
                    break;
            }
            return o;
        }

        /// <summary>
        /// 矢量喷口判据。没开矢量时一条 OK；配固定收敛喷管时 FAIL；
        /// 否则按最大偏转角判，偏满时报轴向与侧向推力份额。
        /// </summary>
        public static List<Finding> CheckVectoring(EngineDesignData d)
        {
            var o = new List<Finding>();
            // A null design counts as vectoring off and still yields one OK finding.
            if (d == null || !d.ThrustVectoring)
            {
                o.Add(new Finding("nozzle.vector_off", "OK", Loc.T("喷口固定，推力始终沿机身轴线", "Fixed nozzle: thrust always stays on the hull axis"), 0, 0, "", ""));
                return o;
            }

            // 固定收敛喷管没有可动段，矢量器无处可装
            if (d.Nozzle == NozzleKind.Converging)
            {
                o.Add(new Finding("nozzle.vector_conflict", "FAIL", Loc.T("矢量喷口配固定收敛喷管：收敛喷管没有可动段，偏不了。改成可变或收扩", "Vectoring with a fixed converging nozzle: there is no moving section to deflect. Switch to variable or converging-diverging"), 0, 0, "", ""));
                return o;
            }

            double gm = d.GimbalMaxDeg;
            // A deflection under 2° or over 22° warns. Between those, the OK text gives the cosine
            // and sine of the angle, so 15° leaves 96.6% axial and 25.9% lateral.
            if (gm < 2)
                o.Add(new Finding("nozzle.gimbal", "WARN", string.Format(Loc.T("最大偏转 {0:F1}°：小于 2° 基本感觉不到，只在配平上有用", "Max deflection {0:F1} deg: under 2 deg you barely feel it, only good for trim"), gm), 0, 0, "", ""));
            else if (gm > 22)
                o.Add(new Finding("nozzle.gimbal", "WARN", string.Format(Loc.T("最大偏转 {0:F1}°：超过 22° 只有试验机做到过，作动筒与喷管重量会明显增加", "Max deflection {0:F1} deg: past 22 deg only test aircraft managed it, and actuators plus nozzle get noticeably heavier"), gm), 0, 0, "", ""));
            else
                o.Add(new Finding("nozzle.gimbal", "OK", string.Format(Loc.T("最大偏转 {0:F0}°：偏满时轴向推力只剩 {1:P1}、侧向 {2:P1}", "Max deflection {0:F0} deg: at full deflection axial thrust is down to {1:P1} and lateral is {2:P1}"), gm, Math.Cos(gm * Math.PI / 180), Math.Sin(gm * Math.PI / 180)), 0, 0, "", ""));

            return o;
        }

        // --- 空中再起动判据 ---

        /// <summary>
        /// 再起动判据。门槛与几何换算在 Relight 里，这里只判 11 km/Ma0.9 熄火后能不能点着，
        /// 再报这一档控制等级的点火高度上限。
        /// </summary>
        public static List<Finding> CheckRelight(EngineDesignData d)
        {
            var o = new List<Finding>();
            if (d == null) return o;

            // The ceiling is computed for the effective control level at Ma 0.90. The 11 km
            // flameout window is a separate call, and it alone decides between OK and WARN.
            var lvl = ControlSystem.Effective(d);
            double ceiling = Relight.CeilingMeters(d, 0.90, lvl);
            var r = Relight.Window(d, 11000, 0.90, -1);
            // Windmill spool is a fraction, printed times 100 as a percent.
            if (r.CanLight)
                o.Add(new Finding("start.relight", "OK",
                    string.Format(Loc.T("空中再起动：11 km/Ma0.9 熄火后点得着（风车转速 {0:F0}%，进气总压 {1:F1} kPa，门槛 {2:F0}）。这一档的点火高度上限约 {3:F0} m", "Air relight: after a flameout at 11 km/Ma0.9 it lights (windmill {0:F0}%, intake total pressure {1:F1} kPa, threshold {2:F0}). This control tier tops out near {3:F0} m"), r.WindmillSpool * 100, r.FacePressureKPa, r.MinPressureKPa, ceiling),
                    0, 0, "", ""));
            else
                o.Add(new Finding("start.relight", "WARN",
                    string.Format(Loc.T("空中再起动：11 km/Ma0.9 熄火后点不着——{0}。这一档的点火高度上限约 {1:F0} m，高过它熄火就只能滑翔到下面去再点", "Air relight: it will NOT light after a flameout at 11 km/Ma0.9 — {0}. This control tier tops out near {1:F0} m; above that a flameout means gliding down before you try again"), r.Reason, ceiling),
                    0, 0, "", ""));

            return o;
        }

        // --- 自持 ---

        /// <summary>
        /// 自持判据：当前油门下涡轮能不能带动压气机，不能的话真机空转就熄火。
        /// 停车风车状态不评价。
        /// </summary>
        public static List<Finding> CheckSustain(ResultView v)
        {
            var o = new List<Finding>();
            // Views without the self_sustaining key produce no finding.
            if (!v.Num.ContainsKey("self_sustaining")) return o;
            if (v.Num.ContainsKey("windmill") && v.Get("windmill") > 0.5)
            {
                // 停车风车状态下谈不上"自持"
                o.Add(new Finding("sustain.off", "OK", Loc.T("油门归零：停车风车状态，不评价自持", "Throttle at zero: windmilling, self-sustaining not judged"), 0, 0, "", ""));
                return o;
            }
            // The design-point view has no throttle key, so its message reads 100%.
            double th = v.Num.ContainsKey("throttle") ? v.Get("throttle") : 1.0;
            if (v.Get("self_sustaining") > 0.5)
                o.Add(new Finding("sustain.ok", "OK", string.Format(Loc.T("油门 {0:F0}% 可自持", "Self-sustaining at {0:F0}% throttle"), th * 100), 0, 0, "", ""));
            else
                o.Add(new Finding("sustain", "WARN", string.Format(Loc.T("油门 {0:F0}% 不能自持：涡轮抽不出足够功率带压气机，真实发动机会熄火", "Not self-sustaining at {0:F0}% throttle: the turbine cannot drive the compressor, and a real engine would flame out"), th * 100), 0, 0, "", ""));
            return o;
        }

        /// <summary>
        /// 轴向速度 Ca = ṁ / (ρ·A)：环形流通面积由叶尖直径与轮毂比定出，
        /// 密度按理想气体 ρ = p / (R·T)。
        /// </summary>
        public static double AxialVelocity(double mdot, double t, double p, double tipDiameter, double hubTipRatio)
        {
            // 流通面积（m²）：环形截面 = π/4·(D²−D_hub²) = π/4·D²·(1−hub²)
            // D 用叶尖直径（叶展外径），hub 用轮毂比 hubTipRatio = D_hub/D
            double area = Math.PI / 4.0 * tipDiameter * tipDiameter * Math.Max(1.0 - hubTipRatio * hubTipRatio, 1e-6);
            // Zero or negative flow returns 0, which gives phi 0 and makes CheckRotor report the
            // rotor in the stall region. The 1e-6 floor in the area keeps a hub ratio of 1 or more
            // from giving a zero or negative area.
            if (area <= 0 || mdot <= 0) return 0;
            // Example: D 1 m and hub ratio 0.4 give 0.660 m². At 101325 Pa and 288.15 K the
            // density is about 1.225 kg/m³, so 100 kg/s gives about 124 m/s. Temperature is
            // floored at 1 K so the division stays finite.
            double rho = p / (287.05 * Math.Max(t, 1.0));  // 理想气体静压密度
            return mdot / Math.Max(rho * area, 1e-9);  // 轴向速度（m/s）
        }

        /// <summary>
        /// 流量系数 φ = Ca / u（Smith chart 横坐标）。
        /// </summary>
        public static double FlowCoefficient(double mdot, double t, double p, double tipDiameter, double hubTipRatio, double u)
        {
            // A non-positive blade speed returns 0 rather than dividing.
            if (u <= 0) return 0;
            return AxialVelocity(mdot, t, p, tipDiameter, hubTipRatio) / u;
        }

        /// <summary>
        /// 压气机功份额：有 LPC/HPC 分量时直接用，否则把总压气机功按级数比例分（老结果兼容）。
        /// </summary>
        public static double Share(EngineDesignData design, ResultView v, string which)
        {
            double wLpc = v.Get("W_lpc"), wHpc = v.Get("W_hpc");
            // The split LPC and HPC work is used as soon as either is positive. The stage-count
            // split covers only results that carry just W_comp.
            if (wLpc > 0 || wHpc > 0) return which == "lpc" ? wLpc : wHpc;
            int nL = Math.Max(design.Lpc.Stages, 0), nH = Math.Max(design.Hpc.Stages, 0);
            int tot = nL + nH;
            // With no stages on either compressor, the share is 0.
            if (tot == 0) return 0;
            // Example: W_comp 20 MW with 3 LPC and 9 HPC stages gives 5 MW to the LPC and 15 MW to
            // the HPC. Any which other than lpc is treated as hpc.
            return v.Get("W_comp") * (which == "lpc" ? (double)nL : nH) / tot;
        }
    }
}
