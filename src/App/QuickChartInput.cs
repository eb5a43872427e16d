/*
 * Lets the user open a K-line chart by typing a stock code, without adding it to monitoring or
 * holdings. DigitForKey turns a bare digit keypress into the first character for the dialog.
 * SupportsPage and IsEditing decide whether such a keystroke belongs to the quick-chart feature or
 * to an input control. QuickChartInputForm collects the text, TryCode validates it and normalizes
 * it into a code, and SelectedCode is set only when the dialog closes with OK. AddEntry adds a
 * clickable link to a page that calls the supplied open action.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    internal static class QuickChartInput
    {
        internal static string DigitForKey(Keys key)
        {
            // Any Ctrl, Alt or Shift combination returns "", so Shift+D1 is not read as "1".
            if ((key & Keys.Modifiers) != 0) return "";
            // Subtracting the base key gives 0..9, e.g. Keys.D7 gives "7" and Keys.NumPad3 gives
            // "3".
            if (key >= Keys.D0 && key <= Keys.D9) return ((int)(key - Keys.D0)).ToString();
            if (key >= Keys.NumPad0 && key <= Keys.NumPad9) return ((int)(key - Keys.NumPad0)).ToString();
            return "";
        }

        /// <summary>
        /// Compares by reference, so only these exact two pages qualify. A null selection returns
        /// false.
        /// </summary>
        internal static bool SupportsPage(TabPage selected, TabPage monitor, TabPage holdings)
            => selected != null && (ReferenceEquals(selected, monitor) || ReferenceEquals(selected, holdings));

        /// <summary>
        /// Returns true when the control or any ancestor is a text, combo or up-down input.
        /// Otherwise it follows a container's ActiveControl, skipping the container itself to avoid
        /// recursing forever, and then any child that contains focus. Null returns false.
        /// </summary>
        internal static bool IsEditing(Control control)
        {
            for (Control c = control; c != null; c = c.Parent)
                if (c is TextBoxBase || c is ComboBox || c is UpDownBase) return true;
            var container = control as ContainerControl;
            if (container != null && container.ActiveControl != null
                && !ReferenceEquals(container.ActiveControl, control))
                return IsEditing(container.ActiveControl);
            if (control != null)
                foreach (Control child in control.Controls)
                    if (child.ContainsFocus && IsEditing(child)) return true;
            return false;
        }

        internal static bool TryCode(string input, out string code)
        {
            code = "";
            string text = (input ?? "").Trim();
            // Only exactly six digits after trimming pass, e.g. "60051" and "sh600519" are both
            // rejected.
            if (text.Length != 6 || !MarketData.IsAllDigits(text)) return false;
            // "000001" becomes Normalize("sz000001") and a "92…" code gets "bj". Other codes, such
            // as "600519", go to Normalize without a prefix. An empty result counts as failure.
            string prefixed = text.StartsWith("00") ? "sz" + text
                : text.StartsWith("92") ? "bj" + text : text;
            code = MarketData.Normalize(prefixed);
            return code.Length > 0;
        }

        internal static void AddEntry(TabPage page, Action open)
        {
            var entry = new LinkLabel
            {
                Name = "QuickChartEntry",
                Text = "输入代码看K线  ·  也可直接按数字键，回车打开",
                Dock = DockStyle.Top,
                Height = 28,
                Padding = new Padding(10, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Theme.FormBg,
                ForeColor = Theme.ListFg,
                LinkColor = Theme.Dark ? Color.LightSkyBlue : Color.RoyalBlue,
                LinkArea = new LinkArea(0, 8)
            };
            entry.LinkClicked += (s, e) => open();
            page.Controls.Add(entry);
            // Among docked controls, the one at the back of the z-order is docked first, so
            // SendToBack places the entry above the page's other Top-docked content.
            entry.SendToBack();
        }
    }

    internal sealed class QuickChartInputForm : Form
    {
        private readonly TextBox _code;
        private readonly Label _hint;
        /// <summary>
        /// Set only by Submit after TryCode succeeds; it stays null after a cancel.
        /// </summary>
        internal string SelectedCode { get; private set; }

        internal QuickChartInputForm(string firstDigit)
        {
            Text = "输入代码看K线";
            Font = new Font("Microsoft YaHei UI", 10F);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(380, 148);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            BackColor = Theme.FormBg;
            ForeColor = Theme.ListFg;
            Icon = AppIcon.Create();

            var label = new Label { Text = "输入6位股票代码", AutoSize = true, Left = 16, Top = 12 };
            // MaxLength 32 lets longer pasted text in, but TryCode still accepts only six digits
            // after trimming.
            _code = new TextBox
            {
                Name = "QuickChartCode",
                Left = 16, Top = 40, Width = 226,
                Font = new Font("Microsoft YaHei UI", 16F),
                ImeMode = ImeMode.Disable,
                MaxLength = 32,
                Text = firstDigit ?? "",
                TabIndex = 0,
                BackColor = Theme.FormBg,
                ForeColor = Theme.ListFg
            };
            var button = new Button
            {
                Text = "看K线", Left = 253, Top = 39, Width = 110, Height = 35,
                TabIndex = 1, BackColor = Color.RoyalBlue, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            button.Click += (s, e) => Submit();
            _hint = new Label
            {
                Left = 16, Top = 88, Width = 348, Height = 48,
                Text = "回车打开 · Esc取消\r\n无需加入监控或持仓",
                ForeColor = Theme.Dark ? Color.Silver : Color.DimGray
            };

            Controls.Add(label); Controls.Add(_code); Controls.Add(button); Controls.Add(_hint);
            AcceptButton = button;
            ActiveControl = _code;
            // The caret goes after the seeded digit so that the next keys append to it.
            _code.SelectionStart = _code.TextLength;
            UiKit.ClampToScreen(this);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Focus is set again once the form is shown, with the caret placed after the seeded
            // digit. Nothing stays selected, so the next keystroke does not overwrite that digit.
            _code.Focus();
            _code.Select(_code.TextLength, 0);
        }

        internal void Submit()
        {
            string code;
            if (!QuickChartInput.TryCode(_code.Text, out code))
            {
                // On invalid input the dialog stays open, the hint switches to the error colour,
                // and focus goes back to the code box.
                _hint.Text = "请输入完整的6位代码，例如600519";
                _hint.ForeColor = Theme.Dark ? Color.Salmon : Color.Firebrick;
                _code.Focus();
                return;
            }
            SelectedCode = code;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Handles Esc and Enter before the focused TextBox sees them. Returning true stops further
        /// handling, so the AcceptButton does not run Submit a second time.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
            if (keyData == Keys.Return) { Submit(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
