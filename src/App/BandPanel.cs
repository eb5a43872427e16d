using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;
using Timer = System.Windows.Forms.Timer;

namespace ChanAlert.App
{
    /// <summary>
    /// 持仓页：holdings.csv 里的持仓（增删改），每只给出现价、浮盈、波段建议、支撑/压力、止损/目标和做T状态。
    /// 行情 10s 一轮、K线结构 60s 一轮在后台取，结果回到 UI 线程再判断；今日盯盘把大盘/全市场快照/资金流
    /// 通过 ApplyDecisionContext 送进来。跌破止损、到达目标、退出确认每天各提醒一次（Item.Fired/MarkFired）。
    /// </summary>
    public class BandPanel : UserControl
    {
        /// <summary>给今日盯盘、收盘报告、手机同步用的只读快照（UI 线程生成）。</summary>
        public class HoldingSnapshot
        {
            public string Code = "", Name = "", AdviceTitle = "", AdvicePeriod = "", DownsideAction = "", StrengthCondition = "",
                MainBasis = "", DataTime = "", TradeState = "", TradeNote = "";
            public double Price, ChangePct, Cost, ProfitPct, Support, Resist, StopPrice, Target1, TradeHighPrice, TradeLowPrice;
            public int Qty;
            public int AdviceLevel = 4;
            public bool HasQuote, TradeConfirmed;
            public List<TradeLogSnapshot> TradeLogs = new List<TradeLogSnapshot>();

            public class TradeLogSnapshot
            {
                public string Time = "", State = "", Note = "";
                public double Price;
                public bool Manual;
            }
        }

        // 持仓提醒出口，由 MainForm 接上；为空时只在本页显示
        public Action<string, string> PushSink;       // (标题, 正文) — 推手机，只推 PushPhone 的持仓
        public Action<string, bool> AlertEvent;       // (摘要, 是否写进报警日志) — 本地响铃/气泡

        private readonly AppConfig _cfg;
        private readonly SynchronizationContext _ui;
        private List<Holdings.Item> _items = new List<Holdings.Item>();
        private List<BandAlert.Row> _rows = new List<BandAlert.Row>();
        private bool _loaded;
        private volatile bool _busy;
        private DateTime _lastStructure = DateTime.MinValue;
        private MarketWatchOverview _overview;
        private Dictionary<string, FundFlow.Flow> _flows = new Dictionary<string, FundFlow.Flow>();
        private Timer _timer;

        private ListView _list;
        private RichTextBox _detail;
        private Label _summary;

        public BandPanel(AppConfig cfg)
        {
            _cfg = cfg;
            _ui = SynchronizationContext.Current;
            Holdings.SetPath(Holdings.DefaultPath(AppConfig.BaseDir()));

            Dock = DockStyle.Fill;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9f);
            BuildUI();

