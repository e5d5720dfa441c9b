/*
 * Detects at run time whether the Waterfall and RocketSoundEnhancement assemblies are loaded, by
 * scanning AssemblyLoader's list for a name match. Satisfied requires both. Report turns the two
 * results into one status line, and LogOnce writes an error containing that line at most once per
 * session when either is absent.
 */
using System;
using System.Text;

namespace GaldeRo.Core
{
    /// <summary>
    /// 硬依赖探测：Waterfall 与
    /// RocketSoundEnhancement 两颗生产 mod。它们的自定义类/字段在别的程序集里，
    /// 我们绝不在编译期引用——命名 Assembly 名随 KSP 安装位置变，只能运行时探。
    /// 所有调用点须降级（真机未装不影响编译，Satisfied=false 时出错提示）。
    /// </summary>
    public static class Dependencies
    {
        public const string WaterfallDll = "Waterfall";
        public const string RseDll = "RocketSoundEnhancement";

        static bool _logged;

        /// <summary>
        /// The needle may appear anywhere in the loaded name, ignoring case. Entries whose assembly
        /// is null are skipped, and any exception during the scan yields false.
        /// </summary>
        public static bool Installed(string needle)
        {
            try
            {
                var list = AssemblyLoader.loadedAssemblies;
                if (list == null) return false;
                for (int i = 0; i < list.Count; i++)
                {
                    var la = list[i];
                    if (la == null || la.assembly == null) continue;
                    string n = la.name ?? "";
                    if (n.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        public static bool WaterfallInstalled() { return Installed(WaterfallDll); }
        public static bool RseInstalled() { return Installed(RseDll); }

        /// <summary>
        /// Rescans the assembly list on every read.
        /// </summary>
        public static bool Satisfied { get { return WaterfallInstalled() && RseInstalled(); } }

        /// <summary>状态一句话，供工坊/面板粘贴（如实：只说探到什么/没探到什么）。</summary>
        public static string Report()
        {
            bool wf = WaterfallInstalled(), rse = RseInstalled();
            var sb = new StringBuilder();
            sb.AppendFormat("Waterfall {0}｜RSE {1}｜硬依赖满足 {2}",
                wf ? "有" : "缺（没有尾焰）", rse ? "有" : "缺（干态声音只剩我们那几层）", (wf && rse) ? "对" : "不对");
            return sb.ToString();
        }

        public static void LogOnce()
        {
            if (_logged) return;
            // The flag is set before the check, so a first call that finds both installed also
            // suppresses any later logging.
            _logged = true;
            if (Satisfied) return;
            UnityEngine.Debug.LogError("[GaldeRo] 缺少必需依赖：" + Report()
                + "。GaldeRo 从第五阶段起硬依赖 Waterfall（羽流）与 RocketSoundEnhancement（干态声音），请安装这两个 mod，否则尾焰/声音不完整。");
        }
    }
}
