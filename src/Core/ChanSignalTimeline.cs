/*
 * Gives each signal the closed bar at which it first appeared by replaying closed bars one at a
 * time. Attach looks up a shared cache entry keyed by code, period and settings, which holds the
 * replayed bars and the first sighting of each signal identity. It keeps the bar prefix that still
 * matches, drops events seen from the first changed bar on, and recomputes the engine for each new
 * closed bar, freezing signals the first time they are confirmed. Current signals then take their
 * confirmation from matching events or are marked provisional, the lists are sorted, and
 * SignalHistory is rebuilt from the frozen events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ChanAlert.Core
{
    public static class ChanSignalTimeline
    {
        // [EN]: Bounded cross-instance cache, so a backtest/trading engine
        //   that calls Compute() per tick cannot leak one full-chart cache per
        //   instance
        static readonly object Gate=new object();
        /// <summary>
        /// Holds at most 256 entries; Gate guards the dictionary and the serial counter.
        /// </summary>
        static readonly Dictionary<string,Entry> Cache=new Dictionary<string,Entry>();
        sealed class Entry
        {
            public long Used;                          // LRU 时间戳
            public readonly object Sync=new object(); // 每只股票独立序列化
            public List<Bar> Bars = new List<Bar>();
            public Dictionary<string,Stamp> Events = new Dictionary<string,Stamp>();
        }
        /// <summary>
        /// At is the index of the closed bar where the signal was first seen.
        /// </summary>
        sealed class Stamp {public int At; public Signal Signal;}
        static long serial;

        /// <summary>
        /// Detail and the other fields are not part of the identity, so a point whose text changes
        /// is still the same event.
        /// </summary>
        public static string Identity(Signal s)
        {
            return (s.IsDuan ? "D|" : "B|") + (int)s.Kind + "|" + s.Time.Ticks
                + "|" + s.Price.ToString("R", CultureInfo.InvariantCulture);
        }

        static bool Equal(Bar a,Bar b)
        {
            return a.Time==b.Time && a.Open==b.Open && a.High==b.High
                && a.Low==b.Low && a.Close==b.Close && a.Volume==b.Volume
                && a.Amount==b.Amount;
        }
        /// <summary>
        /// Collects the result's signals, observations and Lei signals for both levels.
        /// </summary>
        static List<Signal> All(ChanResult r)
        {
            var list=r.AllSignals(0);
            list.AddRange(r.SignalObservations);
            list.AddRange(LeiSig.CalcAll(r,false,r.Code,r.PeriodName));
            list.AddRange(LeiSig.CalcAll(r,true,r.Code,r.PeriodName));
            return list;
        }

        public static void Attach(ChanResult result,ChanConfig config,int closedCount)
        {
            closedCount=Math.Max(0,Math.Min(closedCount,result.Bars.Count));
            // Every listed config value is in the key, so different settings never share history.
            string key=result.Code+"|"+result.PeriodName+"|"
                +config.MinFxGap+"|"
                +config.DivRatio.ToString("R",CultureInfo.InvariantCulture)+"|"
                +config.Buy1RequireTrend+"|"+config.Buy1MinGapBi+"|"
                +config.MacdFast+"|"+config.MacdSlow+"|"+config.MacdSignal+"|"
                +config.StrictBiExtremes+"|"+config.ChartPostSell3Buy1+"|"
                +config.AlignWickExtremes+"|"+config.UseLegacy2551;
            Entry entry;
            lock(Gate)
            {
                if(!Cache.TryGetValue(key,out entry))
                {
                    // At capacity, the entry with the smallest Used stamp is evicted.
                    if(Cache.Count>=256)
                    {
                        string victim=null;long oldest=long.MaxValue;
                        foreach(var p in Cache)
                            if(p.Value.Used<oldest){victim=p.Key;oldest=p.Value.Used;}
                        if(victim!=null)Cache.Remove(victim);
                    }
                    Cache[key]=entry=new Entry();
                }
                entry.Used=++serial;
            }
            // [EN]: Serialize both the prefix-repair (mutating) and the
            //   historical-series CALCULATION per code. Concurrent Attach() on
            //   one code's entry would otherwise be a read/write race on
            //   Bars/Events
            lock(entry.Sync){
            // Example: 100 cached bars with bar 98 changed gives same=98; events with At>=98 are
            // dropped, the cache is cut to 98 bars, and replay resumes from 98.
            int same=0;
            while(same<closedCount && same<entry.Bars.Count
                && Equal(entry.Bars[same],result.Bars[same]))same++;
            var stale=new List<string>();
            foreach(var p in entry.Events)if(p.Value.At>=same)stale.Add(p.Key);
            foreach(var k in stale)entry.Events.Remove(k);
            if(entry.Bars.Count>same)entry.Bars.RemoveRange(same,entry.Bars.Count-same);
            var engine=new ChanEngine{Cfg=config};
            // Each step recomputes the engine over the whole cached prefix.
            for(int i=same;i<closedCount;i++)
            {
                var b=result.Bars[i];
                entry.Bars.Add(new Bar(b.Time,b.Open,b.High,b.Low,b.Close,
                    b.Volume,b.Amount));
                // Nothing is computed until the cache holds 15 bars.
                if(entry.Bars.Count<15)continue;
                var generation=engine.Compute(entry.Bars,result.Code,result.PeriodName);
                foreach(var s in All(generation))
                {
                    if(s.RequiresStructureConfirmation)continue;
                    // 首见即冻结，避免被后续局部重算替换
                    // [EN]: Freeze at first observation so later recalculation
                    // cannot replace it with a shifted version
                    string id=Identity(s);
                    if(!entry.Events.ContainsKey(id))
                    {
                        var copy=s.Copy();
                        // The freezing bar's time and close become the confirmation time and
                        // price.
                        copy.ConfirmedAt=b.Time;copy.ConfirmationPrice=b.Close;
                        copy.IsProvisional=false;
                        entry.Events[id]=new Stamp{At=i,Signal=copy};
                    }
                }
            }
            result.LeiBiSignals=null;result.LeiDuanSignals=null;
            result.LeiBiSignals=LeiSig.CalcAll(result,false,result.Code,result.PeriodName);
            result.LeiDuanSignals=LeiSig.CalcAll(result,true,result.Code,result.PeriodName);
            foreach(var s in All(result))
            {
                Stamp stamp;
                // Unconfirmed or never-frozen signals get DateTime.MinValue, price 0 and
                // IsProvisional.
                if(!s.RequiresStructureConfirmation && entry.Events.TryGetValue(Identity(s),out stamp))
                {
                    s.ConfirmedAt=stamp.Signal.ConfirmedAt;
                    s.ConfirmationPrice=stamp.Signal.ConfirmationPrice;
                    s.IsProvisional=false;
                }
                else
                {
                    s.ConfirmedAt=DateTime.MinValue;
                    s.ConfirmationPrice=0;s.IsProvisional=true;
                }
            }
            Comparison<Signal> byTime=(a,b)=> {
                int c=a.EventTime.CompareTo(b.EventTime);
                return c==0 ? a.Time.CompareTo(b.Time) : c;
            };
            result.Signals.Sort(byTime);
            result.DuanSignals.Sort(byTime);
            result.LeiBiSignals.Sort(byTime);
            result.LeiDuanSignals.Sort(byTime);
            result.SignalHistory=new List<Signal>();
            foreach(var st in entry.Events.Values)
                result.SignalHistory.Add(st.Signal.Copy());
            // Ties on ConfirmedAt fall back to ordinal identity order, which keeps the history
            // order the same from call to call.
            result.SignalHistory.Sort((a,b)=>{
                int c=a.ConfirmedAt.CompareTo(b.ConfirmedAt);
                return c==0 ? string.CompareOrdinal(Identity(a),Identity(b)) : c;
            });
            }
        }
    }
}
