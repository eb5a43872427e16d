/*
 * Reads K-line bars for a code and period from CSV files that a separate bridge writes into
 * kline_cache, located under CHANALERT_HOME or else the app directory. Fetch parses lines into
 * Bars, trims them to the limit, and reports staleness through err while still returning the data.
 * HasData and ClearBridgeCache scan the same folder for *.futu.csv files whose first line contains
 * the 富途 marker. Nothing here writes bar files.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

using ChanAlert.Core;
using System.Collections.Generic;

namespace ChanAlert.Data
{
    /// <summary>
    /// 富途拿来的数据: 只读 缓存目录\kline_cache\代码_周期.futu.csv.
    /// </summary>
    public class FutuLocalSource : IKlineSource
    {
        public string Name { get { return "富途桥接"; } }
        /// <summary>
        /// Always true; a missing or empty file is reported through Fetch's err instead.
        /// </summary>
        public bool Available { get { return true; } }
        public bool Supports(Period p)
        {
            // 富途没有 4 小时线 (富途 K 线枚举里没有 240), 所以 4h 会 fall back 走别的源.
            return p == Period.M5 || p == Period.M15 || p == Period.M30
                || p == Period.M60 || p == Period.Day || p == Period.Week;
        }

        /// <summary>
        /// Same CHANALERT_HOME fallback as FundFlow, returning "" only if the base-directory lookup
        /// throws; the folder is not created here.
        /// </summary>
        private static string CacheDir()
        {
            string home = "";
            try { home = Environment.GetEnvironmentVariable("CHANALERT_HOME"); }
            catch { }
            if (!string.IsNullOrEmpty(home) && Directory.Exists(home))
                return Path.Combine(home, "kline_cache");

            // 环境变量空 (service 没设), 退化到 exe 目录.
            try { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kline_cache"); }
            catch { return ""; }
        }

        /// <summary>
        /// err is "" on success, a reason with an empty list on failure, or a staleness note
        /// alongside a non-empty list.
        /// </summary>
        public System.Collections.Generic.List<Bar> Fetch(string marketCode, Period p, int limit, out string err)
        {
            err = "";
            var list = new System.Collections.Generic.List<Bar>();

            string dir = CacheDir();
            if (string.IsNullOrEmpty(dir)) { err = "找不到缓存目录"; return list; }

            // The name uses the numeric value of the Period; for example, a period valued 5 gives
            // marketCode + "_5.futu.csv".
            string file = Path.Combine(dir, marketCode + "_" + (int)p + ".futu.csv");
            if (!File.Exists(file))
            {
                err = "富途桥接还没写过这个品种（先运行 启动富途桥接.bat）";
                return list;
            }

            string[] lines;
            try { lines = File.ReadAllLines(file, Encoding.UTF8); }
            catch (Exception e) { err = "读缓存失败: " + e.Message; return list; }

            foreach (var raw in lines)
            {
                string ln = raw.Trim();
                // The marker header and malformed lines drop out through the # check or a failed
                // parse below. Columns after the fifth are ignored, so only time and OHLC are
                // read.
                if (ln.Length == 0 || ln[0] == '#') continue;
                string[] c = ln.Split(',');
                if (c.Length < 5) continue;

                DateTime dt; double o, h, l, cl;
                // Date and prices parse with the current culture.
                if (!DateTime.TryParse(c[0], out dt)) continue;
                if (!double.TryParse(c[1], out o)) continue;
                if (!double.TryParse(c[2], out h)) continue;
                if (!double.TryParse(c[3], out l)) continue;
                if (!double.TryParse(c[4], out cl)) continue;

                var b = new Bar();
                b.Time = dt; b.Open = o; b.High = h; b.Low = l; b.Close = cl;
                list.Add(b);
            }

            if (list.Count == 0) { err = "富途缓存文件是空的"; return list; }

            // 文件久了不写超过 30 分钟 → 富途桥接脚本多半是挂了.
            // 给个 **提示** 不要当成失败静默掉 (用户看了会误以为数据是新的).
            try
            {
                // Staleness is judged from the file's write time, not from the bar times, and a
                // failure here keeps err as it was.
                DateTime last = File.GetLastWriteTime(file);
                double mins = (DateTime.Now - last).TotalMinutes;
                if (mins > 30)
                    err = "（富途数据是 " + (int)mins + " 分钟前的，桥接脚本可能没在跑）";
            }
            catch { }

            // Keeps the last limit lines in file order; a limit of 0 or less returns everything.
            if (limit > 0 && list.Count > limit)
                list.RemoveRange(0, list.Count - limit);
            return list;
        }

        /// <summary>
        /// 缓存里有首行带「富途」的 *.futu.csv 就说明富途桥接在跑过. UI 只用来决定要不要显示"富途已开/未启动"
        /// 的状态灯, 不影响取数.
        /// </summary>
        public static bool HasData()
        {
            // Any exception, including a missing folder, gives false.
            try
            {
                string dir = CacheDir();
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;

                // futu.csv 是富途桥接写的 K 线缓存, 首行带「富途」标记.
                var files = Directory.GetFiles(dir, "*.futu.csv");
                foreach (var f in files)
                {
                    try
                    {
                        // Only the first line of each file is read.
                        using (var sr = new StreamReader(f, Encoding.UTF8))
                        {
                            string head = sr.ReadLine();
                            if (head != null && head.IndexOf("富途") >= 0) return true;
                        }
                    }
                    catch { }
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// 删富途桥接写的 .futu.csv (首行带「富途」标记的), 返回删掉的个数. UI 的【降级】按钮调这个.
        /// </summary>
        public static int ClearBridgeCache()
        {
            // Files whose first line lacks the marker are kept. Files that cannot be read or
            // deleted are skipped silently and not counted.
            int n = 0;
            try
            {
                string dir = CacheDir();
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return 0;
                var files = Directory.GetFiles(dir, "*.futu.csv");
                foreach (var f in files)
                {
                    try
                    {
                        using (var sr = new StreamReader(f, Encoding.UTF8))
                        {
                            string head = sr.ReadLine();
                            // The continue leaves the using block, and the reader is disposed
                            // before File.Delete runs, so the file is no longer held open by this
                            // reader when it is deleted.
                            if (head == null || head.IndexOf("富途") < 0) continue;
                        }
                        File.Delete(f); n++;
                    }
                    catch { }
                }
            }
            catch { }
            return n;
        }
    }
}
