/*
 * Draws an intake cross-section into a square texture and lets the mouse reshape it by dragging
 * handles for width, height and centre offset, or by dragging polygon vertices. Draw fits a
 * square, passes the event to HandleMouse, re-rasterises through Redraw only when marked dirty,
 * and captions the result. Every metre-to-pixel conversion uses the shared scale _half from
 * ComputeBox. During a drag that scale is frozen, so the view does not rescale under the cursor as
 * the shape grows. A mouse press records the starting values, and each drag event applies the
 * total cursor offset to them instead of accumulating small steps.
 */
using System;
using GaldeRo.Core;
using UnityEngine;

namespace GaldeRo.UI
{
    /// <summary>
    /// 进气道截面视图
    /// </summary>
    public sealed class IntakeSectionView
    {
        /// <summary>
        /// Pixel margin between the square's edge and the point where a coordinate of ±_half lands.
        /// </summary>
        private const int Pad = 12;

        public int Drag;          // 0=无, 1=宽度, 2=高度, 3=偏移, 4=顶点
        /// <summary>
        /// Index of the grabbed polygon vertex; it is not cleared on release, so the highlight also
        /// checks Drag == 4.
        /// </summary>
        public int Vertex = -1;
        /// <summary>
        /// When set, a dragged vertex is clamped to non-negative U and W.
        /// </summary>
        public bool LockQuarter;

        /// <summary>
        /// Section-plane position in metres where the mouse went down; drag deltas are measured
        /// from it.
        /// </summary>
        private double _pressU, _pressW;
        /// <summary>
        /// Shape values at press time; each drag event sets the shape to these plus the scaled
        /// delta.
        /// </summary>
        private double _width0, _height0, _offsetZ0, _offsetY0;
        private double _polyU0, _polyW0;
        private Texture2D _tex;
        /// <summary>
        /// Scratch buffer for the row-flipped pixels, reallocated only if the pixel count changes.
        /// </summary>
        private Color32[] _flip;
        /// <summary>
        /// The texture stays 360×360 whatever the on-screen size; bilinear filtering scales it.
        /// </summary>
        private int _tw = 360, _th = 360;
        private bool _dirty = true;
        /// <summary>
        /// While true, ComputeBox is skipped outside a press, holding _half fixed for the whole
        /// drag.
        /// </summary>
        private bool _frozen;
        /// <summary>
        /// _half is the half-side, in metres, of the square area plotted.
        /// </summary>
        private double _half, _cx, _cy;

        public void MarkDirty() { _dirty = true; }

        /// <summary>
        /// Returns true only when this event's drag changed the section, so callers can react to an
        /// edit.
        /// </summary>
        public bool Draw(Rect rect, IntakeSection s)
        {
            if (s == null) { GUI.Label(rect, "  没有选中截面"); return false; }

            var r = Fit(rect);
            bool changed = HandleMouse(r, s);
            if (changed) MarkDirty();
            if (_dirty || _tex == null) Redraw(s);
            GUI.DrawTexture(r, _tex);

            double rw, rh;
            s.RealExtent(out rw, out rh);
            // If the extent from RealExtent differs from Width or Height by over 0.5 mm, the
            // caption shows both the real size and the box.
            bool realDiffers = Math.Abs(rw - s.Width) > 5e-4 || Math.Abs(rh - s.Height) > 5e-4;
            string cap = realDiffers
                ? string.Format("{0} 实际 {1:F3} × {2:F3} m（框 {3:F3} × {4:F3}）\n中心 {5:F3}, {6:F3}",
                    ShapeName(s), rw, rh, s.Width, s.Height, s.OffsetZ, s.OffsetY)
                : string.Format("{0} 宽 {1:F3} × 高 {2:F3} m｜中心 {3:F3}, {4:F3}",
                    ShapeName(s), rw, rh, s.OffsetZ, s.OffsetY);
            GUI.Label(new Rect(r.x + 4, r.y + 2, r.width - 8, 18), cap);
            return changed;
        }

