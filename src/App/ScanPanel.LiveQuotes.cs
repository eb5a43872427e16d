using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;
using MT = ChanAlert.Scan.Ma108TailScan;
namespace ChanAlert.App
{
    /// <summary>扫描面板</summary>
    public partial class ScanPanel : UserControl
    {
        readonly Dictionary<string, CloudHistoryPerformance> _cloudPerformance = new Dictionary<string, CloudHistoryPerformance>();
        readonly Dictionary<string, DateTime> _cloudPerformanceAttempts = new Dictionary<string, DateTime>();
        readonly HashSet<string> _cloudPerformanceFailed = new HashSet<string>();
        readonly HashSet<string> _cloudPerformanceForced = new HashSet<string>();
        string _cloudTailDate = "";

        string _cloudTailSource = "";
        string _cloudPerformanceStatus = "";
        readonly Dictionary<string, DateTime> _bigLast = new Dictionary<string, DateTime>();
        List<string> _bigCodes = new List<string>();
        DateTime _bigDay = DateTime.MinValue;

        List<Pick> _pickPool = new List<Pick>();
        Dictionary<string, MT.Row> _maTailRows = new Dictionary<string, MT.Row>();
        string _maTailAutoDay = "";
        readonly Dictionary<string, int> _ztState = new Dictionary<string, int>();
        readonly Dictionary<string, string> _ztSealAt = new Dictionary<string, string>();
        readonly Dictionary<string, int> _ztBreaks = new Dictionary<string, int>();
        DateTime _histLoadDay = DateTime.MinValue;
        DateTime _histPassEnd = DateTime.MinValue;
        readonly Dictionary<string, double> _histBase = new Dictionary<string, double>();
        readonly Dictionary<string, double> _histHi = new Dictionary<string, double>();
        readonly Dictionary<string, double> _histLo = new Dictionary<string, double>();
        readonly Dictionary<string, double> _histMinClosePct = new Dictionary<string, double>();
        readonly Dictionary<string, bool> _histRangeDone = new Dictionary<string, bool>();
        readonly Dictionary<string, double> _histD1 = new Dictionary<string, double>();
        readonly Dictionary<string, double> _histD2 = new Dictionary<string, double>();
        readonly Dictionary<string, double> _histDayPct = new Dictionary<string, double>();
        readonly Dictionary<string, double> _histNextHi = new Dictionary<string, double>();
        readonly Dictionary<string, double> _histMa5B = new Dictionary<string, double>();
        readonly Dictionary<string, bool> _histAbove5B = new Dictionary<string, bool>();
        readonly Dictionary<string, bool> _histMa5UpB = new Dictionary<string, bool>();
        readonly Dictionary<string, double> _histRule = new Dictionary<string, double>();
        readonly Dictionary<string, string> _histRuleTag = new Dictionary<string, string>();
        readonly Dictionary<string, string> _histRuleWhen = new Dictionary<string, string>();
        readonly Dictionary<string, int> _histRun = new Dictionary<string, int>();
        readonly Dictionary<string, bool> _histRejudgeDone = new Dictionary<string, bool>();
        List<HistRec> _histRecs = new List<HistRec>();
        readonly Dictionary<string, double> _histLastPx = new Dictionary<string, double>();
        readonly Dictionary<string, double> _histLastPct = new Dictionary<string, double>();
        List<Pick> _tailWatch = new List<Pick>();
        readonly object _liveBusy = new object();
        DateTime _ma108At = DateTime.MinValue;
        string _dipHistDay = "";
        Dictionary<string, int> _dipTrackInZone = new Dictionary<string, int>();
        Dictionary<string, int> _dipPrompted = new Dictionary<string, int>();
        string _dipPromptDay = "";
        private string _dipStopOutDay = "", _dipStopOutMsgDay = "";
        Dictionary<string, int> _dipStopOutToday = new Dictionary<string, int>();
        // 条件选股调度
        string _cpLastSummary = "";
        DateTime _cpLastAutoRun = DateTime.MinValue;
        string _lastRevDay = "";
        string _lastCpDailyDay = "";
        HashSet<string> _cpSeen = new HashSet<string>();
        DateTime _cpLiveSince = DateTime.MinValue;
        DateTime _cpLiveLastAt = DateTime.MinValue;
        List<string> _cpPool = new List<string>();
        readonly object _cpLock = new object();
        // 每日一次调度：记录已触发的日期
        string _lastSelectDay = "";
        string _lastTailDay = "";
        string _lastPtDay = "";
        DateTime _prevMktDate = DateTime.MinValue;

