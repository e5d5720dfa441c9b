/*
 * Keeps one ledger row per problem code and tracks whether each row is active, how long it has
 * lasted and how often it has come back. Callers register problems with Raise, directly or through
 * BookFindings for a check report, and call Step once per frame. Raise stamps a row with the
 * book's current Clock and Frame, and Step compares that frame stamp to switch off runtime risks
 * that were not raised again. Records and the private index must stay in step, so rows should only
 * be added through Raise.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GaldeRo.Core
{
    // ============================================================================
    //  故障分级 + 缺陷台账去重
    //
    //  为什么需要它：
    //    设计检查和运行态原本各算各的——同一条设计事实，检查器报一次、运行态又报
    //    一次，玩家看到的是两份"事故"，其实只有一份。
    //
    //  做法：所有"问题"统一登记进 FaultBook，按 (Code) 去重——同一个 Code 在台账里
    //  只占一行，后来的调用只刷新它的状态、不再新增。
    //
    //  分级：
    //    设计警告 (Design)  —— FAIL/WARN 的设计项；惩罚"飞机本身有缺陷"
    //    运行风险 (Risk)    —— 当前工况下的风险（趋近喘振、未点火等）
    //    故障事件 (Fault)   —— 已经实质发生的物理损伤
    //
    //  这是纯数据、纯逻辑的 Core 类：不引用 UnityEngine。
    //
    //  运行风险在上一帧没再登记时由 Step 清掉；设计警告与故障事件一旦登记就常驻，
    //  只能 Clear 或 Reset。
    // ============================================================================

    // 单条台账记录
    public sealed class FaultRecord
    {
        public string Code = "";
        public FaultTier Tier;
        public FaultSeverity Severity = FaultSeverity.Minor;
        public string Variable = "";     // 出问题的变量（如 "OPR"、"喘振裕度"、"TT4"）
        public double Value;             // 当时的值（取最小的那次）
        public double Limit;             // 限值
        public string Unit = "";
        public string Impact = "";       // 对后果的影响，人话
        public string Recovery = "";     // 怎么恢复，人话
        public bool Active;               // 当前是否仍成立
        public int Count = 1;             // 累计发生次数（清掉后再出现才 +1）
        public double Duration;           // 累计持续时间（秒）
        public double FirstSeen;          // 第一次发生的仿真时间
        public double LastSeen;           // 最近一次发生的仿真时间
        public int LastFrame;             // 最近一次发生的帧号

        // 是否计入惩罚：非设计警告，或严重度达到 Major
        public bool EverPenalized => Tier != FaultTier.Design || Severity >= FaultSeverity.Major;

        public string TierName
        {
            get
            {
                switch (Tier)
                {
                    case FaultTier.Design: return "设计警告";
                    case FaultTier.Risk: return "运行风险";
                    default: return "故障事件";
                }
            }
        }

        public string Describe()
        {
            // The unit is appended only when non-empty and the value keeps four significant
            // digits, so Variable TT4, Value 1723.456 and Unit K give "TT4 1723 K".
            string varStr = string.IsNullOrEmpty(Unit) ? string.Format("{0} {1:G4}", Variable, Value)
                                                       : string.Format("{0} {1:G4} {2}", Variable, Value, Unit);
            return string.Format("[{0}/{1}] {2}｜{3}｜{4}｜持续 {5:F1} s ×{6}{7}",
                TierName, Severity, Code, varStr,
                Active ? "进行中" : "已恢复", Duration, Count,
                string.IsNullOrEmpty(Impact) ? "" : "｜" + Impact);
        }
    }

    // 缺陷台账：去重的真相源
    public sealed class FaultBook
    {
        /// <summary>
        /// Holds the same FaultRecord objects as Records, keyed by code, so Find avoids scanning
        /// the list; Raise writes to both collections and Reset clears both.
        /// </summary>
        private readonly Dictionary<string, FaultRecord> _index = new Dictionary<string, FaultRecord>();

        public List<FaultRecord> Records = new List<FaultRecord>();
        public int Count => Records.Count;
        public int Deduped;          // 被去重吸收掉的重复登记次数（诊断用）
        public double Clock;         // 台账自己的仿真时间轴（秒）
        public int Frame;            // 台账帧计数——风险过期判断用

        public void Reset()
        {
            Records.Clear();
            _index.Clear();
            Deduped = 0;
            Clock = 0.0;
            Frame = 0;
        }

        public FaultRecord Find(string code)
        {
            // Null or empty codes are never indexed, so they return null without reaching
            // TryGetValue, which would throw on a null key.
            if (string.IsNullOrEmpty(code)) return null;
            FaultRecord r;
            return _index.TryGetValue(code, out r) ? r : null;
        }

        // 登记一条问题。
        //  · 已存在：刷新状态，不新增；之前已被清掉则计数+1，否则算一次去重拦截。
        //  · 不存在：新增。
        // 返回 true = 新登记（首次发生）；false = 已存在（被去重）。
        public bool Raise(string code, FaultTier tier, FaultSeverity severity,
                          string variable, double value, double limit,
                          string unit, string impact, string recovery)
        {
            // A null or empty code is ignored and returns false, the same result as a duplicate.
            if (string.IsNullOrEmpty(code)) return false;

            FaultRecord existing = Find(code);
            if (existing != null)
            {
                bool resurface = !existing.Active;   // 之前被清掉过
                existing.LastSeen = Clock;
                existing.LastFrame = Frame;
                // Tier and severity are only ever raised, by enum order, never lowered; a Risk row
                // re-raised at a higher tier is no longer expired by Step.
                existing.Active = true;
                // 保留"最重的那次"的分级与严重度
                if (tier > existing.Tier) existing.Tier = tier;
                if (severity > existing.Severity) existing.Severity = severity;
                // Only Value is refreshed this way; Limit, Variable, Unit, Impact and Recovery
                // keep their first registration.
                if (value < existing.Value) existing.Value = value;
                if (resurface) existing.Count++;    // "第 N 次发生"=清掉后又出现，而不是每帧心跳
                else Deduped++;
                // A risk raised on ten consecutive frames ends with Count 1 and Deduped 9.
                return false;
            }

            FaultRecord r = new FaultRecord();
            r.Code = code;
            r.Tier = tier;
            r.Severity = severity;
            r.Variable = variable ?? "";
            r.Value = value;
            r.Limit = limit;
            r.Unit = unit ?? "";
            r.Impact = impact ?? "";
            r.Recovery = recovery ?? "";
            r.Active = true;
            r.FirstSeen = Clock;
            r.LastSeen = Clock;
            r.LastFrame = Frame;
            Records.Add(r);
            _index[code] = r;
            return true;
        }

        // 每帧推进时间轴并回收到期的风险条目
        public void Step(double dt)
        {
            // A non-positive dt returns before Frame advances, so such a call adds no duration and
            // expires no risk.
            if (dt <= 0.0) return;
            Clock += dt;
            Frame++;
            for (int i = 0; i < Records.Count; i++)
            {
                FaultRecord r = Records[i];
                if (!r.Active) continue;
                if (r.Tier == FaultTier.Design)
                {
                    r.Duration += dt;    // 设计警告常驻，只累计时长
                    continue;
                }
                // A risk stays active only if Raise stamped it in the frame just before this
                // Step's increment: raised at Frame 5, the next Step makes Frame 6 and keeps it;
                // another Step with no new Raise makes Frame 7, 5 is not 6, and the row goes
                // inactive. The condition must therefore be raised between consecutive Steps on
                // every frame that it holds.
                if (r.Tier == FaultTier.Risk)
                {
                    // 上一帧没被再次登记就算条件不再成立，直接清掉
                    if (r.LastFrame != Frame - 1) r.Active = false;
                    else r.Duration += dt;
                    continue;
                }
                r.Duration += dt;        // 故障事件不自行清除
            }
        }

        // 显式清除（事件或风险）。
        public void Clear(string code)
        {
            FaultRecord r = Find(code);
            // Unknown codes are ignored; the row keeps its history, and the next Raise of this
            // code counts as a new occurrence.
            if (r != null) r.Active = false;
        }

        // 把所有运行风险撤掉；不碰设计警告与故障事件。
        public void ExpireRisks()
        {
            for (int i = 0; i < Records.Count; i++)
                if (Records[i].Tier == FaultTier.Risk) Records[i].Active = false;
        }

        public FaultSeverity Worst
        {
            get
            {
                // Starting at Note means an empty book, or one with no active rows, reports Note.
                FaultSeverity w = FaultSeverity.Note;
                for (int i = 0; i < Records.Count; i++)
                    if (Records[i].Active && Records[i].Severity > w) w = Records[i].Severity;
                return w;
            }
        }

        public int ActiveCount
        {
            get { int c = 0; for (int i = 0; i < Records.Count; i++) if (Records[i].Active) c++; return c; }
        }

        // 便捷：把检查报告里的非 OK 项登记为设计警告
        public void BookFindings(CheckReport rep, TechLevel tech = null)
        {
            // Each finding is keyed by its Message text, so two findings with the same message
            // share one row and the second only adds to Deduped.
            if (rep == null || rep.Findings == null) return;
            for (int i = 0; i < rep.Findings.Count; i++)
            {
                Finding f = rep.Findings[i];
                if (f == null || f.LevelValue == "OK") continue;
                // Any level other than OK and FAIL, such as WARN, is booked as Minor; only FAIL
                // reaches Major, the threshold EverPenalized applies to design rows.
                FaultSeverity sev = (f.LevelValue == "FAIL") ? FaultSeverity.Major : FaultSeverity.Minor;
                Raise(f.Message, FaultTier.Design, sev, string.IsNullOrEmpty(f.Key) ? "判据" : f.Key,
                      f.Value, f.Limit, f.Unit,
                      f.LevelValue == "FAIL" ? "设计不成立，飞行中降额运转" : "踩线，性能不宽裕",
                      "回编辑器改设计");
            }
        }

        // 判断一条运行态问题是否与设计问题同源（两次都是同一条事实 → 应归并为一条故障展示）
        public bool DesignOverlapsRuntime(CheckReport rep, out string code)
        {
            // Uses Message as the key, as BookFindings does, and reports the first non-OK finding
            // whose row is active at Risk tier or above; code stays empty when none matches.
            code = "";
            if (rep == null || rep.Findings == null) return false;
            for (int i = 0; i < rep.Findings.Count; i++)
            {
                Finding f = rep.Findings[i];
                if (f == null || f.LevelValue == "OK") continue;
                FaultRecord rec = Find(f.Message);
                if (rec != null && rec.Tier >= FaultTier.Risk && rec.Active)
                {
                    code = f.Message;
                    return true;
                }
            }
            return false;
        }

        // 可读展示
        public string Describe(int maxLines = 8)
        {
            if (Records.Count == 0) return "缺陷台账：空";
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("缺陷台账：{0} 条（进行中 {1}｜最重 {2}｜去重拦截 {3} 次）",
                Records.Count, ActiveCount, Worst, Deduped);
            int shown = 0;
            // shown advances together with i, so it ends at the smaller of Records.Count and
            // maxLines; with 11 records and the default 8, eight rows are printed and the trailer
            // reports 3 more.
            for (int i = 0; i < Records.Count && shown < maxLines; i++, shown++)
            {
                sb.Append("\n  ");
                sb.Append(Records[i].Describe());
            }
            if (Records.Count > shown) sb.AppendFormat("\n  ……还有 {0} 条", Records.Count - shown);
            return sb.ToString();
        }
    }
}
