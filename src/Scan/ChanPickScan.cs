/*
 * Scans a pool of A-share codes for recent daily-bar Chan buy signals and returns one hit row per
 * code. RunCore builds the pool from one of three sources, depending on scope: the recent limit-up
 * list (live scan first, local history as fallback), the watch list, or the whole market paged
 * from a ranking. It can then drop ChiNext/STAR/Beijing codes. Worker threads take pool indices
 * from a shared counter under a lock and call One for each code. One rejects short or stale daily
 * bars into the shared shortMarks map, picks the newest wanted signal, and builds the tip text.
 * RunCore finally logs what was skipped and sorts the hits.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>缠论买点扫描引擎：扫近期涨停池、自选或全市场, 抓最近触发的笔级买点。</summary>
    public static class ChanPickScan
    {
        /// <summary>近期涨停池。</summary>
        public const int ScopeZt = 0;
        /// <summary>
        /// Scope 1 scans only the watch list; scope 2 merges the limit-up pool and the watch list,
        /// with watch codes moved to the front of the pool.
        /// </summary>
        public const int ScopeWatch = 1;
        public const int ScopeBoth = 2;
        /// <summary>全市场 A 股。</summary>
        public const int ScopeAll = 3;
        /// <summary>
        /// Cancel flag shared by MarketCodes and every worker; both only read Stopped, so once Stop
        /// is called the flag stays set until Reset or Take clears it.
        /// </summary>
        public class StopFlag
        {
            private volatile bool _stop;
            public bool Stopped { get { return _stop; } }
            /// <summary>取走停止信号并复位；返回本次是否真停了。</summary>
            public bool Take() { if (!_stop) return false; _stop = false; return true; }
            public void Stop() { _stop = true; }
            public void Reset() { _stop = false; }
        }
        /// <summary>日K 太短的不参与评估（与监控/热试最低要求一致）。</summary>
        public const int BarFloor = 60;

        /// <summary>近期涨停的回溯窗口（交易日）。</summary>
        public const int ZtWindowTradeDays = 15;
        /// <summary>把一个信号映射成命中行：类型、时间、信号价、距今、力度描述、现价涨跌和 MACD。</summary>
        internal static Hit MapSignalHit(ChanResult r, Signal signal, string code, string from,
            List<Bar> bars, bool includePower)
        {
            // SignalTime and PivotTime both take the signal's structure time, while ConfirmedTime
            // takes its EventTime; SourceSignal keeps a copy, but SourceResult shares the result
            // object itself.
            var hit = new Hit
            {
                Code = code,
                From = from,
                Kind = signal.Kind,
                KindText = "笔" + Signal.KindName(signal.Kind),
                SignalTime = signal.Time,
                PivotTime = signal.Time,
                ConfirmedTime = signal.EventTime,
                SourceSignal = signal.Copy(),
                SourceResult = r,
                SignalPrice = signal.Price
            };
            // The age is measured on a copy whose confirmation fields are cleared, the same way
            // One and MakeLeiBuy2Hit judge freshness; the caller's signal is not modified.
            Signal identified = signal.Copy();
            identified.ConfirmedAt = DateTime.MinValue;
            identified.ConfirmationPrice = 0;
            hit.AgeDays = r.AgeDays(identified);
            int idx = r.IndexOfBar(signal.Time);
            // Counts the bars after the signal bar in r.Bars: with 250 bars and the signal at
            // index 247, BarsAgo is 2. A signal time that is not found gives 0, so it sorts as if
            // current.
            hit.BarsAgo = (idx >= 0 && r.Bars.Count > 0) ? (r.Bars.Count - 1 - idx) : 0;

            // includePower 时附上 BandAlert 生成的力度描述。
            hit.PowerText = includePower ? BandAlert.BuildPowerText(signal) : "";

            // Price and change come from the bars passed in, not from r.Bars, and bars must be
            // non-empty. With a previous close of 10.00 and a last close of 10.50, ChangePct is
            // +5.0. It stays 0 with a single bar or a non-positive previous close.
            int lastI = bars.Count - 1;
            hit.Price = bars[lastI].Close;
            if (lastI >= 1 && bars[lastI - 1].Close > 0) hit.ChangePct = (bars[lastI].Close - bars[lastI - 1].Close) / bars[lastI - 1].Close * 100.0;
            // MacdNow is the last MACD value, or 0 when the array is missing or empty.
            if (r.Macd != null && r.Macd.Length > 0) hit.MacdNow = r.Macd[r.Macd.Length - 1];
            return hit;
        }

        // ========================================================= 候选池构建

        public class Hit
        {
            /// <summary>
            /// One result row. Name is filled from the quote in One, or falls back to the code, and
            /// Tip holds the multi-line text built at the end of One.
            /// </summary>
            public string Code = "", Name = "", KindText = "";
            public ChanAlert.Core.SignalKind Kind;
            public ChanAlert.Core.Signal SourceSignal;
            public ChanAlert.Core.ChanResult SourceResult;
            public DateTime SignalTime = DateTime.MinValue;
            public DateTime PivotTime = DateTime.MinValue;
            /// <summary>
            /// DateTime.MinValue means no confirmation; intraday candidates always have it cleared.
            /// </summary>
            public DateTime ConfirmedTime = DateTime.MinValue;
            public double SignalPrice, Price, ChangePct;
            public int BarsAgo;
            public double AgeDays;
            public string PowerText = "", Tip = "", From = "";
            public double MacdNow;
            /// <summary>
            /// Set only by FindIntradayCandidate; CandidateTime is then either the current time or
            /// the date of the last bar.
            /// </summary>
            public bool IsIntradayCandidate;
            public DateTime CandidateTime = DateTime.MinValue;
            /// <summary>
            /// Candidates show their candidate time; every other row shows the structure time of
            /// its signal.
            /// </summary>
            public DateTime DisplayTime
            {
                get
                {
                    return IsIntradayCandidate && CandidateTime != DateTime.MinValue
                        ? CandidateTime : SignalTime;
                }
            }
            public int BarsAvailable;
        }

        /// <summary>全市场名单（按页拉行情排行）；中途停止返回 null。</summary>
        public static List<string> MarketCodes(Action<string> log, StopFlag stop)
        {
            // Requests up to 56 pages of 100 rows ranked by change percent. It stops at the first
            // empty page and keeps the first occurrence of each code.
            var outList = new List<string>();
            var seen = new HashSet<string>();
            try
            {
                for (int pn = 1; pn <= 56; pn++)
                {
                    // Stop is checked only between pages; returning null tells RunCore to give up
                    // the run with no results.
                    if (stop != null && stop.Stopped) return null;
                    // Logs on pages 1, 11, 21, 31, 41 and 51.
                    if (log != null && pn % 10 == 1) log("取全市场名单 " + pn + "/" + 56 + " 页 ...");
                    List<MktRow> rows = MarketRank.FetchPage(pn, 100, "changepercent", false);
                    if (rows == null || rows.Count == 0) break;
                    for (int k = 0; k < rows.Count; k++)
                    {
                        string c = rows[k].Code;
                        // Codes that are empty or shorter than 8 characters are skipped.
                        if (string.IsNullOrEmpty(c) || c.Length < 8) continue;
                        if (seen.Contains(c)) continue;
                        seen.Add(c);
                        outList.Add(c);
                    }
                }
            }
            catch { }
            return outList;
        }

        /// <summary>
        /// Records a code that One skipped. Stale false means fewer than BarFloor bars or none,
        /// with Newest taken from the cache. Stale true means the last bar falls short of the
        /// market day, with Newest taken from that bar.
        /// </summary>
        public class ShortMark
        {
            public string Code = "";
            public int Bars;
            public DateTime Newest;
            public bool Stale;
        }

        /// <summary>跑一遍。三个参数只对"笔"级信号生效: <paramref name="withinBars"/> 要求触发后不超过几根新 K 线(0=当根)。
        /// scope: 0=涨停池, 1=自选, 2=合并, 3=全市场A股。
        /// <paramref name="poolCap"/> 上限, ≤0 不截断。返回命中列表按距今排序。</summary>
        public static List<Hit> Run(bool wantBuy1, bool wantBuy2, bool wantBuy3,
            int withinBars, int poolCap, int scope, List<string> watch, Action<string> log, Action<int, int> progress, StopFlag stop)
        {
            // Turns off the bottom-divergence and LeiBuy2 options, then delegates.
            return Run(wantBuy1, wantBuy2, wantBuy3, false, false, withinBars, poolCap, scope, watch, log, progress, stop);
        }

        /// <summary>带底背离/类二买开关的重载；不剔除创业/科创/北交。</summary>
        public static List<Hit> Run(bool wantBuy1, bool wantBuy2, bool wantBuy3, bool wantBottomDiv, bool wantLeiBuy2,
            int withinBars, int poolCap, int scope, List<string> watch, Action<string> log, Action<int, int> progress, StopFlag stop)
        {
            // Turns off the board filter, then delegates.
            return Run(wantBuy1, wantBuy2, wantBuy3, wantBottomDiv, wantLeiBuy2, false, withinBars, poolCap, scope, watch, log, progress, stop);
        }

        /// <summary>excludeStarBj: 候选池建好后剔除创业板/科创板/北交所。</summary>
        public static List<Hit> Run(bool wantBuy1, bool wantBuy2, bool wantBuy3, bool wantBottomDiv, bool wantLeiBuy2,
            bool excludeStarBj,
            int withinBars, int poolCap, int scope, List<string> watch, Action<string> log, Action<int, int> progress, StopFlag stop)
        {
            // 整轮扫描都在实时行情作用域内进行。
            using (MarketData.RealtimeScope())
                return RunCore(wantBuy1, wantBuy2, wantBuy3, wantBottomDiv, wantLeiBuy2,
                    excludeStarBj, withinBars, poolCap, scope, watch, log, progress, stop);
        }
        /// <summary>
        /// Builds the pool, runs the workers, then reports skips and sorts. Scope values outside
        /// 0–3 fill no pool and end at the empty-pool message.
        /// </summary>
        private static List<Hit> RunCore(bool wantBuy1, bool wantBuy2, bool wantBuy3, bool wantBottomDiv, bool wantLeiBuy2,
            bool excludeStarBj,
            int withinBars, int poolCap, int scope, List<string> watch, Action<string> log, Action<int, int> progress, StopFlag stop)
        {
            var bag = new List<Hit>();
            var pool = new List<string>();
            var seen = new HashSet<string>();
            var fromOf = new Dictionary<string, string>();          // 哪只票从哪进的候选池
            string poolDesc = "";

            if (scope == ScopeZt || scope == ScopeBoth)
            {
                var ztCodes = new List<string>();
                try
                {
                    List<ZtRecord> ztList = null;
                    try
                    {
                        // The live scan looks back ZtWindowTradeDays (15) trading days. Each row
                        // becomes a ZtRecord with MaxBoards equal to Boards, so live rows sort by
                        // their current board count alone.
                        List<LiveZt> live = FastZtScan.Scan(ZtWindowTradeDays, true, log);
                        if (live != null && live.Count > 0)
                        {
                            ztList = new List<ZtRecord>(live.Count);
                            for (int k = 0; k < live.Count; k++)
                            {
                                LiveZt x = live[k];
                                if (x == null || string.IsNullOrEmpty(x.Code)) continue;
                                var z = new ZtRecord();
                                z.Date = x.Date; z.Code = x.Code; z.Name = "";
                                z.Boards = x.Boards; z.MaxBoards = x.Boards;
                                z.Reason = "实时扫描";
                                ztList.Add(z);
                            }
                        }
                    }
                    catch (Exception ex) { ErrLog.Note("ChanPickScan.实时池", ex); }
                    // A live scan that failed or found nothing falls back to the local limit-up
                    // history over the same window.
                    if (ztList == null || ztList.Count == 0)
                    {
                        if (log != null) log("实时扫不到涨停池，改用本地涨停库");
                        ztList = ZtHistory.RecentStocksTradeDays(ZtWindowTradeDays);
                    }
                    // 高位连板优先；最高连板相同按当前连板数倒序。
                    ztList.Sort(delegate(ZtRecord a, ZtRecord b) {
                        // Example: MaxBoards 5 sorts ahead of 3; with MaxBoards 4 on both, Boards
                        // 2 sorts ahead of 1.
                        return (a.MaxBoards == b.MaxBoards)
                            ? b.Boards.CompareTo(a.Boards)
                            : b.MaxBoards.CompareTo(a.MaxBoards);
                    });
                    // Keeps the sorted order, dropping empty and repeated codes; seen later also
                    // stops watch codes from being added twice.
                    for (int k = 0; k < ztList.Count; k++)
                    {
                        string c = ztList[k].Code;
                        if (string.IsNullOrEmpty(c) || seen.Contains(c)) continue;
                        seen.Add(c);
                        ztCodes.Add(c);
                    }
                }
                catch { }
                // The cap applies only to the limit-up part, after sorting, so the highest-board
                // codes survive: 300 codes with a cap of 100 keep the top 100. Watch codes are
                // never capped.
                if (poolCap > 0 && ztCodes.Count > poolCap) ztCodes = ztCodes.GetRange(0, poolCap);
                for (int k = 0; k < ztCodes.Count; k++) { pool.Add(ztCodes[k]); fromOf[ztCodes[k]] = "涨停过"; }
                poolDesc = "近期涨停过的 " + ztCodes.Count + " 只";
            }
            if (scope == ScopeWatch || scope == ScopeBoth)
            {
                var wc = new List<string>();
                if (watch != null)
                    for (int k = 0; k < watch.Count; k++)
                    {
                        var c = watch[k];
                        if (string.IsNullOrEmpty(c)) continue;
                        if (fromOf.ContainsKey(c)) { fromOf[c] = "自选"; continue; }   // 既涨停过又在自选 → 标自选
                        // seen also drops codes that appear more than once within the watch list
                        // itself.
                        if (seen.Contains(c)) continue;
                        seen.Add(c);
                        wc.Add(c);
                    }
                // Inserting from the back to index 0 keeps the watch order at the front: watch
                // [A,B] with pool [Z] gives B,Z and then A,B,Z.
                for (int k = wc.Count - 1; k >= 0; k--) { pool.Insert(0, wc[k]); fromOf[wc[k]] = "自选"; }   // 自选票扫描优先级更高
                int wn = wc.Count;
                poolDesc = (scope == ScopeWatch) ? ("我的自选 " + wn + " 只") : (poolDesc + " + 自选 " + wn + " 只");
            }
            // Only scope 3 reaches this branch, so seen is still empty here, and the check only
            // removes duplicates from the market list.
            if (scope == ScopeAll)
            {
                if (log != null) log("正在取全市场名单（约 56 页, 1 分钟内）... 想停在右上角点【停止】");
                List<string> all = MarketCodes(log, stop);
                // A null list means the stop flag was seen while the names were still being
                // fetched; the run returns the empty bag.
                if (all == null) { if (log != null) log("已停止（名单还没拉完, 这一遍没有结果）。"); return bag; }
                for (int k = 0; k < all.Count; k++)
                {
                    string c = all[k];
                    if (seen.Contains(c)) continue;
                    seen.Add(c);
                    pool.Add(c);
                    fromOf[c] = "全市场";
                }
                poolDesc = "全市场 A 股 " + pool.Count + " 只";
            }

            if (pool.Count == 0)
            {
                if (log != null) log("候选池是空的 —— 换个范围, 或者先往自选里加几只票。");
                return bag;
            }
            if (excludeStarBj)
            {
                int before = pool.Count;
                // Filtering happens after the pool and poolDesc are built, so poolDesc still
                // counts the removed codes.
                pool.RemoveAll(delegate(string c) { return ZtGene.IsChuangYe(c) || ZtGene.IsKeChuang(c) || ZtGene.IsBeiJiao(c); });
                int filtered = before - pool.Count;
                if (log != null) log("默认过滤创业板/科创板/北交所 " + filtered + " 只；取消页面勾选后可恢复扫描。");
            }
            if (pool.Count == 0)
            {
                if (log != null) log("过滤创业板/科创板/北交所后候选池为空。取消过滤后可恢复扫描。");
                return bag;
            }
            if (log != null) log("候选池 " + pool.Count + " 只（" + poolDesc + "），开始逐只跑日线缠论 ..."
                + (scope == ScopeAll ? "  这一遍要几分钟。想停在右上角点【停止】。" : ""));

            // 先取大盘最新交易日，再让并发工作线程开始评估，日线没更新到这天的票会被跳过。
            var marketDay = DateTime.MinValue;
            // If the lookup fails, marketDay stays MinValue, which makes One skip its freshness
            // check for every code.
            try { marketDay = MarketData.MarketLatestDay(); } catch { }
            if (log != null)
            {
                if (marketDay != DateTime.MinValue)
                    log("大盘最新交易日 = " + marketDay.ToString("yyyy-MM-dd") + "（日线没更新到这天的票会被跳过, 不再拿旧K线当今天用）");
                else
                    log("⚠ 取不到大盘最新交易日 —— 本轮【不校验数据新鲜度】, 结果里可能混着旧数据");
            }

            // 多线程：每个线程用自己的 ChanEngine，共享的下标、计数和 bag 加锁。
            int nidx = 0, done = 0;
            // lk guards nidx, done and bag. shortMarks is locked on itself inside One.
            object lk = new object();
            var shortMarks = new Dictionary<string, ShortMark>();
            // Each worker builds its own ChanEngine and loops until the pool is used up or a stop
            // is seen.
            Action worker = delegate () {
                var eng = new ChanEngine();
                while (true)
                {
                    // Stop is checked before each code, so a code already being evaluated finishes
                    // first.
                    if (stop != null && stop.Stopped) return;
                    int i;
                    // Taking and bumping the index under the lock hands each pool index to exactly
                    // one worker.
                    lock (lk) { i = nidx; nidx++; }
                    if (i >= pool.Count) return;
                    try
                    {
                        // Every code in the pool has a fromOf entry, so the lookup finds it; the
                        // null guard turns a missing entry into empty text.
                        string code=pool[i]; string fr="全市场"; fromOf.TryGetValue(code,out fr); if(fr==null)fr="";
                        // Passes this run's marketDay, so One does not fetch it again for each
                        // code.
                        Hit h = One(code, eng, wantBuy1, wantBuy2, wantBuy3, wantBottomDiv, wantLeiBuy2, withinBars, fr, shortMarks, marketDay);
                        if (h != null) lock (lk) { bag.Add(h); }
                    }
                    catch { }
                    // done counts every code claimed, including misses and exceptions, so progress
                    // reaches pool.Count when a run finishes.
                    lock (lk) { done++; }
                    // The progress callback runs on worker threads, not on the caller's thread.
                    if (progress != null) progress(done, pool.Count);
                }
            };
            // Twelve threads for the whole market, six otherwise.
            int nth = (scope == ScopeAll) ? 12 : 6;
            var ths = new List<Thread>();
            // Background threads do not keep the process alive on exit.
            for (int t = 0; t < nth; t++) { var th = new Thread(new ThreadStart(worker)); th.IsBackground = true; ths.Add(th); }

            for (int t = 0; t < ths.Count; t++) ths[t].Start();
            // Each Join waits up to 1,800,000 ms (30 minutes) on its own thread, one thread after
            // another.
            for (int t = 0; t < ths.Count; t++) { try { ths[t].Join(1800000); } catch { } }   // 最多等 30 分钟

            // 扫完(或停了)后: 报告停止时的进度, 再点名日线太短(<BarFloor)或没更新而被跳过的票
            if (stop != null && stop.Stopped && log != null)
                log("已停止 · 扫到 " + done + "/" + pool.Count + " 只, 命中 " + bag.Count + " 只（下面显示的就是已经扫出来的这些）。");

            // outList is the bag itself; sorting it reorders the bag.
            List<Hit> outList = bag;
            if (shortMarks != null && shortMarks.Count > 0)
            {
                // minBars tracks only the short, non-stale marks. Among stale marks, newestStale
                // holds the earliest Newest and newestFresh the latest: marks dated 03-10 and
                // 03-12 print as "03-10~03-12".
                int minBars = int.MaxValue, staleCount = 0;
                var newestStale = DateTime.MaxValue;
                var newestFresh = DateTime.MinValue;
                foreach (KeyValuePair<string, ShortMark> kv in shortMarks)
                {
                    ShortMark m = kv.Value;
                    if (m == null) continue;
                    if (m.Stale)
                    {
                        staleCount++;
                        if (m.Newest < newestStale) newestStale = m.Newest;
                        if (m.Newest > newestFresh) newestFresh = m.Newest;
                    }
                    else if (m.Bars < minBars) minBars = m.Bars;
                }
                int shortCount = shortMarks.Count - staleCount;
                // When every mark is stale, minBars is still MaxValue and is reset to 0; the
                // short-data line is not printed in that case.
                if (minBars == int.MaxValue) minBars = 0;
                if (log != null && shortCount > 0)
                    log($"⚠ {shortCount} 只日线数据不足（少于 {BarFloor} 根）, 已跳过 —— 最少的一只只有 {minBars} 根。 多为北交所/次新股, 数据源不提供完整历史。");
                if (log != null && staleCount > 0)
                    log($"⚠ {staleCount} 只【日线没更新到大盘最新日】已跳过（最新只到 {(newestStale == DateTime.MaxValue ? "?" : newestStale.ToString("MM-dd"))}~{(newestFresh == DateTime.MinValue ? "?" : newestFresh.ToString("MM-dd"))}）—— 这些票的行情源还停在旧数据, 拿它们算出来的买点会是几天前的, 所以不用。");
            }

            // Fewest bars since the signal come first; ties are broken by the numeric SignalKind
            // value, lowest first.
            outList.Sort(delegate(Hit a, Hit b) {
                if (a.BarsAgo != b.BarsAgo) return a.BarsAgo.CompareTo(b.BarsAgo);
                return ((int)a.Kind).CompareTo((int)b.Kind);
            });
            return outList;
        }

        /// <summary>单只评估；未命中返回 null。适合"点一只票立刻看"或被别的线程调用。</summary>
        public static Hit One(string code, ChanEngine eng, bool wantBuy1, bool wantBuy2, bool wantBuy3,
            int withinBars, string from, Dictionary<string, ShortMark> shortMarks)
        {
            // Leaves out bottom divergence and LeiBuy2.
            return One(code, eng, wantBuy1, wantBuy2, wantBuy3, false, false, withinBars, from, shortMarks);
        }
        public static Hit One(string code, ChanEngine eng, bool wantBuy1, bool wantBuy2, bool wantBuy3,
            int withinBars, string from, Dictionary<string, ShortMark> shortMarks, DateTime marketDay)
        {
            return One(code, eng, wantBuy1, wantBuy2, wantBuy3, false, false, withinBars, from, shortMarks, marketDay);
        }
        /// <summary>盯盘轮用：不记来源、不记短K。</summary>
        public static Hit One(string code, ChanEngine eng, bool wantBuy1, bool wantBuy2, bool wantBuy3, bool wantBottomDiv, bool wantLeiBuy2,
            int withinBars)
        {
            // Passes null shortMarks, so skipped codes are not recorded anywhere.
            return One(code, eng, wantBuy1, wantBuy2, wantBuy3, wantBottomDiv, wantLeiBuy2, withinBars, "", null);
        }
        public static Hit One(string code, ChanEngine eng, bool wantBuy1, bool wantBuy2, bool wantBuy3, bool wantBottomDiv, bool wantLeiBuy2,
            int withinBars, string from, Dictionary<string, ShortMark> shortMarks)
        {
            DateTime marketDay = DateTime.MinValue;
            try { marketDay = MarketData.MarketLatestDay(); } catch { }
            // Fetches the market day on every call; Run avoids this by passing its own.
            return One(code, eng, wantBuy1, wantBuy2, wantBuy3, wantBottomDiv, wantLeiBuy2, withinBars, from, shortMarks, marketDay);
        }
        public static Hit One(string code, ChanEngine eng, bool wantBuy1, bool wantBuy2, bool wantBuy3, bool wantBottomDiv, bool wantLeiBuy2,
            int withinBars, string from, Dictionary<string, ShortMark> shortMarks, DateTime marketDay)
        {
            // Codes that are not A-shares return null without a mark.
            if (Instrument.KindOf(code) != MarketKind.AShare) return null;
            List<Bar> bars = null;
            // A failed fetch leaves bars null, which counts as a short series of 0 bars.
            try { bars = MarketData.GetKline(code, Period.Day, Periods.DefaultLimit(Period.Day)); } catch { }
            // A series of 45 bars is below BarFloor (60), so it is recorded with Bars = 45 and
            // skipped.
            if (bars == null || bars.Count < BarFloor)
            {
                // 短K或空K都不参与评估；记下来, 扫完在日志里点名。
                if (shortMarks != null)
                {
                    var m = new ShortMark();
                    m.Code = code;
                    m.Bars = bars == null ? 0 : bars.Count;
                    m.Newest = MarketData.CacheNewestDate(code, Period.Day);
                    // Several workers write to the same map, hence the lock on it.
                    lock (shortMarks) shortMarks[code] = m;
                }
                return null;
            }
            try
            {
                // A MinValue market day turns this check off; the freshness rule against the
                // current time lives in Selector.IsFreshDay.
                if (marketDay != DateTime.MinValue)
                {
                    DateTime newest = bars[bars.Count - 1].Time.Date;
                    // 防脏：能确定大盘最新日、但这只票的 K 线没更新到这天 ―— 数据源没给这只票的
                    // 今天（或还停在上一个交易日）。拿旧 K 线当今天用就是幻想, 必须跳过, 不能评出买点。
                    if (!Selector.IsFreshDay(newest, marketDay, DateTime.Now))
                    {
                        if (shortMarks != null)
                        {
                            var m = new ShortMark();
                            m.Code = code; m.Bars = bars.Count; m.Newest = newest; m.Stale = true;
                            lock (shortMarks) shortMarks[code] = m;
                        }
                        return null;
                    }
                }
            }
            catch { /* 最新日只是防旧数据护栏, 判不出来就不拦 */ }

            // now is captured once, so the closed result, the live result and the candidate time
            // all use the same clock.
            var now = DateTime.Now;
            // closedBars is used only for its count: a count below bars.Count means the last bar
            // is still forming.
            var closedBars = ChanAlert.App.ChanMonitor.BarsForFormalSignals(bars, Period.Day, now, code);
            var closedResult = ChanSelectionAnalysis.Compute(bars, code, now, false);
            if (closedResult == null) return null;

            // 收盘口径：只取正式、足够新鲜且想要的笔买点, 保留信号时间最新的一个。
            Hit outHit = null;
            // Walking from the back with a strict newer-time test keeps the latest signal time. On
            // a tie, the signal with the higher index, which is seen first, is kept.
            for (int i = closedResult.Signals.Count - 1; i >= 0; i--)
            {
                Signal s = closedResult.Signals[i];
                if (!SignalJournal.Formal(s)) continue;
                // Freshness is judged on a copy with its confirmation cleared, so it counts from
                // the structure bar; withinBars 0 allows only the current bar.
                Signal identified = s.Copy();
                identified.ConfirmedAt = DateTime.MinValue;
                identified.ConfirmationPrice = 0;
                if (!closedResult.IsFresh(identified, withinBars)) continue;
                // The same rule as Wanted, written inline.
                if (!((s.Kind == SignalKind.Buy1 && wantBuy1) || (s.Kind == SignalKind.Buy2 && wantBuy2) || (s.Kind == SignalKind.Buy3 && wantBuy3) || (s.Kind == SignalKind.BottomDiv && wantBottomDiv))) continue;
                if (outHit != null && outHit.SignalTime >= s.Time) continue;
                var h = MapSignalHit(closedResult, s, code, from, bars, true);
                outHit = h;
            }

            // LeiBuy2 replaces the regular hit only when its structure time is strictly later; on
            // a tie the regular hit stays.
            var leiHit = wantLeiBuy2 ? MakeLeiBuy2Hit(closedResult, code, from, withinBars, bars) : null;
            if (leiHit != null && (outHit == null || leiHit.SignalTime > outHit.SignalTime)) outHit = leiHit;

            // 今日K线未收盘时，再用含盘中K线的结果找未收盘候选；找到就以候选为准。
            if (closedBars.Count < bars.Count)
            {
                var live = ChanSelectionAnalysis.Compute(bars, code, now, true);
                var candidate = FindIntradayCandidate(live, closedResult, code, from, bars,
                    wantBuy1, wantBuy2, wantBuy3, wantBottomDiv, wantLeiBuy2, withinBars, now);
                if (candidate != null) outHit = candidate;
            }
            if (outHit == null) return null;
            try
            {
                // The quote overrides Price and Name only; ChangePct keeps the value computed from
                // the bars.
                Quote q = MarketData.GetQuote(code);
                if (q != null && q.Valid)
                {
                    if (!string.IsNullOrEmpty(q.Name)) outHit.Name = q.Name;
                    if (q.Price > 0) outHit.Price = q.Price;
                }
            }
            catch { }
            // Without a usable quote name, the code itself is shown.
            if (string.IsNullOrEmpty(outHit.Name)) outHit.Name = code;

            // Tip text uses CRLF lines, F2 prices, a whole-day age and a MACD value with three
            // decimals.
            var sb = new StringBuilder();
            sb.Append("【").Append(outHit.KindText).Append("】日线\r\n");
            if (outHit.IsIntradayCandidate)
            {
                sb.Append("\r\n  状态      盘中候选（未收盘）\r\n")
                  .Append("  候选日期  ")
                  .Append(outHit.CandidateTime.ToString("yyyy-MM-dd")).Append("\r\n")
                  .Append("  结构拐点  ")
                  .Append(outHit.SignalTime.ToString("yyyy-MM-dd")).Append("\r\n");
            }
            else
            {
                sb.Append("\r\n  信号日期  ")
                  .Append(outHit.SignalTime.ToString("yyyy-MM-dd")).Append("\r\n");
            }
            // The first-confirmation line appears only when a confirmation exists on a different
            // date from the signal; candidates never show it.
            if (outHit.ConfirmedTime != DateTime.MinValue && outHit.ConfirmedTime != outHit.SignalTime)
                sb.Append("  首次确认  ")
                  .Append(outHit.ConfirmedTime.ToString("yyyy-MM-dd")).Append("\r\n");
            sb.Append("  距今      ")
              .Append(outHit.BarsAgo).Append(" 根日线 / ")
              .Append(outHit.AgeDays.ToString("F0")).Append(" 天\r\n");
            sb.Append("  信号价    ")
               .Append(outHit.SignalPrice.ToString("F2")).Append("\r\n");
            sb.Append("  现价      ")
              .Append(outHit.Price.ToString("F2")).Append("   ")
              .Append(outHit.ChangePct >= 0 ? "+" : "")
              .Append(outHit.ChangePct.ToString("F2")).Append("%\r\n");
            if (!string.IsNullOrEmpty(outHit.PowerText))
                sb.Append("  力度      ").Append(outHit.PowerText).Append("\r\n");
            sb.Append("  MACD柱    ").Append(outHit.MacdNow.ToString("F3")).Append("\r\n");
            sb.Append("\r\n★ 判定用的是【日线】，跟「缠论监控」里看到的日线信号是同一套引擎。\r\n");
            if (outHit.IsIntradayCandidate) sb.Append("★ 今日日K仍在变化；收盘仍满足条件才会升级为正式信号。\r\n");
            sb.Append("★ 一买/二买/三买都只是对当时结构的客观描述，不判断该不该买。");
            outHit.Tip = sb.ToString();
            return outHit;
        }

        /// <summary>
        /// LeiBuy2 never matches here; it is handled through the separate LeiBuy2 switch.
        /// </summary>
        private static bool Wanted(Signal s, bool wantBuy1, bool wantBuy2, bool wantBuy3, bool wantBottomDiv)
        {
            return s != null && ((s.Kind == SignalKind.Buy1 && wantBuy1)
                || (s.Kind == SignalKind.Buy2 && wantBuy2)
                || (s.Kind == SignalKind.Buy3 && wantBuy3)
                || (s.Kind == SignalKind.BottomDiv && wantBottomDiv));
        }
        /// <summary>
        /// Collects the identities of every closed-result signal, including non-formal and LeiBi
        /// ones, so only signals that appear once the forming bar is included can become
        /// candidates.
        /// </summary>
        internal static Hit FindIntradayCandidate(ChanResult live, ChanResult closed,
            string code, string from, List<Bar> bars,
            bool wantBuy1, bool wantBuy2, bool wantBuy3, bool wantBottomDiv,
            bool wantLeiBuy2, int withinBars, DateTime now)
        {
            if (live == null || closed == null || bars == null || bars.Count == 0) return null;
            var closedIds = new HashSet<string>();
            foreach (Signal s in closed.Signals)
                closedIds.Add(ChanSignalTimeline.Identity(s));
            if (closed.LeiBiSignals != null)
                foreach (Signal s in closed.LeiBiSignals)
                    closedIds.Add(ChanSignalTimeline.Identity(s));
            Signal chosen = null;
            // Among the non-formal, wanted and fresh live signals, the latest time wins; on a tie
            // the higher SignalKind value wins. Freshness here uses the signal as-is, not a copy
            // with its confirmation cleared.
            foreach (Signal s in live.Signals)
            {
                if (SignalJournal.Formal(s) || !Wanted(s, wantBuy1, wantBuy2, wantBuy3, wantBottomDiv)
                    || closedIds.Contains(ChanSignalTimeline.Identity(s))
                    || !live.IsFresh(s, withinBars))
                    continue;
                if (chosen == null || s.Time > chosen.Time
                    || (s.Time == chosen.Time && (int)s.Kind > (int)chosen.Kind))
                    chosen = s;
            }
            // LeiBuy2 signals from the live result compete under the same rule.
            if (wantLeiBuy2 && live.LeiBiSignals != null)
                foreach (Signal s in live.LeiBiSignals)
                {
                    if (s.Kind != SignalKind.LeiBuy2 || SignalJournal.Formal(s)
                        || closedIds.Contains(ChanSignalTimeline.Identity(s))
                        || !live.IsFresh(s, withinBars))
                        continue;
                    if (chosen == null || s.Time > chosen.Time
                        || (s.Time == chosen.Time && (int)s.Kind > (int)chosen.Kind))
                        chosen = s;
                }
            if (chosen == null) return null;
            // LeiBuy2 candidates get no power text.
            Hit hit = MapSignalHit(live, chosen, code, from, bars,
                chosen.Kind != SignalKind.LeiBuy2);
            hit.IsIntradayCandidate = true;
            // If the last bar is dated today, the candidate time is the current moment; otherwise
            // it is that bar's date.
            hit.CandidateTime = bars[bars.Count - 1].Time.Date == now.Date ? now : bars[bars.Count - 1].Time.Date;
            hit.ConfirmedTime = DateTime.MinValue;
            hit.KindText = "候选·笔" + Signal.KindName(chosen.Kind);
            return hit;
        }

        /// <summary>
        /// Needs at least four Bis and a signal list. It recomputes LeiBi signals and picks the
        /// formal LeiBuy2 with the latest EventTime; on a tie the first one found is kept.
        /// </summary>
        private static Hit MakeLeiBuy2Hit(ChanResult r, string code, string from, int withinBars, List<Bar> bars)
        {
            if (r == null || r.Bis == null || r.Bis.Count < 4 || r.Signals == null) return null;
            if (bars == null || bars.Count == 0) return null;
            var leiList = LeiSig.CalcAll(r, false, code, "日线");
            Signal bestLei = null;
            for (int i = 0; i < leiList.Count; i++)
            {
                if (leiList[i].Kind == SignalKind.LeiBuy2 && SignalJournal.Formal(leiList[i]))
                {
                    if (bestLei == null || leiList[i].EventTime > bestLei.EventTime)
                        bestLei = leiList[i];
                }
            }
            if (bestLei == null) return null;
            // 新鲜度按类二买的结构时间判断, 不计确认时间。
            Signal sig = new Signal();
            // The freshness probe carries only the code, period, kind, structure time and price,
            // with its confirmation cleared, so confirmation time cannot make an old structure
            // count as fresh.
            sig.Code = code;
            sig.Period = "日线";
            sig.Kind = SignalKind.LeiBuy2;
            sig.Time = bestLei.Time;
            sig.Price = bestLei.Price;
            sig.ConfirmedAt = DateTime.MinValue;
            sig.ConfirmationPrice = 0;
            if (!r.IsFresh(sig, withinBars)) return null;
            // 类二买不附力度描述。
            return MapSignalHit(r, bestLei, code, from, bars, false);
        }
    }
}
