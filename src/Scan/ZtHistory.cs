using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>一条涨停记录：某只票某天涨停。</summary>
    public class ZtRecord
    {
        public string Code = "";      // sh600519
        public string Name = "";
        public string Reason = "";
        public DateTime Date;
        public int Boards;            // 当天连板数
        public int MaxBoards;         // 窗口内最高连板
    }

    /// <summary>板块/涨停幅度判断（代码带不带 sh/sz/bj 前缀都行）。</summary>
    public static class ZtGene
    {
        public static string Pure(string code)
        {
            string c = (code ?? "").Trim();
            if (c.Length == 8 && char.IsLetter(c[0]) && char.IsLetter(c[1])) return c.Substring(2);
            return c;
        }

        static string Prefix(string code)
        {
            string c = (code ?? "").Trim().ToLowerInvariant();
            return c.Length == 8 && char.IsLetter(c[0]) && char.IsLetter(c[1]) ? c.Substring(0, 2) : "";
        }

        /// <summary>指数：sh000xxx、sz399xxx（要带前缀，纯 000xxx 是深市主板）。</summary>
        public static bool IsIndex(string code)
        {
            string pre = Prefix(code), p = Pure(code);
            return (pre == "sh" && p.StartsWith("000")) || (pre == "sz" && p.StartsWith("399"));
        }

        public static bool IsBeiJiao(string code)
        {
            string p = Pure(code);
            return Prefix(code) == "bj" || p.StartsWith("4") || p.StartsWith("8") || p.StartsWith("92");
        }

        public static bool IsChuangYe(string code) { return Pure(code).StartsWith("30"); }

        public static bool IsKeChuang(string code) { return Pure(code).StartsWith("68"); }

        /// <summary>10cm 主板：沪市 60、深市 00（指数除外）。</summary>
        public static bool IsMainBoard(string code)
        {
            string p = Pure(code);
            if (p.Length != 6 || IsIndex(code) || IsBeiJiao(code)) return false;
            return p.StartsWith("60") || p.StartsWith("00");
        }

        /// <summary>涨停幅度%：创业板/科创板 20，北交所 30，其余 10。</summary>
        public static double LimitPct(string code)
        {
            if (IsBeiJiao(code)) return 30;
            if (IsChuangYe(code) || IsKeChuang(code)) return 20;
            return 10;
        }
    }

    /// <summary>
    /// 本地涨停历史库 zt_history.csv：每行 日期,代码,名称,连板,原因。
    /// 缺的交易日从涨停池（LimitUpPool）补，还不够再用日 K 线推算。
    /// </summary>
    public static class ZtHistory
    {
        public static string CachePath = "";

        static readonly object Sync = new object();
        static readonly Dictionary<string, ZtRecord> Rows = new Dictionary<string, ZtRecord>();   // 键 yyyyMMdd|code
        static bool _loaded;
        static DateTime _daysAt = DateTime.MinValue;
        static List<DateTime> _days;

        static string PathOf()
        {
            if (string.IsNullOrEmpty(CachePath))
            {
                string root = AppDomain.CurrentDomain.BaseDirectory;
                try { root = ChanAlert.App.AppConfig.BaseDir(); } catch { }
                CachePath = Path.Combine(root, "zt_history.csv");
            }
            return CachePath;
        }

        static string Key(DateTime d, string code) { return d.ToString("yyyyMMdd") + "|" + code; }

        public static void Load()
        {
            lock (Sync)
            {
                Rows.Clear();
                _loaded = true;
                string path = PathOf();
                if (!File.Exists(path)) return;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string[] f = line.Split(',');
                    if (f.Length < 4) continue;
                    DateTime d;
                    if (!DateTime.TryParseExact(f[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) continue;
                    int boards;
                    int.TryParse(f[3], out boards);
                    var r = new ZtRecord { Date = d, Code = f[1], Name = f[2], Boards = Math.Max(1, boards),
                        Reason = f.Length > 4 ? f[4] : "" };
                    r.MaxBoards = r.Boards;
                    Rows[Key(d, r.Code)] = r;
                }
            }
        }

        static void EnsureLoaded()
        {
            lock (Sync) { if (!_loaded) Load(); }
        }

        static void Save()
        {
            var list = new List<ZtRecord>(Rows.Values);
            list.Sort(delegate(ZtRecord a, ZtRecord b) {
                int c = a.Date.CompareTo(b.Date);
                return c != 0 ? c : string.CompareOrdinal(a.Code, b.Code);
            });
            var sb = new StringBuilder();
            sb.Append("date,code,name,boards,reason\r\n");
            foreach (var r in list)
                sb.Append(r.Date.ToString("yyyy-MM-dd")).Append(',').Append(r.Code).Append(',')
                  .Append(Clean(r.Name)).Append(',').Append(r.Boards).Append(',').Append(Clean(r.Reason)).Append("\r\n");
            string path = PathOf(), tmp = path + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        static string Clean(string s) { return (s ?? "").Replace(',', '、').Replace('\r', ' ').Replace('\n', ' '); }

        /// <summary>
        /// 最近 n 个交易日（旧→新），日历取上证指数日线；取不到时按工作日推。
        /// 今天 15:00 收盘前不算在内（涨停池还没定型）。
        /// </summary>
        public static List<DateTime> RecentTradingDays(int n)
        {
            if (n <= 0) return new List<DateTime>();
            DateTime now = DateTime.Now;
            DateTime last = now.TimeOfDay >= new TimeSpan(15, 0, 0) ? now.Date : now.Date.AddDays(-1);
            List<DateTime> all = null;
            lock (Sync)
                if (_days != null && (now - _daysAt).TotalMinutes < 30 && _days.Count >= n) all = _days;
            if (all == null)
            {
                try
                {
                    var bars = MarketData.GetKline("sh000001", Period.Day, n + 10);
                    if (bars != null && bars.Count > 0)
                    {
                        all = new List<DateTime>();
                        foreach (var b in bars) if (!all.Contains(b.Time.Date)) all.Add(b.Time.Date);
                        all.Sort();
                        lock (Sync) { _days = all; _daysAt = now; }
                    }
                }
                catch (Exception ex) { ErrLog.Note("ZtHistory.RecentTradingDays", ex); }
            }
            var res = new List<DateTime>();
            if (all != null)
                foreach (var d in all) if (d <= last) res.Add(d);
            if (res.Count == 0)
                for (DateTime d = last; res.Count < n; d = d.AddDays(-1))
                    if (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday) res.Insert(0, d);
            if (res.Count > n) res = res.GetRange(res.Count - n, n);
            return res;
        }

        /// <summary>最近 n 个交易日里库中有记录的天数。</summary>
        public static int CoveredDays(int n)
        {
            EnsureLoaded();
            var have = new HashSet<DateTime>();
            lock (Sync) foreach (var r in Rows.Values) have.Add(r.Date);
            int c = 0;
            foreach (var d in RecentTradingDays(n)) if (have.Contains(d)) c++;
            return c;
        }

        /// <summary>最近 days 个交易日中库里没有的天，逐日从涨停池取并写库。</summary>
        public static void Backfill(int days, Action<string> progress)
        {
            EnsureLoaded();
            var have = new HashSet<DateTime>();
            lock (Sync) foreach (var r in Rows.Values) have.Add(r.Date);
            var missing = new List<DateTime>();
            foreach (var d in RecentTradingDays(days)) if (!have.Contains(d)) missing.Add(d);
            int got = 0;
            for (int i = 0; i < missing.Count; i++)
            {
                DateTime d = missing[i];
                if (progress != null) progress(string.Format("补涨停池 {0:yyyy-MM-dd}（{1}/{2}）...", d, i + 1, missing.Count));
                LimitUpBoard b;
                try { b = LimitUpPool.Fetch(d, false); }
                catch (Exception ex) { ErrLog.Note("ZtHistory.Backfill", ex); continue; }
                if (b == null || b.Items.Count == 0) continue;
                lock (Sync)
                {
                    foreach (var it in b.Items)
                    {
                        string code = MarketData.Normalize(it.Code);
                        if (string.IsNullOrEmpty(code)) code = it.Code;
                        Rows[Key(d, code)] = new ZtRecord { Date = d, Code = code, Name = it.Name, Boards = Math.Max(1, it.Boards),
                            MaxBoards = Math.Max(1, it.Boards), Reason = string.IsNullOrEmpty(it.Concept) ? it.Reason : it.Concept };
                    }
                    Save();
                }
                got++;
            }
            if (progress != null) progress(string.Format("涨停池补齐 {0}/{1} 天", got, missing.Count));
        }

        /// <summary>库里出现过的全部代码（去重）。</summary>
        public static List<string> AllCodes()
        {
            EnsureLoaded();
            var list = new List<string>();
            var seen = new HashSet<string>();
            lock (Sync) foreach (var r in Rows.Values) if (seen.Add(r.Code)) list.Add(r.Code);
            return list;
        }

        /// <summary>
        /// 用日 K 线推算这些票最近 days 根里的涨停日（收盘涨幅 ≥ 涨停幅度−0.2，同 ZtLive），
        /// 连续涨停的 K 线累计连板数；库里已有的同日同票不覆盖。
        /// </summary>
        public static void BackfillFromKline(List<string> codes, int days, Action<string> progress)
        {
            if (codes == null || codes.Count == 0) return;
            EnsureLoaded();
            int added = 0;
            for (int i = 0; i < codes.Count; i++)
            {
                string code = MarketData.Normalize(codes[i]);
                if (string.IsNullOrEmpty(code) || ZtGene.IsIndex(code)) continue;
                if (progress != null && (i % 20 == 0 || i == codes.Count - 1))
                    progress(string.Format("用 K 线补涨停记录 {0}/{1} ...", i + 1, codes.Count));
                List<Bar> k;
                try { k = MarketData.GetKline(code, Period.Day, days + 10); }
                catch { continue; }
                if (k == null || k.Count < 2) continue;
                double lim = ZtGene.LimitPct(code);
                int from = Math.Max(1, k.Count - days), boards = 0;
                string name = "";
                lock (Sync) foreach (var r in Rows.Values) if (r.Code == code && r.Name.Length > 0) { name = r.Name; break; }
                lock (Sync)
                    for (int b = 1; b < k.Count; b++)
                    {
                        double prev = k[b - 1].Close;
                        bool zt = prev > 0 && (k[b].Close - prev) / prev * 100.0 >= lim - 0.2;
                        boards = zt ? boards + 1 : 0;
                        if (!zt || b < from) continue;
                        string key = Key(k[b].Time.Date, code);
                        if (Rows.ContainsKey(key)) continue;
                        Rows[key] = new ZtRecord { Date = k[b].Time.Date, Code = code, Name = name, Boards = boards,
                            MaxBoards = boards, Reason = "K线推算" };
                        added++;
                    }
            }
            if (added > 0) lock (Sync) Save();
            if (progress != null) progress("K 线补出涨停记录 " + added + " 条");
        }

        static List<ZtRecord> Collect(Predicate<DateTime> inWindow)
        {
            EnsureLoaded();
            var map = new Dictionary<string, ZtRecord>();
            lock (Sync)
                foreach (var r in Rows.Values)
                {
                    if (!inWindow(r.Date)) continue;
                    ZtRecord o;
                    if (!map.TryGetValue(r.Code, out o))
                    {
                        map[r.Code] = new ZtRecord { Code = r.Code, Name = r.Name, Reason = r.Reason, Date = r.Date,
                            Boards = r.Boards, MaxBoards = r.Boards };
                        continue;
                    }
                    if (r.Boards > o.MaxBoards) o.MaxBoards = r.Boards;
                    if (o.Name.Length == 0) o.Name = r.Name;
                    if (r.Date > o.Date) { o.Date = r.Date; o.Boards = r.Boards; if (r.Reason.Length > 0) o.Reason = r.Reason; }
                }
            var list = new List<ZtRecord>(map.Values);
            list.Sort(delegate(ZtRecord a, ZtRecord b) { return b.Date.CompareTo(a.Date); });
            return list;
        }

        /// <summary>最近 days 个日历天内涨停过的票，一票一条（最近一次涨停日、窗口内最高连板）。</summary>
        public static List<ZtRecord> RecentStocks(int days)
        {
            DateTime cut = DateTime.Today.AddDays(-days);
            return Collect(delegate(DateTime d) { return d > cut; });
        }

        /// <summary>最近 n 个交易日内涨停过的票，一票一条。</summary>
        public static List<ZtRecord> RecentStocksTradeDays(int n)
        {
            var days = new HashSet<DateTime>(RecentTradingDays(n));
            return Collect(delegate(DateTime d) { return days.Contains(d); });
        }

        /// <summary>近 days 个日历天里这只票的最高连板数；没涨停过返回 0。</summary>
        public static int MaxBoards(string code, int days)
        {
            EnsureLoaded();
            string c = MarketData.Normalize(code);
            if (string.IsNullOrEmpty(c)) c = code;
            DateTime cut = DateTime.Today.AddDays(-days);
            int max = 0;
            lock (Sync)
                foreach (var r in Rows.Values)
                    if (r.Code == c && r.Date > cut && r.Boards > max) max = r.Boards;
            return max;
        }
    }
}
