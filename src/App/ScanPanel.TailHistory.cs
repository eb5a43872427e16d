using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Scan;
using ChanAlert.Data;

namespace ChanAlert.App {
 public partial class ScanPanel : UserControl {
  /// <summary>大单 tab：按净买入占流通市值排序，最多列 40 只。</summary>
  private void FillBig() {
   if (_lvBig == null) return;
   List<string> codes = new List<string>(_bigCodes);   // 拷副本：行情线程会改原表
   // 排序键 = 净买入 / 流通市值（×100）；不同市值的票按绝对额不可比
   Dictionary < string, double > rank = new Dictionary<string, double>();
   Dictionary<string, long> bigBuyC = new Dictionary<string, long>();
   Dictionary<string, long> bigSellC = new Dictionary<string, long>();
   // The lock on _bigLastAmt is held only long enough to copy all three tables, so buy, sell and
   // last-time values come from one consistent moment. Sorting and building rows then run outside
   // the lock.
   Dictionary<string, DateTime> bigLastC = new Dictionary<string, DateTime>();   // 行情线程写这三张表，UI 读前拷个副本（并发枚举会抛异常）
   lock (_bigLastAmt) {
    foreach (KeyValuePair<string, long> kv in _bigBuy) bigBuyC[kv.Key] = kv.Value;
    foreach (KeyValuePair<string, long> kv in _bigSell) bigSellC[kv.Key] = kv.Value;
    foreach (KeyValuePair<string, DateTime> kv in _bigLast) bigLastC[kv.Key] = kv.Value;
   }
   for (int i = 0; i < codes.Count; i++) {
    string cd = codes[i];
    long nb = bigBuyC.ContainsKey(cd) ? bigBuyC[cd] : 0, ns = bigSellC.ContainsKey(cd) ? bigSellC[cd] : 0;
    Pick pk0 = FindPick(cd);
    double cap = pk0 == null ? 0 : pk0.FloatCap;
    // The rank is net buying as a percent of float value. For example, buy 5,000,000, sell
    // 2,000,000 and cap 3,000,000,000 give 0.1. With no pick or a zero cap the rank is 0, so such
    // codes sort among the neutral ones.
    rank[cd] = cap > 0 ? (nb - ns) / cap * 100.0 : 0;
   }
   // The sort is descending: the largest net inflow relative to float comes first, and the biggest
   // net sellers sink to the bottom.
   codes.Sort((a, b2) => { double ra = rank.ContainsKey(a) ? rank[a] : 0, rb = rank.ContainsKey(b2) ? rank[b2] : 0; return rb.CompareTo(ra); });
   _lvBig.BeginUpdate();
   _lvBig.Items.Clear();
   int no = 0;
   for (int i = 0; i < codes.Count; i++) {
    string code = codes[i];
    long nb = bigBuyC.ContainsKey(code) ? bigBuyC[code] : 0, ns = bigSellC.ContainsKey(code) ? bigSellC[code] : 0;
    // Codes with no big-order activity on either side are skipped before numbering. The row number
    // therefore counts only shown rows, and the 40-row cap applies to those.
    if (nb == 0 && ns == 0) continue;
    no++;
    Pick pk = FindPick(code);
    double cap2 = pk == null ? 0 : pk.FloatCap;
    long net = nb - ns;
    long th = BigThreshold(pk);
    ListViewItem it = new ListViewItem(no.ToString());
    it.SubItems.Add(code);
    it.SubItems.Add(pk == null ? "" : pk.Name);
    it.SubItems.Add(pk == null ? "-" : pk.Price.ToString("F2"));
    it.SubItems.Add(pk == null ? "-" : pk.ChangePct.ToString("F2"));
    it.SubItems.Add(BigOrderFeed.Money(nb));
    it.SubItems.Add(BigOrderFeed.Money(ns));
    it.SubItems.Add(BigOrderFeed.Money(net));
    it.SubItems.Add("-");                                      // 回封
    // This is the same formula as the sort key, shown to three decimals. Because the list is
    // sorted on it, this column reads top-down in falling order until the user resorts.
    it.SubItems.Add(cap2 > 0 ? ((net / cap2) * 100.0).ToString("F3") + "%" : "-");
    it.SubItems.Add(pk == null ? "-" : pk.CapText);
    it.SubItems.Add(BigOrderFeed.Money(th));                   // 关注门槛
    it.SubItems.Add(bigLastC.ContainsKey(code) ? bigLastC[code].ToString("HH:mm:ss") : "-");
    it.Tag = code;
    it.UseItemStyleForSubItems = false;
    it.SubItems[0].ForeColor = Color.FromArgb(40, 60, 110);
    it.SubItems[0].Font = _fBoldHist;
    // Only columns 0, 3, 4, 7 and 8 get their own colour or font. This needs
    // UseItemStyleForSubItems to be false, which is set above.
    it.SubItems[7].ForeColor = net > 0 ? BuyColor : (net < 0 ? SellColor : Color.DimGray);
    it.SubItems[7].Font = _fBoldHist;
    it.SubItems[8].ForeColor = net > 0 ? BuyColor : (net < 0 ? SellColor : Color.DimGray);
    if (net > 0) { it.SubItems[3].ForeColor = BuyColor; it.SubItems[4].ForeColor = BuyColor; }
    _lvBig.Items.Add(it);
    if (no >= 40) break;
   }
   _lvBig.EndUpdate();
   // The list sort is reapplied after refilling. Otherwise a column sort the user picked would be
   // lost and the rank order would show.
   ListSort.Reapply(_lvBig);
   UpdatePickBigCells();
  }
  /// <summary>大单 tab 在前台时重填。</summary>
  private void RefreshBigQuotes() {
   try { if (IsBigTabActive()) FillBig(); } catch (Exception ex) { ErrLog.Note("ScanPanel.RefreshBigQuotes", ex); }
  }

