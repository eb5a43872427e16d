using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ChanAlert.App;
using ChanAlert.Scan;
using Xunit;

namespace ChanAlert.Tests
{
    /// <summary>开始选股 and the shared parts of the 选股 page.</summary>
    [Collection("standins")]
    public class ScanPanelTests
    {
        public ScanPanelTests(StandIns s) { }

        /// <summary>The board day the scan uses: the newest complete day the stand-in shows.</summary>
        static DateTime BoardDay() { return StubCsv.Days("sh000001").Last().Day; }

        /// <summary>code → boards of every A share sealed at the limit on day (from stubs/data).</summary>
        static readonly Dictionary<DateTime, Dictionary<string, int>> _sealed = new Dictionary<DateTime, Dictionary<string, int>>();
        internal static Dictionary<string, int> Sealed(DateTime day)
        {
            Dictionary<string, int> res;
            if (_sealed.TryGetValue(day, out res)) return res;
            _sealed[day] = res = new Dictionary<string, int>();
            foreach (var f in StubCsv.Stocks().Values.Where(f => f[3] == "stock"))
            {
                var rows = StubCsv.Days(f[0]);
                int i = rows.FindIndex(r => r.Day == day);
                if (i > 0 && StubCsv.Sealed(f[0], rows, i)) res[f[0]] = StubCsv.Boards(f[0], rows, i);
            }
            return res;
        }

        static SpHost Scanned(bool fullMood = false)
        {
            var h = new SpHost();
            h.P.RunScan(fullMood, false);
            Assert.True(h.Done("_busy", 120000), h.Status);
            Assert.StartsWith("选股完成", h.Status);
            return h;
        }

        [Fact]
        public void StartScanFillsLadderCandidatesAndPicks()
        {
            DateTime day = BoardDay();
            var zt = Sealed(day);
            using (var h = Scanned())
            {
                var ladder = h.F<ListView>("_lvLadder");
                Assert.Equal(zt.Keys.OrderBy(c => c), SpHost.Codes(ladder).OrderBy(c => c));
                foreach (ListViewItem it in ladder.Items) Assert.Equal(zt[(string)it.Tag] + "板", it.Text);
                Assert.Equal("连板梯队 (" + zt.Count + ") · " + day.ToString("MM-dd"), h.PageOf(ladder).Text);

                var c12 = SpHost.Codes(h.F<ListView>("_lv12")); var c23 = SpHost.Codes(h.F<ListView>("_lv23"));
                Assert.NotEmpty(c12); Assert.NotEmpty(c23);
                Assert.All(c12, c => Assert.Equal(1, zt[c]));
                Assert.All(c23, c => Assert.Equal(2, zt[c]));
                Assert.StartsWith("1进2候选 (" + c12.Count + ")", h.PageOf(h.F<ListView>("_lv12")).Text);

                // 今日精选 = the 1进2 rows as 1-k, then the 2进3 rows as 2-k
                var pick = h.F<ListView>("_lvPick").Items.Cast<ListViewItem>().ToList();
                Assert.Equal(c12.Take(10).Concat(c23.Take(5)).OrderBy(c => c), pick.Select(i => (string)i.Tag).OrderBy(c => c));
                Assert.Equal(Enumerable.Range(1, Math.Min(10, c12.Count)).Select(i => "1-" + i), pick.Where(i => c12.Contains((string)i.Tag)).Select(i => i.Text));

                // the scan's rows are saved under today's date (the 回看 list's first row stands for today); weekends write none
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                bool trading = ScanHistory.IsTradingDay(DateTime.Now);
                Assert.Equal(trading ? c12 : new List<string>(), ScanHistory.LoadRows(today, "1进2").Select(r => r[1]));
                Assert.Equal(trading ? c23 : new List<string>(), ScanHistory.LoadRows(today, "2进3").Select(r => r[1]));
            }
        }

