using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;
using Xunit;

namespace ChanAlert.Tests
{
    /// <summary>The start's services, settings, signal log, push, mobile sync, AI and the chart's labels.</summary>
    [Collection("standins")]
    public class AppTests
    {
        const string Http = "http://127.0.0.1:18891";
        readonly StandIns _s;
        public AppTests(StandIns s) { _s = s; }

        internal static void Pump(Func<bool> done, int ms)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!done() && DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }

        internal static IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls) { yield return k; foreach (var d in All(k)) yield return d; }
        }

        static Js OwnJson(string name)
        {
            return Js.Parse(File.ReadAllText(Path.Combine(StandIns.RepoRoot(), "stubs", "data", "own", name), Encoding.UTF8));
        }

        internal static string Get(string url)
        {
            using (var wc = new WebClient { Encoding = Encoding.UTF8 }) return wc.DownloadString(url);
        }

        /// <summary>What the webhook sink got last on this path (GET /push/log), or null.</summary>
        internal static string Pushed(string hook)
        {
            var log = Js.Parse(Get(Http + "/push/log"));
            string c = null;
            for (int i = 0; i < log.Count; i++) if (log[i]["kind"].AsString().EndsWith(hook)) c = log[i]["payload"]["text"]["content"].AsString();
            return c;
        }

        [Fact]
        public void NoticeFetchedAndShown()
        {
            var want = OwnJson("notice.json");
            var n = Notice.Refresh(5000);
            Assert.NotNull(n);
            Assert.Equal(want["id"].AsString(), n.Id);
            using (var f = new NoticeForm(n))
            {
                f.Show();
                var texts = All(f).Select(c => c.Text).ToList();
                Assert.Contains(want["title"].AsString(), texts);
                Assert.Contains(want["body"].AsString().Replace("\n", "\r\n"), texts);
            }
        }

        [Fact]
        public void UpdateCheckReadsTheServersVersion()
        {
            string ver = OwnJson("update.json")["version"].AsString();
            var r = Updater.CheckDetailed();
            Assert.Equal(Updater.CheckState.Latest, r.State);
            Assert.Equal(ver, r.LatestVersion);
            Assert.Equal("已是最新版", Updater.StatusText(r));
        }

        [Fact]
        public void SettingsSurviveARestart()
        {
            string path = Path.Combine(AppConfig.BaseDir(), AppConfig.FileName);
            string keep = File.ReadAllText(path, Encoding.UTF8);
            try
            {
                var cfg = AppConfig.Load();
                using (var f = new SettingsForm(cfg))
                {
                    f.Show();
                    var nums = All(f).OfType<NumericUpDown>().ToList();
                    nums[0].Value = 37; // 行情刷新间隔
                    All(f).OfType<CheckBox>().First(c => c.Text.StartsWith("启用 60")).Checked = !cfg.Enable60;
                    All(f).OfType<Button>().First(b => b.Text == "确定").PerformClick();
                }
                bool en60 = cfg.Enable60;
                cfg.Items.Add(new WatchItem { Code = "sh600519", Name = "贵州茅台", PushPhone = true });
                cfg.SetSignalShown(SignalKind.Sell2, false);
                cfg.Save();

                var back = AppConfig.Load();
                Assert.Equal(37, back.QuoteRefreshSec);
                Assert.Equal(en60, back.Enable60);
                var w = Assert.Single(back.Items);
                Assert.Equal("贵州茅台", w.Name);
                Assert.True(w.PushPhone);
                Assert.Equal("600519", w.PureCode);
                Assert.False(back.IsSignalShown(SignalKind.Sell2));
                Assert.Equal(_s.Cfg.TdxHosts, back.TdxHosts);
            }
            finally { File.WriteAllText(path, keep, Encoding.UTF8); AppConfig.Load(); }
        }

        [Fact]
        public void PeriodAndSignalFilterRules()
        {
            Assert.Equal(new[] { Period.M5, Period.Day, Period.Week }, AppConfig.ParsePeriods("M5, Day;Week Day bogus").ToArray());
            var c = new AppConfig { ShowPeriods = "M15,Day" };
            Assert.True(c.IsPeriodShown(Period.Day));
            Assert.False(c.IsPeriodShown(Period.M5));
            c.ShowPeriods = "";
            Assert.False(c.IsPeriodShown(Period.Day));

            c.SetSignalShown(SignalKind.Buy2, false);
            c.SetSignalShown(SignalKind.Buy2, false);
            Assert.False(c.IsSignalShown(SignalKind.Buy2));
            Assert.True(c.IsSignalShown(SignalKind.LeiBuy2)); // 名字相近的不受牵连
            Assert.Equal("Buy2", c.HiddenSignals);
            c.SetSignalShown(SignalKind.Buy2, true);
            Assert.True(c.IsSignalShown(SignalKind.Buy2));
            Assert.Equal(new[] { Period.M5, Period.M15, Period.M30, Period.Day, Period.Week }, c.ActivePeriods());
        }

        [Theory]
        [InlineData("")]
        [InlineData("6998")]
        [InlineData("123456")]
        [InlineData("password")]
        public void FullVersionPasswordStaysInForce(string guess)
        {
            var c = new AppConfig();
            Assert.True(c.HasPassword);
            Assert.False(c.ScanRemembered());
            Assert.False(c.CheckPassword(guess));
            c.RememberNow(true, false); // 没有通过校验的输入：什么也记不住
            Assert.False(c.ScanRemembered());
            c.ScanRememberBlob = Convert.ToBase64String(Encoding.UTF8.GetBytes(guess + "x"));
            Assert.False(c.ScanRemembered());
        }

        [Fact]
        public void SignalLogIsReadByItsThreeReaders()
        {
            string log = Path.Combine(AppConfig.BaseDir(), "signals.csv"); // DailyCloseReport 只读这一个
            string keep = log + ".keep";
            if (File.Exists(log)) File.Move(log, keep);
            try
            {
                var cfg = new AppConfig { LogPath = log };
                var alerts = new AlertManager(cfg, null);
                DateTime t1 = DateTime.Today.AddHours(10).AddMinutes(5), t2 = DateTime.Today.AddHours(14);
                alerts.Log("sh600519", "贵州茅台", SignalKind.Buy2, "30分", t1, 1707.36, "回踩不破,\"中枢\"上沿", true, false, t1.AddMinutes(-30));
                alerts.Log("sz000001", "平安,银行", SignalKind.Sell1, "日线", t2, 11.5, "", false, true, DateTime.MinValue);

                using (var f = new UsageForm(log, 2))
                {
                    var texts = All(f).Select(c => c.Text).ToList();
                    int i = texts.IndexOf("累计识别买卖点");
                    Assert.Equal("2 次", texts[i + 1]);
                    Assert.Equal("1 次", texts[texts.IndexOf("其中多周期共振") + 1]);
                    Assert.Equal("2 只", texts[texts.IndexOf("覆盖品种") + 1]);
                }

                var rep = DailyCloseReport.Build(null, null, false);
                Assert.Equal(2, rep.SignalCount);
                Assert.Contains("30分 二买  @1707.360", rep.Text);
                Assert.Contains("日线 段一卖", rep.Text);

                var mon = new ChanMonitor(cfg, alerts);
                var seen = new List<string>();
                mon.StatusChanged += s => seen.Add(s);
                mon.Start();
                mon.Stop();
                Assert.Contains(seen, s => s.Contains("恢复 2 条"));
            }
            finally { File.Delete(log); if (File.Exists(keep)) File.Move(keep, log); }
        }

        [Fact]
        public void WeeklyFundBuildWeighsTheNetAgainstTodaysTurnover()
        {
            var now = new DateTime(2026, 12, 16, 10, 30, 0);
            var weeks = Enumerable.Range(0, 10).Select(i => i < 5
                ? new Bar(now.Date.AddDays(-7 * (9 - i)), 14, 15, 13, 14, 1e6, 1.4e9)
                : new Bar(now.Date.AddDays(-7 * (9 - i)), 10.5, 11, 10, 10.5, 1e6, 3e8)).ToList();
            var flow = new IntradayFundFlow.Snapshot { FetchedAt = now };
            foreach (var net in new[] { 1e6, 2e6, 2.5e6, 3e6 })
                flow.Points.Add(new IntradayFundFlow.Point { At = now.AddMinutes(flow.Points.Count - 4), MainNet = net, SuperNet = 2e6, BigNet = net - 2e6 });
            // 周线一根含整周成交额：主力净额 300 万占今天已成交 1 亿的 3%
            var s = MainBuildSignals.FundBuild(flow, Period.Week, now, 10.5, weeks, 1e8);
            Assert.Contains("占当日已成交约 3.0%", s.Detail);
            // 下一分钟再次满足时是同一信号，不再提醒
            Assert.Equal(MainBuildSignals.FundIdentity(s.Period, s.Time), MainBuildSignals.FundIdentity(s.Period, s.Time.AddMinutes(1)));
        }

        [Fact]
        public void WebhookPushReachesTheSink()
        {
            string hook = "/webhook/tc-" + Guid.NewGuid().ToString("N");
            var cfg = new AppConfig { PushChannel = "webhook", PushWebhook = Http + hook };
            string err;
            Assert.True(Push.Send(cfg, "二买 贵州茅台", "30分 1707.36", out err), err);
            Assert.Equal("二买 贵州茅台\n30分 1707.36", Pushed(hook));
        }

        [Theory]
        [InlineData("off", "", "", "没有选推送渠道")]
        [InlineData("webhook", "", "", "还没填 Webhook 地址")]
        [InlineData("wxpusher", "", "", "还没填 SPT 令牌")]
        public void PushRefusesWithoutItsSetting(string ch, string token, string hook, string msg)
        {
            var cfg = new AppConfig { PushChannel = ch, PushToken = token, PushWebhook = hook };
            string err;
            Assert.False(Push.Send(cfg, "t", "b", out err));
            Assert.Equal(msg, err);
        }

        [Fact]
        public void WeakStrongPushConfigUploadsByCard()
        {
            var cfg = new AppConfig { PushChannel = "webhook", PushWebhook = Http + "/webhook/tc" };
            string err;
            Assert.False(WeakPushUp.Upload(cfg, true, out err)); // 没登录：没有卡号
            Assert.Contains("没读到卡号", err);
            string card = "TC-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            NetAuth.Remember(card, ""); // 登录成功后留下的状态
            try
            {
                Assert.False(WeakPushUp.Upload(new AppConfig(), true, out err));
                Assert.Contains("还没配推送通道", err);
                Assert.True(WeakPushUp.Upload(cfg, true, out err), err);
                var saved = Js.Parse(File.ReadAllText("/tmp/chanalert-stubs-state/pushcfg.json", Encoding.UTF8))[card];
                Assert.Equal("webhook", saved["channel"].AsString());
                Assert.Equal(Http + "/webhook/tc", saved["webhook"].AsString());
                Assert.Equal("1", saved["on"].AsString());
            }
            finally { File.Delete(Path.Combine(AppConfig.BaseDir(), "auth.dat")); }
        }

        [Fact]
        public void AiFormGetsAnAnswerFromTheChatEndpoint()
        {
            string ini = Path.Combine(AppConfig.BaseDir(), "ai.ini");
            File.WriteAllText(ini, "base_url=" + Http + "/v1\r\napi_key=tc-key\r\nmodel=tc-model\r\n", Encoding.UTF8);
            try
            {
                using (var f = new AiForm("sh600519", "贵州茅台", _s.Cfg, Period.Day))
                {
                    f.Show();
                    var outBox = All(f).OfType<TextBox>().First(t => t.Multiline);
                    Pump(() => outBox.Text.Length > 0 || All(f).Any(c => c.Text.StartsWith("分析失败")), 60000);
                    Assert.Contains("tc-model", outBox.Text);
                    Assert.Contains("贵州茅台 sh600519：", outBox.Text); // 替身认出了提示词里的股票并按数据作答
                    Assert.Contains(All(f), c => c.Text.StartsWith("分析完成"));
                }
            }
            finally { File.Delete(ini); }
        }

        [Theory]
        [InlineData("", "k", "m", "还没填接口地址")]
        [InlineData(Http + "/v1", "", "m", "还没填 API Key")]
        [InlineData(Http + "/v1", "k", "", "还没填模型名")]
        [InlineData("http://127.0.0.1:1/v1", "k", "m", "请求失败")]
        public void AiClientReportsWhatIsMissing(string url, string key, string model, string msg)
        {
            string err;
            Assert.Null(AiClient.Chat(url, key, model, "s", "u", 10, out err));
            Assert.StartsWith(msg, err);
        }

        [Fact]
        public void ChartLabelsShowEachEngineSignalOnce()
        {
            var bars = MarketData.GetKline("sh600519", Period.Day, Periods.DefaultLimit(Period.Day));
            var eng = new ChanEngine { Cfg = _s.Cfg.ToMonitorChartConfig() };
            var r = eng.Compute(bars, "sh600519", Periods.Name(Period.Day));

            var labels = SegmentSignalLabel.ForDisplay(r, false, true, false);
            var want = r.ChartSignals(false).Where(x => !ChartSignalPresentation.Derived(x.Kind) && !Signal.IsMainBuild(x.Kind))
                .Select(ChanSignalTimeline.Identity).Distinct().ToList();
            Assert.NotEmpty(want);
            foreach (var id in want) Assert.Single(labels, l => !l.FromHistory && ChanSignalTimeline.Identity(l.Value) == id);
            Assert.All(labels, l => Assert.False(l.Value.IsDuan || ChartSignalPresentation.Derived(l.Value.Kind)));
            Assert.All(labels, l => Assert.StartsWith("笔", l.Text.Replace("候选·", "")));

            var lei = SegmentSignalLabel.ForDisplay(r, false, false, true);
            Assert.All(lei, l => Assert.True(ChartSignalPresentation.Derived(l.Value.Kind)));
            Assert.Empty(SegmentSignalLabel.ForDisplay(null, false, true, true));
        }

        [Fact]
        public void ChartWithOneVisibleBarPaints()
        {
            using (var f = new ChartForm("sh600519", "", _s.Cfg))
            {
                f.Show();
                Pump(() => f.Bars != null && f.Bars.Count > 0 && !f.IsLoading, 30000);
                // 显示根数 re-applies on every keystroke: typing 150 shows 1 bar first
                All(f).OfType<ToolStrip>().SelectMany(t => t.Items.OfType<ToolStripComboBox>()).First(c => c.Items.Contains("全部")).Text = "1";
                Assert.Equal(1, f.VisibleCount);
                var panel = All(f).OfType<ChartForm.ChartPanel>().Single();
                using (var bmp = new System.Drawing.Bitmap(panel.Width, panel.Height))
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                    typeof(Control).GetMethod("OnPaint", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .Invoke(panel, new object[] { new PaintEventArgs(g, panel.ClientRectangle) });
                f.Close();
            }
        }
    }
}
