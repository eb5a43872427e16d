/*
 * Finds chart buy/sell points at two levels, Bi nodes and segment (Duan) nodes, and writes them
 * into the ChanResult. Calculate clears all outputs and judges the Bi level with segments as
 * parent turns. It then groups segments into higher parents and judges the segment level against
 * them. CalculateLevel looks for same-direction divergence, trend Buy1/Sell1 across two
 * non-overlapping pivots, Buy2/Sell2 pullbacks after those points or after parent turns,
 * Buy3/Sell3 after a pivot leave, and an optional post-Sell3 reversal Buy1. Signals on unfinished
 * nodes are moved to SignalObservations instead of the signal lists.
 */
using System;
using System.Collections.Generic;

namespace ChanAlert.Core
{
    internal static class ChanSignalRules
    {
        /// <summary>
        /// Opening text of the Detail of the reversal Buy1 added by PostSell3First, visible to
        /// other code in the assembly.
        /// </summary>
        internal const string PostSell3Prefix =
            "三卖后反转一买（扩展规则）：";

        internal static void Calculate(ChanResult r, ChanConfig cfg)
        {
            // 级联入口：笔级信号由线段作上一级转折得出；线段级信号由原始
            // 线段与线段中枢得出
            // [EN] Cascade entry: bi-level signals use segments as parent
            // turns; segment-level signals come from primary segments and
            // segment pivots
            r.Signals.Clear();
            r.DuanSignals.Clear();
            r.SignalObservations.Clear();
            // The Lei lists are dropped here rather than cleared; ChanSignalTimeline.Attach
            // rebuilds them after this pass.
            r.LeiBiSignals = r.LeiDuanSignals = null;

            // 线段级信号：直接判定原始线段与线段中枢，不再用"上一级对笔"
            // 近似父级线段，因此可以真实统计线段级一买/一卖
            // [EN] Segment-level signals: judge primary segments and segment
            // pivots directly and stop approximating parent segments with
            // "parent to Bi"
            CalculateLevel(r, cfg, false, r.Duans);
            // The second pass is the segment level: its nodes are r.Duans and its parents are runs
            // of those segments, so BiFrom/BiTo index into the Duan list.
            var parents = Parents(r.Duans,cfg.StrictBiExtremes);
            CalculateLevel(r, cfg, true, parents);
        }
        /// <summary>
        /// Groups nodes into finished higher-level spans whose BiFrom/BiTo are indices into nodes;
        /// strict mode keeps every finished StrictSegments partition, otherwise a greedy walk
        /// builds a contiguous chain from the first valid start.
        /// </summary>
        static List<Bi> Parents(List<Bi> nodes,bool strict)
        {
            var parents=new List<Bi>();
            if(strict)
            {
                foreach(var sp in StrictSegments.Partition(nodes))
                    if(sp.Finished)
                    {
                        // Example: Start=3, At=7 gives BiFrom 3, BiTo 7 and BiSpan 5.
                        var first=nodes[sp.Start];
                        var last=nodes[sp.At];
                        parents.Add(new Bi
                        {
                            Dir=first.Dir,StartTime=first.StartTime,
                            EndTime=last.EndTime,StartPrice=first.StartPrice,
                            EndPrice=last.EndPrice,BiFrom=sp.Start,
                            BiTo=sp.At,BiSpan=sp.At-sp.Start+1,Finished=true
                        });
                    }
                return parents;
            }

            int start=0;
            // A span needs at least three nodes from its start.
            while(start+2<nodes.Count)
            {
                if(!StrictSegments.Starts(nodes,start))
                {
                    // Before the first parent, non-starting positions are skipped; once the chain
                    // has begun, a gap ends the walk so parents stay back-to-back.
                    if(parents.Count>0) break;
                    start++;continue;
                }
                var end=StrictSegments.Find(nodes,start);
                if(end==null)
                {
                    // No end yet: the span runs to its current extreme; the walk stops if a chain
                    // exists or that partial range is valid, otherwise it tries the next start.
                    int last=StrictSegments.Extreme(nodes,start,
                        nodes.Count-1,nodes[start].Dir);
                    if(parents.Count != 0
                        || StrictSegments.ValidRange(nodes,start,last,
                                                      nodes[start].Dir)) break;
                    start++;continue;
                }
                // Every node up to the end's evidence index must be finished, so no parent is
                // built on a node that can still move.
                bool complete=true;
                for(int j=start;j<=end.Evidence;j++)
                    if(!nodes[j].Finished) {complete=false;break;}
                if(!complete) break;
                var first=nodes[start];
                var last2=nodes[end.At];
                parents.Add(new Bi
                {
                    Dir=first.Dir,StartTime=first.StartTime,
                    EndTime=last2.EndTime,StartPrice=first.StartPrice,
                    EndPrice=last2.EndPrice,BiFrom=start,
                    BiTo=end.At,BiSpan=end.At-start+1,Finished=true
                });
                // The next span starts right after this one ends.
                start=end.At+1;
            }
            return parents;
        }

