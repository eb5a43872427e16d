/*
 * Stores the first confirmed occurrence of each formal signal, one XML list per stock code and
 * period, and merges those records back into fresh analysis results. Record holds an in-process
 * lock and a named system mutex for the target file, rereads the file without the cache, and
 * returns any entry with the same identity instead of adding a duplicate. A new entry is written
 * through a temporary file that then replaces the original. Load and LoadRecorded read through a
 * shared cache that is checked against file time and length, and Load also adds matching rows
 * recovered from the CSV log. Attach copies stored confirmation and anchor data onto a result's
 * live signals, so first-confirmed values survive recomputation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>首次形成的缠论信号历史记录。</summary>
    internal static class SignalJournal
    {
        /// <summary>
        /// Guards Cache and file access within this process, because Read and ReadLegacy both write
        /// to Cache; Record also takes a named mutex so other processes are kept out.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Keyed by path and shared by the XML journal files and the legacy log. Journal entries
        /// are handed out only as copies, but a legacy entry's list is returned directly.
        /// </summary>
        private static readonly Dictionary<string, Cached> Cache =
            new Dictionary<string, Cached>();
        private static readonly XmlSerializer Serializer =
            new XmlSerializer(typeof(List<Signal>));

        /// <summary>
        /// A signal qualifies only when it has a kind, is not a main-build kind, is neither
        /// provisional nor waiting for structure confirmation, and has a set confirmation time no
        /// earlier than its pivot time. Anything else is neither written nor kept on read.
        /// </summary>
        internal static bool Formal(Signal s)
        {
            return s != null && s.Kind != SignalKind.None
                && !Signal.IsMainBuild(s.Kind) && !s.IsProvisional
                && !s.RequiresStructureConfirmation
                && s.ConfirmedAt != DateTime.MinValue
                && s.ConfirmedAt >= s.Time;
        }

        /// <summary>
        /// Builds the key from the level flag, the kind number and the pivot ticks, for example
        /// "D|3|&lt;ticks&gt;" for a duan signal. Code and period are not part of it, so it is
        /// unique only within one file.
        /// </summary>
        internal static string Identity(Signal s)
        {
            return (s.IsDuan ? "D|" : "B|") + (int)s.Kind + "|" + s.Time.Ticks;
        }

        /// <summary>
        /// Produces the SHA-256 of the UTF-8 text as 64 uppercase hex characters, giving a
        /// fixed-length name for files and mutexes whatever the input contains.
        /// </summary>
        private static string Digest(string value)
        {
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(
                    Encoding.UTF8.GetBytes(value))).Replace("-", "");
        }

        /// <summary>
        /// The folder sits beside the config file, or in the base directory when no config path is
        /// set. Because the code is lowercased before hashing, "ABC" and "abc" map to the same
        /// file.
        /// </summary>
        internal static string FilePath(AppConfig cfg, string code, Period period)
        {
            string dir = string.IsNullOrEmpty(cfg.ConfigPath)
                ? AppConfig.BaseDir() : Path.GetDirectoryName(Path.GetFullPath(cfg.ConfigPath));
            dir = Path.Combine(dir, "signal_history_managed");
            return Path.Combine(dir, Digest(code.ToLowerInvariant()
                + "|" + (int)period) + ".xml");
        }

        /// <summary>
        /// Deep-copies each signal so that callers never share Signal objects with the cached list.
        /// </summary>
        private static List<Signal> Copy(List<Signal> source)
        {
            List<Signal> copy = new List<Signal>();
            foreach (Signal s in source) copy.Add(s.Copy());
            return copy;
        }

        /// <summary>
        /// A cache hit needs an unchanged write time and length. A missing file records MinValue
        /// and 0, so a file that stays missing also hits the cache. force skips the check.
        /// </summary>
        private static List<Signal> Read(string path, bool force)
        {
            FileInfo info = new FileInfo(path);
            DateTime stamp = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
            long length = info.Exists ? info.Length : 0;
            Cached cached;
            if (!force && Cache.TryGetValue(path, out cached)
                && stamp == cached.Stamp && length == cached.Length)
                return Copy(cached.Signals);

            List<Signal> signals = new List<Signal>();
            if (info.Exists)
            {
                // Sharing ReadWrite and Delete lets the read coexist with a writer or a
                // File.Replace. With DTDs prohibited and no resolver, no external entities are
                // processed.
                using (FileStream input = File.Open(path, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (XmlReader reader = XmlReader.Create(input, new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null
                }))
                    signals = (List<Signal>)Serializer.Deserialize(reader);
            }
            // Filters before caching, so both the returned list and the cached copy exclude
            // entries that are not formal or have no record time.
            signals.RemoveAll(delegate(Signal s)
            { return !Formal(s) || s.RecordedAt == DateTime.MinValue; });
            // Bounds memory by clearing the whole cache once it holds more than 512 paths, instead
            // of evicting single entries.
            if (Cache.Count > 512) Cache.Clear();
            Cache[path] = new Cached { Stamp = stamp, Length = length,
                Signals = Copy(signals) };
            return signals;
        }

        /// <summary>
        /// Returns the stored signals plus those legacy log entries that match the code
        /// (case-insensitive) and period name and have an identity not already present. Any failure
        /// is logged and yields an empty list.
        /// </summary>
        internal static List<Signal> Load(AppConfig cfg, string code, Period p)
        {
            lock (Gate)
            {
                try
                {
                    List<Signal> signals = Read(FilePath(cfg, code, p), false);
                    HashSet<string> known = new HashSet<string>();
                    foreach (Signal s in signals) known.Add(Identity(s));
                    // known.Add returns false for an identity already seen, so repeated rows
                    // inside the log are also skipped; each accepted row is copied before it is
                    // added.
                    foreach (Signal legacy in Legacy(cfg.LogPath))
                        if (string.Equals(legacy.Code, code, StringComparison.OrdinalIgnoreCase)
                            && legacy.Period == Periods.Name(p)
                            && known.Add(Identity(legacy)))
                            signals.Add(legacy.Copy());
                    return signals;
                }
                catch (Exception ex)
                {
                    ErrLog.Note("SignalJournal.Load", ex);
                    return new List<Signal>();
                }
            }
        }

        /// <summary>
        /// Collects every journal file by reusing FilePath's folder. Gate is taken per file, so
        /// other calls can run between files. A file that fails is logged and skipped.
        /// </summary>
        internal static List<Signal> LoadRecorded(AppConfig cfg)
        {
            List<Signal> result = new List<Signal>();
            string dir = Path.GetDirectoryName(FilePath(cfg, "", Period.Day));
            if (!Directory.Exists(dir)) return result;
            foreach (string file in Directory.GetFiles(dir, "*.xml"))
            {
                try
                {
                    lock (Gate) result.AddRange(Read(file, false));
                }
                catch (Exception ex)
                {
                    ErrLog.Note("SignalJournal.LoadRecorded", ex);
                }
            }
            return result;
        }

        /// <summary>
        /// When reading fails, this falls back to the list last cached for the same path, or
        /// returns an empty list.
        /// </summary>
        private static List<Signal> Legacy(string path)
        {
            try { return ReadLegacy(path); }
            catch (Exception ex)
            {
                ErrLog.Note("SignalJournal.Legacy", ex);
                Cached cached;
                return string.IsNullOrEmpty(path) || !Cache.TryGetValue(path, out cached)
                    ? new List<Signal>() : cached.Signals;
            }
        }

        /// <summary>
        /// Reads CSV columns: 0 record time, 1 code, 2 name, 3 period, 5 kind name, 6 confirmation
        /// time, 7 confirmation price, 9 detail, 10 pivot time. Rows with fewer than 11 columns,
        /// values that don't parse, or a confirmation before the pivot are skipped.
        /// </summary>
        private static List<Signal> ReadLegacy(string path)
        {
            List<Signal> result = new List<Signal>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return result;
            FileInfo info = new FileInfo(path);
            Cached cached;
            if (Cache.TryGetValue(path, out cached) && cached.Stamp == info.LastWriteTimeUtc
                && cached.Length == info.Length) return cached.Signals;
            HashSet<string> known = new HashSet<string>();
            foreach (string raw in File.ReadLines(path, Encoding.UTF8))
            {
                string[] c = ChanMonitor.SplitCsvLine(raw);
                DateTime recorded, pivot, confirmed;
                double anchor;
                if (c.Length < 11 || !DateTime.TryParse(c[0], out recorded)
                    || !DateTime.TryParse(c[6], out confirmed) || !DateTime.TryParse(c[10], out pivot)
                    || confirmed < pivot) continue;
                double confirmationPrice;
                if (!double.TryParse(c[7], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out confirmationPrice)) continue;
                // The anchor price is the number after "@" in the detail's pivot segment; rows
                // without that number are dropped.
                Match anchored = Regex.Match(c[9], @"；拐点\s+[^;；@]*@([0-9]+(?:\.[0-9]+)?)；确认K线");
                if (!anchored.Success || !double.TryParse(anchored.Groups[1].Value,
                    NumberStyles.Float, CultureInfo.InvariantCulture, out anchor))
                    continue;
                // A leading "段" marks a duan signal and is removed before the kind name is looked
                // up.
                bool duan = c[5].StartsWith("段", StringComparison.Ordinal);
                string kindName = duan ? c[5].Substring(1) : c[5];
                // A name matching no kind leaves None, and Formal then rejects the row.
                SignalKind kind = SignalKind.None;
                foreach (SignalKind candidate in Enum.GetValues(typeof(SignalKind)))
                    if (Signal.KindName(candidate) == kindName) { kind = candidate; break; }
                Signal signal = new Signal
                {
                    Code = c[1], Name = c[2], Period = c[3], Kind = kind,
                    IsDuan = duan, Time = pivot, Price = anchor,
                    ConfirmedAt = confirmed, ConfirmationPrice = confirmationPrice,
                    RecordedAt = recorded, AnchorTime = pivot, AnchorPrice = anchor,
                    Detail = c[9] + "；从旧日志恢复，沿用原日志拐点价"
                };
                // Code and period are added to the key because one log file mixes all stocks and
                // periods.
                if (Formal(signal) && known.Add(signal.Code + "|" + signal.Period + "|" + Identity(signal)))
                    result.Add(signal);
            }
            Cache[path] = new Cached { Stamp = info.LastWriteTimeUtc,
                Length = info.Length, Signals = result };
            return result;
        }

        /// <summary>
        /// Returns the stored version of the signal: either the earlier entry or the newly written
        /// copy. A signal that is not formal is returned unchanged and nothing is written.
        /// </summary>
        internal static Signal Record(AppConfig cfg, Period p, ChanResult result,
            Signal signal, DateTime arrived)
        {
            if (!Formal(signal)) return signal;
            string path = FilePath(cfg, signal.Code, p);
            // The mutex name comes from the hash of the uppercased path, so writers of the same
            // file in one session take turns.
            lock (Gate)
            using (Mutex mutex = new Mutex(false, @"Local\MelneVioSignals_"
                + Digest(path.ToUpperInvariant())))
            {
                bool owned = false;
                try
                {
                    // Waits up to 3 seconds. An abandoned mutex still counts as acquired; a
                    // timeout throws IOException to the caller.
                    try { owned = mutex.WaitOne(3000); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new IOException("信号记录被占用，请稍后重试");

                    // Forces a fresh read so that a stale cache cannot hide an entry another
                    // process has just written.
                    List<Signal> current = Read(path, true);
                    string id = Identity(signal);
                    // The first confirmation wins: if the identity already exists, its copy is
                    // returned and the file is left unchanged.
                    foreach (Signal item in current)
                        if (Identity(item) == id) return item.Copy();

                    Signal copy = signal.Copy();
                    copy.Period = Periods.Name(p);
                    // The anchor defaults to the pivot. With a result, it moves to the chart
                    // point's bar time and price, but only when the point's index falls within
                    // Bars.
                    copy.AnchorTime = copy.Time;
                    copy.AnchorPrice = copy.Price;
                    if (result != null)
                    {
                        ChartWickAnchors.Point pt = new ChartWickAnchors(result).SignalPoint(copy);
                        if (pt.Index >= 0 && pt.Index < result.Bars.Count)
                        {
                            copy.AnchorTime = result.Bars[pt.Index].Time;
                            copy.AnchorPrice = pt.Price;
                        }
                    }
                    copy.RecordedAt = arrived;
                    current.Add(copy);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Uses a unique temp name, and CreateNew refuses an existing file. Flush(true)
                    // reaches the disk before the swap, File.Replace keeps the previous file as
                    // .bak, and finally removes any temp left after a failure.
                    string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        using (FileStream output = new FileStream(temp, FileMode.CreateNew,
                            FileAccess.Write, FileShare.None))
                        {
                            Serializer.Serialize(output, current);
                            output.Flush(true);
                        }
                        if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
                        else File.Move(temp, path);
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                    // Drops the cache entry because the new file's time and length were not
                    // captured; the next Read reloads them.
                    Cache.Remove(path); return copy.Copy();
                }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Applies only stored signals confirmed no later than the last bar and anchored within the
        /// bar range. Each one replaces any history entry with the same identity, and the history
        /// is then sorted by EventTime.
        /// </summary>
        internal static void Attach(AppConfig cfg, Period p, ChanResult result)
        {
            if (result == null || result.Bars.Count == 0) return;
            DateTime latest = result.Bars[result.Bars.Count - 1].Time;
            DateTime earliest = result.Bars[0].Time;
            List<Signal> recorded = Load(cfg, result.Code, p);
            foreach (Signal s in recorded)
            {
                if (s.ConfirmedAt > latest || s.AnchorTime < earliest
                    || s.AnchorTime > latest) continue;
                string id = Identity(s);
                result.SignalHistory.RemoveAll(delegate(Signal item)
                { return Identity(item) == id; });
                result.SignalHistory.Add(s.Copy());
                foreach (Signal current in result.AllSignals(0))
                    if (Formal(current) && Identity(current) == id)
                    {
                        current.RecordedAt = s.RecordedAt;
                        // Live signals always take the recorded time, but they take confirmation
                        // and anchor data only when the pivot price matches within 1e-8.
                        if (Math.Abs(current.Price - s.Price) < 0.00000001)
                        {
                            current.ConfirmedAt = s.ConfirmedAt;
                            current.ConfirmationPrice = s.ConfirmationPrice;
                            current.AnchorTime = s.AnchorTime;
                            current.AnchorPrice = s.AnchorPrice;
                        }
                    }
            }
            result.SignalHistory.Sort(delegate(Signal a, Signal b)
            { return a.EventTime.CompareTo(b.EventTime); });
        }

        /// <summary>
        /// Appends to the detail text the pivot time, the pivot price to 3 decimals and the first
        /// confirmation time, each time as month-day hour:minute.
        /// </summary>
        internal static TapeRow ToTape(Signal s, Period p)
        {
            return new TapeRow
            {
                Code = s.Code, Name = s.Name, P = p, Period = Periods.Name(p),
                Kind = s.Kind, IsDuan = s.IsDuan, PivotTime = s.Time,
                SignalTime = s.EventTime, Price = s.EventPrice, ArrivedAt = s.RecordedAt,
                Detail = s.Detail + "；拐点 " + s.Time.ToString("MM-dd HH:mm")
                    + " @" + s.Price.ToString("F3") + "；首次确认 "
                    + s.EventTime.ToString("MM-dd HH:mm")
            };
        }

        /// <summary>
        /// Records the last write time (UTC) and length that identify the file version its list
        /// came from.
        /// </summary>
        private sealed class Cached
        {
            internal DateTime Stamp;
            internal long Length;
            internal List<Signal> Signals;
        }
    }
}
