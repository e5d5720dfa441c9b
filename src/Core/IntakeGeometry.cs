using System;
using System.Collections.Generic;
using GaldeRo.Core;

namespace GaldeRo.Core
{
    // Cross-section of one inlet, for the 3-D viewport.
    //
    // This file turns one intake spec into station points along the duct, the cowl and the center body.
    //
    // Everything here is re-derived from the intake's own inputs:
    //   RCapture / RThroat : sqrt(CaptureArea/pi), sqrt(ThroatArea/pi)
    //   RFace              : engine face radius, d*0.5                   -> EngineDesignData.EngineFaceDiameter
    //   throat station     : 42 % of the way from the lip to the face    -> sits BETWEEN the capture and the face
    //   cowl radius        : capture + lip, out to the given outer radius
    // Changing any of these re-derives the whole build, so it can never float off the design's real size.
    public static class IntakeGeometry
    {
        /// <summary>
        /// Used both as the throat's fraction of the duct length and as the cone's face-radius
        /// fraction of the throat radius, so changing it moves both.
        /// </summary>
        public const double ThroatFrac = 0.42;

        // Where the cone / ramp tip can sit along its own length, as a fraction of the intake length.
        // Symmetric about the stock position (shift = 0).
        public const double ConeTipShiftMax = 0.25;
        public const double ConeTipShiftMin = -0.25;

        /// <summary>
        /// Returns an empty shape for a null design, never null. Example: YFront 1 and Length 2 put
        /// the throat at 0.16 and the face at -1.
        /// </summary>
        public static IntakeShape Of(EngineDesignData d)
        {
            var s = new IntakeShape();
            if (d == null) return s;
            // A null intake falls back to a default spec, so the build always has a resolved kind.
            var sp = (d.Intake ?? new IntakeSpec()).Resolved();
            var g = EngineGeometry.Of(d);
            s.Kind = sp.Kind;

            double phiC = Intake.CaptureDiameterOf(d);
            s.ThroatArea = Intake.ThroatAreaOf(d);
            s.CaptureArea = Intake.CaptureAreaOf(d);
            s.RThroat = Math.Max(Math.Sqrt(s.ThroatArea / Math.PI), 0.02);
            double rCap = Math.Max(Math.Sqrt(s.CaptureArea / Math.PI), 0.02);
            // The 1.5 % margin keeps a clamped lip just inside the engine mouth instead of
            // touching it.
            double capLimit = Math.Max(g.RIn * 0.985, 0.02);
            // With the capture DERIVED from the engine mouth, the lip can never be wider than the mouth and
            // the intake becomes an obstacle standing in the engine's own nacelle. Clamp it to the mouth in
            // that case -- the drawn intake is a VISUAL, it grows in the sketch and must not go through the
            // engine. With a player-set 进口直径 it is their number and is drawn as set.
            bool derived = d.Intake == null || d.Intake.CaptureDiameter <= 0;
            s.RCapture = derived ? Math.Min(rCap, capLimit) : rCap;
            // Set only when the derived capture really was cut down, so the panel can tell a
            // clamped lip from a naturally small one.
            s.CaptureClamped = derived && rCap > capLimit;
            // The engine face is the flow face.
            double faceDrawn = d.EngineFaceDiameter();
            s.RFace = Math.Max(faceDrawn * 0.5, 0.02);
            s.FaceArea = Math.PI * s.RFace * s.RFace;

            s.YFront = g.YIn;
            // The 0.1 m floor keeps every station fraction below from collapsing onto YFront.
            s.Length = Math.Max(g.YIn - g.YFan, 0.1);
            // Throat sits BETWEEN the capture and the face, 42 % of the way along.
            s.YThroat = s.YFront - s.Length * ThroatFrac;
            s.YFace = s.YFront - s.Length;

            // 唇口倒角：非固定构型的口子把倒角限制在捕获直径的 1.5 % 以内。
            double lipR = sp.ResolvedLipRadius(phiC);
            // Example: a 1 m capture caps a non-fixed lip at 15 mm, and the 2 mm floor below still
            // applies.
            if (sp.Kind != IntakeKind.Axial) lipR = Math.Min(lipR, phiC * 0.015);
            s.LipRadius = Math.Max(lipR, 0.002);

            BuildDuct(s, sp);
            BuildCowl(s, sp, g.RIn);
            BuildCenterBody(s, sp, d.DesignMach);
            return s;
        }

