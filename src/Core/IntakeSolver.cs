/*
 * Computes the air state and flows an intake delivers to the engine face at one flight point. ISA
 * at the given altitude and Mach gives the free-stream totals. Intake.Recovery gives a pressure
 * recovery, which is then multiplied by bend, crossflow and duct losses. The recovered total
 * pressure sets both the face demand flow and the throat choked flow. Solve and SolvePart size the
 * areas and settings from a design or a part, then hand off to SolveAt, which fills one
 * IntakeSolution with flows, spill drag, start state, distortion and warnings.
 */
using System;
using System.Collections.Generic;

namespace GaldeRo.Core
{
    /// <summary>一次进气道求解：进气道出口(=压气机进口)的来流全压 Pt2、温度 Tt2，以及流量、面积与告警。</summary>
    public sealed class IntakeSolution
    {
        public double Altitude, Mach;
        public double AmbientPressure, AmbientTemperature;     // 外界静态 p0/T0
        public double FlightVelocity;                           // 飞行速度 = M·a0 [m/s]
        public double Pt0;                                      // 自由流全压 [Pa]
        public double Tt0;                                      // 自由流总温 [K]
        /// <summary>
        /// Clamped by SolveAt to 0.35..0.999 after all loss factors are multiplied in.
        /// </summary>
        public double Tpr;                                      // 进气道总压恢复 TPR = Pt2/Pt0
        /// <summary>
        /// Tt2 is set equal to Tt0 because the intake is treated as adiabatic.
        /// </summary>
        public double Pt2, Tt2;                                 // 引擎面气流状态
        public double FaceMach;                                 // 引擎面平均 Mach
        public double FaceArea, CaptureArea, ThroatArea;        // 引擎面、唇口捕获、喉道等效面积 [m²]
        public double AreaRatioThroatFace;                      // 喉道/引擎面
        /// <summary>捕获质量流 = min(引擎面需求流量, 喉道临界流量)。</summary>
        public double CapturedMassFlow;
        /// <summary>
        /// Free-stream flow through the capture area minus the captured flow, floored at zero, so
        /// it is zero at Mach 0.
        /// </summary>
        public double SpillageMassFlow;                         // 溢流 [kg/s]
        public double BleedMassFlow;                            // 抽气 [kg/s]
        public double CrossflowDeg;
        /// <summary>
        /// Set to the throat choked flow minus the bleed flow, floored at zero.
        /// </summary>
        public double AvailableMassFlow;                        // 对发动机/旁路分配可提供的质量流 [kg/s]
        public double RequiredMassFlow;                         // 引擎面处于 FaceMach 时的理论需求 [kg/s]
        public double DemandMassFlow;                           // 兼容字段
        public double LegacyMassFlow;                           // 旧语义：喉道面积按自由流全压与面马赫的流量（扣除抽气）[kg/s]
        /// <summary>兼容字段。</summary>
        public bool FlowCappedByEngineFace;
        public double EngineFaceCapMassFlow;                    // 兼容字段
        /// <summary>
        /// Example: required 90 kg/s against choked 100 kg/s gives 0.1; it becomes negative once
        /// the demand exceeds the choked flow.
        /// </summary>
        public double ThroatMargin;                             // 1-需求/临界，>0 临界可给
        public bool ThroatChoked;
        public bool Spilling;
        public bool Unstarted;
        public double InletDrag;                                // 诱导阻力 [N]
        public double DistortionIndex;                          // 0~1 经验出口畸变指数
        public List<string> Warnings = new List<string>();
        /// <summary>
        /// Stays true when SolveAt returns early on a range failure, so read it together with
        /// Valid.
        /// </summary>
        public bool Started = true;
        /// <summary>求解输入与面积是否合法。</summary>
        public bool Valid = true;
        /// <summary>
        /// Empty means no failure; SolveAt sets ALT_RANGE, MACH_RANGE or AREA_INVALID, and Solve
        /// sets NO_DESIGN.
        /// </summary>
        public string FailureCode = "";
        /// <summary>
        /// Ratio of available to captured flow; falls back to 1 when almost nothing is captured, to
        /// avoid dividing by zero.
        /// </summary>
        public double FlowFactor { get { return CapturedMassFlow > 1e-9 ? AvailableMassFlow / CapturedMassFlow : 1.0; } }

        public void Warn(string s)
        {
            Warnings.Add(s);
        }

        /// <summary>
        /// True only when the inputs were in range and the areas were positive.
        /// </summary>
        public bool Ok { get { return Valid && FailureCode.Length == 0; } }

        public string Describe()
        {
            // In the status text, throat choking takes precedence over spilling, and the crossflow
            // note is appended only above 0.01 degree.
            return string.Format(Loc.T("M{0:F2} TPR={1:F4} 面M={2:F2} 面积[唇{3:F4} 喉{4:F4} 面{5:F4}] 流量[捕获{6:F2} 可用{7:F2} 溢流{8:F2}] {9}{10}",
                "M{0:F2} | recovery {1:F4} | face Mach {2:F2} | areas lip {3:F4} / throat {4:F4} / engine face {5:F4} m2 | flows captured {6:F2} / available {7:F2} / spilled {8:F2} kg/s | {9}{10}"),
                Mach, Tpr, FaceMach, CaptureArea, ThroatArea, FaceArea, CapturedMassFlow, AvailableMassFlow, SpillageMassFlow,
                ThroatChoked ? Loc.T("喉道壅塞", "throat choked") : Spilling ? Loc.T("溢流", "spilling") : Loc.T("正常", "nominal"),
                CrossflowDeg > 0.01 ? string.Format(Loc.T("｜横向角 {0:F0}°", "｜crossflow {0:F0} deg"), CrossflowDeg) : "");
        }
    }

