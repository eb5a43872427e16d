/*
 * Splits a list of strokes (Bi) into segments. It scans for a start where three alternating
 * strokes share a price band, then looks for a turn that the opposite-direction strokes confirm.
 * When no later segment can be found, it withdraws the last segment and rescans from that
 * segment's start with a later earliest end. WickGeometry moves each stroke's endpoints onto the
 * most extreme bar around its fractal and records the running extreme of unfinished strokes.
 * ChanResult holds the bars, fractals, strokes, pivots, MACD arrays and signals, with helpers for
 * power ratios, pivot relevance, merged signal lists and signal age per period.
 */
using System;
using System.Collections.Generic;

namespace ChanAlert.Core
{
    // 严格线段划分：从满足三笔重叠的起点开始逐段寻找线段终点；
    // 找不到后续线段时回退上一段，并要求其终点晚于原终点后重新扫描。
    internal static class StrictSegments
    {
        /// <summary>
        /// Start and At are node indices of the segment's first and final stroke. Evidence is the
        /// furthest node used to confirm the end. Finished is set only when every node from Start
        /// to Evidence is finished.
        /// </summary>
        internal sealed class Span { public int Start, At, Evidence; public bool Finished; }
        internal sealed class End { public int At, Evidence; }

        /// <summary>
        /// Before the first span, positions that cannot start a segment are skipped one at a time;
        /// once a span exists, such a position ends the scan. An end confirmed over unfinished
        /// strokes closes the list, optionally with one trailing active span.
        /// </summary>
        internal static List<Span> Partition(List<Bi> nodes)
        {
            List<Span> spans = new List<Span>();
            // 回退时记录每个起点的最早终点下界，
            // 否则可能每轮在同一错误候选上死循环。
            Dictionary<int, int> lowerBounds = new Dictionary<int, int>();
            int i = 0;
            while (i + 2 < nodes.Count)
            {
                if (!Starts(nodes, i))
                {
                    if (spans.Count > 0) break;
                    i++;
                    continue;
                }
                int minEnteredNode;
                // The default of i + 2 allows the shortest three-stroke segment. After a
                // withdrawal the bound is the old end plus two, which keeps the same direction
                // parity and forces a later end.
                if (!lowerBounds.TryGetValue(i, out minEnteredNode)) minEnteredNode = i + 2;

                End end = Find(nodes, i, nodes.Count - 1, true, minEnteredNode);
                if (end != null)
                {
                    bool finished = true;
                    // Only strokes up to Evidence matter, because those are the ones the
                    // confirmation relied on.
                    for (int k = i; k <= end.Evidence; k++) if (!nodes[k].Finished) { finished = false; break; }
                    spans.Add(new Span { Start = i, At = end.At, Evidence = end.Evidence, Finished = finished });
                    if (!finished)
                    {
                        int next = end.At + 1;
                        if (!Starts(nodes, next)) break;
                        // 末端活动段取剩余部分的极值点作为终点
                        int last = Extreme(nodes, next, nodes.Count - 1, nodes[next].Dir);
                        if (last < next + 2 || !ValidRange(nodes, next, last, nodes[next].Dir)) break;
                        spans.Add(new Span { Start = next, At = last, Evidence = nodes.Count - 1, Finished = false });
                        break;
                    }
                    i = end.At + 1;
                    continue;
                }

                // With no confirmed end, the most extreme same-direction stroke of the remainder
                // becomes an unconfirmed end. It must still respect minEnteredNode, so a withdrawn
                // start cannot take back an end earlier than its bound.
                int segEnd = Extreme(nodes, i, nodes.Count - 1, nodes[i].Dir);
                if (segEnd >= minEnteredNode && ValidRange(nodes, i, segEnd, nodes[i].Dir))
                {
                    spans.Add(new Span { Start = i, At = segEnd, Evidence = nodes.Count - 1, Finished = false });
                    break;
                }
                // With nothing to withdraw, the start simply slides forward.
                if (spans.Count == 0) { i++; continue; }

                // 找不到后续线段：撤回上一段，从它的起点重新扫描
                Span prev = spans[spans.Count - 1];
                spans.RemoveAt(spans.Count - 1);
                // Example: a withdrawn span 4..9 makes the next Find from node 4 try turns from
                // node 11 onward.
                lowerBounds[prev.Start] = prev.At + 2;
                i = prev.Start;
            }
            return spans;
        }

