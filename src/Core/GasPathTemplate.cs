/*
 * Turns engine design data into an ordered gas-path template, checks it, and carries the flow
 * state and cross-section geometry used along that path. ForDesign fills Nodes in flow order and
 * then derives Core and Bypass from it, so Find, Validate and Describe only see a useful path
 * after ForDesign has run. GasState holds the total conditions at one station, named through
 * Stations, and can back out static conditions once a flow area is known. Ports projects the same
 * design into FlowPort cross-sections and chains neighbouring ports into PortLinks, whose area
 * ratios are counted against a tolerance. RefreshStamp and RefreshPlan compare three fingerprint
 * strings to decide which layers to rebuild.
 */
using System;
using System.Collections.Generic;

namespace GaldeRo.Core
{
    /// <summary>
    /// 气路模板：引擎从来流到喷管出口，每个部件位置接哪个测站、走哪股流体。
    /// </summary>
    public sealed class GasPathTemplate
    {
        /// <summary>按一台设计现场算这台机器的流路（从来流算到喷管出口）。</summary>
        public static GasPathTemplate ForDesign(EngineDesignData d)
        {
            // A null design yields a template whose three lists are empty. Passing such a template
            // to Validate with a non-null design fails with the empty-template error.
            GasPathTemplate t = new GasPathTemplate();
            if (d == null) return t;
            bool hasFan = d.HasFan;
            // A compressor section counts as present only when its spec is non-null and has at
            // least one stage. A spec with zero stages is left off the path exactly like a missing
            // one.
            bool hasLpc = d.Lpc != null && d.Lpc.Stages > 0;
            bool hasHpc = d.Hpc != null && d.Hpc.Stages > 0;
            // Only a non-null afterburner spec with Enabled set puts a reheat node on the path.
            bool ab = d.Afterburner != null && d.Afterburner.Enabled;

            // Every template built from a design starts with this node, from station 0 to station
            // 1. Validate rejects a path whose first node is not of kind Intake.
            PathNode intake = new PathNode();
            intake.Part = "INTAKE";
            intake.Kind = ComponentKind.Intake;
            intake.InletStation = Stations.Ambient;
            intake.OutletStation = Stations.IntakeExit;
            intake.Flow = FlowRole.Core;
            t.Add(intake);

            // With a fan, four nodes are appended here, in the order FAN, SPLIT, BYPASS_DUCT,
            // BYPASS_NOZZLE, and all of them come before any compressor. Nodes is therefore not a
            // single chain; Core and Bypass are its ordered subsequences.
            if (hasFan)
            {
                // 风扇的出口一半接外涵，一半接核心，所以它的下游是「分流点」而不是一条管道。
                PathNode fan = new PathNode();
                fan.Part = "FAN";
                fan.Kind = ComponentKind.Fan;
                fan.InletStation = Stations.IntakeExit;
                fan.OutletStation = Stations.FanExit;
                // Mixed is not the Bypass role, so the fan also ends up in Core. Its outlet,
                // station 2, is where the core chain continues.
                fan.Flow = FlowRole.Mixed;
                fan.Shaft = d.Fan.Shaft;
                t.Add(fan);

                PathNode split = new PathNode();
                split.Part = "SPLIT";
                split.Kind = ComponentKind.Splitter;
                split.InletStation = Stations.FanExit;
                split.OutletStation = Stations.FanExit;  // 分流点：核心与外涵共用风扇出口总压
                // The splitter is marked Core and is also added to Bypass. That makes it the one
                // node present in both subsequences, and it heads the bypass branch.
                split.Flow = FlowRole.Core;
                t.Add(split);

                PathNode duct = new PathNode();
                duct.Part = "BYPASS_DUCT";
                duct.Kind = ComponentKind.Duct;
                // The bypass duct runs from station 61 to station 61, so it has no station step of
                // its own. It only joins the splitter to the bypass nozzle, which runs from 61 to
                // 62.
                duct.InletStation = Stations.BypassExit;
                duct.OutletStation = Stations.BypassExit;
                duct.Flow = FlowRole.Bypass;
                PathNode byNoz = new PathNode();
                byNoz.Part = "BYPASS_NOZZLE";
                byNoz.Kind = ComponentKind.Nozzle;
                byNoz.InletStation = Stations.BypassExit;
                byNoz.OutletStation = Stations.BypassNozzleExit;
                byNoz.Flow = FlowRole.Bypass;
                t.Add(duct);
                t.Add(byNoz);
                // Bypass lists the branch in flow order. These nodes stay in Nodes and are kept
                // out of Core only by their Bypass role.
                t.Bypass.Add(split);
                t.Bypass.Add(duct);
                t.Bypass.Add(byNoz);
            }

            // The variable from carries the last core outlet station forward, so each next node's
            // inlet equals the previous outlet, which is the continuity Validate checks. Without a
            // fan the chain continues from station 1, for example INTAKE(0-1) → LPC(1-25).
            int from = hasFan ? Stations.FanExit : Stations.IntakeExit;
            if (hasLpc)
            {
                t.Add(new PathNode { Part = "LPC", Kind = ComponentKind.Compressor, InletStation = from, OutletStation = Stations.LpcExit, Flow = FlowRole.Core, Shaft = d.Lpc.Shaft });
                from = Stations.LpcExit;
            }
            // With no LPC, the HPC takes its inlet from the fan exit or the intake exit. With
            // neither compressor, the burner is fed straight from there and Validate reports the
            // missing compressor.
            if (hasHpc)
            {
                t.Add(new PathNode { Part = "HPC", Kind = ComponentKind.Compressor, InletStation = from, OutletStation = Stations.HpcExit, Flow = FlowRole.Core, Shaft = d.Hpc.Shaft });
                from = Stations.HpcExit;
            }

            // The burner node is added whatever the burner spec holds. Its exit temperature is
            // checked only in Validate.
            t.Add(new PathNode { Part = "BURNER", Kind = ComponentKind.Burner, InletStation = from, OutletStation = Stations.BurnerExit, Flow = FlowRole.Core });

            // 涡轮段：有几段就建几段，层叠接下去。
            // 单轴机仍然是一段「HPT」。
            int hp = Stations.BurnerExit;
            // Worked cases: HPT and LPT give HPT 4→45 and LPT 45→5. HPT, IPT and LPT give 4→45,
            // 45→46 and 46→5. A lone HPT runs 4→5. Whenever any turbine is present, the last one
            // present exits at station 5.
            if (d.Hpt != null && d.Hpt.Stages > 0)
            {
                // 后面还有 IPT/LPT 时 HPT 出口记 45；否则直接接涡轮出口 5。
                int next = (d.Ipt != null && d.Ipt.Stages > 0) || (d.Lpt != null && d.Lpt.Stages > 0)
                    ? Stations.HptExit : Stations.TurbineExit;
                t.Add(new PathNode { Part = "HPT", Kind = ComponentKind.Turbine, InletStation = hp, OutletStation = next, Flow = FlowRole.Core, Shaft = d.Hpt.Shaft });
                hp = next;
            }
            if (d.Ipt != null && d.Ipt.Stages > 0)
            {
                // The IPT exits at 46 only when an LPT follows; otherwise it closes the turbine
                // section at station 5. If the HPT is absent, hp is still the burner exit and the
                // IPT starts at station 4.
                int next = d.Lpt != null && d.Lpt.Stages > 0 ? Stations.IptExit : Stations.TurbineExit;
                t.Add(new PathNode { Part = "IPT", Kind = ComponentKind.Turbine, InletStation = hp, OutletStation = next, Flow = FlowRole.Core, Shaft = d.Ipt.Shaft });
                hp = next;
            }
            if (d.Lpt != null && d.Lpt.Stages > 0)
            {
                // The LPT always exits at station 5, from whichever station hp holds: 45, 46, or 4
                // when no higher turbine exists.
                t.Add(new PathNode { Part = "LPT", Kind = ComponentKind.Turbine, InletStation = hp, OutletStation = Stations.TurbineExit, Flow = FlowRole.Core, Shaft = d.Lpt.Shaft });
                hp = Stations.TurbineExit;
            }

            // 加力关掉时它不在流路上，排气直接接主喷管。
            if (ab)
            {
                // The reheat node takes over the current outlet, which is 5, or 4 when no turbine
                // is present, and moves hp on to station 7.
                t.Add(new PathNode { Part = "AFTERBURNER", Kind = ComponentKind.Afterburner, InletStation = hp, OutletStation = Stations.AfterburnerExit, Flow = FlowRole.Core });
                hp = Stations.AfterburnerExit;
            }

            // The main nozzle is the last node appended, running from hp to station 9. The throat
            // station 8 is not used by the template.
            t.Add(new PathNode { Part = "NOZZLE", Kind = ComponentKind.Nozzle, InletStation = hp, OutletStation = Stations.NozzleExit, Flow = FlowRole.Core });
            // 外涵部件不进核心链。
            foreach (PathNode n in t.Nodes)
                if (n.Flow != FlowRole.Bypass) t.Core.Add(n);
            return t;
        }

