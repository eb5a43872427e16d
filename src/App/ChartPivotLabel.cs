/*
 * Builds chart labels that mark stroke or segment turning points as reference buy and sell points,
 * not as formal signals. Build walks the result's Bis or Duans. It anchors the first item's start
 * and every item's end through ChartWickAnchors. It skips any point already occupied by a
 * displayed buy or sell signal of the same level and direction (main-build kinds excluded) and any
 * point already labelled. Text and Reason render the label and its explanation from the flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ChanAlert.Core;

namespace ChanAlert.App
{
    internal sealed class ChartPivotLabel
    {
        internal int BarIndex;
        internal DateTime Time;
        internal double Price;
        internal bool Segment;
        internal bool Buy;
        internal bool Candidate;
        internal bool LeftEdge;
        internal string Text { get { return (Candidate ? "候选·" : "") + (Segment ? "段" : "笔") + (Buy ? "底买点" : "顶卖点"); } }
        internal string Reason
        {
            get
            {
                return (Segment ? "线段" : "笔") + "的" + (Buy ? "底部" : "顶部") + "结构参考，未满足已显示的1/2/3类信号条件。"
                    + (Candidate ? "当前端点尚未确认，可能随行情移动。" : LeftEdge ? "这是当前数据内的结构起点，前方结构资料不足。" : "端点经后续结构确认后标在原拐点，不代表拐点当天已能识别。") + "不作为正式1/2/3类买卖点推送。";
            }
        }
        /// <summary>
        /// Identifies a point by bar index, price and direction. The round-trip "R" format with
        /// invariant culture keeps distinct doubles distinct regardless of locale.
        /// </summary>
        private static string Key(int index, double price, bool buy)
        { return index + "|" + price.ToString("R", CultureInfo.InvariantCulture) + "|" + buy; }
        internal static List<ChartPivotLabel> ForDisplay(ChanResult result, bool segment, bool enabled)
        {
            if (!enabled || result == null) return new List<ChartPivotLabel>();
            return Build(result, segment, SegmentSignalLabel.ForDisplay(result, segment, true, true));
        }
        internal static List<ChartPivotLabel> Build(ChanResult result, bool segment, IList<SegmentSignalLabel> displayed)
        {
            List<ChartPivotLabel> output = new List<ChartPivotLabel>();
            // Returns no labels unless the result uses the unified wick model and has bars.
            if (result == null || !result.UnifiedWickModel || result.Bars.Count == 0) return output;
            ChartWickAnchors anchors = new ChartWickAnchors(result);
            HashSet<string> covered = new HashSet<string>();
            if (displayed != null)
                foreach (SegmentSignalLabel label in displayed)
                {
                    Signal signal = label.Value;
                    if (signal == null || signal.IsDuan != segment || Signal.IsMainBuild(signal.Kind) || (!Signal.IsBuy(signal.Kind) && !Signal.IsSell(signal.Kind))) continue;
                    ChartWickAnchors.Point anchor = anchors.SignalPoint(signal);
                    // A negative anchor index means no anchor point, so nothing is reserved.
                    if (anchor.Index >= 0) covered.Add(Key(anchor.Index, anchor.Price, Signal.IsBuy(signal.Kind)));
                }
            Action<ChartWickAnchors.Point, bool, bool, bool> add = delegate(ChartWickAnchors.Point p, bool buy, bool candidate, bool left)
            {
                // covered.Add returns false for a key already present, so each point gets at most
                // one label and none sits on top of a displayed signal.
                if (p.Index < 0 || p.Index >= result.Bars.Count || double.IsNaN(p.Price) || double.IsInfinity(p.Price) || !covered.Add(Key(p.Index, p.Price, buy))) return;
                output.Add(new ChartPivotLabel { BarIndex = p.Index, Time = result.Bars[p.Index].Time, Price = p.Price, Buy = buy, Candidate = candidate, Segment = segment, LeftEdge = left });
            };
            List<Bi> items = segment ? result.Duans : result.Bis;
            for (int i = 0; i < items.Count; i++)
            {
                Bi stroke = items[i];
                // Only the first item contributes its start, flagged as the left edge. A stroke's
                // start is a buy when it rises (Dir > 0), and its end is a buy when it falls.
                // Example: an up stroke followed by a down stroke gives a buy at the first start,
                // a sell at the first end and a buy at the second end. Unfinished items give
                // candidate labels.
                if (i == 0) add(anchors.Start(stroke), stroke.Dir > 0, !stroke.Finished, true);
                add(anchors.End(stroke), stroke.Dir < 0, !stroke.Finished, false);
            }
            return output;
        }
    }
}