        internal static void CalculateLevel(ChanResult r,ChanConfig cfg,
            bool segment,List<Bi> parents)
        {
            // In strict chart mode these may be copies with live ends; hi/lo and all checks below
            // use them.
            var nodes=SignalNodes(r,segment);
            var centers=segment?r.DuanZss:r.Zss;
            var output=segment?r.DuanSignals:r.Signals;
            // With fewer than three nodes nothing is judged and the outputs stay empty.
            if(nodes.Count<3)return;
            double[] hi=new double[nodes.Count],lo=new double[nodes.Count];
            // hi/lo come from the bars the node spans, so they can reach past the node's own
            // High/Low.
            for(int n=0;n<nodes.Count;n++)Extreme(nodes[n],r,out hi[n],out lo[n]);
            var afterTrendB1=new List<int>();

            // Nodes alternate in direction, so i-2 is the previous leg in the same direction as
            // node i.
            for(int i=2;i<nodes.Count;i++)
            {
                var leave=nodes[i];
                var enter=nodes[i-2];
                // A downward leave node (Dir<0) makes the buy side: lower lows, BottomDiv, Buy1.
                bool up=leave.Dir<0;
                if(enter.Dir==leave.Dir)
                {
                    double ratio;
                    // Example: lo[i]=9.5 below lo[i-2]=10 with areas 3 against 5 gives ratio 0.6
                    // and a BottomDiv.
                    if((up ? lo[i]<lo[i-2] : hi[i]>hi[i-2])
                        && Weaker(enter,leave,cfg,out ratio))
                        Add(output,r,segment,up ? SignalKind.BottomDiv : SignalKind.TopDiv,
                            leave,$"同向波段力度减弱；MACD面积比 {ratio:P1}。未单凭此认定趋势一类点。",-1,ratio);
                }

                // The last pivot that started at least two nodes before i; a previous pivot
                // (at>=1) is required for the trend comparison.
                int at=CenterAt(centers,i);
                if(at<1)continue;
                var z=centers[at];
                var prev=centers[at-1];
                // [CFG]：严格模式下只判定到中枢离开笔为止
                // [EN]: in strict mode, Bis after the pivot's leave Bi are not
                // judged against this pivot
                if(cfg.StrictBiExtremes && z.LeaveBi>=0 && i>z.LeaveBi)continue;
                double prevHigh,prevLow,currentHigh,currentLow;
                CenterRange(nodes,prev,z.StartBi-1,out prevHigh,out prevLow);
                CenterRange(nodes,z,i-1,out currentHigh,out currentLow);
                // The current pivot's range must lie wholly below (buy) or above (sell) the
                // previous one; pivots that overlap are skipped.
                if(!(up ? currentHigh<prevLow : currentLow>prevHigh))continue;
                // The entering leg is the node just before the pivot and must match the leave
                // direction.
                int enterAt=z.StartBi-1;
                if(enterAt<0||enterAt>=i||nodes[enterAt].Dir!=leave.Dir)continue;
                // A buy leave must end below ZD; a sell leave must end above ZG.
                if(up ? leave.EndPrice>=z.ZD : leave.EndPrice<=z.ZG)continue;
                // The leave end must be a new extreme against every node from the entering leg up
                // to i-1.
                bool leaveOutside=true;
                for(int j=enterAt;j<i;j++)
                    if(up ? lo[j]<=leave.EndPrice : hi[j]>=leave.EndPrice)
                    {leaveOutside=false;break;}
                if(!leaveOutside)continue;
                // A node whose end has not reached its bar extreme is rejected.
                if(!AtExtreme(leave,hi[i],lo[i]))continue;
                double area;
                // The leave leg's MACD area must be smaller than the entering leg's.
                if(!Weaker(nodes[enterAt],leave,cfg,out area))continue;
                Add(output,r,segment,up ? SignalKind.Buy1 : SignalKind.Sell1,leave,
                    $"趋势背驰{(up ? "一买" : "一卖")}：相邻中枢#{prev.Index+1}"
                    + $"→#{z.Index+1}"
                    + (up ? "向下" : "向上") + "且外围波动区间不重叠；离开末中枢创新"
                    + (up ? "低" : "高") + "，进出波段MACD面积比 "
                    + area.ToString("P1") + "（辅助力度判断）", z.Index);
                // Indices are kept so the Buy2/Sell2 search runs after the loop.
                afterTrendB1.Add(i);
            }

            foreach(int i in afterTrendB1)
                Second(output,r,segment,nodes,hi,lo,i,"一类点后的首次回抽");

            // 上一级完成转折后，本级在转折点之后的首次回抽按二买/二卖判定
            // [EN]: after a completed parent turn, the first local pullback
            // past the turning point is judged as Buy2/Sell2
            foreach(var parent in parents)
            {
                // Skips unfinished or short parents, indices without two nodes after BiTo, and
                // parents whose direction or end time disagree with the node at BiTo.
                int at=parent.BiTo;
                if(!parent.Finished || parent.BiSpan<3
                    || parent.BiFrom<0 || parent.BiFrom>at
                    || at<0 || at+2>=nodes.Count
                    || parent.Dir!=nodes[at].Dir
                    || parent.EndTime!=nodes[at].EndTime
                    || !StrictSegments.ValidRange(nodes,parent.BiFrom,at,
                                                   parent.Dir))continue;
                Second(output,r,segment,nodes,hi,lo,at,
                    "上一级转折后的首次回抽（本级可无一类点）");
            }

            // 三买三卖（中枢离开与随后首次回抽都已完成）
            // [EN]: 3rd buy/sell (both center leave and first pullback are done)
            foreach(var z in centers)
            {
                // Index of the node that left the pivot.
                int leave=Leave(nodes,z);
                // 至少需要 离开笔 + 首次回抽 两根笔
                // [EN]: needs the leave bi and the pullback bi after it
                if(leave<z.StartBi+2 || leave+1>=nodes.Count)continue;
                var leftLeave=nodes[leave];
                var pullback=nodes[leave+1];
                int pullbackAt=leave+1;
                // 实时尚未定点的高低点不得被实现为三买/三卖
                // [EN]: A realtime extreme that has not ended must not create
                // a completed third-buy/third-sell event
                if(!AtExtreme(pullback,hi[pullbackAt],lo[pullbackAt]))continue;
                // Example: ZG=10, leave ends at 11, pullback low 10.2 gives a Buy3 with
                // ReferencePrice 10.
                if(leftLeave.Dir>0 && leftLeave.EndPrice>z.ZG
                    && pullback.Dir<0 && lo[pullbackAt]>=z.ZG)
                {
                    var s=Add(output,r,segment,SignalKind.Buy3,pullback,
                        $"三买：向上离开中枢#{z.Index+1}后首次回抽，低点{lo[pullbackAt]:F3}"
                        +$" ≥ 上沿{z.ZG:F3}",z.Index);
                    s.ReferencePrice=z.ZG;s.ReferenceTime=z.StartTime;
                }
                // 三卖必须由中枢下方离开，并以反向首次回抽作确认
                // [EN]: a third sell must leave below the pivot and be confirmed
                // by a reverse bi that fails to re-enter it
                if(leftLeave.Dir<0 && leftLeave.EndPrice<z.ZD
                    && pullback.Dir>0 && hi[pullbackAt]<=z.ZD)
                {
                    var s=Add(output,r,segment,SignalKind.Sell3,pullback,
                        $"三卖：向下离开中枢#{z.Index+1}后首次反抽，高点{hi[pullbackAt]:F3}"
                        +$" ≤ 下沿{z.ZD:F3}",z.Index);
                    s.ReferencePrice=z.ZD;s.ReferenceTime=z.StartTime;
                }
            }

            // The reversal rule runs only on the Bi level in strict mode with its config flag set.
            if(!segment&&cfg.StrictBiExtremes&&cfg.ChartPostSell3Buy1)
                PostSell3First(r,cfg,nodes,hi,lo,output);

            // 背驰点若与同时间的一买/一卖重合则删除
            // [EN]: drop a divergence signal when a Buy1/Sell1 exists at the same time
            output.RemoveAll(s =>
                (s.Kind==SignalKind.BottomDiv || s.Kind==SignalKind.TopDiv)
                && output.Exists(f=>f.Time==s.Time
                    && f.Kind==(s.Kind==SignalKind.BottomDiv ? SignalKind.Buy1 : SignalKind.Sell1)));
            // Signals on unfinished nodes go to SignalObservations; both level passes add to it
            // because it is cleared only in Calculate.
            foreach(var signal in output)
                if(signal.RequiresStructureConfirmation)r.SignalObservations.Add(signal);
            output.RemoveAll(s=>s.RequiresStructureConfirmation);
            output.Sort((a,b)=>a.Time.CompareTo(b.Time));
        }

