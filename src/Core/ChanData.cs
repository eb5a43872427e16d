/*
 * Holds the plain data for charting: raw bars, merged bars, fractals, bi strokes, centers and
 * signals, plus naming, side and priority helpers for signal kinds. Fields are public and mutable.
 * Bi and Signal add read-only properties that choose live or confirmed values, so display code
 * needs no extra state.
 */
using System;

namespace ChanAlert.Core {
    /// <summary>买卖点信号；编号与 Legacy2551.SignalKind 一一对应（桥接按编号互转），LeiBuy3/LeiSell3 只在 Core 里有。</summary>
    public enum SignalKind {
        None = 0,
        Buy1 = 1, Buy2 = 2, Buy3 = 3,
        Sell1 = 4, Sell2 = 5, Sell3 = 6,
        BottomDiv = 7, TopDiv = 8,
        LeiBuy2 = 9, LeiSell2 = 10,
        MainBuild = 11, MainFundIn = 12, BottomCatch = 13,
        LeiBuy3 = 14, LeiSell3 = 15
    }

    /// <summary>
    /// The bridge casts these by numeric value, so the member order is part of that mapping.
    /// </summary>
    public enum FxType { Top, Bottom, None }

    public class Bar {
        public DateTime Time;
        public double Open, High, Low, Close, Volume, Amount;
        public Bar() {}
        /// <summary>
        /// Argument order is time, open, high, low, close, volume, amount; the bridge uses it in
        /// both directions.
        /// </summary>
        public Bar(DateTime t, double o, double h, double l, double c, double v, double a) { Time=t; Open=o; High=h; Low=l; Close=c; Volume=v; Amount=a; }
        /// <summary>
        /// Volume and amount are not printed.
        /// </summary>
        public override string ToString() { return string.Format("{0:yyyy-MM-dd HH:mm} O{1} H{2} L{3} C{4}", Time, Open, High, Low, Close); }
    }

    public class MBar {
        public DateTime Time;
        public double High, Low;
        /// <summary>
        /// SrcStart to SrcEnd is an inclusive range of source bar indexes. HighSrcIndex and
        /// LowSrcIndex name the bar holding each extreme, as set by the bridge.
        /// </summary>
        public int SrcStart, SrcEnd, HighSrcIndex, LowSrcIndex;
        public int Dir;
    }

    public class FenXing {
        public FxType Type;
        public int MIndex;
        public DateTime Time;
        public double Price;
        public int SrcIndex;
    }

    public class Bi {
        public int Index;
        public int StartFx, EndFx;
        public int StartM, EndM;
        public int SrcStart, SrcEnd;
        public DateTime StartTime, EndTime;
        public double StartPrice, EndPrice;
        public int Dir;
        public bool Finished;
        public double MacdArea;
        public double MacdPower;
        public int    BiSpan;
        public int BiFrom,BiTo;
        public double LivePrice;
        public DateTime LiveTime;
        /// <summary>
        /// -1 marks no live source bar.
        /// </summary>
        public int LiveSrcIndex=-1;
        public double LastPrice;
        public DateTime LastTime;
        public bool HasLive;
        /// <summary>
        /// High and Low come from the two endpoints only, whatever Dir says.
        /// </summary>
        public double High { get { return StartPrice > EndPrice ? StartPrice : EndPrice; } }
        public double Low { get { return StartPrice < EndPrice ? StartPrice : EndPrice; } }
        public double Amplitude { get { return Math.Abs(EndPrice - StartPrice); } }
        /// <summary>
        /// Percent change from start to end, 0 when StartPrice is 0. Example: 10 to 12 gives 20.
        /// </summary>
        public double Pct { get { return StartPrice != 0 ? (EndPrice - StartPrice) / StartPrice * 100.0 : 0.0; } }
        /// <summary>
        /// Every field is a value type, so this shallow clone shares no state with the original.
        /// </summary>
        internal Bi Copy() { return (Bi)MemberwiseClone(); }
        /// <summary>
        /// Only unfinished bis with live data show the live end; others show the confirmed end.
        /// </summary>
        public double ShowEndPrice { get { return (!Finished && HasLive) ? LivePrice : EndPrice; } }
        public DateTime ShowEndTime { get { return (!Finished && HasLive) ? LiveTime : EndTime; } }
        public double ShowPct { get { return StartPrice != 0 ? (ShowEndPrice - StartPrice) / StartPrice * 100.0 : 0.0; } }
    }

    public class ZhongShu {
        public int Index;
        public int StartBi, EndBi;
        public DateTime StartTime, EndTime;
        public double ZG, ZD;
        public double GG, DD;
        /// <summary>
        /// Inclusive count. Example: StartBi 4, EndBi 6 gives 3.
        /// </summary>
        public int BiCount { get { return EndBi - StartBi + 1; } }
        /// <summary>
        /// -1 means no leaving bi is set.
        /// </summary>
        public int LeaveBi=-1;
        public bool Finished;
    }

