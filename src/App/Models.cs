/*
 * Plain data holders: TapeRow is one alert line, and StockState is one watched stock's quote plus
 * per-period analysis results, bars and fetch times.
 */
using System;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    // 单条提示记录
    public class TapeRow
    {
        /// <summary>
        /// When the row was recorded, which is separate from the chart time in SignalTime.
        /// </summary>
        public DateTime ArrivedAt;
        public Period P;
        public SignalKind Kind;
        public DateTime SignalTime;     // K线（图表）时间
        public DateTime PivotTime;
        public double Price;
        public bool Resonance;
        public int ResonanceCount;
        /// <summary>
        /// Suspicious rows are left out of the mobile signal list.
        /// </summary>
        public bool Suspicious;
        public bool Confirmed;
        public bool IsDuan;

        /// <summary>
        /// Worked out from Kind on every read, so it always matches the signal kind.
        /// </summary>
        public string Direction { get { return Signal.DirectionName(Kind); } }

        public string Code = "", Name = "", Period = "", Detail = "";
    }

    // 每只股票在当前周期的状态
    public class StockState
    {
        public WatchItem Item;
        public Quote Quote;
        public Dictionary<Period, ChanResult> Results = new Dictionary<Period, ChanResult>();
        public Dictionary<Period, List<Bar>> LayerBars = new Dictionary<Period, List<Bar>>();
        public Dictionary<Period, DateTime> LastFetch = new Dictionary<Period, DateTime>();
        public HashSet<string> FirstPassDone = new HashSet<string>();
        public string LastError = "";
    }
}