        // 一件装进零件的进气道的几何。和 Of 走同一条路：BuildDuct / BuildCowl / BuildCenterBody，
        // 没有引擎也能出完整的一件。
        //  faceDiameter : 接着的进口直径（<=0 时回落到 0.5 m）
        //  length       : 零件自己的长度
        //  designMach   : 取 Intake.DesignMachOf(spec)。
        public static IntakeShape OfPart(IntakeSpec spec, double faceDiameter, double length)
        {
            var s = new IntakeShape();
            var sp = (spec ?? new IntakeSpec()).Resolved();
            s.Kind = sp.Kind;
            double dia = faceDiameter > 0 ? faceDiameter : 0.5;
            double phiC = sp.CaptureDiameter > 0 ? sp.CaptureDiameter : dia * 1.10;
            // The throat ratio is held to 0.2..1.2 whether it came from the spec or the kind's
            // default.
            double ratio = Math.Max(0.2, Math.Min(1.2,
                sp.ThroatRatio > 0 ? sp.ThroatRatio : IntakeSpec.DefaultThroatRatio(sp.Kind)));
            s.CaptureArea = 0.25 * Math.PI * phiC * phiC;
            s.ThroatArea = s.CaptureArea * ratio;
            s.RCapture = Math.Max(Math.Sqrt(s.CaptureArea / Math.PI), 0.02);
            s.RThroat = Math.Max(Math.Sqrt(s.ThroatArea / Math.PI), 0.02);
            s.RFace = Math.Max(dia * 0.5, 0.02);
            s.FaceArea = Math.PI * s.RFace * s.RFace;
            s.Length = Math.Max(length, 0.1);
            // Centres the part on y = 0, so YFront is +L/2 and YFace is -L/2.
            s.YFront = s.Length * 0.5;
            s.YThroat = s.YFront - s.Length * ThroatFrac;
            s.YFace = s.YFront - s.Length;
            double lipR = sp.ResolvedLipRadius(phiC);
            if (sp.Kind != IntakeKind.Axial) lipR = Math.Min(lipR, phiC * 0.015);
            s.LipRadius = Math.Max(lipR, 0.002);
            // The cowl clears the lip by 1.2 lip radii but never drops below 98 % of the face
            // radius.
            double outer = Math.Max(s.RCapture + s.LipRadius * 1.2, s.RFace * 0.98);
            BuildDuct(s, sp);
            BuildCowl(s, sp, outer);
            // NaN is passed as the fallback, and BuildCenterBody turns any non-positive or NaN
            // Mach into 0.9.
            BuildCenterBody(s, sp, Intake.DesignMachOf(sp, double.NaN));
            return s;
        }

        // Duct from the rim to the engine face. The rim is at the capture; the throat station is then
        // reached and passed BEFORE the face, giving the divergent diffuser the intake is judged by.
        static void BuildDuct(IntakeShape s, IntakeSpec sp)
        {
            // The rim sits 0.55 lip radii inside the capture but never below 90 % of the throat
            // radius, so a thick lip cannot pinch the mouth shut.
            double rimIn = Math.Max(s.RCapture - s.LipRadius * 0.55, s.RThroat * 0.9);
            s.Duct.Add(new IntakePoint(s.YFront, rimIn, "唇口内缘"));
            double lipBendY = s.YFront - s.Length * 0.06;
            // The lip bend stays at or inside 99.5 % of the capture radius, so the duct never
            // bulges past the lip.
            s.Duct.Add(new IntakePoint(lipBendY, Math.Min(rimIn, s.RCapture * 0.995), "唇口后"));
            s.Duct.Add(new IntakePoint(s.YThroat, s.RThroat, "喉道"));
            // Diffuser belly between the throat and the engine face.
            double bellyY = s.YThroat - (s.YThroat - s.YFace) * 0.55;
            double bellyR = s.RThroat + (s.RFace - s.RThroat) * 0.55;
            s.Duct.Add(new IntakePoint(bellyY, bellyR, "扩压段"));
            s.Duct.Add(new IntakePoint(s.YFace, s.RFace, "发动机面"));
        }

        // The cowl is the OUTER shell: it wraps the lip and runs the length of the intake. It sits just
        // outside the lip and never inside the given outer radius.
        static void BuildCowl(IntakeShape s, IntakeSpec sp, double outerRadius)
        {
            double cowlR = s.RCapture + s.LipRadius;               // lip outer surface
            double cowlEdge = Math.Max(outerRadius, 0.02);
            s.Cowl.Add(new IntakePoint(s.YFront, cowlR, "唇口外缘"));
            // The shoulder is 8 % down the intake and the mid-section 45 %; each takes the larger
            // of the lip-based radius and the outer edge.
            s.Cowl.Add(new IntakePoint(s.YFront - s.Length * 0.08, Math.Max(cowlR * 1.004, cowlEdge), "外罩肩"));
            s.Cowl.Add(new IntakePoint(s.YFront - s.Length * 0.45, Math.Max(cowlR * 0.99, cowlEdge), "外罩中段"));
            s.Cowl.Add(new IntakePoint(s.YFace, cowlEdge, "外罩后端"));
        }

