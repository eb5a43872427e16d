using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

using ChanAlert.Data;
using ChanAlert.Scan;
using ChanAlert.Core;

namespace ChanAlert.App
{
    public partial class ScanPanel : UserControl
    {
        private ListViewItem MakeCloudLianItem(Dictionary<string, string> m, string modeText)
        {
            string sym = Str(m, "sym");
            // A null return means the row is skipped by the caller.
            if (sym.Length == 0) return null;
            ListViewItem it = new ListViewItem(modeText);
            // Without this, the per-column ForeColor settings below are ignored.
            it.UseItemStyleForSubItems = false;
            it.SubItems.Add(Str(m, "scoreRaw").Length > 0 ? Str(m, "scoreRaw") : "-");
            // Keeps the last six characters; shorter symbols stay whole.
            it.SubItems.Add(sym.Length >= 6 ? sym.Substring(sym.Length - 6) : sym);
            it.SubItems.Add(Str(m, "name"));
            double gap = Dbl(m, "auctionGapPct");
            it.SubItems.Add(gap > -900 ? FmtPctS(gap) : "-");
            double closePx = Dbl(m, "closePx");
            it.SubItems.Add(closePx > 0 ? closePx.ToString("F2") : "-");
            double nowPct = Dbl(m, "nowPct");
            it.SubItems.Add(nowPct > -900 ? FmtPctS(nowPct) : "-");
            // Column indices follow the Add order: 0 mode, 1 score, 2 sym, 3 name, 4 gap, 5 close,
            // 6 now, 7 high, 8 next high. Inserting a column shifts them.
            if (nowPct > -900) it.SubItems[6].ForeColor = nowPct >= 0 ? BuyColor : SellColor;
            double highPct = Dbl(m, "highPct");
            it.SubItems.Add(highPct > -900 ? FmtPctS(highPct) : "-");
            double nextHighPct = Dbl(m, "nextHighPct");
            it.SubItems.Add(nextHighPct > -900 ? FmtPctS(nextHighPct) : "-");
            if (nextHighPct > -900) it.SubItems[8].ForeColor = nextHighPct >= 0 ? BuyColor : SellColor;
            it.SubItems.Add(Str(m, "firstSeal").Length > 0 ? Str(m, "firstSeal") : "-");
            it.SubItems.Add(Str(m, "sector").Length > 0 ? Str(m, "sector") : "-");
            it.SubItems.Add(Str(m, "reasonsText"));
            return it;
        }

        private static string Str(Dictionary<string, string> m, string k)
        {
            string v;
            if (m != null && m.TryGetValue(k, out v)) return v ?? "";
            return "";
        }

        /// <summary>取数值字段；缺失/"null"/无法解析时返回 -999。</summary>
        private static double Dbl(Dictionary<string, string> m, string k)
        {
            string s = Str(m, k);
            // -999 marks a missing value; callers test > -900 and show "-".
            if (s.Length == 0 || s == "null") return -999;
            double v;
            return double.TryParse(s, out v) ? v : -999;
        }

        private static string FmtPctS(double v)
        {
            if (v < -900) return "-";
            return (v >= 0 ? "+" : "") + v.ToString("F1");
        }

        public void ReloadTailHist()
        {
            // Guards against re-entry; the flag is cleared in finally even if loading throws.
            if (_lvTailHist == null || _histBusy) return;
            _histBusy = true;
            try
            {
                List<HistRec> recs = new List<HistRec>();
                List<string> dates = UnifiedTailDates();
                // The 300 cap is only checked before each day, and a day's rows are added whole.
                // So the total can go past 300 by up to one day's rows.
                for (int d = 0; d < dates.Count && recs.Count < 300; d++)
                {
                    DateTime _hd;
                    // Dates come newest first, so the first date before HistEraStart ends the
                    // whole loop. A date that fails to parse is never treated as old and is still
                    // read.
                    if (DateTime.TryParse(dates[d], out _hd) && _hd < HistEraStart) break;   // 日期倒序: 遇到更早的就整体结束
                    string f = dates[d];
                    bool fromXml;
                    List<string[]> rows = UnifiedTailRows(f, null, out fromXml);
                    if (rows == null || rows.Count == 0) continue;
                    recs.AddRange(ParseTailRows(f, rows));
                }
                _histLoadDay = DateTime.Now.Date;
                _histRecs = recs;
                // This must run after _histRecs is assigned. The cache loader uses FindHistRec on
                // _histRecs to restore indicators and re-score records; run earlier, nothing would
                // be matched.
                LoadHistRangeCache();                       // 叠加加载缓存的区间数据, 不重算
                BuildHistRun(recs);                        // 连续入选编号
                _histLoaded = true;
                RebuildHistList();
            }
            catch (Exception _ex) { ErrLog.Note("ScanPanel.ReloadTailHist", _ex); }
            finally { _histBusy = false; }
        }
        #region 尾盘低吸 K 线页历史数据 + 缓存

