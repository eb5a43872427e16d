using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Media;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>
    /// 主窗：一个总的 TabControl（也就是 ScanPanel.OuterTabs），各功能页作为卡片挂在上面；
    /// 缠论监控页（自选表 + 信号流水 + 筛选条）、菜单、状态栏、托盘和推送都在这里接起来。
    /// </summary>
    public class MainForm : Form
    {
        static readonly Color BuyColor = Color.FromArgb(200, 30, 30);
        static readonly Color SellColor = Color.FromArgb(0, 130, 60);
        static readonly SignalKind[] FilterKinds = {
            SignalKind.Buy1, SignalKind.Buy2, SignalKind.Buy3, SignalKind.Sell1, SignalKind.Sell2, SignalKind.Sell3,
            SignalKind.BottomDiv, SignalKind.TopDiv, SignalKind.LeiBuy2, SignalKind.LeiSell2, SignalKind.LeiBuy3, SignalKind.LeiSell3,
            SignalKind.MainBuild, SignalKind.MainFundIn, SignalKind.BottomCatch };
        static readonly Period[] FilterPeriods = { Period.M1, Period.M5, Period.M15, Period.M30, Period.M60, Period.Day, Period.Week };

        readonly AppConfig _cfg;
        readonly NotifyIcon _tray = new NotifyIcon();
        readonly AlertManager _alerts;
        readonly ChanMonitor _mon;
        readonly FundWatchService _fundWatch = new FundWatchService();
        readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        readonly TabPage _pageMonitor = new TabPage("缠论监控");
        readonly TabPage _pageHoldings = new TabPage("持仓");
        readonly TabPage _pageScan = new TabPage("选股");
        readonly TabPage _pageGuru = new TabPage("东财大神");
        BandPanel _band;
        TodayWatchPanel _today;
        ScanPanel _scan;
        Ma108Panel _ma108;
        EmGuruPanel _guru;
        CustomPanel _custom;
        UsScanPanel _us;
        MobileSync _sync;
        TabPage _lastTab;

        readonly ListView _grid = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false, ShowItemToolTips = true };
        readonly ListView _tape = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
        readonly ListView _alertLog = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
        readonly ListView _pushLog = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
        readonly ToolStripTextBox _addBox = new ToolStripTextBox { Width = 110, ToolTipText = "输入代码，如 600519 / sh600519" };
        readonly ToolStripButton _btnPause = new ToolStripButton("暂停");
        readonly ToolStripStatusLabel _stMon = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        readonly ToolStripStatusLabel _stSrc = new ToolStripStatusLabel();
        readonly ToolStripStatusLabel _stUpd = new ToolStripStatusLabel();
        readonly ToolStripStatusLabel _stVer = new ToolStripStatusLabel(AppInfo.ShortText);
        readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        readonly System.Windows.Forms.Timer _tdxTimer = new System.Windows.Forms.Timer { Interval = 10000 };
        int _gridDirty = 1;
        readonly List<Period> _gridPeriods = new List<Period>();

        // 推送合并：PushMergeSec 秒内的多条合成一条再发
        readonly List<string> _pushPending = new List<string>();
        DateTime _pushFirst = DateTime.MinValue;

        // 通达信自选同步（本次运行内托管的代码）
        string _tdxPath = "";
        long _tdxStamp, _tdxLen;
        readonly HashSet<string> _tdxManaged = new HashSet<string>();
        readonly TdxEmptySnapshotGuard _tdxGuard = new TdxEmptySnapshotGuard();

        public MainForm(AppConfig cfg)
        {
            _cfg = cfg;
            Theme.Dark = cfg.DarkTheme;
            Text = AppInfo.WindowTitle;
            try { Icon = AppIcon.Create(); } catch { }
            Size = new Size(1360, 860);
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;

            try { _tray.Icon = AppIcon.Create(); } catch { }
            _tray.Text = "缠论监控";
            _tray.Visible = true;
            _tray.DoubleClick += delegate { Show(); WindowState = FormWindowState.Normal; Activate(); };
            _alerts = new AlertManager(cfg, _tray);
            _mon = new ChanMonitor(cfg, _alerts);
            _mon.PushSink = NotifyPush;
            _mon.Updated = () => Interlocked.Exchange(ref _gridDirty, 1);
            _mon.TapeAppended = r => { try { BeginInvoke(new Action(() => AddTapeRow(r, true))); } catch { } };
            _mon.StatusChanged += s => { try { BeginInvoke(new Action(UpdateStatus)); } catch { } };

            BuildMenu();
            BuildMonitorPage();
            BuildPanels();
            var status = new StatusStrip();
            status.Items.AddRange(new ToolStripItem[] { _stMon, _stSrc, _stUpd, _stVer });
            Controls.Add(_tabs);
            Controls.Add(status);
            Controls.Add(MainMenuStrip);

            _timer.Tick += delegate { OnTick(); };
            _tdxTimer.Tick += delegate { SyncTdxWatchlist(); };
            if (Theme.Dark) { ThemeApplier.Apply(this); ThemeApplier.EndApply(); }
        }

        // ---------------- 各页 ----------------
        void BuildPanels()
        {
            _band = new BandPanel(_cfg) { Dock = DockStyle.Fill };
            _band.AlertEvent = (t, log) => NotifyAlert(t, false);
            _band.PushSink = NotifyPush;
            _pageHoldings.Controls.Add(_band);
            _today = new TodayWatchPanel(_cfg, _mon, _band) { Dock = DockStyle.Fill };
            _today.PushSink = NotifyPush;
            _today.OpenHoldings = () => _tabs.SelectedTab = _pageHoldings;
            var pageToday = new TabPage("今日盯盘");
            pageToday.Controls.Add(_today);

            _scan = new ScanPanel(_cfg, _mon) { Dock = DockStyle.Fill };
            _scan.OuterTabs = _tabs;
            _scan.ZtAlert = (t, urgent) => NotifyAlert("[预警] " + t, urgent);
            _scan.TailAlert = (t, urgent) => NotifyAlert("[选强] " + t, urgent);
            _scan.PushSink = NotifyPush;
            _scan.ChanSelectPushSink = NotifyPush;
            _scan.CpNewSignal = hit => _mon.AcceptSelection(hit);
            _pageScan.Controls.Add(_scan);

            _ma108 = new Ma108Panel(_cfg) { Dock = DockStyle.Fill };
            _ma108.WatchChanged = () => { _mon.Rebuild(); _mon.RefreshNow(); _gridDirty = 1; };
            var pageMa = new TabPage("5+108");
            pageMa.Controls.Add(_ma108);

            _guru = new EmGuruPanel(_cfg) { Dock = DockStyle.Fill };
            _guru.PushSink = NotifyPush;
            _guru.AlertEvent = (t, log) => NotifyAlert("[大神] " + t, false);
            _pageGuru.Controls.Add(_guru);

            _custom = new CustomPanel(_cfg) { Dock = DockStyle.Fill };
            _custom.SignalLookup = LatestSignalText;
            _custom.BigOrderAlertEvent += (msg, isBuy) => NotifyAlert("[大单] " + msg, false);
            var pageCustom = new TabPage("大单自选");
            pageCustom.Controls.Add(_custom);

            _us = new UsScanPanel(_cfg) { Dock = DockStyle.Fill };
            var pageUs = new TabPage("美股");
            pageUs.Controls.Add(_us);

            _tabs.TabPages.AddRange(new[] { _pageMonitor, pageToday, _pageHoldings, _pageScan });
            TabPage cp = _scan.ChanPickPage;
            if (cp != null)
            {
                if (cp.Parent is TabControl) ((TabControl)cp.Parent).TabPages.Remove(cp);
                cp.Text = "缠论选股";
                _tabs.TabPages.Add(cp);
            }
            _tabs.TabPages.AddRange(new[] { pageMa, _pageGuru, pageCustom, pageUs });
            _lastTab = _pageMonitor;
            _tabs.Selecting += OnTabSelecting;
            _tabs.SelectedIndexChanged += delegate
            {
                _lastTab = _tabs.SelectedTab;
                if (_tabs.SelectedTab == _pageScan && _scan.NeedRefresh()) _scan.ShowFreshHint();
            };
            QuickChartInput.AddEntry(_pageMonitor, () => OpenQuickChart(""));
            QuickChartInput.AddEntry(_pageHoldings, () => OpenQuickChart(""));
            _sync = new MobileSync(_cfg, _today, _band, _mon, _scan, _ma108);
        }

        /// <summary>选股、缠论选股、东财大神三页要全功能版密码；没过就停在原来那页。</summary>
        void OnTabSelecting(object sender, TabControlCancelEventArgs e)
        {
            if (e.TabPage == null) return;
            bool gated = e.TabPage == _pageScan || e.TabPage == _pageGuru || e.TabPage == _scan.ChanPickPage;
            if (!gated || _scan.Unlocked) return;
            if (!_scan.TryUnlock(this)) { e.Cancel = true; return; }
            _guru.SetUnlocked(true);
        }

        // ---------------- 缠论监控页 ----------------
        void BuildMonitorPage()
        {
            var bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
            var add = new ToolStripButton("添加");
            _addBox.TextBox.MinimumSize = new Size(_addBox.Width, 0); // Mono 按文本框的首选宽（0）排工具条
            add.Click += delegate { AddStock(_addBox.Text); };
            _addBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; AddStock(_addBox.Text); } };
            var del = new ToolStripButton("删除选中");
            del.Click += delegate { RemoveSelected(); };
            _btnPause.Click += delegate
            {
                if (_mon.Paused) { _mon.Resume(); _btnPause.Text = "暂停"; }
                else { _mon.Pause(); _btnPause.Text = "继续"; }
            };
            var refresh = new ToolStripButton("立即刷新");
            refresh.Click += delegate { _mon.RefreshNow(); };
            var clear = new ToolStripButton("清空流水");
            clear.Click += delegate { _mon.ClearTape(); _tape.Items.Clear(); };
            var backup = new ToolStripButton("自选备份");
            backup.Click += delegate { WatchBackup(); };
            bar.Items.AddRange(new ToolStripItem[] { new ToolStripLabel("代码"), _addBox, add, del, new ToolStripSeparator(),
                _btnPause, refresh, clear, new ToolStripSeparator(), backup });

            var filter = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(4, 2, 4, 2) };
            filter.Controls.Add(new Label { Text = "周期:", AutoSize = true, Margin = new Padding(3, 6, 0, 0) });
            foreach (var p in FilterPeriods)
            {
                var cb = new CheckBox { Text = Periods.Name(p), AutoSize = true, Checked = _cfg.IsPeriodShown(p), Tag = p };
                cb.CheckedChanged += delegate { OnFilterChanged(); };
                filter.Controls.Add(cb);
            }
            filter.Controls.Add(new Label { Text = "  信号:", AutoSize = true, Margin = new Padding(3, 6, 0, 0) });
            foreach (var k in FilterKinds)
            {
                var cb = new CheckBox { Text = Signal.KindName(k), AutoSize = true, Checked = _cfg.IsSignalShown(k), Tag = k };
                cb.CheckedChanged += delegate { OnFilterChanged(); };
                filter.Controls.Add(cb);
            }
            _filterBar = filter;

            _grid.Columns.Add("代码", 80); _grid.Columns.Add("名称", 90); _grid.Columns.Add("现价", 70); _grid.Columns.Add("涨跌", 70);
            _grid.Columns.Add("推手机", 56);
            FundWatchColumns.Add(_grid);
            _grid.MouseClick += OnGridClick;
            _grid.MouseDoubleClick += OnGridDoubleClick;
            BuildPeriodColumns();

            foreach (var lv in new[] { _tape, _alertLog, _pushLog })
            {
                lv.Columns.Add("时间", 130);
            }
            foreach (var c in new[] { "代码", "名称", "周期", "方向", "信号", "价格", "说明" }) _tape.Columns.Add(c, c == "说明" ? 420 : 80);
            _tape.MouseDoubleClick += delegate
            {
                if (_tape.SelectedItems.Count == 0) return;
                var r = _tape.SelectedItems[0].Tag as TapeRow;
                if (r == null) return;
                var f = new ChartForm(r.Code, r.Name, _cfg, r.P);
                f.Show(this);
                f.FocusSignal(r.PivotTime);
            };
            _alertLog.Columns.Add("内容", 900);
            _pushLog.Columns.Add("标题", 200); _pushLog.Columns.Add("正文", 700);
            var bottom = new TabControl { Dock = DockStyle.Fill };
            foreach (var kv in new[] { new KeyValuePair<string, Control>("信号流水", _tape), new KeyValuePair<string, Control>("报警日志", _alertLog),
                new KeyValuePair<string, Control>("推送记录", _pushLog) })
            {
                var pg = new TabPage(kv.Key);
                pg.Controls.Add(kv.Value);
                bottom.TabPages.Add(pg);
            }
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 380 };
            split.Panel1.Controls.Add(_grid);
            split.Panel2.Controls.Add(bottom);
            _pageMonitor.Controls.Add(split);
            _pageMonitor.Controls.Add(filter);
            _pageMonitor.Controls.Add(bar);
        }

        FlowLayoutPanel _filterBar;

        void OnFilterChanged()
        {
            var shown = new List<string>();
            foreach (Control c in _filterBar.Controls)
            {
                var cb = c as CheckBox;
                if (cb == null) continue;
                if (cb.Tag is Period) { if (cb.Checked) shown.Add(cb.Tag.ToString()); }
                else if (cb.Tag is SignalKind) _cfg.SetSignalShown((SignalKind)cb.Tag, cb.Checked);
            }
            _cfg.ShowPeriods = string.Join(",", shown);
            _cfg.Save();
            _today.RefreshSignalFilter();
            ReloadTape();
            _gridDirty = 1;
        }

        void BuildPeriodColumns()
        {
            while (_grid.Columns.Count > 5 + FundWatchColumns.Count) _grid.Columns.RemoveAt(_grid.Columns.Count - 1);
            _gridPeriods.Clear();
            foreach (var p in _cfg.ActivePeriods())
            {
                _gridPeriods.Add(p);
                _grid.Columns.Add(Periods.Name(p), 150);
            }
            _grid.Items.Clear();
        }

        void RefreshGrid()
        {
            var states = _mon.Snapshot();
            var tape = SignalCellView.LatestTape(_mon.TapeSnapshot(), _cfg);
            var seen = new HashSet<string>();
            _grid.BeginUpdate();
            try
            {
                foreach (var st in states)
                {
                    string code = st.Item.Code;
                    seen.Add(code);
                    ListViewItem row = null;
                    foreach (ListViewItem it in _grid.Items) if ((string)it.Tag == code) { row = it; break; }
                    if (row == null)
                    {
                        row = new ListViewItem(code) { Tag = code, UseItemStyleForSubItems = false };
                        while (row.SubItems.Count < _grid.Columns.Count) row.SubItems.Add("");
                        _grid.Items.Add(row);
                    }
                    var q = st.Quote;
                    row.SubItems[1].Text = Instrument.DisplayName(code, st.Item.Name);
                    row.SubItems[2].Text = q != null && q.Valid ? q.Price.ToString("0.00#") : "-";
                    row.SubItems[3].Text = q != null && q.Valid ? q.ChangePct.ToString("+0.00;-0.00;0.00") + "%" : "-";
                    row.SubItems[3].ForeColor = q == null ? Theme.ListFg : q.ChangePct > 0 ? BuyColor : q.ChangePct < 0 ? SellColor : Theme.ListFg;
                    row.SubItems[4].Text = st.Item.PushPhone ? "✔" : "";
                    var snap = _fundWatch.Get(code);
                    if (snap != null) FundWatchColumns.Fill(_grid, row, FundWatchView.Build(code, snap, DateTime.Now));
                    for (int i = 0; i < _gridPeriods.Count; i++)
                    {
                        var p = _gridPeriods[i];
                        var sub = row.SubItems[5 + FundWatchColumns.Count + i];
                        if (!_cfg.IsPeriodShown(p)) { sub.Text = ""; continue; }
                        ChanResult res;
                        st.Results.TryGetValue(p, out res);
                        TapeRow tr;
                        tape.TryGetValue(SignalCellView.Key(code, p), out tr);
                        var view = SignalCellView.Build(res, p, _cfg, tr);
                        sub.Text = view.Text;
                        sub.ForeColor = view.Historical ? Color.Gray : view.Buy ? BuyColor : view.Sell ? SellColor : Theme.ListFg;
                        sub.Tag = view.Tip;
                    }
                }
                for (int i = _grid.Items.Count - 1; i >= 0; i--)
                    if (!seen.Contains((string)_grid.Items[i].Tag)) _grid.Items.RemoveAt(i);
            }
            finally { _grid.EndUpdate(); }
        }

        void OnGridClick(object sender, MouseEventArgs e)
        {
            var hit = _grid.HitTest(e.Location);
            if (hit.Item == null) return;
            int col = hit.Item.SubItems.IndexOf(hit.SubItem);
            if (e.Button == MouseButtons.Right && col == 4)
            {
                // 推手机列右键：全部开 / 全部关
                bool on = false;
                foreach (var w in _cfg.Items) if (!w.PushPhone) { on = true; break; }
                lock (_cfg) foreach (var w in _cfg.Items) w.PushPhone = on;
                _cfg.Save(); _gridDirty = 1;
                return;
            }
            if (e.Button != MouseButtons.Left || col != 4) return;
            lock (_cfg)
                foreach (var w in _cfg.Items) if (w.Code == (string)hit.Item.Tag) w.PushPhone = !w.PushPhone;
            _cfg.Save(); _gridDirty = 1;
        }

        void OnGridDoubleClick(object sender, MouseEventArgs e)
        {
            var hit = _grid.HitTest(e.Location);
            if (hit.Item == null) return;
            int col = hit.Item.SubItems.IndexOf(hit.SubItem) - 5 - FundWatchColumns.Count;
            Period? p = col >= 0 && col < _gridPeriods.Count ? _gridPeriods[col] : (Period?)null;
            foreach (var st in _mon.Snapshot())
                if (st.Item.Code == (string)hit.Item.Tag) { new ChartForm(st, _cfg, p).Show(this); return; }
        }

        void AddTapeRow(TapeRow r, bool live)
        {
            if (r.Suspicious && !_cfg.SuspiciousEnabled) return;
            if (!_cfg.IsSignalShown(r.Kind) || !_cfg.IsPeriodShown(r.P)) return;
            var it = new ListViewItem(r.ArrivedAt.ToString("MM-dd HH:mm:ss")) { Tag = r, UseItemStyleForSubItems = true };
            it.SubItems.Add(r.Code); it.SubItems.Add(r.Name); it.SubItems.Add(r.Period); it.SubItems.Add(r.Direction);
            it.SubItems.Add((r.IsDuan ? "段" : "") + Signal.KindName(r.Kind) + (r.Resonance ? " 共振" : ""));
            it.SubItems.Add(r.Price.ToString("0.00#")); it.SubItems.Add(r.Detail);
            it.ForeColor = Signal.IsBuy(r.Kind) ? BuyColor : SellColor;
            _tape.Items.Insert(0, it);
            if (_tape.Items.Count > ChanMonitor.MaxTape) _tape.Items.RemoveAt(_tape.Items.Count - 1);
            if (live && _custom != null && _cfg.CustomList().Contains(r.Code))
                _custom.AddSignalRow(r.Code, r.Name, Signal.KindName(r.Kind), Signal.IsBuy(r.Kind), r.SignalTime, r.Price, r.Detail);
            _gridDirty = 1;
        }

        void ReloadTape()
        {
            _tape.BeginUpdate();
            _tape.Items.Clear();
            foreach (var r in _mon.TapeSnapshot()) AddTapeRow(r, false);
            _tape.EndUpdate();
        }

        /// <summary>大单自选表“缠论信号”列：该代码最近一条信号流水。</summary>
        string LatestSignalText(string code)
        {
            TapeRow best = null;
            foreach (var r in _mon.TapeSnapshot())
                if (r.Code == code && (best == null || r.SignalTime > best.SignalTime)) best = r;
            return best == null ? "" : best.Period + " " + Signal.KindName(best.Kind) + " " + best.SignalTime.ToString("MM-dd HH:mm");
        }

        void AddStock(string input)
        {
            string code = MarketData.Normalize((input ?? "").Trim());
            if (code.Length == 0) { MessageBox.Show(this, "认不出这个代码。", "添加自选", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            lock (_cfg)
                foreach (var w in _cfg.Items) if (w.Code == code) { _addBox.Text = ""; return; }
            string name = "";
            try { var q = MarketData.GetQuote(code); if (q != null) name = q.Name; } catch (Exception ex) { ErrLog.Note("MainForm.AddStock", ex); }
            lock (_cfg) _cfg.Items.Add(new WatchItem { Code = code, Name = name });
            _addBox.Text = "";
            WatchChanged();
        }

        void RemoveSelected()
        {
            var codes = new List<string>();
            foreach (ListViewItem it in _grid.SelectedItems) codes.Add((string)it.Tag);
            if (codes.Count == 0) return;
            lock (_cfg) _cfg.Items.RemoveAll(w => codes.Contains(w.Code));
            WatchChanged();
        }

        void WatchChanged()
        {
            _cfg.Save();
            _mon.Rebuild();
            _mon.RefreshNow();
            _gridDirty = 1;
        }

        /// <summary>自选备份：每行一个“代码=名称”；导入追加，已有的跳过。</summary>
        void WatchBackup()
        {
            using (var f = new WatchBackupForm(_cfg.Items.Count))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                if (f.Picked == WatchBackupForm.Choice.Export)
                {
                    using (var dlg = new SaveFileDialog { Filter = "文本文件|*.txt", FileName = "自选股备份.txt" })
                    {
                        if (dlg.ShowDialog(this) != DialogResult.OK) return;
                        var sb = new StringBuilder();
                        lock (_cfg) foreach (var w in _cfg.Items) sb.Append(w.Code).Append('=').Append(w.Name).Append("\r\n");
                        File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                    }
                }
                else if (f.Picked == WatchBackupForm.Choice.Import)
                {
                    using (var dlg = new OpenFileDialog { Filter = "文本文件|*.txt|所有文件|*.*" })
                    {
                        if (dlg.ShowDialog(this) != DialogResult.OK) return;
                        int added = ImportWatch(File.ReadAllLines(dlg.FileName, Encoding.UTF8));
                        MessageBox.Show(this, "导入 " + added + " 只。", "自选股备份");
                    }
                }
            }
        }

        internal int ImportWatch(IEnumerable<string> lines)
        {
            int added = 0;
            lock (_cfg)
            {
                foreach (var line in lines)
                {
                    string t = line.Trim();
                    if (t.Length == 0) continue;
                    int i = t.IndexOf('=');
                    string code = MarketData.Normalize(i < 0 ? t : t.Substring(0, i).Trim());
                    if (code.Length == 0 || _cfg.Items.Exists(w => w.Code == code)) continue;
                    _cfg.Items.Add(new WatchItem { Code = code, Name = i < 0 ? "" : t.Substring(i + 1).Trim() });
                    added++;
                }
            }
            if (added > 0) WatchChanged();
            return added;
        }

        void OpenQuickChart(string firstDigit)
        {
            using (var f = new QuickChartInputForm(firstDigit))
            {
                if (f.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(f.SelectedCode)) return;
                new ChartForm(f.SelectedCode, "", _cfg, null).Show(this);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            string d = QuickChartInput.DigitForKey(e.KeyCode);
            if (string.IsNullOrEmpty(d) || e.Control || e.Alt) return;
            if (!QuickChartInput.SupportsPage(_tabs.SelectedTab, _pageMonitor, _pageHoldings) || QuickChartInput.IsEditing(ActiveControl)) return;
            e.SuppressKeyPress = true;
            OpenQuickChart(d);
        }

        // ---------------- 提醒与推送 ----------------
        /// <summary>响提示音 + 托盘气泡 + 报警日志；紧急的再推手机。</summary>
        public void NotifyAlert(string text, bool urgent)
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => NotifyAlert(text, urgent))); return; }
            if (_cfg.AlertSound) SystemSounds.Asterisk.Play();
            if (_cfg.AlertBalloon) { try { _tray.ShowBalloonTip(5000, "缠论监控", text, ToolTipIcon.Info); } catch { } }
            var it = new ListViewItem(DateTime.Now.ToString("MM-dd HH:mm:ss"));
            it.SubItems.Add(text);
            _alertLog.Items.Insert(0, it);
            if (_alertLog.Items.Count > 500) _alertLog.Items.RemoveAt(_alertLog.Items.Count - 1);
            if (urgent) NotifyPush("提醒", text);
        }

        /// <summary>推送记录 + 按设置推手机（合并 PushMergeSec 秒内的多条，后台线程发）。</summary>
        public void NotifyPush(string title, string body)
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => NotifyPush(title, body))); return; }
            var it = new ListViewItem(DateTime.Now.ToString("MM-dd HH:mm:ss"));
            it.SubItems.Add(title); it.SubItems.Add(body);
            _pushLog.Items.Insert(0, it);
            if (_pushLog.Items.Count > 500) _pushLog.Items.RemoveAt(_pushLog.Items.Count - 1);
            if (string.IsNullOrEmpty(_cfg.PushChannel) || _cfg.PushChannel == "off") return;
            if (_pushPending.Count == 0) _pushFirst = DateTime.Now;
            _pushPending.Add(title + "\n" + body);
        }

        void FlushPush(bool force)
        {
            if (_pushPending.Count == 0) return;
            int merge = _cfg.PushMergeSec < 5 ? 60 : _cfg.PushMergeSec;
            if (!force && (DateTime.Now - _pushFirst).TotalSeconds < merge) return;
            string title = _pushPending.Count == 1 ? _pushPending[0].Split('\n')[0] : "缠论信号 " + _pushPending.Count + " 条";
            string body = string.Join("\n\n", _pushPending.ToArray());
            _pushPending.Clear();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { string err; if (!Push.Send(_cfg, title, body, out err)) ErrLog.Note("推送失败：" + err); }
                catch (Exception ex) { ErrLog.Note("MainForm.Push", ex); }
            });
        }

        // ---------------- 定时 ----------------
        void OnTick()
        {
            try
            {
                _custom.Tick();
                _us.Tick();
                var codes = new List<string>();
                lock (_cfg) foreach (var w in _cfg.Items) codes.Add(w.Code);
                _fundWatch.Poll(codes, _cfg.IsSignalShown(SignalKind.MainFundIn), _tabs.SelectedTab == _pageMonitor ? codes : new List<string>());
                if (Interlocked.Exchange(ref _gridDirty, 0) == 1 || DateTime.Now.Second % 5 == 0) RefreshGrid();
                FlushPush(false);
                UpdateStatus();
            }
            catch (Exception ex) { ErrLog.Note("MainForm.Tick", ex); }
        }

        void UpdateStatus()
        {
            _stMon.Text = _mon.Status + (string.IsNullOrEmpty(_mon.Progress) ? "" : "  " + _mon.Progress)
                + (_sync == null || string.IsNullOrEmpty(_sync.LastStatus) ? "" : "   手机端:" + _sync.LastStatus);
            _stSrc.Text = DataSourcePanel.SummaryLine();
            _stUpd.Text = Updater.StatusText(Updater.LastCheck);
        }

        /// <summary>通达信自选 → 监控表：只加不删（本次运行托管的代码，默认口径）。</summary>
        void SyncTdxWatchlist()
        {
            if (string.IsNullOrEmpty(_cfg.TdxDir)) return;
            var r = TdxWatchlistRead.Read(_cfg.TdxDir, _tdxPath, _tdxStamp, _tdxLen);
            if (r.Error.Length > 0 || r.Import == null) return;
            _tdxPath = r.Path; _tdxStamp = r.Stamp; _tdxLen = r.Length;
            if (!_tdxGuard.Accept(r.Path, r.Stamp, r.Import.RawCount)) return;
            var watched = new List<string>();
            lock (_cfg) foreach (var w in _cfg.Items) watched.Add(w.Code);
            var plan = TdxWatchlistSyncRules.Build(r.Import.Codes, _tdxManaged, watched, false);
            if (plan.Missing.Count == 0) return;
            lock (_cfg)
                for (int i = 0; i < r.Import.Codes.Count; i++)
                    if (plan.Missing.Contains(r.Import.Codes[i]))
                        _cfg.Items.Add(new WatchItem { Code = r.Import.Codes[i], Name = i < r.Import.Names.Count ? r.Import.Names[i] : "" });
            foreach (var c in r.Import.Codes) _tdxManaged.Add(c);
            WatchChanged();
        }

        // ---------------- 菜单 ----------------
        void BuildMenu()
        {
            var menu = new MenuStrip();
            var set = new ToolStripMenuItem("设置");
            Item(set, "参数设置…", () =>
            {
                using (var f = new SettingsForm(_cfg))
                    if (f.ShowDialog(this) == DialogResult.OK) { _cfg.Save(); BuildPeriodColumns(); _mon.Rebuild(); _mon.RefreshNow(); _gridDirty = 1; }
            });
            Item(set, "推送设置…", () => { using (var f = new PushForm(_cfg)) f.ShowDialog(this); });
            Item(set, "数据源…", () => { using (var f = new DataSourcePanel()) f.ShowDialog(this); });
            Item(set, "通达信目录…", () =>
            {
                using (var dlg = new FolderBrowserDialog { Description = "选通达信安装目录（含 T0002、vipdoc）", SelectedPath = _cfg.TdxDir })
                    if (dlg.ShowDialog(this) == DialogResult.OK) { _cfg.TdxDir = dlg.SelectedPath; _cfg.Save(); }
            });
            var dark = new ToolStripMenuItem("深色模式") { Checked = _cfg.DarkTheme, CheckOnClick = true };
            dark.CheckedChanged += delegate
            {
                _cfg.DarkTheme = Theme.Dark = dark.Checked;
                _cfg.Save();
                ThemeApplier.Apply(this);
                foreach (var lv in new[] { _grid, _tape, _alertLog, _pushLog }) ThemeApplier.RefreshListRows(lv);
                ThemeApplier.EndApply();
            };
            set.DropDownItems.Add(dark);

            var tools = new ToolStripMenuItem("工具");
            Item(tools, "信号胜率统计…", () => new SignalPerformanceForm(_cfg).Show(this));
            Item(tools, "买点追踪…", () => new TrackForm(_cfg.Items).Show(this));
            Item(tools, "板块轮动回测…", () => new BtForm(BtForm.Kind.Board, _cfg).Show(this));
            Item(tools, "游资跟买回测…", () => new BtForm(BtForm.Kind.Youzi, _cfg).Show(this));
            Item(tools, "使用统计…", () => { using (var f = new UsageForm(_cfg.LogPath, _cfg.Items.Count)) f.ShowDialog(this); });
            Item(tools, "卖飞了怎么办…", () => { using (var f = new SellHelpForm()) f.ShowDialog(this); });
            Item(tools, "手机端…", () => { using (var f = new MobileForm(_sync)) f.ShowDialog(this); });
            Item(tools, "自选备份…", WatchBackup);

            var help = new ToolStripMenuItem("帮助");
            Item(help, "公告", () => Notice.Pop(this, true));
            Item(help, "检查更新", () => CheckUpdate(true));
            Item(help, "关于", () => MessageBox.Show(this, AppInfo.FullText + "\r\n授权到期：" + (NetAuth.CurrentExpire ?? ""), "关于"));
            Item(help, "解绑本机…", () =>
            {
                if (MessageBox.Show(this, "解绑后本机需要重新输入卡密，确定？", "解绑本机", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
                string err = NetAuth.Unbind(NetAuth.CurrentCard());
                MessageBox.Show(this, err.Length == 0 ? "已解绑，程序将退出。" : err, "解绑本机");
                if (err.Length == 0) Close();
            });
            menu.Items.AddRange(new ToolStripItem[] { set, tools, help });
            MainMenuStrip = menu;
        }

        static void Item(ToolStripMenuItem parent, string text, Action act)
        {
            var it = new ToolStripMenuItem(text);
            it.Click += delegate { try { act(); } catch (Exception ex) { ErrLog.Note("MainForm." + text, ex); MessageBox.Show(ex.Message, text); } };
            parent.DropDownItems.Add(it);
        }

        void CheckUpdate(bool manual)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                var res = Updater.CheckDetailed();
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        UpdateStatus();
                        if (res.State != Updater.CheckState.UpdateAvailable)
                        {
                            if (manual) MessageBox.Show(this, Updater.StatusText(res), "检查更新");
                            return;
                        }
                        if (!manual && !Updater.TryClaimUpdatePrompt()) return;
                        if (MessageBox.Show(this, "发现新版 v" + res.Update.Version + "\r\n\r\n" + res.Update.Log + "\r\n\r\n现在更新？", "检查更新",
                            MessageBoxButtons.OKCancel) != DialogResult.OK) return;
                        string err = Updater.Download(res.Update, null);
                        if (string.IsNullOrEmpty(err)) err = Updater.Apply(res.Update);
                        if (Updater.HandoffStarted) { Application.Exit(); return; }
                        if (!string.IsNullOrEmpty(err)) MessageBox.Show(this, err, "检查更新");
                    }));
                }
                catch { }
            });
        }

        // ---------------- 生命周期 ----------------
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _mon.Start();
            ReloadTape();
            _timer.Start();
            _tdxTimer.Start();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            CheckUpdate(false);
            if (!NetAuth.LoginShown)
                Notice.StartBackground(n => { if (n != null) try { BeginInvoke(new Action(() => Notice.Pop(this, false))); } catch { } });
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (e.Cancel) return;
            FlushPush(true);
            _cfg.Save();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
                _tdxTimer.Dispose();
                _mon.Stop();
                if (_sync != null) _sync.Dispose();
                _fundWatch.Dispose();
                _tray.Visible = false;
                _tray.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
