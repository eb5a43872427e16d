using ChanAlert.Core;
using ChanAlert.Data;
using System;
using System.Collections.Generic;
using System.Linq;
namespace ChanAlert.Scan{
/// <summary>云端历史一行的表现：TailHistoryPerformance（收盘/当日%/次日最高%）加上入选日的高开%与当日最高%（都相对前一交易日收盘）。</summary>
internal sealed class CloudHistoryPerformance{
 public TailHistoryPerformance Performance;
 public double? GapPct,DayHighPct;
 public static CloudHistoryPerformance Calculate(string code,DateTime day,List<Bar> daily,List<Bar> calendar,Quote live,DateTime now){
  var perf=TailHistoryPerformance.Calculate(code,day,daily,calendar,live,now);
  if(perf==null)return null;
  var r=new CloudHistoryPerformance{Performance=perf};
  var sorted=daily.Where(b=>b!=null&&b.Time.Date<=now.Date).OrderBy(b=>b.Time).ToList();
  int idx=sorted.FindIndex(b=>b.Time.Date==day.Date);
  double pre=idx>0?sorted[idx-1].Close:0,open=idx>=0?sorted[idx].Open:0,high=idx>=0?sorted[idx].High:0;
  // Without the day's bar yet, a live quote of that very day gives open/high/previous close.
  if(idx<0&&live!=null&&live.Valid&&live.Time.Date==day.Date){pre=live.PreClose;open=live.Open;high=live.High;}
  if(pre>0&&open>0)r.GapPct=(open/pre-1)*100;
  if(pre>0&&high>0)r.DayHighPct=(high/pre-1)*100;
  return r;
 }
}
}
