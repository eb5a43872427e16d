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
using ChanAlert.Scan;

namespace ChanAlert.App
{
    // 选股面板里的七个功能页：弱转强 / 5+108精选 / PT缠论低吸 / 缠论选股 / 缠论选股精选 / 二次确认 / PT优势池。
    public partial class ScanPanel : UserControl
    {
        private List<string[]> _wsShownRows = new List<string[]>();   // 弱转强表当前这批（筛选前）
        private Button _btnWsLive;                                    // 弱转强：回看中 → 回到最新
        private System.Windows.Forms.Timer _wsWatchTimer;             // 自选盯盘轮询
        private readonly HashSet<string> _wsPushed = new HashSet<string>();   // 当天已提醒过的自选
        private string _wsPushedDay = "";
        private bool _wsPushRevert;                                   // 推送开关失败回滚时不再上传
        private HashSet<string> _ma108HistKeys;                       // 5+108 尾盘历史已记的 日期|代码

        // ---------------- 共用 ----------------

        // 后台线程来的界面操作切回界面线程；面板关了就丢掉。
        private void OnTabUi(Action a)
        {
            try
            {
                if (IsDisposed) return;
                if (InvokeRequired) BeginInvoke(a); else a();
            }
            catch (InvalidOperationException) { }
            catch (Exception ex) { ErrLog.Note("ScanPanel.OnTabUi", ex); }
        }

        private void PostTabStatus(Label lb, string msg)
        {
            if (lb == null) return;
            OnTabUi(delegate { lb.Text = msg ?? ""; });
        }

        private void PostWs(string msg) { PostTabStatus(_lblWsStatus, msg); }
        private void PostMa108(string msg) { PostTabStatus(_lblMa108St, msg); }
        private void PostDip(string msg) { PostTabStatus(_lblDipStatus, msg); }
        private void PostCp(string msg) { PostTabStatus(_lblCpStatus, msg); }
        private void PostPt(string msg) { PostTabStatus(_lblPtStatus, msg); }

