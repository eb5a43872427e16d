/*
 * Edits the push-notification settings held in a shared AppConfig, and shows a QR-code window for
 * binding a channel. The channel drop-down drives the form: SyncChannel reads the selected
 * Push.ChannelInfo through Cur() and uses it to enable or disable the token and webhook boxes and
 * the bind and QR buttons. LoadFromConfig fills the controls once, when the form is built, and
 * RefreshWillPush writes out which periods, signal kinds and watchlist items would actually reach
 * a phone. Save and DoTest both send a message through Push.Send using a throwaway AppConfig, and
 * only Save writes back to the shared config and persists it. QrForm downloads the channel's QR
 * image when the channel gives an image address, and otherwise renders a QR code locally from the
 * bind URL.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using ChanAlert.Core;

namespace ChanAlert.App
{
    /// <summary>
    /// 推送设置窗口。
    /// 一个下拉选渠道 + 通用的"令牌 + 接收地址"两个字段，渠道说明文字随下拉变化。
    /// </summary>
    public class PushForm : Form
    {
        /// <summary>
        /// The caller's config object is written only in Save, so closing with Cancel or Esc leaves
        /// it unchanged.
        /// </summary>
        readonly AppConfig _cfg;

        ComboBox _cb;
        TextBox _txtToken;
        TextBox _txtHook;
        Label _lblToken, _lblHook, _lblHelp;
        NumericUpDown _numMerge;
        CheckBox _cbOnlyBuy;
        TextBox _txtLog;
        Button _btnBind, _btnQr;
        Label _lblWillPush;

        public PushForm(AppConfig cfg)
        {
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            _cfg = cfg;
            UiKit.SetupForm(this, "推送设置", 620, 592);

            Controls.Add(UiKit.Label("推送渠道：", 16, 16, 80));
            _cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 100, Top = 14, Width = 300 };
            // Items are added in Push.Channels() order, so SelectedIndex doubles as an index into
            // that list. Cur and LoadFromConfig both rely on this positional match.
            foreach (var ch in Push.Channels()) _cb.Items.Add(ch.Name);
            _cb.SelectedIndexChanged += delegate { SyncChannel(); };
            Controls.Add(_cb);

            _btnBind = UiKit.Button("打开绑定页面", 412, 13, 110, 26);
            _btnBind.Click += delegate
            {
                var ci = Cur();
                // SyncChannel already disables this button when BindUrl is empty; this check still
                // guards the click handler.
                if (string.IsNullOrEmpty(ci.BindUrl)) { Info("这个渠道没有绑定页面。"); return; }
                // An exception from starting the process, such as no browser being available, is
                // shown in a dialog rather than thrown.
                try { System.Diagnostics.Process.Start(ci.BindUrl); }
                catch (Exception ex) { Info("打不开浏览器：" + ex.Message); }
            };
            Controls.Add(_btnBind);

            _btnQr = UiKit.Button("显示二维码", 528, 13, 78, 26);
            _btnQr.Click += delegate
            {
                var ci = Cur();
                // The button is enabled only when BindUrl is set (see SyncChannel), but the
                // handler also accepts a channel that has only QrImageUrl. In that case QrForm
                // shows the downloaded image.
                if (string.IsNullOrEmpty(ci.BindUrl) && string.IsNullOrEmpty(ci.QrImageUrl))
                { Info("这个渠道没有二维码。"); return; }
                // The using block disposes the QR dialog once its modal loop returns.
                using (var f = new QrForm(ci)) f.ShowDialog(this);
            };
            Controls.Add(_btnQr);

            _lblHelp = new Label { Left = 16, Top = 48, Width = 590, Height = 78,
                ForeColor = Color.FromArgb(90, 90, 95) };
            Controls.Add(_lblHelp);

            _lblToken = UiKit.Label("", 16, 136, 110);
            Controls.Add(_lblToken);
            _txtToken = new TextBox { Left = 128, Top = 133, Width = 478 };
            Controls.Add(_txtToken);

            _lblHook = UiKit.Label("Webhook：", 16, 168, 110);
            Controls.Add(_lblHook);
            _txtHook = new TextBox { Left = 128, Top = 165, Width = 478 };
            Controls.Add(_txtHook);

            Controls.Add(UiKit.Label("合并推送：", 16, 202, 110));
            // Assigning a Value outside 5..3600 throws, which is why LoadFromConfig replaces small
            // saved values.
            _numMerge = new NumericUpDown { Left = 128, Top = 199, Width = 60, Minimum = 5, Maximum = 3600 };
            Controls.Add(_numMerge);
            var lblMergeTip = UiKit.Label("秒内的多条信号合并成一条发出去（避免刷屏 + 撞频率限制）", 196, 202, 400);
            lblMergeTip.ForeColor = Color.Gray;
            Controls.Add(lblMergeTip);

            _cbOnlyBuy = new CheckBox { Text = "只推送买点，不推卖点", Left = 128, Top = 228, Width = 220 };
            Controls.Add(_cbOnlyBuy);

            // 实际会推什么——把"哪些周期 × 哪些信号 → 会不会推手机"摊开说清楚。
            _lblWillPush = new Label
            {
                Left = 16, Top = 250, Width = 590, Height = 78,
                ForeColor = Color.FromArgb(40, 90, 40)
            };
            Controls.Add(_lblWillPush);

            var btnTest = UiKit.Button("测试推送", 16, 338, 110, 28);
            btnTest.Click += delegate { DoTest(); };
            Controls.Add(btnTest);

            Controls.Add(UiKit.Label("推送记录：", 16, 378, 100));
            _txtLog = new TextBox
            {
                Left = 16, Top = 398, Width = 590, Height = 84,
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = Color.FromArgb(250, 250, 252)
            };
            Controls.Add(_txtLog);

            var btnSave = UiKit.Button("保存", 424, 516, 88, 28);
            btnSave.Click += delegate { Save(); };
            Controls.Add(btnSave);

            var btnCl = UiKit.Button("取消", 518, 516, 88, 28);
            btnCl.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnCl);

            // This runs last because it writes into every control created above.
            LoadFromConfig();
        }

        /// <summary>
        /// Falls back to the first channel when nothing is selected or the index is out of range,
        /// e.g. SelectedIndex -1 gives chs[0]. It assumes Push.Channels() is never empty.
        /// </summary>
        Push.ChannelInfo Cur()
        {
            int i = _cb.SelectedIndex;
            var chs = Push.Channels();
            if (i < 0 || i >= chs.Count) i = 0;
            return chs[i];
        }

        void LoadFromConfig()
        {
            var chs = Push.Channels();
            int idx = 0;
            // A saved key that matches no channel, including an empty one, leaves idx at 0.
            for (int i = 0; i < chs.Count; i++) if (chs[i].Key == _cfg.PushChannel) { idx = i; break; }
            _cb.SelectedIndex = idx;
            _txtToken.Text = _cfg.PushToken;
            _txtHook.Text = _cfg.PushWebhook;
            // Saved values below 5, such as 0 in a fresh config, show as 60 so that they stay
            // within the control's Minimum.
            _numMerge.Value = _cfg.PushMergeSec < 5 ? 60 : _cfg.PushMergeSec;
            _cbOnlyBuy.Checked = _cfg.PushOnlyBuy;
            SyncChannel();
            // This is the only call, so the summary reflects the config as it stood when the
            // dialog opened. Changing the channel or the checkbox does not redraw it.
            RefreshWillPush();
        }

        /// <summary>
        /// 把"哪些周期 × 哪些信号 × 哪些自选股会推手机"写成说明文字。
        /// 周期或信号一个都没勾、或者没有一只票开了「推手机」，就用警示色显示。
        /// </summary>
        void RefreshWillPush()
        {
            // Any exception is logged through ErrLog and swallowed, and the label keeps its
            // previous text, which is empty the first time.
            try
            {
                var periodsAll = new[] { Data.Period.M1, Data.Period.M5, Data.Period.M15, Data.Period.M30,
                                         Data.Period.M60, Data.Period.Day, Data.Period.Week };
                var periodOn = new System.Text.StringBuilder();
                var periodOff = new System.Text.StringBuilder();
                // Sorts the seven periods into two " / "-joined lists by IsPeriodShown, e.g. if
                // only M5 and Day are shown, periodOn reads "Name(M5) / Name(Day)" and periodOff
                // holds the other five.
                foreach (var p in periodsAll)
                {
                    bool on = _cfg.IsPeriodShown(p);
                    var sb = on ? periodOn : periodOff;
                    if (sb.Length > 0) sb.Append(" / ");
                    sb.Append(Data.Periods.Name(p));
                }
                var kinds = new[] { SignalKind.Buy1, SignalKind.Buy2, SignalKind.Buy3,
                                    SignalKind.Sell1, SignalKind.Sell2, SignalKind.Sell3,
                                    SignalKind.BottomDiv, SignalKind.TopDiv };
                var kindOn = new System.Text.StringBuilder();
                // Only enabled kinds are listed, joined with "、". Disabled kinds are not listed
                // anywhere.
                for (int i = 0; i < kinds.Length; i++)
                    if (_cfg.IsSignalShown(kinds[i]))
                    { if (kindOn.Length > 0) kindOn.Append("、"); kindOn.Append(Signal.KindName(kinds[i])); }

                // blocked selects the warning colour. It is set here when no period or no kind is
                // enabled, and again below when no watchlist item has PushPhone.
                bool blocked = (periodOn.Length == 0) || (kindOn.Length == 0);
                // With no period enabled, the kind list is left out entirely. With periods but no
                // kinds, the periods are printed followed by the no-signal warning.
                string willLine = periodOn.Length == 0
                    ? "⚠ 一个周期都没勾 → 什么都不会推手机（先去主界面筛选条把周期勾上）"
                    : "保存后会推送：" + periodOn + " 的 " + (kindOn.Length == 0 ? "（一个信号类型都没勾 → 同样不会推）" : kindOn.ToString());
                // This line appears only when some periods are unchecked. The leading CRLF puts it
                // on its own line.
                string offLine = periodOff.Length == 0 ? ""
                    : "\r\n⚠ " + periodOff + " 没有勾选 → 它们的信号不会推手机（只在软件里显示 + 记进 signals.csv）";

                // 自选股行 —— 说明有几只票开了「推手机」。
                int pushOnCount = 0;
                foreach (var it in _cfg.Items) if (it.PushPhone) pushOnCount++;
                // An empty watchlist also gives a count of 0, so it is blocked as well.
                if (pushOnCount == 0) blocked = true;   // 没票可推 = 一条都不会发
                string watchLine;
                // Four cases: empty list, none enabled, all enabled, or partly enabled. For
                // example, 10 items with 3 enabled gives "3 只推手机，其余 7 只不推".
                if (_cfg.Items.Count == 0)
                    watchLine = "\r\n⚠ 自选股是空的 → 没有票会推";
                else if (pushOnCount == 0)
                    watchLine = "\r\n⚠ 自选股 " + _cfg.Items.Count + " 只【一只都没开】手机推送 → 一条都不会推（在表格「推手机」列点一下就能开）";
                else if (pushOnCount == _cfg.Items.Count)
                    watchLine = "\r\n自选股 " + _cfg.Items.Count + " 只现在是【全部】推手机；只想收几只，就在表格「推手机」列把其余的点掉";
                else
                    watchLine = "\r\n自选股 " + _cfg.Items.Count + " 只里有 " + pushOnCount + " 只推手机，其余 " + (_cfg.Items.Count - pushOnCount) + " 只不推";

                _lblWillPush.Text = willLine + offLine + watchLine +
                    "\r\n（周期/信号在主界面筛选条上改；票的开关在表格「推手机」列，右键还能批量全开/全关）";
                _lblWillPush.ForeColor = blocked ? Color.FromArgb(185, 60, 0) : Color.FromArgb(40, 90, 40);
            }
            catch (Exception ex) { ErrLog.Note("PushForm.RefreshWillPush", ex); }
        }

        /// <summary>
        /// Only enables or disables the boxes and never clears them, so text typed for one channel
        /// stays after switching. Save and DoTest read the boxes whether or not they are enabled.
        /// </summary>
        void SyncChannel()
        {
            var ci = Cur();
            _lblHelp.Text = ci.Help;
            // Uses the generic "令牌：" label when the channel gives no TokenLabel.
            _lblToken.Text = string.IsNullOrEmpty(ci.TokenLabel) ? "令牌：" : ci.TokenLabel + "：";
            _txtToken.Enabled = ci.NeedToken;
            _txtHook.Enabled = ci.NeedWebhook;
            _btnBind.Enabled = !string.IsNullOrEmpty(ci.BindUrl);
            _btnQr.Enabled = _btnBind.Enabled;
            Log("当前渠道: " + ci.Name);
        }

        /// <summary>
        /// The "off" channel skips the required-field checks and the live check, and is saved
        /// directly.
        /// </summary>
        void Save()
        {
            var ci = Cur();
            if (ci.Key != "off")
            {
                // Only the fields this channel needs are required. Text that is only whitespace
                // counts as empty.
                if (ci.NeedToken && _txtToken.Text.Trim().Length == 0)
                { Info("请先填 " + ci.TokenLabel + "。"); return; }
                if (ci.NeedWebhook && _txtHook.Text.Trim().Length == 0)
                { Info("请先填 Webhook 地址。"); return; }

                // 保存前当场校验：校验不过先问一句，免得"保存成功了"但将来信号根本推不出去。
                var test = new AppConfig
                {
                    PushChannel = ci.Key,
                    PushToken = _txtToken.Text.Trim(),
                    PushWebhook = _txtHook.Text.Trim(),
                    PushMergeSec = 60
                };
                // The temporary config holds only the channel fields, with merging fixed at 60, so
                // the live check never touches _cfg. Both a false return and a thrown exception
                // end up as text in verr.
                string verr = "";
                bool vok = false;
                // Push.Send runs synchronously on the UI thread, so the window does not respond
                // until it returns. The wait cursor is the only feedback.
                Cursor = Cursors.WaitCursor;
                Log("正在校验令牌 ...");
                try { vok = Push.Send(test, "天枢量化 推送设置已生效",
                            "这条是保存时的校验消息。\r\n收到它说明：令牌有效、渠道正常，信号来了就能推到这里。\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), out verr); }
                catch (Exception ex) { verr = ex.Message; }
                // The cursor is restored on every path because the catch above swallows the
                // exception.
                Cursor = Cursors.Default;

                if (!vok)
                {
                    Log("× 校验失败: " + verr);
                    var r = MessageBox.Show(this, "令牌校验没通过：\r\n\r\n" + verr +
                        "\r\n\r\n这样保存下去，信号是推不到手机的。常见原因：" +
                        "\r\n  · 令牌抄漏了几个字符" +
                        "\r\n  · 扫码后没在公众号里完成订阅（WxPusher 要进【我的 - 我的订阅】确认）" +
                        "\r\n  · 换了渠道但没换对应平台的令牌" +
                        "\r\n\r\n仍然要保存吗？",
                        "推送设置 · 校验没通过", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    // Any answer other than Yes returns with the config unchanged and the dialog
                    // still open.
                    if (r != DialogResult.Yes) return;
                    Log("! 用户选择强行保存（将来推不出去就是这个原因）");
                }
                else Log("√ 校验通过（手机上应该已经收到一条校验消息）");
            }

            _cfg.PushChannel = ci.Key;
            _cfg.PushToken = _txtToken.Text.Trim();
            _cfg.PushWebhook = _txtHook.Text.Trim();
            // The value is already limited to 5..3600 by the control, so the cast cannot overflow.
            _cfg.PushMergeSec = (int)_numMerge.Value;
            _cfg.PushOnlyBuy = _cbOnlyBuy.Checked;
            // Every push field is written before persisting, including for "off"; then OK closes
            // the dialog.
            _cfg.Save();
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Unlike Save, this does not check for required fields, so an empty token goes to
        /// Push.Send and its error text is shown. The test config is built before the "off" check
        /// and is not used on that path.
        /// </summary>
        void DoTest()
        {
            // 用当前下拉框里的渠道做测试，不存盘
            var ci = Cur();
            var test = new AppConfig { PushChannel = ci.Key, PushToken = _txtToken.Text.Trim(), PushWebhook = _txtHook.Text.Trim(), PushMergeSec = 60 };
            if (ci.Key == "off") { Info("先选一个推送渠道再测试。"); return; }
            Log("正在发送测试消息 ...");
            Cursor = Cursors.WaitCursor;
            string err = "";
            bool ok = false;
            try { ok = Push.Send(test, "天枢量化 测试推送", "如果你看到这条消息，说明推送配置成功。\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), out err); }
            catch (Exception ex) { err = ex.Message; }
            Cursor = Cursors.Default;
            if (ok) { Log("√ 发送成功 —— 去手机上看看收到没有（可能有几秒延迟）"); Info("发送成功！去手机上看看。\r\n\r\n如果没收到，检查手机通知权限。"); }
            else { Log("× 发送失败: " + err); Info("发送失败：\r\n\r\n" + err); }
        }

        void Log(string s)
        {
            // Each entry is prefixed with HH:mm:ss. AppendText also scrolls the box to the new
            // line.
            _txtLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + s + "\r\n");
        }

        void Info(string s)
        {
            // Modal and owned by this form, so it blocks input to the settings window until
            // dismissed.
            MessageBox.Show(this, s, "推送设置", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// 二维码窗口。
    /// 优先用渠道提供的二维码图片 URL 下载显示；没有图片地址时本地生成。
    /// 同时带一个链接备用。
    /// </summary>
    public class QrForm : Form
    {
        PictureBox _pic;
        Label _tip;
        /// <summary>
        /// The bind URL feeds the text box, the copy and open buttons, and local rendering. It can
        /// be empty when the channel has only QrImageUrl.
        /// </summary>
        string _url;
        string _qrImageUrl;

        public QrForm(Push.ChannelInfo ci)
        {
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            _url = ci.BindUrl;
            _qrImageUrl = ci.QrImageUrl;
            Text = "扫码绑定 · " + ci.Name;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            ClientSize = new Size(480, 600);

            _pic = new PictureBox
            {
                Left = 40, Top = 16, Width = 400, Height = 400,
                SizeMode = PictureBoxSizeMode.CenterImage,
                BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(_pic);

            _tip = new Label
            {
                Text = string.IsNullOrEmpty(ci.QrHint) ? "用手机扫码" : ci.QrHint,
                Left = 24, Top = 424, Width = 432, Height = 46,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(40, 40, 45)
            };
            Controls.Add(_tip);

            var sub = new Label
            {
                Text = "（微信扫一扫 / 手机浏览器扫码都行）",
                Left = 24, Top = 472, Width = 432, Height = 34,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Gray
            };
            Controls.Add(sub);

            var txt = new TextBox { Left = 24, Top = 512, Width = 344, ReadOnly = true, Text = _url };
            Controls.Add(txt);
            var btnC = new Button { Text = "复制链接", Left = 374, Top = 511, Width = 82, Height = 24 };
            btnC.Click += delegate
            {
                // Clipboard.SetText rejects null or empty text, and any such exception is silently
                // ignored.
                try { Clipboard.SetText(_url); MessageBox.Show(this, "链接已复制。"); } catch { }
            };
            Controls.Add(btnC);

            var btnO = new Button { Text = "在浏览器里打开", Left = 24, Top = 546, Width = 130, Height = 26 };
            btnO.Click += delegate
            {
                try { System.Diagnostics.Process.Start(_url); }
                catch (Exception ex) { MessageBox.Show(this, "打不开浏览器：" + ex.Message); }
            };
            Controls.Add(btnO);

            var sub2 = new Label
            {
                Text = "（二维码加载不出来时用这个）",
                Left = 164, Top = 550, Width = 292, Height = 20,
                ForeColor = Color.Gray
            };
            Controls.Add(sub2);

            // Loading is deferred to Shown so the window is on screen before the blocking download
            // begins.
            Shown += delegate { LoadQr(); };
        }

        /// <summary>
        /// When QrImageUrl is set, a failed download shows the error and returns without falling
        /// back to local rendering. Local rendering runs only when there is no image address.
        /// </summary>
        void LoadQr()
        {
            if (!string.IsNullOrEmpty(_qrImageUrl))
            {
                _tip.Text = "正在获取官方二维码 ...";
                // DoEvents lets the label repaint before the synchronous DownloadData blocks the
                // UI thread.
                Application.DoEvents();
                try
                {
                    // This assignment replaces the process-wide protocol setting, so it affects
                    // all later connections in the app, not just this download.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    using (var wc = new WebClient())
                    {
                        wc.Headers.Add("User-Agent", "Mozilla/5.0");
                        byte[] data = wc.DownloadData(_qrImageUrl);
                        using (var ms = new MemoryStream(data))
                        using (var img = new Bitmap(ms))
                        {
                            // Copies into a fresh Bitmap because a Bitmap made from a stream needs
                            // that stream kept open. The copy lets the using blocks dispose both
                            // ms and img.
                            _pic.Image = new Bitmap(img);
                            _tip.Text = "扫描成功后在页面上按提示获取令牌，粘回软件即可";
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _tip.Text = "官方二维码下载失败：" + ex.Message + "\r\n请点下面【在浏览器里打开】";
                    return;
                }
            }

            // 没有图片地址：离线生成
            try
            {
                // Any exception from Render leaves the picture box empty and puts the message in
                // the tip label.
                _pic.Image = Core.QrCode.Render(_url, 'M', 9, 4);
                _tip.Text = "用手机扫码打开绑定页面";
            }
            catch (Exception ex) { _tip.Text = "二维码生成失败：" + ex.Message; }
        }
    }
}
