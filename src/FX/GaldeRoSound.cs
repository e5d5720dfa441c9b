using System;
using System.Collections.Generic;
using System.Text;
using GaldeRo.Core;
using UnityEngine;

namespace GaldeRo.FX
{
    /// <summary>
    /// 分层引擎声：九条循环音层挂在零件上，每帧按转速、油门、加力与这台设计的「嗓音」调音量和音高。
    /// RSE 在场且在放声时我们退到 0.35（设计里 ForceOwnBaseSound 打开则不让）。
    /// </summary>
    public sealed class GaldeRoSound
    {
        /// <summary>
        /// Per-design multipliers that VoiceOf derives once and Update then applies to every
        /// frame's layers.
        /// </summary>
        public struct Voice
        {
            public float NozzleR, Pitch, Roar, Fan, Whine;
        }

        /// <summary>
        /// Index i names the clip ClipOf(i), the Burns flag and the slot _src[i], so these three
        /// arrays must keep the same order and length SpecCount.
        /// </summary>
        private static readonly string[] Ids = new string[SpecCount] { "idle", "big180", "res250", "fan", "whine", "hiss", "rumble", "ab_roar", "ab_rumble" };
        // 要燃烧才有的层：没在烧（滑行、风车）时静音，机械声照响。
        private static readonly bool[] Burns = new bool[SpecCount] { false, true, false, false, false, true, true, true, true };
        public const int SpecCount = 9;
        public const float RseDuck = 0.35f;
        const string RseModule = "RSE_Engines";

        /// <summary>
        /// True once at least one clip was found and attached. Update does nothing while it is
        /// false.
        /// </summary>
        public bool Attached;
        public string Status = "";
        /// <summary>
        /// A slot stays null when its clip is missing; Update and Detach skip null slots.
        /// </summary>
        private readonly AudioSource[] _src = new AudioSource[SpecCount];
        private EngineDesignData _design;
        private Voice _voice;
        /// <summary>
        /// The tip Mach that this design reaches at 100% spool. ShockGain measures overspeed
        /// against it.
        /// </summary>
        private double _designTip;
        /// <summary>
        /// Set only in Attach, so a change in RSE state takes effect only after the next Attach.
        /// </summary>
        private float _duck = 1f;

        /// <summary>
        /// Returns -1 for an id that is not in Ids.
        /// </summary>
        public static int IndexOf(string id) { return Array.IndexOf(Ids, id); }

        public static string ClipOf(int i) { return "GaldeRo/Sounds/" + Ids[i]; }

        public static bool ClipExists(string clip) { return GameDatabase.Instance.ExistsAudioClip(clip); }

        /// <summary>Overall loudness by spool: nearly silent at rest, idle clearly quieter than full.</summary>
        public static float SpoolWeight(double spool)
        {
            double s = Math.Max(0.0, Math.Min(1.0, spool));
            // Weight is 0.03 at rest, about 0.24 at spool 0.5 (0.5^2.2 ≈ 0.218) and 1.0 at full,
            // so loudness grows slowly until high spool.
            return (float)(0.03 + 0.97 * Math.Pow(s, 2.2));
        }

