/*
 * Finds limit-up stocks live without reading any local cache. Today screens the current
 * whole-market snapshot, and RecentDays pulls daily bars through Tdx7709 for a code list and scans
 * recent sessions. Both count a move as limit-up when the percentage gain reaches ZtGene.LimitPct
 * minus 0.2, using 10 when that lookup fails or is non-positive. Both keep only codes accepted by
 * IsAShare. RecentDays spreads its codes over eight background threads that share an index counter
 * and a locked result bag, then de-duplicates and sorts the hits, leaving a summary in LastNote.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.Data
{
    /// <summary>一条实时涨停记录：某只票某天被判上涨停</summary>
    public class LiveZt
    {
        public string Code = "";      // 7709 格式 sz000001
        public DateTime Date;         // 涨停日
        public double Close;         // 收盘价（= 涨停价）
        public double Pct;           // 涨停当天涨幅%
        public int Boards = 1;       // 连板数（实时池没有连续天数，先按 1）

        /// <summary>
        /// Compact display line: code, date as MM-dd, gain to two decimals, then the board count.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} {1:MM-dd} {2:F2}% {3}板", Code, Date, Pct, Boards);
        }
    }

    /// <summary>
    /// 涨停板情绪因子 —— 实时版（不读本地缓存）
    ///
    /// 当天涨停走全市场实时快照，最近若干交易日的涨停直接走 7709 拉日线。
    /// </summary>
    public static class ZtLive
    {
        /// <summary>上一次调用的提示（供 UI 状态栏读，已是中文说明）</summary>
        public static string LastNote = "";

        /// <summary>
        /// 全市场今日涨停池（实时）
        /// 判据：涨幅 ≥ 涨停幅度 − 0.2
        /// </summary>
        public static List<LiveZt> Today(Action<string> progress)
        {
            // Always returns a list. When the snapshot is missing or empty, the list stays empty
            // and LastNote says why.
            List<LiveZt> list = new List<LiveZt>();
            Dictionary<string, Tdx7709.Snap> snap = null;
            try
            {
                snap = MarketSnapshot.All();
            }
            catch (Exception ex) { ErrLog.Note("ZtLive.Today", ex); }

            if (snap == null || snap.Count == 0)
            {
                LastNote = "全市场快照取不到";
                if (progress != null) progress("今日涨停池: 快照取不到");
                return list;
            }

            // Every hit is stamped with the local calendar date, not a date taken from the
            // snapshot.
            DateTime today = DateTime.Now.Date;
            // Counts only the non-A-share exclusions reported in LastNote; entries dropped for a
            // zero price are not counted.
            int skipped = 0;
            foreach (KeyValuePair<string, Tdx7709.Snap> kv in snap)
            {
                Tdx7709.Snap s = kv.Value;
                if (s == null) continue;
                if (s.PreClose <= 0 || s.Price <= 0) continue;   // 昨收=0 的纯指数条目会把分母搞零
                if (!IsAShare(s.Code)) { skipped++; continue; }  // 非 A 股也可能触发涨停价判定
                double limitPct = 10.0;
                try { limitPct = ZtGene.LimitPct(s.Pure); }
                catch { }
                if (limitPct <= 0) limitPct = 10.0;
                // With the default 10% limit a stock qualifies at a change of 9.8% or more; a 20%
                // limit needs 19.8%.
                if (s.ChangePct < limitPct - 0.2) continue;      // 没到涨停价
                LiveZt r = new LiveZt();
                r.Code = s.Code;
                r.Date = today;
                r.Close = s.Price;
                r.Pct = s.ChangePct;
                r.Boards = 1;   // 实时池没有连续天数
                list.Add(r);
            }
            LastNote = string.Format("今日涨停 {0} 家（快照 {1} 只，排除非A股 {2} 只）",
                                     list.Count, snap.Count, skipped);
            if (progress != null) progress(LastNote);
            return list;
        }

        /// <summary>
        /// 实时扫一批票的"最近 N 个交易日"涨停记录 —— 不读本地缓存，直接走 7709
        ///
        /// days：往回数几个交易日（默认 15）
        /// 8 线程并发拉日线，每个线程最多等 5 分钟，超时不抛，已拿到的先用。
        /// </summary>
        public static List<LiveZt> RecentDays(int days, List<string> codes, Action<string> progress)
        {
            // A non-positive day count falls back to 15.
            if (days <= 0) days = 15;
            if (codes == null || codes.Count == 0)
            {
                // 代码清单没给就用全市场快照（与 Today 同源）
                Dictionary<string, Tdx7709.Snap> snap = null;
                try { snap = MarketSnapshot.All(); }
                catch (Exception ex) { ErrLog.Note("ZtLive.RecentDays.名单", ex); }
                if (snap == null || snap.Count == 0)
                {
                    LastNote = "全市场快照取不到，扫不了";
                    if (progress != null) progress(LastNote);
                    return new List<LiveZt>();
                }
                // Takes the snapshot keys as the code list, filtered by IsAShare applied to each
                // entry's own Code.
                codes = new List<string>();
                foreach (KeyValuePair<string, Tdx7709.Snap> kv in snap)
                {
                    if (kv.Value == null) continue;
                    if (!IsAShare(kv.Value.Code)) continue;
                    codes.Add(kv.Key);
                }
            }
            if (codes.Count == 0)
            {
                return new List<LiveZt>();
            }

            if (progress != null) progress(string.Format(
                "实时扫 {0} 只的最近 {1} 个交易日涨停（走 7709，不读缓存）...", codes.Count, days));

            List<LiveZt> bag = new List<LiveZt>();
            object lk = new object();
            // Starts at -1 so the first Interlocked.Increment hands out index 0. Each index is
            // claimed by exactly one thread.
            int next = -1;
            int done = 0;
            // 取比 days 多一截 K 线，防止停牌导致条数不够
            int klineCount = days + 10;
            int poolSize = 8;
            ThreadStart work = delegate
            {
                while (true)
                {
                    int i = Interlocked.Increment(ref next);
                    if (i >= codes.Count) break;
                    string code = codes[i];
                    // Strips the two-character market prefix from codes of eight or more
                    // characters before requesting bars.
                    string pure = code.Length >= 8 ? code.Substring(2) : code;
                    try
                    {
                        string market;
                        List<Bar> k = Tdx7709.GetKline(pure, Period.Day, klineCount, out market);
                        if (k != null && k.Count > 1)
                        {
                            double limitPct = 10.0;
                            try { limitPct = ZtGene.LimitPct(pure); }
                            catch { }
                            if (limitPct <= 0) limitPct = 10.0;

                            List<LiveZt> hits = new List<LiveZt>();
                            // The window reaches back days*2 calendar days, e.g. 30 for the
                            // default 15, to span weekends and holidays. Downloaded bars older
                            // than that are ignored.
                            DateTime cut = DateTime.Now.Date.AddDays(-(days * 2)); // 往回取 days*2 个日历天
                            // Starts at 1 because each bar's gain is measured against the previous
                            // bar's close, e.g. 10.00 to 11.00 gives 10%.
                            for (int b = 1; b < k.Count; b++)
                            {
                                if (k[b].Time.Date < cut) continue;     // 只看最近这段
                                double prev = k[b - 1].Close;
                                if (prev <= 0) continue;
                                double chg = (k[b].Close - prev) / prev * 100.0;
                                if (chg < limitPct - 0.2) continue;      // 没到涨停价
                                LiveZt r = new LiveZt();
                                r.Code = code;
                                r.Date = k[b].Time.Date;
                                r.Close = k[b].Close;
                                r.Pct = chg;
                                hits.Add(r);
                            }
                            // 按日期顺序算 Boards（第一个涨停=1，下一个交易日还涨停=2，……）
                            hits.Sort(delegate(LiveZt a, LiveZt b2) { return a.Date.CompareTo(b2.Date); });
                            Dictionary<DateTime, int> barIdx = new Dictionary<DateTime, int>();
                            // Maps each bar's date to its position in the kline so that adjacent
                            // trading days can be told apart from skipped ones.
                            for (int b = 0; b < k.Count; b++) barIdx[k[b].Time.Date] = b;
                            // Walking back from each hit, board grows while the earlier hit sits
                            // on the immediately preceding bar. For example, hits on bars 10, 11
                            // and 12 get 1, 2 and 3, while hits on bars 10 and 12 both get 1.
                            // Limit days before the window are not counted.
                            for (int h = 0; h < hits.Count; h++)
                            {
                                int board = 1;
                                for (int j = h - 1; j >= 0; j--)          // 往前连续涨停才递增
                                {
                                    // Boards count back through limit days on adjacent bars of
                                    // the kline; any trading day in between resets the run.
                                    int gap = barIdx[hits[j + 1].Date] - barIdx[hits[j].Date];
                                    // 不是相邻的两根 K 线就不算连续
                                    if (gap == 1) board++;
                                    else break;
                                }
                                hits[h].Boards = board;
                            }
                            if (hits.Count > 0)
                            {
                                // Every thread adds to one shared bag, so the append is done under
                                // lk.
                                lock (lk) bag.AddRange(hits);
                            }
                        }
                    }
                    catch { }
                    // done counts every code, failed or not, so progress reaches the total. A
                    // message goes out every 300 codes and once at the end.
                    lock (lk)
                    {
                        done++;
                        if (progress != null && (done % 300 == 0 || done == codes.Count))
                            progress(string.Format("实时扫涨停 {0}/{1} ...", done, codes.Count));
                    }
                }
            };
            List<Thread> pool = new List<Thread>();
            for (int i = 0; i < poolSize; i++)
            {
                Thread th = new Thread(work);
                // Background threads do not keep the process alive if a join times out.
                th.IsBackground = true;
                th.Name = "ZtLive" + i;
                pool.Add(th);
            }
            for (int i = 0; i < pool.Count; i++) pool[i].Start();
            for (int i = 0; i < pool.Count; i++)
            {
                // Each join waits up to 300000 ms in turn, so the total wait can add up across
                // threads. Whatever the threads collected by then is used.
                try { pool[i].Join(300000); }
                catch { }
            }

            // 去重（同一票同一天只留一条）：留 Boards 更大的那条，再按日期/代码排序
            Dictionary<string, LiveZt> map = new Dictionary<string, LiveZt>();
            // The key is yyyyMMdd plus code. When the same stock and day appears twice, the row
            // with the larger Boards is kept.
            for (int i = 0; i < bag.Count; i++)
            {
                LiveZt r = bag[i];
                string key = r.Date.ToString("yyyyMMdd") + "|" + r.Code;
                LiveZt old;
                if (map.TryGetValue(key, out old))
                {
                    if (r.Boards > old.Boards) map[key] = r;
                }
                else map[key] = r;
            }
            List<LiveZt> rows = new List<LiveZt>(map.Values);
            // Newest date first, then by code.
            rows.Sort(delegate(LiveZt a, LiveZt b2)
            {
                int c = b2.Date.CompareTo(a.Date);
                if (c != 0) return c;
                return string.Compare(a.Code, b2.Code);
            });
            LastNote = string.Format("实时扫出 {0} 条涨停记录（{1} 只票，最近 {2} 个交易日，未读本地缓存）",
                                     rows.Count, codes.Count, days);
            if (progress != null) progress(LastNote);
            return rows;
        }

        /// <summary>给定代码清单扫最近 days 个交易日的涨停，不报进度</summary>
        public static List<LiveZt> RecentDaysFor(List<string> codes, int days)
        {
            // The same scan with no progress callback; the argument order differs from RecentDays.
            return RecentDays(days, codes, null);
        }

        /// <summary>A 股代码：涨停判定只对沪深北 A 股有意义，指数/ETF/B 股要排掉</summary>
        private static bool IsAShare(string code)
        {
            // Requires at least eight characters and a six-character pure code, then excludes
            // indexes and codes starting 900, 200, 1 or 5. For example, sh510300 is rejected by
            // its 5 prefix.
            if (string.IsNullOrEmpty(code)) return false;
            if (code.Length < 8) return false;      // 接口代码带 2 位市场前缀，纯 6 位太短说明不是沪深京
            if (ZtGene.Pure(code).Length != 6) return false;
            string pure = ZtGene.Pure(code);
            if (ZtGene.IsIndex(code)) return false; // 指数
            if (pure.StartsWith("900") || pure.StartsWith("200")) return false; // B 股
            if (pure.StartsWith("1") || pure.StartsWith("5")) return false;      // 基金/ETF 前缀
            return true;
        }
    }
}
