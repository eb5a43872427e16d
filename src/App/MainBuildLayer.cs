/*
 * Places two kinds of chart marks on a bar series: technical bottoms and main-fund (主力) signals.
 * Bottoms come from percent-reversal trough detection. Fund marks come from one of three sources,
 * chosen by chart period: intraday snapshots for minute periods, daily flows summed per week for
 * weekly charts, and daily flows for all other periods. Build assembles every mark and sorts it;
 * BuildVolumeEstimated reuses Build without flow data and then adds fund marks estimated from
 * volume and price. The status methods turn marks or troughs into one-line Chinese summaries,
 * judging bar close at 15:00 local time or, for the US variants, 16:00 Eastern.
 */
using System;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Data;
using DayFlow = ChanAlert.Data.FundFlow.DayFlow;

namespace ChanAlert.App
{
    // ==============================================================================
    //  抄底与主力建仓标注
    //
    //  **抄底 = 原公式回标**
    //    反弹达到 15% 即确认底部，回标到**最低价**；确认所在的 K 线另出确认标记。
    //
    //  **主力建仓 = 资金确认版：净流入 + 低位 + 承接**
    //    主力净额 > 0 才是建仓候选。低位只判断“是否值得观察”，不能盖过资金方向。
    // ==============================================================================
    public static class MainBuildLayer
    {
        /// <summary>
        /// Sorts flows by Day, oldest first. IsConfirmedFlow looks back over preceding list
        /// entries, so both callers sort a copy with this comparison before using it.
        /// </summary>
        private static readonly Comparison<DayFlow> ByDay = (x, y) => x.Day.CompareTo(y.Day);

        /// <summary>
        /// Treats the chart as daily and supplies no intraday snapshot.
        /// </summary>
        public static List<MainBuildMark> Build(List<Bar> bars, List<DayFlow> flows)
        {
            return Build(bars, flows, ChanAlert.Data.Period.Day);
        }

        /// <summary>
        /// Passes a null intraday snapshot. Only the minute-period branch of the full overload
        /// reads it directly.
        /// </summary>
        public static List<MainBuildMark> Build(List<Bar> bars, List<DayFlow> flows, ChanAlert.Data.Period period)
        {
            return Build(bars, flows, period, null);
        }

        /// <summary>
        /// 日/周线用自然日资金流确认；分钟周期的主力资金由日内快照提供。
        /// </summary>
        public static List<MainBuildMark> Build(List<Bar> bars, List<DayFlow> flows, ChanAlert.Data.Period period, IntradayFundFlow.Snapshot intraday)
        {
            var list = new List<MainBuildMark>();
            // With fewer than 8 bars no marks of any kind are produced, including the fund marks.
            if (bars == null || bars.Count < 8)
                return list;

            // ----- 技术底：10% 反弹确认底供资金标注匹配；15% 反弹确认底作为抄底标注。
            var confirmations10 = new Dictionary<int, int>();
            // Each confirmations map links a trough's bar index to the index of the bar where the
            // rebound confirmed it. AddTechnical relies on that mapping.
            var confirmations15 = new Dictionary<int, int>();
            double pending10, pending;
            // The 10% troughs are only candidates for matching fund flows in AddFundMarks. Only
            // the 15% troughs become visible bottom marks.
            var troughs10 = ConfirmedTroughs(bars, 0.1, confirmations10, out pending10);
            var troughs15 = ConfirmedTroughs(bars, 0.15, confirmations15, out pending);
            AddTechnical(list, bars, troughs15, confirmations15, ChanAlert.App.MainBuildMarkKind.Bottom, period);

            // A positive minute count from IntradayFundFlow selects the snapshot path. In that
            // path the daily flows list is not used for fund marks.
            if (IntradayFundFlow.Minutes(period) > 0)
            {
                AddIntradayFunds(list, bars, intraday, period);
                AddIntradayBuilds(list, bars, intraday, period);
            }
            else if (period == ChanAlert.Data.Period.Week)
            {
                // Weekly charts sum daily flows per Monday-keyed week rather than matching them to
                // troughs.
                AddWeeklyFunds(list, bars, flows);
                AddFundBuildMarks(list, bars, flows, period);
            }
            else
            {
                // Covers every period that is neither weekly nor has a positive intraday minute
                // count.
                AddFundMarks(list, bars, flows, troughs10, troughs15, period);
                foreach (MainBuildMark daily in DailyFundDirections(bars, flows, intraday, DateTime.Now))
                {
                    DateTime day = daily.Time.Date;
                    // At most one MainFund mark is kept per calendar date. The daily-direction
                    // mark replaces any trough-matched mark on the same date.
                    list.RemoveAll(old => old.Kind == ChanAlert.App.MainBuildMarkKind.MainFund && old.Time.Date == day);
                    list.Add(daily);
                }
                AddFundBuildMarks(list, bars, flows, period);
            }

            // Orders marks by bar, then by the numeric value of the kind, so marks sharing a bar
            // always appear in the same order.
            list.Sort((x, y) =>
            {
                int c = x.BarIndex.CompareTo(y.BarIndex);
                return c != 0 ? c : ((int)x.Kind).CompareTo((int)y.Kind);
            });
            return list;
        }

