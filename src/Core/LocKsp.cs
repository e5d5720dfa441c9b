/*
 * Connects Loc to the game's localization by looking up KSP.Localization.Localizer by name through
 * reflection. Install registers Detect as Loc's probe. Detect prefers a forceLang value from the
 * first GALDERO_LOC config node and otherwise classifies the game's CurrentLanguage. Gui resolves
 * '#'-prefixed keys through Localizer.Format, looking the method up once and caching it.
 */
using System;
using System.Reflection;

namespace GaldeRo.Core
{
    public static class LocKsp
    {
        private static bool _installed;
        private static MethodInfo _formatMethod;
        private static bool _formatLooked;

        public static void Install()
        {
            // Later calls do nothing; without this flag, reassigning Probe would reset Loc and
            // force another probe.
            if (_installed) { return; }
            _installed = true;
            Loc.FixPercent();
            Loc.Probe = Detect;
        }

        private static Lang? Detect()
        {
            // A forced value that Classify cannot recognise falls through to the game's language.
            Lang? forced = Loc.Classify(Forced());
            if (forced != null) { return forced; }
            try
            {
                Type loc = Type.GetType("KSP.Localization.Localizer, Assembly-CSharp");
                if (loc != null)
                {
                    PropertyInfo p = loc.GetProperty("CurrentLanguage");
                    if (p != null)
                    {
                        Lang? r = Loc.Classify(p.GetValue(null, null) as string ?? "");
                        if (r != null) { return r; }
                    }
                }
            }
            catch (Exception) { }
            // Null leaves Loc's current language unchanged. Reflection failures are swallowed and
            // end here too.
            return null;
        }

        /// <summary>
        /// 给 GUI 用的本地化:以 # 开头的键交给 KSP 的 Localizer.Format,
        /// 取不到或仍是 #autoLOC 原样时返回 "";不以 # 开头的原样返回。
        /// </summary>
        public static string Gui(string key)
        {
            if (string.IsNullOrEmpty(key)) { return ""; }
            if (key[0] != '#') { return key; }
            // The Format lookup is tried only once; if it fails, every later '#' key returns ""
            // without retrying.
            if (!_formatLooked)
            {
                _formatLooked = true;
                try
                {
                    Type loc = Type.GetType("KSP.Localization.Localizer, Assembly-CSharp");
                    if (loc != null)
                    {
                        _formatMethod = loc.GetMethod("Format", new Type[] { typeof(string) });
                    }
                }
                catch (Exception) { }
            }
            if (_formatMethod == null) { return ""; }
            try
            {
                string text = _formatMethod.Invoke(null, new object[] { key }) as string ?? "";
                if (text.Length == 0) { return ""; }
                // Text that still contains #autoLOC is treated as unresolved.
                if (text.IndexOf("#autoLOC", StringComparison.Ordinal) >= 0) { return ""; }
                return text;
            }
            catch (Exception) { }
            return "";
        }

        /// <summary>
        /// Only the first GALDERO_LOC node is read. Any missing piece or exception gives "".
        /// </summary>
        private static string Forced()
        {
            try
            {
                GameDatabase db = GameDatabase.Instance;
                if (db == null) { return ""; }
                ConfigNode[] nodes = db.GetConfigNodes("GALDERO_LOC");
                if (nodes == null || nodes.Length == 0) { return ""; }
                ConfigNode n = nodes[0];
                if (n == null) { return ""; }
                string v = n.GetValue("forceLang");
                return string.IsNullOrEmpty(v) ? "" : v.Trim();
            }
            catch (Exception) { }
            return "";
        }
    }
}
