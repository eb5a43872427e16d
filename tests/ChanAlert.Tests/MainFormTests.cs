using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;
using Xunit;

namespace ChanAlert.Tests
{
    /// <summary>The main window behind the licence gate, created as Program does after NetAuth.Ensure.</summary>
    [Collection("standins")]
    public class MainFormTests
    {
        const BindingFlags Priv = BindingFlags.NonPublic | BindingFlags.Instance;
        readonly string _dir = Path.Combine(Path.GetTempPath(), "chanalert-tc-" + Guid.NewGuid().ToString("N"));

        public MainFormTests(StandIns s)
        {
            Directory.CreateDirectory(_dir);
            var n = Notice.Refresh(5000); // 公告这次已看过：窗口显示后不弹模态公告
            if (n != null) Notice.MarkSeen(n.Id);
        }

        AppConfig Cfg(params string[] codes)
        {
            var cfg = AppConfig.Load();
            cfg.ConfigPath = Path.Combine(_dir, AppConfig.FileName);
            cfg.Items = codes.Select(c => new WatchItem { Code = c }).ToList();
            return cfg;
        }

        static MainForm Open(AppConfig cfg)
        {
            var f = new MainForm(cfg);
            StandIns.StopTimersOnDispose(f);
            f.Show();
            Application.DoEvents();
            return f;
        }

        static string[] StockRow(string code)
        {
            foreach (var l in File.ReadAllLines(Path.Combine(StandIns.RepoRoot(), "stubs", "data", "stocks.csv"), Encoding.UTF8))
                if (l.StartsWith(code + ",")) return l.Split(',');
            return null;
        }

        static ListView Grid(Form f)
        {
            return AppTests.All(f).OfType<ListView>().First(l => l.Columns.Count > 5 && l.Columns[0].Text == "代码" && l.Columns[1].Text == "名称");
        }

        static T Tool<T>(Form f, Func<T, bool> pick) where T : ToolStripItem
        {
            return AppTests.All(f).OfType<ToolStrip>().SelectMany(t => t.Items.OfType<T>()).First(pick);
        }

        static void Add(Form f, string code)
        {
            Tool<ToolStripTextBox>(f, b => b.ToolTipText.StartsWith("输入代码")).Text = code;
            Tool<ToolStripButton>(f, b => b.Text == "添加").PerformClick();
        }

        static ToolStripMenuItem Menu(Form f, string text)
        {
            var stack = new Stack<ToolStripItem>(f.MainMenuStrip.Items.Cast<ToolStripItem>());
            while (stack.Count > 0)
            {
                var it = stack.Pop() as ToolStripMenuItem;
                if (it == null) continue;
                if (it.Text == text) return it;
                foreach (ToolStripItem d in it.DropDownItems) stack.Push(d);
            }
            return null;
        }

        static bool IsSignal(string cell)
        {
            return Enum.GetValues(typeof(SignalKind)).Cast<SignalKind>().Any(k => cell.Contains(Signal.KindName(k)));
        }