        /// <summary>One layer's shape at spool, afterburner fraction ab and throttle x, before voice and weight.</summary>
        public static void LayerAt(int layer, float spool, float ab, double x, out float volume, out float pitch)
        {
            float s = Mathf.Clamp01(spool), a = Mathf.Clamp01(ab), t = Mathf.Clamp01((float)x);
            volume = 0f; pitch = 1f;
            // The layer index must be within 0..SpecCount-1; any other value throws when Ids is
            // indexed.
            switch (Ids[layer])
            {
                // Idle rises over the first quarter of spool, then fades: s=0.25 gives 0.6·1·0.85
                // = 0.51, s=1 gives 0.6·1·0.4 = 0.24.
                case "idle": volume = 0.6f * Mathf.Clamp01(s * 4f) * (1f - 0.6f * s); pitch = 0.7f + 0.5f * s; break;
                // Follows throttle rather than spool, with a small floor so it never fully
                // vanishes.
                case "big180": volume = 0.04f + 0.96f * Mathf.Pow(t, 1.5f); pitch = 0.8f + 0.3f * s; break;
                // 共振只在转速扫过它的时候响：0 转与满转都不响。
                case "res250": volume = 0.45f * Mathf.Pow(Mathf.Sin(Mathf.PI * s), 2f); pitch = 0.9f + 0.2f * s; break;
                case "fan": volume = 0.7f * Mathf.Pow(s, 1.5f); pitch = 0.6f + 0.7f * s; break;
                // Whine keeps a 0.2 floor at zero spool while its pitch sweeps from 0.5 to 1.6.
                case "whine": volume = 0.2f + 0.5f * s; pitch = 0.5f + 1.1f * s; break;
                case "hiss": volume = 0.6f * t * t; pitch = 0.9f + 0.2f * t; break;
                case "rumble": volume = 0.2f + 0.5f * t; pitch = 0.8f + 0.2f * s; break;
                case "ab_roar": volume = 0.9f * a; pitch = 0.9f + 0.1f * a; break;
                case "ab_rumble": volume = 0.6f * a; pitch = 0.7f; break;
            }
        }

        /// <summary>
        /// Blade-tip shock on the whine: a supersonic design carries a little of it at design speed,
        /// overspeed past design adds more, a subsonic design none until its tips go past Mach 1.
        /// </summary>
        public static float ShockGain(double tipMach, double designTipMach)
        {
            // The first term adds the design's own supersonic margin and the second adds overspeed
            // past the larger of design and Mach 1. For example, design 1.2 at tip 1.2 gives 1.05
            // and at tip 1.4 gives 1.55. A subsonic design 0.9 at tip 1.1 gives 1.25.
            double g = 1.0 + 0.25 * Math.Max(0.0, Math.Min(tipMach, designTipMach) - 1.0)
                + 2.5 * Math.Max(0.0, tipMach - Math.Max(designTipMach, 1.0));
            return (float)Math.Min(g, 2.5);
        }

        /// <summary>
        /// Bigger nozzles sound lower; jet roar falls with bypass, the fan layer rises with it; the
        /// narrow-band whine comes from the compressor stages (and the fan when there is one).
        /// </summary>
        public static Voice VoiceOf(EngineDesignData d)
        {
            var v = new Voice();
            v.NozzleR = GaldeRoMeshBuilder.NozzleExitRadius(d);
            // Pitch goes as the square root of reference over exit radius, clamped to 0.5..2, and
            // the radius floor keeps a zero radius from dividing by zero. A nozzle four times the
            // reference radius gives 0.5.
            v.Pitch = Mathf.Clamp(Mathf.Sqrt((float)GaldeRoWaterfall.RefNozzleRadius / Mathf.Max(v.NozzleR, 0.05f)), 0.5f, 2f);
            double bpr = d.BypassRatio();
            // A bypass ratio of 0 keeps full roar and a ratio of 3 halves it.
            v.Roar = (float)(1.0 / Math.Sqrt(1.0 + bpr));
            // The fan weight is 0 without a fan, 0.67 at a bypass ratio of 0.5 and 1 from a ratio
            // of 1 upward.
            v.Fan = d.HasFan ? Mathf.Clamp01((float)(2.0 * bpr / (1.0 + bpr))) : 0f;
            int stages = d.Lpc.Stages + d.Hpc.Stages;
            // Ten compressor stages plus a fan give 0.3 + 0.35 + 0.3 = 0.95. The cap of 1.2 is
            // reached at 17 stages with a fan.
            v.Whine = Mathf.Min(1.2f, 0.3f + 0.035f * stages + (d.HasFan ? 0.3f : 0f));
            return v;
        }

