/*
 * Keeps scan results in one UTF-8 text file, one tab-separated line per row, with the date and the
 * kind in the first two columns and the row's own fields after them. SetPath must be called first;
 * while the path is empty or the file is missing, each reader returns an empty result and each
 * writer does nothing. Rewrites collect the lines to keep, write them to a ".tmp" file, delete the
 * old file and move the temporary file into its place. The file is copied once a day before it is
 * rewritten. A companion ".ver" file records which version last wrote each date and kind, and
 * SaveRows checks it before writing and updates it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ChanAlert.Scan
{
    // 扫描历史：每批扫描结果带日期存档（一行一条记录，字段以 \t 分隔）。
    // 结构：日期 \t 区 \t 各字段 …（无表头）。
    // 同日同区重扫：整块覆盖。
    public static class ScanHistory
    {
        /// <summary>
        /// Guards _path and the history file. The code that reads and writes _backupDay also runs
        /// while this lock is held.
        /// </summary>
        private static readonly object _sync = new object();
        private static string _path = "";

        public static void SetPath(string p) { lock (_sync) { _path = p; } }
        public static string GetPath() { lock (_sync) { return _path; } }

        private static string Esc(string s)
        {
            if (s == null) return "";
            // Tabs and line breaks are replaced with spaces so a field can't add columns or lines.
            // For example, "a\tb\nc" becomes "a b c", and null becomes an empty field.
            return s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        // 工作日判定（周末直接剔除；节假日暂不处理）
        public static bool IsTradingDay(DateTime d)
        {
            // Only Saturday and Sunday are rejected, so a weekday holiday still counts as a
            // trading day.
            return d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday;
        }

        // 剔除非交易日（周六/周日）的历史记录；有剔除则做每日备份后覆盖文件，返回剔除条数
        public static int DropNonTradingDays()
        {
            lock (_sync)
            {
                if (string.IsNullOrEmpty(_path) || !File.Exists(_path)) return 0;
                try
                {
                    var keep = new List<string>();
                    int removed = 0;
                    foreach (var line in File.ReadAllLines(_path, Encoding.UTF8))
                    {
                        if (line.Length == 0) continue;
                        var c = line.Split('\t');
                        // Lines with fewer than two columns, and lines whose first column doesn't
                        // parse as a date, are always kept.
                        if (c.Length >= 2)
                        {
                            DateTime dd;
                            if (DateTime.TryParse(c[0], out dd) && !IsTradingDay(dd)) { removed++; continue; }
                        }
                        keep.Add(line);
                    }
                    // When nothing is removed, the method returns early, so the file is neither
                    // backed up nor rewritten.
                    if (removed == 0) return 0;
                    DailyBackup();                       // 先备份今天，覆盖前留一份
                    string tmp = _path + ".tmp";
                    File.WriteAllLines(tmp, keep.ToArray(), new UTF8Encoding(true));
                    if (File.Exists(_path)) File.Delete(_path);
                    File.Move(tmp, _path);
                    return removed;
                }
                catch { return 0; }
            }
        }

        // 该日+区是否已有扫描记录
        public static bool HasRows(string date, string kind)
        {
            if (string.IsNullOrEmpty(_path) || !File.Exists(_path)) return false;
            lock (_sync)
            {
                try
                {
                    foreach (var line in File.ReadAllLines(_path, Encoding.UTF8))
                    {
                        if (line.Length == 0) continue;
                        var c = line.Split('\t');
                        if (c.Length >= 2 && c[0] == date && c[1] == kind) return true;
                    }
                }
                catch { }
            }
            return false;
        }

        // 每日备份：首次写入时把当前历史文件整份复制为 <原名>.bak_YYYYMMDD（同一天不重复复制），永不删除。
        private static string _backupDay = "";
        private static void DailyBackup()
        {
            try
            {
                if (string.IsNullOrEmpty(_path) || !File.Exists(_path)) return;
                string today = DateTime.Now.ToString("yyyyMMdd");
                // _backupDay makes this a no-op after the first call of the day. The existence
                // check below also keeps a backup made earlier that day, so the first copy of the
                // day is preserved.
                if (_backupDay == today) return;
                _backupDay = today;
                string bak = _path + ".bak_" + today;
                if (File.Exists(bak)) return;
                File.Copy(_path, bak, true);
            }
            catch { }
        }

        // 版本门卫：同天同区已由「更高版本」写过，则本次不覆盖。
        // 仅 .ver 记录「更高」拒绝；通过后 NoteVersion 写回自身版本。
        private static string VerPath() { return _path != null ? _path + ".ver" : null; }
        private static int VerNum(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            var p = s.Split('.');
            int a = 0, b = 0, c = 0;
            if (p.Length > 0) int.TryParse(p[0], out a);
            if (p.Length > 1) int.TryParse(p[1], out b);
            if (p.Length > 2) int.TryParse(p[2], out c);
            // Each of the first three dot-separated parts is weighted by 10000, 100 and 1. For
            // example, "1.2.3" gives 10203 and "2.5.100" gives 20600. A missing or non-numeric
            // part counts as 0.
            return a * 10000 + b * 100 + c;
        }
        private static bool VersionGuardPass(string date, string kind)
        {
            try
            {
                string vp = VerPath();
                if (vp == null || !File.Exists(vp)) return true;
                foreach (var ln in File.ReadAllLines(vp, Encoding.UTF8))
                {
                    var c = ln.Split('\t');
                    // Only the first line matching the date and kind is used. An equal version
                    // passes, so the same build can rescan a date and kind; for example, a
                    // recorded "3.0.0" (30000) is above 20600 and blocks the write.
                    if (c.Length >= 3 && c[0] == date && c[1] == kind)
                        return VerNum("2.5.100") >= VerNum(c[2]);
                }
            }
            catch { }
            // A missing .ver file, no matching entry or any read error all let the write go ahead.
            return true;
        }
        private static void NoteVersion(string date, string kind)
        {
            try
            {
                string vp = VerPath();
                if (vp == null) return;
                var lines = new List<string>();
                if (File.Exists(vp))
                {
                    foreach (var ln in File.ReadAllLines(vp, Encoding.UTF8))
                    {
                        var c = ln.Split('\t');
                        // The old entry for this date and kind, and any blank lines, are dropped,
                        // so each date and kind keeps exactly one entry, the one appended below.
                        if (c.Length >= 2 && c[0] == date && c[1] == kind) continue;
                        if (ln.Trim().Length > 0) lines.Add(ln);
                    }
                }
                lines.Add(date + "\t" + kind + "\t2.5.100");
                string tmp = vp + ".tmp";
                // The .ver file is written without a byte-order mark, while the history file is
                // written with one.
                File.WriteAllLines(tmp, lines.ToArray(), new UTF8Encoding(false));
                if (File.Exists(vp)) File.Delete(vp);
                File.Move(tmp, vp);
            }
            catch { }
        }

        // 同一次（日期+区）重扫整块覆盖；写前先每日备份一份
        public static void SaveRows(string date, string kind, List<string[]> rows)
        {
            // An empty row list returns here without touching the file, so this method can't be
            // used to clear a date and kind.
            if (string.IsNullOrEmpty(_path) || rows == null || rows.Count == 0) return;
            // 不在工作日不产生扫描结果：周末的扫描结果一律不写
            { DateTime dd; if (DateTime.TryParse(date, out dd) && !IsTradingDay(dd)) return; }
            if (!VersionGuardPass(date, kind)) return;   // 新版优先：旧版不覆盖更高版本的同日同区
            lock (_sync)
            {
                try
                {
                    DailyBackup();
                    var keep = new List<string>();
                    if (File.Exists(_path))
                    {
                        foreach (var line in File.ReadAllLines(_path, Encoding.UTF8))
                        {
                            if (line.Length == 0) continue;
                            var c = line.Split('\t');
                            // The other lines keep their order, and the new block is appended at
                            // the end, so a rescanned date and kind moves to the end of the file.
                            if (c.Length >= 2 && c[0] == date && c[1] == kind) continue; // 同区覆盖
                            keep.Add(line);
                        }
                    }
                    foreach (var r in rows)
                    {
                        var sb = new StringBuilder();
                        sb.Append(date).Append('\t').Append(kind);
                        foreach (var x in r) sb.Append('\t').Append(Esc(x));
                        keep.Add(sb.ToString());
                    }
                    string tmp = _path + ".tmp";
                    File.WriteAllLines(tmp, keep.ToArray(), new UTF8Encoding(true));
                    if (File.Exists(_path)) File.Delete(_path);
                    File.Move(tmp, _path);
                    // This runs only after the move succeeds. If an earlier step throws, the catch
                    // skips it and the old version entry stays.
                    NoteVersion(date, kind);   // 版本门记账
                }
                catch { }
            }
        }

        // kind 为空则不过滤区
        public static List<string[]> LoadRows(string date, string kind)
        {
            var list = new List<string[]>();
            lock (_sync)
            {
                if (string.IsNullOrEmpty(_path) || !File.Exists(_path)) return list;
                try
                {
                    foreach (var line in File.ReadAllLines(_path, Encoding.UTF8))
                    {
                        if (line.Length == 0) continue;
                        var c = line.Split('\t');
                        // Lines with fewer than three columns are skipped. Each result holds the
                        // columns after the date and kind; for example, "D\tK\ta\tb" gives
                        // ["a","b"].
                        if (c.Length >= 3 && c[0] == date && (string.IsNullOrEmpty(kind) || c[1] == kind))
                        {
                            var f = new string[c.Length - 2];
                            Array.Copy(c, 2, f, 0, f.Length);
                            list.Add(f);
                        }
                    }
                }
                catch { }
            }
            return list;
        }

        // 有记录的日期（去重，最新在前）
        public static List<string> Dates()
        {
            var ds = new List<string>();
            lock (_sync)
            {
                if (string.IsNullOrEmpty(_path) || !File.Exists(_path)) return ds;
                try
                {
                    foreach (var line in File.ReadAllLines(_path, Encoding.UTF8))
                    {
                        if (line.Length == 0) continue;
                        var c = line.Split('\t');
                        if (c.Length >= 2 && !ds.Contains(c[0])) ds.Add(c[0]);
                    }
                }
                catch { }
            }
            // The dates are sorted in descending order by string comparison. Newest-first
            // therefore holds only for zero-padded, year-first date text.
            ds.Sort(delegate(string a, string b) { return b.CompareTo(a); });
            return ds;
        }

        public static bool Has(string date)
        {
            lock (_sync)
            {
                if (string.IsNullOrEmpty(_path) || !File.Exists(_path)) return false;
                try
                {
                    // This matches the date followed by a tab at the start of any line, whatever
                    // the kind, and without checking the column count.
                    foreach (var line in File.ReadAllLines(_path, Encoding.UTF8))
                        if (line.StartsWith(date + "\t")) return true;
                }
                catch { }
            }
            return false;
        }
    }
}
