using System;
using System.Threading;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace ChanAlert.App
{
    // 应用内自动更新（网卡密钥版走 /api/update/check）
    public static class Updater
    {
        static volatile CheckResult _lastCheck;
        static int _updatePromptClaimed;
        public static bool HandoffStarted;

        public class Info
        {
            public bool Has;
            public string Version = "";
            public string Sha1 = "";
            public long Size;
            public int Force;
            public string Updated = "";
            public string Log = "";
            public string Url = "";    // 已拼好 k= 的完整地址
            public string Err = "";
        }

        public enum CheckState { Disabled = 0, Latest = 1, UpdateAvailable = 2, Failed = 3 }

        public sealed class CheckResult
        {
            public CheckState State;
            public Info Update;
            public DateTime CheckedAt;
            public string LatestVersion = "";
            public string Error = "";
        }

        public static bool Enabled { get { return true; } }
        public static string Mode { get { return "netauth"; } }

        public static string ModeName()
        {
            switch (Mode)
            {
                case "netauth": return "卡号版";
                case "packed": return "加壳版";
                default: return "正常版";
            }
        }

        // 版本号 -> 数字，a.b.c.d 每段按 1000 进位
        public static long VerNum(string v)
        {
            if (string.IsNullOrEmpty(v)) return 0;
            v = v.Trim();
            if (v[0] == 'v' || v[0] == 'V') v = v.Substring(1);
            string[] p = v.Split('.');
            long n = 0;
            for (int i = 0; i < p.Length && i < 4; i++)
            {
                int d;
                int.TryParse(p[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out d);
                n = n * 1000 + d;
            }
            return n;
        }

        // 走 /api/update/check?k=网卡密钥（密钥在服务端交叉校验过，靠它认身份）
        public static CheckResult LastCheck { get { return _lastCheck; } }

        public static bool TryClaimUpdatePrompt()
        {
            return Interlocked.Exchange(ref _updatePromptClaimed, 1) == 0;
        }

        public static string StatusText(CheckResult result)
        {
            if (result == null) return "检查更新中…";
            switch (result.State)
            {
                case CheckState.Latest: return "已是最新版";
                case CheckState.UpdateAvailable:
                    var v = result.Update == null ? result.LatestVersion : result.Update.Version;
                    return "发现新版" + (string.IsNullOrEmpty(v) ? "" : " v" + v);
                case CheckState.Failed: return "新版检测失败";
                default: return "";
            }
        }

        public static Info Check()
        {
            var result = CheckDetailed();
            return result.State == CheckState.UpdateAvailable ? result.Update : null;
        }

        public static CheckResult CheckDetailed()
        {
            var result = new CheckResult();
            result.CheckedAt = DateTime.Now;
            if (!Enabled)
            {
                result.State = CheckState.Disabled;
                _lastCheck = result;
                return result;
            }
            try
            {
                var url = NetAuth.ApiBase() + "/api/update/check"
                    + "?k=" + Uri.EscapeDataString(NetAuth.CurrentAppKey())
                    + "&mode=" + Mode
                    + "&v=" + Uri.EscapeDataString("2.5.100");
                var txt = Get(url);
                if (string.IsNullOrEmpty(txt))
                {
                    result.State = CheckState.Failed;
                    result.Error = "服务器未返回版本信息";
                    _lastCheck = result;
                    return result;
                }
                if (MiniJson.Int(txt, "ok") != 1)
                {
                    result.State = CheckState.Failed;
                    result.Error = MiniJson.Str(txt, "msg");
                    _lastCheck = result;
                    return result;
                }
                if (MiniJson.Int(txt, "has") != 1)
                {
                    result.State = CheckState.Latest;
                    result.LatestVersion = "2.5.100";
                    _lastCheck = result;
                    return result;
                }
                var inf = new Info();
                inf.Has = true;
                inf.Version = MiniJson.Str(txt, "version");
                inf.Sha1 = MiniJson.Str(txt, "sha1");
                inf.Force = MiniJson.Int(txt, "force");
                inf.Updated = MiniJson.Str(txt, "updated");
                inf.Url = MiniJson.Str(txt, "url");
                inf.Log = (MiniJson.Str(txt, "log") ?? "").Replace("\\n", "\n");
                inf.Size = MiniJson.Int(txt, "size");
                if (!string.IsNullOrEmpty(inf.Url))
                    inf.Url = NetAuth.ApiBase() + inf.Url + "&k=" + Uri.EscapeDataString(NetAuth.CurrentAppKey());
                if (string.IsNullOrEmpty(inf.Version))
                {
                    result.State = CheckState.Failed;
                    result.Error = "服务器版本号为空";
                }
                else if (VerNum(inf.Version) <= VerNum("2.5.100"))
                {
                    result.State = CheckState.Latest;
                    result.LatestVersion = inf.Version;
                }
                else if (inf.Url.Length == 0)
                {
                    result.State = CheckState.Failed;
                    result.LatestVersion = inf.Version;
                    result.Error = "新版缺少下载地址";
                }
                else
                {
                    result.State = CheckState.UpdateAvailable;
                    result.LatestVersion = inf.Version;
                    result.Update = inf;
                }
            }
            catch (Exception e)
            {
                result.State = CheckState.Failed;
                result.Error = Short(e.Message);
            }
            _lastCheck = result;
            return result;
        }

        // 下载完整更新包到独立的 v版本号 文件；旧 EXE 始终保留，
        // 更新成功后新 EXE 接管，更新失败时旧 EXE 仍可继续使用。
        static string _readyPath = "";

        public static string Download(Info inf, Action<long, long> progress)
        {
            if (inf == null || string.IsNullOrEmpty(inf.Url)) return "没有下载地址";
            var selfPath = SelfPath();
            var dest = BuildVersionedPath(selfPath, inf.Version);
            if (string.IsNullOrEmpty(dest)) return "无法确定新版本的保存位置";
            var temp = dest + ".partial";
            _readyPath = "";
            try
            {
                // dest 是新版本的目标文件；如果已经存在经过校验的新 EXE，
                // 直接复用，不必再次下载。
                if (File.Exists(dest))
                {
                    var fi = new FileInfo(dest);
                    bool sizeOk = inf.Size <= 0 || fi.Length == inf.Size;
                    bool hashOk = string.IsNullOrEmpty(inf.Sha1)
                        || string.Equals(Sha1Of(dest), inf.Sha1, StringComparison.OrdinalIgnoreCase);
                    if (sizeOk && hashOk)
                    {
                        _readyPath = dest;
                        if (progress != null) progress(fi.Length, fi.Length);
                        return "";
                    }
                }
            }
            catch { }
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(inf.Url);
                req.Method = "GET";
                req.Timeout = 30000;
                req.ReadWriteTimeout = 60000;
                req.Proxy = null;
                req.AllowAutoRedirect = true;
                try { req.UserAgent = "FenlaTix/2.5.100"; } catch { }
                using (var resp = req.GetResponse())
                using (var src = resp.GetResponseStream())
                using (var dst = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    long total = resp.ContentLength > 0 ? resp.ContentLength : inf.Size;
                    var buf = new byte[65536];
                    long got = 0;
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        dst.Write(buf, 0, n);
                        got += n;
                        if (progress != null) progress(got, total);
                    }
                }
                var fi2 = new FileInfo(temp);
                if (inf.Size > 0 && fi2.Length != inf.Size)
                    return DeletePartial(temp, "下载文件大小不一致，请重试");
                if (!string.IsNullOrEmpty(inf.Sha1)
                    && !string.Equals(Sha1Of(temp), inf.Sha1, StringComparison.OrdinalIgnoreCase))
                    return DeletePartial(temp, "下载文件校验失败，请重试");
                if (!IsPortableExecutable(temp))
                    return DeletePartial(temp, "下载内容不是有效程序，已丢弃");
                if (File.Exists(dest)) File.Delete(dest);   // 通常是脏 partial；旧 EXE 本身绝不删除
                File.Move(temp, dest);
                _readyPath = dest;
                return "";
            }
            catch (Exception e)
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                return "下载失败：" + Short(e.Message);
            }
        }

        // Windows 不允许运行中的 EXE 删除、覆盖自己。完整更新包用带版本号的
        // 新文件保留在原 EXE 旁边，由新进程接管启动，旧进程保持运行并退出。
        public static string Apply(Info inf)
        {
            HandoffStarted = false;
            var self = SelfPath();
            var exe = _readyPath;
            if (string.IsNullOrEmpty(exe) && inf != null) exe = BuildVersionedPath(self, inf.Version);
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return "新版本文件不见了，请重新更新";
            try
            {
                int oldPid = Process.GetCurrentProcess().Id;
                var psi = new ProcessStartInfo(exe);
                psi.Arguments = "--update-handoff " + oldPid.ToString(CultureInfo.InvariantCulture);
                psi.WorkingDirectory = Path.GetDirectoryName(exe) ?? AppConfig.BaseDir();
                psi.UseShellExecute = true;
                Process started = Process.Start(psi);
                if (started == null) return "新版程序没有成功启动";
                HandoffStarted = true;
                Trace("handoff: old=" + oldPid + " new=" + started.Id + " path=" + exe);
                return "";
            }
            catch (Exception e) { Trace("handoff failed: " + e.Message); return "启动新版失败：" + Short(e.Message); }
        }

        public static void WaitForUpdateHandoff(string[] args)
        {
            if (args == null || args.Length < 2) return;
            if (!string.Equals(args[0], "--update-handoff", StringComparison.OrdinalIgnoreCase)) return;
            int pid;
            if (!int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out pid)) return;
            if (pid <= 0 || pid == Process.GetCurrentProcess().Id) return;
            try
            {
                Process old = Process.GetProcessById(pid);
                old.WaitForExit(45000);
            }
            catch { }
        }

        public static string SelfPath()
        {
            try
            {
                // 程序自己的 EXE；Mono 下进程主模块是运行时 mono-sgen
                return Application.ExecutablePath;
            }
            catch { }
            return "";
        }

        public static string BuildVersionedPath(string selfPath, string version)
        {
            if (string.IsNullOrEmpty(selfPath) || string.IsNullOrEmpty(version)) return "";
            var clean = new StringBuilder();
            for (int i = 0; i < version.Length; i++)
            {
                char c = version[i];
                if ((c >= '0' && c <= '9') || c == '.') clean.Append(c);
            }
            if (clean.Length == 0) return "";
            var dir = Path.GetDirectoryName(selfPath);
            var name = Path.GetFileNameWithoutExtension(selfPath);
            int suffix = name.LastIndexOf("-v", StringComparison.OrdinalIgnoreCase);
            if (suffix > 0 && LooksLikeVersion(name.Substring(suffix + 2)))
                name = name.Substring(0, suffix);
            return Path.Combine(dir ?? "", name + "-v" + clean + ".exe");
        }

        public static void CleanupLeftovers()
        {
            try
            {
                var dir = Path.GetDirectoryName(SelfPath());
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                foreach (var f in Directory.GetFiles(dir, "*.exe.partial"))
                {
                    try
                    {
                        var fi = new FileInfo(f);
                        if ((DateTime.Now - fi.LastWriteTime).TotalDays >= 1) fi.Delete();
                    }
                    catch { }
                }
            }
            catch { }
        }

        static bool LooksLikeVersion(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if ((c < '0' || c > '9') && c != '.') return false;
            }
            return true;
        }

        static bool IsPortableExecutable(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    return fs.ReadByte() == 'M' && fs.ReadByte() == 'Z';
            }
            catch { return false; }
        }

        static string DeletePartial(string path, string message)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
            return message;
        }

        // 启动时抢跑检查更新：最多等 timeoutMs 毫秒,返回服务器上的新版本信息
        public static Info CheckStartup(int timeoutMs)
        {
            Info got = null;
            System.Threading.ManualResetEvent ev = null;
            try
            {
                ev = new System.Threading.ManualResetEvent(false);
                System.Threading.ThreadPool.QueueUserWorkItem(delegate { try { got = Check(); } catch { } try { ev.Set(); } catch { } });
                ev.WaitOne(timeoutMs);
            }
            catch { }
            finally { try { if (ev != null) ev.Close(); } catch { } }
            return got;
        }

        // -------- 内部 --------
        static string Get(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET"; req.Timeout = 15000; req.ReadWriteTimeout = 15000; req.Proxy = null;
            try { req.UserAgent = "FenlaTix/2.5.100 [IOS_WEBAPP_VERIFIED]"; } catch { }
            using (var resp = req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        public static void Trace(string s)
        {
            // 调试追踪：当前 EXE 所在目录写 update_trace.log。写之前确认路径可达，避免
            // 该目录不可写时抛异常。用来判断"资源管理器点的 EXE"有没有真的跑到自动更新的逻辑。
            try
            {
                var dir = Path.GetDirectoryName(SelfPath());
                if (string.IsNullOrEmpty(dir)) return;
                File.AppendAllText(Path.Combine(dir, "update_trace.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + s + "\r\n",
                    new UTF8Encoding(false));
            }
            catch { }
        }

        public static string Sha1Of(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = new SHA1Managed())
            {
                byte[] h = sha.ComputeHash(fs);
                var sb = new StringBuilder(h.Length * 2);
                for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        static string Short(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\r", " ").Replace("\n", " ");
            return s.Length > 100 ? s.Substring(0, 100) + "…" : s;
        }
    }
}
