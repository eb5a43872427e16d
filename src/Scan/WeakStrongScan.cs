using System;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 弱转强：昨天弱（炸板 / 长上影 / 大阴线）+ 今天竞价高开，判定沿用 Selector.FillWeakStrong。
    /// 池子 = 近 10 个交易日涨停过的票 + 调用方给的自选；9:25 前只能判出"昨天弱"，竞价出来后才有"⚡弱转强"。
    /// </summary>
    public static class WeakStrongScan
    {
        /// <summary>涨停池回看的交易日数（也是"10日涨停"的窗口）。</summary>
        public const int PoolDays = 10;

        public class Hit
        {
            public string Code = "", Name = "";
            public string Kind = "";          // ⚡弱转强 / ⚡弱转强·大阴 / 昨天弱
            public string WeakReason = "";    // 炸板 / 长上影 / 大阴线
            public string Tip = "";
            public double Open;               // 今天开盘（竞价价）；0 = 还没有竞价
            public double GapPct;             // 高开%
            public double Price, TodayPct;
            public double YClosePct, YHighPct; // 昨天收盘 / 最高 相对前天收盘
            public int Boards;                // 弱之前的连板数
            public int Act10;                 // 近 10 个交易日涨停次数
        }

        /// <summary>扫一遍。只返回昨天弱的票，⚡弱转强 在前、高开幅度大的在前。</summary>
        public static List<Hit> Run(double minGap, List<string> watch, Action<string> log, Action<int, int> progress)
        {
            var hits = new List<Hit>();
            var pool = new List<string>();
            var seen = new HashSet<string>();
            try
            {
                List<LiveZt> live = FastZtScan.Scan(PoolDays, true, log);
                if (live != null)
                    foreach (LiveZt z in live)
                        if (z != null && !string.IsNullOrEmpty(z.Code) && seen.Add(z.Code)) pool.Add(z.Code);
            }
            catch (Exception ex) { ErrLog.Note("WeakStrongScan.涨停池", ex); }
            if (pool.Count == 0)
            {
                if (log != null) log("实时扫不到涨停池，改用本地涨停库");
                try
                {
                    List<ZtRecord> recs = ZtHistory.RecentStocksTradeDays(PoolDays);
                    if (recs != null)
                        foreach (ZtRecord r in recs)
                            if (r != null && !string.IsNullOrEmpty(r.Code) && seen.Add(r.Code)) pool.Add(r.Code);
                }
                catch (Exception ex) { ErrLog.Note("WeakStrongScan.本地库", ex); }
            }
            int nZt = pool.Count;
            if (watch != null)
                foreach (string c in watch)
                    if (!string.IsNullOrEmpty(c) && seen.Add(c)) pool.Add(c);
            if (pool.Count == 0) { if (log != null) log("候选池是空的（涨停池和自选都没有票）。"); return hits; }
            if (log != null) log("候选 " + pool.Count + " 只（近 " + PoolDays + " 日涨停 " + nZt + " + 自选 " + (pool.Count - nZt) + "），取竞价和日线 ...");

            Dictionary<string, Quote> qs = null;
            try { qs = MarketData.GetQuotes(pool); } catch (Exception ex) { ErrLog.Note("WeakStrongScan.行情", ex); }
            object lk = new object();
            ScanWorkers.Run(pool.Count, 6, null, delegate (int i)
            {
                string code = pool[i];
                Quote q = null;
                if (qs != null) qs.TryGetValue(code, out q);
                List<Bar> bars = MarketData.GetKline(code, Period.Day, 40);
                Hit h = Eval(code, q != null ? q.Name : "", bars, q, minGap);
                if (h == null || !IsWeak(h.Kind)) return;
                lock (lk) hits.Add(h);
            }, progress);

            hits.Sort(delegate (Hit a, Hit b)
            {
                bool wa = a.Kind.StartsWith("⚡"), wb = b.Kind.StartsWith("⚡");
                if (wa != wb) return wa ? -1 : 1;
                return b.GapPct.CompareTo(a.GapPct);
            });
            int ws = 0;
            foreach (Hit h in hits) if (h.Kind.StartsWith("⚡")) ws++;
            if (log != null) log("完成：昨天弱 " + hits.Count + " 只，其中 ⚡弱转强 " + ws + " 只（高开≥" + minGap.ToString("F1") + "%）。");
            return hits;
        }

        /// <summary>昨天弱（无论今天开得怎样）。</summary>
        internal static bool IsWeak(string kind)
        {
            return !string.IsNullOrEmpty(kind) && (kind.StartsWith("⚡") || kind == "昨天弱");
        }

        /// <summary>
        /// 单只判定：前面的日线（今天之前）+ 用报价拼出今天这一根，交给 FillWeakStrong。
        /// 没有竞价开盘价时按平开判（只能得出"昨天弱"），Open 记 0。日线不足 3 根返回 null。
        /// </summary>
        internal static Hit Eval(string code, string name, List<Bar> bars, Quote q, double minGap)
        {
            if (bars == null || bars.Count == 0) return null;
            bool hasQ = q != null && q.Valid;
            DateTime day = hasQ && q.Time > DateTime.MinValue ? q.Time.Date : DateTime.Today;
            var b = new List<Bar>();
            foreach (Bar x in bars) if (x.Time.Date < day) b.Add(x);
            if (b.Count < 3) return null;
            Bar prev = b[b.Count - 1];
            if (prev.Close <= 0) return null;
            bool hasOpen = hasQ && q.Open > 0;
            double price = hasQ && q.Price > 0 ? q.Price : (hasOpen ? q.Open : prev.Close);
            Bar cur = hasOpen
                ? new Bar(day, q.Open, Math.Max(q.High, q.Open), q.Low > 0 ? q.Low : q.Open, price, q.Volume, q.Amount)
                : new Bar(day, prev.Close, prev.Close, prev.Close, prev.Close, 0, 0);
            b.Add(cur);
            int last = b.Count - 1;

            var p = new Pick { Code = code, Name = name ?? "" };
            Selector.FillWeakStrong(p, b, last, minGap);

            var h = new Hit();
            h.Code = code;
            h.Name = string.IsNullOrEmpty(name) ? code : name;
            h.Kind = p.WeakStrongText ?? "";
            h.Tip = p.WeakStrongTip ?? "";
            h.Open = hasOpen ? q.Open : 0;
            h.GapPct = hasOpen ? p.OpenGap : 0;
            h.Price = price;
            h.TodayPct = hasOpen ? (price - prev.Close) / prev.Close * 100.0 : 0;
            double pp = b[last - 2].Close;
            if (pp > 0)
            {
                h.YClosePct = (prev.Close - pp) / pp * 100.0;
                h.YHighPct = (prev.High - pp) / pp * 100.0;
            }
            // 弱的原因就是 FillWeakStrong 说明里标出的那几项
            var why = new List<string>();
            foreach (string k in new string[] { "炸板", "长上影", "大阴线" })
                if (h.Tip.IndexOf("[" + k + "]") >= 0) why.Add(k);
            h.WeakReason = string.Join("+", why.ToArray());
            // 连板：从昨天往前数连续涨停收盘；昨天本身没涨停（弱的那天）就从前天数起
            double lim = ZtGene.LimitPct(code);
            int i0 = last - 1;
            if (!IsLimitClose(b, i0, lim)) i0--;
            int boards = 0;
            for (int i = i0; i >= 1 && IsLimitClose(b, i, lim); i--) boards++;
            h.Boards = boards;
            int act = 0;
            for (int i = last - 1; i >= 1 && i >= last - PoolDays; i--) if (IsLimitClose(b, i, lim)) act++;
            h.Act10 = act;
            return h;
        }

        /// <summary>b[i] 收在涨停价（按前一根收盘 × (1+涨停幅度) 四舍五入到分）。</summary>
        internal static bool IsLimitClose(List<Bar> b, int i, double limitPct)
        {
            if (i < 1 || i >= b.Count || b[i - 1].Close <= 0 || limitPct <= 0) return false;
            double up = Math.Round(b[i - 1].Close * (1 + limitPct / 100.0), 2, MidpointRounding.AwayFromZero);
            return b[i].Close >= up - 0.005;
        }
    }
}