        string _lastScanDay = "";
        string _lastWarmDay = "";
        string _lastSummaryDay = "";
        string _lastWsDay = "";
        DateTime _lastWsRunAt = DateTime.MinValue;
        string _lastWsPredDay = "";
        bool _lastWsHadHits = true;
        DateTime _lastTailRun = DateTime.MinValue;
        DateTime _lastScanTime = DateTime.MinValue;
        DateTime _suLiveAt = DateTime.MinValue;
        Dictionary<string, string> _suLiveAlerted = new Dictionary<string, string>();
        List<StartupScan.Hit> _suHits = new List<StartupScan.Hit>();
        Dictionary<string, TailHistoryPerformance> _histPerformance = new Dictionary<string, TailHistoryPerformance>();
        readonly Dictionary<string, DateTime> _histPerformanceAttempts = new Dictionary<string, DateTime>();

        public ScanPanel(AppConfig cfg, ChanMonitor mon)
        {
            _cfg = cfg;
            _mon = mon;
            // 条件选股读取当前配置
            ChanSelectionAnalysis.ConfigProvider = delegate { return _cfg; };
            // 选股历史存档（回看 / 回补选股历史 / N字股监控都读它）
            if (string.IsNullOrEmpty(ScanHistory.GetPath())) ScanHistory.SetPath(System.IO.Path.Combine(AppConfig.BaseDir(), "scan_history.tsv"));
            Dock = DockStyle.Fill;
            Font = new Font("Microsoft YaHei UI", 9f);
            _fBoldHist = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            _fNormHist = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular);
            // 强制全局振幅上限 5%，无视旧用户配置
            try { Selector.MaxAmpHard = 5.0; _cfg.TailMaxAmp = 5.0; } catch { }
            BuildUI();
            Ui.EnableTips(this);

            // 每 15 秒检查调度
            _clock = new System.Windows.Forms.Timer();
            _clock.Interval = 15000;
            _clock.Tick += delegate
            {
                CheckSchedule();
                try { HistClient.EnsureTodayAsync(); } catch { }
            };
            _clock.Start();
            // 启动实时盯盘线程
            try { new System.Threading.Thread(CpLiveLoop) { IsBackground = true, Name = "CpLiveWatch" }.Start(); } catch (Exception eT) { ChanAlert.Core.ErrLog.Note("ScanPanel 启动实时盯盘线程", eT); }

            // 现价/涨跌每 3 秒一刷
            _rtTimer = new System.Windows.Forms.Timer();
            _rtTimer.Interval = 3000;
            _rtTimer.Tick += delegate { RefreshLiveQuotes(); };
            _rtTimer.Start();
            // 资金面(主买/净买)
            _fundTimer = new System.Windows.Forms.Timer();
            _fundTimer.Interval = 20000;
            _fundTimer.Tick += delegate { RefreshLiveFund(); };
            _fundTimer.Start();
            // 大单追踪
            StartBigTimer();
            StartZtTimer();
            // 实时监听每 10 秒刷新
            _liveTimer = new System.Windows.Forms.Timer();
            _liveTimer.Interval = 10000;
            _liveTimer.Tick += delegate { LiveTimerTick(); };
            _liveTimer.Start();
            try { ChanAlert.Data.IndustryMap.Warmup(); } catch { }
        }

