/*
 * Runs a jet-engine cycle model inside a stock engine part module and feeds its output into the
 * stock engine fields. OnLoad reads the stored design nodes and marks GridDirty. OnStart calls
 * EnsureReady, which refreshes the intake install, solves the design point and constants, builds a
 * Sampler through RebuildGrid, and then refreshes the criteria report, mass, mesh, plume and
 * sound. After that, each UpdateThrottle call goes through control, the fuel loop, FlightStep,
 * relight, defect, surge and lag filters, and ends in ApplyStockBridge. Design, SimpleCfg and
 * UseSimple select which model is live. ApplyDesign and ApplySimpleDesign swap the model and copy
 * it to matching engines on the same ship.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using GaldeRo.Core;
using GaldeRo.FX;
namespace GaldeRo.KSP
{
    /// <summary>
    /// Part module that replaces stock engine thrust with the GaldeRo cycle model. It also
    /// supplies mass and cost, and keeps identical engines in sync.
    /// </summary>
    public class ModuleGaldeRoEngine : ModuleEngines, IPartMassModifier, IPartCostModifier
    {
        /// <summary>
        /// Full-model design, used when UseSimple is false. OnLoad replaces it, OnSave writes it,
        /// and ApplyDesign swaps it. Some paths read it in simple mode too, such as FlightAltitude
        /// and RefreshIntake.
        /// </summary>
        public EngineDesignData Design = new EngineDesignData();
        /// <summary>
        /// Simple-mode configuration, used when UseSimple is true. OnSave stores it alongside
        /// Design, so switching modes keeps both.
        /// </summary>
        public SimpleDesign SimpleCfg = new SimpleDesign();
        /// <summary>
        /// Set whenever the design or the intake stamp changes. EnsureReady re-solves while it is
        /// set, and RebuildGrid clears it only after a Sampler has been built.
        /// </summary>
        public bool GridDirty = true;
        [KSPField]
        public bool autoRebuild = true;
        /// <summary>
        /// Off-design constants from OffDesign.DeriveDesignConstants. Null forces EnsureReady to
        /// re-derive them. They also supply the idle fuel flow and the lean and rich fuel-air
        /// limits used each frame.
        /// </summary>
        public DesignConstants Consts;
        public PerformanceGrid Grid;
        public CycleResult DesignPoint;
        /// <summary>
        /// Latest criteria result. FirstError, DesignOk and Defects.DesignDerate all read it, so it
        /// must be refreshed after any design change.
        /// </summary>
        public CheckReport LastReport;
        /// <summary>
        /// Geometry signature of the last generated mesh. A null value makes the next
        /// RefreshPartMeshIfNeeded rebuild the mesh for any non-null signature.
        /// </summary>
        string _meshSig;
        /// <summary>
        /// Countdown in seconds for the editor mesh check in OnUpdate, reloaded to 0.5 after each
        /// check.
        /// </summary>
        double _healTimer;
        /// <summary>
        /// The read* fields are display only. UpdateThrottle writes them each physics frame, and
        /// ApplyToStock writes the design-point values when a sampler is built.
        /// </summary>
        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "#autoLOC_JF_f_thrust", guiUnits = "kN", guiFormat = "F2")]
        public float readThrust;
        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "#autoLOC_JF_f_fuel_flow", guiUnits = "kg/s", guiFormat = "F3")]
        public float readFuelFlow;
        /// <summary>
        /// Displayed SFC is derived rather than filtered: fuel kg/s × 3600 / thrust N. For example,
        /// 0.9722 kg/s at 50 000 N gives 0.07.
        /// </summary>
        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "SFC", guiUnits = "kg/(N·h)", guiFormat = "F4")]
        public float readSfc;
        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "#autoLOC_JF_f_pressure_ratio_opr", guiFormat = "F2")]
        public float readOpr;
        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "#autoLOC_JF_f_bypass_ratio_bpr", guiFormat = "F2")]
        public float readBpr;
        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "N1", guiUnits = "%", guiFormat = "F1")]
        public float readN1;
        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "N2", guiUnits = "%", guiFormat = "F1")]
        public float readN2;
        /// <summary>
        /// Hidden in the editor. SyncSpeedFields also hides it in flight on engines with fewer than
        /// three shafts.
        /// </summary>
        [KSPField(isPersistant = false, guiActive = true, guiActiveEditor = false, guiName = "N3", guiUnits = "%", guiFormat = "F1")]
        public float readN3;
        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "EGT", guiUnits = "K", guiFormat = "F0")]
        public float readEgt;
        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "#autoLOC_JF_f_intake_flow", guiUnits = "kg/s", guiFormat = "F1")]
        public float readMassFlow;
        [KSPField(isPersistant = false, guiActive = true, guiActiveEditor = true, guiName = "#autoLOC_JF_f_dry_mass", guiUnits = "t", guiFormat = "F3")]
        public float readMass;
        [KSPField(isPersistant = false, guiActive = true, guiActiveEditor = true, guiName = "#autoLOC_JF_f_thrust_to_weight", guiFormat = "F2")]
        public float readTwr;
        [KSPField(isPersistant = false, guiActiveEditor = true, guiName = "#autoLOC_JF_f_cost", guiUnits = "funds", guiFormat = "N0")]
        public float readCost;
        [KSPField(isPersistant = false, guiActive = true, guiActiveEditor = true, guiName = "#autoLOC_JF_f_status")]
        public string readState = "";
        [KSPField(isPersistant = false, guiActive = true, guiActiveEditor = false, guiName = "#autoLOC_JF_f_defect")]
        public string readDefect = "";
        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false, guiName = "#autoLOC_JF_f_defect_ledger")]
        public string readFaultBook = "";
        /// <summary>
        /// Not a KSPField, so it never shows alone. It is only appended to readFaultBook when a
        /// design defect was not counted twice.
        /// </summary>
        public string readDefectDedup = "";
        [KSPField(isPersistant = false, guiActive = true, guiActiveEditor = false, guiName = "#autoLOC_JF_f_fuel_air_ratio")]
        public string readMix = "";
        [KSPField(isPersistant = false, guiActive = true, guiActiveEditor = false, guiName = "#autoLOC_JF_f_idle_setting")]
        public string readIdle = "";
        /// <summary>
        /// Cleared whenever the engine is not ignited and on every design apply.
        /// </summary>
        bool _idleStarved;
        /// <summary>
        /// Relight bookkeeping. The blocked flag and the reason keep the status text from being
        /// re-set every frame, and _relightFrame holds the frame count at which an auto-relight
        /// fires, with 0 meaning none is pending.
        /// </summary>
        bool _relightBlocked;
        string _relightReason = "";
        int _relightFrame;
        string _idleNote = "";
        /// <summary>
        /// Coast-down state. The values at the moment of cut are kept separately from the current
        /// sliding values, because each frame's slide is computed from the cut values, not from the
        /// previous frame.
        /// </summary>
        double _coastThrustKN;
        double _coastFuelTps;
        double _coastThrust0KN;
        double _coastFuel0Tps;
        /// <summary>
        /// Spool fraction at the cut, floored at 0.02 when captured. It is the reference that
        /// CoastThrust.Slide scales from.
        /// </summary>
        double _coastSpoolAtCut;
        /// <summary>
        /// Edge flag: true from the first coasting frame until a running frame clears the coast
        /// values.
        /// </summary>
        bool _wasCoasting;
        /// <summary>
        /// Last filtered running output in kN and t/s. The coast captures these as its starting
        /// values when the engine stops.
        /// </summary>
        double _lastOutKN;
        double _lastOutFuelTps;
        [KSPField(isPersistant = false, guiActive = true, guiActiveEditor = false, guiName = "#autoLOC_JF_f_heat_damage", guiUnits = "%", guiFormat = "F0")]
        public float readDamage;
        [KSPField(isPersistant = false, guiActive = true, guiActiveEditor = false, guiName = "#autoLOC_JF_f_surge")]
        public string readSurge = "";
        [KSPField(isPersistant = false, guiActive = true, guiActiveEditor = false, guiName = "#autoLOC_JF_f_control")]
        public string readControl = GaldeRo.Core.Loc.T("无控", "no control");
        readonly DefectRuntime _defect = new DefectRuntime();
        readonly SurgeRuntime _surge = new SurgeRuntime();
        /// <summary>
        /// A value of -1 means there is no previous throttle, so the first surge frame uses a
        /// throttle rate of 0 instead of a jump from an arbitrary value.
        /// </summary>
        double _lastThrottleSurge = -1;
        readonly ControlRuntime _control = new ControlRuntime();
        readonly FuelLoop _fuelLoop = new FuelLoop();
        /// <summary>
        /// NaN makes the first fuel-schedule check rebuild, because the IsNaN test fires before any
        /// distance comparison.
        /// </summary>
        double _fuelSchedAlt = double.NaN;
        double _fuelSchedMach = double.NaN;
        double _fuelSchedAb = double.NaN;
        /// <summary>
        /// One-frame-old T4 and spool percent fed back into ControlSystem.Step. ResetLags and
        /// ApplyDesign zero them.
        /// </summary>
        double _lastT4;
        double _lastNPct;
        /// <summary>
        /// Power surplus from the previous sample, which sets the spool-up time constant on the
        /// next frame.
        /// </summary>
        double _surplusW;
        SpoolDynamics.Law _spoolLaw;
        /// <summary>
        /// Previous compressor flow, copied into the spool law's W0 before the next FlightStep.
        /// </summary>
        double _lastWComp;
        FuelSchedule _fuelSched;
        /// <summary>
        /// Previous frame's thrust, with NaN turned into 0. It is the measured thrust given to the
        /// fuel loop.
        /// </summary>
        double _lastThrustN;
        bool _fuelLoopInit;
        /// <summary>
        /// After a failed schedule build, no rebuild is attempted until this frame count, which is
        /// 30 frames later.
        /// </summary>
        int _fuelSchedRetryFrame;
        /// <summary>
        /// Ensures a fuel-loop exception is logged only once per module.
        /// </summary>
        bool _ctlErrorLogged;
        /// <summary>
        /// Risk parameters cached under the design signature held in _riskSig. CurrentRisk
        /// recomputes them only when the signature changes.
        /// </summary>
        Defects.Risk _risk;
        bool _riskReady;
        string _riskSig = "";
        /// <summary>
        /// Thrust multiplier from the criteria report. It is recomputed at the start of each frame
        /// and may be forced back to 1 later in the same frame if the defect is already counted at
        /// runtime.
        /// </summary>
        double _designDerate = 1.0;
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "#autoLOC_JF_f_live_solve")]
        public bool UseRealtime = true;
        [KSPField(guiActive = false, guiName = "#autoLOC_JF_f_solver_state")]
        public string readSolver = "";
        PerformanceGrid.Sample _sample;
        public PerformanceGrid GridAb;
        public ICycleSampler Sampler;
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "#autoLOC_JF_f_refresh_rate", guiUnits = "Hz", guiFormat = "F0")]
        public double RealtimeHz;
        [KSPField(isPersistant = true, guiActive = false, guiActiveEditor = false, guiName = "#autoLOC_JF_a_afterburner")]
        public bool afterburnerLit;
        [KSPField(isPersistant = true, guiActive = false, guiActiveEditor = false, guiName = "#autoLOC_JF_f_afterburner_auto")]
        public bool abAuto = true;
        [KSPField(isPersistant = false, guiActive = true, guiActiveEditor = false, guiName = "#autoLOC_JF_f_afterburner_mode")]
        public string readAbMode = "";
        [KSPField(isPersistant = false, guiActive = true, guiActiveEditor = true, guiName = "#autoLOC_JF_f_plume")]
        public string readPlume = "";
        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false, guiName = "#autoLOC_JF_f_plume_scaling")]
        public string readPlumeScale = "";
        [KSPField(isPersistant = false, guiActive = true, guiActiveEditor = false, guiName = "#autoLOC_JF_f_vectoring")]
        public string readVector = GaldeRo.Core.Loc.T("固定", "fixed");
        /// <summary>
        /// Design used for the plume, afterburner threshold, windmill area and vectoring.
        /// AttachPlume sets it, and in simple mode it is the geometry built from SimpleCfg.
        /// </summary>
        EngineDesignData _plumeDesign;
        GaldeRoWaterfall _waterfall;
        GaldeRoSound _sound;
        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false, guiName = "#autoLOC_JF_f_plume_colour_temperature")]
        public string readPlumeColor = "";
        [KSPField(isPersistant = false, guiActive = false, guiActiveEditor = false, guiName = "#autoLOC_JF_f_sound")]
        public string readSound = "";
        /// <summary>
        /// Spool state passed by ref to FlightStep.Compute, which owns its update. The init flag
        /// tells FlightStep whether the value is already seeded.
        /// </summary>
        double _spoolThr;
        bool _spoolInit;
        /// <summary>
        /// NaN together with a null curve forces SetIspCurve to build a curve on its first call.
        /// </summary>
        float _ispLast = float.NaN;
        FloatCurve _ispCurve;
        readonly AbState _abState = new AbState();
        /// <summary>
        /// First-order filters, each advanced by Step(value, dt, tau). ResetLags clears them all so
        /// a restart does not begin from stale readings.
        /// </summary>
        readonly Lag _lagAlt = new Lag();
        readonly Lag _lagMach = new Lag();
        readonly Lag _lagThrust = new Lag();
        readonly Lag _lagMdot = new Lag();
        readonly Lag _lagN1 = new Lag();
        readonly Lag _lagN2 = new Lag();
        readonly Lag _lagN3 = new Lag();
        readonly Lag _lagEgt = new Lag();
        readonly Lag _lagMax = new Lag();
        readonly Lag _lagFuel = new Lag();
        readonly Lag _lagThr = new Lag();
        readonly Lag _lagAb = new Lag();
        /// <summary>
        /// Windmill result of the last FlightStep, read by ApplyWindmillDrag.
        /// </summary>
        WindmillState _windmill;
        [KSPField(isPersistant = false, guiActive = true, guiActiveEditor = false, guiName = "#autoLOC_JF_f_windmill_drag")]
        public string readWindmill = "";
        /// <summary>
        /// Afterburner fraction of the last step. It also keys the fuel-schedule rebuild, so a
        /// change above 0.1 forces a new schedule.
        /// </summary>
        double _abFrac;
        readonly Lag _lagPetal = new Lag();
        readonly Lag _lagVecP = new Lag();
        readonly Lag _lagVecY = new Lag();
        readonly VectorCommand _vecCmd = new VectorCommand();
        /// <summary>
        /// A value of -1 marks the petal opening as unset until UpdateVectoring runs.
        /// </summary>
        float _petalOpen = -1f;
        float _vecPitch;
        float _vecYaw;
        double _vecAngleDeg;
        /// <summary>
        /// Frame stamp and result cache for EditorIntakeNearby. An empty nullable forces a scan on
        /// first use.
        /// </summary>
        int _editorIntakeFrame = -1000;
        bool? _editorIntake;
        /// <summary>
        /// Corrected spool speed used for the nozzle petals, defaulting to 1.
        /// </summary>
        double _ncVis = 1.0;
        public double modelThrustN;
        /// <summary>
        /// Last plume text band. -1 forces the first AfterburnerPlumeTick to write the plume texts.
        /// </summary>
        int _plumeTextState = -1;
        public override void OnUpdate()
        {
            // Editor-only mesh watchdog: at most every 0.5 s, it rebuilds the generated visual if
            // it is gone or no longer owned by this part.
            if (part == null) return;

            if (!HighLogic.LoadedSceneIsEditor) return;

            _healTimer -= TimeWarp.deltaTime;
            if (_healTimer > 0) return;
            _healTimer = 0.5;

            Transform inst = part.FindModelTransform(GaldeRoMeshBuilder.VisualObjectName);
            // Nothing to do when the visual exists, a signature is recorded and the mesh builder
            // reports this part owns the visual.
            if (inst != null && _meshSig != null && GaldeRoMeshBuilder.OwnsVisual(part, inst, GaldeRoMeshBuilder.VisualObjectName)) return;

            // Clearing the signature makes RefreshPartMeshIfNeeded treat the geometry as changed
            // and rebuild it.
            _meshSig = null;
            RefreshPartMeshIfNeeded();
        }
        static string ShortSig(string sig)
        {
            // Shortens a design signature to eight hex digits of its hash for log lines. Null or
            // empty gives a placeholder.
            if (string.IsNullOrEmpty(sig)) return "无";
            return ((uint)sig.GetHashCode()).ToString("X8");
        }
        [KSPAction("#autoLOC_JF_a_afterburner_switch")]
        public void ToggleAfterburnerAction(KSPActionParam p) { CycleAbMode(); }
        [KSPEvent(guiActive = true, guiName = "#autoLOC_JF_f_afterburner_auto", active = true)]
        public void ToggleAfterburnerEvent() { CycleAbMode(); }
        public void CycleAbMode()
        {
            // No-op on engines without an afterburner. Otherwise it steps to the next lit/auto
            // pair and relabels the button.
            if (!HasAfterburner()) return;
            bool lit, auto;
            AbModes.Next(afterburnerLit, abAuto, out lit, out auto);
            afterburnerLit = lit; abAuto = auto;
            RefreshAbButton();
        }
        public void SetAfterburner(bool on)
        {
            // Turning the afterburner on by hand cancels auto mode. If no sampler exists and the
            // grid is not marked dirty, one is built first.
            if (on && Sampler == null && !GridDirty) RebuildGrid();
            // Without an afterburner both flags are forced off. OnStart calls this with the stored
            // afterburnerLit, and a false value leaves a stored auto mode untouched.
            if (!HasAfterburner()) { afterburnerLit = false; abAuto = false; RefreshAbButton(); return; }
            afterburnerLit = on; if (on) abAuto = false; 
            RefreshAbButton();
        }
        internal void RefreshAbButton()
        {
            // The button label shows the mode plus the light throttle. The plume design is
            // preferred over Design, and 0.7 is used only when both are null.
            if (Events == null || !Events.Contains("ToggleAfterburnerEvent")) return;
            if (!HasAfterburner())
            {
                Events["ToggleAfterburnerEvent"].guiName = "#autoLOC_JF_f_afterburner_not_fitted";
                Events["ToggleAfterburnerEvent"].active = false;
                readAbMode = GaldeRo.Core.Loc.T("未配置", "not fitted");
                return;
            }
            var d = _plumeDesign != null ? _plumeDesign : Design;
            double threshold = d != null ? d.Afterburner.LightThrottle : 0.7;
            var mode = AbModes.Of(afterburnerLit, abAuto);
            Events["ToggleAfterburnerEvent"].active = true;
            Events["ToggleAfterburnerEvent"].guiName = GaldeRo.Core.LocKsp.Gui("#autoLOC_JF_f_afterburner") + AbModes.Label(mode, threshold);
            readAbMode = AbModes.Label(mode, threshold);
        }
        void ResetLags()
        {
            // Also resets the vector command, control runtime and T4/N feedback, so the next run
            // starts from rest.
            _lagAlt.Reset(); _lagMach.Reset(); _lagThrust.Reset(); _lagMdot.Reset();
            _lagN1.Reset(); _lagN2.Reset(); _lagN3.Reset(); _lagEgt.Reset(); _lagMax.Reset();
            _lagFuel.Reset(); _lagThr.Reset(); _lagAb.Reset();
            _lagPetal.Reset(); _lagVecP.Reset(); _lagVecY.Reset();
            _petalOpen = -1f; _vecPitch = 0f; _vecYaw = 0f; _vecAngleDeg = 0;
            _vecCmd.Reset();
            _control.Reset(); _lastT4 = 0; _lastNPct = 0;
        }
        void UpdateSound(double throttle, double spoolPct, double abFrac, bool running, double alt)
        {
            if (_sound == null) return;
            _sound.Update(throttle, spoolPct, abFrac, running, alt);
        }
        public double AbTarget(double throttle, EngineDesignData d)
        {
            // Returns 0 with no design or a disabled afterburner. Otherwise AbModes.Target maps
            // mode and throttle to a target fraction against the design's light throttle.
            if (d == null || !d.Afterburner.Enabled) return 0.0;
            return AbModes.Target(AbModes.Of(afterburnerLit, abAuto), throttle, d.Afterburner.LightThrottle);
        }
        public override void OnStart(PartModule.StartState state)
        {
            // Order matters: the config objects are made non-null before EnsureReady, and
            // SetAfterburner runs after EnsureReady so HasAfterburner sees the loaded design.
            base.OnStart(state);
            if (Design == null) Design = new EngineDesignData();
            if (SimpleCfg == null) SimpleCfg = new SimpleDesign();
            EnsureReady();
            try
            {
                // Startup logging sits in its own try so a signature failure cannot abort OnStart.
                string sig = Design != null ? GaldeRo.Core.DesignSignature.Of(Design) : "空";
                UnityEngine.Debug.Log("[GaldeRo] 起飞准备 " + ((part != null && part.partInfo != null) ? part.partInfo.name : "?") +
                    "｜" + (HighLogic.LoadedSceneIsFlight ? "飞行" : "编辑器") +
                    "｜设计名 " + (Design != null ? Design.DesignName : "空") +
                    "｜指纹 " + ShortSig(sig));
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[GaldeRo] 启动信息没打全：" + e.GetType().Name + "：" + e.Message); }
            GaldeRo.Core.Dependencies.LogOnce();
            GaldeRo.Core.LocKsp.Install();
            // Hides the stock engine fields listed in StockPawKeys so only the model's readouts
            // show.
            PruneStockPaw();
            SetAfterburner(afterburnerLit);
            if (HighLogic.LoadedSceneIsEditor)
            {
                // In the editor the status comes from the report. A first error shows with the
                // derate factor the engine will fly with, and an empty error list falls back to
                // DesignOk.
                LastReport = EvaluateReport();
                string firstErr = FirstError();
                double derate = GaldeRo.Core.Defects.DesignDerate(LastReport);
                SetState(!string.IsNullOrEmpty(firstErr)
                    ? string.Format(GaldeRo.Core.Loc.T("设计不成立：{0}（推力 ×{1:F2}，仍可点火试飞）", "Design does not hold up: {0} (thrust x{1:F2}, you can still light it and fly)"), firstErr, derate)
                    : (DesignOk() ? GaldeRo.Core.Loc.T("正常", "OK") : GaldeRo.Core.Loc.T("此状态烧不出推力（风车/停车）", "No thrust in this state (windmilling or shut down)")));
            }
        }
        public override void OnLoad(ConfigNode node)
        {
            // A stored design node replaces Design and marks the grid dirty, and the same holds
            // for the simple node. Engines saved without these nodes keep their defaults.
            base.OnLoad(node);
            ConfigNode dn = node.GetNode(EngineDesignData.NodeName);
            if (dn != null)
            {
                Design = EngineDesignData.Load(dn);
                GridDirty = true;
            }
            ConfigNode sn = node.GetNode(SimpleDesign.NodeName);
            if (sn != null) { SimpleCfg = GaldeRo.Core.SimpleDesignPersistence.Load(sn); GridDirty = true; }
            string us = node.GetValue("useSimple");
            // Only the exact text "True" turns simple mode on, matching what OnSave writes. An
            // absent value leaves UseSimple as it was.
            if (!string.IsNullOrEmpty(us)) UseSimple = us == "True";
            string partName; try { partName = part != null && part.partInfo != null ? part.partInfo.name : "?"; } catch { partName = "?"; }
            string sig; try { sig = Design != null ? GaldeRo.Core.DesignSignature.Of(Design) : "空"; } catch { sig = "(指纹算不出来)"; }
            try
            {
                UnityEngine.Debug.Log("[GaldeRo] 读档 " + partName +
                    "｜设计节点 " + (dn != null ? "有" : "没有") + "｜简单模式 " + (UseSimple ? "是" : "否") +
                    "｜设计名 " + (Design != null ? Design.DesignName : "空") +
                    "｜指纹 " + ShortSig(sig));
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[GaldeRo] 读档信息没打全：" + e.GetType().Name + "：" + e.Message); }
        }
        public override void OnSave(ConfigNode node)
        {
            // Old nodes are removed before new ones are added, so repeated saves do not stack
            // duplicate design nodes. Both configurations are always written.
            base.OnSave(node);
            node.SetValue("useSimple", UseSimple ? "True" : "False", true);
            node.RemoveNodes(EngineDesignData.NodeName);
            node.RemoveNodes(SimpleDesign.NodeName);
            if (Design != null) { ConfigNode dn = node.AddNode(EngineDesignData.NodeName); Design.Save(dn); }
            if (SimpleCfg != null) { ConfigNode sn = node.AddNode(SimpleDesign.NodeName); GaldeRo.Core.SimpleDesignPersistence.Save(SimpleCfg, sn); }
        }
        public IntakeInstall Install { get { return _install; } }
        IntakeInstall _install;
        public bool HasIntake { get { return _install != null; } }
        string _installStamp;
        public bool PlumeVisible { get { return _waterfall != null && _waterfall.Attached; } }
        /// <summary>
        /// Always false in this module.
        /// </summary>
        public bool PlumePreview { get { return false; } }
        public override void UpdateThrottle()
        {
            // The stock throttle handling runs first. The model then reads currentThrottle and
            // later overwrites it with the step's command, so stock code sees the model's
            // throttle.
            base.UpdateThrottle();
            // With no sampler, every output is zeroed, the surge state and all filters are reset,
            // and the status explains why there is no thrust.
            if (Sampler == null) // 还没解出设计点
            {
                finalThrust = 0f; resultingThrust = 0f; modelThrustN = 0; readThrust = 0f; readSfc = 0f; readMassFlow = 0f; readFuelFlow = 0f; readEgt = 0f;
                readN1 = 0f; readN2 = 0f; readN3 = 0f; _abFrac = 0;
                _surge.Reset(); _lastThrottleSurge = -1;
                readSurge = GaldeRo.Core.Loc.T("没有解算器", "no solver");
                ApplyStockBridge(0, 0, 0); ResetLags();
                if (_sound != null) _sound.Update(0, 0, 0, false, 0);
                string fe = FirstError();
                SetState(string.IsNullOrEmpty(fe) ? GaldeRo.Core.Loc.T("没有性能表（设计未生效）", "no performance table (design not applied)") : GaldeRo.Core.Loc.T("设计不成立：", "design does not close: ") + fe);
                return;
            }
            // The frame step falls back to Unity's fixed step when TimeWarp reports 0 or more than
            // 1 s, so filters and integrators never see a zero or huge dt.
            double dt = TimeWarp.fixedDeltaTime;
            // Every 30 frames a changed intake stamp marks the grid dirty, and EnsureReady then
            // re-solves with the new install.
            if (CheckIntakeStamp()) EnsureReady();
            if (dt <= 0 || dt > 1) dt = UnityEngine.Time.fixedDeltaTime;
            // Altitude and Mach are smoothed with InputTau (0.3 s) so sudden jumps do not kick the
            // control loop or the fuel-schedule rebuild.
            double alt = _lagAlt.Step(FlightAltitude(), dt, InputTau);
            double mach = _lagMach.Step(FlightMach(), dt, InputTau);

            // 再热状态要先拿，FADEC 要按它选燃油调度表。
            EngineDesignData abCfg = _plumeDesign != null ? _plumeDesign : Design;
            // The afterburner target is computed before control, because the lit state decides
            // which fuel schedule applies. A target above 0.02 counts as a request.
            double abTargetNow = AbTarget(GaldeRo.Core.StockBridge.FloorInput(currentThrottle), abCfg);
            bool abRequested = afterburnerLit || abTargetNow > 0.02;
            AbResult abNow = AfterburnerLight.Check(abCfg, alt, mach, abRequested, ControlSystem.Effective(abCfg));
            // A lit result from AfterburnerLight.Check counts only when the engine actually has an
            // afterburner.
            bool abRunning = abNow.Lit && HasAfterburner();
            EngineDesignData fuelDesign = _plumeDesign != null ? _plumeDesign : Design;
            _designDerate = GaldeRo.Core.Defects.DesignDerate(LastReport);
            // Idle setting text from EngineGuard, refreshed each frame.
            readIdle = GaldeRo.Core.EngineGuard.Describe(Design, Consts);
            // 瞬态惯性：转子惯量与设计转速按设计求出，升降时间常数按功率余量换
            if (_spoolLaw == null) { _spoolLaw = new GaldeRo.Core.SpoolDynamics.Law(); try { _spoolLaw.Inertia = GaldeRo.Core.SpoolDynamics.Inertia(fuelDesign); _spoolLaw.OmegaDesign = GaldeRo.Core.SpoolDynamics.DesignOmega(fuelDesign); } catch { _spoolLaw = null; } }
            if (_spoolLaw != null) _spoolLaw.W0 = _lastWComp;
            // The spool-up time constant comes from last frame's power surplus, and the spool-down
            // one is derived from it.
            double tUp = GaldeRo.Core.SpoolDynamics.TauUp(fuelDesign, _surplusW);
            double tDown = GaldeRo.Core.SpoolDynamics.TauDown(tUp);
            // 控制系统：按设计定的控制方式限温、限转速、防喘，给出燃油指令
            var ctl = GaldeRo.Core.ControlSystem.Effective(fuelDesign);
            // Control uses the raw throttle, the current spool, last frame's spool percent and T4,
            // the design T4 limit (1600 K if Tech is null) and the surge risk (0 without a risk
            // record).
            double cmd = GaldeRo.Core.ControlSystem.Step(_control, ctl, currentThrottle, _spoolThr, _lastNPct, _lastT4, fuelDesign.Tech != null ? fuelDesign.Tech.T4Limit : 1600.0, _risk != null ? _risk.Surge : 0, dt);
            readControl = GaldeRo.Core.ControlSystem.KindName(ctl) + "｜" + _control.Note;
            bool idleFlameout = false;
            if (!EngineIgnited) _idleStarved = false;
            // A missing intake is treated as a flameout for the model only, without setting the
            // stock flameout flag.
            bool intakeMissing = IntakeMissingNow();
            bool simFlameout = flameout | idleFlameout | intakeMissing;
            // Relight logic runs only when airborne, ignited and flamed out (including the
            // missing-intake case). Every other case cancels any pending auto-relight.
            if (part.vessel != null && !part.vessel.LandedOrSplashed && Design != null && EngineIgnited && simFlameout)
            {
                ControlKind ec = GaldeRo.Core.ControlSystem.Effective(Design);
                var rl = GaldeRo.Core.Relight.Window(Design, alt, mach, -1);
                if (!rl.CanLight)
                {
                    // The status is set only on a new block or a changed reason, so the message is
                    // not rewritten every frame.
                    if (!_relightBlocked || _relightReason != rl.Reason)
                    {
                        _relightBlocked = true; _relightReason = rl.Reason;
                        SetState(GaldeRo.Core.Loc.T("点不着：", "will not light: ") + rl.Reason);
                    }
                    flameout = true; // 保持停车，不绕过门槛硬点
                    simFlameout = true;
                }
                else if (_relightBlocked) { _relightBlocked = false; _relightReason = ""; SetState(GaldeRo.Core.Loc.T("转速与进气回到再点火窗口里，可以重新点火", "spool and inlet are back inside the relight window")); }
                // Auto-relight is scheduled 90 frames ahead. For example, scheduled at frame 1000,
                // it fires at frame 1090 if still allowed; any frame where it is not allowed
                // resets the countdown.
                if (GaldeRo.Core.Relight.AutoRelight(ec) && rl.CanLight && flameout)
                {
                    if (_relightFrame <= 0) _relightFrame = UnityEngine.Time.frameCount + 90; // 约 1.5 s
                    else if (UnityEngine.Time.frameCount >= _relightFrame)
                    {
                        _relightFrame = 0; flameout = false; simFlameout = false;
                        SetState(GaldeRo.Core.Loc.T("数字控制自动再点火：转速 ", "FADEC auto-relight: spool ") + (rl.Spool * 100).ToString("F0") + GaldeRo.Core.Loc.T("%、进气 ", "%, inlet ") + rl.FacePressureKPa.ToString("F1") + GaldeRo.Core.Loc.T(" kPa 都在窗口里", " kPa both inside the window"));
                    }
                }
                else _relightFrame = 0;
            }
            else _relightFrame = 0;
            try
            {
                // The schedule is rebuilt when missing, invalid, never built, or when altitude
                // moved more than 500 m, Mach more than 0.05 or afterburner fraction more than
                // 0.1. For example, built at 3000 m, a rebuild is due at 3501 m.
                bool fuelSchedNeedsRedo = _fuelSched == null || !_fuelSched.Valid ||
                    double.IsNaN(_fuelSchedAlt) || Math.Abs(alt - _fuelSchedAlt) > 500 || Math.Abs(mach - _fuelSchedMach) > 0.05 ||
                    Math.Abs(_abFrac - _fuelSchedAb) > 0.1;
                if (fuelSchedNeedsRedo && UnityEngine.Time.frameCount < _fuelSchedRetryFrame) fuelSchedNeedsRedo = false;
                if (fuelSchedNeedsRedo && Sampler != null)
                {
                    _fuelSched = FuelSchedule.Build(Sampler, alt, mach, _abFrac);
                    _fuelSchedAlt = alt; _fuelSchedMach = mach; _fuelSchedAb = _abFrac;
                    if (_fuelSched == null || !_fuelSched.Valid) _fuelSchedRetryFrame = UnityEngine.Time.frameCount + 30;
                }
                // The fuel loop runs only on a valid schedule with more than 1 N full thrust.
                // Control kinds ranked at or above Hydro switch the loop into FADEC behaviour.
                if (_fuelSched != null && _fuelSched.Valid && _fuelSched.FullThrust > 1.0)
                {
                    var fctl = GaldeRo.Core.ControlSystem.Effective(Design);
                    _fuelLoop.Fadec = GaldeRo.Core.ControlSystem.Rank(fctl) >= GaldeRo.Core.ControlSystem.Rank(ControlKind.Hydro);
                    _fuelLoop.IdleFuel = Consts != null ? Consts.IdleFuelFlow : 0;
                    _fuelLoop.MaxFuel = _fuelSched.MaxFuel;
                    // The loop is reset on first use and whenever the schedule was rebuilt, so its
                    // state never carries over from a different operating point.
                    if (!_fuelLoopInit || fuelSchedNeedsRedo) { _fuelLoop.Reset(); _fuelLoopInit = true; }
                    // The loop is told when a temperature, speed or surge limiter shaped cmd, and
                    // its thrust target is full thrust scaled by the design derate.
                    bool fuelWasLimited = _control.LimitingTemp || _control.LimitingSpeed || _control.LimitingSurge;
                    cmd = _fuelLoop.Step(cmd, dt, _fuelSched, 0.0,
                        _lastThrustN, _fuelSched.FullThrust * _designDerate, fuelWasLimited);
                }
            }
            catch (Exception e)
            {
                if (!_ctlErrorLogged) { _ctlErrorLogged = true; UnityEngine.Debug.LogWarning("[GaldeRo] 油量控制那一步没算成，本帧沿用上次油量：" + e.GetType().Name + "：" + e.Message); }
            }
            // FlightStep.Compute advances the spool, afterburner transient and windmill state and
            // returns the sample, thrust, fuel and mode. The self-sustaining flag comes from
            // whichever design point is active.
            var step = GaldeRo.Core.FlightStep.Compute(Sampler, cmd, dt, alt, mach, EngineIgnited, simFlameout, SolverOk(), UseSimple ? SimplePoint.SelfSustaining : DesignPoint.SelfSustaining,
                ref _spoolThr, ref _spoolInit, tUp, tDown, WindmillArea(), DpSfc(), _abState, abTargetNow, abNow.Lit, _spoolLaw);
            // Values kept for the next frame's spool law, time constants and fuel loop.
            _surplusW = step.Sample != null ? step.Sample.SurplusW : 0;
            _lastWComp = step.Sample != null ? step.Sample.WComp : 0;
            _lastThrustN = double.IsNaN(step.ThrustN) ? 0 : step.ThrustN;
            readSolver = Sampler != null ? Sampler.Describe() : GaldeRo.Core.Loc.T("没有解算器", "no solver");
            // The model's command replaces the stock throttle, so the stock UI and fuel draw
            // follow it.
            currentThrottle = (float)step.Command;
            _windmill = step.Windmill;
            _abFrac = step.AbFrac;

            if (idleFlameout && step.Coasting) _idleNote = Consts != null && Consts.IdleClamped ? string.Format(GaldeRo.Core.Loc.T("慢车熄火：设定 {0:P0} 这一档这台机器烧不住（能稳住的最低档比它高）", "idle flameout: this engine cannot hold {0:P0} (the lowest stable notch is higher)"), Design.IdleThrustFrac) : string.Format(GaldeRo.Core.Loc.T("慢车熄火：慢车油气比 {0:F4} 低于贫油下限 {1:F4}｜把慢车推力占比调高", "idle flameout: idle FAR {0:F4} is below the lean limit {1:F4} | raise the idle thrust fraction"), Consts != null ? Consts.IdleFar : 0, Consts != null ? Consts.LeanFar : 0);
            // Not running: either coasting down after a cut, a true shutdown, or a state that
            // cannot sustain combustion.
            if (!step.Running)
            {
                finalThrust = 0f; resultingThrust = 0f; readThrust = 0f;
                // Coasting means the spool is still decaying after a cut. Thrust and fuel slide
                // down from the last running output until the spool reaches windmill.
                if (step.Coasting)
                {
                    ApplyWindmillDrag();
                    _surge.Reset(); _lastThrottleSurge = -1;
                    readSurge = GaldeRo.Core.Loc.T("已停车", "shut down");
                    // 停车惯性：在停车这一刻捕获最后的推力与流量，之后按转速滑下去
                    if (!_wasCoasting)
                    {
                        _coastThrust0KN = _lastOutKN; _coastFuel0Tps = _lastOutFuelTps;
                        _coastSpoolAtCut = Math.Max(step.Spool, 0.02);
                        _coastThrustKN = _coastThrust0KN; _coastFuelTps = _coastFuel0Tps; _wasCoasting = true;
                    }
                    _coastThrustKN = GaldeRo.Core.CoastThrust.Slide(_coastThrust0KN, _coastSpoolAtCut, step.Spool);
                    // Fuel follows its own slide but drops to 0 once the sliding thrust reaches 0.
                    _coastFuelTps = _coastThrustKN > 0 ? GaldeRo.Core.CoastThrust.SlideFuel(_coastFuel0Tps, _coastSpoolAtCut, step.Spool) : 0;
                    finalThrust = (float)_coastThrustKN;
                    resultingThrust = (float)(_coastThrustKN * 1000);
                    readThrust = (float)_coastThrustKN;
                    readN1 = (float)_lagN1.Step(step.N1, dt, InputTau);
                    readN2 = (float)_lagN2.Step(step.N2, dt, InputTau);
                    readN3 = (float)_lagN3.Step(step.N3, dt, InputTau);
                    // EGT uses a slower 0.6 s filter while coasting, so the reading cools
                    // gradually.
                    readEgt = (float)_lagEgt.Step(step.Egt, dt, 0.6);
                    readMassFlow = (float)_lagMdot.Step(step.MassFlow, dt, InputTau);
                    readFuelFlow = (float)(_coastFuelTps * 1000);
                    readSfc = 0f;
                    readWindmill = step.Windmill.Valid && step.Windmill.DragN > 1 ? string.Format(GaldeRo.Core.Loc.T("{0:F2} kN（风车 N2 {1:F0}%）", "{0:F2} kN (windmilling, N2 {1:F0}%)"), step.Windmill.DragN / 1000.0, step.Windmill.N2Pct) : "";
                    // The coast thrust still goes through the stock bridge so the stock engine
                    // actually produces it.
                    ApplyStockBridge(_coastThrustKN, _coastFuelTps, step.Command);
                    UpdateSound(step.Spool, step.Spool, 0, false, alt);
                    UpdatePlume(0, _coastThrustKN * 1000, step.Sample ?? new PerformanceGrid.Sample(), 0);
                    SetState(string.Format(GaldeRo.Core.Loc.T("{0}转速 {1:F0}%（在掉，掉到风车才停）｜油门推不回来了，要重新点火", "{0}spool {1:F0}% (decaying, stops at windmill) | throttle will not bring it back, relight required"), string.IsNullOrEmpty(_idleNote) ? GaldeRo.Core.Loc.T("停车惯性：", "coasting down: ") : _idleNote + "｜", Math.Max(readN2, readN1)));
                    return;
                }
                // True shutdown covers any mode other than NotSustaining. It applies windmill drag
                // and zeroes stock thrust, and it returns so no running-path code sees this frame.
                if (step.Mode != FlightMode.NotSustaining)
                {
                    // 真正停车：风车阻力 + 停车 + 显示归零
                    ApplyWindmillDrag();
                    _surge.Reset(); _lastThrottleSurge = -1;
                    readSurge = GaldeRo.Core.Loc.T("已停车", "shut down");
                    if (step.Windmill.Valid && step.Windmill.DragN > 1)
                    {
                        readWindmill = string.Format(GaldeRo.Core.Loc.T("{0:F2} kN（N2 {1:F0}%）", "{0:F2} kN (N2 {1:F0}%)"), step.Windmill.DragN / 1000.0, step.Windmill.N2Pct);
                        SetState(step.Mode == FlightMode.NotIgnited ? GaldeRo.Core.Loc.T("未点火（风车）", "not lit (windmilling)") : GaldeRo.Core.Loc.T("熄火（风车）", "flameout (windmilling)"));
                    }
                    else
                    {
                        readWindmill = "";
                        // Without windmill drag, a missing intake gets its own status ahead of the
                        // not-lit and flameout texts.
                        if (intakeMissing) SetState(GaldeRo.Core.Loc.T("缺进气道（不吸气，点不着）", "no intake (no airflow, will not light)"));
                        else SetState(step.Mode == FlightMode.NotIgnited ? GaldeRo.Core.Loc.T("未点火", "not lit") : GaldeRo.Core.Loc.T("熄火", "flameout"));
                    }
                    ApplyStockBridge(0, 0, step.Command);
                    UpdateSound(0, 0, 0, false, alt);
                    return;
                }
                // NotSustaining does not return here, so the defect, surge and output code below
                // also runs for it using the step's sample.
                readWindmill = "";
                string firstErr = FirstError();
                if (!string.IsNullOrEmpty(firstErr)) SetState(GaldeRo.Core.Loc.T("设计不成立：", "design does not close: ") + firstErr);
                else SetState(GaldeRo.Core.Loc.T("此状态烧不出推力（风车/停车）", "No thrust in this state (windmilling or shut down)"));
                ApplyStockBridge(0, 0, step.Command);
                UpdateSound(0, 0, 0, false, alt);
            }
            else
            {
                readWindmill = "";
                string abTrText = AfterburnerTransient.Describe(_abState);
                // While running, the status reflects the afterburner: lighting transient, lit,
                // requested but refused (with the reason), extinguishing transient, or plain OK.
                if (abRunning && _abState.Phase == AbPhase.Lighting) SetState(GaldeRo.Core.Loc.T("正常（", "OK (") + abTrText + "）");
                else SetState(abRunning ? GaldeRo.Core.Loc.T("正常（加力）", "OK (afterburner)")
                    : (abRequested && !abNow.Lit ? GaldeRo.Core.Loc.T("加力点不着：", "afterburner will not light: ") + abNow.Note
                        : (_abState.Phase == AbPhase.Extinguishing ? GaldeRo.Core.Loc.T("正常（", "OK (") + abTrText + "）" : GaldeRo.Core.Loc.T("正常", "OK"))));
            }
            PerformanceGrid.Sample s = step.Sample;
            _sample = s;
            double thrustN = step.ThrustN;
            double th = step.Throttle;

            // 超温：T4 超过设计极限累计损伤
            var t4Limit = Design != null && Design.Tech != null ? Design.Tech.T4Limit : 1200.0;
            // Fuel-air ratio. FuelTps is in t/s, so ×1000 gives kg/s, then divide by core air kg/s.
            // Example: 0.0015 t/s into 75 kg/s of air gives 0.02. No airflow gives 0, which never
            // trips the lean check.
            var fuelRate = s.MdotCore > 1e-6 ? (step.FuelTps * 1000) / s.MdotCore : 0; // kg/kg
            double gLoad = 0;
            // Any exception reading the g-force leaves it at 0.
            try { gLoad = vessel != null ? vessel.geeForce : 0; }
            catch (Exception) { }
            // Advances the runtime defect model: damage and failures build from throttle, EGT
            // against the T4 limit, fuel-air ratio, altitude, g-load and active surge.
            Defects.Step(CurrentRisk(), _defect, dt, th, s.Egt, t4Limit, fuelRate, alt, gLoad, _surge.Active);
            if (_defect.Book != null)
            {
                // Design findings are booked into the fault ledger. If a derated design defect
                // also appears as a runtime risk, the derate is dropped for this frame and the
                // overlap is noted.
                _defect.Book.BookFindings(LastReport, null);
                string dup;
                if (_designDerate < 1.0 && _defect.Book.DesignOverlapsRuntime(LastReport, out dup))
                {
                    _designDerate = 1.0; // 同一条缺陷只算一次
                    readDefectDedup = GaldeRo.Core.Loc.T("同一缺陷已按运行风险罚过：", "same defect already counted as a runtime risk: ") + dup;
                }
                else readDefectDedup = "";
            }
            // 贫油熄火（lean blow-out）：油气比低于设计点算出来的下限
            if (Consts != null && s.MassFlow > 1e-6)
            {
                readMix = string.Format(GaldeRo.Core.Loc.T("{0:F4}｜贫油 {1:F4} 富油 {2:F3}", "{0:F4} | lean {1:F4} rich {2:F3}"), fuelRate, Consts.LeanFar, Consts.RichFar);
                bool stoppedByThrottle = currentThrottle < 0.05f;
                // Below the lean limit the engine flames out. Above the rich limit damage grows by
                // 0.02 per second: 10 s too rich adds 0.2, capped at 1.
                if (!_defect.Failed && !flameout && EngineIgnited && fuelRate > 0 && fuelRate < Consts.LeanFar && !stoppedByThrottle)
                    {
                        flameout = true;
                        SetState(string.Format(GaldeRo.Core.Loc.T("贫油熄火：油气比 {0:F4} 低于下限 {1:F4}（进气 {2:F1} kg/s，喷油 {3:F4} kg/s）", "lean flameout: FAR {0:F4} is below the limit {1:F4} (air {2:F1} kg/s, fuel {3:F4} kg/s)"), fuelRate, Consts.LeanFar, s.MassFlow, step.FuelTps));
                }
                else if (!_defect.Failed && !flameout && EngineIgnited && fuelRate > Consts.RichFar)
                    _defect.Damage = Math.Min(1, _defect.Damage + dt * 0.02);
            }
            // 设计缺陷先罚
            if (_designDerate < 0.999 && thrustN > 1)
            {
                double fuel = thrustN * step.Sfc / 3600.0; // kg/s
                thrustN *= _designDerate;
                step.Sfc = thrustN > 1 ? fuel * 3600.0 / thrustN : 0;
                step.FuelTps = fuel / 1000.0; // 所有消费侧都这个单位（t/s）
            }
            // 故障惩罚放在表查之后
            if (_defect.ThrustScale != 1 || _defect.FuelScale != 1)
            {
                double fuel = thrustN * step.Sfc / 3600.0 * _defect.FuelScale;
                thrustN *= _defect.ThrustScale;
                step.Sfc = thrustN > 1 ? fuel * 3600.0 / thrustN : 0;
                step.FuelTps = fuel / 1000.0;
            }
            // A blowout or failure sets the stock flameout flag, and a failure also overrides the
            // status with its note.
            if (_defect.JustBlownOut) flameout = true;
            if (_defect.Failed) { flameout = true; SetState(GaldeRo.Core.Loc.T("故障：", "fault: ") + _defect.FailNote); }
            readDefect = Defects.Describe(_risk, _defect);
            readFaultBook = _defect.Book != null && _defect.Book.Count > 0 ? _defect.Book.Describe(4) + (readDefectDedup.Length > 0 ? "｜" + readDefectDedup : "") : "";
            readDamage = (float)(_defect.Damage * 100);
            if (_defect.State != GaldeRo.Core.Loc.T("正常", "normal")) SetState(_defect.State);
            // 喘振：_lastThrottleSurge 记的是上一帧喘振判据用的油门读值；先求油门变化率，再更新它
            double throttleRate = _lastThrottleSurge < 0 ? 0 : GaldeRo.Core.Surge.Rate(_lastThrottleSurge, th, dt);
            _lastThrottleSurge = th;
            GaldeRo.Core.Surge.Step(_surge, th, throttleRate, _spoolThr, mach, _risk != null ? _risk.Surge : 0, dt, GaldeRo.Core.IntakeSolver.DistortionOf(Design, mach));
            // Surge uses the same pattern: fuel flow is held, thrust is cut by the surge factor
            // and SFC is recomputed. An EGT kick is added onto the sample.
            if (_surge.ThrustFactor < 1) { double fuel = thrustN * step.Sfc / 3600.0; thrustN *= _surge.ThrustFactor; step.Sfc = thrustN > 1 ? fuel * 3600.0 / thrustN : 0; step.FuelTps = fuel / 1000.0; }
            if (_surge.EgtKick > 0) s.Egt += _surge.EgtKick;
            readSurge = GaldeRo.Core.Surge.Short(_surge);
            if (_surge.Active) SetState(GaldeRo.Core.Loc.T("喘振（压气机失速）", "surge (compressor stall)"));
            // Feedback for next frame's control. The read N values still hold the previous frame's
            // filtered speeds here, because they are updated further down.
            _lastT4 = s.T4;
            _lastNPct = Math.Max(readN1, Math.Max(readN2, readN3));
            // Outputs are filtered with OutputTau (0.08 s). SFC is then derived from the filtered
            // thrust and fuel, so all three stay consistent.
            double thrustLag = _lagThrust.Step(thrustN, dt, OutputTau);
            double fuelTpsLag = _lagFuel.Step(step.FuelTps * 1000, dt, OutputTau) / 1000;
            double sfcOut = thrustLag > 1 ? fuelTpsLag * 1000 * 3600.0 / thrustLag : 0;
            // Throttle and afterburner fraction for display, filtered at 0.12 s, drive the sound,
            // plume and vectoring.
            double thrDisp = _lagThr.Step(th, dt, 0.12);
            double abFracDisp = _lagAb.Step(_abFrac, dt, 0.12);
            finalThrust = (float)(thrustLag / 1000.0);
            resultingThrust = finalThrust;
            // Saved as the starting point of the next coast-down, and a running frame clears any
            // leftover coast state.
            _lastOutKN = thrustLag / 1000.0; _lastOutFuelTps = fuelTpsLag;
            if (_wasCoasting) { _wasCoasting = false; _coastThrustKN = 0; _coastFuelTps = 0; _idleNote = ""; }
            // maxThrust is a full-throttle sample at the current altitude, Mach and afterburner
            // setting, filtered. It falls back to the current thrust when the sample is invalid
            // and is written only above 1 N.
            double maxThr1 = thrustN;
            if (s.Valid && Sampler != null)
            {
                PerformanceGrid.Sample full = Sampler.Sample(1.0, alt, mach, step.AbFrac, step.AbAreaFrac);
                if (full.Valid && full.Thrust > 1) maxThr1 = full.Thrust;
            }
            maxThr1 = _lagMax.Step(maxThr1, dt, OutputTau);
            if (maxThr1 > 1) maxThrust = (float)(maxThr1 / 1000);
            modelThrustN = thrustLag;
            ApplyStockBridge(thrustLag / 1000.0, fuelTpsLag, step.Command);
            readThrust = (float)(thrustLag / 1000.0);
            readSfc = (float)sfcOut;
            readMassFlow = (float)_lagMdot.Step(s.MassFlow, dt, OutputTau);
            // When SFC is positive this equals the filtered fuel flow in kg/s, because SFC was
            // derived from it.
            readFuelFlow = (float)(sfcOut > 0 ? thrustLag * sfcOut / 3600.0 : 0);
            readN1 = (float)_lagN1.Step(s.N1, dt, OutputTau);
            readN2 = (float)_lagN2.Step(s.N2, dt, OutputTau);
            readN3 = (float)_lagN3.Step(s.N3, dt, OutputTau);
            readEgt = (float)_lagEgt.Step(s.Egt, dt, OutputTau);
            UpdateSound(thrDisp, _spoolThr, abFracDisp, step.Running, alt);
            UpdatePlume(thrDisp, thrustLag, s, abFracDisp);
            UpdateVectoring(dt, thrDisp, abFracDisp);
        }
        /// <summary>
        /// Falls back to 1 when the corrected speed is not positive.
        /// </summary>
        public double ConvertedSpeedNow { get { return _ncVis > 0 ? _ncVis : 1.0; } }
        public float ModelCurrentThrust { get { return finalThrust; } }
        public override string GetInfo()
        {
            StringBuilder sb = new StringBuilder();
            if (IntakeMissingNow())
                sb.AppendLine(GaldeRo.Core.Loc.T("<color=#ffb347>· 没接进气道：这台发动机不吸气，点不着。同一艘船上装一个 GaldeRo 进气道或原版进气道即可。</color>", "<color=#ffb347>· No intake connected: this engine gets no air and cannot light. Add a GaldeRo intake or a stock intake on the same vessel.</color>"));
            if (Design != null && Design.MigrationLine != null)
                sb.AppendLine("<color=#ffcc44>· " + Design.MigrationLine + "</color>");
            if (!DesignOk())
            {
                sb.AppendLine(GaldeRo.Core.Loc.T("<b>GaldeRo</b>：设计无法闭合", "<b>GaldeRo</b>: design does not close"));
                if (UseSimple) { if (SimplePoint != null) foreach (string e in SimplePoint.Errors) sb.AppendLine("  <color=#ff6666>· " + e + "</color>"); }
                else { if (DesignPoint != null) foreach (string e in DesignPoint.Errors) sb.AppendLine("  <color=#ff6666>· " + e + "</color>"); }
                return sb.ToString();
            }
            if (UseSimple)
            {
                sb.AppendLine("<b>" + SimpleCfg.Name + "</b>  " + (SimpleCfg.Kind == EngineKind.Turbofan ? GaldeRo.Core.Loc.T("涡扇", "turbofan") : GaldeRo.Core.Loc.T("涡喷", "turbojet")) + GaldeRo.Core.Loc.T(" · 简单模式 · ", " · simple mode · ") + (SimpleCfg.Tech != null ? SimpleCfg.Tech.Name : "1970s"));
            }
            else
            {
                sb.AppendLine("<b>" + Design.DesignName + "</b>  " + (Design.Kind == EngineKind.Turbofan ? GaldeRo.Core.Loc.T("涡扇", "turbofan") : GaldeRo.Core.Loc.T("涡喷", "turbojet")) + " · " + Design.TechName);
            }
            sb.AppendFormat(GaldeRo.Core.Loc.T("干推力 {0:F1} kN　SFC {1:F4} kg/(N·h)\n", "Dry {0:F1} kN　SFC {1:F4} kg/(N·h)\n"), DpThrust() / 1000.0, DpSfc());
            sb.AppendFormat(GaldeRo.Core.Loc.T("增压比 {0:F2}　涵道比 {1:F2}　进气 {2:F1} kg/s\n", "OPR {0:F2}　BPR {1:F2}　air {2:F1} kg/s\n"), DpOpr(), DpBpr(), DpMdot());
            // Intake supply is shown only for a present install with a valid last result and
            // positive flow.
            if (_install != null && _install.Present && _install.Last.Valid && _install.Last.LegacyMassFlow > 0)
                sb.AppendFormat(GaldeRo.Core.Loc.T("进气道供 {0:F1} kg/s｜这台机器的进口面最多收 {1:F1} kg/s{2}\n", "intake supplies {0:F1} kg/s | this engine's face takes at most {1:F1} kg/s{2}\n"), _install.Last.LegacyMassFlow, _install.Last.DemandMassFlow, _install.Last.FlowCappedByEngineFace ? GaldeRo.Core.Loc.T("（多出来的在唇口溢流）", " (the rest spills at the lip)") : "");
            sb.AppendFormat("N1 {0:F0}%　N2 {1:F0}%　EGT {2:F0} K\n", DpN1(), DpN2(), DpT5());
            if (HasAfterburner()) sb.AppendFormat(GaldeRo.Core.Loc.T("加力 T7 {0:F0} K\n", "afterburner T7 {0:F0} K\n"), DpT7());
            if (Consts != null && Consts.IdleFuelFlow > 0)
                sb.AppendFormat(GaldeRo.Core.Loc.T("慢车最低喷油量 {0:F3} kg/s（{1:F0} kg/h）\n", "min idle fuel {0:F3} kg/s ({1:F0} kg/h)\n"), Consts.IdleFuelFlow, Consts.IdleFuelFlow * 3600.0);
            if (!UseSimple && DesignPoint != null)
                try
                {
                    // Per-shaft torque and chart readouts each have their own try, so a failure
                    // becomes one text line instead of breaking the info panel.
                    var tq = TorqueBalance.Build(Design, DesignPoint, (Func<int, double>)null);
                    for (int ti = 0; ti < tq.Count; ti++) sb.AppendFormat(GaldeRo.Core.Loc.T("{0} 净转矩 {1:F0} N·m（涡轮 {2:F0} / 负载 {3:F0} kW）\n", "{0} net torque {1:F0} N·m (turbine {2:F0} / load {3:F0} kW)\n"), tq[ti].Name, tq[ti].NetTorque, tq[ti].TurbinePower / 1000.0, tq[ti].LoadPower / 1000.0);
                }
                catch (Exception e) { sb.AppendFormat(GaldeRo.Core.Loc.T("（逐轴转矩没算成：{0}）\n", "(per-shaft torque failed: {0})\n"), e.GetType().Name); }
            if (!UseSimple && DesignPoint != null && DesignPoint.Chart != null)
                try
                {
                    var ch = DesignPoint.Chart;
                    // Chart margins are read at the working point for speed 1.0.
                    var wp = ch.WorkingPoint(1.0);
                    sb.AppendFormat(GaldeRo.Core.Loc.T("压气机图 {0} 条转速线｜喘振裕度 {1:F1}%\n", "chart {0} speed lines | surge margin {1:F1}%\n"), ch.Lines.Count, ch.SurgeMargin(wp));
                    sb.AppendFormat(GaldeRo.Core.Loc.T("堵塞余量 {0:F1}%{1}\n", "choke margin {0:F1}%{1}\n"), ch.ChokeMargin(wp), ch.Choked(wp) ? GaldeRo.Core.Loc.T("（已越界）", " (past the line)") : "");
                    sb.AppendFormat(GaldeRo.Core.Loc.T("工作点 Wc {0:F1} kg/s｜π {1:F2}｜η {2:F2}\n", "operating point Wc {0:F1} kg/s | pi {1:F2} | eta {2:F2}\n"), wp.Wc, wp.Pr, wp.Eta);
                }
                catch (Exception e) { sb.AppendFormat(GaldeRo.Core.Loc.T("（特性图读数没取到：{0}）\n", "(chart readout unavailable: {0})\n"), e.GetType().Name); }
            // The criteria line appears only when the worst level is not OK.
            if (LastReport != null && LastReport.Worst != "OK")
                sb.AppendFormat(GaldeRo.Core.Loc.T("<color=#ffcc44>判据 {0}（{1} 条警告 / {2} 条不合格）</color>\n", "<color=#ffcc44>checks {0} ({1} warnings / {2} failed)</color>\n"), LastReport.Worst, LastReport.Warns.Count, LastReport.Fails.Count);
            return sb.ToString();
        }
        public CheckReport EvaluateReport()
        {
            // Solves the active design point lazily if missing. Simple mode is judged at the
            // current altitude, and full mode against the design's tech level.
            if (UseSimple)
            {
                if (SimplePoint == null) SimplePoint = GaldeRo.Core.Simple.DesignPoint(SimpleCfg);
                return GaldeRo.Core.Criteria.EvaluateSimple(SimpleCfg, SimplePoint.AsView(), FlightAltitude());
            }
            if (DesignPoint == null) DesignPoint = GaldeRo.Core.Cycle.SolveDesignPoint(Design);
            ResultView v = GaldeRo.Core.Criteria.ViewOf(DesignPoint);
            return GaldeRo.Core.Criteria.Evaluate(Design, v, Design.Tech);
        }
        Defects.Risk CurrentRisk()
        {
            // A design signature that throws becomes an empty string. A changed signature counts
            // as a different engine, so defect and surge state are reset before the risk is
            // re-read.
            string sig; try { sig = GaldeRo.Core.DesignSignature.Of(Design); } catch { sig = ""; }
            if (_riskReady && sig == _riskSig && _risk != null) return _risk;
            if (sig != _riskSig) { _defect.Reset(); _surge.Reset(); _lastThrottleSurge = -1; } // 换设计＝换机器
            _riskSig = sig; _riskReady = true;
            // 判据算不出来就按默认风险（洁净）处理
            try { var rep = EvaluateReport(); _risk = Defects.Read(rep != null ? rep.Findings : null); }
            catch { _risk = new Defects.Risk(); }
            return _risk;
        }
        [KSPEvent(guiName = "#autoLOC_JF_e_open_designer", guiActive = true, guiActiveEditor = true, guiActiveUnfocused = true, unfocusedRange = 8)]
        public void OpenDesigner()
        {
            // Outside the editor, only a screen message is posted.
            if (!HighLogic.LoadedSceneIsEditor)
            {
                ScreenMessages.PostScreenMessage(GaldeRo.Core.Loc.T("发动机设计器只能在机库里用。飞行中改设计不会重建外形，先回机库。", "The designer only works in the VAB/SPH. Changing a design in flight does not rebuild the mesh; go back to the hangar first."), 4f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }
            GaldeRo.UI.GaldeRoDesignerWindow.Open(this);
        }
        [KSPEvent(guiName = "#autoLOC_JF_e_rebuild_grid", guiActive = true, guiActiveEditor = true)]
        public void RebuildGridEvent() { GridDirty = true; Consts = null; SimpleConsts = null; EnsureReady(); LastReport = EvaluateReport(); GaldeRo.Core.Defects.Configure(_defect, GaldeRo.Core.Defects.For(Design, LastReport)); }
        [KSPAction("#autoLOC_JF_e_open_designer")]
        public void OpenDesignerAction(KSPActionParam p) { OpenDesigner(); }
        /// <summary>
        /// Entry point for direct edits: resets the spool law and control feedback, then applies
        /// and copies to matching engines. Copies made by propagation use the longer overload.
        /// </summary>
        public void ApplyDesign(EngineDesignData d, bool rebuildGrid = true) { _spoolLaw = null; _control.Reset(); _lastT4 = 0; _lastNPct = 0; ApplyDesign(d, rebuildGrid, true); }
        public void ApplyDesign(EngineDesignData d, bool rebuildGrid, bool propagate)
        {
            if (d == null) return;
            string beforeSig = null;
            // The old signature is taken before Design is replaced, so PropagateDesign can still
            // find engines carrying the old design.
            try { if (Design != null) beforeSig = GaldeRo.Core.DesignSignature.Of(Design); } catch { beforeSig = null; }
            Design = d; UseSimple = false; GridDirty = true;
            Consts = null;
            _idleStarved = false;
            // Design point, constants and report are solved before the grid is rebuilt, because
            // RebuildGrid needs Consts.Ok.
            DesignPoint = GaldeRo.Core.Cycle.SolveDesignPoint(Design);
            Consts = GaldeRo.Core.OffDesign.DeriveDesignConstants(Design);
            LastReport = EvaluateReport();
            if (rebuildGrid) RebuildGrid();
            // Auto afterburner follows the design's AutoLight flag, and lit is forced off on
            // engines without an afterburner.
            abAuto = Design.Afterburner.AutoLight && HasAfterburner();
            if (!HasAfterburner()) afterburnerLit = false;
            RefreshAbButton();
            string geomSig = null;
            try { geomSig = GaldeRo.Core.RefreshStamps.EngineGeometry(Design); } catch { geomSig = null; }
            // The mesh is rebuilt only when the geometry signature changed or the generated visual
            // is missing. Thrust transforms, mass and plume are refreshed either way.
            if (geomSig != _meshSig || part.FindModelTransform(GaldeRoMeshBuilder.VisualObjectName) == null)
            {
                GaldeRoMeshBuilder.RefreshPartMesh(part, Design);
                _meshSig = geomSig;
            }
            RefreshThrustTransforms(Design);
            RefreshMass(); AttachPlume();
            LastReport = EvaluateReport();
            GaldeRo.Core.Defects.Configure(_defect, GaldeRo.Core.Defects.For(Design, LastReport));
            // Propagation is skipped when the old signature could not be computed.
            if (propagate && !string.IsNullOrEmpty(beforeSig)) PropagateDesign(beforeSig, Design);
        }
        void PropagateDesign(string beforeSig, EngineDesignData d)
        {
            // Uses the editor ship when there is one, otherwise the vessel. Each other full-mode
            // engine whose signature equals the old one receives its own d.Clone(). Passing
            // propagate false stops the copies from propagating again.
            try
            {
                List<Part> parts = null;
                if (EditorLogic.fetch != null && EditorLogic.fetch.ship != null) parts = EditorLogic.fetch.ship.parts;
                else if (vessel != null) parts = vessel.parts;
                if (parts == null) return;
                int n = 0;
                for (int i = 0; i < parts.Count; i++)
                {
                    Part q = parts[i];
                    if (q == null || q == part) continue;
                    ModuleGaldeRoEngine o = q.FindModuleImplementing<ModuleGaldeRoEngine>();
                    if (o == null || o.Design == null || o.UseSimple) continue;
                    string s;
                    try { s = GaldeRo.Core.DesignSignature.Of(o.Design); } catch { continue; }
                    if (s != beforeSig) continue; // 那台不是这个设计
                    o.ApplyDesign(d.Clone(), true, false); n++;
                }
                if (n > 0) UnityEngine.Debug.Log("[GaldeRo] 设计同步：" + n + " 台同款发动机一起改成了新参数");
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[GaldeRo] 设计同步失败（不影响这一台）：" + e.Message); }
        }
        // 同型（按 part 名）：改着一台，其余全部换成这一台的当前设计。
        public int SyncToSameType()
        {
            // Unlike PropagateDesign, this matches by part name rather than design, converts
            // simple-mode engines too, and does not rebuild their grids. Their GridDirty stays
            // set, and the count of changed engines is returned.
            int n = 0;
            try
            {
                List<Part> parts = null;
                if (EditorLogic.fetch != null && EditorLogic.fetch.ship != null) parts = EditorLogic.fetch.ship.parts;
                else if (vessel != null) parts = vessel.parts;
                // Matching is by part name. If this part has no name, every GaldeRo engine on the
                // ship is overwritten.
                if (parts == null || Design == null) return 0;
                string myName = part != null && part.partInfo != null ? part.partInfo.name : null;
                for (int i = 0; i < parts.Count; i++)
                {
                    Part q = parts[i];
                    if (q == null || q == part) continue;
                    if (myName != null && (q.partInfo == null || q.partInfo.name != myName)) continue;
                    ModuleGaldeRoEngine o = q.FindModuleImplementing<ModuleGaldeRoEngine>();
                    if (o == null) continue;
                    o.ApplyDesign(Design.Clone(), false, false);
                    n++;
                }
                if (n > 0) UnityEngine.Debug.Log("[GaldeRo] 点名同步：" + n + " 台同型发动机改成了这一台的设计");
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[GaldeRo] 点名同步失败：" + e.Message); }
            return n;
        }
        public void ApplySimpleDesign(SimpleDesign sd, bool rebuildGrid = true) { ApplySimpleDesign(sd, rebuildGrid, true); }
        public void ApplySimpleDesign(SimpleDesign sd, bool rebuildGrid, bool propagate)
        {
            if (sd == null) return;
            SimpleCfg = sd; UseSimple = true; GridDirty = true;
            _idleStarved = false;
            Consts = null; SimpleConsts = null;
            SimpleCfg.Normalize();
            SimplePoint = GaldeRo.Core.Simple.DesignPoint(SimpleCfg);
            SimpleConsts = GaldeRo.Core.Simple.DesignConstants(SimpleCfg);
            if (rebuildGrid) RebuildGrid();
            LastReport = EvaluateReport();
            abAuto = HasAfterburner();
            if (!HasAfterburner()) afterburnerLit = false;
            RefreshAbButton();
            GaldeRoMeshBuilder.RefreshPartMesh(part, MeshDesignFromSimple(SimpleCfg));
            RefreshThrustTransforms(MeshDesignFromSimple(SimpleCfg));
            RefreshMass(); AttachPlume();
            if (propagate) PropagateSimple(SimpleCfg);
        }
        void PropagateSimple(SimpleDesign sd)
        {
            // Each other simple-mode engine whose config signature matches sd's receives a clone
            // of sd. Exceptions are logged and do not affect this engine.
            try
            {
                List<Part> parts = null;
                if (EditorLogic.fetch != null && EditorLogic.fetch.ship != null) parts = EditorLogic.fetch.ship.parts;
                else if (vessel != null) parts = vessel.parts;
                if (parts == null || sd == null) return;
                string sig = GaldeRo.Core.DesignSignature.Of(sd);
                int n = 0;
                for (int i = 0; i < parts.Count; i++)
                {
                    Part q = parts[i];
                    if (q == null || q == part) continue;
                    ModuleGaldeRoEngine o = q.FindModuleImplementing<ModuleGaldeRoEngine>();
                    if (o == null || !o.UseSimple || o.SimpleCfg == null) continue;
                    if (GaldeRo.Core.DesignSignature.Of(o.SimpleCfg) != sig) continue;
                    o.ApplySimpleDesign(sd.Clone(), true, false); n++;
                }
                if (n > 0) UnityEngine.Debug.Log("[GaldeRo] 设计同步（简单模式）：" + n + " 台同款一起改");
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[GaldeRo] 简单模式设计同步失败：" + e.Message); }
        }
        public static EngineDesignData MeshDesignFromSimple(SimpleDesign sd)
        {
            var d = new EngineDesignData();
            d.Kind = sd.Kind;
            d.TechName = sd.Tech != null ? sd.Tech.Name : "1970s";
            d.DesignName = sd.Name;
            d.InletDiameter = sd.Diameter;
            d.Nozzle = sd.Nozzle;
            d.Fan.Diameter = sd.Diameter;
            d.Fan.Stages = sd.Kind == EngineKind.Turbofan ? 1 : 0;
            d.CoreInletDiameter = sd.Diameter / Math.Sqrt(1 + Math.Max(sd.Bpr, 0));
            d.Hpc.Stages = 8; d.Hpc.TipDiameter = d.CoreInletDiameter * 0.8;
            d.Hpt.Stages = 1; d.Hpt.TipDiameter = d.CoreInletDiameter * 0.88;
            d.Lpt.Stages = sd.Kind == EngineKind.Turbofan ? 3 : 2; d.Lpt.TipDiameter = d.CoreInletDiameter;
            d.Burner.ExitTemp = sd.T4;
            // The afterburner counts as enabled when the simple config has either an afterburner
            // fuel ratio or an exhaust temperature, matching HasAfterburner.
            d.Afterburner.Enabled = sd.AbFuelRatio > 0 || sd.TExhaust > 0;
            return d;
        }
        public double FlightAltitude()
        {
            // The editor evaluates at the design altitude. In flight, a part without a vessel
            // reads 0.
            return HighLogic.LoadedSceneIsEditor ? Design.DesignAlt : (part != null && part.vessel != null ? part.vessel.altitude : 0);
        }
        public double FlightMach()
        {
            return HighLogic.LoadedSceneIsEditor ? Design.DesignMach : (part != null && part.vessel != null ? part.vessel.mach : 0);
        }
        public void AttachPlume()
        {
            // Selects the plume design, creates the Waterfall wrapper once and syncs it. When
            // attached, it immediately applies the current afterburner state with T7 0.
            try
            {
                if (part == null) return;
                _plumeDesign = UseSimple ? MeshDesignFromSimple(SimpleCfg) : Design;
                if (_plumeDesign == null) return;
                if (_waterfall == null) _waterfall = new GaldeRoWaterfall();
                _waterfall.Sync(part, _plumeDesign, HasAfterburner());
                readPlume = _waterfall.Short();
                readPlumeScale = _waterfall.DescribeScaleText();
                if (_waterfall.Attached)
                {
                    UnityEngine.Debug.Log("[GaldeRo] 羽流 " + _waterfall.Describe() + "｜" + _waterfall.Diag());
                    AfterburnerPlumeTick(_abFrac, GaldeRo.Core.StockBridge.FloorInput(currentThrottle), 0);
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogError("[GaldeRo] AttachPlume 失败：" + e); }
        }
        public void AttachSound()
        {
            try
            {
                EngineDesignData d = UseSimple ? MeshDesignFromSimple(SimpleCfg) : Design;
                if (d == null || part == null) return;
                if (_sound == null) _sound = new GaldeRoSound();
                _sound.Attach(part, d);
                readSound = _sound.Status;
                if (!_sound.Attached) UnityEngine.Debug.LogWarning("[GaldeRo] 音效：" + readSound + "（素材没被 GameDatabase 找到？）");
            }
            catch (Exception e) { UnityEngine.Debug.LogError("[GaldeRo] AttachSound 失败：" + e); }
        }
        void OnDestroy()
        {
            // Unity teardown hook: detaches the engine sound so it does not outlive the part.
            try
            {
                if (_sound != null) { _sound.Detach(); _sound = null; }
            }
            catch (Exception) { }
        }
        void AfterburnerPlumeTick(double frac, double throttle, double t7)
        {
            if (_waterfall == null) return;
            try
            {
                // The afterburner shows above 0.02 fraction. Text bands are 1 dry, 2 partial and 3
                // above 0.98, and the plume texts are rewritten only when the band changes.
                bool ab = frac > 0.020 && HasAfterburner();
                _waterfall.SetLevel(ab ? frac : 0, throttle);
                _waterfall.SetHotState(t7);
                int state = !ab ? 1 : (frac > 0.98 ? 3 : 2); // 档位过界才改文字
                if (_plumeTextState != state) { _plumeTextState = state; readPlume = _waterfall.Short(); readPlumeScale = _waterfall.DescribeScaleText(); }
            }
            catch (Exception e) { UnityEngine.Debug.LogError("[GaldeRo] Waterfall 切换失败：" + e); }
        }
        void UpdatePlume(double throttle, double thrustN, PerformanceGrid.Sample s, double abFrac)
        {
            if (_waterfall != null && _waterfall.Attached)
            {
                // Layers burn only when ignited, not flamed out and over 1 N; the
                // throttle-dependent layer also needs throttle above 0.04. Surge phase is
                // normalised by 0.22 s, and intensity is 0.55 + 0.45 × peak risk, so 0.5 gives
                // 0.775.
                bool burning = EngineIgnited && !flameout && thrustN > 1;
                _waterfall.SetPlumeLayers(burning && throttle > 0.04, burning);
                AfterburnerPlumeTick(abFrac, throttle, s.T7);
                double durSec = System.Math.Max(0.05, 0.22);
                _waterfall.SetSurge(_surge.Active, _surge.Phase / durSec, _surge.Active ? System.Math.Min(1, 0.55 + 0.45 * _surge.PeakRisk) : 0);
                // The plume colour uses T7 when above 1 K, otherwise the design EGT.
                _waterfall.SetVisualState(s.T7 > 1 ? s.T7 : DpT5(), thrustN, DpThrust());
                readPlumeColor = _waterfall.VisualNote;
            }
        }
        void RefreshPartMeshIfNeeded()
        {
            if (part == null) return;
            try
            {
                // Compares the geometry signature of the active design with the last built one and
                // rebuilds when it changed or the visual is gone. Thrust transforms are refreshed
                // on every call.
                EngineDesignData fd = UseSimple ? MeshDesignFromSimple(SimpleCfg) : Design;
                if (fd == null) return;
                string sig = null;
                try { sig = GaldeRo.Core.RefreshStamps.EngineGeometry(fd); } catch { sig = null; }
                // 外形指纹变了，或者外形已经不在了，都要重建
                if (_meshSig != sig || part.FindModelTransform(GaldeRoMeshBuilder.VisualObjectName) == null)
                {
                    GaldeRoMeshBuilder.RefreshPartMesh(part, fd);
                    _meshSig = sig;
                }
                RefreshThrustTransforms(fd);
            }
            catch (Exception e) { UnityEngine.Debug.LogError("[GaldeRo] 生成外形失败：" + e); }
        }
        void RefreshThrustTransforms(EngineDesignData md)
        {
            // Replaces the stock thrust transform list with the single generated transform at
            // multiplier 1. If none is generated, the existing lists are kept.
            Transform t = GaldeRoMeshBuilder.EnsureThrustTransform(part, md);
            if (t == null) return;
            thrustTransforms = new List<Transform> { t };
            thrustTransformMultipliers = new List<float> { 1 };
        }
        // 编辑器里看同一艘船上有没有进气道；飞行里看有没有装上的进气道（发射台上不算缺）。
        public bool IntakeMissingNow()
        {
            // No part, or no vessel in flight, counts as not missing. In flight, missing means
            // RefreshIntake found no present install.
            if (part == null) return false;
            if (HighLogic.LoadedSceneIsEditor) return !EditorIntakeNearby();
            if (vessel == null) return false;
            if (HighLogic.LoadedSceneIsFlight && vessel.situation == Vessel.Situations.PRELAUNCH) return false;
            return _install == null;
        }
        // 编辑器里：同一艘船上挂着 GaldeRo 进气道或原版进气道就算有。结果缓存 30 帧。
        bool EditorIntakeNearby()
        {
            // Returns the cached answer while fewer than 30 frames have passed since the last
            // scan. Any exception during the scan counts as no intake.
            if (_editorIntake.HasValue && UnityEngine.Time.frameCount - _editorIntakeFrame < 30) return _editorIntake.Value;
            _editorIntakeFrame = UnityEngine.Time.frameCount;

            bool found = false;
            try
            {
                if (EditorLogic.fetch != null && EditorLogic.fetch.ship != null && EditorLogic.fetch.ship.Parts != null)
                {
                    var ship = EditorLogic.fetch.ship.Parts;
                    for (int i = 0; i < ship.Count && !found; i++)
                    {
                        Part p = ship[i];
                        if (p == null) continue;
                        if (p.FindModuleImplementing<ModuleGaldeRoIntake>() != null) { found = true; break; }
                        if (p.Modules == null) continue;
                        for (int j = 0; j < p.Modules.Count; j++) if (p.Modules[j] is ModuleResourceIntake) { found = true; break; }
                    }
                }
            }
            catch { found = false; }
            _editorIntake = found;
            return found;
        }
        public IntakeInstall RefreshIntake()
        {
            // Intake conditions come from the vessel in flight after launch and from the design
            // point otherwise. The stamp is stored first so CheckIntakeStamp compares against this
            // install, and only a present install is kept.
            if (part == null) { _install = null; _installStamp = null; return null; }
            double alt, mach;
            if (HighLogic.LoadedSceneIsFlight && vessel != null && vessel.situation != Vessel.Situations.PRELAUNCH)
            { alt = vessel.altitude; mach = vessel.mach; }
            else
            {
                alt = Design != null ? Design.DesignAlt : 0;
                mach = Design != null ? Design.DesignMach : 0;
            }
            _installStamp = IntakeLink.Stamp(part);
            IntakeInstall i = IntakeLink.For(part, Design != null ? Design.Tech : GaldeRo.Core.TechLevel.Get("1970s"), alt, mach);
            _install = i != null && i.Present ? i : null;
            return _install;
        }
        // 进气道装配变了（戳记不同）就标记性能图需要重建
        bool CheckIntakeStamp()
        {
            if (part == null || part.vessel == null) return false;
            // Only frames whose count is divisible by 30 are checked. Returning true makes
            // UpdateThrottle call EnsureReady.
            if (UnityEngine.Time.frameCount % 30 != 0) return false; // 没必要一拍就查
            string now = IntakeLink.Stamp(part);
            if (now != _installStamp) { _installStamp = now; GridDirty = true; return true; }
            return false;
        }
        public void RebuildGrid()
        {
 // Builds the Sampler for the active mode: cached grids in simple mode or in full mode without
 // realtime, otherwise a RealtimeSampler with no grid. The afterburner grid exists only on
 // afterburning engines.
 if (UseSimple)
            {
                // Missing or failed constants return early, leaving GridDirty set and the old
                // Sampler in place.
                if (SimpleConsts == null || !SimpleConsts.Ok) return;
                Grid = GaldeRo.Core.GridFactory.BuildSimpleCached(SimpleCfg, SimpleConsts, 0);
                GridAb = HasAfterburner() ? GaldeRo.Core.GridFactory.BuildSimpleCached(SimpleCfg, SimpleConsts, 1) : null;
                Sampler = new GaldeRo.Core.GridSampler(Grid, GridAb);
            }
            else if (UseRealtime)
            {
                if (Consts == null || !Consts.Ok) return;
                var rt = new GaldeRo.Core.RealtimeSampler(Design, Consts, install: _install);
                rt.Hz = RealtimeHz;
                Sampler = rt; Grid = null; GridAb = null;
            }
            else
            {
                if (Consts == null || !Consts.Ok) return;
                Grid = GaldeRo.Core.GridFactory.BuildCached(Design, Consts, 0, _install);
                GridAb = HasAfterburner() ? GaldeRo.Core.GridFactory.BuildCached(Design, Consts, 1, _install) : null;
                Sampler = new GaldeRo.Core.GridSampler(Grid, GridAb);
            }
            // Only a successful build clears the dirty flag and pushes the design point into the
            // stock fields.
            GridDirty = false;
            ApplyToStock();
        }
        public MassBreakdown Mass;
        public void RefreshMass()
        {
            var md = UseSimple ? MeshDesignFromSimple(SimpleCfg) : Design;
            Mass = GaldeRo.Core.MassCost.Estimate(md);
            readMass = (float)(Mass.TotalDry / 1000.0);
            readTwr = (float)Mass.ThrustToWeight;
            readCost = (float)Mass.Cost;
            UpdateAttachNodes(md);
            if (part != null) { try { part.UpdateMass(); } catch (Exception e) { UnityEngine.Debug.LogWarning("[GaldeRo] 质量没更新成，面板上的重量还是旧的：" + e.Message); } }
        }
        void UpdateAttachNodes(EngineDesignData d)
        {
            if (part == null || part.attachNodes == null || d == null) return;
            // Top and bottom nodes sit at plus and minus half the effective length, with length
            // floored at 0.4 m. A 3 m engine gives ±1.5 m; other nodes are left alone.
            float half = (float)(Math.Max(d.EffectiveLength, 0.4) * 0.5);
            for (int i = 0; i < part.attachNodes.Count; i++)
            {
                AttachNode n = part.attachNodes[i];
                if (n == null || n.id == null) continue;
                Vector3 p = n.position;
                if (n.id == "top") p.y = half; else if (n.id == "bottom") p.y = -half; else continue;
                n.position = p;
            }
        }
        public float GetModuleMass(float defaultMass, ModifierStagingSituation sit)
        {
            if (Mass == null) RefreshMass();
            if (Mass == null || Mass.TotalDry <= 1) return 0;
            return (float)(Mass.TotalDry / 1000.0 - defaultMass);
        }
        public ModifierChangeWhen GetModuleMassChangeWhen() { return ModifierChangeWhen.FIXED; }
        public float GetModuleCost(float defaultCost, ModifierStagingSituation sit)
        {
            if (Mass == null) RefreshMass();
            if (Mass == null || Mass.Cost <= 0) return 0;
            return (float)(Mass.Cost - defaultCost);
        }
        public ModifierChangeWhen GetModuleCostChangeWhen() { return ModifierChangeWhen.FIXED; }
        void SetIspCurve(double isp)
        {
            // NaN or values below 1 are clamped to 1. The curve is flat across both keys, so
            // ambient pressure never changes Isp.
            if (double.IsNaN(isp) || isp < 1) isp = 1;
            float ispF = (float)isp;
            // 只在显著变化（>0.1%）时才重建曲线，避免每帧分配
            if (_ispCurve != null && Math.Abs(_ispLast - ispF) < 0.001f * Math.Max(1f, Math.Abs(ispF))) return;
            _ispCurve = new FloatCurve();
            _ispCurve.Add(0f, ispF);
            _ispCurve.Add(2f, ispF);
            atmosphereCurve = _ispCurve;
            _ispLast = ispF;
        }
        void ApplyStockBridge(double thrustKN, double fuelTps, double throttle)
        {
            // Stock multipliers and atmosphere curves are neutralised and standard gravity is
            // fixed, so stock fuel draw and thrust follow only the bridge's flow and Isp. Instant
            // throttle keeps stock from adding its own spool lag on top of the model's.
            FuelBridge fb = StockBridge.Compute(thrustKN, fuelTps, throttle);
            maxFuelFlow = (float)fb.MaxFuelFlow; // 该档稳态燃油 t/s
            minFuelFlow = 0;                     // 油门最小流量输出为 0
            multFlow = 1; multIsp = 1; g = 9.80665f; // 原版的两个倍率中性化
            atmChangeFlow = false;
            realIsp = (float)fb.Isp;
            useAtmCurve = false; useAtmCurveIsp = false;
            useThrottleIspCurve = false;
            throttleUseAlternate = true; throttleMin = 0.02f;
            throttleInstant = true;
            throttleInstantShutdown = false;
            SetIspCurve(fb.Isp);
        }
        void ApplyToStock()
        {
            // Pushes the design point into the stock limits and readouts. A zero design thrust
            // leaves maxThrust at 1 kN.
            if (!DesignOk()) return;
            double thr = DpThrust();
            maxThrust = (float)(thr > 0 ? thr / 1000.0 : 1.0);
            minThrust = 0f;
            ApplyStockBridge(thr / 1000.0, DpFuelFlow() / 1000.0, 1);
            readOpr = (float)DpOpr(); readBpr = (float)DpBpr(); readThrust = (float)(thr / 1000.0);
            readSfc = (float)DpSfc(); readMassFlow = (float)DpMdot(); readFuelFlow = (float)DpFuelFlow();
        }
        public SimpleConstants SimpleConsts;
        public SimpleResult SimplePoint;
        public bool UseSimple;
        /// <summary>
        /// Each design-point accessor reads the active mode's result and returns 0 when it has not
        /// been solved.
        /// </summary>
        public double DpThrust() { return UseSimple ? (SimplePoint != null ? SimplePoint.Thrust : 0) : (DesignPoint != null ? DesignPoint.Thrust : 0); }
        public double DpSfc() { return UseSimple ? (SimplePoint != null ? SimplePoint.Sfc : 0) : (DesignPoint != null ? DesignPoint.Sfc : 0); }
        public double DpOpr() { return UseSimple ? (SimplePoint != null ? SimplePoint.Opr : 0) : (DesignPoint != null ? DesignPoint.Opr : 0); }
        public double DpBpr() { return UseSimple ? (SimplePoint != null ? SimplePoint.Bpr : 0) : (DesignPoint != null ? DesignPoint.Bpr : 0); }
        public double DpMdot() { return UseSimple ? (SimplePoint != null ? SimplePoint.MdotAir : 0) : (DesignPoint != null ? DesignPoint.MdotAir : 0); }
        public double DpFuelFlow() { return UseSimple ? (SimplePoint != null ? SimplePoint.FuelFlow : 0) : (DesignPoint != null ? DesignPoint.FuelFlow : 0); }
        public double DpT5() { return UseSimple ? (SimplePoint != null ? SimplePoint.T5 : 0) : (DesignPoint != null ? DesignPoint.T5 : 0); }
        public double DpT7() { return UseSimple ? (SimplePoint != null ? SimplePoint.T7 : 0) : (DesignPoint != null ? DesignPoint.T7 : 0); }
        /// <summary>
        /// In full mode the spool speeds come from the design point's Spool table by label, with 0
        /// when the label is absent.
        /// </summary>
        public double DpN1() { return UseSimple ? (SimplePoint != null ? SimplePoint.N1Pct : 0) : Spool("N1%"); }
        public double DpN2() { return UseSimple ? (SimplePoint != null ? SimplePoint.N2Pct : 0) : Spool("N2%"); }
        public string FirstError() {
            // Order: an unsolved point, then the first solver error, then the failed finding with
            // the largest absolute margin. For example, margins -0.3 and 0.1 name the first; an
            // empty string means nothing failed.
            if (UseSimple) { if (SimplePoint == null) return GaldeRo.Core.Loc.T("设计点没算出来", "design point not solved"); if (SimplePoint.Errors.Count > 0) return SimplePoint.Errors[0]; }
            else { if (DesignPoint == null) return GaldeRo.Core.Loc.T("设计点没算出来", "design point not solved"); if (DesignPoint.Errors.Count > 0) return DesignPoint.Errors[0]; }
            // 判据不合格时，报偏离最大的那条不合格项
            CheckReport rep = LastReport;
            if (rep != null && !rep.Ok)
            {
                string named = "";
                double bestFrac = -1;
                List<Finding> fs = rep.Findings;
                for (int i = 0; i < fs.Count; i++)
                {
                    Finding f = fs[i];
                    if (f == null || f.LevelValue != "FAIL") continue;
                    double frac = System.Math.Abs(f.MarginFrac);
                    if (frac > bestFrac) { bestFrac = frac; named = f.Message; }
                }
                if (!string.IsNullOrEmpty(named)) return named;
            }
            return "";
        }
        void SetState(string s) { if (readState != s) readState = s; }
        double WindmillArea() { return WindmillArea(_plumeDesign != null ? _plumeDesign : Design); }
        internal static double WindmillArea(EngineDesignData fd)
        {
            if (fd == null) return 0;
            double r = GaldeRoMeshBuilder.InletRadius(fd);
            return Math.PI * r * r;
        }
        // 风车阻力（停车后气流带动压气机转），沿来流反方向作用
        void ApplyWindmillDrag()
        {
            // Skipped when drag is 1 N or less or speed is below 1 m/s. DragN/1000 turns newtons
            // into kilonewtons along the reversed surface velocity, so 2000 N becomes 2 kN.
            if (!_windmill.Valid || _windmill.DragN <= 1) return;
            if (part == null || vessel == null) return;
            Vector3d v = vessel.GetSrfVelocity();
            double speed = v.magnitude;
            if (speed < 1) return;
            Vector3d force = -v * (_windmill.DragN / 1000.0 / speed);
            part.AddForce(force);
        }
        public bool HasAfterburner()
        {
            // Simple mode infers an afterburner from a fuel ratio or exhaust temperature; full
            // mode uses the design flag.
            return UseSimple ? (SimpleCfg != null && (SimpleCfg.AbFuelRatio > 0 || SimpleCfg.TExhaust > 0)) : (Design != null && Design.Afterburner.Enabled);
        }
        double Spool(string label)
        {
            if (DesignPoint == null || DesignPoint.Spool == null) return 0;
            double v;
            return DesignPoint.Spool.TryGetValue(label, out v) ? v : 0;
        }
        void RefreshConvertedSpeed()
        {
            // Corrected speed is spool percent over √θ with θ = ISA temperature / 288.15, floored
            // at 0.6. At 11 km, θ ≈ 0.752, so 95% gives about 1.10; failures give 1.
            if (vessel == null) { _ncVis = 1; return; }
            double pp, tt;
            try { Gas.Isa(vessel.altitude, out pp, out tt); } catch (Exception) { _ncVis = 1; return; }
            double theta = tt > 0 ? Math.Max(tt / 288.15, 0.6) : 1;
            double nc = _lastNPct / 100.0 / Math.Sqrt(theta);
            if (double.IsNaN(nc) || double.IsInfinity(nc) || nc < 0) nc = 1;
            _ncVis = nc;
        }
        // 时间常数
        public const double VectorTau = 0.28;
        public const double PetalTau = 0.15;
        public const double InputTau = 0.3;
        public const double OutputTau = 0.08;
        void PruneStockPaw()
        {
            string[] names = StockPawKeys;
            if (Fields == null) return;
            for (int i = 0; i < names.Length; i++)
            {
                var f = Fields[names[i]];
                if (f != null) { f.guiActive = false; f.guiActiveEditor = false; }
            }
        }
        public void EnsureReady()
        {
            // 先刷新进气道安装，再算性能图
            RefreshIntake();
            // Simple mode re-solves when its constants are missing or the grid is dirty. Any
            // re-solve drops the old grid, and the dirty flag stays set only if the constants
            // failed.
            if (UseSimple)
            {
                if (SimpleCfg == null) SimpleCfg = new SimpleDesign();
                SimpleCfg.Normalize();
                if (SimpleConsts == null || GridDirty)
                {
                    SimplePoint = GaldeRo.Core.Simple.DesignPoint(SimpleCfg);
                    SimpleConsts = GaldeRo.Core.Simple.DesignConstants(SimpleCfg);
                    Grid = null; // 换设计＝换工作点范围，旧性能图一定作废
                    GridDirty = SimpleConsts == null || !SimpleConsts.Ok;
                }
            }
            else if (Consts == null || GridDirty)
            {
                // Full mode solves the design point and constants with the current intake install.
                // A failed solve keeps GridDirty set, so RebuildGrid does not build from bad
                // constants.
                RefreshIntake();
                DesignPoint = GaldeRo.Core.Cycle.SolveDesignPoint(Design, _install);
                Consts = GaldeRo.Core.OffDesign.DeriveDesignConstants(Design, _install);
                Grid = null;
                GridDirty = Consts == null || !Consts.Ok;
            }
            // In realtime mode Grid is always null, so each call with autoRebuild builds a new
            // sampler.
            if (Grid == null || Sampler == null)
            {
                if (autoRebuild) RebuildGrid();
            }
            try { LastReport = EvaluateReport(); } catch (Exception e) { UnityEngine.Debug.LogError("[GaldeRo] 判据失败：" + e.Message); }
            RefreshMass();
            SyncSpeedFields();
            if (part != null)
            {
                RefreshPartMeshIfNeeded();
                AttachPlume();
                AttachSound();
            }
        }
        // 按轴数显示 N1/N2/N3
        void SyncSpeedFields()
        {
            // Shaft count is 1 in simple mode, or 2 for a simple turbofan. N2 shows from two
            // shafts, N3 from three and only in flight, and unused speed readouts are zeroed.
            int shafts = 1;
            try { shafts = UseSimple ? 1 : Math.Max(Design.ShaftCount, 1); if (UseSimple && SimpleCfg != null && SimpleCfg.Kind == EngineKind.Turbofan) shafts = 2; }
            catch { shafts = 1; }
            var n1 = Fields["readN1"]; var n2 = Fields["readN2"]; var n3 = Fields["readN3"];
            if (n1 != null) { n1.guiActive = true; n1.guiActiveEditor = true; }
            if (n2 != null) { n2.guiActive = shafts >= 2; n2.guiActiveEditor = shafts >= 2; }
            if (n3 != null) { n3.guiActive = shafts >= 3; n3.guiActiveEditor = false; }
            if (shafts < 2) { readN2 = 0; readN3 = 0; return; }
            if (shafts < 3) readN3 = 0;
        }
        public bool DesignOk()
        {
            // Requires a solved, OK design point. A missing report counts as passing, but a
            // present one must be OK.
            bool basic = UseSimple ? (SimplePoint != null && SimplePoint.Ok) : (DesignPoint != null && DesignPoint.Ok);
            if (!basic) return false;
            CheckReport rep = LastReport;
            if (rep == null) return true;
            return rep.Ok;
        }
        /// <summary>
        /// Unlike DesignOk, this ignores the criteria report, so a design that fails criteria can
        /// still run with a derate.
        /// </summary>
        public bool SolverOk() { return UseSimple ? (SimplePoint != null && SimplePoint.Ok) : (DesignPoint != null && DesignPoint.Ok); }
        void UpdateVectoring(double dt, double throttle, double abFrac)
        {
            EngineDesignData vd = _plumeDesign != null ? _plumeDesign : Design;
            if (vd == null) return;
            RefreshConvertedSpeed();
            // 喷口张角
            double openNow = NozzleVisual.OpenFor(GaldeRoMeshBuilder.NozzleExitRadius(vd), ConvertedSpeedNow, abFrac, vd.Nozzle == NozzleKind.ConvergingDiverging, vd.Nozzle != NozzleKind.Converging, vd.PetalLengthFrac);
            float openFiltered = (float)_lagPetal.Step(openNow, dt, PetalTau);
            _petalOpen = openFiltered;
            // The gimbal limit is clamped to 0–25°. Vectoring is active only with a vectoring,
            // non-converging nozzle, a lit engine, a vessel and a limit above 0.05°; otherwise
            // zero input is fed to the command.
            float maxDeg = (float)Math.Max(0, Math.Min(25, vd.GimbalMaxDeg));
            bool active = vd.ThrustVectoring && vd.Nozzle != NozzleKind.Converging && EngineIgnited && !flameout && vessel != null && maxDeg > 0.05f;
            float ctrlPitch = 0f, ctrlYaw = 0f, ctrlRoll = 0f;
            if (active)
            {
                FlightCtrlState ctrl = vessel.ctrlState;
                ctrlPitch = ctrl.pitch; ctrlYaw = ctrl.yaw; ctrlRoll = ctrl.roll;
            }
            _vecCmd.Step(ctrlPitch, ctrlYaw, ctrlRoll, dt, vd.VectorPitch, vd.VectorYaw, vd.VectorRoll);
            var thrustXform = thrustTransforms != null && thrustTransforms.Count > 0 ? thrustTransforms[0] : null;
            if (thrustXform == null) return;
            GaldeRo.Core.Vec3 partUp = ToVec(part.transform.up);
            GaldeRo.Core.Vec3 com = vessel != null ? ToVec(thrustXform.position - vessel.CoM) : GaldeRo.Core.Vec3.Zero;
            GaldeRo.Core.Vec3 armR = vessel != null ? ToVec(vessel.ReferenceTransform.right) : new GaldeRo.Core.Vec3(1, 0, 0);
            GaldeRo.Core.Vec3 armU = vessel != null ? ToVec(vessel.ReferenceTransform.up) : new GaldeRo.Core.Vec3(0, 1, 0);
            double angleDeg;
            GaldeRo.Core.Vec3 worldThrust = GaldeRo.Core.ThrustVector.Direction(partUp, com, armR, armU, _vecCmd.Pitch, _vecCmd.Yaw, _vecCmd.Roll, true, true, true, maxDeg, out angleDeg);
            _vecAngleDeg = angleDeg;
            // The axis the control input asks torque about, compared with the actual thrust torque
            // to flag a wrong torque axis.
            GaldeRo.Core.Vec3 ctrlDir = (armR * (-_vecCmd.Pitch) + armU * (-_vecCmd.Yaw) + partUp * _vecCmd.Roll).Normalized;
            double torqueAlign = GaldeRo.Core.ThrustVector.TorqueAlign(com, partUp, worldThrust, ctrlDir);
            Vector3 tv = ToV3(worldThrust);
            GaldeRoMeshBuilder.SetThrustDirection(thrustXform, tv);
            Vector3 local = part.transform.InverseTransformDirection(tv);
            // Both Asin inputs are clamped to [-1, 1] against float overshoot. 57.2957… converts radians to degrees.
            double yawSin = Math.Max(-1, Math.Min(1, local.x));
            float pvNow = (float)(-Math.Asin(Math.Max(-1, Math.Min(1, local.z))) * 57.29577951308232);
            float yvNow = (float)(Math.Asin(yawSin) * 57.29577951308232);
            _vecPitch = (float)_lagVecP.Step(pvNow, dt, VectorTau);
            _vecYaw = (float)_lagVecY.Step(yvNow, dt, VectorTau);
            GaldeRoMeshBuilder.UpdatePetals(part, vd, _petalOpen, _vecPitch, _vecYaw);
            if (!vd.ThrustVectoring) { readVector = GaldeRo.Core.Loc.T("固定", "fixed"); }
            else if (vd.Nozzle == NozzleKind.Converging) { readVector = GaldeRo.Core.Loc.T("收敛喷管不可偏", "converging nozzle cannot vector"); }
            else if (!vd.VectorPitch && !vd.VectorYaw && !vd.VectorRoll) { readVector = GaldeRo.Core.Loc.T("三轴都关", "all three axes off"); }
            else if (!active) { readVector = GaldeRo.Core.Loc.T("待机", "idle"); }
            else
            {
                GaldeRo.Core.Vec3 partR;
                bool rollOk = false;
                // Roll needs a lever arm: the part of the CoM offset perpendicular to the engine
                // axis must exceed 0.02.
                if (vd.VectorRoll) { partR = com - partUp * GaldeRo.Core.Vec3.Dot(com, partUp); rollOk = partR.Length > 0.02; }
                // Deflection under 0.05° counts as deadband; above it, torque alignment under 0.5
                // is reported as pushing about the wrong axis.
                bool inDead = _vecAngleDeg < 0.05;
                bool nearZero = _vecAngleDeg > 0.05 && torqueAlign < 0.5;
                readVector = string.Format("{0:F1}° / {1:F1}°{2}{3}{4}", _vecPitch, _vecYaw, vd.VectorRoll ? (rollOk ? GaldeRo.Core.Loc.T("｜滚转", " | roll") : GaldeRo.Core.Loc.T("｜滚转无力臂", " | roll has no lever arm")) : "", inDead ? GaldeRo.Core.Loc.T("（指令在死区内）", " (command inside deadband)") : "", nearZero ? GaldeRo.Core.Loc.T("｜使劲的方向不对", " | wrong torque axis") : "");
            }
        }
        /// <summary>
        /// Converts between Unity float vectors and the core library's vector type.
        /// </summary>
        static GaldeRo.Core.Vec3 ToVec(Vector3 v) { return new GaldeRo.Core.Vec3(v.x, v.y, v.z); }
        static Vector3 ToV3(GaldeRo.Core.Vec3 v) { return new Vector3((float)v.X, (float)v.Y, (float)v.Z); }
        /// <summary>
        /// Stock engine fields hidden from the part menu, so only the GaldeRo readouts show.
        /// </summary>
        public static readonly string[] StockPawKeys = { "fuelFlowGui", "realIsp", "status", "throttleSetting", "currentThrottle", "thrustPercentage", "upgradedThrustPercentage", "finalThrust", "independentThrottle", "independentThrottlePercentage" };
    }
}
