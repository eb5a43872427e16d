/*
 * Builds the scan panel's whole interface in one pass. A fixed-height top bar holds the scan
 * buttons, automation switches, filters and a board-basis selector; a tab control below it fills
 * the rest with the candidate, monitor, history and cloud lists. Most controls write their setting
 * back to `_cfg` and call `Save()`, and the rest call into the panel's other methods (`RunScan`,
 * `ApplyFilter`, `RerankPickTables`, `EnsureCloudTab`). Initial values are assigned before each
 * event handler is attached, so building the UI neither saves settings nor starts any work. The
 * right-hand button column has no position until the top bar's `Resize` handler runs.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ChanAlert.Scan;
using ChanAlert.Core;

namespace ChanAlert.App
{
    public partial class ScanPanel : UserControl
    {
        /// <summary>
        /// Creates and wires every control of the panel; it must run before any method that reads
        /// `_cbDate`, `_cbBasis`, the list views or the other fields assigned here. The top bar is
        /// laid out with absolute pixel positions, and only the right-hand button column and a few
        /// width-sensitive controls are moved later, by the `Resize` handler.
        /// </summary>
        private void BuildUI()
        {
            // ① 筛选参数再加一行，整块顶部栏 146 高 —— 再下去表格区就小了。「实时跟随排序」放在
            //    最左边腾出来的空位上, 不另占行。
            Panel top = new Panel(); top.Dock = DockStyle.Top; top.Height = 146;
            // The bottom border is drawn at `Height - 1` so the line falls on the last visible
            // pixel row inside the panel. At `Height` it would be clipped away.
            top.BackColor = Color.FromArgb(248, 249, 252);
            // The delegate reads `top.Width` at paint time, so after a resize the next repaint
            // draws the border across the new width.
            top.Paint += delegate(object ss, PaintEventArgs ee) {
                using (Pen p2 = new Pen(Color.FromArgb(215, 218, 225)))
                    ee.Graphics.DrawLine(p2, 0, top.Height - 1, top.Width, top.Height - 1);
            };
            // The review label and the date combo keep fixed left positions (726 and 768). Unlike
            // the basis combo, they are never hidden or shrunk by the resize logic.
            Label st = new Label(); st.Text = "回看:"; st.Left = 726; st.Top = 10; st.Width = 40; st.Height = 20; st.ForeColor = Color.FromArgb(90, 90, 95); top.Controls.Add(st);
            _cbDate = new ComboBox();
            _cbDate.DropDownStyle = ComboBoxStyle.DropDownList;
            _cbDate.Left = 768; _cbDate.Top = 7; _cbDate.Width = 124;
            // Picking a date runs `OnDatePicked`; opening the list first calls `RefreshDateList`,
            // so the choices are rebuilt each time the drop-down opens.
            _cbDate.SelectedIndexChanged += delegate(object s2, EventArgs e2) { OnDatePicked(); };
            _cbDate.DropDown += delegate(object s2, EventArgs e2) { RefreshDateList(); };
            top.Controls.Add(_cbDate);
            Button btnLive = new Button(); btnLive.Text = "回到最新"; btnLive.Left = 898; btnLive.Top = 6; btnLive.Width = 86; btnLive.Height = 24; btnLive.FlatStyle = FlatStyle.System;
            // Setting `SelectedIndex` to 0 raises `SelectedIndexChanged`, which runs
            // `OnDatePicked`, so the handler returns without calling `RestoreLive`. When the combo
            // is already on index 0 or empty, no event would fire, so `RestoreLive` is called
            // directly instead.
            btnLive.Click += delegate(object s2, EventArgs e2) {
                if (_cbDate != null && _cbDate.Items.Count > 0 && _cbDate.SelectedIndex != 0) { _cbDate.SelectedIndex = 0; return; }
                RestoreLive();
            };
            top.Controls.Add(btnLive);

            // 涨停池基准（09-18 新增）：选股橱窗晚上回放老票时, 「今天涨停池」是空的,
            // 按软件原来的逻辑就全被误判成炸板。这个开关允许选股橱窗改用上一交易日的池子。
            _lblBasis = new Label(); _lblBasis.Text = "基准:"; _lblBasis.Top = 78; _lblBasis.Left = 722; _lblBasis.Width = 40; _lblBasis.Height = 20;
            _lblBasis.ForeColor = Color.FromArgb(90, 90, 95); top.Controls.Add(_lblBasis);
            _cbBasis = new ComboBox();
            _cbBasis.DropDownStyle = ComboBoxStyle.DropDownList;
            _cbBasis.Top = 75; _cbBasis.Left = 766; _cbBasis.Width = 150;
            _cbBasis.Items.Add("智能（推荐）"); _cbBasis.Items.Add("自动（当天优先）"); _cbBasis.Items.Add("用当天涨停池"); _cbBasis.Items.Add("用上一交易日涨停池");
            // Stored values outside 0..3 fall back to 0. For example, a saved `BoardBasis` of 7
            // selects the first entry. No save or message follows, because the change handler is
            // attached only after this assignment.
            _cbBasis.SelectedIndex = (_cfg.BoardBasis >= 0 && _cfg.BoardBasis <= 3) ? _cfg.BoardBasis : 0;
            _cbBasis.SelectedIndexChanged += delegate(object s2, EventArgs e2) {
                // The index is saved as-is into `BoardBasis`, so the item order added above
                // defines what each stored number means. The message states the change applies
                // from the next scan.
                _cfg.BoardBasis = _cbBasis.SelectedIndex; _cfg.Save();
                Post("涨停池基准已改为【" + _cbBasis.Text + "】。下次【开始选股】生效。");
                if (_cbBasis.SelectedIndex == 0)
                    Post("智能 = 收盘前用昨天的池（今天能操作的票）；收盘后用今天的池（明天的候选）。");
                else if (_cbBasis.SelectedIndex == 1)
                    Post("自动 = 当天有数据就用当天。注意 9:25 一过当天池只有竞价涨停那几家，名单会突然变很少。");
                else if (_cbBasis.SelectedIndex == 2)
                    Post("用当天 = 候选是「今天首板 → 明天冲二板」。早上 9:25 前池子是空的。");
                else
                    Post("用上一交易日 = 候选是「昨天首板 → 今天冲二板」，今天可以操作。");
            };
            top.Controls.Add(_cbBasis);

            // 1进2 / 2进3 两张表的内部排序 (换手版, 09-20 dq5 起)
            Label lPickSort = new Label(); lPickSort.Text = "排序:"; lPickSort.Left = 140; lPickSort.Top = 106; lPickSort.Width = 40; lPickSort.Height = 20;
            lPickSort.ForeColor = Color.FromArgb(90, 90, 95); top.Controls.Add(lPickSort);
            _cbPickSort = new ComboBox();
            _cbPickSort.DropDownStyle = ComboBoxStyle.DropDownList;
            _cbPickSort.Left = 182; _cbPickSort.Top = 104; _cbPickSort.Width = 134;
            _cbPickSort.Items.Add("结构分（默认）"); _cbPickSort.Items.Add("惜售优先（换手小的在前）"); _cbPickSort.Items.Add("只看惜售（换手<5%）");
            // Index 0 is set before the handler is attached, so startup does not rerank.
            // `_pickSortMode` keeps whatever value it held until the user first changes the combo.
            _cbPickSort.SelectedIndex = 0;
            _cbPickSort.SelectedIndexChanged += delegate(object s2, EventArgs e2) {
                try {
                    // The mode is stored before `RerankPickTables` runs, which suggests the rerank
                    // reads `_pickSortMode`. Any exception from the rerank or the posts is passed
                    // to `ErrLog.Note` and goes no further.
                    _pickSortMode = _cbPickSort.SelectedIndex;
                    RerankPickTables();
                    if (_pickSortMode == 2) Post("1进2 / 2进3 已切到【只看惜售（换手<5%）】。★ 换手数据来自扫描时那一刻, 不是实时值。");
                    else if (_pickSortMode == 1) Post("1进2 / 2进3 已切到【惜售优先】—— 换手小的排前面。★ 换手数据来自扫描时那一刻。");
                    else Post("1进2 / 2进3 回到【结构分】排序。");
                } catch (Exception e9) { ErrLog.Note("ScanPanel._cbPickSort", e9); }
            };
            top.Controls.Add(_cbPickSort);
            // Per its own text, this tooltip says the sort choice changes only ordering and
            // display, never any verdict, and that the turnover figures are those captured at scan
            // time.
            ToolTip ttPick = new ToolTip();
            ttPick.SetToolTip(_cbPickSort,
                "【1进2 / 2进3】两张表怎么排。\r\n\r\n" +
                "· 结构分（默认）—— 按软件算的结构分从高到低。\r\n\r\n" +
                "· 惜售优先 —— 换手率小的排前面（换手 <5% 的排最前）。\r\n" +
                "  依据: 1进2 历史记录里, 换手 <5% 的票「第二天打上二板」35.7%,\r\n" +
                "  换手 ≥5% 只有 17.9%（基准 26.2%）; 次日收盘均 +5.19% 对 +1.53%。\r\n" +
                "  ★ 换手越小越强, 但太小（<2%）往往是一字板, 第二天买不进 —— \r\n    能下手的甜点在 2~5%。\r\n\r\n" +
                "· 只看惜售 —— 把换手 ≥5% 的直接藏起来, 只留换手 <5% 的。\r\n\r\n" +
                "★ 换手是【选股那一刻】记下来的, 盘中不会变;\r\n" +
                "  这一项只影响排序/显示, 不改变任何判定结果。");

            _mood = new Label();
            // `_mood` and `_status` start 700 wide; the resize handler later sets both to
            // `top.Width - 290`, so they stop short of the button column.
            _mood.Left = 12; _mood.Top = 6; _mood.Width = 700; _mood.Height = 40;
            _mood.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
            _mood.Text = "尚未扫描。点【开始选股】。";
            top.Controls.Add(_mood);

            _status = new Label();
            _status.Left = 12; _status.Top = 48; _status.Width = 700; _status.Height = 18;
            _status.ForeColor = Color.Gray;
            top.Controls.Add(_status);

            // ③ 两个无人值守开关（09-15）。
            Label la = new Label(); la.Text = "自动:"; la.Left = 12; la.Top = 78; la.Width = 38; la.Height = 18;
            la.ForeColor = Color.FromArgb(90, 90, 95); top.Controls.Add(la);
            _cbAutoSel = new CheckBox(); _cbAutoSel.Text = "9:25选股"; _cbAutoSel.Left = 52; _cbAutoSel.Top = 76; _cbAutoSel.Width = 88; _cbAutoSel.Height = 22;
            // Both automation checkboxes load from `_cfg` before their handlers are attached. Each
            // toggle afterwards writes its flag back and saves immediately.
            _cbAutoSel.Checked = _cfg.AutoSelect925;
            _cbAutoSel.CheckedChanged += delegate(object s2, EventArgs e2) { _cfg.AutoSelect925 = _cbAutoSel.Checked; _cfg.Save(); };
            top.Controls.Add(_cbAutoSel);
            _cbAutoTail = new CheckBox(); _cbAutoTail.Text = "14:50判定"; _cbAutoTail.Left = 142; _cbAutoTail.Top = 76; _cbAutoTail.Width = 96; _cbAutoTail.Height = 22;
            _cbAutoTail.Checked = _cfg.AutoTail1450;
            _cbAutoTail.CheckedChanged += delegate(object s2, EventArgs e2) { _cfg.AutoTail1450 = _cbAutoTail.Checked; _cfg.Save(); };
            top.Controls.Add(_cbAutoTail);

            // ④ 筛选区
            Label sep0 = new Label(); sep0.Text = "|"; sep0.Left = 244; sep0.Top = 78; sep0.Width = 8; sep0.Height = 18;
            sep0.ForeColor = Color.FromArgb(200, 200, 205); top.Controls.Add(sep0);
            Label lf = new Label(); lf.Text = "筛选:"; lf.Left = 258; lf.Top = 78; lf.Width = 38; lf.Height = 18; lf.ForeColor = Color.FromArgb(90, 90, 95); top.Controls.Add(lf);
            _cbOnlyBuy = new CheckBox(); _cbOnlyBuy.Text = "只看高分"; _cbOnlyBuy.Left = 298; _cbOnlyBuy.Top = 76; _cbOnlyBuy.Width = 94; _cbOnlyBuy.Height = 22;
            // The high-score checkbox and the two numeric filters only call `ApplyFilter`, and
            // none of them is saved to `_cfg`. Their defaults (unchecked, score 60, boards 1)
            // apply again each time the panel is built.
            _cbOnlyBuy.CheckedChanged += delegate(object s2, EventArgs e2) { ApplyFilter(); };
            top.Controls.Add(_cbOnlyBuy);
            // "只看安全票" —— 09-24 user 反馈想要这个筛选项。
            _cbSafeOnly = new CheckBox(); _cbSafeOnly.Text = "只看安全票"; _cbSafeOnly.Left = 612; _cbSafeOnly.Top = 76; _cbSafeOnly.Width = 104; _cbSafeOnly.Height = 22;
            // Unlike the other filters, this checkbox is persisted through `_cfg.SafeOnly`.
            _cbSafeOnly.ForeColor = Color.FromArgb(30, 130, 70);
            _cbSafeOnly.Checked = _cfg.SafeOnly;
            // 切换 → 存设置并 RunScan 重算全部表.
            _cbSafeOnly.CheckedChanged += delegate(object s2, EventArgs e2) {
                // Toggling saves first and then calls `RunScan(false, false)`, a full rescan
                // rather than the `ApplyFilter` used by the other filters.
                _cfg.SafeOnly = _cbSafeOnly.Checked;
                _cfg.Save();
                RunScan(false, false);
            };
            top.Controls.Add(_cbSafeOnly);
            Label l2 = new Label(); l2.Text = "结构分≥"; l2.Left = 398; l2.Top = 78; l2.Width = 56; l2.Height = 18; l2.ForeColor = Color.FromArgb(90, 90, 95); top.Controls.Add(l2);
            // The score filter allows 0..100 with a default of 60; the board-count filter below
            // allows 0..10 with a default of 1.
            _nMinScore = new NumericUpDown(); _nMinScore.Left = 456; _nMinScore.Top = 76; _nMinScore.Width = 52; _nMinScore.Height = 22; _nMinScore.Minimum = 0; _nMinScore.Maximum = 100; _nMinScore.Value = 60;
            _nMinScore.ValueChanged += delegate(object s2, EventArgs e2) { ApplyFilter(); };
            top.Controls.Add(_nMinScore);
            Label l3 = new Label(); l3.Text = "连板≥"; l3.Left = 516; l3.Top = 78; l3.Width = 44; l3.Height = 18; l3.ForeColor = Color.FromArgb(90, 90, 95); top.Controls.Add(l3);
            _nMinBoards = new NumericUpDown(); _nMinBoards.Left = 562; _nMinBoards.Top = 76; _nMinBoards.Width = 44; _nMinBoards.Height = 22; _nMinBoards.Minimum = 0; _nMinBoards.Maximum = 10; _nMinBoards.Value = 1;
            _nMinBoards.ValueChanged += delegate(object s2, EventArgs e2) { ApplyFilter(); };
            top.Controls.Add(_nMinBoards);

            // N字股尾盘低吸参数 —— 振幅上限默认 5.0%。
            try { Selector.MaxAmpHard = 5.0; _cfg.TailMaxAmp = 5.0; } catch {}
            BuildTailSortUI(top);

            // None of the right-hand buttons gets a `Left` here; the `Resize` handler places them
            // in two columns. The buttons are 28 high, sitting at tops 6, 38, 70 and 102.
            _btnScan = new Button(); _btnScan.Text = "开始选股"; _btnScan.Top = 6; _btnScan.Width = 104; _btnScan.Height = 28;
            _btnScan.Click += delegate(object s2, EventArgs e2) { RunScan(false, false); };
            top.Controls.Add(_btnScan);

            // 全市场情绪 —— 强制重拉涨停池后重新扫描.
            _btnMood = new Button(); _btnMood.Text = "全市场情绪"; _btnMood.Top = 6; _btnMood.Width = 104; _btnMood.Height = 28;
            // `_forcePool` is raised before `RunScan(true, false)`, so the scan can see the
            // request to refetch the pool. The plain scan button passes `false` and leaves the
            // flag alone.
            _btnMood.Click += delegate(object s2, EventArgs e2) { _forcePool = true; RunScan(true, false); };
            top.Controls.Add(_btnMood);

            _btnAuction = new Button(); _btnAuction.Text = "9:25 竞价选股"; _btnAuction.Top = 38; _btnAuction.Width = 104; _btnAuction.Height = 28;
            // The auction button goes through `RunSelect(true)` rather than `RunScan`, unlike the
            // two scan buttons in the first row.
            _btnAuction.Click += delegate(object s2, EventArgs e2) { RunSelect(true); };
            top.Controls.Add(_btnAuction);

            _btnBackfill = new Button(); _btnBackfill.Text = "回补涨停史"; _btnBackfill.Top = 38; _btnBackfill.Width = 104; _btnBackfill.Height = 28;
            _btnBackfill.Click += delegate(object s2, EventArgs e2) { Backfill(); };
            top.Controls.Add(_btnBackfill);

            // N字股尾盘低吸 14:50 判定
            _btnTail = new Button(); _btnTail.Text = "14:50 尾盘判定"; _btnTail.Top = 70; _btnTail.Width = 104; _btnTail.Height = 28;
            _btnTail.Click += delegate(object s2, EventArgs e2) { RunTailJudge(); };
            top.Controls.Add(_btnTail);

            // 回补选股历史
            _btnHistBack = new Button(); _btnHistBack.Text = "回补选股历史"; _btnHistBack.Top = 70; _btnHistBack.Width = 104; _btnHistBack.Height = 28;
            _btnHistBack.ForeColor = Color.FromArgb(30, 70, 150);
            _btnHistBack.Click += delegate(object s2, EventArgs e2) { BackfillScanHistory(); };
            top.Controls.Add(_btnHistBack);

            // The add-all button is wider (122) and occupies only the left column position, `bx`,
            // in the fourth row.
            _btnAddAll = new Button(); _btnAddAll.Text = "本页全部加入监控"; _btnAddAll.Top = 102; _btnAddAll.Width = 122; _btnAddAll.Height = 28;
            _btnAddAll.ForeColor = Color.FromArgb(190, 60, 30);
            _btnAddAll.Click += delegate(object s2, EventArgs e2) { AddAllToWatch(); };
            top.Controls.Add(_btnAddAll);

            // 「实时跟随排序」开关 (09-20) —— 点了表头排序之后, 行情每 3 秒刷新一次,
            // 要不要跟着重排。
            _cbSortFollow = new CheckBox();
            _cbSortFollow.Text = "实时跟随排序";
            _cbSortFollow.Left = 12; _cbSortFollow.Top = 104; _cbSortFollow.Width = 110; _cbSortFollow.Height = 22;
            // The checkbox and `ListSort.AutoFollow` are both restored from `_cfg.SortFollow`
            // before the handler is attached, so the stored state applies from startup without a
            // save.
            _cbSortFollow.Checked = _cfg.SortFollow;
            ListSort.AutoFollow = _cfg.SortFollow;   // 启动时把记下来的状态还上
            _cbSortFollow.CheckedChanged += delegate(object s2, EventArgs e2) {
                // Each toggle saves the setting and updates `ListSort.AutoFollow` at once. Per its
                // tooltip, the flag applies to every table that uses `ListSort`, not just this
                // panel's lists.
                _cfg.SortFollow = _cbSortFollow.Checked; _cfg.Save();
                ListSort.AutoFollow = _cbSortFollow.Checked;
                Post(_cbSortFollow.Checked
                    ? "已开【实时跟随排序】：每拍刷新都会按你排的那一列重排 —— 盯\"现在谁最强\"用这个（表格会跟着动）。"
                    : "已关【实时跟随排序】：点表头排完就固定住，之后只更新数字，行不会动 —— 想按最新数据重排再点一下表头即可。");
            };
            ToolTip ttFollow = new ToolTip();
            ttFollow.SetToolTip(_cbSortFollow,
                "点了表头排序之后，行情每 3 秒刷新一次，表格要不要跟着重排？\r\n\r\n" +
                "· 不勾（推荐）—— 排完就固定住。数字照常在变，但【行不会挪位置】，\r\n" +
                "  看得住某一行。想按最新数据重排，再点一下表头就行。\r\n\r\n" +
                "· 勾上 —— 每一拍都按你排的那列重新排序。适合专门盯\"这一刻谁涨得最猛\"，\r\n" +
                "  代价是表格一直在动（相邻名次会互相换位）。\r\n\r\n" +
                "★ 这个开关对所有表生效（全功能版功能 / 涨停监控 / 缠论低吸 / 弱转强…）。");
            top.Controls.Add(_cbSortFollow);
            // Runs on every size change of the top bar and is the only place the right-hand
            // buttons get their x positions. Example: at a width of 1200, `bx` = 934 and `bx2` =
            // 1044, and `_mood`/`_status` become 910 wide.
            top.Resize += delegate(object s2, EventArgs e2) {
                int tw = top.Width; int bx = tw - 266; int bx2 = tw - 156;
                _btnScan.Left = bx; _btnMood.Left = bx2;
                _btnAuction.Left = bx; _btnBackfill.Left = bx2;
                _btnTail.Left = bx; _btnHistBack.Left = bx2;
                _btnAddAll.Left = bx;
                _mood.Width = tw - 290; _status.Width = tw - 290;
                // 基准下拉框：右侧按钮一挤占，它就没地方放了；窄屏时让它缩，再窄就藏起来。
                int bw0 = bx - 12 - 766;
                if (bw0 < 100) { _lblBasis.Visible = false; _cbBasis.Visible = false; }
                else { _lblBasis.Visible = true; _cbBasis.Visible = true; _cbBasis.Width = bw0 > 150 ? 150 : bw0; }
                // Each check compares the control's fixed left edge, plus its width, against `bx -
                // 12`. The safe-only box (left 612, width 104) shows only while `bx` ≥ 728, which
                // means a bar width of at least 994.
                if (_cbSafeOnly != null) _cbSafeOnly.Visible = (bx - 12 - 612) >= 104;
                // `lPickSort` is a local captured by this closure, so the sort label hides
                // together with its combo. The pair stays visible while `bx` ≥ 328.
                if (_cbPickSort != null) { bool okP = (bx - 12 - 182) >= 134; _cbPickSort.Visible = okP; lPickSort.Visible = okP; }
                // The follow-sort box starts at left 12 and needs 110 pixels, so it is hidden only
                // when `bx` drops below 134.
                if (_cbSortFollow != null) _cbSortFollow.Visible = ((bx - 12) - 12) >= 110;
            };

            // The tab control fills whatever space the top bar leaves. Each `MakeList` call
            // appends a tab page in call order, and `ReorderTabs` rearranges the pages at the end.
            _tabs = new TabControl();
            _tabs.Dock = DockStyle.Fill;
            // For each `MakeList` call, the header array and the width array are paired by
            // position, so adding or removing a column means editing both arrays at the same
            // index.
            _lvLadder = MakeList(_tabs, "连板梯队", new string[] { "连板", "代码", "名称", "现价", "涨幅%", "封板时间", "封单", "开板", "换手%", "流通", "题材", "真承接" }, new int[] { 46, 78, 92, 62, 60, 74, 70, 46, 56, 60, 180, 86 });
            _mainList = MakeList(_tabs, "1进2候选", new string[] { "得分", "代码", "名称", "竞价", "现价", "涨幅%", "主力资金", "流通", "封单", "首封", "涨停基因", "真承接", "选中理由" }, new int[] { 48, 78, 92, 72, 62, 60, 92, 60, 70, 70, 110, 86, 340 });
            _secondList = MakeList(_tabs, "2进3候选", new string[] { "得分", "代码", "名称", "竞价", "现价", "涨幅%", "主力资金", "流通", "封单", "首封", "涨停基因", "真承接", "选中理由" }, new int[] { 48, 78, 92, 72, 62, 60, 92, 60, 70, 70, 110, 86, 340 });
            _lvTail = MakeList(_tabs, "N字股尾盘低吸", new string[] { "结论", "结构分", "代码", "名称", "行业", "现价", "今日%", "竞价%", "回调%", "回调天", "曾连板", "题材", "今日量能", "主力资金", "5日线", "止损价", "目标价", "持有天", "真承接", "入选理由" }, new int[] { 84, 56, 78, 88, 92, 62, 58, 62, 58, 56, 56, 96, 84, 130, 132, 84, 116, 52, 86, 300 });
            ToolTip ttTail = new ToolTip();
            ttTail.SetToolTip(_lvTail,
                "【现价】【今日%】是实时值, 会跟着行情刷新(回看历史时也刷)\r\n" +
                "其余列(竞价%/回调%/结论/结构分...)是选股那一刻的历史快照\r\n" +
                "今日量能 = 今天的成交量 ÷ 前5天平均成交量\r\n" +
                "   只有平时33% = 今天成交比平时少三分之二\r\n" +
                "                卖的人变少了，抛压衰竭 —— 这是尾盘回调想要的状态\r\n" +
                "   和平时差不多 = 量能没变化\r\n" +
                "   是平时1.6倍 = 今天成交比平时多一半，可能有人在大量出\r\n\r\n" +
                "主力资金 = 超大单 + 大单的净额（机构/大户的钱）\r\n" +
                "   φ = 净占比≥8%，主力大举进场；⚠ = 净占比≤-8%，主力大举撤退");
            _lvPick = MakeList(_tabs, "今日精选", new string[] { "排名", "得分", "代码", "名称", "行业", "竞价", "现价", "涨幅%", "主力资金", "大单净额", "资金性质", "流通", "封单", "首封", "涨停基因", "真承接", "选中理由" }, new int[] { 62, 48, 78, 92, 92, 72, 62, 60, 92, 90, 84, 60, 70, 70, 110, 86, 300 });
            ToolTip ttPk = new ToolTip();
            ttPk.SetToolTip(_lvPick,
                "两段合在一张表里:\r\n" +
                "  上段「1-1 … 1-10」= 1进2 候选里, 竞价最好的前 10 只\r\n" +
                "  下段「2-1 … 2-5」 = 2进3 候选里, 竞价最好的前 5 只\r\n\r\n" +
                "每段内部的排序规则:\r\n" +
                "  ① 竞价落在 +2%~+6%（打分里加分最多的一档）的排前面\r\n" +
                "  ② 同一档内按【未封顶的原始分】从高到低\r\n\r\n" +
                "为什么要用「未封顶的原始分」:\r\n" +
                "  七个维度的满分加起来是 122, 但界面上封顶显示 100 ——\r\n" +
                "  只比显示分的话, 高分票全并列, 竞价加的分也看不出来。\r\n\r\n" +
                "【大单净额】= 逐笔成交里【单笔金额超过门槛】的主动买 − 主动卖。\r\n" +
                "  门槛按流通市值分档（<50亿 50万 / 50~100亿 100万 / 100~300亿 200万 /\r\n" +
                "  300~1000亿 500万 / >1000亿 1000万）。\r\n" +
                "  它跟【主力资金】不是一回事: 主力资金是东财按单子大小估的,\r\n" +
                "  这个是腾讯逐笔里真成交掉的大单, 20 秒更新一次。\r\n\r\n" +
                "【资金性质】—— 把上面两个数放在一起看, 只描述【现在正在发生什么】:\r\n" +
                "  真拉升   = 主力净流入 + 价格在涨（钱推着价格走）\r\n" +
                "  压着买   = 主力净流入 + 价格没涨（有人在低位接）\r\n" +
                "  虚涨     = 价格在涨 + 主力净流出（涨得不实, 就是俗称「骗人」的那种）\r\n" +
                "  资金退   = 主力净流出 + 价格也在跌\r\n" +
                "  （带 ⚠ 表示大单净额和主力资金方向相反 —— 两个口径打架, 这类要留神）\r\n\r\n" +
                "「竞价最佳」只表示开盘位置落在加分最多的那一档,\r\n" +
                "不代表这只票最好、也不代表风险最低。详见【竞价说明】页。");
            // The big-order list is still created and kept in `_lvBig`, but `RemoveTabPageOf`
            // takes its page off the tab control. Code that refers to `_lvBig` keeps working while
            // nothing shows it.
            _lvBig = MakeList(_tabs, "大单监控", new string[] { "净额排位", "代码", "名称", "现价", "涨幅%", "大单买", "大单卖", "净额", "占成交额", "占流通", "流通", "门槛", "最新大单" }, new int[] { 70, 78, 92, 62, 60, 86, 86, 90, 76, 70, 60, 66, 150 });
            // 大单监控已并进涨停监控, 去掉这个标签页但保留控件对象
            RemoveTabPageOf(_lvBig);
            ToolTip ttBig = new ToolTip();
            ttBig.SetToolTip(_lvBig,
                "盯的是【这次选出来的候选票】(1进2 + 2进3 + 尾盘低吸), 不是整个自选股。\r\n" +
                "数据是腾讯的逐笔成交, 只抓【主动买/主动卖】的大单。\r\n\r\n" +
                "「大单」的门槛按【流通市值】分档 —— 固定一个数字没意义:\r\n" +
                "  <50亿 50万   50~100亿 100万   100~300亿 200万\r\n" +
                "  300~1000亿 500万   >1000亿 1000万\r\n\r\n" +
                "排序用【净额 ÷ 流通市值】而不是净额本身 ——\r\n" +
                "  小盘股 2000万净流入 和 大盘股 2000万 完全不是一回事, 比值才能横向比。\r\n\r\n" +
                "逐笔数据只有 A股/ETF 有; 期货、美股、指数取不到。\r\n" +
                "这个表按 20 秒一轮刷新, 只在切到这个页的时候才抓(省流量)。");
            _lvZt = MakeList(_tabs, "涨停监控", new string[] { "代码", "名称", "现价", "涨幅%", "涨停价", "状态", "封单额", "封成比", "大单净额", "封板结构", "换手%", "外盘/内盘", "封板时间", "炸板" }, new int[] { 80, 100, 66, 66, 66, 96, 92, 72, 88, 104, 66, 118, 90, 60 });
            ToolTip ttZt = new ToolTip();
            ttZt.SetToolTip(_lvZt,
                "盘中盯【1进2 + 2进3 的候选票】的封板情况, 3 秒一轮。\r\n" +
                "（大单监控已并到这里 —— 封单看「挂着多少」, 大单看「成交掉多少」。）\r\n\r\n" +
                "状态说明:\r\n" +
                "  🔴 封板中  = 现价在涨停价上, 买一挂着一堆单（封单）\r\n" +
                "  ⚡ 刚封板  = 这一轮才封上的（响提示音 + 托盘气泡 + 推手机）\r\n" +
                "  💥 炸板    = 摸过涨停但已经掉下来（会提示）\r\n" +
                "  🔁 回封    = 炸过之后又封回去了\r\n" +
                "  ○ 冲板中  = 涨 7% 以上但还没封\r\n" +
                "  ○ 未封板  = 还在涨停价下面\r\n\r\n" +
                "封单额 = 买一量 × 100 × 买一价。\r\n" +
                "  买一是涨停价上排队的钱, 越大说明想买的人越多、封得越结实。\r\n\r\n" +
                "封成比 = 封单额 ÷ 成交额。\r\n" +
                "  同样 1 亿封单: 成交 20 亿的票上是薄的, 成交 2 亿的票上是厚的。\r\n" +
                "  经验上 >10% 算封得结实, <3% 算随时可能开板。\r\n\r\n" +
                "外盘/内盘 = 主动买 / 主动卖。外盘明显大于内盘 = 抢的人多。\r\n\r\n" +
                "封板结构 = 六条客观条件满足了其中几条（只报数, 不下结论）:\r\n" +
                "    ① 已封板  ② 封成比 ≥5%  ③ 大单净额 > 0\r\n" +
                "    ④ 外盘 > 内盘  ⑤ 成交额 ≥ 2亿  ⑥ 没炸过板\r\n" +
                "  6/6 = 结构完整 · 4~5 = 结构良好 · 2~3 = 结构一般 · 0~1 = 结构偏弱\r\n\r\n" +
                "★ 这一页只做实时数据呈现, 不判断该不该买。");

            // Each of these builders adds its own tab. Their call order sets where those pages
            // sit, until `ReorderTabs` runs.
            AddExplainTab();
            BuildWeakStrongTab();
            BuildMa108PickTab();
            BuildChanDipTab();
            BuildChanPickTab();
            BuildChanSelectTab();
            BuildStartupTab();
            BuildPtPickTab();
            // The per-row tooltips enabled below depend on each item carrying its own tooltip
            // text; the control-level `ToolTip` explains the columns.
            _lvTailHist = MakeList(_tabs, "N字股监控", new string[] { "B日", "代码", "名称", "结构分", "档位", "B日价", "当日收%", "次日高%", "按现规则", "入选理由" }, new int[] { 82, 76, 92, 56, 100, 64, 70, 120, 210, 400 });
            // 行上悬停显示各行自己的提示
            _lvTailHist.ShowItemToolTips = true;
            ToolTip ttH = new ToolTip();
            ttH.SetToolTip(_lvTailHist,
                "以前每天 14:50 判定出来的候选里, 【判定为可买】的那些。\r\n\r\n" +
                "默认只留【✔ 高分】的票 —— 加上【按现规则重判为高分】的\r\n" +
                "（老规则存成低分/中等、但用现在的评分表算是高分的, 也直接显示）。\r\n" +
                "当天盘中的待判定不显示；收盘后按现规则重判为高分的，会标成“高分（收盘重判）”显示。\r\n" +
                "观望(中等)、放弃(低分) 默认不显示；想连没通过的也一起看,\r\n" +
                "勾上面那个「显示全部」。\r\n\r\n" +
                "「B日」    = 判定那天（记录日期）\r\n" +
                "「B日价」  = 那天 14:50 判定时的价位（基准价）\r\n" +
                "「当日收%」= B日当天的收盘涨幅（较前一日收盘）\r\n" +
                "「次日高%」= 第二天盘中最高相对 B日收盘 —— 尾盘按收盘价买入的话,\r\n" +
                "            第二天最高能到几个点就是这一列。\r\n\r\n" +
                "「按现规则」 = 用【当前的评分表】把 B日 那天重算一遍:\r\n" +
                "  「✔ 现规则高分 92分」= 按现在的逻辑那天仍是可低吸档;\r\n" +
                "  「△ 中等 / ✘ 低分 · 原因」= 现在的逻辑看它不够格, 原因直接写在后面。\r\n\r\n" +
                "「当日收%/次日高%」在后台分批更新，旧版数据自动重新核对。\r\n" +
                "盘中数值标注「待定」，取得完整收盘数据后才固定保存；悬停可看核对时间。\r\n\r\n" +
                "当天 14:50 之前打开, 当天的记录还标着「待判定」—— 那不是没通过, 是还没判。\r\n\r\n" +
                "★ 措辞说明: 「可低吸」是 09-19 及以前的旧叫法, 09-20 起改叫「高分」——\r\n" +
                "  同一档, 只是名字换成了不带操作建议的写法。老的记录原样保留, 两个都认。\r\n\r\n" +
                "这一页只做历史统计, 不代表任何后续判断。");
            // 默认不显示待判定/没通过的老记录; 复选框放在标签页顶部 Dock.Top.
            _chkHistAll = new CheckBox();
            _chkHistAll.Text = "显示全部（含 待判定 / 观望·中等 / 放弃·低分）";
            _chkHistAll.Dock = DockStyle.Top;
            _chkHistAll.Height = 26;
            _chkHistAll.Padding = new Padding(6, 3, 0, 0);
            _chkHistAll.Checked = false;
            _chkHistAll.CheckedChanged += delegate(object s2, EventArgs e2) { OnHistFilterChanged(); };
            // The list's parent is expected to be the page `MakeList` created. Every addition to
            // that page is skipped when the cast yields null.
            TabPage pgHist = _lvTailHist.Parent as TabPage;
            // The checkbox and the summary label are both docked to the top. The label is added
            // later, so it docks above the checkbox, and the list sits below both.
            if (pgHist != null) pgHist.Controls.Add(_chkHistAll);

            // 历史监控顶部一行汇总
            _lblHistSum = new Label();
            _lblHistSum.Dock = DockStyle.Top;
            _lblHistSum.Height = 22;
            _lblHistSum.Padding = new Padding(6, 2, 0, 0);
            _lblHistSum.TextAlign = ContentAlignment.MiddleLeft;
            _lblHistSum.ForeColor = Color.FromArgb(90, 90, 95);
            _lblHistSum.BackColor = Color.FromArgb(252, 252, 250);
            _lblHistSum.Text = "正在读历史记录 ...";
            if (pgHist != null) pgHist.Controls.Add(_lblHistSum);
            // Each tab switch calls both `EnsureTailHist` and `EnsureCloudTab`, each inside its
            // own `try`, so a failure in one neither blocks the other nor reaches the tab control.
            // The "Ensure" naming suggests that each does its work only when needed.
            _tabs.SelectedIndexChanged += delegate(object s2, EventArgs e2) {
                try { EnsureTailHist(); } catch { }
                try { EnsureCloudTab(); } catch { }
            };

            // 末尾加「云端历史」tab —— 默认空, 选中时才请求.
            _lvCloud = MakeList(_tabs, "云端历史", new string[] {
                "模式", "得分", "代码", "名称", "竞价%", "当日收盘", "当日涨幅%", "当日最高%", "次日最高%", "首封", "题材", "理由"
            }, new int[] { 96, 48, 78, 92, 62, 76, 82, 88, 100, 70, 110, 380 });
            TabPage pgCloud = _lvCloud.Parent as TabPage;
            // 云端 tab 顶部状态行
            _lblCloudSt = new Label();
            _lblCloudSt.Dock = DockStyle.Top;
            _lblCloudSt.Height = 22;
            _lblCloudSt.Padding = new Padding(6, 2, 0, 0);
            _lblCloudSt.TextAlign = ContentAlignment.MiddleLeft;
            _lblCloudSt.ForeColor = Color.FromArgb(90, 90, 95);
            _lblCloudSt.BackColor = Color.FromArgb(252, 252, 250);
            _lblCloudSt.Text = "选择日期查看服务器机器人当天的判定结果（弱转强 · 1进2 · 2进3 · 今日精选）";
            if (pgCloud != null) pgCloud.Controls.Add(_lblCloudSt);

            // 云端 tab 顶部工具条: 模式 + 日期 + 刷新
            Panel cloudPanel = new Panel();
            cloudPanel.Dock = DockStyle.Top;
            cloudPanel.Height = 30;
            Label lblMode = new Label(); lblMode.Text = "模式："; lblMode.SetBounds(6, 6, 44, 20); lblMode.TextAlign = ContentAlignment.MiddleRight;
            cloudPanel.Controls.Add(lblMode);
            _cmbCloudMode = new ComboBox(); _cmbCloudMode.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbCloudMode.SetBounds(52, 3, 128, 24);
            foreach (string m in CloudModes) _cmbCloudMode.Items.Add(m);
            // The mode combo is filled from `CloudModes` and set to index 0 before its handler is
            // attached, so no request is made at build time. The date combo starts with no items
            // and no selection.
            _cmbCloudMode.SelectedIndex = 0;
            // A change to either the mode or the date goes to `OnCloudDateChanged`, and any
            // exception from it is discarded.
            _cmbCloudMode.SelectedIndexChanged += delegate(object s2, EventArgs e2) { try { OnCloudDateChanged(); } catch { } };
            cloudPanel.Controls.Add(_cmbCloudMode);

            Label lblDate = new Label(); lblDate.Text = "日期："; lblDate.SetBounds(190, 6, 40, 20); lblDate.TextAlign = ContentAlignment.MiddleRight;
            cloudPanel.Controls.Add(lblDate);
            _cmbCloudDate = new ComboBox(); _cmbCloudDate.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbCloudDate.SetBounds(232, 3, 120, 24);
            _cmbCloudDate.SelectedIndexChanged += delegate(object s2, EventArgs e2) { try { OnCloudDateChanged(); } catch { } };
            cloudPanel.Controls.Add(_cmbCloudDate);

            _btnCloudRef = new Button(); _btnCloudRef.Text = "刷新"; _btnCloudRef.SetBounds(360, 2, 64, 24);
            // Clearing `_cloudDatesLoaded` before calling `EnsureCloudTab` makes that call reload
            // the date list rather than reuse what is already loaded.
            _btnCloudRef.Click += delegate(object s2, EventArgs e2) { try { _cloudDatesLoaded = false; EnsureCloudTab(); } catch { } };
            cloudPanel.Controls.Add(_btnCloudRef);

            // 把工具条插到状态条上方 —— Dock.Top 后加入的会排在更前面
            if (pgCloud != null) pgCloud.Controls.Add(cloudPanel);

            // 云端历史表的说明
            ToolTip ttB = new ToolTip();
            ttB.SetToolTip(_lvCloud,
                "按日期查看选股记录。N字股优先使用本机同日选股存档，没有时读取云端存档。\r\n" +
                "N字股与监控页共用筛选；选择“全部”可查看观察记录。\r\n" +
                "「弱转强」「1进2」「2进3」「今日精选」读取服务器判定结果。\r\n" +
                "「竞价%」= 开盘相对昨收；「当日%」= 当日收盘相对昨收。\r\n" +
                "「次日高%」= 下一交易日最高价相对入选日收盘，后台重新核对；盘中结果标为待定。\r\n" +
                "断网时优先读已有缓存；暂无行情的单元格显示待核对或待重试。");

            // `top` is added after `_tabs`, so the top-docked bar takes the upper edge first and
            // the filling tab control gets the remaining area.
            this.Controls.Add(_tabs);
            this.Controls.Add(top);
            // `RemoveTabPageOf(_lvSu)` runs after `ReorderTabs`, so the reordering still sees that
            // page. `_lvSu` is not assigned in this method and must already be set by the time
            // this line runs.
            ReorderTabs();
            // 「涨停池」tab 是研究性表, 与日常选股无关, 移除.
            RemoveTabPageOf(_lvSu);
        }
    }
}
