/*
 * Holds the editable design specs for compressor, turbine, fan, burner and afterburner, plus a
 * static helper that returns compressor constants by kind. Compressor and turbine specs share one
 * scheme: TipDiameter and PsiScale are whole-component defaults, and per-stage lists override them
 * wherever an entry is positive. SyncStages pads those lists with zeros, which keeps the defaults
 * in force, and Clone copies the lists so that a copy can be edited without touching the original.
 */
using System;
using System.Collections.Generic;

namespace GaldeRo.Core
{
    /// <summary>
    /// 压气机物理模型——按构型（轴流 / 离心）区分的判据与系数。
    /// </summary>
    public static class CompressorPhysics
    {
        // 离心压气机扬程系数倍率
        public const double CentrifugalPsiFactor = 1.9;
        // 离心压气机效率修正
        public const double CentrifugalEtaDelta = -0.015;
        // 实用级数上限与单级最大压比：离心 2 级 / 5.2，轴流 17 级 / 1.6
        public static double PsiFactor(CompressorKind k) { return k == CompressorKind.Centrifugal ? CentrifugalPsiFactor : 1.0; }
        /// <summary>
        /// Returns a delta, not a scaled efficiency: -0.015 for centrifugal and zero for every
        /// other kind.
        /// </summary>
        public static double EtaDelta(CompressorKind k) { return k == CompressorKind.Centrifugal ? CentrifugalEtaDelta : 0.0; }
        /// <summary>
        /// Any kind that is not centrifugal gets the axial values.
        /// </summary>
        public static int PracticalStageLimit(CompressorKind k) { return k == CompressorKind.Centrifugal ? 2 : 17; }
        public static double MaxStagePi(CompressorKind k) { return k == CompressorKind.Centrifugal ? 5.2 : 1.6; }
        // 非设计点效率：按转速比偏离设计点的二次衰减；转速比 <= 0 时取设计效率
        public static double OffDesignEta(double etaDesign, double speedFrac)
        {
            // The loss is symmetric about design speed, so 0.8 and 1.2 both give d squared 0.04;
            // with etaDesign 0.88 the result is 0.88 × 0.978 ≈ 0.861. The early return keeps zero
            // or negative speed fractions at the design value.
            double n = speedFrac; if (n <= 0.0) return etaDesign;
            double d = 1.0 - n;
            return etaDesign * (1.0 - 0.55 * d * d);
        }
    }

    // 压气机规格
    public class CompressorSpec
    {
        public string Name = "LPC";
        public CompressorKind Kind;
        public int Stages = 2;
        public double TipDiameter = 0.62;
        public double PsiScale = 1.0;          // 压升系数缩放
        public int Shaft = 1;                  // 1=低压轴 2=高压轴
        public double HubTipRatio = 0.75;      // 轮毂/叶尖比
        public bool Vigv = true;             // 进口导叶可调
        public bool Bleed = true;            // 引气 / 放气活门
        public double BleedFrac;             // 引气比例

        // 逐级设计参数：每级叶尖直径与压升系数（<=0 用整机值）
        public List<double> StageTip = new List<double>();
        public List<double> StagePsi = new List<double>();

        //  一个级的叶尖直径（<=0 用 TipDiameter）。
        public double TipOf(int stage)
        {
            // Negative or out-of-range indices also fall back: with StageTip {0.70, 0} and
            // TipDiameter 0.62, stages 0, 1 and 5 give 0.70, 0.62 and 0.62.
            return (stage >= 0 && stage < StageTip.Count && StageTip[stage] > 0.0)
                ? StageTip[stage] : TipDiameter;
        }
        //  一个级的压升系数（<=0 用整机 PsiScale）。
        public double PsiOf(int stage)
        {
            return (stage >= 0 && stage < StagePsi.Count && StagePsi[stage] > 0.0)
                ? StagePsi[stage] : PsiScale;
        }

        // 各级叶尖直径的最大值（不小于 TipDiameter）
        public double MaxTip()
        {
            double best = TipDiameter;
            for (int i = 0; i < StageTip.Count; i++)
                if (StageTip[i] > best) best = StageTip[i];
            return best;
        }

        // 是否有逐级设计
        public bool HasStageEdit() { return StageTip.Count > 0 || StagePsi.Count > 0; }

        // 逐级列表长度对齐 Stages（多补 0、多余裁掉）
        public void SyncStages()
        {
            while (StageTip.Count < Stages) StageTip.Add(0.0);
            while (StageTip.Count > Stages) StageTip.RemoveAt(StageTip.Count - 1);
            while (StagePsi.Count < Stages) StagePsi.Add(0.0);
            while (StagePsi.Count > Stages) StagePsi.RemoveAt(StagePsi.Count - 1);
        }

