using System;
using System.Collections.Generic;
using System.Drawing;
using System.Media;
using System.Text;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    public partial class ScanPanel : UserControl
    {
        // ============================================================
        // ------ 盘中低吸（ChanDipScan） ------
        // 上面"候选"表、下面"我的低吸跟踪"表。
        // 跟踪表：买入价 = 加入那一时刻的现价；止盈 = 买入价 × 1.12；盘中跌破止损线收盘自动移出。
        // ============================================================

        private bool HadDipWatch(string code)
        {
            if (_dipWatch == null || string.IsNullOrEmpty(code)) return false;
            // A null list or empty code counts as not tracked. The first code match decides.
            for (int i = 0; i < _dipWatch.Count; i++) if (_dipWatch[i].Code == code) return true;
            return false;
        }

        private ChanDipScan.WatchItem FindDipWatch(string code)
        {
            if (_dipWatch == null || string.IsNullOrEmpty(code)) return null;
            // Returns the first entry with this code, or null when the list or code is missing.
            for (int i = 0; i < _dipWatch.Count; i++) if (_dipWatch[i].Code == code) return _dipWatch[i];
            return null;
        }

        // 候选表 → 跟踪表：选中的票全部加入，按加入那刻的现价落表。
        private void AddDipTrackFromCandidate()
        {
            try
            {
                if (_lvDip == null) return;
                if (_lvDip.SelectedItems.Count == 0)
                {
                    PostDip("先在上面那张表里选一只（可多选），再点【加入跟踪】。"); return;
                }
                // Load before the duplicate check, for the same reason as in DipAutoTrack.
                if (_dipWatch == null) _dipWatch = ChanDipScan.LoadWatch();
                int added = 0, dup = 0; var sels = new List<string>();
                foreach (ListViewItem liSel in _lvDip.SelectedItems)
                {
                    string selCode = liSel.Tag as string;
                    if (string.IsNullOrEmpty(selCode)) continue;
                    // sels.Contains also catches the same code selected twice in one action, so it
                    // is added only once.
                    if (HadDipWatch(selCode) || sels.Contains(selCode)) { dup++; continue; }
                    sels.Add(selCode);
                }
                if (sels.Count == 0) { PostDip("选中的票都已在跟踪里了。"); return; }
                Dictionary<string, Quote> qmany = null;
                // A failed batch quote is only logged. Each stock then falls back to the price
                // stored on its candidate hit.
                try { qmany = MarketData.GetQuotes(sels); } catch (Exception eBatch) { ErrLog.Note("ScanPanel.AddDipTrack.batch", eBatch); }
                for (int i = 0; i < sels.Count; i++)
                {
                    string code = sels[i];
                    ChanDipScan.Hit h = FindDipHit(code);
                    double price = 0;
                    Quote q = null;
                    if (qmany != null && qmany.TryGetValue(code, out q) && q != null && q.Valid && q.Price > 0)
                        price = q.Price;
                    else if (h != null) price = h.Price;
                    // With no positive price from either source, the stock is skipped silently. It
                    // is counted neither as added nor as a duplicate.
                    if (price <= 0) continue;
                    ChanDipScan.WatchItem w = new ChanDipScan.WatchItem();
                    w.Code = code; w.Name = h != null ? h.Name : code;
                    w.BuyPrice = Math.Round(price, 2);              // 候选表没有买入价，当场按现价落表
                    // The buy date is the local calendar day and matches the yyyy-MM-dd keys used
                    // elsewhere.
                    w.BuyDate = DateTime.Now.ToString("yyyy-MM-dd");
                    w.Support = h != null ? h.Support : 0;
                    w.StopPrice = h != null ? h.StopPrice : 0;
                    // For example, a price of 10.00 gives a target of 11.20, rounded to 2
                    // decimals.
                    w.Target = Math.Round(price * 1.12, 2);           // 止盈 = 买入价 × 1.12
                    w.DipPrice = ChanDipScan.BuyPriceOf(w.Support, price);
                    _dipWatch.Add(w);
                    added++;
                }
                ChanDipScan.SaveWatch(_dipWatch);
                FillDipHold();
                PostDip("已加入跟踪 " + added + " 只" + (dup > 0 ? "（" + dup + " 只已在跟踪里，跳过）" : "") + "。止损 = 中枢支撑×0.98，止盈 = 买入价×1.12。");
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.AddDipTrackFromCandidate", ex); }
        }

        // 选中跟踪表里点 → 移出跟踪。
        private void DropDipTrack()
        {
            try
            {
                if (_lvDipHold == null || _dipWatch == null) return;
                if (_lvDipHold.SelectedItems.Count == 0)
                {
                    PostDip("先在【我的低吸跟踪】那张表里选一只，再点【移出跟踪】。"); return;
                }
                int removed = 0;
                foreach (ListViewItem it in _lvDipHold.SelectedItems)
                {
                    string code = it.Tag as string; if (string.IsNullOrEmpty(code)) continue;
                    // Every entry with this code is removed, and removed counts each one.
                    for (int i = _dipWatch.Count - 1; i >= 0; i--) if (_dipWatch[i].Code == code) { _dipWatch.RemoveAt(i); removed++; }
                }
                ChanDipScan.SaveWatch(_dipWatch);
                FillDipHold();
                PostDip("已移出跟踪 " + removed + " 只。");
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.DropDipTrack", ex); }
        }

        // 行情一来就刷新两张表上的"现价/涨跌幅/… /状态"，最后做收盘止损结算。
        private void UpdateDipLive(Dictionary<string, Quote> qs)
        {
            if (qs == null) return;
            try
            {
                // Cells are refreshed only while no history day is shown. Otherwise a live tick
                // would overwrite the read-only snapshot with today's prices.
                if (_dipHistDay == "" && _lvDip != null && _lvDip.Items.Count > 0)
                {
                    _lvDip.BeginUpdate();
                    try
                    {
                        for (int i = 0; i < _lvDip.Items.Count; i++)
                        {
                            ListViewItem it = _lvDip.Items[i];
                            string code = it.Tag as string;
                            Quote q;
                            if (string.IsNullOrEmpty(code) || !qs.TryGetValue(code, out q) || q == null || !q.Valid || q.Price <= 0) continue;
                            // Rows with fewer than 14 cells are left untouched. Cell 14 (score) is
                            // written only when a 15th cell exists.
                            if (it.SubItems.Count < 14) continue;
                            Ui.SetText(it.SubItems[4], q.Price.ToString("F2"));
                            Ui.SetText(it.SubItems[5], q.ChangePct.ToString("F2"));
                            Color pc = q.ChangePct > 0 ? BuyColor : (q.ChangePct < 0 ? SellColor : Color.DimGray);
                            Ui.SetFore(it.SubItems[4], pc); Ui.SetFore(it.SubItems[5], pc);
                            ChanDipScan.Hit h = FindDipHit(code);
                            if (h != null && h.Support > 0)
                            {
                                // This is the percentage distance above support. For example,
                                // price 10.30 with support 10.00 gives 3.0.
                                double dist = (q.Price - h.Support) / h.Support * 100.0;
                                Ui.SetText(it.SubItems[6], dist.ToString("0.0"));
                                // The dip price is recomputed from support and the live price on
                                // every tick and written back onto the hit.
                                h.DipPrice = ChanDipScan.BuyPriceOf(h.Support, q.Price);
                                Ui.SetText(it.SubItems[3], h.DipPrice.ToString("0.00"));
                                Ui.SetText(it.SubItems[2], DipStateText(h, q.Price));
                                DipPaintState(it, h, q.Price);
                                if (it.SubItems.Count >= 15)
                                    Ui.SetText(it.SubItems[14], h.Score > 0 ? h.Score.ToString("0.00") : "-");
                            }
                        }
                    }
                    finally { _lvDip.EndUpdate(); ListSort.LiveTouch(_lvDip); }
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.UpdateDipLive.候选", ex); }

            try
            {
                if (_lvDipHold != null && _dipWatch != null && _lvDipHold.Items.Count > 0)
                {
                    DateTime today = DateTime.Today;
                    _lvDipHold.BeginUpdate();
                    try
                    {
                        for (int i = 0; i < _lvDipHold.Items.Count; i++)
                        {
                            ListViewItem it = _lvDipHold.Items[i];
                            string code = it.Tag as string;
                            if (string.IsNullOrEmpty(code)) continue;
                            ChanDipScan.WatchItem w = FindDipWatch(code);
                            if (w == null) continue;
                            Quote q;
                            if (!qs.TryGetValue(code, out q) || q == null || !q.Valid || q.Price <= 0) continue;
                            if (it.SubItems.Count < 12) continue;
                            double prof;
                            string st = ChanDipScan.EvalSell(w, q.Price, out prof);
                            // The dip price saved when the stock was tracked is used when
                            // positive. Otherwise it is derived from the support and the live
                            // price.
                            double buy = w.DipPrice > 0 ? w.DipPrice : ChanDipScan.BuyPriceOf(w.Support, q.Price);
                            bool dipZone = ChanDipScan.InDipZone(w.Support, buy, q.Price);
                            // A take-profit, stop-loss or breakdown status wins over the dip zone.
                            // A stopped-out stock is never relabelled "可低吸" and never prompts.
                            bool stopReal = st.IndexOf("止盈") >= 0 || st.IndexOf("止损") >= 0 || st.IndexOf("破位") >= 0;
                            if (dipZone && !stopReal)
                            {
                                st = "✔ 可低吸 @" + buy.ToString("0.00");
                                DipPromptOnce(w, q.Price, buy);
                            }
                            Ui.SetText(it.SubItems[4], q.Price.ToString("F2"));
                            Ui.SetText(it.SubItems[5], q.ChangePct.ToString("F2"));
                            // prof is a fraction, for example 0.035 shown as "3.50".
                            Ui.SetText(it.SubItems[6], (prof * 100).ToString("0.00"));
                            Ui.SetText(it.SubItems[10], ChanDipScan.HoldDays(w, today).ToString());
                            Ui.SetText(it.SubItems[11], st);
                            Color pc = q.ChangePct > 0 ? BuyColor : (q.ChangePct < 0 ? SellColor : Color.DimGray);
                            Ui.SetFore(it.SubItems[4], pc); Ui.SetFore(it.SubItems[5], pc);
                            Ui.SetFore(it.SubItems[6], prof > 0 ? BuyColor : (prof < 0 ? SellColor : Color.DimGray));
                            if (st.IndexOf("止盈") >= 0) Ui.SetFore(it.SubItems[11], BuyColor);
                            else if (st.IndexOf("止损") >= 0 || st.IndexOf("破位") >= 0) Ui.SetFore(it.SubItems[11], SellColor);
                            else if (st.IndexOf("可低吸") >= 0) Ui.SetFore(it.SubItems[11], Color.FromArgb(190, 20, 20));
                        }
                    }
                    finally { _lvDipHold.EndUpdate(); ListSort.LiveTouch(_lvDipHold); }
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.UpdateDipLive.跟踪", ex); }
            // This sits outside both try blocks, so it runs every tick even if refreshing either
            // table failed. It does nothing until ChanDipScan.AfterClose is true.
            DipSettleStopOut(qs);
        }

        // 收盘后把现价已经跌破止损线的票从跟踪表里移走，记入出局流水；汇总弹窗当天只弹一次。
        // qs 是本轮行情；没拿到行情就跳过（不凭空出局）。
        private void DipSettleStopOut(Dictionary<string, Quote> qs)
        {
            try
            {
                if (_dipWatch == null || _dipWatch.Count == 0) return;
                if (qs == null || qs.Count == 0) return;
                DateTime n = DateTime.Now;
                if (!ChanDipScan.AfterClose(n)) return;
                string ds = n.ToString("yyyy-MM-dd");
                // On a new day the per-day stop-out set is emptied, so yesterday's exits can be
                // auto-tracked again.
                if (_dipStopOutDay != ds) { _dipStopOutDay = ds; _dipStopOutToday.Clear(); }

                var outs = new List<ChanDipScan.StopOutRow>();
                // Walk backwards so RemoveAt(i) does not shift items that are still to be checked.
                // Because of this, outs lists stocks in reverse watch order.
                for (int i = _dipWatch.Count - 1; i >= 0; i--)
                {
                    ChanDipScan.WatchItem w = _dipWatch[i];
                    if (w == null || string.IsNullOrEmpty(w.Code)) continue;
                    Quote q = null;
                    // A stock with no valid positive quote this round is kept. A stop-out is never
                    // decided without a price.
                    if (!qs.TryGetValue(w.Code, out q) || q == null || !q.Valid || q.Price <= 0) continue;
                    double prof;
                    string st = ChanDipScan.EvalSell(w, q.Price, out prof);
                    if (!ChanDipScan.IsStopOut(st)) continue;

                    ChanDipScan.StopOutRow row = new ChanDipScan.StopOutRow();
                    row.Code = w.Code; row.Name = w.Name;
                    row.BuyDate = w.BuyDate;
                    row.OutDate = ds;
                    row.State = st;
                    row.BuyPrice = w.BuyPrice; row.StopPrice = w.StopPrice;
                    row.OutPrice = q.Price; row.ProfitPct = prof;
                    row.HoldDays = ChanDipScan.HoldDays(w, n.Date);
                    outs.Add(row);
                    // Recording the code here makes DipAutoTrack skip it for the rest of the day,
                    // even if a later scan hits it again.
                    _dipStopOutToday[w.Code] = 1;
                    _dipWatch.RemoveAt(i);
                }
                if (outs.Count == 0) return;

                // The stop-out log is written before the trimmed watch list is saved. Both writes
                // happen only when at least one stock went out.
                ChanDipScan.SaveStopOut(outs);
                ChanDipScan.SaveWatch(_dipWatch);
                FillDipHold();

                StringBuilder sb = new StringBuilder();
                sb.Append("收盘结算：").Append(outs.Count).Append(" 只已经跌破止损线，已自动移出【我的低吸跟踪】：\r\n\r\n");
                // At most 12 stocks are listed in the popup. The total count is added below when
                // there are more.
                for (int i = 0; i < outs.Count && i < 12; i++)
                {
                    ChanDipScan.StopOutRow r = outs[i];
                    sb.Append("  ").Append(PureCodeOf(r.Code)).Append("  ").Append(r.Name)
                      .Append("   记录 ").Append(r.BuyDate)
                      .Append("   买入 ").Append(r.BuyPrice.ToString("0.00"))
                      .Append("   收盘 ").Append(r.OutPrice.ToString("0.00"))
                      .Append("   浮动 ").Append((r.ProfitPct * 100).ToString("0.00")).Append('%')
                      .Append("   持有 ").Append(r.HoldDays).Append(" 天")
                      .Append("\r\n");
                }
                if (outs.Count > 12) sb.Append("  …… 共 ").Append(outs.Count).Append(" 只\r\n");
                sb.Append("\r\n这些票以后不再出现在这一页；出局流水留在这份文件里：\r\n")
                  .Append(ChanDipScan.GetStopOutPath());
                PostDip("收盘结算：" + outs.Count + " 只止损出局，已移出跟踪（流水见 dip_stopped.tsv）。");
                // The status line is posted on every settling round that removes stocks. The
                // message box appears only on the first such round of the day.
                if (_dipStopOutMsgDay != ds)
                {
                    _dipStopOutMsgDay = ds;
                    try { MessageBox.Show(this, sb.ToString(), "PT缠论低吸 · 收盘止损结算", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                    catch { }
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.DipSettleStopOut", ex); }
        }

        // 可低吸首次出现 → 提示 + 响铃（同一天同一只只报一次）。
        private void DipPromptOnce(ChanDipScan.WatchItem w, double price, double dip)
        {
            try
            {
                if (w == null || string.IsNullOrEmpty(w.Code)) return;
                string ds = DateTime.Now.ToString("yyyy-MM-dd");
                if (_dipPromptDay != ds) { _dipPromptDay = ds; _dipPrompted.Clear(); }
                // Dedupe is per code per calendar day. A stock that re-enters the dip zone later
                // the same day stays silent.
                if (_dipPrompted.ContainsKey(w.Code)) return;
                _dipPrompted[w.Code] = 1;
                PostDip("★ 可低吸 → " + PureCodeOf(w.Code) + " " + w.Name
                    + "   现价 " + price.ToString("0.00") + " ≤ 低吸价 " + dip.ToString("0.00")
                    + "   止损 " + (w.StopPrice > 0 ? w.StopPrice.ToString("0.00") : "-")
                    + "   止盈 " + (w.Target > 0 ? w.Target.ToString("0.00") : "-") + "   （同一天同一只只报一次）");
                // The sound plays only when the config enables AlertSound. A playback failure is
                // swallowed so the prompt still counts as given.
                try { if (_cfg != null && _cfg.AlertSound) SystemSounds.Asterisk.Play(); } catch { }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.DipPromptOnce", ex); }
        }

        // 盘中低吸出来"可低吸"的票 → 自动放进跟踪表。
        //  · 只收 Ok 的；已在跟踪表的、当天已止损出局的跳过。
        //  · 买入价 = 现价；止损 = 命中的止损价；止盈 = 命中的止盈价（没有就按买入价 × 1.12）；买入日 = 今天。
        private void DipAutoTrack(List<ChanDipScan.Hit> hits)
        {
            try
            {
                if (hits == null || hits.Count == 0) return;
                // The list is loaded before HadDipWatch runs. On a null list that check returns
                // false and every hit would look new.
                if (_dipWatch == null) _dipWatch = ChanDipScan.LoadWatch();
                var adds = new List<ChanDipScan.Hit>();
                for (int i = 0; i < hits.Count; i++)
                {
                    ChanDipScan.Hit h = hits[i];
                    if (h == null || !h.Ok) continue;
                    if (HadDipWatch(h.Code)) continue;
                    if (_dipStopOutToday.ContainsKey(h.Code)) continue;
                    adds.Add(h);
                }
                if (adds.Count == 0) return;
                string ds = DateTime.Now.ToString("yyyy-MM-dd");
                for (int i = 0; i < adds.Count; i++)
                {
                    ChanDipScan.Hit h = adds[i];
                    ChanDipScan.WatchItem w = new ChanDipScan.WatchItem();
                    w.Code = h.Code; w.Name = h.Name;
                    // Auto-tracked stocks take the scan-time hit price as the buy price. Manual
                    // adds use a fresh quote instead.
                    double buy = h.Price;
                    w.BuyPrice = Math.Round(buy, 2);
                    w.BuyDate = ds;
                    w.Support = h.Support;
                    w.StopPrice = h.StopPrice;
                    // The hit's own target is preferred. The fallback is buy × 1.12, for example
                    // 10.00 → 11.20.
                    w.Target = h.TargetPrice > 0 ? h.TargetPrice : Math.Round(buy * 1.12, 2);
                    w.DipPrice = h.DipPrice > 0 ? h.DipPrice : ChanDipScan.BuyPriceOf(h.Support, h.Price);
                    _dipWatch.Add(w);
                }
                ChanDipScan.SaveWatch(_dipWatch);
                FillDipHold();
                PostDip("已自动把 " + adds.Count + " 只【可低吸】的票放进跟踪表 —— 跌到各自的低吸价就会实时提示。不想跟的选中它点【移出跟踪】。");
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.DipAutoTrack", ex); }
        }

        private void SaveDipHistory(List<ChanDipScan.Hit> hits)
        {
            try
            {
                if (hits == null || hits.Count == 0) return;
                string key = DateTime.Now.ToString("yyyy-MM-dd");
                // The first non-empty scan of the day is the one archived. Later scans that day
                // never overwrite it.
                if (ScanHistory.HasRows(key, DipHistKind)) return;
                List<string[]> rows = ChanDipScan.HitsToRows(hits);
                // Nothing is stored when the conversion yields no rows.
                if (rows.Count == 0) return;
                ScanHistory.SaveRows(key, DipHistKind, rows);
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.SaveDipHistory", ex); }
        }

        // 把候选表填到指定行集（历史回看用）。
        private void FillChanDipFromRows(List<string[]> rows)
        {
            if (_lvDip == null) return;
            try
            {
                _lvDip.BeginUpdate(); _lvDip.Items.Clear();
                if (rows != null)
                {
                    int ci2 = _lvDip.Columns.Count;
                    for (int i = 0; i < rows.Count; i++)
                    {
                        string[] r = rows[i]; if (r == null || r.Length == 0) continue;
                        ListViewItem it = new ListViewItem(r[0]);
                        // 末列是 tag，不进表格：单独挑出来设 Tag；列数不够的补空。
                        for (int c = r.Length - 1, j = 1; j < c; j++) it.SubItems.Add(r[j]);
                        while (it.SubItems.Count < ci2) it.SubItems.Add("");
                        it.SubItems[0].ForeColor = Color.FromArgb(150, 150, 158);
                        // A single-cell row gets no Tag, because its only cell is already the item
                        // text.
                        if (r.Length >= 2 && !string.IsNullOrEmpty(r[r.Length - 1])) it.Tag = r[r.Length - 1];
                        // 状态着色
                        if (it.SubItems.Count > 2)
                        {
                            string st2 = it.SubItems[2].Text;
                            if (st2.IndexOf("可买") >= 0 || st2.IndexOf("可低吸") >= 0) Ui.SetFore(it.SubItems[2], BuyColor);
                            else if (st2.IndexOf("跌破") >= 0) Ui.SetFore(it.SubItems[2], SellColor);
                        }
                        _lvDip.Items.Add(it);
                    }
                }
                _lvDip.EndUpdate(); ListSort.Reapply(_lvDip);
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.FillChanDipFromRows", ex); }
        }

        // 【历史回看】：列出已有存档的那些天 → 选一天 → 把那天的低吸候选显示出来。
        private void DipHistoryDialog()
        {
            try
            {
                List<string> dates = ScanHistory.Dates();
                List<string> have = new List<string>();
                for (int i = 0; i < dates.Count; i++)
                {
                    // A date whose archive check throws is left out of the list instead of
                    // aborting the dialog.
                    try { if (ScanHistory.HasRows(dates[i], DipHistKind)) have.Add(dates[i]); }
                    catch { }
                }
                if (have.Count == 0)
                {
                    MessageBox.Show(this,
                        "还没有 PT缠论盘中低吸 的历史存档。\n\n程序会在每次【扫描低吸】出结果之后自动存档（空结果不存）。\n攒几天之后再来看就有东西了。",
                        "PT缠论盘中低吸 · 历史回看", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                using (Form f = new Form())
                {
                    f.Text = "PT缠论盘中低吸 · 历史回看";
                    f.FormBorderStyle = FormBorderStyle.FixedDialog;
                    f.StartPosition = FormStartPosition.CenterParent;
                    f.MinimizeBox = false; f.MaximizeBox = false;
                    f.ClientSize = new Size(360, 320);
                    f.Font = this.Font;

                    Label lb = new Label();
                    lb.Left = 12; lb.Top = 10; lb.Width = 336; lb.Height = 34;
                    lb.Text = "选一个日期，看那天 PT缠论盘中低吸 扫出来的票：\n（回看是只读的，点【回到最新】回到今天）";
                    f.Controls.Add(lb);

                    ListBox lst = new ListBox();
                    lst.Left = 12; lst.Top = 48; lst.Width = 336; lst.Height = 222;
                    for (int i = 0; i < have.Count; i++)
                    {
                        int cnt = 0, ok = 0;
                        try
                        {
                            List<string[]> body = ScanHistory.LoadRows(have[i], DipHistKind);
                            if (body != null) { cnt = body.Count; for (int j = 0; j < body.Count; j++) if (body[j] != null && body[j].Length > 2 && body[j][2].IndexOf("可低吸") >= 0) ok++; }
                        }
                        catch { }
                        lst.Items.Add(have[i] + "    " + cnt + " 条（可低吸 " + ok + "）");
                    }
                    // Index 0 always exists here, because an empty list returned earlier.
                    lst.SelectedIndex = 0;
                    f.Controls.Add(lst);

                    Button ok0 = new Button();
                    ok0.Text = "回看"; ok0.Left = 190; ok0.Top = 280; ok0.Width = 76; ok0.DialogResult = DialogResult.OK;
                    f.Controls.Add(ok0);
                    Button no = new Button();
                    no.Text = "取消"; no.Left = 272; no.Top = 280; no.Width = 76; no.DialogResult = DialogResult.Cancel;
                    f.Controls.Add(no);
                    f.AcceptButton = ok0; f.CancelButton = no;

                    Button exp = new Button();
                    exp.Text = "导出历史"; exp.Left = 12; exp.Top = 280; exp.Width = 84;
                    // This button has no DialogResult, so exporting leaves the dialog open.
                    exp.Click += delegate { ExportHistory(); };
                    f.Controls.Add(exp);

                    if (f.ShowDialog(this) == DialogResult.OK && lst.SelectedIndex >= 0)
                    {
                        string txt = lst.Items[lst.SelectedIndex].ToString();
                        // Each entry starts with the 10-character yyyy-MM-dd key, with counts
                        // after it. Only that prefix is passed on.
                        if (txt.Length >= 10) DipShowHistory(txt.Substring(0, 10));
                    }
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.DipHistoryDialog", ex); }
        }

        // 把某一天的存档显示在候选表上（只读快照：价格/当前状态不会自动刷新）。
        private void DipShowHistory(string day)
        {
            try
            {
                if (string.IsNullOrEmpty(day)) return;
                List<string[]> rows = ScanHistory.LoadRows(day, DipHistKind);
                if (rows == null || rows.Count == 0)
                {
                    MessageBox.Show(this, day + " 那天没有记录。", "历史回看", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Set the history day before filling. From then on, UpdateDipLive leaves the
                // candidate table alone until DipShowLatest clears it.
                _dipHistDay = day;
                FillChanDipFromRows(rows);
                // The "back to latest" button is enabled only while a snapshot is shown, and
                // DipShowLatest disables it again.
                if (_btnDipLive != null) _btnDipLive.Enabled = true;
                int ok = 0;
                for (int i = 0; i < rows.Count; i++) if (rows[i] != null && rows[i].Length > 2 && rows[i][2].IndexOf("可低吸") >= 0) ok++;
                PostDip("正在回看 " + day + " 的存档：候选 " + rows.Count + " 条（可低吸 " + ok + " 条）。这是【只读快照】，价格不随行情动 —— 点【回到最新】看今天。");
                if (_lblDipStatus != null) _lblDipStatus.ForeColor = Color.FromArgb(150, 70, 20);
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.DipShowHistory", ex); }
        }

        // 回到最新：历史回看状态下，把候选表切回当前扫描结果。
        private void DipShowLatest()
        {
            try
            {
                // Clearing the history day first re-enables live refresh of the candidate table on
                // the next quote tick.
                _dipHistDay = "";
                if (_btnDipLive != null) _btnDipLive.Enabled = false;
                if (_dipAll != null && _dipAll.Count > 0) { FillChanDip(_dipAll); PostDip("回到最新：今天扫出来的 " + _dipAll.Count + " 只（价格在实时刷新）。"); }
                else
                {
                    List<ChanDipScan.Hit> disk = null;
                    // A failed load from disk is treated the same as having no saved scan today.
                    try { disk = ChanDipScan.LoadDay(DateTime.Today); }
                    catch { }
                    if (disk != null && disk.Count > 0)
                    {
                        _dipAll = disk;
                        FillChanDip(disk);
                        PostDip("回到最新：载入今天已存盘的 " + disk.Count + " 只。");
                    }
                    else
                    {
                        _lvDip.Items.Clear();
                        PostDip("回到最新：今天还没扫过 —— 点【扫描低吸】。");
                    }
                }
                if (_lblDipStatus != null) _lblDipStatus.ForeColor = Color.FromArgb(90, 90, 95);
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.DipShowLatest", ex); }
        }

        // ================================================================
        // ------ 弱转强 ------
        // ================================================================

        // 涨停概率按高开幅度分档（写死）
        //   · 高开 0~2%  → 涨停率 -  ；高开 2~3% → 17.9% ；3~5% → 34.4% ；5~7% → 64.9% ；≥7% → 92.6%
        private static double EstLimitUpRate(double gapPct)
        {
            // Lower bounds are inclusive. For example, a gap of exactly 3.0 gives 34.4, and
            // anything below 2.0 gives 0, which WsToRows shows as "-".
            if (gapPct < 2.0) return 0;
            if (gapPct < 3.0) return 17.9;
            if (gapPct < 5.0) return 34.4;
            if (gapPct < 7.0) return 64.9;
            return 92.6;
        }

        private static Color EstRateColor(double gapPct)
        {
            // These colour bands use the same 3/5/7 thresholds as the rate table. Gaps below 3
            // share the grey.
            if (gapPct >= 7.0) return Color.FromArgb(190, 20, 20);
            if (gapPct >= 5.0) return Color.FromArgb(210, 60, 20);
            if (gapPct >= 3.0) return Color.FromArgb(150, 110, 0);
            return Color.FromArgb(120, 120, 125);
        }

        // 扫完出的命中 → 历史行集（保存用）
        private static List<string[]> WsToRows(List<WeakStrongScan.Hit> hits)
        {
            List<string[]> rows = new List<string[]>();
            if (hits == null) return rows;
            for (int i = 0; i < hits.Count; i++)
            {
                WeakStrongScan.Hit h = hits[i];
                if (h == null) continue;
                double rate = EstLimitUpRate(h.GapPct);
                // The cell order here is the stored history layout. A row is written this way and
                // read back by position.
                rows.Add(new string[] {
                    h.Kind ?? "",
                    h.Code ?? "", h.Name ?? "",
                    h.Open.ToString("F2"),
                    (h.GapPct >= 0 ? "+" : "") + h.GapPct.ToString("F2"),
                    (rate > 0 ? rate.ToString("F0") + "%" : "-"),
                    h.Price.ToString("F2"),
                    (h.TodayPct >= 0 ? "+" : "") + h.TodayPct.ToString("F2"),
                    (h.YClosePct >= 0 ? "+" : "") + h.YClosePct.ToString("F2"),
                    (h.YHighPct >= 0 ? "+" : "") + h.YHighPct.ToString("F2"),
                    h.WeakReason ?? "",
                    h.Boards > 0 ? h.Boards.ToString() + "板" : "-",
                    h.Act10 + "板",
                    (h.Tip ?? "").Replace("\r\n", "  ")
                });
            }
            return rows;
        }

        // 扫完弱转强结果当天存一份（同一天第二次扫不覆盖）。
        private void SaveWsHistory(List<WeakStrongScan.Hit> hits)
        {
            // An empty scan is not archived.
            if (hits == null || hits.Count == 0) return;
            string key = DateTime.Now.ToString("yyyy-MM-dd");
            // The same-day rule as SaveDipHistory applies: only the first save of a day is kept.
            // There is no try here, so exceptions reach the caller.
            if (ScanHistory.HasRows(key, "WS")) return;
            List<string[]> rows = WsToRows(hits);
            if (rows.Count == 0) return;
            ScanHistory.SaveRows(key, "WS", rows);
            PostWs("已存档 " + key + " 的弱转强结果 " + rows.Count + " 条（点【历史回看】可查）");
        }
    }
}