        // 锥尖偏移钳位：所有调用方共用同一条上下限。非有限值回落到 0。
        public static double ClampConeTipShift(double shift)
        {
            // Catches NaN and infinity before the clamp, because Math.Max and Math.Min would pass
            // NaN straight through.
            if (!GasState.IsFinite(shift)) return 0;
            return Math.Min(Math.Max(shift, ConeTipShiftMin), ConeTipShiftMax);
        }

        // The supersonic intakes carry a visible center body; its angle is published as RampAngleDeg.
        static void BuildCenterBody(IntakeShape s, IntakeSpec sp, double designMach)
        {
            // Only cone and ramp intakes get a center body; other kinds leave CenterBody empty and
            // HasCenterBody false.
            if (sp.Kind != IntakeKind.Cone && sp.Kind != IntakeKind.Ramp) return;
            // 推荐角：≈(8+5×(M设计-1)) 度，夹在 6°..20° 之间；设计马赫非正时按 0.9 算。
            // Example: M 2 gives 13 degrees, the 0.9 fallback gives 7.5, and M 3.4 or more hits
            // the 20-degree cap.
            double halfAngle = Intake.RampHalfAngleDeg(sp.Kind, designMach);
            s.RampAngleDeg = halfAngle;
            s.HasCenterBody = true;
            double bodyLen = Math.Max(s.Length * 0.55, 0.05);
            // 锥尖 / 斜板尖沿轴向的偏移，按机体长度的份额计：
            // 0 = 放在 yFront 向下游 0.02*Length 处；正 = 向上游；负 = 向下游（钳在 ±25% 以内）。
            s.ConeTipShift = ClampConeTipShift(sp.ConeTipShift);
            // Example: Length 2 and shift 0.25 put the tip 0.46 upstream of YFront, ahead of the
            // lip.
            double tipY = s.YFront - s.Length * 0.02 + s.ConeTipShift * s.Length;
            // The center body meets the flow face on the centerline and narrows with the duct, so the tip
            // and the engine inlet read as one continuous intake.
            double faceR = Math.Max(s.RThroat * (sp.Kind == IntakeKind.Cone ? ThroatFrac : 0.55), 0.02);
            // The tip keeps a 4 mm radius rather than 0, so it is never a zero-width point.
            s.CenterBody.Add(new IntakePoint(tipY, 0.004, "锥尖"));
            if (sp.Kind == IntakeKind.Cone)
            {
                s.CenterBody.Add(new IntakePoint(tipY - bodyLen, faceR, "锥面"));
                s.CenterBody.Add(new IntakePoint(s.YFace, faceR * 0.92, "锥后"));
            }
            else
            {
                // The first ramp sits 55 % along the body at 62 % of the final radius, which gives
                // two breaks.
                double plateY = tipY - bodyLen * 0.55;
                double plateR = faceR * 0.62;
                s.CenterBody.Add(new IntakePoint(plateY, plateR, "第一道斜板"));
                s.CenterBody.Add(new IntakePoint(tipY - bodyLen, faceR, "第二道斜板"));
                s.CenterBody.Add(new IntakePoint(s.YFace, faceR * 0.95, "斜板后"));
            }
        }

        // What the duct pipe EATS before the engine sees the air: a long duct loses total pressure to
        // skin friction, and a strongly diverging diffuser loses some more. Returns a recovery factor
        // in [0.8..1].
        //  length  : skin friction grows with L/(2*rh).
        //  diverge : face area over throat area.
        public static double DuctLossFactor(IntakeShape s)
        {
            if (s == null) return 1.0;
            double rh = Math.Max(s.RThroat, 0.01);
            double Lduct = Math.Max(s.Length, 0.0);
            // Example: RThroat 0.3 and Length 2 lose 0.006 * 2/0.6 = 0.02.
            double dP_friction = 0.006 * (Lduct / (2.0 * rh));
            double diverge = s.FaceArea / Math.Max(s.ThroatArea, 1e-6);
            // Example: a face/throat area ratio of 1.44 loses 0.03 * (1.2 - 1) = 0.006, so with
            // the friction above the result is 0.974.
            double dP_diverge = 0.030 * Math.Max(0.0, Math.Sqrt(diverge) - 1.0);
            return Math.Min(1.0, Math.Max(0.80, 1.0 - dP_friction - dP_diverge));
        }

