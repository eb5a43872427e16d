/*
 * Turns a bar list into a layered ChanResult: contained bars are merged into MBars, FenXing are
 * found among three consecutive MBars, chosen FenXing pairs become Bi, overlapping runs of three
 * Bi become ZhongShu, Bi are grouped into Duan with their own ZhongShu, and MACD areas are summed
 * per Bi and Duan before the signal rules run. Compute runs these stages in a fixed order because
 * each one reads lists that earlier stages filled on the shared ChanResult. Indices link the
 * layers: FenXing.MIndex points into MBars, Bi.StartFx and EndFx into Fxs, ZhongShu.StartBi and
 * EndBi into Bis or Duans, and SrcStart and SrcEnd back into the raw bars.
 */
using System;
using System.Collections.Generic;

namespace ChanAlert.Core
{
    /// <summary>
    /// 缠论结构计算：K线包含处理、分型、笔、中枢、线段与 MACD 力度，最后交给信号规则。
    /// </summary>
    public class ChanEngine
    {
        /// <summary>
        /// Read by the stages during each Compute call, so changes take effect on the next call.
        /// </summary>
        public ChanConfig Cfg = new ChanConfig();

        public ChanEngine()
        {
        }

        public ChanResult Compute(List<Bar> bars, string code, string periodName)
        {
            // The legacy flag skips every stage below and hands the whole computation to
            // Legacy2551Bridge.
            if (Cfg.UseLegacy2551)
                return Legacy2551Bridge.Compute(bars, code, periodName, Cfg);

            ChanResult r = new ChanResult();
            r.StrictChartModel = Cfg.StrictBiExtremes;
            // The unified wick model needs both flags; AlignWickExtremes alone has no effect.
            r.UnifiedWickModel = Cfg.StrictBiExtremes && Cfg.AlignWickExtremes;
            r.Code = code;
            r.PeriodName = periodName;
            // With fewer than 15 bars the result keeps only code, period and model flags, and
            // r.Bars is never assigned.
            if (bars == null || bars.Count < 15)
                return r;

            r.Bars = bars;
            BuildMerged(bars, r);
            BuildMacd(bars, r);
            FindFenXing(r);
            BuildBi(r);
            // In the unified model, anchors are fixed right after Bi are built, so ZhongShu and
            // Duan are built from the moved Bi times. In the other model they are fixed only after
            // Duans and DuanZss exist, so those get refreshed as well.
            if (r.UnifiedWickModel)
            {
                FixChartAnchors(r);
                WickGeometry.AlignStrokes(r);
            }
            BuildZhongShu(r);
            BuildDuan(r);
            BuildDuanZhongShu(r);
            if (r.UnifiedWickModel)
                WickGeometry.AlignLive(r, r.Duans);
            else
                FixChartAnchors(r);
            // Strength runs after anchor fixing, so it reads the SrcStart and SrcEnd values that
            // anchor fixing may have moved.
            FillMacdStrength(r);
            FillDuanStrength(r);
            ChanSignalRules.Calculate(r, Cfg);
            return r;
        }

