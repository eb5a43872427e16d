using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;
using Xunit;

namespace ChanAlert.Tests
{
    /// <summary>UI pumping for panels that post results back to the UI thread.</summary>
    static class Ui2
    {
        public static bool Until(Func<bool> ok, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                if (ok()) return true;
                System.Threading.Thread.Sleep(20);
            }
            return ok();
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public static T Host<T>(T panel) where T : Control
        {
            var f = new Form { Width = 1300, Height = 800, ShowInTaskbar = false };
            panel.Dock = DockStyle.Fill;
            f.Controls.Add(panel);
            StandIns.StopTimersOnDispose(f);
            f.Show();
            return panel;
        }

        public static void Close(Control panel) { Form f = panel.FindForm(); if (f != null) f.Dispose(); else panel.Dispose(); }

        public static string[][] Day(string code)
        {
            return File.ReadAllLines(Path.Combine(StandIns.RepoRoot(), "stubs", "data", "day", code + ".csv"))
                .Skip(1).Select(l => l.Split(',')).ToArray();
        }

        public static double D(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }

        public static void SaveHoldings(params Holdings.Item[] items)
        {
            Holdings.SetPath(Holdings.DefaultPath(AppConfig.BaseDir()));
            Assert.True(Holdings.Save(items.ToList()));
        }
    }

    [Collection("standins")]
    public class HoldingsTests
    {
        readonly StandIns _s;
        public HoldingsTests(StandIns s) { _s = s; }

        [Fact]
        public void AddedHoldingIsSavedComesBackAfterRestartAndShowsQuoteAndAdvice()
        {
            Ui2.SaveHoldings();
            var band = Ui2.Host(new BandPanel(_s.Cfg));
            // 添加持仓 opens the entry dialog; a timer fills it and presses 保存 (the dialog never waits on a person)
            var t = new Timer { Interval = 50 };
            int ticks = 0;
            t.Tick += delegate
            {
                ticks++;
                Form dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "HoldingForm");
                if (dlg != null)
                {
                    t.Stop();
                    var boxes = dlg.Controls.OfType<TextBox>().ToList();
                    boxes[0].Text = "000858"; boxes[2].Text = "120"; boxes[3].Text = "200";
                    dlg.Controls.OfType<Button>().First(b => b.Text == "保存").PerformClick();
                }
                else if (ticks > 200) { t.Stop(); foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) f.Close(); }
            };
            t.Start();
            Ui2.All(band).OfType<Button>().First(b => b.Text == "添加持仓").PerformClick();
            t.Dispose();
            Ui2.Close(band);
            Assert.Contains("sz000858,,120.000,200,", File.ReadAllText(Holdings.GetPath()));

