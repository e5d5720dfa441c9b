/*
 * Runs one engine through a set of steady-state solves and lists the resulting rows in a draggable
 * window. Open creates a single persistent window object on first use, then Bind points it at an
 * engine and resets the operating point. OnGUI draws the window while it is visible. Its buttons
 * pick a view, and in single-point view its sliders set the operating point. Start/Recompute calls
 * Run, which refills the rows from EngineBench for the chosen view and records any empty result or
 * exception in the note line.
 */
using System;
using System.Collections.Generic;
using GaldeRo.Core;
using GaldeRo.KSP;
using UnityEngine;

namespace GaldeRo.UI
{
    /// <summary>
    /// 发动机测试台窗口
    /// </summary>
    public class GaldeRoBenchWindow : MonoBehaviour
    {
        /// <summary>
        /// Fixed id that GUILayout.Window uses to recognise this window from one GUI pass to the
        /// next.
        /// </summary>
        private const int WindowId = 19028;
        /// <summary>
        /// Set by Awake, which Unity calls inside AddComponent, so Open can use it on the very next
        /// line.
        /// </summary>
        private static GaldeRoBenchWindow _instance;

        private bool _visible;
        private ModuleGaldeRoEngine _target;
        /// <summary>
        /// Null when no engine is bound; Run then only reports that in the note.
        /// </summary>
        private EngineDesignData _design;

        /// <summary>
        /// Operating point used by the Point and Throttle views. Bind resets altitude and Mach to
        /// the design point but leaves throttle, a 0..1 fraction, at its last value.
        /// </summary>
        private View _view = View.Point;
        private double _alt;
        private double _mach;
        private double _throttle = 1.0;

        /// <summary>
        /// Emptied at the start of each Run and on Bind; the start button's label and the row
        /// counter both read its count.
        /// </summary>
        private List<BenchRow> _rows = new List<BenchRow>();
        private string _note = "";
        /// <summary>
        /// Screen position and size in pixels; GUILayout.Window hands back the moved rect each
        /// pass.
        /// </summary>
        private Rect _rect = new Rect(260, 90, 760, 520);

        private enum View { Point, Throttle, Altitude, Mach }

        /// <summary>
        /// A null target or one without a Design is ignored, leaving any open window as it was.
        /// </summary>
        public static void Open(ModuleGaldeRoEngine target)
        {
            if (target == null || target.Design == null) return;
            if (_instance == null)
            {
                var go = new GameObject("GaldeRoBench");
                // Keeps the window object alive across scene loads, so _instance stays usable.
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<GaldeRoBenchWindow>();
            }
            _instance.Bind(target);
        }

        void Awake() { _instance = this; }

        public void Bind(ModuleGaldeRoEngine target)
        {
            _target = target;
            _design = target != null && target.Design != null ? target.Design.Clone() : null;
            _alt = _design != null ? _design.DesignAlt : 0;
            _mach = _design != null ? _design.DesignMach : 0;
            _rows.Clear();
            _note = "";
            _visible = true;
        }

        /// <summary>
        /// Point yields one row and Throttle yields a line at the current altitude and Mach.
        /// Altitude and Mach yield sweeps selected by the true/false flag and are passed neither
        /// the slider values nor throttle. Solver exceptions are shown in the note rather than
        /// escaping OnGUI.
        /// </summary>
        private void Run()
        {
            if (_design == null) { _note = Loc.T("没有接上发动机", "No engine attached"); return; }
            _rows.Clear();
            try
            {
                switch (_view)
                {
                    case View.Point:
                        _rows.Add(EngineBench.Point(_design, _alt, _mach, _throttle, Install()));
                        break;
                    case View.Throttle:
                        _rows.AddRange(EngineBench.ThrottleLine(_design, _alt, _mach, Install()));
                        break;
                    case View.Altitude:
                        _rows.AddRange(EngineBench.Sweep(_design, true, Install()));
                        break;
                    case View.Mach:
                        _rows.AddRange(EngineBench.Sweep(_design, false, Install()));
                        break;
                }
                // An empty result is reported, so the user can tell an unsolved set from one not
                // yet run.
                _note = _rows.Count == 0 ? Loc.T("这一组没算出来", "This set did not solve") : "";
            }
            catch (Exception e)
            {
                _note = Loc.T("求解抛了异常：", "The solve threw: ") + e.Message;
            }
        }

