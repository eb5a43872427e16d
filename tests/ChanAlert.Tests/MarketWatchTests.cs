using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;
using Xunit;

namespace ChanAlert.Tests
{
    [Collection("standins")]
    public class MarketWatchTests
    {
        readonly StandIns _s;
        public MarketWatchTests(StandIns s) { _s = s; }

        static void DoubleClick(Control c)
        {
            c.GetType().GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }

        static ListView List(Control root, string column)
        {
            return Ui2.All(root).OfType<ListView>().First(l => l.Columns.Cast<ColumnHeader>().Any(h => h.Text == column));
        }

        static Button Btn(Control root, string text) { return Ui2.All(root).OfType<Button>().First(b => b.Text == text); }

        [Fact]
        public void TodayWatchShowsStandInOverviewAndListsTheHolding()
        {
            Ui2.SaveHoldings(new Holdings.Item { Code = "sz000858", Name = "五粮液", Cost = 120, Qty = 100 });
            var band = new BandPanel(_s.Cfg);
            var today = Ui2.Host(new TodayWatchPanel(_s.Cfg, null, band));
            try
            {
                bool opened = false;
                today.OpenHoldings = () => opened = true;
                ListView holds = List(today, "持仓");
                Label state = Ui2.All(today).OfType<Label>().First(l => l.Text == "等待行情");
                Label temp = Ui2.All(today).OfType<Label>().First(l => l.Text.StartsWith("市场温度"));
                Label phase = Ui2.All(today).OfType<Label>().First(l => l.Text.StartsWith("阶段"));
                Assert.True(Ui2.Until(() => state.Text != "等待行情" && holds.Items.Count == 1 && holds.Items[0].SubItems[2].Text != "-", 30000),
                    "state " + state.Text + ", holdings " + holds.Items.Count);
                // the stand-in's full-market snapshot reached the engine (a count, so a temperature line, not 待更新)
                Assert.NotEqual("行情暂不可用", state.Text);
                Assert.Matches("^(市场|昨日)温度  \\d+ / 100$", temp.Text);
                Assert.NotEqual("阶段 --", phase.Text);
                ListViewItem row = holds.Items[0];
                Assert.Equal("五粮液 000858", row.SubItems[1].Text);
                var h = band.SnapshotRows().Single();
                Assert.Equal(h.Price.ToString("F3"), row.SubItems[2].Text);
                Assert.Contains(row.Text, new[] { "持有", "盯紧确认", "减仓观察", "退出确认", "等确认" });
                Assert.Equal(h.AdviceTitle, row.SubItems[4].Text);
                DoubleClick(holds);
                Assert.True(opened);
            }
            finally { Ui2.Close(today); band.Dispose(); }
        }

        [Fact]
        public void CloseReportListsSignalsKeyPricesAndTomorrowsWatchAndSavesFiles()
        {
            Ui2.SaveHoldings(new Holdings.Item { Code = "sz000858", Name = "五粮液", Cost = 120, Qty = 100, StopPrice = 99999, PushPhone = false });
            var am = new AlertManager(_s.Cfg, null);
            DateTime t = DateTime.Now;
            am.Log("sh600519", "贵州茅台", SignalKind.Buy1, "日线", t, 1707.36, "d", false, false, DateTime.MinValue);
            am.Log("sz000001", "平安银行", SignalKind.Buy1, "30分", t, 11.5, "m", false, false, DateTime.MinValue);
            var band = new BandPanel(_s.Cfg);
            var today = Ui2.Host(new TodayWatchPanel(_s.Cfg, null, band));
            try
            {
                Assert.True(Ui2.Until(() => band.SnapshotRows().Single().HasQuote, 30000));
                Ui2.All(today).OfType<TabControl>().First().SelectedIndex = 1;
                Label status = Ui2.All(today).OfType<Label>().First(l => l.Left == 390);
                Btn(today, "生成 / 刷新报告").PerformClick();
                Assert.True(Ui2.Until(() => status.Text.StartsWith("已生成"), 30000), status.Text);
                string text = DailyCloseReport.LoadLatest().Text;
                string buy1 = Signal.KindName(SignalKind.Buy1);
                Assert.Contains("贵州茅台 600519  日线 " + buy1 + "  @1707.360", text);
                Assert.Contains("平安银行 000001  30分 " + buy1 + "  @11.500", text);
                Assert.Matches("五粮液 000858  现价 [0-9.]+ 已跌破 99999.000", text);
                string watch = text.Substring(text.IndexOf("【明日重点观察】"));
                Assert.Contains("五粮液 000858  持仓建议：跌破止损，退出", watch);
                Assert.Contains("贵州茅台 600519  今日 日线 " + buy1, watch);           // 日线 is a big period
                Assert.DoesNotContain("平安银行 000001  今日 30分", watch);              // 30分 is not
                // performance: the signal price against the stand-in's price, inside the last two bars' range
                var m = Regex.Match(text, "贵州茅台 600519  日线 " + buy1 + "  1707.360 -> ([0-9.]+)  ([+-]?[0-9.]+)%");
                Assert.True(m.Success, text);
                var rows = Ui2.Day("sh600519").Skip(Ui2.Day("sh600519").Length - 2).ToArray();
                Assert.InRange(Ui2.D(m.Groups[1].Value), rows.Min(r => Ui2.D(r[3])), rows.Max(r => Ui2.D(r[2])));
                Assert.Equal((Ui2.D(m.Groups[1].Value) / 1707.36 - 1) * 100, Ui2.D(m.Groups[2].Value), 1);
                string dated = Path.Combine(AppConfig.BaseDir(), "daily_reports", DateTime.Now.ToString("yyyy-MM-dd") + "_收盘报告.txt");
                Assert.Equal(text, File.ReadAllText(dated));
            }
            finally { Ui2.Close(today); band.Dispose(); }
        }

