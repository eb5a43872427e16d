/*
 * Builds ranked lists of stock picks from limit-up data and then refines them in place with later
 * market data. BuildTailPool gathers recent main-board limit-up records, from a live scan or from
 * local history. It caches the full list per local calendar day under a lock and trims it by board
 * count. PickNShape passes that pool through AnalyzeNShape, which reads daily bars, checks them
 * against a market day and scores a rise-then-pullback shape. PickLianban and PickTailDip score
 * board items or live quotes directly. ApplyAuction, PickTailBuy, the big-order methods and
 * MarkTailSelected all mutate the same Pick objects, so their call order decides which fields are
 * valid.
 */
using System;
using System.Collections.Generic;
using ChanAlert.Core;
using ChanAlert.Data;
namespace ChanAlert.Scan
{
    /// <summary>
    /// 选股器：构建候选池，给连板、N字二波、尾盘低吸打分。
    /// 另外负责竞价调分、尾盘大单确认、尾盘买点判定和弱转强标注。
    /// </summary>
    public static class Selector
    {
        // ----- N字二波阈值 -----
        public const double MinWave1 = 0.10;      // 第一波 ≥ +10%
        public const double MaxWave1 = 0.70;      // 第一波 ≤ +70%
        public const double MinPull = 0.03;       // 回调 ≥ 3%
        public const double MaxPull = 0.20;       // 回调 ≤ 20%
        public const int MinPullDays = 2;         // 回调 ≥ 2 天
        /// <summary>
        /// When BuildTailPool is given days of zero or less, it uses this value as the lookback
        /// length.
        /// </summary>
        public const int MaxPullDays = 15;        // 回调 ≤ 15 天（也是候选池的默认天数）
        /// <summary>
        /// Example: with L0 = 10.00, any latest close under 9.60 is rejected.
        /// </summary>
        public const double MinL0Ratio = 0.96;    // 不破最低点：现价 ≥ L0 × 该值
        public const int LeaderBoards = 2;        // 龙头门槛（≥2 板即算龙头）
        public const double LeaderWave1 = 0.2;    // 非龙头时第一波至少 +20%

        /// <summary>
        /// 当天已扫过的候选池缓存。同一天内第一次扫出的候选池会缓存住，
        /// 之后的调用都用同一份名单（按 cap 裁剪），跨天或 force=true 时重扫。
        /// </summary>
        private static List<ZtRecord> _tailPoolAll = null;   // 当天扫出的候选池
        /// <summary>
        /// The date string the cache was filled on. It holds an empty string until the first scan,
        /// so the day check at the cache read fails and a scan runs.
        /// </summary>
        private static string _tailPoolDay = "";             // _tailPoolAll 那一天的 yyyyMMdd
        /// <summary>
        /// These are the exclusion counts from the scan that filled the cache. A cache hit replays
        /// them in its log line instead of recounting.
        /// </summary>
        private static int _tailPoolDrop20 = 0, _tailPoolDrop30 = 0;  // 当天排除的 20cm/30cm 计数 (仅日志用)
        /// <summary>
        /// Every read and write of the three cache fields above happens inside a lock on this
        /// object, so a concurrent caller never sees a day paired with another day's list.
        /// </summary>
        private static readonly object _tailPoolLock = new object();

        // 尾盘买点：振幅超过该值直接否决
        public static double MaxAmpHard = 5.0;

        /// <summary>可调: 止损百分比（相对买入价）</summary>
        public static double StopLossPct  = 5.0;
        /// <summary>可调: 目标1 百分比</summary>
        public static double Target1Pct   = 5.0;
        /// <summary>可调: 目标2 百分比</summary>
        public static double Target2Pct   = 10.0;

        /// <summary>
        /// TailHoldDays is used only inside the PlanText string built by PickTailBuy. It does not
        /// change any score.
        /// </summary>
        public static int    TailHoldDays = 5;   // 持有天数（写进操作计划文本）

        /// <summary>风险标记：竞价高开 ≥6%、换手 >15%、开板 ≥2 次。</summary>
        public static List<string> RiskFlags(Pick p)
        {
            // Builds a fresh list of flags on each call. IsSafe and RiskTag both call this method
            // and derive their results from it.
            var flags = new List<string>();
            // The auction flag can only appear once ApplyAuction has set HasAuction. Before that,
            // a high AuctionPct is ignored.
            if (p.HasAuction && p.AuctionPct >= 6) flags.Add("高开≥6%");
            if (p.TurnoverRate > 15) flags.Add("换手>15%");
            if (p.OpenTimes >= 2) flags.Add("开板≥2次");
            return flags;
        }

        /// <summary>
        /// Returns true when none of the three risk flags apply.
        /// </summary>
        public static bool IsSafe(Pick p) { return RiskFlags(p).Count == 0; }

        public static string RiskTag(Pick p)
        {
            var flags = RiskFlags(p);
            // Returns an empty string when there are no flags. Otherwise it returns, for example,
            // "⚠ 高开≥6%+换手>15% ｜ " so the result can be prefixed to other text.
            if (flags.Count == 0) return "";
            return "⚠ " + string.Join("+", flags.ToArray()) + " ｜ ";
        }

        /// <summary>
        /// 连板选股：按板数过滤当日涨停梯队，再按
        /// 封板时间 / 封单占比 / 开板次数 / 换手率 / 流通市值 / 同题材涨停家数 / 一字板 打分（封顶 100）。
        /// </summary>
        public static List<Pick> PickLianban(LimitUpBoard board, int targetBoards, int topN)
        {
            // The result list is filtered to targetBoards, scored, sorted, and cut to topN.
            var list = new List<Pick>();
            // A null board returns an empty list rather than throwing.
            if (board == null) return list;

            // -------- 盘面统计：每个涨停原因一共多少家涨停 --------
            var reasonCount = new Dictionary<string, int>();
            // This first pass covers every item on the board, whatever its board count, so theme
            // heat reflects the whole day's limit-up list and not just the target tier.
            foreach (var it in board.Items)
            {
                if (string.IsNullOrEmpty(it.Reason)) continue;
                // Splits on plus, full-width comma, ASCII comma, the enumeration comma and space.
                // Empty pieces are dropped.
                var rs = it.Reason.Split(new char[]{'+','，',',','、',' '}, StringSplitOptions.RemoveEmptyEntries);
                foreach (var raw in rs)
                {
                    var key = raw.Trim();
                    // Single-character fragments are never counted, so a later lookup of such a
                    // fragment finds nothing.
                    if (key.Length < 2) continue;
                    // TryGetValue leaves c at 0 for a missing key, so the first sighting stores 1.
                    // A fragment repeated within one item's reason is counted each time it
                    // appears.
                    int c; reasonCount.TryGetValue(key, out c); reasonCount[key] = c + 1;
                }
            }

            // Each item was also counted in the first pass, so any reason fragment of two or more
            // characters gives it a count of at least 1.
            foreach (var it in board.Items)
            {
                if (it.Boards != targetBoards) continue;   // 按板数过滤（1→首板 / 2→二板 / 3→三板）
                var p = new Pick();
                p.Code = it.Code; p.Name = it.Name;
                // Any targetBoards other than 1 is labelled SecondBoard, including 3 and higher.
                p.Kind = targetBoards == 1 ? PickKind.FirstBoard : PickKind.SecondBoard;
                p.Price = it.Price; p.ChangePct = it.ChangePct; p.Boards = it.Boards;
                p.FloatCap = it.FloatCap; p.Theme = it.Reason;
                p.SealText = it.SealText;          // 原始封单文本
                p.SealTimeText = it.FirstSealText; // 原始封板时间
                p.TurnoverRate = it.TurnoverRate;  // 换手率（%）
                p.OpenTimes = it.OpenTimes;        // 开板次数

                double score = 0;

                // ---- ① 封板时间（0~30 分）: 封板越早越强 ----
                double minutes = it.SealMinutes;
                // The bands are checked in ascending order, so the first band that fits wins.
                // Example: SealMinutes 45 fails the ≤5 and ≤30 bands and lands in ≤60, adding 20.
                if (minutes <= 5)       { score += 30; p.Reasons.Add("开盘秒板"); }
                else if (minutes <= 30) { score += 26; p.Reasons.Add("早盘封板 " + it.FirstSealText); }
                else if (minutes <= 60) { score += 20; p.Reasons.Add("上午封板 " + it.FirstSealText); }
                else if (minutes <= 150){ score += 13; p.Reasons.Add("午后封板 " + it.FirstSealText); }
                else                    { score +=  5; p.Reasons.Add("尾盘封板 " + it.FirstSealText); }

                // ---- ② 封单占比（0~25 分）----
                double sealRatio = it.SealRatio;
                // A SealRatio of zero or below adds no points and no reason text.
                if (sealRatio >= 0.0300)       { score += 25; p.Reasons.Add("封单极强 " + it.SealText); }
                else if (sealRatio >= 0.0150)  { score += 19; p.Reasons.Add("封单强 " + it.SealText); }
                else if (sealRatio >= 0.0080)  { score += 12; p.Reasons.Add("封单尚可 " + it.SealText); }
                else if (sealRatio > 0)        { score += 6;  p.Reasons.Add("封单偏弱 " + it.SealText); }

                // ---- ③ 开板次数（0~15 分）----
                if (it.OpenTimes == 0)      { score += 15; p.Reasons.Add("未开板"); }
                else if (it.OpenTimes == 1) { score += 9;  p.Reasons.Add("开板1次"); }
                else if (it.OpenTimes == 2) { score += 4;  p.Reasons.Add("开板2次"); }
                else                        { p.Reasons.Add("开板" + it.OpenTimes + "次(不稳)"); }

                // ---- ④ 换手率调分（0~15 分）: 适度换手更健康，过大/过小扣分 ----
                double tr = it.TurnoverRate;
                // A turnover of 0 or below matches no band, so it adds nothing and no reason text.
                // Example: 18.2 falls in the 15–25 band and adds 12.
                if (tr >= 5 && tr <= 15)      { score += 15; p.Reasons.Add("换手" + tr.ToString("F1") + "%(健康)"); }
                else if (tr > 15 && tr <= 25) { score += 12; p.Reasons.Add("换手" + tr.ToString("F1") + "%"); }
                else if (tr > 25 && tr <= 40) { score += 7;  p.Reasons.Add("换手" + tr.ToString("F1") + "%(偏大)"); }
                else if (tr <  5 && tr > 0)   { score += 7;  p.Reasons.Add("换手" + tr.ToString("F1") + "%(惜售)"); }
                else if (tr > 40)             { score += 2;  p.Reasons.Add("换手" + tr.ToString("F1") + "%(过大)"); }

                // ---- ⑤ 流通市值调分（0~15 分）: 适中最佳，太大或太小都扣分 ----
                double cap = it.FloatCap / 1e8; // 亿
                // FloatCap is divided by 1e8 first. Example: 8e9 becomes 80, which lies in the
                // 30–150 band and adds 15. A cap of 0 or below adds nothing.
                if (cap >= 30 && cap <= 150)     { score += 15; p.Reasons.Add("流通" + cap.ToString("F0") + "亿(适中)"); }
                else if (cap > 150 && cap <= 300){ score += 10; p.Reasons.Add("流通" + cap.ToString("F0") + "亿"); }
                else if (cap >= 15 && cap < 30)  { score += 8;  p.Reasons.Add("流通" + cap.ToString("F0") + "亿(偏小)"); }
                else if (cap > 300)              { score += 4;  p.Reasons.Add("流通" + cap.ToString("F0") + "亿(偏大)"); }
                else if (cap > 0)                { score += 3;  p.Reasons.Add("流通" + cap.ToString("F0") + "亿(易被砸)"); }

                // ---- ⑥ 题材分（0~22 分）: 有涨停原因 +10 · 同原因涨停家数越多越强 ----
                if (!string.IsNullOrEmpty(it.Reason))
                {
                    // Having any reason at all adds 10. The cross-board count can add up to 12
                    // more.
                    score += 10;
                    int maxCnt = 0;
                    // Uses the same separators as the counting pass, so keys line up with
                    // reasonCount.
                    var reasons = it.Reason.Split(new char[]{'+','，',',','、',' '}, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var r in reasons)
                    {
                        // Takes the highest count among this item's fragments. Example: if one
                        // fragment is on 2 board items and another on 5, maxCnt is 5, giving +12
                        // and a total theme score of 22.
                        int c; if (reasonCount.TryGetValue(r.Trim(), out c) && c > maxCnt) maxCnt = c;
                    }
                    // A maxCnt of 1 means only this item carries the theme, so only the base 10
                    // applies.
                    if (maxCnt >= 4)      { score += 12; p.Reasons.Add("板块爆发(" + maxCnt + "家涨停)"); }
                    else if (maxCnt >= 2) { score += 6;  p.Reasons.Add("板块效应(" + maxCnt + "家)"); }
                }

                // ---- ⑦ 一字板：买不进, 扣分 ----
                if (it.IsOneWord) { score -= 10; p.Reasons.Add("一字板(难买入)"); }

                // A one-word board can push a weak score below zero. The floor is applied before
                // ScoreRaw is stored.
                if (score < 0) score = 0;
                // ScoreRaw keeps the value above 100 if there is one. The bands can sum to 122
                // (30+25+15+15+15+22), so the cap on Score does take effect.
                p.ScoreRaw = score;
                if (score > 100) score = 100;
                p.Score = score;
                list.Add(p);
            }
            // After ranking, topN of zero or less keeps the whole list.
            list.Sort(Pick.ByRank);
            if (topN > 0 && list.Count > topN) list = list.GetRange(0, topN);
            return list;
        }

