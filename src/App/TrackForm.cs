/*
 * Builds a window that runs a buy-point backtest over the watch list passed in and shows the
 * results in a list. Run checks the ticked periods and the look-back choice on the UI thread and
 * gives a snapshot of them to HistBuyPoint.Analyze on a background thread. The worker reports
 * progress through Post and sends the finished rows to Fill with BeginInvoke. The _busy flag stops
 * a second run from starting until the worker's finally block clears it. Fill sorts rows into
 * hits, empty windows and failures, then shows an explanation panel or the hits, either one line
 * per code or one line per row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    /// <summary>
    /// 买点回算: 回看窗口内第一次买点买入, 看到最近收盘的涨跌。
    /// </summary>
    public class TrackForm : Form
    {
        private ListView _lv;
        private Label _head, _status, _empty;
        private Button _btnRun, _btnClose;
        private ComboBox _cbDays;
        private CheckBox _cbMerge;
        /// <summary>
        /// One box per entry of PeriodNames at the same index, so Run maps a ticked box back to its
        /// period name by position.
        /// </summary>
        private CheckBox[] _cbP;
        /// <summary>
        /// One bold font shared by every bold subitem that Fill creates, instead of one allocated
        /// per row.
        /// </summary>
        private readonly Font _fBold = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
        /// <summary>
        /// Starts as an empty list so Run's count check always has something to test.
        /// </summary>
        private List<WatchItem> _watch = new List<WatchItem>();
        /// <summary>
        /// Set on the UI thread, but the worker's fallback path in its finally block can also clear
        /// it from the background thread.
        /// </summary>
        private volatile bool _busy;
        private bool _autoRan;          // 打开窗口只自动回算一次, 之后都靠【开始回算】

        public TrackForm(List<WatchItem> watch)
        {
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            // A null argument keeps the empty list, which makes Run stop with the empty-watch-list
            // message.
            if (watch != null) _watch = watch;
            Text = "示例投研 · 买点回算（用K线现算）";
            Width = 1130; Height = 660;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei UI", 9f);
            MinimumSize = new Size(880, 460);       // 左上两行(周期+天数+合并+按钮)要能放下
            BuildUI();
        }

        private void BuildUI()
        {
            // 三行顶栏: 标题 / 回看周期+天数+按钮 / 观察周期
            Panel top = new Panel(); top.Dock = DockStyle.Top; top.Height = 96; top.BackColor = Color.FromArgb(248, 249, 252);
            _head = new Label(); _head.Left = 12; _head.Top = 6; _head.Width = 1090; _head.Height = 20; _head.AutoSize = false;
            _head.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
            _head.Text = "回看窗口内【第一次】买点 → 买入 → 拿到最近收盘，看涨跌多少";
            top.Controls.Add(_head);

            Label lbPer = new Label(); lbPer.Text = "回看周期:"; lbPer.Left = 12; lbPer.Top = 32; lbPer.Width = 62; lbPer.Height = 20; lbPer.AutoSize = false;
            lbPer.ForeColor = Color.FromArgb(90, 90, 95); top.Controls.Add(lbPer);
            _cbDays = new ComboBox(); _cbDays.DropDownStyle = ComboBoxStyle.DropDownList;
            _cbDays.Left = 78; _cbDays.Top = 29; _cbDays.Width = 104;
            _cbDays.Items.AddRange(new object[] { "最近 10 天", "最近 20 天", "最近 30 天", "最近 60 天" });
            // Index 1 is the 20-day default; Run's switch maps indices 0 to 3 to 10, 20, 30 and 60
            // days and falls back to 20 for anything else.
            _cbDays.SelectedIndex = 1;
            ToolTip tipDays = new ToolTip();
            tipDays.SetToolTip(_cbDays,
                "只看这个窗口内出现的买点。\r\n" +
                "取窗口里【最早】的那个买点买入, 一直拿到最近一个已收盘交易日。\r\n" +
                "边界很敏感: 差一两天的买点就不算在内, 可以放宽到 30 天看看。");
            top.Controls.Add(_cbDays);

            _cbMerge = new CheckBox(); _cbMerge.Text = "同一只票合并成一行"; _cbMerge.Left = 190; _cbMerge.Top = 30; _cbMerge.Width = 150; _cbMerge.Height = 22;
            _cbMerge.Checked = true; _cbMerge.ForeColor = Color.FromArgb(30, 70, 130); top.Controls.Add(_cbMerge);
            _btnRun = new Button(); _btnRun.Text = "开始回算"; _btnRun.Left = 348; _btnRun.Top = 28; _btnRun.Width = 90; _btnRun.Height = 26;
            _btnRun.Click += delegate { Run(); }; top.Controls.Add(_btnRun);
            _btnClose = new Button(); _btnClose.Text = "关闭"; _btnClose.Left = 446; _btnClose.Top = 28; _btnClose.Width = 70; _btnClose.Height = 26;
            _btnClose.Click += delegate { Close(); }; top.Controls.Add(_btnClose);
            _status = new Label(); _status.Left = 528; _status.Top = 33; _status.Width = 574; _status.Height = 20; _status.AutoSize = false;
            _status.ForeColor = Color.Gray; _status.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            _status.Text = "正在读取K线…（打开后会自动回算一次；改完周期/天数再点【开始回算】）";
            top.Controls.Add(_status);

            Label lbPeriod = new Label(); lbPeriod.Text = "周期:"; lbPeriod.Left = 12; lbPeriod.Top = 64; lbPeriod.Width = 40; lbPeriod.Height = 20; lbPeriod.AutoSize = false;
            lbPeriod.ForeColor = Color.FromArgb(90, 90, 95); top.Controls.Add(lbPeriod);
            _cbP = new CheckBox[PeriodNames.Length];
            // Boxes sit 60 pixels apart starting at x 56, so with five periods px ends at 356 and
            // the three helper buttons are placed relative to that.
            int px = 56;
            for (int i = 0; i < PeriodNames.Length; i++)
            {
                CheckBox cb = new CheckBox(); cb.Text = PeriodNames[i]; cb.Left = px; cb.Top = 62; cb.Width = 56; cb.Height = 22;
                // Only 15分, 30分 and 日线 start ticked, the same set the default button restores.
                cb.Checked = (PeriodNames[i] == "15分" || PeriodNames[i] == "30分" || PeriodNames[i] == "日线");
                top.Controls.Add(cb); _cbP[i] = cb; px += 60;
            }
            Button bAll = new Button(); bAll.Text = "全选"; bAll.Left = px + 8; bAll.Top = 61; bAll.Width = 54; bAll.Height = 24;
            bAll.Click += delegate { SetPeriods(true); }; top.Controls.Add(bAll);
            Button bNone = new Button(); bNone.Text = "全不选"; bNone.Left = px + 66; bNone.Top = 61; bNone.Width = 62; bNone.Height = 24;
            bNone.Click += delegate { SetPeriods(false); }; top.Controls.Add(bNone);
            Button bDef = new Button(); bDef.Text = "默认(15/30/日)"; bDef.Left = px + 132; bDef.Top = 61; bDef.Width = 112; bDef.Height = 24;
            bDef.Click += delegate
            {
                // Everything is cleared first so boxes outside the default set end up unticked,
                // then the three defaults are re-ticked by their label text.
                SetPeriods(false);
                for (int i = 0; i < _cbP.Length; i++)
                    if (_cbP[i].Text == "15分" || _cbP[i].Text == "30分" || _cbP[i].Text == "日线") _cbP[i].Checked = true;
            };
            top.Controls.Add(bDef);
            Controls.Add(top);

            _lv = new ListView();
            // 列顺序固定: 股票/代码/出买点的周期/第一次时间/类型/买入价/截止/截止价/涨跌幅/持有
            _lv.Dock = DockStyle.Fill; _lv.View = View.Details; _lv.FullRowSelect = true; _lv.GridLines = true; _lv.HideSelection = false;
            // Column positions matter: Fill colours subitem 2 (periods) and subitem 8 (return) by
            // index, so inserting a column shifts those.
            _lv.Columns.Add("股票", 118); _lv.Columns.Add("代码", 86);
            _lv.Columns.Add("出买点的周期", 118);
            _lv.Columns.Add("第一次买点", 110);
            _lv.Columns.Add("买点类型", 76);
            _lv.Columns.Add("买入价", 84);
            _lv.Columns.Add("截止日", 72);
            _lv.Columns.Add("截止价", 84);
            _lv.Columns.Add("涨跌幅度", 88);
            _lv.Columns.Add("持有天数", 76);
            ToolTip tipCol = new ToolTip();
            tipCol.SetToolTip(_lv,
                "出买点的周期 —— 这只票在勾选的周期里, 哪些周期出了买点\r\n" +
                "第一次买点   —— 这些周期里【最早】出现的那个买点\r\n" +
                "买点类型     —— 一买/二买/三买/底背驰\r\n" +
                "买入价       —— 那次买点的价格（等于这里买入）\r\n" +
                "截止日/截止价 —— 最近一个【已收盘】交易日及当天收盘价\r\n" +
                "涨跌幅度     —— 从买入价到截止价，涨跌百分之几\r\n" +
                "持有天数     —— 中间隔了几个交易日\r\n" +
                "\r\n" +
                "没有买点的票不显示。取消勾选「合并」则每个周期各占一行。");
            Ui.DoubleBuffer(_lv);
            ListSort.Attach(_lv);                // 开放排序
            // With Dock Fill, bringing the list to the front makes it dock after the top panel, so
            // it fills only the space below it.
            Controls.Add(_lv); _lv.BringToFront();
            _empty = new Label();
            _empty.Dock = DockStyle.Fill; _empty.Visible = false; _empty.BackColor = Color.FromArgb(252, 252, 250);
            _empty.ForeColor = Color.FromArgb(110, 110, 118);
            _empty.TextAlign = ContentAlignment.MiddleCenter;
            _empty.Font = new Font("Microsoft YaHei UI", 10f);
            // The empty label is also docked Fill and sits in front of the list; Fill toggles its
            // Visible to switch between the explanation and the results.
            Controls.Add(_empty); _empty.BringToFront();
            // 打开就自动回算一次: 边界很敏感, 先把「当下」这份呈现出来。之后改完周期/天数再点【开始回算】。
            // 放在 Shown 而不是构造之后, 否则回算线程会抢在窗口句柄建好之前往 _status 写字。
            Shown += delegate
            {
                // The flag limits the automatic run to the first showing of the window.
                if (_autoRan) return;
                _autoRan = true;
                Run();
            };
        }

        private void SetPeriods(bool on) { for (int i = 0; i < _cbP.Length; i++) _cbP[i].Checked = on; }

        /// <summary>
        /// This order defines the indices used by _cbP and the names passed to the analysis.
        /// </summary>
        private static readonly string[] PeriodNames = new string[] { "5分", "15分", "30分", "60分", "日线" };

        private void Run()
        {
            // Re-entry guard: a call while a run is in progress returns at once, on top of the
            // disabled button.
            if (_busy) return;
            _busy = true;
            _btnRun.Enabled = false;
            // Old results are cleared before validation, so a rejected input leaves an empty list.
            _lv.Items.Clear();
            if (_empty != null) _empty.Visible = false;

            int days = 20;                          // 按下拉框序号取交易日数
            switch (_cbDays.SelectedIndex) { case 0: days = 10; break; case 1: days = 20; break; case 2: days = 30; break; case 3: days = 60; break; }

            List<string> periodsF = new List<string>();
            for (int ip = 0; ip < _cbP.Length; ip++)
                if (_cbP[ip].Checked) periodsF.Add(PeriodNames[ip]);
            // Each early exit resets _busy and the button itself, because no worker thread is
            // started to do it.
            if (periodsF.Count == 0) { Post("请至少勾一个周期"); _busy = false; _btnRun.Enabled = true; return; }
            if (_watch == null || _watch.Count == 0) { Post("自选列表为空，先往主界面加几只票"); _busy = false; _btnRun.Enabled = true; return; }

            // 后台线程用的入参快照
            int dayFinal = days;
            bool merge = _cbMerge.Checked;
            // The worker receives the same list object, not a copy.
            List<WatchItem> w = _watch;

            var th = new System.Threading.Thread(delegate()
            {
                try
                {
                    // Progress messages from the analysis go through Post, which forwards itself
                    // to the UI thread.
                    var r = HistBuyPoint.Analyze(w, periodsF, dayFinal, delegate(string m) { Post(m); });
                    // Fill touches controls, so it is queued on the UI thread. The reset in
                    // finally is queued after it, so the button comes back only after Fill has
                    // run.
                    BeginInvoke(new Action(delegate { Fill(r, dayFinal, merge); }));
                }
                catch (Exception ex)
                {
                    Post("回算失败: " + ex.Message);
                }
                finally
                {
                    // If BeginInvoke throws, for example because the form's handle no longer
                    // exists, the flag and the button are reset directly from this thread.
                    try { BeginInvoke(new Action(delegate { _busy = false; _btnRun.Enabled = true; })); }
                    catch { _busy = false; _btnRun.Enabled = true; }
                }
            });
            // As a background thread it does not keep the process alive if the application exits
            // mid-run.
            th.IsBackground = true; th.Start();
        }

        private void Post(string m)
        {
            try
            {
                // Called from both threads: off the UI thread it queues itself with the same
                // message. Exceptions, such as posting to a disposed form, are swallowed.
                if (InvokeRequired) BeginInvoke(new Action<string>(Post), new object[] { m });
                else _status.Text = m;
            }
            catch { }
        }

        /// <summary>
        /// 窗口内没有买点也要把原因说清 —— 边界很敏感(差一两天的买点就不算), 不能让界面看起来像"没数据"。
        /// </summary>
        private void Fill(List<HistBuyPoint.Row> r, int days, bool merge)
        {
            List<HistBuyPoint.Row> ok = new List<HistBuyPoint.Row>();
            int nNone = 0, nErr = 0; DateTime last = DateTime.MinValue;
            foreach (var x in r)
            {
                // Err is read without a null check, so every row must carry a non-null Err, empty
                // on success.
                if (x.Err.Length > 0)
                {
                    // 窗口内没买点是正常结果, 不是错误; 拿不到K线才是真错误
                    if (x.Err.IndexOf("没有买点") >= 0 || x.Err.IndexOf("没算出信号") >= 0) nNone++; else nErr++;
                    continue;
                }
                ok.Add(x);
                // last keeps the latest Cutoff among the hits and is used only for the header
                // date.
                if (x.Cutoff > last) last = x.Cutoff;
            }

            // When nothing succeeded, the list is covered by the explanation panel with both
            // counts. For example, 4 no-signal groups and 1 failure show 4 and 1 in the closing
            // bracket.
            if (ok.Count == 0)
            {
                _lv.Items.Clear();
                _empty.Text = "窗口内没有回算出任何买点\n\n" +
                    "可能的原因：\n" +
                    "· 回看周期太短 —— 边界很敏感，差一两天的买点就不算在内\n   试试放宽到 30 天或 60 天\n" +
                    "· 勾选的周期太窄 —— 试试把 5分 / 60分 也勾上\n" +
                    "· 这几只票最近确实没有买点\n\n" +
                    string.Format("（{0} 组窗口内没有买点，{1} 组取数失败）", nNone, nErr);
                _empty.Visible = true;
                _head.Text = "没有回算出买点（原因见下方说明）";
                return;
            }
            _empty.Visible = false;
            // Repainting is suspended until EndUpdate, which both the merged and the unmerged
            // return paths call.
            _lv.BeginUpdate(); _lv.Items.Clear();

            if (merge)
            {
                // 按票分组：每票取「最早的买点」那一行显示，多出来的信号合并提示
                List<string> order = new List<string>();
                Dictionary<string, Merged> map = new Dictionary<string, Merged>();
                foreach (var x in ok)
                {
                    Merged m;
                    if (!map.TryGetValue(x.Code, out m)) { m = new Merged(); m.Code = x.Code; m.Name = x.Name; map[x.Code] = m; order.Add(x.Code); }
                    // Each distinct period that produced a hit is added once, in first-seen order,
                    // and later joined with "/".
                    if (!m.Periods.Contains(x.Period)) m.Periods.Add(x.Period);
                    // Best is the row with the earliest FirstTime, and on equal times the first
                    // one seen stays. For example, a 30分 hit at 03-05 10:00 and a 日线 hit at 03-04
                    // 15:00 give the 日线 row, whose price, return and hold days fill the whole
                    // line.
                    if (m.Best == null || x.FirstTime < m.Best.FirstTime) m.Best = x;
                }
                List<Merged> mergedList = new List<Merged>();
                foreach (string k in order) mergedList.Add(map[k]);
                // Descending by the chosen row's return, so +5.20 comes before -1.30.
                mergedList.Sort(delegate(Merged a, Merged b) { return b.Best.Ret.CompareTo(a.Best.Ret); });
                foreach (var mr in mergedList)
                {
                    var b = mr.Best;
                    var it = new ListViewItem(string.IsNullOrEmpty(b.Name) ? b.Code : b.Name);
                    it.SubItems.Add(b.Code);
                    it.SubItems.Add(string.Join("/", mr.Periods.ToArray()));
                    it.SubItems.Add(b.FirstTime.ToString("MM-dd HH:mm"));
                    it.SubItems.Add(b.FirstKind);
                    it.SubItems.Add(b.FirstPrice.ToString("F3"));
                    it.SubItems.Add(b.Cutoff.ToString("MM-dd"));
                    it.SubItems.Add(b.CutoffPrice.ToString("F3"));
                    it.SubItems.Add(Pct2(b.Ret));
                    it.SubItems.Add(b.HoldDays + " 天");
                    // Without this, the per-subitem fonts and colours set below would be ignored
                    // in favour of the item's own style.
                    it.UseItemStyleForSubItems = false;
                    it.SubItems[0].Font = _fBold;
                    it.SubItems[2].ForeColor = Color.FromArgb(30, 70, 130);
                    // Return text is green only when positive; zero and losses are red.
                    Color rc = b.Ret > 0 ? Color.FromArgb(0, 130, 60) : Color.FromArgb(200, 30, 30);
                    it.SubItems[8].ForeColor = rc; it.SubItems[8].Font = _fBold;
                    // Ret is in percent (Pct2 prints it with a % sign), so above +1 turns the row
                    // green, below -1 pink, and the band from -1 to +1 stays white. For example,
                    // 0.8 is white and 1.2 is green.
                    Color rb = b.Ret > 1 ? Color.FromArgb(228, 250, 232) : (b.Ret < -1 ? Color.FromArgb(255, 235, 235) : Color.White);
                    for (int ci = 0; ci < it.SubItems.Count; ci++) it.SubItems[ci].BackColor = rb;
                    _lv.Items.Add(it);
                }
                _lv.EndUpdate(); ListSort.Reapply(_lv);
                // Counts both the number of codes shown and the number of successful rows behind
                // them.
                _head.Text = string.Format("回看最近 {0} 天 —— 第一次买点买入，算到 {1} 收盘 · 命中 {2} 只（{3} 组）；{4} 组无买点，{5} 组取数失败",
                    days, last == DateTime.MinValue ? "最近" : last.ToString("MM-dd"), mergedList.Count, ok.Count, nNone, nErr);
                return;
            }

            // Unmerged path: every successful row gets its own line, sorted by return descending
            // with the same colour rules.
            ok.Sort(delegate(HistBuyPoint.Row a, HistBuyPoint.Row b) { return b.Ret.CompareTo(a.Ret); });
            foreach (var x in ok)
            {
                var it = new ListViewItem(string.IsNullOrEmpty(x.Name) ? x.Code : x.Name);
                it.SubItems.Add(x.Code);
                it.SubItems.Add(x.Period);
                it.SubItems.Add(x.FirstTime.ToString("MM-dd HH:mm"));
                it.SubItems.Add(x.FirstKind);
                it.SubItems.Add(x.FirstPrice.ToString("F3"));
                it.SubItems.Add(x.Cutoff.ToString("MM-dd"));
                it.SubItems.Add(x.CutoffPrice.ToString("F3"));
                it.SubItems.Add(Pct2(x.Ret));
                it.SubItems.Add(x.HoldDays + " 天");
                it.UseItemStyleForSubItems = false;
                it.SubItems[0].Font = _fBold;
                Color rc = x.Ret > 0 ? Color.FromArgb(0, 130, 60) : Color.FromArgb(200, 30, 30);
                it.SubItems[8].ForeColor = rc; it.SubItems[8].Font = _fBold;
                Color rb = x.Ret > 1 ? Color.FromArgb(228, 250, 232) : (x.Ret < -1 ? Color.FromArgb(255, 235, 235) : Color.White);
                for (int ci = 0; ci < it.SubItems.Count; ci++) it.SubItems[ci].BackColor = rb;
                _lv.Items.Add(it);
            }
            _lv.EndUpdate(); ListSort.Reapply(_lv);
            _head.Text = string.Format("回看最近 {0} 天 —— 第一次买点买入，算到 {1} 收盘 · 命中 {2} 组；{3} 组无买点，{4} 组取数失败",
                days, last == DateTime.MinValue ? "最近" : last.ToString("MM-dd"), ok.Count, nNone, nErr);
        }

        /// <summary>
        /// Positive values and zero get an explicit plus sign: 3.456 becomes "+3.46%" and -0.5
        /// becomes "-0.50%".
        /// </summary>
        private static string Pct2(double v) { return (v >= 0 ? "+" : "") + v.ToString("F2") + "%"; }

        /// <summary>
        /// Per-code accumulator used only by the merged path of Fill.
        /// </summary>
        private class Merged
        {
            public string Code = "", Name = "";
            public List<string> Periods = new List<string>();
            public HistBuyPoint.Row Best;
        }
    }
}