        public static string DescribeVoice(EngineDesignData d)
        {
            Voice v = VoiceOf(d);
            return string.Format(Loc.T("出口半径 {0:F2} m｜音高 ×{1:F2}｜宽带 {2:F2}｜风扇 {3:F2}｜高频 {4:F2}",
                "exit radius {0:F2} m | pitch ×{1:F2} | roar {2:F2} | fan {3:F2} | whine {4:F2}"), v.NozzleR, v.Pitch, v.Roar, v.Fan, v.Whine);
        }

        public static string DescribePlan(float spool, float ab)
        {
            var sb = new StringBuilder();
            sb.AppendFormat(Loc.T("转速 {0:P0} 加力 {1:P0}：", "spool {0:P0} ab {1:P0}: "), spool, ab);
            for (int i = 0; i < SpecCount; i++)
            {
                float v, p;
                // Spool also stands in for throttle, and the printed volumes leave out voice, air,
                // duck and SoundGain, so they only show the shape of each layer.
                LayerAt(i, spool, ab, spool, out v, out p);
                sb.AppendFormat(" {0} {1:F2}/{2:F2}", Ids[i], v * SpoolWeight(spool), p);
            }
            return sb.ToString();
        }

        public void Attach(Part part, EngineDesignData d)
        {
            // Clears any earlier sources first, so that calling Attach again does not stack a
            // second set of AudioSources on the part.
            Detach();
            _design = d;
            _voice = VoiceOf(d);
            TechLevel t = d.Tech;
            // A fan design is limited by the fan's tip Mach and a fanless one by the compressor's.
            _designTip = d.HasFan ? t.MaxTipMachFan : t.MaxTipMachComp;
            _duck = DuckOf(part, d);
            var missing = new List<string>();
            int n = 0;
            for (int i = 0; i < SpecCount; i++)
            {
                AudioClip clip = GameDatabase.Instance.GetAudioClip(ClipOf(i));
                if (clip == null) { missing.Add(Ids[i]); continue; }
                AudioSource s = part.gameObject.AddComponent<AudioSource>();
                s.clip = clip;
                s.loop = true;
                // Each source starts looping at zero volume, so Update only has to set volume and
                // pitch and never has to start playback.
                s.volume = 0f;
                s.Play();
                _src[i] = s;
                n++;
            }
            // Partial sets still count as attached, and Status lists the layers that are missing.
            Attached = n > 0;
            Status = string.Format(Loc.T("{0}/{1} 层", "{0}/{1} layers"), n, SpecCount)
                + (missing.Count > 0 ? Loc.T("｜缺：", " | missing: ") + string.Join(" ", missing.ToArray()) : "")
                + (_duck < 1f ? Loc.T("｜RSE 在放声，退到 0.35", " | RSE sounding, ducked to 0.35") : "");
        }

        public void Update(double throttle, double spoolPct, double abFrac, bool running, double alt)
        {
            if (!Attached) return;
            // Afterburner is forced to zero when the engine is not running, whatever abFrac says.
            float s = Mathf.Clamp01((float)spoolPct), a = running ? Mathf.Clamp01((float)abFrac) : 0f;
            // 空气越稀声音越小，真空里也不完全没声（舱内还能听到机体传声）。
            float air = 0.3f + 0.7f * (float)Math.Exp(-Math.Max(0.0, alt) / 10000.0);
            float master = SpoolWeight(s) * air * _duck * (float)_design.SoundGain;
            // Tip Mach scales linearly with spoolPct, which is not clamped here, so spool above
            // 100% feeds the overspeed term of ShockGain.
            float shock = ShockGain(_designTip * Math.Max(0.0, spoolPct), _designTip);
            for (int i = 0; i < SpecCount; i++)
            {
                if (_src[i] == null) continue;
                float v, p;
                LayerAt(i, s, a, throttle, out v, out p);
                if (!running && Burns[i]) v = 0f;
                // Idle, res250 and the two afterburner layers get no voice multiplier; only their
                // pitch is voiced.
                switch (Ids[i])
                {
                    case "fan": v *= _voice.Fan; break;
                    case "whine": v *= _voice.Whine * shock; break;
                    case "big180": case "hiss": case "rumble": v *= _voice.Roar; break;
                }
                _src[i].volume = v * master;
                _src[i].pitch = p * _voice.Pitch;
            }
        }

