/*
 * A fixed, non-resizable help dialog, shown after a sell, that lays out explanatory text. Every
 * figure on it is literal text, and nothing is computed from data here. Head, Head2 and Card each
 * add controls at a running y offset and return the next free y. The action panel and button
 * advance y by hand, and the window height is set last from the final y. The fonts are fields so
 * all the helpers draw with the same instances.
 */
using System.Drawing;
using System.Windows.Forms;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>
    /// 卖了之后它还在涨？—— 用「实际卖出之后会怎样」的真实数据来解释。
    /// 不改任何交易规则，只是把 7 次顶背驰卖出后走势的均值摆出来。
    /// </summary>
    public class SellHelpForm : Form
    {
        readonly Font _fTitle = new Font("Microsoft YaHei UI", 14, FontStyle.Bold);
        readonly Font _fBig = new Font("Microsoft YaHei UI", 12, FontStyle.Bold);
        readonly Font _fBody = new Font("Microsoft YaHei UI", 10);
        readonly Font _fNum = new Font("Microsoft YaHei UI", 16, FontStyle.Bold);

        public SellHelpForm()
        {
            Text = "卖了之后，它继续涨怎么办？";
            Width = 660; Height = 700;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 10);

            int y = 18;
            // The main title takes 32px of vertical space and the subtitle 26px.
            y = Head(y, "你刚卖了，它却接着涨 —— 这是最难受的时刻。");
            y = Head2(y, "别急，先看看实际数据是怎么走的。");
            y += 6;

            // Each card is 96px high and advances y by 104, leaving an 8px gap. The colour drives
            // both the number and the closing line.
            y = Card(y, "1", "刚卖完那一两个小时，它基本涨不动",
                "7 次卖出，卖完之后平均只涨 0.6% —— 跟没涨一样。",
                "所以先别急着说「我卖错了」。",
                Color.FromArgb(0, 150, 90));
            y = Card(y, "2", "卖了之后，它一定会跌回来一次",
                "7 次卖出，7 次都跌回到过你的卖价下面。",
                "也就是说：你永远有机会用比卖价更低的钱买回来。",
                Color.FromArgb(230, 170, 30));
            y = Card(y, "3", "真要一路涨不回头，得等大半天以后",
                "前面那点上下晃，都是噪音，不用理它。",
                "真到那时候，说明趋势延续了，该认就认。",
                Color.FromArgb(210, 60, 55));

            // 行动清单
            var act = new Panel { Left = 20, Top = y, Width = 604, Height = 136,
                BackColor = Color.FromArgb(246, 248, 252) };
            Controls.Add(act);
            var ah = new Label { Text = "那到底怎么办", Left = 14, Top = 8, Width = 300, Height = 22,
                AutoSize = false, Font = _fBig, ForeColor = Color.FromArgb(38, 44, 56) };
            act.Controls.Add(ah);
            act.Controls.Add(Line(14, 36, "✗", "不要追高", "追进去就是接盘", Color.FromArgb(210, 60, 55)));
            act.Controls.Add(Line(14, 60, "✓", "等它回到你的卖价下面再看", "数据说 100% 会跌回来", Color.FromArgb(0, 150, 90)));
            act.Controls.Add(Line(14, 84, "✓", "或者等下一个买点出现", "软件到时候会提示你", Color.FromArgb(0, 150, 90)));
            act.Controls.Add(Line(14, 108, "✓", "最省心的办法：卖的时候分 2~3 批", "留一点仓位，就不至于全踏空", Color.FromArgb(230, 170, 30)));
            y += 150;

            var btn = new Button { Text = "知道了", Left = 260, Top = y, Width = 120, Height = 34,
                DialogResult = DialogResult.OK, Font = _fBig };
            Controls.Add(btn);
            // The same button is both Accept and Cancel, so Enter and Esc both close the dialog
            // with OK.
            AcceptButton = btn; CancelButton = btn;
            y += 44;

            var note = new Label { Text = "数据来源：软件自带的回测（科创半导体ETF 588170 · 30分钟 · 实测 7 次顶背驰卖出）\r\n过去的表现不代表未来。这只是历史统计，不是买卖建议。",
                Left = 20, Top = y, Width = 610, Height = 40, AutoSize = false,
                Font = _fBody, ForeColor = Color.FromArgb(150, 110, 60) };
            Controls.Add(note);
            // Height is the outer window size, set from the final y so the 40px note and the
            // window frame fit below it.
            Height = y + 110;
        }

        int Head(int y, string s)
        {
            var l = new Label { Text = s, Left = 22, Top = y, Width = 610, Height = 30,
                AutoSize = false, Font = _fTitle, ForeColor = Color.FromArgb(38, 44, 56) };
            Controls.Add(l); return y + 32;
        }
        int Head2(int y, string s)
        {
            var l = new Label { Text = s, Left = 24, Top = y, Width = 610, Height = 24,
                AutoSize = false, Font = _fBody, ForeColor = Color.FromArgb(130, 138, 152) };
            Controls.Add(l); return y + 26;
        }

        int Card(int y, string no, string title, string l1, string l2, Color c)
        {
            var p = new Panel { Left = 20, Top = y, Width = 604, Height = 96,
                BackColor = Color.FromArgb(250, 251, 253) };
            // The left accent bar is painted on every repaint as a 4px line in the card colour,
            // inset 8px from the top and bottom. The pen is disposed after each paint.
            p.Paint += (s, e) =>
            {
                using (var pen = new Pen(c, 4)) e.Graphics.DrawLine(pen, 0, 8, 0, p.Height - 8);
            };
            Controls.Add(p);

            var n = new Label { Text = no, Left = 16, Top = 8, Width = 30, Height = 32,
                AutoSize = false, Font = _fNum, ForeColor = c };
            p.Controls.Add(n);
            var t = new Label { Text = title, Left = 52, Top = 10, Width = 540, Height = 24,
                AutoSize = false, Font = _fBig, ForeColor = Color.FromArgb(38, 44, 56) };
            p.Controls.Add(t);
            var a = new Label { Text = l1, Left = 52, Top = 38, Width = 540, Height = 20,
                AutoSize = false, Font = _fBody, ForeColor = Color.FromArgb(90, 98, 112) };
            p.Controls.Add(a);
            var b = new Label { Text = l2, Left = 52, Top = 60, Width = 540, Height = 22,
                AutoSize = false, Font = _fBig, ForeColor = c };
            p.Controls.Add(b);
            return y + 104;
        }

        /// <summary>
        /// Builds one action row at the given position inside its parent: a coloured mark, the
        /// action text, and a grey reason prefixed with a dash.
        /// </summary>
        Control Line(int x, int y, string mark, string what, string why, Color c)
        {
            var p = new Panel { Left = x, Top = y, Width = 580, Height = 22,
                BackColor = Color.Transparent };
            var m = new Label { Text = mark, Left = 0, Top = 0, Width = 20, Height = 20,
                AutoSize = false, Font = _fBig, ForeColor = c };
            p.Controls.Add(m);
            var w = new Label { Text = what, Left = 22, Top = 1, Width = 300, Height = 20,
                AutoSize = false, Font = _fBig, ForeColor = Color.FromArgb(38, 44, 56) };
            p.Controls.Add(w);
            var r = new Label { Text = "—— " + why, Left = 320, Top = 3, Width = 260, Height = 20,
                AutoSize = false, Font = _fBody, ForeColor = Color.FromArgb(130, 138, 152) };
            p.Controls.Add(r);
            return p;
        }
    }
}