        /// <summary>
        /// Returns false with ratio -1 when either area is at most 1e-9; example: enter 4, leave 3
        /// gives 0.75 and true, while leave 4 gives 1 and false.
        /// </summary>
        static bool Weaker(Bi enter,Bi leave,ChanConfig cfg,out double ratio)
        {
            ratio=-1;
            if(enter.MacdArea <= 1e-9 || leave.MacdArea <= 1e-9)return false;
            ratio=leave.MacdArea/enter.MacdArea;
            // [EN]: Strict area comparison: the leave leg's MACD area must
            // be smaller than the enter leg's
            return ratio>0 && ratio<1;
        }

        /// <summary>
        /// Turns a Sell3 followed by a weaker new low and a completed up node into a Buy1, then
        /// looks for its Buy2.
        /// </summary>
        static void PostSell3First(ChanResult r,ChanConfig cfg,List<Bi> nodes,
            double[] hi,double[] lo,List<Signal> output)
        {
            // 扩展规则只在严格笔终结图且开关开启时运行。只有反向严格笔
            // 实际走出后，该事件才成为反转后第一买
            // [EN]: This extension runs only in strict final-Bi charts with its
            // switch enabled. The derived Buy is added only after the opposite
            // strict Bi exists
            foreach(var sell in new List<Signal>(output))
            {
                if(sell.Kind!=SignalKind.Sell3||sell.RequiresStructureConfirmation)continue;
                // The Sell3 node is the upward pullback; the next node is the trough. If the Sell3
                // is not found, low is 0 and the next check skips it.
                int low=NodeAt(nodes,sell)+1;
                if(low<2||low+1>=nodes.Count)continue;
                var prior=nodes[low-2];
                var trough=nodes[low];
                var reversal=nodes[low+1];
                // Needs down legs at low-2 and low, a finished trough making a lower low at its
                // bar extreme with weaker area, and an up node starting exactly at the trough's
                // end.
                if(prior.Dir!=-1||trough.Dir!=-1||reversal.Dir!=1
                    || !trough.Finished||reversal.StartTime!=trough.EndTime
                    || reversal.StartPrice!=trough.EndPrice
                    || lo[low]>=lo[low-2]
                    || !AtExtreme(trough,hi[low],lo[low])
                    || !Weaker(prior,trough,cfg,out double area)) continue;
                // Skips the rule if a Buy1 already sits at the trough's time and price.
                if(output.Exists(s=>s.Kind==SignalKind.Buy1
                    && s.Time==trough.EndTime
                    && Math.Abs(s.Price-trough.EndPrice)<1e-8)) continue;
                var buy=Add(output,r,false,SignalKind.Buy1,trough,
                    PostSell3Prefix+sell.Time.ToString("yyyy-MM-dd HH:mm")
                    +"笔三卖后首次下跌创新低，同向MACD面积比 "+area.ToString("P1")
                    +"，随后反向严格笔成立。这是反转条件，"
                    +"不等同于两个同向中枢的趋势一买；确认时间见首次识别时间。",-1);
                buy.ReferenceTime=sell.Time;
                buy.ReferencePrice=sell.Price;
                // 反转一买之后的首次回抽按二买判定
                // [EN]: The first pullback after the reversal Buy1 is judged
                // as Buy2
                Second(output,r,false,nodes,hi,lo,low,
                    "三卖后反转一买后的首次回抽");
            }
        }