        /// <summary>
        /// Fewer than three strokes from start gives false. b0 and b2 must point the same way and
        /// b1 the opposite way. The highest of the three lows must lie strictly below the lowest of
        /// the three highs: [10,20], [15,25] and [12,18] give 15 &lt; 18, so they overlap.
        /// </summary>
        internal static bool Starts(List<Bi> nodes, int start)
        {
            if (start < 0 || start + 2 >= nodes.Count) return false;
            Bi b0 = nodes[start], b1 = nodes[start + 1], b2 = nodes[start + 2];
            bool sameDir = b0.Dir == b2.Dir && b0.Dir == -b1.Dir;
            bool overlap = Math.Max(b0.Low, Math.Max(b1.Low, b2.Low)) < Math.Min(b0.High, Math.Min(b1.High, b2.High));
            return sameDir && overlap;
        }

        /// <summary>
        /// Checks start, start+2, … up to end. Because the comparison is strict, ties keep the
        /// earlier index, and start itself is returned when nothing beats it.
        /// </summary>
        internal static int Extreme(List<Bi> nodes, int start, int end, int dir)
        {
            int best = start;
            for (int k = start + 2; k <= end; k += 2)
            {
                bool better = dir > 0 ? nodes[k].EndPrice > nodes[best].EndPrice : nodes[k].EndPrice < nodes[best].EndPrice;
                if (better) best = k;
            }
            return best;
        }

        /// <summary>
        /// A copy of a stroke's range, so that merging never alters the Bi itself.
        /// </summary>
        private sealed class Element
        {
            public double High, Low;
            public Element(Bi b) { High = b.High; Low = b.Low; }
        }

        private static bool Contains(Element a, Element b)
        {
            // Bounds are inclusive, so equal ranges count as containing each other.
            return a.High >= b.High && a.Low <= b.Low || b.High >= a.High && b.Low <= a.Low;
        }

        private static void Merge(Element a, Element b, int dir)
        {
            // An upward merge keeps the higher high and the higher low; a downward merge keeps the
            // lower of both. For dir > 0, [10,20] merged with [12,18] gives [12,20].
            a.High = dir > 0 ? Math.Max(a.High, b.High) : Math.Min(a.High, b.High);
            a.Low = dir > 0 ? Math.Max(a.Low, b.Low) : Math.Min(a.Low, b.Low);
        }

        /// <summary>
        /// Walks the opposite-direction strokes start+1, start+3, … before turn and merges each one
        /// contained in the previous element. It returns the element just before the turn, or null
        /// when turn ≤ start + 1.
        /// </summary>
        private static Element Left(List<Bi> nodes, int start, int turn, int dir)
        {
            Element left = null;
            for (int k = start + 1; k < turn; k += 2)
            {
                Element e = new Element(nodes[k]);
                if (left != null && Contains(left, e)) Merge(left, e, dir);
                else left = e;
            }
            return left;
        }

        internal static bool ValidRange(List<Bi> nodes, int start, int end, int dir)
        {
            // 区间内不允许出现超出起终点的高点 / 低点
            double lo = dir > 0 ? nodes[start].StartPrice : nodes[end].EndPrice;
            // For dir > 0 the band runs from the start stroke's StartPrice up to the end stroke's
            // EndPrice. A band that does not move in dir is rejected.
            double hi = dir > 0 ? nodes[end].EndPrice : nodes[start].StartPrice;
            if (hi <= lo) return false;
            for (int k = start; k <= end; k++)
                if (nodes[k].Low < lo || nodes[k].High > hi) return false;
            return true;
        }

        /// <summary>
        /// Uses the whole list, with the gap check on and the earliest turn at start + 2.
        /// </summary>
        internal static End Find(List<Bi> nodes, int start)
        {
            return Find(nodes, start, nodes.Count - 1, true);
        }

        private static End Find(List<Bi> nodes, int start, int limit, bool checkGap)
        {
            return Find(nodes, start, limit, checkGap, start + 2);
        }

