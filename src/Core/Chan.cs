/*
 * Runs bars through the Legacy2551 engine, maps the legacy result back into Core types, reworks
 * the bi-level first and second buy/sell points, and derives formula-style Lei points from second
 * and third points. Compute calls Map, which fills the Lei caches from the raw legacy signals and
 * only then lets RepairNumberedSequence edit Signals in place. LeiSig.CalcAll sends Legacy2551
 * results back through Derived. Derived converts the Core result to legacy form again, so it works
 * on the repaired signals. Other results use the cached Lei lists when present, or else Calculate.
 */
using System;
using System.Collections.Generic;

namespace ChanAlert.Core {
    internal static class Legacy2551Bridge {
        /// <summary>
        /// Copies each bar in order so legacy source indexes line up with the Core list that Map
        /// keeps as Bars. A null list gives the engine an empty input and the result an empty Bars
        /// list.
        /// </summary>
        internal static ChanResult Compute(List<Bar> bars, string code, string period, ChanConfig cfg) {
            List<ChanAlert.Legacy2551.Bar> source = new List<ChanAlert.Legacy2551.Bar>();
            if (bars != null) for (int i = 0; i < bars.Count; i++) {
                Bar b = bars[i];
                source.Add(new ChanAlert.Legacy2551.Bar(b.Time,b.Open,b.High,b.Low,b.Close,b.Volume,b.Amount));
            }
            // Only these config fields are passed on, and Buy1MinGapBi is fixed at 2 rather than
            // read from cfg.
            ChanAlert.Legacy2551.ChanResult raw = new ChanAlert.Legacy2551.ChanEngine { Cfg = {
                MinFxGap=cfg.MinFxGap, DivRatio=cfg.DivRatio, MacdFast=cfg.MacdFast, MacdSlow=cfg.MacdSlow, MacdSignal=cfg.MacdSignal,
                Buy1RequireTrend=cfg.Buy1RequireTrend, Buy1MinGapBi=2 } }.Compute(source, code, period);
            return Map(raw, bars);
        }
        /// <summary>
        /// Results not built by this bridge yield an empty list. Otherwise the Core result is
        /// converted back, including any first points RepairNumberedSequence renewed, demoted or
        /// removed, and both buy and sell sides are requested.
        /// </summary>
        internal static List<Signal> Derived(ChanResult result, bool segment, string code, string period) {
            if (result == null || !result.Legacy2551Model) return new List<Signal>();
            return MapSignals(ChanAlert.Legacy2551.LeiSig.Calc(ToLegacy(result), segment, code, period, true, true));
        }
        /// <summary>
        /// The Lei caches are computed from the raw legacy signals before RepairNumberedSequence
        /// runs, so they do not see its changes. DuanSignals are never repaired.
        /// </summary>
        private static ChanResult Map(ChanAlert.Legacy2551.ChanResult source, List<Bar> bars) {
            ChanResult result = new ChanResult{
                Code=source.Code, PeriodName=source.PeriodName, Bars = bars ?? new List<Bar>(),
                Dif=source.Dif, Dea=source.Dea, Macd=source.Macd, Legacy2551Model=true,
                SegmentDisplaySource="2.5.51"
            };
            foreach (ChanAlert.Legacy2551.MBar m in source.MBars) {
                // Both extreme indexes start at SrcStart, so an extreme with no exact match still
                // points at the first source bar.
                MBar b = new MBar{Time=m.Time,High=m.High,Low=m.Low,SrcStart=m.SrcStart,SrcEnd=m.SrcEnd,Dir=m.Dir,
                    HighSrcIndex=m.SrcStart, LowSrcIndex=m.SrcStart};
                // Scans the merged bar's source range, clipped to valid indexes, for exact price
                // matches, and the last match wins. Example: SrcStart 3, SrcEnd 5, highs 10, 12,
                // 12 with MBar.High 12 gives HighSrcIndex 5.
                for (int i = Math.Max(0,b.SrcStart); i <= b.SrcEnd && i < result.Bars.Count; i++) {
                    if (result.Bars[i].High == b.High) b.HighSrcIndex = i;
                    if (result.Bars[i].Low == b.Low) b.LowSrcIndex = i;
                }
                result.MBars.Add(b);
            }
            foreach (ChanAlert.Legacy2551.FenXing x in source.Fxs)
                result.Fxs.Add(new FenXing{Type=(FxType)x.Type,MIndex=x.MIndex,Time=x.Time,Price=x.Price,SrcIndex=x.SrcIndex});
            foreach (ChanAlert.Legacy2551.Bi n in source.Bis) result.Bis.Add(MapNode(n));
            foreach (ChanAlert.Legacy2551.ZhongShu z in source.Zss) result.Zss.Add(MapCenter(z));
            foreach (ChanAlert.Legacy2551.Bi n in source.Duans) result.Duans.Add(MapNode(n));
            foreach (ChanAlert.Legacy2551.ZhongShu z in source.DuanZss) result.DuanZss.Add(MapCenter(z));
            result.Signals = MapSignals(source.Signals);
            result.DuanSignals = MapSignals(source.DuanSignals);
            result.LeiBiSignals = MapSignals(ChanAlert.Legacy2551.LeiSig.Calc(source, false, source.Code, source.PeriodName, true, true));
            result.LeiDuanSignals = MapSignals(ChanAlert.Legacy2551.LeiSig.Calc(source, true, source.Code, source.PeriodName, true, true));
            RepairNumberedSequence(result);
            return result;
        }

