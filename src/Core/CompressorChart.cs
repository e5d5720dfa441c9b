/*
 * Builds a first-order, nondimensional compressor map from one design point and answers off-design
 * questions against it. A chart is created either from raw design inputs (Build) or from a solved
 * design network (DesignChart, which calls BuildFor). Both paths fill the design fields, derive
 * Slope from the surge pressure ratio, then call BuildLines last, because every lookup reads
 * Lines. PointAt is the single evaluator: pressure ratio from a linear work coefficient, flow from
 * φ, and a quadratic efficiency penalty. Boundary lookups, flags, clamped queries and margins
 * interpolate the surge and choke ends of the stored speed lines, and network-built charts are
 * cached per design object under a numeric signature.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GaldeRo.Core
{
    /// <summary>压气机特性图上的一个工作点（无量纲）。</summary>
    public struct MapPoint
    {
        public double Nc;   // 换算转速（相对设计 1.0）
        public double Wc;   // 换算流量 kg/s
        public double Pr;   // 压比
        public double Eta;  // 绝热效率
        public MapPoint(double nc, double wc, double pr, double eta)
        { Nc = nc; Wc = wc; Pr = pr; Eta = eta; }
        public override string ToString()
            => string.Format("Nc {0:F2}｜Wc {1:F2} kg/s｜π {2:F3}｜η {3:F3}", Nc, Wc, Pr, Eta);
    }

    /// <summary>一条等换算转速线：喘振点（失速边界）与堵塞点（最大流量）之间的工作范围。</summary>
    public sealed class SpeedLine
    {
        public double Nc;
        public MapPoint Surge;   // 失速边界点
        public MapPoint Choke;   // 堵塞点（流量最大、压比最低）
        /// <summary>
        /// BuildLines fills this with 13 points at equal φ steps from surge to choke, so the first
        /// and last entries repeat Surge and Choke.
        /// </summary>
        public List<MapPoint> Points = new List<MapPoint>();
        public override string ToString()
            => string.Format("Nc {0:F2}｜喘振 π {1:F3}@Wc {2:F2}｜堵塞 Wc {3:F2}", Nc, Surge.Pr, Surge.Wc, Choke.Wc);
    }

    /// <summary>
    /// 压气机的**无量纲特性图**（一阶、组件级模型）：
    ///   φ = Wc / (Wc,des · Nc)                            （换算流量系数，无量纲）
    ///   ψ(Nc,φ) = ψ_des · [1 + s·(1 − φ/φ_des)]            （功系数随 φ 减小而增大）
    ///   π = (1 + η_des·ψ·(Nc·U_tip)² / (cp·T_t,in))^(γ/(γ−1))
    ///   η = η_des · (1 − 0.1((Nc−1)/0.5)² − 0.18((φ−φ_des)/φ_des)²)，下限 0.55·η_des
    ///
    /// 由此画出一族等转速线（含喘振点与堵塞点）；斜率 s 由失速线相对设计压比的比值反解。
    /// </summary>
    public sealed class CompressorChart
    {
        // ── 设计点参数（由设计压比 / 效率 / 转速 / 进口总参数推得）──
        public double DesignWc;     // 设计换算流量 kg/s
        public double DesignPr;     // 设计压比 π
        public double DesignEta;    // 设计绝热效率
        /// <summary>
        /// DesignPhi is the normalising φ and both builders reset it to 1.0. PhiStall and PhiChoke
        /// bound every speed line when Vigv is off, and they clamp WorkingPoint.
        /// </summary>
        public double DesignPhi = 1.0;   // 设计换算流量系数（取 1.0）
        public double PhiStall = 0.9;    // 失速线流量系数（喘振）
        public double PhiChoke = 1.18;   // 堵塞线流量系数（最大流量）
        public double TipDiameter;       // 叶尖直径 D (m)
        public double HubTipRatio;       // 轮毂比
        public double DesignTipSpeed;    // 设计叶尖圆周速度 U
        public double DesignTt;          // 设计进口总温
        public double DesignN;           // 设计机械转速（rpm）
        /// <summary>
        /// Only BuildFor sets this, and here it feeds AbsolutePhiDesign alone.
        /// </summary>
        public double AxialVelocityDesign; // 设计轴向速度（环面通流面积下的 m/s）

        /// <summary>等换算转速线（按 Nc 升序）。</summary>
        public List<SpeedLine> Lines = new List<SpeedLine>();

        /// <summary>
        /// Air constants shared by every pressure-ratio and work-coefficient formula; γ/(γ−1) is
        /// 3.5.
        /// </summary>
        public const double Gamma = 1.4, Cp = 1004.5;
        /// <summary>参考海平面标准（T0=288.15 K，p0=101325 Pa）。</summary>
        public const double P0Ref = 101325.0, T0Ref = 288.15;

        /// <summary>
        /// Annulus area π/4·D²·(1 − h²). For example, D = 0.5 m and h = 0.4 give 0.1963·0.84 ≈
        /// 0.165 m². The 1e-6 floor keeps the area positive when the hub ratio is 1 or more, so
        /// BuildFor's axial-velocity division stays finite.
        /// </summary>
        public double AnnulusArea
        {
            get
            {
                double rgt = HubTipRatio * HubTipRatio;
                return Math.PI * TipDiameter * TipDiameter * 0.25 * Math.Max(1.0 - rgt, 1e-6);
            }
        }

        /// <summary>
        /// 设计功系数 ψ_des = cp·Tt·(π_des^((γ−1)/γ) − 1) / η_des / U²；
        /// 叶尖速度或设计压比无效时为 0。
        /// </summary>
        public double PsiDesign
        {
            get
            {
                // A result of 0 makes PressureRatioAt compute ψ = 0 and hence π = 1 at every
                // point.
                if (DesignTipSpeed <= 1.0 || DesignPr <= 1.0) return 0.0;
                double piMinus = (Math.Pow(DesignPr, (Gamma - 1) / Gamma) - 1.0) / Math.Max(DesignEta, 1e-3);
                // Example: Tt 288.15 K, π 4, η 0.85 and U 314.16 m/s give (1.486 − 1)/0.85 =
                // 0.572, then 1004.5·288.15·0.572/98 696 ≈ 1.68.
                return Cp * DesignTt * piMinus / (DesignTipSpeed * DesignTipSpeed);
            }
        }

        /// <summary>由设计点物理参数直接构建特性图（失速 / 堵塞流量系数无效时取缺省值）。</summary>
        public static CompressorChart Build(double mdot, double tt, double pt, double pr, double eta,
            double tipDiameter, double hubTipRatio, double nRpm, double phiStall, double phiChoke)
        {
            // Nonpositive efficiency or temperature inputs are replaced by 0.9 and the sea-level
            // 288.15 K before anything is derived from them.
            var ch = new CompressorChart
            {
                TipDiameter = tipDiameter,
                HubTipRatio = hubTipRatio,
                DesignPr = pr,
                DesignEta = eta > 1e-3 ? eta : 0.9,
                DesignTt = tt > 1.0 ? tt : T0Ref,
                DesignN = nRpm,
            };
            // Tip speed U = π·D·N/60; D 0.5 m at 12 000 rpm gives about 314 m/s.
            ch.DesignTipSpeed = Math.PI * tipDiameter * nRpm / 60d;
            double tr = ch.DesignTt / T0Ref;
            double prRef = (pt > 1.0 ? pt : P0Ref) / P0Ref;
            // Corrected flow is W·√(Tt/T0)/(pt/p0); a nonpositive pt is taken as sea level, so
            // prRef becomes 1.
            ch.DesignWc = mdot * Math.Sqrt(tr) / Math.Max(prRef, 1e-6);
            ch.DesignPhi = 1.0;
            // Stall φ must lie in (0, 1) and choke φ must exceed stall φ, otherwise 0.9 and 1.18
            // are used.
            ch.PhiStall = phiStall > 1e-6 && phiStall < 1.0 ? phiStall : 0.9;
            ch.PhiChoke = phiChoke > ch.PhiStall ? phiChoke : 1.18;
            // Order matters: Slope needs DesignPr and PhiStall already set, and BuildLines needs
            // Slope.
            ch.Slope = ch.SlopeForSurgePrRatio();
            ch.BuildLines();
            return ch;
        }

        /// <summary>失速裕度系数 s：功系数随流量系数变化的斜率（缺省 0.6）。</summary>
        public double Slope = 0.6;          // s：失速裕度单调关系的倾角
        /// <summary>
        /// Target ratio of surge-line π to design π at design speed; SlopeForSurgePrRatio turns it
        /// into Slope.
        /// </summary>
        public double SurgePrRatio = 1.20;  // 失速线相对设计压比的压比比值

        // ── 由设计点反解斜率系数 s ──
        //   s = ((π_des·SurgePrRatio)^((γ−1)/γ) − 1) / (π_des^((γ−1)/γ) − 1) − 1) / (1 − φ_stall)，夹在 0.05–8
        public double SlopeForSurgePrRatio()
        {
            double piSm = Math.Max(1.0 - PhiStall, 1e-6); // 失速裕度不能为 0
            if (DesignPr <= 1.0) return 0.6;
            double piDes = Math.Pow(DesignPr, (Gamma - 1) / Gamma) - 1.0;       // 等熵温比 − 1
            double piStall = Math.Pow(DesignPr * SurgePrRatio, (Gamma - 1) / Gamma) - 1.0;
            if (piDes <= 1e-9) return 0.6;
            // Example: π_des 4, ratio 1.2, φ_stall 0.9 give 4^0.2857 − 1 = 0.486 and 4.8^0.2857 −
            // 1 = 0.566, so s = (1.164 − 1)/0.1 ≈ 1.64.
            double s = (piStall / piDes - 1.0) / piSm;
            // Clamping to 0.05–8 bounds how steeply the work coefficient changes with φ.
            if (s < 0.05) s = 0.05;
            if (s > 8.0) s = 8.0;
            return s;
        }

        /// <summary>
        /// 设计点轴向速度与叶尖速度之比 Vax/U（叶尖速度无效时为 0）。
        /// </summary>
        public double AbsolutePhiDesign => DesignTipSpeed > 1.0
            ? AxialVelocityDesign / DesignTipSpeed : 0.0;

        /// <summary>
        /// 给定换算转速 Nc 与换算流量系数 φ，求压比 π（欧拉关系）。
        /// φ 越大（流量越大）→ 功系数减小、压比下降；φ 越小 → 压比升高。
        /// </summary>
        public double PressureRatioAt(double nc, double phi)
        {
            // A nonpositive speed or flow coefficient yields π = 1, meaning no pressure rise.
            if (nc <= 1e-6 || phi <= 1e-6) return 1.0;
            double psi = PsiDesign * (1.0 + Slope * (1.0 - phi / DesignPhi));
            // ψ turns negative once φ > φ_des·(1 + 1/s), for example above about 1.61 when s =
            // 1.64. Clamping to 0 then gives π = 1.
            if (psi < 0) psi = 0;
            double U = nc * DesignTipSpeed;
            // Ideal total-temperature rise ratio η·ψ·U²/(cp·Tt). At Nc 1 and φ_des this equals
            // π_des^(2/7) − 1, so the design π is reproduced exactly.
            double lagrange = DesignEta * psi * U * U / (Cp * DesignTt);
            if (lagrange <= 0) return 1.0;
            double pi = Math.Pow(1.0 + lagrange, Gamma / (Gamma - 1.0));
            return pi < 1.0 ? 1.0 : pi;
        }

        /// <summary>由换算流量系数换算回物理流量：Wc = Wc,des·Nc·φ/φ_des。</summary>
        public double FlowAt(double nc, double phi)
            => DesignWc * nc * phi / Math.Max(DesignPhi, 1e-6);

        /// <summary>等转速线上的一个压比–流量点（喘振边界 / 堵塞点或中间工作点）。</summary>
        public MapPoint PointAt(double nc, double phi)
        {
            double pr = PressureRatioAt(nc, phi);
            double wc = FlowAt(nc, phi);
            // 非设计点效率：转速或流量偏离设计越多效率下降越多
            double dNc = (nc - 1.0) / 0.5;            // 转速偏离归一
            double dPhi = (phi - DesignPhi) / Math.Max(DesignPhi, 1e-3); // 流量偏离归一
            double eta = DesignEta * (1.0 - 0.10 * dNc * dNc - 0.18 * dPhi * dPhi);
            // The result is held between 0.55·η_des and η_des.
            if (eta < DesignEta * 0.55) eta = DesignEta * 0.55;
            if (eta > DesignEta) eta = DesignEta;
            return new MapPoint(nc, wc, pr, eta);
        }

        /// <summary>沿 Nc 取一簇等转速线（每条有失速边界与堵塞两端及中间点）。</summary>
        private void BuildLines()
        {
            // Clearing first makes a rebuild replace the lines rather than append to them.
            Lines.Clear();
            // Nc 0.50–1.05，间隔 0.05
            for (int i = 0; i <= 11; i++)
            {
                // i runs 0–11, giving 12 lines at Nc 0.50, 0.55 … 1.05 in ascending order.
                // SurgeAt, ChokeAt, NcMin and NcMax rely on that order.
                double nc = 0.5 + 0.05 * i;
                var line = new SpeedLine { Nc = nc };
                // 可调导叶 VIGV：低转速时失速线与堵塞线左右外扩
                double phiStall = Vigv ? Math.Max(PhiStall - (1.0 - nc) * 0.4, 0.55) : PhiStall;
                // With Vigv, low speed widens the range. At Nc 0.5 stall φ becomes max(0.9 − 0.2,
                // 0.55) = 0.7 and choke φ becomes 1.18 + 0.06 = 1.24; above Nc 1 both shifts
                // reverse sign.
                double phiChoke = Vigv ? PhiChoke + (1.0 - nc) * 0.12 : PhiChoke;
                line.Surge = PointAt(nc, phiStall);
                line.Choke = PointAt(nc, phiChoke);
                // 中间工作点：在喘振与堵塞之间取点
                int k = 12;
                for (int j = 0; j <= k; j++)
                {
                    // alpha steps through 0, 1/12 … 1, so the 13 points run from surge to choke
                    // inclusive.
                    double alpha = (double)j / k;
                    double phi = phiStall + (phiChoke - phiStall) * alpha;
                    line.Points.Add(PointAt(nc, phi));
                }
                Lines.Add(line);
            }
        }

        /// <summary>可调导叶 VIGV：低转速下扩展失速 / 堵塞流量系数范围的简化模型。</summary>
        public bool Vigv;

        /// <summary>按转速取等转速线（多线时取最接近的，单条则取该条）。</summary>
        public SpeedLine LineFor(double nc)
        {
            // Returns the line with the smallest |Nc − nc|. On a tie the earlier line is kept,
            // since only a strictly smaller error replaces it.
            if (Lines.Count == 0) return null;
            SpeedLine best = Lines[0];
            double err = Math.Abs(best.Nc - nc);
            for (int i = 1; i < Lines.Count; i++)
            {
                double e = Math.Abs(Lines[i].Nc - nc);
                if (e < err) { err = e; best = Lines[i]; }
            }
            return best;
        }

        /// <summary>取任意转速下的喘振 / 堵塞边界（由相邻等转速线插值）。</summary>
        public MapPoint SurgeAt(double nc)
        {
            // With no lines, a neutral point is returned: zero flow, π = 1 and design efficiency.
            if (Lines.Count == 0) return new MapPoint(nc, 0, 1, DesignEta);
            // Outside the map, the end line's surge point is returned as stored, so its Nc is that
            // line's speed rather than the query speed.
            if (nc <= Lines[0].Nc) return Lines[0].Surge;
            if (nc >= Lines[Lines.Count - 1].Nc) return Lines[Lines.Count - 1].Surge;
            for (int i = 0; i < Lines.Count - 1; i++)
                if (nc >= Lines[i].Nc && nc <= Lines[i + 1].Nc)
                {
                    // Linear blend between the two bracketing lines; nc 0.62 between 0.60 and 0.65
                    // gives a = 0.4. The returned Nc is the query itself.
                    double a = (nc - Lines[i].Nc) / Math.Max(Lines[i + 1].Nc - Lines[i].Nc, 1e-9);
                    var p = Lines[i]; var q = Lines[i + 1];
                    return new MapPoint(nc,
                        p.Surge.Wc + a * (q.Surge.Wc - p.Surge.Wc),
                        p.Surge.Pr + a * (q.Surge.Pr - p.Surge.Pr),
                        p.Surge.Eta + a * (q.Surge.Eta - p.Surge.Eta));
                }
            // Reached only when no bracket matched, for example with a NaN nc.
            return Lines[Lines.Count - 1].Surge;
        }

        /// <summary>
        /// Uses the same interpolation and end clamping as SurgeAt, applied to the choke ends of
        /// the lines.
        /// </summary>
        public MapPoint ChokeAt(double nc)
        {
            if (Lines.Count == 0) return new MapPoint(nc, 0, 1, DesignEta);
            if (nc <= Lines[0].Nc) return Lines[0].Choke;
            if (nc >= Lines[Lines.Count - 1].Nc) return Lines[Lines.Count - 1].Choke;
            for (int i = 0; i < Lines.Count - 1; i++)
                if (nc >= Lines[i].Nc && nc <= Lines[i + 1].Nc)
                {
                    double a = (nc - Lines[i].Nc) / Math.Max(Lines[i + 1].Nc - Lines[i].Nc, 1e-9);
                    var p = Lines[i]; var q = Lines[i + 1];
                    return new MapPoint(nc,
                        p.Choke.Wc + a * (q.Choke.Wc - p.Choke.Wc),
                        p.Choke.Pr + a * (q.Choke.Pr - p.Choke.Pr),
                        p.Choke.Eta + a * (q.Choke.Eta - p.Choke.Eta));
                }
            return Lines[Lines.Count - 1].Choke;
        }

        /// <summary>
        /// 给定转速，求**工作点**（非设计点）：随转速变化取一个流量系数
        /// （夹在喘振与堵塞之间），而不是固定在 φ_des。
        /// 低转速落在喘振线附近，高转速向堵塞一侧移动。
        /// </summary>
        public MapPoint WorkingPoint(double nc)
        {
            // A nonpositive speed evaluates a nearly stopped point at stall φ.
            if (nc <= 1e-6) return PointAt(1e-3, PhiStall);
            // 经验流量系数：随转速升高按 Nc^0.2 抬升
            double phi = DesignPhi * Math.Pow(nc, 0.2);
            if (phi < PhiStall) phi = PhiStall;
            if (phi > PhiChoke) phi = PhiChoke;
            return PointAt(nc, phi);
        }

        // ── 图谱可达性 / 安全边界 ──────────────────────────

        /// <summary>图中第一条等转速线（最低换算转速）。</summary>
        public double NcMin => Lines.Count > 0 ? Lines[0].Nc : 0.0;

        /// <summary>图中最后一条等转速线（最高换算转速）。</summary>
        public double NcMax => Lines.Count > 0 ? Lines[Lines.Count - 1].Nc : 0.0;

        /// <summary>
        /// 工作点相对特性图的越界标记。
        /// </summary>
        [Flags]
        public enum ChartFlags
        {
            None               = 0,
            NcBelowMap         = 1 << 0, // 工作点换算转速低于图最低线
            NcAboveMap         = 1 << 1, // 高于图最高线
            FlowLeftOfStall    = 1 << 2, // 流量小于喘振线对应流量（失速边界内侧）
            FlowRightOfChoke   = 1 << 3, // 流量大于堵塞线对应流量
        }

        /// <summary>判定 (Nc, Wc) 是否落在图内，并返回语义标记。调用方可据此打信号。</summary>
        public ChartFlags FlagsOf(double nc, double wc)
        {
            var f = ChartFlags.None;
            // An empty map reports both speed flags together and no flow flag.
            if (Lines.Count == 0) return ChartFlags.NcBelowMap | ChartFlags.NcAboveMap;
            if (nc < Lines[0].Nc) f |= ChartFlags.NcBelowMap;
            if (nc > Lines[Lines.Count - 1].Nc) f |= ChartFlags.NcAboveMap;
            // Flow is judged against the surge and choke boundary at the speed clamped into the
            // map. A point can therefore carry a speed flag and a flow flag at once.
            double ncc = nc < Lines[0].Nc ? Lines[0].Nc : (nc > Lines[Lines.Count - 1].Nc ? Lines[Lines.Count - 1].Nc : nc);
            // Zero or negative flow counts as left of stall and skips the boundary lookup.
            if (wc <= 0) { f |= ChartFlags.FlowLeftOfStall; return f; }
            if (wc < SurgeAt(ncc).Wc) f |= ChartFlags.FlowLeftOfStall;
            else if (wc > ChokeAt(ncc).Wc) f |= ChartFlags.FlowRightOfChoke;
            return f;
        }

        /// <summary>
        /// 根据查询点 (Nc, Wc) 返回图内工作点：超出范围时把转速与流量夹到图内边界
        /// 求压比与效率，越界情况由 <paramref name="flags"/> 标出。
        /// </summary>
        public MapPoint Query(double nc, double wc, out ChartFlags flags)
        {
            flags = FlagsOf(nc, wc);
            if (Lines.Count == 0) return new MapPoint(nc, Math.Max(wc, 0), 1, DesignEta);
            // Speed is clamped as in FlagsOf, but the returned MapPoint still carries the
            // unclamped nc.
            double ncc = nc < Lines[0].Nc ? Lines[0].Nc : (nc > Lines[Lines.Count - 1].Nc ? Lines[Lines.Count - 1].Nc : nc);
            if (ncc <= 1e-6 || wc <= 0 || DesignWc <= 0) return new MapPoint(nc, Math.Max(wc, 0), 1, DesignEta);
            var s = SurgeAt(ncc); var c = ChokeAt(ncc);
            // Flow is clamped into the surge–choke band only when that band is valid, meaning
            // surge flow is positive and choke flow lies beyond it.
            if (s.Wc > 0 && c.Wc > s.Wc)
                wc = wc < s.Wc ? s.Wc : (wc > c.Wc ? c.Wc : wc);
            // This is the inverse of FlowAt when φ_des is 1, which both builders set.
            double phi = wc / Math.Max(DesignWc * ncc, 1e-9);
            var p = PointAt(ncc, phi);
            return new MapPoint(nc, wc, p.Pr, p.Eta);
        }

        /// <summary>喘振裕度（%）：当前工作点离喘振线的相对压比裕度。
        /// 约定：&gt;0 在喘振线安全一侧；=0 刚好落在失速线；&lt;0 已越过失速；输入无效时返回 −1。</summary>
        public double SurgeMargin(MapPoint op)
        {
            // A nonpositive pressure rise or flow at the operating point, or an invalid surge
            // point, returns the −1 sentinel.
            if (op.Pr <= 1.0 || op.Wc <= 0) return -1.0;
            var s = SurgeAt(op.Nc);
            if (s.Pr <= 1.0 || s.Wc <= 0) return -1.0;
            // Margin is (π_s/π)·(W/W_s) − 1. Surge π 4.8 at 9 kg/s against 4.0 at 10 kg/s gives
            // 1.2·1.111 − 1, or 33.3%.
            double sm = (s.Pr / op.Pr) * (op.Wc / Math.Max(s.Wc, 1e-9)) - 1.0;
            return sm * 100.0;
        }

        /// <summary>堵塞裕度（%）：流量离堵塞线还有多大余量。</summary>
        public double ChokeMargin(MapPoint op)
        {
            if (op.Wc <= 0 || Lines.Count == 0) return -1.0;
            var c = ChokeAt(op.Nc);
            if (c.Wc <= 0) return -1.0;
            // Relative flow headroom: choke 11.8 kg/s against 10 kg/s gives 18%, and the value
            // turns negative once flow exceeds choke flow.
            return (c.Wc / op.Wc - 1.0) * 100.0;
        }

        /// <summary>工作点是否已越过堵塞线（堵塞裕度为负；输入无效的 −1 视为未堵塞）。</summary>
        public bool Choked(MapPoint op)
        {
            var m = ChokeMargin(op);
            // A margin of exactly −1 is read as ChokeMargin's invalid-input sentinel and reported
            // as not choked.
            if (Math.Abs(m + 1.0) < 1e-9) return false;
            return m < -1e-6;
        }

        /// <summary>
        /// 逐级喘振裕度（%）。各级流量系数在总工作点 φ 两侧按 −1..+1 线性铺开，
        /// 铺开幅度为 0.3·(1 − Nc)（上限 0.3，可调导叶时乘 0.35），再与失速流量系数比较。
        /// 返回长度 = stages；stages=1 时即总工作点的裕度。
        /// </summary>
        public double[] StageSurgeMargins(MapPoint op, int stages, bool vigv)
        {
            if (stages <= 0 || op.Wc <= 0 || DesignWc <= 0) return new double[0];
            // Overall φ of the machine, with speed floored at 1e-3 to avoid dividing by zero.
            double phi = op.Wc / Math.Max(DesignWc * Math.Max(op.Nc, 1e-3), 1e-9);
            // The spread is zero at or above design speed. At Nc 0.5 it is 0.15, or 0.0525 with
            // VIGV.
            double span = 0.3 * Math.Max(0.0, 1.0 - op.Nc); // 低转速下级间差异更大
            if (span > 0.30) span = 0.30;
            if (vigv) span *= 0.35; // 可调导叶压平级差
            var stage = new double[stages];
            // Stall φ is lowered by 0.1 per unit of speed below design, giving 0.85 at Nc 0.5 for
            // every stage.
            double stall = PhiStall - 0.1 * Math.Max(0.0, 1.0 - op.Nc);
            for (int s = 0; s < stages; s++)
            {
                // Stages are spaced evenly: three stages give a = −1, 0, +1, so their φ values are
                // φ − span, φ and φ + span.
                double a = stages == 1 ? 0.0 : (2.0 * s / (stages - 1) - 1.0); // -1..+1
                double pi = phi + span * a;
                // A nonpositive stage φ reports −100%.
                stage[s] = pi > 1e-6 ? (pi / stall - 1.0) * 100.0 : -100.0;
            }
            return stage;
        }

        /// <summary>
        /// Mirror of StageSurgeMargins for choke, with the same φ and spread. It uses the fixed
        /// PhiChoke with no speed adjustment, computes PhiChoke/φ − 1, and reports 999 for a
        /// nonpositive stage φ.
        /// </summary>
        public double[] StageChokeMargins(MapPoint op, int stages, bool vigv)
        {
            if (stages <= 0 || op.Wc <= 0 || DesignWc <= 0) return new double[0];
            double phi = op.Wc / Math.Max(DesignWc * Math.Max(op.Nc, 1e-3), 1e-9);
            double span = 0.3 * Math.Max(0.0, 1.0 - op.Nc);
            if (span > 0.30) span = 0.30;
            if (vigv) span *= 0.35;
            var stage = new double[stages];
            for (int s = 0; s < stages; s++)
            {
                double a = stages == 1 ? 0.0 : (2.0 * s / (stages - 1) - 1.0);
                double pi = phi + span * a;
                stage[s] = pi > 1e-6 ? (PhiChoke / pi - 1.0) * 100.0 : 999.0;
            }
            return stage;
        }

        /// <summary>
        /// 自检：设计点可复现（压比 / 流量取回设计一致）、
        /// 各转速线喘振压比 ≥ 堵塞压比。失败原因写入 why。
        /// </summary>
        public bool SelfCheck(out string why)
        {
            why = "";
            // Checks run in order and stop at the first failure, leaving its message in why.
            if (DesignWc <= 0) { why = "设计换算流量非正"; return false; }
            // 设计点复算：PointAt(1.0, φ_des) 应重建 DesignPr / DesignWc
            var d = PointAt(1.0, DesignPhi);
            // Relative tolerance is 1e-6, and the π check scales by at least 1.
            const double eps = 1e-6;
            if (Math.Abs(d.Pr - DesignPr) > eps * Math.Max(DesignPr, 1.0)) { why = $"设计点压比取回 {d.Pr:F6}，设计值 {DesignPr:F6}"; return false; }
            if (Math.Abs(d.Wc - DesignWc) > eps * DesignWc) { why = $"设计点换算流量取回 {d.Wc:F6}，设计值 {DesignWc:F6}"; return false; }
            // 各线喘振压比 ≥ 堵塞压比
            for (int i = 0; i < Lines.Count; i++)
            {
                var l = Lines[i];
                // Surge sits at lower φ than choke, so with a positive Slope its π is at least the
                // choke π on each line.
                if (l.Surge.Pr < l.Choke.Pr) { why = $"Nc {l.Nc:F2} 的喘振压比 {l.Surge.Pr:F3} 低于堵塞压比 {l.Choke.Pr:F3}"; return false; }
            }
            return true;
        }

        public string Describe()
        {
            if (Lines.Count == 0) return "特性图：空";
            // The summary uses the line nearest Nc 1.0, which is the 1.00 line in a chart from
            // BuildLines.
            var ref100 = LineFor(1.0);
            return $"特性图：{Lines.Count} 条转速线｜设计 Wc {DesignWc:F2} kg/s｜π {DesignPr:F2}｜喘振线 Nc1.00 π {ref100?.Surge.Pr:F2}｜堵塞 Wc {ref100?.Choke.Wc:F2}";
        }

        // ============================================================
        //  与流程网络联动
        // ============================================================
        static CompressorChart BuildFor(EngineDesignData d, CompressorSpec spec,
            GasState inlet, GasState outlet, TechLevel tech, double etaPol)
        {
            // 任何输入异常（空规格或站点 / 非正级数或压力 / 压比不大于 1 / 非正流量）直接返回 null，
            // 不伪造一族等转速线，也不抛异常。
            if (spec == null || inlet == null || outlet == null) return null;
            // Invalid input returns null rather than a fabricated map. The outlet total pressure
            // must exceed the inlet's, so π > 1.
            if (spec.Stages <= 0 || inlet.TotalPressure <= 0) return null;
            if (outlet.TotalPressure <= inlet.TotalPressure || inlet.MassFlow <= 0) return null;
            var ch = new CompressorChart
            {
                TipDiameter = spec.TipOf(0), // 参考级叶尖直径
                HubTipRatio = spec.HubTipRatio,
                DesignPr = outlet.TotalPressure / inlet.TotalPressure, // 设计压比 p_t,out / p_t,in
                DesignEta = etaPol,
                DesignTt = inlet.TotalTemperature,
            };
            // Design speed comes from the spool's design angular rate in rad/s. It is converted to
            // rpm and then to tip speed.
            double omega = SpoolDynamics.DesignOmega(d);
            ch.DesignN = omega * 60.0 / (2.0 * Math.PI);
            ch.DesignTipSpeed = Math.PI * ch.TipDiameter * ch.DesignN / 60d;

            // 设计换算流量：W_cor = W·√(T_t1/T0) / (P_t1/p0)，p0=1atm，T0=288.15 K
            double tr = ch.DesignTt / T0Ref;
            double pr = inlet.TotalPressure / P0Ref; // 参考压力 p0
            ch.DesignWc = inlet.MassFlow * Math.Sqrt(tr) / Math.Max(pr, 1e-6);

            // 设计轴向速度：按进口总参数密度与环面通流面积估算
            double rho = inlet.TotalPressure / (287.05 * ch.DesignTt);
            double ua = inlet.MassFlow / Math.Max(rho * ch.AnnulusArea, 1e-9);
            ch.AxialVelocityDesign = ua;
            ch.DesignPhi = 1.0;
            // Stall and choke φ are fixed at the defaults here, whereas Build takes them as
            // arguments.
            ch.PhiStall = 0.9;
            ch.PhiChoke = 1.18;
            ch.Slope = ch.SlopeForSurgePrRatio();
            // VIGV widening applies only to an axial spec with at least four stages that requests
            // it.
            ch.Vigv = spec.Vigv && spec.Stages >= 4 && spec.Kind == CompressorKind.Axial;
            ch.BuildLines();
            return ch;
        }
        /// <summary>
        /// Keyed weakly on the design object, so cached charts go away with it. One holder per
        /// design keeps both the LPC and HPC charts.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<EngineDesignData, ChartHolder> DesignCache =
            new System.Runtime.CompilerServices.ConditionalWeakTable<EngineDesignData, ChartHolder>();

        /// <summary>
        /// Sig is the signature the cached charts were built for; Building marks a solve in
        /// progress for this design.
        /// </summary>
        sealed class ChartHolder { public CompressorChart Hpc; public CompressorChart Lpc; public double Sig; public bool Building; }

        public static CompressorChart ForHighPressureCompressor(EngineDesignData d, GasState inlet, GasState outlet, TechLevel tech)
        {
            if (d == null || d.Hpc == null) return null;
            // Polytropic efficiency comes from the tech level, or 0.90 for the HPC (0.88 for the
            // LPC below), and becomes DesignEta.
            return BuildFor(d, d.Hpc, inlet, outlet, tech, tech != null ? tech.HpcEtaPol : 0.90);
        }

        public static CompressorChart ForLowPressureCompressor(EngineDesignData d, GasState inlet, GasState outlet, TechLevel tech)
        {
            if (d == null || d.Lpc == null) return null;
            return BuildFor(d, d.Lpc, inlet, outlet, tech, tech != null ? tech.LpcEtaPol : 0.88);
        }

        /// <summary>
        /// 用设计点网络解求 LPC/HPC 特性图，并按设计签名缓存；设计参数变化后重求。
        /// 求解失败或重入时返回 null。
        /// </summary>
        public static CompressorChart DesignChart(EngineDesignData d, bool low, TechLevel tech)
        {
            if (d == null) return null;
            // GetValue creates an empty holder the first time a design is seen.
            var h = DesignCache.GetValue(d, _ => new ChartHolder());
            double sig = Signature(d, low);
            // A changed signature drops both cached charts before the lookup below.
            if (Math.Abs(sig - h.Sig) > 1e-9) { h.Hpc = null; h.Lpc = null; h.Sig = sig; }
            if (low ? h.Lpc != null : h.Hpc != null) return low ? h.Lpc : h.Hpc;
            // A nested call for the same design during a build returns null instead of solving the
            // network again.
            if (h.Building) return null; // 防止递归重入
            h.Building = true;
            try
            {
                // Solves the design-point network; the chart is built from the resulting station
                // states.
                var dsn = EngineNetwork.SolveDesign(d, null, 1.0);
                if (dsn == null) return null;
                if (low)
                {
                    // The LPC spans intake exit to LPC exit, and a missing station returns null.
                    if (!dsn.StationTable.TryGetValue(Stations.IntakeExit, out var f1)) return null;
                    if (!dsn.StationTable.TryGetValue(Stations.LpcExit, out var f25)) return null;
                    h.Lpc = ForLowPressureCompressor(d, f1, f25, tech);
                    return h.Lpc;
                }
                else
                {
                    if (!dsn.StationTable.TryGetValue(Stations.HpcExit, out var f3)) return null;
                    // The HPC inlet is the first station found among LPC exit, fan exit and intake
                    // exit. If none exists, f25 stays null, BuildFor returns null, and the null
                    // cache entry makes the next call retry.
                    if (!dsn.StationTable.TryGetValue(Stations.LpcExit, out var f25) &&
                        !dsn.StationTable.TryGetValue(Stations.FanExit, out f25) &&
                        !dsn.StationTable.TryGetValue(Stations.IntakeExit, out f25)) { }
                    h.Hpc = ForHighPressureCompressor(d, f25, f3, tech);
                    return h.Hpc;
                }
            }
            catch (Exception) { return null; }
            finally { h.Building = false; }
        }

        static double Signature(EngineDesignData d, bool low)
        {
            if (d == null) return 0;
            var sp = low ? d.Lpc : d.Hpc;
            // Weighted sum of design Mach, altitude, the chosen spool's stages, tip diameter, hub
            // ratio and VIGV flag, plus fan diameter. A change in these normally alters the value
            // and so invalidates the cache.
            double k = 17 * d.DesignMach + 3 * d.DesignAlt / 1000.0;
            if (sp != null) k = k * 1.7 + sp.Stages * 13 + sp.TipOf(0) * 101 + sp.HubTipRatio * 37 + (sp.Vigv ? 5 : 0);
            if (d.Fan != null) k = k * 1.3 + d.Fan.Diameter * 29;
            return k;
        }
    }
}