        [Fact]
        public void WindowShowsEveryTabSignalCellsAndOpensTheChart()
        {
            var cfg = Cfg("sh600519");
            using (var f = Open(cfg))
            {
                var tabs = f.Controls.OfType<TabControl>().Single();
                Assert.Equal(new[] { "缠论监控", "今日盯盘", "持仓", "选股", "缠论选股", "5+108", "东财大神", "大单自选", "美股" },
                    tabs.TabPages.Cast<TabPage>().Select(p => p.Text).ToArray());

                var grid = Grid(f);
                Func<Period, int> col = p => grid.Columns.Cast<ColumnHeader>().First(c => c.Text == Periods.Name(p)).Index;
                int day = col(Period.Day), first = col(cfg.ActivePeriods()[0]);
                Func<ListViewItem> row = () => grid.Items.Cast<ListViewItem>().FirstOrDefault(i => (string)i.Tag == "sh600519");
                Func<bool> cells = () => row() != null && row().SubItems[1].Text.Length > 0 && row().SubItems.Cast<ListViewItem.ListViewSubItem>().Skip(first).Any(s => IsSignal(s.Text));
                AppTests.Pump(cells, 120000);
                Assert.True(cells(), "no signal cell for sh600519");
                Assert.Equal(StockRow("sh600519")[1], row().SubItems[1].Text);
                var days = File.ReadAllLines(Path.Combine(StandIns.RepoRoot(), "stubs", "data", "day", "sh600519.csv")).Reverse().Take(2)
                    .Select(l => l.Split(',')).ToList();
                double price = double.Parse(row().SubItems[2].Text, CultureInfo.InvariantCulture);
                Assert.InRange(price, days.Min(d => double.Parse(d[3], CultureInfo.InvariantCulture)), days.Max(d => double.Parse(d[2], CultureInfo.InvariantCulture)));

                // 双击这一行的日线格 → 打开该股的图
                var at = row().SubItems[day].Bounds;
                typeof(Control).GetMethod("OnMouseDoubleClick", Priv).Invoke(grid,
                    new object[] { new MouseEventArgs(MouseButtons.Left, 2, at.X + 4, at.Y + at.Height / 2, 0) });
                var chart = Application.OpenForms.OfType<ChartForm>().FirstOrDefault();
                Assert.NotNull(chart);
                Assert.Contains("600519", chart.Text);
                chart.Close();

                // 筛选条去掉日线：日线格清空，设置存盘
                AppTests.All(f).OfType<CheckBox>().First(c => c.Text == Periods.Name(Period.Day)).Checked = false;
                AppTests.Pump(() => row().SubItems[day].Text == "", 5000);
                Assert.Equal("", row().SubItems[day].Text);
                Assert.False(AppConfig.Load(cfg.ConfigPath).IsPeriodShown(Period.Day));
                f.Close();
            }
        }

        [Fact]
        public void WatchListAddImportRemove()
        {
            var cfg = Cfg();
            using (var f = Open(cfg))
            {
                Add(f, "600519");
                Add(f, "sh600519"); // 已在表里：不重复
                var w = Assert.Single(cfg.Items);
                Assert.Equal("sh600519", w.Code);
                Assert.Equal(StockRow("sh600519")[1], w.Name);

                Assert.Equal(1, f.ImportWatch(new[] { "000001=平安银行", "600519=重复", "", "abc" }));
                Assert.Equal(new[] { "sh600519", "sz000001" }, cfg.Items.Select(i => i.Code).ToArray());
                Assert.Equal("平安银行", cfg.Items[1].Name);

                var grid = Grid(f);
                AppTests.Pump(() => grid.Items.Count == 2, 30000);
                grid.Items.Cast<ListViewItem>().First(i => (string)i.Tag == "sz000001").Selected = true;
                Tool<ToolStripButton>(f, b => b.Text == "删除选中").PerformClick();
                Assert.Equal(new[] { "sh600519" }, cfg.Items.Select(i => i.Code).ToArray());
                Assert.Equal(new[] { "sh600519" }, AppConfig.Load(cfg.ConfigPath).Items.Select(i => i.Code).ToArray());
                f.Close();
            }
        }

        [Fact]
        public void CodeBoxIsVisibleAndAddsATypedCodeOnEnter()
        {
            var cfg = Cfg();
            using (var f = Open(cfg))
            {
                var box = Tool<ToolStripTextBox>(f, b => b.ToolTipText.StartsWith("输入代码"));
                Assert.Equal(110, box.TextBox.Width);
                box.Text = "600519";
                typeof(Control).GetMethod("OnKeyDown", Priv).Invoke(box.TextBox, new object[] { new KeyEventArgs(Keys.Enter) });
                Assert.Equal("sh600519", Assert.Single(cfg.Items).Code);
                Assert.Equal("", box.Text);
                f.Close();
            }
        }