        /// <summary>
        /// At least five strokes are required. A candidate turn needs a valid range from start, a
        /// new overlapping three-stroke start right after it, and a first right element that breaks
        /// past the left element (a higher high for dir &gt; 0).
        /// </summary>
        private static End Find(List<Bi> nodes, int start, int limit, bool checkGap, int earliestTurn)
        {
            if (start + 4 > limit || !Starts(nodes, start)) return null;
            int dir = nodes[start].Dir;
            for (int turn = earliestTurn; turn + 3 <= limit; turn += 2)
            {
                if (!ValidRange(nodes, start, turn, dir) || !Starts(nodes, turn + 1)) continue;
                Element left = Left(nodes, start, turn, dir);
                Element right = new Element(nodes[turn + 1]);
                if (left == null || (dir > 0 ? right.High <= left.High : right.Low >= left.Low)) continue;
                double oppositeExtreme = nodes[turn].EndPrice;
                // A gap means the first right element does not overlap the left element at all.
                bool hasGap = dir > 0 ? right.Low > left.High : right.High < left.Low;
                double rightExtreme = nodes[turn + 1].EndPrice;
                // Later elements must not revisit the turn's price. Contained ones are merged into
                // right. A valid element must step further in the opposite direction, below
                // rightExtreme for dir > 0; otherwise this turn is abandoned.
                for (int j = turn + 3; j <= limit; j += 2)
                {
                    Element candidate = new Element(nodes[j]);
                    bool rightReachesOpposite = dir > 0 ? candidate.High >= oppositeExtreme : candidate.Low <= oppositeExtreme;
                    if (rightReachesOpposite) break;
                    if (Contains(right, candidate)) { Merge(right, candidate, dir); rightExtreme = nodes[j].EndPrice; continue; }
                    bool valid = dir > 0
                        ? candidate.High < right.High && candidate.Low < right.Low && candidate.Low < rightExtreme
                        : candidate.Low > right.Low && candidate.High > right.High && candidate.High > rightExtreme;
                    if (!valid) break;
                    if (!hasGap || !checkGap)
                    {
                        // Without a gap, the opposite move must reach its extreme at least three
                        // strokes after turn + 1 and stay within a valid range.
                        int oppositeEnd = Extreme(nodes, turn + 1, j, -dir);
                        if (oppositeEnd >= turn + 3 && ValidRange(nodes, turn + 1, oppositeEnd, -dir))
                            return new End { At = turn, Evidence = j };
                    }
                    else
                    {
                        int bindLimit = limit;
                        // Checks every stroke, not only every other one. The nested search may
                        // only run up to the stroke before price first returns to the turn's
                        // extreme.
                        for (int k = turn + 2; k <= limit; k++)
                        {
                            if (dir > 0 ? nodes[k].High >= oppositeExtreme : nodes[k].Low <= oppositeExtreme)
                            {
                                bindLimit = k - 1;
                                break;
                            }
                        }
                        // checkGap is false here, so the nested search cannot recurse again for
                        // gaps.
                        End gap = Find(nodes, turn + 1, bindLimit, false);
                        if (gap == null) break;
                        // Evidence takes whichever confirmation reached further right.
                        return new End { At = turn, Evidence = Math.Max(j, gap.Evidence) };
                    }
                }
            }
            return null;
        }
    }

    internal static class WickGeometry
    {
        internal struct Point
        {
            internal int Index;
            internal double Price;
            internal Point(int index, double price) { Index = index; Price = price; }
        }

        /// <summary>
        /// The index range is clamped to the bars. best is replaced only on strict improvement, so
        /// the passed point wins ties and comes back unchanged when the range is empty.
        /// </summary>
        internal static Point Extreme(ChanResult r, int first, int last, bool high, Point best)
        {
            for (int i = Math.Max(0, first); i <= Math.Min(last, r.Bars.Count - 1); i++)
            {
                double value = high ? r.Bars[i].High : r.Bars[i].Low;
                if (high ? value > best.Price : value < best.Price) best = new Point(i, value);
            }
            return best;
        }

        /// <summary>
        /// Searches from the source start of the MBars entry before the fractal's MIndex to the
        /// source end of the entry after it, starting from the fractal's own point. An out-of-range
        /// fx or neighbour returns fallback.
        /// </summary>
        internal static Point Fractal(ChanResult r, int fx, Point fallback)
        {
            if (fx < 0 || fx >= r.Fxs.Count) return fallback;
            FenXing f = r.Fxs[fx];
            if (f.MIndex < 1 || f.MIndex + 1 >= r.MBars.Count) return fallback;
            return Extreme(r, r.MBars[f.MIndex - 1].SrcStart, r.MBars[f.MIndex + 1].SrcEnd, f.Type == FxType.Top, new Point(f.SrcIndex, f.Price));
        }