        // 深拷贝（逐级列表独立复制）
        public CompressorSpec Clone()
        {
            // MemberwiseClone alone would leave both objects sharing the same lists; the next two
            // lines give the copy its own lists.
            CompressorSpec c = (CompressorSpec)MemberwiseClone();
            c.StageTip = new List<double>(StageTip);
            c.StagePsi = new List<double>(StagePsi);
            return c;
        }
    }

    /// <summary>
    /// Uses the same per-stage override scheme as CompressorSpec, with no kind, guide-vane or bleed
    /// settings.
    /// </summary>
    public class TurbineSpec
    {
        public string Name = "LPT";
        public int Stages = 3;
        public double TipDiameter = 0.62;
        public double PsiScale = 1.0;
        public int Shaft = 1;
        public double HubTipRatio = 0.75;

        // 逐级设计参数：每级叶尖直径与压升系数（<=0 用整机值）
        public List<double> StageTip = new List<double>();
        public List<double> StagePsi = new List<double>();

        //  单级叶尖直径（<=0 用 TipDiameter）。
        public double TipOf(int stage)
        {
            return (stage >= 0 && stage < StageTip.Count && StageTip[stage] > 0.0)
                ? StageTip[stage] : TipDiameter;
        }
        /// <summary>
        /// Falls back to PsiScale for a missing index or a non-positive entry, as TipOf does with
        /// TipDiameter.
        /// </summary>
        public double PsiOf(int stage)
        {
            return (stage >= 0 && stage < StagePsi.Count && StagePsi[stage] > 0.0)
                ? StagePsi[stage] : PsiScale;
        }
        public double MaxTip()
        {
            double best = TipDiameter;
            for (int i = 0; i < StageTip.Count; i++)
                if (StageTip[i] > best) best = StageTip[i];
            return best;
        }
        public bool HasStageEdit() { return StageTip.Count > 0 || StagePsi.Count > 0; }
        /// <summary>
        /// New stages get zero entries and so take the whole-turbine values; trimming drops the
        /// trailing entries along with their overrides.
        /// </summary>
        public void SyncStages()
        {
            while (StageTip.Count < Stages) StageTip.Add(0.0);
            while (StageTip.Count > Stages) StageTip.RemoveAt(StageTip.Count - 1);
            while (StagePsi.Count < Stages) StagePsi.Add(0.0);
            while (StagePsi.Count > Stages) StagePsi.RemoveAt(StagePsi.Count - 1);
        }

        public TurbineSpec Clone()
        {
            TurbineSpec c = (TurbineSpec)MemberwiseClone();
            c.StageTip = new List<double>(StageTip);
            c.StagePsi = new List<double>(StagePsi);
            return c;
        }

        // Stages>0 才算有这一段涡轮
        public bool IsPresent { get { return Stages > 0; } }
    }

    // 风扇规格
    public class FanSpec
    {
        public double Diameter = 1.2;       // 风扇直径 (m)
        public int Stages = 1;             // 级数（单级/双级）
        public double HubTipRatio = 0.42;      // 轮毂/叶尖比
        public int Shaft = 1;              // 1=低压轴  2=高压轴
        public double GearRatio = 1.0;       // 传动比
        public double GearEta;               // 传动效率
        public double PressureRatio = 0.0;     // 风扇设计压比（0=未定）
        public int BladeCount = 0;           // 叶片数（0=未定义）
    }

    // 燃烧室规格
    public class BurnerSpec
    {
        public BurnerKind Kind = BurnerKind.Annular;
        public double Length = 0.40;        // 燃烧段长度 (m)
        public double ExitTemp = 1500.0;       // 燃烧室出口温度 Tt4 (K)
        public double DpRatio = -1.0;      // 燃烧室总压损 ΔPt/Pt3（<0 取默认）
        public double EtaComb = -1.0;      // 燃烧效率（<0 取默认）
        public double LinerLd = 0.0;       // 火焰筒长径比 L/D（0=未定）
        public int CanCount = 0;         // 火焰筒数量（0=未定）
    }

    // 加力燃烧室规格
    public class AfterburnerSpec
    {
        /// <summary>
        /// These four fields have no initializers, so a new spec starts disabled, with zero length
        /// and fuel ratio and the enum's default value for Kind.
        /// </summary>
        public bool Enabled;
        public AfterburnerKind Kind;
        public double Length;
        public double FuelRatio;

        public double ExitTemp = 1900.0; // 加力段出口温度 (K)
        // 自动点火；LightThrottle 为自动点火的油门门槛
        public bool AutoLight = true;
        public double LightThrottle = 0.70;
    }
}
