using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;
using Xunit;

namespace ChanAlert.Tests
{
    [Collection("standins")]
    public class ScanTests
    {
        readonly StandIns _s;
        public ScanTests(StandIns s) { _s = s; }

        // flat 10.00, then the given closes; volume 1000 (2000 from the first given close)
        static List<Bar> Series(int flat, params double[] tail)
        {
            var bars = new List<Bar>();
            DateTime d = new DateTime(2026, 1, 1);
            for (int i = 0; i < flat + tail.Length; i++)
            {
                double c = i < flat ? 10 : tail[i - flat];
                bars.Add(new Bar(d.AddDays(i), c, c + 0.1, c - 0.1, c, i < flat ? 1000 : 2000, 0));
            }
            return bars;
        }

        [Fact]
        public void Ma108ScanFindsTheCrossOfThreeDaysAgoAndNotTheStockWithout()
        {
            var log = new List<string>();
            List<Ma108Scan.Hit> hits = Ma108Scan.Run(10, log.Add, null, new PtPickScan.StopFlag(), 4, false, false);
            Ma108Scan.Hit h = hits.Single(x => x.Code == "sz300308"); // planted: cross 3 days before the last day
            Assert.Equal(3, h.DaysSince);
            Assert.Equal("中际旭创", h.Name);
            Assert.Equal(StubDay.Close("sz300308", 3), h.CrossClose, 2);
            Assert.Contains(hits, x => x.Code == "sz000333"); // cross 7 days ago, held
            Assert.DoesNotContain(hits, x => x.Code == "sh600519"); // no cross within 60 days
            Assert.DoesNotContain(hits, x => x.Code == "sz002415"); // cross 47 days ago
            Assert.DoesNotContain(hits, x => x.Code == "sh512480"); // ETF, not an A share
            Assert.All(hits, x => Assert.InRange(x.DaysSince, 0, 10));
            Assert.StartsWith("完成", log.Last());
            // 60-day window without 科创/北交: the older held crosses come in, 688/bj stay out
            hits = Ma108Scan.Run(60, null, null, null, 4, false, true);
            Assert.Contains(hits, x => x.Code == "sh600030" && x.DaysSince == 32);
            Assert.DoesNotContain(hits, x => x.Code == "sh688981" || x.Code == "bj830799"); // held crosses 48 / 53 days ago
            Assert.DoesNotContain(hits, x => x.Code == "sz002415"); // closed under MA108 since
        }

        [Theory]
        [InlineData(new double[] { 10.5, 10.6, 10.7, 10.8 }, 4, "直接上攻", 3)] // cross 3 days ago, closes hold the cross price
        [InlineData(new double[] { 10.5, 10.2, 10.3, 10.6 }, 4, "回踩不破", 3)] // dips under the cross close, above MA108
        [InlineData(new double[] { 10.5, 10.6 }, 4, "刚金叉", 1)]
        [InlineData(new double[] { 10.5, 10.6, 9.0, 10.8 }, 4, null, 0)] // a close under MA108 after the cross
        [InlineData(new double[] { 10.5, 10.6, 10.7, 10.8 }, 2, null, 0)] // cross older than the window
        [InlineData(new double[] { 9.9, 9.9, 9.9, 9.9 }, 4, null, 0)] // no cross
        public void Ma108OneCoreRules(double[] tail, int days, string kind, int since)
        {
            List<Bar> bars = Series(125, tail);
            Ma108Scan.Hit h = Ma108Scan.OneCore("sh600000", bars, days, bars.Count - 1);
            if (kind == null) { Assert.Null(h); return; }
            Assert.Equal(kind, h.KindText);
            Assert.Equal(since, h.DaysSince);
            Assert.Equal(10.5, h.CrossClose);
            Assert.Equal((tail.Last() / 10.5 - 1) * 100, h.GainPct, 6);
            Assert.Equal(2.0, h.VolRatio, 6); // head volume 2000 ÷ 20-day base 1000
            Assert.Equal((10.1 - 9.9) / 9.9 * 100, h.BaseAmp, 6);
            Assert.Null(Ma108Scan.OneCore("x", bars, days, 107)); // fewer than 109 bars
        }