        /// <summary>按现规则重判：先查一票否决项，再按综合分判高/中/低。</summary>
        private static void RejudgeDecide(HistRec hr)
        {
            if (hr == null) return;
            List<string> bad = new List<string>();
            if (hr.Amp > Selector.MaxAmpHard) bad.Add("振幅" + hr.Amp.ToString("F1") + "%>" + Selector.MaxAmpHard.ToString("F1") + "%");
            if (hr.Today < -5) bad.Add("当日跌" + hr.Today.ToString("F1") + "%(仍在杀跌)");
            if (hr.Shrink > 1.3 && hr.Today < 0) bad.Add("放量下跌(出逃特征)");
            if (hr.Amp > 9) bad.Add("振幅" + hr.Amp.ToString("F1") + "%(分歧剧烈)");
            if (hr.Ma20Dev < -5) bad.Add("跌破20日线" + hr.Ma20Dev.ToString("F1") + "%(趋势破坏)");
            if (hr.Ma20Dev < -15) bad.Add("破20日线超15%(趋势已坏)");
            if (hr.NewLow == 1 && hr.Today < -1.5) bad.Add("创5日新低且今日续跌");
            if (hr.Boards >= 4) bad.Add(hr.Boards + "板+(高位板回调)");
            if (hr.Wave1 > 0.6) bad.Add("第一波+" + (hr.Wave1 * 100).ToString("F0") + "%(涨幅过大)");
            // This is set before the veto return, so vetoed records also count as done in the
            // progress suffix.
            hr.RejudgeDone = true;
            // Any single veto ends the judgment before scoring, and the record fails.
            if (bad.Count > 0) { hr.RejudgePass = false; hr.RejudgeWhy = "✘ 低分 · " + JoinBad(bad); return; }
            double score = 0;
            // The maximum total is 20+20+15+15+15+8+7 = 100. Example: PullDays 4 (14), Shrink 0.5
            // (20), PullPct 0.25 with NewLow 0 and ClosePos 50 (15), Today -0.8 (15), PullPct
            // again (15), Boards 1 (8), Wave1 0.3 (5) gives 92, which is 高分.
            if (hr.PullDays >= 6) score += 20; else if (hr.PullDays >= 4) score += 14; else if (hr.PullDays == 3) score += 10; else if (hr.PullDays == 2) score += 6; else score += 2;
            if (hr.Shrink >= 0.40 && hr.Shrink < 0.55) score += 20; else if (hr.Shrink >= 0.55 && hr.Shrink < 0.70) score += 17; else if (hr.Shrink < 0.40) score += 12; else if (hr.Shrink < 0.90) score += 14; else if (hr.Shrink <= 1.10) score += 10; else score += 4;
            // A deep pullback (≥20%) scores on new-low and close position instead of MA20
            // deviation.
            if (hr.PullPct >= 0.20) { if (hr.NewLow != 1) score += 8; if (hr.ClosePos >= 40) score += 7; }
            else { double d = hr.Ma20Dev; if (d >= -3 && d <= 2) score += 15; else if (d > 2 && d <= 8) score += 13; else if (d >= -8) score += 11; else if (d >= -15) score += 6; else score += 2; }
            if (hr.Today > -1.5 && hr.Today <= 0) score += 15; else if (hr.Today > -4 && hr.Today <= -1.5) score += 12; else if (hr.Today > 0 && hr.Today <= 1) score += 9; else if (hr.Today > 1 && hr.Today <= 3) score += 6; else if (hr.Today > 3) score += 4; else score += 3;
            if (hr.PullPct >= 0.20 && hr.PullPct < 0.35) score += 15; else if (hr.PullPct >= 0.35) score += 3; else if (hr.PullPct >= 0.08) score += 9; else score += 5;
            // Boards 0, 2 and 3 all score 6; 4 or more is already vetoed.
            if (hr.Boards == 1) score += 8; else if (hr.Boards <= 3) score += 6;
            if (hr.Wave1 < 0.25) score += 7; else if (hr.Wave1 < 0.40) score += 5; else score += 3;
            int sc = (int)Math.Round(score); if (sc > 100) sc = 100;
            string grade = sc >= 85 ? "高分" : sc >= 75 ? "中等" : "低分";
            string gateWhy = "";
            // 当日涨幅>5%不追涨：高分降为「中等」
            if (hr.Today > 5 && grade == "高分") { grade = "中等"; gateWhy = "（当日+" + hr.Today.ToString("F1") + "%涨幅过大, 不追）"; }
            hr.RejudgePass = (grade == "高分");
            if (grade == "高分") hr.RejudgeWhy = "✔ 现规则高分 " + sc + "分（可低吸）";
            else if (grade == "中等") hr.RejudgeWhy = "△ 现规则中等 " + sc + "分" + (gateWhy.Length > 0 ? gateWhy : "（距高分差" + (85 - sc) + "分）");
            else hr.RejudgeWhy = "✘ 现规则低分 " + sc + "分";
        }