        internal static void AlignStrokes(ChanResult r)
        {
            // Caching by fractal index gives two strokes that share a fractal the same aligned
            // point.
            Dictionary<int, Point> fxs = new Dictionary<int, Point>();
            foreach (Bi bi in r.Bis)
            {
                Point s, e;
                if (!fxs.TryGetValue(bi.StartFx, out s)) fxs[bi.StartFx] = s = Fractal(r, bi.StartFx, new Point(bi.SrcStart, bi.StartPrice));
                if (!fxs.TryGetValue(bi.EndFx, out e)) fxs[bi.EndFx] = e = Fractal(r, bi.EndFx, new Point(bi.SrcEnd, bi.EndPrice));
                bi.SrcStart = s.Index; bi.StartPrice = s.Price; bi.StartTime = r.Bars[s.Index].Time;
                bi.SrcEnd = e.Index; bi.EndPrice = e.Price; bi.EndTime = r.Bars[e.Index].Time;
            }
            AlignLive(r, r.Bis);
        }

        /// <summary>
        /// For each unfinished stroke, searches from its end to the next stroke's start, or to the
        /// last bar, for the furthest price in its direction. Finished strokes keep their live
        /// fields untouched.
        /// </summary>
        internal static void AlignLive(ChanResult r, List<Bi> nodes)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                Bi bi = nodes[i];
                if (bi.Finished) continue;
                int right = i + 1 < nodes.Count ? nodes[i + 1].SrcStart : r.Bars.Count - 1;
                Point p = Extreme(r, bi.SrcEnd, right, bi.Dir > 0, new Point(bi.SrcEnd, bi.EndPrice));
                bi.LivePrice = p.Price; bi.LiveSrcIndex = p.Index; bi.LiveTime = r.Bars[p.Index].Time; bi.HasLive = true;
            }
        }
    }
}

namespace ChanAlert.Legacy2551
{
public class ChanConfig
{
    public bool Buy1RequireTrend = false;
    public int MinFxGap = 4;
    public double DivRatio = 0.95;
    public int MacdFast = 12, MacdSlow = 26, MacdSignal = 9;
    public int Buy1MinGapBi = 2;
}

public class ChanResult
{
    public string Code = "", PeriodName = "";
    public List<MBar> MBars = new List<MBar>();
    public List<FenXing> Fxs = new List<FenXing>();
    public List<Bi> Bis = new List<Bi>();
    public List<ZhongShu> Zss = new List<ZhongShu>();
    public List<Signal> Signals = new List<Signal>();
    /// <summary>
    /// Empty arrays rather than null, so readers can index by Length without null checks.
    /// </summary>
    public double[] Dif = new double[0], Dea = new double[0], Macd = new double[0];
    public List<Bar> Bars = new List<Bar>();

    /// <summary>
    /// Segments reuse the Bi type.
    /// </summary>
    public List<Bi> Duans = new List<Bi>();
    public List<ZhongShu> DuanZss = new List<ZhongShu>();
    public List<Signal> DuanSignals = new List<Signal>();

    public Bi LastDuan() { return Duans.Count == 0 ? null : Duans[Duans.Count - 1]; }
    public ZhongShu LastDuanZhongShu() { return DuanZss.Count == 0 ? null : DuanZss[DuanZss.Count - 1]; }
    public Signal LastDuanSignal() { return DuanSignals.Count == 0 ? null : DuanSignals[DuanSignals.Count - 1]; }

    public static Bi PrevSameDir(List<Bi> list, Bi cur)
    {
        if (list == null || cur == null || list.Count == 0) return null;
        // When cur is absent, the search behaves as if cur were the last item.
        int pos = list.IndexOf(cur);
        if (pos < 0) pos = list.Count - 1;
        for (int i = pos - 1; i >= 0; i--) if (list[i].Dir == cur.Dir) return list[i];
        return null;
    }

    public static double PowerRatio(List<Bi> list, Bi cur)
    {
        Bi prev = PrevSameDir(list, cur);
        // Returns -1 when there is no earlier same-direction item or its area is near zero. Areas
        // 3 and 4 give 0.75.
        if (prev == null || prev.MacdArea <= 1e-9) return -1;
        return cur.MacdArea / prev.MacdArea;
    }

    /// <summary>
    /// 两段 K 线数量级是否可比：较长段 k线数 ≤ 较短段 k线数的 3 倍。
    /// 返回 true 表示可比。
    /// </summary>
    public static bool PowerComparable(Bi cur, Bi prev)
    {
        if (cur == null || prev == null) return false;
        // Bar counts are inclusive: counts of 10 and 31 fail because 31 > 30.
        int curK = cur.SrcEnd - cur.SrcStart + 1;
        int prevK = prev.SrcEnd - prev.SrcStart + 1;
        if (curK <= 0 || prevK <= 0) return false;
        int hi = curK > prevK ? curK : prevK;
        int lo = curK < prevK ? curK : prevK;
        return hi <= lo * 3;
    }

