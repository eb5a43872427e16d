using System;
using System.Collections.Generic;

namespace ChanAlert.Data
{
    /// <summary>
    /// 单只股票的分时主力资金：每分钟一个累计点（TdxFundData 逐笔大单统计），
    /// 或资金日汇总（DailySummary=true，每天一个点）。
    /// </summary>
    public class IntradayFundFlow
    {
        /// <summary>一个累计点：At 时刻为止的当日累计净额（元）。</summary>
        public class Point
        {
            public DateTime At;
            public double MainNet, SuperNet, BigNet, MidNet, SmallNet, TotalAmount;
            public bool HasMid, HasSmall;
        }

        /// <summary>一个周期区间 (Start, End] 的主力净额；End 与分钟 K 线时间一致。</summary>
        public class Interval
        {
            public DateTime Start, End, AsOf;
            public double MainNet;
            public bool HasBaseline, Complete;
        }

        public class Snapshot
        {
            public List<Point> Points = new List<Point>();
            public DateTime FetchedAt;
            public bool DailySummary, Estimated;
            public string Source = "", Detail = "", Error = "";
            /// <summary>最后一个点；没有点时为 null。</summary>
            public Point Latest { get { return Points == null || Points.Count == 0 ? null : Points[Points.Count - 1]; } }
        }

        /// <summary>分时资金：通达信成交明细按分钟累计（TdxFundData.Minutes）。</summary>
        public static Snapshot Fetch(string code)
        {
            return TdxFundData.Minutes(code);
        }

        /// <summary>周期分钟数；日线/周线返回 0。</summary>
        public static int Minutes(Period p)
        {
            switch (p)
            {
                case Period.M1: return 1;
                case Period.M5: return 5;
                case Period.M15: return 15;
                case Period.M30: return 30;
                case Period.M60: return 60;
            }
            return 0;
        }

        /// <summary>带符号金额文字，如 "+1.23亿"、"-456万"。</summary>
        public static string Amount(double v)
        {
            return FundFlow.Money(v);
        }

        /// <summary>
        /// 把最新一天的累计点切成周期区间：上午 09:30 起、下午 13:00 起每 step 分钟一段，
        /// End 即分钟 K 线时间。MainNet = 累计(AsOf) − 累计(Start)；09:30 起点基数为 0，
        /// 13:00 起点用 11:30 的点。区间内没有点的不出。
        /// </summary>
        public static List<Interval> Aggregate(Snapshot s, Period p)
        {
            var list = new List<Interval>();
            int step = Minutes(p);
            if (s == null || s.DailySummary || step == 0 || s.Latest == null) return list;
            DateTime day = s.Latest.At.Date;
            var pts = new List<Point>();
            foreach (var pt in s.Points) if (pt.At.Date == day) pts.Add(pt);
            pts.Sort(delegate(Point a, Point b) { return a.At.CompareTo(b.At); });
            foreach (var session in new[] { new[] { 9.5, 11.5 }, new[] { 13.0, 15.0 } })
            {
                DateTime open = day.AddHours(session[0]), close = day.AddHours(session[1]);
                for (DateTime start = open; start < close; start = start.AddMinutes(step))
                {
                    DateTime end = start.AddMinutes(step);
                    if (end > close) end = close;
                    Point last = null;
                    foreach (var pt in pts) if (pt.At > start && pt.At <= end) last = pt;
                    if (last == null) continue;
                    var it = new Interval { Start = start, End = end, AsOf = last.At, Complete = last.At >= end };
                    if (start == day.AddHours(9.5)) { it.HasBaseline = true; it.MainNet = last.MainNet; }
                    else
                    {
                        DateTime baseAt = start == day.AddHours(13) ? day.AddHours(11.5) : start;
                        foreach (var pt in pts)
                            if (pt.At == baseAt) { it.HasBaseline = true; it.MainNet = last.MainNet - pt.MainNet; break; }
                    }
                    list.Add(it);
                }
            }
            return list;
        }
    }
}
