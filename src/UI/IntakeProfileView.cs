/*
 * Draws a side or top preview of an IntakeProfile into a texture and turns mouse input over it
 * into edits of the profile's sections. Draw calls HandleMouse first, and any edit there marks the
 * image dirty. HandleMouse hit-tests grips, section lines and connectors, records the pressed
 * section's starting values on mouse down, then rewrites axial position, offset, size or tilt from
 * the total mouse offset. Redraw rebuilds pixels only when the image is dirty, the profile object
 * differs, or the texture was dropped after a resize. Map and Unmap share one bounding box, which
 * stays frozen from mouse down to mouse up.
 */
using System;
using GaldeRo.Core;
using UnityEngine;

namespace GaldeRo.UI
{
    // 型线截面预览：侧视（上下）或俯视（左右），轴向 X 向右。
    public sealed class IntakeProfileView
    {
        /// <summary>
        /// Draw clamps this into the section range on every call.
        /// </summary>
        public int Selected = 0;
        /// <summary>
        /// Drag holds a HitTest kind code. It is nonzero from mouse down to mouse up, and while it
        /// is set hover tracking stops and events outside the rect still reach the drag code.
        /// </summary>
        public int Drag = 0;     // 0 无 1 移截面 3 改偏心 5/6 改上/下边
        private Texture2D _tex;
        /// <summary>
        /// This buffer is reused between redraws and holds the pixel rows in reverse order for
        /// upload.
        /// </summary>
        private Color32[] _flip;
        /// <summary>
        /// A different profile object forces a redraw even when nothing is marked dirty.
        /// </summary>
        private IntakeProfile _last;
        /// <summary>
        /// The texture size, kept equal to the rect size on repaint passes.
        /// </summary>
        int _tw = 360, _th = 170;
        /// <summary>
        /// These hold the press point in profile coordinates and the pressed sections' starting
        /// values. Drags apply the total offset from the press to these values, so each frame's
        /// result does not depend on earlier frames.
        /// </summary>
        private double _pressZ, _pressY, _initZa, _initZb, _initHa, _initHb;
        private double _initOa, _initOb, _initTilt;
        private int _dragIndex = -1;
        /// <summary>
        /// The second section of a connector hit, or -1 when a single section was grabbed.
        /// </summary>
        private int _dragIndexB = -1;

        /// <summary>
        /// The hovered section index and kind only change the highlight colours and dot sizes in
        /// Redraw.
        /// </summary>
        public int HoverIndex = -1;

        public int HoverKind = 0; // 0 无 1 截面 3 偏心 5/6 上/下边
        private bool _dirty = true;
        const int PadX = 10, PadY = 12;
        /// <summary>
        /// Grip pick radius in pixels; the nearest grip inside it wins.
        /// </summary>
        const float GrabRadius = 14f;
        /// <summary>
        /// Half width in pixels of the faded band drawn at each section line. One pixel more is the
        /// hit tolerance for that line.
        /// </summary>
        const int VLineHalf = 11;

        public void MarkDirty() { _dirty = true; }

        /// <summary>
        /// Returns true only for drag events that changed the profile. Press, release and hover
        /// events return false.
        /// </summary>
        public bool Draw(Rect rect, IntakeProfile p)
        {
            if (p == null || p.Sections == null || p.Sections.Count == 0)
            {
                GUI.Label(rect, "  型线还没有截面——按「加截面」先来两段");
                return false;
            }
            // For example, with Selected at 5 and three sections, it becomes 2.
            if (Selected >= p.Sections.Count) Selected = p.Sections.Count - 1;
            if (Selected < 0) Selected = 0;

            // Input is handled before drawing, so an edit shows in the same frame.
            bool changed = HandleMouse(rect, p);
            if (changed)
                MarkDirty();

            // Keeps the texture the same size as the rect, so drawing and hit testing share one mapping.
            // Only the repaint pass counts: the layout pass hands a 1×1 placeholder rect.
            int rw = Math.Max(1, Mathf.RoundToInt(rect.width)), rh = Math.Max(1, Mathf.RoundToInt(rect.height));
            if ((rw != _tw || rh != _th) && Event.current != null && Event.current.type == EventType.Repaint)
            {
                _tw = rw; _th = rh;
                // Dropping the texture makes the Redraw below create one at the new size.
                if (_tex != null) UnityEngine.Object.Destroy(_tex);
                _tex = null;
            }

            if (_dirty || !ReferenceEquals(_last, p) || _tex == null)
                Redraw(p);

            GUI.DrawTexture(rect, _tex);
            GUI.Label(new Rect(rect.x + 4, rect.y + 2, 320, 18),
                      (TopView ? "俯视（左右）×  截面 " : "侧视（上下）×  截面 ")
                      + (Selected + 1) + "/" + p.Sections.Count
                      + "   拖中心改偏移、拖竖线改轴向、边缘点横着拖改倾角");
            return changed;
        }