        [Fact]
        public void Ma108TailScanChecksThePoolAndSavesTheHits()
        {
            Ma108TailScan.Result r = Ma108TailScan.Scan(10, null, new ChanSelectScan.Stop(), true, 4);
            Assert.True(r.Pool > 20);
            Assert.Equal(r.Pool, r.Checked);
            Assert.True(r.Missing < r.Pool, string.Join("\n", r.Errors));
            Ma108TailScan.Row row = r.Rows.Single(x => x.Hit.Code == "sz300308");
            Assert.Equal(StubDay.Close("sz300308", 1), row.PrevClose, 2);
            Assert.DoesNotContain(r.Rows, x => x.Hit.Code == "sh600519");
            string p = Path.Combine(_s.Home, "ma108_test.xml"); // the Hit is saved inside the Result
            Ma108TailScan.Save(p, r);
            var back = Ma108TailScan.Read<Ma108TailScan.Result>(p).Rows.Single(x => x.Hit.Code == "sz300308");
            Assert.Equal(row.Hit.KindText + row.Hit.CrossTime + row.PrevClose, back.Hit.KindText + back.Hit.CrossTime + back.PrevClose);
        }

        [Fact]
        public void ChanDipScanHitsFollowStopAndTargetAndAreSavedForTheDay()
        {
            var log = new List<string>();
            List<ChanDipScan.Hit> hits = ChanDipScan.Run(new List<string> { "sh600519", "sz000725", "sh603986" }, log.Add, null, new ChanDipScan.StopFlag());
            Assert.StartsWith("完成", log.Last());
            Assert.NotEmpty(hits);
            foreach (var h in hits)
            {
                Assert.Equal(Math.Round(h.Support * 0.98, 2), h.StopPrice);
                Assert.Equal(Math.Round(h.DipPrice * 1.12, 2), h.TargetPrice);
                Assert.Equal(ChanDipScan.InDipZone(h.Support, h.DipPrice, h.Price), h.Ok);
                Assert.InRange(h.Price, h.StopPrice + 0.001, h.Support * 1.08 + 0.001);
            }
            Assert.Equal(hits.Select(h => h.Code), ChanDipScan.LoadDay(DateTime.Now.Date).Select(h => h.Code));
        }

        [Theory]
        [InlineData(10.0, 9.5, 11.2, 11.2, "止盈", false)]
        [InlineData(10.0, 9.5, 11.2, 9.5, "止损", true)]
        [InlineData(10.0, 0, 0, 9.0, "破位", true)] // no stop line: buy price − StopLossPct%
        [InlineData(10.0, 9.5, 11.2, 10.3, "持有", false)]
        public void DipEvalSellDecidesTheStopOut(double buy, double stop, double target, double price, string word, bool stopOut)
        {
            var w = new ChanDipScan.WatchItem { Code = "sh600519", BuyPrice = buy, StopPrice = stop, Target = target };
            double prof;
            string st = ChanDipScan.EvalSell(w, price, out prof);
            Assert.Contains(word, st);
            Assert.Equal(stopOut, ChanDipScan.IsStopOut(st));
            Assert.Equal((price - buy) / buy, prof, 9);
        }

        [Fact]
        public void DipZoneAndCloseRules()
        {
            Assert.Equal(10.2, ChanDipScan.BuyPriceOf(10, 10.5)); // support × 1.02
            Assert.Equal(10.05, ChanDipScan.BuyPriceOf(10, 10.05)); // already under the line: the price
            Assert.True(ChanDipScan.InDipZone(10, 10.2, 10.0));
            Assert.False(ChanDipScan.InDipZone(10, 10.2, 9.8)); // at the stop line (10 × 0.98)
            Assert.False(ChanDipScan.InDipZone(10, 10.2, 10.3));
            Assert.True(ChanDipScan.AfterClose(new DateTime(2026, 12, 11, 15, 0, 0)));
            Assert.False(ChanDipScan.AfterClose(new DateTime(2026, 12, 11, 14, 59, 0)));
            Assert.False(ChanDipScan.AfterClose(new DateTime(2026, 12, 12, 16, 0, 0))); // Saturday
            var w = new ChanDipScan.WatchItem { BuyDate = "2026-12-04" };
            Assert.Equal(5, ChanDipScan.HoldDays(w, new DateTime(2026, 12, 11))); // Mon..Fri after a Friday buy
        }