        [Fact]
        public void OnlyADigitKeyOpensTheQuickChartDialog()
        {
            using (var f = Open(Cfg()))
            {
                var typed = new List<string>();
                var t = new Timer { Interval = 50 };
                t.Tick += delegate
                {
                    foreach (var q in Application.OpenForms.OfType<QuickChartInputForm>().ToList())
                    {
                        typed.Add(AppTests.All(q).First(c => c.Name == "QuickChartCode").Text);
                        q.DialogResult = DialogResult.Cancel;
                    }
                };
                t.Start();
                f.ActiveControl = Grid(f);
                try
                {
                    foreach (var k in new[] { Keys.A, Keys.Left, Keys.Delete, Keys.D6, Keys.NumPad3 })
                        typeof(MainForm).GetMethod("OnKeyDown", Priv).Invoke(f, new object[] { new KeyEventArgs(k) });
                }
                finally { t.Dispose(); f.Close(); }
                Assert.Equal(new[] { "6", "3" }, typed);
            }
        }

        [Fact]
        public void HoldingUnderItsStopReachesTheAlertLogAndThePhone()
        {
            string hook = "/webhook/tc-hold-" + Guid.NewGuid().ToString("N");
            var cfg = Cfg();
            cfg.PushChannel = "webhook";
            cfg.PushWebhook = "http://127.0.0.1:18891" + hook;
            Ui2.SaveHoldings(new Holdings.Item { Code = "sz000858", Name = "五粮液", Cost = 120, Qty = 100, StopPrice = 99999, PushPhone = true });
            try
            {
                var f = Open(cfg);
                var log = (ListView)typeof(MainForm).GetField("_alertLog", Priv).GetValue(f);
                Func<bool> alerted = () => log.Items.Cast<ListViewItem>().Any(i => i.SubItems[1].Text.StartsWith("[持仓] 五粮液 跌破止损"));
                AppTests.Pump(alerted, 60000);
                Assert.True(alerted(), "no holdings alert in 报警日志");
                f.Close();
                f.Dispose();
                string content = null;
                AppTests.Pump(() => (content = AppTests.Pushed(hook)) != null, 15000);
                Assert.Contains("lanlero 持仓跌破止损 五粮液", content);
            }
            finally { Ui2.SaveHoldings(); }
        }

        [Fact]
        public void ScanPagesWithTipsSitInsideTheirTabControl()
        {
            using (var f = Open(Cfg()))
            {
                ((ScanPanel)typeof(MainForm).GetField("_scan", Priv).GetValue(f)).Unlocked = true; // 全功能版已解锁
                var main = f.Controls.OfType<TabControl>().Single();
                main.SelectedTab = main.TabPages.Cast<TabPage>().First(p => p.Text == "选股");
                Application.DoEvents();
                var tabs = AppTests.All(f).OfType<TabControl>().First(t => t.TabPages.Cast<TabPage>().Any(p => p.Text == "涨停监控"));
                foreach (var name in new[] { "今日精选", "涨停监控", "N字股尾盘低吸", "N字股监控", "云端历史" })
                {
                    var page = tabs.TabPages.Cast<TabPage>().First(p => p.Text == name);
                    tabs.SelectedTab = page;
                    Application.DoEvents();
                    Assert.True(tabs.PointToScreen(page.Location) == page.PointToScreen(Point.Empty), name);
                }
                f.Close();
            }
        }

