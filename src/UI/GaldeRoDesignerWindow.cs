/*
 * Edits one part's jet engine design in the editor through a Unity immediate-mode window, always
 * on a draft copy that reaches the part only when Apply or Build grid hands it a clone. Open binds
 * the single window instance to a ModuleGaldeRoEngine. ReloadFromPart clones the part's full or
 * simple design into _edit or _simpleEdit and remembers the part's own object references, which
 * OnGUI compares each frame to notice when something else replaced them. The widget helpers at the
 * bottom write into the draft and mostly call Recompute, which refreshes the preview, checks,
 * verdict, mass and idle figures that the Draw methods only read. Undo snapshots are offered on
 * mouse or key release, and a second area lists, saves, compares, restores and exchanges design
 * files on disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GaldeRo.Core;
using GaldeRo.KSP;
using UnityEngine;

namespace GaldeRo.UI
{
    /// <summary>
    /// The game creates one of these at each flight or editor scene start; Awake then registers it
    /// as the instance that Open binds, so Open builds its own object only when no live instance
    /// exists.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.FlightAndEditor, false)]
    public class GaldeRoDesignerWindow : MonoBehaviour
    {
        /// <summary>
        /// Fixed id handed to GUILayout.Window; no other window drawn in the same scene may use the
        /// same id.
        /// </summary>
        private const int WindowId = 19014;
        /// <summary>
        /// Set by Awake, so whichever component woke last is the one Open reuses.
        /// </summary>
        private static GaldeRoDesignerWindow _instance;

        /// <summary>
        /// Starting position and size only; OnGUI clamps width to at least 700, height to at least
        /// 420, and keeps the window on screen every frame.
        /// </summary>
        private Rect _rect      = new Rect(200f, 70f, 1020, 700);
        /// <summary>
        /// Part being edited; while it is null the Apply, Revert, wizard, grid, sync, heat map and
        /// bench buttons do nothing.
        /// </summary>
        private ModuleGaldeRoEngine _target;
        /// <summary>
        /// Full-model draft, a clone of the part's design, so edits stay off the part until Apply.
        /// Undo, presets, file loads and history restores replace this object wholesale rather than
        /// editing it.
        /// </summary>
        private EngineDesignData _edit;
        /// <summary>
        /// The exact objects the part held when the draft was last loaded or applied. OnGUI
        /// compares them to the part by reference, not by content, to detect an outside swap.
        /// </summary>
        private EngineDesignData _boundDesign;
        private SimpleDesign _boundSimple;
        /// <summary>
        /// Shown under the preset buttons after a preset load; every other way of replacing the
        /// draft clears it.
        /// </summary>
        private string _presetNote = "";
        /// <summary>
        /// Feedback line for undo and file operations on the General page, separate from _status,
        /// which shows under the bottom bar.
        /// </summary>
        private string _userMessage = "";
        /// <summary>
        /// One undo stack per mode. Each is reset whenever its draft is replaced by a reload,
        /// revert, preset, file load or restore.
        /// </summary>
        private readonly DesignUndo _undo = new DesignUndo();
        private readonly SimpleUndo _simpleUndo = new SimpleUndo();
        private string _renameText = "";
        private string _compareName = "";
        private string _historyName = "";
        /// <summary>
        /// A single flag shared by every compressor and turbine block, so ticking per-stage editing
        /// in one block opens it in all of them.
        /// </summary>
        private bool _showStages;
        private string _status   = "";
        /// <summary>
        /// Warning shown under thrust on the readout when the extra dry solve in Recompute reports
        /// a capped nozzle; empty in every other case.
        /// </summary>
        private string _cappedNote = "";
        private CycleResult _preview;
        /// <summary>
        /// Checks for whichever mode is active; Recompute overwrites it from either branch.
        /// </summary>
        private CheckReport _report;
        /// <summary>
        /// Idle figures from OffDesign.DeriveDesignConstants. All four are set to zero together
        /// when that call fails or throws, and a zero fuel flow is what the pages test to show the
        /// failure text instead.
        /// </summary>
        private double _idleFuel;
        private double _idleFrac;
        private double _idleFar;
        private double _idleT4;
        /// <summary>
        /// Scroll positions of the body column and the checks column, kept separately so scrolling
        /// one leaves the other in place.
        /// </summary>
        private Vector2 _scroll, _checksScroll;
        /// <summary>
        /// Index into CurrentTabs. A number means a different page in each mode, so every mode
        /// switch resets it to 0.
        /// </summary>
        private int _tab;
        /// <summary>
        /// 0 for thrust, 1 for SFC on the grid page toolbar.
        /// </summary>
        private int _gridTab;
        private bool _useSimple;
        private SimpleDesign _simpleEdit;
        private SimpleResult _simplePreview;
        private bool _visible;
        /// <summary>
        /// File listing, filled lazily the first time the General page draws and refreshed after
        /// any operation that adds, renames, copies, imports or deletes a file.
        /// </summary>
        private List<UserDesignEntry> _userEntries;
        /// <summary>
        /// Path of the list row that currently shows a rename text field; null when no row is being
        /// renamed.
        /// </summary>
        private string _renamingPath;
        /// <summary>
        /// When non-null, the comparison panel is drawn below the design list; its Close button
        /// sets this back to null. _history and _shared work the same way for their panels.
        /// </summary>
        private CompareResult _compare;
        private List<UserDesignEntry> _history;
        private List<UserDesignEntry> _shared;
        /// <summary>
        /// Elapsed time of the last Recompute in milliseconds, as both readout pages print it.
        /// </summary>
        private double _previewSeconds;
        private MassBreakdown _mass;
        private DesignVerdict _verdict;

        /// <summary>
        /// Cutaway tab index; in full mode this tab gets a wider body column and hides the checks
        /// column.
        /// </summary>
        private const int TabCutaway = DesignTabs.Cutaway;
        private static string[] TabNames { get { return DesignTabs.Names; } }

        /// <summary>
        /// Simple-mode tab captions cached together with the language they were built in, so a
        /// language change rebuilds them on the next read.
        /// </summary>
        private static string[] _tabNamesSimple;
        private static Lang _tabSimpleLang;

        private static string[] TabNamesSimple
        {
            get
            {
                // Rebuild on first use or whenever Loc.Current differs from the language the cache
                // was built for.
                if (_tabNamesSimple == null || _tabSimpleLang != Loc.Current)
                {
                    _tabNamesSimple = new[]
                    {
                        Loc.T("简单参数", "Simple params"), Loc.T("读数", "Readout"), Loc.T("性能网格", "Performance grid"),
                    };
                    _tabSimpleLang = Loc.Current;
                }
                return _tabNamesSimple;
            }
        }

        /// <summary>
        /// Simple mode shows three tabs; the full model uses DesignTabs.Names, whose indices the
        /// DesignTabs constants in DrawWindow switch on.
        /// </summary>
        private string[] CurrentTabs { get { return _useSimple ? TabNamesSimple : TabNames; } }

        public static void Open(ModuleGaldeRoEngine target)
        {
            // A null target is ignored, so the window is never bound to nothing through this path.
            if (target == null) return;
            if (_instance == null)
            {
                var go = new GameObject("GaldeRoDesigner");
                // Keeps the created object alive across scene loads instead of letting Unity
                // destroy it with the scene.
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<GaldeRoDesignerWindow>();
            }
            // Binding happens on every call, even when the window is already open, replacing the
            // draft with this part's design and returning to the first tab.
            _instance.Bind(target);
        }

        /// <summary>打开时把零件上存着的设计装进来。只认零件自己的数据，不读全局。</summary>
        public void Bind(ModuleGaldeRoEngine target)
        {
            // The target must be set first because ReloadFromPart reads it for every field it
            // fills.
            _target = target;
            _tab = 0;
            _visible = true;
            // Quiet, so a normal open does not show the "changed elsewhere" status message.
            ReloadFromPart(quiet: true);
        }

        private void ReloadFromPart(bool quiet)
        {
            // The mode follows the flag stored on the part, not the mode last used in the window.
            _useSimple = _target != null && _target.UseSimple;
            // Drafts are clones so edits never touch the part's objects; missing part data yields
            // a fresh default design rather than null, which keeps OnGUI drawing.
            _edit = _target != null && _target.Design != null ? _target.Design.Clone() : new EngineDesignData();
            _simpleEdit = _target != null && _target.SimpleCfg != null ? _target.SimpleCfg.Clone() : new SimpleDesign();
            // Record the part's own references, not the clones, so OnGUI can tell when the part
            // later holds different objects.
            _boundDesign = _target != null ? _target.Design : null;
            _boundSimple = _target != null ? _target.SimpleCfg : null;
            _presetNote = "";
            // Refreshes previews for the reloaded drafts before they become the base of both undo
            // stacks, so undo cannot step back into the design that was just replaced.
            Recompute();
            _undo.Reset(_edit);
            _simpleUndo.Reset(_simpleEdit);
            // Only the reload triggered from OnGUI is non-quiet, so this status appears only when
            // the part's objects were swapped behind the window.
            if (!quiet)
            {
                _status = Loc.T("零件上的设计被别处换掉了，草稿按零件重读了一遍",
                    "The part's design was changed elsewhere; the draft was reloaded from the part");
            }
        }

        /// <summary>
        /// Only the mode flag changes; both drafts are kept, so switching back returns to the other
        /// draft unchanged. Tab and scroll reset because tab numbers mean different pages in each
        /// mode.
        /// </summary>
        private void SwitchMode(bool simple)
        {
            _useSimple = simple;
            _tab = 0;
            _scroll = Vector2.zero;
            _status = simple
                ? Loc.T("已切到简单模式（草稿，点应用才写回零件）", "Switched to Simple (draft; press Apply to write it back)")
                : Loc.T("已切到残酷模式（草稿，点应用才写回零件）", "Switched to Full model (draft; press Apply to write it back)");
            // Recomputes so the preview, checks and mass shown match the newly active mode.
            Recompute();
        }

        public GaldeRoDesignerWindow()
        {
        }

        private void Awake()
        {
            // Makes this component the one Open binds, whether the game or Open created it.
            _instance = this;
        }

        private void OnDestroy()
        {
        }

        /// <summary>
        /// Rebuilds every derived value the pages show from the active mode's draft. It runs inside
        /// OnGUI after nearly every edit, and each optional step sits in its own try block so one
        /// failing estimate leaves the others and the window still draws.
        /// </summary>
        private void Recompute()
        {
            // Timing starts here and ends at the last line, so the printed figure covers solve,
            // checks, verdict, mass and idle together.
            DateTime t0 = DateTime.UtcNow;
            if (_useSimple)
            {
                // The simple draft is created if missing and normalized in place before each
                // solve, so sliders and the solver both see the normalized values afterwards.
                if (_simpleEdit == null) _simpleEdit = new SimpleDesign();
                _simpleEdit.Normalize();
                _simplePreview = Simple.DesignPoint(_simpleEdit);
                _report = Criteria.EvaluateSimple(_simpleEdit, _simplePreview.AsView(), 0.0);
            }
            else
            {
                // Full mode without a draft stops here, leaving the previous verdict, mass and
                // idle values untouched.
                if (_edit == null) return;
                _preview = Cycle.SolveDesignPoint(_edit);
                var view = Criteria.ViewOf(_preview);
                _report = Criteria.Evaluate(_edit, view, _edit.Tech);
                // Cleared before the check so a design that no longer caps the nozzle loses the
                // old warning.
                _cappedNote = "";
                try
                {
                    // Only afterburning engines whose nozzle schedule cannot vary get an extra
                    // off-design solve at the design altitude and Mach; a note appears only when
                    // that solve is Ok and reports the nozzle capped. Any exception simply leaves
                    // the note empty.
                    if (_edit.Afterburner.Enabled && !NozzleSchedule.CanVary(_edit.Nozzle))
                    {
                        var dryEq = OffDesign.Solve(_edit, _edit.DesignAlt, _edit.DesignMach, 1.0, 1.0, null, 40, -1.0, 0.0, 1.0, 0, null, -1.0);
                        if (dryEq != null && dryEq.Ok && dryEq.NozzleCapped)
                        {
                            _cappedNote = string.Format(Loc.T(
                                "喷口憋住了：实际 {0:F2} kN（进气 {1:F1} kg/s，喉道按干态定）",
                                "Nozzle is choking: actually {0:F2} kN (inlet {1:F1} kg/s, throat sized for dry)"),
                                dryEq.NetThrust / 1000.0, dryEq.MdotAir);
                        }
                    }
                }
                catch { _cappedNote = ""; }
            }
            // A failed or throwing verdict solve leaves _verdict null, which hides the verdict
            // block on the readout page; simple mode never has a verdict.
            try
            {
                if (!_useSimple)
                {
                    var ev = OffDesign.Solve(_edit, _edit.DesignAlt, _edit.DesignMach, 1.0, 0.0, null, 60, -1.0, 0.0, 1.0, 0, null, -1.0);
                    // NaN thrust is passed when there is no preview, rather than a zero that could
                    // read as a real result.
                    _verdict = DesignVerdict.Of(_edit, ev, _report,
                        _preview != null ? _preview.Thrust : double.NaN);
                }
                else _verdict = null;
            }
            catch { _verdict = null; }
            try
            {
                // Simple targets are converted into a full design by MeshDesignFromSimple, so one
                // mass estimator serves both modes.
                var designView = _useSimple
                    ? ModuleGaldeRoEngine.MeshDesignFromSimple(_simpleEdit)
                    : _edit;
                _mass = MassCost.Estimate(designView);
            }
            catch { _mass = null; }
            // 慢车是地面判据中读取的最低可用喷油量，不是一个摆在旁边的参考数。
            try
            {
                // Idle figures always come from the full-model draft _edit, in either mode. All
                // four become zero together when the constants are null or not Ok.
                DesignConstants dc = OffDesign.DeriveDesignConstants(_edit);
                _idleFuel = dc != null && dc.Ok ? dc.IdleFuelFlow : 0.0;
                _idleFrac = dc != null && dc.Ok ? dc.IdleThrustFrac : 0.0;
                _idleFar  = dc != null && dc.Ok ? dc.IdleFar : 0.0;
                _idleT4    = dc != null && dc.Ok ? dc.T4Idle : 0.0;
            }
            catch { _idleFuel = 0.0; _idleFrac = 0.0; _idleFar = 0.0; _idleT4 = 0.0; }
            _previewSeconds = (DateTime.UtcNow - t0).TotalMilliseconds;
        }

        private void OnGUI()
        {
            // Nothing is drawn before the first Bind, because _edit is null until then.
            if (!_visible || _edit == null) return;
            // Outside the editor scene the window clears _visible, so it stays closed until Open
            // binds it again.
            if (!HighLogic.LoadedSceneIsEditor) { _visible = false; return; }
            // 只改草稿、零件没动：什么都不发生，草稿原样留着。
            if (_target != null)
            {
                // Only a different object on the part triggers a reload. Apply updates the bound
                // references itself, so the window's own writes are not mistaken for outside
                // changes.
                if (!ReferenceEquals(_target.Design, _boundDesign) ||
                    !ReferenceEquals(_target.SimpleCfg, _boundSimple))
                    ReloadFromPart(quiet: false);
            }
            // Applies the game's skin before any control or the window frame is drawn.
            GUI.skin = HighLogic.Skin;
            // Ctrl+Z or Cmd+Z undoes before the window draws; Use() consumes the event so no text
            // field or control inside the window reacts to the same key.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Z)
            {
                if (Event.current.control || Event.current.command)
                {
                    DoUndo();
                    Event.current.Use();
                }
            }
            // Limits never fall below the minimum size. On a 1920×1080 screen the 1020×700 window
            // keeps its size; on a 600-pixel-wide screen maxW is 700, width clamps to 700 and x
            // clamps to 0 because 600 − 700 is negative.
            float maxW = Mathf.Max(700f, Screen.width - 40f), maxH = Mathf.Max(420f, Screen.height - 40f);
            _rect.width  = Mathf.Clamp(_rect.width, 700f, maxW);
            _rect.height = Mathf.Clamp(_rect.height, 420f, maxH);
            _rect.x = Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f, Screen.width - _rect.width));
            _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, Screen.height - _rect.height));
            // GUILayout.Window returns the rect after any drag, which is kept for the next frame's
            // clamping.
            _rect = GUILayout.Window(WindowId, _rect, DrawWindow,
                Loc.T("GaldeRo · 发动机设计器 ", "GaldeRo · Engine designer") + GaldeRoVersion.Display);
            // After drawing, a mouse or key release binds the active draft to its undo stack, so
            // snapshots are offered once per gesture rather than on every repaint during a drag.
            var et = Event.current.type;
            if ((et == EventType.MouseUp || et == EventType.KeyUp))
            {
                if (_useSimple) _simpleUndo.Bind(_simpleEdit);
                else _undo.Bind(_edit);
            }
        }

        /// <summary>
        /// Works only on the active mode's stack. A null pop means nothing is stored and leaves the
        /// draft as it is; otherwise the popped object replaces the draft directly and Recompute
        /// refreshes everything derived from it.
        /// </summary>
        private void DoUndo()
        {
            if (_useSimple)
            {
                var back = _simpleUndo.Pop();
                if (back == null) { _userMessage = Loc.T("没有可以撤销的改动", "Nothing to undo"); return; }
                _simpleEdit = back;
                _presetNote = "";
                _userMessage = Loc.T("已退回上一步", "Undid one step");
                Recompute();
                return;
            }
            EngineDesignData previousDesign = _undo.Pop();
            if (previousDesign == null) { _userMessage = Loc.T("没有可以撤销的改动", "Nothing to undo"); return; }
            _edit = previousDesign;
            _presetNote = "";
            _userMessage = Loc.T("已退回上一步", "Undid one step");
            Recompute();
        }

        /// <summary>
        /// Height of the scrolling body. A 700-pixel window gives 490; the 420 minimum would give
        /// 210, which clamps up to 280.
        /// </summary>
        private float BodyH { get { return Mathf.Clamp(_rect.height - 210f, 280f, 900f); } }

        /// <summary>
        /// Shows the tooltip that controls built with H() put into GUI.tooltip. It must run inside
        /// the window after those controls, which is why DrawBottomBar calls it last, and it works
        /// in window-local coordinates.
        /// </summary>
        private void DrawHoverHint()
        {
            string tip = GUI.tooltip;
            if (string.IsNullOrEmpty(tip)) return;
            var boxStyle = new GUIStyle(GUI.skin.box);
            boxStyle.wordWrap = true;
            boxStyle.fontSize = 11;
            boxStyle.padding = new RectOffset(8, 8, 6, 6);
            float w = 320f;
            // Height is measured for the wrapped text at the box width minus its 16 pixels of
            // horizontal padding, plus room for the vertical padding.
            float h = boxStyle.CalcHeight(new GUIContent(tip), w - 16f) + 12f;
            Vector2 mp = Event.current.mousePosition;
            Rect r = new Rect(mp.x + 18f, mp.y + 20f, w, h);
            // A box that would cross the right edge moves left to end 6 pixels short of it, never
            // past x = 6.
            if (r.xMax > _rect.width - 6f) r.x = Mathf.Max(6f, _rect.width - w - 6f);
            // A box that would cross the bottom flips above the cursor instead of below it.
            if (r.yMax > _rect.height - 6f) r.y = Mathf.Max(6f, mp.y - h - 12f);
            GUI.Box(r, tip, boxStyle);
        }

        /// <summary>
        /// Lays out a mode row, then three columns (tab list, body, checks), then the bottom bar.
        /// Every Begin call needs its matching End on every path, including the cutaway early
        /// return.
        /// </summary>
        private void DrawWindow(int id)
        {
            GUILayout.BeginHorizontal();
                GUILayout.Label(Loc.T("模式", "Mode"), GUILayout.Width(40f));
                // OptionButton reports any click; the inner test skips switching when that mode is
                // already active, so clicking the lit button keeps tab, scroll and status.
                if (OptionButton(!_useSimple, Loc.T("残酷模式", "Full model"), GUILayout.Width(88f)))
                    if (_useSimple) SwitchMode(false);
                if (OptionButton(_useSimple, Loc.T("简单模式", "Simple"), GUILayout.Width(88f)))
                    if (!_useSimple) SwitchMode(true);
                GUILayout.Label(_useSimple
                    ? Loc.T("只填目标：涵道比 / 增压比 / 燃烧室温度 / 排气温度 / 直径", "Targets only: bypass ratio / overall pressure ratio / burner exit temperature / exhaust temperature / diameter")
                    : Loc.T("填几何：级数 / 叶尖直径 / 轴连接，性能由能量平衡涌现", "Geometry only: stages, tips, shaft links; performance is emergent"), GUILayout.Width(520f));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();

            string[] tabs = CurrentTabs;
                GUILayout.BeginVertical(GUILayout.Width(104f));
                for (int t = 0; t < tabs.Length; t++)
                {
                    // Clicking the tab already shown changes nothing, so its scroll position is
                    // kept.
                    if (OptionButton(_tab == t, tabs[t]) && _tab != t)
                    {
                        _tab = t;
                        _scroll = Vector2.zero;
                    }
                }
                GUILayout.FlexibleSpace();
                // Shows the bound part's title under the tab list.
                GUILayout.Label(_target != null ? Loc.T("零件：", "Part: ") + _target.part.partInfo.title : "", GUILayout.Width(90f));
            GUILayout.EndVertical();

            // The cutaway is full-mode only; simple mode has no tab with that role.
            bool wide = !_useSimple && _tab == TabCutaway;
            GUILayout.BeginVertical(GUILayout.Width(wide ? 736f : 432f));
            // The cutaway path closes its vertical and horizontal groups itself, draws the bottom
            // bar and returns, so the checks column is not drawn for this tab.
            if (wide)
            {
                DrawCutaway(732f);
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
                DrawBottomBar();
                return;
            }
            // Fixed-height scroll view sized by BodyH, so tall pages scroll instead of stretching
            // the window.
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(BodyH), GUILayout.Width(428f));
            if (_useSimple)
            {
                // Simple tabs 0, 1 and 2 are parameters, readout and grid, matching
                // TabNamesSimple. The full model's Cutaway case is empty because that tab returned
                // above.
                switch (_tab)
                {
                    case 0: DrawSimpleParams(); break;
                    case 1: DrawSimpleReadout(); break;
                    case 2: DrawGrid(); break;
                }
            }
            else switch (_tab)
            {
                case DesignTabs.General: DrawGeneral(); break;
                case DesignTabs.Fan: DrawFan(); break;
                case DesignTabs.Compressor: DrawCompressors(); break;
                case DesignTabs.Turbine: DrawTurbines(); break;
                case DesignTabs.Burner: DrawBurner(); break;
                case DesignTabs.Afterburner: DrawAfterburner(); break;
                case DesignTabs.Readout: DrawReadout(); break;
                case DesignTabs.Grid: DrawGrid(); break;
                case DesignTabs.Cutaway: break;
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.BeginVertical(GUILayout.Width(300f));
            DrawChecks();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            DrawBottomBar();
        }

        private void DrawBottomBar()
        {
            GUILayout.BeginHorizontal();
            // Undo button caption comes from the active mode's stack.
            if (GUILayout.Button(_useSimple ? _simpleUndo.Describe() : _undo.Describe(), GUILayout.Width(150f), GUILayout.Height(28f))) DoUndo();
            // Both Apply buttons write the draft to the part; only this one also rebuilds the
            // performance grid.
            if (GUILayout.Button(Loc.T("应用并重建网格", "Apply and rebuild mesh"), GUILayout.Height(28f))) Apply(true);
            if (GUILayout.Button(Loc.T("只应用（不重建）", "Apply only (no rebuild)"), GUILayout.Height(28f))) Apply(false);
            if (GUILayout.Button(Loc.T("设计向导…", "Design wizard…"), GUILayout.Height(28f))
                && _target != null) GaldeRoWizardWindow.Open(_target);
            // Revert clones the part's current design again and resets that mode's undo stack with
            // it, discarding the draft.
            if (GUILayout.Button(Loc.T("还原", "Revert"), GUILayout.Height(28f)) && _target != null)
            {
                if (_useSimple)
                {
                    _simpleEdit = _target.SimpleCfg != null ? _target.SimpleCfg.Clone() : new SimpleDesign();
                    _simpleUndo.Reset(_simpleEdit);
                }
                else { _edit = _target.Design.Clone(); _undo.Reset(_edit); }
                Recompute();
                _status = Loc.T("已还原到零件上的设计", "Reverted to the design on the part");
            }
            // Close only hides the window; the component and its draft remain until the next Open
            // rebinds and reloads from the part.
            if (GUILayout.Button(Loc.T("关闭", "Close"), GUILayout.Height(28f))) _visible = false;
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(_status)) GUILayout.Label(_status);
            DrawHoverHint();
            // Called after every control so buttons keep their clicks; only the top 22-pixel strip
            // drags the window.
            GUI.DragWindow(new Rect(0, 0, _rect.width, 22));
        }

        /// <summary>
        /// 剖视图：进气→压气机→燃烧室→涡轮→排气。
        /// 鼠标悬停某环节会报它的尺寸，
        /// 单击某环节直接跳到对应的编辑页。
        /// </summary>
        private void DrawCutaway(float width)
        {
            GUILayout.Label(Loc.T("<b>剖视</b>　点部件跳到那一页去改；参数一动，这张图就重画。",
                "<b>Cutaway</b> Click a part to jump to its page; the drawing redraws as soon as a number changes."));
            EngineStations geom = EngineGeometry.Of(_edit);
            // Height-to-length ratio of the engine outline; the length is floored at 0.1 m. A 0.5
            // m maximum radius over 4 m gives 0.25, so a 732-pixel width draws 183 pixels tall.
            double aspect = 2.0 * geom.MaxRadius / Math.Max(geom.L, 0.1);
            float w = width;
            float h = (float)(w * aspect);
            float limit = Mathf.Max(BodyH - 96f, 140f);
            // A drawing taller than the body allows is capped at the limit, and the width shrinks
            // to keep the ratio; the ratio is floored at 0.05 for that division.
            if (h > limit) { h = limit; w = (float)(h / Math.Max(aspect, 0.05)); }
            // Never shorter than 130 pixels, even for very long, thin engines.
            if (h < 130f) h = 130f;
            Rect r = GUILayoutUtility.GetRect(w, h);
            // The drawing returns the clicked section's tab index, or a negative number when
            // nothing was clicked; it is only used if it names a valid tab other than the current
            // one.
            int hit = GaldeRoCutaway.Draw(r, _edit);
            if (hit >= 0 && hit < TabNames.Length && hit != _tab)
            {
                _tab = hit;
                _scroll = Vector2.zero;
            }
            GUILayout.Label(GaldeRoCutaway.Stats + Loc.T("。悬停读尺寸，点一下跳页。", ". Hover to read dimensions, click to jump."));
            GUILayout.Space(4);
            // Mesh shapes may repeat a name; the first occurrence decides which tab that name's
            // button opens.
            var shapes = GaldeRoMeshBuilder.Cutaway(_edit);
            var names = new List<string>();
            var tabs = new List<int>();
            for (int i = 0; i < shapes.Count; i++)
                if (!names.Contains(shapes[i].Name)) { names.Add(shapes[i].Name); tabs.Add(shapes[i].Tab); }
            GUILayout.Label(Loc.T("部件：", "Parts: ") + names.Count +
                Loc.T(" 个（括号里是页号，点一下过去）", " (page number in parentheses, click to jump)"));
            GUILayout.BeginHorizontal();
            for (int i = 0; i < names.Count; i++)
            {
                // Four buttons per row: rows restart before items 4, 8, 12 and so on.
                if (i > 0 && i % 4 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                // 换语言后 TabNames 会重建，旧下标可能越界。
                string shown = tabs[i] >= 0 && tabs[i] < TabNames.Length ? names[i] : names[i];
                // A click jumps only when the stored tab index is inside the current tab list.
                if (GUILayout.Button(shown, GUILayout.Height(20f)) && tabs[i] >= 0 && tabs[i] < TabNames.Length) { _tab = tabs[i]; _scroll = Vector2.zero; }
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(Loc.T("点这里的部件会跳到对应的页：风扇→风扇页，压气机→压气机页，燃烧室→燃烧室页，涡轮→涡轮页，加力→加力页。",
                "Clicking a part here jumps to its page: fan, compressor, burner, turbine, afterburner."));
            GUILayout.Label(Loc.T("机匣与外形在总体页改；喷管型式与排气锥在读数页。",
                "Casing and overall shape are on the General page; nozzle kind and exhaust cone on the Readout page."));
            GUILayout.Label(Loc.T("进气道不在这里：它是独立零件，装在前面用零件自己的面板改。没装就按机匣口径算。",
                "No intake here: it is a separate part with its own panel. Without one, the case diameter is used."));
        }

        /// <summary>
        /// Writes a clone of the active draft to the part, so later edits in the window never reach
        /// the part without another Apply.
        /// </summary>
        private void Apply(bool rebuildGrid)
        {
            if (_target == null) { _status = Loc.T("没有绑定零件", "No part bound"); return; }
            DateTime t0 = DateTime.UtcNow;
            if (_useSimple)
                _target.ApplySimpleDesign(_simpleEdit.Clone(), rebuildGrid);
            else
                _target.ApplyDesign(_edit.Clone(), rebuildGrid);
            // Re-records the part's references after the write, so the next OnGUI does not treat
            // this write as an outside change and reload.
            _boundDesign = _target.Design;
            _boundSimple = _target.SimpleCfg;
            // The status reports how long the part took to apply, including the grid rebuild when
            // requested.
            double ms = (DateTime.UtcNow - t0).TotalMilliseconds;
            _status = string.Format(Loc.T("已应用（{0:F0} ms{1}）", "Applied ({0:F0} ms{1})"), ms,
                rebuildGrid ? Loc.T("，网格已重建", ", grid rebuilt") : "");
            if (rebuildGrid && _target.Grid != null) _status += "：" + _target.Grid.Summary();
            // Recompute runs after the write so the previews match the draft the part now holds.
            Recompute();
        }

        private void LoadPreset(PresetInfo p)
        {
            // A preset replaces the whole draft; the undo reset after it means undo cannot reach
            // the design that was loaded before.
            _edit = Presets.Build(p.Key);
            _presetNote = p.Label + "　" + p.Note;
            Recompute();
            _undo.Reset(_edit);
        }

        /// <summary>"My designs" live in GameData/GaldeRo/UserDesigns under the game's root.</summary>
        internal static string UserDesignDir
        {
            get { return KSPUtil.ApplicationRootPath + "GameData/GaldeRo/UserDesigns"; }
        }

        private void RefreshUserList()
        {
            // Reads the directory again; the result feeds the design list drawn on the General
            // page.
            _userEntries = UserLibrary.List(UserDesignDir);
        }

        private void SaveCurrentAsUserDesign()
        {
            // The draft's design name is passed as the file name, and a clone is saved so the
            // draft stays independent of what was written. A null return means the save failed.
            string path = UserLibrary.Save(UserDesignDir, _edit.DesignName, _edit.Clone());
            if (path == null)
            {
                _userMessage = Loc.T("保存失败：目录写不进去（只读或磁盘满）",
                    "Save failed: directory not writable (read-only or full)");
            }
            else
            {
                _userMessage = Loc.T("已存到 UserDesigns", "Saved to UserDesigns")
                    + System.IO.Path.DirectorySeparatorChar + System.IO.Path.GetFileName(path);
                // A non-empty snapshot error means the new file was written but the earlier
                // version under that name was not kept.
                if (!string.IsNullOrEmpty(UserLibrary.LastSnapshotError))
                    _userMessage += Loc.T("（旧版本没留下来：", " (no earlier version kept: ")
                        + UserLibrary.LastSnapshotError + Loc.T("）", ")");
            }
            // Refreshed on success and failure alike, so the list always reflects the directory.
            RefreshUserList();
        }

        private void LoadUserDesign(UserDesignEntry e)
        {
            string why;
            // On failure the draft is left as it was and the reason is shown.
            EngineDesignData d = UserLibrary.Load(e.Path, out why);
            if (d == null)
            {
                _userMessage = Loc.T("读不了「", "Cannot read '") + e.Name + Loc.T("」：", "': ") + why;
                return;
            }
            _edit = d;
            _undo.Reset(_edit);
            _presetNote = "";
            _userMessage = Loc.T("已载入「", "Loaded '") + e.Name + Loc.T("」（还没应用到零件，点「应用」才生效）",
                "' (not applied to the part yet; press Apply)");
            // A migration note, when the loader sets one, replaces the normal loaded message.
            if (!string.IsNullOrEmpty(d.MigrationNote)) _userMessage = d.MigrationNote;
            Recompute();
        }

        /// <summary>
        /// Draws the side-by-side comparison set by the Vs button. Its Close path ends both open
        /// groups before returning so layout Begin and End calls stay balanced.
        /// </summary>
        private void DrawCompare()
        {
            GUILayout.Space(4f);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.BeginHorizontal();
            GUILayout.Label(string.Format(Loc.T("与「{0}」比：左＝现在这台，右＝{0}", "Vs '{0}': left = this one, right = {0}"), _compareName), GUILayout.ExpandWidth(true));
            if (GUILayout.Button(Loc.T("关掉", "Close"), GUILayout.Width(52f), GUILayout.Height(20f)))
            {
                _compare = null;
                GUILayout.EndHorizontal(); GUILayout.EndVertical();
                return;
            }
            GUILayout.EndHorizontal();
            // When either design failed to solve, only the error messages are shown, with no rows.
            if (!_compare.BothOk)
            {
                if (!string.IsNullOrEmpty(_compare.ErrorA)) GUILayout.Label(Loc.T("这台解不出来：", "This one did not solve: ") + _compare.ErrorA);
                if (!string.IsNullOrEmpty(_compare.ErrorB)) GUILayout.Label(Loc.T("那台解不出来：", "That one did not solve: ") + _compare.ErrorB);
            }
            else
            {
                for (int i = 0; i < _compare.Rows.Count; i++)
                {
                    CompareRow row = _compare.Rows[i];
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(row.Label, GUILayout.Width(132f));
                    GUILayout.Label(Num(row, row.A), GUILayout.Width(96f));
                    GUILayout.Label("→", GUILayout.Width(16f));
                    GUILayout.Label(Num(row, row.B), GUILayout.Width(96f));
                    // A positive winner marks the left (this design) better, a negative one the
                    // right, zero neither.
                    int w = row.Winner();
                    GUILayout.Label(w > 0 ? "◀" : (w < 0 ? "▶" : ""), GUILayout.Width(18f));
                    GUILayout.EndHorizontal();
                }
                GUILayout.Label(string.Format(Loc.T("各有 {0} 项更好、{1} 项更好（◀ 左，▶ 右，空白＝一样或没有好坏）",
                    "{0} better on the left, {1} on the right (blank = same, or no better)"), _compare.BetterA, _compare.BetterB));
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Invariant culture keeps the decimal point the same whatever the operating system's
        /// regional settings.
        /// </summary>
        private static string Num(CompareRow row, double v)
        {
            string s = v.ToString(row.Format, CultureInfo.InvariantCulture);
            return string.IsNullOrEmpty(row.Unit) ? s : s + " " + row.Unit;
        }

        /// <summary>
        /// Lists files in the shared exchange directory, each with a button that imports it into
        /// the user library.
        /// </summary>
        private void DrawShared()
        {
            GUILayout.Space(4f);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.BeginHorizontal();
            GUILayout.Label(string.Format(Loc.T("交换站（{0} 里 {1} 个文件）", "Exchange ({1} file(s) in {0})"), "Shared", _shared.Count), GUILayout.ExpandWidth(true));
            if (GUILayout.Button(Loc.T("关掉", "Close"), GUILayout.Width(52f), GUILayout.Height(20f)))
            {
                _shared = null;
                GUILayout.EndHorizontal(); GUILayout.EndVertical();
                return;
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(Loc.T("别人的设计文件放进这个目录就能收进来：", "Drop someone else's design file here to import it: ") + UserLibrary.SharedDir(UserDesignDir));
            for (int i = 0; i < _shared.Count; i++)
            {
                UserDesignEntry e = _shared[i];
                GUILayout.BeginHorizontal();
                // Timestamp is month-day hour:minute, without a year.
                GUILayout.Label(e.Name + "　" + e.Modified.ToString("MM-dd HH:mm"), GUILayout.ExpandWidth(true));
                if (GUILayout.Button(Loc.T("入", "In"), GUILayout.Width(34f), GUILayout.Height(20f)))
                {
                    string why;
                    // Import returns the new file's path, or null with a reason.
                    string added = UserLibrary.Import(UserDesignDir, e.Path, out why);
                    if (added == null) _userMessage = Loc.T("收不进来：", "Cannot import: ") + why;
                    else
                    {
                        _userMessage = Loc.T("已收进库里：", "Imported as ") + System.IO.Path.GetFileNameWithoutExtension(added)
                            + Loc.T("（可以在上面列表里载入它）", " (load it from the list above)");
                        RefreshUserList();
                    }
                    // After one import the loop ends for this frame, closing the open row first so
                    // layout calls stay balanced.
                    GUILayout.EndHorizontal();
                    break;
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Lists earlier saved versions of the design named in _historyName; the title prints 5 as
        /// the number of versions kept.
        /// </summary>
        private void DrawHistory()
        {
            GUILayout.Space(4f);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.BeginHorizontal();
            GUILayout.Label(string.Format(Loc.T("「{0}」的旧版本（最多留 {1} 份，新的在前）", "'{0}' earlier versions (keeps up to {1}, newest first)"), _historyName, 5), GUILayout.ExpandWidth(true));
            if (GUILayout.Button(Loc.T("关掉", "Close"), GUILayout.Width(52f), GUILayout.Height(20f)))
            {
                _history = null;
                GUILayout.EndHorizontal(); GUILayout.EndVertical();
                return;
            }
            GUILayout.EndHorizontal();
            for (int i = 0; i < _history.Count; i++)
            {
                UserDesignEntry e = _history[i];
                GUILayout.BeginHorizontal();
                GUILayout.Label(e.Name + "　" + e.Modified.ToString("MM-dd HH:mm"), GUILayout.ExpandWidth(true));
                if (GUILayout.Button(Loc.T("回到这份", "Restore"), GUILayout.Width(84f), GUILayout.Height(20f)))
                {
                    string why;
                    // Restore returns the path of the file that is now current, which is then
                    // loaded into the draft.
                    string cur = UserLibrary.Restore(UserDesignDir, _historyName, e.Path, out why);
                    if (cur == null) _userMessage = Loc.T("恢复不了：", "Cannot restore: ") + why;
                    else
                    {
                        EngineDesignData d = UserLibrary.Load(cur, out why);
                        if (d == null) _userMessage = Loc.T("恢复后读不出来：", "Restored, but cannot read it: ") + why;
                        else
                        {
                            _edit = d;
                            _undo.Reset(_edit);
                            _presetNote = "";
                            _userMessage = Loc.T("已回到 ", "Restored ") + e.Name + Loc.T("（你离开的那份也留了底，还能点回去）", " (the state you left is kept as well)");
                            Recompute();
                        }
                    }
                    // History and the main list are both re-read, since restoring changes which
                    // files exist, and the loop ends for this frame.
                    _history = UserLibrary.History(UserDesignDir, _historyName);
                    RefreshUserList();
                    GUILayout.EndHorizontal();
                    break;
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
        }

        // ==================================================== General

        private void DrawGeneral()
        {
            // General page: presets, the user design library and its panels, then name,
            // technology, kind, control, geometry, design point, shafts, bypass and idle readouts.
            GUILayout.Label(Loc.T("<b>总体</b>", "<b>General</b>"));
            GUILayout.Label(Loc.T("从真机起步（点一下换整套参数，之后随便改）", "Start from a real engine (one click swaps the whole set; edit freely afterwards)"));
            GUILayout.BeginHorizontal();
            var all = Presets.All;
            for (int i = 0; i < all.Count; i++)
            {
                // Each preset button swaps the whole draft through LoadPreset.
                if (GUILayout.Button(all[i].Key, GUILayout.Height(22f))) LoadPreset(all[i]);
            }
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(_presetNote)) GUILayout.Label(_presetNote);

            // —— 我的设计：存成文件，换飞船、重开存档都还在。
            if (_userEntries == null) RefreshUserList();
            GUILayout.Space(4f);
            GUILayout.Label(Loc.T("我的设计（存文件，换飞船和重开存档都还在）", "My designs (kept in files; survive other craft and reloads)"));
            GUILayout.BeginHorizontal();
            // The button caption shows the sanitized name, while the save itself passes the raw
            // design name to UserLibrary.Save.
            if (GUILayout.Button(Loc.T("保存当前为「", "Save current as ") + UserLibrary.Sanitize(_edit.DesignName) + Loc.T("」", "]"),
                    GUILayout.Height(22f)))
            {
                SaveCurrentAsUserDesign();
            }
            if (GUILayout.Button(Loc.T("刷新", "Refresh"), GUILayout.Width(56f), GUILayout.Height(22f)))
            {
                RefreshUserList();
            }
            if (GUILayout.Button(Loc.T("分享", "Share"), GUILayout.Width(56f), GUILayout.Height(22f)))
            {
                // Opening the exchange re-reads it; an empty exchange still opens the panel and
                // explains how files get there.
                _shared = UserLibrary.Shared(UserDesignDir);
                _userMessage = _shared.Count == 0
                    ? string.Format(Loc.T("交换站里还没有文件：点某台的「出」把设计放进去，或把别人的文件放进 {0} 目录",
                        "Nothing in the exchange yet: press 'Out' on a design, or drop someone else's file into {0}"), "Shared")
                    : Loc.T("交换站里的文件见下面（「入」收进库里）", "Files in the exchange are listed below (press 'In')");
            }
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(_userMessage)) GUILayout.Label(_userMessage);
            if (_userEntries.Count == 0)
            {
                GUILayout.Label(Loc.T("（还没有。调好一台点上面的保存，之后在别的飞船上也能载入。）", "(None yet. Tune one and press save above; it loads on other craft too.)"));
            }
            else
            {
                // 改名、复制或删除之后列表就旧了：跳出循环，重读一遍列表。
                bool listChanged = false;
                for (int i = 0; i < _userEntries.Count; i++)
                {
                    UserDesignEntry e = _userEntries[i];
                    GUILayout.BeginHorizontal();
                    // The row being renamed shows a text field with confirm and cancel buttons
                    // instead of its normal buttons.
                    if (_renamingPath == e.Path)
                    {
                        _renameText = GUILayout.TextField(_renameText, GUILayout.Width(240f), GUILayout.Height(20f));
                        if (GUILayout.Button(Loc.T("改", "OK"), GUILayout.Width(28f), GUILayout.Height(20f)))
                        {
                            string why;
                            // Rename returns the new path, or null with a reason; either way the
                            // rename editor closes and the list is re-read.
                            string renamed = UserLibrary.Rename(UserDesignDir, e.Path, _renameText, out why);
                            _userMessage = renamed != null
                                ? Loc.T("已改名为「", "Renamed to '") + System.IO.Path.GetFileNameWithoutExtension(renamed) + Loc.T("」", "'")
                                : Loc.T("改不了名：", "Cannot rename: ") + why;
                            _renamingPath = null;
                            listChanged = true;
                        }
                        if (GUILayout.Button("×", GUILayout.Width(24f), GUILayout.Height(20f))) _renamingPath = null;
                    }
                    else
                    {
                        // Clicking the name loads that file into the draft through LoadUserDesign.
                        if (GUILayout.Button(e.Name, GUILayout.Height(20f))) LoadUserDesign(e);
                        if (GUILayout.Button(Loc.T("改名", "Rename"), GUILayout.Width(46f), GUILayout.Height(20f)))
                        {
                            _renamingPath = e.Path;
                            _renameText = e.Name;
                        }
                        if (GUILayout.Button(Loc.T("复制", "Copy"), GUILayout.Width(46f), GUILayout.Height(20f)))
                        {
                            string why;
                            // CopyName picks the name for the copy before Copy writes it.
                            string copied = UserLibrary.Copy(UserDesignDir, e.Path,
                                UserLibrary.CopyName(UserDesignDir, e.Name), out why);
                            _userMessage = copied != null
                                ? Loc.T("已复制为「", "Copied to '") + System.IO.Path.GetFileNameWithoutExtension(copied) + Loc.T("」", "'")
                                : Loc.T("复制不了：", "Cannot copy: ") + why;
                            listChanged = true;
                        }
                        // 只读方案，与这台当前的设计另外算一遍，任何时候点都安全。
                        if (GUILayout.Button(Loc.T("比", "Vs"), GUILayout.Width(30f), GUILayout.Height(20f)))
                        {
                            string why;
                            EngineDesignData them = UserLibrary.Load(e.Path, out why);
                            // The comparison runs even when the file could not be read; the
                            // message then carries the load reason.
                            _compare = DesignCompare.Run(_edit, them);
                            _compareName = e.Name;
                            _userMessage = them != null ? "" : Loc.T("读不出来：", "Cannot read: ") + why;
                        }
                        // 每次保存同名设计之前旧文件都被收起来了（最多留五份），这里找得回来。
                        if (GUILayout.Button(Loc.T("史", "Hist"), GUILayout.Width(34f), GUILayout.Height(20f)))
                        {
                            _history = UserLibrary.History(UserDesignDir, e.Name);
                            _historyName = e.Name;
                            _userMessage = _history.Count == 0
                                ? Loc.T("这台还没有旧版本（第一次保存的时候没有旧文件可留）", "No earlier versions yet (nothing to keep on the first save)") : "";
                        }
                        if (GUILayout.Button(Loc.T("出", "Out"), GUILayout.Width(30f), GUILayout.Height(20f)))
                        {
                            string why;
                            // Export puts a copy of the file into the exchange directory and
                            // returns its path, or null with a reason.
                            string put = UserLibrary.Export(UserDesignDir, e.Path, out why);
                            _userMessage = put != null
                                ? Loc.T("已放进交换站：", "Put into the exchange: ") + System.IO.Path.GetFileName(put)
                                : Loc.T("放不进去：", "Cannot export: ") + why;
                        }
                        if (GUILayout.Button("×", GUILayout.Width(24f), GUILayout.Height(20f)))
                        {
                            _userMessage = UserLibrary.Delete(e.Path) ? Loc.T("已删除「", "Deleted ") + e.Name + Loc.T("」", "]")
                                : Loc.T("删不掉「", "Cannot delete ") + e.Name + Loc.T("」", "]");
                            // Deleting the row that was being renamed also closes its rename
                            // editor.
                            if (_renamingPath == e.Path) _renamingPath = null;
                            listChanged = true;
                        }
                    }
                    GUILayout.EndHorizontal();
                    // A list change ends the loop for this frame because the entries may no longer
                    // match the directory.
                    if (listChanged) break;
                }
                // The comparison, history and exchange panels are drawn only when the list did not
                // change this frame, and only inside this non-empty branch, so an empty library
                // hides them.
                if (listChanged)
                    RefreshUserList();
                else
                {
                    if (_compare != null) DrawCompare();
                    if (_history != null) DrawHistory();
                    if (_shared != null) DrawShared();
                }
            }
            // The name field writes through every frame without a Recompute, since the name does
            // not enter the solve.
            _edit.DesignName = Text(Loc.T("名称", "Name"), _edit.DesignName);

            // TechSelector already stores the choice and recomputes; assigning its return value
            // keeps the field the same.
            _edit.TechName = TechSelector();

            bool turbo = _edit.Kind == EngineKind.Turbofan;
            GUILayout.BeginHorizontal();
            // Recompute runs only when the kind actually changes.
            if (OptionButton(turbo, Loc.T("涡扇（含风扇与涵道）", "Turbofan (fan + bypass)"))) { if (!turbo) { _edit.Kind = EngineKind.Turbofan; Recompute(); } }
            if (OptionButton(!turbo, Loc.T("涡喷（无风扇）", "Turbojet (no fan)"))) { if (turbo) { _edit.Kind = EngineKind.Turbojet; Recompute(); } }
            GUILayout.EndHorizontal();

            GUILayout.Space(4f);
            // Highest control kind the chosen technology allows; a selection ranked above it
            // triggers the warning that the allowed kind is used instead.
            ControlKind be = ControlSystem.Allowed(_edit.Tech);
            if (ControlSelector()) Recompute();
            if (ControlSystem.Rank(_edit.Control) > ControlSystem.Rank(be))
            {
                GUILayout.Label("  ⚠ " + _edit.TechName + Loc.T(" 造不出「", " cannot build ") + ControlSystem.KindName(_edit.Control) +
                    Loc.T("」，实际按「", "; running as ") + ControlSystem.KindName(be) + Loc.T("」跑。", "."));
            }
            GUILayout.Label(Loc.T("  无控：油门给多少油就烧多少，超温、超转、喘振要飞行员自己看着躲。",
                "  No control: fuel follows the throttle; watch overtemp, overspeed and surge yourself."));
            GUILayout.Label(Loc.T("  有控：限温、限转、加减速限幅；数字式的还会在喘振裕度见底时替你压油门。",
                "  With FADEC: T4 and speed limits plus spool-rate limits; digital types also back off the throttle when surge margin runs out."));

            GUILayout.Space(4f);
            if (Selector(Loc.T("细节等级", "Detail level"), ref _edit.Detail, DetailNames)) Recompute();
            GUILayout.Label("  " + DetailSpec.Describe(_edit.Detail) + Loc.T("（只影响外形，不参与气动）", " (visual only, no effect on aerodynamics)"));
            Slider(Loc.T("机匣进气口直径 a", "Casing inlet diameter a"), ref _edit.InletDiameter, 0.2f, 3.0f, "F2", " m");
            GUILayout.Label(Loc.T("  这是发动机自己的进气口尺寸（机匣口径），决定唇口对接多大。", "  The engine casing's own inlet size; it sets the lip diameter the intake docks to.")
                + Loc.T("进气道是独立零件：捕获面积、喉道、型式、迎角都在零件面板里改。", "The intake is a separate part: capture area, throat, type and incidence live in its own panel."));
            // Length is only displayed: the draft derives it from its parts and has no setter
            // here.
            GUILayout.Label(string.Format(Loc.T(
                "整机长度 {0:F2} m（按部件算出，不能直接设）", "Overall length {0:F2} m (summed from the parts; not settable directly)"),
                _edit.EffectiveLength));
            GUILayout.Label("  " + EngineLength.Breakdown(_edit));
            GUILayout.Label(Loc.T("  长度进物理：管道摩擦（L/D → 总压损失）、质量、造价、外形。",
                "  Length is physical: duct friction (L/D to pressure loss), mass, cost, silhouette.")
                + Loc.T("把压气机从 17 级改成 9 级，机器会真的短两米、管道损失跟着小。",
                "Take the compressor from 17 stages to 9 and the engine really gets two metres shorter, with less duct loss."));
            Slider(Loc.T("核心机进口直径（0=自动）", "Core inlet dia (0 = auto)"), ref _edit.CoreInletDiameter, 0.0f, 2.0f, "F2", " m");
            Slider(Loc.T("设计马赫", "Design Mach"), ref _edit.DesignMach, 0.0f, 2.5f, "F2", "");
            Slider(Loc.T("设计高度", "Design altitude"), ref _edit.DesignAlt, 0.0f, 20000.0f, "F0", " m");
            GUILayout.Label(Loc.T("设计点是整台机器的标定点：冲压升温、进气总压恢复、流量都按它算。",
                "The design point calibrates the whole engine: ram rise, intake recovery and mass flow all follow it."));

            GUILayout.Space(4f);
            GUILayout.Label(string.Format(Loc.T("轴数：{0}", "Shafts: {0}"), _edit.ShaftCount));
            GUILayout.BeginHorizontal();
            // These buttons set the shaft count and recompute even when the count is already that
            // value.
            if (GUILayout.Button(Loc.T("1 轴", "1 shaft"))) { _edit.ShaftCount = 1; Recompute(); }
            if (GUILayout.Button(Loc.T("2 轴", "2 shafts"))) { _edit.ShaftCount = 2; Recompute(); }
            if (GUILayout.Button(Loc.T("3 轴", "3 shafts"))) { _edit.ShaftCount = 3; Recompute(); }
            GUILayout.EndHorizontal();

            GUILayout.Space(2f);
            // Bypass ratio derived from the current geometry, shown above the override slider so
            // the automatic value stays visible.
            GUILayout.Label(string.Format(Loc.T("涵道比（由几何推出）：{0:F2}", "Bypass ratio (from geometry): {0:F2}"), _edit.BypassRatio()));
            Slider(Loc.T("涵道比覆盖（0=自动）", "BPR override (0 = auto)"), ref _edit.OverrideBpr, 0.0f, 12.0f, "F2", "");

            // 慢车是地面判据的下限（FAIL 阈值），每台机器的真实数字取决于它自己的几何与循环。
            GUILayout.Space(4f);
            GUILayout.Label(Loc.T("<b>慢车（自动）</b>", "<b>Idle (auto)</b>"));
            // A positive idle fuel flow means the idle constants were derived; 0.005 is printed as
            // a fixed lean limit beside the computed fuel-air ratio. For example 0.05 kg/s prints
            // as 180 kg/h, and an idle fraction of 0.065 prints as 6.5%.
            if (_idleFuel > 1.0e-6)
            {
                GUILayout.Label(string.Format(Loc.T(
                    "  慢车 T4 {0:F0} K｜油气比 {1:F4}（贫油下限 {2:F4}）", "  Idle T4 {0:F0} K | FAR {1:F4} (lean limit {2:F4})"),
                    _idleT4, _idleFar, 0.005));
                GUILayout.Label(string.Format(Loc.T(
                    "  最低可用喷油量 {0:F3} kg/s（{1:F0} kg/h）——油门到底就是这一档", "  Minimum usable fuel flow {0:F3} kg/s ({1:F0} kg/h) - this is throttle zero"), _idleFuel, _idleFuel * 3600.0));
                GUILayout.Label(string.Format(Loc.T(
                    "  折算推力占满油门 {0:P1}（真机 6~8%，这个数由上面的几何与循环算出来）",
                    "  Idle thrust is {0:P1} of full throttle (real engines 6-8%; computed from the geometry and cycle above)"),
                    _idleFrac));
            }
            else
                GUILayout.Label(Loc.T("  反解失败：先看看判据页有没有 FAIL。慢车点算不出来时不会给你一个假数。",
                    "  Idle solve failed: check the Criteria page for FAILs. No fake number appears when the idle point cannot be solved."));
        }

        /// <summary>
        /// Fan page; a turbojet has no fan, so the page returns right after explaining that.
        /// </summary>
        private void DrawFan()
        {
            GUILayout.Label(Loc.T("<b>风扇</b>", "<b>Fan</b>"));
            if (_edit.Kind == EngineKind.Turbojet) { GUILayout.Label(Loc.T("涡喷没有风扇。要在总体页改成涡扇。", "A turbojet has no fan. Switch to turbofan on the General page.")); return; }
            Slider(Loc.T("风扇直径", "Fan diameter"), ref _edit.Fan.Diameter, 0.2f, 3.0f, "F2", " m");
            SliderI(Loc.T("叶片级数", "Blade stages"), ref _edit.Fan.Stages, 1, 4);
            Slider(Loc.T("轮毂/叶尖比", "Hub/tip ratio"), ref _edit.Fan.HubTipRatio, 0.20f, 0.75f, "F2", "");
            Slider(Loc.T("风扇压比（0=自动）", "Fan PR (0 = auto)"), ref _edit.Fan.PressureRatio, 0.0f, 3.0f, "F2", "");
            // The upper bound follows the shaft count, so after reducing shafts, drawing this page
            // pulls a higher shaft number down to the last shaft and recomputes.
            SliderI(Loc.T("挂在第几轴", "Shaft"), ref _edit.Fan.Shaft, 1, _edit.ShaftCount);
            SliderI(Loc.T("叶片数（0=按直径自动）", "Blade count (0 = from diameter)"), ref _edit.Fan.BladeCount, 0, 48);
            GUILayout.Space(3f);
            Slider(Loc.T("减速齿轮比（1=直驱）", "Gear ratio (1 = direct)"), ref _edit.Fan.GearRatio, 1.0f, 4.0f, "F2", "");
            // Gear options appear only for a ratio clearly above 1; the small margin keeps a
            // slider resting at 1 as direct drive.
            if (_edit.Fan.GearRatio > 1.0001f)
            {
                Slider(Loc.T("齿轮效率（0=0.995）", "Gear efficiency (0 = 0.995)"), ref _edit.Fan.GearEta, 0.0f, 1.0f, "F3", "");
                // The gearbox mass comes from a fresh mass estimate of the draft each time this
                // label draws.
                GUILayout.Label(string.Format(Loc.T(
                    "风扇转速 = 低压轴转速 / {0:F2}　｜　齿轮箱 {1:F0} kg", "Fan speed = LP shaft speed / {0:F2}　|　gearbox {1:F0} kg"),
                    _edit.Fan.GearRatio, MassCost.Estimate(_edit).Gearbox));
                // Torsion figures need a solved design point that reports them; otherwise a
                // placeholder line is shown.
                if (_preview != null && _preview.GearboxTorsionPresent)
                    GUILayout.Label(string.Format(Loc.T(
                        "　扭 {0:F0} kN·m 下转 {1:F3}°　｜　本体扭振 {2:F0} Hz", "  twist {1:F3} deg at {0:F0} kN m　|　body torsion {2:F0} Hz"),
                        _preview.GearboxTorque / 1000.0, _preview.GearboxTwistDeg, _preview.GearboxFreqHz));
                else
                    GUILayout.Label(Loc.T("　柔度要等设计点解出来才算（现在还没有解）",
                        "  flexibility needs a solved design point (none yet)"));
            }
            // Blade count as the mesh builder will actually build it, labelled manual or automatic
            // from the draft's blade count.
            int built = GaldeRoMeshBuilder.BladesOf(_edit);
            GUILayout.Label(string.Format(Loc.T("实际叶片 {0} 片{1}", "{0} blades as built{1}"),
                built, _edit.Fan.BladeCount > 0 ? Loc.T("（手动）", " (manual)") : Loc.T("（自动）", " (auto)")));
            GUILayout.Space(3f);
            GUILayout.Label(string.Format(Loc.T("涵道比 {0:F2}　核心机进口 {1:F2} m", "Bypass ratio {0:F2}　core inlet {1:F2} m"), _edit.BypassRatio(), _edit.CoreInletD));
        }

        /// <summary>
        /// The low and high pressure compressors share one editor block, each given its own spec
        /// object.
        /// </summary>
        private void DrawCompressors()
        {
            GUILayout.Label(Loc.T("<b>压气机</b>", "<b>Compressor</b>"));
            DrawComp(Loc.T("低压压气机 LPC", "Low-pressure compressor (LPC)"), _edit.Lpc);
            GUILayout.Space(6f);
            DrawComp(Loc.T("高压压气机 HPC", "High-pressure compressor (HPC)"), _edit.Hpc);
        }

        /// <summary>
        /// Built once when the type initializes, so unlike DetailNames these captions are not
        /// rebuilt after a language change. Button order matches the enum's integer values through
        /// Selector.
        /// </summary>
        private static readonly string[] CompressorKindNames =
            { Loc.T("轴流 axial", "Axial"), Loc.T("离心 centrifugal", "Centrifugal") };

        /// <summary>
        /// Draws one compressor's controls. Each widget writes into the spec object passed in,
        /// which is part of the draft, so edits land in _edit directly.
        /// </summary>
        private void DrawComp(string title, CompressorSpec c)
        {
            GUILayout.Label(title);
            Selector(Loc.T("  形式", "  Form"), ref c.Kind, CompressorKindNames);
            SliderI(Loc.T("  级数", "  Stages"), ref c.Stages, 0, 16);
            Slider(Loc.T("  叶尖直径", "  Tip diameter"), ref c.TipDiameter, 0.1f, 1.6f, "F2", " m");
            Slider(Loc.T("  轮毂/叶尖比", "  Hub/tip ratio"), ref c.HubTipRatio, 0.30f, 0.92f, "F2", "");
            Slider(Loc.T("  载荷系数 ×", "  Loading factor ×"), ref c.PsiScale, 0.30f, 1.60f, "F2", "");
            SliderI(Loc.T("  挂在第几轴", "  Shaft"), ref c.Shaft, 1, _edit.ShaftCount);
            // 怠速会喘振——只有可调静子、轴流、至少 4 级的机器有作动机构与足够的级去换一个真的能转动的重排。
            const int VigvMinStages = 4;
            // Variable IGVs count only on an axial compressor with at least four stages; otherwise
            // the flag stays set but the explanatory line says the engine cannot use it.
            bool vigvUsable = c.Vigv && c.Stages >= VigvMinStages && c.Kind == CompressorKind.Axial;
            Toggle(ref c.Vigv, Loc.T("  可调静子", "  Variable IGVs"), GUILayout.Width(300f));
            if (!c.Vigv)
                GUILayout.Label(Loc.T("    没有静子：低转速会诚实地报「已越过喘振线」，这是模型在说真话。", "    No IGVs: at low speed it honestly reports 'past the surge line' — the model is telling the truth."));
            else if (!vigvUsable)
                GUILayout.Label(Loc.T("    这台机器用不上它：离心级或级数 < 4，真机也没有这套作动机构。",
                    "    This engine cannot use it: centrifugal stages, or fewer than 4 stages — real engines have no such actuator."));
            const int BleedMinStages = 4;
            // Same rule as for variable IGVs: an axial compressor with at least four stages.
            bool bleedUsable = c.Bleed && c.Stages >= BleedMinStages && c.Kind == CompressorKind.Axial;
            Toggle(ref c.Bleed, Loc.T("  中间级放气", "  Mid-stage bleed"), GUILayout.Width(300f));
            if (!c.Bleed)
                GUILayout.Label(Loc.T("    不放气：核心流量多一点、推力大一点。", "    No bleed: a little more core flow, a little more thrust."));
            else if (!bleedUsable)
                GUILayout.Label(Loc.T("    这台机器用不上它：离心级或级数 < 4，没有中间级可抽。",
                    "    This engine cannot use it: centrifugal stages, or fewer than 4 stages — nothing in the middle to tap."));
            else if (c.BleedFrac > 1e-6)
            {
                Slider(Loc.T("  放气比例", "  Bleed fraction"), ref c.BleedFrac, 0.01f, 0.25f, "F3", "");
            }
            else
            {
                GUILayout.Label(Loc.T("    自动：低于 92% 转速开阀，最多抽 12%；设计点一分不放。", "    Automatic: valve opens below 92% speed, up to 12%; nothing at all at the design point."));
                GUILayout.Label(Loc.T("    注意：本模型把压气机当一个整体，抽走的气只减核心流量（推力变小），", "    Note: this model treats the compressor as one lump, so bled air only lowers core flow (less thrust);"));
                GUILayout.Label(Loc.T("    还看不到逐级放气对喘振裕度的好处——那要等逐级求解。", "    the surge-margin benefit of stage-by-stage bleed is not visible yet — that needs a stage-by-stage solver."));
            }
            DrawCompStages(c);
        }

        /// <summary>
        /// Per-stage tip and loading overrides for a compressor; a zero entry means the stage
        /// inherits the block's tip diameter or loading factor.
        /// </summary>
        private void DrawCompStages(CompressorSpec c)
        {
            // A compressor with no stages has nothing to edit per stage.
            if (c.Stages <= 0) return;
            // Brings the per-stage lists to the current stage count before any index below reads
            // them.
            c.SyncStages();
            GUILayout.BeginHorizontal();
            _showStages = GUILayout.Toggle(_showStages, Loc.T("  逐级编辑", "  Stages"), GUILayout.Width(90f));
            if (GUILayout.Button(Loc.T("按收敛填满", "Fill inward"), GUILayout.Width(90f)))
            {
                // 后面一级比一级细：轴流收到 0.72，离心收到 0.94。
                double shrink = c.Kind == CompressorKind.Centrifugal ? 0.94 : 0.72;
                for (int i = 0; i < c.Stages; i++)
                {
                    // Tips taper linearly from the full tip diameter to the shrink factor at the
                    // last stage. Five axial stages at 1.0 m give 1.00, 0.93, 0.86, 0.79 and 0.72
                    // m; a single stage gets the full shrink.
                    double frac = c.Stages > 1 ? (double)i / (c.Stages - 1) : 1.0;
                    c.StageTip[i] = c.TipDiameter * (1.0 + (shrink - 1.0) * frac);
                    // Zero loading means the stage falls back to the block's loading factor, as
                    // the sliders below read it.
                    c.StagePsi[i] = 0.0;
                }
                Recompute();
            }
            if (GUILayout.Button(Loc.T("清空", "Clear"), GUILayout.Width(60f)))
            {
                // Emptying both lists and syncing again leaves every stage inheriting the block
                // values.
                c.StageTip.Clear();
                c.StagePsi.Clear();
                c.SyncStages();
                Recompute();
            }
            GUILayout.EndHorizontal();
            // The fill and clear buttons stay available while the per-stage sliders are hidden.
            if (!_showStages) return;
            for (int i = 0; i < c.Stages; ++i)
            {
                // Zero or negative entries show the inherited value, so moving a slider writes an
                // explicit override for that stage only.
                double tip = c.StageTip[i] > 0.0 ? c.StageTip[i] : c.TipDiameter;
                // Not live: the slider edits a local copy, which must be stored into the list
                // before Recompute can see it.
                if (Slider(Loc.T("  第 ", "  stage ") + (i + 1) + Loc.T(" 级叶尖", " tip"), ref tip, 0.05f, 1.6f, "F3", " m", false))
                { c.StageTip[i] = tip; Recompute(); }
                double psiS = c.StagePsi[i] > 0.0 ? c.StagePsi[i] : c.PsiScale;
                if (Slider(Loc.T("  第 ", "  stage ") + (i + 1) + Loc.T(" 级载荷 ×", " loading ×"), ref psiS, 0.20f, 1.60f, "F3", "", false))
                { c.StagePsi[i] = psiS; Recompute(); }
            }
        }

        /// <summary>
        /// High, intermediate and low pressure turbines share one editor block; the intermediate
        /// one with zero stages is absent.
        /// </summary>
        private void DrawTurbines()
        {
            GUILayout.Label(Loc.T("<b>涡轮</b>", "<b>Turbine</b>"));
            DrawTurb(Loc.T("高压涡轮 HPT", "High-pressure turbine (HPT)"), _edit.Hpt);
            GUILayout.Space(4f);
            DrawTurb(Loc.T("中压涡轮 IPT（0 级=没有）", "Intermediate turbine (IPT; 0 stages = none)"), _edit.Ipt);
            GUILayout.Space(4f);
            DrawTurb(Loc.T("低压涡轮 LPT", "Low-pressure turbine (LPT)"), _edit.Lpt);
        }

        /// <summary>
        /// Draws one turbine's controls, writing into the spec object of the draft that is passed
        /// in.
        /// </summary>
        private void DrawTurb(string title, TurbineSpec t)
        {
            GUILayout.Label(title);
            SliderI(Loc.T("  级数", "  Stages"), ref t.Stages, 0, 8);
            Slider(Loc.T("  叶尖直径", "  Tip diameter"), ref t.TipDiameter, 0.1f, 1.6f, "F2", " m");
            Slider(Loc.T("  轮毂/叶尖比", "  Hub/tip ratio"), ref t.HubTipRatio, 0.45f, 0.92f, "F2", "");
            Slider(Loc.T("  载荷系数 ×", "  Loading factor ×"), ref t.PsiScale, 0.30f, 1.60f, "F2", "");
            SliderI(Loc.T("  驱动第几轴", "  Drives shaft"), ref t.Shaft, 1, _edit.ShaftCount);
            DrawTurbStages(t);
        }

        /// <summary>
        /// Per-stage tip and loading overrides for a turbine, with the same zero-means-inherit rule
        /// as the compressor version.
        /// </summary>
        private void DrawTurbStages(TurbineSpec t)
        {
            if (t.Stages <= 0) return;
            t.SyncStages();
            GUILayout.BeginHorizontal();
            _showStages = GUILayout.Toggle(_showStages, Loc.T("  逐级编辑", "  Stages"), GUILayout.Width(90f));
            if (GUILayout.Button(Loc.T("按外扩填满", "Fill outward"), GUILayout.Width(90f)))
            {
                for (int i = 0; i < t.Stages; i++)
                {
                    // Tips grow linearly up to 12% at the last stage: three stages at 0.8 m give
                    // 0.800, 0.848 and 0.896 m. A single stage keeps the block's tip diameter.
                    double frac = t.Stages > 1 ? (double)i / (t.Stages - 1) : 0.0;
                    t.StageTip[i] = t.TipDiameter * (1.0 + 0.12 * frac);
                    t.StagePsi[i] = 0.0;
                }
                Recompute();
            }
            if (GUILayout.Button(Loc.T("清空", "Clear"), GUILayout.Width(60f)))
            {
                t.StageTip.Clear();
                t.StagePsi.Clear();
                t.SyncStages();
                Recompute();
            }
            GUILayout.EndHorizontal();
            if (!_showStages) return;
            for (int i = 0; i < t.Stages; ++i)
            {
                // Zero or negative entries show the inherited value; moving a slider writes an
                // explicit override for that stage only.
                double tip = t.StageTip[i] > 0.0 ? t.StageTip[i] : t.TipDiameter;
                if (Slider(Loc.T("  第 ", "  stage ") + (i + 1) + Loc.T(" 级叶尖", " tip"), ref tip, 0.05f, 1.6f, "F3", " m", false))
                { t.StageTip[i] = tip; Recompute(); }
                double psiT = t.StagePsi[i] > 0.0 ? t.StagePsi[i] : t.PsiScale;
                if (Slider(Loc.T("  第 ", "  stage ") + (i + 1) + Loc.T(" 级载荷 ×", " loading ×"), ref psiT, 0.20f, 1.60f, "F3", "", false))
                { t.StagePsi[i] = psiT; Recompute(); }
            }
        }

        /// <summary>
        /// Caption order must follow the burner kind enum's integer values, because Selector maps
        /// button k to value k.
        /// </summary>
        private static readonly string[] BurnerNames =
            { Loc.T("罐式 can", "Can"), Loc.T("罐环式 cannular", "Cannular"), Loc.T("环形 annular", "Annular"), Loc.T("短环形 short_annular", "Short annular") };

        /// <summary>
        /// Burner page; -1 and 0 on the sliders ask for table or type-based values, which
        /// BurnerPerformance resolves for the summary lines.
        /// </summary>
        private void DrawBurner()
        {
            GUILayout.Label(Loc.T("<b>燃烧室</b>", "<b>Burner</b>"));
            Selector(Loc.T("形式", "Form"), ref _edit.Burner.Kind, BurnerNames);
            Slider(Loc.T("长度", "Length"), ref _edit.Burner.Length, 0.1f, 1.2f, "F2", " m");
            Slider(Loc.T("出口温度 T4", "Exit temperature T4"), ref _edit.Burner.ExitTemp, 700f, 2200f, "F0", " K");
            Slider(Loc.T("总压损失 ΔP/P（-1=按型查表）", "Pressure loss ΔP/P (-1=tbl)"), ref _edit.Burner.DpRatio, -1.0f, 0.15f, "F3", "");
            Slider(Loc.T("燃烧效率（-1=按型查表）", "Combustion eff. (-1 = table)"), ref _edit.Burner.EtaComb, -1f, 1.0f, "F3", "");
            Slider(Loc.T("火焰筒长径比 L/H（0=按型）", "Liner L/H (0 = from type)"), ref _edit.Burner.LinerLd, 0.0f, 6.0f, "F2", "");
            SliderI(Loc.T("罐数（0=按型，环形无罐）", "Cans (0 = from type; annular has none)"), ref _edit.Burner.CanCount, 0, 20);
            Cycle.BurnerPerf bp = Cycle.BurnerPerformance(_edit.Burner);
            // Loss is shown as one minus the pressure recovery: a recovery of 0.955 prints as
            // 0.045.
            GUILayout.Label(string.Format(Loc.T("实际采用：ΔP/P={0:F3}　η_b={1:F3}　L/H={2:F2}　罐数={3}",
                "Actually used: ΔP/P={0:F3}　η_b={1:F3}　L/H={2:F2}　cans={3}"),
                1.0 - bp.Sigma, bp.Eta, bp.Ld, bp.Cans));
            // Hot spot is pattern factor times exit temperature: 0.25 at 1600 K prints as about
            // +400 K.
            GUILayout.Label(string.Format(
                Loc.T("出口温度不均匀度 {0:F2}（涡轮热点 ≈ +{1:F0} K）", "Exit temperature spread {0:F2} (turbine hot spot ≈ +{1:F0} K)"), bp.PatternFactor, bp.PatternFactor * _edit.Burner.ExitTemp));
        }

        // ==================================================== Afterburner

        private static readonly string[] AbNames =
            { Loc.T("环形 ring", "Ring"), Loc.T("喷雾环 spray_ring", "Spray ring"), Loc.T("直喷 dump", "Dump") };

        /// <summary>
        /// Afterburner page; with the afterburner disabled, only the explanation is shown and the
        /// other settings are left as they are.
        /// </summary>
        private void DrawAfterburner()
        {
            GUILayout.Label(Loc.T("<b>加力燃烧室</b>", "<b>Afterburner</b>"));
            Toggle(ref _edit.Afterburner.Enabled, Loc.T("配备加力", "Fitted with afterburner"));
            if (!_edit.Afterburner.Enabled)
            {
                GUILayout.Label(Loc.T("没有加力时，喷油量输入无效。", "Without an afterburner the fuel-ratio input does nothing."));
                return;
            }
            Selector(Loc.T("形式", "Form"), ref _edit.Afterburner.Kind, AbNames);
            // The slider edits a local copy of the length, which is written back afterwards; the
            // same pattern serves the light throttle below.
            double abLen = _edit.Afterburner.Length;
            Slider(Loc.T("加力段长度（0=按核心机自适应）", "AB length (0 = fit core)"), ref abLen, 0.0f, 3.0f, "F2", " m");
            _edit.Afterburner.Length = abLen;
            Slider(Loc.T("喷油量 far_ab（0=按温度）", "far_ab (0 = from T)"), ref _edit.Afterburner.FuelRatio, 0.0f, 0.045f, "F4", "");
            Slider(Loc.T("加力出口温度 T7", "AB exit temperature T7"), ref _edit.Afterburner.ExitTemp, 1200f, 2200f, "F0", " K");

            GUILayout.Space(3f);
            Toggle(ref _edit.Afterburner.AutoLight, Loc.T("油门过线自动点亮", "Light above throttle line"));
            if (_edit.Afterburner.AutoLight)
            {
                double gate = _edit.Afterburner.LightThrottle;
                // P0 format shows the gate as a whole percentage, so 0.7 prints as 70%.
                Slider(Loc.T("点亮油门", "Light throttle"), ref gate, 0.30f, 0.95f, "P0", "");
                _edit.Afterburner.LightThrottle = gate;
                GUILayout.Label(string.Format(Loc.T(
                    "油门 {0:P0} 以下纯军推；往上线性注入，100% 油门才是满加力。\n",
                    "Below {0:P0} throttle it is dry thrust; above that it ramps in linearly, and only at 100% is it full afterburner.\n"),
                    _edit.Afterburner.LightThrottle)
                    + Loc.T("飞行中那个「加力」按钮仍然能强制点亮。", "The in-flight 'Afterburner' button can still force it on."));
            }
            else
                GUILayout.Label(Loc.T("关闭自动点亮：只能靠飞行中的「加力」按钮开，全开全关。", "Auto-light off: only the in-flight 'Afterburner' button lights it, all or nothing."));
            // Only the fixed convergent nozzle gets the choking warning here.
            if (_edit.Nozzle == NozzleKind.Converging)
                GUILayout.Label(Loc.T("<color=#ffcc44>加力机的喷管会被气流卡住——建议改成可变面积或收扩喷管。</color>",
                    "<color=#ffcc44>An afterburning engine will choke its own nozzle — switch to a variable-area or convergent-divergent nozzle.</color>"));
        }

        /// <summary>
        /// Draws one button per control kind and returns whether the selection changed; the caller
        /// recomputes. Clicking the lit button changes nothing.
        /// </summary>
        private bool ControlSelector()
        {
            var order = new[] { ControlKind.None, ControlKind.Mechanical, ControlKind.Hydro, ControlKind.Analog, ControlKind.Fadec };
            GUILayout.BeginHorizontal();
            GUILayout.Label(H(Loc.T("控制系统", "Control system")), GUILayout.Width(130f));
            bool changed = false;
            for (int i = 0; i < order.Length; i++)
            {
                bool on = _edit.Control == order[i];
                if (OptionButton(on, ControlBtnName(order[i]), GUILayout.Width(72f)) && !on)
                {
                    _edit.Control = order[i];
                    changed = true;
                }
            }
            GUILayout.EndHorizontal();
            return changed;
        }

        /// <summary>
        /// Kinds without their own case, including None, get the no-control caption.
        /// </summary>
        private static string ControlBtnName(ControlKind k)
        {
            switch (k)
            {
                case ControlKind.Mechanical: return Loc.T("机械调速", "Mechanical governor");
                case ControlKind.Hydro:      return Loc.T("液压", "Hydraulic");
                case ControlKind.Analog:     return Loc.T("模拟 FADEC", "Analog FADEC");
                case ControlKind.Fadec:      return Loc.T("数字 FADEC", "Digital FADEC");
                default:                     return Loc.T("无控", "No control");
            }
        }

        private static string[] _detailNames;
        private static Lang _detailLang;
        /// <summary>
        /// Detail captions rebuilt when the language changes, as for the simple tab names.
        /// </summary>
        private static string[] DetailNames
        {
            get
            {
                if (_detailNames == null || _detailLang != Loc.Current)
                {
                    _detailNames = new[] { Loc.T("低", "Low"), Loc.T("中", "Medium"), Loc.T("高", "High") };
                    _detailLang = Loc.Current;
                }
                return _detailNames;
            }
        }

        /// <summary>
        /// Selector maps button k to the enum value with integer k, so this order must follow
        /// NozzleKind's numbering.
        /// </summary>
        private static readonly string[] NozzleNames =
            { Loc.T("固定收敛", "Fixed convergent"), Loc.T("可变面积", "Variable area"), Loc.T("收扩 C-D", "Convergent-divergent") };

        // ==================================================== Readout

        private void DrawReadout()
        {
            // Full-model readout: verdict, accuracy summary, nozzle and vectoring settings, then
            // design-point figures from _preview.
            GUILayout.Label(Loc.T("<b>设计点读数</b>", "<b>Design-point readout</b>"));
            if (_verdict != null)
            {
                // The verdict block appears only when Recompute produced one.
                GUILayout.Label(Loc.T("<b>评价</b>　", "<b>Verdict</b>　") + _verdict.Headline);
                for (int i = 0; i < _verdict.Lines.Count; i++)
                    GUILayout.Label("  " + _verdict.Lines[i]);
                GUILayout.Space(6f);
            }
            GUILayout.Label(Loc.T("<color=#9fd0ff>模型精度</color>　", "<color=#9fd0ff>Model accuracy</color>　") + ModelLedger.Summary() +
                Loc.T("（A 守恒解／B 经验式／C 真机标定／D 游戏近似）", "(A conservation-based / B empirical / C calibrated to real engines / D game approximation)"));
            Selector(Loc.T("喷管", "Nozzle"), ref _edit.Nozzle, NozzleNames);
            GUILayout.BeginHorizontal();
            Toggle(ref _edit.ThrustVectoring, Loc.T(" 矢量喷口", " Vector nozzle"), GUILayout.Width(110f));
            GUILayout.Label(_edit.Nozzle == NozzleKind.Converging
                ? Loc.T("<color=#ffcc44>收敛喷管没有可动段，偏不了</color>", "<color=#ffcc44>A convergent nozzle has no moving section — it cannot vector</color>")
                : Loc.T("跟着飞控的俯仰/偏航指令偏", "Follows the flight computer's pitch/yaw commands"), GUILayout.ExpandWidth(false));
            GUILayout.EndHorizontal();
            if (_edit.ThrustVectoring && _edit.Nozzle != NozzleKind.Converging)
            {
                Slider(Loc.T("最大偏转角", "Maximum deflection"), ref _edit.GimbalMaxDeg, 0.0f, 25.0f, "F0", " °");
                GUILayout.BeginHorizontal();
                GUILayout.Label(Loc.T("  跟着偏的轴", "  Axes"), GUILayout.Width(96f));
                // These toggles write only on change and do not recompute.
                bool gp = GUILayout.Toggle(_edit.VectorPitch, Loc.T(" 俯仰", " Pitch"), GUILayout.Width(70f));
                if (gp != _edit.VectorPitch) _edit.VectorPitch = gp;
                bool gy = GUILayout.Toggle(_edit.VectorYaw, Loc.T(" 偏航", " Yaw"), GUILayout.Width(70f));
                if (gy != _edit.VectorYaw) _edit.VectorYaw = gy;
                bool gr = GUILayout.Toggle(_edit.VectorRoll, Loc.T(" 滚转", " Roll"), GUILayout.Width(70f));
                if (gr != _edit.VectorRoll) _edit.VectorRoll = gr;
                GUILayout.EndHorizontal();
                GUILayout.Label(Loc.T("指令带 4% 死区与限速率：SAS 的微抖不会让花瓣颤。滚转要有偏心力矩才生效。",
                    "The command has a 4% dead band and a slew limit so SAS jitter does not shake the petals. Roll only works with an off-axis thrust line."));
                // Axial share is the cosine and side share the sine of the maximum angle; at 15°
                // that prints 96.6% and 25.9%.
                GUILayout.Label(string.Format(Loc.T(
                    "偏满时轴向推力 {0:P1}、侧向 {1:P1}——偏转只换方向，不增加推力。", "At full deflection the axial thrust is {0:P1} and the sideways {1:P1} — vectoring turns thrust, it does not add any."),
                    Math.Cos(_edit.GimbalMaxDeg * Math.PI / 180.0),
                    Math.Sin(_edit.GimbalMaxDeg * Math.PI / 180.0)));
            }
            Slider(Loc.T("音效音量", "Sound volume"), ref _edit.SoundGain, 0f, 2f, "F2", " ×");
            GUILayout.Space(4f);
            // Settings above are drawn even without a result, so nozzle and vectoring stay
            // editable when the solve fails.
            if (_preview == null) { GUILayout.Label(Loc.T("没有结果。", "No result.")); return; }
            // A failed solve lists its errors and warnings and stops, hiding every figure below.
            if (!_preview.Ok)
            {
                for (int f = 0; f < _preview.Errors.Count; f++) GUILayout.Label("<color=#ff6666>✗ " + _preview.Errors[f] + "</color>");
                for (int f = 0; f < _preview.Warnings.Count; f++) GUILayout.Label("<color=#ffcc44>! " + _preview.Warnings[f] + "</color>");
                return;
            }
            Row(Loc.T("推力", "Thrust"), _preview.Thrust / 1000.0, "kN", "F2");
            if (!string.IsNullOrEmpty(_cappedNote)) GUILayout.Label("<color=#ff9933>! " + _cappedNote + "</color>");
            Row(Loc.T("单位推力", "Specific thrust"), _preview.FnPerMdot, "N/(kg/s)", "F0");
            Row(Loc.T("SFC", "SFC"), _preview.Sfc, "kg/(N·h)", "F4");
            // Dividing by 0.10197 kgf per newton turns kg/(N·h) into the numerically equal
            // kg/(kgf·h), that is lb/(lbf·h): 0.07 prints as 0.686.
            Row(Loc.T("SFC", "SFC"), _preview.Sfc / 0.10197, "lb/(lbf·h)", "F3");
            Row(Loc.T("燃油流量", "Fuel flow"), _preview.FuelFlow, "kg/s", "F3");
            if (_idleFuel > 1.0e-6)
            {
                Row(Loc.T("最低喷油量（只读）", "Minimum fuel flow (read-only)"), _idleFuel, "kg/s", "F3");
                // Design fuel flow over idle flow: 0.6 kg/s against 0.05 kg/s prints 12.0×.
                if (_preview.FuelFlow > 1.0e-6)
                    GUILayout.Label(string.Format(Loc.T(
                        "  设计点耗油是最低量的 {0:F1} 倍", "  The design point burns {0:F1}× the minimum"), _preview.FuelFlow / _idleFuel));
            }
            GUILayout.Space(3f);
            Row(Loc.T("进气量", "Intake airflow"), _preview.MdotAir, "kg/s", "F1");
            Row(Loc.T("核心流量", "Core airflow"), _preview.MdotCore, "kg/s", "F1");
            Row(Loc.T("涵道比", "Bypass ratio"), _preview.Bpr, "", "F2");
            Row(Loc.T("总增压比", "Overall pressure ratio"), _preview.Opr, "", "F2");
            Row(Loc.T("风扇压比", "Fan pressure ratio"), _preview.Fpr, "", "F2");
            {
                // Stage loading line appears only when the report over the solved stages is Ok.
                StageLoadReport slr = StageLoadReport.Of(_preview.Stages);
                if (slr.Ok) GUILayout.Label(string.Format(
                    Loc.T("级间负荷　{0}", "Stage loading　{0}"), slr.Describe()));
            }
            GUILayout.Space(3f);
            // P2 prints each loss fraction as a percentage with two decimals: 0.0123 becomes
            // 1.23%.
            GUILayout.Label(string.Format(Loc.T(
                "管道损失　进气 {0:P2}｜核心 {1:P2}｜排气 {2:P2}｜外涵 {3:P2}（整机 {4:F2} m）",
                "Duct loss　intake {0:P2} | core {1:P2} | exhaust {2:P2} | bypass {3:P2} (engine {4:F2} m)"), _preview.DuctInletLoss,
                _preview.DuctCoreLoss, _preview.DuctExhaustLoss, _preview.DuctBypassLoss, _edit.EffectiveLength));

            GUILayout.Space(3f);
            Row("T3", _preview.T3, "K", "F0");
            Row("T4", _preview.T4, "K", "F0");
            Row("T5 / EGT", _preview.T5, "K", "F0");
            // T7 is shown only for afterburning designs.
            if (_edit.Afterburner.Enabled) Row("T7", _preview.T7, "K", "F0");
            Row("P3", _preview.P3 / 1000.0, "kPa", "F1");
            GUILayout.Space(3f);
            // One row per entry in the spool dictionary, in the dictionary's own order: rpm, then the "%" entries.
            foreach (System.Collections.Generic.KeyValuePair<string, double> kv in _preview.Spool)
                Row(kv.Key, kv.Value, kv.Key.EndsWith("%") ? "%" : "rpm", "F1");
            GUILayout.Label(_preview.SelfSustaining ? Loc.T("自持：是", "Self-sustaining: yes") : Loc.T("<color=#ff6666>自持：否</color>", "<color=#ff6666>Self-sustaining: no</color>"));
            Row(Loc.T("压气机功", "Compressor power"), _preview.WComp / 1.0e6, "MW", "F2");
            Row(Loc.T("风扇功", "Fan power"), _preview.WFan / 1.0e6, "MW", "F2");
            DrawMassBlock();
            GUILayout.Label(string.Format(Loc.T("设计点求解 {0:F1} ms", "Design-point solve {0:F1} ms"), _previewSeconds));
        }

        // ==================================================== Simple mode

        private void DrawSimpleParams()
        {
            // Simple-mode inputs: targets such as bypass ratio, pressure ratio and temperatures
            // instead of geometry; each slider writes into _simpleEdit and recomputes.
            GUILayout.Label(Loc.T("<b>简单模式参数</b>", "<b>Simple mode parameters</b>"));
            GUILayout.Label(Loc.T("只给目标，不给几何。适合快速试一台机器能不能跑。", "Goals only, no geometry. Good for finding out quickly whether an engine will run at all."));
            _simpleEdit.Name = Text(Loc.T("名称", "Name"), _simpleEdit.Name);
            SimpleTechSelector();
            bool turbo = _simpleEdit.Kind == EngineKind.Turbofan;
            GUILayout.BeginHorizontal();
            // Changing kind normalizes the simple draft before recomputing, as Recompute does
            // again itself.
            if (OptionButton(turbo, Loc.T("涡扇（含风扇与涵道）", "Turbofan (fan + bypass)"))) { if (!turbo) { _simpleEdit.Kind = EngineKind.Turbofan; _simpleEdit.Normalize(); Recompute(); } }
            if (OptionButton(!turbo, Loc.T("涡喷（无风扇）", "Turbojet (no fan)"))) { if (turbo) { _simpleEdit.Kind = EngineKind.Turbojet; _simpleEdit.Normalize(); Recompute(); } }
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            Slider(Loc.T("发动机直径", "Engine diameter"), ref _simpleEdit.Diameter, 0.2f, 3.0f, "F2", " m");
            GUILayout.Space(6f);
            GUILayout.Label(Loc.T("<b>循环目标</b>", "<b>Cycle goals</b>"));
            // Bypass and fan pressure ratio controls exist only for turbofans.
            if (_simpleEdit.Kind == EngineKind.Turbofan)
            {
                Slider(Loc.T("涵道比 BPR", "Bypass ratio BPR"), ref _simpleEdit.Bpr, 0f, 12f, "F2", "");
                GUILayout.Label(string.Format(Loc.T(
                    "　风扇压比按统计式：{0:F2}（可下面覆盖）", "　Fan pressure ratio from the statistic: {0:F2} (overridable below)"), Simple.FprFromBpr(_simpleEdit.Bpr)));
                Slider(Loc.T("风扇压比覆盖（0=自动）", "Fan PR override (0 = auto)"), ref _simpleEdit.Fpr, 0f, 3f, "F2", "");
            }
            Slider(Loc.T("总增压比 OPR", "Overall pressure ratio OPR"), ref _simpleEdit.Opr, 2f, 45f, "F1", "");
            Slider(Loc.T("燃烧室出口温度 T4", "Burner exit temperature T4"), ref _simpleEdit.T4, 800f, 2200f, "F0", " K");
            Slider(Loc.T("慢车 T4（0=自动 55%）", "Idle T4 (0 = auto, 55%)"), ref _simpleEdit.T4Idle, 0f, 1800f, "F0", " K");
            GUILayout.Space(6f);
            GUILayout.Label(Loc.T("<b>排气与加力</b>", "<b>Exhaust and afterburner</b>"));
            Slider(Loc.T("排气温度 T7 / EGT 上限", "EGT limit / T7"), ref _simpleEdit.TExhaust, 0f, 2200f, "F0", " K");
            GUILayout.Label(Loc.T("　不配加力时它是 EGT 上限；配了加力它就是 T7。", "　Without an afterburner this is the EGT limit; with one it is T7."));
            Slider(Loc.T("加力喷油量 far_ab（0=不加力）", "far_ab (0 = none)"), ref _simpleEdit.AbFuelRatio, 0f, 0.045f, "F4", "");
            // The throttle gate appears only once an afterburner fuel ratio above zero is set.
            if (_simpleEdit.AbFuelRatio > 0.0)
                Slider(Loc.T("加力油门门槛", "Afterburner throttle gate"), ref _simpleEdit.AbThrottle, 0.5f, 1f, "F2", "");
            GUILayout.Space(6f);
            GUILayout.Label(Loc.T("<b>设计点与环境</b>", "<b>Design point & environment</b>"));
            Slider(Loc.T("设计马赫", "Design Mach"), ref _simpleEdit.DesignMach, 0f, 2.5f, "F2", "");
            Slider(Loc.T("设计高度", "Design altitude"), ref _simpleEdit.DesignAlt, 0f, 20000f, "F0", " m");
            Selector(Loc.T("喷管", "Nozzle"), ref _simpleEdit.Nozzle, NozzleNames);
            Slider(Loc.T("非设计点效率折减 k", "Off-design eff. factor k"), ref _simpleEdit.EtaOffdesignK, 0f, 1.5f, "F2", "");
        }

        /// <summary>
        /// Simple-mode readout; unlike the full readout, warnings appear only above a successful
        /// result, and a failed solve shows errors alone.
        /// </summary>
        private void DrawSimpleReadout()
        {
            GUILayout.Label(Loc.T("<b>设计点读数</b>", "<b>Design-point readout</b>"));
            if (_simplePreview == null) { GUILayout.Label(Loc.T("没有结果。", "No result.")); return; }
            if (!_simplePreview.Ok)
            {
                for (int i = 0; i < _simplePreview.Errors.Count; i++) GUILayout.Label("<color=#ff6666>✗ " + _simplePreview.Errors[i] + "</color>");
                return;
            }
            for (int i = 0; i < _simplePreview.Warnings.Count; i++) GUILayout.Label("<color=#ffcc44>! " + _simplePreview.Warnings[i] + "</color>");
            Row(Loc.T("推力", "Thrust"), _simplePreview.Thrust / 1000.0, "kN", "F2");
            Row(Loc.T("单位推力", "Specific thrust"), _simplePreview.FnPerMdot, "N/(kg/s)", "F0");
            Row(Loc.T("SFC", "SFC"), _simplePreview.Sfc, "kg/(N·h)", "F4");
            Row(Loc.T("SFC", "SFC"), _simplePreview.Sfc / 0.10197, "lb/(lbf·h)", "F3");
            Row(Loc.T("燃油流量", "Fuel flow"), _simplePreview.FuelFlow, "kg/s", "F3");
            GUILayout.Space(3f);
            Row(Loc.T("进气量", "Intake airflow"), _simplePreview.MdotAir, "kg/s", "F1");
            Row(Loc.T("核心流量", "Core airflow"), _simplePreview.MdotCore, "kg/s", "F1");
            Row(Loc.T("涵道比", "Bypass ratio"), _simplePreview.Bpr, "", "F2");
            Row(Loc.T("总增压比", "Overall pressure ratio"), _simplePreview.Opr, "", "F2");
            Row(Loc.T("风扇压比", "Fan pressure ratio"), _simplePreview.Fpr, "", "F2");
            GUILayout.Space(3f);
            Row("T3", _simplePreview.T3, "K", "F0");
            Row("T4", _simplePreview.T4, "K", "F0");
            Row("T5 / EGT", _simplePreview.T5, "K", "F0");
            // T7 is printed only when the result carries a positive value.
            if (_simplePreview.T7 > 0.0) Row("T7", _simplePreview.T7, "K", "F0");
            Row("P3", _simplePreview.P3 / 1000.0, "kPa", "F1");
            GUILayout.Space(3f);
            Row("N1", _simplePreview.N1Pct, "%", "F1");
            Row("N2", _simplePreview.N2Pct, "%", "F1");
            Row(Loc.T("N1 转速", "N1 speed"), _simplePreview.N1Rpm, "rpm", "F0");
            Row(Loc.T("N2 转速", "N2 speed"), _simplePreview.N2Rpm, "rpm", "F0");
            GUILayout.Label(_simplePreview.SelfSustaining ? Loc.T("自持：是", "Self-sustaining: yes") : Loc.T("<color=#ff6666>自持：否</color>", "<color=#ff6666>Self-sustaining: no</color>"));
            if (_simplePreview.TurbineLimited)
                GUILayout.Label(Loc.T("<color=#ffcc44>涡轮落压比已到可用上限，涡轮少抽了功。</color>", "<color=#ffcc44>Turbine pressure ratio hit its usable limit; less work is drawn than needed.</color>"));
            DrawMassBlock();
            GUILayout.Label(string.Format(Loc.T("设计点求解 {0:F1} ms", "Design-point solve {0:F1} ms"), _previewSeconds));
        }

        /// <summary>
        /// Same era buttons as the full model, but they store a TechLevel object; a draft without
        /// one is shown as 1970s.
        /// </summary>
        private void SimpleTechSelector()
        {
            string[] names = new[] { "1940s", "1960s", "1970s", "1990s", "2010s" };
            string cur = _simpleEdit.Tech != null ? _simpleEdit.Tech.Name : "1970s";
            GUILayout.BeginHorizontal();
            GUILayout.Label(H(Loc.T("技术年代", "Technology era")), GUILayout.Width(130f));
            for (int i = 0; i < names.Length; i++)
            {
                if (OptionButton(cur == names[i], names[i], GUILayout.Width(54f)) && cur != names[i])
                { _simpleEdit.Tech = TechLevel.Get(names[i]); Recompute(); }
            }
            GUILayout.EndHorizontal();
        }

        // ==================================================== Grid

        private void DrawGrid()
        {
            // Grid tools for the bound part: build its grid, copy this design to same-type
            // engines, and open the heat map or test bench windows.
            GUILayout.Label(Loc.T("<b>性能网格</b>", "<b>Performance grid</b>"));
            GUILayout.Label(Loc.T("飞行中不跑求解器，只在这张表里三线性内插。", "No solver in flight: it trilinearly interpolates this table."));
            GUILayout.BeginHorizontal();
            int newGrid = GUILayout.Toolbar(_gridTab, new[] { Loc.T("推力", "Thrust"), Loc.T("SFC", "SFC") });
            if (newGrid != _gridTab) _gridTab = newGrid;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The active draft is applied without a rebuild, the grid is marked dirty, then
            // EnsureReady and RebuildGrid run in that order; the status reports the grid summary
            // or a build failure.
            if (GUILayout.Button(Loc.T("构建网格", "Build grid")) && _target != null)
            {
                if (_useSimple)
                    _target.ApplySimpleDesign(_simpleEdit.Clone(), false);
                else
                    _target.ApplyDesign(_edit.Clone(), false);
                _target.GridDirty = true;
                _target.EnsureReady();
                _target.RebuildGrid();
                _status = Loc.T("网格：", "Grid: ") + (_target.Grid != null ? _target.Grid.Summary() : Loc.T("构建失败", "build failed"));
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Loc.T("同型全部跟着改", "Sync all same type"), GUILayout.Width(160f)) && _target != null)
            {
                // 设计处处从本机出、飞中只查这张表——别处的发动机不会自己跟着跳，
                // 改一台之后要用这个按钮把同型机的设计与网格拉过来。
                int n = _target.SyncToSameType();
                // Sync returns how many other engines received the design; zero gets its own
                // message.
                _status = n > 0
                    ? Loc.T("已经同步给 ", "Synced to ") + n + Loc.T(" 台同型发动机", " same-type engines")
                    : Loc.T("船上没有别的同型发动机", "No other same-type engine on this vessel");
            }
            GUILayout.Label(Loc.T("已经改跑偏、或者老存档里两台不一样的，用这个点名覆盖。", "For engines that drifted, or old saves where the two differ: force this one onto them."), GUILayout.ExpandWidth(false));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The heat map gets a clone of the full-model draft, so later edits here do not change
            // an open map.
            if (GUILayout.Button(Loc.T("热力图（独立窗口）", "Heat map (window)"), GUILayout.Width(160f)) && _target != null && _edit != null)
                GaldeRoHeatmapWindow.Open(_target, _edit.Clone());
            GUILayout.Label(Loc.T("按当前油门算一张高度×速度的推力图，鼠标移上去读点。", "Altitude × speed thrust map at the current throttle; hover to read a point."), GUILayout.ExpandWidth(false));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Loc.T("发动机测试台…", "Engine test bench…"), GUILayout.Width(160f)) && _target != null)
                GaldeRoBenchWindow.Open(_target);
            GUILayout.Label(Loc.T("挑高度/马赫/油门开机，或扫一整条剖面看趋势。", "Pick altitude/Mach/throttle, or sweep a whole profile."), GUILayout.ExpandWidth(false));
            GUILayout.EndHorizontal();
            // The summary of the part's current grid is shown whenever one exists.
            if (_target != null && _target.Grid != null)
            {
                GUILayout.Label(_target.Grid.Summary());
                GUILayout.Label(Loc.T("旧网格只在本页保留作对照；飞行中已改走实时解算。", "The old grid is kept on this page for comparison only; flight uses live solving."));
            }
        }

        /// <summary>只读质量摘要。</summary>
        private void DrawMassBlock()
        {
            // Mass comes from Recompute; null means the estimate threw, and this message replaces
            // the block.
            if (_mass == null) { GUILayout.Label(Loc.T("质量：估算失败", "Mass: estimate failed")); return; }
            GUILayout.Space(6f);
            /* 不塞进一行：窗宽有限，塞不下的数会从右边跑出去。 */
            GUILayout.Label(string.Format(Loc.T(
                "干重 {0:F0} kg   ·   推重比 {1:F2}   ·   造价 {2:N0} funds", "Dry {0:F0} kg   ·   T/W {1:F2}   ·   Cost {2:N0} funds"),
                _mass.TotalDry, _mass.ThrustToWeight, _mass.Cost));
            // Component masses in kilograms from the same estimate as the totals above.
            GUILayout.Label(string.Format(Loc.T(
                "风扇 {0:F0} · 压气机 {1:F0}", "Fan {0:F0} · Compressor {1:F0}"), _mass.Fan, _mass.Compressor),
                GUILayout.ExpandWidth(false));
            GUILayout.Label(string.Format(Loc.T(
                "涡轮 {0:F0} · 机匣 {1:F0} · 燃烧室 {2:F0} · 附件 {3:F0} kg", "Turbine {0:F0} · Casing {1:F0} · Burner {2:F0} · Accessory {3:F0} kg"),
                _mass.Turbine, _mass.Casing, _mass.Burner, _mass.Accessory), GUILayout.ExpandWidth(false));
        }

        /// <summary>
        /// Checks column for either mode: an overall level with counts, then findings in the
        /// report's order inside a fixed 400-pixel scroll view.
        /// </summary>
        private void DrawChecks()
        {
            GUILayout.Label(Loc.T("<b>判据</b>", "<b>Checks</b>"));
            // Without a report, a single placeholder label is shown.
            if (_report == null) { GUILayout.Label("无"); return; }
            string worst = _report.Worst;
            GUILayout.Label(string.Format(Loc.T("总体：<color={0}>{1}</color>（{2} 条警告 / {3} 条不合格）",
                "Overall: <color={0}>{1}</color> ({2} warnings / {3} failures)"),
                ColorOf(worst), worst, _report.Warns.Count, _report.Fails.Count));
            _checksScroll = GUILayout.BeginScrollView(_checksScroll, GUILayout.Height(400f));
            // Any warning or failure switches the listing to problem mode; the passing count is
            // then printed as a separate line.
            bool problems = (_report.Fails.Count + _report.Warns.Count) > 0;
            var rows = _report.Ordered(problems);
            for (int i = 0; i < rows.Count; i++)
            {
                Finding f = rows[i];
                GUILayout.Label($"<color={ColorOf(f.LevelValue)}>[{f.LevelValue}]</color> {f.Message}");
            }
            if (problems && _report.OkCount > 0)
                GUILayout.Label(string.Format(Loc.T("<color=#77dd77>另有 {0} 条通过（出问题时只列要看的）</color>",
                    "<color=#77dd77>{0} other checks pass (only problems are listed)</color>"), _report.OkCount));
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// FAIL is red, WARN amber, and every other level, including an unknown one, green.
        /// </summary>
        private static string ColorOf(string level)
        {
            if (level == "FAIL") return "#ff5555";
            if (level == "WARN") return "#ffcc44";
            return "#77dd77";
        }

        /// <summary>
        /// Tooltip texts keyed by the exact label strings passed to H(); lookups go through
        /// HintIndex.Find. The keys are built once with the language active when the type
        /// initializes.
        /// </summary>
        private static readonly Dictionary<string, string> Hints = new Dictionary<string, string>
        {
            { Loc.T("减速齿轮比（1=直驱）", "Gear ratio (1 = direct)"),
              Loc.T("风扇相对低压轴的减速比。1 = 直驱；大于 1 时风扇转得比低压涡轮慢，叶尖速度和外流噪声跟着降，代价是齿轮箱的重量、一段轴向长度，以及轴功率的 1/效率。",
                    "How much slower the fan turns than the LP shaft. 1 = direct drive. A geared fan cuts tip speed and fan noise; the price is gearbox mass, extra axial length and about one over efficiency of the shaft power.") },
            { Loc.T("齿轮效率（0=0.995）", "Gear efficiency (0 = 0.995)"),
              Loc.T("齿轮啮合效率。0 = 用缺省 0.995。每少一个千分点，那部分功率都变成滑油里的热，风扇拿不到。",
                    "Gear-mesh efficiency. 0 = the default 0.995. Every point lost turns into heat in the oil, not into fan power.") },
            { Loc.T("放气比例", "Bleed fraction"),
              Loc.T("从压气机抽走的气占进口流量的比例。这些气不进喷管（去冷却或座舱），所以推力与核心流量一起减少。",
                    "Share of the inlet flow taken off the compressor for cooling or the cabin. It never reaches the nozzle, so thrust and core flow both drop.") },
            { Loc.T("最大偏转角", "Maximum deflection"),
              Loc.T("喷管可偏转到多少度。偏转只改推力方向，不增加推力大小；角度越大侧向分量越多、轴向越少。",
                    "How far the nozzle can vector. Vectoring turns thrust, it does not add any: more sideways, less axial.") },
            { Loc.T("技术年代", "Technology era"),
              Loc.T("决定一整组常数：材料耐温、压气机与涡轮效率、燃烧室压损、造价。同一份几何换个年代，性能会差一截。",
                    "One knob for a whole era of constants: material limits, efficiencies, burner loss and cost.") },
            { Loc.T("机匣进气口直径 a", "Casing inlet diameter a"),
              Loc.T("发动机机匣自己的进气口径（唇口对接那一圈）。进气道零件的捕获面积由零件决定，不在这里。",
                    "The engine casing's own inlet diameter (the lip ring). An intake part brings its own capture area and is not covered here.") },
            { Loc.T("整机长度", "Overall length"),
              Loc.T("唇口到喷口的总长。按各部件 axial 尺寸自动算出（不能直接设）：压气机/涡轮每级加长、燃烧室更长，机器就更长；长度进管道摩擦、质量与外形。",
                    "Not set directly: the sum of every part's axial size. A longer engine costs duct friction and mass.") },
            { Loc.T("核心机进口直径（0=自动）", "Core inlet dia (0 = auto)"),
              Loc.T("压气机进口直径。0 = 按设计点流量与面马赫 0.5 自动反算。",
                    "Compressor inlet diameter. 0 = back-calculated from design-point flow at face Mach 0.5.") },
            { Loc.T("设计马赫", "Design Mach"),
              Loc.T("标定点马赫。冲压升温、进气总压恢复、换算流量都按它算——不是飞行时的马赫。",
                    "Mach at the calibration point. Ram rise, inlet pressure recovery and corrected flow all use it - not the flight Mach.") },
            { Loc.T("设计高度", "Design altitude"),
              Loc.T("标定点高度，ISA 温度压力从这里取。改它会把整台机器的标定点搬到天上。",
                    "Calibration altitude; ISA pressure and temperature come from here. Moving it moves the engine's whole design point skyward.") },
            { Loc.T("涵道比覆盖（0=自动）", "BPR override (0 = auto)"),
              Loc.T("0 = 由风扇与核心机流量比自动算。填了就强制用它，用于试「这台的涵道比再大一点会怎样」。",
                    "0 = derived from the fan-to-core flow ratio. A number here forces it, handy for asking what a slightly higher bypass would do.") },
            { Loc.T("风扇直径", "Fan diameter"),
              Loc.T("风扇叶尖直径。叶尖速度被马赫上限锁住，所以直径越大转速越低、流量越大。",
                    "Fan tip diameter. Tip speed is capped by Mach, so a larger fan turns slower and moves more air.") },
            { Loc.T("叶片级数", "Blade stages"),
              Loc.T("风扇级数。多一级多一份压比，也多一份质量与阻力。",
                    "Fan stage count. Each stage adds pressure ratio, mass and drag.") },
            { Loc.T("轮毂/叶尖比", "Hub/tip ratio"),
              Loc.T("轮毂半径/叶尖半径。越小叶片越长、涵道越薄；太大会让气流通道扁得没有流量。",
                    "Hub radius over tip radius. Smaller means longer blades and a thinner annulus; too large and the annulus is too flat to pass flow.") },
            { Loc.T("叶片数（0=按直径自动）", "Blade count (0 = from diameter)"),
              Loc.T("只改外形，不改性能。自动档按每米半径 28 片估（CFM56-7B 1.55 m 是 22 片宽弦，PW4000 2.54 m 是 38 片薄弦）。",
                    "Shape only, not performance. Auto assumes 28 blades per metre of radius (CFM56-7B: 22 wide-chord; PW4000: 38 thin).") },
            { Loc.T("装了自己的声音", "Own base sound"),
              Loc.T("默认让 RSE 放基础层（两套循环叠一起会打拍）。RSE 是按零件名打补丁的第三方模组，哪天它不认这台机器了，勾上这个就由我们三层全放。",
                    "RSE usually owns the base layer, since two loops beat against each other. Tick only if RSE stops recognising this engine.") },
            { Loc.T("音效音量", "Sound volume"),
              Loc.T("三层声音（气流轰鸣/压气机啸叫/加力轰爆）的总音量。装了 RSE 时基础层让给 RSE，我们只补加力层。",
                    "Master volume for our three layers. With RSE the base layer is theirs and we only add the afterburner.") },
            { Loc.T("风扇压比（0=自动）", "Fan PR (0 = auto)"),
              Loc.T("0 = 按叶尖速度与载荷系数算。压比越高外涵射流越快，加力增益越小。",
                    "0 = derived from tip speed and loading coefficient. A higher ratio means a faster bypass jet and less afterburner gain.") },
            { Loc.T("  形式", "  Form"),
              Loc.T("轴流：级数多、单级压比小、效率高。离心：单级压比大但最多 2 级，效率低一点。",
                    "Axial: many stages, small per-stage ratio, high efficiency. Centrifugal: a big single-stage ratio but at most 2 stages, a little less efficient.") },
            { Loc.T("  级数", "  Stages"),
              Loc.T("级数只约束「这台机器能不能吃掉这份压比/温降」，不直接给推力。0 级 = 不存在。",
                    "Stages bound the pressure ratio this machine can take; they add no thrust on their own. 0 = absent.") },
            { Loc.T("  叶尖直径", "  Tip diameter"),
              Loc.T("转子叶尖直径。叶尖速度被马赫上限锁死，所以改直径改的是转速，不是功率。",
                    "Rotor tip diameter. Tip speed is capped by Mach, so changing diameter changes speed, not power.") },
            { Loc.T("  轮毂/叶尖比", "  Hub/tip ratio"),
              Loc.T("轮毂比越大，通流面积越小、轴向速度越高，流量系数 φ 跟着变。",
                    "A larger hub-to-tip ratio narrows the annulus and raises axial velocity, and the flow coefficient follows.") },
            { Loc.T("  载荷系数 ×", "  Loading factor ×"),
              Loc.T("ψ，这一级的做功系数。温升 ∝ ψU²，所以调它等于加强或削弱这一级。",
                    "psi, the work coefficient of this stage. Temperature rise scales with psi times U squared, so this knob strengthens or weakens the stage.") },
            { Loc.T("  挂在第几轴", "  Shaft"),
              Loc.T("这一级由哪根轴带着转。轴数在总体页改。",
                    "Which shaft drives this stage. Shaft count is set on the general page.") },
            { Loc.T("  驱动第几轴", "  Drives shaft"),
              Loc.T("这台涡轮给哪根轴供功。和压气机对不上就会出现「轴带不动自己」。",
                    "Which shaft this turbine powers. Mismatch it against the compressor and the shaft cannot drive itself.") },
            { Loc.T("长度", "Length"),
              Loc.T("火焰筒长度。太短油滴烧不完（效率掉、油耗涨），太长掺混压损涨。",
                    "Liner length. Too short and the fuel does not burn out (efficiency drops, fuel flow climbs); too long and mixing losses climb.") },
            { Loc.T("出口温度 T4", "Exit temperature T4"),
              Loc.T("涡轮前温度。设计点锁住它，所以效率的代价落在油耗上而不是推力上。",
                    "Turbine entry temperature. It is pinned at the design point, so the price of efficiency shows up in fuel burn rather than thrust.") },
            { Loc.T("总压损失 ΔP/P（-1=按型查表）", "Pressure loss ΔP/P (-1=tbl)"),
              Loc.T("-1 = 按型式查表：罐式约 7.5%、罐环 6%、环形 4.5%、短环形 5.5%。",
                    "-1 = look up by type: can about 7.5%, can-annular 6%, annular 4.5%, short annular 5.5%.") },
            { Loc.T("燃烧效率（-1=按型查表）", "Combustion eff. (-1 = table)"),
              Loc.T("-1 = 按型式查表。火焰筒太短会在这个值上打折。",
                    "-1 = look up by type. A short liner is discounted on this number.") },
            { Loc.T("火焰筒长径比 L/H（0=按型）", "Liner L/H (0 = from type)"),
              Loc.T("0 = 按型式。低于 1.6 油滴来不及烧完，超过 3.5 压损开始明显涨。",
                    "0 = by type. Below 1.6 the droplets do not finish burning; above 3.5 pressure loss starts to climb.") },
            { Loc.T("罐数（0=按型，环形无罐）", "Cans (0 = from type; annular has none)"),
              Loc.T("罐式/罐环的火焰筒个数。0 = 按型式（罐式 8、罐环 10）。环形没有罐。",
                    "Liner count for can and can-annular types. 0 = by type (can 8, can-annular 10). Annular has none.") },
            { Loc.T("喷油量 far_ab（0=按温度）", "far_ab (0 = from T)"),
              Loc.T("0 = 按加力出口温度反算。填了就强制用它，可以和出口温度对不上。",
                    "0 = back-calculated from afterburner exit temperature. A number here forces it and may then disagree with the exit temperature.") },
            { Loc.T("加力段长度（0=按核心机自适应）", "AB length (0 = fit core)"),
              Loc.T("涡轮出口到喷管之间那一节独立筒体。0 = 按核心机半径自动给（约 3.4 倍半径）。它只改外形与质量，不改推力。",
                    "Separate barrel between turbine exit and nozzle; 0 = about 3.4 core radii. Shape and mass only.") },
            { Loc.T("加力出口温度 T7", "AB exit temperature T7"),
              Loc.T("加力段出口温度。它同时决定尾焰分档（暖/中/热）与涡轮后的热负荷。",
                    "Afterburner exit temperature. It sets both the plume tier (warm/mid/hot) and the heat load behind the turbine.") },
            { Loc.T("点亮油门", "Light throttle"),
              Loc.T("自动档下油门超过这个比例才开始点加力，之后按比例线性开到满——AJE 那种感觉。",
                    "In automatic mode the afterburner lights once the throttle passes this fraction, then opens linearly to full - the AJE feel.") },
            { Loc.T("喷管", "Nozzle"),
              Loc.T("收敛：简单、干态够用，加力会被自己喉道憋住。可变：面积随油门放大。收扩：只有落压比够高才值。",
                    "Converging chokes when the afterburner lights; variable opens with throttle; C-D only pays at high pressure ratio.") },
            { Loc.T("发动机直径", "Engine diameter"),
              Loc.T("简单模式的整机直径，用来估流量、外形与质量。",
                    "Whole-engine diameter in simple mode, used to estimate flow, shape and mass.") },
            { Loc.T("涵道比 BPR", "Bypass ratio BPR"),
              Loc.T("外涵/内涵流量比。0 = 涡喷，5 以上是民航大涵道。",
                    "Bypass-to-core flow ratio. 0 = turbojet; above 5 is a high-bypass airliner engine.") },
            { Loc.T("风扇压比覆盖（0=自动）", "Fan PR override (0 = auto)"),
              Loc.T("0 = 由单级风扇的叶尖速度算。大涵道民航机的风扇压比通常在 1.5~1.7。",
                    "0 = derived from a single-stage fan's tip speed. High-bypass airliner fans usually sit at 1.5-1.7.") },
            { Loc.T("总增压比 OPR", "Overall pressure ratio OPR"),
              Loc.T("设计点总压比，决定核心机要做多少功、排多少热。现代战斗机发动机 25~35。",
                    "Design-point overall pressure ratio; it sets how much work the core does and how much heat it rejects. Modern fighter engines run 25-35.") },
            { Loc.T("燃烧室出口温度 T4", "Burner exit temperature T4"),
              Loc.T("简单模式直接给涡轮前温度。它和 OPR 一起决定这台机器的推力上限。",
                    "Simple mode takes turbine entry temperature directly. Together with OPR it sets the thrust ceiling.") },
            { Loc.T("慢车 T4（0=自动 55%）", "Idle T4 (0 = auto, 55%)"),
              Loc.T("0 = 满油门 T4 的 55%。慢车推力占满油门 5~8% 才算像真的。",
                    "0 = 55% of full-throttle T4. A believable idle makes 5-8% of full thrust.") },
            { Loc.T("排气温度 T7 / EGT 上限", "EGT limit / T7"),
              Loc.T("排气温度上限，判据用它算超温与寿命。0 = 按技术年代算。",
                    "Exhaust temperature limit; the checks use it for overtemperature and life. 0 = by technology era.") },
            { Loc.T("加力喷油量 far_ab（0=不加力）", "far_ab (0 = none)"),
              Loc.T("0 = 这台机器没有加力。填了就是加力段的油气比。",
                    "0 = this engine has no afterburner. A number here is the afterburner fuel ratio.") },
            { Loc.T("加力油门门槛", "Afterburner throttle gate"),
              Loc.T("简单模式的加力门槛：油门过这个值就点火，全开全关。",
                    "Simple-mode afterburner threshold: light above this throttle, full on or full off.") },
            { Loc.T("非设计点效率折减 k", "Off-design eff. factor k"),
              Loc.T("偏离设计点后效率随转速掉多少。0 = 不掉（偏乐观），1 以上偏狠。",
                    "How much efficiency falls with speed off design. 0 = not at all (optimistic); above 1 is harsh.") },
        };

        /// <summary>
        /// Used by H() and the public hint queries; the result may be null when a label has no
        /// entry.
        /// </summary>
        private static string HintOf(string label) { return HintIndex.Find(Hints, label); }

        /// <summary>
        /// Labels with a hint carry it as GUIContent tooltip, which Unity puts into GUI.tooltip on
        /// hover for DrawHoverHint to draw.
        /// </summary>
        private static GUIContent H(string label)
        {
            string tip = HintOf(label);
            return tip != null ? new GUIContent(label, tip) : new GUIContent(label);
        }

        /// <summary>对外的提示查询。</summary>
        public static string HintOfPublic(string label) { return HintOf(label); }

        /// <summary>
        /// Entry count and key list of the hint table, exposed for callers outside the window.
        /// </summary>
        public static int HintCount { get { return Hints.Count; } }

        public static List<string> HintKeys()
        {
            var keys = new List<string>();
            foreach (KeyValuePair<string, string> kv in Hints) keys.Add(kv.Key);
            return keys;
        }

        /// <summary>
        /// Summarizes the hint table: its size, then a fixed sample of labels, each with the first
        /// eight characters of its hint or a none marker, separated by a bar but with none after
        /// the last.
        /// </summary>
        public static string DescribeHints()
        {
            string[] sample = { "进气道直径 a", Loc.T("  级数", "  Stages"), Loc.T("长度", "Length"), Loc.T("整机长度", "Overall length"),
                Loc.T("点亮油门", "Light throttle"), Loc.T("喷管", "Nozzle"), "完全没登记的项" };
            var sb = new System.Text.StringBuilder();
            sb.Append(Loc.T("提示表 ", "hint table ")).Append(Hints.Count).Append(" 条｜抽样 ");
            for (int i = 0; i < sample.Length; i++)
            {
                string tip = HintOf(sample[i]);
                sb.Append(sample[i].Trim()).Append('=');
                sb.Append(tip == null ? Loc.T("（没有）", "(none)") : tip.Substring(0, Math.Min(8, tip.Length)) + "…");
                if (i < sample.Length - 1) sb.Append("\uff5c");
            }
            return sb.ToString();
        }

        private static bool Text(ref string s, string v) { s = v; return true; }

        /// <summary>
        /// A null value shows as an empty field; the edited text is returned for the caller to
        /// store.
        /// </summary>
        private static string TextField(string label, string value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(H(label), GUILayout.Width(190f));
            string v = GUILayout.TextField(value ?? "", GUILayout.Width(180f));
            GUILayout.EndHorizontal();
            return v;
        }

        /// <summary>
        /// Private wrapper used by the name fields in both modes.
        /// </summary>
        private string Text(string label, string value) { return TextField(label, value); }

        /// <summary>
        /// Draws the era buttons, stores a new choice into the draft and recomputes at once, and
        /// returns the name now selected.
        /// </summary>
        private string TechSelector()
        {
            string[] names = new[] { "1940s", "1960s", "1970s", "1990s", "2010s" };
            GUILayout.BeginHorizontal();
            GUILayout.Label(H(Loc.T("技术年代", "Technology era")), GUILayout.Width(130f));
            string cur = _edit.TechName;
            for (int i = 0; i < names.Length; i++)
            {
                if (OptionButton(cur == names[i], names[i], GUILayout.Width(54f)) && cur != names[i])
                {
                    cur = names[i];
                    _edit.TechName = cur;
                    Recompute();
                }
            }
            GUILayout.EndHorizontal();
            return cur;
        }

        /// <summary>
        /// Float slider that returns true when moved. Unity clamps the slider to its range, so a
        /// stored value outside it, such as 2500 against a 2200 maximum, is written back as the
        /// limit and recomputed when the page draws. With live false the caller must recompute.
        /// </summary>
        private bool Slider(string label, ref double value, float min, float max, string fmt, string unit, bool live = true)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(H(label), GUILayout.Width(190f));
            // The slider works in float, so the double value is narrowed for drawing and widened
            // back.
            double v = GUILayout.HorizontalSlider((float)value, min, max, GUILayout.Width(140f));
            GUILayout.Label(value.ToString(fmt) + unit, GUILayout.Width(74f));
            GUILayout.EndHorizontal();
            if (Math.Abs(v - value) > 1e-9)
            {
                value = v;
                if (live) Recompute();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Integer slider: the float position rounds to the nearest whole number, and only a
        /// different integer is written and recomputed.
        /// </summary>
        private bool SliderI(string label, ref int value, int min, int max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(H(label), GUILayout.Width(190f));
            int v = Mathf.RoundToInt(GUILayout.HorizontalSlider(value, min, max, GUILayout.Width(140f)));
            GUILayout.Label(v.ToString(), GUILayout.Width(48f));
            GUILayout.EndHorizontal();
            if (v != value) { value = v; Recompute(); return true; }
            return false;
        }

        /// <summary>
        /// Writes and recomputes only when the toggle state actually changes.
        /// </summary>
        private bool Toggle(ref bool value, string label, params GUILayoutOption[] options)
        {
            bool v = GUILayout.Toggle(value, label, options);
            if (v != value) { value = v; Recompute(); return true; }
            return false;
        }

        /// <summary>
        /// Enum chooser that maps button k to the enum value with integer k. Types that are not
        /// enums draw nothing and return false; the number of buttons is the smaller of the caption
        /// count and the enum's value count.
        /// </summary>
        private bool Selector<T>(string label, ref T value, string[] names) where T : struct, IConvertible
        {
            if (!typeof(T).IsEnum) return false;
            GUILayout.BeginHorizontal();
            GUILayout.Label(H(label), GUILayout.Width(130f));
            int cur = Convert.ToInt32(value), v = cur;
            for (int k = 0; k < Mathf.Min(names.Length, Enum.GetValues(typeof(T)).Length); k++)
                if (OptionButton(cur == k, names[k], GUILayout.Width(84f))) v = k;
            GUILayout.EndHorizontal();
            if (v != cur) { value = (T)Enum.ToObject(typeof(T), v); Recompute(); return true; }
            return false;
        }

        /// <summary>
        /// Marks the selected option with a box glyph and returns the button's click.
        /// </summary>
        private static bool OptionButton(bool selected, string label, params GUILayoutOption[] opts)
        {
            return GUILayout.Button((selected ? "▣ " : "") + label, opts);
        }

        private static void Row(string label, double value, string unit, string fmt)
        {
            // The label is left-aligned and padded to 14 characters so values line up in a column.
            GUILayout.Label(string.Format("{0,-14}{1} {2}", label, value.ToString(fmt), unit));
        }
    }
}