        /// <summary>
        /// Renewed first points are added before normalizing, so a renewed Buy1 or Sell1 can then
        /// be demoted or dropped like any other. The final sort breaks time ties by the enum's
        /// numeric value, not by Signal.Priority.
        /// </summary>
        private static void RepairNumberedSequence(ChanResult r) {
            AddRenewedFirsts(r, true);
            AddRenewedFirsts(r, false);
            NormalizeFirsts(r, true);
            NormalizeFirsts(r, false);
            r.Signals.Sort((a,b)=>{ int c=a.Time.CompareTo(b.Time); return c==0?((int)a.Kind).CompareTo((int)b.Kind):c; });
        }

        /// <summary>
        /// Looks at windows over at most the last eight bis. Each needs a finished pivot in the
        /// signal's direction (down for buys), the bi two back in the same direction, and the next
        /// bi starting exactly at the pivot's end time and price. Example: with 20 bis, i runs 12
        /// to 18. With fewer than 4 bis nothing is checked.
        /// </summary>
        private static void AddRenewedFirsts(ChanResult r, bool buy) {
            SignalKind firstKind = buy ? SignalKind.Buy1 : SignalKind.Sell1;
            int firstStart = Math.Max(2, r.Bis.Count - 8);
            for (int i = firstStart; i + 1 < r.Bis.Count; i++) {
                Bi first = r.Bis[i - 2];
                Bi pivot = r.Bis[i];
                Bi action = r.Bis[i + 1];
                if (pivot.Dir != (buy ? -1 : 1) || first.Dir != pivot.Dir || action.Dir != -pivot.Dir
                    || !pivot.Finished || action.StartTime != pivot.EndTime
                    || Math.Abs(action.StartPrice - pivot.EndPrice) > 0.00000001) continue;
                // Takes the latest same-kind signal strictly before the pivot end. Signals added
                // in earlier iterations count too, so renewals can chain.
                Signal prior = null;
                foreach (Signal s in r.Signals) {
                    if (s.Kind != firstKind || s.Time >= pivot.EndTime) continue;
                    if (prior == null || s.Time > prior.Time) prior = s;
                }
                int priorIndex = prior == null ? -1 : NodeAt(r.Bis, prior);
                // The prior must end a bi and lie at most six bis before the pivot.
                if (prior == null || priorIndex < 0 || i - priorIndex > 6) continue;
                // For buys the pivot must end strictly below the prior Buy1 price; an equal price
                // does not count as broken.
                bool broke = buy ? pivot.EndPrice < prior.Price : pivot.EndPrice > prior.Price;
                if (!broke) continue;
                bool exists = r.Signals.Exists(s => s.Kind == firstKind && s.Time == pivot.EndTime
                    && Math.Abs(s.Price - pivot.EndPrice) < 0.00000001);
                if (exists) continue;
                // Ratio of the pivot's MACD area to the earlier same-direction bi's, or -1 when
                // that area is not positive. Only ratios strictly between 0 and 1 are stored and
                // added to Detail. Example: areas 3 and 6 give 0.5.
                double ratio = first.MacdArea > 1e-9 ? pivot.MacdArea / first.MacdArea : -1;
                r.Signals.Add(new Signal{
                    Code = r.Code, Period = r.PeriodName, Kind = firstKind,
                    Time = pivot.EndTime, Price = pivot.EndPrice,
                    IsDuan = false,
                    PowerRatio = ratio > 0 && ratio < 1 ? ratio : -1,
                    ReferenceTime = prior.Time, ReferencePrice = prior.Price,
                    Detail = (buy ? "前笔1买失守后的新低反转1买：" : "前笔1卖突破后的新高反转1卖：") + "反向笔已形成" +
                             (ratio > 0 && ratio < 1 ? "，同向MACD面积比 " + ratio.ToString("P1") : "")
                });
            }
        }

