// Stand-in for the game's GameDatabase, AssemblyLoader and KSPUtil: loads every *.cfg under
// <root>/GameData into its root nodes. Art it does not have comes back as null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

public partial class GameDatabase
{
    static GameDatabase _instance;
    public static GameDatabase Instance { get { return _instance ?? (_instance = new GameDatabase()); } }

    public readonly List<ConfigNode> root = new List<ConfigNode>();
    string _loadedFrom;

    /// <summary>Reads every *.cfg under KSPUtil.ApplicationRootPath/GameData (again when the root changed).</summary>
    public void Load()
    {
        root.Clear();
        _loadedFrom = KSPUtil.ApplicationRootPath;
        string dir = Path.Combine(_loadedFrom ?? "", "GameData");
        if (!Directory.Exists(dir)) return;
        foreach (string f in Directory.GetFiles(dir, "*.cfg", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
        {
            ConfigNode file = ConfigNode.Load(f);
            if (file != null) root.AddRange(file.nodes);
        }
    }

    public ConfigNode[] GetConfigNodes(string typeName)
    {
        if (_loadedFrom != KSPUtil.ApplicationRootPath) Load();
        return root.Where(n => n.name == typeName).ToArray();
    }
}

public static class KSPUtil
{
    /// <summary>The game's folder, ending in a separator.</summary>
    public static string ApplicationRootPath = AppDomain.CurrentDomain.BaseDirectory;
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public Assembly assembly;
        public string name;
    }

    /// <summary>The assemblies the game has loaded: every one in this process.</summary>
    public static List<LoadedAssembly> loadedAssemblies
    {
        get
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => new LoadedAssembly { assembly = a, name = a.GetName().Name }).ToList();
        }
    }
}
