/*
 * Reports newly appeared large A-share trades from the rows that TdxFundData.Trades returns, and
 * keeps daily buy and sell totals for each code. FetchNew and FetchNewNoTotals both run FetchCore,
 * whose state sits in dictionaries guarded by _sync. That state holds signature counts from the
 * previous scan for each key, plus totals and a trading date for each code. A trade counts as new
 * when its signature occurs more often than in the previous scan.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace ChanAlert.Data {
	/// <summary>
	/// 大单资金流用的成交明细来源。
	/// 从通达信(Tdx7709)拿逐笔成交,方向用逐笔里的买卖标志。
	///
	/// 只做 A 股 - 期货/外盘/港股没有主力/散户的分级口径,暂时不支持。
	/// </summary>
	public static class BigOrderFeed {
		// 逐笔大单:跨交易日隔离 + "累计买入/卖出" + 按"这一笔是否比上一轮多出现"判新增。
		// 每只票自己一份(用"代码|门槛|是否累计"做 key),避免同只票用不同门槛采样互判"新增"。
		private static readonly object _sync = new object();
		/// <summary>
		/// The key is code|minAmount|updateTotals; the value counts each trade signature seen in
		/// that key's last scan.
		/// </summary>
		private static readonly Dictionary<string, Dictionary<string, int>> _tdxSeen =
			new Dictionary<string, Dictionary<string, int>>();
		private static Dictionary<string, long> _dayBuy = new Dictionary<string, long>();
		private static Dictionary<string, long> _daySell = new Dictionary<string, long>();
		private static Dictionary<string, DateTime> _dayStamp = new Dictionary<string, DateTime>();

		public static bool Supports(string code) {
			MarketKind k = Instrument.KindOf(code);
			return k == MarketKind.AShare;
		}

		/// <summary>
		/// 清空这只票的当日累计、日期标记和已见成交记录。
		/// </summary>
		public static void ResetDay(string code) {
			lock (_sync) {
				foreach (string k in new List<string>(_tdxSeen.Keys))
					if (k.StartsWith(code + "|")) _tdxSeen.Remove(k);
				_dayBuy.Remove(code);
				_daySell.Remove(code);
				_dayStamp.Remove(code);
			}
		}

		public static void DayTotals(string code, out long buy, out long sell) {
			lock (_sync) {
				buy = _dayBuy.ContainsKey(code) ? _dayBuy[code] : 0;
				sell = _daySell.ContainsKey(code) ? _daySell[code] : 0;
			}
		}

		public static List<Tick> FetchNew(string code, long minAmount, out string err) {
			return FetchCore(code, minAmount, true, out err);
		}

		public static List<Tick> FetchNewNoTotals(string code, long minAmount, out string err) {
			return FetchCore(code, minAmount, false, out err);
		}

		private static List<Tick> FetchCore(string code, long minAmount, bool updateTotals, out string err) {
			err = "";
			List<Tick> newTicks = new List<Tick>();
			if (!Supports(code)) { err = "此品种暂无成交明细"; return newTicks; }

			List<Tdx7709.Tick> rows = TdxFundData.Trades(code, out err);
			if (rows == null) return newTicks;
			// 每只票、每个门槛、是否累计 各自一份 seen key
			string seenKey = code + "|" + minAmount + "|" + updateTotals;

			// The date comes from the first row; an empty list gives DateTime.MinValue, which also
			// counts as a new date and clears the code's state.
			DateTime curDate = rows.Count > 0 ? rows[0].Time.Date : DateTime.MinValue;

			lock (_sync) {
				// 跨交易日边界就清空这只票的日缓存,防止昨天的累计带到今天
				DateTime prevDate;
				if (!_dayStamp.TryGetValue(code, out prevDate) || prevDate != curDate) {
					foreach (string key in new List<string>(_tdxSeen.Keys)) {
						if (key.StartsWith(code + "|")) _tdxSeen.Remove(key);
					}
					_dayStamp[code] = curDate;
					_dayBuy[code] = 0;
					_daySell[code] = 0;
				}

				// 本轮采样: 这一笔比上一轮出现得多 -> 新增大单
				Dictionary<string, int> prevMap;
				// With no earlier map for this key, only trades within one minute of the last
				// row's time are reported, so a first scan does not replay the whole day.
				bool firstScan = !_tdxSeen.TryGetValue(seenKey, out prevMap);
				if (firstScan) prevMap = new Dictionary<string, int>();
				Dictionary<string, int> curMap = new Dictionary<string, int>();

				long sumBuy = 0, sumSell = 0;
				DateTime nowTime = rows.Count > 0 ? rows[rows.Count - 1].Time : curDate;
				long idx = 0;

				// idx counts every row, skipped ones included, so Seq is the 1-based position in
				// the day's list.
				foreach (Tdx7709.Tick r in rows) {
					idx++;
					// Flag 0 is a buy and 1 a sell; other flags are skipped. Example: price 10.5
					// and volume 200 give an amount of 10.5 × 200 × 100 = 210000.
					if (r.BuySell != 0 && r.BuySell != 1) continue;
					long amt = (long)Math.Round(r.Price * r.Volume * 100.0);
					if (amt < minAmount) continue;

					// Totals are recomputed from all qualifying rows on each scan, not added
					// across calls.
					if (r.BuySell == 0) sumBuy += amt; else sumSell += amt;

					// 这一笔的指纹: 时间|价格|量|号码|方向
					string sig = r.Time.Ticks + "|" + r.Price.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
					             + "|" + r.Volume + "|" + r.N2 + "|" + r.BuySell;

					// Identical trades share a signature, so counts are compared: two copies in
					// the last scan and three now report one new trade.
					int curCount;
					if (curMap.TryGetValue(sig, out curCount)) curCount++;
					else curCount = 1;
					curMap[sig] = curCount;

					int prevCount;
					prevMap.TryGetValue(sig, out prevCount);

					// 出现次数比上一轮多 → 这一笔是新来的;第一轮只报最近一分钟内的
					if (curCount > prevCount) {
						if (!firstScan || r.Time >= nowTime.AddMinutes(-1))
							newTicks.Add(new Tick {
								Seq = idx, Time = r.Time, Price = r.Price, Lots = (int)r.Volume,
								Amount = amt, IsBuy = r.BuySell == 0
							});
					}
				}

				// 每轮覆写当前 seen;跨交易日已经在入口段处理
				_tdxSeen[seenKey] = curMap;

				// Only FetchNew writes the totals; FetchNewNoTotals still keeps its own seen map
				// under a separate key.
				if (updateTotals) {
					_dayBuy[code] = sumBuy;
					_daySell[code] = sumSell;
				}
			}

			return newTicks;
		}

		// 金额显示: 亿 / 万 / 元
		public static string Money(long v) {
			// 123456789 gives 1.23亿 and 56789 gives 6万; below 1e4 the value is shown in whole
			// yuan, and the sign is kept.
			double a = Math.Abs(v);
			string sign = v < 0 ? "-" : "";
			if (a >= 1e8) return sign + (a / 1e8).ToString("F2") + "亿";
			if (a >= 1e4) return sign + (a / 1e4).ToString("F0") + "万";
			return sign + a.ToString("F0");
		}
	}
}