    public class Signal {
        public SignalKind Kind;
        public DateTime Time;
        public double Price;
        public DateTime ConfirmedAt;
        public double ConfirmationPrice;
        public DateTime RecordedAt;
        public DateTime AnchorTime;
        public double AnchorPrice;
        public bool IsProvisional;
        public bool RequiresStructureConfirmation;
        public bool HistoryTimePending;
        public DateTime ReferenceTime;
        public double ReferencePrice;
        /// <summary>
        /// DateTime.MinValue means not confirmed, so the signal's own time is used.
        /// </summary>
        public DateTime EventTime { get { return ConfirmedAt == DateTime.MinValue ? Time : ConfirmedAt; } }
        /// <summary>
        /// A confirmation price of zero or below falls back to Price.
        /// </summary>
        public double EventPrice { get { return ConfirmationPrice > 0 ? ConfirmationPrice : Price; } }
        /// <summary>
        /// A shallow clone; the only reference fields are immutable strings, so edits to the copy
        /// do not reach the original.
        /// </summary>
        public Signal Copy() { return (Signal)MemberwiseClone(); }
        public string Detail = "";
        public string Code = "", Name = "", Period = "";
        public bool Alerted;
        public int ZsIndex = -1;
        public double PowerRatio = -1;
        public bool IsDuan;
        /// <summary>
        /// Kind is written as its number and time to the minute, so two signals of one kind in the
        /// same minute share a key. Example: code A, period 5, Buy2 gives A|5|2| followed by the
        /// time digits.
        /// </summary>
        public string Key { get { return Code + "|" + Period + "|" + (int)Kind + "|" + Time.ToString("yyyyMMddHHmm"); } }
        /// <summary>
        /// None and unlisted kinds give a dash; KindNameEn gives an empty string instead.
        /// </summary>
        public static string KindName(SignalKind k) {
            switch (k) {
                case SignalKind.Buy1: return "一买"; case SignalKind.Buy2: return "二买"; case SignalKind.Buy3: return "三买";
                case SignalKind.Sell1: return "一卖"; case SignalKind.Sell2: return "二卖"; case SignalKind.Sell3: return "三卖";
                case SignalKind.BottomDiv: return "底背驰"; case SignalKind.TopDiv: return "顶背驰";
                case SignalKind.LeiBuy2: return "类二买"; case SignalKind.LeiSell2: return "类二卖";
                case SignalKind.LeiBuy3: return "类三买"; case SignalKind.LeiSell3: return "类三卖";
                case SignalKind.MainBuild: return "主力建仓";
                case SignalKind.MainFundIn: return "主力资金进入";
                case SignalKind.BottomCatch: return "抄底";
            }
            return "-";
        }
        public static string KindNameEn(SignalKind k) {
            switch (k) {
                case SignalKind.Buy1: return "B1"; case SignalKind.Buy2: return "B2"; case SignalKind.Buy3: return "B3";
                case SignalKind.Sell1: return "S1"; case SignalKind.Sell2: return "S2"; case SignalKind.Sell3: return "S3";
                case SignalKind.BottomDiv: return "BD"; case SignalKind.TopDiv: return "TD";
                case SignalKind.LeiBuy2: return "LB2"; case SignalKind.LeiSell2: return "LS2";
                case SignalKind.LeiBuy3: return "LB3"; case SignalKind.LeiSell3: return "LS3";
                case SignalKind.MainBuild: return "MB";
                case SignalKind.MainFundIn: return "MF";
                case SignalKind.BottomCatch: return "BC";
            }
            return "";
        }
        public static bool IsSell(SignalKind k) {
            return k == SignalKind.Sell1 || k == SignalKind.Sell2 || k == SignalKind.Sell3 || k == SignalKind.TopDiv
                || k == SignalKind.LeiSell2 || k == SignalKind.LeiSell3;
        }
        /// <summary>
        /// MainBuild, MainFundIn and BottomCatch count as buys; None is neither a buy nor a sell.
        /// </summary>
        public static bool IsBuy(SignalKind k) {
            return k == SignalKind.Buy1 || k == SignalKind.Buy2 || k == SignalKind.Buy3 || k == SignalKind.BottomDiv
                || k == SignalKind.LeiBuy2 || k == SignalKind.LeiBuy3 || IsMainBuild(k);
        }
        public static bool IsMainBuild(SignalKind k) {
            return k == SignalKind.MainBuild || k == SignalKind.MainFundIn || k == SignalKind.BottomCatch;
        }
        /// <summary>
        /// Main-fund kinds are checked before IsBuy because IsBuy also accepts them. Any kind that
        /// is not a buy, None included, reads as a sell.
        /// </summary>
        public static string DirectionName(SignalKind k) {
            if (k == SignalKind.MainFundIn) return "流入";
            if (IsMainBuild(k)) return "关注";
            return IsBuy(k) ? "买入" : "卖出";
        }
        /// <summary>
        /// Lower numbers rank first, with the buy before the sell at each level. LeiSell2, LeiBuy3,
        /// LeiSell3, the main-fund kinds and None all share 99.
        /// </summary>
        public static int Priority(SignalKind k) {
            switch (k) {
                case SignalKind.Buy1: return 1; case SignalKind.Sell1: return 2; case SignalKind.Buy2: return 3;
                case SignalKind.Sell2: return 4; case SignalKind.Buy3: return 5; case SignalKind.Sell3: return 6;
                case SignalKind.BottomDiv: return 7; case SignalKind.TopDiv: return 8; case SignalKind.LeiBuy2: return 9;
            }
            return 99;
        }
    }
}
