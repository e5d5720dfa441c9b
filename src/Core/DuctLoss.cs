/*
 * Estimates friction total-pressure loss in the engine's ducts and applies it to a gas state.
 * Fraction is the pure formula. Apply solves the static state of a clone from the flow area to get
 * Mach, scales total pressure, and marks static quantities unknown. Inlet, Core, Exhaust and
 * Bypass derive each section's length and diameter from design data through Len and Dia, and
 * Describe combines three sections for display.
 */
using System;
using System.Linq;
using UnityEngine;

namespace GaldeRo.Core
{
    /// <summary>
    /// 管道沿程摩擦总压损失：工质流经进气道、核心段、排气段、外涵道等管道时，
    /// 摩擦使总压小幅下降。损失分数
    ///   Δp/p = k·(L/D_h)·0.7·M²/(1 + 0.2·M²)，k = 0.018，单段上限 12%。
    /// </summary>
    public static class DuctLoss
    {
        /// <summary>管内流动综合阻力系数 k。</summary>
        public const double Friction = 0.018;

        /// <summary>单段管道摩擦损失上限（12%）——防止极端 L/D_h 把总压推向负值或发散。</summary>
        public const double MaxFraction = 0.12;

        /// <summary>
        /// 单段管道沿程摩擦的**总压损失分数**（0..MaxFraction）。
        /// 输入非有限或不为正时返回 0。
        /// </summary>
        public static double Fraction(double mach, double length, double hydraulicDiameter)
        {
            if (!GasState.IsFinite(mach) || !GasState.IsFinite(length) || !GasState.IsFinite(hydraulicDiameter)) return 0.0;
            // Near-zero Mach or length, or a hydraulic diameter at or below 1 mm, gives no loss.
            if (mach <= 1e-6 || length <= 1e-6 || hydraulicDiameter <= 1e-3) return 0.0;
            double m2 = mach * mach;
            double damp = 0.7 * m2 / (1.0 + 0.2 * m2);
            // Example: M 0.5, L 1 m, D_h 0.5 m give damp = 0.175/1.05 = 0.167, so the loss is
            // 0.018·2·0.167, about 0.6%.
            double p = Friction * (length / hydraulicDiameter) * damp;
            if (p < 0) return 0.0;
            return p > MaxFraction ? MaxFraction : p;
        }

        /// <summary>给工质施加管道损失：总压乘 (1 − 损失分数)，静压 / 静温 / Mach / 速度 / 面积置为 NaN。返回损失分数。</summary>
        public static double Apply(GasState g, double length, double hydraulicDiameter)
            => Apply(g, length, hydraulicDiameter, 0.0);

        public static double Apply(GasState g, double length, double hydraulicDiameter, double flowAreaOverride)
        {
            if (g == null || !g.IsValid) return 0.0;
            // The negated comparisons also reject NaN. A diameter not above 0.05 m leaves the
            // state untouched.
            if (!(length > 1e-6) || !(hydraulicDiameter > 0.05)) return 0.0;

            // Without an override, the duct is treated as a full circle of the hydraulic diameter.
            double a = flowAreaOverride > 1e-9 ? flowAreaOverride : Math.PI * hydraulicDiameter * hydraulicDiameter / 4.0;
            // Mach is solved on a clone, so the caller's state changes only when a loss is
            // applied.
            var s = g.Clone(); s.SolveStaticFromArea(a);
            if (!GasState.IsFinite(s.Mach)) return 0.0;
            double frac = Fraction(s.Mach, length, hydraulicDiameter);
            if (frac <= 0) return 0.0;
            g.TotalPressure *= 1.0 - frac;
            // The static values no longer match the reduced total pressure, so they are set to NaN
            // for downstream code to resolve.
            g.StaticPressure = double.NaN;
            g.StaticTemperature = double.NaN;
            g.Mach = double.NaN;
            g.Velocity = double.NaN;
            g.FlowArea = double.NaN;
            return frac;
        }

        // ── 各段管道的几何（均源自设计数据）──

        /// <summary>
        /// 进气道：长度取有效长度（下限 0.4 m）的 10%，直径取进口直径（缺省退化到风扇直径，下限 0.1 m）× 0.92。
        /// </summary>
        public static void Inlet(EngineDesignData d, out double length, out double diameter)
        {
            length = 0.10 * Math.Max(Len(d), 0.4);
            diameter = Math.Max(Dia(d), 0.10) * 0.92; // 进气唇口收缩
        }

