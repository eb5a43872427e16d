/*
 * Derives LeiBuy2 and LeiSell2 signals from the Buy1 and Sell1 signals already found on a list of
 * Bi nodes, either strokes or segments. CalcCore matches each pivot signal to a node by EndTime.
 * It then walks forward up to the next pivot, counting opposite-direction nodes whose true extreme
 * has not broken the pivot's extreme. The second and each later held node yields a signal, and the
 * first break ends the walk. ExtremeOf takes extremes from raw bars when a ChanResult is given,
 * and the output is sorted by time and deduplicated.
 */
using System;
using System.Collections.Generic;

namespace ChanAlert.Legacy2551 {

    /// <summary>
    /// 类二买 / 类二卖(2551 原版，原样)。
    /// （从缠论结构里挑出两个最实用的"猜拐点"信号。不预测，只在线段破位那一刻提示。）
    /// 1. 类二买：一买（一个下跌段的终点，真实低点）之后，第一次回调的真实低点没破一买低点，
    ///          且之后又出现一次回调（形成下一个低点比上一个高的结构）——拐点有一定概率就在这个低点处。
    /// 2. 类二卖：一卖（一个上涨段的终点，真实高点）之后，第一次反弹的真实高点没破一卖高点，
    ///          且之后又出现一次反弹——拐点有一定概率在这个高点处。
    /// "不破"是*下一次*极值点之前，真实低点/高点始终没跌破/突破起跳极值即算（即便只破一瞬间也算破位）。
    /// 一旦连续出现两次回调/反弹的"不破"结构（第 2 次起），在这个极值点处报出一个提示信号。
    /// 直接用笔（isDuan=false）或线段（isDuan=true）两种级别。
    /// </summary>
    public static class LeiSig {

        /// <summary>
        /// Without a ChanResult, extremes come only from each node's own High and Low.
        /// </summary>
        public static List<Signal> Calc(List<Bi> nodes, List<Signal> baseSig,
            string code, string period, bool wantBuy, bool wantSell) {
            return CalcCore(nodes, baseSig, null, false, code, period, wantBuy, wantSell);
        }

        public static List<Signal> Calc(ChanResult result, bool isDuan,
            string code, string period, bool wantBuy, bool wantSell) {
            // isDuan picks Duans with DuanSignals, otherwise Bis with Signals; a null result gives
            // an empty list.
            if (result == null) return new List<Signal>();
            List<Bi> nodes = isDuan ? result.Duans : result.Bis;
            List<Signal> baseSig = isDuan ? result.DuanSignals : result.Signals;
            return CalcCore(nodes, baseSig, result, isDuan, code, period, wantBuy, wantSell);
        }

        /// <summary>
        /// 以信号表里的一买/一卖为起点，找之后"不破"的回调/反弹，报出类二买/类二卖。
        /// 结果按时间排序，并去掉重复的极值点。
        /// </summary>
        private static List<Signal> CalcCore(List<Bi> nodes, List<Signal> baseSig,
            ChanResult result, bool isDuan, string code, string period,
            bool wantBuy, bool wantSell) {

            List<Signal> outSig = new List<Signal>();
            if (nodes == null || nodes.Count < 4 || baseSig == null) return outSig;

            // 一买/一卖位置:用信号表里的类型直接判断。
            List<int> buyAt = new List<int>(), sellAt = new List<int>();
            foreach (Signal s in baseSig) {
                if (s.Kind != SignalKind.Buy1 && s.Kind != SignalKind.Sell1) continue;
                // Matching needs an exact EndTime and takes the first node that matches; a signal
                // that matches no node is dropped, and the Contains checks keep each index once.
                for (int i = 0; i < nodes.Count; i++)
                    if (nodes[i].EndTime == s.Time) {
                        if (s.Kind == SignalKind.Buy1 && !buyAt.Contains(i)) buyAt.Add(i);
                        else if (s.Kind == SignalKind.Sell1 && !sellAt.Contains(i)) sellAt.Add(i);
                        break;
                    }
            }
            buyAt.Sort(); sellAt.Sort();

            if (wantBuy) {
                for (int k = 0; k < buyAt.Count; k++) {
                    int a = buyAt[k];
                    // stop is the next Buy1 or Sell1 of either kind, so the walk ends before the
                    // next pivot; if there is none, it runs to the end of nodes.
                    int stop = NextPivotAfter(a, buyAt, sellAt);
                    double hi, lo;
                    ExtremeOf(nodes[a], result, isDuan, out hi, out lo);
                    double a_TrueLow = lo;

                    // The walk starts two nodes after the pivot: a non-down node moves it by one,
                    // and a checked down node moves it by two.
                    int j = a + 2;
                    int downCount = 0;
                    while (j < nodes.Count && j < stop) {
                        if (nodes[j].Dir != -1) { j++; continue; }
                        double jHi, jLo;
                        ExtremeOf(nodes[j], result, isDuan, out jHi, out jLo);
                        double j_TrueLow = jLo;
                        // Equal to or below the Buy1 low ends the walk. Example: a Buy1 low of
                        // 10.00 and later down lows of 10.50, 10.80 and 9.90 give count 1, then a
                        // signal at 10.80 with count 2, then a stop.
                        if (j_TrueLow <= a_TrueLow) break;
                        downCount++;
                        // The first held pullback only sets up the pattern; signals start from the
                        // second one.
                        if (downCount > 1) {
                            Signal t = new Signal();
                            t.Code = code; t.Period = period;
                            t.Kind = SignalKind.LeiBuy2;
                            t.Time = nodes[j].EndTime; t.Price = nodes[j].EndPrice;
                            t.Detail = "类二买：源一买 " + nodes[a].EndTime.ToString("yyyy-MM-dd") + " @" + a_TrueLow.ToString("F2")
                                       + "，第 " + downCount + " 次回调真实低点 " + j_TrueLow.ToString("F2") + " 未破";
                            outSig.Add(t);
                        }
                        j += 2;
                    }
                }
            }
            if (wantSell) {
                for (int k = 0; k < sellAt.Count; k++) {
                    int a = sellAt[k];
                    int stop = NextPivotAfter(a, buyAt, sellAt);
                    double hi, lo;
                    ExtremeOf(nodes[a], result, isDuan, out hi, out lo);
                    double a_TrueHigh = hi;

                    int j = a + 2;
                    int upCount = 0;
                    while (j < nodes.Count && j < stop) {
                        // Mirror of the buy walk: only up nodes are checked, and a high equal to
                        // or above the Sell1 high ends it.
                        if (nodes[j].Dir != 1) { j++; continue; }
                        double jHi, jLo;
                        ExtremeOf(nodes[j], result, isDuan, out jHi, out jLo);
                        double j_TrueHigh = jHi;
                        if (j_TrueHigh >= a_TrueHigh) break;
                        upCount++;
                        if (upCount > 1) {
                            Signal t = new Signal();
                            t.Code = code; t.Period = period;
                            t.Kind = SignalKind.LeiSell2;
                            t.Time = nodes[j].EndTime; t.Price = nodes[j].EndPrice;
                            t.Detail = "类二卖：源一卖 " + nodes[a].EndTime.ToString("yyyy-MM-dd") + " @" + a_TrueHigh.ToString("F2")
                                       + "，第 " + upCount + " 次反弹真实高点 " + j_TrueHigh.ToString("F2") + " 未破";
                            outSig.Add(t);
                        }
                        j += 2;
                    }
                }
            }
            outSig.Sort((a, b) => a.Time.CompareTo(b.Time));
            // 去重:同一个极值点(类型+时间+价格)不会报两次。
            List<Signal> dedup = new List<Signal>();
            { var seen = new Dictionary<string, bool>();
              foreach (Signal s in outSig) {
                  // The key is kind, time ticks and price to four decimals, so the same node
                  // reached from two pivots is reported once.
                  string k = (int)s.Kind + "|" + s.Time.Ticks + "|" + s.Price.ToString("F4");
                  if (!seen.ContainsKey(k)) { seen[k] = true; dedup.Add(s); }
              }
            }
            return dedup;
        }

