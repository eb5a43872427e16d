/*
 * Holds one large trade as BigOrderFeed builds it: row position, time, price, lots, amount and
 * side.
 */
using System;

namespace ChanAlert.Data {
	/// <summary>一笔(大单)成交</summary>
	public class Tick {
		public long Seq;          // 在当日成交明细里的序号
		public DateTime Time;
		public double Price;
		public int Lots;          // 手数
		public long Amount;       // 成交额(元)
		public bool IsBuy;
		public bool IsNeutral;
	}
}