        // Radius of a polyline at a given axial station. Linear between its two nearest points; flat past
        // either end. An empty or null line gives 0.
        public static double RadiusAt(List<IntakePoint> line, double y)
        {
            if (line == null || line.Count == 0) return 0;
            if (y >= line[0].Y) return line[0].R;
            for (int i = 1; i < line.Count; i++)
            {
                IntakePoint hi = line[i - 1];
                IntakePoint lo = line[i];
                if (y <= hi.Y && y >= lo.Y)
                {
                    double span = hi.Y - lo.Y;
                    // Two points at the same station give the downstream radius, not a division by
                    // zero.
                    if (Math.Abs(span) < 1e-9) return lo.R;
                    return hi.R + (lo.R - hi.R) * ((hi.Y - y) / span);
                }
            }
            return line[line.Count - 1].R;
        }

        // Throat area alone.
        public static double ThroatArea(EngineDesignData d)
        {
            // Rebuilds the whole shape. The result comes from the clamped radius, so it is never
            // below pi * 0.02^2.
            IntakeShape s = Of(d);
            return Math.PI * s.RThroat * s.RThroat;
        }
    }

    // IntakeGeometry.Of / OfPart 的结果：面积、半径、站位与三条轮廓线（y 轴向，r 半径）。
    public sealed class IntakeShape
    {
        public IntakeKind Kind;
        public double CaptureArea, ThroatArea, FaceArea;
        public double RCapture, RThroat, RFace, LipRadius;
        public double Length, YFront, YThroat, YFace;
        public double RampAngleDeg, ConeTipShift;
        public bool HasCenterBody, CaptureClamped;
        public List<IntakePoint> Duct = new List<IntakePoint>();
        public List<IntakePoint> Cowl = new List<IntakePoint>();
        public List<IntakePoint> CenterBody = new List<IntakePoint>();
    }

    // 轮廓线上的一个站：轴向 Y、半径 R、站名。
    public struct IntakePoint
    {
        public double Y, R;
        public string Name;
        public IntakePoint(double y, double r, string name) { Y = y; R = r; Name = name; }
    }

    // ── 装在零件上的进气（多件）──────────────────────────────
    // 一件进气道零件的那份：它自己的规格 + 它接着的进口直径。读不到口径就是 0，由求解器回落。
    public struct IntakeUnit
    {
        public IntakeSpec Spec;        // 原样保留零件上读到的那一份。
        public double FaceDiameter;    // 这一件接着的进气道口径[m]（读不到 = 0，走求解器的回落）。
        public string Name;            // 面板显示用；空 = 按"进气道 N"补。
        public double MaxMach;         // 马赫上限；<=0 = 不门控。
        public double Length;          // 零件自己的长度[m]（0 = 走求解器默认）。
        public Func<double, double> Supply; // 本进口的 massFlow(M) 曲线倍率。无 = 恒 1。
        public string SupplyStamp; // 曲线的缓存签名：曲线换了就必须换签名。
        /// <summary>
        /// Every constructor turns a null stamp into "", but a default-constructed struct still
        /// holds null.
        /// </summary>
        public IntakeUnit(IntakeSpec spec, double faceDiameter, string name)
            : this(spec, faceDiameter, name, 0, 0, null, "") { }
        public IntakeUnit(IntakeSpec spec, double faceDiameter, string name, double maxMach)
            : this(spec, faceDiameter, name, maxMach, 0, null, "") { }
        public IntakeUnit(IntakeSpec spec, double faceDiameter, string name, double maxMach, double length)
            : this(spec, faceDiameter, name, maxMach, length, null, "") { }
        public IntakeUnit(IntakeSpec spec, double faceDiameter, string name,
            double maxMach, double length, Func<double, double> supply, string supplyStamp)
        {
            Spec = spec;
            FaceDiameter = faceDiameter;
            Name = name;
            MaxMach = maxMach;
            Length = length;
            Supply = supply;
            SupplyStamp = supplyStamp ?? "";
        }

        // 本进口在 mach 下的 massFlow 倍率，钳到 [0..1.5]；曲线出错或为 NaN 时按 1。
        public double SupplyAt(double mach)
        {
            if (Supply == null) return 1;
            double v;
            // A throwing curve counts as full supply rather than ending the solve.
            try { v = Supply(mach); } catch { return 1; }
            if (double.IsNaN(v)) return 1;
            // Infinite values clamp too: +inf gives 1.5 and -inf gives 0.
            if (v < 0) return 0;
            if (v > 1.5) return 1.5;
            return v;
        }
    }

    // 装在载体上的进气是几件：每件单独求解，再合成一个载体级的装机。

    public sealed class IntakeInstall
    {
        /// <summary>
        /// Shared by every empty Aggregate call, so it must stay with Present false.
        /// </summary>
        public static readonly IntakeInstall None = new IntakeInstall();

        // ---- which ----
        public bool Present;             // 至少一件装到了载体上
        public int Count;                // 装进零件的进气道件数（0 = 没有，1 = 一件，>=2 = 多件）
        public readonly List<string> Names = new List<string>();   // 按装机顺序的件名

