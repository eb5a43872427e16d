using System.Collections.Generic;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>
    /// 按点路径取 JSON 值（"data.update.url"；"" = 根）。取不到给空串 / 0 / false / 空表，不抛异常。
    /// 解析交给 ChanAlert.Data.Js。
    /// </summary>
    public static class MiniJson
    {
        private static Js At(string json, string path)
        {
            Js v = Js.Parse(json);
            if (string.IsNullOrEmpty(path)) return v;
            foreach (string k in path.Split('.')) v = v[k];
            return v;
        }

        /// <summary>值的文字形式：字符串原样，数字按不变区域，布尔 "true"/"false"。</summary>
        private static string Text(Js v)
        {
            if (v.Kind == Js.JsonKind.Bool) return v.BoolVal ? "true" : "false";
            return v.AsString();
        }

        public static string Str(string json, string path) { return Text(At(json, path)); }

        public static int Int(string json, string path)
        {
            Js v = At(json, path);
            if (v.Kind == Js.JsonKind.Bool) return v.BoolVal ? 1 : 0;
            return v.AsInt();
        }

        public static bool Bool(string json, string path)
        {
            Js v = At(json, path);
            if (v.Kind == Js.JsonKind.Bool) return v.BoolVal;
            if (v.Kind == Js.JsonKind.Num) return v.NumVal != 0;
            string s = v.AsString();
            return s == "1" || s.ToLowerInvariant() == "true";
        }

        /// <summary>对象的各个键 → 值的文字形式；不是对象时给空表。</summary>
        public static Dictionary<string, string> Obj(string json, string path) { return ObjOf(At(json, path)); }

        private static Dictionary<string, string> ObjOf(Js v)
        {
            var d = new Dictionary<string, string>();
            if (v.IsObj) foreach (var kv in v.Obj) d[kv.Key] = Text(kv.Value);
            return d;
        }

        /// <summary>对象数组：每个元素一张 键 → 文字 表；不是数组时为空。</summary>
        public static IEnumerable<Dictionary<string, string>> Items(string json, string path)
        {
            Js v = At(json, path);
            var list = new List<Dictionary<string, string>>();
            for (int i = 0; i < v.Count && v.IsArr; i++)
                if (v[i].IsObj) list.Add(ObjOf(v[i]));
            return list;
        }
    }
}
