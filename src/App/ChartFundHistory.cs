/*
 * Merges stored and newly fetched daily fund-flow rows into one date-ordered list, and builds the
 * status sentence for the chart's main-build fund layer. Merge keys rows by calendar date and
 * drops invalid or future rows. Incoming rows overwrite earlier ones. It records how many dates
 * the incoming batch supplied and whether any kept date came only from the earlier list, and
 * Result.Notice turns those two facts into a user message. Status chooses between a day-period
 * summary of the latest daily fund direction, MainBuildLayer's own build status, and messages
 * about missing or insufficient fund data.
 */
using System;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    internal static class ChartFundHistory
    {
        /// <summary>
        /// Output of Merge: the merged rows, the number of distinct valid incoming dates, and
        /// whether any merged date was kept only from the earlier list.
        /// </summary>
        internal sealed class Result
        {
            internal readonly List<FundFlow.DayFlow> Flows = new List<FundFlow.DayFlow>();
            internal int Received;
            internal bool Retained;
            internal string Notice
            {
                get
                {
                    // Received of zero means the incoming batch gave nothing usable, so the
                    // message depends only on whether older rows remain. Otherwise the notice is
                    // empty when the incoming batch covered every merged date.
                    if (Received == 0)
                        return Flows.Count > 0 ? "资金暂未更新，保留上次资金数据和历史标记。" : "资金暂未取到，等待更新。";
                    return Retained ? "资金历史返回不完整，缺失日期沿用已有数据。" : "";
                }
            }
        }
        internal static Result Merge(List<FundFlow.DayFlow> previous, List<FundFlow.DayFlow> incoming, DateTime now)
        {
            Result result = new Result();
            // Keying on the date part removes duplicate dates, with the last row written winning,
            // and the sorted dictionary yields rows in ascending date order.
            SortedDictionary<DateTime, FundFlow.DayFlow> map = new SortedDictionary<DateTime, FundFlow.DayFlow>();
            HashSet<DateTime> received = new HashSet<DateTime>();
            // Earlier rows are written first so that an incoming row for the same date replaces
            // them.
            if (previous != null)
                foreach (FundFlow.DayFlow flow in previous)
                    if (Valid(flow, now)) map[flow.Day.Date] = Copy(flow);
            if (incoming != null)
                foreach (FundFlow.DayFlow flow in incoming)
                {
                    if (!Valid(flow, now)) continue;
                    // A set is used, so duplicate incoming dates count once toward Received.
                    received.Add(flow.Day.Date);
                    map[flow.Day.Date] = Copy(flow);
                }
            foreach (KeyValuePair<DateTime, FundFlow.DayFlow> pair in map)
            {
                result.Flows.Add(pair.Value);
                // Example: the earlier rows cover the 1st, 2nd and 3rd and the incoming rows cover
                // the 2nd and 3rd. The result has three flows, Received is 2, and Retained is true
                // because the 1st came only from the earlier list.
                if (!received.Contains(pair.Key)) result.Retained = true;
            }
            result.Received = received.Count;
            return result;
        }
        internal static string Status(List<MainBuildMark> marks, List<Bar> bars, List<FundFlow.DayFlow> history,
            IntradayFundFlow.Snapshot intraday, Period period, DateTime now)
        {
            if (period == Period.Day)
            {
                List<MainBuildMark> historical = MainBuildLayer.DailyFundDirections(bars, history, intraday, now);
                if (historical.Count > 0)
                {
                    MainBuildMark latest = historical[historical.Count - 1];
                    string text = latest.Time.ToString("MM-dd") + " 主力" + IntradayFundFlow.Amount(latest.MainNet);
                    if (latest.IsTradeEstimated) text += "（大单估算）";
                    if (latest.HasSmallNet) text += "；小单" + IntradayFundFlow.Amount(latest.SmallNet);
                    if (latest.OutflowDays >= 2) text += "；连续" + latest.OutflowDays + "个交易日流出";
                    // Build confirmation needs a MainBuild mark on the same calendar date as the
                    // latest daily direction. Without one, a positive main net gets a note that
                    // the build condition was not met.
                    bool build = marks != null && marks.Exists(mark => mark.Kind == MainBuildMarkKind.MainBuild && mark.Time.Date == latest.Time.Date);
                    if (build) text += "；建仓资金确认";
                    else if (latest.MainNet > 0) text += "；未达建仓条件";
                    if (latest.Time.Date < bars[bars.Count - 1].Time.Date) text += "；末根K线资金待更新";
                    if (latest.IsProvisional) text += "（盘中）";
                    return text;
                }
            }
            // Reached for non-day periods or when no daily direction was produced. Any MainBuild
            // mark defers directly to FundBuildStatus.
            if (marks != null && marks.Exists(mark => mark.Kind == MainBuildMarkKind.MainBuild))
                return MainBuildLayer.FundBuildStatus(marks, period, now);
            // Counts usable fund points for the period. For intraday periods these are aggregated
            // intervals that have a baseline and end exactly at a bar time. Otherwise they are
            // daily rows inside the bars' date range.
            int available = 0;
            if (IntradayFundFlow.Minutes(period) > 0)
            {
                foreach (IntradayFundFlow.Interval interval in IntradayFundFlow.Aggregate(intraday, period))
                    if (interval.HasBaseline && bars != null && bars.Exists(bar => bar.Time == interval.End)) available++;
            }
            else if (history != null && bars != null && bars.Count > 0)
            {
                DateTime latest = DateTime.MinValue;
                foreach (FundFlow.DayFlow flow in history)
                    if (flow.Day.Date >= bars[0].Time.Date && flow.Day.Date <= bars[bars.Count - 1].Time.Date)
                    {
                        available++;
                        if (flow.Day.Date > latest) latest = flow.Day.Date;
                    }
                // On the day period, if the newest in-range fund day is older than the last bar,
                // the status reports the date the funds run to instead of judging.
                if (available > 0 && period == Period.Day && latest < bars[bars.Count - 1].Time.Date)
                    return "主力建仓：资金截至" + latest.ToString("MM-dd") + "，末根K线资金待更新。";
            }
            if (available == 0) return "主力建仓：本周期资金数据暂缺，暂不能判断。";
            // One data point is not enough to judge, so any count below two returns a waiting
            // message.
            if (available < 2) return "主力建仓：本周期资金数据不足，等待补齐。";
            return MainBuildLayer.FundBuildStatus(marks, period, now);
        }
        /// <summary>
        /// Rejects null rows, an unset Day of DateTime.MinValue, days after the current date, and
        /// any NaN or infinite numeric field.
        /// </summary>
        private static bool Valid(FundFlow.DayFlow flow, DateTime now)
        {
            return flow != null && flow.Day != DateTime.MinValue && flow.Day.Date <= now.Date &&
                Finite(flow.MainNet) && Finite(flow.MainPct) && Finite(flow.SuperNet) && Finite(flow.BigNet) &&
                Finite(flow.MidNet) && Finite(flow.SmallNet) && Finite(flow.Close) && Finite(flow.ChgPct);
        }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Builds a new row with Day truncated to its date, so merged output shares no row objects
        /// with either input list.
        /// </summary>
        private static FundFlow.DayFlow Copy(FundFlow.DayFlow flow)
        {
            return new FundFlow.DayFlow { Day = flow.Day.Date, MainNet = flow.MainNet, MainPct = flow.MainPct, SuperNet = flow.SuperNet, BigNet = flow.BigNet,
                MidNet = flow.MidNet, SmallNet = flow.SmallNet, Close = flow.Close, ChgPct = flow.ChgPct };
        }
    }
}