        /// <summary>
        /// Moves time anchors from the last source bar of each merged bar to the source bar that
        /// holds its High or Low. The order matters: MBar anchors feed the FenXing, FenXing feed Bi
        /// and Duan, and those feed ZhongShu times.
        /// </summary>
        private static void FixChartAnchors(ChanResult r)
        {
            foreach (MBar m in r.MBars)
            {
                // Defaults to SrcStart; because the scan runs forward, the latest source bar with
                // an exactly equal price wins on ties.
                m.HighSrcIndex = m.LowSrcIndex = m.SrcStart;
                for (int i = m.SrcStart; i <= m.SrcEnd; i++)
                {
                    if (r.Bars[i].High == m.High)
                        m.HighSrcIndex = i;
                    if (r.Bars[i].Low == m.Low)
                        m.LowSrcIndex = i;
                }
            }
            // Must follow the MBar loop: a Top takes the source index of its MBar's High, a Bottom
            // the index of its Low, and each takes the time of that bar.
            foreach (FenXing fx in r.Fxs)
            {
                MBar m = r.MBars[fx.MIndex];
                fx.SrcIndex = fx.Type == FxType.Top ? m.HighSrcIndex : m.LowSrcIndex;
                fx.Time = r.Bars[fx.SrcIndex].Time;
            }
            // Bi and Duan copy their anchors from the FenXing just updated, and signals stamped at
            // a node's old end move with it.
            FixNodeAnchors(r, r.Bis, r.Signals);
            FixNodeAnchors(r, r.Duans, r.DuanSignals);
            // In the strict model, the live extreme that FixNodeAnchors computed for unfinished
            // nodes is overwritten by a scan bounded by the next node.
            if (r.StrictChartModel)
            {
                FixStrictLiveAnchors(r, r.Bis);
                FixStrictLiveAnchors(r, r.Duans);
            }
            // ZhongShu times come from the nodes indexed by StartBi and EndBi; for DuanZss these
            // index Duans, not Bi.
            foreach (ZhongShu zs in r.Zss)
            {
                zs.StartTime = r.Bis[zs.StartBi].StartTime;
                zs.EndTime = r.Bis[zs.EndBi].EndTime;
            }
            foreach (ZhongShu zs in r.DuanZss)
            {
                zs.StartTime = r.Duans[zs.StartBi].StartTime;
                zs.EndTime = r.Duans[zs.EndBi].EndTime;
            }
        }

        /// <summary>
        /// Re-anchors each node's start and end to its FenXing and moves any signal whose time
        /// equals the node's old end time and whose price is within 1e-9 of its EndPrice.
        /// </summary>
        private static void FixNodeAnchors(ChanResult r, List<Bi> nodes, List<Signal> signals)
        {
            foreach (Bi node in nodes)
            {
                // Saved before EndTime is overwritten, so matching signals can still be found by
                // the previous value.
                DateTime oldEnd = node.EndTime;
                node.StartTime = r.Fxs[node.StartFx].Time;
                node.EndTime = r.Fxs[node.EndFx].Time;
                node.SrcStart = r.Fxs[node.StartFx].SrcIndex;
                node.SrcEnd = r.Fxs[node.EndFx].SrcIndex;
                foreach (Signal s in signals)
                {
                    if (s.Time == oldEnd && Math.Abs(s.Price - node.EndPrice) < 1e-09)
                        s.Time = node.EndTime;
                }
                // Unfinished nodes recompute their live extreme from the new SrcStart.
                if (!node.Finished)
                    FillLiveExtreme(node, r.Bars);
            }
            // Retimed signals may be out of order. List.Sort is not stable, so signals with equal
            // times can change their relative order.
            signals.Sort((a, b) => a.Time.CompareTo(b.Time));
        }

