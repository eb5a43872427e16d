/*
 * Builds and drives a dashboard with two tabs: a live page with market state, sector strength,
 * holdings advice and today's signals, and a daily close report page. Each refresh first fills
 * holdings and signals straight from the BandPanel and ChanMonitor snapshots on the UI thread. It
 * then runs the market engine on a background thread, gated by _busy, and posts the result back
 * through BeginInvoke. Holding quotes and fund flows are fetched on a separate thread and merged
 * into the cached market snapshot, so holding decisions use the newest price. After the weekday
 * close, a finished refresh may build and push the report once per day.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using Thread = System.Threading.Thread;

namespace ChanAlert.App
{
    /// <summary>
    /// 今日盯盘面板：把强势板块、持仓综合判断、今日新信号聚合到一页，再加上一份每日收盘报告。
    ///
    /// 关于实时性的设计选择：
    ///   - 优先读 MarketSnapshot.PeekCached 的现成快照；缓存为空时才同步拉一轮全市场。
    ///   - 板块/主线计算（MarketWatchEngine.Build）在后台线程跑，并用 _busy 门闸：
    ///     上一轮没算完就跳过本轮，表格只会"慢慢变"，不会卡住 UI。
    ///   - 计时器 10s 一轮。
    /// </summary>
    public sealed class TodayWatchPanel : UserControl
    {
        /// <summary>
        /// Supplies the period and signal display filters, the watch list names, and the
        /// daily-report switch and last-run date, which is saved back after an automatic report.
        /// </summary>
        private readonly AppConfig _cfg;
        /// <summary>
        /// Source of the signal tape and LastCycle. When it is null, SafeTape returns an empty list
        /// and the auto report no longer waits for the last cycle.
        /// </summary>
        private readonly ChanMonitor _mon;
        /// <summary>
        /// Owner of the holdings rows. ApplyDecisionContext writes market context into it, and
        /// SnapshotRows reads the resulting advice back.
        /// </summary>
        private readonly BandPanel _band;
        private readonly MarketWatchEngine _engine;
        /// <summary>
        /// A WinForms timer, so its ticks run on the UI thread and can touch controls directly.
        /// Dispose stops it and clears the field.
        /// </summary>
        private Timer _timer;

        // 重算节流（见类注释）。
        private volatile bool _busy;
        /// <summary>
        /// Separate gates so that the holding fetch, the extra snapshot refresh and the report
        /// build never overlap with themselves. Each one is independent of _busy and of the others.
        /// </summary>
        private volatile bool _holdingBusy;
        private volatile bool _snapshotBusy;
        private volatile bool _reportBusy;
        /// <summary>
        /// Set first thing in Dispose and checked by background threads before they post to the UI,
        /// so late results are dropped instead of touching disposed controls.
        /// </summary>
        private volatile bool _disposed;
        /// <summary>
        /// Counts refresh requests rejected because the previous market round was still running. It
        /// is shown in the status line and in the manual-skip message.
        /// </summary>
        private int _skipped;

        // 未读提醒：第一次填充后新出现的信号计数。
        private int _unread;
        /// <summary>
        /// True until the first FillSignals call. That call only records keys as the baseline and
        /// does not raise _unread.
        /// </summary>
        private bool _firstTape;
        /// <summary>
        /// Keys built by TapeKey for every signal row shown so far. A key that is new after the
        /// baseline adds one to _unread.
        /// </summary>
        private readonly HashSet<string> _knownTape;

        // 多数上下文缓存在 UI 线程：盘中开关持仓抽屉时也能立刻重建持仓消息，
        // 不必停下后台市场计算或重新拉一轮行情/资金流。
        private Dictionary<string, Tdx7709.Snap> _lastMarket;
        /// <summary>
        /// The last overview from the engine, or null before the first successful round.
        /// MobileOverview and the holding-only refresh reuse it.
        /// </summary>
        private MarketWatchOverview _lastOverview;
        /// <summary>
        /// Fund flows per code. They start empty and are replaced as a whole dictionary by each
        /// finished holding fetch.
        /// </summary>
        private Dictionary<string, FundFlow.Flow> _holdingFlows;
        /// <summary>
        /// Quotes for held codes only, merged over _lastMarket by MergeHoldingQuotes. It stays null
        /// until the first holding fetch returns.
        /// </summary>
        private Dictionary<string, Quote> _holdingQuotes;
        /// <summary>
        /// Time of the last live fund-flow fetch. It starts at MinValue, so the first holding
        /// refresh always fetches.
        /// </summary>
        private DateTime _lastHoldingFundFetch;

        // ---- controls ----
        private TabControl _views;
        private TabPage _livePage;
        private TabPage _reportPage;
        private Label _state, _temperature, _phase, _marketLine, _amountLine, _factors, _perf;
        private Label _metricHold, _metricSignal, _metricKey, _metricUnread;
        private ListView _sectors;
        private ListView _holds;
        private ListView _signals;
        private RichTextBox _reportText;
        private Label _reportStatus;
        private Button _btnRefresh, _btnReport, _btnPushReport, _btnOpenReport;
        private string _reportPath = "";

        /// <summary>
        /// Optional callback taking a title and a body. GenerateReport calls it only when a push
        /// was requested.
        /// </summary>
        public Action<string, string> PushSink;
        public Action OpenHoldings;   // 双击持仓表 → 打开持仓分析抽屉

        /// <summary>复用顶部市场温度结果，不重复计算一套行情概览。</summary>
        public MarketWatchOverview MobileOverview()
        {
            // Returns null until a background round has produced an overview.
            return _lastOverview;
        }

        public TodayWatchPanel(AppConfig cfg, ChanMonitor mon, BandPanel band)
        {
            _cfg = cfg;
            _mon = mon;
            _band = band;
            // The engine is created here and stopped in Dispose through StopLoading.
            _engine = new MarketWatchEngine(true);

            _firstTape = true;
            _knownTape = new HashSet<string>(StringComparer.Ordinal);
            _holdingFlows = new Dictionary<string, FundFlow.Flow>();
            _lastHoldingFundFetch = DateTime.MinValue;

            Dock = DockStyle.Fill;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9f);

            BuildUI();
            // Shows the latest saved report at startup, so the report tab is not empty before
            // 15:05.
            LoadLatestReport();

            _timer = new Timer();
            _timer.Interval = 10000;
            // Refreshes only while the panel is visible. Hidden panels do no work until
            // VisibleChanged fires.
            _timer.Tick += delegate
            {
                if (Visible) RequestRefresh(false);
            };
            _timer.Start();

            VisibleChanged += delegate
            {
                if (Visible) RequestRefresh(false);
            };
            // 启动后稍等一下再算第一轮：构造阶段 BandPanel 的持仓还没读到，首屏会空。
            Load += delegate
            {
                // A one-shot 600 ms timer. It stops and disposes itself on its first tick, then
                // forces a manual refresh. It runs after Load so BandPanel has had time to load
                // its holdings.
                Timer once = new Timer();
                once.Interval = 600;
                once.Tick += delegate
                {
                    once.Stop();
                    once.Dispose();
                    RequestRefresh(true);
                };
                once.Start();
            };
        }

        // ============================== UI ==============================

        private void BuildUI()
        {
            _views = new TabControl();
            _views.Dock = DockStyle.Fill;
            _livePage = new TabPage("  实时盯盘  ");
            _reportPage = new TabPage("  每日收盘报告  ");
            _livePage.BackColor = Color.White;
            _reportPage.BackColor = Color.White;
            _views.TabPages.Add(_livePage);
            _views.TabPages.Add(_reportPage);
            Controls.Add(_views);

            BuildLivePage();
            BuildReportPage();
            // Runs after both pages are built, so every control created above already exists when
            // tips are enabled.
            Ui.EnableTips(this);
        }

        private void BuildLivePage()
        {
            // ---- 顶部：环境一句话 + 行业 / 短线策略观察 ----
            Panel head = new Panel();
            head.Dock = DockStyle.Top;
            head.Height = 214;
            head.BackColor = Color.FromArgb(247, 249, 252);

            // The left column holds state, temperature and phase. The right column from x=180
            // holds rhythm/risk, turnover, factor lines and, along the bottom, the performance and
            // status line.
            _state = LabelAt(head, 16, 12, 150, 38, 20f, FontStyle.Bold, "等待行情");
            _temperature = LabelAt(head, 16, 52, 150, 24, 10.0f, FontStyle.Bold, "市场温度 --");
            _phase = LabelAt(head, 16, 78, 150, 22, 9f, FontStyle.Regular, "阶段 --");
            _marketLine = LabelAt(head, 180, 10, 1060, 42, 10.0f, FontStyle.Bold, "正在汇总全市场...");
            _amountLine = LabelAt(head, 180, 54, 1060, 24, 10.0f, FontStyle.Bold, "大盘成交额：等待行情");
            _amountLine.ForeColor = Color.FromArgb(35, 85, 145);
            _factors = LabelAt(head, 180, 82, 1060, 88, 9f, FontStyle.Regular, "");
            _perf = LabelAt(head, 16, 174, 1220, 36, 8.5f, FontStyle.Regular, "行情后台刷新，持仓与信号先显示，资金随后补齐。");

            _btnRefresh = new Button();
            _btnRefresh.Text = "立即刷新";
            _btnRefresh.Width = 86;
            _btnRefresh.Height = 28;
            _btnRefresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnRefresh.Left = head.Width - 100;
            _btnRefresh.Top = 10;
            // Keeps the button about 100 px from the right edge, but never left of x=800, so it
            // cannot slide over the 1060-wide text labels that start at x=180.
            head.Resize += delegate { _btnRefresh.Left = Math.Max(800, head.ClientSize.Width - 100); };
            _btnRefresh.Click += delegate { RequestRefresh(true); };
            head.Controls.Add(_btnRefresh);

            // ---- 状态条：4 个一眼能数清的数字 ----
            TableLayoutPanel metrics = new TableLayoutPanel();
            metrics.Dock = DockStyle.Top;
            metrics.Height = 56;
            metrics.ColumnCount = 4;
            metrics.RowCount = 1;
            // Four equal 25% columns, so the four metric tiles share the width evenly however the
            // panel is resized.
            for (int i = 0; i < 4; i++) metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            _metricHold = MetricLabel("待处理持仓  --");
            _metricSignal = MetricLabel("今日新信号  --");
            _metricKey = MetricLabel("接近关键价  --");
            _metricUnread = MetricLabel("未读提醒  --（点击清零）");
            _metricUnread.Cursor = Cursors.Hand;
            // Clicking the unread tile resets the counter. Keys already in _knownTape stay known,
            // so the same signals do not count again.
            _metricUnread.Click += delegate { _unread = 0; UpdateUnread(); };
            metrics.Controls.Add(_metricHold, 0, 0);
            metrics.Controls.Add(_metricSignal, 1, 0);
            metrics.Controls.Add(_metricKey, 2, 0);
            metrics.Controls.Add(_metricUnread, 3, 0);

            // ---- 主体：左边板块、右边持仓+信号 ----
            SplitContainer body = new SplitContainer();
            body.Dock = DockStyle.Fill;
            body.Orientation = Orientation.Vertical;
            body.SplitterDistance = 650;
            // Keeps the sector list at 55% of the width once the body is at least 700 px wide. For
            // example, a width of 1400 gives a splitter distance of 770. The bounds check stops
            // SplitterDistance from going past the splitter itself.
            body.SizeChanged += delegate
            {
                if (body.ClientSize.Width < 700) return;
                int preferred = (int)(body.ClientSize.Width * 0.55);
                if (preferred > 0 && preferred < body.ClientSize.Width - body.SplitterWidth)
                    body.SplitterDistance = preferred;
            };

            _sectors = MakeList();
            _sectors.Columns.Add("排名", 48);
            _sectors.Columns.Add("行业板块", 105);
            _sectors.Columns.Add("强度", 58, HorizontalAlignment.Right);
            _sectors.Columns.Add("当前状态", 190);
            _sectors.Columns.Add("上涨覆盖", 76, HorizontalAlignment.Right);
            _sectors.Columns.Add("中位涨幅", 76, HorizontalAlignment.Right);
            _sectors.Columns.Add("均价线上", 76, HorizontalAlignment.Right);
            _sectors.Columns.Add("量比", 56, HorizontalAlignment.Right);
            _sectors.Columns.Add("持续", 56, HorizontalAlignment.Center);
            _sectors.Columns.Add("龙1", 180);
            _sectors.Columns.Add("龙2", 180);
            _sectors.Columns.Add("龙3", 180);
            body.Panel1.Controls.Add(_sectors);
            // The title is added after the list. In WinForms, the control added later is docked
            // first, so the title takes the top strip and the list fills the rest below it.
            body.Panel1.Controls.Add(SectionTitle("强势板块监控（强度 ≠ 现在可参与）"));

            SplitContainer right = new SplitContainer();
            right.Dock = DockStyle.Fill;
            right.Orientation = Orientation.Horizontal;
            right.SplitterDistance = 245;

            _holds = MakeList();
            _holds.Columns.Add("状态", 76);
            _holds.Columns.Add("持仓", 120);
            _holds.Columns.Add("现价", 68, HorizontalAlignment.Right);
            _holds.Columns.Add("持仓盈亏", 76, HorizontalAlignment.Right);
            _holds.Columns.Add("当前建议", 145);
            _holds.Columns.Add("近端支撑", 78, HorizontalAlignment.Right);
            _holds.Columns.Add("跌破处理", 185);
            _holds.Columns.Add("转强条件", 180);
            _holds.Columns.Add("综合依据", 380);
            _holds.Columns.Add("时间", 58);
            // Double-clicking any holdings row opens the holdings drawer only when a host has set
            // OpenHoldings. There is no per-row action.
            _holds.DoubleClick += delegate { if (OpenHoldings != null) OpenHoldings(); };
            right.Panel1.Controls.Add(_holds);
            right.Panel1.Controls.Add(SectionTitle("持仓综合判断（结构 + 大盘 + 主力 + 量价）"));

            _signals = MakeList();
            _signals.Columns.Add("信号时间", 72);
            _signals.Columns.Add("名称 / 代码", 145);
            _signals.Columns.Add("周期", 54);
            _signals.Columns.Add("信号", 82);
            _signals.Columns.Add("信号价", 72, HorizontalAlignment.Right);
            _signals.Columns.Add("当前表现", 88, HorizontalAlignment.Right);
            _signals.Columns.Add("说明", 300);
            right.Panel2.Controls.Add(_signals);
            right.Panel2.Controls.Add(SectionTitle("今日新信号"));

            body.Panel2.Controls.Add(right);

            _livePage.Controls.Add(body);
            _livePage.Controls.Add(metrics);
            // Added in reverse of their visual order. Because docking follows z-order, head ends
            // up at the very top, metrics sits under it, and body fills what remains.
            _livePage.Controls.Add(head);
        }

        private void BuildReportPage()
        {
            Panel bar = new Panel();
            bar.Dock = DockStyle.Top;
            bar.Height = 48;
            bar.BackColor = Color.FromArgb(247, 249, 252);

            _btnReport = MakeButton("生成 / 刷新报告", 12, 10, 125);
            _btnPushReport = MakeButton("推送到手机", 145, 10, 105);
            _btnOpenReport = MakeButton("打开报告文件", 258, 10, 115);
            // The generate button builds without pushing, and the push button builds and pushes.
            // Both pass automatic=false, so neither records today as done for the auto report.
            _btnReport.Click += delegate { GenerateReport(false, false); };
            _btnPushReport.Click += delegate { GenerateReport(true, false); };
            _btnOpenReport.Click += delegate { OpenReportFile(); };
            bar.Controls.Add(_btnReport);
            bar.Controls.Add(_btnPushReport);
            bar.Controls.Add(_btnOpenReport);

            _reportStatus = new Label();
            _reportStatus.Left = 390;
            _reportStatus.Top = 14;
            _reportStatus.Width = 800;
            _reportStatus.Height = 20;
            _reportStatus.ForeColor = Color.DimGray;
            bar.Controls.Add(_reportStatus);

            _reportText = new RichTextBox();
            _reportText.Dock = DockStyle.Fill;
            _reportText.ReadOnly = true;
            _reportText.BorderStyle = BorderStyle.None;
            _reportText.BackColor = Color.White;
            _reportText.Font = new Font("Microsoft YaHei UI", 10f);
            _reportText.WordWrap = true;

            // The text box is added before the bar so that the bar docks to the top first and the
            // text fills the rest.
            _reportPage.Controls.Add(_reportText);
            _reportPage.Controls.Add(bar);
        }

        // ============================== 刷新 ==============================

        public void RequestRefresh(bool manual)
        {
            // Called on the UI thread from the timers, the button, VisibleChanged and the Load
            // one-shot. It returns immediately once Dispose has begun.
            if (_disposed) return;

            if (_band != null)
                _band.EnsureRowsLoaded();
            List<BandPanel.HoldingSnapshot> holds = SafeHoldings();
            List<TapeRow> tape = SafeTape();
            // Holdings and signals are redrawn from local snapshots before the busy check. Even a
            // skipped round shows fresh positions and signals, using the last known market only
            // for signal performance.
            FillHoldings(holds);
            FillSignals(tape, _lastMarket);
            UpdateMetrics(holds, tape);

            if (_busy)
            {
                _skipped++;
                // Only a manual request reports the skip in the status line. Timer skips are only
                // counted, and the count appears on the next ApplyOverview.
                if (manual) _perf.Text = "上一轮仍在计算，本次已跳过（累计 " + _skipped + " 次）。";
                return;
            }
            _busy = true;
            // From here on, every path through the worker clears _busy: the posted delegate's
            // finally, the disposed branch, or the catch when BeginInvoke throws. The button is
            // re-enabled only in the posted delegate.
            _btnRefresh.Enabled = false;

            Dictionary<string, string> names = KnownNames(holds);
            // Builds a list of distinct, non-empty holding codes for the quote and fund fetch. An
            // empty list makes RefreshHoldingData return without starting a thread.
            List<string> holdingCodes = new List<string>();
            for (int i = 0; i < holds.Count; i++)
                if (!string.IsNullOrEmpty(holds[i].Code) && !holdingCodes.Contains(holds[i].Code))
                    holdingCodes.Add(holds[i].Code);
            // Runs only in rounds that pass the _busy gate, and under its own _holdingBusy gate,
            // so holding data is fetched at most once at a time alongside the market round.
            RefreshHoldingData(holdingCodes);
            Thread worker = new Thread(delegate()
            {
                MarketWatchOverview overview = null;
                Dictionary<string, Tdx7709.Snap> market = null;
                try
                {
                    // 先用现成的全市场缓存；缓存为空时才同步拉一轮。
                    market = MarketSnapshot.PeekCached();
                    // Records whether the round ran on an existing cache. Only then is a
                    // background snapshot refresh needed, because MarketSnapshot.All below has
                    // just fetched one on a cold start.
                    bool marketAlready = market != null && market.Count > 0;
                    if (market == null || market.Count == 0)
                        market = MarketSnapshot.All();
                    // If anything above throws, overview stays null. The round still posts back,
                    // so _busy is cleared and MaybeAutoReport still runs.
                    overview = _engine.Build(names, market);
                    // 用了缓存时，另起线程刷新一份快照供下一轮使用；冷启动首份已在上面加载。
                    if (marketAlready)
                        RefreshMarketSnapshot();
                }
                catch (Exception ex)
                {
                    ErrLog.Note("TodayWatch.Refresh", ex);
                }
                try
                {
                    if (!_disposed && !IsDisposed)
                        BeginInvoke((Action)delegate
                        {
                            try
                            {
                                if (overview != null)
                                {
                                    // Re-merges the latest holding quotes into this round's
                                    // market. A newer market snapshot therefore cannot overwrite a
                                    // fresher holding price that arrived during the round.
                                    market = MergeHoldingQuotes(market);
                                    // 持仓判断必须用同一份 Quote 现价。
                                    if (_band != null)
                                        _band.ApplyDecisionContext(overview, market, _holdingFlows);
                                    // Holdings are read again after ApplyDecisionContext because
                                    // that call changes their advice. The rows captured at the
                                    // start of the round would show the old judgement.
                                    holds = SafeHoldings();
                                    ApplyOverview(overview, holds, tape, market);
                                }
                                // Runs after every finished round, successful or not.
                                // MaybeAutoReport itself decides whether today's report is due.
                                MaybeAutoReport();
                            }
                            finally
                            {
                                _busy = false;
                                _btnRefresh.Enabled = true;
                            }
                        });
                    else
                        _busy = false;
                }
                catch
                {
                    _busy = false;
                }
            }) { IsBackground = true, Name = "TodayWatch" };
            worker.Start();
        }

        private void RefreshMarketSnapshot()
        {
            // Skips when a snapshot refresh is already running, so a slow fetch cannot pile up
            // threads across ticks. The result is not used here, and a later round reads it
            // through PeekCached.
            if (_snapshotBusy || _disposed)
                return;
            _snapshotBusy = true;
            new Thread(delegate()
            {
                try
                {
                    try { MarketSnapshot.All(); }
                    catch (Exception ex) { ErrLog.Note("TodayWatch.Snapshot", ex); }
                }
                finally
                {
                    _snapshotBusy = false;
                }
            }) { IsBackground = true, Name = "TodaySnapshot" }.Start();
        }

        /// <summary>
        /// 持仓判断依赖现价、最新量比和主力金额。在盘中单独拉取这些数据，让
        /// “持仓方向结论”不会滞后到下一次全市场主线计算之前。
        /// </summary>
        private void RefreshHoldingData(List<string> codes)
        {
            // Three exits: a fetch already in flight, the panel being disposed, or no held codes.
            if (_holdingBusy || _disposed || codes.Count == 0)
                return;
            _holdingBusy = true;
            new Thread(delegate()
            {
                Dictionary<string, Quote> quotes = null;
                Dictionary<string, FundFlow.Flow> funds = null;
                try
                {
                    quotes = MarketData.GetQuotes(codes);
                    funds = FundFlow.LoadFlowCache() ?? new Dictionary<string, FundFlow.Flow>();
                    // Throttles the live fund-flow fetch to once a minute during trading time and
                    // once every ten minutes otherwise. The cached flows loaded above are still
                    // used in every call.
                    int minute = IsTradingTime(DateTime.Now) ? 1 : 10;
                    if ((DateTime.Now - _lastHoldingFundFetch).TotalMinutes >= minute)
                    {
                        string asOf;
                        Dictionary<string, FundFlow.Flow> latest = FundFlow.Fetch(codes, out asOf);
                        // Live values overwrite cached entries code by code. Cached codes missing
                        // from the live fetch keep their cached flow.
                        foreach (KeyValuePair<string, FundFlow.Flow> kv in latest)
                            funds[kv.Key] = kv.Value;
                        _lastHoldingFundFetch = DateTime.Now;
                    }
                }
                catch (Exception ex)
                {
                    ErrLog.Note("TodayWatch.Holdings", ex);
                }
                try
                {
                    // If a fetch throws, quotes or funds stay null. The checks below then keep the
                    // previous dictionaries instead of clearing them.
                    if (_disposed || IsDisposed)
                        return;
                    // 委托执行时再检查一次：关闭期间已排队的委托不再动已释放的控件。
                    BeginInvoke((Action)delegate
                    {
                        if (_disposed || IsDisposed)
                            return;
                        if (funds != null)
                            _holdingFlows = funds;
                        if (quotes != null)
                            _holdingQuotes = quotes;

                        // 新现价必须即时成为输入；同一份行情也保存到缓存，
                        // 后续主线轮读到的持仓判断不会退回旧价。
                        Dictionary<string, Tdx7709.Snap> merged = MergeHoldingQuotes(_lastMarket);
                        // Saves the merged map as _lastMarket, so the next FillSignals and the
                        // next merge start from the updated prices.
                        _lastMarket = merged;
                        // The decision context is reapplied only when an overview already exists.
                        // Before the first market round, only the raw holding rows are redrawn.
                        if (_lastOverview != null && _band != null)
                            _band.ApplyDecisionContext(_lastOverview, merged, _holdingFlows);
                        List<BandPanel.HoldingSnapshot> holdsNow = SafeHoldings();
                        FillHoldings(holdsNow);
                        UpdateMetrics(holdsNow, SafeTape());
                    });
                }
                catch
                {
                    // 关闭窗口后，后台线程可能落到 BeginInvoke 的并发状态；不把该竞态
                    // 报成用户可见的错误。
                }
                finally
                {
                    // Cleared in finally, so the next refresh can fetch again even when the fetch
                    // or the post failed.
                    _holdingBusy = false;
                }
            }) { IsBackground = true, Name = "TodayHoldings" }.Start();
        }

        /// <summary>
        /// 把持仓单独拉到的现价合并进全市场快照：快照缺失或时间不晚于持仓报价时，用持仓报价覆盖。
        /// </summary>
        private Dictionary<string, Tdx7709.Snap> MergeHoldingQuotes(Dictionary<string, Tdx7709.Snap> market)
        {
            // Works on a copy, so the dictionary passed in is never modified. A null market gives
            // a map holding only the holding quotes.
            Dictionary<string, Tdx7709.Snap> merged = market == null
                ? new Dictionary<string, Tdx7709.Snap>()
                : new Dictionary<string, Tdx7709.Snap>(market);
            if (_holdingQuotes != null)
            {
                foreach (KeyValuePair<string, Quote> kv in _holdingQuotes)
                {
                    if (kv.Value == null || !kv.Value.Valid) continue;
                    Tdx7709.Snap existing;
                    // The quote wins when the code is missing, the snapshot is null, or the
                    // snapshot time is not later. With equal times the quote is used. Invalid or
                    // null quotes are skipped.
                    if (!merged.TryGetValue(kv.Key, out existing)
                        || existing == null || existing.Time <= kv.Value.Time)
                        merged[kv.Key] = DecisionSnap(kv.Value);
                }
            }
            return merged;
        }

        /// <summary>
        /// 点过滤设置后立即重建今日提示；不重新拉行情或启动后台计算，下一轮再按新规则派生。
        /// </summary>
        public void RefreshSignalFilter()
        {
            // Rebuilds only the signal table and metrics from local data, using the last market
            // for performance. Sectors and holdings keep their current content.
            if (_disposed || IsDisposed)
                return;
            List<TapeRow> tape = SafeTape();
            FillSignals(tape, _lastMarket);
            UpdateMetrics(SafeHoldings(), tape);
        }

        private void ApplyOverview(MarketWatchOverview o,
                                   List<BandPanel.HoldingSnapshot> holds,
                                   List<TapeRow> tape,
                                   Dictionary<string, Tdx7709.Snap> market)
        {
            _lastOverview = o;
            // Both are cached so that later holding-only refreshes and filter changes can redraw
            // without a new market round.
            _lastMarket = market;

            _state.Text = o.State;
            // Shows a placeholder when the overview has no snapshots. When the data is the
            // previous close, the label switches to the previous-day wording.
            _temperature.Text = o.SnapshotCount > 0
                ? (o.IsPreviousCloseReference ? "昨日温度  " : "市场温度  ") + o.Temperature + " / 100"
                : "市场温度  待更新";
            _phase.Text = "阶段  " + o.Phase;
            // Previous-close data always gets the same color as the ranging state. Otherwise,
            // strong, ranging and any other state each get their own color.
            Color tc = o.IsPreviousCloseReference ? Color.FromArgb(185, 110, 20)
                     : o.State == "偏强" ? Color.FromArgb(190, 35, 35)
                     : o.State == "震荡" ? Color.FromArgb(185, 110, 20)
                     : Color.FromArgb(0, 115, 70);
            _state.ForeColor = tc;
            _temperature.ForeColor = tc;
            _marketLine.Text = "当前节奏：" + o.Rhythm + "\r\n主要风险：" + o.Risk;
            _amountLine.Text = "大盘成交额：" + o.AmountComparison;

            // 「成交资金」不列出：成交额已单独显示在上一行。
            StringBuilder fb = new StringBuilder();
            for (int i = 0; i < o.Factors.Count; i++)
            {
                MarketWatchFactor f = o.Factors[i];
                if (f.Name == "成交资金") continue;
                fb.Append(f.Name).Append(' ').Append(f.Score).Append("  ").Append(f.Summary);
                fb.Append("\r\n");
            }
            _factors.Text = fb.ToString().TrimEnd('\r', '\n');
            // Placeholder {7} opens the second line with a data or previous-close label, followed
            // by the data time, snapshot count, engine time, last snapshot fetch time and skip
            // count.
            _perf.Text = string.Format("转强条件：{0}    转弱条件：{1}\r\n" +
                                       "{7} {2:MM-dd HH:mm:ss}  ·  全市场 {3} 只  ·  后台汇总 {4} ms  ·  行情最近刷新 {5} ms  ·  跳过 {6} 轮",
                                       o.TurnStrong, o.TurnWeak,
                                       o.DataTime, o.SnapshotCount, o.ElapsedMs,
                                       MarketSnapshot.LastMs, _skipped, o.IsPreviousCloseReference ? "昨收数据" : "数据");
            EnableStatusEllipsis();

            FillSectors(o.Sectors, o.IsPreviousCloseReference);
            FillHoldings(holds);
            FillSignals(tape, market);
            UpdateMetrics(holds, tape);
        }

        /// <summary>状态文本过长时以省略号收尾。</summary>
        private void EnableStatusEllipsis()
        {
            _perf.AutoEllipsis = true;
        }

        private void FillSectors(List<SectorStrength> rows, bool previousCloseReference)
        {
            _sectors.BeginUpdate();
            _sectors.Items.Clear();
            for (int i = 0; i < rows.Count; i++)
            {
                SectorStrength r = rows[i];
                // The first column shows a previous-close marker for every row when the data is
                // the previous close. Otherwise it shows a hot marker for local hotspots, or else
                // the rank.
                ListViewItem item = new ListViewItem(previousCloseReference ? "昨收" : (r.IsLocalHot ? "热点" : r.Rank.ToString()));
                item.SubItems.Add(r.Name);
                item.SubItems.Add(r.Score.ToString("F0"));
                item.SubItems.Add(r.State);
                // Ratios are stored as fractions. For example, an UpRatio of 0.62 shows as 62%. A
                // MedianPct of 1.5 shows as +1.50%, with an explicit sign.
                item.SubItems.Add((r.UpRatio * 100).ToString("F0") + "%");
                item.SubItems.Add(r.MedianPct.ToString("+0.00;-0.00;0.00") + "%");
                item.SubItems.Add((r.AboveVwapRatio * 100).ToString("F0") + "%");
                item.SubItems.Add(r.AvgVolRatio.ToString("F2"));
                item.SubItems.Add(r.ConsecutiveStrong + " 轮");
                item.SubItems.Add(r.Leader1 == null ? "-" : r.Leader1.Display);
                item.SubItems.Add(r.Leader2 == null ? "-" : r.Leader2.Display);
                item.SubItems.Add(r.Leader3 == null ? "-" : r.Leader3.Display);
                item.UseItemStyleForSubItems = false;
                // Only the state cell is colored, which needs UseItemStyleForSubItems off.
                // Previous-close data overrides everything, then participation, then any state
                // containing the pullback word.
                item.SubItems[3].ForeColor = previousCloseReference ? Color.FromArgb(185, 110, 20) :
                    r.CanParticipate ? Color.FromArgb(190, 35, 35)
                    : r.State.IndexOf("回落") >= 0 ? Color.FromArgb(0, 120, 70)
                    : Color.FromArgb(110, 105, 75);
                item.ToolTipText = r.Structure + "；板块 " + r.Count + " 只；涨停 " + r.LimitUpCount
                    + " 只；涨超3% " + r.Up3Count + " 只；强度分和可参与状态是两套判断。";
                _sectors.Items.Add(item);
            }
            _sectors.EndUpdate();
        }

        private void FillHoldings(List<BandPanel.HoldingSnapshot> rows)
        {
            // Sorts the caller's list in place: the most urgent advice first, then by code
            // ascending among equal urgency. AdviceUrgency ranks level 4 just above level 0.
            rows.Sort(delegate(BandPanel.HoldingSnapshot a, BandPanel.HoldingSnapshot b)
            {
                int ua = AdviceUrgency(a.AdviceLevel);
                int ub = AdviceUrgency(b.AdviceLevel);
                if (ua != ub)
                    return ub.CompareTo(ua);
                return a.Code.CompareTo(b.Code);
            });
            _holds.BeginUpdate();
            _holds.Items.Clear();
            for (int i = 0; i < rows.Count; i++)
            {
                BandPanel.HoldingSnapshot h = rows[i];
                // Levels 3, 2, 1 and 0 each get their own status label. Any other level, including
                // 4, falls through to the wait-for-confirmation label.
                string status = h.AdviceLevel == 3 ? "退出确认"
                    : h.AdviceLevel == 2 ? "减仓观察"
                    : h.AdviceLevel == 1 ? "盯紧确认"
                    : h.AdviceLevel == 0 ? "持有" : "等确认";
                ListViewItem item = new ListViewItem(status);
                item.SubItems.Add(NameCode(h.Name, h.Code));
                item.SubItems.Add(h.HasQuote ? h.Price.ToString("F3") : "-");
                // Profit is shown only with a positive cost and a live quote. The profit cell's
                // color still follows ProfitPct's sign even when the text is a dash.
                item.SubItems.Add(h.Cost > 0 && h.HasQuote ? h.ProfitPct.ToString("+0.00;-0.00;0.00") + "%" : "-");
                item.SubItems.Add(h.AdviceTitle);
                item.SubItems.Add(h.Support > 0 ? h.Support.ToString("F3") : "-");
                item.SubItems.Add(h.DownsideAction);
                item.SubItems.Add(h.StrengthCondition);
                item.SubItems.Add(h.MainBasis);
                item.SubItems.Add(h.DataTime);
                item.UseItemStyleForSubItems = false;
                // Levels 2 and 3 share one color and all lower levels share another. The advice
                // text cell copies the status cell's color.
                item.SubItems[0].ForeColor = h.AdviceLevel >= 2 ? Color.FromArgb(0, 115, 70) : Color.FromArgb(180, 90, 25);
                item.SubItems[4].ForeColor = item.SubItems[0].ForeColor;
                item.SubItems[3].ForeColor = h.ProfitPct > 0 ? Color.FromArgb(190, 35, 35)
                    : h.ProfitPct < 0 ? Color.FromArgb(0, 115, 70) : Color.DimGray;
                item.ToolTipText = "当前建议：" + h.AdviceTitle + "\r\n"
                    + "近端防守：" + (h.Support > 0 ? h.Support.ToString("F3") : "-") + "\r\n"
                    + "跌破处理：" + h.DownsideAction + "\r\n"
                    + "转强条件：" + h.StrengthCondition + "\r\n"
                    + "主要依据：" + h.MainBasis;
                _holds.Items.Add(item);
            }
            _holds.EndUpdate();
        }

        private void FillSignals(List<TapeRow> tape, Dictionary<string, Tdx7709.Snap> market)
        {
            _signals.BeginUpdate();
            _signals.Items.Clear();

            int shown = 0;
            // Sorts a copy so the monitor's tape is untouched. Newest signal bar first, and ties
            // are broken by the later detection time.
            List<TapeRow> sorted = new List<TapeRow>(tape == null ? new List<TapeRow>() : tape);
            sorted.Sort(delegate(TapeRow a, TapeRow b)
            {
                int byBarTime = b.SignalTime.CompareTo(a.SignalTime);
                return byBarTime != 0 ? byBarTime : b.ArrivedAt.CompareTo(a.ArrivedAt);
            });
            // At most 120 visible rows are shown. Rows past that are neither shown nor added to
            // _knownTape, so they cannot raise the unread count.
            for (int i = 0; i < sorted.Count && shown < 120; i++)
            {
                TapeRow r = sorted[i];
                if (!IsVisibleTodaySignal(r)) continue;

                // 未读：第一次填充只建立基线，不计数（否则一打开就是几百条"未读"）。
                string key = TapeKey(r);
                // HashSet.Add returns false for a key it already holds, so each signal counts as
                // unread at most once, however many refreshes show it.
                if (_firstTape) _knownTape.Add(key);
                else if (_knownTape.Add(key)) _unread++;

                ListViewItem item = new ListViewItem(SignalTimeText(r));
                item.SubItems.Add(NameCode(r.Name, r.Code));
                item.SubItems.Add(r.Period);
                item.SubItems.Add(Signal.KindName(r.Kind));
                item.SubItems.Add(r.Price.ToString("F3"));
                item.SubItems.Add(SignalPerformance(r, market));
                item.SubItems.Add(r.Detail ?? "");
                item.UseItemStyleForSubItems = false;
                item.SubItems[3].ForeColor = Signal.IsBuy(r.Kind) ? Color.FromArgb(190, 35, 35) : Color.FromArgb(0, 120, 70);
                item.ToolTipText = "信号时间 " + r.SignalTime.ToString("yyyy-MM-dd HH:mm") + "\r\n检测时间 " + r.ArrivedAt.ToString("yyyy-MM-dd HH:mm:ss");
                _signals.Items.Add(item);
                shown++;
            }
            // Cleared after any first call, even one with no rows. Whatever that first call shows
            // becomes the whole baseline.
            _firstTape = false;
            _signals.EndUpdate();
            UpdateUnread();
        }

        private void UpdateMetrics(List<BandPanel.HoldingSnapshot> holds, List<TapeRow> tape)
        {
            int needAction = 0, nearKey = 0, signalCount = 0;
            for (int i = 0; i < holds.Count; i++)
            {
                BandPanel.HoldingSnapshot h = holds[i];
                // 只统计当前“要我操作”的持仓：持有不该填满计数，否则看见的不是问题才是噪声。
                if (h.AdviceLevel == 3 || h.AdviceLevel == 2 || h.AdviceLevel == 1) needAction++;
                // 现价在近端支撑上方 0.8% 以内（或已跌破）算接近关键价。
                if (h.HasQuote && h.Support > 0 && h.Price <= h.Support * 1.008)
                    nearKey++;
            }
            // Counts every visible signal in the whole tape, not just the 120 rows the table
            // shows, so this count can be larger than the table.
            for (int i = 0; i < tape.Count; i++)
                if (IsVisibleTodaySignal(tape[i]))
                    signalCount++;

            _metricHold.Text = "待处理持仓  " + needAction;
            _metricSignal.Text = "今日新信号  " + signalCount;
            _metricKey.Text = "接近关键价  " + nearKey;
        }

        private void UpdateUnread()
        {
            _metricUnread.Text = "未读提醒  " + _unread + "（点击清零）";
        }

        private bool IsVisibleTodaySignal(TapeRow r)
        {
            // Keeps only non-suspicious signals whose bar falls on the local calendar day, and
            // whose period and kind the config currently shows.
            if (r == null || r.Suspicious) return false;
            return r.SignalTime.Date == DateTime.Now.Date
                && _cfg.IsPeriodShown(r.P)
                && _cfg.IsSignalShown(r.Kind);
        }

        /// <summary>信号所在 K 线的时刻：日/周线只显示日期，其余周期显示时分。</summary>
        private static string SignalTimeText(TapeRow r)
        {
            if (r == null) return "-";
            // Day and week bars carry no useful time of day, so they show the date. Intraday
            // periods show the bar's hour and minute.
            return r.P == Period.Day || r.P == Period.Week
                ? r.SignalTime.ToString("MM-dd")
                : r.SignalTime.ToString("HH:mm");
        }

        // ============================== 每日收盘报告 ==============================

        private void MaybeAutoReport()
        {
            DateTime now = DateTime.Now;
            // The checks run in order: feature switch, weekday, not before 15:05, then not already
            // done today according to the saved yyyyMMdd stamp.
            if (!_cfg.DailySummaryPush) return;
            if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday) return;
            if (now.TimeOfDay < new TimeSpan(15, 5, 0)) return;

            string sign = now.ToString("yyyyMMdd");
            if (_cfg.DailyReportLastDay == sign) return;

            // 等最后一轮全市场计算跑完再出报告：提早出会把"收盘"标成空，用户会误以为没数据。
            if (_mon != null && _mon.LastCycle.Date != now.Date && now.TimeOfDay < new TimeSpan(15, 15, 0))
                return;

            // Automatic reports always push. Today is recorded only once the report is built and
            // shown, so a failed build retries on the next round.
            GenerateReport(true, true);
        }

        private void GenerateReport(bool push, bool automatic)
        {
            // A second request while a build is running is dropped silently. The buttons stay
            // disabled until the posted delegate's finally runs.
            if (_reportBusy) return;
            _reportBusy = true;
            _btnReport.Enabled = false;
            _btnPushReport.Enabled = false;
            _reportStatus.Text = automatic ? "收盘后自动生成中..." : "正在生成...";

            // Holdings and tape are read here on the UI thread, and only these lists are handed to
            // the worker.
            List<BandPanel.HoldingSnapshot> holds = SafeHoldings();
            List<TapeRow> tape = SafeTape();
            Thread worker = new Thread(delegate()
            {
                DailyCloseReportResult r = null;
                try
                {
                    r = DailyCloseReport.Build(holds, tape, true);
                }
                catch (Exception ex)
                {
                    ErrLog.Note("TodayWatch.Report", ex);
                }
                try
                {
                    if (!_disposed && !IsDisposed)
                        BeginInvoke((Action)delegate
                        {
                            try
                            {
                                // A failed build leaves the previous report text and path in place
                                // and shows only the failure status.
                                if (r == null)
                                {
                                    _reportStatus.Text = "报告生成失败，请查看错误日志。";
                                    return;
                                }
                                _reportText.Text = r.Text;
                                _reportPath = r.SavedPath;
                                _reportStatus.Text = string.Format("已生成：信号 {0} · 建议变化 {1} · 关键价 {2} · 明日观察 {3}",
                                    r.SignalCount, r.AdviceChangeCount, r.KeyHitCount, r.WatchCount);
                                if (push && PushSink != null)
                                    PushSink("lanlero 每日收盘报告", r.Text);
                                if (automatic)
                                {
                                    // Saves the date of the moment the report finished, not the
                                    // date the check ran, then persists the config so a restart
                                    // does not repeat the report.
                                    _cfg.DailyReportLastDay = DateTime.Now.ToString("yyyyMMdd");
                                    _cfg.Save();
                                }
                            }
                            finally
                            {
                                _reportBusy = false;
                                _btnReport.Enabled = true;
                                _btnPushReport.Enabled = true;
                            }
                        });
                    else
                        _reportBusy = false;
                }
                catch
                {
                    _reportBusy = false;
                }
            }) { IsBackground = true, Name = "DailyCloseReport" };
            worker.Start();
        }

        private void LoadLatestReport()
        {
            DailyCloseReportResult r = DailyCloseReport.LoadLatest();
            // Fills the tab only when the saved report has text. Otherwise it shows the hint about
            // the 15:05 auto report and the generate button.
            if (!string.IsNullOrEmpty(r.Text))
            {
                _reportText.Text = r.Text;
                _reportPath = r.SavedPath;
                _reportStatus.Text = "已读取最近一份报告";
                return;
            }
            _reportText.Text = "收盘后 15:05 起会自动生成当日报告。\r\n\r\n也可随时点上方【生成 / 刷新报告】查看当前结果。";
        }

        private void OpenReportFile()
        {
            try
            {
                // Guards against reports that were never built or whose file has since gone. Any
                // error from opening the file is shown in the status label instead of being
                // thrown.
                if (string.IsNullOrEmpty(_reportPath) || !File.Exists(_reportPath))
                {
                    _reportStatus.Text = "还没有生成报告文件。";
                    return;
                }
                System.Diagnostics.Process.Start(_reportPath);
            }
            catch (Exception ex)
            {
                _reportStatus.Text = "打不开报告：" + ex.Message;
            }
        }

        // ============================== 数据取用 ==============================

        private List<BandPanel.HoldingSnapshot> SafeHoldings()
        {
            try
            {
                // Any exception from BandPanel turns into an empty list, so a failing holdings
                // source just shows an empty table and zero counts.
                return _band == null ? new List<BandPanel.HoldingSnapshot>() : _band.SnapshotRows();
            }
            catch { return new List<BandPanel.HoldingSnapshot>(); }
        }

        private static bool IsTradingTime(DateTime now)
        {
            if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday)
                return false;
            TimeSpan t = now.TimeOfDay;
            // Windows from 09:15 to 11:35 and from 12:55 to 15:05 on weekdays, boundaries
            // included. Only the fund-fetch throttle uses it.
            return (t >= new TimeSpan(9, 15, 0) && t <= new TimeSpan(11, 35, 0)) ||
                   (t >= new TimeSpan(12, 55, 0) && t <= new TimeSpan(15, 5, 0));
        }

        private static Tdx7709.Snap DecisionSnap(Quote q)
        {
            Tdx7709.Snap s = new Tdx7709.Snap();
            if (q == null) return s;
            s.Code = q.Code;
            s.Price = q.Price;
            s.PreClose = q.PreClose;
            s.Open = q.Open;
            s.High = q.High;
            s.Low = q.Low;
            s.Amount = q.Amount;
            s.ChangePct = q.ChangePct;
            s.Time = q.Time;
            // The Volume check below scales volume only when it looks like lots. For example,
            // Amount 1,000,000, Volume 100 and Price 100 give 10,000 per unit, which is above 500,
            // so the volume becomes 10,000.
            double volume = q.Volume;
            // 成交量可能以「手」计：成交额 / 成交量 远大于现价时，按手换算成股（乘 100）。
            if (volume > 0 && q.Amount > 0 && q.Price > 0)
            {
                double avgSharePerQuote = q.Amount / volume;
                if (avgSharePerQuote > q.Price * 5)
                    volume *= 100;
            }
            s.Volume = volume;
            // Outer and inner volumes are cut to whole numbers by the long casts.
            s.OutsideCount = (long)q.OutVol;
            s.InsideCount = (long)q.InVol;
            return s;
        }

        private List<TapeRow> SafeTape()
        {
            try
            {
                return _mon == null ? new List<TapeRow>() : _mon.TapeSnapshot();
            }
            catch { return new List<TapeRow>(); }
        }

        private Dictionary<string, string> KnownNames(List<BandPanel.HoldingSnapshot> holds)
        {
            // Case-insensitive keys. Watch-list names are added first and holding names overwrite
            // them. An exception while reading the watch list keeps whatever names were collected
            // before it.
            Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // 自选池 + 持仓里记下来的名称都认。
            try
            {
                foreach (WatchItem it in _cfg.Items)
                    if (it != null && !string.IsNullOrEmpty(it.Code) && !string.IsNullOrEmpty(it.Name))
                        m[it.Code] = it.Name;
            }
            catch { }
            for (int i = 0; i < holds.Count; i++)
                if (!string.IsNullOrEmpty(holds[i].Name)) m[holds[i].Code] = holds[i].Name;
            return m;
        }

        private static string SignalPerformance(TapeRow r, Dictionary<string, Tdx7709.Snap> market)
        {
            if (r == null || r.Price <= 0 || market == null) return "-";
            string code = NormalizeCode(r.Code);
            Tdx7709.Snap now;
            // Looks up the normalized code, for example a signal at 10.00 with a current price of
            // 10.50 gives "+5.00%". A missing snap, a non-positive price or a missing market gives
            // "-".
            if (!market.TryGetValue(code, out now) || now == null || now.Price <= 0) return "-";
            return ((now.Price / r.Price - 1.0) * 100.0).ToString("+0.00;-0.00;0.00") + "%";
        }

        private static int AdviceUrgency(int level)
        {
            // Maps advice levels to sort weight: 3 → 4, 2 → 3, 1 → 2, 4 → 1, and anything else →
            // 0. Higher weights sort first in FillHoldings.
            if (level == 3) return 4;
            if (level == 2) return 3;
            if (level == 1) return 2;
            if (level == 4) return 1;
            return 0;
        }

        private static string TapeKey(TapeRow r)
        {
            // Code, period, kind, bar minute and resonance together identify one signal. A change
            // in any of them counts as a new signal for the unread count.
            return r.Code + "|" + r.Period + "|" + r.Kind + "|" + r.SignalTime.ToString("yyyyMMddHHmm") + "|" + r.Resonance;
        }

        private static string NormalizeCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            string c = code.ToLowerInvariant();
            // Eight-character codes are taken as already prefixed. For example, "600000" becomes
            // "sh600000", "830000" becomes "bj830000" and "000001" becomes "sz000001". Other
            // lengths are only lowercased.
            if (c.Length == 8) return c;
            if (c.Length == 6)
            {
                if (c[0] == '6' || c[0] == '9') return "sh" + c;
                if (c[0] == '4' || c[0] == '8') return "bj" + c;
                return "sz" + c;
            }
            return c;
        }

        private static string NameCode(string name, string code)
        {
            string s = code ?? "";
            // Drops a two-character market prefix before display, so "sh600000" shows as "600000".
            // An empty name, or one equal to the code, shows the code alone.
            if (s.Length == 8) s = s.Substring(2);
            string n = string.IsNullOrEmpty(name) ? s : name;
            return n == s ? s : (n + " " + s);
        }

        // ============================== UI 小工具 ==============================

        private static Label LabelAt(Control parent, int left, int top, int width, int height,
                                     float size, FontStyle style, string text)
        {
            Label l = new Label();
            l.Left = left;
            l.Top = top;
            l.Width = width;
            l.Height = height;
            l.AutoSize = false;
            l.Font = new Font("Microsoft YaHei UI", size, style);
            l.Text = text;
            l.ForeColor = Color.FromArgb(45, 55, 70);
            parent.Controls.Add(l);
            return l;
        }

        private static Label MetricLabel(string text)
        {
            Label l = new Label();
            l.Dock = DockStyle.Fill;
            l.TextAlign = ContentAlignment.MiddleCenter;
            l.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
            l.Text = text;
            l.BorderStyle = BorderStyle.FixedSingle;
            l.Margin = new Padding(0, 0, 1, 0);
            l.ForeColor = Color.FromArgb(45, 65, 95);
            l.BackColor = Color.White;
            return l;
        }

        private static Panel SectionTitle(string text)
        {
            Panel p = new Panel();
            p.Dock = DockStyle.Top;
            p.Height = 30;
            p.BackColor = Color.FromArgb(242, 245, 249);
            Label l = new Label();
            l.Dock = DockStyle.Fill;
            l.TextAlign = ContentAlignment.MiddleLeft;
            l.Padding = new Padding(8, 0, 0, 0);
            l.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            l.ForeColor = Color.FromArgb(45, 65, 95);
            l.Text = text;
            p.Controls.Add(l);
            return p;
        }

        private static ListView MakeList()
        {
            ListView lv = new ListView();
            lv.Dock = DockStyle.Fill;
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.GridLines = true;
            lv.HideSelection = false;
            lv.ShowItemToolTips = true;
            Ui.DoubleBuffer(lv);
            return lv;
        }

        private static Button MakeButton(string text, int left, int top, int width)
        {
            Button b = new Button();
            b.Text = text;
            b.Left = left;
            b.Top = top;
            b.Width = width;
            b.Height = 28;
            return b;
        }

        protected override void Dispose(bool disposing)
        {
            // Set before anything else, so background threads that finish during disposal see it
            // and skip BeginInvoke.
            _disposed = true;
            _engine.StopLoading();
            if (disposing && _timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }
            base.Dispose(disposing);
        }
    }
}
