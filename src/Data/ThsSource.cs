/*
 * Builds daily or weekly bars for a code with an sh, sz or bj prefix, or a bare six-digit code,
 * from per-year text files fetched over HTTP. Fetch first loads the latest file, which also
 * carries a year → row-count table. If that yields fewer bars than wanted, it requests earlier
 * years named in the table, newest first. All rows are sorted by date, collapsed to one bar per
 * day, optionally folded into weeks and trimmed to the newest want. Static failure state puts the
 * class in a 60-second cooldown after three counted failures, and a result still lagging today
 * after 15:00 on a weekday is refused with an error.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 同花顺 v6/line 日K源。last.js 带当年数据，不够长时再按年多拉几年补历史。数据格式：
    ///   {"data":{"year":{"2026":N,…},"data":"20260102,开,高,低,收,量,额,…;…","code":"600519",…}}
    /// </summary>
    public class ThsSource : IKlineSource
    {
        public string Name { get { return "同花顺"; } }

        /// <summary>连续失败超过阈值时进入短暂冷却窗口 —— 避免对一台挂掉的服务器猛刷。</summary>
        private const int FailLimit = 3;
        private const int CoolSeconds = 60;
        /// <summary>
        /// Static, so every instance shares one streak and one cooldown; the lock covers each read
        /// and write of both.
        /// </summary>
        private static readonly object _lk = new object();
        private static int _failStreak = 0;
        private static DateTime _coolUntil = DateTime.MinValue;

        public bool Available
        {
            get
            {
                lock (_lk) { return DateTime.Now >= _coolUntil; }
            }
        }

        /// <summary>
        /// Minute periods return false here.
        /// </summary>
        public bool Supports(Period p) { return p == Period.Day || p == Period.Week; }

        /// <summary>
        /// 代码换算："sh600519"/"sz300190"/"bj430090" → "hs_XXXXXX"；6 位纯数字直接加 "hs_"。
        /// </summary>
        public static string ToThsCode(string marketCode)
        {
            if (string.IsNullOrEmpty(marketCode)) return "";
            string c = marketCode.Trim();
            if (c.StartsWith("sh", StringComparison.OrdinalIgnoreCase)
                || c.StartsWith("sz", StringComparison.OrdinalIgnoreCase)
                || c.StartsWith("bj", StringComparison.OrdinalIgnoreCase))
            {
                // A market prefix needs at least six characters after it, so "sz12345" gives "",
                // while longer tails pass through unchanged. Anything else that is not exactly six
                // ASCII digits, such as a five-digit code, also gives "", which Fetch in both
                // sources treats as unsupported.
                if (c.Length < 8) return "";
                return "hs_" + c.Substring(2);
            }
            if (c.Length == 6 && IsDigits(c))
            {
                return "hs_" + c;
            }
            return "";
        }

        private static bool IsDigits(string s)
        {
            // ASCII digits only; null or empty is false.
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++) if (s[i] < '0' || s[i] > '9') return false;
            return true;
        }

        public List<Bar> Fetch(string marketCode, Period p, int limit, out string err)
        {
            err = "";
            lock (_lk)
            {
                if (DateTime.Now < _coolUntil)
                {
                    err = "同花顺源暂时歇一会儿（刚连不上，会自动重试）";
                    return null;
                }
            }
            string src = ToThsCode(marketCode);
            if (src.Length == 0) { err = "同花顺只认沪深京代码（港股/美股请用别的源）"; return null; }
            // A limit of 0 or less means 800 bars, and any smaller request is raised to 60, so
            // limit 20 still asks for 60.
            int want = limit > 0 ? limit : 800;
            if (want < 60) want = 60;

            string body = HttpGetRetry("https://d.10jqka.com.cn/v6/line/" + src + "/01/last.js", out err);
            // HttpGetRetry has already tried three times; the whole failure counts only once
            // toward the cooldown.
            if (body == null) { NoteFail(); return null; }

            // 每年条数表（没有它就只能把所有年份都试一遍，会打很多空年）
            Dictionary<int, int> yearCounts = ParseYearCounts(body);
            var bars = new List<Bar>();
            string json = ExtractData(body);
            // The latest file's rows go in first and back-filled years are appended after them, so
            // the final order comes only from the sort below.
            if (json != null) AppendBars(bars, json);

            // 不够 → 按年往前补拉
            if (bars.Count < want)
            {
                int curY = DateTime.Now.Year;
                int fired = 0;
                // Walks at most seven years, current year first, and stops once enough bars are
                // collected. A year is requested only if the table lists it with a positive count,
                // and since ParseYearCounts never returns null, an empty table means no year is
                // requested. fired caps the requests at five, and a failed year request is skipped
                // without touching the cooldown.
                for (int yr = curY; yr >= curY - 6 && bars.Count < want; yr--)
                {
                    int cnt = 0;
                    if (yearCounts == null ||
                        (yearCounts.TryGetValue(yr, out cnt) && cnt > 0))
                    {
                        if (++fired > 5) break;   // 最多追 5 次，别拉太多年
                        string yb = HttpGetRetry("https://d.10jqka.com.cn/v6/line/" + src + "/01/" + yr + ".js", out err);
                        if (yb != null)
                        {
                            string yj = ExtractData(yb);
                            if (yj != null) AppendBars(bars, yj);
                        }
                    }
                }
            }

            // An empty result after back-fill counts as a failure; the lagging-data refusal below
            // does not.
            if (bars.Count == 0) { NoteFail(); err = "同花顺没有这只票的日线"; return null; }
            // 时间排序 + 去重（同一天重复）+ 周线收口
            bars.Sort((a, b) => a.Time.CompareTo(b.Time));
            // After sorting, equal-date neighbours are collapsed so each date keeps one bar:
            // whichever comes later in the sorted list.
            var merged = new List<Bar>(bars.Count);
            DateTime last = DateTime.MinValue;
            for (int i = 0; i < bars.Count; i++)
            {
                if (bars[i].Time == last)
                {
                    // 同一天两份 —— 排在后面的那份为准
                    merged[merged.Count - 1] = bars[i];
                }
                else { merged.Add(bars[i]); last = bars[i].Time; }
            }
            // Trimming runs after weekly folding, so want counts weeks for Period.Week.
            if (p == Period.Week) merged = ToWeek(merged);
            if (merged.Count > want) merged.RemoveRange(0, merged.Count - want);

            // 最新一根比今天还旧 → 别给了（让候选链往下一个源落）
            if (IsBehindToday(merged))
            {
                err = "同花顺日K还停在 " + merged[merged.Count - 1].Time.ToString("MM-dd") + "（该接口当天不更新），让给下一个源";
                return null;
            }

            lock (_lk) { _failStreak = 0; }    // 成功就清冷却记忆
            return merged;
        }

        /// <summary>工作日 15:00 之后最新一根仍早于今天 ⇒ 数据没更新。</summary>
        private static bool IsBehindToday(List<Bar> merged)
        {
            // Judged only Monday to Friday from 15:00 local time onward; before that, or at
            // weekends, an older last bar is accepted. On a weekday at 15:30, a last bar dated the
            // day before is refused.
            if (merged == null || merged.Count == 0) return false;
            DateTime now = DateTime.Now;
            if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday) return false;
            // 当地周一到周五且已过 15:00 还没更新的才算脏。
            if (now.Hour < 15) return false;
            return merged[merged.Count - 1].Time.Date < now.Date;
        }

        private static void NoteFail()
        {
            lock (_lk)
            {
                _failStreak++;
                if (_failStreak >= FailLimit)
                {
                    _coolUntil = DateTime.Now.AddSeconds(CoolSeconds);
                    _failStreak = 0;
                }
            }
        }

        /// <summary>带轻量重试的 GET（最多 3 次，内容不含 data 也重下）。</summary>
        private static string HttpGetRetry(string url, out string err)
        {
            // Makes three attempts with a 300 ms pause after each unsuccessful one, the last
            // included. A body without "data" is retried like an exception, and err carries only
            // the last attempt's reason.
            err = "";
            string last = "";
            for (int k = 0; k < 3; k++)
            {
                try
                {
                    string r = MarketData.HttpGet(url, "https://stockpage.10jqka.com.cn/");
                    if (!string.IsNullOrEmpty(r) && r.IndexOf("\"data\"") >= 0) return r;
                    last = "返回内容不含 data";
                }
                catch (Exception ex) { last = ex.GetType().Name + ": " + ex.Message; }
                System.Threading.Thread.Sleep(300);
            }
            err = "同花顺取数失败: " + last;
            return null;
        }

        /// <summary>解析顶层 "year":{"2001":2242,...} 这张年份明细表。</summary>
        private static Dictionary<int, int> ParseYearCounts(string body)
        {
            // Reads from "year":{ to the first '}', splits on ',' and ':' and strips quotes, so
            // "2010":242 becomes 2010 → 242. Malformed pairs are skipped, a repeated year
            // overwrites the earlier entry, and any miss or exception returns the table built so
            // far, which is empty when the key is missing.
            var dict = new Dictionary<int, int>();
            try
            {
                int p = body.IndexOf("\"year\":{");
                if (p < 0) return dict;
                p += 8;
                int end = body.IndexOf('}', p);
                if (end < 0) return dict;
                string sub = body.Substring(p, end - p);
                foreach (var part in sub.Split(','))
                {
                    string[] kv = part.Split(':');
                    if (kv.Length != 2) continue;
                    int y, c;
                    if (int.TryParse(kv[0].Trim().Trim('"'), out y) && int.TryParse(kv[1].Trim().Trim('"'), out c))
                        dict[y] = c;
                }
            }
            catch { }
            return dict;
        }

        /// <summary>拿顶层 "data" 字段那条长字符串。</summary>
        private static string ExtractData(string body)
        {
            try
            {
                // Matches the first "data" key whose value is a quoted string, which skips the
                // outer "data":{ object. A backslash keeps the next character literally; a missing
                // key or an empty value returns null.
                int p = body.IndexOf("\"data\":\"");
                if (p < 0) return null;
                p += 8;
                var sb = new StringBuilder();
                for (int i = p; i < body.Length; i++)
                {
                    char c = body[i];
                    if (c == '\\' && i + 1 < body.Length) { i++; sb.Append(body[i]); continue; }
                    if (c == '"') break;
                    sb.Append(c);
                }
                string d = sb.ToString();
                return d.Length > 0 ? d : null;
            }
            catch { return null; }
        }

        /// <summary>把一段逐条 ';' 分隔的日 K 串解析并加到列表。</summary>
        private static void AppendBars(List<Bar> outList, string data)
        {
            // Rows are date, open, high, low, close, volume and an optional amount. A row is
            // skipped if it has fewer than six fields, a date that is not eight digits in range,
            // or an unparsable price. Volume and amount default to 0 when unparsable, and a row
            // whose close is 0 or less is dropped.
            string[] items = data.Split(';');
            for (int i = 0; i < items.Length; i++)
            {
                string it = items[i];
                if (string.IsNullOrEmpty(it)) continue;
                string[] f = it.Split(',');
                if (f.Length < 6) continue;
                string ds = f[0].Trim();
                if (ds.Length != 8) continue;
                int y, m, d;
                if (!int.TryParse(ds.Substring(0, 4), out y) ||
                    !int.TryParse(ds.Substring(4, 2), out m) ||
                    !int.TryParse(ds.Substring(6, 2), out d)) continue;
                if (y < 1990 || m < 1 || m > 12 || d < 1 || d > 31) continue;
                var bar = new Bar();
                bar.Time = new DateTime(y, m, d);
                double op, hi, lo, cl, vol;
                if (!double.TryParse(f[1], out op) || !double.TryParse(f[2], out hi) ||
                    !double.TryParse(f[3], out lo) || !double.TryParse(f[4], out cl)) continue;
                double.TryParse(f[5], out vol);
                double amt2 = 0;
                if (f.Length > 6) double.TryParse(f[6], out amt2);
                bar.Open = op; bar.Close = cl; bar.High = hi; bar.Low = lo;
                // 量和额不做 0 判断：停牌日 0 成交合法。
                bar.Volume = vol; bar.Amount = amt2;
                if (bar.Close <= 0) continue;
                outList.Add(bar);
            }
        }

        /// <summary>
        /// Folds by WeekKey: open from the first day, close and Time from the last, extreme high
        /// and low, summed volume and amount. Input must be date-sorted, because any key change
        /// closes the current week.
        /// </summary>
        private static List<Bar> ToWeek(List<Bar> day)
        {
            var list = new List<Bar>();
            if (day == null || day.Count == 0) return list;
            Bar cur = null; int curKey = -1;
            for (int i = 0; i < day.Count; i++)
            {
                DateTime t = day[i].Time;
                int key = WeekKey(t);
                if (cur == null || key != curKey)
                {
                    if (cur != null) list.Add(cur);
                    cur = new Bar();
                    cur.Time = t; cur.Open = day[i].Open;
                    cur.High = day[i].High; cur.Low = day[i].Low;
                    cur.Close = day[i].Close; cur.Volume = day[i].Volume;
                    cur.Amount = day[i].Amount;
                    curKey = key;
                }
                else
                {
                    if (day[i].High > cur.High) cur.High = day[i].High;
                    if (day[i].Low < cur.Low) cur.Low = day[i].Low;
                    cur.Close = day[i].Close;
                    cur.Time = t;
                    cur.Volume += day[i].Volume;
                    cur.Amount += day[i].Amount;
                }
            }
            if (cur != null) list.Add(cur);
            return list;
        }

        private static int WeekKey(DateTime t)
        {
            DateTime d = t.Date;
            // (DayOfWeek + 6) % 7 counts days since Monday (Sunday 6, Monday 0), so every day of a
            // week maps to its Monday. The key is that Monday's year × 100 plus DayOfYear / 7, and
            // Mondays are seven days apart, so a Monday on day 15 gives year×100 + 2 and the next,
            // on day 22, gives year×100 + 3.
            DateTime mon = d.AddDays(-(((int)d.DayOfWeek + 6) % 7));
            return mon.Year * 100 + mon.DayOfYear / 7;
        }
    }
}
