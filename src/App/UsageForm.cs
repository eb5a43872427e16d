using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ChanAlert.Core;

namespace ChanAlert.App
{
    public class UsageForm : Form
    {
        public UsageForm(string logPath, int watchCount)
        {
            // 标签和按钮都引用这几个字体,关窗的时候随窗体一起释放。
            _fTitle = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold);
            _fLabel = new Font("Microsoft YaHei UI", 9.5f);
            _fValue = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
            _fSmall = new Font("Microsoft YaHei UI", 8.5f);

            Text = "我的使用数据";
            ClientSize = new Size(430, 400);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            BackColor = Color.White;
            Font = _fLabel;
            Icon = AppIcon.Create();

            var title = new Label { Text = "这个软件为你跑了多少活", Font = _fTitle,
                                    ForeColor = Color.FromArgb(30, 30, 30),
                                    Location = new Point(24, 18), AutoSize = true };
            Controls.Add(title);

            var stat = ReadStats(logPath, watchCount);
            int y = 60;
            AddRow("已为你运行", stat.Days > 0 ? (stat.Days + " 天") : "今天刚开始", ref y);
            AddRow("监控标的", stat.Watch > 0 ? (stat.Watch + " 只") : "还没加自选", ref y);
            if (stat.Signals > 0)
            {
                AddRow("累计识别买卖点", stat.Signals.ToString("N0") + " 次", ref y);
                if (stat.Resonance > 0) AddRow("其中多周期共振", stat.Resonance.ToString("N0") + " 次", ref y);
                if (stat.Codes > 0) AddRow("覆盖品种", stat.Codes + " 只", ref y);
            }
            else AddRow("累计识别买卖点", "还没有记录", ref y);

            y += 6;
            var hr = new Label { BorderStyle = BorderStyle.Fixed3D, Location = new Point(24, y),
                                 Size = new Size(382, 2) };
            Controls.Add(hr);
            y += 14;

            if (stat.FirstTime != DateTime.MinValue)
                AddSmall("首次使用　" + stat.FirstTime.ToString("yyyy-MM-dd"), ref y);
            if (stat.LastTime != DateTime.MinValue)
                AddSmall("最近信号　" + stat.LastTime.ToString("yyyy-MM-dd HH:mm"), ref y);
            if (stat.LogPath.Length > 0)
                AddSmall("信号日志　" + ShortPath(stat.LogPath), ref y);

            var note = new Label {
                Text = "以上是程序按固定规则识别出的信号条数，\r\n" +
                       "只反映运行工作量，不代表任何收益。\r\n" +
                       "所有信号仅供技术研究参考，不构成投资建议。",
                Font = _fSmall, ForeColor = Color.FromArgb(120, 120, 120),
                Location = new Point(24, y + 8), Size = new Size(382, 54)
            };
            Controls.Add(note);

            var btn = new Button { Text = "关闭", Size = new Size(88, 30),
                                   Location = new Point(ClientSize.Width - 112,
                                                        ClientSize.Height - 46),
                                   DialogResult = DialogResult.OK,
                                   FlatStyle = FlatStyle.System };
            Controls.Add(btn);
            AcceptButton = CancelButton = btn;
        }

        void AddRow(string label, string value, ref int y)
        {
            Controls.Add(new Label { Text = label, Font = _fLabel,
                                     ForeColor = Color.FromArgb(90, 90, 90),
                                     Location = new Point(26, y + 3), AutoSize = true });
            Controls.Add(new Label { Text = value, Font = _fValue,
                                     ForeColor = Color.FromArgb(20, 90, 170),
                                     Location = new Point(150, y), AutoSize = true });
            y += 28;
        }

        void AddSmall(string text, ref int y)
        {
            Controls.Add(new Label { Text = text, Font = _fSmall,
                                     ForeColor = Color.FromArgb(110, 110, 110),
                                     Location = new Point(26, y), AutoSize = true });
            y += 18;
        }

        static string ShortPath(string p)
        {
            try
            {
                if (p.Length <= 44) return p;
                return "..." + p.Substring(p.Length - 41);
            }
            catch { return p; }
        }

        class Stat
        {
            public int Days;
            public int Watch;
            public long Signals, Resonance;
            public int Codes;
            public DateTime FirstTime = DateTime.MinValue;
            public DateTime LastTime = DateTime.MinValue;
            public string LogPath = "";
        }

        static Stat ReadStats(string logPath, int watchCount)
        {
            var s = new Stat { Watch = watchCount, LogPath = logPath ?? "" };
            try
            {
                if (string.IsNullOrEmpty(logPath) || !File.Exists(logPath)) return s;
                string[] lines;
                try { lines = File.ReadAllLines(logPath, Encoding.UTF8); }
                catch (Exception e) { ErrLog.Note("UsageForm.ReadStats", e); return s; }
                var codes = new HashSet<string>();
                var now = DateTime.Now;
                for (int i = 0; i < lines.Length; i++)
                {
                    var ln = lines[i];
                    if (ln.Length == 0) continue;
                    if (i == 0 && ln.IndexOf("记录时间") >= 0) continue;
                    var c = ln.Split(',');
                    if (c.Length < 6) continue;
                    s.Signals++;
                    DateTime t;
                    if (DateTime.TryParse(c[0], out t))
                    {
                        if (s.FirstTime == DateTime.MinValue || t < s.FirstTime) s.FirstTime = t;
                        if (t > s.LastTime) s.LastTime = t;
                    }
                    if (c[1].Length > 0) codes.Add(c[1]);
                    if (c.Length >= 9 && c[8].Trim() == "是") s.Resonance++;
                }
                s.Codes = codes.Count;
                if (s.FirstTime != DateTime.MinValue)
                {
                    var days = (int)(now.Date - s.FirstTime.Date).TotalDays + 1;
                    if (days < 1) days = 1;
                    s.Days = days;
                }
            }
            catch (Exception e) { ErrLog.Note("UsageForm.ReadStats.outer", e); }
            return s;
        }

        readonly Font _fTitle, _fLabel, _fValue, _fSmall;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { if (_fLabel != null) _fLabel.Dispose(); } catch { }
                try { if (_fValue != null) _fValue.Dispose(); } catch { }
                try { if (_fSmall != null) _fSmall.Dispose(); } catch { }
                try { if (_fTitle != null) _fTitle.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}
