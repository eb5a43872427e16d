/*
 * Turns a quote snapshot keyed by code, plus an industry map, into a market overview for a
 * trading-plan page. It covers breadth, turnover, limit-move counts and per-sector strength, and
 * blends five factor scores into a 0–100 temperature with a state label and advice text. Build
 * first checks that enough quotes carry a live price. If they do not, it uses a previous-close
 * snapshot built from cached daily kline files, or it returns a pre-auction placeholder. Turnover
 * is compared with the previous trading day at the same minute and with that day's full amount,
 * both fetched over HTTP; the full amount is also kept in a small CSV. Sector history, caches and
 * busy flags are instance state guarded by _sync, so repeated Build calls on one instance carry
 * streaks and pullback checks through the day. With backgroundEnrichment, the fetches run on
 * background threads and Build reads whatever the caches already hold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 盘口计划页的市场温度/板块强度计算器。
    /// 输入：TDX7709 一次轻量快照 + 原 IndustryMap 行业事实。
    /// 输出：可直接描述“今天为什么判断适合做或不适合做”的稳定数据。
    /// </summary>
    public sealed class MarketWatchEngine
    {
        /// <summary>
        /// Guards sector history, the name cache, the baseline and same-time caches and the busy
        /// flags. Build's helpers and background loader threads both take it.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Per-sector state keyed by display sector name. HistoryOfNoLock resets an entry when the
        /// day changes, so streaks and highs never span two days.
        /// </summary>
        private readonly Dictionary<string, SectorHistory> _history = new Dictionary<string, SectorHistory>(StringComparer.Ordinal);
        /// <summary>
        /// Code-to-name cache, filled from callers' knownNames and from quote fetches. Entries are
        /// only added or overwritten, never removed.
        /// </summary>
        private readonly Dictionary<string, string> _nameCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time of the last leader-name fetch. ResolveLeaderNames allows at most one fetch every 5
        /// minutes.
        /// </summary>
        private DateTime _lastNameFetch = DateTime.MinValue;
        /// <summary>
        /// Trading day the previous-day baseline belongs to. A change of day forces a new attempt.
        /// </summary>
        private DateTime _amountBaselineDay = DateTime.MinValue;
        /// <summary>
        /// Time of the last baseline attempt. A zero result is retried only after 10 minutes.
        /// </summary>
        private DateTime _amountBaselineAttempt = DateTime.MinValue;
        /// <summary>
        /// Date already written by RememberClosedAmount, so each closed day is saved at most once
        /// per instance.
        /// </summary>
        private DateTime _savedAmountDay = DateTime.MinValue;
        /// <summary>
        /// Same-time cache entry: time filled, day and cutoff it belongs to. It is reused for 55
        /// seconds only when day and cutoff both match.
        /// </summary>
        private DateTime _sameTimeCacheAt = DateTime.MinValue;
        private DateTime _sameTimeCacheDay = DateTime.MinValue;
        /// <summary>
        /// TimeSpan.MinValue means no entry, because ComparisonCutoff never returns MinValue for a
        /// usable time.
        /// </summary>
        private TimeSpan _sameTimeCacheCutoff = TimeSpan.MinValue;
        private DateTime _sameTimePreviousDay = DateTime.MinValue;
        /// <summary>
        /// Previous full-day turnover in yi (units of 100,000,000 yuan). 0 means not yet known.
        /// </summary>
        private double _yesterdayAmountYi;
        private double _sameTimeCurrentYi;
        private double _sameTimePreviousYi;
        /// <summary>
        /// Whether the cached same-time attempt produced positive amounts for both days. Failed
        /// attempts are cached as well, so in synchronous mode a failure is not retried within 55
        /// seconds.
        /// </summary>
        private bool _sameTimeCacheOk;
        /// <summary>
        /// Chosen by the constructor. When true, network fetches go to background threads and Build
        /// never blocks on them.
        /// </summary>
        private readonly bool _backgroundEnrichment;

        /// <summary>
        /// Uses the shared MarketSnapshot as input.
        /// </summary>
        public MarketWatchOverview Build(Dictionary<string, string> knownNames)
        {
            return Build(knownNames, MarketSnapshot.All());
        }

        /// <summary>
        /// Main calculation. On a usable snapshot it fills every overview field, runs sector
        /// scoring (which advances per-sector history in live mode) and may start background loads.
        /// </summary>
        public MarketWatchOverview Build(Dictionary<string, string> knownNames, Dictionary<string, Tdx7709.Snap> all)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Phase and all time-of-day rules are judged from the local clock at the moment of
            // calculation.
            var o = new MarketWatchOverview { CalculatedAt = DateTime.Now };
            o.Phase = MarketPhase(o.CalculatedAt);
            // A null or empty snapshot returns early, with Tdx7709.LastError shown as the risk
            // text.
            if (all == null || all.Count == 0)
            {
                o.State = "行情暂不可用";
                o.Risk = Tdx7709.LastError;
                o.ElapsedMs = (int)sw.ElapsedMilliseconds;
                return o;
            }
            int validQuotes = CountValidStocks(all);
            o.ValidQuoteCount = validQuotes;
            // The live threshold is at least 1000 stocks and at least 60% of all entries. With
            // 5500 entries it is round(3300) = 3300; with 1200 entries, 60% is 720, so 1000
            // applies.
            int minQuotes = Math.Max(1000, (int)Math.Round(all.Count * 0.6));
            if (validQuotes < minQuotes)
            {
                // 改用最近完整交易日的收盘数据兜底，确保计划页能马上出结论。
                var closeFallback = LoadPreviousCloseSnapshot();
                // The fallback is used only if it holds at least 1000 stocks. Otherwise the
                // placeholder below is returned.
                if (closeFallback != null && closeFallback.Count >= 1000)
                {
                    // Replacing `all` makes every later step, including index lookups and sector
                    // grouping, work on previous-close data.
                    all = closeFallback;
                    o.IsPreviousCloseReference = true;
                }
                else
                {
                    // Placeholder result: no scores or sectors are computed, so Temperature keeps
                    // its default.
                    o.SnapshotCount = all.Count;
                    o.State = "盘前等待竞价";
                    o.Phase = "盘前";
                    o.Rhythm = "实时竞价数据尚未形成，暂不判断今日板块强弱";
                    o.Risk = "当前只有股票列表和昨收，没有有效现价；09:25 后会自动重试";
                    o.AmountComparison = "集合竞价尚未形成有效成交额";
                    o.DataTime = MarketSnapshot.StoredAt;
                    o.ElapsedMs = (int)sw.ElapsedMilliseconds;
                    return o;
                }
            }

            // Counts every entry, including indices and quotes rejected by ValidStock.
            o.SnapshotCount = all.Count;
            // Industry lookup keyed by the six-digit pure code.
            var industryByCode = IndustryMap.SnapshotByCode();
            var groups = new Dictionary<string, SectorAcc>(StringComparer.Ordinal);
            var chgs = new List<double>();
            double amountYuan = 0, volRatioSum = 0;
            int volCount = 0, strongCount = 0, vwapCount = 0;
            DateTime dataTime = DateTime.MinValue;

            // Single pass over valid stocks. It fills the market-wide counters and groups stocks
            // by industry.
            foreach (var kv in all)
            {
                var s = kv.Value;
                if (!ValidStock(s)) continue;
                // DataTime ends up as the newest quote time among valid stocks.
                if (s.Time > dataTime) dataTime = s.Time;
                chgs.Add(s.ChangePct);
                // Turnover is summed only for sh/sz codes. Other valid stocks still count toward
                // breadth.
                if (s.Code.StartsWith("sh", StringComparison.OrdinalIgnoreCase)
                    || s.Code.StartsWith("sz", StringComparison.OrdinalIgnoreCase))
                    amountYuan += Math.Max(0, s.Amount);
                // Moves within ±0.01% count as flat.
                if (s.ChangePct > 0.01) o.UpCount++;
                else if (s.ChangePct < -0.01) o.DownCount++;
                else o.FlatCount++;
                if (s.ChangePct >= 3.0) o.Up3Count++;
                if (s.ChangePct <= -3.0) o.Down3Count++;
                // Volume ratios outside (0, 20) are left out of the average.
                if (s.VolRatio > 0 && s.VolRatio < 20) { volRatioSum += s.VolRatio; volCount++; }
                // ReadPreviousCloseSnap sets no volume or amount, so Vwap would give 0 here. Price
                // against open stands in for price against VWAP.
                if (o.IsPreviousCloseReference)
                {
                    if (s.Open > 0) { vwapCount++; if (s.Price >= s.Open) strongCount++; }
                }
                else
                {
                    double sv = Vwap(s);
                    if (sv > 0) { vwapCount++; if (s.Price >= sv) strongCount++; }
                }
                // Updates the limit-up, limit-down and fried-board counters on o.
                CountLimit(s, o);

                string ind;
                // Stocks without an industry still count in market-wide figures but join no
                // sector.
                if (!industryByCode.TryGetValue(s.Pure, out ind) || string.IsNullOrEmpty(ind)) continue;
                // Grouping uses the display name, so names that DisplaySectorName merges fall into
                // one group.
                ind = DisplaySectorName(ind);
                SectorAcc acc;
                if (!groups.TryGetValue(ind, out acc)) { acc = new SectorAcc { Name = ind }; groups[ind] = acc; }
                acc.Items.Add(s);
            }

            // MedianSorted needs ascending order.
            chgs.Sort();
            o.DataTime = dataTime != DateTime.MinValue ? dataTime : MarketSnapshot.StoredAt;
            o.MedianPct = MedianSorted(chgs);
            // Yuan to yi: 9.5e11 yuan becomes 9500 yi.
            o.TotalAmountYi = amountYuan / 100000000.0;
            // In previous-close mode the baseline is taken relative to today's calendar date.
            // Otherwise it is taken relative to the quote date.
            var currentDay = o.IsPreviousCloseReference ? o.CalculatedAt.Date
                             : (o.DataTime != DateTime.MinValue ? o.DataTime.Date : o.CalculatedAt.Date);
            if (!o.IsPreviousCloseReference)
            {
                DateTime sameTimeDay;
                double sameTimeCurrent, sameTimePrevious;
                // On success the same-time figures replace TotalAmountYi, so both sides of the
                // comparison come from the same index minute data.
                if (SameTimeForOverview(currentDay, o.DataTime,
                        out sameTimeDay, out sameTimeCurrent, out sameTimePrevious))
                {
                    // 指数分钟成交已同时取到当日与前一交易日相同时刻，按同刻口径比较。
                    o.TotalAmountYi = sameTimeCurrent;
                    o.PreviousSameTimeDay = sameTimeDay;
                    // For example, data at 12:10 gives a cutoff of 11:30, so the previous day is
                    // read as of 11:30.
                    o.PreviousSameTimeAt = sameTimeDay.Add(ComparisonCutoff(o.DataTime));
                    o.PreviousSameTimeAmountYi = sameTimePrevious;
                    o.SameTimeAmountChangeYi = sameTimeCurrent - sameTimePrevious;
                    // 6000 against 5000 yi gives +20%. A zero previous value leaves the percentage
                    // at 0.
                    o.SameTimeAmountChangePct = sameTimePrevious > 0
                        ? (sameTimeCurrent / sameTimePrevious - 1.0) * 100.0 : 0;
                    o.HasPreviousSameTimeAmount = sameTimePrevious > 0;
                }
                // Only figures stamped at or after 15:00 are written to the history CSV.
                RememberClosedAmount(o.DataTime, o.TotalAmountYi);
            }
            // Previous full-day turnover. Depending on mode it is fetched now, read from cache, or
            // taken from the CSV.
            o.YesterdayAmountYi = YesterdayForOverview(currentDay, o.CalculatedAt);
            // Progress 0 in previous-close mode turns projection off below.
            double progress = o.IsPreviousCloseReference
                              ? 0 : TradingProgress(o.DataTime != DateTime.MinValue ? o.DataTime : o.CalculatedAt);
            int classifiedStocks = o.UpCount + o.DownCount + o.FlatCount;
            // With no data, the ratios default to neutral values (0.5 for ratios, 1 for volume
            // ratio).
            double upRatioForProgress = classifiedStocks > 0 ? (double)o.UpCount / classifiedStocks : .5;
            double aboveVwapForProgress = vwapCount > 0 ? (double)strongCount / vwapCount : .5;
            double avgVrForProgress = volCount > 0 ? volRatioSum / volCount : 1;

            // Projection needs at least 3% of the day done and the day not finished. Earlier,
            // dividing by a tiny progress would inflate the figure. At 10:15 progress is
            // 0.28+0.5×0.12 = 0.34, so 3400 yi projects to 10000 yi.
            bool projectionUsable = progress >= .03 && progress < 1.0;
            o.ProjectedAmountYi = projectionUsable ? o.TotalAmountYi / progress : o.TotalAmountYi;
            // The projection is never below the amount already traded.
            if (o.ProjectedAmountYi < o.TotalAmountYi) o.ProjectedAmountYi = o.TotalAmountYi;
            // Reported only when the projection is usable and a baseline exists: 10000 against
            // 9000 yi gives +11.1%.
            o.ProjectedVsYesterdayPct = projectionUsable && o.YesterdayAmountYi > 0
                ? (o.ProjectedAmountYi / o.YesterdayAmountYi - 1.0) * 100.0 : 0;

            // Index factor; when none of the four indices is present it falls back to breadth and
            // median.
            int breadthScore = BuildIndexFactor(o, all, upRatioForProgress);
            // Example: up ratio 0.65 and median +0.8% give 50+16.5+5.6 = 72.1, which rounds to 72.
            int breadthLeadership = ClampInt((int)Math.Round(
                50 + (upRatioForProgress-.5)*110 + o.MedianPct*7), 0, 100);
            double upRatio = upRatioForProgress;
            double aboveVwap = aboveVwapForProgress;
            double avgVr = avgVrForProgress;
            // The same-time change is divided by 4 and clamped to ±15: +20% adds 5, and +80% is
            // capped at 15.
            double amountChange = !o.IsPreviousCloseReference && o.HasPreviousSameTimeAmount
                ? Clamp(o.SameTimeAmountChangePct / 4.0, -15, 15) : 0;
            // Example: average volume ratio 1.2, 60% above VWAP and a +5 amount term give
            // 50+5.6+5.5+5 = 66.1, which rounds to 66.
            int amountScore = ClampInt((int)Math.Round(50 + (avgVr-1)*28 + (aboveVwap-.5)*55 + amountChange), 0, 100);
            // Share of limit-ups among all limit moves; 0.5 when there are none.
            double limitUpShare = o.LimitUpCount+o.LimitDownCount > 0 ? (double)o.LimitUpCount / (o.LimitUpCount+o.LimitDownCount) : .5;
            // Fried boards as a share of boards touched. 20 limit-ups and 5 fried give 5/25 = 0.2.
            double friedRate = o.LimitUpCount+o.FriedBoardCount > 0 ? (double)o.FriedBoardCount / (o.LimitUpCount+o.FriedBoardCount) : 0;
            // Example: 60 up and 20 down limits give 0.75, and 15 fried gives 0.2, so 35+41.25−7 =
            // 69.25, which rounds to 69.
            int sentimentScore = ClampInt((int)Math.Round(35 + limitUpShare * 55 - friedRate * 35), 0, 100);

            List<SectorStrength> sectors;
            // In background mode, passing the same dictionary instance again reuses the earlier
            // rows. Only leader names are refreshed, and sector history is not advanced a second
            // time for that snapshot.
            if (_backgroundEnrichment && object.ReferenceEquals(_sectorInput, all) && _sectorRows != null)
            {
                sectors = _sectorRows;
                ResolveLeaderNames(sectors, knownNames);
            }
            else
            {
                sectors = BuildSectors(groups, knownNames, o.CalculatedAt, o.IsPreviousCloseReference);
                // Remembers which snapshot produced these rows, for the reuse check above.
                if (_backgroundEnrichment) { _sectorInput = all; _sectorRows = sectors; }
            }
            o.Sectors = sectors;
            int confirmed = 0, pullback = 0;
            for (int i=0;i<sectors.Count;i++)
            {
                if (sectors[i].CanParticipate) confirmed++;
                // Pullbacks are recognised from the state text SectorState writes. Only displayed
                // rows are counted.
                if (sectors[i].State.IndexOf("冲高回落") >= 0 || sectors[i].State.IndexOf("取消") >= 0) pullback++;
            }
            // Example: 2 confirmed and 1 pullback give 35+24−7 = 52.
            int sectorScore = ClampInt(35 + confirmed*12 - pullback*7, 0, 100);

            // The weights 0.25, 0.25, 0.20, 0.20 and 0.10 add up to 1, so the blend stays on the
            // 0–100 scale.
            o.Temperature = ClampInt((int)Math.Round(breadthLeadership*.25 + breadthScore*.25 + amountScore*.20 + sentimentScore*.20 + sectorScore*.10), 0, 100);
            // 上涨覆盖率与中位数同时达标的普涨盘，温度至少抬到偏强区。
            bool broadStrength = IsBroadStrength(upRatio, o.MedianPct);
            // 72 is also the threshold for the strongest state below, so a broad rally always
            // reads as strong.
            if (broadStrength && o.Temperature < 72) o.Temperature = 72;
            o.Factors.Add(Factor("指数结构", breadthScore, IndexSummary(all, o.MedianPct)));
            // Argument {3} adds a previous-close prefix. The median uses a signed two-decimal
            // format.
            o.Factors.Add(Factor("市场广度", breadthLeadership, string.Format("{3}上涨 {0} / 下跌 {1}，中位数 {2:+0.00;-0.00;0.00}%", o.UpCount, o.DownCount, o.MedianPct, o.IsPreviousCloseReference ? "昨收 " : "")));
            if (o.IsPreviousCloseReference)
            {
                // Previous-close mode shows only the baseline, because no auction turnover exists
                // yet.
                o.AmountComparison = o.YesterdayAmountYi > 0
                    ? string.Format("集合竞价尚未形成有效成交额｜昨日全天 {0:F0} 亿", o.YesterdayAmountYi)
                    : "集合竞价尚未形成有效成交额｜昨日成交额基准暂未取到";
            }
            else
            {
                o.AmountComparison = AmountSummary(o, avgVr, aboveVwap, progress);
            }
            o.Factors.Add(Factor("成交资金", amountScore, o.AmountComparison));
            o.Factors.Add(Factor("短线情绪", sentimentScore, string.Format("涨停 {0} / 跌停 {1} / 炸板估算 {2}", o.LimitUpCount, o.LimitDownCount, o.FriedBoardCount)));
            o.Factors.Add(Factor("板块共振", sectorScore, string.Format("确认强势 {0} 个，冲高回落 {1} 个", confirmed, pullback)));
            // Thresholds: 72 or more, or a broad rally, is strong; 48 is range; 32 is weak; below
            // that is high risk. RhythmOf matches on these exact strings.
            if (o.Temperature >= 72 || broadStrength) o.State = "偏强";
            else if (o.Temperature >= 48) o.State = "震荡";
            else if (o.Temperature >= 32) o.State = "偏弱";
            else o.State = "高风险";
            o.Rhythm = RhythmOf(o, confirmed, friedRate);
            o.TurnStrong = o.State == "偏强" ? "强势维持：上涨覆盖率保持 60% 以上，中位数为正，强板块不出现批量回落" : "上涨覆盖率站上 55%，涨跌中位数转正，且至少 2 个板块持续确认强势";
            o.TurnWeak = string.Format("上涨覆盖率低于 40%，中位数低于 -0.8%，或炸板率升到 35% 以上");
            o.Risk = RiskOf(o, aboveVwap, friedRate);
            // Previous-close mode overwrites only the descriptive text; scores, factors and
            // sectors computed from the fallback stay.
            if (o.IsPreviousCloseReference)
            {
                o.State = "昨收参考";
                o.Phase = "盘前·今日待确认";
                o.Rhythm = "实时竞价尚未形成，板块表暂按上一交易日收盘强弱排列";
                o.Risk = "以下不是今日实时结论，不据此追涨；09:25 后自动切换竞价/盘中数据";
                o.TurnStrong = "09:25 后等待实时上涨覆盖率、量价和持续性共同确认";
                o.TurnWeak = "实时数据未形成前，不把昨日强势直接当成今日可参与板块";
            }
            o.ElapsedMs = (int)sw.ElapsedMilliseconds;
            return o;
        }

        /// <summary>指数分钟成交额单位是“元”，必须显式转换为“亿”。</summary>
        private bool TryGetSameTimeAmounts(DateTime tradingDay, DateTime dataTime,
                                           out DateTime previousDay, out double currentYi, out double previousYi)
        {
            // Outputs are zeroed first so every early return leaves defined values.
            previousDay = DateTime.MinValue; currentYi = 0; previousYi = 0;
            var cutoff = ComparisonCutoff(dataTime);
            // Before 9:30, or with no data time, nothing is fetched or cached.
            if (cutoff == TimeSpan.MinValue) return false;
            lock (_sync)
            {
                // The cache is reused only for the same day and cutoff, within 55 seconds. It
                // returns the cached success flag even when that flag is false.
                if (_sameTimeCacheDay == tradingDay.Date && _sameTimeCacheCutoff == cutoff)
                {
                    var age = DateTime.Now - _sameTimeCacheAt;
                    if (age.TotalSeconds < 55)
                    {
                        previousDay = _sameTimePreviousDay; currentYi = _sameTimeCurrentYi;
                        previousYi = _sameTimePreviousYi; return _sameTimeCacheOk;
                    }
                }
            }

            // Network work runs outside the lock. The outcome is written back under the lock
            // afterwards.
            bool ok = false;
            try
            {
                // The two index ids are summed together as the market total.
                var sh = FetchIndexTrendAmounts("1.000001", cutoff);
                var sz = FetchIndexTrendAmounts("0.399001", cutoff);
                double shCurrent, szCurrent;
                // Today must be present in both series before any previous day is searched.
                if (sh.TryGetValue(tradingDay.Date, out shCurrent) && sz.TryGetValue(tradingDay.Date, out szCurrent))
                {
                    // Picks the latest day before today that appears in both series.
                    foreach (var d in sh.Keys)
                    {
                        double altPrevious;
                        if (d < tradingDay.Date && d > previousDay && sz.TryGetValue(d, out altPrevious))
                            previousDay = d;
                    }

                    double shPrevious, szPrevious;
                    if (previousDay != DateTime.MinValue
                        && sh.TryGetValue(previousDay, out shPrevious)
                        && sz.TryGetValue(previousDay, out szPrevious))
                    {
                        // Both indices are in yuan; the totals become yi.
                        currentYi = (shCurrent + szCurrent) / 100000000.0;
                        previousYi = (shPrevious + szPrevious) / 100000000.0;
                        // Success requires positive amounts on both days.
                        ok = currentYi > 0 && previousYi > 0;
                    }
                }
            }
            catch (Exception ex) { ErrLog.Note("MarketWatch.SameTimeAmount", ex); }

            // The outcome is stored even on failure, so callers within 55 seconds get the same
            // answer.
            lock (_sync)
            {
                _sameTimeCacheAt = DateTime.Now;
                _sameTimeCacheDay = tradingDay.Date;
                _sameTimeCacheCutoff = cutoff;
                _sameTimePreviousDay = previousDay;
                _sameTimeCurrentYi = currentYi;
                _sameTimePreviousYi = previousYi;
                _sameTimeCacheOk = ok;
            }
            return ok;
        }

        /// <summary>
        /// Requests five days of minute data for one index id and totals each day up to the cutoff.
        /// </summary>
        private static Dictionary<DateTime, double> FetchIndexTrendAmounts(string secid, TimeSpan cutoff)
        {
            var url = "https://push2his.eastmoney.com/api/qt/stock/trends2/get?secid="
                      + secid + "&fields1=f1,f2,f3&fields2=f51,f52,f53,f54,f55,f56,f57,f58&ndays=5&iscr=0";
            var body = MarketData.HttpGet(url, "https://quote.eastmoney.com/");
            return ParseAmountTrendTotals(body, cutoff);
        }

        /// <summary>
        /// 按交易日累计截至 cutoff 的分钟成交额。字段顺序为
        /// trading_time,current,change,change_rate,volume,price,amount,price_avg。
        /// </summary>
        private static Dictionary<DateTime, double> ParseAmountTrendTotals(string body, TimeSpan cutoff)
        {
            // An empty body yields an empty map, which callers treat as a missing day.
            var result = new Dictionary<DateTime, double>();
            if (string.IsNullOrEmpty(body)) return result;
            // Minute rows sit under data.trends; anything that is not an array yields an empty
            // map.
            var trends = Js.Parse(body)["data"]["trends"];
            if (!trends.IsArr) return result;
            for (int i = 0; i < trends.Count; i++)
            {
                var text = trends[i].AsString();
                if (string.IsNullOrEmpty(text)) continue;
                var parts = text.Split(',');
                DateTime stamp; double amount;
                // A row is skipped if it has fewer than 7 fields, an unparsable stamp, a time
                // after the cutoff, or a non-positive amount. Field 6 is the amount.
                if (parts.Length < 7
                    || !DateTime.TryParseExact(parts[0].Trim(), "yyyy-MM-dd HH:mm",
                         CultureInfo.InvariantCulture, DateTimeStyles.None, out stamp)
                    || stamp.TimeOfDay > cutoff
                    || !double.TryParse(parts[6], NumberStyles.Any,
                         CultureInfo.InvariantCulture, out amount)
                    || amount <= 0) continue;
                // Amounts accumulate per date: minutes of 1.2e9 and 0.8e9 yuan give 2.0e9.
                double previous;
                result.TryGetValue(stamp.Date, out previous);
                result[stamp.Date] = previous + amount;
            }
            return result;
        }

        /// <summary>按快照时间取当日可比较的分钟点；午休取 11:30，收盘后取 15:00。</summary>
        private static TimeSpan ComparisonCutoff(DateTime at)
        {
            // MinValue means no comparable minute yet, and callers then skip the same-time
            // comparison.
            if (at == DateTime.MinValue || at.TimeOfDay < new TimeSpan(9, 30, 0)) return TimeSpan.MinValue;
            // Seconds are dropped so the cutoff matches the minute stamps.
            var now = new TimeSpan(at.Hour, at.Minute, 0);
            // During the lunch break the cutoff is fixed at 11:30; 11:30 itself passes through
            // unchanged.
            if (now > new TimeSpan(11, 30, 0) && now < new TimeSpan(13, 0, 0)) return new TimeSpan(11, 30, 0);
            // After the close the whole day, up to 15:00, is compared.
            if (now >= new TimeSpan(15, 0, 0)) return new TimeSpan(15, 0, 0);
            return now;
        }

        /// <summary>市场总览金额比较必须使用“前一完整交易日”，不能用当日自己。</summary>
        private double YesterdayAmountYi(DateTime tradingDay, DateTime now)
        {
            // Returns the cached baseline for the same day when positive. A zero is returned
            // without refetching until 10 minutes after the last attempt.
            lock (_sync)
            {
                if (_amountBaselineDay == tradingDay.Date && _yesterdayAmountYi > 0)
                    return _yesterdayAmountYi;
                if (_amountBaselineDay == tradingDay.Date
                    && (now - _amountBaselineAttempt).TotalMinutes < 10)
                    return _yesterdayAmountYi;
                // Claims the attempt under the lock and clears the old value before fetching.
                _amountBaselineDay = tradingDay.Date;
                _amountBaselineAttempt = now;
                _yesterdayAmountYi = 0;
            }

            double amount = 0; DateTime amountDay;
            // A fetch exception becomes a zero amount and falls through to the CSV.
            try { amount = FetchPreviousAmountFromSohu(tradingDay.Date, out amountDay); }
            catch (Exception ex) { ErrLog.Note("MarketWatch.YesterdayAmount", ex); amount = 0; amountDay = DateTime.MinValue; }
            // The fetched amount is saved under its own trading date, not today's.
            if (amount > 0 && amountDay != DateTime.MinValue) SaveAmountHistory(amountDay, amount);
            // On failure, uses the newest CSV row dated before today.
            if (amount <= 0) amount = LoadPreviousAmount(tradingDay.Date);

            lock (_sync)
            {
                _yesterdayAmountYi = amount;
                return _yesterdayAmountYi;
            }
        }

        private static double FetchPreviousAmountFromSohu(DateTime today, out DateTime amountDay)
        {
            // Requests daily rows for two index codes over the 14 calendar days up to today. The
            // result is non-zero only when both have a usable row for the same day.
            amountDay = DateTime.MinValue;
            // 固定使用最近一个完整交易日的两市成交额之和，两条指数必须是同一天。
            double total = 0;
            var url = "https://q.stock.sohu.com/hisHq?code=zs_000001,zs_399001&start="
                      + today.AddDays(-14).ToString("yyyyMMdd")
                      + "&end=" + today.ToString("yyyyMMdd") + "&stat=1&order=D&period=d&rt=json";
            var body = MarketData.HttpGet(url, "https://q.stock.sohu.com/");
            var root = Js.Parse(body);
            // Fewer than two series means no baseline.
            if (!root.IsArr || root.Count < 2) return 0;
            for (int code = 0; code < 2; code++)
            {
                // For each series, the first qualifying row in response order is taken.
                var rows = root[code]["hq"];
                var day = DateTime.MinValue; double amountYi = 0;
                if (rows.IsArr)
                {
                    for (int i = 0; i < rows.Count; i++)
                    {
                        var r = rows[i];
                        DateTime rowDay;
                        // A row needs at least 9 columns and a yyyy-MM-dd date.
                        if (!r.IsArr || r.Count <= 8
                            || !DateTime.TryParseExact(r[0].AsString(), "yyyy-MM-dd",
                                CultureInfo.InvariantCulture, DateTimeStyles.None, out rowDay))
                            continue;
                        // Column 8 holds the turnover figure.
                        double rowAmountYi = r[8].AsDouble();
                        // 这是“前一完整交易日”基准，当日记录不能计入。
                        if (rowDay.Date >= today || rowAmountYi <= 0) continue;
                        day = rowDay.Date; amountYi = rowAmountYi;
                        break;
                    }
                }
                // If either series has no usable row, the whole result is 0.
                if (day == DateTime.MinValue || amountYi <= 0) return 0;
                // The second series must report the same date as the first; otherwise the result
                // is 0.
                if (amountDay == DateTime.MinValue) amountDay = day;
                else if (amountDay != day) return 0;
                total += amountYi;
            }
            // The summed column is divided by 10000; callers treat the result as yi.
            return total / 10000.0;
        }

        private void RememberClosedAmount(DateTime dataTime, double totalYi)
        {
            // Only figures at or after 15:00 and above 100 yi are kept. Smaller totals are treated
            // as incomplete.
            if (dataTime == DateTime.MinValue || dataTime.TimeOfDay < new TimeSpan(15, 0, 0)
                || totalYi <= 100) return;
            lock (_sync)
            {
                // The day is marked under the lock, so only one call per date reaches the file
                // write.
                if (_savedAmountDay == dataTime.Date) return;
                _savedAmountDay = dataTime.Date;
            }
            SaveAmountHistory(dataTime.Date, totalYi);
        }

        /// <summary>
        /// Returns the newest row dated before today with more than 100 yi. A missing file, a bad
        /// row or an exception gives 0.
        /// </summary>
        private static double LoadPreviousAmount(DateTime today)
        {
            try
            {
                var path = AmountHistoryPath();
                if (!File.Exists(path)) return 0;
                DateTime bestDay = DateTime.MinValue; double best = 0;
                foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    var p = line.Split(',');
                    DateTime d; double y;
                    if (p.Length >= 2 && DateTime.TryParseExact(p[0], "yyyy-MM-dd",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                        && double.TryParse(p[1], NumberStyles.Any, CultureInfo.InvariantCulture, out y)
                        && d.Date < today && d.Date > bestDay && y > 100)
                    { bestDay = d.Date; best = y; }
                }
                return best;
            }
            catch { return 0; }
        }

        private static void SaveAmountHistory(DateTime day, double totalYi)
        {
            // Ignores empty dates and totals of 100 yi or less, the same floor the readers use.
            if (day == DateTime.MinValue || totalYi <= 100) return;
            try
            {
                var path = AmountHistoryPath();
                // The sorted map keeps dates ascending and lets a new value replace an existing
                // row for the same date.
                var rows = new SortedDictionary<DateTime, double>();
                if (File.Exists(path))
                    foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        var p = line.Split(',');
                        DateTime d; double y;
                        if (p.Length >= 2 && DateTime.TryParseExact(p[0], "yyyy-MM-dd",
                                CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                            && double.TryParse(p[1], NumberStyles.Any, CultureInfo.InvariantCulture, out y))
                            rows[d.Date] = y;
                    }
                rows[day.Date] = totalYi;
                // Keeps the newest 40 dates; the first key of the ascending map is the oldest.
                while (rows.Count > 40)
                {
                    DateTime oldest = DateTime.MaxValue;
                    foreach (var k in rows.Keys) { oldest = k; break; }
                    rows.Remove(oldest);
                }
                var lines = new List<string>();
                foreach (var kv in rows) lines.Add(kv.Key.ToString("yyyy-MM-dd") + "," + kv.Value.ToString("F2", CultureInfo.InvariantCulture));
                // The whole file is written to a .tmp sibling and then swapped in. Any I/O error
                // is swallowed and the old file is left as it was.
                var tmp = path + ".tmp";
                File.WriteAllLines(tmp, lines.ToArray(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            }
            catch { }
        }

        private static string AmountHistoryPath()
        {
            // The CSV lives in the application base directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "market_amount_history.csv");
        }

        private static string AmountSummary(MarketWatchOverview o, double avgVr, double aboveVwap, double progress)
        {
            // Quotes from another date are labelled with that month-day instead of today.
            bool intraday = o.DataTime.Date == o.CalculatedAt.Date;
            string day = intraday ? "今日" : o.DataTime.ToString("MM-dd");
            string timePart = o.DataTime == DateTime.MinValue ? "当前" : o.DataTime.ToString("HH:mm");
            if (o.HasPreviousSameTimeAmount)
            {
                // Signed formats show the change in yi with no decimals and the percentage with
                // one decimal.
                return string.Format(
                    "{0}截至 {1} 为 {2:F0} 亿｜较前一日此时 {3:+0;-0;0} 亿（{4:+0.0;-0.0;0.0}%）｜平均量比 {5:F2}",
                    day, timePart, o.TotalAmountYi,
                    o.SameTimeAmountChangeYi, o.SameTimeAmountChangePct, avgVr);
            }
            // Without a same-time baseline, the share of stocks above VWAP is shown instead.
            return string.Format("{0}截至 {1} 为 {2:F0} 亿｜前一交易日同刻基准暂未取到｜平均量比 {3:F2}，均价线上方 {4:F0}%",
                day, timePart, o.TotalAmountYi, avgVr, aboveVwap * 100.0);
        }

        /// <summary>
        /// A 股成交不是线性：按时段分段插值估算全天成交完成度。
        /// </summary>
        private static double TradingProgress(DateTime now)
        {
            // Piecewise linear between fixed checkpoints. At 10:15 it gives 0.28+0.5×(0.40−0.28) =
            // 0.34.
            TimeSpan t = now.TimeOfDay;
            if (t < new TimeSpan(9, 30, 0)) return 0;
            if (t < new TimeSpan(9, 35, 0)) return LerpByTime(t, 9,30,0, 9,35,0.07);
            if (t < new TimeSpan(9, 45, 0)) return LerpByTime(t, 9,35,0.07, 9,45,0.17);
            if (t < new TimeSpan(10, 0, 0)) return LerpByTime(t, 9,45,0.17, 10,0,0.28);
            if (t < new TimeSpan(10, 30, 0)) return LerpByTime(t, 10,0,0.28, 10,30,0.40);
            if (t < new TimeSpan(11, 30, 0)) return LerpByTime(t, 10,30,0.40, 11,30,0.55);
            // The lunch break holds progress at the morning close value.
            if (t < new TimeSpan(13, 0, 0)) return 0.55;
            if (t < new TimeSpan(13, 30, 0)) return LerpByTime(t, 13,0,0.55, 13,30,0.66);
            if (t < new TimeSpan(14, 0, 0)) return LerpByTime(t, 13,30,0.66, 14,0,0.76);
            if (t < new TimeSpan(14, 30, 0)) return LerpByTime(t, 14,0,0.76, 14,30,0.87);
            if (t < new TimeSpan(15, 0, 0)) return LerpByTime(t, 14,30,0.87,15,0,1.0);
            // After 15:00, and in previous-close mode via the caller, no projection applies.
            return 1.0;
        }

        private static double LerpByTime(TimeSpan t, int h1, int m1, double v1, int h2, int m2, double v2)
        {
            var a = new TimeSpan(h1,m1,0); var b=new TimeSpan(h2,m2,0);
            // Math.Max(1, ...) avoids division by zero for equal endpoints. Clamping keeps the
            // result between v1 and v2.
            double p=(t-a).TotalSeconds/Math.Max(1,(b-a).TotalSeconds);
            return v1+(v2-v1)*Clamp(p,0,1);
        }

        /// <summary>指数结构：主要指数平均涨跌幅与站上开盘价的比例。</summary>
        private static int BuildIndexFactor(MarketWatchOverview o, Dictionary<string, Tdx7709.Snap> all, double upRatio)
        {
            // Four index codes, the same ones IndexSummary labels.
            string[] codes = { "sh000001", "sh000300", "sz399006", "sh000852" };
            double sum = 0; int available = 0, sameSide = 0;
            for (int i=0;i<codes.Length;i++)
            {
                Tdx7709.Snap s;
                // Missing, null or unpriced indices are skipped and do not lower the average.
                if (!all.TryGetValue(codes[i], out s) || s == null || s.Price <= 0) continue;
                sum += s.ChangePct;
                available++;
                // An index counts as firm when trading at or above its open.
                if (s.Open > 0 && s.Price >= s.Open) sameSide++;
            }
            // With no index available the score comes from breadth: median +1% and up ratio 0.6
            // give 50+10+4.5 = 64.5, which Math.Round sends to the even value 64.
            if (available == 0) return ClampInt((int)Math.Round(50 + o.MedianPct*10 + (upRatio-.5)*45), 0, 100);
            // Example: average change +1% with 3 of 4 indices above open gives 50+12+8.75 = 70.75,
            // which rounds to 71.
            return ClampInt((int)Math.Round(50 + sum/available*12 + (sameSide/(double)available-.5)*35), 0, 100);
        }

        private static string IndexSummary(Dictionary<string, Tdx7709.Snap> all, double median)
        {
            var keys = new string[] { "sh000001", "sh000300", "sz399006", "sh000852" };
            var names = new string[] { "上证", "沪深300", "创业板", "中证1000" };
            var parts = new List<string>();
            for (int i=0;i<keys.Length;i++)
            {
                Tdx7709.Snap s;
                if (all.TryGetValue(keys[i], out s) && s != null && s.Price > 0)
                    parts.Add(names[i] + " " + s.ChangePct.ToString("+0.00;-0.00;0.00") + "%");
            }
            // When no index is present, the text says the market median is used instead.
            if (parts.Count == 0) return "指数快照未包含，按全市场中位数 " + median.ToString("+0.00;-0.00;0.00") + "% 代替";
            return string.Join("，", parts.ToArray());
        }

        private static string RhythmOf(MarketWatchOverview o, int confirmed, double friedRate)
        {
            // Checks the state label set by Build. Two or more confirmed sectors and a fried rate
            // under 25% select the firmer wording.
            if (o.State == "偏强")
                return confirmed >= 2 && friedRate < .25 ? "普涨偏强，低位强板块已有持续性，只等回踩不追高" : "普涨偏强，但主线仍在筛选；优先低位强板块，冲高只等回踩";
            if (o.State == "震荡") return "轮动市，只看持续性，不追开盘脉冲";
            if (o.State == "偏弱") return "缩小试错，优先处理跌破关键价的持仓";
            return "防守为主，等广度和情绪同时修复";
        }

        private static string RiskOf(MarketWatchOverview o, double aboveVwap, double friedRate)
        {
            // The first matching condition wins: fried rate, then median, then share above VWAP.
            if (friedRate >= .35) return "炸板率偏高，早盘强势股容易冲高回落";
            if (o.MedianPct < -0.8) return "跌幅中位数偏低，个股亏钱效应大于指数表面";
            if (aboveVwap < .42) return "多数股票在分时均价线下，承接不足";
            return "暂无系统性风险信号，仍需防板块排名快速回落";
        }

        private static MarketWatchFactor Factor(string name, int score, string summary)
        {
            return new MarketWatchFactor { Name=name, Score=score, Summary=summary };
        }

        private static MarketLeader ToLeader(Tdx7709.Snap s, string role, Dictionary<string,string> names)
        {
            // The name is set only if the map has it. ResolveLeaderNames fills missing names
            // later.
            var leader=new MarketLeader { Code=s.Code, Role=role, ChangePct=s.ChangePct, Tradable=IsTradable(s) };
            string name;
            if (names!=null && names.TryGetValue(s.Code, out name)) leader.Name=name;
            return leader;
        }

        private static double LeaderScore(Tdx7709.Snap s)
        {
            // Blends change, rise speed, capped volume ratio, premium over VWAP and order-flow
            // balance. A board locked at the limit loses 8 points because it cannot be bought.
            double vwap=Vwap(s);
            double premium=vwap>0 ? (s.Price/vwap-1)*100 : 0;
            // Flow ranges from −1 to 1: 300 outside against 100 inside gives 0.5, worth 2 points.
            double flow=s.OutsideCount+s.InsideCount>0 ? (double)(s.OutsideCount-s.InsideCount)/(s.OutsideCount+s.InsideCount) : 0;
            double sealedPenalty=s.ChangePct>=LimitPct(s.Pure)-0.25 && !IsTradable(s) ? 8 : 0;
            // Example: +5% change, speed 0.5, volume ratio 2, 2% over VWAP and flow 0.2 give
            // 12+1+3+2+0.8 = 18.8.
            return s.ChangePct*2.4 + s.RiseSpeed*2 + Clamp(s.VolRatio,0,4)*1.5 + premium + flow*4 - sealedPenalty;
        }

        private List<SectorStrength> BuildSectors(Dictionary<string, SectorAcc> groups, Dictionary<string,string> knownNames, DateTime now, bool previousCloseReference)
        {
            var list = new List<SectorStrength>();
            foreach (var kv in groups)
            {
                var items = kv.Value.Items;
                // Sectors with fewer than 8 stocks are not scored.
                if (items.Count < 8) continue;
                var chgs = new List<double>();
                int up=0, aboveVwap=0, vrCount=0, up3=0, limit=0;
                double vrSum=0, speed=0;
                for (int i=0;i<items.Count;i++)
                {
                    var s=items[i]; chgs.Add(s.ChangePct);
                    if (s.ChangePct > 0.01) up++;
                    if (s.ChangePct >= 3.0) up3++;
                    // Near-limit means within 0.25 of the board's limit, e.g. 9.75% on a 10%
                    // board.
                    if (s.ChangePct >= LimitPct(s.Pure) - 0.25) limit++;
                    if (previousCloseReference)
                    {
                        if (s.Open > 0 && s.Price >= s.Open) aboveVwap++;
                    }
                    else
                    {
                        double sv=Vwap(s);
                        if (sv > 0 && s.Price >= sv) aboveVwap++;
                    }
                    if (s.VolRatio > 0 && s.VolRatio < 20) { vrSum += s.VolRatio; vrCount++; }
                    speed += s.RiseSpeed;
                }
                chgs.Sort();
                var sector=new SectorStrength {
                    Name=kv.Key, Count=items.Count, Up3Count=up3, LimitUpCount=limit,
                    MedianPct=MedianSorted(chgs), UpRatio=(double)up/items.Count,
                    AboveVwapRatio=(double)aboveVwap/items.Count,
                    AvgVolRatio=vrCount>0?vrSum/vrCount:1.0
                };
                double meanSpeed=speed/items.Count;
                // History is read before this call updates it, so the sustain term uses the streak
                // from earlier calls.
                var hist=HistoryOf(sector.Name, now.Date);
                // Up ratio is worth up to 25 points.
                double breadth=sector.UpRatio*25;
                // A median of −1% maps to 0 and +3.5% to the full 20.
                double median=Clamp((sector.MedianPct+1)/4.5*20,0,20);
                // A volume ratio of 0.55 maps to 0 and 2.0 to 20.
                double volume=Clamp((sector.AvgVolRatio-.55)/1.45*20,0,20);
                // Streak term: 0 gives 4, 1 gives 9, 3 gives 19, and 4 or more is capped at 20.
                double sustain=Clamp(4 + hist.Consecutive*5,0,20);
                // Up to 15 points: all stocks above VWAP with zero mean speed give 11+1.35 =
                // 12.35.
                double intraday=Clamp(sector.AboveVwapRatio*11+(meanSpeed+.15)*9,0,15);
                // The five terms add up to at most 100.
                sector.Score=breadth+median+volume+sustain+intraday;
                sector.Structure=sector.MedianPct>.8 && sector.AboveVwapRatio>=.6 && meanSpeed>=0
                    ? "分时上行共振" : (sector.MedianPct>0 && sector.AboveVwapRatio>=.5 ? "分时偏强" : "结构未共振");
                PickLeaders(sector, items, knownNames);
                list.Add(sector);
            }
            // Sorted by score descending; Rank is 1-based in that order.
            list.Sort(delegate(SectorStrength a, SectorStrength b){ return b.Score.CompareTo(a.Score); });
            for (int i=0;i<list.Count;i++) list[i].Rank=i+1;
            // Previous-close rows are never participable and do not touch history. Only the top 12
            // are returned.
            if (previousCloseReference)
            {
                for (int i=0;i<list.Count;i++)
                {
                    var row=list[i]; row.CanParticipate=false; row.ConsecutiveStrong=0; row.State="昨日强势参考｜今日待确认";
                }
                int refCount=Math.Min(12,list.Count);
                var refRows=list.GetRange(0,refCount);
                ResolveLeaderNames(refRows, knownNames);
                return refRows;
            }
            // History is read and written under one lock so every sector's comparison and update
            // happen together.
            lock (_sync)
            {
                for (int i=0;i<list.Count;i++)
                {
                    var x=list[i];
                    var old=HistoryOfNoLock(x.Name, now.Date);
                    // Any one of these marks a pullback: the median 0.85 or more below today's
                    // high, the score down 11, the up ratio down 0.18, or a top-10 sector falling
                    // 6 or more places. LastRank starts at 999, so the rank rule cannot fire on
                    // first sight.
                    bool pullback = old.HighMedian > 0 && (old.HighMedian-x.MedianPct)>=0.85
                        || old.LastScore>0 && (old.LastScore-x.Score)>=11.0
                        || old.LastUpRatio>0 && (old.LastUpRatio-x.UpRatio)>=0.18
                        || old.LastRank<=10 && (x.Rank-old.LastRank)>=6;
                    // The bar for counting this call toward the streak.
                    bool strongNow=x.Rank<=10 && x.Score>=62 && x.UpRatio>=.58 && x.AboveVwapRatio>=.54;
                    // Any call that misses the bar resets the streak to zero.
                    old.Consecutive = strongNow ? (old.Consecutive+1) : 0;
                    x.ConsecutiveStrong = old.Consecutive;
                    x.PullbackPct = Math.Max(0, old.HighMedian-x.MedianPct);
                    // True when the top leader is locked and the second is missing or also locked.
                    bool leaderBad = x.Leader1!=null && !x.Leader1.Tradable && (x.Leader2==null || !x.Leader2.Tradable);
                    // Sectors too extended by median or score are excluded as crowded.
                    bool crowd = x.MedianPct>=3.2 || x.Score>=86;
                    // Participation needs at least two consecutive strong calls, no pullback, a
                    // usable leader, no crowding, and a time of 9:40 or later.
                    x.CanParticipate = strongNow && old.Consecutive>=2 && !pullback
                        && !leaderBad && !crowd
                        && now.TimeOfDay >= new TimeSpan(9,40,0);
                    x.State=SectorState(x, pullback, leaderBad, now);
                    // History is updated after the decisions so the next call compares against
                    // this one. HighMedian only rises during the day.
                    old.LastScore=x.Score; old.LastMedian=x.MedianPct;
                    if (x.MedianPct>old.HighMedian) old.HighMedian=x.MedianPct;
                    old.LastUpRatio=x.UpRatio; old.LastRank=x.Rank;
                }
            }
            // The returned list can be shorter than the ranked list and may include promoted local
            // hot spots.
            var refreshed=SelectDisplayedSectors(list);
            ResolveLeaderNames(refreshed, knownNames);
            return refreshed;
        }

        /// <summary>
        /// 显示前 12 个板块；排名在 12 名以外但涨停/大涨个股较多的局部热点，
        /// 最多 4 个插在前 8 名之后。
        /// </summary>
        private static List<SectorStrength> SelectDisplayedSectors(List<SectorStrength> all)
        {
            // Output order: ranks 1–8, then up to 4 hot sectors from rank 13 down, then ranks
            // 9–12, for at most 16 rows.
            const int DisplayLimit = 12;
            const int SpecialLimit = 8;
            var result = new List<SectorStrength>();
            int displayCount = Math.Min(DisplayLimit, all == null ? 0 : all.Count);
            int specialCount = Math.Min(SpecialLimit, displayCount);
            for (int i=0;i<specialCount;i++) result.Add(all[i]);
            if (all == null) return result;
            // With 12 or fewer sectors there is nothing below the display cut to promote.
            if (all.Count <= displayCount)
            {
                for (int i=specialCount;i<displayCount;i++) result.Add(all[i]);
                return result;
            }
            var hot = new List<SectorStrength>();
            for (int i=displayCount;i<all.Count;i++)
            {
                var s = all[i];
                // A sector is a hot spot with 3 or more near-limit stocks or 6 or more up at least
                // 3%.
                if (s.LimitUpCount >= 3 || s.Up3Count >= 6) hot.Add(s);
            }
            hot.Sort(delegate(SectorStrength a, SectorStrength b) {
                return LocalHeatScore(b).CompareTo(LocalHeatScore(a));
            });
            int promote = Math.Min(4, hot.Count);
            for (int i=0;i<promote;i++)
            {
                var x = hot[i]; x.IsLocalHot=true;
                // Promoted sectors that cannot be participated in get a state that depends on
                // whether the rally is broad.
                if (!x.CanParticipate)
                    x.State = (x.UpRatio < .55 || x.MedianPct <= 0)
                        ? "龙头活跃｜板块分化，不追" : "局部热点｜等扩散确认";
                result.Add(x);
            }
            for (int i=specialCount;i<displayCount;i++) result.Add(all[i]);
            return result;
        }

        private static double LocalHeatScore(SectorStrength x)
        {
            if (x == null || x.Count <= 0) return 0;
            double lead = x.Leader1 == null ? 0 : Math.Max(0, x.Leader1.ChangePct);
            // Example: 3 limit-ups, 8 of 20 stocks up 3%, leader +10% give 36+16+12+10 = 74.
            return x.LimitUpCount*12 + x.Up3Count*2 + (double)x.Up3Count/x.Count*30 + lead;
        }

        private static string DisplaySectorName(string name)
        {
            // Folds one industry label into another so both group under a single sector.
            return string.Equals(name, "汽车配件", StringComparison.Ordinal) ? "汽车零部件" : name;
        }

        private void PickLeaders(SectorStrength sector, List<Tdx7709.Snap> items, Dictionary<string,string> knownNames)
        {
            // Sorts a copy so the sector's item list keeps its order.
            var ranked=new List<Tdx7709.Snap>(items);
            ranked.Sort(delegate(Tdx7709.Snap a, Tdx7709.Snap b){ return LeaderScore(b).CompareTo(LeaderScore(a)); });
            if (ranked.Count==0) return;
            // The top-scored stock is always Leader1, even when locked at the limit.
            sector.Leader1=ToLeader(ranked[0], "核心", knownNames);
            Tdx7709.Snap second=null, third=null;
            for (int i=1;i<ranked.Count;i++)
            {
                var s=ranked[i];
                // Second: the first tradable stock at least 0.4 below its limit. Third: a tradable
                // stock up more than 0.5% and less than 7.5%. Because of the else-if, one stock
                // fills at most one slot per pass.
                if (second==null && IsTradable(s) && s.ChangePct<LimitPct(s.Pure)-0.4) second=s;
                else if (third==null && IsTradable(s) && s.ChangePct>0.5 && s.ChangePct<7.5) third=s;
                if (second!=null && third!=null) break;
            }
            // Without a qualifying second, the next-ranked stock is used anyway.
            if (second==null && ranked.Count>1) second=ranked[1];
            // The third falls back to the highest-ranked stock other than the chosen second.
            if (third==null) for (int i=1;i<ranked.Count;i++) if (!object.ReferenceEquals(ranked[i], second)) { third=ranked[i]; break; }
            if (second!=null) sector.Leader2=ToLeader(second, "换手核心", knownNames);
            if (third!=null) sector.Leader3=ToLeader(third, "补涨核心", knownNames);
        }

        private void ResolveLeaderNames(List<SectorStrength> sectors, Dictionary<string,string> knownNames)
        {
            lock(_sync)
            {
                // Names supplied by the caller go into the cache and override earlier ones.
                if (knownNames!=null) foreach (var kv in knownNames) if (!string.IsNullOrEmpty(kv.Value)) _nameCache[kv.Key]=kv.Value;
            }
            // Codes still without a name, gathered without duplicates.
            var need=new List<string>();
            int count=sectors.Count;
            for (int i=0;i<count;i++)
            {
                var ls = new[] {sectors[i].Leader1, sectors[i].Leader2, sectors[i].Leader3};
                for (int j=0;j<ls.Length;j++) if (ls[j]!=null)
                {
                    string cached;
                    lock(_sync) _nameCache.TryGetValue(ls[j].Code, out cached);
                    if (!string.IsNullOrEmpty(cached)) ls[j].Name=cached; else if (!need.Contains(ls[j].Code)) need.Add(ls[j].Code);
                }
            }
            // The fetch runs at most once per 5 minutes. In background mode the names arrive later
            // and show up on a later call.
            if (need.Count>0 && (DateTime.Now-_lastNameFetch).TotalMinutes>=5)
            {
                _lastNameFetch = DateTime.Now;
                if (_backgroundEnrichment) QueueLeaderNames(need);
                else FetchLeaderNames(need);
            }

            // Second pass fills names the synchronous fetch has just cached.
            for (int i=0;i<count;i++)
            {
                var ls = new[] {sectors[i].Leader1, sectors[i].Leader2, sectors[i].Leader3};
                for (int j=0;j<ls.Length;j++) if (ls[j]!=null && string.IsNullOrEmpty(ls[j].Name))
                {
                    string cached;
                    lock(_sync) _nameCache.TryGetValue(ls[j].Code, out cached);
                    if (!string.IsNullOrEmpty(cached)) ls[j].Name=cached;
                }
            }
        }

        private void FetchLeaderNames(List<string> need)
        {
            try
            {
                // Only valid quotes with a non-empty name update the cache; any exception is
                // ignored.
                var q = MarketData.GetQuotes(need);
                lock (_sync) foreach (var kv in q) if (kv.Value!=null && kv.Value.Valid && !string.IsNullOrEmpty(kv.Value.Name)) _nameCache[kv.Key]=kv.Value.Name;
            }
            catch { }
        }

        private SectorHistory HistoryOf(string name, DateTime day)
        {
            lock(_sync) return HistoryOfNoLock(name, day);
        }

        private SectorHistory HistoryOfNoLock(string name, DateTime day)
        {
            SectorHistory h;
            // A sector seen for the first time gets a fresh entry.
            if (!_history.TryGetValue(name, out h)) { h=new SectorHistory(); _history[name]=h; }
            // On a new day every field resets and LastRank goes back to 999, so yesterday's highs
            // and streaks are not carried over.
            if (h.Day!=day) { h.Day=day; h.LastScore=h.LastMedian=h.HighMedian=h.LastUpRatio=0; h.LastRank=999; h.Consecutive=0; }
            return h;
        }

        private static string SectorState(SectorStrength x, bool pullback, bool oneLineOnly, DateTime now)
        {
            // Checks run in order and the first match wins. oneLineOnly receives the leader check
            // from BuildSectors.
            var t=now.TimeOfDay;
            if (pullback) return "冲高回落｜取消参与";
            if (oneLineOnly) return "板块强，但无合适参与标的";
            if (x.MedianPct>=3.2 || x.Score>=86) return "强，但位置偏高，不宜追";
            // 9:30–9:40 is watch-only, even for strong sectors.
            if (t>=new TimeSpan(9,30,0) && t<new TimeSpan(9,40,0)) return "开盘异动｜只观察";
            if (x.CanParticipate && t<new TimeSpan(10,0,0)) return "早盘强势｜只等回踩";
            if (x.CanParticipate) return "确认强势｜回踩可关注";
            if (x.Score>=62) return "强度达标｜等持续性";
            return "普通轮动｜不参与";
        }

        /// <summary>
        /// 普涨强势盘：上涨覆盖率 ≥ 70% 且涨跌中位数 ≥ 0.6%。
        /// </summary>
        private static bool IsBroadStrength(double upRatio, double medianPct)
        {
            return upRatio >= 0.7 && medianPct >= 0.6;
        }

        private static bool IsTradable(Tdx7709.Snap s)
        {
            if (s==null || s.Price<=0) return false;
            // A stock is untradable when the day's high equals its low (within 1e-4) and its
            // change is within 0.35 of the limit.
            bool oneLine=Math.Abs(s.High-s.Low)<1e-4 && s.ChangePct>=LimitPct(s.Pure)-0.35;
            return !oneLine;
        }

        private static void CountLimit(Tdx7709.Snap s, MarketWatchOverview o)
        {
            // Limit-up at 0.25 below the limit, e.g. 9.75% on a 10% board. A fried board touched
            // that level intraday but now sits more than 0.8 below the limit, under 9.2%.
            double lim=LimitPct(s.Pure);
            if (s.ChangePct>=lim-0.25) o.LimitUpCount++;
            else if (s.PreClose>0 && (s.High/s.PreClose-1)*100>=lim-0.25 && s.ChangePct<lim-0.8) o.FriedBoardCount++;
            if (s.ChangePct<=-lim+0.25) o.LimitDownCount++;
        }

        private static double LimitPct(string pure)
        {
            // Limit width follows the code prefix; an empty code gets 10.
            if (string.IsNullOrEmpty(pure)) return 10;
            if (pure.StartsWith("30") || pure.StartsWith("68")) return 20;
            if (pure.StartsWith("8") || pure.StartsWith("4") || pure.StartsWith("92")) return 30;
            return 10;
        }

        /// <summary>市场广度/成交只统计 A 股个股，指数不计入。</summary>
        private static int CountValidStocks(Dictionary<string, Tdx7709.Snap> all)
        {
            // Same ValidStock test as Build's loop, so this count matches what Build processes.
            if (all == null) return 0;
            int count = 0;
            foreach (var kv in all) if (ValidStock(kv.Value)) count++;
            return count;
        }

        /// <summary>
        /// Shared by all instances and reused for 20 minutes when non-empty.
        /// </summary>
        private static Dictionary<string, Tdx7709.Snap> _closeSnapshot;
        private static readonly object _closeSnapshotSync = new object();
        private static DateTime _closeSnapshotAt = DateTime.MinValue;

        /// <summary>
        /// 盘前 / 09:25 取数失败时的最近完整交易日收盘兜底。
        /// </summary>
        private static Dictionary<string, Tdx7709.Snap> LoadPreviousCloseSnapshot()
        {
            lock (_closeSnapshotSync)
            {
                // An empty cached result is ignored, so a failed load is retried on the next call.
                if (_closeSnapshot!=null && _closeSnapshot.Count>0
                    && (DateTime.Now-_closeSnapshotAt).TotalMinutes < 20) return _closeSnapshot;
                var list=new Dictionary<string, Tdx7709.Snap>(StringComparer.OrdinalIgnoreCase);
                DateTime snapshotDay = DateTime.MinValue;
                try
                {
                    var dir=MarketData.KlineCacheDir();
                    // A missing cache directory returns an empty map without caching it.
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return list;
                    var files=Directory.GetFiles(dir, "*_4.csv");
                    for (int i=0;i<files.Length;i++)
                    {
                        var name=Path.GetFileNameWithoutExtension(files[i]);
                        // The file pattern can also match longer extensions, so the suffix is
                        // checked again before stripping it.
                        if (!name.EndsWith("_4", StringComparison.OrdinalIgnoreCase)) continue;
                        var code=name.Substring(0, name.Length-2).ToLowerInvariant();
                        // Only files named like an A-share code are read.
                        if (!IsCachedAStockCode(code)) continue;
                        var snap=ReadPreviousCloseSnap(files[i], code);
                        if (snap==null) continue;
                        list[code]=snap;
                        if (snap.Time>snapshotDay) snapshotDay=snap.Time;
                    }
                    // 以最近完整交易日为准，丢弃更早的零散记录。
                    if (snapshotDay!=DateTime.MinValue)
                    {
                        var drop=new List<string>();
                        foreach (var kv in list)
                            if (kv.Value==null || kv.Value.Time.Date!=snapshotDay.Date) drop.Add(kv.Key);
                        for (int i=0;i<drop.Count;i++) list.Remove(drop[i]);
                    }
                }
                catch (Exception ex) { ErrLog.Note("MarketWatch.PreviousClose", ex); }
                _closeSnapshot=list; _closeSnapshotAt=DateTime.Now;
                return _closeSnapshot;
            }
        }

        private static bool IsCachedAStockCode(string code)
        {
            if (string.IsNullOrEmpty(code) || code.Length!=8) return false;
            string pure=code.Substring(2);
            if (code.StartsWith("sh", StringComparison.OrdinalIgnoreCase)) return pure[0]=='6';
            if (code.StartsWith("sz", StringComparison.OrdinalIgnoreCase)) return pure[0]=='0' || pure[0]=='3';
            return code.StartsWith("bj", StringComparison.OrdinalIgnoreCase)
                && (pure[0]=='4' || pure[0]=='8' || pure[0]=='9');
        }

        private static Tdx7709.Snap ReadPreviousCloseSnap(string path, string code)
        {
            var rows=new SortedDictionary<DateTime, double[]>();
            try
            {
                using (var stream=new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Only the last 8 KB is read, enough for the latest bars.
                    long start=Math.Max(0L, stream.Length-8192L);
                    stream.Seek(start, SeekOrigin.Begin);
                    using (var reader=new StreamReader(stream, Encoding.UTF8, true, 1024, false))
                    {
                        // After seeking into the middle of the file, the first partial line is
                        // discarded.
                        if (start>0) reader.ReadLine();
                        string line;
                        while ((line=reader.ReadLine())!=null)
                        {
                            if (line.Length==0 || line[0]=='#') continue;
                            var p=line.Split(',');
                            DateTime d; double open, high, low, close;
                            // A row needs a date and four positive prices. A later row for the
                            // same date overwrites an earlier one.
                            if (p.Length>=5
                                && DateTime.TryParse(p[0], CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d)
                                && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out open)
                                && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out high)
                                && double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out low)
                                && double.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out close)
                                && open>0 && high>0 && low>0 && close>0)
                                rows[d.Date]=new double[] {open,high,low,close};
                        }
                    }
                }
            }
            catch { return null; }
            // 收盘前当天的残留记录不能当成收盘价。
            DateTime now=DateTime.Now;
            // Before 15:05, bars dated today or later are dropped so an unfinished day is not used
            // as a close.
            if (now.TimeOfDay < new TimeSpan(15,5,0))
            {
                var drop=new List<DateTime>();
                foreach (var day in rows.Keys) if (day.Date>=DateTime.Now.Date) drop.Add(day);
                for (int i=0;i<drop.Count;i++) rows.Remove(drop[i]);
            }
            // Two days are needed: the last gives OHLC, the one before gives PreClose.
            if (rows.Count<2) return null;
            var map=new List<DateTime>(rows.Keys);
            DateTime lastDay=map[map.Count-1], prevDay=map[map.Count-2];
            var today=rows[lastDay]; var prev=rows[prevDay];
            if (prev[3]<=0) return null;
            Tdx7709.Snap s=new Tdx7709.Snap();
            s.Code=code; s.Pure=code.Substring(2);
            s.Open=today[0]; s.High=today[1]; s.Low=today[2]; s.Price=today[3];
            s.PreClose=prev[3];
            // A close of 10.5 against a previous close of 10 gives 5%.
            s.Bid1=s.Ask1=s.Price; s.ChangePct=(s.Price/s.PreClose-1)*100;
            // Neutral volume ratio; the time is set to 15:00 on the bar's date.
            s.VolRatio=1; s.Time=lastDay.AddHours(15);
            return s;
        }

        private static bool ValidStock(Tdx7709.Snap s)
        {
            // Requires a price, a previous close and a six-digit pure code.
            if (s==null || s.Price<=0 || s.PreClose<=0 || string.IsNullOrEmpty(s.Pure) || s.Pure.Length!=6) return false;
            char c=s.Pure[0];
            string code=s.Code ?? "";
            // sh codes starting with 0 and sz codes starting with 39 are excluded, which keeps the
            // index entries out of market counts.
            if (code.StartsWith("sh", StringComparison.OrdinalIgnoreCase) && c=='0') return false;
            if (code.StartsWith("sz", StringComparison.OrdinalIgnoreCase) && s.Pure.StartsWith("39", StringComparison.Ordinal)) return false;
            return c=='0' || c=='3' || c=='6' || c=='4' || c=='8' || c=='9';
        }

        private static double Vwap(Tdx7709.Snap s)
        {
            // Amount divided by volume counts as VWAP only if it lies between half the low and
            // twice the high; otherwise 0 means unusable.
            if (s==null || s.Volume<=0 || s.Amount<=0) return 0;
            double v=s.Amount/s.Volume;
            return v>=s.Low*0.5 && v<=s.High*2 ? v : 0;
        }

        private static double MedianSorted(List<double> a)
        {
            if (a==null || a.Count==0) return 0;
            int m=a.Count/2;
            // Even counts average the middle pair: [1, 2, 3, 4] gives 2.5. Empty input gives 0.
            return (a.Count&1)==1 ? a[m] : (a[m-1]+a[m])/2.0;
        }

        private static string MarketPhase(DateTime now)
        {
            TimeSpan t=now.TimeOfDay;
            // Labels come from weekday and clock time alone.
            if (now.DayOfWeek==DayOfWeek.Saturday || now.DayOfWeek==DayOfWeek.Sunday) return "休市";
            if (t<new TimeSpan(9,30,0)) return "盘前";
            if (t<new TimeSpan(9,40,0)) return "开盘观察";
            if (t<new TimeSpan(10,0,0)) return "强度确认";
            if (t<=new TimeSpan(15,0,0)) return "盘中";
            return "已收盘";
        }

        private static double Clamp(double v, double lo, double hi)
        {
            return v<lo ? lo : (v>hi ? hi : v);
        }

        private static int ClampInt(int v, int lo, int hi)
        {
            return v<lo ? lo : (v>hi ? hi : v);
        }

        /// <summary>停止加载后不再发起后台请求。</summary>
        private volatile bool _loadingStopped;
        /// <summary>
        /// One in-flight background load per kind: same-time amounts, baseline, names.
        /// </summary>
        private bool _sameTimeBusy, _baselineBusy, _namesBusy;
        /// <summary>
        /// Snapshot instance and rows from the last BuildSectors call, used in background mode
        /// only.
        /// </summary>
        private Dictionary<string, Tdx7709.Snap> _sectorInput;
        private List<SectorStrength> _sectorRows;
        /// <summary>
        /// Synchronous mode: every fetch runs inside Build.
        /// </summary>
        public MarketWatchEngine() { }
        public MarketWatchEngine(bool backgroundEnrichment){_backgroundEnrichment=backgroundEnrichment;}
        /// <summary>
        /// Stops new background loads from starting; threads already started run to completion.
        /// </summary>
        public void StopLoading() { _loadingStopped=true; }

        private bool SameTimeForOverview(DateTime day, DateTime at, out DateTime previous, out double current, out double prior)
        {
            // Synchronous mode fetches or reuses the cache directly.
            if (!_backgroundEnrichment)
                return TryGetSameTimeAmounts(day, at, out previous, out current, out prior);
            previous=DateTime.MinValue; current=prior=0;
            var cutoff=ComparisonCutoff(at);
            if (cutoff==TimeSpan.MinValue) return false;
            bool needsLoad=false, ok=false;
            lock (_sync)
            {
                bool fresh=_sameTimeCacheDay==day.Date && _sameTimeCacheCutoff==cutoff;
                // Only a cached success for the same day and cutoff is returned; otherwise the
                // comparison is skipped for this call.
                if (fresh && _sameTimeCacheOk)
                {
                    previous=_sameTimePreviousDay; current=_sameTimeCurrentYi;
                    prior=_sameTimePreviousYi; ok=true;
                }
                // A load starts when not stopped and not busy, and the entry is missing or at
                // least 55 seconds old.
                if (!_loadingStopped && !_sameTimeBusy && (!fresh 
                    || (DateTime.Now-_sameTimeCacheAt).TotalSeconds>=55)) { _sameTimeBusy=true; needsLoad=true; }
            }
            // The result goes only into the cache, so a later Build picks it up. The busy flag is
            // cleared even if the fetch throws.
            if (needsLoad) StartLoading("TodayAmount", delegate {
                try { DateTime d; double c, p; TryGetSameTimeAmounts(day, at, out d, out c, out p); }
                finally { lock (_sync) _sameTimeBusy=false; }
            });
            return ok;
        }

        private double YesterdayForOverview(DateTime day, DateTime now)
        {
            if (!_backgroundEnrichment) return YesterdayAmountYi(day, now);
            bool needsLoad=false; double n=0;
            lock (_sync)
            {
                // A cached baseline counts only when it belongs to the same day.
                if (_amountBaselineDay==day.Date) n=_yesterdayAmountYi;
                // A reload starts only while the baseline is still zero, on a new day or 10
                // minutes after the last attempt.
                if (!_loadingStopped && !_baselineBusy && n<=0 && (_amountBaselineDay!=day.Date
                    || (now-_amountBaselineAttempt).TotalMinutes>=10)) { _baselineBusy=true; needsLoad=true; }
            }
            if (needsLoad) StartLoading("TodayBaseline", delegate {
                try { YesterdayAmountYi(day, now); }
                finally { lock(_sync) _baselineBusy=false; }
            });
            // Until the background load succeeds, the newest CSV value before today is used.
            return n>0 ? n : LoadPreviousAmount(day.Date);
        }

        private void QueueLeaderNames(List<string> need)
        {
            // A request made while a name load is running is dropped; ResolveLeaderNames will ask
            // again later.
            lock (_sync) { if (_loadingStopped || _namesBusy) return; _namesBusy=true; }
            StartLoading("TodayNames", delegate {
                try { FetchLeaderNames(need); }
                finally { lock(_sync) _namesBusy=false; }
            });
        }

        private static void StartLoading(string name, Action action)
        {
            // Background threads do not keep the process alive. Exceptions are logged under the
            // load's name.
            new System.Threading.Thread(delegate () {
                try { action(); } catch (Exception ex) { ErrLog.Note(name, ex); }
            }) { IsBackground=true, Name=name }.Start();
        }

        /// <summary>
        /// One sector's state within a day, compared against on the next BuildSectors call.
        /// </summary>
        private sealed class SectorHistory
        {
            public double LastScore;
            public double LastMedian;
            /// <summary>
            /// Highest median seen today; pullback depth is measured from it.
            /// </summary>
            public double HighMedian;
            public double LastUpRatio;
            /// <summary>
            /// Number of consecutive strong calls; it resets to zero on any miss.
            /// </summary>
            public int Consecutive;
            public DateTime Day = DateTime.MinValue;
            /// <summary>
            /// 999 means no rank seen yet today.
            /// </summary>
            public int LastRank = 999;
        }

        /// <summary>
        /// Stocks gathered for one display sector during Build's pass.
        /// </summary>
        private sealed class SectorAcc
        {
            public string Name = "";
            public List<Tdx7709.Snap> Items = new List<Tdx7709.Snap>();
        }
    }
}
