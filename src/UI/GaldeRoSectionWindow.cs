/*
 * Floating editor for one section of an intake profile. It draws the section's outline through an
 * IntakeSectionView and edits position, size, shape, presets, mirroring and polygon points. Open()
 * binds the single shared instance to a profile, a section index, a change callback and an
 * optional liveness check, and OnGUI then redraws the window each frame. Every edit writes
 * straight into the shared IntakeSection or the profile's Sections list, then Changed() marks the
 * view dirty and calls the owner's callback. The _buf text buffer is cleared whenever section
 * values change outside the text fields, so no stale text is shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GaldeRo.Core;
using UnityEngine;

namespace GaldeRo.UI
{
    // 截面轮廓编辑器：截面级 X/Y/Z/W/H + 轮廓形状 + 预设形状。
    // 作为第二窗口叠在主面板旁边：主面板负责整条型线，本窗口负责当前这一段的外形。
    [KSPAddon(KSPAddon.Startup.FlightAndEditor, false)]
    public class GaldeRoSectionWindow : MonoBehaviour
    {
        private const int WindowId = 19026;
        /// <summary>
        /// The one window shared by all callers. Open() creates it on first use and keeps its
        /// GameObject across scene loads.
        /// </summary>
        private static GaldeRoSectionWindow _instance;

        /// <summary>
        /// The profile and section index being edited. Both are replaced on every Open().
        /// </summary>
        private IntakeProfile _prof;
        private int _index;
        /// <summary>
        /// Callback run after each edit, and an optional check that the profile still exists in the
        /// owner's draft.
        /// </summary>
        private Action _onChanged;
        private Func<bool> _alive;
        private bool _visible;

        private Rect _rect = new Rect(820, 120, 460, 620);
        /// <summary>
        /// XY symmetry is a window-wide flag, not stored on the section. It survives Switch() and
        /// is reapplied after drags and presets on any polygon section.
        /// </summary>
        private bool _symmetry;
        private string _status = "";

        private readonly IntakeSectionView _view = new IntakeSectionView();
        /// <summary>
        /// Unparsed text for each numeric field, keyed by the short key passed to Field(). A key is
        /// present only while its text is invalid.
        /// </summary>
        private readonly Dictionary<string, string> _buf = new Dictionary<string, string>();

        // ---------------- 外部入口 ---------------- //

        public static void Open(IntakeProfile prof, int index, Action onChanged, Func<bool> alive = null)
        {
            // A null or empty profile leaves any open window as it is.
            if (prof == null || prof.Sections.Count == 0)
            {
                return;
            }
            // The first call builds the GameObject. Later calls reuse it and just rebind the
            // fields below.
            if (_instance == null)
            {
                var go = new GameObject("GaldeRoSectionWindow");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<GaldeRoSectionWindow>();
            }
            _instance._prof = prof;
            _instance._onChanged = onChanged;
            _instance._alive = alive;
            // A stale index is clamped into range. For example, index 7 on a 4-section profile
            // opens section 4.
            _instance._index = Mathf.Clamp(index, 0, prof.Sections.Count - 1);
            _instance._visible = true;
            // Clearing the buffer keeps half-typed text from a previous profile out of the new
            // one.
            _instance._view.MarkDirty();
            _instance._buf.Clear();
        }

        // ---------------- 绘制 ---------------- //

        private void OnGUI()
        {
            if (!_visible || _prof == null)
            {
                return;
            }
            _rect = GUILayout.Window(WindowId, _rect, Draw, Loc.T("GaldeRo · 截面轮廓", "GaldeRo - Section profile"), GUILayout.MinWidth(380));
            // The window is held fully on screen. Max(0, …) pins it to the left or top edge when
            // it is larger than the screen.
            _rect.x = Mathf.Clamp(_rect.x, 0, Mathf.Max(0, Screen.width - _rect.width));
            _rect.y = Mathf.Clamp(_rect.y, 0, Mathf.Max(0, Screen.height - _rect.height));
        }

        private void Draw(int id)
        {
            // The liveness check runs before _prof is touched, because the owner may have
            // discarded this profile.
            if (_alive != null && !_alive())
            {
                GUILayout.Label(Loc.T("这条型线已经不在草稿里了（主面板重置/还原过）。", "This profile is no longer in the draft (the main panel was reset or reverted)."));
                if (GUILayout.Button(Loc.T("关闭", "Close"), GUILayout.Width(80)))
                {
                    _visible = false;
                }
                // The top 20 px stay draggable even in the error states.
                GUI.DragWindow(new Rect(0f, 0f, 10000f, 20f));
                return;
            }
            // The index can go stale when the profile is shortened from elsewhere after Open().
            if (_prof == null || _index >= _prof.Sections.Count)
            {
                GUILayout.Label(Loc.T("截面已经没了（型线被改短或被还原）。", "That section is gone (the profile was shortened or reverted)."));
                if (GUILayout.Button(Loc.T("关闭", "Close")))
                {
                    _visible = false;
                }
                GUI.DragWindow(new Rect(0f, 0f, 10000f, 20f));
                return;
            }

            var sec = _prof.Sections[_index];
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("◀", GUILayout.Width(28)))
            {
                Switch(-1);
            }
            GUILayout.Label(string.Format(Loc.T("截面 {0}/{1}", "Section {0}/{1}"), _index + 1, _prof.Sections.Count), GUILayout.ExpandWidth(true));
            if (GUILayout.Button("▶", GUILayout.Width(28)))
            {
                Switch(+1);
            }
            if (GUILayout.Button(Loc.T("+ 截面", "+ Section"), GUILayout.Width(64)))
            {
                AddSection();
            }
            if (GUILayout.Button(Loc.T("− 截面", "- Section"), GUILayout.Width(64)))
            {
                DeleteSection();
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(Loc.T("拖边改宽高、拖中心改偏移；多边形可以逐点拖。按住 Shift 走细步。", "Drag a side to set width or height, drag the centre to offset; on a polygon you can drag each point. Hold Shift for fine steps."));

            // 截面轮廓图
            GUILayout.Space(2f);
            Rect plot = GUILayoutUtility.GetRect(360f, 360f, GUILayout.ExpandWidth(false));
            // When the view reports an edit, a circle's height is forced back to its width.
            // Symmetry is then refit, and the field buffer is dropped because the values behind it
            // changed.
            if (_view.Draw(plot, sec))
            {
                if (sec.Shape == IntakeSectionShape.Circle)
                {
                    sec.Height = sec.Width; // 圆形永远是正圆
                }
                if (_symmetry && sec.HasPolygon)
                {
                    RefitQuarter(sec);
                }
                _buf.Clear();
                Changed();
            }

            // 位置与尺寸
            GUILayout.BeginHorizontal();
            // X and the offsets have no lower bound. Width and height reject anything below 0.02.
            Field("x", Loc.T("轴向 m", "Axial m"), ref sec.X);
            Field("w", Loc.T("宽 m", "Width m"), ref sec.Width, 0.02);
            Field("h", Loc.T("高 m", "Height m"), ref sec.Height, 0.02);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            Field("y", Loc.T("上下 m", "Up/down m"), ref sec.OffsetY);
            Field("z", Loc.T("左右 m", "Left/right m"), ref sec.OffsetZ);
            if (GUILayout.Button(ShapeName(sec), GUILayout.Width(72)))
            {
                // Cycles the shape by adding one to its integer value and wrapping modulo 3.
                // Landing on Circle also resets height and the exponent.
                sec.Shape = (IntakeSectionShape)(((int)sec.Shape + 1) % 3);
                if (sec.Shape == IntakeSectionShape.Circle)
                {
                    sec.Height = sec.Width;
                    sec.Exponent = 2.0; // 顺手归回默认指数
                }
                _view.MarkDirty();
                _buf.Clear();
                Changed();
            }
            // The exponent only matters for superellipses, so its field is hidden for the other
            // shapes.
            if (sec.Shape == IntakeSectionShape.Superellipse)
            {
                Field("n", Loc.T("指数", "Exponent"), ref sec.Exponent);
            }
            GUILayout.EndHorizontal();

            // 预设形状
            GUILayout.Space(3f);
            GUILayout.Label(Loc.T("预设轮廓：", "Presets:"));
            GUILayout.BeginHorizontal();
            PresetButton(sec, SectionPreset.Circle, Loc.T("圆", "Circle"));
            PresetButton(sec, SectionPreset.WideEllipse, Loc.T("宽椭圆", "Wide ellipse"));
            PresetButton(sec, SectionPreset.TallEllipse, Loc.T("竖椭圆", "Tall ellipse"));
            PresetButton(sec, SectionPreset.RoundedRect, Loc.T("圆角矩形", "Rounded rect"));
            PresetButton(sec, SectionPreset.Rect, Loc.T("矩形", "Rectangle"));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            PresetButton(sec, SectionPreset.Diamond, Loc.T("菱形", "Diamond"));
            PresetButton(sec, SectionPreset.Trapezoid, Loc.T("梯形", "Trapezoid"));
            PresetButton(sec, SectionPreset.Lens, Loc.T("双凸透镜", "Biconvex"));
            PresetButton(sec, SectionPreset.Barrel, Loc.T("鼓形", "Barrel"));
            GUILayout.EndHorizontal();

            // 轴对称：自由多边形才能镜像，
            // X 轴镜像＝上下翻、Y 轴镜像＝左右翻，
            // XY 轴对称＝只画第一象限，其余三个象限由镜像自动生成。
            GUILayout.Space(2f);
            GUILayout.BeginHorizontal();
            GUILayout.Label(Loc.T("镜像：", "Mirror"), GUILayout.Width(42));
            if (!sec.HasPolygon)
            {
                GUILayout.Label(Loc.T("先把截面转成自由多边形（参数化形状本来就对称）。", "Convert the section to a free polygon first (parametric shapes are already symmetric)."));
            }
            else
            {
                // SetMirror is called only when a toggle actually changes state. The other axis
                // keeps its current flag.
                bool mx = GUILayout.Toggle(sec.MirrorXOn, Loc.T(" X 轴（上下翻）", " X axis (flip UD)"), GUILayout.Width(126));
                if (mx != sec.MirrorXOn)
                {
                    sec.SetMirror(mx, sec.MirrorYOn);
                    Apply(mx ? Loc.T("已上下翻", "Flipped up-down") : Loc.T("已取消上下翻", "Up-down flip cancelled"));
                }
                bool my = GUILayout.Toggle(sec.MirrorYOn, Loc.T(" Y 轴（左右翻）", " Y axis (flip LR)"), GUILayout.Width(126));
                if (my != sec.MirrorYOn)
                {
                    sec.SetMirror(sec.MirrorXOn, my);
                    Apply(my ? Loc.T("已左右翻", "Flipped left-right") : Loc.T("已取消左右翻", "Left-right flip cancelled"));
                }
                // Because of the short-circuit, RefitQuarter runs only on a click, and symmetry
                // turns on only if the refit succeeded.
                if (GUILayout.Button(Loc.T("XY 轴对称", " XY symmetric"), GUILayout.Width(96)) && RefitQuarter(sec))
                {
                    _symmetry = true;
                    Apply(Loc.T("已按第一象限生成四象限对称", "Four-quadrant symmetry generated from the first quadrant"));
                }
                // Turning symmetry off leaves the points as they are and only stops later refits.
                // Turning it on refits first and stays off if that fails.
                bool ak = GUILayout.Toggle(_symmetry, Loc.T(" XY 轴对称", " XY symmetric"), GUILayout.Width(186));
                if (ak != _symmetry)
                {
                    if (!ak)
                    {
                        _symmetry = false;
                        _status = Loc.T("已退出轴对称（形状保留）", "Symmetry off (shape kept)");
                    }
                    else if (RefitQuarter(sec))
                    {
                        _symmetry = true;
                        Apply(Loc.T("已按第一象限生成四象限对称", "Four-quadrant symmetry generated from the first quadrant"));
                    }
                    else
                    {
                        _symmetry = false;
                    }
                }
                // LockQuarter is updated only in this polygon branch, so a parametric section
                // leaves it at its last value.
                _view.LockQuarter = _symmetry; // 开着轴对称时，拖点只作用于第一象限
            }
            GUILayout.EndHorizontal();
            GUILayout.Label(Loc.T("X 轴镜像＝上下翻，Y 轴镜像＝左右翻（可同时开）｜XY 轴对称＝只画第一象限，四象限自动补齐", "X mirror flips up-down, Y mirror flips left-right (both at once is fine) | XY symmetry means you draw the first quadrant only and the other three follow."));

            // 点形状
            GUILayout.Space(2f);
            GUILayout.BeginHorizontal();
            if (!sec.HasPolygon)
            {
                if (GUILayout.Button(Loc.T("转为自由多边形", "Free polygon"), GUILayout.Width(140)))
                {
                    // The parametric outline is converted using 24 as the point-count argument.
                    // After that the section HasPolygon and the mirror controls appear.
                    sec.Polygon = sec.ToPolygon(24);
                    _view.MarkDirty();
                    _buf.Clear();
                    Changed();
                }
                GUILayout.Label(Loc.T("参数化形状；转成多边形后可逐点拖动。", "Parametric shape; once it is a polygon you can drag each point."));
            }
            else
            {
                if (GUILayout.Button(Loc.T("+ 顶点", "+ Point"), GUILayout.Width(64)))
                {
                    // With no vertex selected (Vertex is -1), Math.Max falls back to index 0.
                    sec.InsertPolygonPoint(Math.Max(0, _view.Vertex));
                    _view.MarkDirty();
                    _buf.Clear();
                    Changed();
                }
                // The selection and refresh happen only when RemovePolygonPoint reports that it
                // removed a point.
                if (GUILayout.Button(Loc.T("− 顶点", "- Point"), GUILayout.Width(64)) && sec.RemovePolygonPoint(Math.Max(0, _view.Vertex)))
                {
                    _view.Vertex = -1;
                    _view.MarkDirty();
                    _buf.Clear();
                    Changed();
                }
                if (GUILayout.Button(Loc.T("退回参数化", "To parametric"), GUILayout.Width(96)))
                {
                    // Clearing Polygon returns the section to its parametric shape parameters.
                    sec.Polygon = null;
                    _view.Vertex = -1;
                    _view.MarkDirty();
                    _buf.Clear();
                    Changed();
                }
                if (sec.Polygon != null)
                {
                    GUILayout.Label(string.Format(Loc.T("{0} 个顶点", "{0} points"), sec.Polygon.Count));
                }
            }
            GUILayout.EndHorizontal();

            // Equal-area circle diameter is d = 2·sqrt(A/π), so an area of π/4 m² gives 1 m. The
            // 1e-9 floor keeps the root defined for zero or negative areas.
            double diameter = 2.0 * Math.Sqrt(Math.Max(sec.Area, 1e-9) / Math.PI);
            Row(string.Format(Loc.T("  面积 {0:F4} m²｜周长 {1:F3} m｜等面积圆 Ø{2:F3} m", "  Area {0:F4} m2 | perimeter {1:F3} m | equal-area circle dia {2:F3} m"), sec.Area, sec.Perimeter, diameter));
            Row(string.Format(Loc.T("  全型线：捕获 Ø{0:F3} → 喉道 Ø{1:F3}（比 {2:F3}）→ 出口 Ø{3:F3}\n轴长 {4:F3} m", "  Whole profile: capture dia {0:F3} -> throat dia {1:F3} (ratio {2:F3}) -> exit dia {3:F3}\naxis length {4:F3} m"), _prof.EquivalentCaptureDiameter, 2.0 * Math.Sqrt(Math.Max(_prof.ThroatArea, 1e-9) / Math.PI), _prof.ThroatRatio, 2.0 * Math.Sqrt(Math.Max(_prof.ExitArea, 1e-9) / Math.PI), _prof.Length));
            Row(string.Format(Loc.T("  压缩角 {0:F1}°（{1} 级）｜弯曲 {2:F1}°｜湿面积 {3:F2} m²", "  Compression angle {0:F1} deg ({1} stages) | bend {2:F1} deg | wetted area {3:F2} m2"), _prof.CompressionDeg, _prof.CompressionStages, _prof.BendDeg, _prof.WettedArea));
            // A validation error takes precedence over the last status message, which is hidden
            // while the profile is invalid.
            if (!_prof.Validate(out string err))
            {
                GUILayout.Label("⚠ " + err);
            }
            else if (_status.Length > 0)
            {
                GUILayout.Label(_status);
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Loc.T("关闭", "Close"), GUILayout.Width(80)))
            {
                _visible = false;
            }
            GUILayout.EndHorizontal();
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 20f));
        }

        // ---------------- 辅助 ---------------- //

        private void Switch(int delta)
        {
            int n = _prof.Sections.Count;
            if (n == 0)
            {
                return;
            }
            // Wraps in both directions. For example, index 0 with delta -1 and 5 sections gives
            // ((-1 % 5) + 5) % 5 = 4. The selected vertex and buffered text belong to the old
            // section, so both are reset.
            _index = ((_index + delta) % n + n) % n;
            _view.Vertex = -1;
            _view.MarkDirty();
            _buf.Clear();
        }

        private void AddSection()
        {
            // New sections are refused once the profile holds 24.
            if (_prof.Sections.Count >= 24)
            {
                _status = Loc.T("截面上限 ", "Section limit ") + 24.ToString() + Loc.T(" 段", " sections");
                return;
            }
            // 在当前截面靠后一侧插一段（中点位置+中点尺寸+同一形状）
            int i = Mathf.Clamp(_index, 0, _prof.Sections.Count - 2);
            // i is clamped to Count-2 so that i+1 is valid. On the last section, the new one
            // therefore goes between the last two. This relies on the profile holding at least two
            // sections, which DeleteSection keeps.
            IntakeSection a = _prof.Sections[i];
            IntakeSection b = _prof.Sections[i + 1];
            // Every value is averaged between the neighbours, while shape and exponent come from
            // a. For example, X of 0 and 2 with widths 1 and 0.6 give X 1 and width 0.8.
            var mid = new IntakeSection(0.5 * (a.X + b.X), 0.5 * (a.Width + b.Width), 0.5 * (a.Height + b.Height))
            {
                OffsetY = 0.5 * (a.OffsetY + b.OffsetY),
                OffsetZ = 0.5 * (a.OffsetZ + b.OffsetZ),
                Shape = a.Shape,
                Exponent = a.Exponent
            };
            _prof.Sections.Insert(i + 1, mid);
            // The selection moves to the inserted section.
            _index = i + 1;
            Changed();
        }

        private void DeleteSection()
        {
            // The profile never drops below two sections.
            if (_prof.Sections.Count <= 2)
            {
                _status = Loc.T("至少留 ", "Keep at least ") + 2.ToString() + Loc.T(" 段，不然气道连不起来", " sections or the duct cannot connect");
                return;
            }
            _prof.Sections.RemoveAt(_index);
            // Deleting the last section moves the index back one. For example, removing index 3 of
            // 4 leaves index 2 of 3.
            if (_index >= _prof.Sections.Count)
            {
                _index = _prof.Sections.Count - 1;
            }
            Changed();
        }

        private void Changed()
        {
            // The view is always marked dirty first, even with no callback, so the outline
            // redraws.
            _view.MarkDirty();
            if (_onChanged != null)
            {
                try
                {
                    _onChanged();
                }
                catch (Exception e)
                {
                    // An exception from the callback shows up as the status line and does not
                    // escape OnGUI. Edits already written into the section stay in place.
                    _status = Loc.T("改不了：", "Cannot change: ") + e.Message;
                }
            }
        }

        private static string ShapeName(IntakeSection s)
        {
            // The label on the shape button shows the current shape.
            return s.Shape == IntakeSectionShape.Circle
                ? Loc.T("圆", "Circle")
                : s.Shape == IntakeSectionShape.Ellipse ? Loc.T("椭圆", "Ellipse") : Loc.T("超椭圆", "Superellipse");
        }

        // 形状编辑后的统一收尾：清暂存、状态、刷新
        private void Apply(string note)
        {
            // The selected vertex is cleared because point indices may no longer match the new
            // outline.
            _view.Vertex = -1;
            _status = note;
            _buf.Clear();
            Changed();
        }

        private void PresetButton(IntakeSection sec, SectionPreset preset, string label)
        {
            if (!GUILayout.Button(label, GUILayout.Width(84)))
            {
                return;
            }
            sec.ApplyPreset(preset);
            // A preset yielding a polygon is folded back to four-quadrant symmetry while the flag
            // is on.
            if (_symmetry && sec.HasPolygon)
            {
                RefitQuarter(sec); // 预设落到第一象限，补成四象限
            }
            Apply(Loc.T("换成 ", "Switch to ") + label);
        }

        // 轴对称落地：把当前形状的第一象限重新生成四象限镜像。
        private bool RefitQuarter(IntakeSection sec)
        {
            // Only polygon sections can be refit. On failure the reason goes to the status line.
            if (sec == null || !sec.HasPolygon)
            {
                _status = Loc.T("这一截面不是自由多边形", "This section is not a free polygon");
                return false;
            }
            // The selected point's absolute coordinates are taken before mirroring, so it can be
            // found again afterwards.
            int v = _view.Vertex;
            double seedU = 0.0;
            double seedW = 0.0;
            bool seeded = v >= 0 && v < sec.Polygon.Count;
            if (seeded)
            {
                seedU = Math.Abs(sec.Polygon[v].U);
                seedW = Math.Abs(sec.Polygon[v].W);
            }
            string error;
            // When MirrorQuarter fails, its message goes to the status line and the selection is
            // left as it was.
            if (!sec.MirrorQuarter(out error))
            {
                _status = error;
                return false;
            }
            if (seeded)
            {
                // 把编辑指针重定位到离原选中点最近的第一象限点。
                int best = -1;
                double bestError = double.MaxValue;
                for (int i = 0; i < sec.Polygon.Count; i++)
                {
                    SectionPoint p = sec.Polygon[i];
                    // Points with negative U or W are skipped, with 1e-9 of slack so points on an
                    // axis count as first-quadrant.
                    if (p.U < -1e-9 || p.W < -1e-9)
                    {
                        continue;
                    }
                    // Picks the first-quadrant point nearest the seed by squared distance. For
                    // example, a selected point at (-0.3, 0.2) seeds (0.3, 0.2).
                    double e = (p.U - seedU) * (p.U - seedU) + (p.W - seedW) * (p.W - seedW);
                    if (e < bestError)
                    {
                        bestError = e;
                        best = i;
                    }
                }
                // If no first-quadrant point exists, the previous vertex index is kept.
                if (best >= 0)
                {
                    _view.Vertex = best;
                }
            }
            return true;
        }

        private static void Row(string text)
        {
            GUILayout.Label(text);
        }

        // 数值输入框：非法输入先暂存并高亮，合法后才写回
        private void Field(string key, string label, ref double value, double min = double.NegativeInfinity)
        {
            GUILayout.BeginVertical(GUILayout.Width(112));
            GUILayout.Label(label);
            // Text with no buffered entry comes from the live value in invariant F3 form, for
            // example 1.5 → "1.500".
            if (!_buf.TryGetValue(key, out string text))
            {
                text = value.ToString("F3", CultureInfo.InvariantCulture);
            }
            Color prev = GUI.color;
            // Orange marks a field whose text is buffered because it did not parse or fell below
            // min.
            if (_buf.ContainsKey(key))
            {
                GUI.color = new Color(1f, 0.72f, 0.35f);
            }
            string edited = GUILayout.TextField(text, GUILayout.Width(106));
            GUI.color = prev;
            if (edited != text)
            {
                // A change is written back only if it parses under the invariant culture, is
                // finite and is at least min. Otherwise the text is kept, so 0.01 in the width
                // field stays buffered. A valid value is written on that keystroke, and the field
                // is then redrawn from the value in F3 form.
                if (double.TryParse(edited, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) && !double.IsNaN(parsed) && !double.IsInfinity(parsed) && parsed >= min)
                {
                    value = parsed;
                    _buf.Remove(key);
                    _view.MarkDirty();
                    Changed();
                }
                else
                {
                    _buf[key] = edited;
                }
            }
            GUILayout.EndVertical();
        }
    }
}
