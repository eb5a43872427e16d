/*
 * Looks up the industry name of a six-digit A-share code in an in-memory table that is filled
 * once, on first use, under a single lock. Loading looks for a TDX hq_cache directory, joins its
 * two cfg files into stock code to board name, and then tops the table up from the embedded
 * Industry.json resource. When the directory, the files or the rows are missing, it uses the
 * embedded resource alone. A load attempt is not repeated until Reload clears the table and the
 * flags. Lookups filter the input code before reading the table and return an empty string on any
 * miss or exception, while LastErr keeps the last loading problem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using ChanAlert.App;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 股票 -> 行业
    ///
    /// 主源是通达信安装目录下的行业映射表（T0002/hq_cache 里的
    /// tdxhy.cfg + tdxzs3.cfg / tdxzs.cfg）。
    /// 找不到通达信目录或表为空时，用程序自带的 Industry.json 兜底。
    ///
    /// 两个文件的格式（tdxhy.cfg 行）：
    ///     序号|股票代码|板块代码
    /// tdxzs.cfg 行：
    ///     板块名|类型|一级|二级|三级|板块代码
    ///
    /// 这里只要「叫什么」：股票代码 -> 板块代码 -> 板块名 的单点查询：
    ///     000001 / sz000001 / SZ000001 / 1.000001 → 银行
    /// </summary>
    public static class IndustryMap
    {
        // 映射表里的股票数；首次访问会读盘加载。
        public static int Count
        {
            // Reading Count triggers the load, so the first call may block on disk reads.
            get
            {
                EnsureLoaded();
                lock (_lock)
                {
                    return _byCode.Count;
                }
            }
        }

        // 读到的映射表来自哪个目录（没找到时为空，走的是内置兜底）
        public static string SourceDir
        {
            get
            {
                EnsureLoaded();
                // Holds the hq_cache path as soon as one is found, even if its files then turn out
                // to be missing. It holds the embedded-table label only when no path was set and
                // the embedded table added entries; otherwise it stays empty.
                return _dir;
            }
        }

        /// <summary>一只股票的行业名；查不到返回空串。</summary>
        public static string Of(string marketCode)
        {
            if (string.IsNullOrEmpty(marketCode))
            {
                return "";
            }
            try
            {
                // Codes of a known non-A-share market are rejected before any loading;
                // unrecognised ones pass only as six bare digits, so 600000 passes while 60000 or
                // ABC123 does not.
                MarketKind kind = Instrument.KindOf(marketCode);
                if (kind == MarketKind.Unknown)
                {
                    // 识别不出市场时只接受裸 6 位数字（当作 A 股），其余不查表。
                    string t = marketCode.Trim();
                    if (t.Length != 6 || !IsDigits(t))
                    {
                        return "";
                    }
                }
                else if (kind != MarketKind.AShare)
                {
                    return "";
                }

                // Table keys are six-character codes, so only a six-character result from PureCode
                // can match.
                string pure = MarketData.PureCode(marketCode);
                if (pure.Length != 6)
                {
                    return "";
                }
                EnsureLoaded();
                lock (_lock)
                {
                    string name;
                    if (_byCode.TryGetValue(pure, out name))
                    {
                        return name;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception, including one from the code helpers, is logged and treated as a
                // miss.
                ErrLog.Note("IndustryMap.Of", ex);
            }
            return "";
        }

        private static bool IsDigits(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] < '0' || s[i] > '9')
                {
                    return false;
                }
            }
            // An empty string does not count as digits.
            return s.Length > 0;
        }

        // 行业名。查不到返回「-」。
        public static string Text(string marketCode)
        {
            string n = Of(marketCode);
            // Gives - instead of an empty string so a display column is never blank.
            return string.IsNullOrEmpty(n) ? "-" : n;
        }

        /// <summary>返回快照副本，调用方不会持有内部字典。</summary>
        public static Dictionary<string, string> SnapshotByCode()
        {
            EnsureLoaded();
            lock (_lock)
            {
                // The copy is made under the lock with the same ordinal comparer, so callers may
                // change it freely.
                return new Dictionary<string, string>(_byCode, StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// 后台预热：在线程池里加载映射表。
        /// </summary>
        public static void Warmup()
        {
            try
            {
                // A lookup that arrives while this load is running waits on the lock. If queueing
                // fails, the load simply happens on first use.
                ThreadPool.QueueUserWorkItem(delegate { EnsureLoaded(); });
            }
            catch { }
        }

        // 清空后强制重新加载
        public static void Reload()
        {
            // Clearing _tried is what lets EnsureLoaded read disk again, and clearing LastErr
            // keeps an old message from outliving the reload.
            lock (_lock)
            {
                _byCode.Clear();
                _loaded = false;
                _tried = false;
                LastErr = "";
            }
            EnsureLoaded();
        }

        // ---------------- 加载 ----------------

        private static void EnsureLoaded()
        {
            // LoadCore and LoadEmbeddedFallback run entirely inside this lock and write _byCode
            // without locking themselves, so they are only called from here.
            lock (_lock)
            {
                if (_loaded)
                {
                    return;
                }
                // 只加载一次；失败也别每次查询都重试读盘
                if (_tried)
                {
                    return;
                }
                _tried = true;
                try
                {
                    LoadCore();
                    _loaded = true;
                }
                catch (Exception ex)
                {
                    // On an exception _loaded stays false and the message goes to LastErr; any
                    // entries added before the exception stay in the table and are served by
                    // lookups.
                    LastErr = ex.Message;
                    Core.ErrLog.Note("IndustryMap.Load", ex);
                }
            }
        }

        // 数据源：先读通达信表，读到后再用内置表补齐缺的票；
        // 找不到目录、缺文件或读出来为空时，只用程序内置表。
        private static void LoadCore()
        {
            // An empty path means no install was found, which selects embedded-only loading.
            string cache = FindCacheDir();
            if (cache.Length == 0)
            {
                LoadEmbeddedFallback("没找到通达信的 T0002\\hq_cache 目录");
                return;
            }
            _dir = cache;

            string hyCfg = Path.Combine(cache, "tdxhy.cfg");
            string zsCfg = Path.Combine(cache, "tdxzs3.cfg");
            // tdxzs3.cfg is preferred, and tdxzs.cfg is used only when it is absent.
            if (!File.Exists(zsCfg))
            {
                zsCfg = Path.Combine(cache, "tdxzs.cfg");
            }
            if (!File.Exists(hyCfg) || !File.Exists(zsCfg))
            {
                LoadEmbeddedFallback("通达信目录里没有 tdxhy.cfg / tdxzs3.cfg");
                return;
            }

            // 通达信的 cfg 是 GBK（板块名是中文），这里按 GBK 读，读不到再退到默认
            Encoding enc;
            try
            {
                // Code page 936 is GBK; where it is unavailable, GetEncoding throws and the
                // default encoding is used, which can garble the Chinese names.
                enc = Encoding.GetEncoding(936);
            }
            catch
            {
                enc = Encoding.Default;
            }

            // 板块代码 -> 板块名（tdxzs.cfg 的第 6 列）
            Dictionary<string, string> zsName = new Dictionary<string, string>(StringComparer.Ordinal);
            string[] zsLines = File.ReadAllLines(zsCfg, enc);
            for (int i = 0; i < zsLines.Length; i++)
            {
                string line = zsLines[i];
                if (line.Length == 0)
                {
                    continue;
                }
                string[] p = line.Split('|');
                if (p.Length < 6)
                {
                    continue;
                }
                string id = p[0].Trim();
                string key = p[5].Trim().ToUpperInvariant();
                // Names are keyed by the upper-cased sixth column. Lines with fewer than six
                // fields or a blank name or code are skipped, and for a board code listed twice
                // the first line wins.
                if (id.Length == 0 || key.Length == 0 || zsName.ContainsKey(key))
                {
                    continue;
                }
                zsName[key] = id;
            }

            // 股票 -> 板块名（tdxhy.cfg 的第 3 列是板块代码）
            string[] hyLines = File.ReadAllLines(hyCfg, enc);
            int n = 0;
            int skipped = 0;
            for (int k = 0; k < hyLines.Length; k++)
            {
                string line = hyLines[k];
                if (line.Length == 0)
                {
                    continue;
                }
                string[] p = line.Split('|');
                if (p.Length < 3)
                {
                    continue;
                }
                string code = p[1].Trim();
                // Only the second column, which must be six characters, and the third are used;
                // the first column is ignored.
                if (code.Length != 6)
                {
                    continue;
                }
                // 板块代码查不到时退到前 5 位的上级板块。
                string key = p[2].Trim().ToUpperInvariant();
                if (key.Length == 0)
                {
                    continue;
                }
                string id;
                if (!zsName.TryGetValue(key, out id))
                {
                    // Board code ABCDEFG with no exact entry is retried as ABCDE. Codes shorter
                    // than five characters, or still unmatched, are counted in skipped, and that
                    // stock gets no TDX entry.
                    if (key.Length < 5 || !zsName.TryGetValue(key.Substring(0, 5), out id))
                    {
                        skipped++;
                        continue;
                    }
                }

                // 同一只票只可能有一个板块（多来源时先到先得）
                if (!_byCode.ContainsKey(code))
                {
                    _byCode[code] = id;
                }
                n++;
            }
            // An empty table here means neither file produced a usable row, so the embedded table
            // becomes the only source and the reason goes to the log.
            if (_byCode.Count == 0)
            {
                LoadEmbeddedFallback("通达信行业表读出来是空的");
                return;
            }
            // With an empty problem text, the embedded call only adds missing stocks and writes no
            // switch-over note; it returns the number it added, which goes into the summary log.
            int embedded = LoadEmbeddedFallback("");
            Core.ErrLog.Note("行业表已加载: " + _byCode.Count + " 只 / 目录 " + _dir
                             + " / 内置补齐 " + embedded + " 只"
                             + " / 单个未匹配 " + skipped + " 行");
        }

        // 程序自带的行业表（嵌入资源 Industry.json），只补齐表里还没有的票，不覆盖已有数据。
        private static int LoadEmbeddedFallback(string localProblem)
        {
            // Returns the table's growth, so with TDX data present it counts only stocks the TDX
            // files lacked; 5000 before and 5120 after returns 120.
            int before = _byCode.Count;
            try
            {
                Stream st = typeof(IndustryMap).Assembly
                    .GetManifestResourceStream("ChanAlert.Industry.json");
                if (st == null)
                {
                    // Problem texts are joined with ；, so both the TDX reason and the embedded
                    // failure stay in LastErr.
                    LastErr = localProblem == "" ? "内置行业表不存在" : localProblem + "；内置行业表不存在";
                    return 0;
                }
                string json;
                using (st)
                {
                    using (StreamReader reader = new StreamReader(st, Encoding.UTF8, true))
                    {
                        json = reader.ReadToEnd();
                    }
                }
                // Pairs whose code is not six characters, whose name is blank, or whose code is
                // already in the table are ignored.
                Dictionary<string, string> map = ChanAlert.App.MiniJson.Obj(json, "");
                foreach (KeyValuePair<string, string> kv in map)
                {
                    string code = (kv.Key ?? "").Trim();
                    string name = (kv.Value ?? "").Trim();
                    if (code.Length == 6 && name.Length > 0 && !_byCode.ContainsKey(code))
                    {
                        _byCode[code] = name;
                    }
                }
                // Success is judged on the whole table, not on what this call added, so a
                // non-empty TDX table with an empty resource still clears LastErr.
                if (_byCode.Count > 0)
                {
                    if (_dir.Length == 0)
                    {
                        _dir = "内置行业表";
                    }
                    LastErr = "";
                    if (localProblem.Length > 0)
                    {
                        ErrLog.Note(localProblem + "，已切换内置行业表: " + _byCode.Count + " 只");
                    }
                }
                else
                {
                    LastErr = localProblem == "" ? "内置行业表为空" : localProblem + "；内置行业表为空";
                }
            }
            catch (Exception ex)
            {
                LastErr = localProblem == "" ? ex.Message : localProblem + "；内置行业表失败: " + ex.Message;
                Core.ErrLog.Note("IndustryMap.Embedded", ex);
            }
            return _byCode.Count - before;
        }

        // ---------------- 定位通达信目录 ----------------

        // 优先用 TdxLocalSource 的探测结果，没有时再探常见安装位置
        private static string FindCacheDir()
        {
            List<string> roots = new List<string>();
            try
            {
                // A root found by TdxLocalSource wins; the fixed list below is probed only when
                // that lookup yields nothing or throws.
                string remembered = TdxLocalSource.FindRoot();
                if (!string.IsNullOrEmpty(remembered))
                {
                    roots.Add(remembered);
                }
            }
            catch { }
            if (roots.Count == 0)
            {
                // 补探常见安装位置
                string[] bases =
                {
                    @"C:\new_tdx", @"C:\tdx", @"C:\zd_zsone", @"C:\zd_pazq_hy",
                    @"D:\new_tdx", @"D:\tdx", @"E:\new_tdx", @"E:\tdx",
                    @"D:\zd_pazq_hy"
                };
                for (int i = 0; i < bases.Length; i++)
                {
                    if (Directory.Exists(bases[i]))
                    {
                        roots.Add(bases[i]);
                    }
                }
            }

            // Each root is tried three ways in order: as the install root, as a folder inside the
            // install root (its parent), and as a folder holding the install root one level down.
            // The first existing hq_cache is returned. Combining with an empty string leaves the
            // path unchanged.
            for (int r = 0; r < roots.Count; r++)
            {
                string root = roots[r];
                // root 就是安装根
                string c = Path.Combine(Path.Combine(Path.Combine(root, "T0002"), "hq_cache"), "");
                if (Directory.Exists(c))
                {
                    return c;
                }
                // root 的上一级是安装根
                try
                {
                    string t2 = Path.GetDirectoryName(root);
                    if (!string.IsNullOrEmpty(t2))
                    {
                        string c2 = Path.Combine(Path.Combine(Path.Combine(t2, "T0002"), "hq_cache"), "");
                        if (Directory.Exists(c2))
                        {
                            return c2;
                        }
                    }
                }
                catch { }
                // 安装根在 root 下一层（各券商自定义的根目录名不一样）
                try
                {
                    // Subfolders come in whatever order the file system returns, so with several
                    // installs under one root the first one listed wins.
                    string[] subs = Directory.GetDirectories(root);
                    for (int i = 0; i < subs.Length; i++)
                    {
                        string c3 = Path.Combine(Path.Combine(Path.Combine(subs[i], "T0002"), "hq_cache"), "");
                        if (Directory.Exists(c3))
                        {
                            return c3;
                        }
                    }
                }
                catch { }
            }
            return "";
        }

        // ---------------- 内部状态 ----------------

        private static bool _loaded;
        /// <summary>
        /// _loaded means a load finished without throwing; _tried means one was attempted, whatever
        /// the outcome.
        /// </summary>
        private static bool _tried;
        /// <summary>
        /// Bare six-character stock code to industry name, compared ordinally; every read and write
        /// happens under _lock.
        /// </summary>
        private static readonly Dictionary<string, string> _byCode =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly object _lock = new object();
        private static string _dir = "";
        /// <summary>
        /// Cleared after a load that leaves entries in the table or by Reload; otherwise holds the
        /// combined problem text from the last attempt.
        /// </summary>
        public static string LastErr = ""; // 最近一次问题（UI/排查可见）
    }

}
