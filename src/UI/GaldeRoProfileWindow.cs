/*
 * Hosts one persistent IMGUI window for editing an intake profile's sections. Open creates the
 * single hidden host object once, then rebinds it to whichever profile and callbacks it is given.
 * OnGUI draws through Draw, which hands the drag area to IntakeProfileView and lays out buttons
 * that edit the shared section list in place. Every edit ends by marking the view dirty and
 * invoking the change callback, so the owner can rebuild from the same profile object.
 */
using System;
using System.Collections.Generic;
using GaldeRo.Core;
using UnityEngine;

namespace GaldeRo.UI
{
    // "型线骨架"窗口：图形化编辑进气口型线（在视图里拖动截面），外加按钮：加减截面、选当前编辑哪个截面、
    // 重置型线、调当前截面的倾角、让当前截面等于上一段，以及打开当前截面的轮廓编辑窗口。
    [KSPAddon((KSPAddon.Startup)(-5), false)]
    public class GaldeRoProfileWindow : MonoBehaviour
    {
        private const int WindowId = 19027; // 离主面板/截面窗口别撞

        /// <summary>
        /// The one live window; Open reuses it, so opening another profile replaces the bound
        /// profile and callbacks rather than adding a second window.
        /// </summary>
        private static GaldeRoProfileWindow _instance;

        private Rect _rect = new Rect(120, 90, 660, 470);
        private IntakeProfile _prof;
        private Action _onChanged;
        private Action<int> _onSelect; // 换截面了就通知外头——让主面板/截面窗口跟着切
        private Func<bool> _alive;     // 托管它的主面板还在不在——不在就只显示提示
        private bool _visible;
        private string _status = "";

        private readonly IntakeProfileView _view = new IntakeProfileView();

        /// <summary>打开/切换到指定型线——index 夹到合法截面范围。alive：托管它的主面板还在不在。
        /// onSelect：用按钮换了截面就通知外头（主面板/截面窗口跟着切）。</summary>
        public static void Open(IntakeProfile prof, int index, Action onChanged, Func<bool> alive = null, Action<int> onSelect = null)
        {
            // An empty profile has no section to select, and the clamp below would get a negative
            // upper bound.
            if (prof == null || prof.Sections.Count == 0) return;
            if (_instance == null)
            {
                var go = new GameObject("GaldeRoProfileWindow");
                // The host object outlives scene loads, so the static instance stays valid once
                // created.
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<GaldeRoProfileWindow>();
            }
            _instance._prof = prof;
            _instance._onChanged = onChanged;
            _instance._alive = alive;
            _instance._onSelect = onSelect;
            // Clamps the caller's index, e.g. index 7 on a 3-section profile selects section 2.
            _instance._view.Selected = Mathf.Clamp(index, 0, prof.Sections.Count - 1);
            _instance._view.MarkDirty();
            _instance._visible = true;
        }

        /// <summary>
        /// Compares by reference, so a profile with equal contents but a different object counts as
        /// not open.
        /// </summary>
        public static bool IsOpenFor(IntakeProfile prof) =>
            _instance != null && _instance._visible && ReferenceEquals(_instance._prof, prof);

