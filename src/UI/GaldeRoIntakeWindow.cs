/*
 * Draws an IMGUI window for editing and inspecting one intake part in the editor or in flight.
 * Open creates a single persistent window object and binds it to a part. Bind clones the part's
 * spec into _edit, and every control then changes that copy. ApplyToTarget, SyncLiveShape (editor
 * only, when the shape fingerprint changes) or ApplyToSameModel write the copy back to parts. The
 * design page edits the cross-section profile through SyncProfile, which checks the profile before
 * accepting it into _edit. The readout page runs IntakeSolver.SolvePart on the unapplied _edit, at
 * sea level, across a Mach sweep, and at the live flight condition.
 */
using System;
using GaldeRo.Core;
using GaldeRo.KSP;
using UnityEngine;

namespace GaldeRo.UI
{
    /// <summary>进气道设计器控件：改模型、改出口面、看整条进气道的状态。</summary>
    [KSPAddon(KSPAddon.Startup.FlightAndEditor, false)]
    public class GaldeRoIntakeWindow : MonoBehaviour
    {
        /// <summary>
        /// Window position and size; OnGUI clamps it back on screen after each layout pass.
        /// </summary>
        private Rect _rect = new Rect(230, 90, 720, 680);
        /// <summary>
        /// The part being edited; Update hides the window once this or its part is gone.
        /// </summary>
        private ModuleGaldeRoIntake _target;
        /// <summary>
        /// Working copy of the spec; the part only sees it through ApplyToTarget, SyncLiveShape or
        /// ApplyToSameModel.
        /// </summary>
        private IntakeSpec _edit;
        private string _status = "";
        private Vector2 _scroll;
        /// <summary>0 = 设计；1 = 读数（派生数 / 海平面包线 / 装机情况）。</summary>
        private int _page;
        /// <summary>
        /// Duct length kept beside the spec; SyncProfile overwrites it with the profile's measured
        /// length whenever a profile passes validation.
        /// </summary>
        private double _editLength = 1.2;
        private bool _liveShape = true;
        /// <summary>
        /// Fingerprint of the shape-relevant inputs last pushed to the part; an empty value forces
        /// the next live sync to reapply.
        /// </summary>
        private string _shapeStamp = "";
        private readonly IntakeProfileView _view = new IntakeProfileView();
        /// <summary>
        /// Fixed id so GUILayout.Window keeps the same window state from frame to frame.
        /// </summary>
        private const int WindowId = 19025;
        private static GaldeRoIntakeWindow _instance;

        /// <summary>海平面全包线上也看几个马赫点，让玩家知道最坏情况。</summary>
        private static readonly double[] ProbeMachs = { 0.0, 0.6, 0.9, 1.2, 1.6, 2.0 };

        /// <summary>
        /// Reuses one window for every part: the first call creates a GameObject that survives
        /// scene loads, and later calls only rebind it to the new target.
        /// </summary>
        public static void Open(ModuleGaldeRoIntake target)
        {
            if (_instance == null)
            {
                var go = new GameObject("GaldeRoIntakeWindow");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<GaldeRoIntakeWindow>();
            }
            _instance.Bind(target);
        }

        private bool _visible;

        private void Bind(ModuleGaldeRoIntake target)
        {
            _target = target;
            // Clones the spec so that edits stay off the part until applied; with no target or no
            // spec, editing starts from a fresh IntakeSpec.
            _edit = target != null && target.Spec != null ? target.Spec.Clone() : new IntakeSpec();
            // 型线上没有的量跟着零件存：长度。
            _editLength = target != null && target.length > 0.05 ? target.length : 1.2;
            // 清空外形指纹，打开时重算一次。
            _shapeStamp = "";
            _visible = true;
        }

        private void Update()
        {
            // Unity's overloaded null check also catches a destroyed part, so deleting the part in
            // the editor quietly hides the window.
            if (_target == null || _target.part == null)
            {
                _visible = false;
            }
        }

        private void OnGUI()
        {
            if (!_visible || _target == null)
            {
                return;
            }
            if (!HighLogic.LoadedSceneIsEditor && !HighLogic.LoadedSceneIsFlight)
            {
                return;
            }
            // Draws only when a target is bound and the scene is the editor or flight; the game
            // skin is used when available, otherwise Unity's default.
            _rect = GUILayout.Window(WindowId, _rect, Draw,
                Loc.T("GaldeRo · 进气道设计器", "GaldeRo · Intake Designer"),
                HighLogic.Skin != null ? HighLogic.Skin.window : GUI.skin.window,
                GUILayout.MinWidth(640));
            // 窗口被拖出屏幕就关不掉了。
            _rect.x = Mathf.Clamp(_rect.x, 0, Mathf.Max(0, Screen.width - _rect.width));
            _rect.y = Mathf.Clamp(_rect.y, 0, Mathf.Max(0, Screen.height - _rect.height));
        }