    /// <summary>进气道求解器。几何骨架见 <see cref="Intake"/>。</summary>
    public static class IntakeSolver
    {
        /// <summary>设计面马赫边界。这里不是“希望值”，而是气动可行解的合法窗口。</summary>
        public const double FaceMachMin = 0.2;
        /// <summary>
        /// Upper bound of the face-Mach window; every face Mach chosen in SolveAt is clamped into
        /// 0.2..1.0.
        /// </summary>
        public const double FaceMachMax = 1.0;          // 面马赫不可 >1

        /// <summary>设计面马赫：spec 给定值优先，否则按进气道类型取缺省值，限制在合法窗口内。</summary>
        public static double FaceMachOf(IntakeSpec spec)
        {
            // Example: a FaceMachDesign of 0.1 becomes 0.2 and 1.3 becomes 1.0; zero or a negative
            // value falls through to the per-kind default.
            if (spec != null && spec.FaceMachDesign > 0) return Math.Min(Math.Max(spec.FaceMachDesign, FaceMachMin), 1.0);
            return Math.Min(Math.Max(IntakeSpec.DefaultFaceMach(spec != null ? spec.Kind : IntakeKind.Axial), FaceMachMin), 1.0);
        }

        /// <summary>兼容旧蓝图/试车界面：用已安装 IntakeSpec（或设计快照回退）求解任务点。</summary>
        public static IntakeSolution Solve(EngineDesignData d, double mach, double faceMachOverride, double altOverride = double.NaN, double bleedOverride = double.NaN)
        {
            // A null design yields an invalid solution with every other field at its default.
            if (d == null) return new IntakeSolution { Valid = false, FailureCode = "NO_DESIGN" };
            // NaN overrides mean "use the design": DesignAlt for altitude, and the spec's
            // BleedFrac for bleed.
            double alt = GasState.IsFinite(altOverride) ? altOverride : d.DesignAlt;
            IntakeSpec spec = d.Intake != null ? d.Intake.Resolved() : new IntakeSpec().Resolved();
            double bleed = GasState.IsFinite(bleedOverride) ? bleedOverride : spec.BleedFrac;
            // 面马赫：override 优先，其次截面几何面积比，最后设计期望值。
            return SolveAt(spec, d, alt, mach, faceMachOverride, bleed, double.NaN, double.NaN, double.NaN);
        }

