/*
 * Static helpers for A-share main-force money flow: a one-file daily snapshot cache, a per-stock
 * CSV cache of daily history, parsing of a chart response, and display text for ranks. Fetch takes
 * today's flows from TdxFundData and saves them to the snapshot. ApplyFlowCacheTo and
 * RememberFlows move main-net figures between scan picks and that snapshot. History merges cached
 * days with fresh TdxFundData history and writes the result back when new rows arrived, while
 * HistoryCachedOnly only reads the cache. File reads and writes share _fileLock, and each write
 * goes to a .tmp file that then replaces the target.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Scan;

namespace ChanAlert.Data
{
    /// <summary>
    /// A股主力资金流.
    ///   · 主力 = 超大单 + 大单
    ///   · 净占比 = 主力净额占成交的百分比
    /// 当日数据和历史数据都从 TdxFundData 取, 这里负责磁盘缓存、合并和文字化.
    /// </summary>
    public static class FundFlow
    {
        /// <summary>资金历史缓存的根目录, 空则按环境变量 CHANALERT_HOME 再退化到程序目录.</summary>
        public static string CacheRoot = "";

        // ═════════════════════════════════════════════
        // 【磁盘缓存】当日资金流的兜底快照.
        // 存成 fund_tdx_cache.tsv: 首行是写入日期, 之后一行一只股, 制表符分列. 解析需向前兼容.
        // ═════════════════════════════════════════════
        private static readonly object _fileLock = new object();

        /// <summary>
        /// Uses CHANALERT_HOME if that directory exists, else the app base directory. CacheRoot is
        /// not consulted here, so the snapshot and the fund_hist folder can end up under different
        /// roots. Returns "" when no directory is found.
        /// </summary>
        private static string FlowCachePath()
        {
            // 以 CHANALERT_HOME 为准, 没有就用程序目录.
            string root = "";
            try { root = Environment.GetEnvironmentVariable("CHANALERT_HOME"); } catch { }
            string dir = "";
            if (!string.IsNullOrEmpty(root) && Directory.Exists(root)) dir = root;
            else
            {
                try { dir = System.AppDomain.CurrentDomain.BaseDirectory; }
                catch { }
            }
            if (string.IsNullOrEmpty(dir)) return "";
            try { return Path.Combine(dir, "fund_tdx_cache.tsv"); }
            catch { return ""; }
        }

        /// <summary>把算出来的资金流落盘, 与已有缓存合并: 有日期的新数据覆盖同代码旧数据, 其余旧数据保留.</summary>
        public static void SaveFlowCache(Dictionary<string, Flow> flows)
        {
            // The lock covers the whole load, merge and write cycle. LoadFlowCache takes the same
            // lock again, which a C# lock allows on the same thread.
            lock (_fileLock) { SaveFlowCacheLocked(flows); }
        }

        private static void SaveFlowCacheLocked(Dictionary<string, Flow> flows)
        {
            if (flows == null || flows.Count == 0) return;

            try
            {
                string path = FlowCachePath();
                // 取不到路径时不落盘, 否则会去写到根目录或非法路径.
                if (string.IsNullOrEmpty(path)) return;

                // 合并已有缓存: 别人没刷到的(比如该股当天没行情)留着, 刷到的覆盖.
                var oldMap = LoadFlowCache();
                foreach (var kv in flows)
                {
                    // Undated entries are skipped so they cannot overwrite a dated cached row;
                    // RememberFlows stamps today's date for this reason.
                    if (kv.Value == null || kv.Value.DataDate == DateTime.MinValue) continue;
                    oldMap[kv.Key] = kv.Value;
                }
                // 落盘必须放在循环外, 否则只会写最后一只股.
                {
                    var lines = new List<string>();
                    // The header is the write date, and LoadFlowCache discards the whole file
                    // unless it equals today.
                    lines.Add(DateTime.Now.ToString("yyyy-MM-dd"));

                    foreach (var kv in oldMap)
                    {
                        var f = kv.Value;
                        // Column order is code, main net, main pct, super, big, mid, small, data
                        // date, total amount. LoadFlowCache reads fields 1..8 back in that order,
                        // and "R" keeps the total amount exact.
                        lines.Add(kv.Key + "\t" +
                                  f.MainNet.ToString("F0") + "\t" +
                                  f.MainPct.ToString("F3") + "\t" +
                                  f.SuperNet.ToString("F0") + "\t" +
                                  f.BigNet.ToString("F0") + "\t" +
                                  f.MidNet.ToString("F0") + "\t" +
                                  f.SmallNet.ToString("F0") + "\t" +
                                  f.DataDate.ToString("yyyy-MM-dd") + "\t" +
                                  f.TotalAmount.ToString("R", CultureInfo.InvariantCulture));
                    }

                    // 先写临时文件再替换, 读文件的人永远看到完整一份.
                    string tmp = path + ".tmp";
                    File.WriteAllLines(tmp, lines.ToArray(), new UTF8Encoding(false));
                    // Replace needs an existing target, so the first write moves the temp file
                    // into place instead.
                    if (File.Exists(path)) File.Replace(tmp, path, null);
                    else File.Move(tmp, path);
                }
            }
            catch (Exception ex) { ErrLog.Note("FundFlow.SaveFlowCache", ex); }
        }

        /// <summary>
        /// Builds a code-keyed map from the snapshot. Only rows from a file headed with today's
        /// date and dated within the last 7 days are kept, so older rows also drop out at the next
        /// save. On error the exception is logged and the rows parsed so far are returned.
        /// </summary>
        public static Dictionary<string, Flow> LoadFlowCache()
        {
            var result = new Dictionary<string, Flow>();
            try
            {
                string path = FlowCachePath();
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return result;

                string[] lines;
                lock (_fileLock) { lines = File.ReadAllLines(path, Encoding.UTF8); }
                // A file holding only the header line has no rows.
                if (lines.Length < 2) return result;

                string date = lines[0].Trim();
                if (date != DateTime.Now.ToString("yyyy-MM-dd")) return result;

                for (int i = 1; i < lines.Length; i++)
                {
                    if (lines[i].Length == 0) continue;
                    string[] f = lines[i].Split('\t');
                    // Only code, main net and pct are required. Later columns are optional so
                    // shorter rows still load, with missing fields left at zero or MinValue.
                    if (f.Length < 3) continue;

                    var flow = new Flow();
                    flow.Code = f[0];
                    double.TryParse(f[1], out flow.MainNet);
                    double.TryParse(f[2], out flow.MainPct);
                    if (f.Length > 3) double.TryParse(f[3], out flow.SuperNet);
                    if (f.Length > 4) double.TryParse(f[4], out flow.BigNet);
                    if (f.Length > 5) double.TryParse(f[5], out flow.MidNet);
                    if (f.Length > 6) double.TryParse(f[6], out flow.SmallNet);
                    // A missing or unparsable date leaves MinValue, and the check below drops that
                    // row.
                    if (f.Length > 7) DateTime.TryParse(f[7], out flow.DataDate);
                    if (f.Length > 8) flow.TotalAmount = ParseD(f[8]);
                    // Example: in a file written today, a row dated 10 days back fails the
                    // AddDays(-7) bound and is left out.
                    if (flow.DataDate != DateTime.MinValue
                        && flow.DataDate <= DateTime.Today
                        && flow.DataDate >= DateTime.Today.AddDays(-7))
                        result[flow.Code] = flow;
                }
            }
            catch (Exception ex) { ErrLog.Note("FundFlow.LoadFlowCache", ex); }
            return result;
        }

        /// <summary>用磁盘缓存给还没有资金数据的选股补上主力净额, 返回补上的只数.</summary>
        public static int ApplyFlowCacheTo(List<Scan.Pick> picks)
        {
            // Only picks without fund data are filled, so figures already on a pick take
            // precedence over the snapshot.
            if (picks == null || picks.Count == 0) return 0;
            var cached = LoadFlowCache();
            if (cached.Count == 0) return 0;
            int n = 0;
            for (int i = 0; i < picks.Count; i++)
            {
                var p = picks[i];
                if (p == null || p.HasFund || string.IsNullOrEmpty(p.Code)) continue;
                Flow f;
                // A cached row must also pass TdxFundData.IsCurrentDate for the current time, on
                // top of the 7-day window applied by LoadFlowCache.
                if (!cached.TryGetValue(p.Code, out f) || !TdxFundData.IsCurrentDate(f.DataDate, DateTime.Now)) continue;
                p.MainNetIn = f.MainNet;
                p.MainNetPct = f.MainPct;
                p.HasFund = true;
                n++;
            }
            return n;
        }

        /// <summary>把这次选股里已有的资金数据交给磁盘缓存.</summary>
        public static void RememberFlows(List<Scan.Pick> picks)
        {
            if (picks == null) return;

            // Only main net and pct are taken from picks, so super, big, mid and small are saved
            // as zero for these rows.
            var flows = new Dictionary<string, FundFlow.Flow>();
            for (int i = 0; i < picks.Count; i++)
            {
                var p = picks[i];
                if (p == null || !p.HasFund || string.IsNullOrEmpty(p.Code)) continue;

                var f = new FundFlow.Flow();
                f.Code = p.Code;
                f.MainNet = p.MainNetIn;
                f.MainPct = p.MainNetPct;
                f.DataDate = DateTime.Today; // 没有日期的行落盘时会被跳过
                flows[p.Code] = f;
            }
            // When no pick has fund data the map is empty and SaveFlowCache returns without
            // touching the file.
            SaveFlowCache(flows);
        }

        /// <summary>
        /// 所有需要资金列的地方的统一入口: 刷出来的同时落盘, 否则下次打开
        /// 软件又没有磁盘快照.
        /// </summary>
        public static Dictionary<string, Flow> Fetch(List<string> codes, out string err)
        {
            // The result is saved even when err is set; SaveFlowCache does nothing for a null or
            // empty map.
            var flows = TdxFundData.Fetch(codes, out err);
            SaveFlowCache(flows);
            return flows;
        }

        /// <summary>
        /// Root for per-stock history: CacheRoot, then CHANALERT_HOME if it exists, then the app
        /// base directory, then ".". The fund_hist subfolder is created on demand, and a creation
        /// failure is logged while the path is still returned.
        /// </summary>
        private static string CacheDir()
        {
            string basedir = CacheRoot;
            if (string.IsNullOrEmpty(basedir))
            {
                try
                {
                    string home = Environment.GetEnvironmentVariable("CHANALERT_HOME");
                    if (!string.IsNullOrEmpty(home) && Directory.Exists(home))
                        basedir = home;
                }
                catch (Exception ex) { ErrLog.Note("FundFlow", ex); }
            }
            if (string.IsNullOrEmpty(basedir))
            {
                try { basedir = System.AppDomain.CurrentDomain.BaseDirectory; }
                catch { basedir = "."; }
            }
            string dir = Path.Combine(basedir, "fund_hist");
            try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); }
            catch (Exception ex) { ErrLog.Note("FundFlow", ex); }
            return dir;
        }

        /// <summary>
        /// One CSV per code, named code + ".csv" inside fund_hist.
        /// </summary>
        private static string CachePath(string code) { return Path.Combine(CacheDir(), code + ".csv"); }

        /// <summary>
        /// Lines starting with # are the header that SaveCache writes. Rows with fewer than 8
        /// fields, or with a date that throws in DateTime.Parse, are skipped. The 9th main-pct
        /// column is optional.
        /// </summary>
        private static List<DayFlow> LoadCache(string code)
        {
            var list = new List<DayFlow>();
            try
            {
                string p = CachePath(code);
                if (!File.Exists(p)) return list;
                string[] lines; lock (_fileLock) { lines = File.ReadAllLines(p, Encoding.UTF8); }
                foreach (var line in lines)
                {
                    string l = line.Trim();
                    if (l.Length == 0 || l[0] == '#') continue;
                    string[] f = l.Split(',');
                    if (f.Length < 8) continue;
                    var d = new DayFlow();
                    try
                    {
                        d.Day = DateTime.Parse(f[0]);
                        d.MainNet = ParseD(f[1]); d.SuperNet = ParseD(f[2]); d.BigNet = ParseD(f[3]);
                        d.MidNet = ParseD(f[4]); d.SmallNet = ParseD(f[5]);
                        d.Close = ParseD(f[6]); d.ChgPct = ParseD(f[7]);
                        if (f.Length > 8) d.MainPct = ParseD(f[8]);
                    }
                    catch { continue; }
                    list.Add(d);
                }
            }
            catch (Exception ex) { ErrLog.Note("FundFlow", ex); }
            return list;
        }

        /// <summary>
        /// Writes rows in the given order; History passes them sorted by day.
        /// </summary>
        private static void SaveCache(string code, List<DayFlow> list)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# 日期,主力净额,超大单,大单,中单,小单,收盘,涨跌幅,主力净占比");
                foreach (var d in list)
                    sb.AppendLine(string.Join(",", new string[] {
                        d.Day.ToString("yyyy-MM-dd"), d.MainNet.ToString("F0"), d.SuperNet.ToString("F0"),
                        d.BigNet.ToString("F0"), d.MidNet.ToString("F0"), d.SmallNet.ToString("F0"),
                        d.Close.ToString("F3"), d.ChgPct.ToString("F2"), d.MainPct.ToString("F3") }));
                // The temp write and the replace both run under _fileLock, so LoadCache, which
                // reads under the same lock, never sees a half-written file.
                lock (_fileLock)
                {
                    string p = CachePath(code);
                    string tmp = p + ".tmp";
                    File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                    // 原子换新, 读文件的人永远看到完整一份.
                    if (File.Exists(p)) File.Replace(tmp, p, null);
                    else File.Move(tmp, p);
                }
            }
            catch (Exception ex) { ErrLog.Note("FundFlow", ex); }
        }

        /// <summary>
        /// 逐日资金流向: 先读缓存, 再用新取的历史覆盖同日数据, 有新数据时回写缓存.
        /// 返回最近 days 天 (days &lt;= 0 按 120).
        /// </summary>
        public static List<DayFlow> History(string code, int days)
        {
            // Unsupported codes return an empty list without reading the cache.
            if (!TdxFundData.Supports(code)) return new List<DayFlow>();
            // 合并: 新数据覆盖缓存同日, 新数据缺收盘价时沿用缓存的收盘和涨跌幅.
            var byDay = new SortedDictionary<DateTime, DayFlow>();
            // Keys use only the date part, so two times on one day map to one entry. Cached days
            // after today are dropped.
            foreach (var d in LoadCache(code))
                if (d.Day.Date <= DateTime.Today) byDay[d.Day.Date] = d;
            {
                var fresh = TdxFundData.History(code);
                foreach (var d in fresh)
                {
                    DayFlow cached;
                    // A fresh row replaces the cached row for its day. If the fresh close is zero
                    // or negative, the close and change from the cached row are carried over.
                    if (byDay.TryGetValue(d.Day.Date, out cached)
                        && d.Close <= 0)
                    {
                        d.Close = cached.Close;
                        d.ChgPct = cached.ChgPct;
                    }
                    byDay[d.Day.Date] = d;
                }

                var all = new List<DayFlow>(byDay.Values);
                // The file is rewritten only when the fetch returned rows, so a failed fetch
                // leaves the cache unchanged.
                if (fresh.Count > 0) SaveCache(code, all);

                if (days <= 0) days = 120;
                if (all.Count <= days) return all;
                // Example: 300 merged days with days=120 gives GetRange(180, 120), which is the
                // newest 120 days in ascending order.
                return all.GetRange(all.Count - days, days);
            }
        }

        /// <summary>资金历史图: 取最近 250 天.</summary>
        internal static List<DayFlow> HistoryForChart(string code)
        {
            return History(code, 250);
        }

        /// <summary>解析 fflow/kline 返回体, 代码不符时返回空, 不晚于 now 的每一天按日期排好.</summary>
        internal static List<DayFlow> ParseChartHistory(string json, string expectedCode, DateTime now)
        {
            var by = new SortedDictionary<DateTime, DayFlow>();
            // Requires data.code to equal expectedCode and data.klines to be an array; otherwise
            // an empty list is returned.
            var data = Js.Parse(json)["data"];
            if (data["code"].AsString() != expectedCode || !data["klines"].IsArr) return new List<DayFlow>();
            foreach (var row in data["klines"].Arr)
            {
                string[] f = row.AsString().Split(',');
                // Each row needs a date followed by 12 numeric fields; rows dated after now's date
                // are skipped.
                if (f.Length < 13) continue;
                DateTime day;
                if (!DateTime.TryParseExact(f[0], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                            DateTimeStyles.None, out day) || day.Date > now.Date) continue;
                // Field map: v[0] main net, v[1] small, v[2] mid, v[3] big, v[4] super, v[5] main
                // pct, v[10] close, v[11] change. v[6..9] are read only for validation.
                double[] v = new double[12];
                bool ok = true;
                // All 12 values must parse as finite invariant-culture numbers. After that, main
                // must equal big plus super within max(2, 1e-6·|main|); for example, main 5e8
                // allows a gap of up to 500.
                for (int i = 0; i < v.Length; i++)
                {
                    const NumberStyles STYLE = NumberStyles.Float;
                    if (!double.TryParse(f[i + 1], STYLE, CultureInfo.InvariantCulture, out v[i])
                        || double.IsNaN(v[i]) || double.IsInfinity(v[i])) { ok = false; break; }
                }
                // 大单与超大单相加须等于主力, 否则丢弃该行.
                if (!ok || Math.Abs(v[0] - v[3] - v[4]) > Math.Max(2.0, Math.Abs(v[0]) * 0.000001)) continue;
                by[day] = new DayFlow { Day = day,
                    MainNet = v[0], SmallNet = v[1], MidNet = v[2], BigNet = v[3],
                    SuperNet = v[4], MainPct = v[5], Close = v[10], ChgPct = v[11] };
            }
            // The SortedDictionary yields ascending dates, and a repeated date keeps the later
            // row.
            return new List<DayFlow>(by.Values);
        }

        /// <summary>章节预计算只读缓存；不访问网络，也不改写缓存。</summary>
        public static List<DayFlow> HistoryCachedOnly(string code, int days)
        {
            // Reads the CSV only, with no date filter and no merge. Rows come back in file order,
            // trimmed to the last days entries (days<=0 means 120).
            var result = new List<DayFlow>();
            if (string.IsNullOrEmpty(code)) return result;
            if (days <= 0) days = 120;
            var all = LoadCache(code);
            if (all.Count == 0) return result;
            if (all.Count > days) all.RemoveRange(0, all.Count - days);
            return all;
        }

        /// <summary>
        /// Returns 0 for null, empty, "-" or unparsable text. Spaces and surrounding quotes are
        /// stripped first, so " \"12.5\" " becomes 12.5.
        /// </summary>
        private static double ParseD(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            s = s.Trim().Trim('"');
            if (s.Length == 0 || s == "-") return 0;
            double v;
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v;
            return 0;
        }

        /// <summary>东财 secid: 沪 1.代码 / 深 0.代码</summary>
        public static string SecId(string code)
        {
            // Example: "sh600000" → "1.600000", and "SZ000001" → "0.000001" because the prefix is
            // lowercased. Any other prefix, or a code shorter than 3 characters, gives "".
            if (string.IsNullOrEmpty(code) || code.Length < 3) return "";
            string pre = code.Substring(0, 2).ToLowerInvariant();
            if (pre == "sh") return "1." + code.Substring(2);
            if (pre == "sz") return "0." + code.Substring(2);
            return "";
        }

        // ─────────────────────────────────────────────
        // A股板块 / 个股 资金净流入排行
        // ─────────────────────────────────────────────

        /// <summary>最近一次 Top* 失败原因, UI 显示空白时用它说明是接口问题还是确实没数据.</summary>
        public static string LastRankErr = "";

        public static string KlineCacheDir = "";

        /// <summary>
        /// One rank row. Members &gt; 0 marks a sector row, which Hint judges only by the sign of
        /// MainNet.
        /// </summary>
        public class Rank
        {
            public string Code = "", Name = "";
            public double Price;          // 最新价
            public double ChangePct;      // 涨跌幅 %
            public double MainNet;        // 主力净流入 元
            public double MainPct;        // 主力净占比 %
            public double SuperNet, BigNet, MidNet, SmallNet;
            public double Amount;         // 成交额 元
            public string Sector = "";    // 所属行业 (仅个股榜)
            public string Concept = "";   // 概念题材
            public DateTime DataDate;     // 数据日期
            public string Src = "";       // 数据来源, 空=未算
            public int Members;           // >0 表示该行是板块, 记成分股数; 个股行为 0
            public int ExpectedMembers;   // 成分目录应有数量
            public double RetailNet => MidNet + SmallNet;  // 散户 = 中单 + 小单
        }

        /// <summary>A股当日个股资金流排行.</summary>
        public static List<Rank> TopStocks(bool inflow, int n)
        {
            // TopStocks and TopStocksLocal make the same call; TopSectors differs only in passing
            // true.
            return TdxFundData.Ranks(inflow, n, false);
        }

        public static List<Rank> TopSectors(bool inflow, int n)
        {
            return TdxFundData.Ranks(inflow, n, true);
        }

        public static List<Rank> TopStocksLocal(bool inflow, int n)
        {
            return TdxFundData.Ranks(inflow, n, false);
        }

        // ─────────────────────────────────────────────
        // 主力动态 / 单图定性的统一出口
        // ─────────────────────────────────────────────

        /// <summary>主力动态含资金流入：>= 1%（含 +1% 与大幅流入）。</summary>
        public static bool MoodIsInflow(double mainPct) { return mainPct >= 1.0; }

        /// <summary>主力动态含资金流出：<= -1%（含 -1% 与大幅流出）。</summary>
        public static bool MoodIsOutflow(double mainPct) { return mainPct <= -1.0; }

        /// <summary>
        /// Bands: &gt;=8, [3,8), [1,3), (-1,1), (-3,-1], (-8,-3], &lt;=-8. For example, 2.5 gives
        /// 主力小幅流入 and exactly -1 gives 主力小幅流出.
        /// </summary>
        public static string Mood(double mainPct)
        {
            if (mainPct >= 8) return "主力强流入";
            if (mainPct >= 3) return "主力流入";
            if (mainPct >= 1) return "主力小幅流入";
            if (mainPct > -1) return "多空均衡";
            if (mainPct > -3) return "主力小幅流出";
            if (mainPct > -8) return "主力流出";
            return "主力强流出";
        }

        /// <summary>
        /// Stock rows are checked in order: strong inflow (&gt;=8), inflow (&gt;=3), strong outflow
        /// (&lt;=-8), outflow (&lt;=-1). So a pct between 1 and 3 gets the balanced text even
        /// though Mood calls it a small inflow. Example: p=10, chg=4 gives 主力大买, 已有涨幅.
        /// </summary>
        public static string Hint(Rank r)
        {
            // 板块行只看成份股大单净额的方向.
            if (r != null && r.Members > 0)
            {
                if (r.MainNet > 0) return "成份股大单净流入";
                if (r.MainNet < 0) return "成份股大单净流出";
                return "成份股资金均衡";
            }

            double p = r.MainPct;
            double chg = r.ChangePct;
            bool inflow = p >= 3;            // 主力流入及以上
            bool bigIn = p >= 8;             // 主力强流入
            bool outflow = MoodIsOutflow(p); // p <= -1
            bool bigOut = p <= -8;           // 较强/强流出

            if (bigIn)
            {
                if (chg >= 9) return "已涨停, 追高风险大";
                if (chg >= 7) return "主力大买但涨幅已大";
                if (chg >= 3) return "主力大买, 已有涨幅";
                if (chg >= 0) return "★ 主力大买, 涨幅还小";
                return "★ 主力大买, 今天在跌";
            }
            if (inflow)
            {
                if (chg >= 9) return "已涨停, 追高风险大";
                if (chg >= 5) return "主力在进, 涨幅偏大";
                if (chg >= 1) return "主力在进, 涨幅温和";
                return "★ 主力在进, 涨幅小";
            }
            if (bigOut)
            {
                if (chg <= -5) return "✗ 主力大卖, 在杀跌";
                if (chg < 0) return "✗ 主力大卖, 走弱";
                return "⚠ 涨但主力在撤";
            }
            if (outflow)
            {
                if (chg < 0) return "主力在出, 走弱";
                return "涨但主力在减仓";
            }
            return "多空均衡, 方向不明";
        }

        // 提示级别: 主力流入且未涨停 = 1, 主力流出 = -1, 其余 = 0.
        public static int HintLevel(Rank r)
        {
            // Examples: p=5, chg=9.5 → 0 because it is at the limit; p=-1 → -1; p=2 → 0.
            double p = r.MainPct, chg = r.ChangePct;
            if (p >= 3 && chg < 9) return 1;          // ★ 主力在进, 未涨停
            if (p <= -1) return -1;                   // ✗ 主力在出/走弱
            return 0;                                  // 不标
        }

        /// <summary>
        /// The sign is always shown, so zero gives "+0". Examples: 123456789 → "+1.23亿", -50000 →
        /// "-5万", 9999 → "+9999". Formatting follows the current culture.
        /// </summary>
        public static string Money(double v)
        {
            double a = Math.Abs(v);
            string s = v >= 0 ? "+" : "-";
            if (a >= 1e8) return s + (a / 1e8).ToString("F2") + "亿";
            if (a >= 1e4) return s + (a / 1e4).ToString("F0") + "万";
            return s + a.ToString("F0");
        }

        /// <summary>给 K 线图标题用的一小段 资金标签, 没数据就空.</summary>
        public static string Tag(Flow f)
        {
            // Below 30,000,000 in absolute value the tag has no φ and no direction word; for
            // example, 2e7 gives "【主力+2000万】".
            if (f == null) return "";
            double a = Math.Abs(f.MainNet);
            if (a < 3e7) return "【主力" + Money(f.MainNet) + "】";
            if (f.MainNet > 0) return "【φ主力流入" + Money(f.MainNet) + "】";
            return "【φ主力流出" + Money(f.MainNet) + "】";
        }

        /// <summary>
        /// 单只股票的当日资金流状态.
        /// </summary>
        public class Flow
        {
            public string Code = "";
            public double MainNet;   // 大单净流入, 元, 正=流入
            public double MainPct;   // 大单净占比 %            (正负都可能超过100)
            public double SuperNet;  // 其中 超大单
            public double BigNet;    // 大单
            public double MidNet;    // 中单
            public double SmallNet;  // 小单
            public DateTime DataDate;  // 数据所属交易日
            public double TotalAmount; // 四档成交额合计
            public string Src = "通达信直连";
            public double RetailNet => MidNet + SmallNet;
        }

        /// <summary>单只股票某一天的资金流.</summary>
        public class DayFlow
        {
            public DateTime Day;
            public double MainNet;   // 主力净额
            public double MainPct;   // 主力净占比 %
            public double SuperNet;  // 超大单
            public double BigNet;    // 大单
            public double MidNet;    // 中单
            public double SmallNet;  // 小单
            public double Close;     // 收盘
            public double ChgPct;    // 涨跌幅 %
        }
    }
}
