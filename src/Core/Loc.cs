/*
 * Holds the process-wide UI language and a two-way table of Chinese and English string pairs. Each
 * call to T adds to that table as a side effect. The language is resolved lazily: reading Current
 * or ProbeState runs EnsureReady once, which applies the percent-format tweak and asks the
 * installed probe delegate. Setting Probe clears the ready flag so the next read probes again,
 * while setting Current directly skips probing. Canonical and EnglishOf only know strings that
 * have already passed through T, and HintIndex uses them to find table keys registered in either
 * language.
 */
using System;
using System.Collections.Generic;

namespace GaldeRo.Core
{
    public static class Loc
    {
        /// <summary>
        /// Stays false until EnsureReady has run or Current was assigned; assigning Probe sets it
        /// back to false.
        /// </summary>
        private static bool _ready;
        private static int _fallbacks;
        private static Func<Lang?> _probe;
        private static bool _percentFixed;
        /// <summary>
        /// Chinese stays in effect when no probe is installed or the probe recognises nothing.
        /// </summary>
        private static Lang _current = Lang.Chinese;
        private static string _probeState = "没装";

        /// <summary>
        /// Ordinal comparison keeps lookups exact; both tables only grow and are never cleared.
        /// </summary>
        private static readonly Dictionary<string, string> _enToZh = new Dictionary<string, string>(System.StringComparer.Ordinal);
        private static readonly Dictionary<string, string> _zhToEn = new Dictionary<string, string>(System.StringComparer.Ordinal);

        public static Func<Lang?> Probe
        {
            set
            {
                _probe = value;
                _ready = false;
            }
        }

        public static Lang Current
        {
            get
            {
                EnsureReady();
                return _current;
            }
            set
            {
                _current = value;
                _ready = true;
            }
        }

        public static bool IsEnglish { get { return Current == Lang.English; } }

        public static int Fallbacks { get { return _fallbacks; } }

