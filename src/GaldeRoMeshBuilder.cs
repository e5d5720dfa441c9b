/*
 * Turns an engine design into Unity meshes, 2D cutaway polygons, intake meshes and diagnostic text
 * for KSP parts. Measure converts EngineGeometry stations into a float Dims record, with the
 * intake end at larger y and the exhaust at smaller y. The profile builders read Dims and return
 * (axial, radius) outlines, which MeshAcc revolves into one mesh with up to five submeshes;
 * quad-based parts such as blades, injectors, struts and petals are appended after that, and
 * ToMesh then corrects winding and adds back faces. RefreshPartMesh and RefreshIntakeMesh attach
 * the result to a named child under the part's host transform, stamp the mesh name with the part's
 * instance ID, hide the stock renderers, and show them again if anything throws. Materials and the
 * WindingFixes counter are static and shared by every part.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using GaldeRo.Core;
using GaldeRo.KSP;

namespace GaldeRo
{
    /// <summary>
    /// 把引擎设计生成 Unity 网格。
    /// 几何口径（整机长度、各层半径、进气口中心和发动机面）从
    /// EngineGeometry / IntakeGeometry 的公共公式进入。
    /// </summary>
    public static class GaldeRoMeshBuilder
    {
        /// <summary>
        /// The engine visual's child object is found or created under this name, and Build gives
        /// its mesh a name that starts with it. That prefix lets RefreshPartMesh retire its own old
        /// mesh and leave a stock mesh alone. HideOriginals spares only renderers whose object name
        /// starts with the shared "GaldeRo" prefix, so a new name must keep that prefix or the
        /// visual would be hidden along with the stock model.
        /// </summary>
        private const string VisualName = "GaldeRoBody";

        /// <summary>
        /// Child-object name for the intake visual. RefreshIntakeMesh deduplicates and stamps by
        /// it, and OwnsVisual compares a mesh name against it with "#" and the part instance ID
        /// appended.
        /// </summary>
        public const string IntakeVisualName = "GaldeRoIntakeBody";

        // 物理施力专用 transform 的固定名字。
        public const string ThrustTransformName = "GaldeRoThrust";
        /// <summary>
        /// Columns per revolution in MeshAcc.Revolve. Each profile point becomes Segments + 1
        /// vertices because the seam column is repeated so U can run to its full length, so an
        /// n-point profile yields (n − 1) × 48 × 2 triangles before ToMesh doubles them.
        /// </summary>
        public const int Segments = 48;
        // 1 U 对应的真实米数。
        public const float UvWorldSize = 0.5f;

        // 子网格下标。
        public const int SubCold = 0;   // 冷端
        /// <summary>
        /// SubCold and the indexes below are positions in the material array PickMaterials returns:
        /// cold, hot, inner, casing, lip. MeshAcc holds exactly five triangle lists, so a new index
        /// needs both a sixth list there and a sixth material here.
        /// </summary>
        public const int SubHot = 1;    // 热端 / 尾喷口 / 花瓣
        public const int SubInner = 2;  // 喷口内壁
        public const int SubCasing = 3; // 机匣箍 / 法兰
        public const int SubLip = 4;    // 进气道唇口
        /// <summary>
        /// Vertices per lofted intake ring. Unlike Segments, Loft wraps its columns with a modulo
        /// and does not repeat the seam, so each ring has exactly this many vertices.
        /// </summary>
        private const int ProfileSegments = 28;   // 截面圆周列数
        /// <summary>
        /// Lower bound on the axial steps in SampleRings. A profile with many sections raises it to
        /// twice the section count.
        /// </summary>
        private const int ProfileSteps = 14;      // 轴向至少 14 格
        private const float ProfileTexWorld = 0.5f; // 世界平铺米数

        /// <summary>
        /// Static, so it totals the winding corrections made by every ToMesh call on any
        /// accumulator since the last TakeWindingFixes, not just those of the current build.
        /// </summary>
        public static int WindingFixes;    // 出网格时做过的绕序修正次数

        /// <summary>
        /// Set on the first StampWarnOnce call and never reset in this class, so a failed name
        /// stamp is logged once per loaded session however many parts fail.
        /// </summary>
        private static bool _stampWarned;
        /// <summary>
        /// In this class it only sets the point count of each can-combustor ellipse in Cutaway. The
        /// petal mesh takes its count from PetalsOf instead.
        /// </summary>
        private const int PetalCount = 16;
        public const string PetalsName = "GaldeRoPetals";
        /// <summary>
        /// Engine materials are created lazily by PickMaterials from the first non-intake part that
        /// asks, then handed to every engine part after it; being static they outlive that part.
        /// </summary>
        private static Material _coldMat;
        private static Material _hotMat;
        private static Material _innerMat;
        private static Material _casingMat;
        private static Material _lipMat;
        /// <summary>
        /// Built once from the five fields above in submesh order. Every engine renderer receives
        /// this same array instance.
        /// </summary>
        private static Material[] _engineMats;
        /// <summary>
        /// Intake slot order is outer, inner, inner, outer, lip. The duct (2) and centre body (1)
        /// therefore share the inner material, and the cowl (0) and struts (3) share the outer one.
        /// </summary>
        private static Material[] _intakeMats;

        // 把一条轮廓线向内加厚 t，闭合成剖视多边形（x = 轴向，y = 半径）。
        private static List<Vector2> Band(Profile p, float t)
        {
            // The first pass keeps the outer edge in profile order and the second walks back along
            // it at radius minus t, giving one closed loop with no repeated corner. The inner
            // radius is floored at 0.004. With t = 0.02 a point at r = 0.3 gets an inner partner
            // at 0.28, while one at r = 0.01 is held at 0.004 instead of crossing the axis.
            List<Vector2> poly = new List<Vector2>(p.Points.Count * 2);
            for (int i = 0; i < p.Points.Count; i++)
                poly.Add(new Vector2(p.Points[i].x, p.Points[i].y));
            for (int i = p.Points.Count - 1; i >= 0; i--)
                poly.Add(new Vector2(p.Points[i].x, Mathf.Max(p.Points[i].y - t, 0.004f)));
            return poly;
        }

        /// <summary>
        /// Rectangle in cutaway space with corners ordered outer-front, outer-back, inner-back,
        /// inner-front. The x values are axial stations and the y values are radii, the same
        /// convention Band uses.
        /// </summary>
        private static List<Vector2> Box(float yFront, float yBack, float rIn, float rOut)
        {
            return new List<Vector2>(4)
            {
                new Vector2(yFront, rOut),
                new Vector2(yBack, rOut),
                new Vector2(yBack, rIn),
                new Vector2(yFront, rIn)
            };
        }

        /// <summary>
        /// Copies the polygon's points into the shape's own list, so later changes to the caller's
        /// list do not reach the shape.
        /// </summary>
        private static CutawayShape Shape(string name, int tab, Color32 fill, string info, List<Vector2> poly)
        {
            CutawayShape shape = new CutawayShape { Name = name, Tab = tab, Fill = fill, Info = info };
            shape.Poly.AddRange(poly);
            return shape;
        }

        /// <summary>
        /// A null spec reads as none, and every kind other than Centrifugal is reported as axial.
        /// </summary>
        private static string CompressorName(CompressorSpec c)
        {
            if (c == null) return Loc.T("无", "none");
            if (c.Kind == CompressorKind.Centrifugal) return Loc.T("离心", "centrifugal");
            return Loc.T("轴流", "axial");
        }

        // 剖视图：每个部件一块二维多边形。
        public static List<CutawayShape> Cutaway(EngineDesignData d)
        {
            // Shapes are appended shells first, then the core parts from front to back, each
            // tagged with the design tab that edits it. A null design returns the empty list,
            // which DescribeCutaway reports as having no parts.
            List<CutawayShape> list = new List<CutawayShape>();
            if (d == null) return list;
            Dims m = Measure(d);
            // Shell thickness for the banded shapes is 1% of engine length with a 4 mm floor. L =
            // 3 m gives 0.03 m, and L = 0.2 m is raised to 0.004 m.
            float wall = Mathf.Max(m.L * 0.01f, 0.004f);
            // A design without an intake spec still gets a resolved default, so the info line
            // below has a kind to name.
            IntakeSpec intake = d.Intake != null ? d.Intake.Resolved() : new IntakeSpec().Resolved();
            list.Add(Shape(Loc.T("机匣外壳", "Nacelle shell"), DesignTabs.General, new Color32(158, 161, 166, 255),
                string.Format(Loc.T("长 {0:F2} m｜外径 {1:F2} m", "length {0:F2} m | OD {1:F2} m"), m.L, m.RNac * 2f),
                Band(NacelleProfile(m), wall)));

            // Intake stations come from IntakeGeometry.Of, the same source IntakeLipProfile and
            // IntakeCenterBodyProfile use. Duct radii are floored at 0.004 before banding so the
            // outline stays off the axis.
            IntakeShape shape = IntakeGeometry.Of(d);
            Profile duct = new Profile();
            for (int i = 0; i < shape.Duct.Count; i++)
                duct.Add((float)shape.Duct[i].Y, Mathf.Max((float)shape.Duct[i].R, 0.004f));
            list.Add(Shape(Loc.T("进气道（兜底外形）", "Intake (fallback shape)"), DesignTabs.General, new Color32(122, 128, 136, 255),
                string.Format(Loc.T("{0}｜捕获半径 {1:F3} m｜喉道半径 {2:F3} m｜发动机面半径 {3:F3} m｜装了进气道零件时以零件为准",
                    "{0} | capture R {1:F3} m | throat R {2:F3} m | engine face R {3:F3} m | an intake part overrides this"),
                    IntakeSpec.KindName(intake.Kind), shape.RCapture, shape.RThroat, shape.RFace),
                Band(duct, wall)));

            if (shape.HasCenterBody)
            {
                // The centre body is drawn solid. Its outline is copied as is, with radii floored
                // at 0.004, and then closed by dropping from its last station straight down to
                // radius 0.004.
                List<Vector2> body = new List<Vector2>();
                for (int i = 0; i < shape.CenterBody.Count; i++)
                    body.Add(new Vector2((float)shape.CenterBody[i].Y, Mathf.Max((float)shape.CenterBody[i].R, 0.004f)));
                body.Add(new Vector2(body[body.Count - 1].x, 0.004f));
                // A Ramp kind is labelled as a ramp and any other centre body as a cone. The
                // length shown is the absolute axial distance between the first and last
                // centre-body points.
                list.Add(Shape(shape.Kind == IntakeKind.Ramp ? Loc.T("进气斜板", "Intake ramp") : Loc.T("进气中心锥", "Intake cone"), DesignTabs.General,
                    new Color32(150, 132, 116, 255),
                    string.Format(Loc.T("{0:F1}° 压缩角｜长 {1:F2} m", "{0:F1} deg ramp | length {1:F2} m"),
                        shape.RampAngleDeg, Math.Abs(shape.CenterBody[0].Y - shape.CenterBody[shape.CenterBody.Count - 1].Y)),
                    body));
            }

            // The core casing uses 90% of the shell thickness. Its info line quotes
            // BurnerShellFactor, the bulge applied at the combustor station in CoreProfile.
            list.Add(Shape(Loc.T("核心机匣", "Core casing"), DesignTabs.Compressor, new Color32(132, 136, 142, 255),
                string.Format(Loc.T("核心半径 {0:F3} m｜燃烧室处 ×{1:F2}", "core radius {0:F3} m | x{1:F2} at the combustor"), m.RCore, BurnerShellFactor(d)),
                Band(CoreProfile(m, d), wall * 0.9f)));

            if (m.HasFan)
            {
                // Fan disc width is 7% of length clamped to 0.05–0.2 m, so L = 2 m gives 0.14 m
                // and L = 5 m is capped at 0.2 m. The box is centred on YFan. Its tip at 0.962
                // RFan matches FanTipRadius and AddFanBlades, and its hub comes from HubTipRatio
                // clamped to 0.2–0.75.
                float fanLen = Mathf.Clamp(m.L * 0.07f, 0.05f, 0.2f);
                list.Add(Shape(Loc.T("风扇", "Fan"), DesignTabs.Fan, new Color32(92, 122, 152, 255),
                    string.Format(Loc.T("直径 {0:F2} m｜{1} 片｜压比 {2:F2}", "diameter {0:F2} m | {1} blades | pressure ratio {2:F2}"),
                        m.RFan * 2f, BladesOf(d), d.Fan.PressureRatio),
                    Box(m.YFan + fanLen * 0.5f, m.YFan - fanLen * 0.5f,
                        m.RFan * Mathf.Clamp((float)d.Fan.HubTipRatio, 0.2f, 0.75f), m.RFan * 0.962f)));
            }

            // Core stations are fractions of the span from YCoreStart to YAb: 45% ends the
            // high-pressure compressor and 60% is the combustor. CoreProfile, AddBladeDetail and
            // DetailFlangeProfiles use the same fractions. With YCoreStart = 1.0 and YAb = −1.0,
            // yHpcEnd = 0.1 and yBurner = −0.2.
            float yHpcEnd = Mathf.Lerp(m.YCoreStart, m.YAb, 0.45f);
            float yBurner = Mathf.Lerp(m.YCoreStart, m.YAb, 0.6f);
            // When both compressors have stages, LPC takes the first 45% of the compressor span.
            // In the example above that gives ySplit = lerp(1.0, 0.1, 0.45) = 0.595. Otherwise
            // ySplit equals YCoreStart, so the LPC span is empty and AddCompShape draws nothing
            // for it.
            float ySplit = d.Lpc.Stages > 0 && d.Hpc.Stages > 0 ? Mathf.Lerp(m.YCoreStart, yHpcEnd, 0.45f) : m.YCoreStart;
            if (d.Lpc.Stages > 0)
                AddCompShape(list, m, Loc.T("低压压气机 LPC", "LP compressor LPC"), d.Lpc, m.YCoreStart, ySplit, new Color32(88, 118, 148, 255));
            if (d.Hpc.Stages > 0)
                AddCompShape(list, m, Loc.T("高压压气机 HPC", "HP compressor HPC"), d.Hpc, ySplit, yHpcEnd, new Color32(104, 134, 164, 255));

            // The combustor block sits ±3% of length around yBurner, with its outer radius 95% of
            // the bulged shell. In the non-can branch its inner radius is fixed at 0.42 RCore.
            float rBurner = m.RCore * BurnerShellFactor(d) * 0.95f;
            float yBurnFront = yBurner + m.L * 0.03f;
            float yBurnBack = yBurner - m.L * 0.03f;
            int cans = BurnerCans(d);
            string burnerInfo = string.Format(Loc.T("{0}｜L/H {1:F2}｜ΔP/P {2:F3}", "{0} | L/H {1:F2} | dP/P {2:F3}"),
                BurnerTypeName(d), d.Burner.LinerLd > 0d ? d.Burner.LinerLd : 0d, 0d);
            // Only a can combustor with more than one can is drawn as two rows of ellipses. All
            // other kinds, and a single can, get one rectangular block.
            if (d.Burner.Kind == BurnerKind.Can && cans > 1)
            {
                // rMid is halfway between the inner radius (0.42 RCore) and rBurner, and rHalf is
                // 45% of half that gap. With RCore = 0.3 and a can factor of 1.13, rBurner =
                // 0.322, rMid = 0.224 and rHalf ≈ 0.088.
                float rMid = (rBurner + m.RCore * 0.42f) * 0.5f;
                float rHalf = (rBurner - m.RCore * 0.42f) * 0.45f;
                for (int row = 0; row < 2; row++)
                {
                    List<Vector2> circle = new List<Vector2>();
                    int points = PetalCount;
                    // The outer row is centred at rMid + rHalf and the inner row at rMid − 0.6
                    // rHalf. In the example above that is 0.312 and 0.171, so the two ellipses
                    // overlap slightly but do not coincide.
                    float rCenter = row == 0 ? rMid + rHalf : rMid - rHalf * 0.6f;
                    for (int k = 0; k < points; k++)
                    {
                        float ang = 2f * Mathf.PI * k / points;
                        // Each ellipse spans the whole burner length axially, since cos maps it
                        // across yBurnFront…yBurnBack. Radially it spans ±rHalf around its row
                        // centre, sampled at PetalCount points.
                        circle.Add(new Vector2(Mathf.Lerp(yBurnFront, yBurnBack, 0.5f + 0.5f * Mathf.Cos(ang)), rCenter + rHalf * Mathf.Sin(ang)));
                    }
                    list.Add(Shape(string.Format(Loc.T("燃烧室（{0} 罐）", "Combustor ({0} cans)"), cans), DesignTabs.Burner, new Color32(178, 110, 66, 255),
                        string.Format(Loc.T("{0}｜{1} 罐｜L/H {2:F2}", "{0} | {1} cans | L/H {2:F2}"),
                            Loc.T("罐式", "can"), cans, d.Burner.LinerLd > 0d ? d.Burner.LinerLd : 3d),
                        circle));
                }
            }
            else
            {
                list.Add(Shape(string.Format(Loc.T("燃烧室（{0}）", "Combustor ({0})"), BurnerTypeName(d)), DesignTabs.Burner, new Color32(178, 110, 66, 255),
                    burnerInfo, Box(yBurnFront, yBurnBack, m.RCore * 0.42f, rBurner)));
            }

            // The cutaway places turbine rows at 75.5%, 81.5% and 87.5% of the core span.
            // AddTurbineSet and AddTurbineRings use 74%, 84% and 93% instead, so a change to one
            // set does not move the other.
            AddTurbShape(list, m, Loc.T("高压涡轮 HPT", "HP turbine HPT"), d.Hpt, 0.755f, new Color32(160, 96, 92, 255));
            if (m.HasIpt)
                AddTurbShape(list, m, Loc.T("中压涡轮 IPT", "IP turbine IPT"), d.Ipt, 0.815f, new Color32(150, 92, 96, 255));
            AddTurbShape(list, m, Loc.T("低压涡轮 LPT", "LP turbine LPT"), d.Lpt, 0.875f, new Color32(142, 88, 100, 255));

            if (m.HasAb)
            {
                list.Add(Shape(Loc.T("加力燃烧室", "Afterburner"), DesignTabs.Afterburner, new Color32(136, 112, 96, 255),
                    string.Format(Loc.T("长 {0:F2} m｜{1}｜限温 {2:F0} K", "length {0:F2} m | {1} | temp limit {2:F0} K"),
                        m.AbLen, AfterburnerTypeName(d), d.Afterburner.ExitTemp),
                    Band(AbDuctProfile(m, d), wall * 0.9f)));
                // Three flame-holder rings sit at 26%, 42% and 58% of AbLen aft of YAb, as in
                // AddAbFlameHolders. Each is 3% of AbLen wide axially and spans 94–100% of 0.8
                // AbRadius.
                float rHolder = AbRadius(m, d) * 0.8f;
                for (int i = 0; i < 3; i++)
                {
                    float y = m.YAb - m.AbLen * (0.26f + 0.16f * i);
                    list.Add(Shape(Loc.T("火焰稳定器", "Flame holder"), DesignTabs.Afterburner, new Color32(190, 158, 122, 255),
                        Loc.T("加力段的 V 形环：燃气在这里二次燃烧", "V-shaped ring in the afterburner where the gas burns again"),
                        Box(y + m.AbLen * 0.015f, y - m.AbLen * 0.015f, rHolder * 0.94f, rHolder)));
                }
            }

            list.Add(Shape(Loc.T("尾喷管", "Exhaust nozzle"), DesignTabs.General, new Color32(120, 106, 100, 255),
                string.Format(Loc.T("{0}｜出口 R{1:F3} m", "{0} | exit R{1:F3} m"), NozzleTypeName(d), NozzleExitR(m, d)),
                Band(NozzleProfile(m, d), wall * 0.85f)));

            // The tail cone outline is copied and closed down to radius 0.004 at its last station,
            // so it fills solid like the intake centre body.
            Profile cone = TailConeProfile(m, d);
            List<Vector2> conePoly = new List<Vector2>();
            for (int i = 0; i < cone.Points.Count; i++)
                conePoly.Add(cone.Points[i]);
            conePoly.Add(new Vector2(cone.Points[cone.Points.Count - 1].x, 0.004f));
            list.Add(Shape(Loc.T("排气锥", "Tail cone"), DesignTabs.General, new Color32(104, 96, 92, 255),
                Loc.T("把内通道封底，燃气只能从外圈走", "Closes off the inner duct so the gas can only leave through the outer ring"),
                conePoly));
            return list;
        }

        private static void AddCompShape(List<CutawayShape> list, Dims m, string name, CompressorSpec c, float yFront, float yBack, Color32 fill)
        {
            // Draws nothing for a missing or stageless compressor, or when the axial span is under
            // 0.1 mm, which happens when the caller passes ySplit equal to YCoreStart.
            if (c == null || c.Stages <= 0) return;
            if (yFront - yBack < 0.0001f) return;
            // The tip radius is at least 30% of the core radius, so a zero TipDiameter still draws
            // a visible block. The hub radius is the tip times HubTipRatio clamped to 0.25–0.85.
            float rTip = Mathf.Max((float)c.TipDiameter * 0.5f, m.RCore * 0.3f);
            float rHub = rTip * Mathf.Clamp((float)c.HubTipRatio, 0.25f, 0.85f);
            list.Add(Shape(name, DesignTabs.Compressor, fill,
                string.Format(Loc.T("{0} 级｜叶尖 R{1:F3}｜轮毂比 {2:F2}｜{3}", "{0} stages | tip R{1:F3} | hub/tip {2:F2} | {3}"),
                    c.Stages, rTip, c.HubTipRatio, CompressorName(c)),
                Box(yFront, yBack, rHub, rTip)));
        }

        private static void AddTurbShape(List<CutawayShape> list, Dims m, string name, TurbineSpec t, float frac, Color32 fill)
        {
            if (t == null || t.Stages <= 0) return;
            float yCenter = Mathf.Lerp(m.YCoreStart, m.YAb, frac);
            // Turbine tips are floored at 45% of the core radius, a higher floor than the
            // compressor's 30%.
            float rTip = Mathf.Max((float)t.TipDiameter * 0.5f, m.RCore * 0.45f);
            float rHub = rTip * Mathf.Clamp((float)t.HubTipRatio, 0.25f, 0.85f);
            // At most four rows are drawn, while the info text still quotes the spec's full stage
            // count.
            int stages = Mathf.Min(t.Stages, 4);
            float pitch = Mathf.Max(m.L * 0.011f, 0.006f);
            for (int k = 0; k < stages; k++)
            {
                // The rows are centred on yCenter and spaced one pitch apart from front to back.
                // Pitch is 1.1% of L with a 6 mm floor. Three stages at pitch 0.02 land at yCenter
                // + 0.02, yCenter and yCenter − 0.02, and each box is 64% of a pitch wide.
                float y = yCenter + (stages - 1) * pitch * 0.5f - k * pitch;
                list.Add(Shape(name, DesignTabs.Turbine, fill,
                    string.Format(Loc.T("{0} 级｜叶尖 R{1:F3}｜ψ {2:F2}", "{0} stages | tip R{1:F3} | psi {2:F2}"), t.Stages, rTip, t.PsiScale),
                    Box(y + pitch * 0.32f, y - pitch * 0.32f, rHub, rTip)));
            }
        }

        private static int BurnerCans(EngineDesignData d)
        {
            if (d == null || d.Burner == null) return 0;
            if (d.Burner.Kind != BurnerKind.Can) return 0;
            // A can combustor with no count set is treated as eight cans. Non-can kinds return
            // zero, which Cutaway and AddFuelNozzles use to pick their non-can layout.
            if (d.Burner.CanCount <= 0) return 8;
            return d.Burner.CanCount;
        }

        public static string BurnerTypeName(EngineDesignData d)
        {
            // A null design or burner, and any unlisted kind, fall back to the annular label,
            // matching BurnerShellFactor's default of 1.
            if (d == null || d.Burner == null) return Loc.T("环形", "annular");
            switch (d.Burner.Kind)
            {
                case BurnerKind.Can: return Loc.T("罐式", "can");
                case BurnerKind.Cannular: return Loc.T("罐环", "can-annular");
                case BurnerKind.ShortAnnular: return Loc.T("短环形", "short annular");
                default: return Loc.T("环形", "annular");
            }
        }

        public static string AfterburnerTypeName(EngineDesignData d)
        {
            // With no afterburner data the label is none. An afterburner of any unlisted kind is
            // called barrel, the same kind that gets AbRadius's default factor.
            if (d == null || d.Afterburner == null) return Loc.T("无", "none");
            switch (d.Afterburner.Kind)
            {
                case AfterburnerKind.Ring: return Loc.T("径向环", "radial ring");
                case AfterburnerKind.SprayRing: return Loc.T("喷油环", "spray ring");
                default: return Loc.T("筒式", "barrel");
            }
        }

        public static string NozzleTypeName(EngineDesignData d)
        {
            // A null design and any kind other than Variable or ConvergingDiverging are labelled
            // fixed convergent, matching the fallback in NozzleExitR.
            if (d == null) return Loc.T("固定收敛", "fixed convergent");
            switch (d.Nozzle)
            {
                case NozzleKind.Variable: return Loc.T("可变面积", "variable area");
                case NozzleKind.ConvergingDiverging: return Loc.T("收扩 C-D", "converging-diverging");
                default: return Loc.T("固定收敛", "fixed convergent");
            }
        }

        public static string DescribeCutaway(EngineDesignData d)
        {
            List<CutawayShape> shapes = Cutaway(d);
            if (shapes.Count == 0) return Loc.T("剖视：没有部件", "Cutaway: no parts");
            // Seeded far beyond any engine size so the first shape sets the real bounds.
            float yMax = -9e+09f;
            float yMin = 9e+09f;
            float rMax = 0f;
            int offPage = 0;
            int flat = 0;
            for (int i = 0; i < shapes.Count; i++)
            {
                CutawayShape s = shapes[i];
                // Shapes tagged with a tab outside 0–8 are counted as lying off the page.
                if (s.Tab < 0 || s.Tab > 8) offPage++;
                // A polygon with fewer than three points has no area and is counted as flattened.
                if (s.Poly.Count < 3) flat++;
                if (s.YFront > yMax) yMax = s.YFront;
                if (s.YBack < yMin) yMin = s.YBack;
                if (s.RMax > rMax) rMax = s.RMax;
            }
            // Measure is run again here only to report the engine length and inlet radius next to
            // the drawn extents.
            Dims m = Measure(d);
            return string.Format(Loc.T(
                "剖视：画了 {0} 个部件｜占轴向 {1:F2}~{2:F2} m（机长 {3:F2} m）｜最粗处半径 {4:F3} m（进气口 {5:F3} m）｜落到图纸外面的部件 {6} 个｜形状压成一条线的 {7} 个",
                "Cutaway: {0} parts | axial {1:F2} to {2:F2} m (engine {3:F2} m) | fattest radius {4:F3} m (inlet {5:F3} m) | off-page parts {6} | flattened shapes {7}"),
                shapes.Count, yMin, yMax, m.L, rMax, m.RIn, offPage, flat);
        }

        private static void AddBladeRow(MeshAcc acc, float yCenter, float rHub, float rTip, int count, float chord, float camber, int submesh, bool flip, float phase)
        {
            // Each blade is a thin twisted sheet of two quads, hub–mid and mid–tip, between a
            // leading-edge line and a trailing-edge line sampled at three span stations. Rows
            // under 8 mm tall or with a chord under 4 mm are skipped entirely.
            if (count <= 0) return;
            if (rTip - rHub < 0.008f || chord < 0.004f) return;
            float[] spans = { 0f, 0.5f, 1f };
            Vector3[] lead = new Vector3[3];
            Vector3[] trail = new Vector3[3];
            Vector3[] nrm = new Vector3[3];
            for (int blade = 0; blade < count; blade++)
            {
                // phase shifts the whole row by a fraction of a blade pitch. Stators pass 0.5 so
                // each vane sits midway between rotor blade angles.
                float ang = (blade + phase) / count * Mathf.PI * 2f;
                for (int k = 0; k < 3; k++)
                {
                    float s = spans[k];
                    float r = Mathf.Lerp(rHub, rTip, s);
                    // Twist is an angle in radians: camber × chord / r, with r floored at 0.05.
                    // The leading edge turns by +twist and the trailing edge by −0.55 twist, and a
                    // negative camber reverses both. With camber 0.34, chord 0.02 and r 0.1 the
                    // twist is 0.068 rad at the leading edge and −0.037 rad at the trailing edge.
                    float twist = camber * chord / Mathf.Max(r, 0.05f);
                    // Sweep moves each span station aft, from 0.1 chord at the hub to 0.38 chord
                    // at the tip, so blades lean back toward the tip.
                    float sweep = chord * (0.1f + 0.28f * s);
                    float y = yCenter + chord * 0.5f - sweep;
                    lead[k] = new Vector3(r * Mathf.Cos(ang + twist), y, r * Mathf.Sin(ang + twist));
                    trail[k] = new Vector3(r * Mathf.Cos(ang - twist * 0.55f), y - chord, r * Mathf.Sin(ang - twist * 0.55f));
                    // A flat tangential normal with a small +y lean, shared by all three stations.
                    // ToMesh reorders any triangle whose winding disagrees with it.
                    nrm[k] = new Vector3(-Mathf.Sin(ang), 0.1f, Mathf.Cos(ang)).normalized;
                }
                // U runs along the chord and V along the radius, both in world metres divided by
                // UvWorldSize, so texture density matches the revolved shells.
                float u = chord / UvWorldSize;
                for (int k = 0; k < 2; k++)
                {
                    float v0 = Mathf.Lerp(rHub, rTip, spans[k]) / UvWorldSize;
                    float v1 = Mathf.Lerp(rHub, rTip, spans[k + 1]) / UvWorldSize;
                    acc.AddQuad(lead[k], trail[k], trail[k + 1], lead[k + 1], nrm[k], nrm[k], nrm[k + 1], nrm[k + 1],
                        new Vector2(0f, v0), new Vector2(u, v0), new Vector2(u, v1), new Vector2(0f, v1), submesh, flip);
                }
            }
        }

        private static int AddCompressorSet(MeshAcc acc, Dims m, EngineDesignData d, CompressorSpec spec, float yFront, float yBack, bool flip)
        {
            if (spec == null || spec.Stages <= 0) return 0;
            // Spans usually run from a larger y at the front to a smaller y at the back, so span
            // and pitch come out negative and stage centres step aft. Spans under 2 cm get no
            // blades at all.
            float span = yBack - yFront;
            if (Mathf.Abs(span) < 0.02f) return 0;
            int rotors = DetailSpec.RotorBlades(d.Detail);
            int stators = DetailSpec.StatorVanes(d.Detail);
            int stages = spec.Stages;
            float rTipBase = Mathf.Max((float)(spec.TipDiameter * 0.5), m.RCore * 0.3f);
            float rHubBase = rTipBase * Mathf.Clamp((float)spec.HubTipRatio, 0.25f, 0.85f);
            // With yFront 0.595, yBack 0.1 and three stages, pitch is −0.165. Rotors then sit at
            // 0.5125, 0.3475 and 0.1825, and stators at 0.43 and 0.265.
            float pitch = span / stages;
            int rows = 0;
            for (int j = 0; j < stages; j++)
            {
                // t runs 0→1 from the first stage to the last, and a single stage sits at t = 0.5.
                float t = stages > 1 ? (float)j / (float)(stages - 1) : 0.5f;
                float y = yFront + pitch * (j + 0.5f);
                // By default the tip shrinks by up to 10% and the hub grows by up to 16% toward
                // the back, giving the usual converging annulus.
                float rTip = rTipBase * (1f - 0.1f * t);
                // When stages are edited, each stage's tip is the base tip scaled by TipOf(j) /
                // TipDiameter clamped to 0.45–1.35, which replaces the default taper. The 1e-6
                // floor keeps a zero diameter from dividing by zero.
                if (spec.HasStageEdit())
                {
                    float ratio = (float)(spec.TipOf(j) / Math.Max(1e-06, spec.TipDiameter));
                    rTip = rTipBase * Mathf.Clamp(ratio, 0.45f, 1.35f);
                }
                float rHub = rHubBase * (1f + 0.16f * t);
                // The chord is 62% of the stage pitch, clamped to 6 mm–5 cm, so short compressors
                // get thin blades and long ones stop growing.
                float chord = Mathf.Clamp(Mathf.Abs(pitch) * 0.62f, 0.006f, 0.05f);
                if (rotors > 0)
                {
                    AddBladeRow(acc, y, rHub, rTip, rotors, chord, 0.34f, SubCold, flip, 0f);
                    rows++;
                }
                // Stator rows sit only between stages, at the boundary after each rotor, so n
                // stages give n − 1 vane rows. DescribeDetail counts them the same way.
                if (stators > 0 && j < stages - 1)
                {
                    float yVane = yFront + pitch * (j + 1f);
                    AddBladeRow(acc, yVane, rHub, rTip * 1.02f, stators, chord * 0.8f, -0.22f, SubCold, flip, 0.5f);
                    rows++;
                }
            }
            return rows;
        }

        private static int AddTurbineSet(MeshAcc acc, Dims m, EngineDesignData d, TurbineSpec spec, float frac, bool flip)
        {
            if (spec == null || spec.Stages <= 0) return 0;
            int blades = DetailSpec.TurbineBlades(d.Detail);
            if (blades <= 0) return 0;
            // Like the cutaway, at most four turbine rows are built per spec.
            int stages = Mathf.Min(spec.Stages, 4);
            float yCenter = Mathf.Lerp(m.YCoreStart, m.YAb, frac);
            float pitch = Mathf.Max(m.L * 0.011f, 0.006f);
            float rTip = Mathf.Max((float)(spec.TipDiameter * 0.5), m.RCore * 0.45f);
            float rHub = rTip * Mathf.Clamp((float)spec.HubTipRatio, 0.25f, 0.85f);
            float chord = Mathf.Clamp(pitch * 0.66f, 0.006f, 0.04f);
            int rows = 0;
            for (int j = 0; j < stages; j++)
            {
                // Rows are centred on yCenter one pitch apart, front to back, matching
                // AddTurbShape's spacing.
                float y = yCenter + pitch * ((stages - 1) * 0.5f - j);
                // rTip and rHub are reassigned only inside this branch. Without stage edits every
                // row keeps the values computed above the loop.
                if (spec.HasStageEdit())
                {
                    float ratio = (float)(spec.TipOf(j) / Math.Max(1e-06, spec.TipDiameter));
                    rTip = Mathf.Max((float)(spec.TipDiameter * 0.5), m.RCore * 0.45f) * Mathf.Clamp(ratio, 0.55f, 1.4f);
                    rHub = rTip * Mathf.Clamp((float)spec.HubTipRatio, 0.25f, 0.85f);
                }
                // Turbine blades use a stronger camber (0.55) than compressor rotors (0.34) and go
                // to the hot submesh.
                AddBladeRow(acc, y, rHub, rTip, blades, chord, 0.55f, SubHot, flip, 0f);
                rows++;
            }
            return rows;
        }

        private static int AddBladeDetail(MeshAcc acc, Dims m, EngineDesignData d, bool flip)
        {
            DetailLevel level = d.Detail;
            // Returns at once when the detail level gives neither rotor nor turbine blades.
            // Otherwise each set still checks its own count.
            if (DetailSpec.RotorBlades(level) <= 0 && DetailSpec.TurbineBlades(level) <= 0) return 0;
            int rows = 0;
            float yHpcEnd = Mathf.Lerp(m.YCoreStart, m.YAb, 0.45f);
            int lpcStages = d.Lpc != null ? d.Lpc.Stages : 0;
            int hpcStages = d.Hpc != null ? d.Hpc.Stages : 0;
            // The same split rule as Cutaway, with null compressor specs counted as zero stages.
            float ySplit = lpcStages > 0 && hpcStages > 0 ? Mathf.Lerp(m.YCoreStart, yHpcEnd, 0.45f) : m.YCoreStart;
            rows += AddCompressorSet(acc, m, d, d.Lpc, m.YCoreStart, ySplit, flip);
            rows += AddCompressorSet(acc, m, d, d.Hpc, ySplit, yHpcEnd, flip);
            if (d.Hpt != null) rows += AddTurbineSet(acc, m, d, d.Hpt, 0.74f, flip);
            if (m.HasIpt && d.Ipt != null) rows += AddTurbineSet(acc, m, d, d.Ipt, 0.84f, flip);
            if (d.Lpt != null) rows += AddTurbineSet(acc, m, d, d.Lpt, 0.93f, flip);
            return rows;
        }

        // 核心机匣在轴向 y 处的半径（轮廓线性插值）。
        private static float CasingAt(Profile core, float y)
        {
            List<Vector2> pts = core.Points;
            // Finds the first segment whose two stations bracket y in either direction and
            // interpolates the radius there. With points (1.0, 0.3) and (0.85, 0.31), y = 0.9
            // gives t = 0.667 and r ≈ 0.3067.
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                float y0 = pts[i].x;
                float y1 = pts[i + 1].x;
                if ((y <= y0 && y >= y1) || (y >= y0 && y <= y1))
                {
                    float t = Mathf.Approximately(y1, y0) ? 0f : (y - y0) / (y1 - y0);
                    return Mathf.Lerp(pts[i].y, pts[i + 1].y, t);
                }
            }
            // A y outside every segment returns the first point's radius, and an empty profile
            // returns 0.2.
            if (pts.Count <= 0) return 0.2f;
            return pts[0].y;
        }

        private static void AddFlangeRow(List<Profile> into, Profile core, float y, float half, float grow)
        {
            // A four-point bump that starts and ends just outside the casing (×1.001) and rises to
            // r × grow over the middle 55% of its half-width.
            float r = CasingAt(core, y);
            float rPeak = r * grow;
            Profile p = new Profile();
            p.Add(y + half, r * 1.001f);
            p.Add(y + half * 0.55f, rPeak);
            p.Add(y - half * 0.55f, rPeak);
            p.Add(y - half, r * 1.001f);
            into.Add(p);
        }

        internal static List<Profile> DetailFlangeProfiles(Dims m, EngineDesignData d)
        {
            List<Profile> list = new List<Profile>();
            // Flanges are added only at detail levels where DetailSpec.Flanges is true; otherwise
            // the list stays empty and callers add nothing.
            if (!DetailSpec.Flanges(d.Detail)) return list;
            Profile core = CoreProfile(m, d);
            float yHpcEnd = Mathf.Lerp(m.YCoreStart, m.YAb, 0.45f);
            int lpcStages = d.Lpc != null ? d.Lpc.Stages : 0;
            int hpcStages = d.Hpc != null ? d.Hpc.Stages : 0;
            float ySplit = lpcStages > 0 && hpcStages > 0 ? Mathf.Lerp(m.YCoreStart, yHpcEnd, 0.45f) : m.YCoreStart;
            // Flange half-width is 0.35% of length with a 2 mm floor.
            float half = Mathf.Max(m.L * 0.0035f, 0.002f);
            AddFlangeSet(list, core, d.Lpc, m.YCoreStart, ySplit, half, 6);
            AddFlangeSet(list, core, d.Hpc, ySplit, yHpcEnd, half, 6);
            return list;
        }

        private static int AddFlangeSet(List<Profile> into, Profile core, CompressorSpec spec, float yFront, float yBack, float half, int maxFlanges)
        {
            if (spec == null || spec.Stages <= 0) return 0;
            int count = Mathf.Min(spec.Stages, maxFlanges);
            // Flanges sit at stage boundaries k = 1…count, so the last one lands on the back face
            // of the compressor when count equals the stage count. With more stages than
            // maxFlanges, only the first boundaries get one. Spans under 4 mm per stage get none.
            float pitch = (yBack - yFront) / spec.Stages;
            if (Mathf.Abs(pitch) < 0.004f) return 0;
            for (int k = 1; k <= count; k++)
                AddFlangeRow(into, core, yFront + pitch * k, half, 1.014f);
            return count;
        }

        private static void AddBox(MeshAcc acc, Vector3 c, Vector3 ax, Vector3 ay, Vector3 az, int submesh, bool flip)
        {
            // Corners are indexed by the signs of the three half-extent vectors: index = 4·(x > 0)
            // + 2·(y > 0) + (z > 0). ax, ay and az are half extents, not unit directions.
            Vector3[] corners = new Vector3[8];
            int k = 0;
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                    for (int sz = -1; sz <= 1; sz += 2)
                        corners[k++] = c + ax * sx + ay * sy + az * sz;
            // Each face lists four corners and its outward normal. ToMesh reorders any face whose
            // corner order disagrees with that normal.
            AddFace(acc, corners, 0, 1, 3, 2, -az, submesh, flip, 1f);
            AddFace(acc, corners, 4, 6, 7, 5, az, submesh, flip, 1f);
            AddFace(acc, corners, 0, 4, 5, 1, -ay, submesh, flip, 1f);
            AddFace(acc, corners, 2, 3, 7, 6, ay, submesh, flip, 1f);
            AddFace(acc, corners, 0, 2, 6, 4, -ax, submesh, flip, 1f);
            AddFace(acc, corners, 1, 5, 7, 3, ax, submesh, flip, 1f);
        }

        private static void AddFace(MeshAcc acc, Vector3[] p, int i0, int i1, int i2, int i3, Vector3 n, int submesh, bool flip, float uvScale)
        {
            Vector3 nn = n.normalized;
            // Every face gets a square UV of uvScale / UvWorldSize, which is 2 × 2 repeats at
            // scale 1.
            float uv = uvScale / UvWorldSize;
            acc.AddQuad(p[i0], p[i1], p[i2], p[i3], nn, nn, nn, nn,
                new Vector2(0f, 0f), new Vector2(uv, 0f), new Vector2(uv, uv), new Vector2(0f, uv), submesh, flip);
        }

        // 附件：机匣侧面一个附件箱加两根外管。
        private static int AddAccessoryDetail(MeshAcc acc, Dims m, EngineDesignData d, bool flip)
        {
            if (!DetailSpec.Accessories(d.Detail)) return 0;
            Profile core = CoreProfile(m, d);
            // The accessory box sits 22% down the core span, on the −z side of the casing.
            float y = Mathf.Lerp(m.YCoreStart, m.YAb, 0.22f);
            float r = CasingAt(core, y);
            float boxLen = Mathf.Max(m.L * 0.075f, 0.03f);
            float boxWidth = Mathf.Max(m.L * 0.045f, 0.018f);
            float boxDepth = Mathf.Max(r * 0.3f, 0.02f);
            // The box centre is 0.85 of its x half-extent beyond the casing radius along −z. Its
            // half extents are boxDepth along x, half of boxLen along the axis and half of
            // boxWidth along z.
            Vector3 center = new Vector3(0f, y, -(r + boxDepth * 0.85f));
            AddBox(acc, center, new Vector3(boxDepth, 0f, 0f), new Vector3(0f, boxLen * 0.5f, 0f), new Vector3(0f, 0f, boxWidth * 0.5f), SubCold, flip);
            for (int k = 0; k < 2; k++)
            {
                // The two pipes run on the casing at angles −0.55 and 3.69 rad, from 1.15 box
                // lengths ahead of the box centre to 0.85 behind it, as four-sided prisms.
                float ang = k == 0 ? -0.55f : 3.69f;
                float rPipe = r * 1.02f;
                float yTop = y + boxLen * 1.15f;
                float yBottom = y - boxLen * 0.85f;
                float thick = Mathf.Max(r * 0.045f, 0.006f);
                Vector3 top = new Vector3(rPipe * Mathf.Cos(ang), yTop, rPipe * Mathf.Sin(ang));
                Vector3 bottom = new Vector3(rPipe * Mathf.Cos(ang), yBottom, rPipe * Mathf.Sin(ang));
                AddPipe(acc, top, bottom, thick, 4, SubCold, flip);
            }
            // One box plus two pipes.
            return 3;
        }

        private static void AddPipe(MeshAcc acc, Vector3 from, Vector3 to, float radius, int sides, int submesh, bool flip)
        {
            // Fewer than three sides would not enclose anything, so it is raised to three. A
            // zero-length axis draws nothing.
            if (sides < 3) sides = 3;
            Vector3 axis = to - from;
            if (axis.sqrMagnitude < 1e-08f) return;
            axis = axis.normalized;
            // The reference direction switches to +X when the axis is nearly along Y, so the cross
            // product below never collapses to zero.
            Vector3 refDir = Mathf.Abs(axis.y) > 0.9f ? Vector3.right : Vector3.up;
            // u and v are perpendicular to the axis and to each other, each one radius long, so o0
            // and o1 trace the pipe's cross-section.
            Vector3 u = Vector3.Cross(axis, refDir).normalized * radius;
            Vector3 v = Vector3.Cross(axis, u).normalized * radius;
            for (int k = 0; k < sides; k++)
            {
                float a0 = (float)k / (float)sides * Mathf.PI * 2f;
                float a1 = (float)(k + 1) / (float)sides * Mathf.PI * 2f;
                Vector3 o0 = u * Mathf.Cos(a0) + v * Mathf.Sin(a0);
                Vector3 o1 = u * Mathf.Cos(a1) + v * Mathf.Sin(a1);
                // Radial per-corner normals give the prism smooth shading, and its UV is a fixed
                // 0.2 square.
                Vector3 n0 = o0.normalized;
                Vector3 n1 = o1.normalized;
                acc.AddQuad(from + o0, from + o1, to + o1, to + o0, n0, n1, n1, n0,
                    new Vector2(0f, 0f), new Vector2(0.2f, 0f), new Vector2(0.2f, 0.2f), new Vector2(0f, 0.2f), submesh, flip);
            }
        }

        private static int AddIgniterDetail(MeshAcc acc, Dims m, EngineDesignData d, bool flip)
        {
            if (!DetailSpec.Igniters(d.Detail)) return 0;
            float y = Mathf.Lerp(m.YCoreStart, m.YAb, 0.6f);
            float r = m.RCore * BurnerShellFactor(d);
            float size = Mathf.Max(m.L * 0.016f, 0.008f);
            // 1.05 and 4.19 rad differ by about π, which puts the two igniter cubes on roughly
            // opposite sides of the combustor shell.
            float[] angles = { 1.05f, 4.19f };
            for (int k = 0; k < angles.Length; k++)
            {
                float ang = angles[k];
                // Each cube is centred half its size beyond 1.02 × the burner shell radius, so it
                // sits on the surface rather than inside it.
                Vector3 c = new Vector3(Mathf.Cos(ang) * (r * 1.02f + size * 0.5f), y, Mathf.Sin(ang) * (r * 1.02f + size * 0.5f));
                AddBox(acc, c, new Vector3(size * 0.5f, 0f, 0f), new Vector3(0f, size * 0.5f, 0f), new Vector3(0f, 0f, size * 0.5f), SubHot, flip);
            }
            return angles.Length;
        }

        private static int AddNozzleActuators(MeshAcc acc, Dims m, EngineDesignData d, bool flip)
        {
            if (!DetailSpec.Accessories(d.Detail)) return 0;
            // Fixed convergent nozzles have no actuators. ActuatorCount repeats both conditions,
            // so the two must change together.
            if (d.Nozzle == NozzleKind.Converging) return 0;
            float rExit = NozzleExitR(m, d);
            // Six rods run from 1.1 rExit at 10.5% of length ahead of the exit down to 0.975 rExit
            // just ahead of it, ending near the petal hinge.
            float rEnd = rExit * 0.975f;
            float yEnd = m.YOut + m.L * 0.004f;
            float yStart = yEnd + m.L * 0.105f;
            float rStart = rExit * 1.1f;
            float thick = Mathf.Max(m.L * 0.0055f, 0.0035f);
            for (int k = 0; k < 6; k++)
            {
                float ang = k / 6f * Mathf.PI * 2f;
                Vector3 from = new Vector3(Mathf.Cos(ang) * rStart, yStart, Mathf.Sin(ang) * rStart);
                Vector3 to = new Vector3(Mathf.Cos(ang) * rEnd, yEnd, Mathf.Sin(ang) * rEnd);
                AddPipe(acc, from, to, thick, 4, SubHot, flip);
            }
            return 6;
        }

        /// <summary>
        /// Counts actuators without building geometry, under the same two conditions as
        /// AddNozzleActuators.
        /// </summary>
        internal static int ActuatorCount(EngineDesignData d)
        {
            if (!DetailSpec.Accessories(d.Detail)) return 0;
            if (d.Nozzle == NozzleKind.Converging) return 0;
            return 6;
        }

        internal static string DescribeDetail(EngineDesignData d)
        {
            DetailLevel level = d.Detail;
            int rotors = DetailSpec.RotorBlades(level);
            int vanes = DetailSpec.StatorVanes(level);
            int turbineBlades = DetailSpec.TurbineBlades(level);
            // Rotor rows equal the total compressor stages, since each stage gets one rotor row.
            // Turbine rows are capped at four per spec, as in AddTurbineSet.
            int compRows = (d.Lpc != null ? d.Lpc.Stages : 0) + (d.Hpc != null ? d.Hpc.Stages : 0);
            int turbRows = (d.Hpt != null ? Mathf.Min(d.Hpt.Stages, 4) : 0)
                + (d.Lpt != null ? Mathf.Min(d.Lpt.Stages, 4) : 0)
                + (d.Ipt != null ? Mathf.Min(d.Ipt.Stages, 4) : 0);
            // Vane rows are the stage count minus one per compressor that has stages. LPC 3 plus
            // HPC 5 gives 8 rotor rows and 6 vane rows, and no vane rows at all when the level has
            // no vanes.
            int vaneRows = vanes <= 0 ? 0 : Mathf.Max(0, compRows - ((d.Lpc != null && d.Lpc.Stages > 0 ? 1 : 0) + (d.Hpc != null && d.Hpc.Stages > 0 ? 1 : 0)));
            return string.Format("细节：{0}｜压气机叶排 {1} 排 × {2} 片｜静子 {3} 排 × {4} 片｜涡轮叶排 {5} 排 × {6} 片｜法兰 {7}｜附件 {8}｜点火器 {9}",
                DetailSpec.Name(level), compRows, rotors, vaneRows, vanes, turbRows, turbineBlades,
                DetailSpec.Flanges(level) ? "有" : "无",
                DetailSpec.Accessories(level) ? "有" : "无",
                DetailSpec.Igniters(level) ? "有" : "无");
        }

        private static Profile ProfileOf(List<IntakePoint> pts)
        {
            Profile p = new Profile();
            // A null point list gives an empty profile. BuildIntake skips any profile with fewer
            // than two points, so that part is simply left out.
            if (pts == null) return p;
            for (int i = 0; i < pts.Count; i++)
                p.Add((float)pts[i].Y, (float)pts[i].R);
            return p;
        }

        // 唇口：半圆弧绕过捕获面前缘。
        private static Profile LipProfile(IntakeShape s)
        {
            Profile p = new Profile();
            // The inner end of the lip stays at 90% or more of the throat radius, so a large
            // LipRadius cannot pull it inside the throat.
            double rInner = Math.Max(s.RCapture - s.LipRadius * 0.55, s.RThroat * 0.9);
            double rOuter = s.RCapture + s.LipRadius;
            double depth = Math.Max(s.LipRadius, 0.002);
            for (int k = 0; k <= 6; k++)
            {
                double t = k / 6d;
                double ang = Math.PI * t;
                // At angle 0 the radius is rOuter and at π it is rInner, while y is pushed out by
                // sin × depth, peaking mid-arc. With RCapture 0.3, LipRadius 0.02 and RThroat 0.28
                // the points go from 0.32 at YFront through 0.3045 at YFront + 0.02 to 0.289 at
                // YFront.
                double r = (rInner + rOuter) * 0.5 - (rInner - rOuter) * 0.5 * Math.Cos(ang);
                double y = s.YFront + Math.Sin(ang) * depth;
                p.Add((float)y, (float)r);
            }
            return p;
        }

        // 中心体支柱：喉道前方连接中心体与管壁的扁方柱。
        private static void AddStruts(MeshAcc acc, IntakeShape s, bool flip)
        {
            // Struts need a centre body and a duct of at least two stations each.
            if (!s.HasCenterBody || s.CenterBody == null || s.CenterBody.Count < 2) return;
            if (s.Duct == null || s.Duct.Count < 2) return;
            // Struts sit 2% of intake length behind the throat station.
            double yStrut = s.YThroat - s.Length * 0.02;
            double rInner = IntakeGeometry.RadiusAt(s.CenterBody, yStrut);
            double rOuter = IntakeGeometry.RadiusAt(s.Duct, yStrut);
            // Struts are skipped when the centre body has no radius there, or when the duct is
            // less than 5% wider than the centre body at that station.
            if (rInner <= 0d || rOuter <= rInner * 1.05) return;
            // Ramp intakes get four struts and other kinds three, spaced evenly and offset half a
            // step from angle 0.
            int count = s.Kind == IntakeKind.Ramp ? 4 : 3;
            float yFront = (float)(yStrut + s.Length * 0.09);
            float yBack = (float)(yStrut - s.Length * 0.09);
            // Each strut is 18% of intake length long axially and 2.4% of length thick sideways,
            // with a 4 mm floor on the half thickness.
            float half = (float)Math.Max(s.Length * 0.012, 0.004);
            float r0 = (float)rInner;
            float r1 = (float)rOuter;
            float uSpan = (r1 - r0) / UvWorldSize;
            float vSpan = Math.Max(yFront - yBack, 0.001f) / UvWorldSize;
            for (int i = 0; i < count; i++)
            {
                float ang = (i + 0.5f) / count * Mathf.PI * 2f;
                Vector3 radial = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                Vector3 side = new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                // Maps a strut-local point (radial distance, axial station, side ±1) to mesh
                // space. The six quads below are built from its eight corners.
                Vector3 At(float radius, float axial, float sign)
                {
                    return radial * radius + side * (half * sign) + Vector3.up * axial;
                }
                Vector3 hubFrontA = At(r0, yFront, 1f);
                Vector3 hubFrontB = At(r0, yFront, -1f);
                Vector3 hubBackA = At(r0, yBack, 1f);
                Vector3 hubBackB = At(r0, yBack, -1f);
                Vector3 tipFrontA = At(r1, yFront, 1f);
                Vector3 tipFrontB = At(r1, yFront, -1f);
                Vector3 tipBackA = At(r1, yBack, 1f);
                Vector3 tipBackB = At(r1, yBack, -1f);
                Vector2 zero = Vector2.zero;
                Vector2 uv0 = new Vector2(0f, 0f);
                Vector2 uv1 = new Vector2(uSpan, 0f);
                Vector2 uv2 = new Vector2(uSpan, vSpan);
                Vector2 uv3 = new Vector2(0f, vSpan);
                // Literal 3 is the casing slot. In the intake material array that is the outer
                // material.
                acc.AddQuad(hubFrontA, tipFrontA, tipBackA, hubBackA, side, side, side, side, uv0, uv1, uv2, uv3, 3, flip);
                acc.AddQuad(hubBackB, tipBackB, tipFrontB, hubFrontB, -side, -side, -side, -side, uv0, uv1, uv2, uv3, 3, flip);
                acc.AddQuad(hubFrontB, tipFrontB, tipFrontA, hubFrontA, Vector3.up, Vector3.up, Vector3.up, Vector3.up, zero, zero, zero, zero, 3, flip);
                acc.AddQuad(hubBackA, tipBackA, tipBackB, hubBackB, Vector3.down, Vector3.down, Vector3.down, Vector3.down, zero, zero, zero, zero, 3, flip);
                acc.AddQuad(hubBackA, hubFrontA, hubFrontB, hubBackB, -radial, -radial, -radial, -radial, zero, zero, zero, zero, 3, flip);
                acc.AddQuad(tipFrontA, tipBackA, tipBackB, tipFrontB, radial, radial, radial, radial, zero, zero, zero, zero, 3, flip);
            }
        }

        public static Mesh BuildIntake(IntakeSpec spec, double faceDiameter, double length, bool flip = false)
        {
            // Intakes that carry an editable profile take the loft path. All others are built from
            // parametric stations.
            if (HasProfileShape(spec)) return BuildProfileIntake(spec, flip);
            IntakeShape shape = IntakeGeometry.OfPart(spec, faceDiameter, length);
            MeshAcc acc = new MeshAcc();
            Profile duct = ProfileOf(shape.Duct);
            // Duct is inner wall (slot 2, normals inward), cowl is outer skin (0), lip is slot 4,
            // centre body is slot 1 and struts are slot 3. This matches _intakeMats.
            if (duct.Points.Count >= 2) acc.Revolve(duct, Segments, 2, true, flip);
            Profile cowl = ProfileOf(shape.Cowl);
            if (cowl.Points.Count >= 2) acc.Revolve(cowl, Segments, 0, false, flip);
            Profile lip = LipProfile(shape);
            if (lip.Points.Count >= 2) acc.Revolve(lip, Segments, 4, false, flip);
            if (shape.HasCenterBody)
            {
                Profile body = ProfileOf(shape.CenterBody);
                if (body.Points.Count >= 2) acc.Revolve(body, Segments, 1, false, flip);
            }
            AddStruts(acc, shape, flip);
            return acc.ToMesh("GaldeRoIntake");
        }

        public static void RefreshIntakeMesh(Part part, IntakeSpec spec, double faceDiameter, double length)
        {
            if (part == null) return;
            try
            {
                // HostFor returns the part's "model" child when there is one. New visuals go there
                // so they follow the model's transform.
                Transform host = HostFor(part);
                if (host == null) return;
                Mesh mesh = BuildIntake(spec, faceDiameter, length, false);
                // A visual left directly under the part transform is moved under host and reused,
                // instead of a second one being created.
                Transform existing = host.Find(IntakeVisualName);
                if (existing == null)
                {
                    Transform stray = part.transform.Find(IntakeVisualName);
                    if (stray != null)
                    {
                        stray.SetParent(host, false);
                        existing = stray;
                    }
                }
                // Any other object with this name anywhere under the part, such as one carried
                // over by copying the part, is destroyed. Only the reused one stays.
                foreach (MeshFilter mf in part.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf != null && mf.gameObject.name == IntakeVisualName && (existing == null || mf.transform != existing))
                        UnityEngine.Object.Destroy(mf.gameObject);
                }
                GameObject go;
                if (existing == null)
                {
                    go = new GameObject(IntakeVisualName);
                    go.transform.SetParent(host, false);
                    go.AddComponent<MeshFilter>();
                    MeshRenderer mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterials = PickMaterials(part);
                    mr.shadowCastingMode = ShadowCastingMode.On;
                }
                else
                {
                    go = existing.gameObject;
                }
                // Parenting is repeated for the reused object, and AlignToPart then resets its
                // position, rotation and scale each refresh.
                go.transform.SetParent(host, false);
                AlignToPart(go.transform, part, host);
                MeshFilter filter = go.GetComponent<MeshFilter>();
                if (filter == null) filter = go.AddComponent<MeshFilter>();
                // Old intake meshes are recognised by the "GaldeRoIntake" prefix. It matches both
                // the ToMesh name and the stamped IntakeVisualName name.
                if (filter.sharedMesh != null && filter.sharedMesh.name.StartsWith("GaldeRoIntake"))
                    MeshRetire.Retire(filter.sharedMesh);
                filter.sharedMesh = mesh;
                try
                {
                    // The instance-ID suffix lets OwnsVisual tell this part's mesh from one shared
                    // with a copy. A failure here is only logged, once, through StampWarnOnce.
                    mesh.name = IntakeVisualName + "#" + part.GetInstanceID().ToString();
                }
                catch (Exception stampError)
                {
                    StampWarnOnce(stampError);
                }
                MeshRenderer renderer = go.GetComponent<MeshRenderer>();
                if (renderer == null) renderer = go.AddComponent<MeshRenderer>();
                // Materials are assigned only when the renderer has none, so a reused renderer
                // keeps whatever it already had.
                if (renderer.sharedMaterial == null) renderer.sharedMaterials = PickMaterials(part);
                HideOriginals(part);
            }
            catch (Exception e)
            {
                // On any failure the stock model is shown again, so the part is not left without a
                // visible mesh.
                Debug.LogError("[GaldeRo] 进气道外形生成失败：" + e.Message);
                try
                {
                    ShowOriginals(part);
                }
                catch (Exception e2)
                {
                    Debug.LogError("[GaldeRo] 放回原版模型也失败了：" + e2.Message);
                }
            }
        }

        public static bool HasProfileShape(IntakeSpec spec)
        {
            // Pure delegation. The choice between the loft path and the parametric path is made by
            // Intake.HasProfile.
            return Intake.HasProfile(spec);
        }

        public static Mesh BuildProfileIntake(IntakeSpec spec, bool flip = false)
        {
            IntakeProfile shape = spec.Shape;
            MeshAcc acc = new MeshAcc();
            // spec.Shape must hold at least one section, because SampleRings reads the first and
            // last entries.
            List<IntakeSection> rings = SampleRings(shape);
            Loft(acc, rings, false, 2, true, flip);
            Loft(acc, rings, true, 0, false, flip);
            Lip(acc, rings, flip);
            Cap(acc, rings, flip);
            if (shape.HasSpinner) Spinner(acc, shape, rings, flip);
            // Lofting, lip, cap and spinner all build along section X. Only this final step turns
            // them into part coordinates, so it must come before ToMesh, which checks winding
            // against normals.
            MirrorToPartSpace(acc, rings[0].X, rings[rings.Count - 1].X);
            return acc.ToMesh("GaldeRoIntake");
        }

        // 轴向翻转到零件坐标（以中点为轴），法线跟着翻，绕序随之换向。
        private static void MirrorToPartSpace(MeshAcc acc, double x0, double x1)
        {
            // The mirror pivots on the midpoint of the lofted range: with x0 = 0 and x1 = 2, mid =
            // 1, so X = 0 maps to y = 1 and X = 2 maps to y = −1.
            float mid = (float)(0.5 * (x0 + x1));
            for (int i = 0; i < acc.V.Count; i++)
            {
                Vector3 v = acc.V[i];
                // Negating y is a reflection, so the y components of the normals are negated with
                // it.
                acc.V[i] = new Vector3(v.x, mid - v.y, v.z);
                Vector3 n = acc.N[i];
                acc.N[i] = new Vector3(n.x, -n.y, n.z);
            }
            // A reflection turns every triangle inside out, so the last two indices of each
            // triangle are swapped to keep the front faces where they were.
            for (int s = 0; s < acc.Subs.Length; s++)
            {
                List<int> tris = acc.Subs[s];
                for (int i = 0; i + 2 < tris.Count; i += 3)
                {
                    int tmp = tris[i + 1];
                    tris[i + 1] = tris[i + 2];
                    tris[i + 2] = tmp;
                }
            }
        }

        private static List<IntakeSection> SampleRings(IntakeProfile p)
        {
            List<IntakeSection> rings = new List<IntakeSection>();
            double x0 = p.Sections[0].X;
            double x1 = p.Sections[p.Sections.Count - 1].X;
            // Rings are evenly spaced in X from the first section to the last. Ten sections give
            // 20 steps, 21 rings.
            int steps = Math.Max(ProfileSteps, p.Sections.Count * 2);
            for (int i = 0; i <= steps; i++)
            {
                double t = (double)i / (double)steps;
                rings.Add(p.Sample(x0 + (x1 - x0) * t));
            }
            return rings;
        }

        private static Vector3[] RingPoints(IntakeSection s, bool outer, int count)
        {
            Vector3[] pts = new Vector3[count];
            // Only the outer skin is grown, by the wall thickness on each side, and width and
            // height are floored at 1 mm. The inner ring uses the section unchanged.
            double wall = outer ? s.EffectiveWall : 0d;
            IntakeSection outline = s;
            if (outer)
            {
                outline = s.Clone();
                outline.Width = Math.Max(s.Width + 2d * wall, 0.001);
                outline.Height = Math.Max(s.Height + 2d * wall, 0.001);
            }
            for (int i = 0; i < count; i++)
            {
                double ang = 2 * Math.PI * i / count;
                double ox, oy;
                outline.OutlinePoint(ang, out ox, out oy);
                double shift = s.AxialShift(ox, oy);
                // Section offsets are placed with OffsetZ on mesh x and OffsetY on mesh z, and the
                // axial station X plus AxialShift goes on mesh y, before MirrorToPartSpace.
                pts[i] = new Vector3((float)(s.OffsetZ + ox), (float)(s.X + shift), (float)(s.OffsetY + oy));
            }
            return pts;
        }

        private static bool RingIsCcw(Vector3[] ring)
        {
            // A ring with fewer than three points is treated as counter-clockwise.
            if (ring == null || ring.Length < 3) return true;
            double area = 0d;
            for (int i = 0; i < ring.Length; i++)
            {
                Vector3 p0 = ring[i];
                Vector3 p1 = ring[(i + 1) % ring.Length];
                // Shoelace sum in the x–z plane. A non-negative signed area counts as
                // counter-clockwise.
                area += (double)p0.x * (double)p1.z - (double)p1.x * (double)p0.z;
            }
            return area >= 0d;
        }

        private static void Loft(MeshAcc acc, List<IntakeSection> rings, bool outer, int submesh, bool inward, bool flip)
        {
            if (rings == null || rings.Count < 2) return;
            int ringCount = rings.Count;
            int cols = ProfileSegments;
            Vector3[][] pts = new Vector3[ringCount][];
            for (int r = 0; r < ringCount; r++)
                pts[r] = RingPoints(rings[r], outer, cols);
            // Orientation is taken from the first ring only, and all rings are assumed to share
            // it.
            bool ccw = RingIsCcw(pts[0]);
            Vector3[][] normals = new Vector3[ringCount][];
            for (int r = 0; r < ringCount; r++)
                normals[r] = new Vector3[cols];
            for (int r = 0; r < ringCount; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    int next = (c + 1) % cols;
                    int prev = (c + cols - 1) % cols;
                    // The along-axis tangent uses the neighbouring rings, one-sided at the first
                    // and last ring. Crossing it with the around-ring tangent gives a surface
                    // normal.
                    Vector3 along = pts[Math.Min(r + 1, ringCount - 1)][c] - pts[Math.Max(r - 1, 0)][c];
                    Vector3 n = Vector3.Cross(pts[r][next] - pts[r][prev], along);
                    // Normals are negated for clockwise rings, so they point the same way
                    // whichever direction OutlinePoint traces. A degenerate normal falls back to
                    // +z.
                    if (!ccw) n = -n;
                    if (n.sqrMagnitude < 1e-12f) n = new Vector3(0f, 0f, 1f);
                    normals[r][c] = n.normalized;
                }
            }
            int start = acc.V.Count;
            float perimeter = 0f;
            for (int r = 0; r < ringCount; r++)
                perimeter += (float)rings[r].Perimeter;
            // U spans the average ring perimeter in world units, floored at 0.01 m, and V is the
            // axial distance from the first ring. Texture density then matches the revolved parts.
            perimeter = Mathf.Max(perimeter / ringCount, 0.01f);
            for (int r = 0; r < ringCount; r++)
            {
                float v = (float)((rings[r].X - rings[0].X) / UvWorldSize);
                for (int c = 0; c < cols; c++)
                {
                    acc.V.Add(pts[r][c]);
                    acc.N.Add(inward ? -normals[r][c] : normals[r][c]);
                    acc.Uv.Add(new Vector2((float)c / (float)cols * (perimeter / UvWorldSize), v));
                }
            }
            List<int> tris = acc.Subs[submesh];
            // Each of inward, flip and a clockwise ring reverses winding once. Inward with no flip
            // on a counter-clockwise ring reverses, and inward plus flip does not.
            bool reverse = inward ^ flip ^ !ccw;
            for (int r = 0; r < ringCount - 1; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    int next = (c + 1) % cols;
                    int i0 = start + r * cols + c;
                    int i1 = start + r * cols + next;
                    int i2 = start + (r + 1) * cols + c;
                    int i3 = start + (r + 1) * cols + next;
                    if (!reverse)
                    {
                        tris.Add(i0); tris.Add(i2); tris.Add(i3);
                        tris.Add(i0); tris.Add(i3); tris.Add(i1);
                    }
                    else
                    {
                        tris.Add(i0); tris.Add(i3); tris.Add(i2);
                        tris.Add(i0); tris.Add(i1); tris.Add(i3);
                    }
                }
            }
        }

        // 唇口：从内壁绕四分之一圆弧翻到外壁厚度。
        private static void Lip(MeshAcc acc, List<IntakeSection> rings, bool flip)
        {
            if (rings == null || rings.Count == 0) return;
            IntakeSection front = rings[0];
            double wall = front.EffectiveWall;
            int cols = ProfileSegments;
            Vector3[][] pts = new Vector3[5][];
            for (int k = 0; k <= 4; k++)
            {
                // Five rings trace a quarter arc. Ring 0 equals the front inner section, and ring
                // 4 is grown by the full wall on each side and moved to X − wall, which
                // MirrorToPartSpace turns into a larger part y.
                double ang = k / 4d * Math.PI * 0.5;
                IntakeSection ring = front.Clone();
                double grow = wall * Math.Sin(ang);
                ring.Width = Math.Max(front.Width + 2d * grow, 0.001);
                ring.Height = Math.Max(front.Height + 2d * grow, 0.001);
                // At mid-arc (k = 2, 45°) the ring is grown by 0.707 wall and moved back by 0.293
                // wall.
                ring.X = front.X - wall * (1d - Math.Cos(ang));
                pts[k] = RingPoints(ring, false, cols);
            }
            int start = acc.V.Count;
            for (int k = 0; k <= 4; k++)
            {
                for (int c = 0; c < cols; c++)
                {
                    int next = (c + 1) % cols;
                    int prev = (c + cols - 1) % cols;
                    Vector3 along = pts[Math.Min(k + 1, 4)][c] - pts[Math.Max(k - 1, 0)][c];
                    Vector3 n = Vector3.Cross(pts[k][next] - pts[k][prev], along);
                    // Lip normals are not oriented by ring direction the way Loft's are. A
                    // degenerate one falls back to +Y.
                    if (n.sqrMagnitude < 1e-12f) n = new Vector3(0f, 1f, 0f);
                    acc.V.Add(pts[k][c]);
                    acc.N.Add(n.normalized);
                    acc.Uv.Add(new Vector2((float)c / (float)cols, k / 4f));
                }
            }
            List<int> tris = acc.Subs[4];
            for (int k = 0; k < 4; k++)
            {
                for (int c = 0; c < cols; c++)
                {
                    int next = (c + 1) % cols;
                    int i0 = start + k * cols + c;
                    int i1 = start + k * cols + next;
                    int i2 = start + (k + 1) * cols + c;
                    int i3 = start + (k + 1) * cols + next;
                    if (!flip)
                    {
                        tris.Add(i0); tris.Add(i2); tris.Add(i3);
                        tris.Add(i0); tris.Add(i3); tris.Add(i1);
                    }
                    else
                    {
                        tris.Add(i0); tris.Add(i3); tris.Add(i2);
                        tris.Add(i0); tris.Add(i1); tris.Add(i3);
                    }
                }
            }
        }

        // 尾端封环：内壁到外壁之间的一圈平面。
        private static void Cap(MeshAcc acc, List<IntakeSection> rings, bool flip)
        {
            if (rings == null || rings.Count == 0) return;
            IntakeSection back = rings[rings.Count - 1];
            int cols = ProfileSegments;
            // The cap closes the gap between the inner wall and the outer skin at the last sampled
            // ring. Inner and outer vertices are interleaved: inner at 2c, outer at 2c + 1.
            Vector3[] innerPts = RingPoints(back, false, cols);
            Vector3[] outerPts = RingPoints(back, true, cols);
            int start = acc.V.Count;
            for (int c = 0; c < cols; c++)
            {
                // +Y here is in loft space. MirrorToPartSpace later negates it along with the
                // positions.
                Vector3 n = new Vector3(0f, 1f, 0f);
                acc.V.Add(innerPts[c]);
                acc.N.Add(n);
                acc.Uv.Add(new Vector2((float)c / (float)cols, 0f));
                acc.V.Add(outerPts[c]);
                acc.N.Add(n);
                acc.Uv.Add(new Vector2((float)c / (float)cols, 1f));
            }
            // The cap goes on submesh 0, the outer intake material.
            List<int> tris = acc.Subs[0];
            for (int c = 0; c < cols; c++)
            {
                int next = (c + 1) % cols;
                int i0 = start + c * 2;
                int i1 = start + c * 2 + 1;
                int i2 = start + next * 2;
                int i3 = start + next * 2 + 1;
                if (!flip)
                {
                    tris.Add(i0); tris.Add(i2); tris.Add(i3);
                    tris.Add(i0); tris.Add(i3); tris.Add(i1);
                }
                else
                {
                    tris.Add(i0); tris.Add(i3); tris.Add(i2);
                    tris.Add(i0); tris.Add(i1); tris.Add(i3);
                }
            }
        }

        private static void Spinner(MeshAcc acc, IntakeProfile p, List<IntakeSection> rings, bool flip)
        {
            Profile cone = new Profile();
            // Eleven stations from the spinner tip to its base. Negative radii are clamped to 0,
            // and Profile.Add then lifts them to 0.0005.
            for (int k = 0; k <= 10; k++)
            {
                double x = p.SpinnerTipX + p.SpinnerLength * k / 10d;
                double r = p.SpinnerRadiusAt(x);
                cone.Add((float)x, (float)Math.Max(r, 0d));
            }
            if (cone.Points.Count >= 2) acc.Revolve(cone, ProfileSegments, 1, false, flip);
            double rBase = p.SpinnerRadius;
            // A flat disc closes the spinner base only when its radius exceeds 0.1 mm. It runs
            // from the base radius down to 0.0005 at the same station.
            if (rBase > 0.0001)
            {
                double xBase = p.SpinnerTipX + p.SpinnerLength;
                Profile disc = new Profile();
                disc.Add((float)xBase, (float)rBase);
                disc.Add((float)xBase, 0.0005f);
                acc.Revolve(disc, ProfileSegments, 1, false, flip);
            }
        }

        // 外形节点挂在 host 下，但位置、朝向与零件本身对齐，并抵消 host 的缩放。
        private static void AlignToPart(Transform t, Part part, Transform host)
        {
            t.SetParent(host, false);
            // After this the node's world rotation equals the part's, and the next line puts its
            // world position on the part origin. Meshes in part coordinates therefore line up even
            // when host is offset or rotated.
            t.localRotation = Quaternion.Inverse(host.rotation) * part.transform.rotation;
            t.localPosition = host.InverseTransformPoint(part.transform.position);
            Vector3 scale = host.lossyScale;
            // Host scale is undone with 1/|s|, floored at 1e-4, so a host scale of 2 gives a local
            // scale of 0.5. The absolute value keeps the sign of a mirrored host, so mirroring is
            // not undone.
            t.localScale = new Vector3(
                1f / Mathf.Max(Mathf.Abs(scale.x), 0.0001f),
                1f / Mathf.Max(Mathf.Abs(scale.y), 0.0001f),
                1f / Mathf.Max(Mathf.Abs(scale.z), 0.0001f));
        }

        public static Transform HostFor(Part part)
        {
            if (part == null) return null;
            // Uses the part's "model" child when it exists and the part transform otherwise, so
            // the result is null only for a null part.
            Transform model = part.transform.Find("model");
            return model != null ? model : part.transform;
        }

        public static void RefreshPartMesh(Part part, EngineDesignData design)
        {
            if (part == null || design == null) return;
            try
            {
                Transform host = HostFor(part);
                Mesh mesh = Build(design, false);
                // Same find, adopt and deduplicate sequence as RefreshIntakeMesh, under
                // VisualName.
                Transform existing = host.Find(VisualName);
                if (existing == null)
                {
                    Transform stray = part.transform.Find(VisualName);
                    if (stray != null)
                    {
                        stray.SetParent(host, false);
                        existing = stray;
                    }
                }
                foreach (MeshFilter mf in part.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf != null && mf.gameObject.name == VisualName && (existing == null || mf.transform != existing))
                        UnityEngine.Object.Destroy(mf.gameObject);
                }
                GameObject go;
                if (existing == null)
                {
                    go = new GameObject(VisualName);
                    go.transform.SetParent(host, false);
                    go.AddComponent<MeshFilter>();
                    MeshRenderer mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterials = PickMaterials(part);
                    mr.shadowCastingMode = ShadowCastingMode.On;
                }
                else
                {
                    go = existing.gameObject;
                }
                go.transform.SetParent(host, false);
                AlignToPart(go.transform, part, host);
                MeshFilter filter = go.GetComponent<MeshFilter>();
                if (filter == null) filter = go.AddComponent<MeshFilter>();
                // Only meshes named with VisualName are retired. A stock mesh left on the filter
                // is not passed to MeshRetire.
                if (filter.sharedMesh != null && filter.sharedMesh.name.StartsWith(VisualName))
                    MeshRetire.Retire(filter.sharedMesh);
                filter.sharedMesh = mesh;
                try
                {
                    // Overwrites the group-list name Build gave the mesh with
                    // VisualName#instanceID, which is what OwnsVisual checks.
                    mesh.name = VisualName + "#" + part.GetInstanceID().ToString();
                }
                catch (Exception stampError)
                {
                    StampWarnOnce(stampError);
                }
                MeshRenderer renderer = go.GetComponent<MeshRenderer>();
                if (renderer == null) renderer = go.AddComponent<MeshRenderer>();
                if (renderer.sharedMaterial == null) renderer.sharedMaterials = PickMaterials(part);
                // This must run after the new mesh is assigned. HideOriginals does nothing until
                // HasOurVisual finds a GaldeRo mesh with vertices.
                HideOriginals(part);
                // Thrust placement and petals are refreshed with every body rebuild, so they
                // follow design changes to the nozzle exit. Petals start at an opening of 0.55.
                EnsureThrustTransform(part, design);
                UpdatePetals(part, design, 0.55f);

                // Diagnostic only: logs host placement, vertex and triangle counts and the mesh's
                // y extent for each rebuild.
                Transform parent = go.transform.parent;
                string parentDesc = (parent != null ? parent.name : "(无)")
                    + (parent != null && parent.parent != null ? "<" + parent.parent.name + ">" : "")
                    + string.Format(" 父变换 位移{0} 旋转{1} 缩放{2}｜本节点世界旋转{3}",
                        host.localPosition.ToString("F2"), host.localEulerAngles.ToString("F0"),
                        host.lossyScale.ToString("F2"), go.transform.eulerAngles.ToString("F0"));
                Debug.Log(string.Format("[GaldeRo] 外形 {0}#{1} {2}｜顶点 {3} 三角 {4}｜网格 y {5:F2}~{6:F2}｜零件世界位置 {7:F2}/{8:F2}/{9:F2}｜父节点 {10}",
                    part.partInfo != null ? part.partInfo.name : "?", part.flightID, DescribeSymmetry(part),
                    mesh.vertexCount, mesh.triangles.Length / 3, mesh.bounds.min.y, mesh.bounds.max.y,
                    part.transform.position.x, part.transform.position.y, part.transform.position.z, parentDesc));
            }
            catch (Exception e)
            {
                Debug.LogError("[GaldeRo] 生成外形失败：" + e);
                try
                {
                    ShowOriginals(part);
                }
                catch (Exception e2)
                {
                    Debug.LogError("[GaldeRo] 放回原版模型也失败了：" + e2.Message);
                }
            }
        }

        // 施力点放在喷口出口，forward 指向零件 -Y。
        public static Transform EnsureThrustTransform(Part part, EngineDesignData design)
        {
            if (part == null || design == null) return null;
            Transform host = HostFor(part);
            Transform thrust = host.Find(ThrustTransformName);
            if (thrust == null)
            {
                Transform stray = part.transform.Find(ThrustTransformName);
                if (stray != null)
                {
                    stray.SetParent(host, false);
                    thrust = stray;
                }
            }
            if (thrust == null)
            {
                GameObject go = new GameObject(ThrustTransformName);
                go.transform.SetParent(host, false);
                thrust = go.transform;
            }
            // The thrust point sits on the part axis at the nozzle exit station, in part
            // coordinates.
            thrust.position = part.transform.TransformPoint(new Vector3(0f, NozzleExitY(design), 0f));
            // Rotating +Z onto −Y in part space and then applying the part rotation makes forward
            // point along the part's −Y.
            thrust.rotation = part.transform.rotation * Quaternion.FromToRotation(Vector3.forward, Vector3.down);
            thrust.localScale = Vector3.one;
            Vector3 local = part.transform.InverseTransformDirection(thrust.forward);
            // Warns when forward in part space is not within 0.05 of −Y on y or 0.1 on x and z,
            // for example when the transform was re-parented.
            if (local.y > -0.95f || Mathf.Abs(local.x) > 0.1f || Mathf.Abs(local.z) > 0.1f)
            {
                Debug.LogWarning(string.Format("[GaldeRo] 施力朝向不对：零件坐标 forward={0:F2}/{1:F2}/{2:F2}（应为 0/-1/0），父节点={3}",
                    local.x, local.y, local.z, thrust.parent == null ? "(无)" : thrust.parent.name));
            }
            return thrust;
        }

        public static void SetThrustDirection(Transform t, Vector3 worldForceDir)
        {
            if (t == null) return;
            if (worldForceDir.sqrMagnitude < 1e-08f) return;
            // Forward is set opposite to the world force direction. A force along +Y gives a
            // forward along −Y. Near-zero vectors are ignored.
            t.rotation = Quaternion.FromToRotation(Vector3.forward, -worldForceDir.normalized);
        }

        private static Profile FuelManifoldProfile(Dims m, EngineDesignData d)
        {
            Profile p = new Profile();
            // The manifold ring sits at 54.5% of the core span, just ahead of the combustor
            // station, and rises to 1.028 × the shell radius.
            float y = Mathf.Lerp(m.YCoreStart, m.YAb, 0.545f);
            float r = m.RCore * BurnerShellFactor(d);
            float half = m.L * 0.013f;
            p.Add(y + half, r * 0.999f);
            p.Add(y + half * 0.45f, r * 1.028f);
            p.Add(y - half * 0.45f, r * 1.028f);
            p.Add(y - half, r * 0.999f);
            return p;
        }

        private static void AddFuelNozzles(MeshAcc acc, Dims m, EngineDesignData d, bool flip)
        {
            int count = BurnerCans(d);
            // Non-can combustors get eight injectors. Any count is clamped to 4–18.
            if (count <= 0) count = 8;
            count = Mathf.Clamp(count, 4, 18);
            float y = Mathf.Lerp(m.YCoreStart, m.YAb, 0.545f);
            float r = m.RCore * BurnerShellFactor(d) * 1.028f;
            float len = m.L * 0.02f;
            float half = m.L * 0.006f;
            for (int i = 0; i < count; i++)
            {
                // Injectors are offset half a step from angle 0 and start at the manifold's peak
                // radius, running 2% of length outward.
                float ang = (i + 0.5f) / count * Mathf.PI * 2f;
                Vector3 radial = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                Vector3 side = new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                Vector3 root = new Vector3(radial.x * r, y, radial.z * r);
                Vector3 tip = new Vector3(radial.x * (r + len), y, radial.z * (r + len));
                Vector3 n = radial;
                // Each injector is two crossed quads: one in the tangential plane facing outward,
                // and one in the axial plane facing +Y.
                acc.AddQuad(root - side * half, root + side * half, tip + side * half, tip - side * half, n, n, n, n,
                    Vector2.zero, new Vector2(half * 2f / UvWorldSize, 0f), new Vector2(half * 2f / UvWorldSize, len / UvWorldSize), new Vector2(0f, len / UvWorldSize), SubCold, flip);
                Vector3 up = Vector3.up * half;
                acc.AddQuad(root + up, root - up, tip - up, tip + up, Vector3.up, Vector3.up, Vector3.up, Vector3.up,
                    Vector2.zero, new Vector2(half * 2f / UvWorldSize, 0f), new Vector2(half * 2f / UvWorldSize, len / UvWorldSize), new Vector2(0f, len / UvWorldSize), SubCold, flip);
            }
        }

        private static Profile BypassDuctRing(Dims m)
        {
            Profile p = new Profile();
            // A flat annulus at the bypass exit station, from just inside the bypass radius down
            // to just outside the core.
            p.Add(m.YBypass, m.RBypass * 0.985f);
            p.Add(m.YBypass, m.RCore * 1.02f);
            return p;
        }

        private static Profile NacelleBandProfile(Dims m)
        {
            Profile p = new Profile();
            // The band sits 62% of the way from the inlet toward the fan, or toward the exit when
            // there is no fan. Its radius is interpolated the same way from the nacelle radius
            // toward the fan-station radius NacelleProfile uses.
            float y = Mathf.Lerp(m.YIn, m.HasFan ? m.YFan : m.YOut, 0.62f);
            float r = Mathf.Lerp(m.RNac, m.HasFan ? m.RFan * 1.045f : m.RCore * 1.1f, 0.62f);
            float half = m.L * 0.01f;
            p.Add(y + half, r * 0.995f);
            p.Add(y + half * 0.74f, r * 1.01f);
            p.Add(y + half * 0.3f, r * 1.01f);
            p.Add(y + half * 0.2f, r * 1.028f);
            p.Add(y - half * 0.2f, r * 1.028f);
            p.Add(y - half * 0.3f, r * 1.01f);
            p.Add(y - half * 0.74f, r * 1.01f);
            p.Add(y - half, r * 0.995f);
            return p;
        }

        private static float CoreSplitY(Dims m)
        {
            // The combustor station (60%). The core is split here into cold and hot submeshes, and
            // CasingJointProfile puts its ring here.
            return Mathf.Lerp(m.YCoreStart, m.YAb, 0.6f);
        }

        // 在轴向 y 处把轮廓切成前后两段；切不开时 front = 原轮廓，rear = null。
        private static void SplitProfile(Profile src, float y, out Profile front, out Profile rear)
        {
            front = new Profile();
            rear = new Profile();
            if (src == null || src.Points.Count < 2)
            {
                front = src;
                rear = null;
                return;
            }
            // Once the crossing is found, every later point goes to rear unchanged. Only the first
            // crossing splits the profile.
            bool split = false;
            for (int i = 0; i < src.Points.Count; i++)
            {
                Vector2 pt = src.Points[i];
                if (split)
                {
                    rear.Add(pt.x, pt.y);
                    continue;
                }
                front.Add(pt.x, pt.y);
                if (i == 0) continue;
                Vector2 prev = src.Points[i - 1];
                // A crossing is a change in whether x is strictly greater than y, so a point
                // exactly at y counts as not past it.
                if ((prev.x > y) != (pt.x > y))
                {
                    // The interpolated point is added to both halves, so the two pieces meet
                    // without a gap.
                    float t = Mathf.Approximately(pt.x, prev.x) ? 0f : (y - prev.x) / (pt.x - prev.x);
                    float r = Mathf.Lerp(prev.y, pt.y, t);
                    front.Add(y, r);
                    rear.Add(y, r);
                    rear.Add(pt.x, pt.y);
                    split = true;
                }
            }
            // With no crossing, or a half left with fewer than two points, the caller gets the
            // original profile and a null rear, and Build then adds only one core group.
            if (!split || front.Points.Count < 2 || rear.Points.Count < 2)
            {
                front = src;
                rear = null;
                return;
            }
            // The front keeps the source's start cap and the rear its end cap, so the seam itself
            // carries no cap.
            front.CapStart = src.CapStart;
            front.CapEnd = false;
            rear.CapStart = false;
            rear.CapEnd = src.CapEnd;
        }

        private static float CoreTailR(Dims m)
        {
            // Radius where the core outline ends at YAb, taken straight from the geometry
            // stations.
            return m.RTail;
        }

        private static Profile CoreProfile(Dims m, EngineDesignData d)
        {
            Profile p = new Profile();
            // With a fan the core front tucks in to 96% of RCore. Without one it starts at 92% of
            // the inlet radius so it meets the intake.
            float rFront = m.HasFan ? m.RCore * 0.96f : m.RIn * 0.92f;
            p.Add(m.YCoreStart, rFront);
            p.Add(m.YCoreStart - m.L * 0.05f, m.RCore);
            float yComp = Mathf.Lerp(m.YCoreStart, m.YAb, 0.45f);
            p.Add(yComp, m.RCore * 0.97f);
            float yBurner = Mathf.Lerp(m.YCoreStart, m.YAb, 0.6f);
            p.Add(yBurner, m.RCore * BurnerShellFactor(d));
            float yTurb = Mathf.Lerp(m.YCoreStart, m.YAb, 0.8f);
            p.Add(yTurb, m.RCore * 1.01f);
            // Stations run front to back at 0%, 5% of L, 45%, 60%, 80% and 100% of the core span.
            // The 60% point carries the combustor bulge.
            p.Add(m.YAb, CoreTailR(m));
            return p;
        }

        private static float AbRadius(Dims m, EngineDesignData d)
        {
            // Afterburner barrel radius is 1.2 RCore for Ring, 1.14 for SprayRing, and 1.12 for
            // other kinds or when no afterburner data exists.
            if (d == null || d.Afterburner == null) return m.RCore * 1.12f;
            switch (d.Afterburner.Kind)
            {
                case AfterburnerKind.Ring: return m.RCore * 1.2f;
                case AfterburnerKind.SprayRing: return m.RCore * 1.14f;
                default: return m.RCore * 1.12f;
            }
        }

        private static Profile AbDuctProfile(Dims m, EngineDesignData d)
        {
            Profile p = new Profile();
            float r = AbRadius(m, d);
            // The barrel starts at 1.06 RCore at YAb, reaches full radius within 16% of AbLen, and
            // ends at 1.05 RNoz at YNoz, the same start radius NozzleProfile uses with an
            // afterburner.
            p.Add(m.YAb, m.RCore * 1.06f);
            p.Add(m.YAb - m.AbLen * 0.16f, r);
            p.Add(m.YNoz + m.AbLen * 0.12f, r * 1.01f);
            p.Add(m.YNoz, m.RNoz * 1.05f);
            return p;
        }

        private static void AddAbFlameHolders(List<Profile> into, Dims m, EngineDesignData d)
        {
            // No holders without an afterburner or with a zero-length one.
            if (d == null || !m.HasAb || m.AbLen <= 0f) return;
            float r = AbRadius(m, d) * 0.8f;
            float half = m.AbLen * 0.03f;
            for (int k = 0; k < 3; k++)
            {
                // The same 26/42/58% stations as the cutaway holders.
                float y = m.YAb - m.AbLen * (0.26f + 0.16f * k);
                Profile p = new Profile();
                p.Add(y + half, r * 0.94f);
                p.Add(y + half * 0.5f, r);
                p.Add(y - half * 0.5f, r);
                p.Add(y - half, r * 0.94f);
                into.Add(p);
            }
        }

        public static float BurnerShellFactor(EngineDesignData d)
        {
            // Combustor bulge factors: Can 1.13, Cannular 1.08, ShortAnnular 0.97, others 1. Core,
            // manifold, injectors and igniters all scale from this.
            if (d == null || d.Burner == null) return 1f;
            switch (d.Burner.Kind)
            {
                case BurnerKind.Can: return 1.13f;
                case BurnerKind.Cannular: return 1.08f;
                case BurnerKind.ShortAnnular: return 0.97f;
                default: return 1f;
            }
        }

        private static Profile NozzleShroudProfile(Dims m, EngineDesignData d)
        {
            Profile p = new Profile();
            // The shroud collar wraps the nozzle start, at the afterburner exit radius when there
            // is one and otherwise at the core tail radius.
            float r = m.HasAb ? m.RNoz * 1.05f : CoreTailR(m);
            float y = m.YNoz;
            p.Add(y + m.L * 0.03f, r * 1.005f);
            p.Add(y + m.L * 0.012f, r * 1.055f);
            // The outline peaks at 1.085 r just aft of YNoz and then comes back forward to 1.03 r,
            // forming a short turned-over lip.
            p.Add(y - m.L * 0.004f, r * 1.085f);
            p.Add(y - m.L * 0.01f, r * 1.075f);
            p.Add(y - m.L * 0.002f, r * 1.03f);
            return p;
        }

        private static Profile NozzleProfile(Dims m, EngineDesignData d)
        {
            Profile p = new Profile();
            float y = m.YNoz;
            // The nozzle throat is 94% of RNoz, shared with NozzleExitR.
            float rThroat = m.RNoz * 0.94f;
            float rStart = m.HasAb ? m.RNoz * 1.05f : CoreTailR(m);
            p.Add(y, rStart);
            p.Add(y - m.L * 0.001f, rStart * 0.995f);
            // Variable and converging-diverging nozzles narrow to the throat at 55% of the way to
            // the exit and then open to the exit radius.
            if (d.Nozzle == NozzleKind.ConvergingDiverging || d.Nozzle == NozzleKind.Variable)
            {
                p.Add(Mathf.Lerp(y, m.YOut, 0.55f), rThroat);
                float rExit = NozzleExitR(m, d);
                p.Add(m.YOut + m.L * 0.01f, rExit / 1.01f);
                p.Add(m.YOut, rExit);
            }
            else
            {
                // Fixed nozzles hold the throat radius to 1% of length ahead of the exit and
                // finish at 99% of it.
                p.Add(m.YOut + m.L * 0.01f, rThroat);
                p.Add(m.YOut, rThroat * 0.99f);
            }
            return p;
        }

        private static float NozzleExitR(Dims m, EngineDesignData d)
        {
            float rThroat = m.RNoz * 0.94f;
            // Exit radius relative to the throat: C-D 1.22, Variable 1.02, others 0.99. With RNoz
            // 0.25 the throat is 0.235 and the exit is about 0.287, 0.240 or 0.233.
            if (d.Nozzle == NozzleKind.ConvergingDiverging) return rThroat * 1.22f;
            if (d.Nozzle == NozzleKind.Variable) return rThroat * 1.02f;
            return rThroat * 0.99f;
        }

        private static Profile NozzleInnerProfile(Dims m, EngineDesignData d)
        {
            Profile p = new Profile();
            float rExit = NozzleExitR(m, d);
            // With an afterburner the inner wall starts at the smaller of 0.92 AbRadius and 1.02
            // RNoz. Without one it starts at 0.56 RCore.
            float rIn = m.HasAb ? Mathf.Min(AbRadius(m, d) * 0.92f, m.RNoz * 1.02f) : m.RCore * 0.56f;
            float y = m.YAb;
            // The first two points form a disc at YAb from near the axis outward, closing the
            // front of the inner duct.
            p.Add(y, 0.012f);
            p.Add(y, rIn * 0.96f);
            p.Add(m.YNoz, rIn);
            p.Add(m.YNoz - m.L * 0.02f, Mathf.Lerp(rIn, rExit, 0.35f));
            p.Add(m.YOut + m.L * 0.03f, Mathf.Lerp(rIn, rExit, 0.78f));
            p.Add(m.YOut, rExit * 0.985f);
            return p;
        }

        private static void AddTurbineRings(List<Profile> into, Dims m, EngineDesignData d)
        {
            if (d == null) return;
            // Turbine rings sit at 74%, 84% and 93% of the core span. Each later turbine bulges
            // further out (1.045, 1.065, 1.095 RCore).
            if (d.Hpt != null && d.Hpt.Stages > 0)
                AddTurbineRow(into, m, Mathf.Lerp(m.YCoreStart, m.YAb, 0.74f), d.Hpt, 1.045f, 0.019f);
            if (m.HasIpt && d.Ipt != null && d.Ipt.Stages > 0)
                AddTurbineRow(into, m, Mathf.Lerp(m.YCoreStart, m.YAb, 0.84f), d.Ipt, 1.065f, 0.017f);
            if (d.Lpt != null && d.Lpt.Stages > 0)
                AddTurbineRow(into, m, Mathf.Lerp(m.YCoreStart, m.YAb, 0.93f), d.Lpt, 1.095f, 0.021f);
        }

        private static void AddTurbineRow(List<Profile> into, Dims m, float yCenter, TurbineSpec spec, float bump, float half)
        {
            // At least one and at most four rings are drawn per turbine, whatever the stage count.
            int stages = Mathf.Clamp(spec.Stages, 1, 4);
            // half is in metres, not a fraction of length. 0.019 gives a pitch of 0.0447 m, so two
            // stages sit about ±0.022 m around yCenter.
            float pitch = half * 2.35f;
            float yFirst = yCenter + pitch * (stages - 1) * 0.5f;
            for (int k = 0; k < stages; k++)
            {
                float y = yFirst - pitch * k;
                // Edited stage tips scale the ring peak by TipOf(k) / TipDiameter clamped to
                // 0.7–1.35.
                float scale = spec.HasStageEdit() ? (float)(spec.TipOf(k) / Math.Max(1e-06, spec.TipDiameter)) : 1f;
                scale = Mathf.Clamp(scale, 0.7f, 1.35f);
                float rBase = m.RCore * 0.99f;
                // A single-stage turbine gets an extra 2% bulge.
                float rPeak = m.RCore * bump * (stages > 1 ? 1f : 1.02f) * scale;
                Profile p = new Profile();
                p.Add(y + half, rBase);
                p.Add(y + half * 0.45f, rPeak);
                p.Add(y - half * 0.45f, rPeak);
                p.Add(y - half, rBase);
                into.Add(p);
            }
        }

        private static Profile SpinnerProfile(Dims m, EngineDesignData d)
        {
            Profile p = new Profile();
            float rHub = m.RFan * Mathf.Clamp((float)d.Fan.HubTipRatio, 0.2f, 0.75f);
            // The spinner runs from a 5 mm tip 7.5% of length ahead of the fan to the fan hub
            // radius just ahead of it. CapEnd is cleared for this profile.
            p.Add(m.YFan + m.L * 0.075f, 0.005f);
            p.Add(m.YFan + m.L * 0.04f, rHub * 0.55f);
            p.Add(m.YFan + m.L * 0.004f, rHub);
            p.CapEnd = false;
            return p;
        }

        private static Profile TailConeProfile(Dims m, EngineDesignData d)
        {
            Profile p = new Profile();
            // With an afterburner the cone ends at YAb and sits ahead of the barrel, closed by a
            // vertical drop to 0.02 m.
            if (m.HasAb)
            {
                p.Add(m.YAb + m.AbLen * 0.3f, m.RCore * 0.58f);
                p.Add(m.YAb + m.AbLen * 0.1f, m.RCore * 0.4f);
                p.Add(m.YAb, m.RCore * 0.26f);
                p.Add(m.YAb, 0.02f);
                return p;
            }
            // Without one the cone extends 1.8% of length past the nozzle exit. TailConeTipY
            // returns this same last station.
            p.Add(m.YOut + m.L * 0.21f, m.RCore * 0.54f);
            p.Add(m.YOut + m.L * 0.12f, m.RCore * 0.4f);
            p.Add(m.YOut, m.RCore * 0.13f);
            p.Add(m.YOut - m.L * 0.018f, 0.012f);
            return p;
        }

        private static void StampWarnOnce(Exception e)
        {
            // Logs at most once per session. Later stamp failures are silent.
            if (_stampWarned) return;
            _stampWarned = true;
            Debug.LogWarning("[GaldeRo] 网格归属章没打上：" + e.GetType().Name + "：" + e.Message + "——ALT 复制/对称出来的件可能共用原件的网格（表现为整件透明）");
        }

        public static int TakeWindingFixes()
        {
            // Reads the static counter and resets it. DescribeDetails calls it once to discard
            // earlier counts and again to read those from its own build.
            int fixes = WindingFixes;
            WindingFixes = 0;
            return fixes;
        }

        private static Dims Measure(EngineDesignData d)
        {
            // Each call recomputes EngineGeometry.Of and narrows its doubles to floats, so the
            // public helpers below each pay for a fresh measurement.
            EngineStations s = EngineGeometry.Of(d);
            return new Dims
            {
                L = (float)s.L,
                YIn = (float)s.YIn,
                YOut = (float)s.YOut,
                RFan = (float)s.RFan,
                RCore = (float)s.RCore,
                RIn = (float)s.RIn,
                RNac = (float)s.RNac,
                RNoz = (float)s.RNoz,
                RTail = (float)s.RTail,
                YFan = (float)s.YFan,
                YCoreStart = (float)s.YCoreStart,
                YBypass = (float)s.YBypass,
                RBypass = (float)s.RBypass,
                AbLen = (float)s.AbLen,
                YAb = (float)s.YAb,
                YNoz = (float)s.YNoz,
                HasFan = s.HasFan,
                HasAb = s.HasAb,
                HasIpt = s.HasIpt,
                HighBypass = s.HighBypass
            };
        }

        public static float NozzleExitY(EngineDesignData d)
        {
            // The exit station in part coordinates. EnsureThrustTransform places the thrust point
            // here.
            return Measure(d).YOut;
        }

        public static float NozzleExitRadius(EngineDesignData d)
        {
            return NozzleExitR(Measure(d), d);
        }

        public static float PlumeRadius(EngineDesignData d, bool ab)
        {
            if (d == null) return 0f;
            Dims m = Measure(d);
            // Afterburner plumes use the core nozzle exit radius.
            if (ab) return NozzleExitR(m, d);
            // Dry high-bypass engines use 98% of the bypass exit radius instead of the core
            // nozzle.
            if (m.HighBypass && m.RBypass > 0f) return m.RBypass * 0.98f;
            return NozzleExitR(m, d);
        }

        public static float PlumeRadiusLimited(EngineDesignData d, bool ab, float openFrac)
        {
            float r = PlumeRadius(d, ab);
            // Fixed convergent nozzles, and cases with a null design, return the plume radius
            // unchanged.
            if (d == null || d.Nozzle == NozzleKind.Converging) return r;
            Dims m = Measure(d);
            if (!ab && m.HighBypass) return r;
            float factor = PetalExitFactor(openFrac, NozzleExitR(m, d));
            // The radius only shrinks here. An exit factor of 1 gives 0.94 r, and any factor that
            // makes r × factor × 0.94 larger than r leaves r unchanged.
            return Mathf.Min(r, r * factor * 0.94f);
        }

        public static float IntakeThroatRadius(EngineDesignData d)
        {
            Dims m = Measure(d);
            // A set capture diameter makes the intake geometry's throat win. Otherwise the throat
            // is 96.8% of the inlet radius.
            if (d != null && d.Intake != null && d.Intake.CaptureDiameter > 0d)
                return (float)IntakeGeometry.Of(d).RThroat;
            return m.RIn * 0.968f;
        }

        public static float FanTipRadius(EngineDesignData d)
        {
            Dims m = Measure(d);
            if (!m.HasFan) return 0f;
            // The same 0.962 tip factor the fan blades and fan cutaway use. Engines without a fan
            // return 0.
            return m.RFan * 0.962f;
        }

        public static float AbLengthOf(EngineDesignData d)
        {
            return Measure(d).AbLen;
        }

        public static float NozzleStartY(EngineDesignData d)
        {
            return Measure(d).YNoz;
        }

        public static float TailConeTipY(EngineDesignData d)
        {
            Dims m = Measure(d);
            // Matches the last station of TailConeProfile for each case.
            if (!m.HasAb) return m.YOut - m.L * 0.018f;
            return m.YAb;
        }

        public static int PetalsOf(EngineDesignData d)
        {
            // Petal count comes from NozzleVisual, not from PetalCount in this class.
            return NozzleVisual.CountOf(d);
        }

        public static float PetalExitFactor(float openFrac)
        {
            // Passing rExit = 1 reads the factor for a unit exit radius.
            return PetalExitFactor(openFrac, 1f);
        }

        public static float PetalExitFactor(float openFrac, float rExit)
        {
            return (float)NozzleVisual.ExitFactor(openFrac, rExit);
        }

        // 可调喷口花瓣：每片外皮、内皮、两条侧边和尾缘，可随矢量偏转。
        private static void AddNozzlePetals(MeshAcc acc, Dims m, EngineDesignData d, bool flip, float openFrac, float pitchDeg, float yawDeg)
        {
            if (d.Nozzle == NozzleKind.Converging) return;
            float rExit = NozzleExitR(m, d);
            // Petals hinge 3% of length ahead of the exit, just inside the exit radius, where the
            // actuator rods end.
            float yHinge = m.YOut + m.L * 0.03f;
            float rHinge = rExit * 0.975f;
            int count = PetalsOf(d);
            float len = (float)NozzleVisual.PetalLength(rExit, d.PetalLengthFrac);
            // TiltOf returns degrees and is converted to radians. The tip moves aft by
            // len·cos(tilt) and outward by len·sin(tilt), so a larger tilt flares the petals open.
            float tilt = (float)(NozzleVisual.TiltOf(openFrac) * Math.PI / 180d);
            float yTip = yHinge - len * Mathf.Cos(tilt);
            float rTip = rHinge + len * Mathf.Sin(tilt);
            // Angular step per petal. Fewer than four petals still use a quarter-circle step, so
            // they do not close the ring.
            float step = 2f * Mathf.PI / Mathf.Max(4, count);
            // Each petal covers 86% of its step, leaving a 14% gap. With 16 petals the step is
            // 0.393 rad and the half width 0.169 rad.
            float halfWidth = step * 0.43f;
            // Petal thickness is 1.8% of the exit radius with a 2 mm floor.
            float thick = Mathf.Max(0.002f, rExit * 0.018f);
            for (int n = 0; n < count; n++)
            {
                float mid = step * n;
                float a0 = mid - halfWidth;
                float a1 = mid + halfWidth;
                Vector3[] outerPts = new Vector3[6];
                Vector3[] innerPts = new Vector3[6];
                Vector3[] nrm = new Vector3[6];
                for (int k = 0; k < 3; k++)
                {
                    float t = k / 2f;
                    // The middle station bulges outward by 1.2%; the hinge and tip stations have
                    // none.
                    float bulge = 1f + 0.012f * Mathf.Sin(t * Mathf.PI);
                    float y = Mathf.Lerp(yHinge, yTip, t);
                    float r = Mathf.Lerp(rHinge, rTip, t) * bulge;
                    Vector3 p0 = RingPoint(y, r, a0);
                    Vector3 p1 = RingPoint(y, r, a1);
                    Vector3 nr = new Vector3(Mathf.Cos(mid), -0.1f, Mathf.Sin(mid)).normalized;
                    // Gimballing is applied only beyond 0.01°, rotating points about the hinge
                    // station on the axis and turning the normals with them.
                    if (Mathf.Abs(pitchDeg) > 0.01f || Mathf.Abs(yawDeg) > 0.01f)
                    {
                        p0 = GimbalPoint(p0, yHinge, pitchDeg, yawDeg);
                        p1 = GimbalPoint(p1, yHinge, pitchDeg, yawDeg);
                        nr = GimbalDir(nr, pitchDeg, yawDeg);
                    }
                    outerPts[k * 2] = p0;
                    outerPts[k * 2 + 1] = p1;
                    nrm[k * 2] = nr;
                    nrm[k * 2 + 1] = nr;
                    // The inner skin is offset along the negated outer normal, so after gimballing
                    // it stays parallel to the outer skin.
                    Vector3 inward = -nr;
                    innerPts[k * 2] = p0 + inward * thick;
                    innerPts[k * 2 + 1] = p1 + inward * thick;
                }
                for (int k = 0; k < 2; k++)
                {
                    float t0 = k / 2f;
                    float t1 = (k + 1) / 2f;
                    // U is arc length at the hinge radius and V is the axial station, both in
                    // world units.
                    Vector2 uv0 = new Vector2(a0 * rHinge / UvWorldSize, Mathf.Lerp(yHinge, yTip, t0) / UvWorldSize);
                    Vector2 uv1 = new Vector2(a1 * rHinge / UvWorldSize, Mathf.Lerp(yHinge, yTip, t0) / UvWorldSize);
                    Vector2 uv2 = new Vector2(a1 * rHinge / UvWorldSize, Mathf.Lerp(yHinge, yTip, t1) / UvWorldSize);
                    Vector2 uv3 = new Vector2(a0 * rHinge / UvWorldSize, Mathf.Lerp(yHinge, yTip, t1) / UvWorldSize);
                    acc.AddQuad(outerPts[k * 2], outerPts[k * 2 + 1], outerPts[(k + 1) * 2 + 1], outerPts[(k + 1) * 2],
                        nrm[k * 2], nrm[k * 2 + 1], nrm[(k + 1) * 2 + 1], nrm[(k + 1) * 2], uv0, uv1, uv2, uv3, SubHot, flip);
                    // The inner quad lists its corners in reverse with negated normals so it faces
                    // into the nozzle.
                    acc.AddQuad(innerPts[(k + 1) * 2], innerPts[(k + 1) * 2 + 1], innerPts[k * 2 + 1], innerPts[k * 2],
                        -nrm[(k + 1) * 2], -nrm[(k + 1) * 2 + 1], -nrm[k * 2 + 1], -nrm[k * 2], uv3, uv2, uv1, uv0, SubHot, flip);
                }
                for (int k = 0; k < 2; k++)
                {
                    for (int side = 0; side < 2; side++)
                    {
                        int i0 = k * 2 + side;
                        int i1 = (k + 1) * 2 + side;
                        // Side normals are tangential at each petal edge, facing away from the
                        // petal's centre.
                        Vector3 sn = side == 0
                            ? new Vector3(-Mathf.Sin(a0), 0f, Mathf.Cos(a0))
                            : new Vector3(Mathf.Sin(a1), 0f, -Mathf.Cos(a1));
                        acc.AddQuad(outerPts[i0], innerPts[i0], innerPts[i1], outerPts[i1], sn, sn, sn, sn,
                            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f), SubHot, flip);
                    }
                }
                int tipIndex = 4;
                // The tip normal follows the petal's tilt about its un-gimballed centre angle.
                Vector3 tn = new Vector3(Mathf.Cos(mid) * Mathf.Cos(tilt), -Mathf.Sin(tilt), Mathf.Sin(mid) * Mathf.Cos(tilt)).normalized;
                acc.AddQuad(outerPts[tipIndex], outerPts[tipIndex + 1], innerPts[tipIndex + 1], innerPts[tipIndex], tn, tn, tn, tn,
                    new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f), SubHot, flip);
            }
        }

        private static Vector3 GimbalPoint(Vector3 p, float y0, float pitchDeg, float yawDeg)
        {
            Vector3 pivot = new Vector3(0f, y0, 0f);
            // Rotates a point about the hinge station on the engine axis.
            return pivot + GimbalRot(pitchDeg, yawDeg) * (p - pivot);
        }

        private static Vector3 GimbalDir(Vector3 v, float pitchDeg, float yawDeg)
        {
            return GimbalRot(pitchDeg, yawDeg) * v;
        }

        private static Quaternion GimbalRot(float pitchDeg, float yawDeg)
        {
            // Pitch is a rotation about X and yaw about Z, both negated. Since Y is the engine
            // axis, either one tilts the nozzle off-axis.
            return Quaternion.Euler(-pitchDeg, 0f, -yawDeg);
        }

        public static Mesh BuildPetals(EngineDesignData d, bool flip, float openFrac)
        {
            return BuildPetals(d, flip, openFrac, 0f, 0f);
        }

        public static Mesh BuildPetals(EngineDesignData d, bool flip, float openFrac, float pitchDeg, float yawDeg)
        {
            Dims m = Measure(d);
            MeshAcc acc = new MeshAcc();
            AddNozzlePetals(acc, m, d, flip, openFrac, pitchDeg, yawDeg);
            // ToMesh already names the mesh, and the next line sets the same name again.
            Mesh mesh = acc.ToMesh(PetalsName);
            mesh.name = PetalsName;
            return mesh;
        }

        public static void UpdatePetals(Part part, EngineDesignData d, float openFrac)
        {
            UpdatePetals(part, d, openFrac, 0f, 0f);
        }

        // 花瓣网格只在开度、偏转或设计签名变化时重建。
        public static void UpdatePetals(Part part, EngineDesignData d, float openFrac, float pitchDeg, float yawDeg)
        {
            if (part == null || d == null) return;
            if (d.Nozzle == NozzleKind.Converging) return;
            try
            {
                Transform host = HostFor(part);
                // The petal node is looked for only under host. AlignToPart parents a new one
                // there.
                Transform node = host != null ? host.Find(PetalsName) : null;
                if (node == null)
                {
                    GameObject go = new GameObject(PetalsName);
                    AlignToPart(go.transform, part, host);
                    go.AddComponent<MeshFilter>();
                    MeshRenderer mr = go.AddComponent<MeshRenderer>();
                    Material[] mats = PickMaterials(part);
                    // A new node takes the second (hot) material when the array has one and the
                    // first otherwise, since petals are built on the hot submesh.
                    if (mats != null && mats.Length > 1) mr.sharedMaterial = mats[1];
                    else if (mats != null && mats.Length != 0) mr.sharedMaterial = mats[0];
                    mr.shadowCastingMode = ShadowCastingMode.On;
                    node = go.transform;
                }
                PetalState state = node.GetComponent<PetalState>();
                if (state == null) state = node.gameObject.AddComponent<PetalState>();
                string sig;
                // The signature is recomputed only when a different design object is passed. While
                // the same object comes back, the cached string is reused.
                if (ReferenceEquals(state.Design, d) && !string.IsNullOrEmpty(state.Sig))
                {
                    sig = state.Sig;
                }
                else
                {
                    try
                    {
                        sig = DesignSignature.Of(d);
                    }
                    catch
                    {
                        // A failed signature is stored as an empty string, so rebuilding then
                        // depends only on opening and angles.
                        sig = "";
                    }
                    state.Design = d;
                }
                // Rebuilds only when the opening changes by 0.004 or more, an angle by 0.05° or
                // more, or the signature changes. PetalState's initial values make the first call
                // always rebuild.
                if (Mathf.Abs(state.Open - openFrac) < 0.004f && Mathf.Abs(state.Pitch - pitchDeg) < 0.05f
                    && Mathf.Abs(state.Yaw - yawDeg) < 0.05f && state.Sig == sig)
                    return;
                state.Open = openFrac;
                state.Pitch = pitchDeg;
                state.Yaw = yawDeg;
                state.Sig = sig;
                MeshFilter filter = node.GetComponent<MeshFilter>();
                if (filter == null) filter = node.gameObject.AddComponent<MeshFilter>();
                // The node's previous mesh is retired without a name check.
                if (filter.sharedMesh != null) MeshRetire.Retire(filter.sharedMesh);
                filter.sharedMesh = BuildPetals(d, false, openFrac, pitchDeg, yawDeg);
            }
            catch (Exception e)
            {
                Debug.LogError("[GaldeRo] 花瓣重建失败：" + e);
            }
        }

        private static Vector3 RingPoint(float y, float r, float angle)
        {
            // Angle 0 points along +X, increasing toward +Z, the same convention Revolve uses.
            return new Vector3(r * Mathf.Cos(angle), y, r * Mathf.Sin(angle));
        }

        public static float InletRadius(EngineDesignData d)
        {
            return Measure(d).RIn;
        }

        public static string VisualObjectName
        {
            get { return VisualName; }
        }

        private static void AddCompressorDisks(List<Profile> into, Dims m, EngineDesignData d)
        {
            if (d == null) return;
            // Only centrifugal compressors get impeller disks. Axial stages show as blades and
            // flanges instead.
            int lpc = d.Lpc != null && d.Lpc.Kind == CompressorKind.Centrifugal ? d.Lpc.Stages : 0;
            int hpc = d.Hpc != null && d.Hpc.Kind == CompressorKind.Centrifugal ? d.Hpc.Stages : 0;
            if (lpc <= 0 && hpc <= 0) return;
            // Disk stations are fractions of the span from YCoreStart to YOut (18% and 34%), not
            // of the core span.
            if (lpc > 0) AddDiskRow(into, m, Mathf.Lerp(m.YCoreStart, m.YOut, 0.18f), d.Lpc);
            if (hpc > 0) AddDiskRow(into, m, Mathf.Lerp(m.YCoreStart, m.YOut, 0.34f), d.Hpc);
        }

        private static void AddDiskRow(List<Profile> into, Dims m, float yCenter, CompressorSpec spec)
        {
            int stages = Mathf.Clamp(spec.Stages, 1, 4);
            // Disk half width is 2.6% of length, with rows 2.4 half-widths apart, up to four per
            // compressor.
            float half = m.L * 0.026f;
            float pitch = half * 2.4f;
            float yFirst = yCenter + pitch * (stages - 1) * 0.5f;
            for (int k = 0; k < stages; k++)
            {
                float y = yFirst - pitch * k;
                float scale = spec.HasStageEdit() ? (float)(spec.TipOf(k) / Math.Max(1e-06, spec.TipDiameter)) : 1f;
                scale = Mathf.Clamp(scale, 0.7f, 1.35f);
                float rBase = m.RCore * 0.99f;
                // Multi-stage impellers peak at 1.13 RCore and a single one at 1.16, scaled by an
                // edited tip ratio within 0.7–1.35.
                float rPeak = m.RCore * (stages > 1 ? 1.13f : 1.16f) * scale;
                Profile p = new Profile();
                p.Add(y + half, rBase);
                p.Add(y + half * 0.55f, rPeak);
                p.Add(y - half * 0.55f, rPeak);
                p.Add(y - half, rBase);
                into.Add(p);
            }
        }

        // 按部件分开出网格（诊断用）。
        public static List<Piece> BuildComponents(EngineDesignData d, bool flip = false)
        {
            // Builds the same parts as Build, each as its own mesh, so a per-part triangle count
            // or winding problem can be reported.
            Dims m = Measure(d);
            List<Piece> pieces = new List<Piece>();
            pieces.Add(Single(Loc.T("短舱", "nacelle"), NacelleProfile(m), SubCold, false, flip));
            if (m.HasFan)
                pieces.Add(Single(Loc.T("整流罩", "cowling"), SpinnerProfile(m, d), SubCold, false, flip));
            Profile coreFront, coreRear;
            // The core is split at the combustor as in Build. The aft half is added only when the
            // split succeeded.
            SplitProfile(CoreProfile(m, d), CoreSplitY(m), out coreFront, out coreRear);
            pieces.Add(Single(Loc.T("核心机", "core"), coreFront, SubCold, false, flip));
            if (coreRear != null)
                pieces.Add(Single(Loc.T("核心机后段", "core aft section"), coreRear, SubHot, false, flip));
            pieces.Add(Single(Loc.T("机匣对接箍", "casing joint ring"), CasingJointProfile(m, d), SubCasing, false, flip));
            pieces.Add(Single(Loc.T("机匣箍", "casing band"), NacelleBandProfile(m), SubCasing, false, flip));
            pieces.Add(Single(Loc.T("进气唇口", "intake lip"), IntakeLipProfile(m, d), SubLip, false, flip));
            if (IntakeCenterBodyProfile(m, d).Points.Count >= 2)
                pieces.Add(Single(Loc.T("进气中心锥", "intake centre cone"), IntakeCenterBodyProfile(m, d), SubHot, false, flip));
            if (m.HasFan)
                pieces.Add(SingleQuads(Loc.T("风扇叶片", "fan blades"), acc => AddFanBlades(acc, m, d, flip), SubCold));
            pieces.Add(Single(Loc.T("燃油总管", "fuel manifold"), FuelManifoldProfile(m, d), SubCold, false, flip));
            pieces.Add(SingleQuads(Loc.T("燃油喷嘴", "fuel injectors"), acc => AddFuelNozzles(acc, m, d, flip), SubCold));

            List<Profile> disks = new List<Profile>();
            AddCompressorDisks(disks, m, d);
            foreach (Profile p in disks)
                pieces.Add(Single(Loc.T("离心盘", "centrifugal impeller"), p, SubCold, false, flip));

            List<Profile> turbines = new List<Profile>();
            AddTurbineRings(turbines, m, d);
            foreach (Profile p in turbines)
                pieces.Add(Single(Loc.T("涡轮", "turbine"), p, SubHot, false, flip));

            if (m.HasAb && m.AbLen > 0f)
            {
                pieces.Add(Single(Loc.T("加力筒体", "afterburner barrel"), AbDuctProfile(m, d), SubHot, false, flip));
                List<Profile> holders = new List<Profile>();
                AddAbFlameHolders(holders, m, d);
                foreach (Profile p in holders)
                    pieces.Add(Single(Loc.T("稳焰环", "flame holder ring"), p, SubHot, false, flip));
            }
            pieces.Add(Single(Loc.T("喷口外套", "nozzle shell"), NozzleShroudProfile(m, d), SubHot, false, flip));
            pieces.Add(Single(Loc.T("尾喷管", "exhaust nozzle"), NozzleProfile(m, d), SubHot, false, flip));
            pieces.Add(Single(Loc.T("喷管内壁", "nozzle inner wall"), NozzleInnerProfile(m, d), SubInner, true, flip));
            pieces.Add(Single(Loc.T("排气锥", "exhaust cone"), TailConeProfile(m, d), SubHot, false, flip));
            if (m.HighBypass)
                pieces.Add(Single(Loc.T("外涵出口", "bypass outlet"), BypassDuctRing(m), SubCold, false, flip));

            List<Profile> flanges = DetailFlangeProfiles(m, d);
            if (flanges.Count > 0)
            {
                foreach (Profile p in flanges)
                    pieces.Add(Single(Loc.T("机匣法兰", "casing flange"), p, SubCasing, false, flip));
            }
            // Detail parts appear only at levels that enable them, the same gates Build's detail
            // methods check.
            if (DetailSpec.RotorBlades(d.Detail) > 0 || DetailSpec.TurbineBlades(d.Detail) > 0)
                pieces.Add(SingleQuads(Loc.T("叶片", "blades"), acc => AddBladeDetail(acc, m, d, flip), SubCold));
            if (DetailSpec.Accessories(d.Detail))
                pieces.Add(SingleQuads(Loc.T("附件", "accessories"), acc => AddAccessoryDetail(acc, m, d, flip), SubCold));
            if (DetailSpec.Igniters(d.Detail))
                pieces.Add(SingleQuads(Loc.T("点火器", "igniter"), acc => AddIgniterDetail(acc, m, d, flip), SubHot));
            if (ActuatorCount(d) > 0)
                pieces.Add(SingleQuads(Loc.T("喷口作动筒", "nozzle actuator"), acc => AddNozzleActuators(acc, m, d, flip), SubHot));
            return pieces;
        }

        private static Piece Single(string name, Profile p, int submesh = 0, bool inward = false, bool flip = false)
        {
            MeshAcc acc = new MeshAcc();
            // A null profile is not accepted here. SplitProfile can hand back a null front only
            // when CoreProfile is null, which it is not.
            acc.Revolve(p, Segments, submesh, inward, flip);
            return new Piece { Name = name, Mesh = acc.ToMesh("JF_" + name) };
        }

        private static Piece SingleQuads(string name, Action<MeshAcc> fill, int submesh = 0)
        {
            MeshAcc acc = new MeshAcc();
            // Each part is built independently with a "JF_" name, so it never shares an
            // accumulator with another part.
            fill(acc);
            return new Piece { Name = name, Mesh = acc.ToMesh("JF_" + name) };
        }

        public static string DescribeDetails(EngineDesignData d)
        {
            if (d == null) return "细部：没有设计";
            // Clears the counter first so the count read at the end covers only this build.
            TakeWindingFixes();
            List<Piece> pieces = BuildComponents(d, false);
            Dims m = Measure(d);
            StringBuilder sb = new StringBuilder();
            int total = 0;
            for (int i = 0; i < pieces.Count; i++)
            {
                int tris = pieces[i].Mesh != null ? pieces[i].Mesh.triangles.Length / 3 : 0;
                total += tris;
                if (i > 0) sb.Append(" / ");
                // CountReversed checks the finished mesh, including the back faces ToMesh added.
                int reversed = CountReversed(pieces[i].Mesh);
                sb.Append(pieces[i].Name).Append(" ").Append(tris);
                if (reversed > 0) sb.Append("(反").Append(reversed).Append(")");
            }
            int fanBlades = m.HasFan ? BladesOf(d) : 0;
            // The injector count reported is CanCount clamped to 4–18 when a count is set and the
            // shell factor exceeds 1.05 (Can or Cannular). Otherwise it is 8.
            int injectors = d.Burner != null && d.Burner.CanCount > 0 && BurnerShellFactor(d) > 1.05f
                ? Mathf.Clamp(d.Burner.CanCount, 4, 18) : 8;
            // Format arguments are evaluated after BuildComponents has run, so TakeWindingFixes
            // here returns the corrections made during this build.
            return string.Format("细部：分部件 {0} 个、三角 {1}（出口处掰正绕序 {2} 个）｜风扇叶片 {3} 片｜燃油喷嘴 {4} 根｜{5}",
                pieces.Count, total, TakeWindingFixes(), fanBlades, injectors, sb.ToString());
        }

        public static string DescribeProportions(EngineDesignData d)
        {
            if (d == null) return "比例：没有设计";
            Dims m = Measure(d);
            // The largest diameter is taken over nacelle, fan and core radii.
            float dMax = 2f * Mathf.Max(m.RNac, Mathf.Max(m.RFan, m.RCore));
            // The divisors are floored at 0.01 so a zero-size design gives finite ratios.
            float ld = m.L / Mathf.Max(dMax, 0.01f);
            float coreFrac = m.RCore / Mathf.Max(dMax * 0.5f, 0.01f);
            float abFrac = m.L > 0f ? m.AbLen / m.L : 0f;
            float nozzleFrac = m.RNoz * 2f / Mathf.Max(dMax, 0.01f);
            return string.Format("比例：整机 L/D {0:F2}｜最大外径 {1:F2} m｜核心机/外径 {2:F2}｜喷口/外径 {3:F2}｜加力段占长 {4:P0}｜叶片 {5} 片{6}",
                ld, dMax, coreFrac, nozzleFrac, abFrac, BladesOf(d),
                d.Fan != null && d.Fan.BladeCount > 0 ? "(手动)" : "(自动)");
        }

        // 整机一张网格：所有回转体按组绕竖轴旋转，再叠加叶片、喷嘴和细节。
        public static Mesh Build(EngineDesignData d, bool flip = false)
        {
            Dims m = Measure(d);
            // Three parallel lists, one entry per group: profiles, label and submesh. AddGroup
            // keeps them aligned.
            List<List<Profile>> groups = new List<List<Profile>>();
            List<string> names = new List<string>();
            List<int> subs = new List<int>();
            AddGroup(groups, names, subs, Loc.T("短舱", "nacelle"), SubCold, NacelleProfile(m));
            AddGroup(groups, names, subs, Loc.T("机匣箍", "casing band"), SubCasing, NacelleBandProfile(m));
            AddGroup(groups, names, subs, Loc.T("进气唇口", "intake lip"), SubLip, IntakeLipProfile(m, d));
            if (IntakeCenterBodyProfile(m, d).Points.Count >= 2)
                AddGroup(groups, names, subs, Loc.T("进气中心锥", "intake centre cone"), SubHot, IntakeCenterBodyProfile(m, d));
            if (m.HasFan)
                AddGroup(groups, names, subs, Loc.T("整流罩", "cowling"), SubCold, SpinnerProfile(m, d));
            Profile coreFront, coreRear;
            // Front core stays cold and the aft core goes to the hot submesh. Without a split the
            // whole core is cold.
            SplitProfile(CoreProfile(m, d), CoreSplitY(m), out coreFront, out coreRear);
            AddGroup(groups, names, subs, Loc.T("核心机", "core"), SubCold, coreFront);
            if (coreRear != null)
                AddGroup(groups, names, subs, Loc.T("核心机后段", "core aft section"), SubHot, coreRear);
            AddGroup(groups, names, subs, Loc.T("机匣对接箍", "casing joint ring"), SubCasing, CasingJointProfile(m, d));
            List<Profile> flanges = DetailFlangeProfiles(m, d);
            if (flanges.Count > 0)
                AddGroup(groups, names, subs, Loc.T("机匣法兰", "casing flange"), SubCasing, flanges.ToArray());
            AddGroup(groups, names, subs, Loc.T("燃油总管", "fuel manifold"), SubCold, FuelManifoldProfile(m, d));
            List<Profile> disks = new List<Profile>();
            AddCompressorDisks(disks, m, d);
            if (disks.Count > 0)
                AddGroup(groups, names, subs, Loc.T("离心盘", "centrifugal impeller"), SubCold, disks.ToArray());
            List<Profile> turbines = new List<Profile>();
            AddTurbineRings(turbines, m, d);
            if (turbines.Count > 0)
                AddGroup(groups, names, subs, Loc.T("涡轮", "turbine"), SubHot, turbines.ToArray());
            if (m.HasAb && m.AbLen > 0f)
            {
                AddGroup(groups, names, subs, Loc.T("加力筒体", "afterburner barrel"), SubHot, AbDuctProfile(m, d));
                List<Profile> holders = new List<Profile>();
                AddAbFlameHolders(holders, m, d);
                if (holders.Count > 0)
                    AddGroup(groups, names, subs, Loc.T("稳焰环", "flame holder ring"), SubHot, holders.ToArray());
            }
            AddGroup(groups, names, subs, Loc.T("喷口外套", "nozzle shell"), SubHot, NozzleShroudProfile(m, d));
            AddGroup(groups, names, subs, Loc.T("尾喷管", "exhaust nozzle"), SubHot, NozzleProfile(m, d));
            AddGroup(groups, names, subs, Loc.T("喷管内壁", "nozzle inner wall"), SubInner, NozzleInnerProfile(m, d));
            AddGroup(groups, names, subs, Loc.T("排气锥", "exhaust cone"), SubHot, TailConeProfile(m, d));
            if (m.HighBypass)
                AddGroup(groups, names, subs, Loc.T("外涵出口", "bypass outlet"), SubCold, BypassDuctRing(m));

            MeshAcc acc = new MeshAcc();
            for (int i = 0; i < groups.Count; i++)
            {
                // Inward is chosen by matching the group label, so the label text here must stay
                // identical to the one passed to AddGroup for the nozzle inner wall.
                bool inward = names[i] == Loc.T("喷管内壁", "nozzle inner wall");
                foreach (Profile p in groups[i])
                    acc.Revolve(p, Segments, subs[i], inward, flip);
            }
            // Quad details are appended after all revolved shells, in a fixed order, onto the same
            // accumulator.
            if (m.HasFan) AddFanBlades(acc, m, d, flip);
            AddFuelNozzles(acc, m, d, flip);
            AddBladeDetail(acc, m, d, flip);
            AddNozzleActuators(acc, m, d, flip);
            AddAccessoryDetail(acc, m, d, flip);
            AddIgniterDetail(acc, m, d, flip);
            // ToMesh corrects winding and duplicates every face, so the vertex count here is twice
            // what the shells and details added.
            Mesh mesh = acc.ToMesh(VisualName);
            // The name still starts with VisualName, which RefreshPartMesh's retire check relies
            // on before it stamps the instance ID.
            mesh.name = VisualName + "[" + string.Join("|", names.ToArray()) + "]";
            return mesh;
        }

        public static bool IsMirrored(Part part)
        {
            if (part == null) return false;
            Vector3 s = part.transform.lossyScale;
            // A negative product means an odd number of negative scale axes, which mirrors the
            // part.
            return s.x * s.y * s.z < 0f;
        }

        public static string DescribeSymmetry(Part part)
        {
            if (part == null) return "对称：没有零件";
            Vector3 s = part.transform.lossyScale;
            // The counterpart count excludes the part itself and is 0 when it has no symmetry
            // counterparts.
            int counterparts = part.symmetryCounterparts != null ? part.symmetryCounterparts.Count : 0;
            return string.Format("对称：对手 {0} 台｜lossyScale={1:F2}/{2:F2}/{3:F2}｜镜像={4}",
                counterparts, s.x, s.y, s.z, IsMirrored(part) ? "是" : "否");
        }

        private static void AddGroup(List<List<Profile>> groups, List<string> names, List<int> subs, string name, int submesh, params Profile[] ps)
        {
            // One call adds one entry to each list, all under the same index.
            names.Add(name);
            subs.Add(submesh);
            groups.Add(new List<Profile>(ps));
        }

        // 在边缘向内翻折一段，让薄壳有可见的厚度。
        private static void FoldEdge(Profile p, float yEdge, float rEdge, float depth, float thickness)
        {
            if (depth <= 0f) return;
            // Turns the edge back inward by depth, reducing the radius by the thickness fraction.
            // With rEdge 0.3 and thickness 0.02 the points go to 0.294 and then 0.2952. A depth of
            // zero or less adds nothing.
            p.Add(yEdge + depth * 0.18f, rEdge * (1f - thickness));
            p.Add(yEdge + depth, rEdge * (1f - thickness) * 1.004f);
        }

        private static Profile NacelleProfile(Dims m)
        {
            Profile p = new Profile();
            // The nacelle starts at 1.02 × the inlet radius, with a 2 cm floor, 2.8% of length
            // behind YIn. IntakeLipProfile ends at the same station.
            float rLip = Mathf.Max(m.RIn * 1.02f, 0.02f);
            float rMax = Mathf.Max(m.RNac, rLip);
            p.Add(m.YIn - m.L * 0.028f, rLip);
            p.Add(m.YIn - m.L * 0.055f, rMax);
            p.Add(m.YIn - m.L * 0.062f, rMax * 0.995f);
            p.Add(m.YFan, m.HasFan ? Mathf.Max(m.RFan * 1.045f, rMax * 0.98f) : Mathf.Max(m.RCore * 1.1f, rMax * 0.98f));
            // High-bypass nacelles end at the bypass exit with a folded edge. Other fan engines
            // boat-tail down to 12% of length ahead of the nozzle exit.
            if (m.HighBypass)
            {
                p.Add(m.YFan - m.L * 0.08f, m.RFan * 1.015f);
                p.Add(m.YBypass + m.L * 0.02f, m.RBypass * 1.06f);
                p.Add(m.YBypass, m.RBypass * 1.03f);
                p.Add(m.YBypass - m.L * 0.006f, m.RBypass * 0.985f);
                FoldEdge(p, m.YBypass - m.L * 0.006f, m.RBypass * 0.985f, m.L * 0.055f, 0.02f);
                return p;
            }
            // Low-bypass fan engines narrow to 92% of the fan radius halfway to the exit, then
            // close onto the nozzle.
            if (m.HasFan)
            {
                float yMid = Mathf.Lerp(m.YFan, m.YOut, 0.55f);
                p.Add(yMid, m.RFan * 0.92f);
                float yBoat = m.YOut + m.L * 0.16f;
                float rBoat = Mathf.Max(m.RNoz * 1.1f, m.RCore * 1.03f);
                p.Add(yBoat, rBoat);
                float rFanEdge = Mathf.Max(m.RNoz * 1.04f, m.RCore * 0.99f);
                p.Add(m.YOut + m.L * 0.12f, rFanEdge);
                FoldEdge(p, m.YOut + m.L * 0.12f, rFanEdge, m.L * 0.04f, 0.022f);
                return p;
            }
            // Without a fan the nacelle hugs 1.1 RCore midway and closes onto the nozzle radius.
            // Its folded edge ends short of YOut, where the nozzle takes over.
            p.Add(Mathf.Lerp(m.YFan, m.YOut, 0.5f), m.RCore * 1.1f);
            p.Add(m.YOut + m.L * 0.16f, m.RNoz * 1.06f);
            float rEdge = m.RNoz * 1f;
            p.Add(m.YOut + m.L * 0.12f, rEdge);
            FoldEdge(p, m.YOut + m.L * 0.12f, rEdge, m.L * 0.036f, 0.024f);
            return p;
        }

        private static Profile CasingJointProfile(Dims m, EngineDesignData d)
        {
            float y = CoreSplitY(m);
            // The joint ring sits at the core split station, 3.5% proud of the casing there.
            float r = CasingAt(CoreProfile(m, d), y) * 1.035f;
            Profile p = new Profile();
            float half = m.L * 0.009f;
            p.Add(y + half, r * 0.985f);
            p.Add(y + half * 0.78f, r);
            p.Add(y + half * 0.3f, r);
            // The middle points dip to 0.972 of the ring radius, giving the ring a central groove.
            p.Add(y + half * 0.16f, r * 0.972f);
            p.Add(y - half * 0.16f, r * 0.972f);
            p.Add(y - half * 0.3f, r);
            p.Add(y - half * 0.78f, r);
            p.Add(y - half, r * 0.985f);
            return p;
        }

        private static Profile IntakeLipProfile(Dims m, EngineDesignData d)
        {
            Profile p = new Profile();
            IntakeShape s = IntakeGeometry.Of(d);
            float rCapture = (float)s.RCapture;
            float rThroat = (float)s.RThroat;
            float lip = (float)Math.Max(s.LipRadius, 0.002);
            float y = m.YIn;
            // The lip runs from the throat radius 2.2% of length ahead of YIn, around the capture
            // edge, to the nacelle's starting radius 2.8% of length behind it.
            p.Add(y + m.L * 0.022f, rThroat);
            p.Add(y + m.L * 0.016f, Mathf.Lerp(rThroat, rCapture, 0.45f));
            p.Add(y + m.L * 0.008f + lip * 0.35f, rCapture - lip * 0.15f);
            p.Add(y + m.L * 0.002f, rCapture);
            p.Add(y - m.L * 0.01f - lip * 0.35f, rCapture + lip * 0.85f);
            // Ends no smaller than 1.02 RIn, so it meets NacelleProfile's first point when the lip
            // itself is thin.
            p.Add(y - m.L * 0.028f, Mathf.Max(rCapture + lip * 0.6f, m.RIn * 1.02f));
            return p;
        }

        private static Profile IntakeCenterBodyProfile(Dims m, EngineDesignData d)
        {
            IntakeShape s = IntakeGeometry.Of(d);
            Profile p = new Profile();
            // Returns an empty profile when there is no centre body. Build and BuildComponents add
            // it only with two or more points.
            if (!s.HasCenterBody || s.CenterBody.Count < 2) return p;
            for (int i = 0; i < s.CenterBody.Count; i++)
            {
                float r = (float)s.CenterBody[i].R;
                p.Add((float)s.CenterBody[i].Y, Mathf.Max(r, 0.004f));
            }
            return p;
        }

        public static int BladesOf(EngineDesignData d)
        {
            if (d == null || d.Fan == null) return 0;
            // A manual count is clamped to 6–60.
            if (d.Fan.BladeCount > 0) return Mathf.Clamp(d.Fan.BladeCount, 6, 60);
            // The automatic count is 28 per metre of fan radius, clamped to 12–38. A 1.2 m fan
            // gives 0.6 × 28 = 16.8, rounded to 17 blades.
            return Mathf.Clamp(Mathf.RoundToInt((float)(d.Fan.Diameter * 0.5) * 28f), 12, 38);
        }

        private static void AddFanBlades(MeshAcc acc, Dims m, EngineDesignData d, bool flip)
        {
            if (!m.HasFan) return;
            int count = BladesOf(d);
            // Blades run from 30% to 96.2% of the fan radius.
            float rHub = m.RFan * 0.3f;
            float rTip = m.RFan * 0.962f;
            // The leading edge sits 1% of length ahead of the fan station.
            float yLead = m.YFan + m.L * 0.01f;
            float chord = Mathf.Clamp(m.L * 0.07f, 0.05f, 0.2f);
            float[] spans = { 0f, 0.55f, 1f };
            for (int i = 0; i < count; i++)
            {
                float ang = (i + 0.5f) / count * Mathf.PI * 2f;
                Vector3[] lead = new Vector3[3];
                Vector3[] trail = new Vector3[3];
                for (int k = 0; k < 3; k++)
                {
                    float s = spans[k];
                    float r = Mathf.Lerp(rHub, rTip, s);
                    // Twist falls from 0.4 to 0.14 times chord over radius from hub to tip, with r
                    // floored at 0.05.
                    float twist = Mathf.Lerp(0.4f, 0.14f, s) * chord / Mathf.Max(r, 0.05f);
                    float sweep = chord * (0.08f + 0.4f * s);
                    lead[k] = new Vector3(r * Mathf.Cos(ang + twist), yLead - sweep, r * Mathf.Sin(ang + twist));
                    // The chord shortens by up to 16% toward the tip.
                    trail[k] = new Vector3(r * Mathf.Cos(ang - twist * 0.55f), yLead - sweep - chord * (1f - 0.16f * s), r * Mathf.Sin(ang - twist * 0.55f));
                }
                for (int k = 0; k < 2; k++)
                {
                    // The normal is mostly +Y with a slight outward lean. Blades are single sheets
                    // that ToMesh gives back faces.
                    Vector3 n = new Vector3(Mathf.Cos(ang) * 0.25f, 1f, Mathf.Sin(ang) * 0.25f).normalized;
                    float r0 = Mathf.Lerp(rHub, rTip, spans[k]);
                    float r1 = Mathf.Lerp(rHub, rTip, spans[k + 1]);
                    float u0 = ang * r0 / UvWorldSize;
                    float u1 = ang * r1 / UvWorldSize;
                    acc.AddQuad(lead[k], lead[k + 1], trail[k + 1], trail[k], n, n, n, n,
                        new Vector2(u0, 0f), new Vector2(u1, 0f), new Vector2(u1, chord / UvWorldSize), new Vector2(u0, chord / UvWorldSize), SubCold, flip);
                }
            }
        }

        // 只在自己的外形已经生成时才隐藏原版模型。
        private static void HideOriginals(Part part)
        {
            Transform host = HostFor(part);
            if (host == null) return;
            // A host without a GaldeRo mesh that has vertices is left alone, so a failed or empty
            // build never hides the stock model.
            if (!HasOurVisual(host)) return;
            foreach (MeshRenderer r in host.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null) continue;
                string name = r.gameObject.name;
                // Any object whose name starts with "GaldeRo" is treated as ours. A new visual
                // node named otherwise would be hidden along with the stock model.
                if (name == null || !name.StartsWith("GaldeRo")) r.enabled = false;
            }
        }

        public static void ShowOriginals(Part part)
        {
            Transform host = HostFor(part);
            if (host == null) return;
            foreach (MeshRenderer r in host.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r == null) continue;
                string name = r.gameObject.name;
                // This re-enables every non-GaldeRo renderer under host, including ones switched
                // off elsewhere.
                if (name == null || !name.StartsWith("GaldeRo")) r.enabled = true;
            }
        }

        public static bool HasOurVisual(Transform host)
        {
            if (host == null) return false;
            // Searches inactive children too, so a visual whose object is disabled still counts.
            foreach (MeshFilter mf in host.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                string name = mf.gameObject.name;
                // Only objects named with the GaldeRo prefix and a mesh with at least one vertex
                // count.
                if (name != null && name.StartsWith("GaldeRo") && mf.sharedMesh.vertexCount > 0) return true;
            }
            return false;
        }

        public static bool OwnsVisual(Part part, Transform t, string baseName)
        {
            if (part == null || t == null || baseName == null) return false;
            MeshFilter mf = t.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null || mf.sharedMesh.vertexCount == 0) return false;
            // True only when the mesh name equals the stamp Refresh writes for this exact part. A
            // copy that still shares the original's mesh fails this test.
            return mf.sharedMesh.name == baseName + "#" + part.GetInstanceID().ToString();
        }

        private static Material[] PickMaterials(Part part)
        {
            bool isIntake = false;
            try
            {
                // An exception while finding the intake module is treated as not an intake.
                isIntake = part != null && part.FindModuleImplementing<ModuleGaldeRoIntake>() != null;
            }
            catch (Exception)
            {
                isIntake = false;
            }
            if (isIntake)
            {
                // The intake array is built once, from the first intake part, and shared by every
                // intake after it.
                if (_intakeMats == null)
                {
                    Material outer = BuildSurface(part, "GaldeRo_Intake_Outer", 0.14f);
                    Material inner = BuildSurface(part, "GaldeRo_Intake_Inner", 0.06f);
                    Material lip = BuildSurface(part, "GaldeRo_Lip", 0.55f);
                    // Intake parts get {outer, inner, inner, outer, lip}, a different slot order
                    // from engine parts.
                    _intakeMats = new Material[] { outer, inner, inner, outer, lip };
                    Debug.Log("[GaldeRo] 进气道材质就绪：" + DescribeSurface(part));
                }
                return _intakeMats;
            }
            // The cold material doubles as the "already built" flag for all five engine materials.
            if (_coldMat == null)
            {
                _coldMat = BuildSurface(part, "GaldeRo_Cold", 0.16f);
                _hotMat = BuildSurface(part, "GaldeRo_Hot", 0.1f);
                _innerMat = BuildSurface(part, "GaldeRo_Inner", 0.05f);
                _casingMat = BuildSurface(part, "GaldeRo_Casing", 0.09f);
                _lipMat = BuildSurface(part, "GaldeRo_Lip", 0.55f);
                Debug.Log("[GaldeRo] 材质就绪：" + DescribeSurface(part));
            }
            // The engine array is built once and shared by every engine part.
            if (_engineMats == null)
                _engineMats = new Material[] { _coldMat, _hotMat, _innerMat, _casingMat, _lipMat };
            return _engineMats;
        }

        // 优先 KSP 自带的凹凸高光着色器；零件原版材质用同一着色器时克隆它的属性。
        private static Material BuildSurface(Part part, string baseName, float shininess)
        {
            // Shaders are tried in order Bumped Specular, Bumped, Specular.
            Shader shader = Shader.Find("KSP/Bumped Specular");
            if (shader == null) shader = Shader.Find("KSP/Bumped");
            if (shader == null) shader = Shader.Find("KSP/Specular");
            Material template = null;
            if (part != null)
            {
                // The first model renderer with a material and shader becomes the template.
                foreach (MeshRenderer r in part.FindModelComponents<MeshRenderer>())
                {
                    if (r != null && r.sharedMaterial != null && r.sharedMaterial.shader != null)
                    {
                        template = r.sharedMaterial;
                        break;
                    }
                }
            }
            Material mat;
            // Template properties are copied only when it uses the chosen shader. Otherwise the
            // material starts fresh. With no shader found, the template's own shader is used.
            // Without either, null is returned.
            if (shader != null && template != null && template.shader == shader)
            {
                mat = new Material(shader);
                mat.CopyPropertiesFromMaterial(template);
            }
            else if (shader != null)
            {
                mat = new Material(shader);
            }
            else if (template != null)
            {
                mat = new Material(template.shader);
                mat.CopyPropertiesFromMaterial(template);
            }
            else
            {
                return null;
            }
            // The final name becomes "GaldeRo_" followed by baseName.
            mat.name = "GaldeRo_" + baseName;
            Texture2D tex = LoadTex(baseName, false);
            if (tex != null) mat.mainTexture = tex;
            Texture2D normal = LoadTex(baseName + "_N", true);
            if (normal != null && mat.HasProperty("_BumpMap"))
            {
                mat.SetTexture("_BumpMap", normal);
                mat.EnableKeyword("_NORMALMAP");
            }
            // Colour, emissive, rim, shininess and specular are forced to fixed values, overriding
            // whatever the template carried.
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            if (mat.HasProperty("_Emissive")) mat.SetColor("_Emissive", Color.black);
            if (mat.HasProperty("_RimFalloff")) mat.SetFloat("_RimFalloff", 1f);
            if (mat.HasProperty("_Shininess")) mat.SetFloat("_Shininess", shininess);
            if (mat.HasProperty("_SpecColor")) mat.SetColor("_SpecColor", new Color(0.22f, 0.22f, 0.23f, 1f));
            return mat;
        }

        private static Texture2D LoadTex(string name, bool normalMap)
        {
            try
            {
                // The path is "GaldeRo/Textures/" plus the name. The second argument asks
                // GameDatabase for a normal map. A missing texture or a failed load returns null.
                Texture2D tex = GameDatabase.Instance.GetTexture("GaldeRo/Textures/" + name, normalMap);
                if (tex == null) return null;
                // Repeat wrap is needed because the UVs run well past 1, since they are metres
                // over UvWorldSize.
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 4;
                return tex;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string DescribeWinding(Mesh m)
        {
            if (m == null) return "绕序：没有网格";
            int total, bad;
            // Counts only triangles with measurable area and a non-cancelling normal sum.
            CountWinding(m, out total, out bad);
            return string.Format("绕序：{0} 个三角里 {1} 个与法线反向", total, bad);
        }

        public static int CountReversed(Mesh m)
        {
            int total, bad;
            CountWinding(m, out total, out bad);
            return bad;
        }

        private static void CountWinding(Mesh m, out int total, out int bad)
        {
            total = 0;
            bad = 0;
            if (m == null) return;
            Vector3[] verts = m.vertices;
            Vector3[] normals = m.normals;
            for (int s = 0; s < m.subMeshCount; s++)
            {
                int[] tris = m.GetTriangles(s);
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    // The face normal follows index order, compared here with the sum of the three
                    // vertex normals.
                    Vector3 face = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                    Vector3 avg = normals[tris[i]] + normals[tris[i + 1]] + normals[tris[i + 2]];
                    // Degenerate triangles and triangles whose vertex normals cancel are skipped,
                    // neither counted nor judged.
                    if (!(face.sqrMagnitude < 1e-12f) && !(avg.sqrMagnitude < 1e-12f))
                    {
                        total++;
                        if (Vector3.Dot(face, avg) < 0f) bad++;
                    }
                }
            }
        }

        public static string DescribeMirrorSymmetry(Mesh m)
        {
            if (m == null) return "镜像几何：没有网格";
            Vector3[] v = m.vertices;
            HashSet<long> keys = new HashSet<long>();
            // Positions are quantised to millimetres.
            for (int i = 0; i < v.Length; i++)
                keys.Add(KeyOf(Mathf.RoundToInt(v[i].x * 1000f), Mathf.RoundToInt(v[i].y * 1000f), Mathf.RoundToInt(v[i].z * 1000f)));
            int missing = 0;
            for (int i = 0; i < v.Length; i++)
            {
                int mx = Mathf.RoundToInt(-v[i].x * 1000f);
                int my = Mathf.RoundToInt(v[i].y * 1000f);
                int mz = Mathf.RoundToInt(v[i].z * 1000f);
                bool found = false;
                // The mirror image across x is looked up with a ±1 mm tolerance in each axis, so
                // rounding near a boundary does not count as a miss.
                for (int dx = -1; dx <= 1 && !found; dx++)
                    for (int dy = -1; dy <= 1 && !found; dy++)
                        for (int dz = -1; dz <= 1 && !found; dz++)
                            if (keys.Contains(KeyOf(mx + dx, my + dy, mz + dz))) found = true;
                if (!found) missing++;
            }
            return string.Format("镜像几何：{0} 个顶点里 {1} 个找不到左右对称的同位点（0 = 镜像件不可能位置偏移）", v.Length, missing);
        }

        // 把三坐标量化成一个整数键（分别偏在高位，各自安全）。
        static long KeyOf(int x, int y, int z)
        {
            // Offsetting by 100000 makes coordinates from −100 m upward non-negative. Base 1000003
            // keeps keys distinct while each offset value stays below it, roughly −100 m to +900 m
            // at millimetre scale.
            long bx = x + 100000L, by = y + 100000L, bz = z + 100000L;
            return (bx * 1000003L + by) * 1000003L + bz;
        }

        public static string DescribeCentering(Mesh m, EngineDesignData d)
        {
            if (m == null) return "居中：没有网格";
            // Half the effective length, floored at 0.4 m, for comparison with the mesh's axial
            // extent.
            float halfGrip = Mathf.Max((float)d.EffectiveLength, 0.4f) * 0.5f;
            float meshMinY = m.bounds.min.y;
            float meshMaxY = m.bounds.max.y;
            float offset = (meshMinY + meshMaxY) * 0.5f;
            return string.Format(
                "居中：外形 y {0:F2}~{1:F2}（长 {2:F2}）｜零件原点偏轴 {3:F2} m｜对接点 ±{4:F2}（±½L）",
                meshMinY, meshMaxY, meshMaxY - meshMinY, offset, halfGrip);
        }

        public static string DescribeShader(string shaderName)
        {
            try
            {
                Shader s = Shader.Find(shaderName);
                if (s == null) return "shader探针：" + shaderName + " 不存在";
                // A throwaway material is created only to probe which properties the shader
                // exposes.
                Material m = new Material(s);
                string[] names = { "_MainTex", "_BumpMap", "_Color", "_SpecColor", "_Shininess", "_Emissive", "_RimColor", "_RimFalloff", "_Opacity" };
                string line = "";
                foreach (string n in names)
                {
                    if (!m.HasProperty(n)) line += n + "=无 ";
                    else if (n == "_MainTex" || n == "_BumpMap") line += n + "=贴图 ";
                    else
                    {
                        Color c = m.GetColor(n);
                        line += string.Format("{0}=RGBA({1:F2},{2:F2},{3:F2}) ", n, c.r, c.g, c.b);
                    }
                }
                return "shader探针：" + shaderName + "｜" + line;
            }
            catch (Exception e) { return "shader探针失败：" + shaderName + " " + e.Message; }
        }

        public static string DescribeSurface(Part part = null)
        {
            try
            {
                // Uses the cached cold material when one exists. Otherwise a new one is built just
                // for the report.
                Material m = _coldMat != null ? _coldMat : BuildSurface(part, "GaldeRo_Cold", 0.16f);
                if (m == null) return "材质：没造出来";
                Texture nrm = m.HasProperty("_BumpMap") ? m.GetTexture("_BumpMap") : null;
                string note = (part == null && _coldMat == null) ? "（没有原版材质可克隆，这是退路）" : "";
                Color em = m.HasProperty("_Emissive") ? m.GetColor("_Emissive") : Color.black;
                return string.Format("材质：着色器={0}｜贴图={1}｜法线={2}｜自发光={3}｜环绕={4}{5}",
                    m.shader != null ? m.shader.name : "无",
                    m.mainTexture != null ? m.mainTexture.width + "x" + m.mainTexture.height : "无",
                    nrm != null ? "有" : "无",
                    em,
                    m.mainTexture != null ? m.mainTexture.wrapMode.ToString() : "无",
                    note);
            }
            catch (Exception e) { return "材质：失败 " + e.Message; }
        }

        public static int NozzleActuatorCount(EngineDesignData d)
        {
            return ActuatorCount(d);
        }

        public static string DescribeSubmeshes(Mesh m)
        {
            if (m == null) return "子网格：没有网格";
            // Only the first three submeshes are named; later ones are labelled by index.
            string[] names = { "冷端", "热端", "内壁" };
            int[] counts = new int[m.subMeshCount];
            int total = 0;
            for (int i = 0; i < m.subMeshCount; i++)
            {
                counts[i] = m.GetTriangles(i).Length / 3;
                total += counts[i];
            }
            StringBuilder sb = new StringBuilder("子网格：");
            for (int i = 0; i < counts.Length; i++)
            {
                if (i > 0) sb.Append("｜");
                sb.AppendFormat("{0} {1} 三角（{2:P0}）",
                    i < names.Length ? names[i] : "第" + i.ToString(),
                    counts[i],
                    total > 0 ? (double)counts[i] / (double)total : 0d);
            }
            return sb.ToString();
        }

        public static int SubmeshTriangles(Mesh m, int submesh)
        {
            // An out-of-range submesh index returns 0 instead of throwing.
            if (m == null || submesh < 0 || submesh >= m.subMeshCount) return 0;
            return m.GetTriangles(submesh).Length / 3;
        }

        public static string DescribeMaterials(Part part)
        {
            try
            {
                string cold = TexSize("GaldeRo_Cold");
                string hot = TexSize("GaldeRo_Hot");
                string inner = TexSize("GaldeRo_Inner");
                string casing = TexSize("GaldeRo_Casing");
                string lip = TexSize("GaldeRo_Lip");
                string intakeOuter = TexSize("GaldeRo_Intake_Outer");
                string intakeInner = TexSize("GaldeRo_Intake_Inner");
                // All seven base textures must be loadable for the report to say the set is
                // complete.
                int present = CountPresent("GaldeRo_Cold", "GaldeRo_Hot", "GaldeRo_Inner", "GaldeRo_Casing", "GaldeRo_Lip", "GaldeRo_Intake_Outer", "GaldeRo_Intake_Inner");
                return string.Format("贴图：冷端 {0}｜热端 {1}｜内壁 {2}｜机匣 {3}｜唇口 {4}｜进气道外罩 {5}｜进气道内壁 {6}｜七套齐 {7}｜世界平铺 {8:F2} m",
                    cold, hot, inner, casing, lip, intakeOuter, intakeInner, present == 7 ? "对" : "不对", UvWorldSize);
            }
            catch (Exception e)
            {
                return "贴图：读取失败 " + e.Message;
            }
        }

        private static string TexSize(string baseName)
        {
            try
            {
                Texture tex = GameDatabase.Instance.GetTexture("GaldeRo/Textures/" + baseName, false);
                Texture normal = GameDatabase.Instance.GetTexture("GaldeRo/Textures/" + baseName + "_N", true);
                if (tex == null) return "缺";
                // Shows width and whether a matching "_N" normal map exists. A missing base
                // texture reports as absent even when its normal map exists.
                return string.Format("{0}²{1}", tex.width, normal != null ? " +N" : " 无法线");
            }
            catch (Exception)
            {
                return "缺";
            }
        }

        private static int CountPresent(params string[] names)
        {
            int count = 0;
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    // Load failures count as absent.
                    if (GameDatabase.Instance.GetTexture("GaldeRo/Textures/" + names[i], false) != null) count++;
                }
                catch (Exception)
                {
                }
            }
            return count;
        }

        /// <summary>
        /// A 2D cutaway part: x is the axial station, y the radius.
        /// </summary>
        public sealed class CutawayShape
        {
            public string Name;
            public int Tab;
            public Color32 Fill;
            public string Info;

            /// <summary>
            /// Front is the largest axial value, since the intake end has the larger y. An empty
            /// polygon returns −1e9.
            /// </summary>
            public float YFront
            {
                get
                {
                    float max = -1e+09f;
                    for (int i = 0; i < Poly.Count; i++)
                        if (Poly[i].x > max) max = Poly[i].x;
                    return max;
                }
            }

            public float YBack
            {
                get
                {
                    float min = 1e+09f;
                    for (int i = 0; i < Poly.Count; i++)
                        if (Poly[i].x < min) min = Poly[i].x;
                    return min;
                }
            }

            /// <summary>
            /// An empty polygon reports a radius of 0.
            /// </summary>
            public float RMax
            {
                get
                {
                    float max = 0f;
                    for (int i = 0; i < Poly.Count; i++)
                        if (Poly[i].y > max) max = Poly[i].y;
                    return max;
                }
            }

            public readonly List<Vector2> Poly = new List<Vector2>();
        }

        /// <summary>
        /// A named mesh from BuildComponents, one per engine part.
        /// </summary>
        public sealed class Piece
        {
            public string Name;
            public Mesh Mesh;
        }

        // 回转轮廓：x = 轴向 y，y = 半径。
        public sealed class Profile
        {
            public bool CapStart;
            public bool CapEnd;

            /// <summary>
            /// Returns the profile itself so calls can be chained.
            /// </summary>
            public Profile Add(float y, float r)
            {
                // Radii are floored at 0.5 mm, so no revolved ring collapses onto the axis.
                Points.Add(new Vector2(y, Mathf.Max(r, 0.0005f)));
                return this;
            }

            public readonly List<Vector2> Points = new List<Vector2>();
        }

        /// <summary>
        /// Stored on the petal node to remember the inputs of its last rebuild.
        /// </summary>
        public sealed class PetalState : MonoBehaviour
        {
            public EngineDesignData Design;
            /// <summary>
            /// Out-of-range sentinels so the first comparison in UpdatePetals always fails and
            /// builds the petals.
            /// </summary>
            public float Open = -1f;
            public float Pitch = -999f;
            public float Yaw = -999f;
            public string Sig = "";
        }

        /// <summary>
        /// Accumulates vertices, normals, UVs and per-submesh triangle lists, then turns them into
        /// one Mesh. V, N and Uv are kept parallel by every add method.
        /// </summary>
        private sealed class MeshAcc
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<Vector2> Uv = new List<Vector2>();
            /// <summary>
            /// Five triangle lists, one per Sub constant.
            /// </summary>
            public readonly List<int>[] Subs = { new List<int>(), new List<int>(), new List<int>(), new List<int>(), new List<int>() };

            public void Revolve(Profile p, int segments, int submesh = 0, bool inward = false, bool flip = false)
            {
                int count = p.Points.Count;
                if (count < 2) return;
                int start = V.Count;
                List<int> tris = Subs[submesh];
                // Inward and flip each reverse winding, so passing both cancels out.
                bool reverse = inward ^ flip;
                float[] arc = new float[count];
                // Cumulative arc length along the profile gives V, so texture does not stretch on
                // steep sections.
                for (int i = 1; i < count; i++)
                    arc[i] = arc[i - 1] + Vector2.Distance(p.Points[i - 1], p.Points[i]);
                float sumR = 0f;
                for (int i = 0; i < count; i++)
                    sumR += p.Points[i].y;
                // U spans the circumference of the mean radius, floored at 0.01 m, in world units.
                float circumference = 2f * Mathf.PI * Mathf.Max(sumR / count, 0.01f);
                Vector2[] normals = new Vector2[count];
                for (int i = 0; i < count; i++)
                {
                    Vector2 tangent;
                    if (i == 0) tangent = p.Points[1] - p.Points[0];
                    else if (i == count - 1) tangent = p.Points[count - 1] - p.Points[count - 2];
                    else tangent = p.Points[i + 1] - p.Points[i - 1];
                    // The 2D normal is the tangent rotated by −90°. A profile listed front to back
                    // at constant radius has tangent (−1, 0) and gets normal (0, 1), which points
                    // outward.
                    Vector2 n = new Vector2(tangent.y, -tangent.x);
                    normals[i] = n.sqrMagnitude > 1e-08f ? n.normalized : new Vector2(0f, 1f);
                    if (inward) normals[i] = -normals[i];
                }
                // Each point yields Segments + 1 vertices, with the seam repeated at angle 2π so U
                // reaches its full value.
                for (int i = 0; i < count; i++)
                {
                    Vector2 pt = p.Points[i];
                    float r = pt.y;
                    for (int s = 0; s <= segments; s++)
                    {
                        float ang = (float)s / (float)segments * Mathf.PI * 2f;
                        float cos = Mathf.Cos(ang);
                        float sin = Mathf.Sin(ang);
                        V.Add(new Vector3(r * cos, pt.x, r * sin));
                        Uv.Add(new Vector2((float)s / (float)segments * (circumference / UvWorldSize), arc[i] / UvWorldSize));
                        // The radial part of the 2D normal is swept around the axis and the axial
                        // part becomes y.
                        N.Add(new Vector3(normals[i].y * cos, normals[i].x, normals[i].y * sin));
                    }
                }
                // The quads between consecutive rings reuse the index layout point × (segments +
                // 1) + s.
                for (int i = 0; i < count - 1; i++)
                {
                    for (int s = 0; s < segments; s++)
                    {
                        int i0 = start + i * (segments + 1) + s;
                        int i1 = i0 + 1;
                        int i2 = i0 + (segments + 1);
                        int i3 = i2 + 1;
                        if (!reverse)
                        {
                            tris.Add(i0); tris.Add(i1); tris.Add(i2);
                            tris.Add(i1); tris.Add(i3); tris.Add(i2);
                        }
                        else
                        {
                            tris.Add(i0); tris.Add(i2); tris.Add(i1);
                            tris.Add(i1); tris.Add(i2); tris.Add(i3);
                        }
                    }
                }
            }

            /// <summary>
            /// Adds four new vertices and two triangles, (a, b, c) and (a, c, d). Corners are not
            /// shared with neighbouring quads.
            /// </summary>
            public void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 na, Vector3 nb, Vector3 nc, Vector3 nd,
                Vector2 uva, Vector2 uvb, Vector2 uvc, Vector2 uvd, int submesh, bool flip = false)
            {
                int start = V.Count;
                V.Add(a); V.Add(b); V.Add(c); V.Add(d);
                N.Add(na); N.Add(nb); N.Add(nc); N.Add(nd);
                Uv.Add(uva); Uv.Add(uvb); Uv.Add(uvc); Uv.Add(uvd);
                List<int> tris = Subs[submesh];
                // Flip reverses both triangles. ToMesh still checks them against the given
                // normals.
                if (!flip)
                {
                    tris.Add(start); tris.Add(start + 1); tris.Add(start + 2);
                    tris.Add(start); tris.Add(start + 2); tris.Add(start + 3);
                    return;
                }
                tris.Add(start); tris.Add(start + 2); tris.Add(start + 1);
                tris.Add(start); tris.Add(start + 3); tris.Add(start + 2);
            }

            // 出网格前把与法线反向的三角掰正，再复制一份反面（双面显示）。
            public Mesh ToMesh(string name)
            {
                Mesh mesh = new Mesh();
                mesh.name = name;
                // Any triangle whose index order disagrees with its summed vertex normals has its
                // last two indices swapped, and each swap is counted in WindingFixes.
                for (int s = 0; s < Subs.Length; s++)
                {
                    List<int> tris = Subs[s];
                    for (int i = 0; i + 2 < tris.Count; i += 3)
                    {
                        int i0 = tris[i];
                        int i1 = tris[i + 1];
                        int i2 = tris[i + 2];
                        Vector3 face = Vector3.Cross(V[i1] - V[i0], V[i2] - V[i0]);
                        Vector3 avg = N[i0] + N[i1] + N[i2];
                        // Degenerate triangles are left as they are.
                        if (!(face.sqrMagnitude < 1e-12f) && !(avg.sqrMagnitude < 1e-12f) && Vector3.Dot(face, avg) < 0f)
                        {
                            tris[i + 1] = i2;
                            tris[i + 2] = i1;
                            WindingFixes++;
                        }
                    }
                }
                // Every vertex is duplicated with its normal negated, doubling the vertex count.
                // Because ToMesh changes these lists, a second call would double the geometry
                // again.
                int baseCount = V.Count;
                for (int i = 0; i < baseCount; i++)
                {
                    V.Add(V[i]);
                    N.Add(-N[i]);
                    Uv.Add(Uv[i]);
                }
                // Back faces reuse each triangle with its last two indices swapped, so they agree
                // with the negated normals.
                for (int s = 0; s < Subs.Length; s++)
                {
                    List<int> tris = Subs[s];
                    int n = tris.Count;
                    for (int i = 0; i < n; i += 3)
                    {
                        tris.Add(tris[i] + baseCount);
                        tris.Add(tris[i + 2] + baseCount);
                        tris.Add(tris[i + 1] + baseCount);
                    }
                }
                mesh.SetVertices(V);
                mesh.SetNormals(N);
                mesh.SetUVs(0, Uv);
                // Trailing empty submeshes are dropped, keeping at least one, so a mesh may have
                // fewer than five submeshes and fewer than the renderer has materials.
                int used = Subs.Length;
                while (used > 1 && Subs[used - 1].Count == 0) used--;
                mesh.subMeshCount = used;
                for (int s = 0; s < used; s++)
                    mesh.SetTriangles(Subs[s], s);
                // Tangents are derived from normals and UVs, so this must run after both are set.
                // The bump-mapped shaders need tangents for their normal maps.
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        /// <summary>
        /// Float copy of the EngineGeometry stations. Lengths are in metres, with the intake end at
        /// larger y and the exhaust at smaller y.
        /// </summary>
        internal struct Dims
        {
            public float L;
            public float YIn;
            public float YOut;
            public float RFan;
            public float RCore;
            public float RIn;
            public float RNac;
            public float YFan;
            public float YCoreStart;
            public bool HasFan;
            public bool HasAb;
            public bool HasIpt;
            public float RNoz;
            public float RTail;
            public bool HighBypass;
            public float YBypass;
            public float RBypass;
            public float AbLen;
            public float YAb;
            public float YNoz;
        }
    }
}
