/*
 * A settings dialog edits an AppConfig, and a helper turns chart results and alert rows into a
 * one-line summary with a tooltip for each grid cell. SettingsForm stacks labelled controls down
 * the form by passing a running y offset through its builder helpers. Each helper adds its control
 * and moves y past it. SignalCellView merges signals from three sources: the recorded history, the
 * current structure, and an optional tape row. It keys them by journal identity and sorts them
 * newest first, then labels the newest group. HistoryReason and FirstPriceBreak decide when a
 * signal counts as historical, and LatestActive and LatestTape use them to pick the newest signal
 * per result or per code and period.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ChanAlert.Data;

namespace ChanAlert.App
{
    public class SettingsForm : Form
    {
        /// <summary>
        /// Config being edited. Only Apply writes to it.
        /// </summary>
        AppConfig _c;
        NumericUpDown _nRefresh, _nWithin, _nGap, _nDiv;
        CheckBox _cb60, _cbTrend, _cbSound, _cbBalloon, _cbOnlyTrade, _cbLog;

        public SettingsForm(AppConfig cfg)
        {
            _c = cfg;
            Text = "设置"; Width = 460;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9);

            // Running top coordinate. Group, Num and Check each add their controls at y and
            // advance it, so the order of these calls is the order on screen.
            int y = 14;
            y = Group("监控", y);
            _nRefresh = Num("实时行情刷新间隔（秒）", 1, 120, _c.QuoteRefreshSec, ref y);
            _cb60 = Check("启用 60 分钟周期（默认只用 5/15/30分·日·周）", _c.Enable60, ref y);
            y += 8;
            y = Group("缠论参数", y);
            // Two decimal places also give a 0.01 step, as set in Num.
            _nDiv = Num("背驰力度阈值（后段/前段 小于该值算背驰）", .3M, 1.0M, (decimal)_c.DivRatio, ref y, 2);
            // The stored gap is raised to at least 4 to match this control's minimum, because
            // NumericUpDown throws if Value falls outside Minimum..Maximum.
            _nGap = Num("成笔间隔（原天枢默认4）", 4, 12, Math.Max(4, _c.MinFxGap), ref y);
            // Always checked and disabled, so Apply always stores true for Buy1RequireTrend.
            _cbTrend = Check("一买/一卖须有趋势背驰，盘整背驰单列", true, ref y); _cbTrend.Enabled = false;
            y += 8;
            y = Group("提醒", y);
            _nWithin = Num("信号出现在最近 N 根K线内才提醒", 1, 20, _c.AlertWithinBars, ref y);
            _cbSound = Check("提示音", _c.AlertSound, ref y);
            _cbBalloon = Check("托盘气泡弹窗", _c.AlertBalloon, ref y);
            _cbOnlyTrade = Check("只在交易时段提醒", _c.AlertOnlyTradingHours, ref y);
            y += 8;
            y = Group("记录", y);
            _cbLog = Check("把信号写入 CSV 日志", _c.LogEnabled, ref y);

            var hint = new Label { Left = 16, Top = y + 6, Width = 420, Height = 30,
                ForeColor = Color.Gray,
                Text = "参数改动会立即生效并重新计算。改大「成笔最小间隔」会让笔变少、中枢变大。" };
            Controls.Add(hint);

            var ok = new Button { Text = "确定", Left = 240, Top = y + 40, Width = 88, Height = 30,
                DialogResult = DialogResult.OK };
            ok.Click += (s, e) => Apply();             // 只在这里写回配置，取消绝不改动原配置
            Controls.Add(ok);
            var cancel = new Button { Text = "取消", Left = 336, Top = y + 40, Width = 88, Height = 30,
                DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            // Height leaves room for the buttons at y+40, their 30px height and a 16px bottom
            // margin.
            ClientSize = new Size(444, y + 40 + 30 + 16);
        }

        /// <summary>
        /// Draws a bold section title with a 1px separator 20px below it. The returned y is 26 past
        /// the input: 20 for the title plus 6 for the line and a gap.
        /// </summary>
        int Group(string title, int y)
        {
            var l = new Label { Text = title, Left = 14, Top = y, Width = 400, Height = 20,
                Font = new Font(Font, FontStyle.Bold), ForeColor = Color.FromArgb(30, 70, 130) };
            Controls.Add(l);
            var line = new Panel { Left = 14, Top = y + 20, Width = 412, Height = 1,
                BackColor = Color.FromArgb(210, 210, 215) };
            Controls.Add(line);
            return y + 26;
        }

        /// <summary>
        /// Minimum and Maximum are set before Value in the initializer so the value is checked
        /// against this control's range rather than the defaults. A val outside min..max makes the
        /// setter throw. Each row takes 30px.
        /// </summary>
        NumericUpDown Num(string label, decimal min, decimal max, decimal val, ref int y, int dec = 0)
        {
            var l = new Label { Text = label, Left = 16, Top = y + 3, Width = 300, Height = 20 };
            Controls.Add(l);
            var n = new NumericUpDown {
                Left = 330, Top = y, Width = 82, Height = 24,
                Minimum = min, Maximum = max, Value = val, DecimalPlaces = dec,
                Increment = dec > 0 ? 0.01M : 1M };
            Controls.Add(n);
            y += 30;
            return n;
        }

        CheckBox Check(string label, bool val, ref int y)
        {
            var cb = new CheckBox { Text = label, Left = 16, Top = y, Width = 400, Height = 22,
                Checked = val };
            Controls.Add(cb);
            y += 26;
            return cb;
        }

        /// <summary>
        /// Copies every control back into the shared config. Decimal values are cast to the
        /// config's int or double fields, so whole-number controls truncate.
        /// </summary>
        void Apply()
        {
            _c.QuoteRefreshSec = (int)_nRefresh.Value;
            _c.Enable60 = _cb60.Checked;
            _c.DivRatio = (double)_nDiv.Value;
            _c.MinFxGap = (int)_nGap.Value;
            _c.Buy1RequireTrend = _cbTrend.Checked;
            _c.AlertWithinBars = (int)_nWithin.Value;
            _c.AlertSound = _cbSound.Checked;
            _c.AlertBalloon = _cbBalloon.Checked;
            _c.AlertOnlyTradingHours = _cbOnlyTrade.Checked;
            _c.LogEnabled = _cbLog.Checked;
        }
    }

    /// <summary>
    /// Summary shown in one signal cell for one code and period. Text, Tip, the Buy and Sell flags
    /// and PivotTime are filled in by Build.
    /// </summary>
    sealed class SignalCellView
    {
        internal bool Buy;
        internal bool Sell;
        internal bool Historical;
        internal DateTime PivotTime;
        /// <summary>
        /// Builds the key from the code and the numeric period value. For example, code "A" gives
        /// "A|" followed by the integer of p.
        /// </summary>
        internal static string Key(string code, Period p) { return code + "|" + (int)p; }
        internal static string Name(Core.Signal s)
        {
            // Main-build kinds get no prefix. Other kinds are prefixed to say whether they are
            // segment-level (IsDuan) or stroke-level.
            return (Core.Signal.IsMainBuild(s.Kind) ? "" : (s.IsDuan ? "段" : "笔")) + Core.Signal.KindName(s.Kind);
        }
        internal static string Time(DateTime t, Period p, Core.SignalKind kind)
        {
            // Daily and weekly non-main-build signals show only month and day. Every other case
            // shows the time of day as well.
            return !Core.Signal.IsMainBuild(kind) && (p == Period.Day || p == Period.Week)
                ? t.ToString("MM-dd")
                : t.ToString("MM-dd HH:mm");
        }

        /// <summary>
        /// An empty string means the signal is still active, and callers test Length &gt; 0. The
        /// checks run in order: no result, provisional or unconfirmed, main-build (always active),
        /// then no matching formal signal in the current structure, then a later price break.
        /// </summary>
        internal static string HistoryReason(Core.ChanResult result, Core.Signal s)
        {
            if (result == null) return "行情待核对";
            if (s.IsProvisional || s.RequiresStructureConfirmation) return "待确认";
            if (Core.Signal.IsMainBuild(s.Kind)) return "";
            // A match needs the same journal identity and a price within 1e-8, so a re-priced
            // signal with the same identity counts as changed.
            bool current = result.AllSignals(0).Exists(a =>
                SignalJournal.Formal(a) && SignalJournal.Identity(a) == SignalJournal.Identity(s)
                && Math.Abs(a.Price - s.Price) < 0.00000001);
            if (!current) return "当前结构已变化，保留触发记录";
            double level;
            var hit = FirstPriceBreak(result, s, out level);
            if (hit != null) return hit.Time.ToString("MM-dd HH:mm")
                + (Core.Signal.IsBuy(s.Kind) ? " 已跌破" : " 已突破") + "参考位 " + level.ToString("F3");
            return "";
        }

        /// <summary>
        /// Returns the first bar after the event that crosses the reference level, or null. level
        /// is assigned before any early return because it is an out parameter.
        /// </summary>
        internal static Core.Bar FirstPriceBreak(Core.ChanResult result, Core.Signal s, out double level)
        {
            // Third buy and sell signals use ReferencePrice when it is positive. All others use
            // their own Price.
            level = (s.Kind == Core.SignalKind.Buy3 || s.Kind == Core.SignalKind.Sell3)
                && s.ReferencePrice > 0 ? s.ReferencePrice : s.Price;
            if (result == null || !SignalJournal.Formal(s) || Core.Signal.IsMainBuild(s.Kind))
                return null;
            // Buys break when a later low goes below the level and sells when a later high goes
            // above it. For example, a buy at 1.200 is broken by the first later bar with Low
            // 1.195.
            foreach (var bar in result.Bars)
                if (bar.Time > s.EventTime && (Core.Signal.IsBuy(s.Kind)
                        ? bar.Low < level : bar.High > level))
                    return bar;
            return null;
        }

        /// <summary>
        /// Picks the newest formal, shown, fresh signal with no history reason. Ties on EventTime
        /// go to the later Time.
        /// </summary>
        internal static Core.Signal LatestActive(Core.ChanResult result, AppConfig cfg)
        {
            if (result == null || result.Bars.Count == 0) return null;
            Core.Signal best = null;
            foreach (var s in result.AllSignals(0))
            {
                if (!SignalJournal.Formal(s) || !cfg.IsSignalShown(s.Kind)) continue;
                if (!result.IsFresh(s, cfg.AlertWithinBars)) continue;
                if (HistoryReason(result, s).Length > 0) continue;
                if (best == null || s.EventTime > best.EventTime
                    || (s.EventTime == best.EventTime && s.Time > best.Time)) best = s;
            }
            return best;
        }

        /// <summary>
        /// Keeps one tape row per Key. A row replaces the stored one only if it has a later
        /// SignalTime, or the same SignalTime and a later ArrivedAt, so exact duplicates keep the
        /// first one seen.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<string, TapeRow> LatestTape(
            System.Collections.Generic.List<TapeRow> rows, AppConfig cfg)
        {
            var result = new System.Collections.Generic.Dictionary<string, TapeRow>();
            foreach (var row in rows)
            {
                if (row.Suspicious || !cfg.IsSignalShown(row.Kind) || !cfg.IsPeriodShown(row.P)) continue;
                string key = Key(row.Code, row.P);
                TapeRow old;
                if (!result.TryGetValue(key, out old) || row.SignalTime > old.SignalTime
                    || (row.SignalTime == old.SignalTime && row.ArrivedAt > old.ArrivedAt))
                    result[key] = row;
            }
            return result;
        }

        /// <summary>
        /// The merge order sets priority. History fills first, with derived kinds left out. A
        /// current signal then replaces an entry only when that identity is absent or its
        /// RecordedAt is unset. The tape row is added only when its identity is still missing.
        /// </summary>
        internal static SignalCellView Build(Core.ChanResult result, Period p, AppConfig cfg, TapeRow tape)
        {
            var view = new SignalCellView();
            var rows = new System.Collections.Generic.Dictionary<string, Core.Signal>();
            if (result != null)
            {
                foreach (var s in result.SignalHistory)
                    if (SignalJournal.Formal(s) && cfg.IsSignalShown(s.Kind)
                        && !ChartSignalPresentation.Derived(s.Kind)) rows[SignalJournal.Identity(s)] = s;
                foreach (var s in result.AllSignals(0))
                {
                    if (!SignalJournal.Formal(s) || !cfg.IsSignalShown(s.Kind)) continue;
                    string key = SignalJournal.Identity(s);
                    Core.Signal old;
                    if (!rows.TryGetValue(key, out old) || old.RecordedAt == DateTime.MinValue) rows[key] = s;
                }
            }
            if (tape != null && !tape.Suspicious && cfg.IsSignalShown(tape.Kind))
            {
                // The tape row is rebuilt as a Signal so it shares the same identity and sort
                // rules. Its Time falls back to SignalTime when no pivot time was recorded.
                var s = new Core.Signal {
                    Kind = tape.Kind, IsDuan = tape.IsDuan,
                    Time = tape.PivotTime == DateTime.MinValue ? tape.SignalTime : tape.PivotTime,
                    ConfirmedAt = tape.SignalTime, ConfirmationPrice = tape.Price,
                    Detail = tape.Detail, RecordedAt = tape.ArrivedAt };
                string key = SignalJournal.Identity(s);
                if (!rows.ContainsKey(key)) rows[key] = s;
            }
            var pack = new System.Collections.Generic.List<Core.Signal>(rows.Values);
            // Sorted by EventTime descending, with ties broken by ordinal identity so the order
            // stays stable between refreshes.
            pack.Sort((a, b) => { int c = b.EventTime.CompareTo(a.EventTime);
                return c == 0 ? string.CompareOrdinal(SignalJournal.Identity(a), SignalJournal.Identity(b)) : c; });
            // With nothing to show, the view keeps its default Text and empty Tip.
            if (pack.Count == 0) return view;
            var pivot = pack[0];
            view.PivotTime = pivot.AnchorTime == DateTime.MinValue ? pivot.Time : pivot.AnchorTime;
            string reason = HistoryReason(result, pivot);
            // Anything with a history reason, or any event before today's date, is shown as
            // historical.
            view.Historical = reason.Length > 0 || pivot.EventTime.Date < DateTime.Today;
            var names = new System.Collections.Generic.List<string>();
            // Only signals sharing the newest EventTime are labelled. The loop stops at the first
            // older one, and duplicate names are listed once.
            foreach (var s in pack)
            {
                if (s.EventTime != pivot.EventTime) break;
                if (!names.Contains(Name(s))) names.Add(Name(s));
                if (Core.Signal.IsBuy(s.Kind)) view.Buy = true; else view.Sell = true;
            }
            view.Text = string.Join("/", names.ToArray()) + " " + Time(pivot.EventTime, p, pivot.Kind)
                + (view.Historical ? " ·历史" : "");
            var tip = new System.Text.StringBuilder(Periods.Name(p) + " · 最近已确认信号（与下方确认时间一致）\r\n");
            // The tooltip lists at most the six newest signals, each followed by its history
            // reason if it has one.
            for (int i = 0; i < Math.Min(6, pack.Count); i++)
            {
                var s = pack[i];
                tip.Append(Name(s)).Append("  ").Append(Time(s.EventTime, p, s.Kind));
                string why = HistoryReason(result, s);
                if (why.Length > 0) tip.Append(" · ").Append(why);
                tip.Append("\r\n");
            }
            view.Tip = tip.ToString();
            return view;
        }
        internal string Text = "暂无已确认信号";
        internal string Tip = "";
    }
}
