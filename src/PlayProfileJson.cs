using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace SYRONEX {
// Bounded strict JSON for play profiles and the format-preserving rewrite of the launch JSON's vmArgs arrays.
static class PlayProfileJson {
    internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    internal static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 8 * 1048576, RecursionLimit = 64 }; }
    sealed class Node { internal int Start, End; internal string Text; internal Dictionary<string, Node> Members; internal List<Node> Items; }
    sealed class Reader {
        static readonly Regex Literal = new Regex(@"\G(?:true|false|null|-?(?:0|[1-9][0-9]*)(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?)");
        readonly string s; readonly int depth; int i;
        internal Reader(string text, int depth) { s = text; this.depth = depth; }
        static Exception Bad() { return new InvalidDataException("JSON 格式无效、含重复字段或嵌套过深。"); }
        void Space() { while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++; }
        internal Node Document() { Node n = Value(1); Space(); if (i != s.Length || n.Members == null) throw Bad(); return n; }
        Node Value(int level) {
            Space(); if (i >= s.Length) throw Bad();
            var n = new Node { Start = i }; char c = s[i];
            if (c == '{' || c == '[') {
                if (level > depth) throw Bad();
                char close = c == '{' ? '}' : ']'; i++; Space();
                if (c == '{') n.Members = new Dictionary<string, Node>(StringComparer.Ordinal); else n.Items = new List<Node>();
                if (i < s.Length && s[i] == close) i++;
                else while (true) {
                    if (n.Members != null) {
                        Space(); if (i >= s.Length || s[i] != '"') throw Bad();
                        string key = Str(); Space(); if (i >= s.Length || s[i] != ':') throw Bad(); i++;
                        if (n.Members.ContainsKey(key)) throw Bad(); n.Members.Add(key, Value(level + 1));
                    } else n.Items.Add(Value(level + 1));
                    Space(); if (i >= s.Length) throw Bad();
                    char next = s[i++]; if (next == close) break; if (next != ',') throw Bad();
                }
            } else if (c == '"') n.Text = Str();
            else { Match m = Literal.Match(s, i); if (!m.Success) throw Bad(); i += m.Length; }
            n.End = i; return n;
        }
        string Str() {
            var b = new StringBuilder(); i++;
            while (true) {
                if (i >= s.Length) throw Bad(); char c = s[i++];
                if (c == '"') return b.ToString();
                if (c < ' ') throw Bad();
                if (c != '\\') { b.Append(c); continue; }
                if (i >= s.Length) throw Bad(); c = s[i++]; int k = "\"\\/bfnrt".IndexOf(c), code;
                if (k >= 0) b.Append("\"\\/\b\f\n\r\t"[k]);
                else if (c == 'u' && i + 4 <= s.Length && int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) { b.Append((char)code); i += 4; }
                else throw Bad();
            }
        }
    }
    // Strict parse (object root, no duplicate keys, bounded size and depth); values come back as JavaScriptSerializer types.
    internal static Dictionary<string, object> Object(string json, int maxBytes, int depth) {
        if (json == null || Utf8.GetByteCount(json) > maxBytes) throw new InvalidDataException("JSON 超出大小限制。");
        new Reader(json, depth).Document();
        return (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = depth + 2 }.DeserializeObject(json);
    }
    internal static void Keys(Dictionary<string, object> o, params string[] names) {
        if (o == null || o.Count != names.Length || o.Keys.Any(k => !names.Contains(k))) throw new InvalidDataException("字段不完整或含未知字段。");
    }
    // Re-emits only the vmArgs arrays (root and every windows.* branch) from the edited tree; every other byte stays.
    internal static byte[] HeapArrays(byte[] originalUtf8, Dictionary<string, object> root) {
        string text = Utf8.GetString(originalUtf8);
        var edits = new List<KeyValuePair<Node, string[]>>();
        Arrays(new Reader(text, 64).Document(), root, edits);
        var b = new StringBuilder(text);
        foreach (var edit in edits.OrderByDescending(x => x.Key.Start))
            b.Remove(edit.Key.Start, edit.Key.End - edit.Key.Start).Insert(edit.Key.Start, Emit(text, edit.Key, edit.Value));
        return Utf8.GetBytes(b.ToString());
    }
    static Exception Shape() { return new InvalidDataException("Java 启动参数结构无法核实。"); }
    static void Arrays(Node node, Dictionary<string, object> tree, List<KeyValuePair<Node, string[]>> edits) {
        Node n; object v;
        bool had = node.Members.TryGetValue("vmArgs", out n), has = tree.TryGetValue("vmArgs", out v);
        if (had != has) throw Shape();
        if (had) {
            if (n.Items == null || v is string || !(v is IEnumerable) || v is IDictionary) throw Shape();
            object[] items = ((IEnumerable)v).Cast<object>().ToArray();
            if (items.Any(x => !(x is string))) throw Shape();
            edits.Add(new KeyValuePair<Node, string[]>(n, items.Cast<string>().ToArray()));
        }
        had = node.Members.TryGetValue("windows", out n); has = tree.TryGetValue("windows", out v);
        if (had != has) throw Shape();
        if (!had) return;
        var branches = v as Dictionary<string, object>;
        if (n.Members == null || branches == null || branches.Count != n.Members.Count) throw Shape();
        foreach (KeyValuePair<string, Node> pair in n.Members) {
            object branch;
            if (!branches.TryGetValue(pair.Key, out branch) || pair.Value.Members == null || !(branch is Dictionary<string, object>)) throw Shape();
            Arrays(pair.Value, (Dictionary<string, object>)branch, edits);
        }
    }
    // Unchanged elements keep their original text; the array keeps its original opening, separator and closing whitespace.
    static string Emit(string text, Node array, string[] values) {
        List<Node> old = array.Items;
        if (old.Select(x => x.Text).SequenceEqual(values)) return text.Substring(array.Start, array.End - array.Start);
        if (values.Length == 0) return "[]";
        var raw = new Dictionary<string, Queue<string>>(StringComparer.Ordinal);
        foreach (Node item in old.Where(x => x.Text != null)) {
            if (!raw.ContainsKey(item.Text)) raw[item.Text] = new Queue<string>();
            raw[item.Text].Enqueue(text.Substring(item.Start, item.End - item.Start));
        }
        string open = old.Count == 0 ? "" : text.Substring(array.Start + 1, old[0].Start - array.Start - 1);
        string close = old.Count == 0 ? "" : text.Substring(old[old.Count - 1].End, array.End - 1 - old[old.Count - 1].End);
        string between = old.Count < 2 ? "," + open : text.Substring(old[0].End, old[1].Start - old[0].End);
        var json = Serializer();
        return "[" + open + string.Join(between, values.Select(x => { Queue<string> q; return raw.TryGetValue(x, out q) && q.Count > 0 ? q.Dequeue() : json.Serialize(x); })) + close + "]";
    }
}
}