        /// <summary>
        /// Appends to Nodes only; ForDesign fills Core and Bypass separately.
        /// </summary>
        private void Add(PathNode n)
        {
            Nodes.Add(n);
        }

        /// <summary>
        /// A linear scan that returns the first node whose part name matches while ignoring case,
        /// so "nozzle" finds NOZZLE. It returns null when nothing matches.
        /// </summary>
        public PathNode Find(string part)
        {
            for (int i = 0; i < Nodes.Count; i++)
                if (string.Equals(Nodes[i].Part, part, StringComparison.OrdinalIgnoreCase)) return Nodes[i];
            return null;
        }

        /// <summary>
        /// 校验流路。中文错因写进 errors，提醒写进 warnings；errors 为空表示通过。
        /// </summary>
        public void Validate(EngineDesignData d, List<string> errors, List<string> warnings = null)
        {
            if (errors == null) errors = new List<string>();
            // A missing design or an empty template stops validation after one error, because
            // every later check reads d or Nodes[0].
            if (d == null) { errors.Add(Loc.T("没有设计", "No design")); return; }
            if (Nodes.Count == 0) { errors.Add(Loc.T("气路模板是空的", "The gas path template is empty")); return; }

            // ForDesign puts the intake first for any non-null design, so this check fires only
            // for a Nodes list that was assembled or edited some other way.
            if (Nodes[0].Kind != ComponentKind.Intake)
                errors.Add(string.Format(Loc.T("流路必须以进气道开头（现在第一个部件是 {0}）", "The flow path must start at the intake (the first part is {0})"), Nodes[0].Part));

            PathNode noz = Find("NOZZLE");
            if (noz == null) errors.Add(Loc.T("没有主喷管：这台机器没有出口", "No main nozzle: this engine has no exit"));
            else if (Nodes[Nodes.Count - 1] != noz && Find("NOZZLE").Flow == FlowRole.Core)
            {
                int i = Nodes.IndexOf(noz);
                if (i >= 0 && i < Nodes.Count - 1)
                    errors.Add(string.Format(Loc.T("主喷管后面还接着部件（{0}）：排气已经出去了", "Another part ({0}) is still attached behind the main nozzle: the exhaust has already left"), Nodes[i + 1].Part));
            }

            // 核心流路：每个部件的出口必须等于下一个部件的进口（没有断口）。
            int expect = -1;
            foreach (PathNode n in Core)
            {
                // 分流点只把期望出口设成自己的出口，不参与连续性比较。
                if (n.Kind == ComponentKind.Splitter) { expect = n.OutletStation; continue; }
                if (expect >= 0 && n.InletStation != expect)
                    errors.Add(string.Format(Loc.T("测站不连续：{0} 从 {1} 进，但上一个部件出的是 {2}", "Stations are not continuous: {0} enters at {1} but the previous part leaves at {2}"), n.Part, Stations.Name(n.InletStation), Stations.Name(expect)));
                expect = n.OutletStation;
            }

            // 引擎类型一致性：标成涡扇就必须真的有风扇，反之亦然。
            if (d.Kind == EngineKind.Turbofan && !d.HasFan)
                errors.Add(Loc.T("标成了涡扇但没有风扇（风扇直径必须 > 0）", "Marked as a turbofan but has no fan (the fan diameter must be > 0)"));
            if (d.Kind == EngineKind.Turbojet && d.HasFan)
                errors.Add(Loc.T("标成了涡喷却装了风扇：改 Kind 或者把风扇直径清零", "Marked as a turbojet but a fan is fitted: change Kind or zero the fan diameter"));

            // The compressor and burner checks read the design directly, not the template, so they
            // apply even when Validate is given a template built from a different design.
            bool hasCompressor = (d.Lpc != null && d.Lpc.Stages > 0) || (d.Hpc != null && d.Hpc.Stages > 0);
            if (!hasCompressor) errors.Add(Loc.T("没有任何压气机级：这只是一台冲压发动机", "No compressor stages at all: that is a ramjet"));
            if (d.Burner == null || d.Burner.ExitTemp <= 0) errors.Add(Loc.T("燃烧室没有出口温度：这台机器不烧油", "The burner has no exit temperature: this engine burns no fuel"));

            // 轴的数量与功的连续性：挂在第 N 根轴上的转子必须有涡轮驱动它。
            // 轴号超出整机的轴数只给提醒，按该轴单独处理。
            Dictionary<int, double> load = new Dictionary<int, double>();
            Dictionary<int, bool> driven = new Dictionary<int, bool>();
            // A shaft count below 1 is raised to 1, so with ShaftCount 0 any shaft number above 1
            // draws the out-of-range warning.
            int maxShaft = Math.Max(d.ShaftCount, 1);
            // Shaft numbers below 1 are errors. Numbers above maxShaft only warn, and only when a
            // warnings list was passed. Either way, the rotor or turbine is still recorded on that
            // shaft.
            Action<int, string> noteShaft = (int sh, string part) => {
                if (sh < 1) errors.Add(string.Format(Loc.T("{0} 挂在轴 {1}：轴号必须从 1 开始", "{0} is on shaft {1}: shaft numbers must start at 1"), part, sh));
                else if (sh > maxShaft && warnings != null)
                    warnings.Add(string.Format(Loc.T("{0} 挂在轴 {1}，但整机只设了 {2} 根轴：按第 {1} 根轴单独处理", "{0} is on shaft {1} but the engine declares only {2} shaft(s): it is solved on shaft {1} anyway"), part, sh, maxShaft));
            };
            Action<int, string, double> hang = (int sh, string part, double w) => {
                noteShaft(sh, part);
                // Both statements run on every call: a new key is first created with 0.0, and the
                // entry is then increased by w.
                if (!load.ContainsKey(sh)) load[sh] = 0.0; load[sh] += w;
            };
            if (d.HasFan) hang(d.Fan.Shaft, Loc.T("风扇", "fan"), 1.0);
            if (d.Lpc != null && d.Lpc.Stages > 0) hang(d.Lpc.Shaft, Loc.T("低压压气机", "LPC"), 1.0);
            if (d.Hpc != null && d.Hpc.Stages > 0) hang(d.Hpc.Shaft, Loc.T("高压压气机", "HPC"), 1.0);
            // A turbine on a shaft with no rotor raises nothing; only loaded shafts without a
            // turbine are reported.
            Action<int, string> turbine = (int sh, string part) => { noteShaft(sh, part); driven[sh] = true; };
            if (d.Hpt != null && d.Hpt.Stages > 0) turbine(d.Hpt.Shaft, Loc.T("高压涡轮", "HPT"));
            if (d.Ipt != null && d.Ipt.Stages > 0) turbine(d.Ipt.Shaft, Loc.T("中压涡轮", "IPT"));
            if (d.Lpt != null && d.Lpt.Stages > 0) turbine(d.Lpt.Shaft, Loc.T("低压涡轮", "LPT"));
            // driven only ever holds true, so a missing key is the only way a loaded shaft fails
            // this test.
            foreach (KeyValuePair<int, double> kv in load)
                if (!driven.TryGetValue(kv.Key, out bool got) || !got)
                    errors.Add(string.Format(Loc.T("轴 {0} 上有转子负载，但没有涡轮驱动它 → 转不起来", "Shaft {0} carries rotor load but no turbine drives it, so it cannot spin"), kv.Key));
        }

