/*
 * A WinForms panel runs a stock screen for buy points on background threads and shows the rows in
 * a ListView that the caller supplies. The constructor loads a ChanSelectBook from disk. It builds
 * the button and checkbox rows, whose states are saved back into that book, and it starts a
 * 15-second timer. On each tick, AutoTick may start a pre-market pool build, a live big-order
 * refresh, an after-close outcome refresh or the 14:50 tail scan. Workers report back only through
 * UiCall. Scans and pre-market builds share the _busy flag, while live confirmation has its own
 * _liveBusy flag. Render filters and sorts either _current (this scan) or the book's full history
 * into the table.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Data;
using ChanAlert.Scan;

namespace ChanAlert.App {
    public sealed class ChanSelectPanel : UserControl {
        /// <summary>
        /// Both delegates are called on the UI thread. The watch list is read before each worker
        /// thread starts, so a worker never calls back into the caller.
        /// </summary>
        readonly Func<bool> _unlocked;
        readonly Func<List<string>> _watch;
        readonly string _path;
        ChanSelectBook _book;
        /// <summary>
        /// Holds the rows for the "this scan" view. Worker callbacks append to it only through
        /// UiCall, so it is only changed on the UI thread.
        /// </summary>
        List<ChanSelectRecord> _current=new List<ChanSelectRecord>();
        readonly ListView _list;
        readonly FlowLayoutPanel _actions,_filters;
        readonly Label _status,_stats,_hint;
        readonly Button _run,_stop,_refresh,_force,_preMarket;
        readonly CheckBox _technical,_showSuspected,_mainBuild,_bottomCatch,_b1,_b2,_b3,_auto,_watchOnly,_preAuto,_liveBig,_pushBig;
        readonly ComboBox _view;
        readonly System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Each run gets a new Stop object, and the worker keeps its own local reference to it. The
        /// Stop button and Dispose only set Requested, so cancellation waits for the running code
        /// to check the flag.
        /// </summary>
        ChanSelectScan.Stop _cancel;
        /// <summary>
        /// _loading makes Save and Render do nothing while the controls are being built.
        /// _readFailed blocks every Save, so a history file that failed to load is never
        /// overwritten with the empty fallback book.
        /// </summary>
        bool _busy,_loading,_readFailed;
        /// <summary>
        /// These hold the yyyyMMdd of the last automatic tail scan and outcome refresh. They live
        /// only in memory, so a restart on the same day can run them again. The pre-market day is
        /// stored in the book instead.
        /// </summary>
        string _autoDay="",_outcomeDay="";
        List<string> _errors=new List<string>();
        ChanSelectScan.Result _lastResult;
        /// <summary>
        /// This is written in a worker's finally block and read by the timer on the UI thread,
        /// hence volatile.
        /// </summary>
        volatile bool _liveBusy;
        DateTime _lastLiveRun=DateTime.MinValue;
        /// <summary>
        /// Optional sink. When set, it is called on the UI thread with a title and the message text
        /// for each new big-order notice.
        /// </summary>
        public Action<string,string> PushSink;
        public ListView Table{get{return _list;}}
        public ChanSelectPanel(ListView list,string path,Func<bool> unlocked,Func<List<string>> watch){
            _list=list;_path=path;_unlocked=unlocked;_watch=watch;Dock=DockStyle.Fill;BackColor=Color.White;
            // If loading fails, the panel keeps working on an empty book. _readFailed then turns
            // off all saving, and the status line says so.
            try{_book=ChanSelectBook.Load(path);}
            catch(Exception e){_book=new ChanSelectBook();_readFailed=true;ChanAlert.Core.ErrLog.Note("ChanSelect.Load",e);}_current=TodayPreMarketRows();
            // Also keeps Render away from _stats and other controls that are still null at this
            // point.
            _loading=true;
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5,Padding=new Padding(5)};
            // Rows 0–3 size to their content and row 4 takes the rest of the space. Row 3 is left
            // empty and the list goes into row 4.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));for(int i=0;i<4;i++)root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            _actions=Flow();_filters=Flow();
            _run=Button("扫描精选",delegate{Start(false);});
            _stop=Button("停止",delegate{if(_cancel!=null)_cancel.Requested=true;_status.Text="正在停止；当前数据请求结束后退出。";});_stop.Enabled=false;
            _refresh=Button("刷新次日表现",delegate{Start(true);});
            _force=Button("重新取数",delegate{Start(false,true);});
            _preMarket=Button("盘前建观察池",delegate{StartPreMarket(false);});
            _actions.Controls.AddRange(new Control[]{_run,_preMarket,_force,_stop,_refresh});
            _view=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=165,Margin=new Padding(5,4,5,3)};
            // Index 0 renders _current and index 1 renders _book.Records. Start forces the view
            // back to index 0.
            _view.Items.Add("本次扫描");_view.Items.Add("历史记录（全部）");_view.SelectedIndex=0;
            _view.SelectedIndexChanged+=delegate{Render();};_actions.Controls.Add(_view);
            _actions.Controls.Add(Button("导出表格",delegate{Export();}));
            _actions.Controls.Add(Button("规则与回测口径",delegate{TextDialog("缠论选股精选 · 规则",
"【盘前一买观察池】使用上一交易日收盘数据提前找出疑似一买，开盘前即可查看；盘中只复查池内股票。\r\nK线候选笔一买仍有效、公式量价资金通过、主动买大单通过三项同时成立后，标为“候选笔一买·大单共振”并只推送一次。大单共振不改变缠论确认状态；正式一买必须通过与K线及监控相同的结构和收K确认。\r\n\r\n缠论选股、精选、K线和监控共用当前参数及行情源。【疑似一买】只读取K线上同一位置的候选笔一买，不另造一买。\r\n14:50使用当时已完成的46根5分钟K线生成疑似候选；15:00收盘自动复核。收盘仍成立只表示‘收盘疑似成立’，右侧K线走出后才升级为正式一买。\r\n\r\n量价位置精选须同时通过7项：\r\n① 距信号价0%～8%；② 此后未跌破信号低点；③ 没有更新的卖点；\r\n④ 收在开盘价之上、较昨收上涨并站上5日线；⑤ 当时累计量≥此前5日均量；\r\n⑥ 收在当日高低点中位之上；⑦ 20日均线较5个交易日前不下降。\r\n\r\n范围：此前15个交易日涨停股，加本次快照中的当日涨停股；仅今日入池的股票必须在判断截止时刻已达到涨停条件，收盘后才涨停不倒灌。\r\n14:50前是盘中预览，不记入成绩。14:50起固定使用截至14:50的46根5分钟K线；盘后运行会明确标为回放。参考买价取14:50后那根5分钟K线的开盘价，14:55数据完成后才验证；涨停价不假定成交。\r\n\r\n资金列为东财大单+超大单累计净额，只读取截止时刻之前的有效分时记录；缺失不等于零，不使用收盘资金替代尾盘资金。\r\n\r\n主力建仓使用资金、位置和承接共振：主力/大单净流入占成交额达标、近期流入连续、价格仍在低位且K线有承接。抄底继续使用日线从运行低点反弹15%的技术公式。勾选一个时只看该类，两个都勾时显示命中任意一类。\r\n\r\n次日盘中曾红/收盘红均相对入选当日收盘价；模拟收盘收益相对参考买价，扣往返0.20%成本。严格使用下一市场交易日，停牌、缺数据、除权待核实不混入已完成统计，一字跌停不假定卖出。\r\n\r\n2026-09-28～10-27研究：全部当天新提示129个完整样本，盘中曾红104/129(80.62%)，收盘红38/129(29.46%)；量价精选仅2个完整样本，盘中曾红1/2，收盘红0/2。样本不足，80.62%不是本精选盈利胜率。上述研究采用此前15日涨停池，未包含本版新增的当日入池样本，不能直接代表扩大候选范围后的表现。下方历史统计仅使用本机保存记录，未运行日期不冒充实时发现记录。");}));
            // _errors is replaced only when a full scan finishes, so outcome-only refreshes keep
            // the previous list.
            _actions.Controls.Add(Button("查看数据异常",delegate{TextDialog("本轮数据检查",_errors.Count==0?"本轮暂无数据异常记录。":string.Join("\r\n",_errors.ToArray()));}));
            // Checkboxes start from the saved book values. Their handlers are attached after
            // Checked is set, so no save fires here.
            _b1=Check("一买",_book.Buy1);_b2=Check("二买",_book.Buy2);_b3=Check("三买",_book.Buy3);
            _showSuspected=Check("显示疑似一买",_book.ShowSuspected);
            _technical=Check("只看量价精选",_book.OnlyTechnical);
            _mainBuild=Check("主力建仓",_book.OnlyMainBuild);
            _bottomCatch=Check("抄底",_book.OnlyBottomCatch);
            _watchOnly=Check("仅扫描自选股",_book.WatchOnly);
            _auto=Check("14:50疑似一买自动扫描",_book.AutoTail);
            _preAuto=Check("开盘前自动建一买观察池",_book.AutoPreMarket);
            _liveBig=Check("盘中大单确认监控",_book.LiveBigOrderConfirm);
            _pushBig=Check("候选一买大单共振推送",_book.PushBigOrderConfirm);
            _filters.Controls.AddRange(new Control[]{_b1,_b2,_b3,_showSuspected,_technical,_mainBuild,_bottomCatch,_watchOnly,_auto,_preAuto,_liveBig,_pushBig});
            _hint=Label("候选一买与K线一致；大单共振单独提示，正式一买以结构确认结果为准。",Color.FromArgb(90,100,120));
            _status=Label(_readFailed?"历史记录读取失败，已保留原文件，本轮暂停写入；可扫描并导出结果。":"点“扫描精选”获取数据；没有满足条件的股票不会硬凑。双击看K线，右键加入监控。",Color.FromArgb(30,80,135));
            _stats=Label("",Color.FromArgb(70,70,70));
            var top=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1,RowCount=3,Margin=new Padding(0)};
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            top.Controls.Add(_hint,0,0);top.Controls.Add(_status,0,1);top.Controls.Add(_stats,0,2);
            root.Controls.Add(_actions,0,0);root.Controls.Add(_filters,0,1);root.Controls.Add(top,0,2);root.Controls.Add(_list,0,4);
            // Caps label width to the client width, with a floor of 250, so long status text wraps
            // instead of widening the panel.
            Controls.Add(root);Resize+=delegate{int w=Math.Max(250,ClientSize.Width-24);_hint.MaximumSize=_status.MaximumSize=_stats.MaximumSize=new Size(w,0);};
            _list.ShowItemToolTips=true;_loading=false;
            // A 15-second tick lands many times inside each time window. The day markers and the
            // live throttle stop repeat runs.
            Render();_timer=new System.Windows.Forms.Timer();_timer.Interval=15000;_timer.Tick+=delegate{AutoTick(DateTime.Now);};_timer.Start();
        }
        static FlowLayoutPanel Flow(){return new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,WrapContents=true,Margin=new Padding(0)};}
        static Label Label(string text,Color color){return new Label{Text=text,ForeColor=color,AutoSize=true,Margin=new Padding(3,3,3,4),Dock=DockStyle.Top};}
        static Button Button(string text,Action action){
            var b=new Button{Text=text,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,MinimumSize=new Size(64,28),Margin=new Padding(3)};
            b.Click+=delegate{action();};return b;
        }
        /// <summary>
        /// Any change saves every checkbox state and redraws the table, unless the constructor is
        /// still running.
        /// </summary>
        CheckBox Check(string text,bool value){
            var b=new CheckBox{Text=text,Checked=value,AutoSize=true,Margin=new Padding(5,6,7,4)};
            b.CheckedChanged+=delegate{if(!_loading){Save();Render();}};return b;
        }
        /// <summary>
        /// Copies every checkbox into the book and writes it to disk. OnlyFund is always forced
        /// off. A failed write is shown in the status line and logged, but not thrown.
        /// </summary>
        void Save(){
            if(_loading||_readFailed)return;
            _book.Buy1=_b1.Checked;_book.Buy2=_b2.Checked;_book.Buy3=_b3.Checked;_book.ShowSuspected=_showSuspected.Checked;_book.OnlyTechnical=_technical.Checked;
            _book.OnlyMainBuild=_mainBuild.Checked;_book.OnlyBottomCatch=_bottomCatch.Checked;
            _book.OnlyFund=false;
            _book.AutoTail=_auto.Checked;_book.WatchOnly=_watchOnly.Checked;_book.AutoPreMarket=_preAuto.Checked;_book.LiveBigOrderConfirm=_liveBig.Checked;_book.PushBigOrderConfirm=_pushBig.Checked;
            try{_book.Save(_path);}catch(Exception e){_status.Text="保存精选记录失败："+e.Message+"；可导出表格。";ChanAlert.Core.ErrLog.Note("ChanSelect.Save",e);}
        }
        /// <summary>
        /// A row must match a ticked buy kind, and a suspected row needs "show suspected".
        /// Pre-market candidates skip the quality, trough and big-order filters.
        /// OnlyBigOrderConfirmed comes from the book, since no checkbox sets it here.
        /// </summary>
        IEnumerable<ChanSelectRecord> Filter(IEnumerable<ChanSelectRecord> source){
            return source.Where(r=>((r.KindId==1&&_b1.Checked)||(r.KindId==2&&_b2.Checked)||(r.KindId==3&&_b3.Checked))&&
                (!r.SuspectedBuy1||_showSuspected.Checked)&&(r.PreMarketCandidate||MatchesQualityFilter(r,_technical.Checked,_showSuspected.Checked))&&(r.PreMarketCandidate||MatchesTroughFilter(r,_mainBuild.Checked,_bottomCatch.Checked))&&(r.PreMarketCandidate||!_book.OnlyBigOrderConfirmed||r.BigOrderConfirmed));
        }
        /// <summary>
        /// Example: with onlyTechnical on, a non-technical suspected row passes only if
        /// showSuspected is true. With onlyTechnical off, every row passes.
        /// </summary>
        internal static bool MatchesQualityFilter(ChanSelectRecord row,bool onlyTechnical,bool showSuspected){
            return !onlyTechnical||row.Technical||(showSuspected&&row.SuspectedBuy1);
        }
        /// <summary>
        /// Picks book rows flagged as pre-market whose Day is today's date. The constructor uses
        /// this to restore today's pool after a restart.
        /// </summary>
        List<ChanSelectRecord> TodayPreMarketRows(){
            DateTime day=DateTime.Today;return _book.Records.Where(x=>x.PreMarketCandidate&&x.Day.Date==day).ToList();
        }
        /// <summary>
        /// A null scan gives an empty list. A book pre-market row is added only if no pre-market
        /// row with the same Code, KindId and Anchor date is already present.
        /// </summary>
        List<ChanSelectRecord> WithTodayPreMarket(IEnumerable<ChanSelectRecord> scanned){
            var rows=scanned==null?new List<ChanSelectRecord>():scanned.ToList();
            foreach(var row in TodayPreMarketRows())
                if(!rows.Any(x=>x.Code==row.Code&&x.KindId==row.KindId&&x.Anchor.Date==row.Anchor.Date&&x.PreMarketCandidate))rows.Add(row);
            return rows;
        }
        /// <summary>
        /// With neither box ticked, every row passes. With one ticked, the row needs that flag.
        /// With both ticked, either flag is enough.
        /// </summary>
        internal static bool MatchesTroughFilter(ChanSelectRecord row,bool mainBuild,bool bottomCatch){
            return !(mainBuild||bottomCatch)||(mainBuild&&row.MainBuild)||(bottomCatch&&row.BottomCatch);
        }
        /// <summary>
        /// Requires unlock, the option enabled, no run in progress, a weekday, a time from 14:50:05
        /// up to but not including 15:00, and no run yet today. Holidays are not checked here.
        /// </summary>
        public static bool CanAuto(DateTime now,bool unlocked,bool enabled,bool busy,string doneDay){return unlocked&&enabled&&!busy&&now.DayOfWeek!=DayOfWeek.Saturday&&now.DayOfWeek!=DayOfWeek.Sunday&&now.TimeOfDay>=new TimeSpan(14,50,5)&&now.TimeOfDay<new TimeSpan(15,0,0)&&doneDay!=now.ToString("yyyyMMdd");}
        /// <summary>
        /// Checks run in order. The pre-market build (8:55–9:20, once per book day) returns early.
        /// The live refresh does not set _busy, so an outcome or tail run can start in the same
        /// tick.
        /// </summary>
        internal void AutoTick(DateTime now){
            if(_unlocked()&&_book.AutoPreMarket&&!_busy&&now.TimeOfDay>=new TimeSpan(8,55,0)&&now.TimeOfDay<new TimeSpan(9,20,0)&&_book.PreMarketDay!=now.ToString("yyyyMMdd")){StartPreMarket(true);return;}
            if(_unlocked()&&_book.LiveBigOrderConfirm&&!_busy&&ChanBuy1Watch.IsLiveSession(now)&&_book.Records.Any(x=>x.PreMarketCandidate&&!x.LiveConfirmed&&x.Day.Date==now.Date))StartLive(now);
            // After 15:05, starts an outcome refresh only if some record is incomplete. The day
            // marker is set only when a refresh actually starts, so later ticks check again.
            if(_unlocked()&&!_busy&&now.TimeOfDay>=new TimeSpan(15,5,0)&&_outcomeDay!=now.ToString("yyyyMMdd")){
                if(_book.Records.Any(r=>!r.Complete)){_outcomeDay=now.ToString("yyyyMMdd");Start(true);return;}
            }
            // Reads the checkbox rather than _book.AutoTail, so the tail scan still follows the
            // box when saving is turned off.
            if(!CanAuto(now,_unlocked(),_auto.Checked,_busy,_autoDay))return;
            _autoDay=now.ToString("yyyyMMdd");Start(false);
        }
        void StartPreMarket(bool automatic){
            if(_busy||!_unlocked()){_status.Text="请先解锁【全功能版功能】后再建立盘前观察池。";return;}
            // Disables the controls that could start another run or change the filters while the
            // worker runs.
            _busy=true;_cancel=new ChanSelectScan.Stop();_run.Enabled=_preMarket.Enabled=_refresh.Enabled=_force.Enabled=_filters.Enabled=false;_stop.Enabled=true;
            _status.Text=automatic?"正在自动建立盘前疑似一买观察池…":"正在建立盘前疑似一买观察池…";
            // Copies control state and the watch list on the UI thread before the worker starts.
            var stop=_cancel;bool watchOnly=_watchOnly.Checked;List<string> watch=_watch();
            new Thread(delegate(){
                ChanSelectScan.Result result=null;string error="";
                // Streamed rows go into _current on the UI thread. A row is skipped when a
                // pre-market row with the same code is already there.
                try{result=ChanBuy1Watch.RunPreMarket(watchOnly,watch,stop,Post,delegate(ChanSelectRecord row){UiCall(delegate(){if(!_current.Any(x=>x.Code==row.Code&&x.PreMarketCandidate))_current.Add(row);Render();});});}
                catch(Exception e){error=e.Message;ChanAlert.Core.ErrLog.Note("ChanSelect.PreMarket",e);}
                UiCall(delegate(){_busy=false;_run.Enabled=_preMarket.Enabled=_refresh.Enabled=_force.Enabled=_filters.Enabled=true;_stop.Enabled=false;
                    if(error.Length>0){_status.Text="盘前观察池失败："+error;return;}
                    // The final rows replace _current, and MergePreMarket stores them under
                    // today's yyyyMMdd. On error, _current keeps the rows streamed so far.
                    _lastResult=result;_current=result.Rows;_book.MergePreMarket(result.Rows,DateTime.Today.ToString("yyyyMMdd"));
                    _status.Text="盘前观察池完成：疑似一买 "+result.Rows.Count+" 只；已启动盘中结构+公式+大单确认监控。";
                    Save();Render();});
            }){IsBackground=true,Name="ChanSelectPreMarket"}.Start();
        }
        /// <summary>
        /// Runs alongside scans, guarded only by _liveBusy and a 45-second throttle. Example: after
        /// a run at 10:00:00, the 10:00:30 tick is skipped (30 &lt; 45) and the 10:00:45 tick runs.
        /// </summary>
        void StartLive(DateTime now){
            if(_liveBusy||!_liveBig.Checked)return;
            if((now-_lastLiveRun).TotalSeconds<45)return;_lastLiveRun=now;_liveBusy=true;
            // Takes the snapshot on the UI thread. The worker then reads only this list.
            var rows=_book.Records.Where(x=>x.PreMarketCandidate&&!x.LiveConfirmed&&x.Day.Date==now.Date).ToList();
            new Thread(delegate(){
                var updates=new List<Tuple<ChanSelectRecord,ChanSelectRecord,string>>();
                // RefreshLive works on a clone, so book rows are not changed off the UI thread. A
                // notice is built only for a promoted row when pushing is on and LiveNotified is
                // still false, and the clone is marked so it pushes once. BigNet/10000 gives 万:
                // 1234567 shows as "123.5".
                try{foreach(var row in rows){if(row.LiveConfirmed)continue;var updated=row.Clone();string reason;bool promote=ChanBuy1Watch.RefreshLive(updated,now,out reason);if(reason.Length>0)Post(updated.Code+" 盘中确认暂未完成："+reason);string notice="";if(promote&&_book.PushBigOrderConfirm&&!row.LiveNotified){updated.LiveNotified=true;notice=updated.Name+"（"+updated.Code+"）候选笔一买·大单共振（日线未确认）；现价 "+updated.Entry.ToString("F2")+"；大单净额 "+(updated.BigNet/10000).ToString("F1")+"万；大单买 "+updated.BigBuyCount+"笔，卖 "+updated.BigSellCount+"笔；数据时间 "+updated.BigOrderAt.ToString("HH:mm");}updates.Add(Tuple.Create(row,updated,notice));}}
                catch(Exception e){ChanAlert.Core.ErrLog.Note("ChanSelect.LiveConfirm",e);}
                finally{_liveBusy=false;UiCall(delegate(){
                    // Runs from finally, so updates gathered before an exception are still handed
                    // to ChanSelectBook.CopyAll. Each notice overwrites the status and goes to
                    // PushSink.
                    foreach(var u in updates){ChanSelectBook.CopyAll(u.Item1,u.Item2);if(u.Item3.Length>0){_status.Text="盘中共振确认："+u.Item3;if(PushSink!=null)PushSink("缠论候选一买·大单共振",u.Item3);}}
                    Save();Render();
                });}
            }){IsBackground=true,Name="ChanSelectLiveConfirm"}.Start();
        }
        internal void Start(bool outcomesOnly){Start(outcomesOnly,false);}
        /// <summary>
        /// With outcomesOnly, no scan runs and only the stored records' outcomes are refreshed.
        /// With force, that flag is passed to ChanSelectScan.Run.
        /// </summary>
        internal void Start(bool outcomesOnly,bool force){
            if(_busy||!_unlocked()){_status.Text="请先解锁【全功能版功能】后再扫描。";return;}
            if(!outcomesOnly&&!_b1.Checked&&!_b2.Checked&&!_b3.Checked){_status.Text="请至少勾选一种买点。";return;}
            _busy=true;_cancel=new ChanSelectScan.Stop();_run.Enabled=_refresh.Enabled=_force.Enabled=_filters.Enabled=false;_stop.Enabled=true;
            var stop=_cancel;bool watchOnly=_watchOnly.Checked;List<string> watch=_watch();
            // Kept so a failed run can put the table back as it was.
            var previous=_current;
            // Clearing _lastResult stops Render from overwriting the status with the previous
            // run's summary while the scan is in flight.
            if(!outcomesOnly){_lastResult=null;_view.SelectedIndex=0;Render();}
            _status.Text=outcomesOnly?"正在后台更新次日表现…":"正在后台扫描，表内保留盘前观察池和上一轮结果；新候选会实时加入…";
            new Thread(delegate(){
                ChanSelectScan.Result result=null;string error="";
                try{
                    if(!outcomesOnly)result=ChanSelectScan.Run(watchOnly,watch,stop,Post,force,delegate(ChanSelectRecord row){
                        // Deduplicates on Code, KindId and Anchor date among non-pre-market rows,
                        // so the pre-market pool and scan hits can list the same stock side by
                        // side.
                        UiCall(delegate(){if(!_current.Any(x=>x.Code==row.Code&&x.KindId==row.KindId&&x.Anchor.Date==row.Anchor.Date&&!x.PreMarketCandidate))_current.Add(row);
                            if(_view.SelectedIndex==0)Render();});
                    });
                    // Outcomes are refreshed first for the new rows, then for the whole history.
                    // Each step is skipped once a stop is requested.
                    if(result!=null&&!stop.Requested)ChanSelectScan.RefreshOutcomes(result.Rows,stop,Post);
                    if(!stop.Requested)ChanSelectScan.RefreshOutcomes(_book.Records,stop,Post);
                }
                catch(Exception ex){error=ex.Message;ChanAlert.Core.ErrLog.Note("ChanSelect.Scan",ex);}
                UiCall(delegate(){ _busy=false;_run.Enabled=_refresh.Enabled=_force.Enabled=_filters.Enabled=true;_stop.Enabled=false;
                    // On error, the snapshot taken before the run is restored, which drops any
                    // rows streamed during it.
                    if(error.Length>0){_current=previous;Render();_status.Text="本轮未完成："+error+"；保留上次结果。";return;}
                    if(result!=null){
                        _lastResult=result;
                        // 后台补录或用户刷新若返回不含盘前核心字段的行，不得用它覆盖盘前观察池。
                        _current=WithTodayPreMarket(result.Rows);
                        // A cancelled scan still shows its rows but is not merged, so partial
                        // results never reach history.
                        _errors=result.Errors;_view.SelectedIndex=0;if(!result.Cancelled)_book.Merge(result.Rows);
                        _status.Text=ResultText(result,Filter(_current).Count());
                    }else _status.Text=stop.Requested?"已停止后续表现刷新。":"次日表现更新完成；未收盘/缺行情记录继续等待。";
                    // Render runs after the status is set, and while idle it rewrites the status
                    // from _lastResult with the filtered count.
                    Save();Render();});
            }){IsBackground=true,Name="ChanSelectCoordinator"}.Start();
        }
        /// <summary>
        /// BeginInvoke only queues the work. Calls made after disposal, or before the handle
        /// exists, are dropped, and the InvalidOperationException from a handle race is swallowed.
        /// </summary>
        void UiCall(Action action){try{if(!IsDisposed&&IsHandleCreated)BeginInvoke(action);}catch(InvalidOperationException){}}
        void Post(string text){UiCall(delegate(){_status.Text=text;});}
        /// <summary>
        /// A zero or negative price shows as a dash.
        /// </summary>
        static string Price(double p){return p>0?p.ToString("F2"):"—";}
        /// <summary>
        /// selected is the count after the current filters, which can be smaller than r.Rows.Count.
        /// When it is zero but rows exist, the text suggests which boxes to change.
        /// </summary>
        internal static string ResultText(ChanSelectScan.Result r,int selected){
            string a=(r.Cancelled?"已停止（部分结果不记历史）。":r.Cached?"已读取同一14:50快照。":"完成。")+r.Note+"范围"+r.Pool+"只；近期买点"+r.RecentBuys+"只（旧提示"+r.OldBuys+"）；疑似一买"+r.Suspected+"只；本轮候选"+r.Rows.Count+"只；精选通过"+r.Rows.Count(x=>x.Technical)+"只；当前显示"+selected+"只；缺数据"+r.Missing+"只；用时"+r.Seconds.ToString("F1")+"秒。截止 "+r.Cutoff.ToString("MM-dd HH:mm")+"。";
            if(r.Rows.Count==0)a+=r.Missing>0?"有效数据中未找到疑似一买或当天新买点，缺数据的股票尚未判定；可查看数据异常或重新取数。":"本轮没有疑似一买或当天新买点，不硬凑股票。";
            else if(selected==0)a+="已有候选但未通过当前勾选；勾选显示疑似一买，或取消量价精选/主力建仓/抄底可查看原因。";
            if(r.LatePool>0)a+="另有"+r.LatePool+"只截至判断时尚未入池，已排除。";
            if(r.BackupDaily>0)a+="日线备用数据已补齐（"+r.BackupDaily+"只，前复权）。";
            if(r.Cached)a+="快照保存于"+r.SavedAt.ToString("HH:mm:ss")+"，有效10分钟；‘重新取数’可重查。";
            return a;
        }
        void Render(){
            if(_loading||_stats==null)return;
            var source=_view.SelectedIndex==0?_current:_book.Records;
            // Newest Day first, then more passed checks, then smaller Gap, then code, so the order
            // is stable for equal rows.
            var shown=Filter(source).OrderByDescending(x=>x.Day).ThenByDescending(x=>x.Passed).ThenBy(x=>x.Gap).ThenBy(x=>x.Code).ToList();
            if(!_busy&&_lastResult!=null&&_view.SelectedIndex==0)_status.Text=ResultText(_lastResult,shown.Count);
            _list.BeginUpdate();try{_list.Items.Clear();
                foreach(var r in shown){
                    // Source label precedence: formal confirmation, then live big-order resonance,
                    // then the pre-market signal state, then tail, then intraday preview. A tail
                    // row first seen at 15:02 on its own day, or on any later day, is labeled as a
                    // replay.
                    string source2=r.FormalConfirmed?"正式笔"+ChanAlert.Core.Signal.KindName((ChanAlert.Core.SignalKind)r.KindId):(r.LiveConfirmed?"候选笔一买·大单共振":((r.PreMarketCandidate&&!string.IsNullOrEmpty(r.SignalState))?r.SignalState:(r.Tail?(r.FirstSeen.Date>r.Day||r.FirstSeen.TimeOfDay>=new TimeSpan(15,0,0))?"尾盘回放":"尾盘观察":"盘中预览")));
                    // Cell order must match the columns the caller defined on the ListView. The
                    // check count is out of 3 for suspected rows and out of 7 otherwise. Next-day
                    // red compares against DayClose, and net close shows only when the record is
                    // complete and sellable.
                    var item=new ListViewItem(new[]{source2,r.Code,r.Name,IndustryMap.Text(r.Code),r.Kind,r.Day.ToString("MM-dd"),r.Anchor.ToString("MM-dd"),r.Cutoff.ToString("HH:mm"),Price(r.Reference),r.Entry>0?Price(r.Entry):r.EntryState,r.Passed+(r.SuspectedBuy1?"/3":"/7"),TroughText(r),r.Gap.ToString("F2")+"%",r.VolumeRatio.ToString("F2")+"倍",r.LiveConfirmed?(r.BigNet/10000).ToString("F1")+"万 / "+r.BigOrderAt.ToString("HH:mm"):(!r.PreMarketCandidate?(r.HasFund?((r.MainNet/10000).ToString("F1")+"万 / "+r.FundAt.ToString("HH:mm")):"缺数据"):(!r.BigOrderConfirmed?"待大单确认":((r.BigNet/10000).ToString("F1")+"万 / "+r.BigOrderAt.ToString("HH:mm")))),r.Reason,r.NextDay==DateTime.MinValue?"待下一交易日":r.NextDay.ToString("MM-dd"),r.Complete?(r.NextHigh>r.DayClose?"是":"否"):"待完成",r.Complete?(r.NextClose>r.DayClose?"是":"否"):"待完成",r.Complete&&r.Sellable?r.NetClose.ToString("+0.00;-0.00;0.00")+"%":"—",r.Outcome,r.FirstSeen.ToString("MM-dd HH:mm:ss")});
                    // Tag carries the stock code. Rows that pass the technical screen are drawn in
                    // the darker red.
                    item.Tag=r.Code;item.ForeColor=r.Technical?Color.FromArgb(150,45,30):Color.FromArgb(85,85,85);
                    item.ToolTipText=r.Name+" "+r.Code+"\r\n"+r.Reason+"\r\n建仓/抄底："+TroughText(r)+"\r\n信号状态："+(string.IsNullOrEmpty(r.SignalState)?r.Kind:r.SignalState)+"\r\n原始信号日 "+r.Anchor.ToString("yyyy-MM-dd")+(r.PreMarketCandidate?"\r\n盘前观察池基准日 "+r.SetupDay.ToString("yyyy-MM-dd")+"；公式"+(r.FormulaConfirmed?"已通过":"待确认")+"；大单"+(r.BigOrderConfirmed?"已确认":"待确认"):"")+"；本机首次扫描 "+r.FirstSeen.ToString("yyyy-MM-dd HH:mm:ss")+"\r\n"+r.EntryState+"；"+r.Outcome+"\r\n日线来源："+r.DailySource;
                    _list.Items.Add(item);
                }
            }finally{_list.EndUpdate();}
            // Statistics always come from the filtered full history, whichever view is selected.
            _stats.Text=ChanSelectScan.Statistics(Filter(_book.Records));
        }
        static string TroughText(ChanSelectRecord r){if(r.MainBuild&&r.BottomCatch)return"主力建仓+抄底";if(r.BottomCatch)return"抄底";if(r.MainBuild)return"主力建仓";return"—";}
        /// <summary>
        /// Exports exactly what the table shows, meaning the current view after filters, not the
        /// underlying records. The file is UTF-8 with a byte-order mark.
        /// </summary>
        void Export(){
            using(var dlg=new SaveFileDialog{Filter="CSV表格|*.csv",FileName="缠论选股精选_"+DateTime.Now.ToString("yyyyMMdd_HHmm")+".csv"}){
                if(dlg.ShowDialog(this)!=DialogResult.OK)return;
                try{
                    var lines=new List<string>();
                    lines.Add(string.Join(",",_list.Columns.Cast<ColumnHeader>().Select(c=>Csv(c.Text)).ToArray()));
                    foreach(ListViewItem item in _list.Items)lines.Add(string.Join(",",item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c=>Csv(c.Text)).ToArray()));
                    File.WriteAllLines(dlg.FileName,lines.ToArray(),new UTF8Encoding(true));
                    _status.Text="已导出当前显示的 "+_list.Items.Count+" 条记录。";
                }catch(Exception ex){_status.Text="导出失败："+ex.Message;}
            }
        }
        /// <summary>
        /// Every field is quoted, and inner quotes are doubled: a"b becomes "a""b". Null becomes an
        /// empty quoted field.
        /// </summary>
        static string Csv(string text){return "\""+(text??"").Replace("\"","\"\"")+"\"";}
        void TextDialog(string title,string text){
            using(var dlg=new Form{Text=title,Size=new Size(760,560),StartPosition=FormStartPosition.CenterParent,MinimizeBox=false}){
                dlg.Controls.Add(new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Text=text,BackColor=Color.White,Font=new Font("Microsoft YaHei UI",10)});
                dlg.ShowDialog(this);
            }
        }
        /// <summary>
        /// Asks any running scan to stop and disposes the timer. Worker threads are not joined, and
        /// their later callbacks are dropped by UiCall.
        /// </summary>
        protected override void Dispose(bool disposing){if(disposing){if(_cancel!=null)_cancel.Requested=true;if(_timer!=null)_timer.Dispose();}base.Dispose(disposing);}
    }
}
