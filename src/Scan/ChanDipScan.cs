using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// PT缠论盘中低吸：近期涨停过的票（+ 调用方给的自选）跑日线缠论，
    /// 取最后一个笔中枢的下沿 ZD 当支撑，现价回到支撑附近就是低吸候选。
    /// 止损 = 中枢支撑 × 0.98；止盈 = 买入价 × 1.12；低吸价 = min(现价, 支撑 × 1.02)。
    /// 文件：dip_watch.tsv（跟踪表）、dip_stopped.tsv（收盘止损出局流水）、dip_scan\yyyy-MM-dd.tsv（当天扫描结果）。
    /// </summary>
    public static class ChanDipScan
    {
        public const double StopRatio = 0.98;      // 止损 = 中枢支撑 × 0.98
        public const double TargetRatio = 1.12;    // 止盈 = 买入价 × 1.12
        public const double DipRatio = 1.02;       // 低吸线 = 中枢支撑 × 1.02
        public const double NearPct = 8.0;         // 现价在支撑上方 8% 以内才进候选
        public const int SignalWithinBars = 10;    // "近期缠论买点"的窗口（日线根数）

        public class StopFlag : ChanPickScan.StopFlag { }

        public class Hit
        {
            public string Code = "", Name = "";
            public bool Ok;                          // 现在就在低吸区（可低吸）
            public double Price, ChangePct, Score;
            public double Support, Resist;           // 最后一个中枢 ZD / ZG
            public double StopPrice, TargetPrice, DipPrice;
            public string ZsText = "";               // 中枢起止日
            public string Pullback = "";             // 最后一笔方向
            public string SignalText = "";           // 近期缠论买点
        }

        public class WatchItem
        {
            public string Code = "", Name = "", BuyDate = "";   // BuyDate: yyyy-MM-dd
            public double BuyPrice, Support, StopPrice, Target, DipPrice;
        }

        public class StopOutRow
        {
            public string Code = "", Name = "", BuyDate = "", OutDate = "", State = "";
            public double BuyPrice, StopPrice, OutPrice, ProfitPct;   // ProfitPct 是小数（0.035 = 3.5%）
            public int HoldDays;
        }

        private static readonly object _fileLock = new object();

        // ============================================================ 扫描

        /// <summary>扫一遍：可低吸的在前，其余按评分排。结果同时存成当天的扫描文件（LoadDay 读回）。</summary>
        public static List<Hit> Run(List<string> extra, Action<string> log, Action<int, int> progress, StopFlag stop)
        {
            var hits = new List<Hit>();
            var pool = new List<string>();
            var seen = new HashSet<string>();
            try
            {
                List<LiveZt> live = FastZtScan.Scan(ChanPickScan.ZtWindowTradeDays, true, log);
                if (live != null)
                    foreach (LiveZt z in live)
                        if (z != null && !string.IsNullOrEmpty(z.Code) && seen.Add(z.Code)) pool.Add(z.Code);
            }
            catch (Exception ex) { ErrLog.Note("ChanDipScan.涨停池", ex); }
            if (pool.Count == 0)
            {
                if (log != null) log("实时扫不到涨停池，改用本地涨停库");
                try
                {
                    List<ZtRecord> recs = ZtHistory.RecentStocksTradeDays(ChanPickScan.ZtWindowTradeDays);
                    if (recs != null)
                        foreach (ZtRecord r in recs)
                            if (r != null && !string.IsNullOrEmpty(r.Code) && seen.Add(r.Code)) pool.Add(r.Code);
                }
                catch (Exception ex) { ErrLog.Note("ChanDipScan.本地库", ex); }
            }
            if (extra != null)
                foreach (string c in extra)
                    if (!string.IsNullOrEmpty(c) && seen.Add(c)) pool.Add(c);
            if (pool.Count == 0) { if (log != null) log("候选池是空的（近期涨停池和自选都没有票）。"); return hits; }
            if (log != null) log("候选 " + pool.Count + " 只，逐只跑日线缠论找中枢支撑 ...");

            Dictionary<string, Quote> qs = null;
            try { qs = MarketData.GetQuotes(pool); } catch (Exception ex) { ErrLog.Note("ChanDipScan.行情", ex); }
            object lk = new object();
            DateTime now = DateTime.Now;
            ScanWorkers.Run(pool.Count, 6, stop, delegate (int i)
            {
                string code = pool[i];
                Quote q = null;
                if (qs != null) qs.TryGetValue(code, out q);
                Hit h = One(code, q, now);
                if (h != null) lock (lk) hits.Add(h);
            }, progress);

            hits.Sort(delegate (Hit a, Hit b)
            {
                if (a.Ok != b.Ok) return a.Ok ? -1 : 1;
                return b.Score.CompareTo(a.Score);
            });
            if (hits.Count > 0) SaveDay(now.Date, hits);
            int ok = 0;
            foreach (Hit h in hits) if (h.Ok) ok++;
            if (log != null)
                log((stop != null && stop.Stopped ? "已停止 · " : "完成 · ") + "靠近中枢支撑 " + hits.Count + " 只，其中可低吸 " + ok + " 只。");
            return hits;
        }

        private static Hit One(string code, Quote q, DateTime now)
        {
            if (Instrument.KindOf(code) != MarketKind.AShare) return null;
            List<Bar> bars = MarketData.GetKline(code, Period.Day, Periods.DefaultLimit(Period.Day));
            if (bars == null || bars.Count < ChanPickScan.BarFloor) return null;
            ChanResult r = ChanSelectionAnalysis.Compute(bars, code, now, false);
            ZhongShu z = r == null ? null : r.LastZhongShu();
            if (z == null || z.ZD <= 0) return null;
            int last = bars.Count - 1;
            bool hasQ = q != null && q.Valid && q.Price > 0;
            double price = hasQ ? q.Price : bars[last].Close;
            if (price <= 0) return null;
            double support = Math.Round(z.ZD, 2);
            double stopLine = Math.Round(support * StopRatio, 2);
            double dist = (price - support) / support * 100.0;
            // 已经跌破止损线的、离支撑太远的都不算候选
            if (price <= stopLine || dist > NearPct) return null;

            var h = new Hit();
            h.Code = code;
            h.Name = hasQ && !string.IsNullOrEmpty(q.Name) ? q.Name : code;
            h.Price = price;
            if (hasQ) h.ChangePct = q.ChangePct;
            else if (last >= 1 && bars[last - 1].Close > 0) h.ChangePct = (bars[last].Close - bars[last - 1].Close) / bars[last - 1].Close * 100.0;
            h.Support = support;
            h.Resist = Math.Round(z.ZG, 2);
            h.StopPrice = stopLine;
            h.DipPrice = BuyPriceOf(support, price);
            h.TargetPrice = Math.Round(h.DipPrice * TargetRatio, 2);
            h.Ok = InDipZone(support, h.DipPrice, price);
            h.ZsText = z.StartTime.ToString("MM-dd") + "~" + z.EndTime.ToString("MM-dd");
            bool down = r.Bis.Count > 0 && r.Bis[r.Bis.Count - 1].Dir < 0;
            h.Pullback = r.Bis.Count == 0 ? "-" : (down ? "↓ 回调笔" : "↑ 上涨笔");
            // 近期正式笔级买点（一买/二买/三买/底背驰）
            Signal buy = null;
            foreach (Signal s in r.Signals)
            {
                if (!SignalJournal.Formal(s)) continue;
                if (s.Kind != SignalKind.Buy1 && s.Kind != SignalKind.Buy2 && s.Kind != SignalKind.Buy3 && s.Kind != SignalKind.BottomDiv) continue;
                if (!r.IsFresh(s, SignalWithinBars)) continue;
                if (buy == null || s.Time > buy.Time) buy = s;
            }
            h.SignalText = buy == null ? "-" : Signal.KindName(buy.Kind) + " " + buy.Time.ToString("MM-dd");
            // 评分：贴近支撑（0~1）+ 正在回调笔 0.5 + 近期有买点 0.5
            double near = 1.0 - Math.Max(0, dist) / NearPct;
            h.Score = Math.Round(Math.Max(0, Math.Min(1, near)) + (down ? 0.5 : 0) + (buy != null ? 0.5 : 0), 2);
            return h;
        }

        // ============================================================ 规则

        /// <summary>低吸价：支撑 × 1.02；现价已经在这条线下面就按现价。没有支撑返回 0。</summary>
        public static double BuyPriceOf(double support, double price)
        {
            if (support <= 0) return 0;
            double line = Math.Round(support * DipRatio, 2);
            return price > 0 && price < line ? Math.Round(price, 2) : line;
        }

        /// <summary>在低吸区：现价不高于低吸价，且还在止损线（支撑 × 0.98）上方。</summary>
        public static bool InDipZone(double support, double buy, double price)
        {
            if (support <= 0 || buy <= 0 || price <= 0) return false;
            return price <= buy && price > Math.Round(support * StopRatio, 2);
        }

        /// <summary>
        /// 跟踪中的卖出判断；prof = 相对买入价的浮动（小数）。
        /// 到止盈价 → 止盈；跌到止损价（支撑 × 0.98）→ 止损；没有支撑止损时按买入价 −Selector.StopLossPct% 判破位；其余持有。
        /// </summary>
        public static string EvalSell(WatchItem w, double price, out double prof)
        {
            prof = 0;
            if (w == null || price <= 0) return "-";
            if (w.BuyPrice > 0) prof = (price - w.BuyPrice) / w.BuyPrice;
            double target = w.Target > 0 ? w.Target : (w.BuyPrice > 0 ? Math.Round(w.BuyPrice * TargetRatio, 2) : 0);
            if (target > 0 && price >= target) return "★ 止盈（到 " + target.ToString("0.00") + "）";
            if (w.StopPrice > 0)
            {
                if (price <= w.StopPrice) return "✖ 止损（破 " + w.StopPrice.ToString("0.00") + "）";
            }
            else if (w.BuyPrice > 0)
            {
                double line = Math.Round(w.BuyPrice * (1 - Selector.StopLossPct / 100.0), 2);
                if (price <= line) return "✖ 破位（破 " + line.ToString("0.00") + "）";
            }
            return "持有";
        }

        public static bool IsStopOut(string state)
        {
            return !string.IsNullOrEmpty(state) && (state.IndexOf("止损") >= 0 || state.IndexOf("破位") >= 0);
        }

        /// <summary>工作日 15:00 以后算收盘。</summary>
        public static bool AfterClose(DateTime n)
        {
            return ScanHistory.IsTradingDay(n) && n.TimeOfDay >= new TimeSpan(15, 0, 0);
        }

        /// <summary>持有天数：买入日之后到 day（含）的交易日数，买入当天为 0。</summary>
        public static int HoldDays(WatchItem w, DateTime day)
        {
            if (w == null) return 0;
            DateTime b;
            if (!DateTime.TryParseExact(w.BuyDate ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out b)) return 0;
            int n = 0;
            for (DateTime d = b.Date.AddDays(1); d <= day.Date; d = d.AddDays(1)) if (ScanHistory.IsTradingDay(d)) n++;
            return n;
        }

        // ============================================================ 显示 / 存档

        /// <summary>
        /// 候选表的行：代码, 名称, 状态, 低吸价, 现价, 涨幅%, 距支撑%, 中枢支撑, 中枢上沿, 止损价, 止盈价, 中枢起止, 最后一笔, 近期买点, 评分；
        /// 末尾再放完整代码（当 Tag，不进表格）。
        /// </summary>
        public static List<string[]> HitsToRows(List<Hit> hits)
        {
            var rows = new List<string[]>();
            if (hits == null) return rows;
            foreach (Hit h in hits)
            {
                if (h == null || string.IsNullOrEmpty(h.Code)) continue;
                double dist = h.Support > 0 ? (h.Price - h.Support) / h.Support * 100.0 : 0;
                rows.Add(new string[] {
                    ZtGene.Pure(h.Code), h.Name ?? "",
                    h.Ok ? "✔ 可低吸" : "等回踩",
                    h.DipPrice.ToString("0.00"),
                    h.Price.ToString("F2"),
                    h.ChangePct.ToString("F2"),
                    h.Support > 0 ? dist.ToString("0.0") : "-",
                    h.Support.ToString("0.00"),
                    h.Resist > 0 ? h.Resist.ToString("0.00") : "-",
                    h.StopPrice.ToString("0.00"),
                    h.TargetPrice.ToString("0.00"),
                    h.ZsText ?? "", h.Pullback ?? "", h.SignalText ?? "",
                    h.Score > 0 ? h.Score.ToString("0.00") : "-",
                    h.Code
                });
            }
            return rows;
        }

        private static string Dir() { return AppConfig.BaseDir(); }
        private static string WatchPath() { return Path.Combine(Dir(), "dip_watch.tsv"); }
        public static string GetStopOutPath() { return Path.Combine(Dir(), "dip_stopped.tsv"); }
        private static string DayPath(DateTime day) { return Path.Combine(Path.Combine(Dir(), "dip_scan"), day.ToString("yyyy-MM-dd") + ".tsv"); }

        public static List<WatchItem> LoadWatch()
        {
            var list = new List<WatchItem>();
            lock (_fileLock)
            {
                try
                {
                    string p = WatchPath();
                    if (!File.Exists(p)) return list;
                    foreach (string line in File.ReadAllLines(p, Encoding.UTF8))
                    {
                        string[] f = line.Split('\t');
                        if (f.Length < 8 || f[0].Length == 0) continue;
                        var w = new WatchItem();
                        w.Code = f[0]; w.Name = f[1]; w.BuyDate = f[2];
                        w.BuyPrice = Num(f[3]); w.Support = Num(f[4]); w.StopPrice = Num(f[5]); w.Target = Num(f[6]); w.DipPrice = Num(f[7]);
                        list.Add(w);
                    }
                }
                catch (Exception ex) { ErrLog.Note("ChanDipScan.LoadWatch", ex); }
            }
            return list;
        }

        public static void SaveWatch(List<WatchItem> list)
        {
            var sb = new StringBuilder();
            if (list != null)
                foreach (WatchItem w in list)
                {
                    if (w == null || string.IsNullOrEmpty(w.Code)) continue;
                    sb.Append(Join(Clean(w.Code), Clean(w.Name), Clean(w.BuyDate), Fmt(w.BuyPrice), Fmt(w.Support), Fmt(w.StopPrice), Fmt(w.Target), Fmt(w.DipPrice))).Append("\r\n");
                }
            lock (_fileLock) WriteAll(WatchPath(), sb.ToString());
        }

        /// <summary>出局流水追加写（新文件先写一行表头）。</summary>
        public static void SaveStopOut(List<StopOutRow> rows)
        {
            if (rows == null || rows.Count == 0) return;
            lock (_fileLock)
            {
                string p = GetStopOutPath();
                var sb = new StringBuilder();
                if (!File.Exists(p)) sb.Append("出局日\t代码\t名称\t买入日\t买入价\t止损价\t出局价\t浮动%\t持有天\t状态\r\n");
                foreach (StopOutRow r in rows)
                {
                    if (r == null) continue;
                    sb.Append(Join(Clean(r.OutDate), Clean(r.Code), Clean(r.Name), Clean(r.BuyDate), Fmt(r.BuyPrice), Fmt(r.StopPrice),
                        Fmt(r.OutPrice), (r.ProfitPct * 100).ToString("0.00", CultureInfo.InvariantCulture), r.HoldDays.ToString(), Clean(r.State))).Append("\r\n");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(p)));
                File.AppendAllText(p, sb.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>读某一天存下的扫描结果；没有返回空表。</summary>
        public static List<Hit> LoadDay(DateTime day)
        {
            var list = new List<Hit>();
            lock (_fileLock)
            {
                string p = DayPath(day);
                if (!File.Exists(p)) return list;
                foreach (string line in File.ReadAllLines(p, Encoding.UTF8))
                {
                    string[] f = line.Split('\t');
                    if (f.Length < 14 || f[0].Length == 0) continue;
                    var h = new Hit();
                    h.Code = f[0]; h.Name = f[1]; h.Ok = f[2] == "1";
                    h.Price = Num(f[3]); h.ChangePct = Num(f[4]); h.Score = Num(f[5]);
                    h.Support = Num(f[6]); h.Resist = Num(f[7]); h.StopPrice = Num(f[8]); h.TargetPrice = Num(f[9]); h.DipPrice = Num(f[10]);
                    h.ZsText = f[11]; h.Pullback = f[12]; h.SignalText = f[13];
                    list.Add(h);
                }
            }
            return list;
        }

        private static void SaveDay(DateTime day, List<Hit> hits)
        {
            try
            {
                var sb = new StringBuilder();
                foreach (Hit h in hits)
                    sb.Append(Join(Clean(h.Code), Clean(h.Name), h.Ok ? "1" : "0", Fmt(h.Price), Fmt(h.ChangePct), Fmt(h.Score),
                        Fmt(h.Support), Fmt(h.Resist), Fmt(h.StopPrice), Fmt(h.TargetPrice), Fmt(h.DipPrice),
                        Clean(h.ZsText), Clean(h.Pullback), Clean(h.SignalText))).Append("\r\n");
                lock (_fileLock) WriteAll(DayPath(day), sb.ToString());
            }
            catch (Exception ex) { ErrLog.Note("ChanDipScan.SaveDay", ex); }
        }

        /// <summary>先写临时文件再替换。</summary>
        private static void WriteAll(string p, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(p)));
            string tmp = p + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(p)) File.Delete(p);
            File.Move(tmp, p);
        }

        private static string Join(params string[] f) { return string.Join("\t", f); }
        private static string Clean(string s) { return string.IsNullOrEmpty(s) ? "" : s.Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }
        private static string Fmt(double v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }
        private static double Num(string s)
        {
            double v;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
    }
}
