/*
 * Renders an engine design's cross-section into a 720×260 texture, draws it with IMGUI and reports
 * which part was clicked. Rebuild gets shape polygons from GaldeRoMeshBuilder.Cutaway, where point
 * x is the axial position and y the radius. It fills each polygon once above and once mirrored
 * below the axis, and records each part's axial column range as a Hit. Draw calls EnsureTexture,
 * which rebuilds only when the design signature changes, then uses those Hits for the hover
 * highlight, tooltip and click result. DumpPpm forces a rebuild and writes the same pixels to a
 * file.
 */
using System.Collections.Generic;
using GaldeRo.Core;
using UnityEngine;

namespace GaldeRo.UI
{
    // 剖视图：作为单独的一页，把剖面画到一张小贴图上，再用 GUI 画出来。
    //
    // 绘制方式：逐扫描线按奇偶规则判断内外，所以空心部件天然就是空心，
    // 不需要把回线/空心拓扑另外处理。
    public static class GaldeRoCutaway
    {
        public const int TabIndex = 8;

        /// <summary>
        /// One hover region per drawn shape: X0..X1 are texture columns ordered so X0 ≤ X1, and Tab
        /// is what Draw returns on a click, with a negative Tab meaning the tooltip omits the edit
        /// hint.
        /// </summary>
        public sealed class Hit
        {
            public string Name;
            public string Info;
            public int Tab;
            public float X0, X1;
            public float RMax;
        }

        /// <summary>
        /// Rebuild clears and refills this in shape order, and Draw reads it every frame, so its
        /// order decides ties between overlapping parts.
        /// </summary>
        private static List<Hit> _hits = new List<Hit>();
        private static string _stats = "";
        public static string Stats => _stats;
        public const int TexW = 720, TexH = 260;

        private static Texture2D _tex;
        /// <summary>
        /// Signature of the design last seen by EnsureTexture; it is null when DesignSignature.Of
        /// threw.
        /// </summary>
        private static string _sig;
        private static float _nextCheck;
        // 当前贴图对应的轴向范围（前端 / 后端），PolyX 用它把轴向坐标换成贴图横坐标。
        private static float _buildFront = 1f, _buildBack = -1f;

        // 导出剖视图给人眼检查。
        // 用 PPM：裸 RGB，写文件只要几行。
        public static string DumpPpm(EngineDesignData d, string path)
        {
            if (d == null) return "没有设计";
            try
            {
                Rebuild(d);  // 强制按当前设计重画
                if (_tex == null) return "没有图";
                Color32[] px = _tex.GetPixels32();
                int w = _tex.width, h = _tex.height;
                // Binary PPM: magic, width and height, then max channel 255, followed by three
                // bytes per pixel with alpha dropped; at 720×260 the 15-byte header plus 561,600
                // body bytes gives 561,615 bytes.
                string header = "P6\n" + w + " " + h + "\n255\n";
                byte[] head = System.Text.Encoding.ASCII.GetBytes(header);
                byte[] body = new byte[w * h * 3];
                for (int i = 0; i < px.Length; i++)
                {
                    body[i * 3]     = px[i].r;
                    body[i * 3 + 1] = px[i].g;
                    body[i * 3 + 2] = px[i].b;
                }
                System.IO.File.WriteAllBytes(path, Concat(head, body));
                return "剖视图存成 PPM（无压缩位图，给人眼核对用）：" + path + "｜" + w + "×" + h
                       + " 像素、" + (head.Length + body.Length) + " 字节｜" + _stats;
            }
            catch (System.Exception ex) { return "剖视图存档失败：" + ex.Message; }
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            byte[] c = new byte[a.Length + b.Length];
            System.Buffer.BlockCopy(a, 0, c, 0, a.Length);
            System.Buffer.BlockCopy(b, 0, c, a.Length, b.Length);
            return c;
        }

