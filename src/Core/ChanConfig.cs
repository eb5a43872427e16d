/*
 * Declares ChanConfig, a set of tuning defaults, and ChanResult, which holds one code and period's
 * analysis. That analysis has two parallel sets: Bars, MBars, Fxs, Bis, Zss, Signals and the MACD
 * arrays, plus Duans, DuanZss and DuanSignals. ChanResult's helpers read these lists to pick the
 * latest items, compare MacdArea between Bi of the same Dir, and judge how fresh a signal is
 * against the Bars timeline.
 */
using System;
using System.Collections.Generic;

namespace ChanAlert.Core
{
    public class ChanConfig
    {
        public int MinFxGap = 4;            // 成笔最少间隔K线数(等于5K线数)
        public bool StrictBiExtremes = false;     // 严格笔端:笔极值从MBar原始高低取且需独立于分型区间
        public bool ChartPostSell3Buy1 = false;   // 图表专用:卖三观察后升破买二高则卖三失效一买
        public double DivRatio = 0.95;    // 盘整背驰:当前笔 MACD绝对面积 <= 此比例*同向前一笔,且三买三卖成立
        /// <summary>
        /// Defaults are the conventional MACD fast, slow and signal periods.
        /// </summary>
        public int MacdFast = 12, MacdSlow = 26, MacdSignal = 9;
        public bool AlignWickExtremes = false;    // validator 最后对齐笔端 wick 极值(默认关闭)
        public bool UseLegacy2551 = false;  // false时一买改用 unified core
        public int Buy1MinGapBi = 3;        // 一买:背驰段至少走过几个同向笔(≥3可滤掉相邻噪音)
        public bool Buy1RequireTrend = false; // 一买:要求区间套(次级别背驰)确认
    }

    public class ChanResult
    {
        public bool StrictChartModel = false;   // 图表专用模型开关(缺一定义走2.5.5.1)
        public bool UnifiedWickModel = false;   // 图表走势/中枢/背驰/日线三买与预设编号一致(三类指标统一语义)
        public bool Legacy2551Model = false;    // 结构层使用优化笔+2.5.5.1背驰指标(严格笔端已停用)
        public bool SegmentHistoryPending = false;
        public int SegmentClosedCount;
        /// <summary>
        /// Unlike the lists declared below, these two start null.
        /// </summary>
        public List<Signal> LeiBiSignals;            // 第一类：保留内核笔级买卖点(不直接作为短会话提醒)
        public List<Signal> LeiDuanSignals;
        /// <summary>
        /// Copies Signals or DuanSignals, then appends the observations whose IsDuan matches; the
        /// result is not sorted.
        /// </summary>
        public List<Signal> ChartSignals(bool segment)
        {
            var list = new List<Signal>(segment ? DuanSignals : Signals);
            list.AddRange(SignalObservations.FindAll(s => s.IsDuan == segment));
            return list;
        }
        /// <summary>
        /// These Last helpers return null on an empty list.
        /// </summary>
        public Bi LastDuan() { return Duans.Count == 0 ? null : Duans[Duans.Count - 1]; }
        public ZhongShu LastDuanZhongShu() { return DuanZss.Count == 0 ? null : DuanZss[DuanZss.Count - 1]; }
        public Signal LastDuanSignal() { return DuanSignals.Count == 0 ? null : DuanSignals[DuanSignals.Count - 1]; }
        /// <summary>
        /// Only Buy3/Sell3 with ZsIndex &gt;= 0 qualify: true when the matching list holds a
        /// ZhongShu with a higher Index that ends after the signal's Time, e.g. ZsIndex 2 at time T
        /// is superseded by an Index 3 that ends after T.
        /// </summary>
        public bool IsSignalSuperseded(Signal signal)
        {
            if (signal == null || signal.ZsIndex < 0) return false;
            if (signal.Kind != SignalKind.Buy3 && signal.Kind != SignalKind.Sell3) return false;
            var zss = signal.IsDuan ? DuanZss : Zss;
            if (zss == null || zss.Count == 0) return false;
            for (int i = 0; i < zss.Count; i++)
            {
                var z = zss[i];
                if (z.Index > signal.ZsIndex && z.EndTime > signal.Time) return true;
            }
            return false;
        }
        public static Bi PrevSameDir(List<Bi> list, Bi cur)
        {
            if (list == null || cur == null || list.Count == 0) return null;
            int idx = list.IndexOf(cur);
            // A cur that is not in the list makes the scan start below the last element, so that
            // element is skipped.
            if (idx < 0) idx = list.Count - 1;
            for (int i = idx - 1; i >= 0; i--) if (list[i].Dir == cur.Dir) return list[i];
            return null;
        }
        /// <summary>
        /// Returns -1 when there is no earlier same-Dir Bi or its MacdArea is at most 1e-9; areas
        /// 80 and 100 give 0.8.
        /// </summary>
        public static double PowerRatio(List<Bi> list, Bi cur) { Bi p = PrevSameDir(list, cur); return (p == null || p.MacdArea <= 1e-9) ? -1 : (cur.MacdArea / p.MacdArea); }

        /// <summary>仅显示用：两段跨度需相近，否则视为离群段。</summary>
        public static bool PowerComparable(Bi cur, Bi prev)
        {
            if (cur == null || prev == null) return false;
            int a = cur.SrcEnd - cur.SrcStart + 1;
            int b = prev.SrcEnd - prev.SrcStart + 1;
            if (a <= 0 || b <= 0) return false;
            int hi = a > b ? a : b, lo = a < b ? a : b;
            // Spans count source bars inclusively: 10 and 30 compare, 10 and 31 do not.
            return hi <= lo * 3;
        }

