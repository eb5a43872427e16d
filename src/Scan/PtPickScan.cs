using System;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// PT量化弱转强（弱转强N字板·选股层）。
    /// 优势池 = N字龙头二波池（近 15 日涨停的 10cm 主板，Selector.AnalyzeNShape 形态过关）；
    /// 放宽 = 不要求 N字形态过关，只要近期涨停过。池里再按 WeakStrongScan 判"昨天弱 + 今天高开"。
    /// </summary>
    public static class PtPickScan
    {
        public class StopFlag : ChanPickScan.StopFlag { }

        public class Hit
        {
            public string Code = "", Name = "";
            public string Kind = "";          // ⚡弱转强 / ⚡弱转强·大阴 / 昨天弱
            public string WeakReason = "";
            public string Reason = "";        // N字形态的入选理由
            public string Tip = "";
            public bool InPool;               // N字形态过关（优势池）
            public double Price, ChangePct;
            public double Open, GapPct;       // 竞价开盘 / 高开%
            public double Score;              // N字结构分（不在优势池 = 0）
            public double Wave1Pct, PullPct;  // 第一波涨幅 / 回调幅度（%）
            public int PullDays, Boards;
            public double ShrinkRatio;        // 回调缩量比
        }

        /// <summary>
        /// 扫一遍。needAuction = 只留竞价高开达标的 ⚡弱转强（否则昨天弱的全列出，供竞价前预选）；
        /// loose = 放宽优势池。排序：⚡ 在前，结构分高的在前，再按高开幅度。
        /// </summary>
        public static List<Hit> Run(double minGap, bool loose, bool needAuction, Action<string> log, Action<int, int> progress, StopFlag stop)
        {
            var hits = new List<Hit>();
            List<ZtRecord> pool = Selector.BuildTailPool(Selector.MaxPullDays, 0, log);
            if (pool == null || pool.Count == 0) { if (log != null) log("候选池是空的（近期没有涨停的 10cm 主板票）。"); return hits; }
            var codes = new List<string>();
            foreach (ZtRecord r in pool) if (r != null && !string.IsNullOrEmpty(r.Code) && !codes.Contains(r.Code)) codes.Add(r.Code);
            Dictionary<string, Quote> qs = null;
            try { qs = MarketData.GetQuotes(codes); } catch (Exception ex) { ErrLog.Note("PtPickScan.行情", ex); }
            DateTime marketDay = DateTime.MinValue;
            try { marketDay = MarketData.MarketLatestDay(); } catch { }
            if (log != null) log("候选 " + pool.Count + " 只，判 N字形态 + 弱转强" + (loose ? "（优势池已放宽）" : "") + " ...");

            object lk = new object();
            ScanWorkers.Run(pool.Count, 4, stop, delegate (int i)
            {
                ZtRecord rec = pool[i];
                if (rec == null || string.IsNullOrEmpty(rec.Code)) return;
                bool dataOk; string why;
                Pick n = Selector.AnalyzeNShape(rec, marketDay, out dataOk, out why);
                if (!dataOk || (why != null && why.StartsWith("日线未更新到"))) return;
                if (n == null && !loose) return;
                Quote q = null;
                if (qs != null) qs.TryGetValue(rec.Code, out q);
                WeakStrongScan.Hit w = WeakStrongScan.Eval(rec.Code, q != null && !string.IsNullOrEmpty(q.Name) ? q.Name : rec.Name,
                    MarketData.GetKline(rec.Code, Period.Day, 40), q, minGap);
                if (w == null || !WeakStrongScan.IsWeak(w.Kind)) return;
                if (needAuction && !w.Kind.StartsWith("⚡")) return;
                var h = new Hit();
                h.Code = w.Code; h.Name = w.Name; h.Kind = w.Kind; h.WeakReason = w.WeakReason;
                h.Price = w.Price; h.ChangePct = w.TodayPct; h.Open = w.Open; h.GapPct = w.GapPct;
                h.Boards = Math.Max(w.Boards, rec.MaxBoards);
                h.Tip = w.Tip;
                if (n != null)
                {
                    h.InPool = true;
                    h.Score = n.Score;
                    h.Wave1Pct = n.Wave1Pct * 100.0; h.PullPct = n.PullPct * 100.0; h.PullDays = n.PullDays;
                    h.ShrinkRatio = n.ShrinkRatio;
                    if (n.Boards > h.Boards) h.Boards = n.Boards;
                    h.Reason = n.ReasonText;
                }
                else h.Reason = "近期涨停（N字形态未过关，放宽入选）";
                lock (lk) hits.Add(h);
            }, progress);

            hits.Sort(delegate (Hit a, Hit b)
            {
                bool wa = a.Kind.StartsWith("⚡"), wb = b.Kind.StartsWith("⚡");
                if (wa != wb) return wa ? -1 : 1;
                if (a.Score != b.Score) return b.Score.CompareTo(a.Score);
                return b.GapPct.CompareTo(a.GapPct);
            });
            int ws = 0;
            foreach (Hit h in hits) if (h.Kind.StartsWith("⚡")) ws++;
            if (log != null)
                log((stop != null && stop.Stopped ? "已停止 · " : "完成 · ") + "入选 " + hits.Count + " 只，其中 ⚡弱转强 " + ws + " 只。");
            return hits;
        }
    }

    /// <summary>二次确认（页签建好即移除，只留结果行类型）。RegisterSuLive 按反射读公开字段 Code / Name。</summary>
    public class StartupScan
    {
        public class Hit { public string Code = "", Name = ""; }
    }

    public enum PickKind { FirstBoard, Lian1to2, Lian2to3, NShape, SecondBoard, TailDip }

    /// <summary>
    /// 真承接评级：涨跌% + 当日大单净买。
    /// 3 真承接（不跌 + 大单净买）/ 2 偏强（下跌中大单净买）/ 0 一般 / -1 承接弱（下跌 + 大单净卖）。
    /// </summary>
    public static class ZhenCheng
    {
        /// <summary>大单净额绝对值低于这个（元）算没方向。</summary>
        public const long MinNet = 1000000;

        public class R
        {
            public int Level;
            public string Label = "-";
            public string Tip = "";
        }

        public static R Calc(Quote q, long bigNet, bool hasBig)
        {
            var r = new R();
            if (q == null || !q.Valid) return r;
            double pct = q.ChangePct;
            string head = "涨跌 " + (pct >= 0 ? "+" : "") + pct.ToString("F2") + "%";
            if (!hasBig)
            {
                r.Label = "-";
                r.Tip = head + " · 还没有大单数据，暂不评级";
                return r;
            }
            string net = "大单净买 " + (bigNet >= 0 ? "+" : "") + (bigNet / 10000.0).ToString("F0") + "万";
            if (bigNet >= MinNet && pct >= 0) { r.Level = 3; r.Label = "真承接"; }
            else if (bigNet >= MinNet) { r.Level = 2; r.Label = "偏强"; }
            else if (bigNet <= -MinNet && pct < 0) { r.Level = -1; r.Label = "承接弱"; }
            else { r.Level = 0; r.Label = "一般"; }
            r.Tip = head + " · " + net + " → " + r.Label;
            return r;
        }
    }
}