        // ----- 候选池裁剪: 按最高连板数降序, 同层级再按最近连板数降序, 取前 cap 只 -----
        private static List<ZtRecord> TrimPool(List<ZtRecord> src, int cap)
        {
            // Copies the input first, so sorting never reorders the cached day list that
            // BuildTailPool passes in.
            var list = new List<ZtRecord>(src);
            // 先按连板数(MaxBoards)降序, 再按最近那次涨停连板数降序
            list.Sort(delegate(ZtRecord a, ZtRecord b) {
                // Orders by MaxBoards descending, then by Boards descending. List.Sort is not
                // stable, so rows that tie on both keys have no fixed order.
                if (a.MaxBoards != b.MaxBoards) return b.MaxBoards.CompareTo(a.MaxBoards);
                return b.Boards.CompareTo(a.Boards);
            });
            // A cap of zero or less returns every row.
            if (cap > 0 && list.Count > cap) list = list.GetRange(0, cap);
            return list;
        }

        /// <summary>
        /// 构建候选池: 近 days 个交易日的涨停股, 只留 10cm 主板（20cm / 北交所 30cm 排除）。<para/>
        /// 优先用实时扫描, 取不到时回退本地涨停库; 结果按连板数裁剪到 cap 只。
        /// </summary>
        public static List<ZtRecord> BuildTailPool(int days, int cap, Action<string> log)
            { return BuildTailPool(days, cap, log, false); }

        /// <param name="force">true = 忽略当天缓存, 重新扫描</param>
        public static List<ZtRecord> BuildTailPool(int days, int cap, Action<string> log, bool force)
        {
            // Example: days = 0 becomes MaxPullDays, which is 15.
            if (days <= 0) days = MaxPullDays;
            // The cache key uses the local clock, so a new calendar day forces a rescan even
            // without force.
            string today = DateTime.Now.ToString("yyyyMMdd");

            // 同一天已扫过就直接用缓存的名单
            if (!force)
            {
                lock (_tailPoolLock)
                {
                    // On a hit, the cached list is reused whatever days value is passed now. Only
                    // cap is applied again, and the log prints the current days.
                    if (_tailPoolAll != null && _tailPoolDay == today)
                    {
                        // Trimming runs on a copy inside the lock, so the cached list itself stays
                        // complete and unsorted.
                        var trimmed = TrimPool(_tailPoolAll, cap);
                        if (log != null) log(string.Format(
                            "候选池 {0} 只 · 用【当天已扫的名单】（近 {1} 日涨停 · 只留 10cm 主板，已排除 20cm {2} 只 / 30cm {3} 只）· 当天不再重扫",
                            trimmed.Count, days, _tailPoolDrop20, _tailPoolDrop30));
                        return trimmed;
                    }
                }
            }

            var cand = new List<ZtRecord>();
            string desc = "";
            int drop20 = 0, drop30 = 0;  // 本次排除的 20cm 和 30cm 计数 (写进日志)

            // ---------- 实时涨停池 ----------
            try
            {
                // Any exception from the scan or the merge below is caught by the outer handler.
                // cand then stays empty and the local-library fallback runs.
                var live = FastZtScan.Scan(days, true, log);
                if (live != null && live.Count > 0)
                {
                    // Merges the live rows by normalized code, so each stock appears once in the
                    // pool.
                    var map = new Dictionary<string, ZtRecord>();   // 只留 10cm 主板
                    // The HashSet makes each excluded code count once, even when the scan returns
                    // it on several days.
                    var drop = new HashSet<string>();                // 被排除的 20cm/30cm (去重)
                    for (int i = 0; i < live.Count; i++)
                    {
                        var s = live[i];
                        if (s == null || string.IsNullOrEmpty(s.Code)) continue;
                        var code = MarketData.Normalize(s.Code);
                        if (string.IsNullOrEmpty(code)) continue;
                        // Non-main-board codes go to the 30cm count when ZtGene.IsBeiJiao says so,
                        // and to the 20cm count otherwise.
                        if (!ZtGene.IsMainBoard(code))
                        {
                            // ---- 不是 10cm 主板: 统计后丢弃 ----
                            if (drop.Add(code))
                            {
                                var p = ZtGene.Pure(code);
                                if (ZtGene.IsBeiJiao(p)) drop30++;
                                else drop20++;
                            }
                            continue;
                        }
                        ZtRecord r;
                        if (!map.TryGetValue(code, out r))
                        {
                            r = new ZtRecord();
                            // The first row for a code seeds both Boards and MaxBoards from the
                            // same value.
                            r.Code = code; r.Date = s.Date; r.Boards = s.Boards; r.MaxBoards = s.Boards;
                            r.Reason = "通达信实时扫描";
                            map[code] = r;
                        }
                        else
                        {
                            // 重复的取最近一次涨停日 + 最大连板数
                            if (s.Date > r.Date) r.Date = s.Date;
                            // Date, MaxBoards and Boards are each raised independently, so they
                            // can come from different rows. Example: rows (day 1, 3 boards) and
                            // (day 5, 1 board) merge to Date = day 5, Boards = 3, MaxBoards = 3.
                            if (s.Boards > r.MaxBoards) r.MaxBoards = s.Boards;
                            if (s.Boards > r.Boards) r.Boards = s.Boards;
                        }
                    }
                    // The order of Dictionary values is not defined. TrimPool sorts the list
                    // afterwards.
                    cand = new List<ZtRecord>(map.Values);
                    desc = "通达信实时扫描";

                    // 实时扫描不带名称 · 用行情接口补名称
                    try
                    {
                        // Name filling has its own catch, so a quote failure logs an error but
                        // keeps the candidates already built.
                        var missing = new List<string>();
                        foreach (var r in cand)
                        {
                            if (r != null && !string.IsNullOrEmpty(r.Code) && string.IsNullOrEmpty(r.Name))
                                missing.Add(r.Code);
                        }
                        if (missing.Count > 0)
                        {
                            // One batch request covers every code that still has no name.
                            var qs = MarketData.GetQuotes(missing);
                            int filled = 0;
                            foreach (var r in cand)
                            {
                                if (r == null || !string.IsNullOrEmpty(r.Name)) continue;
                                Quote q;
                                // Codes missing from the reply keep an empty Name. The log below
                                // reports filled versus requested counts.
                                if (qs != null && qs.TryGetValue(r.Code, out q) && q != null && !string.IsNullOrEmpty(q.Name))
                                { r.Name = q.Name; filled++; }
                            }
                            if (log != null) log(string.Format("补名称 {0}/{1} 只（HTTP 行情）", filled, missing.Count));
                        }
                    }
                    catch (Exception e) { ErrLog.Note("Selector.BuildTailPool.补名", e); }
                }
            }
            catch (Exception e) { ErrLog.Note("Selector.BuildTailPool.实时", e); }

            // ---------- 本地涨停库（实时不可用时的兜底） ----------
            if (cand.Count == 0)
            {
                try
                {
                    // Reached when the live scan threw, returned nothing, or every row was
                    // excluded. In that last case the drop counts from the live scan are still
                    // reported.
                    if (log != null) log("通达信实时扫不到涨停池，回退到本地库");
                    // Local rows are added as they are, with no merging by code and no
                    // normalization.
                    var all = ZtHistory.RecentStocks(days);
                    if (all != null)
                        for (int i = 0; i < all.Count; i++)
                        {
                            var s = all[i];
                            if (s == null || string.IsNullOrEmpty(s.Code)) continue;
                            if (ZtGene.IsMainBoard(s.Code)) cand.Add(s);
                        }
                    // desc is set even when the fallback found nothing, so the log still names the
                    // source.
                    desc = "本地涨停库（回退）";
                }
                catch (Exception e) { ErrLog.Note("Selector.BuildTailPool.回退", e); }
            }

            // Records the untrimmed size so the log can show how many rows the cap removed.
            int allCount = cand.Count;

            // 缓存当天扫出的完整名单
            lock (_tailPoolLock)
            {
                // The cache is overwritten even when both sources gave nothing. Later calls that
                // day without force then return an empty pool until force is used or the date
                // changes.
                _tailPoolAll = new List<ZtRecord>(cand);
                _tailPoolDay = today;
                _tailPoolDrop20 = drop20;
                _tailPoolDrop30 = drop30;
            }

            // Trims the local list rather than the cached copy. Both start with the same contents.
            var trimed = TrimPool(cand, cap);
            if (log != null)
            {
                string extra = "";
                if (drop20 > 0 || drop30 > 0)
                    extra = string.Format("，已排除 20cm {0} 只 / 30cm 北交所 {1} 只", drop20, drop30);
                // Example: 60 filtered rows with cap 40 gives "过滤后 60 只，按连板数取前 40". When nothing
                // was cut, the text is empty.
                string cut = trimed.Count < allCount ? string.Format("（过滤后 {0} 只，按连板数取前 {1}）", allCount, trimed.Count) : "";
                log(string.Format("候选池 {0} 只{1}（{2} · 近 {3} 个交易日涨停 · 只留 10cm 主板{4}）",
                    trimed.Count, cut, desc, days, extra));
            }
            return trimed;
        }

        /// <summary>兼容旧调用。</summary>
        public static List<Pick> PickNShape(List<ZtRecord> candidates, Action<string> progress, int topN)
        {
            // Discards the failure count and returns only the list.
            int failed;
            return PickNShape(candidates, progress, topN, out failed);
        }

        public static List<Pick> PickNShape(List<ZtRecord> candidates, Action<string> progress, int topN, out int failed)
        {
            int skippedStale;
            return PickNShape(candidates, progress, topN, out failed, out skippedStale);
        }

        /// <summary>取大盘最新交易日作为陈旧检查的基准, 取不到就不做陈旧检查。</summary>
        public static List<Pick> PickNShape(List<ZtRecord> candidates, Action<string> progress, int topN,
            out int failed, out int skippedStale)
        {
            // If the market-day lookup throws, marketDay stays MinValue, and the scan then runs
            // with no staleness check.
            DateTime marketDay = DateTime.MinValue;
            try { marketDay = MarketData.MarketLatestDay(); } catch {}
            return PickNShape(candidates, progress, topN, out failed, out skippedStale, marketDay);
        }