        private void OnGUI()
        {
            if (!_visible || _prof == null) return;
            _rect = GUILayout.Window(WindowId, _rect, Draw, Loc.T("GaldeRo · 型线骨架", "GaldeRo - Profile skeleton"), GUILayout.MinWidth(520f));
            // Keeps the window on screen after a drag; Max(0, ...) pins it to the left or top edge
            // when it is larger than the screen.
            _rect.x = Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f, Screen.width - _rect.width));
            _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, Screen.height - _rect.height));
        }

        private void Draw(int id)
        {
            // A stale profile is only announced, not edited, so changes cannot land in an object
            // the owner no longer uses.
            if (_alive != null && !_alive())
            {
                GUILayout.Label(Loc.T("这条型线已经不在草稿里了（主面板重置/还原过）。", "This profile is no longer in the draft (the main panel was reset or reverted)."));
                if (GUILayout.Button(Loc.T("关闭", "Close"), GUILayout.Width(80f))) _visible = false;
                // The drag strip is the top 20 pixels, the title bar area.
                GUI.DragWindow(new Rect(0, 0, 10000, 20));
                return;
            }
            if (_prof == null || _prof.Sections.Count == 0)
            {
                GUILayout.Label(Loc.T("型线已经没了。", "The profile is gone."));
                if (GUILayout.Button(Loc.T("关闭", "Close"))) _visible = false;
                GUI.DragWindow(new Rect(0, 0, 10000, 20));
                return;
            }

            int n = _prof.Sections.Count;
            // Sections may have been removed outside this window, so the stored selection is
            // clamped before use.
            int sel = Mathf.Clamp(_view.Selected, 0, n - 1);

            // —— 选截面 ——
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(_view.TopView ? Loc.T("看侧视", "Side view") : Loc.T("看俯视", "Top view"), GUILayout.Width(76f)))
            {
                _view.TopView = !_view.TopView;
                // Switching between top and side view changes the axes, so the view is refitted to
                // the new projection.
                _view.Refit();
            }
            if (GUILayout.Button("◀", GUILayout.Width(28f))) Select(sel - 1);
            GUILayout.Label(string.Format(Loc.T("截面 {0}/{1}", "Sec {0}/{1}"), sel + 1, n), GUILayout.Width(76f));
            if (GUILayout.Button("▶", GUILayout.Width(28f))) Select(sel + 1);
            if (GUILayout.Button(Loc.T("+ 截面", "+ Section"), GUILayout.Width(64f))) { AddSection(); }
            if (GUILayout.Button(Loc.T("− 截面", "- Section"), GUILayout.Width(64f))) { DeleteSection(); }
            if (GUILayout.Button(Loc.T("重置型线", "Reset"), GUILayout.Width(76f))) { ResetProfile(); }
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(Loc.T("编辑这个截面的轮廓…", "Edit this outline..."), GUILayout.Width(160f)))
            {
                // The section window is treated as live whenever no alive check was supplied here.
                GaldeRoSectionWindow.Open(_prof, sel, () => { _onChanged?.Invoke(); }, () => _alive == null || _alive());
            }
            GUILayout.EndHorizontal();

            GUILayout.Label(_view.TopView
                ? Loc.T("俯视：左右是横向位置，上下是轴向位置。拖中心块改偏移，拖斜线改轴向，边缘那颗点横着拖 = 让这一圈斜过来（倾角），Shift 走细步。",
                    "Top view: left-right is lateral, up-down is axial. Drag the centre block to offset, drag the slanted line to move axially, drag an edge dot sideways to tilt that section, Shift for fine steps.")
                : Loc.T("侧视：左右是轴向，上下是高度。拖中心块改上下，拖上下边改高度，边缘那颗点横着拖 = 让这一圈斜过来（倾角），Shift 走细步。",
                    "Side view: left-right is axial, up-down is height. Drag the centre block to move it, drag the top or bottom edge to change the height, drag an edge dot sideways to tilt that section, Shift for fine steps."));
            Rect area = GUILayoutUtility.GetRect(600f, 300f, GUILayout.ExpandWidth(true));
            // The view reports whether a drag changed the profile; only then is the owner
            // notified.
            if (_view.Draw(area, _prof)) _onChanged?.Invoke();

            // —— 本截面数值 ——
            var sec = _prof.Sections[Mathf.Clamp(_view.Selected, 0, n - 1)];
            GUILayout.BeginHorizontal();
            GUILayout.Label(string.Format(Loc.T("这段：宽 {0:F3} × 高 {1:F3} m｜中心 {2:F3}, {3:F3}\n轴向 {4:F3} m｜倾角 侧视 {5:F1}° / 俯视 {6:F1}°",
                "This section: {0:F3} wide x {1:F3} m high | centre {2:F3}, {3:F3}\naxial {4:F3} m | tilt {5:F1} side / {6:F1} top"),
                sec.Width, sec.Height, sec.OffsetZ, sec.OffsetY, sec.X, sec.TiltPitchDeg, sec.TiltYawDeg), GUILayout.ExpandWidth(true));
            // Does nothing on the first section, which has no previous one. Position along the
            // axis (X) is kept, so only cross-section size, offsets, tilts and outline are copied.
            if (GUILayout.Button(Loc.T("让这段等于上一段", "Copy previous"), GUILayout.Width(150f)) && sel > 0)
            {
                var prev = _prof.Sections[sel - 1];
                sec.Width = prev.Width;
                sec.Height = prev.Height;
                sec.OffsetY = prev.OffsetY;
                sec.OffsetZ = prev.OffsetZ;
                sec.TiltPitchDeg = prev.TiltPitchDeg;
                sec.TiltYawDeg = prev.TiltYawDeg;
                // The list is copied so the two sections do not share one outline. When the
                // previous section has no polygon, the current section's outline is left as it
                // was.
                if (prev.HasPolygon) sec.Polygon = new List<SectionPoint>(prev.Polygon);
                sec.Shape = prev.Shape;
                Sync(sec);
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label(Loc.T("倾角：侧视", "Tilt (side)"), GUILayout.Width(96f));
            // Tilt moves in 5-degree steps, and ClampTilt bounds the result.
            if (GUILayout.Button("-5°", GUILayout.Width(48f))) { sec.TiltPitchDeg = IntakeSection.ClampTilt(sec.TiltPitchDeg - 5.0); Sync(sec); }
            GUILayout.Label($"{sec.TiltPitchDeg:F1}°", GUILayout.Width(56f));
            if (GUILayout.Button("+5°", GUILayout.Width(48f))) { sec.TiltPitchDeg = IntakeSection.ClampTilt(sec.TiltPitchDeg + 5.0); Sync(sec); }
            GUILayout.Space(16f);
            GUILayout.Label(Loc.T("俯视", "top"), GUILayout.Width(44f));
            if (GUILayout.Button("-5°", GUILayout.Width(48f))) { sec.TiltYawDeg = IntakeSection.ClampTilt(sec.TiltYawDeg - 5.0); Sync(sec); }
            GUILayout.Label($"{sec.TiltYawDeg:F1}°", GUILayout.Width(56f));
            if (GUILayout.Button("+5°", GUILayout.Width(48f))) { sec.TiltYawDeg = IntakeSection.ClampTilt(sec.TiltYawDeg + 5.0); Sync(sec); }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.Label(string.Format(Loc.T("全型线：捕获 Ø{0:F2} → 喉道 Ø{1:F2}（比 {2:F3}）→ 出口 Ø{3:F2}｜轴长 {4:F2} m\n{5}",
                "Whole profile: capture dia {0:F2} -> throat dia {1:F2} (ratio {2:F3}) -> exit dia {3:F2} | length {4:F2} m\n{5}"),
                _prof.EquivalentCaptureDiameter,
                2.0 * Math.Sqrt(Math.Max(_prof.ThroatArea, 1e-9) / Math.PI),
                _prof.ThroatRatio,
                2.0 * Math.Sqrt(Math.Max(_prof.ExitArea, 1e-9) / Math.PI),
                _prof.Length,
                _prof.HasSpinner ? string.Format(Loc.T("中心体 L{0:F2} m", "Centre body L{0:F2} m"), _prof.SpinnerLength) : Loc.T("无中心体", "No centre body")));
            if (!string.IsNullOrEmpty(_status)) GUILayout.Label(_status);
            if (GUILayout.Button(Loc.T("关闭", "Close"), GUILayout.Width(80f))) _visible = false;
            GUI.DragWindow(new Rect(0, 0, 10000, 20));
        }

        // —— 操作 ——
        private void Select(int i)
        {
            if (_prof == null) return;
            // Selection changes only the highlighted section, not geometry, so listeners get the
            // new index instead of a change notice.
            _view.Selected = Mathf.Clamp(i, 0, _prof.Sections.Count - 1);
            _view.MarkDirty();
            _onSelect?.Invoke(_view.Selected);
        }

        private void Sync(IntakeSection sec)
        {
            _view.MarkDirty();
            _onChanged?.Invoke();
        }

        private void AddSection()
        {
            if (_prof == null || _prof.Sections.Count == 0) return;
            int sel = Mathf.Clamp(_view.Selected, 0, _prof.Sections.Count - 1);
            var cur = _prof.Sections[sel];
            var copy = cur.Clone();
            // New sections are placed no further along the axis than half the profile length, with
            // 1.0 used for the length when it is about zero.
            double maxX = 0.5 * (_prof.Length > 1e-6 ? _prof.Length : 1.0);
            double nextX = sel + 1 < _prof.Sections.Count ? _prof.Sections[sel + 1].X : maxX;
            // Puts the copy midway to the next section. For example, X = 0 and next X = 0.4 give
            // 0.2. On the last section it goes midway to the cap: length 1.0 and X = 0.3 give 0.4.
            double newX = 0.5 * (cur.X + nextX);
            copy.X = Mathf.Min((float)newX, (float)maxX);
            _prof.Sections.Insert(sel + 1, copy);
            // Every section's winding is re-checked after the insert, not just the new one.
            for (int i = 0; i < _prof.Sections.Count; i++) _prof.Sections[i].EnsureCounterClockwise();
            _view.Selected = sel + 1;
            _status = string.Format(Loc.T("在第 {0} 段后面插了一段（{1}/{2}）", "Inserted a section after #{0} ({1}/{2})"), sel + 1, sel + 2, _prof.Sections.Count);
            // The section count changed, so the view is refitted to the new layout.
            _view.Refit();
            Sync(copy);
        }

        private void DeleteSection()
        {
            // At least two sections are always kept; deleting from a two-section profile does
            // nothing.
            if (_prof == null || _prof.Sections.Count <= 2) return;
            int sel = Mathf.Clamp(_view.Selected, 0, _prof.Sections.Count - 1);
            _prof.Sections.RemoveAt(sel);
            for (int i = 0; i < _prof.Sections.Count; i++) _prof.Sections[i].EnsureCounterClockwise();
            // The next section takes the deleted slot; deleting the last section selects the new
            // last one.
            _view.Selected = Mathf.Clamp(sel, 0, _prof.Sections.Count - 1);
            _status = string.Format(Loc.T("删掉了第 {0} 段，剩 {1} 段", "Deleted section #{0}; {1} left"), sel + 1, _prof.Sections.Count);
            _view.Refit();
            _onChanged?.Invoke();
        }

        private void ResetProfile()
        {
            if (_prof == null) return;
            // Floors on length and capture diameter keep the default shape sensible. A 0.2 m
            // profile resets at 0.4 m, and a diameter of 0.05 or less resets to 0.5.
            double len = _prof.Length > 0.4 ? _prof.Length : 0.4;
            double capD = _prof.EquivalentCaptureDiameter > 0.05 ? _prof.EquivalentCaptureDiameter : 0.5;
            var fresh = IntakeProfile.Default(len, capD);
            // The profile object is refilled in place, not replaced, so the owner's reference and
            // IsOpenFor still match it.
            _prof.Sections.Clear();
            for (int i = 0; i < fresh.Sections.Count; i++) _prof.Sections.Add(fresh.Sections[i]);
            // Spinner settings are reset together with the sections, so the centre body matches
            // the fresh default.
            _prof.SpinnerLength = fresh.SpinnerLength;
            _prof.SpinnerHalfAngleDeg = fresh.SpinnerHalfAngleDeg;
            _view.Selected = 0;
            _status = Loc.T("型线重置成两段直筒（0.92 收缩）", "Profile reset to two straight sections (0.92 contraction)");
            _view.Refit();
            _onChanged?.Invoke();
        }
    }
}
