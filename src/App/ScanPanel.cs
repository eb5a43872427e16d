/*
 * Shows a panel of scan tabs, and for the cloud review list it fills five columns per stock with
 * how the stock performed on and after its selection day. PrepareCloudPerformance sets the day,
 * marks every row as pending and draws what the caches already hold. It then starts
 * EnsureCloudPerformance, which queues a batch of up to six codes on the thread pool. When a batch
 * finishes, the results are merged into the cloud and history caches on the UI thread and
 * RefreshCloudPerformanceCells repaints the list. That repaint calls EnsureCloudPerformance again,
 * so batches run one after another until nothing is pending, the cloud tab is no longer showing,
 * or _cloudGen changes.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    //  ==================  盘后扫描 + 复盘面板 + 实时tab  ==================
    public partial class ScanPanel : UserControl
    {
        public const double ThinTurnover = 5.0;
        /// <summary>
        /// 23 * 3600 + 59 * 60 = 86340, the time expressed as seconds since midnight, so it can be
        /// compared with other seconds-of-day values.
        /// </summary>
        private const int DayEndSec = 23 * 3600 + 59 * 60; // 23:59
        /// <summary>
        /// Together with SelMinute this gives 09:25; WarmHour/WarmMinute give 09:15 and
        /// TailHour/TailMinute give 14:50, the time named for the automatic tail scan.
        /// </summary>
        private const int SelHour = 9;
        private const int SelMinute = 25;
        private const int WarmHour = 9;
        private const int WarmMinute = 15;
        private const int TailHour = 14;
        private const int TailMinute = 50;
        private const int CandCap = 150;
        private const int LiveMaxPerPage = 150;
        private const int ZT_NONE = 0;
        private const int ZT_SEALED = 1;
        private const int ZT_BROKE = 2;
        private const string DipHistKind = "DIP";
        private AppConfig _cfg;
        private ChanMonitor _mon;
        private Label _mood, _status;
        private Button _btnScan;      // 缠论选股
        private Button _btnMood;      // 昨日龙头强弱（动能轮换）
        private Button _btnBackfill;
        private Button _btnAuction;   // 自选股 撤单弱转强（附带扫其他tab命中）
        private Button _btnTail;      // 尾盘选强（右侧买点，突破+资金抢筹）
        private Button _btnMaTail;    // 108均线尾盘
        private Button _btnMaTailForce; // 108尾盘续强独立扫描
        private Button _btnMaTailStop;
        private CheckBox _chkMaTailAuto, _chkMaTailOnly;
        private Button _btnHistBack;  // 历史日补扫
        private Button _btnAddAll;    // 选中入库 / 全部入库
        private Label _lblBasis;      // 位置下拉旁标注（过滤/收紧/放宽 后缀）
        private ComboBox _cbBasis;    // 选股位置口径
        private CheckBox _cbSortFollow; // 盘中排序跟实时（关=锁定当前确认快照）
        private System.Windows.Forms.Timer _maTailTimer;
        private ChanAlert.Scan.ChanSelectScan.Stop _maTailStop;
        private bool _maTailMode;
        private ChanAlert.Scan.Ma108TailScan.Result _maTailResult;
        private string _maTailOptionsPath;
        private CheckBox _cbOnlyBuy;  // 二三买·只看买点
        private CheckBox _cbAutoSel;  // 自动扫 选股（早段）
        private CheckBox _cbAutoTail; // 14:50 自动扫 尾盘
        private CheckBox _cbSafeOnly; // 只看防守型（安全/稳妥买点）
        private NumericUpDown _nMinScore;   // 综合分门槛
        private NumericUpDown _nMinBoards;  // 涨停梯队≥N（0=不限）
        private NumericUpDown _nMaxAmp;     // 振幅上限%（0=不限）
        private CheckBox _chkTailOneTheme;  // 尾盘：一题材一代表
        private CheckBox _chkTailInflow;    // 尾盘：主力净流入
        private CheckBox _chkTailMa5;       // 尾盘：MA5 多头排列
        private ComboBox _cmbTailSort;      // 尾盘：结果排序
        private CheckBox _chkHistAll;       // 历史留存：全量回放
        private Label _lblHistSum;          // 历史留存：周期统计
        private bool _histColWarned;        // 历史留存：旧版列异常提示一次
        private TabControl _tabs;
        private ChanSelectPanel _chanSelect;
        private ComboBox _cbDate;
        private List<string[]> _live12, _live23, _liveTail; // 实时tab落点次日缓存
        private bool _reviewing;  // 看历史日时盘中定时器不刷新
        private bool _loadingDates;   // 日期下拉加载中
        private ComboBox _cbPickSort;
        private int _pickSortMode;
        private List<ChanAlert.Scan.Pick> _lastP12, _lastP23;
        private List<string[]> _lastRev12, _lastRev23;
        /// <summary>
        /// volatile flags like this one are read and written from more than one thread, so writes
        /// must be visible without a lock.
        /// </summary>
        private volatile bool _busy;
        private ChanAlert.Scan.LimitUpBoard _board;
        private ListView _lvLadder;   // 涨停梯队
        private ListView _lv12, _lv23, _lvTail, _lvPick;
        private ListView _lvBig;       // 大单抢筹
        private System.Windows.Forms.Timer _bigTimer;
        private volatile bool _bigBusy;
        private int _bigRound;         // 大单 tab 刷新计数
        private ListView _lvTailHist;  // 尾盘历史
        private ListView _lvZt;        // 首板预警
        private System.Windows.Forms.Timer _ztTimer;
        private volatile bool _ztBusy;  // 扫描中守卫：防定时器叠加开扫
        public Action<string, bool> ZtAlert;   // (主文, 是否紧急) → 主窗 NotifyAlert [预警]
        public Action<string, bool> TailAlert; // 尾盘 → 主窗 NotifyAlert [选强]
        private bool _histLoaded;
        private volatile bool _histBusy;   // 扫描中/翻册中：防叠加
        private volatile bool _histRangeBusy;   // 周期统计重算中
        private System.Windows.Forms.Timer _histPassTimer;  // 翻完本页 → 自动抓下级
        private ListView _lvCloud;
        /// <summary>
        /// Generation counter for the cloud list: EnsureCloudPerformance captures it when a batch
        /// starts, and a different value at completion means the batch's results are thrown away.
        /// </summary>
        private int _cloudGen;
        private ComboBox _cmbCloudDate;
        private ComboBox _cmbCloudMode;
        private Button _btnCloudRef;
        private Label _lblCloudSt;
        private bool _cloudDatesLoaded;
        private ListView _lvWs;
        private Button _btnWsScan;
        private NumericUpDown _nWsGap;
        private CheckBox _chkWsOnly;
        private bool _wsReplay;        // 回放中：不调盘中接口
        private bool _wsPreAuction;              // 盘前实测确认的集合竞价源
        private CheckBox _chkWsActive, _chkWsPushPhone;   // 弱转强 自选盯盘；推送手机
        private Label _lblWsStatus;       // 盯盘/推送中状态灯
        private bool _wsBusy;    // 盯盘后台轮询中（防叠加、防与扫描撞表）
        private List<ChanAlert.Scan.WeakStrongScan.Hit> _wsAll;   // 当日全推送（复盘命中比对用）
        private ListView _lvMa108;
        private Button _btnMa108Scan;
        private NumericUpDown _nMa108Days;
        private CheckBox _chkMa108Pull, _chkMa108Rush, _chkMa108Rec;
        private Label _lblMa108St;
        private bool _ma108Busy, _ma108Switch;
        private List<ChanAlert.Scan.Ma108Scan.Hit> _ma108All;
        private ListView _lvDip;
        private ListView _lvDipHold;
        private Button _btnDipScan, _btnDipTrack, _btnDipDrop, _btnDipHist, _btnDipLive;
        private Label _lblDipStatus;
        private bool _dipBusy;
        private ChanAlert.Scan.ChanDipScan.StopFlag _dipStop;
        private bool _dipRescanOk;
        private List<ChanAlert.Scan.ChanDipScan.Hit> _dipAll;
        private List<ChanAlert.Scan.ChanDipScan.WatchItem> _dipWatch;
        private static int ZtSkippedBj;   // 无竞价记录且未知时间 跳过的北交所票数（扫完上报）
        private System.Windows.Forms.Timer _clock;
        private bool _forcePool;                    // 本次扫强制全市场（扫完复位）
        private System.Drawing.Font _fBoldHist;
        private System.Drawing.Font _fNormHist;
        private System.Windows.Forms.Timer _liveTimer;
        private bool _liveRunning;
        private System.Windows.Forms.Timer _rtTimer;
        private System.Windows.Forms.Timer _fundTimer;
        private volatile bool _fundBusy;
        private volatile bool _rtBusy;
        public System.Action<string, string> PushSink; // (title, body) → 主窗 NotifyPush 本地通知
        public volatile bool Unlocked;                 // 授权没过就本机没数据源
        private double _prevMktPct = -1;               // 上一轮上证涨幅（过临界刷大势用）
        private TabPage _pageCp;             // 选卡池页签（随作用域盘中显隐）
        private ChanPickScan.StopFlag _cpStop; private int _cpDone, _cpTotal; private Label _lblCpStatus, _lblCpStat;
        private bool _cpBusy;                // 选卡池扫描中门闩
        private ToolTip _ttCp;
        public TabControl OuterTabs;          // 主窗口顶层 tab
        private bool _visibleRefreshPending;  // 待首次显示再首刷
        private CheckBox _chkCpAuto;          // 实时扫描开关
        private NumericUpDown _nCpAutoSec;    // 自动刷新秒数
        private System.Windows.Forms.Timer _cpAutoTimer;
        private bool _cpAutoPending;

        private CheckBox _chkCpDaily;          // 日内每日选卡开关
        private DateTimePicker _dtCpDaily;     // 时间选择：日内每日几点扫
        private Button _btnCpStats;            // 选卡统计
        private volatile bool _cpDailyBusy;    // 日内每日扫进行中门闩
        private volatile bool _cpLive;         // 选卡 扫描实时性：开=跟行情持续刷新;关=只有当前一轮
        private CheckBox _chkCpLive;
        private volatile bool _cpLiveBusy;
        private CheckBox _chkPtLoose;    // 优势池 放宽
        private ChanAlert.Scan.PtPickScan.StopFlag _ptStop;
        private int _ptDone, _ptTotal;
        private int _cpLiveRounds, _cpLiveNewCount, _cpLiveMs;  // 本轮会话总结:轮次 / 推送命中 / 耗时
        public Action<ChanAlert.Scan.ChanPickScan.Hit> CpNewSignal;
        private CheckBox _chkCpBuy1, _chkCpBuy2, _chkCpBuy3;  // 各买点单独选
        private CheckBox _chkCpLei2, _chkCpDiv;               // 扩展信号：类2卖（出局警示）+ 背离
        private CheckBox _chkCpNoStarBj;                      // 北交所剔除
        private NumericUpDown _nCpWithin; // 距信号K几内（0=不限）
        private ComboBox _cbCpScope;      // 扫描范围：全市场/沪市/深市/创业科创/北交
        private Button _btnCpStop;        // 中断
        private ListView _lvCp;           // 候选卡池结果列表
        private Button _btnCpScan, _btnCpAddAll, _btnCpAddTdx;
        private ListView _lvPt;               // 优势池结果
        private Button _btnPtScan, _btnPtStop;
        private CheckBox _chkPtAuc;
        private Label _lblPtStatus;           // 扫描进度文字
        private bool _ptBusy;        // 单飞防重入
        private ListView _lvSu;               // 二次确认结果
        private Button _btnSuScan, _btnSuStop;
        private CheckBox _chkSuNoLimit, _chkSuAboveCost;
        private NumericUpDown _nSuTopN;       // 取卡池前N只
        private ComboBox _cbSuConc, _cbSuSort;
        private NumericUpDown _nSuConc;       // 自定义并发（0=按扫描范围）
        private CheckBox _chkSuLive;
        private static System.Drawing.Font _dipBoldFont;
        private NumericUpDown _nSuLiveSec;    // 自动刷新秒数
        private System.Windows.Forms.Timer _tmSuLive;
        private bool _suLiveBusy;
        private int _suLiveRound;
        private int _suLiveFired;
        private Label _lblSuStatus;           // 二次确认状态
        private bool _suBusy;
        private ChanAlert.Scan.ChanPickScan.StopFlag _suStop;
        private bool _wsPushBusy;                // 推送中防重入
        private bool _histPerformanceLoaded;
        private bool _histPerformanceBusy;
        private volatile bool _histPerformanceStopping;
        private List<ChanAlert.Core.Bar> _histPerformanceCalendar;
        private DateTime _histPerformanceCalendarAt;
        private string _cloudTailJson;     // 当前开启的云端复盘快照
        private bool _cloudHasTail;        // 含尾盘候选
        private bool _cloudTailAll;        // 尾盘勾选=true/未勾=false

        /// <summary>
        /// Selection day parsed in PrepareCloudPerformance; DateTime.MinValue means no day is set,
        /// and EnsureCloudPerformance then does nothing.
        /// </summary>
        private DateTime _cloudPerformanceDay;
        /// <summary>
        /// Single-flight latch: set on the UI thread before a batch is queued and cleared in the
        /// batch's completion callback, so at most one batch runs at a time.
        /// </summary>
        private bool _cloudPerformanceBusy;

        // 取行中的代码列，只返回支持的代码。
        internal static string CloudCode(ListViewItem row)
        {
            // The code sits in the third column, so rows with fewer than four sub-items give an
            // empty code, and empty codes are skipped when batches are built.
            if (row == null || row.SubItems.Count < 4) return "";
            string code = ChanAlert.Data.MarketData.Normalize(row.SubItems[2].Text);
            return FundWatchService.Supports(code) ? code : "";
        }

        // 缺失/失败显示待核对，不把 0 伪装为结果。
        private void PrepareCloudPerformance(string date)
        {
            // A failed TryParse sets _cloudPerformanceDay to DateTime.MinValue, which keeps
            // EnsureCloudPerformance idle until a valid date arrives.
            if (!DateTime.TryParse(date, out _cloudPerformanceDay))
                return;
            // Loads the stored history values so PaintCloudPerformance can show known numbers at
            // once instead of waiting for a fetch.
            LoadHistPerformanceCache();
            // Keeps the label text without the background-check suffix as a base;
            // UpdateCloudPerformanceStatus appends its own progress text to it each time.
            _cloudPerformanceStatus = _lblCloudSt.Text.Replace(" · 次日涨幅后台核对", "");
            foreach (ListViewItem row in _lvCloud.Items)
            {
                // Columns 4 to 8 are the five performance columns; they are reset first so values
                // left from an earlier date never remain visible.
                for (int i = 4; i <= 8; i++) row.SubItems[i].Text = "待核对";
                // A forced key is fetched once even if NeedsRefresh would accept the cached value;
                // the completion handler removes it again.
                _cloudPerformanceForced.Add(
                    ChanAlert.Scan.TailHistoryPerformance.Key(_cloudPerformanceDay, CloudCode(row)));
                PaintCloudPerformance(row);
            }
            EnsureCloudPerformance();
            UpdateCloudPerformanceStatus();
        }

        // 行情切成小批量后台核对；按上次尝试时间重试，其它字段仍可展示。
        private void EnsureCloudPerformance()
        {
            // Fetching only runs while the cloud tab is visible and selected; otherwise nothing is
            // queued until a later call finds these conditions met.
            if (_cloudPerformanceBusy || _histPerformanceStopping || IsDisposed || !Visible ||
                _lvCloud == null || !_lvCloud.IsHandleCreated || _tabs == null || _tabs.SelectedTab != _lvCloud.Parent ||
                _cloudPerformanceDay == DateTime.MinValue) return;
            DateTime day = _cloudPerformanceDay;
            DateTime now = DateTime.Now;
            int gen = _cloudGen;
            // The set removes duplicate codes, so a stock listed twice is fetched only once.
            var codes = new HashSet<string>();
            foreach (ListViewItem row in _lvCloud.Items)
            {
                string code = CloudCode(row);
                if (code.Length > 0) codes.Add(code);
            }
            var pending = new List<string>();
            foreach (string code in codes)
            {
                string key = ChanAlert.Scan.TailHistoryPerformance.Key(day, code);
                CloudHistoryPerformance known;
                _cloudPerformance.TryGetValue(key, out known);
                DateTime attempted;
                _cloudPerformanceAttempts.TryGetValue(key, out attempted);
                // A code is skipped unless it was forced or NeedsRefresh judges its known value
                // and last attempt time stale at this moment.
                if (!_cloudPerformanceForced.Contains(key) &&
                    !ChanAlert.Scan.TailHistoryPerformance.NeedsRefresh(
                       known == null ? null : known.Performance, attempted, now)) continue;
                pending.Add(code);
            }
            // Oldest attempt first, then code order. A code never tried gets DateTime.MinValue, so
            // it comes first. Example: with four untried codes and eight tried ones, the batch is
            // the four untried plus the two tried longest ago.
            var batch = pending.OrderBy(code =>
            {
                DateTime m; _cloudPerformanceAttempts.TryGetValue(ChanAlert.Scan.TailHistoryPerformance.Key(day, code), out m);
                return m;
            }).ThenBy(code => code).Take(6).ToList();
            // An empty batch ends the chain of Refresh and Ensure calls.
            if (batch.Count == 0) return;
            // Stamping attempts before the work starts moves these codes to the back of the next
            // ordering, even if this batch never finishes.
            foreach (string code in batch)
                _cloudPerformanceAttempts[ChanAlert.Scan.TailHistoryPerformance.Key(day, code)] = now;
            _cloudPerformanceBusy = true;
            UpdateCloudPerformanceStatus();
            // The file path is resolved on the UI thread and captured for the worker.
            string path = HistPerformancePath();
            ThreadPool.QueueUserWorkItem(delegate
            {
                var updates = new Dictionary<string, CloudHistoryPerformance>();
                try
                {
                    // Daily bars of the sh000001 index serve as the trading calendar; the latest
                    // bar date becomes the end date for each stock fetch, or today if the calendar
                    // is empty or null.
                    var stockCalendar = FetchHistPerformanceDaily("sh000001", null, now.Date);
                    Dictionary<string, Quote> liveQuotes = null;
                    // If the quote request fails, liveQuotes stays null and each stock is
                    // calculated with no live quote.
                    try { liveQuotes = ChanAlert.Data.MarketData.GetQuotes(batch); }
                    catch { }
                    foreach (string code in batch)
                    {
                        // Stops early when the panel is stopping or the list has been reloaded;
                        // whatever has been computed so far is still saved below.
                        if (_histPerformanceStopping || gen != _cloudGen) break;
                        try
                        {
                            DateTime columnDay = stockCalendar == null || stockCalendar.Count == 0
                                ? now.Date : stockCalendar.Max(b => b.Time.Date);
                            // Requests the stock's daily bars up to columnDay and passes the
                            // selection day as a required date.
                            List<Bar> daily = FetchHistPerformanceDaily(code, new List<DateTime>() { day }, columnDay);
                            Quote live = null;
                            if (liveQuotes != null) liveQuotes.TryGetValue(code, out live);
                            CloudHistoryPerformance value = CloudHistoryPerformance.Calculate(
                                code, day, daily, stockCalendar, live, DateTime.Now);
                            // A null result is not stored, so the completion handler marks that
                            // key as failed.
                            if (value != null) updates[ChanAlert.Scan.TailHistoryPerformance.Key(day, code)] = value;
                        }
                        catch (Exception ex) { ChanAlert.Core.ErrLog.Note("CloudPerformance.Stock", ex); }
                    }
                    // The file is written only when at least one stock produced a value.
                    if (updates.Count > 0)
                    {
                        ChanAlert.Scan.TailHistoryPerformance.MergeSave(
                            path, updates.Values.Select(v => v.Performance));
                    }
                }
                catch (Exception ex) { ChanAlert.Core.ErrLog.Note("CloudPerformance.Refresh", ex); }
                finally { SafeUI(delegate
                {
                    // Cleared before the early return below so that a stale or stopped batch does
                    // not block all later batches.
                    _cloudPerformanceBusy = false;   // 必须收尾
                    // Stale results from an older generation leave the caches and the list
                    // untouched, which also ends this fetch chain.
                    if (_histPerformanceStopping || IsDisposed || gen != _cloudGen) return;
                    foreach (string code in batch)
                    {
                        string key = ChanAlert.Scan.TailHistoryPerformance.Key(day, code);
                        _cloudPerformanceForced.Remove(key);
                        // Re-stamped with the finish time, so the retry interval in NeedsRefresh
                        // counts from completion rather than from queueing.
                        _cloudPerformanceAttempts[key] = DateTime.Now;
                        CloudHistoryPerformance value;
                        if (updates.TryGetValue(key, out value))
                        {
                            ChanAlert.Scan.TailHistoryPerformance reference;
                            _histPerformance.TryGetValue(key, out reference);
                            // Prefer chooses between the stored history value and the new one; the
                            // value kept goes into both caches so the cloud and history views show
                            // the same figures.
                            ChanAlert.Scan.TailHistoryPerformance retained =
                                ChanAlert.Scan.TailHistoryPerformance.Prefer(reference, value.Performance);
                            value.Performance = retained;
                            _cloudPerformance[key] = value;
                            _cloudPerformanceFailed.Remove(key);
                            _histPerformance[key] = retained;
                        }
                        else _cloudPerformanceFailed.Add(key);
                    }
                    // Repainting also calls EnsureCloudPerformance, and because busy was cleared
                    // above, the next pending batch can start.
                    RefreshCloudPerformanceCells();
                    // The history tab shows the same cache, so its cells are updated as well once
                    // it has loaded.
                    if (_histPerformanceLoaded) ApplyHistPerformanceCells();
                }); }
            });
        }

        // 复用已缓存或历史文件数值绘制一行。
        private void PaintCloudPerformance(ListViewItem row)
        {
            string key = ChanAlert.Scan.TailHistoryPerformance.Key(_cloudPerformanceDay, CloudCode(row));
            CloudHistoryPerformance value;
            _cloudPerformance.TryGetValue(key, out value);
            ChanAlert.Scan.TailHistoryPerformance reference;
            _histPerformance.TryGetValue(key, out reference);
            // A cloud value has its Performance passed through Prefer together with the history
            // value; with only a history value, a wrapper is built that holds just the Performance
            // part.
            if (value != null)
                value.Performance = ChanAlert.Scan.TailHistoryPerformance.Prefer(value.Performance, reference);
            else if (reference != null)
                value = new CloudHistoryPerformance { Performance = reference };
            PaintCloudPerformanceRow(row, value, _cloudPerformanceFailed.Contains(key));
        }

        // 重绘已缓存数值，并续起下一批待核对行情。
        private void RefreshCloudPerformanceCells()
        {
            if (_lvCloud == null || _lvCloud.IsDisposed) return;
            // The rows are repainted from the caches here; the next pending batch starts below.
            using (new ListViewport(_lvCloud, ListViewport.Key))
            {
                // Redraw is suspended while every row is repainted; finally makes sure EndUpdate
                // runs even if painting a row throws.
                _lvCloud.BeginUpdate();
                try { foreach (ListViewItem row in _lvCloud.Items) PaintCloudPerformance(row); }
                finally { _lvCloud.EndUpdate(); ListSort.LiveTouch(_lvCloud); }
            }
            // The status is updated before the next batch, so it shows this batch's results before
            // the busy flag is raised again.
            UpdateCloudPerformanceStatus();
            EnsureCloudPerformance();
        }

        private void UpdateCloudPerformanceStatus()
        {
            // An empty base text means PrepareCloudPerformance has not set up the label yet, so
            // the label is left as it is.
            if (_lblCloudSt == null || _lvCloud == null ||
                _cloudPerformanceStatus.Length == 0) return;
            // Counts rows whose history value has a next-day high, and rows marked failed.
            // Example: with 20 rows, 12 of them final and a batch running, the text ends
            // "12/20（更新中）". When idle with 3 failures it ends "（3只待重试）". The busy text takes
            // precedence over the failure count.
            int finals = 0, failed = 0;
            foreach (ListViewItem row in _lvCloud.Items)
            {
                string key = ChanAlert.Scan.TailHistoryPerformance.Key(_cloudPerformanceDay, CloudCode(row));
                ChanAlert.Scan.TailHistoryPerformance v;
                if (_histPerformance.TryGetValue(key, out v) && v.NextHighPct != null) finals++;
                if (_cloudPerformanceFailed.Contains(key)) failed++;
            }
            _lblCloudSt.Text = _cloudPerformanceStatus + " · 次日最高已核对 " + finals + "/" +
                _lvCloud.Items.Count + (_cloudPerformanceBusy ? "（更新中）" :
                 failed > 0 ? "（" + failed + "只待重试）" : "");
        }

        // 五列一次写足，避免刷新后留下旧明细。
        internal static void PaintCloudPerformanceRow(ListViewItem row, CloudHistoryPerformance value, bool failed)
        {
            // Sub-items 4 to 8 are written, so rows need at least nine.
            if (row == null || row.SubItems.Count < 9) return;
            // Without this, WinForms applies the row's own colour to every cell and the per-cell
            // ForeColor set below would be ignored.
            row.UseItemStyleForSubItems = false;
            if (value == null)
            {
                // 待核对（查行情中）= 灰
                for (int i = 4; i <= 8; i++)
                {
                    // With no value, the cell says retry after a failure and pending otherwise,
                    // always in grey.
                    row.SubItems[i].Text = failed ? "待重试" : "待核对";
                    row.SubItems[i].ForeColor = Color.DimGray;
                }
                row.ToolTipText = "正在按实际交易日核对行情，旧服务器涨幅不作为最终值。";
                return;
            }

            TailHistoryPerformance p = value.Performance;
            // [gap, baseClose, dayPct, dayHigh, nextHigh]
            double?[] probs = { value.GapPct, p.BaseClose, p.DayPct, value.DayHighPct, p.NextHighPct };
            for (int i = 0; i < probs.Length; i++)
            {
                System.Windows.Forms.ListViewItem.ListViewSubItem cell = row.SubItems[i + 4];
                double? nv = probs[i];
                // Index 1 is a price and is shown with two decimals; the others are percentages; a
                // missing value reads "awaiting data".
                cell.Text = nv == null ? "待数据" : (i == 1 ? nv.Value.ToString("F2") : FmtPct(nv.Value));
                // The price keeps the theme text colour and percentages are coloured by PctColor;
                // missing values are grey.
                cell.ForeColor = nv != null
                    ? (i == 1 ? Theme.ListFg : PctColor(nv.Value))
                    : Color.DimGray;
            }
            // Column 8 is then overwritten: without a next trading day it reads "awaiting next-day
            // data"; a value that exists but is not final gets a pending suffix.
            if (p.NextHighPct == null)
                row.SubItems[8].Text = p.NextDay == DateTime.MinValue ? "待次日数据" : "待数据";
            else if (!p.Final) row.SubItems[8].Text += " · 待定";
            // On failure the last values stay visible, but all five cells turn grey and column 8
            // is marked as a failed update.
            if (failed)
            {
                row.SubItems[8].Text += " · 更新失败";
                for (int i = 4; i <= 8; i++) row.SubItems[i].ForeColor = Color.DimGray;
            }
            // The tooltip gives the bases used: day-high % is measured against the previous close,
            // and next-high % against the selection day's close, along with the dates, prices and
            // check time used.
            row.ToolTipText = "当日最高% = 入选日最高价相对前一交易日收盘；" +
                              "次日最高% = 下一交易日最高价相对入选日收盘。\r\n" +
                              "入选日：" + p.Day.ToString("yyyy-MM-dd") + "；收盘价：" + p.BaseClose.ToString("F2") + "\r\n" +
                              "次交易日：" + (p.NextDay == DateTime.MinValue ? "待数据" : p.NextDay.ToString("yyyy-MM-dd")) +
                              "；最高价：" + (p.NextHigh != null ? p.NextHigh.Value.ToString("F2") : "待数据") + "\r\n" +
                              "核对时间：" + p.CheckedAt.ToString("MM-dd HH:mm:ss") +
                              (p.Final ? "；已核对收盘结果" : "；尚未取得完整收盘数据，继续更新") +
                              (failed ? "\r\n本次更新失败，暂保留上次核对值。" : "");
        }

    }
}
