using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    public partial class ScanPanel : UserControl
    {
        // 1进2 / 2进3 两张表：_mainList / _secondList 就是 _lv12 / _lv23
        private ListView _mainList { get { return _lv12; } set { _lv12 = value; } }
        private ListView _secondList { get { return _lv23; } set { _lv23 = value; } }

        // 涨 红 / 跌 绿；风险行浅红底；竞价格浅黄底
        private static readonly Color BuyColor = Color.FromArgb(200, 30, 30), SellColor = Color.FromArgb(0, 130, 60);
        private static readonly Color RiskBack = Color.FromArgb(255, 235, 235), RiskFore = Color.FromArgb(180, 40, 40), AuctionBack = Color.FromArgb(255, 245, 200);
        // 当日大单累计买/卖（元）；_bigLastAmt 兼作这三张表的锁
        private static readonly Dictionary<string, long> _bigBuy = new Dictionary<string, long>(), _bigSell = new Dictionary<string, long>(), _bigLastAmt = new Dictionary<string, long>();
        private static readonly string[] CloudModes = { "全部", "⚡弱转强", "1进2", "2进3", "今日精选", "N字股尾盘低吸" };
        private const string CloudTailMode = "N字股";
        // N字股监控只读这天及以后的记录
        private static readonly DateTime HistEraStart = new DateTime(2026, 9, 1);

        private List<Pick> _allP12, _allP23;      // 本轮扫描全部候选（筛选前）
        private List<Pick> _tailShown;            // 尾盘表当前这批（筛选前）
        private DateTime _ztDay = DateTime.MinValue;
        private readonly object _histPerformanceLock = new object();

        // ---------------- 状态行 / 按钮 / 小工具 ----------------
        private void Post(string msg)
        {
            try
            {
                if (IsDisposed || _status == null) return;
                if (InvokeRequired) { BeginInvoke(new Action<string>(Post), msg); return; }
                _status.Text = msg;
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.Post", ex); }
        }

        private void ApplyMa108Status(string msg) { if (_lblMa108St != null) _lblMa108St.Text = msg; }

        private void SetButtons(bool enabled)
        {
            try
            {
                if (IsDisposed) return;
                if (InvokeRequired) { BeginInvoke(new Action<bool>(SetButtons), enabled); return; }
                foreach (Button b in new Button[] { _btnScan, _btnMood, _btnAuction, _btnBackfill, _btnTail, _btnHistBack })
                    if (b != null) b.Enabled = enabled;
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.SetButtons", ex); }
        }

        // 同步切到界面线程执行（工作线程要等表填完再存档）
        private void OnUi(Action a)
        {
            try
            {
                if (IsDisposed) return;
                if (InvokeRequired) Invoke(a); else a();
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.OnUi", ex); }
        }

        /// <summary>工作日 9:30–11:30 / 13:00–15:00。</summary>
        private static bool IsTradingNow()
        {
            DateTime n = DateTime.Now;
            if (n.DayOfWeek == DayOfWeek.Saturday || n.DayOfWeek == DayOfWeek.Sunday) return false;
            int m = n.Hour * 60 + n.Minute;
            return (m >= 570 && m < 690) || (m >= 780 && m < 900);
        }

        private bool IsZtTabActive() { return IsTabActive(_lvZt); }

        /// <summary>竞价落在 +2%~+6%（打分里加分最多的一档）。</summary>
        private static bool IsBestAuction(Pick p) { return p != null && p.HasAuction && p.AuctionPct >= 2 && p.AuctionPct < 6; }

        /// <summary>涨停价：ST 5%、创业/科创 20%、北交所 30%、其余 10%；昨收未知返回 0。</summary>
        private static double LimitPriceUp(string code, string name, double preClose)
        {
            if (preClose <= 0 || string.IsNullOrEmpty(code)) return 0;
            string num = code.Length >= 8 ? code.Substring(2) : code;
            double pct = 0.10;
            if (!string.IsNullOrEmpty(name) && name.IndexOf("ST", StringComparison.OrdinalIgnoreCase) >= 0) pct = 0.05;
            else if (code.StartsWith("bj") || num.StartsWith("8") || num.StartsWith("4") || num.StartsWith("92")) pct = 0.30;
            else if (num.StartsWith("30") || num.StartsWith("688") || num.StartsWith("689")) pct = 0.20;
            return Math.Round(preClose * (1 + pct), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>封板结构 ①–⑤ 满足几条，再加上 ⑥ 没炸过板（炸板由调用方扣 1）。</summary>
        private static int ZtQualityBase(Quote q, double sealRatio, long netBig)
        {
            int n = 1;
            double lp = LimitPriceUp(q.MarketCode, q.Name, q.PreClose);
            if (lp > 0 && q.Price >= lp - 0.001) n++;
            if (sealRatio >= 0.05) n++;
            if (netBig > 0) n++;
            if (q.OutVol > q.InVol) n++;
            if (q.Amount >= 2e8) n++;
            return n;
        }

        private static string ZtQualityText(int qn, int breaks)
        {
            int n = Math.Max(0, Math.Min(6, qn - (breaks > 0 ? 1 : 0)));
            string t = n >= 6 ? "结构完整" : n >= 4 ? "结构良好" : n >= 2 ? "结构一般" : "结构偏弱";
            return n + "/6 · " + t;
        }

        private static string BigNetText(string code)
        {
            bool has; long net;
            BigNetOf(code, out has, out net);
            return has ? BigOrderFeed.Money(net) : "-";
        }

        /// <summary>涨停基因：本地涨停库里近 20 日最高连板。</summary>
        private static string ZtGeneCell(Pick p)
        {
            if (p == null || string.IsNullOrEmpty(p.Code)) return "-";
            try
            {
                int mb = ZtHistory.MaxBoards(p.Code, 20);
                return mb > 0 ? "近20日最高" + mb + "板" : "-";
            }
            catch { return "-"; }
        }

        /// <summary>今日精选 第 9/10 列：大单净额、资金性质。</summary>
        private void PaintBigCells(ListViewItem it, Pick p)
        {
            if (it == null || it.SubItems.Count < 11) return;
            string code = it.Tag as string;
            long buy = 0, sell = 0; bool has = false;
            if (!string.IsNullOrEmpty(code))
                lock (_bigLastAmt)
                {
                    has = _bigBuy.TryGetValue(code, out buy) | _bigSell.TryGetValue(code, out sell);
                }
            long net = buy - sell;
            Ui.SetText(it.SubItems[9], has ? BigOrderFeed.Money(net) : "-");
            Ui.SetFore(it.SubItems[9], !has || net == 0 ? Color.DimGray : (net > 0 ? BuyColor : SellColor));
            string nat = FundNature(p, buy, sell, has);
            Ui.SetText(it.SubItems[10], nat);
            Ui.SetFore(it.SubItems[10], nat.StartsWith("真拉升") || nat.StartsWith("压着买") ? BuyColor
                : (nat.StartsWith("虚涨") || nat.StartsWith("资金退") ? SellColor : Color.DimGray));
        }

        private void UpdatePickBigCells()
        {
            if (_lvPick == null || _lvPick.Items.Count == 0) return;
            _lvPick.BeginUpdate();
            try { foreach (ListViewItem it in _lvPick.Items) PaintBigCells(it, FindPick(it.Tag as string)); }
            finally { _lvPick.EndUpdate(); ListSort.LiveTouch(_lvPick); }
        }

        private static string PureCodeOf(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            return code.Length > 6 ? code.Substring(code.Length - 6) : code;
        }

        private void TdxJumpFromItem(ListView lv)
        {
            if (lv == null || lv.SelectedItems.Count == 0) return;
            TdxJumpFromItem(lv.SelectedItems[0].Tag as string);
        }

        private void TdxJumpFromItem(string code) { TdxJump(this, _cfg, code); }

        /// <summary>联通通达信：后台激活并输入代码，失败时弹出原因（Ma108Panel 共用）。</summary>
        internal static void TdxJump(Control owner, AppConfig cfg, string code)
        {
            if (string.IsNullOrEmpty(code)) return;
            // The jump runs off the UI thread. An empty error string means success and shows no
            // message box. An exception is turned into an error string.
            System.Threading.Thread th = new System.Threading.Thread(delegate()
            {
                string err = "";
                try { err = TdxActivator.Jump(cfg, code); }
                catch (Exception ex) { err = "联通通达信时出错：" + ex.Message; }
                try
                {
                    owner.BeginInvoke((Action)(delegate()
                    {
                        if (err.Length > 0)
                            MessageBox.Show(owner, err, "通达信联动", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }));
                }
                catch { }
            });
            th.IsBackground = true;
            th.Start();
        }

        // ---------------- 开始选股 ----------------
        /// <summary>
        /// 涨停池 → 连板梯队；首板/二板 → 1进2 / 2进3 候选（竞价、主力资金、只看安全票）→ 今日精选；
        /// 存选股历史；观察池为空时顺带跑 N字观察池；fullMood 时再读全市场情绪。
        /// </summary>
        public void RunScan(bool fullMood, bool auction)
        {
            if (!Unlocked) { Post("请先解锁【全功能版功能】再选股。"); return; }
            if (_busy) { Post("上一轮还在跑，稍等 ..."); return; }
            _busy = true;
            SetButtons(false);
            bool force = _forcePool, safeOnly = _cfg.SafeOnly;
            int basis = _cfg.BoardBasis;
            new Thread(() =>
            {
                try
                {
                    try { ScanOnce(fullMood, auction, force, basis, safeOnly); }
                    catch (Exception ex) { ErrLog.Note("ScanPanel.RunScan", ex); Post("选股出错: " + ex.Message); }
                }
                finally { _forcePool = false; _busy = false; SetButtons(true); }
            }) { IsBackground = true, Name = "RunScan" }.Start();
        }

        /// <summary>涨停池日期：0 智能（收盘前昨天、收盘后今天）/ 1 自动（当天优先）/ 2 当天 / 3 上一交易日。</summary>
        private static DateTime BoardDay(int basis, DateTime now)
        {
            DateTime today = now.Date;
            bool trading = ScanHistory.IsTradingDay(today);
            if (basis == 1 || basis == 2) return today;
            if (basis == 3 || (trading && now.Hour < 15)) return Selector.PrevTradeDay(today);
            return trading ? today : Selector.PrevTradeDay(today);
        }

        private void ScanOnce(bool fullMood, bool auction, bool force, int basis, bool safeOnly)
        {
            DateTime now = DateTime.Now, today = now.Date;
            try { PrepareHistory(m => Post(m)); }
            catch (Exception ex) { ErrLog.Note("ScanPanel.PrepareHistory", ex); Post("涨停历史库准备失败（继续选股）: " + ex.Message); }

            DateTime day = BoardDay(basis, now);
            Post("读取 " + day.ToString("MM-dd") + " 涨停池 ...");
            LimitUpBoard board = LimitUpPool.Fetch(day);
            if (basis == 1 && board.Items.Count == 0)
            {
                day = Selector.PrevTradeDay(today);
                Post("当天涨停池为空，改用上一交易日 " + day.ToString("MM-dd") + " ...");
                board = LimitUpPool.Fetch(day);
            }
            if (board.Items.Count == 0)
            {
                Post("涨停池读取失败或为空（" + day.ToString("MM-dd") + "）" + (board.Message.Trim().Length > 0 ? "：" + board.Message.Trim() : "") + "。稍后再点【开始选股】。");
                return;
            }
            if (board.Date == DateTime.MinValue) board.Date = day;
            LimitUpPool.FetchBroken(board, day);
            _board = board;
            OnUi(FillLadder);

            List<Pick> p12 = Selector.PickLianban(board, 1, CandCap);
            List<Pick> p23 = Selector.PickLianban(board, 2, CandCap);
            foreach (Pick p in p12) p.Kind = PickKind.Lian1to2;
            foreach (Pick p in p23) p.Kind = PickKind.Lian2to3;
            ShowLianbanEarly(p12, p23);
            Post(string.Format("{0} 涨停 {1} 家：首板 {2} · 二板 {3} ...", day.ToString("MM-dd"), board.Items.Count, p12.Count, p23.Count));

            // 候选是前一交易日的板，今天开盘价才是它们的竞价
            bool auctionOk = auction || !AuctionPending();
            if (auctionOk && day < today)
            {
                Post("读取 9:25 竞价 ...");
                Selector.ApplyAuction(p12, m => Post(m));
                Selector.ApplyAuction(p23, m => Post(m));
            }
            List<Pick> both = new List<Pick>(p12); both.AddRange(p23);
            FetchTailFund(both);

            // 北交所：没有竞价记录、封板时间也不知道的不进候选
            ZtSkippedBj = 0;
            Predicate<Pick> skipBj = delegate(Pick p)
            {
                if (!p.Code.StartsWith("bj") || p.HasAuction || (p.SealTimeText.Length > 0 && p.SealTimeText != "-")) return false;
                ZtSkippedBj++; return true;
            };
            p12.RemoveAll(skipBj); p23.RemoveAll(skipBj);
            if (safeOnly) { p12.RemoveAll(p => !Selector.IsSafe(p)); p23.RemoveAll(p => !Selector.IsSafe(p)); }

            OnUi(delegate
            {
                _allP12 = p12; _allP23 = p23;
                if (_reviewing)
                {
                    _reviewing = false;
                    if (_cbDate != null && _cbDate.SelectedIndex > 0) { _loadingDates = true; _cbDate.SelectedIndex = 0; _loadingDates = false; }
                }
                ApplyFilter();
                _live12 = CaptureRows(_lv12); _live23 = CaptureRows(_lv23);
                string ds = today.ToString("yyyy-MM-dd");
                ScanHistory.SaveRows(ds, "1进2", CaptureRows(_lv12, 11));
                ScanHistory.SaveRows(ds, "2进3", CaptureRows(_lv23, 11));
                SetBigWatch(_lastP12, _lastP23, _tailWatch);
            });

            // 观察池还空（早盘预热 / 今天没跑过 9:25）就顺带把 N字观察池跑出来
            if (_tailWatch == null || _tailWatch.Count == 0 || force)
            {
                try
                {
                    Post("N字观察池：扫描 N 字龙头二波结构 ...");
                    List<ZtRecord> pool = Selector.BuildTailPool(15, 150, m => Post(m), force);
                    List<Pick> picks = Selector.PickNShape(pool, m => Post(m), 60);
                    if (auctionOk) Selector.ApplyAuction(picks, null);
                    _tailWatch = picks;
                    FetchTailFund(picks);
                    ShowTail(picks, "N字观察池 " + picks.Count + " 只（14:50 判定买点）");
                }
                catch (Exception ex) { ErrLog.Note("ScanPanel.RunScan.Tail", ex); Post("N字观察池出错: " + ex.Message); }
            }

            string mood = BoardMoodText(board);
            if (fullMood)
            {
                try
                {
                    Post("全市场情绪：读取全市场行情 ...");
                    List<MktRow> all = MarketRank.FetchAll(0, pg => Post("全市场情绪：读取第 " + pg + " 页行情 ..."));
                    if (all.Count == 0) mood += "\r\n全市场行情读取失败。";
                    else
                    {
                        MarketMood mm = MarketRank.ComputeMood(all);
                        mood += string.Format("\r\n全市场 {0} 只：涨 {1} / 跌 {2} · 涨停 {3} / 跌停 {4} · 均涨 {5:+0.00;-0.00}% · 成交 {6:F0}亿 · 情绪 {7:F0} {8}",
                            mm.Total, mm.Up, mm.Down, mm.LimitUp, mm.LimitDown, mm.AvgChange, mm.TotalAmount, mm.Score, mm.MoodText);
                    }
                }
                catch (Exception ex) { ErrLog.Note("ScanPanel.RunScan.Mood", ex); mood += "\r\n全市场情绪读取失败: " + ex.Message; }
            }
            OnUi(delegate { if (_mood != null) _mood.Text = mood; });
            _lastScanTime = DateTime.Now;
            List<Pick> s12 = _lastP12 ?? new List<Pick>(), s23 = _lastP23 ?? new List<Pick>();
            Post(string.Format("选股完成（{0} 涨停池）：1进2 {1} 只 · 2进3 {2} 只{3}{4}{5}", day.ToString("MM-dd"), s12.Count, s23.Count,
                auctionOk && day < today ? " · 已按竞价调分" : (day < today ? " · 9:25 后再扫一次按竞价调分" : ""),
                safeOnly ? " · 只看安全票" : "",
                ZtSkippedBj > 0 ? " · 跳过北交所 " + ZtSkippedBj + " 只（无竞价记录且封板时间未知）" : ""));
        }

        private static string BoardMoodText(LimitUpBoard b)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(b.Date.ToString("MM-dd")).Append(" 涨停 ").Append(b.TotalLimitUp).Append(" 家");
            if (b.TotalBroken > 0) sb.Append(" · 炸板 ").Append(b.TotalBroken).Append(" 家（炸板率 ").Append((b.BrokenRate * 100).ToString("F0")).Append("%）");
            sb.Append(" · 最高 ").Append(b.MaxBoards).Append(" 板");
            if (b.Plates.Count > 0)
            {
                sb.Append(" · 热点");
                for (int i = 0; i < b.Plates.Count && i < 3; i++) sb.Append(" ").Append(b.Plates[i].Name).Append("(").Append(b.Plates[i].LimitUpNum).Append(")");
            }
            return sb.ToString();
        }

        // ---------------- 筛选：连板梯队 / 1进2 / 2进3 / 今日精选 ----------------
        private void ApplyFilter()
        {
            try
            {
                FillLadder();
                // 回看历史日时表里是存档文本，不按当前候选重画
                if (_reviewing || (_allP12 == null && _allP23 == null)) return;
                List<Pick> a = FilterPicks(_allP12), b = FilterPicks(_allP23);
                _lastP12 = a; _lastP23 = b;
                FillLianban(_lv12, a); FillLianban(_lv23, b);
                string pend = AuctionPending() ? " · 等9:25" : "";
                SetTabTitle(_lv12, "1进2候选 (" + a.Count + ")" + pend);
                SetTabTitle(_lv23, "2进3候选 (" + b.Count + ")" + pend);
                FillPickTable(a, b);
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.ApplyFilter", ex); }
        }

        /// <summary>结构分≥门槛；勾了「只看高分」再要求 ≥85。</summary>
        private List<Pick> FilterPicks(List<Pick> src)
        {
            List<Pick> res = new List<Pick>();
            if (src == null) return res;
            double min = _nMinScore == null ? 0 : (double)_nMinScore.Value;
            bool high = _cbOnlyBuy != null && _cbOnlyBuy.Checked;
            foreach (Pick p in src)
                if (p.Score >= min && (!high || p.Score >= 85)) res.Add(p);
            return res;
        }

        private void FillLadder()
        {
            if (_lvLadder == null || _board == null) return;
            int minB = _nMinBoards == null ? 0 : (int)_nMinBoards.Value;
            int n = 0;
            _lvLadder.BeginUpdate();
            try
            {
                _lvLadder.Items.Clear();
                foreach (LimitUpItem x in _board.Items)
                {
                    if (minB > 0 && x.Boards < minB) continue;
                    ListViewItem it = new ListViewItem(x.Boards + "板");
                    it.SubItems.Add(x.Code); it.SubItems.Add(x.Name);
                    it.SubItems.Add(x.Price.ToString("F2")); it.SubItems.Add(x.ChangePct.ToString("F2"));
                    it.SubItems.Add(x.FirstSealText); it.SubItems.Add(x.SealText); it.SubItems.Add(x.OpenTimes.ToString());
                    it.SubItems.Add(x.TurnoverRate.ToString("F2")); it.SubItems.Add(x.CapText);
                    it.SubItems.Add(x.Reason.Length > 0 ? x.Reason : (x.Concept.Length > 0 ? x.Concept : "-"));
                    it.SubItems.Add("-");
                    it.Tag = x.Code;
                    it.UseItemStyleForSubItems = false;
                    if (x.Boards >= 2) { it.SubItems[0].ForeColor = BuyColor; it.SubItems[0].Font = _fBoldHist; }
                    if (x.OpenTimes > 0) it.SubItems[7].ForeColor = SellColor;
                    _lvLadder.Items.Add(it);
                    n++;
                }
            }
            finally { _lvLadder.EndUpdate(); ListSort.Reapply(_lvLadder); }
            SetTabTitle(_lvLadder, "连板梯队 (" + n + ") · " + _board.Date.ToString("MM-dd"));
        }

        /// <summary>今日精选：1进2 竞价最好的前 10 + 2进3 前 5。</summary>
        private void FillPickTable(List<Pick> p12, List<Pick> p23)
        {
            if (_lvPick == null) return;
            List<Pick> t1 = RankTop(p12, 10), t2 = RankTop(p23, 5);
            _lvPick.BeginUpdate();
            try
            {
                _lvPick.Items.Clear();
                for (int i = 0; i < t1.Count; i++) AddPickRow(_lvPick, t1[i], "1-" + (i + 1));
                for (int i = 0; i < t2.Count; i++) AddPickRow(_lvPick, t2[i], "2-" + (i + 1));
            }
            finally { _lvPick.EndUpdate(); ListSort.Reapply(_lvPick); }
            SetPickTabTitle(t1.Count, t2.Count);
        }

        // ---------------- 回补涨停史 / 回补选股历史 ----------------
        public void Backfill()
        {
            if (!Unlocked) { Post("请先解锁【全功能版功能】。"); return; }
            if (_busy) return;
            _busy = true;
            SetButtons(false);
            new Thread(() =>
            {
                try
                {
                    try
                    {
                        ZtHistory.CachePath = Path.Combine(AppConfig.BaseDir(), "zt_history.csv");
                        ZtHistory.Load();
                        Post("回补涨停史：补最近 15 个交易日的涨停池 ...");
                        ZtHistory.Backfill(15, m => Post(m));
                        // 还缺的天用 K 线补
                        PrepareHistory(m => Post(m));
                        Post("回补涨停史完成：最近 15 个交易日覆盖 " + ZtHistory.CoveredDays(15) + "/" + ZtHistory.RecentTradingDays(15).Count + " 天。");
                    }
                    catch (Exception ex) { ErrLog.Note("ScanPanel.Backfill", ex); Post("回补涨停史出错: " + ex.Message); }
                }
                finally { _busy = false; SetButtons(true); }
            }) { IsBackground = true, Name = "Backfill" }.Start();
        }

        /// <summary>最近 10 个交易日里没有 1进2/2进3 存档的，按上一交易日涨停池补扫存档（无竞价数据）。</summary>
        public void BackfillScanHistory()
        {
            if (!Unlocked) { Post("请先解锁【全功能版功能】。"); return; }
            if (_busy) return;
            _busy = true;
            SetButtons(false);
            new Thread(() =>
            {
                try
                {
                    try
                    {
                        int done = 0, had = 0, failed = 0;
                        DateTime d = DateTime.Now.Date;
                        for (int i = 0; i < 10; i++)
                        {
                            d = Selector.PrevTradeDay(d);
                            string ds = d.ToString("yyyy-MM-dd");
                            if (ScanHistory.HasRows(ds, "1进2") || ScanHistory.HasRows(ds, "2进3")) { had++; continue; }
                            Post("回补选股历史：" + ds + "（用 " + Selector.PrevTradeDay(d).ToString("MM-dd") + " 涨停池）...");
                            LimitUpBoard b = LimitUpPool.Fetch(Selector.PrevTradeDay(d));
                            if (b.Items.Count == 0) { failed++; continue; }
                            ScanHistory.SaveRows(ds, "1进2", Selector.PickLianban(b, 1, CandCap).ConvertAll(LianbanHistRow));
                            ScanHistory.SaveRows(ds, "2进3", Selector.PickLianban(b, 2, CandCap).ConvertAll(LianbanHistRow));
                            done++;
                        }
                        Post("回补选股历史完成：补 " + done + " 天 · 已有 " + had + " 天 · 取不到 " + failed + " 天。在【回看】下拉里选日期查看。");
                        OnUi(RefreshDateList);
                    }
                    catch (Exception ex) { ErrLog.Note("ScanPanel.BackfillScanHistory", ex); Post("回补选股历史出错: " + ex.Message); }
                }
                finally { _busy = false; SetButtons(true); }
            }) { IsBackground = true, Name = "BackfillScanHistory" }.Start();
        }

        /// <summary>1进2/2进3 存档行（12 列：候选表去掉「真承接」）。</summary>
        private static string[] LianbanHistRow(Pick p)
        {
            return new string[] {
                p.Score.ToString("F0"), p.Code, p.Name, p.AuctionText, p.Price.ToString("F2"), p.ChangePct.ToString("F2"),
                FundCell(p), p.CapText, string.IsNullOrEmpty(p.SealText) ? "-" : p.SealText,
                string.IsNullOrEmpty(p.SealTimeText) ? "-" : p.SealTimeText, ZtGeneCell(p), Selector.RiskTag(p) + p.ReasonText };
        }

        // ---------------- N字股尾盘低吸 ----------------
        private void BuildTailSortUI(Panel top)
        {
            Color dim = Color.FromArgb(90, 90, 95);
            Label la = new Label { Text = "振幅≤", Left = 326, Top = 106, Width = 42, Height = 18, ForeColor = dim };
            top.Controls.Add(la);
            _nMaxAmp = new NumericUpDown { Left = 368, Top = 104, Width = 52, Height = 22, Minimum = 1, Maximum = 20, DecimalPlaces = 1, Increment = 0.5m };
            _nMaxAmp.Value = (decimal)Math.Max(1.0, Math.Min(20.0, _cfg.TailMaxAmp));
            _nMaxAmp.ValueChanged += delegate { PullAmpFromUI(); };
            top.Controls.Add(_nMaxAmp);
            _chkTailOneTheme = new CheckBox { Text = "一题材一代表", Left = 428, Top = 104, Width = 104, Height = 22 };
            _chkTailOneTheme.CheckedChanged += delegate { RefillTail(); };
            top.Controls.Add(_chkTailOneTheme);
            _chkTailInflow = new CheckBox { Text = "主力净流入", Left = 534, Top = 104, Width = 92, Height = 22 };
            _chkTailInflow.CheckedChanged += delegate { RefillTail(); };
            top.Controls.Add(_chkTailInflow);
            _chkTailMa5 = new CheckBox { Text = "MA5多头", Left = 628, Top = 104, Width = 80, Height = 22 };
            // N字股监控也按这一项筛
            _chkTailMa5.CheckedChanged += delegate { RefillTail(); OnHistFilterChanged(); };
            top.Controls.Add(_chkTailMa5);
            Label ls = new Label { Text = "尾盘排序:", Left = 710, Top = 106, Width = 62, Height = 18, ForeColor = dim };
            top.Controls.Add(ls);
            _cmbTailSort = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 772, Top = 104, Width = 120 };
            _cmbTailSort.Items.Add("结论/结构分"); _cmbTailSort.Items.Add("回调深的在前"); _cmbTailSort.Items.Add("主力资金");
            _cmbTailSort.SelectedIndex = 0;
            _cmbTailSort.SelectedIndexChanged += delegate { RefillTail(); };
            top.Controls.Add(_cmbTailSort);
            ToolTip tt = new ToolTip();
            tt.SetToolTip(_nMaxAmp, "N字股尾盘低吸：当日振幅超过这个值直接判低分（下一次 14:50 判定生效）。");
            tt.SetToolTip(_chkTailOneTheme, "同一题材只留排在最前面的那一只。");
            tt.SetToolTip(_chkTailInflow, "只看主力资金净流入的（没取到资金的也藏起来）。");
            tt.SetToolTip(_chkTailMa5, "只看站上 5 日线且 5 日线向上的；N字股监控页同时按这一项筛。");
        }

        /// <summary>N字股尾盘低吸表：按尾盘选项显示，整批存档「龙头」（工作线程可调）。</summary>
        private void ShowTail(List<Pick> picks, string title)
        {
            if (InvokeRequired) { OnUi(() => ShowTail(picks, title)); return; }
            try
            {
                _tailShown = picks ?? new List<Pick>();
                // 存档 18 列：去掉「行业」「真承接」
                List<string[]> save = new List<string[]>();
                foreach (Pick p in _tailShown)
                {
                    List<string> c = new List<string>(TailRow(p));
                    c.RemoveAt(18); c.RemoveAt(4);
                    save.Add(c.ToArray());
                }
                ScanHistory.SaveRows(DateTime.Now.ToString("yyyy-MM-dd"), "龙头", save);
                RefillTail();
                RefreshTailTab();
                SetBigWatch(_lastP12, _lastP23, _tailWatch);
                if (_status != null) _status.Text = title;
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.ShowTail", ex); }
        }

        private void RefillTail()
        {
            if (_lvTail == null || _tailShown == null) return;
            List<Pick> list = TailFilter(_tailShown);
            List<string[]> rows = new List<string[]>();
            foreach (Pick p in list) rows.Add(TailRow(p));
            _liveTail = rows;
            if (_reviewing) return;
            _lvTail.BeginUpdate();
            try
            {
                _lvTail.Items.Clear();
                for (int i = 0; i < list.Count; i++)
                {
                    Pick p = list[i]; string[] c = rows[i];
                    ListViewItem it = new ListViewItem(c[0]);
                    for (int k = 1; k < c.Length; k++) it.SubItems.Add(c[k]);
                    it.Tag = p.Code;
                    it.UseItemStyleForSubItems = false;
                    string v = c[0];
                    it.SubItems[0].ForeColor = v.IndexOf("高分") >= 0 || v.IndexOf("精选") >= 0 ? BuyColor : (v.IndexOf("中等") >= 0 ? Color.FromArgb(200, 120, 0) : Color.DimGray);
                    it.SubItems[0].Font = _fBoldHist;
                    it.SubItems[6].ForeColor = PctColor(p.ChangePct);
                    it.SubItems[13].ForeColor = FundCellColor(p);
                    if (p.HasMa5) it.SubItems[14].ForeColor = p.Above5 ? BuyColor : SellColor;
                    _lvTail.Items.Add(it);
                }
            }
            finally { _lvTail.EndUpdate(); ListSort.Reapply(_lvTail); }
        }

        /// <summary>尾盘选项：排序、主力净流入、MA5 多头、一题材一代表（按排序取第一只）。</summary>
        private List<Pick> TailFilter(List<Pick> src)
        {
            List<Pick> list = new List<Pick>(src);
            int mode = _cmbTailSort == null ? 0 : _cmbTailSort.SelectedIndex;
            if (mode == 1) list.Sort((a, b) => b.PullPct.CompareTo(a.PullPct));
            else if (mode == 2) list.Sort((a, b) => (b.HasFund ? b.MainNetIn : double.MinValue).CompareTo(a.HasFund ? a.MainNetIn : double.MinValue));
            else list.Sort((a, b) => a.VerdictLevel != b.VerdictLevel ? b.VerdictLevel.CompareTo(a.VerdictLevel)
                : (a.BuyScore != b.BuyScore ? b.BuyScore.CompareTo(a.BuyScore) : Pick.ByRank(a, b)));
            bool one = _chkTailOneTheme != null && _chkTailOneTheme.Checked;
            bool inflow = _chkTailInflow != null && _chkTailInflow.Checked;
            bool ma5 = _chkTailMa5 != null && _chkTailMa5.Checked;
            HashSet<string> themes = new HashSet<string>();
            List<Pick> res = new List<Pick>();
            foreach (Pick p in list)
            {
                if (inflow && !(p.HasFund && p.MainNetIn > 0)) continue;
                if (ma5 && p.HasMa5 && !(p.Above5 && p.Ma5Up)) continue;
                if (one && !string.IsNullOrEmpty(p.Theme))
                {
                    string t = p.Theme.Split(new char[] { '+', '，', ',', '、', ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                    if (t.Length > 0 && !themes.Add(t)) continue;
                }
                res.Add(p);
            }
            return res;
        }

        /// <summary>尾盘表一行（20 列，与表头同序）。</summary>
        private static string[] TailRow(Pick p)
        {
            string v = VerdictMark(p);
            if (string.IsNullOrEmpty(v)) v = "待判定";
            string ma5 = !p.HasMa5 ? "-" : (p.Above5 ? "✔站上 " : "✘跌破 ") + (p.Ma5 >= 100 ? p.Ma5.ToString("F0") : p.Ma5.ToString("F2")) + (p.Ma5Up ? "↑" : "→");
            string why = !p.HasTail ? p.ReasonText : (p.VetoReason.Length > 0 ? "⚠ " + p.VetoReason + " · " : "") + p.BuyReasonText;
            return new string[] {
                v, p.HasTail ? p.BuyScore.ToString() : p.Score.ToString("F0"), p.Code, p.Name, IndustryMap.Text(p.Code),
                p.Price.ToString("F2"), p.ChangePct.ToString("F2"), p.AuctionText, (p.PullPct * 100).ToString("F1") + "%", p.PullDays.ToString(),
                p.Boards > 0 ? p.Boards.ToString() : "-", string.IsNullOrEmpty(p.Theme) ? "-" : p.Theme, VolText(p), FundText(p), ma5,
                p.StopText.Length > 0 ? p.StopText : "-", p.TargetText.Length > 0 ? p.TargetText : "-", Selector.TailHoldDays.ToString(), "-", why };
        }

        // ---------------- 涨停监控：3 秒一轮 ----------------
        private void StartZtTimer()
        {
            if (_ztTimer == null)
            {
                _ztTimer = new System.Windows.Forms.Timer();
                _ztTimer.Interval = 3000;
                _ztTimer.Tick += delegate { ZtTick(); };
            }
            if (!_ztTimer.Enabled) _ztTimer.Start();
        }

        private void ZtTick()
        {
            try
            {
                if (!Unlocked || _ztBusy || IsDisposed) return;
                // 盘中一直盯（提示要响）；收盘后只在本页打开时刷新
                bool fill = IsZtTabActive();
                if (!fill && !IsTradingNow()) return;
                List<string> codes = new List<string>();
                AddCodesFromList(codes, _lv12);
                AddCodesFromList(codes, _lv23);
                if (codes.Count == 0) return;
                HashSet<string> in12 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ListViewItem it in _lv12.Items) { string c = it.Tag as string; if (!string.IsNullOrEmpty(c)) in12.Add(c); }
                _ztBusy = true;
                new Thread(() =>
                {
                    try
                    {
                        Dictionary<string, Quote> qs = MarketData.GetQuotes(codes);
                        BeginInvoke((Action)(() =>
                        {
                            try { ZtApply(qs, in12); if (fill) FillZt(qs); }
                            catch (Exception ex) { ErrLog.Note("ScanPanel.ZtApply", ex); }
                            finally { _ztBusy = false; }
                        }));
                    }
                    catch (Exception ex) { ErrLog.Note("ScanPanel.ZtTick", ex); _ztBusy = false; }
                }) { IsBackground = true, Name = "ZtWatch" }.Start();
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.ZtTick", ex); _ztBusy = false; }
        }

        /// <summary>更新封板状态；未封→封 报「刚封板」，炸板后再封报「回封」，封→炸 报「炸板」。</summary>
        private void ZtApply(Dictionary<string, Quote> qs, HashSet<string> in12)
        {
            if (qs == null) return;
            if (_ztDay != DateTime.Now.Date) { _ztDay = DateTime.Now.Date; _ztState.Clear(); _ztSealAt.Clear(); _ztBreaks.Clear(); }
            foreach (KeyValuePair<string, Quote> kv in qs)
            {
                Quote q = kv.Value;
                if (q == null || !q.Valid || q.PreClose <= 0) continue;
                string code = string.IsNullOrEmpty(q.MarketCode) ? kv.Key : q.MarketCode;
                double lp = LimitPriceUp(code, q.Name, q.PreClose);
                if (lp <= 0) continue;
                bool isSealed = q.Price >= lp - 0.001, hitHigh = q.High >= lp - 0.001;
                int old; bool known = _ztState.TryGetValue(code, out old);
                int now = isSealed ? ZT_SEALED : (hitHigh ? ZT_BROKE : ZT_NONE);
                _ztState[code] = now;
                string group = in12.Contains(code) ? "1进2候选" : "2进3候选";
                string who = q.Name + "（" + code + "）";
                if (now == ZT_SEALED)
                {
                    if (!_ztSealAt.ContainsKey(code)) _ztSealAt[code] = DateTime.Now.ToString("HH:mm:ss");
                    if (known && old == ZT_NONE) FireZt("⚡ 刚封板 " + who + " 涨停价 " + lp.ToString("F2") + " · " + group, true);
                    else if (known && old == ZT_BROKE) FireZt("🔁 回封 " + who + " 涨停价 " + lp.ToString("F2") + " · " + group, false);
                }
                else if (now == ZT_BROKE)
                {
                    int n; _ztBreaks.TryGetValue(code, out n);
                    if (known && old == ZT_SEALED) { _ztBreaks[code] = n + 1; FireZt("💥 炸板 " + who + " 现价 " + q.Price.ToString("F2") + "（" + q.ChangePct.ToString("F2") + "%）· " + group, false); }
                    else if (n == 0) _ztBreaks[code] = 1;   // 首次看到时已经开板
                }
            }
        }

        private void FireZt(string text, bool urgent)
        {
            Post(text);
            try { if (ZtAlert != null) ZtAlert(text, urgent); }
            catch (Exception ex) { ErrLog.Note("ScanPanel.ZtAlert", ex); }
        }

        // ---------------- N字股监控：当日收% / 次日高% ----------------
        private static string HistPerformancePath()
        {
            try { return Path.Combine(AppConfig.BaseDir(), "tail_history_performance.tsv"); }
            catch { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tail_history_performance.tsv"); }
        }

        private void LoadHistPerformanceCache()
        {
            if (_histPerformanceLoaded) return;
            _histPerformanceLoaded = true;
            try
            {
                foreach (KeyValuePair<string, TailHistoryPerformance> kv in TailHistoryPerformance.Load(HistPerformancePath()))
                {
                    TailHistoryPerformance old;
                    _histPerformance.TryGetValue(kv.Key, out old);
                    _histPerformance[kv.Key] = TailHistoryPerformance.Prefer(old, kv.Value);
                }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.LoadHistPerformanceCache", ex); }
        }

        /// <summary>日线：days 为 null 时取指数日线当交易日历（缓存 2 分钟），否则取覆盖 days 到 columnDay 的个股日线。</summary>
        private List<Bar> FetchHistPerformanceDaily(string code, List<DateTime> days, DateTime columnDay)
        {
            if (days == null)
            {
                lock (_histPerformanceLock)
                    if (_histPerformanceCalendar != null && _histPerformanceCalendar.Count > 0 &&
                        _histPerformanceCalendarAt.Date == columnDay.Date && (DateTime.Now - _histPerformanceCalendarAt).TotalMinutes < 2)
                        return _histPerformanceCalendar;
                List<Bar> cal = MarketData.GetKline(code, Period.Day, 250);
                if (cal != null && cal.Count > 0)
                    lock (_histPerformanceLock) { _histPerformanceCalendar = cal; _histPerformanceCalendarAt = DateTime.Now; }
                return cal;
            }
            DateTime first = days.Count == 0 ? columnDay : days.Min();
            // 多取一截：要前一交易日收盘和次日
            return MarketData.GetKline(code, Period.Day, Math.Max(30, (int)(columnDay.Date - first.Date).TotalDays + 10));
        }

        /// <summary>N字股监控页：每次最多核对 6 只（先核最久没试的），后台算完再刷单元格。</summary>
        private void EnsureHistPerformance()
        {
            if (_histPerformanceBusy || _histPerformanceStopping || IsDisposed || _lvTailHist == null || !IsTailHistTabActive()) return;
            LoadHistPerformanceCache();
            DateTime now = DateTime.Now;
            List<KeyValuePair<DateTime, string>> pending = new List<KeyValuePair<DateTime, string>>();
            HashSet<string> seen = new HashSet<string>();
            foreach (ListViewItem it in _lvTailHist.Items)
            {
                string code = it.Tag as string; DateTime day;
                if (string.IsNullOrEmpty(code) || !DateTime.TryParse(it.SubItems[0].Text, out day)) continue;
                string key = TailHistoryPerformance.Key(day, code);
                if (!seen.Add(key)) continue;
                TailHistoryPerformance known; DateTime attempted;
                _histPerformance.TryGetValue(key, out known);
                _histPerformanceAttempts.TryGetValue(key, out attempted);
                if (TailHistoryPerformance.NeedsRefresh(known, attempted, now)) pending.Add(new KeyValuePair<DateTime, string>(day.Date, code));
            }
            List<KeyValuePair<DateTime, string>> batch = pending.OrderBy(kv =>
            {
                DateTime m; _histPerformanceAttempts.TryGetValue(TailHistoryPerformance.Key(kv.Key, kv.Value), out m);
                return m;
            }).Take(6).ToList();
            if (batch.Count == 0) return;
            foreach (KeyValuePair<DateTime, string> kv in batch) _histPerformanceAttempts[TailHistoryPerformance.Key(kv.Key, kv.Value)] = now;
            _histPerformanceBusy = true;
            string path = HistPerformancePath();
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<TailHistoryPerformance> updates = new List<TailHistoryPerformance>();
                try
                {
                    List<Bar> calendar = FetchHistPerformanceDaily("sh000001", null, now.Date);
                    DateTime columnDay = calendar == null || calendar.Count == 0 ? now.Date : calendar.Max(b => b.Time.Date);
                    Dictionary<string, Quote> live = null;
                    try { live = MarketData.GetQuotes(batch.Select(kv => kv.Value).Distinct().ToList()); }
                    catch { }
                    foreach (KeyValuePair<DateTime, string> kv in batch)
                    {
                        if (_histPerformanceStopping) break;
                        try
                        {
                            List<Bar> daily = FetchHistPerformanceDaily(kv.Value, new List<DateTime>() { kv.Key }, columnDay);
                            Quote q = null;
                            if (live != null) live.TryGetValue(kv.Value, out q);
                            TailHistoryPerformance v = TailHistoryPerformance.Calculate(kv.Value, kv.Key, daily, calendar, q, DateTime.Now);
                            if (v != null) updates.Add(v);
                        }
                        catch (Exception ex) { ErrLog.Note("HistPerformance.Stock", ex); }
                    }
                    if (updates.Count > 0) TailHistoryPerformance.MergeSave(path, updates);
                }
                catch (Exception ex) { ErrLog.Note("HistPerformance.Refresh", ex); }
                finally
                {
                    try
                    {
                        BeginInvoke((Action)delegate
                        {
                            _histPerformanceBusy = false;
                            if (_histPerformanceStopping || IsDisposed) return;
                            foreach (TailHistoryPerformance v in updates)
                            {
                                string key = TailHistoryPerformance.Key(v.Day, v.Code);
                                TailHistoryPerformance old;
                                _histPerformance.TryGetValue(key, out old);
                                _histPerformance[key] = TailHistoryPerformance.Prefer(old, v);
                            }
                            ApplyHistPerformanceCells();
                        });
                    }
                    catch { _histPerformanceBusy = false; }
                }
            });
        }

        /// <summary>第 6 列 当日收%、第 7 列 次日高%（未定型标「待定」）；没核对过的保持「待核对」。</summary>
        private void PaintHistPerformance(ListViewItem it)
        {
            if (it == null || it.SubItems.Count < 8) return;
            TailHistoryPerformance p;
            if (!_histPerformance.TryGetValue(HistKey(it.SubItems[0].Text, it.Tag as string), out p) || p == null) return;
            it.UseItemStyleForSubItems = false;
            Ui.SetText(it.SubItems[6], p.DayPct == null ? "待数据" : FmtPct(p.DayPct.Value));
            Ui.SetFore(it.SubItems[6], p.DayPct == null ? Color.DimGray : PctColor(p.DayPct.Value));
            if (p.NextHighPct == null)
            {
                Ui.SetText(it.SubItems[7], p.NextDay == DateTime.MinValue ? "待次日数据" : "待数据");
                Ui.SetFore(it.SubItems[7], Color.DimGray);
            }
            else
            {
                Ui.SetText(it.SubItems[7], FmtPct(p.NextHighPct.Value) + (p.Final ? "" : " · 待定"));
                Ui.SetFore(it.SubItems[7], PctColor(p.NextHighPct.Value));
            }
            it.ToolTipText = "当日收% = B日收盘相对前一交易日收盘；次日高% = 下一交易日最高价相对 B日收盘。\r\n" +
                "核对时间：" + p.CheckedAt.ToString("MM-dd HH:mm:ss") + (p.Final ? "；已核对收盘结果" : "；尚未取得完整收盘数据，继续更新");
        }

        private void ApplyHistPerformanceCells()
        {
            if (_lvTailHist == null || _lvTailHist.IsDisposed) return;
            _lvTailHist.BeginUpdate();
            try { foreach (ListViewItem it in _lvTailHist.Items) PaintHistPerformance(it); }
            finally { _lvTailHist.EndUpdate(); ListSort.LiveTouch(_lvTailHist); }
            RefreshHistTitleAvg();
        }

        // ---------------- 本机存档 ∪ 云端缓存 ----------------
        /// <summary>有 N字股/1进2/2进3 本机存档的日期，加上云端缓存里带尾盘记录的日期；新的在前。</summary>
        private List<string> UnifiedTailDates()
        {
            HashSet<string> seen = new HashSet<string>();
            List<string> dates = new List<string>();
            try
            {
                string path = ScanHistory.GetPath();
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        string[] c = line.Split(new char[] { '\t' }, 3);
                        if (c.Length >= 2 && (c[1] == "龙头" || c[1] == "1进2" || c[1] == "2进3") && seen.Add(c[0])) dates.Add(c[0]);
                    }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.UnifiedTailDates", ex); }
            try
            {
                string dir = HistClient.CacheDir();
                if (Directory.Exists(dir))
                    foreach (string f in Directory.GetFiles(dir, "*.json"))
                    {
                        string d = Path.GetFileNameWithoutExtension(f);
                        if (!seen.Contains(d) && MiniJson.Items(File.ReadAllText(f, Encoding.UTF8), "tail").Any()) { seen.Add(d); dates.Add(d); }
                    }
            }
            catch (Exception ex) { ErrLog.Note("ScanPanel.UnifiedTailDates.Cloud", ex); }
            dates.Sort((a, b) => string.CompareOrdinal(b, a));
            return dates;
        }

        /// <summary>N字股存档行：本机同日存档优先；没有时用云端 JSON（null 时读云端缓存）拼成同样的 18 列，synthesized=true。</summary>
        private List<string[]> UnifiedTailRows(string date, string cloudJson, out bool synthesized)
        {
            synthesized = false;
            List<string[]> local = ScanHistory.LoadRows(date, "龙头");
            if (local.Count > 0) return local;
            if (string.IsNullOrEmpty(cloudJson))
            {
                try
                {
                    string f = Path.Combine(HistClient.CacheDir(), date + ".json");
                    if (File.Exists(f)) cloudJson = File.ReadAllText(f, Encoding.UTF8);
                }
                catch { }
            }
            List<string[]> rows = new List<string[]>();
            if (string.IsNullOrEmpty(cloudJson)) return rows;
            foreach (Dictionary<string, string> m in MiniJson.Items(cloudJson, "tail"))
            {
                string code = MarketData.Normalize(Str(m, "sym"));
                if (code.Length == 0) continue;
                rows.Add(new string[] {
                    Str(m, "verdict"), Str(m, "score"), code, Str(m, "name"), Str(m, "closePx"), FmtPctS(Dbl(m, "nowPct")), FmtPctS(Dbl(m, "gapPct")),
                    "-", "-", "-", Str(m, "sector"), "-", "-", "-", "-", "-", Selector.TailHoldDays.ToString(), Str(m, "reasonsText") });
            }
            synthesized = rows.Count > 0;
            return rows;
        }

        /// <summary>云端历史页的 N字股行；非「全部」时与监控页共用筛选。返回显示条数。</summary>
        private int FillUnifiedCloudTail(string date, string json, bool showAll, out int total, out int hidden)
        {
            bool synth;
            List<string[]> rows = UnifiedTailRows(date, json, out synth);
            Dictionary<string, string[]> byCode = new Dictionary<string, string[]>();
            foreach (string[] r in rows) if (r.Length > 10) byCode[r[2]] = r;
            List<HistRec> all = ParseTailRows(date, rows);
            List<HistRec> shown = showAll ? all : ApplyHistFilter(all);
            total = all.Count;
            hidden = total - shown.Count;
            _cloudTailSource = rows.Count == 0 ? "无N字股记录" : (synth ? "云端存档" : "本机选股存档");
            DateTime now = DateTime.Now;
            foreach (HistRec h in shown)
            {
                string[] r; byCode.TryGetValue(h.Code, out r);
                ListViewItem li = new ListViewItem(CloudTailMode);
                li.UseItemStyleForSubItems = false;
                li.SubItems.Add(string.IsNullOrEmpty(h.Score) ? "-" : h.Score);
                li.SubItems.Add(PureCodeOf(h.Code));
                li.SubItems.Add(h.Name);
                li.SubItems.Add(r != null && r[6].Length > 0 ? r[6] : "-");
                for (int i = 0; i < 4; i++) li.SubItems.Add("待核对");
                li.SubItems.Add("-");
                li.SubItems.Add(r != null && r[10].Length > 0 ? r[10] : "-");
                string v = EffectiveHistoryVerdict(h.Verdict, h.Date, h.RejudgeDone, h.RejudgePass, now);
                li.SubItems.Add(v + " · " + h.Reason);
                li.ForeColor = IsBuyVerdict(v) ? Color.FromArgb(150, 40, 40) : Color.FromArgb(90, 90, 95);
                _lvCloud.Items.Add(li);
            }
            return shown.Count;
        }

        /// <summary>监控页筛选变了：云端页正开着 N字股（非「全部」）时按新筛选重排这几行。</summary>
        private void SyncCloudTailFromMonitor()
        {
            if (!_cloudHasTail || _cloudTailAll || _lvCloud == null || _lblCloudSt == null || string.IsNullOrEmpty(_cloudTailDate)) return;
            _lvCloud.BeginUpdate();
            try
            {
                for (int i = _lvCloud.Items.Count - 1; i >= 0; i--)
                    if (_lvCloud.Items[i].Text == CloudTailMode) _lvCloud.Items.RemoveAt(i);
                int total, hidden;
                int shown = FillUnifiedCloudTail(_cloudTailDate, _cloudTailJson, false, out total, out hidden);
                _lblCloudSt.Text = _cloudTailDate + " · N字股尾盘低吸 · " + _cloudTailSource + " · 显示 " + shown + " 条" + (hidden > 0 ? "（其余观察记录选“全部”查看）" : "") + " · 次日涨幅后台核对";
            }
            finally { _lvCloud.EndUpdate(); ListSort.Reapply(_lvCloud); }
            PrepareCloudPerformance(_cloudTailDate);
        }
    }

    /// <summary>N字股监控页的筛选统计（顶部一行汇总）。</summary>
    public class HistFilterInfo
    {
        public bool ShowAll, Ma5On;
        public int Total, Pending, BuyTotal, NewHigh, CutMa5;
        public List<HistRec> Shown;

        public string Summary()
        {
            if (Total == 0) return "暂无历史记录（14:50 尾盘判定后自动记一笔）";
            int shown = Shown == null ? 0 : Shown.Count;
            if (ShowAll) return "共 " + Total + " 条 · 显示全部 " + shown + " 条（含 待判定 / 观望·中等 / 放弃·低分）";
            StringBuilder sb = new StringBuilder();
            sb.Append("共 ").Append(Total).Append(" 条 · 显示 ").Append(shown).Append(" · 可低吸 ").Append(BuyTotal);
            if (NewHigh > 0) sb.Append(" · 现规则重判高分 ").Append(NewHigh);
            if (Pending > 0) sb.Append(" · 待判定 ").Append(Pending).Append("（未显示）");
            if (CutMa5 > 0) sb.Append(Ma5On ? " · 5日线下已藏 " : " · 5日线下 ").Append(CutMa5);
            return sb.ToString();
        }
    }
}
