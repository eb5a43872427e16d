using System;
using System.Windows.Forms;

namespace ChanAlert.App
{
    /// <summary>主窗：一个总的 TabControl，各功能页作为卡片挂在上面。</summary>
    public class MainForm : Form
    {
        readonly AppConfig _cfg;
        readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };

        public MainForm(AppConfig cfg)
        {
            _cfg = cfg;
            Text = AppInfo.WindowTitle;
            Width = 1280; Height = 800;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(_tabs);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            _cfg.Save();
        }
    }
}
