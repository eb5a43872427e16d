using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using ChanAlert.Data;

namespace ChanAlert.App
{
    /// <summary>
    /// 大神组合详情：【持仓】（实盘总资产 + 持仓，带最近买入日期）、【调仓】（调仓流水）、【业绩分析】（详情 + 收益曲线）。
    /// 只有组合详情时（资产接口失败）只显示持仓。
    /// </summary>
    public class GuruHoldForm : Form
    {
        public GuruHoldForm(EmComboFeed.AssetInfo ai, string name, Dictionary<string, string> tradeDates,
                            EmComboFeed.Detail det, List<EmComboFeed.CurvePoint> curve, List<EmComboFeed.Change> chs)
        {
            Setup(name);
            var tabs = new TabControl { Dock = DockStyle.Fill };
            string head = string.Format("{0}    实盘总资产 {1}    持仓 {2} 只", name, EmComboFeed.FmtMoneyStatic(ai.TotalAssets), ai.Holdings.Count);
            tabs.TabPages.Add(Page("持仓", HoldList(ai.Holdings, tradeDates, ai.TotalAssets), head));
            if (chs != null) tabs.TabPages.Add(Page("调仓", ChangeList(chs), "最近 " + chs.Count + " 条调仓（按接口返回顺序）"));
            var perf = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White, Text = Performance(det, curve)
            };
            tabs.TabPages.Add(Page("业绩分析", perf, "组合详情 + 收益曲线"));
            Controls.Add(tabs);
        }

        /// <summary>兜底：只有组合详情里的持仓（没有金额）。</summary>
        public GuruHoldForm(EmComboFeed.Detail d)
        {
            string title = d.Name + (d.Nick.Length > 0 ? " · " + d.Nick : "");
            Setup(title);
            string head = title + "    持仓 " + d.Positions.Count + " 只（实盘金额没取到）";
            Controls.Add(HoldList(d.Positions, null, double.NaN));
            Controls.Add(Head(head));
        }

        void Setup(string name)
        {
            UiKit.EscClose(this);
            UiKit.ClampToScreen(this);
            UiKit.SetupForm(this, "大神持仓 · " + name, 820, 520);
            ShowInTaskbar = false;
        }

        static TabPage Page(string title, Control body, string head)
        {
            var page = new TabPage(title) { BackColor = Color.White };
            page.Controls.Add(body);
            page.Controls.Add(Head(head));
            return page;
        }

        static Label Head(string text)
        {
            return new Label { Dock = DockStyle.Top, Height = 28, Padding = new Padding(8, 6, 0, 0), Text = text, ForeColor = Color.FromArgb(60, 60, 65) };
        }