        [Fact]
        public void DipTrackingFilesKeepWatchAndAppendStopOuts()
        {
            var w = new ChanDipScan.WatchItem { Code = "sh600519", Name = "贵州茅台", BuyDate = "2026-12-10", BuyPrice = 1700.5, StopPrice = 1617, Target = 1904.56 };
            var keep = ChanDipScan.LoadWatch();
            ChanDipScan.SaveWatch(new List<ChanDipScan.WatchItem> { w });
            var b = ChanDipScan.LoadWatch().Single();
            Assert.Equal(w.Name + w.BuyDate + w.BuyPrice + w.StopPrice + w.Target, b.Name + b.BuyDate + b.BuyPrice + b.StopPrice + b.Target);
            string p = ChanDipScan.GetStopOutPath();
            string old = File.Exists(p) ? File.ReadAllText(p) : null;
            File.Delete(p);
            for (int i = 0; i < 2; i++)
                ChanDipScan.SaveStopOut(new List<ChanDipScan.StopOutRow> { new ChanDipScan.StopOutRow { Code = "sh600519", OutDate = "2026-12-11", State = "✖ 止损", ProfitPct = -0.035, HoldDays = 1 } });
            string[] lines = File.ReadAllLines(p);
            Assert.Equal(3, lines.Length); // one header, two appended rows
            Assert.Contains("\t-3.50\t1\t✖ 止损", lines[2]);
            ChanDipScan.SaveWatch(keep);
            if (old == null) File.Delete(p); else File.WriteAllText(p, old);
        }

        [Fact]
        public void WeakStrongScanFindsYesterdaysBrokenBoardOpeningHigher()
        {
            List<WeakStrongScan.Hit> hits = WeakStrongScan.Run(2.0, new List<string> { "sh603986", "sh600519" }, null, null);
            var h = hits.Single(x => x.Code == "sh603986"); // planted: 炸板 yesterday, gap-up today
            Assert.StartsWith("⚡弱转强", h.Kind);
            Assert.Contains("炸板", h.WeakReason);
            Assert.Equal((144.39 / StubDay.Close("sh603986", 1) - 1) * 100, h.GapPct, 1);
            Assert.DoesNotContain(hits, x => x.Code == "sh600519");
        }

        [Fact]
        public void PtPickScanListsOnlyWeakStocksOfTheRecentLimitUpPool()
        {
            var log = new List<string>();
            List<PtPickScan.Hit> hits = PtPickScan.Run(2.0, true, false, log.Add, null, new PtPickScan.StopFlag());
            Assert.StartsWith("完成", log.Last());
            Assert.All(hits, h => Assert.True(h.Kind.StartsWith("⚡") || h.Kind == "昨天弱", h.Kind));
            Assert.All(hits, h => Assert.Equal(h.InPool, h.Score > 0));
            Assert.Contains(hits, h => h.Code == "sh603986");
        }

        [Theory]
        [InlineData(SignalKind.Buy1, 5)]
        [InlineData(SignalKind.Buy2, 4)]
        [InlineData(SignalKind.BottomDiv, 3)]
        [InlineData(SignalKind.Buy3, 2)]
        [InlineData(SignalKind.None, 0)]
        public void UsScanRankOrdersTheSignalKinds(SignalKind k, int rank)
        {
            Assert.Equal(rank, UsScan.Rank(k));
            if (rank > 0) Assert.Equal(Signal.KindName(k), UsScan.KindText(k));
        }

