/*
 * Finds the zxg.blk file under the T0002\blocknew subfolder of the given directory and imports it
 * only when its path, write time or length differs from the values the caller passes in. If the
 * given directory fails the IsTdxDir check, the first directory from FindRunningTdxDirs is used
 * instead. Results and errors come back in one object, and the caller feeds its Path, Stamp and
 * Length back in on the next call.
 */
using System;
using System.IO;
using System.Collections.Generic;
using ChanAlert.Data;

namespace ChanAlert.App
{
    internal sealed class TdxWatchlistRead
    {
        public string Directory = "";
        public string Path = "";
        public long Stamp;
        public long Length;
        public ImportResult Import;
        public string Error = "";

        public static TdxWatchlistRead Read(string directory,
                                            string previousPath,
                                            long previousStamp,
                                            long previousLength)
        {
            TdxWatchlistRead r = new TdxWatchlistRead();
            try
            {
                r.Directory = directory;
                if (!TdxImport.IsTdxDir(directory))
                {
                    List<string> cand = TdxImport.FindRunningTdxDirs();
                    if (cand.Count > 0) r.Directory = cand[0];
                }
                r.Path = System.IO.Path.Combine(r.Directory,
                    "T0002\\blocknew\\zxg.blk");
                FileInfo fi = new FileInfo(r.Path);
                if (!fi.Exists)
                {
                    r.Error = "未找到通达信自选文件 zxg.blk";
                    return r;
                }
                r.Stamp = fi.LastWriteTimeUtc.Ticks;
                r.Length = fi.Length;
                // The path comparison ignores case. When nothing changed, Import stays null and
                // Error stays empty, so a null Import with no error means the file is unchanged.
                if (!string.Equals(r.Path, previousPath, StringComparison.OrdinalIgnoreCase)
                    || r.Stamp != previousStamp || r.Length != previousLength)
                {
                    r.Import = TdxImport.ImportBlkFile(r.Path, "通达信自选股", null);
                    // The file is checked again after the import. If it vanished or changed while
                    // being read, Error is set but the possibly partial Import is still returned.
                    FileInfo after = new FileInfo(r.Path);
                    if (!after.Exists || after.LastWriteTimeUtc.Ticks != r.Stamp
                        || after.Length != r.Length)
                        r.Error = "自选文件正在更新，下轮重试";
                }
            }
            catch (Exception ex) { r.Error = "读取失败：" + ex.Message; }
            return r;
        }
    }
}
