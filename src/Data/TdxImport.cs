/*
 * Finds TDX installation directories and turns the stock lists kept in their blocknew .blk files
 * into market-prefixed codes. Directories are gathered from running processes, registry uninstall
 * entries, a fixed list of candidate paths, the user's Desktop, Documents and Downloads folders,
 * and a shallow scan of fixed drives. ImportBlkFile reads a list with ReadBlkLines and classifies
 * each line with ParseBlkCode. Codes that lack a market are settled by fetching quotes through
 * MarketData.GetQuotes: ProbeMarkets handles six-digit codes, and gb_ codes are also tried in a
 * '$' spelling. ListBlocks names each .blk file from the binary blocknew.cfg via ParseBlockCfg,
 * and a separate path imports SelfStock json files and resolves their codes the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Diagnostics;

namespace ChanAlert.Data
{
    /// <summary>从通达信(TDX)导入自选股 / 板块.
    /// 1) 找到 TDX 安装目录:
    ///    - 运行中进程所在目录(最准)
    ///    - 注册表卸载项 InstallLocation
    ///    - 常见安装路径 + 用户目录 + 快速磁盘扫描
    /// 2) 读 &lt;tdx&gt;\T0002\blocknew\*.blk, 每行一个编码:
    ///       28#/29#/30#/31#/47#/66# -> nf_XXXX
    ///       33#XXXXXX -> 需探测市场
    ///       74#XXX -> 美股, 由 UsQuote 转码后核对
    ///       12# -> 港股, 跳过
    ///       10#/11#/73#/78# -> 宏观/板块符, 跳过
    /// 3) 市场探测通过批量取报价完成。</summary>
    public static class TdxImport
    {
        /// <summary>
        /// Shared decoder for .blk lines and for the names read from blocknew.cfg.
        /// </summary>
        public static readonly Encoding Gbk = Encoding.GetEncoding("GBK");

        /// <summary>搜索 TDX 安装目录. maxSeconds 限制扫描耗时(秒).</summary>
        public static List<string> FindTdxDirs(int maxSeconds)
        {
            // Holds full paths in discovery order, with duplicates removed case-insensitively by
            // Add, so directories of running processes come first.
            List<string> result = new List<string>();
            // Only the user-folder and drive-scan steps check this deadline; the process, registry
            // and candidate-path steps always run to completion.
            DateTime deadline = DateTime.Now.AddSeconds(maxSeconds);

            // 1) 运行中的进程(最准, 秒出)
            foreach (string d in FindRunningTdxDirs())
                Add(result, d);

            // 2) 注册表卸载项 InstallLocation
            string[] regPaths = new string[] {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };
            // Reads both the native and the WOW6432Node uninstall views under both hives, which
            // makes four key lookups in all.
            foreach (string kp in regPaths)
            {
                string[] roots = new string[] { "HKEY_LOCAL_MACHINE", "HKEY_CURRENT_USER" };
                foreach (string rk in roots)
                {
                    try
                    {
                        RegistryKey key = rk == "HKEY_LOCAL_MACHINE"
                            ? Registry.LocalMachine.OpenSubKey(kp)
                            : Registry.CurrentUser.OpenSubKey(kp);
                        // A view that is missing in a hive is skipped without affecting the
                        // others.
                        if (key == null) continue;
                        foreach (string sub in key.GetSubKeyNames())
                        {
                            // The per-subkey try keeps one unreadable entry from abandoning the
                            // rest of the hive.
                            try
                            {
                                RegistryKey k2 = key.OpenSubKey(sub);
                                if (k2 == null) continue;
                                string loc = k2.GetValue("InstallLocation") as string;
                                if (!string.IsNullOrEmpty(loc) && Directory.Exists(loc))
                                {
                                    // FindTdxRoot returns its first depth-first match, so each
                                    // InstallLocation contributes at most one root, searched up to
                                    // 3 levels down.
                                    string tdx = FindTdxRoot(loc, 3);
                                    if (tdx != null) Add(result, tdx);
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }

            // 3) 常见路径
            string[] commonPaths = new string[] {
                @"C:\new_tdx", @"D:\new_tdx", @"E:\new_tdx",
                @"C:\通达信", @"D:\通达信", @"E:\通达信",
                @"C:\Program Files\通达信", @"C:\Program Files (x86)\通达信",
                @"D:\Program Files\通达信", @"D:\Program Files (x86)\通达信",
                @"C:\tdx", @"D:\tdx",
                @"C:\zd_zsone", @"D:\zd_zsone",
                @"C:\金融\通达信", @"D:\金融\通达信",
                @"C:\软件\通达信", @"D:\软件\通达信",
                @"C:\Program Files\new_tdx", @"D:\Program Files\new_tdx"
            };
            foreach (string p in commonPaths)
            {
                try
                {
                    // A candidate that is itself a root is added as is; otherwise, if it exists,
                    // its subtree is searched 2 levels down.
                    if (IsTdxDir(p)) Add(result, p);
                    else if (Directory.Exists(p))
                    {
                        string tdx = FindTdxRoot(p, 2);
                        if (tdx != null) Add(result, tdx);
                    }
                }
                catch { }
            }

            // 4) 桌面 / 文档目录扫描
            Environment.SpecialFolder[] shortcutFolders = new Environment.SpecialFolder[] {
                Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.Personal
            };
            foreach (Environment.SpecialFolder sf in shortcutFolders)
            {
                // The deadline is tested only between folders; a FindTdxRoot call that has already
                // started is not interrupted.
                if (DateTime.Now > deadline) break;
                try
                {
                    string p = Environment.GetFolderPath(sf);
                    if (string.IsNullOrEmpty(p) || !Directory.Exists(p)) continue;
                    string tdx = FindTdxRoot(p, 3);
                    if (tdx != null) Add(result, tdx);
                }
                catch { }
            }

            // 用户下载目录
            try
            {
                string uprof = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Downloads is built as a path under the profile and is searched only 2 levels
                // deep, and only if time remains.
                string h = Path.Combine(uprof, "Downloads");
                if (DateTime.Now <= deadline && Directory.Exists(h))
                {
                    string tdx = FindTdxRoot(h, 2);
                    if (tdx != null) Add(result, tdx);
                }
            }
            catch { }

            // 5) 磁盘扫描(最深 3 层, 仅找含 TDX 特征的目录)
            //    TDX 安装目录含 "T0002" 子目录, 这是最强特征
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                if (DateTime.Now > deadline) break;
                // Only fixed drives are scanned; removable, network and optical drives are
                // skipped.
                if (di.DriveType != DriveType.Fixed) continue;
                string root = di.RootDirectory.FullName;
                try
                {
                    // The scan walks root children, then grandchildren, then great-grandchildren,
                    // so a root such as D:\soft\stock\new_tdx is found at the third level.
                    foreach (string d in Directory.GetDirectories(root))
                    {
                        if (DateTime.Now > deadline) break;
                        if (IsSystemDir(d)) continue;

                        // Once a directory qualifies, its subtree is not searched, so a copy
                        // nested inside a found root is not reported separately.
                        if (IsTdxDir(d))
                        {
                            Add(result, d);
                            continue;
                        }

                        // 深入 1 层: 如 D:\soft\tdx
                        try
                        {
                            // Each level has its own try, so an access-denied folder skips only
                            // its own branch.
                            foreach (string d2 in Directory.GetDirectories(d))
                            {
                                if (DateTime.Now > deadline) break;
                                if (IsSystemDir(d2)) continue;
                                if (IsTdxDir(d2)) { Add(result, d2); continue; }
                                // 再深入 1 层: 如 D:\soft\stock\new_tdx
                                try
                                {
                                    foreach (string d3 in Directory.GetDirectories(d2))
                                    {
                                        if (DateTime.Now > deadline) break;
                                        if (IsSystemDir(d3)) continue;
                                        if (IsTdxDir(d3)) Add(result, d3);
                                    }
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            return result;
        }

        /// <summary>枚举当前运行中的进程, 返回其所在(或上两级内)的 TDX 安装目录.
        /// 比扫注册表准确得多(注册表可能过期, 而进程路径永远是当前装的那份). 秒出.</summary>
        public static List<string> FindRunningTdxDirs()
        {
            List<string> result = new List<string>();
            Process[] ps = null;
            // If process enumeration fails, the method returns an empty list.
            try { ps = Process.GetProcesses(); } catch { return result; }

            foreach (Process p in ps)
            {
                try
                {
                    string path = null;
                    // Reading MainModule throws for processes that cannot be inspected; those
                    // processes are skipped, and finally still disposes them.
                    try { path = p.MainModule == null ? null : p.MainModule.FileName; }
                    catch { continue; }
                    if (string.IsNullOrEmpty(path)) continue;

                    // The loop checks the executable's folder and up to two parents. For example,
                    // C:\new_tdx\a\b\x.exe checks b, then a, then new_tdx, and stops at the first
                    // hit.
                    string dir = Path.GetDirectoryName(path);
                    // 进程所在目录或其上两级目录若含 T0002 即是 TDX 根
                    for (int depth = 0; depth < 3 && !string.IsNullOrEmpty(dir); depth++)
                    {
                        if (IsTdxDir(dir)) { Add(result, dir); break; }
                        DirectoryInfo pi = Directory.GetParent(dir);
                        dir = pi == null ? null : pi.FullName;
                    }
                }
                catch { }
                finally
                {
                    // Every enumerated Process is disposed, including the ones that were skipped.
                    try { p.Dispose(); } catch { }
                }
            }
            return result;
        }

        /// <summary>
        /// Matches on the last path segment only, ignoring case; names starting with '$', such as
        /// $Recycle.Bin, are pruned. Because Users and AppData are pruned, profile folders are
        /// reached only through the explicit Desktop, Documents and Downloads steps.
        /// </summary>
        static bool IsSystemDir(string dir)
        {
            string name = Path.GetFileName(dir);
            if (name.StartsWith("$")) return true;
            if (name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Equals("Windows", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Equals("ProgramData", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Equals("Recovery", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Equals("node_modules", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Equals("AppData", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Equals("Users", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Equals("Temp", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Equals("Documents and Settings", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Normalises the path with GetFullPath before comparing; a path that cannot be normalised
        /// is dropped. Duplicates are found by a linear case-insensitive comparison.
        /// </summary>
        static void Add(List<string> list, string dir)
        {
            string full;
            try { full = System.IO.Path.GetFullPath(dir); } catch { return; }
            foreach (string e in list)
                if (string.Equals(e, full, StringComparison.OrdinalIgnoreCase)) return;
            list.Add(full);
        }

        /// <summary>
        /// Depth-first search where depth is the number of levels still allowed below dir. For
        /// example, depth 2 checks dir, its children and its grandchildren. The first match is
        /// returned.
        /// </summary>
        static string FindTdxRoot(string dir, int depth)
        {
            if (depth < 0) return null;
            try
            {
                // An exception while listing dir ends the search at this level with null; a
                // failing child is handled by its own call, so its siblings are still searched.
                if (IsTdxDir(dir)) return dir;
                foreach (string d in Directory.GetDirectories(dir))
                {
                    if (IsSystemDir(d)) continue;
                    string r = FindTdxRoot(d, depth - 1);
                    if (r != null) return r;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A T0002 subdirectory alone is enough to qualify, even without blocknew or zxg.blk.
        /// </summary>
        public static bool IsTdxDir(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            // TDX 标志: T0002/blocknew/zxg.blk 或 T0002/blocknew 或 T0002 子目录
            return File.Exists(Path.Combine(dir, @"T0002\blocknew\zxg.blk"))
                || Directory.Exists(Path.Combine(dir, @"T0002\blocknew"))
                || Directory.Exists(Path.Combine(dir, @"T0002"));
        }

        /// <summary>解析一条 blk 行的编码, 返回 (code, needProbe). code=null 表示无法解析.
        /// needProbe=true 时 code 暂为无市场前缀的纯 6 位码或美股码, 需进一步探测.</summary>
        public static string ParseBlkCode(string raw, out bool needProbe)
        {
            // Reset first so every null return leaves needProbe false.
            needProbe = false;
            if (string.IsNullOrEmpty(raw)) return null;
            string s = raw.Trim();
            if (s.Length == 0) return null;

            // 28#/29#/30#/31#/47#/66# = 期货/指数
            if (s.StartsWith("28#") || s.StartsWith("29#") || s.StartsWith("30#") || s.StartsWith("31#") ||
                s.StartsWith("47#") || s.StartsWith("66#"))
            {
                // Strips the three-character prefix and uppercases the rest, which must be 2 to 8
                // characters long; for example "28#abc" becomes "nf_ABC".
                string code = s.Substring(3).Trim().ToUpperInvariant();
                if (code.Length >= 2 && code.Length <= 8)
                    return "nf_" + code;
                return null;
            }

            // 33# = A 股/ETF, 需探测市场
            if (s.StartsWith("33#"))
            {
                string code = s.Substring(3).Trim();
                // Requires at least 6 characters but does not check for digits or cut to 6, so a
                // longer string goes on to probing unchanged.
                if (code.Length < 6) return null;
                needProbe = true;
                return code;
            }

            // 74# = 美股, 由 UsQuote 转成行情代码
            if (s.StartsWith("74#"))
            {
                string code = s.Substring(3).Trim();
                if (code.Length == 0) return null;
                needProbe = true;
                // ImportBlkFile sends this result to the US check only if it starts with "gb_";
                // any other result is treated like a six-digit code and probed as sz or sh.
                return UsQuote.ToMarketCode(code);
            }

            // 12#=港股, 73#/78#/10#/11#=板块/宏观, 跳过
            if (s.StartsWith("12#")) return null;
            if (s.StartsWith("73#") || s.StartsWith("78#")) return null;
            if (s.StartsWith("10#") || s.StartsWith("11#")) return null;

            // 纯数字码: 第一位 1=沪(sh),0=深(sz),2=北(bj) + 后 6 位
            // 例: "1603119" -> sh603119; "0300220" -> sz300220; "2111733" -> bj111733
            if (s.Length >= 7)
            {
                // The first character picks the market and the next six characters are the code;
                // any characters after the seventh are ignored. For example, "600519x" gives code6
                // "00519x", which is not all digits, so it returns null.
                char head = s[0];
                string code6 = s.Substring(1, 6);
                if (!IsDigits(code6)) return null;
                // Tested before the 88/99 filter, which would otherwise drop "1999999".
                if (head == '1' && code6 == "999999") return "sh000001"; // 上证指数
                if (code6.StartsWith("88") || code6.StartsWith("99")) return null; // 板块虚拟码
                if (head == '1') return "sh" + code6;
                if (head == '0') return "sz" + code6;
                if (head == '2') return "bj" + code6;
                return null;
            }

            // 纯 6 位码: 需探测市场
            if (s.Length == 6 && IsDigits(s))
            {
                needProbe = true;
                return s;
            }
            return null;
        }

        /// <summary>
        /// Fetches all candidates in one batch and returns the first one, in list order, whose
        /// quote is valid. A failed fetch leaves q null, so the method returns null.
        /// </summary>
        static string ProbeUsVariants(List<string> tries)
        {
            if (tries == null || tries.Count == 0) return null;
            Dictionary<string, Quote> q = null;
            try { q = MarketData.GetQuotes(tries); } catch { }
            for (int i = 0; i < tries.Count; i++)
                if (UsOk(q, tries[i])) return tries[i];
            return null;
        }

        /// <summary>
        /// A code counts only if the dictionary holds a non-null quote for it that reports Valid.
        /// </summary>
        static bool UsOk(Dictionary<string, Quote> q, string code)
        {
            if (q == null || string.IsNullOrEmpty(code)) return false;
            Quote qq;
            return q.TryGetValue(code, out qq) && qq != null && qq.Valid;
        }

        /// <summary>
        /// Accepts only the ASCII digits '0' to '9'; an empty string is false.
        /// </summary>
        static bool IsDigits(string s)
        {
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return s.Length > 0;
        }

        // ---------- BLK 文件读取 ----------

        public static List<string> ReadBlkLines(string path)
        {
            // Lines are decoded as GBK and trimmed of whitespace, then of NUL padding, and blank
            // lines are dropped. A missing or unreadable file gives the same empty list as an
            // empty file.
            List<string> list = new List<string>();
            try
            {
                string[] lines = File.ReadAllLines(path, Gbk);
                foreach (string line in lines)
                {
                    string t = line.Trim().Trim('\0');
                    if (t.Length > 0) list.Add(t);
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// probe receives progress text only before a quote lookup and may be null.
        /// </summary>
        public static ImportResult ImportBlkFile(string path, string sourceLabel, Action<string> probe)
        {
            ImportResult res = new ImportResult();
            res.Source = sourceLabel;
            List<string> lines = ReadBlkLines(path);
            res.RawCount = lines.Count;
            if (lines.Count == 0) { res.Message = "板块为空"; return res; }

            // 解析阶段: 分组
            List<string> needAProbe = new List<string>();   // A 股纯 6 位码, 待探测市场
            List<string> needUs = new List<string>();       // 美股码, 待核对
            // Keeps the original line order. Codes that need a lookup are stored with a '%'
            // prefix, for example "%600519", so the final pass can replace them in place once both
            // lookups are done.
            List<string> resolvedFast = new List<string>(); // 已确定码 / 待处理标记
            foreach (string raw in lines)
            {
                bool needProbe;
                string code = ParseBlkCode(raw, out needProbe);
                if (code == null)
                {
                    // Unresolved is capped at 40 entries, so the count in the final message never
                    // exceeds 40.
                    if (res.Unresolved.Count < 40) res.Unresolved.Add(raw);
                    continue;
                }
                if (needProbe)
                {
                    if (code.StartsWith("gb_")) needUs.Add(code);
                    else needAProbe.Add(code);
                    resolvedFast.Add("%" + code); // 留个标记稍后处理
                }
                else
                {
                    resolvedFast.Add(code);
                }
            }

            // ---- A 股批量探测市场 ----
            Dictionary<string, string> resolvedViaProbe = new Dictionary<string, string>();
            if (needAProbe.Count > 0)
            {
                if (probe != null) probe(string.Format("正在识别 {0} 个未知市场代码...", needAProbe.Count));
                // A probe failure returns at once with only the message; Codes stays empty even
                // for lines that were already resolved.
                try { resolvedViaProbe = ProbeMarkets(needAProbe); }
                catch (Exception ex) { res.Message = "解析失败: " + ex.Message; return res; }
            }
            // Maps each gb_ code to the spelling to import; codes missing from this map end up
            // unresolved.
            Dictionary<string, string> usCanon = new Dictionary<string, string>();

            {
                // 含 . 或 - 的美股码: 原样和替换成 $ 的写法都取报价核对
                List<string> tries = new List<string>(needUs.Count * 2);
                for (int i = 0; i < needUs.Count; i++)
                {
                    string n = needUs[i];
                    // A code containing '.' or '-' is checked in both its original and its '$'
                    // form; for example "gb_x.y" tries "gb_x.y" and "gb_x$y". Other codes are
                    // accepted without any quote check.
                    if (n.IndexOf('.') >= 0 || n.IndexOf('-') >= 0) { tries.Add(n); tries.Add(n.Replace('.', '$').Replace('-', '$')); }
                    else usCanon[n] = n;
                }
                if (tries.Count > 0)
                {
                    if (probe != null) probe(string.Format("正在核对 {0} 个美股代码 ...", tries.Count));
                    Dictionary<string, Quote> byCode = null;
                    // A failed fetch leaves byCode null, so UsOk is false for every checked code
                    // and all of them become unresolved.
                    try { byCode = MarketData.GetQuotes(tries); } catch { }
                    for (int i = 0; i < needUs.Count; i++)
                    {
                        string n = needUs[i];
                        if (usCanon.ContainsKey(n)) continue;
                        string v2 = n.Replace('.', '$').Replace('-', '$');
                        // The original spelling wins when both spellings have valid quotes.
                        if (UsOk(byCode, n)) usCanon[n] = n;
                        else if (v2 != n && UsOk(byCode, v2)) usCanon[n] = v2;
                    }
                }
                foreach (string f in resolvedFast)
                {
                    string code = f;
                    if (f.StartsWith("%"))
                    {
                        string raw = f.Substring(1);
                        if (raw.StartsWith("gb_"))
                        {
                            string canon;
                            if (usCanon.TryGetValue(raw, out canon)) code = canon;
                            else
                            {
                                // An unresolved US code is reported in blk form by putting "74#"
                                // in place of "gb_"; an unresolved A-share code is reported as
                                // "33#" plus the code, even when the line was a bare six-digit
                                // code.
                                if (res.Unresolved.Count < 40) res.Unresolved.Add("74#" + raw.Substring(3));
                                continue;
                            }
                        }
                        else
                        {
                            string probed;
                            if (resolvedViaProbe.TryGetValue(raw, out probed)) code = probed;
                            else { if (res.Unresolved.Count < 40) res.Unresolved.Add("33#" + raw); continue; }
                        }
                    }
                    // Codes are deduplicated with a linear Contains, and Names gets an empty entry
                    // for each code so the two lists stay index-aligned.
                    if (!res.Codes.Contains(code)) { res.Codes.Add(code); res.Names.Add(""); }
                }

                res.Message = string.Format("读取 {0} 条, 识别 {1} 只, 未识别 {2} 条",
                    res.RawCount, res.Codes.Count, res.Unresolved.Count);
                return res;
            }
        }

        /// <summary>批量取报价, 用有报价的市场前缀确认 6 位码(sz 优先, 其次 sh).</summary>
        public static Dictionary<string, string> ProbeMarkets(List<string> pureCodes)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            List<string> tries = new List<string>();
            // Every code is tried as both sz and sh in a single batch; for example, "600519"
            // becomes "sz600519" and "sh600519". No bj variant is tried, so a bare code never
            // resolves to bj.
            foreach (string c in pureCodes) { tries.Add("sz" + c); tries.Add("sh" + c); }
            if (tries.Count == 0) return result;
            // Exceptions from GetQuotes propagate to the caller. Presence of a key is enough here;
            // Valid is not checked.
            Dictionary<string, Quote> quotes = MarketData.GetQuotes(tries);
            foreach (string c in pureCodes)
            {
                string szp = "sz" + c, shp = "sh" + c;
                // sz wins whenever its key is present, so a code quoted under both prefixes maps
                // to sz. A code with neither key is left out of the result.
                if (quotes.ContainsKey(szp)) result[c] = szp;
                else if (quotes.ContainsKey(shp)) result[c] = shp;
            }
            return result;
        }


        // ---------- 板块列表 & 名称 ----------

        /// <summary>列出 TDX 安装目录下 T0002\blocknew 里的全部 .blk, 自带中文名 + 股票数。</summary>
        public static List<BlockInfo> ListBlocks(string tdxDir)
        {
            // An empty list is returned when blocknew is missing or its files cannot be listed.
            List<BlockInfo> list = new List<BlockInfo>();
            string dir = System.IO.Path.Combine(tdxDir, @"T0002\blocknew");
            if (!System.IO.Directory.Exists(dir)) return list;

            string[] files;
            try { files = System.IO.Directory.GetFiles(dir, "*.blk"); }
            catch { return list; }

            // 板块名: 从 blocknew.cfg 取出真实名字
            Dictionary<string, string> names = ParseBlockCfg(
                System.IO.Path.Combine(dir, "blocknew.cfg"), files);

            foreach (string f in files)
            {
                BlockInfo b = new BlockInfo();
                b.FullPath = f;
                b.File = System.IO.Path.GetFileNameWithoutExtension(f);
                // Count is the number of non-blank lines, not the number of codes that will parse.
                b.Count = ReadBlkLines(f).Count;
                string nm;
                // Names are keyed by the uppercased file name; a block with no matching entry
                // keeps Name unset.
                if (names.TryGetValue(b.File.ToUpperInvariant(), out nm)) b.Name = nm;
                list.Add(b);
            }

            // 默认 zxg 置顶, 其余按文件名排序
            list.Sort(delegate(BlockInfo a, BlockInfo c)
            {
                bool az = a.File.Equals("zxg", StringComparison.OrdinalIgnoreCase);
                bool cz = c.File.Equals("zxg", StringComparison.OrdinalIgnoreCase);
                if (az != cz) return az ? -1 : 1;
                return string.Compare(a.File, c.File, StringComparison.OrdinalIgnoreCase);
            });
            return list;
        }

        /// <summary>解析 blocknew.cfg: 板块文件名 -> 中文名。
        /// 用已知的 .blk 文件名当锚(最可靠): 找出锚在 cfg 里的位置 & 记录间距,
        /// 再把每个锚左边找到的中文当作它的名字。</summary>
        public static Dictionary<string, string> ParseBlockCfg(string cfgPath, string[] blkFiles)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            if (!System.IO.File.Exists(cfgPath)) return map;

            // Case-insensitive, so anchors in the cfg match file names written in any letter case.
            HashSet<string> real = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string f in blkFiles)
            {
                string n = System.IO.Path.GetFileNameWithoutExtension(f);
                if (n.Length > 0) real.Add(n);
            }

            byte[] d;
            try { d = System.IO.File.ReadAllBytes(cfgPath); }
            catch { return map; }
            // A file under 8 bytes is treated as having no names.
            if (d.Length < 8) return map;

            // 找出所有 blk 真实文件名作为锚 (文件名以 NULL 分隔)
            List<int> anchorOff = FindKeyOffsets(d, real);
            List<int> realAnchors = anchorOff;

            // 估出记录间距 M (相邻锚之差中出现最多的值)
            if (anchorOff.Count >= 2)
            {
                // Builds a histogram of the gaps between consecutive anchors, counting only gaps
                // of 1 to 4096 bytes.
                Dictionary<int, int> diff = new Dictionary<int, int>();
                for (int i = 1; i < anchorOff.Count; i++)
                {
                    int dd = anchorOff[i] - anchorOff[i - 1];
                    if (dd > 0 && dd <= 4096)
                    {
                        int c; diff.TryGetValue(dd, out c); diff[dd] = c + 1;
                    }
                }
                int M = 0, bestCnt = -1;
                foreach (KeyValuePair<int, int> kv in diff)
                    if (kv.Value > bestCnt) { bestCnt = kv.Value; M = kv.Key; }
                // Alignment is applied only when the most frequent gap is at least 60 and occurs
                // at least twice; otherwise every anchor is used. For example, with anchors at
                // 100, 220, 300, 340 and 460, the gap 120 occurs three times, so M is 120 and the
                // phase is 100; anchors at 100, 220, 340 and 460 are kept and 300 is dropped.
                if (M >= 60 && bestCnt >= 2)
                {
                    int phase = anchorOff[0] % M;
                    List<int> align = new List<int>();
                    foreach (int o in anchorOff) if (o % M == phase) align.Add(o);
                    if (align.Count > 0) realAnchors = align;
                }
            }

            // 对每个真实锚(文件名), 取它左边紧挨着的那段非 NULL 字节作为名字
            foreach (int anchorOffset in realAnchors)
            {
                // The file name runs from the anchor to the next NUL or the end of the data.
                int n = anchorOffset;
                while (n < d.Length && d[n] != 0) n++;
                int fnLen = n - anchorOffset;
                string fileName = Encoding.ASCII.GetString(d, anchorOffset, fnLen);

                // 从锚左边先越过 NULL, 再向左扫到下一个 NULL, 得到名字的边界
                int j2 = anchorOffset - 1;
                while (j2 >= 0 && d[j2] == 0) j2--;      // 越过锚左边的 NUL
                // An anchor at offset 0, or one preceded only by NULs, gets no name.
                if (j2 < 0) continue;
                int wordEnd = j2;
                for (; j2 >= 0 && d[j2] != 0; j2--) ;     // 向左扫到第一个 NULL, 得到边界
                int left = j2 + 1;
                int nameLen = wordEnd - left + 1;
                // A span of more than 60 bytes is rejected as not being a name.
                if (nameLen > 60) continue; // 过长 -> 不是名字, 放弃

                string name = Clean(Gbk.GetString(d, left, nameLen));
                if (name.Length == 0) continue;
                string key = fileName.ToUpperInvariant();
                // For a repeated file name, the first name found is kept.
                if (!map.ContainsKey(key)) map[key] = name; // 以 blk 文件名(大写)为键
            }
            return map;
        }

        /// <summary>在字节数组里找出所有被 0x00 分隔、且在 real 中的 ASCII 字串的起始偏移。</summary>
        public static List<int> FindKeyOffsets(byte[] d, HashSet<string> real)
        {
            List<int> offs = new List<int>();
            int i = 0;
            while (i < d.Length)
            {
                while (i < d.Length && d[i] == 0) i++;
                int start = i;
                while (i < d.Length && d[i] != 0) { i++; }
                int len = i - start;
                // len is 0 only when trailing NULs reach the end of the data, so this continue
                // also ends the loop.
                if (len < 1 || len > 40) continue;
                bool printable = true;
                for (int j = start; j < i; j++) { if (d[j] < 0x20 || d[j] > 0x7E) { printable = false; break; } }
                if (!printable) continue;
                string s = Encoding.ASCII.GetString(d, start, len);
                if (real.Contains(s)) offs.Add(start);
            }
            return offs;
        }

        /// <summary>
        /// Cuts at the first NUL, removes characters below 0x20 and DEL, and trims.
        /// </summary>
        static string Clean(string s)
        {
            if (s == null) return "";
            int z = s.IndexOf('\0');
            if (z >= 0) s = s.Substring(0, z);
            StringBuilder sb = new StringBuilder();
            foreach (char ch in s) if (ch >= 0x20 && ch != 0x7F) sb.Append(ch);
            return sb.ToString().Trim();
        }

        // ---------- 同花顺(THS)自选股 ----------

        /// <summary>在指定目录(及子目录)下找 SelfStock*.json / selfstock*.json.</summary>
        public static List<string> FindThsFilesIn(string dir)
        {
            List<string> found = new List<string>();
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return found;
            try
            {
                // Any exception during the recursive listing, such as an inaccessible subfolder,
                // makes the method return an empty list.
                foreach (string f in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories))
                {
                    string nm = Path.GetFileName(f);
                    if (nm.IndexOf("SelfStock", StringComparison.OrdinalIgnoreCase) >= 0)
                        found.Add(f);
                }
            }
            catch { }
            return found;
        }

        /// <summary>判断一个目录是否像同花顺根目录。</summary>
        public static bool IsThsDir(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            // Tests only the last path segment after trimming a trailing backslash, then falls
            // back to a recursive search for SelfStock files.
            string nm = Path.GetFileName(dir.TrimEnd('\\'));
            if (nm.IndexOf("同花顺", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (nm.IndexOf("hexin", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            try
            {
                // 子树里有没有 SelfStock 文件
                string[] af = Directory.GetFiles(dir, "SelfStock*.json", SearchOption.AllDirectories);
                if (af.Length > 0) return true;
            }
            catch { }
            return false;
        }

        /// <summary>扫各固定盘根目录下名含"同花顺"/"hexin"的目录, 找所有 SelfStock*.json.
        /// maxSeconds 控制超时.</summary>
        public static List<string> FindThsFiles(int maxSeconds)
        {
            List<string> result = new List<string>();
            DateTime deadline = DateTime.Now.AddSeconds(maxSeconds);

            // 扫各盘根目录, 找名含"同花顺"/"hexin"的目录
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                if (DateTime.Now > deadline) break;
                if (di.DriveType != DriveType.Fixed) continue;
                string root = di.RootDirectory.FullName;
                try
                {
                    // Only directories directly under a fixed-drive root are considered; matching
                    // files are added without deduplication.
                    foreach (string d in Directory.GetDirectories(root))
                    {
                        if (DateTime.Now > deadline) break;
                        string nm = Path.GetFileName(d);
                        if (nm.IndexOf("同花顺", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            nm.IndexOf("hexin", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            try
                            {
                                // The deadline is checked between files that are already listed;
                                // the recursive GetFiles call runs to completion first.
                                foreach (string f in Directory.GetFiles(d, "*.json", SearchOption.AllDirectories))
                                {
                                    if (DateTime.Now > deadline) break;
                                    string fn = Path.GetFileName(f);
                                    if (fn.IndexOf("SelfStock", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        fn.IndexOf("selfstock", StringComparison.OrdinalIgnoreCase) >= 0)
                                        result.Add(f);
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
            return result;
        }

        /// <summary>读一个 SelfStock*.json.</summary>
        public static ImportResult ImportThsFile(string path)
        {
            ImportResult res = new ImportResult();
            res.Source = "同花顺 " + Path.GetFileName(path);
            try
            {
                // The file is read as UTF-8 text. Lookup tries "data" and then "Data", and inside
                // it "selfstock" and then "Selfstock".
                string js = File.ReadAllText(path, Encoding.UTF8);
                Js j = Js.Parse(js);
                Js d = j["data"];
                if (!d.Exists) d = j["Data"];
                string sel = d["selfstock"].AsString();
                if (string.IsNullOrEmpty(sel)) sel = d["Selfstock"].AsString();
                if (string.IsNullOrEmpty(sel)) { res.Message = "未找到自选股字段"; return res; }
                // Entries are separated by '|'. For example, "600519|000001|HK0700" gives RawCount
                // 3; the two six-digit codes are probed, and "HK0700" goes straight to Unresolved.
                string[] parts = sel.Split('|');
                List<string> cands = new List<string>();   // 纯 6 位码
                List<string> items = new List<string>();   // 原始项
                foreach (string p in parts)
                {
                    string t = p.Trim(); if (t.Length == 0) continue;
                    res.RawCount++;
                    if (t.Length == 6 && IsDigits(t)) { items.Add(t); cands.Add(t); }
                    else if (res.Unresolved.Count < 40) res.Unresolved.Add(t);
                }
                // 批量探测 → 判断每只的市场前缀, 探测不到的记为未识别
                Dictionary<string, string> resolved = ProbeMarkets(cands);
                foreach (string c in items)
                {
                    // A code that neither sz nor sh resolves is reported as unresolved, within the
                    // same cap of 40.
                    string mkt; if (!resolved.TryGetValue(c, out mkt)) { if (res.Unresolved.Count < 40) res.Unresolved.Add(c); continue; }
                    if (!res.Codes.Contains(mkt)) { res.Codes.Add(mkt); res.Names.Add(""); }
                }
                res.Message = string.Format("共 {0} 条, 识别出 A 股 {1} 只", res.RawCount, res.Codes.Count);
            }
            catch (Exception ex) { res.Message = "解析失败: " + ex.Message; }
            return res;
        }
    }
}
