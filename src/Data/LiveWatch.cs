using System;
using System.Collections.Generic;
using System.Diagnostics;
using ChanAlert.Core;
using ChanAlert.Scan;

namespace ChanAlert.Data
{
    /// <summary>实时监听行的来源页。</summary>
    public enum WatchFrom { 其它, 弱转强, PT弱转强, 进一进二 }

    /// <summary>
    /// 扫描页的实时监听：各页登记的票（ResetFrom），Refresh 用全市场快照填行情、
    /// 用逐笔成交统计主买/净买和大单模式，再给出信号。
    /// </summary>
    public static class LiveWatch
    {
        /// <summary>行情刷新开关；关掉后扫描页不再调 Refresh。</summary>
        public static bool Enabled = true;

        static readonly object Sync = new object();
        static readonly Dictionary<WatchFrom, List<string>> Sets = new Dictionary<WatchFrom, List<string>>();
        static readonly Dictionary<string, LiveRow> Rows = new Dictionary<string, LiveRow>();
        static readonly Dictionary<string, DateTime> TickTried = new Dictionary<string, DateTime>();
        /// <summary>一轮刷新里逐笔统计最多花的时间（毫秒），没轮到的下一轮优先。</summary>
        const int TickBudgetMs = 8000;

        public static int Count { get { lock (Sync) return Rows.Count; } }

        static string Key(string code)
        {
            string c = MarketData.Normalize(code);
            return string.IsNullOrEmpty(c) ? (code ?? "").Trim() : c;
        }

        public static LiveRow Get(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            LiveRow r;
            lock (Sync) return Rows.TryGetValue(Key(code), out r) ? r : null;
        }

        /// <summary>替换某一页登记的票；空列表 = 清掉这一页。</summary>
        public static void ResetFrom(WatchFrom from, List<string> codes, List<string> names)
        {
            lock (Sync)
            {
                var set = new List<string>();
                for (int i = 0; codes != null && i < codes.Count; i++)
                {
                    if (string.IsNullOrEmpty(codes[i])) continue;
                    string k = Key(codes[i]);
                    if (set.Contains(k)) continue;
                    set.Add(k);
                    LiveRow r;
                    if (!Rows.TryGetValue(k, out r)) Rows[k] = r = new LiveRow { Code = k, From = from };
                    string nm = names != null && i < names.Count ? names[i] : null;
                    if (!string.IsNullOrEmpty(nm)) r.Name = nm;
                }
                Sets[from] = set;
                var keep = new HashSet<string>();
                foreach (var s in Sets.Values) foreach (var k in s) keep.Add(k);
                foreach (var k in new List<string>(Rows.Keys))
                    if (!keep.Contains(k)) { Rows.Remove(k); TickTried.Remove(k); }
                    else if (!Sets.ContainsKey(Rows[k].From) || !Sets[Rows[k].From].Contains(k))
                        foreach (var kv in Sets) if (kv.Value.Contains(k)) { Rows[k].From = kv.Key; break; }
            }
        }

        /// <summary>刷新一轮（后台线程调用）：快照行情 → 逐笔大单 → 信号。</summary>
        public static void Refresh()
        {
            if (!Enabled) return;
            List<LiveRow> rows;
            lock (Sync) rows = new List<LiveRow>(Rows.Values);
            if (rows.Count == 0) return;

            Dictionary<string, Tdx7709.Snap> snap = null;
            try { snap = MarketSnapshot.All(); }
            catch (Exception ex) { ErrLog.Note("LiveWatch.Snapshot", ex); }
            DateTime now = DateTime.Now;
            foreach (var r in rows)
            {
                Tdx7709.Snap s;
                if (snap == null || !snap.TryGetValue(r.Code, out s) || s == null)
                {
                    r.Err = snap == null ? "全市场快照取不到" : "快照里没有这只票";
                    continue;
                }
                r.Price = s.Price; r.PreClose = s.PreClose; r.ChangePct = s.ChangePct;
                r.Open = s.Open; r.High = s.High; r.Low = s.Low;
                r.Turnover = s.Turnover; r.VolRatio = s.VolRatio; r.RiseSpeed = s.RiseSpeed; r.Bid1 = s.Bid1;
                r.TotalHand = s.TotalHand; r.Amount = s.Amount;
                r.At = now; r.Err = "";
            }

            // 逐笔：最久没取过的先取，超出时间预算的留到下一轮
            lock (Sync)
                rows.Sort(delegate(LiveRow a, LiveRow b) { return Tried(a.Code).CompareTo(Tried(b.Code)); });
            var sw = Stopwatch.StartNew();
            foreach (var r in rows)
            {
                if (sw.ElapsedMilliseconds > TickBudgetMs) break;
                lock (Sync) TickTried[r.Code] = DateTime.Now;
                BigOrderStat st;
                try { st = TickBigOrder.StatMain(r.Code, 0, 0, TickBigOrder.PT_MODE_SPAN7_MID); }
                catch (Exception ex) { r.Err = ex.Message; continue; }
                if (st.Err.Length > 0) { if (!r.TickOk) r.Err = st.Err; continue; }
                r.MaxBuy = st.MaxBuyAmount; r.MaxSell = st.MaxSellAmount; r.NetBuy = st.NetBuy;
                r.TickCount = st.TickCount; r.BigCount = st.MainBuyCount; r.BigSum = st.MainBuySum;
                r.TickAt = st.LastTime; r.TickOk = true;
                r.PtMode = TickBigOrder.MatchPtMode(st, UpPrice(r));
            }
            foreach (var r in rows) SetSignal(r);
        }

        static DateTime Tried(string code)
        {
            DateTime t;
            return TickTried.TryGetValue(code, out t) ? t : DateTime.MinValue;
        }

        static double UpPrice(LiveRow r)
        {
            return r.PreClose > 0 ? Math.Round(r.PreClose * (1 + ZtGene.LimitPct(r.Code) / 100.0), 2) : 0;
        }

        /// <summary>
        /// 信号：封涨停 3 级；命中大单模式 3 级；净买且单笔 ≥500 万 2 级；涨速 ≥2% 2 级；
        /// 净买 1 级；净卖 0 级。
        /// </summary>
        static void SetSignal(LiveRow r)
        {
            double up = UpPrice(r);
            string sig = ""; int lv = 0;
            if (up > 0 && r.Price >= up - 0.001) { sig = "封涨停"; lv = 3; }
            else if (r.TickOk && r.PtMode > 0) { sig = "大单模式" + r.PtMode; lv = 3; }
            else if (r.TickOk && r.NetBuy > 0 && r.MaxBuy >= TickBigOrder.PT_MODE_SPAN6_BIG) { sig = "大单买入"; lv = 2; }
            else if (r.RiseSpeed >= 2) { sig = "快速拉升"; lv = 2; }
            else if (r.TickOk && r.NetBuy > 0) { sig = "净买入"; lv = 1; }
            else if (r.TickOk && r.NetBuy < 0) { sig = "净卖出"; lv = 0; }
            r.Signal = sig; r.SignalLevel = lv;
        }
    }
}
