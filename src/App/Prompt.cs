using System.Drawing;
using System.Windows.Forms;

namespace ChanAlert.App
{
    /// <summary>自绘输入框。</summary>
    public static class Prompt
    {
        /// <summary>密码框：确定返回输入内容，取消/关闭返回 null。</summary>
        public static string ShowPassword(string text, string title, string hint)
        {
            using (Form f = new Form())
            {
                f.Text = title;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = false; f.MaximizeBox = false; f.ShowInTaskbar = false;
                f.Font = new Font("Microsoft YaHei UI", 9f);
                f.ClientSize = new Size(380, 172);
                Label lbl = new Label { Text = text, Left = 14, Top = 14, Width = 352, Height = 20 };
                TextBox tb = new TextBox { Left = 14, Top = 38, Width = 352, UseSystemPasswordChar = true };
                Label lh = new Label { Text = hint ?? "", Left = 14, Top = 70, Width = 352, Height = 54, ForeColor = Color.FromArgb(120, 120, 125) };
                Button ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Left = 202, Top = 132, Width = 78, Height = 28 };
                Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Left = 288, Top = 132, Width = 78, Height = 28 };
                f.Controls.AddRange(new Control[] { lbl, tb, lh, ok, cancel });
                f.AcceptButton = ok; f.CancelButton = cancel;
                return f.ShowDialog() == DialogResult.OK ? tb.Text : null;
            }
        }
    }
}