        [Fact]
        public void FullMarketMoodAddsTheMarketLine()
        {
            int stocks = StubCsv.Stocks().Values.Count(f => f[3] == "stock");
            using (var h = Scanned(true))
            {
                string mood = h.F<Label>("_mood").Text;
                Assert.Contains(BoardDay().ToString("MM-dd") + " 涨停 " + Sealed(BoardDay()).Count + " 家", mood);
                Assert.Contains("全市场 " + stocks + " 只：涨 ", mood);
            }
        }

        [Fact]
        public void FiltersFollowScoreBoardsAndHighOnly()
        {
            var zt = Sealed(BoardDay());
            using (var h = Scanned())
            {
                h.F<NumericUpDown>("_nMinScore").Value = 0;
                Assert.Equal(zt.Where(k => k.Value == 1).Select(k => k.Key).OrderBy(c => c), SpHost.Codes(h.F<ListView>("_lv12")).OrderBy(c => c));
                h.F<NumericUpDown>("_nMinBoards").Value = 2;
                Assert.Equal(zt.Where(k => k.Value >= 2).Select(k => k.Key).OrderBy(c => c), SpHost.Codes(h.F<ListView>("_lvLadder")).OrderBy(c => c));
                h.F<CheckBox>("_cbOnlyBuy").Checked = true;
                Assert.All(h.F<ListView>("_lvPick").Items.Cast<ListViewItem>(), it => Assert.True(int.Parse(it.SubItems[1].Text) >= 85));
            }
        }

        [Fact]
        public void BackfillWritesTheLimitUpHistory()
        {
            DateTime day = BoardDay();
            using (var h = new SpHost())
            {
                h.F<Button>("_btnBackfill").PerformClick();
                Assert.True(h.Done("_busy", 120000), h.Status);
                Assert.StartsWith("回补涨停史完成", h.Status);
                var lines = File.ReadAllLines(Path.Combine(AppConfig.BaseDir(), "zt_history.csv"), Encoding.UTF8)
                    .Select(l => l.Split(',')).Where(f => f[0] == day.ToString("yyyy-MM-dd")).ToList();
                foreach (var kv in Sealed(day))
                    Assert.Contains(lines, f => f[1] == kv.Key && f[3] == kv.Value.ToString());
            }
        }

        [Fact]
        public void BackfillScanHistorySavesEarlierDays()
        {
            // the newest trading day before today gets 1进2/2进3 rows from the limit-up pool of the day before it
            DateTime d = Selector.PrevTradeDay(DateTime.Now.Date), pool = Selector.PrevTradeDay(d);
            string ds = d.ToString("yyyy-MM-dd");
            var zt = Sealed(pool);
            using (var h = new SpHost())
            {
                h.F<Button>("_btnHistBack").PerformClick();
                Assert.True(h.Done("_busy", 120000), h.Status);
                Assert.StartsWith("回补选股历史完成", h.Status);
                Assert.Equal(zt.Where(k => k.Value == 2).Select(k => k.Key).OrderBy(c => c), ScanHistory.LoadRows(ds, "2进3").Select(r => r[1]).OrderBy(c => c));
                Assert.Equal(zt.Where(k => k.Value == 1).Select(k => k.Key).OrderBy(c => c), ScanHistory.LoadRows(ds, "1进2").Select(r => r[1]).OrderBy(c => c));
                Assert.Contains(ds, h.F<ComboBox>("_cbDate").Items.Cast<object>().Select(o => o.ToString()));
            }
        }

