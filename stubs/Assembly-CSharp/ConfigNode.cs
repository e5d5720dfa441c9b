// Stand-in for the game's ConfigNode: its text format (name = value lines, NODE { ... } blocks,
// // comments), parsed and saved.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public class ConfigNode
{
    public class Value
    {
        public string name;
        public string value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public string name;
    public List<Value> values = new List<Value>();
    public List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name; }

    public string GetValue(string name)
    {
        foreach (Value v in values) if (v.name == name) return v.value;
        return null;
    }

    public string[] GetValues(string name)
    {
        var r = new List<string>();
        foreach (Value v in values) if (v.name == name) r.Add(v.value);
        return r.ToArray();
    }

    public bool HasValue(string name) { return GetValue(name) != null; }

    public bool TryGetValue(string name, ref string value)
    {
        string v = GetValue(name);
        if (v == null) return false;
        value = v;
        return true;
    }

    public bool SetValue(string name, string value, bool createIfNotFound = false)
    {
        foreach (Value v in values)
            if (v.name == name) { v.value = value; return true; }
        if (!createIfNotFound) return false;
        values.Add(new Value(name, value));
        return true;
    }

    public ConfigNode GetNode(string name)
    {
        foreach (ConfigNode n in nodes) if (n.name == name) return n;
        return null;
    }

    public ConfigNode[] GetNodes(string name)
    {
        var r = new List<ConfigNode>();
        foreach (ConfigNode n in nodes) if (n.name == name) r.Add(n);
        return r.ToArray();
    }

    public ConfigNode[] GetNodes() { return nodes.ToArray(); }

    public ConfigNode AddNode(string name)
    {
        var n = new ConfigNode(name);
        nodes.Add(n);
        return n;
    }

    public ConfigNode AddNode(ConfigNode node)
    {
        nodes.Add(node);
        return node;
    }

    public void RemoveNodes(string name) { nodes.RemoveAll(n => n.name == name); }

    public void CopyTo(ConfigNode target)
    {
        foreach (Value v in values) target.values.Add(new Value(v.name, v.value));
        foreach (ConfigNode n in nodes) target.nodes.Add(n.CreateCopy());
    }

    public ConfigNode CreateCopy()
    {
        var c = new ConfigNode(name);
        CopyTo(c);
        return c;
    }

    /// <summary>Reads a file; its top-level values and nodes become this root's children.</summary>
    public static ConfigNode Load(string path)
    {
        if (!File.Exists(path)) return null;
        return Parse(File.ReadAllText(path));
    }

    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pending = null;
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            string line = raw;
            int c = line.IndexOf("//", StringComparison.Ordinal);
            if (c >= 0) line = line.Substring(0, c);
            line = line.Trim();
            while (line.Length > 0)
            {
                if (line[0] == '{')
                {
                    var n = stack.Peek().AddNode(pending ?? "");
                    pending = null;
                    stack.Push(n);
                    line = line.Substring(1).Trim();
                    continue;
                }
                if (line[0] == '}')
                {
                    if (stack.Count > 1) stack.Pop();
                    line = line.Substring(1).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                int br = line.IndexOfAny(new[] { '{', '}' });
                if (eq >= 0 && (br < 0 || eq < br))
                {
                    if (pending != null) { stack.Peek().AddNode(pending); pending = null; }
                    string key = line.Substring(0, eq).Trim();
                    string rest = line.Substring(eq + 1);
                    int close = rest.IndexOf('}');
                    string val = close >= 0 ? rest.Substring(0, close) : rest;
                    stack.Peek().values.Add(new Value(key, val.Trim()));
                    line = close >= 0 ? rest.Substring(close).Trim() : "";
                    continue;
                }
                string word = br >= 0 ? line.Substring(0, br).Trim() : line;
                if (word.Length > 0) pending = word;
                line = br >= 0 ? line.Substring(br).Trim() : "";
            }
        }
        return root;
    }

    public bool Save(string path)
    {
        var sb = new StringBuilder();
        foreach (Value v in values) sb.Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes) n.Write(sb, 0);
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, sb.ToString());
        return true;
    }

    void Write(StringBuilder sb, int depth)
    {
        string pad = new string('\t', depth);
        sb.Append(pad).Append(name).Append('\n').Append(pad).Append("{\n");
        foreach (Value v in values) sb.Append(pad).Append('\t').Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes) n.Write(sb, depth + 1);
        sb.Append(pad).Append("}\n");
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        Write(sb, 0);
        return sb.ToString();
    }
}
