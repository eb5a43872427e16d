/*
 * A plain data record for one stock in a scan result: scanners fill its public fields (scores,
 * board count, big-order, auction, tail and MA5 data, the buy plan), and the read-only text
 * properties turn those fields into display strings. ByRank is a comparison delegate for sorting
 * lists of Pick by score, highest first.
 */
using System;
using System.Collections.Generic;

namespace ChanAlert.Scan
{
    public class Pick
    {
        public string Code = "";
        public string Name = "";
        public PickKind Kind;
        public double Price;
        public string Theme = "";
        public double ChangePct;
        public int Boards;          // 连板数（首板=1）
        public double Score;        // 综合评分（供排序与展示）
        /// <summary>
        /// ByRank treats any ScoreRaw that is not above zero as unset, so a negative raw score also
        /// falls back to Score.
        /// </summary>
        public double ScoreRaw;      // 未 cap 的分数；0 表示未设，ByRank 退回 Score
        public double FloatCap;
        public double TurnoverRate;
        public int OpenTimes;
        public double MainNetIn;
        public double MainNetPct;
        public bool HasFund;
        public string SealText = "";   // 封板时间 HH:mm:ss
        public string SealTimeText = ""; // 首次封板时间 HH:mm
        public bool HasBigOrderData; // 超大单主力净买入数据是否有效
        public double BigMainNetBuy;  // 主力净买入(万)
        public int BigBuyCount;
        public int BigSellCount;
        public double BigBuyRatio;    // 买入占比
        public double BigThreshold;   // 大单阈值(万)
        // 大单盘后复核
        public string BigOrderVerdict = "未确认";   // L2合格/未达门槛/未确认
        public string BigOrderError = "";          // 复核失败文案
        public bool HasAuction;      // 09:25 集合竞价当日有效
        public double OpenPrice;     // 当日开盘价
        public double AuctionPct;    // (竞价价−昨收)/昨收×100
        public double BaseScore;     // 底分（未加集合竞价修正）
        public double AuctionDelta;  // 集合竞价对分数的增损
        public bool HasTail;

        public string BuyVerdict = "";   // 高分/中等/否决；空=总分尾盘未确认
        public string VetoReason = "";
        public int BuyScore;             // 0-100
        public double StopPrice;
        public double Target1;
        public double Target2;
        public string StopText = "";
        public string TargetText = "";
        public string PlanText = "";
        // 买入理由（正面条件列表）
        public List<string> BuyReasons = new List<string>();
        /// <summary>
        /// BuyReasons is a separate list from Reasons, so this text and ReasonText can differ for
        /// the same pick.
        /// </summary>
        public string BuyReasonText { get { return string.Join(" · ", BuyReasons.ToArray()); } }
        public int VerdictLevel
        {
            // 无尾盘结果为 −1；高分 2、中等 1、其余 0
            get { return !HasTail ? -1 : (BuyVerdict == "高分" ? 2 : (BuyVerdict == "中等" ? 1 : 0)); }
        }

        // ---- 尾盘低吸附属效验（不改 Score/Kind，独立于前面）----
        public double Wave1Pct;      // 第一波累计涨幅
        public double PullPct;       // 最低点回撤%
        public int PullDays;         // 回踩天数
        public double ShrinkRatio;   // 缩量比(当前量/前3日均量)
        public double TodayPct;      // 当日涨跌幅
        public double TailAmplitude; // 振幅%（日K当日）
        public double TailNetMultiple; // 资金强度=|最后一笔净流入|/净流入均值(近5日)
        public double TailAmplitudeRank; // 15:00 截面内：|振幅%| 在备选中的百分位
        public double TailNetRank;       // |最后一笔净流入| 百分位
        public bool IsTailSelected;      // true=进入尾盘池；false=未进尾盘池

        public double Ma5;          // MA5
        public bool HasMa5;         // 足5日算得出 MA5
        public bool Above5;         // 站上 MA5
        public bool Ma5Up;          // MA5 向上

        // 竞价文字：-=无有效集合竞价；%=当日有效
        public string AuctionText
        {
            get
            {
                if (!HasAuction) return "-";
                // A zero or positive value gets an explicit plus sign, e.g. 1.234 gives "+1.23%",
                // 0 gives "+0.00%" and −0.5 gives "-0.50%".
                return (AuctionPct >= 0 ? "+" : "") + AuctionPct.ToString("F2") + "%";
            }
        }

        // 理由文字
        public string ReasonText { get { return string.Join(" · ", Reasons.ToArray()); } }

        // 连板数文字（首板显示"1板"）
        public string BoardsText { get { return Boards > 0 ? (Boards + "板") : "-"; } }

        // 流通市值（正数才显示；扫描器给绝对值元，UI 再做亿换算）
        public string CapText
        {
            // Dividing by 1e8 and rounding to a whole number means 12,345,678,900 shows as "123亿";
            // a cap of zero or below shows "-".
            get { return FloatCap <= 0 ? "-" : (FloatCap / 1e8).ToString("F0") + "亿"; }
        }

        public string KindName
        {
            get
            {
                switch (Kind)
                {
                    case PickKind.Lian1to2:  return "1进2";
                    case PickKind.Lian2to3:  return "2进3";
                    case PickKind.NShape:    return "N字二波";
                    // Every kind other than the three listed ones falls through to the tail
                    // low-buy label.
                    default:                 return "N字股尾盘低吸";
                }
            }
        }

        public bool IsWeakStrong;      // 弱转强
        public bool IsWeakStrongBig;   // 巨量反包
        public string WeakStrongText = "";
        public string WeakStrongTip = "";
        public bool IsOpenUp;          // 高开小阳
        public double OpenGap;         // (今开-昨收)/昨收×100；勿与 MA5 混用

        /// <summary>
        /// Sorts in descending order: the result is negative when a's effective score is higher, so
        /// a comes first. For example, a with ScoreRaw 0 and Score 80 ranks by 80, b with ScoreRaw
        /// 95 ranks by 95, so b sorts ahead of a. Equal scores return 0.
        /// </summary>
        public static int ByRank(Pick a, Pick b)
        {
            double sa = a.ScoreRaw > 0 ? a.ScoreRaw : a.Score;
            double sb = b.ScoreRaw > 0 ? b.ScoreRaw : b.Score;
            return sb.CompareTo(sa);
        }

        // 理由列表（前端用于 hover 提示）
        public List<string> Reasons = new List<string>();
    }
}
