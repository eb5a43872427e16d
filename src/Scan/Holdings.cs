/*
 * Keeps a holdings table in a CSV file. The path is set through SetPath and guarded by the same
 * lock that every load, save and merge takes. Load parses the file into Item rows with a small
 * quote-aware splitter and tolerates short rows and bad numbers. Save writes the whole list back
 * in the same column order through a temporary file that then replaces the target, retrying
 * briefly while the file is busy. MergeFired re-reads the file and copies the per-day alert
 * markers from an older in-memory list onto it before saving, so every other column edited on disk
 * is kept. SuggestStop and SuggestQty are pure arithmetic helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    public static class Holdings
    {
        /// <summary>
        /// Guards _path and all file access. MergeFired takes it and then calls Load and Save,
        /// which take it again.
        /// </summary>
        static readonly object _sync = new object();
        /// <summary>
        /// Stays empty until SetPath is called. While it is empty, Load returns an empty list and
        /// Save fails with a message instead of writing.
        /// </summary>
        static string _path = "";

        public static void SetPath(string p)
        {
            lock (_sync) _path = p;
        }

        public static string GetPath()
        {
            lock (_sync) return _path;
        }

        public static string DefaultPath(string baseDir)
        {
            return Path.Combine(baseDir, "holdings.csv");
        }

        public static List<Item> Load()
        {
            lock (_sync)
            {
                List<Item> list = new List<Item>();
                // A missing or unset file is not an error: the caller gets an empty list, which
                // MergeFired treats as nothing to merge.
                if (string.IsNullOrEmpty(_path) || !File.Exists(_path)) return list;
                try
                {
                    // ReadAllLines honours the byte-order mark that Save writes, so the file
                    // round-trips as UTF-8.
                    foreach (string ln in File.ReadAllLines(_path, Encoding.UTF8))
                    {
                        string line = ln.Trim();
                        // Skips comment lines, which include the four header lines Save emits, and
                        // a bare column-title row starting with "code,".
                        if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("code,")) continue;
                        string[] c = SplitCsv(line);
                        // A row needs at least code, name, cost and quantity. Later columns are
                        // optional and fall back to zero, empty or, for the push column, true.
                        if (c.Length < 4) continue;
                        Item it = new Item();
                        string rawCode = c[0].Trim();
                        string normalized = MarketData.Normalize(rawCode);
                        // Keeps the code as typed when Normalize returns an empty string, so an
                        // unrecognised code still loads instead of being dropped.
                        it.Code = normalized.Length > 0 ? normalized : rawCode;
                        it.Name = c.Length > 1 ? c[1].Trim() : "";
                        it.Cost = D(c.Length > 2 ? c[2] : "");
                        // Quantity is parsed as a double and truncated, so "150.9" loads as 150.
                        // Unparseable text gives 0 through D.
                        it.Qty = (int)D(c.Length > 3 ? c[3] : "");
                        it.StopPrice = D(c.Length > 4 ? c[4] : "");
                        it.Target1 = D(c.Length > 5 ? c[5] : "");
                        it.Target2 = D(c.Length > 6 ? c[6] : "");
                        DateTime bd;
                        // An empty or unparseable date leaves BuyDate at MinValue, which Save
                        // writes back as an empty column.
                        if (c.Length > 7 && DateTime.TryParse(c[7], out bd)) it.BuyDate = bd;
                        it.Note = c.Length > 8 ? c[8].Trim() : "";
                        it.FiredDay = c.Length > 9 ? c[9].Trim() : "";
                        it.FiredFlags = c.Length > 10 ? c[10].Trim() : "";
                        // Only a literal 0 turns phone pushes off. "1" or any other text keeps
                        // them on, and a missing column also means on.
                        it.PushPhone = c.Length > 11 ? (c[11].Trim() != "0") : true; // 默认推
                        if (it.Code.Length > 0) list.Add(it);
                    }
                }
                catch { }
                // Any read or parse exception is swallowed, and the rows parsed before it are
                // still returned.
                return list;
            }
        }

        public static bool Save(List<Item> list)
        {
            // For callers that only need success or failure; the reason text is discarded.
            string error;
            return Save(list, out error);
        }

        // 原子写：写零时文件 + Replace/Move；写盘抛异常（锁住/权限/磁盘满）→ 返 false，旧文件毫发无伤，杜绝"半截"
        public static bool Save(List<Item> list, out string error)
        {
            lock (_sync)
            {
                error = "";
                if (string.IsNullOrEmpty(_path))
                {
                    error = "持仓文件路径尚未初始化，请重新打开软件后再试。";
                    return false;
                }
                // Replace or Move is tried up to six times. The sleeps of 60, 120, 180, 240 and
                // 300 ms between attempts add up to at most 900 ms of waiting before giving up.
                const int MaxAttempts = 6;
                try
                {
                    StringBuilder sb = new StringBuilder();
                    // Every header line starts with '#', so Load skips them. The second line lists
                    // the column order that both Save and Load index by.
                    sb.AppendLine("# 天枢量化 持仓表");
                    sb.AppendLine("# code,name,cost,qty,stop,target1,target2,buydate,note,firedDay,firedFlags,push");
                    sb.AppendLine("# 止损/目标填 0 表示不设。成本价填了才能算浮盈。");
                    sb.AppendLine("# 最后一列 push: 1=波段提示推手机, 0=不推(本地照旧响铃/进流水)。不写=推。");
                    foreach (Item it in list)
                    {
                        // Prices are written with three decimals in invariant culture, so D parses
                        // them back on any locale. Text fields pass through Csv, so embedded
                        // commas and quotes survive SplitCsv.
                        sb.Append(Csv(it.Code)).Append(',')
                          .Append(Csv(it.Name)).Append(',')
                          .Append(it.Cost.ToString("F3", CultureInfo.InvariantCulture)).Append(',')
                          .Append(it.Qty).Append(',')
                          .Append(it.StopPrice.ToString("F3", CultureInfo.InvariantCulture)).Append(',')
                          .Append(it.Target1.ToString("F3", CultureInfo.InvariantCulture)).Append(',')
                          .Append(it.Target2.ToString("F3", CultureInfo.InvariantCulture)).Append(',')
                          .Append(it.BuyDate == DateTime.MinValue ? "" : it.BuyDate.ToString("yyyy-MM-dd")).Append(',')
                          .Append(Csv(it.Note)).Append(',')
                          .Append(Csv(it.FiredDay)).Append(',')
                          .Append(Csv(it.FiredFlags)).Append(',')
                          .Append(it.PushPhone ? "1" : "0")
                          .AppendLine();
                    }
                    // Resolved to an absolute path so the temporary file is created in the same
                    // directory as the target.
                    string target = Path.GetFullPath(_path);
                    string dir = Path.GetDirectoryName(target);
                    if (string.IsNullOrEmpty(dir)) dir = ".";
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    // A fresh GUID name together with FileMode.CreateNew keeps two saves from
                    // writing into the same temporary file. CreateNew throws rather than reuse an
                    // existing file.
                    string tmp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    string content = sb.ToString();
                    Exception lastError = null;
                    try
                    {
                        // The UTF-8 writer with a byte-order mark matches the encoding Load reads
                        // with.
                        using (FileStream fs = new FileStream(tmp, FileMode.CreateNew,
                                   FileAccess.Write, FileShare.None))
                        using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(true)))
                        {
                            sw.Write(content);
                            sw.Flush();
                            // Flush(true) pushes the bytes to disk before the swap, so the file
                            // swapped in is complete rather than partly cached.
                            fs.Flush(true);
                        }

                        for (int attempt = 0; attempt < MaxAttempts; attempt++)
                        {
                            try
                            {
                                // Replace swaps the finished temp file over the existing file in
                                // one step, with no backup. Move covers the first save, when no
                                // file exists yet.
                                if (File.Exists(target))
                                    File.Replace(tmp, target, null, true);
                                else
                                    File.Move(tmp, target);
                                // Returning here still runs the finally block, which then finds
                                // the temp file already consumed.
                                return true;
                            }
                            catch (IOException ex)
                            {
                                lastError = ex;
                                // The low 16 bits of the HRESULT hold the Windows error code. Only
                                // the four codes listed are retried; any other IOException stops
                                // the loop at once. SaveError maps 32 and 33 to the "file in use"
                                // message.
                                int code = System.Runtime.InteropServices.Marshal.GetHRForException(ex) & 0xFFFF;
                                if (code != 32 && code != 33 && code != 80 && code != 183)
                                    break;
                            }
                            catch (UnauthorizedAccessException ex)
                            {
                                // Permission errors are not retried.
                                lastError = ex;
                                break;
                            }
                            // There is no sleep after the last attempt, so a failing save returns
                            // without extra delay.
                            if (attempt < MaxAttempts - 1)
                                System.Threading.Thread.Sleep(60 * (attempt + 1));
                        }
                    }
                    finally
                    {
                        // Removes the temp file whenever the swap did not consume it, including
                        // after an exception while writing. A failure here is ignored, so it
                        // cannot mask the save result.
                        try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    }
                    // Reached only when every attempt failed or a non-retried error broke the
                    // loop. The target file is left as it was.
                    error = SaveError(lastError);
                    if (lastError != null) ErrLog.Note("Holdings.Save " + target, lastError);
                    return false;
                }
                catch (Exception e)
                {
                    // Failures before the swap loop, such as creating the directory or writing the
                    // temp file, land here and get the same message and log entry.
                    error = SaveError(e);
                    ErrLog.Note("Holdings.Save " + _path, e);
                    return false;
                }
            }
        }

        static string SaveError(Exception e)
        {
            string message = "持仓文件保存失败。";
            // A null exception gives code 0, so only the read-only check or the generic message
            // can apply.
            int code = e == null ? 0 : System.Runtime.InteropServices.Marshal.GetHRForException(e) & 0xFFFF;
            bool readOnly = false;
            try
            {
                // If the file does not exist, the exception is swallowed and the flag stays false.
                readOnly = (File.GetAttributes(_path) & FileAttributes.ReadOnly) != 0;
            }
            catch { }
            // Checks in this order: read-only first, whatever was thrown; then the in-use codes;
            // then missing permission; then the disk-full codes. Otherwise the system message is
            // appended.
            if (readOnly)
                message = "持仓文件被设为只读，请在文件属性中取消只读后重试。";
            else if (code == 32 || code == 33)
                message = "持仓文件仍被其他程序占用。请关闭打开此文件的表格软件或其他天枢窗口后重试。";
            else if (e is UnauthorizedAccessException)
                message = "当前账户没有写入持仓文件或所在文件夹的权限。请检查该文件夹的写入权限。";
            else if (code == 0x70 || code == 0x27)
                message = "磁盘空间不足，请释放空间后重试。";
            else if (e != null)
                message += "\r\n系统原因：" + e.Message;
            // Every message ends with the configured path so the user can find the file.
            return message + "\r\n文件位置：" + _path;
        }

        /// <summary>
        /// Handles an in-memory list that may be out of date. The file is re-read, and only
        /// FiredDay and FiredFlags are copied from stale rows with a matching code. Returns true
        /// only if something changed and the save succeeded.
        /// </summary>
        public static bool MergeFired(List<Item> stale)
        {
            lock (_sync)
            {
                // Returns false without touching the file for a null or empty list, and also when
                // the file is empty or missing.
                if (stale == null || stale.Count == 0) return false;
                List<Item> cur = Load();
                if (cur.Count == 0) return false;
                bool any = false;
                // For each row on disk, the first stale row with the same code wins. Its values
                // overwrite the disk values whichever one is newer.
                foreach (Item c in cur)
                    foreach (Item s in stale)
                        if (s.Code == c.Code)
                        {
                            // Null and empty are treated alike, so a null field alone does not
                            // count as a change.
                            string sd = s.FiredDay == null ? "" : s.FiredDay, sf = s.FiredFlags == null ? "" : s.FiredFlags;
                            string cd = c.FiredDay == null ? "" : c.FiredDay, cf = c.FiredFlags == null ? "" : c.FiredFlags;
                            if (sd == cd && sf == cf) break;
                            c.FiredDay = sd; c.FiredFlags = sf;
                            any = true; break;
                        }
                // Save runs while this method still holds _sync, so the read, change and write
                // form one step against other callers.
                return any ? Save(cur) : false;
            }
        }

        static double D(string s)
        {
            double v;
            // Parses with invariant culture and NumberStyles.Float: "12.5" and "-3e2" parse, while
            // "12,5" or empty text give 0, so a bad cell never aborts a row.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        // ===== 止损线/仓位建议（机器算好，人用不着心算) =====
        // 止损线 = 成本价 × (1 - 默认止损幅度%)，给四舍五入到 3 位
        public static double SuggestStop(double cost, double pct)
        {
            // No cost means no stop. Otherwise, for example, cost 12.34 at 7% gives 12.34 × 0.93 =
            // 11.4762, rounded to 11.476.
            if (cost <= 0) return 0;
            return Math.Round(cost * (1 - pct / 100.0), 3);
        }

        // 建议仓位 = (总拟投入资金 × 亏损容忍%/100) / (成本 - 止损线)，按 100 股一手向下取整
        // 例：资金 100000，容忍 1%，成本 50，止损 45
        //     => 1000 / 5 = 200 股；不足一手 → 0 表示"该笔不入场"
        public static int SuggestQty(double totalCapital, double maxLossPct, double cost, double stop)
        {
            // Zero capital, zero cost, no stop, or a stop at or above cost all mean no position.
            if (totalCapital <= 0 || cost <= 0 || stop <= 0 || stop >= cost) return 0;
            double maxLossRmb = totalCapital * maxLossPct / 100.0;
            double lossPerShare = cost - stop;
            if (lossPerShare <= 0) return 0;
            // Example: capital 100000, 1%, cost 10, stop 9.3 → 1000 / 0.7 = 1428.57 shares → 14.28
            // lots → truncated to 14 → 1400 shares.
            int sharesLot = (int)(maxLossRmb / lossPerShare / 100.0) * 100;     // 向下取整到 100 的整数倍 (1 手)
            // A negative loss percentage makes the result negative, which is clamped to 0.
            return sharesLot < 0 ? 0 : sharesLot;
        }

        static string Csv(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Only values containing a comma or quote get quoted, with inner quotes doubled; for
            // example a"b,c becomes "a""b,c".
            if (s.IndexOf(',') < 0 && s.IndexOf('"') < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        static string[] SplitCsv(string line)
        {
            List<string> r = new List<string>();
            StringBuilder sb = new StringBuilder();
            // Tracks whether the scan is inside a quoted section, where commas belong to the
            // field.
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (quoted)
                {
                    if (ch == '"')
                    {
                        // A doubled quote inside a quoted section is a literal quote; a single one
                        // ends the section.
                        if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                        else quoted = false;
                    }
                    else sb.Append(ch);
                }
                else
                {
                    // A quote anywhere in an unquoted field opens quoting, and the quote itself is
                    // not kept.
                    if (ch == '"') quoted = true;
                    else if (ch == ',') { r.Add(sb.ToString()); sb.Length = 0; }
                    else sb.Append(ch);
                }
            }
            // The last field is always added, so "a," yields two fields and an empty line yields
            // one empty field.
            r.Add(sb.ToString());
            return r.ToArray();
        }

        /// <summary>
        /// One holdings row. The fields above Price are written by Save and read by Load. Price,
        /// PreClose, ChangePct and HasQuote never go to the file and start at zero or false after
        /// Load.
        /// </summary>
        public class Item
        {
            public string Code = "";
            public string Name = "";
            public double Cost;
            public int Qty;
            public double StopPrice;
            public double Target1;
            public double Target2;
            public DateTime BuyDate = DateTime.MinValue;
            public string Note = "";
            public string FiredDay = "";
            public string FiredFlags = "";
            public bool PushPhone = true;                  // 持仓判断是否推本地手机；false=不推

            public double Price;
            public double PreClose;
            public double ChangePct;
            public bool HasQuote;

            public double ProfitPct
            {
                // Example: cost 10 and price 11 give 10%. Without a quote or a cost the value is
                // 0.
                get { return Cost > 0 && HasQuote ? (Price - Cost) / Cost * 100.0 : 0; }
            }
            public double ProfitAmt
            {
                // With quantity 200, the same prices give (11 − 10) × 200 = 200.
                get { return Cost > 0 && HasQuote ? (Price - Cost) * Qty : 0; }
            }
            public double MarketValue
            {
                get { return HasQuote ? Price * Qty : 0; }
            }

            public bool Fired(string flag, DateTime today)
            {
                // Flags only count for the given day: a FiredDay from another date means nothing
                // has fired today. The check looks for the flag text inside the "|"-joined list.
                string d = today.ToString("yyyy-MM-dd");
                if (FiredDay != d) return false;
                return FiredFlags.IndexOf(flag) >= 0;
            }
            public void MarkFired(string flag, DateTime today)
            {
                // Example: MarkFired("stop") then MarkFired("t1") on one day gives "stop|t1". On
                // the next day, MarkFired("t1") resets the list to "t1". Marking a flag twice on
                // one day adds nothing.
                string d = today.ToString("yyyy-MM-dd");
                if (FiredDay != d) { FiredDay = d; FiredFlags = ""; }
                if (FiredFlags.IndexOf(flag) < 0)
                    FiredFlags = FiredFlags.Length == 0 ? flag : FiredFlags + "|" + flag;
            }
        }
    }
}
