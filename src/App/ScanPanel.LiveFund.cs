using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    public partial class ScanPanel : UserControl
    {
        void RefreshLiveFund()
        {
            if (!Visible) return;
            // Skip while a scan or an earlier fetch is running; only one fetch may be in flight at
            // a time.
            if (_fundBusy || _busy) return;
            if (_mainList == null || _secondList == null) return;

            // Codes are merged across the lists without duplicates, so each stock is fetched once
            // even if it appears in several lists.
            var codes = new List<string>();
            foreach (ListViewItem it in _mainList.Items)
            {
                var c = it.Tag as string;
                if (!string.IsNullOrEmpty(c)) codes.Add(c);
            }
            foreach (ListViewItem it in _secondList.Items)
            {
                var c = it.Tag as string;
                if (!string.IsNullOrEmpty(c) && !codes.Contains(c)) codes.Add(c);
            }
            if (_lvPick != null)
                foreach (ListViewItem it in _lvPick.Items)
                {
                    var c = it.Tag as string;
                    if (!string.IsNullOrEmpty(c) && !codes.Contains(c)) codes.Add(c);
                }
            if (codes.Count == 0) return;

            _fundBusy = true;
            // The fetch runs off the UI thread. The finally clears _fundBusy even when the fetch
            // throws, so later refreshes are not blocked for good.
            var bg = new System.Threading.Thread(delegate()
            {
                try
                {
                    string fetchErr;
                    try
                    {
                        Dictionary<string, FundFlow.Flow> snap = FundFlow.Fetch(codes, out fetchErr);
                        // ListView rows may only be touched on the UI thread, so the results are
                        // applied through BeginInvoke.
                        BeginInvoke(new Action(delegate()
                        {
                            ApplyLiveFund(snap);
                        }));
                    }
                    catch (Exception ex) { ErrLog.Note("ScanPanel", ex); }
                }
                finally { _fundBusy = false; }
            });
            // A background thread does not keep the process alive on exit.
            bg.IsBackground = true;
            bg.Start();
        }

        void ApplyLiveFund(Dictionary<string, FundFlow.Flow> flows)
        {
            UpdateFundColumn(_mainList, flows);
            UpdateFundColumn(_secondList, flows);
            UpdatePickFundColumn(flows);
        }

        void UpdatePickFundColumn(Dictionary<string, FundFlow.Flow> flows)
        {
            if (_lvPick == null || _lvPick.Items.Count == 0 || flows == null) return;
            _lvPick.BeginUpdate();
            try
            {
                foreach (ListViewItem it in _lvPick.Items)
                {
                    var c = it.Tag as string;
                    // Index 8 is written below, so shorter rows are skipped.
                    if (string.IsNullOrEmpty(c) || it.SubItems.Count < 10) continue;
                    FundFlow.Flow f;
                    if (!flows.TryGetValue(c, out f)) continue;
                    double av = Math.Abs(f.MainNet);
                    // Amounts under 5e6 either way show as flat in grey. Otherwise the sign is
                    // written here and any '+' from Money is trimmed, so -12e6 becomes "-" plus
                    // Money(12e6).
                    string tx = av < 5e6 ? "持平"
                        : (f.MainNet >= 0 ? "+" : "-") +
                          FundFlow.Money(av).TrimStart('+');
                    if (it.SubItems[8].Text != tx)
                    {
                        Ui.SetText(it.SubItems[8], tx);
                        Ui.SetFore(it.SubItems[8], av < 5e6 ? Color.DimGray
                            : (f.MainNet > 0 ? BuyColor : SellColor));
                        Ui.SetFont(it.SubItems[8], _fBoldHist);
                    }
                    // The stored pick is updated even when the text is unchanged, so it stays
                    // current for re-ranking.
                    Pick pk = FindPick(c);
                    if (pk != null)
                    {
                        pk.MainNetIn = f.MainNet;
                        // A zero percentage keeps the previous value.
                        if (f.MainPct != 0) pk.MainNetPct = f.MainPct;
                        pk.HasFund = true;
                    }
                    PaintBigCells(it, pk);
                }
            }
            catch (Exception e) { ErrLog.Note("ScanPanel.UpdatePickFundColumn", e); }
            finally { _lvPick.EndUpdate(); ListSort.LiveTouch(_lvPick); }
        }

        void UpdateFundColumn(ListView lv, Dictionary<string, FundFlow.Flow> flows)
        {
            if (lv == null || lv.Items.Count == 0) return;
            lv.BeginUpdate();
            foreach (ListViewItem it in lv.Items)
            {
                var code = it.Tag as string;
                if (string.IsNullOrEmpty(code)) continue;
                FundFlow.Flow f;
                if (!flows.TryGetValue(code, out f)) continue;
                // Index 6 is written below, so rows with fewer than 7 cells are skipped.
                if (it.SubItems.Count < 7) continue;
                double av = Math.Abs(f.MainNet);
                string txt = av < 5e6 ? "持平"
                    : (f.MainNet >= 0 ? "+" : "-") +
                      FundFlow.Money(av).TrimStart('+');
                Ui.SetText(it.SubItems[6], txt);
                Ui.SetFore(it.SubItems[6], av < 5e6 ? Color.DimGray
                    : (f.MainNet > 0 ? BuyColor : SellColor));
                Ui.SetFont(it.SubItems[6], _fBoldHist);
            }
            lv.EndUpdate();
            ListSort.LiveTouch(lv);
        }
    }
}
