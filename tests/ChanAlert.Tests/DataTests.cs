using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;
using Xunit;

namespace ChanAlert.Tests
{
    [Collection("standins")]
    public class DataTests
    {
        public DataTests(StandIns s) { }

        static void AllSourcesOff(string except)
        {
            MarketData.ClearDisabled();
            foreach (string n in MarketData.SourceNames()) if (n != except) MarketData.ToggleSource(n);
        }

        [Fact]
        public void DayBarsShownAreTheDataFolderRows()
        {
            MarketData.ClearCache();
            List<Bar> bars = MarketData.GetKline("sh600519", Period.Day, 120);
            Assert.Equal("通达信", MarketData.LastSource);
            Assert.Equal("通达信", MarketData.SourceOf("600519", Period.Day));
            var byDay = bars.ToDictionary(b => b.Time.Date);
            List<StubCsv.Row> rows = StubCsv.Days("sh600519");
            foreach (StubCsv.Row r in rows.Skip(rows.Count - 100))
            {
                Bar b = byDay[r.Day];
                Assert.Equal(r.O, b.Open, 3); Assert.Equal(r.H, b.High, 3);
                Assert.Equal(r.L, b.Low, 3); Assert.Equal(r.C, b.Close, 3);
            }
        }

        [Theory]
        [InlineData(Period.M1, 240)]
        [InlineData(Period.M5, 48)]
        [InlineData(Period.M15, 16)]
        [InlineData(Period.M30, 8)]
        [InlineData(Period.M60, 4)]
        public void MinuteBarsCloseEachDayAtTheDataClose(Period p, int perDay)
        {
            StubCsv.Row last = StubCsv.Days("sh600519").Last();
            List<Bar> day = MarketData.GetKline("sh600519", p, 800).Where(b => b.Time.Date == last.Day).ToList();
            Assert.Equal(perDay, day.Count);
            Assert.Equal(last.Day.AddHours(9.5).AddMinutes(240 / perDay), day[0].Time);
            Assert.Equal(last.Day.AddHours(15), day.Last().Time);
            Assert.Equal(last.C, day.Last().Close, 3);
        }

        [Fact]
        public void WeekBarsAggregateTheDaysOfEachWeek()
        {
            List<Bar> weeks = MarketData.GetKline("sz000001", Period.Week, 20);
            // the last week that ended before this week began
            DateTime monday = StubCsv.Anchor().AddDays(-(((int)StubCsv.Anchor().DayOfWeek + 6) % 7));
            var wk = StubCsv.Days("sz000001").Where(r => r.Day < monday && r.Day >= monday.AddDays(-7)).ToList();
            Bar b = weeks.Single(x => x.Time.Date == wk.Last().Day);
            Assert.Equal(wk[0].O, b.Open, 3); Assert.Equal(wk.Max(r => r.H), b.High, 3);
            Assert.Equal(wk.Min(r => r.L), b.Low, 3); Assert.Equal(wk.Last().C, b.Close, 3);
        }

        [Fact]
        public void SecondLoadComesFromMemoryUntilInvalidatedByItemCode()
        {
            try
            {
                List<Bar> a = MarketData.GetKline("sz000858", Period.Day, 30);
                AllSourcesOff(null);
                List<Bar> b = MarketData.GetKline("sz000858", Period.Day, 30);
                Assert.Equal(a.Select(x => x.Close), b.Select(x => x.Close));
                MarketData.InvalidateKline("000858", Period.Day, 30);
                Assert.Null(MarketData.GetKline("sz000858", Period.Day, 30));
                Assert.NotEqual("", MarketData.LastError);
            }
            finally { MarketData.ClearDisabled(); }
        }

        [Fact]
        public void DiskCacheKeepsOlderBarsAndTakesTheFetchedRange()
        {
            StubCsv.Row last = StubCsv.Days("sh600036").Last();
            string file = Path.Combine(MarketData.KlineCacheDir(), "sh600036_4.csv");
            Directory.CreateDirectory(MarketData.KlineCacheDir());
            File.WriteAllLines(file, new[] { "# old", "2001-01-05,1,2,0.5,1.5,100,200",
                last.Day.ToString("yyyy-MM-dd") + ",9999,9999,9999,9999,1,1" });
            MarketData.InvalidateKline("sh600036", Period.Day, 30);
            Assert.Equal(last.C, MarketData.GetKline("sh600036", Period.Day, 30).Single(b => b.Time.Date == last.Day).Close, 3);
            string[] lines = File.ReadAllLines(file);
            Assert.StartsWith("2001-01-05,1,2,0.5,1.5,", lines[0]);
            Assert.DoesNotContain(lines, l => l.Contains("9999"));
            string[] f = lines.Single(l => l.StartsWith(last.Day.ToString("yyyy-MM-dd") + ",")).Split(',');
            Assert.Equal(last.C, double.Parse(f[4], CultureInfo.InvariantCulture), 3);
            MarketData.ClearCache();
            List<Bar> cached = MarketData.GetCachedKline("sh600036", Period.Day, 0);
            Assert.Equal(new DateTime(2001, 1, 5), cached[0].Time);
            Assert.Equal(lines.Length, cached.Count);
        }

