/*
 * Turns bar series and fund-flow snapshots into alert signals of four kinds: bottoms confirmed on
 * closed bars, live positive main-fund inflow, live fund-backed builds in a low price zone, and
 * build marks from daily flow history. Technical and HistoricalBuild collect marks from
 * MainBuildLayer.Build, keep those confirmed up to now and at most three days old, and return them
 * sorted by time. Fund and FundBuild return one signal or null. They reject snapshots that carry
 * an error, come from another day, have a latest point over three minutes old or were fetched over
 * 90 seconds ago. FundIdentity maps a period name and data time to the interval end used as the
 * key that keeps intraday alerts from repeating.
 */
using System;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Data;
using DayFlow = ChanAlert.Data.FundFlow.DayFlow;
using Snapshot = ChanAlert.Data.IntradayFundFlow.Snapshot;

namespace ChanAlert.App
{
    public static class MainBuildSignals
    {
        /// <summary>
        /// At least 8 bars are needed both before and after the unclosed tail is dropped, so the
        /// layer only sees bars whose period has ended at now.
        /// </summary>
        public static List<Signal> Technical(List<Bar> bars, Period period, DateTime now)
        {
            var result = new List<Signal>();
            if (bars == null || bars.Count < 8)
            {
                return result;
            }
            int end = bars.Count;
            // Only the tail is trimmed: the scan stops at the first closed bar from the end.
            while (end > 0 && !MainBuildLayer.IsClosed(bars[end - 1].Time, period, now))
            {
                end--;
            }
            if (end < 8)
            {
                return result;
            }
            // A copy is made only when bars were trimmed; otherwise the caller's list itself is
            // passed on.
            var closedBars = end == bars.Count ? bars : bars.GetRange(0, end);
            foreach (var item in MainBuildLayer.Build(closedBars, null, period))
            {
                if (item.Kind != MainBuildMarkKind.Bottom)
                {
                    continue;
                }
                var at = item.ConfirmedAt;
                // A daily confirmation is moved to 15:00 of its date, so the freshness check
                // measures from the close.
                if (period == Period.Day)
                {
                    at = at.Date.AddHours(15);
                }
                if (period == Period.Week)
                {
                    // A weekly confirmation is moved to the coming Friday at 15:00. On Wednesday
                    // (DayOfWeek 3) the shift is (5-3+7)%7 = 2 days, and on Saturday (6) it is 6
                    // days.
                    at = at.Date.AddDays((5 - (int)at.DayOfWeek + 7) % 7).AddHours(15);
                }
                // A weekly mark moved to Friday is still in the future midweek, so it is skipped
                // until Friday 15:00 passes.
                if (at > now || (now - at).TotalDays > 3)
                {
                    continue;
                }
                Bar bar = null;
                // The price is the close of the bar whose Time equals the unadjusted ConfirmedAt.
                // If no bar matches, the mark yields no signal.
                foreach (var b in closedBars)
                {
                    if (b.Time == item.ConfirmedAt)
                    {
                        bar = b;
                        break;
                    }
                }
                if (bar != null)
                {
                    result.Add(new Signal
                    {
                        Kind = SignalKind.BottomCatch,
                        Period = Periods.Name(period),
                        Time = at,
                        Price = bar.Close,
                        Detail = "已收盘确认 · " + Periods.Name(period)
                            + "原公式反弹15%确认；抄底低点 "
                            + item.Time.ToString("MM-dd HH:mm") + " @" + item.Price.ToString("F3")
                            + "，确认时间 " + at.ToString("MM-dd HH:mm")
                            + "。图上回标低点；这是技术抄底形态。"
                    });
                }
            }
            // Sorting uses the adjusted time, not the bar time.
            result.Sort(delegate(Signal x, Signal y) { return x.Time.CompareTo(y.Time); });
            return result;
        }

