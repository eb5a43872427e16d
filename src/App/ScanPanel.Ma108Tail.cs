/*
 * Adds the 5+108 tail-session screen to the scan panel, plus helpers for ranking the pick tables,
 * auto-run timing, mobile export, data freshness, unlocking and fund/volume text. A tail run first
 * saves the current list state. It then starts a background coordinator thread that calls
 * Ma108TailScan.Scan, and hands the result back through MaTailUi, which fills _maTailRows and
 * _ma108All before the columns are reconfigured and the list is refilled. _ma108Busy blocks a
 * second tail run, and the plain scan button stays disabled while it is set. Each run gets its own
 * Stop object for cancellation. Ranking uses _pickSortMode to reorder live Pick lists or review
 * string rows, with thin turnover first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    public partial class ScanPanel : UserControl
    {
        // ---- 5+108精选：尾盘筛选控件 ----
        private void BuildMa108TailControls(FlowLayoutPanel top) {
            // Breaks the flow after the recommendation checkbox so the tail controls start on a
            // new row of the top panel.
            top.SetFlowBreak(_chkMa108Rec, true);
            _btnMaTail = new Button { Text = "14:50尾盘筛选", AutoSize = true, Height = 28 };
            // The normal button passes force=false to RunMa108Tail, while the refetch button below
            // passes force=true, which goes straight through to Ma108TailScan.Scan.
            _btnMaTail.Click += delegate { RunMa108Tail(false); }; top.Controls.Add(_btnMaTail);
            _btnMaTailForce = new Button { Text = "尾盘重新取数", AutoSize = true, Height = 28 };
            _btnMaTailForce.Click += delegate { RunMa108Tail(true); }; top.Controls.Add(_btnMaTailForce);
            _btnMaTailStop = new Button { Text = "停止尾盘扫描", AutoSize = true, Height = 28, Enabled = false };
            // Only raises the flag on the Stop instance of the current run; the worker thread
            // holds the same instance, captured at the start of the run.
            _btnMaTailStop.Click += delegate { if (_maTailStop != null) _maTailStop.Requested = true; PostMa108("正在停止尾盘扫描；部分结果不保存快照。"); };
            top.Controls.Add(_btnMaTailStop);
            _chkMaTailOnly = new CheckBox { Text = "只看尾盘通过", AutoSize = true, Checked = true, Margin = new Padding(6, 7, 6, 3) };
            // Outside tail mode the checkbox has no effect; when a result arrives, _ma108All
            // itself is filtered by this checkbox.
            _chkMaTailOnly.CheckedChanged += delegate { if (_maTailMode) RefillMa108(); };
            top.Controls.Add(_chkMaTailOnly);
            // The options file sits next to the config file when a config path is set, otherwise
            // in AppConfig.BaseDir().
            _maTailOptionsPath = System.IO.Path.Combine(string.IsNullOrEmpty(_cfg.ConfigPath) ? AppConfig.BaseDir() : System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_cfg.ConfigPath)), "ma108_tail_options.xml");
            // A missing or unreadable options file is only logged, and auto mode then starts
            // unchecked.
            bool auto = false; try { auto = Ma108TailScan.Read<Ma108TailScan.Options>(_maTailOptionsPath).Auto; } catch (Exception ex) { ErrLog.Note("Ma108Tail.Options", ex); }
            _chkMaTailAuto = new CheckBox { Text = "14:50自动筛选", AutoSize = true, Checked = auto, Margin = new Padding(6, 7, 6, 3) };
            _chkMaTailAuto.CheckedChanged += delegate {
                // Each toggle rewrites the options file with just the Auto flag; a save failure is
                // reported in the 5+108 status line, not thrown.
                try { Ma108TailScan.Save(_maTailOptionsPath, new Ma108TailScan.Options { Auto = _chkMaTailAuto.Checked }); }
                catch (Exception ex) { PostMa108("自动筛选设置保存失败：" + ex.Message); }
            };
            top.Controls.Add(_chkMaTailAuto);
            Button btnRule = new Button { Text = "尾盘规则/异常", AutoSize = true, Height = 28 };
            btnRule.Click += delegate {
                // The text is built on every click, so the error section always reflects the
                // latest _maTailResult; it shows "暂无" when there is no result or no errors.
                string text = "沿用5日均线上穿108日均线、金叉后收盘一直不破108线的原结构；金叉距今按当前设置。\r\n" +
                    "尾盘再同时要求：价格不低于当日开盘、较昨收上涨并站上5日线；累计量达到此前5日均量；价格位于当日高低点中位以上；未封涨停/跌停且有有效成交。\r\n" +
                    "14:50前只作预览；之后固定用截至14:50的46根5分钟K线重建当日日线。盘后显示回放，不用收盘价倒算。参考价为截止时刻价格，不是假定成交。\r\n" +
                    "直接上攻、回踩不破和推荐档仍是显示过滤。默认只看尾盘通过；取消可查看未通过原因。\r\n" +
                    "原推荐档回测采用其他买入时点，不能代表本尾盘筛选的收益或次日红盘率。\r\n\r\n本轮异常：\r\n" +
                    (_maTailResult == null || _maTailResult.Errors.Count == 0 ? "暂无" : string.Join("\r\n", _maTailResult.Errors.ToArray()));
                // The dialog is modal over this panel and is disposed by the using block when it
                // closes.
                using (Form f = new Form { Text = "5+108精选 · 尾盘筛选", Size = new Size(760, 560), StartPosition = FormStartPosition.CenterParent })
                { f.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Text = text, Font = Font, BackColor = Color.White }); f.ShowDialog(this); }
            };
            top.Controls.Add(btnRule); top.SetFlowBreak(btnRule, true);
            // 每15秒检查一次；内部再限制到 14:50-14:59 且每天只触发一次
            _maTailTimer = new System.Windows.Forms.Timer { Interval = 15000 };
            // A WinForms timer raises Tick on the UI thread, so Ma108TailAutoTick can touch
            // controls without marshalling.
            _maTailTimer.Tick += delegate { Ma108TailAutoTick(DateTime.Now); }; _maTailTimer.Start();
        }
        internal void Ma108TailAutoTick(DateTime now) {
            // _maTailAutoDay is passed in so CanAuto can refuse a second trigger on the same day.
            if (_chkMaTailAuto == null || !ChanSelectPanel.CanAuto(now, Unlocked, _chkMaTailAuto.Checked, _ma108Busy, _maTailAutoDay)) return;
            // The day is stamped before the run starts, so a run that fails or is stopped is not
            // retried by the timer that day.
            _maTailAutoDay = now.ToString("yyyyMMdd"); RunMa108Tail(false);
        }
        private void SetMa108TailBusy(bool busy, bool tail) {
            if (_btnMaTail == null) return;
            // Chained assignment: both tail buttons and the day-count input share the same enabled
            // state.
            _btnMaTail.Enabled = _btnMaTailForce.Enabled = _nMa108Days.Enabled = !busy;
            // Stop is enabled only while busy with a tail run; callers pass tail=false when
            // clearing, which also disables it.
            _btnMaTailStop.Enabled = busy && tail;
        }
        /// <summary>
        /// BeginInvoke throws InvalidOperationException if the handle is destroyed between the
        /// check and the call; that case is swallowed so late callbacks from the worker are
        /// dropped.
        /// </summary>
        private void MaTailUi(Action action) { try { if (!IsDisposed && IsHandleCreated) BeginInvoke(action); } catch (InvalidOperationException) { } }
        // 全市场 14:50 尾盘筛选：先运行原 5+108 扫描，再只重估命中标的的尾盘条件
        internal void RunMa108Tail(bool force) {
            // Locked users get a message, and no busy state is set.
            if (!Unlocked) { PostMa108("请先解锁【全功能版功能】后再做尾盘筛选。"); return; }
            if (_ma108Busy) return;
            // The old hits, result, rows and mode are captured here so the failure path can put
            // the panel back the way it was.
            int days = (int)_nMa108Days.Value; List<Ma108Scan.Hit> oldHits = _ma108All; Ma108TailScan.Result oldResult = _maTailResult;
            Dictionary<string, Ma108TailScan.Row> oldRows = _maTailRows; bool oldMode = _maTailMode;
            // _ma108Busy is set on the UI thread before the thread starts, so a double click
            // cannot start two coordinators.
            _ma108Busy = true; _btnMa108Scan.Enabled = false; SetMa108TailBusy(true, true);
            // The local copy lets the closure keep this run's Stop even if a later run replaces
            // _maTailStop.
            _maTailStop = new ChanSelectScan.Stop(); ChanSelectScan.Stop stop = _maTailStop;
            _maTailMode = true; _maTailResult = null; _maTailRows = new Dictionary<string, Ma108TailScan.Row>();
            // Clearing and refilling shows an empty table while the scan runs.
            _ma108All = new List<Ma108Scan.Hit>(); RefillMa108();
            PostMa108("后台按截止时刻筛选5+108尾盘候选；首次全市场扫描需等待，命中会陆续显示。");
            new System.Threading.Thread(delegate() {
            // If Scan throws, the catch restores the saved hits, result and rows. Tail mode is
            // switched off only if it was off before the run. The finally block always clears the
            // busy flags on the UI thread.
            try {
                // Progress strings go through PostMa108, and the processor count is passed as the
                // last argument.
                Ma108TailScan.Result result = Ma108TailScan.Scan(days, delegate(string s) { PostMa108(s); }, stop, force, Environment.ProcessorCount);
                MaTailUi(delegate {
                    // This runs on the UI thread, so the shared dictionaries and lists are
                    // replaced only there.
                    _maTailResult = result; _maTailRows.Clear(); _ma108All.Clear();
                    foreach (Ma108TailScan.Row row in result.Rows) {
                        // Every structural hit is stored in _maTailRows, eligible or not, so
                        // AddMa108TailCells can find a row for any hit shown. A positive PrevClose
                        // overwrites the hit's ClosePrice.
                        if (row.PrevClose > 0) row.Hit.ClosePrice = row.PrevClose; _maTailRows[row.Hit.Code] = row;
                        // With "只看尾盘通过" checked, ineligible rows stay out of _ma108All; history
                        // lines are written only for eligible rows.
                        if (_chkMaTailOnly.Checked && !row.Eligible) continue; _ma108All.Add(row.Hit);
                        if (row.Eligible) AppendMa108HistoryLine(row);
                    }
                    // Columns must be configured before the refill so the extra cells added per
                    // item line up with the added headers.
                    ConfigureMa108TailColumns(); RefillMa108();
                    ApplyMa108Status(Ma108TailStatus(_lvMa108.Items.Count));
                    if (result.Cancelled) PostMa108("尾盘扫描已停止。"); else PostMa108(result.Cached ? "读取尾盘快照。" : ("尾盘完成，结构命中 " + result.Rows.Count + "，尾盘候选 " + _ma108All.Count + "。"));
                });
            } catch (Exception ex) { ErrLog.Note("Ma108Tail.Run", ex); MaTailUi(delegate { if (!oldMode) _maTailMode = false; ConfigureMa108TailColumns(); _ma108All = oldHits ?? new List<Ma108Scan.Hit>(); _maTailResult = oldResult; _maTailRows = oldRows; RefillMa108(); PostMa108("尾盘扫描失败：" + ex.Message); }); }
            finally { MaTailUi(delegate { _ma108Busy = false; _btnMa108Scan.Enabled = true; SetMa108TailBusy(false, false); }); }
            }) { IsBackground = true, Name = "Ma108TailCoordinator" }.Start();
        }
        /// <summary>
        /// Column 3 is relabelled as the cutoff reference price in tail mode and restored to the
        /// current price otherwise.
        /// </summary>
        private void ConfigureMa108TailColumns() {
            _lvMa108.Columns[3].Text = _maTailMode ? "截止参考价" : "现价";
            _lvMa108.Columns[3].Width = _maTailMode ? 92 : 64;
            // The Count == 16 check makes this idempotent: the five tail columns are added only
            // once, at indices 16 to 20.
            if (_maTailMode && _lvMa108.Columns.Count == 16) {
                _lvMa108.Columns.Add("尾盘判断", 118); _lvMa108.Columns.Add("数据截止", 108); _lvMa108.Columns.Add("当日量/5日均量", 115);
                _lvMa108.Columns.Add("尾盘筛选说明", 360); _lvMa108.Columns.Add("本机扫描时间", 140);
                // The first four tail columns are shown right after column 3; the scan-time column
                // keeps its display slot at the end.
                _lvMa108.Columns[16].DisplayIndex = 4; _lvMa108.Columns[17].DisplayIndex = 5; _lvMa108.Columns[18].DisplayIndex = 6; _lvMa108.Columns[19].DisplayIndex = 7;
                _lvMa108.ShowItemToolTips = true;
            }
            // Leaving tail mode drops every column past the first 16, which undoes the additions
            // above.
            if (!_maTailMode) { while (_lvMa108.Columns.Count > 16) _lvMa108.Columns.RemoveAt(_lvMa108.Columns.Count - 1); }
        }
        private void AddMa108TailCells(ListViewItem item, Ma108Scan.Hit hit) {
            // Does nothing outside tail mode or for a hit with no tail row, so such items keep
            // only their base cells.
            if (!_maTailMode) return; Ma108TailScan.Row row; if (!_maTailRows.TryGetValue(hit.Code, out row)) return;
            item.SubItems[3].Text = row.Reference.ToString("F2");
            // Example: a cutoff earlier than TailHour:TailMinute is a preview. Otherwise, a scan
            // at or after 15:00 on the cutoff date is a replay (cutoff 14:50, scanned 15:30), and
            // an earlier scan is a candidate (scanned 14:52).
            bool preview = row.Cutoff.TimeOfDay < new TimeSpan(TailHour, TailMinute, 0);
            string basis = preview ? "盘中预览" : (row.ScannedAt >= row.Cutoff.Date.AddHours(15) ? "尾盘回放" : "尾盘候选");
            // Five cells are appended in the same order as the headers added in
            // ConfigureMa108TailColumns. A failed row shows only "未通过", without the basis.
            item.SubItems.Add(row.Eligible ? basis + "·通过" : "未通过"); item.SubItems.Add(row.Cutoff.ToString("MM-dd HH:mm"));
            item.SubItems.Add(row.VolumeRatio.ToString("F2") + "倍"); item.SubItems.Add(row.Reason); item.SubItems.Add(row.ScannedAt.ToString("MM-dd HH:mm:ss"));
            item.ToolTipText = row.Reason + "\r\n" + basis + "；参考价不是实际成交。原推荐档回测不代表尾盘筛选收益。";
        }
        private string Ma108TailStatus(int visible) {
            // A null result means the run is still in progress, so the count comes from rows
            // received so far.
            if (_maTailResult == null) return "5+108尾盘扫描进行中：结构命中 " + _maTailRows.Count + "只，当前显示 " + visible + "只。";
            // Uses the same preview/replay/candidate split as the cells, but based on the result's
            // SavedAt and Day instead of each row's ScannedAt.
            Ma108TailScan.Result r = _maTailResult; string basis = r.Cutoff.TimeOfDay < new TimeSpan(TailHour, TailMinute, 0) ? "盘中预览" : (r.SavedAt >= r.Day.AddHours(15) ? "尾盘回放" : "14:50尾盘候选");
            return (r.Cancelled ? "已停止，部分结果未保存。" : (r.Cached ? "已读取同一尾盘快照。" : "完成。")) + basis + "；数据截止 " + r.Cutoff.ToString("MM-dd HH:mm") + "；已检查 " + r.Checked + "/" + r.Pool + "；结构命中 " + r.Rows.Count + "；尾盘通过 " + r.Rows.Count(delegate(Ma108TailScan.Row x) { return x.Eligible; }) + "；当前显示 " + visible + "；缺数据 " + r.Missing + "；用时 " + r.Seconds.ToString("F1") + "秒。取消‘只看尾盘通过’可看原因；走法/推荐勾选继续生效。" + (r.Cached ? "快照有效10分钟，可点‘尾盘重新取数’重查。" : "") + "参考价不代表实际成交，旧推荐档回测不代表尾盘收益。";
        }
        // 薄流动性判定 (换手率 < 5%)
        public static bool IsThin(double turnoverPct) { return turnoverPct > 0 && turnoverPct < 5; }

        // 从一行的最后一格 (detail) 里解析换手率 (%), 例如 "换手6.93% ..."。
        // 解析不上返回 0 (=未知, 视为非薄流动性)
        private static double TurnoverOfRow(string[] row) {
            // A null or empty row, a missing "换手" marker or no digits after it all yield 0, which
            // IsThin treats as not thin.
            if (row == null) return 0;
            int idx = row.Length - 1; if (idx < 0) return 0;
            string det = row[idx]; if (string.IsNullOrEmpty(det)) return 0;
            int p = det.IndexOf("换手"); if (p < 0) return 0;
            // Skips the two-character marker and any non-digits after it. Example: "换手6.93% 量比1.2"
            // reads "6.93" and returns 6.93.
            int i = p + 2;
            while (i < det.Length && !char.IsDigit(det[i])) i++;
            int s = i;
            while (i < det.Length && (char.IsDigit(det[i]) || det[i] == '.')) i++;
            if (i <= s) return 0;
            // A malformed run such as "1.2.3" makes TryParse fail and set v to 0.
            double v = 0; double.TryParse(det.Substring(s, i - s), out v);
            return v;
        }

        // 按当前排序方式把候选列表重排。0 默认(原序); 1 换手率: 薄流动性在前按换手率, 其余按综合分; 2 仅放量: 只留换手率<5%, 再按换手率
        // 重排时返回新 List 不改原参数 (原参数还保留给外部消费, 改原列表会串扰)
        private List<Pick> RankPicks(List<Pick> src) {
            if (src == null) return null;
            // Mode 0 returns the argument itself, not a copy.
            if (_pickSortMode == 0) return src;
            List<Pick> rs = new List<Pick>();
            for (int i = 0; i < src.Count; i++) {
                Pick p = src[i];
                // In mode 2 every kept pick is thin, so the sort below falls through to ascending
                // turnover, then score.
                if (_pickSortMode == 2 && !IsThin(p.TurnoverRate)) continue;  // 仅放量: 只留换手率<5%
                rs.Add(p);
            }
            rs.Sort(delegate(Pick pa, Pick pb) {
                bool ta = IsThin(pa.TurnoverRate), tb = IsThin(pb.TurnoverRate);
                // Example: A thin at 3.2%, B thin at 4.1%, C at 8% → A, B, C; C is not thin and so
                // comes after both.
                if (ta != tb) return ta ? -1 : 1; // 薄流动性始终在前
                if (ta && tb) {
                    // Turnovers within 0.001 count as equal and fall through to the score
                    // comparison.
                    if (Math.Abs(pa.TurnoverRate - pb.TurnoverRate) > 0.001) return pa.TurnoverRate.CompareTo(pb.TurnoverRate);
                    // 同换手走综合分降序兜底
                }
                // 综合分降序 (ScoreRaw 比 Score 更精细)
                double aScore = pa.ScoreRaw > 0 ? pa.ScoreRaw : pa.Score;
                double bScore = pb.ScoreRaw > 0 ? pb.ScoreRaw : pb.Score;
                // Reversed operands give descending order. List.Sort is not stable, so picks with
                // equal keys may change places.
                return bScore.CompareTo(aScore);
            });
            return rs;
        }

        // 重排两张连板池表。实时行从缓存重建；复盘行用当前详情文本重排
        private void RerankPickTables() {
            try {
                // In review mode only the saved review rows are reranked, and the return keeps the
                // live fill from overwriting them.
                if (_reviewing) {
                    // If both review lists are null, nothing is redrawn.
                    if (_lastRev12 != null || _lastRev23 != null) {
                        Color dim = Color.FromArgb(0x46, 0x50, 0x78);
                        FillRows(_lv12, RankHistRows(_lastRev12), dim, true);
                        FillRows(_lv23, RankHistRows(_lastRev23), dim, true);
                    }
                    return;
                }
                // Live tables are rebuilt from the cached pick lists through FillLianban.
                FillLianban(_lv12, _lastP12);
                FillLianban(_lv23, _lastP23);
            } catch (Exception ex) { ErrLog.Note("ScanPanel.RerankPickTables", ex); }
        }

        // 复盘行的排序: 换手率取自末格的 "换手%", 再按 row[2] 里首个数字降序; 仅放量模式只留换手率<5%
        private List<string[]> RankHistRows(List<string[]> rows) {
            if (rows == null) return null;
            // As with RankPicks, mode 0 returns the same list instance.
            if (_pickSortMode == 0) return rows;
            List<string[]> rs = new List<string[]>();
            for (int i = 0; i < rows.Count; i++) {
                string[] r = rows[i];
                if (_pickSortMode == 2 && !IsThin(TurnoverOfRow(r))) continue;  // 仅放量: 只留换手率<5%
                rs.Add(r);
            }
            rs.Sort(delegate(string[] ra, string[] rb) {
                // 薄流动前置, 同为薄流动按换手率升序
                double aT = TurnoverOfRow(ra), bT = TurnoverOfRow(rb);
                bool ta = IsThin(aT), tb = IsThin(bT);
                if (ta != tb) return ta ? -1 : 1;
                if (ta && tb) {
                    if (Math.Abs(aT - bT) > 0.001) return aT.CompareTo(bT);
                }
                // 其余按 row[2] 里首个数字降序
                double aScore = ra.Length > 2 ? FirstNumOf(ra[2]) : 0;
                double bScore = rb.Length > 2 ? FirstNumOf(rb[2]) : 0;
                return bScore.CompareTo(aScore);
            });
            return rs;
        }
        // 从字符串首次出现的数字段落 parse 一个 double (用于复盘日期表的综合分近似)。失败返回 0
        private static double FirstNumOf(string s) {
            if (string.IsNullOrEmpty(s)) return 0;
            // A leading '-' is kept as a sign. Example: "综合-3.5分" gives -3.5 and "评分82.5" gives
            // 82.5.
            int i = 0; while (i < s.Length && !char.IsDigit(s[i]) && s[i] != '-') i++;
            int st = i;
            if (i < s.Length && s[i] == '-') i++;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
            // The scan stops at the first '-' even without a digit after it, so "A-B 7" parses
            // "-", fails TryParse and returns 0, not 7.
            if (i <= st) return 0;
            double v = 0; double.TryParse(s.Substring(st, i - st), out v);
            return v;
        }

        // ---- 缠论提醒 UI ----
        private static string NowHHmm() { return DateTime.Now.ToString("HH:mm"); }

        /// <summary>
        /// The sink is forwarded only if _chanSelect already exists; a value set before that is not
        /// kept.
        /// </summary>
        public Action<string,string> ChanSelectPushSink { set { if (_chanSelect != null) _chanSelect.PushSink = value; } }
        internal static bool ShouldAutoTail(int secOfDay, bool enabled, bool alreadyRanToday) {
            // 14×3600+50×60 = 53400 seconds.
            const int TailSec = 14 * 3600 + 50 * 60;     // 14:50 触发
            if (!enabled) return false;
            if (alreadyRanToday) return false;
            // The window is inclusive at both ends: 53400 itself passes, and so does DayEndSec.
            if (secOfDay < TailSec) return false;
            if (secOfDay > DayEndSec) return false;
            return true;
        }
        internal static bool ShouldAutoSummary(int secOfDay, bool enabled, bool alreadyRanToday) {
            // 15×3600+5×60 = 54300 seconds, checked the same way as the tail trigger.
            const int SummarySec = 15 * 3600 + 5 * 60;   // 15:05 触发盘后汇总
            if (!enabled) return false;
            if (alreadyRanToday) return false;
            if (secOfDay < SummarySec) return false;
            if (secOfDay > DayEndSec) return false;
            return true;
        }

        // 默认 09:35。解析不出时回落 09:35
        internal static int ChanPickTimeSeconds(string text) {
            // 9×3600+35×60 = 34200 seconds.
            int fallback = 9 * 3600 + 35 * 60;
            if (string.IsNullOrEmpty(text)) return fallback;
            string[] parts = text.Trim().Split(':');
            int hh, mm;
            // Exactly two parts are required. "14:30" gives 52200, "9:5" gives 32700, and
            // "09:35:00" falls back.
            if (parts.Length != 2 || !int.TryParse(parts[0], out hh) || !int.TryParse(parts[1], out mm)) return fallback;
            // Out-of-range values such as "24:00" or "12:60" also fall back, not wrap.
            if (hh < 0 || hh > 23 || mm < 0 || mm > 59) return fallback;
            return hh * 3600 + mm * 60;
        }

        internal static bool ShouldAutoChanPick(int secOfDay, string time, bool enabled, bool alreadyRanToday) {
            if (!enabled) return false;
            if (alreadyRanToday) return false;
            // An unparsable time falls back to 09:35, so auto-pick can still fire with a bad
            // setting.
            int tsec = ChanPickTimeSeconds(time);
            if (secOfDay < tsec) return false;
            if (secOfDay > DayEndSec) return false;
            return true;
        }

        // ---- 手机展示: 取 ListView 表格的文字, 服务/Android 端直接显示 ----
        public List<string[]> MobileChanRows(int max) { return MobileTableRows(_lvCp, max); }
        /// <summary>
        /// Both exports read the ListView text as currently shown, so they follow whatever sort and
        /// filter the table has.
        /// </summary>
        public List<string[]> MobileQuantRows(int max) { return MobileTableRows(_lvPick, max); }
        // 取 ListView 表格文字: 每行每格, 限制最多 max 行
        private static List<string[]> MobileTableRows(ListView view, int max) {
            List<string[]> list = new List<string[]>();
            if (view == null) return list;
            // A negative max yields an empty list; rows may differ in length because each follows
            // its item's subitem count.
            int n = Math.Min(Math.Max(max, 0), view.Items.Count);
            for (int i = 0; i < n; i++) {
                ListViewItem it = view.Items[i];
                string[] row = new string[it.SubItems.Count];
                for (int c = 0; c < it.SubItems.Count; c++) {
                    string cell = it.SubItems[c].Text;
                    // Null cell text is replaced by an empty string so callers never see nulls.
                    row[c] = cell == null ? "" : cell;
                }
                list.Add(row);
            }
            return list;
        }

        // 主窗口拿来放进"缠论选股"卡片单独展示
        public TabPage ChanPickPage { get { return _pageCp; } }

        // ---- 判断已有数据是否新鲜 ----

        /// <summary>是否有可用数据（包括本轮已拉取或上次缓存）</summary>
        public bool HasData { get { return _board != null || _tailWatch.Count > 0; } }

        /// <summary>本扫描数据的时间文本（如"09-20 15:30"）</summary>
        public string DataTimeText {
            // DateTime.MinValue marks that no scan has happened yet.
            get { return _lastScanTime == DateTime.MinValue ? "无数据" : _lastScanTime.ToString("MM-dd HH:mm"); }
        }

        /// <summary>判断是否需要重新拉取（跨日或数据超时则返回true）</summary>
        public bool NeedRefresh() {
            // Without a board or tail watch list, a refresh is always needed.
            if (!HasData) return true;
            if (_lastScanTime == DateTime.MinValue) return true;
            // 跨日数据 → 需要重新拉取
            if (_lastScanTime.Date != DateTime.Now.Date) return true;
            // 交易时段且超过5分钟 → 需要重新拉取(时间盯盘)
            if (IsTradingNow() &&
                (DateTime.Now - _lastScanTime).TotalMinutes > 5) return true;
            // Same-day data outside trading time, or newer than five minutes during trading, is
            // kept.
            return false;
        }

        /// <summary>展示时的数据新鲜度提示(仅状态栏，后台线程安全)</summary>
        public void ShowFreshHint() {
            try {
                // Called from a worker thread, it re-queues itself on the UI thread and returns
                // immediately.
                if (this.InvokeRequired) { BeginInvoke(new Action(ShowFreshHint)); return; }
                _status.Text = string.Format("已有数据（{0} 扫描）。如需重新拉取最新涨停池，点【开始选股】；行情有变化时建议盘中每几分钟刷一次。",
                    DataTimeText);
            } catch (Exception ex) { ErrLog.Note("ScanPanel", ex); }
        }

        // ---- 解锁"选股/联盟"功能 ----
        /// <summary>
        /// 用户首次点开"选股/联盟"时调用。
        /// - 没设过密码(_cfg.HasPassword == false)：直接放行。
        /// - 已记住密码：直接放行。
        /// - 否则弹出密码输入框；正确则记住，错误或取消则挡住（返回 false）。
        /// </summary>
        /// <param name="owner">父窗体句柄（用于弹出对话框时正确定位）</param>
        public bool TryUnlock(IWin32Window owner) {
            // Once unlocked, later calls return at once without prompting.
            if (Unlocked) return true;

            // 没设过密码 → 直接放行
            if (!_cfg.HasPassword) { Unlocked = true; PrewarmWeakStrong(); return true; }

            // 已记住密码 → 直接放行, 不需要输
            if (_cfg.ScanRemembered()) { Unlocked = true; PrewarmWeakStrong(); return true; }

            // 输密码: 自绘密码框
            string pw = Prompt.ShowPassword("请输入「全功能版功能」的密码：", "需要密码",
                "此功能为全功能版专用，6998 永久使用\n联系作者微信：demo_wechat_01");
            // An empty or cancelled entry returns false with no warning box.
            if (string.IsNullOrEmpty(pw)) return false;
            // Each of the three success paths sets Unlocked and starts PrewarmWeakStrong.
            if (_cfg.CheckPassword(pw)) {
                _cfg.RememberNow(true, false);
                Unlocked = true;
                PrewarmWeakStrong();   // 解锁后启动弱转强预缓存
                return true;
            }
            MessageBox.Show(owner, "密码不正确。", "全功能版功能", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        // ---- 取候选股池的主力资金 ----

        // 在候选池基础上补一次主力资金流
        // 失败/部分拿到都不影响判定: 缺的那只候选 HasFund=false, 候选表只显示"-" (保留候选名单, 不能因为 API 失败把候选直接砍掉)
        private void FetchTailFund(List<Pick> watch) {
            // Returns quietly for a null or empty list.
            if (watch == null || watch.Count == 0) return;
            try {
                List<string> codes = new List<string>();
                // Codes are collected only from picks with a non-empty Code.
                foreach (Pick p in watch) if (!string.IsNullOrEmpty(p.Code)) codes.Add(p.Code);
                if (codes.Count == 0) return;
                Post(string.Format("读取主力资金({0} 只)...", codes.Count));
                // diag holds FundFlow's diagnostic text and is appended to the status message only
                // when non-empty.
                string diag; Dictionary<string, FundFlow.Flow> fflows = FundFlow.Fetch(codes, out diag);
                int got = 0;
                foreach (Pick p in watch) {
                    // Fund fields are written in place on the shared Pick objects; a pick with no
                    // entry in the returned dictionary keeps its previous fund fields.
                    FundFlow.Flow ff; if (fflows.TryGetValue(p.Code, out ff)) {
                        p.MainNetIn = ff.MainNet; p.MainNetPct = ff.MainPct; p.HasFund = true; got++;
                    }
                }
                // Example: 12 codes with 9 flows returned gives "拿到 9 / 12 只".
                Post(string.Format("主力资金: 拿到 {0} / {1} 只{2}", got, codes.Count, diag.Length > 0 ? "（" + diag + "）" : ""));
            } catch (Exception ex) { Post("主力资金读取失败: " + ex.Message); }
        }

        private static string FundCell(Pick p) {
            // "-" marks a pick whose fund data never arrived.
            if (!p.HasFund) return "-";
            double v = Math.Abs(p.MainNetIn);
            if (v < 5e6) return "持平";                              // |净流入| < 500 万视为持平, 表里别显示几万几千制造噪音
            // Money gets the absolute value, and the sign is prefixed here; any leading '+' from
            // Money is stripped so a plus never appears twice.
            return (p.MainNetIn >= 0 ? "+" : "-") + FundFlow.Money(v).TrimStart('+');
        }
        private static Color FundCellColor(Pick p) {
            // The grey cases match FundCell's "-" and "持平" texts.
            if (!p.HasFund) return Color.DimGray;
            double v = Math.Abs(p.MainNetIn);
            if (v < 5e6) return Color.DimGray;                      // 持平 灰
            // Values under 5e6 have already returned grey, so a zero flow never reaches this
            // branch.
            return p.MainNetIn > 0 ? BuyColor : SellColor;          // 流入 红, 流出 绿
        }

        // 量能列文案: 当日量与平时的比值, 换成抛压大小
        private static string VolText(Pick p) {
            // ShrinkRatio is the day's volume divided by normal volume; 0 or below means unknown.
            double r = p.ShrinkRatio;
            if (r <= 0) return "-";
            int pct = (int)Math.Round(r * 100);
            // Bands are checked in ascending order. Example: 0.5 gives "只有平时 50%（抛压小）", and 1.3
            // gives "是平时 1.3 倍（抛压偏大）".
            if (r <= 0.45) return "只有平时 " + pct + "%（抛压很小）";
            if (r <= 0.65) return "只有平时 " + pct + "%（抛压小）";
            if (r <= 0.95) return "只有平时 " + pct + "%（抛压偏小）";
            if (r <= 1.1) return "和平时差不多（抛压一般）";
            if (r <= 1.6) return "是平时 " + r.ToString("0.0") + " 倍（抛压偏大）";
            return "是平时 " + r.ToString("0.0") + " 倍（抛压大）";
        }

        // 分析列文案: 散户能看懂的主力资金描述
        private static string FundText(Pick p) {
            // The threshold and "-" rule match FundCell, so both columns agree on which picks are
            // flat.
            if (!p.HasFund) return "-";
            double v = Math.Abs(p.MainNetIn);
            if (v < 5e6) return "基本持平";                          // |净流入| < 500 万, 别显示几万几百万制造噪音
            string amt = FundFlow.Money(v).TrimStart('+');          // "17.5亿" / "5834万"
            string inOut = p.MainNetIn >= 0 ? "流入" : "流出";
            string tag = "";
            // 异常标: 净流占比 >=8% φ 异动 / <=-8% ⚠ 警惕 / 中间空(常态)
            if (p.MainNetPct >= 8) tag = "φ ";        // 异动护盘
            else if (p.MainNetPct <= -8) tag = "⚠ "; // 警惕派发
            return tag + inOut + amt;
        }
        // 综合判定成图标。高分✔ / 中等○ / 低分✘。其他原样返回
        private static string VerdictMark(string v) {
            // Matching is exact text; any other verdict passes through unchanged.
            if (v == "高分") return "✔ 高分";
            if (v == "中等") return "○ 中等";
            if (v == "低分") return "✘ 低分";
            return v;
        }
        /// <summary>
        /// A tail-selected pick always shows "★ 精选", whatever its verdict; a null pick yields an
        /// empty string.
        /// </summary>
        private static string VerdictMark(Pick p) { return p != null && p.IsTailSelected ? "★ 精选" : VerdictMark(p == null ? "" : p.BuyVerdict); }

        /// <summary>刷新"N字股尾盘低吸"Tab 标题(复盘中不动)。</summary>
        public void RefreshTailTab() {
            try {
                // Runs only when the tab control has more than three pages.
                if (_tabs.TabPages.Count > 3) {
                    if (_reviewing) return;
                    string capTitle = TailTabTitle(_tailWatch);
                    // If the watch list is empty but the table still holds rows, the title reports
                    // the row count as unsynced instead of showing no candidates.
                    if ((_tailWatch == null || _tailWatch.Count == 0) && _lvTail != null && _lvTail.Items.Count > 0)
                        capTitle = string.Format("N字股尾盘低吸 (表内{0}) · 未同步", _lvTail.Items.Count);
                    // The title is written only when it differs, which avoids needless redraws.
                    if (!TabTitleIs(_lvTail, capTitle)) SetTabTitle(_lvTail, capTitle);
                }
            } catch (Exception ex) { ErrLog.Note("ScanPanel", ex); }
        }

        private static string TailTabTitle(List<Pick> watch) {
            if (watch == null || watch.Count == 0) return "N字股尾盘低吸 · 暂无候选";
            // Only picks with HasTail are counted; judged stays false until at least one pick has
            // been evaluated.
            int high=0, mid=0, selected=0; bool judged=false;
            foreach (Pick p in watch) { if (p.HasTail) { judged=true; if (p.BuyVerdict=="高分") high++; else if (p.BuyVerdict=="中等") mid++; if (p.IsTailSelected) selected++; } }
            if (!judged) return string.Format("N字股尾盘低吸 ({0}) · 待14:50", watch.Count);
            // When nothing is high, mid or selected, the title shows the top BuyScore and how many
            // low-score picks scored 0 or below.
            if (high + mid == 0 && selected == 0) {
                int topScore = 0, vetoed = 0;
                foreach (Pick p in watch) if (p.HasTail) { if (p.BuyVerdict == "低分" && p.BuyScore <= 0) vetoed++; if (p.BuyScore > topScore) topScore = p.BuyScore; }
                return string.Format("N字股尾盘低吸 ({0}) · 全否决 · 最高{1}分/否决{2}", watch.Count, topScore, vetoed);
            }
            // Example: 10 picks with 2 high, 3 mid and 1 selected give "(10) 高2 中3 精选1 · 基准 …".
            return string.Format("N字股尾盘低吸 ({0}) 高{1} 中{2} 精选{3} · {4}", watch.Count, high, mid, selected, TailBasisText());
        }
        // 当前盘面基准: 已收盘/周末->上个交易日收盘; 盘中->今日实时
        private static string TailBasisText() {
            DateTime now = DateTime.Now; int mins = now.Hour * 60 + now.Minute;
            // 570 minutes is 09:30 and 900 is 15:00, so only weekdays from 09:30 to 14:59 count as
            // live.
            if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday || mins < 570 || mins >= 900) return "基准 " + PrevTradingDayText() + " 收盘";
            return "基准 今日实时";
        }

        // 上个交易日日期(MM-dd, 跳过周末); 盘中再往前推一个交易日
        private static string PrevTradingDayText() {
            // Starts from yesterday and skips back over Saturday and Sunday.
            DateTime d = DateTime.Now.Date.AddDays(-1);
            while (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday) d = d.AddDays(-1);
            int mins = DateTime.Now.Hour * 60 + DateTime.Now.Minute;
            // Inside 09:30–14:59 it steps back one more weekday. Example: Monday 10:00 → Friday →
            // Thursday.
            if (mins >= 570 && mins < 900) {
                d = d.AddDays(-1);
                while (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday) d = d.AddDays(-1);
            }
            return d.ToString("MM-dd");
        }

    }
}
