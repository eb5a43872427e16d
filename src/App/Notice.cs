using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace ChanAlert.App
{
    public class NoticeInfo
    {
        public bool Has = false; // 作者有没有发消息
        public string Id = "";
        public string Title = "";
        public string Body = "";
        public string Updated = "";
        public int Force = 0;
        public bool HasText { get { return !string.IsNullOrEmpty(Title) || !string.IsNullOrEmpty(Body); } }
    }

    public static class Notice
    {
        public static bool Enabled { get { return true; } }
        public static string Mode { get { return Updater.Mode; } }

        private static readonly object Lock = new object();
        private static NoticeInfo _cur = null;

        public static NoticeInfo EnsureLoaded(int timeoutMs)
        {
            if (!Enabled) return null;
            lock (Lock)
            {
                if (_cur != null) return (_cur.Has && _cur.HasText) ? _cur : null;   // 同一进程只抓一次远程
                if (HasCacheFile()) return LoadCached();                            // 用本地 notice_cache.txt 当数据源
                if (timeoutMs <= 0) return null;
                return Refresh(timeoutMs);                                          // 首次：同步拉一次
            }
        }
        public static NoticeInfo LoadCached()
        {
            lock (Lock)
            {
                if (_cur != null) return (_cur.Has && _cur.HasText) ? _cur : null;
                try
                {
                    string p = CachePath();
                    if (!File.Exists(p)) return null;
                    string[] ln = File.ReadAllLines(p, Encoding.UTF8);   // 缓存格式：id / updated / force / has / title / body
                    if (ln.Length < 5) return null;
                    NoticeInfo n = new NoticeInfo();
                    n.Id = (ln[0] ?? "").Trim();
                    n.Updated = (ln[1] ?? "").Trim();
                    int force;
                    if (int.TryParse((ln[2] ?? "").Trim(), out force)) n.Force = force; else n.Force = 0;
                    int has;
                    if (int.TryParse((ln[3] ?? "").Trim(), out has)) n.Has = (has != 0); else n.Has = false;
                    n.Title = (ln[4] ?? "").Trim();
                    StringBuilder b = new StringBuilder();                // body 是多行原文
                    for (int i = 5; i < ln.Length; i++)
                    {
                        if (b.Length > 0) b.Append("\n");
                        b.Append(ln[i]);
                    }
                    n.Body = b.ToString();
                    _cur = n;
                    return (n.Has && n.HasText) ? n : null;
                }
                catch { return null; }
            }
        }
        public static NoticeInfo Refresh(int timeoutMs)
        {
            if (!Enabled) return null;
            if (timeoutMs <= 0) return null;                                  // 不联网抓取
            NoticeInfo n = Fetch(timeoutMs);
            if (n == null) return null;                                       // 联网失败：返回 null，上层照常用缓存
            lock (Lock) { _cur = n; SaveCache(n); }                          // 成功才替换内存 + 缓存（不会用失败结果把缓存冲掉）
            return (n.Has && n.HasText) ? n : null;
        }
        public static bool IsSeen(string id)
        {
            try
            {
                if (string.IsNullOrEmpty(id)) return true;
                string seen = LastSeen();   // 空 = 还没看过
                if (string.IsNullOrEmpty(seen)) return false;
                return string.Compare(seen, id, StringComparison.Ordinal) >= 0;
            }
            catch { return true; }
        }
        public static string LastSeen()
        {
            try
            {
                string p = Path.Combine(AppConfig.BaseDir(), "notice_seen.txt");
                return File.Exists(p) ? File.ReadAllText(p, Encoding.UTF8).Trim() : "";
            }
            catch { return ""; }
        }
        public static void MarkSeen(string id)
        {
            try
            {
                if (string.IsNullOrEmpty(id)) return;
                File.WriteAllText(Path.Combine(AppConfig.BaseDir(), "notice_seen.txt"), id, Encoding.UTF8);
            }
            catch { }
        }

        // force：不管看没看过都弹；false 时同一条消息只弹一次
        public static void Pop(Form owner, bool force)
        {
            if (!Enabled) return;
            try
            {
                NoticeInfo n = LoadCached();
                if (n == null) n = Refresh(2500);        // 没缓存过就联网拿一次
                if (n == null) return;
                if (!force && IsSeen(n.Id)) return;
                using (NoticeForm f = new NoticeForm(n))
                {
                    if (owner != null) f.ShowDialog(owner); else f.ShowDialog();
                }
                MarkSeen(n.Id);                              // 弹完一次就记下
            }
            catch { }
        }

        // ——— 后台拉一次（不阻塞主线程）———
        public static void StartBackground(Action<NoticeInfo> cb)
        {
            if (!Enabled) return;
            try
            {
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    NoticeInfo n = null;
                    try { n = Refresh(4000); } catch { }
                    if (cb != null) { try { cb(n); } catch { } }
                });
            }
            catch { }
        }

        // ---------- 内部 ----------
        private static string CachePath()
        {
            return Path.Combine(AppConfig.BaseDir(), "notice_cache.txt");
        }
        public static bool HasCacheFile()
        {
            try { return File.Exists(CachePath()); }
            catch { return false; }
        }
        private static void SaveCache(NoticeInfo n)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(n.Id).Append("\r\n");
                sb.Append(n.Updated).Append("\r\n");
                sb.Append(n.Force.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
                sb.Append(n.Has ? "1" : "0").Append("\r\n");
                sb.Append(n.Title).Append("\r\n");
                sb.Append((n.Body ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"));
                File.WriteAllText(CachePath(), sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
        private static NoticeInfo Fetch(int timeoutMs)
        {
            try
            {
                string url = NetAuth.ApiBase() + "/api/notice?k=" + Uri.EscapeDataString(NetAuth.CurrentAppKey()) + "&mode=" + Mode;
                string raw = Get(url, timeoutMs);
                if (string.IsNullOrEmpty(raw)) return null;
                int ok = MiniJson.Int(raw, "ok");
                if (ok != 1) return null;
                NoticeInfo n = new NoticeInfo();
                n.Has = MiniJson.Int(raw, "has") == 1;
                n.Id = MiniJson.Str(raw, "id");
                n.Title = MiniJson.Str(raw, "title");
                n.Body = (MiniJson.Str(raw, "body") ?? "").Replace("\\n", "\n");
                n.Updated = MiniJson.Str(raw, "updated");
                n.Force = MiniJson.Int(raw, "force");
                return n;
            }
            catch { return null; }
        }
        internal static string Get(string url, int timeoutMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.KeepAlive = false;
            req.Proxy = null;
            try { req.UserAgent = "FenlaTix/2.5.100 [IOS_WEBAPP_VERIFIED]"; } catch { }
            using (WebResponse resp = req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }
    }
}