        // ---------- 坐标映射 ----------
        // 外接框必须"冻结"：形状已经落到这个框里，就不能再边拖边换尺度。

        // 外接框按当前视图取尺寸：俯视用 Width/OffsetZ，侧视用 Height/OffsetY。
        private void ComputeBox(IntakeProfile p, out double x0, out double span, out double half)
        {
            // Starting x0 at 0 and space at 0.05 keeps X = 0 and a minimum width inside the box.
            x0 = 0; double space = 0.05;
            half = 0.05;                 // 最小半高
            for (int i = 0; i < p.Sections.Count; i++)
            {
                IntakeSection s = p.Sections[i];
                double eff = 0.5 * (TopView ? s.Width : s.Height);
                double extremeQ = eff + Math.Abs(TopView ? s.OffsetZ : s.OffsetY);
                if (extremeQ > half) half = extremeQ;
                // A tilted section's edge points sit off its X, so the box spans both shifted
                // ends.
                double dt = s.AxialShift(TopView ? eff : 0.0, TopView ? 0.0 : eff);
                double db = s.AxialShift(TopView ? -eff : 0.0, TopView ? 0.0 : -eff);
                double lo = s.X + Math.Min(dt, db);
                double hi = s.X + Math.Max(dt, db);
                if (lo < x0) x0 = lo;
                if (hi > space) space = hi;
            }
            span = Math.Max(space - x0, 0.05);
            // 横向也只增不减：截面多了少了不会让整张预览"缩放跳一下"
            if (span > _spanSeen) _spanSeen = span; else span = _spanSeen;
            // A 15% margin, for example a half of 0.4 becomes 0.46.
            half = half * 1.15;          // 上下留边
        }

        public bool TopView = false;

        /// <summary>
        /// Top view flips the lateral sign. Map and Unmap both use it, so they must change
        /// together.
        /// </summary>
        private double SideSign { get { return TopView ? -1.0 : 1.0; } }

        /// <summary>
        /// While frozen, Box reuses the bounds taken at mouse down, so scale and origin cannot
        /// shift under the cursor.
        /// </summary>
        private bool _boxFrozen = false;
        private double _boxX0, _boxSpan, _boxHalf;

        private void FreezeBox(IntakeProfile p)
        {
            ComputeBox(p, out _boxX0, out _boxSpan, out _boxHalf);
            _boxFrozen = true;
        }

        /// <summary>
        /// Clears both the freeze and the remembered span, so the next frame fits the box tightly
        /// again.
        /// </summary>
        public void Refit()
        {
            _boxFrozen = false;
            _spanSeen = 0;               // 横向也归零，让下一帧重新包进去
            _dirty = true;
        }

        /// <summary>
        /// The largest horizontal span computed so far; ComputeBox never returns less until Refit
        /// resets it.
        /// </summary>
        private double _spanSeen = 0;

