/*
 * Declares the shared enumerations: engine layout, component and flow-path kinds, UI options,
 * afterburner, control and fault states, and gas-state validity.
 */
namespace GaldeRo.Core
{
    /// <summary>发动机类型。</summary>
    public enum EngineKind
    {
        /// <summary>涡喷：无风扇。</summary>
        Turbojet,
        /// <summary>涡扇：带风扇，分设外涵与内涵。</summary>
        Turbofan,
    }

    /// <summary>组件类型。</summary>
    public enum ComponentKind
    {
        Intake, Fan, Compressor, Splitter, Burner,
        Turbine, Afterburner, Nozzle, Duct,
    }

    /// <summary>流路角色。</summary>
    public enum FlowRole
    {
        Core, Bypass, Bleed, Cooling, Mixed,
    }

    public enum BurnerKind { Can, Cannular, Annular, ShortAnnular }
    public enum AfterburnerKind { Ring, SprayRing, Dump }
    /// <summary>
    /// AuditOffDesign compares exit area with throat area only when the design's nozzle is
    /// ConvergingDiverging.
    /// </summary>
    public enum NozzleKind { Converging, Variable, ConvergingDiverging }
    public enum CompressorKind { Axial, Centrifugal }
    public enum IntakeKind { Axial, Pitot, Ramp, Cone }

    public enum PortShape { Circular, Annular }

    public enum FieldKind { Number, Integer, Toggle, Choice, Text }

    /// <summary>画质粗细。</summary>
    public enum DetailLevel { Low, Medium, High }

    public enum WizardRole { Fighter, Interceptor, Bomber, Trainer, Transport }
    public enum Lang { Chinese, English }

    /// <summary>模型等级。</summary>
    public enum ModelGrade { A, B, C, D }

    /// <summary>气体状态的有效性。</summary>
    public enum GasValidity
    {
        /// <summary>
        /// Valid is the first member, so a GasValidity field that was never set reads as Valid.
        /// </summary>
        Valid, NotFinite, BadPressure, BadTemperature,
        NegativeFlow, BadComposition, StaticAboveTotal,
    }

    /// <summary>一次改动要刷新的层。</summary>
    [System.Flags]
    public enum RefreshLayer
    {
        /// <summary>
        /// None is zero, so an empty mask means nothing to refresh. Each layer below takes its own
        /// bit so layers combine with |; All is 1|2|4 = 7.
        /// </summary>
        None         = 0,
        Geometry     = 1 << 0,
        Performance  = 1 << 1,
        Presentation = 1 << 2,
        All          = Geometry | Performance | Presentation,
    }

    /// <summary>进气道截面形状。</summary>
    public enum IntakeSectionShape
    {
        Circle,
        Ellipse,
        Superellipse,
    }

    /// <summary>加力燃烧室点火状态。</summary>
    public enum AbLightStatus { Off, Lit, TooLean, TooRich, LowPressure }

    /// <summary>加力控制模式。</summary>
    public enum AbModeKind { Off, Auto, Manual }

    /// <summary>加力燃烧所处阶段。</summary>
    public enum AbPhase { Off, Lighting, Lit, Extinguishing }

    /// <summary>控制系统类型。</summary>
    public enum ControlKind { None, Hydro, Fadec, Mechanical, Analog }

    /// <summary>故障严重程度。</summary>
    public enum FaultSeverity { Note, Minor, Major, Critical }

    /// <summary>故障层级。</summary>
    public enum FaultTier { Design, Risk, Event }

    /// <summary>发动机运行状态。</summary>
    public enum FlightMode { Running, NotIgnited, Flameout, NotSustaining, Coasting }

    public enum PortRole { Inlet, Outlet }

    /// <summary>总压恢复模型。</summary>
    public enum RecoveryModel { Empirical, Shock }

    /// <summary>截面形状预设。</summary>
    public enum SectionPreset
    {
        Circle, WideEllipse, TallEllipse, RoundedRect, Rect,
        Diamond, Trapezoid, Lens, Barrel,
    }
}