    /// <summary>判定 PowerRatio 是否在 (0.05, 20) 的合理范围内。</summary>
    public static bool PowerRatioSane(double ratio)
    {
        return ratio > 0.05 && ratio < 20.0;
    }

    /// <summary>背驰门限判断用：只接受 (0, 20) 内的比值，
    /// 拦截 &lt;=0 的无效状态（无前笔等）和 &gt;=20 的无意义外推。</summary>
    public static bool PowerRatioForDivergence(double ratio)
    {
        return ratio > 0 && ratio < 20.0;
    }

    /// <remarks>
    /// 判定中枢对当前价格是否仍有参考意义：
    ///   - 价格在中枢内 → 有效
    ///   - 价格偏离 ZG 之上或 ZD 之下超过 30% → 老中枢，无效
    /// 中枢为空或价格/中枢无效时返回 false。
    /// </remarks>
    public static bool ZsStillRelevant(ZhongShu z, double price)
    {
        // With ZG = 10, a price of 12.5 is 25% above and still relevant; 14 is 40% above and is
        // not.
        if (z == null || z.ZG <= 0 || z.ZD <= 0 || price <= 0) return false;
        if (price > z.ZG)
            return (price / z.ZG - 1.0) <= 0.30;
        if (price < z.ZD)
            return (1.0 - price / z.ZD) <= 0.30;
        return true;  // 价格在中枢内
    }

    /// <summary>which: 0=线段+笔；1=仅笔；2=仅线段。</summary>
    public List<Signal> AllSignals(int which)
    {
        List<Signal> o = new List<Signal>();
        // Any which other than 1 or 2 includes both lists; the result is ordered by Time.
        for (int i = 0; i < Signals.Count; i++) if (which != 2) o.Add(Signals[i]);
        for (int i = 0; i < DuanSignals.Count; i++) if (which != 1) o.Add(DuanSignals[i]);
        o.Sort(delegate(Signal x, Signal y) { return x.Time.CompareTo(y.Time); });
        return o;
    }

    public Signal LastSignal() { return Signals.Count == 0 ? null : Signals[Signals.Count - 1]; }
    public ZhongShu LastZhongShu() { return Zss.Count == 0 ? null : Zss[Zss.Count - 1]; }

    public bool IsFresh(Signal s, int dailyWithinBars)
    {
        double days = AgeDays(s);
        return days <= FreshDays(dailyWithinBars);
    }

    public double AgeDays(Signal s)
    {
        // 9999 means the signal precedes every bar. The anchor is the earlier of the last bar and
        // now, and negative ages are clamped to zero.
        int idx = IndexOfBar(s.Time);
        if (idx < 0) return 9999;
        DateTime latest = Bars[Bars.Count - 1].Time, now = DateTime.Now;
        DateTime anchor = latest < now ? latest : now;
        double days = (anchor - Bars[idx].Time).TotalDays;
        return days < 0 ? 0 : days;
    }

    private double FreshDays(int dailyWithinBars)
    {
        // Periods ending in 分 allow one day and 周线 allows 21. Other periods allow the bar count
        // times 1.45, so 5 bars allow 7.25 days, or 7 days when the count is not positive.
        if (PeriodName == null) return dailyWithinBars;
        if (PeriodName.EndsWith("分")) return 1.0;
        if (PeriodName == "周线") return 21.0;
        return dailyWithinBars > 0 ? (double)dailyWithinBars * 1.45 : 7.0; // cover weekends
    }

    public string SignalText(int withinBars)
    {
        List<string> parts = new List<string>();
        if (Signals.Count == 0 || Bars.Count == 0) return "";
        // Walks newest to oldest and stops at the first stale signal. Names are de-duplicated,
        // then reversed into chronological order.
        for (int i = Signals.Count - 1; i >= 0; i--)
        {
            if (!IsFresh(Signals[i], withinBars)) break;
            string k = Signal.KindName(Signals[i].Kind);
            if (parts.IndexOf(k) < 0) parts.Add(k);
        }
        parts.Reverse();
        return string.Join("+", parts.ToArray());
    }

    public int IndexOfBar(DateTime t)
    {
        // Returns the highest index whose time is at or before t, or -1 when t precedes every bar.
        for (int i = Bars.Count - 1; i >= 0; i--) if (Bars[i].Time <= t) return i;
        return -1;
    }
}
}
