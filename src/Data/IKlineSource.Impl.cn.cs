using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>沪深京代码 "sh600519" → 小写代码；不是 sh/sz/bj + 6 位数字时返回 null。</summary>
    internal static class CnCode
    {
        public static string Of(string marketCode)
        {
            string c = (marketCode ?? "").Trim().ToLowerInvariant();
            if (c.Length != 8) return null;
            if (!c.StartsWith("sh") && !c.StartsWith("sz") && !c.StartsWith("bj")) return null;
            return MarketData.IsAllDigits(c.Substring(2)) ? c : null;
        }

        /// <summary>日线合成周线（按周一分组），每根周线用本周最后一个交易日的时间。输入须按时间正序。</summary>
        public static List<Bar> ToWeek(List<Bar> day)
        {
            var list = new List<Bar>();
            Bar cur = null;
            DateTime curMon = DateTime.MinValue;
            foreach (Bar b in day)
            {
                DateTime d = b.Time.Date;
                DateTime mon = d.AddDays(-(((int)d.DayOfWeek + 6) % 7));
                if (cur == null || mon != curMon)
                {
                    cur = new Bar(b.Time, b.Open, b.High, b.Low, b.Close, b.Volume, b.Amount);
                    list.Add(cur);
                    curMon = mon;
                }
                else
                {
                    if (b.High > cur.High) cur.High = b.High;
                    if (b.Low < cur.Low) cur.Low = b.Low;
                    cur.Close = b.Close;
                    cur.Time = b.Time;
                    cur.Volume += b.Volume;
                    cur.Amount += b.Amount;
                }
            }
            return list;
        }

        /// <summary>只留最新的 limit 根（limit ≤ 0 不裁）。</summary>
        public static List<Bar> Tail(List<Bar> bars, int limit)
        {
            if (limit > 0 && bars.Count > limit) bars.RemoveRange(0, bars.Count - limit);
            return bars;
        }
    }

    /// <summary>通达信 7709 主站（静态 Tdx7709 做全部协议活），沪深京全周期。</summary>
    public class Tdx7709Source : IKlineSource
    {
        /// <summary>数据源面板的总开关，和 MarketSnapshot.Enabled 一起切换。</summary>
        public static bool Enabled = true;

        public string Name { get { return "通达信"; } }
        public bool Available { get { return Enabled; } }
        public bool Supports(Period p) { return true; }

        public List<Bar> Fetch(string marketCode, Period p, int limit, out string err)
        {
            err = "";
            string c = CnCode.Of(marketCode);
            if (c == null) { err = "通达信只认沪深京代码（" + marketCode + "）"; return null; }
            // 前缀定市场（sh000001 这类指数靠它），A股/转债按 AdjustMode 复权（默认前复权）
            return Tdx7709.GetKline(c.Substring(2), p, limit, out err, Tdx7709.MarketOfFull(c), Tdx7709.AdjustMode);
        }
    }

    /// <summary>
    /// 通达信本地盘后数据：vipdoc\&lt;市场&gt;\lday\*.day（日/周）、minline\*.lc1（1分）、fzline\*.lc5（5分）。
    /// 需要在通达信里手动做盘后数据下载。
    /// </summary>
    public class TdxLocalSource : IKlineSource
    {
        private static readonly object _lk = new object();
        private static bool _probed;

        public string Name { get { return "通达信本地"; } }
        public bool Available { get { return FindRoot().Length > 0; } }
        public bool Supports(Period p) { return p == Period.M1 || p == Period.M5 || p == Period.Day || p == Period.Week; }

        /// <summary>
        /// 通达信安装根目录：TdxLocal.Root 已设就用它；否则探测一次（运行中的进程、注册表、常见路径），
        /// 优先带 vipdoc 的目录，探到后记进 TdxLocal.Root。找不到返回 ""。
        /// </summary>
        public static string FindRoot()
        {
            lock (_lk)
            {
                if (!string.IsNullOrEmpty(TdxLocal.Root)) return TdxLocal.Root;
                if (_probed) return "";
                _probed = true;
                List<string> dirs;
                // 0 秒预算：只跑进程/注册表/常见路径三步，不扫磁盘
                try { dirs = TdxImport.FindTdxDirs(0); }
                catch (Exception ex) { ErrLog.Note("TdxLocalSource.FindRoot", ex); return ""; }
                string pick = null;
                foreach (string d in dirs)
                    if (Directory.Exists(Path.Combine(d, "vipdoc"))) { pick = d; break; }
                if (pick == null && dirs.Count > 0) pick = dirs[0];
                if (pick == null) return "";
                TdxLocal.Root = pick;
                return pick;
            }
        }

        public List<Bar> Fetch(string marketCode, Period p, int limit, out string err)
        {
            err = "";
            string root = FindRoot();
            if (root.Length == 0) { err = "没找到通达信安装目录"; return null; }
            string c = CnCode.Of(marketCode);
            if (c == null) { err = "通达信本地只认沪深京代码（" + marketCode + "）"; return null; }
            List<Bar> bars;
            if (p == Period.Day || p == Period.Week)
            {
                bars = TdxLocal.ReadDay(c);
                if (bars == null || bars.Count == 0) { err = "本地没有 " + c + " 的日线（先在通达信里做盘后数据下载）"; return null; }
                if (p == Period.Week) bars = CnCode.ToWeek(bars);
            }
            else if (p == Period.M1 || p == Period.M5)
            {
                bool m1 = p == Period.M1;
                string file = Path.Combine(Path.Combine(Path.Combine(Path.Combine(root, "vipdoc"), c.Substring(0, 2)),
                    m1 ? "minline" : "fzline"), c + (m1 ? ".lc1" : ".lc5"));
                bars = ReadMinute(file, out err);
                if (bars == null) return null;
            }
            else { err = "通达信本地没有" + Periods.Name(p); return null; }
            return CnCode.Tail(bars, limit);
        }

        /// <summary>
        /// lc1/lc5 每条 32 字节：u16 日期（年 = v/2048+2004，月日 = v%2048 → 月*100+日）、u16 当日分钟数、
        /// 开高低收（旧文件 float，新文件 int/100）、float 成交额、int 成交量、4 字节保留。
        /// </summary>
        internal static List<Bar> ReadMinute(string file, out string err)
        {
            err = "";
            if (!File.Exists(file)) { err = "本地没有分钟数据 " + Path.GetFileName(file) + "（先在通达信里做盘后数据下载）"; return null; }
            byte[] d;
            try { d = File.ReadAllBytes(file); }
            catch (Exception ex) { err = "读本地分钟数据失败: " + ex.Message; return null; }
            int n = d.Length / 32;
            if (n == 0) { err = "本地分钟数据是空的"; return null; }
            // 看第一条的开盘价：当 float 读是正常价格就是旧格式，否则按 int/100
            float f0 = BitConverter.ToSingle(d, 4);
            bool asFloat = f0 > 0.001f && f0 < 10000000f;
            var bars = new List<Bar>(n);
            for (int i = 0; i < n; i++)
            {
                int o = i * 32;
                int dv = BitConverter.ToUInt16(d, o);
                int mins = BitConverter.ToUInt16(d, o + 2);
                int yr = dv / 2048 + 2004, mo = dv % 2048 / 100, da = dv % 2048 % 100;
                if (mo < 1 || mo > 12 || da < 1 || da > DateTime.DaysInMonth(yr, mo) || mins > 1439) continue;
                Bar b = new Bar();
                b.Time = new DateTime(yr, mo, da, mins / 60, mins % 60, 0);
                b.Open = Price(d, o + 4, asFloat);
                b.High = Price(d, o + 8, asFloat);
                b.Low = Price(d, o + 12, asFloat);
                b.Close = Price(d, o + 16, asFloat);
                b.Amount = BitConverter.ToSingle(d, o + 20);
                b.Volume = BitConverter.ToInt32(d, o + 24);
                if (b.Close <= 0 || b.High < b.Low) continue;
                bars.Add(b);
            }
            if (bars.Count == 0) { err = "本地分钟数据读不出有效 K 线"; return null; }
            return bars;
        }

        private static double Price(byte[] d, int off, bool asFloat)
        {
            return asFloat ? Math.Round(BitConverter.ToSingle(d, off), 3) : BitConverter.ToInt32(d, off) / 100.0;
        }
    }

    /// <summary>
    /// 新浪 A 股 K 线（CN_MarketDataService.getKLineData），5分~周线；也是条件选股交易日历（sh000001）的后备。
    /// 返回 JSON 数组 [{"day":"2024-03-15[ 10:30:00]","open":"…","high":"…","low":"…","close":"…","volume":"…"},…]，旧→新。
    /// </summary>
    public class SinaSource : IKlineSource
    {
        public string Name { get { return "新浪"; } }
        public bool Available { get { return true; } }
        public bool Supports(Period p) { return Scale(p) > 0; }

        /// <summary>新浪的 scale：分钟数，日线 240，周线 1200；没有 1 分。</summary>
        private static int Scale(Period p)
        {
            switch (p)
            {
                case Period.M5: return 5;
                case Period.M15: return 15;
                case Period.M30: return 30;
                case Period.M60: return 60;
                case Period.Day: return 240;
                case Period.Week: return 1200;
                default: return 0;
            }
        }

        public List<Bar> Fetch(string marketCode, Period p, int limit, out string err)
        {
            err = "";
            string c = CnCode.Of(marketCode);
            if (c == null) { err = "新浪只认沪深京代码（" + marketCode + "）"; return null; }
            if (Scale(p) == 0) { err = "新浪没有" + Periods.Name(p); return null; }
            int n = limit > 0 ? limit : Periods.DefaultLimit(p);
            string url = "https://money.finance.sina.com.cn/quotes_service/api/json_v2.php/CN_MarketDataService.getKLineData?symbol="
                + c + "&scale=" + Scale(p) + "&ma=no&datalen=" + n;
            string body;
            try { body = MarketData.HttpGet(url, "https://finance.sina.com.cn/"); }
            catch (Exception ex) { err = "新浪取数失败: " + ex.Message; return null; }
            Js arr = Js.Parse(body);
            if (!arr.IsArr || arr.Count == 0) { err = "新浪没有 " + c + " 的" + Periods.Name(p); return null; }
            var bars = new List<Bar>(arr.Count);
            foreach (Js r in arr.Arr)
            {
                DateTime t;
                if (!DateTime.TryParse(r["day"].AsString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) continue;
                Bar b = new Bar(t, r["open"].AsDouble(), r["high"].AsDouble(), r["low"].AsDouble(), r["close"].AsDouble(),
                    r["volume"].AsDouble(), 0);
                if (b.Close <= 0) continue;
                bars.Add(b);
            }
            if (bars.Count == 0) { err = "新浪返回的 K 线解析为空"; return null; }
            return CnCode.Tail(bars, n);
        }
    }

    /// <summary>
    /// 东财期货 K 线（push2his kline，secid=&lt;东财市场号&gt;.&lt;合约&gt;），排在通达信直连之后做期货后备。
    /// 代码 nf_RB2505；nf_RB0 先解析成主力合约。
    /// </summary>
    public class EmFuturesSource : IKlineSource
    {
        public string Name { get { return "东财期货"; } }
        public bool Available { get { return true; } }
        public bool Supports(Period p) { return true; }

        // 品种 → 交易所
        private static readonly string[] Shfe = { "CU", "AL", "ZN", "PB", "NI", "SN", "AO", "AU", "AG", "RB", "WR", "HC", "SS", "FU", "BU", "RU", "SP", "BR", "AD", "OP" };
        private static readonly string[] Ine = { "SC", "LU", "NR", "BC", "EC" };
        private static readonly string[] Dce = { "A", "B", "M", "Y", "P", "C", "CS", "JD", "L", "V", "PP", "J", "JM", "I", "FB", "BB", "EG", "RR", "EB", "PG", "LH", "LG", "BZ" };
        private static readonly string[] Czce = { "WH", "PM", "CF", "SR", "TA", "OI", "RI", "MA", "FG", "RS", "RM", "ZC", "JR", "LR", "SF", "SM", "CY", "AP", "CJ", "UR", "SA", "PF", "PK", "PX", "SH", "PR" };
        private static readonly string[] Cffex = { "IF", "IC", "IH", "IM", "TS", "TF", "T", "TL" };
        private static readonly string[] Gfex = { "SI", "LC", "PS" };

        /// <summary>广期所品种（工业硅、碳酸锂、多晶硅）。</summary>
        public static bool IsGfexProduct(string product)
        {
            return Array.IndexOf(Gfex, (product ?? "").Trim().ToUpperInvariant()) >= 0;
        }

        /// <summary>东财期货市场号：113 上期所、114 大商所、115 郑商所、142 上期能源、8 中金所、225 广期所；不认识返回 0。</summary>
        public static int MarketOf(string product)
        {
            string p = (product ?? "").Trim().ToUpperInvariant();
            if (Array.IndexOf(Shfe, p) >= 0) return 113;
            if (Array.IndexOf(Dce, p) >= 0) return 114;
            if (Array.IndexOf(Czce, p) >= 0) return 115;
            if (Array.IndexOf(Ine, p) >= 0) return 142;
            if (Array.IndexOf(Cffex, p) >= 0) return 8;
            if (Array.IndexOf(Gfex, p) >= 0) return 225;
            return 0;
        }

        private static int Klt(Period p)
        {
            switch (p)
            {
                case Period.M1: return 1;
                case Period.M5: return 5;
                case Period.M15: return 15;
                case Period.M30: return 30;
                case Period.M60: return 60;
                case Period.Week: return 102;
                default: return 101;
            }
        }

        public List<Bar> Fetch(string marketCode, Period p, int limit, out string err)
        {
            err = "";
            if (marketCode == null || !marketCode.StartsWith("nf_", StringComparison.OrdinalIgnoreCase))
            {
                err = "东财期货只处理 nf_ 期货代码（" + marketCode + "）";
                return null;
            }
            string pure = FuturesMainContract.Resolve(marketCode).Substring(3);
            int k = 0;
            while (k < pure.Length && pure[k] >= 'A' && pure[k] <= 'Z') k++;
            string product = pure.Substring(0, k), month = pure.Substring(k);
            int mkt = MarketOf(product);
            if (mkt == 0 || (month.Length != 3 && month.Length != 4) || !MarketData.IsAllDigits(month))
            {
                err = "东财期货认不出这个合约（" + marketCode + "）";
                return null;
            }
            // 郑商所、中金所合约大写，其余小写；郑商所月份 3 位（SR505）
            string code;
            if (mkt == 115) code = product + (month.Length == 4 ? month.Substring(1) : month);
            else if (mkt == 8) code = product + month;
            else code = product.ToLowerInvariant() + month;
            int n = limit > 0 ? limit : Periods.DefaultLimit(p);
            string url = "https://push2his.eastmoney.com/api/qt/stock/kline/get?secid=" + mkt + "." + code
                + "&fields1=f1,f2,f3,f4,f5,f6&fields2=f51,f52,f53,f54,f55,f56,f57&klt=" + Klt(p)
                + "&fqt=0&end=20500101&lmt=" + n;
            string body;
            try { body = MarketData.HttpGet(url, "https://quote.eastmoney.com/"); }
            catch (Exception ex) { err = "东财期货取数失败: " + ex.Message; return null; }
            Js lines = Js.Parse(body)["data"]["klines"];
            if (lines.Count == 0) { err = "东财期货没有 " + code + " 的" + Periods.Name(p); return null; }
            // 每行 "日期[ 时:分],开,收,高,低,量,额"
            var bars = new List<Bar>(lines.Count);
            foreach (Js line in lines.Arr)
            {
                string[] f = line.AsString().Split(',');
                if (f.Length < 6) continue;
                DateTime t;
                if (!DateTime.TryParse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) continue;
                double o, c, h, l, v, a = 0;
                if (!Num(f[1], out o) || !Num(f[2], out c) || !Num(f[3], out h) || !Num(f[4], out l)) continue;
                Num(f[5], out v);
                if (f.Length > 6) Num(f[6], out a);
                if (c <= 0) continue;
                bars.Add(new Bar(t, o, h, l, c, v, a));
            }
            if (bars.Count == 0) { err = "东财期货返回的 K 线解析为空"; return null; }
            return CnCode.Tail(bars, n);
        }

        private static bool Num(string s, out double v)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }
    }
}
