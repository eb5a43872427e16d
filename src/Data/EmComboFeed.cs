using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 东方财富实盘组合（"大神"）接口：排行榜、组合详情/持仓、调仓流水、收益曲线。
    /// 全部走 GET {Api}?type=...&amp;appVer=9001000，回 {"result":"0","message":"","data":...}；result 不是 "0" 算失败。
    /// 调仓流水只认东财登录态的 userid（外部"授权工具"写进 em_auth.txt 的 reqUserId=）。
    /// 每次调用后立刻读 LastError（按线程分开存）。
    /// </summary>
    public static class EmComboFeed
    {
        public const string Api = "https://emdcspzhapi.dfcfs.cn/rtV1";
        const string Referer = "https://groupwap.eastmoney.com/";
        const int PageSize = 20;              // 排行榜每页条数（接口上限）

        public class Guru
        {
            public int Rank;
            public string Name = "", Nick = "", Label = "", Zjzh = "", RateTitle = "";
            public double Rate;
            public double MaxDD = double.NaN;   // NaN = 没算
            public double Assets = double.NaN;  // NaN = 没算
            public int Concern;
        }

        public class Pos
        {
            public string Code = "", Name = "";
            public double Weight, Price, Pnl, Cost;   // Weight/Pnl 单位 %
        }

        public class Change
        {
            public DateTime Time;
            public string TradeDate = "", Zjzh = "", GuruName = "", Action = "", Code = "", StockName = "";
            public string BeforeTxt = "", AfterTxt = "", Cwhj = "";
            public double Before = double.NaN, After = double.NaN, Amount = double.NaN, Ratio = double.NaN;
            public double Price, Pnl;
        }

        public class AssetInfo
        {
            public bool Ok;
            public double TotalAssets = double.NaN;
            public List<Pos> Holdings = new List<Pos>();
            public string Message = "";
        }

        public class Detail
        {
            public string Name = "", Nick = "";
            public double Rate = double.NaN;          // 成立以来收益 %
            public List<Pos> Positions = new List<Pos>();
        }

        public class CurvePoint
        {
            public DateTime Date;
            public double Rate;                       // 累计收益 %
        }

        public class AuthInfo
        {
            public bool Ok;
            public string ReqUserId = "";
        }

        [ThreadStatic] static string _err;
        public static string LastError { get { return _err ?? ""; } }

        // ---------------- 排行榜 ----------------

        /// <summary>翻页拉榜单（10004 总榜 / 10001 月榜 / 10003 年榜），最多 max 条；名次按返回顺序。</summary>
        public static List<Guru> RankPaged(int rankType, int max)
        {
            _err = "";
            var list = new List<Guru>();
            int idx = 0;
            while (list.Count < max)
            {
                Js data = Call("type=rt_get_rank&rankType=" + rankType + "&recIdx=" + idx + "&recCnt=" + PageSize + "&rankid=0");
                if (data == null || data.Count == 0) break;
                for (int i = 0; i < data.Count && list.Count < max; i++)
                {
                    Js it = data[i];
                    var g = new Guru
                    {
                        Rank = list.Count + 1,
                        Zjzh = it["zjzh"].AsString(),
                        Name = it["zhuheName"].AsString(),
                        Nick = it["uidNick"].AsString(),
                        Rate = it["rateForApp"].AsDouble(),
                        RateTitle = it["rateTitle"].AsString(),
                        Concern = it["concernCnt"].AsInt()
                    };
                    var labels = new List<string>();
                    foreach (string k in new[] { "label1", "label2", "label3" })
                        if (it[k].AsString().Length > 0) labels.Add(it[k].AsString());
                    g.Label = string.Join("、", labels.ToArray());
                    if (g.Zjzh.Length > 0) list.Add(g);
                }
                if (data.Count < PageSize) break;
                idx += data.Count;
            }
            if (list.Count == 0 && _err.Length == 0) _err = "榜单是空的";
            return list;
        }

        public static string WindowName(int window)
        {
            switch (window)
            {
                case 1: return "近1月";
                case 2: return "近3月";
                case 3: return "近半年";
                case 4: return "近1年";
                case 5: return "近1周";
            }
            return "成立以来";
        }

        /// <summary>
        /// 全榜筛选：收益曲线在窗口内的最大回撤 &lt; mddMax（%），amtMin &gt; 0 时再要求反推的实盘金额 ≥ amtMin。
        /// 3 个线程并行算；progress 报进度。结果按名次排。
        /// </summary>
        public static List<Guru> FilterRank(int rankType, double mddMax, int window, int max, double amtMin, Action<string> progress)
        {
            List<Guru> all = RankPaged(rankType, max);
            var hits = new List<Guru>();
            if (all.Count == 0) return hits;
            object lk = new object();
            int next = -1, done = 0;
            ThreadStart work = delegate
            {
                int i;
                while ((i = Interlocked.Increment(ref next)) < all.Count)
                {
                    Guru g = all[i];
                    bool ok = false;
                    try
                    {
                        List<CurvePoint> curve = GetYieldCurve(g.Zjzh, window);
                        if (curve != null && curve.Count >= 2) g.MaxDD = MaxDrawdown(curve);
                        ok = !double.IsNaN(g.MaxDD) && g.MaxDD < mddMax;
                        if (ok && amtMin > 0)
                        {
                            AssetInfo a = GetAsset(g.Zjzh);
                            if (a.Ok) g.Assets = a.TotalAssets;
                            ok = a.Ok && a.TotalAssets >= amtMin;
                        }
                    }
                    catch (Exception e) { ErrLog.Note("EmComboFeed.FilterRank", e); }
                    int d, h;
                    lock (lk) { if (ok) hits.Add(g); d = ++done; h = hits.Count; }
                    if (progress != null && (d % 10 == 0 || d == all.Count))
                        progress("筛选中 " + d + "/" + all.Count + "，已符合 " + h + " 个（" + WindowName(window) + "回撤 < " + mddMax + "%）…");
                }
            };
            var threads = new List<Thread>();
            for (int t = 0; t < 3; t++) { var th = new Thread(work) { IsBackground = true }; threads.Add(th); th.Start(); }
            foreach (Thread th in threads) th.Join();
            hits.Sort(delegate(Guru a, Guru b) { return a.Rank.CompareTo(b.Rank); });
            return hits;
        }

        /// <summary>累计收益曲线的最大回撤（%，正数）。</summary>
        static double MaxDrawdown(List<CurvePoint> curve)
        {
            double peak = double.MinValue, mdd = 0;
            foreach (CurvePoint p in curve)
            {
                double eq = 1 + p.Rate / 100.0;
                if (eq > peak) peak = eq;
                if (peak > 0) mdd = Math.Max(mdd, (peak - eq) / peak * 100.0);
            }
            return mdd;
        }

        // ---------------- 组合详情 / 持仓 ----------------

        /// <summary>组合详情：名称、作者、成立以来收益、当前持仓。查不到返回 null。</summary>
        public static Detail GetDetail(string zjzh)
        {
            _err = "";
            Js data = Call("type=rt_zhuhe_detail72&zh=" + Uri.EscapeDataString(zjzh ?? ""));
            if (data == null) return null;
            Js det = data["detail"];
            if (!det.Exists) { _err = "查不到这个组合"; return null; }
            var d = new Detail { Name = det["zuheName"].AsString(), Nick = det["uidNick"].AsString(), Rate = det["rate"].AsDouble() };
            Js ps = data["position"];
            for (int i = 0; i < ps.Count; i++) d.Positions.Add(ToPos(ps[i]));
            return d;
        }

        /// <summary>当前持仓快照（代码 → 持仓，代码不分大小写）；失败返回 null。</summary>
        public static Dictionary<string, Pos> Snapshot(string zjzh)
        {
            Detail d = GetDetail(zjzh);
            if (d == null) return null;
            var mp = new Dictionary<string, Pos>(StringComparer.OrdinalIgnoreCase);
            foreach (Pos p in d.Positions) if (p.Code.Length > 0) mp[p.Code] = p;
            return mp;
        }

        /// <summary>
        /// 实盘总资产 + 持仓。接口不直接给金额：用各持仓的持股数(holdNum)×现价 除以 它们的仓位%之和反推。
        /// 反推不出来（没给持股数 / 空仓）时 Ok=false，Message 写原因。
        /// </summary>
        public static AssetInfo GetAsset(string zjzh)
        {
            _err = "";
            var a = new AssetInfo();
            Js data = Call("type=rt_zhuhe_detail72&zh=" + Uri.EscapeDataString(zjzh ?? ""));
            if (data == null) { a.Message = _err; return a; }
            Js ps = data["position"];
            double value = 0, weight = 0;
            for (int i = 0; i < ps.Count; i++)
            {
                Pos p = ToPos(ps[i]);
                a.Holdings.Add(p);
                double qty = ps[i]["holdNum"].AsDouble();
                if (qty > 0 && p.Price > 0 && p.Weight > 0) { value += qty * p.Price; weight += p.Weight; }
            }
            if (weight <= 0) { a.Message = a.Holdings.Count == 0 ? "空仓，实盘金额反推不出来" : "接口没给持股数，实盘金额反推不出来"; return a; }
            a.TotalAssets = value / (weight / 100.0);
            a.Ok = true;
            return a;
        }

        static Pos ToPos(Js it)
        {
            return new Pos
            {
                Code = it["__code"].AsString(),
                Name = it["__name"].AsString(),
                Weight = it["positionRateDetail"].AsDouble(),
                Price = it["__zxjg"].AsDouble(),
                Cost = it["cbj"].AsDouble(),
                Pnl = it["webYkRate"].AsDouble()
            };
        }

        /// <summary>收益曲线（日）；kind 同 WindowName 的窗口号，0 = 成立以来全部。失败返回 null。</summary>
        public static List<CurvePoint> GetYieldCurve(string zjzh, int kind)
        {
            _err = "";
            Js data = Call("type=rt_zhuhe_yk_new&zh=" + Uri.EscapeDataString(zjzh ?? "") + "&recIdx=0&recCnt=2000&ykType=1&indexCode=000300");
            if (data == null) return null;
            var list = new List<CurvePoint>();
            for (int i = 0; i < data.Count; i++)
            {
                DateTime t;
                if (!ParseDay(data[i]["rq"].AsString(), out t)) continue;
                list.Add(new CurvePoint { Date = t, Rate = data[i]["rate"].AsDouble() });
            }
            list.Sort(delegate(CurvePoint x, CurvePoint y) { return x.Date.CompareTo(y.Date); });
            if (list.Count == 0 || kind <= 0) return list;
            DateTime end = list[list.Count - 1].Date, from;
            switch (kind)
            {
                case 1: from = end.AddMonths(-1); break;
                case 2: from = end.AddMonths(-3); break;
                case 3: from = end.AddMonths(-6); break;
                case 4: from = end.AddYears(-1); break;
                case 5: from = end.AddDays(-7); break;
                default: return list;
            }
            list.RemoveAll(delegate(CurvePoint p) { return p.Date < from; });
            return list;
        }

        // ---------------- 调仓 ----------------

        public static List<Change> GetChanges(string zjzh, string name, int page, int size)
        {
            return GetChanges(zjzh, name, page, size, double.NaN);
        }

        /// <summary>
        /// 调仓流水（带调仓日期），需要授权；没授权 / 失败返回 null 并写 LastError。
        /// cwhj_mr / cwhj_mc 是买入 / 卖出后的仓位档位（"3成" 或 "15.5%"），cjjg_mr / cjjg_mc 是成交价。
        /// </summary>
        public static List<Change> GetChanges(string zjzh, string name, int page, int size, double totalAssets)
        {
            _err = "";
            AuthInfo au = Auth();
            if (!au.Ok) { _err = "未授权（没有东财登录态），拿不到调仓流水"; return null; }
            Js data = Call("type=rt_hold_change72&zh=" + Uri.EscapeDataString(zjzh ?? "") + "&recIdx=" + (page + 1) + "&recCnt=" + size
                           + "&reqUserId=" + Uri.EscapeDataString(au.ReqUserId));
            if (data == null) return null;
            var list = new List<Change>();
            for (int i = 0; i < data.Count; i++)
            {
                Js it = data[i];
                string mr = it["cwhj_mr"].AsString().Trim(), mc = it["cwhj_mc"].AsString().Trim();
                bool buy = mr.Length > 0 && mr != "-";
                bool sell = !buy && mc.Length > 0 && mc != "-";
                if (!buy && !sell) continue;
                var c = new Change
                {
                    Zjzh = zjzh, GuruName = name ?? "",
                    Code = it["stkMktCode"].AsString(), StockName = it["stkName"].AsString(),
                    Action = buy ? "买入" : "卖出",
                    Cwhj = buy ? mr : mc,
                    Price = it[buy ? "cjjg_mr" : "cjjg_mc"].AsDouble()
                };
                c.AfterTxt = c.Cwhj;
                c.After = ParseLevel(c.Cwhj);
                if (sell && c.After == 0) c.Action = "清仓";
                DateTime t;
                if (ParseDay(it["tzrq"].AsString(), out t)) { c.TradeDate = t.ToString("yyyy-MM-dd"); c.Time = t; }
                list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// 两次持仓快照比对：新出现=买入，消失=清仓，仓位变动 ≥ 1 个百分点=加仓/减仓。
        /// totalAssets 已知时估算金额 = 变动仓位 × 总资产。没有调仓日期。
        /// </summary>
        public static List<Change> DiffSnapshots(string zjzh, string name, Dictionary<string, Pos> prev, Dictionary<string, Pos> cur, double totalAssets)
        {
            var list = new List<Change>();
            if (prev == null || cur == null) return list;
            var codes = new List<string>(cur.Keys);
            foreach (string k in prev.Keys) if (!cur.ContainsKey(k)) codes.Add(k);
            foreach (string code in codes)
            {
                Pos a, b;
                prev.TryGetValue(code, out a);
                cur.TryGetValue(code, out b);
                double before = a == null ? 0 : a.Weight, after = b == null ? 0 : b.Weight;
                double delta = after - before;
                string act;
                if (a == null) act = "买入";
                else if (b == null) act = "清仓";
                else if (Math.Abs(delta) < 1.0) continue;
                else act = delta > 0 ? "加仓" : "减仓";
                Pos p = b ?? a;
                list.Add(new Change
                {
                    Time = DateTime.Now, Zjzh = zjzh, GuruName = name ?? "", Action = act,
                    Code = p.Code, StockName = p.Name, Before = before, After = after,
                    Price = p.Price, Cwhj = after.ToString("F2") + "%", Ratio = Math.Abs(delta) / 100.0,
                    Amount = double.IsNaN(totalAssets) ? double.NaN : Math.Abs(delta) / 100.0 * totalAssets
                });
            }
            return list;
        }

        /// <summary>"3成" → 30，"15.5%" → 15.5；认不出 → NaN。</summary>
        static double ParseLevel(string s)
        {
            double v;
            s = (s ?? "").Trim();
            if (s.EndsWith("成") && double.TryParse(s.Substring(0, s.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v * 10;
            if (s.EndsWith("%") && double.TryParse(s.Substring(0, s.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            return double.NaN;
        }

        static bool ParseDay(string s, out DateTime t)
        {
            return DateTime.TryParseExact((s ?? "").Trim(), new[] { "yyyyMMdd", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out t);
        }

        // ---------------- 授权（东财登录态） ----------------

        static AuthInfo _auth;
        static readonly object _authLock = new object();

        /// <summary>读授权工具写下的 em_auth.txt（reqUserId=...）；结果缓存到 ClearAuth。</summary>
        public static AuthInfo Auth()
        {
            lock (_authLock)
            {
                if (_auth != null) return _auth;
                var a = new AuthInfo();
                try
                {
                    string path = Path.Combine(Home(), "em_auth.txt");
                    if (File.Exists(path))
                        foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                        {
                            int i = line.IndexOf('=');
                            if (i > 0 && line.Substring(0, i).Trim().Equals("reqUserId", StringComparison.OrdinalIgnoreCase))
                                a.ReqUserId = line.Substring(i + 1).Trim();
                        }
                }
                catch (Exception e) { ErrLog.Note("EmComboFeed.Auth", e); }
                a.Ok = a.ReqUserId.Length > 0;
                _auth = a;
                return a;
            }
        }

        public static void ClearAuth()
        {
            lock (_authLock) _auth = null;
        }

        // ---------------- 杂项 ----------------

        /// <summary>2.5e8 → "2.50 亿"，35000 → "3.50 万"，NaN → ""。</summary>
        public static string FmtMoneyStatic(double v)
        {
            if (double.IsNaN(v)) return "";
            double a = Math.Abs(v);
            if (a >= 1e8) return (v / 1e8).ToString("F2") + " 亿";
            if (a >= 1e4) return (v / 1e4).ToString("F2") + " 万";
            return v.ToString("F0") + " 元";
        }

        static string Home()
        {
            string h = null;
            try { h = Environment.GetEnvironmentVariable("CHANALERT_HOME"); } catch { }
            if (!string.IsNullOrEmpty(h) && Directory.Exists(h)) return h;
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>GET 一次并取出 data；失败返回 null，LastError 写原因。</summary>
        static Js Call(string query)
        {
            string body;
            try { body = MarketData.HttpGet(Api + "?" + query + "&appVer=9001000", Referer); }
            catch (Exception e) { _err = "连不上东财：" + e.Message; return null; }
            Js root = Js.Parse(body);
            if (root["result"].AsString() != "0")
            {
                string msg = root["message"].AsString();
                _err = msg.Length > 0 ? msg : "东财返回异常：" + (body == null ? "" : body.Length > 120 ? body.Substring(0, 120) : body);
                return null;
            }
            return root["data"];
        }
    }
}