        [Fact]
        public void TailJudgementFillsTheTailTable()
        {
            using (var h = new SpHost())
            {
                h.F<Button>("_btnTail").PerformClick();
                Assert.True(h.Done("_busy", 120000), h.Status);
                var tail = h.F<ListView>("_lvTail");
                // 尾盘判定完成：高分 a 只，中等 b 只，低分 c 只（分析 n 只）; every analysed pick is listed with its verdict
                var m = System.Text.RegularExpressions.Regex.Match(h.Status, @"尾盘判定完成.*高分 (\d+).*中等 (\d+).*低分 (\d+).*分析 (\d+) 只");
                Assert.True(m.Success, h.Status);
                Assert.Equal(int.Parse(m.Groups[4].Value), tail.Items.Count);
                Assert.Equal(int.Parse(m.Groups[1].Value), tail.Items.Cast<ListViewItem>().Count(i => i.Text.Contains("高分")));

                // the planted N字 stock (stubs/gen_data.py): shape and judgement filled
                const string code = "sh600276";
                var rows = StubCsv.Days(code);
                int last = rows.Count - 1, l2 = Enumerable.Range(0, rows.Count).Last(i => StubCsv.Sealed(code, rows, i)), hi = l2;
                for (int i = l2; i <= last; i++) if (rows[i].H > rows[hi].H) hi = i;
                string[] c = tail.Items.Cast<ListViewItem>().Single(i => (string)i.Tag == code).SubItems
                    .Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text).ToArray();
                Assert.Contains(c[0], new[] { "✔ 高分", "○ 中等", "✘ 低分" });
                Assert.Equal(StubCsv.Stocks()[code][1], c[3]);
                Assert.Equal(((rows[hi].H - rows[last].C) / rows[hi].H * 100).ToString("F1") + "%", c[8]);
                Assert.Equal((last - hi).ToString(), c[9]);
                Assert.Equal(StubCsv.Boards(code, rows, l2).ToString(), c[10]);
                Assert.Equal(Math.Round(rows[last].C * 0.95, 3).ToString("F2") + "(-5%)", c[15]);
            }
        }

        [Fact]
        public void SealWatchAlertsWhenACandidateSeals()
        {
            using (var h = Scanned())
            {
                string code = SpHost.Codes(h.F<ListView>("_lv23"))[0];
                var rows = StubCsv.Days(code);
                double limit = Math.Round(rows[rows.Count - 2].C * 1.1, 2, MidpointRounding.AwayFromZero);
                var alerts = new List<string>();
                h.P.ZtAlert = (t, urgent) => { if (urgent) alerts.Add(t); };
                // an earlier round saw it below the limit; the page's 3-second round now sees it sealed
                h.Set("_ztDay", DateTime.Now.Date);
                h.F<Dictionary<string, int>>("_ztState")[code] = 0;
                var zt = h.F<ListView>("_lvZt");
                h.F<TabControl>("_tabs").SelectedTab = h.PageOf(zt);
                Assert.True(SpHost.Pump(() => alerts.Count > 0, 10000), h.Status);
                Assert.StartsWith("⚡ 刚封板 " + StubCsv.Stocks()[code][1] + "（" + code + "） 涨停价 " + limit.ToString("F2") + " · 2进3候选", alerts[0]);
                Assert.True(SpHost.Pump(() => zt.Items.Count > 0, 5000));
                Assert.Contains(code, SpHost.Codes(zt));
            }
        }