        [Fact]
        public void WithTdxSwitchedOffSinaServesTheSameBars()
        {
            Assert.Equal(new[] { "通达信", "新浪" }, MarketData.SourceNames().Take(2));
            try
            {
                MarketData.ClearCache();
                Assert.True(MarketData.ToggleSource("通达信"));
                List<Bar> bars = MarketData.GetKline("sz000001", Period.Day, 40);
                Assert.Equal("新浪", MarketData.LastSource);
                Assert.Equal("新浪", MarketData.SourceOf("sz000001", Period.Day));
                StubCsv.Row r = StubCsv.Days("sz000001").Last();
                Assert.Equal(r.C, bars.Single(b => b.Time.Date == r.Day).Close, 3);
                Assert.False(MarketData.ToggleSource("通达信"));
            }
            finally
            {   // put the 通达信 bars (with amounts) back into the disk cache for later tests
                MarketData.ClearDisabled();
                MarketData.InvalidateKline("sz000001", Period.Day, 40);
                MarketData.GetKline("sz000001", Period.Day, 40);
            }
        }

        [Fact]
        public void LocalTdxFolderServesDayWeekAndMinuteBars()
        {
            string root = Path.Combine(Path.GetTempPath(), "tdxlocal-" + Guid.NewGuid().ToString("N")), old = TdxLocal.Root;
            var rows = StubCsv.Days("sh600519").Skip(200).ToList();
            var mins = File.ReadAllLines(Path.Combine(StandIns.RepoRoot(), "stubs", "data", "min1", "sh600519.csv")).Skip(1)
                .Select(l => l.Split(',')).ToList();
            Write(Path.Combine(root, "vipdoc", "sz", "lday", "sz300999.day"), rows.Select(r => Rec((int)(r.Day.Year * 10000 + r.Day.Month * 100 + r.Day.Day),
                new[] { r.O, r.H, r.L, r.C }, false, r.V)));
            foreach (bool lc1 in new[] { true, false })   // lc1 in the old float layout, lc5 in the int/100 one
                Write(Path.Combine(root, "vipdoc", "sz", lc1 ? "minline" : "fzline", "sz300999" + (lc1 ? ".lc1" : ".lc5")),
                    mins.Where((m, i) => lc1 || i % 5 == 4).Select(m => MinRec(m, lc1)));
            try
            {
                TdxLocal.Root = root;
                AllSourcesOff("通达信本地");
                List<Bar> day = MarketData.GetKline("sz300999", Period.Day, 500);
                Assert.Equal("通达信本地", MarketData.LastSource);
                Assert.Equal(rows.Select(r => r.C), day.Select(b => b.Close));
                Assert.Equal(rows.Last().Day, day.Last().Time);
                List<Bar> week = MarketData.GetKline("sz300999", Period.Week, 500);
                Assert.Equal(rows.GroupBy(r => r.Day.AddDays(-(((int)r.Day.DayOfWeek + 6) % 7))).Select(g => g.Max(r => r.H)),
                    week.Select(b => b.High));
                List<Bar> m1 = MarketData.GetKline("sz300999", Period.M1, 500), m5 = MarketData.GetKline("sz300999", Period.M5, 500);
                Assert.Equal(240, m1.Count); Assert.Equal(48, m5.Count);
                Assert.Equal(double.Parse(mins[0][1], CultureInfo.InvariantCulture), m1[0].Open, 2);
                Assert.Equal(double.Parse(mins.Last()[4], CultureInfo.InvariantCulture), m5.Last().Close, 2);
                Assert.Equal(DateTime.Parse(mins.Last()[0], CultureInfo.InvariantCulture), m5.Last().Time);
            }
            finally { TdxLocal.Root = old; MarketData.ClearDisabled(); Directory.Delete(root, true); }
        }

        static byte[] Rec(int head, double[] ohlc, bool asFloat, double vol)
        {
            var b = new byte[32];
            BitConverter.GetBytes(head).CopyTo(b, 0);
            for (int i = 0; i < 4; i++)
                (asFloat ? BitConverter.GetBytes((float)ohlc[i]) : BitConverter.GetBytes((int)Math.Round(ohlc[i] * 100))).CopyTo(b, 4 + 4 * i);
            BitConverter.GetBytes((int)vol).CopyTo(b, 24);
            return b;
        }

        static byte[] MinRec(string[] m, bool asFloat)
        {
            DateTime t = DateTime.Parse(m[0], CultureInfo.InvariantCulture);
            int head = ((t.Year - 2004) * 2048 + t.Month * 100 + t.Day) | (t.Hour * 60 + t.Minute) << 16;
            return Rec(head, m.Skip(1).Take(4).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray(), asFloat, 0);
        }