        private void Box(IntakeProfile p, Rect r, out double x0, out double span, out double half, out double k)
        {
            if (_boxFrozen)
            {
                x0 = _boxX0; span = _boxSpan; half = _boxHalf;
            }
            else
                ComputeBox(p, out x0, out span, out half);

            // k is pixels per unit, one value for both axes, so shapes keep their proportions. For
            // a 360×170 rect with span 2 and half 0.5, k1 = 340/2 = 170 and k2 = 146/1 = 146, so k
            // = 146.
            double k1 = (r.width - 2.0 * PadX) / Math.Max(span, 1e-6), k2 = (r.height - 2.0 * PadY) / Math.Max(2 * half, 1e-6); k = Math.Min(k1, k2);
            // k goes negative when the rect is smaller than the padding, and is then forced to 0.
            if (k < 0 || double.IsNaN(k)) k = 0;
        }
        private void Map(IntakeProfile p, double Z, double Y, Rect r, out float sx, out float sy)
        {
            Box(p, r, out double x0, out double span, out double half, out double k);
            double plotW = span * k;
            // The plot is centred horizontally, and Y = 0 sits on the rect's vertical middle.
            sx = r.x + (float)((r.width - plotW) * 0.5) + (float)((Z - x0) * k);
            // Screen y grows downward, so in side view positive Y lands below the middle and in
            // top view above it.
            sy = r.y + r.height * 0.5f + (float)(Y * k * SideSign);
        }

        // 反变换（拖拽点鼠标→物理）只用于这个预览内部，保留 picking 语义
        private void Unmap(IntakeProfile p, float px, float py, Rect r, out double Z, out double Y)
        {
            Box(p, r, out double x0, out double span, out double half, out double k);
            // With a zero scale, every point maps back to the box origin.
            if (k <= 1e-9) { Z = x0; Y = 0; return; }
            double plotW = span * k;
            Z = x0 + (px - (r.x + (r.width - plotW) * 0.5)) / k;
            // This is the exact inverse of Map and uses the same box, so a point that is mapped
            // and then unmapped comes back unchanged.
            Y = (py - (r.y + r.height * 0.5f)) / (k * SideSign);
        }

        // 侧视/俯视当前看的是哪一组坐标
        private double CenterOf(IntakeSection s) { return TopView ? s.OffsetZ : s.OffsetY; }
        private double SizeOf(IntakeSection s) { return TopView ? s.Width : s.Height; }
        private void SetCenter(IntakeSection s, double v)
        {
            // Offsets are limited to ±1.5.
            v = Math.Min(Math.Max(v, -1.5), 1.5);
            if (TopView) s.OffsetZ = v; else s.OffsetY = v;
        }
        private void SetSize(IntakeSection s, double v)
        {
            // Sizes are limited to 0.02–3.0.
            v = Math.Min(Math.Max(v, 0.02), 3.0);
            if (TopView) s.Width = v; else s.Height = v;
        }
        private double TiltOf(IntakeSection s) { return TopView ? s.TiltYawDeg : s.TiltPitchDeg; }
        private void SetTilt(IntakeSection s, double deg)
        {
            deg = IntakeSection.ClampTilt(deg);
            if (TopView) s.TiltYawDeg = deg; else s.TiltPitchDeg = deg;
        }
        // 截面上/下两个端点：倾斜时端点沿轴向错开。
        private void SectionLine(IntakeSection s, out double xTop, out double xBot, out double half)
        {
            // The lateral coordinate goes into AxialShift's first argument in top view and its
            // second in side view.
            half = 0.5 * SizeOf(s);
            double q1 = TopView ? half : 0.0;
            double q2 = TopView ? 0.0 : half;
            xTop = s.X + s.AxialShift(q1, q2);
            xBot = s.X + s.AxialShift(-q1, -q2);
        }