        /// <summary>
        /// Walks one side's first points in time order, keeping one as active. A first becomes
        /// active when there is none yet, when either signal ends no bi, when it lies more than
        /// eight bis later, or when its price is a strict new extreme (lower for buys).
        /// </summary>
        private static void NormalizeFirsts(ChanResult r, bool buy) {
            SignalKind firstKind = buy ? SignalKind.Buy1 : SignalKind.Sell1;
            SignalKind secondKind = buy ? SignalKind.Buy2 : SignalKind.Sell2;
            // FindAll returns the same Signal objects, so changing Kind below edits entries of
            // r.Signals directly.
            List<Signal> firsts = r.Signals.FindAll(s => s.Kind == firstKind);
            firsts.Sort((a,b)=>a.Time.CompareTo(b.Time));
            Signal active = null;
            int activeNode = -1;
            bool confirmed = false;
            List<Signal> remove = new List<Signal>();
            foreach (Signal first in firsts) {
                int node = NodeAt(r.Bis, first);
                bool renewed = active == null || node < 0 || activeNode < 0 || node - activeNode > 8
                    || (buy ? first.Price < active.Price : first.Price > active.Price);
                if (renewed) {
                    active = first;
                    activeNode = node;
                    // A later second point that does not break the active price counts as existing
                    // confirmation; an equal price still confirms.
                    confirmed = r.Signals.Exists(s => s.Kind == secondKind && s.Time > active.Time
                        && (buy ? s.Price >= active.Price : s.Price <= active.Price));
                    continue;
                }
                // Example: Buy1 at bi 10 price 5.0, with no Buy2 after it. A Buy1 at bi 14 price
                // 5.2 becomes Buy2, a Buy1 at bi 16 price 5.1 is removed, and a Buy1 at bi 20
                // price 4.9 becomes the new active.
                if (!confirmed) {
                    first.Kind = secondKind;
                    first.ReferenceTime = active.Time;
                    first.ReferencePrice = active.Price;
                    first.Detail = (buy ? "2买：1买后的回踩未破前低 " : "2卖：1卖后的反抽未破前高 ") + active.Price.ToString("F3");
                    confirmed = true;
                } else remove.Add(first);
            }
            foreach (Signal s in remove) r.Signals.Remove(s);
        }