        private static string JoinBad(List<string> bad)
        {
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < bad.Count; i++) { if (i > 0) b.Append(" / "); b.Append(bad[i]); }
            return b.ToString();
        }

        private HistRec FindHistRec(string key)
        {
            for (int i = 0; i < _histRecs.Count; i++)
                if (HistKey(_histRecs[i].Date, _histRecs[i].Code) == key) return _histRecs[i];
            return null;
        }

        private void FillTailHist(List<HistRec> recs)
        {
            DateTime today = DateTime.Now;
            _lvTailHist.BeginUpdate();
            try
            {
                _lvTailHist.Items.Clear();
                for (int i = 0; i < recs.Count; i++)
                {
                    HistRec hr = recs[i];
                    string key = HistKey(hr.Date, hr.Code);
                    if (hr.Base > 0) _histBase[key] = hr.Base;
                    string verdict = EffectiveHistoryVerdict(hr.Verdict, hr.Date, hr.RejudgeDone, hr.RejudgePass, today);
                    ListViewItem it = new ListViewItem(hr.Date);
                    it.SubItems.Add(hr.Code);
                    it.SubItems.Add(hr.Name);
                    it.SubItems.Add(string.IsNullOrEmpty(hr.Score) ? "-" : hr.Score);
                    it.SubItems.Add(verdict + RunTag(hr.Date, hr.Code));                   // 尾盘结论 + 连续入选编号
                    it.SubItems.Add(hr.Base > 0 ? hr.Base.ToString("F2") : "-");   // index5 当时尾盘价
                    it.SubItems.Add("待核对");                                      // index6 次日最高
                    it.SubItems.Add("待核对");                                      // index7 次日最低
                    it.SubItems.Add(hr.RejudgeDone ? hr.RejudgeWhy : "…");          // index8 现规则重判
                    // The middle grade is detected by the "中等" text. Veto text says 低分 and gets
                    // SellColor.
                    if (hr.RejudgeDone) it.SubItems[8].ForeColor = hr.RejudgePass ? BuyColor : (hr.RejudgeWhy.IndexOf("中等") >= 0 ? Color.FromArgb(200, 120, 0) : SellColor);
                    else it.SubItems[8].ForeColor = Color.Silver;
                    it.SubItems.Add(hr.Reason);                                    // index9 判定理由
                    it.Tag = hr.Code;
                    it.UseItemStyleForSubItems = false;
                    it.SubItems[0].Font = _fBoldHist;
                    it.SubItems[0].ForeColor = Color.FromArgb(40, 60, 110);   // 日期：深蓝粗体
                    it.SubItems[1].ForeColor = Color.FromArgb(40, 60, 110);   // 代码：深蓝
                    if (hr.Base <= 0) it.SubItems[5].ForeColor = Color.Silver;  // 旧记录尾盘价缺失
                    PaintHistPerformance(it);
                    _lvTailHist.Items.Add(it);
                }
            }
            finally { _lvTailHist.EndUpdate(); ListSort.Reapply(_lvTailHist); }
            SetTailHistTabTitle(HistTitle(recs));   // 标题栏显示条数 + 勾选状态
            // The background pass starts only when there are rows to fill.
            if (recs.Count > 0) StartHistRangePass();   // 补算每只票确切次日高/次日低（后台）
        }

