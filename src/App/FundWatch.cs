/*
 * Watches a changing set of stock codes and keeps a recent fund-flow snapshot for each one. It
 * fetches them on background threads, at most three at a time, with a refresh interval that
 * depends on row visibility, the trading session and the last failure. FundWatchService owns the
 * per-code state under one lock: Poll reconciles the wanted codes and then calls Pump, and each
 * finished FetchOne calls Pump again to start whatever is due next. FundWatchView turns a snapshot
 * into display strings, signs and staleness flags. FundWatchColumns writes those into five
 * list-view columns, and FundWatchData supplies the network read and a file cache of the last good
 * snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>Bounded low-frequency reader for watched boards. It does not run calculations.</summary>
    internal sealed class FundWatchService : IDisposable
    {
        /// <summary>
        /// Static, so every service instance shares one reader.
        /// </summary>
        private static readonly FundWatchData BoardData = new FundWatchData();
        private readonly Func<string, IntradayFundFlow.Snapshot> _fetch;
        private readonly Func<DateTime> _clock;
        private readonly object _sync = new object();
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();
        /// <summary>
        /// Count of fetch threads currently running; Pump starts new ones only while this is below
        /// three.
        /// </summary>
        private int _active;
        /// <summary>
        /// _enabled is whatever the latest Poll call passed; when it is false, Pump starts nothing
        /// but existing entries are kept.
        /// </summary>
        private bool _disposed, _enabled;
        /// <summary>
        /// Only the parameterless constructor sets this, so only that instance loads and saves the
        /// on-disk cache in FetchOne.
        /// </summary>
        private readonly bool _persistent;
        internal FundWatchService()
            : this(FetchForBoard, () => DateTime.Now) { _persistent = true; }
        /// <summary>
        /// Per-code state, always read and written under _sync. Due starts at DateTime.MinValue, so
        /// a new entry is ready at once. Busy marks an entry with a fetch in flight, and Priority
        /// is its rank among visible rows or int.MaxValue when hidden.
        /// </summary>
        private sealed class Entry
        {
            internal string Code;
            internal DateTime Due, LastAttempt;
            internal bool Busy;
            internal int Priority;
            internal IntradayFundFlow.Snapshot Value;
        }
        /// <summary>
        /// Takes an injectable fetch and clock; an instance made this way never touches the cache
        /// files.
        /// </summary>
        internal FundWatchService(Func<string, IntradayFundFlow.Snapshot> fetch, Func<DateTime> clock)
        { _fetch = fetch; _clock = clock; }
        /// <summary>
        /// Interval choice: a failure always gives 30 s; otherwise 300 s when
        /// TdxFundData.FundingSession reports false, 5 s for a visible row and 30 s for a hidden
        /// one.
        /// </summary>
        internal static int RefreshSeconds(DateTime now, bool visible, bool failed)
        { return failed ? 30 : (!TdxFundData.FundingSession(now) ? 300 : visible ? 5 : 30); }
        internal static IntradayFundFlow.Snapshot FetchForBoard(string code)
        {
            return BoardData.Fetch(code);
        }
        /// <summary>
        /// Builds a daily-summary snapshot from a JSON klines payload. The result has no points if
        /// the reply is for another code or has no klines array.
        /// </summary>
        internal static IntradayFundFlow.Snapshot ParseDaily(string json, string expectedCode, DateTime now)
        {
            IntradayFundFlow.Snapshot s = new IntradayFundFlow.Snapshot { DailySummary = true, FetchedAt = now,
                Detail = "分时明细暂不完整，当前显示按日期核对的日资金汇总；没有近5分钟明细。" };
            Js data = Js.Parse(json)["data"];
            if (data["code"].AsString() != expectedCode || !data["klines"].IsArr) return s;
            foreach (Js z in data["klines"].Arr)
            {
                string[] f = z.AsString().Split(',');
                DateTime at; double main, big, super, small, mid;
                // Needs at least six comma fields and a yyyy-MM-dd date no later than today; any
                // other row is skipped.
                if (f.Length < 6 || !DateTime.TryParseExact(f[0], "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out at) || at.Date > now.Date)
                    continue;
                if (at.Date == now.Date && now.TimeOfDay < new TimeSpan(15, 5, 0)) continue; // incomplete current day
                // Field order is date, main, small, mid, big, super. A row is kept only if main
                // equals big plus super within max(2, |main|·1e-6); e.g. main 5,000,000, big
                // 3,000,000 and super 1,999,999 differ by 1, which is within 5, so the row is
                // kept.
                if (!DailyNumber(f[1], out main) || !DailyNumber(f[4], out big) || !DailyNumber(f[5], out super)
                    || Math.Abs(main - big - super) > Math.Max(2, Math.Abs(main) * 0.000001)) continue;
                // Small and mid are optional; when either fails to parse, its Has flag is false
                // and the value is whatever TryParse left.
                bool hasSmall = DailyNumber(f[2], out small), hasMid = DailyNumber(f[3], out mid);
                s.Points.Add(new IntradayFundFlow.Point { At = at.Date, MainNet = main,
                    BigNet = big, SuperNet = super, SmallNet = small, MidNet = mid,
                    HasSmall = hasSmall, HasMid = hasMid });
            }
            // Sorting by date makes the last point the most recent day, whatever order the rows
            // came in.
            s.Points.Sort((a, b) => a.At.CompareTo(b.At));
            return s;
        }
        /// <summary>
        /// Accepts invariant-culture floats and rejects NaN and infinities, so a single bad field
        /// drops its row.
        /// </summary>
        private static bool DailyNumber(string s, out double value)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !double.IsNaN(value) && !double.IsInfinity(value);
        }
        /// <summary>
        /// A code qualifies only if it has eight characters: an sh, sz or bj prefix followed by six
        /// digits. Poll, the cache and the view all gate on this check.
        /// </summary>
        internal static bool Supports(string code)
        {
            return code != null && code.Length == 8 && (code.StartsWith("sh") || code.StartsWith("sz") || code.StartsWith("bj"))
                && MarketData.IsAllDigits(code.Substring(2));
        }
        /// <summary>
        /// Returns the last stored snapshot, or null for an unknown code or one not fetched yet.
        /// </summary>
        internal IntradayFundFlow.Snapshot Get(string code)
        { lock (_sync) { Entry e; return code != null && _entries.TryGetValue(code, out e) ? e.Value : null; } }
        internal void Poll(IEnumerable<string> codes, bool enabled)
        { Poll(codes, enabled, null); }
        /// <summary>
        /// Makes the entry set match the supported codes given, then re-ranks entries by their
        /// order in visibleCodes and starts any fetches that are due.
        /// </summary>
        internal void Poll(IEnumerable<string> codes, bool enabled, IEnumerable<string> visibleCodes)
        {
            lock (_sync)
            {
                if (_disposed) return;
                _enabled = enabled;
                HashSet<string> wanted = new HashSet<string>(StringComparer.Ordinal);
                if (codes != null)
                    foreach (string c in codes) if (Supports(c)) wanted.Add(c);
                // Iterates over a copy of the keys because entries are removed from the dictionary
                // inside the loop.
                foreach (string c in new List<string>(_entries.Keys))
                    if (!wanted.Contains(c)) _entries.Remove(c);
                foreach (string c in wanted)
                    if (!_entries.ContainsKey(c)) _entries[c] = new Entry { Code = c };
                // Maps each visible code to its first position: duplicates keep the earlier rank,
                // and nulls are skipped.
                Dictionary<string, int> visible = new Dictionary<string, int>();
                int next = 0;
                if (visibleCodes != null) foreach (string code in visibleCodes)
                    if (code != null && !visible.ContainsKey(code)) visible[code] = next++;
                foreach (Entry e in _entries.Values)
                {
                    int priority; e.Priority = visible.TryGetValue(e.Code, out priority) ? priority : int.MaxValue;
                    // For an entry fetched before and idle, the due time is recomputed from its
                    // last attempt and can only move earlier. For example, a hidden row due 30 s
                    // after its last attempt becomes due 5 s after it once it turns visible.
                    if (e.LastAttempt != DateTime.MinValue && !e.Busy)
                    {
                        DateTime due = e.LastAttempt.AddSeconds(RefreshSeconds(_clock(), e.Priority != int.MaxValue, e.Value != null && e.Value.Error.Length > 0));
                        if (due < e.Due) e.Due = due;
                    }
                }
            }
            // Called after the lock is released, since Pump takes the lock itself.
            Pump();
        }
        /// <summary>
        /// Picks ready entries under the lock and marks them Busy there, so the same entry is never
        /// started twice; the threads are launched after the lock is released.
        /// </summary>
        private void Pump()
        {
            List<Entry> start = new List<Entry>();
            lock (_sync)
            {
                if (_disposed || !_enabled) return;
                DateTime now = _clock();
                List<Entry> ready = new List<Entry>();
                foreach (Entry e in _entries.Values) if (!e.Busy && e.Due <= now) ready.Add(e);
                // Order: visible rows before hidden ones, then entries with no value yet, then
                // visible rank, then earliest due, then code ordinal so the result is
                // deterministic.
                ready.Sort(delegate(Entry a, Entry b)
                {
                    int r = (a.Priority == int.MaxValue ? 1 : 0).CompareTo(b.Priority == int.MaxValue ? 1 : 0);
                    if (r == 0) r = (a.Value == null ? 0 : 1).CompareTo(b.Value == null ? 0 : 1);
                    if (r == 0) r = a.Priority.CompareTo(b.Priority);
                    if (r == 0) r = a.Due.CompareTo(b.Due);
                    if (r == 0) r = string.CompareOrdinal(a.Code, b.Code);
                    return r;
                });
                foreach (Entry e in ready)
                {
                    // Caps concurrent fetches at three; entries left out stay ready and are picked
                    // up by the Pump that runs after each fetch.
                    if (_active >= 3) break;
                    e.Busy = true; _active++; start.Add(e);
                }
            }
            foreach (Entry job in start)
            {
                // Copy into a per-iteration local so each thread's delegate captures its own
                // entry.
                Entry thisJob = job;
                Thread t = new Thread(delegate() { FetchOne(thisJob); });
                t.IsBackground = true; t.Name = "FundWatch"; t.Start();
            }
        }
        private void FetchOne(Entry job)
        {
            // On the first fetch of a persistent entry, cached data is shown first so the row is
            // not blank while the network read runs.
            if (_persistent && job.Value == null)
            {
                IntradayFundFlow.Snapshot cached = FundWatchData.LoadCache(FundWatchData.Root, job.Code, _clock());
                // The cached value is stored only if the entry is still the same object in the
                // dictionary and still empty, so a removed or already-filled entry is left
                // unchanged.
                lock (_sync) { Entry current; if (!_disposed && _entries.TryGetValue(job.Code, out current) && ReferenceEquals(current, job) && job.Value == null) job.Value = cached; }
            }
            IntradayFundFlow.Snapshot result;
            try
            {
                // A null result or any exception becomes a snapshot carrying an error, so the code
                // below always has a non-null result.
                result = _fetch(job.Code);
                if (result == null) result = new IntradayFundFlow.Snapshot { Error = "暂无资金数据" };
            }
            catch { result = new IntradayFundFlow.Snapshot { Error = "资金更新失败" }; }
            // SaveCache itself skips results that have an error or no latest point, so failures
            // never overwrite a good file.
            if (_persistent) FundWatchData.SaveCache(FundWatchData.Root, job.Code, result);
            lock (_sync)
            {
                // Decremented even when the service was disposed, before the early return.
                _active--;
                if (_disposed) return;
                Entry current;
                // A result for an entry that was removed, or removed and re-added, while the fetch
                // ran is discarded.
                if (_entries.TryGetValue(job.Code, out current) && ReferenceEquals(current, job))
                {
                    // An empty result does not wipe earlier points: the old points, time, source
                    // and detail are kept, and an error is set so the view shows them as old
                    // values.
                    if (result.Points.Count == 0 && job.Value != null && job.Value.Points.Count > 0)
                        result = new IntradayFundFlow.Snapshot { Points = job.Value.Points,
                            FetchedAt = job.Value.FetchedAt, DailySummary = job.Value.DailySummary,
                            Detail = job.Value.Detail, Source = job.Value.Source,
                            Error = result.Error.Length > 0 ? result.Error : "资金更新失败" };
                    job.Value = result; job.Busy = false;
                    // No points and no error counts as waiting for the trading day, and is retried
                    // after 2 s instead of the normal interval.
                    DateTime now = _clock(); bool waitingForTradingDay = result.Points.Count == 0
                        && result.Error.Length == 0;
                    job.LastAttempt = now; job.Due = now.AddSeconds(waitingForTradingDay ? 2
                        : RefreshSeconds(now, job.Priority != int.MaxValue, result.Error.Length > 0));
                }
            }
            // Chains the next round, so queued entries start as soon as a slot frees.
            Pump();
        }
        /// <summary>
        /// Stops new work. Fetches still running finish, but their results are dropped when they
        /// see _disposed.
        /// </summary>
        public void Dispose() { lock (_sync) { _disposed = true; _entries.Clear(); } }
    }

    /// <summary>
    /// Display model for one row. Its fields start at dash placeholders and a reading-state
    /// judgment, and Build replaces them as far as the snapshot allows.
    /// </summary>
    internal sealed class FundWatchView
    {
        internal string Main = "—", Retail = "—", Recent = "—", Judgment = "读取中", Time = "—", Tip = "";
        internal int MainSign, RetailSign, RecentSign, JudgmentSign;
        internal bool Historical;
        internal bool Muted = true;
        // One basis for the row values and the detail tip
        internal const string Basis = "主力按大单+超大单统计；散户按小单统计，中单单独列在提示中。\r\n偏多/偏空按当日主力净额方向判断；进=净流入，出=净流出，平=净额为0。\r\n大小单不识别真实账户身份，资金方向不代表股价一定涨跌。";
        /// <summary>
        /// Formats a signed amount. At 1e8 or more it uses two decimals of 1e8, at 1e4 or more one
        /// decimal of 1e4, otherwise whole units. For example, -123456789 becomes "-1.23" with the
        /// 1e8 unit, and zero gets no sign.
        /// </summary>
        internal static string Money(double value)
        {
            double a = Math.Abs(value);
            string unit = a >= 100000000 ? (a / 100000000).ToString("F2", CultureInfo.InvariantCulture) + "亿"
                : a >= 10000 ? (a / 10000).ToString("F1", CultureInfo.InvariantCulture) + "万"
                : a.ToString("F0", CultureInfo.InvariantCulture) + "元";
            return (value > 0 ? "+" : value < 0 ? "-" : "") + unit;
        }
        /// <summary>
        /// Gives the main net inflow over the last five trading minutes. It treats MainNet as a
        /// running total and subtracts the value at the window start from the latest value.
        /// </summary>
        internal static bool FiveMinutes(IntradayFundFlow.Snapshot snapshot, out double net, out DateTime start)
        {
            net = 0; start = DateTime.MinValue;
            if (snapshot == null || snapshot.Latest == null || snapshot.DailySummary) return false;
            IntradayFundFlow.Point latest = snapshot.Latest;
            int clock = latest.At.Hour * 60 + latest.At.Minute;
            // No result before 09:35, between 11:30 and 13:05, or after 15:00, nor for daily
            // summaries.
            if (clock < 9 * 60 + 35 || (clock > 11 * 60 + 30 && clock < 13 * 60 + 5) || clock > 15 * 60)
                return false;
            start = latest.At.AddMinutes(-5);
            // A window starting at the 09:30 open has no earlier point, so the running total
            // itself is the five-minute net.
            if (start.TimeOfDay == new TimeSpan(9, 30, 0)) { net = latest.MainNet; return true; }
            // A start of 13:00 is moved to the 11:30 point because the midday break adds nothing.
            // For latest 13:05, the baseline is the 11:30 value.
            if (start.TimeOfDay == new TimeSpan(13, 0, 0)) start = start.Date.AddHours(11.5);
            foreach (IntradayFundFlow.Point p in snapshot.Points)
                if (p.At == start) { net = latest.MainNet - p.MainNet; return true; }
            return false;
        }
        /// <summary>
        /// Builds the row from the code, the snapshot and the current time. Unsupported codes,
        /// missing data and future timestamps return early with only a judgment and tip; otherwise
        /// amounts, signs, a freshness label and a detailed tip are filled.
        /// </summary>
        internal static FundWatchView Build(string code, IntradayFundFlow.Snapshot snapshot, DateTime now)
        {
            FundWatchView view = new FundWatchView(); view.Tip = Basis;
            if (!FundWatchService.Supports(code))
            { view.Judgment = "此品种暂不支持"; view.Tip += "\r\n当前资金接口不支持此品种，不用量价估算替代。"; return view; }
            if (snapshot == null) return view;
            IntradayFundFlow.Point latest = snapshot.Latest;
            if (latest == null)
            { view.Judgment = snapshot.Error == "指数暂缺资金数据" ? "指数暂无资金数据" : snapshot.Error.Contains("更新失败") ? "连接失败，自动重试" : "暂无数据，自动重试"; view.Tip += "\r\n" + (snapshot.Error.Length > 0 ? snapshot.Error : "等待资金源返回"); return view; }
            view.Time = snapshot.DailySummary ? latest.At.ToString("MM-dd") + " 日汇总" : latest.At.ToString("MM-dd HH:mm"); view.Historical = latest.At.Date != now.Date;
            // During the lunch break the last finished minute is 11:30, and after the close it is
            // 15:00, so intraday data at those times does not count as lagging.
            int clock = now.Hour * 60 + now.Minute; DateTime completedAt = now;
            if (clock >= 11*60+30 && clock < 13*60) completedAt = now.Date.AddHours(11.5);
            if (clock >= 15*60) completedAt = now.Date.AddHours(15);
            // Stale means any of these: a timestamp over a minute in the future, data older than
            // seven days, today's intraday point more than 3 minutes behind the last finished
            // minute, or today's data fetched over 3 minutes ago during trading minutes.
            bool stale = latest.At > now.AddMinutes(1) || latest.At.Date < now.Date.AddDays(-7)
                || (!snapshot.DailySummary && latest.At.Date == now.Date
                && (completedAt - latest.At).TotalMinutes > 3)
                || (!view.Historical && (now - snapshot.FetchedAt).TotalMinutes > 3
                    && clock >= 9 * 60 + 30 && clock < 15 * 60 && (clock < 11*60+30 || clock >= 13*60));
            // On a weekday between 09:35 and 15:05, data from an earlier day means today's figures
            // have not arrived yet.
            bool currentDayMissing = view.Historical && now.DayOfWeek != DayOfWeek.Saturday && now.DayOfWeek != DayOfWeek.Sunday
                && clock >= 9*60+35 && clock < 15*60+5;
            // Only one reason is shown, in this order: fetch error, then missing current day, then
            // lagging data.
            string freshness = snapshot.Error.Length > 0 ? "更新失败，保留旧值" : currentDayMissing ? "等待当日资金更新" : stale ? "数据滞后，暂停判断" : "";
            // Checked after freshness but before any amounts are set, so a future-dated point
            // leaves the amount columns as dashes.
            if (latest.At > now.AddMinutes(1)) { view.Judgment = "数据时间异常"; view.Tip += "\r\n数据时间晚于当前时间，暂不显示金额。"; return view; }
            view.Main = Money(latest.MainNet); if (latest.HasSmall) view.Retail = Money(latest.SmallNet);
            double recent; DateTime start; bool hasFive = FiveMinutes(snapshot, out recent, out start);
            if (hasFive) view.Recent = Money(recent);
            view.MainSign = Math.Sign(latest.MainNet);
            view.RetailSign = latest.HasSmall ? Math.Sign(latest.SmallNet) : 0;
            view.RecentSign = hasFive ? Math.Sign(recent) : 0;
            // Muted greys out the judgment and time columns in Fill whenever a freshness reason
            // exists.
            view.Muted = freshness.Length > 0;
            string main = latest.MainNet > 0 ? "偏多" : latest.MainNet < 0 ? "偏空" : "中性";
            string tail = "主力" + (latest.MainNet > 0 ? "进" : latest.MainNet < 0 ? "出" : "平") + "，散户" + (!latest.HasSmall ? "未知" : latest.SmallNet > 0 ? "进" : latest.SmallNet < 0 ? "出" : "平");
            view.Judgment = main + "｜" + tail; view.JudgmentSign = main == "偏多" ? 1 : main == "偏空" ? -1 : 0;
            // When the data is old, the judgment keeps only the direction and appends the reason
            // instead of the detail tail.
            if (freshness.Length > 0) view.Judgment = "旧值" + main + "·" + (snapshot.Error.Length > 0 ? "资金刷新失败" : currentDayMissing ? "等待当日更新" : "数据滞后");
            StringBuilder tip = new StringBuilder(Basis);
            tip.Append("\r\n").Append(freshness.Length > 0 ? "上次数据方向：" : "当日资金方向：").Append(main).Append("；").Append(tail).Append("（流入/流出均指净额）。");
            tip.Append("\r\n资金日期：").Append(latest.At.ToString(snapshot.DailySummary ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm"))
                .Append("；来源：").Append(snapshot.Source.Length > 0 ? snapshot.Source : (snapshot.DailySummary ? "本地资金日汇总" : "本地分时资金")).Append("。")
                .Append("\r\n获取时间：").Append(snapshot.FetchedAt.ToString("MM-dd HH:mm:ss"))
                .Append("\r\n主力：").Append(IntradayFundFlow.Amount(latest.MainNet)).Append("；其中超大单：")
                .Append(IntradayFundFlow.Amount(latest.SuperNet)).Append("，大单：").Append(IntradayFundFlow.Amount(latest.BigNet));
            tip.Append("\r\n散户小单：").Append(latest.HasSmall ? IntradayFundFlow.Amount(latest.SmallNet) : "缺少数据").Append("；中单：").Append(latest.HasMid ? IntradayFundFlow.Amount(latest.MidNet) : "缺少数据");
            if (hasFive) tip.Append("\r\n最近5个交易分钟（").Append(start.ToString("HH:mm")).Append("—")
                    .Append(latest.At.ToString("HH:mm")).Append("）：").Append(IntradayFundFlow.Amount(recent))
                    .Append(latest.MainNet > 0 && recent < 0 ? "；全天虽流入，最近已转流出。" : latest.MainNet < 0 && recent > 0 ? "；全天仍流出，最近出现回流。" : "。");
            else tip.Append(snapshot.DailySummary ? "\r\n日汇总不含分时明细，近5分钟不计算。" : "\r\n近5分钟尚未满5分钟，或缺少起点数据，暂不计算。");
            if (view.Historical) tip.Append("\r\n当日指资金时间所列的交易日；休市期间保留最近交易日数据。");
            if (snapshot.Detail.Length > 0) tip.Append("\r\n").Append(snapshot.Detail);
            if (freshness.Length > 0) tip.Append("\r\n").Append(freshness).Append("；").Append(snapshot.Error);
            view.Tip = tip.ToString(); return view;
        }
    }

    /// <summary>
    /// The five fund columns sit after five earlier subitems in the row; Fill writes them starting
    /// at subitem index 5.
    /// </summary>
    internal static class FundWatchColumns
    {
        internal const int Count = 5;
        internal static void Add(System.Windows.Forms.ListView list)
        {
            list.Columns.Add(new System.Windows.Forms.ColumnHeader { Text = "当日主力净额", Name = "FundWatchAmountMain", Width = 126, TextAlign = System.Windows.Forms.HorizontalAlignment.Right });
            list.Columns.Add(new System.Windows.Forms.ColumnHeader { Text = "当日散户净额", Name = "FundWatchAmountRetail", Width = 126, TextAlign = System.Windows.Forms.HorizontalAlignment.Right });
            list.Columns.Add(new System.Windows.Forms.ColumnHeader { Text = "近5分钟主力", Name = "FundWatchAmountRecent", Width = 118, TextAlign = System.Windows.Forms.HorizontalAlignment.Right });
            list.Columns.Add(new System.Windows.Forms.ColumnHeader { Text = "当日资金判断", Width = 204 });
            list.Columns.Add(new System.Windows.Forms.ColumnHeader { Text = "资金时间", Width = 120 });
        }
        /// <summary>
        /// Resets the two named amount headers to fixed text while keeping any trailing sort arrow,
        /// and assigns only when the text differs.
        /// </summary>
        internal static void RefreshDateHeaders(System.Windows.Forms.ListView list, DateTime now, bool historicalData)
        {
            foreach (System.Windows.Forms.ColumnHeader c in list.Columns)
            {
                if (c.Name != "FundWatchAmountMain" && c.Name != "FundWatchAmountRetail") continue;
                string next = (c.Name == "FundWatchAmountMain" ? "当日主力净额" : "当日散户净额"); if (c.Text.EndsWith(" ↑")) next += " ↑"; else if (c.Text.EndsWith(" ↓")) next += " ↓"; if (c.Text != next) c.Text = next;
            }
        }
        internal static void Fill(System.Windows.Forms.ListView list, System.Windows.Forms.ListViewItem row, FundWatchView view)
        {
            string[] values = { view.Main, view.Retail, view.Recent, view.Judgment, view.Time };
            int[] signs = { view.MainSign, view.RetailSign, view.RecentSign, view.JudgmentSign, 0 };
            // Stops early on rows with fewer subitems, so a short row is filled only as far as it
            // reaches.
            for (int i = 0; i < Count && i + 5 < row.SubItems.Count; i++)
            {
                System.Windows.Forms.ListViewItem.ListViewSubItem sub = row.SubItems[5 + i];
                Ui.SetText(sub, values[i]); Ui.SetFont(sub, list.Font); Ui.SetBack(sub, Theme.ListBg);
                // Muted applies only to the judgment and time columns (index 3 and up). Otherwise
                // positive values are red, negative values green, and zero uses the theme colour.
                Ui.SetFore(sub, view.Muted && i >= 3 ? (Theme.Dark ? System.Drawing.Color.Silver : System.Drawing.Color.Gray)
                    : signs[i] > 0 ? System.Drawing.Color.FromArgb(210, 50, 50)
                    : signs[i] < 0 ? System.Drawing.Color.FromArgb(0, 145, 75) : Theme.ListFg);
            }
        }
    }

    /// <summary>Daily fund flow read for watched boards, with a local cache of the last valid data.</summary>
    internal sealed class FundWatchData
    {
        /// <summary>
        /// An instance method delegating to TdxFundData.Daily; the service's static BoardData calls
        /// it.
        /// </summary>
        internal IntradayFundFlow.Snapshot Fetch(string code) { return TdxFundData.Daily(code); }
        private static bool Number(string s, out double value)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !double.IsNaN(value) && !double.IsInfinity(value);
        }
        /// <summary>
        /// Tolerance is max(2, 1e-7 of the larger magnitude), so small values may differ by up to
        /// 2.
        /// </summary>
        private static bool Equal(double a, double b) { return Math.Abs(a - b) <= Math.Max(2, Math.Max(Math.Abs(a), Math.Abs(b)) * 1e-7); }
        /// <summary>
        /// Cache root fallback: FundFlow.CacheRoot, then the CHANALERT_HOME environment variable,
        /// then the application base directory.
        /// </summary>
        internal static string Root { get { string r = FundFlow.CacheRoot; r = string.IsNullOrEmpty(r) ? Environment.GetEnvironmentVariable("CHANALERT_HOME") : r; return string.IsNullOrEmpty(r) ? AppDomain.CurrentDomain.BaseDirectory : r; } }
        /// <summary>
        /// Tries fund_watch/&lt;code&gt;.tsv first, then fund_hist/&lt;code&gt;.csv. It returns
        /// null for unsupported codes, for files with no usable point and on any I/O or parse
        /// exception.
        /// </summary>
        internal static IntradayFundFlow.Snapshot LoadCache(string root, string code, DateTime now)
        { if (!FundWatchService.Supports(code)) return null; try {
            string file = System.IO.Path.Combine(root, "fund_watch", code + ".tsv"); if (System.IO.File.Exists(file)) { string[] lines = System.IO.File.ReadAllLines(file, System.Text.Encoding.UTF8);
                string[] h = lines.Length > 0 ? lines[0].Split('\t') : new string[0];
                DateTime savedAt;
                // The header must have five tab fields: the fundwatch-v1 tag, the same code, the
                // source, a round-trip save time no more than a minute in the future, and the
                // daily flag.
                if (h.Length == 5 && h[0] == "fundwatch-v1" && h[1] == code && DateTime.TryParseExact(h[3], "O",
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out savedAt)
                    && savedAt <= now.AddMinutes(1))
                {
                    IntradayFundFlow.Snapshot s = new IntradayFundFlow.Snapshot { Source = h[2], FetchedAt = savedAt, DailySummary = h[4] == "1", Detail = "先显示上次有效数据，后台更新。" };
                    for (int i = 1; i < lines.Length; i++) AddCachePoint(s, lines[i].Split('\t'), now, false);
                    if (s.Latest != null) return s;
                }
            }
            // Reached when the tsv is missing or yields nothing. The csv's last write time stands
            // in as the fetch time.
            string csv = System.IO.Path.Combine(root, "fund_hist", code + ".csv"); if (!System.IO.File.Exists(csv)) return null;
            IntradayFundFlow.Snapshot old = new IntradayFundFlow.Snapshot { DailySummary = true, Source = "本地资金历史", FetchedAt = System.IO.File.GetLastWriteTime(csv), Detail = "已有资金日汇总，后台更新。" };
            foreach (string line in System.IO.File.ReadAllLines(csv, System.Text.Encoding.UTF8)) AddCachePoint(old, line.Split(','), now, true);
            return old.Latest == null ? null : old; } catch { return null; }
        }
        /// <summary>
        /// Shared row filter for both files. A point is rejected if it is over a minute in the
        /// future, older than seven days, or if main differs from super plus big beyond Equal's
        /// tolerance.
        /// </summary>
        private static void AddCachePoint(IntradayFundFlow.Snapshot s, string[] f, DateTime now, bool history)
        { DateTime at; if (f.Length < 6 || !DateTime.TryParseExact(f[0], history ? "yyyy-MM-dd" : "O", CultureInfo.InvariantCulture,
                history ? DateTimeStyles.None : DateTimeStyles.RoundtripKind, out at) || at > now.AddMinutes(1)
                || at.Date < now.Date.AddDays(-7) || !Number(f[1], out double main) || !Number(f[2], out double super)
                || !Number(f[3], out double big) || !Equal(main, super + big)) return;
            // The csv holds mid at field 4 and small at 5, while the tsv holds small at 4 and mid
            // at 5. A saved "-" fails to parse, so its Has flag comes back false.
            bool hasSmall = Number(f[history ? 5 : 4], out double small), hasMid = Number(f[history ? 4 : 5], out double mid);
            s.Points.Add(new IntradayFundFlow.Point { At = at, MainNet = main, SuperNet = super, BigNet = big,
                SmallNet = small, MidNet = mid, HasSmall = hasSmall, HasMid = hasMid });
            // Re-sorts after every add, so Latest is correct however the file lines were ordered.
            s.Points.Sort((a, b) => a.At.CompareTo(b.At)); }
        /// <summary>
        /// Writes the whole snapshot to a uniquely named temp file, then replaces or moves it into
        /// place, so readers never see a half-written tsv. Errors are swallowed, and the finally
        /// block removes any leftover temp file.
        /// </summary>
        internal static void SaveCache(string root, string code, IntradayFundFlow.Snapshot value)
        {
            if (!FundWatchService.Supports(code) || value == null || value.Latest == null || value.Error.Length > 0) return;
            string tmp = null;
            try { string dir = System.IO.Path.Combine(root, "fund_watch"); System.IO.Directory.CreateDirectory(dir);
                string file = System.IO.Path.Combine(dir, code + ".tsv");
                tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                System.Text.StringBuilder sb = new System.Text.StringBuilder("fundwatch-v1\t" + code + "\t" + value.Source + "\t" + value.FetchedAt.ToString("O", CultureInfo.InvariantCulture) + "\t" + (value.DailySummary ? "1" : "0") + "\n");
                foreach (IntradayFundFlow.Point p in value.Points) sb.Append(p.At.ToString("O", CultureInfo.InvariantCulture)).Append('\t').Append(p.MainNet.ToString("R", CultureInfo.InvariantCulture)).Append('\t')
                    .Append(p.SuperNet.ToString("R", CultureInfo.InvariantCulture)).Append('\t').Append(p.BigNet.ToString("R", CultureInfo.InvariantCulture)).Append('\t')
                    .Append(p.HasSmall ? p.SmallNet.ToString("R", CultureInfo.InvariantCulture) : "-").Append('\t').Append(p.HasMid ? p.MidNet.ToString("R", CultureInfo.InvariantCulture) : "-").Append('\n');
                System.IO.File.WriteAllText(tmp, sb.ToString(), System.Text.Encoding.UTF8);
                // File.Replace needs an existing target, so a first save uses Move instead.
                if (System.IO.File.Exists(file)) System.IO.File.Replace(tmp, file, null); else System.IO.File.Move(tmp, file);
            } catch { } finally { try { if (tmp != null && System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch {} }
        }
    }
}