        // 找 at 之后第一个一买/一卖的位置(没有则为 int.MaxValue)。
        private static int NextPivotAfter(int at, List<int> buyAt, List<int> sellAt) {
            int best = int.MaxValue;
            for (int i = 0; i < buyAt.Count; i++) if (buyAt[i] > at && buyAt[i] < best) best = buyAt[i];
            for (int i = 0; i < sellAt.Count; i++) if (sellAt[i] > at && sellAt[i] < best) best = sellAt[i];
            return best;
        }

        // "真实高低点"的取法:
        //   ① 优先:该笔/段起止时间范围内原始 K 线的最高/最低;
        //   ② 取不全时,线段模式用线段所含各笔的高低点再取。
        // 都取不到就用笔/段本身的 High/Low。
        private static void ExtremeOf(Bi node, ChanResult result, bool isDuan,
                                      out double hi, out double lo) {
            hi = node == null ? 0 : node.High;
            lo = node == null ? 0 : node.Low;
            if (node == null || result == null) return;

            if (result.Bars != null && result.Bars.Count > 0) {
                DateTime s, e;
                // Start and end are put in order, so a node with reversed times still gets a valid
                // inclusive range.
                if (node.StartTime <= node.EndTime) { s = node.StartTime; e = node.EndTime; }
                else { s = node.EndTime; e = node.StartTime; }
                double rawHi = double.MinValue, rawLo = double.MaxValue;
                for (int k = 0; k < result.Bars.Count; k++) {
                    Bar b = result.Bars[k];
                    if (b.Time < s || b.Time > e) continue;
                    if (b.High > rawHi) rawHi = b.High;
                    if (b.Low < rawLo) rawLo = b.Low;
                }
                // A raw extreme replaces the default only if some bar fell inside the range; when
                // both are found, the segment fallback is skipped.
                if (rawHi != double.MinValue) hi = rawHi;
                if (rawLo != double.MaxValue) lo = rawLo;
                if (rawHi != double.MinValue && rawLo != double.MaxValue) return;
            }
            // This is reached when no bar fell in the range. In segment mode with a valid
            // BiFrom..BiTo inside result.Bis, the extremes of those strokes replace the defaults.
            if (isDuan && result.Bis != null && node.BiFrom >= 0 && node.BiTo < result.Bis.Count && node.BiTo >= node.BiFrom) {
                double sh = double.MinValue, sl = double.MaxValue;
                for (int i = node.BiFrom; i <= node.BiTo; i++) {
                    Bi bb = result.Bis[i];
                    if (bb.High > sh) sh = bb.High;
                    if (bb.Low < sl) sl = bb.Low;
                }
                if (sh != double.MinValue) hi = sh;
                if (sl != double.MaxValue) lo = sl;
            }
        }
    }
}
