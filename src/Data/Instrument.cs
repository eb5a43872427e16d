using System;
using System.Collections.Generic;

namespace ChanAlert.Data
{
    /// <summary>品种所属市场。A 股含指数、ETF、转债。</summary>
    public enum MarketKind { Unknown, AShare, CnFutures, USStock }

    /// <summary>
    /// 品种工具：按代码判市场、交易时段、期货品种名。
    /// 代码口径：A 股 sh/sz/bj+6 位，国内期货 nf_RB2505 / nf_RB0（主连），美股 gb_aapl。
    /// </summary>
    public class Instrument
    {
        public string Code = "";
        public string Name = "";

        public static MarketKind KindOf(string code)
        {
            string c = (code ?? "").Trim();
            if (c.StartsWith("nf_", StringComparison.OrdinalIgnoreCase)) return MarketKind.CnFutures;
            if (c.StartsWith("gb_", StringComparison.OrdinalIgnoreCase)) return MarketKind.USStock;
            if (c.Length == 8 && MarketData.IsAllDigits(c.Substring(2)))
            {
                string p = c.Substring(0, 2).ToLowerInvariant();
                if (p == "sh" || p == "sz" || p == "bj") return MarketKind.AShare;
            }
            return MarketKind.Unknown;
        }

        /// <summary>去掉市场前缀：sh600519 → 600519，nf_RB2505 → RB2505，gb_aapl → aapl。</summary>
        public static string PureCode(string code)
        {
            string c = (code ?? "").Trim();
            if (c.StartsWith("nf_", StringComparison.OrdinalIgnoreCase) || c.StartsWith("gb_", StringComparison.OrdinalIgnoreCase))
                return c.Substring(3);
            return MarketData.PureCode(c);
        }

        /// <summary>
        /// 该品种此刻是否在交易时段。A 股（及认不出的代码）9:30-11:30 / 13:00-15:00；
        /// 期货日盘 9:00-11:30 / 13:30-15:00 加夜盘 21:00-次日 2:30（中金所 9:30-11:30 / 13:00-15:15，无夜盘）；
        /// 美股美东 9:30-16:00。只看周末，不看节假日。
        /// </summary>
        public static bool IsTradingTime(string code, DateTime now)
        {
            MarketKind k = KindOf(code);
            if (k == MarketKind.USStock)
            {
                DateTime et = ToEastern(now);
                if (et.DayOfWeek == DayOfWeek.Saturday || et.DayOfWeek == DayOfWeek.Sunday) return false;
                return In(et, 9, 30, 16, 0);
            }
            bool workday = now.DayOfWeek != DayOfWeek.Saturday && now.DayOfWeek != DayOfWeek.Sunday;
            if (k == MarketKind.CnFutures)
            {
                if (IsCffex(ProductOf(PureCode(code).ToUpperInvariant())))
                    return workday && (In(now, 9, 30, 11, 30) || In(now, 13, 0, 15, 15));
                // 夜盘：周一到周五 21:00 起，过零点后到 2:30（即周二到周六凌晨）
                bool night = (workday && now.Hour >= 21)
                    || (now.DayOfWeek != DayOfWeek.Sunday && now.DayOfWeek != DayOfWeek.Monday && In(now, 0, 0, 2, 30));
                return night || (workday && (In(now, 9, 0, 11, 30) || In(now, 13, 30, 15, 0)));
            }
            return workday && (In(now, 9, 30, 11, 30) || In(now, 13, 0, 15, 0));
        }

        private static bool In(DateTime t, int h0, int m0, int h1, int m1)
        {
            TimeSpan x = t.TimeOfDay;
            return x >= new TimeSpan(h0, m0, 0) && x <= new TimeSpan(h1, m1, 0);
        }

        private static DateTime ToEastern(DateTime localNow)
        {
            string[] ids = { "Eastern Standard Time", "America/New_York" };
            for (int i = 0; i < ids.Length; i++)
            {
                try
                {
                    TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(ids[i]);
                    return TimeZoneInfo.ConvertTime(localNow, TimeZoneInfo.Local, tz);
                }
                catch { }
            }
            // 和 ChartForm 一样：找不到时区就按北京时间减 12 小时
            return localNow.AddHours(-12.0);
        }

        /// <summary>
        /// 显示名：具体期货合约给「品种名+月份」（nf_RB2505 → 螺纹钢2505），主连给「品种名主力」；
        /// 其余（或品种不认识）原样返回 name。
        /// </summary>
        public static string DisplayName(string code, string name)
        {
            if (KindOf(code) != MarketKind.CnFutures) return name;
            string pure = PureCode(code).Trim().ToUpperInvariant();
            string product = ProductOf(pure);
            string pn = FuturesProductName(product);
            if (pn.Length == 0) return name;
            string month = pure.Substring(product.Length);
            if (month == "0") return string.IsNullOrEmpty(name) ? pn + "主力" : name;
            return pn + month;
        }

