/*
 * Fetches one trading day's per-minute price series for a code with an sh, sz or bj prefix, or a
 * bare six-digit code, and turns it into 1-, 5-, 15-, 30- or 60-minute bars. Fetch checks a shared
 * cooldown, converts the code with ThsSource.ToThsCode and makes one GET. It then pulls the date
 * and the semicolon-separated minute string out with the Field scanner, parses and validates them,
 * and either trims the minutes (M1) or buckets them. Each minute entry carries one price, so
 * single-minute bars have equal open, high, low and close. Failures recorded by NoteFail go into
 * static state shared by every instance; three in a row block Fetch for 60 seconds, and a
 * successful Fetch resets the count.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 同花顺 v6/time 分时接口。GET
    ///   https://d.10jqka.com.cn/v6/time/hs_XXXXXX/last.js
    /// 顶层结构：
    ///   {"data":{"date":"20260710","data":"0930,73.80,30579,2256052.00;0931,73.88,…",…},"code":"600519"}
    /// 逐分钟条目（分号分隔）：HHMM,价,…（只一个价 ⇒ OHLC 都写为该价）。
    /// 判据：date 不早于 3 天前、data 至少解析出一条、最后一根不在未来 ⇒ 采用；否则丢弃。
    /// </summary>
    public class ThsMinuteSource : IKlineSource
    {
        public string Name { get { return "同花顺分时"; } }

        /// <summary>
        /// FailLimit consecutive counted failures open a cooldown window CoolSeconds long; the lock
        /// serialises every read and write of _failStreak and _coolUntil.
        /// </summary>
        private const int FailLimit = 3;
        private const int CoolSeconds = 60;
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
        /// Day and week periods are rejected here, and Fetch returns an error for them before any
        /// network call.
        /// </summary>
        public bool Supports(Period p) { return p == Period.M1 || p == Period.M5 || p == Period.M15 || p == Period.M30 || p == Period.M60; }

        /// <summary>
        /// Maps a supported period to its bucket width in minutes; Fetch calls it only after
        /// Supports has passed, and a width of 1 sends the series to TrimAfterClose instead of
        /// AggregateMinutes.
        /// </summary>
        private static int PeriodMinutes(Period p)
        {
            switch (p)
            {
                case Period.M1: return 1;
                case Period.M5: return 5;
                case Period.M15: return 15;
                case Period.M30: return 30;
                case Period.M60: return 60;
                default: return 5;
            }
        }

        public List<Bar> Fetch(string marketCode, Period p, int limit, out string err)
        {
            err = "";
            if (!Supports(p)) { err = "同花顺分时不做这个周期"; return null; }
            lock (_lk)
            {
                // Checked before the request, so a cooled-down source costs no network time;
                // Available exposes the same test.
                if (DateTime.Now < _coolUntil) { err = "同花顺分时暂时歇一会儿（刚连不上，会自动重试）"; return null; }
            }
            string code = ThsSource.ToThsCode(marketCode);
            if (code.Length == 0) { err = "同花顺分时只认沪深京代码"; return null; }
            string body;
            try
            {
                // A single attempt with no retry: an exception, an empty body or a body without a
                // "data" key each count one failure toward the cooldown.
                body = MarketData.HttpGet(
                    "https://d.10jqka.com.cn/v6/time/" + code + "/last.js",
                    "https://stockpage.10jqka.com.cn/");
            }
            catch (Exception ex) { NoteFail(); err = "同花顺分时取数失败: " + ex.Message; return null; }
            if (string.IsNullOrEmpty(body) || body.IndexOf("\"data\"") < 0)
            { NoteFail(); err = "同花顺分时返回内容不含 data"; return null; }

            // 抽出 data.date 与 data.data
            string date = Field(body, "date");
            DateTime day;
            // Field returns the first "date": value in the body; TryParseYmd needs its first eight
            // characters as year, month and day with year ≥ 1990, otherwise the response counts as
            // a failure.
            if (!TryParseYmd(date, out day)) { NoteFail(); err = "同花顺分时没给 date 字段"; return null; }
            // date 比 3 天前还旧 → 丢弃
            DateTime today = DateTime.Now.Date;
            // A stale date returns an error without NoteFail, so an outdated day never triggers
            // the cooldown. Today minus three days is the oldest accepted date: on a Friday a
            // Tuesday date passes and a Monday date is rejected.
            if (day.Date < today.AddDays(-3))
            { err = "同花顺分时只给当天(" + day.ToString("MM-dd") + ")，历史分钟线交给腾讯"; return null; }
            // The search for the inner minute string starts after the outer "data":{, so Field
            // reads the quoted inner "data": value rather than the outer object.
            int outerData = body.IndexOf("\"data\":{");
            string data = Field(outerData >= 0 ? body.Substring(outerData + 8) : body, "data");
            if (string.IsNullOrEmpty(data)) { NoteFail(); err = "同花顺分时 data 为空"; return null; }

            // ParseMinutes drops entries earlier than the previous one, so raw is in
            // non-decreasing time order for the steps below.
            List<Bar> raw = ParseMinutes(data, day);
            if (raw.Count == 0) { NoteFail(); err = "同花顺分时没解析出任何一分钟"; return null; }

            {
                // Rejects a series whose last minute lies more than two minutes ahead of the
                // clock, again without counting a failure. At 10:00, a series dated today that
                // ends at 15:00 fails, since 15:00 > 10:02.
                DateTime lastIn = raw[raw.Count - 1].Time;
                DateTime now2 = DateTime.Now;
                if (lastIn > now2.AddMinutes(2))   // 分钟时间已经到未来 = 明显不是当日刚录的
                { err = "同花顺分时给的是【上一个交易日的曲线】（最后一根 " + lastIn.ToString("HH:mm") + " 比现在还晚）—— 不采用，换下一条源"; return null; }
            }

            int step = PeriodMinutes(p);
            // M1 keeps the raw minutes up to 15:00; wider periods are folded into session-aligned
            // bars by AggregateMinutes.
            List<Bar> outv = step <= 1 ? TrimAfterClose(raw) : AggregateMinutes(raw, step);
            int want = limit > 0 ? limit : 240;
            // Keeps the newest want bars, with a limit of 0 or less meaning 240; e.g. with limit
            // 100, a 242-bar list keeps its last 100.
            if (outv.Count > want) outv.RemoveRange(0, outv.Count - want);
            lock (_lk) { _failStreak = 0; }    // 成功就清冷却记忆
            return outv;
        }

        // ------------------------------------------------ 解析工具
        /// <summary>按 "键":"值" 或 "键":数字 抽字段（容错容空）。</summary>
        private static string Field(string body, string key)
        {
            try
            {
                // Matches the first occurrence of "key": anywhere in body, so callers narrow body
                // first when a key repeats, as Fetch does for the inner data.
                string pat = "\"" + key + "\":";
                int p = body.IndexOf(pat);
                if (p < 0) return "";
                p += pat.Length;
                // A quoted value is copied up to the next unescaped quote, with a backslash
                // keeping the following character as is. An unquoted value runs to the next ',' or
                // '}' and is trimmed, e.g. "code":600519} gives 600519.
                if (p < body.Length && body[p] == '"')
                {
                    p++;
                    var sb = new StringBuilder();
                    for (int i = p; i < body.Length; i++)
                    {
                        char c = body[i];
                        if (c == '\\' && i + 1 < body.Length) { i++; sb.Append(body[i]); continue; }
                        if (c == '"') break;
                        sb.Append(c);
                    }
                    return sb.ToString();
                }
                int q = body.IndexOfAny(new char[] { ',', '}' }, p);
                if (q < 0) q = body.Length;
                return body.Substring(p, q - p).Trim();
            }
            catch { return ""; }
        }

        private static bool TryParseYmd(string s, out DateTime d)
        {
            d = DateTime.MinValue;
            // Reads only the first eight characters as YYYYMMDD, so trailing text is ignored. A
            // null, short or non-numeric string, a year before 1990, or a month or day out of
            // range returns false with d left at MinValue.
            if (string.IsNullOrEmpty(s) || s.Length < 8) return false;
            int y, m, day;
            if (!int.TryParse(s.Substring(0, 4), out y)) return false;
            if (!int.TryParse(s.Substring(4, 2), out m)) return false;
            if (!int.TryParse(s.Substring(6, 2), out day)) return false;
            if (y < 1990 || m < 1 || m > 12 || day < 1 || day > 31) return false;
            d = new DateTime(y, m, day);
            return true;
        }

        /// <summary>解析 "0930,73.80,30579,2256052.00;…" 成 Bar 列表（开高低收=同一价）。</summary>
        private static List<Bar> ParseMinutes(string data, DateTime day)
        {
            var outv = new List<Bar>(280);
            string[] items = data.Split(';');
            // prevTime enforces ordering: an entry earlier than the last accepted one is dropped,
            // while an equal one is kept as a second bar for the same minute.
            DateTime prevTime = DateTime.MinValue;
            for (int i = 0; i < items.Length; i++)
            {
                string it = items[i];
                if (string.IsNullOrEmpty(it)) continue;
                string[] f = it.Split(',');
                // An entry needs at least HHMM and a positive price; any malformed field skips
                // that entry instead of failing the whole parse.
                if (f.Length < 2) continue;
                string hm = f[0].Trim();
                if (hm.Length != 4) continue;
                int h, mi;
                if (!int.TryParse(hm.Substring(0, 2), out h)) continue;
                if (!int.TryParse(hm.Substring(2, 2), out mi)) continue;
                if (h < 0 || h > 23 || mi < 0 || mi > 59) continue;
                double price;
                if (!double.TryParse(f[1], out price) || price <= 0) continue;
                DateTime t;
                try { t = new DateTime(day.Year, day.Month, day.Day, h, mi, 0); }
                catch { continue; }
                // 单调性：乱序的条目丢弃；相等则照收。
                if (prevTime != DateTime.MinValue && t < prevTime) continue;
                prevTime = t;

                // Column 3 becomes Volume through ToLot (30579 → 305.79). Amount is column 5 when
                // it is positive; otherwise it is column 3 times column 4 when column 4 is
                // positive, and otherwise 0.
                double hand = 0, amt = 0, amt2 = 0;
                if (f.Length > 2) double.TryParse(f[2], out hand);       // 第 3 列：量
                if (f.Length > 3) double.TryParse(f[3], out amt2);       // 第 4 列
                if (f.Length > 4) double.TryParse(f[4], out amt);        // 第 5 列：额
                if (amt <= 0 && amt2 > 0) amt = hand * amt2;             // 缺额时用第 3、4 列相乘估算
                var bar = new Bar();
                bar.Time = t;
                bar.Open = price; bar.High = price; bar.Low = price; bar.Close = price;
                // 股 → 手
                bar.Volume = ToLot(hand);
                bar.Amount = amt;
                outv.Add(bar);
            }
            return outv;
        }

        /// <summary>股 → 手。</summary>
        private static double ToLot(double shares)
        {
            // Non-positive share counts give 0, so a missing or negative column never yields a
            // negative volume.
            if (shares <= 0) return 0;
            return shares / 100.0;
        }

        /// <summary>M1 只保留 15:00 及之前的条目。</summary>
        private static List<Bar> TrimAfterClose(List<Bar> mins)
        {
            var outv = new List<Bar>(mins.Count);
            for (int i = 0; i < mins.Count; i++)
            {
                // Compares minutes since midnight with 900 (15:00): 15:00 itself is kept, 15:01
                // and later are dropped, and nothing is removed at the start of the day.
                int mx = mins[i].Time.Hour * 60 + mins[i].Time.Minute;
                if (mx <= 900) outv.Add(mins[i]);   // ≤ 15:00
            }
            return outv;
        }

        /// <summary>把 1 分钟串按 step 聚合（开取首、收取末、高低取极值、量额相加）。</summary>
        private static List<Bar> AggregateMinutes(List<Bar> mins, int step)
        {
            var outList = new List<Bar>();
            Bar cur = null;
            int curKey = int.MinValue;
            for (int i = 0; i < mins.Count; i++)
            {
                var b = mins[i];
                // Minutes with key -1 lie outside the sessions and are skipped without closing the
                // current bucket.
                int key = BucketKey(b.Time, step);
                if (key < 0) continue;
                // A new key starts a fresh bar and a repeated key extends it. Time moves to each
                // added minute, so a bar is stamped with the last minute it contains, e.g. 09:35
                // for the first five-minute bar.
                if (cur == null || key != curKey)
                {
                    if (cur != null) outList.Add(cur);
                    cur = new Bar();
                    cur.Time = b.Time;
                    cur.Open = b.Open; cur.High = b.High; cur.Low = b.Low; cur.Close = b.Close;
                    cur.Volume = b.Volume; cur.Amount = b.Amount;
                    curKey = key;
                }
                else
                {
                    if (b.High > cur.High) cur.High = b.High;
                    if (b.Low < cur.Low) cur.Low = b.Low;
                    cur.Close = b.Close;
                    cur.Time = b.Time;
                    cur.Volume += b.Volume;
                    cur.Amount += b.Amount;
                }
            }
            if (cur != null) outList.Add(cur);
            return outList;
        }

        private static int BucketKey(DateTime t, int step)
        {
            // 09:30 shares key 0 with 09:31–09:35 at step 5, and 13:00 shares key 120 with
            // 13:01–13:05, so each session's opening minute folds into its first bar. Morning keys
            // stay below 120 for every step ≥ 1 (11:30 gives 119/step), so they never collide with
            // afternoon keys. At step 60 the morning yields keys 0 and 1, with 10:31 the first
            // minute of key 1.
            int mx = t.Hour * 60 + t.Minute;
            if (mx == 9 * 60 + 30) return 0;
            if (mx >= 9 * 60 + 31 && mx <= 11 * 60 + 30)
                return (mx - (9 * 60 + 31)) / step;
            if (mx == 13 * 60) return 120;
            if (mx >= 13 * 60 + 1 && mx <= 15 * 60)
                return 120 + (mx - (13 * 60 + 1)) / step;
            // Minutes outside 09:30–11:30 and 13:00–15:00 return -1, and AggregateMinutes skips them.
            return -1;
        }

        private static void NoteFail()
        {
            // The third consecutive counted failure opens a 60-second cooldown and resets the
            // streak, so after it ends another three failures are needed to reopen it.
            lock (_lk)
            {
                _failStreak++;
                if (_failStreak >= FailLimit) { _coolUntil = DateTime.Now.AddSeconds(CoolSeconds); _failStreak = 0; }
            }
        }
    }
}
