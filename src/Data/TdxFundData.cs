/*
 * Reads per-stock fund-flow data through Tdx7709 and keeps it in process-wide caches keyed by
 * code. Daily serves the daily money-flow snapshot with a short refresh during trading and a
 * longer one outside it. Fetch runs up to three threads over Daily to build FundFlow.Flow values
 * for many codes. Trades caches recent tick detail, which FromTrades turns into cumulative
 * per-minute buckets by order size. Ranks refreshes a whole-market money table at most every 90
 * seconds and sorts it into stock or sector inflow and outflow lists. Entry locks are per code,
 * while the shared dictionary and the rank cache each have their own lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    internal static class TdxFundData
    {
        /// <summary>
        /// Guards only the Entries dictionary; each Entry's contents are guarded by that entry's
        /// own locks.
        /// </summary>
        static readonly object Sync=new object();
        /// <summary>
        /// One Entry per code, created on first use and never removed; TrimTradeCache only clears
        /// the trade lists inside them.
        /// </summary>
        static readonly Dictionary<string,Entry> Entries=new Dictionary<string,Entry>();
        /// <summary>
        /// RankAt, RankMoney and RankQuotes are replaced together under RankSync, so a reader gets
        /// the money table and the quote table from the same refresh.
        /// </summary>
        static DateTime RankAt=DateTime.MinValue;
        static Dictionary<string,FundFlow.Flow> RankMoney;
        static Dictionary<string,Tdx7709.Snap> RankQuotes;
        static readonly object RankSync=new object();
        /// <summary>
        /// Daily fields are guarded by Sync and trade fields by TradeSync, so a slow tick download
        /// for a code does not block its daily snapshot.
        /// </summary>
        sealed class Entry
        {
            internal IntradayFundFlow.Snapshot Daily;
            /// <summary>
            /// DailyDue is the expiry set at fetch time; DailyAttempt lets Daily recompute the
            /// window for the current time, so an entry given 300 seconds off-hours still expires 5
            /// seconds after its fetch once the session starts.
            /// </summary>
            internal DateTime DailyDue;
            internal DateTime DailyAttempt;
            internal DateTime TradeDue;
            internal List<Tdx7709.Tick> Trades;
            internal readonly object Sync=new object();
            internal readonly object TradeSync=new object();
            /// <summary>
            /// Error from the last trade fetch; while TradeDue has not passed, a non-empty value
            /// makes Trades return null again without retrying.
            /// </summary>
            internal string TradeError="";
        }
        static Entry Get(string code)
        {
            lock(Sync)
            {
                Entry e;
                if(!Entries.TryGetValue(code,out e)) Entries[code]=e=new Entry();
                return e;
            }
        }
        /// <summary>
        /// Accepts an exchange prefix plus six digits, e.g. sh600000; anything else, including
        /// null, is rejected before any fetch.
        /// </summary>
        internal static bool Supports(string code)
        {
            return code!=null && code.Length==8 &&
                   (code.StartsWith("sh")||code.StartsWith("sz")||code.StartsWith("bj")) &&
                   MarketData.IsAllDigits(code.Substring(2));
        }
        /// <summary>
        /// Weekday clock check only: 09:25–11:30 and 13:00–15:05, both ends inclusive, so the
        /// auction start and a few minutes after the close count as live.
        /// </summary>
        internal static bool FundingSession(DateTime now)
        {
            if(now.DayOfWeek==DayOfWeek.Saturday || now.DayOfWeek==DayOfWeek.Sunday) return false;
            var t=now.TimeOfDay;
            return (t>=new TimeSpan(9,25,0) && t<=new TimeSpan(11,30,0)) ||
                   (t>=new TimeSpan(13,0,0) && t<=new TimeSpan(15,5,0));
        }
        /// <summary>
        /// Cache lifetime in seconds: 10 after a failure, 5 during the funding session, 300
        /// otherwise.
        /// </summary>
        internal static int DailyCacheSeconds(DateTime now,bool failed)
        {
            if(failed) return 10;
            return FundingSession(now)?5:300;
        }
        internal static IntradayFundFlow.Snapshot Daily(string code)
        {
            if(!Supports(code)) return new IntradayFundFlow.Snapshot{Error="此品种暂不支持"};
            var e=Get(code);
            // Fetching inside e.Sync makes concurrent callers for the same code wait and then take
            // the fresh cache instead of fetching twice.
            lock(e.Sync)
            {
                DateTime now=DateTime.Now;
                // Both limits must hold, so an entry fetched at 09:24 with a 300-second life is
                // refetched at 09:25, when the recomputed 5-second window has already passed.
                if(e.Daily!=null && now<e.DailyDue && now<e.DailyAttempt.AddSeconds(DailyCacheSeconds(now,e.Daily.Error.Length>0))) return e.Daily;
                // Keep the previous daily points only while the new response has no summary yet.
                var snapshot=Tdx7709.MoneyFlow(code);
                // The kept copy carries the new Error, so the cache lifetime below still follows
                // whether this attempt failed.
                if(snapshot.Latest==null && e.Daily!=null && e.Daily.Latest!=null)
                    snapshot=new IntradayFundFlow.Snapshot{Points=e.Daily.Points,FetchedAt=e.Daily.FetchedAt,DailySummary=true,
                        Source=e.Daily.Source,Detail=e.Daily.Detail,Error=snapshot.Error};
                e.Daily=snapshot; e.DailyAttempt=DateTime.Now;
                e.DailyDue=e.DailyAttempt.AddSeconds(DailyCacheSeconds(e.DailyAttempt,snapshot.Error.Length>0));
                return snapshot;
            }
        }
        internal static Dictionary<string,FundFlow.Flow> Fetch(List<string> codes,out string error)
        {
            return Fetch(codes,out error,false);
        }
        /// <summary>
        /// Accepts a day from the last seven days and not in the future; during weekday 09:35–15:05
        /// only today's date passes, so Monday 10:00 rejects Friday data while Saturday accepts it.
        /// </summary>
        internal static bool IsCurrentDate(DateTime day,DateTime now)
        {
            if(day.Date>now.Date || day.Date<now.Date.AddDays(-7)) return false;
            bool session=now.DayOfWeek!=DayOfWeek.Saturday && now.DayOfWeek!=DayOfWeek.Sunday &&
                now.TimeOfDay>=new TimeSpan(9,35,0) && now.TimeOfDay<new TimeSpan(15,5,0);
            return !session || day.Date==now.Date;
        }
        /// <summary>
        /// Deduplicates the codes and drains them from a shared queue with up to three threads,
        /// each calling Daily so per-code caches are reused. In ranking mode workers stop taking
        /// codes after 90 seconds or after 20 failures in a row, since any success resets the
        /// count; codes still queued are left out.
        /// </summary>
        static Dictionary<string,FundFlow.Flow> Fetch(List<string> codes,out string error,bool ranking)
        {
            var results=new Dictionary<string,FundFlow.Flow>();
            error="";
            if(codes==null || codes.Count==0) return results;
            var queue=new Queue<string>(new HashSet<string>(codes)); var gate=new object();
            int total=queue.Count,done=0,failed=0; var budget=Stopwatch.StartNew();
            var workers=new List<Thread>();
            for(int w=Math.Min(3,queue.Count);w>0;w--)
            {
                var worker=new Thread(delegate(){
                    while(true){
                        string code;
                        lock(gate){ if(queue.Count==0 || (ranking && (budget.Elapsed.TotalSeconds>=90 || failed>=20))) return; code=queue.Dequeue(); }
                        IntradayFundFlow.Snapshot snapshot;
                        // A throwing fetch counts as a failure instead of ending the worker
                        // thread.
                        try { snapshot=Daily(code); } catch { snapshot=new IntradayFundFlow.Snapshot{Error="资金读取失败"}; }
                        var latest=snapshot.Latest;
                        // A flow is kept only when it has a latest point, no error, and a date
                        // that IsCurrentDate accepts.
                        bool ok=latest!=null && snapshot.Error.Length==0 && IsCurrentDate(latest.At,DateTime.Now);
                        lock(gate){ done++; failed=ok?0:failed+1;
                            // Show failures as well as successful coverage; progress is
                            // only published after a worker has finished one quote.
                            if(ranking) FundFlow.LastRankErr="资金读取 "+done+"/"+total+"，已返回 "+results.Count; }
                        if(ok)
                        {
                            // MainPct is main net over total amount in percent, e.g. 2,000,000 of
                            // 100,000,000 gives 2; a zero amount gives 0.
                            var flow=new FundFlow.Flow{Code=code,MainNet=latest.MainNet,
                                MainPct=latest.TotalAmount>0?latest.MainNet/latest.TotalAmount*100:0,
                                SuperNet=latest.SuperNet,BigNet=latest.BigNet,MidNet=latest.MidNet,
                                SmallNet=latest.SmallNet,Src="通达信直连",DataDate=latest.At.Date,
                                TotalAmount=latest.TotalAmount};
                            lock(gate) results[code]=flow;
                        }
                    }});
                worker.IsBackground=true;
                workers.Add(worker); worker.Start();
            }
            // Join waits for every worker, so results is complete and no longer shared when it is
            // returned.
            foreach(var worker in workers) worker.Join();
            // Outside ranking mode a partial result comes back with an empty error.
            if(results.Count==0) error="通达信资金暂不可用";
            else if(ranking && results.Count<total) error="已返回 "+results.Count+"/"+total+"，按已返回股票统计";
            return results;
        }
        /// <summary>
        /// Builds one row per daily point and, when a bar for that date exists, adds the close and
        /// the change from the previous bar, e.g. 10.00 to 10.50 gives 5; a match on the first bar
        /// leaves ChgPct unset.
        /// </summary>
        internal static List<FundFlow.DayFlow> History(string code)
        {
            var rows=new List<FundFlow.DayFlow>(); var daily=Daily(code);
            // A daily error yields an empty list rather than partial rows.
            if(daily.Error.Length>0) return rows;
            string source;
            var bars=Tdx7709.FundBars(code,8,out source);
            foreach(var p in daily.Points)
            {
                var row=new FundFlow.DayFlow{Day=p.At.Date,MainNet=p.MainNet,
                    MainPct=p.TotalAmount>0?p.MainNet/p.TotalAmount*100:0,
                    SuperNet=p.SuperNet,BigNet=p.BigNet,SmallNet=p.SmallNet,MidNet=p.MidNet};
                if(bars!=null)
                    for(int i=0;i<bars.Count;i++) if(bars[i].Time.Date==row.Day)
                    {
                        row.Close=bars[i].Close;
                        if(i>0 && bars[i-1].Close>0) row.ChgPct=(row.Close/bars[i-1].Close-1)*100;
                        break;
                    }
                rows.Add(row);
            }
            return rows;
        }
        /// <summary>
        /// Returns the cached or freshly fetched tick list for the latest session, or null with a
        /// reason; index codes beginning sh000 or sz399 are refused.
        /// </summary>
        internal static List<Tdx7709.Tick> Trades(string code,out string error)
        {
            error="";
            if(!Supports(code) || code.StartsWith("sh000") || code.StartsWith("sz399")){
                error="此品种暂无成交明细"; return null; }
            var entry=Get(code);
            // Holding TradeSync across the fetch lets concurrent callers for the same code reuse
            // one download.
            lock(entry.TradeSync)
            {
                if(DateTime.Now<entry.TradeDue)
                {
                    error=entry.TradeError;
                    // A cached error returns null even if an older trade list is still held.
                    return error.Length==0?entry.Trades:null;
                }
                string source;
                var bars=Tdx7709.FundBars(code,2,out source);
                // The last of the two bars is taken as the session to fetch; it must have a
                // positive close and volume and must not lie after today.
                var session=bars==null || bars.Count==0?null:bars[bars.Count-1];
                if(session==null || session.Close<=0 || session.Volume<=0 || session.Time.Date>DateTime.Today){
                    entry.TradeDue=DateTime.Now.AddSeconds(10); entry.TradeError=error="成交日期待核实"; return null; }
                if(!IsCurrentDate(session.Time,DateTime.Now)){
                    entry.TradeDue=DateTime.Now.AddSeconds(10); entry.TradeError=error="等待当日成交数据"; return null; }
                // The session's date and close are passed to FundTrades, and its error is cached
                // together with the result.
                var result=Tdx7709.FundTrades(code,session.Time.Date,session.Close,out error);
                entry.TradeError=error;
                // Failures are intentionally short-lived.
                entry.TradeDue=DateTime.Now.AddSeconds(result==null?10:15);
                if(result!=null){ entry.Trades=result; TrimTradeCache(entry); }
                return result;
            }
        }
        /// <summary>
        /// Keeps at most 31 other entries' trade lists plus the one just filled, clearing those
        /// with the earliest TradeDue first, which are the least recently refreshed; with 40
        /// others, 9 are cleared.
        /// </summary>
        static void TrimTradeCache(Entry keep)
        {
            var others=new List<Entry>();
            // Candidates are gathered under Sync and then processed outside it.
            lock(Sync) foreach(var e in Entries.Values) if(e.Trades!=null && e!=keep) others.Add(e);
            others.Sort(delegate(Entry a,Entry b){ return a.TradeDue.CompareTo(b.TradeDue); });
            // TryEnter never blocks, so two threads trimming from inside different TradeSync locks
            // cannot wait on each other; a locked entry is skipped, and the cache may briefly
            // exceed the limit.
            for(int i=0;i<others.Count-31;i++) if(Monitor.TryEnter(others[i].TradeSync))
            {
                // Bound memory to actively requested detail pages without evicting
                // a stock while its caller is still holding that cache's lock.
                try{others[i].Trades=null;others[i].TradeDue=DateTime.MinValue;}
                finally{Monitor.Exit(others[i].TradeSync);}
            }
        }
        internal static IntradayFundFlow.Snapshot Minutes(string code)
        {
            string error;
            var trades=Trades(code,out error);
            return trades==null ? new IntradayFundFlow.Snapshot{Error=error}
                                : FromTrades(trades,DateTime.Now);
        }
        /// <summary>
        /// Aggregates one day's ticks into cumulative per-minute net amounts for four order-size
        /// classes, where buys add and sells subtract.
        /// </summary>
        internal static IntradayFundFlow.Snapshot FromTrades(IList<Tdx7709.Tick> trades,DateTime fetched)
        {
            var result=new IntradayFundFlow.Snapshot{FetchedAt=fetched,Estimated=true,
                Source="通达信成交明细大单统计",
                Detail="按完整成交明细估算：单笔≥50万元为大单，其中≥200万元为超大单；<10万元为小单。与主站日资金分类口径不同。"};
            if(trades==null || trades.Count==0) {result.Error="暂无有效成交明细";return result;}
            var minutes=new SortedDictionary<DateTime,double[]>();
            // The day comes from the first tick; ticks from other days or more than a minute after
            // fetched are ignored.
            DateTime day=trades[0].Time.Date,last=day;
            foreach(var t in trades)
            {
                if(t.Time.Date!=day || t.Time>fetched.AddMinutes(1)) continue;
                // last advances for any tick on the day, even one skipped below, so the minute
                // series extends to the latest trade time.
                if(t.Time>last) last=t.Time;
                if(t.BuySell!=0 && t.BuySell!=1) continue;
                // Amount is price times volume times 100, e.g. 10.00 × 600 gives 600,000, which is
                // a big order.
                double amount=t.Price*t.Volume*100.0;
                if(amount<=0 || double.IsInfinity(amount) || double.IsNaN(amount)) continue;
                // Attribute any open-auction amount to the first cumulative 09:30
                // point instead of dropping it.
                var point=t.Time<day.AddHours(9.5)?day.AddHours(9.5):t.Time;
                double[] b;
                // Buckets are keyed by exact tick time, and the loop below looks them up only at
                // whole minutes from 09:30.
                if(!minutes.TryGetValue(point,out b)) minutes[point]=b=new double[4];
                // Class index: 0 super (≥2,000,000), 1 big (≥500,000), 2 mid (≥100,000), 3 small.
                int s=amount>=2e6?0:(amount>=5e5?1:(amount>=1e5?2:3));
                b[s]+=(t.BuySell==0?1:-1)*amount;
                if(point>last) last=point;
            }
            double sup=0,big=0,mid=0,small=0;
            // Emits a cumulative point for every minute from 09:30 to the last trade or 15:00,
            // skipping 11:31–12:59; minutes without trades repeat the running totals.
            for(DateTime m=day.AddHours(9.5);m<=last && m<=day.AddHours(15);m=m.AddMinutes(1))
            {
                if(m.TimeOfDay>new TimeSpan(11,30,0) && m.TimeOfDay<new TimeSpan(13,0,0)) continue;
                double[] v;
                if(minutes.TryGetValue(m,out v)){sup+=v[0];big+=v[1];mid+=v[2];small+=v[3];}
                // MainNet is super plus big.
                result.Points.Add(new IntradayFundFlow.Point{At=m,MainNet=sup+big,SuperNet=sup,BigNet=big,
                    MidNet=mid,SmallNet=small,HasSmall=true,HasMid=true});
            }
            return result;
        }
        /// <summary>
        /// Returns up to count (50 when count is not positive) stocks or industry sectors with
        /// positive main net for inflow, or negative main net for outflow; zero is dropped in both.
        /// </summary>
        internal static List<FundFlow.Rank> Ranks(bool inflow,int count,bool sectors)
        {
            Dictionary<string,Tdx7709.Snap> quotes; Dictionary<string,FundFlow.Flow> money;
            lock(RankSync)
            {
                // The refresh, which can run for over 90 seconds, happens inside RankSync, so
                // other callers wait and then share its result.
                if(RankMoney==null || (DateTime.Now-RankAt).TotalSeconds>90)
                {
                    var all=MarketSnapshot.All();
                    var codes=new List<string>();
                    if(all==null)
                    {
                        FundFlow.LastRankErr="等待通达信股票清单";
                        return new List<FundFlow.Rank>();
                    }
                    foreach(var snap in all) if(snap.Value!=null && snap.Value.Price>0 && IsStock(snap.Key)) codes.Add(snap.Key);
                    string fetchError;
                    var fetched=Fetch(codes,out fetchError,true);
                    FundFlow.LastRankErr=fetchError;
                    DateTime reported=DateTime.MinValue;
                    // Keeps only flows from the newest data date reported, so a mix of today and
                    // yesterday is reduced to today's stocks.
                    foreach(var f in fetched.Values) if(f.DataDate>reported) reported=f.DataDate;
                    foreach(var old in new List<string>(fetched.Keys)) if(fetched[old].DataDate!=reported) fetched.Remove(old);
                    if(fetched.Count>0) FundFlow.LastRankErr=reported.ToString("MM-dd")+" 资金 "+fetched.Count+"/"+codes.Count+
                        (fetched.Count<codes.Count?"，按已返回股票统计":"");
                    RankMoney=fetched;RankQuotes=all;RankAt=DateTime.Now;
                }
                quotes=RankQuotes; money=RankMoney;
            }
            var result=new List<FundFlow.Rank>();
            var bySector=new Dictionary<string,FundFlow.Rank>();
            // Counts stocks per sector in the quote table so each sector can show how many of its
            // members returned money data.
            var expected=new Dictionary<string,int>();
            if(sectors) foreach(var c in quotes)
                if(c.Value!=null && c.Value.Price>0 && IsStock(c.Key))
                {
                    string sec=IndustryMap.Of(c.Key); int n;
                    if(!string.IsNullOrEmpty(sec)){expected.TryGetValue(sec,out n);expected[sec]=n+1;}
                }
            foreach(var kv in money)
            {
                // Money entries without a quote are skipped.
                Tdx7709.Snap sn; if(!quotes.TryGetValue(kv.Key,out sn)) continue;
                var f=kv.Value;
                // Amount is stored in units of 10,000; Name starts as the digits and is replaced
                // below for stock lists.
                var r=new FundFlow.Rank{Code=kv.Key,Name=kv.Key.Substring(2),Price=sn.Price,
                    ChangePct=sn.ChangePct,Amount=f.TotalAmount/10000.0,MainNet=f.MainNet,
                    MainPct=f.MainPct,SuperNet=f.SuperNet,BigNet=f.BigNet,MidNet=f.MidNet,
                    SmallNet=f.SmallNet,Src="通达信直连",Sector=IndustryMap.Of(kv.Key),DataDate=f.DataDate};
                if(!sectors)
                {
                    result.Add(r);
                    continue;
                }
                if(string.IsNullOrEmpty(r.Sector)) continue;
                FundFlow.Rank g;
                if(!bySector.TryGetValue(r.Sector,out g)) bySector[r.Sector]=g=new FundFlow.Rank{Code=r.Sector,Name=r.Sector,Src="通达信成分股资金汇总"};
                g.MainNet+=r.MainNet;g.SuperNet+=r.SuperNet;g.BigNet+=r.BigNet;
                g.MidNet+=r.MidNet;g.SmallNet+=r.SmallNet;g.Amount+=r.Amount;g.Members++;g.DataDate=r.DataDate;
            }
            if(sectors) foreach(var g in bySector.Values)
            {
                // Amount is scaled back by 10,000 before the percentage, e.g. 5,000 units with a
                // main net of 1,000,000 gives 2.
                g.MainPct=g.Amount>0?g.MainNet/(g.Amount*10000.0)*100.0:0;
                expected.TryGetValue(g.Name,out g.ExpectedMembers);
                g.Src+="，已返回成份 "+g.Members+"/"+g.ExpectedMembers;
                result.Add(g);
            }
            result.RemoveAll(delegate(FundFlow.Rank r){return inflow?r.MainNet<=0:r.MainNet>=0;});
            result.Sort(delegate(FundFlow.Rank a,FundFlow.Rank b){return inflow?b.MainNet.CompareTo(a.MainNet):a.MainNet.CompareTo(b.MainNet);});
            var top=result.GetRange(0,Math.Min(count>0?count:50,result.Count));
            if(!sectors)
            {
                var names=new List<string>();
                foreach(var r in top) names.Add(r.Code);
                // Name lookup failures are ignored and leave the digit names.
                try { var info=MarketData.GetQuotes(names);
                    foreach(var r in top) { Quote q; if(info.TryGetValue(r.Code,out q) && !string.IsNullOrEmpty(q.Name)) r.Name=q.Name; } }
                catch { }
            }
            return top;
        }
        /// <summary>
        /// Counts sh6, sz0, sz3 except sz399, and bj codes as stocks.
        /// </summary>
        static bool IsStock(string code)
        {
            return Supports(code) && (code.StartsWith("sh6") || code.StartsWith("sz0") ||
                (code.StartsWith("sz3") && !code.StartsWith("sz399")) || code.StartsWith("bj"));
        }
    }
}
