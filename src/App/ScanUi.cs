/*
 * Two panels and a helper for the desktop app. UsScanPanel reads its toolbar options, runs
 * UsScan.Run on a background thread, reports progress into a status label, then fills a sortable
 * list on the UI thread; double-clicking a row opens a daily chart for that code. WatchBackupForm
 * is a small dialog that only records whether the user picked export, import or cancel. WeakPushUp
 * validates the local push settings and POSTs them as hand-built JSON, keyed by the current card,
 * to the server.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App
{
    // ------------------------- 美股扫描
    //
    // 按成交量取前 N 只美股，逐只跑缠论找买卖点。
    // 美股没有涨跌停，所以不做「连板/1进2」，只做纯技术面 —— 跟 A股 用的是同一套缠论引擎。
    public class UsScanPanel : Panel
    {
        /// <summary>
        /// Fields are created by BuildBar and BuildList in the constructor, so every handler below
        /// can assume they exist once construction finishes.
        /// </summary>
        AppConfig _cfg;
        ListView _lv;
        Button _btnScan;
        NumericUpDown _nCount, _nRecent;
        CheckBox _chkBuyOnly;
        Label _lblStatus;
        /// <summary>
        /// Set on the UI thread by StartScan and cleared by the worker thread in its finally block,
        /// hence volatile.
        /// </summary>
        volatile bool _busy = false;
        /// <summary>
        /// Hits from the latest completed scan, replaced wholesale by Fill; OpenChart searches it
        /// to find a display name.
        /// </summary>
        List<UsScan.Hit> _hits = new List<UsScan.Hit>();

        public UsScanPanel(AppConfig cfg)
        {
            _cfg = cfg;
            Dock = DockStyle.Fill; BackColor = Color.White;
            BuildBar(); BuildList(); Ui.EnableTips(this);
        }

        void BuildBar()
        {
            Panel bar = new Panel(); bar.Dock = DockStyle.Top; bar.Height = 36; bar.BackColor = Color.FromArgb(248, 248, 246);

            _btnScan = new Button(); _btnScan.Text = "开始扫描"; _btnScan.Left = 10; _btnScan.Top = 5; _btnScan.Width = 92; _btnScan.Height = 26;
            // Clicks are guarded by _busy inside StartScan as well as by disabling the button, so
            // a click that arrives before the button is disabled is still rejected.
            _btnScan.Click += delegate { StartScan(); };
            bar.Controls.Add(_btnScan);

            Label l1 = new Label(); l1.Text = "扫描只数"; l1.Left = 112; l1.Top = 10; l1.Width = 62; l1.Height = 18; l1.ForeColor = Color.FromArgb(70, 70, 75); bar.Controls.Add(l1);
            _nCount = new NumericUpDown(); _nCount.Left = 176; _nCount.Top = 7; _nCount.Width = 66;
            // Range 50 to 2000 in steps of 50; the value becomes UsScan.Opt.Want.
            _nCount.Minimum = 50; _nCount.Maximum = 2000; _nCount.Value = 500; _nCount.Increment = 50; bar.Controls.Add(_nCount);

            Label l2 = new Label(); l2.Text = "只看最近"; l2.Left = 254; l2.Top = 10; l2.Width = 66; l2.Height = 18; l2.ForeColor = Color.FromArgb(70, 70, 75); bar.Controls.Add(l2);
            _nRecent = new NumericUpDown(); _nRecent.Left = 322; _nRecent.Top = 7; _nRecent.Width = 52;
            // Window of 1 to 60 daily bars; the value becomes UsScan.Opt.RecentBars.
            _nRecent.Minimum = 1; _nRecent.Maximum = 60; _nRecent.Value = 10; _nRecent.Increment = 1; bar.Controls.Add(_nRecent);
            Label l3 = new Label(); l3.Text = "根日线内的信号"; l3.Left = 378; l3.Top = 10; l3.Width = 100; l3.Height = 18; l3.ForeColor = Color.FromArgb(70, 70, 75); bar.Controls.Add(l3);

            _chkBuyOnly = new CheckBox(); _chkBuyOnly.Text = "只看买点"; _chkBuyOnly.Left = 484; _chkBuyOnly.Top = 8; _chkBuyOnly.Width = 92; _chkBuyOnly.Checked = true;
            bar.Controls.Add(_chkBuyOnly);

            _lblStatus = new Label(); _lblStatus.Left = 584; _lblStatus.Top = 10; _lblStatus.Width = 700; _lblStatus.Height = 18;
            _lblStatus.ForeColor = Color.FromArgb(90, 90, 95);
            _lblStatus.Text = "点【开始扫描】—— 第一次会慢（要逐只拉日线），之后有缓存会快很多";
            bar.Controls.Add(_lblStatus);

            ToolTip tip = new ToolTip();
            tip.SetToolTip(_btnScan, "按成交量取前 N 只美股（滤掉仙股和 ETF），逐只跑缠论找买卖点");
            tip.SetToolTip(_nCount, "扫多少只。500 只大概 1~2 分钟（有缓存会更快）");
            tip.SetToolTip(_nRecent, "信号要出现在最近几根日线内才算数。日线 10 根 ≈ 2 周");
            tip.SetToolTip(_chkBuyOnly, "勾上只列买点方向（一买/二买/三买/底背驰），不列卖点");
            Controls.Add(bar);
        }

        void BuildList()
        {
            _lv = new ListView(); _lv.Dock = DockStyle.Fill; _lv.View = View.Details; _lv.FullRowSelect = true;
            _lv.GridLines = true; _lv.HideSelection = false; _lv.MultiSelect = false;
            Ui.DoubleBuffer(_lv);
            ListSort.Attach(_lv);

            _lv.DoubleClick += delegate { OpenChart(); };
            _lv.Columns.Add("代码", 88);
            _lv.Columns.Add("名称", 200);
            _lv.Columns.Add("现价", 82, HorizontalAlignment.Right);
            _lv.Columns.Add("今日%", 74, HorizontalAlignment.Right);
            _lv.Columns.Add("信号", 100);
            _lv.Columns.Add("信号时间", 94, HorizontalAlignment.Center);
            _lv.Columns.Add("距今", 58, HorizontalAlignment.Center);
            _lv.Columns.Add("信号时价", 90, HorizontalAlignment.Right);
            _lv.Columns.Add("距60高", 78, HorizontalAlignment.Right);
            _lv.Columns.Add("日线中枢", 150);
            _lv.Columns.Add("结构分", 66, HorizontalAlignment.Center);

            ToolTip tip = new ToolTip();
            tip.SetToolTip(_lv,
                "在【成交量最大的美股】里扫缠论买卖点。\r\n\r\n" +
                "为什么美股不能做「连板/1进2」: 美股没有涨跌停。\r\n" +
                "所以这里只做纯技术面 —— 跟 A股 用的是同一套缠论引擎。\r\n\r\n" +
                "股票池: 按成交量排序, 然后过滤掉\r\n" +
                "  · 价格 < $2 的仙股（数据不稳、随时可能退市）\r\n" +
                "  · ETF / 杠杆产品 / 权证（不是公司）\r\n\r\n" +
                "列说明:\r\n" +
                "  距今     信号出现在几根日线之前（越近越新鲜）\r\n" +
                "  距60高   现价离 60 日最高点还差多少（越接近 0 越强）\r\n" +
                "  日线中枢 现价在最后一个日线中枢的上方/内部/下方\r\n" +
                "  结构分   信号类型优先级（一买5 / 二买4 / 底背驰3 / 三买2）\r\n\r\n" +
                "★ 双击任意一行 → 直接打开这只票的【缠论K线图】\r\n" +
                "  （不用先加进缠论监控；图里能切 1分/5分/15分/30分/60分/日/周）\r\n\r\n" +
                "★ 这一页只给客观信号（什么信号、什么时候、什么价）, 不下买卖结论。");

            Controls.Add(_lv); _lv.BringToFront();
        }

        /// <summary>
        /// Deliberately empty.
        /// </summary>
        public void Tick() { }

        /// <summary>
        /// Snapshots the toolbar values on the UI thread, then does all scanning on a background
        /// thread so the window stays responsive; results come back through BeginInvoke to Fill.
        /// </summary>
        void StartScan()
        {
            if (_busy) { SetStatus("正在扫了，等它跑完 —— 别重复点"); return; }
            _busy = true;
            if (_btnScan != null) _btnScan.Enabled = false;
            SetStatus("开始 ...");

            UsScan.Opt opt = new UsScan.Opt();
            // If reading any control throws, the remaining fields keep whatever UsScan.Opt sets by
            // default, and the scan still runs.
            try { opt.Want = (int)_nCount.Value; opt.RecentBars = (int)_nRecent.Value; opt.BuyOnly = _chkBuyOnly.Checked; }
            catch { }
            Thread th = new Thread(delegate ()
            {
                try
                {
                    // The two callbacks run on the worker thread; both go through SetStatus, which
                    // marshals to the label's thread.
                    List<UsScan.Hit> hits = UsScan.Run(opt,
                        delegate (string m) { SetStatus(m); },
                        delegate (int done, int total) { SetStatus("扫描中 " + done + " / " + total + " ..."); });
                    // Fill touches the ListView, so it must run on the UI thread; BeginInvoke
                    // throws if the panel's handle is gone, and that is swallowed so the worker
                    // can still reach finally.
                    try { this.BeginInvoke(new Action(delegate () { Fill(hits); })); }
                    catch { }
                }
                catch (Exception e)
                {
                    ErrLog.Note("UsScanPanel.StartScan", e);
                    SetStatus("扫描出错: " + e.Message);
                }
                finally
                {
                    // Cleared before the button is re-enabled, so by the time the button is
                    // clickable again a new scan is allowed.
                    _busy = false;
                    try { this.BeginInvoke(new Action(delegate () { if (_btnScan != null) _btnScan.Enabled = true; })); } catch { }
                }
            });
            th.IsBackground = true; th.Name = "UsScanPanel"; th.Start();
        }

        /// <summary>
        /// Callable from any thread: on a worker thread it posts the update with BeginInvoke,
        /// otherwise it sets the text directly. An unchanged text is not reassigned, which avoids
        /// redundant repaints from frequent progress callbacks. Any exception, such as a disposed
        /// label, is ignored.
        /// </summary>
        void SetStatus(string s)
        {
            try
            {
                if (_lblStatus == null) return;
                if (_lblStatus.InvokeRequired) { Label b = _lblStatus; Action act = delegate () { if (_lblStatus.Text != s) _lblStatus.Text = s; }; b.BeginInvoke(act); }
                else if (_lblStatus.Text != s) _lblStatus.Text = s;
            }
            catch { }
        }

        /// <summary>
        /// Runs on the UI thread. Rebuilds every row from the hit list, wrapped in
        /// BeginUpdate/EndUpdate so the list redraws once.
        /// </summary>
        void Fill(List<UsScan.Hit> hits)
        {
            if (_lv == null) return;
            // A null result is treated as an empty scan, so the list is cleared and the "no
            // signals" status is shown.
            if (hits == null) hits = new List<UsScan.Hit>();
            _hits = hits;
            Color buy = Color.FromArgb(200, 30, 30), sell = Color.FromArgb(0, 130, 60);
            _lv.BeginUpdate();
            try
            {
                _lv.Items.Clear();
                for (int i = 0; i < hits.Count; i++)
                {
                    UsScan.Hit h = hits[i];
                    bool isBuy = Signal.IsBuy(h.Kind);
                    ListViewItem it = new ListViewItem(h.Code);
                    it.SubItems.Add(h.Name);
                    it.SubItems.Add(h.Price.ToString("F2"));
                    // Zero counts as non-negative, so 0 shows as "+0.00" while the cell colour
                    // stays gray.
                    it.SubItems.Add((h.ChangePct >= 0 ? "+" : "") + h.ChangePct.ToString("F2"));
                    it.SubItems.Add((isBuy ? "▲ " : "▼ ") + UsScan.KindText(h.Kind));
                    it.SubItems.Add(h.SigTime.ToString("yyyy-MM-dd"));
                    it.SubItems.Add(h.AgoBars + " 根");
                    // A non-positive signal price is shown as "-".
                    it.SubItems.Add(h.SigPrice > 0 ? h.SigPrice.ToString("F2") : "-");
                    it.SubItems.Add(h.DistHigh.ToString("F1") + "%");
                    it.SubItems.Add(h.ZhongShu);
                    it.SubItems.Add(UsScan.Rank(h.Kind).ToString());
                    // OpenChart reads the code from Tag rather than from column text, so sorting
                    // or reformatting columns does not affect it.
                    it.Tag = h.Code;
                    // Needed for the per-cell colours and the bold font below to take effect
                    // instead of the row style.
                    it.UseItemStyleForSubItems = false;
                    // Index 3 is the daily change column: a rise gets the buy colour, a fall the
                    // sell colour, and zero dim gray.
                    it.SubItems[3].ForeColor = h.ChangePct > 0 ? buy : (h.ChangePct < 0 ? sell : Color.DimGray);
                    it.SubItems[4].ForeColor = isBuy ? buy : sell;
                    it.SubItems[4].Font = new Font(_lv.Font, FontStyle.Bold);
                    // Index 8 is the distance from the 60-day high, in percent. For example, -3.2
                    // is within 5% and is highlighted, -35 is dimmed, and -10 keeps the default
                    // colour.
                    if (h.DistHigh > -5) it.SubItems[8].ForeColor = buy; else if (h.DistHigh < -30) it.SubItems[8].ForeColor = Color.DimGray;
                    _lv.Items.Add(it);
                }
            }
            finally { _lv.EndUpdate(); ListSort.Reapply(_lv); }

            // The status text depends only on the hit count; an empty result suggests widening the
            // recent-bars window.
            SetStatus(hits.Count > 0
                ? "完成：" + hits.Count + " 只命中。第一次扫完的数据已缓存，再扫会快很多"
                : "完成：最近这些根日线内没有符合条件的信号 —— 可以把【只看最近】调大一点再试");
        }

        /// <summary>
        /// Does nothing without a selected row or a code. The name is looked up in _hits and falls
        /// back to the code itself, so the chart always gets a non-empty title.
        /// </summary>
        void OpenChart()
        {
            if (_lv == null || _lv.SelectedItems.Count == 0) return;
            string code = _lv.SelectedItems[0].Tag as string;
            if (string.IsNullOrEmpty(code)) return;
            string nm = "";
            foreach (UsScan.Hit h in _hits) if (h.Code == code) { nm = h.Name; break; }
            if (string.IsNullOrEmpty(nm)) nm = code;
            try
            {
                // Always opens on the daily period, and owned by the panel's form so it stays
                // above it.
                ChartForm f = new ChartForm(code, nm, _cfg, Period.Day);   // 直接开日线
                f.Show(this.FindForm());
            }
            catch (Exception e)
            {
                ErrLog.Note("UsScanPanel.OpenChart", e);
                MessageBox.Show("打不开K线图：" + e.Message, "lanlero", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }
    }

    // ------------------------- 自选股备份/迁移
    //
    // 让用户选：把当前自选股导出成纯文本，或从文本里读回来再合并进来。
    // 实际的读写由调用方按 Picked 去做。
    public class WatchBackupForm : Form
    {
        /// <summary>
        /// Export and Import close with DialogResult.OK; None goes with Cancel. The caller reads
        /// Picked after the dialog closes.
        /// </summary>
        public enum Choice { None, Export, Import }
        public Choice Picked = Choice.None;

        /// <summary>
        /// The count is only displayed; the dialog itself neither reads nor writes any file.
        /// </summary>
        public WatchBackupForm(int watchCount)
        {
            Font f = new Font("Microsoft YaHei UI", 9.5f);
            Text = "自选股备份";
            ClientSize = new Size(470, 232);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            BackColor = Color.White; Font = f;
            try { Icon = AppIcon.Create(); } catch { }

            Label t = new Label();
            t.Text = "自选股备份"; t.Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold);
            t.ForeColor = Color.FromArgb(30, 30, 30); t.AutoSize = true; t.Location = new Point(20, 16);
            Controls.Add(t);

            Label info = new Label();
            info.Text = string.Format("当前自选股 {0} 只", watchCount);
            info.Font = f; info.ForeColor = Color.FromArgb(90, 90, 90); info.AutoSize = true; info.Location = new Point(22, 50);
            Controls.Add(info);

            Label desc = new Label();
            desc.Text = "导出的文件是纯文本，每行一个「代码=名称」，可以直接用记事本打开、修改。\r\n\r\n" +
                        "换电脑或重装系统时，把这个文件带过去，再点【从文件导入】就能搬回来。\r\n" +
                        "导入会【追加】到现有列表，已经有的自动跳过，不会重复、也不会覆盖。";
            desc.Font = new Font("Microsoft YaHei UI", 8.5f); desc.ForeColor = Color.FromArgb(80, 80, 80);
            desc.Location = new Point(22, 76); desc.Size = new Size(426, 62);
            Controls.Add(desc);

            Button b1 = new Button();
            b1.Text = "导出自选股到文件…"; b1.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
            b1.Location = new Point(22, 148); b1.Size = new Size(205, 38);
            b1.Click += delegate { Picked = Choice.Export; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(b1);

            Button b2 = new Button();
            b2.Text = "从文件导入自选股…"; b2.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
            b2.Location = new Point(243, 148); b2.Size = new Size(205, 38);
            b2.Click += delegate { Picked = Choice.Import; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(b2);

            Button bc = new Button();
            bc.Text = "取消"; bc.Font = f; bc.Location = new Point(368, 194); bc.Size = new Size(80, 28);
            // Escape also reaches this handler through CancelButton, so Picked is reset to None on
            // every cancel path.
            bc.Click += delegate { Picked = Choice.None; DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(bc);

            // Enter triggers export, Escape triggers cancel.
            CancelButton = bc; AcceptButton = b1;
            if (Theme.Dark) ThemeApplier.Apply(this);
        }
    }

    // ------------------------- 推送配置上传(极简HTTP客户端)
    //
    // 把本机填好的推送通道/令牌/Webhook 和开关，按卡号 POST 到服务器的 /api/pushcfg。
    static class WeakPushUp
    {
        // 把推送配置按卡号上传到服务器。
        // 成功返回 true；失败时 err 说人话（卡没配、服务器拒了、没连上）。
        public static bool Upload(AppConfig cfg, bool on, out string err)
        {
            // err is always assigned, empty on success, so callers can show it without a null
            // check.
            err = "";
            try
            {
                string key = NetAuth.CurrentCard();             // 卡号是推送服务器的账本 id
                if (string.IsNullOrEmpty(key)) { err = "没读到卡号（还没登录？）。推送是按卡号发的，得先登录。"; return false; }

                // A missing channel becomes "off", and the value is trimmed and lower-cased before
                // validation and upload.
                string ch = (cfg.PushChannel ?? "off").Trim().ToLower();
                string tk = (cfg.PushToken ?? "").Trim();
                string wh = (cfg.PushWebhook ?? "").Trim();
                // Validation applies only when turning push on, so disabling is sent even when no
                // channel or token is configured.
                if (on)
                {
                    if (ch.Length == 0 || ch == "off")
                    { err = "你还没配推送通道。\r\n\r\n先去【设置 → 推送设置】里选一个通道（推荐 WxPusher，微信收，永久免费）并填好令牌，再回来勾这个。"; return false; }
                    // One of token or webhook is enough; for example, a channel with only a
                    // webhook passes.
                    if (tk.Length == 0 && wh.Length == 0)
                    { err = "推送通道是【" + ch + "】，但令牌/Webhook 是空的。\r\n\r\n去【设置 → 推送设置】把令牌填上（那里有测试推送按钮，先确认手机能收到）。"; return false; }
                }

                // The card key goes in the body, while the app key goes in the query string.
                string url = NetAuth.ApiBase() + "/api/pushcfg?k=" + NetAuth.CurrentAppKey();
                // Every string value is escaped through J; "on" is sent as the string "1" or "0",
                // not as a boolean.
                string body =
                    "{" +
                    "\"key\":" + J(key) + "," +
                    "\"channel\":" + J(ch) + "," +
                    "\"token\":" + J(tk) + "," +
                    "\"webhook\":" + J(wh) + "," +
                    "\"on\":\"" + (on ? "1" : "0") + "\"" +
                    "}";

                string resp = Post(url, body);
                // Success means the body contains exactly "ok":true with no space after the colon;
                // any other body, including a null one, is reported through Short.
                bool ok = resp != null && resp.IndexOf("\"ok\":true") >= 0;
                if (!ok) { err = "服务器没接受（" + Short(resp) + "）"; return false; }
                return true;
            }
            catch (WebException e) { err = "连不上服务器：" + Short(e.Message); return false; }
            catch (Exception e) { err = Short(e.Message); return false; }
        }

        // 返回响应体；HTTP 错误由 GetResponse 抛 WebException
        static string Post(string url, string json)
        {
            // This sets the protocol for the whole process, not just this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Accept = "application/json";
            req.Timeout = 12000; req.ReadWriteTimeout = 12000;
            // A null proxy bypasses any system proxy and connects directly.
            req.Proxy = null;
            try { req.UserAgent = "FenlaTix/2.5.100"; } catch { }
            byte[] buf = Encoding.UTF8.GetBytes(json);
            // The length is set before GetRequestStream opens the stream, and is the UTF-8 byte
            // count, not the character count.
            req.ContentLength = buf.Length;
            using (Stream s = req.GetRequestStream()) s.Write(buf, 0, buf.Length);
            using (WebResponse resp = req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
        }

        // 服务器报错可能很长，压成一行、超过 160 字就截断。
        static string Short(string s)
        {
            // Null and empty both yield "". For example, a 200-character message becomes its first
            // 160 characters plus "...", for 163 in total.
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\r", " ").Replace("\n", " ");
            if (s.Length > 160) s = s.Substring(0, 160) + "...";
            return s;
        }

        /// <summary>
        /// Wraps the value in double quotes, escaping only quote and backslash. For example, a"b\c
        /// becomes "a\"b\\c". Null is emitted as an empty JSON string rather than null.
        /// </summary>
        static string J(string s)
        {
            if (s == null) return "\"\"";
            StringBuilder sb = new StringBuilder(); sb.Append('"');
            for (int i = 0; i < s.Length; i++) { char c = s[i]; if (c == '"') sb.Append("\\\""); else if (c == '\\') sb.Append("\\\\"); else sb.Append(c); }
            sb.Append('"'); return sb.ToString();
        }
    }
}