        private void Draw(int id)
        {
            // s is the same object as _edit, so every slider written through s edits the working
            // copy directly.
            var s = _edit;
            var tech = _target.Tech;
            GUILayout.BeginVertical();
            _scroll = GUILayout.BeginScrollView(_scroll, false, false, GUILayout.ExpandHeight(true));
            Row(string.Format(Loc.T("零件：{0}｜技术代 {1}｜出口 Ø{2:F2} m", "Part: {0} | era {1} | exit Ø{2:F2} m"), _target.DisplayName, _target.techName, _target.FaceDiameter));
            // The recovery model is forced to the shock model on every frame, whatever the spec
            // held before.
            s.Model = RecoveryModel.Shock;
            if (_edit.Shape != null && _edit.Shape.Sections.Count >= 2)
            {
                Row(string.Format(Loc.T("  几何来自型线（压缩角 {0:F1}°、{1} 级、弯曲 {2:F1}°），不选型式",
                        "  Geometry comes from the profile (compression {0:F1}°, {1} stages, bend {2:F1}°) — no type to choose"),
                    _edit.Shape.CompressionDeg, _edit.Shape.CompressionStages, _edit.Shape.BendDeg));
            }
            else
            {
                Row(Loc.T("  还没有型线：下面按老口径兜底，建了型线之后这几项全部由型线量出来",
                    "  No profile yet: the numbers below use the legacy formula; once you build a profile every one of them is measured from it"));
            }
            // 激波角与最大偏转角随马赫变化。
            double designMach = Intake.DesignMachOf(s);
            Row(string.Format(Loc.T("  真激波（设计 M{0:F2}）：M2 的 θmax {1:F1}°、M1.5 只有 {2:F1}°，超过压缩角就脱体（恢复按正激波算）",
                    "  Real shocks (design M{0:F2}): θmax is {1:F1}° at M2 but only {2:F1}° at M1.5; past that ramp angle the shock detaches and recovery falls back to a normal shock"),
                designMach, Shock.MaxDeflectionDeg(2.0), Shock.MaxDeflectionDeg(1.5)));
            GUILayout.Space(4);
            // 设计 / 读数 分开两页。
            GUILayout.BeginHorizontal();
            // A toggle returns true while it is selected, so the extra _page test makes only an
            // actual page switch reset the scroll position.
            if (GUILayout.Toggle(_page == 0, Loc.T("设计", "Design"), GUI.skin.button, GUILayout.Width(72)) && _page != 0)
            {
                _page = 0;
                _scroll = Vector2.zero;
            }
            if (GUILayout.Toggle(_page == 1, Loc.T("读数", "Readouts"), GUI.skin.button, GUILayout.Width(72)) && _page != 1)
            {
                _page = 1;
                _scroll = Vector2.zero;
            }
            GUILayout.Label(_page == 0
                    ? Loc.T("改型线、中心体、机构与出口", "Profile, centre body, mechanism and exit")
                    : Loc.T("算出来的数、海平面包线与装机情况", "Computed numbers, sea-level envelope and the craft"),
                GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
            GUILayout.Space(2);
            if (_page == 0)
            {
                GUILayout.Space(6);
                Row(Loc.T("—— 型线：截面摆在哪儿 ——", "— Profile: where the sections sit —"));
                Row(Loc.T("拖中心改偏移｜横向拖改轴向｜边缘点横着拖改倾角（能做出斜的进气口）｜Shift 微调；截面长什么样，在「编辑截面轮廓」窗口里改",
                    "Drag the centre to offset it | drag sideways to move it axially | drag an edge dot sideways to tilt the section (that is how you build a slanted intake) | hold Shift for fine steps. The shape of a section is edited in its own section-outline window"));
                // Builds a default profile if the spec has fewer than two sections, so the code
                // below can index Sections safely.
                EnsureProfile();
                var p = _edit.Shape;
                if (p != null)
                {
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button(_view.TopView ? Loc.T("看侧视", "Side view") : Loc.T("看俯视", "Top view"), GUILayout.Width(78)))
                    {
                        _view.TopView = !_view.TopView;
                    }
                    if (GUILayout.Button(Loc.T("加截面", "Add"), GUILayout.Width(66)))
                    {
                        AddSection(p);
                    }
                    bool canDelete = p.Sections.Count > 2;
                    // The button is always drawn; a click only deletes while more than two
                    // sections remain.
                    if (GUILayout.Button(Loc.T("删截面", "Delete"), GUILayout.Width(66)) && canDelete)
                    {
                        DeleteSection(p);
                        SyncProfile(p);
                    }
                    if (GUILayout.Button(Loc.T("重置型线", "Reset"), GUILayout.Width(76)))
                    {
                        // Reset builds a default profile at least 0.4 m long, with the capture
                        // diameter from CaptureBase, and selects the first section.
                        _edit.Shape = IntakeProfile.Default(Math.Max(_editLength, 0.4), CaptureBase());
                        p = _edit.Shape;
                        _view.Selected = 0;
                        SyncProfile(p);
                    }
                    GUILayout.Label(Loc.T("选中哪段就编辑哪段", "Whichever section is selected is the one you edit"), GUILayout.ExpandWidth(true));
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button(Loc.T("打开型线骨架窗口…", "Open profile window…"), GUILayout.Width(280)))
                    {
                        // The selection may be stale after deletes, so it is clamped into range
                        // before it is handed to the profile window.
                        int sel = Mathf.Clamp(_view.Selected, 0, p.Sections.Count - 1);
                        var prof = p;
                        // The callbacks re-sync the profile after edits, report whether this
                        // profile object is still the one being edited, and mirror the profile
                        // window's selection back into this view.
                        GaldeRoProfileWindow.Open(prof, sel, () => { SyncProfile(prof); }, () => _edit.Shape == prof, i => { _view.Selected = i; });
                    }
                    GUILayout.Label(GaldeRoProfileWindow.IsOpenFor(p)
                        ? Loc.T("（窗口已开，拖完回来看读数）", "(window open — come back here for the readouts when you are done)")
                        : Loc.T("（还没开）", "(not open)"), GUILayout.ExpandWidth(true));
                    GUILayout.EndHorizontal();
                    // The clamped index e drives both the section label and the outline editor, so
                    // a stale selection never indexes past the list.
                    int e = Mathf.Clamp(_view.Selected, 0, p.Sections.Count - 1);
                    var es = p.Sections[e];
                    GUILayout.Space(6);
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button(Loc.T("‹ 上一段", "‹ Prev"), GUILayout.Width(70)))
                    {
                        _view.Selected = Mathf.Clamp(_view.Selected - 1, 0, p.Sections.Count - 1);
                        _view.MarkDirty();
                    }
                    if (GUILayout.Button(Loc.T("下一段 ›", "Next ›"), GUILayout.Width(70)))
                    {
                        _view.Selected = Mathf.Clamp(_view.Selected + 1, 0, p.Sections.Count - 1);
                        _view.MarkDirty();
                    }
                    if (GUILayout.Button(string.Format(Loc.T("编辑截面 {0}/{1} 的轮廓…", "Edit outline of section {0}/{1}…"), e + 1, p.Sections.Count), GUILayout.Width(170)))
                    {
                        int sidx = e;
                        var prof = p;
                        // The section window gets the same re-sync callback and the same "still
                        // current" test as the profile window.
                        GaldeRoSectionWindow.Open(prof, sidx, () => { SyncProfile(prof); }, () => _edit.Shape == prof);
                    }
                    GUILayout.Label(string.Format(Loc.T("（宽 {0:F3} × 高 {1:F3} m，中心 {2:F3}, {3:F3}）", "(w {0:F3} × h {1:F3} m, centre {2:F3}, {3:F3})"), es.Width, es.Height, es.OffsetZ, es.OffsetY));
                    GUILayout.EndHorizontal();
                    // Throat and exit areas are turned into equivalent circle diameters, d =
                    // 2·sqrt(A/π), with the area floored at 1e-9 so an empty section gives about
                    // zero instead of NaN; for example, 0.283 m² gives Ø0.60.
                    Row(string.Format(Loc.T("  量出来：捕获 Ø{0:F2} → 喉道 Ø{1:F2}（比 {2:F2}）→ 出口 Ø{3:F2}｜轴长 {4:F2} m",
                            "  Measured: capture Ø{0:F2} → throat Ø{1:F2} (ratio {2:F2}) → exit Ø{3:F2} | length {4:F2} m"),
                        p.EquivalentCaptureDiameter, 2.0 * Math.Sqrt(Math.Max(p.ThroatArea, 1e-9) / Math.PI), p.ThroatRatio,
                        2.0 * Math.Sqrt(Math.Max(p.ExitArea, 1e-9) / Math.PI), p.Length));
                    Row(string.Format(Loc.T("  压缩角 {0:F1}°（{1} 级）｜弯曲 {2:F1}°｜湿面积 {3:F2} m²\n{4}",
                            "  Compression {0:F1}° ({1} stages) | bend {2:F1}° | wetted area {3:F2} m²\n{4}"),
                        p.CompressionDeg, p.CompressionStages, p.BendDeg, p.WettedArea,
                        p.HasSpinner ? string.Format(Loc.T("中心体 L{0:F2} m、半锥 {1:F1}°", "centre body L{0:F2} m, half-cone {1:F1}°"), p.SpinnerLength, p.SpinnerHalfAngleDeg) : Loc.T("无中心体", "no centre body")));
                    GUILayout.BeginHorizontal();
                    // The sliders write straight into the profile's fields; the SyncProfile call
                    // below then checks the profile and accepts it on every frame.
                    Slider(Loc.T("中心体长度 m", "Cone length m"), 0.0, 3.0, ref p.SpinnerLength, "F2",
                        Loc.T("（0 = 没有中心体）", "(0 = no centre body)"));
                    Slider(Loc.T("中心体半锥 °", "Cone angle °"), 2.0, 30.0, ref p.SpinnerHalfAngleDeg, "F1",
                        Loc.T("（锥面压缩角，进激波模型）", "(the cone ramp angle the shock model uses)"));
                    GUILayout.EndHorizontal();
                    Slider(Loc.T("锥尖前伸 m", "Tip offset m"), -0.5, 0.5, ref p.SpinnerTipX, "F2",
                        Loc.T("（相对第一个截面，正=往前伸；只改外形）", "(from the first section, positive = forward; outline only)"));
                    // Runs every frame on the design page, so each section is made
                    // counter-clockwise and the profile is validated even when nothing changed.
                    SyncProfile(p);
                }
                GUILayout.Space(6);
                // Bleed fraction and lip radius are spec fields, so they only reach the part on
                // Apply or through the live sync.
                Slider(Loc.T("抽气比例", "Bleed fraction"), 0.0, 0.15, ref s.BleedFrac, "F3", Loc.T("（送给座舱/冷却，直接少这些流量）", "(bled to cabin or cooling — that much less air through the engine)"));
                Slider(Loc.T("唇口半径 m", "Lip radius m"), 0.0, 0.2, ref s.LipRadius, "F3", Loc.T("（0 = 按捕获口径自动；只影响外形与超声速钝唇）", "(0 = automatic from the capture diameter; changes the outline and the blunt supersonic lip only)"));
                if (s.Kind == IntakeKind.Cone || s.Kind == IntakeKind.Ramp)
                {
                    // The slider edits a local copy that is written back to the spec right after.
                    double tip = s.ConeTipShift;
                    Slider(Loc.T("锥尖位置", "Cone tip"), -0.25, 0.25, ref tip, "P0", Loc.T("（占长度，正 = 伸出唇口；只改外形，不改流量）", "(of length, positive = ahead of the lip; outline only, no flow change)"));
                    s.ConeTipShift = tip;
                }
                // The before/after pair catches the frame on which the toggle flips, so the
                // mechanism change is applied immediately, including to symmetry copies, instead
                // of waiting for Apply.
                bool variableBefore = s.VariableGeometry;
                GUILayout.BeginHorizontal();
                bool variableAfter = GUILayout.Toggle(variableBefore, Loc.T(" 可调中心锥", " Variable cone"), GUILayout.Width(300));
                GUILayout.EndHorizontal();
                // 机构开关一变就立刻应用到零件和对称副本上。
                if (variableAfter != variableBefore)
                {
                    s.VariableGeometry = variableAfter;
                    ApplyToTarget();
                }
                if (s.VariableGeometry)
                {
                    // In the editor, or without a vessel, Mach is 0, so the throat factor shown is
                    // the one for standing still.
                    double mach = _target != null && _target.vessel != null ? _target.vessel.mach : 0;
                    double throat = Intake.ThroatFactor(s, mach);
                    Row(string.Format(Loc.T("  当前 M{0:F2}：喉道收到 {1:P0}（M{2:F1} 开始作动、M{3:F1} 走完全行程）",
                            "  At M{0:F2}: throat narrowed to {1:P0} (starts moving at M{2:F1}, full travel at M{3:F1})"),
                        mach, throat, 1.2, 2.6));
                }
                GUILayout.BeginHorizontal();
                _liveShape = GUILayout.Toggle(_liveShape, Loc.T(" 边调边看", " Live shape"), GUILayout.Width(240));
                GUILayout.EndHorizontal();
                GUILayout.Space(6);
                Row(Loc.T("出口（发动机面）", "Exit (engine face)"));
                // The exit diameter is edited on the part itself, not in _edit, so it takes effect
                // at once and Revert does not restore it.
                Slider(Loc.T("出口直径 m", "Exit diameter m"), 0.0, 3.0, ref _target.exitDiameter, "F2", Loc.T("（0 = 按自己的喉道）", "(0 = derived from its own throat)"));
            }
            else
            {
            GUILayout.Space(2);
                // Angles of attack and sideslip are read from the part's resolved spec, which
                // reflects what was last applied rather than the unapplied edits.
                var r = _target != null ? _target.ResolvedSpec : s;
                Row(string.Format(Loc.T("  迎面马赫按喉道/发动机面面积比反解、迎角 {0:F1}° 侧滑 {1:F1}° 由飞行状态给（{2}）——这三项不在这里设",
                        "  Face Mach is back-solved from the throat / engine-face area ratio, AoA {0:F1}° and sideslip {1:F1}° come from the flight state ({2}) — none of the three is set here"),
                    r.AlphaDeg, r.BetaDeg,
                    _target != null && _target.vessel != null ? Loc.T("飞行状态实时", "live from the flight state") : Loc.T("地面 0°", "0° on the ground")));
                GUILayout.Space(6);
                Row(Loc.T("—— 这件进气道现在是什么样 ——", "— What this intake looks like right now —"));
                // Solves the unapplied design at altitude 0 and Mach 0, the same altitude and Mach
                // positions the live call below fills with the vessel's values.
                var sol = IntakeSolver.SolvePart(_edit, FaceDiameterOf(0), tech, 0, 0, 0, double.NaN, _editLength);
                Row(string.Format(Loc.T("  捕获 Ø{0:F2} m（{1:F3} m²）｜喉道 {2:F3} m²｜出口 {3:F3} m²",
                        "  Capture Ø{0:F2} m ({1:F3} m²) | throat {2:F3} m² | exit {3:F3} m²"),
                    sol.CaptureArea > 1e-9 ? Math.Sqrt(4 * sol.CaptureArea / Math.PI) : 0,
                    sol.CaptureArea, sol.ThroatArea, sol.FaceArea));
                Row(string.Format(Loc.T("  总压恢复 {0:F3}｜面马赫 {1:F2}｜畸变 {2:F3}", "  Recovery {0:F3} | face Mach {1:F2} | distortion {2:F3}"), sol.Tpr, sol.FaceMach, sol.DistortionIndex));
                Row(string.Format(Loc.T("  需求 {0:F1} kg/s｜可用 {1:F1} kg/s｜溢流 {2:F1} kg/s", "  Demand {0:F1} kg/s | available {1:F1} kg/s | spillage {2:F1} kg/s"), sol.RequiredMassFlow, sol.AvailableMassFlow, sol.SpillageMassFlow));
                Row(string.Format(Loc.T("  喉道余量 {0:P1}（{1}）｜喉道/出口 {2:F2}｜溢流阻力 {3:F0} N", "  Throat margin {0:P1} ({1}) | throat/exit {2:F2} | spillage drag {3:F0} N"),
                    sol.ThroatMargin, sol.ThroatChoked ? Loc.T("壅塞", "choked") : Loc.T("不壅塞", "not choked"), sol.AreaRatioThroatFace, sol.InletDrag));
                Row(Loc.T("  状态：", "  State: ") + StateText(sol));
                foreach (var w in sol.Warnings) Row("  · " + w);
                GUILayout.Space(6);
                Row(Loc.T("—— 海平面全包线（静态）——", "— Sea-level envelope (static) —"));
                Row(Loc.T("  马赫   总压恢复   可用流量   面马赫   状态", "  Mach   Recovery   Available   Face Mach   State"));
                // One static sea-level solve per probe Mach, with only Mach changing between rows,
                // so the rows can be compared directly.
                foreach (var m in ProbeMachs)
                {
                    var probe = IntakeSolver.SolvePart(_edit, FaceDiameterOf(0), tech, 0, m, 0, double.NaN, _editLength);
                    Row(string.Format("  M{0,-4:F1} {1,8:F3} {2,10:F1} {3,8:F2}   {4}", m, probe.Tpr, probe.AvailableMassFlow, probe.FaceMach, StateText(probe)));
                }
            GUILayout.Space(6);
                Row(Loc.T("—— 装在机上之后 ——", "— Once it is on the craft —"));
                // Counts the engines this part currently feeds; the count only picks which of the
                // two messages below is shown.
                int fed = IntakeLink.EnginesFedBy(_target.part, double.PositiveInfinity);
                // The live row is shown only in flight with a vessel; it solves at the vessel's
                // current altitude and Mach.
                if (HighLogic.LoadedSceneIsFlight && _target.vessel != null)
                {
                    double p, temp;
                    Gas.Isa(_target.vessel.altitude, out p, out temp);
                    double am = _target.vessel.mach;
                    var live = IntakeSolver.SolvePart(_edit, FaceDiameterOf(0), tech, _target.vessel.altitude, am, 0, double.NaN, _editLength);
                    Row(string.Format(Loc.T("  当前 {0:F0} m / M{1:F2}：恢复 {2:F3}｜可用 {3:F1} kg/s\n{4}",
                        "  Now {0:F0} m / M{1:F2}: recovery {2:F3} | available {3:F1} kg/s\n{4}"),
                        _target.vessel.altitude, am, live.Tpr, live.AvailableMassFlow, StateText(live)));
                }
                Row(fed > 0 ? string.Format(Loc.T("  正在给 {0} 台发动机供气（{1:F0} m 以内算接上）", "  Feeding {0} engine(s) ({1:F0} m or closer counts as connected)"), fed, double.PositiveInfinity)
                       : string.Format(Loc.T("  附近没有发动机：它现在只是一根管子（{0:F0} m 以内才算接上）", "  No engine nearby: right now it is just a duct ({0:F0} m or closer counts as connected)"), double.PositiveInfinity));
            }

