using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App {
    public partial class ScanPanel : UserControl {
        /// <summary>历史记录逐条回填：区间涨跌、次日表现、均线状态、重判与按规则出场结果（每次最多 40 条）。</summary>
        private void HistRangePass() {
            var keys = new List<string>();
            var dates = new List<string>();
            var codes = new List<string>();
            var bases = new List<double>();
            var stops = new List<double>();    // 历史重判：从列表读准确止损价
            var t1s = new List<double>();      // 历史重判：从列表读准确目标1价
            try {
                // The list is read on the UI thread so that _histRecs is not changed while it is
                // being scanned. The slow kline fetches below run on the calling thread
                // afterwards.
                _lvTailHist.Invoke(new Action(delegate {
                    for (int i = 0; i < _histRecs.Count; i++) {
                        var hr = _histRecs[i];
                        if (hr == null || string.IsNullOrEmpty(hr.Code)) continue;
                        var id = HistKey(hr.Date, hr.Code);
                        // A record is skipped only when both the range pass and the rejudge pass
                        // have finished for it; if either flag is missing, it is collected again
                        // and gets fully recomputed.
                        if (_histRangeDone.ContainsKey(id) && _histRejudgeDone.ContainsKey(id)) continue;
                        // hr.Base != hr.Base is true only for NaN, so NaN and non-positive bases
                        // are dropped here before anything divides by them.
                        if (hr.Base <= 0 || hr.Base != hr.Base) continue;
                        _histBase[id] = hr.Base;
                        keys.Add(id); dates.Add(hr.Date); codes.Add(hr.Code); bases.Add(hr.Base);
                        // 历史重判也要考虑止损/目标1：从列表读准确价；老记录缺价就按默认比例算一遍
                        double st = hr.Stop, t1 = hr.Target1;
                        // Older records have no stored stop price, so it is rebuilt from the base
                        // using the default percentage. For example, with base 10.00 and
                        // StopLossPct 5, the stop is 9.500.
                        if (st <= 0) st = Math.Round(hr.Base * (1 - Selector.StopLossPct / 100.0), 3);
                        if (t1 <= 0) t1 = Math.Round(hr.Base * (1 + Selector.Target1Pct / 100.0), 3);
                        stops.Add(st); t1s.Add(t1);
                    }
                }));
            } catch { return; }
            if (keys.Count == 0) return;
            // At most 40 records are handled per pass. Any record left unmarked is picked up on a
            // later call, because its done flags are still missing.
            int limit = keys.Count; if (limit > 40) limit = 40;
            int done = 0;
            for (int i = 0; i < limit; i++) {
                DateTime d;
                // Records that can never be computed (a bad date, no bars, no bars on or after the
                // date) are marked done under both flags. This stops them from being retried
                // forever.
                if (!DateTime.TryParse(dates[i], out d)) { _histRangeDone[keys[i]] = true; _histRejudgeDone[keys[i]] = true; continue; }
                double baseClose = bases[i];
                List<Bar> bars = null;
                try { bars = MarketData.GetKline(codes[i], Period.Day, 90); } catch (Exception exR) { ErrLog.Note("ScanPanel.HistRangePass", exR); }
                if (bars == null || bars.Count == 0) { _histRangeDone[keys[i]] = true; _histRejudgeDone[keys[i]] = true; continue; }
                double hi = double.MinValue, lo = double.MaxValue, minClose = double.MaxValue; bool any = false;
                for (int b = 0; b < bars.Count; b++) {
                    // The range covers the pick day itself and every later bar, so hi and lo can
                    // include the pick day's own high and low.
                    if (bars[b].Time.Date < d.Date) continue;
                    if (bars[b].High > hi) hi = bars[b].High;
                    // Bars with a zero low are ignored so that missing data cannot drag the low to
                    // -100%.
                    if (bars[b].Low < lo && bars[b].Low > 0) lo = bars[b].Low;
                    if (bars[b].Close > 0 && bars[b].Close < minClose) minClose = bars[b].Close;
                    any = true;
                }
                if (!any || hi <= 0) { _histRangeDone[keys[i]] = true; _histRejudgeDone[keys[i]] = true; continue; }
                double hiPct = (hi - baseClose) / baseClose * 100.0;
                double loPct = (lo - baseClose) / baseClose * 100.0;
                _histHi[keys[i]] = hiPct; _histLo[keys[i]] = loPct;
                if (minClose < double.MaxValue && baseClose > 0) _histMinClosePct[keys[i]] = (minClose - baseClose) / baseClose * 100.0;
                // 次日 / 隔日收盘
                int idx = -1;
                for (int b = 0; b < bars.Count; b++) { if (bars[b].Time.Date == d.Date) { idx = b; break; } }
                // 999999 is the "no next-day bar yet" marker. The rule result below uses the same
                // marker and filters it out with its range check.
                _histD1[keys[i]] = 999999; _histD2[keys[i]] = 999999;
                if (idx >= 0 && baseClose > 0) {
                    if (idx + 1 < bars.Count) _histD1[keys[i]] = (bars[idx + 1].Close - baseClose) / baseClose * 100.0;
                    if (idx + 2 < bars.Count) _histD2[keys[i]] = (bars[idx + 2].Close - baseClose) / baseClose * 100.0;
                }
                // 回当天日内涨幅（pick 日相对前一根收盘）
                int _dIdx = -1;
                for (int _a = 0; _a < bars.Count; _a++) { if (bars[_a].Time.Date == d.Date) { _dIdx = _a; break; } }
                if (_dIdx > 0 && bars[_dIdx - 1].Close > 0 && bars[_dIdx].Close > 0) {
                    _histDayPct[keys[i]] = (bars[_dIdx].Close - bars[_dIdx - 1].Close) / bars[_dIdx - 1].Close * 100.0;
                }
                // 推荐日收盘→次日最高
                if (_dIdx >= 0 && _dIdx + 1 < bars.Count && bars[_dIdx].Close > 0 && bars[_dIdx + 1].High > 0) _histNextHi[keys[i]] = (bars[_dIdx + 1].High - bars[_dIdx].Close) / bars[_dIdx].Close * 100.0;
                // 推荐时的 5 日均线（前 5 根含当日）+ 是否站上 + 5 日均线向上
                int iloc = -1;
                for (int b = 0; b < bars.Count; b++) { if (bars[b].Time.Date == d.Date) { iloc = b; break; } }
                _histMa5B[keys[i]] = 0; _histAbove5B[keys[i]] = false; _histMa5UpB[keys[i]] = false;
                // iloc >= 5 is needed because s3 reads the bar at iloc-5. s1 is the 5-day average
                // ending on the pick day and s3 the 5-day average ending the day before, so s1 >
                // s3 means the MA5 is rising.
                if (iloc >= 5) {
                    double s1 = 0, s3 = 0;
                    for (int b = iloc - 4; b <= iloc; b++) s1 += bars[b].Close;
                    for (int b = iloc - 5; b <= iloc - 1; b++) s3 += bars[b].Close;
                    s1 = s1 / 5.0; s3 = s3 / 5.0;
                    _histMa5B[keys[i]] = s1;
                    _histAbove5B[keys[i]] = baseClose > 0 && baseClose >= s1;
                    _histMa5UpB[keys[i]] = s1 > 0 && s3 > 0 && s1 > s3;
                }
                // ===== 历史行重判 =====
                // 改判需要的 Amp/Today/Shrink/ClosePos/Ma20Dev/NewLow 预先从 bars 算出来填进 HistRec。
                var rec = FindHistRec(keys[i]);
                // The rejudge needs a previous close (iloc > 0). When the pick day is the first
                // bar or is absent from the bars, the record is marked failed instead.
                if (rec != null && iloc >= 0 && iloc > 0) {
                    double bc = bars[iloc].Close, bh = bars[iloc].High, bl = bars[iloc].Low, pc = bars[iloc - 1].Close;
                    // 量比（pick 日相对近 5 日均量）
                    double volAvg = 0; int volN = 0;
                    // The window is the up to 5 bars before the pick day, not including it. Near
                    // the start of the data it holds fewer bars and the average divides by the
                    // actual count.
                    for (int _a = Math.Max(0, iloc - 5); _a < iloc; _a++) { volAvg += bars[_a].Volume; volN++; }
                    // Volume ratio: for example, 3,000 on the pick day against a 5-day average of
                    // 2,000 gives 1.5. With no prior volume the ratio stays neutral at 1.0.
                    double shrink = volN > 0 && volAvg > 0 ? bars[iloc].Volume / (volAvg / volN) : 1.0;
                    // 振幅 / 当日涨幅 / 收在当日区间位置(越小越烂)
                    double amp = pc > 0 ? (bh - bl) / pc * 100.0 : 0;
                    double today = pc > 0 ? (bc - pc) / pc * 100.0 : 0;
                    // If high equals low, the bar has no range, so the close position falls back
                    // to the middle (0.5). It is stored below ×100 as a 0–100 figure.
                    double closePos = bh > bl ? (bc - bl) / (bh - bl) : 0.5;
                    // 距 20 日线
                    double ma20 = 0; int mc2 = 0;
                    for (int _a = Math.Max(0, iloc - 20); _a < iloc; _a++) { ma20 += bars[_a].Close; mc2++; }
                    if (mc2 > 0) ma20 /= mc2;
                    double ma20Dev = ma20 > 0 ? (bc - ma20) / ma20 * 100.0 : 0;
                    // 近 5 日最低价破位
                    double minC5 = double.MaxValue;
                    for (int _a = Math.Max(0, iloc - 5); _a < iloc; _a++) if (bars[_a].Low > 0 && bars[_a].Low < minC5) minC5 = bars[_a].Low;
                    // The 0.001 tolerance keeps a low that merely ties the prior 5-day low from
                    // counting as a new low.
                    int newLow = (minC5 < double.MaxValue && bars[iloc].Low < minC5 - 0.001) ? 1 : 0;
                    rec.Amp = amp; rec.Today = today; rec.Shrink = shrink; rec.ClosePos = closePos * 100; rec.Ma20Dev = ma20Dev; rec.NewLow = newLow;
                    // The done flag is set before RejudgeDecide. If the decision throws, the
                    // record is still not rescanned, and the whole pass stops without the final
                    // refresh.
                    _histRejudgeDone[keys[i]] = true;
                    RejudgeDecide(rec);
                } else {
                    _histRejudgeDone[keys[i]] = true;
                    if (rec != null) { rec.RejudgeDone = true; rec.RejudgePass = false; rec.RejudgeWhy = "✘ 历史数据不足（日线不够，无法重判）"; }
                }
                // ===== 历史规则 =====
                // 按规则出场：持有期内先触止损或目标1 就按其出场，都没触到就在持有期末收盘出。
                double rulePct = 999999; string ruleTag = "";
                double stopLoss = stops[i], target1 = t1s[i];    // 直接读历史记录里的准确价
                int _holdStart = -1;
                // The holding period starts on the first bar after the pick day. The pick day's
                // own high and low never trigger the exit.
                for (int hb = 0; hb < bars.Count; hb++) { if (bars[hb].Time.Date > d.Date) { _holdStart = hb; break; } }
                if (_holdStart >= 0 && stopLoss > 0 && target1 > 0) {
                    int holdEnd = _holdStart + Selector.TailHoldDays - 1;
                    // If the data ends before TailHoldDays, the hold ends at the last bar
                    // available. The "closed at end" result then uses that bar's close.
                    if (holdEnd > bars.Count - 1) holdEnd = bars.Count - 1;
                    bool hit = false;
                    // On each bar the stop is checked before target 1. So if one bar touches both,
                    // the exit is counted as a stop loss.
                    for (int cc = _holdStart; cc <= holdEnd; cc++) {
                        // A stop exit records the configured percentage, not the actual fill. A
                        // gap down through the stop is still counted as -StopLossPct.
                        if (bars[cc].Low > 0 && bars[cc].Low <= stopLoss) { rulePct = -Selector.StopLossPct; ruleTag = "止损 " + bars[cc].Time.ToString("MM-dd"); hit = true; break; }
                        if (bars[cc].High >= target1) { rulePct = Selector.Target1Pct; ruleTag = "目标1 " + bars[cc].Time.ToString("MM-dd"); hit = true; break; }
                    }
                    if (!hit) { rulePct = (bars[holdEnd].Close - baseClose) / baseClose * 100.0; ruleTag = "未触到·" + bars[holdEnd].Time.ToString("MM-dd") + "收盘出"; }
                }
                // The range check filters out the 999999 "no result" marker. A missing rule result
                // removes any earlier value instead of keeping a stale one.
                if (rulePct > -9999 && rulePct < 99999) { _histRule[keys[i]] = rulePct; _histRuleTag[keys[i]] = ruleTag; }
                else { _histRule.Remove(keys[i]); _histRuleTag.Remove(keys[i]); }
                _histRangeDone[keys[i]] = true;
                AppendHistRangeCache(dates[i], codes[i], hiPct, loPct, rulePct, ruleTag, FindHistRec(keys[i]));
                // The short sleep spaces out the kline requests, which are made one after another.
                try { Thread.Sleep(35); } catch { }
                done++;
                // The cells are refreshed every 5 records and on the last one. This limits the UI
                // marshalling while keeping the progress visible.
                if (done % 5 == 0 || i == limit - 1) {
                    int dn = done, tot = limit;
                    Action act = delegate { ApplyHistRangeCells(); SetHistTabProgress(dn, tot); };
                    try { BeginInvoke(act); } catch { }
                }
            }
            try {
                Action actFin = delegate {
                ApplyHistRangeCells();
                SetHistTabProgress(limit, limit);
                HistFilterInfo info = new HistFilterInfo();
                ApplyHistFilter(_histRecs, info);
                ShowHistSummary(info);
                // The filter-changed hook fires only once every record has finished the rejudge,
                // the range pass and the MA5 pass.
                if (HistPassAllDone()) OnHistFilterChanged();
                };
                BeginInvoke(actFin);
            } catch { }
        }

        private void SetHistTabProgress(int done, int total) {
            try {
                // Partial progress is ignored on purpose. The tab title changes only when done
                // reaches total.
                if (done < total) return;    // 只在全部算完时改标题
                if (_lvTailHist == null) return;
                int n = _lvTailHist.Items.Count;
                SetTailHistTabTitle(n > 0 ? ("N字股监控 (" + n + ") · 算完") : "N字股监控 · 暂无记录");
            } catch { }
        }

        private void SetTailHistTabTitle(string title) {
            try {
                if (_tabs == null || _lvTailHist == null) return;
                for (int i = 0; i < _tabs.TabPages.Count; i++) {
                    if (!_tabs.TabPages[i].Controls.Contains(_lvTailHist)) continue;
                    if (_tabs.TabPages[i].Text != title) _tabs.TabPages[i].Text = title;
                    return;
                }
            } catch { }
        }
        /// <summary>
        /// 判断所有历史记录的重判、区间回填与均线回填是否都已完成。
        /// </summary>
        private bool HistPassAllDone() {
            try {
                if (_histRecs == null || _histRecs.Count == 0) return true;
                for (int i = 0; i < _histRecs.Count; i++) {
                    var r = _histRecs[i]; if (r == null) continue;
                    if (!r.RejudgeDone) return false;
                    string k = HistKey(r.Date, r.Code);
                    if (!_histRangeDone.ContainsKey(k)) return false;
                    // _histAbove5B is written for every record that reaches the MA5 step. Records
                    // skipped early (bad date, no bars) never get it, so they keep this check
                    // false.
                    if (!_histAbove5B.ContainsKey(k)) return false;
                }
                return true;
            } catch { return false; }
        }
        private void ApplyHistRangeCells() {
            if (_lvTailHist == null) return;
            _lvTailHist.BeginUpdate();
            try {
            try {
            foreach (ListViewItem it in _lvTailHist.Items) {
                var code = it.Tag as string; if (string.IsNullOrEmpty(code)) continue;
                // Column 8 is written below, so rows with fewer than 9 cells are skipped.
                if (it.SubItems.Count < 9) continue;
                var id = HistKey(it.SubItems[0].Text, code);
                PaintHistPerformance(it);
                var rec = FindHistRec(id);
                if (rec != null && rec.RejudgeDone) {
                    it.SubItems[8].Text = rec.RejudgeWhy;
                    // A failed verdict whose text contains "中等" is shown in amber rather than the
                    // sell color.
                    it.SubItems[8].ForeColor = rec.RejudgePass ? BuyColor : (rec.RejudgeWhy.IndexOf("中等") >= 0 ? Color.FromArgb(200, 120, 0) : SellColor);
                }
            }
            } catch { }
            }
            finally { _lvTailHist.EndUpdate(); ListSort.Reapply(_lvTailHist); }
        }

        // ════════════════════════ 1进2 / 2进3（连板接力候选）════════════════════════
        private void ShowLianbanEarly(List<Pick> p12, List<Pick> p23) {
            try {
                if (_lv12 == null || _lv23 == null) return;
                // The lists are copied, so later changes by the caller do not affect what the UI
                // thread paints. A null input becomes an empty list.
                var a = new List<Pick>(p12 ?? new List<Pick>()); var b = new List<Pick>(p23 ?? new List<Pick>());
                _lastP12 = a; _lastP23 = b;
                this.BeginInvoke(new Action(() => {
                    try {
                        FillLianban(_lv12, a); FillLianban(_lv23, b);
                        // The "算中" marker is shown only once the auction time has passed.
                        SetTabTitle(_lv12, "1进2候选 (" + a.Count + ")" + (AuctionPending() ? "" : " · 算中"));
                        SetTabTitle(_lv23, "2进3候选 (" + b.Count + ")" + (AuctionPending() ? "" : " · 算中"));
                    } catch (Exception ex) { ErrLog.Note("ScanPanel.ShowLianbanEarly", ex); }
                }));
            } catch (Exception ex) { ErrLog.Note("ScanPanel.ShowLianbanEarly", ex); }
        }
        /// <summary>是否还没到集合竞价出结果的时刻（周末，或交易日 9:25 前）。</summary>
        private static bool AuctionPending() {
            var n = DateTime.Now;
            if (n.DayOfWeek == DayOfWeek.Saturday || n.DayOfWeek == DayOfWeek.Sunday) return true;
            // Weekends count as pending, and so does any weekday before 09:25 (minute 565).
            // Holidays are not detected.
            int m = n.Hour * 60 + n.Minute; return m < 9 * 60 + 25;
        }
        private void FillLianban(ListView lv, List<Pick> picks) {
            // During review mode, scores are always shown even before 09:25.
            bool pending = AuctionPending() && !_reviewing;   // 复盘时强制完整解读：9:25 前本来就没数据，用“等9:25”反而误导
            lv.BeginUpdate(); lv.Items.Clear();
            picks = RankPicks(picks);
            if (picks != null)
            foreach (var p in picks) {
                // 评分：无竞价数据（9:25 前）时不显示分数，标"等9:25"
                var it = new ListViewItem(pending ? "等9:25" : p.Score.ToString("F0"));
                it.SubItems.Add(p.Code); it.SubItems.Add(p.Name);
                it.SubItems.Add(p.AuctionText);
                it.SubItems.Add(p.Price.ToString("F2")); it.SubItems.Add(p.ChangePct.ToString("F2"));
                it.SubItems.Add(FundCell(p));
                it.SubItems.Add(p.CapText);
                it.SubItems.Add(string.IsNullOrEmpty(p.SealText) ? "-" : p.SealText);
                it.SubItems.Add(string.IsNullOrEmpty(p.SealTimeText) ? "-" : p.SealTimeText);
                it.SubItems.Add(ZtGeneCell(p));
                // it.Tag holds the code. Column indexes 3 and 6 used below depend on this exact
                // order of Add calls.
                it.SubItems.Add("-"); it.SubItems.Add(Selector.RiskTag(p) + p.ReasonText); it.Tag = p.Code;
                it.UseItemStyleForSubItems = false;
                it.SubItems[0].Font = p.Score >= 85 ? _fBoldHist : _fNormHist;
                it.SubItems[0].ForeColor = p.Score >= 85 ? BuyColor : (p.Score >= 70 ? Color.FromArgb(200, 120, 0) : Color.DimGray);
                var riskAny = Selector.RiskFlags(p);
                if (riskAny.Count > 0) {
                    for (int r = 0; r < it.SubItems.Count; r++) {
                        it.SubItems[r].BackColor = RiskBack;
                        if (r >= 3) it.SubItems[r].ForeColor = RiskFore;
                    }
                }
                if (p.HasAuction) {
                    it.SubItems[3].BackColor = AuctionBack;
                    it.SubItems[3].ForeColor = p.AuctionPct >= 2 ? BuyColor : (p.AuctionPct < -1 ? SellColor : Color.Black); it.SubItems[3].Font = _fBoldHist;
                }
                it.SubItems[6].ForeColor = FundCellColor(p); it.SubItems[6].Font = _fBoldHist;
                lv.Items.Add(it);
            }
            lv.EndUpdate(); ListSort.Reapply(lv);
        }

        // ════════════════════════ ★实时选股（循环盯盘）════════════════════════
        // 取当前股票池 → 逐只判买点 → 新发现的买点插到缠论选股表最上面

        private int CpLiveMs { get { return _cpLiveMs; } }

        private void CpLiveLoop() {
            while (true) {
                try {
                    if (!_cpLive) { Thread.Sleep(1000); continue; }      // 关着就歇着
                    // _cpLiveBusy keeps rounds from overlapping. It is reset in the catch so that
                    // one exception does not stop the loop for good.
                    if (_cpLiveBusy) { Thread.Sleep(500); continue; }    // 不叠罗汉
                    if (_lvCp == null || !_lvCp.Visible) { Thread.Sleep(2000); continue; }
                    List<string> pool = null;
                    // The pool is copied under the lock, so CpSetPool can swap it out while a
                    // round runs.
                    lock (_cpLock) { if (_cpPool != null && _cpPool.Count > 0) pool = new List<string>(_cpPool); }
                    if (pool == null || pool.Count == 0) { Thread.Sleep(2000); continue; }
                    _cpLiveBusy = true;
                    long t0 = Environment.TickCount;
                    int added = CpLiveRound(pool);
                    _cpLiveMs = (int)(Environment.TickCount - t0);
                    _cpLiveRounds++; _cpLiveLastAt = DateTime.Now;
                    _cpLiveBusy = false;
                    if (added > 0) {
                        _cpLiveNewCount += added;
                        PostCp("★ 实时盯盘：新发现 " + added + " 个买点，已追加到表格最上面（本轮盯 " + pool.Count + " 只 / " + _cpLiveMs + "ms）");
                    } else {
                        PostCp("实时盯盘中 · 第 " + _cpLiveRounds + " 轮 · 盯 " + pool.Count + " 只 · " + _cpLiveMs + "ms · 暂未出现新买点（累计新发现 " + _cpLiveNewCount + " 个）");
                    }
                    // 节流：本轮耗时越短，下一轮前等得越久
                    int wait = 1500; if (_cpLiveMs < 800) wait = 3000; else if (_cpLiveMs < 2000) wait = 2500;
                    Thread.Sleep(wait);
                } catch (Exception ex) { ErrLog.Note("ScanPanel.CpLiveLoop", ex); try { _cpLiveBusy = false; } catch { } Thread.Sleep(3000); }
            }
        }

        private void CpSetPool(List<ChanPickScan.Hit> hits) {
            lock (_cpLock) {
                _cpPool = new List<string>();
                if (hits != null) for (int i = 0; i < hits.Count; i++) {
                    if (hits[i] == null || string.IsNullOrEmpty(hits[i].Code)) continue;
                    // Codes are deduplicated, so each stock is checked once per round.
                    if (!_cpPool.Contains(hits[i].Code)) _cpPool.Add(hits[i].Code);
                }
            }
        }

        /// <summary>盯一轮：股票池用若干线程并行判一遍，逐个把新买点插到缠论选股表。新发现条数 = 返回值。</summary>
        private int CpLiveRound(List<string> pool) {
            if (pool == null || pool.Count == 0) return 0;
            int added = 0;
            int within = _nCpWithin == null ? 10 : (int)_nCpWithin.Value;
            bool b1 = _chkCpBuy1 == null || _chkCpBuy1.Checked, b2 = _chkCpBuy2 == null || _chkCpBuy2.Checked, b3 = _chkCpBuy3 == null || _chkCpBuy3.Checked;
            bool bLei = _chkCpLei2 != null && _chkCpLei2.Checked, bDiv = _chkCpDiv != null && _chkCpDiv.Checked;
            int nidx = -1;
            var workers = new List<Thread>();
            // A small pool gets 2 workers and a larger one gets 4. Workers claim indexes through
            // Interlocked.Increment, so each code is handled by exactly one thread.
            int n = pool.Count < 8 ? 2 : 4;
            for (int t = 0; t < n; t++) {
                ThreadStart run = delegate {
                    // Each worker gets its own ChanEngine, so no engine instance is shared between
                    // threads.
                    var eng = new ChanEngine();
                    while (true) {
                        int i = Interlocked.Increment(ref nidx);
                        if (i >= pool.Count) return;
                        var code = pool[i]; if (string.IsNullOrEmpty(code)) continue;
                        ChanPickScan.Hit hit = null;
                        try { hit = ChanPickScan.One(code, eng, b1, b2, b3, bDiv, bLei, within); }
                        catch (Exception ex) { ErrLog.Note("ScanPanel.CpLiveRound.One", ex); }
                        if (hit == null || !hit.IsIntradayCandidate) {
                            // When a stock is no longer an intraday candidate, all of its
                            // candidate rows are removed (keepKey null). Their keys also leave
                            // _cpSeen, so the candidate can reappear later.
                            try { this.BeginInvoke(new Action(delegate { CpRemoveCandidateRows(code, null); })); }
                            catch (Exception ex) { ErrLog.Note("ScanPanel.CpLiveRound.撤候选", ex); }
                        }
                        if (hit == null) continue;
                        var key = CpSeenKey(hit);
                        if (hit.IsIntradayCandidate) {
                            // A still-valid candidate keeps only the row with the current key.
                            // Candidate rows with older keys are removed.
                            try { this.BeginInvoke(new Action(delegate { CpRemoveCandidateRows(code, key); })); }
                            catch (Exception ex) { ErrLog.Note("ScanPanel.CpLiveRound.同步候选", ex); }
                        }
                        bool isNew;
                        // Checking and adding to _cpSeen under one lock makes sure only one worker
                        // can treat a key as new.
                        lock (_cpLock) { if (_cpSeen.Contains(key)) isNew = false; else { _cpSeen.Add(key); isNew = true; } }
                        if (!isNew) continue;
                        // 信号日期早于开始盯盘那天的不算"新"
                        var sigTime = hit.IsIntradayCandidate ? hit.CandidateTime : (hit.ConfirmedTime == DateTime.MinValue ? hit.SignalTime : hit.ConfirmedTime);
                        // The key is already in _cpSeen at this point, so a signal dated before
                        // the start of live watching is permanently suppressed and not shown
                        // later.
                        if (sigTime.Date < _cpLiveSince.Date) continue;
                        var h = hit;
                        try { this.BeginInvoke(new Action(delegate { CpAppendRow(h); })); }
                        catch (Exception ex) { ErrLog.Note("ScanPanel.CpLiveRound.投递", ex); }
                        Interlocked.Increment(ref added);
                    }
                };
                var th = new Thread(run);
                th.IsBackground = true;
                th.Name = "CpLive" + t;
                workers.Add(th);
            }
            for (int t = 0; t < workers.Count; t++) workers[t].Start();
            // Each join waits at most 20 seconds. A slow worker may still be running and post rows
            // after the round has reported its count.
            for (int t = 0; t < workers.Count; t++) { try { workers[t].Join(20000); } catch { } }
            return added;
        }

        /// <summary>把一条新买点插到缠论选股表（标"新"、淡绿底）。</summary>
        private void CpAppendRow(ChanPickScan.Hit h) {
            try {
                if (_lvCp == null || h == null) return;
                var it = CpItem(h);
                it.Text = (h.KindText ?? "") + " " + "新";
                for (int i = 0; i < it.SubItems.Count; i++) it.SubItems[i].BackColor = Color.FromArgb(235, 255, 245);   // 淡绿：刚发现的
                it.ToolTipText = (h.Tip ?? "") + "\r\n\r\n★ 这是【实时盯盘】刚发现的买点（" + DateTime.Now.ToString("HH:mm:ss") + "）";
                it.Selected = false;
                ListSort.Insert(_lvCp, it);
                if (!ListSort.HasSort(_lvCp)) _lvCp.EnsureVisible(0);
                SetTabTitle(_lvCp, "缠论选股 (" + _lvCp.Items.Count + ") · 实时 " + _cpLiveNewCount);
                // Only confirmed signals raise CpNewSignal. Intraday candidates are shown but not
                // announced.
                try { if (!h.IsIntradayCandidate && CpNewSignal != null) CpNewSignal(h); } catch { }
            } catch (Exception ex) { ErrLog.Note("ScanPanel.CpAppendRow", ex); }
        }

        private static string CpSeenKey(ChanPickScan.Hit h) {
            // The time is taken to the minute and the key is tagged C or F. A candidate and its
            // confirmed version are therefore separate keys, and both can appear.
            return h.Code + "|" + (int)h.Kind + "|" + h.SignalTime.ToString("yyyyMMddHHmm") + (h.IsIntradayCandidate ? "|C" : "|F");
        }

        private void CpRemoveCandidateRows(string code, string keepKey) {
            if (_lvCp == null || string.IsNullOrEmpty(code)) return;
            // The loop runs backwards so that RemoveAt does not shift rows that have not been
            // visited yet.
            for (int i = _lvCp.Items.Count - 1; i >= 0; i--) {
                var it = _lvCp.Items[i];
                if (it.SubItems.Count < 2 || it.SubItems[1].Text != code) continue;
                // Only rows whose text starts with "候选·" are removed. Confirmed rows for the same
                // code are always kept.
                if (!it.Text.StartsWith("候选·")) continue;
                var key = it.Name;
                if (!string.IsNullOrEmpty(keepKey) && key == keepKey) continue;
                _lvCp.Items.RemoveAt(i);
                if (!string.IsNullOrEmpty(key)) lock (_cpLock) _cpSeen.Remove(key);
            }
        }
    }
}