        /// <summary>标题后缀：按现规则重判进度 m/n（全部完成则为空）。</summary>
        private string HistPassSuffix()
        {
            try
            {
                if (_histRecs == null || _histRecs.Count == 0) return "";
                int rjDone = 0; for (int i = 0; i < _histRecs.Count; i++) if (_histRecs[i].RejudgeDone) rjDone++;
                return rjDone < _histRecs.Count ? " · 按现规则重判中 " + rjDone + "/" + _histRecs.Count : "";
            }
            catch { return ""; }
        }

        private string HistTitle(List<HistRec> shown)
        {
            bool all = _chkHistAll != null && _chkHistAll.Checked;

            string prefix = all ? "全部记录" : "只看可低吸";
            if (shown.Count == 0)
            {
                // The hint appears only when the filtered view hides existing records.
                if (!all && _histRecs.Count > 0) return "N字股监控 · 暂无记录（可勾全部）";
                return "N字股监控 · 暂无记录";
            }
            int uniq = 0;
            Dictionary<string, bool> seen = new Dictionary<string, bool>();
            for (int i = 0; i < shown.Count; i++)
            {
                if (!string.IsNullOrEmpty(shown[i].Code) && !seen.ContainsKey(shown[i].Code))
                {
                    seen[shown[i].Code] = true; uniq++;
                }
            }
            // Codes are counted once each. Example: 5 rows over 3 codes gives "(5 条 / 3 只票)".
            // Empty codes are not counted, which forces the long form.
            string part = (uniq == shown.Count)
                ? "(" + shown.Count + ")"
                : "(" + shown.Count + " 条 / " + uniq + " 只票)";
            return "N字股监控 " + part + " · " + prefix;
        }

        private void RefreshHistTitleAvg()
        {
            // 平均次日高：取本页签中有次日高数据的行
            try
            {
                if (_lvTailHist == null || _lvTailHist.Items.Count == 0) return;
                double sum = 0; int nn = 0;
                foreach (ListViewItem it in _lvTailHist.Items)
                {
                    // Rows need at least 8 sub-items to be used.
                    if (it.SubItems.Count <= 7) continue;
                    // The key is rebuilt from the date column and the Tag, which FillTailHist set
                    // to the code.
                    TailHistoryPerformance p; string key = HistKey(it.SubItems[0].Text, it.Tag as string);
                    if (!_histPerformance.TryGetValue(key, out p) || p.NextHighPct == null) continue;
                    sum += p.NextHighPct.Value; nn++;
                }
                if (nn == 0) return;
                double avg = sum / nn;
                string t = HistoricTabTitle();
                if (t.Length == 0) return;
                // Cuts the old average and progress suffix so repeated refreshes do not stack.
                int idx = t.IndexOf(" · 平均");
                if (idx > 0) t = t.Substring(0, idx);
                SetTailHistTabTitle(t + " · 平均次日高 " + FmtPct(avg) + HistPassSuffix());
            }
            catch { }
        }

        private string HistoricTabTitle()
        {
            try
            {
                if (_tabs == null || _lvTailHist == null) return "";
                for (int i = 0; i < _tabs.TabPages.Count; i++)
                    if (_tabs.TabPages[i].Controls.Contains(_lvTailHist)) return _tabs.TabPages[i].Text;
            }
            catch { }
            return "";
        }

        private static string FmtPct(double v)
        {
            // Zero gets no sign here, unlike FmtPctS, which prints "+0.0".
            return (v > 0 ? "+" : "") + v.ToString("F2") + "%";
        }

        private static Color PctColor(double v)
        {
            // Values within ±0.0001 count as flat and are shown grey.
            if (v > 0.0001) return BuyColor;
            if (v < -0.0001) return SellColor;
            return Color.DimGray;
        }