        /// <summary>
        /// Outside strict chart mode the stored list itself is returned; in strict mode a new list
        /// is built with live nodes replaced by copies.
        /// </summary>
        internal static List<Bi> SignalNodes(ChanResult r,bool segment)
        {
            var fixedNodes=segment ? r.Duans : r.Bis;
            if(!r.StrictChartModel)return fixedNodes;
            // 实时主图中的临时笔应以当前最高/最低源 K 进入离开、二买和
            // 三买判定；其实时计数可以仍是较小值，但结束源端必须是最高/最低
            // 点，而不能停在更早的几何终止位置
            // [EN]: A displayed realtime Bi should be judged with its current
            // high/low source bar as the leave node for first buy, second buy
            // and third buy. Its count can still be smaller, but the terminal
            // source must be the high/low extreme, not the older swing end
            var all=new List<Bi>(fixedNodes.Count);
            foreach(var source in fixedNodes)
            {
                var b=source;
                // Only unfinished live nodes whose shown end differs from the stored end are
                // rewritten.
                if(!b.Finished && b.HasLive && b.LiveSrcIndex>=0
                    && (b.ShowEndTime!=b.EndTime || b.ShowEndPrice!=b.EndPrice))
                {
                    b=b.Copy();
                    b.EndPrice=b.ShowEndPrice;
                    b.EndTime=b.ShowEndTime;
                    b.SrcEnd=b.LiveSrcIndex;
                    // 临时结束源端会变化，进出波段力度必须随同结束条一起
                    // 使用，不能沿用只覆盖到较早原始拐点的静态面积
                    // [EN]: The temporary terminal source changes, so the
                    // leg's MACD area must follow the same terminal bar rather
                    // than retain the static area stopped at an earlier swing
                    double area=0;
                    // Sums |MACD| over bars SrcStart..SrcEnd whose sign matches Dir; example:
                    // Dir=-1 and values -0.2, 0.1, -0.3 give 0.5.
                    for(int k=Math.Max(0,b.SrcStart);k<=b.SrcEnd
                        && k<r.Macd.Length;k++)
                        if(b.Dir*r.Macd[k]>0)area+=Math.Abs(r.Macd[k]);
                    b.MacdArea=area;
                }
                all.Add(b);
            }
            return all;
        }

