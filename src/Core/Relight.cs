/*
 * Decides whether a flamed-out engine can be relit at a given altitude, Mach and spool. Window
 * looks up the pressure threshold for the effective control class and, when the caller passes a
 * negative spool, uses the windmill spool from Windmill.Compute instead. It checks spool against a
 * fixed band first and inlet total pressure second, and reports only the first failure.
 * FacePressureKPa feeds Window, CeilingMeters and Windmill.Compute alike, so a change to it moves
 * the windmill speed, the pressure check and the advised descent altitude together.
 */
using System;

namespace GaldeRo.Core
{
    /// <summary>
    /// 再点火包络：转速 + 进气总压。
    ///
    /// 真发动机不是任何时候都能点火的。燃烧室里油滴靠压差雾化、靠已有的点火器能量
    /// 引燃：转速太低压不出、油雾化不开就不能算点着；进气总压（含动压）太低，
    /// 点火能量就站不住火。两件事必须同时满足。
    ///
    /// 控制系统区分意义只在这里：FADEC 能自动重试点火并顶着低转速爬坡，没有控制系统
    /// 的机械点火机要按下按钮时已经有一点转速、进气也得够——所以档次越高，压力门槛
    /// 越低。
    /// </summary>
    public static class Relight
    {
        /// <summary>再点火允许的转速下限（占转速范围的分数）：俯冲把转速吹起来才能点。</summary>
        public const double MinSpoolFrac = 0.12;
        /// <summary>再点火允许的转速上限：转速太高时点火会富油、涡轮前温冲到过温线；
        /// 真发动机也是降低转速/收小油门之后才点。</summary>
        public const double MaxSpoolFrac = 0.70;

        /// <summary>点火需要的最低总（滞止）压 kPa。</summary>
        public static double MinPressureKPaOf(ControlKind control)
        {
            // Thresholds fall as the control class rises. None shares Mechanical's 45 kPa, and any
            // unlisted kind gets the Hydro value of 35 kPa.
            switch (control)
            {
                case ControlKind.None:
                case ControlKind.Mechanical: return 45.0;
                case ControlKind.Hydro: return 35.0;
                case ControlKind.Analog: return 28.0;
                case ControlKind.Fadec: return 20.0;
                default: return 35.0;
            }
        }

        /// <summary>是否具备自动点火：FADEC 及以上档次会自己重试点火。</summary>
        public static bool AutoRelight(ControlKind control)
        {
            // Compares ranks rather than testing for equality, so any kind ranked at or above
            // Fadec also counts as auto-relight.
            return ControlSystem.Rank(control) >= ControlSystem.Rank(ControlKind.Fadec);
        }

        /// <summary>进气道之后、压气机之前的总压（kPa）。</summary>
        public static double FacePressureKPa(EngineDesignData d, double alt, double mach)
        {
            double p, t;
            Gas.Isa(alt, out p, out t);
            // A negative Mach is treated as zero, which leaves pt equal to static pressure.
            double m = mach > 0.0 ? mach : 0.0;
            // Isentropic stagnation ratio for gamma 1.4. At Mach 0.8, 1 + 0.2·0.64 = 1.128, and
            // 1.128^3.5 ≈ 1.52.
            double pt = p * Math.Pow(1.0 + 0.2 * m * m, 3.5);
            // With no design there is no intake loss, so the result is plain freestream total
            // pressure.
            if (d != null)
            {
                // If Recovery throws, the exception is swallowed and the unrecovered pressure is
                // kept.
                try { pt *= Intake.Recovery(d.Intake, d.Tech, m); }
                catch (Exception) { }
            }
            // The divide by 1000 treats Gas.Isa pressure as pascals, as Windmill.Compute does when
            // it multiplies back by 1000.
            return pt / 1000.0;
        }

