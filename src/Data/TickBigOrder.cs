/*
 * Summarises one stock's tick-by-tick trades into buy and sell money totals and big-order
 * counters, then classifies the result against fixed single-trade and repeat-count thresholds.
 * StatMain and StatMainWindow load the day's ticks through TdxFundData.Trades. They pass StatTicks
 * the whole list, the newest count ticks, or those inside a minute window, and StatTicks fills a
 * BigOrderStat. MatchPtMode maps the counters to a mode number, while Brief and ToString format
 * the totals in units of 10,000 yuan. Failures come back as a BigOrderStat with Err set rather
 * than as null.
 */
using System;
using System.Collections.Generic;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 某只票最近逐笔的大单统计（金额口径）。
    /// </summary>
    public class BigOrderStat
    {
        public string Code = "";
        public int TickCount;                  // 统计的笔数
        public double MaxBuyAmount;            // 最大买盘金额（元）
        public double MaxSellAmount;           // 最大卖盘金额
        /// <summary>
        /// The Big* counters are cumulative: one buy of 25 million increments all seven, while one
        /// of 5 million increments only Big5Count, Big4_5Count and Mid1Count.
        /// </summary>
        public int Big8Count;                  // ≥800 万买盘笔数
        public int Big20Count;                 // ≥2000 万买盘笔数
        public int Big16Count;                 // ≥1600 万买盘笔数
        public int Big6_5Count;                // ≥650 万买盘笔数
        public int Big5Count;                  // ≥500 万买盘笔数
        public int Big4_5Count;                // ≥450 万买盘笔数
        public int Mid1Count;                  // ≥100 万买盘笔数
        public double BuySum;                  // 总买盘金额
        public double SellSum;                 // 总卖盘金额
        // 大单口径的主买/主卖（逐笔金额 ≥ MainThreshold 才计入）
        public double MainBuySum;              // 大单买盘总额
        public double MainSellSum;             // 大单卖盘总额
        public int MainBuyCount;               // 大单买盘笔数
        public int MainSellCount;              // 大单卖盘笔数
        public double MainThreshold;           // 大单阈值（0 = 不算大单口径）
        /// <summary>
        /// Set only when StatMain used the newest count ticks instead of the whole list.
        /// </summary>
        public bool Truncated;                 // 是否截断（实际只看了最新 N 笔）
        public double LastPrice;               // 最后一笔成交价
        /// <summary>
        /// MinValue means no qualifying tick has been seen yet; StatTicks replaces it on the first
        /// tick that passes its filters.
        /// </summary>
        public DateTime FirstTime = DateTime.MinValue;
        public DateTime LastTime = DateTime.MinValue;
        public string Err = "";

        /// <summary>净主买/净主卖额（元）。</summary>
        public double NetBuy { get { return BuySum - SellSum; } }
        public double MainNetBuy { get { return MainBuySum - MainSellSum; } }
        /// <summary>买盘占比（0~1）：买盘 / (买盘 + 卖盘)，用于直观判断主力站买方还是卖方。</summary>
        public double BuyRatio
        {
            get
            {
                // Returns 0 when nothing was bought or sold; e.g. 3 million bought and 1 million
                // sold gives 0.75.
                double t = BuySum + SellSum;
                return t <= 0 ? 0 : BuySum / t;
            }
        }

        public override string ToString()
        {
            // Amounts are shown in units of 10,000 (万) with no decimals.
            if (Err.Length > 0) return Code + " 失败: " + Err;
            return string.Format("{0}  {1} 笔  最大主买 {2:F0} 万  净主买 {3:F0} 万  主买占比 {4:P0}",
                Code, TickCount, MaxBuyAmount / 10000.0, NetBuy / 10000.0, BuyRatio);
        }
    }

    /// <summary>逐笔大单实用程序。逐笔取自 TdxFundData.Trades。</summary>
    public static class TickBigOrder
    {
        /// <summary>单笔 2000 万元。</summary>
        public const double PT_MODE_SPAN_BIG = 20000000.0;
        /// <summary>单笔 800 万元（涨停价附近）。</summary>
        public const double PT_MODE_LIMIT_UP_BIG = 8000000.0;
        /// <summary>
        /// These constants, with the two documented above, are the thresholds MatchPtMode tests in
        /// order: amount cut-offs for modes 4 to 7, and the counts of qualifying buys that modes 5
        /// to 7 require.
        /// </summary>
        public const double PT_MODE_SPAN2_BIG = 16000000.0;
        public const double PT_MODE_SPAN5_BIG = 6500000.0;
        public const int PT_MODE_SPAN5_COUNT = 3;
        public const double PT_MODE_SPAN6_BIG = 5000000.0;
        public const int PT_MODE_SPAN6_COUNT = 6;
        public const double PT_MODE_SPAN7_BIG = 4500000.0;
        public const double PT_MODE_SPAN7_MID = 1000000.0;
        public const int PT_MODE_SPAN7_BIG_COUNT = 5;
        public const int PT_MODE_SPAN7_MID_COUNT = 15;

        private static string FullCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            // A code of exactly eight characters is returned as is; any other length gets a prefix
            // chosen by Tdx7709.MarketOf: 1 → sh, 2 → bj, anything else → sz.
            if (code.Length == 8) return code;      // 已带前缀
            switch (Tdx7709.MarketOf(code))
            {
                case 1: return "sh" + code;
                case 2: return "bj" + code;
                default: return "sz" + code;
            }
        }
        /// <summary>
        /// 流通市值 → 大单阈值：
        ///   市值 = 流通股 × 现价 ÷ 1e8（亿），阈值：&lt;50 ⇒ 50万，&lt;100 ⇒ 100万，&lt;300 ⇒ 200万，
        ///   &lt;1000 ⇒ 500万，≥1000 ⇒ 1000万。
        /// 无法取得市值时默认 100 万。
        /// </summary>
        public static double MainThresholdForCap(double floatShares, double price)
        {
            // Float cap in units of 100 million: 200 million float shares at 20 give 40, below 50,
            // so the threshold is 500,000. Missing shares or price yield cap 0 and the 1,000,000
            // default.
            double cap = floatShares > 0 && price > 0 ? floatShares * price / 1.0e8 : 0;  // 亿元
            if (cap <= 0) return PT_MODE_SPAN7_MID;
            if (cap < 50) return 500000;
            if (cap < 100) return 1000000;
            if (cap < 300) return 2000000;
            if (cap < 1000) return 5000000;
            return 10000000;
        }

        public static BigOrderStat Stat(string pure6, double priceFloor, int count)
        {
            return StatMain(pure6, priceFloor, count, 0);
        }
        /// <summary>
        /// 主买/主卖额单独用 mainThreshold 过滤（建议按市值取阈值）；
        /// mainThreshold ≤ 0 时不计大单口径。逐笔总额统计不受影响。
        /// </summary>
        public static BigOrderStat StatMain(string pure6, double priceFloor, int count, double mainThreshold)
        {
            // count matters only when mainThreshold ≤ 0: then the newest count ticks are used
            // (1000 if count ≤ 0) and Truncated is set, e.g. 1500 ticks with count 1000 keep
            // indexes 500–1499. With a positive threshold the whole day is always used.
            if (count <= 0) count = 1000;
            string err;
            string code = FullCode(pure6);
            List<Tdx7709.Tick> trades = TdxFundData.Trades(code, out err);
            if (trades == null || trades.Count == 0)
                return new BigOrderStat { Code = pure6, MainThreshold = Math.Max(0, mainThreshold), Err = (err == null ? "无逐笔" : err) };
            if (mainThreshold <= 0 && trades.Count > count)
            {
                // 不算大单口径时只看最近 N 笔。
                return StatTicks(pure6, trades.GetRange(trades.Count - count, count), priceFloor, mainThreshold, true);
            }
            // 统计用全天逐笔。
            return StatTicks(pure6, trades, priceFloor, mainThreshold, false);
        }

        /// <summary>
        /// 只统计 [startMinute, endMinute]（当日分钟数 0..1439）时段内的逐笔，再算主买。
        /// </summary>
        public static BigOrderStat StatMainWindow(string pure6, int startMinute, int endMinute, int count, double mainThreshold)
        {
            string err;
            string code = FullCode(pure6);
            List<Tdx7709.Tick> trades = TdxFundData.Trades(code, out err);
            if (trades == null || trades.Count == 0)
                return new BigOrderStat { Code = pure6 == null ? "" : pure6, MainThreshold = Math.Max(0, mainThreshold),
                    Err = string.IsNullOrEmpty(err) ? "无逐笔" : err };
            List<Tdx7709.Tick> window = new List<Tdx7709.Tick>();
            for (int i = 0; i < trades.Count; i++)
            {
                Tdx7709.Tick k = trades[i];
                int minute = k.Time.Hour * 60 + k.Time.Minute;
                // Both ends are inclusive minutes since midnight, so 870–900 keeps 14:30:00
                // through 15:00:59; no price floor is applied.
                if (minute >= startMinute && minute <= endMinute) window.Add(k);
            }
            if (window.Count == 0)
                return new BigOrderStat { Code = pure6 == null ? "" : pure6, MainThreshold = Math.Max(0, mainThreshold),
                    Err = "指定尾盘时段无逐笔" };
            return StatTicks(pure6, window, 0, mainThreshold, false);
        }

        /// <summary>
        /// 按逐笔统计：
        ///   · BS=0 计入买盘、BS=1 计入卖盘；BS=2 只更新首末时间与最后价，不计笔数与金额。
        ///   · mainThreshold &gt; 0 时顺带累计大单买卖总额/笔数。
        /// </summary>
        internal static BigOrderStat StatTicks(string pure6,
            IList<Tdx7709.Tick> ticks, double priceFloor, double mainThreshold, bool truncated)
        {
            BigOrderStat st = new BigOrderStat();
            st.Code = pure6; st.MainThreshold = Math.Max(0, mainThreshold);
            st.Truncated = truncated;
            if (ticks == null || ticks.Count == 0) { st.Err = "无逐笔"; return st; }
            for (int i = 0; i < ticks.Count; i++)
            {
                Tdx7709.Tick t = ticks[i];
                // A tick is ignored entirely, first and last time included, if its BuySell is not
                // 0, 1 or 2, if its price is below a positive priceFloor, or if its amount is not
                // positive.
                if (t.BuySell != 0 && t.BuySell != 1 && t.BuySell != 2) continue;
                if (priceFloor > 0 && t.Price < priceFloor) continue;
                // Amount is price × volume × 100, so price 10 and volume 5,000 give 5,000,000.
                double amt = t.Price * t.Volume * 100;
                if (amt <= 0) continue;
                if (st.FirstTime == DateTime.MinValue || t.Time < st.FirstTime) st.FirstTime = t.Time;
                // The >= lets a later tick with the same timestamp replace LastPrice, so among
                // equal-time ticks the last one in list order sets it.
                if (st.LastTime == DateTime.MinValue || t.Time >= st.LastTime)
                {
                    st.LastTime = t.Time;
                    st.LastPrice = t.Price;
                }
                // BuySell 2 stops here: after the time and price update, but before TickCount and
                // the sums.
                if (t.BuySell == 2) continue;
                st.TickCount++;
                if (t.BuySell == 0)
                {
                    st.BuySum += amt;
                    // MainThreshold was clamped to at least 0 above, so a zero threshold disables
                    // the big-order sums.
                    if (st.MainThreshold > 0 && amt >= st.MainThreshold)
                    {
                        st.MainBuySum += amt;
                        st.MainBuyCount++;
                    }
                    if (amt > st.MaxBuyAmount) st.MaxBuyAmount = amt;
                    if (amt >= PT_MODE_SPAN_BIG) st.Big20Count++;
                    if (amt >= PT_MODE_SPAN2_BIG) st.Big16Count++;
                    if (amt >= PT_MODE_LIMIT_UP_BIG) st.Big8Count++;
                    if (amt >= PT_MODE_SPAN5_BIG) st.Big6_5Count++;
                    if (amt >= PT_MODE_SPAN6_BIG) st.Big5Count++;
                    if (amt >= PT_MODE_SPAN7_BIG) st.Big4_5Count++;
                    if (amt >= PT_MODE_SPAN7_MID) st.Mid1Count++;
                }
                else
                {
                    st.SellSum += amt;
                    if (st.MainThreshold > 0 && amt >= st.MainThreshold)
                    {
                        st.MainSellSum += amt;
                        st.MainSellCount++;
                    }
                    if (amt > st.MaxSellAmount) st.MaxSellAmount = amt;
                }
            }
            return st;
        }

        /// <summary>
        /// 核对一次统计结果命中哪一条口径。
        ///   返回 0：未命中；1：单笔买 ≥2000 万；3：单笔买 ≥800 万且最后价到涨停价；4：单笔买 ≥1600 万；
        ///   5：≥650 万买盘 ×3 笔；6：≥500 万买盘 ×6 笔；7：≥450 万买盘 ×5 笔 且 ≥100 万买盘 ×15 笔。
        /// </summary>
        public static int MatchPtMode(BigOrderStat st, double upPrice)
        {
            // Tests run in priority order and the first hit wins: a 17-million buy with the last
            // price at upPrice gives 3, not 4, while the same buy below it gives 4. An upPrice of
            // 0 or less skips mode 3, and the tolerance accepts a last price up to 0.001 below
            // upPrice.
            if (st == null || st.TickCount == 0) return 0;
            if (st.MaxBuyAmount >= PT_MODE_SPAN_BIG) return 1;
            if (upPrice > 0 && st.MaxBuyAmount >= PT_MODE_LIMIT_UP_BIG
                && st.LastPrice >= upPrice - 0.001) return 3;
            if (st.MaxBuyAmount >= PT_MODE_SPAN2_BIG) return 4;
            if (st.Big6_5Count >= PT_MODE_SPAN5_COUNT) return 5;
            if (st.Big5Count >= PT_MODE_SPAN6_COUNT) return 6;
            if (st.Big4_5Count >= PT_MODE_SPAN7_BIG_COUNT
                && st.Mid1Count >= PT_MODE_SPAN7_MID_COUNT) return 7;
            return 0;
        }

        /// <summary>一行日志摘要（方便核对）。</summary>
        public static string Brief(BigOrderStat st)
        {
            if (st == null) return "";
            if (st.Err.Length > 0) return "-";
            if (st.TickCount == 0) return "无逐笔";
            // The sign is written by hand around the absolute value, so a net of 0 shows +0 and
            // −23,456 shows -2.
            string net = (st.NetBuy >= 0 ? "+" : "-") + Math.Abs(st.NetBuy / 10000.0).ToString("F0");
            return string.Format("主买{0:F0}万 净{1}万",
                st.MaxBuyAmount / 10000.0, net);
        }
    }
}
