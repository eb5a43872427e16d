/*
 * Defines the records passed between the chart-structure stages, plus helpers that name and rank
 * signal kinds. Bar is a raw OHLCV bar and MBar a bar after inclusion merging, with its source
 * range. FenXing is a fractal on the merged sequence, Bi a stroke that also serves as a segment,
 * and ZhongShu a pivot zone over a stroke range. Signal carries a found point with its alert
 * state, and its static methods map each SignalKind to a Chinese name, a short code, a direction
 * and a priority.
 */
using System;
using System.Collections.Concurrent;

namespace ChanAlert.Legacy2551 {
    /// <summary>K线(OHLCV)</summary>
    public class Bar {
        public DateTime Time;        // K线时间
        public double Open, High, Low, Close;
        public double Volume;
        public double Amount;
        public Bar() {}
        public Bar(DateTime t, double o, double h, double l, double c, double v, double a) {
            Time = t; Open = o; High = h; Low = l; Close = c; Volume = v; Amount = a;
        }
        public override string ToString() {
            // Volume and amount are left out of the text, and time is shown to the minute.
            return string.Format("{0:yyyy-MM-dd HH:mm} O{1} H{2} L{3} C{4}", Time, Open, High, Low, Close);
        }
    }

    /// <summary>处理过包含关系后的K线(合并后的"趋势K线")，用于找分型</summary>
    public class MBar {
        public DateTime Time;
        public double High;
        public double Low;
        /// <summary>
        /// Both ends are inclusive: a merged bar built from raw bars 4 to 6 has SrcStart 4 and
        /// SrcEnd 6.
        /// </summary>
        public int SrcStart;         // 对应原始K线起止下标(含)
        public int SrcEnd;
        /// <summary>方向: 0=未定, +1/-1</summary>
        public int Dir;
        public MBar() {}
    }

    public enum FxType { Top, Bottom, None }

    /// <summary>分型(顶分型/底分型)</summary>
    public class FenXing {
        /// <summary>分型类型(顶/底)</summary>
        public FxType Type;
        public int MIndex;     // 在已处理包含的MBar序列中的中心下标
        public DateTime Time;   // 分型出现时间(中心K线时间)
        public double Price;    // 分型中心K线的高点(顶)或低点(底)
        public int SrcIndex;    // 原始K线中对应中心的下标
        public FenXing() {}
    }

    /// <summary>
    /// 笔 — 这是本程序的目标级别！
    /// 规则(经典严格版):相邻顶底分型之间至少相隔一根独立K线(即端点不同分型，且不包含)。
    /// </summary>
    public class Bi {
        public int Index;          // 笔序号
        public int StartFx;        // 起点分型下标(在FxList中的)
        public int EndFx;          // 终点分型下标
        public int StartM;         // 起点在处理包含后的MBar序列的下标
        public int EndM;
        public int SrcStart;       // 对应原始K线起止下标
        public int SrcEnd;
        public DateTime StartTime;
        public DateTime EndTime;
        public double StartPrice;
        public double EndPrice;
        /// <summary>向上笔(起始低、结束高) +1, 向下笔(起始高、结束低) -1</summary>
        public int Dir;
        public bool Finished;      // 这笔的终点分型是否已确定(末端笔可能未完成)
        public double MacdArea;    // 这笔区间内的 MACD 面积
        public double MacdPower;   // 这笔区间内的 MACD 力度
        public int BiSpan;
        /// <summary>
        /// LeiSig.ExtremeOf reads BiFrom and BiTo as an inclusive index range into the stroke list
        /// when this object is a segment.
        /// </summary>
        public int BiFrom;         // 线段所含第一笔的序号,-1=未知
        public int BiTo;           // 线段所含最后一笔的序号
        /// <summary>
        /// The live point is shown only while Finished is false and HasLive is true.
        /// </summary>
        public double LivePrice;   // 未完成笔的当前端点价
        public DateTime LiveTime;
        public double LastPrice;
        public DateTime LastTime;
        public bool HasLive;       // 未完成笔是否有当前端点
        public int LiveSrcIndex = -1;
        /// <summary>
        /// High and Low come from the two end prices only, not from bars in between: start 10 and
        /// end 12 give High 12 and Low 10.
        /// </summary>
        public double High { get { return StartPrice > EndPrice ? StartPrice : EndPrice; } }
        public double Low { get { return StartPrice < EndPrice ? StartPrice : EndPrice; } }
        public double Amplitude { get { return Math.Abs(EndPrice - StartPrice); } }
        /// <summary>
        /// A zero start price gives 0 instead of a division by zero; start 10 and end 11 give 10.
        /// </summary>
        public double Pct { get { return StartPrice == 0 ? 0 : (EndPrice - StartPrice) / StartPrice * 100.0; } }
        /// <summary>
        /// ShowEndPrice, ShowEndTime and ShowPct use the live point for an unfinished stroke that
        /// has one, and the confirmed end otherwise.
        /// </summary>
        public double ShowEndPrice { get { return Finished || !HasLive ? EndPrice : LivePrice; } }
        public DateTime ShowEndTime { get { return Finished || !HasLive ? EndTime : LiveTime; } }
        public double ShowPct { get { return StartPrice == 0 ? 0 : (ShowEndPrice - StartPrice) / StartPrice * 100.0; } }
    }