        /// <summary>
        /// **实机主路径**：用一份 IntakeSpec + 一个任务点求进气道状态。
        /// <list type="bullet">
        ///   <item>d 可为 null（无引擎也能出值）。</item>
        ///   <item>自由流 p0/T0/V 由 alt+mach 经 ISA 得到，与引擎设计点解耦。</item>
        ///   <item>恢复：由 spec 的恢复模型给出；叠乘弯折损失、横流损失、风道损失。</item>
        ///   <item>几何面积 captureArea/throatArea/faceArea 由 d 决定，可 override 以承接零件或变几何参数。</item>
        ///   <item>面马赫：override 优先，其次截面几何面积比，最后设计期望值；捕获流量取引擎面需求与喉道临界流量的较小者。</item>
        /// </list>
        /// </summary>
        public static IntakeSolution SolveAt(IntakeSpec spec, EngineDesignData d,
                                             double alt, double mach, double faceMachOverride, double bleed,
                                             double captureAreaOverride = double.NaN, double throatAreaOverride = double.NaN,
                                             double faceAreaOverride = double.NaN,
                                             TechLevel techOverride = null, double ductLoss = 1.0)
        {
            var s = new IntakeSolution();
            // A null spec is replaced by a resolved default, so the fields read below are always
            // populated.
            if (spec == null) spec = new IntakeSpec().Resolved();
            if (!GasState.IsFinite(bleed)) bleed = spec.BleedFrac;
            // Out-of-range inputs return at once with Valid false; the solution holds only the
            // warning and the failure code.
            if (!GasState.IsFinite(alt) || alt < -500 || alt > 40000) { s.Valid = false; s.FailureCode = "ALT_RANGE"; s.Warn(Loc.T("高度超出进气道模型范围（-0.5~40 km）", "Altitude is outside the intake model range (-0.5 to 40 km)")); return s; }
            if (!GasState.IsFinite(mach) || mach < 0 || mach > 4.0) { s.Valid = false; s.FailureCode = "MACH_RANGE"; s.Warn(Loc.T("马赫数超出进气道模型范围（0~4）", "Mach is outside the intake model range (0 to 4)")); return s; }

            s.Altitude = alt; s.Mach = mach;
            // —— 自由流 ——
            double p0, T0;
            Gas.Isa(alt, out p0, out T0);
            s.AmbientPressure = p0; s.AmbientTemperature = T0;
            s.FlightVelocity = mach * Gas.SoundSpeed(T0);
            double Pt0, Tt0;
            // At Mach 0 the totals equal the statics, without calling the total-state conversion.
            if (mach > 0) Gas.Total(p0, T0, mach, out Pt0, out Tt0); else { Pt0 = p0; Tt0 = T0; }
            s.Pt0 = Pt0; s.Tt0 = Tt0;

            // —— 恢复 ——
            double design = Intake.DesignMachOf(spec, d != null ? d.DesignMach : double.NaN);
            // An explicit tech level wins, then the design's own, then the "1970s" level when
            // there is no design.
            double Tpr = Intake.Recovery(spec, techOverride != null ? techOverride : (d != null ? d.Tech : TechLevel.Get("1970s")), mach, design);
            // 弯折损失
            double bMul = BendLoss(Math.Min(Math.Max(spec.DuctBendDeg, 0.0), 60.0));
            Tpr *= bMul;
            // 横流损失
            double cross = Intake.CrossflowDeg(spec.AlphaDeg, spec.BetaDeg);
            // Example: a ramp intake at 10 degrees combined incidence loses 0.4% per degree,
            // giving a factor of 0.96.
            double lMul = Intake.IncidenceLossFactor(spec.Kind, cross);
            Tpr *= lMul;
            // 风道分压损失
            if (GasState.IsFinite(ductLoss) && ductLoss > 0 && ductLoss < 1) Tpr *= ductLoss;
            // Example: recovery 0.9 × 0.976 × 0.96 = 0.843 lies inside the window; the clamp only
            // acts below 0.35 or above 0.999.
            Tpr = Math.Min(Math.Max(Tpr, 0.35), 0.999);
            s.CrossflowDeg = cross;

            s.Tpr = Tpr;
            s.Pt2 = Pt0 * Tpr;
            s.Tt2 = Tt0;                       // 绝热

            // —— 几何 ——
            double throat = GasState.IsFinite(throatAreaOverride) ? throatAreaOverride : Intake.ThroatAreaOf(d);
            double thrF = Intake.ThroatFactor(spec, mach);
            // Only variable-geometry ramp or cone intakes get a factor below 1, so fixed intakes
            // keep the full throat area.
            if (thrF < 0.9999) throat *= thrF;            // 可变喉道（VG）/变循环调喉
            double capArea = GasState.IsFinite(captureAreaOverride) ? captureAreaOverride : Intake.CaptureAreaOf(d);
            // Without a design, the face diameter defaults to 1 m unless a face area override is
            // given.
            double duct = d != null ? d.EngineFaceDiameter() : 1.0;
            double faceArea = GasState.IsFinite(faceAreaOverride) ? faceAreaOverride : Math.PI * 0.25 * duct * duct;
            double areaRatio = faceArea > 1e-9 ? throat / faceArea : 0.0;
            s.CaptureArea = capArea; s.ThroatArea = throat; s.FaceArea = faceArea; s.AreaRatioThroatFace = areaRatio;
            double mFace;
            // An override wins; otherwise a profiled intake derives the face Mach from its
            // face-to-throat area ratio, and an unprofiled one uses the design face Mach.
            if (faceMachOverride > 0) mFace = faceMachOverride;
            else if (spec.Shape != null && spec.Shape.Sections != null && spec.Shape.Sections.Count >= 2)
                mFace = Math.Min(Math.Max(FaceMachFromAreaRatio(faceArea / Math.Max(throat, 1e-9)), FaceMachMin), FaceMachMax);
            else
                mFace = FaceMachOf(spec);
            // Clamps again so that an override above 1 or below 0.2 is also brought into the
            // window.
            mFace = Math.Min(Math.Max(mFace, FaceMachMin), FaceMachMax);
            s.FaceMach = mFace;

            // Flow the face must pass at the chosen face Mach, using the recovered total pressure.
            double required = MassFlowAt(faceArea, s.Pt2, s.Tt2, mFace);
            // Maximum flow the throat can pass at the recovered total state.
            double choked = Gas.ChokedFlow(throat, s.Pt2, s.Tt2, 0.0);
            s.RequiredMassFlow = required;
            s.ThroatMargin = choked > 1e-9 ? 1.0 - required / choked : 0.0;   // >0 临界可提供
            // The 0.1% tolerance keeps a demand that equals the choked flow from being reported as
            // choked.
            s.ThroatChoked = required > choked * 1.001;
            // The captured flow is limited by whichever of face demand and throat capacity is
            // smaller.
            s.CapturedMassFlow = Math.Min(required, choked);
            // The bleed fraction is clamped to 0..25% of the captured flow.
            s.BleedMassFlow = s.CapturedMassFlow * Math.Min(Math.Max(bleed, 0.0), 0.25);
            s.AvailableMassFlow = Math.Max(choked - s.BleedMassFlow, 0.0);
            // Ideal-gas density with R = 287.05 J/(kg·K).
            double rho0 = p0 / (287.05 * T0);
            // Free-stream flow entering the lip area; it is zero at Mach 0, so a static intake
            // never spills.
            double airflowCapture = rho0 * s.FlightVelocity * capArea;
            s.SpillageMassFlow = Math.Max(0.0, (airflowCapture - s.CapturedMassFlow));
            s.Spilling = s.SpillageMassFlow > 1e-6;
            // Drag is estimated as the spilled flow times the flight velocity.
            s.InletDrag = s.SpillageMassFlow * s.FlightVelocity;
            // The spill warning is raised only above Mach 0.6; its MFR is the captured flow
            // divided by the free-stream lip flow.
            if (s.Spilling && mach > 0.6)
                s.Warn(string.Format(Loc.T("捕获不足：溢流 {0:F2} kg/s（MFR={1:F2}），进气道阻力约 {2:F0} N",
                    "Captured short of demand: spill {0:F2} kg/s (MFR={1:F2}), intake drag about {2:F0} N"), s.SpillageMassFlow, airflowCapture > 1e-9 ? s.CapturedMassFlow / airflowCapture : 0.0, s.InletDrag));
            if (s.ThroatChoked) s.Warn(string.Format(Loc.T("喉道壅塞：要 {0:F1} kg/s，喉道只能过 {1:F1} kg/s（面马赫 {2:F2} 太高或喉道比太小）",
                "Throat choked: it needs {0:F1} kg/s but the throat can pass only {1:F1} kg/s (face Mach {2:F2} too high, or the throat ratio too small)"), s.RequiredMassFlow, choked, mFace));

            // 启动
            s.Started = spec.Model == RecoveryModel.Shock ? Intake.Started(spec, mach, design)
                        : !(mach > 2.0 && (spec.Kind == IntakeKind.Pitot || spec.Kind == IntakeKind.Cone) && Tpr < 0.72);
            s.Unstarted = !s.Started;
            // The reported angle is the ramp rule at the design Mach and is compared with
            // theta-max at the current Mach.
            if (s.Unstarted) s.Warn(string.Format(Loc.T("进气道未起动：几何压缩角 {0:F1}° 超过 M{1:F2} 的 θmax {2:F1}°，激波脱体（恢复按正激波 {3:F3}）", "Intake not started: the geometric compression angle {0:F1} deg exceeds theta-max {2:F1} deg at M{1:F2}, the shock has detached (recovery taken as a normal shock, {3:F3})"),
                Intake.RampHalfAngleDeg(spec.Kind, design), mach, Shock.MaxDeflectionDeg(mach), Tpr));
            string inc = Intake.IncidenceWarning(spec.Kind, cross, mach);
            if (inc != null) s.Warn(inc);

            // 畸变（经验）
            s.DistortionIndex = DistortionOf(spec, mach);
            // Uses the free-stream totals and the throat area instead of the face, with the same
            // 0..25% bleed clamp.
            s.LegacyMassFlow = MassFlowAt(throat, Pt0, Tt0, mFace) * (1.0 - Math.Min(Math.Max(bleed, 0.0), 0.25));
            // Checked after everything else is filled in, so an invalid result still carries the
            // computed fields and any earlier warnings.
            if (s.RequiredMassFlow <= 0 || throat <= 0 || capArea <= 0 || faceArea <= 0) { s.Valid = false; s.FailureCode = "AREA_INVALID"; s.Warn(Loc.T("进气道面积非法（喉道/唇口/进口截面必须为正）", "Intake areas are illegal (throat, lip and engine face must all be positive)")); }
            return s;
        }