        private static string ShapeName(IntakeSection s)
        {
            if (s.HasPolygon) return string.Format("自由多边形（{0} 点）", s.Polygon.Count);
            switch (s.Shape)
            {
                case IntakeSectionShape.Circle: return "圆";
                case IntakeSectionShape.Ellipse: return "椭圆";
                default: return string.Format("超椭圆 n={0:F1}", s.EffectiveExponent);
            }
        }

        /// <summary>
        /// Largest centred square, never under 40 px; a 300×200 rect gives a 200×200 square offset
        /// 50 px right.
        /// </summary>
        public static Rect Fit(Rect r)
        {
            float side = Mathf.Min(r.width, r.height);
            if (side < 40f) side = 40f;
            return new Rect(r.x + (r.width - side) * 0.5f, r.y + (r.height - side) * 0.5f, side, side);
        }

        /// <summary>
        /// Half-side is the larger half-axis plus the larger absolute offset, with 15% headroom and
        /// floors. Width 1.0, height 0.6 and offsets 0.2/-0.3 give (0.5+0.3)×1.15 = 0.92. A tiny
        /// shape gives 0.05×1.15 = 0.0575, which is raised to 0.06.
        /// </summary>
        private void ComputeBox(IntakeSection s)
        {
            double ext = 0.5 * Math.Max(s.Width, s.Height);
            double offMax = Math.Max(Math.Abs(s.OffsetZ), Math.Abs(s.OffsetY));
            _half = Math.Max(Math.Max(ext + offMax, 0.05) * 1.15, 0.06);
            _cx = 0.0; _cy = 0.0;
        }

        /// <summary>
        /// The rect centre is the origin and ±_half lands Pad pixels from the edges; the y term is
        /// subtracted because screen y grows downward. With width 360 and _half 0.92, u = 0.92 maps
        /// to 180 + 168 = 348 = 360 − 12.
        /// </summary>
        private void Map(double u, double w, Rect r, out float sx, out float sy)
        {
            sx = r.x + r.width * 0.5f + (float)(u / _half) * (r.width * 0.5f - Pad);
            sy = r.y + r.height * 0.5f - (float)(w / _half) * (r.height * 0.5f - Pad);
        }

        /// <summary>
        /// Inverse of Map; the 1-pixel floor keeps the divisor positive for very small rects.
        /// </summary>
        private void Unmap(float px, float py, Rect r, out double u, out double w)
        {
            u = (px - (r.x + r.width * 0.5f)) / Math.Max(r.width * 0.5f - Pad, 1f) * _half;
            w = (r.y + r.height * 0.5f - py) / Math.Max(r.height * 0.5f - Pad, 1f) * _half;
        }

