/*
 * Shows a dialog that lists the data sources from MarketData in their fetch order, followed by two
 * extra rows for the 通达信 snapshot cache and tick feed. Each row's state is read from
 * MarketData.IsDisabled, Tdx7709Source.Enabled or MarketSnapshot.Enabled. Double-clicking a row,
 * pressing Space or using a bar button flips one of these flags, and Reload then rebuilds the
 * whole list from the current flags. The speed test and self-test run on a background thread and
 * report through Say, which passes writes from other threads to the UI thread. _busy lets only one
 * test run at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>
    /// 数据源管理面板。
    ///
    ///   列出所有数据源，每个都可以单独 开/关（双击或空格）。
    ///   关掉某个源后，取数时自动跳过它。
    ///   "测速" / "自检" 按钮在后台测试通达信行情，结果写进面板下方的日志。
    ///   所有按钮只改开关，不动数据主流程。
    /// </summary>
    public class DataSourcePanel : Form
    {
        private readonly ListView _lv;
        private readonly TextBox _log;
        private readonly Button _btnTest;
        private readonly Button _btnSelf;
        private readonly Button _btnAll, _btnNone, _btnClose;
        private readonly Label _hint;
        /// <summary>
        /// True from the moment RunAsync accepts a job until that job's worker thread reaches its
        /// finally block.
        /// </summary>
        private bool _busy;

        public DataSourcePanel()
        {
            Text = "数据源管理";
            Size = new Size(880, 620);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            BackColor = Color.FromArgb(248, 249, 251);
            Font = new Font("Microsoft YaHei", 9f);

            _hint = new Label
            {
                Dock = DockStyle.Top,
                Height = 52,
                Padding = new Padding(12, 8, 12, 4),
                ForeColor = Color.FromArgb(60, 64, 72),
                Text = "双击一行可以【开 / 关】这个数据源。被关掉的源在取数时直接跳过，不会拖慢速度。\r\n"
                     + "取数顺序就是下面的排列顺序：前面拿不到才轮到后面（自动容灾）。",
            };

            _lv = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                HideSelection = false,
                MultiSelect = false,
            };
            _lv.Columns.Add("数据源", 190);
            _lv.Columns.Add("状态", 90);
            _lv.Columns.Add("说明", 540);
            // Double-click and Space both call Toggle, which acts on the single selected row.
            _lv.DoubleClick += delegate { Toggle(); };
            // Marking Space as handled keeps the ListView from also applying its own default Space
            // handling.
            _lv.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Space) { Toggle(); e.Handled = true; } };

            _log = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                BackColor = Color.FromArgb(252, 252, 254),
                Font = new Font("Consolas", 8.6f),
                Dock = DockStyle.Bottom,
                Height = 170,
            };

            var bar = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = Color.FromArgb(238, 240, 244) };
            _btnTest = MkBtn("测速通达信", 12);
            _btnTest.Click += delegate { RunAsync("测速", DoSpeedTest); };
            _btnSelf = MkBtn("自检通达信", 108);
            _btnSelf.Click += delegate { RunAsync("自检", DoSelfTest); };
            _btnAll = MkBtn("全部启用", 204);
            // Clears every per-source disable in MarketData and turns both 通达信 flags back on, so
            // every row shows as enabled after Reload.
            _btnAll.Click += delegate { MarketData.ClearDisabled(); Tdx7709Source.Enabled = true; MarketSnapshot.Enabled = true; Reload(); Say("已启用全部数据源（恢复默认顺序）"); };
            // Widened to 110 for its longer label, so the close button at x=420 starts 10 px after
            // it ends at 410.
            _btnNone = MkBtn("停用通达信", 300); _btnNone.Width = 110;
            _btnNone.Click += delegate { Tdx7709Source.Enabled = false; MarketSnapshot.Enabled = false; Reload(); Say("已停用通达信相关行情，程序会自动改用其他可用数据源。"); };
            _btnClose = MkBtn("关闭", 420);
            _btnClose.Click += delegate { Close(); };
            bar.Controls.Add(_btnTest); bar.Controls.Add(_btnSelf); bar.Controls.Add(_btnAll); bar.Controls.Add(_btnNone); bar.Controls.Add(_btnClose);

            // Docking resolves in reverse z-order (the last added docks first), so the Fill list
            // view, added first, takes only the space left once the log and bar have docked at
            // the bottom and the label at the top.
            Controls.Add(_lv);
            Controls.Add(_hint);
            Controls.Add(bar);
            Controls.Add(_log);

            Reload();
            Say("提示：通达信数据不可用时，会自动切换到下一个数据源。");
        }

        /// <summary>
        /// Places a button in the bottom bar at horizontal offset x. The standard 88 px width plus
        /// an 8 px gap gives the 96 px steps 12, 108, 204 and 300.
        /// </summary>
        private Button MkBtn(string text, int x)
        {
            return new Button { Text = text, Left = x, Top = 8, Width = 88, Height = 28, FlatStyle = FlatStyle.System };
        }

        /// <summary>
        /// Can be called from any thread. Calls from a worker thread are re-posted to the UI thread
        /// with BeginInvoke, and any exception from that post is ignored.
        /// </summary>
        private void Say(string s)
        {
            if (_log.IsDisposed) return;
            if (_log.InvokeRequired)
            {
                try { _log.BeginInvoke(new Action<string>(Say), s); } catch { }
                return;
            }
            _log.AppendText(s + "\r\n");
        }

        /// <summary>
        /// Rebuilds the list from scratch, so the rows always match the current flags. BeginUpdate
        /// and EndUpdate stop it from redrawing once per added row.
        /// </summary>
        private void Reload()
        {
            _lv.BeginUpdate();
            _lv.Items.Clear();
            var names = MarketData.SourceNames();
            for (int i = 0; i < names.Count; i++)
            {
                string n = names[i];
                bool off = MarketData.IsDisabled(n);
                string caps = CapsOf(n);
                var it = new ListViewItem(n);
                it.SubItems.Add(off ? "已关闭" : "启用中");
                it.SubItems.Add(caps);
                // Tag holds the source name only for MarketData rows. Toggle uses it to tell these
                // rows from the two extra rows.
                it.Tag = n;
                if (off) { it.ForeColor = Color.FromArgb(150, 150, 158); it.BackColor = Color.FromArgb(246, 246, 248); }
                _lv.Items.Add(it);
            }
            // The two extra rows go after the real sources and are not part of MarketData's list.
            // Their status comes straight from the static flags.
            AddExtra("通达信 · 实时快照", MarketSnapshot.Enabled, "全市场实时行情，供竞价筛选、换手和量比分析使用");
            AddExtra("通达信 · 逐笔成交", Tdx7709Source.Enabled, "当日逐笔成交，供大单和打板分析使用");
            _lv.EndUpdate();
        }

        private void AddExtra(string name, bool on, string desc)
        {
            var it = new ListViewItem(name);
            it.SubItems.Add(on ? "启用中" : "已关闭");
            it.SubItems.Add(desc);
            // A null Tag marks this as an extra row, which Toggle handles separately.
            it.Tag = null;
            if (!on) { it.ForeColor = Color.FromArgb(150, 150, 158); it.BackColor = Color.FromArgb(246, 246, 248); }
            _lv.Items.Add(it);
        }

        /// <summary>
        /// Checks exact names first, then any name containing 期货 or 美股. Unknown names get an empty
        /// description.
        /// </summary>
        private string CapsOf(string name)
        {
            try
            {
                if (name == "通达信")     return "1分/5分/15分/30分/60分/日/周 全支持";
                if (name == "腾讯")       return "1分/5分/15分/30分/60分/日/周 · HTTP 约 130ms";
                if (name == "新浪")       return "5分/15分/30分/60分/日/周 · HTTP 约 22ms（高频会限流）";
                if (name == "同花顺分时") return "1分（当日分时合成）· HTTP 约 35ms";
                if (name == "同花顺")     return "日线（当天不更新，自带新鲜度闸门）";
                if (name == "东财")       return "各周期（push2his 目前连不上）";
                if (name == "通达信本地") return "1分/5分/日/周（需手动盘后下载）";
                if (name == "富途桥接")   return "各周期（需富途 OpenD 在跑）";
                if (name.Contains("期货")) return "期货专用";
                if (name.Contains("美股")) return "美股专用";
                return "";
            }
            catch { return ""; }
        }

        private void Toggle()
        {
            if (_lv.SelectedItems.Count == 0) return;
            ListViewItem it = _lv.SelectedItems[0];
            string n = it.Tag as string;
            // Extra rows are told apart by their text. "通达信 · 实时快照" holds 实时快照 at a position after
            // index 0, so the > 0 test matches it and sends every other extra row to the tick
            // branch.
            if (n == null)
            {
                if (it.Text.IndexOf("实时快照") > 0) { MarketSnapshot.Enabled = !MarketSnapshot.Enabled; Say("全市场快照缓存 → " + (MarketSnapshot.Enabled ? "启用" : "关闭")); }
                else { Tdx7709Source.Enabled = !Tdx7709Source.Enabled; MarketSnapshot.Enabled = Tdx7709Source.Enabled; Say("通达信逐笔成交 → " + (Tdx7709Source.Enabled ? "启用" : "关闭")); }
                Reload();
                return;
            }
            // The 通达信 row does not go through MarketData.ToggleSource. It flips the tick source,
            // sets the snapshot cache to match, and leaves MarketData's disable set unchanged.
            if (n == "通达信")
            {
                Tdx7709Source.Enabled = !Tdx7709Source.Enabled;
                MarketSnapshot.Enabled = Tdx7709Source.Enabled;
                Say("通达信 → " + (Tdx7709Source.Enabled ? "启用" : "关闭"));
                Reload();
                return;
            }
            // The returned bool is read as "now disabled", which picks the message logged below.
            bool nowOff = MarketData.ToggleSource(n);
            Say(n + " → " + (nowOff ? "已关闭（取数时跳过）" : "已启用"));
            Reload();
        }

        // ---------------- 后台任务 ----------------

        private void RunAsync(string what, Action work)
        {
            // A second request while a test is running is only logged. Both test buttons are also
            // disabled until the job finishes.
            if (_busy) { Say("（上一次 " + what + " 还没跑完）"); return; }
            _busy = true;
            _btnTest.Enabled = false; _btnSelf.Enabled = false;
            Say("");
            Say("==== " + what + " 开始 " + DateTime.Now.ToString("HH:mm:ss") + " ====");
            // The background thread keeps the dialog responsive during network tests. IsBackground
            // means an unfinished test does not keep the process alive after the app exits.
            var th = new System.Threading.Thread(() =>
            {
                // An exception from work is logged as 异常 rather than ending the thread without a
                // message.
                try { work(); }
                catch (Exception ex) { Say("异常: " + ex.Message); }
                finally
                {
                    _busy = false;
                    // Re-enables the buttons on the UI thread, and skips this if the form is
                    // already disposed. Any error from BeginInvoke during teardown is ignored.
                    try { if (!IsDisposed) BeginInvoke((Action)(() => { _btnTest.Enabled = true; _btnSelf.Enabled = true; })); } catch { }
                }
            }) { IsBackground = true };
            th.Start();
        }

        private void DoSpeedTest()
        {
            Say("向 5 个已知主站发握手，测往返耗时 ...");
            List<string> rows = Tdx7709.ProbeHosts();
            int ok = 0;
            // A probe row counts as reachable only if " ms" appears after index 0.
            for (int i = 0; i < rows.Count; i++) { Say("  " + rows[i]); if (rows[i].IndexOf(" ms") > 0) ok++; }
            Say("可用 " + ok + "/" + rows.Count + " —— 只要有 1 个能用，通达信数据就能工作。");
            if (ok == 0) Say("★ 通达信数据当前不可用，程序会自动改用其他数据源。");
        }

        private void DoSelfTest()
        {
            DateTime t = DateTime.Now;
            string err;
            // A null result means failure, with the reason in err. If the list came back empty,
            // indexing the last bar would throw, and RunAsync's catch would log it and end the
            // self-test there.
            List<Bar> bars = Tdx7709.GetKline("600519", Period.Day, 30, out err);
            // Elapsed time is the wall-clock difference around the call, truncated to whole
            // milliseconds.
            int ms = (int)(DateTime.Now - t).TotalMilliseconds;
            if (bars == null) Say("日K 自检失败: " + err);
            else Say(string.Format("日K 自检: {0} ms, {1} 根, 末根 {2:yyyy-MM-dd} 收 {3:F2}", ms, bars.Count, bars[bars.Count - 1].Time, bars[bars.Count - 1].Close));

            t = DateTime.Now;
            // On failure this returns null, and the reason is then read from Tdx7709.LastError
            // instead of an out parameter.
            Dictionary<string, Tdx7709.Snap> snap = MarketSnapshot.All(true);
            ms = (int)(DateTime.Now - t).TotalMilliseconds;
            if (snap == null) Say("全市场快照失败: " + Tdx7709.LastError);
            else Say(string.Format("全市场快照: {0} ms, {1} 只", ms, snap.Count));

            t = DateTime.Now;
            // Requests up to 200 ticks for the same stock code. Printing the last tick relies on
            // that element type's ToString.
            List<Tdx7709.Tick> ticks = Tdx7709.GetTicks("600519", 200, out err);
            ms = (int)(DateTime.Now - t).TotalMilliseconds;
            if (ticks == null) Say("逐笔自检失败: " + err);
            else Say(string.Format("逐笔自检: {0} ms, {1} 笔, 末笔 {2}", ms, ticks.Count, ticks[ticks.Count - 1]));
            Say("全部通过则通达信数据正常。");
        }

        /// <summary>
        /// A static one-line status that can be built without opening the dialog. Any exception
        /// gives an empty string.
        /// </summary>
        public static string SummaryLine()
        {
            try
            {
                return string.Format("数据源 {0} 个，通达信 {1}，实时快照 {2}",
                    MarketData.SourceNames().Count,
                    Tdx7709Source.Enabled ? "启用" : "关闭",
                    MarketSnapshot.Enabled ? "启用" : "关闭");
            }
            catch { return ""; }
        }
    }
}