        // 自选股代码（工作线程也会读，和 PrepareHistory 一样锁 _cfg）。
        private List<string> WatchCodeList()
        {
            List<string> codes = new List<string>();
            try
            {
                lock (_cfg)
                {
                    foreach (WatchItem w in _cfg.Items)
                        if (w != null && !string.IsNullOrEmpty(w.Code) && !codes.Contains(w.Code)) codes.Add(w.Code);
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.WatchCodeList", ex); }
            return codes;
        }

        private static Label TabStatusLabel(string text)
        {
            Label lb = new Label();
            lb.Dock = DockStyle.Top;
            lb.Height = 22;
            lb.Padding = new Padding(6, 2, 0, 0);
            lb.TextAlign = ContentAlignment.MiddleLeft;
            lb.ForeColor = Color.FromArgb(90, 90, 95);
            lb.BackColor = Color.FromArgb(252, 252, 250);
            lb.Text = text;
            return lb;
        }

        // ================================================================
        // ⚡弱转强
        // ================================================================
        private void BuildWeakStrongTab()
        {
            _lvWs = MakeList(_tabs, "⚡弱转强", new string[] {
                "类型", "代码", "名称", "行业", "开盘", "高开%", "涨停率", "现价", "今日%", "昨收%", "昨高%",
                "弱的原因", "连板", "10日涨停", "提示", "真承接", "资金", "换手%", "信号" },
                new int[] { 104, 78, 88, 88, 62, 62, 58, 62, 58, 58, 58, 110, 48, 66, 300, 86, 130, 56, 110 });
            _lvWs.ShowItemToolTips = true;
            TabPage page = _lvWs.Parent as TabPage;

            _lblWsStatus = TabStatusLabel("9:20 自动预扫【昨天弱】，9:25 判定【昨天弱 + 今天高开】。也可以点【扫描弱转强】手动扫。");

            Panel bar = new Panel(); bar.Dock = DockStyle.Top; bar.Height = 32;
            _btnWsScan = new Button(); _btnWsScan.Text = "扫描弱转强"; _btnWsScan.SetBounds(6, 3, 96, 26);
            _btnWsScan.Click += delegate { RunWeakStrongScan(); };
            bar.Controls.Add(_btnWsScan);
            Label lg = new Label(); lg.Text = "高开≥"; lg.SetBounds(108, 8, 44, 20); bar.Controls.Add(lg);
            _nWsGap = new NumericUpDown(); _nWsGap.SetBounds(152, 5, 52, 22);
            _nWsGap.DecimalPlaces = 1; _nWsGap.Increment = 0.5m; _nWsGap.Minimum = 0; _nWsGap.Maximum = 9.9m; _nWsGap.Value = 2.0m;
            bar.Controls.Add(_nWsGap);
            Label lp = new Label(); lp.Text = "%"; lp.SetBounds(206, 8, 16, 20); bar.Controls.Add(lp);
            _chkWsOnly = new CheckBox(); _chkWsOnly.Text = "只看⚡弱转强"; _chkWsOnly.SetBounds(228, 5, 112, 22);
            _chkWsOnly.CheckedChanged += delegate { FillWsRows(_wsShownRows); };
            bar.Controls.Add(_chkWsOnly);
            _chkWsActive = new CheckBox(); _chkWsActive.Text = "自选盯盘"; _chkWsActive.SetBounds(344, 5, 84, 22);
            _chkWsActive.CheckedChanged += delegate {
                WsLight();
                PostWs(_chkWsActive.Checked
                    ? "已开【自选盯盘】：扫描带上自选股；9:25~15:00 每分钟复查一遍自选，出现 ⚡弱转强 就提醒（同一只一天只报一次）。"
                    : "已关【自选盯盘】。");
            };
            bar.Controls.Add(_chkWsActive);
            _chkWsPushPhone = new CheckBox(); _chkWsPushPhone.Text = "推送手机"; _chkWsPushPhone.SetBounds(430, 5, 84, 22);
            // Set before the handler is attached, so building the panel does not upload anything.
            _chkWsPushPhone.Checked = _cfg.WsPushPhone;
            _chkWsPushPhone.CheckedChanged += delegate { WsPushPhoneChanged(); };
            bar.Controls.Add(_chkWsPushPhone);
            Button btnHist = new Button(); btnHist.Text = "历史回看"; btnHist.SetBounds(518, 3, 80, 26);
            btnHist.Click += delegate { WsHistoryMenu(btnHist); };
            bar.Controls.Add(btnHist);
            _btnWsLive = new Button(); _btnWsLive.Text = "回到最新"; _btnWsLive.SetBounds(602, 3, 80, 26); _btnWsLive.Enabled = false;
            _btnWsLive.Click += delegate { WsShowLatest(); };
            bar.Controls.Add(_btnWsLive);

            ToolTip tt = new ToolTip();
            tt.SetToolTip(_btnWsScan, "候选池 = 近 10 个交易日涨停过的票（勾了自选盯盘再加上自选股）。\r\n" +
                "昨天弱 = 炸板 / 长上影 / 大阴线；⚡弱转强 = 昨天弱 + 今天竞价高开达到【高开≥】。\r\n" +
                "9:25 前只能列出【昨天弱】，竞价出来以后才判得出 ⚡。");
            tt.SetToolTip(_chkWsOnly, "勾上只显示 ⚡弱转强，把只是【昨天弱】的藏起来（只是显示过滤）。");
            tt.SetToolTip(_chkWsActive, "盯自选股：9:25~15:00 每分钟把自选股判一遍，\r\n新出现的 ⚡弱转强 会响提示音 + 本地通知（同一只一天只报一次）。");
            tt.SetToolTip(_chkWsPushPhone, "把推送通道按卡号上传到服务器：服务器 9:25 判出 ⚡弱转强 后直接推到你手机。\r\n需要先在【设置 → 推送设置】里配好通道和令牌。");
            tt.SetToolTip(btnHist, "看以前某一天的弱转强存档（每天 9:25 以后第一次扫出 ⚡弱转强 时自动存一份）。");

            // Top-docked controls added later sit above earlier ones: the bar ends up above the
            // status line.
            if (page != null) { page.Controls.Add(_lblWsStatus); page.Controls.Add(bar); }

            _wsWatchTimer = new System.Windows.Forms.Timer();
            _wsWatchTimer.Interval = 60000;
            _wsWatchTimer.Tick += delegate { WsWatchTick(); };
            _wsWatchTimer.Start();
            this.Disposed += delegate { try { _wsWatchTimer.Stop(); _wsWatchTimer.Dispose(); } catch { } };
            WsLight();
        }

        // 盯盘 / 推送 开着时状态行用绿色。
        private void WsLight()
        {
            if (_lblWsStatus == null) return;
            bool on = (_chkWsActive != null && _chkWsActive.Checked) || (_chkWsPushPhone != null && _chkWsPushPhone.Checked);
            _lblWsStatus.ForeColor = on ? Color.FromArgb(30, 130, 70) : Color.FromArgb(90, 90, 95);
        }

        /// <summary>扫一遍弱转强（按钮 / 9:20 预扫 / 9:25 判定 / 解锁预缓存）。</summary>
        private void RunWeakStrongScan()
        {
            if (!Unlocked) { PostWs("请先解锁【全功能版功能】后再扫弱转强。"); return; }
            if (_lvWs == null) return;
            if (_wsBusy) { PostWs("正在扫描 / 复查自选中，稍等再点。"); return; }
            _wsBusy = true;
            _btnWsScan.Enabled = false;
            double gap = (double)_nWsGap.Value;
            List<string> watch = _chkWsActive.Checked ? WatchCodeList() : null;
            PostWs("开始扫弱转强（高开≥" + gap.ToString("F1") + "%）...");
            new Thread(delegate() {
                string last = "";
                try
                {
                    List<WeakStrongScan.Hit> hits = WeakStrongScan.Run(gap, watch,
                        delegate(string m) { last = m; PostWs(m); },
                        delegate(int d, int t) { if (d % 50 == 0 || d == t) PostWs("逐只判 " + d + "/" + t + " ..."); });
                    OnTabUi(delegate { WsScanDone(hits, last); });
                }
                catch (Exception ex) { ErrLog.Note("ScanPanel.RunWeakStrongScan", ex); PostWs("弱转强扫描出错: " + ex.Message); }
                finally { OnTabUi(delegate { _wsBusy = false; _btnWsScan.Enabled = true; }); }
            }) { IsBackground = true, Name = "WeakStrongScan" }.Start();
        }

        private void WsScanDone(List<WeakStrongScan.Hit> hits, string last)
        {
            if (hits == null) hits = new List<WeakStrongScan.Hit>();
            _wsAll = hits;
            int ws = 0;
            foreach (WeakStrongScan.Hit h in hits) if (h.Kind.StartsWith("⚡")) ws++;
            _lastWsHadHits = ws > 0;
            // A new scan always leaves the replay and shows today's result.
            _wsReplay = false;
            if (_btnWsLive != null) _btnWsLive.Enabled = false;
            FillWsRows(WsToRows(hits));
            RegisterWsLive(hits);
            // Only a result judged on today's auction is archived: on a trading day from 9:25 on.
            DateTime now = DateTime.Now;
            bool trading = ScanHistory.IsTradingDay(now);
            bool beforeAuction = trading && now.TimeOfDay < new TimeSpan(SelHour, SelMinute, 0);
            bool auctionIn = trading && !beforeAuction;
            if (hits.Count == 0) PostWs("没有命中 · " + last);
            else
            {
                PostWs(now.ToString("HH:mm") + " 完成：昨天弱 " + hits.Count + " 只，其中 ⚡弱转强 " + ws + " 只" +
                    (beforeAuction ? "（竞价还没出来，9:25 以后再判 ⚡）。" : "。"));
                // Only the first archive of a day is kept, so a round whose auction data had not
                // reached the daily bars yet (no ⚡) must not take that slot.
                if (auctionIn && ws > 0) { try { SaveWsHistory(hits); } catch (Exception ex) { ErrLog.Note("ScanPanel.SaveWsHistory", ex); } }
            }
            WsNotify(hits);
        }

        /// <summary>把 14 格的存档行（WsToRows 格式）填进表，行业插在第 4 列，后面补 4 个实时列。</summary>
        private void FillWsRows(List<string[]> rows)
        {
            if (_lvWs == null) return;
            _wsShownRows = rows ?? new List<string[]>();
            bool only = _chkWsOnly != null && _chkWsOnly.Checked;
            int ws = 0;
            _lvWs.BeginUpdate();
            try
            {
                _lvWs.Items.Clear();
                foreach (string[] r in _wsShownRows)
                {
                    if (r == null || r.Length < 14) continue;
                    bool isWs = r[0].StartsWith("⚡");
                    if (isWs) ws++;
                    if (only && !isWs) continue;
                    ListViewItem it = new ListViewItem(r[0]);
                    it.SubItems.Add(r[1]); it.SubItems.Add(r[2]); it.SubItems.Add(IndustryMap.Text(r[1]));
                    for (int c = 3; c < 14; c++) it.SubItems.Add(r[c]);
                    for (int c = 0; c < 4; c++) it.SubItems.Add("-");
                    it.Tag = r[1];
                    it.ToolTipText = r[13];
                    it.UseItemStyleForSubItems = false;
                    if (isWs) { it.SubItems[0].ForeColor = BuyColor; it.SubItems[0].Font = _fBoldHist; }
                    else it.SubItems[0].ForeColor = Color.DimGray;
                    double gap, today;
                    double.TryParse(r[4], out gap);
                    it.SubItems[5].ForeColor = EstRateColor(gap);
                    it.SubItems[6].ForeColor = EstRateColor(gap);
                    if (double.TryParse(r[7], out today)) { it.SubItems[7].ForeColor = PctColor(today); it.SubItems[8].ForeColor = PctColor(today); }
                    _lvWs.Items.Add(it);
                }
            }
            finally { _lvWs.EndUpdate(); ListSort.Reapply(_lvWs); }
            SetTabTitle(_lvWs, "⚡弱转强 (" + ws + "/" + _wsShownRows.Count + ")" + (_wsReplay ? " · 回看" : ""));
        }

        private void WsHistoryMenu(Control anchor)
        {
            try
            {
                List<string> dates = new List<string>();
                // Dates() is newest first.
                foreach (string d in ScanHistory.Dates())
                {
                    try { if (ScanHistory.HasRows(d, "WS")) dates.Add(d); } catch { }
                    if (dates.Count >= 60) break;
                }
                if (dates.Count == 0) { PostWs("还没有弱转强的历史存档 —— 每天 9:25 以后第一次扫出 ⚡弱转强 会自动存一份。"); return; }
                ContextMenuStrip m = new ContextMenuStrip();
                for (int i = 0; i < dates.Count; i++)
                {
                    string d = dates[i];
                    m.Items.Add(d, null, delegate { WsShowHistory(d); });
                }
                m.Show(anchor, new Point(0, anchor.Height));
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.WsHistoryMenu", ex); }
        }

        // 回看某一天的存档：只读快照，价格不随行情动。
        private void WsShowHistory(string day)
        {
            List<string[]> rows = ScanHistory.LoadRows(day, "WS");
            if (rows == null || rows.Count == 0) { PostWs(day + " 没有弱转强存档。"); return; }
            _wsReplay = true;
            FillWsRows(rows);
            if (_btnWsLive != null) _btnWsLive.Enabled = true;
            int ws = 0;
            foreach (string[] r in rows) if (r != null && r.Length > 0 && r[0].StartsWith("⚡")) ws++;
            PostWs("正在回看 " + day + " 的存档：" + rows.Count + " 条（⚡弱转强 " + ws + " 条）。只读快照，价格不随行情动 —— 点【回到最新】看今天。");
        }

        private void WsShowLatest()
        {
            _wsReplay = false;
            if (_btnWsLive != null) _btnWsLive.Enabled = false;
            if (_wsAll != null) { FillWsRows(WsToRows(_wsAll)); PostWs("回到最新：今天扫出来的 " + _wsAll.Count + " 只（价格实时刷新）。"); return; }
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            List<string[]> rows = ScanHistory.HasRows(today, "WS") ? ScanHistory.LoadRows(today, "WS") : new List<string[]>();
            FillWsRows(rows);
            PostWs(rows.Count > 0 ? "回到最新：载入今天已存档的 " + rows.Count + " 条。" : "回到最新：今天还没扫过 —— 点【扫描弱转强】。");
        }

        /// <summary>解锁后预缓存：今天已有存档就先摆出来，否则在后台扫一遍（顺带把日线缓存热好）。</summary>
        private void PrewarmWeakStrong()
        {
            try
            {
                if (_lvWs == null || _wsBusy || _wsAll != null) return;
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                if (ScanHistory.HasRows(today, "WS"))
                {
                    List<string[]> rows = ScanHistory.LoadRows(today, "WS");
                    FillWsRows(rows);
                    List<WeakStrongScan.Hit> live = new List<WeakStrongScan.Hit>();
                    foreach (string[] r in rows) if (r != null && r.Length > 2) live.Add(new WeakStrongScan.Hit { Code = r[1], Name = r[2] });
                    RegisterWsLive(live);
                    PostWs("已载入今天的弱转强存档 " + rows.Count + " 条（现价实时刷新）。要重判点【扫描弱转强】。");
                    return;
                }
                RunWeakStrongScan();
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.PrewarmWeakStrong", ex); }
        }

        // 自选盯盘：9:25~15:00 每分钟把自选股判一遍（开盘价 9:25 就定了，这里主要是接住新加进来的自选）。
        private void WsWatchTick()
        {
            try
            {
                if (IsDisposed || _chkWsActive == null || !_chkWsActive.Checked || !Unlocked || _wsBusy) return;
                DateTime now = DateTime.Now;
                if (!ScanHistory.IsTradingDay(now)) return;
                if (now.TimeOfDay < new TimeSpan(SelHour, SelMinute, 0) || now.TimeOfDay > new TimeSpan(15, 0, 0)) return;
                List<string> codes = WatchCodeList();
                if (codes.Count == 0) return;
                double gap = (double)_nWsGap.Value;
                _wsBusy = true;
                new Thread(delegate() {
                    List<WeakStrongScan.Hit> found = new List<WeakStrongScan.Hit>();
                    try
                    {
                        Dictionary<string, Quote> qs = MarketData.GetQuotes(codes);
                        foreach (string c in codes)
                        {
                            Quote q = null;
                            if (qs != null) qs.TryGetValue(c, out q);
                            WeakStrongScan.Hit h = WeakStrongScan.Eval(c, q != null ? q.Name : "", MarketData.GetKline(c, Period.Day, 40), q, gap);
                            if (h != null && h.Kind.StartsWith("⚡")) found.Add(h);
                        }
                    }
                    catch (Exception ex) { ErrLog.Note("ScanPanel.WsWatch", ex); }
                    finally { OnTabUi(delegate { _wsBusy = false; WsNotify(found); }); }
                }) { IsBackground = true, Name = "WsWatch" }.Start();
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.WsWatchTick", ex); }
        }

        // 自选里新出现的 ⚡弱转强：补进表、状态行、提示音 + 本地通知（同一只一天一次）。
        private void WsNotify(List<WeakStrongScan.Hit> hits)
        {
            try
            {
                if (hits == null || hits.Count == 0 || _chkWsActive == null || !_chkWsActive.Checked) return;
                string day = DateTime.Now.ToString("yyyy-MM-dd");
                if (_wsPushedDay != day) { _wsPushedDay = day; _wsPushed.Clear(); }
                HashSet<string> mine = new HashSet<string>(WatchCodeList());
                List<WeakStrongScan.Hit> fresh = new List<WeakStrongScan.Hit>();
                foreach (WeakStrongScan.Hit h in hits)
                    if (h != null && h.Kind.StartsWith("⚡") && mine.Contains(h.Code) && _wsPushed.Add(h.Code)) fresh.Add(h);
                if (fresh.Count == 0) return;
                if (_wsAll == null) _wsAll = new List<WeakStrongScan.Hit>();
                foreach (WeakStrongScan.Hit h in fresh)
                    if (!_wsAll.Exists(delegate(WeakStrongScan.Hit x) { return x.Code == h.Code; })) _wsAll.Insert(0, h);
                if (!_wsReplay) { FillWsRows(WsToRows(_wsAll)); RegisterWsLive(_wsAll); }
                StringBuilder sb = new StringBuilder();
                foreach (WeakStrongScan.Hit h in fresh)
                {
                    if (sb.Length > 0) sb.Append("、");
                    double rate = EstLimitUpRate(h.GapPct);
                    sb.Append(h.Name).Append("（").Append(PureCodeOf(h.Code)).Append("）高开").Append(h.GapPct.ToString("+0.00;-0.00")).Append("%")
                      .Append(rate > 0 ? " 涨停率" + rate.ToString("F0") + "%" : "");
                }
                PostWs("★ 自选盯盘 · ⚡弱转强：" + sb.ToString());
                try { if (PushSink != null) PushSink("⚡弱转强 · 自选盯盘", sb.ToString()); } catch (Exception ex) { ErrLog.Note("ScanPanel.WsPush", ex); }
                try { if (_cfg.AlertSound) SystemSounds.Asterisk.Play(); } catch { }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.WsNotify", ex); }
        }

        // 推送手机：开 / 关 都按卡号上传给服务器；失败把勾退回去并说明原因。
        private void WsPushPhoneChanged()
        {
            if (_wsPushRevert) return;
            bool on = _chkWsPushPhone.Checked;
            if (_wsPushBusy) { WsPushRevert(!on); return; }
            _wsPushBusy = true;
            _chkWsPushPhone.Enabled = false;
            PostWs(on ? "正在开启推送手机（上传推送配置）..." : "正在关闭推送手机 ...");
            new Thread(delegate() {
                string err = "";
                bool ok = false;
                try { ok = WeakPushUp.Upload(_cfg, on, out err); }
                catch (Exception ex) { err = ex.Message; }
                OnTabUi(delegate {
                    _wsPushBusy = false;
                    _chkWsPushPhone.Enabled = true;
                    if (ok)
                    {
                        _cfg.WsPushPhone = on; _cfg.Save();
                        PostWs(on ? "已开启【推送手机】：服务器 9:25 判出 ⚡弱转强 后直接推到你手机。" : "已关闭【推送手机】。");
                    }
                    else
                    {
                        WsPushRevert(!on);
                        PostWs("推送手机设置没成功：" + err);
                        MessageBox.Show(this, err, "弱转强 · 推送手机", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    WsLight();
                });
            }) { IsBackground = true, Name = "WsPushUp" }.Start();
        }

        private void WsPushRevert(bool state)
        {
            _wsPushRevert = true;
            try { _chkWsPushPhone.Checked = state; } finally { _wsPushRevert = false; }
        }

        // ================================================================
        // 5+108精选
        // ================================================================
        private void BuildMa108PickTab()
        {
            // 16 columns; column 3 is renamed 截止参考价 and 5 columns are added in tail mode
            // (ConfigureMa108TailColumns).
            _lvMa108 = MakeList(_tabs, "5+108精选", new string[] {
                "代码", "名称", "行业", "现价", "涨幅%", "类型", "金叉日", "距今天", "M5", "M108",
                "现价距108%", "金叉日价", "金叉至今%", "最深回踩%", "突破量能", "前期振幅" },
                new int[] { 78, 88, 88, 64, 60, 76, 64, 56, 62, 62, 82, 70, 76, 76, 70, 70 });
            TabPage page = _lvMa108.Parent as TabPage;

            FlowLayoutPanel top = new FlowLayoutPanel();
            top.Dock = DockStyle.Top;
            top.AutoSize = true;
            top.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            top.WrapContents = true;
            top.Padding = new Padding(4, 2, 4, 2);
            top.BackColor = Color.FromArgb(248, 249, 252);
            _btnMa108Scan = new Button { Text = "扫描5+108", AutoSize = true, Height = 28 };
            _btnMa108Scan.Click += delegate { RunMa108Scan(); };
            top.Controls.Add(_btnMa108Scan);
            top.Controls.Add(new Label { Text = "金叉距今≤", AutoSize = true, Margin = new Padding(8, 9, 0, 3) });
            _nMa108Days = new NumericUpDown { Width = 52, Minimum = 3, Maximum = 120, Value = 30, Margin = new Padding(2, 6, 2, 3) };
            top.Controls.Add(_nMa108Days);
            top.Controls.Add(new Label { Text = "个交易日", AutoSize = true, Margin = new Padding(0, 9, 8, 3) });
            _chkMa108Pull = new CheckBox { Text = "回踩不破", AutoSize = true, Margin = new Padding(6, 7, 6, 3) };
            _chkMa108Pull.CheckedChanged += delegate { RefillMa108(); };
            top.Controls.Add(_chkMa108Pull);
            _chkMa108Rush = new CheckBox { Text = "直接上攻", AutoSize = true, Margin = new Padding(6, 7, 6, 3) };
            _chkMa108Rush.CheckedChanged += delegate { RefillMa108(); };
            top.Controls.Add(_chkMa108Rush);
            _chkMa108Rec = new CheckBox { Text = "推荐档", AutoSize = true, Margin = new Padding(6, 7, 6, 3) };
            _chkMa108Rec.CheckedChanged += delegate { RefillMa108(); };
            top.Controls.Add(_chkMa108Rec);
            BuildMa108TailControls(top);
            _lblMa108St = new Label { AutoSize = true, MaximumSize = new Size(1200, 0), ForeColor = Color.FromArgb(90, 90, 95), Margin = new Padding(6, 4, 6, 4),
                Text = "MA5 上穿 MA108 + 金叉后收盘不破 108 线。点【扫描5+108】开始（首次约 5~10 分钟），14:50 可做尾盘筛选。" };
            top.Controls.Add(_lblMa108St);

            ToolTip tt = new ToolTip();
            tt.SetToolTip(_chkMa108Pull, "走法过滤（只是显示过滤）：回踩不破 = 金叉后回调过，收盘一直不破 108 线。\r\n回踩不破 / 直接上攻 都不勾 = 全部走法（含刚金叉）。");
            tt.SetToolTip(_chkMa108Rush, "走法过滤（只是显示过滤）：直接上攻 = 金叉后收盘始终守住金叉日价格。");
            tt.SetToolTip(_chkMa108Rec, "推荐档（只是显示过滤）：前期振幅 ≤20%（金叉前磨得够窄）且 最深回踩 ≤5%（一直贴着 108 线走）。");
            tt.SetToolTip(_btnMa108Scan, "全市场扫「M5 上穿 M108 + 金叉后收盘不破 108 线」（剔除科创板/北交所）。\r\n10 分钟内再扫用日线缓存，秒出。只描述结构，不构成买卖建议。");

            if (page != null) page.Controls.Add(top);
        }

        // 推荐档：金叉前磨得窄 + 一直贴着 108 线走。
        private static bool Ma108Recommended(Ma108Scan.Hit h)
        {
            return h.BaseAmp > 0 && h.BaseAmp <= 20 && h.MinAbovePct <= 5;
        }

        // 5+108 普通扫描（不是尾盘筛选）。
        private void RunMa108Scan()
        {
            if (!Unlocked) { PostMa108("请先解锁【全功能版功能】后再扫描5+108。"); return; }
            if (_ma108Busy) return;
            _ma108Busy = true; _btnMa108Scan.Enabled = false; SetMa108TailBusy(true, false);
            int days = (int)_nMa108Days.Value;
            PostMa108("开始扫描：金叉距今≤" + days + " 个交易日 + 收盘不破 108 线 ...（首次约 5~10 分钟）");
            new Thread(delegate() {
                string last = "";
                try
                {
                    List<Ma108Scan.Hit> hits = Ma108Scan.Run(days, delegate(string m) { last = m; PostMa108(m); },
                        delegate(int d, int t) { if (d % 200 == 0 || d == t) PostMa108("逐只判 " + d + "/" + t + " ..."); },
                        null, 6, false, true);
                    MaTailUi(delegate {
                        _maTailMode = false; ConfigureMa108TailColumns();
                        _ma108All = hits ?? new List<Ma108Scan.Hit>(); _ma108At = DateTime.Now;
                        RefillMa108();
                        if (_ma108All.Count == 0) PostMa108("没有命中 · " + last);
                    });
                }
                catch (Exception ex) { ErrLog.Note("ScanPanel.RunMa108Scan", ex); PostMa108("扫描出错: " + ex.Message); }
                finally { MaTailUi(delegate { _ma108Busy = false; _btnMa108Scan.Enabled = true; SetMa108TailBusy(false, false); }); }
            }) { IsBackground = true, Name = "Ma108Scan" }.Start();
        }

        /// <summary>按 走法 / 推荐档 / 只看尾盘通过 重新填表，不重扫。</summary>
        private void RefillMa108()
        {
            if (_lvMa108 == null) return;
            List<Ma108Scan.Hit> src = new List<Ma108Scan.Hit>();
            if (_maTailMode && _maTailResult != null)
            {
                // The finished tail result keeps every structure hit, so unticking 只看尾盘通过 can
                // show the failing rows again without a rescan.
                bool only = _chkMaTailOnly == null || _chkMaTailOnly.Checked;
                foreach (Ma108TailScan.Row row in _maTailResult.Rows)
                    if (row != null && row.Hit != null && (!only || row.Eligible)) src.Add(row.Hit);
            }
            else if (_ma108All != null) src.AddRange(_ma108All);

            bool pull = _chkMa108Pull != null && _chkMa108Pull.Checked;
            bool rush = _chkMa108Rush != null && _chkMa108Rush.Checked;
            bool rec = _chkMa108Rec != null && _chkMa108Rec.Checked;
            int nHui = 0, nShang = 0, nGang = 0;
            _lvMa108.BeginUpdate();
            try
            {
                _lvMa108.Items.Clear();
                foreach (Ma108Scan.Hit h in src)
                {
                    if ((pull || rush) && !((pull && h.KindText == "回踩不破") || (rush && h.KindText == "直接上攻"))) continue;
                    if (rec && !Ma108Recommended(h)) continue;
                    if (h.KindText == "回踩不破") nHui++; else if (h.KindText == "直接上攻") nShang++; else nGang++;
                    double chg = h.ClosePrice > 0 ? (h.Close - h.ClosePrice) / h.ClosePrice * 100.0 : 0;
                    ListViewItem it = new ListViewItem(h.Code);
                    it.Tag = h.Code;
                    it.SubItems.Add(h.Name);
                    it.SubItems.Add(IndustryMap.Text(h.Code));
                    it.SubItems.Add(h.Close.ToString("F2"));
                    it.SubItems.Add((chg >= 0 ? "+" : "") + chg.ToString("F2"));
                    it.SubItems.Add(h.KindText);
                    it.SubItems.Add(h.CrossTime.ToString("MM-dd"));
                    it.SubItems.Add(h.DaysSince.ToString());
                    it.SubItems.Add(h.Ma5.ToString("F2"));
                    it.SubItems.Add(h.Ma108.ToString("F2"));
                    it.SubItems.Add((h.AbovePct >= 0 ? "+" : "") + h.AbovePct.ToString("F1"));
                    it.SubItems.Add(h.CrossClose.ToString("F2"));
                    it.SubItems.Add((h.GainPct >= 0 ? "+" : "") + h.GainPct.ToString("F1"));
                    it.SubItems.Add(h.MinAbovePct.ToString("F1"));
                    it.SubItems.Add(h.VolRatio.ToString("F1"));
                    it.SubItems.Add(h.BaseAmp.ToString("F1"));
                    it.UseItemStyleForSubItems = false;
                    Color kc = h.KindText == "直接上攻" ? Color.FromArgb(200, 30, 30) : (h.KindText == "刚金叉" ? Color.FromArgb(200, 120, 0) : Color.Black);
                    it.SubItems[5].ForeColor = kc;
                    it.SubItems[3].ForeColor = PctColor(chg); it.SubItems[4].ForeColor = PctColor(chg);
                    AddMa108TailCells(it, h);
                    _lvMa108.Items.Add(it);
                }
            }
            finally { _lvMa108.EndUpdate(); ListSort.Reapply(_lvMa108); }
            int n = _lvMa108.Items.Count;
            SetTabTitle(_lvMa108, "5+108精选 (" + n + ")" + (_maTailMode ? " · 尾盘" : ""));
            if (_maTailMode) ApplyMa108Status(Ma108TailStatus(n));
            else if (_ma108At != DateTime.MinValue)
                ApplyMa108Status(_ma108At.ToString("HH:mm") + " 扫描 · 命中 " + src.Count + " 只，显示 " + n + " 只（回踩不破 " + nHui + " / 直接上攻 " + nShang +
                    " / 刚金叉 " + nGang + "）" + (rec ? " · 推荐档" : "") + "。双击看K线。");
        }

        /// <summary>尾盘通过（14:50 及以后截止）的记一行历史；同一天同一只只记第一次。</summary>
        private void AppendMa108HistoryLine(Ma108TailScan.Row row)
        {
            try
            {
                if (row == null || row.Hit == null || string.IsNullOrEmpty(row.Hit.Code)) return;
                // Previews before 14:50 are not results and are not recorded.
                if (row.Cutoff.TimeOfDay < new TimeSpan(TailHour, TailMinute, 0)) return;
                string dir = string.IsNullOrEmpty(_maTailOptionsPath) ? AppConfig.BaseDir() : Path.GetDirectoryName(_maTailOptionsPath);
                string path = Path.Combine(dir, "ma108_tail_history.tsv");
                if (_ma108HistKeys == null)
                {
                    _ma108HistKeys = new HashSet<string>();
                    if (File.Exists(path))
                        foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                        {
                            string[] c = line.Split('\t');
                            if (c.Length > 2) _ma108HistKeys.Add(c[0] + "|" + c[2]);
                        }
                }
                string day = row.Cutoff.ToString("yyyy-MM-dd");
                if (!_ma108HistKeys.Add(day + "|" + row.Hit.Code)) return;
                StringBuilder sb = new StringBuilder();
                if (!File.Exists(path)) sb.Append("日期\t截止\t代码\t名称\t类型\t参考价\t昨收\t当日量/5日均量\t金叉日\t说明\t扫描时间\r\n");
                sb.Append(string.Join("\t", new string[] {
                    day, row.Cutoff.ToString("HH:mm"), row.Hit.Code, Ma108Clean(row.Hit.Name), row.Hit.KindText,
                    row.Reference.ToString("F2"), row.PrevClose.ToString("F2"), row.VolumeRatio.ToString("F2"),
                    row.Hit.CrossTime.ToString("yyyy-MM-dd"), Ma108Clean(row.Reason), row.ScannedAt.ToString("yyyy-MM-dd HH:mm:ss") })).Append("\r\n");
                File.AppendAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.AppendMa108HistoryLine", ex); }
        }

        private static string Ma108Clean(string s) { return string.IsNullOrEmpty(s) ? "" : s.Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }

        // ================================================================
        // PT缠论低吸
        // ================================================================
        private void BuildChanDipTab()
        {
            // Headers follow ChanDipScan.HitsToRows (15 cells + the code kept as Tag).
            _lvDip = MakeList(_tabs, "PT缠论低吸", new string[] {
                "代码", "名称", "状态", "低吸价", "现价", "涨幅%", "距支撑%", "中枢支撑", "中枢上沿", "止损价", "止盈价",
                "中枢起止", "最后一笔", "近期买点", "评分" },
                new int[] { 70, 84, 96, 64, 62, 60, 64, 70, 70, 64, 64, 100, 80, 110, 52 });
            TabPage page = _lvDip.Parent as TabPage;

            _lvDipHold = new ListView();
            _lvDipHold.Dock = DockStyle.Fill;
            _lvDipHold.View = View.Details;
            _lvDipHold.FullRowSelect = true;
            _lvDipHold.GridLines = true;
            _lvDipHold.MultiSelect = true;
            _lvDipHold.HideSelection = false;
            Ui.DoubleBuffer(_lvDipHold);
            string[] hc = { "代码", "名称", "买入日", "买入价", "现价", "涨幅%", "浮盈%", "低吸价", "止损价", "止盈价", "持有天", "状态" };
            int[] hw = { 70, 84, 84, 64, 62, 60, 62, 64, 64, 64, 56, 200 };
            for (int i = 0; i < hc.Length; i++) _lvDipHold.Columns.Add(hc[i], hw[i]);
            HookChartClick(_lvDipHold);
            Label lblHold = new Label();
            lblHold.Dock = DockStyle.Top; lblHold.Height = 22; lblHold.Padding = new Padding(6, 3, 0, 0);
            lblHold.Text = "我的低吸跟踪（买入价 = 加入时的现价；止损 = 中枢支撑×0.98；止盈 = 买入价×1.12；收盘跌破止损自动移出）";
            lblHold.ForeColor = Color.FromArgb(30, 70, 150);
            lblHold.BackColor = Color.FromArgb(245, 247, 252);
            Panel holdPanel = new Panel(); holdPanel.Dock = DockStyle.Bottom; holdPanel.Height = 200;
            // Fill first, then the Top caption, so the caption docks above the table.
            holdPanel.Controls.Add(_lvDipHold);
            holdPanel.Controls.Add(lblHold);
            Splitter split = new Splitter(); split.Dock = DockStyle.Bottom; split.Height = 4;

            Panel bar = new Panel(); bar.Dock = DockStyle.Top; bar.Height = 32;
            _btnDipScan = new Button(); _btnDipScan.Text = "扫描低吸"; _btnDipScan.SetBounds(6, 3, 90, 26);
            _btnDipScan.Click += delegate { RunDipScan(); };
            bar.Controls.Add(_btnDipScan);
            _btnDipTrack = new Button(); _btnDipTrack.Text = "加入跟踪"; _btnDipTrack.SetBounds(100, 3, 80, 26);
            _btnDipTrack.Click += delegate { AddDipTrackFromCandidate(); };
            bar.Controls.Add(_btnDipTrack);
            _btnDipDrop = new Button(); _btnDipDrop.Text = "移出跟踪"; _btnDipDrop.SetBounds(184, 3, 80, 26);
            _btnDipDrop.Click += delegate { DropDipTrack(); };
            bar.Controls.Add(_btnDipDrop);
            _btnDipHist = new Button(); _btnDipHist.Text = "历史回看"; _btnDipHist.SetBounds(268, 3, 80, 26);
            _btnDipHist.Click += delegate { DipHistoryDialog(); };
            bar.Controls.Add(_btnDipHist);
            _btnDipLive = new Button(); _btnDipLive.Text = "回到最新"; _btnDipLive.SetBounds(352, 3, 80, 26); _btnDipLive.Enabled = false;
            _btnDipLive.Click += delegate { DipShowLatest(); };
            bar.Controls.Add(_btnDipLive);
            _lblDipStatus = TabStatusLabel("近期涨停过的票 + 自选股跑日线缠论，现价回到最后一个中枢下沿附近 = 低吸候选。点【扫描低吸】开始。");

            ToolTip tt = new ToolTip();
            tt.SetToolTip(_btnDipScan, "扫描中再点一下 = 停止。可低吸的票会自动放进下面的【我的低吸跟踪】。");
            tt.SetToolTip(_btnDipTrack, "把上面表里选中的票（可多选）按现价放进【我的低吸跟踪】。");
            tt.SetToolTip(_btnDipDrop, "把【我的低吸跟踪】里选中的票移出去。");
            tt.SetToolTip(_btnDipHist, "看以前某一天扫出来的低吸候选（每天第一次扫出结果时自动存档），也可以导出全部历史。");

            // Docking runs from the last added: bar, status, the bottom panel, the splitter just
            // above it, and the candidate list fills the rest.
            if (page != null)
            {
                page.Controls.Add(split);
                page.Controls.Add(holdPanel);
                page.Controls.Add(_lblDipStatus);
                page.Controls.Add(bar);
            }
            _dipWatch = ChanDipScan.LoadWatch();
            FillDipHold();
        }

        // 扫描低吸；扫描中再点 = 停止。
        private void RunDipScan()
        {
            if (_dipBusy) { if (_dipStop != null) _dipStop.Stop(); PostDip("正在停止 ..."); return; }
            if (!Unlocked) { PostDip("请先解锁【全功能版功能】后再扫描低吸。"); return; }
            _dipBusy = true;
            _dipStop = new ChanDipScan.StopFlag();
            ChanDipScan.StopFlag stop = _dipStop;
            _btnDipScan.Text = "停止扫描";
            List<string> watch = WatchCodeList();
            PostDip("开始扫描：近期涨停池 + 自选 " + watch.Count + " 只，跑日线缠论找中枢支撑 ...");
            new Thread(delegate() {
                string last = "";
                try
                {
                    List<ChanDipScan.Hit> hits = ChanDipScan.Run(watch, delegate(string m) { last = m; PostDip(m); },
                        delegate(int d, int t) { if (d % 20 == 0 || d == t) PostDip("逐只判 " + d + "/" + t + " ..."); }, stop);
                    OnTabUi(delegate {
                        _dipAll = hits ?? new List<ChanDipScan.Hit>();
                        if (_dipHistDay == "") FillChanDip(_dipAll);
                        int ok = 0;
                        foreach (ChanDipScan.Hit h in _dipAll) if (h.Ok) ok++;
                        if (_dipAll.Count == 0) PostDip("没有靠近中枢支撑的票 · " + last);
                        else PostDip(DateTime.Now.ToString("HH:mm") + " " + last + (_dipHistDay == "" ? "" : "（正在回看 " + _dipHistDay + "，点【回到最新】看这次结果）"));
                        SaveDipHistory(_dipAll);
                        DipAutoTrack(_dipAll);
                    });
                }
                catch (Exception ex) { ErrLog.Note("ScanPanel.RunDipScan", ex); PostDip("低吸扫描出错: " + ex.Message); }
                finally { OnTabUi(delegate { _dipBusy = false; _btnDipScan.Text = "扫描低吸"; }); }
            }) { IsBackground = true, Name = "ChanDipScan" }.Start();
        }

        private void FillChanDip(List<ChanDipScan.Hit> hits)
        {
            if (_lvDip == null) return;
            int ok = 0, n = 0;
            _lvDip.BeginUpdate();
            try
            {
                _lvDip.Items.Clear();
                if (hits != null)
                    foreach (ChanDipScan.Hit h in hits)
                    {
                        if (h == null || string.IsNullOrEmpty(h.Code)) continue;
                        List<string[]> one = ChanDipScan.HitsToRows(new List<ChanDipScan.Hit> { h });
                        if (one.Count == 0) continue;
                        string[] r = one[0];
                        ListViewItem it = new ListViewItem(r[0]);
                        // The last cell is the full code: Tag only, not a column.
                        for (int c = 1; c < r.Length - 1; c++) it.SubItems.Add(r[c]);
                        it.Tag = h.Code;
                        it.UseItemStyleForSubItems = false;
                        it.SubItems[2].Text = DipStateText(h, h.Price);
                        DipPaintState(it, h, h.Price);
                        it.SubItems[4].ForeColor = PctColor(h.ChangePct); it.SubItems[5].ForeColor = PctColor(h.ChangePct);
                        if (h.Ok) ok++;
                        n++;
                        _lvDip.Items.Add(it);
                    }
            }
            finally { _lvDip.EndUpdate(); ListSort.Reapply(_lvDip); }
            SetTabTitle(_lvDip, "PT缠论低吸 (" + n + (ok > 0 ? " · 可低吸" + ok : "") + ")");
        }

        private void FillDipHold()
        {
            if (_lvDipHold == null) return;
            if (_dipWatch == null) _dipWatch = ChanDipScan.LoadWatch();
            DateTime today = DateTime.Today;
            _lvDipHold.BeginUpdate();
            try
            {
                _lvDipHold.Items.Clear();
                foreach (ChanDipScan.WatchItem w in _dipWatch)
                {
                    if (w == null || string.IsNullOrEmpty(w.Code)) continue;
                    ListViewItem it = new ListViewItem(PureCodeOf(w.Code));
                    it.SubItems.Add(w.Name);
                    it.SubItems.Add(w.BuyDate);
                    it.SubItems.Add(w.BuyPrice.ToString("0.00"));
                    // Price, change and profit wait for the next quote tick (UpdateDipLive).
                    it.SubItems.Add("-"); it.SubItems.Add("-"); it.SubItems.Add("-");
                    it.SubItems.Add(w.DipPrice > 0 ? w.DipPrice.ToString("0.00") : "-");
                    it.SubItems.Add(w.StopPrice > 0 ? w.StopPrice.ToString("0.00") : "-");
                    it.SubItems.Add(w.Target > 0 ? w.Target.ToString("0.00") : "-");
                    it.SubItems.Add(ChanDipScan.HoldDays(w, today).ToString());
                    it.SubItems.Add("持有");
                    it.Tag = w.Code;
                    it.UseItemStyleForSubItems = false;
                    _lvDipHold.Items.Add(it);
                }
            }
            finally { _lvDipHold.EndUpdate(); ListSort.Reapply(_lvDipHold); }
        }

        private ChanDipScan.Hit FindDipHit(string code)
        {
            if (_dipAll == null || string.IsNullOrEmpty(code)) return null;
            for (int i = 0; i < _dipAll.Count; i++) if (_dipAll[i] != null && _dipAll[i].Code == code) return _dipAll[i];
            return null;
        }

        // 候选的实时状态：跌破止损 / 可低吸（现价到低吸价以下、还在止损线上）/ 等回踩。
        private static string DipStateText(ChanDipScan.Hit h, double price)
        {
            if (h == null || price <= 0) return "-";
            if (h.StopPrice > 0 && price <= h.StopPrice) return "✖ 跌破止损";
            double buy = h.DipPrice > 0 ? h.DipPrice : ChanDipScan.BuyPriceOf(h.Support, price);
            if (ChanDipScan.InDipZone(h.Support, buy, price)) return "✔ 可低吸";
            return "等回踩";
        }

        private void DipPaintState(ListViewItem it, ChanDipScan.Hit h, double price)
        {
            if (it == null || it.SubItems.Count < 3) return;
            if (_dipBoldFont == null) _dipBoldFont = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            ListViewItem.ListViewSubItem si = it.SubItems[2];
            string st = si.Text ?? "";
            if (st.IndexOf("可买") >= 0 || st.IndexOf("可低吸") >= 0) { Ui.SetFore(si, BuyColor); Ui.SetFont(si, _dipBoldFont); }
            else if (st.IndexOf("跌破") >= 0) { Ui.SetFore(si, SellColor); Ui.SetFont(si, _fNormHist); }
            else { Ui.SetFore(si, Color.DimGray); Ui.SetFont(si, _fNormHist); }
        }

        // 导出全部低吸历史存档（CSV，第一列是存档日期）。
        private void ExportHistory()
        {
            try
            {
                List<string> lines = new List<string>();
                lines.Add("日期,代码,名称,状态,低吸价,现价,涨幅%,距支撑%,中枢支撑,中枢上沿,止损价,止盈价,中枢起止,最后一笔,近期买点,评分");
                int n = 0, days = 0;
                foreach (string d in ScanHistory.Dates())
                {
                    List<string[]> rows = null;
                    try { if (ScanHistory.HasRows(d, DipHistKind)) rows = ScanHistory.LoadRows(d, DipHistKind); } catch { }
                    if (rows == null || rows.Count == 0) continue;
                    days++;
                    foreach (string[] r in rows)
                    {
                        if (r == null || r.Length < 2) continue;
                        List<string> cells = new List<string>();
                        cells.Add(d);
                        // The last cell is the full code kept for the Tag; it is not exported.
                        for (int c = 0; c < r.Length - 1 && c < 15; c++) cells.Add(DipCsv(r[c]));
                        lines.Add(string.Join(",", cells.ToArray()));
                        n++;
                    }
                }
                if (n == 0) { MessageBox.Show(this, "还没有可导出的 PT缠论低吸 历史存档。", "导出历史", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                using (SaveFileDialog dlg = new SaveFileDialog { Filter = "CSV表格|*.csv", FileName = "PT缠论低吸历史_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv" })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    // UTF-8 with a BOM so spreadsheet tools read the Chinese text.
                    File.WriteAllLines(dlg.FileName, lines.ToArray(), new UTF8Encoding(true));
                    PostDip("已导出 " + days + " 天共 " + n + " 条低吸历史：" + dlg.FileName);
                }
            }
            catch (Exception ex)
            {
                ErrLog.Note("ScanPanel.ExportHistory", ex);
                MessageBox.Show(this, "导出失败：" + ex.Message, "导出历史", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static string DipCsv(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.IndexOf(',') < 0 && s.IndexOf('"') < 0 && s.IndexOf('\n') < 0 && s.IndexOf('\r') < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        // ================================================================
        // 缠论选股
        // ================================================================
        private void BuildChanPickTab()
        {
            // Column order is the one CpAppendRow writes.
            _lvCp = MakeList(_tabs, "缠论选股", new string[] {
                "买点", "代码", "名称", "行业", "现价", "涨幅%", "信号日", "距今", "信号价", "偏离%", "力度", "MACD", "来源" },
                new int[] { 110, 78, 88, 88, 62, 60, 60, 50, 62, 60, 110, 62, 90 });
            _lvCp.ShowItemToolTips = true;
            _pageCp = _lvCp.Parent as TabPage;
            _ttCp = new ToolTip();

            FlowLayoutPanel top = new FlowLayoutPanel();
            top.Dock = DockStyle.Top;
            top.AutoSize = true;
            top.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            top.WrapContents = true;
            top.Padding = new Padding(4, 2, 4, 2);
            top.BackColor = Color.FromArgb(248, 249, 252);
            Padding cm = new Padding(4, 7, 4, 3);

            _btnCpScan = new Button { Text = "扫描买点", AutoSize = true, Height = 28 };
            _btnCpScan.Click += delegate { RunChanPickScan(false); };
            top.Controls.Add(_btnCpScan);
            _btnCpStop = new Button { Text = "中断", AutoSize = true, Height = 28, Enabled = false };
            _btnCpStop.Click += delegate { if (_cpStop != null) _cpStop.Stop(); PostCp("正在中断 ..."); };
            top.Controls.Add(_btnCpStop);
            top.Controls.Add(new Label { Text = "范围", AutoSize = true, Margin = new Padding(8, 9, 0, 3) });
            _cbCpScope = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110, Margin = new Padding(2, 5, 4, 3) };
            // Index = ChanPickScan scope (ScopeZt / ScopeWatch / ScopeBoth / ScopeAll).
            _cbCpScope.Items.AddRange(new object[] { "近期涨停池", "自选股", "涨停池+自选", "全市场A股" });
            _cbCpScope.SelectedIndex = ChanPickScan.ScopeZt;
            top.Controls.Add(_cbCpScope);
            _chkCpBuy1 = new CheckBox { Text = "一买", AutoSize = true, Checked = true, Margin = cm }; top.Controls.Add(_chkCpBuy1);
            _chkCpBuy2 = new CheckBox { Text = "二买", AutoSize = true, Checked = true, Margin = cm }; top.Controls.Add(_chkCpBuy2);
            _chkCpBuy3 = new CheckBox { Text = "三买", AutoSize = true, Checked = true, Margin = cm }; top.Controls.Add(_chkCpBuy3);
            _chkCpDiv = new CheckBox { Text = "底背驰", AutoSize = true, Margin = cm }; top.Controls.Add(_chkCpDiv);
            _chkCpLei2 = new CheckBox { Text = "类二买", AutoSize = true, Margin = cm }; top.Controls.Add(_chkCpLei2);
            _chkCpNoStarBj = new CheckBox { Text = "过滤创业/科创/北交", AutoSize = true, Checked = true, Margin = cm }; top.Controls.Add(_chkCpNoStarBj);
            top.Controls.Add(new Label { Text = "距信号≤", AutoSize = true, Margin = new Padding(8, 9, 0, 3) });
            _nCpWithin = new NumericUpDown { Width = 48, Minimum = 0, Maximum = 60, Value = 10, Margin = new Padding(2, 6, 2, 3) };
            top.Controls.Add(_nCpWithin);
            Label lw = new Label { Text = "根K", AutoSize = true, Margin = new Padding(0, 9, 4, 3) };
            top.Controls.Add(lw); top.SetFlowBreak(lw, true);

            _chkCpAuto = new CheckBox { Text = "自动刷新，每", AutoSize = true, Margin = cm };
            top.Controls.Add(_chkCpAuto);
            _nCpAutoSec = new NumericUpDown { Width = 56, Minimum = 30, Maximum = 3600, Value = 120, Margin = new Padding(0, 6, 2, 3) };
            top.Controls.Add(_nCpAutoSec);
            top.Controls.Add(new Label { Text = "秒", AutoSize = true, Margin = new Padding(0, 9, 8, 3) });
            _chkCpDaily = new CheckBox { Text = "每天定时扫", AutoSize = true, Margin = cm };
            // The stored state is set before the handlers, so building the panel does not save.
            _chkCpDaily.Checked = _cfg.ChanPickDailyAuto;
            top.Controls.Add(_chkCpDaily);
            _dtCpDaily = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 64, Margin = new Padding(0, 5, 8, 3) };
            _dtCpDaily.Value = DateTime.Today.AddSeconds(ChanPickTimeSeconds(_cfg.ChanPickDailyTime));
            top.Controls.Add(_dtCpDaily);
            _chkCpLive = new CheckBox { Text = "实时盯盘", AutoSize = true, Margin = cm };
            top.Controls.Add(_chkCpLive);
            _btnCpAddAll = new Button { Text = "全部加入监控", AutoSize = true, Height = 28 };
            _btnCpAddAll.Click += delegate { AddAllToWatch(_lvCp); };
            top.Controls.Add(_btnCpAddAll);
            _btnCpAddTdx = new Button { Text = "加入通达信自选", AutoSize = true, Height = 28 };
            _btnCpAddTdx.Click += delegate { AddAllToTdxZxg(_lvCp); };
            top.Controls.Add(_btnCpAddTdx);
            _btnCpStats = new Button { Text = "选卡统计", AutoSize = true, Height = 28 };
            _btnCpStats.Click += delegate { ShowCpStats(); };
            top.Controls.Add(_btnCpStats); top.SetFlowBreak(_btnCpStats, true);

            _lblCpStatus = new Label { AutoSize = true, MaximumSize = new Size(1200, 0), ForeColor = Color.FromArgb(90, 90, 95), Margin = new Padding(6, 4, 6, 2),
                Text = "扫近期涨停池 / 自选 / 全市场的笔级买点（一买 / 二买 / 三买，可加底背驰、类二买）。点【扫描买点】开始。" };
            top.Controls.Add(_lblCpStatus); top.SetFlowBreak(_lblCpStatus, true);
            _lblCpStat = new Label { AutoSize = true, MaximumSize = new Size(1200, 0), ForeColor = Color.FromArgb(30, 70, 150), Margin = new Padding(6, 0, 6, 4), Text = "" };
            top.Controls.Add(_lblCpStat);
            if (_pageCp != null) _pageCp.Controls.Add(top);

            _cpAutoTimer = new System.Windows.Forms.Timer();
            _cpAutoTimer.Interval = (int)_nCpAutoSec.Value * 1000;
            _cpAutoTimer.Tick += delegate { CpAutoTick(); };
            _chkCpAuto.CheckedChanged += delegate {
                if (_chkCpAuto.Checked) { _cpAutoTimer.Interval = (int)_nCpAutoSec.Value * 1000; _cpAutoTimer.Start(); RunChanPickScan(true); }
                else { _cpAutoTimer.Stop(); _cpAutoPending = false; PostCp("已关自动刷新。"); }
            };
            _nCpAutoSec.ValueChanged += delegate { _cpAutoTimer.Interval = (int)_nCpAutoSec.Value * 1000; };
            _chkCpDaily.CheckedChanged += delegate {
                _cfg.ChanPickDailyAuto = _chkCpDaily.Checked; _cfg.Save();
                PostCp(_chkCpDaily.Checked ? "已开每天定时扫：交易日 " + _cfg.ChanPickDailyTime + " 自动扫一遍（一天一次）。" : "已关每天定时扫。");
            };
            _dtCpDaily.ValueChanged += delegate { _cfg.ChanPickDailyTime = _dtCpDaily.Value.ToString("HH:mm"); _cfg.Save(); };
            _chkCpLive.CheckedChanged += delegate {
                if (_chkCpLive.Checked)
                {
                    _cpLiveRounds = 0; _cpLiveNewCount = 0;
                    if (_cpLiveSince == DateTime.MinValue) _cpLiveSince = DateTime.Now;
                    _cpLive = true;
                    bool empty; lock (_cpLock) empty = _cpPool == null || _cpPool.Count == 0;
                    PostCp(empty ? "已开实时盯盘：先点【扫描买点】扫一轮，盯的就是扫出来的这批票。" : "已开实时盯盘：盯着这批票，新出现的买点会插到表格最上面（标「新」）。");
                }
                else { _cpLive = false; PostCp("已关实时盯盘（本次会话 " + _cpLiveRounds + " 轮，新发现 " + _cpLiveNewCount + " 个）。"); }
            };

            _ttCp.SetToolTip(_cbCpScope, "近期涨停池 = 近 15 个交易日涨停过的票；全市场约 5000 只，要几分钟。");
            _ttCp.SetToolTip(_nCpWithin, "买点触发后最多过了几根日K（0 = 只要当根）。");
            _ttCp.SetToolTip(_chkCpNoStarBj, "默认勾上：候选池剔除创业板 / 科创板 / 北交所。");
            _ttCp.SetToolTip(_chkCpAuto, "按设定的秒数自动重扫一遍（只在解锁后有效）。");
            _ttCp.SetToolTip(_chkCpDaily, "交易日到点自动扫一遍，一天一次（扫完记下日期）。");
            _ttCp.SetToolTip(_chkCpLive, "盯着上一遍扫出来的票，逐只复判，新出现的买点插到表格最上面（标「新」、淡绿底）。");
            _ttCp.SetToolTip(_btnCpStats, "按买点类型 / 来源统计当前表里的票。");
        }

        private void CpAutoTick()
        {
            if (IsDisposed || _chkCpAuto == null || !_chkCpAuto.Checked) return;
            if (_cpBusy) { _cpAutoPending = true; return; }
            RunChanPickScan(true);
        }

        private void RunChanPickScan(bool auto) { RunChanPickScan(auto, false); }

        /// <summary>扫一遍缠论买点。auto = 自动刷新 / 显示时首刷；daily = 每天定时那一遍（扫完记下日期）。</summary>
        private void RunChanPickScan(bool auto, bool daily)
        {
            if (_lvCp == null) return;
            if (!Unlocked) { PostCp(daily ? "到了每天定时扫的时间，但【全功能版功能】还没解锁，这次跳过。" : "请先解锁【全功能版功能】后再扫描。"); return; }
            if (_cpBusy) { if (auto) _cpAutoPending = true; return; }
            _cpBusy = true;
            if (daily) _cpDailyBusy = true;
            bool b1 = _chkCpBuy1.Checked, b2 = _chkCpBuy2.Checked, b3 = _chkCpBuy3.Checked;
            bool div = _chkCpDiv.Checked, lei = _chkCpLei2.Checked, noStarBj = _chkCpNoStarBj.Checked;
            int within = (int)_nCpWithin.Value;
            int scope = _cbCpScope.SelectedIndex < 0 ? ChanPickScan.ScopeZt : _cbCpScope.SelectedIndex;
            string scopeText = _cbCpScope.Text;
            List<string> watch = WatchCodeList();
            _cpStop = new ChanPickScan.StopFlag();
            ChanPickScan.StopFlag stop = _cpStop;
            _cpDone = 0; _cpTotal = 0;
            _btnCpScan.Enabled = false; _btnCpStop.Enabled = true;
            PostCp((daily ? "每天定时扫：" : (auto ? "自动刷新：" : "")) + "开始扫【" + scopeText + "】的笔级买点 ...");
            new Thread(delegate() {
                string last = "";
                try
                {
                    List<ChanPickScan.Hit> hits = ChanPickScan.Run(b1, b2, b3, div, lei, noStarBj, within, 0, scope, watch,
                        delegate(string m) { last = m; PostCp(m); },
                        delegate(int d, int t) { _cpDone = d; _cpTotal = t; if (d % 50 == 0 || d == t) PostCp("逐只跑日线缠论 " + d + "/" + t + " ..."); },
                        stop);
                    OnTabUi(delegate { CpScanDone(hits ?? new List<ChanPickScan.Hit>(), scopeText, last, auto, daily, stop.Stopped); });
                }
                catch (Exception ex) { ErrLog.Note("ScanPanel.RunChanPickScan", ex); PostCp("扫描出错: " + ex.Message); }
                finally
                {
                    OnTabUi(delegate {
                        _cpBusy = false; _cpDailyBusy = false;
                        _btnCpScan.Enabled = true; _btnCpStop.Enabled = false;
                        // A timer tick that came while busy gets one more round now.
                        if (_cpAutoPending) { _cpAutoPending = false; if (_chkCpAuto.Checked) RunChanPickScan(true); }
                    });
                }
            }) { IsBackground = true, Name = "ChanPickScan" }.Start();
        }

        private void CpScanDone(List<ChanPickScan.Hit> hits, string scopeText, string last, bool auto, bool daily, bool stopped)
        {
            _lvCp.BeginUpdate();
            try
            {
                _lvCp.Items.Clear();
                foreach (ChanPickScan.Hit h in hits) if (h != null && !string.IsNullOrEmpty(h.Code)) _lvCp.Items.Add(CpItem(h));
            }
            finally { _lvCp.EndUpdate(); ListSort.Reapply(_lvCp); }
            CpSetPool(hits);
            // Everything shown now counts as seen, so live watching only adds signals that appear
            // later.
            lock (_cpLock)
            {
                _cpSeen = new HashSet<string>();
                foreach (ChanPickScan.Hit h in hits) if (h != null) _cpSeen.Add(CpSeenKey(h));
            }
            _cpLiveSince = DateTime.Now;
            SetTabTitle(_lvCp, "缠论选股 (" + _lvCp.Items.Count + ")");
            Dictionary<string, int> byKind = new Dictionary<string, int>();
            foreach (ChanPickScan.Hit h in hits)
            {
                string k = h.KindText ?? "";
                int c; byKind.TryGetValue(k, out c); byKind[k] = c + 1;
            }
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> kv in byKind) parts.Add(kv.Key + " " + kv.Value);
            _cpLastSummary = DateTime.Now.ToString("HH:mm") + (daily ? " 每天定时扫" : (auto ? " 自动刷新" : " 扫描")) + "【" + scopeText + "】：命中 " + hits.Count + " 只" +
                (parts.Count > 0 ? "（" + string.Join(" / ", parts.ToArray()) + "）" : "") + (stopped ? " · 中途停止" : "");
            if (_lblCpStat != null) _lblCpStat.Text = _cpLastSummary;
            if (hits.Count == 0) PostCp("没有命中买点 · " + last);
            else PostCp("完成 · 命中 " + hits.Count + " 只" + (stopped ? "（中途停止，只列出已扫到的）" : "") + "。双击看K线；勾【实时盯盘】继续盯这批票。");
            if (auto) _cpLastAutoRun = DateTime.Now;
            if (daily)
            {
                string today = DateTime.Now.ToString("yyyyMMdd");
                _lastCpDailyDay = today;
                _cfg.ChanPickDailyLastDay = today; _cfg.Save();
            }
        }

        private ListViewItem CpItem(ChanPickScan.Hit h)
        {
            ListViewItem it = new ListViewItem(h.KindText ?? "");
            it.SubItems.Add(h.Code);
            it.SubItems.Add(h.Name);
            it.SubItems.Add(IndustryMap.Text(h.Code));
            it.SubItems.Add(h.Price.ToString("F2"));
            it.SubItems.Add((h.ChangePct >= 0 ? "+" : "") + h.ChangePct.ToString("F2"));
            it.SubItems.Add(h.DisplayTime == DateTime.MinValue ? "-" : h.DisplayTime.ToString("MM-dd"));
            it.SubItems.Add(h.BarsAgo + "根");
            it.SubItems.Add(h.SignalPrice.ToString("F2"));
            double dev = h.SignalPrice > 0 ? (h.Price - h.SignalPrice) / h.SignalPrice * 100.0 : 0;
            it.SubItems.Add((dev >= 0 ? "+" : "") + dev.ToString("F2"));
            it.SubItems.Add(string.IsNullOrEmpty(h.PowerText) ? "-" : h.PowerText);
            it.SubItems.Add(h.MacdNow.ToString("F3"));
            it.SubItems.Add(string.IsNullOrEmpty(h.From) ? "-" : h.From);
            it.Tag = h.Code;
            it.Name = CpSeenKey(h);
            it.ToolTipText = h.Tip ?? "";
            it.UseItemStyleForSubItems = false;
            it.SubItems[0].ForeColor = h.IsIntradayCandidate ? Color.FromArgb(210, 125, 20) : BuyColor;
            it.SubItems[0].Font = _fBoldHist;
            it.SubItems[5].ForeColor = h.ChangePct >= 0 ? BuyColor : SellColor;
            it.SubItems[9].ForeColor = dev >= 0 ? BuyColor : SellColor;
            return it;
        }

        private void ShowCpStats()
        {
            SortedDictionary<string, int> byKind = new SortedDictionary<string, int>();
            SortedDictionary<string, int> byFrom = new SortedDictionary<string, int>();
            int n = 0, fresh = 0, newRows = 0; double devSum = 0; int devN = 0;
            foreach (ListViewItem it in _lvCp.Items)
            {
                if (it.SubItems.Count < 13) continue;
                n++;
                string k = it.Text ?? "";
                if (k.EndsWith(" 新")) { newRows++; k = k.Substring(0, k.Length - 2); }
                int c; byKind.TryGetValue(k, out c); byKind[k] = c + 1;
                string f = it.SubItems[12].Text; byFrom.TryGetValue(f, out c); byFrom[f] = c + 1;
                if (it.SubItems[7].Text == "0根") fresh++;
                double dev; if (double.TryParse(it.SubItems[9].Text, out dev)) { devSum += dev; devN++; }
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("当前表里 ").Append(n).Append(" 只；当根触发 ").Append(fresh).Append(" 只；实时盯盘新加 ").Append(newRows).Append(" 只。\r\n");
            if (devN > 0) sb.Append("现价相对信号价平均偏离 ").Append((devSum / devN).ToString("+0.00;-0.00")).Append("%。\r\n");
            sb.Append("\r\n按买点：\r\n");
            foreach (KeyValuePair<string, int> kv in byKind) sb.Append("  ").Append(kv.Key).Append("  ").Append(kv.Value).Append(" 只\r\n");
            sb.Append("\r\n按来源：\r\n");
            foreach (KeyValuePair<string, int> kv in byFrom) sb.Append("  ").Append(kv.Key).Append("  ").Append(kv.Value).Append(" 只\r\n");
            sb.Append("\r\n上一遍：").Append(string.IsNullOrEmpty(_cpLastSummary) ? "还没扫过" : _cpLastSummary).Append("\r\n");
            sb.Append("实时盯盘：").Append(_cpLive ? "开" : "关").Append(" · ").Append(_cpLiveRounds).Append(" 轮 · 新发现 ").Append(_cpLiveNewCount)
              .Append(" 个 · 上一轮 ").Append(CpLiveMs).Append("ms").Append(_cpLiveLastAt == DateTime.MinValue ? "" : " · " + _cpLiveLastAt.ToString("HH:mm:ss")).Append("\r\n");
            using (Form f = new Form { Text = "缠论选股 · 选卡统计", Size = new Size(520, 460), StartPosition = FormStartPosition.CenterParent })
            {
                f.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Text = sb.ToString(), Font = Font, BackColor = Color.White });
                f.ShowDialog(this);
            }
        }

        // ================================================================
        // 缠论选股精选（ChanSelectPanel 全包）
        // ================================================================
        private void BuildChanSelectTab()
        {
            // The 22 cells ChanSelectPanel.Render writes per row.
            string[] cols = { "来源", "代码", "名称", "行业", "类型", "信号日", "原始信号日", "截止", "参考价", "买入价", "通过", "建仓/抄底",
                "距信号%", "量比", "资金/大单", "理由", "次日", "次日曾红", "收盘红", "模拟收益", "结果", "首次扫描" };
            int[] w = { 120, 78, 88, 88, 84, 60, 76, 50, 62, 70, 48, 90, 64, 60, 120, 300, 64, 64, 56, 70, 110, 120 };
            // MakeList puts the list on its page; ChanSelectPanel hosts it instead, and the panel is the page's marker.
            ListView lv = MakeList(_tabs, "缠论选股精选", cols, w);
            TabPage page = (TabPage)lv.Parent;
            page.Controls.Remove(lv);
            _chanSelect = new ChanSelectPanel(lv, Path.Combine(AppConfig.BaseDir(), "chan_select_book.xml"),
                delegate { return Unlocked; }, WatchCodeList);
            page.Controls.Add(_chanSelect);
        }

        // ================================================================
        // 二次确认（研究性表，建好即被 BuildUI 移除；只留列表对象）
        // ================================================================
        private void BuildStartupTab()
        {
            _lvSu = MakeList(_tabs, "二次确认", new string[] {
                "排名", "代码", "名称", "行业", "现价", "涨幅%", "卡池分", "首板日", "首板价", "回踩低点", "回踩%", "放量倍数",
                "确认价", "确认时间", "距确认%", "成本线", "站上成本", "涨停空间", "状态", "真承接", "资金", "换手%", "信号" },
                new int[] { 48, 78, 88, 88, 62, 60, 56, 64, 62, 64, 56, 64, 62, 70, 62, 62, 64, 64, 90, 86, 130, 56, 110 });
        }

        // ================================================================
        // PT优势池
        // ================================================================
        private void BuildPtPickTab()
        {
            // Live columns are fixed: price 2, change 3, turnover 15, signal 16 (ApplyLiveQuotes / ApplyLive).
            _lvPt = MakeList(_tabs, "PT优势池", new string[] {
                "代码", "名称", "现价", "涨幅%", "类型", "开盘", "高开%", "涨停率", "优势池", "结构分", "第一波%", "回调%", "回调天",
                "连板", "弱的原因", "换手%", "信号", "入选理由" },
                new int[] { 78, 88, 62, 60, 104, 62, 62, 58, 56, 56, 64, 58, 56, 48, 110, 56, 110, 320 });
            _lvPt.ShowItemToolTips = true;
            TabPage page = _lvPt.Parent as TabPage;

            Panel bar = new Panel(); bar.Dock = DockStyle.Top; bar.Height = 32;
            _btnPtScan = new Button(); _btnPtScan.Text = "扫描优势池"; _btnPtScan.SetBounds(6, 3, 96, 26);
            _btnPtScan.Click += delegate { RunPtPickScan(); };
            bar.Controls.Add(_btnPtScan);
            _btnPtStop = new Button(); _btnPtStop.Text = "停止"; _btnPtStop.SetBounds(106, 3, 58, 26); _btnPtStop.Enabled = false;
            _btnPtStop.Click += delegate { if (_ptStop != null) _ptStop.Stop(); PostPt("正在停止 ..."); };
            bar.Controls.Add(_btnPtStop);
            _chkPtAuc = new CheckBox(); _chkPtAuc.Text = "只留竞价高开达标"; _chkPtAuc.SetBounds(176, 5, 136, 22);
            bar.Controls.Add(_chkPtAuc);
            _chkPtLoose = new CheckBox(); _chkPtLoose.Text = "放宽优势池"; _chkPtLoose.SetBounds(316, 5, 100, 22);
            bar.Controls.Add(_chkPtLoose);
            _lblPtStatus = TabStatusLabel("PT量化弱转强（弱转强N字板·选股层）：N字龙头二波池里找【昨天弱 + 今天高开】。9:25:55 自动跑一遍（开了 9:25 自动选股时）。");

            ToolTip tt = new ToolTip();
            tt.SetToolTip(_chkPtAuc, "勾上只留竞价高开达到【弱转强】页【高开≥】的 ⚡弱转强；\r\n不勾连【昨天弱】的一起列出，供竞价前预选。");
            tt.SetToolTip(_chkPtLoose, "优势池 = N字形态过关的近期涨停票（10cm 主板）；\r\n放宽 = 不要求 N字形态过关，只要近期涨停过。");

            if (page != null) { page.Controls.Add(_lblPtStatus); page.Controls.Add(bar); }
        }

        /// <summary>PT优势池扫描（按钮 / 9:25:55 自动）。</summary>
        private void RunPtPickScan()
        {
            if (_lvPt == null) return;
            if (!Unlocked) { PostPt("请先解锁【全功能版功能】后再扫描。"); return; }
            if (_ptBusy) return;
            _ptBusy = true;
            _ptStop = new PtPickScan.StopFlag();
            PtPickScan.StopFlag stop = _ptStop;
            _ptDone = 0; _ptTotal = 0;
            // The gap threshold is shared with the 弱转强 page (default 2.0).
            double gap = _nWsGap != null ? (double)_nWsGap.Value : 2.0;
            bool loose = _chkPtLoose.Checked, needAuc = _chkPtAuc.Checked;
            _btnPtScan.Enabled = false; _btnPtStop.Enabled = true;
            PostPt("开始扫 PT优势池（高开≥" + gap.ToString("F1") + "%" + (loose ? "，放宽" : "") + (needAuc ? "，只留竞价达标" : "") + "）...");
            new Thread(delegate() {
                string last = "";
                try
                {
                    PrepareHistory(delegate(string m) { PostPt(m); });
                    List<PtPickScan.Hit> hits = PtPickScan.Run(gap, loose, needAuc, delegate(string m) { last = m; PostPt(m); },
                        delegate(int d, int t) { _ptDone = d; _ptTotal = t; if (d % 20 == 0 || d == t) PostPt("逐只判 " + d + "/" + t + " ..."); }, stop);
                    OnTabUi(delegate {
                        if (hits == null) hits = new List<PtPickScan.Hit>();
                        FillPt(hits);
                        RegisterPtLive(hits);
                        PostPt(hits.Count == 0 ? "没有入选 · " + last : DateTime.Now.ToString("HH:mm") + " " + last);
                    });
                }
                catch (Exception ex) { ErrLog.Note("ScanPanel.RunPtPickScan", ex); PostPt("PT优势池扫描出错: " + ex.Message); }
                finally { OnTabUi(delegate { _ptBusy = false; _btnPtScan.Enabled = true; _btnPtStop.Enabled = false; }); }
            }) { IsBackground = true, Name = "PtPickScan" }.Start();
        }

        private void FillPt(List<PtPickScan.Hit> hits)
        {
            int ws = 0;
            _lvPt.BeginUpdate();
            try
            {
                _lvPt.Items.Clear();
                foreach (PtPickScan.Hit h in hits)
                {
                    if (h == null || string.IsNullOrEmpty(h.Code)) continue;
                    bool isWs = h.Kind.StartsWith("⚡");
                    if (isWs) ws++;
                    double rate = h.Open > 0 ? EstLimitUpRate(h.GapPct) : 0;
                    ListViewItem it = new ListViewItem(h.Code);
                    it.SubItems.Add(h.Name);
                    it.SubItems.Add(h.Price.ToString("F2"));
                    it.SubItems.Add(h.ChangePct.ToString("F2"));
                    it.SubItems.Add(h.Kind);
                    it.SubItems.Add(h.Open > 0 ? h.Open.ToString("F2") : "-");
                    it.SubItems.Add(h.Open > 0 ? (h.GapPct >= 0 ? "+" : "") + h.GapPct.ToString("F2") : "-");
                    it.SubItems.Add(rate > 0 ? rate.ToString("F0") + "%" : "-");
                    it.SubItems.Add(h.InPool ? "优势池" : "放宽");
                    it.SubItems.Add(h.InPool ? h.Score.ToString("F0") : "-");
                    it.SubItems.Add(h.InPool ? h.Wave1Pct.ToString("F1") : "-");
                    it.SubItems.Add(h.InPool ? h.PullPct.ToString("F1") : "-");
                    it.SubItems.Add(h.InPool ? h.PullDays.ToString() : "-");
                    it.SubItems.Add(h.Boards > 0 ? h.Boards + "板" : "-");
                    it.SubItems.Add(h.WeakReason);
                    it.SubItems.Add("-");
                    it.SubItems.Add("-");
                    it.SubItems.Add(h.Reason);
                    it.Tag = h.Code;
                    it.ToolTipText = (h.Tip ?? "").Replace("\r\n", "\n");
                    it.UseItemStyleForSubItems = false;
                    if (isWs) { it.SubItems[4].ForeColor = BuyColor; it.SubItems[4].Font = _fBoldHist; }
                    else it.SubItems[4].ForeColor = Color.DimGray;
                    it.SubItems[2].ForeColor = PctColor(h.ChangePct); it.SubItems[3].ForeColor = PctColor(h.ChangePct);
                    it.SubItems[6].ForeColor = EstRateColor(h.GapPct); it.SubItems[7].ForeColor = EstRateColor(h.GapPct);
                    _lvPt.Items.Add(it);
                }
            }
            finally { _lvPt.EndUpdate(); ListSort.Reapply(_lvPt); }
            SetTabTitle(_lvPt, "PT优势池 (" + ws + "/" + _lvPt.Items.Count + ")");
        }
    }
}
