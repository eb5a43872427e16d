using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;
using Xunit;

namespace ChanAlert.Tests
{
    [Collection("standins")]
    public class FeedTests
    {
        public FeedTests(StandIns s) { }

        [Fact]
        public void FundFlowSnapshotSumsIntoThirtyMinuteWindowsOfTheBars()
        {
            IntradayFundFlow.Snapshot s = IntradayFundFlow.Fetch("sh600519");
            Assert.Equal("", s.Error);
            DateTime day = StubCsv.LatestShown();
            Assert.Same(s.Points.Last(), s.Latest);
            Assert.Equal(day.AddHours(9.5), s.Points[0].At);
            Assert.DoesNotContain(s.Points, p => p.At.Date != day || (p.At > day.AddHours(11.5) && p.At < day.AddHours(13)));

            List<IntradayFundFlow.Interval> iv = IntradayFundFlow.Aggregate(s, Period.M30);
            var barTimes = MarketData.GetKline("sh600519", Period.M30, 40).Where(b => b.Time.Date == day).Select(b => b.Time).ToList();
            Assert.Empty(iv.Select(i => i.End).Except(barTimes));
            if (!StubCsv.AnchorPartial) Assert.Equal(barTimes, iv.Select(i => i.End));
            Assert.All(iv, i => Assert.True(i.HasBaseline));
            Assert.Equal(s.Latest.MainNet, iv.Sum(i => i.MainNet), 0);
        }

        [Fact]
        public void PicksFundFiguresAreRememberedOnDiskForLaterPicks()
        {
            FundFlow.RememberFlows(new List<Pick> { new Pick { Code = "sh688999", HasFund = true, MainNetIn = 3.2e7, MainNetPct = 4.5 } });
            var later = new List<Pick> { new Pick { Code = "sh688999" } };
            Assert.Equal(1, FundFlow.ApplyFlowCacheTo(later));
            Assert.Equal(3.2e7, later[0].MainNetIn);
        }

        static IntradayFundFlow.Point P(string hm, double net)
        {
            return new IntradayFundFlow.Point { At = new DateTime(2026, 12, 14).Add(TimeSpan.Parse(hm)), MainNet = net };
        }

        [Fact]
        public void AggregateBaselinesAreSessionStartOrTheWindowStartPoint()
        {
            var s = new IntradayFundFlow.Snapshot();
            s.Points.AddRange(new[] { P("09:30", 5), P("09:45", 10), P("10:00", 20), P("10:10", 25), P("11:30", 40),
                P("13:00", 40), P("13:15", 50) });
            var iv = IntradayFundFlow.Aggregate(s, Period.M30);
            Assert.Equal(new[] { "10:00 20 True True", "10:30 5 True False", "11:30 0 False True", "13:30 10 True False" },
                iv.Select(i => i.End.ToString("HH:mm") + " " + i.MainNet + " " + i.HasBaseline + " " + i.Complete));
            Assert.Empty(IntradayFundFlow.Aggregate(s, Period.Day));
            s.DailySummary = true;
            Assert.Empty(IntradayFundFlow.Aggregate(s, Period.M5));
        }

        [Theory]
        [InlineData(1.234e8, "+1.23亿")]
        [InlineData(-4.56e6, "-456万")]
        [InlineData(999, "+999")]
        [InlineData(0, "+0")]
        public void AmountText(double v, string text)
        {
            Assert.Equal(text, IntradayFundFlow.Amount(v));
        }

        [Theory]
        [InlineData(Period.M1, 1)]
        [InlineData(Period.M15, 15)]
        [InlineData(Period.M60, 60)]
        [InlineData(Period.Day, 0)]
        [InlineData(Period.Week, 0)]
        public void PeriodMinutes(Period p, int m)
        {
            Assert.Equal(m, IntradayFundFlow.Minutes(p));
        }

