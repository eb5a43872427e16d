/*
 * Holds the live state of one watched stock as public fields that other code fills in, and derives
 * the move from the open and the drawdown from the intraday high when they are read, returning 0
 * whenever the open or high is not positive.
 */
using System;

namespace ChanAlert.Data
{
    /// <summary>
    /// 监控一行：单只股票的实时状态（一行=一票，键=代码）。
    /// </summary>
    public class LiveRow
    {
        public string Code = "";
        public string Name = "";
        public WatchFrom From = WatchFrom.其它;

        public double Price, PreClose, ChangePct;
        public double Open, High, Low, Turnover, VolRatio, RiseSpeed, Bid1;
        public long TotalHand;
        public double Amount;
        public double MaxBuy, MaxSell, NetBuy;
        public int BigCount;
        public double BigSum;
        public int TickCount;
        public bool TickOk;
        public int PtMode;
        /// <summary>信号等级。</summary>
        public int SignalLevel;
        /// <summary>最后刷新时戳</summary>
        public DateTime At;
        /// <summary>tick 原始时戳</summary>
        public DateTime TickAt = DateTime.MinValue;

        public string Signal = "";	// 信号状态串
        public string Err = "";		// 拉取失败原因

        /// <summary>相对开盘涨跌%（衍生，零拉取）</summary>
        public double FromOpenPct { get { return Open > 0 ? (Price - Open) / Open * 100 : 0; } }
        /// <summary>相对盘中高点回撤%</summary>
        public double FromHighPct { get { return High > 0 ? (Price - High) / High * 100 : 0; } }

        /// <summary>
        /// Fixed two-decimal summary, e.g. Price 12.345 shows as 现12.35 (rounded), followed by the
        /// signal text.
        /// </summary>
        public override string ToString()
            => string.Format("{0} {1} 现{2:F2} 涨{3:F2}% 换手{4:F2}% {5}",
                Code, Name, Price, ChangePct, Turnover, Signal);
    }
}
