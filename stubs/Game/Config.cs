// Stand-in for the game (Assembly-CSharp): ConfigNode, which reads and writes the game's config
// text, and GameDatabase, which holds every config file under GameData.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

// A node of config text:
//     key = value          // a comment
//     NAME
//     {
//         key = value
//         CHILD { key = value }
//     }
// Load returns a root node holding the file's values and nodes; Save writes a node's values and
// nodes the same way, so the two round-trip.
public class ConfigNode
{
    public class Value
    {
        public string name;
        public string value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public string name;
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() : this("") { }
    public ConfigNode(string name) { this.name = name ?? ""; }

    // Null when the file is missing.
    public static ConfigNode Load(string file)
    {
        if (!File.Exists(file)) return null;
        return Parse(File.ReadAllText(file));
    }

    public static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode("root");
        Stack<ConfigNode> stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pendingName = null; // a node name whose brace is on a later line

        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            string line = raw.TrimStart('\uFEFF');
            int cut = line.IndexOf("//", StringComparison.Ordinal);
            if (cut >= 0) line = line.Substring(0, cut);

            StringBuilder word = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '=')
                {
                    // A value runs to the end of the line; a closing brace at its very end closes
                    // the node it sits in.
                    string key = word.ToString().Trim();
                    string val = line.Substring(i + 1).Trim();
                    int closes = 0;
                    while (val.EndsWith("}", StringComparison.Ordinal) && stack.Count - closes > 1)
                    {
                        val = val.Substring(0, val.Length - 1).TrimEnd();
                        closes++;
                    }
                    if (key.Length > 0) stack.Peek().values.Add(new Value(key, val));
                    for (int k = 0; k < closes; k++) stack.Pop();
                    word.Clear();
                    pendingName = null;
                    i = line.Length;
                }
                else if (c == '{')
                {
                    string n = word.ToString().Trim();
                    if (n.Length == 0) n = pendingName ?? "";
                    ConfigNode child = new ConfigNode(n);
                    stack.Peek().nodes.Add(child);
                    stack.Push(child);
                    word.Clear();
                    pendingName = null;
                }
                else if (c == '}')
                {
                    if (stack.Count > 1) stack.Pop();
                    word.Clear();
                    pendingName = null;
                }
                else word.Append(c);
            }
            string rest = word.ToString().Trim();
            if (rest.Length > 0) pendingName = rest;
        }
        return root;
    }

    public bool Save(string file)
    {
        File.WriteAllText(file, ToString());
        return true;
    }

    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        Write(sb, 0);
        return sb.ToString();
    }

    private void Write(StringBuilder sb, int depth)
    {
        string pad = new string('\t', depth);
        foreach (Value v in values) sb.Append(pad).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes)
        {
            sb.Append(pad).Append(n.name).Append('\n');
            sb.Append(pad).Append("{\n");
            n.Write(sb, depth + 1);
            sb.Append(pad).Append("}\n");
        }
    }

    // The first value of that name, or null.
    public string GetValue(string name)
    {
        foreach (Value v in values) if (v.name == name) return v.value;
        return null;
    }

    public bool HasValue(string name) { return GetValue(name) != null; }

    public ConfigNode GetNode(string name)
    {
        foreach (ConfigNode n in nodes) if (n.name == name) return n;
        return null;
    }

    public ConfigNode[] GetNodes(string name)
    {
        List<ConfigNode> list = new List<ConfigNode>();
        foreach (ConfigNode n in nodes) if (n.name == name) list.Add(n);
        return list.ToArray();
    }

    public void AddValue(string name, object value)
    {
        string text = value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value);
        // A value is one line.
        text = (text ?? "").Replace("\r", " ").Replace("\n", " ");
        values.Add(new Value(name, text));
    }

    public ConfigNode AddNode(string name)
    {
        ConfigNode n = new ConfigNode(name);
        nodes.Add(n);
        return n;
    }
}

// Every top-level node of every .cfg file under KSPUtil.ApplicationRootPath/GameData, ready once
// Load has read them.
public class GameDatabase
{
    public static GameDatabase Instance = new GameDatabase();

    private readonly List<ConfigNode> roots = new List<ConfigNode>();
    private bool ready;

    public bool IsReady() { return ready; }

    public void Load()
    {
        ready = false;
        roots.Clear();
        string dir = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
        if (Directory.Exists(dir))
        {
            string[] files = Directory.GetFiles(dir, "*.cfg", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string f in files)
            {
                ConfigNode file = ConfigNode.Load(f);
                if (file != null) roots.AddRange(file.nodes);
            }
        }
        ready = true;
    }

    public ConfigNode[] GetConfigNodes(string typeName)
    {
        List<ConfigNode> list = new List<ConfigNode>();
        foreach (ConfigNode n in roots) if (n.name == typeName) list.Add(n);
        return list.ToArray();
    }
}