        /// <summary>
        /// marketDay: 大盘最新交易日。日线没更新到这一天的票跳过, 不用旧 K 线算分。<para/>
        /// 传 DateTime.MinValue 则不做陈旧检查。
        /// </summary>
        public static List<Pick> PickNShape(List<ZtRecord> candidates, Action<string> progress, int topN,
            out int failed, out int skippedStale, DateTime marketDay)
        {
            // Both out counters start at zero, including when candidates is null.
            var list = new List<Pick>();
            failed = 0;        // 取不到行情的只数
            skippedStale = 0;   // 日线没更新到大盘最新一天, 跳过的只数
            if (candidates == null) return list;
            // The staleness notice is only sent when a real market day was supplied.
            if (progress != null && marketDay > DateTime.MinValue)
                progress("大盘最新交易日 " + marketDay.ToString("MM-dd") + " —— 日线没更新到这天的票会跳过, 不用旧K线算分");
            int n = 0;
            int consecFail = 0;   // 连续取不到行情的次数
            var t0 = DateTime.Now;
            foreach (var rec in candidates)
            {
                n++;
                // Reports every 5th record and the last one.
                if (progress != null && (n % 5 == 0 || n == candidates.Count))
                {
                    var elapsed = (DateTime.Now - t0).TotalSeconds;
                    double avg = n > 0 ? elapsed / n : 0;
                    // Estimates time left from the average so far. Example: 20 s spent on 10 of 50
                    // records averages 2 s each, so 40 remaining gives 80 s.
                    int remain = (int)Math.Ceiling((candidates.Count - n) * avg);
                    progress(string.Format("正在分析 N字龙头二波形态：第 {0}/{1} 只（{2} {3}）· 已命中 {4} 只 · 取数失败 {5} · 数据陈旧跳过 {6} · 预计还需 {7}s",
                        n, candidates.Count, rec.Name, rec.Code, list.Count, failed, skippedStale, remain));
                }
                bool dataOk;
                string freshWhy;
                // freshWhy is the reason text that AnalyzeNShape sets on each return path.
                var p = AnalyzeNShape(rec, marketDay, out dataOk, out freshWhy);
                // Staleness is recognized by the prefix of the text written in AnalyzeNShape. That
                // wording and this check must change together.
                if (freshWhy != null && freshWhy.StartsWith("日线未更新到"))
                {
                    // A stale record is counted on its own. It neither raises nor resets the
                    // consecutive-failure streak.
                    skippedStale++;
                    if (p != null) list.Add(p);
                    continue;
                }
                // dataOk is false only when the record was null or the first fetch gave fewer than
                // 40 bars. Shape rejections do not count as failures.
                if (!dataOk)
                {
                    failed++;
                    consecFail++;
                    // Twelve fetch failures in a row abort the loop. Hits collected so far are
                    // still sorted and returned.
                    if (consecFail >= 12) { if (progress != null) progress("连续 " + consecFail + " 只取不到行情，已中止扫描。多半是行情接口被限流，等几分钟再点【开始选股】重试。"); break; }
                    continue;
                }
                // Any record whose bars loaded resets the streak, even when its shape was
                // rejected.
                consecFail = 0;
                if (p != null) list.Add(p);
            }
            list.Sort(Pick.ByRank);
            if (topN > 0 && list.Count > topN) list = list.GetRange(0, topN);
            return list;
        }

        /// <summary>
        /// Only Now() reads this value. MaWithToday, MaBefore, LowBefore and AvgVolBefore read
        /// DateTime.Now directly.
        /// </summary>
        public static DateTime NowForTest = DateTime.MinValue;   // 测试用的固定"现在" · MinValue 表示用系统时间

        private static DateTime Now()
        {
            // Any value not after MinValue falls back to the system clock.
            if (!(NowForTest > DateTime.MinValue)) return DateTime.Now;
            return NowForTest;
        }

        /// <summary>前一个非周六/周日的日子 (节假日不排除)</summary>
        public static DateTime PrevTradeDay(DateTime d)
        {
            // Steps back one day, then past any weekend. Example: a Monday gives the previous
            // Friday. Holidays are not skipped.
            var x = d.Date.AddDays(-1);
            while (x.DayOfWeek == DayOfWeek.Saturday || x.DayOfWeek == DayOfWeek.Sunday) x = x.AddDays(-1);
            return x;
        }

        /// <summary>周末, 或交易日 09:35 之前: 当天日线还未必出来</summary>
        public static bool BeforeOpenGrace(DateTime now)
        {
            // Any moment on a Saturday or Sunday counts as inside the grace period.
            if (now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday) return true;
            // Compares minutes since midnight. Example: 09:34 gives 574 < 575, which is true;
            // 09:35 gives 575, which is false.
            return now.Hour * 60 + now.Minute < 9 * 60 + 35;
        }

        /// <summary>最后一根真实成交过的日 K 下标: 最后一根是今天且量为 0 时视为占位行, 取前一根。</summary>
        public static int LastRealIndex(List<Bar> bars, DateTime now)
        {
            // Returns -1 for a null or empty list.
            if (bars == null || bars.Count == 0) return -1;
            int last = bars.Count - 1;
            var lb = bars[last];
            // Only a last bar dated today with zero or negative volume is skipped. With a single
            // bar, this returns -1.
            if (lb != null && lb.Time.Date == now.Date && lb.Volume <= 0) return last - 1;
            return last;
        }

        /// <summary>
        /// 这根日 K 能不能当比拼基准: <para/>
        ///     · 日期等于或晚于大盘最新交易日 → 放行;<para/>
        ///     · 大盘最新交易日晚于今天 → 放行;<para/>
        ///     · 今天开盘前的宽限期内, K 线停在上一交易日 → 放行;<para/>
        ///     · 其余一律判旧。
        /// </summary>
        public static bool IsFreshDay(DateTime gotDay, DateTime marketDay, DateTime now)
        {
            // Any marketDay at or below MinValue disables the check.
            if (marketDay <= DateTime.MinValue) return true;   // 没传基准 → 不挡
            gotDay = gotDay.Date; marketDay = marketDay.Date;
            // Only the dates are compared, so the time of day on either value is ignored.
            if (gotDay == marketDay) return true;
            if (gotDay > marketDay) return true;
            // A market day later than today's date on the local clock cannot be judged, so it
            // passes.
            if (marketDay > now.Date) return true;
            // Example: marketDay and now are both Monday at 09:20, and gotDay is Friday.
            // PrevTradeDay(Monday) is Friday, so the bar passes. The same bar at 10:00 is stale.
            if (marketDay == now.Date && BeforeOpenGrace(now) && gotDay == PrevTradeDay(marketDay)) return true;
            return false;
        }

        /// <summary>分析一条涨停记录 → 返回带形态数据的 Pick（不做陈旧检查）。</summary>
        public static Pick AnalyzeNShape(ZtRecord rec)
        { bool dataOk; string whyNotFresh; return AnalyzeNShape(rec, DateTime.MinValue, out dataOk, out whyNotFresh); }

        /// <summary>兼容旧调用（只返回 bool dataOk）。</summary>
        public static Pick AnalyzeNShape(ZtRecord rec, out bool dataOk)
        { string x; return AnalyzeNShape(rec, DateTime.MinValue, out dataOk, out x); }

        /// <summary>
        /// 分析一条票: 取日 K 线 (150 根) → 剔除今天的占位行 → 陈旧检查 →
        ///     定位记录里那次涨停(L2) → 取其前 6 根到 L2 的最低点(L0) 和 L2 之后的最高点(H) →
        ///     算第一波涨幅、回调幅度、回调天数, 过门槛后打分。
        /// </summary>
        public static Pick AnalyzeNShape(ZtRecord rec, DateTime marketDay, out bool dataOk, out string why)
        {
            dataOk = false;
            why = "";
            // From here on, a null rec is the only case besides a short fetch that reports dataOk
            // = false.
            if (rec == null) { why = "记录为空"; return null; }
            // Asks for 150 daily bars. Fewer than 40 counts as a fetch failure for the caller.
            var data = MarketData.GetKline(rec.Code, Period.Day, 150);
            if (data == null || data.Count < 40) { why = "日线不足40根"; return null; }

            // Every later null return keeps dataOk true, so a rejected shape is not counted as a
            // data failure by PickNShape.
            dataOk = true;

            // 最后一根是今天且量为 0 → 占位行, 砍掉
            int last = data.Count - 1;
            // Removes a zero-volume bar dated today, using the clock from Now().
            if (data.Count >= 2)
            {
                var lb = data[last];
                // Uses Now() rather than DateTime.Now, so NowForTest can move "today" in tests.
                if (lb.Time.Date == Now().Date && lb.Volume <= 0)
                {
                    data = data.GetRange(0, last);   // 砍掉今天占位行
                    last = data.Count - 1;
                    if (data.Count < 40) { why = "日线不足40根（今天占位行已剔除）"; return null; }
                }
            }
            // Runs the same placeholder test again on the possibly shortened list, in case another
            // bar dated today remains.
            int newLast = LastRealIndex(data, Now());
            // After either cut, the 40-bar minimum is checked again with the same reason text.
            if (newLast < last) { data = data.GetRange(0, newLast + 1); last = data.Count - 1; if (data.Count < 40) { why = "日线不足40根（今天占位行已剔除）"; return null; } }
            // The freshness test uses the last real bar, after placeholders are removed.
            if (marketDay > DateTime.MinValue && !IsFreshDay(data[last].Time.Date, marketDay, Now()))
            {
                why = "日线未更新到 " + marketDay.ToString("MM-dd") + "（最后一根 " + data[last].Time.ToString("MM-dd") + "）";
                return null;
            }

            // 找 L2: 从后往前, 第一根日期不晚于记录里涨停日的 K 线
            int l2 = -1;
            // Walks back to the first bar dated on or before the record's date. If that date has
            // no bar, the nearest earlier bar becomes L2.
            for (int i = last; i >= 0; i--)
            {
                if (data[i].Time.Date <= rec.Date) { l2 = i; break; }
            }
            // If every bar is after the record's date, the window does not reach back to that
            // limit-up.
            if (l2 < 0) { why = "K线窗口里找不到 " + rec.Date.ToString("MM-dd") + " 那次涨停（数据太旧或太短）"; return null; }
            // At least 10 bars are needed before L2, which leaves room for the 6-bar L0 window.
            if (l2 < 10) { why = "那次涨停距窗口起点太近（前不足10根）"; return null; }
            // L2 on the last bar leaves no bars after it to form a pullback.
            if (l2 == last) { why = "涨停就在最新一天, 不是回调形态"; return null; }

            var closes = new double[data.Count];
            for (int i = 0; i < data.Count; i++) closes[i] = data[i].Close;
            // 5 / 10 / 20 日均线（只看最近一根）
            Avg(closes, Math.Max(0, last - 4), last);            // 5 日均线（不参评）
            // The 10-bar average over the last 10 closes includes the latest bar. Avg clamps the
            // start at 0.
            double ma10 = Avg(closes, Math.Max(0, last - 9), last);
            double ma20 = Avg(closes, Math.Max(0, last - 19), last);

            // L0: 涨停那天及其前 6 根的最低价
            int look = Math.Max(0, l2 - 6);
            double low10 = double.MaxValue;
            // low10 holds the L0 price that wave1 is measured from.
            for (int i = look; i <= l2; i++) if (data[i].Low < low10) low10 = data[i].Low;

            // H: 从涨停那天到最后, 期间的最高 High
            double high = double.MinValue; int hi = l2;
            // The search includes L2. The strict > keeps the earliest bar on ties, so equal highs
            // make pullDays longer.
            for (int i = l2; i <= last; i++) { if (data[i].High > high) { high = data[i].High; hi = i; } }

            // 现价 = 最新一根日K收盘
            double p0 = data[last].Close;
            // A non-positive price means bad data. It returns null with dataOk still true.
            if (low10 <= 0 || high <= 0 || p0 <= 0) return null;

            // ---- 关键量 ----
            double wave1 = (high - low10) / low10;            // 第一波涨幅
            double pullPct = (high - p0) / high;              // 回调幅度（来自最高点）
            // pullDays is counted in bars, not calendar days.
            int pullDays = last - hi;                          // 从最高点到今天的交易日数
            // The board count comes from local history over 20 days, not from the record itself.
            int boards = ZtHistory.MaxBoards(rec.Code, 20);   // 近 20 日最大连板

            // ---- 硬性门槛 ----
            if (wave1 < MinWave1) return null;      // 第一波 < 10%  不够强
            if (wave1 > MaxWave1) return null;      // 第一波 > 70%  过热
            if (pullPct < MinPull) return null;     // 回调 < 3%   还没洗
            if (pullPct > MaxPull) return null;     // 回调 > 20%  坏得太深
            if (pullDays < MinPullDays || pullDays > MaxPullDays) return null;  // 回调 2~15 天
            // The next check drops non-leaders, meaning fewer than 2 boards, whose first wave is
            // under 20%.
            if (p0 < low10 * MinL0Ratio) return null; // 现价 没破最低点（≥ L0 的 96%）
            // 非龙头且第一波 < 20% 挡掉
            if (boards < 2 && wave1 < 0.20) return null;

            var p = new Pick();
            p.Code = rec.Code; p.Name = rec.Name; p.Kind = PickKind.NShape;
            // L2 < last guarantees last ≥ 11, so last - 1 is a valid index. A non-positive
            // previous close gives a change of 0.
            p.Price = p0; p.ChangePct = data[last - 1].Close > 0 ? (p0 - data[last - 1].Close) / data[last - 1].Close * 100 : 0;
            // FloatCap is left at 0. TailBigThreshold will therefore use its 1,000,000 default for
            // these picks unless FloatCap is set elsewhere.
            p.Boards = boards; p.FloatCap = 0; p.Theme = rec.Reason;
            p.Wave1Pct = wave1; p.PullPct = pullPct; p.PullDays = pullDays;
            // 5 日线: 含今天的均线 vs 不含今天的均线
            try {
                // Both averages fetch bars again. If either throws, the four 5-day fields keep
                // their previous values.
                double tod = p0; double ma5z = MaWithToday(rec.Code, tod, 5); double ma5b = MaBeforeToday(rec.Code, 5);
                p.Ma5 = ma5z;
                p.HasMa5 = ma5z > 0;
                p.Above5 = ma5z > 0 && tod >= ma5z;
                // Ma5Up compares the 5-day average including the current price with the 5-day
                // average ending yesterday.
                p.Ma5Up = ma5z > 0 && ma5b > 0 && ma5z > ma5b;
            } catch {}

            // ---------- 评分 ----------
            double score = 0;

            // ① 第一波强度（权重 25）
            if (wave1 >= 0.60)      { score += 25; p.Reasons.Add("第一波翻倍级 +" + (wave1 * 100).ToString("F0") + "%"); }
            else if (wave1 >= 0.35) { score += 20; p.Reasons.Add("第一波强 +" + (wave1 * 100).ToString("F0") + "%"); }
            else if (wave1 >= 0.20) { score += 14; p.Reasons.Add("第一波 +" + (wave1 * 100).ToString("F0") + "%"); }
            else                    { score += 8;  p.Reasons.Add("第一波 +" + (wave1 * 100).ToString("F0") + "%"); }

            // ② 龙头（权重 20）
            if (p.Boards >= 4)      { score += 20; p.Reasons.Add("曾" + p.Boards + "连板(龙头)"); }
            else if (p.Boards == 3) { score += 15; p.Reasons.Add("曾3连板"); }
            else if (p.Boards == 2) { score += 10; p.Reasons.Add("曾2连板"); }
            else                    { score += 5;  p.Reasons.Add("曾涨停"); }

            // ③ 回调深度（权重 20）-- 黄金坑 12~28%
            if (pullPct >= 0.12 && pullPct <= 0.28) { score += 20; p.Reasons.Add("回调" + (pullPct * 100).ToString("F0") + "%(黄金坑)"); }
            else if (pullPct < 0.12)                { score += 12; p.Reasons.Add("回调" + (pullPct * 100).ToString("F0") + "%(浅)"); }
            else if (pullPct <= 0.38)               { score += 10; p.Reasons.Add("回调" + (pullPct * 100).ToString("F0") + "%"); }
            else                                    { score += 3;  p.Reasons.Add("回调" + (pullPct * 100).ToString("F0") + "%(较深)"); }

            // ④ 回调时间（权重 15）-- 3~8 天洗盘最好
            if (pullDays >= 3 && pullDays <= 8)  { score += 15; p.Reasons.Add("回调" + pullDays + "天(节奏好)"); }
            else if (pullDays < 3)               { score += 8;  p.Reasons.Add("回调" + pullDays + "天(刚开始)"); }
            else                                 { score += 6;  p.Reasons.Add("回调" + pullDays + "天(偏久)"); }

            // ⑤ 缩量（权重 15）-- 回调期量 ÷ 放量期量
            double bigVol = AvgVol(data, l2, Math.Min(l2 + 3, last));   // 涨停及其后几天
            // The recent average covers the last 3 bars. The base average covers L2 through at
            // most three bars after it.
            double pullVol = AvgVol(data, Math.Max(0, last - 2), last);  // 最近 3 天
            // If the base volume is 0, shrink is 1, which scores as flat volume. Example: base
            // 1,000,000 and recent 300,000 give 0.30, which adds 15.
            double shrink = bigVol > 0 ? pullVol / bigVol : 1;
            if (shrink <= 0.40)      { score += 15; p.Reasons.Add("缩量到位" + (shrink * 100).ToString("F0") + "%"); }
            else if (shrink <= 0.70) { score += 10; p.Reasons.Add("缩量" + (shrink * 100).ToString("F0") + "%"); }
            else if (shrink <= 1.0)  { score += 4;  p.Reasons.Add("量能持平"); }
            else { p.Reasons.Add("仍在放量(未缩量)"); }
            // ShrinkRatio is later overwritten by PickTailBuy with its own volume ratio.
            p.ShrinkRatio = shrink;

            // ⑥ 10 日均线位置（权重 10）
            if (ma10 > 0)
            {
                // dist10 is the relative distance from MA10. Example: close 10.3 against MA10 10.0
                // gives 0.03, inside the −2%…+6% band, so it adds 10.
                double dist10 = ma10 > 0 ? (p0 - ma10) / ma10 : 9;  // >0 表示在均线上方
                // A close more than 6% above MA10 falls to the "站上10日线" band, and one more than 2%
                // below falls to the last band.
                if (dist10 >= -0.02 && dist10 <= 0.06) { score += 10; p.Reasons.Add("紧贴10日线"); }
                else if (p0 > ma10)                    { score += 5;  p.Reasons.Add("站上10日线"); }
                else                                   { score += 3;  p.Reasons.Add("跌破10日线" + (dist10 * 100).ToString("F0") + "%"); }
            }
            // 站上 20 日线
            if (ma20 > 0 && p0 > ma20) score += 5;
            // 今日收阳且高于昨收 = 企稳
            if (data[last].Close > data[last].Open && data[last].Close > data[last - 1].Close)
            { score += 8; p.Reasons.Add("今日收阳企稳"); }

            // Continuing the example with 2 boards, 4 days and shrink 0.30: 14 + 10 + 12 + 15 +
            // 15, plus the MA bonuses, gives the raw score. Anything over 100 is capped in Score
            // only.
            p.ScoreRaw = score;
            if (score > 100) score = 100;
            p.Score = score;
            return p;
        }

