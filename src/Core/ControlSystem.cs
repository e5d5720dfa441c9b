using System;

namespace GaldeRo.Core
{
    /// <summary>
    /// Per-engine fuel-control runtime. The pilot throttle flows in as a command and a small
    /// runtime limiter bounds it: master command -> speed governor / surge limiter / overspeed
    /// protection -> the SetDemand write. Without runtime state the command is only clamped.
    /// </summary>
    public sealed class ControlRuntime
    {
        public bool Primed;               // false until the first step
        public bool LimitingSpeed;
        public bool LimitingTemp;
        public bool LimitingSurge;
        public bool RateLimited;
        public bool OverspeedTripped;     // latched overspeed protection (resets below the limit)
        public double OverspeedHold;       // overspeed hold-off timer (s)
        public double Command = 1.0;      // the constrained command, 0..1
        public double Trim;               // how much the limiter changed the command (- = reduced)
        public string Note = Loc.T("无控", "No control");

        public void Reset()
        {
            Command = 1.0;
            // Command goes back to 1.0, but with Primed false the next step starts from its own
            // demand instead.
            Primed = false;
            LimitingSpeed = LimitingTemp = LimitingSurge = RateLimited = false;
            OverspeedTripped = false;
            OverspeedHold = 0.0;
            Trim = 0.0;
            Note = Loc.T("无控", "No control");
        }
    }

    public static class ControlSystem
    {
        // Actuator slew, /s. Deceleration is allowed faster than acceleration.
        public const double HydroSlewPerSec = 0.9;
        public const double FadecSlewPerSec = 2.2;
        public const double HydroDecelPerSec = 1.4;
        public const double FadecDecelPerSec = 3.5;
        public const double OverspeedTripPct = 102.0;   // past this, trip protection
        public const double OverspeedCutFrac = 0.45;     // trip: cut fuel to ~45% of the demand
        public const double OverspeedHoldSec = 0.6;      // hold for this long once tripped, then recover
        public const double TempGain = 3.0;              // T4 ratio excess -> command trim while over-limit
        public const double SpeedGain = 4.0;             // N-error (%) -> command trim, per 100%
        public const double SurgeHoldRisk = 0.8;         // penalty above this: hold the demand back
        public const double SurgeCutRisk = 1.05;         // penalty above this: actively drop the demand
        // Mechanical era: a slow cam
        public const double MechanicalSlewPerSec = 0.4;
        public const double MechanicalDecelPerSec = 0.7;
        // Analog FADEC: same slew as the digital one, a touch slower decel.
        public const double AnalogSlewPerSec = 2.2;
        public const double AnalogDecelPerSec = 3.0;

        public static int Rank(ControlKind k)
        {
            switch (k)
            {
                case ControlKind.Mechanical: return 1;
                case ControlKind.Hydro: return 2;
                case ControlKind.Analog: return 3;
                case ControlKind.Fadec: return 4;
                default: return 0;
            }
        }

        public static double SlewOf(ControlKind k)
        {
            switch (k)
            {
                case ControlKind.Mechanical: return MechanicalSlewPerSec;
                case ControlKind.Hydro: return HydroSlewPerSec;
                case ControlKind.Analog: return AnalogSlewPerSec;
                case ControlKind.Fadec: return FadecSlewPerSec;
                default: return HydroSlewPerSec;
            }
        }

        public static double DecelOf(ControlKind k)
        {
            switch (k)
            {
                case ControlKind.Mechanical: return MechanicalDecelPerSec;
                case ControlKind.Hydro: return HydroDecelPerSec;
                case ControlKind.Analog: return AnalogDecelPerSec;
                case ControlKind.Fadec: return FadecDecelPerSec;
                default: return HydroDecelPerSec;
            }
        }

        public static string KindName(ControlKind k)
        {
            switch (k)
            {
                case ControlKind.Mechanical: return Loc.T("纯机械调速器", "Mechanical governor");
                case ControlKind.Hydro: return Loc.T("机械液压", "Hydromechanical");
                case ControlKind.Analog: return Loc.T("模拟式 FADEC", "Analog FADEC");
                case ControlKind.Fadec: return Loc.T("全权限数字", "Full-authority digital");
                default: return Loc.T("无控", "No control");
            }
        }