    /// <summary>中枢</summary>
    public class ZhongShu {
        public int Index;            // 中枢序号(从0开始)
        public int StartBi;          // 起止笔下标(含)
        public int EndBi;
        public DateTime StartTime;
        public DateTime EndTime;
        public double ZG, ZD, GG, DD;   // 中枢高/低/最高/最低
        public bool Finished;        // 是否已结束
        /// <summary>
        /// Inclusive count: StartBi 2 and EndBi 6 give 5.
        /// </summary>
        public int BiCount { get { return EndBi - StartBi + 1; } }   // 构成中枢的笔数
    }

    /// <summary>买卖点信号</summary>
    public enum SignalKind {
        /// <summary>
        /// Key and LeiSig's dedup key write the kind as its number, so changing these values
        /// changes those keys.
        /// </summary>
        Buy1 = 1,    // 一买 (下跌末端背驰)
        Buy2 = 2,    // 二买 (第一次回调不破一买低点)
        Buy3 = 3,    // 三买
        Sell1 = 4,   // 一卖
        Sell2 = 5,   // 二卖
        Sell3 = 6,   // 三卖
        BottomDiv = 7,  // 底背驰 (笔级别)
        TopDiv = 8,     // 顶背驰 (笔级别)
        LeiBuy2 = 9,    // 类二买 (线段/笔级)
        LeiSell2 = 10,   // 类二卖
        MainBuild = 11,   // 主力建仓
        MainFundIn = 12,  // 主力资金进入
        BottomCatch = 13  // 抄底机会
    }

    public class Signal {
        public SignalKind Kind;
        public string Code = "";
        public string Name = "";
        public string Period = "";    // 所属级别(分钟)
        public DateTime Time;         // 产生信号的时间(通常是被确认完成的笔的末端分型时刻)
        public double Price;
        public bool Alerted;          // 是否已经提示过(防重复)
        public bool IsDuan = false;   // 是否线段级别的信号
        public string Detail = "";    // 报警说明