        /// <summary>零件级进气道：由零件内建的 <see cref="IntakeSpec"/> + 引擎面直径求 Pt2，不依赖引擎设计数据。
        /// 捕获直径缺省为引擎面直径的 1.1 倍，喉道面积 = 捕获面积 × 喉道比；给出长度时计入风道损失。</summary>
        /// <param name="spec">零件内建的设计推荐 spec（null 则用通用 IntakeSpec）。</param>
        /// <param name="faceDiameter">引擎面等效直径；非法时取 0.5 m。</param>
        /// <param name="tech">科技档次（影响 baseline 恢复率）。</param>
        /// <param name="alt">高度 [m]。</param>
        /// <param name="mach">马赫。</param>
        /// <param name="faceMachOverride">面马赫覆盖；0 表示按模型计算。</param>
        /// <param name="bleed">抽气比例覆盖；NaN 用 spec.BleedFrac。</param>
        /// <param name="length">风道长度 [m]；大于 0.01 时计入风道损失。</param>
        public static IntakeSolution SolvePart(IntakeSpec spec, double faceDiameter, TechLevel tech,
                                              double alt, double mach, double faceMachOverride = 0.0, double bleed = double.NaN,
                                              double length = 0.0)
        {
            var resolved = spec != null ? spec.Resolved() : new IntakeSpec().Resolved();
            // A missing, non-finite or non-positive diameter falls back to 0.5 m.
            double face = (GasState.IsFinite(faceDiameter) && faceDiameter > 0) ? faceDiameter : 0.5;
            // Example: with no capture diameter, a 0.8 m face gives a capture diameter of 0.88 m.
            double capture = resolved.CaptureDiameter > 0 ? resolved.CaptureDiameter : face * 1.10;
            // The throat ratio is clamped to 0.2..1.2 before the throat area is derived from the
            // capture area.
            double throatR = Math.Min(Math.Max(resolved.ThroatRatio, FaceMachMin), 1.2);
            double captArea = Math.PI * 0.25 * capture * capture;
            double thrArea = captArea * throatR;
            double faceArea = Math.PI * 0.25 * face * face;
            double bleedFrac = GasState.IsFinite(bleed) ? bleed : resolved.BleedFrac;
            double ductLoss = 1.0;            // 默认无风道损失
            // The duct loss is computed only for a length above 0.01 m; shorter or invalid lengths
            // keep the factor at 1.
            if (GasState.IsFinite(length) && length > 0.01)
                ductLoss = IntakeGeometry.DuctLossFactor(IntakeGeometry.OfPart(resolved, face, length));
            // Passing no design makes SolveAt use the given tech level, or the "1970s" fallback
            // when that is null.
            return SolveAt(resolved, null, alt, mach, faceMachOverride, bleedFrac, captArea, thrArea, faceArea, tech, ductLoss);
        }