        private bool HandleMouse(Rect r, IntakeSection s)
        {
            var ev = Event.current;
            if (ev == null) { return false; }
            // Events outside the square are ignored unless a drag is under way, so a drag
            // continues past the edge.
            if (!r.Contains(ev.mousePosition) && Drag == 0) return false;

            // Refreshing the scale here makes Unmap agree with the last drawn frame when no drag
            // holds it.
            if (!_frozen) ComputeBox(s);
            double u, w;
            Unmap(ev.mousePosition.x, ev.mousePosition.y, r, out u, out w);
            double ax = 0.5 * s.Width, az = 0.5 * s.Height;

            if (ev.type == EventType.MouseDown && ev.button == 0)
            {
                // The scale is recomputed and frozen at press time, so the whole drag converts
                // pixels with one scale.
                ComputeBox(s);
                _frozen = true;
                _pressU = u; _pressW = w;
                _width0 = s.Width; _height0 = s.Height;
                _offsetZ0 = s.OffsetZ; _offsetY0 = s.OffsetY;
                _polyU0 = 0; _polyW0 = 0;
                var me = ev.mousePosition;
                // Vertices take priority over the box handles; the nearest vertex within 10 px is
                // grabbed.
                if (s.HasPolygon)
                {
                    int hit = -1;
                    float best = 10f;
                    for (int i = 0; i < s.Polygon.Count; ++i)
                    {
                        float hx, hy;
                        Map(s.OffsetZ + s.Polygon[i].U * ax, s.OffsetY + s.Polygon[i].W * az, r, out hx, out hy);
                        float d = Vector2.Distance(me, new Vector2(hx, hy));
                        if (d < best) { best = d; hit = i; }
                    }
                    if (hit >= 0)
                    {
                        Drag = 4; Vertex = hit;
                        _polyU0 = s.Polygon[hit].U; _polyW0 = s.Polygon[hit].W;
                        ev.Use();
                        // A press changes nothing yet, so it returns false; Use() stops other
                        // controls from taking the event.
                        return false;
                    }
                }
                float hright, hrighty, hupx, hupy, hcx, hcy;
                Map(s.OffsetZ + ax, s.OffsetY, r, out hright, out hrighty);
                Map(s.OffsetZ, s.OffsetY + az, r, out hupx, out hupy);
                Map(s.OffsetZ, s.OffsetY, r, out hcx, out hcy);
                // Handles are tested in order width, height, centre, so where they overlap the
                // earlier one wins.
                if (Vector2.Distance(ev.mousePosition, new Vector2(hright, hrighty)) < 10f) Drag = 1;
                else if (Vector2.Distance(me, new Vector2(hupx, hupy)) < 10f) Drag = 2;
                else if (Vector2.Distance(me, new Vector2(hcx, hcy)) < 10f) Drag = 3;
                else Drag = 0;
                // A press on no handle starts no drag, and no release would unfreeze the box.
                _frozen = Drag != 0;
                ev.Use();
                return false;
            }

            if (ev.type == EventType.MouseDrag && Drag != 0)
            {
                // Holding Shift scales the movement to a fifth for fine adjustment.
                double fine = ev.shift ? 0.2 : 1.0;
                double du = (u - _pressU) * fine;
                double dw = (w - _pressW) * fine;
                if (Drag == 4)
                {
                    // The index is rechecked in case the polygon changed since the press.
                    if (s.HasPolygon && Vertex >= 0 && Vertex < s.Polygon.Count)
                    {
                        // A metre delta is divided by the half-axis to get normalised polygon
                        // units, then clamped to ±1.6. With half-width 0.5, a 0.1 m move shifts U
                        // by 0.2.
                        double nu = _polyU0 + du / Math.Max(ax, 1e-6);
                        double nw = _polyW0 + dw / Math.Max(az, 1e-6);
                        nu = Math.Min(Math.Max(nu, -1.6), 1.6);
                        nw = Math.Min(Math.Max(nw, -1.6), 1.6);
                        if (LockQuarter) { if (nu < 0) nu = 0; if (nw < 0) nw = 0; }
                        s.Polygon[Vertex].U = nu;
                        s.Polygon[Vertex].W = nw;
                        s.BakeMirrorBase();
                        ev.Use();
                        return true;
                    }
                    return false;
                }
                if (Drag == 1)
                {
                    // The delta is doubled because the handle sits at half-width and the shape
                    // grows about its centre: a 0.1 m drag adds 0.2 m. The result is clamped to
                    // 0.04–3 m.
                    double nw = _width0 + 2.0 * du;
                    s.Width = Math.Min(Math.Max(nw, 0.04), 3.0);
                    ev.Use();
                    return true;
                }
                if (Drag == 2)
                {
                    double nh = _height0 + 2.0 * dw;
                    s.Height = Math.Min(Math.Max(nh, 0.04), 3.0);
                    ev.Use();
                    return true;
                }
                if (Drag == 3)
                {
                    // Moving the centre is clamped to ±1.5 m on each axis.
                    s.OffsetZ = Math.Min(Math.Max(_offsetZ0 + du, -1.5), 1.5);
                    s.OffsetY = Math.Min(Math.Max(_offsetY0 + dw, -1.5), 1.5);
                    ev.Use();
                    return true;
                }
            }
            // Release ends the drag and unfreezes the scale; MarkDirty makes the next Redraw refit
            // the box to the new size.
            if (ev.type == EventType.MouseUp && Drag != 0)
            {
                Drag = 0;
                _frozen = false;
                MarkDirty();
                ev.Use();
            }
            return false;
        }

