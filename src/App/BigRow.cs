/*
 * Holds one large order as plain public fields (time, buy side, amount, price, lots, code and
 * name), with no behaviour.
 */
using System;

namespace ChanAlert.App
{
    /// <summary>大单一行（一笔单子，不是聚合值）。仅数据桩，无任何 UI / 行情调用。</summary>
    public class BigRow
    {
        public DateTime Time = default(DateTime);
        public bool IsBuy;
        public long Amount;
        public double Price;
        public int Lots;
        public String Code = "";
        public String Name = "";
    }
}
