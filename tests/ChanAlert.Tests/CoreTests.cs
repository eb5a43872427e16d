using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;
using Xunit;
using L = ChanAlert.Legacy2551;

namespace ChanAlert.Tests
{
    // The Chan engines on small bar series built here: no stand-ins needed.
    public class CoreTests
    {
        // Daily bars along a zigzag: each leg runs to a price in a number of bars; high/low = close ± 0.3.
        static List<Bar> Zigzag(double start, params double[] legs)
        {
            var t = new DateTime(2024, 1, 2);
            var bars = new List<Bar> { new Bar(t, start, start + 0.3, start - 0.3, start, 1000, 1e5) };
            double p = start;
            for (int k = 0; k < legs.Length; k += 2)
            {
                double from = p;
                for (int j = 1; j <= (int)legs[k + 1]; j++)
                {
                    p = from + (legs[k] - from) * j / legs[k + 1];
                    t = t.AddDays(1);
                    bars.Add(new Bar(t, p, p + 0.3, p - 0.3, p, 1000, 1e5));
                }
            }
            return bars;
        }

        // Down from 100 through two falling pivots (88..82, 74..67); the last leg 72→64 makes a new low
        // more slowly than the 87→66 leg into the second pivot; then two higher lows (65, 67).
        static readonly List<Bar> Downtrend = Zigzag(100, 80, 10, 88, 5, 82, 5, 87, 5, 66, 8, 74, 5, 67, 4, 72, 8,
                                                         64, 12, 66, 5, 65, 5, 70, 5, 67, 5, 71, 5);
        static int LowAt { get { return Downtrend.FindIndex(b => b.Low == Downtrend.Min(x => x.Low)); } }

        [Fact]
        public void MacdIsTdxStyleFromTheFirstClose()
        {
            // EMA12/EMA26 seeded with the first close, DEA = EMA9 of DIF seeded with DIF[0], bar = 2·(DIF−DEA):
            // close 12: EMA12 = 10 + 2/13·2 = 10.307692, EMA26 = 10 + 2/27·2 = 10.148148, DIF = 0.159544,
            // DEA = 0.2·DIF = 0.031909, bar = 0.255271; and so on.
            Indicators.Macd(new double[] { 10, 12, 11, 13 }, 12, 26, 9, out var dif, out var dea, out var macd);
            Assert.Equal(new[] { 0, 0.159544, 0.202953, 0.394194 }, dif.Select(v => Math.Round(v, 6)));
            Assert.Equal(new[] { 0, 0.031909, 0.066118, 0.131733 }, dea.Select(v => Math.Round(v, 6)));
            Assert.Equal(new[] { 0, 0.255271, 0.273671, 0.524922 }, macd.Select(v => Math.Round(v, 6)));
        }

        [Fact]
        public void CoreEngineGivesFirstBuyAtTheWeakerNewLow()
        {
            var cfg = new ChanConfig();
            var r = new ChanEngine { Cfg = cfg }.Compute(Downtrend, "600000", "日线");
            ChanSignalTimeline.Attach(r, cfg, Downtrend.Count);

            Assert.False(r.Legacy2551Model);
            Assert.Equal(Downtrend.Count, r.Macd.Length);
            Assert.Equal(Downtrend.Count, r.Dif.Length);
            Assert.True(r.Zss.Count >= 2, "two falling pivots");
            var low = Downtrend[LowAt];
            var b1 = Assert.Single(r.Signals, s => s.Kind == SignalKind.Buy1);
            Assert.Equal(low.Time, b1.Time);
            Assert.Equal(low.Low, b1.Price, 6);
            Assert.Contains("趋势背驰一买", b1.Detail);
            // the divergence at the same low is folded into the 一买
            Assert.DoesNotContain(r.AllSignals(0), s => s.Kind == SignalKind.BottomDiv && s.Time == b1.Time);
            // the leaving stroke is finished once the rebound's top fractal stands: the bar after the rebound high
            int top = LowAt + 1;
            while (Downtrend[top + 1].High > Downtrend[top].High) top++;
            Assert.False(b1.IsProvisional);
            Assert.Equal(Downtrend[top + 1].Time, b1.ConfirmedAt);
            Assert.Equal(Downtrend[top + 1].Close, b1.ConfirmationPrice, 6);
        }