        private IntakeInstall Install()
        {
            return _target != null ? _target.Install : null;
        }

        void OnGUI()
        {
            // Close only hides the window; a later Open shows it again through Bind.
            if (!_visible) return;
            _rect = GUILayout.Window(WindowId, _rect, DrawWindow,
                Loc.T("GaldeRo · 发动机测试台", "GaldeRo - Engine bench"));
        }

        private void DrawWindow(int id)
        {
            GUILayout.Label(Loc.T(
                "这里的每一格都是正式求解的结果，和飞行中用同一套公式，只是把高度、速度、油门换着参数跑一遍。",
                "Every cell here is a real solve - the same equations in flight, just swept over altitude, speed and throttle."));

            GUILayout.BeginHorizontal();
            // Button-styled toggles act as radio buttons: clicking one sets the view, and clicking
            // the active one keeps it. Switching views keeps the old rows until Start or Recompute
            // is pressed.
            if (GUILayout.Toggle(_view == View.Point, Loc.T("单点", "Single"), GUI.skin.button, GUILayout.Width(70))) _view = View.Point;
            if (GUILayout.Toggle(_view == View.Throttle, Loc.T("油门线", "Throttle"), GUI.skin.button, GUILayout.Width(70))) _view = View.Throttle;
            if (GUILayout.Toggle(_view == View.Altitude, Loc.T("高度剖面", "Altitude"), GUI.skin.button, GUILayout.Width(80))) _view = View.Altitude;
            if (GUILayout.Toggle(_view == View.Mach, Loc.T("马赫剖面", "Mach"), GUI.skin.button, GUILayout.Width(80))) _view = View.Mach;
            GUILayout.EndHorizontal();

            // Sliders appear only in single view, yet the Throttle view still solves at the
            // altitude and Mach last set here. Values pass through float; throttle is shown times
            // 100, so 0.75 reads "75%".
            if (_view == View.Point)
            {
                GUILayout.Label(string.Format(Loc.T("高度 {0:F0} m", "Altitude {0:F0} m"), _alt));
                _alt = GUILayout.HorizontalSlider((float)_alt, 0f, 25000f);
                GUILayout.Label(string.Format(Loc.T("马赫 {0:F2}", "Mach {0:F2}"), _mach));
                _mach = GUILayout.HorizontalSlider((float)_mach, 0f, 2.5f);
                GUILayout.Label(string.Format(Loc.T("油门 {0:F0}%（台架按稳态算，不含加减速瞬态）", "Throttle {0:F0}% (steady state only, no acceleration transient)"), _throttle * 100));
                _throttle = GUILayout.HorizontalSlider((float)_throttle, 0f, 1f);
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(_rows.Count == 0 ? Loc.T("开始算", "Start") : Loc.T("重算", "Recompute"), GUILayout.Width(90))) Run();
            if (GUILayout.Button(Loc.T("关掉", "Close"), GUILayout.Width(70))) _visible = false;
            GUILayout.Label(string.Format(Loc.T("{0} 行", "{0} rows"), _rows.Count));
            GUILayout.EndHorizontal();

            if (_note.Length > 0) GUILayout.Label(_note);
            for (int i = 0; i < _rows.Count; ++i) GUILayout.Label(_rows[i].Line());
            // Only the top 22-pixel strip drags the window; the 10000 width covers any window
            // width.
            GUI.DragWindow(new Rect(0, 0, 10000, 22));
        }
    }
}