        [Fact]
        public void LiveWatchFillsRowsForTheRegisteredCodes()
        {
            try
            {
                LiveWatch.ResetFrom(WatchFrom.弱转强, new List<string> { "600519", "sz000001" }, new List<string> { "贵州茅台", "" });
                LiveWatch.ResetFrom(WatchFrom.进一进二, new List<string> { "000001" }, null);
                LiveWatch.Refresh();
                LiveRow r = LiveWatch.Get("sh600519");
                var rows = StubCsv.Days("sh600519");
                Assert.Equal("", r.Err);
                Assert.Equal("贵州茅台", r.Name);
                Assert.Equal(WatchFrom.弱转强, r.From);
                Assert.Equal(rows[rows.Count - (StubCsv.AnchorPartial ? 1 : 2)].C, r.PreClose, 3);
                if (!StubCsv.AnchorPartial) Assert.Equal(rows.Last().C, r.Price, 3);
                LiveWatch.ResetFrom(WatchFrom.弱转强, new List<string>(), null);
                Assert.Null(LiveWatch.Get("sh600519"));
                Assert.Equal(WatchFrom.进一进二, LiveWatch.Get("sz000001").From);
                var rows1 = StubCsv.Days("sz000001");
                Assert.Equal(rows1[rows1.Count - (StubCsv.AnchorPartial ? 1 : 2)].C, LiveWatch.Get("sz000001").PreClose, 3);
            }
            finally
            {
                LiveWatch.ResetFrom(WatchFrom.弱转强, new List<string>(), null);
                LiveWatch.ResetFrom(WatchFrom.进一进二, new List<string>(), null);
            }
        }

        [Theory]
        [InlineData("sh600519", 10, true)]
        [InlineData("000001", 10, true)]
        [InlineData("sh000001", 10, false)]
        [InlineData("sz300750", 20, false)]
        [InlineData("sh688981", 20, false)]
        [InlineData("bj430047", 30, false)]
        [InlineData("830799", 30, false)]
        [InlineData("920001", 30, false)]
        public void LimitPctAndMainBoard(string code, double pct, bool main)
        {
            Assert.Equal(pct, ZtGene.LimitPct(code));
            Assert.Equal(main, ZtGene.IsMainBoard(code));
        }

        static List<string> Library() { return File.ReadAllLines(ZtHistory.CachePath).Skip(1).ToList(); }

        /// <summary>Runs body against an empty zt_history.csv of its own.</summary>
        static void WithLibrary(string[] lines, Action body)
        {
            string file = Path.Combine(Path.GetTempPath(), "zt-" + Guid.NewGuid().ToString("N") + ".csv");
            if (lines != null) File.WriteAllLines(file, lines, Encoding.UTF8);
            ZtHistory.CachePath = file;
            ZtHistory.Load();
            try { body(); }
            finally { ZtHistory.CachePath = ""; ZtHistory.Load(); File.Delete(file); }
        }

        static List<string> Sealed(DateTime day)
        {
            var list = new List<string>();
            foreach (var f in StubCsv.Stocks().Values.Where(f => f[3] == "stock"))
            {
                var rows = StubCsv.Days(f[0]);
                int i = rows.FindIndex(r => r.Day == day);
                if (StubCsv.Sealed(f[0], rows, i)) list.Add(day.ToString("yyyy-MM-dd") + "," + f[0] + "," + StubCsv.Boards(f[0], rows, i));
            }
            return list;
        }

        [Fact]
        public void BackfillFromThePoolThenReloadFromTheFile()
        {
            WithLibrary(null, () =>
            {
                List<DateTime> days = StubCsv.Days("sh000001").Skip(StubCsv.Days("sh000001").Count - 3).Select(r => r.Day).ToList();
                Assert.Equal(days, ZtHistory.RecentTradingDays(3));
                ZtHistory.Backfill(3, null);
                var want = days.SelectMany(Sealed).OrderBy(x => x, StringComparer.Ordinal).ToList();
                Assert.NotEmpty(want);
                Assert.Equal(want, Library().Select(l => string.Join(",", l.Split(',').Take(2)) + "," + l.Split(',')[3])
                    .OrderBy(x => x, StringComparer.Ordinal));
                ZtHistory.Load();
                Assert.Equal(want.Select(w => w.Split(',')[1]).Distinct().OrderBy(x => x), ZtHistory.AllCodes().OrderBy(x => x));
                Assert.Equal(Sealed(days.Last()).Select(w => w.Split(',')[1] + "," + w.Split(',')[2]).OrderBy(x => x),
                    ZtHistory.RecentStocksTradeDays(1).Select(r => r.Code + "," + r.Boards).OrderBy(x => x));
                Assert.Equal(days.Count(d => Sealed(d).Count > 0), ZtHistory.CoveredDays(3));
            });
        }

