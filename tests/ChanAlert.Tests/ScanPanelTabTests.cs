using System;
using System.Collections.Generic;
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
    /// <summary>The 选股 page in a shown Form, unlocked as a successful TryUnlock leaves it, with its own config file.</summary>
    internal sealed class SpHost : IDisposable
    {
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
        public readonly Form Form = new Form { Width = 1300, Height = 800 };
        public readonly AppConfig Cfg;
        public readonly ChanMonitor Mon;
        public readonly ScanPanel P;
        public readonly List<string> Dialogs = new List<string>();
        Timer _answer;

        public SpHost(params string[] watch)
        {
            string dir = Path.Combine(Path.GetTempPath(), "chanalert-sp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Cfg = AppConfig.Load();
            Cfg.ConfigPath = Path.Combine(dir, AppConfig.FileName);
            Cfg.Items = watch.Select(c => new WatchItem { Code = c }).ToList();
            Mon = new ChanMonitor(Cfg, new AlertManager(Cfg, null));
            P = new ScanPanel(Cfg, Mon);
            Form.Controls.Add(P);
            StandIns.StopTimersOnDispose(Form);
            Form.Show();
            P.Unlocked = true;
        }

        public T F<T>(string name) { return (T)P.GetType().GetField(name, Any).GetValue(P); }
        public void Set(string name, object v) { P.GetType().GetField(name, Any).SetValue(P, v); }
        public object Call(string name, params object[] a)
        {
            return P.GetType().GetMethod(name, Any, null, a.Select(x => x.GetType()).ToArray(), null).Invoke(P, a);
        }
        public string Status { get { return F<Label>("_status").Text; } }

        public static bool Pump(Func<bool> cond, int ms)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end) { Application.DoEvents(); if (cond()) return true; System.Threading.Thread.Sleep(20); }
            return cond();
        }
        /// <summary>Waits (bounded) until the job's busy flag drops, then lets queued UI updates run.</summary>
        public bool Done(string busyField, int ms)
        {
            bool ok = Pump(() => !F<bool>(busyField), ms);
            Pump(() => false, 200);
            return ok;
        }

        /// <summary>Answers every modal box the page opens with Yes and keeps its text, so no test blocks on one.</summary>
        public void AnswerDialogs()
        {
            _answer = new Timer { Interval = 150 };
            _answer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f != Form && f.Modal)
                    {
                        Dialogs.Add(string.Join(" ", AppTextOf(f)));
                        f.DialogResult = DialogResult.Yes;
                    }
            };
            _answer.Start();
        }
        static IEnumerable<string> AppTextOf(Control c)
        {
            yield return c.Text;
            foreach (Control k in c.Controls) foreach (string t in AppTextOf(k)) yield return t;
        }

        public TabPage PageOf(Control marker)
        {
            return F<TabControl>("_tabs").TabPages.Cast<TabPage>().FirstOrDefault(t => t.Controls.Contains(marker));
        }
        /// <summary>Switches to the marker's tab, as the user does before using its buttons.</summary>
        public void Open(string marker)
        {
            F<TabControl>("_tabs").SelectedTab = PageOf(F<Control>(marker));
            Pump(() => false, 100);
        }
        public static List<string> Codes(ListView lv) { return lv.Items.Cast<ListViewItem>().Select(i => i.Tag as string).ToList(); }

        public void Dispose() { if (_answer != null) _answer.Stop(); Form.Dispose(); }
    }

    /// <summary>The seven scan tabs of the 选股 page.</summary>
    [Collection("standins")]
    public class ScanPanelTabTests
    {
        public ScanPanelTabTests(StandIns s) { }

        /// <summary>A shares with a full daily history (the breadth set has only 6 bars).</summary>
        static string[] Full()
        {
            return StubCsv.Stocks().Values.Where(f => f[3] == "stock" && StubCsv.Days(f[0]).Count > 120).Select(f => f[0]).ToArray();
        }
        static double Num(string cell) { return double.Parse(cell.Replace("+", "").Replace("%", "").Replace("根", "")); }

        [Fact]
        public void SevenTabsCarryTheirMarkerLists()
        {
            using (var h = new SpHost())
            {
                foreach (var t in new[] { "_lvWs:⚡弱转强", "_lvMa108:5+108精选", "_lvDip:PT缠论低吸", "_lvCp:缠论选股", "_lvPt:PT优势池" })
                {
                    var page = h.PageOf(h.F<ListView>(t.Split(':')[0]));
                    Assert.NotNull(page);
                    Assert.StartsWith(t.Split(':')[1], page.Text);
                }
                Assert.Equal(16, h.F<ListView>("_lvMa108").Columns.Count);
                Assert.Same(h.PageOf(h.F<ListView>("_lvCp")), h.P.ChanPickPage);
                Assert.Equal("缠论选股精选", h.PageOf(h.F<ChanSelectPanel>("_chanSelect")).Text);
                // 二次确认: the list exists for the live code, its page is gone
                Assert.NotNull(h.F<ListView>("_lvSu"));
                Assert.Null(h.PageOf(h.F<ListView>("_lvSu")));
            }
        }

        [Fact]
        public void EmptyNShapeHistoryShowsItsEmptySummary()
        {
            string home = Environment.GetEnvironmentVariable("CHANALERT_HOME"), archive = ScanHistory.GetPath();
            string empty = Path.Combine(Path.GetTempPath(), "chanalert-nhist-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(empty);
            using (var h = new SpHost())
                try
                {
                    // no archived 龙头 days and no cloud cache
                    Environment.SetEnvironmentVariable("CHANALERT_HOME", empty);
                    ScanHistory.SetPath(Path.Combine(empty, "scan_history.tsv"));
                    h.P.ReloadTailHist();
                    Assert.Equal("暂无历史记录（14:50 尾盘判定后自动记一笔）", h.F<Label>("_lblHistSum").Text);
                }
                finally { Environment.SetEnvironmentVariable("CHANALERT_HOME", home); ScanHistory.SetPath(archive); }
        }

        [Fact]
        public void WeakStrongFindsTheWatchedStockThatGapsUp()
        {
            using (var h = new SpHost("sh603986"))
            {
                h.Open("_lvWs");
                var st = h.F<Label>("_lblWsStatus");
                h.F<Button>("_btnWsScan").PerformClick();
                Assert.True(h.Done("_wsBusy", 120000), st.Text);
                Assert.StartsWith("没有命中", st.Text);            // the limit-up pool alone has no weak stock
                h.F<CheckBox>("_chkWsActive").Checked = true;   // 自选盯盘 adds the watch list
                h.F<Button>("_btnWsScan").PerformClick();
                Assert.True(h.Done("_wsBusy", 120000), st.Text);
                var it = h.F<ListView>("_lvWs").Items.Cast<ListViewItem>().Single(i => (string)i.Tag == "sh603986");
                Assert.StartsWith("⚡弱转强", it.Text);
                var d = StubCsv.Days("sh603986");
                double gap = (d[d.Count - 1].O - d[d.Count - 2].C) / d[d.Count - 2].C * 100;
                Assert.Equal(gap, Num(it.SubItems[5].Text), 1);
                Assert.Contains("炸板", it.SubItems[11].Text);
            }
        }

        [Fact]
        public void Ma108ScanListsGoldenCrossesAndTheTailScreens()
        {
            using (var h = new SpHost())
            {
                var lv = h.F<ListView>("_lvMa108");
                h.Open("_lvMa108");
                h.F<Button>("_btnMa108Scan").PerformClick();
                Assert.True(h.Done("_ma108Busy", 180000), h.F<Label>("_lblMa108St").Text);
                Assert.NotEmpty(lv.Items);
                Assert.Contains("命中 " + lv.Items.Count + " 只", h.F<Label>("_lblMa108St").Text);
                foreach (ListViewItem it in lv.Items)
                {
                    Assert.Contains(it.SubItems[5].Text, new[] { "回踩不破", "直接上攻", "刚金叉" });
                    Assert.InRange(int.Parse(it.SubItems[7].Text), 0, 30);
                    var d = StubCsv.Days((string)it.Tag);
                    Assert.Equal(d.Skip(d.Count - 5).Average(r => r.C), Num(it.SubItems[8].Text), 1);
                    Assert.True(Num(it.SubItems[10].Text) >= 0);   // close not below MA108
                }
                h.F<Button>("_btnMaTail").PerformClick();
                Assert.True(h.Done("_ma108Busy", 180000), h.F<Label>("_lblMa108St").Text);
                Assert.Equal(21, lv.Columns.Count);
                Assert.Equal("截止参考价", lv.Columns[3].Text);
                Assert.EndsWith("· 尾盘", h.PageOf(lv).Text);
            }
        }

        [Fact]
        public void DipScanListsSupportsAndTracksPicks()
        {
            using (var h = new SpHost(Full()))
            {
                h.Open("_lvDip");
                var lv = h.F<ListView>("_lvDip"); var hold = h.F<ListView>("_lvDipHold"); var st = h.F<Label>("_lblDipStatus");
                h.F<Button>("_btnDipScan").PerformClick();
                Assert.True(h.Done("_dipBusy", 120000), st.Text);
                Assert.NotEmpty(lv.Items);
                // 可低吸 picks go into 我的低吸跟踪 by themselves
                var ok = lv.Items.Cast<ListViewItem>().Where(i => i.SubItems[2].Text == "✔ 可低吸").Select(i => (string)i.Tag).ToList();
                Assert.Equal("PT缠论低吸 (" + lv.Items.Count + (ok.Count > 0 ? " · 可低吸" + ok.Count : "") + ")", h.PageOf(lv).Text);
                Assert.Subset(new HashSet<string>(SpHost.Codes(hold)), new HashSet<string>(ok));
                var other = lv.Items.Cast<ListViewItem>().FirstOrDefault(i => !SpHost.Codes(hold).Contains((string)i.Tag));
                if (other != null)
                {
                    other.Selected = true;
                    h.F<Button>("_btnDipTrack").PerformClick();
                    var row = hold.Items.Cast<ListViewItem>().Single(i => (string)i.Tag == (string)other.Tag);
                    double buy = double.Parse(row.SubItems[3].Text);
                    Assert.Equal(StubCsv.Days((string)other.Tag).Last().C, buy, 2);
                    Assert.Equal(Math.Round(buy * 1.12, 2), double.Parse(row.SubItems[9].Text), 2);
                    row.Selected = true;
                    h.F<Button>("_btnDipDrop").PerformClick();
                    Assert.DoesNotContain((string)other.Tag, SpHost.Codes(hold));
                }
            }
        }

        static SpHost CpScanned()
        {
            var h = new SpHost();
            h.Open("_lvCp");
            h.F<ComboBox>("_cbCpScope").SelectedIndex = ChanPickScan.ScopeAll;
            h.F<CheckBox>("_chkCpNoStarBj").Checked = false;
            h.F<CheckBox>("_chkCpDiv").Checked = true;
            h.F<NumericUpDown>("_nCpWithin").Value = 60;
            h.F<Button>("_btnCpScan").PerformClick();
            Assert.True(h.Done("_cpBusy", 180000), h.F<Label>("_lblCpStatus").Text);
            return h;
        }

        [Fact]
        public void ChanPickScanListsBuyPointsAndHandsNewOnesToTheMonitor()
        {
            using (var h = CpScanned())
            {
                var lv = h.F<ListView>("_lvCp");
                Assert.NotEmpty(lv.Items);
                Assert.StartsWith("完成 · 命中 " + lv.Items.Count + " 只", h.F<Label>("_lblCpStatus").Text);
                // 距信号≤60: freshness is counted in calendar days (60 × 1.45 ≈ 87 days ≈ 62 weekdays)
                Assert.All(lv.Items.Cast<ListViewItem>(), i => Assert.InRange(Num(i.SubItems[7].Text), 0, 62));
                // a signal the live watch finds later is shown on top and recorded by the monitor (MainForm's hook)
                h.P.CpNewSignal = hit => h.Mon.AcceptSelection(hit);
                ChanPickScan.Hit found = null;
                foreach (string code in SpHost.Codes(lv))
                {
                    var x = ChanPickScan.One(code, new ChanEngine(), true, true, true, true, false, 60);
                    if (x != null && !x.IsIntradayCandidate && SignalJournal.Formal(x.SourceSignal)) { found = x; break; }
                }
                Assert.NotNull(found);
                h.Call("CpAppendRow", found);
                Assert.EndsWith(" 新", lv.Items[0].Text);
                Assert.Contains(SignalJournal.Load(h.Cfg, found.Code, Period.Day), s => s.Kind == found.SourceSignal.Kind && s.Time == found.SourceSignal.Time);
            }
        }

        [Fact]
        public void AddToTdxAppendsThePageToTheBlockFile()
        {
            using (var h = CpScanned())
            {
                string dir = Path.Combine(Path.GetTempPath(), "chanalert-tdx-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(dir, "T0002", "blocknew"));
                h.Cfg.TdxDir = dir;
                h.AnswerDialogs();
                h.F<Button>("_btnCpAddTdx").PerformClick();
                Assert.True(File.Exists(Path.Combine(dir, "T0002", "blocknew", "zxg.blk")), h.Status + " | " + string.Join(" | ", h.Dialogs));
                var want = SpHost.Codes(h.F<ListView>("_lvCp")).Distinct()
                    .Select(c => (c.StartsWith("sh") ? "1" : c.StartsWith("sz") ? "0" : "2") + c.Substring(2)).ToList();
                var got = File.ReadAllLines(Path.Combine(dir, "T0002", "blocknew", "zxg.blk")).Where(l => l.Trim().Length > 0).ToList();
                Assert.Equal(want, got);
                Assert.StartsWith("已写入通达信自选股", h.Status);
            }
        }

        [Fact]
        public void PtPoolScanListsWeakToStrongPicks()
        {
            using (var h = new SpHost())
            {
                h.Open("_lvPt");
                var lv = h.F<ListView>("_lvPt"); var st = h.F<Label>("_lblPtStatus");
                h.F<CheckBox>("_chkPtLoose").Checked = true;
                h.F<Button>("_btnPtScan").PerformClick();
                Assert.True(h.Done("_ptBusy", 120000), st.Text);
                var ws = lv.Items.Cast<ListViewItem>().Where(i => i.SubItems[4].Text.StartsWith("⚡")).ToList();
                Assert.Equal("PT优势池 (" + ws.Count + "/" + lv.Items.Count + ")", h.PageOf(lv).Text);
                Assert.NotEmpty(ws);
                foreach (var it in ws)
                {
                    var d = StubCsv.Days((string)it.Tag);
                    double gap = (d[d.Count - 1].O - d[d.Count - 2].C) / d[d.Count - 2].C * 100;
                    Assert.Equal(gap, Num(it.SubItems[6].Text), 1);
                    Assert.True(gap >= 2.0);                       // 高开≥ shared with the 弱转强 page
                }
            }
        }
    }
}