        private void Redraw(IntakeSection s)
        {
            // The texture is created once and reused for every redraw.
            if (_tex == null)
            {
                _tex = new Texture2D(_tw, _th, TextureFormat.RGBA32, false);
                _tex.filterMode = FilterMode.Bilinear;
            }
            if (!_frozen) ComputeBox(s);

            var bg = new Color32(22, 26, 32, 255);
            var fill = new Color32(40, 66, 86, 255);
            var line = new Color32(130, 200, 235, 255);
            var axis = new Color32(70, 84, 96, 255);
            var dot = new Color32(255, 190, 90, 255);

            var px = new Color32[_tw * _th];
            for (int i = 0; i < px.Length; ++i) px[i] = bg;

            // The rect is the texture itself, so Map and the row maths give texture pixels with
            // row 0 at the top.
            var r = new Rect(0f, 0f, _tw, _th);
            for (int yy = 0; yy < _th; ++yy)
            {
                // Rows are sampled at pixel centres (+0.5). Rows beyond the box's vertical
                // half-height are skipped, and each remaining row fills from its leftmost to its
                // rightmost inside pixel.
                double w = (r.height * 0.5f - (yy + 0.5f)) / Math.Max(r.height * 0.5f - Pad, 1f) * _half;
                if (Math.Abs(w - s.OffsetY) > 0.5 * s.Height) continue;
                int x0 = int.MaxValue, x1 = int.MinValue;
                for (int xx = 0; xx < _tw; ++xx)
                {
                    double u = (xx + 0.5f - r.width * 0.5f) / Math.Max(r.width * 0.5f - Pad, 1f) * _half;
                    if (!Inside(s, u, w)) continue;
                    if (xx < x0) x0 = xx;
                    if (xx > x1) x1 = xx;
                }
                if (x1 < x0) continue;
                for (int xx = x0; xx <= x1; ++xx) px[yy * _tw + xx] = fill;
            }

            if (s.HasPolygon)
            {
                double ax = 0.5 * s.Width, az = 0.5 * s.Height;
                float px0 = 0f, py0 = 0f;
                // Running to Count inclusive, with index modulo Count, draws the closing edge back
                // to vertex 0.
                for (int i = 0; i <= s.Polygon.Count; ++i)
                {
                    var P = s.Polygon[i % s.Polygon.Count];
                    float sx, sy;
                    Map(s.OffsetZ + P.U * ax, s.OffsetY + P.W * az, r, out sx, out sy);
                    if (i > 0) Line(px, px0, py0, sx, sy, line);
                    px0 = sx; py0 = sy;
                }
                for (int i = 0; i < s.Polygon.Count; ++i)
                {
                    var P = s.Polygon[i];
                    float sx, sy;
                    Map(s.OffsetZ + P.U * ax, s.OffsetY + P.W * az, r, out sx, out sy);
                    // The vertex being dragged is drawn in a lighter colour.
                    var c = (i == Vertex && Drag == 4) ? new Color32(255, 240, 200, 255) : dot;
                    Dot(px, sx, sy, 3, c);
                }
            }
            else
            {
                // The outline is sampled at 96 even steps of t over a full turn; i = n repeats t =
                // 2π to close the curve.
                int n = 96;
                float px0 = 0f, py0 = 0f;
                for (int i = 0; i <= n; ++i)
                {
                    double t = (double)i / n * Math.PI * 2.0;
                    double u, w;
                    s.OutlinePoint(t, out u, out w);
                    float sx, sy;
                    Map(s.OffsetZ + u, s.OffsetY + w, r, out sx, out sy);
                    if (i > 0) Line(px, px0, py0, sx, sy, line);
                    px0 = sx; py0 = sy;
                }
            }

            // Crosshair through the centre, plus dots at the centre and the width and height
            // handles, at the same spots HandleMouse hit-tests.
            float cupx, cupy;
            Map(s.OffsetZ, s.OffsetY, r, out cupx, out cupy);
            Line(px, Pad, cupy, _tw - Pad, cupy, axis);
            Line(px, cupx, Pad, cupx, _th - Pad, axis);
            Dot(px, cupx, cupy, 4, dot);
            float ex, ey;
            Map(s.OffsetZ + 0.5 * s.Width, s.OffsetY, r, out ex, out ey); Dot(px, ex, ey, 3, dot);
            Map(s.OffsetZ, s.OffsetY + 0.5 * s.Height, r, out ex, out ey); Dot(px, ex, ey, 3, dot);

            Upload(px);
            _dirty = false;
        }

