using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ChanAlert.App
{
    public static class NetAuth
    {
        public const string DefaultApiUrl = "http://203.0.113.10:8891/Verifyfile/api.php";
        public const string DefaultAppKey = "PASTE_YOUR_APP_KEY_HERE";
        public const int HeartbeatMinutes = 30;
        public const int OfflineGraceDays = 7;
        public const int TimeoutSec = 12;

        public static string CurrentExpire = "";
        public static string LastFail = "";
        public static bool LoginShown = false;

        public class Result
        {
            public bool Ok = false;
            public string Message = "";
            public string ExpireTime = "";
            public int ForceUpdate = 0;
            public bool HardFail = true;
            public Dictionary<string, string> Variables = new Dictionary<string, string>();
            public string UpdateUrl = "";
            public string UpdateLog = "";
        }

        private sealed class Store
        {
            public string Card = "";
            public string Expire = "";
            public string Machine = "";
            public DateTime LastOk = DateTime.MinValue;

            private static string PathOf()
            {
                try { return Path.Combine(AppConfig.BaseDir(), "auth.dat"); }
                catch { return "auth.dat"; }
            }
            public void Save()
            {
                try
                {
                    string raw = Card + "\n" + Expire + "\n" + Machine + "\n" + LastOk.ToString("yyyy-MM-dd HH:mm:ss") + "\n";
                    File.WriteAllText(PathOf(), Obscure(raw), Encoding.UTF8);
                }
                catch { }
            }
            public static Store Load()
            {
                Store s = new Store();
                try
                {
                    string p = PathOf();
                    if (!File.Exists(p)) return s;
                    string raw = Unobscure(File.ReadAllText(p, Encoding.UTF8));
                    string[] ln = raw.Split('\n');
                    if (ln.Length > 0) s.Card = ln[0].Trim();
                    if (ln.Length > 1) s.Expire = ln[1].Trim();
                    if (ln.Length > 2) s.Machine = ln[2].Trim();
                    DateTime d;
                    if (ln.Length > 3 && DateTime.TryParseExact(ln[3].Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                        s.LastOk = d;
                }
                catch { }
                return s;
            }
            private static string Obscure(string s)
            {
                byte[] raw = Encoding.UTF8.GetBytes(s);
                for (int i = 0; i < raw.Length; i++) raw[i] = (byte)(raw[i] ^ (90 + i % 7));
                return "TSQA1" + Convert.ToBase64String(raw);
            }
            private static string Unobscure(string s)
            {
                try
                {
                    if (string.IsNullOrEmpty(s) || !s.StartsWith("TSQA1")) return "";
                    byte[] raw = Convert.FromBase64String(s.Substring(5));
                    for (int i = 0; i < raw.Length; i++) raw[i] = (byte)(raw[i] ^ (90 + i % 7));
                    return Encoding.UTF8.GetString(raw);
                }
                catch { return "";
                }
            }
        }

        public static string ApiBase()
        {
            string u = Cfg("url", DefaultApiUrl);
            try
            {
                int i = u.IndexOf("://"); if (i < 0) return u;
                int j = u.IndexOf('/', i + 3);
                return j < 0 ? u : u.Substring(0, j);
            }
            catch { return u; }
        }
        public static string CurrentAppKey() { return Cfg("app_key", DefaultAppKey); }

        public static bool Ensure()
        {
            Store st = Store.Load();
            CurrentExpire = st.Expire;
            if (!string.IsNullOrEmpty(st.Card))
            {
                Result r = Verify(st.Card);
                if (r.Ok)
                {
                    st.Expire = r.ExpireTime; st.LastOk = DateTime.Now; st.Machine = MachineId(); st.Save();
                    CurrentExpire = r.ExpireTime;
                    StartHeartbeat(st.Card);
                    return true;
                }
                if (!r.HardFail && WithinGrace(st)) { StartHeartbeat(st.Card); return true; }
                LastFail = r.Message;
            }
            LoginShown = true;
            using (LoginForm f = new LoginForm(st.Card, LastFail))
            {
                if (f.ShowDialog() != DialogResult.OK) return false;
                StartHeartbeat(f.Card);
                return true;
            }
        }

        public static Result Verify(string card)
        {
            Result res = new Result();
            card = (card ?? "").Trim();
            if (card.Length == 0) { res.Message = "还没有填卡密。"; return res; }
            string url = Cfg("url", DefaultApiUrl);
            string appKey = Cfg("app_key", DefaultAppKey);
            if (string.IsNullOrEmpty(appKey))
            {
                res.Message = "程序还没配 AppKey，请联系作者。";
                res.HardFail = true;
                return res;
            }
            string device = MachineId();
            string body = "{\"app_key\":\"" + JEsc(appKey) + "\",\"card_code\":\"" + JEsc(card) + "\",\"device_hash\":\"" + JEsc(device) + "\"}";
            string raw;
            try { raw = Post(url, body); }
            catch (WebException wex)
            {
                res.HardFail = false;
                res.Message = "连不上服务器（" + Short(wex.Message) + "）。\n\n· 检查下网络是不是通的\n· 也可能是服务器在维护，过一会儿再试";
                return res;
            }
            catch (Exception ex)
            {
                res.HardFail = false;
                res.Message = "联网验证失败：" + Short(ex.Message);
                return res;
            }
            string enc;
            try
            {
                enc = MiniJson.Str(raw, "encrypted_data");
                if (!string.IsNullOrEmpty(enc) && appKey.Length == 64) raw = DecryptEnvelope(enc, appKey);
            }
            catch (Exception ex)
            {
                res.HardFail = false;
                res.Message = "服务器返回的内容解不开：" + Short(ex.Message);
                return res;
            }
            int code = MiniJson.Int(raw, "code");
            string msg = MiniJson.Str(raw, "msg");
            if (code == 200)
            {
                res.Ok = true; res.HardFail = false;
                res.Message = string.IsNullOrEmpty(msg) ? "验证通过" : msg;
                res.ExpireTime = MiniJson.Str(raw, "data.expire_time");
                res.UpdateUrl = MiniJson.Str(raw, "data.update.url");
                res.UpdateLog = MiniJson.Str(raw, "data.update.log");
                res.ForceUpdate = MiniJson.Int(raw, "data.update.force");
                res.Variables = MiniJson.Obj(raw, "data.variables");
                return res;
            }
            if (code == 429) { res.HardFail = false; res.Message = "操作太频繁了，歇一分钟再试。"; return res; }
            res.HardFail = true;
            res.Message = Translate(msg, code);
            return res;
        }

        public static string Unbind(string card)
        {
            string url = Cfg("url", DefaultApiUrl);
            string appKey = Cfg("app_key", DefaultAppKey);
            string body = "{\"app_key\":\"" + JEsc(appKey) + "\",\"card_code\":\"" + JEsc((card ?? "").Trim()) + "\",\"action\":\"unbind\"}";
            try
            {
                string raw = Post(url, body);
                string enc = MiniJson.Str(raw, "encrypted_data");
                if (!string.IsNullOrEmpty(enc) && appKey.Length == 64) raw = DecryptEnvelope(enc, appKey);
                int code = MiniJson.Int(raw, "code");
                string msg = MiniJson.Str(raw, "msg");
                if (code == 200) return "";
                return string.IsNullOrEmpty(msg) ? "解绑失败（code " + code + "）" : msg;
            }
            catch (Exception ex) { return Short(ex.Message); }
        }

        private static string Post(string url, string json)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Accept = "application/json";
            req.Timeout = TimeoutSec * 1000;
            req.ReadWriteTimeout = TimeoutSec * 1000;
            req.Proxy = null;
            try { req.UserAgent = "FenlaTix/2.5.100 [IOS_WEBAPP_VERIFIED]"; } catch { }
            byte[] data = Encoding.UTF8.GetBytes(json);
            req.ContentLength = data.Length;
            using (Stream st = req.GetRequestStream()) st.Write(data, 0, data.Length);
            using (WebResponse resp = req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        private static string Translate(string msg, int code)
        {
            if (string.IsNullOrEmpty(msg)) return "验证失败（code " + code + "）";
            string m = msg;
            if (m.IndexOf("已绑定") >= 0 || m.IndexOf("绑定其他设备") >= 0)
            {
                m = msg + "\n\n· 换电脑请找作者清掉一台（作者 QQ 10000）\n· 自己解绑不了：只有已经绑上的那台电脑能解绑它自己";
            }
            else if (m.IndexOf("无效") >= 0) m = "卡号不对，或者不是天枢量化的卡号。检查一下有没有输错。";
            else if (m.IndexOf("过期") >= 0) m = "卡号已到期，找作者续期。";
            else if (m.IndexOf("封禁") >= 0) m = msg + "\n\n有疑问联系作者。";
            else if (m.IndexOf("AppKey") >= 0 || m.IndexOf("应用") >= 0) m = "程序授权配置有问题，请联系作者更新。";
            return m;
        }

        private static string Short(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\r", " ").Replace("\n", " ");
            return s.Length > 120 ? s.Substring(0, 120) + "…" : s;
        }

        private static string JEsc(string s)
        {
            if (s == null) return "";
            StringBuilder b = new StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"') b.Append("\\\"");
                else if (c == '\\') b.Append("\\\\");
                else if (c == '\n') b.Append("\\n");
                else if (c == '\r') b.Append("\\r");
                else if (c == '\t') b.Append("\\t");
                else if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
                else b.Append(c);
            }
            return b.ToString();
        }

        private static string CfgPath() { return Path.Combine(AppConfig.BaseDir(), "auth.ini"); }
        private static Dictionary<string, string> _cfg = null;
        private static string Cfg(string key, string def)
        {
            if (_cfg == null)
            {
                _cfg = new Dictionary<string, string>();
                try
                {
                    string p = CfgPath();
                    if (File.Exists(p))
                    {
                        foreach (string line in File.ReadAllLines(p, Encoding.UTF8))
                        {
                            string t = line.Trim();
                            if (t.Length == 0 || t[0] == '#' || t[0] == '[' || t[0] == ';') continue;
                            int i = t.IndexOf('=');
                            if (i <= 0) continue;
                            _cfg[t.Substring(0, i).Trim().ToLowerInvariant()] = t.Substring(i + 1).Trim();
                        }
                    }
                }
                catch { }
            }
            string v;
            if (_cfg.TryGetValue(key.ToLowerInvariant(), out v) && v.Length > 0 && !IsPlaceholder(v)) return v;
            return def;
        }
        private static bool IsPlaceholder(string v)
        {
            string u = (v ?? "").ToUpperInvariant();
            return u.IndexOf("PASTE") >= 0 || u.IndexOf("CHANGEME") >= 0 || u.IndexOf("YOUR_") >= 0 || u.IndexOf("XXX") >= 0;
        }

        private static bool WithinGrace(Store s)
        {
            if (s.LastOk == DateTime.MinValue) return false;
            if ((DateTime.Now - s.LastOk).TotalDays > OfflineGraceDays) return false;
            DateTime exp;
            if (!string.IsNullOrEmpty(s.Expire) && DateTime.TryParse(s.Expire, out exp) && DateTime.Now > exp) return false;
            return true;
        }

        public static void Remember(string card, string expire)
        {
            try
            {
                if (string.IsNullOrEmpty(card)) return;
                Store s = Store.Load();
                s.Card = card.Trim();
                s.Expire = expire ?? "";
                s.Machine = MachineId();
                s.LastOk = DateTime.Now;
                s.Save();
                _hbCard = s.Card;
                CurrentExpire = s.Expire;
            }
            catch { }
        }
        public static string CurrentCard()
        {
            try { Store s = Store.Load(); return s == null ? "" : (s.Card ?? "").Trim(); }
            catch { return ""; }
        }

        private static System.Threading.Timer _hb = null;
        private static string _hbCard = "";
        private static void StartHeartbeat(string card)
        {
            if (string.IsNullOrEmpty(card)) return;
            _hbCard = card;
            try
            {
                if (_hb != null) _hb.Dispose();
                _hb = new System.Threading.Timer(delegate
                {
                    try
                    {
                        Result r = Verify(_hbCard);
                        if (r.Ok)
                        {
                            Store s = Store.Load();
                            s.Card = _hbCard; s.Expire = r.ExpireTime; s.LastOk = DateTime.Now; s.Machine = MachineId();
                            s.Save();
                            CurrentExpire = r.ExpireTime;
                        }
                        else if (r.HardFail)
                        {
                            try { MessageBox.Show("授权状态变了，程序要退出了：\n\n" + r.Message, "lanlero 授权", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
                            try { Application.Exit(); } catch { Environment.Exit(0); }
                        }
                    }
                    catch { }
                }, null, HeartbeatMinutes * 60 * 1000, HeartbeatMinutes * 60 * 1000);
            }
            catch { }
        }

        private static string _machine = null;
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize, out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int nFileSystemNameSize);

        public static string MachineId()
        {
            if (_machine != null) return _machine;
            string mg = "";
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (k != null) { object v = k.GetValue("MachineGuid"); if (v != null) mg = v.ToString(); }
            }
            catch { }
            string vol = "0";
            try
            {
                string root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                if (string.IsNullOrEmpty(root)) root = @"C:\";
                uint serial, maxLen, flags; StringBuilder fs = new StringBuilder(260);
                if (GetVolumeInformation(root, null, 0, out serial, out maxLen, out flags, fs, 260)) vol = serial.ToString("X8");
            }
            catch { }
            string cpu = "";
            try { cpu = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"); } catch { }
            if (cpu == null) cpu = "";
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes("TSQ1|" + mg + "|" + vol + "|" + cpu));
            string b32 = Base32(hash);
            string g = b32.Substring(0, 24);
            _machine = g.Substring(0, 4) + "-" + g.Substring(4, 4) + "-" + g.Substring(8, 4) + "-" + g.Substring(12, 4) + "-" + g.Substring(16, 4) + "-" + g.Substring(20, 4);
            return _machine;
        }

        private const string B32 = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
        private static string Base32(byte[] data)
        {
            StringBuilder o = new StringBuilder();
            int bits = 0, value = 0;
            for (int i = 0; i < data.Length; i++)
            {
                value = (value << 8) | data[i];
                bits += 8;
                while (bits >= 5) { o.Append(B32[(value >> (bits - 5)) & 0x1F]); bits -= 5; }
            }
            if (bits > 0) o.Append(B32[(value << (5 - bits)) & 0x1F]);
            return o.ToString();
        }

        private static string DecryptEnvelope(string b64, string appKeyHex)
        {
            byte[] key = HexToBytes(appKeyHex);
            byte[] bin = Convert.FromBase64String(b64);
            if (bin.Length < 28) throw new Exception("响应太短，不是合法的加密包");
            byte[] iv = new byte[12], tag = new byte[16], cipher = new byte[bin.Length - 28];
            Array.Copy(bin, 0, iv, 0, 12);
            Array.Copy(bin, 12, tag, 0, 16);
            Array.Copy(bin, 28, cipher, 0, cipher.Length);

            byte[] H = new byte[16], J0 = new byte[16];
            using (AesCryptoServiceProvider aesH = new AesCryptoServiceProvider())
            {
                aesH.Mode = CipherMode.ECB; aesH.Padding = PaddingMode.None; aesH.Key = key;
                using (ICryptoTransform enc = aesH.CreateEncryptor())
                {
                    H = enc.TransformFinalBlock(new byte[16], 0, 16);
                    Array.Copy(iv, J0, 12); J0[15] = 1;
                    byte[] priKey = enc.TransformFinalBlock(J0, 0, 16);
                    byte[] plain = new byte[cipher.Length];
                    byte[] cb = (byte[])J0.Clone();
                    int off = 0;
                    while (off < cipher.Length)
                    {
                        IncrementBlock(cb);
                        byte[] ks = enc.TransformFinalBlock(cb, 0, 16);
                        int n = Math.Min(16, cipher.Length - off);
                        for (int i = 0; i < n; i++) plain[off + i] = (byte)(cipher[off + i] ^ ks[i]);
                        off += n;
                    }
                    byte[] s = GHASH(H, Pad16(cipher), (long)cipher.Length * 8);
                    byte[] calc = new byte[16];
                    for (int i = 0; i < 16; i++) calc[i] = (byte)(s[i] ^ priKey[i]);
                    bool ok = true;
                    for (int i = 0; i < 16; i++) if (calc[i] != tag[i]) { ok = false; }
                    if (!ok) throw new Exception("响应校验失败（可能被篡改或 AppKey 不对）");
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private static byte[] HexToBytes(string hex)
        {
            byte[] raw = new byte[hex.Length / 2];
            for (int i = 0; i < raw.Length; i++) raw[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return raw;
        }
        private static void IncrementBlock(byte[] cb)
        {
            for (int i = 15; i >= 12; i--) { cb[i]++; if (cb[i] != 0) break; }
        }
        private static byte[] Pad16(byte[] data)
        {
            int padded = ((data.Length + 15) / 16) * 16;
            byte[] p = new byte[padded == 0 ? 16 : padded];
            Array.Copy(data, p, data.Length);
            return p;
        }
        private static byte[] GHASH(byte[] H, byte[] cPadded, long cBits)
        {
            byte[] Y = new byte[16];
            byte[] blk = new byte[16];
            for (int off = 0; off < cPadded.Length; off += 16)
            {
                for (int i = 0; i < 16; i++) blk[i] = (byte)(Y[i] ^ cPadded[off + i]);
                Y = GFMul(blk, H);
            }
            byte[] lenBlock = new byte[16];
            byte[] lenA = BitConverter.GetBytes((long)0);
            byte[] lenC = BitConverter.GetBytes(cBits);
            if (BitConverter.IsLittleEndian) { Array.Reverse(lenA); Array.Reverse(lenC); }
            Array.Copy(lenA, 0, lenBlock, 0, 8);
            Array.Copy(lenC, 0, lenBlock, 8, 8);
            for (int i = 0; i < 16; i++) blk[i] = (byte)(Y[i] ^ lenBlock[i]);
            return GFMul(blk, H);
        }
        private static byte[] GFMul(byte[] X, byte[] Y)
        {
            byte[] Z = new byte[16];
            byte[] V = (byte[])Y.Clone();
            for (int i = 0; i < 128; i++)
            {
                int byteIdx = i >> 3;
                int bitMask = 0x80 >> (i & 7);
                if ((X[byteIdx] & bitMask) != 0)
                    for (int j = 0; j < 16; j++) Z[j] ^= V[j];
                bool lsb = (V[15] & 0x01) != 0;
                for (int j = 15; j > 0; j--) V[j] = (byte)((V[j] >> 1) | ((V[j - 1] & 0x01) << 7));
                V[0] = (byte)(V[0] >> 1);
                if (lsb) V[0] ^= 0xE1;
            }
            return Z;
        }
    }
}
