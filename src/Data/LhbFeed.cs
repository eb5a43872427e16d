// ============================================================================
//  天枢量化 v3 · 龙虎榜（LhbFeed）
//
//  数据源：
//    东财 datacenter-web.eastmoney.com/api/data/v1/get
//      · RPT_BILLBOARD_DAILYDETAILSBUY  当日上榜 · 买入席位
//      · RPT_BILLBOARD_DAILYDETAILSSELL 当日上榜 · 卖出席位
//    使用字段：SECURITY_CODE / SECUCODE / OPERATEDEPT_CODE / OPERATEDEPT_NAME /
//              BUY / SELL / NET / CHANGE_RATE / CLOSE_PRICE / EXPLANATION。
//
//  设计：HttpGet + 手写JSON + 单条故障隔离 + 落盘兜底。
//  非交易日 / 未出榜 / 网络异常一律返回空集合，不抛异常。
// ============================================================================
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>龙虎榜数据源（东财 · 当日上榜 · 买/卖方席位）。</summary>
    public static class LhbFeed
    {
        /// <summary>单条：某只股票在某席位上的买/卖记录。</summary>
        public class Seat
        {
            /// <summary>
            /// Six-digit exchange code as returned by the feed, e.g. 600690; rows with an empty
            /// code are never added by FetchTable.
            /// </summary>
            public string Code = "";        // 600690
            /// <summary>
            /// Lowercase market prefix plus code, built by ToMarketCode; it is the key Group merges
            /// on, so two seats of the same stock must produce the same value.
            /// </summary>
            public string MarketCode = "";  // sh600690
            public string Name = "";        // 海尔智家
            /// <summary>
            /// Set to the requested date when fetched, or parsed back from the cache file name when
            /// loaded, since the CSV does not store it.
            /// </summary>
            public DateTime Date;
            public string DeptCode = "";
            public string DeptName = "";    // 「国泰君安证券股份有限公司上海江苏路证券营业部」
            public double ChangePct;        // 当日涨跌幅 %
            public double Close;
            public double Buy;              // 买入额 元
            public double Sell;             // 卖出额 元
            public double Net;              // 净额 元
            /// <summary>
            /// Decides which side Group adds to: Buy goes into BuyTotal only for buy-side rows,
            /// Sell into SellTotal only for sell-side rows.
            /// </summary>
            public bool   IsBuy;            // 买方席位 / 卖方席位
            public string Reason = "";      // 上榜原因
            /// <summary>
            /// True exactly when HotTag is non-empty; both are recomputed from DeptName on load
            /// rather than read from the cache.
            /// </summary>
            public bool   IsHot;            // 命中游资席位
            public string HotTag = "";      // 命中的游资标签
        }

        /// <summary>股票维度聚合（同一只股票多个席位买/卖）。</summary>
        public class StockLhb
        {
            public string Code = "";
            public string MarketCode = "";
            public string Name = "";
            /// <summary>
            /// Date, Reason, ChangePct and Close are copied from the first seat of this stock that
            /// Group meets; later seats do not overwrite them.
            /// </summary>
            public DateTime Date;
            public string Reason = "";
            public double ChangePct;
            public double Close;
            public double BuyTotal;         // 买方合计
            public double SellTotal;        // 卖方合计
            /// <summary>
            /// Sums Net over both sides, so a seat listed as buyer and as seller is counted twice
            /// in this total.
            /// </summary>
            public double NetTotal;         // 各席位净额合计
            public List<Seat> Seats = new List<Seat>();
            public string HotSummary = "";  // 命中游资摘要，如「拉萨帮 0.14亿 · 江苏路 3500万」
        }

        // 游资席位映射（关键词 → 标签）。
        // 注意：按表中顺序匹配，先命中者为准。
        private static readonly string[,] HotSeats = new string[,]
        {
            { "江苏路",                "江苏路" },
            { "宁波桑田路",             "宁波桑田路" },
            { "宁波解放南路",           "宁波解放南" },
            { "西安西大街",             "西安西大街" },
            { "瑞平路",                 "上海华鑫" },
            { "宛平南路",               "宛平南路" },
            { "茅台路",                 "上海茅台路" },
            { "益田路",                 "深圳益田路" },
            { "厦门湖滨南路",           "厦门帮" },
            { "厦门厦禾路",             "厦门帮" },
            { "金田路",                 "金田路" },
            { "东川路",                 "东川路" },
            { "杭州体育馆",             "杭州帮" },
            { "杭州五星路",             "浙商杭州" },
            { "香曲东路",               "拉萨帮" },
            { "两江大道",               "拉萨帮" },
            { "浙江互联网分公司",       "国信浙江" },
            { "欢乐海岸",               "欢乐海岸" },
            { "泰然九路",               "泰然九路" },
            { "蛇口工业七路",           "深圳蛇口" },
            { "绍兴",                   "绍兴帮" },
            { "佛山",                   "佛山帮" },
            { "中信证券股份有限公司上海分公司", "章盟主" },
            { "中信证券上海溧阳路",     "溧阳路" },
            { "华鑫证券上海分公司",     "上海华鑫" },
            { "华鑫证券有限责任公司上海宛平南路", "宛平南路" },
            { "国泰君安证券股份有限公司上海江苏路", "江苏路" },
            { "国泰君安证券上海江苏路", "江苏路" },
            { "中国银河证券绍兴",       "绍兴帮" },
            { "财通证券绍兴",           "绍兴帮" },
            { "东方财富证券拉萨",       "拉萨帮" },
            { "东方财富证券股份有限公司拉萨", "拉萨帮" },
            { "西藏东方财富证券拉萨",   "拉萨帮" },
            { "华泰证券深圳益田路荣超商务中心", "深圳荣超" },
            { "华泰证券股份有限公司深圳益田路", "深圳荣超" },
            { "光大证券佛山绿景路",     "佛山帮" },
            { "光大证券股份有限公司佛山", "佛山帮" },
            { "招商证券深圳蛇口工业七路", "深圳蛇口" },
            { "国信证券深圳泰然九路",   "泰然九路" },
            { "平安证券深圳深南大道",   "深南大道" },
            { "中信建投证券北京安立路", "北京安立路" },
            { "中泰证券深圳欢乐海岸",   "欢乐海岸" },
            { "方正证券杭州体育场路",   "杭州帮" },
            { "海通证券上海建国西路",   "建国西路" },
            { "机构专用",               "机构" },
        };

        /// <summary>游资席位 → 标签（未命中为空串）。</summary>
        public static string TagOf(string deptName)
        {
            // Null or empty names return an empty tag at once, which callers read as not hot.
            if (string.IsNullOrEmpty(deptName)) return "";
            try
            {
                // Rows are tried top to bottom and the first keyword found anywhere in the name
                // wins, so a full name such as "国泰君安证券股份有限公司上海江苏路证券营业部" is tagged by the early
                // short row "江苏路" and the later longer rows for it are not reached.
                for (int i = 0; i < HotSeats.GetLength(0); i++)
                {
                    // Ordinal comparison matches characters exactly, with no culture-dependent
                    // folding.
                    if (deptName.IndexOf(HotSeats[i, 0], StringComparison.Ordinal) >= 0)
                        return HotSeats[i, 1];
                }
            }
            catch { }
            // No keyword found: empty tag.
            return "";
        }

        /// <summary>
        /// Taken around the file read in LoadCache.
        /// </summary>
        private static readonly object _lk = new object();

        /// <summary>
        /// Maps a trading day to its cache file, one CSV per day named by eight digits of year,
        /// month and day; an empty result tells callers there is no cache location.
        /// </summary>
        private static string CachePath(DateTime d)
        {
            string home = "";
            // A failure reading the variable just leaves home empty, falling back to the program
            // directory.
            try { home = Environment.GetEnvironmentVariable("CHANALERT_HOME") ?? ""; } catch { }
            string dir = "";
            // CHANALERT_HOME 或程序目录下的 lhb 文件夹
            if (!string.IsNullOrEmpty(home) && Directory.Exists(home))
                dir = Path.Combine(home, "lhb");
            else
            {
                // If even the base directory cannot be resolved, dir stays empty and the method
                // returns "".
                try { dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lhb"); } catch { }
            }
            if (string.IsNullOrEmpty(dir)) return "";
            // A failed directory creation is ignored; the path is still returned and later reads
            // or writes fail inside their own catch blocks.
            try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); } catch { }
            return Path.Combine(dir, d.ToString("yyyyMMdd") + ".csv");
        }

        // ---------------------------------------------------------------
        // 抓取单日龙虎榜（买/卖席位合并）
        // ---------------------------------------------------------------
        /// <summary>抓取指定交易日（买方在前、卖方在后）。date 须为交易日日期。</summary>
        public static List<Seat> Fetch(DateTime date)
        {
            // Stays empty on any failure, so callers get an empty list, not an exception, for
            // non-trading days, unpublished days or network errors.
            var list = new List<Seat>();
            try
            {
                // 1. 先看落盘缓存
                string path = CachePath(date);
                // A cache file that exists but yields no rows is treated as a miss and the network
                // is queried again.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    var cached = LoadCache(path);
                    if (cached.Count > 0) return cached;
                }

                // 2. 拉买方 + 卖方
                var buyRows  = FetchTable(date, "RPT_BILLBOARD_DAILYDETAILSBUY",  true);
                // Sell rows are appended after buy rows, which gives the buy-first order callers
                // rely on.
                var sellRows = FetchTable(date, "RPT_BILLBOARD_DAILYDETAILSSELL", false);
                list.AddRange(buyRows);
                // The day is written to cache only when both sides returned rows, so a day where
                // one request came back empty is fetched again next time instead of being fixed in
                // the cache.
                list.AddRange(sellRows);

                // 3. 落盘
                if (buyRows.Count > 0 && sellRows.Count > 0 && !string.IsNullOrEmpty(path))
                    SaveCache(path, list);
            }
            catch (Exception ex) { ErrLog.Note("LhbFeed.Fetch", ex); }
            // On an exception the rows gathered before it are returned.
            return list;
        }

        private static List<Seat> FetchTable(DateTime date, string report, bool isBuy)
        {
            var list = new List<Seat>();
            try
            {
                // Dashed date format for the TRADE_DATE filter; the cache file name uses the
                // undashed form.
                string dateStr = date.ToString("yyyy-MM-dd");
                // Requests one page of up to 500 rows, sorted by NET descending, so a larger day
                // keeps its 500 largest net rows.
                string url = "https://datacenter-web.eastmoney.com/api/data/v1/get"
                           + "?reportName=" + report
                           + "&columns=ALL"
                           + "&filter=" + Uri.EscapeDataString("(TRADE_DATE='" + dateStr + "')")
                           + "&pageNumber=1&pageSize=500"
                           + "&sortColumns=NET&sortTypes=-1";

                // The second argument is the referring page sent with the request; an empty body
                // means no data and gives an empty list.
                string body = MarketData.HttpGet(url, "https://data.eastmoney.com/stock/tradedetail.html");
                if (string.IsNullOrEmpty(body)) return list;

                // 逐条提取（返回是 { "result": { "data": [...] } }）
                int idx = 0;
                // Each row is found by searching for its quoted SECURITY_CODE key and slicing the
                // nearest enclosing braces, instead of parsing the whole JSON.
                while (true)
                {
                    int i = body.IndexOf("\"SECURITY_CODE\"", idx);
                    if (i < 0) break;
                    // 取出包含该字段的对象片段
                    int start = body.LastIndexOf('{', i);
                    // The first closing brace after the key ends the slice, which holds only when
                    // a row is a flat object with no braces inside its values.
                    int end   = body.IndexOf('}', i);
                    // A slice that cannot be bounded stops the scan but keeps the rows already
                    // read.
                    if (start < 0 || end < 0 || end <= start) break;
                    // Str and Num then search only inside this slice, so a key from a neighbouring
                    // row is never picked up.
                    string rec = body.Substring(start, end - start + 1);

                    var s = new Seat
                    {
                        Code       = Str(rec, "SECURITY_CODE"),
                        DeptCode   = Str(rec, "OPERATEDEPT_CODE"),
                        DeptName   = Str(rec, "OPERATEDEPT_NAME"),
                        Reason     = Str(rec, "EXPLANATION"),
                        ChangePct  = Num(rec, "CHANGE_RATE"),
                        Close      = Num(rec, "CLOSE_PRICE"),
                        Buy        = Num(rec, "BUY"),
                        Sell       = Num(rec, "SELL"),
                        Net        = Num(rec, "NET"),
                        IsBuy      = isBuy,
                        Date       = date,
                        MarketCode = ToMarketCode(Str(rec, "SECURITY_CODE"), Str(rec, "SECUCODE")),
                        HotTag     = TagOf(Str(rec, "OPERATEDEPT_NAME")),
                    };
                    // Hot flag follows the tag computed from the department name.
                    s.IsHot = s.HotTag.Length > 0;
                    // Rows without a code are skipped, but idx still advances past them below.
                    if (s.Code.Length > 0) list.Add(s);

                    // Resumes after this object; without it the next search would find the same
                    // key and loop forever.
                    idx = end + 1;
                }
            }
            catch (Exception ex) { ErrLog.Note("LhbFeed.FetchTable " + report, ex); }
            return list;
        }

        // SECUCODE 形如 "600690.SH" / "300733.SZ" / "835185.BJ"
        private static string ToMarketCode(string code, string secucode)
        {
            try
            {
                // Anything but a six-character code gives an empty market code.
                if (string.IsNullOrEmpty(code) || code.Length != 6) return "";
                // The suffix after the first dot decides the market when it is SH, SZ or BJ, e.g.
                // "300733.SZ" gives "sz300733"; other suffixes fall through to the prefix guess.
                if (!string.IsNullOrEmpty(secucode) && secucode.IndexOf('.') > 0)
                {
                    string m = secucode.Substring(secucode.IndexOf('.') + 1).ToUpperInvariant();
                    if (m == "SH") return "sh" + code;
                    if (m == "SZ") return "sz" + code;
                    if (m == "BJ") return "bj" + code;
                }
                // 兜底推测
                char c = code[0];
                // Guess from the leading digit when SECUCODE is missing or unknown, e.g. "835185"
                // with no suffix gives "bj835185".
                if (c == '6' || c == '5' || c == '9') return "sh" + code;
                if (c == '0' || c == '3' || c == '1' || c == '2') return "sz" + code;
                if (c == '4' || c == '8') return "bj" + code;
                // Any other leading digit defaults to Shanghai.
                return "sh" + code;
            }
            catch { return ""; }
        }

        // ---------------------------------------------------------------
        // 字段提取
        // ---------------------------------------------------------------
        private static string Str(string rec, string key)
        {
            try
            {
                // The key is searched with its quotes, so "BUY" cannot match inside another key
                // name; the first occurrence in the record is used.
                int i = rec.IndexOf("\"" + key + "\"");
                if (i < 0) return "";
                int c = rec.IndexOf(':', i);
                if (c < 0) return "";
                c++;
                while (c < rec.Length && rec[c] == ' ') c++;
                if (c >= rec.Length) return "";
                // A value starting with 'n' is taken as JSON null and read as an empty string.
                if (rec[c] == 'n') return ""; // null
                // Numbers, booleans and other non-string values also give "".
                if (rec[c] != '"') return "";
                int j = rec.IndexOf('"', c + 1);
                if (j < 0) return "";
                // Returns the text up to the next double quote; escape sequences are kept as they
                // appear.
                return rec.Substring(c + 1, j - c - 1);
            }
            catch { return ""; }
        }

        private static double Num(string rec, string key)
        {
            try
            {
                int i = rec.IndexOf("\"" + key + "\"");
                if (i < 0) return 0;
                int c = rec.IndexOf(':', i);
                if (c < 0) return 0;
                c++;
                int j = c;
                while (j < rec.Length && rec[j] != ',' && rec[j] != '}') j++;
                // The token runs to the next comma or closing brace and is stripped of spaces and
                // quotes, so both 12.5 and "12.5" parse to 12.5.
                string tok = rec.Substring(c, j - c).Trim().Trim('"');
                double v;
                if (double.TryParse(tok, out v)) return v;
                // Missing keys, null and unparsable tokens all come back as 0.
                return 0;
            }
            catch { return 0; }
        }

        // ---------------------------------------------------------------
        // 缓存（CSV 手写）
        // ---------------------------------------------------------------
        private static void SaveCache(string path, List<Seat> list)
        {
            try
            {
                var sb = new StringBuilder();
                // The header line starts with '#', which LoadCache skips.
                sb.AppendLine("# 天枢量化 龙虎榜缓存  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                foreach (var s in list)
                {
                    // Eleven columns in the fixed order LoadCache reads as f[0] to f[10]; Date,
                    // Name and the hot fields are not written and are rebuilt on load.
                    sb.Append(Csv(s.Code)).Append(',')
                      .Append(Csv(s.MarketCode)).Append(',')
                      .Append(Csv(s.DeptCode)).Append(',')
                      .Append(Csv(s.DeptName)).Append(',')
                      .Append(Csv(s.Reason)).Append(',')
                      .Append(s.ChangePct.ToString("F4")).Append(',')
                      .Append(s.Close.ToString("F3")).Append(',')
                      .Append(s.Buy.ToString("F0")).Append(',')
                      .Append(s.Sell.ToString("F0")).Append(',')
                      .Append(s.Net.ToString("F0")).Append(',')
                      .Append(s.IsBuy ? "1" : "0").AppendLine();
                }
                // The text is written to a side file first, so the real file is replaced only
                // after the whole day has been written.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                // The old file is deleted first because File.Move throws when the destination
                // already exists.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception ex) { ErrLog.Note("LhbFeed.SaveCache", ex); }
        }

        private static List<Seat> LoadCache(string path)
        {
            var list = new List<Seat>();
            try
            {
                string[] lines;
                // Reads the whole file under the lock, then parses outside it.
                lock (_lk) lines = File.ReadAllLines(path, Encoding.UTF8);
                foreach (string line in lines)
                {
                    string t = line.Trim();
                    // Blank lines and the '#' header are skipped.
                    if (t.Length == 0 || t[0] == '#') continue;
                    // Plain comma split works because Csv turned commas in text fields into
                    // full-width ones when saving.
                    var f = t.Split(',');
                    // Lines with fewer than eleven fields are dropped; extra fields are ignored.
                    if (f.Length < 11) continue;
                    var s = new Seat
                    {
                        Code       = f[0],
                        MarketCode = f[1],
                        DeptCode   = f[2],
                        DeptName   = f[3],
                        Reason     = f[4],
                    };
                    // A value that fails to parse leaves the field at 0.
                    double.TryParse(f[5], out s.ChangePct);
                    double.TryParse(f[6], out s.Close);
                    double.TryParse(f[7], out s.Buy);
                    double.TryParse(f[8], out s.Sell);
                    double.TryParse(f[9], out s.Net);
                    s.IsBuy     = f[10] == "1";
                    // The hot tag is recomputed from the stored name, so edits to HotSeats apply
                    // to cached days too.
                    s.HotTag    = TagOf(s.DeptName);
                    s.IsHot     = s.HotTag.Length > 0;

                    // 文件名 YYYYMMDD.csv → Date
                    try
                    {
                        // The date comes from the file name; a name that does not parse leaves
                        // Date at its default.
                        string name = Path.GetFileNameWithoutExtension(path);
                        DateTime dt;
                        if (DateTime.TryParseExact(name, "yyyyMMdd", null,
                            System.Globalization.DateTimeStyles.None, out dt))
                            s.Date = dt;
                    }
                    catch { }

                    list.Add(s);
                }
            }
            catch (Exception ex) { ErrLog.Note("LhbFeed.LoadCache", ex); }
            return list;
        }

        private static string Csv(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Keeps each seat on one line with eleven fields: ASCII commas become full-width
            // commas and line breaks are removed, e.g. "A,B" is saved as "A，B".
            return s.Replace(",", "，").Replace("\r", "").Replace("\n", "").Trim();
        }

        // ---------------------------------------------------------------
        // 聚合 → 同一只股票的买方/卖方席位合在一起
        // ---------------------------------------------------------------
        /// <summary>把席位记录按股票合并；同一只股票的多个席位聚到一起，按净额排序。</summary>
        public static List<StockLhb> Group(List<Seat> seats)
        {
            var list = new List<StockLhb>();
            // Keyed by MarketCode so the buy-side and sell-side rows of one stock meet in one
            // group; list keeps first-seen order until the sort.
            var dict = new Dictionary<string, StockLhb>();
            try
            {
                foreach (var s in seats)
                {
                    StockLhb g;
                    if (!dict.TryGetValue(s.MarketCode, out g))
                    {
                        // The group's descriptive fields come from the first seat seen for this
                        // stock.
                        g = new StockLhb
                        {
                            Code       = s.Code,
                            MarketCode = s.MarketCode,
                            Date       = s.Date,
                            Reason     = s.Reason,
                            ChangePct  = s.ChangePct,
                            Close      = s.Close,
                        };
                        dict[s.MarketCode] = g;
                        list.Add(g);
                    }
                    g.Seats.Add(s);
                    // Only one side's amount counts per seat: buy seats add Buy, sell seats add
                    // Sell.
                    if (s.IsBuy) g.BuyTotal  += s.Buy;
                    else         g.SellTotal += s.Sell;
                    g.NetTotal += s.Net;
                    if (s.IsHot)
                    {
                        // Entry text is the tag plus the seat's net in short form, e.g. tag "江苏路"
                        // with Net 35,000,000 gives "江苏路 3500万".
                        string t = s.HotTag + " " + Money(s.Net);
                        // Each tag enters the summary once per stock, from the first seat that
                        // carries it; later seats with that tag only change the totals.
                        if (g.HotSummary.IndexOf(s.HotTag) < 0)
                            g.HotSummary = g.HotSummary.Length == 0 ? t : g.HotSummary + " · " + t;
                    }
                }
                // Largest net buying first; net sellers end up at the bottom.
                list.Sort((a, b) => b.NetTotal.CompareTo(a.NetTotal));
            }
            catch (Exception ex) { ErrLog.Note("LhbFeed.Group", ex); }
            return list;
        }

        /// <summary>元 → 「X亿 / X万」短格式。</summary>
        public static string Money(double v)
        {
            try
            {
                // Units are chosen on the absolute value, so negatives get the same unit as
                // positives: -250,000,000 gives "-2.50亿".
                double a = Math.Abs(v);
                if (a >= 1e8) { double y = v / 1e8; return y.ToString("F2") + "亿"; }
                // From ten thousand up, whole 万 with no decimals, e.g. 14,000,000 gives "1400万".
                if (a >= 1e4) { return (v / 1e4).ToString("F0") + "万"; }
                // Below ten thousand, plain whole yuan.
                return v.ToString("F0");
            }
            catch { return ""; }
        }

        /// <summary>最近一个交易日（当晚 20:00 后才换日；周末回退周五）。</summary>
        public static DateTime LatestTradingDay()
        {
            DateTime now = DateTime.Now;
            // Works on local clock time and only skips weekends.
            DateTime d = now.Date;
            try
            {
                // 周末
                while (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday)
                    d = d.AddDays(-1);
                // 未到当晚 20:00 仍查前一交易日
                if (d == now.Date && now.Hour < 20)
                {
                    // Before 20:00 today's list is treated as not yet out, so it steps back one
                    // more day and skips a weekend again, e.g. Monday 15:00 gives the previous
                    // Friday; on a weekend d is already an earlier day, so the hour check does not
                    // apply.
                    d = d.AddDays(-1);
                    while (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday)
                        d = d.AddDays(-1);
                }
            }
            catch { }
            return d;
        }
    }
}
