/*
 * Holds the editor's field table: a list of FieldSpec entries, built on first use and then cached,
 * each keyed by a dotted path such as Fan.Diameter into EngineDesignData and carrying group,
 * label, range, step, unit and hint. Groups, Of and Find are linear scans over that list in table
 * order, which is the order a panel built from it walks. Read and Write move values by reflection:
 * Resolve walks every path segment but the last to reach the owning object, FieldAt looks up the
 * last segment on it, and values cross as doubles. Uncovered and Report reflect over
 * EngineDesignData to list scalar fields that have no table entry and are not excused by Skipped
 * or NotInEditor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace GaldeRo.Core
{
    // 字段元数据：这是面板的**唯一真值**。
    //   • 面板从 All() 长出来  
    //   • 自检（Report）从 All() 读  
    //   • 设计量的读写走 Read / Write，按路径，不认字段名硬编码
    //
    // 只收「调用方直接改的」浮点与枚举与开关，外加备注名这一个文本框（Read / Write 不管它）。  
    // Name / TechName / Tech 不进表：那是文本框，不是滑杆  
    // 组件块（Intake / Fan / Lpc …）本身不进表：它们是**嵌套对象**，表里只收其中的标量字段（如 Fan.Diameter）
    public static class DesignSchema
    {
        /// <summary>
        /// Cache for All(). It stays null until the first call, then the same list instance is
        /// handed to every caller, so adding to or removing from the returned list changes the
        /// table for all of them.
        /// </summary>
        static List<FieldSpec> _all;

        public static List<FieldSpec> All()
        {
            // The list is built only once, so the Loc.T labels and hints below are evaluated only
            // on this first pass.
            if (_all != null) return _all;
            // Table order is display order: Groups() takes groups by first appearance and Of()
            // keeps this order, so DesignName ends up last within the Whole engine group even
            // though it is tagged with that group. It is written after the External fields. The
            // table has 56 entries: 39 numbers, 7 choices, 9 toggles and the one text field.
            _all = new List<FieldSpec>
            {
                // ——整机 ——
                N("ShaftCount", Loc.T("整机","Whole engine"), Loc.T("轴数","Shafts"), 1,3,1, "", Loc.T("1 单轴 / 2 双轴 / 3 三轴。多一根轴就多一组涡轮-压气机配对","1 single spool / 2 twin / 3 triple. Each extra shaft pairs another turbine with a compressor.")),
                N("DesignMach",  Loc.T("整机","Whole engine"), Loc.T("设计马赫","Design Mach"), 0, 3, .01, "Ma", Loc.T("设计点飞行马赫。它只通过冲压总压/总温进循环，不当迎面马赫用","Flight Mach at the design point. It only enters the cycle through ram total pressure/temperature; it is not the face Mach.")),
                N("DesignAlt",   Loc.T("整机","Whole engine"), Loc.T("设计高度","Design altitude"), 0, 25000, 100, "m", Loc.T("设计点高度，决定环境压力温度","Design-point altitude. Sets ambient pressure and temperature.")),
                N("OverrideBpr", Loc.T("整机","Whole engine"), Loc.T("涵道比覆盖","Bypass ratio override"), 0, 12, .05, "", Loc.T("0 = 由几何反推；大于 0 时按这个数算","0 = derive from geometry; above 0 = use this number as-is.")),
                C("Kind",   Loc.T("整机","Whole engine"), Loc.T("发动机类型","Engine type"), typeof(EngineKind), Loc.T("涡喷或涡扇。改这个会连带改涵道比的有效值","Turbojet or turbofan. Changing this also changes the effective bypass ratio.")),
                C("Nozzle", Loc.T("整机","Whole engine"), Loc.T("喷管型式","Nozzle type"), typeof(NozzleKind), Loc.T("收敛 / 收扩 / 可变。收扩只在落压比够高时才划算","Converging / converging-diverging / variable. A C-D nozzle only pays off when the pressure ratio is high enough.")),
                N("SoundGain", Loc.T("整机","Whole engine"), Loc.T("音量倍率","Volume scale"), 0, 2, .05, "×", Loc.T("只影响声音，不碰物理量","Affects sound only; no physics.")),
                T("ThrustVectoring", Loc.T("整机","Whole engine"), Loc.T("矢量喷口","Thrust vectoring"),
                    Loc.T("喷口能跟着飞控偏转。只把推力换个方向，不增加大小；收敛喷管没有可动段","The nozzle can follow flight controls. It turns thrust, it does not add any; a converging nozzle has no moving section.")),
                N("GimbalMaxDeg", Loc.T("整机","Whole engine"), Loc.T("最大偏转角","Max deflection"), 0, 25, 1, "°", Loc.T("真机 15~20°。偏 15° 时轴向推力少 3.4%、侧向多 26%","Real engines use 15-20 deg. At 15 deg you get 3.4% less axial and 26% more lateral thrust.")),
                N("PetalCount",       Loc.T("整机","Whole engine"), Loc.T("花瓣数","Petals"), 0, 32, 2, "片",
                    Loc.T("0 = 自动 16 片（奇数会取偶）。真机 12~24 片：片少缝大漏气，片多每片太薄刚不住压差。只改外形与作动系统，喉道面积是气动的账，不随它动","0 = 16 petals automatically (odd counts rounded to even). Real engines run 12-24: fewer petals leak through wider gaps, more petals are each too thin to hold the pressure difference. Shape and actuation only - throat area is the gas path's business.")),
                N("PetalLengthFrac",  Loc.T("整机","Whole engine"), Loc.T("花瓣长度","Petal length"), 0.6, 1.8, .05, "×",
                    Loc.T("1.0 = 0.48×出口半径。叶片拉长能把同一喉道撑出更大的出口，代价是重量、根部弯矩与颤振风险","1.0 = 0.48x the exit radius. Longer petals give a larger exit for the same throat, paid for in weight, root bending and flutter risk.")),
                T("VectorPitch", Loc.T("整机","Whole engine"), Loc.T("矢量·俯仰","Vector · pitch"),
                    Loc.T("俯仰跟着飞控偏。抖就把这一轴关掉，喷口只做偏航","Pitch follows flight controls. Turn this axis off if it shakes; the nozzle then only yaws.")),
                T("VectorYaw",   Loc.T("整机","Whole engine"), Loc.T("矢量·偏航","Vector · yaw"),
                    Loc.T("偏航跟着飞控偏。SAS 在这一轴上最吵，玩家报的抖动出在这里；有死区与限速率，实在不行就关掉","Yaw follows flight controls. SAS is noisiest on this axis, which is where the reported shaking comes from; there is a deadband and a rate limit, and turning it off always works.")),
                T("VectorRoll",  Loc.T("整机","Whole engine"), Loc.T("矢量·滚转","Vector · roll"),
                    Loc.T("绕推力轴滚。只有喷口不在质心中轴线上时才真滚得动（力臂不为零），装在轴线上的单发按了没反应","Roll about the thrust axis. It only does something when the nozzle is off the mass-centre axis (non-zero moment arm); a single engine on the centreline will not respond.")),
                C("Control", Loc.T("整机","Whole engine"), Loc.T("控制系统","Control system"), typeof(ControlKind),
                    Loc.T("按年代解锁：1940s 只有无控，1960~70s 是液压，1990s 之后才有数字。油门在有控的机器上是「要多少推力」，在无控的机器上是「烧多少油」","Unlocked by era: 1940s uncontrolled only, 1960-70s hydro-mechanical, digital from the 1990s. On a controlled engine the throttle means 'how much thrust'; on an uncontrolled one it means 'how much fuel'.")),
                C("Detail", Loc.T("整机","Whole engine"), Loc.T("细节等级","Detail level"), typeof(DetailLevel),
                    Loc.T("叶片排、静子、法兰、附件加多少。不参与气动，只影响三角数与观感；高档一台一万多三角，同一台机器摆二十个就要算这笔账","How much blading, stators, flanges and accessories to add. Not part of the gas path; it only costs triangles and looks. A high-detail engine is over ten thousand triangles, so twenty of them is a real bill.")),

                // ——外形 ——
                N("InletDiameter", Loc.T("外形","External"), Loc.T("进气口径","Inlet diameter"),
                    0.2,2.5,.01,"m", Loc.T("没有风扇时用它算喉道面积","Used for throat area when there is no fan.")),
                N("CoreInletDiameter", Loc.T("外形","External"), Loc.T("核心机进气口径","Core inlet diameter"), 0,1.5,.01,"m",
                    Loc.T("0 = 按核心机直径推。它只影响外形，不碰性能","0 = derived from the core diameter. Affects shape only, not performance.")),
                N("NacelleDiameter", Loc.T("外形","External"), Loc.T("短舱直径","Nacelle diameter"), 0,4,.01,"m",
                    Loc.T("外壳最粗处的外径；0 = 按风扇罩再留一圈蒙皮。只改外形，不碰性能","Widest point of the outer skin; 0 = the fan cowl plus skin. Shape only, never performance.")),
                T("LengthAuto", Loc.T("外形","External"), Loc.T("长度按部件自动算","Length from parts"),
                    Loc.T("缺省开。关掉之后长度改用存档里的手填值（Length）：那是给「真机多长我清楚」的老手留的口子。一般别关——手填的数字跟部件对不上，就会出现凭空多出来的管道，推力莫名其妙地掉一截","On by default. Off means you supply the length by hand, kept for people who know the real engine to the centimetre. Normally leave it on: a hand-typed length that disagrees with the parts leaves phantom ducting and quietly costs thrust.")),
                T("ForceOwnBaseSound", Loc.T("外形","External"), Loc.T("强制自带基础声","Force own base sound"),
                    Loc.T("RSE 在场时默认把基础声让给 RSE；打开它则两边都响（调试用，正常别开）","With RSE present the base sound is normally handed over to it. Turn this on and both play (debug only; normally leave it off).")),
                new FieldSpec("DesignName", Loc.T("整机","Whole engine"), Loc.T("备注名","Label"), FieldKind.Text, 0, 0, 0, "",
                    Loc.T("只是名字，出现在存档与预设列表里","A name only; it shows up in saves and the preset list.")),

                // ——风扇 ——
                N("Fan.Diameter",    Loc.T("风扇","Fan"), Loc.T("直径","Diameter"), 0.2,3,.01,"m", Loc.T("决定喉道面积与外形，也决定叶尖线速度","Sets throat area and shape, and the tip speed.")),
                N("Fan.Stages",      Loc.T("风扇","Fan"), Loc.T("级数","Stages"), 0,3,1, "", Loc.T("0 = 涡喷（没有风扇）","0 = turbojet (no fan).")),
                N("Fan.HubTipRatio", Loc.T("风扇","Fan"), Loc.T("轮毂比","Hub/tip ratio"), .2,.75,.01,"", Loc.T("轮毂半径/叶尖半径。太小叶片根部装不下，太大气流通道窄","Hub radius over tip radius. Too small and the blade roots do not fit; too large and the annulus is narrow.")),
                N("Fan.PressureRatio",Loc.T("风扇","Fan"), Loc.T("压比","Pressure ratio"), 0,3,.01,"", Loc.T("0 = 由叶尖速度与载荷系数推","0 = derived from tip speed and loading coefficient.")),
                N("Fan.BladeCount",  Loc.T("风扇","Fan"), Loc.T("叶片数","Blades"), 0,48,1, "片", Loc.T("0 = 按直径自动（r×28，夹 12~38）","0 = automatic by diameter (r x 28, clamped 12-38).")),
                N("Fan.Shaft",       Loc.T("风扇","Fan"), Loc.T("所在轴","Shaft"), 1,3,1, "轴", Loc.T("通常是低压轴（N1）","Normally the low-pressure shaft (N1).")),
                N("Fan.GearRatio",   Loc.T("风扇","Fan"), Loc.T("减速齿轮比","Gear ratio"), 1, 4, .05, "",
                    Loc.T("低压轴转速 / 风扇转速。1 = 直驱；3 左右就是 PW1100G 那类齿轮传动涡扇（GTF）。它让低压涡轮按自己的高转速转、风扇按自己的低叶尖速度转：代价是齿轮箱重量与 1/η 的功率损失","LP shaft speed over fan speed. 1 = direct drive; around 3 is the geared turbofan class (PW1100G). It lets the LP turbine spin at its own high speed while the fan runs at its own low tip speed, paid for in gearbox weight and 1/eta power loss.")),
                N("Fan.GearEta",     Loc.T("风扇","Fan"), Loc.T("齿轮效率","Gear efficiency"), 0, 1, .001, "",
                    Loc.T("0 = 按 0.995（单级行星齿轮，真机 0.99~0.997）。齿轮比 = 1 时这一项不参与计算","0 = 0.995 (single-stage planetary; real engines 0.99-0.997). With a gear ratio of 1 this term is not used.")),

                // ——压气机 ——
                N("Lpc.Stages",    Loc.T("压气机","Compressor"), Loc.T("低压级数","LP stages"), 0,12,1, "级", Loc.T("0 = 没有低压压气机","0 = no low-pressure compressor.")),
                N("Lpc.TipDiameter",Loc.T("压气机","Compressor"), Loc.T("低压叶尖直径","LP tip diameter"), .1,1.5,.01,"m", Loc.T("与转速一起决定叶尖马赫","Together with speed this sets tip Mach.")),
                C("Lpc.Kind",      Loc.T("压气机","Compressor"), Loc.T("低压型式","LP type"), typeof(CompressorKind), Loc.T("轴流能吃级数，离心一级顶两三级但压比上限低","Axial takes many stages; one centrifugal stage does the work of two or three but has a lower pressure-ratio ceiling.")),
                N("Hpc.Stages",    Loc.T("压气机","Compressor"), Loc.T("高压级数","HP stages"), 0,20,1, "级", Loc.T("真机一般 6~16 级","Real engines are usually 6-16 stages.")),
                N("Hpc.TipDiameter",Loc.T("压气机","Compressor"), Loc.T("高压叶尖直径","HP tip diameter"), .1,1.5,.01,"m", ""),
                C("Hpc.Kind",      Loc.T("压气机","Compressor"), Loc.T("高压型式","HP type"), typeof(CompressorKind), ""),
                N("Hpc.PsiScale",  Loc.T("压气机","Compressor"), Loc.T("载荷系数系数","Loading coefficient"), .4,1.6,.01,"×", Loc.T("1.0 = 按技术代缺省。它决定每级能干多少活","1.0 = technology-era default. It sets how much work each stage can do.")),
                T("Hpc.Vigv", Loc.T("压气机","Compressor"), Loc.T("可调静子（VIGV/VSV）","Variable stators"),
                    Loc.T("低转速时把前几级叶片转个角度，喘振线往左退。真机几乎都有；关掉它，低转速会诚实地报「已越过喘振线」。只在轴流、级数 ≥ 4 时生效","At low speed the front stages are rotated, moving the surge line left. Almost every real engine has it; turn it off and low speed will honestly report 'surge line crossed'. Only active on axial compressors with 4 or more stages.")),
                T("Hpc.Bleed", Loc.T("压气机","Compressor"), Loc.T("中间级放气","Interstage bleed"),
                    Loc.T("低转速时从流道中段抽走一截气（从旁路排掉，不进核心），让前几级不先失速。它改的是流量，可调静子改的是边界，两回事。抽走的越多推力越少","At low speed a slice of air is taken from the middle of the duct (dumped overboard, not into the core) so the front stages stall later. It changes flow; variable stators change the boundary - two different things. More bleed, less thrust.")),
                N("Hpc.BleedFrac", Loc.T("压气机","Compressor"), Loc.T("放气比例","Bleed fraction"), 0, 0.25, .005, "",
                    Loc.T("0 = 按转速自动（低于 92% 转速开阀，最多 12%）。填了就是固定比例，不管转速","0 = automatic by speed (valve opens below 92% speed, up to 12%). A number here is a fixed fraction regardless of speed.")),

                // ——燃烧室 ——
                C("Burner.Kind",  Loc.T("燃烧室","Burner"), Loc.T("型式","Type"), typeof(BurnerKind), Loc.T("罐式 / 罐环 / 环形 / 短环形。型式决定压损、效率、缺省长度与罐数", "Can / can-annular / annular / short annular. The type sets pressure loss, efficiency, default length and can count.")),
                N("Burner.Length",Loc.T("燃烧室","Burner"), Loc.T("长度","Length"), 0,1.5,.01,"m", Loc.T("0 = 按型式与长径比推","0 = derived from type and liner L/D.")),
                N("Burner.LinerLd", Loc.T("燃烧室","Burner"), Loc.T("火焰筒长径比","Liner L/D"), 0,6,.05,"L/H",
                    Loc.T("0 = 按型式。太短来不及烧完（效率掉），太长压不动","0 = by type. Too short and it cannot burn out (efficiency drops); too long and it cannot push the gas through.")),
                N("Burner.CanCount", Loc.T("燃烧室","Burner"), Loc.T("罐数","Can count"), 0,20,1, "罐", Loc.T("0 = 按型式。环形没有罐","0 = by type. An annular burner has no cans.")),
                N("Burner.ExitTemp", Loc.T("燃烧室","Burner"), Loc.T("出口温度","Exit temperature"), 600,2200,10,"K", Loc.T("设计点 T4","Design-point T4.")),

                // ——涡轮 ——
                N("Hpt.Stages",    Loc.T("涡轮","Turbine"), Loc.T("高压级数","HP stages"), 1,4,1, "级", Loc.T("高压涡轮，通常 1~2 级","High-pressure turbine, usually 1-2 stages.")),
                N("Hpt.TipDiameter",Loc.T("涡轮","Turbine"), Loc.T("高压叶尖直径","HP tip diameter"), .1,1.5,.01,"m", ""),
                N("Hpt.PsiScale",  Loc.T("涡轮","Turbine"), Loc.T("载荷系数系数","Loading coefficient"), .4,1.6,.01,"×", Loc.T("削弱涡轮能力要改这个或级数，改直径没用（转速会跟着叶尖马赫走）","To weaken the turbine change this or the stage count; diameter will not do it (speed follows tip Mach).")),
                N("Ipt.Stages",    Loc.T("涡轮","Turbine"), Loc.T("中压级数","IP stages"), 0,4,1, "级", Loc.T("0 = 没有中压涡轮（双轴机常态）","0 = no intermediate-pressure turbine (the usual twin-spool case).")),
                N("Lpt.Stages",    Loc.T("涡轮","Turbine"), Loc.T("低压级数","LP stages"), 0,8,1, "级", ""),
                N("Lpt.TipDiameter",Loc.T("涡轮","Turbine"), Loc.T("低压叶尖直径","LP tip diameter"), .1,1.5,.01,"m", ""),

                // ——加力 ——
                T("Afterburner.Enabled", Loc.T("加力","Afterburner"), Loc.T("开关","Enabled"), Loc.T("关掉就没有加力段，也没有加力羽流与加力声","Off means no afterburner section, and no afterburner plume or sound.")),
                N("Afterburner.ExitTemp",Loc.T("加力","Afterburner"), Loc.T("加力温度","Afterburner temperature"), 1200,2400,10,"K", Loc.T("T7。它决定羽流颜色偏橙还是偏蓝紫","T7. It decides whether the plume leans orange or blue-violet.")),
                N("Afterburner.FuelRatio",Loc.T("加力","Afterburner"), Loc.T("喷油比","Fuel ratio"), 0,.08,.001,"f/a", Loc.T("0 = 按温升反推","0 = derived from the temperature rise.")),
                N("Afterburner.LightThrottle",Loc.T("加力","Afterburner"), Loc.T("点火油门门槛","Light-up throttle"), 0,1,.01,"", Loc.T("自动模式下推到这里才点火","In automatic mode, this is the throttle where it lights.")),
                N("Afterburner.Length",Loc.T("加力","Afterburner"), Loc.T("加力段长度","Afterburner length"), 0,2.5,.01,"m", Loc.T("0 = 自适应","0 = adaptive."))
            };
            return _all;
        }

        /// <summary>
        /// Number entry with min, max and step passed through unchanged. Several ranges start at 0
        /// because their hint gives 0 a meaning of its own, such as derive automatically, rather
        /// than a physical value.
        /// </summary>
        static FieldSpec N(string path, string group, string label, double min, double max, double step, string unit, string hint)
        { return new FieldSpec(path, group, label, FieldKind.Number, min, max, step, unit, hint); }

        static FieldSpec C(string path, string group, string label, Type choiceType, string hint)
        {
            // The range runs from 0 to the enum's value count minus one, in steps of 1, so an enum
            // with 3 values gives 0..2. A null type counts as one value, giving 0..0, and
            // ChoiceType is then set to null.
            int n = choiceType != null ? Enum.GetValues(choiceType).Length : 1;
            return new FieldSpec(path, group, label, FieldKind.Choice, 0, n - 1, 1, "", hint) { ChoiceType = choiceType };
        }

        /// <summary>
        /// A toggle is stored as a 0..1 number with step 1. Write turns it back into a bool by
        /// testing v &gt; .5.
        /// </summary>
        static FieldSpec T(string path, string group, string label, string hint)
        { return new FieldSpec(path, group, label, FieldKind.Toggle, 0, 1, 1, "", hint); }

        // 不进表、也**必须不进表**的字段：键是路径，值是理由。
        // 自检遇到这些路径不算漏。
        public static readonly Dictionary<string, string> NotInEditor = new Dictionary<string, string>
        {
            { "Length",        "手填长度的兜底值。只在「长度按部件自动算」关掉时才有意义，摆成滑杆会被拧，然后有人问「为什么改级数推力没变」——长度的账在 EngineLength 里（§94）。" },
            { "IdleThrustFrac","慢车推力占比是**读数**，不是输入：设计器按 T4 与贫油线自动反解（CalibrateIdleAuto），给入口就等于允许两个互相矛盾的真值。" },
            { "IdleN2Pct",     "同上，慢车转速也是反解出来的读数。" },
        };

        // Name / Tech / TechName / 所有嵌套组件块：不是浮点，不进滑杆表
        static readonly string[] Skipped = {
            "Name","Tech","TechName",
            "Intake","Fan","Lpc","Hpc","Hpt","Ipt","Lpt","Burner","Afterburner"
        };

        /// <summary>
        /// Returns group names in order of first appearance in All(). With the current table that
        /// is seven groups, Whole engine first and Afterburner last.
        /// </summary>
        public static List<string> Groups()
        {
            var g = new List<string>();
            foreach (var f in All()) if (!g.Contains(f.Group)) g.Add(f.Group);
            return g;
        }

        /// <summary>
        /// Matches Group by ordinary string equality and keeps table order. An unknown group gives
        /// an empty list, not null.
        /// </summary>
        public static List<FieldSpec> Of(string group)
        {
            var o = new List<FieldSpec>();
            foreach (var f in All()) if (f.Group == group) o.Add(f);
            return o;
        }

        /// <summary>
        /// Searches by the exact full path and returns the first match. It returns null when the
        /// path has no entry, and Walk counts that as a gap.
        /// </summary>
        public static FieldSpec Find(string path)
        {
            foreach (var f in All()) if (f.Path == path) return f;
            return null;
        }

        /* ---------- 覆盖自检 ---------- */

        // 设计数据里的标量字段必须要么进 All()，要么在 Skipped / NotInEditor 里。
        // 缺失不会让游戏崩，但会让面板漏一个滑杆。自检把它报出来。
        public static List<string> Uncovered()
        {
            // Starts at the root type with an empty prefix and depth 0. Walk appends every gap it
            // finds to miss.
            var miss = new List<string>();
            Walk(typeof(EngineDesignData), "", 0, miss);
            return miss;
        }

        static void Walk(Type t, string prefix, int depth, List<string> miss)
        {
            // Depth 0 is EngineDesignData itself, so fields at most two types below the root are
            // inspected and anything deeper is ignored. A null type ends the branch.
            if (t == null || depth > 2) return;
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // 带着点路径（如 Fan.Diameter），嵌套组件里的同名字段各自核对
                string path = prefix.Length == 0 ? f.Name : prefix + "." + f.Name;
                // Skipped is matched by bare field name and only at the top level, where the
                // prefix is empty. NotInEditor, checked next, is matched by full path at any
                // depth.
                if (prefix.Length == 0 && Array.IndexOf(Skipped, f.Name) >= 0) continue;
                // 不给入口的字段（见 NotInEditor 的说明）不算漏
                if (NotInEditor.ContainsKey(path)) continue;

                Type ft = f.FieldType;
                // Primitive, string and enum fields are the ones that need a table entry. Arrays
                // and generic types such as lists are neither checked nor entered, and every other
                // field type is walked as a nested block.
                if (ft.IsPrimitive || ft == typeof(string) || ft.IsEnum)
                {
                    // 在 All() 里按完整路径找，不能只比最后一段
                    if (Find(path) == null) miss.Add(path);
                }
                else if (!ft.IsArray && !ft.IsGenericType)
                {
                    // The dotted path grows by one segment per level: prefix Fan plus field
                    // Diameter gives Fan.Diameter, which is the form Find compares against.
                    Walk(ft, path, depth + 1, miss);
                }
            }
        }

        /// <summary>自检摘要。例：字段元数据 56 条（数 … / 选 … / 开关 …）｜分组 … 个｜全部有元数据</summary>
        public static string Report()
        {
            // Uncovered() runs on every call, so each report reflects the EngineDesignData type as
            // it is now.
            var all = All();
            var miss = Uncovered();
            // Only Number, Choice and Toggle are tallied. The Text entry DesignName counts toward
            // all.Count but falls in no bucket, so the current table reports 56 entries split 39 /
            // 7 / 9.
            int n = 0, c = 0, t = 0;
            foreach (var f in all)
            {
                if (f.Kind == FieldKind.Number) n++;
                else if (f.Kind == FieldKind.Choice) c++;
                else if (f.Kind == FieldKind.Toggle) t++;
            }
            // With nothing missing and the three NotInEditor paths, this produces the wording for
            // all fields having metadata plus three withheld by design. Otherwise the missing
            // paths are listed, joined with the Chinese enumeration comma.
            string cov = miss.Count == 0
                ? (NotInEditor.Count == 0 ? "全部有元数据"
                    : string.Format("全部有元数据（另有 {0} 个按设计不给入口）", NotInEditor.Count))
                : miss.Count + " 个没元数据：" + string.Join("、", miss.ToArray());
            return string.Format("字段元数据 {0} 条（数 {1} / 选 {2} / 开关 {3}）｜分组 {4} 个｜{5}", all.Count, n, c, t, Groups().Count, cov);
        }

        /* ---------- 读写 ---------- */

        /// <summary>
        /// 读设计量（把 bool/枚举都折成 double）。
        /// </summary>
        public static double Read(EngineDesignData d, string path)
        {
            // Every failure reads as 0: an unknown path, a null block on the way, a null value, or
            // an unsupported field type such as string. A returned 0 therefore does not by itself
            // tell a real zero from a field that could not be read.
            FieldInfo f = FieldAt(d, path);
            if (f == null) return 0;
            // FieldAt already resolved the owner once to find the FieldInfo. This second Resolve
            // fetches the same object so the value can be read from it.
            object o = Resolve(d, path);
            if (o == null) return 0;
            object v = f.GetValue(o);
            if (v == null) return 0;
            if (v is double) return (double)v;
            if (v is int) return (int)v;
            if (v is float) return (float)v;
            if (v is bool) return (bool)v ? 1 : 0;
            if (v.GetType().IsEnum) return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            return 0;
        }

        /// <summary>
        /// 写设计量。只认路径，不认字段名硬编码；与 Read 对称。
        /// </summary>
        public static bool Write(EngineDesignData d, string path, double v)
        {
            // Here Resolve runs before FieldAt, the reverse of Read's order. Either way, a missing
            // segment or a null block returns false and nothing is written.
            object o = Resolve(d, path, true);
            if (o == null) return false;
            FieldInfo f = FieldAt(d, path);
            if (f == null) return false;
            try
            {
                // The double is narrowed to the field's own type. Int and enum values are rounded
                // with Math.Round, which rounds halves to even: 1.6 gives 2, 2.5 gives 2 and 3.5
                // gives 4. Float is a plain cast, and bool is true only above 0.5. Any other field
                // type, string included, makes Write return false.
                if (f.FieldType == typeof(double)) f.SetValue(o, v);
                else if (f.FieldType == typeof(int)) f.SetValue(o, (int)Math.Round(v));
                else if (f.FieldType == typeof(float)) f.SetValue(o, (float)v);
                else if (f.FieldType == typeof(bool)) f.SetValue(o, v > .5);
                else if (f.FieldType.IsEnum) f.SetValue(o, Enum.ToObject(f.FieldType, (int)Math.Round(v)));
                else return false;
                // True only means SetValue ran; the value is not checked against the entry's min
                // and max here. An exception from conversion or SetValue turns into false.
                return true;
            }
            catch (Exception) { return false; }
        }

        // "A.B.C" → 最后一段所在的对象。中间为空就返回 null。
        static object Resolve(EngineDesignData d, string path) { return Resolve(d, path, false); }
        /// <summary>
        /// Walks every segment except the last, so Kind returns d itself and Fan.Diameter returns
        /// the object held in d.Fan. A field name that does not exist, or a null value on the way,
        /// returns null.
        /// </summary>
        static object Resolve(EngineDesignData d, string path, bool _)
        {
            string[] parts = path.Split('.');
            object o = d;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (o == null) return null;
                var f = o.GetType().GetField(parts[i], BindingFlags.Public | BindingFlags.Instance);
                if (f == null) return null;
                o = f.GetValue(o);
            }
            return o;
        }

        static FieldInfo FieldAt(EngineDesignData d, string path)
        {
            string[] parts = path.Split('.');
            object o = Resolve(d, path);
            if (o == null) return null;
            // The last segment is looked up on the runtime type of the resolved owner, not on a
            // declared type.
            return o.GetType().GetField(parts[parts.Length - 1], BindingFlags.Public | BindingFlags.Instance);
        }
    }
}
