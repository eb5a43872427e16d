/*
 * A WinForms panel that loads a ranking of portfolio accounts, keeps a user watch list of them,
 * and polls each watched account for position changes. Rank loads, filtering, checks and position
 * lookups run on worker threads and return their results through BeginInvoke. One _busy flag keeps
 * rank, filter and check runs from overlapping. The lock object _lk guards the lists, snapshots,
 * seen-keys and quote cache that both sides touch. Each check prefers the change feed,
 * deduplicated by ChangeKey, and falls back to diffing stored holdings snapshots. New changes go
 * to the lower list, to TSV files under the home folder, and out through PushSink and AlertEvent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    public class EmGuruPanel : UserControl
    {
        /// <summary>
        /// Rows per ranking page. FillGuru, the Next button and the page label all derive their
        /// bounds from it. For example, 250 rows give pages 0 to 2, and the last page shows rows
        /// 200–249.
        /// </summary>
        const int PageSize = 100;

        AppConfig _cfg;
        Button _btnRank, _btnWatch, _btnUnwatch;
        Button _btnAdd;
        TextBox _tbAdd;
        ContextMenuStrip _menu;
        NumericUpDown _nMdd;
        ComboBox _cbWin;
        ComboBox _cbAmt;
        Button _btnFilter;
        ComboBox _cbType;
        CheckBox _chkAuto;
        NumericUpDown _nSec;
        Label _lblStatus;
        ListView _lvGuru;
        ListView _lvChange;
        Button _btnPrev;
        Button _btnNext;
        Label _lblPage;
        /// <summary>
        /// Index of the sorted ranking column, or -1 for the feed's own order. Only 1, 4, 7, 9 and
        /// 10 are ever stored, because the ColumnClick handler ignores every other column.
        /// </summary>
        int _sortCol = -1;
        bool _sortAsc = false;               // 默认降序（排行榜从大到小）
        /// <summary>
        /// Default header texts in the same order as the Columns.Add calls. UpdateHeaderMarks
        /// rewrites every header from this array, swapping index 4 for RateColTitle and adding the
        /// sort arrow. A new column needs a title here at the matching index.
        /// </summary>
        static readonly string[] _colTitles = new string[]
        {
            "监控","排名","组合名","作者","收益%","日%","20日%","关注","标签","回撤%","实盘金额"
        };
        // 当前排序后的排行榜（翻页用）
        List<EmComboFeed.Guru> _view = new List<EmComboFeed.Guru>();
        /// <summary>
        /// Zero-based page into _view. FillGuru clamps it into range, so a value past the end shows
        /// the last page.
        /// </summary>
        int _page;
        Button _btnAuth;
        Label _lblAuth;
        /// <summary>
        /// Set by the first automatic CheckAuth that launches the auth tool, so timer ticks do not
        /// relaunch it every round. A manual click ignores it.
        /// </summary>
        bool _autoAuthTried;

        /// <summary>
        /// Current ranking rows. RefreshRank and FilterNow replace the whole list under _lk rather
        /// than editing it, and FillGuru copies it before sorting.
        /// </summary>
        List<EmComboFeed.Guru> _gurus = new List<EmComboFeed.Guru>();
        /// <summary>
        /// Change records shown in the lower list, newest first because CheckNow inserts each batch
        /// at index 0. SaveChanges writes only the first 2000.
        /// </summary>
        List<EmComboFeed.Change> _changes = new List<EmComboFeed.Change>();
        /// <summary>
        /// Guards _gurus, _view, _changes, _snap, _snapPctWeight, _chgKeys and _quoteCache, which
        /// worker threads and the UI thread both read and replace.
        /// </summary>
        readonly object _lk = new object();
        /// <summary>
        /// Maps a watched account to its display name. Its keys drive CheckNow and the ★ marks in
        /// the ranking, and SaveWatch writes it to disk after every change.
        /// </summary>
        Dictionary<string, string> _watch = new Dictionary<string, string>();
        /// <summary>
        /// Last holdings baseline per watched account, keyed by account and then by stock code. If
        /// an account is absent here, the next CheckNow treats that round as its first: feed
        /// records are only marked as seen, not reported.
        /// </summary>
        Dictionary<string, Dictionary<string, EmComboFeed.Pos>> _snap = new Dictionary<string, Dictionary<string, EmComboFeed.Pos>>();
        /// <summary>
        /// _snapPctWeight is true when the stored snapshot came from the asset query (percentage weights),
        /// false for Snapshot or detail data. Only snapshots from the same source are diffed.
        /// </summary>
        Dictionary<string, bool> _snapPctWeight = new Dictionary<string, bool>();
        /// <summary>
        /// Keys (from ChangeKey) of every change already seen. CheckNow reports a feed record only
        /// when its key is new here. LoadChanges refills this set from disk, so saved records are
        /// not reported again after a restart.
        /// </summary>
        HashSet<string> _chgKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Polling timer that runs on the UI thread. Each tick calls CheckNow and CheckAuth. Only
        /// ApplyAuto starts it, and only while unlocked.
        /// </summary>
        System.Windows.Forms.Timer _tm;
        DateTime _lastCheck = DateTime.MinValue;

        // 调仓 / 新监控 → 助手菜单【推送】列表 / 报警日志 / 任务栏气泡
        // 由 MainForm 在 new EmGuruPanel 之后接上；为空时只停在本页列表里
        public Action<string, string> PushSink;       // (标题, 正文) — 推送
        public Action<string, bool> AlertEvent;       // (摘要, 是否写进报警日志)

        // ---------------- 没解锁就什么都不发 ----------------
        // 没解锁时，定时检查不会往东财发请求，排行榜也不会自动拉取。
        public volatile bool Unlocked;

        // 没解锁 → 提示一句话，返回 false 让调用方放弃动作
        bool NeedPwd()
        {
            // The null check and try cover calls made before BuildUi has created the label. The
            // method only sets the status text; the false result suits callers that bail out right
            // after.
            try { if (_lblStatus != null) _lblStatus.Text = "本页需要密码（和【全功能版功能】同一个密码）—— 点一下页签输入即可。"; } catch { }
            return false;
        }

        // 解锁验证通过后由 MainForm 调用：解锁前 OnLoad 里的 CheckAuth 和手动刷新都被拦掉了，
        // 这里主动补一次，免得用户看到一片空白。
        public void SetUnlocked(bool on)
        {
            // The flag is set first because ApplyAuto and RefreshRank below both return early
            // while Unlocked is false.
            Unlocked = on;
            try
            {
                // Locking again only stops polling. Lists, snapshots and files already loaded stay
                // as they are.
                if (!on)
                {
                    if (_tm != null) _tm.Stop();
                    return;
                }
                ApplyAuto();                   // 重新起定时器（ApplyAuto 开头在没解锁时会停掉它）
                // Only an empty ranking triggers a load, so unlocking a second time keeps the
                // current page and sort.
                if (_lvGuru != null && _lvGuru.Items.Count == 0)
                    RefreshRank();             // 首次解锁直接把排行榜拉出来，不用再点一下按钮
            }
            catch (Exception e) { ErrLog.Note("EmGuruPanel.SetUnlocked", e); }
        }

        public EmGuruPanel(AppConfig cfg)
        {
            _cfg = cfg;
            BackColor = Color.White;
            Dock = DockStyle.Fill;
            // BuildUi must run before the loaders, because LoadChanges ends with FillChange, which
            // writes into _lvChange.
            BuildUi();
            LoadWatch();
            LoadChanges();
            LoadSnap();
            // CheckAuth(false) returns at once while locked, so this handler does nothing before
            // unlock. After unlock, auth is read by timer ticks and by the auth button.
            Load += delegate { CheckAuth(false); };
        }

        static string Home()
        {
            // CHANALERT_HOME overrides the folder that holds the watch, change and snapshot TSV
            // files and the auth tool. When it is unset or empty, the executable's directory is
            // used.
            string h = Environment.GetEnvironmentVariable("CHANALERT_HOME");
            if (string.IsNullOrEmpty(h)) h = AppDomain.CurrentDomain.BaseDirectory;
            return h;
        }

        static string WatchPath() { return Path.Combine(Home(), "em_guru_watch.tsv"); }
        static string ChangePath() { return Path.Combine(Home(), "em_guru_changes.tsv"); }

        void BuildUi()
        {
            // ---- 顶部工具条 ----
            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            // This height fits three rows of controls (tops near 6, 37 and 60) plus the note label
            // at 90.
            top.Height = 112;
            top.BackColor = Color.FromArgb(248, 248, 250);

            _btnRank = new Button();
            _btnRank.Text = "刷新排行榜";
            _btnRank.Left = 8; _btnRank.Top = 6; _btnRank.Width = 96; _btnRank.Height = 26;
            _btnRank.Click += delegate { RefreshRank(); };
            top.Controls.Add(_btnRank);

            Label lbType = new Label();
            lbType.Text = "榜单";
            lbType.Left = 114; lbType.Top = 12; lbType.AutoSize = true;
            lbType.ForeColor = Color.FromArgb(90, 90, 95);
            top.Controls.Add(lbType);

            // 【总/月/年】三张榜各自独立算收益
            _cbType = new ComboBox();
            _cbType.DropDownStyle = ComboBoxStyle.DropDownList;
            _cbType.Left = 150; _cbType.Top = 9; _cbType.Width = 86;
            _cbType.Items.Add("总榜");
            _cbType.Items.Add("月榜");
            _cbType.Items.Add("年榜");
            // Setting the index here loads nothing, because the SelectedIndexChanged handler is
            // attached only afterwards.
            _cbType.SelectedIndex = 0;
            top.Controls.Add(_cbType);
            // 换一张榜 → 清排序、回到第一页、重新拉全部。
            _cbType.SelectedIndexChanged += delegate
            {
                // While locked, the selection still changes but no request is sent. SetUnlocked
                // later loads whichever board is selected then.
                if (!Unlocked) return;
                _sortCol = -1; _page = 0;
                RefreshRank();
            };

            _btnWatch = new Button();
            _btnWatch.Text = "加入监控";
            _btnWatch.Left = 248; _btnWatch.Top = 6; _btnWatch.Width = 84; _btnWatch.Height = 26;
            _btnWatch.ForeColor = Color.FromArgb(190, 60, 30);
            _btnWatch.Click += delegate { AddWatch(); };
            top.Controls.Add(_btnWatch);

            _btnUnwatch = new Button();
            _btnUnwatch.Text = "移出监控";
            _btnUnwatch.Left = 338; _btnUnwatch.Top = 6; _btnUnwatch.Width = 84; _btnUnwatch.Height = 26;
            _btnUnwatch.Click += delegate { RemoveWatch(); };
            top.Controls.Add(_btnUnwatch);

            // ★ 已经在监控里的组合在界面上看不出来 —— 这里把名单摊开。
            Button btnList = new Button();
            btnList.Text = "监控名单";
            btnList.Left = 428; btnList.Top = 6; btnList.Width = 84; btnList.Height = 26;
            btnList.Click += delegate { ShowWatchList(); };
            top.Controls.Add(btnList);

            // ★ 【清除调仓记录】：清表 + 清去重索引。
            Button btnClear = new Button();
            btnClear.Text = "清除调仓记录";
            btnClear.Left = 518; btnClear.Top = 6; btnClear.Width = 108; btnClear.Height = 26;
            btnClear.Click += delegate
            {
                int n;
                // The count is read under _lk and the dialog is shown outside it, so the lock is
                // never held while the user decides.
                lock (_lk) { n = _changes.Count; }
                if (n == 0) { _lblStatus.Text = "调仓记录已经是空的。"; return; }
                if (MessageBox.Show(this, "确定清空全部 " + n + " 条调仓记录？\r\n（清空后下次检查不会补回历史，只会显示之后新发现的）",
                        "清除调仓记录", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                    return;
                // The list and the seen-key set are cleared together, and SaveChanges then
                // rewrites the file with only its header line.
                lock (_lk) { _changes.Clear(); _chgKeys.Clear(); }
                SaveChanges();
                FillChange();
                _lblStatus.Text = "调仓记录已清空。";
            };
            top.Controls.Add(btnClear);

            Label lbAdd = new Label();
            lbAdd.Text = "组合账号";
            lbAdd.Left = 638; lbAdd.Top = 12; lbAdd.AutoSize = true;
            lbAdd.ForeColor = Color.FromArgb(90, 90, 95);
            top.Controls.Add(lbAdd);

            _tbAdd = new TextBox();
            _tbAdd.Left = 698; _tbAdd.Top = 9; _tbAdd.Width = 112;
            top.Controls.Add(_tbAdd);

            _btnAdd = new Button();
            _btnAdd.Text = "添加监控";
            _btnAdd.Left = 816; _btnAdd.Top = 6; _btnAdd.Width = 84; _btnAdd.Height = 26;
            _btnAdd.Click += delegate { AddByCode(); };
            top.Controls.Add(_btnAdd);

            Label lbTip = new Label();
            lbTip.Text = "双击某行看持仓";
            lbTip.Left = 908; lbTip.Top = 12; lbTip.AutoSize = true;
            lbTip.ForeColor = Color.FromArgb(120, 120, 125);
            top.Controls.Add(lbTip);

            // 授权状态（没有它，大神的调仓时间和顺序永远拿不到）
            _btnAuth = new Button();
            _btnAuth.Text = "扫码授权";
            _btnAuth.Left = 1010; _btnAuth.Top = 6; _btnAuth.Width = 88; _btnAuth.Height = 26;
            _btnAuth.ForeColor = Color.FromArgb(190, 60, 30);
            _btnAuth.Click += delegate { CheckAuth(true); };
            top.Controls.Add(_btnAuth);

            _lblAuth = new Label();
            _lblAuth.Left = 1104; _lblAuth.Top = 12; _lblAuth.AutoSize = true;
            _lblAuth.ForeColor = Color.FromArgb(150, 110, 30);
            top.Controls.Add(_lblAuth);

            // 第二行：定时 + 状态
            _chkAuto = new CheckBox();
            _chkAuto.Text = "定时监控";
            _chkAuto.Left = 8; _chkAuto.Top = 37; _chkAuto.AutoSize = true;
            _chkAuto.ForeColor = Color.FromArgb(30, 110, 60);
            _chkAuto.CheckedChanged += delegate { ApplyAuto(); };
            top.Controls.Add(_chkAuto);

            _nSec = new NumericUpDown();
            _nSec.Left = 88; _nSec.Top = 35; _nSec.Width = 56;
            // Seconds between polling rounds: 30–3600 in steps of 30. ApplyAuto reads it only when
            // the checkbox toggles or on unlock, so changing the value alone does not retime a
            // running timer.
            _nSec.Minimum = 30; _nSec.Maximum = 3600; _nSec.Increment = 30; _nSec.Value = 120;
            top.Controls.Add(_nSec);

            Label lbUnit = new Label();
            lbUnit.Text = "秒一轮";
            lbUnit.Left = 148; lbUnit.Top = 38; lbUnit.AutoSize = true;
            lbUnit.ForeColor = Color.FromArgb(90, 90, 95);
            top.Controls.Add(lbUnit);

            _lblStatus = new Label();
            _lblStatus.Left = 220; _lblStatus.Top = 38; _lblStatus.AutoSize = true;
            _lblStatus.ForeColor = Color.FromArgb(90, 90, 95);
            _lblStatus.Text = "点【刷新排行榜】开始。";
            top.Controls.Add(_lblStatus);

            // ---- 第三行：筛选（回撤 + 实盘金额）----
            Label lbMdd = new Label();
            lbMdd.Text = "回撤 <";
            lbMdd.Left = 220; lbMdd.Top = 62; lbMdd.AutoSize = true;
            lbMdd.ForeColor = Color.FromArgb(90, 90, 95);
            top.Controls.Add(lbMdd);

            _nMdd = new NumericUpDown();
            _nMdd.Left = 272; _nMdd.Top = 60; _nMdd.Width = 56;
            // Drawdown ceiling from 0.1 to 99 with one decimal. FilterNow passes it on as mddMax.
            _nMdd.Minimum = 0.1M; _nMdd.Maximum = 99; _nMdd.DecimalPlaces = 1;
            _nMdd.Increment = 1; _nMdd.Value = 10;
            top.Controls.Add(_nMdd);

            Label lbPct = new Label();
            lbPct.Text = "%";
            lbPct.Left = 334; lbPct.Top = 62; lbPct.AutoSize = true;
            lbPct.ForeColor = Color.FromArgb(90, 90, 95);
            top.Controls.Add(lbPct);

            Label lbWin = new Label();
            lbWin.Text = "窗口";
            lbWin.Left = 356; lbWin.Top = 62; lbWin.AutoSize = true;
            lbWin.ForeColor = Color.FromArgb(90, 90, 95);
            top.Controls.Add(lbWin);

            _cbWin = new ComboBox();
            _cbWin.DropDownStyle = ComboBoxStyle.DropDownList;
            _cbWin.Left = 400; _cbWin.Top = 59; _cbWin.Width = 96;
            _cbWin.Items.Add("成立以来");
            _cbWin.Items.Add("近1月");
            _cbWin.Items.Add("近3月");
            _cbWin.Items.Add("近半年");
            _cbWin.Items.Add("近1年");
            _cbWin.Items.Add("近1周");
            _cbWin.SelectedIndex = 1;           // ★ 默认「近1月」
            top.Controls.Add(_cbWin);

            Label lbAmt = new Label();
            lbAmt.Text = "金额";
            lbAmt.Left = 508; lbAmt.Top = 62; lbAmt.AutoSize = true;
            lbAmt.ForeColor = Color.FromArgb(90, 90, 95);
            top.Controls.Add(lbAmt);

            _cbAmt = new ComboBox();
            _cbAmt.DropDownStyle = ComboBoxStyle.DropDownList;
            _cbAmt.Left = 546; _cbAmt.Top = 59; _cbAmt.Width = 88;
            // Item order must match the amtTxt and amtV arrays in FilterNow, which are indexed by
            // this SelectedIndex.
            _cbAmt.Items.Add("不限");
            _cbAmt.Items.Add("> 10 万");
            _cbAmt.Items.Add("> 30 万");
            _cbAmt.Items.Add("> 50 万");
            _cbAmt.Items.Add("> 100 万");
            _cbAmt.SelectedIndex = 0;
            top.Controls.Add(_cbAmt);

            _btnFilter = new Button();
            _btnFilter.Text = "筛选";
            _btnFilter.Left = 640; _btnFilter.Top = 57; _btnFilter.Width = 92; _btnFilter.Height = 26;
            _btnFilter.ForeColor = Color.FromArgb(20, 90, 170);
            _btnFilter.Click += delegate { FilterNow(); };
            top.Controls.Add(_btnFilter);

            Label lbTip2 = new Label();
            lbTip2.Left = 822; lbTip2.Top = 62; lbTip2.AutoSize = true;
            lbTip2.ForeColor = Color.FromArgb(150, 110, 30);
            lbTip2.Text = "★ 回撤/金额都是自己反推的（官方回撤字段对访客恒为 0，金额接口不直接给）";
            top.Controls.Add(lbTip2);

            Label note = new Label();
            note.Left = 8; note.Top = 90; note.Width = 1200; note.Height = 18;
            note.Font = new Font("微软雅黑", 8.25F);
            note.ForeColor = Color.FromArgb(110, 110, 115);
            note.Text = "★ 监控原理：每隔一段时间读一次大神的持仓，和上一次对比 —— 「仓位变了」就是调仓。"
                      + "不需要登录东财，也不需要点关注。只展示事实，不判断该不该跟。";
            top.Controls.Add(note);

            // ---- 排行榜列表 ----
            _lvGuru = new ListView();
            _lvGuru.Dock = DockStyle.Top;
            _lvGuru.Height = 300;
            _lvGuru.View = View.Details;
            _lvGuru.FullRowSelect = true;
            _lvGuru.GridLines = true;
            _lvGuru.HideSelection = false;
            _lvGuru.MultiSelect = false;
            _lvGuru.ShowItemToolTips = true;
            // Column indexes 0–10 set up here are the ones CopyCell, AddWatch and ShowPositions
            // (SubItems[2] and [3]) and the sort code (1, 4, 7, 9, 10) refer to.
            _lvGuru.Columns.Add("监控", 46);
            _lvGuru.Columns.Add("排名", 50, HorizontalAlignment.Right);
            _lvGuru.Columns.Add("组合名", 150);
            _lvGuru.Columns.Add("作者", 150);
            _lvGuru.Columns.Add("收益%", 104, HorizontalAlignment.Right);
            // ★ 日% / 20日% 两列宽度归零，不展示；_colTitles 仍保持 11 列，和列下标一一对应。
            _lvGuru.Columns.Add("日%", 0, HorizontalAlignment.Right);
            _lvGuru.Columns.Add("20日%", 0, HorizontalAlignment.Right);
            _lvGuru.Columns.Add("关注", 70, HorizontalAlignment.Right);
            _lvGuru.Columns.Add("标签", 140);
            _lvGuru.Columns.Add("回撤%", 76, HorizontalAlignment.Right);
            _lvGuru.Columns.Add("实盘金额", 96, HorizontalAlignment.Right);
            _lvGuru.DoubleClick += delegate { ShowPositions(); };
            _lvGuru.ColumnClick += delegate(object s, ColumnClickEventArgs e)
            {
                // Trace: a first click on column 4 sorts it descending, a second click on 4 flips
                // it to ascending, and then clicking 7 switches to column 7 descending. Every
                // click returns to page 0.
                int c = e.Column;
                // 只有「有数值」的列能排序；其余列点了不动
                if (c != 1 && c != 4 && c != 7 && c != 9 && c != 10) return;
                if (_sortCol == c) _sortAsc = !_sortAsc;
                else { _sortCol = c; _sortAsc = false; }        // 第一次按「从大到小」
                _page = 0;
                FillGuru();
                _lblStatus.Text = "按【" + _lvGuru.Columns[c].Text + (_sortAsc ? "】升序" : "】降序") + "排列。";
            };

            _menu = new ContextMenuStrip();
            // The number passed to CopyCell picks the row's Tag (account), sub-item 2 (portfolio
            // name) or sub-item 3 (author).
            _menu.Items.Add("复制组合账号", null, delegate { CopyCell(0); });
            _menu.Items.Add("复制组合名称", null, delegate { CopyCell(1); });
            _menu.Items.Add("复制用户昵称", null, delegate { CopyCell(2); });
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add("加入监控", null, delegate { AddWatch(); });
            _menu.Items.Add("移出监控", null, delegate { RemoveWatch(); });
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add("看当前持仓", null, delegate { ShowPositions(); });
            _lvGuru.ContextMenuStrip = _menu;
            Ui.DoubleBuffer(_lvGuru);

            // ---- 页脚：分页条 ----
            // ★ 底部面板最后才加进来，这样它占住最下边，排行榜列表和调仓列表都在它上面。
            Panel foot = new Panel();
            foot.Dock = DockStyle.Bottom;
            foot.Height = 28;
            foot.BackColor = Color.FromArgb(248, 248, 250);

            Label lbLeft = new Label();
            lbLeft.Dock = DockStyle.Left;
            lbLeft.Width = 640;
            lbLeft.TextAlign = ContentAlignment.MiddleLeft;
            lbLeft.Padding = new Padding(8, 0, 0, 0);
            lbLeft.ForeColor = Color.FromArgb(120, 120, 125);
            lbLeft.Text = "调仓动态 = 两次快照的差异。第一次只记基准不出事件；之后每次发现变化才追加一行。";
            foot.Controls.Add(lbLeft);

            _btnPrev = new Button();
            _btnPrev.Text = "◀ 上一页";
            _btnPrev.Left = 700; _btnPrev.Top = 2; _btnPrev.Width = 84; _btnPrev.Height = 24;
            _btnPrev.Enabled = false;
            // Guarded so that page 0 stays the floor; FillGuru then redraws and re-enables the
            // buttons.
            _btnPrev.Click += delegate { if (_page > 0) { _page--; FillGuru(); } };
            foot.Controls.Add(_btnPrev);

            _lblPage = new Label();
            _lblPage.Left = 792; _lblPage.Top = 8; _lblPage.Width = 170;
            _lblPage.TextAlign = ContentAlignment.MiddleCenter;
            _lblPage.ForeColor = Color.FromArgb(90, 90, 95);
            _lblPage.Text = "";
            foot.Controls.Add(_lblPage);

            _btnNext = new Button();
            _btnNext.Text = "下一页 ▶";
            _btnNext.Left = 968; _btnNext.Top = 2; _btnNext.Width = 84; _btnNext.Height = 24;
            _btnNext.Enabled = false;
            // Advances only while rows exist past this page. With 250 rows, page 1 moves on
            // because 2×100 < 250; page 2 stops because 300 ≥ 250.
            _btnNext.Click += delegate { if ((_page + 1) * PageSize < _view.Count) { _page++; FillGuru(); } };
            foot.Controls.Add(_btnNext);

            // ---- 调仓动态 ----
            _lvChange = new ListView();
            _lvChange.Dock = DockStyle.Fill;
            _lvChange.View = View.Details;
            _lvChange.FullRowSelect = true;
            _lvChange.GridLines = true;
            _lvChange.HideSelection = false;
            _lvChange.ShowItemToolTips = true;
            _lvChange.Columns.Add("发现时间", 130);
            _lvChange.Columns.Add("调仓日期", 90);
            _lvChange.Columns.Add("大神", 140);
            _lvChange.Columns.Add("动作", 60);
            _lvChange.Columns.Add("代码", 82);
            _lvChange.Columns.Add("名称", 110);
            _lvChange.Columns.Add("仓位前", 74, HorizontalAlignment.Right);
            _lvChange.Columns.Add("仓位后", 74, HorizontalAlignment.Right);
            _lvChange.Columns.Add("成交价", 74, HorizontalAlignment.Right);
            _lvChange.Columns.Add("盈亏%", 74, HorizontalAlignment.Right);
            _lvChange.Columns.Add("估算金额", 96, HorizontalAlignment.Right);
            Ui.DoubleBuffer(_lvChange);
            ListSort.Attach(_lvChange);

            // Docked controls are laid out from the last added to the first. So foot takes the
            // bottom edge, top the top edge, _lvGuru the band under it, and _lvChange fills the
            // rest. Changing this Add order changes the layout.
            Controls.Add(_lvChange);
            Controls.Add(_lvGuru);
            Controls.Add(top);
            Controls.Add(foot);

            // ---- 定时器 ----
            _tm = new System.Windows.Forms.Timer();
            // Matches the 120-second default of _nSec. ApplyAuto overwrites it from _nSec before
            // every start.
            _tm.Interval = 120000;
            _tm.Tick += delegate
            {
                if (!Unlocked) return;      // 没解锁绝不发请求（见 Unlocked 注释）
                CheckNow(false);
                // CheckAuth calls the feed's auth read synchronously on the UI thread, once per
                // tick.
                CheckAuth(false);
            };
            // Setting Checked fires ApplyAuto, which needs _tm, so the timer must be built first.
            // While still locked, that call stops the timer and shows the password hint.
            _chkAuto.Checked = true;
        }

        void ApplyAuto()
        {
            // For example, 120 becomes 120000 ms. It is set even while locked, so a later Start
            // uses the current value.
            _tm.Interval = (int)_nSec.Value * 1000;
            // ★ 解锁前绝不能 Start()。ApplyAuto() 也会在 _chkAuto.Checked 变化（含 BuildUi 末尾
            //   设成 true）时被调用到 —— 这里兜底停掉。
            if (!Unlocked) { _tm.Stop(); NeedPwd(); return; }
            if (_chkAuto.Checked) { _tm.Start(); _lblStatus.Text = "定时监控已开启，每 " + _nSec.Value + " 秒检查一次。"; }
            else { _tm.Stop(); _lblStatus.Text = "定时监控已关闭。"; }
        }

        // ================================================================
        //  排行榜
        // ================================================================
        volatile bool _busy;

        /// <summary>
        /// Loads the whole board of the chosen type on a worker thread. Then, on the UI thread, it
        /// replaces _gurus, resets page and sort, and refills the list. _busy is shared with
        /// FilterNow and CheckNow, so a click during either of them is ignored without a message.
        /// </summary>
        public void RefreshRank()
        {
            if (!Unlocked) { NeedPwd(); return; }
            if (_busy) return;
            // ★ 三张榜各有自己的榜单编号：总榜 10004、月榜 10001、年榜 10003
            int rt = 10004;
            if (_cbType.SelectedIndex == 1) rt = 10001;
            else if (_cbType.SelectedIndex == 2) rt = 10003;

            _busy = true;
            _btnRank.Enabled = false;
            _lblStatus.Text = "正在拉排行榜（翻页拉全部）…";
            // Copied into a local so the worker thread captures the board number as it was at
            // click time.
            int rtLocal = rt;
            new Thread(delegate()
            {
                // ★ 全部翻页拉下来，不截到 100 条，筛选和【加入监控】都能在全榜里选。
                List<EmComboFeed.Guru> got = EmComboFeed.RankPaged(rtLocal, int.MaxValue);
                // Read right after RankPaged on the same thread, before any other feed call there,
                // so the message shown goes with this load.
                string err = EmComboFeed.LastError;
                try
                {
                    this.BeginInvoke((Action)delegate
                    {
                        _busy = false;
                        _btnRank.Enabled = true;
                        // A null or empty result leaves the previous ranking, page and sort on
                        // screen and only reports the error.
                        if (got == null || got.Count == 0) { _lblStatus.Text = "排行榜失败：" + err; return; }
                        lock (_lk) { _gurus = got; }
                        _page = 0;
                        // Sorting returns to feed order, and ResetHeaderMarks then redraws the
                        // headers without an arrow.
                        _sortCol = -1;
                        ResetHeaderMarks();
                        FillGuru();
                        _lblStatus.Text = "排行榜 " + got.Count + " 条 · 收益列 = "
                            + RateColTitle().TrimEnd('%')
                            + "（★ 不是成立以来，成立以来请双击看详情）· 每页 " + PageSize + " 条，点列头可排序。勾选后点【加入监控】。";
                    });
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Rebuilds the visible page from a sorted copy of _gurus and stores that copy as _view,
        /// which the Next button and page label use. It can be called from a worker thread, because
        /// it re-posts itself to the UI thread.
        /// </summary>
        void FillGuru()
        {
            if (InvokeRequired) { BeginInvoke((Action)FillGuru); return; }

            _lvGuru.BeginUpdate();
            _lvGuru.Items.Clear();

            // 排序：按当前列点
            List<EmComboFeed.Guru> v;
            lock (_lk) v = new List<EmComboFeed.Guru>(_gurus);
            if (_sortCol >= 0)
            {
                int col = _sortCol;
                bool asc = _sortAsc;
                // Each sortable column maps to a double. An unknown drawdown counts as +∞ and
                // unknown assets as −∞, so ascending drawdown and descending assets (the
                // first-click order) both put unknown rows last. Equal values compare as 0.
                v.Sort(delegate(EmComboFeed.Guru a, EmComboFeed.Guru b)
                {
                    double x, y;
                    if (col == 1) { x = a.Rank; y = b.Rank; }
                    else if (col == 4) { x = a.Rate; y = b.Rate; }
                    else if (col == 7) { x = a.Concern; y = b.Concern; }
                    else if (col == 9) { x = double.IsNaN(a.MaxDD) ? double.PositiveInfinity : a.MaxDD; y = double.IsNaN(b.MaxDD) ? double.PositiveInfinity : b.MaxDD; }
                    // NaN 是「未知」，不该排在最上面
                    else { x = double.IsNaN(a.Assets) ? double.NegativeInfinity : a.Assets; y = double.IsNaN(b.Assets) ? double.NegativeInfinity : b.Assets; }
                    // r is −1, 0 or 1 for ascending order and is negated for descending.
                    int r = x < y ? -1 : (x > y ? 1 : 0);
                    return asc ? r : -r;
                });
            }

            lock (_lk) _view = v;

            // Ceiling division with a floor of one page: 0 rows give 1 page, 100 give 1, and 101
            // give 2.
            int pages = Math.Max(1, (_view.Count + PageSize - 1) / PageSize);
            // Clamps after the list shrinks. For example, a filter that leaves 30 rows while page
            // 3 is showing moves to page 0.
            if (_page >= pages) _page = pages - 1;
            if (_page < 0) _page = 0;
            int s = _page * PageSize;
            int e = Math.Min(s + PageSize, _view.Count);

            for (int i = s; i < e; i++)
            {
                EmComboFeed.Guru g = _view[i];
                // The ★ and red text mark watched accounts. The Tag holds the account id that
                // AddWatch, RemoveWatch, CopyCell and ShowPositions read back.
                ListViewItem it = new ListViewItem(watched(g.Zjzh) ? "★" : "");
                it.SubItems.Add(g.Rank.ToString());
                it.SubItems.Add(g.Name);
                it.SubItems.Add(g.Nick);
                it.SubItems.Add(g.Rate.ToString("F2"));
                // ★ 日% / 20日% 两列不展示（见上方 Columns.Add 注释）
                it.SubItems.Add("");
                it.SubItems.Add("");
                it.SubItems.Add(g.Concern.ToString());
                it.SubItems.Add(g.Label);
                it.SubItems.Add(double.IsNaN(g.MaxDD) ? "" : g.MaxDD.ToString("F2"));
                // Formatted by EmComboFeed.FmtMoneyStatic; this class's FmtMoney is used only for
                // the change list.
                it.SubItems.Add(EmComboFeed.FmtMoneyStatic(g.Assets));
                it.Tag = g.Zjzh;
                it.ToolTipText = "组合账号 " + g.Zjzh + "（双击看当前持仓）";
                if (watched(g.Zjzh)) it.ForeColor = Color.FromArgb(190, 60, 30);
                _lvGuru.Items.Add(it);
            }
            _lvGuru.EndUpdate();
            UpdateHeaderMarks();

            int totalPages = Math.Max(1, (_view.Count + PageSize - 1) / PageSize);
            _lblPage.Text = _view.Count == 0 ? ""
                : string.Format("共 {0} 条  第 {1}/{2} 页", _view.Count, _page + 1, totalPages);
            _btnPrev.Enabled = (_page > 0);
            _btnNext.Enabled = ((_page + 1) * PageSize < _view.Count);
        }

        // ★ 收益列头 = 榜单的真实标题，列名必须和榜单所指的是同一件事。
        string RateColTitle()
        {
            string t = "";
            // The header follows the first loaded row's RateTitle, so it names what the data
            // actually holds. The board-type fallbacks apply only when there are no rows or the
            // title is empty.
            lock (_lk) { if (_gurus != null && _gurus.Count > 0) t = _gurus[0].RateTitle; }
            if (t.Length == 0)
            {
                // 没拉到数据时的兜底：按【总/月/年】榜单
                if (_cbType != null && _cbType.SelectedIndex == 1) t = "20日收益";
                else if (_cbType != null && _cbType.SelectedIndex == 2) t = "年收益";
                else t = "总收益";
            }
            // For example, "总收益" becomes "总收益%". RefreshRank trims the % off again for its status
            // text.
            return t + "%";
        }

        void UpdateHeaderMarks()
        {
            // Bounded by both lengths, so a mismatch between columns and titles cannot index out
            // of range.
            for (int i = 0; i < _lvGuru.Columns.Count && i < _colTitles.Length; i++)
            {
                string t = (i == 4) ? RateColTitle() : _colTitles[i];        // ★ 收益列动态拼标题
                if (i == _sortCol) t += _sortAsc ? " ▲" : " ▼";
                _lvGuru.Columns[i].Text = t;
            }
        }

        void ResetHeaderMarks()
        {
            // Callers set _sortCol to -1 before calling this, so the redraw leaves off the arrow.
            UpdateHeaderMarks();
        }

        void CopyCell(int which)
        {
            // Uses the first selected row only; MultiSelect is off on this list.
            if (_lvGuru.SelectedItems.Count == 0) return;
            ListViewItem it = _lvGuru.SelectedItems[0];
            string v = "";
            if (which == 0) v = it.Tag as string;
            else if (which == 1) v = it.SubItems[2].Text;
            else if (which == 2) v = it.SubItems[3].Text;
            if (string.IsNullOrEmpty(v)) return;
            // Clipboard.SetText can throw when another process holds the clipboard. The catch logs
            // the error and leaves the status text unchanged.
            try { Clipboard.SetText(v); _lblStatus.Text = "已复制：" + v + "（粘到【组合账号】框里也能添加）"; }
            catch (Exception e) { ErrLog.Note("EmGuruPanel.CopyCell", e); }
        }

        public static string FmtMoney(double v)
        {
            // NaN gives an empty cell. Examples: 123456 → "12.35 万", 250000000 → "2.50 亿", 999 →
            // "999 元". The absolute value picks the unit, so negative amounts scale the same way.
            if (double.IsNaN(v)) return "";
            double a = Math.Abs(v);
            if (a >= 1e8) return (v / 1e8).ToString("F2") + " 亿";
            if (a >= 1e4) return (v / 1e4).ToString("F2") + " 万";
            return v.ToString("F0") + " 元";
        }

        /// <summary>
        /// A plain key lookup. The key must be non-null, since Dictionary throws on a null key.
        /// </summary>
        bool watched(string zjzh) { return _watch.ContainsKey(zjzh); }

        /// <summary>
        /// Saves the watch list and redraws the ★ at once, starts a check round (skipped if _busy
        /// is set), and fetches a baseline Snapshot on a separate thread. Both that thread and the
        /// check round write this account's baseline.
        /// </summary>
        void AddWatch()
        {
            if (!Unlocked) { NeedPwd(); return; }
            if (_lvGuru.SelectedItems.Count == 0) { _lblStatus.Text = "先在排行榜里选一行。"; return; }
            ListViewItem it = _lvGuru.SelectedItems[0];
            string zjzh = it.Tag as string;
            if (string.IsNullOrEmpty(zjzh)) return;
            string name = it.SubItems[2].Text;

            // Adding an account that is already watched only overwrites its display name.
            _watch[zjzh] = name;
            SaveWatch();
            FillGuru();

            // ★ 「加入监控」就立刻跑一轮，不用等下一次定时轮询。
            CheckNow(false);
            _lblStatus.Text = "已加入监控：" + name + "，正在取基准快照 …";
            string z2 = zjzh;
            new Thread(delegate()
            {
                Dictionary<string, EmComboFeed.Pos> snap = EmComboFeed.Snapshot(z2);
                try
                {
                    this.BeginInvoke((Action)delegate
                    {
                        if (snap != null)
                        {
                            // Marked as a detail-source baseline (false). A later fallback diff
                            // compares against it only when that round's asset query also failed.
                            lock (_lk) { _snap[z2] = snap; _snapPctWeight[z2] = false; }
                            SaveSnap();
                            _lblStatus.Text = "已监控 " + _watch.Count + " 个组合。基准已取（" + snap.Count + " 只持仓）。";
                        }
                        else _lblStatus.Text = "基准快照失败：" + EmComboFeed.LastError;
                    });
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Drops the account and its baseline from memory and disk. Its past change rows and their
        /// seen-keys stay.
        /// </summary>
        void RemoveWatch()
        {
            if (!Unlocked) { NeedPwd(); return; }
            if (_lvGuru.SelectedItems.Count == 0) { _lblStatus.Text = "先在排行榜里选一行。"; return; }
            string zjzh = _lvGuru.SelectedItems[0].Tag as string;
            if (string.IsNullOrEmpty(zjzh) || !_watch.ContainsKey(zjzh)) { _lblStatus.Text = "这个组合本来就没在监控里。"; return; }
            _watch.Remove(zjzh);
            lock (_lk) { _snap.Remove(zjzh); _snapPctWeight.Remove(zjzh); }
            SaveWatch();
            SaveSnap();
            FillGuru();
            _lblStatus.Text = "已移出监控，现在监控 " + _watch.Count + " 个组合。";
        }

        // 已监控名单
        void ShowWatchList()
        {
            if (!Unlocked) { NeedPwd(); return; }
            List<KeyValuePair<string, string>> li = new List<KeyValuePair<string, string>>();
            // Copied under the lock, then sorted by display name in the current culture. The
            // dialog shows this copy, which is rebuilt only after a removal.
            lock (_lk) { foreach (KeyValuePair<string, string> kv in _watch) li.Add(kv); }
            li.Sort(delegate(KeyValuePair<string, string> a, KeyValuePair<string, string> b)
            { return string.Compare(a.Value, b.Value, StringComparison.CurrentCulture); });

            // Opened with Show rather than ShowDialog, so the panel stays usable while the list is
            // open.
            Form f = new Form();
            UiKit.EscClose(f);
            UiKit.ClampToScreen(f);
            f.Text = "已监控名单（" + li.Count + " 个）";
            f.Width = 520; f.Height = 440;
            f.StartPosition = FormStartPosition.CenterParent;
            f.Font = new Font("Microsoft YaHei UI", 9);
            f.Icon = AppIcon.Create();
            f.ShowInTaskbar = false;

            ListView lv = new ListView();
            lv.Dock = DockStyle.Fill;
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.GridLines = true;
            lv.HideSelection = false;
            lv.CheckBoxes = true;
            ListSort.Attach(lv);
            lv.Columns.Add("组合账号", 130);
            lv.Columns.Add("组合名", 240);
            foreach (KeyValuePair<string, string> kv in li)
            {
                ListViewItem it = new ListViewItem(kv.Key);
                it.SubItems.Add(kv.Value);
                it.Tag = kv.Key;
                lv.Items.Add(it);
            }
            Ui.DoubleBuffer(lv);

            Label lb = new Label();
            lb.Dock = DockStyle.Top;
            lb.Height = 30;
            lb.Padding = new Padding(10, 6, 0, 0);
            lb.ForeColor = Color.FromArgb(120, 120, 125);
            lb.Text = "勾选要取消监控的组合，点下面【移出勾选】。名单存在 em_guru_watch.tsv。";

            Button btnRemoveChecked = new Button();
            btnRemoveChecked.Dock = DockStyle.Bottom;
            btnRemoveChecked.Height = 34;
            btnRemoveChecked.Text = "移出勾选";
            btnRemoveChecked.ForeColor = Color.FromArgb(190, 60, 30);
            // Collects the checked Tags, removes each one from the watch and snapshot maps, saves
            // both files, refreshes the ranking marks, then rebuilds this list and title from the
            // current _watch.
            btnRemoveChecked.Click += delegate
            {
                List<string> rm = new List<string>();
                foreach (ListViewItem it in lv.Items)
                    if (it.Checked) rm.Add((string)it.Tag);
                if (rm.Count == 0) return;
                foreach (string z in rm)
                {
                    _watch.Remove(z);
                    lock (_lk) { _snap.Remove(z); _snapPctWeight.Remove(z); }
                }
                SaveWatch();
                SaveSnap();
                FillGuru();
                _lblStatus.Text = "已移出 " + rm.Count + " 个，现在监控 " + _watch.Count + " 个组合。";
                lv.Items.Clear();
                List<KeyValuePair<string, string>> li2 = new List<KeyValuePair<string, string>>();
                lock (_lk) { foreach (KeyValuePair<string, string> kv in _watch) li2.Add(kv); }
                li2.Sort(delegate(KeyValuePair<string, string> a, KeyValuePair<string, string> b)
                { return string.Compare(a.Value, b.Value, StringComparison.CurrentCulture); });
                foreach (KeyValuePair<string, string> kv in li2)
                {
                    ListViewItem it = new ListViewItem(kv.Key);
                    it.SubItems.Add(kv.Value);
                    it.Tag = kv.Key;
                    lv.Items.Add(it);
                }
                f.Text = "已监控名单（" + li2.Count + " 个）";
            };

            f.Controls.Add(lv);
            f.Controls.Add(lb);
            f.Controls.Add(btnRemoveChecked);
            f.Show(this);
        }

        // ============ 授权状态 ============
        // 清掉缓存的授权状态后重新读取
        bool AuthOk()
        {
            // ClearAuth comes first, so every call reads the auth state afresh instead of reusing
            // a cached result.
            EmComboFeed.ClearAuth();
            return EmComboFeed.Auth().Ok;
        }

        // 检测 + 显示；未授权时优先拉起授权工具（东财的大神【调仓时间】接口只认这种登录态的 userid）
        void CheckAuth(bool manual)
        {
            // Manual checks run even while locked, so the auth button works before unlock.
            if (!Unlocked && !manual) return;       // 解锁前不去读授权凭证
            bool ok = AuthOk();
            if (_lblAuth != null)
            {
                if (ok)
                {
                    string uid = EmComboFeed.Auth().ReqUserId;
                    // Only the last six characters are shown; for example, a ten-character id
                    // appears as "…" plus its last six. Ids of six characters or fewer are shown
                    // whole.
                    _lblAuth.Text = "已授权 " + (uid.Length > 6 ? "…" + uid.Substring(uid.Length - 6) : uid);
                    _lblAuth.ForeColor = Color.FromArgb(30, 110, 60);
                }
                else
                {
                    _lblAuth.Text = "未授权 —— 没有调仓日期，只能推仓位变化";
                    _lblAuth.ForeColor = Color.FromArgb(200, 40, 40);
                }
            }
            if (!ok)
            {
                // 启动时自动拉起一次；同一次运行不反复弹（用户可能正在输验证码）
                if (manual || !_autoAuthTried)
                {
                    _autoAuthTried = true;
                    LaunchAuthTool();
                }
            }
        }

        void LaunchAuthTool()
        {
            string[] cands = new string[] {
                Path.Combine(Home(), "授权工具_打通版.exe"),
                Path.Combine(Home(), "授权工具.exe"),
                @"C:\Users\Administrator\Desktop\东财QMT跟单\授权工具_打通版.exe",
                @"C:\Users\Administrator\Desktop\东财QMT跟单\授权工具.exe"
            };
            // Candidates are tried in array order, and the first file that exists is launched.
            for (int i = 0; i < cands.Length; i++)
            {
                if (!File.Exists(cands[i])) continue;
                try
                {
                    System.Diagnostics.Process.Start(cands[i]);
                    if (_lblAuth != null) { _lblAuth.Text = "授权工具已启动 —— 请在弹出的浏览器里扫码登录东财"; _lblAuth.ForeColor = Color.FromArgb(200, 110, 20); }
                }
                catch (Exception e) { ErrLog.Note("EmGuruPanel.LaunchAuthTool", e); }
                // Returns after the first existing candidate even if starting it threw. Later
                // candidates and the login-page fallback are then not tried.
                return;
            }
            // 没有授权工具时直接打开东财 SSO，至少让用户能手动登录
            try { System.Diagnostics.Process.Start("https://sso.eastmoney.com/"); } catch { }
            if (_lblAuth != null) { _lblAuth.Text = "没找到「授权工具_打通版.exe」，已打开东财登录页 —— 请把授权工具放到程序同目录"; _lblAuth.ForeColor = Color.FromArgb(200, 40, 40); }
        }

        // ================================================================
        //  检查（核心）
        // ================================================================
        void CheckNow(bool manual)
        {
            // One round: for every watched account, fetch the current holdings, then try the
            // change feed. Feed records are deduplicated through _chgKeys; when the feed fails,
            // the stored snapshot is diffed instead. All requests run on one worker thread, and
            // saving, listing and notifying happen back on the UI thread. manual only changes the
            // status messages.
            if (!Unlocked) return;      // 没解锁绝不检查也绝不打请求（见 Unlocked 注释）
            if (_busy) return;
            if (_watch.Count == 0)
            {
                if (manual) _lblStatus.Text = "监控名单是空的 —— 先在排行榜里勾一个【加入监控】。";
                return;
            }
            _busy = true;
            if (manual) _lblStatus.Text = "正在检查 " + _watch.Count + " 个组合 …";
            // Copied on the UI thread, so the worker iterates a fixed set even if the watch list
            // changes mid-round.
            Dictionary<string, string> list = new Dictionary<string, string>(_watch);
            new Thread(delegate()
            {
                int okCnt = 0, skipCnt = 0;
                string lasterr = "";
                List<EmComboFeed.Change> found = new List<EmComboFeed.Change>();
                foreach (KeyValuePair<string, string> kv in list)
                {
                    double totalAssets = double.NaN;
                    bool pctWeight = false;       // true：持仓来自资产接口
                    Dictionary<string, EmComboFeed.Pos> cur = null;

                    // The asset query is tried first. On success, weights are percentages and
                    // totalAssets is known, and it is passed to GetChanges and DiffSnapshots.
                    // Otherwise Snapshot supplies the holdings and totalAssets stays NaN.
                    EmComboFeed.AssetInfo asset = EmComboFeed.GetAsset(kv.Key);
                    if (asset.Ok)
                    {
                        pctWeight = true;
                        totalAssets = asset.TotalAssets;
                        // Codes are matched case-insensitively, as in every other holdings map
                        // here.
                        cur = new Dictionary<string, EmComboFeed.Pos>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < asset.Holdings.Count; i++)
                        {
                            EmComboFeed.Pos p = asset.Holdings[i];
                            // Example: cost 10 and price 12 give (12−10)/10×100 = 20. A zero or
                            // missing cost or price leaves Pnl as the feed set it.
                            if (p.Cost > 0 && p.Price > 0) p.Pnl = (p.Price - p.Cost) / p.Cost * 100.0;
                            cur[p.Code] = p;
                        }
                    }
                    else
                    {
                        cur = EmComboFeed.Snapshot(kv.Key);
                    }

                    // With no holdings from either source, the account is skipped this round: its
                    // baseline and keys stay unchanged and its error becomes lasterr. okCnt counts
                    // only accounts that returned holdings.
                    if (cur == null) { lasterr = asset.Message.Length > 0 ? asset.Message : EmComboFeed.LastError; continue; }
                    okCnt++;

                    bool firstTime;
                    // Read before this round replaces _snap. For an account with no baseline, the
                    // feed records only seed _chgKeys and are not reported, which keeps old
                    // history out of alerts.
                    lock (_lk) firstTime = !_snap.ContainsKey(kv.Key);
                    List<EmComboFeed.Change> chs = EmComboFeed.GetChanges(kv.Key, kv.Value, 0, 30, totalAssets);
                    string ce = EmComboFeed.LastError;
                    // The feed counts as usable only when LastError is empty and the list is
                    // non-null; an empty list still counts.
                    if (ce.Length == 0 && chs != null)
                    {
                        lock (_lk)
                        {
                            foreach (EmComboFeed.Change c in chs)
                            {
                                // Add returns false for a key already seen, so a record is
                                // reported once across rounds. Time is overwritten with the
                                // discovery moment only after the key has been computed.
                                if (_chgKeys.Add(ChangeKey(c)) && !firstTime)
                                {
                                    c.Time = DateTime.Now;       // 发现时间
                                    found.Add(c);
                                }
                            }
                            // A successful feed round still refreshes the baseline, so a later
                            // fallback diff compares against the newest holdings.
                            _snap[kv.Key] = cur;
                            _snapPctWeight[kv.Key] = pctWeight;
                        }
                        continue;
                    }
                    // A null list with an empty LastError also falls through to the diff path,
                    // without setting lasterr.
                    if (ce.Length > 0) lasterr = ce;

                    // ★ 取流水失败 → 退化为仓位快照对比；只有上一次也是同一种数据源才比对。
                    Dictionary<string, EmComboFeed.Pos> prev;
                    bool prevPctWeight;
                    lock (_lk) { _snap.TryGetValue(kv.Key, out prev); _snapPctWeight.TryGetValue(kv.Key, out prevPctWeight); }
                    // With no baseline yet, this round's holdings become the baseline and nothing
                    // is reported.
                    if (prev == null)
                    {
                        lock (_lk) { _snap[kv.Key] = cur; _snapPctWeight[kv.Key] = pctWeight; }
                        continue;
                    }
                    // Diffs only when both baselines come from the same source. Loaded baselines
                    // read as false, so an account whose asset query succeeds is rebased once
                    // after a restart instead of being diffed.
                    if (prevPctWeight == pctWeight)
                    {
                        List<EmComboFeed.Change> diff = EmComboFeed.DiffSnapshots(kv.Key, kv.Value, prev, cur, totalAssets);
                        if (diff != null && diff.Count > 0) found.AddRange(diff);
                        lock (_lk) { _snap[kv.Key] = cur; _snapPctWeight[kv.Key] = pctWeight; }
                        continue;
                    }
                    // On a source switch this round becomes the new baseline, so the next round
                    // from the same source can be compared.
                    lock (_lk) { _snap[kv.Key] = cur; _snapPctWeight[kv.Key] = pctWeight; }
                    skipCnt++;                    // 数据源不同，本轮不比对，改用本轮作基准
                }
                try
                {
                    // Back on the UI thread: clears _busy and saves all snapshots once per round.
                    // Only when there are new changes does it insert them at the top, save, redraw
                    // and notify.
                    this.BeginInvoke((Action)delegate
                    {
                        _busy = false;
                        _lastCheck = DateTime.Now;
                        SaveSnap();
                        if (found.Count > 0)
                        {
                            // Inserting at index 0 keeps the newest batch first; within a batch,
                            // the order is the order of discovery.
                            lock (_lk) _changes.InsertRange(0, found);
                            SaveChanges();
                            FillChange();
                            NotifyChanges(found);
                        }
                        // For example, "3/4" means one watched account returned no holdings this
                        // round.
                        _lblStatus.Text = "检查完成 " + okCnt + "/" + list.Count + " 个组合，发现调仓 " + found.Count + " 条。"
                            + (skipCnt > 0 ? "（" + skipCnt + " 个因数据源切换跳过本轮比对）" : "")
                            + (lasterr.Length > 0 ? "（最后一条错误：" + lasterr + "）" : "");
                    });
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        // ================================================================
        //  调仓动态
        // ================================================================
        static readonly Dictionary<string, double> _quoteCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // 同一时间只拉一批现价，避免多个后台线程同时回填
        static bool _quoteFetching;
        /// <summary>
        /// Example: account A, action 买入, code X and an empty TradeDate give "A|&lt;Time to the
        /// second&gt;|买入|X". When TradeDate is set, Time is ignored, so the same trade seen in two
        /// rounds yields one key.
        /// </summary>
        static string ChangeKey(EmComboFeed.Change c)
        {
            return c.Zjzh + "|" + (string.IsNullOrEmpty(c.TradeDate) ? c.Time.ToString("yyyy-MM-dd HH:mm:ss") : c.TradeDate) + "|" + c.Action + "|" + c.Code;
        }

        void FillChange()
        {
            // Can be called from worker threads and from the quote fetch's callback, because it
            // re-posts itself to the UI thread.
            if (InvokeRequired) { BeginInvoke((Action)FillChange); return; }
            // The top row and the selection are remembered by index before the rebuild and
            // restored by index afterwards.
            int topIdx = 0;
            int selIdx = -1;
            try
            {
                if (_lvChange.TopItem != null) topIdx = _lvChange.TopItem.Index;
                if (_lvChange.SelectedItems.Count > 0) selIdx = _lvChange.SelectedItems[0].Index;
            }
            catch { }
            _lvChange.BeginUpdate();
            _lvChange.Items.Clear();
            List<EmComboFeed.Change> v;
            lock (_lk) v = new List<EmComboFeed.Change>(_changes);

            // ★ 「盈亏%」要拿现价去比成交价 —— 调仓记录只存成交价，
            //   所以这里收集还没有现价的代码，后台去拉，拉到后回填「盈亏%」列。
            List<string> needQuote = new List<string>();
            // qs removes duplicate codes, and each batch asks for at most 100. Codes over the
            // limit wait for a later rebuild.
            HashSet<string> qs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lock (_lk)
            {
                foreach (EmComboFeed.Change c in v)
                {
                    // Rows without a trade price or code never need a quote.
                    if (c.Price <= 0 || c.Code.Length == 0) continue;
                    if (_quoteCache.ContainsKey(c.Code)) continue;
                    if (qs.Add(c.Code) && needQuote.Count < 100) needQuote.Add(c.Code);   // 每批 ≤100
                }
            }

            for (int i = 0; i < v.Count; i++)
            {
                EmComboFeed.Change c = v[i];
                ListViewItem it = new ListViewItem(c.Time.ToString("MM-dd HH:mm:ss"));
                // 调仓日期为空时显式写「-」，不出现空单元格。
                it.SubItems.Add(string.IsNullOrEmpty(c.TradeDate) ? "-" : c.TradeDate);
                it.SubItems.Add(c.GuruName);
                it.SubItems.Add(c.Action);
                it.SubItems.Add(c.Code);
                it.SubItems.Add(c.StockName);
                if (!double.IsNaN(c.Before)) it.SubItems.Add(c.Before.ToString("F0") + "%");
                else it.SubItems.Add(c.BeforeTxt.Length > 0 ? c.BeforeTxt : "-");
                if (!double.IsNaN(c.After)) it.SubItems.Add(c.After.ToString("F0") + "%");
                else it.SubItems.Add(c.AfterTxt.Length > 0 ? c.AfterTxt : "-");
                it.SubItems.Add(c.Price > 0 ? c.Price.ToString("F2") : "");
                double pnl = double.NaN;
                double cp;
                // Buy at 10, now 11: (11−10)/10×100 = 10. Sell at 10, now 8: (10−8)/8×100 = 25,
                // positive because the sale avoided the drop. Only "卖出" uses the sell formula; 清仓
                // and 减仓 use the buy one. Without a cached quote, a nonzero stored Pnl is shown,
                // and zero counts as none.
                if (c.Price > 0 && _quoteCache.TryGetValue(c.Code, out cp) && cp > 0)
                    pnl = c.Action == "卖出" ? (c.Price - cp) / cp * 100.0 : (cp - c.Price) / c.Price * 100.0;
                else if (c.Pnl != 0) pnl = c.Pnl;
                it.SubItems.Add(double.IsNaN(pnl) ? "" : pnl.ToString("F2"));
                it.SubItems.Add(double.IsNaN(c.Amount) ? "" : FmtMoney(c.Amount));
                if (c.Cwhj != null && c.Cwhj.Length > 0)
                    it.ToolTipText = "调后档位 " + c.Cwhj
                        + (double.IsNaN(c.Ratio) ? "" : "（本次动了约 " + (c.Ratio * 100).ToString("F0") + "% 仓）")
                        + "；盈亏% = 现价相对成交价，按买卖方向调整";
                // Sell-side actions (清仓, 减仓, 卖出) are green; every other action is red.
                Color fr = (c.Action == "清仓" || c.Action == "减仓" || c.Action == "卖出")
                    ? Color.FromArgb(20, 150, 70) : Color.FromArgb(210, 40, 40);
                // ★ 动作列（下标 3）按买卖方向着色（卖=绿、买=红）；
                //   盈亏列（下标 9）按盈亏本身着色（盈=红、亏=绿）。
                it.SubItems[3].ForeColor = fr;
                it.ForeColor = fr;                    // 整行先按买卖染一次，作为兜底
                if (!double.IsNaN(pnl)) it.SubItems[9].ForeColor = (pnl >= 0)
                    ? Color.FromArgb(210, 40, 40)     // 盈 = 红
                    : Color.FromArgb(20, 150, 70);    // 亏 = 绿
                _lvChange.Items.Add(it);
            }
            _lvChange.EndUpdate();
            // ★ 重建 Items 之后按用户点过的列头重新排序
            ListSort.Reapply(_lvChange);

            // 每轮重建后恢复滚动位置和选中行，免得用户正翻着的那一行被挤掉
            try
            {
                if (_lvChange.Items.Count > 0)
                {
                    // Restored only when the old top row was not the first. The index is clamped
                    // to the last row: an old top of 50 with 40 rows becomes row 39.
                    if (topIdx > 0)
                    {
                        int t = Math.Min(topIdx, _lvChange.Items.Count - 1);
                        _lvChange.TopItem = _lvChange.Items[t];
                    }
                    if (selIdx >= 0 && selIdx < _lvChange.Items.Count)
                        _lvChange.Items[selIdx].Selected = true;
                }
            }
            catch { }

            // ★ 现价批量拉取（后台线程），拉完回 UI 线程重新填表
            if (needQuote.Count > 0 && !_quoteFetching)
            {
                _quoteFetching = true;
                List<string> needLocal = needQuote;
                new Thread(delegate()
                {
                    try
                    {
                        Dictionary<string, Quote> dict = MarketData.GetQuotes(needLocal);
                        lock (_lk)
                        {
                            foreach (KeyValuePair<string, Quote> kv in dict)
                            {
                                if (kv.Value != null && kv.Value.Price > 0)
                                    _quoteCache[kv.Value.Code.Length > 0 ? kv.Value.Code : kv.Key] = kv.Value.Price;
                            }
                        }
                    }
                    catch (Exception e) { ErrLog.Note("EmGuruPanel.FillChange.quotes", e); }
                    finally
                    {
                        // Runs even when the fetch threw. It clears the flag and rebuilds, and
                        // that rebuild requests whatever codes are still missing from the cache.
                        _quoteFetching = false;
                        try { this.BeginInvoke((Action)FillChange); } catch { }
                    }
                }) { IsBackground = true }.Start();
            }
        }

        // ================================================================
        //  持仓详情
        // ================================================================
        void ShowPositions()
        {
            // On a worker thread, gathers asset holdings (or the detail when assets fail), change
            // records, the detail and the yield curve. Then it opens GuruHoldForm on the UI
            // thread: the full form when the asset query succeeded, the detail-only form when only
            // the detail came back.
            if (!Unlocked) { NeedPwd(); return; }
            if (_lvGuru.SelectedItems.Count == 0) return;
            ListViewItem it = _lvGuru.SelectedItems[0];
            string zjzh = it.Tag as string;
            string name = it.SubItems[2].Text;
            if (string.IsNullOrEmpty(zjzh)) return;
            _lblStatus.Text = "正在取 " + name + " 的持仓 …";
            new Thread(delegate()
            {
                // ★ 先取真实总资产和持仓，失败再退回组合详情。
                EmComboFeed.AssetInfo ai = EmComboFeed.GetAsset(zjzh);
                string err3 = ai.Message;
                EmComboFeed.Detail d = null;
                // d is set only when the asset query failed, and it decides which form opens.
                if (!ai.Ok) d = EmComboFeed.GetDetail(zjzh);
                string err = EmComboFeed.LastError;
                // ★ 详情弹窗【调仓】Tab 的数据
                Dictionary<string, string> tradeDates = null;
                List<EmComboFeed.Change> chs = null;
                try
                {
                    // chs feeds both the per-stock date map and the form's change tab. An
                    // exception is logged and leaves chs as it was when the exception hit.
                    chs = EmComboFeed.GetChanges(zjzh, name, 0, 150);
                    if (chs != null && chs.Count > 0)
                    {
                        // 每只股票最近一次买入的调仓日期
                        tradeDates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < chs.Count; i++)
                        {
                            EmComboFeed.Change c = chs[i];
                            // Only 买入 rows with a non-empty date take part.
                            if (c.Action != "买入") continue;     // 只给买入记录查表
                            if (c.TradeDate.Length == 0) continue;
                            // 同一只取最新日期
                            if (!tradeDates.ContainsKey(c.Code) || string.Compare(c.TradeDate, tradeDates[c.Code], StringComparison.Ordinal) > 0)
                                tradeDates[c.Code] = c.TradeDate;
                        }
                    }
                }
                catch (Exception e) { ErrLog.Note("EmGuruPanel.ShowPositions.changes", e); }
                // ★ 组合详情 + 收益曲线（业绩分析用）
                EmComboFeed.Detail det = d;
                // Reuses the fallback detail when it was fetched; otherwise fetches one for the
                // analysis view, and a throw leaves it null.
                if (det == null)
                {
                    try { det = EmComboFeed.GetDetail(zjzh); }
                    catch { det = null; }
                }
                List<EmComboFeed.CurvePoint> curve = null;
                try { curve = EmComboFeed.GetYieldCurve(zjzh, 0); }
                catch (Exception e) { ErrLog.Note("EmGuruPanel.ShowPositions.curve", e); }
                try
                {
                    this.BeginInvoke((Action)delegate
                    {
                        if (ai.Ok)
                        {
                            _lblStatus.Text = string.Format("{0}  实盘 {1} 万  持仓 {2} 只",
                                name, (ai.TotalAssets / 10000).ToString("F2"), ai.Holdings.Count);
                            new GuruHoldForm(ai, name, tradeDates, det, curve, chs).Show(this);
                        }
                        else if (d != null)
                        {
                            _lblStatus.Text = name + " 持仓 " + d.Positions.Count + " 只（金额没取到：" + err3 + "）";
                            new GuruHoldForm(d).Show(this);
                        }
                        else _lblStatus.Text = "取持仓失败：" + (err3.Length > 0 ? err3 : err);
                    });
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        // ================================================================
        //  持久化
        // ================================================================
        void SaveWatch()
        {
            try
            {
                // Rewrites the whole file each time: a '#' header line, then one account TAB name
                // line per entry. LoadWatch skips the header.
                StringBuilder sb = new StringBuilder();
                sb.Append("# 东财大神监控名单  组合账号\t组合名\r\n");
                foreach (KeyValuePair<string, string> kv in _watch) sb.Append(kv.Key).Append('\t').Append(kv.Value).Append("\r\n");
                // A failed write (locked file, no access) is only logged; the in-memory list stays
                // as it is.
                File.WriteAllText(WatchPath(), sb.ToString(), Encoding.UTF8);
            }
            catch (Exception e) { ErrLog.Note("EmGuruPanel.SaveWatch", e); }
        }

        void LoadWatch()
        {
            try
            {
                string fp = WatchPath();
                if (!File.Exists(fp)) return;
                string[] ls = File.ReadAllLines(fp, Encoding.UTF8);
                foreach (string l in ls)
                {
                    // Blank and '#' lines are skipped. A repeated account keeps the name from its
                    // last line, and a missing name column gives "".
                    if (string.IsNullOrEmpty(l) || l[0] == '#') continue;
                    string[] f = l.Split('\t');
                    if (f.Length < 1 || f[0].Trim().Length == 0) continue;
                    _watch[f[0].Trim()] = f.Length > 1 ? f[1].Trim() : "";
                }
            }
            catch (Exception e) { ErrLog.Note("EmGuruPanel.LoadWatch", e); }
        }

        static string SnapPath() { return Path.Combine(Home(), "em_guru_snap.tsv"); }

        // ★ 持仓快照写盘 —— 重启后能从磁盘把基准捞回来继续比，
        //   不会把重启后的第一轮当成基准吞掉。
        //   格式：大神账号\t代码\t名称\t仓位%\t现价\t盈亏%
        void SaveSnap()
        {
            try
            {
                // One line per stock across all accounts. An account with an empty holdings map
                // writes no line, so after a reload it has no baseline and its next round is
                // treated as a first round.
                StringBuilder sb = new StringBuilder();
                sb.Append("# 东财大神持仓快照  组合账号\t代码\t名称\t仓位%\t现价\t盈亏%\r\n");
                lock (_lk)
                {
                    foreach (KeyValuePair<string, Dictionary<string, EmComboFeed.Pos>> kv in _snap)
                    {
                        if (kv.Value == null) continue;
                        foreach (KeyValuePair<string, EmComboFeed.Pos> p in kv.Value)
                        {
                            EmComboFeed.Pos q = p.Value;
                            // Weight is written with 4 decimals, price with 3 and PnL with 2, in
                            // the column order LoadSnap reads.
                            sb.Append(kv.Key).Append('\t').Append(q.Code).Append('\t').Append(q.Name)
                              .Append('\t').Append(q.Weight.ToString("F4"))
                              .Append('\t').Append(q.Price.ToString("F3"))
                              .Append('\t').Append(q.Pnl.ToString("F2")).Append("\r\n");
                        }
                    }
                }
                File.WriteAllText(SnapPath(), sb.ToString(), Encoding.UTF8);
            }
            catch (Exception e) { ErrLog.Note("EmGuruPanel.SaveSnap", e); }
        }

        void LoadSnap()
        {
            try
            {
                string fp = SnapPath();
                if (!File.Exists(fp)) return;
                string[] ls = File.ReadAllLines(fp, Encoding.UTF8);
                foreach (string l in ls)
                {
                    // A line needs account, code, name and weight; price and PnL are optional. A
                    // field that fails to parse keeps the Pos default. Parsing uses the same
                    // current culture that SaveSnap formatted with.
                    if (string.IsNullOrEmpty(l) || l[0] == '#') continue;
                    string[] f = l.Split('\t');
                    if (f.Length < 4) continue;
                    string zjzh = f[0].Trim();
                    Dictionary<string, EmComboFeed.Pos> mp;
                    if (!_snap.TryGetValue(zjzh, out mp))
                    {
                        mp = new Dictionary<string, EmComboFeed.Pos>(StringComparer.OrdinalIgnoreCase);
                        // No source flag is stored on disk, so after a restart every loaded
                        // baseline reads as false (detail source) in _snapPctWeight lookups.
                        _snap[zjzh] = mp;
                    }
                    EmComboFeed.Pos p = new EmComboFeed.Pos();
                    p.Code = f[1].Trim();
                    p.Name = f[2].Trim();
                    double d;
                    if (double.TryParse(f[3], out d)) p.Weight = d;
                    if (f.Length > 4 && double.TryParse(f[4], out d)) p.Price = d;
                    if (f.Length > 5 && double.TryParse(f[5], out d)) p.Pnl = d;
                    // A line with an empty code still creates the account's empty map, and that
                    // counts as an existing baseline in CheckNow.
                    if (p.Code.Length > 0) mp[p.Code] = p;
                }
            }
            catch (Exception e) { ErrLog.Note("EmGuruPanel.LoadSnap", e); }
        }

        void SaveChanges()
        {
            try
            {
                // Column order here is exactly what LoadChanges reads by index. "-" stands for an
                // unknown before or after weight, and LoadChanges turns it back into NaN.
                StringBuilder sb = new StringBuilder();
                sb.Append("# 东财大神调仓记录  发现时间\t组合账号\t大神\t动作\t代码\t名称\t仓位前\t仓位后\t现价\t盈亏%\t档位\t估算金额\t调仓日期\r\n");
                List<EmComboFeed.Change> all;
                lock (_lk) all = new List<EmComboFeed.Change>(_changes);
                // 最多写 2000 条
                for (int i = 0; i < all.Count && i < 2000; i++)
                {
                    EmComboFeed.Change c = all[i];
                    sb.Append(c.Time.ToString("yyyy-MM-dd HH:mm:ss")).Append('\t')
                      .Append(c.Zjzh).Append('\t')
                      .Append(c.GuruName).Append('\t')
                      .Append(c.Action).Append('\t')
                      .Append(c.Code).Append('\t')
                      .Append(c.StockName).Append('\t')
                      .Append(double.IsNaN(c.Before) ? "-" : c.Before.ToString("F2")).Append('\t')
                      .Append(double.IsNaN(c.After) ? "-" : c.After.ToString("F2")).Append('\t')
                      .Append(c.Price.ToString("F3")).Append('\t')
                      .Append(c.Pnl.ToString("F2")).Append('\t')
                      .Append(c.Cwhj == null ? "" : c.Cwhj).Append('\t')
                      .Append(double.IsNaN(c.Amount) ? "" : c.Amount.ToString("F0")).Append('\t')
                      .Append(c.TradeDate == null ? "" : c.TradeDate)
                      .Append("\r\n");
                }
                File.WriteAllText(ChangePath(), sb.ToString(), Encoding.UTF8);
            }
            catch (Exception e) { ErrLog.Note("EmGuruPanel.SaveChanges", e); }
        }

        void LoadChanges()
        {
            try
            {
                string fp = ChangePath();
                if (!File.Exists(fp)) return;
                string[] ls = File.ReadAllLines(fp, Encoding.UTF8);
                foreach (string l in ls)
                {
                    if (string.IsNullOrEmpty(l) || l[0] == '#') continue;
                    string[] f = l.Split('\t');
                    // At least six fields are needed. Numeric fields that fail to parse keep the
                    // Change defaults, and each row's key goes into _chgKeys so reloaded records
                    // are not reported again.
                    if (f.Length < 6) continue;
                    EmComboFeed.Change c = new EmComboFeed.Change();
                    DateTime t;
                    if (DateTime.TryParse(f[0], out t)) c.Time = t;
                    c.Zjzh = f[1];
                    c.GuruName = f[2];
                    c.Action = f[3];
                    c.Code = f[4];
                    c.StockName = f[5];
                    double d;
                    if (f.Length > 6 && double.TryParse(f[6], out d)) c.Before = d;
                    else if (f.Length > 6 && f[6] == "-") c.Before = double.NaN;
                    if (f.Length > 7 && double.TryParse(f[7], out d)) c.After = d;
                    else if (f.Length > 7 && f[7] == "-") c.After = double.NaN;
                    if (f.Length > 8 && double.TryParse(f[8], out d)) c.Price = d;
                    if (f.Length > 9 && double.TryParse(f[9], out d)) c.Pnl = d;
                    if (f.Length > 10) c.Cwhj = f[10];
                    if (f.Length > 11 && double.TryParse(f[11], out d)) c.Amount = d;
                    if (f.Length > 12) c.TradeDate = f[12];
                    _changes.Add(c);
                    _chgKeys.Add(ChangeKey(c));
                }
                // Runs from the constructor, after BuildUi has created _lvChange.
                FillChange();
            }
            catch (Exception e) { ErrLog.Note("EmGuruPanel.LoadChanges", e); }
        }

        // 把新调仓推到三个出口：任务栏气泡 ＋ 报警日志 ＋ 推送消息
        void NotifyChanges(List<EmComboFeed.Change> list)
        {
            if (list == null || list.Count == 0) return;
            EmComboFeed.Change c0 = list[0];
            // The summary is built from the first change plus a count. For example, three changes
            // end in " 等 3 条". The body lists at most 8 lines and then a total.
            string tip = "大神调仓：" + c0.GuruName + " " + c0.Action + " " + c0.StockName + "(" + c0.Code + ")";
            if (list.Count > 1) tip += " 等 " + list.Count + " 条";

            StringBuilder body = new StringBuilder();
            for (int i = 0; i < list.Count && i < 8; i++)
            {
                EmComboFeed.Change c = list[i];
                body.AppendFormat("{0} {1} {2}({3}) 仓位 {4:F2} -> {5:F2}\r\n",
                    c.GuruName, c.Action, c.StockName, c.Code, c.Before, c.After);
            }
            if (list.Count > 8) body.AppendFormat("…… 共 {0} 条", list.Count);

            // Each sink is called in its own try, so one throwing handler neither blocks the other
            // nor breaks the check round.
            try { if (AlertEvent != null) AlertEvent(tip, true); }      // true = 气泡 + 记进报警日志
            catch (Exception e) { ErrLog.Note("EmGuruPanel.Alert", e); }
            try { if (PushSink != null) PushSink(tip, body.ToString()); }
            catch (Exception e) { ErrLog.Note("EmGuruPanel.Push", e); }
        }

        // ================================================================
        //  筛选（回撤 + 实盘金额）
        //  ★ 官方回撤字段对访客恒为 0，所以这里不用它，回撤 / 金额都自己反推。
        // ================================================================
        void FilterNow()
        {
            if (!Unlocked) { NeedPwd(); return; }
            // Shares _busy with RefreshRank and CheckNow; a click while either runs is ignored
            // without a message.
            if (_busy) return;

            int rt = 10004;
            if (_cbType.SelectedIndex == 1) rt = 10001;
            else if (_cbType.SelectedIndex == 2) rt = 10003;

            double mddMax = (double)_nMdd.Value;
            int win = _cbWin.SelectedIndex;
            double amtMin = 0;
            // Both arrays are indexed by _cbAmt.SelectedIndex: index 2 gives 300000 and "30 万".
            // Index 0 leaves amtMin at 0, meaning no amount filter.
            string[] amtTxt = new string[] { "不限", "10 万", "30 万", "50 万", "100 万" };
            double[] amtV = new double[] { 0, 100000, 300000, 500000, 1000000 };
            if (_cbAmt.SelectedIndex > 0) amtMin = amtV[_cbAmt.SelectedIndex];

            _busy = true;
            _btnFilter.Enabled = false;
            _btnRank.Enabled = false;
            _lblStatus.Text = amtMin > 0 ? "开始筛选（3 线程，逐个算回撤 + 反推实盘金额，比只算回撤慢）…" : "开始筛选（3 线程，逐个算回撤）…";
            int rtLocal = rt;

            new Thread(delegate()
            {
                // Receives the board number, drawdown ceiling, window index, int.MaxValue (as
                // RankPaged does) and the minimum amount. The callback runs on the worker thread
                // and posts each progress text to the status label.
                List<EmComboFeed.Guru> hits = EmComboFeed.FilterRank(rtLocal, mddMax, win, int.MaxValue, amtMin,
                    delegate(string s)
                    {
                        try { this.BeginInvoke((Action)delegate { _lblStatus.Text = s; }); } catch { }
                    });
                try
                {
                    this.BeginInvoke((Action)delegate
                    {
                        _busy = false;
                        _btnFilter.Enabled = true;
                        _btnRank.Enabled = true;

                        // With no hits, the current ranking stays on screen and only the status
                        // explains why.
                        if (hits == null || hits.Count == 0)
                        {
                            _lblStatus.Text = "没筛出符合的（回撤 < " + mddMax + "%"
                                + (amtMin > 0 ? "，实盘 ≥ " + amtTxt[_cbAmt.SelectedIndex] : "")
                            + "，" + EmComboFeed.WindowName(win) + "）。可以放宽上限、或者换个回撤窗口。";
                            return;
                        }
                        // Hits replace the ranking, so paging, sorting and watch actions work on
                        // the filtered rows until the next refresh.
                        lock (_lk) { _gurus = hits; }
                        _page = 0;
                        _sortCol = -1;
                        ResetHeaderMarks();
                        FillGuru();
                        _lblStatus.Text = string.Format("筛选完成：{0} 条符合（回撤 < {1}%{2}，{3} 窗口，从全榜单里选）",
                            hits.Count, mddMax,
                            amtMin > 0 ? "，实盘 ≥ " + amtTxt[_cbAmt.SelectedIndex] : "",
                            EmComboFeed.WindowName(win));
                    });
                }
                catch { }
            })
            { IsBackground = true }.Start();
        }

        // ================================================================
        //  按代码加入监控
        // ================================================================
        void AddByCode()
        {
            if (!Unlocked) { NeedPwd(); return; }
            string inp = _tbAdd.Text.Trim();
            if (inp.Length == 0) { _lblStatus.Text = "先填组合账号，比如 900012345。"; return; }
            string name = "";
            // Input of the form "900012345.name" splits at the first dot into an account and a
            // custom name. A dot at position 0 is not split.
            int dot = inp.IndexOf('.');
            if (dot > 0) { name = inp.Substring(dot + 1).Trim(); inp = inp.Substring(0, dot).Trim(); }
            // Only length is checked: fewer than 6 characters is rejected, and digits are not
            // checked.
            if (inp.Length < 6) { _lblStatus.Text = "组合账号太短，看着不像（一般是 9 位数字）。"; return; }
            _lblStatus.Text = "正在查组合 " + inp + " …";
            string zjzh = inp;
            string nm = name;
            new Thread(delegate()
            {
                // The account is verified through the detail query first; if that fails, nothing
                // is added.
                EmComboFeed.Detail d = EmComboFeed.GetDetail(zjzh);
                string err = EmComboFeed.LastError;
                try
                {
                    this.BeginInvoke((Action)delegate
                    {
                        if (d == null) { _lblStatus.Text = "查不到组合 " + zjzh + "：" + err; return; }
                        string nn = string.IsNullOrEmpty(nm) ? d.Name : nm;
                        // The stored name is the custom name (or the detail name) joined with the
                        // author nickname, as "name · nick".
                        _watch[zjzh] = nn + " · " + d.Nick;
                        SaveWatch();
                        if (d.Positions != null)
                        {
                            Dictionary<string, EmComboFeed.Pos> mp = new Dictionary<string, EmComboFeed.Pos>(StringComparer.OrdinalIgnoreCase);
                            for (int i = 0; i < d.Positions.Count; i++) mp[d.Positions[i].Code] = d.Positions[i];
                            // The detail's holdings become the baseline and are marked as the
                            // detail source.
                            lock (_lk) { _snap[zjzh] = mp; _snapPctWeight[zjzh] = false; }
                            SaveSnap();
                        }
                        FillGuru();
                        _tbAdd.Text = "";
                        _lblStatus.Text = "已加入监控：" + nn + "（" + d.Nick + "），当前持仓 "
                            + (d.Positions == null ? 0 : d.Positions.Count) + " 只。";
                    });
                }
                catch { }
            })
            { IsBackground = true }.Start();
        }

        public void AutoStart()
        {
            // Does nothing while locked or when the ranking already has rows; otherwise it loads
            // the ranking once.
            if (!Unlocked) return;
            if (_lvGuru.Items.Count == 0) RefreshRank();
        }
    }
}