        /// <summary>绝热圆管面积比→对应亚临界 Mach（数值解，A/A* 关系反解）。</summary>
        public static double FaceMachFromAreaRatio(double areaRatio)
        {
            // Non-finite ratios and ratios at or below 1 have no subsonic inverse here, so a fixed
            // 0.95 is returned.
            if (!GasState.IsFinite(areaRatio) || areaRatio <= 1.0) return 0.95;      // 面积比不大于 1：取保守高面马赫
            // Bisection between Mach 0.05 and 0.999 on the subsonic branch.
            double lo = 0.05, hi = 0.999;
            for (int i = 0; i < 100; i++)
            {
                double mid = 0.5 * (lo + hi);
                double ratio = AreaRatioOf(mid, 1.4);
                // A/A* falls as Mach rises on this branch, so a computed ratio above the target
                // means the Mach guess is too low.
                if (ratio > areaRatio) lo = mid; else hi = mid;     // A/A* 递减于 Mach
                // The interval halves each pass, so the 1e-6 width is reached after about 20
                // iterations, well within the 100-pass cap.
                if (hi - lo < 1e-6) break;
            }
            return 0.5 * (lo + hi);
        }

        private static double AreaRatioOf(double mach, double gamma)
        {
            // Clamping keeps the Mach subsonic and away from zero, which the 1/M factor would
            // otherwise divide by.
            double M = Math.Min(Math.Max(mach, 1e-6), 0.9999);
            double t = 2.0 / (gamma + 1) * (1.0 + 0.5 * (gamma - 1) * M * M);
            // Isentropic area ratio A/A* = (1/M)·[2/(γ+1)·(1+(γ-1)M²/2)]^((γ+1)/(2(γ-1))).
            return (1.0 / M) * Math.Pow(t, (gamma + 1) / (2 * (gamma - 1)));
        }

        /// <summary>进气道弯折对 TPR 的叠乘损失：每度弯折损失 0.08%，弯折角限制在 0~60°。</summary>
        public static double BendLoss(double ductBendDeg)
        {
            if (!GasState.IsFinite(ductBendDeg)) return 1.0;
            double b = Math.Min(Math.Max(ductBendDeg, 0.0), 60.0);
            // Example: the maximum 60 degrees gives 1 - 0.048 = 0.952.
            return 1.0 - 0.0008 * b;
        }

        /// <summary>出口畸变指数：超声速、弯折大、横流大时畸变上升，上限 0.35。</summary>
        public static double DistortionOf(IntakeSpec spec, double mach)
        {
            // A static or invalid Mach gives zero distortion.
            if (!GasState.IsFinite(mach) || mach <= 0) return 0.0;
            double bend = spec != null ? Math.Min(Math.Max(spec.DuctBendDeg, 0.0), 60.0) : 0.0;
            double cross = spec != null ? Intake.CrossflowDeg(spec.AlphaDeg, spec.BetaDeg) : 0.0;
            // Example: Mach 1.5, 20 degree bend and 5 degree crossflow give 0.02 + 0.175 + 0.08 +
            // 0.05 = 0.325, just under the 0.35 cap.
            double dist = 0.02 + 0.35 * Math.Max(0.0, mach - 1.0) + 0.004 * bend + 0.01 * cross;
            return Math.Min(Math.Max(dist, 0.0), 0.35);
        }

        /// <summary>按引擎设计内嵌 spec（缺省为通用 spec）求畸变指数。</summary>
        public static double DistortionOf(EngineDesignData d, double mach)
        {
            IntakeSpec spec = d != null && d.Intake != null ? d.Intake.Resolved() : new IntakeSpec().Resolved();
            return DistortionOf(spec, mach);
        }

        /// <summary>给定面积、全压、总温与马赫数的质量流（A×pt/√Tt×(γ/R)^.5×流量函数）。</summary>
        public static double MassFlowAt(double area, double pt, double tt, double mach)
        {
            if (area <= 0 || pt <= 0 || tt <= 0) return 0;
            double g = Gas.Gamma(tt, 0.0);
            if (mach <= 0) return 0.0;
            // Compressible flow function: area × Pt / √Tt × √(γ/R) × M ×
            // (1+(γ-1)M²/2)^(-(γ+1)/(2(γ-1))), with γ taken from the total temperature.
            return area * pt / Math.Sqrt(tt) * Math.Sqrt(g / 287.05) * mach * Math.Pow(1.0 + 0.5 * (g - 1) * mach * mach, -(g + 1) / (2.0 * (g - 1)));
        }

