/*
 * Rolls ordered daily Bar lists into weekly or monthly bars, trims a list to its tail, and repairs
 * one bar's high/low. ToWeekly and ToMonthly walk the input once and start a new bucket whenever a
 * bar's key differs from the previous bar's key. The key is ISO week and ISO year for ToWeekly,
 * and calendar year and month for ToMonthly, so only consecutive bars merge.
 */
using System;
using System.Collections.Generic;

namespace ChanAlert.Core
{
    public static class Aggregate
    {
        // 返回所属的 ISO 周(用 ISO 周定义保证跨年永不冲突:本周日属于的那个 ISO 周即 ISO(d+3天))
        private static int IsoWeek(DateTime d, out int isoYear)
        {
            // Sunday (0) becomes 7, so stepping back wd-1 days always reaches that week's Monday.
            int wd = (int)d.DayOfWeek; if (wd == 0) wd = 7;          // Mon=1..Sun=7
            DateTime monday = d.AddDays(1 - wd);
            DateTime thu = monday.AddDays(3);                        // 该 ISO 周的周四
            // Week and year come from the Thursday, which keeps a week that spans New Year in one
            // bucket; a Thursday with DayOfYear 10 gives (10-1)/7+1 = 2.
            isoYear = thu.Year;
            int doy = thu.DayOfYear;
            return (doy - 1) / 7 + 1;
        }

        // 正确聚合:按日历周(周一~周五)分组,取 Open=首日,High=max,Low=min,Close=末日(不修补 OHLC)
        public static System.Collections.Generic.List<Bar> ToWeekly(System.Collections.Generic.List<Bar> daily)
        {
            var res = new System.Collections.Generic.List<Bar>();
            if (daily == null || daily.Count == 0) return res;
            Bar cur = null; int curIso = -1, curIsoY = -1;
            foreach (var b in daily)
            {
                int iw = IsoWeek(b.Time, out int isoY);
                bool same = (cur != null && iw == curIso && isoY == curIsoY);
                if (!same)
                {
                    if (cur != null) res.Add(cur);
                    // Each bucket is a new Bar, so merging never changes the caller's bars.
                    cur = new Bar(b.Time, b.Open, b.High, b.Low, b.Close, b.Volume, b.Amount);
                    curIso = iw; curIsoY = isoY;
                }
                else
                {
                    if (b.High > cur.High) cur.High = b.High;
                    if (b.Low < cur.Low) cur.Low = b.Low;
                    cur.Close = b.Close;
                    cur.Volume += b.Volume;
                    cur.Amount += b.Amount;
                    // Open stays from the first day, while Time moves to the last merged day.
                    cur.Time = b.Time;
                }
            }
            // The last bucket is flushed only here, after the loop.
            if (cur != null) res.Add(cur);
            return res;
        }

        public static System.Collections.Generic.List<Bar> ToMonthly(System.Collections.Generic.List<Bar> daily)
        {
            var res = new System.Collections.Generic.List<Bar>();
            if (daily == null || daily.Count == 0) return res;
            Bar cur = null; int curY = -1, curM = -1;
            foreach (var b in daily)
            {
                bool same = (cur != null && b.Time.Year == curY && b.Time.Month == curM);
                if (!same)
                {
                    if (cur != null) res.Add(cur);
                    cur = new Bar(b.Time, b.Open, b.High, b.Low, b.Close, b.Volume, b.Amount);
                    curY = b.Time.Year; curM = b.Time.Month;
                }
                else
                {
                    if (b.High > cur.High) cur.High = b.High;
                    if (b.Low < cur.Low) cur.Low = b.Low;
                    cur.Close = b.Close;
                    cur.Volume += b.Volume;
                    cur.Amount += b.Amount;
                    cur.Time = b.Time;
                }
            }
            if (cur != null) res.Add(cur);
            return res;
        }

        // 取尾 N 根(若不足则全部)
        public static System.Collections.Generic.List<Bar> Tail(System.Collections.Generic.List<Bar> bars, int n)
        {
            if (bars == null) return null;
            // When n <= 0 or the list is no longer than n, the same list instance is returned, so
            // edits reach the input; otherwise GetRange copies, e.g. 10 bars with n = 3 gives
            // indices 7..9.
            if (n <= 0 || bars.Count <= n) return bars;
            return bars.GetRange(bars.Count - n, n);
        }

        // 对于单根已知 OHLC 的K线,做显示用 H/L 护栏(防盘中更新的高低点写反/越界)
        public static void FixOhlc(Bar b)
        {
            if (b == null) return;
            // Swaps an inverted high/low, then widens both to cover the open/close body: O=10,
            // C=12, H=11, L=9 ends with H=12.
            if (b.High < b.Low) { double tw = b.High; b.High = b.Low; b.Low = tw; }
            double topB = Math.Max(b.Open, b.Close), botB = Math.Min(b.Open, b.Close);
            if (b.High < topB) b.High = topB;
            if (b.Low > botB) b.Low = botB;
        }
    }
}