        [Fact]
        public void BackfillFromKlineAddsLimitDaysWithoutOverwriting()
        {
            List<StubCsv.Row> rows = StubCsv.Days("sz002230");
            string kept = rows.Last().Day.ToString("yyyy-MM-dd") + ",sz002230,科大讯飞,9,池";
            WithLibrary(new[] { "date,code,name,boards,reason", kept }, () =>
            {
                ZtHistory.BackfillFromKline(new List<string> { "sz002230", "600519" }, 10, null);
                int shown = rows.Count + (StubCsv.AnchorPartial ? 1 : 0), n = 0;
                var want = new List<string> { kept };
                for (int i = 1; i < rows.Count; i++)
                {
                    n = (rows[i].C - rows[i - 1].C) / rows[i - 1].C * 100 >= 9.8 ? n + 1 : 0;
                    // the last 10 bars shown; the last complete day already holds the kept record
                    if (n > 0 && i >= shown - 10 && i < rows.Count - 1)
                        want.Add(rows[i].Day.ToString("yyyy-MM-dd") + ",sz002230,科大讯飞," + n + ",K线推算");
                }
                Assert.True(want.Count > 2);
                Assert.Equal(want.OrderBy(x => x, StringComparer.Ordinal),
                    Library().Where(l => l.Contains(",sz002230,") && (!l.StartsWith(StubCsv.Anchor().ToString("yyyy-MM-dd")) || l == kept))
                        .OrderBy(x => x, StringComparer.Ordinal));
            });
        }

        [Fact]
        public void CloudHistoryListsDatesAndStoresTheDay()
        {
            var shown = StubCsv.Days("sh000001").Select(r => r.Day.ToString("yyyy-MM-dd")).ToList();
            if (StubCsv.AnchorPartial) shown.Add(StubCsv.Anchor().ToString("yyyy-MM-dd"));
            Assert.Equal(shown.Skip(3).Skip(Math.Max(0, shown.Count - 3 - 60)), HistClient.FetchDates());

            DateTime day = StubCsv.Days("sh000001").Last().Day;
            bool cloud;
            string json = HistClient.GetDay(day.ToString("yyyy-MM-dd"), out cloud);
            Assert.True(cloud);
            Js root = Js.Parse(json);
            var lian12 = StubCsv.Stocks().Values.Where(f => f[3] == "stock").Select(f => f[0]).Where(c =>
            {
                var rows = StubCsv.Days(c);
                int k = rows.FindIndex(r => r.Day == day);
                return k >= 3 && StubCsv.Sealed(c, rows, k - 1) && StubCsv.Boards(c, rows, k - 1) == 1;
            });
            Assert.NotEmpty(lian12);
            Assert.Equal(lian12.OrderBy(x => x), root["lian12"].Arr.Select(r => r["sym"].AsString()).OrderBy(x => x));
            Assert.Equal(json, File.ReadAllText(Path.Combine(HistClient.CacheDir(), day.ToString("yyyy-MM-dd") + ".json")));
        }

        [Fact]
        public void CloudHistoryFallsBackToTheLocalCache()
        {
            Directory.CreateDirectory(HistClient.CacheDir());
            string stored = "{\"ok\":1,\"has\":1,\"date\":\"2001-01-02\",\"lian12\":[]}";
            File.WriteAllText(Path.Combine(HistClient.CacheDir(), "2001-01-02.json"), stored);
            bool cloud;
            Assert.Equal(stored, HistClient.GetDay("2001-01-02", out cloud));
            Assert.False(cloud);
            Assert.Null(HistClient.GetDay("2001-01-03", out cloud));
        }

        [Fact]
        public void AppendToZxgAddsOnlyNewCodesAfterABackup()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tdx-" + Guid.NewGuid().ToString("N"));
            string file = TdxBlockWriter.ZxgPath(dir);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "1600519\r\n0000001", Encoding.GetEncoding("GBK"));
            var codes = new List<string> { "sh600519", "300750", "sz000002", "bj430047", "000001", "maotai" };
            try
            {
                int added, skipped, total; string path;
                TdxBlockWriter.AppendToZxg(dir, codes, out added, out skipped, out total, out path);
                Assert.Equal(new[] { 3, 2, 5 }, new[] { added, skipped, total });
                Assert.Equal(file, path);
                Assert.Equal("1600519\r\n0000001\r\n0300750\r\n0000002\r\n2430047\r\n", File.ReadAllText(file));
                Assert.Equal("1600519\r\n0000001", File.ReadAllText(file + ".FenlaTix.bak"));
                TdxBlockWriter.AppendToZxg(dir, codes, out added, out skipped, out total, out path);
                Assert.Equal(new[] { 0, 5, 5 }, new[] { added, skipped, total });
                Assert.Equal("1600519\r\n0000001", File.ReadAllText(file + ".FenlaTix.bak"));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