        private void UpdateTailHistLive(Dictionary<string, Quote> qs)
        {
        }
        private static string HistRangeCachePath()
        {
            // If the config directory throws, the app domain base directory is used instead.
            try { return Path.Combine(AppConfig.BaseDir(), "tailhist_range.tsv"); }
            catch { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tailhist_range.tsv"); }
        }

        /// <summary>读盘，把已算好的区间数据与按现规则指标塞进内存缓存。</summary>
        private void LoadHistRangeCache()
        {
            try
            {
                string p = HistRangeCachePath();
                if (!File.Exists(p)) return;
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                foreach (string line in File.ReadAllLines(p, System.Text.Encoding.UTF8))
                {
                    if (line.Length == 0) continue;
                    string[] f = line.Split('\t');
                    if (f.Length < 4) continue;
                    string key = HistKey(f[0], f[1]);
                    double h, l;
                    if (double.TryParse(f[2], out h) && double.TryParse(f[3], out l))
                    {
                        _histHi[key] = h; _histLo[key] = l;
                        // f[4]=规则值 f[5]=规则标签（旧 4 列缓存没有）
                        double rv;
                        // These bounds match the writer's rok test. An out-of-range rule is
                        // written as empty and never parses back.
                        if (f.Length >= 6 && double.TryParse(f[4], out rv) && rv > -9999 && rv < 99999) { _histRule[key] = rv; _histRuleTag[key] = f[5]; }
                        // f[6]=Amp f[7]=Today f[8]=Shrink f[9]=ClosePos f[10]=Ma20Dev f[11]=Pass f[12]=Why
                        if (f.Length >= 19
                            && double.TryParse(f[6], out double _rAmp)
                            && double.TryParse(f[7], out double _rToday)
                            && double.TryParse(f[8], out double _rShrink)
                            && double.TryParse(f[9], out double _rClose)
                            && double.TryParse(f[10], out double _rMa20))
                        {
                            HistRec _hr0 = FindHistRec(key);
                            if (_hr0 != null)
                            {
                                _hr0.Amp = _rAmp; _hr0.Today = _rToday; _hr0.Shrink = _rShrink;
                                _hr0.ClosePos = _rClose; _hr0.Ma20Dev = _rMa20;
                                _histDayPct[key] = _rToday;
                                // f[18]=五日新低标记
                                _hr0.NewLow = int.TryParse(f[18], out int nl) ? nl : -1;
                                RejudgeDecide(_hr0); _histRejudgeDone[key] = true;
                            }
                        }
                        // 回填 D1/D2/次日高价/5日均线状态
                        if (f.Length >= 19)
                        {
                            double d1, d2; double ma5v;
                            if (double.TryParse(f[13], out d1)) _histD1[key] = d1;                 // f[13]=当时D1
                            if (double.TryParse(f[14], out d2)) _histD2[key] = d2;                 // f[14]=当时D2
                            if (f.Length >= 20)
                            {
                                double nh;
                                bool rngSet = double.TryParse(f[19], out nh);   // f[19]=次日高价
                                if (rngSet) _histNextHi[key] = nh;
                                // 已有次日高价, 或不在近 20 天待续算范围内 → 区间视为已确认
                                bool in20 = DateTime.TryParse(f[0], out DateTime hd) && (DateTime.Now.Date - hd.Date).TotalDays <= 20;
                                bool need = in20 && string.CompareOrdinal(f[0], today) < 0;
                                if (rngSet || !need) _histRangeDone[key] = true;
                            }
                            // f[15]=5日均价; f[16]/f[17]="1"/"0"/""
                            if (double.TryParse(f[15], out ma5v)) _histMa5B[key] = ma5v;
                            bool a5; if (bool.TryParse(f[16] == "1" ? "true" : "false", out a5)) _histAbove5B[key] = a5;
                            bool u5; if (bool.TryParse(f[17] == "1" ? "true" : "false", out u5)) _histMa5UpB[key] = u5;
                        }
                    }
                }
            }
            catch (Exception _ex) { ErrLog.Note("ScanPanel.LoadHistRangeCache", _ex); }
        }

        private void AppendHistRangeCache(string date, string code, double hi, double lo)
        {
            // This overload writes rule 0, which is inside the accepted range. So the line stores
            // "0.0000" with an empty tag.
            AppendHistRangeCache(date, code, hi, lo, 0, "", FindHistRec(HistKey(date, code)));
        }

        /// <summary>追加一行：date|code|hi|lo|rule|ruleTag + 按现规则元数据（有已重判的 rec 才写后缀列；同 key 旧行被覆盖）</summary>
        private void AppendHistRangeCache(string date, string code, double hi, double lo, double rule, string ruleTag, HistRec hr)
        {
            try
            {
                string path = HistRangeCachePath();
                List<string> keep = new List<string>();
                if (File.Exists(path))
                {
                    foreach (string ln in File.ReadAllLines(path, System.Text.Encoding.UTF8))
                    {
                        if (ln.Length == 0) continue;
                        string[] f = ln.Split('\t');
                        // The whole file is rewritten without any earlier line for the same
                        // date+code, so each key keeps one line and the last write wins.
                        if (f.Length >= 2 && f[0] == date && f[1] == code) continue;   // 覆盖同 key
                        keep.Add(ln);
                    }
                }
                string key2 = HistKey(date, code);
                StringBuilder sb = new StringBuilder();
                sb.Append(date).Append('\t').Append(code).Append('\t');
                sb.Append(hi.ToString("F4")).Append('\t').Append(lo.ToString("F4")).Append('\t');
                bool rok = rule > -9999 && rule < 99999;
                sb.Append(rok ? rule.ToString("F4") : "").Append('\t').Append(rok ? (ruleTag ?? "") : "");
                // Indicator columns are written only for a re-scored record. Otherwise the line
                // has 6 columns and the loader skips the indicator restore.
                if (hr != null && hr.RejudgeDone)
                {
                    // 按现规则指标落盘, 启动时直接回填免重算
                    sb.Append('\t').Append(hr.Amp.ToString("F2"));
                    sb.Append('\t').Append(hr.Today.ToString("F2"));
                    sb.Append('\t').Append(hr.Shrink.ToString("F3"));
                    sb.Append('\t').Append(hr.ClosePos.ToString("F1"));
                    sb.Append('\t').Append(hr.Ma20Dev.ToString("F2"));
                    sb.Append('\t').Append(hr.RejudgePass ? "1" : "0");
                    sb.Append('\t').Append(hr.RejudgeWhy);
                    // D1 / D2 / 5日均线状态
                    bool hasD1 = _histD1.TryGetValue(key2, out double tD1v2) && tD1v2 < 900000;
                    bool hasD2 = _histD2.TryGetValue(key2, out double tD2v) && tD2v < 900000;
                    sb.Append('\t').Append(hasD1 ? tD1v2.ToString("F4") : "");
                    sb.Append('\t').Append(hasD2 ? tD2v.ToString("F4") : "");
                    bool hasM5 = _histMa5B.TryGetValue(key2, out double tM5v) && tM5v > 0;
                    _histAbove5B.TryGetValue(key2, out bool tA5v);
                    _histMa5UpB.TryGetValue(key2, out bool tU5v);
                    sb.Append('\t').Append(hasM5 ? tM5v.ToString("F4") : "");
                    // Both flags are written only alongside a positive MA5. When empty, they read
                    // back as false.
                    sb.Append('\t').Append(hasM5 ? (tA5v ? "1" : "0") : "");
                    sb.Append('\t').Append(hasM5 ? (tU5v ? "1" : "0") : "");
                    // 五日新低标记(第18列) + 次日高价(第19列)
                    sb.Append('\t').Append(hr.NewLow >= 0 ? hr.NewLow.ToString() : "");
                    sb.Append('\t').Append(_histNextHi.TryGetValue(key2, out double tNH) ? tNH.ToString("F4") : "");
                }
                keep.Add(sb.ToString());
                File.WriteAllLines(path, keep.ToArray(), System.Text.Encoding.UTF8);
            }
            catch (Exception _ex) { ErrLog.Note("ScanPanel.AppendHistRangeCache", _ex); }
        }

        /// <summary>后台补算每只票的次日高/次日低；距上一轮结束不足 2.5 秒则延后再试。</summary>
        private void StartHistRangePass()
        {
            if (_histRangeBusy) return;   // 正在补算
            double since = (DateTime.Now - _histPassEnd).TotalSeconds;
            // Only one timer is ever created and reused. Its tick stops it, then retries, which
            // may re-arm it if the last pass is still too recent.
            if (since < 2.5)   // 距上一轮太近, 稍后再试
            {
                if (_histPassTimer == null)
                {
                    _histPassTimer = new Timer();
                    _histPassTimer.Interval = 2500;
                    _histPassTimer.Tick += delegate { try { _histPassTimer.Stop(); } catch { } StartHistRangePass(); };
                }
                if (!_histPassTimer.Enabled) _histPassTimer.Start();
                return;
            }
            // Set before the thread starts, so a second call in the same tick returns at once.
            _histRangeBusy = true;
            System.Threading.Thread workerThread = new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
                try { HistRangePass(); }
                catch (Exception _ex) { ErrLog.Note("ScanPanel.HistRangePass", _ex); }
                finally { _histRangeBusy = false; _histPassEnd = DateTime.Now; }
            }));
            // A background thread does not keep the process alive on exit.
            workerThread.IsBackground = true;
            workerThread.Start();
        }
        #endregion
    }
}