            _timer = new Timer();
            _timer.Interval = 10000;
            _timer.Tick += delegate { RefreshNow(false); };
            _timer.Start();
            Load += delegate { RefreshNow(true); };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _timer != null) { _timer.Stop(); _timer.Dispose(); _timer = null; }
            base.Dispose(disposing);
        }

        // ============================== UI ==============================

        private void BuildUI()
        {
            Panel top = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.FromArgb(248, 249, 251) };
            Button add = Btn(top, "添加持仓", 8, 80);
            Button edit = Btn(top, "修改", 92, 56);
            Button del = Btn(top, "删除", 152, 56);
            Button refresh = Btn(top, "立即刷新", 212, 76);
            add.Click += delegate { AddHolding(); };
            edit.Click += delegate { EditSelected(); };
            del.Click += delegate { RemoveSelected(); };
            refresh.Click += delegate { RefreshNow(true); };
            _summary = new Label { Left = 300, Top = 9, Width = 900, Height = 20, ForeColor = Color.FromArgb(45, 65, 95),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Text = "持仓读取中..." };
            top.Controls.Add(_summary);

            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 330 };
            _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false, MultiSelect = false, ShowItemToolTips = true };
            _list.Columns.Add("代码", 70);
            _list.Columns.Add("名称", 84);
            _list.Columns.Add("现价", 68, HorizontalAlignment.Right);
            _list.Columns.Add("涨跌%", 62, HorizontalAlignment.Right);
            _list.Columns.Add("成本", 68, HorizontalAlignment.Right);
            _list.Columns.Add("数量", 60, HorizontalAlignment.Right);
            _list.Columns.Add("浮盈%", 66, HorizontalAlignment.Right);
            _list.Columns.Add("浮盈额", 80, HorizontalAlignment.Right);
            _list.Columns.Add("状态", 70);
            _list.Columns.Add("当前建议", 170);
            _list.Columns.Add("近端支撑", 72, HorizontalAlignment.Right);
            _list.Columns.Add("近端压力", 72, HorizontalAlignment.Right);
            _list.Columns.Add("止损", 66, HorizontalAlignment.Right);
            _list.Columns.Add("目标", 66, HorizontalAlignment.Right);
            _list.Columns.Add("做T", 96);
            _list.Columns.Add("推手机", 52, HorizontalAlignment.Center);
            _list.Columns.Add("依据", 360);
            _list.SelectedIndexChanged += delegate { ShowDetail(); };
            _list.DoubleClick += delegate { OpenChart(); };
            _list.ContextMenuStrip = BuildMenu();
            Ui.DoubleBuffer(_list);
            ListSort.Attach(_list);
            split.Panel1.Controls.Add(_list);

            _detail = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9.5f), WordWrap = true, Text = "选中一行查看这只持仓的判断依据。" };
            split.Panel2.Controls.Add(_detail);

            Controls.Add(split);
            Controls.Add(top);
            Ui.EnableTips(this);
        }

        private ContextMenuStrip BuildMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip();
            m.Items.Add("看K线", null, delegate { OpenChart(); });
            m.Items.Add("修改", null, delegate { EditSelected(); });
            m.Items.Add("删除", null, delegate { RemoveSelected(); });
            m.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem push = new ToolStripMenuItem("波段提示推手机");
            push.Click += delegate { TogglePush(); };
            m.Items.Add(push);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("做T：已回补", null, delegate { TradeFeedback("已回补"); });
            m.Items.Add("做T：信号失效", null, delegate { TradeFeedback("信号失效"); });
            m.Opening += delegate
            {
                BandAlert.Row r = Selected();
                push.Checked = r != null && r.Item != null && r.Item.PushPhone;
                foreach (ToolStripItem it in m.Items) it.Enabled = r != null;
            };
            return m;
        }

        private static Button Btn(Panel parent, string text, int left, int width)
        {
            Button b = new Button { Text = text, Left = left, Top = 5, Width = width, Height = 24, FlatStyle = FlatStyle.System };
            parent.Controls.Add(b);
            return b;
        }

        // ============================== 对外 ==============================

        /// <summary>第一次用到时才读 holdings.csv，读完马上起一轮行情。</summary>
        public void EnsureRowsLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            ApplyItems(Holdings.Load());
            RefreshNow(true);
        }

        public List<HoldingSnapshot> SnapshotRows()
        {
            EnsureRowsLoaded();
            List<HoldingSnapshot> list = new List<HoldingSnapshot>();
            foreach (BandAlert.Row r in _rows)
            {
                HoldingSnapshot h = new HoldingSnapshot
                {
                    Code = r.Code, Name = r.Name, AdviceTitle = r.AdviceTitle, AdvicePeriod = r.AdvicePeriod,
                    DownsideAction = r.DownsideAction, StrengthCondition = r.StrengthCondition, MainBasis = r.MainBasis,
                    DataTime = r.DataTime, TradeState = r.TradeState, TradeNote = r.TradeNote,
                    Price = r.Price, ChangePct = r.ChangePct, Cost = r.Cost, ProfitPct = r.ProfitPct,
                    Support = r.AdviceSupport, Resist = r.AdviceResist, StopPrice = r.StopPrice, Target1 = r.Target1,
                    TradeHighPrice = r.TradeHighPrice, TradeLowPrice = r.TradeLowPrice,
                    Qty = r.Qty, AdviceLevel = r.AdviceLevel, HasQuote = r.HasQuote, TradeConfirmed = r.TradeConfirmed
                };
                foreach (TTradeLogEntry e in r.TradeLogs)
                    h.TradeLogs.Add(new HoldingSnapshot.TradeLogSnapshot
                    {
                        Time = e.At.ToString("HH:mm:ss"), State = e.State, Note = e.Note, Price = e.Price, Manual = e.Manual
                    });
                list.Add(h);
            }
            return list;
        }

        /// <summary>今日盯盘送来的大盘总览、全市场快照（已并入持仓报价）和资金流；UI 线程调用。</summary>
        public void ApplyDecisionContext(MarketWatchOverview overview, Dictionary<string, Tdx7709.Snap> market,
                                         Dictionary<string, FundFlow.Flow> flows)
        {
            EnsureRowsLoaded();
            if (overview != null) _overview = overview;
            if (flows != null) _flows = flows;
            if (market != null)
                foreach (BandAlert.Row r in _rows)
                {
                    Tdx7709.Snap s;
                    if (market.TryGetValue(r.Code, out s)) r.SetSnap(s);
                }
            Recompute();
        }

        // ============================== 刷新 ==============================

        private void RefreshNow(bool force)
        {
            EnsureRowsLoaded();
            if (_busy || IsDisposed || _rows.Count == 0) return;
            _busy = true;
            List<string> codes = new List<string>();
            foreach (BandAlert.Row r in _rows)
                if (!codes.Contains(r.Code)) codes.Add(r.Code);
            // K线结构 60s 重算一次（与监控里 30 分钟线的缓存时长一致），行情每轮都取
            bool structure = force || (DateTime.Now - _lastStructure).TotalSeconds >= 60;
            ChanConfig chanCfg = _cfg.ToMonitorChartConfig();
            int within = _cfg.AlertWithinBars;
            new Thread(delegate()
            {
                Dictionary<string, Quote> quotes = null;
                Dictionary<string, BandAlert.Struct> structs = new Dictionary<string, BandAlert.Struct>();
                try { quotes = MarketData.GetQuotes(codes); }
                catch (Exception ex) { ErrLog.Note("BandPanel.Quotes", ex); }
                if (structure)
                    foreach (string c in codes)
                    {
                        try
                        {
                            BandAlert.Struct s = BandAlert.Analyze(c, chanCfg, within);
                            if (s != null) structs[c] = s;
                        }
                        catch (Exception ex) { ErrLog.Note("BandPanel.Analyze " + c, ex); }
                    }
                OnUi(delegate
                {
                    try
                    {
                        if (IsDisposed) return;
                        if (structure) _lastStructure = DateTime.Now;
                        foreach (BandAlert.Row r in _rows)
                        {
                            Quote q;
                            if (quotes != null && quotes.TryGetValue(r.Code, out q)) r.SetQuote(q);
                            BandAlert.Struct s;
                            if (structs.TryGetValue(r.Code, out s)) r.Band = s;
                        }
                        Recompute();
                    }
                    finally { _busy = false; }
                });
            }) { IsBackground = true, Name = "BandPanel" }.Start();
        }

        private void OnUi(Action a)
        {
            if (_ui != null) _ui.Post(delegate { a(); }, null);
            else a();
        }

        private void Recompute()
        {
            DateTime now = DateTime.Now;
            foreach (BandAlert.Row r in _rows)
            {
                FundFlow.Flow f;
                r.DecisionFund = _flows != null && _flows.TryGetValue(r.Code, out f) ? BandAlert.FundText(f) : "";
                BandAlert.Evaluate(r, _overview, now);
            }
            CheckAlerts(now);
            FillList();
        }

        // ============================== 提醒 ==============================

        private void CheckAlerts(DateTime now)
        {
            bool any = false;
            foreach (BandAlert.Row r in _rows)
            {
                Holdings.Item it = r.Item;
                if (it == null || !r.HasQuote || r.Price <= 0) continue;
                if (it.StopPrice > 0 && r.Price <= it.StopPrice)
                    any |= Fire(r, "stop", "跌破止损", "止损 " + it.StopPrice.ToString("F3") + "；" + r.DownsideAction, now);
                else if (r.AdviceLevel == 3)
                    any |= Fire(r, "exit", "退出确认", r.AdviceTitle + "；" + r.DownsideAction, now);
                if (it.Target2 > 0 && r.Price >= it.Target2)
                    any |= Fire(r, "tgt2", "到达目标2", "目标2 " + it.Target2.ToString("F3") + "；" + r.AdviceTitle, now);
                else if (it.Target1 > 0 && r.Price >= it.Target1)
                    any |= Fire(r, "tgt1", "到达目标1", "目标1 " + it.Target1.ToString("F3") + "；" + r.AdviceTitle, now);
            }
            // 已提醒标记写回文件，重启后当天不再重复
            if (any) Holdings.MergeFired(_items);
        }

        private bool Fire(BandAlert.Row r, string flag, string what, string detail, DateTime now)
        {
            if (r.Item.Fired(flag, now)) return false;
            r.Item.MarkFired(flag, now);
            string name = r.Name.Length > 0 ? r.Name : r.Code;
            string summary = "[持仓] " + name + " " + what + " @" + r.Price.ToString("F3");
            try { if (AlertEvent != null) AlertEvent(summary, true); } catch (Exception ex) { ErrLog.Note("BandPanel.Alert", ex); }
            try
            {
                if (PushSink != null && r.Item.PushPhone)
                    PushSink("lanlero 持仓" + what + " " + name, summary + "\n" + detail);
            }
            catch (Exception ex) { ErrLog.Note("BandPanel.Push", ex); }
            return true;
        }

        // ============================== 列表 ==============================

        private void FillList()
        {
            BandAlert.Row sel = Selected();
            double mv = 0, pnl = 0;
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (BandAlert.Row r in _rows)
            {
                Holdings.Item it = r.Item;
                ListViewItem li = new ListViewItem(ShortCode(r.Code));
                li.Tag = r;
                li.SubItems.Add(r.Name);
                li.SubItems.Add(r.HasQuote ? r.Price.ToString("F3") : "-");
                li.SubItems.Add(r.HasQuote ? r.ChangePct.ToString("+0.00;-0.00;0.00") : "-");
                li.SubItems.Add(r.Cost > 0 ? r.Cost.ToString("F3") : "-");
                li.SubItems.Add(r.Qty.ToString());
                li.SubItems.Add(r.Cost > 0 && r.HasQuote ? r.ProfitPct.ToString("+0.00;-0.00;0.00") : "-");
                li.SubItems.Add(r.Cost > 0 && r.HasQuote ? it.ProfitAmt.ToString("+0;-0;0") : "-");
                li.SubItems.Add(LevelText(r.AdviceLevel));
                li.SubItems.Add(r.AdviceTitle);
                li.SubItems.Add(Z(r.AdviceSupport));
                li.SubItems.Add(Z(r.AdviceResist));
                li.SubItems.Add(Z(r.StopPrice));
                li.SubItems.Add(Z(r.Target1));
                li.SubItems.Add(r.TradeState);
                li.SubItems.Add(it.PushPhone ? "推" : "-");
                li.SubItems.Add(r.MainBasis);
                li.UseItemStyleForSubItems = false;
                Color up = Color.FromArgb(190, 35, 35), down = Color.FromArgb(0, 115, 70);
                li.SubItems[3].ForeColor = r.ChangePct > 0 ? up : r.ChangePct < 0 ? down : Color.DimGray;
                li.SubItems[6].ForeColor = li.SubItems[7].ForeColor = r.ProfitPct > 0 ? up : r.ProfitPct < 0 ? down : Color.DimGray;
                li.SubItems[8].ForeColor = li.SubItems[9].ForeColor = r.AdviceLevel >= 2 && r.AdviceLevel <= 3 ? down : Color.FromArgb(180, 90, 25);
                li.ToolTipText = "跌破处理：" + r.DownsideAction + "\r\n转强条件：" + r.StrengthCondition
                    + (r.TradeNote.Length > 0 ? "\r\n做T：" + r.TradeNote : "");
                _list.Items.Add(li);
                if (sel != null && sel.Code == r.Code) li.Selected = true;
                mv += it.MarketValue;
                pnl += it.ProfitAmt;
            }
            _list.EndUpdate();
            ListSort.Reapply(_list);
            _summary.Text = _rows.Count == 0
                ? "还没有持仓，点【添加持仓】录入（保存在 holdings.csv）。"
                : string.Format("持仓 {0} 只 · 市值 {1:F0} · 浮盈 {2:+0;-0;0} · {3:HH:mm:ss} 更新", _rows.Count, mv, pnl, DateTime.Now);
            ShowDetail();
        }

        private void ShowDetail()
        {
            BandAlert.Row r = Selected();
            if (r == null && _rows.Count > 0) r = _rows[0];
            string text = r == null ? "选中一行查看这只持仓的判断依据。" : r.Story.FullText();
            if (_detail.Text != text) _detail.Text = text;
        }

        private BandAlert.Row Selected()
        {
            return _list != null && _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as BandAlert.Row : null;
        }

        private static string LevelText(int level)
        {
            return level == 3 ? "退出确认" : level == 2 ? "减仓观察" : level == 1 ? "盯紧确认" : level == 0 ? "持有" : "等确认";
        }

        private static string ShortCode(string code)
        {
            return code != null && code.Length == 8 ? code.Substring(2) : (code ?? "");
        }

        private static string Z(double v) { return v > 0 ? v.ToString("F3") : "-"; }

        // ============================== 增删改 ==============================

        private double StopPct()
        {
            // 止损幅度设置 ≤0 时按 3%
            return _cfg != null && _cfg.StopLossPct > 0 ? _cfg.StopLossPct : 3.0;
        }

        private void AddHolding()
        {
            EnsureRowsLoaded();
            using (HoldingForm f = new HoldingForm(null, StopPct()))
            {
                if (f.ShowDialog(FindForm()) != DialogResult.OK) return;
                foreach (Holdings.Item it in _items)
                    if (it.Code == f.Result.Code)
                    {
                        MessageBox.Show(FindForm(), "这只已在持仓里，请选中后点【修改】。", "持仓");
                        return;
                    }
                List<Holdings.Item> next = new List<Holdings.Item>(_items);
                next.Add(f.Result);
                SaveItems(next);
            }
        }

        private void EditSelected()
        {
            BandAlert.Row r = Selected();
            if (r == null || r.Item == null) return;
            using (HoldingForm f = new HoldingForm(r.Item, StopPct()))
            {
                if (f.ShowDialog(FindForm()) != DialogResult.OK) return;
                List<Holdings.Item> next = new List<Holdings.Item>(_items);
                int i = next.IndexOf(r.Item);
                if (i < 0) return;
                next[i] = f.Result;
                SaveItems(next);
            }
        }

        private void RemoveSelected()
        {
            BandAlert.Row r = Selected();
            if (r == null || r.Item == null) return;
            if (MessageBox.Show(FindForm(), "删除 " + (r.Name.Length > 0 ? r.Name + " " : "") + ShortCode(r.Code) + " 的持仓记录？", "持仓",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            List<Holdings.Item> next = new List<Holdings.Item>(_items);
            next.Remove(r.Item);
            SaveItems(next);
        }

        private void TogglePush()
        {
            BandAlert.Row r = Selected();
            if (r == null || r.Item == null) return;
            r.Item.PushPhone = !r.Item.PushPhone;
            SaveItems(new List<Holdings.Item>(_items));
        }

        private void TradeFeedback(string state)
        {
            BandAlert.Row r = Selected();
            if (r == null) return;
            TTradeLog.AppendManual(r.Code, r.Name, state, r.Price, "手动反馈", DateTime.Now);
            Recompute();
        }

        private void OpenChart()
        {
            BandAlert.Row r = Selected();
            if (r == null) return;
            new ChartForm(r.Code, r.Name, _cfg, null).Show(FindForm());
        }

        private void SaveItems(List<Holdings.Item> next)
        {
            string error;
            if (!Holdings.Save(next, out error))
            {
                MessageBox.Show(FindForm(), error, "持仓", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ApplyItems(next);
            RefreshNow(true);
        }

        /// <summary>换上新的持仓表；同代码的行保留已取到的行情和结构。</summary>
        private void ApplyItems(List<Holdings.Item> items)
        {
            Dictionary<string, BandAlert.Row> old = new Dictionary<string, BandAlert.Row>();
            foreach (BandAlert.Row r in _rows) old[r.Code] = r;
            List<BandAlert.Row> rows = new List<BandAlert.Row>();
            foreach (Holdings.Item it in items)
            {
                BandAlert.Row r;
                if (!old.TryGetValue(it.Code, out r)) r = new BandAlert.Row();
                r.SetItem(it);
                rows.Add(r);
            }
            _items = items;
            _rows = rows;
            Recompute();
        }

        // ============================== 录入窗 ==============================

        private sealed class HoldingForm : Form
        {
            private readonly TextBox _code, _name, _cost, _qty, _stop, _t1, _t2, _note;
            private readonly DateTimePicker _date;
            private readonly CheckBox _push;
            private readonly Holdings.Item _src;
            public Holdings.Item Result;

            public HoldingForm(Holdings.Item src, double stopPct)
            {
                _src = src;
                Text = src == null ? "添加持仓" : "修改持仓";
                Font = new Font("Microsoft YaHei UI", 9f);
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterParent;
                ClientSize = new Size(340, 380);

                int y = 14;
                _code = Field("代码", ref y);
                _name = Field("名称（可空）", ref y);
                _cost = Field("成本价", ref y);
                _qty = Field("数量（股）", ref y);
                _stop = Field("止损价（0=不设）", ref y);
                _t1 = Field("目标价1（0=不设）", ref y);
                _t2 = Field("目标价2（0=不设）", ref y);
                Controls.Add(new Label { Text = "买入日期", Left = 14, Top = y + 3, Width = 120 });
                _date = new DateTimePicker { Left = 140, Top = y, Width = 180, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
                Controls.Add(_date);
                y += 32;
                _note = Field("备注", ref y);
                _push = new CheckBox { Text = "波段提示推手机", Left = 140, Top = y, Width = 180, Checked = true };
                Controls.Add(_push);
                y += 34;

                Button ok = new Button { Text = "保存", Left = 140, Top = y, Width = 84, Height = 28 };
                Button cancel = new Button { Text = "取消", Left = 236, Top = y, Width = 84, Height = 28, DialogResult = DialogResult.Cancel };
                Controls.Add(ok);
                Controls.Add(cancel);
                AcceptButton = ok;
                CancelButton = cancel;

                if (src != null)
                {
                    _code.Text = src.Code;
                    _code.ReadOnly = true;
                    _name.Text = src.Name;
                    _cost.Text = src.Cost > 0 ? src.Cost.ToString("0.###", CultureInfo.InvariantCulture) : "";
                    _qty.Text = src.Qty.ToString();
                    _stop.Text = src.StopPrice > 0 ? src.StopPrice.ToString("0.###", CultureInfo.InvariantCulture) : "";
                    _t1.Text = src.Target1 > 0 ? src.Target1.ToString("0.###", CultureInfo.InvariantCulture) : "";
                    _t2.Text = src.Target2 > 0 ? src.Target2.ToString("0.###", CultureInfo.InvariantCulture) : "";
                    if (src.BuyDate != DateTime.MinValue) { _date.Value = src.BuyDate; _date.Checked = true; }
                    _note.Text = src.Note;
                    _push.Checked = src.PushPhone;
                }
                // 填了成本、止损还空着：按止损幅度预填一条止损线，不要可以删掉
                _cost.Leave += delegate
                {
                    double cost = Num(_cost.Text);
                    if (cost > 0 && _stop.Text.Trim().Length == 0)
                        _stop.Text = Holdings.SuggestStop(cost, stopPct).ToString("0.###", CultureInfo.InvariantCulture);
                };
                ok.Click += delegate
                {
                    if (!Build()) return;
                    DialogResult = DialogResult.OK;
                    Close();
                };
            }

            private TextBox Field(string label, ref int y)
            {
                Controls.Add(new Label { Text = label, Left = 14, Top = y + 3, Width = 120 });
                TextBox t = new TextBox { Left = 140, Top = y, Width = 180 };
                Controls.Add(t);
                y += 32;
                return t;
            }

            private bool Build()
            {
                string code = MarketData.Normalize(_code.Text.Trim());
                if (code.Length == 0)
                {
                    MessageBox.Show(this, "认不出这个代码。", Text);
                    return false;
                }
                Holdings.Item it = new Holdings.Item();
                it.Code = code;
                it.Name = _name.Text.Trim();
                it.Cost = Num(_cost.Text);
                it.Qty = (int)Num(_qty.Text);
                it.StopPrice = Num(_stop.Text);
                it.Target1 = Num(_t1.Text);
                it.Target2 = Num(_t2.Text);
                it.BuyDate = _date.Checked ? _date.Value.Date : DateTime.MinValue;
                it.Note = _note.Text.Trim();
                it.PushPhone = _push.Checked;
                if (_src != null) { it.FiredDay = _src.FiredDay; it.FiredFlags = _src.FiredFlags; }
                Result = it;
                return true;
            }

            private static double Num(string s)
            {
                double v;
                return double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
            }
        }
    }
}
