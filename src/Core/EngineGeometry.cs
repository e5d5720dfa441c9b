/*
 * Turns an EngineDesignData into an EngineStations set of axial positions and radii on a Y axis
 * running from +L/2 at the inlet to -L/2 at the exhaust. EngineGeometry.Of computes the radii
 * first, each kept at or above a margin over the one inside it, then walks the stations rearward
 * from the inlet. EngineStations adds derived positions and the overall envelope radius from those
 * fields.
 */
using System;

namespace GaldeRo.Core
{
    public sealed class EngineStations
    {
        public double L;

        public double YIn;

        public double YOut;

        public double RFan;

        public double RCore;

        public double RIn;

        public double RNoz;

        public double RNac;

        public double YFan;

        public double YCoreStart;

        public double YBypass;

        public double YNoz;

        public double YAb;

        public double RBypass;

        public double AbLen;

        public double RTail;

        public bool HasFan;

        public bool HasAb;
        public bool HasIpt;

        public bool HighBypass;

        /// <summary>
        /// YComp, YBurn and YTurb sit 45, 60 and 80 percent of the way from YCoreStart back to YAb.
        /// </summary>
        public double YComp
        {
            get { return YCoreStart + (YAb - YCoreStart) * 0.45; }
        }

        public double YBurn
        {
            get { return YCoreStart + (YAb - YCoreStart) * 0.60; }
        }

        public double YTurb
        {
            get { return YCoreStart + (YAb - YCoreStart) * 0.80; }
        }

        /// <summary>
        /// Largest radius of any part, including the multipliers applied to fan, bypass and
        /// afterburner radii.
        /// </summary>
        public double MaxRadius
        {
            get
            {
                double r = Math.Max(RNac, Math.Max(RIn, RCore));
                if (HasFan)
                {
                    r = Math.Max(r, RFan * 1.045);
                }
                if (HighBypass)
                {
                    r = Math.Max(r, RBypass * 1.06);
                }
                if (HasAb)
                {
                    r = Math.Max(r, RCore * 1.20 * 1.06);
                }
                return r;
            }
        }

        public string Summary()
        {
            return string.Format(
                "长 {0:F2} m｜风扇 R{1:F3}｜核心 R{2:F3}｜进气 R{3:F3}｜短舱 R{4:F3}｜喷口 R{5:F3}｜{6}{7}{8}{9}",
                L, RFan, RCore, RIn, RNac, RNoz,
                HasFan ? "有风扇 " : "无风扇 ",
                HasAb ? "有加力 " : "",
                HasIpt ? "有中压涡轮 " : "",
                HighBypass ? "高涵道" : "");
        }
    }
    public static class EngineGeometry
    {
        /// <summary>
        /// A null design returns fixed fallback sizes with every Y position left at 0.
        /// </summary>
        public static EngineStations Of(EngineDesignData d)
        {
            EngineStations e = new EngineStations();
            if (d == null)
            {
                e.L = 3.0;
                e.RCore = 0.20;
                e.RFan = 0.20;
                e.RIn = 0.20;
                e.RNoz = 0.18;
                return e;
            }

            e.L = Math.Max(d.EffectiveLength, 0.4);
            e.YIn = e.L * 0.5;
            e.YOut = -e.L * 0.5;
            e.HasFan = d.HasFan;
            e.HasAb = d.Afterburner != null && d.Afterburner.Enabled;
            e.HasIpt = d.Ipt != null && d.Ipt.Stages > 0;
            // Even when CoreInletD is 0, the core radius stays at least 0.06; a core inlet of 0.62
            // gives RCore 0.31.
            e.RCore = Math.Max(d.CoreInletD * 0.5, 0.06);
            e.RFan = e.HasFan ? Math.Max(d.Fan.Diameter * 0.5, e.RCore * 1.05) : e.RCore;
            e.RIn = e.HasFan
                ? Math.Max(d.InletDiameter * 0.5, e.RFan * 1.02)
                : Math.Max(d.InletDiameter * 0.5, e.RCore * 1.02);
            // A positive intake capture diameter can only enlarge RIn, using the radius of a
            // circle with the capture area.
            if (d.Intake != null && d.Intake.CaptureDiameter > 0)
            {
                e.RIn = Math.Max(e.RIn, Math.Sqrt(Math.Max(Intake.CaptureAreaOf(d), 0.0) / Math.PI));
            }
            double rNacMin = e.HasFan
                ? Math.Max(e.RIn * 1.02, e.RFan * 1.045)
                : Math.Max(e.RIn * 1.02, e.RCore * 1.10);
            e.RNac = d.NacelleDiameter > 0 ? Math.Max(d.NacelleDiameter * 0.5, rNacMin) : rNacMin;

            // With L 3 and a fan: YIn 1.5, YFan 1.2, YCoreStart 0.78, and later YNoz -1.2.
            e.YFan = e.YIn - e.L * 0.10;
            e.YCoreStart = e.YFan - e.L * (e.HasFan ? 0.14 : 0.05);
            // The turbine stage count, clamped to 0..12, widens the nozzle by 0.8 percent per
            // stage: the defaults' 4 stages and RCore 0.31 give RNoz 0.31 * 0.88 * 1.032 ≈ 0.282.
            int stages = d.Lpt.Stages + d.Hpt.Stages + d.Ipt.Stages;
            double choke = 1.0 + Math.Max(0, Math.Min(12, stages)) * 0.008;
            e.RNoz = e.RCore * 0.88 * choke;
            if (e.HasAb)
            {
                e.RNoz *= 1.06;
            }
            e.YNoz = e.YOut + e.L * 0.10;
            e.AbLen = 0.0;
            if (e.HasAb)
            {
                // The afterburner uses its own length or 3.4 core radii, capped by 32 percent of
                // the span from core start to nozzle and by 45 percent of L, and never below 0.06.
                double wantAb = d.Afterburner.Length > 0 ? d.Afterburner.Length : e.RCore * 3.4;
                double roomAb = Math.Max(0.06, (e.YCoreStart - e.YNoz) * 0.32);
                e.AbLen = Math.Max(0.06, Math.Min(wantAb, Math.Min(roomAb, e.L * 0.45)));
            }

            e.YAb = e.YNoz + e.AbLen;
            double bpr = 0.0;
            // Any exception from BypassRatio leaves bpr at 0, so HighBypass comes out false.
            try
            {
                bpr = d.BypassRatio();
            }
            catch
            {
            }

            e.HighBypass = e.HasFan && bpr > 2.5;
            e.YBypass = e.YFan - e.L * 0.26;
            e.RBypass = Math.Max(e.RFan * 0.86, e.RCore * 1.06);
            e.RTail = e.HasAb ? e.RCore * 1.06 : Math.Max(e.RNoz * 1.02, e.HighBypass ? e.RCore * 0.9 : e.RCore * 0.99);
            return e;
        }
    }
}
