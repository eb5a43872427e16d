using System;
using System.Collections.Generic;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 买点回算：每只票 × 每个周期，取最近 days 个交易日内【第一次】买点（一买/二买/三买/底背驰）按信号价买入，
    /// 拿到最近一个已收盘交易日的收盘价，算涨跌。
    /// </summary>
    public static class HistBuyPoint
    {
        public class Row
        {
            public string Code = "", Name = "", Period = "", FirstKind = "", Err = "";
            public DateTime FirstTime, Cutoff;
            public double FirstPrice, CutoffPrice;
            public double Ret;          // %
            public int HoldDays;        // 买点之后到截止日隔了几个交易日
        }

        static bool WantKind(SignalKind k)
        {
            return k == SignalKind.Buy1 || k == SignalKind.Buy2 || k == SignalKind.Buy3 || k == SignalKind.BottomDiv;
        }

        static bool TryPeriod(string name, out Period p)
        {
            foreach (Period x in Enum.GetValues(typeof(Period)))
                if (Periods.Name(x) == name) { p = x; return true; }
            p = Period.Day;
            return false;
        }

        public static List<Row> Analyze(List<WatchItem> watch, List<string> periodNames, int days, Action<string> log)
        {
            if (log == null) log = delegate { };
            var rows = new List<Row>();
            if (watch == null || periodNames == null) return rows;
            DateTime now = DateTime.Now;
            ChanEngine eng = ChanSelectionAnalysis.Engine();
            int n = 0;
            foreach (WatchItem w in watch)
            {
                n++;
                if (w == null || string.IsNullOrEmpty(w.Code)) continue;
                string code = w.Code, name = w.Name ?? "";
                log(string.Format("回算 {0}/{1} {2} ...", n, watch.Count, string.IsNullOrEmpty(name) ? code : name));

                // 日线定窗口起点和截止日
                List<Bar> day = null;
                string dayErr = "";
                try { day = MarketData.GetKline(code, Period.Day, Periods.DefaultLimit(Period.Day)); }
                catch (Exception ex) { dayErr = ex.Message; }
                List<Bar> dayClosed = day == null ? null : ChanMonitor.BarsForFormalSignals(day, Period.Day, now, code);
                if (dayClosed == null || dayClosed.Count == 0)
                {
                    foreach (string pn in periodNames)
                        rows.Add(new Row { Code = code, Name = name, Period = pn, Err = "日线取不到" + (dayErr.Length > 0 ? "：" + dayErr : "") });
                    continue;
                }
                Bar cut = dayClosed[dayClosed.Count - 1];
                DateTime from = dayClosed[Math.Max(0, dayClosed.Count - days)].Time.Date;

                foreach (string pn in periodNames)
                {
                    var row = new Row { Code = code, Name = name, Period = pn, Cutoff = cut.Time.Date, CutoffPrice = cut.Close };
                    rows.Add(row);
                    Period p;
                    if (!TryPeriod(pn, out p)) { row.Err = "不认识的周期 " + pn; continue; }
                    List<Bar> bars = day;
                    if (p != Period.Day)
                    {
                        try { bars = MarketData.GetKline(code, p, Periods.DefaultLimit(p)); }
                        catch (Exception ex) { row.Err = pn + "K线取不到：" + ex.Message; continue; }
                    }
                    if (bars == null || bars.Count == 0) { row.Err = pn + "K线取不到"; continue; }
                    List<Bar> formal = ChanMonitor.BarsForFormalSignals(bars, p, now, code);
                    ChanResult res;
                    try
                    {
                        res = eng.Compute(formal, code, pn);
                        ChanSignalTimeline.Attach(res, eng.Cfg, formal.Count);
                    }
                    catch (Exception ex) { row.Err = "缠论计算失败：" + ex.Message; continue; }
                    if (res.Signals.Count == 0) { row.Err = "没算出信号"; continue; }

                    Signal first = null;
                    foreach (Signal s in res.Signals)
                    {
                        if (!WantKind(s.Kind) || !SignalJournal.Formal(s) || s.Time.Date < from || s.Time.Date > row.Cutoff) continue;
                        if (first == null || s.Time < first.Time) first = s;
                    }
                    if (first == null || first.Price <= 0) { row.Err = "窗口内没有买点"; continue; }

                    row.FirstTime = first.Time;
                    row.FirstKind = Signal.KindName(first.Kind);
                    row.FirstPrice = first.Price;
                    row.Ret = (row.CutoffPrice / row.FirstPrice - 1) * 100;
                    foreach (Bar b in dayClosed)
                        if (b.Time.Date > first.Time.Date && b.Time.Date <= row.Cutoff) row.HoldDays++;
                }
            }
            log(string.Format("回算完成 · {0} 只 × {1} 个周期", watch.Count, periodNames.Count));
            return rows;
        }
    }
}
