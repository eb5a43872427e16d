/*
 * Shows one instrument's bars for one period in a WinForms window: the bars are loaded on a
 * background thread, run through ChanEngine, and drawn by the nested ChartPanel with pens,
 * segments, pivots, buy/sell signals, MACD, moving averages, a chip histogram and fund-flow marks.
 * Each load takes a new value of _loadTicket, and every background stage and queued UI callback
 * compares against it, so a newer load, a stock switch or a close silently cancels older work.
 * Results reach the form only through BeginInvoke, where _bars, _result, _dayBars and the fund
 * fields are swapped together before the panel is invalidated. ChartPanel owns only view state and
 * reads everything else back through the form's Show* properties, Bars, Result and GetChip on each
 * paint. It keeps the window it last painted so that panning, wheel zoom, keys and hover can turn
 * a mouse x into a bar index. The chip, main-build and black-background toggles are saved to
 * AppConfig and pushed to every open chart window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using Timer = System.Windows.Forms.Timer;

namespace ChanAlert.App
{
    /// <summary>
    /// 缠论图表窗口。周期做成工具条按钮直接点，免得每次都得换下拉框。
    /// 标记：笔(蓝线)、中枢(橙框)、买卖点(小三角+标签)。
    /// </summary>
    public class ChartForm : Form
    {
        /// <summary>
        /// A private copy of the watch item made by CreateChartState; stock navigation replaces the
        /// whole object rather than editing the caller's state.
        /// </summary>
        StockState _st;
        AppConfig _cfg;
        private ChartPanel _panel;
        private ToolStrip _tool;
        private Label _info;
        private Label _mainBuildStatus;
        private Period _period;
        private ChanResult _result;
        private List<Bar> _bars;        // 当前 period 的 K 线数据 = 画的就是这个周期
        /// <summary>
        /// Set true just before each load thread starts, and cleared by a non-preview result
        /// (success or failure) or by NavigateStock. While it is true, a non-forced reload of the
        /// same period is ignored and count edits are skipped.
        /// </summary>
        private volatile bool _loading;
        /// <summary>
        /// Load generation counter. LoadPeriod, NavigateStock and OnFormClosed increment it, and
        /// every background stage and UI callback compares its captured value through
        /// IsCurrentLoad, dropping itself once the counter has moved on.
        /// </summary>
        private int _loadTicket;
        /// <summary>
        /// The period the current _bars really belong to. It lags _period while a different period
        /// is loading. _hasDataPeriod says whether any load has succeeded since the last stock
        /// switch.
        /// </summary>
        private Period _dataPeriod;
        private bool _hasDataPeriod;
        /// <summary>
        /// Float shares are looked up at most once per stock; NavigateStock clears this flag so the
        /// next stock queries the quote again.
        /// </summary>
        private bool _floatSharesLoaded;
        // 标记开关
        private ToolStripCheckBox _cbBi, _cbZs, _cbSig, _cbFx, _cbMacd, _cbDuan, _cbDuanSig;
        private ToolStripCheckBox _cbBiPivot, _cbDuanPivot;
        private ToolStripCheckBox _cbLeiBi, _cbLeiDuan, _cbChip, _cbBlack, _cbMainBuild;
        /// <summary>
        /// Set while ApplySharedChartOptions copies config values into the checkboxes. The
        /// CheckedChanged handlers then neither save the config again nor start a main-build
        /// refresh.
        /// </summary>
        private bool _syncingChartOptions;
        /// <summary>
        /// A WinForms timer, so it ticks on the UI thread and its handler may touch controls
        /// directly.
        /// </summary>
        private Timer _liveTimer;
        /// <summary>
        /// Created lazily, and only for A-share codes, in PollMainBuildFunds; disposed with the
        /// form.
        /// </summary>
        private ChartFundLoader _chartFunds;
        /// <summary>
        /// Fund inputs copied out of the loader's snapshot by ReadMainBuildData, or set by
        /// QueueMainBuildHistory and QueueMainBuildTickResult. MainBuildLayer.Build and
        /// UpdateMainBuildStatus read them.
        /// </summary>
        private IntradayFundFlow.Snapshot _mainBuildIntraday;
        private List<FundFlow.DayFlow> _mainBuildDailyFlows;
        private BigOrderStat _mainBuildTick;
        private string _mainBuildHistoryNotice = "";
        /// <summary>
        /// Chip results keyed by the index into whichever bar list GetChip queried. It is cleared
        /// whenever bars or day bars change, and emptied once it holds more than 300 entries.
        /// </summary>
        private Dictionary<int, Scan.ChipDist.Result> _chipCache = new Dictionary<int, Scan.ChipDist.Result>();
        private ToolStripCheckBox _cbMa;
        /// <summary>
        /// Estimated in the load thread from the A-share quote. It stays 0 when unknown and for
        /// other markets; chip calculation and the big-order threshold receive it as is.
        /// </summary>
        private double _floatShares;
        private List<Bar> _dayBars;   // 筹码只看"日线级"成本。当周期=日线，就用当前 Bars；其余周期额外补拉日线
        private List<Signal> _leiBi;    // 类二/类三买卖点（由笔级别缠论算）
        private List<Signal> _leiDuan;  // 段级别类二/类三
        private ToolStripCheckBox _cbUsColor;
        private ToolStripComboBox _cbCount;     // 图表根数
        List<MainBuildMark> _mainBuildMarks = new List<MainBuildMark>();
        /// <summary>
        /// A requested signal time that is not yet on screen. It is kept until the panel can find
        /// its bar, and QueueLoadResult retries it after each result arrives.
        /// </summary>
        private DateTime _signalFocus = DateTime.MinValue;
        /// <summary>
        /// Scrolls the panel to the bar at the given time. If the panel cannot place it yet (no
        /// result, or the time is not found), the request stays pending for the next loaded result.
        /// </summary>
        internal void FocusSignal(DateTime time)
        {
            _signalFocus = time;
            if (_panel != null && _result != null && time != DateTime.MinValue
                && _panel.FocusSignal(time))
                _signalFocus = DateTime.MinValue;
        }
        /// <summary>
        /// Set while the wheel handler writes the count box, so the box's TextChanged handler does
        /// not treat the change as a user edit that could trigger a reload.
        /// </summary>
        private bool _syncingCountText;
        private AiForm _ai;
        private Font _fToolBold, _fToolNorm;     // 缓存周期按钮字体
        /// <summary>
        /// Bar count asked for beyond the period default; 0 means Periods.DefaultLimit.
        /// OnCountChanged sets it, and a period button click clears it.
        /// </summary>
        private int _limitOverride;

        /// <summary>窗口销毁时停掉并释放 Timer、字体等资源。</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Each release is wrapped on its own, so a failure in one does not stop the rest
                // or the base disposal.
                try { if (_chartFunds != null) { _chartFunds.Dispose(); _chartFunds = null; } } catch { }
                try { if (_liveTimer != null) { _liveTimer.Stop(); _liveTimer.Dispose(); _liveTimer = null; } } catch { }
                // 从工具条移除的复选框没有 Owner，需要单独释放。
                if (_cbDuanPivot != null && _cbDuanPivot.Owner == null) _cbDuanPivot.Dispose();
                if (_cbLeiDuan != null && _cbLeiDuan.Owner == null) _cbLeiDuan.Dispose();
            }
            base.Dispose(disposing);
            // 字体等工具条项目释放完再释放（项目移除时还要用字体量字）
            if (disposing)
            {
                try { if (_fToolBold != null) { _fToolBold.Dispose(); _fToolBold = null; } } catch { }
                try { if (_fToolNorm != null) { _fToolNorm.Dispose(); _fToolNorm = null; } } catch { }
            }
        }

        // 当前实际取 K 线用的代码
        private string _activeDataCode = "";
        /// <summary>
        /// Ordered list of stocks with no repeated codes, used for up/down stock switching. It
        /// stays empty until SetNavigation gets a list that contains the current code.
        /// </summary>
        private readonly List<WatchItem> _navigation = new List<WatchItem>();

        /// <summary>
        /// Init copies only st.Item through CreateChartState, so later changes to the caller's
        /// StockState do not reach this chart.
        /// </summary>
        public ChartForm(StockState st, AppConfig cfg, Period? force)
        {
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            Init(st, cfg, force);
        }

        /// <summary>页面管理器使用的构造。</summary>
        public ChartForm(string code, string name, AppConfig cfg, Period? force = null)
        {
            UiKit.EscClose(this); UiKit.ClampToScreen(this);
            // Wraps the bare code and name in a temporary state; Init normalizes the code again
            // when it copies the item.
            var state = new StockState();
            state.Item = new WatchItem { Code = MarketData.Normalize(code), Name = name };
            Init(state, cfg, force);
        }

        /// <summary>
        /// The order matters. BuildUI must run before LoadPeriod, because LoadPeriod writes _info
        /// and walks _tool.Items to mark the active period button. The timer starts last, so its
        /// first tick finds the controls in place.
        /// </summary>
        private void Init(StockState st, AppConfig cfg, Period? force)
        {
            _st = CreateChartState(st.Item);
            _cfg = cfg;
            // With no forced period the chart opens on the daily period.
            _period = force ?? Period.Day;
            this.Text = string.Format("{0} {1} - 缠论结构图", ChartCodeForDisplay(), ChartNameForDisplay())
                        + (string.IsNullOrEmpty("") ? "" : " · ");
            Width = 1280; Height = 720;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Font = new Font("Microsoft YaHei UI", 9f);
            this.Icon = AppIcon.Create();
            BuildUI();
            // US stocks start with green-up/red-down colours. The lookup is wrapped so an
            // unrecognized code just keeps the default.
            try { if (Data.Instrument.KindOf(st.Item.Code) == MarketKind.USStock) _cbUsColor.Checked = true; } catch { }
            LoadPeriod(_period);

            _liveTimer = new Timer();
            _liveTimer.Interval = 15000;  // 15秒更新
            // Fund polling runs only while the window is visible. RefreshLiveChart makes its own
            // visibility, loading and trading-hours checks.
            _liveTimer.Tick += (s,e) => { if (Visible) PollMainBuildFunds(); RefreshLiveChart(); };
            _liveTimer.Start();
        }

        /// <summary>
        /// Creates the toolbar, the chart panel, the bottom info label and the top status label.
        /// Every checkbox's state is read later by ChartPanel through the Show* properties, not
        /// pushed into the panel.
        /// </summary>
        private void BuildUI()
        {
            _tool = new ToolStrip();
            _tool.GripStyle = ToolStripGripStyle.Hidden;
            // 周期按钮（点击即切换）
            foreach (Period p in new[]{Period.M1,Period.M5,Period.M15,Period.M30,Period.M60,Period.Day,Period.Week})
            {
                var b = new ToolStripButton(Periods.Name(p));
                // CheckOnClick is off because LoadPeriod sets the pressed state, so only the
                // period actually loading shows as pressed.
                b.Tag = p; b.CheckOnClick = false;
                b.Click += (s, e) => {
                    var self=(ToolStripButton)s;
                    // Picking a period by button drops any enlarged bar count, so the new period
                    // loads its default limit.
                    _limitOverride=0;
                    LoadPeriod((Period)self.Tag); };
                _tool.Items.Add(b);
            }
            _tool.Items.Add(new ToolStripSeparator());

            // ——— 标记开关 ———
            _cbBi   = new ToolStripCheckBox("笔", true);
            _cbBi.ToolTipText = "严格笔结构；画线端点贴合对应分型范围的原始K线影线。信号仍按结构规则确认。";
            {
            // The signal record button is added ahead of the marker checkboxes, so it sits right
            // after the period buttons.
            var btnSig=new ToolStripButton("信号记录"); btnSig.ForeColor=Color.FromArgb(0,88,168);
            btnSig.ToolTipText="查看拐点、首次识别时间、规则来源及参照中枢；候选不代表确认";
            btnSig.Click+=delegate{ShowSignalRecords();}; _tool.Items.Add(btnSig);
            _cbZs   = new ToolStripCheckBox("笔中枢", true);
            _cbZs.ToolTipText="黄色框是笔中枢，上下边为区间边界；区间很窄时看起来像一条横线";
            _cbSig  = new ToolStripCheckBox("笔买卖", true);
            _cbLeiBi= new ToolStripCheckBox("笔类2/3", true);
            _cbSig.ToolTipText = "笔结构参考信号；笔不直接等于某个时间周期。灰色空心为候选，尚未确认";
            _cbLeiBi.ToolTipText= "类二、类三是结构扩展信号，不是原文新增的买卖点类别";
            _cbFx   = new ToolStripCheckBox("分型", false);
            _cbMacd = new ToolStripCheckBox("MACD", true);
            _cbDuan = new ToolStripCheckBox("段", true);
            _cbDuanSig = new ToolStripCheckBox("段买卖", true);
            _cbLeiDuan= new ToolStripCheckBox("段类2/3", true);
            _cbDuan.ToolTipText   = "段：至少 3 笔构成的走势，比笔高一级（用特征序列分型划分）";
            _cbDuan.ToolTipText="段线确认后显示；尚未确认的段线、端点和延伸虚线暂不显示。";
            _cbDuanSig.ToolTipText="显示或隐藏段1/2/3买卖点及段类2/3；未满足编号条件的普通段顶底不显示。";
            _cbSig.ToolTipText = "按结构条件显示笔1/2/3类买卖点及背离；未归类的顶底默认隐藏。";
            _cbLeiBi.ToolTipText = "笔级别的【类二买 / 类二卖】：一买之后每一次不破前低的回调（第 1 次算二买，第 2 次及以后才是类二买）";
            _cbLeiDuan.ToolTipText = "由‘段买卖’统一控制的类二/类三标记（不再单独显示按钮）";
            _cbUsColor = new ToolStripCheckBox("美股K线", false);
            _cbUsColor.ToolTipText = "切换美股 K 线图的显示方式：勾上 = 涨用绿、跌用红（美股习惯）。打开美股图会自动勾上";
            // 筹码分布（成本分布）
            _cbChip = new ToolStripCheckBox("筹码", _cfg == null || _cfg.ChartShowChip);
            _cbChip.ToolTipText = "筹码分布（成本分布）：把历史成交量按价位堆起来，看所有人的持仓成本。\r\n"
                + "鼠标十字线停在哪根K线上，就显示那一天的筹码（能看主力一步步怎么换手的）";
            // 黑色背景:把 K 线图背景切成黑色（红绿蓝金的序列在黑底上更显眼）
            _cbBlack = new ToolStripCheckBox("黑色背景",   _cfg != null && _cfg.ChartBlackBackground);
            _cbBlack.ToolTipText = "切换K线画布背景。这个选择会记住，之后打开任何股票都沿用。";
            _cbMainBuild = new ToolStripCheckBox("主力建仓", _cfg == null || _cfg.ChartShowMainBuild);
            _cbMainBuild.ToolTipText = "显示主力建仓、资金流入/流出、抄底。日线保留最近交易日资金提示。\r\n"
                + "主力建仓按资金净流入、占比、低位和K线承接共同确认，不再要求反弹10%。\r\n"
                + "抄底按当前周期原公式确认后回标，顶部显示确认状态。\r\n"
                + "分钟资金按区间累计值之差计算，图上显示最近三根对应K线；\r\n"
                + "日线看日净额，周线按日净额汇总。优先用东财大单+超大单；\r\n"
                + "资金数据失败或滞后时，改用大单主动买卖估算，小单不参与判断。\r\n"
                + "美股没有同口径账户资金流，改用本周期成交量+收盘位置估算，标签会注明“量价”。";
            // 均线:M5/M10/M20/M108 叠在 K 线上。M5×M108 金叉是"5+108"选股那两条;M20 是 N 字股票尾盘低吸看的趋势线。
            _cbMa = new ToolStripCheckBox("均线", true);
            _cbMa.ToolTipText = "均线 M5 / M10 / M20 / M108 叠在K线上。\r\nM5×M108 = 5+108选股那两条金叉线；M20 = N字股尾盘低吸看的趋势线。\r\n左上角显示每条线的最新值。勾掉 = 全部隐藏。";

            // Only these checkboxes go on the toolbar here. _cbLeiDuan is created but not listed,
            // and ShowLeiDuan follows _cbDuanSig instead of it.
            foreach (var x in new[]{_cbBi,_cbZs,_cbSig,_cbLeiBi,_cbFx,_cbMacd,_cbDuan,_cbDuanSig,_cbChip,_cbMainBuild,_cbBlack,_cbUsColor,_cbMa})
            {
                // Every toggle only repaints; OnPaint reads the current states.
                x.CheckedChanged += delegate { _panel.Invalidate(); };
                _tool.Items.Add(x);
            }
            // Must come after the loop, because it inserts the pen-pivot box right after _cbLeiBi,
            // which must already be on the toolbar.
            AddPivotOptions();
            // These three settings are shared across windows, so changing them saves the config
            // and re-syncs all chart windows. The other toggles stay local to this form.
            _cbChip.CheckedChanged += delegate { SaveSharedChartOptions(); };
            _cbMainBuild.CheckedChanged += delegate
            {
                SaveSharedChartOptions();
                UpdateMainBuildStatus();
                // Turning main-build on by hand (not during a sync) rebuilds the marks at once
                // instead of waiting for the next timer tick.
                if (!_syncingChartOptions && _cbMainBuild.Checked) StartMainBuildRefresh();
            };
            _cbBlack.CheckedChanged += delegate { SaveSharedChartOptions(); };
            }
            _tool.Items.Add(new ToolStripSeparator());
            _tool.Items.Add(new ToolStripLabel("显示根数"));
            // The default text 150 matches the fallback VisibleCount returns for empty or bad
            // input.
            _cbCount = new ToolStripComboBox();
            _cbCount.Items.AddRange(new object[]{"100","150","200","300","500","800","全部"});
            _cbCount.Text = "150"; _cbCount.Width = 70;
            // The box is editable, so choosing an item, closing the list, typing and pressing
            // Enter are all routed to OnCountChanged.
            _cbCount.SelectedIndexChanged += delegate { OnCountChanged(); };
            _cbCount.DropDownClosed += delegate { OnCountChanged(); };
            _cbCount.TextChanged += delegate { OnCountChanged(); };
            _cbCount.KeyDown += delegate(object s,KeyEventArgs e){ if(e.KeyCode==Keys.Return){OnCountChanged();e.SuppressKeyPress=true;} };
            _cbCount.ToolTipText = "把鼠标放在K线图上，滚轮向上放大、向下缩小。\r\n缩放会固定鼠标下的那根K线，不再整张图跳位。\r\n这里的根数仅作备用，也可直接输入数字。";
            _tool.Items.Add(_cbCount);

            // Clears the market data cache and forces a reload of the current period even while a
            // load is running.
            var btnReload = new ToolStripButton("重新加载"); btnReload.Click += delegate { ForceReload(); };
            _tool.Items.Add(btnReload);

            _tool.Items.Add(new ToolStripSeparator());
            // Opens or reuses the AI window for the current period; OpenAi refuses while the
            // period has no data.
            var btnAi=new ToolStripButton("一键AI缠论分析");
            btnAi.Font=new Font(_tool.Font, FontStyle.Bold); btnAi.ForeColor=Color.FromArgb(0,88,168);
            btnAi.ToolTipText="按【当前周期】现算一遍：重新取最新K线 → 重跑缠论 → 把结构和数字讲成白话";
            btnAi.Click+=delegate{OpenAi();};
            _tool.Items.Add(btnAi);

            // The panel keeps a back reference to this form for bars, result, toggles and chip
            // lookups.
            _panel = new ChartPanel { Dock = DockStyle.Fill, Owner = this };
            _info = new Label { Dock = DockStyle.Bottom, Height = 44, BackColor = Color.FromArgb(248, 248, 250), BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(6, 3, 6, 3) };
            // The status label is docked at the top. SizeMainBuildStatus resizes it to its wrapped
            // text whenever its size, text or font changes.
            _mainBuildStatus = new Label { Dock = DockStyle.Top, Padding = new Padding(6,4,6,4), BorderStyle=BorderStyle.FixedSingle };
            _mainBuildStatus.Text = "正在读取当前周期建仓、抄底与资金状态...";
            _mainBuildStatus.SizeChanged += delegate { SizeMainBuildStatus(); };
            _mainBuildStatus.TextChanged += delegate { SizeMainBuildStatus(); };
            _mainBuildStatus.FontChanged += delegate { SizeMainBuildStatus(); };
            // BringToFront puts the fill-docked panel at the front of the z-order, so it takes
            // only the space left over by the toolbar and the two labels.
            Controls.Add(_panel); Controls.Add(_info); Controls.Add(_mainBuildStatus); Controls.Add(_tool); _panel.BringToFront();
            ApplyChartColors();
            UpdateMainBuildStatus();
        }

        /// <summary>
        /// Opens a modeless list of signal and pivot records for the result shown at click time.
        /// That result is captured, so later reloads do not change the list, except through the
        /// pending-history refresh below.
        /// </summary>
        void ShowSignalRecords()
        {
            // Returns quietly while no result has loaded.
            var r=_result; if(r==null)return;
            var f=new Form{Text=ChartNameForDisplay()+" · "+r.PeriodName+" · 缠论信号记录",
                           Size=new Size(960,540),StartPosition=FormStartPosition.CenterParent,Font=Font};
            UiKit.EscClose(f); UiKit.ClampToScreen(f);
            var note=new Label{Dock=DockStyle.Top,Height=72,Padding=new Padding(8),
                Text="只用当时已有行情计算。图上标拐点，确认时间另列。\r\n"
                   +"以下按已收K线逐根回放，不代表当时已收到推送；实际提醒请看监控流水。曾触发不等于目前仍成立。"};
            // A non-empty SegmentDisplaySource replaces the first note paragraph with the wording
            // for externally supplied segment marks.
            if (r.SegmentDisplaySource.Length>0)
                note.Text="段标记按DLL配套公式显示，历史端点可能回溯调整。拐点日期与首次识别时间分开。\r\n"
                     + "首次识别由当时已有K线逐根核对，不是实际推送记录；曾触发不等于目前仍成立。";
            note.Text+="\r\n笔/段是结构层次，不直接等于日线/分钟级别；候选未确认，扩展点非原文标准点。MACD面积比不是成功率。";
            // The unified wick model widens the note by one line and adds its own paragraph.
            if (r.UnifiedWickModel)
            {
                note.Height += 20;
                note.Text+="\r\n段仅显示已分类信号，不补普通段顶底；笔顶底仍可单独查看。候选尚未确认，可能变化。";
            }
            var lv=new ListView{Dock=DockStyle.Fill,View=View.Details,
                FullRowSelect=true,GridLines=true,ShowItemToolTips=true};
            lv.Columns.Add("信号",190); lv.Columns.Add("图上位置",140); lv.Columns.Add("首次识别K线",140); lv.Columns.Add("拐点价",85);
            lv.Columns.Add("识别时收盘价",95); lv.Columns.Add("当前状态",r.UnifiedWickModel?235:110);
            lv.Columns.Add("规则来源",100); lv.Columns.Add("参照中枢/前点",245); lv.Columns.Add("依据",420);
            // Daily and weekly periods show dates only; intraday periods show month-day and time.
            string fmt=_period==Period.Day||_period==Period.Week?"yyyy-MM-dd":"MM-dd HH:mm";
            PopulateSignalRecords(lv,r,fmt);
            // Pivot records are appended after the signal rows, using the pivot toggles as they
            // are when the dialog opens.
            AppendPivotRecords(lv,r,fmt,ShowBiPivots,ShowDuanPivots);
            // While segment history is still being filled, a 250 ms timer polls _result. It
            // refills the list once the same code and period no longer report pending. If the
            // chart has switched to another code or period, it shows a notice and stops.
            if(r.SegmentHistoryPending){
                var readyText = note.Text;
                note.Height += 20;
                note.Text="历史记录补充中，完成后自动显示。\r\n"+readyText;
                var refresh=new Timer{Interval=250};
                refresh.Tick+=delegate{
                    if(_result==null||_result.Code!=r.Code||_result.PeriodName!=r.PeriodName){
                        note.Text="已切换图表，请重新打开记录查看最新结果。\r\n"+readyText;refresh.Stop();return;
                    }
                    if(_result.SegmentHistoryPending)return;
                    PopulateSignalRecords(lv,_result,fmt);AppendPivotRecords(lv,_result,fmt,ShowBiPivots,ShowDuanPivots);
                    note.Text=readyText;refresh.Stop();
                };
                // The timer is disposed with the dialog, so it cannot fire into a closed window.
                f.Disposed+=delegate{refresh.Dispose();};
                refresh.Start();
            }
            f.Controls.Add(lv);f.Controls.Add(note);f.Show(this);
        }
        /// <summary>
        /// Fills the list from the persisted SignalHistory plus any current provisional or
        /// time-pending signals. The formal set holds the identity of every signal the current
        /// result still produces, so a history row can be marked as still held or as once
        /// triggered.
        /// </summary>
        static void PopulateSignalRecords(ListView lv,ChanResult r,string fmt){
            lv.BeginUpdate();lv.Items.Clear();
            var formal=new HashSet<string>();
            // Current signals come from the result, its observations, and the extra pen-level and
            // segment-level signals from LeiSig.
            var all=r.AllSignals(0);all.AddRange(r.SignalObservations);
            all.AddRange(LeiSig.CalcAll(r,false,r.Code,r.PeriodName));
            all.AddRange(LeiSig.CalcAll(r,true,r.Code,r.PeriodName));
            foreach(var item in all)formal.Add(ChanSignalTimeline.Identity(item));
            var rows=new List<Signal>(r.SignalHistory);
            // Confirmed current signals are not added as rows themselves; only provisional or
            // time-pending ones join the history rows.
            foreach(var item in all) if(item.IsProvisional||item.HistoryTimePending)rows.Add(item);
            // Sorts newest event time first.
            rows.Sort((a,b)=>b.EventTime.CompareTo(a.EventTime));
            foreach(var s in rows){
                var i=new ListViewItem(ChartSignalPresentation.Caption(r,s,false));i.SubItems.Add(s.Time.ToString(fmt));
                // The first-detection column shows a pending marker, an unconfirmed marker, or the
                // confirmation time, in that order of precedence.
                i.SubItems.Add(s.HistoryTimePending?"时间补充中":s.IsProvisional?"未确认":s.ConfirmedAt.ToString(fmt));
                i.SubItems.Add(s.Price.ToString("F3"));i.SubItems.Add(s.IsProvisional||s.HistoryTimePending?"—":s.ConfirmationPrice.ToString("F3"));
                // A stored reason is looked up only for rows with a recorded time, or for every
                // row when the unified wick model is on; otherwise the status falls through to the
                // later checks.
                var persisted=s.RecordedAt==DateTime.MinValue&&!r.UnifiedWickModel?"":SignalCellView.HistoryReason(r,s);
                // Status precedence: awaiting structure confirmation, then intraday observation
                // for provisional rows, then the stored reason, then retained if the identity is
                // still in the formal set, else once triggered.
                i.SubItems.Add(s.RequiresStructureConfirmation?"待结构确认":s.IsProvisional?"盘中观察":
                               persisted.Length>0?persisted:formal.Contains(ChanSignalTimeline.Identity(s))?"结构保留":"曾触发");
                i.SubItems.Add(ChartSignalPresentation.Source(r,s));
                i.SubItems.Add(ChartSignalPresentation.Reference(r,s));i.SubItems.Add(s.Detail);
                i.ToolTipText=s.Detail+(persisted.Length==0?"":"\r\n当前状态："+persisted);lv.Items.Add(i);
            }
            lv.EndUpdate();
        }
        /// <summary>
        /// Adds pen pivots (segment=false) and then segment pivots (segment=true). Each group
        /// passes its own visibility flag to ChartPivotLabel.ForDisplay, which decides what comes
        /// back.
        /// </summary>
        static void AppendPivotRecords(ListView lv,ChanResult r,string fmt,bool pen,bool duan){
            foreach(var segment in new[]{false,true})foreach(var p in ChartPivotLabel.ForDisplay(r,segment,segment?duan:pen)){
                var i=new ListViewItem(p.Text);i.SubItems.Add(p.Time.ToString(fmt));
                i.SubItems.Add(p.Candidate?"未确认":"—");i.SubItems.Add(p.Price.ToString("F3"));i.SubItems.Add("—");
                i.SubItems.Add(p.Candidate?"端点待确认":p.LeftEdge?"数据内起点":"顶底结构参考");
                i.SubItems.Add("顶底标记（非123信号）");i.SubItems.Add(segment?"段端点":"笔端点");
                i.SubItems.Add(p.Reason);i.ToolTipText=p.Reason;lv.Items.Add(i);
            }
        }
        /// <summary>
        /// Adds the pen top/bottom toggle and wires the segment-signal tooltip refresh. Both pivot
        /// boxes start off.
        /// </summary>
        void AddPivotOptions(){
            _cbBiPivot=new ToolStripCheckBox("笔顶底",false);_cbDuanPivot=new ToolStripCheckBox("段顶底",false);
            _cbBiPivot.ToolTipText="显示未归类为买卖信号的笔顶底参考，默认关闭；不会变成1/2/3类信号。";
            _cbDuanPivot.ToolTipText="显示未归类为买卖信号的段顶底参考，默认关闭；不会变成1/2/3类信号。";
            _cbBiPivot.CheckedChanged+=delegate{if(_panel!=null)_panel.Invalidate();};
            _cbDuanPivot.CheckedChanged+=delegate{if(_panel!=null)_panel.Invalidate();};
            // Places the pen-pivot box right after the pen class-2/3 box.
            _tool.Items.Insert(_tool.Items.IndexOf(_cbLeiBi)+1,_cbBiPivot);
            // Makes sure neither box is on the toolbar. Dispose relies on their null Owner to
            // release them itself.
            _tool.Items.Remove(_cbLeiDuan);_tool.Items.Remove(_cbDuanPivot);
            // Toggling segment signals rewrites this box's own tooltip, so the shown/hidden
            // wording stays current.
            _cbDuanSig.CheckedChanged+=delegate{UpdateSegmentDisplayHint();};
            UpdateSegmentDisplayHint();
        }

        /// <summary>
        /// Rebuilds the segment-signal tooltip with the counts of confirmed and candidate segment
        /// labels in the current result, leaving out top and bottom divergence kinds. UpdateInfo
        /// calls it after every load, so the counts follow the data.
        /// </summary>
        void UpdateSegmentDisplayHint()
        {
            if(_cbDuanSig==null)return;
            string text=ShowDuanSig?"段买卖：显示。":"段买卖：隐藏。";
            var result=_result;
            if(result==null)text+="\r\n等待K线数据。";
            else {
                int formal=0,candidate=0;
                // All three display flags are forced on here, so the counts reflect what the
                // result holds whatever the toggles say.
                foreach(var label in SegmentSignalLabel.ForDisplay(result,true,true,true))
                    if(label.Value.Kind!=Core.SignalKind.TopDiv&&label.Value.Kind!=Core.SignalKind.BottomDiv)
                    { if(ChartSignalPresentation.Candidate(label.Value))candidate++;else formal++; }
                text+=string.Format("\r\n已加载数据：已确认买卖 {0} 处（含已记录），候选 {1} 处。",formal,candidate);
                if(formal==0&&candidate==0)text+="\r\n当前未识别到段123或类买卖点。";
            }
            _cbDuanSig.ToolTipText=text+"\r\n统一控制段123、类2/3及背驰；不补普通段顶底标记。";
        }

        /// <summary>
        /// Writes the three shared toggles to AppConfig and then re-applies them to every open
        /// ChartForm, this one included.
        /// </summary>
        private void SaveSharedChartOptions()
        {
            // Returns while a sync is in progress, so the checkbox changes made by
            // ApplySharedChartOptions do not loop back into another save.
            if (_syncingChartOptions || _cfg == null) return;
            _cfg.ChartShowChip       = _cbChip != null && _cbChip.Checked;
            _cfg.ChartShowMainBuild = _cbMainBuild != null && _cbMainBuild.Checked;
            _cfg.ChartBlackBackground = _cbBlack != null && _cbBlack.Checked;
            _cfg.Save();

            var forms = new List<ChartForm>();
            // Open chart windows are collected first and updated afterwards.
            for (int i = 0; i < Application.OpenForms.Count; i++)
            {
                var form = Application.OpenForms[i] as ChartForm;
                if (form != null) forms.Add(form);
            }
            // Each target form sets its own sync flag while updating, so its CheckedChanged
            // handlers return early instead of saving again.
            for (int i = 0; i < forms.Count; i++) forms[i].ApplySharedChartOptions();
        }

        /// <summary>
        /// Copies the config values into the shared checkboxes with the sync flag set, then
        /// refreshes the colours.
        /// </summary>
        private void ApplySharedChartOptions()
        {
            if (_cfg == null) return;
            _syncingChartOptions = true;
            try
            {
                if (_cbChip != null) _cbChip.Checked = _cfg.ChartShowChip;
                if (_cbMainBuild != null) _cbMainBuild.Checked = _cfg.ChartShowMainBuild;
                if (_cbBlack != null) _cbBlack.Checked = _cfg.ChartBlackBackground;
            }
            finally { _syncingChartOptions = false; }
            // Colours are reapplied after the flag is cleared, because the black-background state
            // may have just changed.
            ApplyChartColors();
        }

        /// <summary>
        /// Sets only the panel and label backgrounds and text colours. OnPaint picks its own grid,
        /// text and label colours from ShowBlackBackground.
        /// </summary>
        private void ApplyChartColors()
        {
            bool dark = _cbBlack != null && _cbBlack.Checked;
            if (_panel != null)
            {
                _panel.BackColor = dark
                    ? Color.FromArgb(12,14,18)
                    : Color.White;
                _panel.Invalidate();
            }
            if (_info != null)
            {
                _info.BackColor = dark
                    ? Color.FromArgb(25,28,34)
                    : Color.FromArgb(248,248,250);
                _info.ForeColor = dark ? Color.FromArgb(225,228,234) : SystemColors.ControlText;
            }
            if (_mainBuildStatus != null)
            {
                _mainBuildStatus.BackColor = dark
                    ? Color.FromArgb(25,28,34)
                    : Color.FromArgb(248,248,250);
                _mainBuildStatus.ForeColor = dark ? Color.FromArgb(225,228,234) : SystemColors.ControlText;
            }
        }

        // ---- 只读属性，给 AiForm 用 ----
        /// <summary>当前图表正在显示的周期。AI 分析固定按它算。</summary>
        public Period CurrentPeriod { get { return _period; } }
        /// <summary>当前周期的缠论结果（可能还在算中，此时为 null）</summary>
        public ChanResult Result { get { return _result; } }
        /// <summary>当前周期的原始 K 线——AI 喂给模型的【原始 K 线】用的就是这个</summary>
        public List<Bar> Bars { get { return _bars; } }
        /// <summary>
        /// True from the start of a load until its final result is applied; OnPaint shows the
        /// loading text instead of "no data" while it holds.
        /// </summary>
        public bool IsLoading { get { return _loading; } }

        // 标记显隐（给 ChartPanel 用）
        public bool ShowBi    { get { return _cbBi.Checked; } }
        public bool ShowZs    { get { return _cbZs.Checked; } }
        public bool ShowSig   { get { return _cbSig.Checked; } }
        public bool ShowFx    { get { return _cbFx.Checked; } }
        public bool ShowMacd  { get { return _cbMacd.Checked; } }
        public bool ShowDuan    { get { return _cbDuan.Checked; } }     // 段（更高级别走势）是否显示
        public bool ShowDuanSig { get { return _cbDuanSig.Checked; } }  // 段级别买卖点(1/2/3)是否显示
        public bool ShowBiPivots { get { return _cbBiPivot != null && _cbBiPivot.Checked; } }
        /// <summary>
        /// Always false, so OnPaint never draws segment pivot labels and the signal records pass
        /// false for them, whatever _cbDuanPivot holds.
        /// </summary>
        public bool ShowDuanPivots { get { return false; } }
        public bool ShowLeiBi   { get { return _cbLeiBi != null && _cbLeiBi.Checked; } }      // 笔级别 类2/类3 买卖点
        /// <summary>
        /// Segment class-2/3 marks share the segment-signal toggle.
        /// </summary>
        public bool ShowLeiDuan { get { return ShowDuanSig; } }  // 段级别 类2/类3 由统一按钮控制
        public bool ShowChip    { get { return _cbChip != null && _cbChip.Checked; } }        // 筹码分布
        public bool ShowMainBuild { get { return _cbMainBuild != null && _cbMainBuild.Checked; } }
        public bool ShowBlackBackground { get { return _cbBlack != null && _cbBlack.Checked; } }
        public bool ShowMa      { get { return _cbMa != null && _cbMa.Checked; } }            // N 字趋势过滤用的均线（M5/M10/M20/M108）
        public double FloatShares { get { return _floatShares; } }   // 当前股的流通股数(0=未知)，筹码分布按它算换手率
        public List<Signal> LeiBi  { get { return _leiBi; } }       // 笔级别 类2/类3
        public List<Signal> LeiDuan{ get { return _leiDuan; } }     // 段级别 类2/类3
        public List<MainBuildMark> MainBuildMarks { get { return _mainBuildMarks; } }
        public bool ShowUsColor { get { return _cbUsColor.Checked; } }

        // 可见 K 线根数：从输入框读（空=默认150，"全部"=全部）
        public int VisibleCount
        {
            get
            {
                if (_cbCount.Text == "全部") return int.MaxValue;
                int n;
                var t = _cbCount.Text == null ? "" : _cbCount.Text.Replace(",", "").Replace(" ", "").Trim();
                if (int.TryParse(t, out n) && n > 0) { if (n > 5000) n = 5000; return n; }
                return 150;
            }
        }
        /// <summary>
        /// Returns the view to the latest bars, then either redraws or reloads. It reloads only
        /// when the requested count is finite and exceeds both the bars held and the period
        /// default. Say 300 bars are held and the default is 300: asking for 500 reloads with limit
        /// 500, while asking for 200 just redraws.
        /// </summary>
        private void OnCountChanged()
        {
            try
            {
                if (_cbCount == null || _panel == null) return;
                // Wheel zoom writes the box with this guard set; that is not a user request and
                // must not reload.
                if (_syncingCountText)
                    return;
                // Ignored while loading; the next count change after the load completes is acted
                // on.
                if (_loading) return;
                _panel.ResetViewToLatest();
                int want = VisibleCount;
                int have = _bars == null ? 0 : _bars.Count;
                int defLim = Periods.DefaultLimit(_period);
                // int.MaxValue never triggers a reload, so the all option shows only what is
                // already loaded.
                if (want != int.MaxValue && want > have && want > defLim)
                {
                    // K 线不够显示：按要求的根数重新加载更多历史
                    _limitOverride = want;
                    LoadPeriod(_period, true);
                }
                else
                {
                    _panel.Invalidate();
                    UpdateInfo();
                }
            }
            catch (Exception ex) { ErrLog.Note("ChartForm.OnCountChanged", ex); }
        }

        /// <summary>
        /// Shows the wheel-chosen count in the box without triggering a reload, then refreshes the
        /// info text so its drawn-count note updates.
        /// </summary>
        private void SetVisibleCountFromWheel(int count)
        {
            if (_cbCount == null) return;
            _syncingCountText = true;
            try { _cbCount.Text = count.ToString(); }
            finally { _syncingCountText = false; }
            UpdateInfo();
        }

        /// <summary>
        /// Bumping the ticket makes any load thread or queued UI callback see itself as stale and
        /// return. The timer and the AI window are stopped as well.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            System.Threading.Interlocked.Increment(ref _loadTicket);
            try { if (_liveTimer != null) _liveTimer.Stop(); } catch { }
            try { if (_ai != null && !_ai.IsDisposed) { _ai.Close(); _ai = null; } } catch { }
            base.OnFormClosed(e);
        }

        void ForceReload()
        {
            MarketData.ClearCache();
            LoadPeriod(_period, true);
        }

        /// <summary>实时刷新：交易时段内定时拉最新数据重算</summary>
        private void RefreshLiveChart()
        {
            // Skips hidden, disposing or busy windows, so timer ticks never stack loads on top of
            // each other.
            if (!Visible || _loading || IsDisposed || Disposing) return;
            var kind = Instrument.KindOf(_st.Item.Code);
            switch (kind)
            {
                case MarketKind.AShare:
                {
                    var now = DateTime.Now;
                    // A-share refreshes run on weekdays within 9:15–11:35 and 12:55–15:05 local
                    // time. Only A-share and US codes refresh at all.
                    if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday) return;
                    var t = now.TimeOfDay;
                    bool morning = t >= new TimeSpan(9,15,0) && t <= new TimeSpan(11,35,0);
                    bool afternoon = t >= new TimeSpan(12,55,0) && t <= new TimeSpan(15,5,0);
                    if (!(morning || afternoon)) return;
                    // The cache entry is invalidated under the same limit LoadPeriod will request.
                    // The quiet reload then keeps the current chart and info text until the new
                    // result arrives.
                    int rlim = _limitOverride > 0 ? _limitOverride : Periods.DefaultLimit(_period);
                    MarketData.InvalidateKline(_st.Item.Code, _period, rlim);
                    LoadPeriod(_period, true, true);
                }
                    break;
                case MarketKind.USStock:
                    // US refreshes follow IsUsRegularSession and the same
                    // invalidate-then-quiet-reload steps.
                    if (!IsUsRegularSession(DateTime.Now)) return;
                    int limit = _limitOverride > 0 ? _limitOverride : Periods.DefaultLimit(_period);
                    MarketData.InvalidateKline(_st.Item.Code, _period, limit);
                    LoadPeriod(_period, true, true);
                    break;
            }
        }

        /// <summary>
        /// Converts local time to US Eastern and accepts weekdays from 9:25 to 16:05 Eastern. If
        /// the Windows zone lookup or conversion throws, it falls back to local time shifted back
        /// 12 hours.
        /// </summary>
        private static bool IsUsRegularSession(DateTime localNow)
        {
            DateTime eastern = localNow;
            try
            {
                TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
                eastern = TimeZoneInfo.ConvertTime(localNow, TimeZoneInfo.Local, tz);
            }
            catch { eastern = localNow.AddHours(-12.0); }
            if (eastern.DayOfWeek == DayOfWeek.Saturday || eastern.DayOfWeek == DayOfWeek.Sunday)
                return false;
            TimeSpan t = eastern.TimeOfDay;
            return t >= new TimeSpan(9, 25, 0) && t <= new TimeSpan(16, 5, 0);
        }

        /// <summary>
        /// Refuses while this period has no data. Otherwise it creates the AI window once, or
        /// retargets the existing one to the current period and reruns its analysis.
        /// </summary>
        void OpenAi()
        {
            try
            {
                if (_result == null || _bars == null)
                {
                    MessageBox.Show(this, "这个周期还没加载出数据，等图出来再点。\r\n如果图上一直显示【加载失败】，那是数据源的问题，先点【重新加载】。",
                        "天枢量化", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (_ai == null || _ai.IsDisposed)
                {
                    _ai = new AiForm(_st.Item.Code, _st.Item.Name, _cfg, _period);
                    _ai.Show(this);
                }
                else
                {
                    _ai.SetPeriod(_period); _ai.Activate();
                    _ai.Analyze();
                }
            }
            catch (Exception ex)
            {
                ErrLog.Note("ChartForm.OpenAi", ex);
                MessageBox.Show(this, "打不开分析面板：" + ex.Message, "天枢量化", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// CompareExchange with an equal value and comparand works as an atomic read of the ticket.
        /// </summary>
        bool IsCurrentLoad(int ticket){return ticket==System.Threading.Interlocked.CompareExchange(ref _loadTicket,0,0);}
        /// <summary>
        /// Also requires that _result is still the very object the caller computed, read atomically
        /// the same way.
        /// </summary>
        private bool IsCurrentHistoryLoad(int ticket,ChanResult expected){
            return IsCurrentLoad(ticket)&&ReferenceEquals(System.Threading.Interlocked.CompareExchange(ref _result,(ChanResult)null,(ChanResult)null),expected);
        }
        void StartSignalHistory(int ticket,ChanResult shown){ }

        /// <summary>算出缠论结果；缓存预览和正式加载都在后台线程调用。</summary>
        ChanResult ComputeChart(List<Bar> bars, Period p, string code, out string err)
        {
            // Returns null with a message when bars are missing (taking MarketData.LastError),
            // when fewer than 3 bars arrived, or when the engine throws.
            err = "";
            if (bars == null) { err = MarketData.LastError; return null; }
            if (bars.Count < 3) { err = "只取到 " + bars.Count + " 根K线"; return null; }
            try
            {
                var eng = new ChanEngine();
                // The engine uses the monitor chart config built from the app config.
                eng.Cfg = _cfg.ToMonitorChartConfig();
                var res = eng.Compute(bars, code, Periods.Name(p));
                // The formal window is the count of bars ChanMonitor selects for formal signals at
                // the current time; it goes to the timeline attach step together with the engine
                // config.
                int formalWindow = ChanMonitor.BarsForFormalSignals(bars, p, DateTime.Now, code).Count;
                ChanSignalTimeline.Attach(res, eng.Cfg, formalWindow);
                // Journal data for this period is attached to the result before it is returned, on
                // the background thread.
                SignalJournal.Attach(_cfg, p, res);
                return res;
            }
            catch (Exception ex) { err = ex.Message; return null; }
        }

        /// <summary>把计算结果贴到界面——受 _loadTicket 把关</summary>
        void QueueLoadResult(int ticket, Period p, List<Bar> bars, ChanResult r,
                             List<Bar> dayBars, double floatShares, bool setFloatShares,
                             string err, bool preview)
        {
            // Runs on the UI thread; all field writes for a result happen inside this action.
            Action apply = () =>
            {
                // Drops itself if a newer load, a stock switch or a close has bumped the ticket
                // since the thread started.
                if (!IsCurrentLoad(ticket) || IsDisposed || Disposing) return;
                if (r == null)
                {
                    if (preview) return;   // 预加载失败别动界面，下面还会有正式的
                    _loading = false;
                    // On failure, an existing chart for the same period stays up with a
                    // refresh-failed note. Otherwise bars, result and day bars are cleared and a
                    // load-failed message is shown.
                    if (_hasDataPeriod && _dataPeriod == p && _bars != null && _result != null)
                        _info.Text = "实时更新失败：" + (err.Length > 0 ? err : "无数据") + "（当前继续显示本地缓存）";
                    else
                    {
                        _bars = null;
                        _result = null;
                        _dayBars = null;
                        _info.Text = "加载失败：" + (err.Length > 0 ? err : "无数据");
                    }
                    _panel.Invalidate();
                    return;
                }
                // LoadPeriod passes false for both preview and final results; float shares arrive
                // later through its chip-input update instead.
                if (setFloatShares) { _floatShares = floatShares; _floatSharesLoaded = true; }
                _bars = bars;
                _result = r;
                // Retries any pending signal focus now that bars and result are in place.
                FocusSignal(_signalFocus);
                _dataPeriod = p; _hasDataPeriod = true;
                // For the daily period the chart bars also serve as chip input. Other periods keep
                // earlier daily bars unless new ones came with this result.
                if (p == Period.Day) _dayBars = bars;
                else if (dayBars != null && dayBars.Count > 0) _dayBars = dayBars;
                // Cached chips were indexed against the old bar lists, so they are dropped.
                _chipCache.Clear();
                var kind = Data.Instrument.KindOf(_st.Item.Code);
                // A-share marks use fund data read from the loader. US marks are estimated from
                // bars alone. Other kinds get an empty list.
                if (kind == MarketKind.AShare)
                {
                    ReadMainBuildData();
                    _mainBuildMarks = MainBuildLayer.Build(bars, _mainBuildDailyFlows, p, _mainBuildIntraday);
                }
                else if (kind == MarketKind.USStock)
                    _mainBuildMarks = MainBuildLayer.BuildVolumeEstimated(bars, p);
                else
                    _mainBuildMarks = new List<MainBuildMark>();
                // 类二/类三买卖点：预计算进缓存
                try { var pn = Periods.Name(p); _leiBi = LeiSig.CalcAll(r, false, _st.Item.Code, pn);   // 笔级别 类2/类3
                       _leiDuan = LeiSig.CalcAll(r, true, _st.Item.Code, pn);                            // 段级别 类2/类3
                } catch { _leiBi = null; _leiDuan = null; }
                // A preview leaves _loading set, because the real fetch is still on its way.
                if (!preview) _loading = false;
                UpdateInfo();
                UpdateMainBuildStatus();
                // The preview note is appended after UpdateInfo has written the normal text.
                if (preview) _info.Text += "\r\n正在后台更新最新数据...";
                _panel.Invalidate();
                StartSignalHistory(ticket,r);
                // After a final result, an open AI window on another period is moved to this one
                // and rerun.
                if (!preview && _ai != null && !_ai.IsDisposed && _ai.CurrentPeriod != p)
                { _ai.SetPeriod(p); _ai.Analyze(); }
            };
            PostChartAction(apply);
        }

        /// <summary>回到 UI 线程执行；窗口句柄还没建好时，等 HandleCreated 后再执行。</summary>
        void PostChartAction(Action apply)
        {
            try
            {
                if (IsHandleCreated) BeginInvoke(apply);
                else
                {
                    EventHandler h = null;
                    h = (s2, e2) => { try { HandleCreated -= h; } catch { } try { apply(); } catch { } };
                    HandleCreated += h;
                }
            }
            catch { }
        }

        void LoadPeriod(Period p)
        {
            LoadPeriod(p, false);
        }

        void LoadPeriod(Period p, bool force)
        {
            LoadPeriod(p, force, false);
        }

        /// <summary>
        /// Switches to period p and starts a background load. The UI thread updates buttons and
        /// status, takes a new ticket, and snapshots day bars and float shares. The worker then
        /// shows a cache preview (unless quiet), fetches fresh bars, posts the result, and finally
        /// gathers float shares and daily bars for the chip layer. Each stage checks the ticket, so
        /// a newer load cancels older ones.
        /// </summary>
        private void LoadPeriod(Period p, bool force, bool quietRefresh)
        {
            if (!force && _loading && p == _period) return;   // 同一个周期别重复加载
            // The view resets only when the period really changes or no data has loaded yet, so
            // quiet refreshes keep the user's scroll position.
            bool periodChanged = !_hasDataPeriod || p != _period;
            _period = p;
            UpdateMainBuildStatus();
            if (periodChanged && _panel != null) _panel.ResetViewToLatest();
            foreach (var it in _tool.Items)
            {
                var b = it as ToolStripButton;
                if (b != null && b.Tag is Period)
                {
                    bool on = (Period)b.Tag == p;
                    b.Checked = on;
                    // The two button fonts are created once from the toolbar font and reused;
                    // Dispose frees them after the toolbar items.
                    if (_fToolBold == null) _fToolBold = new Font(_tool.Font, FontStyle.Bold);
                    if (_fToolNorm == null) _fToolNorm = new Font(_tool.Font, FontStyle.Regular);
                    b.Font = on ? _fToolBold : _fToolNorm;
                }
            }

            // The new ticket immediately makes any earlier worker and its queued callbacks stale.
            int ticket = System.Threading.Interlocked.Increment(ref _loadTicket);
            string loadCode = MarketData.ResolveKlineCode(_st.Item.Code);  // 实际取 K 线用的代码
            // Fund polling is kicked off on every load, so main-build data follows the period
            // change.
            PollMainBuildFunds();
            // A change in the resolved data code means daily bars from the old code no longer
            // apply, so they are dropped and the title is refreshed. On the very first load there
            // is nothing to drop.
            if (!string.Equals(_activeDataCode, loadCode, StringComparison.OrdinalIgnoreCase))
            {
                if (_activeDataCode.Length > 0) _dayBars = null;
                _activeDataCode = loadCode;
                UpdateNavigationTitle();
            }
            // Uses the enlarged count if one was requested, else the period default.
            int lim = _limitOverride > 0 ? _limitOverride : Periods.DefaultLimit(p);

            // Snapshots taken on the UI thread, so the worker never reads these fields itself.
            var knownDayBars = _dayBars;
            bool floatSharesKnown = _floatSharesLoaded;
            double knownFloatShares = _floatShares;
            _loading = true;
            // Quiet refreshes skip the loading text and repaint, so the live chart does not flash
            // every 15 seconds.
            if (!quietRefresh)
            {
                _info.Text = "正在加载 " + Periods.Name(p) + " 数据..." + (_hasDataPeriod ? "（当前先保留 " + Periods.Name(_dataPeriod) + " 图）" : "");
                _panel.Invalidate();
            }

            new Thread(() =>
            {
                Thread.Sleep(80); // 防抖
                // Rapid clicks each bump the ticket, so only the last request survives the
                // debounce sleep.
                if (!IsCurrentLoad(ticket)) return;
                try
                {
                    // The preview computes and posts whatever bars are already cached, flagged as
                    // preview. Quiet refreshes skip it, because the cache entry was just
                    // invalidated.
                    if (!quietRefresh)
                    {
                        var cachedBars = MarketData.GetCachedKline(loadCode, p, lim);
                        string ignored;
                        var cachedResult = ComputeChart(cachedBars, p, loadCode, out ignored);
                        if (cachedResult != null && IsCurrentLoad(ticket))
                            QueueLoadResult(ticket, p, cachedBars, cachedResult, knownDayBars, knownFloatShares, false, "", true);
                    }
                }
                catch (Exception ex) { ErrLog.Note("ChartForm.CachePreview", ex); }

                List<Bar> bars = null; List<Bar> dayBars = knownDayBars;
                ChanResult r = null; string err = "";
                double floatShares = knownFloatShares;
                // True only when float shares were unknown when this load began; the chip-input
                // update uses it to decide whether to store the new estimate.
                bool setFloatShares = !floatSharesKnown;
                // The ticket is checked again between the fetch and the engine run, so a
                // superseded load does not spend time computing.
                try { bars = MarketData.GetKline(loadCode, p, lim); if (!IsCurrentLoad(ticket)) return; r = ComputeChart(bars, p, loadCode, out err); }
                catch (Exception ex) { err = ex.Message; }
                if (!IsCurrentLoad(ticket)) return;
                // The final result is posted even on failure, so QueueLoadResult can show the
                // error or keep the old chart.
                QueueLoadResult(ticket, p, bars, r, dayBars, knownFloatShares, false, err, false);
                // Chip inputs are gathered only after a successful result.
                if (r == null) return;

                try
                {
                    // Estimates float shares once per stock as Volume * 10000 / TurnoverRate, only
                    // when turnover exceeds 0.01 and volume is positive. For example Volume 50,000
                    // and TurnoverRate 2.5 give 200,000,000. Other markets, or a failed quote,
                    // leave 0.
                    if (!floatSharesKnown)
                    {
                        floatShares = 0;
                        if (Instrument.KindOf(loadCode) == MarketKind.AShare)
                        {
                            try
                            {
                                var q = MarketData.GetQuote(loadCode);
                                // The same quote may also fill in a missing display name.
                                QueueMissingQuoteName(loadCode, q);
                                if (q != null && q.Valid && q.TurnoverRate > 0.01 && q.Volume > 0)
                                    floatShares = q.Volume * 10000.0 / q.TurnoverRate;
                            }
                            catch { }
                        }
                    }
                    if (!IsCurrentLoad(ticket)) return;
                    if (p == Period.Day) dayBars = bars;
                    else if (dayBars == null || dayBars.Count < 3) { try { dayBars = MarketData.GetKline(loadCode, Period.Day, 800); } catch { dayBars = null; } }
                    if (!IsCurrentLoad(ticket)) return;
                    Action updateChip = () =>
                    {
                        // Applies only if this load is still current and its bars are the ones on
                        // screen, so chip inputs never attach to another load's bars.
                        if (!IsCurrentLoad(ticket) || IsDisposed || Disposing || !ReferenceEquals(_bars, bars)) return;
                        if (setFloatShares) { _floatShares = floatShares; _floatSharesLoaded = true; }
                        if (dayBars != null && dayBars.Count > 0) _dayBars = dayBars;
                        _chipCache.Clear();
                        _panel.Invalidate();
                    };
                    PostChartAction(updateChip);
                }
                catch (Exception ex) { ErrLog.Note("ChartForm.ChipInputs", ex); }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Rebuilds main-build marks after the toggle is switched on. US marks come straight from
        /// the bars. A-share marks wait for the fund loader's callback after a poll. Without bars,
        /// or during a sync, it does nothing.
        /// </summary>
        private void StartMainBuildRefresh()
        {
            if (_syncingChartOptions || _bars == null || _bars.Count == 0) return;
            var kind=Data.Instrument.KindOf(_st.Item.Code);
            if (kind == MarketKind.USStock)
            {
                _mainBuildMarks = MainBuildLayer.BuildVolumeEstimated(_bars, _period);
                UpdateMainBuildStatus();
                if (_panel != null) _panel.Invalidate();
                return;
            }
            if (kind == MarketKind.AShare)
                PollMainBuildFunds();
        }

        /// <summary>
        /// Creates the fund loader once for A-share codes and asks it to poll; its Updated callback
        /// is posted to the UI thread into ApplyMainBuildData. The poll passes whether main-build
        /// is active, whether the period is daily or weekly, and a big-order threshold based on
        /// float shares and the last close.
        /// </summary>
        private void PollMainBuildFunds()
        {
            if (IsDisposed || Disposing || _st == null || _st.Item == null) return;
            bool aShare = Data.Instrument.KindOf(_st.Item.Code) == MarketKind.AShare;
            // Non-A-share codes never create a loader, so the early return below ends polling for
            // them.
            if (_chartFunds == null && aShare)
            {
                _chartFunds = new ChartFundLoader();
                _chartFunds.Updated = delegate(string code)
                {
                    Action update = delegate { ApplyMainBuildData(code); };
                    // Callbacks that arrive before the handle exists, or after disposal, are
                    // dropped.
                    try { if (IsHandleCreated) BeginInvoke(update); }
                    catch { }
                };
            }
            if (_chartFunds == null) return;
            // With no bars yet the last price is 0, and TickMainThreshold receives it as is.
            double lastPrice = _bars != null && _bars.Count > 0 ? _bars[_bars.Count - 1].Close : 0;
            _chartFunds.Poll(_st.Item.Code, aShare && ShowMainBuild,
                _period == Period.Day || _period == Period.Week,
                TickMainThreshold(_floatShares, lastPrice));
        }

        /// <summary>
        /// Copies the latest loader snapshot into the main-build fields; with no snapshot the
        /// previous values stay. Daily flows are merged with today's live figure through
        /// MergeTodayFlow, using the period the bars belong to.
        /// </summary>
        private void ReadMainBuildData()
        {
            var snapshot = _chartFunds == null ? null : _chartFunds.Get(_st.Item.Code);
            if (snapshot == null) return;
            _mainBuildIntraday = snapshot.Intraday;
            _mainBuildTick = snapshot.Tick;
            _mainBuildDailyFlows = MergeTodayFlow(snapshot.History, snapshot.Intraday, snapshot.Tick, _bars, _dataPeriod);
            _mainBuildHistoryNotice = snapshot.Notice;
        }

        /// <summary>
        /// Ignores callbacks for a code that is no longer shown, for example after stock
        /// navigation. Marks are rebuilt only when the loaded bars belong to the current period,
        /// because the marks index into those bars.
        /// </summary>
        private void ApplyMainBuildData(string code)
        {
            if (IsDisposed || Disposing || _st == null || _st.Item.Code != code) return;
            ReadMainBuildData();
            if (_bars != null && _hasDataPeriod && _dataPeriod == _period)
                _mainBuildMarks = MainBuildLayer.Build(_bars, _mainBuildDailyFlows, _period, _mainBuildIntraday);
            UpdateMainBuildStatus();
            if (_panel != null) _panel.Invalidate();
        }

        /// <summary>
        /// Returns a copy of the history with today's row replaced by a live figure. The official
        /// intraday snapshot is preferred; the tick-based big-order net is used only when the
        /// official one is not usable. If neither is usable the copy is returned unchanged. Any
        /// exception returns the list as built so far.
        /// </summary>
        internal static List<FundFlow.DayFlow> MergeTodayFlow(
            List<FundFlow.DayFlow> history, IntradayFundFlow.Snapshot snapshot,
            BigOrderStat tick, List<Bar> bars, Period period)
        {
            var flows = history == null
                ? new List<FundFlow.DayFlow>() : new List<FundFlow.DayFlow>(history);
            try
            {
                IntradayFundFlow.Point latest = snapshot == null ? null : snapshot.Latest;
                bool official = OfficialMainFundUsable(snapshot, DateTime.Now);
                bool tickUsable = TickMainFundUsable(tick, DateTime.Now);
                if (!official && !tickUsable) return flows;
                DateTime today = DateTime.Today;
                // When the live figure would come from ticks or from an estimated snapshot, an
                // existing today row in the history wins and the copy is returned untouched.
                if (!official || snapshot.Estimated)
                    for (int i = 0; i < flows.Count; i++)
                        if (flows[i].Day.Date == today) return flows;
                // The official source supplies the main net; the tick source supplies the
                // big-order net buy.
                double main = official ? latest.MainNet : tick.MainNetBuy;
                double pct = 0;
                // The percentage is computed for the daily period only, as today's net over
                // today's bar amount. A net of 5,000,000 on an amount of 200,000,000 gives 2.5.
                // Other periods leave 0.
                if (period == Period.Day && bars != null)
                    foreach (var bar in bars)
                        if (bar.Time.Date == today && bar.Amount > 0) pct = main / bar.Amount * 100;
                // Walks backwards so RemoveAt does not skip entries when several rows carry
                // today's date.
                for (int i = flows.Count - 1; i >= 0; i--)
                    if (flows[i].Day.Date == today) flows.RemoveAt(i);
                // Without the official snapshot there is no super-large split, so the whole tick
                // net goes into BigNet and SuperNet stays 0.
                flows.Add(new FundFlow.DayFlow {
                    Day = today, MainNet = main, MainPct = pct,
                    SuperNet = official ? latest.SuperNet : 0,
                    BigNet   = official ? latest.BigNet : main
                });
                // The appended row may be out of order, so the list is sorted by day again.
                flows.Sort((x, y) => x.Day.CompareTo(y.Day));
            }
            catch { }
            return flows;
        }

        internal static double TickMainThreshold(double floatShares, double price)
        { return TickBigOrder.MainThresholdForCap(floatShares, price); }

        /// <summary>
        /// The snapshot counts only if its latest point is dated today and it reports no error.
        /// Inside 9:35–11:30 and 13:05–15:00 the point must also be at most 3 minutes old; outside
        /// those windows any same-day point passes. At 10:00 a point from 9:56 fails, while at
        /// 12:00 a point from 11:30 passes.
        /// </summary>
        internal static bool OfficialMainFundUsable(IntradayFundFlow.Snapshot snapshot, DateTime now)
        {
            var latest=snapshot==null?null:snapshot.Latest;
            if(latest==null || latest.At.Date!=now.Date || !string.IsNullOrEmpty(snapshot.Error))return false;
            TimeSpan t=now.TimeOfDay;
            bool session=t>=new TimeSpan(9,35,0)&&t<=new TimeSpan(11,30,0)
                ||t>=new TimeSpan(13,5,0)&&t<=new TimeSpan(15,0,0);
            return !session || (now-latest.At).TotalMinutes<=3;
        }

        /// <summary>
        /// Tick stats count only with no error, at least 5 ticks, a last tick dated today and a
        /// positive threshold.
        /// </summary>
        internal static bool TickMainFundUsable(BigOrderStat tick, DateTime now)
        {
            return tick!=null && string.IsNullOrEmpty(tick.Err) && tick.TickCount>=5
                   && tick.LastTime.Date==now.Date && tick.MainThreshold>0;
        }

        internal static string TickMainFundText(BigOrderStat tick)
        { return TickMainFundText(tick, DateTime.Now); }

        /// <summary>
        /// Judges the big-order net against 10% of total big-order turnover. With 6,000,000 bought
        /// and 4,000,000 sold the edge is 1,000,000, so a MainNetBuy of +2,000,000 reads as inflow
        /// and +500,000 as balanced. Unusable tick data gives an empty string.
        /// </summary>
        internal static string TickMainFundText(BigOrderStat tick, DateTime now)
        {
            if (!TickMainFundUsable(tick,now))return "";
            double volume=tick.MainBuySum+tick.MainSellSum, edge=volume*0.10;
            string verdict=volume<=0?"未发现达到门槛的大单"
                :tick.MainNetBuy>edge?"主力大单偏流入":tick.MainNetBuy<-edge?"主力大单偏流出":"大单买卖相对平衡";
            // Shows a time range when the first tick time is known, else only the last tick time.
            string range=tick.FirstTime==DateTime.MinValue?tick.LastTime.ToString("HH:mm")
                :tick.FirstTime.ToString("HH:mm")+"–"+tick.LastTime.ToString("HH:mm");
            string truncated=tick.Truncated?"，已达取数上限":"";
            return "今日大单判断："+verdict+"；大单净额 "+IntradayFundFlow.Amount(tick.MainNetBuy)+"，主动买 "
                   +MainFundMoney(tick.MainBuySum)+"（"+tick.MainBuyCount+"笔），主动卖 "+MainFundMoney(tick.MainSellSum)
                   +"（"+tick.MainSellCount+"笔）；单笔门槛 "+MainFundMoney(tick.MainThreshold)+"；大单统计覆盖 "+range+truncated;
        }

        /// <summary>
        /// Drops the sign and formats amounts of 100,000,000 or more in 亿元 with two decimals,
        /// smaller ones in 万元 with one decimal. For example 150,000,000 gives 1.50亿元 and -250,000
        /// gives 25.0万元.
        /// </summary>
        private static string MainFundMoney(double value)
        {
            double n=Math.Abs(value);
            return n>=100000000?(n/100000000).ToString("F2")+"亿元":(n/10000).ToString("F1")+"万元";
        }

        /// <summary>
        /// Posts a tick stat to the UI thread; it is dropped if the ticket moved on or the period
        /// changed in the meantime.
        /// </summary>
        private void QueueMainBuildTickResult(int ticket, Period period, BigOrderStat tick)
        {
            Action apply = delegate
            {
                if (!IsCurrentLoad(ticket) || IsDisposed || Disposing || _period != period) return;
                _mainBuildTick = tick;
                UpdateMainBuildStatus();
                if (_panel != null) _panel.Invalidate();
            };
            try { if (IsHandleCreated) BeginInvoke(apply); } catch { }
        }

        /// <summary>
        /// Same as QueueMainBuildHistory with an empty notice.
        /// </summary>
        private void QueueMainBuildResult(int ticket, List<Bar> bars, List<FundFlow.DayFlow> flows, Period period, IntradayFundFlow.Snapshot intraday)
        {
            QueueMainBuildHistory(ticket, bars, flows, period, intraday, "");
        }

        /// <summary>
        /// Builds the marks on the calling thread, then swaps marks, intraday data, flows and
        /// notice together on the UI thread. The swap happens only if the ticket and period still
        /// match.
        /// </summary>
        private void QueueMainBuildHistory(
            int ticket, List<Bar> bars, List<FundFlow.DayFlow> flows, Period period,
            IntradayFundFlow.Snapshot intraday, string notice)
        {
            // Stale tickets skip even the mark calculation.
            if (!IsCurrentLoad(ticket)) return;
            var marks = MainBuildLayer.Build(bars, flows, period, intraday);
            Action apply = delegate {
                if (!IsCurrentLoad(ticket) || IsDisposed || Disposing || _period != period) return;
                _mainBuildMarks = marks;
                _mainBuildIntraday = intraday;
                _mainBuildDailyFlows = flows;
                _mainBuildHistoryNotice = notice;
                UpdateMainBuildStatus();
                if (_panel != null) _panel.Invalidate();
            };
            try { if (IsHandleCreated) BeginInvoke(apply); } catch { }
        }

        /// <summary>
        /// Fits the docked status label to its wrapped text at the current width: measured height
        /// plus vertical padding plus 4. With padding 4+4 and two 17 px lines, the label becomes
        /// 34+8+4 = 46. Widths under 40 px are skipped.
        /// </summary>
        private void SizeMainBuildStatus()
        {
            if (_mainBuildStatus == null || _mainBuildStatus.ClientSize.Width < 40) return;
            Size text=TextRenderer.MeasureText(_mainBuildStatus.Text, _mainBuildStatus.Font,
                new Size(_mainBuildStatus.ClientSize.Width - 12, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix);
            int height = text.Height + _mainBuildStatus.Padding.Vertical + 4;
            // Assigns only on change, because setting Height raises SizeChanged, which calls back
            // here.
            if (_mainBuildStatus.Height != height) _mainBuildStatus.Height = height;
        }

        /// <summary>
        /// Builds the multi-line status above the chart. It is hidden for markets other than
        /// A-share and US, or when main-build is off. It shows a placeholder until the bars on
        /// screen belong to the current period. US text joins volume-estimated and technical
        /// status; daily A-share text joins fund history and technical status; other periods add a
        /// fund line first.
        /// </summary>
        private void UpdateMainBuildStatus()
        {
            if (_mainBuildStatus == null) return;
            var kind = Data.Instrument.KindOf(_st.Item.Code);
            _mainBuildStatus.Visible = ShowMainBuild && (kind == MarketKind.AShare || kind == MarketKind.USStock);
            if (!_mainBuildStatus.Visible) return;
            var label = Periods.Name(_period);
            // Bars from a previous period may still be on screen during a load, so status waits
            // for matching data.
            if (_bars == null || !_hasDataPeriod || _dataPeriod != _period)
            {
                _mainBuildStatus.Text = "【" + label + "】正在读取本周期建仓、抄底与资金状态...";
                return;
            }
            if (kind == MarketKind.USStock)
            {
                _mainBuildStatus.Text = "【" + label + "】" + MainBuildLayer.VolumeEstimatedStatus(_mainBuildMarks)
                    + "（美股量价估算，非机构账户净流入）\r\n【" + label + "】"
                    + MainBuildLayer.TechnicalStatusUs(_bars, _period, DateTime.Now)
                    + "（末根K线 " + _bars[_bars.Count - 1].Time.ToString("MM-dd HH:mm") + "）";
                return;
            }
            // The daily text marks the last bar as not yet closed when it is dated today and the
            // time is before 15:00, and adds any history notice.
            if (_period == Period.Day)
            {
                _mainBuildStatus.Text = "【" + label + "】" + ChartFundHistory.Status(
                        _mainBuildMarks, _bars, _mainBuildDailyFlows, _mainBuildIntraday, _period, DateTime.Now)
                    + "\r\n【" + label + "】"
                    + MainBuildLayer.TechnicalStatus(_bars, _period, DateTime.Now)
                    + "（末根K线 " + _bars[_bars.Count - 1].Time.ToString("MM-dd HH:mm")
                    + (DateTime.Now.TimeOfDay < new TimeSpan(15, 0, 0)
                       && _bars[_bars.Count - 1].Time.Date == DateTime.Today ? "，未收盘" : "")
                    + "）" + (string.IsNullOrEmpty(_mainBuildHistoryNotice) ? "" : "\r\n" + _mainBuildHistoryNotice);
                return;
            }
            // Default text while no fund source has answered yet.
            string flow = "资金：正在获取分时数据...";
            var latest = _mainBuildIntraday == null ? null : _mainBuildIntraday.Latest;
            if (OfficialMainFundUsable(_mainBuildIntraday,DateTime.Now))
            {
                DateTime now=DateTime.Now;
                TimeSpan t=now.TimeOfDay;
                bool session=t>=new TimeSpan(9,35,0)&&t<=new TimeSpan(11,30,0)
                    ||t>=new TimeSpan(13,5,0)&&t<=new TimeSpan(15,0,0);
                // stale applies the same same-day and 3-minute in-session rule as
                // OfficialMainFundUsable.
                bool stale=latest.At.Date!=now.Date||(session&&(now-latest.At).TotalMinutes>3);
                string time=latest.At.Date==DateTime.Today?"今日累计":latest.At.ToString("MM-dd")+"累计";
                flow=time+"："+IntradayFundFlow.Amount(latest.MainNet);
                // Minute periods show the last aggregated interval. A row without a baseline has
                // no starting cumulative value, so no difference can be shown.
                if (IntradayFundFlow.Minutes(_period) > 0)
                {
                    var recent = IntradayFundFlow.Aggregate(_mainBuildIntraday, _period);
                    if (recent.Count > 0)
                    {
                        var row = recent[recent.Count - 1];
                        string amount = row.HasBaseline
                            ? IntradayFundFlow.Amount(row.MainNet) : "起点数据缺失，暂不计算";
                        // The interval is labelled as the current period, or as the most recent
                        // interval when the data is stale, and marked as finished or in progress
                        // up to its as-of time.
                        flow = (stale ? "最近区间 " : "本周期 ")
                            + row.Start.ToString("HH:mm") + "–" + row.End.ToString("HH:mm")
                            + "：" + amount + (row.AsOf >= row.End
                                ? "（已结束）" : "（进行中，截至" + row.AsOf.ToString("HH:mm") + "）")
                            + "　｜　" + flow;
                    }
                }
                else if (_period==Period.Week && _mainBuildDailyFlows!=null)
                {
                    // Finds the Monday of the data's week: ((int)DayOfWeek + 6) % 7 gives the days
                    // since Monday, so Wednesday 3 becomes 2 and Sunday 0 becomes 6. Daily nets
                    // from Monday to the data date are then summed.
                    DateTime monday=latest.At.Date.AddDays(-(((int)latest.At.DayOfWeek+6)%7));
                    double weekly=0;var days=new HashSet<DateTime>();
                    foreach(var item in _mainBuildDailyFlows)
                        if(item.Day.Date>=monday && item.Day.Date<=latest.At.Date && days.Add(item.Day.Date)) weekly+=item.MainNet;
                    flow="本周已取到"+days.Count+"个交易日："+IntradayFundFlow.Amount(weekly)+"　｜　"+flow;
                }
                flow += "　｜　资金数据 " + latest.At.ToString("MM-dd HH:mm");
                // The suffixes mark estimated data, a failed update (older data kept), data not
                // from today, or a stale point, checked in that order.
                if (_mainBuildIntraday.Estimated) flow += "（成交大单统计）";
                if (_mainBuildIntraday.Error.Length > 0) flow += "；更新失败，保留上次数据";
                else if (latest.At.Date != DateTime.Today) flow += "；非今日数据";
                else if (stale) flow += "；数据滞后，等待更新";
            }
            else if (TickMainFundUsable(_mainBuildTick,DateTime.Now))
                flow=TickMainFundText(_mainBuildTick);
            else if (_mainBuildIntraday!=null)
                flow="资金数据暂不可用";
            // The final text has three labelled lines: fund flow, fund history status and
            // technical status. Weekly periods also get the history notice.
            _mainBuildStatus.Text = "【" + label + "】" + flow
                + "\r\n【" + label + "】" + ChartFundHistory.Status(
                    _mainBuildMarks, _bars, _mainBuildDailyFlows, _mainBuildIntraday, _period, DateTime.Now)
                + "\r\n【" + label + "】"
                + MainBuildLayer.TechnicalStatus(_bars, _period, DateTime.Now)
                + "（末根K线 " + _bars[_bars.Count - 1].Time.ToString("MM-dd HH:mm")
                + (_period == Period.Day && DateTime.Now.TimeOfDay < new TimeSpan(15, 0, 0)
                   && _bars[_bars.Count - 1].Time.Date == DateTime.Today ? "，未收盘" : "")
                + "）" + (_period == Period.Week && !string.IsNullOrEmpty(_mainBuildHistoryNotice) ? "\r\n" + _mainBuildHistoryNotice : "");
        }

        /// <summary>
        /// Returns the chip distribution for the chart bar at barIdx, clamped into range. It uses
        /// daily bars when at least 60 are known, else the chart bars; fewer than 60 gives null.
        /// For a non-daily chart, binary search finds the last daily bar dated on or before the
        /// chart bar, so a 14:30 bar maps to that day's daily bar.
        /// </summary>
        public Scan.ChipDist.Result GetChip(int barIdx)
        {
            if (_bars == null || _bars.Count == 0) return null;
            if (barIdx < 0) barIdx = 0;
            if (barIdx >= _bars.Count) barIdx = _bars.Count - 1;
            var query = _dayBars != null && _dayBars.Count >= 60 ? _dayBars : _bars;
            if (query.Count < 60) return null;
            int queryIdx;
            // When the daily list is the chart list itself (daily period), the index is used
            // directly.
            if (object.ReferenceEquals(query,_bars)) queryIdx=barIdx;
            else {
                var barDate=_bars[barIdx].Time.Date; int lo=0,hi=query.Count-1,found=-1;
                while(lo<=hi){ int mid=(lo+hi)/2; if(query[mid].Time.Date<=barDate){found=mid;lo=mid+1;} else hi=mid-1; }
                // A chart bar earlier than every daily bar has no distribution.
                if(found<0)return null; queryIdx=found;
            }
            Scan.ChipDist.Result c;
            if (_chipCache.TryGetValue(queryIdx, out c)) return c;
            // The distribution is taken at that bar's close and index, using the current float
            // share estimate.
            c = Scan.ChipDist.CalcAt(query, query[queryIdx].Close, _floatShares, queryIdx);
            // A simple size bound: past 300 entries the cache is emptied before the new entry is
            // added.
            if (_chipCache.Count > 300) _chipCache.Clear();
            _chipCache[queryIdx] = c;
            return c;
        }

        /// <summary>
        /// Rewrites the bottom info bar from the current bars and result: source and range, price
        /// basis, short-data warnings, last pivot, structure counts, current pen with its momentum
        /// comparison, and the latest signal. It first refreshes the segment-signal tooltip.
        /// </summary>
        private void UpdateInfo()
        {
            UpdateSegmentDisplayHint();
            if (_result == null || _bars == null) { _info.Text = "无数据"; return; }
            var r = _result;
            var last = r.LastZhongShu();
            var lastBi = r.Bis.Count > 0 ? r.Bis[r.Bis.Count - 1] : null;
            Signal lastSig = null;
            // Takes the last entry of Signals, or null when there are none.
            for (int i = r.Signals.Count - 1; i >= 0; i--) { lastSig = r.Signals[i]; break; }
            // vis is the count actually drawn, capped at the bars held, so the drawn-count note
            // appears only when fewer bars are drawn than loaded.
            int vis = VisibleCount; if (vis == int.MaxValue || vis > _bars.Count) vis = _bars.Count;
            string s = string.Format("{0} {1}  [{2}]   数据源:{3}   已加载 {4} 根{7} ({5:yyyy-MM-dd HH:mm} ~ {6:yyyy-MM-dd HH:mm})\r\n",
                ChartCodeForDisplay(), ChartNameForDisplay(), Periods.Name(_period), MarketData.SourceOf(_st.Item.Code, _period),
                _bars.Count, _bars[0].Time, _bars[_bars.Count - 1].Time,
                vis < _bars.Count ? ("（图上画 " + vis + " 根）") : "");
            var ik = Data.Instrument.KindOf(_st.Item.Code);
            if (ik == MarketKind.USStock)
                s += "口径：美股原始价（未复权）；盘中日线合并实时报价，分钟线按实时行情刷新\r\n";
            else if (ik == MarketKind.AShare)
                s += "口径：A股/转债前复权\r\n";
            // Under 15 bars the structure cannot form, so a warning is added.
            if (_bars.Count < 15)
                s += string.Format("⚠ 只取到 {0} 根K线：缠论至少要 15 根才画得出笔/中枢。外盘分钟线会随每天开盘在本机累积；也可以先切 5分 看。\r\n", _bars.Count);
            if (last != null)
                s += string.Format("最近中枢: ZD={0:F2}  ZG={1:F2}  DD={2:F2}  GG={3:F2}  ({4}笔{5})   ",
                    last.ZD, last.ZG, last.DD, last.GG, last.BiCount, last.Finished ? "" : " 延伸中");
            s += string.Format("笔 {0} 个  中枢 {1} 个  信号 {2} 条",
                r.Bis.Count, r.Zss.Count, r.Signals.Count);
            s += string.Format("    段 {0} 段  段中枢 {1} 个  段信号 {2} 条", r.Duans.Count, r.DuanZss.Count, r.DuanSignals.Count);
            if (r.SegmentDisplaySource.Length > 0) s += "（" + r.SegmentDisplaySource + "）";
            if (r.SegmentHistoryPending) s += "  历史记录补充中";
            if (r.SegmentDisplayError.Length > 0) s += "  DLL段显示未启用：" + r.SegmentDisplayError;
            if (lastBi != null)
            {
                // 当前劲头跟上一波**同向笔**比（涨跟涨比、跌跟跌比）
                string cmp = "";
                // Walks back to the nearest earlier pen in the same direction and compares MACD
                // areas. A previous area of 2.0 and a current 0.5 give 25%, which falls in the
                // 15–40 band. A previous area near zero stops the comparison with no text.
                for (int i = r.Bis.Count - 2; i >= 0; i--)
                {
                    if (r.Bis[i].Dir != lastBi.Dir) continue;   // 只跟同向笔比
                    double prevArea = r.Bis[i].MacdArea;
                    if (prevArea <= 1e-9) break;                 // 上一波同向笔面积为 0 就别比了
                    double pct = lastBi.MacdArea / prevArea * 100;
                    string who = lastBi.Dir > 0 ? "涨" : "跌";
                    string mood;
                    if (pct < 1) mood = "几乎没劲了";
                    else if (pct < 15) mood = who + "不动了";
                    else if (pct < 40) mood = who + "势弱了";
                    else if (pct < 70) mood = who + "势一般";
                    else if (pct < 100) mood = "跟上一波差不多";
                    else mood = "劲头反而更足";
                    cmp = string.Format("   这一波劲头是上一波的 {0:F0}%  →  {1}", pct, mood);
                    break;
                }
                s += string.Format("\r\n当前笔: {0}  {1:MM-dd HH:mm} {2:F2} → {3:MM-dd HH:mm} {4:F2}  ({5:F2}%){6}{7}",
                    lastBi.Dir > 0 ? "向上" : "向下",
                    lastBi.StartTime, lastBi.StartPrice,
                    lastBi.EndTime, lastBi.EndPrice, lastBi.Pct,
                    lastBi.Finished ? "" : " 未完成", cmp);
            }
            if (lastSig != null)
                s += string.Format("   最近信号: {0:MM-dd HH:mm} {1} @{2:F2}  {3}",
                    lastSig.Time, Signal.KindName(lastSig.Kind), lastSig.Price, lastSig.Detail);
            if (lastSig != null)
                s += lastSig.IsProvisional ? " · 盘中观察，未确认" : " · 确认K线 " + lastSig.EventTime.ToString("MM-dd HH:mm") + "（详见信号记录）";
            // Warns when fewer than half of the period default arrived, e.g. under 150 bars with a
            // default of 300.
            if (_bars.Count < Periods.DefaultLimit(_period) / 2)
                s += "\r\n   ⚠ 这个周期只拿到 " + _bars.Count + " 根（该周期默认要 " + Periods.DefaultLimit(_period)
                   + " 根）—— 是数据源给的就这么少，不是显示根数没生效。"
                   + " 分钟线会随每天开盘在本机累积，越用越厚。";
            _info.Text = s;
        }

        public void SetNavigation(ListView source)
        {
            SetNavigation(NavigationItems(source));
        }

        /// <summary>
        /// Reads codes from the rows in their current order, using NavigationCode. When the row's
        /// code column disagrees with the resolved code, the row's name is dropped.
        /// </summary>
        internal static List<WatchItem> NavigationItems(ListView source)
        {
            var values = new List<WatchItem>();
            if (source != null) foreach (ListViewItem row in source.Items)
            {
                string code = NavigationCode(source, row);
                string name = ListSort.CellByHeader(source, row, "名称");
                string rowCode = ListSort.CellByHeader(source, row, "代码");
                if (rowCode.Length > 0 && !string.Equals(MarketData.Normalize(rowCode), code, StringComparison.OrdinalIgnoreCase)) name = "";
                if (code.Length > 0) values.Add(new WatchItem { Code = code, Name = name });
            }
            return values;
        }

        /// <summary>使用父窗口管理器的当前过滤顺序导航。</summary>
        public void SetNavigation(IEnumerable<WatchItem> source)
        {
            var values = new List<WatchItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (source != null) foreach (var row in source)
            {
                if (row == null || string.IsNullOrWhiteSpace(row.Code)) continue;
                string code = MarketData.Normalize(row.Code);
                if (!seen.Add(code)) continue;
                values.Add(new WatchItem { Code = code, Name = row.Name });
            }
            if (_st == null || _st.Item == null || !seen.Contains(_st.Item.Code)) return;
            _navigation.Clear(); _navigation.AddRange(values);
            UpdateNavigationTitle();
        }

        /// <summary>
        /// Takes the code from a string Tag, then a TapeRow Tag, then the code column; a blank
        /// result becomes an empty string.
        /// </summary>
        static string NavigationCode(ListView list, ListViewItem row)
        {
            string code = row.Tag as string;
            var tape = row.Tag as TapeRow;
            if (string.IsNullOrEmpty(code) && tape != null) code = tape.Code;
            if (string.IsNullOrEmpty(code)) code = ListSort.CellByHeader(list, row, "代码");
            return string.IsNullOrWhiteSpace(code) ? "" : MarketData.Normalize(code);
        }

        /// <summary>
        /// Builds a fresh state holding a normalized copy of the item; a null name becomes empty.
        /// </summary>
        internal static StockState CreateChartState(WatchItem item)
        {
            return new StockState { Item = new WatchItem {
                Code = MarketData.Normalize(item.Code), Name = item.Name ?? "",
                Note = item.Note, PushPhone = item.PushPhone } };
        }

        /// <summary>
        /// Depth-first search through visible controls for a visible ListView whose selected row is
        /// the current stock.
        /// </summary>
        private ListView FindNavigationList(Control control)
        {
            if (control == null) return null;
            var list = control as ListView;
            if (list != null && list.Visible)
                foreach (ListViewItem row in list.SelectedItems)
                    if (NavigationCode(list, row) == _st.Item.Code) return list;
            foreach (Control child in control.Controls) if (child.Visible)
            {
                ListView found = FindNavigationList(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Without a supplied navigation list, it walks up the owner chain for a list that has this
        /// stock selected, then falls back to the configured watch items.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            if (_navigation.Count == 0)
            {
                ListView source = null;
                for (Form owner = Owner; owner != null && source == null; owner = owner.Owner)
                    source = FindNavigationList(owner);
                if (source != null) SetNavigation(source);
                if (_navigation.Count == 0 && _cfg != null) SetNavigation(_cfg.Items);
            }
            UpdateNavigationTitle();
            base.OnShown(e);
        }

        /// <summary>
        /// The position shown is 1-based, and the position suffix appears only with at least two
        /// entries.
        /// </summary>
        private void UpdateNavigationTitle()
        {
            if (_st == null || _st.Item == null) return;
            int index = _navigation.FindIndex(delegate(WatchItem x) { return x.Code == _st.Item.Code; });
            this.Text = ChartCodeForDisplay() + " " + ChartNameForDisplay() + " - 缠论结构图" + (string.IsNullOrEmpty("") ? "" : " · ")
                + (_navigation.Count > 1 ? "  [" + (index + 1) + "/" + _navigation.Count + "  ↑上一只 / ↓下一只]" : "");
        }

        /// <summary>
        /// Prefers the code the last load actually used, else resolves it afresh.
        /// </summary>
        private string ChartDataCode()
        {
            if (_st == null || _st.Item == null) return "";
            if (_activeDataCode.Length > 0) return _activeDataCode;
            return MarketData.ResolveKlineCode(_st.Item.Code);
        }

        /// <summary>
        /// A-shares show the pure code, futures show the resolved contract in upper case (with a
        /// suffix for main-contract aliases), and everything else shows the stored code.
        /// </summary>
        private string ChartCodeForDisplay()
        {
            if (_st == null || _st.Item == null) return "";
            if (Instrument.KindOf(_st.Item.Code) == MarketKind.AShare) return _st.Item.PureCode;
            if (Instrument.KindOf(_st.Item.Code) != MarketKind.CnFutures) return _st.Item.Code;
            string active=ChartDataCode(); string pure=Instrument.PureCode(active).ToUpperInvariant();
            if(FuturesMainContract.IsMainAlias(_st.Item.Code)) pure += "（主力自动换月）";
            return pure;
        }
        private string ChartNameForDisplay()
        {
            if (_st == null || _st.Item == null) return "";
            // For a futures main alias, the display name of the resolved contract is used when one
            // exists.
            if(Instrument.KindOf(_st.Item.Code)==MarketKind.CnFutures&&FuturesMainContract.IsMainAlias(_st.Item.Code)){var nm=Instrument.DisplayName(ChartDataCode(),"");if(!string.IsNullOrEmpty(nm))return nm;}
            return _st.Item.Name;
        }

        /// <summary>
        /// Fills in the stock name from a quote only when the quote is valid and named, the
        /// requested code, the state's code and the quote's market code all match after
        /// normalization, and the current name is blank or just the code itself. Returns whether
        /// the name changed.
        /// </summary>
        internal static bool ApplyMissingQuoteName(StockState state, string requestedCode,
                                                   Quote quote)
        {
            if (state == null || state.Item == null || quote == null || !quote.Valid
                || string.IsNullOrWhiteSpace(quote.Name)) return false;
            string requested = MarketData.Normalize(requestedCode);
            if (requested.Length == 0
                || !string.Equals(state.Item.Code, requested, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(MarketData.Normalize(quote.MarketCode), requested, StringComparison.OrdinalIgnoreCase))
                return false;
            string current = state.Item.Name;
            if (!string.IsNullOrWhiteSpace(current) && current != requested
                && current != state.Item.PureCode) return false;
            state.Item.Name = MarketData.DecodeEntities(quote.Name).Trim();
            return true;
        }

        /// <summary>
        /// Called from the load thread. It posts the name update to the UI thread and refreshes the
        /// title if a name was applied. Nothing happens before the handle exists.
        /// </summary>
        private void QueueMissingQuoteName(string code, Quote quote)
        {
            Action update = null;
            if (IsDisposed || !IsHandleCreated) return;
            try { if (update == null) update = delegate {
                    if (!IsDisposed && ApplyMissingQuoteName(_st, code, quote)) UpdateNavigationTitle(); };
                  BeginInvoke(update); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// True when focus lies inside a text box, combo box or up-down control, searched
        /// recursively, so arrow keys keep their editing meaning there.
        /// </summary>
        private static bool Editing(Control control)
        {
            if (control == null || !control.ContainsFocus) return false;
            if (control is TextBoxBase || control is ComboBox || control is UpDownBase) return true;
            foreach (Control child in control.Controls) if (Editing(child)) return true;
            return false;
        }

        /// <summary>
        /// Up or NumPad8 moves to the previous stock, Down or NumPad2 to the next. Any modifier or
        /// an editing focus leaves the key alone.
        /// </summary>
        internal bool NavigateKey(Keys key)
        {
            if ((key & Keys.Modifiers) != 0 || Editing(this)) return false;
            int step = key == Keys.Up || key == Keys.NumPad8 ? -1
                     : key == Keys.Down || key == Keys.NumPad2 ? 1 : 0;
            return step != 0 && _navigation.Count >= 2 && NavigateStock(step);
        }

        /// <summary>
        /// Runs before controls see the key, so stock switching works whichever child has focus.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (NavigateKey(keyData)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Switches to the neighbour in the navigation list, wrapping around: stepping back from
        /// index 0 of 5 lands on index 4. It bumps the ticket, clears every per-stock field, closes
        /// the AI window and force-loads the current period for the new stock.
        /// </summary>
        internal bool NavigateStock(int direction)
        {
            if (_navigation.Count < 2 || direction == 0) return false;
            int index = _navigation.FindIndex(delegate(WatchItem x) { return x.Code == _st.Item.Code; });
            if (index < 0) return false;
            WatchItem next = _navigation[(index + (direction > 0 ? 1 : -1) + _navigation.Count) % _navigation.Count];
            // The bump must come before the reload, so callbacks from the old stock's load are
            // dropped.
            System.Threading.Interlocked.Increment(ref _loadTicket);
            _loading = false;
            _st = CreateChartState(next);
            _activeDataCode = ""; _bars = null; _result = null; _dayBars = null;
            _hasDataPeriod = false; _floatShares = 0; _floatSharesLoaded = false;
            _chipCache.Clear(); _mainBuildIntraday = null; _mainBuildDailyFlows = null;
            _mainBuildTick = null; _mainBuildHistoryNotice = "";
            _mainBuildMarks = new List<MainBuildMark>(); _leiBi = null; _leiDuan = null;
            if (_ai != null && !_ai.IsDisposed) { _ai.Close(); _ai = null; }
            UpdateNavigationTitle();
            if (_panel != null) { _panel.ResetViewToLatest(); _panel.Invalidate(); }
            LoadPeriod(_period, true);
            return true;
        }

        /// <summary>
        /// A toolbar button that flips Checked on each click and shows only its text.
        /// </summary>
        private class ToolStripCheckBox : ToolStripButton
        {
            public ToolStripCheckBox(string text, bool init)
            {
                this.Text = text;
                this.CheckOnClick = true;
                this.Checked = init;
                this.DisplayStyle = ToolStripItemDisplayStyle.Text;
            }
        }

        /// <summary>K 线索引 → 横坐标（取 K 线中点）。</summary>
        private class FuncX
        {
            private readonly int _start;
            private readonly float _barW;
            private readonly int _ml;
            public FuncX(int start, float barW, int ml) { _start = start; _barW = barW; _ml = ml; }
            public float X(int i) { return _ml + (i - _start + 0.5f) * _barW; }
        }

        /// <summary>价格 → 纵坐标。</summary>
        private class FuncY
        {
            private readonly double _min;
            private readonly double _max;
            private readonly int _mt;
            private readonly int _h;
            public FuncY(double min, double max, int mt, int h) { _min = min; _max = max; _mt = mt; _h = h; }
            public double Min { get { return _min; } }
            public double Max { get { return _max; } }
            public float Y(double p)
            {
                if (_max <= _min) return _mt + _h / 2f;
                return (float)(_mt + (_max - p) / (_max - _min) * _h);
            }
        }

        /// <summary>真正的 K 线画布。</summary>
        public class ChartPanel : Panel
        {
            const int ML = 6, MT = 8, MB = 22, MR = 66;   // 右边留点缝 + 右侧价格刻度
            public ChartForm Owner;
            private bool _panning;
            private bool _panMoved;
            private int _panStartX;
            private int _panOriginStart;
            /// <summary>
            /// Written at paint time and by pan, zoom and keys, so mouse handlers can turn x into a
            /// bar index without waiting for a repaint.
            /// </summary>
            private int _lastStart;       // 绘制时算出的可见区间（命中检测用）
            private int _lastCount;
            private float _lastBarW;
            private int _hover = -1;      // 鼠标悬停在第几根 K 线上（-1 = 没有）
            private int _hoverY = -1;     // 鼠标 y 坐标（画十字线）
            private int _viewStart = -1;  // -1=跟随最新；>=0 为查看历史，但右侧仍可向后继续浏览

            private delegate float YMap(double v);

            public ChartPanel()
            {
                this.DoubleBuffered = true;
                this.ResizeRedraw = true;
                // Selectable and tab-stoppable so arrow keys can reach the panel.
                this.TabStop = true;          // 接快捷键（上下切股），见 ChartForm.ProcessCmdKey
                this.BackColor = Color.White;
                this.SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            public void ResetViewToLatest()
            {
                _viewStart = -1;
            }

            /// <summary>
            /// Centres the view on the bar at the given time, clamped to the data. With 1000 bars,
            /// 150 visible and the signal at bar 300, the start becomes 225. Returns false when
            /// there is no data or the time has no bar.
            /// </summary>
            internal bool FocusSignal(DateTime time)
            {
                if (Owner == null || Owner._result == null || Owner.Bars == null) return false;
                int center=Owner._result.IndexOfBar(time); if(center<0)return false;
                int n=Math.Min(Owner.VisibleCount,Owner.Bars.Count);
                _viewStart=Math.Max(0,Math.Min(Owner.Bars.Count-n,center-n/2));
                Invalidate(); return true;
            }

            /// <summary>
            /// Takes focus on hover, so wheel and arrow keys go to the panel.
            /// </summary>
            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); try { this.Focus(); } catch { } }

            // 鼠标拖动图：左键按住后移动查看历史 K 线
            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                try { this.Focus(); } catch { }
                if (e.Button != MouseButtons.Left || Owner == null || Owner.Bars == null || Owner.Bars.Count == 0 || _lastBarW <= 0) return;
                int n = _lastCount > 0 ? _lastCount : Owner.VisibleCount;
                if (n == int.MaxValue || n > Owner.Bars.Count) n = Owner.Bars.Count;
                int maxStart = Math.Max(0, Owner.Bars.Count - n);
                int actualStart = _lastStart >= 0 ? _lastStart : maxStart;
                if (actualStart > maxStart) actualStart = maxStart;
                _panning = true; _panMoved = false; _panStartX = e.X; _panOriginStart = actualStart;
                try { this.Capture = true; this.Cursor = Cursors.Hand; } catch { }
            }

            /// <summary>
            /// Ending a drag at the right edge returns to follow-latest mode, so new bars keep
            /// appearing.
            /// </summary>
            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                if (e.Button != MouseButtons.Left || !_panning) return;
                _panning = false;
                try { this.Capture = false; this.Cursor = Cursors.Default; } catch { }
                if (Owner != null && Owner.Bars != null && _lastCount > 0)
                {
                    int maxStart = Math.Max(0, Owner.Bars.Count - _lastCount);
                    if (_lastStart >= maxStart) _viewStart = -1;
                }
                if (_panMoved) Invalidate();
            }

            // 左右键默认是对话框键（移焦点），要声明为输入键才会到 OnKeyDown
            protected override bool IsInputKey(Keys keyData)
            {
                // Declaring these as input keys stops WinForms from using them to move focus.
                Keys k = keyData & Keys.KeyCode;
                return k == Keys.Left || k == Keys.Right || k == Keys.NumPad4 || k == Keys.NumPad6 || base.IsInputKey(keyData);
            }

            /// <summary>
            /// Left and right scroll by count/20 bars, bounded to 1..10: 150 visible bars step 7,
            /// 300 step 10. Reaching the right edge returns to following the latest bar. A hover of
            /// -1 becomes the window's first bar.
            /// </summary>
            protected override void OnKeyDown(KeyEventArgs e)
            {
                base.OnKeyDown(e);
                if (Owner == null || Owner.Bars == null || Owner.Bars.Count == 0) return;
                bool left = e.KeyCode == Keys.Left || e.KeyCode == Keys.NumPad4;
                bool right = e.KeyCode == Keys.Right || e.KeyCode == Keys.NumPad6;
                if (!left && !right) return;
                int count = _lastCount > 0 ? _lastCount : Owner.VisibleCount;
                if (count == int.MaxValue || count > Owner.Bars.Count) count = Owner.Bars.Count;
                if (count <= 0) return;
                int maxStart = Math.Max(0, Owner.Bars.Count - count);
                int start = _lastStart >= 0 ? _lastStart : maxStart;
                int step = Math.Max(1, Math.Min(10, count / 20));
                int next = start + (left ? -step : step);
                if (next < 0) next = 0;
                if (next > maxStart) next = maxStart;
                _viewStart = next >= maxStart ? -1 : next;
                _lastStart = next;
                _hover = Math.Max(next, Math.Min(next + count - 1, _hover));
                Invalidate();
                e.Handled = true;
            }

            /// <summary>
            /// Each notch scales the window by 0.84. Zooming in from 150 gives 126, zooming out
            /// gives 179, and every step changes the count by at least one bar. The count is held
            /// between min(30, total) and total, and the bar under the pointer stays put through
            /// CalculateAnchoredStart.
            /// </summary>
            protected override void OnMouseWheel(MouseEventArgs e)
            {
                base.OnMouseWheel(e);
                if (e.Delta == 0 || Owner == null || Owner.Bars == null || Owner.Bars.Count == 0) return;
                int total = Owner.Bars.Count;
                int oldCount = _lastCount > 0 ? _lastCount : Owner.VisibleCount;
                if (oldCount == int.MaxValue || oldCount > total) oldCount = total;
                if (oldCount <= 0) return;
                int newCount = oldCount;
                // Partial notches round up, so a 240 delta makes 2 steps and any smaller non-zero
                // delta makes 1.
                int steps = Math.Max(1, (Math.Abs(e.Delta) + 119) / 120);
                for (int i = 0; i < steps; i++)
                {
                    int next = e.Delta > 0
                        ? (int)Math.Round(newCount * 0.84)
                        : (int)Math.Round(newCount / 0.84);
                    if (e.Delta > 0 && next >= newCount) next = newCount - 1;
                    if (e.Delta < 0 && next <= newCount) next = newCount + 1;
                    newCount = next;
                }
                int minBars = Math.Min(30, total);
                if (newCount < minBars) newCount = minBars;
                if (newCount > total) newCount = total;
                if (newCount == oldCount) return;

                int plotW = this.ClientSize.Width - ML - MR;
                // A plot narrower than 40 px ignores the wheel, matching the paint cutoff.
                if (plotW < 40) return;
                double anchorRatio = (e.X - ML) / (double)plotW;
                if (anchorRatio < 0) anchorRatio = 0;
                if (anchorRatio > 1) anchorRatio = 1;

                int next2 = CalculateAnchoredStart(_lastStart, oldCount, newCount, total,
                                                   anchorRatio);
                // Showing every bar means follow-latest. The cached window and bar width are
                // updated before the repaint, so quick repeated notches chain from the new window.
                _viewStart = newCount >= total ? -1 : next2;
                _lastStart = _viewStart < 0 ? total - newCount : _viewStart;
                _lastCount = newCount;
                _lastBarW = (float)plotW / newCount;
                int hoverOffset = (int)Math.Floor((Math.Max(0, e.X - ML)) / _lastBarW);
                int hoverIdx = _lastStart + hoverOffset;
                _hover = Math.Max(_lastStart, Math.Min(_lastStart + newCount - 1, hoverIdx));
                // Shows the new count in the toolbar box without triggering a reload.
                Owner.SetVisibleCountFromWheel(newCount);
                Invalidate();
            }

            /// <summary>
            /// Clamps its inputs, then keeps the anchored bar at the same relative x. Example:
            /// start 100 with 150 bars, ratio 0.5, zooming to 126 of 500. The anchored bar is 100 +
            /// 75 = 175, and the new start is 175 − 63 = 112, inside 0..374.
            /// </summary>
            public static int CalculateAnchoredStart(
                int oldStart, int oldCount, int newCount, int dataTotal, double anchorRatio)
            {
                if (dataTotal <= 0) return 0;
                if (oldCount < 1) oldCount = 1;
                if (oldCount > dataTotal) oldCount = dataTotal;
                if (newCount < 1) newCount = 1;
                if (newCount > dataTotal) newCount = dataTotal;
                if (oldStart < 0) oldStart = 0;
                if (oldStart > dataTotal - oldCount) oldStart = dataTotal - oldCount;
                if (anchorRatio < 0) anchorRatio = 0;
                if (anchorRatio > 1) anchorRatio = 1;
                // The bar under the anchor stays fixed while the window grows or
                // shrinks; the resulting start is clamped to the data range.
                double anchoredBar = oldStart + anchorRatio * oldCount;
                int next = (int)Math.Round(anchoredBar - anchorRatio * newCount,
                                           MidpointRounding.AwayFromZero);
                int maxStart = dataTotal - newCount;
                if (next < 0) next = 0;
                if (next > maxStart) next = maxStart;
                return next;
            }

            /// <summary>
            /// While dragging, pixels become whole bars rounded away from zero (20 px at width 8 is
            /// 2.5, so 3 bars). Dragging right shows older bars. Without a drag it repaints only
            /// when the hovered bar or the pointer's y changes.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (_panning && Owner != null && Owner.Bars != null && Owner.Bars.Count > 0 && _lastBarW > 0)
                {
                    int n = _lastCount > 0 ? _lastCount : Owner.VisibleCount;
                    if (n == int.MaxValue || n > Owner.Bars.Count) n = Owner.Bars.Count;
                    int maxStart = Math.Max(0, Owner.Bars.Count - n);
                    int deltaBars = (int)Math.Round((e.X - _panStartX) / _lastBarW, MidpointRounding.AwayFromZero);
                    int next = _panOriginStart - deltaBars;
                    if (next < 0) next = 0;
                    if (next > maxStart) next = maxStart;
                    if (next != _lastStart)
                    {
                        _lastStart = next;
                        // Preserve history viewing during a pan; reaching the
                        // right edge switches back to following the latest bar.
                        _viewStart = next >= maxStart ? -1 : next;
                        _panMoved = true;
                        _hover = IndexAt(e.X);
                        Invalidate();
                    }
                    return;
                }
                int h = IndexAt(e.X);
                if (h != _hover || e.Y != _hoverY) { _hover = h; _hoverY = e.Y; Invalidate(); }
            }
            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = -1; _hoverY = -1; Invalidate(); }

            /// <summary>按鼠标 x 算出落在哪根 K 线上（基于最近一次绘制的尺寸）</summary>
            private int IndexAt(int mouseX)
            {
                // Returns -1 before the first paint, left of the plot, or past the last bar.
                if (_lastBarW <= 0) return -1;
                float rel = mouseX - ML;
                if (rel < 0) return -1;
                int si = (int)(rel / _lastBarW);
                int idx = _lastStart + si;
                if (idx < 0 || Owner == null || Owner.Bars == null) return -1;
                if (idx >= Owner.Bars.Count) return -1;
                return idx;
            }

            /// <summary>
            /// An out-of-range pen index maps to bar 0 instead of throwing.
            /// </summary>
            private static int BiStartIndex(ChanResult r, int biIdx)
            {
                if (biIdx < 0 || biIdx >= r.Bis.Count) return 0;
                return StartDrawIndex(r, r.Bis[biIdx]);
            }

            private static int BiEndIndex(ChanResult r, int biIdx)
            {
                if (biIdx < 0 || biIdx >= r.Bis.Count) return 0;
                return EndDrawIndex(r, r.Bis[biIdx]);
            }

            /// <summary>
            /// Quantizes to quarter pixels and packs x into the high and y into the low 32 bits.
            /// This lets a vertex shared by two adjacent pens be dotted once.
            /// </summary>
            private static long DotKey(float x, float y)
            {
                long xs = (long)Math.Round(x * 4.0);
                long ys = (long)Math.Round(y * 4.0);
                // Masking y keeps a negative y from sign-extending into the x bits.
                return (xs << 32) ^ (ys & 0xFFFFFFFFL);
            }

            /// <summary>
            /// Prefers the source bar of the starting fractal when its index is valid, else the
            /// object's own SrcStart.
            /// </summary>
            private static int StartDrawIndex(ChanResult r, Bi b)
            {
                if (b == null) return 0;
                if (r != null && b.StartFx >= 0 && b.StartFx < r.Fxs.Count)
                    return r.Fxs[b.StartFx].SrcIndex;
                return b.SrcStart;
            }

            private static int EndDrawIndex(ChanResult r, Bi b)
            {
                if (b == null) return 0;
                if (r != null && b.EndFx >= 0 && b.EndFx < r.Fxs.Count)
                    return r.Fxs[b.EndFx].SrcIndex;
                return b.SrcEnd;
            }

            private static int DuanStartIndex(ChanResult r, int duanIdx)
            {
                if (duanIdx < 0 || duanIdx >= r.Duans.Count) return 0;
                var b = r.Duans[duanIdx];
                return StartDrawIndex(r, b);
            }

            private static int DuanEndIndex(ChanResult r, int duanIdx)
            {
                if (duanIdx < 0 || duanIdx >= r.Duans.Count) return 0;
                var b = r.Duans[duanIdx];
                return EndDrawIndex(r, b);
            }
            /// <summary>时间→索引的二分（找 ≤t 的位置）。给 DLL 段中枢算时间范围用</summary>
            private static int BarIndexAt(List<Bar> bars, DateTime t)
            {
                int lo = 0, hi = bars.Count - 1, idx = -1;
                while (lo <= hi)
                {
                    int mid = (lo + hi) / 2;
                    if (bars[mid].Time <= t) { idx = mid; lo = mid + 1; }
                    else hi = mid - 1;
                }
                return idx;
            }
            /// <summary>
            /// Draws 6 horizontal lines with price labels (two decimals from 100 up, three below)
            /// and about 8 date ticks; times at midnight show a date only. With 150 visible bars a
            /// tick falls every 18 bars.
            /// </summary>
            void DrawGrid(Graphics g, FuncX fx, FuncY fy, List<Bar> bars, int start, int total, int n, int plotW, int plotH)
            {
                bool dark = Owner != null && Owner.ShowBlackBackground;
                Color gridC = dark ? Color.FromArgb(43, 47, 56) : Color.FromArgb(238, 238, 240);
                Color axisC = dark ? Color.FromArgb(66, 71, 82) : Color.FromArgb(215, 215, 220);
                Color textC = dark ? Color.FromArgb(175, 181, 192) : Color.FromArgb(110, 110, 110);
                using (var gridPen = new Pen(gridC))
                using (var axisPen = new Pen(axisC))
                using (var font = new Font("Microsoft YaHei UI", 7.5f))
                using (var brush = new SolidBrush(textC))
                {
                    // 横线（价格）：等分 5 格
                    for (int i = 0; i <= 5; i++)
                    {
                        float y = MT + plotH * i / 5f;
                        g.DrawLine(gridPen, ML, y, ML + plotW, y);
                        double pv = fy.Max - (fy.Max - fy.Min) * i / 5.0;
                        string lab = pv >= 100 ? pv.ToString("F2") : pv.ToString("F3");
                        g.DrawString(lab, font, brush, ML + plotW + 4, y - 7);
                    }
                    // 日期刻度：可见区间约分 8 段
                    int step = Math.Max(1, n / 8);
                    for (int i = start; i < total; i += step)
                    {
                        float x = fx.X(i);
                        g.DrawLine(axisPen, x, MT + plotH, x, MT + plotH + 4);
                        string txt = bars[i].Time.ToString(bars[i].Time.Hour == 0 && bars[i].Time.Minute == 0 ? "yy-MM-dd" : "MM-dd HH:mm");
                        var sz = g.MeasureString(txt, font);
                        g.DrawString(txt, font, brush, x - sz.Width / 2f, MT + plotH + 5);
                    }
                }
            }
            /// <summary>
            /// Joins arr over [start, total) as a polyline; skipped when the array is shorter than
            /// total or fewer than two points are visible.
            /// </summary>
            void DrawLine(Graphics g, double[] arr, int start, int total, FuncX fx, YMap map, Color c, int plotW)
            {
                if (arr == null || arr.Length < total || total - start < 2) return;
                var pts = new PointF[total - start];
                for (int i = start; i < total; i++) pts[i - start] = new PointF(fx.X(i), map(arr[i]));
                using (var pen = new Pen(c, 1.1f)) g.DrawLines(pen, pts);
            }

            /// <summary>贴近图顶(top)向下、图底(bottom)向上躲避，超出可见区仍兜底夹住。</summary>
            public static RectangleF ResolveLabel(RectangleF want, bool buy, List<RectangleF> used, float topLimit, float bottomLimit)
            {
                float step = want.Height + 8;
                float minY = topLimit;
                float maxY = bottomLimit - want.Height;
                if (maxY < minY) maxY = minY;
                var dir = buy ? new[] { 1f, -1f } : new[] { -1f, 1f };
                for (int tier = 0; tier <= 14; tier++)
                    for (int di = 0; di < 2; di++)
                    {
                        if (tier == 0 && di > 0) continue;
                        float y = want.Y + dir[di] * step * tier;
                        if (y < minY) y = minY;
                        if (y > maxY) y = maxY;
                        var rc = new RectangleF(want.X, y, want.Width, want.Height);
                        if (!LabelHits(rc, used)) return rc;
                    }
                float fy = want.Y;
                if (fy < minY) fy = minY;
                if (fy > maxY) fy = maxY;
                return new RectangleF(want.X, fy, want.Width, want.Height);
            }

            /// <summary>
            /// Both rectangles are padded by 10 px sideways and 3 px vertically, so labels need
            /// about 20 px horizontal and 6 px vertical clearance.
            /// </summary>
            private static bool LabelHits(RectangleF rc, List<RectangleF> used)
            {
                var padded = LabelProbe(rc);
                for (int i = 0; i < used.Count; i++)
                    if (LabelProbe(used[i]).IntersectsWith(padded)) return true;
                return false;
            }

            private static RectangleF LabelProbe(RectangleF rc)
            {
                return new RectangleF(rc.X - 10, rc.Y - 3, rc.Width + 20, rc.Height + 6);
            }

            /// <summary>
            /// Pulls a rectangle vertically inside the limits, with the bottom limit winning if the
            /// rectangle is taller than the range.
            /// </summary>
            private static RectangleF ClampLabel(RectangleF rc, float topLimit, float bottomLimit)
            {
                if (rc.Y < topLimit) rc.Y = topLimit;
                if (rc.Y + rc.Height > bottomLimit) rc.Y = bottomLimit - rc.Height;
                return rc;
            }

            /// <summary>
            /// Draws a diamond 12 px (pen) or 26 px (segment) off the price: below for buy, above
            /// for sell. A label is placed by ResolveLabel and joined by a guide. Candidates use a
            /// dotted pen and an amber colour; segment labels get a border.
            /// </summary>
            private static void DrawPivotLabels(Graphics g, List<ChartPivotLabel> labels, int start, int end,
                FuncX fx, FuncY fy, List<RectangleF> usedLabels, bool dark, float top, float bottom, float width)
            {
                using (var font=new Font("Microsoft YaHei UI",8f,FontStyle.Bold))
                foreach(var label in labels){
                    // Pivots outside [start, end) are skipped, so they do not reserve label space.
                    if(label.BarIndex<start||label.BarIndex>=end)continue;
                    float x=fx.X(label.BarIndex),y=fy.Y(label.Price);
                    Color color=label.Segment?(label.Buy?Color.FromArgb(40,110,200):Color.FromArgb(130,40,160))
                        :(label.Buy?Color.FromArgb(210,30,30):Color.FromArgb(0,140,65));
                    if(dark)color=label.Segment?(label.Buy?Color.FromArgb(100,185,255):Color.FromArgb(224,130,240))
                        :(label.Buy?Color.FromArgb(255,110,110):Color.FromArgb(80,220,145));
                    if(label.Candidate)color=dark?Color.FromArgb(235,185,95):Color.FromArgb(165,105,10);
                    float direction=label.Buy?1:-1,markerY=y+direction*(label.Segment?26:12);
                    var diamond=new[]{new PointF(x,markerY-4),new PointF(x+4,markerY),new PointF(x,markerY+4),new PointF(x-4,markerY)};
                    using(var pen=new Pen(color,1.3f)){if(label.Candidate)pen.DashStyle=DashStyle.Dot;
                        g.DrawLine(pen,x,y+direction*2,x,markerY-direction*4);g.DrawPolygon(pen,diamond);}
                    var size=g.MeasureString(label.Text,font);
                    var rect=new RectangleF(x-size.Width/2f-2,label.Buy?markerY+5:markerY-size.Height-5,size.Width+4,size.Height);
                    rect.X=Math.Max(4,Math.Min(rect.X,width-rect.Width-4));
                    rect=ResolveLabel(rect,label.Buy,usedLabels,top,bottom);usedLabels.Add(rect);
                    DrawSignalGuide(g,rect,x,markerY,color);
                    using(var back=new SolidBrush(dark?Color.FromArgb(240,28,31,38):Color.FromArgb(246,255,255,255)))g.FillRectangle(back,rect);
                    if(label.Segment)using(var border=new Pen(color))g.DrawRectangle(border,rect.X,rect.Y,rect.Width,rect.Height);
                    using(var text=new SolidBrush(color))g.DrawString(label.Text,font,text,rect.X+2,rect.Y);
                }
            }

            /// <summary>
            /// Only daily-direction marks with a negative net point upward; all others sit below
            /// the price. The marker is kept at least 8 px inside the plot. The label then avoids
            /// earlier labels, and a dotted leader joins marker and label when they are more than 2
            /// px apart.
            /// </summary>
            private static void DrawMainBuildMarks(Graphics g, List<MainBuildMark> marks, int start, int total,
                FuncX fx, FuncY fy, List<RectangleF> usedLabels, bool dark, float topLimit, float bottomLimit)
            {
                using (var font = new Font("Microsoft YaHei UI", 7.5f, FontStyle.Bold))
                {
                    for (int index = 0; index < marks.Count; index++)
                    {
                        var mark = marks[index];
                        if (mark == null || mark.BarIndex < start || mark.BarIndex >= total) continue;
                        float x = fx.X(mark.BarIndex), y = fy.Y(mark.Price);
                        bool fundDown = mark.IsDailyDirection && mark.MainNet < 0;
                        float direction = fundDown ? -1 : 1;
                        float safeMarkY = y + (fundDown ? -11 : 11);
                        if (safeMarkY > bottomLimit - 8) safeMarkY = bottomLimit - 8;
                        if (safeMarkY < topLimit + 8) safeMarkY = topLimit + 8;
                        Color color;
                        if (mark.Kind == MainBuildMarkKind.MainFund)
                            color = mark.MainNet == 0 ? Color.Gray
                                : mark.MainNet < 0 ? (dark ? Color.FromArgb(80,210,160) : Color.FromArgb(0,128,80))
                                : (dark ? Color.FromArgb(255,183,66) : Color.FromArgb(220,94,0));
                        else if (mark.Kind == MainBuildMarkKind.Bottom)
                            color = dark ? Color.FromArgb(80,196,255) : Color.FromArgb(0,112,190);
                        else if (mark.Kind == MainBuildMarkKind.BottomConfirm)
                            color = dark ? Color.FromArgb(255,190,82) : Color.FromArgb(218,112,0);
                        else if (mark.Kind == MainBuildMarkKind.BottomTurn)
                            color = dark ? Color.FromArgb(112,220,150) : Color.FromArgb(0,145,78);
                        else color = dark ? Color.FromArgb(255,104,166) : Color.FromArgb(190,24,92);
                        using (var link = new Pen(Color.FromArgb(190, color), 1f))
                            g.DrawLine(link, x, y + (fundDown ? -2 : 2), x,
                                safeMarkY + (fundDown ? 4 : -4));
                        if (mark.Kind == MainBuildMarkKind.MainFund)
                        {
                            var diamond = new[]{
                                new PointF(x,safeMarkY-5),new PointF(x+5,safeMarkY),
                                new PointF(x,safeMarkY+5),new PointF(x-5,safeMarkY)};
                            using (var brush=new SolidBrush(color)) g.FillPolygon(brush, diamond);
                        }
                        else if (mark.Kind == MainBuildMarkKind.Bottom)
                        {
                            using (var pen=new Pen(color,1.8f))
                            {
                                g.DrawLine(pen,x-5,safeMarkY+3,x,safeMarkY-4);
                                g.DrawLine(pen,x,safeMarkY-4,x+5,safeMarkY+3);
                            }
                        }
                        else if (mark.Kind == MainBuildMarkKind.BottomConfirm)
                        {
                            using (var pen=new Pen(color,1.8f))
                            {
                                g.DrawEllipse(pen,x-5,safeMarkY-5,10,10);
                                g.DrawLine(pen,x-3,safeMarkY,x-1,safeMarkY+3);
                                g.DrawLine(pen,x-1,safeMarkY+3,x+4,safeMarkY-3);
                            }
                        }
                        else if (mark.Kind == MainBuildMarkKind.BottomTurn)
                        {
                            using (var pen=new Pen(color,1.8f)) g.DrawEllipse(pen,x-5,safeMarkY-5,10,10);
                        }
                        else
                        {
                            var tri = new[]{new PointF(x,safeMarkY-5),new PointF(x-5,safeMarkY+4),new PointF(x+5,safeMarkY+4)};
                            using (var brush=new SolidBrush(color)) g.FillPolygon(brush, tri);
                        }
                        string text = mark.Label;
                        var size = g.MeasureString(text, font);
                        var want = new RectangleF(x - size.Width / 2f - 3,
                            fundDown ? safeMarkY - size.Height - 7 : safeMarkY + 6,
                            size.Width + 6, size.Height + 1);
                        // The whole tag must enter the visible chart before free-space
                        // search starts; otherwise its right edge is clipped by the
                        // panel even though its nominal x/y are in range.
                        want.X = Math.Max(4, Math.Min(want.X, g.VisibleClipBounds.Right - want.Width - 4));
                        RectangleF rect = ResolveLabel(want, !fundDown, usedLabels,
                            topLimit, bottomLimit);
                        usedLabels.Add(rect);
                        // A label placed below the marker gets a leader from the marker's bottom
                        // to the label's top; otherwise from the marker's top to the label's
                        // bottom.
                        float targetY = rect.Y > safeMarkY ? rect.Y : rect.Bottom;
                        float anchorY = rect.Y > safeMarkY ? safeMarkY + 5 : safeMarkY - 5;
                        using (var link=new Pen(Color.FromArgb(145,color),1f)
                               {DashStyle=DashStyle.Dot})
                            if (Math.Abs(targetY-anchorY)>2) g.DrawLine(link,x,anchorY,x,targetY);
                        using (var back=new SolidBrush(dark ? Color.FromArgb(232,25,29,36) : Color.FromArgb(242,255,255,255)))
                            g.FillRectangle(back, rect);
                        using (var border=new Pen(Color.FromArgb(205,color),1f)) g.DrawRectangle(border,rect.X,rect.Y,rect.Width,rect.Height);
                        using (var textBrush = new SolidBrush(color)) g.DrawString(text, font, textBrush, rect.X + 3, rect.Y);
                    }
                }
            }

            /// <summary>
            /// Draws a faint leader from the arrow to the nearest point on the label; skipped when
            /// that point is within 6 px in both directions.
            /// </summary>
            private static void DrawSignalGuide(Graphics g, RectangleF label, float x, float arrowY, Color color)
            {
                float targetX = Math.Max(label.Left + 2, Math.Min(x, label.Right - 2));
                float targetY = arrowY < label.Top ? label.Top : arrowY > label.Bottom ? label.Bottom : arrowY;
                if (Math.Abs(arrowY - targetY) < 6 && Math.Abs(x - targetX) < 6) return;
                using (var pen = new Pen(Color.FromArgb(130, color), .8f))
                    g.DrawLine(pen, x, arrowY, targetX, targetY);
            }

            /// <summary>
            /// Paints layers in a fixed order, so later layers sit on top and earlier ones claim
            /// label space first. It also stores the window and bar width for the mouse handlers. A
            /// plot under 40 px either way paints nothing but the background.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                bool dark = Owner != null && Owner.ShowBlackBackground;
                var bars = Owner == null ? null : Owner.Bars; var r = Owner == null ? null : Owner.Result;
                // Without data, shows a centred loading or no-data message.
                if (bars == null || r == null || bars.Count == 0)
                {
                    using (var f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    using (var b = new SolidBrush(dark ? Color.FromArgb(190,194,202) : Color.Gray))
                        g.DrawString(Owner != null && Owner.IsLoading ? "正在加载 " + Periods.Name(Owner.CurrentPeriod) + " 数据..." : "暂无数据", this.Font, b, ClientRectangle, f);
                    return;
                }

                int total = bars.Count;
                // The window is [start, end) of n bars; in follow mode start is total − n.
                int n = Owner.VisibleCount; if (n > total) n = total;
                int maxStart = total - n;
                int start = _viewStart < 0 ? maxStart : _viewStart;
                if (start < 0) start = 0;
                if (start > maxStart) start = maxStart;
                // Writes the clamped start back, so a shorter bar list cannot leave _viewStart
                // past the data.
                if (_viewStart >= 0) _viewStart = start;
                int end = start + n;       // [start, end)
                _lastStart = start; _lastCount = n;
                // 76 px are reserved below the price plot when MACD is shown.
                int macdPaneHeight = Owner.ShowMacd ? 76 : 0;          // MACD 副图高度
                int plotW = this.ClientSize.Width - ML - MR;
                int plotTop = MT;
                int plotH = this.ClientSize.Height - MT - MB - macdPaneHeight;
                if (plotW < 40 || plotH < 40) return;

                float barW = (float)plotW / n;
                _lastBarW = barW;

                // The price range covers visible highs and lows plus any pen pivot overlapping the
                // window, then gets 6% padding on each side: 10–20 becomes 9.4–20.6.
                double ymin = double.MaxValue, ymax = double.MinValue;
                for (int i = start; i < end; i++)
                {
                    if (bars[i].Low < ymin) ymin = bars[i].Low;
                    if (bars[i].High > ymax) ymax = bars[i].High;
                }
                foreach (var zs in r.Zss)
                {
                    int zsStart = BiStartIndex(r, zs.StartBi), zsEnd = BiEndIndex(r, zs.EndBi);
                    if (zsEnd >= start && zsStart < end)
                    {
                        if (zs.ZD < ymin) ymin = zs.ZD;
                        if (zs.GG > ymax) ymax = zs.GG;
                    }
                }
                // A flat range is widened by one unit, so the padding and the y mapping stay well
                // defined.
                if (ymax <= ymin) ymax = ymin + 1;
                double pad = (ymax - ymin) * 0.06;
                ymin -= pad; ymax += pad;

                FuncX fx = new FuncX(start, barW, ML); FuncY fy = new FuncY(ymin, ymax, plotTop, plotH);
                ChartWickAnchors wicks = new ChartWickAnchors(r); DrawGrid(g, fx, fy, bars, start, end, n, plotW, plotH);

                // ——— 段/笔中枢（半透明填充，最先画作为底层）———
                var usedLabels = new List<RectangleF>();  // 收集所有标记标签的位置，用于避让
                float topLim = plotTop;
                float bottomLim = plotTop + plotH;
                if (Owner.ShowDuan)
                foreach (var zs in r.DuanZss)
                {
                    // Externally sourced segment pivots carry times, found in the bars by binary
                    // search; otherwise they are placed through segment indexes.
                    int bs = r.SegmentDisplaySource.Length>0 ? BarIndexAt(bars, zs.StartTime) : DuanStartIndex(r, zs.StartBi);
                    int be = r.SegmentDisplaySource.Length>0 ? BarIndexAt(bars, zs.EndTime) : DuanEndIndex(r, zs.EndBi);
                    if (be < start || bs >= end) continue;
                    // A box starts at the centre of its first visible bar and ends one bar width
                    // past the centre of its last visible bar, clipped to the window.
                    float x0 = fx.X(Math.Max(bs, start)), x1 = fx.X(Math.Min(be, end - 1)) + barW;
                    float yTop = fy.Y(zs.ZG), yBot = fy.Y(zs.ZD);
                    var rc = new RectangleF(x0, Math.Min(yTop, yBot), Math.Max(1, x1 - x0), Math.Max(1, Math.Abs(yBot - yTop)));
                    using (var fill = new SolidBrush(Color.FromArgb(26, 80, 90, 200))) g.FillRectangle(fill, rc);
                    using (var pen = new Pen(zs.Finished ? Color.FromArgb(205, 80, 70, 195) : Color.FromArgb(140, 130, 130, 210), 1.6f) { DashStyle = zs.Finished ? DashStyle.Solid : DashStyle.Dash })
                        g.DrawRectangle(pen, rc.X, rc.Y, rc.Width, rc.Height);
                    // 段中枢标签：放在中枢框内左下角
                    if (rc.Width > 84)   // ← 只在框够宽时才显示文字，防止挡住框内的笔中枢
                        using (var b2 = new SolidBrush(Color.FromArgb(205, 70, 55, 175)))
                        using (var f2 = new Font("Microsoft YaHei UI", 7.5f))
                            g.DrawString(string.Format("段中枢 {0:F2}~{1:F2}", zs.ZD, zs.ZG),
                                f2, b2, rc.X + 3, rc.Y + rc.Height - 13);
                }

                if (Owner.ShowZs)
                foreach (var zs in r.Zss)
                {
                    int bs = BiStartIndex(r, zs.StartBi), be = BiEndIndex(r, zs.EndBi);
                    if (be < start || bs >= end) continue;
                    float x0 = fx.X(Math.Max(bs, start)), x1 = fx.X(Math.Min(be, end - 1)) + barW;
                    float yTop = fy.Y(zs.ZG), yBot = fy.Y(zs.ZD);
                    var r2 = new RectangleF(x0, Math.Min(yTop, yBot), Math.Max(1, x1 - x0), Math.Max(1, Math.Abs(yBot - yTop)));
                    using (var b = new SolidBrush(Color.FromArgb(24, 255, 170, 40))) g.FillRectangle(b, r2);
                    using (var pen = new Pen(zs.Finished ? Color.FromArgb(210, 140, 20) : Color.FromArgb(140, 200, 120, 0), 1.2f) { DashStyle = zs.Finished ? DashStyle.Solid : DashStyle.Dash })
                        g.DrawRectangle(pen, r2.X, r2.Y, r2.Width, r2.Height);
                    if (r2.Width>54)   // ← 只在框够宽时才显示文字
                        using (var b2 = new SolidBrush(Color.FromArgb(190, 130, 10)))
                        using (var f2 = new Font("Microsoft YaHei UI", 7.5f))
                            g.DrawString(string.Format("笔中枢#{0} {1:F2}~{2:F2}", zs.Index + 1, zs.ZD, zs.ZG),
                                f2, b2, r2.X + 3, r2.Y + 1);
                }

                // 筹码分布（成本分布）：贴右侧画布边缘横向堆的直方图，跟 K 线共用右侧价格刻度，同价自动对齐
                int qi = _hover >= start && _hover < end ? _hover : end - 1;
                Scan.ChipDist.Result chip = Owner.ShowChip ? Owner.GetChip(qi) : null;
                if (chip != null && chip.Valid && chip.Chips != null && chip.ChipStep > 0 && ymax > ymin)
                {
                    double chipMax = 0;
                    for (int ci = 0; ci < chip.Chips.Length; ci++) if (chip.Chips[ci] > chipMax) chipMax = chip.Chips[ci];
                    if (chipMax > 0)
                    {
                        // The split price is the snapshot's own price, or the bar's close when the
                        // snapshot has none.
                        double cur = chip.AsOfPrice > 0 ? chip.AsOfPrice : bars[qi].Close;
                        float maxW = plotW * 0.27f;          // 最长的一处 = 图宽 27%（贴右边缘往左长）
                        float right = ML + plotW;            // 右边缘
                        // Each bucket's height is ChipStep scaled to pixels, at least 1.2: a 400
                        // px plot with range 10 and step 0.05 gives 2 px.
                        float barH = Math.Max(1.2f, (float)(plotH * chip.ChipStep / (ymax - ymin)));
                        for (int ci = 0; ci < chip.Chips.Length; ci++)
                        {
                            if (chip.Chips[ci] <= 0) continue;
                            double price = chip.ChipLo + (ci + 0.5) * chip.ChipStep;   // 直方柱按这个档位的中间价定位
                            float y = fy.Y(price);
                            // Buckets more than one bucket height outside the plot are skipped.
                            if (y < plotTop - barH || y > plotTop + plotH + barH) continue;
                            // Widths are relative to the largest bucket; slivers under half a
                            // pixel are not drawn.
                            float w = (float)(chip.Chips[ci] / chipMax) * maxW;
                            if (w < .5f) continue;
                            // Buckets at or below the split price are red, those above are blue.
                            Color c = price <= cur ? Color.FromArgb(112, 224, 62, 62) : Color.FromArgb(100, 58, 128, 224);
                            using (var br = new SolidBrush(c))
                                g.FillRectangle(br, right - w, y - barH / 2f, w, barH);   // 从右边缘往左长
                        }
                    }
                }

                for (int i = start; i < end; i++)
                {
                    Bar b = bars[i];
                    float cx = fx.X(i);
                    float po = fy.Y(b.Open), pc = fy.Y(b.Close), ph = fy.Y(b.High), pl = fy.Y(b.Low);
                    // A close equal to the open counts as up. Up candles are filled and down
                    // candles outlined, and the body is 68% of the slot, at least 1 px.
                    bool up = b.Close >= b.Open;
                    bool us = Owner != null && Owner.ShowUsColor;
                    Color c = up
                        ? (us ? Color.FromArgb(20,160,80)  : Color.FromArgb(220,40,40))    // 涨: A股红 / 美股绿
                        : (us ? Color.FromArgb(220,40,40)  : Color.FromArgb(20,160,80));    // 跌: A股绿 / 美股红
                    using (var pen = new Pen(c, 1)) g.DrawLine(pen, cx, ph, cx, pl);
                    float bw = Math.Max(1, barW * 0.68f);
                    float bt = Math.Min(po, pc), bh = Math.Max(1, Math.Abs(pc - po));
                    using (var sb = new SolidBrush(c))
                        if (up) g.FillRectangle(sb, cx - bw / 2, bt, bw, bh);
                        else using (var pen = new Pen(c, 1)) g.DrawRectangle(pen, cx - bw / 2, bt, bw, bh);
                }

                if (Owner.ShowMa)
                {
                    // 均线 M5 / M10 / M20 / M108
                    int[] maP = new int[] { 5, 10, 20, 108 };
                    Color[] maC = new Color[] { Color.FromArgb(235,195,60), Color.FromArgb(225,120,225), Color.FromArgb(90,200,220), Color.FromArgb(190,130,255) };
                    // 左上角显示 4 条线的最新值（随切周期/画 N 根更新）
                    float mx = ML + 8; float my = plotTop + 4;
                    using (var legendFont = new Font("Microsoft YaHei UI", 8f))
                    for (int k = 0; k < maP.Length; k++)
                    {
                        int p = maP[k];
                        // An average whose length exceeds the bars up to end is skipped entirely,
                        // legend included.
                        if (p > end) continue;                               // 可用 K 线不够
                        var pts = new List<PointF>();
                        double s = 0; double lastVal = 0; bool haveLast = false;
                        // The running sum starts at bar 0, not at start, so averages at the left
                        // edge cover their full length; points are collected only inside the
                        // window.
                        for (int i = 0; i < end; i++)
                        {
                            s += bars[i].Close;
                            if (i >= p) s -= bars[i - p].Close;
                            if (i >= p - 1 && i >= start) pts.Add(new PointF(fx.X(i), fy.Y(s / p)));
                            // 记下最右一根“够算”的那个值，用来在左上角标这条线当前价
                            if (i >= p - 1 && i == end - 1) { lastVal = s / p; haveLast = true; }
                        }
                        if (pts.Count >= 2)
                            using (var pen = new Pen(maC[k], 1.3f))
                                g.DrawLines(pen, pts.ToArray());
                        if (haveLast)
                        {
                            string txt = "M" + p + " " + lastVal.ToString("F2") + "   ";
                            using (var br = new SolidBrush(maC[k])) g.DrawString(txt, legendFont, br, mx, my);
                            mx += g.MeasureString(txt, legendFont).Width;
                        }
                    }
                }

                if (Owner.ShowBi && r.Bis.Count > 0)
                {
                    var pts = new List<PointF>();
                    foreach (var b in r.Bis)
                    {
                        var bs = wicks.Start(b); var be = wicks.End(b);
                        // Visibility is tested on anchor indexes when wick anchors are enabled and
                        // on source indexes otherwise, but the points are always drawn at the
                        // anchors.
                        int si=wicks.Enabled?bs.Index:b.SrcStart, ei=wicks.Enabled?be.Index:b.SrcEnd;
                        if (ei < start || si >= end) continue;
                        pts.Add(new PointF(fx.X(bs.Index), fy.Y(bs.Price)));
                        pts.Add(new PointF(fx.X(be.Index), fy.Y(be.Price)));
                    }
                    if (pts.Count >= 2)
                    {
                        using (var pen = new Pen(Color.FromArgb(190, 60, 60, 200), 1.6f)) g.DrawLines(pen, pts.ToArray());
                        // Vertex dots go through DotKey, so a point shared by two pens is filled
                        // once.
                        var dots = new HashSet<long>();
                        foreach (PointF p in pts)
                            if (dots.Add(DotKey(p.X, p.Y))) g.FillEllipse(Brushes.MediumBlue, p.X - 2, p.Y - 2, 4, 4);
                        var lb = r.Bis[r.Bis.Count - 1];
                        var le = wicks.End(lb);
                        // 延伸虚线：末笔未完成，从线头画到现价(最新K线收盘=LastPrice)，表示"往哪走"
                        if (!lb.Finished && lb.HasLive && le.Index >= 0 && le.Index < end-1)
                            if((!wicks.Enabled||end==bars.Count))
                            using (var pen = new Pen(Color.FromArgb(170, 60, 60, 200), 1.3f) { DashStyle = DashStyle.Dash })
                                g.DrawLine(pen, fx.X(le.Index), fy.Y(le.Price), fx.X(end - 1), fy.Y(lb.LastPrice));
                    }
                }

                // ——— 【段】：至少 3 笔拼成的更大走势 ———
                if (Owner.ShowDuan && r.Duans.Count > 0)
                {
                    using (var pen = new Pen(Color.FromArgb(210, 70, 20, 140), 2.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        foreach (var d in r.Duans)
                        {
                            if (!d.Finished) continue;   // 只画已确认段，尚未确认的段隐藏
                            bool running = !d.Finished && d.HasLive;
                            var a = wicks.Start(d); var bEnd = wicks.End(d);
                            int ai=wicks.Enabled?a.Index:d.SrcStart, bi=wicks.Enabled?bEnd.Index:d.SrcEnd;
                            if (bi < start || ai >= end) continue;
                            float y1 = fy.Y(a.Price), y2 = fy.Y(bEnd.Price);
                            g.DrawLine(pen, fx.X(a.Index), y1, fx.X(bEnd.Index), y2);
                            // running 段：加延伸虚线作为“段级进度提示”
                            if (running && bEnd.Index < end - 1)
                                if((!wicks.Enabled||d==r.Duans[r.Duans.Count-1]&&end==bars.Count))
                                using (var pen2 = new Pen(Color.FromArgb(190, 70, 20, 140), 2f) { DashStyle = DashStyle.Dash, EndCap = LineCap.Round })
                                    g.DrawLine(pen2, fx.X(bEnd.Index), fy.Y(bEnd.Price), fx.X(end - 1), fy.Y(d.LastPrice));
                        }
                    }
                    // 端点标记（保留：方便定位但不抢眼）
                    using (var seg = new SolidBrush(Color.FromArgb(235, 70, 20, 140)))
                    {
                        foreach (var d in r.Duans)
                        {
                            if (!d.Finished) continue;   // 只标已确认段的端点，running 段隐藏
                            bool running = !d.Finished && d.HasLive;
                            var a = wicks.Start(d); var bEnd = wicks.End(d);
                            int ai=wicks.Enabled?a.Index:d.SrcStart, bi=wicks.Enabled?bEnd.Index:d.SrcEnd;
                            if (bi < start || ai >= end) continue;
                            g.FillRectangle(seg, fx.X(a.Index) - 3, fy.Y(a.Price) - 3, 6, 6);
                            if (running)
                            {
                                // running 段的终点显示空心方块(白底+边)以示区别
                                int cx = bEnd.Index;
                                using (var holder = new Pen(Color.FromArgb(235, 70, 20, 140), 2.0f))
                                { g.FillRectangle(Brushes.White, fx.X(cx) - 4, fy.Y(bEnd.Price) - 4, 8, 8);
                                  g.DrawRectangle(holder, fx.X(cx) - 4, fy.Y(bEnd.Price) - 4, 8, 8); }
                                if((!wicks.Enabled||d==r.Duans[r.Duans.Count-1]&&end==bars.Count))
                                    g.FillEllipse(seg, fx.X(end-1) - 2.5f, fy.Y(d.LastPrice) - 2.5f, 5, 5);
                            }
                            else
                                g.FillRectangle(seg, fx.X(bEnd.Index) - 3, fy.Y(bEnd.Price) - 3, 6, 6);
                        }
                    }
                }

                if (Owner.ShowFx)
                    foreach (var fxp in r.Fxs)
                    {
                        // Each fractal is placed through wick anchors by its list position, with
                        // its own source index and price as the fallback.
                        var point = wicks.Fractal(r.Fxs.IndexOf(fxp), new ChartWickAnchors.Point(fxp.SrcIndex,fxp.Price));
                        if (point.Index < start || point.Index >= end) continue;
                        float px = fx.X(point.Index), py = fy.Y(point.Price);
                        using (var b = new SolidBrush(fxp.Type == FxType.Top ? Color.FromArgb(180, 220, 40, 40) : Color.FromArgb(180, 20, 160, 80)))
                            g.FillEllipse(b, px - 2.5f, py - 2.5f, 5, 5);
                    }

                // ——— 笔级别买卖点 ———
                var biSignals = SegmentSignalLabel.ForDisplay(r, false, Owner.ShowSig, Owner.ShowLeiBi);
                if (Owner.ShowSig)
                    foreach(var biLabel in biSignals) if(!ChartSignalPresentation.Derived(biLabel.Value.Kind)){var s=biLabel.Value;
                {
                    var sigPoint = wicks.SignalPoint(s); int ix=sigPoint.Index;
                    if (ix < start || ix >= end) continue;
                    float cx = fx.X(ix), py = fy.Y(sigPoint.Price);
                    bool isBuy = Signal.IsBuy(s.Kind);
                    string sig = biLabel.Text;
                    // 颜色：力度比低于 0.4 时加深
                    Color col = isBuy ? Color.FromArgb(220, 20, 20) : Color.FromArgb(0, 150, 60);
                    // A power ratio in [0, 0.4) darkens the colour; dark mode and candidate status
                    // then override it.
                    if (s.PowerRatio >= 0 && s.PowerRatio < 0.4)
                        col = isBuy ? Color.FromArgb(180, 0, 0) : Color.FromArgb(0, 110, 40);
                    if (dark)col = isBuy ? Color.FromArgb(255,92,92) : Color.FromArgb(70,218,135);
                    bool candidate = ChartSignalPresentation.Candidate(s);
                    if (candidate)col = dark ? Color.FromArgb(180,185,195) : Color.FromArgb(100,105,115);
                    float ay = isBuy ? py + 14 : py - 14;              // 买点压在价下、卖点压在价上
                    var arrow = isBuy
                        ? new[] { new PointF(cx, py + 3), new PointF(cx - 5, ay), new PointF(cx + 5, ay) }
                        : new[] { new PointF(cx, py - 3), new PointF(cx - 5, ay), new PointF(cx + 5, ay) };
                    if (biLabel.FromHistory || candidate) using (var pen = new Pen(col, 1.4f)) g.DrawPolygon(pen, arrow);   // 历史/候选=空心
                    else      using (var b3 = new SolidBrush(col)) g.FillPolygon(b3, arrow);
                    using (var font = new Font("Microsoft YaHei UI", 7.5f, FontStyle.Bold))
                    using(var back=new SolidBrush(dark?Color.FromArgb(224,28,31,38):Color.FromArgb(235,255,255,255)))
                    using(var text=new SolidBrush(col))
                    {
                        var szS = g.MeasureString(sig, font);
                        float tx = cx - szS.Width / 2f;
                        float wantY = isBuy ? ay + 1 : ay - szS.Height - 1;
                        var wantRc = new RectangleF(tx - 2, wantY, szS.Width + 4, szS.Height);
                        // A label is first pulled inside the panel width, then moved vertically
                        // away from earlier labels. The final rectangle is registered so later
                        // labels avoid it.
                        wantRc.X = Math.Max(4, Math.Min(wantRc.X, this.ClientSize.Width - wantRc.Width - 4));
                        wantRc = ResolveLabel(wantRc, isBuy, usedLabels, topLim, bottomLim);
                        usedLabels.Add(wantRc);
                        DrawSignalGuide(g, wantRc, cx, ay, col);
                        g.FillRectangle(back,wantRc.X,wantRc.Y,wantRc.Width,wantRc.Height);
                        g.DrawString(sig, font, text, wantRc.X + 2, wantRc.Y);
                    }
                }
                }

                // ——— 类二/类三买卖点：颜色/大小明显不同于1/2/3买卖点 ———
                if (Owner.ShowLeiBi)
                foreach(var biLabel in biSignals) if(ChartSignalPresentation.Derived(biLabel.Value.Kind)){var ls=biLabel.Value;
                {
                    var sigPoint = wicks.SignalPoint(ls); int ix=sigPoint.Index;
                    if (ix < start || ix >= end) continue;
                    float cx = fx.X(ix), py = fy.Y(sigPoint.Price);
                    bool isBuy = Signal.IsBuy(ls.Kind);
                    string sig = biLabel.Text;
                    Color col = isBuy ? Color.FromArgb(215, 105, 0) : Color.FromArgb(150, 55, 160);
                    if (dark)col = isBuy ? Color.FromArgb(255,174,70) : Color.FromArgb(224,126,240); bool candidate = ChartSignalPresentation.Candidate(ls);
                    if (candidate)col = dark ? Color.FromArgb(180,185,195) : Color.FromArgb(100,105,115);
                    // Class-2/3 pen arrows reach 18 px, beyond the 14 px of 1/2/3 pen arrows, so
                    // both can stack at one bar.
                    float ay = isBuy ? py + 18 : py - 18;
                    var arrow = isBuy
                        ? new[] { new PointF(cx, py + 3), new PointF(cx - 4.5f, ay), new PointF(cx + 4.5f, ay) }
                        : new[] { new PointF(cx, py - 3), new PointF(cx - 4.5f, ay), new PointF(cx + 4.5f, ay) };
                    // Derived pen signals are always hollow, whether confirmed, historical or
                    // candidate.
                    using (var pen = new Pen(col, 1.4f)) g.DrawPolygon(pen, arrow);   // 笔级类买卖点：统一空心小三角
                    using (var font = new Font("Microsoft YaHei UI", 7.5f, FontStyle.Bold))
                    using(var back=new SolidBrush(dark?Color.FromArgb(228,38,32,26):Color.FromArgb(242,255,250,240)))
                    using(var text=new SolidBrush(col))
                    {
                        var szS = g.MeasureString(sig, font);
                        float tx = cx - szS.Width / 2f;
                        float wantY = isBuy ? ay + 1 : ay - szS.Height - 1;
                        var wantRc = new RectangleF(tx - 2, wantY, szS.Width + 4, szS.Height);
                        wantRc.X = Math.Max(4, Math.Min(wantRc.X, this.ClientSize.Width - wantRc.Width - 4));
                        wantRc = ResolveLabel(wantRc, isBuy, usedLabels, topLim, bottomLim);
                        usedLabels.Add(wantRc);                  // 只登记最终位置，后面的标记以它为准
                        DrawSignalGuide(g, wantRc, cx, ay, col);
                        g.FillRectangle(back,wantRc.X,wantRc.Y,wantRc.Width,wantRc.Height);
                        using (var border = new Pen(col, 1)) g.DrawRectangle(border,wantRc.X,wantRc.Y,wantRc.Width,wantRc.Height);
                        g.DrawString(sig, font, text, wantRc.X + 2, wantRc.Y);
                    }
                }
                }

                // Segment labels follow the same split between numbered and derived kinds, both
                // under the segment-signal toggle.
                var segSignals = SegmentSignalLabel.ForDisplay(r, true, Owner.ShowDuanSig, Owner.ShowLeiDuan);
                if (Owner.ShowDuanSig)
                foreach(var segLabel in segSignals) if(!ChartSignalPresentation.Derived(segLabel.Value.Kind)){var ds=segLabel.Value;
                {
                    var sigPoint = wicks.SignalPoint(ds); int ix=sigPoint.Index;
                    if (ix < start || ix >= end) continue;
                    float cx = fx.X(ix), py = fy.Y(sigPoint.Price);
                    bool isBuy = Signal.IsBuy(ds.Kind);
                    string sig = segLabel.Text;
                    Color col = isBuy ? Color.FromArgb(200, 40, 110, 200) : Color.FromArgb(200, 95, 30, 150);
                    if (dark)col = isBuy ? Color.FromArgb(100,185,255) : Color.FromArgb(224,116,238); bool candidate = ChartSignalPresentation.Candidate(ds);
                    if (candidate)col = dark ? Color.FromArgb(180,185,195) : Color.FromArgb(100,105,115);
                    // Segment arrows start 10 px off the price and reach 22 px, and class-2/3
                    // segment arrows reach 28 px, clear of the pen arrows.
                    float ay = isBuy ? py + 22 : py - 22;
                    var arrow = isBuy
                        ? new[] { new PointF(cx, py + 10), new PointF(cx - 6, ay), new PointF(cx + 6, ay) }
                        : new[] { new PointF(cx, py - 10), new PointF(cx - 6, ay), new PointF(cx + 6, ay) };
                    // Historical and candidate segment signals are hollow; the rest are filled.
                    if (segLabel.FromHistory || candidate) using (var pen = new Pen(col, 1.5f)) g.DrawPolygon(pen, arrow);
                    else using (var b2 = new SolidBrush(col)) g.FillPolygon(b2, arrow);
                    using (var font = new Font("Microsoft YaHei UI", 8f, FontStyle.Bold))
                    using(var back=new SolidBrush(dark?Color.FromArgb(228,27,33,44):Color.FromArgb(242,246,242,255)))
                    using(var text=new SolidBrush(col))
                    {
                        var szS = g.MeasureString(sig, font);
                        float tx = cx - szS.Width / 2f;
                        float wantY = isBuy ? ay + 1 : ay - szS.Height - 1;
                        var wantRc = new RectangleF(tx - 2, wantY, szS.Width + 4, szS.Height);
                        wantRc.X = Math.Max(4, Math.Min(wantRc.X, this.ClientSize.Width - wantRc.Width - 4));
                        wantRc = ResolveLabel(wantRc, isBuy, usedLabels, topLim, bottomLim);
                        usedLabels.Add(wantRc);
                        DrawSignalGuide(g, wantRc, cx, ay, col);
                        g.FillRectangle(back,wantRc.X,wantRc.Y,wantRc.Width,wantRc.Height);
                        using (var border = new Pen(col, 1)) g.DrawRectangle(border,wantRc.X,wantRc.Y,wantRc.Width,wantRc.Height);
                        g.DrawString(sig, font, text, wantRc.X + 2, wantRc.Y);
                    }
                }
                }

                if (Owner.ShowLeiDuan)
                foreach(var segLabel in segSignals)
                if(ChartSignalPresentation.Derived(segLabel.Value.Kind)){var ls=segLabel.Value;
                {
                    var sigPoint = wicks.SignalPoint(ls); int ix=sigPoint.Index;
                    if (ix < start || ix >= end) continue;
                    float cx = fx.X(ix), py = fy.Y(sigPoint.Price);
                    bool isBuy = Signal.IsBuy(ls.Kind);
                    string sig = segLabel.Text;
                    Color col = isBuy ? Color.FromArgb(200, 80, 130) : Color.FromArgb(130, 40, 150);
                    if (dark)col = isBuy ? Color.FromArgb(255,130,185) : Color.FromArgb(214,120,238); bool candidate = ChartSignalPresentation.Candidate(ls);
                    if (candidate)col = dark ? Color.FromArgb(180,185,195) : Color.FromArgb(100,105,115);
                    float ay = isBuy ? py + 28 : py - 28;
                    var arrow = isBuy
                        ? new[] { new PointF(cx, py + 10), new PointF(cx - 5, ay), new PointF(cx + 5, ay) }
                        : new[] { new PointF(cx, py - 10), new PointF(cx - 5, ay), new PointF(cx + 5, ay) };
                    using (var pen = new Pen(col, 1.6f)) g.DrawPolygon(pen, arrow);
                    using (var font = new Font("Microsoft YaHei UI", 8f, FontStyle.Bold))
                    using(var back=new SolidBrush(dark?Color.FromArgb(230,37,29,43):Color.FromArgb(246,250,244,255)))
                    using(var text=new SolidBrush(col))
                    {
                        var szS = g.MeasureString(sig, font);
                        float tx = cx - szS.Width / 2f;
                        float wantY = isBuy ? ay + 1 : ay - szS.Height - 1;
                        var wantRc = new RectangleF(tx - 2, wantY, szS.Width + 4, szS.Height);
                        wantRc.X = Math.Max(4, Math.Min(wantRc.X, this.ClientSize.Width - wantRc.Width - 4));
                        wantRc = ResolveLabel(wantRc, isBuy, usedLabels, topLim, bottomLim);
                        usedLabels.Add(wantRc);
                        DrawSignalGuide(g, wantRc, cx, ay, col);
                        g.FillRectangle(back,wantRc.X,wantRc.Y,wantRc.Width,wantRc.Height);
                        using (var border = new Pen(col, 1)) g.DrawRectangle(border,wantRc.X,wantRc.Y,wantRc.Width,wantRc.Height);
                        g.DrawString(sig, font, text, wantRc.X + 2, wantRc.Y);
                    }
                }
                }

                // Pen pivot labels are placed after all signal labels, so they move out of the
                // signals' way rather than the reverse.
                if (Owner.ShowBiPivots)
                    DrawPivotLabels(g,ChartPivotLabel.ForDisplay(r,false,Owner.ShowBiPivots),start,end,fx,fy,usedLabels,dark,
                        topLim, bottomLim, ClientSize.Width);
                if (Owner.ShowDuanPivots)
                    DrawPivotLabels(g,ChartPivotLabel.ForDisplay(r,true,Owner.ShowDuanPivots),start,end,fx,fy,usedLabels,dark,
                        topLim, bottomLim, ClientSize.Width);

                // Main-build marks are placed last, so their labels avoid every signal and pivot
                // label.
                if (Owner.ShowMainBuild && Owner.MainBuildMarks != null && Owner.MainBuildMarks.Count>0)
                    DrawMainBuildMarks(g, Owner.MainBuildMarks, start, end, fx, fy, usedLabels,
                        dark, topLim, bottomLim);

                // ——— MACD 副图：DIF/DEA 线 + 红绿柱 ———
                if (Owner.ShowMacd && r.Macd.Length == bars.Count && macdPaneHeight > 0)
                {
                    // The pane starts 10 px below the price plot and is 76 − 22 = 54 px high, so a
                    // full-scale bar is 27 px from the zero line.
                    int top = plotTop + plotH + 10, h = macdPaneHeight - MB;
                    double max = 0;
                    for (int i = start; i < end; i++) max = Math.Max(max, Math.Abs(r.Macd[i]));
                    if (max <= 0) max = 1;
                    float zero = top + h / 2f;
                    using (var axis = new Pen(dark ? Color.FromArgb(75, 80, 90) : Color.FromArgb(220, 220, 220)))
                        g.DrawLine(axis, ML, zero, ML + plotW, zero);
                    for (int i = start; i < end; i++)
                    {
                        float x = fx.X(i);
                        float v = (float)(r.Macd[i] / max * (h / 2.0));
                        bool us = Owner != null && Owner.ShowUsColor;
                        // Histogram colours follow the US colour toggle in the same way as the
                        // candles.
                        Color c = r.Macd[i] >= 0
                            ? (us ? Color.FromArgb(20,160,80) : Color.FromArgb(200,40,40))
                            : (us ? Color.FromArgb(200,40,40) : Color.FromArgb(20,160,80));
                        float w = Math.Max(1, barW * .6f);
                        using (var b = new SolidBrush(c)) g.FillRectangle(b, x - w / 2, Math.Min(zero, zero - v), w, Math.Max(1, Math.Abs(v)));
                    }
                    DrawLine(g, r.Dif, start, end, fx, (double v) => (float)(zero - v / max * (h / 2.0)), Color.FromArgb(230,150,20), plotW);
                    DrawLine(g, r.Dea, start, end, fx, (double v) => (float)(zero - v / max * (h / 2.0)), Color.FromArgb(40,90,200), plotW);
                    using (var font=new Font("Microsoft YaHei UI",7.5f))
                    using (var br=new SolidBrush(dark?Color.FromArgb(180, 185, 195):Color.Gray))
                        g.DrawString("MACD(12,26,9)",font,br,ML+4,top-2);
                }

                // ——— 筹码摘要框（左上角）———
                if (Owner.ShowChip && chip != null && chip.Valid)
                {
                    double cur = chip.AsOfPrice > 0 ? chip.AsOfPrice : bars[qi].Close;
                    string[] lines = Scan.ChipDist.Diagnose(chip, cur);
                    // The heading date is the snapshot's own as-of time, or the bar's time when it
                    // has none.
                    DateTime asOf = chip.AsOfTime > DateTime.MinValue ? chip.AsOfTime : bars[qi].Time;
                    string head = "筹码 " + asOf.ToString("MM-dd") + "  获利 " + (chip.ProfitRatio * 100).ToString("F0") + "%  均本 "
                        + Scan.ChipDist.FormatPrice(chip.AvgCost) + "  90% " + Scan.ChipDist.FormatPrice(chip.Lo90) + "~" + Scan.ChipDist.FormatPrice(chip.Hi90);
                    using (var font = new Font("Microsoft YaHei UI", 8f))
                    using (var bold = new Font("Microsoft YaHei UI", 8f, FontStyle.Bold))
                    {
                        float boxW = g.MeasureString(head, font).Width;
                        foreach (string line in lines)
                        {
                            // Lines beginning with the position or state keyword are set in bold,
                            // and the box width is measured with the font each line is drawn in.
                            bool key = line.StartsWith("位置 ") || line.StartsWith("状态 ");
                            boxW = Math.Max(boxW, g.MeasureString(line, key ? bold : font).Width);
                        }
                        boxW += 10;
                        // Box height is 19 for the heading, plus 14 per line, plus 5.
                        float boxH = 19 + lines.Length * 14 + 5;
                        var box = new RectangleF(ML + 5, plotTop + 5, boxW, boxH);
                        using (var back = new SolidBrush(dark ? Color.FromArgb(235, 27, 30, 36) : Color.FromArgb(232, 255, 255, 255)))
                            g.FillRectangle(back, box);
                        using (var border = new Pen(dark ? Color.FromArgb(90, 98, 112) : Color.FromArgb(190, 190, 190)))
                            g.DrawRectangle(border, box.X, box.Y, box.Width, box.Height);
                        using (var text = new SolidBrush(dark ? Color.FromArgb(225, 228, 235) : Color.FromArgb(55, 55, 55)))
                        {
                            g.DrawString(head, font, text, box.X + 5, box.Y + 3);
                            float y = box.Y + 18;
                            foreach (string line in lines)
                            {
                                bool key = line.StartsWith("位置 ") || line.StartsWith("状态 ");
                                g.DrawString(line, key ? bold : font, text, box.X + 5, y);
                                y += 14;
                            }
                        }
                    }
                }

                // ——— 十字瞄准线 ———
                using (var cp = new Pen(dark?Color.FromArgb(150,190,195,205):Color.FromArgb(120,90,90,90)) { DashStyle = DashStyle.Dot })
                {
                    // The horizontal crosshair is drawn only while the pointer is inside the price
                    // plot; the vertical one only for a visible hovered bar.
                    bool hasY = _hoverY >= plotTop && _hoverY <= plotTop + plotH;
                    if (hasY) g.DrawLine(cp, ML, _hoverY, ML + plotW, _hoverY);         // 横线
                    if (_hover >= start && _hover < end)
                    {
                        float hx = fx.X(_hover);
                        g.DrawLine(cp, hx, plotTop, hx, plotTop + plotH);              // 竖线
                    }
                }
                if (_hoverY >= plotTop && _hoverY <= plotTop + plotH)
                {
                    // Inverts the y mapping to get the price under the pointer: the plot bottom
                    // gives ymin and the top gives ymax.
                    double pv = ymin + (ymax - ymin) * (plotTop + plotH - _hoverY) / (double)plotH;
                    // Prices from 100 up show no decimals on the crosshair tag, smaller ones two.
                    string lab = pv >= 100 ? pv.ToString("F0") : pv.ToString("F2");      // 横线末端标价格
                    using (var font = new Font("Microsoft YaHei UI", 8f))
                    using (var br = new SolidBrush(Color.FromArgb(60, 60, 60)))
                    using (var w = new SolidBrush(Color.White))
                    {
                        var sz = g.MeasureString(lab, font);
                        float lx = ML + plotW + 2, ly = _hoverY - sz.Height / 2;
                        // The price tag is kept inside the plot vertically.
                        if (ly < plotTop) ly = plotTop;                                  // 别顶出图上边缘
                        if (ly + sz.Height > plotTop + plotH) ly = plotTop + plotH - sz.Height;
                        g.FillRectangle(br, lx, ly, sz.Width + 5, sz.Height);
                        g.DrawString(lab, font, w, lx + 2, ly);
                    }
                }
                // 悬停信息
                if (_hover >= start && _hover < end)
                {
                    var b = bars[_hover];
                    float cx = fx.X(_hover);
                    string info = string.Format("{0:MM-dd HH:mm}  开{1:F2} 高{2:F2} 低{3:F2} 收{4:F2}", b.Time, b.Open, b.High, b.Low, b.Close);
                    using (var font = new Font("Microsoft YaHei UI", 8f))
                    using (var bg = new SolidBrush(dark?Color.FromArgb(232,28,31,38):Color.FromArgb(230,245,245,245))) using (var fg = new SolidBrush(dark?Color.FromArgb(230,233,240):Color.Black))
                    {
                        var sz = g.MeasureString(info, font);
                        // The OHLC box follows the hovered bar's x but is pushed left to stay
                        // inside the panel.
                        float px = Math.Min(cx + 6, this.ClientSize.Width - sz.Width - 8);
                        g.FillRectangle(bg, px - 3, 10, sz.Width + 6, sz.Height + 2);
                        g.DrawString(info, font, fg, px, 11);
                    }
                }
            }
        }
    }
}