        public static Signal Fund(Snapshot snapshot, Period period, DateTime now, double price)
        {
            if (snapshot == null || snapshot.Latest == null || !string.IsNullOrEmpty(snapshot.Error))
            {
                return null;
            }
            var latest = snapshot.Latest;
            // Besides freshness, the caller's price must be positive and finite, since it becomes
            // the signal price.
            if (latest.At.Date != now.Date || latest.At > now
                || (now - latest.At).TotalMinutes > 3 || (now - snapshot.FetchedAt).TotalSeconds > 90
                || price <= 0 || double.IsNaN(price) || double.IsInfinity(price))
            {
                return null;
            }
            double value;
            string label;
            bool complete;
            // For Day, the cumulative net for the day is used, and it counts as complete once the
            // data time reaches 15:00.
            if (period == Period.Day)
            {
                value = latest.MainNet;
                label = "今日累计";
                complete = latest.At.TimeOfDay >= new TimeSpan(15, 0, 0);
            }
            else
            {
                var intervals = IntradayFundFlow.Aggregate(snapshot, period);
                if (intervals.Count == 0)
                {
                    return null;
                }
                var item = intervals[intervals.Count - 1];
                // The last aggregated interval is used only if it has a baseline and ends at the
                // newest snapshot point, so a stale interval never fires.
                if (!item.HasBaseline || item.AsOf != latest.At)
                {
                    return null;
                }
                value = item.MainNet;
                label = item.Start.ToString("HH:mm") + "—" + item.End.ToString("HH:mm");
                complete = item.Complete;
            }
            // Only a positive, finite net triggers; zero or an outflow returns null.
            if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value))
            {
                return null;
            }
            return new Signal
            {
                Kind = SignalKind.MainFundIn,
                Period = Periods.Name(period),
                Time = latest.At,
                Price = price,
                Detail = (complete ? "本周期已结束" : "盘中资金·可能变化")
                    + " · " + Periods.Name(period) + " " + label + " "
                    + IntradayFundFlow.Amount(value) + "；数据时间 "
                    + latest.At.ToString("MM-dd HH:mm") + "；东财大单+超大单口径，净额>0触发，同一区间只提醒一次。"
            };
        }

        /// <summary>
        /// Needs a positive latest MainNet and a main net of at least 2% of today's turnover. It
        /// also needs rising flow or strong big-order support, plus a low-zone price.
        /// </summary>
        public static Signal FundBuild(Snapshot snapshot, Period period, DateTime now, double price, List<Bar> bars, double todayAmount)
        {
            if (snapshot == null || snapshot.Latest == null || bars == null || bars.Count < 8)
            {
                return null;
            }
            var latest = snapshot.Latest;
            if (!string.IsNullOrEmpty(snapshot.Error) || latest.At.Date != now.Date || latest.At > now
                || (now - latest.At).TotalMinutes > 3 || (now - snapshot.FetchedAt).TotalSeconds > 90
                || latest.MainNet <= 0 || price <= 0)
            {
                return null;
            }
            double todayTurnover = 0;
            int idx = bars.Count - 1;
            // Sums turnover of today's bars from the end backwards; for Day only the last bar is
            // counted, since that one bar already covers the whole day. A weekly bar covers the
            // whole week, so for Week the quote's turnover for today (todayAmount) is taken once.
            while (idx >= 0 && bars[idx].Time.Date == now.Date)
            {
                double amount = period == Period.Week ? todayAmount : bars[idx].Amount;
                if (amount > 0)
                {
                    todayTurnover += amount;
                }
                if (period == Period.Day || period == Period.Week)
                {
                    break;
                }
                idx--;
            }
            // For example, a MainNet of 3,000,000 on a turnover of 100,000,000 gives 3%. Zero
            // turnover gives 0, which fails the 2% gate.
            var sharePercent = todayTurnover > 0 ? latest.MainNet / todayTurnover * 100 : 0;
            if (sharePercent < 2)
            {
                return null;
            }
            int positive = 0, checks = 0;
            var points = snapshot.Points;
            // Walks adjacent point pairs from the newest back, checking at most 3 pairs where both
            // points are from today and counting those whose MainNet rose.
            for (int i = points.Count - 1; i > 0 && checks < 3; i--)
            {
                if (points[i].At.Date == now.Date && points[i - 1].At.Date == now.Date)
                {
                    if (points[i].MainNet - points[i - 1].MainNet > 0)
                    {
                        positive++;
                    }
                    checks++;
                }
            }
            // 连续性不足时，仅在大单+超大单均为净流入且净额达到当日成交额3%时才接受。
            var hasAuthoritativeBuildSupport = latest.SuperNet > 0 && latest.BigNet > 0;
            // If 2 of the checked pairs rose, a 2% share is enough. If only 1 rose, SuperNet and
            // BigNet must both be positive and the share must be at least 3%.
            if (positive < 2 && (!hasAuthoritativeBuildSupport || sharePercent < 3))
            {
                return null;
            }
            // The low-zone test is made on the last bar at the current price.
            int lowIndex = bars.Count - 1;
            if (!MainBuildLayer.IsLowZone(bars, lowIndex, period, price))
            {
                return null;
            }
            return new Signal { Kind = SignalKind.MainBuild, Period = Periods.Name(period), Time = latest.At, Price = price,
                Detail = "资金确认·盘中可能变化 · " + Periods.Name(period) + " 主力/大单"
                    + IntradayFundFlow.Amount(latest.MainNet) + "，占当日已成交约 "
                    + sharePercent.ToString("F1") + "%；价格仍在本周期低位，近期资金流入具有连续性。"
            };
        }

        public static List<Signal> HistoricalBuild(List<Bar> bars, List<DayFlow> flows, Period period, DateTime now)
        {
            var result = new List<Signal>();
            // Without any daily flows no build can be confirmed, so an empty list is returned.
            if (bars == null || flows == null || flows.Count == 0)
            {
                return result;
            }
            foreach (var item in MainBuildLayer.Build(bars, flows, period, null))
            {
                if (item.Kind != MainBuildMarkKind.Build || item.ConfirmedAt > now || (now - item.ConfirmedAt).TotalDays > 3)
                {
                    continue;
                }
                // Falls back to the mark's own price when BarIndex is outside the bar list.
                double price = item.Price;
                if (item.BarIndex >= 0 && item.BarIndex < bars.Count)
                {
                    price = bars[item.BarIndex].Close;
                }
                result.Add(new Signal { Kind = SignalKind.MainBuild, Period = Periods.Name(period),
                    Time = item.ConfirmedAt, Price = price,
                    Detail = "历史资金确认 · 主力/大单"
                        + IntradayFundFlow.Amount(item.MainNet)
                        + (item.MainPct > 0 ? "，净占比 " + item.MainPct.ToString("F1") + "%" : "")
                        + "；低位区间有承接，不以10%反弹作硬门槛。"
                });
            }
            result.Sort(delegate(Signal x, Signal y) { return x.Time.CompareTo(y.Time); });
            return result;
        }

        /// <summary>盘中信号按"品种+周期+所属周期"去重；返回该资金数据所属周期的确定时点。</summary>
        public static DateTime FundIdentity(string periodName, DateTime dataTime)
        {
            // A weekly fund signal weighs today's figures, so like the daily one it alerts once a day.
            if (periodName == Periods.Name(Period.Day) || periodName == Periods.Name(Period.Week))
            {
                return dataTime.Date.AddHours(15);
            }
            // For minute periods the data time is rounded up to its interval end, counted from
            // 9:30 before noon and from 13:00 after.
            foreach (var period in new[] { Period.M1, Period.M5, Period.M15, Period.M30, Period.M60 })
            {
                if (periodName == Periods.Name(period))
                {
                    int minutes = IntradayFundFlow.Minutes(period);
                    var start = dataTime.Date.AddHours(dataTime.Hour < 12 ? 9.5 : 13);
                    // The cast truncates seconds. For M30 at 10:05, within is 35 and (35+29)/30 =
                    // 2, giving 10:30. At 10:00:40, within is 30, giving 10:00.
                    int within = (int)(dataTime - start).TotalMinutes;
                    return start.AddMinutes(((within + minutes - 1) / minutes) * minutes);
                }
            }
            // An unrecognised period name keeps the raw data time as its key.
            return dataTime;
        }
    }
}