        /// <summary>
        /// Uses nodes StartBi, StartBi+2, … up to min(EndBi, before); with no node in range, high
        /// stays double.MinValue and low double.MaxValue.
        /// </summary>
        static void CenterRange(List<Bi> nodes,ZhongShu z,int before,out double high,out double low)
        {
            high=double.MinValue;low=double.MaxValue;
            for(int j=z.StartBi;j<=Math.Min(z.EndBi,before);j+=2)
            { high=Math.Max(high,nodes[j].High); low=Math.Min(low,nodes[j].Low); }
        }
        /// <summary>
        /// Relies on pivots ordered by StartBi; example: StartBi 0, 5, 9 with at=8 returns 1, since
        /// 5+2&lt;=8 and 9+2&gt;8.
        /// </summary>
        static int CenterAt(List<ZhongShu> centers,int at)
        {
            int index=-1;
            for(int i=0;i<centers.Count;i++)
            {
                if(centers[i].StartBi+2>at)break;
                index=i;
            }
            return index;
        }
        /// <summary>
        /// Returns the first node whose end time equals the signal time and whose end price is
        /// within 1e-8, or -1.
        /// </summary>
        internal static int NodeAt(List<Bi> nodes,Signal signal)
        {
            for(int i=0;i<nodes.Count;i++)
            {
                var n=nodes[i];
                if(n.EndTime==signal.Time
                    && Math.Abs(n.EndPrice-signal.Price)<1e-8)return i;
            }
            return -1;
        }

