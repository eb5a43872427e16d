/*
 * Turns a Signal into chart text: a source name, a caption, and a description of the reference
 * price. Source and Reference give priority to the reverse-after-third-sell extension rule, then
 * to DLL-formula signals, then to the derived kinds. A DLL signal is recognised from the result's
 * SegmentDisplaySource together with a "DLL" prefix on Detail. Captions combine the level, a short
 * kind name, a candidate prefix or history suffix, and the area ratio.
 */
using System;
using ChanAlert.Core;

namespace ChanAlert.App
{
    internal static class ChartSignalPresentation
    {
        /// <summary>
        /// A signal counts as a candidate while it is provisional or still awaits structure
        /// confirmation.
        /// </summary>
        internal static bool Candidate(Signal signal) { return signal.IsProvisional || signal.RequiresStructureConfirmation; }
        internal static bool Derived(SignalKind kind)
        { return kind == SignalKind.LeiBuy2 || kind == SignalKind.LeiSell2 || kind == SignalKind.LeiBuy3 || kind == SignalKind.LeiSell3; }
        internal static bool Dll(ChanResult result, Signal signal)
        { return signal != null && result != null && result.SegmentDisplaySource == "DLL配套公式" && signal.Detail != null && signal.Detail.StartsWith("DLL", StringComparison.Ordinal); }
        internal static string Source(ChanResult result, Signal signal)
        {
            // This prefix check comes first, so an extension-rule signal is never reported as DLL
            // or derived.
            if (signal.Detail != null && signal.Detail.StartsWith("三卖后反转一买（扩展规则）：", StringComparison.Ordinal)) return "笔三卖后反转（扩展规则）";
            if (Dll(result, signal)) return "DLL段公式";
            if (Derived(signal.Kind)) return signal.IsDuan ? "段结构扩展" : "笔结构扩展";
            return signal.IsDuan ? "段结构规则" : "笔结构规则";
        }
        internal static string Caption(ChanResult result, Signal signal, bool historical)
        {
            string level = signal.IsDuan ? "段" : "笔";
            string name = ShortKind(signal.IsDuan, signal.Kind);
            string base_ = level + name;
            // Historical captions take HistorySuffix, which returns an empty string, and never get
            // the candidate prefix.
            if (historical) base_ += HistorySuffix(result, signal);
            else if (Candidate(signal)) base_ = "候选·" + base_;
            // A negative PowerRatio means there is no ratio. Example: 0.853 appends " 面积比85.3%".
            if (signal.PowerRatio >= 0) base_ += " 面积比" + (signal.PowerRatio * 100).ToString("F1") + "%";
            return base_;
        }
        internal static string ShortKind(bool segment, SignalKind kind)
        {
            // Only segment-level kinds get these short names. Stroke-level kinds and all other
            // kinds fall through to the divergence names or Signal.KindName.
            if (segment)
                switch (kind)
                {
                    case SignalKind.Buy1: return "1买"; case SignalKind.Sell1: return "1卖";
                    case SignalKind.Buy2: return "2买"; case SignalKind.Sell2: return "2卖";
                    case SignalKind.Buy3: return "3买"; case SignalKind.Sell3: return "3卖";
                    case SignalKind.LeiBuy2: return "类2买"; case SignalKind.LeiSell2: return "类2卖";
                    case SignalKind.LeiBuy3: return "类3买"; case SignalKind.LeiSell3: return "类3卖";
                }
            return kind == SignalKind.TopDiv ? "顶背离" : kind == SignalKind.BottomDiv ? "底背离" : Signal.KindName(kind);
        }
        internal static string HistorySuffix(ChanResult result, Signal signal) { return ""; }
        internal static string Reference(ChanResult result, Signal signal)
        {
            if (signal.Detail != null && signal.Detail.StartsWith("三卖后反转一买（扩展规则）：", StringComparison.Ordinal))
                return "前笔三卖 " + signal.ReferenceTime.ToString("yy-MM-dd HH:mm") + " " + signal.ReferencePrice.ToString("F3");
            string level = signal.IsDuan ? "段" : "笔";
            // A DLL signal with a positive reference price shows the date, omitted when
            // ReferenceTime is MinValue, and the price to three decimals. Otherwise it refers the
            // reader to the basis text.
            if (Dll(result, signal))
                return signal.ReferencePrice > 0 ? "DLL " + (signal.ReferenceTime == DateTime.MinValue ? "" : signal.ReferenceTime.ToString("yy-MM-dd") + " ") + "参照价" + signal.ReferencePrice.ToString("F3") : "DLL段公式，详见依据";
            // The pivot number is shown 1-based, so a ZsIndex of 0 displays as #1. Buys cite the
            // pivot's upper edge and sells its lower edge.
            if (signal.ZsIndex >= 0 && signal.ReferencePrice > 0)
                return level + "中枢#" + (signal.ZsIndex + 1) + " " + (signal.ReferenceTime == DateTime.MinValue ? "" : signal.ReferenceTime.ToString("yy-MM-dd") + " ") + (Signal.IsBuy(signal.Kind) ? "上沿" : "下沿") + signal.ReferencePrice.ToString("F3");
            // The fallback cites the previous low or high. Without a positive price, it names the
            // MACD area when a ratio exists, and otherwise points to the basis.
            return signal.ReferencePrice > 0 ? (signal.ReferenceTime == DateTime.MinValue ? "" : signal.ReferenceTime.ToString("yy-MM-dd") + " ") + (Signal.IsBuy(signal.Kind) ? "前低" : "前高") + signal.ReferencePrice.ToString("F3") : (signal.PowerRatio >= 0 ? "上一同向走势的MACD面积" : "见依据");
        }
    }
}
