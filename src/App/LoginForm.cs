/*
 * A login dialog that gates entry to the app behind a card number. The constructor may show a
 * notice panel at the top, and then pushes every later control down by that panel's height. It
 * fills in any remembered card and any earlier failure reason. Clicking the confirm button runs
 * DoLogin, which calls NetAuth.Verify synchronously on the UI thread. On success it saves the card
 * and its expiry, exposes the card through Card, and closes with DialogResult.OK. The quit button
 * closes with Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ChanAlert.App
{
    /// <summary>
    /// 启动门：输卡号、点一下、进 UI。Verifying 走 NetAuth。卡号与到期时间验证通过后记在本机。
    /// </summary>
    public class LoginForm : Form
    {
        /// <summary>
        /// Shown on the contact button and in both hint texts, and copied to the clipboard on
        /// click.
        /// </summary>
        private const string AuthorQQ = "10000001";

        readonly TextBox _txtCard;
        readonly Label _lblStatus;
        readonly Button _btnOk;

        static readonly Color Ink     = Color.FromArgb(28, 28, 30);
        static readonly Color Sub     = Color.FromArgb(110, 110, 118);
        static readonly Color Accent  = Color.FromArgb(0, 122, 204);

        public string Card { get { return _card; } }
        /// <summary>
        /// Stays empty until a verification succeeds, so after a cancel the caller reads an empty
        /// Card.
        /// </summary>
        string _card = "";

        public LoginForm(string remembered, string failReason)
        {
            NoticeInfo notice = null;
            // Any exception while loading the notice is swallowed, and the form then opens without
            // the notice panel.
            try { notice = Notice.EnsureLoaded(1500); } catch { }
            bool hasNotice = notice != null && notice.HasText;
            // 152 covers the notice text box's top (38), its height (106) and an 8-pixel gap.
            // Every control below adds extraH to its Y position.
            int extraH = hasNotice ? 152 : 0;              // 公告区高度（公告太多在公告区内滚动，不撑爆窗口）

            Text = "天枢量化 - 卡号登录";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = Color.White;
            // The client height is 376 without a notice and 376 + 152 = 528 with one.
            ClientSize = new Size(520, 376 + extraH);
            Font = F(9.5f);
            try { this.Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch { }

            // Gives x = 28 and w = 520 - 56 = 464, so controls are inset 28 pixels on both sides.
            int x = 28, w = ClientSize.Width - x * 2;

            // ---- 公告（有就显示在最上面）----
            if (hasNotice)
            {
                var hdrN = new Label { Text = "公告", Font = F(11f, FontStyle.Bold), ForeColor = Accent };
                hdrN.SetBounds(x, 14, w, 22);
                Controls.Add(hdrN);

                var txt = new TextBox();
                txt.Multiline = true; txt.ReadOnly = true; txt.ScrollBars = ScrollBars.Vertical;
                txt.BorderStyle = BorderStyle.FixedSingle;
                txt.BackColor = Color.FromArgb(250, 250, 252);
                txt.Font = F(9.5f);
                string head = (notice.Title ?? "").Trim();
                // Line endings are normalised in two steps: \r\n becomes \n, then every \n becomes
                // \r\n. Replacing \n directly would turn an existing \r\n into \r\r\n.
                txt.Text = (head.Length > 0 ? head + "\r\n\r\n" : "") +
                           (notice.Body ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
                txt.SetBounds(x, 38, w, 106);
                Controls.Add(txt);

                // The notice is marked seen as soon as it has been put on screen, and any failure
                // to record that is ignored.
                try { Notice.MarkSeen(notice.Id); } catch { }
            }

            var hdr = new Label { Text = "天枢量化 · 卡号登录", Font = F(15f, FontStyle.Bold), ForeColor = Ink };
            hdr.SetBounds(x, 20 + extraH, w, 30);
            Controls.Add(hdr);

            var sub = new Label { Text = "第一次用要输卡号，验证过之后就不用再输了。", ForeColor = Sub };
            sub.SetBounds(x, 54 + extraH, w, 22);
            Controls.Add(sub);

            var lblCard = new Label { Text = "卡号", Font = F(9.5f, FontStyle.Bold) };
            lblCard.SetBounds(x, 90 + extraH, w, 20);
            Controls.Add(lblCard);

            _txtCard = new TextBox
            {
                Text = remembered ?? "",
                Font = new Font("Consolas", 12f, FontStyle.Bold), BorderStyle = BorderStyle.FixedSingle
            };
            _txtCard.SetBounds(x, 112 + extraH, w, 32);
            // Letters typed into the box appear in upper case.
            _txtCard.CharacterCasing = CharacterCasing.Upper;   // 界面上显示大写
            Controls.Add(_txtCard);

            _btnOk = new Button
            {
                Text = "验证并进入", Font = F(11f, FontStyle.Bold),
                BackColor = Accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat
            };
            _btnOk.FlatAppearance.BorderSize = 0;
            _btnOk.SetBounds(x, 160 + extraH, 200, 42);
            _btnOk.Click += (s, e) => DoLogin();
            Controls.Add(_btnOk);

            var btnQuit = new Button { Text = "退出" };
            btnQuit.SetBounds(x + 216, 160 + extraH, 110, 42);
            btnQuit.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnQuit);

            _lblStatus = new Label { ForeColor = Color.FromArgb(180, 40, 40) };
            _lblStatus.SetBounds(x, 214 + extraH, w, 60);
            // Each \n in the reason becomes a space, so the text runs on one line in the status
            // label.
            if (!string.IsNullOrEmpty(failReason)) _lblStatus.Text = failReason.Replace("\n", " ");
            Controls.Add(_lblStatus);

            var contactHint = new Label
            {
                Name = "AuthorQQHint",
                Text = "点击复制QQ号，再打开QQ搜索并添加作者。",
                ForeColor = Sub
            };
            // The hint sits below the contact button (button at 282 + extraH, 38 high).
            contactHint.SetBounds(x, 328 + extraH, w, 28);

            var btnAuthorQQ = new Button
            {
                Name = "AuthorQQButton",
                Text = "添加作者QQ：" + AuthorQQ,
                Font = F(11f, FontStyle.Bold),
                ForeColor = Accent,
                BackColor = Color.FromArgb(237, 246, 255),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            btnAuthorQQ.FlatAppearance.BorderColor = Color.FromArgb(173, 210, 240);
            btnAuthorQQ.SetBounds(x, 282 + extraH, w, 38);
            // Only ExternalException, which is what clipboard access failures raise, is caught
            // here. The hint then shows the number for manual search instead.
            btnAuthorQQ.Click += (s, e) =>
            {
                try
                {
                    Clipboard.SetText(AuthorQQ);
                    contactHint.ForeColor = Color.FromArgb(0, 130, 60);
                    contactHint.Text = "QQ号已复制：" + AuthorQQ + "，打开QQ搜索添加即可。";
                }
                catch (System.Runtime.InteropServices.ExternalException)
                {
                    contactHint.ForeColor = Color.FromArgb(180, 40, 40);
                    contactHint.Text = "复制暂时失败，请在QQ中搜索 " + AuthorQQ + " 添加作者。";
                }
            };
            Controls.Add(btnAuthorQQ);
            Controls.Add(contactHint);

            // Pressing Enter triggers the confirm button, and focus starts in the card box.
            AcceptButton = _btnOk;
            ActiveControl = _txtCard;
        }

        /// <summary>
        /// Trims the input and refuses an empty card. Otherwise it verifies through NetAuth and
        /// either stores the card and closes with OK, or shows the server's message in red.
        /// </summary>
        void DoLogin()
        {
            string card = (_txtCard.Text ?? "").Trim();
            if (card.Length == 0) { Say("先把卡号粘进来。", false); _txtCard.Focus(); return; }

            _btnOk.Enabled = false; _btnOk.Text = "验证中…";
            _lblStatus.ForeColor = Sub; _lblStatus.Text = "正在连接服务器…";
            // Lets the disabled button and the "connecting" text repaint before Verify blocks the
            // UI thread.
            System.Windows.Forms.Application.DoEvents();

            var r = NetAuth.Verify(card);

            _btnOk.Enabled = true; _btnOk.Text = "验证并进入";
            if (r.Ok)
            {
                _card = card;
                // Saves the trimmed card together with the expiry returned by Verify.
                NetAuth.Remember(card, r.ExpireTime);
                _lblStatus.ForeColor = Color.FromArgb(0, 130, 60);
                // The expiry line is added only when Verify returned a non-empty ExpireTime.
                string tip = string.IsNullOrEmpty(r.ExpireTime) ? "" : "\n到期时间：" + r.ExpireTime;
                _lblStatus.Text = "验证通过" + tip;
                DialogResult = DialogResult.OK; Close();
            }
            else Say(r.Message, true);
        }

        static Font F(float size) { return F(size, FontStyle.Regular); }
        /// <summary>
        /// Tries the three family names in order. A Font whose family is missing comes back with a
        /// substitute family, so its Name check fails and the loop moves on. If none matches, it
        /// falls back to the generic sans-serif family.
        /// </summary>
        static Font F(float size, FontStyle style)
        {
            string[] names = { "Microsoft YaHei UI", "Microsoft YaHei", "SimSun" };
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    Font f = new Font(names[i], size, style);
                    if (string.Equals(f.Name, names[i], StringComparison.OrdinalIgnoreCase))
                        return f;
                }
                catch { }
            }
            return new Font(FontFamily.GenericSansSerif, size, style);
        }

        void Say(string msg, bool bad)
        {
            // Shows failures in red and neutral messages in near-black. Carriage returns are
            // removed, so only \n line breaks remain in the label.
            _lblStatus.ForeColor = bad ? Color.FromArgb(180, 40, 40) : Color.FromArgb(40, 40, 44);
            _lblStatus.Text = (msg ?? "").Replace("\r", "");
        }
    }
}