        /// <summary>按马赫数扫描进气道解（数据展示用）。</summary>
        public static List<IntakeSolution> Sweep(EngineDesignData d, double alt, double machFrom, double machTo, int steps)
        {
            var list = new List<IntakeSolution>();
            // Fewer than two steps are raised to two; the inclusive loop yields steps + 1 points,
            // including both end Machs.
            if (steps < 2) steps = 2;
            for (int k = 0; k <= steps; k++)
            {
                double m = machFrom + (machTo - machFrom) * k / steps;
                // A face-Mach override of 0 lets each point compute its own face Mach.
                list.Add(Solve(d, m, 0, alt));
            }
            return list;
        }
    }

    /// <summary>进气道规格（存档形式见 <see cref="IntakeSpecCodec"/>）。0 表示自动。</summary>
    public class IntakeSpec
    {
        public IntakeKind Kind = IntakeKind.Axial;
        /// <summary>
        /// Zero in these fields means "automatic"; Resolved and the solver substitute defaults or
        /// derived values.
        /// </summary>
        public double CaptureDiameter, ThroatRatio, FaceMachDesign, BleedFrac, LipRadius, ConeTipShift, DuctBendDeg, AlphaDeg, BetaDeg;
        public RecoveryModel Model = RecoveryModel.Empirical;
        public bool VariableGeometry;
        public IntakeProfile Shape;

        public IntakeSpec Clone()
        {
            // MemberwiseClone copies the fields, and the profile is cloned separately so the copy
            // does not share its section data.
            var c = (IntakeSpec)MemberwiseClone();
            c.Shape = Shape != null ? Shape.Clone() : null;
            return c;
        }

        /// <summary>填好自动项的副本；有型线时捕获直径、喉道比与弯曲由型线量出。</summary>
        public IntakeSpec Resolved()
        {
            IntakeSpec r = Clone();
            // A profile with at least two sections overrides any stored capture diameter, throat
            // ratio and bend angle.
            if (Intake.HasProfile(r))
            {
                r.CaptureDiameter = r.Shape.EquivalentCaptureDiameter;
                r.ThroatRatio = r.Shape.ThroatRatio;
                r.DuctBendDeg = r.Shape.BendDeg;
            }
            // The per-kind default applies only while the throat ratio is still zero or negative.
            if (r.ThroatRatio <= 0) r.ThroatRatio = DefaultThroatRatio(r.Kind);
            return r;
        }

        /// <summary>唇口半径：给定值优先，否则取捕获直径的 3%。</summary>
        public double ResolvedLipRadius(double captureDiameter)
        {
            // Example: with no lip radius set, a 0.6 m capture diameter gives 0.018 m.
            return LipRadius > 0 ? LipRadius : 0.03 * Math.Max(captureDiameter, 0.0);
        }

        /// <summary>
        /// Returns 0.5 for every kind.
        /// </summary>
        public static double DefaultFaceMach(IntakeKind kind) { return 0.5; }

        public static double DefaultThroatRatio(IntakeKind kind)
        {
            switch (kind)
            {
                case IntakeKind.Pitot: return 0.95;
                case IntakeKind.Ramp: return 0.80;
                case IntakeKind.Cone: return 0.85;
                default: return 0.90;
            }
        }

        public static string KindName(IntakeKind kind)
        {
            switch (kind)
            {
                case IntakeKind.Pitot: return Loc.T("皮托", "Pitot");
                case IntakeKind.Ramp: return Loc.T("二维斜板", "2D ramp");
                case IntakeKind.Cone: return Loc.T("锥体", "Cone");
                default: return Loc.T("轴对称", "Axial");
            }
        }
    }

    /// <summary>非设计点用的进气道状态：总压恢复、是否可解、抽气后的流量系数。</summary>
    public struct IntakeState
    {
        /// <summary>
        /// Filled by Intake.Evaluate from a solver run.
        /// </summary>
        public double Tpr;
        public bool Ok;
        public double FlowFactor;
    }

    /// <summary>进气道模型：恢复、起动、面积与可调几何。</summary>
    public static class Intake
    {
        public static bool HasProfile(IntakeSpec spec)
        {
            // A profile counts only when it has at least two sections.
            return spec != null && spec.Shape != null && spec.Shape.Sections != null && spec.Shape.Sections.Count >= 2;
        }