        /// <summary>
        /// 尾盘低吸: 取候选的实时行情,
        ///   今日涨幅 1%~8.5%, 从日内最高点回落 0.5%~5% 的留下,
        ///   再按 涨幅 / 回落幅度 / 近期连板 / 题材 打分。
        /// </summary>
        public static List<Pick> PickTailDip(List<ZtRecord> candidates, Action<string> progress, int topN)
        {
            // Quotes are fetched once in a batch, then each candidate is filtered and scored.
            var list = new List<Pick>();
            if (candidates == null) return list;
            var codes = new List<string>();
            // Codes are de-duplicated only for the quote request. The scoring loop still walks the
            // candidates.
            foreach (var r in candidates) if (!codes.Contains(r.Code)) codes.Add(r.Code);
            if (codes.Count == 0) return list;
            // Lookups below use MarketData.Normalize(rec.Code), so the reply is read by normalized
            // code.
            var quotes = MarketData.GetQuotes(codes);
            if (progress != null) progress("取到 " + quotes.Count + " 只快照, 开始筛选...");
            int n = 0;
            foreach (var rec in candidates)
            {
                n++;
                if (progress != null && n % 20 == 0) progress("分析 " + n + "/" + candidates.Count);
                var code = MarketData.Normalize(rec.Code);
                Quote q;
                // Keeps only valid quotes with a change between 1.0% and 8.5% inclusive and a
                // positive previous close.
                if (!quotes.TryGetValue(code, out q) || !q.Valid || q.ChangePct < 1.0 || q.ChangePct > 8.5 || q.PreClose <= 0) continue;

                // 从最高点回落了多少 (0=正在高点)
                double pullFromHigh = q.High > 0 ? (q.High - q.Price) / q.High : 0;
                // pullFromHigh is 0 when High is not positive, so such quotes are dropped here.
                // Example: High 10.50 and price 10.30 give about 0.019, which passes.
                if (pullFromHigh < 0.005) continue;      // 几乎没回落 = 高位 · 别买
                // More than 5% below the day's high is rejected.
                if (pullFromHigh > 0.05) continue;      // 回落太多 = 转向

                var p = new Pick();
                p.Code = code; p.Name = q.Name; p.Kind = PickKind.TailDip;
                p.Price = q.Price; p.ChangePct = q.ChangePct;
                // Boards comes from local history over 20 days, as in AnalyzeNShape.
                p.Boards = ZtHistory.MaxBoards(rec.Code, 20);
                p.Theme = rec.Reason;

                double score = 0;
                // The 2–6% band adds 25. Any other change allowed through the 1–8.5% filter adds
                // 12.
                if (q.ChangePct >= 2.0 && q.ChangePct <= 6.0) { score += 25; p.Reasons.Add("涨幅" + q.ChangePct.ToString("F1") + "%(适中)"); }
                else { score += 12; p.Reasons.Add("涨幅" + q.ChangePct.ToString("F1") + "%"); }

                // The example above at 1.9% lies in the 1–3% band and adds 25.
                if (pullFromHigh >= 0.01 && pullFromHigh <= 0.03) { score += 25; p.Reasons.Add("尾盘回落" + (pullFromHigh * 100).ToString("F1") + "%(低吸位)"); }
                else { score += 12; p.Reasons.Add("回落" + (pullFromHigh * 100).ToString("F1") + "%"); }

                // A Boards value of 0 or 1 both land in the last band and add 10.
                if (p.Boards >= 3) { score += 25; p.Reasons.Add("近期" + p.Boards + "连板(人气股)"); }
                else if (p.Boards == 2) { score += 18; p.Reasons.Add("近期2连板"); }
                else { score += 10; p.Reasons.Add("近期涨停"); }

                // The theme text in the reason list is cut to 18 characters plus an ellipsis.
                if (!string.IsNullOrEmpty(rec.Reason)) { score += 10; p.Reasons.Add("题材:" + Trim(rec.Reason, 18)); }

                // Every quote that reaches this line has a change of at least 1%, so this always
                // adds 5.
                if (q.ChangePct > 0) score += 5;

                // The bands sum to at most 90 (25 + 25 + 25 + 10 + 5), so the cap does not bind
                // here.
                p.ScoreRaw = score;
                if (score > 100) score = 100;
                p.Score = score;
                list.Add(p);
            }
            list.Sort(Pick.ByRank);
            if (topN > 0 && list.Count > topN) list = list.GetRange(0, topN);
            return list;
        }

        // ============================================================
        //  竞价调分: 按竞价开盘涨幅给原分数加减, 再重新排序
        // ============================================================

