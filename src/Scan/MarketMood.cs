/*
 * Fetches ranked A-share quotes page by page from a public JSON market-center endpoint into MktRow
 * records, and summarises them into a MarketMood breadth score with a text label. FetchAll or
 * FetchTopByChange loops over FetchPage, and ComputeMood counts advancers, limit moves and ±5%
 * moves, which Score weights and clamps to 0..100.
 */
using System;
using System.Collections.Generic;
namespace ChanAlert.Scan
{
    public class MktRow
    {
        public string Code = "", Name = "";
        public double Price, PreClose, ChangePct, Volume, Amount, Turnover, FloatCap, TotalCap, High, Low, Open;
        public DateTime Time;
        /// <summary>判断是否涨停：主板≥10%、创业板/科创板≥20%、ST≥5%</summary>
        public bool IsLimitUp
        {
            get
            {
                // ChangePct is in percent, and a 0.15-point tolerance is allowed; for a 9.8 limit,
                // 9.65% or more counts as limit-up.
                double lim = LimitPct(Code, Name);
                return ChangePct >= lim - 0.15;
            }
        }
        /// <summary>
        /// The name check comes first, so an ST ChiNext stock gets 4.9, not 19.8. An
        /// eight-character code such as a prefixed one has its first two characters dropped before
        /// the prefix tests.
        /// </summary>
        public static double LimitPct(string code, string name)
        {
            if (!string.IsNullOrEmpty(name) && name.IndexOf("ST", StringComparison.OrdinalIgnoreCase) >= 0) return 4.9;
            string num = code.Length >= 8 ? code.Substring(2) : code;
            if (code.StartsWith("bj")) return 29.5;
            if (num.StartsWith("300") || num.StartsWith("301") || num.StartsWith("688") || num.StartsWith("689")) return 19.8;
            return 9.8;
        }
    }
    public class MarketMood
    {
        public DateTime Date;
        public int Total, Up, Down, Flat, LimitUp, LimitDown, Up5, Down5;
        public double AvgChange, TotalAmount;
        /// <summary>
        /// An empty sample scores a neutral 50. Example: with 5000 stocks and 3000 up, breadth adds
        /// 24. Fifty limit-ups add the 30 cap, five limit-downs subtract 10, 100 stocks up 5% add
        /// the 15 cap, and 20 down 5% subtract 5, for 54, which reads as 中性.
        /// </summary>
        public double Score
        {
            get
            {
                if (Total == 0) return 50;
                double s = 0;
                s += 40.0 * Up / Total;
                s += Math.Min(30, LimitUp * 1.2);
                s -= Math.Min(25, LimitDown * 2.0);
                s += Math.Min(15, Up5 * 0.25);
                s -= Math.Min(15, Down5 * 0.25);
                // Clamping keeps the score within 0..100 whatever the counts.
                if (s < 0) s = 0; if (s > 100) s = 100;
                return s;
            }
        }
        public string MoodText
        {
            get
            {
                double s = Score;
                if (s >= 75) return "强势(情绪高潮)";
                if (s >= 60) return "偏强";
                if (s >= 45) return "中性";
                if (s >= 30) return "偏弱";
                return "冰点(情绪低点)";
            }
        }
    }
    public static class MarketRank
    {
        public const int TotalStocks = 5561;
        public static List<MktRow> FetchPage(int page, int num, string sort, bool asc)
        {
            string url = "https://vip.stock.finance.sina.com.cn/quotes_service/api/json_v2.php/Market_Center.getHQNodeData?page=" + page + "&num=" + num + "&sort=" + sort + "&asc=" + (asc ? "1" : "0") + "&node=hs_a&symbol=&_s_r_a=page";
            string json = Data.MarketData.HttpGet(url, "https://finance.sina.com.cn/");
            var root = Data.Js.Parse(json);
            var list = new List<MktRow>();
            if (!root.IsArr) return list;
            for (int i = 0; i < root.Count; i++)
            {
                var it = root[i];
                var r = new MktRow();
                string sym = it["symbol"].AsString();
                r.Code = Data.MarketData.Normalize(sym.Length > 0 ? sym : it["code"].AsString());
                // Rows whose normalized code is shorter than eight characters are dropped.
                if (r.Code.Length < 8) continue;
                r.Name = it["name"].AsString();
                r.Price = it["trade"].AsDouble();
                r.PreClose = it["settlement"].AsDouble();
                r.ChangePct = it["changepercent"].AsDouble();
                r.Open = it["open"].AsDouble(); r.High = it["high"].AsDouble(); r.Low = it["low"].AsDouble();
                r.Volume = it["volume"].AsDouble();
                r.Amount = it["amount"].AsDouble();
                r.Turnover = it["turnoverratio"].AsDouble();
                // Both market-cap fields are multiplied by 10000 before storage.
                r.FloatCap = it["nmc"].AsDouble() * 10000.0;
                r.TotalCap = it["mktcap"].AsDouble() * 10000.0;
                list.Add(r);
            }
            return list;
        }
        /// <summary>取涨幅Top n</summary>
        public static List<MktRow> FetchTopByChange(int n)
        {
            var all = new List<MktRow>();
            // Pages are rounded up and not trimmed: n = 250 fetches three pages, so up to 300 rows
            // come back.
            int pages = (n + 99) / 100;
            for (int p = 1; p <= pages; p++)
            {
                var pl = FetchPage(p, 100, "changepercent", false);
                if (pl.Count == 0) break;
                all.AddRange(pl);
            }
            return all;
        }
        public static List<MktRow> FetchAll(int pages, Action<int> progress)
        {
            var all = new List<MktRow>();
            // A non-positive pages value falls back to 56 pages.
            int n = pages > 0 ? pages : 56;
            for (int p = 1; p <= n; p++)
            {
                if (progress != null) progress(p);
                List<MktRow> pl;
                // Any fetch error ends the loop and keeps the rows gathered so far.
                try { pl = FetchPage(p, 100, "changepercent", false); }
                catch { break; }
                if (pl.Count == 0) break;
                all.AddRange(pl);
            }
            return all;
        }
        public static MarketMood ComputeMood(List<MktRow> all)
        {
            var m = new MarketMood();
            m.Total = all.Count;
            double sum = 0;
            foreach (var r in all)
            {
                sum += r.ChangePct;
                // Moves within ±0.01% count as flat.
                if (r.ChangePct > 0.01) m.Up++;
                else if (r.ChangePct < -0.01) m.Down++;
                else m.Flat++;
                if (r.IsLimitUp) m.LimitUp++;
                // Limit-down mirrors IsLimitUp: a 9.8 limit counts changes of −9.65% or lower.
                if (r.ChangePct <= -LimitPctLimit(r) + 0.15) m.LimitDown++;
                if (r.ChangePct >= 5) m.Up5++;
                if (r.ChangePct <= -5) m.Down5++;
                m.TotalAmount += r.Amount;
            }
            if (all.Count > 0) m.AvgChange = sum / all.Count;
            // The total turnover amount is divided by 1e8.
            m.TotalAmount = m.TotalAmount / 1.0e8;
            m.Date = DateTime.Now;
            return m;
        }
        private static double LimitPctLimit(MktRow r) { return MktRow.LimitPct(r.Code, r.Name); }
    }
}
