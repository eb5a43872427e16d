/*
 * Loads one trading day's list of hot-money seat trades as Rec rows. It tries a per-day TSV cache
 * first, then a third-party JSON endpoint, then the seat list from LhbFeed filtered to seats that
 * carry a nickname tag. Fetch drives the chain and stops at the first non-empty result. Only
 * third-party results are written back through SaveCache, so a day served by the fallback is tried
 * against the endpoint again on the next call. Each source reports why it came back empty through
 * an out string, and Fetch joins both reasons into one message when nothing is found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 游资席位每日数据源
    ///
    /// 两条明确标注的兜底链路（绝不静默回退到任何模拟数据）：
    ///   第 1 条（主）：第三方游资数据接口
    ///                  返回当天的游资买卖明细（外号、席位名、题材、买入/卖出/净额）。
    ///   第 2 条（兜底）：东方财富官方龙虎榜（复用 <see cref="LhbFeed"/>），
    ///                  取席位明细里带游资外号标签的那些。
    /// 两条都失败时返回 null，由调用方在状态栏写真实原因。
    ///
    /// 每天一份 TSV 缓存（youzi/yyyyMMdd.tsv），缓存优先、刷新才重拉，避免重复打接口。
    ///
    /// 第三方接口：
    ///   响应：{"code":...,"msg":"...","data":[{ yzmc / yyb / gpdm / gpmc / gl / mrje / mcje / jlrje }, ...]}
    ///         88886 表示免费额度用完。
    ///   这是商业第三方服务，可能随时变动——失败就落回东财龙虎榜，必须如实告诉用户。
    /// </summary>
    public static class YouziFeed
    {
        /// <summary>
        /// One seat's trade in one stock on the fetched day, shared by all three sources. The TSV
        /// cache stores the nine fields Youzi through Net in declaration order; Src is not stored
        /// and is set by whichever path loads the row.
        /// </summary>
        public class Rec
        {
            public string Youzi = "";      // 游资外号
            public string Yyb = "";        // 营业部
            public string Code = "";       // 带市场前缀 sh/sz/bj
            public string Pure = "";       // 纯代码
            public string Name = "";       // 股票名
            public string Concept = "";   // 题材/概念
            public double Buy;             // 买入额(元)
            public double Sell;            // 卖出额(元)
            public double Net;             // 净额(元)
            public string Src = "";        // api / cache / em
        }

        /// <summary>取某天的游资明细。force=true 忽略缓存强制重拉。note 写数据来源。</summary>
        public static List<Rec> Fetch(DateTime date, out string err, out string note, bool force)
        {
            err = "";
            note = "";
            List<Rec> cached;
            // Unless forced, a non-empty cache wins. LoadCache returns an empty list for a missing
            // or unreadable file, and that falls through to the network.
            if (!force)
            {
                cached = LoadCache(date);
                if (cached != null && cached.Count > 0)
                {
                    for (int i = 0; i < cached.Count; i++) cached[i].Src = "cache";
                    note = "本地缓存";
                    return cached;
                }
            }
            // ---- 主通道：第三方游资接口 ----
            string e1;
            // FromStockApi always assigns e1, so the error-message branch below can read it even
            // when the call returned null.
            List<Rec> a1 = FromStockApi(date, out e1);
            if (a1 != null && a1.Count > 0)
            {
                for (int i = 0; i < a1.Count; i++) a1[i].Src = "api";
                // Only this path refreshes the cache. With force=true the cache read is skipped,
                // but a successful fetch still overwrites the day's file.
                SaveCache(date, a1);
                note = "第三方游资接口";
                return a1;
            }
            // ---- 兜底：东财官方龙虎榜 ----
            string e2;
            List<Rec> a2 = FromEastMoney(date, out e2);
            if (a2 != null && a2.Count > 0)
            {
                for (int i = 0; i < a2.Count; i++) a2[i].Src = "em";
                note = "东财龙虎榜兜底";
                // 兜底数据不写缓存
                return a2;
            }
            // 两条都没拿到：拼一句能定位根因的话
            if (e1.IndexOf("88886") >= 0) err = "第三方游资接口今天的 1000 次免费额度被抢完了（不是本程序的问题）";
            else if (e1.Length > 0) err = e1;
            else err = "第三方接口这天没有数据";
            // By here err holds the third-party reason, the quota sentence whenever e1 contains
            // 88886, and the fallback's reason is appended after a full-width semicolon.
            if (e2.Length > 0) err += "；东财龙虎榜也没有：" + e2;
            else err += "；东财龙虎榜这天也没有匹配到已知游资席位";
            // Null rather than an empty list signals that both sources failed; err then carries
            // both reasons for the caller.
            return null;
        }

        // ---------------- 主通道 ----------------

        private static List<Rec> FromStockApi(DateTime date, out string err)
        {
            // Requests the day as yyyy-MM-dd, parses the JSON body and maps each data element to a
            // Rec. Every failure returns null with a reason in err, which Fetch later searches for
            // 88886.
            err = "";
            string ds = date.ToString("yyyy-MM-dd");
            string url = "https://www.stockapi.com.cn/v1/youzi/all?date=" + ds;
            string body;
            try
            {
                body = MarketData.HttpGet(url, "https://www.stockapi.com.cn/");
            }
            catch (Exception ex) { err = "连接失败：" + ex.Message; return null; }
            // An empty body is reported as a failure, not as a day without data.
            if (string.IsNullOrEmpty(body)) { err = "返回为空"; return null; }
            Js root = Js.Parse(body);
            // 游资数据在 data 字段；同时显式识别 88886（免费额度用完）
            string msg = root["msg"].AsString();
            int apiCode = root["code"].AsInt();
            Js data = root["data"];
            // A missing or non-array data field means the request was refused. Code 88886 is
            // written into the message text so that Fetch's substring check recognises the quota
            // case.
            if (data == null || !data.IsArr)
            {
                err = "接口返回异常";
                if (apiCode == 88886) err = "接口返回异常(88886：今日免费额度已用完)";
                if (msg.Length > 0) err = err + "（" + msg + "）";
                return null;
            }
            // An empty array is a valid answer meaning no seats were listed for that date.
            if (data.Count == 0) { err = "这天没有游资上榜"; return null; }
            List<Rec> list = new List<Rec>(data.Count);
            for (int i = 0; i < data.Count; i++)
            {
                Js it = data[i];
                Rec r = new Rec();
                r.Youzi = it["yzmc"].AsString();      // 游资名称
                r.Yyb = it["yyb"].AsString();         // 营业部
                r.Pure = it["gpdm"].AsString();       // 股票代码
                r.Name = it["gpmc"].AsString();
                r.Concept = it["gl"].AsString();
                r.Buy = it["mrje"].AsDouble();        // 买入额(元)
                r.Sell = it["mcje"].AsDouble();       // 卖出额(元)
                r.Net = it["jlrje"].AsDouble();       // 净额(元)
                // The prefixed code is derived from the bare code, e.g. 600000 becomes sh600000
                // (see ToMarketCode).
                r.Code = ToMarketCode(r.Pure);
                // Rows without a stock code are dropped. Rows without a seat nickname are kept
                // under a placeholder so they still appear.
                if (r.Pure.Length == 0) continue;
                if (r.Youzi.Length == 0) r.Youzi = "未标注";
                list.Add(r);
            }
            // If every element lacked a code, the result is reported the same way as an empty day.
            if (list.Count == 0) { err = "这天没有游资上榜"; return null; }
            return list;
        }

        // ---------------- 兜底通道 ----------------

        private static List<Rec> FromEastMoney(DateTime date, out string err)
        {
            // Rebuilds Rec rows from LhbFeed seats. Any exception from the fetch or the mapping is
            // logged and turned into a null result with the message in err.
            err = "";
            int rawSeats = 0;
            try
            {
                List<LhbFeed.Seat> seats = LhbFeed.Fetch(date);
                if (seats == null || seats.Count == 0)
                {
                    err = "东财龙虎榜这天没有数据（非交易日，或还没到 18:00 公布）";
                    return null;
                }
                // Kept only so the no-match message can say how many seats were examined.
                rawSeats = seats.Count;
                // 只取带外号标签的席位（排掉 机构）。按 标的+席位 去重，防止同一席位重复记账
                List<Rec> list = new List<Rec>();
                HashSet<string> have = new HashSet<string>();
                for (int i = 0; i < seats.Count; i++)
                {
                    LhbFeed.Seat s = seats[i];
                    if (s == null) continue;
                    string tag = s.HotTag;
                    if (string.IsNullOrEmpty(tag)) continue;
                    if (tag == "机构") continue;
                    // The key is market code plus branch name, so the first seat seen for a stock
                    // and branch wins. For example, the same branch listed twice under one stock
                    // yields one row.
                    string k = s.MarketCode + "|" + s.DeptName;
                    if (have.Contains(k)) continue;
                    have.Add(k);
                    Rec r = new Rec();
                    r.Youzi = tag;
                    r.Yyb = s.DeptName;
                    r.Code = s.MarketCode;
                    r.Pure = s.Code;
                    r.Name = "";                    // 下面批量补
                    r.Concept = s.Reason;
                    r.Buy = s.Buy;
                    r.Sell = s.Sell;
                    r.Net = s.Net;
                    r.Src = "em";
                    // Seats without a market code are dropped, since FillNames and the cache key
                    // rows on Code.
                    if (r.Code.Length == 0) continue;
                    list.Add(r);
                }
                if (list.Count == 0)
                {
                    err = "东财龙虎榜这天有 " + rawSeats + " 个席位，但没有一个匹配到已知游资外号";
                    return null;
                }
                // Seats carry no stock name, so names are looked up for the whole list in one pass
                // before returning.
                FillNames(list);
                return list;
            }
            catch (Exception ex) { ErrLog.Note("YouziFeed.FromEastMoney", ex); err = "东财龙虎榜抓取失败：" + ex.Message; return null; }
        }

        /// <summary>
        /// 东财龙虎榜不带股票名，用 MarketData.GetQuotes 批量补一次。
        /// 补不到就用纯代码顶上，只影响界面显示 —— 绝不在这里编造。
        /// </summary>
        private static void FillNames(List<Rec> list)
        {
            // Errors never escape: a failed batch is logged and skipped, and any row still without
            // a name shows its bare code.
            try
            {
                List<string> codes = new List<string>();
                for (int i = 0; i < list.Count; i++)
                {
                    string c = list[i].Code;
                    // Codes are de-duplicated so each stock is quoted once even when several seats
                    // traded it.
                    if (c.Length > 0 && !codes.Contains(c)) codes.Add(c);
                }
                // 每 40 只一批
                Dictionary<string, string> nameMap = new Dictionary<string, string>();
                // Quotes are requested 40 codes at a time; e.g. 95 distinct codes go out as
                // batches of 40, 40 and 15.
                for (int off = 0; off < codes.Count; off += 40)
                {
                    int cnt = Math.Min(40, codes.Count - off);
                    List<string> sub = codes.GetRange(off, cnt);
                    try
                    {
                        Dictionary<string, Quote> qs = MarketData.GetQuotes(sub);
                        if (qs == null) continue;
                        foreach (KeyValuePair<string, Quote> kv in qs)
                        {
                            if (kv.Value != null && !string.IsNullOrEmpty(kv.Value.Name))
                                nameMap[kv.Key] = kv.Value.Name;
                        }
                    }
                    catch (Exception ex) { ErrLog.Note("YouziFeed.FillNames", ex); }
                }
                for (int i = 0; i < list.Count; i++)
                {
                    string nm;
                    if (nameMap.TryGetValue(list[i].Code, out nm)) list[i].Name = nm;
                    // Runs whether or not a quote was found, so a missing name becomes the pure
                    // code rather than an empty string.
                    if (list[i].Name.Length == 0) list[i].Name = list[i].Pure;
                }
            }
            catch (Exception ex) { ErrLog.Note("YouziFeed.FillNames.outer", ex); }
        }

        // ---------------- 代码归一 ----------------

        private static string ToMarketCode(string code)
        {
            // Maps a bare six-character code to a lower-case prefixed one by its first digit: 6, 5
            // or 9 give sh, 0 to 3 give sz, 4 or 8 give bj, and anything else gives sh. Longer
            // input is taken as already prefixed and only lower-cased, e.g. SZ000001 becomes
            // sz000001. Empty input and other lengths give an empty string.
            try
            {
                if (string.IsNullOrEmpty(code)) return "";
                if (code.Length > 6) return code.ToLowerInvariant();   // 已带市场前缀
                if (code.Length != 6) return "";
                char c = code[0];
                if (c == '6' || c == '5' || c == '9') return "sh" + code;
                if (c == '0' || c == '1' || c == '2' || c == '3') return "sz" + code;
                if (c == '4' || c == '8') return "bj" + code;
                return "sh" + code;
            }
            catch { return ""; }
        }

        // ---------------- 每日缓存 ----------------

        private static string CachePath(DateTime d)
        {
            // Builds youzi/yyyyMMdd.tsv under CHANALERT_HOME when that variable names an existing
            // directory, otherwise under the program directory, and creates the folder if needed.
            // On failure it returns an empty string, which both cache methods treat as no cache.
            try
            {
                // 优先放 CHANALERT_HOME/youzi，没有就放程序目录下的 youzi
                string home = "";
                try { home = Environment.GetEnvironmentVariable("CHANALERT_HOME"); }
                catch { }
                string dir = "";
                if (!string.IsNullOrEmpty(home) && Directory.Exists(home)) dir = Path.Combine(home, "youzi");
                else dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "youzi");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return Path.Combine(dir, d.ToString("yyyyMMdd") + ".tsv");
            }
            catch (Exception ex) { ErrLog.Note("YouziFeed.CachePath", ex); }
            return "";
        }

        /// <summary>缓存目录（CHANALERT_HOME/youzi 或程序目录/youzi）。供界面与插件调用的统一入口。</summary>
        public static string CacheDir()
        {
            // Resolves the same folder as CachePath but does not create it, so the returned path
            // may not exist yet.
            try
            {
                string home = "";
                try { home = Environment.GetEnvironmentVariable("CHANALERT_HOME"); }
                catch { }
                if (!string.IsNullOrEmpty(home) && Directory.Exists(home)) return Path.Combine(home, "youzi");
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "youzi");
            }
            catch { return ""; }
        }

        private static void SaveCache(DateTime d, List<Rec> list)
        {
            try
            {
                string path = CachePath(d);
                if (string.IsNullOrEmpty(path) || list == null || list.Count == 0) return;
                StringBuilder sb = new StringBuilder();
                // The header line starts with '#', which LoadCache skips. It records the data date
                // and the write time.
                sb.Append("# lanlero 游资缓存  ").Append(d.ToString("yyyy-MM-dd"))
                  .Append("  ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("\r\n");
                for (int i = 0; i < list.Count; i++)
                {
                    Rec r = list[i];
                    // Text fields pass through Tsv, and amounts are written in invariant culture
                    // with no decimals, e.g. 1234567.6 becomes 1234568. This keeps the nine
                    // columns aligned with how LoadCache splits them.
                    sb.Append(Tsv(r.Youzi)).Append('\t').Append(Tsv(r.Yyb)).Append('\t')
                      .Append(Tsv(r.Code)).Append('\t').Append(Tsv(r.Pure)).Append('\t')
                      .Append(Tsv(r.Name)).Append('\t').Append(Tsv(r.Concept)).Append('\t')
                      .Append(r.Buy.ToString("F0", CultureInfo.InvariantCulture)).Append('\t')
                      .Append(r.Sell.ToString("F0", CultureInfo.InvariantCulture)).Append('\t')
                      .Append(r.Net.ToString("F0", CultureInfo.InvariantCulture)).Append("\r\n");
                }
                // Writing to a .tmp sibling first and then moving it into place means LoadCache
                // never opens a partly written day file. An interrupted write leaves only the .tmp
                // behind.
                string tmp = path + ".tmp";
                // UTF-8 without a byte-order mark, matching the UTF-8 read in LoadCache.
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception ex) { ErrLog.Note("YouziFeed.SaveCache", ex); }
        }

        private static List<Rec> LoadCache(DateTime d)
        {
            // Always returns a list, empty when the file is missing or unreadable, which Fetch
            // treats as a cache miss.
            List<Rec> list = new List<Rec>();
            try
            {
                string path = CachePath(d);
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return list;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    string ln = lines[i].Trim();
                    if (ln.Length == 0 || ln[0] == '#') continue;
                    string[] p = ln.Split('\t');
                    // Lines with fewer than nine tab-separated fields are skipped; extra fields
                    // are ignored.
                    if (p.Length < 9) continue;
                    Rec r = new Rec();
                    r.Youzi = p[0];
                    r.Yyb = p[1];
                    r.Code = p[2];
                    r.Pure = p[3];
                    r.Name = p[4];
                    r.Concept = p[5];
                    // An unparsable amount leaves the field at 0 rather than dropping the row.
                    double.TryParse(p[6], NumberStyles.Any, CultureInfo.InvariantCulture, out r.Buy);
                    double.TryParse(p[7], NumberStyles.Any, CultureInfo.InvariantCulture, out r.Sell);
                    double.TryParse(p[8], NumberStyles.Any, CultureInfo.InvariantCulture, out r.Net);
                    r.Src = "cache";
                    // Rows without a market code are skipped, which is also what ToMarketCode
                    // produces for unrecognised codes.
                    if (r.Code.Length == 0) continue;
                    list.Add(r);
                }
            }
            catch (Exception ex) { ErrLog.Note("YouziFeed.LoadCache", ex); }
            return list;
        }

        private static string Tsv(string s)
        {
            // Null and empty both become an empty field.
            if (string.IsNullOrEmpty(s)) return "";
            // 制表符/换行会撕坏 TSV，统一换成空格
            return s.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }
}
