/*
 * Builds the fixed-layout phone-access window: a QR code for the phone site, buttons to copy or
 * open its address, pair with desktop sync and sync now, and a status footer. Pairing and
 * unbinding run on background threads and post their results back to the UI thread with
 * BeginInvoke. Sync progress arrives through the StatusChanged delegate on the shared MobileSync,
 * which the constructor sets to OnSyncStatus and the close handler clears. The footer status label
 * is the one shared output, written by clicks, callbacks and thread results alike.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;

namespace ChanAlert.App
{
    public sealed class MobileForm : Form
    {
        /// <summary>
        /// The form sets the StatusChanged field on this object instead of adding to an event, so
        /// it replaces any callback already stored there.
        /// </summary>
        private readonly MobileSync _sync;
        private PictureBox _qr;
        private Label _code;
        private Label _expires;
        private Label _status;
        private Label _deviceRule;
        private Button _generate;
        private Button _copy;
        private Button _open;
        private Button _unbind;
        private Button _syncNow;
        private System.Windows.Forms.Timer _countdown;
        /// <summary>
        /// Left at MinValue, the countdown works out a negative number of seconds and shows the
        /// expired text on its first tick.
        /// </summary>
        private DateTime _expiresAt = DateTime.MinValue;
        /// <summary>
        /// Stays empty until BuildUI sets it. While it is empty, the copy button does nothing.
        /// </summary>
        private string _bindUrl = "";

        public MobileForm(MobileSync sync)
        {
            _sync = sync;
            UiKit.SetupForm(this, "手机端", 650, 510);
            MinimumSize = new Size(650, 510);
            // BuildUI must run before the next lines, because it creates _status and the other
            // controls they use.
            BuildUI();
            _sync.StatusChanged = OnSyncStatus;
            _status.Text = _sync.LastStatus;
            // Clears the callback so MobileSync stops calling into a closed form. It then frees
            // the timer and the QR bitmap, taking the image out of the PictureBox first so it
            // never paints a disposed bitmap.
            FormClosed += delegate
            {
                _sync.StatusChanged = null;
                if (_countdown != null) { _countdown.Stop(); _countdown.Dispose(); }
                if (_qr.Image != null) { Image old = _qr.Image; _qr.Image = null; old.Dispose(); }
            };
        }

        private void BuildUI()
        {
            Panel header = new Panel();
            header.Dock = DockStyle.Top;
            header.Height = 82;
            header.BackColor = Color.FromArgb(246, 248, 251);

            Label title = new Label();
            title.Text = "手机版独立登录";
            title.Font = new Font(Font, FontStyle.Bold);
            title.Left = 22;
            title.Top = 16;
            title.Width = 310;
            title.Height = 26;
            Label subtitle = new Label();
            subtitle.Text = "手机直接输入卡号；大盘、板块和云端选股不需要打开电脑。";
            subtitle.Left = 22;
            subtitle.Top = 46;
            subtitle.Width = 570;
            subtitle.Height = 22;
            subtitle.ForeColor = Color.DimGray;
            header.Controls.Add(title);
            header.Controls.Add(subtitle);
            Controls.Add(header);

            _qr = new PictureBox();
            _qr.Left = 28;
            _qr.Top = 108;
            _qr.Width = 230;
            _qr.Height = 230;
            // Zoom scales the QR bitmap to fit the 230×230 box and keeps its square shape whatever
            // size Render returns.
            _qr.SizeMode = PictureBoxSizeMode.Zoom;
            _qr.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(_qr);

            Label bindTitle = new Label();
            bindTitle.Text = "手机登录方式";
            bindTitle.Left = 292;
            bindTitle.Top = 112;
            bindTitle.Width = 160;
            bindTitle.Height = 24;
            bindTitle.ForeColor = Color.DimGray;
            Controls.Add(bindTitle);

            _code = new Label();
            _code.Text = "卡号登录";
            _code.Left = 288;
            _code.Top = 138;
            _code.Width = 310;
            _code.Height = 58;
            _code.Font = new Font("Microsoft YaHei UI", 24F, FontStyle.Bold);
            _code.ForeColor = Color.FromArgb(26, 64, 112);
            Controls.Add(_code);

            _expires = new Label();
            _expires.Text = "扫码后直接输入完整卡号";
            _expires.Left = 292;
            _expires.Top = 200;
            _expires.Width = 310;
            _expires.Height = 24;
            _expires.ForeColor = Color.DimGray;
            Controls.Add(_expires);

            _generate = ButtonAt("连接电脑数据同步", 292, 236, 132);
            _generate.Click += delegate { Generate(); };
            _copy = ButtonAt("复制手机版网址", 434, 236, 118);
            _copy.Enabled = true;
            _copy.Click += delegate
            {
                // Runs on the UI thread, which the clipboard call needs. It copies only when an
                // address has been set.
                if (_bindUrl.Length > 0) { Clipboard.SetText(_bindUrl); _status.Text = "手机版网址已复制。"; }
            };
            _open = ButtonAt("打开手机版", 292, 274, 132);
            _open.Click += delegate { OpenUrl("https://m.mobile-quant.example"); };
            _syncNow = ButtonAt("立即同步", 434, 274, 118);
            // Starts enabled only if a desktop token already exists. ApplyPair enables it after a
            // successful pairing.
            _syncNow.Enabled = _sync.HasDesktopToken;
            _syncNow.Click += delegate { _sync.SyncNow(); _status.Text = "正在同步已有结果..."; };
            Controls.Add(_generate);
            Controls.Add(_copy);
            Controls.Add(_open);
            Controls.Add(_syncNow);

            _deviceRule = new Label();
            _deviceRule.Left = 292;
            _deviceRule.Top = 318;
            _deviceRule.Width = 310;
            _deviceRule.Height = 50;
            _deviceRule.Text = "选股功能由手机服务器独立运行。\r\n连接电脑同步只用于持仓、信号和收盘报告。";
            _deviceRule.ForeColor = Color.FromArgb(70, 76, 86);
            Controls.Add(_deviceRule);

            Panel footer = new Panel();
            footer.Dock = DockStyle.Bottom;
            footer.Height = 106;
            footer.BackColor = Color.FromArgb(246, 248, 251);

            _status = new Label();
            _status.Left = 22;
            _status.Top = 14;
            _status.Width = 470;
            _status.Height = 42;
            _status.Text = "检查手机同步状态...";
            _status.ForeColor = Color.FromArgb(45, 70, 100);
            footer.Controls.Add(_status);

            _unbind = new Button();
            _unbind.Visible = false;

            Label note = new Label();
            note.Left = 22;
            note.Top = 62;
            note.Width = 600;
            note.Height = 28;
            note.Text = "全功能版功能仍需输入专用密码；密码由手机版服务器独立校验，不保存明文。";
            note.ForeColor = Color.DimGray;
            footer.Controls.Add(note);
            Controls.Add(footer);

            _countdown = new System.Windows.Forms.Timer();
            _countdown.Interval = 1000;
            // Ticks once a second; the timer is not started here.
            _countdown.Tick += delegate { UpdateCountdown(); };

            _bindUrl = "https://m.mobile-quant.example";
            try
            {
                // If rendering throws, the box stays empty and the exception message goes to the
                // status line, so the window still opens.
                _qr.Image = QrCode.Render(_bindUrl, 'M', 7, 3);
            }
            catch (Exception ex)
            {
                _status.Text = "二维码生成失败，可点击打开手机版：" + ex.Message;
            }
            Ui.EnableTips(this);
        }

        private static Button ButtonAt(string text, int left, int top, int width)
        {
            return new Button() { Text = text, Left = left, Top = top, Width = width, Height = 30 };
        }

        private void Generate()
        {
            // Disabling the button blocks a second pairing attempt until ApplyPair turns it back
            // on.
            _generate.Enabled = false;
            _status.Text = "正在连接可选的电脑数据同步...";
            new Thread(delegate()
            {
                // CreatePair runs on this background thread so the window keeps responding while
                // it waits.
                MobileSync.PairResult result = _sync.CreatePair();
                // BeginInvoke throws if the form's handle is already gone, for example after
                // closing. The exception is swallowed and the result is dropped.
                try { BeginInvoke((Action)delegate { ApplyPair(result); }); }
                catch { }
            }) { IsBackground = true, Name = "MobilePair" }.Start();
        }

        private void ApplyPair(MobileSync.PairResult result)
        {
            _generate.Enabled = true;
            // A null result counts as a failure and shows a generic message. Otherwise the
            // result's own message is shown in red.
            if (result == null || !result.Ok)
            {
                _status.Text = result == null ? "连接电脑数据同步失败。" : result.Message;
                _status.ForeColor = Color.FromArgb(170, 55, 45);
                return;
            }
            _syncNow.Enabled = true;
            _status.ForeColor = Color.FromArgb(35, 105, 70);
            _status.Text = "电脑数据同步已连接；手机版选股仍由云端独立运行。";
            // After pairing succeeds, starts a sync at once instead of waiting for the user.
            _sync.SyncNow();
        }

        private void UpdateCountdown()
        {
            // Rounding up means a fraction of a second left still shows as one second. For
            // example, 125.4 s left becomes 126, shown as "2:06" (126/60 = 2, 126%60 = 6).
            int seconds = (int)Math.Ceiling((_expiresAt - DateTime.Now).TotalSeconds);
            // At zero or below, stops the timer so the expired text is written only once.
            if (seconds <= 0)
            {
                _countdown.Stop();
                _expires.Text = "绑定码已过期，请重新生成";
                _expires.ForeColor = Color.FromArgb(170, 55, 45);
                return;
            }
            _expires.ForeColor = Color.DimGray;
            _expires.Text = string.Format("{0}:{1:00} 后过期", seconds / 60, seconds % 60);
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it re-posts itself with the same
        /// arguments. The IsDisposed check skips late calls after closing, and the catch covers the
        /// handle being destroyed between the check and the call.
        /// </summary>
        private void OnSyncStatus(string text, bool ok)
        {
            try
            {
                if (IsDisposed) return;
                if (InvokeRequired) { BeginInvoke(new Action<string, bool>(OnSyncStatus), text, ok); return; }
                _status.Text = text;
                _status.ForeColor = ok ? Color.FromArgb(35, 105, 70) : Color.FromArgb(170, 55, 45);
            }
            catch { }
        }

        private void Unbind()
        {
            // Nothing happens unless the user confirms with OK.
            if (MessageBox.Show(this, "解除后，当前手机会立即退出，服务器上的这份个人快照也会删除。", "解除手机绑定", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            _unbind.Enabled = false; _status.Text = "正在解除绑定...";
            new Thread(delegate()
            {
                // A null or empty error string means success. Any other text is shown after the
                // failure prefix.
                string error = _sync.Unbind();
                try { BeginInvoke((Action)delegate { _unbind.Enabled = true; _status.Text = string.IsNullOrEmpty(error) ? "手机已解绑。" : "解绑失败：" + error; _status.ForeColor = string.IsNullOrEmpty(error) ? Color.FromArgb(35, 105, 70) : Color.FromArgb(170, 55, 45); }); }
                catch { }
            }) { IsBackground = true, Name = "MobileUnbind" }.Start();
        }

        private static void OpenUrl(string url)
        {
            // Tries the shell first. If that throws, it passes the address to explorer.exe, and a
            // failure there is ignored too.
            try { Process.Start(url); } catch { try { Process.Start("explorer.exe", url); } catch { } }
        }
    }
}