        /// <summary>
        /// 总压恢复（不含弯折、横流与风道损失）。亚声速段按年代曲线；超声速：
        /// 经验模型按型式（皮托正激波、斜板两道斜激波、锥体单道锥激波，再接正激波），
        /// 激波模型按型线（或斜板角）的压缩，未起动按正激波。
        /// </summary>
        public static double Recovery(IntakeSpec spec, TechLevel tech, double mach, double designMach = double.NaN)
        {
            IntakeSpec s = spec ?? new IntakeSpec();
            // Baseline subsonic recovery from the tech curve, with the Mach capped at 1 so
            // supersonic cases add the shock losses on top.
            double sub = tech.IntakeTpr(Math.Min(mach, 1.0));
            if (s.Model == RecoveryModel.Shock)
            {
                // In the shock model, an unstarted intake is charged a normal shock at the
                // free-stream Mach.
                if (!Started(s, mach, designMach)) return sub * Shock.NormalShockPtRatio(mach);
                return sub * Compress(mach, CompressionDeg(s, mach, designMach), HasProfile(s) ? s.Shape.CompressionStages : 1);
            }
            switch (s.Kind)
            {
                // Pitot: a single normal shock at the flight Mach.
                case IntakeKind.Pitot: return sub * Shock.NormalShockPtRatio(mach);
                // Ramp: the compression angle is split over two oblique shocks, followed by a
                // normal shock.
                case IntakeKind.Ramp: return sub * Compress(mach, CompressionDeg(s, mach, designMach), 2);
                case IntakeKind.Cone:
                {
                    double m2;
                    double pt = Shock.ConeShockPtRatio(mach, CompressionDeg(s, mach, designMach), out m2);
                    // A detached cone shock (negative ratio) falls back to a normal shock at the
                    // free-stream Mach.
                    return sub * (pt > 0 ? pt * Shock.NormalShockPtRatio(m2) : Shock.NormalShockPtRatio(mach));
                }
                // Axial and any other kind use the tech curve at the actual Mach, with no separate
                // shock term.
                default: return tech.IntakeTpr(mach);
            }
        }

        // 斜激波压缩后接正激波；脱体时按正激波。
        static double Compress(double mach, double deg, int stages)
        {
            double mThroat, pt;
            // If any stage detaches, the recovery falls back to one normal shock at the flight
            // Mach.
            return Shock.CompressionsTotal(mach, deg, stages, out mThroat, out pt) ? pt : Shock.NormalShockPtRatio(mach);
        }

        // 压缩角：有型线取型线，否则按斜板角；没给设计马赫时按当前马赫配。
        static double CompressionDeg(IntakeSpec s, double mach, double designMach)
        {
            if (HasProfile(s)) return s.Shape.CompressionDeg;
            // Example: a ramp with no design Mach at Mach 2.0 gets 8 + 5 × 1 = 13 degrees.
            return RampHalfAngleDeg(s.Kind, designMach > 0 ? designMach : mach);
        }

        /// <summary>超声速时压缩角超过该马赫的 θmax 即未起动。</summary>
        public static bool Started(IntakeSpec spec, double mach, double designMach)
        {
            // At or below Mach 1, and for NaN, the intake always counts as started.
            if (!(mach > 1.0)) return true;
            return CompressionDeg(spec ?? new IntakeSpec(), mach, designMach) <= Shock.MaxDeflectionDeg(mach);
        }

        /// <summary>斜板/锥半角 ≈ 8+5×(M设计−1)，夹在 6..20°；设计马赫非正按 0.9；皮托与轴对称没有压缩面。</summary>
        public static double RampHalfAngleDeg(IntakeKind kind, double designMach)
        {
            if (kind != IntakeKind.Ramp && kind != IntakeKind.Cone) return 0.0;
            double M = designMach > 0 ? designMach : 0.9;
            // Example: design Mach 2.0 gives 13 degrees, design 0.9 gives 7.5, and design 4.0 is
            // capped at 20.
            return Math.Max(6.0, Math.Min(20.0, 8.0 + 5.0 * (M - 1.0)));
        }

        /// <summary>型式与设计马赫不相配时的告警，相配返回 null。</summary>
        public static string Mismatch(EngineDesignData d, IntakeSpec spec)
        {
            IntakeKind kind = spec != null ? spec.Kind : IntakeKind.Axial;
            double m = d != null ? d.DesignMach : 0.0;
            // Pitot suits up to Mach 1.5, Axial up to 2.2, and every other kind up to 4.0.
            double max = kind == IntakeKind.Pitot ? 1.5 : kind == IntakeKind.Axial ? 2.2 : 4.0;
            if (m <= max) return null;
            return string.Format(Loc.T("{0}进气道只适合 Ma {1:F1} 以下，设计马赫 {2:F2} 的正激波损失太大，换斜板或锥体",
                "A {0} intake suits Ma {1:F1} and below; at design Mach {2:F2} the normal shock costs too much, use a ramp or a cone"),
                IntakeSpec.KindName(kind), max, m);
        }

        static IntakeSpec SpecOf(EngineDesignData d)
        {
            // Dereferences the design directly, so callers must pass a non-null design.
            return (d.Intake ?? new IntakeSpec()).Resolved();
        }

        /// <summary>捕获面积：给了捕获直径按 π/4·D²，否则由发动机面按喉道比放大。</summary>
        public static double CaptureAreaOf(EngineDesignData d)
        {
            return CaptureAreaOf(d, SpecOf(d));
        }

        static double CaptureAreaOf(EngineDesignData d, IntakeSpec s)
        {
            if (s.CaptureDiameter > 0) return Math.PI * 0.25 * s.CaptureDiameter * s.CaptureDiameter;
            // Example: with no capture diameter, a 1.0 m² face and a 0.9 throat ratio give a
            // capture area of 1.11 m².
            return d.EngineFaceArea() / ThroatRatioOf(s);
        }