        static Dictionary<string, Tdx7709.Snap> Market(int n, double pct)
        {
            var d = new Dictionary<string, Tdx7709.Snap>();
            for (int i = 0; i < n; i++)
            {
                string pure = "6" + (i + 10000).ToString("D5");
                double price = Math.Round(10 * (1 + pct / 100), 2);
                d["sh" + pure] = new Tdx7709.Snap
                {
                    Code = "sh" + pure, Pure = pure, Price = price, PreClose = 10, Open = 10, High = Math.Max(10, price), Low = Math.Min(10, price),
                    Volume = 1e6, Amount = price * 1e6, ChangePct = pct, VolRatio = 1.2, Time = DateTime.Today.AddHours(10.5)
                };
            }
            return d;
        }

        [Fact]
        public void OverviewOfTheStandInMarketRatesItAndRanksSectorsWithLeaders()
        {
            // as TodayWatchPanel builds it: the whole-market snapshot, industries from the 通达信 folder start.sh configured
            MarketWatchOverview o = new MarketWatchEngine(true).Build(new Dictionary<string, string>(), MarketSnapshot.All());
            Dictionary<string, string[]> csv = StubCsv.Stocks();
            var stocks = csv.Values.Where(f => f[3] == "stock").ToList();
            Assert.False(o.IsPreviousCloseReference);
            Assert.DoesNotContain(o.State, new[] { "盘前等待竞价", "行情暂不可用" });
            Assert.Equal(stocks.Count, o.ValidQuoteCount);
            Assert.InRange(o.Temperature, 1, 100);
            Assert.Equal(5, o.Factors.Count);
            if (!StubCsv.AnchorPartial)
            {
                int up = stocks.Count(f => { var d = StubCsv.Days(f[0]); return (d[d.Count - 1].C / d[d.Count - 2].C - 1) * 100 > 0.01; });
                Assert.Equal(up, o.UpCount);
            }
            Assert.InRange(o.Sectors.Count, 8, 16);
            foreach (SectorStrength s in o.Sectors)
            {
                Assert.Equal(stocks.Count(f => f[2] == s.Name), s.Count);
                foreach (MarketLeader l in new[] { s.Leader1, s.Leader2, s.Leader3 })
                    Assert.Equal(s.Name, csv[l.Code][2]);
                Assert.Equal("核心", s.Leader1.Role);
            }
        }

