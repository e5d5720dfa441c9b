// Stand-in for the game's Localizer: reads Localization { <lang> { key = text } } nodes from
// GameDatabase; CurrentLanguage can be set.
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
                ConfigNode lang = loc.GetNode(CurrentLanguage);
                string text = lang != null ? lang.GetValue(key) : null;
                if (text != null) return text.Replace("\\n", "\n");
            }
            return key;
        }
    }
}