        // ---- one flow ----
        public double CaptureArea;       // 总捕获面积[m²]      Σ unit.CaptureArea
        public double ThroatArea;        // 合成喉道面积[m²]    Σ unit.ThroatArea
        public double FaceArea;          // 引擎面面积[m²]      取各件最大
        public double Tpr = 1;           // 综合总压恢复         质量加权平均
        public double Distortion = 0.02; // 综合畸变指数         取最大（最差一件）
        public double BleedFrac;         // 综合放气份额         质量加权平均
        public bool Started = true;      // 综合起动性           任一不起动 = 不起动

        // ---- outputs ----
        public double CapturedMassFlow;  // 总被捕获质量流量[kg/s]
        public double AvailableMassFlow; // 总可用质量流量[kg/s]
        public double DemandMassFlow;    // 总需求质量流量[kg/s]
        public double SpillageMassFlow;  // 溢流质量流量[kg/s]
        public double BleedMassFlow;     // 放气质量流量[kg/s]
        public double InletDrag;         // 总进气阻力[N]（溢流导致的附加阻力）
        public double CrossflowDeg;       // 总横向流动角[deg]   取最大，与畸变指数一样是“最差入口处”量
        public double FaceMach;
        public double Pt2;
        public double Tt2;

        public bool ThroatChoked;
        public bool Spilling;
        public bool Valid;

        public readonly List<string> Warnings = new List<string>();   // 各件告警加件名前缀汇总
        public IntakeKind UniformKind;     // 第一件的构型
        public int DistinctKinds;        // 0 = 全同构型；>0 = 与第一件构型不同的件数
        public double Altitude;
        public double Mach;
        public IntakeSolution Last;      // 最近一次 ToSolution 的结果

        // 各件原样保留（按装机顺序）。
        readonly List<IntakeUnit> _units = new List<IntakeUnit>();
        readonly List<string> _names = new List<string>();
        string _signature = "";
        TechLevel _tech;

        // 把 1..N 件合成为一个载体级的装机。求解按件并在载体上取和。
        public static IntakeInstall Aggregate(IList<IntakeUnit> units, TechLevel tech, double alt, double mach)
        {
            // Null or empty input returns the shared None instead of a new install.
            if (units == null || units.Count == 0) return None;
            var inst = new IntakeInstall { Present = true, Count = units.Count, _tech = tech };
            bool first = true;
            var sig = new System.Text.StringBuilder();
            for (int ii = 0; ii < units.Count; ii++)
            {
                IntakeUnit u = units[ii];
                // A null Spec becomes a default spec, and the stored unit is rebuilt around sp.
                var sp = u.Spec != null ? u.Spec.Clone() : new IntakeSpec();
                // An unnamed unit is numbered from 1 by its position in the list.
                string nm = string.IsNullOrEmpty(u.Name) ? string.Format(Loc.T("进气道 {0}", "Intake {0}"), ii + 1) : u.Name;
                var one = new IntakeUnit(sp, u.FaceDiameter, nm, u.MaxMach, u.Length, u.Supply, u.SupplyStamp);
                inst._units.Add(one);
                inst._names.Add(nm);
                if (first) { inst.UniformKind = sp.Kind; first = false; }
                else if (sp.Kind != inst.UniformKind) inst.DistinctKinds++;
                // "R" round-trips each double, so any change in a value changes the signature. The
                // ';' closes each unit, so reordering units changes it too.
                sig.Append(sp.Kind).Append('/').Append(one.FaceDiameter.ToString("R"))
                   .Append('/').Append(sp.CaptureDiameter.ToString("R")).Append('/').Append(sp.ThroatRatio.ToString("R"))
                   .Append('/').Append(sp.FaceMachDesign.ToString("R")).Append('/').Append(sp.BleedFrac.ToString("R"))
                   .Append('/').Append(sp.LipRadius.ToString("R")).Append('/').Append(sp.DuctBendDeg.ToString("R"))
                   .Append('/').Append(sp.AlphaDeg.ToString("R")).Append('/').Append(sp.BetaDeg.ToString("R"))
                   // Model 和截面形状也进签名：只改它们时不能复用上一份结果。
                   .Append('/').Append(sp.Model).Append('/').Append(IntakeSpecCodec.ProfileToString(sp.Shape))
                   // 马赫上限与 massFlow 曲线签名：换了数值就得换签名。
                   .Append('/').Append(one.MaxMach.ToString("R")).Append('/').Append(one.Length.ToString("R"))
                   .Append('/').Append(one.SupplyStamp ?? "").Append(';');
            }
            inst._signature = sig.ToString();
            // The install is solved once at build time, so its fields are filled before the first
            // caller reads them.
            inst.Refresh(alt, mach);
            return inst;
        }

