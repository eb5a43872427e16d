/*
 * Shows a one-stock checkup window. Once the form is shown, Run starts a background thread that
 * calls Checkup.Analyze, sends its progress text to the status label through Post, and queues the
 * finished report to Fill on the UI thread. Fill rebuilds the ListView as grouped rows for scores,
 * per-period signals, resonance, fund flow, position, risks and notes, colouring values by
 * thresholds. The _busy flag and the disabled redo button keep a second run from starting while
 * one is active. The bottom buttons copy the stored report, add the stock to the caller's watch
 * list, or open a chart window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using ChanAlert.Core;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    /// <summary>个股体检：现价+资金+位置+缠论各周期+共振+风险提示。窗口打开就自动跑。</summary>
    public class CheckupForm : Form
    {
        /// <summary>
        /// The name may be empty; the watch-list and chart actions fall back to the code in that
        /// case.
        /// </summary>
        private string _code, _name;
        /// <summary>
        /// The caller's own list object. AddToWatch appends to it directly, and a null list
        /// disables adding.
        /// </summary>
        private List<WatchItem> _watch;
        private AppConfig _cfg;
        private ListView _lv;
        private Label _status, _head;
        private Button _btnRedo, _btnCopy, _btnWatch, _btnClose;
        /// <summary>
        /// Set for the span of one analysis. It is volatile because the catch path in Run's finally
        /// block can write it from the worker thread.
        /// </summary>
        private volatile bool _busy;
        /// <summary>
        /// Last report passed to Fill, including one that carries an error; it stays null until the
        /// first run completes, which CopyOut checks.
        /// </summary>
        private Checkup.Report _report;

        private readonly Font _fBold = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
        private readonly Font _fBig = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold);

        public CheckupForm(string code, string name, List<WatchItem> watch, AppConfig cfg)
        {
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            _code = code; _name = name; _watch = watch; _cfg = cfg;
            Text = "\u5929\u67a2\u91cf\u5316 \u00b7 \u4e2a\u80a1\u4f53\u68c0";
            Width = 760; Height = 680;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei UI", 9f);
            MinimumSize = new Size(600, 480);
            BuildUI();
        }

        private void BuildUI()
        {
            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 74;
            top.BackColor = Color.FromArgb(248, 249, 252);
            _head = new Label();
            _head.Left = 12;
            _head.Top = 8;
            _head.Width = 720;
            _head.Height = 26;
            _head.AutoSize = false;
            _head.Font = _fBig;
            _head.Text = _name + "  " + _code;
            top.Controls.Add(_head);
            _status = new Label();
            _status.Left = 12;
            _status.Top = 36;
            _status.Width = 720;
            _status.Height = 18;
            _status.AutoSize = false;
            _status.ForeColor = Color.Gray;
            _status.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            top.Controls.Add(_status);
            _btnRedo = new Button();
            _btnRedo.Text = "\u91cd\u65b0\u4f53\u68c0";
            _btnRedo.Left = 12; _btnRedo.Top = 56; _btnRedo.Width = 88;
            _btnRedo.Height = 14;
            _btnRedo.Height = 0; // 按钮放下方
            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = 44;
            bottom.BackColor = Color.FromArgb(248, 249, 252);
            _btnRedo = new Button();
            _btnRedo.Text = "\u91cd\u65b0\u4f53\u68c0";
            _btnRedo.Left = 12; _btnRedo.Top = 8; _btnRedo.Width = 88; _btnRedo.Height = 28;
            _btnRedo.Click += delegate { Run(); };
            bottom.Controls.Add(_btnRedo);
            _btnCopy = new Button();
            _btnCopy.Text = "\u590d\u5236\u7ed3\u679c";
            _btnCopy.Left = 108; _btnCopy.Top = 8; _btnCopy.Width = 88; _btnCopy.Height = 28;
            _btnCopy.Click += delegate { CopyOut(); };
            bottom.Controls.Add(_btnCopy);
            _btnWatch = new Button();
            _btnWatch.Text = "\u52a0\u5165\u81ea\u9009";
            _btnWatch.Left = 204; _btnWatch.Top = 8; _btnWatch.Width = 88; _btnWatch.Height = 28;
            _btnWatch.Click += delegate { AddToWatch(); };
            bottom.Controls.Add(_btnWatch);
            Button btnChart = new Button();
            btnChart.Text = "\u6253\u5f00K\u7ebf\u56fe";
            btnChart.Left = 300; btnChart.Top = 8; btnChart.Width = 96; btnChart.Height = 28;
            btnChart.Click += delegate { OpenChart(); };
            bottom.Controls.Add(btnChart);
            _btnClose = new Button();
            _btnClose.Text = "\u5173\u95ed";
            _btnClose.Left = 404; _btnClose.Top = 8; _btnClose.Width = 78; _btnClose.Height = 28;
            _btnClose.Click += delegate { Close(); };
            bottom.Controls.Add(_btnClose);
            Label note = new Label();
            note.Left = 496;
            note.Top = 14;
            note.Width = 240;
            note.Height = 18;
            note.AutoSize = false;
            note.ForeColor = Color.FromArgb(150, 110, 60);
            note.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            note.Text = "\u672c\u4f53\u68c0\u53ea\u6c47\u603b\u884c\u60c5\u6570\u636e\uff0c\u4e0d\u6784\u6210\u4e70\u5356\u5efa\u8bae";
            bottom.Controls.Add(note);
            Controls.Add(bottom);
            Controls.Add(top);
            _lv = new ListView();
            _lv.Dock = DockStyle.Fill;
            _lv.View = View.Details;
            _lv.FullRowSelect = true;
            _lv.GridLines = false;
            _lv.HideSelection = false;
            _lv.ShowGroups = true;
            _lv.Columns.Add("\u9879\u76ee", 118);
            _lv.Columns.Add("\u503c", 300);
            _lv.Columns.Add("\u8bf4\u660e", 260);
            // Double buffering and ListSort are attached once here; Fill calls ListSort.Reapply
            // after each rebuild.
            Ui.DoubleBuffer(_lv);
            ListSort.Attach(_lv);
            Controls.Add(_lv);
            // Bringing the Fill-docked list to the front makes it dock last, so it takes only the
            // space left between the top and bottom panels.
            _lv.BringToFront();
        }

        /// <summary>
        /// The analysis starts here rather than in the constructor, so the window is visible while
        /// progress arrives and has a handle for BeginInvoke to post to.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Run();
        }

        private void Run()
        {
            // A second click while a run is active returns at once; the flag is cleared only after
            // the worker finishes.
            if (_busy) return;
            _busy = true;
            _btnRedo.Enabled = false;
            _lv.Items.Clear();
            Post("\u6b63\u5728\u4f53\u68c0 ...");
            string code = _code, name = _name;
            Thread th = new Thread(delegate()
            {
                try
                {
                    // Progress callbacks go through Post, which marshals to the UI thread. The
                    // report is queued to Fill the same way, so Fill's ListView changes happen on
                    // the UI thread.
                    Checkup.Report r = Checkup.Analyze(code, name, delegate(string m) { Post(m); });
                    BeginInvoke(new Action(delegate { Fill(r); }));
                }
                catch (Exception x)
                {
                    // On an exception, only the status line changes. Fill is not called, so the
                    // rows and _report from the previous run remain.
                    Post("\u4f53\u68c0\u5931\u8d25: " + x.Message);
                }
                finally
                {
                    // The reset is queued to the UI thread. If BeginInvoke throws, for example
                    // once the form's handle is gone, the catch clears the flag and re-enables the
                    // button directly.
                    try { BeginInvoke(new Action(delegate { _busy = false; _btnRedo.Enabled = true; })); }
                    catch { _busy = false; _btnRedo.Enabled = true; }
                }
            });
            // A background thread does not keep the process alive if the application exits
            // mid-analysis.
            th.IsBackground = true;
            th.Start();
        }

        private void Post(string m)
        {
            try
            {
                // Called from the worker, Post re-queues itself on the UI thread with the same
                // message. Any exception, such as posting to a disposed form, is swallowed so a
                // status update never fails the caller.
                if (InvokeRequired)
                {
                    BeginInvoke(new Action<string>(Post), m);
                    return;
                }
                _status.Text = m;
            }
            catch { }
        }

        private void Fill(Checkup.Report r)
        {
            // The report is stored before the error check, so CopyOut still has a report to pass
            // on when Analyze returned an error.
            _report = r;
            if (r.Err.Length > 0) { Post("\u4f53\u68c0\u5931\u8d25: " + r.Err); return; }
            _head.Text = (string.IsNullOrEmpty(r.Name) ? r.Code : r.Name) + "  " + r.Code;
            // The plus sign is added only for zero or positive changes, since negatives format
            // with their own minus: 1.234 shows +1.23% and -0.5 shows -0.50%.
            if (r.HasQuote)
                _head.Text += string.Format("     \u73b0\u4ef7 {0:F2}   {1}{2:F2}%",
                    r.Price, r.ChangePct >= 0 ? "+" : "", r.ChangePct);
            Color bull = Color.FromArgb(200, 30, 30);
            Color bear = Color.FromArgb(0, 130, 60);
            Color neu = Color.DimGray;
            // BeginUpdate and EndUpdate wrap the whole rebuild so the list repaints once at the
            // end.
            _lv.BeginUpdate();
            _lv.Items.Clear();

            // === 评分 ===
            ListViewGroup gs = new ListViewGroup(string.Format(
                "\u6570\u636e\u9762\u8bc4\u5206  {0} / 100   {1}", r.TotalScore, r.Level));
            _lv.Groups.Add(gs);
            // Total-score colour bands: at least 80 uses the bull colour, at least 65 orange, at
            // least 50 neutral grey, and anything lower blue. For example, 72 is orange.
            Color c0 = r.TotalScore >= 80 ? bull : r.TotalScore >= 65 ? Color.FromArgb(220, 120, 0)
                : r.TotalScore >= 50 ? neu : Color.FromArgb(0, 110, 170);
            ListViewItem hi = new ListViewItem("\u603b\u5206");
            hi.SubItems.Add(string.Concat(r.TotalScore, " / 100"));
            hi.SubItems.Add(r.Level + "\uff08\u6309\u56de\u6d4b\u6570\u636e\u914d\u7684\u6743\u91cd\uff0c\u4e0d\u662f\u4e70\u5356\u5efa\u8bae\uff09");
            hi.Group = gs;
            hi.UseItemStyleForSubItems = false;
            hi.SubItems[1].Font = _fBig;
            hi.SubItems[1].ForeColor = c0;
            hi.SubItems[0].Font = _fBold;
            _lv.Items.Add(hi);
            foreach (ChanAlert.Scan.Checkup.ScoreItem it in r.Scores)
            {
                ListViewItem li;
                // A Max of 0 means the item has no ceiling, so only the points are shown.
                if (it.Max == 0)
                {
                    li = new ListViewItem(it.Name);
                    li.SubItems.Add(string.Concat(it.Got, " \u5206"));
                    li.SubItems.Add(it.Reason);
                }
                else
                {
                    li = new ListViewItem(it.Name);
                    li.SubItems.Add(string.Concat(it.Got, " / ", it.Max, " \u5206"));
                    li.SubItems.Add(it.Reason);
                }
                li.Group = gs;
                li.UseItemStyleForSubItems = false;
                li.SubItems[0].ForeColor = neu;
                // Negative scores get the bear colour. Scores at 80% or more of Max get the bull
                // colour, and scores at 30% or less get blue; the rest are neutral. With Max 20, a
                // score of 16 is bull and 6 is blue. Max-0 items are never bull or blue.
                li.SubItems[1].ForeColor = it.Got < 0 ? bear : (it.Max > 0 && it.Got >= it.Max * 0.8 ? bull
                    : (it.Max > 0 && it.Got <= it.Max * 0.3 ? Color.FromArgb(0, 110, 170) : neu));
                li.SubItems[2].ForeColor = Color.FromArgb(80, 80, 95);
                // Negative items also get a light red background across every column.
                if (it.Got < 0)
                    for (int ci = 0; ci < li.SubItems.Count; ci++)
                        li.SubItems[ci].BackColor = Color.FromArgb(255, 242, 242);
                _lv.Items.Add(li);
            }

            // === 技术面 各周期 ===
            ListViewGroup gt = new ListViewGroup("\u6280\u672f\u9762\uff08\u5404\u5468\u671f\u7684\u7f20\u8bba\u4fe1\u53f7\uff09");
            _lv.Groups.Add(gt);
            foreach (ChanAlert.Scan.Checkup.PeriodInfo pi in r.Periods)
            {
                string txt, rng = pi.BarRange;
                // A period error takes priority over its signals. Otherwise the signals are listed
                // in stored order as time and kind, separated by slashes.
                if (pi.Err.Length > 0) txt = pi.Err;
                else if (pi.Signals.Count == 0) txt = "\u65e0\u4fe1\u53f7";
                else
                {
                    StringBuilder sb = new StringBuilder();
                    for (int k = 0; k < pi.Signals.Count; k++)
                    {
                        Signal s = pi.Signals[k];
                        if (k > 0) sb.Append(" / ");
                        sb.Append(s.Time.ToString("MM-dd HH:mm")).Append(' ')
                          .Append(Signal.KindName(s.Kind));
                    }
                    txt = sb.ToString();
                }
                ListViewItem li = new ListViewItem(pi.PeriodName);
                li.SubItems.Add(txt);
                li.SubItems.Add(rng);
                li.Group = gt;
                li.UseItemStyleForSubItems = false;
                li.SubItems[0].Font = _fBold;
                // The value colour follows the last signal in the list: buy kinds get the bull
                // colour and any other kind the bear colour.
                if (pi.Signals.Count > 0)
                {
                    Signal s = pi.Signals[pi.Signals.Count - 1];
                    li.SubItems[1].ForeColor = Signal.IsBuy(s.Kind) ? bull : bear;
                }
                else li.SubItems[1].ForeColor = neu;
                _lv.Items.Add(li);
            }

            // === 共振 ===
            ListViewGroup gr = new ListViewGroup("\u5171\u632f\uff08\u591a\u5468\u671f\u540c\u65f6\u53d1\u51fa\u540c\u65b9\u5411\u4fe1\u53f7\uff09");
            _lv.Groups.Add(gr);
            // With no resonance entries, a single placeholder row stands in for the group.
            if (r.Resonance.Count == 0)
            {
                ListViewItem li = new ListViewItem("\u5171\u632f");
                li.SubItems.Add("\u6ca1\u6709");
                li.SubItems.Add("\u8fd13\u5929\u5185\u6ca1\u6709\u4e24\u4e2a\u5468\u671f\u540c\u65f6\u51fa\u4fe1\u53f7");
                li.Group = gr;
                li.UseItemStyleForSubItems = false;
                li.SubItems[1].ForeColor = neu;
                _lv.Items.Add(li);
            }
            else foreach (string res in r.Resonance)
            {
                ListViewItem li = new ListViewItem("\u5171\u632f");
                li.SubItems.Add(res);
                li.SubItems.Add("");
                li.Group = gr;
                li.UseItemStyleForSubItems = false;
                // An entry beginning with the prefix checked here gets the bull colour and all
                // others the bear colour, so the colour depends on the text Checkup produced.
                li.SubItems[1].ForeColor = res.StartsWith("\u4e70\u5165") ? bull : bear;
                li.SubItems[1].Font = _fBold;
                _lv.Items.Add(li);
            }

            // === 资金面 ===
            ListViewGroup gf = new ListViewGroup("\u8d44\u91d1\u9762\uff08\u4e1c\u8d22\uff0c\u4e3b\u529b = \u8d85\u5927\u5355 + \u5927\u5355\uff09");
            _lv.Groups.Add(gf);
            if (!r.HasFund)
            {
                ListViewItem li = new ListViewItem("\u4e3b\u529b\u8d44\u91d1");
                li.SubItems.Add("\u53d6\u4e0d\u5230");
                li.SubItems.Add("\u63a5\u53e3\u53ef\u80fd\u6682\u65f6\u4e0d\u53ef\u7528");
                li.Group = gf;
                _lv.Items.Add(li);
            }
            else
            {
                // Main, super-large and large net flows are coloured by sign, with zero counted
                // among the positives; the medium and small rows are always neutral.
                AddKV(gf, "\u4e3b\u529b\u51c0\u989d", ChanAlert.Data.FundFlow.Money(r.MainNet),
                    r.MainPct.ToString("F2") + "% \u5360\u6bd4 \u00b7 " + ChanAlert.Data.FundFlow.Mood(r.MainPct),
                    r.MainNet >= 0 ? bull : bear);
                AddKV(gf, "\u8d85\u5927\u5355", ChanAlert.Data.FundFlow.Money(r.SuperNet), "\u673a\u6784\u5927\u8d44\u91d1",
                    r.SuperNet >= 0 ? bull : bear);
                AddKV(gf, "\u5927\u5355", ChanAlert.Data.FundFlow.Money(r.BigNet), "\u5927\u6237",
                    r.BigNet >= 0 ? bull : bear);
                AddKV(gf, "\u4e2d\u5355", ChanAlert.Data.FundFlow.Money(r.MidNet), "\u4e2d\u7b49\u8d44\u91d1", neu);
                AddKV(gf, "\u5c0f\u5355", ChanAlert.Data.FundFlow.Money(r.SmallNet), "\u6563\u6237\u53e3\u5f84", neu);
            }

            // === 位置面 ===
            ListViewGroup gp = new ListViewGroup("\u4f4d\u7f6e\u9762\uff08\u73b0\u5728\u5904\u5728\u4ec0\u4e48\u4f4d\u7f6e\uff09");
            _lv.Groups.Add(gp);
            // A negative Pos60 marks a position that could not be computed, and only a placeholder
            // row is added.
            if (r.Pos60 >= 0)
            {
                // Pos60 is multiplied by 100 and shown with no decimals, so 0.856 shows as 86%.
                // Values of 0.85 or above get the bear colour and 0.30 or below the bull colour.
                AddKV(gp, "\u8fd160\u65e5\u533a\u95f4", (r.Pos60 * 100.0).ToString("F0") + "%",
                    "0% = \u533a\u95f4\u6700\u4f4e, 100% = \u533a\u95f4\u6700\u9ad8",
                    r.Pos60 >= 0.85 ? bear : (r.Pos60 <= 0.30 ? bull : neu));
                AddKV(gp, "60\u65e5\u9ad8/\u4f4e", r.High60.ToString("F2") + " / " + r.Low60.ToString("F2"), "", neu);
                AddKV(gp, "\u8ddd60\u65e5\u9ad8\u70b9", r.DistHigh60.ToString("F1") + "%", "", neu);
                AddKV(gp, "\u5747\u7ebf", string.Format("MA5 {0:F2}   MA10 {1:F2}   MA20 {2:F2}", r.Ma5, r.Ma10, r.Ma20), "", neu);
                // A five-day gain above 12 gets the bear colour and any five-day loss the bull
                // colour; the 20-day change row is always neutral.
                AddKV(gp, "\u8fd15\u65e5\u6da8\u5e45", (r.Chg5 >= 0 ? "+" : "") + r.Chg5.ToString("F1") + "%", "",
                    r.Chg5 > 12 ? bear : (r.Chg5 < 0 ? bull : neu));
                AddKV(gp, "\u8fd120\u65e5\u6da8\u5e45", (r.Chg20 >= 0 ? "+" : "") + r.Chg20.ToString("F1") + "%", "", neu);
            }
            else
            {
                ListViewItem li = new ListViewItem("\u4f4d\u7f6e");
                li.SubItems.Add("\u7b97\u4e0d\u51fa");
                li.SubItems.Add("\u65e5\u7ebf\u53d6\u4e0d\u5230");
                li.Group = gp;
                _lv.Items.Add(li);
            }

            // === 风险 ===
            ListViewGroup gk = new ListViewGroup("\u98ce\u9669\u63d0\u793a\uff08\u547d\u4e2d\u8fd9\u4e9b\u6761\u4ef6\u8981\u7559\u610f\uff09");
            _lv.Groups.Add(gk);
            // With no risks, one green row is shown; otherwise each risk gets its own row with a
            // pale red background and dark red text in the first two columns.
            if (r.Risks.Count == 0)
            {
                ListViewItem li = new ListViewItem("\u98ce\u9669");
                li.SubItems.Add("\u6ca1\u547d\u4e2d\u98ce\u9669\u6761\u4ef6");
                li.SubItems.Add("\u4f4d\u7f6e/\u6da8\u5e45/\u7834\u4f4d/\u8d44\u91d1\u6d41\u51fa \u90fd\u6ca1\u89e6\u53d1");
                li.Group = gk;
                li.UseItemStyleForSubItems = false;
                li.SubItems[1].ForeColor = Color.FromArgb(0, 130, 60);
                _lv.Items.Add(li);
            }
            else foreach (string risk in r.Risks)
            {
                ListViewItem li = new ListViewItem("\u26a0 \u98ce\u9669");
                li.SubItems.Add(risk);
                li.SubItems.Add("");
                li.Group = gk;
                li.UseItemStyleForSubItems = false;
                for (int i = 0; i < li.SubItems.Count; i++)
                    li.SubItems[i].BackColor = Color.FromArgb(255, 240, 240);
                li.SubItems[0].ForeColor = Color.FromArgb(180, 40, 40);
                li.SubItems[1].ForeColor = Color.FromArgb(180, 40, 40);
                _lv.Items.Add(li);
            }
            // The notes group is created only when there is at least one note.
            if (r.Notes.Count > 0)
            {
                ListViewGroup gn = new ListViewGroup("\u5176\u4ed6");
                _lv.Groups.Add(gn);
                foreach (string n in r.Notes)
                {
                    ListViewItem li = new ListViewItem("");
                    li.SubItems.Add(n);
                    li.SubItems.Add("");
                    li.Group = gn;
                    li.UseItemStyleForSubItems = false;
                    li.SubItems[1].ForeColor = neu;
                    _lv.Items.Add(li);
                }
            }
            _lv.EndUpdate();
            // This runs after EndUpdate so the freshly rebuilt rows go through ListSort again.
            ListSort.Reapply(_lv);
            Post("\u4f53\u68c0\u5b8c\u6210 \u00b7 " + DateTime.Now.ToString("HH:mm:ss") + "\uff08\u73b0\u4ef7/\u8d44\u91d1\u6bcf 20 \u79d2\u53ef\u91cd\u65b0\u4f53\u68c0\u5237\u65b0\uff09");
        }

        /// <summary>
        /// Adds one row of key, value and note to the group, with a bold key and the value drawn in
        /// colour c. UseItemStyleForSubItems is turned off because per-cell fonts and colours are
        /// ignored otherwise.
        /// </summary>
        private void AddKV(ListViewGroup g, string k, string v, string note, Color c)
        {
            ListViewItem li = new ListViewItem(k);
            li.SubItems.Add(v);
            li.SubItems.Add(note);
            li.Group = g;
            li.UseItemStyleForSubItems = false;
            li.SubItems[0].Font = _fBold;
            li.SubItems[1].ForeColor = c;
            _lv.Items.Add(li);
        }

        private void CopyOut()
        {
            // Copying needs a report from a completed run, and clipboard failures are shown in the
            // status line rather than thrown.
            if (_report == null) { Post("\u8fd8\u6ca1\u4f53\u68c0\u5b8c"); return; }
            try
            {
                Clipboard.SetText(ChanAlert.Scan.Checkup.ToText(_report));
                Post("\u5df2\u590d\u5236\u5230\u526a\u8d34\u677f\uff08\u53ef\u4ee5\u76f4\u63a5\u7c98\u5230\u5fae\u4fe1/\u8bb0\u4e8b\u672c\uff09");
            }
            catch (Exception x) { Post("\u590d\u5236\u5931\u8d25: " + x.Message); }
        }

        private void AddToWatch()
        {
            if (_watch == null) { Post("\u6ca1\u6709\u81ea\u9009\u5217\u8868\u5f15\u7528"); return; }
            // Codes are compared exactly, so a code already in the list is not added twice. The
            // new item only goes into the caller's list object; nothing is saved here.
            foreach (WatchItem w in _watch)
                if (w.Code == _code) { Post("\u5df2\u7ecf\u5728\u81ea\u9009\u91cc\u4e86"); return; }
            WatchItem item = new WatchItem();
            item.Code = _code;
            item.Name = string.IsNullOrEmpty(_name) ? _code : _name;
            _watch.Add(item);
            Post("\u5df2\u52a0\u5165\u81ea\u9009\uff08\u8bb0\u5f97\u5728\u4e3b\u754c\u9762\u70b9\u3010\u5bfc\u51fa/\u5bfc\u5165\u81ea\u9009\u3011\u4fdd\u5b58\uff09");
        }

        private void OpenChart()
        {
            try
            {
                // Without a config, no chart is opened. Otherwise the chart gets a null period and
                // is shown as owned by this form, so it stays above it.
                if (_cfg == null) { Post("\u6ca1\u62ff\u5230\u914d\u7f6e\uff0c\u6253\u4e0d\u5f00K\u7ebf\u56fe"); return; }
                ChartForm cf = new ChartForm(_code,
                    string.IsNullOrEmpty(_name) ? _code : _name, _cfg, default(ChanAlert.Data.Period?));
                cf.Show(this);
            }
            catch (Exception x) { Post("\u6253\u5f00K\u7ebf\u56fe\u5931\u8d25: " + x.Message); }
        }
    }
}