        /// <summary>
        /// For each unfinished node, scans MBars after its end up to the next node's StartM, or to
        /// the last MBar for the final node. It keeps the highest High for an up node or the lowest
        /// Low for a down node past EndPrice. Example: an up node ending at 10 with later highs
        /// 10.5, 11 and 10.8 gets LivePrice 11 and the source index of that MBar's High. If nothing
        /// goes past EndPrice, the live point stays at the node's own end.
        /// </summary>
        private static void FixStrictLiveAnchors(ChanResult r, List<Bi> nodes)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                Bi node = nodes[i];
                if (node.Finished)
                    continue;
                double price = node.EndPrice;
                int src = node.SrcEnd;
                int limit = i + 1 < nodes.Count ? nodes[i + 1].StartM : r.MBars.Count - 1;
                for (int k = node.EndM + 1; k <= limit; k++)
                {
                    MBar m = r.MBars[k];
                    double v = node.Dir > 0 ? m.High : m.Low;
                    // The comparison is strict, so a later equal extreme does not move the live
                    // point and the earliest one is kept.
                    if (node.Dir > 0 ? v > price : v < price)
                    {
                        price = v;
                        src = node.Dir > 0 ? m.HighSrcIndex : m.LowSrcIndex;
                    }
                }
                node.LivePrice = price;
                node.LiveSrcIndex = src;
                node.LiveTime = r.Bars[src].Time;
                node.HasLive = true;
            }
        }

        /// <summary>
        /// Merges each bar into the previous MBar when either range contains the other. An up
        /// direction keeps the higher High and higher Low, and a down direction keeps the lower of
        /// both. Example: last MBar 10–8 going up, next bar 9.5–8.5, result 10–8.5. SrcStart and
        /// SrcEnd record the raw bar range, and Time becomes that of the newest merged bar.
        /// </summary>
        private void BuildMerged(List<Bar> bars, ChanResult r)
        {
            List<MBar> merged = r.MBars;
            MBar first = new MBar();
            first.High = bars[0].High;
            first.Low = bars[0].Low;
            first.Time = bars[0].Time;
            first.SrcStart = 0;
            first.SrcEnd = 0;
            first.Dir = 0;
            merged.Add(first);
            for (int i = 1; i < bars.Count; i++)
            {
                Bar bar = bars[i];
                MBar last = merged[merged.Count - 1];
                // Equal edges count as containment. For example, a bar with the same High and a
                // lower Low satisfies the second clause and is merged.
                bool contains = last.High >= bar.High && last.Low <= bar.Low || last.High <= bar.High && last.Low >= bar.Low;
                if (contains)
                {
                    int dir = last.Dir;
                    // Dir is 0 only on the first MBar before its first merge. The direction chosen
                    // here is stored so later merges into it keep using it.
                    if (dir == 0)
                    {
                        if (merged.Count >= 2)
                        {
                            MBar prev = merged[merged.Count - 2];
                            dir = last.High > prev.High ? 1 : -1;
                        }
                        else
                        {
                            // An equal High counts as down, so the merge keeps the lower values.
                            dir = bar.High > last.High ? 1 : -1;
                        }
                        last.Dir = dir;
                    }
                    if (dir > 0)
                    {
                        last.High = Math.Max(last.High, bar.High);
                        last.Low = Math.Max(last.Low, bar.Low);
                    }
                    else
                    {
                        last.High = Math.Min(last.High, bar.High);
                        last.Low = Math.Min(last.Low, bar.Low);
                    }
                    // Time follows the newest source bar, which is why FixChartAnchors later looks
                    // up the bar that actually holds each extreme.
                    last.SrcEnd = i;
                    last.Time = bar.Time;
                }
                else
                {
                    MBar m = new MBar();
                    m.High = bar.High;
                    m.Low = bar.Low;
                    m.Time = bar.Time;
                    m.SrcStart = i;
                    m.SrcEnd = i;
                    // A bar that is not contained lies strictly above or strictly below on both
                    // High and Low, so comparing Highs alone gives the direction.
                    m.Dir = bar.High > last.High ? 1 : -1;
                    merged.Add(m);
                }
            }
        }

        /// <summary>
        /// MACD uses raw closes, not merged bars, so its arrays line up with the source indices
        /// that FillStrength reads.
        /// </summary>
        private void BuildMacd(List<Bar> bars, ChanResult r)
        {
            double[] closes = new double[bars.Count];
            for (int i = 0; i < bars.Count; i++)
                closes[i] = bars[i].Close;
            double[] dif, dea, macd;
            Indicators.Macd(closes, Cfg.MacdFast, Cfg.MacdSlow, Cfg.MacdSignal, out dif, out dea, out macd);
            r.Dif = dif;
            r.Dea = dea;
            r.Macd = macd;
        }

        /// <summary>
        /// Marks a Top where the middle MBar's High and Low are both strictly above both
        /// neighbours, and a Bottom where both are strictly below. The first and last MBar
        /// therefore never qualify. SrcIndex and Time start at the MBar's last source bar until
        /// FixChartAnchors moves them. Fxs comes out in MBar order and may hold consecutive entries
        /// of the same type.
        /// </summary>
        private void FindFenXing(ChanResult r)
        {
            List<MBar> merged = r.MBars;
            for (int i = 1; i < merged.Count - 1; i++)
            {
                MBar prev = merged[i - 1];
                MBar cur = merged[i];
                MBar next = merged[i + 1];
                bool isTop = cur.High > prev.High && cur.High > next.High && cur.Low > prev.Low && cur.Low > next.Low;
                bool isBottom = cur.Low < prev.Low && cur.Low < next.Low && cur.High < prev.High && cur.High < next.High;
                if (isTop)
                {
                    FenXing fx = new FenXing();
                    fx.Type = FxType.Top;
                    fx.MIndex = i;
                    fx.Price = cur.High;
                    fx.Time = cur.Time;
                    fx.SrcIndex = cur.SrcEnd;
                    r.Fxs.Add(fx);
                }
                else if (isBottom)
                {
                    FenXing fx = new FenXing();
                    fx.Type = FxType.Bottom;
                    fx.MIndex = i;
                    fx.Price = cur.Low;
                    fx.Time = cur.Time;
                    fx.SrcIndex = cur.SrcEnd;
                    r.Fxs.Add(fx);
                }
            }
        }

        /// <summary>
        /// Builds a chain of FenXing indices in which consecutive picks form valid Bi, then turns
        /// each adjacent pair into a Bi. A same-type FenXing that goes further replaces the last
        /// pick, and an opposite one is appended when ValidStrictBi accepts it. Otherwise, with
        /// three or more picks, a FenXing beyond the second-to-last pick can drop the last pick and
        /// take the place of the one before it. Only the last Bi is left unfinished.
        /// </summary>
        private void BuildBi(ChanResult r)
        {
            List<FenXing> fxs = r.Fxs;
            if (fxs.Count < 2)
                return;

            List<int> selected = new List<int>();
            selected.Add(0);
            bool started = false;
            for (int i = 1; i < fxs.Count; i++)
            {
                // In strict mode, until the first Bi exists, each new FenXing searches all earlier
                // ones for the best origin instead of starting from index 0.
                if (Cfg.StrictBiExtremes && !started && selected.Count == 1)
                {
                    int origin = FirstStrictOrigin(r, i);
                    if (origin >= 0)
                    {
                        selected[0] = origin;
                        selected.Add(i);
                        started = true;
                        continue;
                    }
                }
                FenXing last = fxs[selected[selected.Count - 1]];
                FenXing cur = fxs[i];
                if (cur.Type == last.Type)
                {
                    // Extends means strictly higher for a Top and strictly lower for a Bottom;
                    // equal prices keep the earlier pick.
                    bool extends = cur.Type == FxType.Top ? cur.Price > last.Price : cur.Price < last.Price;
                    if (extends)
                    {
                        // With a single pick there is no Bi to check, so the origin simply moves
                        // to the more extreme FenXing.
                        if (selected.Count == 1 || ValidStrictBi(r, fxs[selected[selected.Count - 2]], cur))
                        {
                            selected[selected.Count - 1] = i;
                            continue;
                        }
                    }
                    // In strict mode, if the extension would break the previous Bi,
                    // RepairStrictExtension may rewrite the tail of the chain.
                    if (Cfg.StrictBiExtremes && extends && selected.Count >= 2)
                        RepairStrictExtension(r, selected, i);
                }
                else if (ValidStrictBi(r, last, cur))
                {
                    selected.Add(i);
                    started = true;
                }
                else if (selected.Count >= 3)
                {
                    // Example: picks Bottom 8, Top 12, Bottom 10, then a Top 13 that cannot pair
                    // with Bottom 10. Since 13 is above 12 and 10 is above 8, the chain becomes
                    // Bottom 8, Top 13 if that pair is valid.
                    FenXing prev = fxs[selected[selected.Count - 2]];
                    FenXing prev2 = fxs[selected[selected.Count - 3]];
                    bool beyondPrev = cur.Type == FxType.Top ? cur.Price > prev.Price : cur.Price < prev.Price;
                    bool lastInside = last.Type == FxType.Bottom ? last.Price > prev2.Price : last.Price < prev2.Price;
                    if (beyondPrev && lastInside && ValidStrictBi(r, prev2, cur))
                    {
                        selected.RemoveAt(selected.Count - 1);
                        selected[selected.Count - 1] = i;
                    }
                }
            }
            if (selected.Count < 2)
                return;

            for (int n = 0; n + 1 < selected.Count; n++)
            {
                FenXing from = fxs[selected[n]];
                FenXing to = fxs[selected[n + 1]];
                Bi bi = new Bi();
                bi.Index = r.Bis.Count;
                bi.StartFx = selected[n];
                bi.EndFx = selected[n + 1];
                bi.StartM = from.MIndex;
                bi.EndM = to.MIndex;
                bi.SrcStart = r.MBars[from.MIndex].SrcStart;
                bi.SrcEnd = r.MBars[to.MIndex].SrcEnd;
                bi.StartTime = from.Time;
                bi.EndTime = to.Time;
                bi.StartPrice = from.Price;
                bi.EndPrice = to.Price;
                bi.Dir = to.Price > from.Price ? 1 : -1;
                bi.Finished = true;
                r.Bis.Add(bi);
            }
            // Every Bi except the last is marked finished; the last one also gets a live extreme
            // scanned from its start.
            if (r.Bis.Count > 0)
            {
                Bi lastBi = r.Bis[r.Bis.Count - 1];
                lastBi.Finished = false;
                FillLiveExtreme(lastBi, r.Bars);
            }
        }

        /// <summary>
        /// Accepts opposite FenXing only when they are at least max(4, MinFxGap) MBars apart and
        /// the end MBar's High and Low are both beyond the start's. No MBar between them may break
        /// out of the range they span. Example: a Bottom at MIndex 3 and a Top at MIndex 6 are 3
        /// apart and rejected, while MIndex 7 passes the gap test. In strict mode both bounds are
        /// checked; otherwise only the side the Bi moves toward is checked.
        /// </summary>
        private bool ValidStrictBi(ChanResult r, FenXing from, FenXing to)
        {
            if (from.Type == to.Type || to.MIndex - from.MIndex < Math.Max(4, Cfg.MinFxGap))
                return false;

            MBar fromBar = r.MBars[from.MIndex];
            MBar toBar = r.MBars[to.MIndex];
            double top = from.Type == FxType.Top ? fromBar.High : toBar.High;
            double bottom = from.Type == FxType.Bottom ? fromBar.Low : toBar.Low;
            if (to.Type == FxType.Top
                ? toBar.High <= fromBar.High || toBar.Low <= fromBar.Low
                : toBar.Low >= fromBar.Low || toBar.High >= fromBar.High)
                return false;

            // Both end MBars are included in the loop; they lie on the bounds and cannot fail the
            // strict comparisons.
            for (int i = from.MIndex; i <= to.MIndex; i++)
            {
                bool outside = Cfg.StrictBiExtremes
                    ? r.MBars[i].High > top || r.MBars[i].Low < bottom
                    : to.Type == FxType.Top ? r.MBars[i].High > top : r.MBars[i].Low < bottom;
                if (outside)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the earlier FenXing that forms a valid Bi with the current one and is the lowest
        /// Bottom or highest Top among those that do, or -1 if none does. Replacement needs a
        /// strictly better price, so ties keep the earliest index.
        /// </summary>
        private int FirstStrictOrigin(ChanResult r, int current)
        {
            int best = -1;
            FenXing cur = r.Fxs[current];
            for (int i = 0; i < current; i++)
            {
                FenXing fx = r.Fxs[i];
                if (!ValidStrictBi(r, fx, cur))
                    continue;
                if (best >= 0 && !(fx.Type == FxType.Bottom ? fx.Price < r.Fxs[best].Price : fx.Price > r.Fxs[best].Price))
                    continue;
                best = i;
            }
            return best;
        }

        /// <summary>
        /// Collects opposite FenXing after the second-to-last pick that form a valid Bi with the
        /// current one, then walks the chain backward. At an opposite pick that reaches the current
        /// FenXing directly, the chain is cut after that pick and the current one appended. At a
        /// same-type pick, the most extreme candidate after it that pairs validly is inserted
        /// before the current one. If neither happens and the chain has at most three picks, it
        /// restarts from the most extreme candidate.
        /// </summary>
        private void RepairStrictExtension(ChanResult r, List<int> selected, int current)
        {
            FenXing cur = r.Fxs[current];
            int prevSelected = selected[selected.Count - 2];
            List<int> candidates = new List<int>();
            for (int i = prevSelected + 1; i < current; i++)
            {
                FenXing fx = r.Fxs[i];
                if (fx.Type != cur.Type && ValidStrictBi(r, fx, cur))
                    candidates.Add(i);
            }

            // Walking from the newest pick backward means the first success keeps the longest
            // prefix of the chain.
            for (int n = selected.Count; n > 0; n--)
            {
                int idx = selected[n - 1];
                FenXing fx = r.Fxs[idx];
                if (fx.Type != cur.Type)
                {
                    if (ValidStrictBi(r, fx, cur))
                    {
                        selected.RemoveRange(n, selected.Count - n);
                        selected.Add(current);
                        return;
                    }
                }
                else
                {
                    int best = -1;
                    foreach (int k in candidates)
                    {
                        if (k <= idx || !ValidStrictBi(r, fx, r.Fxs[k]))
                            continue;
                        if (best >= 0 && !(r.Fxs[k].Type == FxType.Top ? r.Fxs[k].Price > r.Fxs[best].Price : r.Fxs[k].Price < r.Fxs[best].Price))
                            continue;
                        best = k;
                    }
                    if (best >= 0)
                    {
                        selected.RemoveRange(n, selected.Count - n);
                        selected.Add(best);
                        selected.Add(current);
                        return;
                    }
                }
            }

            if (selected.Count <= 3 && candidates.Count > 0)
            {
                int best = candidates[0];
                foreach (int k in candidates)
                {
                    if (r.Fxs[k].Type == FxType.Top ? r.Fxs[k].Price > r.Fxs[best].Price : r.Fxs[k].Price < r.Fxs[best].Price)
                        best = k;
                }
                selected.Clear();
                selected.Add(best);
                selected.Add(current);
            }
        }

        private void BuildZhongShu(ChanResult r)
        {
            BuildZhongShuCore(r.Bis, r.Zss);
        }

        private void BuildDuanZhongShu(ChanResult r)
        {
            if (r.Duans.Count < 3)
                return;
            BuildZhongShuCore(r.Duans, r.DuanZss);
        }

        /// <summary>
        /// Scans windows of three consecutive nodes, where ZG is the lowest High and ZD the highest
        /// Low; a window forms a ZhongShu only when ZG is above ZD. Example: Highs 12, 11, 13 and
        /// Lows 9, 10, 8 give ZG 11 and ZD 10. The ZhongShu lasts until a node ends past ZG or ZD
        /// and the next node turns back without re-entering. Scanning resumes after that leaving
        /// node and stops after the first ZhongShu that does not leave.
        /// </summary>
        private void BuildZhongShuCore(List<Bi> bis, List<ZhongShu> outZs)
        {
            int i = 0;
            while (i + 2 < bis.Count)
            {
                Bi b1 = bis[i];
                Bi b2 = bis[i + 1];
                Bi b3 = bis[i + 2];
                double zg = Math.Min(b1.High, Math.Min(b2.High, b3.High));
                double zd = Math.Max(b1.Low, Math.Max(b2.Low, b3.Low));
                if (zg <= zd)
                {
                    i++;
                    continue;
                }

                ZhongShu zs = new ZhongShu { Index = outZs.Count, StartBi = i, EndBi = i + 2, ZG = zg, ZD = zd, StartTime = b1.StartTime };
                for (int k = i + 2; k + 1 < bis.Count; k++)
                {
                    Bi cur = bis[k];
                    Bi next = bis[k + 1];
                    bool leave = cur.Dir > 0
                        ? cur.EndPrice > zg && next.Dir < 0 && next.Low >= zg
                        : cur.EndPrice < zd && next.Dir > 0 && next.High <= zd;
                    if (leave)
                    {
                        zs.LeaveBi = k;
                        break;
                    }
                }
                // EndBi is the node before the leaving one, but never earlier than the third node;
                // with no leave it runs to the last node.
                zs.EndBi = zs.LeaveBi >= 0 ? Math.Max(i + 2, zs.LeaveBi - 1) : bis.Count - 1;
                // Trailing nodes lying wholly above ZG or below ZD are trimmed off, never cutting
                // into the first three.
                while (zs.EndBi > i + 2 && (bis[zs.EndBi].Low > zg || bis[zs.EndBi].High < zd))
                    zs.EndBi--;

                zs.GG = double.MinValue;
                zs.DD = double.MaxValue;
                // GG and DD take only every second node, starting from the first one.
                for (int k = i; k <= zs.EndBi; k += 2)
                {
                    zs.GG = Math.Max(zs.GG, bis[k].High);
                    zs.DD = Math.Min(zs.DD, bis[k].Low);
                }
                zs.EndTime = bis[zs.EndBi].EndTime;
                // Finished requires a leaving node and every node from the start through the one
                // after the leaving node to be finished.
                zs.Finished = zs.LeaveBi >= 0;
                int checkTo = zs.LeaveBi >= 0 ? zs.LeaveBi + 1 : zs.EndBi;
                for (int k = i; k <= checkTo; k++)
                {
                    if (!bis[k].Finished)
                        zs.Finished = false;
                }
                outZs.Add(zs);
                if (zs.LeaveBi < 0)
                    return;
                i = zs.LeaveBi + 1;
            }
        }

        private void FillMacdStrength(ChanResult r)
        {
            FillStrength(r.Bis, r);
        }

        private void FillDuanStrength(ChanResult r)
        {
            FillStrength(r.Duans, r);
        }

        /// <summary>
        /// For each node, sums the MACD values on the node's side of zero over its source range,
        /// clamped to the array: positive values for up, negated negative values for down.
        /// MacdPower divides that area by the number of bars in the range. Example: an up node over
        /// MACD 0.2, -0.1, 0.3 gets area 0.5 and power about 0.167.
        /// </summary>
        private void FillStrength(List<Bi> list, ChanResult r)
        {
            foreach (Bi bi in list)
            {
                int from = Math.Max(0, Math.Min(bi.SrcStart, r.Macd.Length - 1));
                int to = Math.Max(0, Math.Min(bi.SrcEnd, r.Macd.Length - 1));
                // A reversed range is swapped, so a node whose SrcEnd precedes its SrcStart is
                // still measured.
                if (to < from)
                {
                    int tmp = from;
                    from = to;
                    to = tmp;
                }
                double area = 0d;
                for (int i = from; i <= to; i++)
                {
                    double v = r.Macd[i];
                    if (bi.Dir > 0 && v > 0d)
                        area += v;
                    if (bi.Dir < 0 && v < 0d)
                        area += -v;
                }
                bi.MacdArea = area;
                int len = to - from + 1;
                bi.MacdPower = len > 0 ? area / len : 0d;
            }
        }

        /// <summary>
        /// Needs at least three Bi. In strict mode StrictSegments.Partition decides every Duan.
        /// Otherwise each Duan runs from a start accepted by StrictSegments.Starts to the end found
        /// by Find, and the next Duan begins right after it. When no end is found, an open Duan
        /// runs to the extreme Bi if it spans at least three Bi and passes ValidRange. Building
        /// stops at the first unfinished Duan.
        /// </summary>
        private void BuildDuan(ChanResult r)
        {
            List<Bi> bis = r.Bis;
            if (bis.Count < 3)
                return;

            if (Cfg.StrictBiExtremes)
            {
                foreach (StrictSegments.Span span in StrictSegments.Partition(bis))
                    AddDuan(r, bis, span.Start, span.At, bis[span.Start].Dir, span.Finished);
                return;
            }

            int start = 0;
            while (start + 2 < bis.Count)
            {
                // Before the first Duan, indices that do not start one are skipped one at a time.
                // Once a Duan exists, such a gap ends the build, so the Duans stay contiguous.
                if (!StrictSegments.Starts(bis, start))
                {
                    if (r.Duans.Count > 0)
                        return;
                    start++;
                    continue;
                }

                StrictSegments.End end = StrictSegments.Find(bis, start);
                if (end == null)
                {
                    int extreme = StrictSegments.Extreme(bis, start, bis.Count - 1, bis[start].Dir);
                    // Example: start 4 and extreme 6 cover three Bi, the minimum for an open Duan.
                    bool valid = extreme - start + 1 >= 3 && StrictSegments.ValidRange(bis, start, extreme, bis[start].Dir);
                    if (valid)
                    {
                        AddDuan(r, bis, start, extreme, bis[start].Dir, false);
                        return;
                    }
                    if (r.Duans.Count != 0)
                        break;
                    start++;
                    continue;
                }

                bool finished = true;
                // The finished check covers Bi up to end.Evidence, not just up to end.At.
                for (int i = start; i <= end.Evidence; i++)
                {
                    if (!bis[i].Finished)
                    {
                        finished = false;
                        break;
                    }
                }
                AddDuan(r, bis, start, end.At, bis[start].Dir, finished);
                if (!finished)
                    return;
                start = end.At + 1;
            }
        }

        /// <summary>
        /// Builds a Duan as a Bi spanning Bi start through endBi, copying its anchors from those
        /// two Bi. It is finished only when the caller says so and it does not end on the last Bi,
        /// so a Duan ending on the final Bi always gets a live extreme.
        /// </summary>
        private void AddDuan(ChanResult r, List<Bi> bis, int start, int endBi, int dir, bool finished)
        {
            Bi first = bis[start];
            Bi last = bis[endBi];
            Bi duan = new Bi();
            duan.Index = r.Duans.Count;
            duan.BiFrom = start;
            duan.BiTo = endBi;
            duan.BiSpan = endBi - start + 1;
            duan.StartFx = first.StartFx;
            duan.EndFx = last.EndFx;
            duan.StartM = first.StartM;
            duan.EndM = last.EndM;
            duan.SrcStart = first.SrcStart;
            duan.SrcEnd = last.SrcEnd;
            duan.StartTime = first.StartTime;
            duan.EndTime = last.EndTime;
            duan.StartPrice = first.StartPrice;
            duan.EndPrice = last.EndPrice;
            duan.Dir = dir;
            duan.Finished = finished && endBi < bis.Count - 1;
            if (!duan.Finished)
                FillLiveExtreme(duan, r.Bars);
            r.Duans.Add(duan);
        }

        /// <summary>
        /// Scans raw bars from the node's SrcStart, clamped into range, through the last bar. It
        /// keeps the highest High for an up node or the lowest Low otherwise, starting from
        /// EndPrice, so only a strictly better bar moves the live point. It also records the last
        /// bar's Close and Time. Example: a down node ending at 20 with later Lows 21, 19.5 and
        /// 19.8 gets LivePrice 19.5.
        /// </summary>
        private static void FillLiveExtreme(Bi d, List<Bar> bars)
        {
            if (d == null || bars == null || bars.Count == 0)
                return;

            int from = d.SrcStart;
            if (from < 0)
                from = 0;
            if (from >= bars.Count)
                from = bars.Count - 1;
            double price = d.EndPrice;
            DateTime time = d.EndTime;
            int src = d.SrcEnd;
            for (int i = from; i < bars.Count; i++)
            {
                Bar bar = bars[i];
                if (d.Dir > 0)
                {
                    if (bar.High > price)
                    {
                        price = bar.High;
                        time = bar.Time;
                        src = i;
                    }
                }
                else if (bar.Low < price)
                {
                    price = bar.Low;
                    time = bar.Time;
                    src = i;
                }
            }
            d.LivePrice = price;
            d.LiveTime = time;
            d.LiveSrcIndex = src;
            Bar lastBar = bars[bars.Count - 1];
            d.LastPrice = lastBar.Close;
            d.LastTime = lastBar.Time;
            d.HasLive = true;
        }
    }
}