        public void Detach()
        {
            for (int i = 0; i < SpecCount; i++)
            {
                // Unity removes the components at the end of the frame, but the slots are cleared
                // now, so Attached and Update stop at once.
                if (_src[i] != null) UnityEngine.Object.Destroy(_src[i]);
                _src[i] = null;
            }
            Attached = false;
        }

        // ── RSE 探测：它不在时一律报「不在」，九层都我们放 ──

        public static bool RseInstalled() { return Dependencies.RseInstalled(); }

        private static PartModule RseModuleOn(Part part)
        {
            // Without RSE installed this always yields null, so every Rse* query reports absent or
            // inactive.
            if (!RseInstalled() || part == null || part.Modules == null) return null;
            for (int i = 0; i < part.Modules.Count; i++)
                if (part.Modules[i] != null && part.Modules[i].moduleName == RseModule) return part.Modules[i];
            return null;
        }

        public static bool RseOnPart(Part part) { return RseModuleOn(part) != null; }

        public static bool RseActive(Part part)
        {
            PartModule m = RseModuleOn(part);
            // Active means only that the module is enabled; whether it is actually playing is not
            // checked.
            return m != null && m.enabled;
        }

        public static string RseState(Part part)
        {
            if (!RseInstalled()) return Loc.T("不在", "absent");
            PartModule m = RseModuleOn(part);
            if (m == null) return Loc.T("零件上没挂", "not on this part");
            return m.enabled ? Loc.T("启用", "enabled") : Loc.T("停用", "disabled");
        }

        /// <summary>Names of the sound groups in its MODULE node of the part's config.</summary>
        private static List<string> RseGroupList(Part part)
        {
            var r = new List<string>();
            // Groups come from the part's prefab config, not from the live module, and that config
            // is read only when the module is on the part.
            if (RseModuleOn(part) == null || part.partInfo == null || part.partInfo.partConfig == null) return r;
            foreach (ConfigNode m in part.partInfo.partConfig.GetNodes("MODULE"))
                if (m.GetValue("name") == RseModule)
                    foreach (ConfigNode g in m.GetNodes())
                        if (!r.Contains(g.name)) r.Add(g.name);
            return r;
        }

        public static string RseGroups(Part part)
        {
            var g = RseGroupList(part);
            return g.Count == 0 ? Loc.T("无", "none") : string.Join(" ", g.ToArray());
        }

        public static string RseGroupMatch(Part part)
        {
            var g = RseGroupList(part);
            // This report ignores ForceOwnBaseSound, which DuckOf does check.
            if (!RseActive(part) || g.Count == 0) return Loc.T("不接管：九层都我们放", "no takeover: all nine layers are ours");
            return string.Format(Loc.T("它有 {0} 组在放声：我们九层都退到 {1:F2}", "{0} group(s) sounding: all nine of ours duck to {1:F2}"), g.Count, RseDuck);
        }

        public static string RseAbReport(Part part, EngineDesignData d)
        {
            if (!d.Afterburner.Enabled) return Loc.T("没有加力：加力两层一直静音", "no afterburner: both afterburner layers stay silent");
            return string.Format(Loc.T("加力两层（ab_roar、ab_rumble）我们放，音量 ×{0:F2}", "afterburner layers (ab_roar, ab_rumble) are ours, volume ×{0:F2}"),
                DuckOf(part, d));
        }

        // RSE 在放声且设计没要求自己放底噪时退到 RseDuck。
        static float DuckOf(Part part, EngineDesignData d)
        {
            // Both conditions are needed: an active RSE module ducks our sound unless the design
            // asks to keep its own base sound.
            return !d.ForceOwnBaseSound && RseActive(part) ? RseDuck : 1f;
        }
    }
}
