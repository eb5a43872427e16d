/*
 * Runs a historical backtest of one of two daily-bar strategies and shows win rate, average return
 * and benchmark excess for each holding period. Run starts a background thread that calls RunBoard
 * or RunYouzi. Those methods fetch daily closes through GetBars, fill the shared _lines and _extra
 * lists, and report progress through Info, which moves label updates onto the UI thread. When the
 * worker ends, it posts back to the UI thread, which clears _busy and then either shows the error
 * or calls Fill. Fill renders _lines into the list view, and _extra plus fixed caveats into the
 * note box. OnShown starts the first run automatically.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>
    /// 回测一页，验证"两个打法"的历史胜率。
    /// 两种打法：板块轮动、游资跟买。
    /// 全部用日 K 线。
    /// </summary>
    public class BtForm : Form
    {
        /// <summary>
        /// Set once in the constructor; it decides the window title, the rule text and which
        /// strategy method the worker calls.
        /// </summary>
        public enum Kind { Board, Youzi }

        // 板块对应的 ETF
        private static readonly string[][] BoardEtf = new string[][]
        {
            new []{"传媒","sh512980"},   new []{"银行","sh512800"},  new []{"食品饮料","sz159928"},
            new []{"煤炭","sh515220"},   new []{"公用事业","sz159611"}, new []{"交通运输","sz159666"},
            new []{"钢铁","sh515210"},   new []{"医药生物","sh512010"}, new []{"农林牧渔","sz159865"},
            new []{"房地产","sh512200"}, new []{"建筑装饰","sh516970"}, new []{"家用电器","sz159996"},
            new []{"电力设备","sz159755"}, new []{"非银金融","sh512880"}, new []{"建筑材料","sz159745"},
            new []{"社会服务","sz159766"}, new []{"环保","sh512580"},   new []{"计算机","sz159852"},
            new []{"通信","sh515880"},   new []{"国防军工","sh512660"}, new []{"基础化工","sz159870"},
            new []{"有色金属","sh512400"}, new []{"汽车","sh516110"},  new []{"电子","sh512480"},
            new []{"机械设备","sh562500"}
        };

        private readonly Kind _kind;
        private readonly AppConfig _cfg;
        private readonly ListView _lv;
        private readonly Label _lblInfo;
        private readonly Button _btnRun;
        private readonly TextBox _txtNote;
        private readonly Font _fBold;
        /// <summary>
        /// Guards against overlapping runs. It is set and cleared on the UI thread, except when
        /// posting back fails, in which case the worker clears it.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Run clears this list before the worker starts, the worker fills it, and Fill reads it
        /// only after the worker has posted back.
        /// </summary>
        private readonly List<Line> _lines = new List<Line>();
        /// <summary>
        /// Summary paragraphs for the note box; a strategy run appends at most one, and none if it
        /// returns early.
        /// </summary>
        private readonly List<string> _extra = new List<string>();

        /// <summary>
        /// Only the date string and the close are kept, and GetBars admits only bars with a close
        /// above zero.
        /// </summary>
        private class KBar { public string Day = ""; public double Close; }
        /// <summary>
        /// One result row per holding period; percentages are stored as plain numbers, so 1.5 means
        /// 1.5%.
        /// </summary>
        private class Line
        {
            public string Hold = "";
            public int Count;
            public int Win;
            public double Avg;
            public double Bench;
            /// <summary>
            /// Counts only strictly positive returns as wins, and returns 0 with no trades.
            /// Example: 7 wins out of 12 gives 58.33.
            /// </summary>
            public double WinPct { get { return Count == 0 ? 0 : Win * 100.0 / Count; } }
            /// <summary>
            /// Strategy average minus benchmark average, both in percentage points.
            /// </summary>
            public double Excess { get { return Avg - Bench; } }
        }

        /// <summary>
        /// Builds a top bar holding the run button and the rule label, a list view that fills the
        /// space, and a read-only note box at the bottom.
        /// </summary>
        public BtForm(Kind k, AppConfig cfg)
        {
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            _kind = k;
            _cfg = cfg;
            // Used only for the win-rate cell in Fill.
            _fBold = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            Text = k == Kind.Board ? "板块轮动 · 历史胜率回测" : "游资跟买 · 历史胜率回测";
            ClientSize = new Size(1120, 580);
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = true;
            MinimumSize = new Size(780, 420);
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9f);
            Icon = AppIcon.Create();

            Panel bar = new Panel();
            bar.Dock = DockStyle.Top;
            bar.Height = 44;
            bar.BackColor = Color.FromArgb(248, 248, 250);
            _btnRun = new Button();
            _btnRun.Text = "开始回测";
            _btnRun.Location = new Point(10, 9);
            _btnRun.Size = new Size(92, 26);
            _btnRun.FlatStyle = FlatStyle.System;
            _btnRun.Click += delegate { Run(); };
            bar.Controls.Add(_btnRun);
            _lblInfo = new Label();
            _lblInfo.Location = new Point(114, 14);
            _lblInfo.AutoSize = true;
            _lblInfo.ForeColor = Color.FromArgb(110, 110, 110);
            _lblInfo.Text = k == Kind.Board
                ? "规则：每天按综合分选出最强的板块 → 用它的 ETF 当天收盘买入 → 持有 N 天后卖出"
                : "规则：每天取游资净买入最多的 10 只 → 下一个交易日收盘买入 → 持有 N 天后卖出";
            bar.Controls.Add(_lblInfo);

            _lv = new ListView();
            _lv.Dock = DockStyle.Fill;
            _lv.View = View.Details;
            _lv.FullRowSelect = true;
            _lv.GridLines = false;
            _lv.HideSelection = false;
            _lv.MultiSelect = false;
            _lv.Columns.Add("持有", 70, HorizontalAlignment.Center);
            _lv.Columns.Add("笔数", 70, HorizontalAlignment.Right);
            _lv.Columns.Add("胜率", 80, HorizontalAlignment.Right);
            _lv.Columns.Add("策略平均收益", 120, HorizontalAlignment.Right);
            _lv.Columns.Add("同期基准", 110, HorizontalAlignment.Right);
            _lv.Columns.Add("超额", 100, HorizontalAlignment.Right);
            _lv.Columns.Add("怎么读", 320);
            Ui.DoubleBuffer(_lv);
            ListSort.Attach(_lv);
            Controls.Add(_lv);

            _txtNote = new TextBox();
            _txtNote.Dock = DockStyle.Bottom;
            _txtNote.Height = 134;
            _txtNote.Multiline = true;
            _txtNote.ReadOnly = true;
            _txtNote.ScrollBars = ScrollBars.Vertical;
            _txtNote.BackColor = Color.FromArgb(250, 250, 250);
            _txtNote.Font = new Font("Microsoft YaHei UI", 9f);
            // Docking is laid out from the last-added control backwards. Adding the bar last makes
            // it take the top edge first; the note box then takes the bottom, and the list fills
            // the rest.
            Controls.Add(_txtNote);
            Controls.Add(bar);
        }

        /// <summary>
        /// Starts the first backtest as soon as the window is displayed.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Run();
        }

        /// <summary>
        /// Can be called from any thread, and posts to the UI thread when required. Any exception
        /// is discarded, so progress reporting never raises an error inside the worker.
        /// </summary>
        private void Info(string s)
        {
            try
            {
                if (_lblInfo.InvokeRequired)
                    _lblInfo.BeginInvoke((Action)delegate { _lblInfo.Text = s; });
                else
                    _lblInfo.Text = s;
            }
            catch { }
        }

        /// <summary>
        /// Returns at once if a run is already in progress. Otherwise it resets all result state on
        /// the UI thread before starting the worker.
        /// </summary>
        private void Run()
        {
            if (_busy) return;
            _busy = true;
            _btnRun.Enabled = false;
            _lv.Items.Clear();
            _lines.Clear();
            _extra.Clear();
            _txtNote.Text = "";
            Info("正在回测 ... 第一次要拉几百根K线，请稍等");

            // IsBackground is set, so an unfinished run does not keep the process alive after the
            // app exits.
            new Thread(new ThreadStart(delegate
            {
                // err stays empty on success; any exception from a strategy is logged and its
                // message is kept here.
                string err = "";
                try
                {
                    if (_kind == Kind.Board) RunBoard();
                    else RunYouzi();
                }
                catch (Exception ex) { err = ex.Message; ErrLog.Note("BtForm.Run", ex); }
                try
                {
                    // Controls are touched only on the UI thread. If posting back throws, the
                    // worker resets only _busy.
                    BeginInvoke((Action)delegate
                    {
                        _busy = false;
                        _btnRun.Enabled = true;
                        if (err.Length > 0) Info("回测失败：" + err); else Fill();
                    });
                }
                catch { _busy = false; }
            })) { IsBackground = true }.Start();
        }

        // ---------------------------------------------------------------- K
        private static List<KBar> GetBars(string code)
        {
            // Requests up to 320 forward-adjusted daily bars for a market-prefixed code. It
            // returns null on an empty reply, a missing code node, no usable row array, or any
            // exception, and callers treat null as no data.
            try
            {
                string url = "https://proxy.finance.qq.com/ifzqgtimg/appstock/app/fqkline/get?param="
                           + code + ",day,,,320,qfq";
                string txt = MarketData.HttpGet(url, "https://gu.qq.com/");
                if (string.IsNullOrEmpty(txt)) return null;
                Js json = Js.Parse(txt);
                // The response's data object is keyed by the same prefixed code that was
                // requested.
                Js dat = json["data"][code];
                if (dat == null) return null;
                Js rows = dat["qfqday"];
                // Falls back to the unadjusted series when the adjusted array is missing or empty.
                if (rows == null || !rows.IsArr || rows.Count == 0) rows = dat["day"];
                if (rows == null || !rows.IsArr || rows.Count == 0) return null;
                List<KBar> bars = new List<KBar>(rows.Count);
                for (int i = 0; i < rows.Count; i++)
                {
                    Js r = rows[i];
                    // Each row is an array whose index 0 holds the date and index 2 the close;
                    // rows with fewer than 3 elements are skipped.
                    if (r == null || !r.IsArr || r.Count < 3) continue;
                    KBar b = new KBar();
                    b.Day = r[0].AsString();
                    b.Close = r[2].AsDouble();
                    // Keeps only rows with a date at least 10 characters long and a positive
                    // close.
                    if (b.Day.Length >= 10 && b.Close > 0) bars.Add(b);
                }
                return bars;
            }
            catch { return null; }
        }

        // --------------------------------------------------------- 板块轮动
        private void RunBoard()
        {
            // Fetches each ETF in turn, pausing 80 ms between requests. Only series with more than
            // 60 bars are kept, and names grows in step with market, so names[i] labels market[i].
            int n = BoardEtf.Length;
            List<List<KBar>> market = new List<List<KBar>>();
            List<string> names = new List<string>();

            for (int b = 0; b < n; b++)
            {
                Info("正在拉K线 " + (b + 1) + " / " + n + " ... " + BoardEtf[b][0]);
                List<KBar> bars = GetBars(BoardEtf[b][1]);
                if (bars != null && bars.Count > 60)
                {
                    market.Add(bars);
                    names.Add(BoardEtf[b][0]);
                }
                Thread.Sleep(80);
            }
            // Fewer than 5 usable boards ends the run without adding any lines.
            if (market.Count < 5)
            {
                Info("拿到的板块太少（" + market.Count + " 个），无法回测");
                return;
            }

            int boards = market.Count;
            // 找出所有板块都有数据的公共日期段
            Dictionary<string, int> dayCnt = new Dictionary<string, int>();
            foreach (List<KBar> s in market)
                foreach (KBar kb in s) { int c; dayCnt.TryGetValue(kb.Day, out c); dayCnt[kb.Day] = c + 1; }
            for (int i = 0; i < boards; i++)
                market[i] = market[i].FindAll(delegate(KBar kb) { return dayCnt[kb.Day] == boards; });
            // minLen is the bound for every bar index used in the loop below.
            int minLen = market[0].Count;
            for (int i = 1; i < boards; i++) if (market[i].Count < minLen) minLen = market[i].Count;

            // Holding periods in trading days; each one gets its own list of strategy returns and
            // benchmark returns.
            int[] holds = new[] { 1, 3, 5, 10 };
            Dictionary<int, List<double>> stratRet = new Dictionary<int, List<double>>();
            Dictionary<int, List<double>> benchRet = new Dictionary<int, List<double>>();
            foreach (int h in holds) { stratRet[h] = new List<double>(); benchRet[h] = new List<double>(); }
            // Counts how often each board index was chosen, for the summary text.
            Dictionary<int, int> picked = new Dictionary<int, int>();

            int start = 25;                  // 预留回看窗口
            // Stops early enough that the longest hold (10 days) still has a sell bar: with minLen
            // 320, t runs up to 308 and t+10 is at most 318. The t + h check then never skips.
            int endIdx = minLen - (holds[holds.Length - 1] + 1);
            // Each t is a signal day: the score uses closes up to t, the trade buys at close t and
            // sells at close t+h. Starting at 25 keeps t-20 in range.
            for (int t = start; t < endIdx; t++)
            {
                // —— 用截至当天收盘的信息打分
                double[] r1 = new double[boards], s5 = new double[boards], t20 = new double[boards];
                for (int i = 0; i < boards; i++)
                {
                    List<KBar> bars = market[i];
                    // Simple returns over 1, 5 and 20 bars; a base close that is not positive
                    // yields 0.
                    r1[i] = bars[t - 1].Close > 0 ? bars[t].Close / bars[t - 1].Close - 1 : 0;
                    s5[i] = bars[t - 5].Close > 0 ? bars[t].Close / bars[t - 5].Close - 1 : 0;
                    t20[i] = bars[t - 20].Close > 0 ? bars[t].Close / bars[t - 20].Close - 1 : 0;
                }
                // The composite score is a weighted sum of cross-board ranks, with weights 0.15,
                // 0.45 and 0.40 that total 1.
                double[] score = new double[boards];
                Rank(r1, score, 0.15);   // 近 1 日强度
                Rank(s5, score, 0.45);   // 近 5 日强度
                Rank(t20, score, 0.40);  // 近 20 日趋势

                int pick = 0;
                // The strict comparison keeps the lowest index when scores tie.
                for (int i = 1; i < boards; i++) if (score[i] > score[pick]) pick = i;
                if (picked.ContainsKey(pick)) picked[pick] = picked[pick] + 1; else picked[pick] = 1;

                // —— 当天收盘买入
                for (int k = 0; k < holds.Length; k++)
                {
                    int h = holds[k];
                    if (t + h >= minLen) continue;
                    List<KBar> bars = market[pick];
                    if (bars[t].Close > 0)
                        stratRet[h].Add((bars[t + h].Close / bars[t].Close - 1) * 100);

                    // 同期基准 = 所有板块的平均涨幅（等权）
                    double sum = 0;
                    for (int i = 0; i < boards; i++)
                        if (market[i][t].Close > 0) sum += (market[i][t + h].Close / market[i][t].Close - 1) * 100;
                    benchRet[h].Add(sum / boards);
                }
            }

            // Example: returns of +1.2, -0.4 and +0.5 give Count 3, Win 2 and Avg 0.433; a return
            // of exactly 0 is not a win.
            for (int k = 0; k < holds.Length; k++)
            {
                int h = holds[k];
                List<double> sr = stratRet[h];
                // A hold with no samples gets no row. This prevents dividing by zero below.
                if (sr.Count == 0) continue;
                Line ln = new Line();
                ln.Hold = h + " 天";
                ln.Count = sr.Count;
                double sum = 0;
                for (int i = 0; i < sr.Count; i++) { if (sr[i] > 0) ln.Win++; sum += sr[i]; }
                ln.Avg = sum / sr.Count;
                List<double> br = benchRet[h];
                double bsum = 0;
                for (int i = 0; i < br.Count; i++) bsum += br[i];
                // Bench is 0 when there are no benchmark samples, and Fill shows that as a dash.
                ln.Bench = br.Count == 0 ? 0 : bsum / br.Count;
                _lines.Add(ln);
            }

            // 命中分布：看看是不是总被同一个板块"蹭热度"命中
            List<KeyValuePair<int, int>> pairs = new List<KeyValuePair<int, int>>(picked);
            pairs.Sort(new Comparison<KeyValuePair<int, int>>(delegate(KeyValuePair<int, int> a, KeyValuePair<int, int> b)
            { return b.Value.CompareTo(a.Value); }));
            StringBuilder sb = new StringBuilder();
            // endIdx - start is the number of signal days evaluated.
            sb.Append("板块轮动：回测 ").Append(endIdx - start).Append(" 个交易日，参与板块 ").Append(boards).Append(" 个。\r\n");
            sb.Append("历史强度是用【板块 ETF 的日线】反推的 —— 腾讯板块接口只给当天，没有历史。\r\n");
            sb.Append("被选为「最强」的次数：");
            int shown = 0;
            // i and shown advance together, so at most ten boards are listed.
            for (int i = 0; i < pairs.Count && shown < 10; i++, shown++)
                sb.Append(names[pairs[i].Key]).Append(" ").Append(pairs[i].Value).Append("  ");
            sb.Append("\r\n");
            _extra.Add(sb.ToString());
        }

        // 对数组做百分位排名（1 最好）再按权重累加，给 score 用
        private static void Rank(double[] v, double[] score, double w)
        {
            // Sorts the indices by value, highest first, then adds w * (1 - position/n): the best
            // gets w and the worst w/n. Example with n=4 and w=0.45: positions 0 to 3 add 0.45,
            // 0.3375, 0.225 and 0.1125. Array.Sort is not stable, so tied values receive an
            // arbitrary order among themselves.
            int n = v.Length;
            int[] idx = new int[n];
            for (int i = 0; i < n; i++) idx[i] = i;
            Array.Sort(idx, new Comparison<int>(delegate(int a, int b) { return v[b].CompareTo(v[a]); }));
            for (int i = 0; i < n; i++) score[idx[i]] += w * (1 - (double)i / n);
        }

        // ----------------------------------------------------------- 游资
        private void RunYouzi()
        {
            // 收集近 40 个自然日里的工作日，最多 20 天
            List<string> days = new List<string>();
            DateTime today = DateTime.Today;
            // Only weekends are skipped. Holidays stay in the list, and YouziPicks returns nothing
            // for them, so they fall out later and do not count toward usedDays.
            for (int i = 0; i < 40 && days.Count < 20; i++)
            {
                DateTime d = today.AddDays(-i);
                if (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday) continue;
                days.Add(d.ToString("yyyy-MM-dd"));
            }
            // Holding periods in trading days, counted from the first close after the list day.
            int[] holds = new[] { 1, 3, 5 };

            Dictionary<int, List<double>> stratRet = new Dictionary<int, List<double>>();
            Dictionary<int, List<double>> benchRet = new Dictionary<int, List<double>>();
            foreach (int h in holds) { stratRet[h] = new List<double>(); benchRet[h] = new List<double>(); }

            Info("正在拉基准指数 ...");
            // Fetched once. If it is null, no benchmark samples are added, so Bench stays 0.
            List<KBar> bench = GetBars("sh000852");   // 中证1000 当基准（游资票以小盘为主）
            // 每只股票的 K 线只拉一次，缓存起来
            Dictionary<string, List<KBar>> kcache = new Dictionary<string, List<KBar>>();

            // usedDays counts the days whose list was non-empty; picks counts the stock-days that
            // had the list day plus at least one later bar.
            int usedDays = 0, picks = 0;
            for (int d = 0; d < days.Count; d++)
            {
                string day = days[d];
                Info("正在算 " + day + " 的游资跟买 ... (" + (d + 1) + "/" + days.Count + ")");
                List<string[]> list = YouziPicks(days[d], 10);   // TopN=10
                if (list == null || list.Count == 0) continue;
                usedDays++;
                // -1 when the benchmark lacks the day, which suppresses the benchmark samples for
                // that day.
                int benchIdx = bench == null ? -1 : FindDay(bench, day);
                for (int k = 0; k < list.Count; k++)
                {
                    string pure = list[k][0];
                    string code = ToTx(pure);
                    if (code.Length == 0) continue;
                    List<KBar> bars;
                    // The cache is keyed by the six-digit code. A failed fetch stores null, so
                    // that code is not fetched again on later days.
                    if (!kcache.TryGetValue(pure, out bars))
                    {
                        bars = GetBars(code);
                        kcache[pure] = bars;
                        // The pause happens only when a request was actually made.
                        Thread.Sleep(60);
                    }
                    // Series with fewer than 12 bars are treated as unusable.
                    if (bars == null || bars.Count < 12) continue;
                    int idx = FindDay(bars, day);
                    // Requires the list day and at least one following bar, because entry is one
                    // bar later.
                    if (idx < 0 || idx + 1 >= bars.Count) continue;
                    picks++;
                    for (int h = 0; h < holds.Length; h++)
                    {
                        int n = holds[h];
                        int e = idx + 1;                 // 榜单出来后的第一个收盘
                        // Example: with idx 300 and n 3, the trade buys at bar 301 and sells at
                        // bar 304, which must exist.
                        if (e + n < bars.Count && bars[e].Close > 0)
                            stratRet[n].Add((bars[e + n].Close / bars[e].Close - 1) * 100);
                        int be = benchIdx + 1;
                        // One benchmark sample is added per stock and hold, independent of the
                        // strategy sample. Each benchmark day is therefore weighted by how many
                        // picks reached this point on that day.
                        if (benchIdx >= 0 && be + n < bench.Count && bench[be].Close > 0)
                            benchRet[n].Add((bench[be + n].Close / bench[be].Close - 1) * 100);
                    }
                }
            }
            // If no day produced a list, the run ends without adding any lines.
            if (usedDays == 0)
            {
                Info("最近这些天都没有游资数据 —— 这个接口只保留近期，无法回测");
                return;
            }

            // Aggregation matches the board strategy: a win needs a return above 0, and Bench is 0
            // when there are no samples.
            for (int k = 0; k < holds.Length; k++)
            {
                int h = holds[k];
                List<double> sr = stratRet[h];
                if (sr.Count == 0) continue;
                Line ln = new Line();
                ln.Hold = "第2天起 " + h + " 天";       // 从"看到榜单的下一个收盘"算起
                ln.Count = sr.Count;
                double sum = 0;
                for (int i = 0; i < sr.Count; i++) { if (sr[i] > 0) ln.Win++; sum += sr[i]; }
                ln.Avg = sum / sr.Count;
                List<double> br = benchRet[h];
                double bsum = 0;
                for (int i = 0; i < br.Count; i++) bsum += br[i];
                ln.Bench = br.Count == 0 ? 0 : bsum / br.Count;
                _lines.Add(ln);
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("游资跟买：用了 ").Append(usedDays).Append(" 个交易日的游资榜，每天取净买入前 10 只，")
              .Append("共 ").Append(picks).Append(" 个样本。\r\n");
            sb.Append("⚠\uFE0F 游资数据接口只保留最近一段时间，样本偏少 —— 只能当参考，不能当结论。\r\n");
            sb.Append("基准列 = 中证1000 的同期涨跌（游资票以小盘为主，拿它对最公平）。\r\n");
            _extra.Add(sb.ToString());
        }

        // 某一天游资净买入最多的 Top N
        private List<string[]> YouziPicks(string day, int topN)
        {
            // Returns up to topN [code, name] pairs for stocks whose summed net buying is
            // positive, largest first. It returns null when the date will not parse, the feed has
            // no records, or anything throws.
            try
            {
                DateTime d;
                if (!DateTime.TryParse(day, out d)) return null;
                string src, err;
                List<YouziFeed.Rec> list = YouziFeed.Fetch(d, out src, out err, false);
                if (list == null || list.Count == 0) return null;
                Dictionary<string, string> nameOf = new Dictionary<string, string>();
                Dictionary<string, double> net = new Dictionary<string, double>();
                for (int i = 0; i < list.Count; i++)
                {
                    YouziFeed.Rec r = list[i];
                    // Prefers Pure and falls back to Code; only 6-character codes are kept.
                    string pure = string.IsNullOrEmpty(r.Pure) ? r.Code : r.Pure;
                    if (pure.Length != 6) continue;
                    // Keeps the name from the first record seen for each code.
                    if (!nameOf.ContainsKey(pure)) { nameOf[pure] = r.Name; net[pure] = 0; }
                    net[pure] += r.Net;                  // 同一只票跨多个席位，累加
                }
                List<string> order = new List<string>();
                foreach (KeyValuePair<string, string> kv in nameOf)
                    if (net[kv.Key] > 0) order.Add(kv.Key);
                order.Sort(new Comparison<string>(delegate(string a, string b) { return net[b].CompareTo(net[a]); }));
                // Trims the list to the topN largest.
                if (order.Count > topN) order.RemoveRange(topN, order.Count - topN);
                List<string[]> res = new List<string[]>();
                for (int i = 0; i < order.Count; i++)
                    res.Add(new string[] { order[i], nameOf[order[i]] });
                return res;
            }
            catch { return null; }
        }

        // 6 位代码 → 带市场前缀（腾讯 K 线要 sh/sz/bj 前缀）
        private static string ToTx(string pure)
        {
            // Input that is not 6 characters yields an empty string, which callers skip. The
            // prefix follows the first digit: 6 or 9 gives sh; 0, 2 or 3 gives sz; 4 or 8 gives
            // bj; any other digit defaults to sz.
            if (pure == null || pure.Length != 6) return "";
            char h = pure[0];
            if (h == '6' || h == '9') return "sh" + pure;
            if (h == '0' || h == '3' || h == '2') return "sz" + pure;
            if (h == '4' || h == '8') return "bj" + pure;
            return "sz" + pure;
        }

        private static int FindDay(List<KBar> bars, string day)
        {
            // Linear scan for an exact match on the date string; returns the first matching index,
            // or -1.
            for (int i = 0; i < bars.Count; i++) if (bars[i].Day == day) return i;
            return -1;
        }

        // ------------------------------------------------------------ 出结果
        private void Fill()
        {
            // Runs on the UI thread only after the worker has finished writing _lines and _extra.
            Color red = Color.FromArgb(200, 30, 30), green = Color.FromArgb(0, 130, 60);
            _lv.BeginUpdate();
            try
            {
                _lv.Items.Clear();
                // Returning here still runs the finally block, but leaves the note box empty.
                if (_lines.Count == 0) { Info("没算出结果（接口取不到数据，或样本为 0）"); return; }
                for (int i = 0; i < _lines.Count; i++)
                {
                    Line ln = _lines[i];
                    ListViewItem li = new ListViewItem(ln.Hold);
                    li.SubItems.Add(ln.Count.ToString());
                    li.SubItems.Add(ln.WinPct.ToString("F1") + "%");
                    li.SubItems.Add((ln.Avg >= 0 ? "+" : "") + ln.Avg.ToString("F2") + "%");
                    // A Bench of exactly 0 counts as no benchmark, and both the benchmark and
                    // excess columns show a dash.
                    li.SubItems.Add(ln.Bench == 0 ? "—" : ln.Bench.ToString("F2") + "%");
                    li.SubItems.Add(ln.Bench == 0 ? "—" : (ln.Excess >= 0 ? "+" : "") + ln.Excess.ToString("F2") + "%");
                    li.SubItems.Add(Judge(ln));
                    // Without this, the per-cell font and colours below would be ignored.
                    li.UseItemStyleForSubItems = false;
                    li.SubItems[2].Font = _fBold;
                    // Win rate shows red at 55 or above, green at 45 or below, and grey in
                    // between; excess is coloured only beyond ±0.3 points.
                    li.SubItems[2].ForeColor = ln.WinPct >= 55 ? red : (ln.WinPct <= 45 ? green : Color.DimGray);
                    li.SubItems[3].ForeColor = ln.Avg > 0 ? red : green;
                    li.SubItems[5].ForeColor = ln.Excess > 0.3 ? red : (ln.Excess < -0.3 ? green : Color.DimGray);
                    _lv.Items.Add(li);
                }
            }
            finally { _lv.EndUpdate(); ListSort.Reapply(_lv); }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < _extra.Count; i++) sb.Append(_extra[i]);
            sb.Append("\r\n");
            sb.Append("⚠\uFE0F 成本没算：ETF 买卖一次约 0.05~0.1%，股票还要加印花税和滑点。\r\n");
            sb.Append("   1~3 天的持有期里，这点成本就足以把「超额」吃光 —— 所以那列超额要打折看。\r\n");
            sb.Append("⚠\uFE0F 胜率单独看没有意义：胜率 60% 配 1:1 盈亏比照样亏钱，要连平均收益一起看。\r\n");
            sb.Append("⚠\uFE0F 历史表现不代表未来。本页只做统计复盘，不构成任何买卖建议。\r\n");
            _txtNote.Text = sb.ToString();
            Info("回测完成   " + DateTime.Now.ToString("HH:mm:ss"));
        }

        /// <summary>
        /// Tests run in order and the first match wins. Example: WinPct 53 with Excess 0.5 fails
        /// the first test because 53 is below 55, so it gets the second message even though the
        /// excess is high.
        /// </summary>
        private static string Judge(Line ln)
        {
            if (ln.WinPct >= 55 && ln.Excess > 0.3) return "胜率和超额都占优（留意样本量）";
            if (ln.WinPct >= 52) return "胜率略高，但要看超额够不够付成本";
            if (ln.Excess > 0.3) return "胜率一般，但相对抗跌/抗涨";
            if (ln.WinPct <= 45) return "胜率偏低 —— 跟这个榜是逆风";
            return "跟抛硬币差不多，扣掉成本基本不剩";
        }
    }
}
