/*
 * Loads fund data on background threads for the one stock code the chart currently shows, and
 * hands out snapshots of it. Poll records the code and options, then calls Pump. Under a single
 * lock, Pump decides whether a history job and a live job should start, and allows at most one of
 * each at a time. The history job reads the cache once, then optionally fetches remotely and
 * merges through ChartFundHistory.Merge. The live job fetches the intraday snapshot, and fetches a
 * tick big-order statistic when the official main-fund figure is not usable. Each job writes only
 * into the Entry it started with, and only while that Entry is still current. It then raises
 * Updated and calls Pump again, so work that has come due chains on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ChanAlert.Data;

namespace ChanAlert.App
{
    internal sealed class ChartFundLoader : IDisposable
    {
        /// <summary>
        /// State read by the chart. Notice starts as the loading message until the first history
        /// result replaces it.
        /// </summary>
        internal sealed class Snapshot
        {
            internal string Code;
            internal string Notice = "正在读取资金历史...";
            internal List<FundFlow.DayFlow> History = new List<FundFlow.DayFlow>();
            internal IntradayFundFlow.Snapshot Intraday;
            internal BigOrderStat Tick;
            internal bool CacheRead;
            internal bool HistoryLoading;
        }
        /// <summary>
        /// Per-code state. HistoryDue and LiveDue start at DateTime.MinValue, so the first Pump for
        /// a new code treats both fetches as due.
        /// </summary>
        private sealed class Entry
        {
            internal string Code;
            internal Snapshot Data;
            internal DateTime HistoryDue;
            internal DateTime LiveDue;
        }
        private readonly object _sync = new object();
        private readonly Func<string, List<FundFlow.DayFlow>> _cached;
        private readonly Func<string, List<FundFlow.DayFlow>> _history;
        private readonly Func<string, IntradayFundFlow.Snapshot> _live;
        private readonly Func<string, double, BigOrderStat> _ticks;
        private readonly Func<DateTime> _clock;
        /// <summary>
        /// Replaced whenever the code changes. Workers compare it by reference through Current, so
        /// they discard results meant for a replaced or disposed entry.
        /// </summary>
        private Entry _current;
        private bool _enabled;
        private bool _wantHistory;
        /// <summary>
        /// These flags are set in Pump and cleared in each worker's finally block. They keep at
        /// most one history worker and one live worker running.
        /// </summary>
        private bool _historyBusy;
        private bool _liveBusy;
        private bool _disposed;
        private double _threshold;
        internal Action<string> Updated;
        /// <summary>
        /// Reads up to 250 cached rows. The tick statistic is given the code without its first two
        /// characters.
        /// </summary>
        internal ChartFundLoader() : this(code => FundFlow.HistoryCachedOnly(code, 250), FundFlow.HistoryForChart, IntradayFundFlow.Fetch,
            (code, threshold) => TickBigOrder.StatMain(code.Substring(2), 0, 36000, threshold), () => DateTime.Now) { }
        /// <summary>
        /// Every data source and the clock are delegates, so they can be substituted.
        /// </summary>
        internal ChartFundLoader(Func<string, List<FundFlow.DayFlow>> cached, Func<string, List<FundFlow.DayFlow>> history,
            Func<string, IntradayFundFlow.Snapshot> live, Func<string, double, BigOrderStat> ticks, Func<DateTime> clock)
        { _cached = cached; _history = history; _live = live; _ticks = ticks; _clock = clock; }
        internal void Poll(string code, bool enabled, bool wantHistory, double threshold)
        {
            lock (_sync)
            {
                if (_disposed) return;
                // A new code gets a fresh Entry and Snapshot. The same code keeps its existing
                // data and due times.
                if (_current == null || _current.Code != code) _current = new Entry { Code = code, Data = new Snapshot { Code = code } };
                _enabled = enabled; _wantHistory = wantHistory; _threshold = threshold;
            }
            Pump();
        }
        internal Snapshot Get(string code)
        {
            lock (_sync)
            {
                // Returns null after Dispose or when asked for a code other than the current one.
                if (_disposed || _current == null || _current.Code != code) return null;
                Snapshot s = _current.Data;
                // Copies the fields into a new Snapshot. The History list and the Intraday object
                // are shared references, but workers assign new ones rather than mutating them.
                return new Snapshot { Code = s.Code, Notice = s.Notice, History = s.History, Intraday = s.Intraday,
                    Tick = s.Tick, CacheRead = s.CacheRead, HistoryLoading = s.HistoryLoading };
            }
        }
        private bool Current(Entry entry) { return !_disposed && ReferenceEquals(_current, entry); }
        private void Pump()
        {
            double threshold;
            Entry history = null, live = null;
            bool fetch = false;
            lock (_sync)
            {
                // While disabled nothing starts, although Poll still records the settings.
                if (_disposed || !_enabled || _current == null) return;
                DateTime now = _clock();
                threshold = _threshold;
                // History starts when the cache has not been read yet, even if history is not
                // wanted, or when history is wanted and HistoryDue has passed. fetch captures
                // _wantHistory at this moment.
                if (!_historyBusy && (!_current.Data.CacheRead || (_wantHistory && _current.HistoryDue <= now)))
                {
                    _historyBusy = true; history = _current; fetch = _wantHistory; history.Data.HistoryLoading = fetch;
                }
                if (!_liveBusy && _current.LiveDue <= now) { _liveBusy = true; live = _current; }
            }
            // Threads are started outside the lock.
            if (history != null) Start(() => LoadHistory(history, fetch), "ChartFundHistory");
            if (live != null) Start(() => LoadLive(live, threshold), "ChartFundLive");
        }
        private static void Start(ThreadStart action, string name)
        {
            Thread worker = new Thread(action) { IsBackground = true, Name = name }; worker.Start();
        }
        private void Notify(Entry entry)
        {
            Action<string> action;
            // The handler is read under the lock but invoked outside it, and any exception it
            // throws is swallowed.
            lock (_sync) { if (!Current(entry)) return; action = Updated; }
            if (action != null) try { action(entry.Code); } catch { }
        }
        private void LoadHistory(Entry entry, bool fetch)
        {
            try
            {
                bool read;
                // The cache is read only once per Entry.
                lock (_sync) { if (!Current(entry)) return; read = !entry.Data.CacheRead; }
                if (read)
                {
                    List<FundFlow.DayFlow> cached;
                    try { cached = _cached(entry.Code); } catch { cached = null; }
                    lock (_sync)
                    {
                        if (!Current(entry)) return;
                        // The cached rows are passed as the earlier list and the in-memory history
                        // as incoming, so rows already in memory win over cached rows for the same
                        // date.
                        entry.Data.History = ChartFundHistory.Merge(cached, entry.Data.History, _clock()).Flows;
                        entry.Data.CacheRead = true;
                        // When no remote fetch follows, the notice is cleared.
                        entry.Data.Notice = fetch ? (entry.Data.History.Count > 0 ? "资金更新中，已显示已有历史标记。" : "正在补充资金历史...") : "";
                    }
                    Notify(entry);
                }
                if (!fetch) return;
                List<FundFlow.DayFlow> remote;
                // A failed remote fetch becomes null, which Merge reports as Received 0.
                try { remote = _history(entry.Code); } catch { remote = null; }
                lock (_sync)
                {
                    if (!Current(entry)) return;
                    ChartFundHistory.Result merged = ChartFundHistory.Merge(entry.Data.History, remote, _clock());
                    entry.Data.History = merged.Flows;
                    entry.Data.Notice = merged.Notice;
                    DateTime now = _clock();
                    bool session = now.DayOfWeek != DayOfWeek.Saturday && now.DayOfWeek != DayOfWeek.Sunday && now.Hour >= 9 && now.Hour < 16;
                    // The next fetch is due after 60 s if nothing arrived or some dates were
                    // retained. Otherwise it is due after 30 s on weekdays between 9:00 and 15:59,
                    // and after 300 s outside those hours. Example: a complete response at 10:00
                    // on a Tuesday makes the next fetch due at 10:00:30.
                    entry.HistoryDue = now.AddSeconds(merged.Received == 0 || merged.Retained ? 60 : (session ? 30 : 300));
                }
            }
            finally
            {
                // The finally block runs on early returns too, so the busy flag is always cleared
                // and Pump can start the next job. Notify does nothing for an entry that is no
                // longer current.
                lock (_sync) { _historyBusy = false; if (Current(entry)) entry.Data.HistoryLoading = false; }
                Notify(entry); Pump();
            }
        }
        private void LoadLive(Entry entry, double threshold)
        {
            try
            {
                IntradayFundFlow.Snapshot live;
                try { live = _live(entry.Code); } catch { live = null; }
                // A failed or null fetch becomes a snapshot that carries only an error message.
                if (live == null) live = new IntradayFundFlow.Snapshot { Error = "分时资金暂未取到" };
                lock (_sync)
                {
                    if (!Current(entry)) return;
                    // If the new snapshot has no Latest but the previous one did, the old points,
                    // source, estimate flag and fetch time are kept with a note, so a failed
                    // refresh does not blank the display.
                    if (live.Latest == null && entry.Data.Intraday != null && entry.Data.Intraday.Latest != null)
                        live = new IntradayFundFlow.Snapshot { Points = entry.Data.Intraday.Points, Source = entry.Data.Intraday.Source,
                            Estimated = entry.Data.Intraday.Estimated, FetchedAt = entry.Data.Intraday.FetchedAt, Error = "分时资金暂未更新，保留已有数据" };
                    entry.Data.Intraday = live;
                }
                Notify(entry);
                DateTime now = _clock();
                bool weekday = now.DayOfWeek != DayOfWeek.Saturday && now.DayOfWeek != DayOfWeek.Sunday;
                // The tick statistic is fetched only on weekdays from 9:25 onward, and only when
                // ChartForm.OfficialMainFundUsable rejects the live snapshot.
                if (weekday && now.TimeOfDay >= new TimeSpan(9, 25, 0) && !ChartForm.OfficialMainFundUsable(live, now))
                {
                    // Rechecks before the slow tick call, in case the code changed or loading was
                    // disabled meanwhile.
                    lock (_sync) { if (!Current(entry) || !_enabled) return; }
                    BigOrderStat tick;
                    try { tick = _ticks(entry.Code, threshold); } catch { tick = null; }
                    lock (_sync) { if (Current(entry) && tick != null) entry.Data.Tick = tick; }
                }
            }
            finally
            {
                // The next live fetch is due 30 s after this run ends. It is set only if the entry
                // is still current.
                lock (_sync) { _liveBusy = false; if (Current(entry)) entry.LiveDue = _clock().AddSeconds(30); }
                Notify(entry); Pump();
            }
        }
        public void Dispose()
        {
            // After this, Poll and Pump return at once, and running workers find Current false and
            // exit without writing or notifying.
            lock (_sync) { _disposed = true; Updated = null; _current = null; }
        }
    }
}