        /// <summary>
        /// Runs at most once per process. It clones the current culture's number format and, if
        /// either percent pattern is not 1, sets both to 1, which puts the percent sign directly
        /// after the number (0.7 with P0 gives 70%). Assigning NumberFormat to a read-only culture
        /// throws; the catch swallows that and the flag stays set, so there is no retry.
        /// </summary>
        public static void FixPercent()
        {
            if (_percentFixed) { return; }
            _percentFixed = true;
            try
            {
                System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.CurrentCulture;
                System.Globalization.NumberFormatInfo nf = (System.Globalization.NumberFormatInfo)ci.NumberFormat.Clone();
                if (nf.PercentPositivePattern != 1 || nf.PercentNegativePattern != 1)
                {
                    nf.PercentPositivePattern = 1;
                    nf.PercentNegativePattern = 1;
                    ci.NumberFormat = nf;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// 取当前语言的文字,同时登记中英对照。英文为空时退回中文并计一次漏翻。
        /// </summary>
        public static string T(string zh, string en)
        {
            // Pairs are registered only when both sides are non-empty and differ. Exact strings
            // overwrite earlier pairs, but trimmed forms are added only if absent, so a padded
            // label still maps by its trimmed text without replacing an exact entry.
            if (!string.IsNullOrEmpty(en) && !string.IsNullOrEmpty(zh) && en != zh)
            {
                _enToZh[en] = zh;
                _zhToEn[zh] = en;
                string enTrim = en.Trim();
                string zhTrim = zh.Trim();
                if (enTrim.Length > 0 && zhTrim.Length > 0 && enTrim != zhTrim)
                {
                    if (!_enToZh.ContainsKey(enTrim)) { _enToZh[enTrim] = zhTrim; }
                    if (!_zhToEn.ContainsKey(zhTrim)) { _zhToEn[zhTrim] = enTrim; }
                }
            }
            // Reading IsEnglish may trigger the first probe. In Chinese mode zh is returned
            // without counting anything; only English mode with an empty en counts a fallback.
            if (!IsEnglish) { return zh; }
            if (string.IsNullOrEmpty(en))
            {
                _fallbacks++;
                return zh;
            }
            return en;
        }

        /// <summary>
        /// Maps an English string seen by T back to its Chinese form, trying the exact text and
        /// then its trimmed form. Unknown text comes back unchanged, and null or empty is returned
        /// as is.
        /// </summary>
        public static string Canonical(string text)
        {
            if (string.IsNullOrEmpty(text)) { return text; }
            string hit;
            if (_enToZh.TryGetValue(text, out hit)) { return hit; }
            string trimmed = text.Trim();
            if (trimmed.Length != text.Length && _enToZh.TryGetValue(trimmed, out hit)) { return hit; }
            return text;
        }

        /// <summary>
        /// Diagnostic text: the positive percent pattern ("?" if reading it throws) and how 0.7
        /// formats with P0 under the current culture.
        /// </summary>
        public static string PercentProbe()
        {
            string pat = "?";
            try { pat = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.PercentPositivePattern.ToString(); }
            catch (Exception) { }
            return string.Format(Loc.T("模式 {0}｜样例 {1}", "pattern {0} | sample {1}"), pat, (0.7).ToString("P0"));
        }

        /// <summary>
        /// True when 0.7 formatted as P0 contains no space, as it does once FixPercent has taken
        /// effect.
        /// </summary>
        public static bool PercentTight { get { return (0.7).ToString("P0").IndexOf(' ') < 0; } }

        /// <summary>
        /// Counts English keys, including the extra trimmed keys.
        /// </summary>
        public static int PairCount { get { return _enToZh.Count; } }

        /// <summary>`Canonical` 的反方向:没有对照返回 null。</summary>
        public static string EnglishOf(string zh)
        {
            if (string.IsNullOrEmpty(zh)) { return null; }
            string hit;
            if (_zhToEn.TryGetValue(zh, out hit)) { return hit; }
            string trimmed = zh.Trim();
            if (trimmed.Length != zh.Length && _zhToEn.TryGetValue(trimmed, out hit)) { return hit; }
            return null;
        }

        public static string Name(Lang l) { return l == Lang.English ? "English" : "中文"; }

        /// <summary>
        /// Checks run in this order: any CJK ideograph in U+4E00 to U+9FFF means Chinese; then the
        /// words chinese or english anywhere; then tokens split on '-', '_', space and '.'. Among
        /// tokens, zh, cn, cht or chs win over en. For example "en_US" gives English, "en-CN" gives
        /// Chinese, and "fr" gives null.
        /// </summary>
        public static Lang? Classify(string s)
        {
            if (string.IsNullOrEmpty(s)) { return null; }
            s = s.Trim();
            if (s.Length == 0) { return null; }
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] >= '\u4e00' && s[i] <= '\u9fff') { return Lang.Chinese; }
            }
            string lower = s.ToLowerInvariant();
            if (lower.IndexOf("chinese", StringComparison.Ordinal) >= 0) { return Lang.Chinese; }
            if (lower.IndexOf("english", StringComparison.Ordinal) >= 0) { return Lang.English; }
            string[] parts = lower.Split(new char[] { '-', '_', ' ', '.' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] == "zh" || parts[i] == "cn" || parts[i] == "cht" || parts[i] == "chs") { return Lang.Chinese; }
            }
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] == "en") { return Lang.English; }
            }
            return null;
        }

        /// <summary>
        /// _ready is set before the probe runs, so a probe that reads Current returns early instead
        /// of recursing. If the probe throws or returns null, _current keeps its previous value.
        /// The last line keeps the exception state rather than overwriting it.
        /// </summary>
        private static void EnsureReady()
        {
            if (_ready) { return; }
            _ready = true;
            FixPercent();
            if (_probe == null)
            {
                _probeState = "没装（读的是缺省值）";
                return;
            }
            Lang? found = null;
            try { found = _probe(); }
            catch (Exception) { _probeState = "抛异常"; }
            if (found.HasValue)
            {
                _current = found.Value;
                _probeState = "认出 " + Name(found.Value);
                return;
            }
            if (_probeState != "抛异常") { _probeState = "装了但认不出语言"; }
        }

        public static string ProbeState
        {
            get
            {
                // Triggers a pending probe first, so the state reflects the probe currently
                // installed.
                EnsureReady();
                return _probeState;
            }
        }

        public static string Report()
        {
            // The labels here are fixed Chinese and do not go through T.
            return string.Format("语言 {0}｜漏翻 {1} 句｜探测 {2}", Name(Current), Fallbacks, ProbeState);
        }
    }

    /// <summary>
    /// 提示表查询。表的键按类装载时的语言登记，所以先按原样找，再经 Canonical（英→中）与 EnglishOf（中→英）各找一次。
    /// </summary>
    public static class HintIndex
    {
        public static string Find(IDictionary<string, string> table, string label)
        {
            // Canonical returns the label itself when it is unknown, so the second lookup can
            // repeat the first. Null is returned for an empty label or when none of the three keys
            // hit.
            if (string.IsNullOrEmpty(label)) { return null; }
            string hit;
            if (table.TryGetValue(label, out hit)) { return hit; }
            string zh = Loc.Canonical(label);
            if (table.TryGetValue(zh, out hit)) { return hit; }
            string en = Loc.EnglishOf(label);
            if (en != null && table.TryGetValue(en, out hit)) { return hit; }
            return null;
        }
    }
}
