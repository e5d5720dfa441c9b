/*
 * Models an engine as a single lumped cycle driven by a small design record. DesignConstants
 * normalizes the design and fixes the design-point constants: face mass flow, fan and compressor
 * exit temperatures, the fan-to-compressor work ratio Fc, and the turbine temperature ratio. Solve
 * maps throttle to a spool fraction and a T4 command, and blends the turbine ratio toward an idle
 * value. It then calls Cycle, which rebalances shaft work, caps turbine expansion by the available
 * pressure ratio, and runs the burner, afterburner and both nozzles through to thrust and fuel
 * flow. DesignConstants and Solve both modify the SimpleDesign they are given: through Normalize,
 * and in Solve's case by a temporary AbFuelRatio write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GaldeRo.Core
{
    /// <summary>用户填的那份单一整机设计：简化模式用的快捷小结构。</summary>
    public class SimpleDesign
    {
        public const string NodeName = "GALDERO_SIMPLE";

        public string Name = "simple engine";
        public TechLevel Tech = TechLevel.Get("1970s");
        public EngineKind Kind = EngineKind.Turbofan;

        public double Diameter = 1.2;
        public double Bpr = 5.0;
        public double Opr = 25.0;
        public double T4 = 1450.0;
        /// <summary>
        /// Throttle at which the afterburner starts to ramp in Solve. With 0.85, throttle 0.925
        /// gives an afterburner scale of (0.925 − 0.85)/0.15 = 0.5.
        /// </summary>
        public double AbThrottle = 0.85;
        /// <summary>加力混合比；大于0时按它核算加力。</summary>
        public double AbFuelRatio;

        /// <summary>非0时加力用它当温度上限：上加力要燃烧多少油由热量平衡算出来，不再自由填混合比。</summary>
        public double TExhaust;
        /// <summary>
        /// With the default zeros, the design point is sea-level static.
        /// </summary>
        public double DesignMach;
        public double DesignAlt;
        /// <summary>简化模式的保真度参数：k 越大，小于最大功率时偏离设计线越快
        /// （η 按 1-EtaOffdesignK·(1-s)²，s 是转速分数）；满功率时结果不受影响。</summary>
        public double EtaOffdesignK = 0.5;
        /// <summary>简化模式要现算风扇/压气机换算转速，需要一个设计工况压比；不填就按 BPR 估。</summary>
        public double Fpr;
        /// <summary>喷管种类。</summary>
        public NozzleKind Nozzle;

        /// <summary>慢车 T4；不填时取 0.55·T4。</summary>
        public double T4Idle;

        public IntakeKind IntakeKind;
        /// <summary>喉道面积与捕获面积之比；0 表示不核算喉道壅塞。</summary>
        public double IntakeThroatRatio;
        /// <summary>
        /// Cycle clamps this to [0, 0.15] before removing it from the flow.
        /// </summary>
        public double IntakeBleedFrac;
        public double IntakeDuctBendDeg;

        /// <summary>
        /// Builds a fresh IntakeSpec from the four intake fields on each call.
        /// </summary>
        public IntakeSpec ToIntakeSpec()
        {
            return new IntakeSpec
            {
                Kind = IntakeKind,
                ThroatRatio = IntakeThroatRatio,
                BleedFrac = IntakeBleedFrac,
                DuctBendDeg = IntakeDuctBendDeg,
            };
        }

        /// <summary>
        /// Shallow copy: reference fields such as Tech are shared with the original.
        /// </summary>
        public SimpleDesign Clone() { return (SimpleDesign)MemberwiseClone(); }

        /// <summary>
        /// A turbojet always ends with zero bypass. The OPR floor of 1 keeps the compressor
        /// temperature rise from going negative.
        /// </summary>
        public void Normalize()
        {
            if (Kind == EngineKind.Turbojet) Bpr = 0.0;
            if (Bpr < 0.0) Bpr = 0.0;
            if (Opr < 1.0) Opr = 1.0;
        }

        /// <summary>慢车 T4；未填时按 0.55·T4。</summary>
        public double GetT4Idle()
        {
            // With T4 = 1450 K and nothing entered, idle is 797.5 K.
            return T4Idle > 0.0 ? T4Idle : T4 * 0.55;
        }
    }

    /// <summary>简化模式的计算结果。</summary>
    public class SimpleResult
    {
        public bool Ok = true;
        public readonly List<string> Errors = new List<string>();
        public readonly List<string> Warnings = new List<string>();

        public double Alt;
        public double Mach;
        public double Throttle = 1.0;
        public double Bpr;
        public double Opr;
        /// <summary>
        /// A value of 1 means no fan pressure rise, which Cycle reports when t2 does not exceed
        /// inlet temperature.
        /// </summary>
        public double Fpr = 1.0;
        public double Cpr = 1.0;

        /// <summary>风扇转速 %。</summary>
        public double N1Pct = 100.0;
        /// <summary>压气机转速 %。</summary>
        public double N2Pct = 100.0;
        public double N3Pct;
        /// <summary>自身转速 [rpm]。</summary>
        public double N1Rpm;
        public double N2Rpm;

        /// <summary>轴号 → rpm（1=N1，2=N2）。</summary>
        public readonly Dictionary<int, double> Spool = new Dictionary<int, double>();

        public double MdotAir;
        public double MdotCore;

        /// <summary>
        /// Inlet, fan exit, compressor exit, turbine inlet, turbine exit and nozzle
        /// (post-afterburner) total temperatures, as Cycle assigns them.
        /// </summary>
        public double T1, T2, T3, T4, T5, T7;
        /// <summary>
        /// P3 is inlet total pressure times OPR, taken before burner loss. P5 is the turbine exit
        /// pressure.
        /// </summary>
        public double P3, P5;

        /// <summary>核心机油气比。</summary>
        public double Far;
        /// <summary>加力油气比（0 表示没开加力）。</summary>
        public double FarAb;
        /// <summary>涡轮出口总温 [K]（喷管入口）。</summary>
        public double Egt;

        public double Thrust;
        public double ThrustCore;
        public double ThrustBypass;
        public double RamDrag;
        public double NetThrust;
        public double FuelFlow;
        /// <summary>
        /// Fuel kg/s times 3600 over net newtons, i.e. kg per hour per newton. It is 0 when net
        /// thrust is not positive.
        /// </summary>
        public double Sfc;
        public double VJetCore;
        public double VJetBypass;

        /// <summary>
        /// Net thrust per kg/s of total (core plus bypass) air.
        /// </summary>
        public double FnPerMdot;
        public bool SelfSustaining;
        public bool TurbineLimited;

        /// <summary>
        /// Copies a subset into a keyed view. "thrust" carries net thrust and "thrust_gross"
        /// carries gross; the boolean becomes 1 or 0. Mach, throttle, rpm and the thrust split are
        /// not copied.
        /// </summary>
        public ResultView AsView()
        {
            var v = new ResultView();
            v.Ok = Ok;
            v.Num["mdot_air"] = MdotAir;
            v.Num["mdot_core"] = MdotCore;
            v.Num["bpr"] = Bpr;
            v.Num["opr"] = Opr;
            v.Num["fpr"] = Fpr;
            v.Num["T1"] = T1; v.Num["T2"] = T2; v.Num["T3"] = T3; v.Num["T4"] = T4;
            v.Num["T5"] = T5; v.Num["T7"] = T7;
            v.Num["P3"] = P3; v.Num["P5"] = P5;
            v.Num["far"] = Far; v.Num["far_ab"] = FarAb;
            v.Num["thrust"] = NetThrust;
            v.Num["thrust_gross"] = Thrust;
            v.Num["sfc"] = Sfc; v.Num["fuel_flow"] = FuelFlow;
            v.Num["egt"] = Egt;
            v.Num["n1_pct"] = N1Pct; v.Num["n2_pct"] = N2Pct;
            v.Num["alt"] = Alt;
            v.Num["self_sustaining"] = SelfSustaining ? 1.0 : 0.0;
            v.HasTurbineSplit = false;
            foreach (string e in Errors) v.Errors.Add(e);
            foreach (string w in Warnings) v.Warnings.Add(w);
            return v;
        }
    }

    /// <summary>设计点常数：核心机流量 + 涡轮落压比。</summary>
    public class SimpleConstants
    {
        public bool Ok = true;
        public readonly List<string> Errors = new List<string>();
        /// <summary>
        /// Fan work, counted over core plus bypass air, divided by core compressor work, both per
        /// kg of core air. Cycle uses it to split turbine work.
        /// </summary>
        public double Fc;
        public double Bpr;
        /// <summary>
        /// Design total air mass flow in kg/s, which Cycle rescales with inlet conditions.
        /// </summary>
        public double MdotD;
        public double T2D;
        public double T3D;
        public double T5D;
        public double FprD = 1.0;
        /// <summary>
        /// Design T5/T4. The default 0.7 is kept when DesignConstants fails early.
        /// </summary>
        public double Ttr = 0.7;
        public double OprD = 1.0;
        /// <summary>
        /// The defaults are ISA sea-level stagnation values.
        /// </summary>
        public double Tt0D = 288.15;
        public double Pt0D = 101325.0;
    }

    /// <summary>
    /// 简化单一整机求解器。没有拓扑、没有部件。
    ///
    /// 设计常数在设计点（设计高度、设计 Mach、用户填的压比）一次算定：核心机流量、
    /// 风扇/压气机温升、涡轮温比。不装部件效率图：η 统一用等熵关系核算、
    /// 只有按转速分数衰减这一个钩子。作用力算完再核功率平衡：压气机耗功不能大于涡轮能给的。
    /// </summary>
    public static class Simple
    {
        /// <summary>设计点面质量流所用的发动机面 Mach。</summary>
        public const double FaceMachStatic = 0.5;
        /// <summary>标准海平面静温 [K]，θ 的参照温度。</summary>
        public const double T0Sl = 288.15;

        /// <summary>怠速涡轮出口温比起点：与冻结下限之间拉开一段过渡，不让温比
        /// 从满速一步掉到怠速线。</summary>
        public const double TtrIdle = 0.78;
        /// <summary>温比过渡的幂次：>1 让大部分工况贴着冻结线，只在最低转速附近才走向怠速线。</summary>
        public const double TtrIdleExp = 1.5;
        /// <summary>油门→T4 的幂次：T4 = T4Idle + (T4−T4Idle)·s²。</summary>
        public const double T4ThrottleExp = 2.0;

        /// <summary>加力温度上限：技术档的加力极限，填了 TExhaust 时取两者较小值。</summary>
        private static double TExhaustCap(SimpleDesign sd)
        {
            // The technology limit always applies; TExhaust can only lower it.
            double cap = GaldeRo.Core.Cycle.AbMaxTemp(sd.Tech);
            if (sd.TExhaust > 0.0) cap = Math.Min(cap, sd.TExhaust);
            return cap;
        }

        /// <summary>涵道比→风扇压比近似：FPR = 1.32 + 0.66/(1+0.38·BPR)；BPR≈0 时取 1。</summary>
        public static double FprFromBpr(double bpr)
        {
            // At BPR 5 this gives 1.32 + 0.66/2.9 ≈ 1.55.
            if (bpr <= 1e-6) return 1.0;
            return 1.32 + 0.66 / (1.0 + 0.38 * bpr);
        }

        /// <summary>给定面积、总压、总温、Mach 下的等熵面质量流 [kg/s]。</summary>
        public static double FaceMassFlow(double area, double pt, double tt, double mach)
        {
            double g = Gas.Gamma(tt, 0.0);
            double corr = 1.0 + 0.5 * (g - 1.0) * mach * mach;
            // Named ratio but holds static pressure, from the isentropic relation.
            double ratio = pt / Math.Pow(corr, g / (g - 1.0)); // 静压
            double ts = tt / corr;
            // Computes density × velocity × area. For D = 1.2 m at sea level, Mach 0.5 and gamma
            // 1.4: ps ≈ 85.4 kPa, ts ≈ 274 K, ρ ≈ 1.085, V ≈ 166 m/s, giving about 204 kg/s.
            return ratio / (287.05 * ts) * mach * Math.Sqrt(g * 287.05 * ts) * area;
        }

        /// <summary>
        /// 核心机与风扇的设计点常数：设计面质量流，
        /// 及在设计点（用户填的压比）定下的压气机功、φc、涡轮温比。
        /// </summary>
        public static SimpleConstants DesignConstants(SimpleDesign sd)
        {
            // Normalizes the caller's design in place.
            sd.Normalize();
            var c = new SimpleConstants();
            c.Bpr = sd.Bpr;
            c.OprD = sd.Opr;
            c.FprD = sd.Fpr > 0.0 ? sd.Fpr : FprFromBpr(sd.Bpr);

            TechLevel tech = sd.Tech;
            double tDes, pDes;
            {
                double ptt, ptp;
                Gas.Isa(sd.DesignAlt, out ptp, out ptt);
                pDes = ptp; tDes = ptt;
            }
            // 设计点的滞止条件按设计飞行 Mach 重算，
            // 否则 Tt0D/Pt0D 永远等于设计高度的静值。
            double pt0 = pDes, tt0 = tDes;
            if (sd.DesignMach > 0.0) Gas.Total(pDes, tDes, sd.DesignMach, out pt0, out tt0);
            c.Tt0D = tt0;
            c.Pt0D = pt0;
            // 设计面质量流由进口直径和设计高度的静压、静温按面 Mach 得出。
            c.MdotD = FaceMassFlow(Math.PI * Math.Pow(sd.Diameter / 2.0, 2.0), pDes, tDes, FaceMachStatic);

            double gam = Gas.Gamma(tt0, 0.0);
            double etaF = tech.FanEtaPol;
            double etaC = tech.HpcEtaPol;

            // Polytropic rise T = Tt0·π^((γ−1)/(γ·η)). Both stages start from Tt0, so t3 includes
            // the fan rise. At OPR 25, γ 1.4 and η 0.9, the exponent is 0.3175, 25^0.3175 ≈ 2.78,
            // and t3 ≈ 801 K from 288 K.
            double t2 = tt0 * Math.Pow(c.FprD, (gam - 1.0) / (gam * etaF));
            double t3 = tt0 * Math.Pow(c.OprD, (gam - 1.0) / (gam * etaC));
            c.T2D = t2;
            c.T3D = t3;
            // No room for heat addition. The early return leaves Ttr and Fc at their defaults, and
            // Ok false stops the callers.
            if (t3 >= sd.T4)
            {
                c.Ok = false;
                c.Errors.Add(string.Format(CultureInfo.InvariantCulture,
                    Loc.T("设计点压气机出口 {0:F0} K 已不低于 T4={1:F0} K：增压比 {2:F1} 与燃烧室温度不相容",
                            "Design-point compressor exit {0:F0} K is not below T4={1:F0} K: pressure ratio {2:F1} and burner temperature are incompatible"), t3, sd.T4, sd.Opr));
                return c;
            }

            // Per kg of core air. The fan term is multiplied by (1 + BPR) because the fan also
            // lifts the bypass stream.
            double wC = Gas.Cp(t3, 0.0) * (t3 - t2);
            double wF = Gas.Cp(t2, 0.0) * (t2 - tt0) * (1.0 + c.Bpr);
            double wReq = (wC + wF) / tech.MechEfficiency;
            // 涡轮出口温度由 T4 按轴功率平衡推回
            double t5d = sd.T4 - wReq / Gas.Cp(sd.T4, 0.0);
            // A 200 K floor flags a turbine asked for more work than T4 can supply.
            if (t5d <= 200.0)
            {
                c.Ok = false;
                c.Errors.Add(string.Format(CultureInfo.InvariantCulture,
                    Loc.T("设计点涡轮出口温度 {0:F0} K 不合理：增压比 {1:F1} 配 T4={2:F0} K 时轴功率不平衡",
                            "Design-point turbine exit temperature {0:F0} K does not add up: shaft power does not balance at pressure ratio {1:F1} with T4={2:F0} K"), t5d, sd.Opr, sd.T4));
                return c;
            }
            c.T5D = t5d;
            c.Ttr = t5d / sd.T4;
            // The 1e-6 floor guards the division when the compressor does almost no work.
            c.Fc = wF / Math.Max(wC, 1e-6);
            return c;
        }

        /// <summary>
        /// 单一整机的热力学循环。t4Cmd：涡轮进口温度指令。
        ///   mdotScale   — 通过流量倍率。
        ///   abScale     — 加力分数（0 时 T7=T5）。
        ///   speedFrac   — 转速分数，决定非设计效率衰减。
        ///   ttrOverride — 涡轮温比，NaN 时用设计值。
        /// </summary>
        private static SimpleResult Cycle(SimpleDesign sd, double alt, double mach, double t4Cmd, SimpleConstants consts, double mdotScale = 1.0, double abScale = 1.0, double speedFrac = 1.0, double ttrOverride = double.NaN)
        {
            var res = new SimpleResult { Alt = alt, Mach = mach };
            TechLevel tech = sd.Tech;

            double pAmb, tAmb;
            Gas.Isa(alt, out pAmb, out tAmb);

            // 小于最大功率时部件效率按转速分数衰减。
            double etaRetain = 1.0 - sd.EtaOffdesignK
                * Math.Pow(1.0 - Clamp(speedFrac, 0.0, 1.0), 2.0);

            // 进口总压：来流滞止 × 进气道总压恢复。静止时总压=静压。
            double pTot = pAmb;
            double tt0 = tAmb;
            // Recovery is computed on every call but applied only when Mach is positive, so static
            // runs see no intake loss.
            double rec = Intake.Recovery(sd.ToIntakeSpec(), tech, mach) * IntakeSolver.BendLoss(sd.IntakeDuctBendDeg);
            if (mach > 0.0)
            {
                Gas.Total(pAmb, tAmb, mach, out pTot, out tt0);
                pTot *= rec;
            }
            res.T1 = tt0; // 风扇进口温沿用旧字段名T1

            // 物理通过流量：设计面质量流 × 滞止条件比
            double mdot = consts.MdotD * (pTot / Math.Max(consts.Pt0D, 1e-6)) * Math.Sqrt(consts.Tt0D / Math.Max(tt0, 1.0)) * mdotScale;
            // 进气道放气：放掉的份额不进发动机
            double bleed = Clamp(sd.IntakeBleedFrac, 0.0, 0.15);
            if (bleed > 0.0) mdot *= (1.0 - bleed);
            // 进气道喉道：要的流量超过喉道壅塞流量就锁住，按壅塞流核算
            if (sd.IntakeThroatRatio > 0.0)
            {
                // Throat area is capture area times the ratio, clamped to [0.2, 1.2].
                double aThroat = Math.PI * Math.Pow(sd.Diameter / 2.0, 2.0) * Clamp(sd.IntakeThroatRatio, 0.2, 1.2);
                double mdotChoke = Gas.ChokedFlow(aThroat, pTot, Math.Max(tt0, 1.0), 0.0);
                // The 0.05 % margin keeps round-off equality from raising a warning.
                if (mdotChoke > 0.0 && mdot > mdotChoke * 1.0005)
                {
                    res.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                        Loc.T("进气道喉道壅塞：想要 {0:F1} kg/s，喉道只放过 {1:F1} kg/s（喉道/捕获 {2:F2}）",
                                "Intake throat choked: it wants {0:F1} kg/s but the throat passes only {1:F1} kg/s (throat/capture {2:F2})"),
                        mdot, mdotChoke, sd.IntakeThroatRatio));
                    mdot = mdotChoke;
                }
            }
            double bpr = sd.Bpr;
            // Splits total flow by bypass ratio. At BPR 5, one sixth of the flow goes through the
            // core.
            double mdotCore = mdot / (1.0 + bpr);
            res.MdotAir = mdot;
            res.MdotCore = mdotCore;
            res.Bpr = bpr;

            double etaB = tech.BurnerEta;
            double dpB = tech.BurnerDpRatio;
            double etaC = tech.HpcEtaPol * etaRetain;
            double etaF = tech.FanEtaPol * etaRetain;
            double etaT = tech.HptEtaPol * etaRetain;

            double gam = Gas.Gamma(tt0, 0.0);
            double cp4 = Gas.Cp(t4Cmd, 0.0);
            double etaMech = tech.MechEfficiency;
            double fc = consts.Fc;

            // Solve always passes a blended ratio; DesignPoint leaves NaN, so it uses the design
            // value.
            double ttr = double.IsNaN(ttrOverride) ? consts.Ttr : ttrOverride;

            double t2 = 0.0, t3 = 0.0, opr = 1.0, wComp = 0.0, wTurb = 0.0;
            // From a T5 guess, computes turbine work per kg of core gas and gives the compressor
            // 1/(1+Fc) of it, with the rest going to the fan spread over (1 + BPR). It then
            // rebuilds t2, t3 and OPR. Cp is evaluated at the previous t2 and t3, which is why
            // they are seeded first. At design T4 and Ttr, wTurb comes back as wC + wF and wComp
            // as wC.
            Action<double> core = t5in =>
            {
                wTurb = cp4 * (t4Cmd - t5in) * etaMech;
                wComp = wTurb / (1.0 + fc);
                double gasWork = wTurb - wComp;
                t2 = tt0 + gasWork / ((1.0 + bpr) * Gas.Cp(t2 > 0.0 ? t2 : tt0, 0.0));
                t3 = t2 + wComp / Gas.Cp(t3 > 0.0 ? t3 : t2, 0.0);
                opr = Math.Pow(t3 / tt0, gam * etaC / (gam - 1.0));
            };

            double t5 = t4Cmd * ttr;
            // Seeds are the design temperatures scaled by inlet temperature ratio, each kept at
            // least 1 K above the stage before.
            t2 = Math.Max(consts.T2D * (tt0 / Math.Max(consts.Tt0D, 1.0)), tt0 + 1.0);
            t3 = Math.Max(consts.T3D * (tt0 / Math.Max(consts.Tt0D, 1.0)), t2 + 1.0);
            core(t5);
            // This happens when T5 is at or above T4, for example with a temperature ratio of 1 or
            // more.
            if (wComp <= 0.0)
            {
                res.Ok = false;
                res.Errors.Add(string.Format(CultureInfo.InvariantCulture,
                    Loc.T("T4={0:F0} K 时涡轮功 {1:F1} kJ/kg 扣掉风扇后没有剩余驱动压气机：这台机器在这个状态下转不起来",
                            "At T4={0:F0} K the turbine work {1:F1} kJ/kg leaves nothing for the compressor after the fan: the engine cannot run in this state"), t4Cmd, wTurb / 1000.0));
                return res;
            }

            // 涡轮落压比不能超过喷管前可用的压比：超了就把出口温度抬上去再平衡。
            bool turbLimit = false;
            // Compares the expansion implied by T4/T5 with the ratio available, nozzle inlet over
            // ambient, floored at 1.0001. If the turbine wants more, T5 is raised to the value
            // that gives exactly that ratio and the core is rebalanced. This lowers OPR and the
            // available ratio, hence up to 8 passes and a 1 K stop.
            for (int it = 0; it < 8; it++)
            {
                double nozIn = pTot * opr * (1.0 - dpB);
                double gamT = Gas.Gamma(t5, 0.0);
                // Inverse polytropic relation: φ = (T4/T5)^(γ/((γ−1)·η)).
                double phiT = Math.Pow(t4Cmd / t5, gamT / ((gamT - 1.0) * etaT));
                double phiMax = Math.Max(nozIn / pAmb, 1.0001);
                if (phiT <= phiMax) break;
                turbLimit = true;
                double want = t4Cmd * Math.Pow(phiMax, -(gamT - 1.0) * etaT / gamT);
                if (Math.Abs(want - t5) < 1.0) { t5 = want; break; }
                t5 = want;
                core(t5);
                if (wComp <= 0.0)
                {
                    res.Ok = false;
                    res.Errors.Add(string.Format(CultureInfo.InvariantCulture,
                        Loc.T("T4={0:F0} K 时涡轮已无剩余功率驱动压气机", "At T4={0:F0} K the turbine has no power left to drive the compressor"), t4Cmd));
                    return res;
                }
            }
            // Recomputed after the loop. The cap keeps the expansion within the available ratio
            // even if all 8 passes ran.
            double nozzleIn = pTot * opr * (1.0 - dpB);
            double gamT2 = Gas.Gamma(t5, 0.0);
            double phiNozzle = Math.Pow(t4Cmd / t5, gamT2 / ((gamT2 - 1.0) * etaT));
            double phiLimit = Math.Min(phiNozzle, Math.Max(nozzleIn / pAmb, 1.0001));
            if (phiNozzle > phiLimit) phiNozzle = phiLimit;

            res.T2 = t2;
            res.T3 = t3;
            res.Opr = opr;
            res.T4 = t4Cmd;
            res.T5 = t5;
            // Fan pressure ratio is recovered from t2 with the same polytropic relation used for
            // OPR.
            res.Fpr = t2 > tt0 ? Math.Pow(t2 / tt0, gam * etaF / (gam - 1.0)) : 1.0;
            res.Cpr = Math.Max(opr / Math.Max(res.Fpr, 1e-6), 1.0);
            res.P3 = pTot * opr;
            res.TurbineLimited = turbLimit;
            if (turbLimit) res.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                Loc.T("涡轮可用落压比只有 {0:F2}，低于冻结温比要求的 {1:F2}：出口温度被抬到 {2:F0} K（冻结值 {3:F0} K）",
                        "The turbine has only {0:F2} available pressure ratio, below the {1:F2} the frozen temperature ratio needs: exit temperature raised to {2:F0} K (frozen {3:F0} K)"), nozzleIn / pAmb, phiLimit, t5, t4Cmd * ttr));

            // 燃烧室：T3→T4
            double cp3 = Gas.Cp(t3, 0.0);
            double dT = t4Cmd - t3;
            if (dT <= 0.0)
            {
                res.Ok = false;
                res.Errors.Add(string.Format(CultureInfo.InvariantCulture,
                    Loc.T("T4={0:F0} K 不高于压气机出口 {1:F0} K：无法加热", "T4={0:F0} K is not above the compressor exit {1:F0} K: nothing to heat"), t4Cmd, t3));
                return res;
            }
            // Burner balance: f = cp3·ΔT/(43 MJ/kg·ηb − cp4·ΔT). With cp 1150, ΔT 650 K and ηb
            // 0.99, f ≈ 0.75 MJ/41.8 MJ ≈ 0.018.
            double denom = (43e6 * etaB - cp4 * dT);
            if (denom <= 0.0)
            {
                res.Ok = false;
                res.Errors.Add(Loc.T("燃烧室温升过高，能量不守恒", "Burner temperature rise is too high; energy does not balance"));
                return res;
            }
            res.Far = cp3 * dT / denom;

            // 喷管
            double p5 = nozzleIn / Math.Max(phiNozzle, 1e-6);
            res.P5 = p5;
            res.Egt = t5;

            double t7 = t5;
            double pNozzleIn = p5;
            double farAb = 0.0;
            // Core flow without burner fuel. Afterburner fuel is added below only when the
            // afterburner actually heats.
            double mdotNozzle = mdotCore;

            // 上加力：温度有上限；给了加力温度时，加力油气比由热量平衡算出。
            if ((sd.AbFuelRatio > 0.0 || sd.TExhaust > 0.0) && abScale > 0.0)
            {
                double cap = TExhaustCap(sd);
                double ttjMax;
                if (sd.AbFuelRatio > 0.0)
                {
                    // The ratio follows the afterburner scale, capped at 0.045.
                    farAb = Math.Min(sd.AbFuelRatio * abScale, 0.045);
                    // 上加力温升：油气比 farAb 按低热值 43 MJ/kg、燃烧效率 0.9
                    double dtMax = farAb * 43e6 * 0.9 / Gas.Cp(t5, 0.0) / (1.0 + farAb);
                    t7 = Math.Min(t5 + dtMax, cap);
                    // Past the cap, the ratio is cut to the one that reaches the capped temperature.
                    if (t5 + dtMax > cap) farAb = Math.Max((cap - t5) * Gas.Cp(t5, 0.0) / (38.7e6 - (cap - t5) * Gas.Cp(t5, 0.0)), 0.0);
                }
                else
                {
                    // The target is TExhaust, limited by the cap and never below T5, and T7 moves
                    // toward it by the afterburner scale. With T5 900 K, target 1900 K and scale
                    // 0.5, T7 is 1400 K.
                    ttjMax = Math.Min(cap, Math.Max(sd.TExhaust, t5));
                    t7 = t5 + (ttjMax - t5) * Math.Min(abScale, 1.0);
                    farAb = Math.Max((t7 - t5) * Gas.Cp(t5, 0.0) / 38.7e6, 0.0);
                }
                // Only a rise above 1 K counts as lit. It costs 3 % nozzle pressure and adds the
                // afterburner fuel mass.
                if (t7 > t5 + 1.0)
                {
                    // 上加力热量加入后压力会掉一点
                    pNozzleIn = p5 * 0.97;
                    mdotNozzle = mdotCore * (1.0 + farAb);
                }
            }
            res.T7 = t7;
            res.FarAb = farAb;

            double etaNoz = tech.NozzleEta;
            double vCore, rCore, aCore, tgCore;
            bool chokedCore;
            Gas.Nozzle(mdotNozzle, pNozzleIn, t7, pAmb, etaNoz, out vCore, out rCore, out aCore, out tgCore, out chokedCore);

            double vBypass = 0.0, tgBypass = 0.0;
            if (bpr > 0.0)
            {
                // Bypass stream: fan-exit total pressure, fan exit temperature T2, and the
                // non-core flow.
                double ptFan = pTot * Math.Max(res.Fpr, 1.0);
                double rB, aB;
                bool chokedB;
                Gas.Nozzle(mdot - mdotCore, ptFan, res.T2, pAmb, etaNoz, out vBypass, out rB, out aB, out tgBypass, out chokedB);
            }

            res.VJetCore = vCore;
            res.VJetBypass = vBypass;
            res.ThrustCore = tgCore;
            res.ThrustBypass = tgBypass;

            double u0 = mach * Gas.SoundSpeed(tAmb);
            double grossMain = tgCore + tgBypass;
            double frontArea = Math.PI * Math.Pow(sd.Diameter / 2.0, 2.0);
            // Momentum drag of the captured air plus a dynamic-pressure term on the frontal area
            // with coefficient 0.08.
            res.RamDrag = mdot * u0 + 0.5 * (pAmb / (287.05 * tAmb)) * u0 * u0 * frontArea * 0.08;
            res.Thrust = grossMain;
            res.NetThrust = grossMain - res.RamDrag;
            // Core fuel plus afterburner fuel.
            res.FuelFlow = mdotCore * res.Far + mdotNozzle * farAb;
            res.Sfc = res.NetThrust > 0.0 ? res.FuelFlow * 3600.0 / Math.Max(res.NetThrust, 1e-9) : 0.0;
            res.FnPerMdot = res.NetThrust / Math.Max(mdot, 1e-6);
            double n1, n2;
            NominalRpm(sd, tt0, out n1, out n2);
            res.N1Rpm = n1;
            res.N2Rpm = n2;
            res.Spool[1] = n1;
            res.Spool[2] = n2;
            // Needs a valid solve, positive net thrust and heat addition above T3.
            res.SelfSustaining = res.Ok && res.NetThrust > 0.0 && t4Cmd > res.T3;
            return res;
        }

        /// <summary>额定 rpm：叶尖速度取 0.95 倍允许叶尖 Mach，N = 60·V_tip/(π·D)；
        /// 压气机直径按 D/√(1+BPR) 估。</summary>
        private static void NominalRpm(SimpleDesign sd, double tt0, out double n1, out double n2)
        {
            // With a 340 m/s sound speed and a fan tip Mach of 1.4, vTip = 452 m/s, so a 1.2 m fan
            // turns about 7200 rpm. At BPR 5 the compressor diameter is 1.2/√6 ≈ 0.49 m.
            TechLevel tech = sd.Tech;
            double a = Gas.SoundSpeed(tt0);
            double vTipF = 0.95 * tech.MaxTipMachFan * a;
            double vTipC = 0.95 * tech.MaxTipMachComp * a;
            double dComp = sd.Diameter / Math.Sqrt(1.0 + sd.Bpr);
            n1 = sd.Diameter > 0.0 ? 60.0 * vTipF / (Math.PI * sd.Diameter) : 0.0;
            n2 = dComp > 0.0 ? 60.0 * vTipC / (Math.PI * dComp) : 0.0;
        }

        /// <summary>设计点：设计高度/Mach、满油门、设计 T4。</summary>
        public static SimpleResult DesignPoint(SimpleDesign sd)
        {
            // On failure, the result carries only identifying fields and the errors, with no cycle
            // numbers.
            SimpleConstants consts = DesignConstants(sd);
            if (!consts.Ok)
            {
                var bad = new SimpleResult
                {
                    Alt = sd.DesignAlt,
                    Mach = sd.DesignMach,
                    Bpr = sd.Bpr,
                    Opr = sd.Opr,
                    Fpr = consts.FprD,
                    Ok = false
                };
                bad.Errors.AddRange(consts.Errors);
                return bad;
            }
            // Full spool means no efficiency loss and unscaled flow. An afterburner scale of 1
            // lights the afterburner whenever the design sets AbFuelRatio or TExhaust.
            SimpleResult res = Cycle(sd, sd.DesignAlt, sd.DesignMach, sd.T4, consts, 1.0, 1.0, 1.0);
            res.Throttle = 1.0;
            return res;
        }

        /// <summary>任意飞行条件/油门下的稳态求解。throttle 越界取有效区间；
        /// 转速分数 = 0.6 + 0.4·油门，N1/N2 同步。</summary>
        public static SimpleResult Solve(SimpleDesign sd, double alt, double mach, double throttle, double abFuelRatio = -1.0, SimpleConstants consts = null)
        {
            // Normalizes the caller's design in place.
            sd.Normalize();
            TechLevel tech = sd.Tech;

            double thrtl = Clamp(throttle, 0.0, 1.0);
            // The spool fraction runs from 0.6 to 1.0; throttle 0.5 gives 0.8. It scales both flow
            // and efficiency in Cycle.
            double n1 = 0.6 + 0.4 * thrtl;

            // 风扇换算转速 = 物理转速 / sqrt(θ)；换算转速顶到超转线时，
            // 物理转速被限到 OverspeedLimit·sqrt(θ)。
            double tAmb, pAmb;
            Gas.Isa(alt, out pAmb, out tAmb);
            double theta, tt02, pt02;
            Gas.Total(pAmb, tAmb, mach, out pt02, out tt02);
            theta = tt02 / T0Sl;
            // With θ = 0.75 and a limit of 1.05, the cap is about 0.909, so full throttle is held
            // there.
            double nfreq1 = tech.OverspeedLimit * Math.Sqrt(theta); // 物理转速上限，θ=1 时就是 overspeed
            bool overspeed = n1 > nfreq1 + 1e-6;
            if (overspeed) n1 = nfreq1;

            // T4 指令：慢车 T4Idle → 满油门设计 T4，按油门平方过渡。
            double t4Idle = sd.GetT4Idle();
            // With T4 1450 K and idle 797.5 K, throttle 0.5 gives 797.5 + 652.5·0.25 ≈ 961 K.
            double t4Cmd = t4Idle + (sd.T4 - t4Idle) * Math.Pow(thrtl, 2.0);

            // Callers may pass cached constants, which must come from this same design.
            if (consts == null) consts = DesignConstants(sd);
            if (!consts.Ok)
            {
                var bad = new SimpleResult { Alt = alt, Mach = mach, Throttle = thrtl, Bpr = sd.Bpr, Opr = sd.Opr, Fpr = consts.FprD, Ok = false };
                bad.Errors.AddRange(consts.Errors);
                return bad;
            }

            // A negative argument uses the design's own settings. A value of zero or more
            // overrides the ratio, and then TExhaust alone no longer turns the afterburner on.
            double ab = abFuelRatio >= 0.0 ? abFuelRatio : sd.AbFuelRatio;
            bool abOn = ab > 0.0 || (abFuelRatio < 0.0 && sd.TExhaust > 0.0);
            double abScale;
            // Below AbThrottle the scale is 0. When AbThrottle is 1 or more, an enabled
            // afterburner runs at full scale.
            if (abOn && sd.AbThrottle < 1.0)
                abScale = Clamp((thrtl - sd.AbThrottle) / (1.0 - sd.AbThrottle), 0.0, 1.0);
            else
                abScale = abOn ? 1.0 : 0.0;

            // 临时把 AbFuelRatio 覆盖上（Cycle 从 sd 读取它）
            double saved = sd.AbFuelRatio;
            sd.AbFuelRatio = ab;
            SimpleResult res;
            try
            {
                // Full throttle gives the design Ttr and zero throttle gives 0.78. With a design
                // Ttr of 0.65 at throttle 0.5, it is 0.65 + 0.13·0.354 ≈ 0.696.
                double ttrD = consts.Ttr + (TtrIdle - consts.Ttr) * Math.Pow(1.0 - thrtl, TtrIdleExp);
                ttrD = Math.Max(ttrD, consts.Ttr); // 怠速温比绝不低于冻结下限
                // 通过流量与效率衰减都按转速分数缩放。
                res = Cycle(sd, alt, mach, t4Cmd, consts, n1, abScale, n1, ttrD);
            }
            finally
            {
                sd.AbFuelRatio = saved;
            }

            res.Throttle = thrtl;
            res.N1Pct = n1 * 100.0;
            // Both shafts report the same fraction. The rpm values scale Cycle's nominal rpm,
            // which is computed at the inlet total temperature.
            res.N2Pct = n1 * 100.0;
            res.N1Rpm *= n1;
            res.N2Rpm *= n1;
            if (sd.Kind == EngineKind.Turbojet)
                res.Warnings.Add(Loc.T("单轴机：N1/N2 为等效读数，实际同轴同步", "Single-shaft engine: N1/N2 are equivalent readouts; the shafts actually turn together"));
            if (overspeed) res.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                Loc.T("风扇换算转速顶到 {0:F0}% 上限：物理转速被限到 {1:F0}%（θ={2:F3}）",
                        "Fan corrected speed is at its {0:F0}% ceiling: physical spool limited to {1:F0}% (theta={2:F3})"), tech.OverspeedLimit * 100.0, n1 * 100.0, theta));
            if (res.N1Pct > tech.OverspeedLimit * 100.0)
                res.Warnings.Add(string.Format(CultureInfo.InvariantCulture,
                    Loc.T("N1 {0:F0}% 超过超转线", "N1 {0:F0}% is past the overspeed line"), res.N1Pct));

            return res;
        }

        /// <summary>
        /// NaN fails both comparisons and is returned unchanged.
        /// </summary>
        private static double Clamp(double v, double lo, double hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }

    }
}