        /// <summary>
        /// 点火窗口：spool 为 [0,1] 当前逐轴/有效转速（负数=未知，取风车转速）。
        /// 压力门槛随控制系统档次变化，FADEC 可低到 20 kPa。
        /// </summary>
        public static RelightResult Window(EngineDesignData d, double alt, double mach, double spool)
        {
            // A null design is judged as Mechanical, so it needs 45 kPa.
            ControlKind control = d == null ? ControlKind.Mechanical : ControlSystem.Effective(d);
            var res = new RelightResult();
            res.MinPressureKPa = MinPressureKPaOf(control);
            // A front area of 1 m² is passed because only the spool is read here; the drag is
            // ignored.
            WindmillState wm = Windmill.Compute(d, alt, mach, 1.0);
            // The windmill spool is clamped to [0,1], and an invalid state counts as zero.
            res.WindmillSpool = wm.Valid ? Math.Max(0.0, Math.Min(1.0, wm.SpoolStart)) : 0.0;
            res.Spool = spool >= 0.0 ? spool : res.WindmillSpool;
            // The bounds are inclusive. This flag is set whether or not a Reason is written below.
            res.InSpoolWindow = res.Spool >= MinSpoolFrac && res.Spool <= MaxSpoolFrac;
            res.FacePressureKPa = FacePressureKPa(d, alt, mach);
            // Starts permissive, then the checks run in order. At spool 0.05 in thin air, only the
            // low-spool reason is reported, not the pressure one.
            res.CanLight = true;
            res.Reason = "";
            if (res.Spool < MinSpoolFrac)
            {
                res.CanLight = false;
                res.Reason = string.Format(
                    Loc.T("转速 {0:F0}% 低于再点火下限 {1:F0}%：压气机压不出压比、燃油也雾化不了，点着了也站不住火。俯冲把风车转速吹起来（这一高度风车约 {2:F0}%）再试",
                            "Spool {0:F0}% is below the relight floor {1:F0}%: the compressor makes no pressure ratio and fuel will not atomise, so even if it lights the flame will not hold. Dive to spin the windmill up (about {2:F0}% at this altitude) and try again"),
                    res.Spool * 100.0, MinSpoolFrac * 100.0, res.WindmillSpool * 100.0);
            }
            else if (res.Spool > MaxSpoolFrac)
            {
                res.CanLight = false;
                res.Reason = string.Format(
                    Loc.T("转速 {0:F0}% 高于再点火上限 {1:F0}%：这个转速点火会富油、涡轮前温冲顶。等转速掉进窗口再点（风车约 {2:F0}%）",
                            "Spool {0:F0}% is above the relight ceiling {1:F0}%: lighting here runs rich and spikes turbine inlet temperature. Let the spool fall into the window (windmill is about {2:F0}%) and try again"),
                    res.Spool * 100.0, MaxSpoolFrac * 100.0, res.WindmillSpool * 100.0);
            }
            else if (res.FacePressureKPa < res.MinPressureKPa)
            {
                // The advised altitude comes from CeilingMeters for the same Mach and control
                // class.
                res.CanLight = false;
                res.Reason = string.Format(
                    Loc.T("进气总压 {0:F1} kPa 低于这一档点火器的 {1:F0} kPa：空气太稀，点火能量不够。降到 {2:F0} m 以下再试",
                            "Inlet total pressure {0:F1} kPa is below this igniter class requirement of {1:F0} kPa: the air is too thin for the ignition energy. Descend below {2:F0} m and try again"),
                    res.FacePressureKPa, res.MinPressureKPa, CeilingMeters(d, mach, control));
            }
            // Note is written on every call, whether or not the engine can light.
            res.Note = string.Format(
                Loc.T("{0}｜转速 {1:F0}%｛窗口 {2:F0}%~{3:F0}%｝｜进气总压 {4:F1} kPa（门槛 {5:F0}）",
                        "{0} | spool {1:F0}% (window {2:F0}%-{3:F0}%) | inlet total pressure {4:F1} kPa (threshold {5:F0})"),
                control == ControlKind.None ? Loc.T("无控", "no control") : ControlSystem.KindName(control),
                res.Spool * 100.0, MinSpoolFrac * 100.0, MaxSpoolFrac * 100.0,
                res.FacePressureKPa, res.MinPressureKPa);
            return res;
        }

        /// <summary>这一档点火器能站住火的最高高度：进气总压降到门槛的那一层。
        /// 不留安全裕量。</summary>
        public static double CeilingMeters(EngineDesignData d, double mach, ControlKind control)
        {
            // Bisects altitude between 0 and 30000 m, on the assumption that face pressure falls
            // with height.
            double need = MinPressureKPaOf(control);
            double lo = 0.0;
            double hi = 30000.0;
            // The loop stops once the bracket is 1 m or less. 30000/2^15 ≈ 0.92, so 15 halvings
            // suffice and the limit of 40 is never reached.
            for (int i = 0; i < 40 && hi - lo > 1.0; i++)
            {
                double mid = 0.5 * (lo + hi);
                if (FacePressureKPa(d, mid, mach) >= need) lo = mid;
                else hi = mid;
            }
            // Returns the last altitude that still met the threshold. If sea level already fails,
            // the result stays 0.
            return lo;
        }
    }

    /// <summary>未点火/熄火时的风车状态：来流冲压带转的转速与迎风阻力。</summary>
    public struct WindmillState
    {
        public bool Valid;
        /// <summary>风车转速（0~1）：停车惯性掉到这里为止，再点火也从这里起。</summary>
        public double SpoolStart;
        public double DragN;
        public double N2Pct;
        public double Cd;
    }

    /// <summary>风车：冲压头（进气总压减静压）推着转子转，也按进气口面积挡风。</summary>
    public static class Windmill
    {
        /// <summary>风车阻力系数，按进气口面积与冲压头计。</summary>
        public const double DragCoef = 0.25;
        /// <summary>冲压头折成的来流速度每一个海平面声速给多少转速。</summary>
        public const double SpoolPerMach = 0.3;

        /// <summary>
        /// Turns the ram head into an incompressible velocity and scales it to a spool fraction. At
        /// ISA sea level, Mach 0.5 and no design, the head is about 18.8 kPa and v is about 175
        /// m/s; the spool is 0.3 times v over the reference sound speed, capped at 1.
        /// </summary>
        public static WindmillState Compute(EngineDesignData d, double alt, double mach, double frontAreaM2)
        {
            double p, t;
            Gas.Isa(alt, out p, out t);
            // Ideal-gas density from the ISA static state.
            double rho = p / (Gas.R * t);
            // Ram head at the face; below static pressure (Mach 0, intake loss) there is no flow.
            double head = Math.Max(0.0, Relight.FacePressureKPa(d, alt, mach) * 1000.0 - p);
            double v = Math.Sqrt(2.0 * head / rho);
            var w = new WindmillState();
            // Valid is always set true here, so Window's invalid branch is not reached through
            // this method.
            w.Valid = true;
            w.Cd = DragCoef;
            // Drag in newtons is 0.25 × head in pascals × area in m².
            w.DragN = DragCoef * head * frontAreaM2;
            w.SpoolStart = Math.Min(1.0, SpoolPerMach * v / Gas.SoundSpeed(Gas.T0));
            w.N2Pct = w.SpoolStart * 100.0;
            return w;
        }

        public static double DragPercentOfMax(WindmillState w, double seaLevelThrustN)
        {
            // Sea-level thrust is floored at 1 N, so a zero or negative value cannot divide by
            // zero.
            return w.DragN / Math.Max(seaLevelThrustN, 1.0) * 100.0;
        }
    }
}
