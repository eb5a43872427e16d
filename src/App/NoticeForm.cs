using System.Drawing;
using System.Windows.Forms;

namespace ChanAlert.App
{
    /// <summary>公告窗口：标题、更新时间、正文（可滚动）和一个【知道了】按钮。</summary>
    public class NoticeForm : Form
    {
        public NoticeForm(NoticeInfo n)
        {
            UiKit.EscClose(this);
            UiKit.SetupForm(this, "天枢量化 - 公告", 520, 360);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false;

            var title = new Label
            {
                Text = string.IsNullOrEmpty(n.Title) ? "公告" : n.Title.Trim(),
                Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 88, 168),
                AutoEllipsis = true
            };
            title.SetBounds(20, 14, 480, 26);
            Controls.Add(title);

            var upd = new Label { Text = string.IsNullOrEmpty(n.Updated) ? "" : "更新时间：" + n.Updated, ForeColor = Color.Gray };
            upd.SetBounds(20, 42, 480, 18);
            Controls.Add(upd);

            // 多行 TextBox 只认 \r\n 换行
            var body = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(250, 250, 252),
                Text = (n.Body ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n")
            };
            body.SetBounds(20, 66, 480, 236);
            Controls.Add(body);

            var ok = UiKit.Button("知道了", 412, 316, 88, 28);
            ok.DialogResult = DialogResult.OK;
            Controls.Add(ok);
            AcceptButton = ok;
            Shown += delegate { ok.Focus(); body.SelectionLength = 0; };
        }
    }
}