        /// <summary>
        /// Seconds are dropped, so two signals of one kind on the same code and period within one
        /// minute share a key.
        /// </summary>
        public string Key { get { return Code + "|" + Period + "|" + (int)Kind + "|" + Time.ToString("yyyyMMddHHmm"); } }
        public static string KindName(SignalKind k) {
            switch (k) {
                case SignalKind.Buy1: return "一买";
                case SignalKind.Buy2: return "二买";
                case SignalKind.Buy3: return "三买";
                case SignalKind.Sell1: return "一卖";
                case SignalKind.Sell2: return "二卖";
                case SignalKind.Sell3: return "三卖";
                case SignalKind.BottomDiv: return "底背驰";
                case SignalKind.TopDiv: return "顶背驰";
                case SignalKind.LeiBuy2: return "类二买";
                case SignalKind.LeiSell2: return "类二卖";
                case SignalKind.MainBuild: return "主力建仓";
                case SignalKind.MainFundIn: return "主力资金进入";
                case SignalKind.BottomCatch: return "抄底";
                // Unlisted kinds give a dash here and an empty string in KindNameEn.
                default: return "-";
            }
        }
        public static string KindNameEn(SignalKind k) {
            switch (k) {
                case SignalKind.Buy1: return "B1";
                case SignalKind.Buy2: return "B2";
                case SignalKind.Buy3: return "B3";
                case SignalKind.Sell1: return "S1";
                case SignalKind.Sell2: return "S2";
                case SignalKind.Sell3: return "S3";
                case SignalKind.BottomDiv: return "BD";
                case SignalKind.TopDiv: return "TD";
                case SignalKind.LeiBuy2: return "LB2";
                case SignalKind.LeiSell2: return "LS2";
                case SignalKind.MainBuild: return "MB";
                case SignalKind.MainFundIn: return "MF";
                case SignalKind.BottomCatch: return "BC";
                default: return "";
            }
        }
        public static bool IsSell(SignalKind k) {
            // TopDiv and LeiSell2 count as sells next to the three numbered ones; IsBuy also
            // accepts the three main-fund kinds through IsMainBuild.
            return k == SignalKind.Sell1 || k == SignalKind.Sell2 || k == SignalKind.Sell3 || k == SignalKind.TopDiv || k == SignalKind.LeiSell2;
        }
        public static bool IsBuy(SignalKind k) {
            return k == SignalKind.Buy1 || k == SignalKind.Buy2 || k == SignalKind.Buy3 || k == SignalKind.BottomDiv || k == SignalKind.LeiBuy2 || IsMainBuild(k);
        }
        public static bool IsMainBuild(SignalKind k) {
            return k == SignalKind.MainBuild || k == SignalKind.MainFundIn || k == SignalKind.BottomCatch;
        }
        /// <summary>
        /// The order of checks matters: MainFundIn comes first, then the other main-fund kinds,
        /// before IsBuy, which also accepts them. Any kind IsBuy rejects, unlisted values included,
        /// reads as 卖出.
        /// </summary>
        public static string DirectionName(SignalKind k) {
            // 主力关注 / 抄底 / 主力进入 是关注/流入类,不是买卖
            if (k == SignalKind.MainFundIn) return "流入";
            if (IsMainBuild(k)) return "关注";
            return IsBuy(k) ? "买入" : "卖出";
        }
        /// <summary>
        /// Each sell ranks just after the buy of its class; LeiSell2 and the three main-fund kinds
        /// have no case and get 99.
        /// </summary>
        static public int Priority(SignalKind k) {
            // 数字越小优先级越高：一类 > 二类 > …
            switch (k) {
                case SignalKind.Buy1: return 1;
                case SignalKind.Sell1: return 2;
                case SignalKind.Buy2: return 3;
                case SignalKind.Sell2: return 4;
                case SignalKind.Buy3: return 5;
                case SignalKind.Sell3: return 6;
                case SignalKind.BottomDiv: return 7;
                case SignalKind.TopDiv: return 8;
                case SignalKind.LeiBuy2: return 9;
                default: return 99;
            }
        }

        // 这笔在哪一个中枢里。-1 = 不知道或没在中枢里。
        public int ZsIndex = -1;
        // 当前笔的 MACD 面积 / 前一段反向笔 MACD 面积 的比值。负数 = 未知(例如前面没有反向笔)。
        public double PowerRatio = -1;
    }
}
