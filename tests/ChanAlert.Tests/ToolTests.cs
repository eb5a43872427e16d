using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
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
    /// <summary>Rows of stubs/data/day/&lt;code&gt;.csv (date,open,high,low,close,volume,amount).</summary>
    static class StubDay
    {
        public static List<double[]> Rows(string code)
        {
            string p = Path.Combine(StandIns.RepoRoot(), "stubs", "data", "day", code + ".csv");
            return File.ReadAllLines(p).Skip(1).Where(l => l.Length > 0)
                .Select(l => l.Split(',').Skip(1).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray()).ToList();
        }
        public static double Close(string code, int fromEnd) { var r = Rows(code); return r[r.Count - 1 - fromEnd][3]; }
    }

    [Collection("standins")]
    public class ToolTests
    {
        readonly StandIns _s;
        public ToolTests(StandIns s) { _s = s; }

        static T F<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        // pumps the UI thread until done() or the time is up
        static bool Pump(Func<bool> done, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            Application.DoEvents();
            return done();
        }

        static string[] Row(ListViewItem it) { return it.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text).ToArray(); }

        [Fact]
        public void BoardBackTestRanksTheEtfsOfTheStandIn()
        {
            using (var f = new BtForm(BtForm.Kind.Board, _s.Cfg))
            {
                f.Show();
                var lv = F<ListView>(f, "_lv");
                Assert.True(Pump(() => lv.Items.Count > 0 || F<Button>(f, "_btnRun").Enabled && F<Label>(f, "_lblInfo").Text.Contains("回测"), 60000));
                Assert.Equal(new[] { "1 天", "3 天", "5 天", "10 天" }, lv.Items.Cast<ListViewItem>().Select(i => i.Text));
                // 6 of the board ETFs are in the stand-in: days 25 .. minLen-12 are scored
                string[] etfs = { "sh512800", "sz159928", "sh512010", "sh512880", "sh515880", "sh512480" };
                int minLen = etfs.Min(c => StubDay.Rows(c).Count);
                Assert.Equal((minLen - 36).ToString(), lv.Items[0].SubItems[1].Text);
                Assert.Contains("参与板块 6 个", F<TextBox>(f, "_txtNote").Text);
            }
        }

        [Fact]
        public void YouziBackTestUsesTheLhbDaysOfTheStandIn()
        {
            using (var f = new BtForm(BtForm.Kind.Youzi, _s.Cfg))
            {
                f.Show();
                var note = F<TextBox>(f, "_txtNote");
                var info = F<Label>(f, "_lblInfo");
                Assert.True(Pump(() => note.Text.Length > 0 || info.Text.StartsWith("最近这些天") || info.Text.StartsWith("回测失败"), 90000), info.Text);
                Match m = Regex.Match(note.Text, "用了 (\\d+) 个交易日的游资榜.*共 (\\d+) 个样本");
                Assert.True(m.Success, info.Text + " / " + note.Text);
                Assert.True(int.Parse(m.Groups[1].Value) > 0 && int.Parse(m.Groups[2].Value) > 0);
                Assert.StartsWith("第2天起 1 天", F<ListView>(f, "_lv").Items[0].Text);
            }
        }

        [Fact]
        public void CheckupFormShowsTheReport()
        {
            using (var f = new CheckupForm("sh600519", "贵州茅台", new List<WatchItem>(), _s.Cfg))
            {
                f.Show();
                var lv = F<ListView>(f, "_lv");
                Assert.True(Pump(() => F<Checkup.Report>(f, "_report") != null && lv.Items.Count > 0, 60000), F<Label>(f, "_status").Text);
                var r = F<Checkup.Report>(f, "_report");
                string all = string.Join("\n", lv.Items.Cast<ListViewItem>().Select(i => string.Join("|", Row(i))));
                Assert.Contains(r.TotalScore.ToString(), all);
                foreach (var s in r.Scores) Assert.Contains(s.Name, all);
                foreach (var p in r.Periods) Assert.Contains(p.PeriodName, all);
                Assert.Equal(1707.36, r.Price, 2);
            }
        }

        [Fact]
        public void CheckupOfAnUnknownCodeFails()
        {
            Checkup.Report r = Checkup.Analyze("sh609999", "无此股", null);
            Assert.Equal("行情和日线都取不到", r.Err);
            Assert.Contains("体检失败：行情和日线都取不到", Checkup.ToText(r));
        }

        [Fact]
        public void TrackFormBackCalculatesTheWatchList()
        {
            var watch = new List<WatchItem> { new WatchItem { Code = "sh600519", Name = "贵州茅台" }, new WatchItem { Code = "sz002230", Name = "科大讯飞" } };
            using (var f = new TrackForm(watch))
            {
                f.Show();
                var lv = F<ListView>(f, "_lv");
                var empty = F<Label>(f, "_empty");
                Assert.True(Pump(() => lv.Items.Count > 0 || empty.Visible, 90000), F<Label>(f, "_status").Text);
                Assert.False(empty.Visible, empty.Text);
                foreach (ListViewItem it in lv.Items)
                {
                    string[] c = Row(it);
                    double cut = double.Parse(c[7]);
                    Assert.Contains(cut, new[] { StubDay.Close(c[1], 0), StubDay.Close(c[1], 1) }.Select(x => Math.Round(x, 3)));
                    double ret = (cut / double.Parse(c[5]) - 1) * 100;
                    Assert.StartsWith((ret >= 0 ? "+" : "") + ret.ToString("F2"), c[8]);
                }
            }
        }

        [Fact]
        public void HistBuyPointReturnsFromTheFirstBuyToTheLastClose()
        {
            var watch = new List<WatchItem> { new WatchItem { Code = "sh600519", Name = "贵州茅台" } };
            List<HistBuyPoint.Row> rows = HistBuyPoint.Analyze(watch, new List<string> { "日线", "60分", "2小时" }, 60, null);
            Assert.Equal(3, rows.Count);
            Assert.StartsWith("不认识的周期", rows[2].Err);
            foreach (var row in rows.Take(2))
            {
                if (row.Err.Length > 0) { Assert.True(row.Err.Contains("没有买点") || row.Err.Contains("没算出信号"), row.Err); continue; }
                Assert.Equal((row.CutoffPrice / row.FirstPrice - 1) * 100, row.Ret, 6);
                Assert.True(row.FirstTime.Date <= row.Cutoff);
            }
            Assert.Contains(rows, r => r.Err.Length == 0);
        }

        [Fact]
        public void SignalPerformanceFormCountsTheWatchList()
        {
            var items = _s.Cfg.Items;
            _s.Cfg.Items = new List<WatchItem> { new WatchItem { Code = "sh600519", Name = "贵州茅台" }, new WatchItem { Code = "sz002230", Name = "科大讯飞" } };
            try
            {
                using (var f = new SignalPerformanceForm(_s.Cfg))
                {
                    f.Show();
                    var st = F<Label>(f, "_status");
                    Assert.True(Pump(() => st.Text.StartsWith("完成") || st.Text.StartsWith("统计失败"), 120000), st.Text);
                    int jobs = 2 * _s.Cfg.ActivePeriods().Length;
                    Assert.Contains("2 只监控股 · " + jobs + "/" + jobs + " 组K线有效", st.Text);
                    var lv = F<ListView>(f, "_list");
                    Assert.True(lv.Items.Cast<ListViewItem>().Any(i => int.Parse(i.SubItems[3].Text) > 0));
                }
            }
            finally { _s.Cfg.Items = items; }
        }

        [Fact]
        public void CustomPanelWatchesBigOrdersFromTheTicks()
        {
            string keep = _s.Cfg.CustomCodes;
            long amt = _s.Cfg.BigOrderAmount; bool on = _s.Cfg.BigOrderEnabled;
            _s.Cfg.SetCustomList(new List<string> { "sz002230", "sh600519" });
            _s.Cfg.BigOrderAmount = 500000;
            _s.Cfg.BigOrderEnabled = true;
            try
            {
                using (var form = new Form())
                {
                    var p = new CustomPanel(_s.Cfg);
                    form.Controls.Add(p);
                    StandIns.StopTimersOnDispose(form);
                    form.Show();
                    var grid = F<ListView>(p, "_grid");
                    // A click on 代码 sorts the rows, so sh600519 comes first.
                    typeof(ListView).GetMethod("OnColumnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(grid, new object[] { new ColumnClickEventArgs(0) });
                    Assert.Equal("sh600519", grid.Items[0].Text);
                    ListViewItem row = grid.Items[1];
                    Assert.True(Pump(() => { p.Tick(); return row.SubItems[1].Text != row.Text && (row.SubItems[4].Text + row.SubItems[5].Text).Trim('0').Length > 0; }, 30000));
                    Assert.Equal("科大讯飞", row.SubItems[1].Text);
                    Assert.Equal("贵州茅台", grid.Items[0].SubItems[1].Text);
                    long buy, sell;
                    BigOrderFeed.DayTotals("sz002230", out buy, out sell);
                    Assert.True(buy + sell > 0);
                    Assert.Equal(BigOrderFeed.Money(buy), row.SubItems[4].Text);
                    Assert.Equal(BigOrderFeed.Money(buy - sell), row.SubItems[6].Text.TrimStart('+'));
                    var day = StubDay.Rows("sz002230");
                    double lo = day.Skip(day.Count - 2).Min(x => x[2]), hi = day.Skip(day.Count - 2).Max(x => x[1]);
                    foreach (ListViewItem it in F<ListView>(p, "_tape").Items.Cast<ListViewItem>().Where(x => x.SubItems[1].Text == "sz002230"))
                        Assert.InRange(double.Parse(it.SubItems[6].Text), lo, hi);
                }
            }
            finally { _s.Cfg.CustomCodes = keep; _s.Cfg.BigOrderAmount = amt; _s.Cfg.BigOrderEnabled = on; }
        }

        [Fact]
        public void UsScanPanelListsTheSignals()
        {
            using (var form = new Form())
            {
                var p = new UsScanPanel(_s.Cfg);
                form.Controls.Add(p);
                StandIns.StopTimersOnDispose(form);
                form.Show();
                F<NumericUpDown>(p, "_nRecent").Value = 60;
                F<CheckBox>(p, "_chkBuyOnly").Checked = false;
                F<Button>(p, "_btnScan").PerformClick();
                var st = F<Label>(p, "_lblStatus");
                Assert.True(Pump(() => st.Text.StartsWith("完成"), 90000), st.Text);
                var lv = F<ListView>(p, "_lv");
                Assert.True(lv.Items.Count > 0, st.Text);
                Assert.StartsWith("完成：" + lv.Items.Count + " 只命中", st.Text);
                foreach (ListViewItem it in lv.Items)
                {
                    Assert.StartsWith("gb_", it.Text);
                    Assert.Contains(it.SubItems[10].Text, new[] { "5", "4", "3", "2" });
                    Assert.InRange(int.Parse(it.SubItems[6].Text.Replace(" 根", "")), 0, 59);
                    Assert.InRange(double.Parse(it.SubItems[8].Text.TrimEnd('%')), -100, 0); // 距60高
                }
            }
        }

        [Fact]
        public void ChanSelectPanelScansTheWatchListOnlyWhenUnlocked()
        {
            bool unlocked = false;
            var watch = new List<string> { "sh600519", "sz002230", "sh603986" };
            using (var form = new Form())
            {
                var p = new ChanSelectPanel(new ListView(), System.IO.Path.Combine(_s.Home, "chan_select_test.xml"), () => unlocked, () => watch);
                form.Controls.Add(p);
                StandIns.StopTimersOnDispose(form);
                form.Show();
                F<CheckBox>(p, "_watchOnly").Checked = true;
                var st = F<Label>(p, "_status");
                F<Button>(p, "_run").PerformClick();
                Assert.Equal("请先解锁【全功能版功能】后再扫描。", st.Text);
                unlocked = true; // the state a successful TryUnlock leaves
                F<Button>(p, "_run").PerformClick();
                Assert.True(Pump(() => F<Button>(p, "_run").Enabled, 120000), st.Text);
                Assert.StartsWith("完成。", st.Text);
                Assert.Contains("范围3只", st.Text);
            }
        }

        [Fact]
        public void SignalPerformanceCountsHitsOfPastSignals()
        {
            var codes = new List<string> { "sh600519", "sz002230", "sh609999" };
            SignalPerformance.Result r = SignalPerformance.Analyze(codes, new[] { Period.Day }, new ChanConfig(), null);
            Assert.Equal(3, r.Jobs);
            Assert.Equal(2, r.Succeeded);
            Assert.Equal(1, r.Failed);
            Assert.True(r.Rows.Count >= 10); // every kind listed, even without samples
            Assert.True(r.Rows.Sum(x => x.Samples) > 0);
            foreach (var row in r.Rows.Where(x => x.Samples > 0))
            {
                Assert.InRange(row.Hit, 0, row.Samples);
                Assert.Equal(row.Hit * 100.0 / row.Samples, row.HitRate, 9);
                Assert.True(row.WorstDrawdown <= 0 && row.AvgFavorable >= 0);
            }
        }

        [Theory]
        [InlineData(Period.Day, "10 个交易日")]
        [InlineData(Period.M5, "48 根5分K（约1个交易日）")]
        [InlineData(Period.Week, "8 周")]
        public void SignalWindowText(Period p, string text) { Assert.Equal(text, SignalStats.WindowTextOf(p)); }
    }
}
