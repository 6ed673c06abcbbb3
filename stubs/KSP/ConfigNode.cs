// Stand-in for KSP's ConfigNode: named values and child nodes, read from and written to KSP's
// text format (NAME { key = value ... }, // comments).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

public class ConfigNode
{
    public class Value
    {
        public string name, value, comment;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public class ValueList : IEnumerable<Value>
    {
        internal readonly List<Value> items = new List<Value>();
        public int Count { get { return items.Count; } }
        public Value this[int index] { get { return items[index]; } }
        public IEnumerator<Value> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public class ConfigNodeList : IEnumerable<ConfigNode>
    {
        internal readonly List<ConfigNode> items = new List<ConfigNode>();
        public int Count { get { return items.Count; } }
        public ConfigNode this[int index] { get { return items[index]; } }
        public IEnumerator<ConfigNode> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public string name;
    public string id = "";
    public ValueList values = new ValueList();
    public ConfigNodeList nodes = new ConfigNodeList();

    public ConfigNode() { name = ""; }
    public ConfigNode(string name) { this.name = name; }

    public string GetValue(string name)
    {
        foreach (Value v in values.items) if (v.name == name) return v.value;
        return null;
    }

    public string[] GetValues(string name)
    {
        List<string> list = new List<string>();
        foreach (Value v in values.items) if (v.name == name) list.Add(v.value);
        return list.ToArray();
    }

    public bool HasValue(string name) { return GetValue(name) != null; }

    public void AddValue(string name, object value) { values.items.Add(new Value(name, Text(value))); }

    public bool SetValue(string name, string newValue, bool createIfNotFound = false)
    {
        foreach (Value v in values.items) if (v.name == name) { v.value = newValue; return true; }
        if (createIfNotFound) AddValue(name, newValue);
        return createIfNotFound;
    }

    public bool SetValue(string name, object newValue, bool createIfNotFound = false) { return SetValue(name, Text(newValue), createIfNotFound); }



    private static string Text(object value)
    {
        if (value == null) return "";
        if (value is float) return ((float)value).ToString("G9", CultureInfo.InvariantCulture);
        if (value is double) return ((double)value).ToString("G17", CultureInfo.InvariantCulture);
        if (value is IFormattable) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
        return value.ToString();
    }

    public ConfigNode GetNode(string name)
    {
        foreach (ConfigNode n in nodes.items) if (n.name == name) return n;
        return null;
    }

    public ConfigNode[] GetNodes(string name) { return nodes.items.FindAll(n => n.name == name).ToArray(); }
    public ConfigNode[] GetNodes() { return nodes.items.ToArray(); }
    public bool HasNode(string name) { return GetNode(name) != null; }

    public ConfigNode AddNode(string name)
    {
        ConfigNode n = new ConfigNode(name);
        nodes.items.Add(n);
        return n;
    }

    public ConfigNode AddNode(ConfigNode node)
    {
        nodes.items.Add(node);
        return node;
    }


    public void RemoveNodes(string name) { nodes.items.RemoveAll(n => n.name == name); }

    public ConfigNode CreateCopy()
    {
        ConfigNode copy = new ConfigNode(name) { id = id };
        foreach (Value v in values.items) copy.values.items.Add(new Value(v.name, v.value) { comment = v.comment });
        foreach (ConfigNode n in nodes.items) copy.nodes.items.Add(n.CreateCopy());
        return copy;
    }

    public bool TryGetValue(string name, ref string value)
    {
        string v = GetValue(name);
        if (v == null) return false;
        value = v;
        return true;
    }

    public bool TryGetValue(string name, ref bool value)
    {
        bool parsed;
        if (!bool.TryParse(GetValue(name), out parsed)) return false;
        value = parsed;
        return true;
    }

    public bool TryGetValue(string name, ref int value)
    {
        int parsed;
        if (!int.TryParse(GetValue(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return false;
        value = parsed;
        return true;
    }

    public bool TryGetValue(string name, ref float value)
    {
        float parsed;
        if (!float.TryParse(GetValue(name), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) return false;
        value = parsed;
        return true;
    }

    public bool TryGetValue(string name, ref double value)
    {
        double parsed;
        if (!double.TryParse(GetValue(name), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) return false;
        value = parsed;
        return true;
    }

    /// <summary>Reads a file; the returned node holds the file's top-level values and nodes.</summary>
    public static ConfigNode Load(string fileFullName)
    {
        if (!File.Exists(fileFullName)) return null;
        return Parse(File.ReadAllText(fileFullName));
    }

    public static ConfigNode Parse(string text)
    {
        ConfigNode root = new ConfigNode("root");
        Stack<ConfigNode> stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pendingName = null;
        foreach (string rawLine in text.Replace("\r", "").Split('\n'))
        {
            string line = rawLine;
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) line = line.Substring(0, comment);
            ParseLine(line, stack, ref pendingName);
        }
        return root;
    }

    private static void ParseLine(string line, Stack<ConfigNode> stack, ref string pendingName)
    {
        while (true)
        {
            line = line.Trim();
            if (line.Length == 0) return;
            int eq = line.IndexOf('='), open = line.IndexOf('{'), close = line.IndexOf('}');
            if (eq >= 0 && (open < 0 || eq < open) && (close < 0 || eq < close))
            {
                // key = value, the value running to the end of the line or to a closing brace.
                string key = line.Substring(0, eq).Trim();
                string rest = line.Substring(eq + 1);
                int end = rest.IndexOf('}');
                string value = end >= 0 ? rest.Substring(0, end) : rest;
                if (pendingName != null) { stack.Peek().AddNode(pendingName); pendingName = null; }
                stack.Peek().AddValue(key, value.Trim());
                if (end < 0) return;
                line = rest.Substring(end);
                continue;
            }
            if (open >= 0 && (close < 0 || open < close))
            {
                string name = line.Substring(0, open).Trim();
                if (name.Length == 0) name = pendingName ?? "";
                pendingName = null;
                stack.Push(stack.Peek().AddNode(name));
                line = line.Substring(open + 1);
                continue;
            }
            if (close >= 0)
            {
                if (pendingName != null) { stack.Peek().AddNode(pendingName); pendingName = null; }
                if (stack.Count > 1) stack.Pop();
                line = line.Substring(close + 1);
                continue;
            }
            // A bare word names the node whose brace opens on a later line.
            if (pendingName != null) stack.Peek().AddNode(pendingName);
            pendingName = line;
            return;
        }
    }

    /// <summary>Writes this node's values and child nodes as a file's top level.</summary>
    public bool Save(string fileFullName)
    {
        StringBuilder text = new StringBuilder();
        WriteContents(text, 0);
        File.WriteAllText(fileFullName, text.ToString());
        return true;
    }

    private void WriteContents(StringBuilder text, int depth)
    {
        string indent = new string('\t', depth);
        foreach (Value v in values.items) text.Append(indent).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (ConfigNode n in nodes.items)
        {
            text.Append(indent).Append(n.name).Append('\n').Append(indent).Append("{\n");
            n.WriteContents(text, depth + 1);
            text.Append(indent).Append("}\n");
        }
    }

    public override string ToString()
    {
        StringBuilder text = new StringBuilder();
        text.Append(name).Append("\n{\n");
        WriteContents(text, 1);
        text.Append("}\n");
        return text.ToString();
    }
}
