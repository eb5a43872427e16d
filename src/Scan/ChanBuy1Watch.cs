/*
 * Screens stocks before the open for a suspected first-buy structure, then re-checks each watched
 * row during the session until three signals hold together: the structure, a money-flow formula
 * over the last five daily bars, and a big-order tally. RunPreMarket builds the pool from the
 * watch list or a recent limit-up scan. It evaluates each code on up to four threads that share
 * one index counter and lock one object around the result. It stamps rows with PreMarketCandidate,
 * SetupDay and AdjustFactor, which RefreshLive later reads to add a partial bar for today and
 * rerun Formula and BigOrder. TradingMinutes and LiveCutoff map clock time onto session minutes
 * and 5-minute boundaries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan {
    /// <summary>
    /// Result of Formula; Strength is a percentage, and Reason holds either the pass text or every
    /// failed check joined by full-width semicolons.
    /// </summary>
    public sealed class Buy1FormulaVerdict {
        public bool Passed;
        public bool NewEntry;
        public double Strength;
        public double Net5;
        public double VolumeRatio;
        public string Reason = "";
    }
    /// <summary>
    /// Result of BigOrder; the amounts and counts are copied from BigOrderStat, and only BuyRatio
    /// is derived here.
    /// </summary>
    public sealed class Buy1BigOrderVerdict {
        public bool Passed;
        public double Buy;
        public double Sell;
        public double Net;
        public double Threshold;
        public double BuyRatio;
        public int BuyCount;
        public int SellCount;
        public DateTime At;
        public string Reason = "";
    }
    // 疑似一买盘前观察与盘中三项共振监控。它复用选股的候选笔结构判定；
    // 公式资金流和7709主动买，不作为日线一买历史成立条件回填旧图。
    public static class ChanBuy1Watch {
        // 资金流公式：取最近5根，近3根中至少2根估算流入为正。
        public static Buy1FormulaVerdict Formula(List<Bar> bars, double projectedLastVolume) {
            // A null list becomes end -1, so FormulaAt returns its not-enough-bars verdict instead
            // of throwing.
            var current = FormulaAt(bars, bars == null ? -1 : bars.Count - 1, projectedLastVolume);
            // Six bars are needed because the previous-bar check ends at Count-2, and FormulaAt
            // requires an end of at least 4; that bar is judged on its own volume (0 passed as the
            // projection).
            if (bars != null && bars.Count >= 6) {
                // 当日命中后，若前一根也已满足，则这是旧确认点，不是今天的新切换点。
                current.NewEntry = current.Passed && !FormulaAt(bars, bars.Count - 2, 0).Passed;
            }
            return current;
        }
        /// <summary>
        /// Judges the five bars ending at index end inclusive; lastVolume, when positive, replaces
        /// only bar end's volume.
        /// </summary>
        static Buy1FormulaVerdict FormulaAt(List<Bar> bars, int end, double lastVolume) {
            var v = new Buy1FormulaVerdict();
            if (bars == null || end < 4 || end >= bars.Count) { v.Reason = "公式K线不足"; return v; }
            var flows = new double[5];
            int positive = 0;
            for (int k = 0; k < 5; k++) {
                var b = bars[end - 4 + k];
                // Floors the range at 0.01 so a bar with High equal to Low does not divide by
                // zero.
                double range = Math.Max(b.High - b.Low, .01);
                double amount = b.Amount > 0 ? b.Amount : Math.Max(0, b.Close * b.Volume * 100);
                // Weights the amount by where the close sits in the range: full inflow at the
                // high, full outflow at the low, zero at the midpoint. Example: High 10.5, Low 10,
                // Close 10.4, amount 1,000,000 gives 1,000,000 × 0.3 / 0.5 = 600,000.
                flows[k] = amount * (2 * b.Close - b.High - b.Low) / range;
                // Only k = 2..4 are counted, i.e. the last three bars of the five.
                if (k >= 2 && flows[k] > 0) positive++;
            }
            var last = bars[end];
            double lastAmount = last.Amount > 0 ? last.Amount : Math.Max(0, last.Close * last.Volume * 100);
            // Last bar's flow as a percentage of its own amount; the example above gives 60, and
            // the value stays within ±100.
            v.Strength = lastAmount > 0 ? flows[4] / lastAmount * 100 : 0;
            v.Net5 = flows.Sum();
            double vol = lastVolume > 0 ? lastVolume : last.Volume;
            double avgVol = 0;
            // The projected volume enters both the numerator and the average. Example: four bars
            // of 100 and a projection of 200 give an average of 120 and a ratio of about 1.67,
            // inside the band.
            for (int k = end - 4; k <= end; k++) avgVol += k == end && lastVolume > 0 ? lastVolume : bars[k].Volume;
            avgVol /= 5;
            v.VolumeRatio = avgVol > 0 ? vol / avgVol : 0;
            bool volume = avgVol > 0 && vol >= avgVol * .8 && vol <= avgVol * 2.5;
            // All four checks must hold; the reason lists every failing one, not just the first.
            v.Passed = v.Strength >= 3 && positive >= 2 && v.Net5 > 0 && volume;
            var parts = new List<string>();
            if (v.Strength < 3) parts.Add("资金强度<3%");
            if (positive < 2) parts.Add("近3日流入不足2日");
            if (v.Net5 <= 0) parts.Add("近5日估算净流入未翻正");
            if (!volume) parts.Add("量能不在0.8–2.5倍区间");
            v.Reason = v.Passed ? "公式资金强度、连续净流入和量能通过" : string.Join("；", parts.ToArray());
            return v;
        }
        public static Buy1BigOrderVerdict BigOrder(BigOrderStat stat) {
            var v = new Buy1BigOrderVerdict();
            // Any stat error rejects the verdict even when the sample is large enough. The reason
            // is chosen in this order: no data, then short sample when Err is empty, otherwise the
            // error text itself.
            if (stat == null || stat.TickCount < 5 || stat.MainThreshold <= 0 || !string.IsNullOrEmpty(stat.Err)) {
                v.Reason = stat == null ? "7709大单无数据" : string.IsNullOrEmpty(stat.Err) ? "7709大单样本不足" : stat.Err;
                return v;
            }
            v.Buy = stat.MainBuySum; v.Sell = stat.MainSellSum; v.Net = stat.MainNetBuy;
            v.Threshold = stat.MainThreshold; v.BuyCount = stat.MainBuyCount; v.SellCount = stat.MainSellCount;
            v.At = stat.LastTime;
            double total = v.Buy + v.Sell;
            // Example: buy 3,000,000 and sell 1,000,000 give 0.75, above the 0.6 floor; with no
            // buys or sells the ratio is 0 and fails.
            v.BuyRatio = total > 0 ? v.Buy / total : 0;
            var parts = new List<string>();
            if (v.BuyCount < 2) parts.Add("主动买大单少于2笔");
            if (v.Net < v.Threshold) parts.Add("大单净额未达一个门槛");
            if (v.BuyRatio < .6) parts.Add("大单主动买占比<60%");
            // Passes only when no failure message was collected, so every check is reported.
            v.Passed = parts.Count == 0;
            v.Reason = v.Passed ? "大单净流入、笔数和主动买占比通过" : string.Join("；", parts.ToArray());
            return v;
        }
        public static ChanSelectScan.Result RunPreMarket(bool watchOnly, List<string> watch,
            ChanSelectScan.Stop stop, Action<string> log, Action<ChanSelectRecord> onHit) {
            var sw = Stopwatch.StartNew();
            // Null arguments are replaced so the worker threads never need null checks.
            if (stop == null) stop = new ChanSelectScan.Stop();
            if (watch == null) watch = new List<string>();
            if (log == null) log = delegate(string _) { };
            string selectiveError;
            // 盘前实际依据只到昨日收盘。
            var tradingDays = ChanSelectScan.Daily("sh000001", false, 40, out selectiveError)
                .Where(x => x.Time.Date < DateTime.Today).Select(x => x.Time.Date).ToList();
            // setupDay is the last completed trading day of the index, and first is the 16th day
            // back, so the candidate window spans 16 trading days including setupDay.
            if (tradingDays.Count < 16) throw new IOException("盘前交易日历不足");
            var setupDay = tradingDays.Last();
            var first = tradingDays[Math.Max(0, tradingDays.Count - 16)];
            var result = new ChanSelectScan.Result { Day = DateTime.Today, Cutoff = setupDay.AddHours(15), Note = "盘前观察池；结构数据截止 " + setupDay.ToString("MM-dd") + "收盘。" };
            List<string> codes;

            // 观察池是用户显式目标，此时跳过涨停池。
            if (watchOnly) codes = watch.Where(ChanSelectScan.IsStock).Distinct().Take(600).ToList();
            else {
                log("盘前读取近15个交易日候选池…");
                // Codes are ranked by their highest Boards, then most recent date, then code, and
                // capped at 600. The watch path is likewise de-duplicated and capped at 600.
                var all = FastZtScan.Scan(16, false, log);
                var sets = all.Where(x => x.Date.Date >= first && x.Date.Date <= setupDay && ChanSelectScan.IsStock(x.Code))
                    .GroupBy(x => x.Code).OrderByDescending(g => g.Max(x => x.Boards))
                    .ThenByDescending(g => g.Max(x => x.Date)).ThenBy(g => g.Key).Take(600);
                codes = sets.Select(g => g.Key).ToList();
            }
            result.Pool = codes.Count;
            // Quotes are fetched once in bulk and only read by the workers through TryGetValue.
            var quoteBulk = MarketData.GetQuotes(codes);
            // next starts at -1, so the first Interlocked.Increment yields 0 and each index is
            // claimed by exactly one thread.
            int next = -1; object sync = new object();
            var workers = new List<Thread>();
            // Up to four threads are started, none for an empty pool, in which case the Join loop
            // returns at once.
            for (int wi = 0; wi < Math.Min(4, codes.Count); wi++) {
                var th = new Thread(delegate() {
                    while (!stop.Requested) {
                        // Stop is checked only between codes; a code already being processed runs
                        // to completion.
                        int i = Interlocked.Increment(ref next); if (i >= codes.Count) break;
                        string code = codes[i];
                        try {
                            string name; bool limitUp;
                            var all = ChanSelectScan.Daily(code, true, 900, out name, out limitUp);
                            var hist = all.Where(x => x.Time.Date <= setupDay).ToList();
                            // 若日线没有基准日最终行，按缺数据处理。
                            if (hist.Count < 120 || hist.Last().Time.Date != setupDay || !ChanSelectScan.Valid(hist.Last())) {
                                // Throwing here routes the code into Missing and Errors through
                                // the catch block.
                                throw new IOException("盘前日线不足或未更新");
                            }
                            // ST and delisting-marked names are skipped silently; finally still
                            // counts them as Checked but not as Missing.
                            if (string.IsNullOrWhiteSpace(name) || name.ToUpperInvariant().Contains("ST") || name.Contains("退")) continue;
                            var window = ChanSelectScan.Window(hist, hist.Count);
                            var analysis = ChanSelectionAnalysis.Compute(window, code, setupDay.AddHours(15), true);
                            double age;
                            var sig = ChanSelectScan.RecentSuspectedBuy1(analysis, 5, out age);
                            if (sig == null) continue;
                            Quote q; quoteBulk.TryGetValue(code, out q);
                            // Ratio of the window's last close to the quote's previous close, 1
                            // when the quote is missing or invalid. Example: 10 against 5 gives 2.
                            // It is stored as AdjustFactor, which RefreshLive passes to
                            // PartialDay.
                            double factor = q != null && q.PreClose > 0 ? window.Last().Close / q.PreClose : 1;
                            if (factor <= 0 || double.IsNaN(factor) || double.IsInfinity(factor)) factor = 1;
                            var row = ChanSelectScan.EvaluateSuspected(code, name, sig, window, analysis,
                                setupDay.AddHours(15), DateTime.Now, factor, age);
                            // A projection of 0 makes the formula use the last daily bar's own
                            // volume.
                            var formula = Formula(window, 0);
                            row.Day = DateTime.Today; row.SetupDay = setupDay; row.Cutoff = setupDay.AddHours(15);
                            row.PreMarketCandidate = true; row.FormulaConfirmed = formula.Passed;
                            row.AdjustFactor = factor;
                            row.SignalState = formula.Passed ? "盘前疑似一买·公式已通过" : "盘前疑似一买·公式待确认";
                            row.EntryState = "开盘后实时等待公式+大单确认"; row.Outcome = "盘中待确认";
                            row.DailySource = "与当前K线同源"; row.Reason += "；" + formula.Reason;
                            // Rows and counters are shared across threads, so every update to them
                            // holds sync.
                            lock (sync) { result.Rows.Add(row); result.Suspected++; }
                            if (onHit != null) onHit(row);
                        } catch (Exception ex) { lock (sync) { result.Missing++; result.Errors.Add(code + "：" + ex.Message); } }
                        finally { lock (sync) { result.Checked++; if (result.Checked % 10 == 0 || result.Checked == codes.Count) log("盘前已检查 " + result.Checked + "/" + codes.Count + "；疑似一买观察 " + result.Rows.Count + "只；缺数据 " + result.Missing + "只"); } }
                    }
                });
                th.IsBackground = true; th.Name = "Buy1PreMarket"; workers.Add(th); th.Start();
            }
            // Results are read only after all workers finish, so the final sort sees every row.
            foreach (var th in workers) th.Join();
            result.Cancelled = stop.Requested; result.Seconds = sw.Elapsed.TotalSeconds; result.SavedAt = DateTime.Now;
            // Formula-confirmed rows come first, then Passed, then ascending PowerRatio, then
            // code.
            result.Rows = result.Rows.OrderByDescending(x => x.FormulaConfirmed).ThenByDescending(x => x.Passed)
                .ThenBy(x => x.PowerRatio).ThenBy(x => x.Code).ToList();
            return result;
        }
        /// <summary>
        /// Returns true only on the call that first confirms. Non-candidates, already confirmed
        /// rows and rows from another day return false with an empty error; failures are returned
        /// through error.
        /// </summary>
        public static bool RefreshLive(ChanSelectRecord row, DateTime now, out string error) {
            error = "";
            if (row == null || !row.PreMarketCandidate || row.LiveConfirmed || row.Day.Date != now.Date) return false;
            try {
                var q = MarketData.GetQuote(row.Code);
                if (q == null || !q.Valid || q.Price <= 0) throw new IOException("实时行情未取到");
                string name;
                var daily = ChanSelectScan.Daily(row.Code, true, 900, out name);
                var baseBars = daily.Where(x => x.Time.Date <= row.SetupDay.Date).ToList();
                // Applies the same 120-bar, ends-on-SetupDay rule as the pre-market scan.
                if (baseBars.Count < 120 || baseBars.Last().Time.Date != row.SetupDay.Date) throw new IOException("观察池基准日线缺失");
                var cutoff = LiveCutoff(now);
                string m5src;
                // The two-letter prefix is dropped from the code, and the market flag is 1 for sh
                // codes and 0 otherwise.
                var min = Tdx7709.GetKline(row.Code.Substring(2), Period.M5, 80, out m5src, row.Code.StartsWith("sh") ? 1 : 0, 0);
                if (min == null) throw new IOException("7709分钟读取失败：" + m5src);
                double factor = row.AdjustFactor > 0 ? row.AdjustFactor : 1;
                var today = ChanSelectScan.PartialDay(min, now.Date, cutoff, factor, row.Code.StartsWith("sh68") ? 1 : 100);
                if (today == null) throw new IOException("当日已完成5分钟K线不完整");
                var live = ChanSelectScan.Window(baseBars, baseBars.Count);
                // Today's partial bar is appended, and the window is capped at 800 bars by
                // dropping the oldest.
                live.Add(today); if (live.Count > 800) live.RemoveAt(0);
                var analysis = ChanSelectionAnalysis.Compute(live, row.Code, now, true);
                double age; var sig = ChanSelectScan.SuspectedBuy1(analysis, now.Date, out age);
                // Falls back to the anchor date found earlier when no signal lands on today.
                if (sig == null) sig = ChanSelectScan.SuspectedBuy1(analysis, row.Anchor.Date, out age);
                row.StructureLive = sig != null;
                int tradingMinutes = TradingMinutes(cutoff);
                // Scales today's volume to a 240-minute day. Example: 30,000 at a 10:00 cutoff (30
                // minutes) gives 240,000; at 9:30 it stays 0, and Formula then uses the bar's own
                // volume.
                double projected = tradingMinutes > 0 ? today.Volume * 240d / tradingMinutes : 0;
                var formula = Formula(live, projected);
                row.FormulaConfirmed = formula.Passed; row.VolumeRatio = formula.VolumeRatio;
                // Circulation is derived from volume and turnover rate, and is 0 when the turnover
                // rate is 0.01 or less.
                double circulation = q.TurnoverRate > .01 && q.Volume > 0 ? q.Volume * 10000d / q.TurnoverRate : 0;
                double threshold = TickBigOrder.MainThresholdForCap(circulation, q.Price);
                var big = TickBigOrder.StatMain(row.Code.Substring(2), 0, 36000, threshold);
                var bigV = BigOrder(big);
                row.BigOrderConfirmed = bigV.Passed; row.BigBuy = bigV.Buy; row.BigSell = bigV.Sell;
                row.BigNet = bigV.Net; row.BigThreshold = bigV.Threshold; row.BigBuyRatio = bigV.BuyRatio;
                row.BigBuyCount = bigV.BuyCount; row.BigSellCount = bigV.SellCount; row.BigOrderAt = bigV.At;
                row.Reference = q.Price; row.Cutoff = cutoff;
                // PowerRatio stores the signal age here, and Gap is today's close as a percentage
                // above or below the signal price.
                if (sig != null) { row.Anchor = sig.Time.Date; row.AnchorPrice = sig.Price; row.PowerRatio = age; row.Gap = sig.Price > 0 ? 100 * (today.Close / sig.Price - 1) : 0; }
                var parts = new List<string>();
                if (!row.StructureLive) parts.Add("疑似一买结构未保持");
                if (!formula.Passed) parts.Add(formula.Reason);
                if (!bigV.Passed) parts.Add(bigV.Reason);
                row.Reason = parts.Count == 0 ? "疑似一买结构+公式量价资金+7709大单三项共振" : string.Join("；", parts.ToArray());
                row.SignalState = parts.Count == 0 ? "候选笔一买·大单共振" : "盘中监控：" + row.Reason;
                // Rows that miss a check still keep the refreshed figures and reason, so the next
                // refresh sees current values.
                if (parts.Count != 0) return false;
                row.LiveConfirmed = true; row.Kind = "候选笔一买·大单共振"; row.Entry = q.Price;
                row.EntryState = "盘中共振参考价"; row.Technical = true; row.Outcome = "大单共振已通过；日线一买仍待确认";
                return true;
            } catch (Exception ex) { error = ex.Message; return false; }
        }
        /// <summary>
        /// Counts 9:30–11:30 as up to 120 minutes, holds at 120 over lunch, and adds afternoon
        /// minutes from 13:00 up to 240. Example: 14:00 gives 180.
        /// </summary>
        public static int TradingMinutes(DateTime at) {
            var t = at.TimeOfDay;
            if (t <= new TimeSpan(9, 30, 0)) return 0;
            if (t <= new TimeSpan(11, 30, 0)) return Math.Min(120, (int)(t - new TimeSpan(9, 30, 0)).TotalMinutes);
            if (t < new TimeSpan(13, 0, 0)) return 120;
            return Math.Min(240, 120 + Math.Max(0, (int)(t - new TimeSpan(13, 0, 0)).TotalMinutes));
        }
        public static DateTime LiveCutoff(DateTime now) {
            // Works in minutes since midnight: 570 is 9:30, 690 is 11:30, 785 is 13:05 and 900 is
            // 15:00.
            int min = now.Hour * 60 + now.Minute;
            if (min <= 570) min = 570;      // 9:30前按9:30
            if (min > 690 && min < 785) min = 690;  // 11:30午休
            if (min > 900) min = 900;       // 15:00收盘
            // Floors to a 5-minute boundary. Example: 10:17 gives 617, which becomes 615, i.e.
            // 10:15; 12:40 is clamped to 11:30.
            min = (min / 5) * 5;
            return now.Date.AddMinutes(min);
        }
        public static bool IsLiveSession(DateTime now) {
            // Only weekends are excluded, and the morning window opens at 9:35, when LiveCutoff
            // first passes 9:30.
            if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday) return false;
            var t = now.TimeOfDay;
            return (t >= new TimeSpan(9, 35, 0) && t <= new TimeSpan(11, 30, 0)) ||
                   (t >= new TimeSpan(13, 0, 0) && t <= new TimeSpan(15, 0, 0));
        }
    }
}
