using System;
using System.Collections.Generic;
using System.Text;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>个股体检：现价 + 资金 + 60日位置/均线 + 缠论各周期信号 + 共振 + 风险，汇总成一个 0~100 的数据面评分。</summary>
    public static class Checkup
    {
        /// <summary>体检的周期，顺序即显示顺序。</summary>
        static readonly Period[] CheckPeriods = { Period.M15, Period.M30, Period.M60, Period.Day };
        const int SignalsShown = 3;         // 每个周期列最近几个信号
        const double ResonanceDays = 3;     // 共振：两个周期同方向信号都在近 3 天内

        public class ScoreItem
        {
            public string Name = "", Reason = "";
            public int Got, Max;                // Max 0 = 不封顶（扣分项）
        }

        public class PeriodInfo
        {
            public string PeriodName = "", Err = "", BarRange = "";
            public List<Signal> Signals = new List<Signal>();
        }

        public class Report
        {
            public string Code = "", Name = "", Err = "", Level = "";
            public bool HasQuote, HasFund;
            public double Price, ChangePct;
            public double MainNet, MainPct, SuperNet, BigNet, MidNet, SmallNet;
            public double Pos60 = -1, High60, Low60, DistHigh60;
            public double Ma5, Ma10, Ma20, Chg5, Chg20;
            public int TotalScore;
            public List<ScoreItem> Scores = new List<ScoreItem>();
            public List<PeriodInfo> Periods = new List<PeriodInfo>();
            public List<string> Resonance = new List<string>();
            public List<string> Risks = new List<string>();
            public List<string> Notes = new List<string>();
        }

        public static Report Analyze(string code, string name, Action<string> log)
        {
            if (log == null) log = delegate { };
            var r = new Report { Code = code ?? "", Name = name ?? "" };
            DateTime now = DateTime.Now;

            log("读取行情 ...");
            try
            {
                Quote q = MarketData.GetQuote(code);
                if (q != null && q.Valid && q.Price > 0)
                {
                    r.HasQuote = true; r.Price = q.Price; r.ChangePct = q.ChangePct;
                    if (r.Name.Length == 0) r.Name = q.Name ?? "";
                }
            }
            catch (Exception ex) { r.Notes.Add("行情取不到：" + ex.Message); }

            log("读取主力资金 ...");
            try
            {
                string err;
                Dictionary<string, FundFlow.Flow> flows = FundFlow.Fetch(new List<string> { code }, out err);
                FundFlow.Flow f;
                if (flows != null && flows.TryGetValue(code, out f))
                {
                    r.HasFund = true;
                    r.MainNet = f.MainNet; r.MainPct = f.MainPct; r.SuperNet = f.SuperNet;
                    r.BigNet = f.BigNet; r.MidNet = f.MidNet; r.SmallNet = f.SmallNet;
                }
                else if (!string.IsNullOrEmpty(err)) r.Notes.Add("资金：" + err);
            }
            catch (Exception ex) { r.Notes.Add("资金取不到：" + ex.Message); }

            ChanEngine eng = ChanSelectionAnalysis.Engine();
            List<Bar> day = null;
            ChanResult dayRes = null;
            var latest = new Dictionary<Period, Signal>();
            foreach (Period p in CheckPeriods)
            {
                var pi = new PeriodInfo { PeriodName = ChanAlert.Data.Periods.Name(p) };
                r.Periods.Add(pi);
                log("计算 " + pi.PeriodName + " 缠论信号 ...");
                List<Bar> bars = null;
                try { bars = MarketData.GetKline(code, p, ChanAlert.Data.Periods.DefaultLimit(p)); }
                catch (Exception ex) { pi.Err = "K线取不到：" + ex.Message; continue; }
                if (bars == null || bars.Count == 0) { pi.Err = "K线取不到"; continue; }
                if (p == Period.Day) day = bars;
                List<Bar> formal = ChanMonitor.BarsForFormalSignals(bars, p, now, code);
                if (formal.Count < 20) { pi.Err = "K线太少（" + formal.Count + " 根）"; continue; }
                pi.BarRange = formal[0].Time.ToString("yyyy-MM-dd") + " ~ " + formal[formal.Count - 1].Time.ToString("MM-dd HH:mm")
                    + " · " + formal.Count + "根";
                ChanResult res;
                try
                {
                    res = eng.Compute(formal, code, pi.PeriodName);
                    ChanSignalTimeline.Attach(res, eng.Cfg, formal.Count);
                }
                catch (Exception ex) { pi.Err = "缠论计算失败：" + ex.Message; continue; }
                if (p == Period.Day) dayRes = res;
                var formalSigs = res.Signals.FindAll(SignalJournal.Formal);
                for (int i = Math.Max(0, formalSigs.Count - SignalsShown); i < formalSigs.Count; i++) pi.Signals.Add(formalSigs[i]);
                if (formalSigs.Count > 0) latest[p] = formalSigs[formalSigs.Count - 1];
            }

            if (!r.HasQuote && day == null) { r.Err = "行情和日线都取不到"; return r; }
            if (!r.HasQuote && day != null && day.Count > 0) r.Price = day[day.Count - 1].Close;
            if (day != null && day.Count >= 2) FillPosition(r, day);

            // 共振：近 3 天内两个以上周期的最新信号同方向
            foreach (bool buy in new[] { true, false })
            {
                var parts = new List<string>();
                foreach (Period p in CheckPeriods)
                {
                    Signal s;
                    if (!latest.TryGetValue(p, out s) || Signal.IsBuy(s.Kind) != buy) continue;
                    if ((now - s.EventTime).TotalDays > ResonanceDays) continue;
                    parts.Add(ChanAlert.Data.Periods.Name(p) + " " + Signal.KindName(s.Kind) + "(" + s.EventTime.ToString("MM-dd HH:mm") + ")");
                }
                if (parts.Count >= 2) r.Resonance.Add((buy ? "买入共振：" : "卖出共振：") + string.Join(" + ", parts.ToArray()));
            }

            ZhongShu zs = dayRes == null ? null : dayRes.LastZhongShu();
            if (zs != null) r.Notes.Add("日线最近中枢 " + zs.ZD.ToString("F2") + " ~ " + zs.ZG.ToString("F2"));
            FillRisks(r, zs);
            FillScores(r, latest);
            return r;
        }

        static void FillPosition(Report r, List<Bar> day)
        {
            int n = day.Count;
            double px = r.Price > 0 ? r.Price : day[n - 1].Close;
            double hi = 0, lo = double.MaxValue;
            for (int i = Math.Max(0, n - 60); i < n; i++)
            {
                if (day[i].High > hi) hi = day[i].High;
                if (day[i].Low > 0 && day[i].Low < lo) lo = day[i].Low;
            }
            if (hi <= 0 || lo == double.MaxValue) return;
            r.High60 = hi; r.Low60 = lo;
            r.Pos60 = hi > lo ? Math.Max(0, Math.Min(1, (px - lo) / (hi - lo))) : 0.5;
            r.DistHigh60 = (px / hi - 1) * 100;
            r.Ma5 = Ma(day, 5); r.Ma10 = Ma(day, 10); r.Ma20 = Ma(day, 20);
            r.Chg5 = n > 5 && day[n - 6].Close > 0 ? (px / day[n - 6].Close - 1) * 100 : 0;
            r.Chg20 = n > 20 && day[n - 21].Close > 0 ? (px / day[n - 21].Close - 1) * 100 : 0;
        }

        static double Ma(List<Bar> d, int k)
        {
            int n = Math.Min(k, d.Count);
            double s = 0;
            for (int i = d.Count - n; i < d.Count; i++) s += d[i].Close;
            return n > 0 ? s / n : 0;
        }

        static void FillRisks(Report r, ZhongShu zs)
        {
            if (r.Pos60 >= 0.85) r.Risks.Add("位置偏高：处在近60日区间 " + (r.Pos60 * 100).ToString("F0") + "% 处");
            if (r.Pos60 >= 0 && r.Chg5 > 12) r.Risks.Add("涨幅过大：近5日 +" + r.Chg5.ToString("F1") + "%");
            var broken = new List<string>();
            if (r.Pos60 >= 0 && r.Ma20 > 0 && r.Price < r.Ma20) broken.Add("跌破 MA20 " + r.Ma20.ToString("F2"));
            if (zs != null && zs.ZD > 0 && r.Price > 0 && r.Price < zs.ZD) broken.Add("跌破日线中枢下沿 " + zs.ZD.ToString("F2"));
            if (broken.Count > 0) r.Risks.Add("破位：现价 " + r.Price.ToString("F2") + " " + string.Join("，", broken.ToArray()));
            if (r.HasFund && FundFlow.MoodIsOutflow(r.MainPct))
                r.Risks.Add("资金流出：主力 " + FundFlow.Money(r.MainNet) + "（占比 " + r.MainPct.ToString("F2") + "%）");
        }

        /// <summary>
        /// 权重：趋势 20、位置 20、缠论信号 30、共振 10、资金 20，风险每条 -5（不封顶）。
        /// </summary>
        static void FillScores(Report r, Dictionary<Period, Signal> latest)
        {
            if (r.Pos60 >= 0)
            {
                int t = 0; var why = new List<string>();
                if (r.Price > r.Ma5) { t += 5; why.Add("价>MA5"); }
                if (r.Ma5 > r.Ma10) { t += 5; why.Add("MA5>MA10"); }
                if (r.Ma10 > r.Ma20) { t += 5; why.Add("MA10>MA20"); }
                if (r.Price > r.Ma20) { t += 5; why.Add("价>MA20"); }
                Add(r, "趋势（均线）", t, 20, why.Count == 0 ? "均线空头排列" : string.Join("，", why.ToArray()));
                int p = r.Pos60 <= 0.3 ? 20 : r.Pos60 <= 0.6 ? 14 : r.Pos60 < 0.85 ? 8 : 2;
                Add(r, "位置（60日）", p, 20, "处在区间 " + (r.Pos60 * 100).ToString("F0") + "%，越低越安全");
            }
            else
            {
                Add(r, "趋势（均线）", 0, 20, "日线取不到");
                Add(r, "位置（60日）", 0, 20, "日线取不到");
            }

            int sig = 0; var parts = new List<string>();
            foreach (Period p in CheckPeriods)
            {
                Signal s;
                if (!latest.TryGetValue(p, out s)) continue;
                parts.Add(ChanAlert.Data.Periods.Name(p) + Signal.KindName(s.Kind));
                if (Signal.IsBuy(s.Kind)) sig += SignalWeight(p);
            }
            Add(r, "缠论信号", sig, 30, parts.Count == 0 ? "各周期没有正式信号" : "最新：" + string.Join(" / ", parts.ToArray()) + "（买点计分：日线12 60分8 30分6 15分4）");

            bool buyRes = r.Resonance.Exists(x => x.StartsWith("买入"));
            Add(r, "共振", buyRes ? 10 : 0, 10, buyRes ? "多周期同时出买点" : "没有买入共振");

            if (r.HasFund)
            {
                int f = r.MainPct >= 3 ? 20 : r.MainPct >= 1 ? 15 : r.MainPct > -1 ? 10 : r.MainPct > -3 ? 5 : 0;
                Add(r, "资金", f, 20, "主力 " + FundFlow.Money(r.MainNet) + "，占比 " + r.MainPct.ToString("F2") + "% · " + FundFlow.Mood(r.MainPct));
            }
            else Add(r, "资金", 0, 20, "资金数据取不到");

            if (r.Risks.Count > 0) Add(r, "风险扣分", -5 * r.Risks.Count, 0, "命中 " + r.Risks.Count + " 条风险，每条 -5");

            int total = 0;
            foreach (ScoreItem it in r.Scores) total += it.Got;
            r.TotalScore = Math.Max(0, Math.Min(100, total));
            r.Level = r.TotalScore >= 80 ? "强" : r.TotalScore >= 65 ? "偏强" : r.TotalScore >= 50 ? "中性" : "偏弱";
        }

        static int SignalWeight(Period p)
        {
            switch (p)
            {
                case Period.Day: return 12;
                case Period.M60: return 8;
                case Period.M30: return 6;
                default: return 4;
            }
        }

        static void Add(Report r, string name, int got, int max, string reason)
        {
            r.Scores.Add(new ScoreItem { Name = name, Got = got, Max = max, Reason = reason });
        }

        /// <summary>纯文本版，复制到剪贴板用。</summary>
        public static string ToText(Report r)
        {
            var sb = new StringBuilder();
            sb.Append("【个股体检】").Append(string.IsNullOrEmpty(r.Name) ? r.Code : r.Name).Append(' ').Append(r.Code).AppendLine();
            if (r.Err.Length > 0) { sb.Append("体检失败：").Append(r.Err).AppendLine(); return sb.ToString(); }
            if (r.HasQuote) sb.AppendFormat("现价 {0:F2}  {1}{2:F2}%", r.Price, r.ChangePct >= 0 ? "+" : "", r.ChangePct).AppendLine();
            sb.AppendFormat("数据面评分 {0} / 100  {1}", r.TotalScore, r.Level).AppendLine();
            foreach (ScoreItem it in r.Scores)
                sb.Append("  ").Append(it.Name).Append(' ').Append(it.Max == 0 ? it.Got + " 分" : it.Got + "/" + it.Max)
                  .Append("  ").Append(it.Reason).AppendLine();
            sb.AppendLine("技术面：");
            foreach (PeriodInfo pi in r.Periods)
            {
                sb.Append("  ").Append(pi.PeriodName).Append("：");
                if (pi.Err.Length > 0) sb.Append(pi.Err);
                else if (pi.Signals.Count == 0) sb.Append("无信号");
                else
                    for (int k = 0; k < pi.Signals.Count; k++)
                        sb.Append(k > 0 ? " / " : "").Append(pi.Signals[k].Time.ToString("MM-dd HH:mm")).Append(' ').Append(Signal.KindName(pi.Signals[k].Kind));
                sb.AppendLine();
            }
            sb.Append("共振：").AppendLine(r.Resonance.Count == 0 ? "没有" : string.Join("；", r.Resonance.ToArray()));
            if (r.HasFund)
                sb.AppendFormat("资金：主力 {0}（{1:F2}%）超大单 {2} 大单 {3} 中单 {4} 小单 {5}",
                    FundFlow.Money(r.MainNet), r.MainPct, FundFlow.Money(r.SuperNet), FundFlow.Money(r.BigNet),
                    FundFlow.Money(r.MidNet), FundFlow.Money(r.SmallNet)).AppendLine();
            else sb.AppendLine("资金：取不到");
            if (r.Pos60 >= 0)
                sb.AppendFormat("位置：近60日 {0:F0}%（高 {1:F2} / 低 {2:F2}，距高点 {3:F1}%）MA5 {4:F2} MA10 {5:F2} MA20 {6:F2}；近5日 {7:+0.0;-0.0}% 近20日 {8:+0.0;-0.0}%",
                    r.Pos60 * 100, r.High60, r.Low60, r.DistHigh60, r.Ma5, r.Ma10, r.Ma20, r.Chg5, r.Chg20).AppendLine();
            else sb.AppendLine("位置：日线取不到");
            sb.Append("风险：").AppendLine(r.Risks.Count == 0 ? "没命中风险条件" : string.Join("；", r.Risks.ToArray()));
            foreach (string n in r.Notes) sb.Append("· ").AppendLine(n);
            sb.AppendLine("（只汇总行情数据，不构成买卖建议）");
            return sb.ToString();
        }
    }
}