        /// <summary>
        /// 竞价调分档位:
        ///   ≥+9.5%        一字 -6
        ///   +6% ~ +9.5%   高开偏高 -2
        ///   +2% ~ +6%     高开最佳 +18
        ///   +0.5% ~ +2%   小高开 +10
        ///   -1% ~ +0.5%   平开 +2
        ///   -3% ~ -1%     低开分歧 -6
        ///   -6% ~ -3%     低开弱 -16
        ///   ≤-6%          大幅低开 -26
        /// 另: 10 点前封板且高开 ≥2% +6; 低开但昨日未开板 +6。
        /// </summary>
        public static int ApplyAuction(List<Pick> picks, Action<string> progress)
        {
            // Returns how many picks were adjusted. Null or empty input returns 0.
            if (picks == null || picks.Count == 0) return 0;

            var codes = new List<string>();
            foreach (var p in picks) if (!codes.Contains(p.Code)) codes.Add(p.Code);

            Dictionary<string, Quote> quotes;
            // If the quote request throws, it returns 0 and leaves every pick as it was.
            try { quotes = MarketData.GetQuotes(codes); }
            catch { return 0; }

            if (progress != null) progress("已取到 " + quotes.Count + " 只竞价数据");

            int touched = 0;
            foreach (var p in picks)
            {
                Quote q;
                // Looks up by p.Code as stored on the pick, with no normalization. Picks with no
                // usable open or previous close are skipped and keep their scores.
                if (!quotes.TryGetValue(p.Code, out q) || !q.Valid || q.Open <= 0 || q.PreClose <= 0) continue;

                // BaseScore is captured only the first time a pick goes through here. Later calls
                // recompute from that same base instead of stacking. Example: Score 70 with a +3%
                // open gives 88; a rerun with a +1% open gives 70 + 10 = 80, not 98.
                bool hadAuction = p.HasAuction;
                p.HasAuction = true;
                // q.Valid was already required above, so the live price always replaces the pick's
                // price here.
                if (q.Valid) { p.Price = q.Price; p.ChangePct = q.ChangePct; }   // 竞价现价覆盖
                p.OpenPrice = q.Open;
                // Example: previous close 10.00 and open 10.35 give AuctionPct 3.5, which lands in
                // the +2%…+6% band and adds 18.
                p.AuctionPct = (q.Open - q.PreClose) / q.PreClose * 100.0;

                // 原分数留底, 竞价调分单独记
                if (!hadAuction) p.BaseScore = p.Score;

                // 去掉上一次的竞价标签, 防止重复
                p.Reasons.RemoveAll(delegate(string s){ return s.StartsWith("竞价"); });

                // Older tags starting with "竞价" were just removed, so a rerun leaves exactly one
                // auction tag.
                double auctionDelta = 0.0;
                string auctionTag;

                // The bands are checked from the top down, so each percentage takes the first
                // threshold it meets or exceeds.
                if      (p.AuctionPct >=  9.5) { auctionDelta = -6;   auctionTag = "竞价一字(+"  + p.AuctionPct.ToString("F1") + "%)"; }
                else if (p.AuctionPct >=  6.0) { auctionDelta = -2;   auctionTag = "竞价高开"   + p.AuctionPct.ToString("F1") + "%(偏高)"; }
                else if (p.AuctionPct >=  2.0) { auctionDelta = +18;  auctionTag = "竞价高开"   + p.AuctionPct.ToString("F1") + "%(最佳)"; }
                else if (p.AuctionPct >=  0.5) { auctionDelta = +10;  auctionTag = "竞价小高开"+ p.AuctionPct.ToString("F1") + "%"; }
                else if (p.AuctionPct >= -1.0) { auctionDelta = +2;   auctionTag = "竞价平开"   + p.AuctionPct.ToString("F1") + "%"; }
                else if (p.AuctionPct >= -3.0) { auctionDelta = -6;   auctionTag = "竞价低开"   + p.AuctionPct.ToString("F1") + "%(分歧)"; }
                else if (p.AuctionPct >= -6.0) { auctionDelta = -16;  auctionTag = "竞价低开"   + p.AuctionPct.ToString("F1") + "%(弱)"; }
                else                           { auctionDelta = -26;  auctionTag = "竞价大幅低开"+ p.AuctionPct.ToString("F1") + "%(资金出逃)"; }

                // ---- 早封板 + 高开 共振 ----
                if (p.SealTimeText.Length > 0 && string.Compare(p.SealTimeText, "10:00:00") < 0 && p.AuctionPct >= 2.0)
                { auctionDelta += 6; auctionTag += " · 早封+高开共振"; }

                // ---- 低开但昨日未开板: 可能错杀 ----
                if (p.AuctionPct < -1.0 && p.ReasonText.IndexOf("未开板") >= 0)
                { auctionDelta += 6; auctionTag += " · 昨硬板错杀?"; }

                // The two bonuses above can each add 6. An early seal is tested with a string
                // comparison, so a zero-padded time such as "09:45:12" sorts before "10:00:00".
                // The low-open bonus looks for the "未开板" tag that PickLianban adds for zero opens.
                p.AuctionDelta = auctionDelta;
                // 总分 = 原分数 + 竞价调分
                p.Score = p.BaseScore + auctionDelta;
                // The final score is clamped to 0–100. BaseScore stays unclamped for later reruns.
                if (p.Score < 0)   p.Score = 0;
                if (p.Score > 100) p.Score = 100;
                // The auction tag goes first so it leads the reason text.
                p.Reasons.Insert(0, auctionTag);
                touched++;
            }

            // Re-sorts the caller's list in place with the new scores.
            picks.Sort(Pick.ByRank);
            return touched;
        }


        // ============================================================
        //  尾盘大单确认
        // ============================================================

        /// <summary>
        /// 按 7709 逐笔主力大单统计给尾盘大单评分:
        ///   100 / 90 = 确认 · 60 = 观察 · 0 = 未确认。
        /// </summary>
        public static TailBigOrderResult EvaluateTailBigOrder(BigOrderStat st)
        {
            var r = new TailBigOrderResult();
            // A missing stat, an error text, or zero ticks all return the default result, with
            // Score 0 and "未确认".
            if (st == null || st.Err.Length > 0 || st.TickCount <= 0)
            {
                // Uses the stat's error text when there is one, and a fixed message otherwise.
                r.Reason = st != null && !string.IsNullOrEmpty(st.Err) ? st.Err : "未取到7709逐笔";
                return r;
            }

            // From here on the result counts as having data, even if it ends up "未确认".
            r.HasData = true;
            r.NetBuy    = st.MainNetBuy;
            r.BuyCount  = st.MainBuyCount;
            r.SellCount = st.MainSellCount;
            r.Threshold = st.MainThreshold;
            // The total main-flow value is buys plus sells. BuyRatio is 0 when both are zero.
            double turnover = st.MainBuySum + st.MainSellSum;
            // Example: buys of 4.0e6 and sells of 2.5e6 give a BuyRatio of about 0.615.
            r.BuyRatio = turnover > 0 ? st.MainBuySum / turnover : 0;

            // Tiers are tried from strongest to weakest. With threshold 1e6, NetBuy 1.5e6, three
            // buys and a ratio of 0.615, the first tier gives 100. With one buy and the same
            // ratio, the second tier gives 90.
            if (r.NetBuy >= r.Threshold && r.BuyCount >= 2 && r.BuyRatio >= 0.60)
            { r.Score = 100; r.Verdict = "确认"; r.LegacyVerdict = "高分"; r.Reason = "尾盘大单确认"; }
            else if (r.NetBuy >= r.Threshold && r.BuyCount >= 1 && r.BuyRatio >= 0.55)
            { r.Score = 90;  r.Verdict = "确认"; r.LegacyVerdict = "高分"; r.Reason = "尾盘大单确认（普通）"; }
            else if (r.NetBuy > 0 && r.BuyCount >= 1 && r.BuyRatio >= 0.52)
            { r.Score = 60;  r.Verdict = "观察"; r.LegacyVerdict = "中等"; r.Reason = "尾盘大单偏多，等待确认"; }
            else
            { r.Score = 0;   r.Verdict = "未确认"; r.LegacyVerdict = "低分"; r.Reason = r.NetBuy <= 0 ? "尾盘大单未净流入" : "大单买盘力度不足"; }
            // The last tier splits its reason on whether the net buy was zero or below.
            return r;
        }

        /// <summary>
        /// The default field values describe "no data, not confirmed", so a result built only with
        /// Reason reads as a failure.
        /// </summary>
        public sealed class TailBigOrderResult
        {
            /// <summary>
            /// HasData is set only after a stat with ticks has been read.
            /// </summary>
            public bool    HasData;
            /// <summary>0 / 60 / 90 / 100</summary>
            public int     Score;
            /// <summary>主力大单 买-卖</summary>
            public double  NetBuy;
            /// <summary>主力大单买入笔数</summary>
            public int     BuyCount;
            /// <summary>主力大单卖出笔数</summary>
            public int     SellCount;
            /// <summary>主力买入额 / (主力买入额 + 主力卖出额)</summary>
            public double  BuyRatio;
            /// <summary>主力净流入门槛</summary>
            public double  Threshold;
            /// <summary>"确认" / "观察" / "未确认"</summary>
            public string  Verdict    = "未确认";
            /// <summary>旧字段 "高分" / "中等" / "低分"</summary>
            public string  LegacyVerdict = "低分";
            /// <summary>
            /// Callers copy Reason into BigOrderError or BuyReasons whether or not the evaluation
            /// succeeded.
            /// </summary>
            public string  Reason      = "";
        }

        /// <summary>按流通股本算大单门槛; 缺数据时用 100 万</summary>
        private static double TailBigThreshold(Pick p)
        {
            // A pick with no float cap or price gets a fixed threshold of 1,000,000. AnalyzeNShape
            // leaves FloatCap at 0.
            if (p == null || p.FloatCap <= 0 || p.Price <= 0) return 1000000.0;
            // FloatCap divided by price gives a share count, which is passed on with the price.
            double floatShare = p.FloatCap / p.Price;
            return TickBigOrder.MainThresholdForCap(floatShare, p.Price);
        }

        /// <summary>取代码的后 6 位</summary>
        private static string Pure6(string code)
        {
            // An empty or null code gives an empty string.
            if (string.IsNullOrEmpty(code)) return "";
            // Codes of six characters or fewer are returned unchanged. Longer ones keep their last
            // six, for example "AB123456" becomes "123456".
            if (code.Length <= 6) return code;
            return code.Substring(code.Length - 6);
        }

        /// <summary>
        /// 读取尾盘大单并用其结果覆盖 BuyScore / BuyVerdict / BuyReasons, 然后按判定重新排序。
        /// </summary>
        public static int ApplyTailBigOrder(List<Pick> watch, Action<string> progress)
        {
            // This mode replaces the buy verdict and re-sorts the list.
            return ApplyTailBigOrderCore(watch, progress, true);
        }

        /// <summary>
        /// 只填尾盘大单数据字段, 不改 BuyScore / BuyVerdict, 只在 BuyReasons 后追加说明。
        /// </summary>
        public static int ApplyTailBigOrderData(List<Pick> watch, Action<string> progress)
        {
            // This mode fills the data fields and appends a note, leaving BuyScore, BuyVerdict and
            // the order of the list untouched.
            return ApplyTailBigOrderCore(watch, progress, false);
        }

        /// <summary>
        /// Returns how many picks got tick data. Null entries are skipped and not counted.
        /// </summary>
        private static int ApplyTailBigOrderCore(List<Pick> watch, Action<string> progress, bool replaceVerdict)
        {
            // Null or empty input returns 0.
            if (watch == null || watch.Count == 0) return 0;
            int withData = 0;
            int done = 0;
            var t0 = DateTime.Now;
            for (int i = 0; i < watch.Count; i++)
            {
                var p = watch[i];
                if (p == null) continue;
                // Every field is reset before the fetch, so a failed fetch never leaves figures
                // from an earlier run.
                p.HasBigOrderData = false;
                p.BigMainNetBuy = 0;
                p.BigBuyCount = 0;
                p.BigSellCount = 0;
                p.BigBuyRatio = 0;
                // The threshold is computed before the fetch and passed into it. The net multiple
                // below divides by the same value.
                p.BigThreshold = TailBigThreshold(p);
                p.BigOrderError = "";
                p.TailNetMultiple = 0;
                p.TailNetRank = 0;
                p.IsTailSelected = false;
                TailBigOrderResult r;
                try
                {
                    // The window and limit arguments are passed through unchanged. The pure
                    // six-character code is used.
                    var st = TickBigOrder.StatMainWindow(Pure6(p.Code), 870, 890, 2000, p.BigThreshold);
                    r = EvaluateTailBigOrder(st);
                }
                catch (Exception ex) { r = new TailBigOrderResult { Reason = ex.Message }; }
                // An exception becomes a result with HasData false and the exception message as
                // its reason.
                p.HasBigOrderData     = r.HasData;
                p.BigMainNetBuy       = r.NetBuy;
                p.BigBuyCount         = r.BuyCount;
                p.BigSellCount        = r.SellCount;
                p.BigBuyRatio         = r.BuyRatio;
                p.BigOrderVerdict     = r.Verdict;      // "确认" / "观察" / "未确认"
                p.BigOrderError       = r.Reason;
                // Example: NetBuy 3,000,000 against a threshold of 1,500,000 gives a multiple of
                // 2.0. Without data it is 0.
                p.TailNetMultiple     = p.HasBigOrderData && p.BigThreshold > 0 ? p.BigMainNetBuy / p.BigThreshold : 0;
                // Replace mode throws away any earlier BuyReasons, including those written by
                // PickTailBuy, and keeps only this reason.
                if (replaceVerdict)
                {
                    p.BuyScore   = r.Score;
                    p.BuyVerdict = r.LegacyVerdict;
                    p.BuyReasons = new List<string>();
                    p.BuyReasons.Add(r.Reason);
                }
                else if (!string.IsNullOrEmpty(r.Reason))
                {
                    // Append mode keeps the PickTailBuy reasons and adds the big-order outcome
                    // after them.
                    if (p.BuyReasons == null) p.BuyReasons = new List<string>();
                    p.BuyReasons.Add("尾盘大单" + r.Reason);
                }
                // The progress count and the return value count picks with data, not picks
                // attempted.
                if (r.HasData) withData++;
                done++;
                // Reports every 10th pick and the last one.
                if (progress != null && (done % 10 == 0 || done == watch.Count))
                {
                    double elapsed = (DateTime.Now - t0).TotalSeconds;
                    progress(string.Format("正在读取尾盘大单：第 {0}/{1} 只 · 有逐笔 {2} · 已用 {3:F0}s",
                        done, watch.Count, withData, elapsed));
                }
            }
            // Sorting happens only in replace mode, because only that mode changes BuyScore and
            // BuyVerdict.
            if (replaceVerdict)
            {
                // 按判定等级再按买点分排序
                watch.Sort(delegate(Pick a, Pick b){
                    // Sorts by VerdictLevel descending, then BuyScore descending.
                    if (a.VerdictLevel != b.VerdictLevel) return b.VerdictLevel.CompareTo(a.VerdictLevel);
                    return b.BuyScore.CompareTo(a.BuyScore);
                });
            }
            return withData;
        }