  /// <summary>尾盘判定给“可买”类判定（加权/择一命中等）；未完成/观察/失败类都不算入。</summary>
  private static bool IsBuyVerdict(string v) {
   if (string.IsNullOrEmpty(v)) return false;
   // Exclusions are tested before the buy words. A text holding both kinds, such as one marked
   // pending that also mentions a high score, counts as not buyable.
   if (v.IndexOf("待判定") >= 0 || v.IndexOf("放弃") >= 0 || v.IndexOf("低分") >= 0 || v.IndexOf("观望") >= 0 || v.IndexOf("中等") >= 0) return false;
   return v.IndexOf("可低吸") >= 0 || v.IndexOf("高分") >= 0 || v.IndexOf("精选") >= 0;
  }

  /// <summary>空或“待判定”的判定算未定型。</summary>
  private static bool IsPendingVerdict(string v) {
   return string.IsNullOrEmpty(v) || v.IndexOf("待判定") >= 0;
  }
  /// <summary>收盘重判已做且通过，并且这天已定型：日期严格更早，或当天且 now ≥ 15:05。</summary>
  internal static bool CompletedPendingPass(string date, bool rejudgeDone, bool rejudgePass, DateTime now) {
   if (!rejudgeDone || !rejudgePass) return false;
   DateTime d;
   if (!DateTime.TryParse(date, out d)) return false;
   // A day counts as settled only once it is over: either an earlier date, or today at or after
   // 15:05. Before that, a passing close rejudge can still change.
   return d.Date < now.Date || (d.Date == now.Date && now.TimeOfDay >= new TimeSpan(15, 5, 0));
  }
  internal static string EffectiveHistoryVerdict(string verdict, string date, bool rejudgeDone, bool rejudgePass, DateTime now) {
   if (IsPendingVerdict(verdict) && CompletedPendingPass(date, rejudgeDone, rejudgePass, now)) return "✔ 高分（收盘重判）";
   return string.IsNullOrEmpty(verdict) ? "-" : verdict;
  }
  private double HistStopPct() {
   double s = _cfg != null ? _cfg.StopLossPct : 0;
   // A missing config or a non-positive stop setting falls back to a 3% stop.
   return s > 0 ? s : 3.0;
  }
  /// <summary>「真·触发止损」判定，取两处信号：
  ///   - 已回写的盘中最低跌幅，低到 -止损% 以下就是真触发；
  ///   - 规则标签里带「止损」字样，是兜底。</summary>
  private bool HistStopFired(string key) {
   double stop = HistStopPct();
   double minC;
   // The 1e-9 tolerance lets a minimum of exactly -stop count as hit. With stop 3, a stored -3.0
   // fires even if rounding left it a hair above.
   if (_histMinClosePct.TryGetValue(key, out minC) && minC <= -(stop) + 1e-9) return true;
   string tag;
   if (_histRuleTag.TryGetValue(key, out tag) && !string.IsNullOrEmpty(tag) && tag.IndexOf("止损") >= 0) return true;
   return false;
  }
  /// <summary>把历史原始记录按当前筛选过滤成要显示的列表。
  /// 藏掉未定型的“待判定”（收盘重判通过的放行）和非可买记录；勾了 5 日线时再去掉已知跌破的。</summary>
  private List<HistRec> ApplyHistFilter(List<HistRec> all) { return ApplyHistFilter(all, null); }
  private List<HistRec> ApplyHistFilter(List<HistRec> all, HistFilterInfo info) {
   bool showAll = _chkHistAll != null && _chkHistAll.Checked;
   bool ma5 = _chkTailMa5 != null && _chkTailMa5.Checked;
   if (info != null) { info.ShowAll = showAll; info.Ma5On = ma5; info.Total = all == null ? 0 : all.Count; }
   if (all == null) return new List<HistRec>();
   // When "show all" is ticked, the caller gets the same list instance rather than a copy. Only
   // info.Shown is a separate list.
   if (showAll) { if (info != null) info.Shown = new List<HistRec>(all); return all; }
   List<HistRec> res = new List<HistRec>();
   DateTime now = DateTime.Now;
   for (int i = 0; i < all.Count; i++) {
    HistRec rec = all[i];
    bool pend = IsPendingVerdict(rec.Verdict);
    bool rejudged = pend && CompletedPendingPass(rec.Date, rec.RejudgeDone, rec.RejudgePass, now);
    // Pending records are hidden unless a settled close rejudge passed them. They are counted in
    // info.Pending so the summary can mention them.
    if (pend && !rejudged) { if (info != null) info.Pending++; continue; }
    bool isBuy = IsBuyVerdict(rec.Verdict);
    bool isNew = rec.RejudgeDone && rec.RejudgePass;
    // A rejudge pass alone keeps a record even when its verdict is not a buy word. Such records
    // are tallied as NewHigh, not BuyTotal.
    if (!isBuy && !isNew) continue;
    if (info != null) { if (isBuy) info.BuyTotal++; else info.NewHigh++; }
    if (ma5) {
     string key = HistKey(rec.Date, rec.Code);
     bool aboveFlag;                       // 没有判定结果一律放行
     // Only a known "below MA5" result drops a record. Codes with no entry in _histAbove5B stay
     // visible.
     if (_histAbove5B.TryGetValue(key, out aboveFlag) && !aboveFlag) { if (info != null) info.CutMa5++; continue; }
    } else if (info != null) {
     string key = HistKey(rec.Date, rec.Code);
     bool aboveFlag;
     if (_histAbove5B.TryGetValue(key, out aboveFlag) && !aboveFlag) info.CutMa5++;
    }
    res.Add(rec);
   }
   if (info != null) info.Shown = res;
   return res;
  }