            // Runs after either page so that editor changes reach the part's mesh on the same
            // frame, whichever page is open.
            SyncLiveShape();
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(_liveShape ? Loc.T("应用（外形已同步）", "Apply (shape already synced)") : Loc.T("应用", "Apply"), GUILayout.Width(_liveShape ? 180f : 100f)))
            {
                ApplyToTarget();
                _status = Loc.T("已应用到这件进气道", "Applied to this intake");
            }
            if (GUILayout.Button(Loc.T("还原", "Revert"), GUILayout.Width(80)))
            {
                // Revert restores only the spec from the part; _editLength and the exit diameter
                // keep their current values.
                _edit = _target.Spec != null
                    ? _target.Spec.Clone()
                    : new IntakeSpec();
                _status = Loc.T("已还原", "Reverted");
            }
            if (GUILayout.Button(Loc.T("同款一起改", "Sync same type"), GUILayout.Width(110)))
            {
                ApplyToSameModel();
                _status = Loc.T("同款进气道已一起改", "Every intake of this model was changed too");
            }
            if (GUILayout.Button(Loc.T("关闭", "Close"), GUILayout.Width(70)))
            {
                _visible = false;
            }
            GUILayout.Label(_status, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            // Called last so the window can be dragged by any area that the controls above did not
            // use.
            GUI.DragWindow();
        }

        /// <summary>
        /// Gives the part its own clone so later edits do not alias it, copies the length, rebuilds
        /// the mesh, then copies the result to symmetry counterparts.
        /// </summary>
        private void ApplyToTarget()
        {
            if (_target == null)
            {
                return;
            }
            _target.Spec = _edit.Clone();
            _target.length = _editLength;
            // 型线变了，外形得跟着换。
            _target.RefreshMesh();
            SymmetryCopy.Intake(_target);
        }

        /// <summary>还没建型线就现做一份，别让玩家拖一条空窗出来。</summary>
        private void EnsureProfile()
        {
            // Two sections is the minimum any profile is treated as usable with, here and in
            // SyncProfile.
            if (_edit.Shape != null && _edit.Shape.Sections.Count >= 2)
            {
                return;
            }
            _edit.Shape = IntakeProfile.Default(Math.Max(_editLength, 0.4), CaptureBase());
            _view.Selected = 0;
        }

        /// <summary>
        /// Capture diameter for a new profile: the resolved spec's value if positive, else the exit
        /// diameter ÷ 0.9 (exit 0.9 m gives 1.0 m), else 0.6 m.
        /// </summary>
        private double CaptureBase()
        {
            var r = _edit.Resolved();
            if (r.CaptureDiameter > 0)
            {
                return r.CaptureDiameter;
            }
            return _target != null && _target.exitDiameter > 0 ? _target.exitDiameter / 0.9 : 0.6;
        }

        /// <summary>把型线核一遍（逆时针）再接进设定；核不过就留着上一版、如实说。</summary>
        private void SyncProfile(IntakeProfile prof)
        {
            // Profiles with fewer than two sections are ignored without any status message.
            if (prof == null || prof.Sections.Count < 2)
            {
                return;
            }
            // Each section outline is made counter-clockwise before validation, so Validate always
            // sees one consistent winding.
            for (int i = 0; i < prof.Sections.Count; i++)
            {
                prof.Sections[i].EnsureCounterClockwise();
            }
            string why;
            // On failure the reason goes to the status line, and neither _edit.Shape nor
            // _editLength is reassigned.
            if (!prof.Validate(out why))
            {
                _status = Loc.T("型线还不能用：", "Profile not usable yet: ") + why;
                return;
            }
            _edit.Shape = prof;
            _editLength = prof.Length;
        }

        /// <summary>中间插一个截面：夹在选中那段和下一段当中。</summary>
        private void AddSection(IntakeProfile prof)
        {
            // Insertion stops at 24 sections, and nothing happens at that limit.
            if (prof == null || prof.Sections.Count >= 24)
            {
                return;
            }
            // The index is clamped to Count−2 so that i+1 always exists; with the last section
            // selected, the new one goes between the last two.
            int i = Mathf.Clamp(_view.Selected, 0, prof.Sections.Count - 2);
            var a0 = prof.Sections[i];
            var a1 = prof.Sections[i + 1];
            // Position, size and offsets are the midpoints of the two neighbours, while the
            // outline shape and exponent are copied from the earlier one; for example, X 0 and 1.2
            // with widths 0.6 and 0.4 give X 0.6 and width 0.5.
            var added = new IntakeSection(0.5 * (a0.X + a1.X), 0.5 * (a0.Width + a1.Width), 0.5 * (a0.Height + a1.Height));
            added.OffsetY = 0.5 * (a0.OffsetY + a1.OffsetY);
            added.OffsetZ = 0.5 * (a0.OffsetZ + a1.OffsetZ);
            added.Shape = a0.Shape;
            added.Exponent = a0.Exponent;
            prof.Sections.Insert(i + 1, added);
            _view.Selected = i + 1;
            SyncProfile(prof);
        }

        /// <summary>删掉选中的那段，至少保留两段。</summary>
        private void DeleteSection(IntakeProfile prof)
        {
            if (prof == null || prof.Sections.Count <= 2)
            {
                return;
            }
            // Removes the clamped selection, then pulls the selection back if it now points past
            // the end of the list.
            int i = Mathf.Clamp(_view.Selected, 0, prof.Sections.Count - 1);
            prof.Sections.RemoveAt(i);
            if (_view.Selected >= prof.Sections.Count)
            {
                _view.Selected = prof.Sections.Count - 1;
            }
            SyncProfile(prof);
        }

        /// <summary>边调边看：编辑器里设定一有改动就立刻应用到零件上。</summary>
        private void SyncLiveShape()
        {
            // Live sync runs only in the editor, with live shape on and a target bound.
            if (!_liveShape || _target == null || !HighLogic.LoadedSceneIsEditor)
            {
                return;
            }
            var s = _edit;
            // The round-trip "R" format makes any change in a double's value change the string, so
            // even tiny slider moves trigger a reapply; the serialized profile folds every section
            // into the same fingerprint.
            string stamp = string.Format("{0}|{1:R}|{2:R}|{3:R}|{4:R}|{5:R}|{6:R}|{7:R}|{8}",
                (int)s.Kind, s.CaptureDiameter, s.ThroatRatio, s.FaceMachDesign, s.LipRadius,
                s.DuctBendDeg, _editLength, _target.FaceDiameter, IntakeSpecCodec.ProfileToString(s.Shape));
            // An unchanged fingerprint skips ApplyToTarget, so the mesh is not rebuilt on every
            // frame.
            if (stamp == _shapeStamp)
            {
                return;
            }
            _shapeStamp = stamp;
            ApplyToTarget();
        }

        /// <summary>把当前设计连同出口直径一起写进这架上同款型号的每一件进气道。</summary>
        private void ApplyToSameModel()
        {
            if (_target == null || _target.part == null)
            {
                return;
            }
            // Walks every part of the craft and changes only those whose part definition name
            // matches the target's; no list means nothing is changed.
            var parts = IntakeLink.CraftParts(_target.part);
            if (parts == null)
            {
                return;
            }
            for (int i = 0; i < parts.Count; i++)
            {
                var m = parts[i].FindModuleImplementing<ModuleGaldeRoIntake>();
                if (m == null)
                {
                    continue;
                }
                if (m.part.partInfo.name != _target.part.partInfo.name)
                {
                    continue;
                }
                // Each matching part gets its own clone of the spec together with the target's
                // exit diameter, technology era and length, and then a mesh rebuild; symmetry
                // copying is not called here.
                m.Spec = _edit.Clone();
                m.exitDiameter = _target.exitDiameter;
                m.techName = _target.techName;
                m.length = _editLength;
                m.RefreshMesh();
            }
        }

        /// <summary>这一件发动机面（= 出口）的直径；出口直径=0 时按喉道反推一个。</summary>
        private double FaceDiameterOf(double fallback)
        {
            if (_target == null)
            {
                // The fallback is used only without a target; a non-positive fallback becomes 0.5
                // m.
                return fallback > 0 ? fallback : 0.5;
            }
            if (_target.exitDiameter > 0)
            {
                return _target.exitDiameter;
            }
            // With no exit set, the face is taken as the capture circle scaled by the throat
            // ratio, clamped to 0.2–1.2; this works out to capD·sqrt(ratio), so 0.6 m at a ratio
            // of 0.5 gives about 0.42 m.
            var r = _edit.Resolved();
            double capD = r.CaptureDiameter > 0 ? r.CaptureDiameter : 0.6;
            double th = Math.Min(Math.Max(r.ThroatRatio, 0.2), 1.2);
            double fa = 0.25 * Math.PI * capD * capD * th;
            return Math.Sqrt(4 * fa / Math.PI);
        }

        private static string StateText(IntakeSolution s)
        {
            // Checks run in priority order and the first match wins, so an intake that is both
            // choked and spilling reads "throat choked".
            if (s == null || !s.Valid) return Loc.T("解不出来", "no solution");
            if (s.Unstarted) return Loc.T("不起动", "unstarted");
            if (s.ThroatChoked) return Loc.T("喉道壅塞", "throat choked");
            if (s.Spilling) return Loc.T("有溢流", "spilling");
            return Loc.T("正常", "normal");
        }

        private static string HintOf(IntakeKind k)
        {
            switch (k)
            {
                case IntakeKind.Pitot:
                    return Loc.T("皮托：亚声速最省事，超声速靠正激波，M1.6 以上明显吃亏。", "Pitot: the simplest at subsonic speed, only a normal shock at supersonic, and clearly worse above M1.6.");
                case IntakeKind.Ramp:
                    return Loc.T("斜板：二维外压缩，M1.2 以上开始回血，迎角敏感。", "Ramp: two-dimensional external compression, pays off above M1.2, sensitive to angle of attack.");
                case IntakeKind.Cone:
                    return Loc.T("锥体：轴对称外压缩，外形干净，激波损失略大于斜板。", "Cone: axisymmetric external compression, clean outline, slightly more shock loss than a ramp.");
                default:
                    return Loc.T("轴对称：什么都不靠，恢复系数按年代给，最容易配平。", "Axial: nothing clever, recovery comes from the era, easiest to balance.");
            }
        }

        private static void Row(string text)
        {
            GUILayout.Label(text, GUILayout.ExpandWidth(true));
        }

        /// <summary>
        /// The value goes through float for the slider and is written back only when it differs
        /// from the stored double by more than 1e-9; the label then shows the value in the given
        /// format.
        /// </summary>
        private static void Slider(string label, double min, double max, ref double v, string fmt, string hint)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(110));
            double nv = GUILayout.HorizontalSlider((float)v, (float)min, (float)max, GUILayout.Width(190));
            if (Math.Abs(nv - v) > 1e-9)
            {
                v = nv;
            }
            GUILayout.Label(v.ToString(fmt), GUILayout.Width(62));
            GUILayout.Label(hint, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
        }
    }
}
