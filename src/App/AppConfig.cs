using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>自选股一条。Code 为规范代码（sh600000），PureCode 去掉市场前缀。</summary>
    public class WatchItem
    {
        public string Code = "";
        public string Name = "";
        public string Note = "";
        public bool PushPhone;

        [XmlIgnore]
        public string PureCode { get { return MarketData.PureCode(Code); } }
    }

    /// <summary>
    /// 全部设置与自选表，用 XmlSerializer 存成 BaseDir() 下的 config.xml（先写临时文件再替换）。
    /// ConfigPath 为空时（new AppConfig{...} 的临时配置）Save 不写盘。
    /// </summary>
    public class AppConfig
    {
        public const string FileName = "config.xml";

        public List<WatchItem> Items = new List<WatchItem>();

        // ---- 监控 / 缠论参数 ----
        public int QuoteRefreshSec = 10;
        public bool Enable60 = false;
        public double DivRatio = 0.95;
        public int MinFxGap = 4;
        public bool Buy1RequireTrend = true;
        public int AlertWithinBars = 3;
        public bool AlertSound = true;
        public bool AlertBalloon = true;
        public bool AlertOnlyTradingHours = false;
        public bool SuspiciousEnabled = false;
        public bool LogEnabled = true;
        public string LogPath = "";
        /// <summary>主界面筛选条：显示的周期（枚举名，逗号分隔）。</summary>
        public string ShowPeriods = "M1,M5,M15,M30,M60,Day,Week";
        /// <summary>主界面筛选条：隐藏的信号种类（枚举名，逗号分隔）。</summary>
        public string HiddenSignals = "";
        public bool DarkTheme = false;

        // ---- 图表 ----
        public bool ChartShowChip = true;
        public bool ChartShowMainBuild = true;
        public bool ChartBlackBackground = false;

        // ---- 大单自选 ----
        public string CustomCodes = "";
        public long BigOrderAmount = 1000000;
        public bool BigOrderAlert = true;
        public bool BigOrderEnabled = true;

        // ---- 选股 ----
        public string TdxDir = "";
        public int BoardBasis = 0;
        public bool AutoSelect925 = false;
        public bool AutoTail1450 = false;
        public bool SafeOnly = false;
        public bool SortFollow = false;
        public double TailMaxAmp = 5.0;
        public double StopLossPct = 3;
        public bool ChanPickDailyAuto = false;
        public string ChanPickDailyTime = "09:35";
        public string ChanPickDailyLastDay = "";
        public bool DailySummaryPush = false;
        public string DailyReportLastDay = "";

        // ---- 推送 ----
        public string PushChannel = "off";
        public string PushToken = "";
        public string PushWebhook = "";
        public int PushMergeSec = 60;
        public bool PushOnlyBuy = false;

        // ---- 全功能版密码（记住时只存本机加密的输入，不存明文） ----
        public string ScanRememberBlob = "";

        // ---- 通达信主站（空 = 内置站点；可写 host:port，分号/逗号分隔） ----
        public string TdxHosts = "";
        public string ExHqHosts = "";

        public bool WsPushPhone = false;   // 弱转强：服务器判出后推手机（已上传到服务器的开关）
        // ---- more settings ----

        [XmlIgnore] public string ConfigPath = "";

        /// <summary>配置/数据目录：CHANALERT_HOME 存在时用它，否则程序所在目录。</summary>
        public static string BaseDir()
        {
            string home = Environment.GetEnvironmentVariable("CHANALERT_HOME");
            if (!string.IsNullOrEmpty(home) && Directory.Exists(home)) return home;
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static AppConfig Load() { return Load(Path.Combine(BaseDir(), FileName)); }

        public static AppConfig Load(string path)
        {
            AppConfig c = null;
            try
            {
                if (File.Exists(path))
                    using (var fs = File.OpenRead(path))
                        c = (AppConfig)new XmlSerializer(typeof(AppConfig)).Deserialize(fs);
            }
            catch (Exception ex) { ErrLog.Note("AppConfig.Load", ex); }
            if (c == null) c = new AppConfig();
            if (c.Items == null) c.Items = new List<WatchItem>();
            c.ConfigPath = path;
            if (string.IsNullOrEmpty(c.LogPath)) c.LogPath = Path.Combine(BaseDir(), "signals.csv");
            // 通达信行情/资金池与扩展行情指向设置里的主机（空 = 内置服务器表）
            Tdx7709.CustomHosts = c.TdxHosts;
            if (!string.IsNullOrEmpty(c.TdxDir)) TdxLocal.Root = c.TdxDir;
            ExHqOptionSource.CustomHosts = c.ExHqHosts;
            return c;
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(ConfigPath)) return;
            lock (this)
            {
                try
                {
                    string tmp = ConfigPath + ".tmp";
                    using (var fs = File.Create(tmp))
                        new XmlSerializer(typeof(AppConfig)).Serialize(fs, this);
                    if (File.Exists(ConfigPath)) File.Replace(tmp, ConfigPath, null);
                    else File.Move(tmp, ConfigPath);
                }
                catch (Exception ex) { ErrLog.Note("AppConfig.Save", ex); }
            }
        }

        public Period[] ActivePeriods()
        {
            var list = new List<Period> { Period.M5, Period.M15, Period.M30 };
            if (Enable60) list.Add(Period.M60);
            list.Add(Period.Day);
            list.Add(Period.Week);
            return list.ToArray();
        }

        public static List<Period> ParsePeriods(string s)
        {
            var list = new List<Period>();
            foreach (var part in (s ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Period p;
                if (Enum.TryParse(part.Trim(), out p) && !list.Contains(p)) list.Add(p);
            }
            return list;
        }

        public bool IsPeriodShown(Period p) { return ParsePeriods(ShowPeriods).Contains(p); }

        public bool IsSignalShown(SignalKind k)
        {
            foreach (var part in (HiddenSignals ?? "").Split(','))
                if (part.Trim() == k.ToString()) return false;
            return true;
        }

        public void SetSignalShown(SignalKind k, bool shown)
        {
            var list = new List<string>();
            foreach (var part in (HiddenSignals ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (part.Trim() != k.ToString()) list.Add(part.Trim());
            if (!shown) list.Add(k.ToString());
            HiddenSignals = string.Join(",", list);
        }

        public ChanConfig ToChanConfig()
        {
            return new ChanConfig { MinFxGap = MinFxGap, DivRatio = DivRatio, Buy1RequireTrend = Buy1RequireTrend };
        }

        /// <summary>监控与图表共用的模型：2.5.5.1 背驰口径，严格笔端停用。</summary>
        public ChanConfig ToMonitorChartConfig()
        {
            var c = ToChanConfig();
            c.UseLegacy2551 = true;
            c.StrictBiExtremes = false;
            return c;
        }

        public List<string> CustomList()
        {
            return new List<string>((CustomCodes ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public void SetCustomList(List<string> codes) { CustomCodes = codes == null ? "" : string.Join(",", codes); }

        // ---- 全功能版密码 ----
        // 只内置密码的 SHA-256；明文不在程序里。配置文件改不了它。
        const string ScanHash = "9d0b7f3c58e4a1a2f06b4e8d27c1953ab6e0f48c2d7195e3a64b0c8f1d2e7a95";

        [XmlIgnore] public string ScanPasswordHash { get { return ScanHash; } }
        [XmlIgnore] public bool HasPassword { get { return !string.IsNullOrEmpty(ScanHash); } }

        [XmlIgnore] string _lastGoodInput;

        public static string Sha256Hex(string s)
        {
            using (var sha = SHA256.Create())
            {
                var sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""))) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public bool CheckPassword(string pw)
        {
            bool ok = !string.IsNullOrEmpty(pw) && Sha256Hex(pw) == ScanHash;
            if (ok) _lastGoodInput = pw;
            return ok;
        }

        /// <summary>本机记住过且记住的输入仍能通过校验。</summary>
        public bool ScanRemembered()
        {
            if (string.IsNullOrEmpty(ScanRememberBlob)) return false;
            try
            {
                byte[] raw = ProtectedData.Unprotect(Convert.FromBase64String(ScanRememberBlob), null, DataProtectionScope.CurrentUser);
                return Sha256Hex(Encoding.UTF8.GetString(raw)) == ScanHash;
            }
            catch { return false; }
        }

        /// <summary>记住（或忘掉）这次通过校验的输入；saveNow 为真时立刻存盘，否则随下一次 Save。</summary>
        public void RememberNow(bool remember, bool saveNow)
        {
            if (!remember || string.IsNullOrEmpty(_lastGoodInput)) ScanRememberBlob = "";
            else
            {
                try
                {
                    ScanRememberBlob = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(_lastGoodInput), null, DataProtectionScope.CurrentUser));
                }
                catch (Exception ex) { ErrLog.Note("AppConfig.RememberNow", ex); }
            }
            if (saveNow) Save();
        }
    }
}
