using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ChanAlert.Tests
{
    /// <summary>stubs/data as the stand-in's live clock serves it: the data's last day moved to the last weekday,
    /// today's bar incomplete before 15:00 (not shown before 09:31). Days() = the complete days, real dates.</summary>
    internal static class StubCsv
    {
        public class Row { public DateTime Day; public double O, H, L, C, V; }
        static string Dir { get { return Path.Combine(StandIns.RepoRoot(), "stubs", "data"); } }

        static Dictionary<string, string[]> _stocks;   // read once: the stand-in market has ~1,100 stocks

        public static Dictionary<string, string[]> Stocks()   // code → code,name,industry,kind,...
        {
            return _stocks ?? (_stocks = File.ReadAllLines(Path.Combine(Dir, "stocks.csv")).Skip(1).Select(l => l.Split(','))
                .ToDictionary(f => f[0], f => f));
        }

        public static DateTime Anchor()
        {
            DateTime d = DateTime.Today;
            while (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday) d = d.AddDays(-1);
            return d;
        }
        static int Minute { get { return DateTime.Now.Hour * 60 + DateTime.Now.Minute; } }
        /// <summary>Today's bar is shown but still growing.</summary>
        public static bool AnchorPartial { get { return Anchor() == DateTime.Today && Minute >= 571 && Minute < 900; } }

        static DateTime Shift(DateTime d, int weekdays)
        {
            while (weekdays > 0) { d = d.AddDays(1); if (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday) weekdays--; }
            return d;
        }

        static List<Row> Raw(string code)
        {
            return File.ReadAllLines(Path.Combine(Dir, "day", code + ".csv")).Skip(1).Select(l => l.Split(','))
                .Select(f => new Row { Day = DateTime.ParseExact(f[0], "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    O = D(f[1]), H = D(f[2]), L = D(f[3]), C = D(f[4]), V = D(f[5]) }).ToList();
        }

        static DateTime _last;   // the data's last day (read once)

        public static List<Row> Days(string code)
        {
            if (_last == DateTime.MinValue) _last = Raw("sh000001").Last().Day;
            DateTime last = _last, anchor = Anchor();
            int off = 0;
            for (DateTime d = last; d < anchor; off++) d = Shift(d, 1);
            bool anchorDone = anchor != DateTime.Today || Minute >= 900;
            var list = new List<Row>();
            foreach (Row r in Raw(code))
            {
                r.Day = Shift(r.Day, off);
                if (r.Day < anchor || (r.Day == anchor && anchorDone)) list.Add(r);
            }
            return list;
        }

        /// <summary>The newest day the stand-in shows (complete or growing).</summary>
        public static DateTime LatestShown() { return AnchorPartial ? Anchor() : Days("sh000001").Last().Day; }

        static double D(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }

        // limit-up as the exchanges (and the stand-in) price it
        public static bool Sealed(string code, List<Row> rows, int i)
        {
            string name = Stocks()[code][1];
            double r = name.Contains("ST") ? 0.05 : code.StartsWith("bj") ? 0.30
                : code.Substring(2).StartsWith("68") || code.Substring(2).StartsWith("30") ? 0.20 : 0.10;
            return i > 0 && Math.Abs(rows[i].C - Math.Floor(rows[i - 1].C * (1 + r) * 100 + 0.5 + 1e-9) / 100) < 0.005;
        }

        public static int Boards(string code, List<Row> rows, int i)
        {
            int n = 0;
            while (i > 0 && Sealed(code, rows, i)) { n++; i--; }
            return n;
        }
    }
}