        // 签名串：和 Aggregate 里拼的是同一份，直接返回已经拼好的字段。
        public string Signature => Present ? _signature : "";

        // One full resolve of the whole install at this point. Every reported whole-install figure is the
        // sum (or max / all-of for Started) over the supplying units, and Tpr / FaceMach / Pt2 / Tt2 /
        // BleedFrac are the mass-flow-weighted mean.
        public void Refresh(double alt, double mach)
        {
            // Every figure is reset first, because the same install is refreshed again at each
            // flight point.
            Altitude = alt; Mach = mach;
            Names.Clear(); Names.AddRange(_names);
            CaptureArea = 0; ThroatArea = 0; FaceArea = 0;
            CapturedMassFlow = 0; AvailableMassFlow = 0; SpillageMassFlow = 0;
            BleedMassFlow = 0; InletDrag = 0; Tpr = 0; FaceMach = 0;
            Pt2 = 0; Tt2 = 0; BleedFrac = 0; Distortion = 0.02; CrossflowDeg = 0;
            ThroatChoked = false; Spilling = false;
            Started = true;
            Warnings.Clear();
            double sumThroatCap = 0, sumCaptured = 0, sumSpill = 0, sumDrag = 0;
            double maxRequired = 0;
            DemandMassFlow = 0;
            double wsum = 0;   // mass-flow-weighted denominator for the engine-facing flow state
            for (int i = 0; i < _units.Count; i++)
            {
                IntakeUnit u = _units[i];
                // A gated or zero-supply unit adds nothing, not even weight, to the totals.
                if (u.MaxMach > 0 && !StockIntakeBridge.SuppliesAt(u.MaxMach, mach))
                {
                    Warnings.Add(string.Format(Loc.T("{0}：M{1:F2} 超过它的马赫上限 M{2:F2}，这件不供气", "{0}: M{1:F2} is above its M{2:F2} limit, so this intake supplies nothing"), u.Name, mach, u.MaxMach));
                    continue;
                }
                double sup = u.SupplyAt(mach);
                if (sup <= 1e-6)
                {
                    // this inlet moves nothing at this speed
                    Warnings.Add(string.Format(Loc.T("{0}：M{1:F2} 上它的性能曲线归零（原版 cfg 里就这么写的），这件不供气", "{0}: its curve is zero at M{1:F2} (that is what the stock cfg says), so this intake supplies nothing"), u.Name, mach));
                    continue;
                }
                IntakeSpec sp = u.Spec;
                // Less than full supply shrinks the part instead of scaling its results. Example:
                // supply 0.64 cuts a set capture diameter by 0.8, which is 0.64 of the area.
                if (sup < 0.9999)
                {
                    sp = u.Spec.Clone();
                    if (sp.CaptureDiameter > 0) sp.CaptureDiameter *= Math.Sqrt(sup); else sp.ThroatRatio = Math.Max(0.2, Math.Min(1.2, (sp.ThroatRatio > 0 ? sp.ThroatRatio : IntakeSpec.DefaultThroatRatio(sp.Kind)) * sup));
                }
                IntakeSolution one = IntakeSolver.SolvePart(sp, u.FaceDiameter, _tech, alt, mach, 0, double.NaN, u.Length);
                if (one == null || !one.Valid) continue;
                CaptureArea += one.CaptureArea; ThroatArea += one.ThroatArea;
                if (one.FaceArea > FaceArea) FaceArea = one.FaceArea;
                sumThroatCap += Gas.ChokedFlow(one.ThroatArea, one.Pt2, one.Tt2, 0);
                sumCaptured += one.CapturedMassFlow;
                if (one.RequiredMassFlow > maxRequired) maxRequired = one.RequiredMassFlow;
                sumSpill += one.SpillageMassFlow; sumDrag += one.InletDrag;
                AvailableMassFlow += one.AvailableMassFlow;
                BleedMassFlow += one.BleedMassFlow;
                // The 1e-6 floor keeps a unit that captures nothing in the average. Example: 10
                // kg/s at Tpr 0.95 and 30 kg/s at 0.90 average to 0.9125.
                double w = Math.Max(one.CapturedMassFlow, 1e-6);
                Tpr += one.Tpr * w;
                FaceMach += one.FaceMach * w;
                Pt2 += one.Pt2 * w;          // mass-flow-weighted engine-face total pressure
                Tt2 += one.Tt2 * w;          // mass-flow-weighted engine-face total temperature
                BleedFrac += (one.CapturedMassFlow > 1e-9 ? one.BleedMassFlow / one.CapturedMassFlow : 0) * w;
                wsum += w;
                // Distortion starts at 0.02 and takes the worst unit, so it never reads below
                // 0.02.
                if (one.DistortionIndex > Distortion) Distortion = one.DistortionIndex;
                if (one.CrossflowDeg > CrossflowDeg) CrossflowDeg = one.CrossflowDeg;
                ThroatChoked |= one.ThroatChoked;
                Spilling |= one.Spilling;
                Started &= one.Started;
                for (int k = 0; k < one.Warnings.Count; k++) Warnings.Add($"{u.Name}：{one.Warnings[k]}");
            }
            // Normalize the mass-flow-weighted flow state by the summed weights.
            if (wsum > 1e-9)
            {
                Tpr /= wsum; FaceMach /= wsum; Pt2 /= wsum; Tt2 /= wsum; BleedFrac /= wsum;
            }
            else
            {
                Tpr = 0; Pt2 = 0; Tt2 = 0;   // no supplying unit: nothing to publish (consumers gate on Valid)
            }
            // Valid needs at least one solved unit with positive areas. Without one, the flow
            // figures stay at zero.
            Valid = ThroatArea > 1e-9 && CaptureArea > 1e-9 && FaceArea > 1e-9 && wsum > 1e-9;
            if (!Valid) { Warnings.Add(Loc.T("装上的进气道一件都没解出流量（面积非法或高度/马赫超范围）", "None of the fitted intakes produced any flow (bad areas, or altitude/Mach out of range)")); return; }
            // Inflow / spillage reconciliation. For a single unit the summed unit figures are published as they are.
            DemandMassFlow = IntakeSolver.MassFlowAt(FaceArea, Pt2, Tt2, FaceMach);
            // A non-finite or non-positive face flow falls back to the summed captured flow.
            if (!GasState.IsFinite(DemandMassFlow) || DemandMassFlow <= 0) DemandMassFlow = sumCaptured;
            if (Count > 1)
            {
                // Total captured flow clipped to the largest single-unit requirement.
                double demand = maxRequired > 1e-6 ? maxRequired : sumCaptured;
                double available = sumCaptured;
                // Example: units capturing 20 and 15 kg/s with a largest requirement of 25 publish
                // 25, and the other 10 is added to the units' own spill.
                CapturedMassFlow = Math.Min(demand, sumCaptured);
                // What the units capture beyond that is added to the summed spill.
                SpillageMassFlow = Math.Max(0, sumSpill + available - CapturedMassFlow);
                Spilling = SpillageMassFlow > 1e-6;
                // The static temperature comes from Tt2/(1 + 0.2 M^2), the gamma 1.4 relation, and
                // 288.15 K is used when Tt2 is zero.
                double uIn = Mach * Gas.SoundSpeed(Tt2 > 0 ? Tt2 / (1.0 + 0.2 * Mach * Mach) : 288.15);
                InletDrag = SpillageMassFlow * uIn;   // overspill = drag
                if (CapturedMassFlow < available * 0.99999)
                    Warnings.Add(string.Format(Loc.T("多件进气道：这几件合起来能吞 {0:F2} kg/s，发动机只要 {1:F2} kg/s，多出来的 {2:F2} 溢流掉（溢流阻力已计入）", "Several intakes: together they swallow {0:F2} kg/s but the engine needs only {1:F2} kg/s; the extra {2:F2} is spilled (spill drag is included)"), available, CapturedMassFlow, available - CapturedMassFlow));
            }
            else
            {
                CapturedMassFlow = sumCaptured;
                SpillageMassFlow = sumSpill; InletDrag = sumDrag;
            }
        }

