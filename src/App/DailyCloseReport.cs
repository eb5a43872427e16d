/*
 * Builds a fixed-rule plain-text close report for the current day from four inputs: confirmed
 * signals in signals.csv and the in-memory tape, the current holdings, and the market snapshot.
 * Build merges the signals and updates the stored per-holding advice states against the holdings.
 * It then derives key-price hits, a watch list and post-signal moves, and writes the sections in a
 * fixed order. The advice dictionary is changed in memory but written back only when saveFiles is
 * true, so a preview run leaves the stored baseline as it was. LoadLatest rereads the undated copy
 * that a saving Build writes. File read and write errors are swallowed rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ChanAlert.Data;
using ChanAlert.Core;

namespace ChanAlert.App
{
    // 每日收盘报告。
    // 全部来自已确认数据：当日信号、当前持仓结构、关键价、收盘快照。
    // 不接入 AI，不生成主观行情结论，只做固定规则汇总。
    public static class DailyCloseReport
    {
        /// <summary>
        /// Null inputs become empty lists. The report day is read once from DateTime.Now, so every
        /// section filters on the same date.
        /// </summary>
        public static DailyCloseReportResult Build(List<BandPanel.HoldingSnapshot> holdings,
                                                   List<TapeRow> tape,
                                                   bool saveFiles)
        {
            DailyCloseReportResult result = new DailyCloseReportResult();
            result.Day = DateTime.Now.Date;
            if (holdings == null) holdings = new List<BandPanel.HoldingSnapshot>();
            if (tape == null) tape = new List<TapeRow>();
            string dir = AppConfig.BaseDir();
            // The list comes back sorted newest first, so the capped sections below show the
            // latest signals.
            List<ReportSignal> signals = LoadTodaySignals(Path.Combine(dir, "signals.csv"), tape, result.Day);
            Dictionary<string, Data.Tdx7709.Snap> market = MarketSnapshot.All();
            if (market == null) market = new Dictionary<string, Data.Tdx7709.Snap>();
            string statePath = Path.Combine(dir, "daily_report_advice.tsv");
            Dictionary<string, AdviceState> states = LoadAdviceStates(statePath);
            // This updates states in place and drops codes that are no longer held. It has to run
            // before the "no change" test below, which compares the pruned state count with the
            // holdings count.
            List<string> adviceChanges = UpdateAdviceStates(states, holdings, result.Day);
            List<string> keyHits = BuildKeyHits(holdings);
            List<string> watchList = BuildWatchList(holdings, signals);
            result.SignalCount = signals.Count;
            result.AdviceChangeCount = adviceChanges.Count;
            result.KeyHitCount = keyHits.Count;
            result.WatchCount = watchList.Count;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("天枢量化·每日收盘报告  " + result.Day.ToString("yyyy-MM-dd"));
            sb.AppendLine("生成时间：" + DateTime.Now.ToString("HH:mm:ss"));
            sb.AppendLine();
            sb.AppendLine("【今日新增信号】 " + signals.Count + " 条");
            if (signals.Count == 0) sb.AppendLine("  今日未记录到新的已确认信号。");
            else
            {
                // At most 12 signals are listed. For example, 15 signals print 12 lines and then
                // "…还有 3 条".
                int lines = Math.Min(12, signals.Count);
                for (int i = 0; i < lines; i++)
                {
                    ReportSignal s = signals[i];
                    sb.Append("  ").Append(s.Time.ToString("HH:mm"))
                      .Append("  ").Append(NameCode(s.Name, s.Code))
                      .Append("  ").Append(s.Period).Append(" ").Append(s.Kind)
                      .Append("  @").Append(s.Price.ToString("F3"));
                    sb.AppendLine();
                }
                if (signals.Count > lines) sb.AppendLine("  …还有 " + (signals.Count - lines) + " 条");
            }

            sb.AppendLine();
            sb.AppendLine("【持仓建议变化】 " + adviceChanges.Count + " 只");
            if (adviceChanges.Count == 0)
                sb.AppendLine(states.Count == holdings.Count && states.Count > 0 ? "  与上次记录相比暂无变化。" : "  已建立当前持仓建议基线。");
            else
                for (int i = 0; i < adviceChanges.Count; i++)
                    sb.AppendLine("  " + adviceChanges[i]);

            sb.AppendLine();
            sb.AppendLine("【触及关键价】 " + keyHits.Count + " 只");
            if (keyHits.Count == 0) sb.AppendLine("  当前没有持仓触及手动止损或结构支撑。");
            else
                for (int i = 0; i < keyHits.Count; i++) sb.AppendLine("  " + keyHits[i]);

            sb.AppendLine();
            sb.AppendLine("【今日信号后续表现】");
            AppendSignalPerformance(sb, signals, market);

            sb.AppendLine();
            sb.AppendLine("【明日重点观察】 " + watchList.Count + " 只");
            if (watchList.Count == 0) sb.AppendLine("  暂无需要单独跟踪的标的。");
            else
                for (int i = 0; i < watchList.Count; i++)
                    sb.AppendLine("  " + (i + 1) + ". " + watchList[i]);
            sb.AppendLine();
            sb.AppendLine("说明：报告由已确认信号、当前持仓结构和关键价按固定规则生成。");
            result.Text = sb.ToString();

            // The dated file is kept per day. The undated daily_close_report.txt is the copy
            // LoadLatest reads. Advice states are persisted only on this path.
            if (saveFiles)
            {
                string reportDir = Path.Combine(dir, "daily_reports");
                // A failure here is ignored, because AtomicWrite creates the directory again
                // itself.
                try { Directory.CreateDirectory(reportDir); } catch { }
                string dated = Path.Combine(reportDir, result.Day.ToString("yyyy-MM-dd") + "_收盘报告.txt");
                AtomicWrite(dated, result.Text);
                AtomicWrite(Path.Combine(dir, "daily_close_report.txt"), result.Text);
                SaveAdviceStates(statePath, states);
                result.SavedPath = dated;
            }
            return result;
        }

        /// <summary>
        /// If the file is missing or unreadable, Text and SavedPath keep whatever defaults the
        /// result type gives them.
        /// </summary>
        public static DailyCloseReportResult LoadLatest()
        {
            DailyCloseReportResult r = new DailyCloseReportResult();
            string path = Path.Combine(AppConfig.BaseDir(), "daily_close_report.txt");
            try { if (File.Exists(path)) { r.Text = File.ReadAllText(path, Encoding.UTF8); r.SavedPath = path; } } catch { }
            return r;
        }

        /// <summary>
        /// One report signal, taken either from a signals.csv row or from a tape row.
        /// </summary>
        sealed class ReportSignal
        {
            public DateTime Time;
            public double Price;
            public string Code = "", Name = "", Period = "", Kind = "";
        }

        /// <summary>
        /// Persisted advice for one held code. ChangeDay is the yyyy-MM-dd day when Current last
        /// differed from the stored value.
        /// </summary>
        sealed class AdviceState
        {
            public string Code = "", Name = "", Current = "", Previous = "", ChangeDay = "";
        }

        /// <summary>
        /// The CSV is read first. Because AddSignal keeps the first copy of a key, a CSV row wins
        /// over a tape row with the same key.
        /// </summary>
        static List<ReportSignal> LoadTodaySignals(string path, List<TapeRow> tape, DateTime day)
        {
            List<ReportSignal> list = new List<ReportSignal>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                if (File.Exists(path))
                {
                    string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                    // Starting at 1 skips the header row. The columns used are code 1, name 2,
                    // period 3, kind 5, time 6 and price 7.
                    for (int i = 1; i < lines.Length; i++)
                    {
                        string[] f = SplitCsv(lines[i]);
                        DateTime t;
                        // Rows with fewer than 8 fields, an unparsable time or a date other than
                        // the report day are dropped.
                        if (f.Length < 8 || !DateTime.TryParse(f[6], out t) || t.Date != day) continue;
                        // An unparsable price stays 0, and AppendSignalPerformance later skips
                        // such signals. If an exception stops the CSV read, the rows already added
                        // are kept and the tape is still merged.
                        double price; double.TryParse(f[7], out price);
                        ReportSignal s = new ReportSignal();
                        s.Code = f[1]; s.Name = f[2]; s.Period = f[3]; s.Kind = f[5]; s.Time = t; s.Price = price;
                        AddSignal(list, seen, s);
                    }
                }
            }
            catch { }
            for (int i = 0; i < tape.Count; i++)
            {
                TapeRow r = tape[i];
                // Tape rows flagged Suspicious are left out of the report.
                if (r == null || r.Suspicious || r.SignalTime.Date != day) continue;
                ReportSignal s = new ReportSignal();
                s.Code = r.Code; s.Name = r.Name; s.Period = r.Period;
                s.Kind = Signal.KindName(r.Kind); s.Time = r.SignalTime; s.Price = r.Price;
                AddSignal(list, seen, s);
            }
            // Sorts by time, descending. List.Sort is not stable, so signals with equal times have
            // no fixed order.
            list.Sort(delegate(ReportSignal a, ReportSignal b) { return b.Time.CompareTo(a.Time); });
            return list;
        }

        static void AddSignal(List<ReportSignal> list, HashSet<string> seen, ReportSignal s)
        {
            // The key compares code, period and kind ordinally and truncates time to the minute.
            // Two records of one signal that differ only in seconds therefore merge into one.
            string key = s.Code + "|" + s.Period + "|" + s.Kind + "|" + s.Time.ToString("yyyyMMddHHmm");
            if (seen.Add(key)) list.Add(s);
        }

        /// <summary>
        /// A newly seen code is stored without being reported as a change. A code whose title
        /// differs shifts Current into Previous and stamps ChangeDay with today.
        /// </summary>
        static List<string> UpdateAdviceStates(Dictionary<string, AdviceState> states,
                                               List<BandPanel.HoldingSnapshot> holdings,
                                               DateTime day)
        {
            List<string> changes = new List<string>();
            string today = day.ToString("yyyy-MM-dd");
            HashSet<string> current = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < holdings.Count; i++)
            {
                BandPanel.HoldingSnapshot h = holdings[i];
                if (h == null || string.IsNullOrEmpty(h.Code)) continue;
                current.Add(h.Code);
                AdviceState old;
                if (!states.TryGetValue(h.Code, out old))
                {
                    old = new AdviceState();
                    old.Code = h.Code; old.Name = h.Name; old.Current = h.AdviceTitle;
                    states[h.Code] = old;
                    continue;
                }
                old.Name = h.Name;
                if (!string.Equals(old.Current, h.AdviceTitle, StringComparison.Ordinal))
                {
                    old.Previous = old.Current;
                    old.Current = h.AdviceTitle;
                    old.ChangeDay = today;
                }
                // A change stays reported for the whole day it was stamped. Once saved, a later
                // run on the same day lists it again, for example "Alpha 000001  持有 -> 减仓".
                if (old.ChangeDay == today && !string.IsNullOrEmpty(old.Previous))
                    changes.Add(NameCode(h.Name, h.Code) + "  " + old.Previous + " -> " + old.Current);
            }
            // Codes are collected first because removing keys while enumerating Keys would throw.
            List<string> remove = new List<string>();
            foreach (string code in states.Keys) if (!current.Contains(code)) remove.Add(code);
            for (int i = 0; i < remove.Count; i++) states.Remove(remove[i]);
            return changes;
        }

        /// <summary>
        /// A positive manual stop takes priority over structural support. With a key of 10.000, a
        /// price of 9.990 counts as broken and appends DownsideAction. A price of 10.050 is within
        /// 0.8%, below 10.080, so it is flagged as near. A price of 10.090 is not listed.
        /// </summary>
        static List<string> BuildKeyHits(List<BandPanel.HoldingSnapshot> holdings)
        {
            List<string> list = new List<string>();
            for (int i = 0; i < holdings.Count; i++)
            {
                BandPanel.HoldingSnapshot h = holdings[i];
                if (h == null || !h.HasQuote || h.Price <= 0) continue;
                double key = h.StopPrice > 0 ? h.StopPrice : h.Support;
                if (key <= 0) continue;
                if (h.Price <= key)
                    list.Add(NameCode(h.Name, h.Code) + "  现价 " + h.Price.ToString("F3") + " 已跌破 " + key.ToString("F3") + "；" + h.DownsideAction);
                else if (h.Price <= key * 1.008)
                    list.Add(NameCode(h.Name, h.Code) + "  现价 " + h.Price.ToString("F3") + " 距支撑 " + key.ToString("F3") + " 不足 0.8%");
            }
            return list;
        }

        /// <summary>
        /// Holdings and signals share one cap of 10 and one case-insensitive code set, so each code
        /// appears once and holdings fill the slots first. Holdings with advice level 0 or 4 are
        /// excluded.
        /// </summary>
        static List<string> BuildWatchList(List<BandPanel.HoldingSnapshot> holdings, List<ReportSignal> signals)
        {
            List<string> list = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < holdings.Count && list.Count < 10; i++)
            {
                BandPanel.HoldingSnapshot h = holdings[i];
                if (h == null || h.AdviceLevel == 0 || h.AdviceLevel == 4) continue;
                if (seen.Add(h.Code))
                    list.Add(NameCode(h.Name, h.Code) + "  持仓建议：" + h.AdviceTitle + "；" + h.StrengthCondition);
            }
            for (int i = 0; i < signals.Count && list.Count < 10; i++)
            {
                ReportSignal s = signals[i];
                // Only buy-type signals on periods that DailySummary.IsBigPeriod accepts can fill
                // the remaining slots.
                if (!IsBuyKind(s.Kind) || !ChanAlert.Scan.DailySummary.IsBigPeriod(s.Period)) continue;
                if (seen.Add(s.Code))
                    list.Add(NameCode(s.Name, s.Code) + "  今日 " + s.Period + " " + s.Kind + "，明日观察信号是否延续");
            }
            return list;
        }

        /// <summary>
        /// Lists up to 10 signals in sorted order, skipping any with no positive signal price or no
        /// positive snapshot price. A signal at 10.00 with a snapshot of 10.25 prints "+2.50%".
        /// Zero prints as "0.00" with no sign.
        /// </summary>
        static void AppendSignalPerformance(StringBuilder sb, List<ReportSignal> signals, Dictionary<string, Data.Tdx7709.Snap> market)
        {
            if (signals.Count == 0) { sb.AppendLine("  暂无可跟踪的今日信号。"); return; }
            int writen = 0;
            for (int i = 0; i < signals.Count && writen < 10; i++)
            {
                ReportSignal s = signals[i];
                if (s.Price <= 0) continue;
                Data.Tdx7709.Snap sn;
                // Signal codes may be bare six-digit numbers, so they are given an exchange prefix
                // before the snapshot dictionary lookup.
                string code = NormalizeCode(s.Code);
                if (!market.TryGetValue(code, out sn) || sn == null || sn.Price <= 0) continue;
                double pct = (sn.Price / s.Price - 1.0) * 100.0;
                sb.Append("  ").Append(NameCode(s.Name, s.Code)).Append("  ").Append(s.Period)
                  .Append(" ").Append(s.Kind).Append("  ").Append(s.Price.ToString("F3"))
                  .Append(" -> ").Append(sn.Price.ToString("F3"))
                  .Append("  ").Append(pct.ToString("+0.00;-0.00;0.00")).AppendLine("%");
                writen++;
            }
            // This line appears only when every signal was skipped, so a non-empty signal list
            // never leaves the section blank.
            if (writen == 0) sb.AppendLine("  收盘价暂未取到，已保留信号记录。");
        }

        /// <summary>
        /// Keys are case-insensitive. The header row is skipped, and rows with fewer than five tab
        /// fields or an empty code are dropped. A later row with the same code overwrites an
        /// earlier one.
        /// </summary>
        static Dictionary<string, AdviceState> LoadAdviceStates(string path)
        {
            Dictionary<string, AdviceState> d = new Dictionary<string, AdviceState>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(path)) return d;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] f = lines[i].Split('\t');
                    if (f.Length < 5) continue;
                    AdviceState s = new AdviceState();
                    s.Code = f[0]; s.Name = f[1]; s.Current = f[2]; s.Previous = f[3]; s.ChangeDay = f[4];
                    if (s.Code.Length > 0) d[s.Code] = s;
                }
            }
            catch { }
            return d;
        }

        static void SaveAdviceStates(string path, Dictionary<string, AdviceState> states)
        {
            // The header starts with '#', and LoadAdviceStates skips it by position rather than by
            // that marker.
            StringBuilder sb = new StringBuilder("#code\tname\tcurrent\tprevious\tchangeDay\r\n");
            foreach (KeyValuePair<string, AdviceState> kv in states)
            {
                AdviceState s = kv.Value;
                // Clean keeps each state on one line with exactly five tab fields, so
                // LoadAdviceStates can split it back.
                sb.Append(Clean(s.Code)).Append('\t').Append(Clean(s.Name)).Append('\t')
                  .Append(Clean(s.Current)).Append('\t').Append(Clean(s.Previous)).Append('\t')
                  .Append(Clean(s.ChangeDay)).Append("\r\n");
            }
            AtomicWrite(path, sb.ToString());
        }

        /// <summary>
        /// Writes to a .tmp sibling with a UTF-8 BOM and then swaps it in with File.Replace. If
        /// Replace throws, it falls back to delete-then-move. Any failure is swallowed, so callers
        /// cannot tell whether the write happened.
        /// </summary>
        static void AtomicWrite(string path, string text)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, text ?? "", new UTF8Encoding(true));
                if (File.Exists(path))
                {
                    try { File.Replace(tmp, path, null); }
                    catch { File.Delete(path); File.Move(tmp, path); }
                }
                else File.Move(tmp, path);
            }
            catch { }
        }

        /// <summary>
        /// A quote toggles quoted mode, a doubled quote inside quotes yields one literal quote, and
        /// commas split fields only outside quotes. For example, a,"b,""c""",d gives a | b,"c" | d.
        /// An empty line yields one empty field.
        /// </summary>
        static string[] SplitCsv(string line)
        {
            List<string> a = new List<string>();
            StringBuilder cur = new StringBuilder();
            bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (q)
                {
                    if (c == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                        else q = false;
                    }
                    else cur.Append(c);
                }
                else if (c == '"') q = true;
                else if (c == ',') { a.Add(cur.ToString()); cur.Length = 0; }
                else cur.Append(c);
            }
            a.Add(cur.ToString());
            return a.ToArray();
        }

        static bool IsBuyKind(string kind)
        {
            // A kind counts as a buy if it contains 买 or 底背驰.
            return !string.IsNullOrEmpty(kind) && (kind.IndexOf("买") >= 0 || kind.IndexOf("底背驰") >= 0);
        }

        /// <summary>
        /// Input is trimmed and lowercased. Eight-character codes with an sh, sz or bj prefix pass
        /// through. Six-digit codes starting with 6 or 9 get sh, those starting with 4 or 8 get bj,
        /// and the rest get sz, so 000001 becomes sz000001. Any other length is returned without a
        /// prefix.
        /// </summary>
        static string NormalizeCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            string c = code.Trim().ToLowerInvariant();
            if (c.Length == 8 && (c.StartsWith("sh") || c.StartsWith("sz") || c.StartsWith("bj"))) return c;
            if (c.Length == 6)
            {
                if (c[0] == '6' || c[0] == '9') return "sh" + c;
                if (c[0] == '4' || c[0] == '8') return "bj" + c;
                return "sz" + c;
            }
            return c;
        }

        /// <summary>
        /// Drops a lowercase exchange prefix for display and uses the code when the name is empty.
        /// Name "Alpha" with sz000001 gives "Alpha 000001". An empty name with sh600000 gives
        /// "sh600000 600000".
        /// </summary>
        static string NameCode(string name, string code)
        {
            string n = string.IsNullOrEmpty(name) ? code : name;
            string c = code ?? "";
            if (c.Length == 8 && (c.StartsWith("sh") || c.StartsWith("sz") || c.StartsWith("bj"))) c = c.Substring(2);
            return n + (n == c ? "" : " " + c);
        }
        /// <summary>
        /// Null becomes an empty string, and tab, CR and LF each become a space.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }
    }
}
