// Stand-in for the game's Localizer: reads Localization { <lang> { key = text } } nodes from
// GameDatabase; CurrentLanguage can be set (a language it has no table for reads en-us).
using System.Collections.Generic;

namespace KSP.Localization
{
    public static class Localizer
    {
        public static string CurrentLanguage { get; set; } = "en-us";

        public static string Format(string key)
        {
            if (string.IsNullOrEmpty(key) || key[0] != '#') return key;
            foreach (ConfigNode loc in GameDatabase.Instance.GetConfigNodes("Localization"))
            {
                ConfigNode lang = loc.GetNode(CurrentLanguage) ?? loc.GetNode("en-us");
                string text = lang != null ? lang.GetValue(key) : null;
                if (text != null) return text.Replace("\\n", "\n");
            }
            return key;
        }
    }
}