        // 命中测试：先认抓手点，再认截面竖线，最后认相邻截面间的轮廓线
        private bool HitTest(IntakeProfile p, Rect r, Vector2 m,
                             out int kind, out int ia, out int ib)
        {
            kind = 0; ia = -1; ib = -1;
            // The radius shrinks to each closer hit, so the nearest grip wins; on a tie the
            // earlier grip stays.
            float radius = GrabRadius;
            int bestIn = -1;
            int bestKind = 0;

            // 1) 三个抓手点（截面上/中/下）
            for (int i = 0; i < p.Sections.Count; i++)
            {
                IntakeSection s = p.Sections[i];
                double cY = CenterOf(s);
                SectionLine(s, out double xt, out double xbo, out double half);
                Map(p, xt, cY + half, r, out float sx, out float sy);
                float d = Vector2.Distance(m, new Vector2(sx, sy));
                if (d < radius) { radius = d; bestIn = i; bestKind = 5; }
                Map(p, s.X, cY, r, out sx, out sy);
                d = Vector2.Distance(m, new Vector2(sx, sy));
                if (d < radius) { radius = d; bestIn = i; bestKind = 3; }
                Map(p, xbo, cY - half, r, out sx, out sy);
                d = Vector2.Distance(m, new Vector2(sx, sy));
                if (d < radius) { radius = d; bestIn = i; bestKind = 6; }
            }
            // A grip inside its radius beats any line, even a line that is closer.
            if (bestIn >= 0)
            {
                kind = bestKind;
                ia = bestIn;
                return true;
            }
            // A hit must fall within 12 px of a section line.
            float vHit = VLineHalf + 1.0f;
            int bestVIndex = -1;
            // 2) 截面竖线本身也可命中（中间空白处点一下就能选中并给出编辑反馈）
            for (int i = 0; i < p.Sections.Count; i++)
            {
                IntakeSection s = p.Sections[i];
                double cY = CenterOf(s);
                SectionLine(s, out double xt, out double xbo, out double half);
                Map(p, xt, cY + half, r, out float sx0, out float sy0);
                Map(p, xbo, cY - half, r, out float sx1, out float sy1);
                float d = DistanceToSegment(m, new Vector2(sx0, sy0), new Vector2(sx1, sy1));
                if (d < vHit) { vHit = d; bestVIndex = i; }
            }
            if (bestVIndex >= 0)
            {
                kind = 1;
                ia = bestVIndex;
                return true;
            }

            // 3) 相邻截面之间的侧边上下轮廓线兜底（防止中段太大又点不到）
            float connectorHit = 8.0f;
            for (int i = 0; i + 1 < p.Sections.Count; i++)
            {
                IntakeSection a = p.Sections[i], b = p.Sections[i + 1];
                for (int k = 0; k < 2; k++)
                {
                    // k = 0 tests the top edge and k = 1 the bottom edge. Connectors join the
                    // untilted edge points at each section's X.
                    double zSign = k == 0 ? 0.5 : -0.5;
                    Map(p, a.X, CenterOf(a) + zSign * SizeOf(a), r, out float ax, out float ay);
                    Map(p, b.X, CenterOf(b) + zSign * SizeOf(b), r, out float bx2, out float by2);
                    float d = DistanceToSegment(m, new Vector2(ax, ay), new Vector2(bx2, by2));
                    if (d < connectorHit)
                    {
                        connectorHit = d;
                        // Edge kinds with a second section set make a drag resize both sections
                        // and skip the tilt change.
                        kind = (k == 0) ? 5 : 6;
                        ia = i; ib = i + 1;
                    }
                }
            }
            if (kind != 0) return true;

            return false;
        }

        /// <summary>
        /// Projects p onto ab with the parameter clamped to 0–1. A segment of near zero length
        /// falls back to the distance from a.
        /// </summary>
        private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float t = ab.sqrMagnitude;
            if (t < 1e-6f) return Vector2.Distance(p, a);
            float u = Vector2.Dot(p - a, ab) / t;
            u = Mathf.Clamp01(u);
            return Vector2.Distance(p, a + ab * u);
        }