        /// <summary>
        /// 无资金流数据时用量价估算主力资金；日/周线按美东 16:00 判收盘。
        /// </summary>
        public static List<MainBuildMark> BuildVolumeEstimated(List<Bar> bars, ChanAlert.Data.Period period)
        {
            // With null flows, the daily branch adds no fund marks, because AddFundMarks,
            // DailyFundDirections and AddFundBuildMarks all return nothing when flows and snapshot
            // are null.
            var list = Build(bars, null, period, null);
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Kind != ChanAlert.App.MainBuildMarkKind.MainFund)
                {
                    // Recomputes the provisional flag under the US 16:00 Eastern close, replacing
                    // the 15:00 rule AddTechnical applied. MainFund marks keep their flag.
                    list[i].IsProvisional = !IsUsBarClosed(list[i].ConfirmedAt, period, DateTime.Now);
                }
            }
            // Runs after Build so it can read the Bottom marks already in the list as anchor bars.
            AddVolumeEstimatedFunds(list, bars, period);
            list.Sort((x, y) =>
            {
                int c = x.BarIndex.CompareTo(y.BarIndex);
                return c != 0 ? c : ((int)x.Kind).CompareTo((int)y.Kind);
            });
            return list;
        }

        /// <summary>
        /// 公开：按反弹比例确认的底部回标索引列表，与主标记算法一致。
        /// </summary>
        public static List<int> ConfirmedTroughs(List<Bar> bars, double reversal)
        {
            // Discards both the confirmation map and the pending low. Callers get only the trough
            // bar indices.
            double pendingLow;
            return ConfirmedTroughs(bars, reversal, new Dictionary<int, int>(), out pendingLow);
        }

        private static List<int> ConfirmedTroughs(List<Bar> bars, double reversal,
                                                  Dictionary<int, int> confirmations, out double pendingLow)
        {
            // Fills confirmations with trough index to confirming bar index and reports a pending
            // low through the out parameter. TroughStatus uses that low to quote a target price.
            return PercentTroughs.Confirmed(bars, reversal, confirmations, out pendingLow);
        }

        /// <summary>
        /// Adds one mark per trough at the trough bar, priced at its low. For Bottom marks it can
        /// also add a second BottomConfirm mark at the bar that confirmed the rebound.
        /// </summary>
        private static void AddTechnical(List<MainBuildMark> output, List<Bar> bars,
                                         List<int> indices, Dictionary<int, int> confirmations,
                                         ChanAlert.App.MainBuildMarkKind kind, ChanAlert.Data.Period period)
        {
            for (int i = 0; i < indices.Count; i++)
            {
                int at = indices[i];
                int confirmAt;
                // Skips a trough whose bar or confirming bar falls outside the series, or which
                // has no entry in the confirmation map.
                if (at < 0 || at >= bars.Count || !confirmations.TryGetValue(at, out confirmAt) ||
                    confirmAt < 0 || confirmAt >= bars.Count)
                    continue;
                // Provisional status follows the confirming bar, not the trough bar. A bottom
                // confirmed by a still-open bar stays provisional even if the low itself is old.
                bool prov = !IsClosed(bars[confirmAt].Time, period, DateTime.Now);
                output.Add(new MainBuildMark
                {
                    Kind = kind, BarIndex = at, Time = bars[at].Time, ChartPeriod = period, ConfirmedAt = bars[confirmAt].Time,
                    IsProvisional = prov,
                    Price = bars[at].Low > 0 ? bars[at].Low : bars[at].Close
                });
                // A trough confirmed on its own bar gets only the Bottom mark, avoiding a
                // duplicate on the same index.
                if (kind == ChanAlert.App.MainBuildMarkKind.Bottom && confirmAt != at)
                {
                    output.Add(new MainBuildMark
                    {
                        Kind = ChanAlert.App.MainBuildMarkKind.BottomConfirm, BarIndex = confirmAt, Time = bars[confirmAt].Time, ChartPeriod = period, ConfirmedAt = bars[confirmAt].Time,
                        IsProvisional = prov, Price = bars[confirmAt].Low > 0 ? bars[confirmAt].Low : bars[confirmAt].Close
                    });
                }
            }
        }

        internal static bool IsClosed(DateTime at, ChanAlert.Data.Period period, DateTime now)
        {
            // Daily bars count as closed from 15:00 on their own date. For example, a bar dated
            // Tuesday closes at Tuesday 15:00.
            if (period == ChanAlert.Data.Period.Day) { DateTime date = at.Date; return date.AddHours(15) <= now; }
            // Weekly bars close at 15:00 on Friday, which is four days after the Monday week key.
            if (period == ChanAlert.Data.Period.Week) { DateTime week = WeekKey(at); return week.AddDays(4).AddHours(15) <= now; }
            // Other periods count a bar as closed once its timestamp is not later than now.
            return at <= now;
        }

        private static void AddIntradayFunds(List<MainBuildMark> output, List<Bar> bars, IntradayFundFlow.Snapshot snapshot, ChanAlert.Data.Period period)
        {
            var intervals = IntradayFundFlow.Aggregate(snapshot, period);
            int marks = 0;
            // Walks intervals from newest to oldest and stops after three marks, so only the
            // latest fund readings are shown.
            for (int i = intervals.Count - 1; i >= 0 && marks < 3; i--)
            {
                IntradayFundFlow.Interval it = intervals[i];
                // Intervals without a baseline, or with exactly zero net, carry no direction and
                // are skipped.
                if (!it.HasBaseline || it.MainNet == 0) continue;
                // 用区间结束时间精确匹配 bar 时间；找不到对应 bar 则跳过。
                for (int j = bars.Count - 1; j >= 0; j--)
                {
                    // An interval is marked only on a bar whose time equals the interval's end
                    // exactly. The inner break stops after the first match, counting from the
                    // newest bar.
                    if (bars[j].Time != it.End) continue;
                    output.Add(new MainBuildMark
                    {
                        Kind = ChanAlert.App.MainBuildMarkKind.MainFund,
                        BarIndex = j,
                        Time = bars[j].Time,
                        Price = bars[j].Low,
                        ChartPeriod = period,
                        MainNet = it.MainNet,
                        FundStart = it.Start,
                        FundEnd = it.End,
                        ConfirmedAt = it.AsOf,
                        IsRealtimeFund = it.AsOf.Date == DateTime.Today,
                        IsProvisional = !it.Complete
                    });
                    marks++;
                    break;
                }
            }
        }

        private static void AddIntradayBuilds(List<MainBuildMark> output, List<Bar> bars, IntradayFundFlow.Snapshot snapshot, ChanAlert.Data.Period period)
        {
            var intervals = IntradayFundFlow.Aggregate(snapshot, period);
            // Only the last three intervals can become build marks, but each one's check below may
            // look back at up to two earlier intervals.
            for (int i = Math.Max(0, intervals.Count - 3); i < intervals.Count; i++)
            {
                IntradayFundFlow.Interval it = intervals[i];
                if (!it.HasBaseline || it.MainNet <= 0) continue;
                // 建仓语义是“主力近段累计在流入”：最近三段至少两段为正且累计净额为正时，
                // 当前正段作为一个可复核的承接点。
                int positive = 0;
                double cumulative = 0;
                // Sums over this interval and up to two before it, skipping any without a
                // baseline. For example, nets -5, +3, +4 give 2 positives and a total of +2, which
                // passes.
                for (int k = Math.Max(0, i - 2); k <= i; k++)
                {
                    if (!intervals[k].HasBaseline) continue;
                    cumulative += intervals[k].MainNet;
                    if (intervals[k].MainNet > 0) positive++;
                }
                // Needs at least two inflow intervals and a positive total in the window.
                if (positive < 2 || cumulative <= 0) continue;
                int at = FindBar(bars, it.End);
                // The bar must also sit in the low zone and close in the upper part of its range.
                // Otherwise the inflow is not treated as a build.
                if (at < 0 || !IsLowZone(bars, at, period) || !HasPriceSupport(bars[at])) continue;
                output.Add(new MainBuildMark
                {
                    Kind = ChanAlert.App.MainBuildMarkKind.MainBuild,
                    BarIndex = at,
                    Time = bars[at].Time,
                    Price = bars[at].Low > 0 ? bars[at].Low : bars[at].Close,
                    MainNet = it.MainNet,
                    ChartPeriod = period,
                    FundStart = it.Start,
                    FundEnd = it.End,
                    ConfirmedAt = it.AsOf,
                    IsRealtimeFund = it.AsOf.Date == DateTime.Today,
                    IsProvisional = !it.Complete
                });
            }
        }

        internal static List<MainBuildMark> DailyFundDirections(List<Bar> bars, List<DayFlow> flows, IntradayFundFlow.Snapshot snapshot, DateTime now)
        {
            var output = new List<MainBuildMark>();
            // Returns an empty list when there are no bars. With no flows and no snapshot it also
            // returns empty, because no date has fund data.
            if (bars == null || bars.Count == 0) return output;
            var daily = new Dictionary<DateTime, MainBuildMark>();
            if (flows != null)
            {
                foreach (DayFlow day in flows)
                {
                    // Drops null entries, unset days, days after today and non-finite amounts. If
                    // two flows share a date, the later one in the list overwrites the earlier.
                    if (day == null || day.Day == DateTime.MinValue || day.Day.Date > now.Date
                        || !FiniteFund(day.MainNet) || !FiniteFund(day.SmallNet)) continue;
                    // Daily flows are stamped as confirmed at 15:00 of their date, and they carry
                    // a small-order net amount.
                    daily[day.Day.Date] = new MainBuildMark { MainNet = day.MainNet, MainPct = day.MainPct, SmallNet = day.SmallNet, HasSmallNet = true, ConfirmedAt = day.Day.Date.AddHours(15) };
                }
            }
            IntradayFundFlow.Point latest = snapshot == null ? null : snapshot.Latest;
            // The live snapshot fills in only a date the daily flows lack. It is also rejected if
            // it reports an error, is more than one minute ahead of now, or has a non-finite main
            // net.
            if (latest != null && string.IsNullOrEmpty(snapshot.Error) &&
                latest.At <= now.AddMinutes(1) && latest.At.Date <= now.Date && !daily.ContainsKey(latest.At.Date) &&
                FiniteFund(latest.MainNet))
                daily[latest.At.Date] = new MainBuildMark { MainNet = latest.MainNet, SmallNet = latest.SmallNet, HasSmallNet = latest.HasSmall && FiniteFund(latest.SmallNet), IsTradeEstimated = snapshot.Estimated, ConfirmedAt = latest.At };
            // run counts consecutive dates with main outflow. It resets on a date with inflow or
            // with no fund data at all.
            int run = 0;
            DateTime prev = DateTime.MinValue;
            for (int i = 0; i < bars.Count; i++)
            {
                DateTime date = bars[i].Time.Date;
                // Only the first bar of each calendar date is examined. Later bars of the same
                // date are skipped.
                if (date == prev) continue;
                prev = date;
                MainBuildMark fund;
                // The mark object stored in the dictionary is the one filled in and returned. It
                // is not copied.
                if (!daily.TryGetValue(date, out fund)) { run = 0; continue; }
                // Outflow on dates -1, -2, then +3 gives run values 1, 2, 0.
                run = fund.MainNet < 0 ? run + 1 : 0;
                // Outflow days are still counted for earlier dates, but only a date whose first
                // bar is among the last three bars gets a mark.
                if (i < bars.Count - 3) continue;
                fund.Kind = ChanAlert.App.MainBuildMarkKind.MainFund;
                fund.ChartPeriod = ChanAlert.Data.Period.Day;
                fund.IsDailyDirection = true;
                fund.OutflowDays = run;
                fund.BarIndex = i;
                fund.Time = bars[i].Time;
                // Outflow marks sit at the bar high and inflow marks at the low, keeping them
                // clear of the candle.
                fund.Price = fund.MainNet < 0 ? bars[i].High : bars[i].Low;
                fund.IsRealtimeFund = date == now.Date;
                // Today's mark stays provisional until 15:00 local time. Past dates are final.
                fund.IsProvisional = date == now.Date && now.TimeOfDay < TimeSpan.FromHours(15);
                output.Add(fund);
            }
            return output;
        }

        private static bool FiniteFund(double value)
        {
            // Rejects NaN and both infinities, so such amounts never reach sums or comparisons.
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private static void AddWeeklyFunds(List<MainBuildMark> output, List<Bar> bars, List<DayFlow> flows)
        {
            if (flows == null) return;
            // Only the last three weekly bars get fund marks.
            for (int i = Math.Max(0, bars.Count - 3); i < bars.Count; i++)
            {
                DateTime key = WeekKey(bars[i].Time);
                double sum = 0; DateTime latest = DateTime.MinValue; var seen = new HashSet<DateTime>();
                // Adds each calendar date's flow once per week. The first entry for a date in list
                // order wins, and latest tracks the newest flow day in that week.
                foreach (DayFlow f in flows) if (WeekKey(f.Day) == key && seen.Add(f.Day.Date)) { sum += f.MainNet; if (f.Day > latest) latest = f.Day; }
                // A week with no flows, or whose flows net to exactly zero, gets no mark.
                if (latest == DateTime.MinValue || sum == 0) continue;
                output.Add(new MainBuildMark { Kind = ChanAlert.App.MainBuildMarkKind.MainFund, ChartPeriod = ChanAlert.Data.Period.Week, BarIndex = i, Time = bars[i].Time, Price = bars[i].Low, MainNet = sum, FundStart = key, FundEnd = key.AddDays(4).AddHours(15), ConfirmedAt = latest, IsProvisional = !IsClosed(bars[i].Time, ChanAlert.Data.Period.Week, DateTime.Now) });
            }
        }

        public static string TechnicalStatus(List<Bar> bars, ChanAlert.Data.Period period, DateTime now)
        {
            // Uses the 15:00 close and the caller's clock unchanged.
            return TechnicalStatusCore(bars, period, now, 15);
        }

        /// <summary>
        /// 美股日/周按美东 16:00 判收盘；其它周期保持 15:00 口径。
        /// 换算时区失败时按北京时间减 12 小时估算。
        /// </summary>
        public static string TechnicalStatusUs(List<Bar> bars, ChanAlert.Data.Period period, DateTime beijingNow)
        {
            // Minute periods keep the 15:00 rule and the caller's clock. Only day and week bars
            // switch to the Eastern 16:00 close.
            if (period != ChanAlert.Data.Period.Day && period != ChanAlert.Data.Period.Week)
            {
                return TechnicalStatusCore(bars, period, beijingNow, 15);
            }
            DateTime et = beijingNow;
            try
            {
                // "Eastern Standard Time" is the Windows zone id. The conversion treats the given
                // time as the machine's local time.
                TimeZoneInfo eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
                et = TimeZoneInfo.ConvertTime(beijingNow, TimeZoneInfo.Local, eastern);
            }
            catch
            {
                // If the zone cannot be found or converted, the clock is shifted back 12 hours as
                // an approximation.
                et = beijingNow.AddHours(-12);
            }
            // Passes the Eastern time as now, so the same-day and closed checks both run on the
            // Eastern calendar.
            return TechnicalStatusCore(bars, period, et, 16);
        }

        private static string TechnicalStatusCore(List<Bar> bars, ChanAlert.Data.Period period, DateTime now, int closeHour)
        {
            // Fewer than 8 bars matches the minimum Build needs before any trough is searched for.
            if (bars == null || bars.Count < 8)
                return "抄底：K线不足，等待数据";
            // For weekly charts, same means the last bar and now share a Monday week key.
            // Otherwise they must share a calendar date.
            bool same = period == ChanAlert.Data.Period.Week ? WeekKey(bars[bars.Count - 1].Time) == WeekKey(now) : bars[bars.Count - 1].Time.Date == now.Date;
            // When the data has not reached the current day or week, only the last bar time is
            // reported and no trough check runs.
            if (!same) return "K线截至 " + bars[bars.Count - 1].Time.ToString("MM-dd HH:mm") + "，今日抄底等待新K线";
            string label = period == ChanAlert.Data.Period.Week ? "本周" : "今日";
            return label + " · " + TroughStatus(bars, period, now, closeHour, 0.15, "抄底") + "。原公式反弹确认后回标低点";
        }

        private static string TroughStatus(List<Bar> bars, ChanAlert.Data.Period period, DateTime now, int closeHour, double reversal, string name)
        {
            // Re-runs the trough search so that confirmation bars and the pending low can be read
            // directly.
            var confirmations = new Dictionary<int, int>();
            double forming;
            ConfirmedTroughs(bars, reversal, confirmations, out forming);
            int closed = 0, provisional = 0; DateTime last = DateTime.MinValue;
            // Iterates over confirming bar indices, not trough indices, so each count is a rebound
            // confirmed in the current day or week.
            foreach (int i in confirmations.Values)
            {
                DateTime t = bars[i].Time;
                bool same = period == ChanAlert.Data.Period.Week ? WeekKey(t) == WeekKey(now) : t.Date == now.Date;
                if (!same) continue;
                // Closed confirmations are counted and the newest one's time is kept. The rest
                // count as intraday and still provisional.
                if (IsClosedAt(t, period, now, closeHour)) { closed++; if (t > last) last = t; } else provisional++;
            }
            if (closed > 0) return name + "已确认 " + closed + " 次（确认K线 " + last.ToString("MM-dd HH:mm") + "）";
            if (provisional > 0) return name + "盘中出现，待收盘确认";
            // The target is the pending low raised by the reversal. For example, a low of 10.000
            // at 15% gives "至 11.500".
            if (forming > 0) return name + "未确认，原公式需反弹" + (reversal * 100).ToString("F0") + "%至 " + (forming * (1 + reversal)).ToString("F3");
            return name + "无新确认";
        }

        /// <summary>
        /// Same rule as IsClosed, but the close hour is supplied by the caller: 15 for local
        /// charts, 16 for US daily and weekly.
        /// </summary>
        private static bool IsClosedAt(DateTime at, ChanAlert.Data.Period period, DateTime now, int closeHour)
        {
            if (period == ChanAlert.Data.Period.Day) { DateTime date = at.Date; return date.AddHours(closeHour) <= now; }
            if (period == ChanAlert.Data.Period.Week) { DateTime week = WeekKey(at); return week.AddDays(4).AddHours(closeHour) <= now; }
            return at <= now;
        }

        private static void AddFundMarks(List<MainBuildMark> output, List<Bar> bars, List<DayFlow> flows, List<int> troughs10, List<int> troughs15, ChanAlert.Data.Period period)
        {
            if (flows == null || flows.Count == 0) return;
            // Sorts a copy, so the caller's list keeps its order.
            var sortedFlows = new List<DayFlow>(flows);
            sortedFlows.Sort(ByDay);
            var barsByPeriod = new Dictionary<DateTime, int>();
            var minuteIndexByDay = new Dictionary<DateTime, int>();
            for (int i = 0; i < bars.Count; i++)
            {
                DateTime day = bars[i].Time.Date;
                // Maps each day, or week key, to the last bar index carrying it, because later
                // bars overwrite earlier ones.
                barsByPeriod[period == ChanAlert.Data.Period.Week ? WeekKey(day) : day] = i;
                // Numbers calendar dates 0, 1, 2 in order of first appearance. Minute charts match
                // flows by this day ordinal instead of bar index.
                if (!minuteIndexByDay.ContainsKey(day)) minuteIndexByDay[day] = minuteIndexByDay.Count;
            }

            // Merges the 10% and 15% troughs without duplicates and sorts them, so earlier troughs
            // pick flows first.
            var candidates = new List<int>(troughs10);
            for (int i = 0; i < troughs15.Count; i++)
            {
                if (!candidates.Contains(troughs15[i])) candidates.Add(troughs15[i]);
            }
            candidates.Sort();

            var used = new HashSet<DateTime>();
            for (int ci = 0; ci < candidates.Count; ci++)
            {
                int low = candidates[ci];
                // Default match window: from 3 bars before the trough to 8 bars after it, clamped
                // to the series.
                int from = Math.Max(0, low - 3), to = Math.Min(bars.Count - 1, low + 8);
                DateTime lowDate = bars[low].Time.Date;
                int lowStamp;
                // The trough bar's own date is always in the map, so lowStamp is its day ordinal.
                minuteIndexByDay.TryGetValue(lowDate, out lowStamp);
                int chosenFlow = -1, chosenBar = -1;
                double bestRank = double.MinValue;
                for (int f = 0; f < sortedFlows.Count; f++)
                {
                    DayFlow flow = sortedFlows[f]; int at;
                    DateTime flowKey = period == ChanAlert.Data.Period.Week ? WeekKey(flow.Day) : flow.Day.Date;
                    if (!barsByPeriod.TryGetValue(flowKey, out at)) continue;
                    bool matched;
                    // Minute charts accept flows dated from 3 trading days before the trough's day
                    // to 8 after. Weekly charts accept from 1 bar before to 2 bars after.
                    if (period == ChanAlert.Data.Period.M1 || period == ChanAlert.Data.Period.M5 || period == ChanAlert.Data.Period.M15 || period == ChanAlert.Data.Period.M30 || period == ChanAlert.Data.Period.M60)
                    {
                        int stamp; matched = minuteIndexByDay.TryGetValue(flow.Day.Date, out stamp) && stamp >= lowStamp - 3 && stamp <= lowStamp + 8;
                    }
                    else if (period == ChanAlert.Data.Period.Week) matched = at >= Math.Max(0, low - 1) && at <= Math.Min(bars.Count - 1, low + 2);
                    else matched = at >= from && at <= to;
                    // A flow date already given to an earlier trough is not reused, and only flows
                    // passing IsConfirmedFlow count.
                    if (!matched || used.Contains(flow.Day.Date) || !IsConfirmedFlow(sortedFlows, f)) continue;
                    // Percentage dominates the rank and the amount only breaks near-ties. For
                    // example, 3% with a net of 1,000,000 ranks 300 + 6 = 306.
                    double rank = (flow.MainPct > 0 ? flow.MainPct * 100 : 0) + Math.Log10(Math.Max(1, flow.MainNet));
                    if (rank > bestRank) { bestRank = rank; chosenFlow = f; chosenBar = at; }
                }
                if (chosenFlow < 0) continue;
                // The chosen date is recorded so later troughs cannot pick the same flow.
                DayFlow chosen = sortedFlows[chosenFlow]; used.Add(chosen.Day.Date);
                output.Add(new MainBuildMark
                {
                    Kind = ChanAlert.App.MainBuildMarkKind.MainFund, BarIndex = chosenBar, Time = bars[chosenBar].Time,
                    Price = bars[chosenBar].Low > 0 ? bars[chosenBar].Low : bars[chosenBar].Close,
                    MainNet = chosen.MainNet, MainPct = chosen.MainPct,
                    IsRealtimeFund = period != ChanAlert.Data.Period.Day && chosen.Day.Date == DateTime.Now.Date,
                    IsDailyFundOnIntraday = period != ChanAlert.Data.Period.Day && period != ChanAlert.Data.Period.Week && chosen.Day.Date != DateTime.Now.Date
                });
            }
        }

        private static void AddFundBuildMarks(List<MainBuildMark> output, List<Bar> bars, List<DayFlow> flows, ChanAlert.Data.Period period)
        {
            // Any missing flows or bars means no build marks.
            if (flows == null || flows.Count == 0 || bars == null || bars.Count == 0) return;
            var sorted = new List<DayFlow>(flows);
            sorted.Sort(ByDay);
            var used = new HashSet<DateTime>();
            for (int fi = 0; fi < sorted.Count; fi++)
            {
                DayFlow flow = sorted[fi];
                // Only flows that pass the net, percentage and recent-trend tests in
                // IsConfirmedFlow become builds.
                if (!IsConfirmedFlow(sorted, fi)) continue;
                DateTime key = period == ChanAlert.Data.Period.Week ? WeekKey(flow.Day) : flow.Day.Date;
                // At most one build mark per day, or per week on weekly charts. The first
                // qualifying flow in date order wins.
                if (used.Contains(key)) continue;
                // The mark goes on the last bar of that day or week, which must be in the low zone
                // and show close support.
                int barIndex = FindBarDay(bars, key, period);
                if (barIndex < 0 || !IsLowZone(bars, barIndex, period) || !HasPriceSupport(bars[barIndex])) continue;
                used.Add(key);
                // A weekly build stays live until Friday 15:00. A daily build stays live only on
                // today before 15:00.
                bool live = period == ChanAlert.Data.Period.Week
                    ? !IsClosed(flow.Day, period, DateTime.Now)
                    : flow.Day.Date == DateTime.Today && DateTime.Now.TimeOfDay < TimeSpan.FromHours(15);
                output.Add(new MainBuildMark
                {
                    Kind = ChanAlert.App.MainBuildMarkKind.MainBuild, BarIndex = barIndex, Time = bars[barIndex].Time,
                    Price = bars[barIndex].Low > 0 ? bars[barIndex].Low : bars[barIndex].Close,
                    MainNet = flow.MainNet, MainPct = flow.MainPct, ChartPeriod = period,
                    ConfirmedAt = period == ChanAlert.Data.Period.Week ? key.AddDays(4).AddHours(15) : flow.Day.Date.AddHours(15),
                    IsRealtimeFund = flow.Day.Date == DateTime.Today,
                    IsProvisional = live
                });
            }
        }

        private static int FindBar(List<Bar> bars, DateTime at)
        {
            // Searches newest first and returns -1 when no bar time matches exactly.
            for (int i = bars.Count - 1; i >= 0; i--)
            {
                if (bars[i].Time == at)
                    return i;
            }
            return -1;
        }

        private static int FindBarDay(List<Bar> bars, DateTime key, ChanAlert.Data.Period period)
        {
            // Returns the last bar whose date, or Monday week key, equals key, or -1 if there is
            // none.
            for (int i = bars.Count - 1; i >= 0; i--)
            {
                DateTime barKey = period == ChanAlert.Data.Period.Week ? WeekKey(bars[i].Time) : bars[i].Time.Date;
                if (barKey == key)
                    return i;
            }
            return -1;
        }

        internal static bool IsLowZone(List<Bar> bars, int at, ChanAlert.Data.Period period)
        {
            // An out-of-range index yields a price of 0, which the overload below rejects.
            double close = bars != null && at >= 0 && at < bars.Count ? bars[at].Close : 0;
            return IsLowZone(bars, at, period, close);
        }

        internal static bool IsLowZone(List<Bar> bars, int at, ChanAlert.Data.Period period, double currentPrice)
        {
            // Returns false for a missing series, an index out of range, or a non-positive price.
            if (bars == null || at < 0 || at >= bars.Count || currentPrice <= 0) return false;
            // 低点取较短窗口，高点取较长窗口：价格须靠近近期低点，且离区间高点足够远。
            int lowWindow = period == ChanAlert.Data.Period.Week ? 12
                : IntradayFundFlow.Minutes(period) > 0 ? 40 : 20;
            int highWindow = period == ChanAlert.Data.Period.Week ? 30
                : IntradayFundFlow.Minutes(period) > 0 ? 120 : 60;
            double band = period == ChanAlert.Data.Period.Week ? 0.15
                : IntradayFundFlow.Minutes(period) > 0 ? 0.05 : 0.12;
            double distance = period == ChanAlert.Data.Period.Week ? 0.10
                : IntradayFundFlow.Minutes(period) > 0 ? 0.02 : 0.08;
            double lo = double.MaxValue, hi = 0;
            // hi scans the long window of highs. lo takes positive lows only from the short window
            // ending at the same bar.
            for (int i = Math.Max(0, at - highWindow + 1); i <= at; i++)
            {
                if (bars[i].High > hi)
                    hi = bars[i].High;
                if (i >= Math.Max(0, at - lowWindow + 1) && bars[i].Low > 0 && bars[i].Low < lo)
                    lo = bars[i].Low;
            }
            // Daily example: lo 10 and hi 14 give limits 11.2 and 12.88, so a price of 11 passes
            // and 11.5 fails.
            return lo < double.MaxValue && hi > 0 && currentPrice <= lo * (1 + band) && currentPrice <= hi * (1 - distance);
        }

        private static bool HasPriceSupport(Bar bar)
        {
            // A missing bar or a non-positive close has no support.
            if (bar == null || bar.Close <= 0)
                return false;
            double range = bar.High - bar.Low;
            // A bar with no range, or an inverted one, counts as supported.
            if (range <= 0)
                return true;
            // Close position within the bar, from 0 at the low to 1 at the high. For example, high
            // 10, low 9, close 9.4 gives 0.4, which passes.
            double position = (bar.Close - bar.Low) / range;
            return position >= 0.35;
        }

        public static string FundBuildStatus(List<MainBuildMark> marks, ChanAlert.Data.Period period, DateTime now)
        {
            // Picks the MainBuild mark with the latest ConfirmedAt. On ties the first one in the
            // list is kept.
            MainBuildMark latest = null;
            if (marks != null)
            {
                foreach (MainBuildMark m in marks)
                {
                    if (m.Kind != ChanAlert.App.MainBuildMarkKind.MainBuild) continue;
                    if (latest == null || m.ConfirmedAt > latest.ConfirmedAt) latest = m;
                }
            }
            if (latest == null)
                return "主力建仓：未达资金确认条件（净流入 + 低位 + 承接）";

            // Falls back to the bar time when no confirmation time was set.
            string at = latest.ConfirmedAt == DateTime.MinValue ? latest.Time.ToString("MM-dd HH:mm") : latest.ConfirmedAt.ToString("MM-dd HH:mm");
            return "主力建仓：" + (latest.IsProvisional ? "盘中资金确认" : "已确认") + " " + at + "，" + IntradayFundFlow.Amount(latest.MainNet);
        }

        private static void AddVolumeEstimatedFunds(List<MainBuildMark> output, List<Bar> bars, ChanAlert.Data.Period period)
        {
            // Needs at least 15 bars. Otherwise no volume-based fund marks are added.
            if (bars == null || bars.Count < 15) return;
            var turns = new List<int>();
            // Anchors are the distinct bar indices of BottomTurn and Bottom marks, in list order.
            for (int i = 0; i < output.Count; i++)
            {
                MainBuildMark m = output[i];
                if ((m.Kind == ChanAlert.App.MainBuildMarkKind.BottomTurn || m.Kind == ChanAlert.App.MainBuildMarkKind.Bottom) && !turns.Contains(m.BarIndex)) turns.Add(m.BarIndex);
            }
            var taken = new HashSet<int>();
            for (int ti = 0; ti < turns.Count; ti++)
            {
                int turn = turns[ti];
                // Searches from 2 bars before the anchor to 8 after. It starts no earlier than
                // index 5, because AverageVolumeBefore needs at least 5 earlier bars.
                int from = Math.Max(5, turn - 2), to = Math.Min(bars.Count - 1, turn + 8);
                int best = -1;
                double bestShare = 0, bestClosePos = 0, bestVolRatio = 0, bestTurnover = 0;
                for (int i = from; i <= to; i++)
                {
                    Bar b = bars[i];
                    if (b == null || b.Volume <= 0 || b.High <= b.Low || b.Close <= 0) continue;
                    // The volume ratio compares the bar with the average of up to 20 earlier bars
                    // that traded. A zero average means the history is too short.
                    double avgVol = AverageVolumeBefore(bars, i, 20);
                    if (avgVol <= 0) continue;
                    double volRatio = b.Volume / avgVol;
                    // Ranges from -1 when the close is at the low to +1 at the high. For example,
                    // high 11, low 10, close 10.8 gives 0.6.
                    double pos = (2 * b.Close - b.High - b.Low) / (b.High - b.Low);
                    // Requires the close to sit above the midpoint by a margin, and volume at
                    // least 5% above average.
                    if (pos < 0.18 || volRatio < 1.05) continue;
                    // Caps the volume ratio at 3. With a position of 0.6 and a ratio of 1.5 the
                    // share is 0.9. The best must be at least 0.32 and strictly greater than
                    // earlier bars.
                    double share = pos * Math.Min(3.0, volRatio);
                    if (share < 0.32 || share <= bestShare) continue;
                    best = i;
                    bestShare = share;
                    bestClosePos = pos;
                    bestVolRatio = volRatio;
                    bestTurnover = b.Amount > 0 ? b.Amount : b.Volume * b.Close;
                }
                // Each bar is used for at most one anchor. If the best bar is already taken, that
                // anchor gets no mark and no runner-up is tried.
                if (best < 0 || taken.Contains(best)) continue;
                taken.Add(best);
                output.Add(new MainBuildMark
                {
                    Kind = ChanAlert.App.MainBuildMarkKind.MainFund, BarIndex = best, Time = bars[best].Time,
                    Price = bars[best].Low > 0 ? bars[best].Low : bars[best].Close,
                    MainNet = bestTurnover * bestClosePos, MainPct = bestClosePos * 100,
                    VolumeRatio = bestVolRatio, IsVolumeEstimated = true,
                    IsRealtimeFund = best == bars.Count - 1, ChartPeriod = period, ConfirmedAt = bars[best].Time,
                    IsProvisional = best == bars.Count - 1 && !IsUsBarClosed(bars[best].Time, period, DateTime.Now)
                });
            }
        }

        /// <summary>
        /// Day and week bars close at 16:00 Eastern, with the same 12-hour fallback as
        /// TechnicalStatusUs. Other periods compare the bar time with the local clock.
        /// </summary>
        private static bool IsUsBarClosed(DateTime at, ChanAlert.Data.Period period, DateTime localNow)
        {
            if (period != ChanAlert.Data.Period.Day && period != ChanAlert.Data.Period.Week) return at <= localNow;
            DateTime eastern = localNow;
            try { TimeZoneInfo et = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); eastern = TimeZoneInfo.ConvertTime(localNow, TimeZoneInfo.Local, et); }
            catch { eastern = localNow.AddHours(-12); }
            if (period == ChanAlert.Data.Period.Day) { DateTime date = at.Date; return date.AddHours(16) <= eastern; }
            DateTime week = WeekKey(at); return week.AddDays(4).AddHours(16) <= eastern;
        }

        private static double AverageVolumeBefore(List<Bar> bars, int at, int lookback)
        {
            double sum = 0; int n = 0;
            // Averages only bars before at, never the bar itself, and skips bars with no volume.
            for (int i = Math.Max(0, at - lookback); i < at; i++)
            {
                if (bars[i] == null || bars[i].Volume <= 0) continue;
                sum += bars[i].Volume;
                n++;
            }
            // Fewer than 5 usable bars gives 0, which callers treat as not enough history.
            return n < 5 ? 0 : sum / n;
        }

        public static string VolumeEstimatedStatus(List<MainBuildMark> marks)
        {
            MainBuildMark latest = null;
            if (marks != null)
            {
                for (int i = 0; i < marks.Count; i++)
                {
                    // Picks the newest volume-estimated mark by bar time. Its MainPct holds the
                    // close position times 100.
                    if (!marks[i].IsVolumeEstimated) continue;
                    if (latest == null || marks[i].Time > latest.Time) latest = marks[i];
                }
            }
            if (latest == null) return "量价资金：本周期暂未出现放量承接";
            return "最近量价资金 " + latest.Time.ToString("MM-dd HH:mm") + "：量比 " + latest.VolumeRatio.ToString("F2") + "，收盘承接 " + latest.MainPct.ToString("F0") + "%";
        }

        private static DateTime WeekKey(DateTime day)
        {
            // Steps back to Monday. Sunday (0) becomes 6, so a Sunday belongs to the week that
            // began the previous Monday.
            int d = ((int)day.DayOfWeek + 6) % 7;
            return day.Date.AddDays(-d);
        }

        private static bool IsConfirmedFlow(List<DayFlow> flows, int at)
        {
            DayFlow day = flows[at];
            // Only net inflow days can confirm.
            if (day.MainNet <= 0)
                return false;
            // A percentage near zero is treated as absent and allowed. Any other value must be at
            // least 2.0.
            if (Math.Abs(day.MainPct) > 0.0001 && day.MainPct < 2.0)
                return false;

            // Checks this entry and up to four preceding entries in the sorted list. These are
            // list entries, not calendar days.
            int from = Math.Max(0, at - 4), positive = 0;
            double sum = 0;
            for (int i = from; i <= at; i++)
            {
                sum += flows[i].MainNet;
                if (flows[i].MainNet > 0)
                    positive++;
            }
            // Nets -10, +3, +5 have two positives but sum to -2, so they fail.
            return positive >= 2 && sum > 0;
        }
    }
}