        private static void EnsureTexture(EngineDesignData d)
        {
            if (d == null) return;
            // 节流：每 0.2 秒最多检查一次设计签名，没变化就直接返回。
            if (_tex != null && Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 0.2f;
            string sig;
            // A throwing signature becomes null, which never matches in the check below, so every
            // throttled check then rebuilds.
            try { sig = DesignSignature.Of(d); } catch { sig = null; }
            // _buildDesign is only set at the end of Rebuild, so a matching signature alone does
            // not skip the rebuild if no build has finished yet.
            if (_tex != null && sig != null && sig == _sig && _buildDesign != null) return;
            _sig = sig;
            Rebuild(d);
        }

        private static void Rebuild(EngineDesignData d)
        {
            var shapes = GaldeRoMeshBuilder.Cutaway(d);
            var geo = EngineGeometry.Of(d);
            float yFront = (float)geo.YIn;
            float yBack = (float)geo.YOut;
            float rMax = (float)geo.MaxRadius;
            // These must be stored before any FillPolygon call, because PolyX reads them to place
            // polygon points.
            _buildFront = yFront;
            _buildBack = yBack;
            // A near-zero radius falls back to 0.5 m; the 4% margin puts the widest radius about
            // 127/1.04 ≈ 122 pixels from the axis instead of on the 3-pixel border.
            if (rMax < 0.001f) rMax = 0.5f;
            rMax *= 1.04f;

            // The texture is created once and reused; Point filtering keeps pixel edges hard when
            // GUI stretches it, and HideAndDontSave keeps it out of the hierarchy and saved
            // scenes.
            if (_tex == null)
            {
                _tex = new Texture2D(TexW, TexH, TextureFormat.RGBA32, false);
                _tex.wrapMode = TextureWrapMode.Clamp;
                _tex.filterMode = FilterMode.Point;
                _tex.hideFlags = HideFlags.HideAndDontSave;
            }

            int w = TexW, h = TexH;
            var bg = new Color32(0x1A, 0x1C, 0x1F, 0xFF);
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = bg;

            // 引擎中心轴（横穿全图）
            int axisV = (int)RToV(0f, rMax);
            // With rMax positive the axis sits on row 130; writing two pixels every six columns
            // gives a dash of 2 on, 4 off.
            for (int x = 0; x < TexW; x += 6)
            {
                px[axisV * TexW + x] = new Color32(0x40, 0x46, 0x4E, 0xFF);
                if (x + 1 < TexW) px[axisV * TexW + x + 1] = new Color32(0x40, 0x46, 0x4E, 0xFF);
            }

            _hits.Clear();
            for (int si = 0; si < shapes.Count; si++)
            {
                var s = shapes[si];
                // Shapes with fewer than 3 points get neither fill nor Hit, so they cannot be
                // hovered.
                if (s.Poly.Count < 3) continue;

                // 中心轴上下对称，上下镜像各填一遍。
                FillPolygon(px, s.Poly, rMax, s.Fill, mirror: false);
                FillPolygon(px, s.Poly, rMax, s.Fill, mirror: true);

                var hit = new Hit { Name = s.Name, Info = s.Info, Tab = s.Tab };
                // Uses the same front and back values as PolyX, so the hover band lines up with
                // the filled columns.
                hit.X0 = YToX(yFront, yBack, s.YFront);
                hit.X1 = YToX(yFront, yBack, s.YBack);
                if (hit.X1 < hit.X0) (hit.X0, hit.X1) = (hit.X1, hit.X0);
                hit.RMax = s.RMax;
                _hits.Add(hit);
            }

            _tex.SetPixels32(px);
            // No mipmaps, and the pixel copy stays readable, which DumpPpm needs for GetPixels32.
            _tex.Apply(false, false);
            _buildDesign = d;

            int tabHits = 0;
            for (int i = 0; i < _hits.Count; i++) if (_hits[i].Tab >= 0) tabHits++;
            _stats = "画了 " + _hits.Count + " 个部件（" + tabHits + " 个可点）"
                + "｜轴向 " + (yFront - yBack).ToString("F2") + " m"
                + "｜最粗处半径 " + geo.MaxRadius.ToString("F3") + " m";
        }

        private static EngineDesignData _buildDesign;

        private static float YToX(float yFront, float yBack, float y)
        {
            float span = yFront - yBack;
            if (span <= 1e-6f) return 0f;
            // Example: yFront 2, yBack −1, y 0.5 gives (1.5 / 3) × 719 = 359.5; the front maps to
            // column 0 and the back to column 719.
            return ((yFront - y) / span) * (TexW - 1);
        }

        // 半径 → 贴图纵坐标：轴在图的中线，±rMax 落在离上下边 3 像素处。
        private static float RToV(float r, float rMax)
        {
            if (rMax <= 1e-6f) return TexH / 2f;
            // Examples: r = rMax gives row 3, r = 0 gives 130, r = −rMax gives 257.
            return (TexH / 2f) - (r / rMax) * 127f;
        }

        /// <summary>
        /// col walks texture columns: PolyX turns the axial coordinate into a column, and each
        /// crossing is a radius. Each column gets vertical spans between its sorted crossings,
        /// taken in pairs. That is why colMin and colMax are clamped to TexW.
        /// </summary>
        private static void FillPolygon(Color32[] px, List<Vector2> poly, float rMax, Color32 color, bool mirror)
        {
            int n = poly.Count;
            if (n < 3) return;

            // Column range of the polygon, clamped so points outside the axial span cannot index
            // past the texture.
            float minY = float.MaxValue, maxY = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                float y = PolyX(poly[i].x);
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
            int colMin = Mathf.Clamp((int)Mathf.Floor(minY), 0, TexW - 1);
            int colMax = Mathf.Clamp((int)Mathf.Ceil(maxY), 0, TexW - 1);

            // Each edge yields at most one crossing per column, so n slots always suffice.
            float[] xs = new float[n];
            for (int col = colMin; col <= colMax; col++)
            {
                int cnt = 0;
                for (int i = 0; i < n; i++)
                {
                    Vector2 a = poly[i], b = poly[(i + 1) % n];
                    float ya = PolyX(a.x), yb = PolyX(b.x);
                    if ((ya <= col && yb >= col) || (yb <= col && ya >= col))
                    {
                        // An edge whose ends map to the same column gives no crossing here, since
                        // interpolating along it would divide by about zero.
                        if (Mathf.Abs(yb - ya) < 1e-5f) continue;
                        float t = (col - ya) / (yb - ya);
                        float x = a.y + (b.y - a.y) * t;   // .y 存的是半径
                        if (cnt < xs.Length) xs[cnt++] = x;
                    }
                }
                // One crossing has no partner to pair with, so the column gets nothing.
                if (cnt < 2) continue;
                // Sorting the crossings ascending makes pairs (0,1), (2,3)… the inside spans;
                // crossings at 0.1, 0.2, 0.3, 0.4 fill 0.1–0.2 and 0.3–0.4 and leave the gap
                // empty.
                for (int i = 0; i < cnt - 1; i++)
                    for (int j = i + 1; j < cnt; j++)
                        if (xs[j] < xs[i]) { float tmp = xs[i]; xs[i] = xs[j]; xs[j] = tmp; }

                for (int i = 0; i + 1 < cnt; i += 2)
                {
                    float xa = xs[i], xb = xs[i + 1];
                    // Negating both radii reverses their order, so they are swapped back: 0.1 and
                    // 0.3 become −0.3 and −0.1.
                    if (mirror) { float m = -xb; xb = -xa; xa = m; }
                    // Clamping keeps radii beyond rMax inside the pixel array instead of indexing
                    // out of range.
                    int vA = Mathf.Clamp(Mathf.RoundToInt(RToV(xa, rMax)), 0, TexH - 1);
                    int vB = Mathf.Clamp(Mathf.RoundToInt(RToV(xb, rMax)), 0, TexH - 1);
                    if (vB < vA) (vA, vB) = (vB, vA);
                    for (int v = vA; v <= vB; v++)
                        px[v * TexW + col] = color;
                }
            }
        }

        // 轴向坐标 → 贴图横坐标（前端在左，后端在右）。
        private static float PolyX(float y)
        {
            // Same mapping as YToX but reads the static range set by the last Rebuild.
            float span = _buildFront - _buildBack;
            if (span <= 1e-6f) return 0f;
            return ((_buildFront - y) / span) * (TexW - 1);
        }

        // —— 绘制 ——

        public static int Draw(Rect area, EngineDesignData d)
        {
            // Returns the clicked part's Tab or −1; it must run inside OnGUI because it uses
            // Event.current and GUI drawing.
            if (d == null) return -1;
            EnsureTexture(d);
            if (_tex == null) return -1;

            // The texture is stretched, so texture column c appears at area.x + c / TexW ×
            // area.width, as the hover code below assumes.
            GUI.DrawTexture(area, _tex, ScaleMode.StretchToFill, false);

            Vector2 mouse = Event.current.mousePosition;
            Hit hit = null;
            // Hover tests only the axial band with 1 px slack, not the radius; when bands overlap
            // the narrowest wins and ties keep the earlier part.
            if (area.Contains(mouse))
            {
                for (int i = 0; i < _hits.Count; i++)
                {
                    var h = _hits[i];
                    float sx0 = area.x + (h.X0 / TexW) * area.width;
                    float sx1 = area.x + (h.X1 / TexW) * area.width;
                    if (mouse.x < sx0 - 1f || mouse.x > sx1 + 1f) continue;
                    if (hit == null || (sx1 - sx0) < HitWidth(hit, area)) hit = h;
                }
            }

            if (hit != null)
            {
                float x0 = area.x + (hit.X0 / TexW) * area.width;
                float x1 = area.x + (hit.X1 / TexW) * area.width;
                var prev = GUI.color;
                GUI.color = new Color(0.55f, 0.78f, 1f, 0.22f);
                GUI.DrawTexture(new Rect(x0, area.y, Mathf.Max(x1 - x0, 1f), area.height), Texture2D.whiteTexture);
                GUI.color = prev;

                string tip = hit.Name + "\n" + hit.Info + (hit.Tab >= 0 ? "\n（点一下去改）" : "");
                DrawTip(new Rect(mouse.x + 14f, mouse.y + 10f, 240f, 62f), tip);

                // A left press is consumed for any hovered part and hit.Tab is returned as is, so
                // a part with a negative Tab still swallows the click.
                if (Event.current.type == EventType.MouseDown && Event.current.button == 0)
                {
                    Event.current.Use();
                    return hit.Tab;
                }
            }
            return -1;
        }

        // 命中区在屏幕上的宽度（重叠时取较窄的那个部件）
        private static float HitWidth(Hit h, Rect area)
        {
            return Mathf.Abs(h.X1 - h.X0) / TexW * area.width;
        }

        private static void DrawTip(Rect r, string text)
        {
            // Near the right or bottom screen edge (8 px) the tip jumps to the other side of the
            // cursor, moving a bit more than its 240×62 size.
            if (r.xMax > Screen.width - 8f) r.x -= 260f;
            if (r.yMax > Screen.height - 8f) r.y -= 72f;
            var prev = GUI.color;
            GUI.color = new Color(0.05f, 0.06f, 0.08f, 0.92f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
            GUI.Label(new Rect(r.x + 6f, r.y + 4f, r.width - 12f, r.height - 8f), text);
        }

        // 文字版的剖面描述（拿不到贴图时备用）
        public static string Describe(EngineDesignData d)
        {
            // Text form of the same cross-section, produced entirely by GaldeRoMeshBuilder.
            return GaldeRoMeshBuilder.DescribeCutaway(d);
        }
    }
}