        static double ThroatRatioOf(IntakeSpec s)
        {
            return Math.Min(Math.Max(s.ThroatRatio, 0.2), 1.2);
        }

        /// <summary>喉道面积：给了捕获直径按捕获 × 喉道比，否则等于发动机面（老口径）。</summary>
        public static double ThroatAreaOf(EngineDesignData d)
        {
            IntakeSpec s = SpecOf(d);
            // With no capture diameter, the throat area equals the face area and the throat ratio
            // is not used.
            if (s.CaptureDiameter > 0) return CaptureAreaOf(d, s) * ThroatRatioOf(s);
            return d.EngineFaceArea();
        }

        public static double CaptureDiameterOf(EngineDesignData d)
        {
            return Math.Sqrt(4.0 * CaptureAreaOf(d) / Math.PI);
        }

        /// <summary>设计马赫：有型线时由压缩角按斜板角规则反推，否则取 fallback。</summary>
        public static double DesignMachOf(IntakeSpec spec, double fallback = double.NaN)
        {
            // Inverts the ramp-angle rule: a 13 degree compression gives design Mach 2.0, and the
            // result is floored at 0.
            if (HasProfile(spec)) return Math.Max(1.0 + (spec.Shape.CompressionDeg - 8.0) / 5.0, 0.0);
            return fallback;
        }

        /// <summary>迎角与侧滑合成的来流偏角 [deg]。</summary>
        public static double CrossflowDeg(double alphaDeg, double betaDeg)
        {
            return Math.Sqrt(alphaDeg * alphaDeg + betaDeg * betaDeg);
        }

        // 每度偏角的恢复损失：斜板最敏感。
        static double IncidencePerDeg(IntakeKind kind)
        {
            // Recovery loss per degree: Ramp 0.4%, Cone 0.3%, Axial 0.2%, and Pitot or anything
            // else 0.15%.
            return kind == IntakeKind.Ramp ? 0.004 : kind == IntakeKind.Cone ? 0.003 : kind == IntakeKind.Axial ? 0.002 : 0.0015;
        }

        public static double IncidenceLossFactor(IntakeKind kind, double crossDeg)
        {
            // The factor is floored at 0.7, so very large incidence cannot remove more than 30% of
            // the recovery.
            return Math.Max(0.7, 1.0 - IncidencePerDeg(kind) * Math.Max(crossDeg, 0.0));
        }

        /// <summary>偏角超过型式的容限（超声速时减半）时的告警，否则 null。</summary>
        public static string IncidenceWarning(IntakeKind kind, double crossDeg, double mach)
        {
            // The tolerance is the angle that costs 4% recovery, halved above Mach 1; for example,
            // a ramp allows 10 degrees subsonic and 5 degrees supersonic.
            double limit = 0.04 / IncidencePerDeg(kind) * (mach > 1.0 ? 0.5 : 1.0);
            if (!(crossDeg > limit)) return null;
            return string.Format(Loc.T("来流偏角 {0:F1}° 超过{1}进气道的 {2:F0}°：总压恢复掉 {3:P1}，出口畸变上升",
                "Crossflow {0:F1} deg exceeds the {2:F0} deg a {1} intake tolerates: recovery drops {3:P1} and distortion rises"),
                crossDeg, IntakeSpec.KindName(kind), limit, 1.0 - IncidenceLossFactor(kind, crossDeg));
        }

        /// <summary>可调几何的喉道系数：斜板/锥体装了机构时 M1.2 起线性收窄，M2.6 收到 0.82；其余恒为 1。</summary>
        public static double ThroatFactor(IntakeSpec spec, double mach)
        {
            if (spec == null || !spec.VariableGeometry || (spec.Kind != IntakeKind.Ramp && spec.Kind != IntakeKind.Cone)) return 1.0;
            double t = Math.Min(Math.Max((mach - 1.2) / (2.6 - 1.2), 0.0), 1.0);
            // Example: at Mach 1.9, t = 0.5, so the throat factor is 0.91; from Mach 2.6 up it
            // stays at 0.82.
            return 1.0 - 0.18 * t;
        }

        /// <summary>非设计点进气道：恢复取求解器结果。设计点流量已扣过抽气，流量系数相对设计点为 1。</summary>
        public static IntakeState Evaluate(EngineDesignData d, double mach, double faceMachOverride)
        {
            IntakeSolution sol = IntakeSolver.Solve(d, mach, faceMachOverride);
            // FlowFactor is fixed at 1 because the design-point flow already has the bleed
            // removed.
            return new IntakeState { Tpr = sol.Tpr, Ok = sol.Ok, FlowFactor = 1.0 };
        }

        public static string KindNameOf(IntakeKind kind) { return IntakeSpec.KindName(kind); }

        /// <summary>
        /// Mass grows linearly with capture area: 8 kg plus 20 kg per m².
        /// </summary>
        public static double VariableGeometryMassKg(double captureArea) { return 8.0 + 20.0 * Math.Max(captureArea, 0.0); }

        /// <summary>
        /// Cost grows linearly with capture area: 600 plus 1500 per m².
        /// </summary>
        public static double VariableGeometryCost(double captureArea) { return 600.0 + 1500.0 * Math.Max(captureArea, 0.0); }
    }
}
