/*
 * Provides static WinForms helpers. DoubleBuffer turns on double buffering for a ListView in two
 * ways: through the native extended style and through Control's protected SetStyle, reached by
 * reflection. The Set helpers write a subitem's text, colour or font only when the value differs,
 * passing colours through Theme first. EnableTips walks a control tree and turns on item tooltips
 * for list views, tool strips and nested drop-down items. DoubleBuffer and the tooltip helpers
 * swallow their own exceptions.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace ChanAlert.App
{
    public static class Ui
    {
        private const int LVM_FIRST = 0x1000;
        private const int LVM_SETEXTENDEDLISTVIEWSTYLE = LVM_FIRST + 54;   // 0x1036
        private const int LVS_EX_DOUBLEBUFFER = 0x00010000;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>ListView 双缓冲：WinForms 反射 SetStyle + Win32 扩展样式双保险。</summary>
        public static void DoubleBuffer(ListView lv)
        {
            if (lv == null) return;
            try
            {
                // wParam is the mask and lParam the value. Setting both to the flag turns double
                // buffering on and leaves other extended styles as they are. The style is sent
                // once the handle exists: reading Handle earlier would create the list's window
                // before it has a parent.
                Action send = () => SendMessage(lv.Handle, LVM_SETEXTENDEDLISTVIEWSTYLE,
                    (IntPtr)LVS_EX_DOUBLEBUFFER, (IntPtr)LVS_EX_DOUBLEBUFFER);
                if (lv.IsHandleCreated) send();
                else lv.HandleCreated += (s, e) => { try { send(); } catch { /* ignore */ } };
                // SetStyle is protected on Control, so it is invoked by reflection. If it cannot
                // be found, the resulting exception lands in the catch, and the native style set
                // up above still applies.
                typeof(Control).GetMethod("SetStyle",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(lv, new object[] { ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true });
            }
            catch { /* ignore */ }
        }

        // ---- 值未变时不重复赋值 ----

        public static void SetText(ListViewItem.ListViewSubItem si, string v)
        {
            if (si == null) return;
            // The value is assigned only when it changes, so repeated refreshes with the same text
            // leave the subitem untouched.
            if (si.Text != v) si.Text = v;
        }

        public static void SetFore(ListViewItem.ListViewSubItem si, Color c)
        {
            if (si == null) return;
            // The comparison uses the colour after Theme.FixFg, so an input that Theme maps to the
            // current colour causes no write.
            Color nc = Theme.FixFg(c);
            if (si.ForeColor != nc) si.ForeColor = nc;
        }

        public static void SetBack(ListViewItem.ListViewSubItem si, Color c)
        {
            if (si == null) return;
            Color nc = Theme.FixBack(c);
            if (si.BackColor != nc) si.BackColor = nc;
        }

        /// <summary>字体引用不同时才赋值。</summary>
        public static void SetFont(ListViewItem.ListViewSubItem si, Font f)
        {
            if (si == null || f == null) return;
            // Reference comparison: two separate Font objects with identical settings still count
            // as different and are assigned.
            if (!ReferenceEquals(si.Font, f)) si.Font = f;
        }

        // ---- 悬停提示 ----

        /// <summary>递归打开 ListView 行提示和 ToolStrip 按钮/菜单项的悬停提示。</summary>
        public static void EnableTips(Control root)
        {
            if (root == null) return;
            try
            {
                var lv = root as ListView;
                if (lv != null) lv.ShowItemToolTips = true;
                var tb = root as ToolStrip;
                if (tb != null)
                {
                    tb.ShowItemToolTips = true;
                    foreach (ToolStripItem ti in tb.Items) TipItem(ti);
                }
                // Recurses into every child, so nested list views and tool strips are reached too.
                foreach (Control c in root.Controls) EnableTips(c);
            }
            catch { /* ignore */ }
        }

        private static void TipItem(ToolStripItem ti)
        {
            if (ti == null) return;
            try
            {
                ti.AutoToolTip = true;
                var dd = ti as ToolStripDropDownItem;
                if (dd != null)
                    foreach (ToolStripItem sub in dd.DropDownItems) TipItem(sub);
            }
            catch { }
        }
    }
}