        /// <summary>
        /// Texture rows count from the bottom, so row y of the top-down buffer is copied to row
        /// _th−1−y before Apply uploads it.
        /// </summary>
        private void Upload(Color32[] px)
        {
            if (_flip == null || _flip.Length != px.Length) _flip = new Color32[px.Length];
            int w = _tw;
            for (int y = 0; y < _th; ++y)
            {
                Array.Copy(px, y * w, _flip, (_th - 1 - y) * w, w);
            }
            _tex.SetPixels32(_flip);
            _tex.Apply();
        }

        /// <summary>
        /// The point is normalised to the unit box first; a half-axis of 1e-9 or less counts as
        /// outside.
        /// </summary>
        private static bool Inside(IntakeSection s, double u, double w)
        {
            double ax = 0.5 * s.Width, az = 0.5 * s.Height;
            if (ax <= 1e-9 || az <= 1e-9) return false;
            double ux = (u - s.OffsetZ) / ax;
            double wx = (w - s.OffsetY) / az;
            if (s.HasPolygon)
            {
                bool inside = false;
                // Even-odd crossing test in normalised units. An edge counts only if it straddles
                // wx, which also keeps yj − yi from being zero.
                for (int i = 0, j = s.Polygon.Count - 1; i < s.Polygon.Count; j = i++)
                {
                    double xi = s.Polygon[i].U, yi = s.Polygon[i].W;
                    double xj = s.Polygon[j].U, yj = s.Polygon[j].W;
                    if ((yi > wx) != (yj > wx) &&
                        ux < (xj - xi) * (wx - yi) / (yj - yi) + xi)
                        inside = !inside;
                }
                return inside;
            }
            double n = s.EffectiveExponent;
            // Exponents up to 2.0001 use the plain ellipse test and skip Pow. Otherwise, with n =
            // 4, the point (0.9, 0.9) gives 0.6561 + 0.6561 = 1.31 > 1, so it is outside.
            if (n <= 2.0001) return ux * ux + wx * wx <= 1.0;
            return Math.Pow(Math.Abs(ux), n) + Math.Pow(Math.Abs(wx), n) <= 1.0;
        }

        /// <summary>
        /// Filled disc of the given radius around the rounded centre; pixels off the texture are
        /// skipped.
        /// </summary>
        private void Dot(Color32[] px, float x, float y, int rad, Color32 c)
        {
            int cx = Mathf.RoundToInt(x), cy = Mathf.RoundToInt(y);
            for (int dy = -rad; dy <= rad; ++dy)
                for (int dx = -rad; dx <= rad; ++dx)
                {
                    if (dx * dx + dy * dy > rad * rad) continue;
                    int xx = cx + dx, yy = cy + dy;
                    if (xx < 0 || yy < 0 || xx >= _tw || yy >= _th) continue;
                    px[yy * _tw + xx] = c;
                }
        }

        /// <summary>
        /// One step per pixel along the longer axis: (0,0) to (10,3) takes 10 steps and plots 11
        /// pixels. A zero-length line still plots one pixel.
        /// </summary>
        private void Line(Color32[] px, float x0, float y0, float x1, float y1, Color32 c)
        {
            float dx = x1 - x0, dy = y1 - y0;
            int steps = (int)Math.Ceiling(Math.Max(Math.Abs(dx), Math.Abs(dy)));
            if (steps < 1) steps = 1;
            for (int i = 0; i <= steps; ++i)
            {
                float t = (float)i / steps;
                int xx = Mathf.RoundToInt(x0 + dx * t);
                int yy = Mathf.RoundToInt(y0 + dy * t);
                if (xx < 0 || yy < 0 || xx >= _tw || yy >= _th) continue;
                px[yy * _tw + xx] = c;
            }
        }
    }
}
