/*
 * Builds a snapshot of the day's limit-up stocks from two JSON HTTP sources and summarises it by
 * theme. Fetch first fills a LimitUpBoard from the East Money pool. It then optionally enriches
 * those rows and adds missing ones from the Tonghuashun pool, matched by normalised code. Finally
 * it counts the items, sorts them by consecutive boards and first-seal time, and groups their
 * Reason text into PlateStat entries. The second source is gated by static state shared across
 * calls: a minimum 1.8 s gap and a process-wide block flag. FetchBroken is a separate call that
 * stores the broken-board count BrokenRate uses.
 */
using System;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// One stock in the pool. Fields are filled by the first source and topped up by the second,
    /// and Source records which source created the row.
    /// </summary>
    public class LimitUpItem
    {
        public string Code = "";
        public string Name = "";
        public double Price;
        public double ChangePct;
        public int Boards;
        public string DaysText = "";
        public double SealAmount;
        public double SealVolume;
        public DateTime FirstSeal = DateTime.MinValue;
        public DateTime LastSeal = DateTime.MinValue;
        public int OpenTimes;
        public double TurnoverRate;
        public double FloatCap;
        public double Amount;
        public string BoardType = "";
        public string Sector = "";
        public string Concept = "";
        public string Reason = "";
        public string Source = "";

        public double SealRatio    // 封单 / 流通盘 ，反映封板坚决度
        {
            // Example: seal 1e8 against float cap 2e9 gives 0.05. The value is 0 when the float
            // cap is unknown.
            get { return FloatCap > 0 ? SealAmount / FloatCap : 0; }
        }
        public bool IsOneWord    // 一字板：早盘直接秒板
        {
            get { return BoardType.IndexOf("一字", StringComparison.Ordinal) >= 0; }
        }
        public double SealMinutes    // 首封距开盘分钟数；无首封时间返 9999
        {
            get
            {
                // The 9999 value puts rows without a seal time last within their board count in
                // Fetch's sort.
                if (FirstSeal == DateTime.MinValue) return 9999;
                // 09:35:40 gives 5 because seconds are ignored. Seals before 09:30 clamp to 0, and
                // afternoon times count straight through, so 13:05 gives 215.
                double m = FirstSeal.Hour * 60 + FirstSeal.Minute - 9 * 60 - 30;
                return m < 0 ? 0 : m;
            }
        }
        public string FirstSealText
        {
            get { return FirstSeal == DateTime.MinValue ? "-" : FirstSeal.ToString("HH:mm:ss"); }
        }
        public string CapText
        {
            get
            {
                // 2.35e9 shows as "23.5亿" and 56000 as "6万". The current culture formats the
                // number.
                if (FloatCap >= 1e8) return (FloatCap / 1e8).ToString("F1") + "亿";
                if (FloatCap >= 1e4) return (FloatCap / 1e4).ToString("F0") + "万";
                return FloatCap.ToString("F0");
            }
        }
        public string SealText
        {
            get
            {
                // Uses two decimals in 亿, so 1.234e8 shows as "1.23亿".
                if (SealAmount >= 1e8) return (SealAmount / 1e8).ToString("F2") + "亿";
                if (SealAmount >= 1e4) return (SealAmount / 1e4).ToString("F0") + "万";
                return SealAmount.ToString("F0");
            }
        }
    }

    /// <summary>
    /// Per-theme tally built by BuildPlates. Stocks holds stock names without repeats.
    /// </summary>
    public class PlateStat
    {
        public string Name = "";
        public int LimitUpNum;
        public int ContinuousNum;
        public int HighBoards;              // 该板块内最高连板数 → 板块连续性一看就有
        public List<string> Stocks = new List<string>();
        /// <summary>
        /// For example, 3 gives "3板"; the text is empty when the count is 0.
        /// </summary>
        public string HighText { get { return HighBoards > 0 ? HighBoards + "板" : ""; } }
    }

    public class LimitUpBoard
    {
        /// <summary>
        /// Result of Fetch. Message collects per-source error and skip notes instead of throwing.
        /// </summary>
        public DateTime Date;
        public List<LimitUpItem> Items = new List<LimitUpItem>();
        /// <summary>
        /// Fetch sets this to the final item count after both sources are merged.
        /// </summary>
        public int TotalLimitUp;
        /// <summary>
        /// Filled only by FetchBroken. It stays 0 otherwise, which makes BrokenRate 0.
        /// </summary>
        public int TotalBroken;
        public List<PlateStat> Plates = new List<PlateStat>();
        public string Message = "";

        // 炸板率 = 炸板 / (涨停+炸板)，连扳股接力风险信号；0 时不显示防除零
        public double BrokenRate
        {
            get
            {
                // Example: 60 limit-ups and 20 broken give 20 / 80 = 0.25.
                var tot = TotalLimitUp + TotalBroken;
                return tot > 0 ? (double)TotalBroken / tot : 0;
            }
        }

        // 今日涨停里最高连板数：题材是否退潮、高度票是否受影响，一眼看出
        public int MaxBoards
        {
            // Returns 0 for an empty pool.
            get { int m = 0; foreach (var it in Items) if (it.Boards > m) m = it.Boards; return m; }
        }
    }

    public static class LimitUpPool
    {
        public static LimitUpBoard Fetch(DateTime date)
        {
            // The one-argument form always includes the second source.
            return Fetch(date, true);
        }

        /// <summary>
        /// 取涨停池：东方财富 + 同花顺 双源取并集合并
        /// 同花顺补涨停类型和涨停原因，东财提供封单等细节数据。取传入日期的涨停池。
        /// </summary>
        public static LimitUpBoard Fetch(DateTime date, bool includeThs)
        {
            LimitUpBoard b = new LimitUpBoard();
            // MinValue means no date: both request URLs then omit the date parameter.
            string ds = date == DateTime.MinValue ? "" : date.ToString("yyyyMMdd");
            // A failure of the first source is recorded in Message and does not stop the second
            // source.
            try { FetchEastMoney(b, ds, date); }
            catch (Exception e) { b.Message += "东财:" + e.Message + " "; }

            // 同花顺有反爬限流：调用间距 ≥ 1.8 秒 + 本进程只要 forbidden 即熔断
            if (includeThs && !ThsBlocked && (DateTime.Now - _lastThsCall) >= ThsMinInterval)
            {
                // The timestamp is set before the request, so a failed call also starts the 1.8 s
                // gap. On the first call _lastThsCall is MinValue, so the gap check passes.
                _lastThsCall = DateTime.Now;
                try { FetchThs(b, ds); }
                catch (Exception e)
                {
                    b.Message += "同花顺:" + e.Message + " ";
                    // Only messages containing "forbidden" or "403" block the source. Other
                    // errors, such as timeouts, leave it enabled for later calls.
                    if (e.Message.IndexOf("forbidden", StringComparison.OrdinalIgnoreCase) >= 0
                        || e.Message.IndexOf("403", StringComparison.Ordinal) >= 0)
                        ThsBlocked = true;          // 本进程不再调同花顺；下次重启自动复位
                }
            }
            else if (includeThs && !ThsBlocked) b.Message += "同花顺:限流跳过 ";

            // Replaces the total read from the first source with the merged count, which includes
            // rows added by the second source.
            b.TotalLimitUp = b.Items.Count;

            // Highest consecutive boards come first. Within equal boards, the earlier first seal
            // comes first.
            b.Items.Sort(delegate(LimitUpItem a, LimitUpItem c) {
                if (a.Boards != c.Boards) return c.Boards.CompareTo(a.Boards);
                return a.SealMinutes.CompareTo(c.SealMinutes);
            });
            BuildPlates(b);
            return b;
        }

        static void BuildPlates(LimitUpBoard b)
        {
            // Cleared first, so calling it again on the same board does not double-count.
            b.Plates.Clear();
            // 同一只股的所有原因都要算进板块统计；过短/过长的片段不成板块
            Dictionary<string, PlateStat> map = new Dictionary<string, PlateStat>();
            foreach (var it in b.Items)
            {
                if (string.IsNullOrEmpty(it.Reason)) continue;
                // Splits on plus, full-width comma, comma, enumeration comma and space, so "A+B"
                // counts the stock under both A and B.
                string[] parts = it.Reason.Split(new char[] { '+', '，', ',', '、', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var raw in parts)
                {
                    string p = raw.Trim();
                    if (p.Length < 2 || p.Length > 12) continue;  // 长度兜底：解析漏掉 +/， 也不成板块
                    PlateStat ps;
                    if (!map.TryGetValue(p, out ps)) { ps = new PlateStat(); ps.Name = p; map[p] = ps; }
                    ps.LimitUpNum++;
                    if (it.Boards >= 2) ps.ContinuousNum++;   // 连板≥2 才算连续
                    if (it.Boards > ps.HighBoards) ps.HighBoards = it.Boards;   // 板块高标 = 该板块票里最高的连板数
                    // A stock whose Reason lists the same theme twice raises LimitUpNum twice but
                    // appears once in Stocks.
                    if (!ps.Stocks.Contains(it.Name)) ps.Stocks.Add(it.Name);
                }
            }
            // A theme needs at least two limit-up entries to be listed.
            foreach (var kv in map)
                if (kv.Value.LimitUpNum >= 2) b.Plates.Add(kv.Value);
            // Sorted by limit-up count descending, then by consecutive count descending. List.Sort
            // is not stable, so the order among full ties is unspecified.
            b.Plates.Sort(delegate(PlateStat a, PlateStat c) {
                return a.LimitUpNum == c.LimitUpNum
                    ? c.ContinuousNum.CompareTo(a.ContinuousNum)
                    : c.LimitUpNum.CompareTo(a.LimitUpNum);
            });
        }

        static int FetchEastMoney(LimitUpBoard b, string ds, DateTime reqDate)
        {
            string url = "https://push2ex.eastmoney.com/getTopicZTPool?ut=YOUR_EASTMONEY_UT&dpt=wz.ztzt&Pageindex=0&pagesize=500&sort=fbt%3Aasc";
            if (ds.Length > 0) url += "&date=" + ds;
            string body = MarketData.HttpGet(url, "https://quote.eastmoney.com/");
            Js root = Js.Parse(body);
            Js data = root["data"];
            // Without a data object the pool counts as empty, and the caller still gets a board
            // with no items.
            if (!data.Exists) return 0;

            int qdate = data["qdate"].AsInt();
            // An explicit request date wins. Otherwise qdate is read as a yyyyMMdd integer and
            // split by /10000, /100 % 100 and % 100; an invalid value leaves Date unset.
            if (reqDate != DateTime.MinValue) b.Date = reqDate.Date;
            else if (qdate > 0)
            {
                try { b.Date = new DateTime(qdate / 10000, qdate / 100 % 100, qdate % 100); }
                catch { }
            }
            // Fetch later replaces this with the merged item count.
            b.TotalLimitUp = data["tc"].AsInt();

            Js pool = data["pool"];
            if (!pool.IsArr) return 0;

            for (int i = 0; i < pool.Count; i++)
            {
                Js x = pool[i];
                LimitUpItem it = new LimitUpItem();
                string code = x["c"].AsString();
                int market = x["m"].AsInt();
                // Market 1 gets "sh". Otherwise, codes starting with 8, 4 or 9 get "bj" and the
                // rest get "sz". This prefixed form is what the second source's normalised codes
                // are matched against.
                it.Code = (market == 1 ? "sh" : (code.StartsWith("8") || code.StartsWith("4") || code.StartsWith("9") ? "bj" : "sz")) + code;
                it.Name = x["n"].AsString();
                // The raw price field is divided by 1000.
                it.Price = x["p"].AsDouble() / 1000.0;
                it.ChangePct = x["zdp"].AsDouble();
                it.Boards = x["lbc"].AsInt();
                it.SealAmount = x["fund"].AsDouble();
                it.TurnoverRate = x["hs"].AsDouble();
                it.FloatCap = x["ltsz"].AsDouble();
                it.Amount = x["amount"].AsDouble();
                // A missing or zero board count is raised to 1.
                if (it.Boards < 1) it.Boards = 1;
                int fbt = x["fbt"].AsInt();
                int lbt = x["lbt"].AsInt();
                // Times arrive as HHmmss integers and are converted by FbtToTime.
                it.FirstSeal = FbtToTime(fbt);
                it.LastSeal = FbtToTime(lbt);
                it.OpenTimes = x["zbc"].AsInt();
                it.Sector = x["hybk"].AsString();
                // Reason 为空时用行业兜底
                if (string.IsNullOrEmpty(it.Reason)) it.Reason = it.Sector;
                it.Source = "东财";
                b.Items.Add(it);
            }
            return b.Items.Count;
        }

        static DateTime FbtToTime(int v)
        {
            // Example: 93015 gives 09:30:15 and 145959 gives 14:59:59. Zero, negative or
            // out-of-range parts give MinValue.
            if (v <= 0) return DateTime.MinValue;
            int hh = v / 10000, mm = v / 100 % 100, ss = v % 100;
            if (hh > 23 || mm > 59 || ss > 59) return DateTime.MinValue;
            DateTime now = DateTime.Now;
            // The time is placed on the current local date, whatever date the pool was requested
            // for.
            return new DateTime(now.Year, now.Month, now.Day, hh, mm, ss);
        }

        static void FetchThs(LimitUpBoard b, string ds)
        {
            string url = "https://data.10jqka.com.cn/dataapi/limit_up/limit_up_pool?page=1&limit=200&field=199112,10,9001,330323,330324,330325,9002,330329,133971,133970,1968584,3475914,9003,9004&filter=HS,GEM2STAR&order_field=330324&order_type=0";
            if (ds.Length > 0) url += "&date=" + ds;
            string body = MarketData.HttpGet(url, "https://data.10jqka.com.cn/");
            Js root = Js.Parse(body);
            Js list = root["data"]["info"];
            // If the info array is missing, the method returns without adding anything.
            if (!list.IsArr) return;

            for (int i = 0; i < list.Count; i++)
            {
                Js x = list[i];
                string rawCode = x["code"].AsString();
                // Skips codes shorter than 6 characters, and codes that Normalize does not turn
                // into an 8-character prefixed code.
                if (rawCode.Length < 6) continue;
                string c = MarketData.Normalize(rawCode);
                if (c.Length < 8) continue;
                // Linear search by code. Rows already present from the first source are enriched
                // in place; other codes become new rows with basic quote fields.
                LimitUpItem it = Find(b.Items, c);
                bool isNew = (it == null);
                if (isNew)
                {
                    it = new LimitUpItem();
                    it.Code = c;
                    it.Name = x["name"].AsString();
                    it.Price = x["latest"].AsDouble();
                    it.ChangePct = x["change_rate"].AsDouble();
                    it.Source = "同花顺";
                    b.Items.Add(it);
                }
                // Board type always comes from this source, even for existing rows. IsOneWord
                // reads it.
                it.BoardType = x["limit_up_type"].AsString();
                string reason = x["reason_type"].AsString();
                // 同花顺的涨停原因（如"核电+机器人"）存入 Concept
                if (!string.IsNullOrEmpty(reason)) it.Concept = reason;
                int openNum = x["open_num"].AsInt();
                // Open counts and seal sizes keep the larger of the two sources' values.
                if (openNum > it.OpenTimes) it.OpenTimes = openNum;
                double vol = x["order_volume"].AsDouble();
                if (vol > it.SealVolume) it.SealVolume = vol;
                double orderAmt = x["order_amount"].AsDouble();
                if (orderAmt > it.SealAmount) it.SealAmount = orderAmt;
                double cur = x["currency_value"].AsDouble();
                // Float cap and turnover are filled only when the first source left them at 0.
                if (cur > 0 && it.FloatCap <= 0) it.FloatCap = cur;
                double turn = x["turnover_rate"].AsDouble();
                if (turn > 0 && it.TurnoverRate <= 0) it.TurnoverRate = turn;
                string hd = x["high_days"].AsString();
                if (!string.IsNullOrEmpty(hd))
                {
                    it.DaysText = hd;
                    int bd = ParseBoards(hd);
                    // high_days 格式"5天3板"，我们要的是连板数(3)，不是连板天数(5)。只在它更高时才覆盖手头的值
                    if (bd > it.Boards) it.Boards = bd;
                }
                // The first-seal time comes from here only when the first source had none.
                if (it.FirstSeal == DateTime.MinValue)
                    it.FirstSeal = UnixToTime(x["first_limit_up_time"].AsString());
            }
        }

        static int ParseBoards(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            // Collects runs of digits and keeps the largest one followed directly by '板'. "首板", or
            // text without '板', gives 0.
            int best = 0, cur = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch >= '0' && ch <= '9') cur = cur * 10 + (ch - '0');
                else
                {
                    if (ch == '板' && cur > best) best = cur;     // ＝ 连板数（high_days="5天3板" → 3）
                    cur = 0;
                }
            }
            return best;
        }

        static DateTime UnixToTime(string s)
        {
            long t;
            // Reads seconds since the Unix epoch, shifted by a fixed 8 hours. Non-numeric, zero or
            // negative input, or a value too large for DateTime, gives MinValue.
            if (!long.TryParse(s, out t) || t <= 0) return DateTime.MinValue;
            try { return new DateTime(1970, 1, 1, 8, 0, 0).AddSeconds(t); }
            catch { return DateTime.MinValue; }
        }

        static LimitUpItem Find(List<LimitUpItem> list, string code)
        {
            foreach (var it in list)
                if (it.Code == code) return it;
            return null;
        }

        // 炸板池：只取家数，写入 TotalBroken；失败返 0
        public static int FetchBroken(LimitUpBoard b, DateTime date)
        {
            // Only the length of the returned pool is used. On any failure, TotalBroken is left
            // unchanged and 0 is returned.
            string ds = date == DateTime.MinValue ? "" : date.ToString("yyyyMMdd");
            try
            {
                string url = "https://push2ex.eastmoney.com/getTopicZBPool?ut=YOUR_EASTMONEY_UT&dpt=wz.ztzt&Pageindex=0&pagesize=500&sort=fbt%3Aasc";
                if (ds.Length > 0) url += "&date=" + ds;
                string body = MarketData.HttpGet(url, "https://quote.eastmoney.com/");
                Js pool = Js.Parse(body)["data"]["pool"];
                if (!pool.IsArr) return 0;
                b.TotalBroken = pool.Count;
                return pool.Count;
            }
            catch { return 0; }
        }

        // 同花顺反爬限流保护
        private static DateTime _lastThsCall = DateTime.MinValue;
        /// <summary>
        /// Minimum gap between calls to the second source. Like _lastThsCall it is static, so it
        /// applies across all boards in the process.
        /// </summary>
        private static readonly TimeSpan ThsMinInterval = TimeSpan.FromMilliseconds(1800);
        /// <summary>
        /// Nothing here ever resets it. Once it is set, every later Fetch in the process skips the
        /// second source without adding a Message note.
        /// </summary>
        public static bool ThsBlocked;       // forbidden 类错误后置 true，本进程只走东财（防止被风控封死）
    }
}
