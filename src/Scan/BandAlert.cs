using System;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 持仓波段判断：30分（近端）+ 日线（波段中枢）结构给出支撑/压力，叠加现价、大盘、主力、量价，
    /// 得出 AdviceLevel（0 持有 1 盯紧确认 2 减仓观察 3 退出确认 4 等确认）和做T状态。
    /// Analyze 在后台线程取K线算结构；其余在 UI 线程对 Row 就地更新。
    /// </summary>
    public class BandAlert
    {
        // 力度列：MACD 面积比，-1 表示没有可比的同向走势
        public static string BuildPowerText(Signal s)
        {
            if (s == null || s.PowerRatio < 0) return "";
            return "面积比" + (s.PowerRatio * 100).ToString("F1") + "%" + (s.PowerRatio < 1 ? " 力度衰减" : " 力度未减");
        }

        /// <summary>一只票的缠论结构（后台算好，交给 UI 线程套到 Row 上）。</summary>
        public class Struct
        {
            public double NearLow, NearHigh;        // 30分最近一笔确认的底 / 顶
            public double DayLow, DayHigh;          // 日线最近一笔确认的底 / 顶
            public double PivotZG, PivotZD;         // 日线最后一个中枢
            public string Stage = "";
            public string Period = "";
            public Signal LastSignal;               // 近端优先的最新新鲜买卖点
            public DateTime At = DateTime.Now;
        }

        public class Row
        {
            public Holdings.Item Item;
            public string Code = "", Name = "";
            public double Cost, StopPrice, Target1, Target2;
            public int Qty;

            public double Price, PreClose, ChangePct;
            public bool HasQuote;
            public DateTime QuoteTime = DateTime.MinValue;

            public Struct Band;
            public string AdvicePeriod = "", AdviceStage = "";
            public double AdviceSupport, AdviceResist, BandSupport, BandResist;
            public int AdviceLevel = 4;
            public string AdviceTitle = "等确认", DownsideAction = "", StrengthCondition = "", MainBasis = "", DataTime = "";
            public Narration Story = new Narration();

            public string DecisionMarket = "", DecisionFund = "", DecisionSupport = "", DecisionVolume = "";
            public double DecisionGuardPrice;
            public double IntradayHigh, IntradayPreClose, IntradayRiseSpeed, IntradayVwap;
            public bool IntradaySellPressure;

            public string TradeState = "", TradeNote = "";
            public double TradeHighPrice, TradeLowPrice;
            public bool TradeConfirmed;
            public List<TTradeLogEntry> TradeLogs = new List<TTradeLogEntry>();

            public double ProfitPct { get { return Cost > 0 && HasQuote ? (Price - Cost) / Cost * 100.0 : 0; } }

            public void SetItem(Holdings.Item it)
            {
                Item = it;
                Code = it.Code;
                if (it.Name.Length > 0) Name = it.Name;
                Cost = it.Cost; Qty = it.Qty;
                StopPrice = it.StopPrice; Target1 = it.Target1; Target2 = it.Target2;
                SyncItem();
            }

            // Holdings.Item 的行情字段跟着 Row 走，浮盈/市值用它的属性算
            void SyncItem()
            {
                if (Item == null) return;
                Item.Price = Price; Item.PreClose = PreClose; Item.ChangePct = ChangePct; Item.HasQuote = HasQuote;
            }

            public void SetQuote(Quote q)
            {
                if (q == null || !q.Valid || q.Price <= 0) return;
                Tdx7709.Snap s = new Tdx7709.Snap();
                s.Code = Code; s.Price = q.Price; s.PreClose = q.PreClose; s.Open = q.Open; s.High = q.High; s.Low = q.Low;
                s.Amount = q.Amount; s.ChangePct = q.ChangePct; s.Time = q.Time;
                double v = q.Volume;
                // 成交量多以「手」计：均价远高于现价时按手换算成股
                if (v > 0 && q.Amount > 0 && q.Amount / v > q.Price * 5) v *= 100;
                s.Volume = v;
                s.OutsideCount = (long)q.OutVol; s.InsideCount = (long)q.InVol;
                if (Name.Length == 0 && !string.IsNullOrEmpty(q.Name)) Name = q.Name;
                SetSnap(s);
            }

            public void SetSnap(Tdx7709.Snap s)
            {
                // 比手上这份旧的行情不用
                if (s == null || s.Price <= 0 || s.Time < QuoteTime) return;
                Price = s.Price; PreClose = s.PreClose; HasQuote = true; QuoteTime = s.Time;
                ChangePct = s.ChangePct != 0 || s.PreClose <= 0 ? s.ChangePct : (s.Price / s.PreClose - 1) * 100;
                IntradayHigh = s.High; IntradayPreClose = s.PreClose; IntradayRiseSpeed = s.RiseSpeed;
                IntradayVwap = Vwap(s);
                // 内盘（主动卖）比外盘多两成以上算卖压
                IntradaySellPressure = s.InsideCount > s.OutsideCount * 1.2 && s.InsideCount > 0;
                if (s.OutsideCount > 0 || s.InsideCount > 0)
                    DecisionSupport = s.OutsideCount > s.InsideCount * 1.2 && IntradayVwap > 0 && Price >= IntradayVwap ? "真承接"
                        : s.OutsideCount > s.InsideCount ? "承接偏强" : "承接偏弱";
                DecisionVolume = VolumeText(s, Price, IntradayVwap);
                SyncItem();
            }
        }

        static double Vwap(Tdx7709.Snap s)
        {
            if (s.Volume <= 0 || s.Amount <= 0) return 0;
            double v = s.Amount / s.Volume;
            // 不在 [最低/2, 最高×2] 之内说明量的单位对不上，不用
            return v >= s.Low * 0.5 && v <= s.High * 2 ? v : 0;
        }

        static string VolumeText(Tdx7709.Snap s, double price, double vwap)
        {
            List<string> parts = new List<string>();
            if (s.VolRatio >= 1.5) parts.Add(s.ChangePct < 0 ? "放量下跌" : "放量上涨");
            else if (s.VolRatio > 0 && s.VolRatio < 0.8) parts.Add("缩量");
            if (vwap > 0) parts.Add(price >= vwap ? "均价线上" : "均价线下");
            return string.Join("，", parts.ToArray());
        }

        public static string FundText(FundFlow.Flow f)
        {
            if (f == null) return "";
            double a = Math.Abs(f.MainNet);
            string amt = a >= 1e8 ? (a / 1e8).ToString("F2") + "亿" : (a / 1e4).ToString("F0") + "万";
            return f.MainNet > 0 ? "主力净流入 " + amt : f.MainNet < 0 ? "主力净流出 " + amt : "主力持平";
        }

        // ============================== 结构（后台线程） ==============================

        public static Struct Analyze(string code, ChanConfig cfg, int withinBars)
        {
            ChanEngine eng = new ChanEngine();
            eng.Cfg = cfg;
            ChanResult day = Compute(eng, code, Period.Day);
            ChanResult near = Compute(eng, code, Period.M30);
            if (day == null && near == null) return null;
            Struct s = new Struct();
            if (near != null) Ends(near, out s.NearLow, out s.NearHigh);
            if (day != null)
            {
                Ends(day, out s.DayLow, out s.DayHigh);
                ZhongShu z = day.LastZhongShu();
                if (z != null) { s.PivotZG = z.ZG; s.PivotZD = z.ZD; }
            }
            Signal sn = near == null ? null : FreshSignal(near, withinBars);
            Signal sd = day == null ? null : FreshSignal(day, withinBars);
            s.LastSignal = sn ?? sd;
            ChanResult basis = near ?? day;
            s.Period = basis.PeriodName;
            s.Stage = StageOf(basis, s.LastSignal);
            return s;
        }

        static ChanResult Compute(ChanEngine eng, string code, Period p)
        {
            List<Bar> bars = MarketData.GetKline(code, p, Periods.DefaultLimit(p));
            if (bars == null || bars.Count < 20) return null;
            ChanResult r = eng.Compute(bars, code, Periods.Name(p));
            r.Code = code;
            r.PeriodName = Periods.Name(p);
            return r;
        }

        // 最近一笔已完成的向下笔终点 = 底，向上笔终点 = 顶
        static void Ends(ChanResult r, out double low, out double high)
        {
            low = 0; high = 0;
            for (int i = r.Bis.Count - 1; i >= 0 && (low == 0 || high == 0); i--)
            {
                Bi b = r.Bis[i];
                if (!b.Finished) continue;
                if (b.Dir < 0 && low == 0) low = b.EndPrice;
                if (b.Dir > 0 && high == 0) high = b.EndPrice;
            }
        }

        static Signal FreshSignal(ChanResult r, int withinBars)
        {
            List<Signal> all = r.AllSignals(0);
            for (int i = all.Count - 1; i >= 0; i--)
            {
                Signal s = all[i];
                if (Signal.IsMainBuild(s.Kind) || !(Signal.IsBuy(s.Kind) || Signal.IsSell(s.Kind))) continue;
                if (!r.IsFresh(s, withinBars)) return null;
                Signal c = s.Copy();
                c.Period = r.PeriodName;
                return c;
            }
            return null;
        }

        static string StageOf(ChanResult r, Signal sig)
        {
            if (sig != null)
            {
                switch (sig.Kind)
                {
                    case SignalKind.TopDiv: case SignalKind.Sell1: return "做顶";
                    case SignalKind.Sell2: case SignalKind.Sell3: case SignalKind.LeiSell2: case SignalKind.LeiSell3: return "回落确认";
                    case SignalKind.BottomDiv: case SignalKind.Buy1: return "筑底";
                    default: return "转强确认";
                }
            }
            if (r.Bis.Count == 0 || r.Bars.Count == 0) return "";
            double p = r.Bars[r.Bars.Count - 1].Close;
            ZhongShu z = r.LastZhongShu();
            if (z != null && !z.Finished && p >= z.ZD && p <= z.ZG) return "中枢震荡";
            return r.Bis[r.Bis.Count - 1].Dir > 0 ? "上行段" : "回落段";
        }

        // ============================== 判断（UI 线程） ==============================

        /// <summary>判断 + 做T + 讲解，按顺序各跑一次。</summary>
        public static void Evaluate(Row r, MarketWatchOverview market, DateTime now)
        {
            Judge(r, market);
            Trade(r, now);
            Narrate(r);
        }

        static void Judge(Row r, MarketWatchOverview market)
        {
            r.DecisionMarket = market == null ? "" : market.State;
            r.DataTime = r.HasQuote && r.QuoteTime != DateTime.MinValue ? r.QuoteTime.ToString("HH:mm:ss") : "-";
            r.AdviceSupport = r.AdviceResist = r.BandSupport = r.BandResist = r.DecisionGuardPrice = 0;
            Struct s = r.Band;
            bool stopHit = r.HasQuote && r.StopPrice > 0 && r.Price <= r.StopPrice;
            if (!r.HasQuote || s == null)
            {
                // 结构还没算出来时，跌破止损照样是退出
                if (stopHit) Set(r, 3, "跌破止损，退出");
                else Set(r, 4, !r.HasQuote ? "等行情" : "等结构确认");
                r.AdvicePeriod = s == null ? "" : s.Period;
                r.AdviceStage = s == null ? "" : s.Stage;
                r.DownsideAction = stopHit ? "已触发，按计划离场，不补仓摊低"
                    : r.StopPrice > 0 ? "跌破止损 " + P(r.StopPrice) + " 离场" : "先设止损价";
                r.StrengthCondition = "等行情和K线结构更新";
                r.MainBasis = Basis(r);
                return;
            }
            double p = r.Price;
            r.AdvicePeriod = s.Period;
            r.AdviceStage = s.Stage;
            // 波段（日线中枢）：在中枢上方以 ZG 为支撑，中枢内以 ZD/ZG 为上下沿，跌出中枢以 ZD 为压力
            bool belowPivot = false;
            if (s.PivotZG > 0)
            {
                if (p > s.PivotZG) { r.BandSupport = s.PivotZG; r.BandResist = s.DayHigh > p ? s.DayHigh : 0; }
                else if (p >= s.PivotZD) { r.BandSupport = s.PivotZD; r.BandResist = s.PivotZG; }
                else { r.BandSupport = s.DayLow > 0 && s.DayLow < p ? s.DayLow : 0; r.BandResist = s.PivotZD; belowPivot = true; }
            }
            else
            {
                r.BandSupport = s.DayLow;
                r.BandResist = s.DayHigh > p ? s.DayHigh : 0;
            }
            // 近端（30分最近的底/顶）；可能已被现价跌破
            r.AdviceSupport = s.NearLow > 0 ? s.NearLow : r.BandSupport;
            r.AdviceResist = s.NearHigh > p ? s.NearHigh : r.BandResist;
            double[] guards = { r.AdviceSupport, r.StopPrice, r.BandSupport };
            foreach (double g in guards)
                if (g > 0 && g < p && g > r.DecisionGuardPrice) r.DecisionGuardPrice = g;

            bool sellSig = s.LastSignal != null && Signal.IsSell(s.LastSignal.Kind);
            bool brokeNear = r.AdviceSupport > 0 && p < r.AdviceSupport;
            bool brokeBand = belowPivot || (r.BandSupport > 0 && p < r.BandSupport);
            bool fundOut = r.DecisionFund.IndexOf("净流出", StringComparison.Ordinal) >= 0;

            if (stopHit) Set(r, 3, "跌破止损，退出");
            else if (sellSig && (brokeNear || brokeBand)) Set(r, 3, "破位且有卖点，退出确认");
            else if (brokeNear) Set(r, 2, "跌破近端支撑，减仓观察");
            else if (sellSig) Set(r, 2, "出现卖点，减仓观察");
            else if (brokeBand) Set(r, 2, "跌出波段中枢，减仓观察");
            else if (r.StopPrice > 0 && p <= r.StopPrice * 1.02) Set(r, 1, "接近止损，盯紧确认");
            else if (r.AdviceSupport > 0 && p <= r.AdviceSupport * 1.015) Set(r, 1, "贴近支撑，盯紧确认");
            else if (r.AdviceResist > 0 && p >= r.AdviceResist * 0.985) Set(r, 1, "接近压力，盯紧确认");
            else if (r.DecisionMarket == "偏弱" && fundOut) Set(r, 1, "大盘偏弱且主力流出，盯紧确认");
            else Set(r, 0, s.Stage == "上行段" || s.Stage == "转强确认" ? "上行结构，持有" : "结构未坏，持有");

            double exitLine = r.StopPrice > 0 ? r.StopPrice : r.BandSupport;
            if (r.AdviceLevel == 3)
                r.DownsideAction = "已触发，按计划离场，不补仓摊低";
            else if (r.AdviceLevel == 2)
                r.DownsideAction = exitLine > 0 ? "先减半；收盘跌破 " + P(exitLine) + " 清仓" : "先减半，反抽不过压力再减";
            else if (r.AdviceSupport > 0)
                r.DownsideAction = "跌破 " + P(r.AdviceSupport) + " 先减半" + (exitLine > 0 && exitLine < r.AdviceSupport ? "；跌破 " + P(exitLine) + " 清仓" : "");
            else
                r.DownsideAction = exitLine > 0 ? "跌破 " + P(exitLine) + " 离场" : "先设止损价";
            r.StrengthCondition = r.AdviceResist > 0
                ? "放量站上 " + P(r.AdviceResist) + " 且主力净流入"
                : "创新高后回踩不破 " + (r.AdviceSupport > 0 ? P(r.AdviceSupport) : "前低") + " 继续持有";
            r.MainBasis = Basis(r);
        }

        static void Set(Row r, int level, string title)
        {
            r.AdviceLevel = level;
            r.AdviceTitle = title;
        }

        static string Basis(Row r)
        {
            List<string> parts = new List<string>();
            Struct s = r.Band;
            if (s != null && s.Stage.Length > 0) parts.Add("结构 " + s.Period + s.Stage);
            if (s != null && s.LastSignal != null) parts.Add(SignalText(s.LastSignal));
            if (r.DecisionMarket.Length > 0) parts.Add("大盘" + r.DecisionMarket);
            if (r.DecisionFund.Length > 0) parts.Add(r.DecisionFund);
            if (r.DecisionVolume.Length > 0) parts.Add(r.DecisionVolume);
            if (r.DecisionSupport.Length > 0) parts.Add(r.DecisionSupport);
            return parts.Count == 0 ? "-" : string.Join("；", parts.ToArray());
        }

        static string SignalText(Signal s)
        {
            string t = s.Period + Signal.KindName(s.Kind) + " @" + P(s.Price);
            string pw = BuildPowerText(s);
            return pw.Length > 0 ? t + " " + pw : t;
        }

        static void Trade(Row r, DateTime now)
        {
            TTradeAdvice a = TTradeAdvisor.Evaluate(r, TTradeLog.LastActiveDipObservation(r.Code, now.Date));
            r.TradeState = a.State;
            r.TradeNote = a.Note;
            r.TradeHighPrice = a.HighPrice;
            r.TradeLowPrice = a.LowPrice;
            r.TradeConfirmed = a.State.StartsWith("回补确认", StringComparison.Ordinal);
            // 状态变了才记一笔；没行情时不记
            if (r.HasQuote) TTradeLog.AppendIfChanged(r.Code, r.Name, a.State, r.Price, a.Note, now);
            r.TradeLogs = TTradeLog.LoadDay(r.Code, now.Date);
        }

        static void Narrate(Row r)
        {
            Narration n = new Narration();
            n.Title = "持仓判断 · " + (r.Name.Length > 0 ? r.Name + " " : "") + r.Code;
            n.Stamp = "数据时间 " + r.DataTime;
            n.Headline = r.AdviceTitle;
            n.AdviceTitle = r.AdviceTitle;
            n.AdviceLevel = r.AdviceLevel;
            n.AdviceOneLine = r.AdviceTitle + "；" + r.DownsideAction;
            n.Rows.Add(new NarRow("现价", r.HasQuote ? P(r.Price) : "-", r.HasQuote ? r.ChangePct.ToString("+0.00;-0.00;0.00") + "%" : ""));
            n.Rows.Add(new NarRow("成本 / 数量", r.Cost > 0 ? P(r.Cost) : "-", r.Qty + " 股"));
            n.Rows.Add(new NarRow("浮盈", r.Cost > 0 && r.HasQuote ? r.ProfitPct.ToString("+0.00;-0.00;0.00") + "%" : "-"));
            n.Rows.Add(new NarRow("近端支撑 / 压力", Z(r.AdviceSupport) + " / " + Z(r.AdviceResist), r.AdvicePeriod));
            n.Rows.Add(new NarRow("波段支撑 / 压力", Z(r.BandSupport) + " / " + Z(r.BandResist), "日线中枢"));
            n.Rows.Add(new NarRow("止损 / 目标", Z(r.StopPrice) + " / " + Z(r.Target1) + (r.Target2 > 0 ? " · " + P(r.Target2) : "")));
            n.Rows.Add(new NarRow("结构阶段", r.AdviceStage.Length > 0 ? r.AdviceStage : "-"));
            n.Rows.Add(new NarRow("做T", r.TradeState, "高抛 " + Z(r.TradeHighPrice) + " / 低吸 " + Z(r.TradeLowPrice)));
            n.Paragraphs.Add("跌破处理：" + r.DownsideAction);
            n.Paragraphs.Add("转强条件：" + r.StrengthCondition);
            n.Paragraphs.Add("主要依据：" + r.MainBasis);
            if (r.TradeNote.Length > 0) n.Paragraphs.Add("做T：" + r.TradeNote);
            r.Story = n;
        }

        static string P(double v) { return v.ToString("F3"); }
        static string Z(double v) { return v > 0 ? v.ToString("F3") : "-"; }
    }
}
