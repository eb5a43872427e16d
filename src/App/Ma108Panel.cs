/*
 * Runs a market-wide scan on a background thread and shows the hits in a list that can be filtered
 * and sorted. RunScan reads the toolbar values on the UI thread and starts a worker thread. The
 * worker sends progress text and the final hit list back to the UI thread through BeginInvoke.
 * Fill stores the hits in _hits, and Refill rebuilds the rows from _hits whenever the kind
 * dropdown or the board checkbox changes, so neither needs a rescan. Menu actions and double-click
 * find their stock through the code kept in each row's Tag, and adding to the watch list changes
 * the shared config, saves it and raises WatchChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    /// <summary>
    /// 5+108 金叉结构 Tab。
    /// Ma108Scan 判「MA5 上穿 MA108 + 金叉后收盘不破 108 线」。
    /// 结果面板：停止、列头排序、右键加自选、双击看K线、联动通达信。
    /// </summary>
    public class Ma108Panel : UserControl
    {
        private AppConfig _cfg;
        private Button _btnScan, _btnStop;
        private NumericUpDown _nDays;
        private ComboBox _cbKind;
        private CheckBox _chkNoCyb;
        private CheckBox _chkNoStarBj;
        private Label _lblStatus;
        private ListView _lv;
        /// <summary>
        /// Re-entry guard for RunScan. It is set on the UI thread and cleared in the worker's
        /// finally block, so the scan button cannot start a second scan while one is running.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Created on the first scan and reused afterwards. The Stop button only sets this flag,
        /// and the same instance is passed into Ma108Scan.Run.
        /// </summary>
        private PtPickScan.StopFlag _stop;

        /// <summary>自选股变了时回调，让主窗体刷新监控表（加自选 / 移除以后）。</summary>
        public Action WatchChanged;

        private string _chkNoCybTipText = "";

        /// <summary>当前列表前 max 行的各列文本。</summary>
        public List<string[]> MobileRows(int max)
        {
            List<string[]> rows = new List<string[]>();
            if (_lv == null) return rows;
            int n = Math.Min(Math.Max(max, 0), _lv.Items.Count);
            for (int i = 0; i < n; i++)
            {
                ListViewItem it = _lv.Items[i];
                string[] cells = new string[it.SubItems.Count];
                // A null subitem text becomes an empty string, so callers never see null cells.
                for (int j = 0; j < it.SubItems.Count; j++) cells[j] = it.SubItems[j].Text ?? "";
                rows.Add(cells);
            }
            return rows;
        }

        public Ma108Panel(AppConfig cfg)
        {
            _cfg = cfg;
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            BuildUI();
        }

        private void BuildUI()
        {
            // -------- 顶部工具栏 --------
            var top = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Color.FromArgb(248, 248, 250) };
            _btnScan = new Button { Text = "扫描5+108", Left = 10, Top = 7, Width = 96, Height = 26, FlatStyle = FlatStyle.System };
            _btnScan.Click += delegate { RunScan(); };
            top.Controls.Add(_btnScan);
            _btnStop = new Button { Text = "停止", Left = 112, Top = 7, Width = 58, Height = 26, FlatStyle = FlatStyle.System, Enabled = false };
            // Stop only signals the flag. The buttons are reset by the worker's finally block once
            // the scan actually returns.
            _btnStop.Click += delegate { if (_stop != null) _stop.Stop(); };
            top.Controls.Add(_btnStop);
            Label ld = new Label { Text = "金叉距今≤", Left = 182, Top = 11, AutoSize = true };
            top.Controls.Add(ld);
            // Allowed range is 3 to 120, default 30. The value is read once when a scan starts.
            _nDays = new NumericUpDown { Left = 246, Top = 8, Width = 52, Minimum = 3, Maximum = 120, Value = 30 };
            top.Controls.Add(_nDays);
            Label ld2 = new Label { Text = "个交易日", Left = 302, Top = 11, AutoSize = true };
            top.Controls.Add(ld2);
            Label lk = new Label { Text = "走法:", Left = 372, Top = 11, AutoSize = true };
            top.Controls.Add(lk);
            _cbKind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 404, Top = 8, Width = 90 };
            // These strings must match Hit.KindText exactly, because Refill filters and ranks by
            // string equality; the first entry means no kind filter.
            _cbKind.Items.AddRange(new object[] { "全部", "回踩不破", "直接上攻", "刚金叉" });
            _cbKind.SelectedIndex = 0;
            // Changing the kind only re-filters the hits already held, so it never triggers a
            // scan.
            _cbKind.SelectedIndexChanged += delegate { Refill(); };
            top.Controls.Add(_cbKind);
            // 默认隐藏创业板，只是显示过滤
            _chkNoCyb = new CheckBox
            {
                Text = "排除创业板",
                Left = 502,
                Top = 10,
                AutoSize = true,
                Checked = true
            };
            // Display-only filter: toggling it reruns Refill on the stored hits straight away.
            _chkNoCyb.CheckedChanged += delegate { Refill(); };
            top.Controls.Add(_chkNoCyb);
            _chkNoCybTipText = "勾上 = 只留沪深主板（60/00 开头），创业板 30 开头的全部隐藏。\r\n"
                + "取消勾 = 创业板一起看。\r\n"
                + "只是显示过滤 —— 勾/取消立刻生效，不用重新扫描。";

            // 默认勾选 = 安全：只有显式取消勾选才会真正扫描科创板（688/689）和北交所（4/8/920）。
            _chkNoStarBj = new CheckBox
            {
                Text = "过滤科创/北交",
                Left = 610,
                Top = 10,
                AutoSize = true,
                Checked = true
            };
            // Unlike the board checkbox, this value is only read at the start of RunScan, so the
            // handler just updates the status text.
            _chkNoStarBj.CheckedChanged += delegate
            {
                // 扫描范围型复选框：变动只在下次扫描时生效，这里提示一下，让用户知道要重扫才会见效
                SetStatus("科创板/北交所扫描范围已改变，点【扫描5+108】后生效。");
            };
            top.Controls.Add(_chkNoStarBj);

            _lblStatus = new Label { Left = 742, Top = 11, Width = 500, Height = 20,
                TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(90, 90, 95),
                Text = "金叉 + 金叉后收盘不破 108 线。点【扫描5+108】开始（首次约 5~10 分钟）。" };
            top.Controls.Add(_lblStatus);

            // -------- 列表 --------
            _lv = new ListView();
            _lv.Dock = DockStyle.Fill;
            _lv.View = View.Details;
            _lv.FullRowSelect = true;
            _lv.GridLines = true;
            _lv.HideSelection = false;
            _lv.MultiSelect = true;
            Ui.DoubleBuffer(_lv);                              // 防闪烁
            string[] head = { "代码", "名称", "行业", "类型", "金叉日", "距今天", "现价", "M5", "M108",
                              "现价距108%", "金叉日价", "金叉至今%", "最深回踩%", "突破量能", "前期振幅" };
            // Column widths must stay index-aligned with head. The first five columns are text and
            // left-aligned; from index 5 on the columns are numeric and right-aligned, the same
            // split SortBy uses.
            int[] wid = { 78, 96, 88, 76, 74, 62, 66, 66, 66, 86, 74, 82, 86, 76, 76 };
            for (int i = 0; i < head.Length; i++)
                _lv.Columns.Add(head[i], wid[i],
                    i < 5 ? HorizontalAlignment.Left : HorizontalAlignment.Right);
            _lv.DoubleClick += delegate { OpenChart(); };
            _lv.MouseClick += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Right) ShowMenu(e.Location);
            };
            // Header clicks re-sort the rows already shown; the next Refill restores the default
            // order.
            _lv.ColumnClick += delegate(object s, ColumnClickEventArgs e) { SortBy(e.Column); };

            Controls.Add(_lv);
            // WinForms docks controls in reverse z-order, so the top panel, added last, claims its
            // strip first and the filled list takes the rest. Reversing these two adds would let
            // the list cover the toolbar.
            Controls.Add(top);

            var tip = new ToolTip();
            tip.SetToolTip(_chkNoCyb, _chkNoCybTipText);
            tip.SetToolTip(_chkNoStarBj, "默认勾选：扫描时排除科创板（688/689）和北交所（4/8/920）。\r\n"
                + "取消勾选后重新扫描，这两类股票会真正进入5+108扫描池。\r\n"
                + "创业板由左边的【排除创业板】独立控制。");
            tip.SetToolTip(_btnScan,
                "全市场扫「M5 上穿 M108（金叉）+ 金叉后收盘不破 108 线」的票。\n\r\n"
              + "三种走法（走法下拉可筛）:\r\n"
              + "   回踩不破  金叉后横几天/回调过，收盘一直不破 108 线\r\n"
              + "               （九阳 09-15 金叉横 9 天 → 09-28 起飞；\r\n"
              + "                 新华传媒 09-04 金叉横 11 天 → 09-22 连板）\r\n"
              + "   直接上攻  金叉后始终守住金叉日价格，允许途中正常小阴线（红色显示）\r\n"
              + "   刚金叉    才金叉 1 天以内，还看不出走法\r\n\r\n"
              + "★ 默认排序 = 回踩不破在前、贴线最近（最深回踩%小）在前。\r\n"
              + "   九阳/新华的两把尺子:\r\n"
              + "     突破量能  九阳 5.0 倍 / 新华 0.88 倍（金叉头3天量 ÷ 前20天均量）\r\n"
              + "     前期振幅  九阳 18.5% / 新华 14.5%（金叉前20天高低差，越窄磨得越充分）\r\n\r\n"
              + "★ 首次扫描要逐只拉全市场日线，约 5~10 分钟；\r\n"
              + "   10 分钟内再点是秒出的（日线有内存缓存）。\r\n"
              + "★ 只描述结构，不构成任何买卖建议，也不保证后继走势。");
            tip.SetToolTip(_nDays, "金叉必须发生在最近几个交易日内。\r\n"
                + "默认 30 —— 两只样例票的金叉距今 14~22 个交易日。\r\n"
                + "调大能捞到金叉更早、一直没破线的老票。");
        }

        // ---------- 扫描 ----------
        private void RunScan()
        {
            if (_busy) return;
            _busy = true;
            _btnScan.Enabled = false;
            _btnStop.Enabled = true;
            if (_stop == null) _stop = new PtPickScan.StopFlag();
            _stop.Reset();
            // Both settings are captured here on the UI thread because the worker thread must not
            // read controls.
            int days = (int)_nDays.Value;
            // 科创板/北交所过滤：复选框不存在时保守按排除处理
            bool excludeStarBj = _chkNoStarBj == null || _chkNoStarBj.Checked;
            SetStatus("开始扫描：金叉距今≤" + days + " 个交易日 + 回踩不破 108 线 ...");
            System.Threading.Thread th = new System.Threading.Thread(delegate()
            {
                try
                {
                    CrashGuard.SetActivity("5+108扫描");
                    // 行业映射确保已加载
                    int ic = IndustryMap.Count;
                    List<Ma108Scan.Hit> hits = Ma108Scan.Run(days, delegate(string m)
                    {
                        // Callbacks run on the worker thread and post to the UI thread. The empty
                        // catch drops the update if the control's handle is already gone.
                        try { BeginInvoke((Action)(delegate { SetStatus(m); })); } catch { }
                    }, delegate(int d, int tot)
                    {
                        // Throttles status updates to every 200th stock and the last one. Example:
                        // with tot = 4500, updates show at 200, 400, up to 4400, then 4500.
                        if (d % 200 == 0 || d == tot)
                        try { BeginInvoke((Action)(delegate { SetStatus("逐只判 " + d + "/" + tot + " ..."); })); } catch { }
                    }, _stop, 6, false, excludeStarBj);
                    // Fill runs on the UI thread, so it only replaces _hits after the worker has
                    // finished with the list.
                    try { BeginInvoke((Action)(delegate { Fill(hits); })); } catch { }
                }
                catch (Exception ex)
                {
                    try { BeginInvoke((Action)(delegate { SetStatus("扫描出错: " + ex.Message); })); } catch { }
                }
                finally
                {
                    CrashGuard.SetActivity("空闲");
                    // Cleared on the worker thread directly. A new scan may then start before the
                    // posted button reset runs.
                    _busy = false;
                    try
                    {
                        BeginInvoke((Action)(delegate
                        {
                            _btnScan.Enabled = true;
                            _btnStop.Enabled = false;
                        }));
                    }
                    catch { }
                }
            });
            // As a background thread it does not keep the process alive if the window closes
            // mid-scan.
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// The full, unfiltered result of the last scan. Selected and AddToWatch search it, so rows
        /// hidden by a filter still count here.
        /// </summary>
        private List<Ma108Scan.Hit> _hits = new List<Ma108Scan.Hit>();

        private void Fill(List<Ma108Scan.Hit> hits)
        {
            // A null result becomes an empty list, so Refill and the lookups never see null.
            _hits = hits == null ? new List<Ma108Scan.Hit>() : hits;
            Refill();
        }

        /// <summary>按走法下拉 + 排除创业板筛选列表；下拉切换 / 复选框变动时都调这里，不重扫。</summary>
        private void Refill()
        {
            _lv.Items.Clear();
            string sel = _cbKind == null ? "全部" : Convert.ToString(_cbKind.SelectedItem);
            bool noCyb = _chkNoCyb != null && _chkNoCyb.Checked;
            List<Ma108Scan.Hit> list = new List<Ma108Scan.Hit>();
            foreach (Ma108Scan.Hit h in _hits)
            {
                if (sel != "全部" && h.KindText != sel) continue;
                // Codes starting with "sz30" are the ones the board checkbox hides.
                if (noCyb && h.Code.StartsWith("sz30")) continue;
                list.Add(h);
            }
            // 默认排序：不破的优先，其次贴线最近（最深回踩%小）在前 —— 九阳/新华的排法
            list.Sort(delegate(Ma108Scan.Hit a, Ma108Scan.Hit b)
            {
                int ka = a.KindText == "回踩不破" ? 0 : a.KindText == "直接上攻" ? 1 : 2;
                int kb = b.KindText == "回踩不破" ? 0 : b.KindText == "直接上攻" ? 1 : 2;
                if (ka != kb) return ka - kb;
                return a.MinAbovePct.CompareTo(b.MinAbovePct);
            });
            foreach (Ma108Scan.Hit h in list)
            {
                ListViewItem it = new ListViewItem(h.Code);
                // The code is stored in Tag because selection, copy, watch-list and jump actions
                // all read it from there, not from the visible text.
                it.Tag = h.Code;
                it.SubItems.Add(h.Name);
                it.SubItems.Add(IndustryMap.Text(h.Code));
                it.SubItems.Add(h.KindText);
                it.SubItems.Add(h.CrossTime.ToString("MM-dd"));
                it.SubItems.Add(h.DaysSince.ToString());
                it.SubItems.Add(h.Close.ToString("F2"));
                it.SubItems.Add(h.Ma5.ToString("F2"));
                it.SubItems.Add(h.Ma108.ToString("F2"));
                // The plus sign is always added here and stripped again by SortBy before parsing.
                it.SubItems.Add("+" + h.AbovePct.ToString("F1"));
                it.SubItems.Add(h.CrossClose.ToString("F2"));
                // Only non-negative values get a plus sign, because negative values already format
                // with a minus.
                it.SubItems.Add((h.GainPct >= 0 ? "+" : "") + h.GainPct.ToString("F1"));
                it.SubItems.Add(h.MinAbovePct.ToString("F1"));
                it.SubItems.Add(h.VolRatio.ToString("F1"));
                it.SubItems.Add(h.BaseAmp.ToString("F1"));
                if (h.KindText == "直接上攻") it.ForeColor = Color.FromArgb(200, 30, 30);
                else if (h.KindText == "刚金叉") it.ForeColor = Color.FromArgb(200, 120, 0);
                _lv.Items.Add(it);
            }
            // These counts cover only the visible list. nGang counts every kind other than the
            // first two.
            int nHui = 0, nShang = 0, nGang = 0, nCyb = 0;
            foreach (Ma108Scan.Hit h in list)
            {
                if (h.Code.StartsWith("sz30")) nCyb++;
                if (h.KindText == "回踩不破") nHui++;
                else if (h.KindText == "直接上攻") nShang++;
                else nGang++;
            }
            // The hidden count scans the full _hits with the same kind filter, so it counts only
            // rows hidden by the board checkbox.
            int nHiddenCyb = 0;
            if (noCyb)
                foreach (Ma108Scan.Hit h in _hits)
                    if (h.Code.StartsWith("sz30") && (sel == "全部" || h.KindText == sel)) nHiddenCyb++;
            string extra = noCyb
                ? (nHiddenCyb > 0 ? "，另有创业板 " + nHiddenCyb + " 只已隐藏" : "")
                : (nCyb > 0 ? "，含创业板 " + nCyb + " 只" : "");
            SetStatus("显示 " + list.Count + " 只（回踩不破 " + nHui + " / 直接上攻 " + nShang
                + " / 刚金叉 " + nGang + extra + "）。金叉范围为最近 "
                + (_nDays == null ? 30 : (int)_nDays.Value) + " 个交易日。双击看K线。");
        }

        private void SetStatus(string s)
        {
            if (_lblStatus != null) _lblStatus.Text = s;
        }

        // ---------- 列头排序 ----------
        private void SortBy(int col)
        {
            if (_lv.Items.Count < 2) return;
            // _lv.Tag remembers the last sorted column. The first click on a column sorts
            // descending and stores the column; clicking it again sorts ascending and stores -1,
            // so a third click goes back to descending.
            bool asc = _lv.Tag is int && (int)_lv.Tag == col;
            _lv.Tag = asc ? -1 : col;
            List<ListViewItem> items = new List<ListViewItem>();
            foreach (ListViewItem it in _lv.Items) items.Add(it);
            // Columns from index 5 onward hold numbers and compare as numbers; earlier columns
            // compare as text.
            bool numeric = col >= 5;
            items.Sort(delegate(ListViewItem a, ListViewItem b)
            {
                int r;
                if (numeric)
                {
                    double da, db;
                    // If the text does not parse, TryParse leaves 0, so such rows sort as zero.
                    double.TryParse(a.SubItems[col].Text.TrimStart('+'), out da);
                    double.TryParse(b.SubItems[col].Text.TrimStart('+'), out db);
                    r = da.CompareTo(db);
                }
                else r = string.Compare(a.SubItems[col].Text, b.SubItems[col].Text);
                return asc ? r : -r;
            });
            // The items are taken out and re-added in sorted order, because the list itself has no
            // sorter set.
            _lv.Items.Clear();
            foreach (ListViewItem it in items) _lv.Items.Add(it);
        }

        private Ma108Scan.Hit Selected()
        {
            // Uses only the first selected row and matches its Tag code against _hits; returns
            // null when nothing is selected or no hit matches.
            if (_lv.SelectedItems.Count == 0) return null;
            string code = _lv.SelectedItems[0].Tag as string;
            foreach (Ma108Scan.Hit h in _hits) if (h.Code == code) return h;
            return null;
        }

        private void OpenChart()
        {
            Ma108Scan.Hit h = Selected();
            if (h == null) return;
            // A hit without a name uses its code as the window title text.
            ChartForm f = new ChartForm(h.Code, string.IsNullOrEmpty(h.Name) ? h.Code : h.Name, _cfg);
            f.SetNavigation(_lv);
            f.Show(this.FindForm());
        }

        private void ShowMenu(Point loc)
        {
            // With nothing selected no menu is shown, so every handler below can assume a
            // selection existed when the menu opened.
            if (_lv.SelectedItems.Count == 0) return;
            ContextMenuStrip m = new ContextMenuStrip();
            m.Items.Add("打开K线图", null, delegate { OpenChart(); });
            m.Items.Add("-");
            m.Items.Add("联通通达信（自动输入当前股票）", null, delegate { TdxJumpFromItem(_lv); });
            m.Items.Add("复制代码", null, delegate
            {
                List<string> codes = new List<string>();
                // Copies the codes of all selected rows, one per line; clipboard errors are
                // ignored.
                foreach (ListViewItem it in _lv.SelectedItems) codes.Add((string)it.Tag);
                try { Clipboard.SetText(string.Join("\r\n", codes.ToArray())); }
                catch { }
            });
            m.Items.Add("把选中的加入自选股", null, delegate { AddToWatch(); });
            m.Show(_lv, loc);
        }

        /// <summary>把选中的加入 _cfg.Items，然后通知主窗体刷新监控表。</summary>
        private void AddToWatch()
        {
            if (_cfg == null || _lv.SelectedItems.Count == 0) return;
            int added = 0;
            foreach (ListViewItem it in _lv.SelectedItems)
            {
                string code = it.Tag as string;
                if (string.IsNullOrEmpty(code)) continue;
                bool dup = false;
                // Duplicates are checked against the live config list. A code added earlier in
                // this same loop is therefore skipped too.
                foreach (WatchItem w in _cfg.Items) if (w.Code == code) { dup = true; break; }
                if (dup) continue;
                string nm = "";
                // If several hits share the code, the last one's name wins; with none, the code is
                // used as the name.
                foreach (Ma108Scan.Hit h in _hits) if (h.Code == code) nm = h.Name;
                _cfg.Items.Add(new WatchItem { Code = code, Name = string.IsNullOrEmpty(nm) ? code : nm });
                added++;
            }
            if (added > 0)
            {
                // The config is saved and listeners notified only when something was actually
                // added.
                _cfg.Save();
                if (WatchChanged != null) { try { WatchChanged(); } catch { } }
                SetStatus("已加入自选股 " + added + " 只，切到【缠论监控】标签即可看到。");
            }
            else SetStatus("选中的都已在自选股里了。");
        }

        private void TdxJumpFromItem(ListView lv)
        {
            // Only the first selected row is used for the jump.
            if (lv == null || lv.SelectedItems.Count == 0) return;
            string code = lv.SelectedItems[0].Tag as string;
            TdxJumpFromItem(code);
        }

        private void TdxJumpFromItem(string code) { ScanPanel.TdxJump(this, _cfg, code); }
    }
}