        /// <summary>Heuristic era allowance: 1940s no control, 1960s hydromechanical,
        /// 1970s analog, any other era full-authority digital.</summary>
        public static ControlKind Allowed(TechLevel tech)
        {
            // A missing tech level or name is treated as the 1970s, which allows analog control.
            string nm = tech != null && tech.Name != null ? tech.Name : "1970s";
            if (nm.StartsWith("1940")) return ControlKind.None;
            if (nm.StartsWith("1960")) return ControlKind.Hydro;      // 1960s hydromechanical
            if (nm.StartsWith("1970")) return ControlKind.Analog;     // 1970s analog
            if (nm.StartsWith("1990")) return ControlKind.Fadec;      // 1990s+ full-authority digital
            return ControlKind.Fadec;
        }

        /// <summary>Effective kind = the design's ControlKind clamped (not boosted) by Allowed(tech).</summary>
        public static ControlKind Effective(EngineDesignData d)
        {
            if (d == null) return ControlKind.None;
            ControlKind want = d.Control;
            ControlKind allow = Allowed(d.Tech);
            // Kinds rank 0 to 4 and unknown kinds rank 0. A design asking for more than its era
            // allows gets the allowance instead.
            return Rank(want) <= Rank(allow) ? want : allow;
        }

        /// <summary>Advance one control step: slew toward the constrained command and return it
        /// (clamped 0..1) for the SetDemand write. dt &lt;= 1e-6: a 0.02 s step is assumed.</summary>
        public static double Step(ControlRuntime rt, ControlKind kind, double cmd, double spool, double nPct,
            double t4, double t4Limit, double risk, double dt)
        {
            if (rt == null) return Clamp01(cmd);
            // Per-step flags are cleared so they describe this step only; OverspeedTripped and its
            // hold timer are not, because the trip latches across steps.
            rt.LimitingSpeed = rt.LimitingTemp = rt.LimitingSurge = rt.RateLimited = false;
            rt.Trim = 0.0;
            // NaN or infinite commands become 0, so an invalid throttle input asks for no fuel.
            cmd = Clamp01(cmd);

            if (kind == ControlKind.None)
            {
                rt.Command = cmd;
                // Primed is set even without control, so switching to a controlled kind later
                // slews from this command.
                rt.Primed = true;
                rt.Note = Loc.T("无控（油门直接给油）", "No control (throttle feeds fuel directly)");
                return cmd;
            }

            double DT = dt > 1e-6 ? dt : 0.02;
            // An unprimed runtime starts at the demand itself, so the first step has no slew to
            // limit and ignores the Command left by Reset.
            double prev = rt.Primed ? rt.Command : cmd;        // first frame: start at the demand
            double c = cmd;
            int rank = Rank(kind);
            bool hasTemp = rank >= 2;                      // hydro onward limits T4..
            bool hasSurge = rank >= 4;                     // ..but only FADEC anticipates surge
            bool fullAuth = rank >= 4;

            // Slew: separate up and down rates; ease the ramp further inside the temperature band
            double want = cmd - prev;
            double slewLimit = want >= 0 ? SlewOf(kind) : DecelOf(kind);
            double rate = slewLimit * DT;
            double tempMargin = rank >= 3 ? 0.995 : 0.98;
            double limitPct = rank >= 4 ? 100.0 : rank >= 3 ? 99.5 : 98.5;
            if (hasTemp && t4Limit > 1.0)
            {
                // The band is 6% of the limit, at least 1. With limit 1500 and margin 0.995 the
                // threshold is 1492.5 and the band 90; T4 = 1447.5 gives headroom 0.5 and halves
                // the rate. At or above the threshold the rate is 0, so the slew holds the
                // previous command against increases; decreases keep the full rate.
                double headroom = (t4Limit * tempMargin - t4) / Math.Max(1.0, t4Limit * 0.06);
                if (want > 0 && headroom < 1.0) rate *= headroom > 0 ? headroom : 0.0;
            }
            // Ease the ramp toward the N1 limit so the actuator does not slam into it.
            if (want > 0)
            {
                // Within 4 points of the N1 limit the rate scales down linearly. With limit 100
                // and N1 98, the rate is halved; at or past the limit it is 0.
                double proximity = (limitPct - nPct) / 4.0;
                if (proximity < 1.0) rate *= proximity > 0 ? proximity : 0.0;
            }
            // Only the slew step sets c from prev; every limiter below adjusts the already slewed
            // value.
            if (Math.Abs(want) > rate) { c = prev + Math.Sign(want) * rate; rt.RateLimited = true; }

            // Surge: FADEC anticipates it (holds back / drops the demand).
            if (hasSurge)
            {
                // The cut is 0.15 per step, not scaled by DT, so it takes more each step while
                // risk stays above the cut level.
                if (risk > SurgeCutRisk) { c -= 0.15; rt.LimitingSurge = true; }
                else if (risk > SurgeHoldRisk && c > prev) { c = prev; rt.LimitingSurge = true; }
            }

            // Speed governor: pull the command down when N1 is past the limit
            if (nPct > limitPct)
            {
                // N1 2 points past a limit of 100 takes 4 × 2 / 100 = 0.08 off the command.
                c -= SpeedGain * (nPct - limitPct) / 100.0;
                rt.LimitingSpeed = true;
            }

            // Overspeed protection (FADEC): trip and latch above the trip speed,
            // recover only after a hold-off (and the speed coming back down).
            if (fullAuth)
            {
                if (nPct > OverspeedTripPct)
                {
                    rt.OverspeedTripped = true;
                    rt.OverspeedHold = OverspeedHoldSec;
                }
                else if (rt.OverspeedHold > 0)
                {
                    rt.OverspeedHold = Math.Max(0.0, rt.OverspeedHold - DT);
                    // The trip clears only when the hold has run out and N1 is back under the
                    // governor limit. Otherwise the branch below clears it on a later step.
                    if (rt.OverspeedHold <= 0.0 && nPct < limitPct) rt.OverspeedTripped = false;
                }
                else if (nPct < limitPct)
                {
                    rt.OverspeedTripped = false;
                }

                if (rt.OverspeedTripped)
                {
                    // Multiplies the slewed and limited command, not the pilot demand. With c =
                    // 0.8 this leaves 0.36.
                    c = Math.Min(c, c * OverspeedCutFrac);
                    rt.LimitingSpeed = true;
                }
            }

            // Temperature limiter: pull the command down while T4 is over the derated limit
            if (hasTemp && t4Limit > 1.0 && t4 > t4Limit * tempMargin)
            {
                // T4 at 1.02 of the limit with margin 0.995 takes 3 × 0.025 = 0.075 off the
                // command.
                c -= TempGain * (t4 / t4Limit - tempMargin);
                rt.LimitingTemp = true;
            }

            c = Clamp01(c);
            // Trim is taken after the final clamp, so it is the net change the pilot sees,
            // negative when the command was reduced.
            rt.Trim = c - cmd;
            rt.Command = c;
            rt.Primed = true;
            // Only one note is shown, in priority order: overspeed trip, surge, temperature,
            // speed, rate limit.
            if (rt.OverspeedTripped) rt.Note = Loc.T("超转保护：切油（转速过 ", "Overspeed: cutting fuel (speed past ") + OverspeedTripPct.ToString("F0") + "%）";
            else if (rt.LimitingSurge) rt.Note = Loc.T("喘振抑制：压住油门", "Surge suppression: holding the throttle back");
            else if (rt.LimitingTemp) rt.Note = Loc.T("限温：收到 T4 上限", "Over-temp: capped at the T4 limit");
            else if (rt.LimitingSpeed) rt.Note = Loc.T("限转：收到 ", "Over-speed: capped at ") + limitPct.ToString("F1") + "%";
            else if (rt.RateLimited) rt.Note = string.Format(Loc.T("加速度限幅（{0:F2}/s 加／{1:F2}/s 减）", "Acceleration limited ({0:F2}/s up, {1:F2}/s down)"), slewLimit, DecelOf(kind));
            else rt.Note = KindName(kind) + Loc.T("：跟随油门", ": following the throttle");
            return c;
        }

        public static string Describe(ControlRuntime rt, ControlKind kind)
        {
            if (rt == null) return Loc.T("控制系统：没有状态", "Control system: no state");
            if (kind == ControlKind.None) return Loc.T("控制系统：无控（油门直给油，无限制）", "Control system: none (throttle feeds fuel directly, no limits)");
            return string.Format(Loc.T("控制系统：{0}｜油门 {1:F3}（削 {2:+0.00;-0.00;0}）｜{3}", "Control system: {0} | throttle {1:F3} (trimmed {2:+0.00;-0.00;0}) | {3}"),
                KindName(kind), rt.Command, rt.Trim, rt.Note);
        }

        private static double Clamp01(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) return 0.0;
            if (v < 0) return 0;
            if (v > 1) return 1;
            return v;
        }
    }
}
