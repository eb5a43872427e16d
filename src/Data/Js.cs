/*
 * Parses JSON text into a tree of Js nodes and lets callers walk that tree without null checks or
 * exceptions. Each node is tagged by Kind, and only the matching field is meaningful. Js.Parse
 * hands the text to a private Parser that moves a single cursor through it. Value looks at the
 * next non-space character and dispatches to Obj, Arr, Str, Bool or Num, and these call back into
 * Value for nested items. Malformed input is tolerated rather than rejected: stray characters are
 * skipped, literals are not checked, and any exception gives an empty node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ChanAlert.Data
{
    // 最小 JSON 读取器（自写一个够用的）：数组/对象/字符串/数字/布尔。
    // 取不到就返回一个“空节点”而不是抛异常。
    public class Js
    {
        public enum JsonKind { Null, Bool, Num, Str, Arr, Obj }
        public JsonKind Kind = JsonKind.Null;
        public bool BoolVal;
        public double NumVal;
        public string StrVal = "";
        public List<Js> Arr = new List<Js>();
        public Dictionary<string, Js> Obj = new Dictionary<string, Js>();

        public Js this[string key]
        {
            get
            {
                Js v;
                // When this node is not an object or the key is absent, a fresh Null node comes
                // back. Exists is therefore false both for a missing key and for a key whose value
                // was JSON null.
                return (Kind == JsonKind.Obj && Obj.TryGetValue(key, out v)) ? v : new Js();
            }
        }
        /// <summary>
        /// A negative or out-of-range index, or indexing a node that is not an array, gives a fresh
        /// Null node instead of throwing.
        /// </summary>
        public Js this[int i] { get { return (Kind == JsonKind.Arr && i >= 0 && i < Arr.Count) ? Arr[i] : new Js(); } }
        public int Count { get { return Kind == JsonKind.Arr ? Arr.Count : Kind == JsonKind.Obj ? Obj.Count : 0; } }
        public bool Exists { get { return Kind != JsonKind.Null; } }
        public bool IsArr { get { return Kind == JsonKind.Arr; } }
        public bool IsObj { get { return Kind == JsonKind.Obj; } }

        public string AsString()
        {
            if (Kind == JsonKind.Str) return StrVal;
            // Numbers are formatted with the invariant culture, so 3.5 becomes "3.5" on any
            // machine locale. Bools, arrays, objects and null give an empty string.
            if (Kind == JsonKind.Num) return NumVal.ToString(CultureInfo.InvariantCulture);
            return "";
        }
        public double AsDouble()
        {
            if (Kind == JsonKind.Num) return NumVal;
            // NumberStyles.Any also accepts thousands separators, so the string "1,234.5" reads as
            // 1234.5. Strings that fail to parse fall through to 0.
            if (Kind == JsonKind.Str) { double v; if (double.TryParse(StrVal, NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v; }
            return 0;
        }
        /// <summary>
        /// Math.Round uses banker's rounding by default, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public int AsInt() { return (int)Math.Round(AsDouble()); }

        // ============================ 解析 ============================
        public static Js Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return new Js();
            // Only the first value is parsed, and text after it is ignored. Any exception thrown
            // while parsing yields an empty Null node.
            try { var p = new Parser(text); return p.Value(); }
            catch { return new Js(); }
        }

        private class Parser
        {
            private string s; private int i;
            public Parser(string t) { s = t; i = 0; }
            private void Ws() { while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++; }
            public Js Value()
            {
                Ws();
                if (i >= s.Length) return new Js();
                char c = s[i];
                if (c == '{') return Obj();
                if (c == '[') return Arr();
                if (c == '"') return new Js { Kind = JsonKind.Str, StrVal = Str() };
                if (c == 't' || c == 'f') return Bool();
                // The four characters of null are skipped without being checked.
                if (c == 'n') { i += 4; return new Js(); }
                // Any other character goes to Num, which may consume nothing. Arr relies on that
                // to notice a stray character and step past it.
                return Num();
            }
            private Js Obj()
            {
                var j = new Js(); j.Kind = JsonKind.Obj; i++; // {
                while (true)
                {
                    Ws(); if (i >= s.Length) break;
                    if (s[i] == '}') { i++; break; }
                    // Commas, and any character that cannot start a key, are stepped over one at a
                    // time, so a missing comma or junk between members is tolerated.
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] != '"') { i++; continue; }
                    string k = Str(); Ws();
                    // A missing colon is tolerated, and the value is read from wherever the cursor
                    // stands.
                    if (i < s.Length && s[i] == ':') i++;
                    Js v = Value();
                    // A repeated key overwrites the earlier value, so the last occurrence wins.
                    j.Obj[k] = v;
                }
                return j;
            }
            private Js Arr()
            {
                var j = new Js(); j.Kind = JsonKind.Arr; i++; // [
                while (true)
                {
                    Ws(); if (i >= s.Length) break;
                    if (s[i] == ']') { i++; break; }
                    if (s[i] == ',') { i++; continue; }
                    int st = i;
                    Js v = Value();
                    // Stray characters that start no value are skipped one at a time.
                    if (i == st) { i++; continue; }
                    j.Arr.Add(v);
                }
                return j;
            }
            private Js Bool()
            {
                var j = new Js(); j.Kind = JsonKind.Bool;
                // Only the first letter is checked. A t advances four characters and anything else
                // advances five, matching the lengths of true and false.
                if (s[i] == 't') { j.BoolVal = true; i += 4; } else { j.BoolVal = false; i += 5; }
                return j;
            }
            private Js Num()
            {
                int st = i;
                // Consumes the longest run of digits, signs, dots and exponent letters. A run that
                // fails to parse still yields a Num node with NumVal 0.
                while (i < s.Length) { char c = s[i]; if ((c >= '0' && c <= '9') || c == '-' || c == '+' || c == '.' || c == 'e' || c == 'E') i++; else break; }
                var j = new Js(); j.Kind = JsonKind.Num;
                double v;
                if (double.TryParse(s.Substring(st, i - st), NumberStyles.Any, CultureInfo.InvariantCulture, out v)) j.NumVal = v;
                return j;
            }
            private string Str()
            {
                var sb = new StringBuilder();
                i++; // 开引号
                while (i < s.Length)
                {
                    char c = s[i];
                    if (c == '\\')
                    {
                        i++;
                        if (i >= s.Length) break;
                        char e = s[i];
                        switch (e)
                        {
                            case 'n': sb.Append('\n'); break;
                            case 't': sb.Append('\t'); break;
                            case 'r': sb.Append('\r'); break;
                            case 'b': sb.Append('\b'); break;
                            case 'f': sb.Append('\f'); break;
                            case 'u':
                                // All four hex digits must lie inside the text. If they are
                                // missing or not hex, the u is dropped and the following
                                // characters are read as plain text.
                                if (i + 4 < s.Length)
                                {
                                    int code;
                                    if (int.TryParse(s.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                                    { sb.Append((char)code); i += 4; }
                                }
                                break;
                            // Escaped quote, backslash and slash stand for the character itself,
                            // and so does any unknown escape.
                            default: sb.Append(e); break;
                        }
                        i++;
                    }
                    else
                    {
                        // An unterminated string returns everything read up to the end of the
                        // text.
                        if (c == '"') { i++; break; }
                        sb.Append(c); i++;
                    }
                }
                return sb.ToString();
            }
        }
    }
}