        void LiveTimerTick()
        {
            if (!ChanAlert.Data.LiveWatch.Enabled) return;   // 行情刷新关 =停实时更新源
            if (ChanAlert.Data.LiveWatch.Count == 0) return;   // 未注册监听
            // Claims the single in-flight slot; a tick that arrives while a refresh thread is
            // still running is dropped rather than queued, so refreshes never pile up.
            lock (_liveBusy) { if (_liveRunning) return; _liveRunning = true; }
            // The network refresh runs off the UI thread; results are pushed back through
            // BeginInvoke because list views may only be touched on the thread that owns the
            // handle.
            new Thread(() =>
            {
                try
                {
                    ChanAlert.Data.LiveWatch.Refresh();
                    // BeginInvoke throws once the handle is gone during shutdown; the inner catch
                    // swallows that so a closing panel does not log a spurious error.
                    try { if (!IsDisposed) BeginInvoke((Action)(() => RefreshLiveQuotes())); }
                    catch { }
                }
                catch (Exception ex) { ChanAlert.Core.ErrLog.Note("ScanPanel.LiveTimer", ex); }
                finally { lock (_liveBusy) { _liveRunning = false; } }
            }) { IsBackground = true, Name = "LiveWatch" }.Start();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // 扫描页首开只给一帧刷新，避免多路刷新并行占满 CPU。
            if (!Visible) return;
            // BeginInvoke needs a created handle, and the pending flag collapses repeated
            // visibility changes into one queued refresh.
            if (_visibleRefreshPending || !IsHandleCreated) return;
            _visibleRefreshPending = true;
            BeginInvoke((Action)(() =>
            {
                // Cleared before the work runs so a later show can queue again even if one of the
                // refresh calls throws.
                _visibleRefreshPending = false;
                // The panel may have been hidden or disposed between queuing and running; the
                // queued work rechecks both.
                if (!Visible || IsDisposed) return;
                try { RefreshLiveQuotes(); } catch { }
                try { RefreshLiveFund(); } catch { }
                try { EnsureTailHist(); } catch { }
                // Auto condition scan is only started when the box is ticked and no scan is
                // already running.
                try { if (_chkCpAuto != null && _chkCpAuto.Checked && !_cpBusy) RunChanPickScan(true); } catch { }
            }));
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    // Set first so background history-performance work sees the stop request
                    // before the timers it relies on are torn down.
                    _histPerformanceStopping = true;
                    // 停定时器，释放托管句柄
                    if (_histPassTimer != null) { _histPassTimer.Stop(); _histPassTimer.Dispose(); _histPassTimer = null; }
                    if (_bigTimer != null) { _bigTimer.Stop(); _bigTimer.Dispose(); _bigTimer = null; }
                    if (_clock != null) { _clock.Stop(); _clock.Dispose(); _clock = null; }
                    if (_rtTimer != null) { _rtTimer.Stop(); _rtTimer.Dispose(); _rtTimer = null; }
                    if (_fundTimer != null) { _fundTimer.Stop(); _fundTimer.Dispose(); _fundTimer = null; }
                    if (_liveTimer != null) { _liveTimer.Stop(); _liveTimer.Dispose(); _liveTimer = null; }
                    if (_cpAutoTimer != null) { _cpAutoTimer.Stop(); _cpAutoTimer.Dispose(); _cpAutoTimer = null; }
                    // This timer is disposed without a prior Stop call, unlike the others above.
                    if (_maTailTimer != null) { _maTailTimer.Dispose(); _maTailTimer = null; }
                    // The background loop is not stopped directly; it polls this flag and exits on
                    // its own.
                    if (_maTailStop != null) _maTailStop.Requested = true;   // 停止后台循环
                }
            }
            catch { }
            // Always reached, even if stopping a timer throws, so the base control still releases
            // its resources.
            base.Dispose(disposing);
        }
        void RefreshLiveQuotes()
        {
            try
            {
                // These two run before the unlock and visibility checks, so tail history and cloud
                // performance are kept warm even while the panel is locked or hidden.
                try { EnsureTailHist(); } catch { }
                try { EnsureCloudPerformance(); } catch { }
                if (!Unlocked) return;
                if (!Visible) return;
                // _rtBusy is cleared only on the UI thread after results are applied, so at most
                // one quote fetch is in flight; a 3 s tick during a slow fetch is skipped.
                if (_busy || _rtBusy) return;
                if (_lv12 == null || _lv23 == null) return;
                // Codes from every table are merged without duplicates so one quote request covers
                // them all; Contains makes this quadratic in the row count.
                List<string> codes = new List<string>();
                foreach (System.Windows.Forms.ListViewItem it in _lv12.Items)
                {
                    string c = it.Tag as string;
                    if (!string.IsNullOrEmpty(c) && !codes.Contains(c)) codes.Add(c);
                }
                foreach (System.Windows.Forms.ListViewItem it in _lv23.Items)
                {
                    string c = it.Tag as string;
                    if (!string.IsNullOrEmpty(c) && !codes.Contains(c)) codes.Add(c);
                }
                if (_lvTail != null) foreach (System.Windows.Forms.ListViewItem it in _lvTail.Items)
                    {
                        string c = it.Tag as string;
                        if (!string.IsNullOrEmpty(c) && !codes.Contains(c)) codes.Add(c);
                    }
                if (_lvPick != null) foreach (System.Windows.Forms.ListViewItem it in _lvPick.Items)
                    {
                        string c = it.Tag as string;
                        if (!string.IsNullOrEmpty(c) && !codes.Contains(c)) codes.Add(c);
                    }
                if (_lvLadder != null) foreach (System.Windows.Forms.ListViewItem it in _lvLadder.Items)
                    {
                        string c = it.Tag as string;
                        if (!string.IsNullOrEmpty(c) && !codes.Contains(c)) codes.Add(c);
                    }
                if (_lvWs != null) foreach (System.Windows.Forms.ListViewItem it in _lvWs.Items)
                    {
                        string c = it.Tag as string;
                        if (!string.IsNullOrEmpty(c) && !codes.Contains(c)) codes.Add(c);
                    }
                if (_lvSu != null) foreach (System.Windows.Forms.ListViewItem it in _lvSu.Items)
                    {
                        string c = it.Tag as string;
                        if (!string.IsNullOrEmpty(c) && !codes.Contains(c)) codes.Add(c);
                    }
                if (_lvCp != null) foreach (System.Windows.Forms.ListViewItem it in _lvCp.Items)
                    {
                        string c = it.Tag as string;
                        if (!string.IsNullOrEmpty(c) && !codes.Contains(c)) codes.Add(c);
                    }
                // _lvWs is collected a second time here; the Contains check keeps this from adding
                // duplicates.
                if (_lvWs != null) foreach (System.Windows.Forms.ListViewItem it in _lvWs.Items)
                    {
                        string c = it.Tag as string;
                        if (!string.IsNullOrEmpty(c) && !codes.Contains(c)) codes.Add(c);
                    }
                if (_lvPt != null) foreach (System.Windows.Forms.ListViewItem it in _lvPt.Items)
                    {
                        string c = it.Tag as string;
                        if (!string.IsNullOrEmpty(c) && !codes.Contains(c)) codes.Add(c);
                    }
                if (_lvDip != null) foreach (System.Windows.Forms.ListViewItem it in _lvDip.Items)
                    {
                        string c = it.Tag as string;
                        if (!string.IsNullOrEmpty(c) && !codes.Contains(c)) codes.Add(c);
                    }
                if (_lvDipHold != null) foreach (System.Windows.Forms.ListViewItem it in _lvDipHold.Items)
                    {
                        string c = it.Tag as string;
                        if (!string.IsNullOrEmpty(c) && !codes.Contains(c)) codes.Add(c);
                    }
                // Tail history rows are only quoted while their tab is showing, keeping the
                // request small.
                if (_lvTailHist != null && IsTailHistTabActive()) foreach (System.Windows.Forms.ListViewItem it in _lvTailHist.Items)
                    {
                        string c = it.Tag as string;
                        if (!string.IsNullOrEmpty(c) && !codes.Contains(c)) codes.Add(c);
                    }
                // Nothing to fetch: return before setting _rtBusy so the flag is never left set
                // without a thread to clear it.
                if (codes.Count == 0) return;
                _rtBusy = true;
                new Thread(() =>
                {
                    Dictionary<string, Quote> qs = null;
                    // On failure qs stays null and ApplyLiveQuotes returns at once, leaving the
                    // last shown prices in place.
                    try { qs = MarketData.GetQuotes(codes); }
                    catch (Exception eQ) { ErrLog.Note("ScanPanel", eQ); }
                    try
                    {
                        BeginInvoke((Action)(() =>
                        {
                            try { ApplyLiveQuotes(qs); } catch { }
                            _rtBusy = false;
                        }));
                    }
                    catch { _rtBusy = false; }
                }) { IsBackground = true }.Start();
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel", ex); }
        }

        /// <summary>
        /// Column indexes differ per table and must match each table's column layout; a wrong index
        /// writes into the wrong column, not an error.
        /// </summary>
        void ApplyLiveQuotes(Dictionary<string, Quote> qs)
        {
            if (qs == null) return;
            UpdateLiveColumns(_lv12, qs);
            UpdateLiveColumns(_lv23, qs);
            UpdateLiveColumns(_lvTail, qs, 5, 6);
            UpdateLiveColumns(_lvPick, qs, 6, 7);
            UpdateLiveColumns(_lvLadder, qs, 3, 4);
            // While weak-to-strong is showing a replay, its rows keep their recorded values
            // instead of live ones.
            if (!_wsReplay) UpdateLiveColumns(_lvWs, qs, 7, 8);
            UpdateZhenCheng(_lv12, qs, 11);
            UpdateZhenCheng(_lv23, qs, 11);
            UpdateZhenCheng(_lvPick, qs, 15);
            UpdateZhenCheng(_lvTail, qs, 18);
            UpdateZhenCheng(_lvLadder, qs, 11);
            if (!_wsReplay) UpdateZhenCheng(_lvWs, qs, 15);
            UpdateZhenCheng(_lvSu, qs, 19);
            UpdateLiveColumns(_lvSu, qs, 4, 5);
            UpdateLiveColumns(_lvCp, qs, 4, 5);
            UpdateLiveColumns(_lvPt, qs, 2, 3);
            UpdateDipLive(qs);
            UpdateTailHistLive(qs);
            // Runs after the price pass so fund, turnover and signal cells reflect the same
            // refresh.
            ApplyLive();
        }

        // 盘口价刷后，合并实时监听的资金/换手/信号快照

        void ApplyLiveOne(System.Windows.Forms.ListView lv, int iFund, int iTurn, int iSig)
        {
            if (lv == null || lv.Items.Count == 0) return;
            lv.BeginUpdate();
            try
            {
                foreach (System.Windows.Forms.ListViewItem it in lv.Items)
                {
                    string code = it.Tag as string;
                    if (string.IsNullOrEmpty(code)) continue;
                    LiveRow lr = ChanAlert.Data.LiveWatch.Get(code);
                    if (lr == null) continue;
                    if (iFund >= 0 && iFund < it.SubItems.Count)
                    {
                        // Amounts are shown in units of 10,000 with no decimals: MaxBuy 1,234,567
                        // and NetBuy -56,000 give "主买123万 净-6万". Before tick data arrives the cell
                        // reads 待取 in grey.
                        string fs = !lr.TickOk ? "待取" : ("主买" + (lr.MaxBuy / 10000.0).ToString("F0") + "万 净" + (lr.NetBuy >= 0 ? "+" : "-") + Math.Abs(lr.NetBuy / 10000.0).ToString("F0") + "万");
                        it.SubItems[iFund].Text = fs;
                        it.SubItems[iFund].ForeColor = !lr.TickOk ? Color.Gray : (lr.NetBuy >= 0 ? Color.FromArgb(20, 120, 60) : Color.FromArgb(190, 40, 40));
                    }
                    if (iTurn >= 0 && iTurn < it.SubItems.Count)
                    {
                        it.SubItems[iTurn].Text = lr.Turnover > 0 ? lr.Turnover.ToString("F2") : "-";
                        // Turnover of 5 or more is red, 2 up to 5 orange, below 2 black; 0 or less
                        // shows "-".
                        it.SubItems[iTurn].ForeColor = lr.Turnover >= 5 ? Color.FromArgb(190, 20, 20) : (lr.Turnover >= 2 ? Color.FromArgb(200, 120, 0) : Color.Black);
                    }
                    if (iSig >= 0 && iSig < it.SubItems.Count)
                    {
                        it.SubItems[iSig].Text = string.IsNullOrEmpty(lr.Signal) ? "-" : lr.Signal;
                        it.SubItems[iSig].ForeColor = lr.SignalLevel >= 3 ? Color.FromArgb(190, 20, 20) : (lr.SignalLevel == 2 ? Color.FromArgb(200, 110, 0) : (lr.SignalLevel == 1 ? Color.FromArgb(20, 120, 60) : Color.FromArgb(130, 130, 135)));
                        // Bold is set for level 3 but never reset, so a cell that drops below
                        // level 3 stays bold.
                        if (lr.SignalLevel >= 3) it.SubItems[iSig].Font = _fBoldHist;
                    }
                }
            }
            finally { lv.EndUpdate(); ListSort.LiveTouch(lv); }
        }

        void ApplyLive()
        {
            try
            {
                if (!_wsReplay) ApplyLiveOne(_lvWs, 16, 17, 18);
                ApplyLiveOne(_lvSu, 20, 21, 22);
                // -1: this table has no fund column.
                ApplyLiveOne(_lvPt, -1, 15, 16);
            }
            catch (Exception ex) { ChanAlert.Core.ErrLog.Note("ScanPanel.ApplyLive", ex); }
        }

        void RegisterWsLive(List<WeakStrongScan.Hit> hits)
        {
            if (hits == null) return;
            List<string> c = new List<string>();
            List<string> n = new List<string>();
            // At most 150 valid codes are registered; null or empty-code hits are skipped and do
            // not count toward the cap.
            for (int i = 0; i < hits.Count && c.Count < 150; i++)
            {
                if (hits[i] == null || string.IsNullOrEmpty(hits[i].Code)) continue;
                c.Add(hits[i].Code); n.Add(hits[i].Name);
            }
            // ResetFrom replaces the whole watch set for this source, so an empty hit list clears
            // it.
            ChanAlert.Data.LiveWatch.ResetFrom(ChanAlert.Data.WatchFrom.弱转强, c, n);
        }
        void RegisterPtLive(List<PtPickScan.Hit> hits)
        {
            if (hits == null) return;
            List<string> c = new List<string>();
            List<string> n = new List<string>();
            for (int i = 0; i < hits.Count && c.Count < 150; i++)
            {
                if (hits[i] == null || string.IsNullOrEmpty(hits[i].Code)) continue;
                c.Add(hits[i].Code); n.Add(hits[i].Name);
            }
            ChanAlert.Data.LiveWatch.ResetFrom(ChanAlert.Data.WatchFrom.PT弱转强, c, n);
        }
        /// <summary>
        /// Rows are read by reflection so any row type with public fields Code and optional Name
        /// works; rows without a Code field are skipped, and a missing Name field registers as "".
        /// </summary>
        void RegisterSuLive(System.Collections.IEnumerable rows)
        {
            if (rows == null) return;
            List<string> c = new List<string>();
            List<string> n = new List<string>();
            foreach (object o in rows)
            {
                if (c.Count >= 150) break;
                if (o == null) continue;
                var t = o.GetType();
                var fc = t.GetField("Code");
                if (fc == null) continue;
                string code = fc.GetValue(o) as string;
                if (string.IsNullOrEmpty(code)) continue;
                var fn = t.GetField("Name");
                c.Add(code); n.Add(fn == null ? "" : fn.GetValue(o) as string);
            }
            ChanAlert.Data.LiveWatch.ResetFrom(ChanAlert.Data.WatchFrom.进一进二, c, n);
        }

        void UpdateLiveColumns(System.Windows.Forms.ListView lv, Dictionary<string, Quote> qs)
        { UpdateLiveColumns(lv, qs, 4, 5); }
        void UpdateLiveColumns(System.Windows.Forms.ListView lv, Dictionary<string, Quote> qs, int iPrice, int iChg)
        {
            if (lv == null || lv.Items.Count == 0) return;
            lv.BeginUpdate();
            try
            {
                foreach (System.Windows.Forms.ListViewItem it in lv.Items)
                {
                    string code = it.Tag as string;
                    Quote q;
                    // Cells are only written when the quote is valid and the row has the change
                    // column; rows without a quote keep their old values.
                    if (!string.IsNullOrEmpty(code) && qs.TryGetValue(code, out q) && q.Valid && it.SubItems.Count > iChg)
                    {
                        Ui.SetText(it.SubItems[iPrice], q.Price.ToString("F2"));
                        Ui.SetText(it.SubItems[iChg], q.ChangePct.ToString("F2"));
                        // Price and change share one color: buy color above 0, sell color below,
                        // grey at exactly 0.
                        Color pc = q.ChangePct > 0 ? BuyColor : (q.ChangePct < 0 ? SellColor : Color.DimGray);
                        Ui.SetFore(it.SubItems[iPrice], pc);
                        Ui.SetFore(it.SubItems[iChg], pc);
                    }
                }
            }
            finally { lv.EndUpdate(); ListSort.LiveTouch(lv); }
        }
        // ============ 实时数据：涨跌% + 大单净买 → 真承评级 ============
        string ZhenChengText(Quote q, string code, out Color color, out string tip)
        {
            long net; bool has; 
            BigNetOf(code, out has, out net);
            ChanAlert.Scan.ZhenCheng.R r = ChanAlert.Scan.ZhenCheng.Calc(q, net, has);
            color = ZhenChengColor(r.Level);
            tip = r.Tip;
            return r.Label;
        }
        // 共享色映射：3 强(买色) / 2 暗橙 / -1 弱(卖色) / 其余灰
        internal static Color ZhenChengColor(int level)
        {
            if (level == 3) return BuyColor;
            if (level == 2) return Color.FromArgb(200, 120, 0);
            if (level == -1) return SellColor;
            return Color.DimGray;
        }
        // 大单净买共享查：_bigBuy - _bigSell，持 _bigLastAmt 锁
        public static void BigNetOf(string code, out bool has, out long net)
        {
            has = false; net = 0;
            if (string.IsNullOrEmpty(code)) return;
            // _bigLastAmt serves as the shared lock for both the buy and sell maps, so every
            // writer to them must take the same lock.
            lock (_bigLastAmt)
            {
                // A code with only sells still counts as having data: buy is taken as 0, so net is
                // negative, for example 0 - 300,000 = -300,000.
                has = _bigBuy.ContainsKey(code) || _bigSell.ContainsKey(code);
                if (has)
                {
                    long amt = _bigBuy.ContainsKey(code) ? _bigBuy[code] : 0;
                    long sel = _bigSell.ContainsKey(code) ? _bigSell[code] : 0;
                    net = amt - sel;
                }
            }
        }
        void UpdateZhenCheng(System.Windows.Forms.ListView lv, Dictionary<string, Quote> qs, int iCol)
        {
            if (lv == null || lv.Items.Count == 0 || qs == null) return;
            // Tables with fewer columns than iCol are skipped entirely, so a short table never
            // throws here.
            if (lv.Columns.Count <= iCol) return;
            lv.BeginUpdate();
            try
            {
                foreach (System.Windows.Forms.ListViewItem it in lv.Items)
                {
                    string code = it.Tag as string;
                    Quote q;
                    if (string.IsNullOrEmpty(code) || it.SubItems.Count <= iCol) continue;
                    if (!qs.TryGetValue(code, out q) || q == null || !q.Valid) continue;
                    Color col; string tip;
                    string txt = ZhenChengText(q, code, out col, out tip);
                    Ui.SetText(it.SubItems[iCol], txt);
                    Ui.SetFore(it.SubItems[iCol], col);
                    // Only the strongest level is bolded, matched by its color; like the signal
                    // column, bold is not cleared when the level falls.
                    if (col == BuyColor) it.SubItems[iCol].Font = _fBoldHist;
                    // The row tooltip is overwritten only when the rating gives a tip; an empty
                    // tip leaves the previous one.
                    if (!string.IsNullOrEmpty(tip)) it.ToolTipText = tip;
                }
            }
            finally { lv.EndUpdate(); ListSort.LiveTouch(lv); }
        }
    }
}