        static void Write(string file, IEnumerable<byte[]> recs)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, recs.SelectMany(r => r).ToArray());
        }

        [Theory]
        [InlineData("600519", "sh600519", "600519")]
        [InlineData("SZ000001", "sz000001", "000001")]
        [InlineData("000001", "sz000001", "000001")]
        [InlineData("300750", "sz300750", "300750")]
        [InlineData("430047", "bj430047", "430047")]
        [InlineData("113050", "sh113050", "113050")]
        [InlineData("1.600036", "sh600036", "600036")]
        [InlineData("0.300750", "sz300750", "300750")]
        [InlineData("nf_rb0", "nf_RB0", "nf_RB0")]
        [InlineData("gb_AAPL", "gb_aapl", "gb_aapl")]
        [InlineData("maotai", "", "maotai")]
        [InlineData("", "", "")]
        public void NormalizeAndPureCode(string input, string normal, string pure)
        {
            Assert.Equal(normal, MarketData.Normalize(input));
            Assert.Equal(pure, MarketData.PureCode(normal.Length > 0 ? normal : input));
        }

        [Theory]
        [InlineData("sh600519", "2026-12-14 10:00", MarketKind.AShare, true)]
        [InlineData("sz000001", "2026-12-14 12:00", MarketKind.AShare, false)]
        [InlineData("bj430047", "2026-12-14 15:00", MarketKind.AShare, true)]
        [InlineData("sh600519", "2026-12-12 10:00", MarketKind.AShare, false)]
        [InlineData("nf_RB2701", "2026-12-14 21:30", MarketKind.CnFutures, true)]
        [InlineData("nf_RB2701", "2026-12-15 02:00", MarketKind.CnFutures, true)]
        [InlineData("nf_RB2701", "2026-12-14 02:00", MarketKind.CnFutures, false)]
        [InlineData("nf_IF2701", "2026-12-14 21:30", MarketKind.CnFutures, false)]
        [InlineData("nf_IF2701", "2026-12-14 15:10", MarketKind.CnFutures, true)]
        [InlineData("gb_aapl", "2026-12-14 12:00", MarketKind.USStock, false)]
        [InlineData("600519", "2026-12-14 10:00", MarketKind.Unknown, true)]
        public void KindAndTradingHours(string code, string at, MarketKind kind, bool trading)
        {
            Assert.Equal(kind, Instrument.KindOf(code));
            Assert.Equal(trading, Instrument.IsTradingTime(code, DateTime.Parse(at, CultureInfo.InvariantCulture)));
        }

        [Fact]
        public void QuotesAreKeyedByNormalisedCodeForCodesThatExist()
        {
            Dictionary<string, Quote> q = MarketData.GetQuotes(new List<string> { "600519", "SZ000001", "sh600519", "sh600000", "maotai" });
            Assert.Equal(new[] { "sh600519", "sz000001" }, q.Keys.OrderBy(k => k, StringComparer.Ordinal));
            var rows = StubCsv.Days("sz000001");
            Quote a = q["sz000001"];
            Assert.Equal(StubCsv.Stocks()["sz000001"][1], a.Name);
            Assert.Equal(rows[rows.Count - (StubCsv.AnchorPartial ? 1 : 2)].C, a.PreClose, 3);
            if (!StubCsv.AnchorPartial) Assert.Equal(rows.Last().C, a.Price, 3);
            Assert.Equal(a.Price, MarketData.GetQuote("000001").Price, 3);
            Assert.Null(MarketData.GetQuote("sh600000"));
        }

        [Fact]
        public void MarketLatestDayIsTheNewestShownSession()
        {
            Assert.Equal(StubCsv.LatestShown(), MarketData.MarketLatestDay());
        }

        [Fact]
        public void SnapshotHoldsEveryStockWithItsLatestBar()
        {
            Dictionary<string, Tdx7709.Snap> all = MarketSnapshot.All(true);
            var stocks = StubCsv.Stocks().Values.Where(f => f[3] == "stock").Select(f => f[0]).ToList();
            Assert.Empty(stocks.Except(all.Keys));
            var rows = StubCsv.Days("sh600584");
            Assert.Equal(rows[rows.Count - (StubCsv.AnchorPartial ? 1 : 2)].C, all["sh600584"].PreClose, 3);
            Assert.Same(all, MarketSnapshot.PeekCached());
        }

        [Theory]
        [InlineData("data.update.url", "http://x/a.zip", 0, false)]
        [InlineData("data.n", "12", 12, true)]
        [InlineData("data.on", "true", 1, true)]
        [InlineData("data.s", "1", 1, true)]
        [InlineData("data.missing.deep", "", 0, false)]
        public void MiniJsonReadsDottedPaths(string path, string str, int n, bool b)
        {
            const string json = "{\"data\":{\"update\":{\"url\":\"http://x/a.zip\"},\"n\":12,\"on\":true,\"s\":\"1\"},\"list\":[{\"a\":1},{\"a\":\"z\"}]}";
            Assert.Equal(str, MiniJson.Str(json, path));
            Assert.Equal(n, MiniJson.Int(json, path));
            Assert.Equal(b, MiniJson.Bool(json, path));
            Assert.Equal(new[] { "1", "z" }, MiniJson.Items(json, "list").Select(d => d["a"]));
        }
    }
}
