using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>
    /// 一键 AI 缠论分析：按当前周期重新取 K 线、重跑缠论，把结构和数字交给聊天接口讲成白话。
    /// 接口地址 / API Key / 模型存在 BaseDir()/ai.ini（base_url= / api_key= / model=）。
    /// </summary>
    public class AiForm : Form
    {
        readonly string _code, _name;
        readonly AppConfig _cfg;
        Period _period;
        int _ticket;

        ComboBox _cbPreset;
        TextBox _txtUrl, _txtKey, _txtModel, _txtOut;
        Button _btnRun;
        Label _lblStatus;

        public Period CurrentPeriod { get { return _period; } }

        public AiForm(string code, string name, AppConfig cfg, Period period)
        {
            _code = code; _name = name ?? ""; _cfg = cfg; _period = period;
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            UiKit.SetupForm(this, "", 760, 620);
            MinimumSize = new Size(560, 420);
            BuildUi();
            LoadSettings();
            UpdateTitle();
            Shown += delegate { Analyze(); };
        }

        void BuildUi()
        {
            var top = new Panel { Dock = DockStyle.Top, Height = 100, BackColor = Color.FromArgb(248, 248, 250) };
            top.Controls.Add(UiKit.Label("预置：", 12, 12, 48));
            _cbPreset = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 60, Top = 9, Width = 200 };
            _cbPreset.Items.Add("（自己填）");
            foreach (var p in AiClient.Presets) _cbPreset.Items.Add(p.Name);
            _cbPreset.SelectedIndex = 0;
            _cbPreset.SelectedIndexChanged += delegate
            {
                int i = _cbPreset.SelectedIndex - 1;
                if (i < 0 || i >= AiClient.Presets.Length) return;
                _txtUrl.Text = AiClient.Presets[i].BaseUrl;
                _txtModel.Text = AiClient.Presets[i].Model;
            };
            top.Controls.Add(_cbPreset);
            top.Controls.Add(UiKit.Label("模型：", 272, 12, 48));
            _txtModel = new TextBox { Left = 320, Top = 9, Width = 200 };
            top.Controls.Add(_txtModel);

            top.Controls.Add(UiKit.Label("接口地址：", 12, 42, 70));
            _txtUrl = new TextBox { Left = 84, Top = 39, Width = 436 };
            top.Controls.Add(_txtUrl);
            top.Controls.Add(UiKit.Label("API Key：", 12, 72, 70));
            _txtKey = new TextBox { Left = 84, Top = 69, Width = 436, UseSystemPasswordChar = true };
            top.Controls.Add(_txtKey);

            var btnSave = UiKit.Button("保存设置", 536, 8, 96, 26);
            btnSave.Click += delegate { SaveSettings(); _lblStatus.Text = "设置已保存到 " + SettingsPath(); };
            top.Controls.Add(btnSave);
            _btnRun = UiKit.Button("重新分析", 536, 38, 96, 26);
            _btnRun.Font = new Font(Font, FontStyle.Bold);
            _btnRun.Click += delegate { SaveSettings(); Analyze(); };
            top.Controls.Add(_btnRun);

            _lblStatus = new Label { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(8, 4, 8, 0), ForeColor = Color.FromArgb(90, 90, 95) };
            _txtOut = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White, Font = new Font("Microsoft YaHei UI", 10f)
            };
            Controls.Add(_txtOut);
            Controls.Add(_lblStatus);
            Controls.Add(top);
        }

        void UpdateTitle()
        {
            Text = "AI 缠论分析 · " + _name + " " + _code + " · " + Periods.Name(_period);
        }

        public void SetPeriod(Period p)
        {
            _period = p;
            UpdateTitle();
        }

        /// <summary>按当前周期现算一遍并请求模型；连点时只有最后一次的结果会显示。</summary>
        public void Analyze()
        {
            int ticket = Interlocked.Increment(ref _ticket);
            Period p = _period;
            string url = _txtUrl.Text.Trim(), key = _txtKey.Text.Trim(), model = _txtModel.Text.Trim();
            _lblStatus.Text = "正在取 " + Periods.Name(p) + " K线并重算缠论 …";
            _txtOut.Text = "";
            new Thread(delegate()
            {
                string answer = null, err = "";
                try
                {
                    string loadCode = MarketData.ResolveKlineCode(_code);
                    List<Bar> bars = MarketData.GetKline(loadCode, p, Periods.DefaultLimit(p));
                    if (bars == null || bars.Count < 3) err = "K线没取到：" + MarketData.LastError;
                    else
                    {
                        var eng = new ChanEngine();
                        eng.Cfg = _cfg.ToMonitorChartConfig();
                        ChanResult r = eng.Compute(bars, loadCode, Periods.Name(p));
                        Post(ticket, delegate { _lblStatus.Text = "缠论已算完，正在问模型（" + model + "）…"; });
                        answer = AiClient.Chat(url, key, model, SystemPrompt, BuildPrompt(r, bars, p), 120, out err);
                    }
                }
                catch (Exception ex) { err = ex.Message; ErrLog.Note("AiForm.Analyze", ex); }
                Post(ticket, delegate
                {
                    if (answer != null)
                    {
                        _txtOut.Text = answer.Replace("\r\n", "\n").Replace("\n", "\r\n");
                        _lblStatus.Text = "分析完成 " + DateTime.Now.ToString("HH:mm:ss") + "（" + Periods.Name(p) + "）。仅供参考，不构成投资建议。";
                    }
                    else _lblStatus.Text = "分析失败：" + err;
                });
            }) { IsBackground = true }.Start();
        }

        void Post(int ticket, Action a)
        {
            try
            {
                BeginInvoke((Action)delegate
                {
                    if (IsDisposed || ticket != Interlocked.CompareExchange(ref _ticket, 0, 0)) return;
                    a();
                });
            }
            catch { }
        }

        const string SystemPrompt =
            "你是熟悉缠中说禅理论的A股分析助手。用户给你一只股票某个周期的缠论计算结果（笔、线段、中枢、买卖点、MACD）和最近的原始K线。" +
            "请用通俗的中文讲清楚：1) 当前处在什么走势结构里；2) 最近的中枢区间和价格相对它的位置；3) 最近的买卖点及其成立条件、是否需要确认；" +
            "4) 接下来要看的关键价位和可能的演化。只根据给出的数据说话，不编造数字；最后提醒这不是投资建议。";

        string BuildPrompt(ChanResult r, List<Bar> bars, Period p)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            Bar last = bars[bars.Count - 1];
            sb.AppendFormat("股票：{0} {1}，周期：{2}，K线 {3} 根（{4:yyyy-MM-dd HH:mm} 至 {5:yyyy-MM-dd HH:mm}），最新收盘 {6}。\n",
                _name, _code, Periods.Name(p), bars.Count, bars[0].Time, last.Time, last.Close.ToString("0.###", ci));

            sb.Append("\n【最近的笔】\n");
            for (int i = Math.Max(0, r.Bis.Count - 8); i < r.Bis.Count; i++) AppendBi(sb, r.Bis[i]);
            sb.Append("\n【最近的线段】\n");
            for (int i = Math.Max(0, r.Duans.Count - 4); i < r.Duans.Count; i++) AppendBi(sb, r.Duans[i]);

            sb.Append("\n【中枢】\n");
            AppendZs(sb, "笔中枢", r.LastZhongShu());
            AppendZs(sb, "段中枢", r.LastDuanZhongShu());

            sb.Append("\n【最近的买卖点】\n");
            var sigs = r.AllSignals(0);
            if (r.LeiBiSignals != null) sigs.AddRange(r.LeiBiSignals);
            if (r.LeiDuanSignals != null) sigs.AddRange(r.LeiDuanSignals);
            sigs.Sort(delegate(Signal a, Signal b) { return a.Time.CompareTo(b.Time); });
            if (sigs.Count == 0) sb.Append("无\n");
            for (int i = Math.Max(0, sigs.Count - 8); i < sigs.Count; i++)
            {
                Signal s = sigs[i];
                sb.AppendFormat("{0}{1} {2:yyyy-MM-dd HH:mm} 价 {3}{4}{5}\n", s.IsDuan ? "段" : "笔", Signal.KindName(s.Kind), s.Time,
                    s.Price.ToString("0.###", ci), s.IsProvisional || s.RequiresStructureConfirmation ? "（未确认）" : "",
                    string.IsNullOrEmpty(s.Detail) ? "" : "；" + s.Detail);
            }

            int n = r.Macd.Length;
            if (n > 0 && r.Dif.Length == n && r.Dea.Length == n)
                sb.AppendFormat("\n【MACD 最新】DIF {0:F3} DEA {1:F3} MACD柱 {2:F3}\n", r.Dif[n - 1], r.Dea[n - 1], r.Macd[n - 1]);

            sb.Append("\n【最近30根原始K线】日期 开 高 低 收 量\n");
            for (int i = Math.Max(0, bars.Count - 30); i < bars.Count; i++)
            {
                Bar b = bars[i];
                sb.AppendFormat("{0:yyyy-MM-dd HH:mm} {1} {2} {3} {4} {5}\n", b.Time, b.Open.ToString("0.###", ci), b.High.ToString("0.###", ci),
                    b.Low.ToString("0.###", ci), b.Close.ToString("0.###", ci), b.Volume.ToString("0", ci));
            }
            return sb.ToString();
        }

        static void AppendBi(StringBuilder sb, Bi b)
        {
            sb.AppendFormat("{0} {1:yyyy-MM-dd HH:mm} {2:0.###} → {3:yyyy-MM-dd HH:mm} {4:0.###}（{5:F2}%）{6}\n",
                b.Dir > 0 ? "向上" : "向下", b.StartTime, b.StartPrice, b.ShowEndTime, b.ShowEndPrice, b.ShowPct, b.Finished ? "" : "未完成");
        }

        static void AppendZs(StringBuilder sb, string title, ZhongShu z)
        {
            if (z == null) { sb.Append(title).Append("：无\n"); return; }
            sb.AppendFormat("{0}：{1:yyyy-MM-dd} 至 {2:yyyy-MM-dd}，ZG {3:0.###} ZD {4:0.###}，GG {5:0.###} DD {6:0.###}，{7} 笔{8}\n",
                title, z.StartTime, z.EndTime, z.ZG, z.ZD, z.GG, z.DD, z.BiCount, z.Finished ? "" : "（未完成）");
        }

        // ---- ai.ini：base_url / api_key / model ----
        static string SettingsPath() { return Path.Combine(AppConfig.BaseDir(), "ai.ini"); }

        void LoadSettings()
        {
            var kv = new Dictionary<string, string>();
            try
            {
                string path = SettingsPath();
                if (File.Exists(path))
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        int i = line.IndexOf('=');
                        if (i > 0) kv[line.Substring(0, i).Trim().ToLowerInvariant()] = line.Substring(i + 1).Trim();
                    }
            }
            catch (Exception ex) { ErrLog.Note("AiForm.LoadSettings", ex); }
            string url, key, model;
            kv.TryGetValue("base_url", out url); kv.TryGetValue("api_key", out key); kv.TryGetValue("model", out model);
            // 下拉先对上存过的地址（没存过就用第一个预置），再用存下的值覆盖
            int idx = string.IsNullOrEmpty(url) ? 1 : 0;
            for (int i = 0; i < AiClient.Presets.Length; i++) if (AiClient.Presets[i].BaseUrl == url) idx = i + 1;
            _cbPreset.SelectedIndex = idx;
            if (!string.IsNullOrEmpty(url)) _txtUrl.Text = url;
            if (!string.IsNullOrEmpty(model)) _txtModel.Text = model;
            _txtKey.Text = key ?? "";
        }

        void SaveSettings()
        {
            try
            {
                File.WriteAllText(SettingsPath(),
                    "base_url=" + _txtUrl.Text.Trim() + "\r\napi_key=" + _txtKey.Text.Trim() + "\r\nmodel=" + _txtModel.Text.Trim() + "\r\n",
                    Encoding.UTF8);
            }
            catch (Exception ex) { ErrLog.Note("AiForm.SaveSettings", ex); _lblStatus.Text = "设置保存失败：" + ex.Message; }
        }
    }
}