        /// <summary>
        /// Matches on exact end time only and returns the earliest bi ending at the signal time, or
        /// -1.
        /// </summary>
        private static int NodeAt(List<Bi> nodes, Signal signal) {
            for (int i = 0; i < nodes.Count; i++)
                if (nodes[i].EndTime == signal.Time) return i;
            return -1;
        }
        private static Bi MapNode(ChanAlert.Legacy2551.Bi b) {
            return new Bi{Index=b.Index,StartFx=b.StartFx,EndFx=b.EndFx,StartM=b.StartM,EndM=b.EndM,SrcStart=b.SrcStart,SrcEnd=b.SrcEnd,
                StartTime=b.StartTime,EndTime=b.EndTime,StartPrice=b.StartPrice,EndPrice=b.EndPrice,Dir=b.Dir,Finished=b.Finished,
                MacdArea=b.MacdArea,MacdPower=b.MacdPower,BiSpan=b.BiSpan,BiFrom=b.BiFrom,BiTo=b.BiTo,
                LivePrice=b.LivePrice,LiveTime=b.LiveTime,LiveSrcIndex=b.LiveSrcIndex,LastPrice=b.LastPrice,LastTime=b.LastTime,HasLive=b.HasLive};
        }
        private static ZhongShu MapCenter(ChanAlert.Legacy2551.ZhongShu z) {
            return new ZhongShu{Index=z.Index,StartBi=z.StartBi,EndBi=z.EndBi,StartTime=z.StartTime,EndTime=z.EndTime,
                ZG=z.ZG,ZD=z.ZD,GG=z.GG,DD=z.DD,Finished=z.Finished};
        }
        /// <summary>
        /// Kind converts by number. Reference, anchor, confirmation and provisional fields are not
        /// copied and keep their defaults.
        /// </summary>
        private static List<Signal> MapSignals(IEnumerable<ChanAlert.Legacy2551.Signal> values) {
            List<Signal> r = new List<Signal>();
            foreach (ChanAlert.Legacy2551.Signal s in values) r.Add(new Signal{Code=s.Code,Name=s.Name,Period=s.Period,Kind=(SignalKind)s.Kind,
                Time=s.Time,Price=s.Price,Detail=s.Detail,Alerted=s.Alerted,ZsIndex=s.ZsIndex,
                PowerRatio=s.PowerRatio,IsDuan=s.IsDuan});
            return r;
        }
        /// <summary>
        /// MBar extreme indexes and ZhongShu.LeaveBi are not carried over. Signals numbered above
        /// LeiSell2, including LeiBuy3 and LeiSell3, are left out.
        /// </summary>
        private static ChanAlert.Legacy2551.ChanResult ToLegacy(ChanResult source) {
            ChanAlert.Legacy2551.ChanResult result = new ChanAlert.Legacy2551.ChanResult{Code=source.Code,PeriodName=source.PeriodName,Dif=source.Dif,Dea=source.Dea,Macd=source.Macd};
            foreach (Bar b in source.Bars) result.Bars.Add(new ChanAlert.Legacy2551.Bar(b.Time,b.Open,b.High,b.Low,b.Close,b.Volume,b.Amount));
            foreach (MBar b in source.MBars) result.MBars.Add(new ChanAlert.Legacy2551.MBar{Time=b.Time,High=b.High,Low=b.Low,SrcStart=b.SrcStart,SrcEnd=b.SrcEnd,Dir=b.Dir});
            foreach (FenXing f in source.Fxs) result.Fxs.Add(new ChanAlert.Legacy2551.FenXing{Type=(ChanAlert.Legacy2551.FxType)f.Type,MIndex=f.MIndex,Time=f.Time,Price=f.Price,SrcIndex=f.SrcIndex});
            foreach (Bi b in source.Bis) result.Bis.Add(ToLegacy(b));
            foreach (ZhongShu z in source.Zss) result.Zss.Add(ToLegacy(z));
            foreach (Bi b in source.Duans) result.Duans.Add(ToLegacy(b));
            foreach (ZhongShu z in source.DuanZss) result.DuanZss.Add(ToLegacy(z));
            foreach (Signal s in source.Signals) if ((int)s.Kind<=(int)SignalKind.LeiSell2) result.Signals.Add(ToLegacy(s));
            foreach (Signal s in source.DuanSignals) if ((int)s.Kind<=(int)SignalKind.LeiSell2) result.DuanSignals.Add(ToLegacy(s));
            return result;
        }
        private static ChanAlert.Legacy2551.Bi ToLegacy(Bi b) { return new ChanAlert.Legacy2551.Bi{Index=b.Index,StartFx=b.StartFx,EndFx=b.EndFx,StartM=b.StartM,EndM=b.EndM,SrcStart=b.SrcStart,SrcEnd=b.SrcEnd,StartTime=b.StartTime,EndTime=b.EndTime,StartPrice=b.StartPrice,EndPrice=b.EndPrice,Dir=b.Dir,Finished=b.Finished,MacdArea=b.MacdArea,MacdPower=b.MacdPower,BiSpan=b.BiSpan,BiFrom=b.BiFrom,BiTo=b.BiTo,LivePrice=b.LivePrice,LiveTime=b.LiveTime,LiveSrcIndex=b.LiveSrcIndex,LastPrice=b.LastPrice,LastTime=b.LastTime,HasLive=b.HasLive}; }
        private static ChanAlert.Legacy2551.ZhongShu ToLegacy(ZhongShu z) { return new ChanAlert.Legacy2551.ZhongShu{Index=z.Index,StartBi=z.StartBi,EndBi=z.EndBi,StartTime=z.StartTime,EndTime=z.EndTime,ZG=z.ZG,ZD=z.ZD,GG=z.GG,DD=z.DD,Finished=z.Finished}; }
        private static ChanAlert.Legacy2551.Signal ToLegacy(Signal s) { return new ChanAlert.Legacy2551.Signal{Code=s.Code,Name=s.Name,Period=s.Period,Kind=(ChanAlert.Legacy2551.SignalKind)s.Kind,Time=s.Time,Price=s.Price,Detail=s.Detail,Alerted=s.Alerted,ZsIndex=s.ZsIndex,PowerRatio=s.PowerRatio,IsDuan=s.IsDuan}; }
    }

