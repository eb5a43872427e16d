using System;
using System.Collections.Generic;
using System.Threading;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 5+108 金叉结构：MA5 在最近 N 个交易日内上穿 MA108，金叉后收盘一直不破 108 线。
    /// 走法：刚金叉（≤1 天）/ 直接上攻（收盘始终守住金叉日价格）/ 回踩不破（其余）。
    /// </summary>
    public static class Ma108Scan
    {
        /// <summary>一只命中的票。公开字段 + 无参构造：随 Ma108TailScan.Result 一起 XML 存盘。</summary>
        public class Hit
        {
            public string Code = "", Name = "", KindText = "";
            public DateTime CrossTime;           // 金叉日
            public int DaysSince;                // 金叉距今（交易日）
            public double Close;                 // 现价（最新一根收盘）
            public double ClosePrice;            // 参考收盘（前一交易日收盘；尾盘模式换成交易所昨收）
            public double Ma5, Ma108;
            public double AbovePct;              // 现价距 108 线 %
            public double CrossClose;            // 金叉日收盘
            public double GainPct;               // 金叉至今 %
            public double MinAbovePct;           // 金叉后收盘离 108 线最近的一次 %（最深回踩）
            public double VolRatio;              // 金叉头 3 天均量 ÷ 金叉前 20 天均量
            public double BaseAmp;               // 金叉前 20 天高低差 %
        }

        /// <summary>日线内存缓存最长用多久（秒）：10 分钟内重扫直接用缓存。</summary>
        public const int CacheSeconds = 600;

        /// <summary>
        /// 全市场扫描。threads 个工作线程；force = 不用缓存重新取日线；
        /// excludeStarBj = 剔除科创板（688/689）和北交所。返回按 回踩不破 → 直接上攻 → 刚金叉、贴线近的在前排好。
        /// </summary>
        public static List<Hit> Run(int days, Action<string> log, Action<int, int> progress, PtPickScan.StopFlag stop,
            int threads, bool force, bool excludeStarBj)
        {
            days = Math.Max(1, Math.Min(120, days));
            var hits = new List<Hit>();
            if (log != null) log("读取全市场名单 ...");
            Dictionary<string, Tdx7709.Snap> snaps = MarketSnapshot.All();
            if (snaps == null || snaps.Count == 0) { if (log != null) log("取不到全市场名单（" + Tdx7709.LastError + "），这一遍没有结果。"); return hits; }
            var pool = new List<string>();
            foreach (string c in snaps.Keys)
            {
                if (!IsAStock(c)) continue;
                if (excludeStarBj && (ZtGene.IsKeChuang(c) || ZtGene.IsBeiJiao(c))) continue;
                pool.Add(c);
            }
            pool.Sort(StringComparer.Ordinal);
            if (log != null) log("候选 " + pool.Count + " 只，逐只取日线判 5+108（金叉距今≤" + days + "）...");
            int limit = Math.Max(175, days + 140);
            int missing = 0;
            object lk = new object();
            ScanWorkers.Run(pool.Count, threads, stop, delegate (int i)
            {
                string code = pool[i];
                List<Bar> bars = null;
                try { bars = MarketData.GetKline(code, Period.Day, limit, force ? 0 : CacheSeconds); } catch { }
                if (bars == null || bars.Count < 109) { lock (lk) missing++; return; }
                Hit h = OneCore(code, bars, days, bars.Count - 1);
                if (h != null) lock (lk) hits.Add(h);
            }, progress);

            // 名称只给命中的票补
            if (hits.Count > 0)
            {
                try
                {
                    var codes = new List<string>();
                    foreach (Hit h in hits) codes.Add(h.Code);
                    Dictionary<string, Quote> qs = MarketData.GetQuotes(codes);
                    foreach (Hit h in hits)
                    {
                        Quote q;
                        if (qs != null && qs.TryGetValue(h.Code, out q) && q != null && !string.IsNullOrEmpty(q.Name)) h.Name = q.Name;
                    }
                }
                catch (Exception ex) { ErrLog.Note("Ma108Scan.补名称", ex); }
            }
            foreach (Hit h in hits) if (string.IsNullOrEmpty(h.Name)) h.Name = h.Code;
            hits.Sort(delegate (Hit a, Hit b)
            {
                int ka = KindRank(a.KindText), kb = KindRank(b.KindText);
                if (ka != kb) return ka - kb;
                return a.MinAbovePct.CompareTo(b.MinAbovePct);
            });
            if (log != null)
                log((stop != null && stop.Stopped ? "已停止 · " : "完成 · ") + "命中 " + hits.Count + " 只"
                    + (missing > 0 ? "，日线不足/取不到 " + missing + " 只" : "") + "。");
            return hits;
        }

        /// <summary>
        /// 在 bars[idx] 这一根上判结构；不成立返回 null。idx ≥ 108（金叉前一天也要有 108 线）。
        /// </summary>
        public static Hit OneCore(string code, List<Bar> bars, int days, int idx)
        {
            if (bars == null || idx < 108 || idx >= bars.Count) return null;
            // 收盘前缀和：cum[i+1] = 前 i+1 根收盘之和
            var cum = new double[idx + 2];
            for (int i = 0; i <= idx; i++) cum[i + 1] = cum[i] + bars[i].Close;
            // 最近一次 MA5 上穿 MA108（前一天 MA5 ≤ MA108，当天 MA5 > MA108）
            int cross = -1;
            for (int i = idx; i >= 108 && idx - i <= days; i--)
            {
                if (Ma(cum, i, 5) > Ma(cum, i, 108) && Ma(cum, i - 1, 5) <= Ma(cum, i - 1, 108)) { cross = i; break; }
            }
            if (cross < 0) return null;
            double crossClose = bars[cross].Close;
            if (crossClose <= 0) return null;
            // 金叉后：MA5 一直在 108 线上，收盘一直不破 108 线
            double minAbove = double.MaxValue;
            bool held = true;
            for (int i = cross; i <= idx; i++)
            {
                double m108 = Ma(cum, i, 108);
                if (m108 <= 0 || Ma(cum, i, 5) <= m108 || bars[i].Close < m108) return null;
                double above = (bars[i].Close - m108) / m108 * 100.0;
                if (above < minAbove) minAbove = above;
                if (bars[i].Close < crossClose) held = false;
            }
            var h = new Hit();
            h.Code = code ?? "";
            h.CrossTime = bars[cross].Time;
            h.DaysSince = idx - cross;
            h.KindText = h.DaysSince <= 1 ? "刚金叉" : (held ? "直接上攻" : "回踩不破");
            h.Close = bars[idx].Close;
            h.ClosePrice = bars[idx - 1].Close;
            h.Ma5 = Ma(cum, idx, 5);
            h.Ma108 = Ma(cum, idx, 108);
            h.AbovePct = (h.Close - h.Ma108) / h.Ma108 * 100.0;
            h.CrossClose = crossClose;
            h.GainPct = (h.Close - crossClose) / crossClose * 100.0;
            h.MinAbovePct = minAbove;
            // 突破量能：金叉头 3 天均量 ÷ 金叉前 20 天均量
            int from = Math.Max(0, cross - 20);
            double baseVol = 0, hi = double.MinValue, lo = double.MaxValue;
            for (int i = from; i < cross; i++)
            {
                baseVol += bars[i].Volume;
                if (bars[i].High > hi) hi = bars[i].High;
                if (bars[i].Low < lo) lo = bars[i].Low;
            }
            baseVol = cross > from ? baseVol / (cross - from) : 0;
            int to = Math.Min(idx, cross + 2);
            double headVol = 0;
            for (int i = cross; i <= to; i++) headVol += bars[i].Volume;
            headVol /= (to - cross + 1);
            h.VolRatio = baseVol > 0 ? headVol / baseVol : 0;
            // 前期振幅：金叉前 20 天 (最高 − 最低) ÷ 最低
            h.BaseAmp = lo > 0 && lo < double.MaxValue ? (hi - lo) / lo * 100.0 : 0;
            return h;
        }

        private static double Ma(double[] cum, int idx, int n) { return (cum[idx + 1] - cum[idx + 1 - n]) / n; }

        private static int KindRank(string k) { return k == "回踩不破" ? 0 : (k == "直接上攻" ? 1 : 2); }

        /// <summary>沪深北 A 股（含科创/创业/北交，不含指数、B 股、基金、债券）。</summary>
        internal static bool IsAStock(string code)
        {
            if (string.IsNullOrEmpty(code) || code.Length != 8) return false;
            if (ZtGene.IsIndex(code)) return false;
            string p = code.Substring(2);
            return p.StartsWith("60") || p.StartsWith("68") || p.StartsWith("00") || p.StartsWith("30") || ZtGene.IsBeiJiao(code);
        }
    }

    /// <summary>扫描器共用的多线程循环：共享下标，每个下标只交给一个线程；停止后不再领新票。</summary>
    internal static class ScanWorkers
    {
        internal static void Run(int count, int threads, ChanPickScan.StopFlag stop, Action<int> body, Action<int, int> progress)
        {
            if (count <= 0) return;
            int next = -1, done = 0;
            int n = Math.Max(1, Math.Min(threads, count));
            var list = new List<Thread>();
            for (int t = 0; t < n; t++)
            {
                var th = new Thread(delegate ()
                {
                    while (stop == null || !stop.Stopped)
                    {
                        int i = Interlocked.Increment(ref next);
                        if (i >= count) return;
                        try { body(i); }
                        catch (Exception ex) { ErrLog.Note("ScanWorkers", ex); }
                        int d = Interlocked.Increment(ref done);
                        if (progress != null) { try { progress(d, count); } catch { } }
                    }
                });
                th.IsBackground = true;
                list.Add(th);
                th.Start();
            }
            foreach (Thread th in list) th.Join();
        }
    }
}
