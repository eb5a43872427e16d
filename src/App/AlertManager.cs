using System;
using System.Globalization;
using System.IO;
using System.Media;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;

namespace ChanAlert.App
{
    /// <summary>
    /// 监控信号的三个出口：写信号日志（cfg.LogPath，CSV）、响提示音、托盘气泡。
    /// 日志列：记录时间,代码,名称,周期,方向,信号,信号时间,价格,共振,说明,拐点时间
    /// （UsageForm、ChanMonitor.RestoreSeen、SignalJournal、DailyCloseReport 按这个列序读）。
    /// </summary>
    public class AlertManager
    {
        public const string Header = "记录时间,代码,名称,周期,方向,信号,信号时间,价格,共振,说明,拐点时间";

        readonly AppConfig _cfg;
        readonly NotifyIcon _tray;
        readonly SynchronizationContext _ui;   // 建在 UI 线程上，气泡从监控线程转回来弹
        readonly object _fileLock = new object();

        public AlertManager(AppConfig cfg, NotifyIcon tray)
        {
            _cfg = cfg;
            _tray = tray;
            _ui = SynchronizationContext.Current;
        }

        /// <summary>记一条信号；段级信号的信号名前加"段"，pivot 为 MinValue 时拐点时间列留空。</summary>
        public void Log(string code, string name, SignalKind kind, string period, DateTime time, double price,
                        string detail, bool resonance, bool isDuan, DateTime pivot)
        {
            if (_cfg == null || !_cfg.LogEnabled || string.IsNullOrEmpty(_cfg.LogPath)) return;
            var sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append(',')
              .Append(Plain(code)).Append(',')
              .Append(Plain(name)).Append(',')
              .Append(Plain(period)).Append(',')
              .Append(Signal.DirectionName(kind)).Append(',')
              .Append(isDuan ? "段" : "").Append(Signal.KindName(kind)).Append(',')
              .Append(time.ToString("yyyy-MM-dd HH:mm")).Append(',')
              .Append(price.ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(resonance ? "是" : "否").Append(',')
              .Append('"').Append((detail ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\"", "\"\"")).Append('"').Append(',')
              .Append(pivot == DateTime.MinValue ? "" : pivot.ToString("yyyy-MM-dd HH:mm"));
            try
            {
                lock (_fileLock)
                {
                    string path = _cfg.LogPath;
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    bool fresh = !File.Exists(path) || new FileInfo(path).Length == 0;
                    File.AppendAllText(path, (fresh ? Header + "\r\n" : "") + sb + "\r\n", new UTF8Encoding(true));
                }
            }
            catch (Exception ex) { ErrLog.Note("AlertManager.Log", ex); }
        }

        /// <summary>提示音：买点 Asterisk，卖点 Exclamation。</summary>
        public void Play(SignalKind kind)
        {
            if (_cfg == null || !_cfg.AlertSound) return;
            try
            {
                if (Signal.IsSell(kind)) SystemSounds.Exclamation.Play();
                else SystemSounds.Asterisk.Play();
            }
            catch (Exception ex) { ErrLog.Note("AlertManager.Play", ex); }
        }

        /// <summary>托盘气泡（cfg.AlertBalloon 开着才弹）；可在任意线程调用。</summary>
        public void Notify(string code, string name, SignalKind kind, string periodText, double price, string detail, bool resonance)
        {
            if (_cfg == null || !_cfg.AlertBalloon || _tray == null) return;
            string title = (resonance ? "【共振】" : "") + name + " " + code + " " + Signal.KindName(kind);
            string text = periodText + "  价格 " + price.ToString("0.###") + (string.IsNullOrEmpty(detail) ? "" : "\r\n" + detail);
            if (text.Length > 250) text = text.Substring(0, 250);   // 气泡正文上限 255 字
            SendOrPostCallback show = delegate
            {
                try
                {
                    _tray.BalloonTipTitle = title.Length > 60 ? title.Substring(0, 60) : title;
                    _tray.BalloonTipText = text;
                    _tray.BalloonTipIcon = Signal.IsSell(kind) ? ToolTipIcon.Warning : ToolTipIcon.Info;
                    _tray.ShowBalloonTip(5000);
                }
                catch (Exception ex) { ErrLog.Note("AlertManager.Notify", ex); }
            };
            if (_ui != null) _ui.Post(show, null); else show(null);
        }

        static string Plain(string s)
        {
            return (s ?? "").Replace(",", "，").Replace("\r", "").Replace("\n", "");
        }
    }
}
