using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ChanAlert.App
{
    /// <summary>各窗口共用的小工具：Esc 关窗、窗口不出屏、统一外观、按坐标造控件。</summary>
    public static class UiKit
    {
        /// <summary>按 Esc 关闭窗口。</summary>
        public static void EscClose(Form f)
        {
            f.KeyPreview = true;
            f.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Escape) return;
                e.Handled = true;
                e.SuppressKeyPress = true;
                f.Close();
            };
        }

        /// <summary>窗口显示出来后收进当前屏幕的工作区（太大先缩，再挪回屏内）。</summary>
        public static void ClampToScreen(Form f)
        {
            f.Shown += delegate
            {
                try
                {
                    if (f.WindowState != FormWindowState.Normal) return;
                    Rectangle wa = Screen.FromControl(f).WorkingArea;
                    int w = Math.Min(f.Width, wa.Width), h = Math.Min(f.Height, wa.Height);
                    if (w != f.Width || h != f.Height) f.Size = new Size(w, h);
                    int x = Math.Max(wa.Left, Math.Min(f.Left, wa.Right - f.Width));
                    int y = Math.Max(wa.Top, Math.Min(f.Top, wa.Bottom - f.Height));
                    if (x != f.Left || y != f.Top) f.Location = new Point(x, y);
                }
                catch (Exception ex) { Core.ErrLog.Note("UiKit.ClampToScreen", ex); }
            };
        }

        /// <summary>对话框统一外观：标题、客户区大小、居中于父窗、雅黑 9 号字、白底、程序图标。</summary>
        public static void SetupForm(Form f, string title, int w, int h)
        {
            f.Text = title;
            f.Font = new Font("Microsoft YaHei UI", 9f);
            f.BackColor = Color.White;
            f.StartPosition = FormStartPosition.CenterParent;
            f.ClientSize = new Size(w, h);
            try { f.Icon = AppIcon.Create(); } catch { }
        }

        public static Label Label(string text, int x, int y, int w)
        {
            return new Label { Text = text, Left = x, Top = y, Width = w, Height = 20, AutoSize = false };
        }

        public static Button Button(string text, int x, int y, int w, int h)
        {
            return new Button { Text = text, Left = x, Top = y, Width = w, Height = h };
        }
    }

    /// <summary>程序图标：优先取 exe 自带图标，取不到就画一个（蓝底白字"缠"）。每次返回新的 Icon。</summary>
    public static class AppIcon
    {
        static byte[] _drawn;
        static readonly object _lk = new object();

        public static Icon Create()
        {
            try
            {
                Icon exe = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (exe != null) return exe;
            }
            catch { }
            lock (_lk) { if (_drawn == null) _drawn = Draw(); }
            return new Icon(new MemoryStream(_drawn));
        }

        /// <summary>画 32×32 图标并按 .ico 格式（32 位 BMP 条目）写成字节。</summary>
        static byte[] Draw()
        {
            const int n = 32;
            using (var bmp = new Bitmap(n, n, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                using (var back = new SolidBrush(Color.FromArgb(0, 88, 168)))
                using (var font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    g.FillRectangle(back, 1, 1, n - 2, n - 2);
                    g.DrawString("缠", font, Brushes.White, new RectangleF(0, 0, n, n), fmt);
                }
                var ms = new MemoryStream();
                var bw = new BinaryWriter(ms);
                int xorSize = n * n * 4, andSize = n * 4;   // AND 掩码每行 4 字节（32 位对齐）
                // ICONDIR + ICONDIRENTRY
                bw.Write((short)0); bw.Write((short)1); bw.Write((short)1);
                bw.Write((byte)n); bw.Write((byte)n); bw.Write((byte)0); bw.Write((byte)0);
                bw.Write((short)1); bw.Write((short)32);
                bw.Write(40 + xorSize + andSize); bw.Write(6 + 16);
                // BITMAPINFOHEADER（高度写两倍：XOR + AND）
                bw.Write(40); bw.Write(n); bw.Write(n * 2); bw.Write((short)1); bw.Write((short)32);
                bw.Write(0); bw.Write(xorSize + andSize); bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0);
                for (int y = n - 1; y >= 0; y--)
                    for (int x = 0; x < n; x++)
                    {
                        Color c = bmp.GetPixel(x, y);
                        bw.Write(c.B); bw.Write(c.G); bw.Write(c.R); bw.Write(c.A);
                    }
                bw.Write(new byte[andSize]);   // 透明度走 alpha 通道，掩码全 0
                bw.Flush();
                return ms.ToArray();
            }
        }
    }
}
