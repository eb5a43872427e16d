/*
 * Keeps a tab-separated log of T-trade states in t_trade_log.tsv, one line per entry with a
 * timestamp, code, name, state, price, note and a manual flag. Append rewrites the whole file
 * through a temp file, keeps only the newest 5000 lines and clears the cache. LoadAll reuses the
 * parsed list while the file's last-write time is unchanged. LoadDay filters by code and calendar
 * date, and the lookups scan that day's entries from newest to oldest. Sync guards both the cache
 * and the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ChanAlert.App;
using ChanAlert.Core;
namespace ChanAlert.Scan{

public sealed class TTradeLogEntry{
 public DateTime At=DateTime.Now;
 public string Code="",Name="",State="",Note="";
 public double Price;
 public bool Manual;
}

public static class TTradeLog{
 static readonly object Sync=new object();
 const int MaxLines=5000;
 /// <summary>
 /// The cache is valid only while CacheStamp equals the file's current UTC last-write time.
 /// </summary>
 static List<TTradeLogEntry> Cache;
 static DateTime CacheStamp=DateTime.MinValue;

 static string LogPath(){
  return Path.Combine(AppConfig.BaseDir(),"t_trade_log.tsv");
 }

 public static List<TTradeLogEntry> LoadDay(string code,DateTime day){
  var all=LoadAll();
  var out2=new List<TTradeLogEntry>();
  // A null code is matched as the empty string. Only the date part of each timestamp is compared.
  for(int i=0;i<all.Count;i++){var e=all[i];if(e==null)continue;if(e.Code!=(code??""))continue;if(e.At.Date!=day.Date)continue;out2.Add(e);}
  return out2;
 }
 public static TTradeLogEntry LastAuto(string code,DateTime day){
  var list=LoadDay(code,day);
  for(int i=list.Count-1;i>=0;i--)if(!list[i].Manual)return list[i];
  return null;
 }
 public static TTradeLogEntry LastManual(string code,DateTime day){
  var list=LoadDay(code,day);
  for(int i=list.Count-1;i>=0;i--)if(list[i].Manual)return list[i];
  return null;
 }
 public static bool AppendIfChanged(string code,string name,string state,double price,string note,DateTime now){
  if(string.IsNullOrEmpty(code)||string.IsNullOrEmpty(state))return false;
  var prev=LastAuto(code,now.Date);
  // Repeats are suppressed only against the latest automatic entry of the same day, so manual
  // entries in between do not break a repeat.
  if(prev!=null&&prev.State==state)return false;
  return Append(code,name,state,price,note,false,now);
 }
 public static bool AppendManual(string code,string name,string state,double price,string note,DateTime now){
  if(string.IsNullOrEmpty(code)||string.IsNullOrEmpty(state))return false;
  return Append(code,name,state,price,note,true,now);
 }
 static bool Append(string code,string name,string state,double price,string note,bool manual,DateTime now){
  lock(Sync){
   try{
    var lines=new List<string>();string p=LogPath();
    if(File.Exists(p))lines.AddRange(File.ReadAllLines(p,Encoding.UTF8));
    lines.Add(String.Join("\t", new string[]{
     now.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture),
     Clean(code),Clean(name),Clean(state),price.ToString("F4",CultureInfo.InvariantCulture),Clean(note),manual?"1":"0"
    }));
    // With 5001 lines, n is 1, so the oldest line is dropped.
    int n=0;if(lines.Count>MaxLines)n=lines.Count-MaxLines;
    var sb=new StringBuilder();
    // Blank lines are discarded while the file is rewritten.
    for(int i=n;i<lines.Count;i++)if(!string.IsNullOrEmpty(lines[i]))sb.AppendLine(lines[i]);
    string tmp=p+".tmp";
    File.WriteAllText(tmp,sb.ToString(),new UTF8Encoding(false));
    // The old file is deleted first because File.Move fails when the target exists.
    if(File.Exists(p))File.Delete(p);
    File.Move(tmp,p);
    Cache=null;CacheStamp=DateTime.MinValue;
    return true;
   }catch(Exception ex){ErrLog.Note("TTradeLog.Append",ex);return false;}
  }
 }
 static List<TTradeLogEntry> LoadAll(){
  lock(Sync){
   var list=new List<TTradeLogEntry>();
   try{
    string p=LogPath();
    DateTime st=File.Exists(p)?File.GetLastWriteTimeUtc(p):DateTime.MinValue;
    // Callers get a copy of the list, so they cannot reorder or shrink the cache. The entry
    // objects themselves are shared.
    if(Cache!=null&&st==CacheStamp)return new List<TTradeLogEntry>(Cache);
    if(!File.Exists(p))return list;
    foreach(var line in File.ReadAllLines(p,Encoding.UTF8)){
     // Lines with fewer than seven fields or a bad timestamp are skipped, and an unreadable price
     // becomes 0.
     var f=line.Split('\t');if(f.Length<7)continue;
     DateTime at;if(!DateTime.TryParseExact(f[0],"yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture,DateTimeStyles.None,out at))continue;
     double pr;if(!Double.TryParse(f[4],NumberStyles.Float,CultureInfo.InvariantCulture,out pr))pr=0;
     list.Add(new TTradeLogEntry{At=at,Code=f[1],Name=f[2],State=f[3],Price=pr,Note=f[5],Manual=f[6]=="1"});
    }
    // The cache is set only after a full read succeeds.
    Cache=list;CacheStamp=st;
   }catch(Exception ex){ErrLog.Note("TTradeLog.Load",ex);}
   return list;
  }
 }
 /// <summary>
 /// Tabs and line breaks are replaced so that every entry stays one line with seven fields.
 /// </summary>
 static string Clean(string s){if(string.IsNullOrEmpty(s))return "";return s.Replace("\t"," ").Replace("\r"," ").Replace("\n"," ");}
 public static TTradeLogEntry LastActiveDipObservation(string code,DateTime day){
  return ActiveDipObservationOf(LoadDay(code,day));
 }
 // Manual buy-back or invalidation feedback closes the episode.
 internal static TTradeLogEntry ActiveDipObservationOf(List<TTradeLogEntry> list){
  TTradeLogEntry low=null;
  if(list==null)return null;
  // The scan walks back until a manual "已回补" or "信号失效" entry, or an automatic "风险处理" or "高抛观察"
  // entry, and keeps the lowest-priced "回补观察" entry seen before that point. For example, if
  // watches at 10.1 and 10.0 are followed by a later "高抛观察", the scan hits the later entry first
  // and returns null.
  for(int i=list.Count-1;i>=0;i--){
   var e=list[i];if(e==null)continue;
   if(e.Manual){if(e.State=="已回补")break;if(e.State=="信号失效")break;continue;}
   if(e.State=="回补观察"&&e.Price>0&&(low==null||e.Price<low.Price))low=e;
   if(e.State=="风险处理"||e.State=="高抛观察")break; // pressure ended the dip episode
  }
  return low;
 }
}
}