        /// <summary>
        /// 尾盘精选: 振幅排名在后一半、尾盘大单净流入倍数排名前 10% 的票打上标记。
        /// </summary>
        public static int MarkTailSelected(List<Pick> watch)
        {
            // Returns how many picks were marked. The flag and both ranks are first cleared on
            // every non-null pick.
            if (watch == null || watch.Count == 0) return 0;
            var rows = new List<Pick>();
            foreach (var p in watch)
            {
                if (p == null) continue;
                p.IsTailSelected = false;
                p.TailAmplitudeRank = 0;
                p.TailNetRank = 0;
                // Only picks that have PickTailBuy results (HasTail), tick data and a positive
                // threshold are ranked. So this must run after PickTailBuy and after the big-order
                // fill.
                if (p.HasTail && p.HasBigOrderData && p.BigThreshold > 0) rows.Add(p);
            }
            // With no eligible rows, nothing is selected and the cleared flags stay cleared.
            if (rows.Count == 0) return 0;
            // Sorts by amplitude ascending, so rank 0 is the smallest amplitude. The code
            // tie-break makes ranks repeatable.
            rows.Sort(delegate(Pick a, Pick b){
                int c = a.TailAmplitude.CompareTo(b.TailAmplitude);
                return c != 0 ? c : string.CompareOrdinal(a.Code, b.Code);
            });
            // With one row the denominator is 1, so both ranks are 0 and the net rank can never
            // reach 0.9.
            double den = Math.Max(1, rows.Count - 1);
            int i;
            // Ranks are spread evenly over 0–1. Example: 11 rows give ranks 0, 0.1, …, 1.0.
            for (i = 0; i < rows.Count; i++) rows[i].TailAmplitudeRank = i / den;
            rows.Sort(delegate(Pick a, Pick b){
                int c = a.TailNetMultiple.CompareTo(b.TailNetMultiple);
                return c != 0 ? c : string.CompareOrdinal(a.Code, b.Code);
            });
            // The net multiple is sorted ascending, so the largest multiples get ranks near 1.
            for (i = 0; i < rows.Count; i++) rows[i].TailNetRank = i / den;
            int selected = 0;
            foreach (var p in rows)
            {
                // With 11 rows, the six smallest amplitudes (ranks 0–0.5) qualify, and only the
                // two largest net multiples (0.9 and 1.0) qualify. A pick must meet both. The tiny
                // margins absorb floating error at the edges.
                p.IsTailSelected = p.TailAmplitudeRank <= 0.500000001 && p.TailNetRank >= 0.899999999;
                if (!p.IsTailSelected) continue;
                selected++;
                if (p.BuyReasons == null) p.BuyReasons = new List<string>();
                // Removes any earlier "尾盘精选" text so a rerun does not duplicate it.
                for (int k = p.BuyReasons.Count - 1; k >= 0; k--)
                    if (p.BuyReasons[k].IndexOf("尾盘精选") >= 0) p.BuyReasons.RemoveAt(k);
                // The tag is inserted at the front of the buy reasons.
                p.BuyReasons.Insert(0, string.Format("★尾盘精选：振幅排名前{0:F0}% · 尾盘大单前10%",
                    p.TailAmplitudeRank * 100));
            }
            return selected;
        }
        /// <summary>
        /// Runs with MinValue as asOf, which means live data.
        /// </summary>
        public static int PickTailBuy(List<Pick> watch, Action<string> progress)
        {
            return PickTailBuy(watch, progress, DateTime.MinValue);
        }

