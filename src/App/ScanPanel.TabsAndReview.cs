using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    /// <summary>
    /// 首页：两个智能选股 + 自选股。
    /// 全程只读行情数据，不做任何交易。
    /// </summary>
    public partial class ScanPanel : UserControl
    {
        private void ReorderTabs()
        {
            try
            {
                if (_tabs == null || _tabs.TabPages.Count == 0) return;
                // The null slot stands for the 竞价说明 page. It has no list control and is found by
                // title instead. Array position is the final tab position.
                Control[] order = new Control[] {
                    _lvLadder, _lvWs, _lvMa108, _chanSelect, _lvDip, _lvCp, _lvSu,
                    _lvPt, _mainList, _secondList, _lvPick, _lvZt, _lvTail, _lvTailHist, _lvCloud, null
                };
                // ★ 「竞价说明」标签：手写的讲解页，不是从选股池读来的表。
                //   它没有对应的列表控件，所以在顺序表里占一个 null 槽位，按标题去找。

                var pages = new List<TabPage>();
                for (int i = 0; i < _tabs.TabPages.Count; i++) pages.Add(_tabs.TabPages[i]);

                var desired = new List<TabPage>();
                for (int i = 0; i < order.Length; i++)
                {
                    TabPage tp = null;
                    if (order[i] != null) tp = FindPageByControl(pages, order[i]);
                    else                  tp = FindPageByTitle(pages, "竞价说明");
                    if (tp != null && !desired.Contains(tp)) desired.Add(tp);
                }
                // 把上面没覆盖到的标签页按原顺序补到最后
                    for (int i = 0; i < pages.Count; i++) if (!desired.Contains(pages[i])) desired.Add(pages[i]);

                // Every existing page is added to desired exactly once, so Clear below can never
                // lose a page. If the counts ever differ, the order is left as it was.
                if (desired.Count != pages.Count) return;
                _tabs.TabPages.Clear();
                for (int i = 0; i < desired.Count; i++) _tabs.TabPages.Add(desired[i]);
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.ReorderTabs", ex); }
        }

        private void RemoveTabPageOf(Control marker)
        {
            try
            {
                if (_tabs == null || marker == null) return;
                for (int i = 0; i < _tabs.TabPages.Count; i++)
                {
                    // Contains only checks direct children, so a marker nested inside another
                    // container on the page is not found. Only the first matching page is removed.
                    if (!_tabs.TabPages[i].Controls.Contains(marker)) continue;
                    TabPage tp = _tabs.TabPages[i];
                    _tabs.TabPages.Remove(tp);
                    return;
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.RemoveTabPageOf", ex); }
        }

        private static TabPage FindPageByControl(List<TabPage> pages, Control marker)
        {
            for (int i = 0; i < pages.Count; i++)
                if (pages[i].Controls.Contains(marker)) return pages[i];
            return null;
        }

        private static TabPage FindPageByTitle(List<TabPage> pages, string title)
        {
            for (int i = 0; i < pages.Count; i++)
                if (pages[i].Text != null && pages[i].Text.StartsWith(title)) return pages[i];
            return null;
        }

        // ------------------------------------------------------------
        // ★ 「竞价说明」页（2026-09-21）
        //   回答三个被推上来的问题：
        //     ◇ 竞价最佳到底是什么意思
        //     ◇ 选股分数怎么算出来的
        //     ◇ 为什么满屏都是 100
        // ------------------------------------------------------------
        private void AddExplainTab()
        {
            TabPage page = new TabPage("竞价说明");
            TextBox tb = new TextBox();
            tb.Multiline = true;
            tb.ReadOnly = true;
            tb.ScrollBars = ScrollBars.Both;
            // Wrapping is off so the column-style tables in the text stay on one line each; the
            // horizontal scrollbar covers long lines.
            tb.WordWrap = false;
            tb.Dock = DockStyle.Fill;
            tb.BackColor = Color.FromArgb(252, 252, 250);
            tb.ForeColor = Color.FromArgb(40, 40, 45);
            tb.Font = new Font("Microsoft YaHei UI", 9f);
            tb.BorderStyle = BorderStyle.None;
            tb.Text = ExplainText();
            page.Controls.Add(tb);
            // Added at the end; ReorderTabs later moves it into its slot by title.
            _tabs.TabPages.Add(page);
        }

        private static string ExplainText()
        {
            // This is fixed text; nothing here computes scores.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("竞价与得分 —— 怎么算出来的");
            sb.AppendLine("════════════════════════════════════════════════════════════");
            sb.AppendLine();

            sb.AppendLine("【一】竞价高开 分七档，加分最多的是 +2% ~ +6%");
            sb.AppendLine();
            sb.AppendLine("     竞价涨幅        加减分    界面上的标签");
            sb.AppendLine("     ────────────────────────────────────────────────");
            sb.AppendLine("     ≥ +9.5%          −6      竞价一字");
            sb.AppendLine("     +6% ~ +9.5%      −2      （偏高）");
            sb.AppendLine("     +2% ~ +6%       +18      （最佳）   ← 加分最多的一档");
            sb.AppendLine("     +0.5% ~ +2%     +10      竞价小高开");
            sb.AppendLine("     −1% ~ +0.5%      +2      竞价平开");
            sb.AppendLine("     −3% ~ −1%        −6      （分歧）");
            sb.AppendLine("     −6% ~ −3%       −16      （弱）");
            sb.AppendLine("     < −6%           −26      （资金出逃）");
            sb.AppendLine();
            sb.AppendLine("     ★「最佳」= 竞价这一项落在【加分最多】的那一档，");
            sb.AppendLine("        不是「这只票最好」，也不是「风险最低」。");
            sb.AppendLine("        它只管开盘位置合不合适这件事。");
            sb.AppendLine();
            sb.AppendLine("     为什么是 +2%~+6%：高开太多（接近一字板）说明便宜价抢不到了，");
            sb.AppendLine("     且容易冲高回落；低开说明资金不认。这是历史统计上的倾向，不是保证。");
            sb.AppendLine();
            sb.AppendLine("     另外两条会额外加分：");
            sb.AppendLine("       · 昨日早于 10:00 封板 + 今天高开≥2%  → +6  「早封+高开共振」");
            sb.AppendLine("       · 昨天是硬板（封单大/没开板）但今天低开 → +6  「昨硬板错杀?」");
            sb.AppendLine();
            sb.AppendLine();

            sb.AppendLine("【二】为什么满屏都是 100 分");
            sb.AppendLine();
            // Worked sum of the listed maxima: 30+25+15+15+15+10+12 = 122.
            sb.AppendLine("     得分由【七个维度】加起来，满分是 122 分：");
            sb.AppendLine();
            sb.AppendLine("       封板时间    最高 30    开盘秒板30 / 早盘26 / 上午20 / 午后13 / 尾盘5");
            sb.AppendLine("       封单强度    最高 25    极强25 / 强19 / 尚可12 / 偏弱6");
            sb.AppendLine("       开板次数    最高 15    未开板15 / 开1次9 / 开2次4");
            sb.AppendLine("       换手率      最高 15    5~15%健康15 / 15~25%给12 / 惜售给7 ...");
            sb.AppendLine("       流通市值    最高 15    30~150亿适中15 / 150~300亿10 ...");
            sb.AppendLine("       题材        最高 10");
            sb.AppendLine("       板块效应    最高 12    同题材≥4家涨停12 / ≥2家6");
            sb.AppendLine("       一字板              −10    难买入，扣分");
            sb.AppendLine();
            sb.AppendLine("     加起来能到 122，但显示时【封顶 100】。");
            sb.AppendLine("     所以只要前几项拿满，就会出现一大片并列的 100 分。");
            sb.AppendLine();
            sb.AppendLine("     ★ 2026-09-21 修了一个连带问题：");
            sb.AppendLine("       原来【排序】也比这个封顶后的 100 分 —— 于是竞价加的 +18");
            sb.AppendLine("       在 100 分的票上完全没体现，「竞价最佳」和「竞价偏高」并列。");
            sb.AppendLine("       现在界面上显示的分数仍然封顶 100（「结构分≥60」这类筛选");
            sb.AppendLine("       阈值不变），但【排序改用未封顶的原值】—— 竞价加分恢复作用。");
            sb.AppendLine("       所以你会看到：分数一样的两行，竞价好的排在前面，这是对的。");
            sb.AppendLine();
            sb.AppendLine();

            sb.AppendLine("【三】竞价力度 —— 只看竞价涨幅是不够的");
            sb.AppendLine();
            sb.AppendLine("     同样是高开 5%，竞价成交额 200 万 和 2 个亿 完全是两回事。");
            sb.AppendLine("     所以判断「竞价有没有力度」要看三个【比值】：");
            sb.AppendLine();
            sb.AppendLine("     ① 竞价额 ÷ 昨日成交额      —— 资金参与度");
            sb.AppendLine("          经验上：1%~3% 属正常，>5% 说明今天开盘的资金关注度明显高于平时");
            sb.AppendLine();
            sb.AppendLine("     ② 竞价额 ÷ 流通市值        —— 抢筹力度");
            sb.AppendLine("          经验上：>0.3% 算明显");
            sb.AppendLine();
            sb.AppendLine("     ③ 大单净额的增速           —— 是不是「正在进」");
            sb.AppendLine("          单笔大单没意义，要看大单是不是在【持续】流入");
            sb.AppendLine();
            sb.AppendLine("     ★ 为什么用比值而不是金额：");
            sb.AppendLine("       固定金额对大盘股是噪音、对小盘股是巨款，横向没法比。");
            sb.AppendLine("       用比值，小盘股和大盘股才能放在一张表里排。");
            sb.AppendLine();
            sb.AppendLine();

            sb.AppendLine("【四】多大金额算「大单」—— 按流通市值分档");
            sb.AppendLine();
            sb.AppendLine("     流通市值          算「大单」      算「特大单」");
            sb.AppendLine("     ────────────────────────────────────────────────");
            sb.AppendLine("     < 50 亿           50 万          200 万");
            sb.AppendLine("     50 ~ 100 亿       100 万         500 万");
            sb.AppendLine("     100 ~ 300 亿      200 万         1000 万");
            sb.AppendLine("     300 ~ 1000 亿     500 万         2000 万");
            sb.AppendLine("     > 1000 亿         1000 万        5000 万");
            sb.AppendLine();
            sb.AppendLine("     为什么要分档：固定 100 万对茅台（2万亿）是噪音，");
            sb.AppendLine("     对 20 亿的小盘股是巨款 —— 同一个数字含义完全不同。");
            sb.AppendLine();
            sb.AppendLine("     逐笔大单数据只有 A股 / ETF 有；期货、美股、指数取不到。");
            sb.AppendLine();
            sb.AppendLine();

            sb.AppendLine("【五】风险是另外三件事（跟「最佳」无关）");
            sb.AppendLine();
            sb.AppendLine("     勾上筛选条上的【只看安全票】，会剔除这三类：");
            sb.AppendLine("       · 竞价高开 ≥ 6%      追高了");
            sb.AppendLine("       · 换手率 > 15%       筹码太乱");
            sb.AppendLine("       · 开板次数 ≥ 2 次     封不住");
            sb.AppendLine();
            sb.AppendLine("     「选中理由」里带 ⚠ 的（如「⚠ 换手>15%」「⚠ 竞价高开>7%」）");
            sb.AppendLine("     命中的行会整行标红 —— 那也是在提示风险。");
            sb.AppendLine();
            sb.AppendLine();

            sb.AppendLine("────────────────────────────────────────────────────────────");
            sb.AppendLine("以上全部是【历史统计口径】的说明，只讲怎么算出来的，");
            sb.AppendLine("不构成任何买卖建议。决策与下单请自行判断。");
            return sb.ToString();
        }

        private List<string[]> CaptureRows(ListView lv)
        {
            return CaptureRows(lv, -1);
        }

        private List<string[]> CaptureRows(ListView lv, int skipCol)
        {
            List<string[]> rows = new List<string[]>();
            if (lv == null) return rows;
            foreach (ListViewItem it in lv.Items)
            {
                List<string> cells = new List<string>();
                for (int i = 0; i < it.SubItems.Count; i++)
                {
                    // The skipped column is left out, so every later cell moves one place left. -1
                    // keeps all columns.
                    if (i == skipCol) continue;
                    cells.Add(it.SubItems[i].Text);
                }
                rows.Add(cells.ToArray());
            }
            return rows;
        }

        private void FillRows(ListView lv, List<string[]> rows, Color fg)
        {
            FillRows(lv, rows, fg, false);
        }

        private void FillRows(ListView lv, List<string[]> rows, Color fg, bool keepKeyColors)
        {
            if (lv == null) return;
            lv.BeginUpdate();
            lv.Items.Clear();
            if (rows != null)
            {
                foreach (string[] cells in rows)
                {
                    if (cells.Length == 0) continue;
                    string[] row = cells;

                    if (object.ReferenceEquals(lv, _lvTail))
                    {
                        List<string> row2 = new List<string>(cells);
                        // Tail rows are padded to a fixed layout before the industry column goes
                        // in. A 15-cell row gets three blanks at 11–13 (18), then one at 17 (19),
                        // then industry at 4 (20). Rows of 15 to 19 cells all end at 20. Insert
                        // needs its index within the list, so a row must have at least 11 cells
                        // here.
                        if (cells.Length <= 15) { row2.Insert(11, ""); row2.Insert(12, ""); row2.Insert(13, ""); }
                        else if (cells.Length == 16) { row2.Insert(12, ""); row2.Insert(13, ""); }
                        else if (cells.Length == 17) { row2.Insert(13, ""); }
                        if (row2.Count == 18) row2.Insert(17, "");

                        // ★ 增加「所属行业」列
                        if (row2.Count == 19)
                        {
                            string code = row2[2] ?? "";
                            row2.Insert(4, IndustryMap.Text(code));
                        }

                        row = row2.ToArray();
                    }
                    if (object.ReferenceEquals(lv, _mainList) || object.ReferenceEquals(lv, _secondList))
                    {
                        // 历史记录的 1进2/2进3 是 12 列，实时表 13 列 —— 在第 11 格补一个空格。
                        if (cells.Length == 12)
                        {
                            List<string> row2 = new List<string>(cells);
                            row2.Insert(11, "");
                            row = row2.ToArray();
                        }
                        // 少于 12 列的旧档只记一次日志，按原样显示
                        if (cells.Length < 12 && !_histColWarned)
                        {
                            // This is set once per panel, so only the first short row is logged.
                            _histColWarned = true;
                            ErrLog.Note("ScanPanel.FillRows", new Exception("1进2/2进3 历史记录只有 " + cells.Length + " 列（期望 12 或 13 列），按原样显示不做补位"));
                        }
                    }

                    ListViewItem it = new ListViewItem(row[0]);
                    for (int c = 1; c < row.Length && c < lv.Columns.Count; c++) it.SubItems.Add(row[c]);
                    while (it.SubItems.Count < lv.Columns.Count) it.SubItems.Add("");
                    // Without this, the per-cell ForeColor, BackColor and Font set here and in
                    // RestyleHistoryRow are ignored and the item's own style wins.
                    it.UseItemStyleForSubItems = false;
                    for (int i = 0; i < it.SubItems.Count; i++) it.SubItems[i].ForeColor = fg;

                    int codeIdx = 2;                                 // 历史行里「代码」的位置
                    // 1进2/2进3 rows carry the code at index 1; all other lists have it at 2.
                    if (object.ReferenceEquals(lv, _mainList) || object.ReferenceEquals(lv, _secondList)) codeIdx = 1;          // 1进2/2进3 的代码在第 1 格
                    if (row.Length > codeIdx && !string.IsNullOrEmpty(row[codeIdx]))
                        it.Tag = row[codeIdx].Trim();
                    if (keepKeyColors) RestyleHistoryRow(it, row);
                    lv.Items.Add(it);
                }
            }
            lv.EndUpdate();
            // Clear and re-add lose the order, so the user's last column sort is applied again
            // after the update.
            ListSort.Reapply(lv);
        }

        // 历史行着色：得分、风险行、竞价涨幅、竞价力度
        private void RestyleHistoryRow(ListViewItem it, string[] cells)
        {
            try
            {
                // The subitem count equals the list's column count after padding, so this tells
                // the wider tail layout (score at 1, auction at 7, strength at 13) from the
                // narrower 1进2/2进3 layout (0, 3, 6).
                bool hasExtraName = it.SubItems.Count >= 15;
                int scoreIdx = hasExtraName ? 1 : 0;
                int auctIdx = hasExtraName ? 7 : 3;

                double s;
                // Bounds are checked against SubItems, but cells is the raw row. A raw row shorter
                // than the index throws, and the catch then skips the rest of this row's styling.
                if (scoreIdx < it.SubItems.Count && double.TryParse(cells[scoreIdx], out s))
                {
                    it.SubItems[scoreIdx].ForeColor = s >= 85 ? BuyColor : s >= 70 ? Color.FromArgb(200, 120, 0) : Color.DimGray;
                    it.SubItems[scoreIdx].Font = s >= 85 ? _fBoldHist : _fNormHist;
                }

                // 行尾「选中理由」带 ⚠ 的整行标红
                string tag = it.SubItems[it.SubItems.Count - 1].Text;
                if (tag != null && tag.IndexOf('⚠') >= 0)
                {
                    for (int c = 0; c < it.SubItems.Count; c++)
                    {
                        it.SubItems[c].BackColor = RiskBack;
                        // The first three columns keep their foreground color, so only the
                        // background marks them.
                        if (c >= 3) it.SubItems[c].ForeColor = RiskFore;
                    }
                }

                // 竞价涨幅这一格：高开 ≥2% 红、低开 < -1% 绿
                if (auctIdx < it.SubItems.Count)
                {
                    string auct = cells[auctIdx];
                    // Worked example: "+2.35%" becomes 2.35, which is at least 2, so it is shown
                    // in BuyColor. "-1.5%" is below -1, so SellColor. Values from -1 up to 2 stay
                    // black.
                    string num = auct.Replace("+", "").Replace("%", "").Trim();
                    double pct;
                    if (num.Length > 0 && double.TryParse(num, out pct))
                    {
                        it.SubItems[auctIdx].BackColor = AuctionBack;
                        it.SubItems[auctIdx].ForeColor = pct >= 2 ? BuyColor : pct < -1 ? SellColor : Color.Black;
                        it.SubItems[auctIdx].Font = _fBoldHist;
                    }
                }

                // 「竞价力度」这一格加粗着色
                int cpIdx = hasExtraName ? 13 : 6;
                if (cpIdx < it.SubItems.Count)
                {
                    string cp = it.SubItems[cpIdx].Text;
                    if (!string.IsNullOrEmpty(cp) && cp != "-" && cp != "—" && cp != "抓取中")
                    {
                        it.SubItems[cpIdx].Font = _fBoldHist;
                        // Any '-' in the text, not only a leading sign, counts as negative.
                        it.SubItems[cpIdx].ForeColor = cp.IndexOf('-') >= 0 ? SellColor : BuyColor;
                    }
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel", ex); }
        }

        private void RefreshDateList()
        {
            if (_cbDate == null) return;
            // This stays true while the items are rebuilt, so selection changes made here don't
            // trigger OnDatePicked. Setting index 0 below therefore doesn't call RestoreLive.
            _loadingDates = true;

            List<string> items = new List<string>();
            // ★ 回看下拉第一行固定「最新（实时）」：
            items.Add("最新（实时）");
            string todayStr = DateTime.Now.ToString("yyyy-MM-dd");

            // 今天由第一行「最新（实时）」代表，这里跳过
            foreach (string d in UnifiedTailDates())
                if (d != todayStr) items.Add(d);

            // If the list is unchanged, nothing is rebuilt. This keeps the user's current pick and
            // avoids a spurious selection change.
            if (items.Count == _cbDate.Items.Count)
            {
                bool same = true;
                for (int i = 0; i < items.Count; i++)
                {
                    if ((string)_cbDate.Items[i] != items[i]) { same = false; break; }
                }
                if (same) { _loadingDates = false; return; }
            }

            string cur = _cbDate.SelectedItem as string;
            _cbDate.BeginUpdate();
            _cbDate.Items.Clear();
            foreach (string s in items) _cbDate.Items.Add(s);
            _cbDate.EndUpdate();
            if (cur != null && _cbDate.Items.Contains(cur)) _cbDate.SelectedItem = cur;
            else _cbDate.SelectedIndex = 0;
            _loadingDates = false;
        }
        public void InitHistory()
        {
            // 先把历史记录里非交易日的行清掉，再刷新下拉框
            try
            {
                // This runs before RefreshDateList so dropped days never appear in the date
                // dropdown. A failed cleanup still lets the list load.
                int dropped = ScanHistory.DropNonTradingDays();
                if (dropped > 0)
                    ErrLog.Note("ScanPanel.InitHistory", new Exception("清掉 " + dropped + " 行非交易日的历史记录"));
            }
            catch { /* 清理失败不影响首页加载 */ }
            RefreshDateList();
        }

        private void OnDatePicked()
        {
            if (_loadingDates) return;
            if (_cbDate == null || _cbDate.SelectedIndex < 0) return;
            string ds = _cbDate.SelectedItem as string;
            if (string.IsNullOrEmpty(ds)) return;
            if (_cbDate.SelectedIndex == 0)
            {
                // 「最新（实时）」= 回到正常的实时显示。
                RestoreLive();
                return;
            }
            _reviewing = true;
            Color fg = Color.FromArgb(70, 80, 120);   // 历史行统一压灰
            List<string[]> c12 = ChanAlert.Scan.ScanHistory.LoadRows(ds, "1进2");
            List<string[]> c23 = ChanAlert.Scan.ScanHistory.LoadRows(ds, "2进3");
            bool isSynth;
            List<string[]> tailNow = UnifiedTailRows(ds, null, out isSynth);
            // The unranked rows are kept, while the tables and title counts use the ranked rows.
            // In mode 2, ranking can hide rows, so the counts may be lower than what was saved.
            _lastRev12 = c12;
            _lastRev23 = c23;
            _lastRevDay = ds;
            List<string[]> r12 = RankHistRows(c12);
            List<string[]> r23 = RankHistRows(c23);
            FillRows(_mainList, r12, fg, true);
            FillRows(_secondList, r23, fg, true);
            FillRows(_lvTail, tailNow, fg, true);

            RecomputeTailMa5ForDate(ds);
            // Titles are only set when enough tab pages exist, so a panel with fewer tabs does not
            // get a title written onto a missing page.
            if (_tabs != null && _tabs.TabPages.Count > 1) SetTabTitle(_mainList, "1进2候选 (" + r12.Count + ") [" + ds + "]" + (_pickSortMode == 2 ? " 只惜售" : ""));
            if (_tabs != null && _tabs.TabPages.Count > 2) SetTabTitle(_secondList, "2进3候选 (" + r23.Count + ") [" + ds + "]" + (_pickSortMode == 2 ? " 只惜售" : ""));
            if (_tabs != null && _tabs.TabPages.Count > 3) SetTabTitle(_lvTail, "N字股尾盘低吸 (" + tailNow.Count + ") [" + ds + "]");
            Post("回看 " + ds + " ：1进2 " + r12.Count + " 只 · 2进3 " + r23.Count + " 只 · 龙头 " + tailNow.Count + " 只（灰色显示 = 历史数据）。" + (_pickSortMode == 2 ? "★ 当前排序档位是【只看惜售】, 换手≥5% 的已藏起来。" : _pickSortMode == 1 ? "★ 当前排序档位是【惜售优先】, 换手小的排前面。" : "") + "★ 【现价】【今日%】是实时值(每3秒刷新)；其余列是选股时的历史快照。双击任意一行可以加入自选股。");
        }
        public void RestoreLive()
        {
            try
            {
                _reviewing = false;
                // 「最新（实时）」：先把内存里的实时数据摆出来。
                // 但如果今天根本没跑过选股，内存里是空的 —— 得先去读今天存好的那份历史记录；
                // 还没有就先摆个空表等着。
                bool hasLive = (_live12 != null && _live12.Count > 0) || (_live23 != null && _live23.Count > 0) || (_liveTail != null && _liveTail.Count > 0);
                if (!hasLive)
                {
                    string today = DateTime.Now.ToString("yyyy-MM-dd");
                    List<string[]> t12 = ChanAlert.Scan.ScanHistory.LoadRows(today, "1进2");
                    List<string[]> t23 = ChanAlert.Scan.ScanHistory.LoadRows(today, "2进3");
                    // Tail rows are stored under the key "龙头", not under the tab name.
                    List<string[]> tailRows = ChanAlert.Scan.ScanHistory.LoadRows(today, "龙头");
                    if (t12 != null && t12.Count > 0) _live12 = t12;
                    if (t23 != null && t23.Count > 0) _live23 = t23;
                    if (tailRows != null && tailRows.Count > 0) _liveTail = tailRows;
                    hasLive = (_live12 != null && _live12.Count > 0) || (_live23 != null && _live23.Count > 0) || (_liveTail != null && _liveTail.Count > 0);
                }

                FillRows(_mainList, _live12, Color.Black, true);
                FillRows(_secondList, _live23, Color.Black, true);
                FillRows(_lvTail, _liveTail, Color.Black, true);
                string pend = AuctionPending() ? " · 等9:25" : "";
                SetTabTitle(_mainList, "1进2候选 (" + (_live12 == null ? 0 : _live12.Count) + ")" + pend);
                SetTabTitle(_secondList, "2进3候选 (" + (_live23 == null ? 0 : _live23.Count) + ")" + pend);

                SetTabTitle(_lvTail, TailTabTitle(_tailWatch));
                if (_status != null)
                {
                    if (hasLive)
                        _status.Text = "已回到【最新（实时）】—— 表格是今天选出来的名单。★ 【现价】【今日%】跟着行情每 3 秒刷新。";
                    else
                        _status.Text = "已回到【最新（实时）】—— 今天还没跑选股，点【开始选股】出名单。";
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.RestoreLive", ex); }
        }
        // ---------------- 一张表一套外壳 ----------------
        private ListView MakeList(TabControl tabs, string title, string[] cols, int[] widths)
        {
            TabPage p = new TabPage(title)
            {
                BackColor = Color.White
            };
            ListView lv = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                MultiSelect = true,
                HideSelection = false
            };
            Ui.DoubleBuffer(lv);
            // widths must have at least as many entries as cols.
            for (int i = 0; i < cols.Length; i++) lv.Columns.Add(cols[i], widths[i]);
            // 点列头轻排（再点一次倒过来）
            ListSort.Attach(lv);

            // Each handler captures its own lv, so actions always apply to the list that was
            // clicked.
            lv.DoubleClick += (_, __) => OpenChart(lv);
            lv.MouseClick += (s, e) => { if (e.Button == MouseButtons.Right) ShowMenu(lv, e.Location); };
            p.Controls.Add(lv);
            tabs.TabPages.Add(p);
            return lv;
        }

        private static void LvSortByColumn(ListView lv, int col, bool asc)
        {
            ListSort.SortBy(lv, col, asc);
        }

        private void ShowMenu(ListView lv, Point loc)
        {
            // No menu is shown on an empty selection, so every action below has at least one
            // selected row.
            if (lv.SelectedItems.Count == 0) return;
            ContextMenuStrip m = new ContextMenuStrip();
            m.Items.Add("打开K线图", null, (_, __) => OpenChart(lv));
            m.Items.Add("个股体检（综合评分）", null, (_, __) => OpenCheckup(lv));
            m.Items.Add("把选中的加入自选股", null, (_, __) => AddSelectedToWatch(lv));
            m.Items.Add("★ 把本页 " + lv.Items.Count + " 只全部加入监控", null, (_, __) => AddAllToWatch());
            m.Items.Add("-");
            m.Items.Add("联通通达信（自动输入当前股票）", null, (_, __) => TdxJumpFromItem(lv));
            m.Items.Add("复制代码", null, (_, __) =>
            {
                var codes = new List<string>();
                foreach (ListViewItem it in lv.SelectedItems) codes.Add((string)it.Tag);
                // Rows with a null Tag become empty lines. Clipboard errors, for example when
                // another process holds the clipboard, are ignored.
                try { Clipboard.SetText(string.Join("\r\n", codes.ToArray())); } catch { }
            });
            m.Show(lv, loc);
        }

        private void OpenCheckup(ListView lv)
        {
            if (lv.SelectedItems.Count == 0) return;
            // Only the first selected row is checked.
            ListViewItem it = lv.SelectedItems[0];
            string code = it.Tag as string;
            if (string.IsNullOrEmpty(code)) return;

            // ★ 名称优先从【当前行】里拿，拿不到再退回 SubItems[3]
            string name = NameCellOf(lv, it);
            // The fallback assumes the name sits at subitem 3.
            if (string.IsNullOrEmpty(name) && it.SubItems.Count > 3) name = it.SubItems[3].Text;

            CheckupForm form = new CheckupForm(code, name, _cfg.Items, _cfg);
            form.Show(this);
        }

        private void AddSelectedToWatch(ListView lv)
        {
            if (lv.SelectedItems.Count == 0) return;
            int added = 0;
            List<string> dup = new List<string>();
            foreach (ListViewItem it in lv.SelectedItems)
            {
                string code = it.Tag as string;
                if (string.IsNullOrEmpty(code)) continue;
                bool exists = false;
                // Codes are compared by exact text. If the same code is selected twice, the first
                // copy is added and the second is reported as already present.
                foreach (WatchItem w in _cfg.Items) if (w.Code == code) { exists = true; break; }
                if (exists)
                {
                    string dn = ListSort.CellByHeader(lv, it, "名称");
                    if (string.IsNullOrEmpty(dn)) dn = code;
                    dup.Add(dn + "(" + code + ")");
                    continue;
                }
                Quote q = MarketData.GetQuote(code);
                WatchItem wi = new WatchItem();
                wi.Code = code;
                // The name comes from the live quote first, then from the row's name cell, and
                // finally falls back to the code.
                string qn = q != null && q.Valid ? q.Name : "";
                if (string.IsNullOrEmpty(qn)) qn = NameCellOf(lv, it);
                wi.Name = string.IsNullOrEmpty(qn) ? code : qn;
                _cfg.Items.Add(wi);
                added++;
            }
            // The config is saved and the monitor rebuilt only when something was added. The three
            // outcomes (added, all duplicates, no valid code) get separate messages.
            if (added > 0)
            {
                _cfg.Save();
                _mon.Rebuild();
                _mon.RefreshNow();
                string msg = string.Format("已加入自选股 {0} 只，切到【缠论监控】标签即可看到。", added) + (dup.Count > 0 ? "（其中 " + dup.Count + " 只本来就在里面，跳过了：" + string.Join("、", dup.ToArray()) + "）" : "");
                _status.Text = msg;
                // 同时推一条提示
                try { Post(msg); } catch { }
                MessageBox.Show(this, msg, "加入自选股", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (dup.Count > 0)
            {
                // ★ 不能和「0 只有效票」混成一档 —— 那种提示是「票本身就不行」，不是「已经有了」；
                string msg = "这 " + dup.Count + " 只【已经在缠论监控里】了，没有重复添加：\n\n  " + string.Join("\n  ", dup.ToArray()) + "\n\n★ 想看它们请直接切到【缠论监控】标签；要移出去那边删。";
                _status.Text = "选中的都已在缠论监控里了（" + dup.Count + " 只），没有新增。";
                try { Post(_status.Text); } catch { }
                MessageBox.Show(this, msg, "加入自选股", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _status.Text = "没有可加入的票（选中的行里没有有效代码）。";
            MessageBox.Show(this, _status.Text, "加入自选股", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
