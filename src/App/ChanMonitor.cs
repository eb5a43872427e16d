/*
 * Runs a background watch over the watch list. A monitor thread fetches quotes and K-line bars for
 * each active period at set intervals, passes the closed bars to a per-code ChanEngine, and turns
 * new, fresh signals into tape rows, log entries, sounds, notifications and pushes. Two fund
 * worker threads scan intraday fund flow for A-shares alongside it. A trial run with a flat
 * padding bar shows still-forming signals as suspect rows, which a later real emission marks
 * confirmed. Duplicates are suppressed through SeenKey strings in _seen, which Start restores from
 * the signal log and journals before any thread runs. _sync guards shared state and _emitSync
 * serializes whole emissions.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;
using FundLib = ChanAlert.Data.FundFlow;
using IntradayLib = ChanAlert.Data.IntradayFundFlow;

namespace ChanAlert.App
{
    /// <summary>
    /// 监控引擎：后台线程轮询行情，计算缠论分型/笔/买卖点，出现"刚确认的强信号"就提醒并记入当日信号流水。
    /// 首轮只提醒最近 3 天内的信号，更早的历史信号只记录不打扰。
    /// </summary>
    public class ChanMonitor
    {
        /// <summary>
        /// Limits how many suspect tape rows CheckSuspicious may add in one DoCycleCore pass.
        /// _suspectThisCycle counts toward it and is reset at the start of every pass.
        /// </summary>
        const int MaxSuspectPerCycle = 8;
        /// <summary>
        /// Upper bound for _tape. Every insert goes to index 0 and then trims the tail, so the
        /// oldest rows drop off first.
        /// </summary>
        public const int MaxTape = 800;
        /// <summary>
        /// Applies only on the first EvaluateSignals pass of a period for a stock. On that pass,
        /// signals whose EventTime is more than this many days back are marked seen but not
        /// emitted. RestoreSeen reads a wider 4-day window from the log.
        /// </summary>
        public const int FirstPassMaxDays = 3;

        /// <summary>
        /// A separate engine used only for the padded trial series in CheckSuspicious. Because of
        /// it, the per-code engines in _engines never see the synthetic bar.
        /// </summary>
        ChanEngine _looseEngine;
        /// <summary>
        /// Generation number for the fund workers. Start and Stop both increment it. Each FundLoop
        /// exits once its captured epoch differs, so workers from an earlier Start stop even if
        /// Start is called again quickly.
        /// </summary>
        int _fundEpoch;

        /// <summary>
        /// Guarded by _sync and compared against MaxSuspectPerCycle before each suspect row is
        /// added.
        /// </summary>
        int _suspectThisCycle;

        public AppConfig Cfg;
        public AlertManager Alerts;
        /// <summary>
        /// Guards _states, _tape, _seen, _suspect, _engines and the per-stock dictionaries. These
        /// are shared by the monitor thread, the two fund workers and UI callers of Snapshot and
        /// TapeSnapshot.
        /// </summary>
        readonly object _sync = new object();
        /// <summary>
        /// Serializes whole emissions: journal write, tape insert, log, alerts and push. The shown
        /// callers take it first and take _sync only briefly inside it.
        /// </summary>
        readonly object _emitSync = new object();

        /// <summary>
        /// Keys of main-build and fund signals already put on the tape in this process, so
        /// RecordMainBuild shows each one once. Unlike _seen, it is not restored from disk.
        /// </summary>
        readonly HashSet<string> _layerDisplayed = new HashSet<string>();

        /// <summary>
        /// Replaced as a whole by Rebuild. RecordMainBuild compares references against it to drop
        /// work done for a state that has since been replaced.
        /// </summary>
        Dictionary<string, StockState> _states = new Dictionary<string, StockState>();
        List<TapeRow> _tape = new List<TapeRow>();
        /// <summary>
        /// SeenKey strings of signals already handled. Start fills it from logs and journals. A key
        /// is removed again only when the journal write in EmitCore fails.
        /// </summary>
        HashSet<string> _seen = new HashSet<string>();
        /// <summary>
        /// Resonance keys emitted during this run. It is never restored, so after a restart a
        /// combination may emit again unless all its signals carry a RecordedAt time.
        /// </summary>
        HashSet<string> _seenResonance = new HashSet<string>();
        /// <summary>
        /// Holds suspect keys in the form code|period number|kind number|minute. Only membership is
        /// checked; the stored value plays no part.
        /// </summary>
        Dictionary<string, string> _suspect = new Dictionary<string, string>();

        /// <summary>
        /// One ChanEngine per code, recreated by Rebuild and configured afresh for each item in
        /// every cycle.
        /// </summary>
        Dictionary<string, ChanEngine> _engines = new Dictionary<string, ChanEngine>();

        /// <summary>
        /// Written by Start and Stop and read by LoopAlive on the loop thread, so a loop that is no
        /// longer current can recognise itself.
        /// </summary>
        volatile Thread _thread;
        volatile bool _running;
        volatile bool _pause;
        volatile bool _refreshNow;
        string _status = "未启动";
        string _progress = "";
        DateTime _lastCycle = DateTime.MinValue;
        /// <summary>
        /// Stamped at the start of every cycle. ShouldCycle measures the refresh interval from it.
        /// </summary>
        DateTime _lastQuoteFetch = DateTime.MinValue;
        int _cycleCount;

        public event Action<string> StatusChanged;
        public Action Updated;              // 数据有更新时回调（在监控线程上调用）
        public Action<TapeRow> TapeAppended; // 信号流水新增回调（在监控线程上调用）
        public Action<string, string> PushSink; // 信号推送出口（标题, 正文）

        public ChanMonitor(AppConfig cfg, AlertManager alerts)
        {
            Cfg = cfg;
            Alerts = alerts;
            // Fills _states and _engines from Cfg.Items before any thread is started.
            Rebuild();
        }


        /// <summary>根据当前自选股重建状态与各票缠论引擎（保留已有数据），供监控与看板使用</summary>
        public void Rebuild()
        {
            lock (_sync)
            {
                // 只保留仍在自选里的票（移出即从监控与看板消失，不残留不删除）
                var st = new Dictionary<string, StockState>();
                foreach (var it in Cfg.Items)
                {
                    StockState old;
                    // An existing state keeps its Results, LayerBars and LastFetch times. A
                    // changed watch list therefore does not force a refetch for codes still in it.
                    if (_states.TryGetValue(it.Code, out old))
                    {
                        old.Item = it;                  // 同步自选里可能发生的改动
                        st[it.Code] = old;
                    }
                    else
                    {
                        var ns = new StockState(); ns.Item = it; st[it.Code] = ns;
                    }
                    if (!_engines.ContainsKey(it.Code))
                        _engines[it.Code] = new ChanEngine();
                }
                // A code missing from Cfg.Items is dropped simply by not being copied into the new
                // dictionary.
                _states = st;
                // 按当前自选重新建引擎
                _engines.Clear();
                // After the Clear, every current code gets a new engine, so anything held inside
                // the previous engines is discarded on each Rebuild.
                foreach (var it in Cfg.Items)
                    _engines[it.Code] = new ChanEngine();
            }
        }

        /// <summary>线程安全地取一份当前状态快照（结构独立，供UI展示）</summary>
        public List<StockState> Snapshot()
        {
            lock (_sync)
            {
                // The result follows the order of Cfg.Items and skips codes without a state. The
                // dictionaries are copied, but the ChanResult, Quote and bar lists inside them are
                // shared references, so readers must treat them as read-only.
                var list = new List<StockState>();
                foreach (var it in Cfg.Items)
                {
                    StockState st;
                    if (_states.TryGetValue(it.Code, out st))
                    {
                        var c = new StockState();
                        c.Item = st.Item; c.Quote = st.Quote; c.LastError = st.LastError;
                        c.Results = new Dictionary<Period, ChanResult>(st.Results);
                        c.LayerBars = new Dictionary<Period, List<Bar>>(st.LayerBars);
                        c.LastFetch = new Dictionary<Period, DateTime>(st.LastFetch);
                        list.Add(c);
                    }
                }
                return list;
            }
        }

        /// <summary>信号流水快照（新→旧）</summary>
        public List<TapeRow> TapeSnapshot()
        {
            // Copies the list only. The TapeRow objects are shared, so EmitCore may still set
            // Confirmed and Detail on a row after the UI has taken it.
            lock (_sync) { return new List<TapeRow>(_tape); }
        }
        public string Status { get { return _status; } }
        public string Progress { get { return _progress; } }
        public DateTime LastCycle { get { return _lastCycle; } }
        public bool Running { get { return _running; } }
        public bool Paused { get { return _pause; } }

        /// <summary>
        /// Runs on whichever thread calls it: the monitor loop, a fund worker or the UI.
        /// StatusChanged handlers therefore cannot assume the UI thread.
        /// </summary>
        void SetStatus(string s)
        { _status = s; if (StatusChanged != null) StatusChanged(s); }

        /// <summary>
        /// Builds the duplicate-suppression identity of a signal as code|period|kind|time. Callers
        /// prefix 段 to the kind name for duan signals, so bi and duan signals of the same kind stay
        /// distinct.
        /// </summary>
        static string SeenKey(string code, string periodName, string kindName, DateTime t)
        {
            // 资金形态按天身份去重
            if (kindName == ChanAlert.Core.Signal.KindName(SignalKind.MainFundIn) ||
                kindName == ChanAlert.Core.Signal.KindName(SignalKind.MainBuild))
                t = MainBuildSignals.FundIdentity(periodName, t);
            // Time is cut to the minute, so 10:05:10 and 10:05:50 produce the same key. Fund kinds
            // are first mapped through FundIdentity, so repeats of one fund pattern share one key.
            return code + "|" + periodName + "|" + kindName + "|" + t.ToString("yyyyMMddHHmm");
        }

        /// <summary>从当日信号日志恢复"已提醒"标记，避免重启后重复记/重复提醒同一信号</summary>
        void RestoreSeen()
        {
            // Runs first so the tape is rebuilt from the structured journals. The log pass
            // afterwards only adds seen keys.
            RestoreJournal();
            try
            {
                var logPath = Cfg.LogPath;
                if (string.IsNullOrEmpty(logPath) || !File.Exists(logPath)) return;
                var lines = File.ReadAllLines(logPath, Encoding.UTF8);
                var cutoff = DateTime.Now.AddDays(-4);
                int n = 0;
                // Starts at 1 to skip the header row.
                for (int i = 1; i < lines.Length; i++)
                {
                    var f = SplitCsvLine(lines[i]);
                    // Skips rows with fewer than 8 fields, an empty code column, or the literal
                    // PUSH in that column.
                    if (f.Length < 8 || f[1] == "PUSH" || f[1].Length == 0) continue;
                    DateTime t;
                    // Rows whose time cannot be parsed or lies more than 4 days back are not
                    // restored. The cutoff is one day wider than FirstPassMaxDays.
                    if (!DateTime.TryParse(f[6], out t) || t < cutoff) continue;
                    // If column 10 holds a parseable time, it replaces column 6. The key is then
                    // built from that later time.
                    if (f.Length > 10) { DateTime rec; if (DateTime.TryParse(f[10], out rec)) t = rec; }
                    var key = SeenKey(f[1], f[3], f[5], t);
                    // n counts only keys that were new here, so keys already added by
                    // RestoreJournal are not counted again.
                    lock (_sync) { if (_seen.Add(key)) n++; }
                }
                if (n > 0) SetStatus(string.Format("已从信号日志恢复 {0} 条已提醒记录（重启不重复记）", n));
            }
            catch { }
        }

        /// <summary>从信号记录恢复流水与已提醒标记，重启后不重复提醒已记录的信号。</summary>
        void RestoreJournal()
        {
            // Collects tape rows for every watch item and active period from the per-code
            // journals. Each entry also marks its key as seen.
            var rows = new List<TapeRow>();
            foreach (var w in Cfg.Items)
            {
                foreach (var p in Cfg.ActivePeriods())
                {
                    foreach (var s in SignalJournal.Load(Cfg, w.Code, p))
                    {
                        lock (_sync) { _seen.Add(SeenKey(w.Code, Periods.Name(p), (s.IsDuan ? "段" : "") + Signal.KindName(s.Kind), s.Time)); }
                        rows.Add(SignalJournal.ToTape(s, p));
                    }
                }
            }
            // Recorded entries carry the period as a name, and the inner loop maps it back to the
            // enum. An entry whose name matches no Period is skipped entirely and is not even
            // marked seen.
            foreach (var s in SignalJournal.LoadRecorded(Cfg))
            {
                foreach (Period p in Enum.GetValues(typeof(Period)))
                {
                    if (Periods.Name(p) != s.Period) continue;
                    // Detects an entry already loaded from the per-code journals with the same
                    // code, period, duan flag, kind and pivot time. Such an entry only contributes
                    // its seen key.
                    bool dup = rows.Exists(t => t.Code == s.Code && t.P == p && t.IsDuan == s.IsDuan && t.Kind == s.Kind && t.PivotTime == s.Time);
                    lock (_sync) { _seen.Add(SeenKey(s.Code, s.Period, (s.IsDuan ? "段" : "") + Signal.KindName(s.Kind), s.Time)); }
                    if (dup) break;
                    rows.Add(SignalJournal.ToTape(s, p));
                    break;
                }
            }
            // Sorts newest SignalTime first, matching the order that inserts at index 0 keep in
            // _tape.
            rows.Sort((a, b) => b.SignalTime.CompareTo(a.SignalTime));
            // Fills the tape only when it is empty, so a Start after a Stop keeps the live tape
            // instead of appending duplicates. The count is capped at MaxTape.
            lock (_sync) { if (_tape.Count == 0) _tape.AddRange(rows.GetRange(0, Math.Min(MaxTape, rows.Count))); }
        }
        /// <summary>
        /// Minimal CSV field splitter. For example, a,"b,c","d""e" gives three fields: a, then b,c,
        /// then d"e. Quote characters are dropped, and commas inside quotes stay in the field.
        /// </summary>
        internal static string[] SplitCsvLine(string line)
        {
            var cols = new List<string>();
            var cur = new System.Text.StringBuilder();
            bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (q)
                {
                    // Inside quotes, a doubled quote adds one quote character and skips the second
                    // one. A single quote ends the quoted part.
                    if (ch == '\"') { if (i + 1 < line.Length && line[i + 1] == '\"') { cur.Append('\"'); i++; } else q = false; }
                    else cur.Append(ch);
                }
                else
                {
                    if (ch == '\"') q = true;
                    else if (ch == ',') { cols.Add(cur.ToString()); cur.Length = 0; }
                    else cur.Append(ch);
                }
            }
            // The last field is always added. An empty line therefore yields one empty field, and
            // a trailing comma yields an empty last field.
            cols.Add(cur.ToString());
            return cols.ToArray();
        }

        /// <summary>清空信号流水（不影响信号日志文件）</summary>
        public void ClearTape()
        { lock (_sync) { _tape.Clear(); } }

        public void Start()
        {
            // A second Start while already running does nothing.
            if (_running) return;
            _running = true; _pause = false;
            // Reads the journals and log synchronously on the caller's thread before the loop
            // starts, so the first cycle already knows every restored signal.
            RestoreSeen();
            _thread = new Thread(new ThreadStart(Loop));
            _thread.IsBackground = true;
            _thread.Name = "ChanMonitor";
            _thread.Start();
            int epoch = Interlocked.Increment(ref _fundEpoch);
            // Starts two fund workers. FundLoop's index stride of 2 depends on exactly this count.
            for (int i = 0; i < 2; i++)
            {
                int worker = i;
                new Thread(delegate() { FundLoop(epoch, worker); })
                { IsBackground = true, Name = "MonitorFunds" + worker }.Start();
            }
        }
        public void Stop()
        {
            // Clearing _running ends both the loop and the workers. The epoch bump also ends the
            // workers even if Start sets _running again before they wake.
            _running = false; Interlocked.Increment(ref _fundEpoch); _pause = false;
            // Waits at most 3 s. Setting _thread to null makes LoopAlive false for a loop that
            // outlives the wait, so it leaves at its next check.
            var t = _thread; if (t != null) t.Join(3000);
            _thread = null;
        }
        public void Pause() { _pause = true; SetStatus("已暂停"); }
        /// <summary>
        /// Sets _refreshNow so that the next loop iteration runs a cycle at once instead of waiting
        /// for the interval.
        /// </summary>
        public void Resume() { _pause = false; _refreshNow = true; SetStatus("监控中"); }
        public void RefreshNow() { _refreshNow = true; }

        /// <summary>当前线程是否仍是本次启动的监控线程</summary>
        private bool LoopAlive()
        {
            // The identity check matters after a Stop and Start in quick succession. An old loop
            // still finishing a cycle sees a different _thread and exits instead of running
            // alongside the new one.
            return _running && _thread == Thread.CurrentThread;
        }

        void Loop()
        {
            SetStatus("启动中...");
            while (LoopAlive())
            {
                try
                {
                    if (!_pause)
                    {
                        // _refreshNow skips the interval check. It is cleared before the cycle, so
                        // a request made during the cycle triggers one more cycle.
                        if (_refreshNow || ShouldCycle())
                        {
                            _refreshNow = false;
                            DoCycle();
                        }
                    }
                }
                catch (Exception ex) { SetStatus("异常: " + ex.Message); }
                // 小步睡眠，响应停止/强制刷新
                for (int i = 0; i < 10 && LoopAlive(); i++) Thread.Sleep(200);
            }
            SetStatus("已停止");
        }


        /// <summary>距上次取行情是否已到刷新间隔</summary>
        bool ShouldCycle()
        {
            // _lastQuoteFetch is set when a cycle starts, so the interval runs from start to
            // start. A cycle longer than QuoteRefreshSec is followed by the next one after only
            // the short sleep.
            return (DateTime.Now - _lastQuoteFetch).TotalSeconds >= Cfg.QuoteRefreshSec;
        }

        /// <summary>单票是否交易中（按该品种市场的交易日历）</summary>
        static bool IsTradingTimeFor(string code)
        {
            return ChanAlert.Data.Instrument.IsTradingTime(code, DateTime.Now);
        }

        void DoCycle()
        {
            // The whole cycle runs inside RealtimeScope, which is disposed even if the cycle
            // throws.
            using (MarketData.RealtimeScope()) DoCycleCore();
        }

        void DoCycleCore()
        {
            lock (_sync) { _suspectThisCycle = 0; }
            // Stamped before any fetch, so even a cycle that fails waits a full interval before
            // the next one.
            _lastQuoteFetch = DateTime.Now;
            _cycleCount++;

            List<WatchItem> items;
            // Iterates over a copy so a Rebuild during the cycle does not change the list. Each
            // state is looked up again per item and skipped if it has been removed.
            lock (_sync) { items = new List<WatchItem>(Cfg.Items); }
            if (items.Count == 0) { SetStatus("自选股为空"); return; }

            // 1. 批量拿实时行情
            var codes = new List<string>();
            foreach (var it in items) codes.Add(it.Code);
            Dictionary<string, Quote> qmap = null;
            // If the batch quote request fails, qmap stays null and the previous quotes remain in
            // use for this cycle.
            try { qmap = MarketData.GetQuotes(codes); }
            catch (Exception ex) { SetStatus("行情获取失败: " + ex.Message); }

            lock (_sync)
            {
                if (qmap != null)
                {
                    foreach (var kv in qmap)
                    {
                        StockState st;
                        if (_states.TryGetValue(kv.Key, out st))
                        {
                            st.Quote = kv.Value;
                            // A non-empty quote name overwrites the WatchItem name. Rebuild stores
                            // the object from Cfg.Items in the state, so the change is visible
                            // there too.
                            if (!string.IsNullOrEmpty(kv.Value.Name)) st.Item.Name = kv.Value.Name;
                        }
                    }
                }
            }

            // 2. 逐票拉取K线并计算（按周期缓存，避免过频）
            var periods = Cfg.ActivePeriods();
            // Counts every item and period pair, including pairs later skipped as cached, so the
            // progress text can run ahead in jumps.
            int totalSteps = items.Count * periods.Length;
            int step = 0;
            foreach (var it in items)
            {
                while (!LoopAlive()) return;
                while (_pause && _running) Thread.Sleep(200); // 暂停时完全让开CPU/磁盘
                // Skips the code if Rebuild dropped it after the item list was copied.
                StockState st; lock (_sync) { _states.TryGetValue(it.Code, out st); }
                if (st == null) continue;

                ChanEngine eng; lock (_sync) { _engines.TryGetValue(it.Code, out eng); }
                if (eng == null) continue;
                // The engine configuration is rebuilt for every item, so a settings change takes
                // effect from the next item on.
                var chanCfg = Cfg.ToMonitorChartConfig();
                eng.Cfg = chanCfg;
                foreach (var p in periods)
                {
                    if (!LoopAlive()) return;
                    step++;
                    _progress = string.Format("{0}/{1} {2} {3}", step, totalSteps, it.PureCode, Periods.Name(p));

                    // A股且开启主力建仓/抄底信号时：直接拉 60 根层级 K 线，缓存最多 60 秒
                    bool mainBuildScan = Cfg.IsPeriodShown(p)
                        && ChanAlert.Data.Instrument.KindOf(it.Code) == ChanAlert.Data.MarketKind.AShare
                        && (Cfg.IsSignalShown(SignalKind.MainBuild)
                            || Cfg.IsSignalShown(SignalKind.BottomCatch));
                    // The main-build scan caps the cache at 60 s. For example, a Day period at 600
                    // s plus jitter becomes 60 s for an A-share with those signals shown.
                    int cacheSec; lock (_sync) { cacheSec = CacheSeconds(p, it.Code); if (mainBuildScan) cacheSec = Math.Min(cacheSec, 60); }
                    DateTime last;
                    bool need;
                    lock (_sync)
                    {
                        // A period never fetched before always needs a fetch.
                        need = !st.LastFetch.TryGetValue(p, out last) || (DateTime.Now - last).TotalSeconds >= cacheSec;
                    }
                    if (!need) continue;

                    // 按周期默认条数取 K 线；主力建仓层级扫描使用 60 根内部窗口。
                    int limit = Periods.DefaultLimit(p);
                    // Only the main-build scan passes the extra 60 to GetKline.
                    List<Bar> bars = mainBuildScan ? MarketData.GetKline(it.Code, p, limit, 60)
                                                    : MarketData.GetKline(it.Code, p, limit);
                    // With fewer than 20 bars, only the error is stored. LastFetch is not updated,
                    // so the pair is tried again in the next cycle regardless of the cache time.
                    if (bars == null || bars.Count < 20)
                    {
                        lock (_sync) { st.LastError = MarketData.LastError; }
                        continue;
                    }

                    // Only minute periods are checked for a source that has stopped updating.
                    if (p != Period.Day && p != Period.Week)
                    {
                        var lastT = bars[bars.Count - 1].Time;
                        var now = DateTime.Now;
                        if (IsMinuteBarsStale(it.Code, p, lastT, now))
                        {
                            lock (_sync)
                            {
                                // Replacing Results with an empty result stops the board and
                                // resonance from using old signals. Setting LastFetch avoids
                                // requesting the stalled source again before the cache time has
                                // passed.
                                st.Results[p] = new ChanResult();
                                st.LastFetch[p] = DateTime.Now;
                                st.LastError = Periods.Name(p) + "数据停在 " + lastT.ToString("MM-dd HH:mm") + "（源没更新），盘中不判信号";
                            }
                            continue;
                        }
                    }
                    // Stores a copy of the bars that the fund workers copy again under _sync for
                    // FundBuild.
                    lock (_sync) { st.LayerBars[p] = new List<Bar>(bars); }
                    // 主力建仓在完整K线上扫（含未收官的最后一根）
                    EvaluateMainBuild(st, p, bars);
                    var formal = BarsForFormalSignals(bars, p, DateTime.Now, it.Code);         // 正式信号/段信号只计算已收官 K 线
                    // With fewer than 20 closed bars, LastFetch is updated but the previous
                    // Results entry is kept.
                    if (formal.Count < 20)
                    {
                        lock (_sync) { st.LastFetch[p] = DateTime.Now; }
                        CheckSuspicious(st, p, bars);
                        continue;
                    }

                    // Computes only on closed bars. The two Attach calls enrich the result before
                    // it is stored and evaluated.
                    var res = eng.Compute(formal, it.Code, Periods.Name(p)); ChanSignalTimeline.Attach(res, eng.Cfg, formal.Count); SignalJournal.Attach(Cfg, p, res);
                    res.Code = it.Code;
                    res.PeriodName = Periods.Name(p);
                    lock (_sync)
                    {
                        st.Results[p] = res;
                        st.LastFetch[p] = DateTime.Now;
                        st.LastError = "";
                    }
                    // Runs after the result is stored, because EmitCore reads st.Results[p] when
                    // it writes the journal.
                    EvaluateSignals(st, p, res);
                    CheckSuspicious(st, p, bars);
                }
                // Runs once per item after all its periods. It uses whatever Results are stored,
                // including ones cached from earlier cycles.
                EvaluateResonance(st);
            }

            _progress = "";
            _lastCycle = DateTime.Now;
            SetStatus(string.Format("监控中 · 第{0}轮 · 行情源 {1} · {2}",
                _cycleCount, MarketData.LastSource, DateTime.Now.ToString("HH:mm:ss")));
            // Raised once per full cycle, on the monitor thread.
            if (Updated != null) Updated();
        }

        /// <summary>各周期数据缓存秒数（周期越大越久，省请求；期货非通达信源加权防节流）</summary>
        static int CacheSeconds(Period p, string code)
        {
            int baseSec;
            switch (p)
            {
                case Period.M1: baseSec = 20; break;
                case Period.M5: baseSec = 30; break;
                case Period.M15: baseSec = 45; break;
                case Period.M30: baseSec = 60; break;
                case Period.M60: baseSec = 90; break;
                case Period.Day: baseSec = 600; break;     // 日线10分钟刷新一次够用
                case Period.Week: baseSec = 1800; break;   // 周线半小时刷一次
                default: baseSec = 1800; break;            // 其余半小时刷一次
            }
            // 国内期货不走通达信源时，缓存×3（少打节流风险）
            try
            {
                // Triples the cache for domestic futures whose source is not 通达信; for example, M5
                // goes from 30 s to 90 s. A failure in this check leaves the base value unchanged.
                if (ChanAlert.Data.Instrument.KindOf(code) == ChanAlert.Data.MarketKind.CnFutures)
                {
                    string src = MarketData.SourceOf(code, p) ?? "";
                    if (src.IndexOf("通达信", StringComparison.OrdinalIgnoreCase) < 0) baseSec *= 3;
                }
            }
            catch { }
            // 抖动：按代码 hash 加固定偏移量（0..base/3 秒），
            // 否则所有票会在同一个时间点齐刷
            try
            {
                // Offset is the code hash modulo base/3+1. With a base of 30 the modulus is 11, so
                // the result lies between 30 and 40 s. If Math.Abs overflows, the catch leaves the
                // base without jitter.
                int off = code == null ? 0 : Math.Abs(code.GetHashCode()) % (baseSec / 3 + 1);
                baseSec = baseSec + off;
            }
            catch { }
            return baseSec;
        }

        void EvaluateMainBuild(StockState st, Period p, List<Bar> bars)
        {
            // Only A-share codes are scanned, and only when the period and at least one of the two
            // kinds are shown.
            if (ChanAlert.Data.Instrument.KindOf(st.Item.Code) != ChanAlert.Data.MarketKind.AShare) return;
            if (!Cfg.IsPeriodShown(p) || (!Cfg.IsSignalShown(SignalKind.MainBuild) && !Cfg.IsSignalShown(SignalKind.BottomCatch))) return;
            // Scans the full bar list, including a still-forming last bar. Each signal whose kind
            // is shown is recorded.
            foreach (var sg in MainBuildSignals.Technical(bars, p, DateTime.Now))
            {
                if (!Cfg.IsSignalShown(sg.Kind)) continue;
                RecordMainBuild(st, p, sg);
            }
            // 历史资金证据仅日/周级
            if (!Cfg.IsSignalShown(SignalKind.MainBuild)) return;
            if (p != Period.Day && p != Period.Week) return;
            // Takes up to 80 entries of cached fund history for the historical build check on Day
            // and Week.
            var flows = FundLib.HistoryCachedOnly(st.Item.Code, 80);
            foreach (var sg in MainBuildSignals.HistoricalBuild(bars, flows, p, DateTime.Now))
                RecordMainBuild(st, p, sg);
        }
        void RecordMainBuild(StockState st, Period p, Signal signal)
        {
            if (!Cfg.IsPeriodShown(p) || !Cfg.IsSignalShown(signal.Kind)) return;
            string key = SeenKey(st.Item.Code, Periods.Name(p), Signal.KindName(signal.Kind), signal.Time);
            bool first; StockState latest; bool recent;
            lock (_sync)
            {
                // Drops the signal if Rebuild removed the code or replaced its state while this
                // was being computed.
                if (!_states.TryGetValue(st.Item.Code, out latest) || !ReferenceEquals(latest, st))
                    return;
                // Puts each key on the tape only once per process. first is true only when _seen
                // did not hold the key yet, so a key restored from the logs reaches the tape
                // without being logged or alerted again.
                if (!_layerDisplayed.Add(key)) return;
                first = _seen.Add(key);
            }
            // Counts as recent only if not in the future and at most 3 minutes old. A 10:00 signal
            // is recent at 10:02:30; at 10:04 it is only recorded, with a prefix added to its
            // Detail.
            recent = signal.Time <= DateTime.Now && (DateTime.Now - signal.Time).TotalMinutes <= 3;
            if (!recent) signal.Detail = "历史确认（仅记录，不补推） · " + signal.Detail;
            // Alerts only when the signal is both new and recent; writes the log whenever it is
            // new.
            EmitControlled(st, p, signal, false, 1, first && recent, first);
            // Can run on a fund worker thread when called from FundLoop.
            if (Updated != null) Updated();
        }

        /// <summary>盘中资金流工作线程：两个线程按序号分担自选股，判资金流入/主力建仓形态。</summary>
        void FundLoop(int epoch, int worker)
        {
            // Exits when monitoring stops or a newer epoch has been started.
            while (_running && epoch == _fundEpoch)
            {
                try
                {
                    // Skips the whole pass when paused, when both fund kinds are hidden, or when
                    // no period is shown.
                    if (!_pause
                        && (Cfg.IsSignalShown(SignalKind.MainFundIn) || Cfg.IsSignalShown(SignalKind.MainBuild))
                        && AppConfig.ParsePeriods(Cfg.ShowPeriods).Count > 0)
                    {
                        List<StockState> states;
                        lock (_sync) { states = new List<StockState>(_states.Values); }
                        // Worker 0 handles indices 0, 2, 4 and so on; worker 1 handles 1, 3, 5 and
                        // so on of the same copied value list.
                        for (int i = worker; i < states.Count && _running && epoch == _fundEpoch; i += 2)
                        {
                            if (_pause || (!Cfg.IsSignalShown(SignalKind.MainFundIn) && !Cfg.IsSignalShown(SignalKind.MainBuild)))
                                break;
                            var st = states[i];
                            if (ChanAlert.Data.Instrument.KindOf(st.Item.Code) != ChanAlert.Data.MarketKind.AShare
                                || !ChanAlert.Data.Instrument.IsTradingTime(st.Item.Code, DateTime.Now))
                                continue;
                            // Fetches first, then checks again whether to stop, because the fetch
                            // can take time.
                            var flow = IntradayLib.Fetch(st.Item.Code);
                            if (!_running || epoch != _fundEpoch || _pause) break;
                            Quote q; lock (_sync) { q = st.Quote; }
                            // Needs a valid quote dated today and, per the next line, no more than
                            // 3 minutes old.
                            if (q == null || !q.Valid || q.Time.Date != DateTime.Today) continue;
                            if ((DateTime.Now - q.Time).TotalMinutes > 3) continue;   // 行情太旧不判
                            foreach (var p in AppConfig.ParsePeriods(Cfg.ShowPeriods))
                            {
                                if (Cfg.IsSignalShown(SignalKind.MainFundIn))
                                {
                                    // Evaluates the fund-in pattern for each shown period from
                                    // today's flow and the latest price.
                                    var fund = MainBuildSignals.Fund(flow, p, DateTime.Now, q.Price);
                                    if (fund != null) RecordMainBuild(st, p, fund);
                                }
                                List<Bar> layer = null;
                                lock (_sync)
                                {
                                    List<Bar> lb;
                                    // Copies the layer bars so the monitor thread can replace the
                                    // LayerBars entry meanwhile. layer stays null if no bars have
                                    // been stored yet.
                                    if (st.LayerBars.TryGetValue(p, out lb)) layer = new List<Bar>(lb);
                                }
                                var build = MainBuildSignals.FundBuild(flow, p, DateTime.Now, q.Price, layer, q.Amount);
                                // FundBuild runs even when only fund-in is shown, but the result
                                // is recorded only when MainBuild is shown.
                                if (build != null && Cfg.IsSignalShown(SignalKind.MainBuild))
                                    RecordMainBuild(st, p, build);
                            }
                        }
                    }
                }
                catch (Exception ex) { ErrLog.Note("ChanMonitor.Funds", ex); }
                // Pauses about 2 s between passes and ends the wait early on stop or a new epoch.
                for (int i = 0; i < 10 && _running && epoch == _fundEpoch; i++) Thread.Sleep(200);
            }
        }

        /// <summary>检查本层的正式信号：新出现且仍新鲜的就提醒并记录。</summary>
        void EvaluateSignals(StockState st, Period p, ChanResult r)
        {
            List<Signal> sigs;
            if (r.DuanSignals.Count > 0)
            {
                // 笔信号与段信号合并，按事件时间排序（同时间笔在前）
                sigs = new List<Signal>(r.Signals.Count + r.DuanSignals.Count);
                sigs.AddRange(r.Signals);
                sigs.AddRange(r.DuanSignals);
                // At equal EventTime, a bi signal (IsDuan false) sorts before a duan signal.
                sigs.Sort(delegate (Signal x, Signal y) {
                    int c = x.EventTime.CompareTo(y.EventTime);
                    if (c != 0) return c;
                    return x.IsDuan.CompareTo(y.IsDuan);
                });
            }
            else sigs = new List<Signal>(r.Signals);

            // 买1/2/3 + 卖1/2/3（不参与笔状态机，旁路叠加）
            sigs.AddRange(LeiSig.CalcAll(r, false, r.Code, r.PeriodName));
            sigs.AddRange(LeiSig.CalcAll(r, true, r.Code, r.PeriodName));
            // Sorts the combined list again by EventTime so the LeiSig signals fall into place.
            sigs.Sort(delegate (Signal x, Signal y) { return x.EventTime.CompareTo(y.EventTime); });
            if (sigs.Count == 0 || r.Bars.Count == 0) return;

            bool first;
            // first is true when this stock's period has not completed a pass yet. FirstPassDone
            // is keyed by the period's enum name.
            lock (_sync) { first = !st.FirstPassDone.Contains(p.ToString()); }
            bool changed = false;

            // 最新 → 旧，遇到不新鲜的即停止
            for (int i = sigs.Count - 1; i >= 0; i--)
            {
                var s = sigs[i];
                // Non-formal signals and signals whose EventTime matches no bar are skipped
                // without ending the walk.
                if (!SignalJournal.Formal(s)) continue;
                int index = r.IndexOfBar(s.EventTime);
                if (index < 0) continue;
                if (!r.IsFresh(s, Cfg.AlertWithinBars)) break;
                string key = SeenKey(st.Item.Code, Periods.Name(p), (s.IsDuan ? "段" : "") + Signal.KindName(s.Kind), s.Time);
                // The key is marked seen before the RecordedAt and first-pass checks. Signals
                // skipped by those checks are therefore consumed and not reconsidered on later
                // passes.
                bool newly; lock (_sync) { newly = !_seen.Contains(key); if (newly) _seen.Add(key); }
                if (!newly || s.RecordedAt != DateTime.MinValue) continue;
                // On the first pass, a signal whose EventTime is 4 days back exceeds the 3-day
                // limit and is skipped.
                if (first && (DateTime.Now - s.EventTime).TotalDays > FirstPassMaxDays)
                    continue;
                Emit(st, p, s, false, 1);
                changed = true;
            }
            // Marked done even if nothing was emitted. Later passes emit new signals of any age
            // that still pass IsFresh.
            lock (_sync) { st.FirstPassDone.Add(p.ToString()); }

            if (changed && Updated != null) Updated();
        }

        /// <summary>未走完的 K 线后补一根平价 K 线试算疑似信号：只记流水不提醒，每轮数量有上限。</summary>
        void CheckSuspicious(StockState st, Period p, List<Bar> bars)
        {
            try
            {
                if (Cfg == null || !Cfg.SuspiciousEnabled) return;
                if (bars == null || bars.Count < 20) return;
                if (!IsTradingTimeFor(st.Item.Code)) return;
                var lastT = bars[bars.Count - 1].Time;
                // Runs only during trading time and while the last bar is still forming.
                if (!IsBarOpen(lastT, p, DateTime.Now, st.Item.Code)) return;

                var bars2 = new List<Bar>(bars);
                var synthetic = new Bar();
                // Appends a flat, zero-volume bar one period later at the last close, so the
                // engine treats the real last bar as complete. For example, an M15 bar at 10:30
                // gets a padding bar at 10:45.
                synthetic.Time = lastT.AddMinutes(SpanMinutes(p));
                double close = bars[bars.Count - 1].Close;
                synthetic.Open = close; synthetic.High = close; synthetic.Low = close;
                synthetic.Close = close; synthetic.Volume = 0; synthetic.Amount = 0;
                bars2.Add(synthetic);

                if (_looseEngine == null) _looseEngine = new ChanEngine();
                _looseEngine.Cfg = Cfg.ToMonitorChartConfig();
                var res = _looseEngine.Compute(bars2, st.Item.Code, Periods.Name(p));
                if (res == null) return;

                for (int i = 0; i < res.Signals.Count; i++)
                {
                    var s = res.Signals[i];
                    // Keeps only signals whose time is exactly that still-forming bar.
                    if (s.Time != lastT) continue;
                    if (!Cfg.IsPeriodShown(p) || !Cfg.IsSignalShown(s.Kind)) continue;
                    // This key format differs from SeenKey, so suspect rows never mark a real
                    // signal as seen.
                    string key = st.Item.Code + "|" + (int)p + "|" + (int)s.Kind + "|" + lastT.ToString("yyyyMMddHHmm");
                    lock (_sync)
                    {
                        if (_suspect.ContainsKey(key)) continue;
                        // A signal over the per-cycle cap is neither shown nor remembered, so it
                        // can appear in a later cycle.
                        if (_suspectThisCycle >= MaxSuspectPerCycle) continue;
                        _suspect[key] = "";
                        _suspectThisCycle++;
                    }
                    string powerText = s.Detail;
                    // A negative PowerRatio adds nothing; 0.85 is shown as 85%.
                    if (s.PowerRatio >= 0)
                        powerText += string.Format("（力度 {0:F0}%，还在走）", s.PowerRatio * 100);
                    var r = new TapeRow();
                    r.ArrivedAt = DateTime.Now;
                    r.Code = st.Item.Code; r.Name = Instrument.DisplayName(st.Item.Code, st.Item.Name);
                    r.Period = Periods.Name(p); r.P = p; r.Kind = s.Kind;
                    r.SignalTime = s.Time; r.Price = s.Price; r.Detail = powerText;
                    r.Suspicious = true;
                    // Suspect rows go to the tape only: there is no log entry, sound or push for
                    // them.
                    lock (_sync) { _tape.Insert(0, r); if (_tape.Count > MaxTape) _tape.RemoveRange(MaxTape, _tape.Count - MaxTape); }
                    if (Updated != null) Updated();
                }
            }
            catch (Exception ex) { ErrLog.Note("ChanMonitor.CheckSuspicious", ex); }
        }


        /// <summary>周期分钟数（日线按240分钟=1交易日）</summary>
        static int SpanMinutes(Period p)
        {
            // Day counts as 240 minutes; any other period, including Week, gives 0.
            switch (p)
            {
                case Period.M1: return 1; case Period.M5: return 5;
                case Period.M15: return 15; case Period.M30: return 30;
                case Period.M60: return 60; case Period.Day: return 240;
                default: return 0;
            }
        }

        /// <summary>K 线是否仍在形成中（美股日/周线按美东日期与 16 点收盘判断，其余按本地日期与 15 点收盘）</summary>
        static bool IsBarOpen(DateTime barTime, Period p, DateTime now, string code = "")
        {
            // By default the reference is the local clock with a 15:00 close.
            DateTime ref_ = now; int closeH = 15;
            if (p == Period.Day || p == Period.Week)
            {
                if (ChanAlert.Data.Instrument.KindOf(code) == ChanAlert.Data.MarketKind.USStock)
                {
                    // For US daily and weekly bars, now is read as China time and converted to US
                    // Eastern, and the close becomes 16:00.
                    try { ref_ = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(now, DateTimeKind.Unspecified),
                        TimeZoneInfo.FindSystemTimeZoneById("China Standard Time"), TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time")); }
                    catch { ref_ = now.AddHours(-13); } // 取不到时区时退化：北京减13小时
                    closeH = 16;
                }
            }
            if (p == Period.Day)
            {
                // A bar from an earlier date is closed. For a bar dated today, it stays open at
                // 14:30 and closes at 15:00 or later.
                if (barTime.Date < ref_.Date) return false;
                if (barTime.Date > ref_.Date) return true;
                return ref_.TimeOfDay.TotalHours < closeH; // 收盘前算“半成形”
            }
            if (p == Period.Week)
            {
                // Gives Monday 0 through Sunday 6. fri is the Friday of the bar's week at the
                // close hour; for example, a Wednesday bar adds 2 days.
                int wd = ((int)barTime.DayOfWeek + 6) % 7;
                DateTime fri = barTime.Date.AddDays(4 - wd).AddHours(closeH);
                return ref_ < fri;
            }
            // Minute bars stay open while bar time plus span is later than now. An M5 bar at 10:00
            // is open at 10:03 and closed from 10:05. A period with span 0 counts as closed.
            int span = SpanMinutes(p);
            if (span <= 0) return false;
            return barTime.AddMinutes(span) > now;
        }

        /// <summary>正式缠论计算只接收已收官的 K 线（去掉尾部仍在形成的）。</summary>
        internal static List<Bar> BarsForFormalSignals(List<Bar> bars, Period p, DateTime now, string code = "")
        {
            if (bars == null || bars.Count == 0) return new List<Bar>();
            int end = bars.Count;
            while (end > 0 && IsBarOpen(bars[end - 1].Time, p, now, code)) end--;
            // Returns the same list instance when nothing was trimmed, so callers share it with
            // the input.
            return end == bars.Count ? bars : bars.GetRange(0, end);
        }

        internal void AcceptSelection(ChanPickScan.Hit hit)
        {
            // Ignores a null hit, a non-formal source signal, or a hit without a result.
            if (hit == null || !SignalJournal.Formal(hit.SourceSignal) || hit.SourceResult == null) return;
            // Copies the signal so the hit's source signal stays unchanged.
            var sig = hit.SourceSignal.Copy(); sig.Code = hit.Code; sig.Name = hit.Name;
            string key = SeenKey(hit.Code, Periods.Name(Period.Day), (sig.IsDuan ? "段" : "") + Signal.KindName(sig.Kind), sig.Time);
            lock (_emitSync)
            {
                // Marks the key seen before the journal check. A duplicate found in the journal
                // leaves the key marked.
                lock (_sync) { if (_seen.Contains(key)) return; _seen.Add(key); }
                var existing = SignalJournal.Load(Cfg, hit.Code, Period.Day);
                if (existing.Exists(x => SignalJournal.Identity(x) == SignalJournal.Identity(sig))) return;
                // Builds a temporary state that is not stored in _states, with push enabled. It
                // carries the hit's daily result for SignalJournal.Record.
                var st = new StockState { Item = new WatchItem { Code = hit.Code, Name = hit.Name, PushPhone = true } };
                st.Results[Period.Day] = hit.SourceResult;
                // Calls EmitCore directly because _emitSync is already held, allowing both the
                // alert and the log.
                EmitCore(st, Period.Day, sig, false, 1, true, true);
            }
            if (Updated != null) Updated();
        }
        void Emit(StockState st, Period p, Signal s, bool resonance, int resCount)
        {
            EmitControlled(st, p, s, resonance, resCount, true, true);
        }
        void EmitControlled(StockState st, Period p, Signal s, bool resonance, int resCount,
            bool allowAlert, bool writeLog)
        {
            // All emitters pass through here or through AcceptSelection, so tape, log and push
            // order follow a single sequence.
            lock (_emitSync) EmitCore(st, p, s, resonance, resCount, allowAlert, writeLog);
        }

        void EmitCore(StockState st, Period p, Signal s, bool resonance, int resCount,
            bool allowAlert, bool writeLog)
        {
            // Main-build kinds skip the formal check and the journal. All other signals must be
            // journaled before anything is shown.
            if (!Signal.IsMainBuild(s.Kind))
            {
                if (!SignalJournal.Formal(s)) return;
                try
                {
                    ChanResult layer; lock (_sync) { st.Results.TryGetValue(p, out layer); }
                    var sig = s.Copy(); sig.Code = st.Item.Code; sig.Name = Instrument.DisplayName(st.Item.Code, st.Item.Name);
                    // From here on, s is the signal returned by Record.
                    s = SignalJournal.Record(Cfg, p, layer, sig, DateTime.Now);
                }
                catch (Exception ex)
                {
                    // 写盘失败 → 撤销已提醒标记，下一轮可重试，否则信号永久丢失
                    ErrLog.Note("ChanMonitor.SignalJournal", ex);
                    SetStatus("信号记录保存失败：" + ex.Message);
                    // Removes the key built from the incoming signal, the same key EvaluateSignals
                    // added, so the next cycle can retry.
                    lock (_sync) { _seen.Remove(SeenKey(st.Item.Code, Periods.Name(p), (s.IsDuan ? "段" : "") + Signal.KindName(s.Kind), s.Time)); }
                    return;
                }
            }
            // 流水显示确认时刻/价格，拐点时间另记为 PivotTime
            var appear = s.Time;
            if (s.ConfirmedAt != DateTime.MinValue)
            {
                var display = s.Copy();
                // Day and Week use yyyy-MM-dd; minute periods use MM-dd HH:mm.
                string fmt = (p == Period.Day || p == Period.Week) ? "yyyy-MM-dd" : "MM-dd HH:mm";
                display.Detail += "；拐点 " + s.Time.ToString(fmt) + " @" + s.Price.ToString("F3")
                    + "；确认K线 " + s.ConfirmedAt.ToString(fmt) + "，确认收盘参考价 " + s.ConfirmationPrice.ToString("F3");
                display.Time = s.EventTime;
                display.Price = s.EventPrice;
                s = display;
            }
            var row = new TapeRow();
            // Keeps RecordedAt for a signal reloaded from the journal; otherwise uses the current
            // time.
            row.ArrivedAt = s.RecordedAt == DateTime.MinValue ? DateTime.Now : s.RecordedAt;
            row.PivotTime = appear;
            row.Code = st.Item.Code; row.Name = Instrument.DisplayName(st.Item.Code, st.Item.Name);
            row.Period = Periods.Name(p); row.P = p; row.Kind = s.Kind;
            row.SignalTime = s.Time; row.Price = s.Price; row.Detail = s.Detail;
            row.IsDuan = s.IsDuan;
            row.Resonance = resonance;
            row.ResonanceCount = resCount;
            // 真信号一到，把已发的同股同周期同时间疑似行标为"✅已确认"
            lock (_sync)
            {
                for (int k = 0; k < _tape.Count; k++)
                {
                    var prev = _tape[k];
                    if (!prev.Suspicious || prev.Confirmed) continue;
                    if (prev.Code != st.Item.Code) continue;
                    if (prev.P != p || prev.Kind != s.Kind || prev.IsDuan != s.IsDuan) continue;
                    // Matches against the pivot time, because suspect rows store the still-forming
                    // bar's time as SignalTime.
                    if (prev.SignalTime != appear) continue;
                    prev.Confirmed = true;
                    prev.Detail = "✅已确认（K线走完，信号成立）" + s.Detail;
                }
            }
            lock (_sync)
            {
                _tape.Insert(0, row);
                if (_tape.Count > MaxTape) _tape.RemoveRange(MaxTape, _tape.Count - MaxTape);
            }

            // isTrading is false whenever allowAlert is false. With AlertOnlyTradingHours set, it
            // also requires trading time for this code.
            bool isTrading = allowAlert && (!Cfg.AlertOnlyTradingHours || IsTradingTimeFor(st.Item.Code));
            bool sigShown = Cfg.IsPeriodShown(p) && Cfg.IsSignalShown(s.Kind);
            // The log is written even for hidden signals or outside trading hours. The last
            // argument holds the pivot time only for confirmed signals, otherwise MinValue.
            if (writeLog) Alerts.Log(st.Item.Code, st.Item.Name, s.Kind, Periods.Name(p), s.Time, s.Price, s.Detail,
                resonance, s.IsDuan,
                s.ConfirmedAt == DateTime.MinValue ? DateTime.MinValue : appear);

            if (isTrading)
            {
                if (sigShown)
                {
                    // Sound and notification need both trading time and a shown period and kind.
                    // The resonance label uses the number of periods.
                    Alerts.Play(s.Kind);
                    if (resonance)
                        Alerts.Notify(st.Item.Code, st.Item.Name, s.Kind, resCount + "个周期共振", s.Price, s.Detail, true);
                    else
                        Alerts.Notify(st.Item.Code, st.Item.Name, s.Kind, Periods.Name(p), s.Price, s.Detail, false);
                }

            }

            // 信号推送：需允许提醒、该周期/信号开启展示、该票开启推送；可设为只推买点
            if (PushSink != null && isTrading && sigShown && st.Item.PushPhone)
            {
                bool isBuyPush = Signal.IsBuy(s.Kind);
                // With PushOnlyBuy set, sell signals are not pushed.
                if (isBuyPush || !Cfg.PushOnlyBuy)
                {
                    // A signal dated today shows only the clock time; otherwise the date is
                    // included.
                    string ts = s.Time.Date == DateTime.Now.Date ? s.Time.ToString("HH:mm") : s.Time.ToString("MM-dd HH:mm");
                    string arrow = isBuyPush ? "▲" : "▼";
                    // 资金形态推送不加笔/段前缀，并附上明细
                    bool isMainFundPush = Signal.IsMainBuild(s.Kind);
                    string kind = (isMainFundPush ? "" : (s.IsDuan ? "段" : "笔")) + Signal.KindName(s.Kind);
                    string per = resonance ? ("共振" + resCount + "周期") : Periods.Name(p);
                    string body = string.Format("[缠论] {0} {1} · {2} {3} · {4} · {5} · @{6}",
                        arrow, kind, st.Item.Name, ShortCode(st.Item.Code), per, ts, s.Price.ToString("F2"));
                    if (isMainFundPush)
                        body = body.Replace("[缠论]", "[资金形态]") + "\n" + s.Detail;
                    PushSink(string.Format("{0} {1} {2}", "lanlero", kind, st.Item.Name), body);
                }
            }

            // Raised last, after log and alerts, on whichever thread emitted the signal.
            if (TapeAppended != null) TapeAppended(row);
        }

        /// <summary>代码简显示（去掉 sh/sz/bj 前缀，用于推送正文）</summary>
        static string ShortCode(string code)
        {
            // Strips a case-insensitive sh, sz or bj prefix: sz000001 becomes 000001. Codes of two
            // characters or fewer are returned unchanged.
            if (string.IsNullOrEmpty(code)) return "";
            if (code.Length > 2)
            {
                string p = code.Substring(0, 2).ToLowerInvariant();
                if (p == "sh" || p == "sz" || p == "bj") return code.Substring(2);
            }
            return code;
        }

        // ===================== 分钟线新鲜度检测 =====================
        /// <summary>判断分钟线是否过期了（数据源停更）</summary>
        static bool IsMinuteBarsStale(string code, Period p, DateTime lastT, DateTime now)
        {
            // Only minute periods are checked; others are never treated as stale.
            int mins = MinuteOf(p);
            if (mins <= 0) return false;  // 非分钟线不查
            // Outside trading time, or if the check throws, the bars are not treated as stale.
            try { if (!ChanAlert.Data.Instrument.IsTradingTime(code, now)) return false; }
            catch { return false; }        // 非交易时段或判断失败时不判过期

            bool isA = false;
            try { isA = ChanAlert.Data.Instrument.KindOf(code) == ChanAlert.Data.MarketKind.AShare; } catch { }
            if (!isA)
            {
                // 非A股：只按日历跨度判断，超过 4 天才算过期
                var gap = now - lastT;
                // For non-A-share codes, a gap of up to 4 days, such as a long weekend, still
                // counts as current.
                return gap.TotalDays > 4;
            }
            else
            {
                // A股：周一~周五 9:30-11:30/13:00-15:00
                bool isWorkday = now.DayOfWeek >= DayOfWeek.Monday && now.DayOfWeek <= DayOfWeek.Friday;
                if (!isWorkday)
                {
                    var gap = now - lastT;
                    return gap.TotalDays > 4;
                }

                if (lastT.Date == now.Date)
                {
                    // 今天的 bar：距现在超过周期 × 2 视为过期
                    var gap = now - lastT;
                    // For example, with M5 and the last bar at 10:00, the bars are stale at 10:11
                    // because 11 minutes exceeds 10.
                    return gap.TotalMinutes > mins * 2;
                }
                else
                {
                    // lastT 是之前交易日的：今天开盘已过至少一个周期才算过期
                    int sessionMinutes = SessionMinutes(now);
                    // For example, with M60 and the last bar from the previous day, the bars are
                    // not stale at 10:00 (30 minutes into the session) but are stale at 10:30 (60
                    // minutes).
                    if (sessionMinutes < mins) return false;
                    return true;
                }
            }
        }

        /// <summary>从 9:30 开始已过的 A股 交易分钟数（午休不计）</summary>
        static int SessionMinutes(DateTime now)
        {
            var m930 = now.Date.AddHours(9) + TimeSpan.FromMinutes(30);
            var m1130 = now.Date.AddHours(11) + TimeSpan.FromMinutes(30);
            var m1300 = now.Date.AddHours(13);
            var m1500 = now.Date.AddHours(15);
            if (now <= m930) return 0;
            // 10:15 gives 45; 12:00 gives 120; 14:00 gives 180; after 15:00 gives 240.
            if (now <= m1130) return (int)(now - m930).TotalMinutes;
            if (now <= m1300) return 120; // 午休中：上午完整
            if (now <= m1500) return 120 + (int)(now - m1300).TotalMinutes; // 下午中：上午完整 + 下午已过
            return 240; // 已收盘
        }

        static int MinuteOf(Period p)
        {
            switch (p)
            {
                case Period.M1: return 1;
                case Period.M5: return 5;
                case Period.M15: return 15;
                case Period.M30: return 30;
                case Period.M60: return 60;
                default: return 0;
            }
        }
        void EvaluateResonance(StockState st)
        {
            // Only periods that are both active and shown count; at least two are needed.
            var per = new List<Period>();
            Period[] all = Cfg.ActivePeriods();
            for (int i = 0; i < all.Length; i++)
                if (Cfg.IsPeriodShown(all[i])) per.Add(all[i]);
            if (per.Count < 2) return;
            Period[] periods = per.ToArray();

            var buy = new List<Period>();
            var sell = new List<Period>();
            var buySig = new Dictionary<Period, Signal>();
            var sellSig = new Dictionary<Period, Signal>();
            lock (_sync)
            {
                foreach (var p in periods)
                {
                    ChanResult r;
                    if (!st.Results.TryGetValue(p, out r)) continue;
                    // Takes the latest active signal of each period. Any kind that is not a buy is
                    // counted on the sell side.
                    var last = SignalCellView.LatestActive(r, Cfg);
                    if (last == null) continue;
                    if (Signal.IsBuy(last.Kind)) { buy.Add(p); buySig[p] = last; }
                    else { sell.Add(p); sellSig[p] = last; }
                }
            }

            // Buy and sell resonance are checked independently, so both can emit in the same
            // cycle.
            TryResonance(st, buy, buySig, true);
            TryResonance(st, sell, sellSig, false);
        }

        void TryResonance(StockState st, List<Period> periods, Dictionary<Period, Signal> sigs, bool buy)
        {
            // Needs at least two periods agreeing on the same side.
            if (periods.Count < 2) return;
            bool allRecorded = true;
            foreach (var p in periods) { if (sigs[p].RecordedAt == DateTime.MinValue) allRecorded = false; }
            // If every signal involved already has a RecordedAt time, nothing is emitted and no
            // resonance key is stored.
            if (allRecorded) return;
            // Sorts in enum order, so the key and the anchor tie-break do not depend on evaluation
            // order.
            periods.Sort();

            var key = new StringBuilder();
            key.Append(st.Item.Code).Append('|').Append(buy ? "B" : "S");
            foreach (var p in periods)
                key.Append('|').Append(p).Append('@').Append(sigs[p].EventTime.ToString("yyyyMMddHHmm"));

            string resonanceKey = key.ToString();
            lock (_sync)
            {
                if (_seenResonance.Contains(resonanceKey)) return;
                _seenResonance.Add(resonanceKey);
            }

            // 以优先级最高的信号为锚（同级取排序靠前的周期）
            Period anchor = periods[0];
            foreach (var p in periods)
            {
                if (Signal.Priority(sigs[p].Kind) < Signal.Priority(sigs[anchor].Kind)) anchor = p;
            }
            Signal s = sigs[anchor];

            var names = new List<string>();
            foreach (var p in periods) names.Add(Periods.Name(p));
            var comp = new Signal();
            comp.Code = st.Item.Code; comp.Name = Instrument.DisplayName(st.Item.Code, st.Item.Name);
            comp.Period = string.Join("+", names.ToArray());
            comp.Kind = s.Kind; comp.Time = s.Time; comp.Price = s.Price;
            comp.ConfirmedAt = s.ConfirmedAt; comp.ConfirmationPrice = s.ConfirmationPrice;
            comp.Detail = s.Detail + "  【共振周期: " + comp.Period + "】";
            comp.IsDuan = s.IsDuan;
            // Emitted under the anchor period with the resonance flag. The journal entry, tape row
            // and log therefore use the anchor's period, while the count appears in the alert and
            // push text.
            Emit(st, anchor, comp, true, periods.Count);
        }
    }
}