        [Fact]
        public void ChipDistProfitRatioRisesWithPrice()
        {
            var bars = new List<Bar>();
            for (int i = 0; i < 10; i++) bars.Add(new Bar(new DateTime(2026, 1, 1).AddDays(i), 10 + i, 10.5 + i, 9.5 + i, 10 + i, 1e6, 0));
            ChipDist.Result lo = ChipDist.CalcAt(bars, 12, 1e7, 9), hi = ChipDist.CalcAt(bars, 17, 1e7, 9);
            Assert.True(lo.Valid && hi.Valid);
            Assert.True(hi.ProfitRatio > lo.ProfitRatio);
            Assert.Equal(1.0, ChipDist.CalcAt(bars, 30, 1e7, 9).ProfitRatio, 9);
            Assert.Equal(0.0, ChipDist.CalcAt(bars, 5, 1e7, 9).ProfitRatio, 9);
            Assert.Equal(1.0, lo.Chips.Sum(), 9);
            Assert.True(lo.Lo90 < lo.AvgCost && lo.AvgCost < lo.Hi90);
            // 100% turnover on the last bar leaves only its chips: cost = its mid price
            Assert.Equal(19.0, ChipDist.CalcAt(bars, 19, 1e6, 9).AvgCost, 1);
            string[] d = ChipDist.Diagnose(hi, 17);
            Assert.StartsWith("位置", d[0]);
            Assert.StartsWith("状态", d[1]);
            Assert.False(ChipDist.CalcAt(new List<Bar>(), 10, 0, 0).Valid);
            Assert.Empty(ChipDist.Diagnose(new ChipDist.Result(), 10));
        }

        [Fact]
        public void CheckupReportsScoresPeriodsAndRisks()
        {
            Checkup.Report r = Checkup.Analyze("sh601012", "", null); // planted limit-down on the last day, money flowing out
            Assert.Equal("", r.Err);
            Assert.Equal("隆基绿能", r.Name);
            Assert.Equal(new[] { "15分", "30分", "60分", "日线" }, r.Periods.Select(p => p.PeriodName));
            Assert.All(r.Periods, p => Assert.Equal("", p.Err));
            Assert.Equal(Math.Max(0, Math.Min(100, r.Scores.Sum(s => s.Got))), r.TotalScore);
            var day = StubDay.Rows("sh601012");
            var last61 = day.Skip(day.Count - 61).ToList();
            Assert.InRange(r.High60, last61.Min(x => x[1]), last61.Max(x => x[1]));
            Assert.Equal((day.Skip(day.Count - 20).Take(19).Sum(x => x[3]) + r.Price) / 20, r.Ma20, 6);
            Assert.Equal(r.Price < r.Ma20, r.Risks.Any(x => x.StartsWith("破位")));
            Assert.Equal(r.HasFund && r.MainPct <= -1, r.Risks.Any(x => x.StartsWith("资金流出")));
            Assert.Equal(-5 * r.Risks.Count, r.Scores.Where(s => s.Max == 0).Sum(s => s.Got));
            Assert.Contains("数据面评分 " + r.TotalScore + " / 100", Checkup.ToText(r));
        }

        [Fact]
        public void CloudHistoryAddsGapAndDayHighToThePreviousClose()
        {
            var d = new DateTime(2026, 12, 8);
            var bars = new List<Bar> { new Bar(d, 9.8, 10.1, 9.7, 10, 1e6, 0), new Bar(d.AddDays(1), 10.3, 10.8, 10.2, 10.5, 1e6, 0) };
            Type t = typeof(Checkup).Assembly.GetType("ChanAlert.Scan.CloudHistoryPerformance");
            Func<DateTime, object> calc = day => t.GetMethod("Calculate").Invoke(null, new object[] { "sh600519", day, bars, bars, null, d.AddDays(3) });
            object r = calc(d.AddDays(1));
            Assert.Equal(3.0, (double)t.GetField("GapPct").GetValue(r), 9);
            Assert.Equal(8.0, (double)t.GetField("DayHighPct").GetValue(r), 9);
            Assert.Null(t.GetField("GapPct").GetValue(calc(d))); // no previous close
            Assert.Null(calc(d.AddDays(2))); // not a session of the calendar
        }
    }
}