        /// <summary>
        /// 尾盘买点判定: 对每只候选取当日（或 asOf 那天）的价量,
        ///   先过否决条件（振幅过大、杀跌、放量下跌、破 20 日线、创 5 日新低、高位板、第一波过大），
        ///   再按 回调天数 / 量能 / 支撑位 / 今日涨跌 / 回调深度 / 板数 / 第一波 打分,
        ///   并算出止损价、目标价和操作计划。
        /// </summary>
        /// <param name="asOf">DateTime.MinValue = 实时; 否则用这一天收盘的日线做判定</param>
        public static int PickTailBuy(List<Pick> watch, Action<string> progress, DateTime asOf)
        {
            // Returns the number of picks judged. Skipped picks keep whatever buy fields they had
            // before.
            if (watch == null || watch.Count == 0) return 0;
            // Any asOf other than MinValue switches to reading daily bars up to that date.
            bool historical = asOf != DateTime.MinValue;
            var codes = new List<string>();
            foreach (var p in watch) if (!codes.Contains(p.Code)) codes.Add(p.Code);

            Dictionary<string, Quote> quotes = null;
            Dictionary<string, Tdx7709.Snap> snaps = null;
            if (!historical)
            {
                // A snapshot that throws, or one with fewer than 100 entries, is not used. Batch
                // quotes are fetched instead.
                try { snaps = MarketSnapshot.All(); } catch { snaps = null; }
                if (snaps != null && snaps.Count >= 100)
                {
                    if (progress != null) progress(string.Format("已取到 7709 全市场快照 {0} 只（{1} ms），开始逐只判定尾盘买点 ...", snaps.Count, MarketSnapshot.LastMs));
                }
                else
                {
                    // If the quote fallback throws, it returns 0 before any pick is touched.
                    try { quotes = MarketData.GetQuotes(codes); }
                    catch { return 0; }
                    if (progress != null) progress(string.Format("已取到 {0} 只实时行情，开始逐只判定尾盘买点 ...", quotes.Count));
                }
            }
            else if (progress != null)
                progress(string.Format("基准 {0:yyyy-MM-dd} 收盘（通达信日线）· 开始逐只判定尾盘买点 ...", asOf));

            var t0 = DateTime.Now;
            int n = 0;
            int judged = 0;
            foreach (var p in watch)
            {
                n++;
                if (progress != null && (n % 10 == 0 || n == watch.Count))
                {
                    double elapsed = (DateTime.Now - t0).TotalSeconds;
                    double avg = n > 0 ? elapsed / n : 0;
                    int remain = (int)Math.Ceiling((watch.Count - n) * avg);
                    progress(string.Format("正在判定尾盘买点：第 {0}/{1} 只（{2} {3}）· 已用 {4:F0}s · 预计还需 {5}s",
                        n, watch.Count, p.Name, p.Code, elapsed, remain));
                }

                double todayPct, amp, pos, vwap, volRatio, price, low;
                bool aboveVwap;
                if (historical)
                {
                    // Historical mode reads 40 daily bars per pick.
                    var bars = MarketData.GetKline(p.Code, Period.Day, 40);
                    // Fewer than 8 bars skips the pick.
                    if (bars == null || bars.Count < 8) continue;
                    // Uses the last bar on or before asOf. A date with no bar uses the previous
                    // bar.
                    int idx = LastIndexOnOrBefore(bars, asOf);
                    // At least 6 earlier bars are required.
                    if (idx < 6) continue;
                    var cur = bars[idx];
                    var prev = bars[idx - 1];
                    // A non-positive previous close would break the percentage maths, so the pick
                    // is skipped.
                    if (prev.Close <= 0) continue;
                    price = cur.Close;
                    low = cur.Low;
                    todayPct = (cur.Close - prev.Close) / prev.Close * 100;
                    // Amplitude is measured against the previous close. Example: high 10.6, low
                    // 10.1, previous close 10.0 give 5%.
                    amp = cur.High > cur.Low ? (cur.High - cur.Low) / prev.Close * 100 : 0;
                    // Position within the day's range is 0 at the low and 1 at the high. Example:
                    // close 10.4 in a 10.1–10.6 range gives 0.6. A flat bar gets 0.5.
                    pos = cur.High > cur.Low ? (cur.Close - cur.Low) / (cur.High - cur.Low) : 0.5;
                    // The average price is amount divided by volume. It is 0 when volume is 0,
                    // which makes aboveVwap false.
                    vwap = cur.Volume > 0 ? cur.Amount / cur.Volume : 0;
                    // A close at most 0.2% below the average price still counts as above it.
                    aboveVwap = vwap > 0 && cur.Close >= vwap * 0.998;
                    // Averages the five bars before asOf, excluding asOf itself.
                    double avgVol = AvgVolBefore(p.Code, asOf);
                    volRatio = avgVol > 0 ? cur.Volume / avgVol : 1;
                }
                else if (snaps != null && snaps.Count >= 100)
                {
                    Tdx7709.Snap snap;
                    // Missing, null, or non-positive price or previous close skips the pick.
                    if (!snaps.TryGetValue(p.Code, out snap) || snap == null || snap.Price <= 0 || snap.PreClose <= 0) continue;
                    price = snap.Price;
                    low = snap.Low;
                    todayPct = snap.ChangePct;
                    // Same formulas as the historical path, but using snapshot fields.
                    amp = snap.High > snap.Low ? (snap.High - snap.Low) / snap.PreClose * 100 : 0;
                    pos = snap.High > snap.Low ? (snap.Price - snap.Low) / (snap.High - snap.Low) : 0.5;
                    vwap = snap.Volume > 0 ? snap.Amount / snap.Volume : 0;
                    aboveVwap = vwap > 0 && snap.Price >= vwap * 0.998;
                    double avgVol = AvgVolBeforeToday(p.Code);
                    volRatio = avgVol > 0 ? snap.Volume / avgVol : 1;
                }
                else
                {
                    Quote q;
                    // Quotes are looked up by p.Code, without normalization.
                    if (!quotes.TryGetValue(p.Code, out q) || !q.Valid || q.PreClose <= 0) continue;
                    price = q.Price;
                    low = q.Low;
                    todayPct = q.ChangePct;
                    amp = q.High > q.Low ? (q.High - q.Low) / q.PreClose * 100 : 0;
                    pos = q.High > q.Low ? (q.Price - q.Low) / (q.High - q.Low) : 0.5;
                    // Quote volume is in lots, so it is multiplied by 100 before dividing the
                    // amount.
                    vwap = q.Volume > 0 ? q.Amount / (q.Volume * 100) : 0;   // 行情量以手计
                    aboveVwap = vwap > 0 && q.Price >= vwap * 0.998;
                    double avgVol = AvgVolBeforeToday(p.Code);
                    // The same lot-to-share conversion puts the volume on the scale of the daily
                    // bars averaged by AvgVolBefore.
                    double volShares = q.Volume * 100;
                    volRatio = avgVol > 0 ? volShares / avgVol : 1;
                }

                // Scoring continues even after a veto, so that a full reason list is built. A
                // vetoed score is discarded below.
                double score = 0;
                var reasons = new List<string>();
                // Vetoes from MaxAmpHard, heavy falls, high volume on a down day, broken MA20, a
                // new 5-day low, high board counts and a large first wave all set this flag.
                bool veto = false;

                // ---- 否决条件 ----
                if (amp > MaxAmpHard) { veto = true; reasons.Add("振幅" + amp.ToString("F1") + "%(超过" + MaxAmpHard.ToString("F0") + "%)"); }
                // A fall deeper than −5% vetoes the pick.
                if (todayPct < -5) { veto = true; reasons.Add("今日跌" + todayPct.ToString("F1") + "%(仍在杀跌)"); }
                // Volume above 1.3 times the 5-day average on a down day vetoes the pick.
                if (volRatio > 1.3 && todayPct < 0) { veto = true; reasons.Add("放量下跌(出逃特征)"); }
                // These two notes add reason text only. They do not veto.
                if (!aboveVwap && todayPct < 0) reasons.Add("跌破均价线且收绿");
                // A close in the bottom 30% of the day's range adds a note, not a veto.
                if (pos < 0.3) reasons.Add("收在日内低位(尾盘走弱)");
                // This fixed limit applies even if MaxAmpHard is raised above 9.
                if (amp > 9) { veto = true; reasons.Add("振幅" + amp.ToString("F1") + "%过大(分歧剧烈)"); }
                // MaBefore excludes the base day. It returns 0 when bars are short, which turns
                // off both MA20 vetoes.
                double ma20 = MaBefore(p.Code, 20, asOf);
                // Example: MA20 10.00 and price 9.40 are below the 9.50 line, so the pick is
                // vetoed with a −6.0% note.
                if (ma20 > 0 && price < ma20 * 0.95) { veto = true; reasons.Add("跌破20日线" + ((price - ma20) / ma20 * 100).ToString("F1") + "%(趋势破坏)"); }
                // low5 is the lowest low of the five bars before the base day, or 0 when bars are
                // short.
                double low5 = LowBefore(p.Code, 5, asOf);
                // Needs a new 5-day low and a fall of more than 1.5% together.
                if (low5 > 0 && low < low5 && todayPct < -1.5) { veto = true; reasons.Add("创近5日新低且今日续跌(下跌未止)"); }
                // Anything below 85% of MA20 was already vetoed at 95%. This adds the "趋势已坏" text
                // as well.
                if (ma20 > 0 && price < ma20 * 0.85) { veto = true; reasons.Add("跌破20日线超15%(趋势已坏)"); }
                // Four or more boards veto the pick. These picks also get no board points later.
                if (p.Boards >= 4) { veto = true; reasons.Add(p.Boards + "板+(高位板回调)"); }
                // Wave1Pct is the value AnalyzeNShape stored. Picks that did not come from it have
                // whatever value they were given elsewhere.
                if (p.Wave1Pct > 0.6) { veto = true; reasons.Add("第一波+" + (p.Wave1Pct * 100).ToString("F0") + "%(涨幅过大)"); }

                // ---- 回调天数 ----
                if (p.PullDays >= 6)       { score += 20; reasons.Add("回调" + p.PullDays + "天(抛压已衰竭)"); }
                else if (p.PullDays >= 4)  { score += 14; reasons.Add("回调" + p.PullDays + "天"); }
                else if (p.PullDays == 3)  { score += 10; reasons.Add("回调" + p.PullDays + "天"); }
                else if (p.PullDays == 2)  { score += 6;  reasons.Add("回调" + p.PullDays + "天(偏短)"); }
                else                       { score += 2;  reasons.Add("回调" + p.PullDays + "天(太短)"); }

                // ---- 量能（当日量 ÷ 前 5 日均量）----
                if (volRatio >= 0.4 && volRatio < 0.55)       { score += 20; reasons.Add("缩量" + (volRatio * 100).ToString("F0") + "%(甜点)"); }
                else if (volRatio >= 0.55 && volRatio < 0.70) { score += 17; reasons.Add("缩量" + (volRatio * 100).ToString("F0") + "%"); }
                else if (volRatio < 0.4)                      { score += 12; reasons.Add("地量" + (volRatio * 100).ToString("F0") + "%(流动性差)"); }
                else if (volRatio < 0.9)                      { score += 14; reasons.Add("量能" + (volRatio * 100).ToString("F0") + "%"); }
                else if (volRatio <= 1.1)                     { score += 10; reasons.Add("量能" + (volRatio * 100).ToString("F0") + "%(未缩量)"); }
                else                                          { score += 4;  reasons.Add("放量" + (volRatio * 100).ToString("F0") + "%"); }

                // ---- 支撑位 ----
                if (p.PullPct >= 0.2)
                {
                    // LowBefore returns 0, not MaxValue, when it finds nothing, so the low ≥ low5
                    // − 0.001 test passes in that case too.
                    if (low5 == double.MaxValue || low >= low5 - 0.001) { score += 8; reasons.Add("不创5日新低(支撑成立)"); }
                    else reasons.Add("创5日新低(支撑未明)");
                    // A close at or above 40% of the day's range adds 7 in this deep-pullback
                    // branch.
                    if (pos >= 0.4) { score += 7; reasons.Add("收在日内上半区"); }
                }
                else
                {
                    // With no MA20, dist20 is 0, which lands in the top band and adds 15.
                    double dist20 = ma20 > 0 ? (price - ma20) / ma20 * 100 : 0;
                    // Example: price 10.10 against MA20 10.00 gives +1%, inside −3…+2, so it adds
                    // 15.
                    if (dist20 >= -3 && dist20 <= 2)     { score += 15; reasons.Add("贴着20日线(支撑位)"); }
                    else if (dist20 > 2 && dist20 <= 8)  { score += 13; reasons.Add("20日线上方" + dist20.ToString("F1") + "%"); }
                    else if (dist20 >= -8)               { score += 11; reasons.Add("20日线下方" + dist20.ToString("F1") + "%"); }
                    else if (dist20 >= -15)              { score += 6;  reasons.Add("20日线下方" + dist20.ToString("F1") + "%(偏深)"); }
                    else                                 { score += 2;  reasons.Add("20日线下方" + dist20.ToString("F1") + "%(过深)"); }
                }

                // ---- 今日涨跌 ----
                if (todayPct > -1.5 && todayPct <= 0)      { score += 15; reasons.Add("今日" + todayPct.ToString("F2") + "%(小阴线)"); }
                else if (todayPct > -4 && todayPct <= -1.5) { score += 12; reasons.Add("今日" + todayPct.ToString("F2") + "%"); }
                else if (todayPct > 0 && todayPct <= 1)     { score += 9;  reasons.Add("今日" + todayPct.ToString("F2") + "%(平盘)"); }
                else if (todayPct > 1 && todayPct <= 3)     { score += 6;  reasons.Add("今日" + todayPct.ToString("F2") + "%"); }
                else if (todayPct > 3)                      { score += 4;  reasons.Add("今日" + todayPct.ToString("F2") + "%(反抽过)"); }
                else                                        { score += 3;  reasons.Add("今日" + todayPct.ToString("F2") + "%(续跌)"); }

                // ---- 回调深度 ----
                if (p.PullPct >= 0.2 && p.PullPct < 0.35) { score += 15; reasons.Add("回调" + (p.PullPct * 100).ToString("F0") + "%(充分)"); }
                else if (p.PullPct >= 0.35)               { score += 3;  reasons.Add("回调" + (p.PullPct * 100).ToString("F0") + "%(过深)"); }
                else if (p.PullPct >= 0.08)               { score += 9;  reasons.Add("回调" + (p.PullPct * 100).ToString("F0") + "%"); }
                else                                      { score += 5;  reasons.Add("回调" + (p.PullPct * 100).ToString("F0") + "%(偏浅)"); }

                // ---- 5 日线 ----
                double ma5Now = historical ? MaOnOrBefore(p.Code, 5, asOf) : MaWithToday(p.Code, price, 5);
                // Historical mode compares the 5-day average including asOf with the one ending
                // the day before. Live mode uses the current price against the average ending
                // yesterday.
                double ma5Prev = historical ? MaBefore(p.Code, 5, asOf) : MaBeforeToday(p.Code, 5);
                p.Ma5 = ma5Now;
                p.HasMa5 = ma5Now > 0;
                p.Above5 = ma5Now > 0 && price >= ma5Now;
                p.Ma5Up = ma5Now > 0 && ma5Prev > 0 && ma5Now > ma5Prev;

                // ---- 板数 ----
                if (p.Boards == 1) score += 8;
                else if (p.Boards <= 3) score += 6;

                // ---- 第一波 ----
                if (p.Wave1Pct < 0.25)     { score += 7; reasons.Add("第一波+" + (p.Wave1Pct * 100).ToString("F0") + "%(小波)"); }
                else if (p.Wave1Pct < 0.4) { score += 5; reasons.Add("第一波+" + (p.Wave1Pct * 100).ToString("F0") + "%"); }
                else                       { score += 3; reasons.Add("第一波+" + (p.Wave1Pct * 100).ToString("F0") + "%(偏大)"); }

                // Just above, Boards of 1 adds 8, and any other value up to 3, including 0, adds
                // 6. The tags here add text only.
                if (p.HasAuction) reasons.Add("竞价" + (p.AuctionPct >= 0 ? "+" : "") + p.AuctionPct.ToString("F1") + "%");
                if (aboveVwap) reasons.Add("站上均价线");
                if (pos >= 0.70) reasons.Add("收在日内高位");
                else if (pos < 0.3) reasons.Add("收在日内低位");

                // HasTail and TailAmplitude are what MarkTailSelected ranks on.
                p.HasTail = true;
                p.TodayPct = todayPct;
                p.ShrinkRatio = volRatio;
                p.TailAmplitude = amp;
                // Big-order ranks and the multiple are cleared here, so ApplyTailBigOrder and
                // MarkTailSelected must run after this method.
                p.TailAmplitudeRank = 0;
                p.TailNetRank = 0;
                p.TailNetMultiple = 0;
                p.IsTailSelected = false;
                // The reason list is replaced outright. ApplyTailBigOrder in replace mode will
                // later replace it again.
                p.BuyReasons = reasons;

                // ---- 止损 / 目标 / 计划 ----
                double basePrice = p.Price > 0 ? p.Price : price;
                // Prices are based on p.Price when positive, which may be the auction price, and
                // on the current price otherwise. Example: base 10.00 with 5/5/10 gives stop 9.50
                // and targets 10.50 and 11.00.
                p.StopPrice = Math.Round(basePrice * (1 - StopLossPct / 100), 3);
                p.Target1 = Math.Round(basePrice * (1 + Target1Pct / 100), 3);
                p.Target2 = Math.Round(basePrice * (1 + Target2Pct / 100), 3);
                // The text fields show the rounded prices to two decimals next to the configured
                // percentages.
                p.StopText = string.Format("{0:F2}(-{1:F0}%)", p.StopPrice, StopLossPct);
                p.TargetText = string.Format("{0:F2} / {1:F2}", p.Target1, p.Target2);
                // The plan also gives the day's low as an extra exit line.
                p.PlanText = string.Format("止损{0:F2}(-{1:F0}%)  目标{2:F2}(+{3:F0}%)/{4:F2}(+{5:F0}%)  持有{6}日  跌破今日最低{7:F2}也走",
                    p.StopPrice, StopLossPct, p.Target1, Target1Pct, p.Target2, Target2Pct, TailHoldDays, low);

                // A vetoed pick scores 0 as "低分", whatever points it collected.
                if (veto)
                {
                    p.BuyScore = 0;
                    p.BuyVerdict = "低分";
                    // Veto texts were added before any scoring text, so the first keyword match is
                    // normally one of them.
                    foreach (string r in reasons)
                    {
                        if (r.IndexOf("未缩量") >= 0 || r.IndexOf("仍在杀跌") >= 0 || r.IndexOf("放量下跌") >= 0 || r.IndexOf("振幅") >= 0
                            || r.IndexOf("跌破20日线") >= 0 || r.IndexOf("创近5日新低") >= 0 || r.IndexOf("趋势已坏") >= 0
                            || r.IndexOf("高位板") >= 0 || r.IndexOf("第一波") >= 0)
                        {
                            // VetoReason is set only when a reason matches one of the keywords.
                            p.VetoReason = r;
                            break;
                        }
                    }
                }
                else
                {
                    // The score is rounded to an integer and capped at 100.
                    p.BuyScore = (int)Math.Round(score);
                    if (p.BuyScore > 100) p.BuyScore = 100;
                    // 85 and above is "高分", 75–84 is "中等", and anything lower is "低分".
                    p.BuyVerdict = p.BuyScore >= 85 ? "高分" : p.BuyScore >= 75 ? "中等" : "低分";
                    // Example: a score of 88 on a day up 6% is dropped to "中等", with the gain
                    // recorded as the reason.
                    if (todayPct > 5 && p.BuyVerdict == "高分")
                    {
                        p.BuyVerdict = "中等";
                        p.VetoReason = "今日+" + todayPct.ToString("F1") + "%(涨幅过大, 不追)";
                    }
                }
                // Only picks with usable data reach this line, so judged can be smaller than the
                // list.
                judged++;
            }
            // Sorts by VerdictLevel descending, then BuyScore descending, the same order as the
            // big-order replace mode.
            watch.Sort(delegate(Pick a, Pick b){
                if (a.VerdictLevel != b.VerdictLevel) return b.VerdictLevel.CompareTo(a.VerdictLevel);
                return b.BuyScore.CompareTo(a.BuyScore);
            });
            return judged;
        }

        // ============================================================
        //  弱转强: 昨天弱（炸板 / 长上影 / 大阴线）+ 今天高开
        // ============================================================
        public static void FillWeakStrong(Pick p, List<Bar> bars, int last) { FillWeakStrong(p, bars, last, 2.0); }

