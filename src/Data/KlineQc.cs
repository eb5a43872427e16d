/*
 * Screens fetched candlestick bars before use, returning the filtered list together with a dropped
 * count, a hopeless flag and a readable note. For daily bars, Clean first collapses bars that
 * share a calendar date into one. For the five minute periods with at least 15 bars, it takes the
 * newest positive close as the anchor. Judge then drops bars with broken OHLC, or with any price
 * above 5 times or below a fifth of the anchor. When more than a third are dropped and a live
 * price is supplied, the median close may replace the anchor and Judge runs again. SameAxis
 * separately compares the minute stamps of two 30- or 60-minute series.
 */
using System;
using System.Collections.Generic;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    // ----------------------------------------------------------------
    // K线质检：统一处理“同一个 code 取回来的 K 混了天价柱 / 量纲不一致”这类脏数据，
    // 以及日K同一交易日重复的问题。
    //
    // ----------------------------------------------------------------
    // 锚点怎么选（别拿“窗口第一根”当基准）
    //   窗口最老一段可能还是送股/拆股前的老坐标，跟现在的真实价不在一个量纲上，
    //   拿它当基准会把真 K 判成“天价”。
    //   取基准必须满足两条：
    //     1. **不能受窗口最老一端影响**；
    //     2. **一定等于“最新价”**（现价就是判断标准）。所以参考基准 = 最新一根的收盘价。
    //
    // 判天价/量纲不一致的标准（两条，满足任一条即可）
    //   1. close/基准 > 5 或 < 0.2（相对最新价偏了不止 5 倍）
    //   2. open/基准、high/基准、low/基准
    //        > 5 或 < 0.2（三价里任何一个超过 5 倍 或 低于 1/5）
    //   （两条都很宽松 —— 正常股价不会一窗口内偏离最新价 5 倍以上。
    //     放宽到 5 倍只会误杀严重跳空/高波动股的极端行情；收紧到 2 倍又会把正常跳空误杀。）
    //
    // 质检虽然窗口最老段若含旧股本坐标也可能被误杀，代价很小 —— 比一根天价柱带跑
    // 买卖点判断代价小得多。
    //
    // 剔除过半（或全部删空）则视为废掉：无数据/数据坏了就别硬算。
    public static class KlineQc
    {
        private const double AnchorHi = 5.0, AnchorLo = 0.2;
        private const double HopelessKeep = 0.5;    // 剔除后剩不到这比例 → 判废
        private const int MinJudge = 15;             // 参考窗口太小时不必硬剔
        private const double OhlcTol = 0.01;         // high/low 与 open/close 的 1% 容差

        // 周期口径：只认这五种分钟周期；别的周期（如日线）不做量纲剔除。
        public static bool IsMinute(Period p)
        {
            return p == Period.M1 || p == Period.M5 || p == Period.M15 || p == Period.M30 || p == Period.M60;
        }

        // 返回剔除坏柱后的 bars。基准取最新一根有效收盘价；refPrice（可空）给出实时价，
        // 用于在坏柱过多时检查基准本身是否歪了。
        // dropped（输出）：剔除/合并了几根（让用户看见证据，不静默吞掉）。
        // hopeless（输出）：剩余数量太少、不能当真数据用。
        // note（输出）：人话说明这次剔除了什么。
        public static List<Bar> Clean(List<Bar> bars, Period p, Func<double> refPrice, out int dropped, out bool hopeless, out string note)
        {
            dropped = 0; hopeless = false; note = "";
            // A null list returns null, with dropped 0, hopeless false and an empty note.
            if (bars == null) return null;
            // 日K同一交易日重复：源站可能把一天的日K写在两个不同时点上，Time.Date 却一样，
            // 同日跑出两根价格/量都略有不同的 bar。缠论里日 K 每个交易日只有一根。
            // 把同一个日归一成一根（有量有额 > 只有 OHLC > 随便一根；并列取更新）。
            int dup;
            if (p == Period.Day)
            {
                // Null bars are also removed during the merge, and both nulls and duplicates count
                // toward dropped.
                bars = NormalizeDaily(bars, out dup);
                dropped = dup;
                if (dup > 0) note = "合并 " + dup + " 根同交易日重复日K";
            }
            // 非分钟周期、或根数太少 → 不做坏 OHLC/量纲剔除，原样返回。
            if (!IsMinute(p) || bars.Count < MinJudge) return bars;

            double anchor = 0;
            // Scans back from the newest bar for the first positive close, skipping nulls. If no
            // such bar exists, the list is returned unchanged.
            for (int k = bars.Count - 1; k >= 0; k--)
            {
                Bar b = bars[k];
                if (b != null && b.Close > 0) { anchor = b.Close; break; }
            }
            if (anchor <= 0) return bars;

            List<Bar> keep; int bad; double worst;
            Judge(bars, anchor, out keep, out bad, out worst);

            // 参考基准自检：坏柱过多时，若中位数比最新价更接近实时价 → 基准本身就歪了，改用中位数。
            if (bad * 3 > bars.Count && refPrice != null)
            {
                // Reached only when more than a third of the bars were rejected, for example 10 of
                // 24, and a live price source was given. A source that throws counts as having no
                // price.
                double real = 0;
                try { real = refPrice(); } catch { real = 0; }
                if (real > 0)
                {
                    List<double> closes = new List<double>(bars.Count);
                    for (int k = 0; k < bars.Count; k++) if (bars[k] != null && bars[k].Close > 0) closes.Add(bars[k].Close);
                    if (closes.Count > 0)
                    {
                        closes.Sort();
                        // For an even count this takes the upper of the two middle values.
                        double med = closes[closes.Count / 2];
                        double curRatio = Math.Abs(anchor / real - 1.0);
                        double medRatio = Math.Abs(med / real - 1.0);
                        // Switches only if the median is at least twice as close to the live price
                        // as the anchor is. With real 10, anchor 100 and median 10.5, 0.05 is
                        // below half of 9, so the median becomes the anchor.
                        if (medRatio < curRatio * 0.5)
                        {
                            anchor = med;
                            Judge(bars, anchor, out keep, out bad, out worst);
                            note = "（最新一根价格离实时价太远，已改用中位数做锚）";
                        }
                    }
                }
            }

            dropped = dropped + bad;   // 与日K归一去重的条数合并
            // With nothing rejected, the original list comes back and any median note is
            // discarded.
            if (bad == 0) { note = ""; return bars; }

            // Hopeless needs at least 20 bars and fewer than half kept. With 30 bars and 16
            // rejected, 14 remain, which is under 15, so the flag is set, but the kept bars are
            // still returned.
            if (bars.Count >= 20 && keep.Count < bars.Count * HopelessKeep)
            {
                hopeless = true;
                note = "价格与最新价差 " + FmtRatio(worst) + "，剔除 " + bad + "/" + bars.Count + " 根后只剩 " + keep.Count + " 根 —— 这源的数据量纲是错的" + note;
                return keep;
            }
            // worst reflects only price ratios. If every rejection was for broken OHLC, it stays
            // 1.0 and reads as about 1.0 times.
            note = "剔除 " + bad + " 根量纲异常的K线（价格与最新价差 " + FmtRatio(worst) + "）" + note;
            // Lists of 15 to 19 bars are flagged only when every bar was rejected.
            if (keep.Count == 0) hopeless = true;
            return keep;
        }

        // ----------------------------------------------------------------
        // 日K归一：按 Date 去重合并。保留“更可信”的那根（有量>更新时间>靠后）。
        // ----------------------------------------------------------------
        private static List<Bar> NormalizeDaily(List<Bar> bars, out int dropped)
        {
            dropped = 0;
            if (bars == null || bars.Count < 2) return bars;

            // The sorted map groups bars by date and also yields the merged bars in ascending date
            // order, whatever the input order.
            SortedDictionary<DateTime, Bar> map = new SortedDictionary<DateTime, Bar>();
            for (int i = 0; i < bars.Count; i++)
            {
                Bar b = bars[i];
                if (b == null) continue;
                DateTime day = b.Time.Date;
                Bar b0;
                if (!map.TryGetValue(day, out b0)) { map[day] = b; continue; }
                if (BetterDaily(b, b0)) map[day] = b;
            }
            // With no duplicates and no nulls, the input list itself is returned in its original
            // order.
            if (map.Count == bars.Count) return bars;

            List<Bar> outp = new List<Bar>(map.Count);
            foreach (var kv in map) outp.Add(kv.Value);
            dropped = bars.Count - outp.Count;
            return outp;
        }
        // 同一交易日两根取哪根：质量(有量/有额/OHLC 齐) > 时间更晚 > 保留靠后的。
        private static bool BetterDaily(Bar candidate, Bar current)
        {
            int qc = DailyQuality(candidate), qb = DailyQuality(current);
            if (qc != qb) return qc > qb;
            // On a quality tie the later time wins, and an equal time favours the bar that appears
            // later in the input.
            return candidate.Time >= current.Time;
        }
        private static int DailyQuality(Bar b)
        {
            if (b == null) return -1;
            int q = 0;
            // Scores range from 0 to 5: volume and amount weigh 2 each and consistent OHLC weighs
            // 1. A bar with volume but broken prices (2) therefore beats one with only clean
            // prices (1).
            if (b.Volume > 0) q += 2;
            if (b.Amount > 0) q += 2;
            if (OhlcOk(b)) q += 1;
            return q;
        }

        // 按锚点判量纲是否对劲。
        private static void Judge(List<Bar> bars, double anchor,
            out List<Bar> keep, out int bad, out double worst)
        {
            keep = new List<Bar>(bars.Count);
            // worst starts at 1.0, meaning no deviation, and is replaced only by a ratio farther
            // from 1.
            bad = 0; worst = 1.0;
            for (int k = 0; k < bars.Count; k++)
            {
                Bar b = bars[k];
                if (b == null) { bad++; continue; }
                if (!OhlcOk(b)) { bad++; continue; }   // ❶ 坏 OHLC（O/H/L/C 含关系不成立）

                bool off = false;
                // The anchor is positive and OhlcOk has already required positive prices, so every
                // ratio here is positive.
                double rClose = b.Close / anchor;
                if (rClose > AnchorHi || rClose < AnchorLo) { off = true; if (Farther(rClose, worst)) worst = rClose; }
                double[] op = new[] { b.Open, b.High, b.Low };
                for (int t = 0; t < 3; t++)
                {
                    double r = op[t] / anchor;
                    if (r > AnchorHi || r < AnchorLo) { off = true; if (Farther(r, worst)) worst = r; }
                }
                if (off) bad++; else keep.Add(b);
            }
        }

        // 比值离 1 更远（偏高或偏低都算）
        private static bool Farther(double r, double than)
        {
            // Folds ratios below 1 onto their inverses. 0.1 scores 10 and 8 scores 8, so 0.1
            // counts as farther.
            return Math.Max(r, 1 / r) > Math.Max(than, 1 / than);
        }

        // 无实时价的签名：只按最新一根收盘价作基准
        public static List<Bar> Clean(List<Bar> bars, Period p, out int dropped, out bool hopeless, out string note)
        {
            // Passing null skips the median self-check, so the newest positive close stays the
            // anchor.
            return Clean(bars, p, null, out dropped, out hopeless, out note);
        }

        // 两份 bars 的分钟刻度是否落在同一坐标系里：只对 30/60 分钟判断，
        // 取各自最近 60 根的分钟分量，交集非空即视为同一刻度。
        public static bool SameAxis(List<Bar> a, List<Bar> b, Period p)
        {
            if (p != Period.M30 && p != Period.M60) return true;   // 只判这两种周期，其余不适用
            // Null inputs, or inputs with fewer than 3 bars, are not judged and count as matching.
            if (a == null || b == null || a.Count < 3 || b.Count < 3) return true;
            var am = MinuteMarks(a); var bm = MinuteMarks(b);
            if (am.Count == 0 || bm.Count == 0) return true;
            foreach (int m in am) if (bm.Contains(m)) return true;   // 交集非空 = 同一刻度
            return false;
        }
        private static HashSet<int> MinuteMarks(List<Bar> bars)
        {
            var S = new HashSet<int>();
            // Walks back from the newest bar, collecting the minute of up to 60 non-null bars.
            // Bars stamped at :00 and :30 give {0, 30}, which shares nothing with {15, 45}.
            for (int i = bars.Count - 1, cnt = 0; i >= 0 && cnt < 60; i--)
            {
                Bar x = bars[i];
                if (x == null) continue;
                S.Add(x.Time.Minute); cnt++;
            }
            return S;
        }

        // OHLC 关系断掉：high < low、open/close 突破 high/low、任一 ≤ 0 —— 数据没法用
        private static bool OhlcOk(Bar b)
        {
            if (b.Open <= 0 || b.High <= 0 || b.Low <= 0 || b.Close <= 0) return false;
            if (b.High < b.Low) return false;
            double maxO = Math.Max(b.Open, b.Close), minO = Math.Min(b.Open, b.Close);
            // The 1% tolerance lets high sit slightly below the body. With open 10, close 10.2 and
            // high 10.15, the bar passes because 10.15 is at least 10.098.
            if (b.High < maxO * (1 - OhlcTol)) return false;
            if (b.Low > minO * (1 + OhlcTol)) return false;
            return true;
        }

        private static string FmtRatio(double r)
        {
            // At 100 or more the ratio is truncated to a whole number. Ratios below 1 are shown as
            // 1 over their inverse, so 0.004 appears as 1/250 with the two-orders-of-magnitude
            // remark.
            if (r >= 100) return "约 " + (long)r + " 倍";
            if (r >= 1) return "约 " + r.ToString("F1") + " 倍";
            if (r <= 0) return "?";
            double inv = 1 / r;
            if (inv >= 100) return "约 1/" + (long)inv + "（低了两个数量级）";
            return "约 1/" + inv.ToString("F1");
        }
    }
}