            // restart: a new panel reads holdings.csv again
            band = Ui2.Host(new BandPanel(_s.Cfg));
            try
            {
                band.EnsureRowsLoaded();
                BandPanel.HoldingSnapshot h = null;
                Assert.True(Ui2.Until(() => (h = band.SnapshotRows().Single()).HasQuote && h.AdvicePeriod.Length > 0, 30000), "no quote/structure");
                Assert.Equal("sz000858", h.Code);
                Assert.Equal("五粮液", h.Name);
                Assert.Equal(120, h.Cost, 3);
                Assert.Equal(200, h.Qty);
                // price and change agree with the stand-in's daily bars: prev close is a stored close, price inside the next bar
                var rows = Ui2.Day("sz000858");
                double pre = h.Price / (1 + h.ChangePct / 100);
                int i = Array.FindIndex(rows, r => Math.Abs(Ui2.D(r[4]) - pre) < h.Price * 0.0002);
                Assert.True(i >= 0 && i + 1 < rows.Length, "prev close " + pre + " not in data");
                Assert.InRange(h.Price, Ui2.D(rows[i + 1][3]), Ui2.D(rows[i + 1][2]));
                Assert.Equal((h.Price - 120) / 120 * 100, h.ProfitPct, 6);
                Assert.InRange(h.AdviceLevel, 0, 3);
                Assert.False(string.IsNullOrEmpty(h.AdviceTitle));
                Assert.True(h.Support > 0);
                Assert.True(h.Resist == 0 || h.Resist >= h.Price);
                Assert.Equal(0, h.StopPrice);
                Assert.False(string.IsNullOrEmpty(h.TradeState));
                Assert.Equal(h.TradeState, h.TradeLogs.Last(l => !l.Manual).State);
            }
            finally { Ui2.Close(band); }
        }

        [Fact]
        public void StopAndTargetAlertsFireOncePerDayAndPushOnlyPushHoldings()
        {
            Ui2.SaveHoldings(
                new Holdings.Item { Code = "sz000858", Name = "五粮液", Cost = 140, Qty = 100, StopPrice = 130, PushPhone = true },
                new Holdings.Item { Code = "sh600519", Name = "贵州茅台", Cost = 1500, Qty = 100, Target1 = 1550, PushPhone = false });
            var market = new Dictionary<string, Tdx7709.Snap>
            {
                // later than any stand-in quote, so the panel keeps these prices
                { "sz000858", new Tdx7709.Snap { Code = "sz000858", Price = 128, PreClose = 135, Time = DateTime.Now.AddHours(3) } },
                { "sh600519", new Tdx7709.Snap { Code = "sh600519", Price = 1600, PreClose = 1700, Time = DateTime.Now.AddHours(3) } },
            };
            var flows = new Dictionary<string, FundFlow.Flow> { { "sz000858", new FundFlow.Flow { Code = "sz000858", MainNet = -1.5e8 } } };
            var overview = new MarketWatchOverview { State = "偏弱" };
            var pushes = new List<string>();
            var alerts = new List<string>();
            int firstRound = 0;
            for (int round = 0; round < 2; round++)   // round 1 = restart on the same day
            {
                var band = Ui2.Host(new BandPanel(_s.Cfg));
                try
                {
                    band.PushSink = (title, body) => pushes.Add(title);
                    band.AlertEvent = (text, log) => alerts.Add(text);
                    band.ApplyDecisionContext(overview, market, flows);
                    // structure arrives later and re-runs the checks
                    Assert.True(Ui2.Until(() => band.SnapshotRows().All(x => x.AdvicePeriod.Length > 0), 30000));
                    band.ApplyDecisionContext(overview, market, flows);
                    var h = band.SnapshotRows().First(x => x.Code == "sz000858");
                    Assert.Equal(128, h.Price, 3);
                    Assert.Equal(3, h.AdviceLevel);
                    Assert.Equal("跌破止损，退出", h.AdviceTitle);
                    Assert.Contains("大盘偏弱", h.MainBasis);
                    Assert.Contains("主力净流出 1.50亿", h.MainBasis);
                }
                finally { Ui2.Close(band); }
                if (round == 0) firstRound = alerts.Count;
            }
            Assert.Equal(new[] { "lanlero 持仓跌破止损 五粮液" }, pushes);
            Assert.Equal(firstRound, alerts.Count);
            Assert.Contains(alerts, a => a == "[持仓] 五粮液 跌破止损 @128.000");
            Assert.Contains(alerts, a => a == "[持仓] 贵州茅台 到达目标1 @1600.000");
            var saved = Holdings.Load();
            Assert.True(saved[0].Fired("stop", DateTime.Now) && saved[1].Fired("tgt1", DateTime.Now));
            Assert.False(saved[0].Fired("stop", DateTime.Now.AddDays(1)));
        }

        // price, sell signal, weak market with fund outflow, has structure, has quote → level
        [Theory]
        [InlineData(11.0, false, false, true, true, 0)]
        [InlineData(11.0, false, true, true, true, 1)]
        [InlineData(10.1, false, false, true, true, 1)]   // within 1.5% above near support
        [InlineData(11.9, false, false, true, true, 1)]   // within 1.5% under resistance
        [InlineData(9.9, false, false, true, true, 2)]    // broke near support
        [InlineData(11.0, true, false, true, true, 2)]    // sell point
        [InlineData(9.9, true, false, true, true, 3)]     // broke support with a sell point
        [InlineData(8.9, false, false, true, true, 3)]    // under the stop
        [InlineData(8.9, false, false, false, true, 3)]   // stop counts before the structure is known
        [InlineData(11.0, false, false, false, true, 4)]
        [InlineData(0.0, false, false, true, false, 4)]
        public void AdviceLevelFollowsPivotsStopAndMarket(double price, bool sell, bool weak, bool hasStruct, bool hasQuote, int level)
        {
            var r = new BandAlert.Row { Code = "sz399999", Name = "规则", HasQuote = hasQuote, Price = price, StopPrice = 9 };
            if (hasStruct)
                r.Band = new BandAlert.Struct
                {
                    NearLow = 10, NearHigh = 12, DayLow = 9.5, DayHigh = 12.5, PivotZG = 11.5, PivotZD = 9.8, Stage = "中枢震荡", Period = "30分",
                    LastSignal = sell ? new Signal { Kind = SignalKind.Sell2, Price = 11.2, Period = "30分" } : null
                };
            if (weak) r.DecisionFund = BandAlert.FundText(new FundFlow.Flow { MainNet = -2e8 });
            BandAlert.Evaluate(r, weak ? new MarketWatchOverview { State = "偏弱" } : null, DateTime.Now);
            Assert.Equal(level, r.AdviceLevel);
            Assert.Equal(r.AdviceTitle, r.Story.AdviceTitle);
            if (hasStruct && hasQuote) Assert.Equal(10, r.AdviceSupport, 6);
        }

        // low line 10, resistance 12; vol / fund / observation price → T state
        [Theory]
        [InlineData(9.90, "", "", 0, "风险处理")]                 // 0.5% under the low line
        [InlineData(11.90, "", "主力净流出 1亿", 0, "高抛观察")]   // near resistance with outflow
        [InlineData(10.10, "缩量", "", 0, "回补观察")]
        [InlineData(10.10, "缩量", "", 10.02, "回补确认（分时）")] // rebounded 0.8% from the observed dip
        [InlineData(11.00, "", "", 0, "底仓持有")]
        public void TTradeStateFollowsLowLineResistanceAndObservedDip(double price, string vol, string fund, double observed, string state)
        {
            var r = new BandAlert.Row { Code = "sz399999", HasQuote = true, Price = price, AdviceSupport = 10, AdviceResist = 12,
                AdviceLevel = 0, DecisionVolume = vol, DecisionFund = fund };
            var obs = observed > 0 ? new TTradeLogEntry { State = "回补观察", Price = observed } : null;
            Assert.Equal(state, TTradeAdvisor.Evaluate(r, obs).State);
            Assert.Equal("等待行情", TTradeAdvisor.Evaluate(new BandAlert.Row { Price = price }).State);
        }

        [Fact]
        public void DipEpisodeEndsWithManualFeedbackAndRepeatsAreNotLogged()
        {
            string code = "sz39" + DateTime.Now.ToString("HHmmss");
            DateTime now = DateTime.Now;
            Assert.True(TTradeLog.AppendIfChanged(code, "规则", "回补观察", 10.05, "a", now));
            Assert.True(TTradeLog.AppendIfChanged(code, "规则", "底仓持有", 10.30, "b", now));
            Assert.True(TTradeLog.AppendIfChanged(code, "规则", "回补观察", 10.01, "c", now));
            Assert.False(TTradeLog.AppendIfChanged(code, "规则", "回补观察", 9.99, "d", now));
            Assert.Equal(10.01, TTradeLog.LastActiveDipObservation(code, now.Date).Price, 4);
            Assert.True(TTradeLog.AppendManual(code, "规则", "已回补", 10.2, "手动反馈", now));
            Assert.Null(TTradeLog.LastActiveDipObservation(code, now.Date));
            Assert.Equal(4, TTradeLog.LoadDay(code, now.Date).Count);
        }

        [Fact]
        public void HandEditedHoldingsFileLoadsWithDefaults()
        {
            Holdings.SetPath(Holdings.DefaultPath(AppConfig.BaseDir()));
            File.WriteAllLines(Holdings.GetPath(), new[]
            {
                "code,name,cost,qty", "# note", "",
                "000858,\"五粮液,白酒\",135.5,150.9",
                "600519,贵州茅台,1700,100,1650,1800,0,2026-12-01,n,2026-12-02,stop,0",
                "x",
            });
            var list = Holdings.Load();
            Assert.Equal(new[] { "sz000858", "sh600519" }, list.Select(i => i.Code));
            Assert.Equal("五粮液,白酒", list[0].Name);
            Assert.Equal(150, list[0].Qty);
            Assert.True(list[0].PushPhone);
            Assert.False(list[1].PushPhone);
            Assert.Equal(1650, list[1].StopPrice);
            Assert.True(list[1].Fired("stop", new DateTime(2026, 12, 2)));
            list[1].MarkFired("tgt1", new DateTime(2026, 12, 3));
            Assert.False(list[1].Fired("stop", new DateTime(2026, 12, 3)));
            Assert.Equal(9.2, Holdings.SuggestStop(10, 8), 6);
            Assert.Equal(0, Holdings.SuggestStop(0, 8));
        }
    }
}
