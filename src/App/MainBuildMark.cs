/*
 * Holds one chart marker tied to a bar index. Its flags record where its fund figure came from,
 * and the Label property builds the marker's display text from Kind, those flags and ChartPeriod.
 */
using System;

using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>主力资金 / 抄底图标标记。</summary>
    public sealed class MainBuildMark
    {
        public MainBuildMarkKind Kind;
        public int BarIndex;          // K 线下标
        public DateTime Time;
        public double Price;
        public double MainNet;        // 确认点附近主力净额，或日方向汇总
        public double MainPct;        // 主力净额/成交额，0~100
        public bool IsRealtimeFund;   // 盘中资金确认，非日线收盘确认
        public bool IsDailyFundOnIntraday; // 分时主周期上读取当日/近日主力净额
        public bool IsVolumeEstimated;// 量价估算主力，不是实时主力
        public double VolumeRatio;
        public DateTime ConfirmedAt;
        public DateTime FundStart;    // 资金确认区间：这一分时 K 的开始
        public DateTime FundEnd;      // 资金确认区间：这一分时 K 的结束
        public bool IsProvisional;    // 盘中未收盘
        public bool IsDailyDirection; // 日K资金方向同步
        public bool IsTradeEstimated; // 大单估算
        public bool HasSmallNet;      // 小单可用
        public double SmallNet;
        public int OutflowDays;       // 日K连续流出天数
        /// <summary>
        /// Kinds other than MainConfirm, MainFund and BottomConfirm fall through to the bottom-low
        /// text.
        /// </summary>
        public string Label
        {
            get
            {
                string per = "·" + Periods.Name(ChartPeriod);
                string prov = IsProvisional ? "·待收盘" : "";
                if (Kind == MainBuildMarkKind.MainConfirm)
                {
                    return "主力建仓·资金确认" + per + (IsProvisional ? "·盘中" : "");
                }
                else if (Kind == MainBuildMarkKind.MainFund)
                {
                    string flow = MainNet < 0 ? "主力流出" : "主力资金";
                    // On the daily direction path the sign of MainNet picks the wording. Example:
                    // MainNet = -5 with OutflowDays = 3 gives the three-day outflow text;
                    // OutflowDays = 1 gives plain outflow; MainNet = 0 gives the flat text.
                    if (IsDailyDirection)
                        flow = MainNet < 0 ? (OutflowDays >= 2 ? "主力连续流出" + OutflowDays + "日" : "主力流出")
                             : MainNet > 0 ? "主力流入" : "主力净额持平";
                    return flow
                        + (IsTradeEstimated ? "·大单估算" : "")
                        + (IsVolumeEstimated ? "·量价" : "")
                        + per
                        + (FundEnd != DateTime.MinValue && IntradayFundFlow.Minutes(ChartPeriod) > 0 ? " " + FundEnd.ToString("HH:mm") : "")
                        + (IsProvisional ? "·进行中" : "");
                }
                else if (Kind == MainBuildMarkKind.BottomConfirm)
                {
                    return "抄底确认" + per + prov;
                }
                return "抄底低点" + per;
            }
        }
        /// <summary>
        /// Defaults to the daily period. Label reads it for the period name and the time suffix.
        /// </summary>
        public Period ChartPeriod = Period.Day;
    }
}