        public IntakeSolution ToSolution(double alt, double mach)
        {
            return ToSolution(alt, mach, double.NaN, double.NaN, double.NaN);
        }

        // 把合成后的装机写成一份求解结果，并按发动机入口面积给流量封顶。
        //  - engineFaceArea   [m²] 发动机入口面积（>0 才封顶；NaN = 不封顶）
        //  - engineFaceMach  发动机入口马赫（>0 才用，否则取默认面马赫）
        //  - engineBleed     发动机侧 0..0.25（NaN = 沿用装机自己的 BleedFrac）
        public IntakeSolution ToSolution(double alt, double mach,
            double engineFaceArea, double engineFaceMach, double engineBleed)
        {
            // Re-solves at alt and mach first, so a call never reuses figures from an earlier
            // flight point.
            Refresh(alt, mach);
            var sol = new IntakeSolution();
            sol.FlowCappedByEngineFace = false;
            sol.EngineFaceCapMassFlow = 0;
            sol.Valid = Valid;
            sol.Altitude = alt; sol.Mach = mach;
            sol.Tpr = Tpr; sol.Pt2 = Pt2; sol.Tt2 = Tt2; sol.FaceMach = FaceMach;
            sol.FaceArea = FaceArea; sol.CaptureArea = CaptureArea;
            sol.ThroatArea = ThroatArea;
            sol.AreaRatioThroatFace = FaceArea > 1e-9 ? ThroatArea / FaceArea : 0;
            sol.CapturedMassFlow = CapturedMassFlow;
            sol.AvailableMassFlow = AvailableMassFlow;
            sol.SpillageMassFlow = SpillageMassFlow;
            sol.BleedMassFlow = BleedMassFlow;
            sol.InletDrag = InletDrag;
            sol.DistortionIndex = Distortion;
            sol.CrossflowDeg = CrossflowDeg;
            sol.ThroatChoked = ThroatChoked;
            sol.Spilling = Spilling;
            sol.Started = Started;
            sol.Unstarted = !Started;
            // 自由流的静态量与总量
            double amb, amt; Gas.Isa(alt, out amb, out amt);
            sol.AmbientPressure = amb; sol.AmbientTemperature = amt;
            sol.FlightVelocity = mach * Gas.SoundSpeed(amt);
            double Pt0, Tt0;
            // At zero or negative Mach the totals equal the ambient values.
            if (mach > 0) Gas.Total(amb, amt, mach, out Pt0, out Tt0); else { Pt0 = amb; Tt0 = amt; }
            sol.Pt0 = Pt0; sol.Tt0 = Tt0;
            sol.ThroatMargin = 0;
            sol.RequiredMassFlow = CapturedMassFlow;   // requirement = what the engine will take
            sol.DemandMassFlow = DemandMassFlow;
            // The bleed is held to 0..0.25 here as on the engine side, so at least 75 % of the
            // throat flow remains.
            sol.LegacyMassFlow = IntakeSolver.MassFlowAt(ThroatArea, Pt0, Tt0, FaceMach)
                               * (1.0 - Math.Min(Math.Max(BleedFrac, 0.0), 0.25));

            // ---- 发动机入口门（engCap）----
            if (GasState.IsFinite(engineFaceArea) && engineFaceArea > 1e-9)
            {
                // 引擎入口的流量：面马赫的面质量流 + 引擎侧放气。
                double fm = GasState.IsFinite(engineFaceMach) && engineFaceMach > 0
                    ? engineFaceMach : IntakeSolver.FaceMachOf(null);
                double bFrac = GasState.IsFinite(engineBleed)
                    ? Math.Min(Math.Max(engineBleed, 0.0), 0.25)
                    : Math.Min(Math.Max(BleedFrac, 0.0), 0.25);
                double engCapFlow = IntakeSolver.MassFlowAt(engineFaceArea, Pt0, Tt0, fm) * (1.0 - bFrac);
                sol.EngineFaceCapMassFlow = engCapFlow;
                if (engCapFlow > 1e-9 && sol.LegacyMassFlow > engCapFlow)
                {
                    // 超过引擎门的部分进不了发动机：流量封顶到 engCap，多出 2% 以上才告警。
                    double excess = sol.LegacyMassFlow - engCapFlow;
                    sol.LegacyMassFlow = engCapFlow;
                    sol.FlowCappedByEngineFace = true;
                    // The cap always applies, but it warns only past 2 %. Example: a 50 kg/s cap
                    // and 52 kg/s flow give an excess of 2 > 1, so it warns; 50.8 caps silently.
                    if (excess > engCapFlow * 0.02)
                        sol.Warn(string.Format(Loc.T("进气道口径比发动机进口大：这一面在面马赫 {0:F2} 只能吃 {1:F2} kg/s，其余 {2:F2} kg/s 在唇口溢流（进气道做多大都不会让推力变多）", "The intake is wider than the engine face: at face Mach {0:F2} the engine takes only {1:F2} kg/s, and the other {2:F2} kg/s spills at the lip (a bigger intake cannot add thrust)"), fm, engCapFlow, excess));
                }
            }

            for (int i = 0; i < Warnings.Count; i++) sol.Warn(Warnings[i]);
            Last = sol;
            return sol;
        }

        public string Describe()
        {
            // Throat choked is shown before spilling when both are set.
            if (!Present) return Loc.T("接在自己的进气道上（没装独立进气道零件）", "On its own intake (no separate intake part fitted)");
            return string.Format(Loc.T("接 {0} 件独立进气道：捕获 {1:F3} m²｜喉道 {2:F3} m²｜可用 {3:F1} kg/s｜总压恢复 {4:F3}｜畸变 {5:F3}｜{6}", "Fed by {0} intake part(s): capture {1:F3} m2 | throat {2:F3} m2 | available {3:F1} kg/s | recovery {4:F3} | distortion {5:F3} | {6}"),
                Count, CaptureArea, ThroatArea, AvailableMassFlow, Tpr, Distortion,
                ThroatChoked ? Loc.T("喉道壅塞", "throat choked") : Spilling ? Loc.T("有溢流", "spilling") : Loc.T("正常", "nominal"));
        }
    }
}
