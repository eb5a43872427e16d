/*
 * Screens Shanghai and Shenzhen stocks during the trading session for the 5/108-day moving-average
 * cross structure plus late-session strength checks. Run builds the trading calendar from the
 * index, picks a cutoff and loads the whole-market code list. Up to eight worker threads then pull
 * codes from a shared counter, read daily and 5-minute bars, and rebuild today's partial bar.
 * Evaluate turns each structural hit into a Row carrying pass/fail reasons. Complete 14:50 runs
 * are written to an XML snapshot, which Cached reuses for up to ten minutes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.Scan
{
    public static class Ma108TailScan
    {
        public const string Rules =
            "沿用5日均线上穿108日均线、金叉后收盘一直不破108线的原结构；金叉距今按当前设置。\r\n" +
            "尾盘再同时要求：价格不低于当日开盘、较昨收上涨并站上5日线；累计量达到此前5日均量；价格位于当日高低点中位以上；未封涨停/跌停且有有效成交。\r\n" +
            "14:50前只作预览；之后固定用截至14:50的46根5分钟K线重建当日日线。盘后显示回放，不用收盘价倒算。参考价为截止时刻价格，不是假定成交。\r\n" +
            "直接上攻、回踩不破和推荐档仍是显示过滤。默认只看尾盘通过；取消可查看未通过原因。\r\n原推荐档回测采用其他买入时点，不能代表本尾盘筛选的收益或次日红盘率。";
        /// <summary>
        /// Holds a single Auto flag, which nothing in this file reads.
        /// </summary>
        public sealed class Options { public bool Auto; }
        public sealed class Row
        {
            /// <summary>
            /// Structural hit from Ma108Scan.OneCore, with Name filled in by Evaluate.
            /// </summary>
            public Ma108Scan.Hit Hit;
            public DateTime Cutoff, ScannedAt;
            /// <summary>
            /// Reference is the cutoff price converted back to the exchange scale by dividing by
            /// the price factor; VolumeRatio is cumulative volume over the prior five-day average
            /// volume, or 0 when that average is not positive.
            /// </summary>
            public double Reference, VolumeRatio;
            public double PrevClose;             // 交易所昨收（0 = 未知）
            public bool Eligible;
            public string Reason = "";
        }
        public sealed class Result
        {
            public DateTime Day, Cutoff, SavedAt;
            /// <summary>
            /// Pool is the number of codes queued and Checked counts every code a worker claimed,
            /// whatever the outcome. Missing counts codes that threw; Excluded counts ST or 退
            /// names; Prefiltered counts codes rejected by MayMatchToday before any minute data is
            /// fetched.
            /// </summary>
            public int CrossWithin, Pool, Checked, Missing, Excluded, Prefiltered;
            public bool Cancelled, Cached;
            public double Seconds;
            public List<Row> Rows = new List<Row>();
            public List<string> Errors = new List<string>();
        }

        /// <summary>
        /// Writes XML through a temporary file so the target is only ever replaced by a fully
        /// written file.
        /// </summary>
        public static void Save<T>(string path, T value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // A GUID in the temp name keeps concurrent saves to the same path from sharing one
            // temp file.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = File.Create(temp)) new XmlSerializer(typeof(T)).Serialize(stream, value);
                // File.Move fails if the destination exists, so an existing snapshot is swapped in
                // with File.Replace instead.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// A missing file yields a fresh instance for reference types, and default(T) for value
        /// types.
        /// </summary>
        public static T Read<T>(string path) where T : new()
        {
            if (!File.Exists(path)) return default(T) == null ? new T() : default(T);
            using (var stream = File.OpenRead(path)) return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        /// <summary>
        /// Cheap filter on history before today, which avoids downloading minute bars; it needs at
        /// least 109 closed days.
        /// </summary>
        internal static bool MayMatchToday(List<Bar> previous, int days)
        {
            if (previous.Count < 109) return false;
            // If the 5-day average is not above the 108-day average, a cross could still happen
            // today, so the stock stays a candidate.
            if (previous.Skip(previous.Count - 5).Average(b => b.Close) <=
                previous.Skip(previous.Count - 108).Average(b => b.Close)) return true;
            // Otherwise the cross must already exist, so the full structure check runs on the last
            // closed bar.
            return Ma108Scan.OneCore("", previous, days, previous.Count - 1) != null;
        }

        /// <summary>
        /// Returns null when today's partial bar breaks the structure; otherwise it returns a Row
        /// whose Eligible flag is true only when no late-session reason was collected.
        /// </summary>
        public static Row Evaluate(string code, string name, List<Bar> previous, Bar partial, int days, double factor,
            double exchangePrevClose, DateTime cutoff, DateTime scannedAt)
        {
            // Copying previous keeps the caller's list unchanged while the partial bar is appended
            // as today's bar.
            var bars = new List<Bar>(previous); bars.Add(partial);
            var hit = Ma108Scan.OneCore(code, bars, days, bars.Count - 1);
            if (hit == null) return null;
            hit.Name = name;
            var row = new Row { Hit = hit, Cutoff = cutoff, ScannedAt = scannedAt, Reference = partial.Close / factor, PrevClose = exchangePrevClose };
            // Base volume is the average over at most the last five prior days. For example, an
            // average of 1,000,000 with a partial volume of 1,200,000 gives a ratio of 1.2, which
            // passes the volume rule.
            double baseVol = previous.Skip(Math.Max(0, previous.Count - 5)).Average(b => b.Volume);
            row.VolumeRatio = baseVol > 0 ? partial.Volume / baseVol : 0;
            List<string> reasons = new List<string>();
            // Price must be at or above today's open, strictly above yesterday's close and at or
            // above the 5-day average; any failure adds one combined reason.
            if (partial.Close < partial.Open || partial.Close <= previous.Last().Close || partial.Close < hit.Ma5)
                reasons.Add("价格未转强/未站上5日线");
            if (row.VolumeRatio < 1) reasons.Add("累计量不足5日均量");
            if (partial.Close < (partial.High + partial.Low) / 2) reasons.Add("冲高回落至当日中位以下");
            // Without a positive factor, previous close and volume, the limit prices cannot be
            // checked, so this branch adds a data reason in their place.
            if (factor <= 0 || exchangePrevClose <= 0 || partial.Volume <= 0) reasons.Add("成交/昨收数据不足");
            else
            {
                // sz30 codes use a 20% band; all other codes use 10%.
                double limit = code.StartsWith("sz30") ? 0.20 : 0.10;
                // Limits are rounded to cents, away from zero on a midpoint. With a previous close
                // of 10.00 at 10%, up is 11.00 and down is 9.00, so a reference of 10.995 or more
                // counts as limit-up.
                double up = Math.Round(exchangePrevClose * (1 + limit), 2, MidpointRounding.AwayFromZero);
                double down = Math.Round(exchangePrevClose * (1 - limit), 2, MidpointRounding.AwayFromZero);
                if (row.Reference >= up - .005) reasons.Add("涨停价不列入买入候选");
                if (row.Reference <= down + .005) reasons.Add("跌停价排除");
            }
            row.Eligible = reasons.Count == 0;
            row.Reason = row.Eligible ? "5+108结构有效；价在线上且转强、量能达标、无明显回落、未封涨停" :
                string.Join("；", reasons.ToArray());
            return row;
        }

        /// <summary>
        /// Returns a saved result only for a 14:50 cutoff whose day, cutoff and cross window match,
        /// that was not cancelled and checked every code, that did not miss data for every code,
        /// and that was saved within the last ten minutes, not in the future. Any read error is
        /// logged and treated as no cache.
        /// </summary>
        internal static Result Cached(string path, DateTime day, DateTime cutoff, int days, DateTime now)
        {
            try
            {
                if (!File.Exists(path) || cutoff.TimeOfDay != new TimeSpan(14, 50, 0)) return null;
                var r = Read<Result>(path);
                if (r.Day != day || r.Cutoff != cutoff || r.CrossWithin != days || r.Cancelled ||
                    r.Pool == 0 || r.Checked != r.Pool || r.Missing == r.Pool ||
                    r.SavedAt > now || (now - r.SavedAt).TotalMinutes > 10) return null;
                r.Cached = true; return r;
            }
            catch (Exception ex) { ErrLog.Note("Ma108Tail.Cache", ex); return null; }
        }

        /// <summary>面板用的入口：全市场尾盘筛选，不逐条回调。threads 不改变工作线程数（Run 固定最多 8 个）。</summary>
        public static Result Scan(int days, Action<string> log, ChanSelectScan.Stop stop, bool force, int threads)
        {
            return Run(days, stop, log, force, null);
        }

        public static Result Run(int days, ChanSelectScan.Stop stop, Action<string> log, bool force, Action<Row> onHit)
        {
            // A null restricted list means the whole market is scanned, so the cache can be used.
            return Run(days, stop, log, force, onHit, null);
        }

        internal static Result Run(int days, ChanSelectScan.Stop stop, Action<string> log, bool force,
            Action<Row> onHit, List<string> restricted)
        {
            var clock = Stopwatch.StartNew();
            if (stop == null) stop = new ChanSelectScan.Stop();
            if (log == null) log = delegate { };
            // The cross window is clamped to 1..120 days.
            days = Math.Max(1, Math.Min(120, days));
            string indexName;
            // The last 30 index bars up to today form the calendar; its last entry is the scan day
            // and the one before it must match each stock's last closed bar.
            var calendar = ChanSelectScan.Daily("sh000001", false, 30, out indexName)
                .Where(b => b.Time.Date <= DateTime.Today).Select(b => b.Time.Date).ToList();
            if (calendar.Count < 16) throw new IOException("交易日历不足");
            var result = new Result { Day = calendar.Last(), CrossWithin = days };
            // Before 9:35 the first 5-minute bar is not complete, so no partial bar can be built.
            result.Cutoff = ChanSelectScan.Cutoff(result.Day, DateTime.Now);
            if (result.Cutoff.TimeOfDay < new TimeSpan(9, 35, 0))
                throw new IOException("9:35后有完整分钟数据才可预览");
            string cacheDir = Path.Combine(AppConfig.BaseDir(), "ma108_tail_cache");
            string cachePath = Path.Combine(cacheDir, "v2527_" + result.Day.ToString("yyyyMMdd") + "_" +
                result.Cutoff.ToString("HHmm") + "_" + days + ".xml");
            // The cache is skipped when forced, when scanning a restricted list or when a stop was
            // already requested.
            if (!force && restricted == null && !stop.Requested)
            {
                var cached = Cached(cachePath, result.Day, result.Cutoff, days, DateTime.Now);
                if (cached != null) { cached.Seconds = clock.Elapsed.TotalSeconds; return cached; }
            }
            log("读取5+108全市场名单与股票名称…");
            // Only sh60, sz00 and sz30 codes are kept, sorted so the work order is stable.
            List<string> codes = restricted ?? MarketSnapshot.All().Keys
                .Where(c => c.StartsWith("sh60") || c.StartsWith("sz00") || c.StartsWith("sz30"))
                .OrderBy(c => c).ToList();
            result.Pool = codes.Count;
            if (result.Pool == 0) throw new IOException("全市场名单为空，未开始筛选");
            if (stop.Requested) { result.Cancelled = true; return result; }
            var quotes = MarketData.GetQuotes(codes);
            // index is the shared work cursor, advanced with Interlocked.Increment so each code is
            // claimed by exactly one worker; sync guards every write to result.
            int index = -1; object sync = new object();
            var threads = new List<Thread>();
            for (int worker = 0; worker < Math.Min(8, codes.Count); worker++)
            {
                var thread = new Thread(delegate()
                {
                    while (!stop.Requested)
                    {
                        int i = Interlocked.Increment(ref index);
                        if (i >= codes.Count) return;
                        string code = codes[i];
                        try
                        {
                            Quote q;
                            if (!quotes.TryGetValue(code, out q) || string.IsNullOrWhiteSpace(q.Name) ||
                                q.Time.Date != result.Day) throw new IOException("名称/交易日报价缺失");
                            if (q.Name.ToUpperInvariant().Contains("ST") || q.Name.Contains("退"))
                            {
                                lock (sync) result.Excluded++;
                                continue;
                            }
                            string err;
                            // Fetches at least 175 daily bars, or the window plus 140, so that
                            // 108-day averages exist across the whole cross window.
                            var bars = Tdx7709.GetKline(code.Substring(2), Period.Day, Math.Max(175, days + 140),
                                out err, code.StartsWith("sh") ? 1 : 0, 1);
                            // An error text of 该页返回空 is tolerated as long as enough bars came
                            // back.
                            if (bars == null || bars.Count < 110 || (!string.IsNullOrEmpty(err) && err != "该页返回空"))
                                throw new IOException("日线不足/读取失败：" + err);
                            bars = ChanSelectScan.NormalizeBackupDaily(bars, code);
                            var previous = bars.Where(b => b.Time.Date < result.Day).ToList();
                            var old = bars.FirstOrDefault(b => b.Time.Date == result.Day);
                            // The daily series must end yesterday and also contain today's bar,
                            // whose open is needed for the price factor.
                            if (previous.Count < 109 || old == null || previous.Last().Time.Date != calendar[calendar.Count - 2])
                                throw new IOException("日线未更新/前一交易日缺行情");
                            if (!MayMatchToday(previous, days))
                            {
                                lock (sync) result.Prefiltered++;
                                continue;
                            }
                            // Breaking here still runs the finally block, so the claimed code is
                            // counted in Checked.
                            if (stop.Requested) break;
                            var minute = Tdx7709.GetKline(code.Substring(2), Period.M5, 240, out err,
                                code.StartsWith("sh") ? 1 : 0, 0);
                            if (minute == null) throw new IOException("分钟取数失败：" + err);
                            // The 5-minute bar stamped 9:35 is the session's first bar; its open
                            // anchors the scale between the minute and daily series.
                            var openBar = minute.FirstOrDefault(b => b.Time == result.Day.AddMinutes(9 * 60 + 35));
                            if (openBar == null || openBar.Open <= 0 || old.Open <= 0) throw new IOException("缺今日开盘分钟");
                            // Example: a daily open of 20.00 and a minute open of 10.00 give a
                            // factor of 2, so minute prices are doubled to match the daily
                            // history, and Evaluate divides by 2 for Reference.
                            double factor = old.Open / openBar.Open;
                            var partial = ChanSelectScan.PartialDay(minute, result.Day, result.Cutoff, factor, 100);
                            if (partial == null) throw new IOException("截止分钟不完整/无成交");
                            var row = Evaluate(code, q.Name, previous, partial, days, factor, q.PreClose,
                                result.Cutoff, DateTime.Now);
                            if (row != null)
                            {
                                lock (sync) result.Rows.Add(row);
                                if (onHit != null) onHit(row);
                            }
                        }
                        catch (Exception ex)
                        {
                            lock (sync) { result.Missing++; result.Errors.Add(code + "：" + ex.Message); }
                        }
                        finally
                        {
                            // Progress is logged every 100 codes and once at the end; Checked
                            // rises here even for excluded, prefiltered or failed codes.
                            lock (sync)
                            {
                                result.Checked++;
                                if (result.Checked % 100 == 0 || result.Checked == result.Pool)
                                    log("5+108尾盘已检查 " + result.Checked + "/" + result.Pool + "；结构命中 " + result.Rows.Count +
                                        "；尾盘通过 " + result.Rows.Count(x => x.Eligible) +
                                        "；缺数据 " + result.Missing + "；用时 " + clock.Elapsed.TotalSeconds.ToString("F0") + "秒");
                            }
                        }
                    }
                }); thread.IsBackground = true; thread.Name = "Ma108Tail"; threads.Add(thread); thread.Start();
            }
            foreach (var thread in threads) thread.Join();
            result.Cancelled = stop.Requested; result.SavedAt = DateTime.Now; result.Seconds = clock.Elapsed.TotalSeconds;
            // Eligible rows come first, then the highest volume ratio, with the code as a
            // tiebreaker.
            result.Rows = result.Rows.OrderByDescending(x => x.Eligible).ThenByDescending(x => x.VolumeRatio)
                .ThenBy(x => x.Hit.Code).ToList();
            // Only complete, uncancelled, full-market 14:50 runs where at least one code had data
            // are saved, which matches what Cached accepts.
            if (restricted == null && !result.Cancelled && result.Checked == result.Pool && result.Missing < result.Pool &&
                result.Cutoff.TimeOfDay == new TimeSpan(14, 50, 0))
            {
                // A failed save is only logged, so the result still returns.
                try { Save(cachePath, result); }
                catch (Exception ex) { log("结果已显示，但保存快照失败：" + ex.Message); }
            }
            return result;
        }
    }
}