        /// <summary>仅显示用：比值在合理区间内才采信（避免极小/极大导致的天文数字）。</summary>
        public static bool PowerRatioSane(double ratio)
        {
            return ratio > 0.05 && ratio < 20;
        }

        public static bool PowerRatioForDivergence(double ratio)
        {
            // Any positive ratio below 20 passes, which rejects PowerRatio's -1 sentinel.
            return ratio > 0 && ratio < 20;
        }

        /// <summary>仅显示用：中枢若已跌出/冲破很远则不参与三买/三卖惩罚，但买一/卖一等一类买卖点仍可单独提醒。逻辑层保持三买对其区间的判定能用上次中枢信息。</summary>
        public static bool ZsStillRelevant(ZhongShu z, double price)
        {
            if (z == null || z.ZG <= 0 || z.ZD <= 0 || price <= 0) return false;
            if (price > z.ZG) return (price / z.ZG - 1.0) <= 0.30;
            // Prices between ZD and ZG are relevant; beyond an edge they stay relevant within 30%,
            // e.g. ZG 10 keeps 12 but not 14.
            return !(price < z.ZD) || (1.0 - price / z.ZD) <= 0.30;
        }
        /// <summary>
        /// Any value other than 1 or 2 includes both lists; List.Sort is not stable, so signals
        /// with equal Time may come out in either order.
        /// </summary>
        public List<Signal> AllSignals(int which) // 0=全部 1=笔 2=线段
        {
            var o = new List<Signal>();
            for (int i = 0; i < Signals.Count; i++) if (which != 2) o.Add(Signals[i]);
            for (int i = 0; i < DuanSignals.Count; i++) if (which != 1) o.Add(DuanSignals[i]);
            o.Sort(delegate (Signal x, Signal y) { return x.Time.CompareTo(y.Time); });
            return o;
        }
        public Signal LastSignal() { return Signals.Count == 0 ? null : Signals[Signals.Count - 1]; }
        public ZhongShu LastZhongShu() { return Zss.Count == 0 ? null : Zss[Zss.Count - 1]; }

        // 新鲜度：事件发生在最近 withinBars 根K线以内
        public bool IsFresh(Signal s, int dailyWithinBars)
        {
            return AgeDays(s) <= FreshDays(dailyWithinBars);
        }

        // AgeDays：事件发生距 now 的天数（若数据尚未更新到今天，按数据末日钳制为 0）
        public double AgeDays(Signal s)
        {
            // Finds the last bar at or before EventTime; with no match it returns 9999, which is
            // never fresh. Age runs to the earlier of the last bar and now, clamped at 0.
            int idx = IndexOfBar(s.EventTime);
            if (idx < 0) return 9999;
            DateTime dataEnd = Bars[Bars.Count - 1].Time, now = DateTime.Now;
            DateTime end = dataEnd < now ? dataEnd : now;
            double d = (end - Bars[idx].Time).TotalDays;
            return d < 0 ? 0 : d;
        }

        private double FreshDays(int dailyWithinBars)
        {
            // Days allowed: null uses dailyWithinBars as is; otherwise, including the empty
            // default, a non-positive count gives 7, else the count ×1.45, so 5 bars give 7.25
            // days.
            if (PeriodName == null) return dailyWithinBars;
            if (PeriodName.EndsWith("分")) return 1;
            if (PeriodName == "周线") return 21;
            if (dailyWithinBars <= 0) return 7;
            return dailyWithinBars * 1.45;
        }

        public string SignalText(int withinBars)
        {
            var parts = new System.Collections.Generic.List<string>();
            if (Signals.Count == 0 || Bars.Count == 0) return "";
            // 以事件发生时间判新鲜度（而非“最新明细信号”）。当天买面的买一在
            // 同周期的盘整背驰刷新时，仍应保留为当天买点。
            for (int i = Signals.Count - 1; i >= 0; i--)
            {
                // Stopping at the first stale signal from the end assumes Signals are in time
                // order; each repeated name keeps its newest position, and Reverse puts the names
                // oldest-first.
                if (!IsFresh(Signals[i], withinBars)) break;
                string nm = Signal.KindName(Signals[i].Kind);
                if (parts.IndexOf(nm) < 0) parts.Add(nm);
            }
            parts.Reverse();
            return string.Join("+", parts.ToArray());
        }

        public int IndexOfBar(DateTime t)
        {
            // The backward scan assumes Bars ascend by Time; it returns -1 when t precedes every
            // bar.
            for (int i = Bars.Count - 1; i >= 0; i--) if (Bars[i].Time <= t) return i;
            return -1;
        }

        public string Code = "";
        public string PeriodName = "";
        public List<MBar> MBars = new List<MBar>();
        public List<FenXing> Fxs = new List<FenXing>();
        public List<Bi> Bis = new List<Bi>();
        public List<ZhongShu> Zss = new List<ZhongShu>();
        public List<Signal> Signals = new List<Signal>();
        public double[] Dif = new double[0];
        public double[] Dea = new double[0];
        public double[] Macd = new double[0];
        public List<Bar> Bars = new List<Bar>();
        public List<Bi> Duans = new List<Bi>();
        public List<ZhongShu> DuanZss = new List<ZhongShu>();
        public List<Signal> DuanSignals = new List<Signal>();
        public string SegmentDisplaySource = "";
        public string SegmentDisplayError = "";
        public List<Signal> SignalHistory = new List<Signal>();
        public List<Signal> SignalObservations = new List<Signal>();
    }

    }
