/*
 * Measures how a stock did after a given day: its base close, that day's percent change, and the
 * next trading day's high. The record is marked Final once that session is known to be complete.
 * Calculate builds a record from daily bars, a calendar series and an optional live quote, and
 * NeedsRefresh paces recalculation. Prefer and MergeSave merge records by day-and-code key into a
 * version-2 tab-separated file. Load re-validates each stored row and recomputes Final from its
 * fields rather than trusting the stored flag alone.
 */
using ChanAlert.App;
using ChanAlert.Core;
using ChanAlert.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
namespace ChanAlert.Scan{
sealed class TailHistoryPerformance{
 static readonly CultureInfo Inv=CultureInfo.InvariantCulture;
 static readonly object SaveLock=new object();
 public string Code;public DateTime Day,NextDay,CheckedAt,LatestDay,ClosingQuoteAt;
 public double BaseClose;public double? DayPct,NextHigh;public bool Final;
 /// <summary>
 /// A base close of 10 and a next high of 10.5 give 5%. The result is null when there is no high or
 /// the base is not positive.
 /// </summary>
 public double? NextHighPct{get{return NextHigh==null||BaseClose<=0?(double?)null:(NextHigh.Value/BaseClose-1)*100;}}
 public static string Key(DateTime day,string code){return day.ToString("yyyy-MM-dd",Inv)+"|"+code;}
 /// <summary>
 /// Rejects zero, negative, NaN and infinite values.
 /// </summary>
 static bool Positive(double n){return n>0&&!double.IsInfinity(n)&&!double.IsNaN(n);}
 public static TailHistoryPerformance Calculate(string code,DateTime day,IList<Bar> bars,IList<Bar> calendar,Quote quote,DateTime now){
  // Returns null for a future day, or for a day the calendar does not list as trading.
  if(bars==null||calendar==null||day.Date>now.Date||!calendar.Any(b=>b!=null&&b.Time.Date==day.Date))return null;
  // Bars after today are dropped and the rest sorted, so idx-1 is the previous session.
  var sorted=bars.Where(b=>b!=null&&b.Time.Date<=now.Date).OrderBy(b=>b.Time).ToList();int idx=sorted.FindIndex(b=>b.Time.Date==day.Date);
  if(idx<0||!Positive(sorted[idx].Close))return null;
  var r=new TailHistoryPerformance{Code=code,Day=day.Date,BaseClose=sorted[idx].Close,CheckedAt=now,LatestDay=sorted[sorted.Count-1].Time.Date};
  if(idx>0&&Positive(sorted[idx-1].Close))r.DayPct=(r.BaseClose/sorted[idx-1].Close-1)*100;
  // The next trading day is the earliest calendar date after day, up to today. It stays
  // DateTime.MinValue when no such date exists yet.
  r.NextDay=calendar.Where(b=>b!=null&&b.Time.Date>day.Date&&b.Time.Date<=now.Date).Select(b=>b.Time.Date).OrderBy(d=>d).FirstOrDefault();
  if(r.NextDay==DateTime.MinValue)return r;
  var next=sorted.FirstOrDefault(b=>b.Time.Date==r.NextDay);
  if(next!=null&&Positive(next.High)&&Positive(next.Close)&&next.Volume>0)r.NextHigh=next.High;
  // A quote counts only if it is for NextDay, is from 9:30 or later, is not after now, and has a
  // pre-close within 0.011 of the base close, which ties it to the same base day.
  bool liveQuote=quote!=null&&quote.Valid&&quote.Time.Date==r.NextDay&&quote.Time<=now&&quote.Time.TimeOfDay>=new TimeSpan(9,30,0)&&
   Positive(quote.High)&&Positive(quote.Price)&&Positive(quote.PreClose)&&quote.Volume>0&&Math.Abs(quote.PreClose-r.BaseClose)<.011;
  if(liveQuote)r.NextHigh=Math.Max(r.NextHigh??0,quote.High);
  if(r.NextHigh==null)return r;
  // Daily-kline and live-quote routes confirm a completed session independently.
  bool providerClosed=r.LatestDay>r.NextDay;
  // The second route to completion needs a quote from 15:00 or later whose high matches NextHigh
  // within 0.011.
  bool wholeDayQuote=liveQuote&&quote.Time.TimeOfDay>=new TimeSpan(15,0,0)&&Math.Abs(quote.High-r.NextHigh.Value)<.011;
  if(wholeDayQuote)r.ClosingQuoteAt=quote.Time;
  // Both routes also need now to be at least 15:05 on the next day.
  r.Final=now>=r.NextDay.AddHours(15).AddMinutes(5)&&(providerClosed||wholeDayQuote);
  return r;
 }
 public static bool NeedsRefresh(TailHistoryPerformance value,DateTime lastAttempt,DateTime now){
  if(value!=null&&value.Final)return false;
  // This forces one attempt on the first call at or after 15:05 on the next day.
  bool justClosed=value!=null&&value.NextDay!=DateTime.MinValue&&now>=value.NextDay.AddHours(15).AddMinutes(5)&&lastAttempt<value.NextDay.AddHours(15).AddMinutes(5);
  if(lastAttempt==DateTime.MinValue||lastAttempt.Date<now.Date||justClosed)return true;
  bool trading=now.DayOfWeek!=DayOfWeek.Saturday&&now.DayOfWeek!=DayOfWeek.Sunday&&now.TimeOfDay>=new TimeSpan(9,25,0)&&now.TimeOfDay<=new TimeSpan(15,10,0);
  // Refreshes every 30 seconds on weekdays between 9:25 and 15:10, and every 5 minutes otherwise.
  double need=trading?30:300;return (now-lastAttempt).TotalSeconds>=need;
 }
 // Concurrent scan/background saves must preserve the fuller sample either way.
 internal static TailHistoryPerformance Prefer(TailHistoryPerformance old,TailHistoryPerformance value){
  // The new record is kept unless it is older, or it has lost a next high or Final status that the
  // old record had.
  if(old==null)return value;
  if(value==null||value.CheckedAt<old.CheckedAt)return old;
  if(old.NextHigh!=null&&value.NextHigh==null)return old;
  if(old.Final&&!value.Final)return old;
  return value;
 }
 internal static void MergeSave(string path,IEnumerable<TailHistoryPerformance> rows){
  lock(SaveLock){
   var byDay=Load(path);
   // Existing rows stay under the lock, so rows not in this batch survive the rewrite.
   foreach(var r in rows){string k=Key(r.Day,r.Code);TailHistoryPerformance old;byDay.TryGetValue(k,out old);byDay[k]=Prefer(old,r);}
   Save(path,byDay.Values);
  }
 }
 static string DateText(DateTime d){return d.ToString("o",Inv);}static string Number(double? n){return n==null?"":n.Value.ToString("R",Inv);}
 public static Dictionary<string,TailHistoryPerformance> Load(string path){
  var rows=new Dictionary<string,TailHistoryPerformance>();if(!System.IO.File.Exists(path))return rows;
  foreach(string line in System.IO.File.ReadAllLines(path,Encoding.UTF8)){
   // Only 12-field lines tagged version "2" and ending in "network" are read.
   var f=line.Split('\t');if(f.Length!=12||f[0]!="2"||f[11]!="network")continue;
   var r=new TailHistoryPerformance{Code=f[2]};
   // A row is dropped if any date fails to parse, the base close is not positive, or Day or
   // LatestDay falls after the check date.
   if(string.IsNullOrEmpty(r.Code)||!DateTime.TryParse(f[1],Inv,DateTimeStyles.RoundtripKind,out r.Day)||!DateTime.TryParse(f[3],Inv,DateTimeStyles.RoundtripKind,out r.CheckedAt)||
    !DateTime.TryParse(f[4],Inv,DateTimeStyles.RoundtripKind,out r.LatestDay)||!DateTime.TryParse(f[5],Inv,DateTimeStyles.RoundtripKind,out r.NextDay)||
    !DateTime.TryParse(f[10],Inv,DateTimeStyles.RoundtripKind,out r.ClosingQuoteAt)||!double.TryParse(f[6],NumberStyles.Float,Inv,out r.BaseClose)||
    !Positive(r.BaseClose)||r.Day>r.CheckedAt.Date||r.LatestDay>r.CheckedAt.Date)continue;
   double n;if(double.TryParse(f[7],NumberStyles.Float,Inv,out n)&&!double.IsNaN(n)&&!double.IsInfinity(n))r.DayPct=n;
   // A stored high is accepted only when NextDay lies after Day and no later than the check date.
   if(double.TryParse(f[8],NumberStyles.Float,Inv,out n)&&Positive(n)&&r.NextDay>r.Day&&r.NextDay<=r.CheckedAt.Date)r.NextHigh=n;
   r.Final=f[9]=="1"&&r.NextHigh!=null&&r.CheckedAt>=r.NextDay.AddHours(15).AddMinutes(5)&&
    (r.LatestDay>r.NextDay||(r.ClosingQuoteAt.Date==r.NextDay&&r.ClosingQuoteAt.TimeOfDay>=new TimeSpan(15,0,0)&&r.ClosingQuoteAt<=r.CheckedAt));
   // If a key appears twice, the later line wins.
   rows[Key(r.Day,r.Code)]=r;
  }
  return rows;
 }
 public static void Save(string path,IEnumerable<TailHistoryPerformance> rows){
  var lines=new List<string>();
  foreach(var r in rows.OrderBy(r=>r.Day).ThenBy(r=>r.Code))
   lines.Add(String.Join("\t",new[]{"2",DateText(r.Day),r.Code,DateText(r.CheckedAt),DateText(r.LatestDay),DateText(r.NextDay),Number(r.BaseClose),Number(r.DayPct),Number(r.NextHigh),r.Final?"1":"0",DateText(r.ClosingQuoteAt),"network"}));
  // A unique temp name keeps concurrent saves from overwriting each other's temp files.
  string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
  try{
   System.IO.File.WriteAllLines(tmp,lines.ToArray(),new UTF8Encoding(true));
   // File.Replace keeps the previous file as path.bak. The finally block removes the temp file if
   // it is still there.
   if(System.IO.File.Exists(path))System.IO.File.Replace(tmp,path,path+".bak");
   else System.IO.File.Move(tmp,path);
  }finally{if(System.IO.File.Exists(tmp))System.IO.File.Delete(tmp);}
 }
}
}