  /// <summary>按指定日期重算尾盘表里每只票收盘相对 5 日线的位置（后台拉日 K），写回对应列。</summary>
  private void RecomputeTailMa5ForDate(string date) {
   if (_lvTail == null || _lvTail.Items.Count == 0) return;
   DateTime d0;
   if (!DateTime.TryParse(date, out d0)) return;
   List<string> codes = new List<string>();
   List<ListViewItem> items = new List<ListViewItem>();
   foreach (ListViewItem it in _lvTail.Items) { string code = it.Tag as string; if (!string.IsNullOrEmpty(code)) { codes.Add(code); items.Add(it); } }
   if (codes.Count == 0) return;
   Thread th = new Thread(() => {
    Dictionary<string, string> res = new Dictionary<string, string>();
    for (int k = 0; k < codes.Count; k++) {
     try {
      List<Bar> bars = MarketData.GetKline(codes[k], Period.Day, 280); if (bars == null) continue;
      int idx = -1; for (int i = 0; i < bars.Count; i++) { if (bars[i].Time.Date == d0.Date) { idx = i; break; } }
      // idx must be at least 5 because the previous MA5 reads bars idx-5 through idx-1. A date
      // missing from the bars leaves idx at -1 and is skipped too.
      if (idx < 5) continue;                                   // 历史不够 5 天均线
      double ma5 = 0, ma5prev = 0;
      for (int i = idx - 4; i <= idx; i++) ma5 += bars[i].Close;
      ma5 /= 5.0;
      for (int i = idx - 5; i <= idx - 1; i++) ma5prev += bars[i].Close;
      ma5prev /= 5.0;
      double close = bars[idx].Close;
      // The arrow shows only rising or not rising. A falling average also gets the flat arrow.
      string arrow = ma5 > ma5prev ? "↑" : "→";
      // Averages of 100 or more are shown without decimals to keep the column narrow.
      string ms = ma5 >= 100 ? ma5.ToString("F0") : ma5.ToString("F2");
      res[codes[k]] = (close >= ma5 ? "✔站上 " : "✘跌破 ") + ms + arrow;
     } catch { }
    }
    Action write = delegate() {
     try {
      if (_lvTail == null) return;
      _lvTail.BeginUpdate();
      for (int i = 0; i < items.Count; i++) {
       string v;
       if (!res.TryGetValue(codes[i], out v)) continue;
       ListViewItem it = items[i];
       // The result goes into column 14. Rows built with fewer subitems are left alone.
       if (it.SubItems.Count <= 14) continue;
       // Unchanged text is skipped so the sort reapplied below is not churned by no-op writes.
       if (it.SubItems[14].Text == v) continue;
       Ui.SetText(it.SubItems[14], v);
       Ui.SetFore(it.SubItems[14], v.StartsWith("✔") ? BuyColor : SellColor);
      }
      _lvTail.EndUpdate();
      ListSort.Reapply(_lvTail);
     } catch { }
    };
    // BeginInvoke throws once the control's handle is gone. The result is then just dropped,
    // because the panel has closed.
    try { BeginInvoke(write); } catch { }
   }); th.IsBackground = true; th.Start();
  }
  private void OnHistFilterChanged() {
   try { RebuildHistList(); }
   catch (Exception ex) { ErrLog.Note("ScanPanel.OnHistFilterChanged", ex); }
  }
  private void RebuildHistList() {
   try {
    if (_lvTailHist == null) return;
    if (_histRecs == null || _histRecs.Count == 0) {
     // 首次加载完成前,别让筛选变化先报“0条记录”
     if (_lblHistSum != null && !_histLoaded) _lblHistSum.Text = "正在读历史记录 ...";
     else ShowHistSummary(new HistFilterInfo());
     return;
    }
    HistFilterInfo info = new HistFilterInfo();
    // The filter always runs on the full raw list, so toggling a checkbox off restores the records
    // the last run hid.
    List<HistRec> recs = ApplyHistFilter(_histRecs, info);   // 每次从原始记录重算一次
    FillTailHist(recs);
    ShowHistSummary(info);
    SyncCloudTailFromMonitor();
   } catch (Exception ex) { ErrLog.Note("ScanPanel.RebuildHistList", ex); }
  }
  private void ShowHistSummary(HistFilterInfo info) {
   if (_lblHistSum == null || info == null) return;
   try { string t = info.Summary(); if (_lblHistSum.Text != t) _lblHistSum.Text = t; } catch { }
  }
  /// <summary>从文本里取首个数字（含小数部分）。</summary>
  private static double FirstNum(string s) {
   if (string.IsNullOrEmpty(s)) return 0;
   int i = 0;
   while (i < s.Length && !char.IsDigit(s[i]) && s[i] != '-' && s[i] != '.') i++;
   StringBuilder sb = new StringBuilder();
   while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || (s[i] == '-' && sb.Length == 0))) { sb.Append(s[i]); i++; }
   double v = 0; double.TryParse(sb.ToString(), out v); return v;
  }
  private static string HistKey(string date, string code) { return date + "|" + code; }
  /// <summary>老记录里的「第一波+NNN%」多乘了 100，这里除回去。</summary>
  private static string FixOldWaveText(string s) {
   if (string.IsNullOrEmpty(s) || s.IndexOf("第一波+") < 0) return s;
   int pos = s.IndexOf("第一波+");
   int guard = 0;
   // The guard caps the scan at 20 matches, so a malformed text cannot loop without end.
   while (pos >= 0 && guard++ < 20) {
    // The 4 skips the marker itself, which is four characters long.
    int st = pos + 4;
    int en = st;
    while (en < s.Length && char.IsDigit(s[en])) en++;
    if (en > st && en < s.Length && s[en] == '%') {
     double v = 0; double.TryParse(s.Substring(st, en - st), out v);
     // Only values of 100 or more are rescaled. For example, "第一波+3500%" becomes "第一波+35%", while
     // "第一波+35%" is left as is.
     if (v >= 100) {
      string fixedText = "第一波+" + (v / 100.0).ToString("F0") + "%";
      s = s.Substring(0, pos) + fixedText + s.Substring(en + 1);
      // The search resumes after the inserted text, so a shortened value is never scaled a second
      // time.
      pos = s.IndexOf("第一波+", pos + fixedText.Length);
      continue;
     }
    }
    pos = s.IndexOf("第一波+", en > pos ? en : pos + 1);
   }
   return s;
  }
  /// <summary>同一只票的“可买”日期相隔不超过 4 天算连续，记下每条是连续第几天。</summary>
  private void BuildHistRun(List<HistRec> recs) {
   _histRun.Clear();
   try {
    Dictionary<string, List<DateTime>> byCode = new Dictionary<string, List<DateTime>>();
    for (int i = 0; i < recs.Count; i++) {
     DateTime dt;
     if (!IsBuyVerdict(recs[i].Verdict) || !DateTime.TryParse(recs[i].Date, out dt)) continue;
     List<DateTime> lst;
     if (!byCode.TryGetValue(recs[i].Code, out lst)) { lst = new List<DateTime>(); byCode[recs[i].Code] = lst; }
     // Duplicate dates for one code are dropped, so two records on the same day do not raise the
     // run count.
     if (!lst.Contains(dt)) lst.Add(dt);
    }
    foreach (KeyValuePair<string, List<DateTime>> kv in byCode) {
     kv.Value.Sort();
     int run = 0;
     DateTime prev = DateTime.MinValue;
     for (int j = 0; j < kv.Value.Count; j++) {
      DateTime cur = kv.Value[j];
      // A gap of up to 4 calendar days continues a run, so Friday to Tuesday still counts as
      // consecutive. A 7-day gap restarts the count at 1.
      if (run > 0 && (cur - prev).TotalDays <= 4) run++; else run = 1;
      // The key uses yyyy-MM-dd. RunTag lookups match only when record dates use that same format.
      _histRun[HistKey(cur.ToString("yyyy-MM-dd"), kv.Key)] = run;
      prev = cur;
     }
    }
   } catch (Exception ex) { ErrLog.Note("ScanPanel.BuildHistRun", ex); }
  }
  private string RunTag(string date, string code) {
   int run;
   // Single days get no tag. Only runs of two or more show "连N天".
   if (!_histRun.TryGetValue(HistKey(date, code), out run) || run < 2) return "";
   return "  连" + run + "天";
  }
  /// <summary>把一天的尾盘表格行解析成历史记录；缺止损/目标价时按基准价和默认比例补上。</summary>
  private static List<HistRec> ParseTailRows(string date, List<string[]> rows) {
   List<HistRec> list = new List<HistRec>();
   if (rows == null) return list;
   for (int i = 0; i < rows.Count; i++) {
    string[] c = rows[i];
    if (c == null || c.Length < 5) continue;
    HistRec rec = new HistRec();
    rec.Date = date;
    rec.Verdict = c[0];
    rec.Score = c[1];
    rec.Code = c[2];
    rec.Name = c[3];
    rec.BaseText = c[4];
    int n = c.Length;
    // Stop, target and reason are taken from the end of the row, so rows with extra middle columns
    // still parse. Rows need at least five cells.
    rec.StopText = c[n - 4];
    rec.TargetText = c[n - 3];
    rec.Reason = FixOldWaveText(c[n - 1]);
    if (string.IsNullOrEmpty(rec.Code)) continue;
    // Pullback, days and board columns exist only in rows wider than nine cells. In narrower rows
    // they keep their defaults.
    if (c.Length > 9) {
     rec.PullPct = FirstNum(c[7]) / 100.0;
     rec.PullDays = (int)FirstNum(c[8]);
     rec.Boards = (int)FirstNum(c[9]);
    }
    if (!string.IsNullOrEmpty(rec.Reason)) {
     int w = rec.Reason.IndexOf("第一波+");
     if (w >= 0) {
      double wave = FirstNum(rec.Reason.Substring(w)) / 100.0;
      // The first-wave percent is divided by 100 once. If the result is still 1 or more, the text
      // held the old ×100 value and is divided again.
      if (wave >= 1) wave /= 100.0;
      rec.Wave1 = wave;
     }
    }
    double bas = 0;
    double.TryParse(rec.BaseText, out bas);
    rec.Base = bas;
    rec.Stop = FirstNum(rec.StopText);
    rec.Target1 = FirstNum(rec.TargetText);
    if (bas > 0) {
     // A missing stop or target is derived from the base price. For example, base 10.00 with a 3%
     // stop gives 9.7.
     if (rec.Stop <= 0) rec.Stop = Math.Round(bas * (1 - Selector.StopLossPct / 100.0), 3);
     if (rec.Target1 <= 0) rec.Target1 = Math.Round(bas * (1 + Selector.Target1Pct / 100.0), 3);
    }
    list.Add(rec);
   }
   return list;
  }
  private bool IsTailHistTabActive() {
   try {
    if (_tabs == null || _lvTailHist == null) return false;
    TabPage sel = _tabs.SelectedTab;
    return sel != null && sel.Controls.Contains(_lvTailHist);
   } catch { return false; }
  }
  private void EnsureTailHist() {
   if (_lvTailHist == null) return;
   if (!IsTailHistTabActive()) return;
   if (_histBusy) return;                       // 正在加载中,别重入
   // The history reloads when the calendar day changes, not only on first use, so a panel left
   // open overnight picks up new records.
   if (!_histLoaded || _histLoadDay != DateTime.Now.Date) ReloadTailHist();
   EnsureHistPerformance();
  }

  // ---- 复盘云端历史 ----
  private void SafeUI(Action a) {
   try { if (_lvCloud == null || !_lvCloud.IsHandleCreated) return; if (_lvCloud.InvokeRequired) _lvCloud.BeginInvoke(a); else a(); } catch { }
  }
  private bool IsCloudTabActive() {
   if (_tabs == null || _lvCloud == null) return false;
   TabPage sel = _tabs.SelectedTab;
   return sel != null && sel.Controls.Contains(_lvCloud);
  }
  private void EnsureCloudTab() {
   if (_lvCloud == null || _cmbCloudDate == null) return;
   if (!IsCloudTabActive()) return;     // 别在后台偷拉
   if (_cloudDatesLoaded) return;
   // The flag is set before the fetch starts. The date list is therefore requested once per panel,
   // even if the server does not answer.
   _cloudDatesLoaded = true;
   string selectedDate = _cmbCloudDate.SelectedItem as string;
   _lblCloudSt.Text = "正在从服务器拉日期列表 ...";
   ThreadPool.QueueUserWorkItem(delegate {
    List<string> dates = HistClient.FetchDates();
    // 云端列表 ∪ 本地尾盘记录的日期
    List<string> tails = UnifiedTailDates();
    Dictionary<string, bool> seen = new Dictionary<string, bool>();
    List<string> all = new List<string>();
    // Only 10-character cloud dates are taken, which matches the yyyy-MM-dd form. Local dates are
    // merged as they are.
    if (dates != null) foreach (string d in dates) { if (d.Length == 10 && !seen.ContainsKey(d)) { seen[d] = true; all.Add(d); } }
    foreach (string d in tails) if (!seen.ContainsKey(d)) { seen[d] = true; all.Add(d); }
    all.Sort(); all.Reverse();   // 最新在前
    SafeUI(delegate {
     if (_cmbCloudDate == null) return;
     _cmbCloudDate.Items.Clear();
     foreach (string d in all) _cmbCloudDate.Items.Add(d);
     if (all.Count > 0) {
      // The user's earlier selection is kept if it is still in the refreshed list. Otherwise the
      // newest date is selected.
      int want = string.IsNullOrEmpty(selectedDate) ? -1 : all.IndexOf(selectedDate);
      _cmbCloudDate.SelectedIndex = want >= 0 ? want : 0;
      _lblCloudSt.Text = (dates != null ? "云端 " + dates.Count + " 天" : "服务器连不上（显示本地缓存）") + " · 共 " + all.Count + " 天可看";
     } else {
      _lblCloudSt.Text = "暂无云端记录（服务器和本地缓存都没有。机器人每个交易日 9:25 出结果）";
     }
    });
   });
  }

  private void OnCloudDateChanged() {
   if (_cmbCloudDate == null) return;
   string d = _cmbCloudDate.SelectedItem as string;
   if (string.IsNullOrEmpty(d)) return;
   FillCloud(d);
  }

  private void FillCloud(string date) {
   if (_lvCloud == null) return;
   _lblCloudSt.Text = "正在拉取 " + date + " ...";
   // Each request takes a new generation number. A slow reply for an older date is then discarded
   // instead of overwriting a newer one.
   int gen = ++_cloudGen;
   _cloudHasTail = false;
   ThreadPool.QueueUserWorkItem(delegate {
    bool fromCloud;
    string json = HistClient.GetDay(date, out fromCloud);
    SafeUI(delegate {
     if (_lvCloud == null) return;
     if (gen != _cloudGen) return;          // 已有更新的请求发出，丢弃本结果
     _lvCloud.BeginUpdate();
     try {
      _lvCloud.Items.Clear();
      // Returning here still runs the finally block, so EndUpdate and the sort reapply are never
      // skipped.
      if (json == null && !ScanHistory.HasRows(date, "龙头")) { _lblCloudSt.Text = date + " · 暂无数据（云端没有这天的记录，本地缓存也没有）"; return; }
      json = json ?? "{}";
      int shown = 0;
      string curMode = _cmbCloudMode != null && _cmbCloudMode.SelectedItem != null ? (_cmbCloudMode.SelectedItem as string) : "全部";
      if (string.IsNullOrEmpty(curMode)) curMode = "全部";
      bool wantWS = curMode == "全部" || curMode == "⚡弱转强";
      bool want12 = curMode == "全部" || curMode == "1进2";
      bool want23 = curMode == "全部" || curMode == "2进3";
      bool wantFt = curMode == "全部" || curMode == "今日精选";
      bool wantTail = curMode == "全部" || curMode == "N字股尾盘低吸";
      bool wantComplete = curMode == "全部";
      int hidden = 0;   // 观察池/低分的条数：按模式藏起来了，记着让状态栏说一声
      if (wantWS)
       foreach (Dictionary<string, string> di in MiniJson.Items(json, "weakStrong")) {
        string sym = Str(di, "sym"), nm = Str(di, "name");
        if (sym.Length == 0) continue;
        ListViewItem li = new ListViewItem("⚡弱转强");
        // The code column shows the last six characters of sym, which drops any market prefix.
        li.SubItems.Add("-"); li.SubItems.Add(sym.Substring(sym.Length - 6)); li.SubItems.Add(nm);
        li.SubItems.Add(FmtPctS(Dbl(di, "gapPct")));
        double cl = Dbl(di, "closePx");
        li.SubItems.Add(cl > 0 ? cl.ToString("F2") : "-");
        double nowp = Dbl(di, "nowPct");
        // Values at -900 or below are treated as absent and shown as "-".
        li.SubItems.Add(nowp > -900 ? FmtPctS(nowp) : "-");    // 现在
        if (nowp > -900) li.SubItems[6].ForeColor = (nowp >= 0 ? BuyColor : SellColor);
        double hi = Dbl(di, "highPct");       // 盘中最高
        li.SubItems.Add(hi > -900 ? FmtPctS(hi) : "-");
        double nh = Dbl(di, "nextHighPct"); li.SubItems.Add(nh > -900 ? FmtPctS(nh) : "-");
        if (nh > -900) li.SubItems[8].ForeColor = (nh >= 0 ? BuyColor : SellColor);
        li.SubItems.Add("-");
        li.SubItems.Add("-");                 // 回封
        li.SubItems.Add(Str(di, "kind") + " · 高开" + FmtPctS(Dbl(di, "gapPct")) + "%" +
          (hi > -900 ? " · 最高" + FmtPctS(hi) + "%" : "") + (Str(di, "reasonsText").Length > 0 ? " · " + Str(di, "reasonsText") : ""));
        li.ForeColor = Color.FromArgb(0, 130, 200); li.UseItemStyleForSubItems = false;
        _lvCloud.Items.Add(li);
        shown++;
       }
      if (want12) shown += FillCloudLian(json, "lian12", "1进2", fromCloud);
      if (want23) shown += FillCloudLian(json, "lian23", "2进3", fromCloud);
      if (wantFt)
       foreach (Dictionary<string, string> di in MiniJson.Items(json, "featured")) {
        ListViewItem li = MakeCloudLianItem(di, "精选" + (Str(di, "grp") == "2" ? "(2进3)" : "(1进2)"));
        if (li != null) { li.ForeColor = Color.FromArgb(150, 80, 0); _lvCloud.Items.Add(li); shown++; }
       }
      int curTot = 0;
      if (wantTail) shown += FillUnifiedCloudTail(date, json, wantComplete, out curTot, out hidden);
      _cloudHasTail = wantTail;
      _cloudTailAll = wantComplete;
      _cloudTailDate = date;
      _cloudTailJson = json;
      string at = MiniJson.Str(json, "judgedAt"), tag2 = "";
      if (at.Length >= 16) {
       // judgedAt is read by fixed positions: characters 11 to 15 are HH:mm and characters 5 to 15
       // are MM-dd HH:mm. The ordinal comparison works because the hours are zero-padded.
       string hm = at.Substring(11, 5); bool afterClose = string.CompareOrdinal(hm, "15:00") >= 0;
       tag2 = " · 判定 " + at.Substring(5, 11) + (afterClose ? "（已收盘定型）" : "（盘中快照 —— 当日%还不是收盘涨幅，15:05 定型后才变）");
      }
      _lblCloudSt.Text = date + " · " + curMode + " · " + (fromCloud ? "云端拉取" : "本地缓存（服务器没应答）") + " · 共 " + shown + " 条" + tag2 + (shown == 0 ? "（这天这个模式没有出票）" : "") + (hidden > 0 ? "（观察池/低分 " + hidden + " 只未入选，选「全部」可看）" : "");
      // In tail mode this text replaces the status line built just above, and names the tail
      // source instead of cloud or cache.
      if (wantTail) _lblCloudSt.Text = date + " · " + curMode + " · " + _cloudTailSource + " · 显示 " + shown + " 条" + (hidden > 0 ? "（其余观察记录选“全部”查看）" : "") + " · 次日涨幅后台核对";
      PrepareCloudPerformance(date);
     } finally { _lvCloud.EndUpdate(); ListSort.Reapply(_lvCloud); }
    });
   });
  }
  private int FillCloudLian(string json, string path, string modeText, bool fromCloud) {
   int n = 0;
   foreach (Dictionary<string, string> di in MiniJson.Items(json, path)) {
    ListViewItem li = MakeCloudLianItem(di, modeText);
    if (li != null) { _lvCloud.Items.Add(li); n++; }
   }
   return n;
  }
 }
}