        private bool HandleMouse(Rect r, IntakeProfile p)
        {
            Event e = Event.current;
            if (e == null) return false;
            // Events outside the rect only clear the hover state, unless a drag is running, so a
            // drag continues when the cursor leaves the preview.
            if (!r.Contains(e.mousePosition) && Drag == 0)
            {
                if (HoverIndex != -1 || HoverKind != 0)
                {
                    HoverIndex = -1;
                    HoverKind = 0;
                    MarkDirty();
                }
                return false;
            }

            // During a drag this uses the frozen box, so press and move positions share one
            // mapping.
            Unmap(p, e.mousePosition.x, e.mousePosition.y, r, out double qZ, out double qY);

            if (e.type == EventType.MouseMove || e.type == EventType.MouseDown || e.type == EventType.MouseDrag)
            {
                if (Drag == 0)
                {
                    bool h = HitTest(p, r, e.mousePosition, out int kind, out int idx, out _);
                    int hoverIndex = h ? idx : -1;
                    int hoverKind = h ? kind : 0;
                    if (hoverIndex != HoverIndex || hoverKind != HoverKind)
                    {
                        HoverIndex = hoverIndex;
                        HoverKind = hoverKind;
                        MarkDirty();
                    }
                }
            }

            if (e.type == EventType.MouseDown && e.button == 0)
            {
                // 拖动期间锁住外接框：否则形状会跟着 ±R 包围盒动，看着就像"边缘被拖坏"
                FreezeBox(p);

                // A press that hits nothing clears the drag and consumes the event.
                if (!HitTest(p, r, e.mousePosition, out int kind, out int ia, out int ib))
                {
                    Drag = 0;
                    _dragIndex = -1;
                    e.Use();
                    return false;
                }

                // The hit kind becomes the drag mode directly.
                Drag = kind;
                Selected = ia;
                _dragIndex = ia;
                _dragIndexB = ib;
                _pressZ = qZ;
                _pressY = qY;
                _initZa = p.Sections[ia].X;
                _initOa = CenterOf(p.Sections[ia]);
                _initHa = SizeOf(p.Sections[ia]);
                _initTilt = TiltOf(p.Sections[ia]);
                // For a single section, the B values copy the A values.
                _initZb = (ib >= 0) ? p.Sections[ib].X : _initZa;
                _initOb = (ib >= 0) ? CenterOf(p.Sections[ib]) : _initOa;
                _initHb = (ib >= 0) ? SizeOf(p.Sections[ib]) : _initHa;
                e.Use();
                return false;
            }

            if (e.type == EventType.MouseDrag && Drag != 0 && p.Sections.Count > 0)
            {
                // Falls back to Selected if the stored index is no longer valid, for example after
                // sections were removed.
                int idxA = (_dragIndex >= 0 && _dragIndex < p.Sections.Count) ? _dragIndex : Selected;
                int idxB = (_dragIndexB >= 0 && _dragIndexB < p.Sections.Count) ? _dragIndexB : -1;

                IntakeSection selA = p.Sections[idxA];
                IntakeSection selB = (idxB >= 0) ? p.Sections[idxB] : null;
                // Shift 微调：拖动量按 1/5
                double fine = e.shift ? 0.2 : 1.0;
                bool changed = false;

                if (Drag == 1)
                {
                    // 沿轴向移动截面，限制在前后相邻截面之间
                    double dx = (qZ - _pressZ) * fine;
                    double cur = _initZa + dx;
                    // The section stays at least 0.02 from its neighbours; an end section may move
                    // ±2 from its start. With neighbours at 1.0 and 1.5, X is limited to
                    // 1.02–1.48.
                    double lo = (idxA > 0) ? p.Sections[idxA - 1].X + 0.02 : (_initZa - 2.0);
                    double hi = (idxA < p.Sections.Count - 1) ? p.Sections[idxA + 1].X - 0.02 : (_initZa + 2.0);
                    cur = Math.Min(Math.Max(cur, lo), hi);
                    // Moves under 1e-4 are not reported as changes.
                    if (Math.Abs(cur - selA.X) > 1e-4) { selA.X = cur; changed = true; }
                }
                else if (Drag == 3)
                {
                    // 拖动截面中心改偏移
                    double dy = (qY - _pressY) * fine;
                    SetCenter(selA, _initOa + dy);
                    // This counts as a change even when clamping left the value as it was.
                    changed = true;
                }
                else if (Drag == 5 || Drag == 6)
                {
                    // 拖上/下边时，截面尺寸按 2·ΔY 变化
                    double dHeight = 2.0 * (qY - _pressY) * fine * ((Drag == 5) ? 1.0 : -1.0);
                    SetSize(selA, _initHa + dHeight);
                    // A connector drag gives both sections the same size change.
                    if (selB != null) SetSize(selB, _initHb + dHeight);

                    // 拖单个截面的边缘点时，横向差量线性加到 tanφ 上，调这一截面的倾斜。
                    if (selB == null)
                    {
                        // The floor at 1e-3 keeps the division below finite.
                        double effHalf = Math.Max(0.5 * _initHa, 1e-3);
                        double signedHalf = ((Drag == 5) ? 1.0 : -1.0) * effHalf;
                        double dH = (qZ - _pressZ) * fine;
                        // For example, with a start tilt of 0, half size 0.5 and a top edge
                        // dragged 0.1 along the axis, the tangent is 0.2, about 11.3°.
                        double tan = Math.Tan(_initTilt * Math.PI / 180.0)
                                     + dH / signedHalf;
                        SetTilt(selA, Math.Atan(tan) * 180.0 / Math.PI);
                    }
                    changed = true;
                }

                if (changed)
                {
                    e.Use();
                    return true;
                }
            }

            if (e.type == EventType.MouseUp && Drag != 0)
            {
                // Release ends the drag and unfreezes the box, so the next frame refits.
                Drag = 0; _dragIndex = -1; _dragIndexB = -1; _boxFrozen = false; MarkDirty();
                e.Use();
            }
            return false;
        }