        /// <summary>
        /// 核心段：长度取有效长度（下限 0.4 m）的 12%。
        /// 有 HPC 时取其叶尖直径 D 与轮毂比（缺省 0.45，夹在 0.2–0.85）；
        /// 无有效叶尖直径时退化为进口直径 × 0.6（下限 0.06 m）。
        /// 水力直径 ≈ D·(1 − 轮毂比)（下限 0.05 m），环形通流面积 A = π/4·D²·(1 − 轮毂比²)。
        /// </summary>
        public static void Core(EngineDesignData d, out double length, out double diameter)
        {
            double dummy; Core(d, out length, out diameter, out dummy);
        }

        /// <summary>同上，另给出环形通流面积。</summary>
        public static void Core(EngineDesignData d, out double length, out double diameter, out double flowArea)
        {
            // The length factor here is MaxFraction, 0.12, of the effective length.
            length = MaxFraction * Math.Max(Len(d), 0.4);
            double di = 0.0;
            double hub = 0.45;
            if (d != null && d.Hpc != null)
            {
                di = d.Hpc.TipDiameter; // 压气机叶尖直径
                if (d.Hpc.HubTipRatio > 0) hub = d.Hpc.HubTipRatio;
            }
            // Fallback tip diameter is 0.6 of the inlet diameter, at least 0.06 m.
            if (!(di > 0)) di = Math.Max(Dia(d) * 0.6, 0.06);
            hub = Math.Min(Math.Max(hub, 0.20), 0.85);
            diameter = Math.Max(di * (1.0 - hub), 0.05);
            // Example: D 0.6 m with hub 0.45 gives D_h = 0.33 m and area π/4·0.36·0.7975 ≈ 0.225
            // m².
            flowArea = Math.PI * di * di * (1.0 - hub * hub) / 4.0;
        }

        /// <summary>
        /// 排气段：长度取有效长度（下限 0.4 m）的 25%，
        /// 直径取进口直径（缺省退化到风扇直径，下限 0.1 m）× 0.8。
        /// </summary>
        public static void Exhaust(EngineDesignData d, out double length, out double diameter)
        {
            length = 0.25 * Math.Max(Len(d), 0.4);
            diameter = Math.Max(Dia(d), 0.10) * 0.8;
        }

        /// <summary>
        /// 外涵道段：长度取有效长度（下限 0.4 m）的 55%，直径取风扇直径 × 0.55（下限 0.06 m）。
        /// </summary>
        public static void Bypass(EngineDesignData d, out double length, out double diameter)
        {
            length = 0.55 * Math.Max(Len(d), 0.4);
            diameter = Math.Max(d != null && d.Fan != null ? d.Fan.Diameter * 0.55 : 0, 0.06);
        }

        static double Len(EngineDesignData d) { return d == null ? 0 : d.EffectiveLength; }
        static double Dia(EngineDesignData d)
        {
            if (d == null) return 0;
            if (d.InletDiameter > 0) return d.InletDiameter;
            // Diameter fallback order: explicit inlet diameter, then fan diameter, then 0.5 m.
            return d.Fan != null && d.Fan.Diameter > 0 ? d.Fan.Diameter : 0.5;
        }

        /// <summary>给诊断面板 / 日志用的带注释版本。</summary>
        public static string Describe(EngineDesignData d,
            double machInlet, double machCore, double machExhaust)
        {
            double Li, Di; Inlet(d, out Li, out Di);
            double Lc, Dc, Ac; Core(d, out Lc, out Dc, out Ac);
            double Le, De; Exhaust(d, out Le, out De);
            double pdI = Fraction(machInlet, Li, Di);
            double pdC = Fraction(machCore, Lc, Dc);
            double pdE = Fraction(machExhaust, Le, De);
            // Combined loss is 1 − Π(1 − pᵢ) rather than the sum, because each section acts on the
            // pressure the previous one left.
            return $"管道损失（手算估计）：进气段 {pdI:P2}｜核心段 {pdC:P2}｜排气段 {pdE:P2}（合计 {1 - (1 - pdI) * (1 - pdC) * (1 - pdE):P2}，按 L={Len(d):F2} m）";
        }
    }
}
