/*
 * Runs a single draggable window in the editor or flight scene that collects a design target
 * (role, Mach, altitude, thrust, tech era, afterburner choice), hands it to DesignWizard.Build and
 * shows the returned notes and conflicts. Open creates or reuses one persistent instance and binds
 * it to an engine module; OnGUI draws through Draw each frame while the window is visible.
 * Generate stores the result together with the input that produced it, so the footer can flag a
 * draft whose inputs have since been edited. Apply pushes the engine's current design onto
 * WizardUndo and the engine onto UndoTargets, installs a clone of the draft and opens the
 * designer; Undo pops both stacks together to put the earlier design back on the right engine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using GaldeRo.Core;
using GaldeRo.KSP;
using KSP.UI.Screens;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace GaldeRo.UI
{
    /// <summary>
    /// The design wizard window (not a modal takeover).
    ///
    /// The user only gives a *target* (role / design Mach / altitude / thrust / tech era); the
    /// wizard produces a sensible starting point; every value of that starting point carries its
    /// own reason (`WizardResult.Notes`); afterwards the user edits it with the existing designer,
    /// and the conflicts the combination is forced into are shown rather than hidden.
    ///
    /// The window clamps its own position to the screen inside `OnGUI`.
    /// </summary>
    public class GaldeRoWizardWindow : MonoBehaviour
    {
        private const int WindowId = 19027;

        private Rect _rect = new Rect(280f, 110f, 560f, 620f);
        /// <summary>
        /// Single window shared by every Open call; it is static so that reopening on another
        /// engine rebinds the same window instead of stacking a second one.
        /// </summary>
        private static GaldeRoWizardWindow _instance;
        // The engine each undo step belongs to, kept in the same order as WizardUndo.
        private static readonly Stack<ModuleGaldeRoEngine> UndoTargets = new Stack<ModuleGaldeRoEngine>();

        /// <summary>
        /// Engine module the window edits; Update hides the window once this or its part is gone.
        /// </summary>
        private ModuleGaldeRoEngine _target;
        private Vector2 _scroll;
        private bool _visible;

        private WizardRole _role = WizardRole.Fighter;
        /// <summary>
        /// Index into Techs, so it must stay within 0..Techs.Length-1; CurrentInput reads
        /// Techs[_techIndex] directly.
        /// </summary>
        private int _techIndex;
        /// <summary>
        /// The numeric targets are edited twice per frame, first by a slider and then by the
        /// matching text box, and the text strings below hold whatever the user typed, including
        /// unparseable text.
        /// </summary>
        private double _mach = 2.0;
        private double _altKm = 11.0;
        private double _thrustKn = 80.0;
        private string _thrustText = "80";
        private string _machText = "2.0";
        private string _altText = "11.0";
        /// <summary>
        /// Null means "follow the role default" (DesignWizard.DefaultAfterburner); true or false
        /// forces the afterburner on or off.
        /// </summary>
        private bool? _abOverride;
        private WizardResult _result;
        /// <summary>
        /// Input that produced _result; Draw compares it with the live inputs to decide whether the
        /// draft is stale.
        /// </summary>
        private WizardInput _genInput;
        private string _status = "";

        /// <summary>
        /// These labels are also the Tech values sent to the wizard and the names IndexOfTech
        /// matches against the design's TechName.
        /// </summary>
        private static readonly string[] Techs = new string[]
        {
            "1950s", "1960s", "1970s", "1980s", "1990s", "2000s", "2010s"
        };
        /// <summary>
        /// Roles and RoleValues are parallel arrays: the button label at index i selects the enum
        /// value at the same index, so they must stay in the same order and length.
        /// </summary>
        private static readonly string[] Roles = new string[]
        {
            Loc.T("战斗机", "Fighter"), Loc.T("截击机", "Interceptor"), Loc.T("轰炸机", "Bomber"),
            Loc.T("教练机", "Trainer"), Loc.T("运输机", "Transport")
        };
        private static readonly WizardRole[] RoleValues = new WizardRole[]
        {
            WizardRole.Fighter, WizardRole.Interceptor, WizardRole.Bomber, WizardRole.Trainer, WizardRole.Transport
        };

        /// <summary>
        /// Lazily creates the host GameObject on first use and marks it DontDestroyOnLoad so the
        /// window survives scene loads; every call, first or not, rebinds to the given engine and
        /// shows the window.
        /// </summary>
        public static void Open(ModuleGaldeRoEngine target)
        {
            if (_instance == null)
            {
                var go = new GameObject("GaldeRoWizardWindow");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<GaldeRoWizardWindow>();
            }
            _instance.Bind(target);
        }

        /// <summary>
        /// Seeds Mach, altitude and era from the engine's current design but leaves role, thrust
        /// and the afterburner choice at their last values; non-positive design values fall back to
        /// Mach 2.0 and 11 km.
        /// </summary>
        private void Bind(ModuleGaldeRoEngine target)
        {
            _target = target;
            _visible = true;
            if (target != null && target.Design != null)
            {
                _mach = target.Design.DesignMach > 0 ? target.Design.DesignMach : 2.0;
                // DesignAlt is in metres and the UI works in km, e.g. 11000 becomes 11.0;
                // CurrentInput converts back.
                _altKm = target.Design.DesignAlt > 0 ? target.Design.DesignAlt / 1000.0 : 11.0;
                _techIndex = IndexOfTech(target.Design.TechName);
            }
            SyncText();
        }

        /// <summary>
        /// Case-insensitive lookup, so a design tagged "1970S" still selects the 1970s button; any
        /// name not in Techs, null included, falls back to index 3.
        /// </summary>
        private static int IndexOfTech(string name)
        {
            for (var i = 0; i < Techs.Length; i++)
            {
                if (string.Equals(Techs[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return 3; // 1980s
        }

        /// <summary>
        /// Rewrites the text boxes from the numeric values; it is only called on Bind, so after
        /// that each text box keeps the user's own typing.
        /// </summary>
        private void SyncText()
        {
            _thrustText = _thrustKn.ToString("0.#");
            _machText = _mach.ToString("0.00");
            _altText = _altKm.ToString("0.#");
        }

        private void Update()
        {
            if (_target == null || _target.part == null) _visible = false;
        }

        private void OnGUI()
        {
            if (!_visible) return;
            // The window stays hidden, without losing its state, in scenes other than the editor
            // and flight.
            if (!HighLogic.LoadedSceneIsEditor && !HighLogic.LoadedSceneIsFlight) return;

            _rect = GUILayout.Window(WindowId, _rect, Draw, Loc.T("GaldeRo · 设计向导", "GaldeRo - Design wizard"),
                HighLogic.Skin != null ? HighLogic.Skin.window : GUI.skin.window,
                GUILayout.MinWidth(480));
            // Clamps the window back onto the screen after each drag; the Max(0, ...) keeps the
            // clamp range valid when the window is wider or taller than the screen, e.g. a
            // 560-wide window on a 1920 screen allows x from 0 to 1360, and on a 400 screen pins x
            // to 0.
            _rect.x = Mathf.Clamp(_rect.x, 0, Mathf.Max(0f, Screen.width - _rect.width));
            _rect.y = Mathf.Clamp(_rect.y, 0, Mathf.Max(0f, Screen.height - _rect.height));
        }

        private void Draw(int id)
        {
            GUILayout.BeginVertical();

            // The scroll area takes the window height minus room for the fixed footer, e.g. 620 -
            // 150 = 470, but never less than 220.
            _scroll = GUILayout.BeginScrollView(_scroll, false, false,
                GUILayout.Height(Mathf.Max(220f, _rect.height - 150f)));

            Row(_target != null && _target.part != null
                ? string.Format(Loc.T("目标零件：{0}", "Target part: {0}"), _target.part.partInfo != null ? _target.part.partInfo.title : _target.part.name)
                : Loc.T("目标零件：没有", "Target part: none"));
            Row(Loc.T("填目标，不要填部件。生成后每一项初值的来源都写在下面，改完仍走正常设计页。",
                      "Give a target, not a part. After generating, every initial value says where it came from below; afterwards you keep editing on the normal design page."));

            // Without an engine design there is nothing to target, so it draws only the hint and
            // then closes the scroll view and vertical group it opened, keeping GUILayout's
            // begin/end calls balanced before returning.
            if (_target == null || _target.Design == null)
            {
                Row(Loc.T("先在编辑器里选中一台 GaldeRo 发动机，再打开这个窗口。",
                          "Select a GaldeRo engine in the editor first, then open this window."));
                GUILayout.EndScrollView();
                GUILayout.EndVertical();
                GUI.DragWindow();
                return;
            }

            GUILayout.Space(4f);
            Row(Loc.T("用途", "Role"));
            GUILayout.BeginHorizontal();
            for (var i = 0; i < Roles.Length; i++)
            {
                var on = RoleValues[i] == _role;
                // Toggle returns the new state, so a change only happens when the user clicks a
                // button that is not already selected; picking a new role also drops any forced
                // afterburner choice back to the role default.
                if (GUILayout.Toggle(on, Roles[i], GUI.skin.button) != on)
                {
                    _role = RoleValues[i];
                    _abOverride = null;
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(4f);
            Row(string.Format(Loc.T("设计马赫 {0:F2}", "Design Mach {0:F2}"), _mach));
            // Slider and text box both write _mach; the text box only overrides when its text
            // changed this frame, and it accepts a wider range (up to 3.5) than the slider (up to
            // 3.2).
            _mach = GUILayout.HorizontalSlider((float)_mach, 0.2f, 3.2f);
            _machText = TextField(_machText, ref _mach, 0.2, 3.5, "Ma");

            Row(string.Format(Loc.T("设计高度 {0:F1} km", "Design altitude {0:F1} km"), _altKm));
            _altKm = GUILayout.HorizontalSlider((float)_altKm, 0f, 18f);
            _altText = TextField(_altText, ref _altKm, 0.0, 18.0, "km");

            Row(string.Format(Loc.T("设计推力 {0:F0} kN（有加力时指加力推力）", "Design thrust {0:F0} kN (afterburner thrust when fitted)"), _thrustKn));
            _thrustKn = GUILayout.HorizontalSlider((float)_thrustKn, 5f, 200f);
            _thrustText = TextField(_thrustText, ref _thrustKn, 3.0, 400.0, "kN");

            GUILayout.Space(4f);
            Row(Loc.T("技术年代", "Technology era"));
            var nextTech = GUILayout.Toolbar(_techIndex, Techs);
            if (nextTech != _techIndex) _techIndex = nextTech;

            GUILayout.Space(2f);
            GUILayout.BeginHorizontal();
            GUILayout.Label(Loc.T("加力：", "AB:"), GUILayout.Width(50f));
            // Button returns the toggle's state, so the selected option reports true every frame
            // and simply reassigns its own value; clicking an already selected option does
            // nothing, which makes the three behave as radio buttons.
            if (Button(Loc.T("按用途", "By role"), _abOverride == null)) SetAb(null);
            if (Button(Loc.T("开", "On"), _abOverride == true)) SetAb(true);
            if (Button(Loc.T("关", "Off"), _abOverride == false)) SetAb(false);
            GUILayout.Label(_abOverride == null
                ? (DesignWizard.DefaultAfterburner(_role) ? Loc.T("按用途：开", "By role: on") : Loc.T("按用途：关", "By role: off"))
                : (_abOverride == true ? Loc.T("强制开", "Force on") : Loc.T("强制关", "Force off")));
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            if (GUILayout.Button(Loc.T("生成初稿", "Generate draft"), GUILayout.Height(26f))) Generate();

            if (_status.Length > 0) Row(_status);

            if (_result != null)
            {
                GUILayout.Space(6f);
                // A failed build still has a result object, and its Failure text is shown instead
                // of the notes and conflicts.
                if (!_result.Ok)
                {
                    Row(Loc.T("生成失败：", "Generation failed: ") + _result.Failure);
                }
                else
                {
                    Row(string.Format(Loc.T("起手 {0}｜实算 {1:F1} kN / 目标 {2:F0} kN｜风扇 Ø{3:F2} m\n全长 {4:F2} m",
                            "Starting point {0} | solved {1:F1} kN / target {2:F0} kN | fan dia {3:F2} m\noverall length {4:F2} m"),
                        _result.Basis, _result.ThrustKN, _result.TargetKN, _result.Design.Fan.Diameter,
                        _result.Design.EffectiveLength));
                    GUILayout.Space(2f);
                    Row(Loc.T("每个数是哪来的：", "Where each number came from:"));
                    for (var i = 0; i < _result.Notes.Count; i++) Row("  · " + _result.Notes[i]);

                    if (_result.Conflicts.Count > 0)
                    {
                        GUILayout.Space(2f);
                        Row(Loc.T("这个组合先天的矛盾（不阻止你这么做，但要知道代价）：",
                                  "This combination refuses to agree with itself (nothing stops you, but know the price):"));
                        for (var i = 0; i < _result.Conflicts.Count; i++) Row("  · " + _result.Conflicts[i]);
                    }

                    GUILayout.Space(6f);
                    Row(Loc.T("初稿生成好了——下面那条底栏上的按钮把它交给设计器。",
                              "The draft is ready - the button on the footer hands it to the designer."));
                }
            }

            GUILayout.EndScrollView();

            // --- fixed footer (outside the scroll) -----------------------------------------
            // Generate -> Apply -> undo -> close is the core loop, so its buttons live here: the
            // result area above can grow tall (conflicts, notes) and would push these off the
            // bottom of the window.

            GUILayout.Space(4f);
            // Apply is only offered for a successful result that actually carries a design.
            var ok = _result != null && _result.Ok && _result.Design != null;
            // the draft only corresponds to the inputs that produced it - editing any input
            // after it changes what Apply would install, so say so instead of letting the
            // button sit there looking current
            var stale = ok && _genInput != null && !WizardTarget.SameTarget(_genInput, CurrentInput());
            if (_result != null)
            {
                if (ok && !stale)
                    Row(string.Format(Loc.T("初稿好了：风扇 Ø{0:F2} m｜实算 {1:F1} kN / 目标 {2:F0} kN",
                        "Draft ready: fan dia {0:F2} m | solved {1:F1} kN / target {2:F0} kN"),
                        _result.Design.Fan.Diameter, _result.ThrustKN, _result.TargetKN));
                else if (ok)
                    Row(string.Format(Loc.T("初稿是旧参数算的：风扇 Ø{0:F2} m｜要新数就再点「生成初稿」，或者就这么装上",
                        "Draft from older inputs: fan dia {0:F2} m | regenerate, or apply it as is"), _result.Design.Fan.Diameter));
                else
                    Row(Loc.T("这一次没生成出来，原因在下面滚动区里", "This run produced nothing - the reason is in the scroll area"));
            }
            // GUI.enabled is saved and restored around the Apply button so the disabled state does
            // not spill over to the undo and close buttons drawn after it.
            var prevEnabled = GUI.enabled;
            GUI.enabled = ok;
            if (GUILayout.Button(ok ? Loc.T("把初稿装到这台发动机上（同时打开设计器）", "Put it on this engine")
                    : Loc.T("还没有可以交的初稿——先在上面点「生成初稿」", "No draft yet - press Generate"),
                GUILayout.Height(26f)))
                Apply();
            GUI.enabled = prevEnabled;
            // When WizardUndo is empty the button is still drawn, and pressing it only explains
            // that there is nothing to undo.
            if (WizardUndo.Has)
            {
                if (GUILayout.Button(WizardUndo.Describe(), GUILayout.Height(24f))) Undo();
            }
            else if (GUILayout.Button(Loc.T("撤销向导改动", "Undo wizard change"), GUILayout.Height(24f)))
            {
                _status = Loc.T("向导还没改过任何设计", "the wizard has not changed any design yet");
            }
            if (GUILayout.Button(Loc.T("关闭", "Close"))) _visible = false;

            GUILayout.EndVertical();
            GUI.DragWindow();
        }

        private void SetAb(bool? v) { _abOverride = v; }

        /// <summary>
        /// Builds the wizard input from the current controls, converting altitude from km to
        /// metres; Generate and the stale check both use it.
        /// </summary>
        private WizardInput CurrentInput()
        {
            return new WizardInput
            {
                Role = _role,
                DesignMach = _mach,
                DesignAlt = _altKm * 1000.0,
                ThrustKN = _thrustKn,
                Tech = Techs[_techIndex],
                Afterburner = _abOverride
            };
        }

        private static void Toast(string msg)
        {
            // Empty or null messages are dropped rather than posted as blank screen messages.
            if (string.IsNullOrEmpty(msg)) return;
            ScreenMessages.PostScreenMessage(msg, 3f, ScreenMessageStyle.UPPER_LEFT);
        }

        private void Generate()
        {
            _status = "";
            // The previous result is cleared before building, so the window never shows an old
            // draft next to the new input.
            _result = null;
            var input = CurrentInput();
            // The input is remembered before the build so the stale check compares against exactly
            // what was generated.
            _genInput = input;
            var sw = Stopwatch.StartNew();
            _result = DesignWizard.Build(input);
            sw.Stop();
            _status = _result.Ok
                ? string.Format(Loc.T("生成完毕（{0} ms）", "Generated in {0} ms"), sw.ElapsedMilliseconds)
                : Loc.T("没生成出来，原因写在下面", "Nothing was generated; the reason is below");
            Debug.Log("[GaldeRo] 向导初稿 " + (_result.Ok ? "生成成功" : "生成失败")
                + "｜目标 " + input.ThrustKN.ToString("F0") + " kN｜Ma" + input.DesignMach.ToString("F2")
                + "｜" + input.Tech + (_result.Ok ? "｜风扇 Ø" + _result.Design.Fan.Diameter.ToString("F2") + " m" : "｜" + _result.Failure));
            Toast(_result.Ok
                ? string.Format(Loc.T("初稿好了：风扇 Ø{0:F2} m，点向导最下面那颗按钮装上", "Draft ready: fan dia {0:F2} m - use the button at the bottom of the wizard"), _result.Design.Fan.Diameter)
                : Loc.T("没生成出来，原因在向导窗口里", "Nothing was generated - see the wizard window"));
        }

        private void Apply()
        {
            // Does nothing unless there is a successful draft with a design and a bound engine.
            if (_result == null || !_result.Ok || _result.Design == null || _target == null) return;

            // The draft becomes the working design, an undo step is recorded first, and the
            // designer opens on top of it so the user edits where they always edit.
            WizardUndo.Push(_target.Design);
            UndoTargets.Push(_target);
            // The engine receives the object returned by Clone(), not _result.Design itself, so
            // the kept draft is a separate reference from the installed one.
            var installed = _result.Design.Clone();
            _target.ApplyDesign(installed, true);
            // Success is judged by the engine's Design now being exactly the object just passed
            // in, not by an equal-looking design.
            var ok = ReferenceEquals(_target.Design, installed) && _target.Design != null;
            Debug.Log("[GaldeRo] 向导交出初稿 " + (ok ? "成功" : "失败")
                + "｜零件 " + (_target.part != null && _target.part.partInfo != null ? _target.part.partInfo.title : "?")
                + "｜风扇 Ø" + installed.Fan.Diameter.ToString("F2") + " m");
            // On failure the undo entries pushed above stay on their stacks and the window stays
            // open with the message.
            if (!ok)
            {
                _status = Loc.T("没换上：零件上的设计没有变（这句请报给作者）",
                    "Not applied: the part's design did not change (please report this)");
                Toast(Loc.T("没换上：零件上的设计没变", "Not applied: the design did not change"));
                return;
            }
            _status = Loc.T("已装到这台上；设计器已经打开，可以接着微调，不想要就点下面的撤销",
                "Put on this engine; the designer is open for further tuning, and undo below if you do not want it");
            Toast(string.Format(Loc.T("已装到这台上：风扇 Ø{0:F2} m", "Applied: fan dia {0:F2} m"), installed.Fan.Diameter));
            // On success the wizard hides and the designer opens on the same engine, so later
            // edits happen there.
            _visible = false;
            GaldeRoDesignerWindow.Open(_target);
        }

        /// <summary>
        /// Pops the design and its owning engine as a pair; if no owner was recorded, the currently
        /// bound engine is used.
        /// </summary>
        private void Undo()
        {
            if (_target == null) return;
            var before = WizardUndo.Pop();
            if (before == null) { _status = Loc.T("没有可撤销的步骤", "nothing to undo"); return; }
            var owner = UndoTargets.Count > 0 ? UndoTargets.Pop() : _target;
            // The popped design is discarded when its engine or part no longer exists, so the step
            // is not applied to some other engine.
            if (owner == null || owner.part == null)
            {
                _status = Loc.T("那台发动机已经不在了", "the engine for that step is gone");
                return;
            }
            owner.ApplyDesign(before, true);
            _status = Loc.T("已退回向导改动之前的样子", "reverted to the design as it was before the wizard");
        }

        /// <summary>
        /// Parses only when the text changed this frame and clamps the parsed number into [min,
        /// max], e.g. typing "5" for Mach sets 3.5; unparseable text leaves the value unchanged but
        /// is still returned so the box shows what was typed.
        /// </summary>
        private string TextField(string text, ref double value, double min, double max, string unit)
        {
            GUILayout.BeginHorizontal();
            var next = GUILayout.TextField(text, GUILayout.Width(70f));
            if (next != text && double.TryParse(next, out var parsed))
            {
                value = Math.Min(max, Math.Max(min, parsed));
            }
            GUILayout.Label(unit);
            GUILayout.EndHorizontal();
            return next;
        }

        private static void Row(string s) { GUILayout.Label(s, GUILayout.ExpandWidth(true)); }

        private static bool Button(string s, bool on)
        {
            return GUILayout.Toggle(on, s, GUI.skin.button);
        }
    }
}