        /// <summary>
        /// The pullback is node at+2 in the same direction as node at, with an opposite node
        /// between. Example for a buy: lo[at]=10 and pullback low 10.4 with the middle node not
        /// below 10 give a Buy2 referencing 10.
        /// </summary>
        static void Second(List<Signal> output,ChanResult r,bool segment,List<Bi> nodes,
            double[] hi,double[] lo,int at,string reason)
        {
            int i=at+2;
            if(i>=nodes.Count)return;
            var b=nodes[at];
            var c=nodes[i];
            bool down=b.Dir<0;
            if(c.Dir!=b.Dir || nodes[at+1].Dir!=-b.Dir
                || !AtExtreme(c,hi[i],lo[i]))return;
            if(down ? lo[i]<lo[at]||lo[at+1]<lo[at] : hi[i]>hi[at]||hi[at+1]>hi[at])return;
            var s=Add(output,r,segment,down ? SignalKind.Buy2 : SignalKind.Sell2,c,
                (down?"二买：":"二卖：")+reason+"；"
                +b.EndTime.ToString("yyyy-MM-dd HH:mm")+(down?"前低":"前高")+(down?lo[at]:hi[at]).ToString("F3")+"未破");
            s.ReferencePrice=down?lo[at]:hi[at];
            s.ReferenceTime=b.EndTime;
        }

        /// <summary>
        /// Uses the stored LeaveBi when set; otherwise EndBi+1, or EndBi itself when that node
        /// crossed out and the next node stays wholly above ZG or below ZD.
        /// </summary>
        static int Leave(List<Bi> nodes,ZhongShu z)
        {
            if(z.LeaveBi >= 0)return z.LeaveBi;
            int fallback=z.EndBi+1;
            // Out-of-range indices return EndBi+1; the caller's bounds check then skips the pivot.
            if(z.EndBi<0||z.EndBi+1>=nodes.Count)return fallback;
            var e=nodes[z.EndBi];var n=nodes[z.EndBi+1];
            // 当前笔末端越过中枢边界，下一笔尚未反向重回中枢区间
            // [EN]: The ending Bi crossed the boundary and the next Bi has not
            // reversed back across the pivot range
            bool crossed=e.Dir>0 ? e.EndPrice>z.ZG : e.EndPrice<z.ZD;
            if(crossed && (n.Low>=z.ZG||n.High<=z.ZD))fallback=z.EndBi;
            return fallback;
        }

        /// <summary>
        /// Deduplicates on kind, time and price and returns the existing signal, so callers that
        /// set reference fields overwrite them on it.
        /// </summary>
        static Signal Add(List<Signal> output,ChanResult r,bool segment,SignalKind kind,
            Bi pivot,string detail,int center=-1,double ratio=-1)
        {
            foreach(var s in output)
                if(s.Kind==kind&&s.Time==pivot.EndTime&&s.Price==pivot.EndPrice)
                    return s;
            var signal=new Signal {Code=r.Code,Period=r.PeriodName,IsDuan=segment,
                Kind=kind,Time=pivot.EndTime,Price=pivot.EndPrice,Detail=detail,
                ZsIndex=center,PowerRatio=ratio,
                RequiresStructureConfirmation=!pivot.Finished,
                IsProvisional=!pivot.Finished};
            output.Add(signal);return signal;
        }
        internal static bool AtExtreme(Bi node,double hi,double lo)
        {
            // An up node must end at its high, a down node at its low, within 1e-8.
            return Math.Abs(node.EndPrice-(node.Dir>0?hi:lo))<1e-8;
        }
        internal static void Extreme(Bi node,ChanResult r,out double hi,out double lo)
        {
            hi=node.High;lo=node.Low;
            if(r==null || r.Bars.Count==0)return;
            // Bars must be sorted by time; ~first turns a miss into the index of the first bar
            // after StartTime.
            int first=r.Bars.BinarySearch(new Bar{Time=node.StartTime},BarTimeComparer.Instance);
            if(first<0)first=~first;
            for(int i=first;i<r.Bars.Count && r.Bars[i].Time<=node.EndTime;i++)
            {
                hi=Math.Max(hi,r.Bars[i].High);lo=Math.Min(lo,r.Bars[i].Low);
            }
        }
        /// <summary>
        /// Orders bars by Time only, for the binary search in Extreme.
        /// </summary>
        sealed class BarTimeComparer : IComparer<Bar>
        {
            internal static readonly BarTimeComparer Instance=new BarTimeComparer();
            public int Compare(Bar a,Bar b){return a.Time.CompareTo(b.Time);}
        }
    }
}
