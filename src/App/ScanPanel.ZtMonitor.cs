using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace ChanAlert.App
{
    public partial class ScanPanel : UserControl
    {
        // ---------------- 涨停监控 ----------------
        void FillZt(Dictionary<string, Data.Quote> qs)
        {
            if (_lvZt == null || qs == null) return;
            // 只保留有效且有昨收的行情
            var rows = new List<Data.Quote>();
            foreach (var kv in qs)
            {
                var q = kv.Value;
                if (q == null || !q.Valid || q.PreClose <= 0) continue;
                rows.Add(q);
            }
            // 默认：封 > 炸 > 其余候选，同组内涨幅高优先
            rows.Sort(delegate(Data.Quote a, Data.Quote b)
            {
                int ka = ZtRank(a), kb = ZtRank(b);
                if (ka != kb) return ka.CompareTo(kb);
                return b.ChangePct.CompareTo(a.ChangePct);
            });
            _lvZt.BeginUpdate();
            try
            {
                _lvZt.Items.Clear();
                for (int i = 0; i < rows.Count; i++)
                {
                    var q = rows[i];
                    string code = q.MarketCode;
                    double lp = LimitPriceUp(code, q.Name, q.PreClose);
                    // The 0.001 tolerance absorbs double rounding on two-decimal prices. ZtRank
                    // and the tab-title count use the same test, so change all three together or
                    // the sort groups and the counts will disagree.
                    bool isSealed = q.Price >= lp - 0.001;
                    bool hitHigh = q.High >= lp - 0.001;
                    string risk = isSealed ? "🔴 封板中" : (hitHigh ? "💥 炸板" : (q.ChangePct > 7 ? "○ 冲板中" : "○ 未封板"));
                    Color rc = isSealed ? BuyColor : (hitHigh ? SellColor : (q.ChangePct > 7 ? Color.FromArgb(210,120,0) : Color.Gray));
                    // 封单金额（估算）：封板时 买一量(手) × 100 × 买一价，单位：元
                    double sealAmt = isSealed ? (double)q.Bid1Vol * 100.0 * q.Bid1Price : 0;
                    string lb = sealAmt > 0 ? Data.FundFlow.Money((long)sealAmt) : "-";
                    // 封成比：封单额 / 当日成交额
                    string ratio = "-";
                    double ratioVal = 0;
                    if (sealAmt > 0 && q.Amount > 0) { ratioVal = sealAmt / q.Amount; ratio = (ratioVal * 100).ToString("F1") + "%"; }
                    // 外盘 / 内盘（累计手）
                    string outInVolText = "-";
                    if (q.OutVol > 0 || q.InVol > 0) outInVolText = FmtHand(q.OutVol) + " / " + FmtHand(q.InVol);
                    // 大单净额：大单买 − 大单卖
                    long netBig = 0;
                    bool hasBig = false;
                    // _bigBuy and _bigSell are written by the polling thread in PollBigOnce, so
                    // reads must take the same _bigLastAmt lock.
                    lock (_bigLastAmt)
                    {
                        long b = _bigBuy.ContainsKey(code) ? _bigBuy[code] : 0;
                        long s = _bigSell.ContainsKey(code) ? _bigSell[code] : 0;
                        netBig = b - s;
                    }
                    // hasBig only says a watch list exists, not that this code has trades. A
                    // watched code with no large trades yet shows a net of zero rather than "—".
                    hasBig = _bigCodes != null && _bigCodes.Count > 0;
                    string netBigText = hasBig ? Data.BigOrderFeed.Money(netBig) : "—";
                    // 当日炸板次数（参与评级）
                    int brs = 0;
                    _ztBreaks.TryGetValue(code, out brs);
                    int qn = ZtQualityBase(q, ratioVal, netBig);
                    string grade = ZtQualityText(qn, brs);
                    string seal;
                    if (!_ztSealAt.TryGetValue(code, out seal)) seal = "-";
                    int brCount = 0;
                    _ztBreaks.TryGetValue(code, out brCount);
                    // The SubItems indices used below depend on this exact add order: 5 state, 6
                    // seal amount, 7 ratio, 8 big net, 9 grade, 11 out/in, 13 break count.
                    var it = new ListViewItem(code);
                    it.SubItems.Add(q.Name);
                    it.SubItems.Add(q.Price.ToString("F2"));
                    // 表头已带 %，数值不再加 "%"
                    it.SubItems.Add((q.ChangePct >= 0 ? "+" : "") + q.ChangePct.ToString("F2"));
                    it.SubItems.Add(lp.ToString("F2"));
                    it.SubItems.Add(risk);
                    it.SubItems.Add(lb);
                    it.SubItems.Add(ratio);
                    it.SubItems.Add(netBigText);
                    it.SubItems.Add(grade);
                    it.SubItems.Add(q.TurnoverRate.ToString("F2"));
                    it.SubItems.Add(outInVolText);
                    it.SubItems.Add(seal);
                    it.SubItems.Add(brCount > 0 ? brCount.ToString() : "-");
                    it.Tag = code;
                    it.UseItemStyleForSubItems = false;
                    // 现价/涨幅按涨跌着色
                    it.SubItems[2].ForeColor = q.ChangePct > 0 ? BuyColor : (q.ChangePct < 0 ? SellColor : Color.DimGray);
                    it.SubItems[3].ForeColor = it.SubItems[2].ForeColor;
                    it.SubItems[5].ForeColor = rc;
                    it.SubItems[5].Font = _fBoldHist; // 强调当前状态
                    if (isSealed)
                    {
                        it.SubItems[6].ForeColor = BuyColor;   // 封单强调
                        it.SubItems[6].Font = _fBoldHist;
                        it.SubItems[7].ForeColor = ratioVal > 0.1 ? BuyColor : Color.FromArgb(90,90,95);
                    }
                    if (hasBig && netBig != 0)
                    {
                        it.SubItems[8].ForeColor = netBig > 0 ? BuyColor : SellColor;
                        if (Math.Abs(netBig) >= 50000000L) it.SubItems[11].Font = _fBoldHist; // 异动（≥5000万）加粗
                    }
                    // Any break lowers the shown grade by one. For example, qn 4 with one break
                    // becomes 3, which is drawn orange and not bold.
                    int scoreShow = qn - (brs > 0 ? 1 : 0);       // 有炸板降一级
                    if (scoreShow >= 4) it.SubItems[9].ForeColor = BuyColor;
                    else if (scoreShow >= 2) it.SubItems[9].ForeColor = Color.FromArgb(210,120,0);
                    else it.SubItems[9].ForeColor = Color.DimGray;
                    if (scoreShow >= 4) it.SubItems[9].Font = _fBoldHist;
                    if (brs > 0) it.SubItems[13].ForeColor = SellColor;
                    _lvZt.Items.Add(it);
                }
            }
            finally { _lvZt.EndUpdate(); ListSort.Reapply(_lvZt); }
            // 标签显示：封 N 炸 M
            int seals = 0, brokens = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                double lp = LimitPriceUp(rows[i].MarketCode,rows[i].Name,rows[i].PreClose);
                if (rows[i].Price >= lp - 0.001) seals++;
                else if (rows[i].High >= lp - 0.001) brokens++;
            }
            SetZtTabTitle("涨停监控 封" + seals + " 炸" + brokens + " · " + DateTime.Now.ToString("HH:mm:ss")); // 附刷新时间
        }
        // ---------------- 标签标题 ----------------
        bool TabTitleIs(Control marker, string title)
        {
            try
            {
                if (_tabs == null || marker == null) return false;
                for (int i = 0; i < _tabs.TabPages.Count; i++)
                    if (_tabs.TabPages[i].Controls.Contains(marker)) return _tabs.TabPages[i].Text == title;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// The inner tabs are searched before OuterTabs. Text is assigned only when it differs.
        /// </summary>
        void SetTabTitle(Control marker, string title)
        {
            try
            {
                if (marker == null || title == null) return;
                if (_tabs != null)
                    for (int i = 0; i < _tabs.TabPages.Count; i++)
                        if (_tabs.TabPages[i].Controls.Contains(marker)) { if (_tabs.TabPages[i].Text != title) _tabs.TabPages[i].Text = title; return; }
                if (OuterTabs != null)
                    for (int i = 0; i < OuterTabs.TabPages.Count; i++)
                        if (OuterTabs.TabPages[i].Controls.Contains(marker)) { if (OuterTabs.TabPages[i].Text != title) OuterTabs.TabPages[i].Text = title; return; }
            }
            catch { }
        }
        void SetZtTabTitle(string title)
        {
            try
            {
                if (_tabs == null || _lvZt == null) return;
                for (int i = 0; i < _tabs.TabPages.Count; i++)
                    if (_tabs.TabPages[i].Controls.Contains(_lvZt)) { if (_tabs.TabPages[i].Text != title) _tabs.TabPages[i].Text = title; return; }
            }
            catch { }
        }
        /// <summary>
        /// A missing limit price (lp &lt;= 0) ranks 3, after every candidate.
        /// </summary>
        static int ZtRank(Data.Quote q)
        {
            double lp = LimitPriceUp(q.MarketCode, q.Name, q.PreClose);
            if (lp <= 0) return 3;
            if (q.Price >= lp - 0.001) return 0;      // 封住
            if (q.High >= lp - 0.001) return 1;       // 炸板（摸过涨停）
            return 2;                                  // 其余候选
        }
        /// <summary>
        /// For example, 123456 lots gives "12.3万手" and 150000000 gives "1.50亿手".
        /// </summary>
        static string FmtHand(double hands)
        {
            if (hands >= 1e8) { double yi = hands / 1e8; return yi.ToString("F2") + "亿手"; }
            if (hands >= 1e4) return (hands / 1e4).ToString("F1") + "万手";
            return hands.ToString("F0") + "手";
        }
        /// <summary>
        /// Duplicates collapse to the highest score, using ScoreRaw when it is positive and Score
        /// otherwise. On a tie the earlier entry is kept. A null src yields an empty list.
        /// </summary>
        static List<Scan.Pick> RankTop(List<Scan.Pick> src, int n)
        {
            var list = new List<Scan.Pick>();
            if (src != null)
            {
                // 去重：同一代码只保留分数最高的一条
                var best = new Dictionary<string, Scan.Pick>();
                for (int i = 0; i < src.Count; i++)
                {
                    var p = src[i]; if (p == null || string.IsNullOrEmpty(p.Code)) continue;
                    double sc = p.ScoreRaw > 0 ? p.ScoreRaw : p.Score;
                    Scan.Pick old;
                    if (best.TryGetValue(p.Code, out old))
                    {
                        double osc = old.ScoreRaw > 0 ? old.ScoreRaw : old.Score;
                        if (sc <= osc) continue;
                    }
                    best[p.Code] = p;
                }
                foreach (var kv in best) list.Add(kv.Value);
            }
            // 竞价最佳者居前，其余按排名规则
            list.Sort(delegate(Scan.Pick a, Scan.Pick b)
            {
                bool ba = IsBestAuction(a), bb = IsBestAuction(b);
                if (ba != bb) return ba ? -1 : 1;
                return Scan.Pick.ByRank(a, b);
            });
            // Truncation happens after sorting, so the best-auction picks always survive the cut.
            if (list.Count > n) list = list.GetRange(0, n);
            return list;
        }
        // 标签上标明两组各自的数量
        void SetPickTabTitle(int n1, int n2)
        {
            try
            {
                if (_tabs == null || _lvPick == null) return;
                for (int i = 0; i < _tabs.TabPages.Count; i++)
                    if (_tabs.TabPages[i].Controls.Contains(_lvPick)) { _tabs.TabPages[i].Text = "今日精选 (1进2 " + n1 + " + 2进3 " + n2 + ")"; return; }
            }
            catch { }
        }
        void AddPickRow(ListView lv, Scan.Pick p, string rank)
        {
            var it = new ListViewItem(rank);
            it.SubItems.Add(p.Score.ToString("F0"));
            it.SubItems.Add(p.Code);
            it.SubItems.Add(p.Name);
            it.SubItems.Add(Data.IndustryMap.Text(p.Code));
            it.SubItems.Add(p.AuctionText);
            it.SubItems.Add(p.Price.ToString("F2"));
            // "%" 在表头，数值不带后缀
            it.SubItems.Add(p.ChangePct.ToString("F2"));
            it.SubItems.Add(FundCell(p));
            it.SubItems.Add(BigNetText(p.Code));
            it.SubItems.Add(FundNature(p, 0, 0, false));
            it.SubItems.Add(p.CapText);
            // 封板/封板时间/基因/X日
            it.SubItems.Add(string.IsNullOrEmpty(p.SealText) ? "-" : p.SealText);
            it.SubItems.Add(string.IsNullOrEmpty(p.SealTimeText) ? "-" : p.SealTimeText);
            it.SubItems.Add(ZtGeneCell(p));
            it.SubItems.Add("-"); // 「X日」占位
            it.SubItems.Add(Scan.Selector.RiskTag(p) + p.ReasonText);
            it.Tag = p.Code;
            it.UseItemStyleForSubItems = false;
            it.SubItems[0].Font = _fBoldHist; it.SubItems[0].ForeColor = Color.FromArgb(40,60,110);
            // Score bands: 85 and above is bold buy colour, 70 to 84 is orange, anything lower is
            // grey.
            it.SubItems[1].Font = p.Score >= 85 ? _fBoldHist : _fNormHist;
            it.SubItems[1].ForeColor = p.Score >= 85 ? BuyColor : (p.Score >= 70 ? Color.FromArgb(200,120,0) : Color.DimGray);
            // 竞价最佳者高亮
            if (IsBestAuction(p)) { it.SubItems[5].BackColor = AuctionBack; it.SubItems[5].ForeColor = BuyColor; it.SubItems[5].Font = _fBoldHist; }
            // 风险标记：整行警示底色
            var rf = Scan.Selector.RiskFlags(p);
            // This runs after the auction highlight, so on a risk row it replaces column 5's
            // background.
            if (rf.Count > 0)
                for (int k = 0; k < it.SubItems.Count; k++)
                {
                    it.SubItems[k].BackColor = RiskBack;
                    if (k >= 4) it.SubItems[k].ForeColor = RiskFore; // 第 4 列起改用风险前景色
                }
            // This is set after the risk loop, so the fund colour wins over RiskFore on column 8.
            it.SubItems[8].ForeColor = FundCellColor(p); it.SubItems[8].Font = _fBoldHist; // 资金流向列加粗
            PaintBigCells(it, p);
            lv.Items.Add(it);
        }
        // 资金性质：主力净额 × 今日涨跌；
        // hasBig 时大单净额方向与主力净额不符则标 ⚠
        string FundNature(Scan.Pick p, long bigBuy, long bigSell, bool hasBig)
        {
            if (p == null) return "-";
            double chg = p.ChangePct;
            bool up = chg > 0.3, dn = chg < -0.3;
            if (!p.HasFund) return "—";
            long net = (long)p.MainNetIn;
            bool inflow = net > 0;
            string s;
            if (inflow && up) s = "真拉升";
            else if (inflow && dn) s = "压着买";
            else if (!inflow && up) s = "虚涨";
            else if (!inflow && dn) s = "资金退";
            else s = inflow ? "资金进·价平" : "资金出·价平";
            if (hasBig)
            {
                long bigNet = bigBuy - bigSell;
                if ((bigNet > 0) != inflow) s += " ⚠";
            }
            return s;
        }
        // 按流通市值（亿元）分档的大单门槛（元）；未知给中间值
        static long BigThreshold(Scan.Pick p)
        {
            double capYi = (p == null ? 0.0 : p.FloatCap) / 1e8;
            if (capYi <= 0) return 1000000;
            if (capYi < 50) return 500000;
            if (capYi < 100) return 1000000;
            if (capYi < 300) return 2000000;
            if (capYi < 1000) return 5000000;
            return 10000000;
        }
        /// <summary>
        /// The pool keeps the first pick per code, in the order p12, p23, tail. Only codes
        /// BigOrderFeed supports are watched. The day totals in _bigBuy and _bigSell are not
        /// cleared here, so they carry over when the watch list changes.
        /// </summary>
        void SetBigWatch(List<Scan.Pick> p12, List<Scan.Pick> p23, List<Scan.Pick> tail)
        {
            // 合并各组候选为追踪池
            var pool = new List<Scan.Pick>();
            MergePool(pool, p12); MergePool(pool, p23); MergePool(pool, tail);
            _pickPool = pool;
            var codes = new List<string>();
            AddWatchCodes(codes, p12); AddWatchCodes(codes, p23); AddWatchCodes(codes, tail);
            _bigCodes = codes;
            lock (_bigLastAmt) _bigLastAmt.Clear();
            StartBigTimer();
            // Polling starts at once instead of waiting for the first 20 s tick.
            if (codes.Count > 0) RefreshBigQuotes();
        }
        static void MergePool(List<Scan.Pick> into, List<Scan.Pick> from)
        {
            if (from == null) return;
            for (int i = 0; i < from.Count; i++)
            {
                var p = from[i]; if (p == null || string.IsNullOrEmpty(p.Code)) continue;
                bool dup = false;
                for (int k = 0; k < into.Count; k++) if (into[k].Code == p.Code) { dup = true; break; }
                if (!dup) into.Add(p);
            }
        }
        /// <summary>
        /// The Tick handler is attached only when the timer is created, so repeated calls never add
        /// a second handler.
        /// </summary>
        void StartBigTimer()
        {
            if (_bigTimer == null)
            {
                _bigTimer = new System.Windows.Forms.Timer();
                _bigTimer.Interval = 20000;
                _bigTimer.Tick += delegate { BigTimerTick(); };
            }
            if (!_bigTimer.Enabled) _bigTimer.Start();
        }
        // 从列表各行的 Tag 收集代码
        static void AddCodesFromList(List<string> into, ListView lv)
        {
            if (lv == null) return;
            try
            {
                foreach (ListViewItem it in lv.Items)
                {
                    string tag = it.Tag as string;
                    if (!string.IsNullOrEmpty(tag) && !into.Contains(tag)) into.Add(tag);
                }
            }
            catch { }
        }
        void AddWatchCodes(List<string> into, List<Scan.Pick> from)
        {
            if (from == null) return;
            for (int i = 0; i < from.Count; i++)
            {
                var p = from[i];
                if (p == null || string.IsNullOrEmpty(p.Code)) continue;
                if (!Data.BigOrderFeed.Supports(p.Code)) continue;
                if (!into.Contains(p.Code)) into.Add(p.Code);
            }
        }
        bool IsBigTabActive() { return IsTabActive(_lvBig); }
        bool IsPickTabActive() { return IsTabActive(_lvPick); }
        /// <summary>
        /// Controls.Contains checks direct children only, so target must sit directly on the tab
        /// page.
        /// </summary>
        bool IsTabActive(Control target)
        {
            try
            {
                if (target == null) return false;
                if (_tabs != null)
                {
                    var outer = _tabs.SelectedTab;
                    if (outer != null && outer.Controls.Contains(target)) return true;
                }
                if (OuterTabs != null)
                {
                    var inner = OuterTabs.SelectedTab;
                    if (inner != null && inner.Controls.Contains(target)) return true;
                }
                return false;
            }
            catch { return false; }
        }
        void BigTimerTick()
        {
            // The poll runs only while the limit-up or picks tab is showing, even though the
            // result feeds FillBig.
            if (!Visible || (!IsZtTabActive() && !IsPickTabActive())) return;
            // _bigBusy keeps polls from overlapping. It is cleared in the worker's finally, so an
            // exception cannot stall later ticks.
            if (_bigBusy) return;
            // With an empty watch list the tick only switches to the watchlist codes. Polling
            // begins on the next tick.
            if (_bigCodes.Count == 0) { TrackBigPool(); return; }
            _bigBusy = true;
            var th = new System.Threading.Thread(delegate()
            {
                try { PollBigOnce(); }
                catch (Exception ex) { Core.ErrLog.Note("ScanPanel.PollBigOnce", ex); }
                finally { _bigBusy = false; }
            }) { IsBackground = true };
            th.Start();
        }
        // 精选池为空时改为跟踪自选股（最多 40 支）
        void TrackBigPool()
        {
            try
            {
                List<string> codes = new List<string>();
                lock (_cfg)
                {
                    for (int i = 0; i < _cfg.Items.Count && codes.Count < 40; i++)
                    {
                        string cd = _cfg.Items[i].Code;
                        if (Data.BigOrderFeed.Supports(cd)) codes.Add(cd);
                    }
                }
                if (codes.Count > 0) _bigCodes = codes;
            }
            catch (Exception ex) { Core.ErrLog.Note("ScanPanel.TrackBigPool", ex); }
        }
        /// <summary>
        /// The first poll of a new calendar day drops all accumulated totals before fetching.
        /// </summary>
        void PollBigOnce()
        {
            DateTime day = DateTime.Now.Date;
            if (_bigDay != day)
            {
                _bigDay = day;
                lock (_bigLastAmt) { _bigBuy.Clear(); _bigSell.Clear(); _bigLast.Clear(); }
                lock (_bigLastAmt) _bigLastAmt.Clear();
                for (int i = 0; i < _bigCodes.Count; i++) Data.BigOrderFeed.ResetDay(_bigCodes[i]);
                _bigRound = 0;
            }
            int total = _bigCodes.Count;
            if (total == 0) return;
            // Codes are polled round-robin. For example, with 30 codes and _bigRound at 24, this
            // batch takes 24–29 and 0–5, and the next round starts at 6. Each code is revisited
            // about every 3 ticks (≈60 s).
            int batch = 12; if (batch > total) batch = total; // 每次最多轮询 12 支
            for (int i = 0; i < batch; i++)
            {
                string code = _bigCodes[(_bigRound + i) % total];
                var p = FindPick(code);
                long thr = BigThreshold(p);
                string fetchErr;
                List<Data.Tick> add = null;
                // A failure for one code is logged and skipped. The rest of the batch still runs.
                try { add = Data.BigOrderFeed.FetchNewNoTotals(code, thr, out fetchErr); }
                catch (Exception ex) { Core.ErrLog.Note("ScanPanel.PollBigOnce", ex); continue; }
                if (add == null || add.Count == 0) continue;
                long bigBuy = 0, bigSell = 0; DateTime lastAt = DateTime.MinValue;
                for (int k = 0; k < add.Count; k++)
                {
                    var t = add[k];
                    if (t.IsBuy) bigBuy += t.Amount; else bigSell += t.Amount;
                    if (t.Time > lastAt) lastAt = t.Time;
                }
                lock (_bigLastAmt)
                {
                    {
                        if (bigBuy > 0)
                        {
                            _bigBuy[code] = (_bigBuy.ContainsKey(code) ? _bigBuy[code] : 0) + bigBuy;
                            // _bigLastAmt holds only the latest batch's buy amount, overwritten
                            // rather than summed, and only when that batch had buys.
                            _bigLastAmt[code] = bigBuy;
                        }
                        if (bigSell > 0)
                            _bigSell[code] = (_bigSell.ContainsKey(code) ? _bigSell[code] : 0) + bigSell;
                        if (lastAt > DateTime.MinValue) _bigLast[code] = lastAt;
                    }
                }
            }
            _bigRound = (_bigRound + batch) % total;
            // FillBig must run on the UI thread. BeginInvoke throws if the control has no handle,
            // and that case is ignored.
            try { this.BeginInvoke((Action)(delegate { FillBig(); })); } catch { }
        }
        Scan.Pick FindPick(string code)
        {
            try
            {
                // The pool reference is read once, so a swap by SetBigWatch mid-loop is harmless.
                // A null pool lands in the catch and returns null, which gives the default
                // threshold.
                var src = _pickPool;
                for (int i = 0; i < src.Count; i++) if (src[i] != null && src[i].Code == code) return src[i];
            }
            catch { }
            return null;
        }
    }
}