        [Fact]
        public void EachMenuItemOpensItsWindow()
        {
            var cfg = Cfg();
            using (var f = Open(cfg))
            {
                foreach (var t in new[] { "参数设置…", "推送设置…", "数据源…", "通达信目录…", "深色模式", "使用统计…", "卖飞了怎么办…",
                    "手机端…", "自选备份…", "公告", "检查更新", "关于", "解绑本机…" })
                    Assert.True(Menu(f, t) != null, t);
                var open = new List<Form>();
                try
                {
                    foreach (var kv in new Dictionary<string, Type> { { "信号胜率统计…", typeof(SignalPerformanceForm) },
                        { "买点追踪…", typeof(TrackForm) }, { "板块轮动回测…", typeof(BtForm) }, { "游资跟买回测…", typeof(BtForm) } })
                    {
                        int before = Application.OpenForms.Count;
                        Menu(f, kv.Key).PerformClick();
                        var nf = Application.OpenForms[Application.OpenForms.Count - 1];
                        Assert.True(Application.OpenForms.Count == before + 1 && nf.GetType() == kv.Value, kv.Key);
                        open.Add(nf);
                    }
                    // 模态的几项在测试里不能点：同一窗口类非模态打开
                    var sync = (MobileSync)typeof(MainForm).GetField("_sync", Priv).GetValue(f);
                    foreach (var m in new Form[] { new SettingsForm(cfg), new PushForm(cfg), new DataSourcePanel(), new UsageForm(cfg.LogPath, 0),
                        new SellHelpForm(), new MobileForm(sync), new WatchBackupForm(0), new NoticeForm(Notice.Refresh(5000)) })
                    {
                        open.Add(m);
                        m.Show(f);
                        Assert.True(m.Visible && m.Controls.Count > 0, m.GetType().Name);
                    }
                    var dark = Menu(f, "深色模式");
                    dark.PerformClick();
                    Assert.True(cfg.DarkTheme && Theme.Dark);
                    var closed = ClosedInDark(); // 深色模式下开过又关掉的窗口
                    GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
                    Assert.False(closed.IsAlive);
                    dark.PerformClick();
                    Assert.False(cfg.DarkTheme || Theme.Dark);
                }
                finally { foreach (var m in open) m.Dispose(); f.Close(); }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static WeakReference ClosedInDark()
        {
            var w = new WatchBackupForm(0);
            w.Dispose();
            return new WeakReference(w);
        }

        [Fact]
        public void MobilePairingBindsAndSyncsTheWindowsData()
        {
            string tokenFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelneVioQuant", "mobile-sync.dat");
            using (var f = Open(Cfg()))
            {
                var sync = (MobileSync)typeof(MainForm).GetField("_sync", Priv).GetValue(f);
                Assert.False(sync.CreatePair().Ok); // 没卡号不配对
                NetAuth.Remember("TC-MOBILE", ""); // 登录成功后留下的状态
                try
                {
                    var p = sync.CreatePair();
                    Assert.True(p.Ok, p.Message);
                    Assert.Matches("^[0-9]{6}$", p.Code);
                    Assert.Contains("绑定成功", AppTests.Get(p.BindUrl)); // 手机打开绑定页
                    sync.SyncNow();
                    AppTests.Pump(() => sync.LastStatus.StartsWith("已同步") || sync.LastStatus.StartsWith("手机同步失败"), 20000);
                    Assert.StartsWith("已同步", sync.LastStatus);
                    Assert.True(sync.MobileBound);
                    Assert.Equal("", sync.Unbind());
                    Assert.False(sync.MobileBound);
                }
                finally { File.Delete(Path.Combine(AppConfig.BaseDir(), "auth.dat")); File.Delete(tokenFile); f.Close(); }
            }
        }

        [Fact]
        public void ClosingStopsTheMonitorFlushesPushesAndSavesConfig()
        {
            string hook = "/webhook/tc-close-" + Guid.NewGuid().ToString("N");
            var cfg = Cfg("sh600519");
            cfg.PushChannel = "webhook";
            cfg.PushWebhook = "http://127.0.0.1:18891" + hook;
            var f = Open(cfg);
            var mon = (ChanMonitor)typeof(MainForm).GetField("_mon", Priv).GetValue(f);
            Assert.True(mon.Running);
            f.NotifyPush("甲", "一");
            f.NotifyPush("乙", "二");
            f.Close();
            f.Dispose();
            Assert.False(mon.Running);
            Assert.Equal(new[] { "sh600519" }, AppConfig.Load(cfg.ConfigPath).Items.Select(i => i.Code).ToArray());

            string content = null;
            AppTests.Pump(() => (content = AppTests.Pushed(hook)) != null, 15000);
            Assert.NotNull(content); // 合并成一条发出
            Assert.StartsWith("缠论信号 ", content);
            Assert.Contains("甲\n一\n\n乙\n二", content);
        }
    }
}
