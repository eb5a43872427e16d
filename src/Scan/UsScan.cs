using System;
using System.Collections.Generic;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 美股扫描：按成交量取前 N 只（UsPool，已滤掉仙股/ETF），逐只跑日线缠论，
    /// 取最近 RecentBars 根日线内最新的一个正式笔级买卖点。
    /// </summary>
    public static class UsScan
    {
        public class Opt
        {
            public int Want = 500;
            public int RecentBars = 10;
            public bool BuyOnly = true;
        }

        public class Hit
        {
            public string Code = "", Name = "", ZhongShu = "";
            public double Price, ChangePct;
            public double SigPrice;
            public double DistHigh;          // 现价距 60 日最高 %（≤0）
            public SignalKind Kind;
            public DateTime SigTime;
            public int AgoBars;              // 信号在几根日线之前
        }

        public static List<Hit> Run(Opt opt, Action<string> log, Action<int, int> progress)
        {
            if (opt == null) opt = new Opt();
            var hits = new List<Hit>();
            List<UsPool.Item> pool = UsPool.Get(Math.Max(1, opt.Want), log);
            if (pool == null || pool.Count == 0) { if (log != null) log("美股池是空的（新浪列表取不到），这一遍没有结果。"); return hits; }
            if (log != null) log("美股池 " + pool.Count + " 只，逐只跑日线缠论 ...");
            object lk = new object();
            int failed = 0;
            ScanWorkers.Run(pool.Count, 6, null, delegate (int i)
            {
                UsPool.Item it = pool[i];
                List<Bar> bars = MarketData.GetKline(it.Code, Period.Day, Periods.DefaultLimit(Period.Day));
                if (bars == null || bars.Count < ChanPickScan.BarFloor) { lock (lk) failed++; return; }
                Hit h = One(it.Code, it.Name, bars, opt);
                if (h != null) lock (lk) hits.Add(h);
            }, progress);
            hits.Sort(delegate (Hit a, Hit b)
            {
                if (a.AgoBars != b.AgoBars) return a.AgoBars.CompareTo(b.AgoBars);
                return Rank(b.Kind).CompareTo(Rank(a.Kind));
            });
            if (log != null && failed > 0) log("日线取不到或太短 " + failed + " 只，已跳过。");
            return hits;
        }

        private static Hit One(string code, string name, List<Bar> bars, Opt opt)
        {
            ChanResult r = ChanSelectionAnalysis.Compute(bars, code, DateTime.Now, false);
            if (r == null || r.Bars == null || r.Bars.Count == 0) return null;
            Signal best = null; int bestIdx = -1;
            foreach (Signal s in r.Signals)
            {
                if (!SignalJournal.Formal(s) || Rank(s.Kind) <= 0) continue;
                if (opt.BuyOnly && !Signal.IsBuy(s.Kind)) continue;
                int idx = r.IndexOfBar(s.Time);
                if (idx < 0 || r.Bars.Count - 1 - idx >= Math.Max(1, opt.RecentBars)) continue;
                if (best == null || s.Time > best.Time) { best = s; bestIdx = idx; }
            }
            if (best == null) return null;
            var h = new Hit();
            h.Code = code;
            h.Name = string.IsNullOrEmpty(name) ? code : name;
            h.Kind = best.Kind;
            h.SigTime = best.Time;
            h.SigPrice = best.Price;
            h.AgoBars = r.Bars.Count - 1 - bestIdx;
            int last = bars.Count - 1;
            h.Price = bars[last].Close;
            if (last >= 1 && bars[last - 1].Close > 0) h.ChangePct = (bars[last].Close - bars[last - 1].Close) / bars[last - 1].Close * 100.0;
            double hi = 0;
            for (int i = Math.Max(0, last - 59); i <= last; i++) if (bars[i].High > hi) hi = bars[i].High;
            h.DistHigh = hi > 0 ? (h.Price - hi) / hi * 100.0 : 0;
            ZhongShu z = r.LastZhongShu();
            if (z == null || z.ZG <= 0 || z.ZD <= 0) h.ZhongShu = "-";
            else
            {
                string rng = z.ZD.ToString("F2") + "~" + z.ZG.ToString("F2");
                h.ZhongShu = (h.Price > z.ZG ? "上方 " : (h.Price < z.ZD ? "下方 " : "内部 ")) + rng;
            }
            return h;
        }

        public static string KindText(SignalKind k) { return Signal.KindName(k); }

        /// <summary>结构分：一买5 / 二买4 / 底背驰3 / 三买2（卖点同档：一卖5 / 二卖4 / 顶背驰3 / 三卖2）；其它 0 不参与。</summary>
        public static int Rank(SignalKind k)
        {
            switch (k)
            {
                case SignalKind.Buy1: case SignalKind.Sell1: return 5;
                case SignalKind.Buy2: case SignalKind.Sell2: return 4;
                case SignalKind.BottomDiv: case SignalKind.TopDiv: return 3;
                case SignalKind.Buy3: case SignalKind.Sell3: return 2;
            }
            return 0;
        }
    }
}