        private void Redraw(IntakeProfile p)
        {
            if (_tex == null)
            {
                // The texture is _tw×_th, which Draw keeps equal to the rect size.
                // Hit tests map into the rect itself.
                _tex = new Texture2D(_tw, _th, TextureFormat.ARGB32, false);
                _tex.filterMode = FilterMode.Bilinear;
            }
            Color32 bg = new Color32(22, 26, 32, 255);
            Color32 wall = new Color32(130, 200, 235, 255);
            Color32 mouth = new Color32(255, 190, 90, 255);
            Color32 mouthSel = new Color32(255, 240, 200, 255);
            Color32 hotColor = new Color32(120, 255, 180, 255);
            Color32 frame = new Color32(70, 84, 96, 255);
            Color32[] px = new Color32[_tw * _th];
            for (int i = 0; i < px.Length; i++) px[i] = bg;

            // Mapping into a rect at the origin gives texture pixel coordinates directly.
            var rect = new Rect(0, 0, _tw, _th);
            // 40 intervals give 41 samples from the first section's X to the last one's.
            int N = 40;
            double x0 = p.Sections[0].X, x1 = p.Sections[p.Sections.Count - 1].X;

            float[] tx = new float[N + 1], ty = new float[N + 1];
            float[] bx = new float[N + 1], by = new float[N + 1];
            for (int k = 0; k <= N; k++)
            {
                // 沿 X 均匀采样
                double xq = x0 + (x1 - x0) * k / N;
                IntakeSection s = p.Sample(xq);
                double cY = CenterOf(s);
                SectionLine(s, out double xt, out double xu, out double sw);
                Map(p, xt, cY + sw, rect, out tx[k], out ty[k]);
                Map(p, xu, cY - sw, rect, out bx[k], out by[k]);
            }
            for (int k = 0; k < N; k++)
            {
                // 先填充轮廓内部
                FillBetween(px, tx[k], ty[k], bx[k], by[k]);

                Line(px, tx[k], ty[k], tx[k + 1], ty[k + 1], wall);
                Line(px, bx[k], by[k], bx[k + 1], by[k + 1], wall);
            }
            // 气流中心线
            Map(p, x0, 0, rect, out float a1, out float b1);
            Map(p, x1, 0, rect, out float a2, out float b2);
            Line(px, a1, b1, a2, b2, frame);

            // 竖线是截面定位器，必须一眼分清头尾与当前选中
            // 截面竖线加粗 + 半透明：它本来就是"高度刻度"（上沿=中心+H/2），
            // 不加粗就会被两条侧面轮廓线挡住。
            Color32 vHead = new Color32(120, 230, 150, 255);
            Color32 vTail = new Color32(255, 140, 110, 255);
            Color32 vMid = new Color32(90, 150, 190, 255);
            for (int i = 0; i < p.Sections.Count; i++)
            {
                IntakeSection s = p.Sections[i];
                double cY = CenterOf(s);
                SectionLine(s, out double xt, out double xu, out double sw);
                Map(p, xt, cY + sw, rect, out float ax, out float ay);
                Map(p, xu, cY - sw, rect, out float bx2, out float by2);
                bool hot = (HoverIndex == i && HoverKind == 1);
                // Hover wins; otherwise the first section gets the head colour, the last the tail
                // colour, and a lone section counts as head.
                Color32 col = hot ? hotColor : (i == 0 ? vHead : (i == p.Sections.Count - 1 && i != 0 ? vTail : vMid));
                // 宽带渐隐：中间最实，两侧递减
                for (int dx = -VLineHalf; dx <= VLineHalf; dx++)
                {
                    Color32 cc = col;
                    // Alpha runs from 214 at the centre to 60 at dx = ±11. Px overwrites pixels,
                    // so alpha is stored in the pixel rather than blended.
                    int a = 60 + (VLineHalf - Math.Abs(dx)) * 14;
                    cc.a = (byte)Math.Min(a, col.a);
                    Line(px, ax + dx, ay, bx2 + dx, by2, cc);
                }
                Line(px, ax, ay, bx2, by2, col);
                // 头端/尾端和悬停截面多画一条实心细芯
                if (i == 0 || i == p.Sections.Count - 1 || hot)
                    Line(px, ax + 1f, ay, bx2 + 1f, by2, col);
            }

            // 截面抓手。上/中/下三个点分别改上边、偏心和下边。
            for (int i = 0; i < p.Sections.Count; i++)
            {
                IntakeSection s = p.Sections[i];
                double cY = CenterOf(s);
                SectionLine(s, out double topX, out double botX, out double half);
                // These codes match the kinds HitTest returns for the top, centre and bottom
                // grips.
                int[] kinds = { 5, 3, 6 };
                double[] ys = { cY + half, cY, cY - half };
                double[] xs = { topX, s.X, botX };
                for (int j = 0; j < 3; j++)
                {
                    Map(p, xs[j], ys[j], rect, out float sx, out float sy);
                    bool hot = (HoverIndex == i && HoverKind == kinds[j]);
                    Color32 c = hot ? hotColor : (i == Selected ? mouthSel : mouth);
                    // Dot radius is 5 px when hovered, 4 when selected, and 3 otherwise.
                    int rad = hot ? 5 : (i == Selected ? 4 : 3);
                    Dot(px, sx, sy, c, rad);
                }
            }

            if (_flip == null || _flip.Length != px.Length) _flip = new Color32[px.Length];
            for (int row = 0; row < _th; row++)
                Array.Copy(px, row * _tw, _flip, (_th - 1 - row) * _tw, _tw);
            _tex.SetPixels32(_flip);
            _tex.Apply(false);
            _dirty = false;
            // Recording the profile lets Draw skip redraws until it changes or is marked dirty.
            _last = p;
        }