    public static class LeiSig {
        /// <summary>
        /// Without a result there are no bars for closing prices and no centers, so third points
        /// never stop on a new center.
        /// </summary>
        public static List<Signal> Calc(List<Bi> nodes, List<Signal> baseSig,
                                        string code, string period,
                                        bool wantBuy, bool wantSell) {
            return Filter(Calculate(nodes,baseSig,null,false,code,period),wantBuy,wantSell,false);
        }
        public static List<Signal> Calc(ChanResult result, bool isDuan, string code, string period,
                                        bool wantBuy, bool wantSell) {
            return Filter(CalcAll(result,isDuan,code,period),wantBuy,wantSell,false);
        }
        /// <summary>
        /// Returns every Lei kind, unconfirmed ones included. Cached lists are copied into a new
        /// list, so callers may change the list, but the Signal objects stay shared with the cache.
        /// </summary>
        public static List<Signal> CalcAll(ChanResult result, bool isDuan, string code, string period) {
            if (result == null) return new List<Signal>();
            if (result.Legacy2551Model)
                return Legacy2551Bridge.Derived(result, isDuan, code, period);
            List<Signal> cached = isDuan ? result.LeiDuanSignals : result.LeiBiSignals;
            if (cached != null) return new List<Signal>(cached);
            return Calculate(ChanSignalRules.SignalNodes(result, isDuan), result.ChartSignals(isDuan), result, isDuan, code, period);
        }
        /// <summary>
        /// Keeps the requested sides and drops signals needing structure confirmation. Unless
        /// thirds is set it keeps only LeiBuy2 and LeiSell2, and both Calc overloads pass false.
        /// </summary>
        private static List<Signal> Filter(List<Signal> all, bool buy, bool sell, bool thirds) {
            return all.FindAll(s => (buy && Signal.IsBuy(s.Kind) || sell && Signal.IsSell(s.Kind)) && !s.RequiresStructureConfirmation
                                && (thirds || s.Kind == SignalKind.LeiBuy2 || s.Kind == SignalKind.LeiSell2));
        }