        /// <summary>一句话写出整条流路（主管 + 接出去的支路），调试发动机的时候这一句就够。</summary>
        public string Describe()
        {
            // Builds one line: the core nodes as part(inlet-outlet) joined by arrows, then the
            // bypass part names when a bypass exists. With a fan and an LPC, the core part begins
            // INTAKE(0-1) → FAN(1-2) → SPLIT(2-2) → LPC(2-25).
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("核心：");
            for (int i = 0; i < Core.Count; i++)
            {
                if (i > 0) sb.Append(" → ");
                sb.Append(Core[i].Part).Append('(').Append(Stations.Name(Core[i].InletStation)).Append('-').Append(Stations.Name(Core[i].OutletStation)).Append(')');
            }
            if (Bypass.Count > 0)
            {
                sb.Append("｜外涵：");
                for (int i = 0; i < Bypass.Count; i++) { if (i > 0) sb.Append(" → "); sb.Append(Bypass[i].Part); }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Holds every node in the order ForDesign appended it. The bypass nodes sit between the
        /// splitter and the first compressor, so this list is not one continuous flow chain.
        /// </summary>
        public List<PathNode> Nodes = new List<PathNode>();
        /// <summary>只走核心气流的部件（子序列）。</summary>
        public List<PathNode> Core = new List<PathNode>();
        /// <summary>外涵支路的部件序列（从分流点走到外涵喷口）。</summary>
        public List<PathNode> Bypass = new List<PathNode>();
    }

    /// <summary>
    /// 一个点上的一股流体的整套观测量。
    /// </summary>
    public sealed class GasState
    {
        /// <summary>
        /// Station holds the station text and Label holds its readable name. The string overload of
        /// FromTotal leaves Label empty.
        /// </summary>
        public string Station = "";
        public string Label = "";
        public FlowRole Role;

        /// <summary>总压 Pa。0 或负只可能出现在「还没求」，求出来之前过不了 IsValid。</summary>
        public double TotalPressure;
        /// <summary>总温 K。≤0 为非法。</summary>
        public double TotalTemperature;
        /// <summary>质量流量 kg/s。</summary>
        public double MassFlow;
        /// <summary>该点的油气比。在燃烧室之前是 0，燃烧室之后才有意义。</summary>
        public double FuelAirRatio;

        /// <summary>静压 Pa。只有「某点的面积已经定了」之后才能由 SolveStaticFromArea 写进来。</summary>
        public double StaticPressure = double.NaN;
        /// <summary>静温 K。同上。</summary>
        public double StaticTemperature = double.NaN;
        /// <summary>马赫数。无量纲。</summary>
        public double Mach = double.NaN;
        /// <summary>流速 m/s。</summary>
        public double Velocity = double.NaN;
        /// <summary>流通面积 m²。</summary>
        public double FlowArea = double.NaN;

        /// <summary>绝热指数 γ（随温度和油气比走，不是常数 1.4）。</summary>
        public double Gamma { get { return Gas.Gamma(TotalTemperature, FuelAirRatio); } }
        /// <summary>定压比热 J/(kg·K)。</summary>
        public double Cp { get { return Gas.Cp(TotalTemperature, FuelAirRatio); } }
        /// <summary>气体常数（干空气）J/(kg·K)。</summary>
        public double R { get { return 287.05; } }
        /// <summary>本地声速 m/s（用静温，没有时退回总温）。</summary>
        public double SoundSpeed
        {
            get
            {
                // Uses the static temperature once it has been solved, meaning finite and
                // positive; otherwise it falls back to the total temperature. Gamma itself is
                // always evaluated at the total temperature. The 0.001 K floor keeps the square
                // root away from zero or negative input.
                double t = IsFinite(StaticTemperature) && StaticTemperature > 0.0 ? StaticTemperature : TotalTemperature;
                return Math.Sqrt(Gamma * 287.05 * Math.Max(t, 0.001));
            }
        }

        /// <summary>有限性判定：NaN 与 ±Inf 都算「不存在」。</summary>
        public static bool IsFinite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>判有效：总压>0、总温>0、质量流量≥0（进 0 流量的状态合法）、NaN/Inf 直接判无效。</summary>
        public bool IsValid
        {
            // Runs the full Validate and discards the reason text.
            get { string w; return Validate(out w) == GasValidity.Valid; }
        }

        /// <summary>契约级的分类 + 中文原因。</summary>
        public GasValidity Validate(out string why)
        {
            why = "";
            // The checks run in a fixed order and the first failure wins: non-finite values, then
            // pressure, temperature, flow and fuel-air ratio, then static against total. A state
            // with a NaN flow and zero pressure therefore reports NotFinite.
            if (!IsFinite(TotalPressure) || !IsFinite(TotalTemperature) || !IsFinite(MassFlow) || !IsFinite(FuelAirRatio))
            {
                why = string.Format("有 NaN/Inf（pt={0:G4} tt={1:G4} mdot={2:G4} far={3:G4}）", TotalPressure, TotalTemperature, MassFlow, FuelAirRatio);
                return GasValidity.NotFinite;
            }
            // Zero counts as bad pressure, whereas a zero mass flow passes the flow check below.
            if (TotalPressure <= 0.0) { why = string.Format("总压 {0:G4} Pa 不是正数（压力为 0 的出口往下走会把压比算成 0）", TotalPressure); return GasValidity.BadPressure; }
            if (TotalTemperature <= 0.0) { why = string.Format("总温 {0:G4} K 不是正数", TotalTemperature); return GasValidity.BadTemperature; }
            if (MassFlow < 0.0) { why = string.Format("流量 {0:G4} kg/s 是负数", MassFlow); return GasValidity.NegativeFlow; }
            // The upper bound is exclusive: 0.30 is rejected and 0.2999 is accepted.
            if (FuelAirRatio < 0.0 || FuelAirRatio >= 0.30) { why = string.Format("油气比 {0:G4} 超出 [0, 0.30)（超过 0.30 不是喷气发动机）", FuelAirRatio); return GasValidity.BadComposition; }
            // 静压比总压高是自相矛盾（把总状态当静状态用过了）。静压是有限值时检查。
            if (IsFinite(StaticPressure) && StaticPressure > TotalPressure * 1.000001)
            {
                // The relative slack of 1e-6 lets rounding pass: with a total pressure of 100000
                // Pa, a static pressure up to about 100000.1 Pa is accepted. An unsolved NaN
                // static pressure skips this check.
                why = string.Format("静压 {0:G4} Pa 高于总压 {1:G4} Pa（总/静参数混用了）", StaticPressure, TotalPressure);
                return GasValidity.StaticAboveTotal;
            }
            return GasValidity.Valid;
        }

        /// <summary>按测站号建一个总状态，名字与标签都由测站号给出。</summary>
        public static GasState FromTotal(int stationId, double pt, double tt, double mdot, FlowRole role, double far = 0.0)
        {
            // The station text comes from Stations.Name and the label from Stations.Label, so id 4
            // gives Station "4". An unknown id still works and uses the number as its name.
            GasState s = FromTotal(Stations.Name(stationId), pt, tt, mdot, role, far);
            s.Label = Stations.Label(stationId);
            return s;
        }

        public static GasState FromTotal(string station, double pt, double tt, double mdot, FlowRole role, double far = 0.0)
        {
            // Only the total quantities and the composition are set. Static pressure, static
            // temperature, Mach, velocity and area stay NaN until SolveStaticFromArea runs.
            return new GasState { Station = station, TotalPressure = pt, TotalTemperature = tt, MassFlow = mdot, FuelAirRatio = far, Role = role };
        }

        /// <summary>防御性拷贝。</summary>
        public GasState Clone()
        {
            // Copies every field. All of them are values or strings, so changing a number on the
            // clone leaves this state unchanged.
            return new GasState
            {
                Station = Station,
                Label = Label,
                Role = Role,
                TotalPressure = TotalPressure,
                TotalTemperature = TotalTemperature,
                MassFlow = MassFlow,
                FuelAirRatio = FuelAirRatio,
                StaticPressure = StaticPressure,
                StaticTemperature = StaticTemperature,
                Mach = Mach,
                Velocity = Velocity,
                FlowArea = FlowArea
            };
        }

        /// <summary>已知流通面积与总温总压、给定流量，反解静压静温与马赫数。
        /// 亚声速用二分解出 M（这里只确定总/静转换）。
        /// 面积、流量或总压不为正时只把面积记下来，静态量保持原值。</summary>
        public void SolveStaticFromArea(double area)
        {
            // The area is stored before the guard, so an early return still records it. The guards
            // are written as negated comparisons, so a NaN area, flow or pressure also returns
            // early.
            FlowArea = area;
            if (!(area > 1e-9) || !(MassFlow > 1e-12) || !(TotalPressure > 0.0)) return;
            double g = Gamma;
            // aeff gathers every factor of the mass-flow function except the Mach term:
            // A·Pt/√Tt·√(gamma/R). Multiplying it by
            // M·(1+(gamma−1)/2·M²)^(−(gamma+1)/(2(gamma−1))) gives the flow at Mach M.
            double aeff = area * TotalPressure / Math.Sqrt(TotalTemperature) * Math.Sqrt(g / 287.05);
            // The bracket covers only subsonic Mach numbers, where the flow function rises with M
            // up to M=1. A mass flow above the choked value at M=1 pushes lo up on every step, so
            // M ends close to 1. A flow below the value at 1e-6 leaves M near 1e-6.
            double lo = 1e-6, hi = 1.0;
            double exp = (g + 1.0) / (2.0 * (g - 1.0));
            // Eighty halvings shrink the unit bracket to about 1e-24, far below double precision
            // near M=1.
            for (int i = 0; i < 80; i++)
            {
                double mid = 0.5 * (lo + hi);
                double flow = aeff * mid * Math.Pow(1.0 + 0.5 * (g - 1.0) * mid * mid, -exp);
                if (flow < MassFlow) lo = mid; else hi = mid;
            }
            double M = 0.5 * (lo + hi);
            Mach = M;
            // t is the ratio of static to total temperature. Worked example with gamma 1.4 and M
            // 0.5: t = 1/(1+0.2·0.25) ≈ 0.952, so the static pressure is Pt·0.952^3.5 ≈ 0.843·Pt.
            double t = 1.0 / (1.0 + 0.5 * (g - 1.0) * M * M);
            StaticTemperature = TotalTemperature * t;
            StaticPressure = TotalPressure * Math.Pow(t, g / (g - 1.0));
            // Velocity is Mach times the speed of sound at the new static temperature, using the
            // same 0.001 K floor as SoundSpeed.
            Velocity = M * Math.Sqrt(g * 287.05 * Math.Max(StaticTemperature, 0.001));
        }

        /// <summary>壅塞极限：该总状态在给定面积上最多能过的流量（Gas.ChokedFlow 包装）。</summary>
        public double ChokedMassFlow(double area)
        {
            // Gamma is taken at this state's total temperature and fuel-air ratio.
            return Gas.ChokedFlow(area, TotalPressure, TotalTemperature, Gamma);
        }

        public string Describe()
        {
            // A missing station prints as ?. The label appears in brackets only when set, and the
            // fuel-air ratio is appended only when positive.
            return string.Format("{0}{1}  P={2:F0}Pa T={3:F1}K mdot={4:F2}kg/s{5}",
                string.IsNullOrEmpty(Station) ? "?" : Station,
                string.IsNullOrEmpty(Label) ? "" : "(" + Label + ")",
                TotalPressure, TotalTemperature, MassFlow,
                FuelAirRatio > 0.0 ? string.Format(" f={0:F4}", FuelAirRatio) : "");
        }
    }

    /// <summary>发动机测站号。</summary>
    public static class Stations
    {
        /// <summary>
        /// These values serve as the station ids on template nodes and as the keys for Name and
        /// Label. Stations 25, 45 and 46 lie between the main planes 2 to 5, and 61 and 62 belong
        /// to the bypass.
        /// </summary>
        public const int Ambient = 0;
        public const int IntakeExit = 1;
        public const int FanExit = 2;
        public const int LpcExit = 25;
        public const int HpcExit = 3;
        public const int BurnerExit = 4;
        public const int TurbineExit = 5;
        public const int HptExit = 45;
        /// <summary>中压涡轮出口（三轴机）。</summary>
        public const int IptExit = 46;
        public const int AfterburnerExit = 7;
        public const int NozzleThroat = 8;
        public const int NozzleExit = 9;
        public const int BypassExit = 61;
        public const int BypassNozzleExit = 62;

        /// <summary>测站号 → 文字写法（"2"、"4"、"61"）。未知号返回数字本身。</summary>
        public static string Name(int id)
        {
            // Every case returns the same digits that id.ToString() would, so known and unknown
            // ids give the same kind of result; the switch only lists the known stations.
            switch (id)
            {
                case Ambient: return "0";
                case IntakeExit: return "1";
                case FanExit: return "2";
                case LpcExit: return "25";
                case HpcExit: return "3";
                case BurnerExit: return "4";
                case TurbineExit: return "5";
                case HptExit: return "45";
                case IptExit: return "46";
                case AfterburnerExit: return "7";
                case NozzleThroat: return "8";
                case NozzleExit: return "9";
                case BypassExit: return "61";
                case BypassNozzleExit: return "62";
                default: return id.ToString();
            }
        }

        public static string Label(int id)
        {
            // Unknown ids get a generic label with the number appended, so a label is produced for
            // any int.
            switch (id)
            {
                case Ambient: return "来流";
                case IntakeExit: return "进气道出口";
                case FanExit: return "风扇出口";
                case LpcExit: return "低压压气机出口";
                case HpcExit: return "高压压气机出口";
                case BurnerExit: return "燃烧室出口";
                case TurbineExit: return "涡轮出口";
                case HptExit: return "高压涡轮出口";
                case IptExit: return "中压涡轮出口";
                case AfterburnerExit: return "加力出口";
                case NozzleThroat: return "喷管喉道";
                case NozzleExit: return "喷管出口";
                case BypassExit: return "外涵出口";
                case BypassNozzleExit: return "外涵喷口";
                default: return "测站 " + id;
            }
        }
    }

    /// <summary>一个真实剖面的过流外廓——直径以米计，横截面是环还是圆。</summary>
    public struct FlowPort
    {
        /// <summary>横截面外廓。</summary>
        public PortShape Shape;
        /// <summary>过流外径 m（环的外径/圆管的直径）。为 0 或负 = 这一端还不存在。</summary>
        public double OuterDiameter;
        /// <summary>过流内径 m（环的内径/轮毂直径）。圆管为 0。</summary>
        public double InnerDiameter;
        /// <summary>这一个口是哪一个剖面（给人读的说明）。</summary>
        public string Label;

        /// <summary>圆管口。</summary>
        public static FlowPort Circle(double diameter, string label)
        {
            return new FlowPort { Shape = PortShape.Circular, OuterDiameter = diameter, InnerDiameter = 0.0, Label = label };
        }

        /// <summary>环口（外径 + 内径）。</summary>
        public static FlowPort Annulus(double outerDiameter, double innerDiameter, string label)
        {
            return new FlowPort { Shape = PortShape.Annular, OuterDiameter = outerDiameter, InnerDiameter = innerDiameter, Label = label };
        }

        /// <summary>过流面积 m²——由外径与内径算出来，不抄表。</summary>
        public double Area
        {
            get
            {
                // Non-finite diameters are treated as zero, so Area yields 0 rather than NaN for
                // them.
                double d = GasState.IsFinite(OuterDiameter) ? OuterDiameter : 0.0;
                double di = GasState.IsFinite(InnerDiameter) ? InnerDiameter : 0.0;
                // A circular port ignores InnerDiameter. For an annulus whose inner diameter is at
                // or above the outer one, the area is 0. Example: outer 1.0 m and inner 0.4 m give
                // π/4·(1.0−0.16) ≈ 0.660 m².
                if (Shape == PortShape.Circular) return Math.PI * 0.25 * d * d;
                if (di >= d) return 0.0;
                return Math.PI * 0.25 * (d * d - di * di);
            }
        }

        /// <summary>轮毂比：环是 内径/外径，圆管是 0。</summary>
        public double HubTipRatio
        {
            // Returns zero for circles and for annuli whose outer diameter is at or below 1e-9 m,
            // which avoids dividing by zero. Example: 0.4/1.0 gives 0.4.
            get { return Shape == PortShape.Annular && OuterDiameter > 1e-9 ? InnerDiameter / OuterDiameter : 0.0; }
        }

        /// <summary>判有效：外径有限且为正；环的内径必须有限、≥0、且严格小于外径（内径=外径是一片退化的环）。</summary>
        public bool IsValid
        {
            get
            {
                // A circle needs only a finite, positive outer diameter. An annulus also needs a
                // finite, non-negative inner diameter strictly below the outer one.
                if (!GasState.IsFinite(OuterDiameter) || OuterDiameter <= 0.0) return false;
                if (Shape == PortShape.Circular) return true;
                if (!GasState.IsFinite(InnerDiameter) || InnerDiameter < 0.0) return false;
                return InnerDiameter < OuterDiameter;
            }
        }

        public string Describe()
        {
            // Circular ports print one diameter; annular ports print both diameters and the hub
            // ratio. Both forms include the computed area.
            if (Shape == PortShape.Circular)
                return string.Format("{0} 圆管 Ø{1:F3}｜面积 {2:F4} m²", Label, OuterDiameter, Area);
            return string.Format("{0} 环道 Ø{1:F3}/Ø{2:F3}（轮毂比 {3:F2}）｜面积 {4:F4} m²",
                Label, OuterDiameter, InnerDiameter, HubTipRatio, Area);
        }
    }

    /// <summary>两个上下游口之间的对接对。</summary>
    public sealed class PortLink
    {
        /// <summary>
        /// FlowPort is a struct, so the link holds its own copies of the two ports.
        /// </summary>
        public FlowPort Upstream;
        public FlowPort Downstream;
        /// <summary>纯管道连接，不计面积跳变。</summary>
        public bool IsDuct;

        /// <summary>面积比 = 下游面积 / 上游面积。上游面积 ≤ 0 时返回 0，不让 NaN/Inf 出去。</summary>
        public double AreaRatio
        {
            get
            {
                double up = Upstream.Area;
                // A zero or tiny upstream area gives a ratio of 0, which MismatchPct then reports
                // as 100%. Example: 0.5 m² to 0.6 m² gives a ratio of 1.2, a 20% mismatch.
                return up > 1e-12 ? Downstream.Area / up : 0.0;
            }
        }

        /// <summary>偏离 1.0 的百分比。=|AreaRatio-1|*100。</summary>
        public double MismatchPct
        {
            get { return Math.Abs(AreaRatio - 1.0) * 100.0; }
        }

        /// <summary>给定容差（百分比）是否对齐。</summary>
        public bool Aligned(double tolerancePct)
        {
            // Both ends must be valid before the ratio counts. At the default 25% tolerance, the
            // 20% example above is aligned, while a ratio of 0.7 (30%) is not.
            return Upstream.IsValid && Downstream.IsValid && MismatchPct <= tolerancePct;
        }

        public string Describe()
        {
            return string.Format("{0} → {1}｜面积比 {2:F3}（差 {3:F1}%）",
                Upstream.Label, Downstream.Label, AreaRatio, MismatchPct);
        }
    }

    /// <summary>接口层：把设计数据投影成 FlowPort 与 PortLink。纯数据，不碰 UI/场景。</summary>
    public static class Ports
    {
        /// <summary>面积比对齐容差（百分比）。</summary>
        public const double DefaultTolerancePct = 25.0;

        /// <summary>整机的 FlowPort 清单：从进气道面开始，到末级涡轮出口为止。
        /// 缺失段落（设计字段为空）不产口，也不补零。</summary>
        public static List<FlowPort> Profile(EngineDesignData d)
        {
            List<FlowPort> ports = new List<FlowPort>();
            // A null design gives an empty profile. Otherwise the intake face comes first and a
            // burner-exit port is always added, so the list has at least two entries.
            if (d == null) return ports;
            // 进气道面
            ports.Add(IntakeFace(d));
            // The fan inlet and outlet are built from the same diameter and hub ratio, so the link
            // between them has a ratio of 1 whenever their area is non-zero.
            if (d.HasFan)
            {
                // 风扇进口
                ports.Add(AnnulusOf(d.Fan.Diameter, d.Fan.HubTipRatio, "风扇进口"));
                // 风扇出口
                ports.Add(AnnulusOf(d.Fan.Diameter, d.Fan.HubTipRatio, "风扇出口"));
            }
            // 低压压气机进口、出口
            if (d.Lpc != null && d.Lpc.Stages > 0)
            {
                // The inlet uses stage 0 and the outlet uses the last stage index, Stages − 1. A
                // single-stage compressor therefore yields two identical ports.
                ports.Add(CompressorPort(d.Lpc, 0, "低压压气机进口"));
                ports.Add(CompressorPort(d.Lpc, d.Lpc.Stages - 1, "低压压气机出口"));
            }
            // 高压压气机进口、出口
            if (d.Hpc != null && d.Hpc.Stages > 0)
            {
                ports.Add(CompressorPort(d.Hpc, 0, "高压压气机进口"));
                ports.Add(CompressorPort(d.Hpc, d.Hpc.Stages - 1, "高压压气机出口"));
            }
            // 燃烧室出口（沿用前一个口的尺寸）
            FlowPort last = ports.Count > 0 ? ports[ports.Count - 1] : IntakeFace(d);
            ports.Add(FlowPort.Annulus(last.OuterDiameter, last.InnerDiameter, "燃烧室出口"));
            // 高压涡轮进口、出口
            if (d.Hpt != null && d.Hpt.IsPresent)
            {
                ports.Add(TurbinePort(d.Hpt, 0, "高压涡轮进口"));
                ports.Add(TurbinePort(d.Hpt, d.Hpt.Stages - 1, "高压涡轮出口"));
            }
            // 中压涡轮进口、出口
            if (d.Ipt != null && d.Ipt.IsPresent)
            {
                ports.Add(TurbinePort(d.Ipt, 0, "中压涡轮进口"));
                ports.Add(TurbinePort(d.Ipt, d.Ipt.Stages - 1, "中压涡轮出口"));
            }
            // 低压涡轮进口、出口
            if (d.Lpt != null && d.Lpt.IsPresent)
            {
                ports.Add(TurbinePort(d.Lpt, 0, "低压涡轮进口"));
                ports.Add(TurbinePort(d.Lpt, d.Lpt.Stages - 1, "低压涡轮出口"));
            }
            return ports;
        }

        /// <summary>相邻口两两对接成链，与真实剖面 Profile 同源。
        /// 第一段（进气道面→第一个真实段）按管道段处理。</summary>
        public static List<PortLink> Chain(EngineDesignData d)
        {
            List<PortLink> links = new List<PortLink>();
            // Each neighbouring pair of the profile becomes one link, so n ports give n − 1 links.
            // The downstream port of one link equals the upstream port of the next.
            List<FlowPort> ports = Profile(d);
            for (int i = 0; i + 1 < ports.Count; i++)
                links.Add(Make(ports[i], ports[i + 1]));
            // Only the first link is marked as a duct. Make is called without the flag, so every
            // other link counts as a real area step.
            if (links.Count > 0) links[0].IsDuct = true; // 进气道面→第一个真实段是同一段管道
            return links;
        }

        /// <summary>末端口（下游参考面）：剖面的最后一个口，剖面为空时退回进气道面。</summary>
        public static FlowPort Terminal(EngineDesignData d)
        {
            // Rebuilds the whole profile to take its last port. That port is the last turbine
            // outlet when a turbine is present, and the burner exit otherwise.
            List<FlowPort> ports = Profile(d);
            return ports.Count > 0 ? ports[ports.Count - 1] : IntakeFace(d);
        }

        /// <summary>进气道面（上游参考面）。取进气道捕获面积；非有限或非正时回退到直径 0.5 m 的圆。</summary>
        public static FlowPort IntakeFace(EngineDesignData d)
        {
            double cap = 0.0;
            // Any exception from the capture-area lookup is caught and treated as area 0, which
            // then takes the fallback below.
            try { cap = Intake.CaptureAreaOf(d); } catch { cap = 0.0; }
            // The fallback is the area of a 0.5 m circle, about 0.196 m². The diameter is then
            // recovered from the area as √(4A/π), which gives back 0.5 m.
            if (!GasState.IsFinite(cap) || cap <= 0.0) cap = Math.PI * 0.25 * 0.50 * 0.50;
            double dia = Math.Sqrt(4.0 * cap / Math.PI);
            return FlowPort.Circle(dia, "进气道喉道");
        }

        /// <summary>压气机段的外径 + 轮毂比 → FlowPort。</summary>
        public static FlowPort CompressorPort(CompressorSpec c, int stage, string label)
        {
            return AnnulusOf(c.TipOf(stage), c.HubTipRatio, label);
        }

        /// <summary>涡轮段的外径 + 轮毂比 → FlowPort。</summary>
        public static FlowPort TurbinePort(TurbineSpec t, int stage, string label)
        {
            return AnnulusOf(t.TipOf(stage), t.HubTipRatio, label);
        }

        private static FlowPort AnnulusOf(double tip, double hubTipRatio, string label)
        {
            // A non-finite or negative hub ratio becomes 0, which gives an annulus with zero inner
            // diameter. The tip is passed through unchanged, so a bad tip shows up later in
            // IsValid. Example: a tip of 0.8 m with ratio 0.35 gives an inner diameter of 0.28 m.
            double hub = GasState.IsFinite(hubTipRatio) ? hubTipRatio : 0.0;
            if (hub < 0.0) hub = 0.0;
            return FlowPort.Annulus(tip, tip * hub, label);
        }

        private static PortLink Make(FlowPort up, FlowPort down, bool isDuct = false)
        {
            return new PortLink { Upstream = up, Downstream = down, IsDuct = isDuct };
        }

        /// <summary>合法性检查：不成立的口逐个计数，message 记第一个的原因。</summary>
        public static int Problems(List<PortLink> links, out string message)
        {
            // A null list counts as one problem; an empty list returns 0 with an empty message.
            message = "";
            if (links == null) { message = "接口表是空的"; return 1; }
            int bad = 0;
            for (int i = 0; i < links.Count; i++)
            {
                // Both ends of every link are checked, so in a list built by Chain, one invalid
                // interior port is counted twice: once as downstream and once as upstream. message
                // keeps only the first failure found.
                if (!links[i].Upstream.IsValid)
                {
                    bad++;
                    if (message.Length == 0) message = string.Format("上游接口 {0} 不成立（Ø{1:F4}，轮毂比 {2:F3} 或直径非正/非有限）", links[i].Upstream.Label, links[i].Upstream.OuterDiameter, links[i].Upstream.HubTipRatio);
                }
                if (!links[i].Downstream.IsValid)
                {
                    bad++;
                    if (message.Length == 0) message = string.Format("下游接口 {0} 不成立（Ø{1:F4}，轮毂比 {2:F3} 或直径非正/非有限）", links[i].Downstream.Label, links[i].Downstream.OuterDiameter, links[i].Downstream.HubTipRatio);
                }
            }
            return bad;
        }

        /// <summary>超出容差的面积跳变对数（管道段与不成立的口不计）。</summary>
        public static int Loose(List<PortLink> links, double tolerancePct)
        {
            int bad = 0;
            if (links == null) return 0;
            for (int i = 0; i < links.Count; i++)
            {
                // Duct links and links with an invalid end are skipped, so a broken port counts in
                // Problems but not here.
                if (links[i].IsDuct) continue;
                if (!links[i].Upstream.IsValid || !links[i].Downstream.IsValid) continue;
                if (!links[i].Aligned(tolerancePct)) bad++;
            }
            return bad;
        }

        public static string Describe(List<PortLink> links, double tolerancePct)
        {
            if (links == null || links.Count == 0) return "接口表：空";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The header gives the link count and the tolerance. Each link then gets its own
            // indented line, marked as a duct or as an area jump by the same rules as Loose.
            sb.AppendFormat("接口表：{0} 对｜容差 {1:F0}%", links.Count, tolerancePct);
            for (int i = 0; i < links.Count; i++)
            {
                sb.Append("\n  ");
                sb.Append(links[i].Describe());
                if (links[i].IsDuct) sb.Append("  （管道段，不计跳变）");
                else if (links[i].Upstream.IsValid && links[i].Downstream.IsValid && !links[i].Aligned(tolerancePct)) sb.Append("  ← 面积跳变");
            }
            return sb.ToString();
        }
    }

    /// <summary>几何指纹的名——三个名分层比较：几何、性能、表现。</summary>
    public struct RefreshStamp
    {
        /// <summary>几何层名：直径/级数/喷管面积一类结构性输入。变了 → 连锁更新三层。</summary>
        public string Geometry;
        /// <summary>性能层名：转速/燃料/Mach/PR/流量一类工况输入。变了 → 只重跑性能层与表现层。</summary>
        public string Performance;
        /// <summary>表现层名：变了 → 只刷表现层。</summary>
        public string Presentation;

        /// <summary>
        /// Null parts become empty strings, so a stamp built with this constructor can be compared
        /// and tested with IsEmpty without null checks.
        /// </summary>
        public RefreshStamp(string geometry, string performance, string presentation)
        { Geometry = geometry ?? ""; Performance = performance ?? ""; Presentation = presentation ?? ""; }

        /// <summary>
        /// A stamp is empty only when all three parts are empty strings.
        /// </summary>
        public bool IsEmpty { get { return Geometry.Length == 0 && Performance.Length == 0 && Presentation.Length == 0; } }
    }

    /// <summary>一次节流判断的结论。重建/不重建都返回原因。</summary>
    public sealed class RefreshPlan
    {
        /// <summary>这一拍该重建哪几层。空集 = 三层都没变。</summary>
        public RefreshLayer Layers;
        /// <summary>为什么是这个结论（一句话）。</summary>
        public string Why = "";

        /// <summary>
        /// Each flag property tests one bit of Layers, and Anything is true when Layers differs
        /// from None.
        /// </summary>
        public bool Geometry { get { return (Layers & RefreshLayer.Geometry) != 0; } }
        public bool Performance { get { return (Layers & RefreshLayer.Performance) != 0; } }
        public bool Presentation { get { return (Layers & RefreshLayer.Presentation) != 0; } }
        public bool Anything { get { return Layers != RefreshLayer.None; } }

        /// <summary>把两枚指纹比一遍。优先级：几何 > 性能 > 表现。
        /// 比较只是字符串的逐字比较，开销几乎为零。</summary>
        public static RefreshPlan Compare(RefreshStamp oldStamp, RefreshStamp now)
        {
            RefreshPlan plan = new RefreshPlan();
            // An empty new stamp takes precedence and plans nothing, even when the old stamp was
            // set. An empty old stamp with a non-empty new one plans every layer.
            if (now.IsEmpty)
            {
                plan.Layers = RefreshLayer.None;
                plan.Why = "指纹为空，没什么可建的";
                return plan;
            }
            if (oldStamp.IsEmpty)
            {
                // 第一次建立：三层都得建一次。
                plan.Layers = RefreshLayer.All;
                plan.Why = "首次建立";
                return plan;
            }
            // All three differences are computed up front with ordinal comparison, but only the
            // highest changed layer decides the plan. Example: old (a,b,c) and new (a,x,y) differ
            // in performance and presentation, giving performance plus presentation with
            // performance named as the cause.
            bool g = !string.Equals(oldStamp.Geometry, now.Geometry, StringComparison.Ordinal);
            bool p = !string.Equals(oldStamp.Performance, now.Performance, StringComparison.Ordinal);
            bool v = !string.Equals(oldStamp.Presentation, now.Presentation, StringComparison.Ordinal);
            if (g)
            {
                // 几何变了 → 三层连锁。
                plan.Layers = RefreshLayer.All;
            }
            else if (p)
            {
                // 性能变了、几何没变 → 只跑性能层与表现层。
                plan.Layers = RefreshLayer.Performance | RefreshLayer.Presentation;
            }
            else if (v)
            {
                // 表现变而性能不变 → 只刷表现层。
                plan.Layers = RefreshLayer.Presentation;
            }
            // Layers is still None here only when the two stamps match in all three parts.
            if (plan.Layers == RefreshLayer.None)
            {
                plan.Why = "三层都没变，不用重建";
                return plan;
            }
            // The cause named is the highest-priority layer that changed, which matches the branch
            // that set Layers.
            string cause = g ? "几何" : (p ? "性能" : "表现");
            plan.Why = string.Format("{0}变了 → {1}", cause, Names(plan.Layers));
            return plan;
        }

        public static string Names(RefreshLayer l)
        {
            // Joins the names of the set layers with + in the fixed order geometry, performance,
            // presentation.
            if (l == RefreshLayer.None) return "无";
            string s = "";
            if ((l & RefreshLayer.Geometry) != 0) s += "几何";
            if ((l & RefreshLayer.Performance) != 0) s += (s.Length > 0 ? "+" : "") + "性能";
            if ((l & RefreshLayer.Presentation) != 0) s += (s.Length > 0 ? "+" : "") + "表现";
            return s;
        }

        public override string ToString()
        {
            // Gives the layer names, followed by the reason in full-width parentheses when a
            // reason is set.
            return Names(Layers) + (Why.Length > 0 ? "（" + Why + "）" : "");
        }

        /// <summary>什么都没做的那一拍的回执。</summary>
        public static readonly RefreshPlan Nothing = new RefreshPlan();
    }
}
