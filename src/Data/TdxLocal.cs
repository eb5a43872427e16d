/*
 * Reads TDX daily-bar files from the vipdoc tree under Root, which callers set before use,
 * decoding each 32-byte record into a Bar. LastDate reuses a full read to report the date of the
 * final record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>读取 TDX 本地 vipdoc 下的 .day 日线文件。</summary>
    public static class TdxLocal
    {
        public static string Root = ""; // TDX 安装根目录

        /// <summary>marketCode 如 sz000001,返回完整日线, 按文件顺序。</summary>
        public static List<Bar> ReadDay(string marketCode)
        {
            if (string.IsNullOrEmpty(Root)) return null;
            string mc = marketCode.ToLowerInvariant();
            // The first two characters select the market folder and the whole code names the file;
            // for example, sz000001 maps to vipdoc\sz\lday\sz000001.day.
            if (mc.Length < 8) return null;
            string mkt = mc.Substring(0, 2); // sh/sz/bj
            string path = Path.Combine(Root, string.Format(@"vipdoc\{0}\lday\{1}.day", mkt, mc));
            if (!File.Exists(path)) return null;
            try
            {
                byte[] d = File.ReadAllBytes(path);
                // A partial trailing record is ignored, and files with fewer than 10 records
                // return null.
                int n = d.Length / 32;
                if (n < 10) return null;
                List<Bar> bars = new List<Bar>(n);
                for (int i = 0; i < n; i++)
                {
                    int o = i * 32;
                    // The date is stored as an integer yyyymmdd; for example, 20240105 becomes
                    // 2024-01-05. Records before 1990 or with an out-of-range month or day are
                    // skipped.
                    int date = BitConverter.ToInt32(d, o);
                    if (date < 19900101) continue;
                    Bar b = new Bar();
                    int yr = date / 10000, mo = (date / 100) % 100, da = date % 100;
                    if (mo < 1 || mo > 12 || da < 1 || da > 31) continue;
                    b.Time = new DateTime(yr, mo, da);
                    // Prices are stored as integers in hundredths, so 1234 becomes 12.34.
                    b.Open = BitConverter.ToInt32(d, o + 4) / 100.0;
                    b.High = BitConverter.ToInt32(d, o + 8) / 100.0;
                    b.Low = BitConverter.ToInt32(d, o + 12) / 100.0;
                    b.Close = BitConverter.ToInt32(d, o + 16) / 100.0;
                    b.Amount = BitConverter.ToSingle(d, o + 20);
                    b.Volume = BitConverter.ToInt32(d, o + 24);
                    if (b.High < b.Low) continue;
                    bars.Add(b);
                }
                return bars;
            }
            catch { return null; }
        }

        /// <summary>最后一个交易日, 用于判断数据新鲜度。返回 MinValue 表示无本地数据。</summary>
        public static DateTime LastDate(string marketCode)
        {
            List<Bar> b = ReadDay(marketCode);
            if (b == null || b.Count == 0) return DateTime.MinValue;
            // Takes the last record in file order as the latest date.
            return b[b.Count - 1].Time;
        }

    }
}
