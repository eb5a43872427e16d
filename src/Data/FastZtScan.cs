/*
 * Builds the candidate list for the weak-to-strong scan by merging two sources. Today's limit-up
 * stocks come straight from a market-wide snapshot. Earlier limit-up days come from daily bars
 * that ScanHistory fetches on eight threads. That historical part is reused from an in-process
 * cache guarded by _histLock, or from a tab-separated disk file. Both caches are keyed by date,
 * skipStar and days, and a result is cached only when the scan finished with no failures. Scan
 * then drops duplicate date-and-code rows, sorts newest first and writes a summary into LastNote.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ChanAlert.Core;
using ChanAlert.Scan;

namespace ChanAlert.Data {
    /// <summary>
    /// 弱转强扫描的加速层。
    ///
    /// 今日涨停用**全市场实时快照**直出，**只为历史涨停那部分**去拉日线。
    ///
    /// 历史涨停这部分扫一次缓存在本进程内（_histCache），并落一份磁盘缓存。
    /// </summary>
    public static class FastZtScan{
        /// <summary>
        /// Shared historical result, or null. It is only replaced as a whole under _histLock,
        /// together with _histDay, _histAt, _histSkipStar and _histDays, so readers never see a
        /// mixed key.
        /// </summary>
        static List<LiveZt> _histCache;
        /// <summary>
        /// The date the cache was built for. Scan and CacheState both compare it with today, so
        /// yesterday's list is never reused, even if its age would still pass.
        /// </summary>
        static DateTime _histDay=DateTime.MinValue;
        /// <summary>历史涨停缓存的生成时间（进程内），没有则 MinValue。</summary>
        static DateTime _histAt=DateTime.MinValue;
        /// <summary>缓存 key：生成时用的参数。跳科创板/天数和缓存里存的不一样时，
        /// 不能拿别人的缓存顶替。</summary>
        static bool _histSkipStar;
        /// <summary>
        /// With _histSkipStar, this records the arguments the cache was built with. Scan reuses the
        /// cache only when both match the current call.
        /// </summary>
        static int _histDays;
        /// <summary>
        /// Guards the five _hist fields. Any code that touches them must take this lock.
        /// </summary>
        static readonly object _histLock=new object();
        /// <summary>盘中缓存多久算"够新"（秒）。收盘后按一天算。</summary>
        public static int CacheSecondsInSession=6*3600;

        /// <summary>手动强制刷新：丢掉内存 + 磁盘里今天的历史涨停缓存。</summary>
        public static void Invalidate(){
            // Only the list and day are reset. A null list already fails every freshness check, so
            // _histAt and the key fields can be left as they are.
            lock(_histLock){
                _histCache=null;
                _histDay=DateTime.MinValue;
            }
            try{
                // Deletes the unsuffixed copy first, then every suffixed variant for today in the
                // same folder. Any file error is logged and not rethrown.
                string path=DiskCachePath(DateTime.Now.Date);
                if(System.IO.File.Exists(path))System.IO.File.Delete(path);
                string dir=System.IO.Path.GetDirectoryName(path);
                foreach(string f in System.IO.Directory.GetFiles(dir,"zt_scan_"+DateTime.Now.ToString("yyyyMMdd")+"_s*_d*.tsv"))
                    System.IO.File.Delete(f);
            }catch(Exception ex){ErrLog.Note("FastZtScan.删缓存",ex);}
        }

        /// <summary>
        /// **磁盘缓存**：历史涨停那一大块算好落一份，下次进程一起就直接读。
        /// 文件名带日期，跨天自动换，不用手动清。
        /// 放在环境变量 CHANALERT_HOME 目录下（没设就用程序目录）。
        /// </summary>
        static string DiskCachePath(DateTime day){
            // When CHANALERT_HOME is unset or empty, the program's base directory is used instead.
            string dir=Environment.GetEnvironmentVariable("CHANALERT_HOME");
            if(string.IsNullOrEmpty(dir))dir=AppDomain.CurrentDomain.BaseDirectory;
            return System.IO.Path.Combine(dir,"zt_scan_"+day.ToString("yyyyMMdd")+".tsv");
        }
        /// <summary>带口径后缀的磁盘缓存文件名：科创板开关和天数写进文件名本身，
        /// 读盘的时候就不会拿错口径的缓存。</summary>
        static string DiskCachePath(DateTime day,bool skipStar,int days){
            // For skipStar true and days 15, the name becomes zt_scan_yyyyMMdd_s1_d15.tsv, next to
            // the unsuffixed file.
            string basePath=DiskCachePath(day);
            return System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(basePath),
                System.IO.Path.GetFileNameWithoutExtension(basePath)+
                "_s"+(skipStar?"1":"0")+"_d"+days+".tsv");
        }
        /// <summary>磁盘缓存现有几行（不计 # 开头的行）。没有文件返 -1。</summary>
        public static int DiskCacheCount(){
            // Reads only the unsuffixed file, which SaveDisk overwrites with a copy of the latest
            // save whatever its key. Any read error also returns -1.
            try{
                string path=DiskCachePath(DateTime.Now.Date);
                if(!System.IO.File.Exists(path))return -1;
                int n=0;
                string[] lines=System.IO.File.ReadAllLines(path,System.Text.Encoding.UTF8);
                for(int i=0;i<lines.Length;i++)
                    if(lines[i].Length>0&&lines[i][0]!='#')n++;
                return n;
            }catch{return -1;}
        }

        /// <summary>
        /// Returns null whenever the cache can't be trusted: no file, fewer than two lines, a
        /// header for another key, zero usable rows, or an exception. A null result makes Scan
        /// rescan.
        /// </summary>
        static List<LiveZt> TryLoadDisk(DateTime day,bool skipStar,int days){
            List<LiveZt> outp=null;
            try{
                // 带口径的文件优先；没命中再退回旧不带口径的（跨版本兼容）。
                // 退回的旧文件有可能是另一口径写的——所以退回后仍要校验 header。
                string tagged=DiskCachePath(day,skipStar,days);
                // The unsuffixed file may hold another key's data, because SaveDisk copies every
                // save there. That is why the header checks below run on whichever file was
                // picked.
                string path=System.IO.File.Exists(tagged)?tagged:DiskCachePath(day);
                if(!System.IO.File.Exists(path))return null;
                string[] lines=System.IO.File.ReadAllLines(path,System.Text.Encoding.UTF8);
                // A file needs a header line plus at least one data line to be worth parsing.
                if(lines.Length<2)return null;
                // 头里记的天数/口径必须和这次扫的一致
                string head=lines[0];
                if(head.IndexOf("cacheV3")<0)return null;//旧的生成口径，重扫一次
                if(head.IndexOf("skipStar="+(skipStar?"1":"0"))<0)return null;
                // The appended space makes the match exact. For days 1, the text "days=1 " is not
                // found in a header holding "days=15", because a 5 follows the 1.
                if((head+" ").IndexOf("days="+days+" ")<0)return null;
                outp=new List<LiveZt>();
                for(int i=0;i<lines.Length;i++){
                    string l=lines[i];
                    if(string.IsNullOrEmpty(l)||l[0]=='#')continue;
                    string[] f=l.Split('\t');
                    if(f.Length<4)continue;
                    LiveZt z=new LiveZt();
                    DateTime d;
                    // The header starts with '#' and was skipped above. A row with an unparseable
                    // date or an empty code is dropped, while a bad close or pct only leaves that
                    // field at its default.
                    if(!DateTime.TryParse(f[0],System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out d))continue;
                    z.Date=d.Date;
                    z.Code=f[1].Trim();
                    if(z.Code.Length==0)continue;
                    double v;
                    if(double.TryParse(f[2],System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out v))z.Close=v;
                    if(double.TryParse(f[3],System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out v))z.Pct=v;
                    int b;
                    // The fifth column is optional. Boards is set only when it parses to a
                    // positive number.
                    if(f.Length>4&&int.TryParse(f[4],out b)&&b>0)z.Boards=b;
                    outp.Add(z);
                }
                // Zero valid rows counts as no cache, so an unusable file triggers a rescan rather
                // than an empty history.
                if(outp.Count==0)return null;
                // 读到的文件可能是旧的不带口径文件：把它复制成当前口径的，下次直接命中
                if(path!=tagged){
                    // The copy does not overwrite, and a failed copy is ignored, because the data
                    // has already been loaded.
                    try{System.IO.File.Copy(path,tagged,false);}catch{}
                }
            }catch(Exception ex){ErrLog.Note("FastZtScan.读磁盘缓存",ex);outp=null;}
            return outp;
        }
        static void SaveDisk(DateTime day,bool skipStar,int days,List<LiveZt> bag){
            try{
                // An empty list is never written, so a scan that found nothing is redone on the
                // next run instead of being cached.
                if(bag==null||bag.Count==0)return;
                string path=DiskCachePath(day,skipStar,days);
                System.Text.StringBuilder sb=new System.Text.StringBuilder();
                // TryLoadDisk looks for the cacheV3, skipStar= and days= markers in this header,
                // so their spelling must stay in step with it.
                sb.Append("# 天枢量化 弱转强历史涨停缓存  cacheV3")
                  .Append("  生成 ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
                  .Append("  skipStar=").Append(skipStar?"1":"0").Append("  days=").Append(days)
                  .Append("  （删掉本文件就会重扫一次，不影响任何数据）").Append("\r\n");
                for(int i=0;i<bag.Count;i++){
                    LiveZt z=bag[i];
                    sb.Append(z.Date.ToString("yyyy-MM-dd")).Append('\t')
                      .Append(z.Code).Append('\t')
                      .Append(z.Close.ToString("F3",System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                      .Append(z.Pct.ToString("F2",System.Globalization.CultureInfo.InvariantCulture)).Append('\t')
                      .Append(z.Boards).Append("\r\n");
                }
                // 先写临时文件再换名：进程中途被杀也不会留半截文件被下次当成完整缓存读走
                string tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
                // Writing the temp file first and then swapping it in means a process killed
                // mid-write cannot leave a half file under the cache name.
                System.IO.File.WriteAllText(tmp,sb.ToString(),System.Text.Encoding.UTF8);
                if(System.IO.File.Exists(path))
                     System.IO.File.Replace(tmp,path,null);
                else System.IO.File.Move(tmp,path);
                // Refreshes the unsuffixed file that DiskCacheCount reads and that TryLoadDisk
                // falls back to. Failures are ignored.
                try{System.IO.File.Copy(path,DiskCachePath(day),true);}catch{}
            }catch(Exception ex){ErrLog.Note("FastZtScan.写磁盘缓存",ex);}
        }

        /// <summary>这次扫的结论说明。</summary>
        public static string LastNote="";

        /// <summary>历史涨停缓存的新鲜度说明。
        /// 跨线程读集合的 .Count 在锁内做，避免读到半成品。</summary>
        public static string CacheState(){
            lock(_histLock){
                // A cache built on an earlier day is reported as missing, the same as Scan treats
                // it.
                if(_histCache==null||_histDay!=DateTime.Now.Date)return"无缓存";
                int age=(int)(DateTime.Now-_histAt).TotalSeconds;
                return string.Format("缓存 {0} 条 / {1} 秒前",_histCache.Count,age);
            }
        }

        /// <summary>盘中（周一至五 09:25~15:05）。</summary>
        static bool InSession(){
            DateTime n=DateTime.Now;
            if(n.DayOfWeek==DayOfWeek.Saturday||n.DayOfWeek==DayOfWeek.Sunday)return false;
            // Packs the time as hour times 100 plus minute, so 9:25 becomes 925 and 15:05 becomes
            // 1505. Only Saturday and Sunday are excluded here.
            int hm=n.Hour*100+n.Minute;
            return hm>=925&&hm<=1505;
        }

        /// <summary>弱转强扫描的涨停候选（今日 + 历史）。</summary>
        /// <param name="days">板面最近几个交易日（不大于 0 时用 15）。</param>
        /// <param name="skipStar">跳过科创板（68）/ 北交所候选。</param>
        public static List<LiveZt> Scan(int days,bool skipStar,Action<string> progress){
            // If the snapshot is missing or empty, the method returns an empty list and sets
            // LastNote, and history is not scanned at all.
            if(days<=0)days=15;
            Dictionary<string,Tdx7709.Snap> snaps=null;
            try{snaps=MarketSnapshot.All();}catch(Exception ex){ErrLog.Note("FastZtScan.快照",ex);}
            if(snaps==null||snaps.Count==0){
                LastNote="快照取不到，扫不了";
                if(progress!=null)progress(LastNote);
                return new List<LiveZt>();
            }

            List<LiveZt> outp=new List<LiveZt>();
            List<string> needScan=new List<string>();
            DateTime today=DateTime.Now.Date;
            int withPrice=0;
            foreach(KeyValuePair<string,Tdx7709.Snap> kv in snaps){
                Tdx7709.Snap s=kv.Value;
                if(s==null)continue;
                string pure=s.Pure;
                // Codes whose pure form is not six characters, index codes and the listed prefixes
                // never enter either the today list or the history scan.
                if(pure.Length!=6)continue;
                // ★ 板块判断统一走 ZtGene
                if(ZtGene.IsIndex(s.Code))continue;
                if(pure.StartsWith("900")||pure.StartsWith("200")||pure.StartsWith("1")||pure.StartsWith("5"))continue;
                if(skipStar&&(pure.StartsWith("68")||ZtGene.IsBeiJiao(pure)))continue;
                // 用每只票自己的涨停幅度判"今天定不定格"，不拿 10% 一刀切
                double lim=10;try{lim=ZtGene.LimitPct(pure);}catch{}
                // Falls back to 10 when LimitPct throws or returns zero or less.
                if(lim<=0)lim=10;
                bool haveNow=s.Price>0&&s.PreClose>0;//盘前/停牌没有现价，不算涨停
                if(haveNow)withPrice++;
                // A 0.2 point margin absorbs rounding. With a limit of 10, anything from 9.8 up
                // counts, so 9.85 is a hit.
                if(haveNow&&s.ChangePct>=lim-0.2){
                    LiveZt z=new LiveZt();
                    z.Code=s.Code;
                    z.Date=today;
                    z.Close=s.Price;
                    z.Pct=s.ChangePct;
                    z.Boards=1;
                    outp.Add(z);
                }
                // Every stock that passed the filters goes to the history scan, whether or not it
                // hit the limit today. ScanHistory skips today's bar, so the same day is not
                // counted twice.
                needScan.Add(s.Code);
            }
            if(progress!=null)progress(withPrice>0
                ?string.Format("今日涨停 {0} 只（快照直出）· 待扫历史 {1} 只",outp.Count,needScan.Count)
                :string.Format("盘前实时价尚未形成，今日涨停待竞价 · 历史池照常扫描 {0} 只",needScan.Count));

            // ---- 历史涨停：近 N 天里已经收盘定格的那些 ----
            // 扫完缓存，后续刷新直接复用。
            List<LiveZt> hist=null;
            bool fromCache=false;
            // The cache is fresh only for the same day and key, and only within an age limit. That
            // limit is CacheSecondsInSession during trading hours, which defaults to 21600
            // seconds, and 86400 otherwise.
            lock(_histLock){
                bool sameKey=_histSkipStar==skipStar&&_histDays==days;
                int age=(int)(DateTime.Now-_histAt).TotalSeconds;
                if(_histCache!=null&&_histDay==DateTime.Now.Date&&sameKey
                    &&age<(InSession()?CacheSecondsInSession:86400)){//收盘后等一夜
                    hist=_histCache;fromCache=true;
                }
            }
            if(fromCache){
                if(progress!=null)progress(string.Format("历史涨停直接读【内存缓存】（{0}，省掉重扫）",CacheState()));
            }else{
                // 进程内没有才查磁盘：重启后就不用再扫一遍
                hist=TryLoadDisk(DateTime.Now.Date,skipStar,days);
                if(hist!=null){
                    fromCache=true;
                    // A disk hit is adopted into memory with _histAt set to now. The age limit
                    // therefore counts from load time, not from when the file was written.
                    lock(_histLock){_histCache=hist;_histDay=DateTime.Now.Date;_histAt=DateTime.Now;
                        _histSkipStar=skipStar;_histDays=days;}
                    if(progress!=null)progress(string.Format("历史涨停读【磁盘缓存】{0} 条（重启后不用重扫）",hist.Count));
                }else{
                    if(progress!=null)progress(string.Format("扫历史涨停 0/{0} ...（这一步几十秒，当天只会扫一次）",needScan.Count));
                    bool complete;
                    hist=ScanHistory(needScan,days,progress,out complete);
                    // An incomplete scan is still returned for this call but is not cached, so the
                    // next Scan runs the history scan again.
                    if(complete){
                        lock(_histLock){_histCache=hist;_histDay=DateTime.Now.Date;_histAt=DateTime.Now;
                            _histSkipStar=skipStar;_histDays=days;}
                        SaveDisk(DateTime.Now.Date,skipStar,days,hist);
                    }
                }
            }
            // Today's rows come first in outp. In the deduplication below, a tie on Boards
            // therefore keeps the snapshot row.
            outp.AddRange(hist);

            // 去重：同一天同一只票只留一条（连板数大的那条）
            Dictionary<string,LiveZt> seen=new Dictionary<string,LiveZt>();
            for(int i=0;i<outp.Count;i++){
                LiveZt z=outp[i];
                // Both sources use the snapshot's Code, so the same stock produces the same key
                // from either side.
                string k=z.Date.ToString("yyyyMMdd")+"|"+z.Code;
                LiveZt old;
                if(seen.TryGetValue(k,out old)){if(z.Boards>old.Boards)seen[k]=z;}else{seen[k]=z;}
            }
            List<LiveZt> all=new List<LiveZt>(seen.Values);
            // Sorts by date only, newest first. The order within one day is not set here.
            all.Sort(delegate(LiveZt a,LiveZt b){return b.Date.CompareTo(a.Date);});
            HashSet<string> codes=new HashSet<string>();
            HashSet<string> dates=new HashSet<string>();
            for(int i=0;i<all.Count;i++){codes.Add(all[i].Code);dates.Add(all[i].Date.ToString("yyyy-MM-dd"));}
            LastNote=string.Format("实时扫出 {0} 条 / {1} 只票 / {2} 个交易日（{3}{4}）",
                all.Count,codes.Count,dates.Count,
                skipStar?"已排科创板+北交所":"全板块",
                fromCache?" · 历史走缓存":"");
            if(progress!=null)progress(LastNote);
            return all;
        }

        /// <summary>历史涨停部分：从近 N 天的 K 线里挑出收盘涨幅达到涨停幅度的那些。</summary>
        static List<LiveZt> ScanHistory(List<string> codes,int days,Action<string> progress,out bool complete){
            List<LiveZt> bag=new List<LiveZt>();
            // An empty or null code list counts as a complete scan with an empty result.
            complete=codes==null||codes.Count==0;
            if(codes==null||codes.Count==0)return bag;

            // 多拉几天：周末/假期算进交易日里，少拉一天就少最早那天
            int bars=days+5;
            // Five extra bars are requested beyond days, so weekends and holidays do not push the
            // oldest wanted day out of range.
            object lk=new object();
            // next starts at -1, so the first Interlocked.Increment hands out index 0. Each index
            // goes to exactly one worker, with no lock needed.
            int next=-1,done=0,failed=0;

            // 8 线程并发拉日线。
            int workers=8;
            List<Thread> ws=new List<Thread>();
            for(int w=0;w<workers;w++){
                Thread th=new Thread(delegate(){
                    while(true){
                        int i=Interlocked.Increment(ref next);
                        if(i>=codes.Count)break;
                        string code=codes[i];
                        // Codes of eight or more characters lose their first two characters to get
                        // the pure form passed to GetKline and LimitPct.
                        string pure=code.Length>=8?code.Substring(2):code;
                        try{
                            string src;
                            List<Bar> k=Tdx7709.GetKline(pure,Period.Day,bars,out src);
                            // A null bar list counts as a failure, and only the first failure is
                            // logged. A list with one bar or fewer is not a failure, but it yields
                            // nothing.
                            if(k==null&&Interlocked.Increment(ref failed)==1)ErrLog.Note("FastZtScan.扫历史 "+code+": "+src);
                            if(k!=null&&k.Count>1){
                                double lim=10;try{lim=ZtGene.LimitPct(pure);}catch{}
                                if(lim<=0)lim=10;
                                // A second cut by calendar date: with days 15, bars older than 30
                                // days before today are skipped.
                                DateTime cut=DateTime.Now.Date.AddDays(-days*2);//按日期再卡一次
                                DateTime today=DateTime.Now.Date;//快照已覆盖今天
                                List<LiveZt> local=null;
                                // Starts at 1 because each day's change is measured against the
                                // previous bar's close.
                                for(int j=1;j<k.Count;j++){
                                    if(k[j].Time.Date<cut)continue;       // 太久远
                                    if(k[j].Time.Date>=today)continue;    // 今天的走快照那一份，不重复加
                                    double prev=k[j-1].Close;
                                    if(prev<=0)continue;
                                    double pct=(k[j].Close-prev)/prev*100.0;
                                    // Uses the same limit-minus-0.2 rule as the snapshot. For
                                    // example, a previous close of 10.00 and a close of 10.98
                                    // gives 9.8, which counts at a 10 limit.
                                    if(pct<lim-0.2)continue;              // 没封死涨停
                                    if(local==null)local=new List<LiveZt>();
                                    LiveZt z=new LiveZt();
                                    z.Code=code;z.Date=k[j].Time.Date;
                                    z.Close=k[j].Close;z.Pct=pct;
                                    local.Add(z);
                                }
                                // 先每只票攒成一批整批加入，不逐条抢锁
                                if(local!=null&&local.Count>0){
                                    // Each stock's hits are added under the lock in one batch, so
                                    // bag is never written to by two threads at once.
                                    lock(lk){bag.AddRange(local);}
                                }
                            }
                        }catch(Exception ex){
                            if(Interlocked.Increment(ref failed)==1)ErrLog.Note("FastZtScan.扫历史",ex);
                        }
                        lock(lk){
                            done++;
                            // The progress callback runs on a worker thread while lk is held. It
                            // fires every 400 stocks and at the end.
                            if(progress!=null&&(done%400==0||done==codes.Count))
                                progress(string.Format("扫历史涨停 {0}/{1} ...",done,codes.Count));
                        }
                    }
                });
                th.IsBackground=true;th.Name="FastZt"+w;
                ws.Add(th);
            }
            for(int i=0;i<ws.Count;i++)ws[i].Start();
            // Each Join waits up to 300000 ms. If a worker is still running after that, done stays
            // below the total and the result is marked incomplete.
            for(int i=0;i<ws.Count;i++)try{ws[i].Join(300000);}catch{}
            // The result is complete only when no fetch failed or threw and every code was
            // processed.
            lock(lk){complete=failed==0&&done==codes.Count;}
            return bag;
        }
    }
}