        [Fact]
        public void EngineRatesBreadthIntoTemperatureAndWaitsOnAThinSnapshot()
        {
            var eng = new MarketWatchEngine();
            var names = new Dictionary<string, string>();
            MarketWatchOverview up = eng.Build(names, Market(1200, 4)), down = eng.Build(names, Market(1200, -4));
            Assert.Equal(1200, up.UpCount);
            Assert.Equal(1200, up.Up3Count);
            Assert.Equal(4, up.MedianPct, 2);
            Assert.Equal(1200, down.Down3Count);
            Assert.Equal("偏强", up.State);
            Assert.Contains(down.State, new[] { "偏弱", "高风险" });
            Assert.True(up.Temperature > down.Temperature, up.Temperature + " <= " + down.Temperature);
            Assert.Contains(up.Factors, f => f.Name == "市场广度" && f.Summary.Contains("上涨 1200 / 下跌 0"));
            // in a program folder without a K-line cache (whole-market scans leave 1,000+ daily closes to fall back on)
            string home = Environment.GetEnvironmentVariable("CHANALERT_HOME"), empty = Path.Combine(Path.GetTempPath(), "chanalert-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(empty);
            Environment.SetEnvironmentVariable("CHANALERT_HOME", empty);
            MarketWatchOverview thin;
            try { thin = eng.Build(names, Market(999, 4)); }
            finally { Environment.SetEnvironmentVariable("CHANALERT_HOME", home); Directory.Delete(empty, true); }
            Assert.Equal("盘前等待竞价", thin.State);
            Assert.Equal(999, thin.SnapshotCount);
            Assert.Equal("行情暂不可用", eng.Build(names, new Dictionary<string, Tdx7709.Snap>()).State);
        }

        [Fact]
        public void GuruRankingListsTheStandInCombosAndDoubleClickOpensHoldings()
        {
            string json = File.ReadAllText(Path.Combine(StandIns.RepoRoot(), "stubs", "data", "combos.json"));
            var names = Regex.Matches(json, "\"name\": \"([^\"]+)\"").Cast<Match>().Select(x => x.Groups[1].Value).ToList();
            var panel = Ui2.Host(new EmGuruPanel(_s.Cfg));
            try
            {
                ListView lv = List(panel, "组合名");
                panel.SetUnlocked(true);   // the state a successful 全功能版 unlock leaves
                Assert.True(Ui2.Until(() => lv.Items.Count == names.Count, 30000),
                    "rows " + lv.Items.Count + " | " + string.Join(" | ", Ui2.All(panel).OfType<Label>().Select(l => l.Text)));
                var rows = lv.Items.Cast<ListViewItem>().ToList();
                Assert.Equal(names.OrderBy(x => x), rows.Select(r => r.SubItems[2].Text).OrderBy(x => x));
                var rates = rows.Select(r => Ui2.D(r.SubItems[4].Text)).ToList();
                Assert.Equal(rates.OrderByDescending(x => x), rates);
                Assert.Equal(Enumerable.Range(1, names.Count).Select(i => i.ToString()), rows.Select(r => r.SubItems[1].Text));

                rows[0].Selected = true;
                DoubleClick(lv);
                Form hold = null;
                Assert.True(Ui2.Until(() => (hold = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is GuruHoldForm)) != null, 30000));
                Assert.Contains(rows[0].SubItems[2].Text, hold.Text);
                Assert.Matches("持仓 [1-9]\\d* 只", string.Join("|", Ui2.All(hold).Select(c => c.Text)));
                hold.Dispose();
            }
            finally { Ui2.Close(panel); }
        }

        [Fact]
        public void DataSourceSelfTestReachesStandInAndTogglesSources()
        {
            var f = new DataSourcePanel();
            try
            {
                f.Show();
                ListView lv = Ui2.All(f).OfType<ListView>().Single();
                TextBox log = Ui2.All(f).OfType<TextBox>().Single();
                Assert.True(Ui2.All(f).OfType<Label>().Single(l => l.Dock == DockStyle.Top).Bottom <= lv.Top); // 提示不盖住表头
                Func<string, ListViewItem> row = n => lv.Items.Cast<ListViewItem>().First(i => i.Text == n);
                Assert.Equal(MarketData.SourceNames().Count + 2, lv.Items.Count);

                row("新浪").Selected = true;
                DoubleClick(lv);
                Assert.True(MarketData.IsDisabled("新浪"));
                Assert.Equal("已关闭", row("新浪").SubItems[1].Text);
                row("通达信").Selected = true;
                DoubleClick(lv);
                Assert.False(Tdx7709Source.Enabled);
                Assert.False(MarketSnapshot.Enabled);
                Btn(f, "全部启用").PerformClick();
                Assert.True(Tdx7709Source.Enabled && MarketSnapshot.Enabled && !MarketData.IsDisabled("新浪"));
                Assert.Equal("启用中", row("新浪").SubItems[1].Text);

                Btn(f, "自检通达信").PerformClick();
                Assert.True(Ui2.Until(() => log.Text.Contains("全部通过则通达信数据正常。"), 60000), log.Text);
                var k = Regex.Match(log.Text, "日K 自检: \\d+ ms, 30 根, 末根 \\d{4}-\\d\\d-\\d\\d 收 ([0-9.]+)");
                Assert.True(k.Success, log.Text);
                var days = Ui2.Day("sh600519");
                Assert.InRange(Ui2.D(k.Groups[1].Value), days.Skip(days.Length - 2).Min(r => Ui2.D(r[3])) - 0.01, days.Skip(days.Length - 2).Max(r => Ui2.D(r[2])) + 0.01);
                int stocks = File.ReadAllLines(Path.Combine(StandIns.RepoRoot(), "stubs", "data", "stocks.csv")).Count(l => l.Contains(",stock,"));
                var snap = Regex.Match(log.Text, "全市场快照: \\d+ ms, (\\d+) 只");
                Assert.True(snap.Success && int.Parse(snap.Groups[1].Value) >= stocks, log.Text);
                Assert.Matches("逐笔自检: \\d+ ms, [1-9]\\d* 笔", log.Text);
            }
            finally
            {
                MarketData.ClearDisabled(); Tdx7709Source.Enabled = true; MarketSnapshot.Enabled = true;
                f.Dispose();
            }
        }
    }
}
