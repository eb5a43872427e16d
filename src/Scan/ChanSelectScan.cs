/*
 * Scans a pool of stock codes near the close for Chan-theory buy points. The pool is either the
 * watch list or recent limit-up stocks. For each code, Run builds a partial day bar from 5-minute
 * bars up to a cutoff, appends it to adjusted daily history and scores any suspected first buy or
 * newly visible buy into a ChanSelectRecord. Worker threads share one Result under a per-run lock;
 * a static name cache and a retry gate for the primary daily source sit under DailyLock. Later,
 * RefreshOutcomes and ReviewSuspected fill in entry price, close review and next-day outcome for
 * incomplete records. Finished 14:50 runs are cached as XML for a short time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;
using System.Diagnostics;

namespace ChanAlert.Scan
{
    public static class ChanSelectScan
    {
        /// <summary>
        /// Guards DailyNames, _namesDay and _dailyRetryAt, which are shared by every worker thread
        /// of every scan.
        /// </summary>
        private static readonly object DailyLock = new object();
        /// <summary>
        /// Maps a stock code to its quote name; Daily needs the name so Run can filter ST and
        /// delisting stocks.
        /// </summary>
        private static readonly Dictionary<string, string> DailyNames = new Dictionary<string, string>();
        /// <summary>
        /// UTC time before which Daily skips the primary HTTP daily source and goes straight to the
        /// backup; the default MinValue lets the first call try the primary.
        /// </summary>
        private static DateTime _dailyRetryAt;
        /// <summary>
        /// Local date the entries in DailyNames belong to; when it differs from today the cache is
        /// treated as empty and cleared on the next warm-up.
        /// </summary>
        private static DateTime _namesDay;

        /// <summary>
        /// Cooperative cancel flag checked between codes and inside NewlyVisible's loop; volatile
        /// so a flag set on the UI thread is seen by the workers without locking.
        /// </summary>
        public sealed class Stop { public volatile bool Requested; }
        /// <summary>
        /// Summary of one scan, serialized with XmlSerializer for the cache, so its members are
        /// public fields. Checked counts every claimed code, including failures and skips. Missing
        /// counts failures, Excluded counts ST or delisting names, and LatePool counts today-only
        /// codes not yet at limit-up by the cutoff.
        /// </summary>
        public sealed class Result
        {
            public DateTime Day, Cutoff; public int Pool, Checked, Missing, RecentBuys, OldBuys, Suspected, LatePool, Excluded, BackupDaily;
            public List<ChanSelectRecord> Rows = new List<ChanSelectRecord>(); public string Note = "";
            public bool Cancelled, Cached; public double Seconds; public DateTime SavedAt;
            public List<string> Errors = new List<string>();
        }

        /// <summary>
        /// Help text shown to the user; its numbers must stay in step with the code, e.g. the 46
        /// bars are MinuteEnds at a 14:50 cutoff, the 7 checks are Evaluate and the 0.20% cost is
        /// in Outcome. Its research figures are fixed text and are not computed here.
        /// </summary>
        public const string Rules =
 "【盘前一买观察池】使用上一交易日收盘数据提前找出疑似一买，开盘前即可查看；盘中只复查池内股票。\r\n" +
 "K线候选笔一买仍有效、公式量价资金通过、主动买大单通过三项同时成立后，标为“候选笔一买·大单共振”并只推送一次。大单共振不改变缠论确认状态；正式一买必须通过与K线及监控相同的结构和收K确认。\r\n\r\n" +
 "缠论选股、精选、K线和监控共用当前参数及行情源。【疑似一买】只读取K线上同一位置的候选笔一买，不另造一买。\r\n" +
 "14:50使用当时已完成的46根5分钟K线生成疑似候选；15:00收盘自动复核。收盘仍成立只表示‘收盘疑似成立’，右侧K线走出后才升级为正式一买。\r\n\r\n" +
 "量价位置精选须同时通过7项：\r\n" +
 "① 距信号价0%～8%；② 此后未跌破信号低点；③ 没有更新的卖点；\r\n" +
 "④ 收在开盘价之上、较昨收上涨并站上5日线；⑤ 当时累计量≥此前5日均量；\r\n" +
 "⑥ 收在当日高低点中位之上；⑦ 20日均线较5个交易日前不下降。\r\n\r\n" +
 "范围：此前15个交易日涨停股，加本次快照中的当日涨停股；仅今日入池的股票必须在判断截止时刻已达到涨停条件，收盘后才涨停不倒灌。\r\n" +
 "14:50前是盘中预览，不记入成绩。14:50起固定使用截至14:50的46根5分钟K线；盘后运行会明确标为回放。参考买价取14:50后那根5分钟K线的开盘价，14:55数据完成后才验证；涨停价不假定成交。\r\n\r\n" +
 "资金列为东财大单+超大单累计净额，只读取截止时刻之前的有效分时记录；缺失不等于零，不使用收盘资金替代尾盘资金。\r\n\r\n" +
 "主力建仓使用资金、位置和承接共振：主力/大单净流入占成交额达标、近期流入连续、价格仍在低位且K线有承接。抄底继续使用日线从运行低点反弹15%的技术公式。勾选一个时只看该类，两个都勾时显示命中任意一类。\r\n\r\n" +
 "次日盘中曾红/收盘红均相对入选当日收盘价；模拟收盘收益相对参考买价，扣往返0.20%成本。严格使用下一市场交易日，停牌、缺数据、除权待核实不混入已完成统计，一字跌停不假定卖出。\r\n\r\n" +
 "2026-09-28～10-27研究：全部当天新提示129个完整样本，盘中曾红104/129(80.62%)，收盘红38/129(29.46%)；量价精选仅2个完整样本，盘中曾红1/2，收盘红0/2。样本不足，80.62%不是本精选盈利胜率。上述研究采用此前15日涨停池，未包含本版新增的当日入池样本，不能直接代表扩大候选范围后的表现。下方历史统计仅使用本机保存记录，未运行日期不冒充实时发现记录。";

        /// <summary>
        /// Accepts only 8-character codes with the four listed prefixes: "sh600000" passes, while
        /// the index "sh000001" fails because its prefix is sh00.
        /// </summary>
        public static bool IsStock(string c)
        {
            return c != null && c.Length == 8 && (c.StartsWith("sh60") || c.StartsWith("sh68") || c.StartsWith("sz00") || c.StartsWith("sz30"));
        }

        private static bool Buy(Signal s)
        {
            return s.Kind == SignalKind.Buy1 || s.Kind == SignalKind.Buy2 || s.Kind == SignalKind.Buy3;
        }

        /// <summary>
        /// Identity of a signal by kind and calendar day only, so the same signal found again after
        /// recomputation, even with a shifted time or price, counts as already seen.
        /// </summary>
        internal static string Key(Signal s) { return ((int)s.Kind) + "|" + s.Time.Date.Ticks; }

        /// <summary>
        /// Returns the last up to 800 of the first count rows as a new list, so callers can append
        /// without touching the source; count 900 gives rows 100..899, while count 120 gives all
        /// 120.
        /// </summary>
        internal static List<Bar> Window(List<Bar> rows, int count)
        {
            int first = Math.Max(0, count - 800);
            return rows.GetRange(first, count - first);
        }

        /// <summary>
        /// Mean close of the count bars ending at index end, inclusive; end=idx and count=5
        /// averages idx-4..idx, which includes today's partial bar.
        /// </summary>
        private static double Avg(List<Bar> rows, int end, int count)
        {
            return rows.Skip(end - count + 1).Take(count).Average(x => x.Close);
        }

        /// <summary>
        /// Sanity check for a bar: positive low, high at or above low, open and close inside the
        /// range with a 0.011 tolerance for rounding, positive volume and a finite close.
        /// </summary>
        internal static bool Valid(Bar b)
        {
            return b != null && b.Low > 0 && b.High >= b.Low && b.Open >= b.Low - 0.011 && b.Open <= b.High + 0.011
                && b.Close >= b.Low - 0.011 && b.Close <= b.High + 0.011 && b.Volume > 0 && !double.IsNaN(b.Close) && !double.IsInfinity(b.Close);
        }

        /// <summary>
        /// Also accepts a zero-volume 5-minute bar whose open, high, low and close are one equal
        /// positive price, since a quiet interval can be reported that way.
        /// </summary>
        private static bool ValidMinute(Bar b)
        {
            return Valid(b) || (b != null && b.Volume == 0 && b.Open > 0 && !double.IsInfinity(b.Open) &&
                b.Open == b.Close && b.Close == b.High && b.High == b.Low);
        }

        /// <summary>
        /// Returns the end time of the last complete 5-minute bar. At or after 14:50, including
        /// after the close, it is fixed at 14:50. Lunch minutes 691..784 clamp to 11:30, then the
        /// value floors to 5 minutes. Examples: 10:47 gives 645 and then 10:45; 12:10 gives 11:30;
        /// 13:07 gives 785, i.e. 13:05. Run rejects results before 9:35.
        /// </summary>
        public static DateTime Cutoff(DateTime day, DateTime now)
        {
            DateTime afterClose = day.Date.AddHours(14).AddMinutes(50);
            if (now >= afterClose) {
                return afterClose;
            }

            int m = now.Hour * 60 + now.Minute;
            if (m > 690 && m < 785) {
                m = 690;
            }
            m = m / 5 * 5;
            return day.Date.AddMinutes(m);
        }

        /// <summary>
        /// Lists the 48 bar end times of a session, 9:35..11:30 for i=1..24 and 13:05..15:00 for
        /// i=25..48, keeping those at or before the cutoff; a 14:50 cutoff yields 24+22=46.
        /// </summary>
        internal static List<DateTime> MinuteEnds(DateTime day, DateTime cutoff)
        {
            List<DateTime> ends = new List<DateTime>();
            for (int i = 1; i <= 48; i++) {
                DateTime t = i <= 24 ? day.AddMinutes(9 * 60 + 30 + i * 5) : day.AddMinutes(13 * 60 + (i - 24) * 5);
                if (t <= cutoff) {
                    ends.Add(t);
                }
            }
            return ends;
        }

        /// <summary>
        /// Folds the day's 5-minute bars up to the cutoff into one daily bar. Each slot of
        /// MinuteEnds must be present exactly once and must pass ValidMinute; otherwise the result
        /// is null. Prices are multiplied by factor and volume is divided by volumeDivisor.
        /// </summary>
        public static Bar PartialDay(List<Bar> minute, DateTime day, DateTime cutoff, double factor, double volumeDivisor)
        {
            List<DateTime> expected = MinuteEnds(day, cutoff);
            List<Bar> rows = minute.Where(x => x.Time.Date == day && x.Time <= cutoff).OrderBy(x => x.Time).ToList();
            // A source may label the last morning bar 13:00 instead of 11:30; when there is no
            // 11:30 bar and exactly one 13:00 bar, the expected list swaps them so the slot match
            // still succeeds.
            if (cutoff >= day.AddHours(13) && !rows.Any(x => x.Time == day.AddMinutes(690)) && rows.Count(x => x.Time == day.AddHours(13)) == 1) {
                expected.Remove(day.AddMinutes(690));
                expected.Add(day.AddHours(13));
                expected.Sort();
            }
            // Requiring equal counts catches both missing and extra bars before the pairwise
            // timestamp check.
            if (factor <= 0 || volumeDivisor <= 0 || expected.Count == 0 || rows.Count != expected.Count) {
                return null;
            }
            for (int i = 0; i < rows.Count; i++) {
                if (rows[i].Time != expected[i] || !ValidMinute(rows[i])) {
                    return null;
                }
            }
            // ValidMinute lets zero-volume bars through, so a window made only of such bars is
            // rejected here.
            if (rows.Sum(x => x.Volume) <= 0) {
                return null;
            }
            // Open comes from the first bar, close from the last, high and low from the extremes;
            // Amount is summed unscaled.
            return new Bar(day, rows[0].Open * factor, rows.Max(x => x.High) * factor,
                rows.Min(x => x.Low) * factor, rows[rows.Count - 1].Close * factor,
                rows.Sum(x => x.Volume) / volumeDivisor, rows.Sum(x => x.Amount));
        }

        /// <summary>
        /// Parses the HTTP daily reply: the name is element 1 of qt.&lt;code&gt;, and the rows come
        /// from qfqday when adjusted (falling back to day) or from day. Each row is read as date,
        /// open, close, high, low, volume. Any short row, bad date, non-positive low, inverted
        /// range or repeated date throws. Output is sorted by date and has Amount 0.
        /// </summary>
        public static List<Bar> ParseDaily(string json, string code, bool adjusted, out string name)
        {
            Js q = Js.Parse(json)["data"][code];
            name = q["qt"][code][1].AsString();
            Js a = q[adjusted ? "qfqday" : "day"];
            if (!a.IsArr) { if (adjusted) a = q["day"]; }
            if (!a.IsArr) {
                throw new IOException("日线接口没有返回数据");
            }
            SortedDictionary<DateTime, Bar> byDay = new SortedDictionary<DateTime, Bar>();
            foreach (Js r in a.Arr) {
                DateTime day;
                if (r.Count < 6 || !DateTime.TryParse(r[0].AsString(), out day)) {
                    throw new IOException("日线日期无效");
                }
                Bar b = new Bar(day.Date, r[1].AsDouble(), r[3].AsDouble(), r[4].AsDouble(), r[2].AsDouble(), r[5].AsDouble(), 0);
                if (b.Low <= 0 || b.High < b.Low || byDay.ContainsKey(day.Date)) {
                    throw new IOException("日线异常或日期重复");
                }
                byDay[day.Date] = b;
            }
            return byDay.Values.ToList();
        }

        internal static List<Bar> Daily(string code, bool adj, out string name)
        {
            return Daily(code, adj, 900, out name);
        }

        /// <summary>
        /// Fetches quotes for all codes in one batch outside the lock, then stores their non-blank
        /// names; the cache is reset first when the stored day is not today.
        /// </summary>
        private static void WarmNames(List<string> codes)
        {
            Dictionary<string, Quote> q = MarketData.GetQuotes(codes);
            lock (DailyLock) {
                if (_namesDay != DateTime.Today) { DailyNames.Clear(); _namesDay = DateTime.Today; }
                foreach (KeyValuePair<string, Quote> item in q) {
                    if (!string.IsNullOrWhiteSpace(item.Value.Name)) {
                        DailyNames[item.Key] = item.Value.Name;
                    }
                }
            }
        }

        internal static List<Bar> Daily(string code, bool adj, int count, out string name)
        {
            bool fallback;
            return Daily(code, adj, count, out name, out fallback);
        }

        /// <summary>
        /// Adjusted stock bars come from MarketData.GetKline, the source shared with the K-line
        /// view, and only that path returns without touching the HTTP sources. The index and
        /// unadjusted requests try the HTTP source, then its proxy, then a backup source. Whenever
        /// the backup is used, fallback is set. A blank name throws, because Run's ST and delisting
        /// filter depends on it.
        /// </summary>
        internal static List<Bar> Daily(string code, bool adj, int count, out string name, out bool fallback)
        {
            fallback = false;
            if (adj && code != "sh000001") {
                List<Bar> rows = MarketData.GetKline(code, Period.Day, count);
                if (rows == null || rows.Count == 0) {
                    throw new IOException("当前K线数据源未返回日线"); }
                lock (DailyLock) {
                    DailyNames.TryGetValue(code, out name);
                }
                if (string.IsNullOrWhiteSpace(name)) {
                    Quote q = MarketData.GetQuote(code); name = q == null ? "" : q.Name;
                }
                if (string.IsNullOrWhiteSpace(name)) {
                    throw new IOException("名称缺失，无法核验ST/退市过滤");
                }
                return rows;
            }
            string param = code + ",day,,," + count + "," + (adj ? "qfq" : "");
            string url = "https://web.ifzq.gtimg.cn/appstock/app/fqkline/get?param=" + param;
            // Raises the per-host connection limit to four so the four scan workers can request
            // daily bars from this host at the same time.
            ServicePoint point = ServicePointManager.FindServicePoint(new Uri(url));
            if (point.ConnectionLimit < 4) {
                point.ConnectionLimit = 4;
            }
            bool tryPrimary;
            lock (DailyLock) {
                // Read under the lock because a worker may be setting the retry time.
                tryPrimary = DateTime.UtcNow >= _dailyRetryAt;
            }
            // A failure of the direct URL retries once through the proxy; any exception from the
            // proxy or from ParseDaily falls to the catch below.
            if (tryPrimary) try {
                string json;
                try {
                    json = MarketData.HttpGet(url, "https://gu.qq.com/");
                } catch {
                    json = MarketData.HttpGet("https://proxy.finance.qq.com/ifzqgtimg/" +
                        "appstock/app/fqkline/get?param=" + param, "https://gu.qq.com/");
                }
                return ParseDaily(json, code, adj, out name);
            } catch (Exception ex) {
                // The 5-minute back-off is global, so one failure sends every code on every thread
                // to the backup source until it expires.
                lock (DailyLock) { _dailyRetryAt = DateTime.UtcNow.AddMinutes(5); }
                ErrLog.Note("ChanSelect.DailyFallback", ex);
            }
            fallback = true;

            List<Bar> bars;
            string src;
            if (code == "sh000001") {
                bars = new SinaSource().Fetch(code, Period.Day, count, out src);
                name = "上证指数";
                // At least 16 index bars are required because Run needs 16 trading days for its
                // calendar.
                if (bars == null || bars.Count < 16) {
                    throw new IOException("交易日历源读取失败：" + src);
                }
            } else {
                bars = Tdx7709.GetKline(code.Substring(2), Period.Day, count, out src,
                    code.StartsWith("sh") ? 1 : 0, adj ? 1 : 0);
                // src carries the backup's message; an empty-page message is tolerated, while any
                // other non-empty message counts as failure.
                if (bars == null || bars.Count == 0 || (!string.IsNullOrEmpty(src) && src != "该页返回空")) {
                    throw new IOException("日线备用源读取失败：" + src);
                }
                lock (DailyLock) {
                    // Only a name cached today is trusted; otherwise a single-code warm-up is
                    // tried before giving up.
                    if (_namesDay != DateTime.Today || !DailyNames.TryGetValue(code, out name)) {
                        name = "";
                    }
                }
                if (name.Length == 0) {
                    WarmNames(new List<string>{code});
                    lock (DailyLock) {
                        if (!DailyNames.TryGetValue(code, out name)) {
                            name = "";
                        }
                    }
                    if (string.IsNullOrWhiteSpace(name)) {
                        throw new IOException("名称缺失，无法核验ST/退市过滤");
                    }
                }
            }
            return NormalizeBackupDaily(bars, code);
        }

        /// <summary>
        /// Truncates times to dates and rejects empty, inverted, non-positive or duplicate-day
        /// bars. Volume is divided by 100 except for the index and sh68 codes, the same divisor Run
        /// passes to PartialDay for minute bars.
        /// </summary>
        internal static List<Bar> NormalizeBackupDaily(List<Bar> bars, string code)
        {
            double factor = (code == "sh000001" || code.StartsWith("sh68")) ? 1.0 : 100.0;
            SortedDictionary<DateTime, Bar> byDay = new SortedDictionary<DateTime, Bar>();
            foreach (Bar b in bars) {
                if (b.Time == DateTime.MinValue || b.Low <= 0 || b.High < b.Low || byDay.ContainsKey(b.Time.Date)) {
                    throw new IOException("备用日线异常或日期重复");
                }
                byDay.Add(b.Time.Date, new Bar(b.Time.Date, b.Open, b.High, b.Low, b.Close, b.Volume / factor, b.Amount));
            }
            return byDay.Values.ToList();
        }

        /// <summary>
        /// Trading days come from the daily bars, with no future dates. Today is added on a weekday
        /// from 9:35 when the live index data has a valid bar dated today. Example: on Monday at
        /// 10:00, with daily bars ending Friday and a 9:35 index bar present, Monday becomes the
        /// last day.
        /// </summary>
        internal static List<DateTime> ResolveCalendar(IEnumerable<DateTime> dailyDays, DateTime now, List<Bar> liveIndex)
        {
            List<DateTime> days = dailyDays.Select(x => x.Date).Where(x => x.Date <= now.Date).Distinct().OrderBy(x => x).ToList();
            bool wd = now.DayOfWeek != DayOfWeek.Saturday && now.DayOfWeek != DayOfWeek.Sunday;
            bool liveStarted = liveIndex != null && liveIndex.Any(x => x.Time.Date == now.Date && ValidMinute(x));
            if (wd && now.TimeOfDay >= new TimeSpan(9, 35, 0)) {
                if (liveStarted && !days.Contains(now.Date)) {
                    days.Add(now.Date);
                }
            }
            days.Sort();
            return days;
        }

        /// <summary>
        /// Returns the newest fresh buy signal that exists only because today's partial bar was
        /// appended. It first computes on the previous bars plus the partial bar. Then it
        /// recomputes the history ending at previous.Count, previous.Count-1 and so on, down to
        /// max(120, Count-22), removing any signal whose Key already appears. With 500 bars that is
        /// ends 500..478, 23 recomputations. current is left null when stopped.
        /// </summary>
        public static Signal NewlyVisible(List<Bar> previous, Bar partial, string code, Stop stop,
            out ChanResult current, DateTime? asOf = null)
        {
            current = null;
            if (stop != null && stop.Requested) {
                return null;
            }

            ChanEngine engine = ChanSelectionAnalysis.Engine();
            List<Bar> baseBars = Window(previous, previous.Count);
            baseBars.Add(partial);
            // Window already returns at most 800 bars, so after the append at most one old bar has
            // to go to keep the engine input at 800.
            if (baseBars.Count > 800) {
                baseBars.RemoveAt(0);
            }
            current = ChanSelectionAnalysis.Compute(baseBars,
                code, asOf ?? DateTime.Now, true);
            ChanResult calc = current;
            // calc is a copy of the out parameter because a lambda cannot capture an out
            // parameter.
            List<Signal> newSignals = current.Signals.Where(s => Buy(s) && calc.IsFresh(s, 10))
                .OrderByDescending(s => s.Time).ThenByDescending(s => (int)s.Kind).ToList();
            if (newSignals.Count == 0) {
                return null;
            }

            // With fewer than 120 previous bars the loop does not run and the newest fresh signal
            // is returned unfiltered.
            for (int end = previous.Count; end >= Math.Max(120, previous.Count - 22); end--) {
                if (stop != null && stop.Requested) {
                    current = null;
                    return null;
                }
                HashSet<string> seen = new HashSet<string>(engine.Compute(Window(previous, end),
                    code, "日线").Signals.Select(Key));
                newSignals.RemoveAll(s => seen.Contains(Key(s)));
                if (newSignals.Count == 0) {
                    return null;
                }
            }
            return newSignals.FirstOrDefault();
        }

        /// <summary>
        /// Picks the newest chart Buy1 dated on the given day that is still provisional or awaits
        /// structure confirmation; it returns a copy so callers can edit it, plus its power ratio,
        /// or -1 when there is none.
        /// </summary>
        public static Signal SuspectedBuy1(ChanResult current, DateTime day, out double powerRatio)
        {
            powerRatio = -1;
            if (current == null) return null;
            Signal candidate = current.ChartSignals(false)
                .Where(s => s.Kind == SignalKind.Buy1 && s.Time.Date == day.Date
                    && (s.IsProvisional || s.RequiresStructureConfirmation)).OrderByDescending(s => s.Time).FirstOrDefault();
            if (candidate == null) return null;
            powerRatio = candidate.PowerRatio;
            return candidate.Copy();
        }

        /// <summary>
        /// Tries each of the last tradingDays bar dates, newest first, and returns the first
        /// suspected Buy1; with 200 bars and tradingDays 3 it checks bars 199, 198 and 197.
        /// </summary>
        public static Signal RecentSuspectedBuy1(ChanResult current, int tradingDays, out double powerRatio)
        {
            powerRatio = -1;
            if (current == null || current.Bars == null || current.Bars.Count == 0 || tradingDays <= 0) return null;
            int start = Math.Max(0, current.Bars.Count - tradingDays);
            for (int i = current.Bars.Count - 1; i >= start; i--) {
                Signal s = SuspectedBuy1(current, current.Bars[i].Time.Date, out powerRatio);
                if (s != null) return s;
            }
            powerRatio = -1;
            return null;
        }

        /// <summary>
        /// Scores a signal with the seven checks; Passed is 7 minus the failures. input ends with
        /// today's partial bar in adjusted prices, so Reference divides by factor to return to the
        /// raw price scale of the minute bars. Tail is true only for the fixed 14:50 cutoff, and
        /// only tail rows later get an entry price.
        /// </summary>
        public static ChanSelectRecord Evaluate(string code, string name, Signal signal, List<Bar> input,
            ChanResult result, DateTime cutoff, DateTime now, double factor)
        {
            Bar last = input[input.Count - 1];
            int idx = input.Count - 1;
            bool formal = SignalJournal.Formal(signal);
            ChanSelectRecord r = new ChanSelectRecord { Code = code, Name = name,
                Kind = (formal ? "笔" : "候选·笔") + Signal.KindName(signal.Kind), KindId = (int)signal.Kind, Day = last.Time.Date,
                Anchor = signal.Time.Date, AnchorPrice = signal.Price, Cutoff = cutoff,
                FirstSeen = now, Reference = last.Close / factor, Tail = cutoff.TimeOfDay == new TimeSpan(14, 50, 0),
                Outcome = "次日待完成", FormalConfirmed = formal, ConfirmedAt = signal.ConfirmedAt,
                SignalState = formal ? "正式信号已确认" : "日线未确认，盘中候选" };
            // Gap example: signal price 10.00 and close 10.50 give 5.0 and pass, while a close of
            // 10.90 gives 9.0 and fails the 0..8 range.
            r.Gap = 100.0 * (last.Close / signal.Price - 1.0);
            // Averages the five full days before today (idx-5..idx-1), so today's cumulative
            // volume up to the cutoff is compared with whole-day volumes.
            double prev5 = input.Skip(idx - 5).Take(5).Average(x => x.Volume);
            r.VolumeRatio = prev5 > 0 ? last.Volume / prev5 : 0;
            List<string> fail = new List<string>();
            if (r.Gap < 0 || r.Gap > 8) {
                fail.Add("距买点超0～8%");
            }
            // The support check uses a 0.011 tolerance and looks only at days after the signal's
            // day.
            if (input.Any(x => x.Time.Date > signal.Time.Date && x.Low < signal.Price - 0.011)) {
                fail.Add("跌破信号低点");
            }
            // Only sells strictly later than the signal count; EvaluateSuspected also counts sells
            // at the same time.
            if (result.Signals.Any(s => s.Time > signal.Time && (s.Kind == SignalKind.Sell1 || s.Kind == SignalKind.Sell2 ||
                s.Kind == SignalKind.Sell3 || s.Kind == SignalKind.TopDiv))) {
                fail.Add("出现更新卖点");
            }
            // Fails when today is a down candle, does not close above yesterday's close, or closes
            // below the 5-day mean that includes today.
            if (last.Close < last.Open || last.Close <= input[idx - 1].Close || last.Close < Avg(input, idx, 5)) {
                fail.Add("量价未转强");
            }
            if (r.VolumeRatio < 1) {
                fail.Add("累计量不足5日均量");
            }
            if (last.Close < (last.High + last.Low) / 2.0) {
                fail.Add("冲高回落");
            }
            // Compares the 20-day mean ending today with the one ending five bars earlier.
            if (Avg(input, idx, 20) < Avg(input, idx - 5, 20)) {
                fail.Add("20日线下降");
            }
            r.Technical = fail.Count == 0;
            r.Passed = 7 - fail.Count;
            r.Reason = r.Technical ? "7项通过：位置、支撑、结构、量价、量能、回落、趋势" : string.Join("；", fail.ToArray());
            // Sets BottomCatch and clears MainBuild, so SetFund must run after this to set
            // MainBuild.
            SetTroughFlags(r, input);
            r.EntryState = r.Tail ? "待14:55分钟确认" : "预览不计成绩";
            return r;
        }

        /// <summary>
        /// Lighter scoring for a suspected first buy: three checks, with a 0.8 volume ratio, and
        /// Passed is 3 minus the failures. KindId is fixed at 1, which ReviewSuspected later
        /// matches against formal signals.
        /// </summary>
        public static ChanSelectRecord EvaluateSuspected(string code, string name, Signal signal,
            List<Bar> input, ChanResult result, DateTime cutoff, DateTime now, double factor, double powerRatio)
        {
            Bar last = input[input.Count - 1];
            int idx = input.Count - 1;
            ChanSelectRecord r = new ChanSelectRecord { Code = code, Name = name, Kind = "疑似一买", KindId = 1,
                Day = last.Time.Date, Anchor = signal.Time.Date, AnchorPrice = signal.Price, Cutoff = cutoff,
                FirstSeen = now, Reference = last.Close / factor, Tail = cutoff.TimeOfDay == new TimeSpan(14, 50, 0),
                Outcome = "15:00待复核；次日待完成", SuspectedBuy1 = true, PowerRatio = powerRatio,
                SignalState = cutoff.TimeOfDay == new TimeSpan(14, 50, 0) ? "14:50疑似一买" : "盘中疑似一买" };
            r.Gap = 100.0 * (last.Close / signal.Price - 1.0);
            double prev5 = input.Skip(idx - 5).Take(5).Average(x => x.Volume);
            r.VolumeRatio = prev5 > 0 ? last.Volume / prev5 : 0;
            List<string> fail = new List<string>();
            if (last.Close < last.Open) fail.Add("未收复当日开盘价");
            if (r.VolumeRatio < 0.8) fail.Add("截止量不足5日均量的80%");
            if (result.Signals.Any(s => s.Time >= signal.Time && (s.Kind == SignalKind.Sell1 || s.Kind == SignalKind.Sell2 ||
                s.Kind == SignalKind.Sell3 || s.Kind == SignalKind.TopDiv))) {
                fail.Add("同期出现反向卖点");
            }
            r.Passed = 3 - fail.Count;
            r.Technical = fail.Count == 0;
            r.Reason = r.Technical ? "K线候选笔一买；收复开盘、量能、无反向卖点3项通过"
                : string.Join("；", fail.ToArray());
            SetTroughFlags(r, input);
            r.EntryState = r.Tail ? "待14:55分钟确认" : "盘中预览不计成绩";
            return r;
        }

        /// <summary>
        /// Needs at least 8 bars. PercentTroughs.Confirmed fills state with bar indices of troughs
        /// confirmed by a 15% rebound, and BottomCatch is true when one of them falls on the
        /// record's day.
        /// </summary>
        internal static void SetTroughFlags(ChanSelectRecord row, List<Bar> bars)
        {
            if (row == null || bars == null || bars.Count < 8) { return; }
            Dictionary<int, int> state = new Dictionary<int, int>();
            double ignored;
            PercentTroughs.Confirmed(bars, 0.15, state, out ignored);
            // MainBuild is reset here and may only be set again by SetFund with bars.
            row.MainBuild = false;
            row.BottomCatch = state.Values.Any(i => i >= 0 && i < bars.Count
                && bars[i].Time.Date == row.Day.Date);
        }

        /// <summary>
        /// Without bars only the fund fields are filled and MainBuild is not evaluated.
        /// </summary>
        public static void SetFund(ChanSelectRecord r, IntradayFundFlow.Snapshot snap)
        {
            SetFund(r, snap, null);
        }

        /// <summary>
        /// Uses the last fund-flow point of the record's day at or before the cutoff, and only if
        /// it is no more than 120 seconds older. MainBuild also needs all of the following: at
        /// least 20 bars, positive net, net at least 2% of today's amount, a low zone, and a close
        /// in the upper 65% of the day's range.
        /// </summary>
        public static void SetFund(ChanSelectRecord r, IntradayFundFlow.Snapshot snap, List<Bar> bars)
        {
            if (snap == null || snap.DailySummary || !string.IsNullOrEmpty(snap.Error)) return;
            IntradayFundFlow.Point p = snap.Points.Where(x => x.At.Date == r.Day && x.At <= r.Cutoff)
                .OrderBy(x => x.At).LastOrDefault();
            if (p == null || (r.Cutoff - p.At).TotalSeconds > 120) return;
            r.HasFund = true; r.MainNet = p.MainNet; r.FundAt = p.At;
            if (bars == null || bars.Count < 20 || p.MainNet <= 0) { return; }
            Bar b = bars[bars.Count - 1];
            // Example: a net of 5,000,000 on an amount of 200,000,000 is 2.5%, which passes the 2%
            // gate but not the 3% alternative, so such a row needs acceleration.
            double ratio = b.Amount > 0 ? p.MainNet / b.Amount * 100.0 : 0;
            if (ratio < 2 || !MainBuildLayer.IsLowZone(bars, bars.Count - 1, Period.Day)) { return; }
            double range = b.High - b.Low;
            if (range > 0 && (b.Close - b.Low) / range < 0.35) { return; }
            List<IntradayFundFlow.Point> ps = snap.Points.Where(x => x.At.Date == r.Day && x.At <= r.Cutoff).OrderBy(x => x.At).ToList();
            int acceleration = 0;
            // Looks at up to the last three consecutive point-to-point changes; two or more rises
            // in net count as acceleration.
            for (int i = ps.Count - 1, n = 0; i > 0 && n < 3; i--, n++) {
                if (ps[i].MainNet - ps[i - 1].MainNet > 0) { acceleration++; }
            }
            bool sustained = p.SuperNet > 0 && p.BigNet > 0;
            r.MainBuild = acceleration >= 2 || (sustained && ratio >= 3);
        }

        /// <summary>
        /// Daily price limit fraction: 20% for sh68 and sz30 codes, 10% for the rest.
        /// </summary>
        internal static double Limit(string code)
        {
            return code.StartsWith("sh68") || code.StartsWith("sz30") ? 0.20 : 0.10;
        }

        public static void SetEntry(ChanSelectRecord r, List<Bar> minutes, double previousClose, DateTime now)
        {
            // 只验证14:50之后的开盘价；若该5分钟K线涨停，不虚构成交。
            if (!r.Tail || r.Entry > 0 || now < r.Day.AddHours(14).AddMinutes(55)) {
                return;
            }
            // Bars are labelled by their end time, so the 14:55 bar is the one that opens right
            // after 14:50.
            Bar q = minutes.FirstOrDefault(x => x.Time == r.Day.AddHours(14).AddMinutes(55));
            if (!Valid(q) || previousClose <= 0) {
                r.EntryState = "缺成交分钟/昨收"; return;
            }
            // Example: a previous close of 10.00 with a 10% limit gives 11.00, so an open of
            // 10.995 or higher gets no entry.
            double limit = Math.Round(previousClose * (1 + Limit(r.Code)), 2, MidpointRounding.AwayFromZero);
            if (q.Open >= limit - 0.005) {
                r.EntryState = "涨停价不假定买入"; return;
            }
            r.Entry = q.Open;
            r.EntryState = "14:50后开盘参考价";
        }

        /// <summary>
        /// Fills the next-day result once the data allows. It waits for 15:02 on the next calendar
        /// day, valid raw bars on both days and matching adjustment, and it needs an entry price.
        /// Each unmet condition leaves a reason in Outcome without setting Complete, so a later
        /// call can retry.
        /// </summary>
        public static void Outcome(ChanSelectRecord r, List<Bar> raw, List<Bar> adj, List<DateTime> calendar, DateTime now)
        {
            if (r.Complete) {
                return;
            }
            Bar day = raw.FirstOrDefault(b => b.Time.Date == r.Day);
            // The day close is recorded only after 15:02, so an intraday bar is not taken as the
            // close.
            if (day != null && now >= r.Day.AddHours(15).AddMinutes(2)) {
                r.DayClose = day.Close;
            }
            // FirstOrDefault yields DateTime.MinValue when the calendar has no later day, which is
            // handled as still waiting.
            r.NextDay = calendar.FirstOrDefault(d => d > r.Day);
            if (r.NextDay == DateTime.MinValue || now < r.NextDay.AddHours(15).AddMinutes(2)) {
                r.Outcome = "次日待收盘"; return;
            }
            Bar next = raw.FirstOrDefault(b => b.Time.Date == r.NextDay);
            if (!Valid(day) || !Valid(next)) {
                r.Outcome = "次日缺行情/停牌"; return;
            }
            Bar aday = adj.FirstOrDefault(b => b.Time.Date == r.Day);
            Bar anext = adj.FirstOrDefault(b => b.Time.Date == r.NextDay);
            // The adjusted-to-raw close ratio must be the same on both days within 0.2%; a change
            // means an ex-rights event between them, which would skew the return.
            if (aday == null || anext == null || Math.Abs((anext.Close / next.Close) / (aday.Close / day.Close) - 1.0) > 0.002) {
                r.Outcome = "除权口径待核实"; return;
            }
            if (r.Entry <= 0) {
                r.Outcome = "无可用买价：" + r.EntryState; return;
            }
            r.Complete = true;
            r.NextHigh = next.High;
            r.NextClose = next.Close;
            double lowLimit = Math.Round(day.Close * (1 - Limit(r.Code)), 2, MidpointRounding.AwayFromZero);
            // The row is unsellable when the next day trades at one price (range under 0.005) and
            // closes at or below the down limit from the day's close; it still counts as complete.
            r.Sellable = !(next.High - next.Low < 0.005 && next.Close <= lowLimit + 0.005);
            // Example: entry 10.00 and next close 10.30 give 3.00 minus the 0.20 cost, i.e. 2.80.
            r.NetClose = 100.0 * (next.Close / r.Entry - 1.0) - 0.20;
            r.Outcome = r.Sellable ? "次日已完成" : "次日一字跌停，不假定卖出";
        }

        /// <summary>
        /// Counts only 14:50 tail rows. The red rates are taken over complete rows and compared
        /// with the selection-day close, and the net-profit rate only over sellable ones.
        /// </summary>
        public static string Statistics(IEnumerable<ChanSelectRecord> rows)
        {
            var all = rows.Where(r => r.Tail).ToList();
            var c = all.Where(r => r.Complete).ToList();
            var s = c.Where(r => r.Sellable).ToList();
            return "当前筛选历史：" + all.Count + "条；完整" + c.Count + "条；"
                + "盘中曾红 " + Rate(c.Count(r => r.NextHigh > r.DayClose), c.Count) + "；"
                + "收盘红 " + Rate(c.Count(r => r.NextClose > r.DayClose), c.Count) + "；"
                + "扣费收盘盈利 " + Rate(s.Count(r => r.NetClose > 0), s.Count) + "（可卖样本）。未完成/不可成交不凑分母。";
        }

        /// <summary>
        /// Formats as "n/total(pct%)", e.g. 3 of 4 gives "3/4(75.00%)".
        /// </summary>
        private static string Rate(int n, int total)
        {
            return total == 0 ? "无完整样本" : n + "/" + total + "(" + (100.0 * n / total).ToString("F2") + "%)";
        }

        /// <summary>
        /// The cache file name depends on the day, the HHmm cutoff and a 16-hex-digit SHA-256
        /// prefix of the pool label plus the analysis cache key. The pool label is the first 600
        /// valid watch codes, sorted. A change of watch list or analysis parameters therefore gives
        /// a different file.
        /// </summary>
        internal static string CachePath(bool watchOnly, List<string> watch, DateTime day, DateTime cutoff)
        {
            string w = watchOnly ? string.Join(",", watch.Where(IsStock).Distinct().Take(600).OrderBy(c => c).ToArray()) : "pool-with-today-v2";
            string q = w + "|" + ChanSelectionAnalysis.CacheKey();
            string hash;
            using (System.Security.Cryptography.SHA256 hs = System.Security.Cryptography.SHA256.Create()) {
                hash = BitConverter.ToString(hs.ComputeHash(Encoding.UTF8.GetBytes(q))).Replace("-", "").Substring(0, 16);
            }
            return Path.Combine(AppConfig.BaseDir(), "chan_select_cache", "v2530_" + day.ToString("yyyyMMdd") + "_" + cutoff.ToString("HHmm") + "_" + hash + ".xml");
        }

        internal static Result ReadCache(string path, DateTime day, DateTime cutoff, DateTime now)
        {
            try {
                // Non-14:50 cutoffs are never cached, so any earlier run always scans live.
                if (cutoff.TimeOfDay != new TimeSpan(14, 50, 0) || !File.Exists(path)) {
                    return null;
                }
                // 只缓存“截至14:50”的完成结果，且必须是同一参数、同一交易日、同一5分钟状态。
                using (FileStream fs = File.OpenRead(path)) {
                    Result r = (Result)new System.Xml.Serialization.XmlSerializer(typeof(Result)).Deserialize(fs);
                    // A result saved after now, or more than 10 minutes ago, is ignored, so a
                    // rerun within ten minutes reuses it and later runs rescan.
                    if (r.Cancelled || r.Pool == 0 || r.Missing == r.Pool || r.Checked != r.Pool || r.Day != day || r.Cutoff != cutoff
                        || now < r.SavedAt || (now - r.SavedAt).TotalMinutes > 10) {
                        return null;
                    }
                    r.Cached = true;
                    return r;
                }
            } catch (Exception ex) {
                ErrLog.Note("ChanSelect.CacheRead", ex);
                return null;
            }
        }

        /// <summary>
        /// Writes only complete, uncancelled runs with a 14:50 cutoff that were saved at or after
        /// 14:55 (895 minutes), the time SetEntry starts filling entry prices.
        /// </summary>
        internal static void WriteCache(string path, Result r)
        {
            if (r.Cancelled || r.Pool == 0 || r.Missing == r.Pool || r.Checked != r.Pool || r.SavedAt < r.Day.AddMinutes(895) || r.Cutoff.TimeOfDay != new TimeSpan(14, 50, 0)) {
                return;
            }
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Serializes to a uniquely named temp file and then swaps it in, so a reader never
                // sees half-written XML and concurrent writers do not share a temp file.
                string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                using (FileStream fs = File.Create(tmp)) {
                    new System.Xml.Serialization.XmlSerializer(typeof(Result)).Serialize(fs, r);
                }
                if (File.Exists(path)) {
                    File.Replace(tmp, path, null);
                } else {
                    File.Move(tmp, path);
                }
            } catch (Exception ex) {
                ErrLog.Note("ChanSelect.CacheWrite", ex);
            }
        }

        public static Result Run(bool watchOnly, List<string> watch, Stop stop, Action<string> log)
        {
            return Run(watchOnly, watch, stop, log, false, null);
        }

        /// <summary>
        /// Order: calendar, cutoff, cache, pool, name warm-up, parallel per-code scan, sort, cache
        /// write. force skips the cache lookup but the result is still written.
        /// </summary>
        public static Result Run(bool watchOnly, List<string> watch, Stop stop, Action<string> log,
            bool force, Action<ChanSelectRecord> onHit)
        {
            Stopwatch clock = Stopwatch.StartNew();
            if (stop == null) { stop = new Stop(); }
            if (watch == null) { watch = new List<string>(); }
            if (log == null) { log = delegate(string m) { }; }
            Result result = new Result();
            DateTime now = DateTime.Now;

            string ignored;
            // The unadjusted index request goes through the HTTP path with backup, and its dates
            // act as the trading calendar.
            List<DateTime> baseIndexDays = Daily("sh000001", false, 30, out ignored)
                .Where(x => x.Time.Date <= now.Date).Select(x => x.Time.Date).ToList();
            List<Bar> liveBaseIndex = null;
            // When daily bars do not yet include today, live 5-minute index bars are fetched so
            // ResolveCalendar can detect today's session; a failure leaves the calendar without
            // today.
            if (baseIndexDays.Count == 0 || baseIndexDays.Last() < now.Date) {
                try {
                    liveBaseIndex = Tdx7709.GetKline("000001", Period.M5, 240, out ignored, 1, 0);
                } catch { }
            }
            List<DateTime> calendar = ResolveCalendar(baseIndexDays, now, liveBaseIndex);
            if (calendar.Count < 16) {
                throw new IOException("交易日历不足，未开始扫描");
            }
            // On a holiday the last calendar day is in the past, so Cutoff returns that day's
            // 14:50 and the run is a replay.
            result.Day = calendar.Last();
            result.Cutoff = Cutoff(result.Day, now);
            if (result.Day < now.Date) {
                result.Note = "休市/日历未更新，回看 " + result.Day.ToString("MM-dd") + "；不是今日实时结果。";
            }
            if (result.Cutoff.TimeOfDay < new TimeSpan(9, 35, 0)) {
                throw new IOException("尚无今日完整5分钟K线，9:35后可预览");
            }

            string cacheFile = CachePath(watchOnly, watch, result.Day, result.Cutoff);
            if (!force && !stop.Requested) {
                Result cached = ReadCache(cacheFile, result.Day, result.Cutoff, now);
                if (cached != null) {
                    cached.Seconds = clock.Elapsed.TotalSeconds;
                    return cached;
                }
            }

            // first is the 16th-from-last trading day, which gives 15 prior trading days plus the
            // scan day.
            DateTime first = calendar[Math.Max(0, calendar.Count - 16)];
            HashSet<string> todayOnly = new HashSet<string>();
            List<string> codes;
            if (watchOnly) {
                codes = watch.Where(IsStock).Distinct().Take(600).ToList();
            } else {
                log("读取近期涨停候选（含当日，按截止时刻核验）…");
                List<LiveZt> zt = FastZtScan.Scan(16, false, log);
                // oldCodes hit limit-up in the prior 15 days; todayOnly hit it only on the scan
                // day and must prove it by the cutoff further down.
                HashSet<string> oldCodes = new HashSet<string>(zt.Where(x => x.Date.Date >= first && x.Date.Date < result.Day).Select(x => x.Code));
                todayOnly = new HashSet<string>(zt.Where(x => x.Date.Date == result.Day && !oldCodes.Contains(x.Code)).Select(x => x.Code));
                // The pool is capped at 600 codes, ordered by highest board count, then latest
                // limit-up date, then code.
                codes = zt.Where(x => x.Date.Date >= first && x.Date.Date <= result.Day && IsStock(x.Code))
                    .GroupBy(x => x.Code).OrderByDescending(g => g.Max(x => x.Boards)).ThenByDescending(g => g.Max(x => x.Date))
                    .ThenBy(g => g.Key).Take(600).Select(g => g.Key).ToList();
            }
            result.Pool = codes.Count;
            if (stop.Requested) {
                result.Cancelled = true;
                return result;
            }
            // One batch quote fetch, so most Daily calls find their name in the cache instead of
            // requesting a quote each.
            WarmNames(codes);
            int index = -1;
            object sync = new object();
            List<Thread> workers = new List<Thread>();
            // At most four threads; index starts at -1 so the first Interlocked.Increment claims
            // code 0 and no code is taken twice.
            for (int t = 0; t < Math.Min(4, codes.Count); t++) {
                Thread worker = new Thread(delegate() {
                    while (!stop.Requested) {
                        int i = Interlocked.Increment(ref index);
                        if (i >= codes.Count) {
                            break;
                        }
                        string code = codes[i];
                        try {
                            string name;
                            bool backupDaily;
                            List<Bar> adj = Daily(code, true, 900, out name, out backupDaily);
                            if (backupDaily) { lock (sync) { result.BackupDaily++; } }
                            if (string.IsNullOrWhiteSpace(name)) {
                                throw new IOException("名称缺失，无法核验ST/退市过滤");
                            }
                            // Names containing ST (any case) or 退 are skipped; the finally block
                            // still counts them in Checked.
                            if (name.ToUpperInvariant().Contains("ST") || name.Contains("退")) {
                                lock (sync) { result.Excluded++; }
                                continue;
                            }
                            List<Bar> old = adj.Where(x => x.Time.Date < result.Day).ToList();
                            Bar day = adj.FirstOrDefault(x => x.Time.Date == result.Day);
                            // Today's adjusted daily bar must already exist and be valid, because
                            // its open is used to scale the minute bars.
                            if (old.Count < 120 || day == null || !Valid(day)) {
                                throw new IOException("日线不足/停牌/未更新");
                            }
                            // The last history bar must be the previous calendar day; a gap means
                            // a suspension or missing data.
                            if (old.Last().Time.Date != calendar[calendar.Count - 2]) {
                                throw new IOException("前一交易日缺行情");
                            }
                            string src;
                            // 240 five-minute bars cover five sessions of 48 bars.
                            List<Bar> minute = Tdx7709.GetKline(code.Substring(2), Period.M5, 240, out src, code.StartsWith("sh") ? 1 : 0, 0);
                            if (minute == null) {
                                throw new IOException("7709分钟读取失败：" + src);
                            }
                            Bar firstOpen = minute.FirstOrDefault(x => x.Time == result.Day.AddMinutes(9 * 60 + 35));
                            if (firstOpen == null || firstOpen.Open <= 0) {
                                throw new IOException("缺今日开盘分钟");
                            }
                            // Example: an adjusted daily open of 9.80 and a raw 9:35 open of 10.00
                            // give factor 0.98, which moves minute prices into adjusted space.
                            double factor = day.Open / firstOpen.Open;
                            Bar partial = PartialDay(minute, result.Day, result.Cutoff, factor, code.StartsWith("sh68") ? 1.0 : 100.0);
                            if (partial == null) {
                                throw new IOException("截止分钟不完整；要求 " + result.Cutoff.ToString("MM-dd HH:mm") + "，源最新 " + (minute.Count > 0 ? minute.Last().Time.ToString("MM-dd HH:mm") : "无") + "，当日有效根数 " + minute.Count(x => x.Time.Date == result.Day && x.Time <= result.Cutoff) + "；异常 " + string.Join(";", minute.Where(x => x.Time.Date == result.Day && x.Time <= result.Cutoff && !ValidMinute(x)).Take(2).Select(x => x.Time.ToString("HH:mm") + " O/H/L/C/V=" + x.Open + "/" + x.High + "/" + x.Low + "/" + x.Close + "/" + x.Volume).ToArray()));
                            }
                            List<Bar> rawDaily = null;
                            Bar prevRaw = null;
                            // 只有“首次进入涨停池”的股票需要未复权日线
                            // 判断当日是否已涨停；其余候选不增加请求数。
                            if (todayOnly.Contains(code)) {
                                rawDaily = Daily(code, false, 3, out src);
                                prevRaw = rawDaily.FirstOrDefault(x => x.Time.Date == calendar[calendar.Count - 2]);
                                if (prevRaw == null) {
                                    throw new IOException("今日入池股票缺昨收");
                                }
                                // partial.Close/factor is the raw price at the cutoff; with a 10%
                                // limit the gain must reach 9.8%, so a previous close of 10.00 and
                                // 10.97 now (9.7%) counts as late and is skipped.
                                if (100.0 * (partial.Close / factor / prevRaw.Close - 1.0) < Limit(code) * 100.0 - 0.2) {
                                    lock (sync) { result.LatePool++; }
                                    continue;
                                }
                            }
                            // Same 800-bar window as NewlyVisible, built on the prior days plus
                            // today's partial bar.
                            List<Bar> series = Window(old, old.Count);
                            series.Add(partial);
                            if (series.Count > 800) {
                                series.RemoveAt(0);
                            }
                            ChanResult r = ChanSelectionAnalysis.Compute(series,
                                code, result.Cutoff, true);
                            double suspectedPower;
                            Signal suspected = SuspectedBuy1(r, result.Day, out suspectedPower);
                            Signal fresh = suspected;
                            // NewlyVisible overwrites r with its own computation, or with null
                            // when stopped.
                            if (fresh == null)
                                fresh = NewlyVisible(old, partial, code, stop, out r, result.Cutoff);
                            lock (sync) {
                                if (r != null) {
                                    // RecentBuys counts codes with any fresh buy; OldBuys counts
                                    // those whose fresh buys all existed before today.
                                    if (r.Signals.Any(s => Buy(s) && r.IsFresh(s, 10))) {
                                        result.RecentBuys++;
                                        if (fresh == null) {
                                            result.OldBuys++;
                                        }
                                    }
                                }
                                if (suspected != null) {
                                    result.Suspected++;
                                }
                            }
                            if (fresh != null) {
                                if (rawDaily == null) {
                                    rawDaily = Daily(code, false, 3, out src);
                                }
                                Bar drawDay = rawDaily.FirstOrDefault(x => x.Time.Date == result.Day);
                                Bar drawPrev = rawDaily.FirstOrDefault(x => x.Time.Date == calendar[calendar.Count - 2]);
                                // The raw daily open must match the raw 9:35 minute open within
                                // 0.02, so the minute and daily sources agree on unadjusted
                                // prices.
                                if (!Valid(drawDay) || drawPrev == null || Math.Abs(firstOpen.Open - drawDay.Open) > 0.02) {
                                    throw new IOException("原始价校验失败");
                                }
                                ChanSelectRecord row = suspected != null
                                    ? EvaluateSuspected(code, name, fresh, series, r, result.Cutoff, DateTime.Now, factor, suspectedPower)
                                    : Evaluate(code, name, fresh, series, r, result.Cutoff, DateTime.Now, factor);
                                row.DailySource = "与当前K线同源";
                                // Uses the raw previous close; before 14:55, or for non-tail rows,
                                // no entry is set and RefreshOutcomes retries later.
                                SetEntry(row, minute, drawPrev.Close, DateTime.Now);
                                SetFund(row, IntradayFundFlow.Fetch(code), series);
                                Outcome(row, rawDaily, adj, calendar, DateTime.Now);
                                lock (sync) {
                                    result.Rows.Add(row);
                                }
                                if (onHit != null) {
                                    // Runs on a worker thread outside the lock, possibly several
                                    // at once, so the callback must handle concurrent calls.
                                    onHit(row);
                                }
                            }
                        } catch (Exception ex) {
                            lock (sync) {
                                // Any failure of a code, including a missing name, thin history or
                                // a failed price check, is counted and its message kept, and the
                                // scan moves on.
                                result.Missing++;
                                result.Errors.Add(code + "：" + ex.Message);
                            }
                        } finally {
                            lock (sync) {
                                // finally also runs for continue and caught exceptions, so Checked
                                // reaches Pool only when every code was claimed, which the cache
                                // needs.
                                result.Checked++;
                                if (result.Checked % 10 == 0 || result.Checked == codes.Count) {
                                    log("已检查 " + result.Checked + "/" + codes.Count + "；疑似一买 " + result.Suspected + "；本轮候选 " + result.Rows.Count + "；缺数据 " + result.Missing + "；用时 " + clock.Elapsed.TotalSeconds.ToString("F0") + "秒");
                                }
                            }
                        }
                    }
                });
                worker.IsBackground = true;
                worker.Name = "ChanSelect";
                workers.Add(worker);
                worker.Start();
            }
            foreach (Thread x in workers) {
                x.Join();
            }
            result.Cancelled = stop.Requested;
            // Rows with the most passed checks come first, then the smallest gap, then the code.
            result.Rows = result.Rows.OrderByDescending(x => x.Passed).ThenBy(x => x.Gap).ThenBy(x => x.Code).ToList();
            result.Seconds = clock.Elapsed.TotalSeconds;
            result.SavedAt = DateTime.Now;
            WriteCache(cacheFile, result);
            return result;
        }

        /// <summary>
        /// Revisits incomplete records code by code: close review, entry retry and next-day
        /// outcome. stop must be non-null here. A failure for one code is logged and the loop
        /// continues with the next.
        /// </summary>
        public static void RefreshOutcomes(List<ChanSelectRecord> rows, Stop stop, Action<string> log)
        {
            if (rows == null || !rows.Any(x => !x.Complete)) {
                return;
            }
            string ignored;
            List<DateTime> days = Daily("sh000001", false, out ignored).Select(x => x.Time.Date).ToList();
            foreach (var g in rows.Where(x => !x.Complete).GroupBy(x => x.Code)) {
                if (stop.Requested) {
                    return;
                }
                try {
                    string raw;
                    List<Bar> rawRows = Daily(g.Key, false, out raw);
                    List<Bar> aRows = Daily(g.Key, true, out raw);
                    foreach (ChanSelectRecord r in g) {
                        ReviewSuspected(r, aRows, DateTime.Now);
                        if (r.Entry <= 0 && (r.EntryState == "待14:55分钟确认" || r.EntryState == "缺成交分钟/昨收")) {
                            string src;
                            // 1600 five-minute bars reach back about 33 sessions, so an older
                            // record can still find its 14:55 bar.
                            List<Bar> minute = Tdx7709.GetKline(r.Code.Substring(2), Period.M5, 1600, out src, r.Code.StartsWith("sh") ? 1 : 0, 0);
                            // The previous trading day comes from the index calendar, so weekends
                            // and holidays are skipped when finding the previous close.
                            DateTime prevDay = days.LastOrDefault(d => d < r.Day);
                            Bar first = rawRows.FirstOrDefault(x => x.Time.Date == prevDay);
                            if (minute != null && first != null) {
                                SetEntry(r, minute, first.Close, DateTime.Now);
                            }
                        }
                        Outcome(r, rawRows, aRows, days, DateTime.Now);
                    }
                } catch (Exception ex) {
                    log(g.Key + " 后续行情更新失败：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Two independent steps. First, for a record not yet formal, it recomputes on adjusted
        /// bars up to now and looks for a formal signal of the same kind on the anchor date within
        /// 2% of the anchor price; for example, anchor 10.00 accepts 10.15 but not 10.25. Second,
        /// once after 15:02 on the record day, it repeats the suspected Buy1 test on the full-day
        /// bar.
        /// </summary>
        public static void ReviewSuspected(ChanSelectRecord record, List<Bar> adjusted, DateTime now)
        {
            if (record == null || adjusted == null) return;
            if (!record.FormalConfirmed) {
                List<Bar> old = adjusted.Where(x => x.Time.Date <= now.Date).ToList();
                if (old.Count >= 120) {
                    ChanResult r = ChanSelectionAnalysis.Compute(Window(old, old.Count),
                        record.Code, now, false);
                    Signal s = r.Signals.FirstOrDefault(x => SignalJournal.Formal(x) && (int)x.Kind == record.KindId
                        && x.Time.Date == record.Anchor.Date && record.AnchorPrice > 0 && Math.Abs(x.Price / record.AnchorPrice - 1) <= 0.02);
                    record.FormalConfirmed = s != null;
                    if (record.FormalConfirmed) { record.SignalState = "正式笔" + Signal.KindName(s.Kind) + "已确认"; record.ConfirmedAt = s.EventTime; }
                }
            }
            if (!record.SuspectedBuy1 || record.CloseReviewed || now < record.Day.AddHours(15).AddMinutes(2)) return;
            List<Bar> prior = adjusted.Where(x => x.Time.Date < record.Day).ToList();
            Bar day = adjusted.FirstOrDefault(x => x.Time.Date == record.Day);
            // Marked reviewed before the data check, so missing daily data is not retried on later
            // refreshes.
            record.CloseReviewed = true;
            if (prior.Count < 120 || !Valid(day)) { record.SignalState = "收盘复核缺日线"; return; }
            List<Bar> series = Window(prior, prior.Count); series.Add(day);
            ChanResult closeResult = ChanSelectionAnalysis.Compute(series, record.Code,
                record.Day.AddHours(15), true);
            double power;
            Signal closeSignal = SuspectedBuy1(closeResult, record.Day, out power);
            record.CloseConfirmed = closeSignal != null && closeSignal.Time.Date == record.Anchor.Date
                && record.AnchorPrice > 0 && Math.Abs(closeSignal.Price / record.AnchorPrice - 1) <= 0.02;
            // A formal confirmation keeps its own state text over the close-review text.
            if (record.FormalConfirmed) return;
            record.SignalState = record.CloseConfirmed ? "收盘疑似成立（待右侧K线确认）" : "收盘复核未通过";
        }
    }
}
