using System.Collections.Generic;
using ChanAlert.Core;

namespace ChanAlert.App
{
    /// <summary>
    /// 图上要画的一个买卖点标签（笔级或段级）：当前算出的信号 + 信号记录里已不在当前结果中的历史信号（空心画）。
    /// </summary>
    internal sealed class SegmentSignalLabel
    {
        internal Signal Value;
        internal string Text = "";
        internal bool FromHistory;

        /// <summary>
        /// segment=false 取笔级，true 取段级；numbered 要 1/2/3 买卖点及背驰，derived 要类2/类3。
        /// 同一信号（按 ChanSignalTimeline.Identity）只出一次，当前结果优先于历史。
        /// </summary>
        internal static List<SegmentSignalLabel> ForDisplay(ChanResult r, bool segment, bool numbered, bool derived)
        {
            var output = new List<SegmentSignalLabel>();
            if (r == null) return output;
            var seen = new HashSet<string>();
            if (numbered)
                foreach (Signal s in r.ChartSignals(segment))
                    if (!ChartSignalPresentation.Derived(s.Kind)) Add(output, seen, r, s, false);
            if (derived)
            {
                List<Signal> lei = segment ? r.LeiDuanSignals : r.LeiBiSignals;
                if (lei != null)
                    foreach (Signal s in lei) Add(output, seen, r, s, false);
            }
            if (r.SignalHistory != null)
                foreach (Signal s in r.SignalHistory)
                {
                    if (s.IsDuan != segment) continue;
                    if (ChartSignalPresentation.Derived(s.Kind) ? !derived : !numbered) continue;
                    Add(output, seen, r, s, true);
                }
            return output;
        }

        static void Add(List<SegmentSignalLabel> output, HashSet<string> seen, ChanResult r, Signal s, bool history)
        {
            if (s == null || Signal.IsMainBuild(s.Kind) || !seen.Add(ChanSignalTimeline.Identity(s))) return;
            output.Add(new SegmentSignalLabel { Value = s, FromHistory = history, Text = ChartSignalPresentation.Caption(r, s, history) });
        }
    }
}
