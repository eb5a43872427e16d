using System;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 信号表现统计：重放历史K线，取每个笔级信号【首次出现】的那根K线收盘为入场，
    /// 看之后一个观察窗口（SignalStats）的走势；买点涨了、卖点跌了算应验。
    /// </summary>
    public class SignalPerformance
    {
        /// <summary>即使没有样本也列出的信号类型，顺序即显示顺序。</summary>
        static readonly SignalKind[] Kinds = {
            SignalKind.Buy1, SignalKind.Buy2, SignalKind.Buy3, SignalKind.BottomDiv, SignalKind.LeiBuy2,
            SignalKind.Sell1, SignalKind.Sell2, SignalKind.Sell3, SignalKind.TopDiv, SignalKind.LeiSell2 };

        public class Result
        {
            public List<Row> Rows = new List<Row>();
            public int Stocks, Jobs, Succeeded, Failed;
            public DateTime LastBar;
        }

        public class Row
        {
            public Period Period;
            public bool IsBuy;
            public SignalKind Kind;
            public int Samples, Hit;
            public double HitRate;          // %
            public double AvgCloseMove;     // 窗口末收盘相对入场 %，按方向换算（正 = 走对）
            public double AvgFavorable;     // 窗口内顺向最大幅度 %（≥0）
            public double WorstDrawdown;    // 所有样本里最大的逆向幅度 %（≤0）
            public DateTime FirstSignal, LastSignal;
            internal double SumClose, SumFav;
        }

        public static Result Analyze(List<string> codes, Period[] periods, ChanConfig cfg, Action<int, int, string> progress)
        {
            var res = new Result();
            if (codes == null || periods == null) return res;
            if (cfg == null) cfg = new ChanConfig();
            res.Stocks = codes.Count;
            res.Jobs = codes.Count * periods.Length;
            DateTime now = DateTime.Now;
            var eng = new ChanEngine { Cfg = cfg };

            // 每个周期一张 类型→行 表
            var table = new Dictionary<Period, Dictionary<SignalKind, Row>>();
            foreach (Period p in periods)
            {
                if (table.ContainsKey(p)) continue;
                var m = new Dictionary<SignalKind, Row>();
                foreach (SignalKind k in Kinds) m[k] = new Row { Period = p, Kind = k, IsBuy = Signal.IsBuy(k) };
                table[p] = m;
            }

            int done = 0;
            foreach (string code in codes)
                foreach (Period p in periods)
                {
                    string name = Periods.Name(p);
                    try
                    {
                        List<Bar> bars = MarketData.GetKline(code, p, Periods.DefaultLimit(p));
                        List<Bar> formal = bars == null ? null : ChanAlert.App.ChanMonitor.BarsForFormalSignals(bars, p, now, code);
                        if (formal == null || formal.Count < 20) res.Failed++;
                        else
                        {
                            res.Succeeded++;
                            if (formal[formal.Count - 1].Time > res.LastBar) res.LastBar = formal[formal.Count - 1].Time;
                            ChanResult r = eng.Compute(formal, code, name);
                            ChanSignalTimeline.Attach(r, cfg, formal.Count);
                            Collect(r, formal, p, table[p]);
                        }
                    }
                    catch (Exception ex)
                    {
                        res.Failed++;
                        ErrLog.Note("SignalPerformance " + code + " " + name, ex);
                    }
                    done++;
                    if (progress != null) progress(done, res.Jobs, code + " " + name);
                }

            var seen = new HashSet<Period>();
            foreach (Period p in periods)
            {
                if (!seen.Add(p)) continue;
                var m = table[p];
                var order = new List<SignalKind>(Kinds);
                foreach (SignalKind k in m.Keys) if (!order.Contains(k)) order.Add(k);
                foreach (SignalKind k in order)
                {
                    Row row = m[k];
                    if (row.Samples > 0)
                    {
                        row.HitRate = row.Hit * 100.0 / row.Samples;
                        row.AvgCloseMove = row.SumClose / row.Samples;
                        row.AvgFavorable = row.SumFav / row.Samples;
                    }
                    res.Rows.Add(row);
                }
            }
            return res;
        }

        /// <summary>SignalHistory 里每个笔级信号一个样本：入场 = 首次出现那根K线的收盘，之后 window 根K线是观察窗口。</summary>
        static void Collect(ChanResult r, List<Bar> bars, Period p, Dictionary<SignalKind, Row> m)
        {
            int window = SignalStats.WindowOf(p);
            var index = new Dictionary<DateTime, int>();
            for (int i = 0; i < bars.Count; i++) index[bars[i].Time] = i;
            foreach (Signal s in r.SignalHistory)
            {
                if (s.IsDuan || s.Kind == SignalKind.None || Signal.IsMainBuild(s.Kind)) continue;
                int at;
                if (!index.TryGetValue(s.ConfirmedAt, out at) || at + window >= bars.Count) continue;
                double entry = s.ConfirmationPrice > 0 ? s.ConfirmationPrice : bars[at].Close;
                if (entry <= 0) continue;
                bool buy = Signal.IsBuy(s.Kind);
                double hi = double.MinValue, lo = double.MaxValue;
                for (int j = at + 1; j <= at + window; j++)
                {
                    if (bars[j].High > hi) hi = bars[j].High;
                    if (bars[j].Low < lo) lo = bars[j].Low;
                }
                double move = (bars[at + window].Close / entry - 1) * 100;
                double up = (hi / entry - 1) * 100, down = (lo / entry - 1) * 100;
                double closeMove = buy ? move : -move;
                double fav = Math.Max(0, buy ? up : -down);
                double adverse = Math.Min(0, buy ? down : -up);

                Row row;
                if (!m.TryGetValue(s.Kind, out row)) m[s.Kind] = row = new Row { Period = p, Kind = s.Kind, IsBuy = buy };
                if (row.Samples == 0 || s.Time < row.FirstSignal) row.FirstSignal = s.Time;
                if (row.Samples == 0 || s.Time > row.LastSignal) row.LastSignal = s.Time;
                row.Samples++;
                if (closeMove > 0) row.Hit++;
                row.SumClose += closeMove;
                row.SumFav += fav;
                if (adverse < row.WorstDrawdown) row.WorstDrawdown = adverse;
            }
        }
    }

    /// <summary>信号表现的观察窗口：每个周期看信号后多少根K线。</summary>
    public static class SignalStats
    {
        internal static int WindowOf(Period p)
        {
            switch (p)
            {
                case Period.M1: return 60;
                case Period.M5: return 48;
                case Period.M15: return 32;
                case Period.M30: return 24;
                case Period.M60: return 20;
                case Period.Week: return 8;
                default: return 10;
            }
        }

        public static string WindowTextOf(Period p)
        {
            switch (p)
            {
                case Period.M1: return "60 根1分K（约1小时）";
                case Period.M5: return "48 根5分K（约1个交易日）";
                case Period.M15: return "32 根15分K（约2个交易日）";
                case Period.M30: return "24 根30分K（约3个交易日）";
                case Period.M60: return "20 根60分K（约5个交易日）";
                case Period.Week: return "8 周";
                default: return "10 个交易日";
            }
        }
    }
}
