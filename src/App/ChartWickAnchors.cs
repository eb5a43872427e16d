/*
 * Picks the bar index and price where a chart anchors stroke ends and signal markers, using the
 * most extreme bar high or low around each fractal. Under the unified wick model, Start and End
 * return the coordinates stored on the stroke. Otherwise they call Fractal, which starts from the
 * point WickGeometry.Fractal returns, widens the search to the bars covered by strokes touching
 * that fractal, and caches the result per fractal index. SignalPoint finds the stroke or segment
 * ending at the signal's time and price and reuses End.
 */
using System;
using System.Collections.Generic;
using ChanAlert.Core;

namespace ChanAlert.App
{
    internal sealed class ChartWickAnchors
    {
        internal struct Point
        {
            internal readonly int Index;
            internal readonly double Price;
            internal Point(int index, double price)
            {
                Index = index;
                Price = price;
            }
        }

        private readonly ChanResult result;
        private readonly bool enabled;
        /// <summary>
        /// Cache keyed only by fractal index. A hit is returned whatever fallback the caller
        /// passes, so the first successful call fixes the answer for that fractal.
        /// </summary>
        private readonly Dictionary<int, Point> points = new Dictionary<int, Point>();

        internal ChartWickAnchors(ChanResult value)
        {
            result = value;
            // The wick search runs only for the strict or legacy chart model and only when bars
            // exist; otherwise Fractal returns its fallback and End returns the plain stroke
            // point.
            enabled = value != null && (value.StrictChartModel ||
                value.Legacy2551Model) && value.Bars.Count > 0;
        }

        internal bool Enabled { get { return enabled; } }

        /// <summary>
        /// Seeded with fallback, so a bar replaces it only when strictly more extreme. Ties keep
        /// the earlier point, and an empty clamped range returns fallback unchanged. Example:
        /// fallback 10.0 and highs 9.8, 10.2, 10.2 give the first 10.2 bar.
        /// </summary>
        private Point Extreme(int first, int last, bool high, Point fallback)
        {
            Point best = fallback;
            first = Math.Max(0, first);
            last = Math.Min(result.Bars.Count - 1, last);
            for (int i = first; i <= last; i++)
            {
                double value = high ? result.Bars[i].High : result.Bars[i].Low;
                if (high ? value > best.Price : value < best.Price)
                    best = new Point(i, value);
            }
            return best;
        }

        internal Point Fractal(int fx, Point fallback)
        {
            if (!enabled || fx < 0 || fx >= result.Fxs.Count) return fallback;
            Point cached;
            if (points.TryGetValue(fx, out cached)) return cached;
            FenXing f = result.Fxs[fx];
            // The middle bar needs a neighbour on each side in MBars, so fractals at either end
            // keep the fallback and are not cached.
            if (f.MIndex < 1 || f.MIndex + 1 >= result.MBars.Count) return fallback;
            WickGeometry.Point whole = WickGeometry.Fractal(
                result, fx, new WickGeometry.Point(fallback.Index, fallback.Price));
            Point wick = new Point(whole.Index, whole.Price);
            // The window grows to the start bar of any stroke ending at this fractal and the end
            // bar of any stroke starting from it; times that match no bar are skipped.
            int start = wick.Index, end = wick.Index;
            foreach (Bi node in result.Bis)
            {
                if (node.EndFx == fx)
                {
                    int src = result.IndexOfBar(node.StartTime);
                    if (src >= 0) start = Math.Min(start, src);
                }
                if (node.StartFx == fx)
                {
                    int src = result.IndexOfBar(node.EndTime);
                    if (src >= 0) end = Math.Max(end, src);
                }
            }
            wick = Extreme(start, end, f.Type == FxType.Top, wick);
            points[fx] = wick;
            return wick;
        }

        internal Point Start(Bi node)
        {
            if (result.UnifiedWickModel)
                return new Point(node.SrcStart, node.StartPrice);
            int src = node.StartFx >= 0 && node.StartFx < result.Fxs.Count
                ? result.Fxs[node.StartFx].SrcIndex : node.SrcStart;
            return Fractal(node.StartFx, new Point(src, node.StartPrice));
        }

        internal Point End(Bi node)
        {
            if (result.UnifiedWickModel)
            {
                if (!node.Finished && node.HasLive)
                    return new Point(node.LiveSrcIndex, node.LivePrice);
                return new Point(node.SrcEnd, node.EndPrice);
            }

            int src = node.EndFx >= 0 && node.EndFx < result.Fxs.Count
                ? result.Fxs[node.EndFx].SrcIndex : node.SrcEnd;
            bool live = !node.Finished && node.HasLive;
            Point historical = new Point(src, node.EndPrice);
            Point liveP = live ? new Point(node.LiveSrcIndex >= 0
                ? node.LiveSrcIndex : src, node.LivePrice) : historical;
            if (!enabled) return liveP;

            Point end = Fractal(node.EndFx, new Point(src, node.EndPrice));
            if (!live) return end;
            // A live stroke spanning fewer than three units is extended to the most extreme bar
            // from the anchored end through the last bar, using highs when Dir is positive and
            // lows otherwise.
            if (node.BiSpan < 3)
                return Extreme(Math.Max(end.Index, node.SrcEnd),
                    result.Bars.Count - 1, node.Dir > 0, end);
            // A live point still equal to the historical end (same bar, price within 1e-9) adds
            // nothing, so the wick anchor is used instead.
            if (liveP.Index == src && Math.Abs(liveP.Price -
                node.EndPrice) < 1e-9) return end;
            return liveP;
        }

        internal Point SignalPoint(Signal signal)
        {
            if (signal.RecordedAt != DateTime.MinValue &&
                signal.AnchorTime != DateTime.MinValue)
                return new Point(result.Bars.FindIndex(delegate(Bar b)
                { return b.Time == signal.AnchorTime; }), signal.AnchorPrice);

            Point fallback = new Point(result.IndexOfBar(signal.Time),
                signal.Price);
            if (!enabled) return fallback;
            // Segment signals are matched against Duans and others against Bis. The first node
            // whose fixed or live end equals the signal's time and price within 1e-9 supplies the
            // anchor.
            foreach (Bi node in signal.IsDuan ? result.Duans : result.Bis)
            {
                bool fixedEnd = node.EndTime == signal.Time &&
                    Math.Abs(node.EndPrice - signal.Price) < 1e-9;
                bool liveEnd = !node.Finished && node.HasLive &&
                    node.LiveTime == signal.Time &&
                    Math.Abs(node.LivePrice - signal.Price) < 1e-9;
                if (fixedEnd || liveEnd)
                {
                    Point end = End(node);
                    // An anchor that lands on no bar, or on a bar later than the confirmation time,
                    // is rejected, and the plain signal position is used instead.
                    if (signal.ConfirmedAt != DateTime.MinValue &&
                        (end.Index < 0 || result.Bars[end.Index].Time > signal.ConfirmedAt))
                        return fallback;
                    return end;
                }
            }
            return fallback;
        }
    }
}
