/*
 * Shows a watch list of codes as a grid of price, big-order totals, fund-flow verdict and signal
 * text, with a tape of recent big-order and signal events below it. The code list is kept in the
 * config and rebuilt into grid rows whose Tag holds each code. Each Tick call may start one
 * background fetch: quotes and fund flows for all codes, and big orders for a rotating batch. The
 * results come back through BeginInvoke into the shared quote, fund and name caches, which
 * RefreshGrid then reads. Signal rows arrive through AddSignalRow, and big-order alerts leave
 * through BigOrderAlertEvent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    public class CustomPanel : UserControl
    {
        /// <summary>
        /// Shared settings object: the threshold, the alert switch and the saved code list are read
        /// from it and written back with Save whenever the user changes them here.
        /// </summary>
        public AppConfig Cfg;
        /// <summary>
        /// Optional callback that maps a code to the text in the last grid column; when it is null
        /// or throws, the cell is left empty.
        /// </summary>
        public Func<string, string> SignalLookup;

        ListView _grid;
        ListView _tape;
        TextBox _input;
        ComboBox _threshold;
        CheckBox _cbAlert;
        Label _hint;
        /// <summary>
        /// Codes in the same order as the grid rows were built; RefreshGrid and FillFundCells walk
        /// both by index and stop at the shorter.
        /// </summary>
        List<string> _codes = new List<string>();
        /// <summary>
        /// Newest-first history of big-order hits, trimmed to 500 entries in OnTick.
        /// </summary>
        List<BigRow> _rows = new List<BigRow>();
        /// <summary>
        /// Latest big order per code, which feeds the latest-big-order column.
        /// </summary>
        Dictionary<string, BigRow> _lastBig = new Dictionary<string, BigRow>();
        /// <summary>
        /// Name cache; a value equal to the code itself marks a failed lookup, which NameOf retries
        /// on later calls.
        /// </summary>
        Dictionary<string, string> _names = new Dictionary<string, string>();
        /// <summary>
        /// True while a background fetch is in flight, so Tick never starts a second one; it is
        /// cleared on the UI thread once results are applied.
        /// </summary>
        bool _scanning;
        /// <summary>
        /// Position in _codes where the next big-order batch starts; it wraps to zero once past the
        /// end.
        /// </summary>
        int _scanIndex;
        /// <summary>
        /// Start time of the last fetch; MinValue lets the first eligible Tick fetch at once.
        /// </summary>
        DateTime _lastScan = DateTime.MinValue;
        readonly Font _boldFont = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);

        public CustomPanel(AppConfig cfg)
        {
            Cfg = cfg;
            BackColor = Color.White;
            Dock = DockStyle.Fill;
            var top = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.FromArgb(248, 249, 251) };
            Controls.Add(top);
            var l1 = new Label { Text = "加票", Left = 8, Top = 8, Width = 34, Height = 20, ForeColor = Color.FromArgb(90, 90, 95) };
            top.Controls.Add(l1);
            _input = new TextBox { Left = 44, Top = 5, Width = 150, Height = 24, Font = new Font("Microsoft YaHei UI", 9f) };
            _input.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) AddCode(); };
            top.Controls.Add(_input);
            var btn = new Button { Text = "添加", Left = 200, Top = 5, Width = 56, Height = 24, FlatStyle = FlatStyle.System };
            btn.Click += (s, e) => AddCode();
            top.Controls.Add(btn);
            var btnRm = new Button { Text = "删除选中", Left = 260, Top = 5, Width = 76, Height = 24, FlatStyle = FlatStyle.System };
            btnRm.Click += (s, e) => RemoveSelected();
            top.Controls.Add(btnRm);
            var l2 = new Label { Text = "大单阈值", Left = 350, Top = 8, Width = 60, Height = 20, ForeColor = Color.FromArgb(90, 90, 95) };
            top.Controls.Add(l2);
            _threshold = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 412, Top = 5, Width = 84 };
            _threshold.Items.AddRange(new object[] { "50万", "100万", "200万", "500万", "1000万" });
            // Picks the first option at or above the saved amount, e.g. 800000 selects index 1
            // (1,000,000); the change handler is attached afterwards, so this assignment does not
            // save the config.
            _threshold.SelectedIndex = ThresholdIndex(Cfg.BigOrderAmount);
            _threshold.SelectedIndexChanged += (s, e) => {
                Cfg.BigOrderAmount = ThresholdValue(_threshold.SelectedIndex);
                Cfg.Save();
                // Drops the collected big-order history and the per-code latest entries, so the
                // latest-big-order column stays empty until hits arrive under the new amount; the
                // tape below is kept.
                _rows.Clear(); _lastBig.Clear();
                RefreshGrid();
            };
            top.Controls.Add(_threshold);
            _cbAlert = new CheckBox { Text = "大单提醒", Left = 504, Top = 7, Width = 80, Height = 22, Checked = Cfg.BigOrderAlert };
            // Only controls whether OnTick raises BigOrderAlertEvent; big orders are still fetched
            // and listed.
            _cbAlert.CheckedChanged += (s, e) => { Cfg.BigOrderAlert = _cbAlert.Checked; Cfg.Save(); };
            top.Controls.Add(_cbAlert);
            _hint = new Label { Left = 592, Top = 8, Width = 600, Height = 20, ForeColor = Color.Gray, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            top.Controls.Add(_hint);

            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 300 };
            Controls.Add(split);
            _grid = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false, MultiSelect = true };
            _grid.Columns.Add("代码", 90);
            _grid.Columns.Add("名称", 130);
            _grid.Columns.Add("现价", 76, HorizontalAlignment.Right);
            _grid.Columns.Add("涨跌%", 72, HorizontalAlignment.Right);
            _grid.Columns.Add("大单买", 88, HorizontalAlignment.Right);
            _grid.Columns.Add("大单卖", 88, HorizontalAlignment.Right);
            _grid.Columns.Add("净额", 88, HorizontalAlignment.Right);
            _grid.Columns.Add("最近大单", 190);
            _grid.Columns.Add("资金性质", 168);
            _grid.Columns.Add("评级", 84);
            _grid.Columns.Add("缠论信号", 200);
            split.Panel1.Controls.Add(_grid);
            _tape = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false };
            _tape.Columns.Add("时间", 84);
            _tape.Columns.Add("代码", 84);
            _tape.Columns.Add("名称", 120);
            _tape.Columns.Add("类型", 70);
            _tape.Columns.Add("方向", 56, HorizontalAlignment.Center);
            _tape.Columns.Add("金额", 90, HorizontalAlignment.Right);
            _tape.Columns.Add("价格", 76, HorizontalAlignment.Right);
            _tape.Columns.Add("说明", 420);
            Ui.DoubleBuffer(_grid); Ui.DoubleBuffer(_tape);
            ListSort.Attach(_grid); ListSort.Attach(_tape);
            split.Panel2.Controls.Add(_tape);
            // Sending the top bar to the back of the z-order makes it dock first, so the filling
            // split container takes only the space below it instead of lying under it.
            top.SendToBack();

            // The rows must exist before RefreshGrid runs, because it fills cells by index into
            // the items created here.
            LoadList();
            RefreshGrid();
            Ui.EnableTips(this);
        }

        /// <summary>
        /// Rounds an amount up to one of the five options; anything above 5,000,000 maps to the
        /// last option, which is 10,000,000.
        /// </summary>
        static int ThresholdIndex(long v)
        {
            if (v <= 500000) return 0;
            if (v <= 1000000) return 1;
            if (v <= 2000000) return 2;
            if (v <= 5000000) return 3;
            return 4;
        }
        /// <summary>
        /// Inverse of ThresholdIndex for the combo items; any other index, including -1, yields
        /// 10,000,000.
        /// </summary>
        static long ThresholdValue(int i)
        {
            switch (i)
            {
                case 0: return 500000;
                case 1: return 1000000;
                case 2: return 2000000;
                case 3: return 5000000;
                default: return 10000000;
            }
        }

        /// <summary>
        /// Rebuilds every grid row from the saved list; each row's Tag holds its code, which the
        /// refresh loops rely on.
        /// </summary>
        void LoadList()
        {
            _codes = Cfg.CustomList();
            _grid.Items.Clear();
            foreach (var c in _codes)
            {
                var it = new ListViewItem(c);
                it.Tag = c;
                // Blank cells for every column after the first, so the refresh methods can assign
                // SubItems by index up to 10 without adding them.
                for (int i = 1; i < _grid.Columns.Count; i++) it.SubItems.Add("");
                // Lets each cell keep its own colour instead of taking the row's.
                it.UseItemStyleForSubItems = false;
                _grid.Items.Add(it);
            }
        }

        /// <summary>
        /// Normalizes the typed code and rejects unrecognized or duplicate entries with a hint.
        /// Otherwise it persists the list, resets the day's big-order state for the code and
        /// rebuilds the grid. The new cells stay blank until the next refresh.
        /// </summary>
        void AddCode()
        {
            string code = _input.Text.Trim();
            if (code.Length == 0) return;
            string norm = MarketData.Normalize(code);
            // An empty normalized result means the input was not recognized; the text box is kept
            // so it can be corrected.
            if (norm.Length == 0) { SetHint("认不出这个代码：" + code); return; }
            // A duplicate only clears the input; the list and config are untouched.
            if (_codes.Contains(norm)) { SetHint("已经在列表里了：" + norm); _input.Clear(); return; }
            _codes.Add(norm);
            Cfg.SetCustomList(_codes);
            Cfg.Save();
            _input.Clear();
            BigOrderFeed.ResetDay(norm);
            LoadList();
            // The suffix tells the user when BigOrderFeed has no tick-by-tick data for this code.
            SetHint("已添加 " + norm + (BigOrderFeed.Supports(norm) ? "" : "（该品种没有逐笔数据，只能看缠论信号）"));
        }

        /// <summary>
        /// Removes codes by each selected row's Tag rather than by row position, so a sorted grid
        /// still removes the right codes.
        /// </summary>
        void RemoveSelected()
        {
            if (_grid.SelectedItems.Count == 0) { SetHint("先在上面选中要删的行"); return; }
            foreach (ListViewItem it in _grid.SelectedItems)
            {
                string c = it.Tag as string;
                if (c != null) _codes.Remove(c);
            }
            Cfg.SetCustomList(_codes);
            Cfg.Save();
            LoadList();
            SetHint("已删除");
        }

        void SetHint(string s) { _hint.Text = s; }

        /// <summary>
        /// Fetching runs at most once per three seconds, only while big orders are enabled and no
        /// earlier run is pending. The grid repaint at the end happens on every call while the
        /// panel is visible, so cells show whatever the last applied fetch left in the caches.
        /// </summary>
        public void Tick()
        {
            // With no codes nothing is fetched, and the refresh walks zero rows.
            if (_codes.Count == 0) { if (Visible) RefreshGrid(); return; }
            if (Cfg.BigOrderEnabled && (DateTime.Now - _lastScan).TotalSeconds >= 3 && !_scanning)
            {
                _lastScan = DateTime.Now;
                _scanning = true;
                // Wraps after the list has shrunk or after the previous batch reached the end.
                if (_scanIndex >= _codes.Count) _scanIndex = 0;
                var batch = new List<string>();
                // Takes up to four codes per run. With 10 codes the batches are 0-3, 4-7, 8-9,
                // then 0-3 again, so each code's big orders are polled about every third run.
                for (int i = 0; i < 4 && _scanIndex < _codes.Count; i++)
                {
                    batch.Add(_codes[_scanIndex]);
                    _scanIndex++;
                }
                // 行情、资金流和大单逐笔都在后台线程拉，拉完再回界面线程更新
                new Thread(() =>
                {
                    var got = new List<KeyValuePair<ChanAlert.Data.Tick, string>>();
                    Dictionary<string, Quote> qs = null;
                    Dictionary<string, FundFlow.Flow> fs = null;
                    try
                    {
                        // Quotes and fund flows are fetched for the whole list each run, each in
                        // its own try, so one failing still lets the other be applied.
                        try { qs = MarketData.GetQuotes(new List<string>(_codes)); }
                        catch (Exception ex) { ErrLog.Note("CustomPanel", ex); }
                        try
                        {
                            string fundErr;
                            // The error text is discarded; only a returned dictionary is applied.
                            fs = FundFlow.Fetch(new List<string>(_codes), out fundErr);
                        }
                        catch (Exception ex) { ErrLog.Note("CustomPanel", ex); }
                        foreach (var c in batch)
                        {
                            // Codes without tick data are skipped, matching the no-tick cells in
                            // RefreshGrid.
                            if (!BigOrderFeed.Supports(c)) continue;
                            string err;
                            // Uses the threshold amount as it stands when this batch runs.
                            var fresh = BigOrderFeed.FetchNew(c, Cfg.BigOrderAmount, out err);
                            foreach (var t in fresh) got.Add(new KeyValuePair<ChanAlert.Data.Tick, string>(t, c));
                        }
                    }
                    catch (Exception ex) { ErrLog.Note("CustomPanel", ex); }
                    try
                    {
                        // All cache and control updates happen in this callback on the UI thread;
                        // the background thread only gathers results.
                        BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                if (qs != null)
                                {
                                    // Merges into the cache, so codes missing from this reply keep
                                    // their previous quote.
                                    foreach (var kv in qs) _quotes[kv.Key] = kv.Value;
                                    _quoteStamp = DateTime.Now;
                                }
                                if (fs != null && fs.Count > 0)
                                {
                                    foreach (var kv in fs)
                                    {
                                        Quote q;
                                        _quotes.TryGetValue(kv.Key, out q);
                                        // Quote keys may be raw or normalized, so both forms are
                                        // tried; NameOf and RefreshGrid repeat the same pair of
                                        // lookups.
                                        if (q == null) _quotes.TryGetValue(MarketData.Normalize(kv.Key), out q);
                                        // A missing or invalid quote counts as zero change, which
                                        // JudgFund treats as flat.
                                        double chg = q != null && q.Valid ? q.ChangePct : 0;
                                        string fk = MarketData.Normalize(kv.Key);
                                        // Stores under the normalized code when normalization
                                        // succeeds, otherwise under the raw key.
                                        _funds[fk.Length > 0 ? fk : kv.Key] = JudgFund(kv.Value, chg);
                                    }
                                    // Fund cells are rewritten only when a non-empty result
                                    // arrived; otherwise they keep their last values.
                                    FillFundCells();
                                }
                                foreach (var p in got) OnTick(p.Key, p.Value);
                            }
                            catch (Exception ex) { ErrLog.Note("CustomPanel", ex); }
                            // Reset outside the inner try, so an exception while applying results
                            // does not stop later fetches.
                            _scanning = false;
                        }));
                    }
                    catch { _scanning = false; }
                }) { IsBackground = true }.Start();
            }
            if (Visible) RefreshGrid();
        }

        // 命中一笔大单：加进表格，按设置提醒
        void OnTick(ChanAlert.Data.Tick t, string code)
        {
            BigRow r = new BigRow();
            r.Time = t.Time;
            r.Code = code;
            r.Name = NameOf(code);
            r.IsBuy = t.IsBuy;
            r.Amount = t.Amount;
            r.Price = t.Price;
            r.Lots = t.Lots;
            _rows.Insert(0, r);
            // Overwrites the per-code entry, so the grid shows only the latest hit for each code.
            _lastBig[code] = r;
            // Keeps at most 500 entries by dropping the oldest one at the end.
            if (_rows.Count > 500) _rows.RemoveAt(_rows.Count - 1);
            AddTapeRow(r);
            // Fires only when the setting is on and a handler is subscribed; the message uses the
            // cached name and the amount formatted by BigOrderFeed.Money.
            if (Cfg.BigOrderAlert && BigOrderAlertEvent != null)
            {
                string msg = r.Name + " " + (r.IsBuy ? "大单买入" : "大单卖出") + " " + BigOrderFeed.Money(r.Amount) + " @" + r.Price.ToString("F2");
                BigOrderAlertEvent(msg, r.IsBuy);
            }
        }

        /// <summary>
        /// Arguments are the alert text and whether the order was a buy.
        /// </summary>
        public event Action<string, bool> BigOrderAlertEvent;

        /// <summary>
        /// Resolves a display name in this order: a cached value, then the quote's name under the
        /// raw or normalized code, then an exact code match in the instrument catalog, and finally
        /// the code itself. Every result is cached, and a cached fallback equal to the code is
        /// looked up again on later calls.
        /// </summary>
        string NameOf(string code)
        {
            string n;
            if (_names.TryGetValue(code, out n) && n != code) return n;
            // 先取行情里的名字，再查全市场表
            string got = "";
            try
            {
                Quote q;
                _quotes.TryGetValue(code, out q);
                if (q == null) _quotes.TryGetValue(MarketData.Normalize(code), out q);
                if (q != null && !string.IsNullOrEmpty(q.Name)) got = q.Name;
            }
            catch (Exception ex) { ErrLog.Note("CustomPanel", ex); }
            if (got.Length == 0)
            {
                try
                {
                    var items = Instrument.Catalog();
                    // Matches only the raw code, not its normalized form.
                    foreach (var it in items) if (it.Code == code) { got = it.Name; break; }
                }
                catch (Exception ex) { ErrLog.Note("CustomPanel", ex); }
            }
            if (got.Length == 0) got = code;
            _names[code] = got;
            return got;
        }

        /// <summary>
        /// Skips a hit that repeats the top tape row's code, formatted amount, big-order type and
        /// direction, so identical consecutive hits appear once. Only the top row is compared, and
        /// the comparison uses displayed text rather than raw numbers.
        /// </summary>
        void AddTapeRow(BigRow r)
        {
            if (_tape.Items.Count > 0)
            {
                var first = _tape.Items[0];
                if (first.SubItems[1].Text == r.Code && first.SubItems[5].Text == BigOrderFeed.Money(r.Amount)
                    && first.SubItems[3].Text == "大单" && first.SubItems[4].Text == (r.IsBuy ? "买入" : "卖出")) return;
            }
            var it = new ListViewItem(r.Time.ToString("HH:mm:ss"));
            it.SubItems.Add(r.Code);
            it.SubItems.Add(r.Name);
            it.SubItems.Add("大单");
            it.SubItems.Add(r.IsBuy ? "买入" : "卖出");
            it.SubItems.Add(BigOrderFeed.Money(r.Amount));
            it.SubItems.Add(r.Price.ToString("F2"));
            it.SubItems.Add(r.Lots + "手 " + (r.IsBuy ? "主动买" : "主动卖"));
            it.UseItemStyleForSubItems = false;
            Color fg = r.IsBuy ? Color.FromArgb(200, 30, 30) : Color.FromArgb(0, 130, 60);
            Color bg = r.IsBuy ? Color.FromArgb(255, 235, 235) : Color.FromArgb(232, 248, 238);
            for (int i = 0; i < it.SubItems.Count; i++)
            {
                it.SubItems[i].ForeColor = fg;
                it.SubItems[i].BackColor = bg;
                // Big-order rows are bold, while signal rows from AddSignalRow keep the normal
                // font.
                it.SubItems[i].Font = _boldFont;
            }
            _tape.Items.Insert(0, it);
            // Caps the tape at 500 rows by dropping the bottom, oldest row; AddSignalRow applies
            // the same cap.
            if (_tape.Items.Count > 500) _tape.Items.RemoveAt(_tape.Items.Count - 1);
        }

        // 缠论信号也往下面的列表塞一行
        public void AddSignalRow(string code, string name, string kind, bool isBuy, DateTime time, double price, string detail)
        {
            // Unlike AddTapeRow, this does no duplicate check and leaves the amount column empty.
            var it = new ListViewItem(time.ToString("HH:mm:ss"));
            it.SubItems.Add(code);
            it.SubItems.Add(name);
            it.SubItems.Add("缠论");
            it.SubItems.Add(isBuy ? "买入" : "卖出");
            it.SubItems.Add("");
            it.SubItems.Add(price.ToString("F2"));
            it.SubItems.Add(kind + " " + detail);
            it.UseItemStyleForSubItems = false;
            Color fg = isBuy ? Color.FromArgb(200, 30, 30) : Color.FromArgb(0, 130, 60);
            Color bg = isBuy ? Color.FromArgb(255, 235, 235) : Color.FromArgb(232, 248, 238);
            for (int i = 0; i < it.SubItems.Count; i++)
            {
                it.SubItems[i].ForeColor = fg;
                it.SubItems[i].BackColor = bg;
            }
            _tape.Items.Insert(0, it);
            if (_tape.Items.Count > 500) _tape.Items.RemoveAt(_tape.Items.Count - 1);
        }

        /// <summary>
        /// Latest quote per key, filled only by the fetch callback in Tick.
        /// </summary>
        Dictionary<string, Quote> _quotes = new Dictionary<string, Quote>();
        DateTime _quoteStamp = DateTime.MinValue;
        /// <summary>
        /// Fund verdict per code, written in Tick and read by FillFundCells.
        /// </summary>
        Dictionary<string, FundVerdict> _funds = new Dictionary<string, FundVerdict>();

        // 按主力净额和涨跌判断资金性质，给出星级
        static FundVerdict JudgFund(FundFlow.Flow f, double chgPct)
        {
            var v = new FundVerdict();
            // A null flow gives a verdict with Ok false and zero stars, which FillFundCells shows
            // as blank cells.
            if (f == null) return v;
            v.Ok = true;
            v.MainNet = f.MainNet;
            v.RetailNet = f.RetailNet;
            v.MainPct = f.MainPct;
            bool mainIn = f.MainNet > 0;
            // Moves within ±0.2% count as flat, giving six cases: rising, falling or flat,
            // combined with the main net in or out. A main net of exactly zero counts as out.
            bool up = chgPct > 0.2;
            bool down = chgPct < -0.2;
            if (up && mainIn) { v.Stars = 5; v.Who = "主力在拉升"; v.Tone = Color.FromArgb(200, 30, 30); }
            else if (up && !mainIn) { v.Stars = 2; v.Who = "主力出货·散户接"; v.Tone = Color.FromArgb(200, 120, 0); }
            else if (down && mainIn) { v.Stars = 4; v.Who = "主力趁跌吸筹"; v.Tone = Color.FromArgb(0, 130, 60); }
            else if (down && !mainIn) { v.Stars = 1; v.Who = "主力出逃"; v.Tone = Color.FromArgb(0, 130, 60); }
            else if (mainIn) { v.Stars = 4; v.Who = "主力悄悄在买"; v.Tone = Color.FromArgb(0, 130, 60); }
            else { v.Stars = 2; v.Who = "主力悄悄在卖"; v.Tone = Color.FromArgb(200, 120, 0); }
            // Main flows smaller than 3,000,000 in size lose one star, but never drop below one.
            // For example, a 1.5% rise with a main net of 2,000,000 gives 5 stars, then 4.
            if (Math.Abs(f.MainNet) < 3000000) v.Stars = Math.Max(1, v.Stars - 1);
            return v;
        }

        /// <summary>
        /// Clamps the count to 0..5 and draws filled stars, then hollow ones; 3 gives three filled
        /// and two hollow.
        /// </summary>
        static string StarStr(int n)
        {
            if (n < 0) n = 0;
            if (n > 5) n = 5;
            string s = "";
            for (int i = 0; i < 5; i++) s += i < n ? "★" : "☆";
            return s;
        }

        void FillFundCells()
        {
            // Each row's verdict is looked up by its Tag; a code with no usable verdict gets blank
            // fund and rating cells.
            _grid.BeginUpdate();
            for (int i = 0; i < _grid.Items.Count && i < _codes.Count; i++)
            {
                var it = _grid.Items[i];
                string code = (string)it.Tag;
                FundVerdict v;
                if (!_funds.TryGetValue(code, out v) || !v.Ok)
                {
                    if (it.SubItems.Count > 8) it.SubItems[8].Text = "";
                    if (it.SubItems.Count > 9) it.SubItems[9].Text = "";
                }
                else
                {
                    if (it.SubItems.Count > 8)
                    {
                        // Converts to units of ten thousand and rounds; -1,234,567 shows as -123
                        // with no plus sign, and 50,000 shows as +5.
                        double wan = v.MainNet / 10000.0;
                        it.SubItems[8].Text = v.Who + "  " + (wan >= 0 ? "+" : "") + wan.ToString("F0") + "万";
                        it.SubItems[8].ForeColor = v.Tone;
                    }
                    if (it.SubItems.Count > 9)
                    {
                        it.SubItems[9].Text = StarStr(v.Stars);
                        it.SubItems[9].ForeColor = v.Tone;
                    }
                }
            }
            _grid.EndUpdate();
            ListSort.Reapply(_grid);
        }

        // 第 3 列开始到末尾是：现价、涨跌、大单买、大单卖、净额、最近大单、资金性质、评级、缠论信号
        void RefreshGrid()
        {
            // Rows are addressed by their Tag, so a sorted grid still gets each code's values;
            // columns 8 and 9 are left to FillFundCells.
            for (int i = 0; i < _grid.Items.Count && i < _codes.Count; i++)
            {
                var it = _grid.Items[i];
                string code = (string)it.Tag;
                {
                    Quote qn;
                    _quotes.TryGetValue(code, out qn);
                    if (qn == null) _quotes.TryGetValue(MarketData.Normalize(code), out qn);
                    // A quote name replaces the cached name before NameOf reads it, which updates
                    // a fallback or stale entry.
                    if (qn != null && !string.IsNullOrEmpty(qn.Name)) _names[code] = qn.Name;
                }
                it.SubItems[1].Text = NameOf(code);
                {
                    Quote q;
                    _quotes.TryGetValue(code, out q);
                    if (q == null) _quotes.TryGetValue(MarketData.Normalize(code), out q);
                    // A missing or invalid quote shows dashes and keeps the previous colour.
                    if (q != null && q.Valid)
                    {
                        it.SubItems[2].Text = q.Price.ToString("F2");
                        it.SubItems[3].Text = q.ChangePct.ToString("F2") + "%";
                        Color c = q.ChangePct > 0 ? Color.FromArgb(200, 30, 30) : q.ChangePct < 0 ? Color.FromArgb(0, 130, 60) : Color.DimGray;
                        it.SubItems[2].ForeColor = c; it.SubItems[3].ForeColor = c;
                    }
                    else
                    {
                        it.SubItems[2].Text = "-"; it.SubItems[3].Text = "-";
                    }
                }
                if (!BigOrderFeed.Supports(code))
                {
                    it.SubItems[4].Text = "-"; it.SubItems[5].Text = "-"; it.SubItems[6].Text = "无逐笔";
                    it.SubItems[6].ForeColor = Color.Gray;
                }
                else
                {
                    long b, s;
                    // Day totals come from BigOrderFeed rather than from _rows or the tape.
                    BigOrderFeed.DayTotals(code, out b, out s);
                    it.SubItems[4].Text = BigOrderFeed.Money(b);
                    it.SubItems[5].Text = BigOrderFeed.Money(s);
                    it.SubItems[4].ForeColor = b > 0 ? Color.FromArgb(200, 30, 30) : Color.Gray;
                    it.SubItems[5].ForeColor = s > 0 ? Color.FromArgb(0, 130, 60) : Color.Gray;
                    // Net is buys minus sells; 3,000,000 bought and 1,200,000 sold shows 1,800,000
                    // in red.
                    long net = b - s;
                    it.SubItems[6].Text = BigOrderFeed.Money(net);
                    it.SubItems[6].ForeColor = net > 0 ? Color.FromArgb(200, 30, 30) : net < 0 ? Color.FromArgb(0, 130, 60) : Color.Gray;
                }
                BigRow last;
                if (_lastBig.TryGetValue(code, out last))
                {
                    it.SubItems[7].Text = last.Time.ToString("HH:mm:ss") + " " + (last.IsBuy ? "买" : "卖") + " " + BigOrderFeed.Money(last.Amount);
                    it.SubItems[7].ForeColor = last.IsBuy ? Color.FromArgb(200, 30, 30) : Color.FromArgb(0, 130, 60);
                }
                else it.SubItems[7].Text = "";
                string sig = "";
                if (SignalLookup != null)
                {
                    // A throwing lookup just leaves the cell empty for this pass.
                    try { sig = SignalLookup(code); } catch { }
                }
                it.SubItems[10].Text = sig;
                it.SubItems[10].ForeColor = Color.FromArgb(60, 60, 120);
            }
        }

        /// <summary>
        /// Result of JudgFund for one code; Ok is false when no flow data was given.
        /// </summary>
        class FundVerdict
        {
            public bool Ok;
            public double MainNet;
            public double RetailNet;
            public double MainPct;
            public int Stars;
            public string Who = "";
            public Color Tone = Color.Gray;
        }
    }
}