        static ListView NewList()
        {
            var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false };
            ListSort.Attach(lv);
            Ui.DoubleBuffer(lv);
            return lv;
        }

        static ListView HoldList(List<EmComboFeed.Pos> ps, Dictionary<string, string> tradeDates, double total)
        {
            var lv = NewList();
            lv.Columns.Add("代码", 80);
            lv.Columns.Add("名称", 100);
            lv.Columns.Add("仓位%", 70, HorizontalAlignment.Right);
            lv.Columns.Add("现价", 70, HorizontalAlignment.Right);
            lv.Columns.Add("成本", 70, HorizontalAlignment.Right);
            lv.Columns.Add("盈亏%", 70, HorizontalAlignment.Right);
            lv.Columns.Add("估算市值", 96, HorizontalAlignment.Right);
            lv.Columns.Add("最近买入", 96);
            var sorted = new List<EmComboFeed.Pos>(ps);
            sorted.Sort(delegate(EmComboFeed.Pos a, EmComboFeed.Pos b) { return b.Weight.CompareTo(a.Weight); });
            foreach (EmComboFeed.Pos p in sorted)
            {
                double pnl = p.Cost > 0 && p.Price > 0 ? (p.Price - p.Cost) / p.Cost * 100.0 : p.Pnl;
                var it = new ListViewItem(p.Code);
                it.SubItems.Add(p.Name);
                it.SubItems.Add(p.Weight.ToString("F2"));
                it.SubItems.Add(p.Price > 0 ? p.Price.ToString("F2") : "");
                it.SubItems.Add(p.Cost > 0 ? p.Cost.ToString("F2") : "");
                it.SubItems.Add(pnl.ToString("F2"));
                it.SubItems.Add(double.IsNaN(total) ? "" : EmComboFeed.FmtMoneyStatic(total * p.Weight / 100.0));
                string day;
                it.SubItems.Add(tradeDates != null && tradeDates.TryGetValue(p.Code, out day) ? day : "-");
                it.UseItemStyleForSubItems = false;
                it.SubItems[5].ForeColor = pnl >= 0 ? Color.FromArgb(210, 40, 40) : Color.FromArgb(20, 150, 70);
                lv.Items.Add(it);
            }
            return lv;
        }

        static ListView ChangeList(List<EmComboFeed.Change> chs)
        {
            var lv = NewList();
            lv.Columns.Add("调仓日期", 96);
            lv.Columns.Add("动作", 60);
            lv.Columns.Add("代码", 80);
            lv.Columns.Add("名称", 100);
            lv.Columns.Add("成交价", 74, HorizontalAlignment.Right);
            lv.Columns.Add("调后档位", 90);
            foreach (EmComboFeed.Change c in chs)
            {
                var it = new ListViewItem(string.IsNullOrEmpty(c.TradeDate) ? "-" : c.TradeDate);
                it.SubItems.Add(c.Action);
                it.SubItems.Add(c.Code);
                it.SubItems.Add(c.StockName);
                it.SubItems.Add(c.Price > 0 ? c.Price.ToString("F2") : "");
                it.SubItems.Add(c.Cwhj ?? "");
                it.ForeColor = (c.Action == "清仓" || c.Action == "减仓" || c.Action == "卖出") ? Color.FromArgb(20, 150, 70) : Color.FromArgb(210, 40, 40);
                lv.Items.Add(it);
            }
            return lv;
        }

        /// <summary>业绩文字：详情里的名称/作者/成立以来收益 + 曲线上的区间收益和最大回撤。</summary>
        static string Performance(EmComboFeed.Detail det, List<EmComboFeed.CurvePoint> curve)
        {
            var sb = new StringBuilder();
            if (det != null)
            {
                sb.AppendLine("组合：" + det.Name + (det.Nick.Length > 0 ? "    作者：" + det.Nick : ""));
                if (!double.IsNaN(det.Rate)) sb.AppendLine("成立以来收益：" + det.Rate.ToString("F2") + "%");
                sb.AppendLine();
            }
            if (curve == null || curve.Count < 2) { sb.AppendLine("收益曲线没取到。"); return sb.ToString(); }
            EmComboFeed.CurvePoint first = curve[0], last = curve[curve.Count - 1];
            sb.AppendLine(string.Format("收益曲线：{0:yyyy-MM-dd} 至 {1:yyyy-MM-dd}，{2} 个交易日", first.Date, last.Date, curve.Count));
            foreach (var w in new[] { new KeyValuePair<string, DateTime>("近1周", last.Date.AddDays(-7)),
                                      new KeyValuePair<string, DateTime>("近1月", last.Date.AddMonths(-1)),
                                      new KeyValuePair<string, DateTime>("近3月", last.Date.AddMonths(-3)),
                                      new KeyValuePair<string, DateTime>("近1年", last.Date.AddYears(-1)),
                                      new KeyValuePair<string, DateTime>("全程", DateTime.MinValue) })
            {
                var part = curve.FindAll(delegate(EmComboFeed.CurvePoint p) { return p.Date >= w.Value; });
                if (part.Count < 2) continue;
                double start = 1 + part[0].Rate / 100.0, end = 1 + last.Rate / 100.0;
                double peak = double.MinValue, mdd = 0;
                foreach (var p in part)
                {
                    double eq = 1 + p.Rate / 100.0;
                    if (eq > peak) peak = eq;
                    if (peak > 0) mdd = Math.Max(mdd, (peak - eq) / peak * 100.0);
                }
                sb.AppendLine(string.Format("{0}：收益 {1:F2}%，最大回撤 {2:F2}%", w.Key, start > 0 ? (end / start - 1) * 100.0 : 0, mdd));
            }
            return sb.ToString();
        }
    }
}