        private void Px(Color32[] px, float fx, float fy, Color32 c)
        {
            // Coordinates are rounded, and anything outside the texture is ignored.
            int ix = Mathf.RoundToInt(fx), iy = Mathf.RoundToInt(fy);
            if (ix < 0 || iy < 0 || ix >= _tw || iy >= _th) return;
            px[iy * _tw + ix] = c;
        }

        private void Dot(Color32[] px, float cx, float cy, Color32 c, int rad)
        {
            for (int dy = -rad; dy <= rad; dy++)
                for (int dx = -rad; dx <= rad; dx++)
                    if (dx * dx + dy * dy <= rad * rad + 1) Px(px, cx + dx, cy + dy, c);
        }

        private void Line(Color32[] px, float x0, float y0, float x1, float y1, Color32 c)
        {
            // The step count is the longer axis length plus one. From (0,0) to (10,3) that is 11
            // steps, so 12 points.
            int steps = (int)Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0)) + 1;
            if (steps <= 0) return;
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                Px(px, x0 + (x1 - x0) * t, y0 + (y1 - y0) * t, c);
            }
        }

        private void FillBetween(Color32[] px, float xa, float ya, float xb, float yb)
        {
            float y0 = Math.Min(ya, yb), y1 = Math.Max(ya, yb);
            // Spans under half a pixel tall are skipped.
            if (y1 - y0 < 0.5f) return;
            Color32 wallFill = new Color32(40, 66, 86, 255);
            for (float y = y0; y <= y1; y++)
            {
                // 这里直接复用 Px 的边界检查
                float t = Math.Abs(yb - ya) < 1e-4f ? 0 : (y - ya) / (yb - ya);
                if (t < 0) t = 0; else if (t > 1) t = 1;
                Px(px, xa + (xb - xa) * t, y, wallFill);
            }
        }
    }
}