        /// <summary>
        /// last indexes today's bar, last − 1 yesterday's, and last − 2 the day before, so fewer
        /// than three bars leaves the pick unchanged.
        /// </summary>
        public static void FillWeakStrong(Pick p, List<Bar> bars, int last, double minGap)
        {
            // An early return leaves every weak-strong field on the pick untouched.
            if (p == null || bars == null || last < 1) return;
            var cur  = bars[last];
            var prev = bars[last - 1];
            if (prev.Close <= 0) return;
            // Yesterday's move is measured from the close two bars back. Without that bar, the
            // method stops.
            double baseClose = last >= 2 && bars[last - 2].Close > 0 ? bars[last - 2].Close : 0;
            if (baseClose <= 0) return;

            // 昨日最高 / 收盘涨幅（相对前日收盘）
            double yHighPct  = (prev.High  - baseClose) / baseClose * 100;
            // Example: base close 10.00, yesterday's high 10.98 and close 10.50 give yHighPct 9.8
            // and yClosePct 5.0.
            double yClosePct = (prev.Close - baseClose) / baseClose * 100;
            // LimitPct gives the code's limit percentage. The line sits 0.2 below it.
            double lmt = ZtGene.LimitPct(p.Code);
            double limitUpLine = lmt - 0.2;   // 涨停线
            // With a limit of 10, the line is 9.8. A failed board then needs a high of at least
            // 9.5% and a close below 9.3%, which the example above meets.
            bool zb = yHighPct >= limitUpLine - 0.3 && yClosePct < limitUpLine - 0.5;   // 炸板
            // A long upper shadow means a high of 5% or more and a close of 1% or less.
            bool xl = yHighPct >= 5.0 && yClosePct <= 1.0;                // 长上影
            // A big down day means a close of −4% or worse.
            bool db = yClosePct <= -4.0;                                  // 大阴
            bool weak = zb || xl || db;

            // 今日开盘缺口
            double open = cur.Open;
            if (open <= 0) return;
            // The gap is measured from yesterday's close.
            double gap = (open - prev.Close) / prev.Close * 100;
            p.OpenGap = gap;

            // minGap defaults to 2.0 in the overload above.
            bool up    = gap >= minGap;
            // With the 9.8 line, any gap of 9.5% or more counts as opening near the limit.
            bool openNearLimit = gap >= limitUpLine - 0.3;   // 开盘接近涨停
            // An open near the limit is never treated as a gap up, even when it exceeds minGap.
            if (openNearLimit) up = false;   // 开盘接近涨停不算高开
            p.IsOpenUp = up;
            // Example: the failed board above plus a 3% gap gives a weak-to-strong pick.
            p.IsWeakStrong    = weak && up;
            // The "big" variant also needs yesterday's big down day.
            p.IsWeakStrongBig = p.IsWeakStrong && db;

            // Labels are chosen in priority order: the big variant, then weak-to-strong, then a
            // gap up alone, then weakness alone.
            if (p.IsWeakStrongBig) p.WeakStrongText = "⚡弱转强·大阴";
            else if (p.IsWeakStrong) p.WeakStrongText = "⚡弱转强";
            else if (up)    p.WeakStrongText = "今天高开";
            else if (weak)  p.WeakStrongText = "昨天弱";
            else            p.WeakStrongText = "-";

            // 说明
            var s = new System.Text.StringBuilder();
            // The tooltip uses CRLF line breaks throughout.
            s.Append("\r\n\r\n【弱转强】\r\n");
            s.Append("  本次高开门槛  ≥ ").Append(minGap.ToString("F1")).Append("%   （界面上【高开≥】框可调，默认 2.0）\r\n");
            s.Append("  昨天最高涨幅  ").Append(yHighPct.ToString("F2")).Append("%\r\n");
            s.Append("  昨天收盘涨幅  ").Append(yClosePct.ToString("F2")).Append("%    ");
            if (zb) s.Append("[炸板] ");
            if (xl) s.Append("[长上影] ");
            if (db) s.Append("[大阴线] ");
            if (!weak) s.Append("（昨天不算弱）");
            s.Append("\r\n");
            s.Append("  今天开盘      ").Append(open.ToString("F2")).Append("   高开 ")
             .Append((gap >= 0 ? "+" : "")).Append(gap.ToString("F2")).Append("%\r\n");
            s.Append("\r\n  判定: ").Append(p.WeakStrongText).Append("\r\n");
            s.Append("\r\n★ 回测依据（1 年, 只用开盘前已知的信息, 无未来函数）:\r\n");
            s.Append("    只要昨天弱         D+3 -0.24%\r\n");
            s.Append("    只要今天高开        D+3 +0.76%\r\n");
            s.Append("    ★ 弱转强（两者同现） D+3 +1.40%\r\n");
            s.Append("    ★ 弱转强+昨天大阴线 D+3 +1.45%\r\n");
            s.Append("  两者同时出现明显好过单边 —— 说明这个概念成立。\r\n");
            s.Append("\r\n★ 这一列只描述形态, 不判断该不该买。");
            // The tooltip text is rebuilt on every call and replaces the previous one.
            p.WeakStrongTip = s.ToString();
        }

        /// <summary>
        /// Returns an n-day average that counts price as today's close. It returns 0 on bad input
        /// or too few bars.
        /// </summary>
        private static double MaWithToday(string code, double price, int n)
        {
            // A non-positive price disables the average.
            if (price <= 0) return 0;
            // Fetches n + 20 bars but needs only n of them.
            var d = MarketData.GetKline(code, Period.Day, n + 20);
            if (d == null || d.Count < n) return 0;
            int last = d.Count - 1;
            // Uses DateTime.Now, not Now(), so NowForTest does not affect this check.
            bool hasR = d[last].Time.Date == DateTime.Now.Date;
            double lastC = d[last].Close;
            // A last close within 0.1% of price is also treated as today's bar already being in
            // the data.
            bool sameP = lastC > 0 && Math.Abs(price - lastC) / lastC < 0.001;
            // When today's bar is present, the last n closes are averaged as they stand and price
            // is not used.
            if (hasR || sameP)
            {
                // Fewer than n bars in that case returns 0.
                if (last - n + 1 < 0) return 0;
                double s = 0;
                for (int i = last - n + 1; i <= last; i++) s += d[i].Close;
                return s / n;
            }
            // Otherwise price fills today's slot and the loop adds n − 1 earlier closes. Example:
            // n = 5 adds price plus the last 4 closes, then divides by 5.
            double sum = price; int cnt = 1;
            // The loop stops once cnt reaches n. It adds no more bars than exist.
            for (int i = last; cnt < n && i >= 0; cnt++, i--) sum += d[i].Close;
            // Returns 0 if the bars ran out before n values were collected.
            return cnt < n ? 0 : sum / n;
        }
        /// <summary>
        /// MinValue makes MaBefore treat today as the base day.
        /// </summary>
        private static double MaBeforeToday(string code, int n) { return MaBefore(code, n, DateTime.MinValue); }

        private static double LowBeforeToday(string code, int n)
        {
            return LowBefore(code, n, DateTime.MinValue);
        }
        /// <summary>
        /// MinValue makes AvgVolBefore exclude a bar dated today, if there is one.
        /// </summary>
        private static double AvgVolBeforeToday(string code) { return AvgVolBefore(code, DateTime.MinValue); }

        /// <summary>最近一根 Bar.Time.Date &lt;= asOf 的下标 · 找不到返回 -1。</summary>
        private static int LastIndexOnOrBefore(List<Bar> bars, DateTime asOf)
        {
            // A null or empty list returns -1. Only the date part of asOf is compared.
            if (bars == null || bars.Count == 0) return -1;
            var d = asOf.Date;
            for (int i = bars.Count - 1; i >= 0; i--)
                if (bars[i].Time.Date <= d) return i;
            return -1;
        }

        /// <summary>基准日之前 n 日收盘均线（不含基准日）。asOf = MinValue 时基准日为今天。</summary>
        private static double MaBefore(string code, int n, DateTime asOf)
        {
            // Fetches n + 20 bars and needs at least n + 2.
            var d = MarketData.GetKline(code, Period.Day, n + 20);
            // Short data returns 0, which callers treat as "no average".
            if (d == null || d.Count < n + 2) return 0;
            int last = d.Count - 1;
            int end;
            // With a date given, the average ends on the bar before the one on or before asOf.
            if (asOf != DateTime.MinValue)
            {
                int aj = LastIndexOnOrBefore(d, asOf);
                if (aj < 0) return 0;
                // Example: if asOf falls on a holiday, the base bar is the last trading day before
                // it, and the average ends one bar earlier still.
                end = aj - 1;
            }
            else if (d[last].Time.Date == DateTime.Now.Date) end = last - 1;
            else end = last;
            // Fewer than n bars up to end returns 0.
            if (end < n - 1) return 0;
            double sum = 0;
            for (int i = end - n + 1; i <= end; i++) sum += d[i].Close;
            return sum / n;
        }

        /// <summary>基准日之前 n 日的最低价（不含基准日）。</summary>
        private static double LowBefore(string code, int n, DateTime asOf)
        {
            // Works like MaBefore but takes the lowest Low instead of averaging closes.
            var d = MarketData.GetKline(code, Period.Day, n + 20);
            if (d == null || d.Count < n + 2) return 0;
            int last = d.Count - 1;
            int end;
            if (asOf != DateTime.MinValue)
            {
                int aj = LastIndexOnOrBefore(d, asOf);
                if (aj < 0) return 0;
                end = aj - 1;
            }
            else if (d[last].Time.Date == DateTime.Now.Date) end = last - 1; else end = last;
            if (end < n - 1) return 0;
            double low = double.MaxValue;
            for (int i = end - n + 1; i <= end; i++) if (d[i].Low < low) low = d[i].Low;
            // Returns 0 rather than MaxValue when nothing was found.
            return low != double.MaxValue ? low : 0;
        }

        /// <summary>截至 asOf（含当天）的 n 日收盘均线。</summary>
        private static double MaOnOrBefore(string code, int n, DateTime asOf)
        {
            // Unlike MaBefore, this includes the base bar itself.
            var d = MarketData.GetKline(code, Period.Day, n + 20);
            if (d == null || d.Count < n) return 0;
            // A date before every bar gives -1, which fails the n − 1 check and returns 0.
            int last = LastIndexOnOrBefore(d, asOf);
            if (last < n - 1) return 0;
            double sum = 0;
            for (int i = last - n + 1; i <= last; i++) sum += d[i].Close;
            return sum / n;
        }

        /// <summary>
        /// Averages the volumes of the five bars before the base day.
        /// </summary>
        private static double AvgVolBefore(string code, DateTime asOf)
        {
            // Fetches 20 bars and needs at least 7.
            var d = MarketData.GetKline(code, Period.Day, 20);
            // Too little data returns 0. Callers then use a volume ratio of 1.
            if (d == null || d.Count < 7) return 0;
            int last = d.Count - 1;
            int end;
            if (asOf != DateTime.MinValue)
            {
                int aj = LastIndexOnOrBefore(d, asOf);
                if (aj < 0) return 0;
                // End is set to the bar before the base day.
                end = aj - 1;   // 不含基准日
            }
            else if (d[last].Time.Date == DateTime.Now.Date) end = last - 1; else end = last;
            // End must be at least 5, so the five bars end − 4 through end all exist.
            if (end < 5) return 0;
            double s = 0;
            // Example: volumes 100, 120, 80, 90, 110 give an average of 100.
            for (int i = end - 4; i <= end; i++) s += d[i].Volume;
            return s / 5;
        }

        /// <summary>
        /// Text longer than n characters is cut to n characters and ends with an ellipsis.
        /// </summary>
        private static string Trim(string s, int n)
        { if (string.IsNullOrEmpty(s)) return ""; return s.Length <= n ? s : s.Substring(0, n) + "…"; }

        /// <summary>
        /// Averages a[s..e] inclusive.
        /// </summary>
        private static double Avg(double[] a, int s, int e)
        {
            // Out-of-range bounds are clamped to the array.
            if (s < 0) s = 0; if (e >= a.Length) e = a.Length - 1;
            // An empty range returns 0 instead of dividing by zero.
            if (e < s) return 0;
            double sum = 0; for (int i = s; i <= e; i++) sum += a[i];
            return sum / (e - s + 1);
        }
        /// <summary>
        /// Same clamping and empty-range rule as Avg, applied to bar volumes.
        /// </summary>
        private static double AvgVol(List<Bar> bars, int s, int e)
        {
            if (s < 0) s = 0; if (e >= bars.Count) e = bars.Count - 1;
            if (e < s) return 0;
            double sum = 0; for (int i = s; i <= e; i++) sum += bars[i].Volume;
            return sum / (e - s + 1);
        }
    }
}
