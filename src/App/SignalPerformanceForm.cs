/*
 * Computes and shows historical performance of signals for the monitored stocks, grouped by period
 * and signal kind, in a sortable list. Run gathers the distinct codes and chosen periods on the UI
 * thread, disables the controls, and runs SignalPerformance.Analyze on a background thread that
 * posts progress through SetStatus. When the work ends, BeginInvoke returns to the UI thread,
 * re-enables the controls, and either shows the error or calls Fill. Fill renders the rows,
 * colours them by direction and hit rate, and rewrites the status and note text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    /// <summary>信号表现统计窗口。独立于行情线程和监控主界面。</summary>
    public class SignalPerformanceForm : Form
    {
        private readonly AppConfig _cfg;
        private readonly Button _btnRun;
        private readonly CheckBox _chkAllPeriods;
        private readonly Label _status;
        private readonly ListView _list;
        private readonly TextBox _note;
        /// <summary>
        /// Set before the worker starts and cleared on the UI thread, or in the catch when posting
        /// back fails, so a second run cannot overlap the first.
        /// </summary>
        private bool _busy;

        public SignalPerformanceForm(AppConfig cfg)
        {
            _cfg = cfg;
            Text = "信号表现 · 历史统计";
            ClientSize = new Size(1120, 620);
            MinimumSize = new Size(860, 460);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9f);
            Icon = AppIcon.Create();
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);

            Panel top = new Panel { Dock = DockStyle.Top, Height = 46,
                BackColor = Color.FromArgb(248, 248, 250) };
            _btnRun = new Button { Text = "重新统计", Location = new Point(10, 10),
                Size = new Size(92, 26), FlatStyle = FlatStyle.System };
            _btnRun.Click += delegate { Run(); };
            top.Controls.Add(_btnRun);
            _chkAllPeriods = new CheckBox { Text = "全部周期", Location = new Point(116, 13),
                AutoSize = true };
            // The guard skips reruns triggered while a run is still in progress.
            _chkAllPeriods.CheckedChanged += delegate { if (!_busy) Run(); };
            top.Controls.Add(_chkAllPeriods);
            _status = new Label { Location = new Point(220, 15), AutoSize = true,
                ForeColor = Color.FromArgb(95, 95, 100), Text = "准备统计" };
            top.Controls.Add(_status);

            _list = new ListView { Dock = DockStyle.Fill, View = View.Details,
                FullRowSelect = true, GridLines = true, HideSelection = false,
                MultiSelect = false, ShowItemToolTips = true };
            _list.Columns.Add("周期", 72);
            _list.Columns.Add("方向", 58, HorizontalAlignment.Center);
            _list.Columns.Add("信号", 82);
            _list.Columns.Add("样本数", 72, HorizontalAlignment.Right);
            _list.Columns.Add("应验次数", 82, HorizontalAlignment.Right);
            _list.Columns.Add("历史应验率", 96, HorizontalAlignment.Right);
            _list.Columns.Add("窗口平均表现", 110, HorizontalAlignment.Right);
            _list.Columns.Add("平均最大空间", 110, HorizontalAlignment.Right);
            _list.Columns.Add("最大逆向幅度", 110, HorizontalAlignment.Right);
            _list.Columns.Add("信号统计区间", 190);
            Ui.DoubleBuffer(_list);
            ListSort.Attach(_list);

            _note = new TextBox { Dock = DockStyle.Bottom, Height = 86,
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = Color.FromArgb(250, 250, 250), BorderStyle = BorderStyle.FixedSingle,
                Text = "历史应验率 = 信号出现后，在对应观察窗口结束时走对方向的次数占比。\r\n"
                    + "平均最大空间：买点看上涨，卖点看下跌。最大逆向幅度：买点=买后最大下跌；"
                    + "卖点=卖后最大反弹（卖飞风险）。" };
            // Docking is laid out from the last-added control first, so the top panel and the
            // bottom note claim their edges before the list fills the rest.
            Controls.Add(_list);
            Controls.Add(_note);
            Controls.Add(top);
            ToolTip tip = new ToolTip();
            tip.SetToolTip(_chkAllPeriods,
                "不勾：只统计缠论监控里已经勾选的周期。\r\n"
                + "勾上：统计 1分、5分、15分、30分、60分、日线、周线全部周期。");
        }

        /// <summary>
        /// The first run starts once the window is shown, so a handle exists for the worker's
        /// BeginInvoke.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Run();
        }

        private void Run()
        {
            if (_busy) return;
            // Skips null items and empty codes; duplicates are removed with a case-sensitive
            // comparison.
            List<string> codes = new List<string>();
            if (_cfg != null)
                foreach (WatchItem it in _cfg.Items)
                    if (it != null && !string.IsNullOrEmpty(it.Code)
                        && !codes.Contains(it.Code)) codes.Add(it.Code);
            if (codes.Count == 0)
            {
                _status.Text = "缠论监控列表为空，先添加股票";
                return;
            }
            // Checked means all seven periods. Otherwise the configured active periods are used,
            // or Day when there is no config. An empty array also falls back to Day.
            Period[] periods = _chkAllPeriods.Checked
                ? new Period[] { Period.M1, Period.M5, Period.M15, Period.M30,
                    Period.M60, Period.Day, Period.Week }
                : (_cfg != null ? _cfg.ActivePeriods() : new Period[] { Period.Day });
            if (periods.Length == 0) periods = new Period[] { Period.Day };
            _busy = true;
            _btnRun.Enabled = false;
            _chkAllPeriods.Enabled = false;
            _list.Items.Clear();
            // The initial total is codes times periods; for example, 3 codes and 2 periods show
            // "0/6".
            _status.Text = "正在读取历史K线并计算 ... 0/" + (codes.Count * periods.Length);
            new Thread(delegate()
            {
                SignalPerformance.Result result = null;
                string error = "";
                try
                {
                    // The chan settings are built on the worker thread from the current config, or
                    // from defaults when there is none.
                    ChanConfig cfg = _cfg == null ? new ChanConfig() : _cfg.ToChanConfig();
                    result = SignalPerformance.Analyze(codes, periods, cfg,
                        delegate(int done, int total, string current)
                        {
                            SetStatus("正在统计 " + done + "/" + total + " · " + current);
                        });
                }
                catch (Exception ex)
                {
                    // Only the message reaches the status label; the full exception goes to the
                    // error log.
                    error = ex.Message;
                    ErrLog.Note("SignalPerformanceForm.Run", ex);
                }
                try
                {
                    // BeginInvoke throws once the form's handle is gone, for example after the
                    // window closes, and the catch then only resets _busy.
                    BeginInvoke(new Action(delegate
                    {
                        _busy = false;
                        _btnRun.Enabled = true;
                        _chkAllPeriods.Enabled = true;
                        if (error.Length > 0)
                            _status.Text = "统计失败：" + error;
                        else
                            Fill(result);
                    }));
                }
                catch { _busy = false; }
            }) { IsBackground = true, Name = "SignalPerformanceForm" }.Start();
        }

        /// <summary>
        /// Callable from any thread. The disposed check is repeated inside the posted delegate
        /// because the form can close before it runs, and any exception is swallowed.
        /// </summary>
        private void SetStatus(string text)
        {
            try
            {
                if (IsDisposed) return;
                if (InvokeRequired) BeginInvoke(new Action(delegate
                {
                    if (!IsDisposed) _status.Text = text;
                }));
                else _status.Text = text;
            }
            catch { }
        }

        /// <summary>
        /// Rows with zero samples show "-" and are grey. The sub-item indexes used for colour are 1
        /// direction, 2 kind, 5 hit rate, 7 favourable move and 8 worst adverse move.
        /// </summary>
        private void Fill(SignalPerformance.Result result)
        {
            _list.BeginUpdate();
            _list.Items.Clear();
            if (result != null)
            {
                foreach (SignalPerformance.Row row in result.Rows)
                {
                    bool hasSamples = row.Samples > 0;
                    ListViewItem item = new ListViewItem(Periods.Name(row.Period));
                    item.SubItems.Add(row.IsBuy ? "买" : "卖");
                    item.SubItems.Add(Signal.KindName(row.Kind));
                    item.SubItems.Add(row.Samples.ToString());
                    item.SubItems.Add(hasSamples ? row.Hit.ToString() : "-");
                    item.SubItems.Add(hasSamples
                        ? row.HitRate.ToString("F1") + "%" : "-");
                    item.SubItems.Add(hasSamples ? Signed(row.AvgCloseMove) : "-");
                    item.SubItems.Add(hasSamples
                        ? "+" + row.AvgFavorable.ToString("F2") + "%" : "-");
                    item.SubItems.Add(hasSamples
                        ? row.WorstDrawdown.ToString("F2") + "%" : "-");
                    item.SubItems.Add(hasSamples ? row.FirstSignal.ToString("yyyy-MM-dd")
                        + " ~ " + row.LastSignal.ToString("yyyy-MM-dd") : "-");
                    item.Tag = row;
                    // Without this, the per-sub-item colours below would be ignored.
                    item.UseItemStyleForSubItems = false;
                    item.SubItems[1].ForeColor = row.IsBuy
                        ? Color.FromArgb(195, 35, 35) : Color.FromArgb(0, 125, 65);
                    item.SubItems[2].ForeColor = item.SubItems[1].ForeColor;
                    if (hasSamples)
                    {
                        // A hit rate of 60 or more is red; for example, 59.9 stays grey.
                        item.SubItems[5].ForeColor = row.HitRate >= 60
                            ? Color.FromArgb(195, 35, 35) : Color.FromArgb(90, 90, 95);
                        item.SubItems[7].ForeColor = Color.FromArgb(195, 35, 35);
                        item.SubItems[8].ForeColor = Color.FromArgb(220, 95, 20);
                    }
                    else item.ForeColor = Color.Gray;
                    item.ToolTipText = Periods.Name(row.Period) + " "
                        + Signal.KindName(row.Kind) + "：信号后按 "
                        + SignalStats.WindowTextOf(row.Period) + " 观察。\r\n"
                        + (row.IsBuy
                            ? "买点：上涨算应验；平均最大空间看上涨，最大逆向幅度看买后最大下跌。"
                            : "卖点：下跌算应验；平均最大空间看下跌，最大逆向幅度看卖后最大反弹（卖飞风险）。")
                        + "\r\n该列取所有历史样本里最差的一次逆向幅度。";
                    _list.Items.Add(item);
                }
            }
            _list.EndUpdate();
            // The items were all replaced, so the list's current sort order is applied again.
            ListSort.Reapply(_list);
            if (result == null) { _status.Text = "没有统计结果"; return; }
            // For example, "完成 · 10 只监控股 · 18/20 组K线有效 · 2 组取数失败", followed by the last bar time
            // when one is known.
            _status.Text = "完成 · " + result.Stocks + " 只监控股 · "
                + result.Succeeded + "/" + result.Jobs + " 组K线有效"
                + (result.Failed > 0 ? " · " + result.Failed + " 组取数失败" : "")
                + (result.LastBar == DateTime.MinValue ? "" :
                    " · 数据到 " + result.LastBar.ToString("yyyy-MM-dd HH:mm"));
            _note.Text = "统计范围：当前缠论监控 " + result.Stocks + " 只；每行按“周期 × 信号类型”汇总。\r\n"
                + "历史应验率 = 观察窗口结束时走对方向的次数占比；窗口平均表现按方向换算，正数代表走对。\r\n"
                + "平均最大空间：买点看上涨，卖点看下跌。最大逆向幅度：买点=买后最大下跌；"
                + "卖点=卖后最大反弹（卖飞风险）。数字越接近 0，风险越小。历史统计不代表未来。";
        }

        /// <summary>
        /// Zero and positive values get a "+": 1.234 becomes "+1.23%" and -0.5 becomes "-0.50%".
        /// </summary>
        private static string Signed(double value)
        {
            return (value >= 0 ? "+" : "") + value.ToString("F2") + "%";
        }
    }
}