        [Fact]
        public void MonitorLegacyPathGivesFirstBuyDivergenceAndLeiBuy2()
        {
            // as ChanMonitor computes a stock: the monitor/chart config (Legacy 2.5.5.1 through the bridge)
            var cfg = new AppConfig().ToMonitorChartConfig();
            var r = new ChanEngine { Cfg = cfg }.Compute(Downtrend, "600000", "日线");
            ChanSignalTimeline.Attach(r, cfg, Downtrend.Count);

            Assert.True(r.Legacy2551Model);
            Assert.Equal(Downtrend.Count, r.Macd.Length);
            // fractal types come back through the cast: up strokes run bottom→top, down strokes top→bottom
            Assert.NotEmpty(r.Bis);
            foreach (var b in r.Bis)
            {
                Assert.Equal(b.Dir > 0 ? FxType.Bottom : FxType.Top, r.Fxs[b.StartFx].Type);
                Assert.Equal(b.Dir > 0 ? FxType.Top : FxType.Bottom, r.Fxs[b.EndFx].Type);
            }
            var low = Downtrend[LowAt];
            var b1 = Assert.Single(r.Signals, s => s.Kind == SignalKind.Buy1);
            Assert.Equal(low.Time, b1.Time);
            Assert.Equal(low.Low, b1.Price, 6);
            // Legacy judges the stroke ending at the latest fractal: confirmed on the bar after the low
            Assert.Equal(Downtrend[LowAt + 1].Time, b1.ConfirmedAt);
            // the Legacy bottom divergence arrives as the Core BottomDiv, a buy
            var div = Assert.Single(r.Signals, s => s.Kind == SignalKind.BottomDiv);
            Assert.Equal(low.Time, div.Time);
            Assert.StartsWith("底背驰", div.Detail);
            Assert.Equal("买入", Signal.DirectionName(div.Kind));
            // the first pullback's higher low (65) is the 二买
            var b2 = Assert.Single(r.Signals, s => s.Kind == SignalKind.Buy2);
            Assert.Equal(65 - 0.3, b2.Price, 6);
            // kinds go back to Legacy by number and return: the second higher low (67) after the 一买 is a 类二买
            var lei = Assert.Single(LeiSig.CalcAll(r, false, r.Code, r.PeriodName));
            Assert.Equal(SignalKind.LeiBuy2, lei.Kind);
            Assert.Equal(67 - 0.3, lei.Price, 6);
        }

        [Theory]
        [InlineData(0, "-", false, false)]
        [InlineData(1, "一买", true, false)]
        [InlineData(2, "二买", true, false)]
        [InlineData(3, "三买", true, false)]
        [InlineData(4, "一卖", false, true)]
        [InlineData(5, "二卖", false, true)]
        [InlineData(6, "三卖", false, true)]
        [InlineData(7, "底背驰", true, false)]
        [InlineData(8, "顶背驰", false, true)]
        [InlineData(9, "类二买", true, false)]
        [InlineData(10, "类二卖", false, true)]
        [InlineData(11, "主力建仓", true, false)]
        [InlineData(12, "主力资金进入", true, false)]
        [InlineData(13, "抄底", true, false)]
        [InlineData(14, "类三买", true, false)]
        [InlineData(15, "类三卖", false, true)]
        public void KindNumbersNameTheSameKindInBothEngines(int n, string name, bool buy, bool sell)
        {
            // numbers are persisted (ChanSelectRecord.KindId 1/2/3, identity keys) and cast by the bridge
            var k = (SignalKind)n;
            Assert.True(Enum.IsDefined(typeof(SignalKind), k));
            Assert.Equal(name, Signal.KindName(k));
            Assert.Equal(buy, Signal.IsBuy(k));
            Assert.Equal(sell, Signal.IsSell(k));
            var legacy = (L.SignalKind)n;
            Assert.Equal(n >= 1 && n <= 13, Enum.IsDefined(typeof(L.SignalKind), legacy));
            if (n < 1 || n > 13) return;
            Assert.Equal(k.ToString(), legacy.ToString());
            Assert.Equal(name, L.Signal.KindName(legacy));
            Assert.Equal(buy, L.Signal.IsBuy(legacy));
        }

        [Fact]
        public void BridgeCastsKeepFractalTypesAndKindsOneToOne()
        {
            foreach (L.FxType f in Enum.GetValues(typeof(L.FxType)))
                Assert.Equal(f.ToString(), ((FxType)(int)f).ToString());
            foreach (FxType f in Enum.GetValues(typeof(FxType)))
                Assert.Equal(f.ToString(), ((L.FxType)(int)f).ToString());
            // no two Core kind names share a number (the journal walks Enum.GetValues by name)
            var values = Enum.GetValues(typeof(SignalKind)).Cast<int>().ToList();
            Assert.Equal(values.Count, values.Distinct().Count());
            // Core-only kinds sit above LeiSell2, which the bridge never passes back
            Assert.True((int)SignalKind.LeiBuy3 > (int)SignalKind.LeiSell2 && (int)SignalKind.LeiSell3 > (int)SignalKind.LeiSell2);
        }

        [Fact]
        public void JournalKeepsTheKindOfARecordedSignal()
        {
            string dir = Path.Combine(Path.GetTempPath(), "chanalert-ta-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var cfg = new AppConfig { ConfigPath = Path.Combine(dir, AppConfig.FileName), LogPath = "" };
                var journal = typeof(AppConfig).Assembly.GetType("ChanAlert.App.SignalJournal", true);
                var flags = BindingFlags.Static | BindingFlags.NonPublic;
                var t = new DateTime(2024, 3, 4);
                foreach (var kind in new[] { SignalKind.BottomDiv, SignalKind.LeiBuy3 })
                {
                    var s = new Signal { Code = "600000", Kind = kind, Time = t, Price = 63.7,
                        ConfirmedAt = t.AddDays(1), ConfirmationPrice = 64.4, Detail = "x" };
                    journal.GetMethod("Record", flags).Invoke(null, new object[] { cfg, Period.Day, null, s, t.AddDays(1) });
                }
                var back = (List<Signal>)journal.GetMethod("Load", flags).Invoke(null, new object[] { cfg, "600000", Period.Day });
                Assert.Equal(new[] { SignalKind.BottomDiv, SignalKind.LeiBuy3 }, back.Select(s => s.Kind).OrderBy(k => k).ToArray());
                Assert.All(back, s => Assert.Equal(63.7, s.Price));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
