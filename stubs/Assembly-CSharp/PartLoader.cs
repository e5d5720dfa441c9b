// Stand-in for the game's PartLoader and AvailablePart: one AvailablePart per GameDatabase PART node, each with a
// prefab Part; BuildPart makes a live part from the config the same way.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public class AvailablePart
{
    public string name, title, tags;
    public float cost;
    public Part partPrefab;
    public ConfigNode partConfig;
}

public static class PartLoader
{
    static ConfigNode[] _loadedFrom = new ConfigNode[0];
    static List<AvailablePart> _parts = new List<AvailablePart>();
    static bool _pluginsLoaded;

    /// <summary>Built from GameDatabase PART nodes (again whenever the database changed).</summary>
    public static List<AvailablePart> LoadedPartsList
    {
        get
        {
            ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes("PART");
            if (nodes.SequenceEqual(_loadedFrom)) return _parts;
            _loadedFrom = nodes;
            _parts = new List<AvailablePart>();
            foreach (ConfigNode n in nodes)
            {
                var ap = new AvailablePart
                {
                    name = n.GetValue("name"),
                    title = KSP.Localization.Localizer.Format(n.GetValue("title") ?? ""),
                    tags = n.GetValue("tags") ?? "",
                    cost = Num(n.GetValue("cost")),
                    partConfig = n,
                };
                ap.partPrefab = BuildPart(ap);
                ap.partPrefab.enabled = false;
                foreach (PartModule m in ap.partPrefab.Modules) m.enabled = false;
                UnityEngine.Object.DontDestroyOnLoad(ap.partPrefab);
                _parts.Add(ap);
            }
            return _parts;
        }
    }

    public static AvailablePart getPartInfoByName(string name) => LoadedPartsList.Find(p => p.name == name);

    /// <summary>
    /// The one way to make a live part (used for the prefab, editor ships and vessels): a new GameObject with a
    /// Part, a `model` child, the config's attach nodes and mass, and one module per MODULE node created by class
    /// name and given Load(MODULE node) (KSPField values, then OnLoad). Call part.StartModules(state) once it is
    /// placed (vessel set) to run OnStart.
    /// </summary>
    public static Part BuildPart(AvailablePart ap)
    {
        ConfigNode cfg = ap.partConfig;
        var go = new GameObject(ap.name);
        Part p = go.AddComponent<Part>();
        p.partInfo = ap;
        p.partName = ap.name;
        p.mass = p.prefabMass = Num(cfg.GetValue("mass"));
        new GameObject("model").transform.SetParent(go.transform, false);
        foreach (ConfigNode.Value v in cfg.values)
        {
            if (!v.name.StartsWith("node_stack_", StringComparison.Ordinal)) continue;
            float[] f = v.value.Split(',').Select(Num).ToArray();
            p.attachNodes.Add(new AttachNode
            {
                id = v.name.Substring("node_stack_".Length),
                position = new Vector3(f[0], f[1], f[2]),
                orientation = f.Length > 5 ? new Vector3(f[3], f[4], f[5]) : Vector3.up,
                size = f.Length > 6 ? (int)f[6] : 1,
            });
        }
        foreach (ConfigNode mn in cfg.GetNodes("MODULE"))
        {
            Type t = ModuleType(mn.GetValue("name"));
            if (t == null) { Debug.LogWarning("[PartLoader] " + ap.name + ": no module class " + mn.GetValue("name")); continue; }
            var m = (PartModule)go.AddComponent(t);
            p.Modules.Add(m);
            m.Load(mn);
        }
        return p;
    }

    // The game loads the plugin DLLs beside it; the stand-in loads those next to the program on the first miss.
    static Type ModuleType(string name)
    {
        Type t = FindLoaded(name);
        if (t != null || _pluginsLoaded) return t;
        _pluginsLoaded = true;
        foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            try { Assembly.LoadFrom(dll); } catch (Exception) { }
        return FindLoaded(name);
    }

    static Type FindLoaded(string name)
    {
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
            foreach (Type t in types)
                if (t != null && t.Name == name && typeof(PartModule).IsAssignableFrom(t)) return t;
        }
        return null;
    }

    static float Num(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;
}