        /// <summary>品种字母部分：RB2505 → RB。</summary>
        private static string ProductOf(string pure)
        {
            int n = 0;
            while (n < pure.Length && pure[n] >= 'A' && pure[n] <= 'Z') n++;
            return pure.Substring(0, n);
        }

        private static bool IsCffex(string product)
        {
            switch (product)
            {
                case "IF": case "IH": case "IC": case "IM": case "T": case "TF": case "TS": case "TL": return true;
            }
            return false;
        }

        /// <summary>期货品种中文名：RB → 螺纹钢；不认识返回 ""。</summary>
        public static string FuturesProductName(string product)
        {
            string n;
            return ProductNames.TryGetValue((product ?? "").Trim().ToUpperInvariant(), out n) ? n : "";
        }

        private static readonly Dictionary<string, string> ProductNames = new Dictionary<string, string>
        {
            // 上期所 / 上期能源
            { "CU", "沪铜" }, { "AL", "沪铝" }, { "ZN", "沪锌" }, { "PB", "沪铅" }, { "NI", "沪镍" }, { "SN", "沪锡" },
            { "AU", "黄金" }, { "AG", "白银" }, { "RB", "螺纹钢" }, { "WR", "线材" }, { "HC", "热卷" }, { "SS", "不锈钢" },
            { "FU", "燃料油" }, { "BU", "沥青" }, { "RU", "橡胶" }, { "SP", "纸浆" }, { "AO", "氧化铝" }, { "BR", "丁二烯橡胶" },
            { "SC", "原油" }, { "LU", "低硫燃料油" }, { "NR", "20号胶" }, { "BC", "国际铜" }, { "EC", "集运欧线" },
            // 大商所
            { "A", "豆一" }, { "B", "豆二" }, { "M", "豆粕" }, { "Y", "豆油" }, { "P", "棕榈油" }, { "C", "玉米" },
            { "CS", "玉米淀粉" }, { "JD", "鸡蛋" }, { "LH", "生猪" }, { "L", "塑料" }, { "V", "PVC" }, { "PP", "聚丙烯" },
            { "EG", "乙二醇" }, { "EB", "苯乙烯" }, { "PG", "液化气" }, { "J", "焦炭" }, { "JM", "焦煤" }, { "I", "铁矿石" },
            { "FB", "纤维板" }, { "BB", "胶合板" }, { "RR", "粳米" }, { "LG", "原木" },
            // 郑商所
            { "SR", "白糖" }, { "CF", "棉花" }, { "CY", "棉纱" }, { "TA", "PTA" }, { "MA", "甲醇" }, { "FG", "玻璃" },
            { "SA", "纯碱" }, { "UR", "尿素" }, { "RM", "菜粕" }, { "OI", "菜油" }, { "RS", "菜籽" }, { "AP", "苹果" },
            { "CJ", "红枣" }, { "PK", "花生" }, { "SF", "硅铁" }, { "SM", "锰硅" }, { "ZC", "动力煤" }, { "PF", "短纤" },
            { "SH", "烧碱" }, { "PX", "对二甲苯" }, { "PR", "瓶片" }, { "WH", "强麦" }, { "PM", "普麦" }, { "RI", "早籼稻" },
            { "LR", "晚籼稻" }, { "JR", "粳稻" },
            // 中金所
            { "IF", "沪深300股指" }, { "IH", "上证50股指" }, { "IC", "中证500股指" }, { "IM", "中证1000股指" },
            { "T", "十年国债" }, { "TF", "五年国债" }, { "TS", "二年国债" }, { "TL", "三十年国债" },
            // 广期所
            { "SI", "工业硅" }, { "LC", "碳酸锂" }, { "PS", "多晶硅" },
        };

        private static readonly string[,] Indices =
        {
            { "sh000001", "上证指数" }, { "sz399001", "深证成指" }, { "sz399006", "创业板指" }, { "sh000300", "沪深300" },
            { "sh000016", "上证50" }, { "sh000905", "中证500" }, { "sh000852", "中证1000" }, { "sh000688", "科创50" },
            { "bj899050", "北证50" },
        };

        private static List<Instrument> _catalog;

        /// <summary>内置的全市场表：常用指数 + 各期货品种主连（nf_XX0）。行情不给名字时用来查名。</summary>
        public static List<Instrument> Catalog()
        {
            if (_catalog != null) return _catalog;
            var list = new List<Instrument>();
            for (int i = 0; i < Indices.GetLength(0); i++)
                list.Add(new Instrument { Code = Indices[i, 0], Name = Indices[i, 1] });
            foreach (var kv in ProductNames)
                list.Add(new Instrument { Code = "nf_" + kv.Key + "0", Name = kv.Value + "主力" });
            _catalog = list;
            return list;
        }
    }
}