        /// <summary>
        /// For each second or third base signal that ends a node, walks forward every second node
        /// and may emit a Lei point at each node end. The walk stops at the first broken condition.
        /// </summary>
        private static List<Signal> Calculate(List<Bi> nodes, List<Signal> baseSig,
                                              ChanResult result, bool segment,
                                              string code, string period) {
            List<Signal> o = new List<Signal>();
            if (nodes == null || nodes.Count < 3 || baseSig == null) return o;
            double[] high = new double[nodes.Count], low = new double[nodes.Count];
            for (int i = 0; i < nodes.Count; i++) ChanSignalRules.Extreme(nodes[i], result, out high[i], out low[i]);
            HashSet<string> emitted = new HashSet<string>();
            foreach (Signal source in baseSig) {
                bool third = source.Kind == SignalKind.Buy3 || source.Kind == SignalKind.Sell3;
                if (!third && source.Kind != SignalKind.Buy2 && source.Kind != SignalKind.Sell2) continue;
                bool buy = Signal.IsBuy(source.Kind);
                int start = ChanSignalRules.NodeAt(nodes, source);
                if (start < 0) continue;
                // The anchor is the source's reference price when positive, else its own price;
                // later pullbacks may not cross it.
                double anchor = source.ReferencePrice > 0 ? source.ReferencePrice : source.Price;
                // overlapHigh tracks the highest low and overlapLow the lowest high, both starting
                // from the start node. Example: start 10 to 12, then a node of 10.5 to 11.8
                // narrows the range; a later node with low 12.1 empties it and ends the walk.
                double overlapHigh = low[start], overlapLow = high[start];
                double bestUnbroken = buy ? low[start] : high[start];
                for (int i = start + 2; i < nodes.Count; i += 2) {
                    if (nodes[i].Dir != (buy ? -1 : 1)) break;
                    if (third && NewCenterFormed(result,segment,nodes,source,i)) break;
                    // A newer first or second point between the source and this node end ends the
                    // walk, as does a newer third point when the source is a third. Unconfirmed
                    // ones count only when the source itself is unconfirmed.
                    if (baseSig.Exists(other => (!other.RequiresStructureConfirmation || source.RequiresStructureConfirmation)
                        && other.Time > source.Time && other.Time <= nodes[i].EndTime
                        && (other.Kind == SignalKind.Buy1 || other.Kind == SignalKind.Sell1
                            || other.Kind == SignalKind.Buy2 || other.Kind == SignalKind.Sell2
                            || third && (other.Kind == SignalKind.Buy3 || other.Kind == SignalKind.Sell3)))) break;
                    // For buys, this node and the one before it must stay at or above the anchor.
                    // Third sources also need this node's low strictly above it.
                    if (buy ? Math.Min(low[i - 1],low[i]) < anchor : Math.Max(high[i - 1],high[i]) > anchor) break;
                    if (third && (buy ? low[i] <= anchor : high[i] >= anchor)) break;
                    overlapHigh = Math.Max(overlapHigh,low[i]);
                    overlapLow = Math.Min(overlapLow,high[i]);
                    if (overlapHigh > overlapLow) break;
                    double close = nodes[i].EndPrice;
                    // With a result, the bar at the node's end time supplies the close; otherwise
                    // the node end price is used.
                    if (result!=null) { Bar cl=result.Bars.Find(b=>b.Time==nodes[i].EndTime); if (cl!=null) close=cl.Close; }
                    // Example: previous pullback low 10, node low 9.9, close 10.05 still protects.
                    // bestUnbroken then moves to 9.9 whether or not the node protected, and a
                    // failing node only skips emission, not the walk.
                    bool protect = buy ? (low[i] >= bestUnbroken || close >= bestUnbroken)
                                       : (high[i] <= bestUnbroken || close <= bestUnbroken);
                    bestUnbroken = buy ? low[i] : high[i];
                    if (!protect || !ChanSignalRules.AtExtreme(nodes[i],high[i],low[i])) continue;
                    SignalKind kind = third ? (buy?SignalKind.LeiBuy3:SignalKind.LeiSell3) : (buy?SignalKind.LeiBuy2:SignalKind.LeiSell2);
                    Signal s = new Signal{Code=code,Period=period,IsDuan=segment,Kind=kind,
                        Time=nodes[i].EndTime,Price=nodes[i].EndPrice,
                        RequiresStructureConfirmation=source.RequiresStructureConfirmation || !nodes[i].Finished,
                        IsProvisional=source.RequiresStructureConfirmation || !nodes[i].Finished,
                        ReferencePrice=anchor,ReferenceTime=source.ReferenceTime,ZsIndex=source.ZsIndex,
                        Detail=Signal.KindName(kind)+"：承接 "+source.Time.ToString("yyyy-MM-dd HH:mm")+" 的"+Signal.KindName(source.Kind)+"；后续回抽区间重叠，"+(buy?"低点或收盘守住前次回调价":"高点或收盘未越过前次反弹价")+"，"+(third?"未回原中枢":"源转折价未破")+"。公式类点。"};
                    // Several sources can reach the same node, so identity-based dedupe keeps one
                    // signal.
                    if (emitted.Add(ChanSignalTimeline.Identity(s))) o.Add(s);
                }
            }
            o.Sort((a,b)=>a.Time.CompareTo(b.Time));
            return o;
        }
        /// <summary>
        /// True when a center with a higher Index than the source's has its first three nodes
        /// finished at or before position at. Example: source ZsIndex 3, center 4 with StartBi 7,
        /// at 9, nodes 7 to 9 finished. Without a result or a source center it is always false.
        /// </summary>
        private static bool NewCenterFormed(ChanResult result, bool segment, List<Bi> nodes,
                                            Signal source, int at) {
            if (result==null || source.ZsIndex<0) return false;
            List<ZhongShu> all=segment?result.DuanZss:result.Zss;
            foreach (ZhongShu z in all) {
                if (z.Index<=source.ZsIndex || z.StartBi<0) continue;
                int exitAt=z.StartBi+2;
                if (exitAt>at || exitAt>=nodes.Count || !nodes[z.StartBi].Finished || !nodes[z.StartBi+1].Finished || !nodes[exitAt].Finished) continue;
                return true;
            }
            return false;
        }
    }
}