        [Theory]
        [InlineData("sh600000", "浦发银行", 10.0, 11.0)]
        [InlineData("sz300308", "中际旭创", 10.0, 12.0)]
        [InlineData("sh688256", "寒武纪", 10.0, 12.0)]
        [InlineData("bj830799", "艾融软件", 10.0, 13.0)]
        [InlineData("sz000656", "ST金科", 1.65, 1.73)]
        [InlineData("sh600000", "浦发银行", 0, 0)]
        public void LimitPriceFollowsTheBoard(string code, string name, double pre, double limit)
        {
            var m = typeof(ScanPanel).GetMethod("LimitPriceUp", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(limit, (double)m.Invoke(null, new object[] { code, name, pre }), 3);
        }

        [Theory]
        [InlineData(6, 0, "6/6 · 结构完整")]
        [InlineData(6, 2, "5/6 · 结构良好")]
        [InlineData(3, 0, "3/6 · 结构一般")]
        [InlineData(2, 1, "1/6 · 结构偏弱")]
        public void SealQualityCountsBreaks(int qn, int breaks, string text)
        {
            var m = typeof(ScanPanel).GetMethod("ZtQualityText", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(text, m.Invoke(null, new object[] { qn, breaks }));
        }

        [Fact]
        public void CloudTabShowsTheServersDay()
        {
            using (var h = new SpHost())
            {
                var cloud = h.F<ListView>("_lvCloud");
                h.F<TabControl>("_tabs").SelectedTab = h.PageOf(cloud);
                Assert.True(SpHost.Pump(() => cloud.Items.Count > 0, 20000), h.F<Label>("_lblCloudSt").Text);
                string date = (string)h.F<ComboBox>("_cmbCloudDate").SelectedItem;
                Assert.Equal(StubCsv.Days("sh000001").Last().Day.ToString("yyyy-MM-dd"), date);
                // the robot's 1进2 / 2进3 of that day are the previous day's first / second boards
                var zt = Sealed(Selector.PrevTradeDay(DateTime.Parse(date)));
                var rows = cloud.Items.Cast<ListViewItem>().ToList();
                Assert.Equal(zt.Where(k => k.Value == 1).Select(k => k.Key.Substring(2)).OrderBy(c => c), rows.Where(r => r.Text == "1进2").Select(r => r.SubItems[2].Text).OrderBy(c => c));
                Assert.Equal(zt.Where(k => k.Value == 2).Select(k => k.Key.Substring(2)).OrderBy(c => c), rows.Where(r => r.Text == "2进3").Select(r => r.SubItems[2].Text).OrderBy(c => c));
            }
        }

        [Fact]
        public void AddAllPutsThePageIntoTheWatchList()
        {
            using (var h = Scanned())
            {
                h.AnswerDialogs();
                var lv = h.F<ListView>("_lv12");
                h.F<TabControl>("_tabs").SelectedTab = h.PageOf(lv);
                h.F<Button>("_btnAddAll").PerformClick();
                Assert.Equal(SpHost.Codes(lv), h.Cfg.Items.Select(w => w.Code));
                Assert.Equal(SpHost.Codes(lv).Select(c => StubCsv.Stocks()[c][1]), h.Cfg.Items.Select(w => w.Name));
                Assert.Contains("已把本页 " + lv.Items.Count + " 只加入缠论监控", h.Status);
                Assert.True(File.Exists(h.Cfg.ConfigPath));
            }
        }

        [Fact]
        public void LockedPageAsksForThePasswordRefusesAWrongOneAndRefusesToScan()
        {
            using (var h = new SpHost())
            {
                h.P.Unlocked = false;
                // 密码框里填一个错的、确定；之后的“密码不正确”框也关掉
                var asked = new List<string>();
                var t = new Timer { Interval = 150 };
                t.Tick += delegate
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (f == h.Form || !f.Modal) continue;
                        asked.Add(f.Text);
                        var box = f.Controls.OfType<TextBox>().FirstOrDefault();
                        if (box != null) { box.Text = "wrong-guess"; f.DialogResult = DialogResult.OK; }
                        else f.DialogResult = DialogResult.OK;
                    }
                };
                t.Start();
                try { Assert.False(h.P.TryUnlock(h.Form)); }
                finally { t.Dispose(); }
                Assert.Contains("需要密码", asked);
                Assert.True(asked.Count >= 2, string.Join(" | ", asked));   // 密码框 + 密码不正确
                Assert.False(h.P.Unlocked);

                h.P.RunScan(false, false);
                h.Call("RunMa108Scan");
                SpHost.Pump(() => false, 300);
                Assert.Equal("请先解锁【全功能版功能】再选股。", h.Status);
                Assert.StartsWith("请先解锁", h.F<Label>("_lblMa108St").Text);
                Assert.Empty(h.F<ListView>("_lvLadder").Items);
            }
        }
    }
}
