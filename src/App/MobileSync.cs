/*
 * Pushes a snapshot of desktop panel data to a remote mobile service as hand-built JSON over
 * HTTPS. A WinForms timer calls SyncNow every ten seconds. On the UI thread, CaptureSnapshot reads
 * the panels into ready-made JSON fragments. A background thread then adds the report, sends a
 * heartbeat and posts the snapshot, each request carrying the bearer token that CreatePair
 * obtained. The token is kept on disk encrypted for the current Windows user and is cleared when a
 * failure says the desktop credential has expired. Status text goes out through SetStatus to the
 * StatusChanged callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ChanAlert.Core;
using ChanAlert.Data;

namespace ChanAlert.App
{
    // 桌面端向手机服务推送快照；快照拼装与网络 I/O 在后台线程执行。
    public sealed class MobileSync : IDisposable
    {
        /// <summary>
        /// Base address for every endpoint; each request appends a path such as /desktop/pair or
        /// /desktop/snapshot.
        /// </summary>
        public const string ApiBase = "https://m.quant-sync.example/api/mobile";
        private readonly AppConfig _cfg;
        private readonly TodayWatchPanel _today;
        private readonly BandPanel _band;
        private readonly ChanMonitor _monitor;
        private readonly ScanPanel _scan;
        private readonly Ma108Panel _ma108;
        private readonly System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Volatile because the worker thread reads it to stop after Dispose.
        /// </summary>
        private volatile bool _disposed;
        /// <summary>
        /// Upload gate holding 0 or 1, changed only through Interlocked; every exit path of SyncNow
        /// and its worker sets it back to 0.
        /// </summary>
        private int _uploading;
        /// <summary>
        /// Can be invoked from the worker thread as well as the UI thread, so a handler that
        /// touches controls runs on whichever thread reported.
        /// </summary>
        public Action<string, bool> StatusChanged;
        public string LastStatus { get; private set; }
        public bool MobileBound { get; private set; }
        public bool HasDesktopToken { get { return !string.IsNullOrEmpty(_desktopToken); } }
        /// <summary>
        /// An empty string means not paired. The worker compares its captured copy against this
        /// field to notice a re-pair or a cleared token.
        /// </summary>
        private string _desktopToken = "";

        public MobileSync(AppConfig cfg, TodayWatchPanel today, BandPanel band, ChanMonitor monitor, ScanPanel scan, Ma108Panel ma108)
        {
            _cfg = cfg; _today = today; _band = band; _monitor = monitor; _scan = scan; _ma108 = ma108;
            // Loaded before the timer starts so that the first tick can already sync with a saved
            // pairing.
            _desktopToken = LoadToken();
            LastStatus = HasDesktopToken ? "等待同步" : "手机选股独立运行；电脑数据同步未连接";
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 10000;
            // A WinForms timer ticks on the UI thread, which CaptureSnapshot needs because it
            // reads panel state.
            _timer.Tick += delegate { SyncNow(); };
            _timer.Start();
        }

        /// <summary>
        /// Runs synchronously on the caller's thread. It needs a card from NetAuth and posts the
        /// card, the machine id and the scan password hash. On failure it returns a result with Ok
        /// false and a Message; on success the token is stored and the pairing details are copied
        /// into the result.
        /// </summary>
        public PairResult CreatePair()
        {
            var result = new PairResult();
            string card = NetAuth.CurrentCard();
            if (string.IsNullOrEmpty(card))
            {
                result.Message = "当前没有可用卡号。请使用正式卡号版登录后再连接电脑数据同步。";
                return result;
            }
            // A null config sends an empty quantHash rather than failing.
            string body = "{\"card\":" + Q(card) + ",\"machine\":" + Q(NetAuth.MachineId()) + ",\"quantHash\":" + Q(_cfg == null ? "" : _cfg.ScanPasswordHash) + ",\"appVersion\":" + Q("2.5.100") + "}";
            try
            {
                string raw = Request("POST", ApiBase + "/desktop/pair", body, "");
                if (!MiniJson.Bool(raw, "ok")) { result.Message = MessageOf(raw, "连接电脑数据同步失败"); return result; }
                string token = MiniJson.Str(raw, "desktopToken");
                if (string.IsNullOrEmpty(token)) { result.Message = "服务器没有返回电脑凭证。"; return result; }
                // The token is replaced in memory and on disk before the rest of the reply is
                // read. A worker still using the old token then sees the mismatch and stops.
                _desktopToken = token; SaveToken(token);
                result.Ok = true;
                result.Code = MiniJson.Str(raw, "code");
                result.BindUrl = MiniJson.Str(raw, "bindUrl");
                result.ExpiresIn = MiniJson.Int(raw, "expiresIn");
                result.MobileBound = MiniJson.Bool(raw, "mobileBound");
                MobileBound = result.MobileBound;
                SetStatus("电脑数据同步已连接", true);
                return result;
            }
            catch (Exception ex) { result.Message = ShortError(ex); SetStatus("电脑数据同步连接失败：" + result.Message, false); return result; }
        }

        /// <summary>
        /// Does nothing when disposed, unpaired, or when an earlier upload is still running.
        /// </summary>
        public void SyncNow()
        {
            if (_disposed || string.IsNullOrEmpty(_desktopToken)) return;
            // Sets the gate to 1 only if it was 0. Two requests of up to 15 s each can outlast the
            // 10 s interval, so overlapping ticks are dropped, not queued.
            if (Interlocked.CompareExchange(ref _uploading, 1, 0) != 0) return;
            // Copied so the whole worker run uses one credential and can tell if pairing changed
            // meanwhile.
            string token = _desktopToken;
            SyncSnapshot captured;
            // The capture must stay on the calling (UI) thread. If it throws, the gate is released
            // here because no worker will run.
            try { captured = CaptureSnapshot(); }
            catch (Exception ex) { Interlocked.Exchange(ref _uploading, 0); SetStatus("整理手机数据失败：" + ex.Message, false); return; }
            // The worker's catch clears the stored token only if the failure text contains the
            // expired-credential phrase and the token is still the current one, so a fresh pairing
            // made during the upload survives. Its finally releases the gate.
            var worker = new Thread(delegate()
            {
                try
                {
                    if (_disposed) return;
                    // Serializing here also loads the close report through ReportJson, so that
                    // file read happens off the UI thread.
                    string snapshot = BuildSnapshotJson(captured);
                    string hb = Request("POST", ApiBase + "/desktop/heartbeat", "{\"card\":" + Q(NetAuth.CurrentCard()) + "}", token);
                    if (!MiniJson.Bool(hb, "ok")) throw new Exception(MessageOf(hb, "电脑心跳失败"));
                    // After the heartbeat, a dispose or re-pair abandons the run so no snapshot is
                    // posted under a stale token.
                    if (_disposed || token != _desktopToken) return;
                    MobileBound = MiniJson.Bool(hb, "mobileBound");
                    string raw = Request("POST", ApiBase + "/desktop/snapshot", "{\"snapshot\":" + snapshot + "}", token);
                    if (!MiniJson.Bool(raw, "ok")) throw new Exception(MessageOf(raw, "数据同步失败"));
                    SetStatus("已同步 " + DateTime.Now.ToString("HH:mm:ss") + (MobileBound ? " · 手机端已登录" : " · 手机端尚未登录"), true);
                }
                catch (Exception ex) { var short2 = ShortError(ex); if (token == _desktopToken && short2.IndexOf("电脑凭证已失效") >= 0) { _desktopToken = ""; SaveToken(""); } SetStatus("手机同步失败：" + short2, false); }
                finally { Interlocked.Exchange(ref _uploading, 0); }
            });
            // A background thread does not keep the process alive if a request hangs at exit.
            worker.IsBackground = true; worker.Name = "MobileSync";
            // If Start throws, the worker's finally never runs, so the gate is released here
            // instead.
            try { worker.Start(); }
            catch (Exception ex) { Interlocked.Exchange(ref _uploading, 0); SetStatus("启动手机同步失败：" + ShortError(ex), false); }
        }

        /// <summary>
        /// Returns an empty string on success and a message otherwise. It blocks the caller for up
        /// to the request timeouts. It keeps the desktop token and only marks the phone as unbound.
        /// </summary>
        public string Unbind()
        {
            if (string.IsNullOrEmpty(_desktopToken)) return "当前没有已绑定的手机。";
            try
            {
                string raw = Request("POST", ApiBase + "/desktop/unbind", "{}", _desktopToken);
                if (!MiniJson.Bool(raw, "ok")) return MessageOf(raw, "解绑失败");
                MobileBound = false;
                SetStatus("手机已解绑，原手机会话已失效", true);
                return "";
            }
            catch (Exception ex) { return ShortError(ex); }
        }

        // 所有 WinForms 状态在 UI 线程读取；后台线程只操作这里返回的快照。
        private SyncSnapshot CaptureSnapshot()
        {
            // Each missing panel or empty market cache becomes null or an empty collection, so the
            // JSON builders below always get a list and a dictionary.
            MarketWatchOverview today = _today == null ? null : _today.MobileOverview();
            List<BandPanel.HoldingSnapshot> holdings = _band == null ? new List<BandPanel.HoldingSnapshot>() : _band.SnapshotRows();
            List<TapeRow> signalRows = _monitor == null ? new List<TapeRow>() : _monitor.TapeSnapshot();
            Dictionary<string, Tdx7709.Snap> market = MarketSnapshot.PeekCached();
            if (market == null) market = new Dictionary<string, Tdx7709.Snap>();
            // All fragments are finished strings, so the worker never reads live panel objects.
            // UpdatedAt is local time with no offset.
            return new SyncSnapshot {
                UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Today = TodayJson(today),
                Sectors = SectorsJson(today),
                Holdings = HoldingsJson(holdings),
                Signals = SignalsJson(signalRows, market)
            };
        }

        /// <summary>
        /// Schema is a bare number. The report is read at this point, not at capture time.
        /// </summary>
        private static string BuildSnapshotJson(SyncSnapshot captured)
        {
            var sb = new StringBuilder(64 * 1024);
            sb.Append('{');
            // Only the first field passes comma false; every later field passes true, and this
            // holds the same way in every builder in this class.
            Add(sb, "schema", "1", false);
            Add(sb, "appVersion", Q("2.5.100"), true);
            Add(sb, "updatedAt", Q(captured.UpdatedAt), true);
            Add(sb, "today", captured.Today, true);
            Add(sb, "sectors", captured.Sectors, true);
            Add(sb, "holdings", captured.Holdings, true);
            Add(sb, "signals", captured.Signals, true);
            Add(sb, "report", ReportJson(), true);
            sb.Append('}');
            return sb.ToString();
        }

        private static string TodayJson(MarketWatchOverview o)
        {
            // A missing overview is sent as an empty object rather than null.
            if (o == null) return "{}";
            var sb = new StringBuilder();
            sb.Append('{');
            Add(sb, "state", Q(o.State), false);
            Add(sb, "phase", Q(o.Phase), true);
            Add(sb, "rhythm", Q(o.Rhythm), true);
            Add(sb, "risk", Q(o.Risk), true);
            // Temperature is null when no market samples were taken, so the phone does not show a
            // zero.
            Add(sb, "temperature", o.SnapshotCount > 0 ? o.Temperature.ToString(CultureInfo.InvariantCulture) : "null", true);
            Add(sb, "amountComparison", Q(o.AmountComparison), true);
            Add(sb, "todayAmountYi", N(o.TotalAmountYi), true);
            Add(sb, "yesterdayAmountYi", N(o.YesterdayAmountYi), true);
            Add(sb, "projectedAmountYi", N(o.ProjectedAmountYi), true);
            Add(sb, "projectedVsYesterdayPct", N(o.ProjectedVsYesterdayPct), true);
            // Projected minus yesterday, or null when yesterday's amount is not positive; for
            // example, projected 9500 and yesterday 9000 give 500.
            Add(sb, "amountChangeYi", o.YesterdayAmountYi > 0 ? N(o.ProjectedAmountYi - o.YesterdayAmountYi) : "null", true);
            Add(sb, "hasPreviousSameTimeAmount", o.HasPreviousSameTimeAmount ? "true" : "false", true);
            Add(sb, "previousSameTimeDay", Q(o.PreviousSameTimeDay == DateTime.MinValue ? "" : o.PreviousSameTimeDay.ToString("yyyy-MM-dd")), true);
            Add(sb, "previousSameTimeAt", Q(o.PreviousSameTimeAt == DateTime.MinValue ? "" : o.PreviousSameTimeAt.ToString("yyyy-MM-dd HH:mm")), true);
            Add(sb, "previousSameTimeAmountYi", o.HasPreviousSameTimeAmount ? N(o.PreviousSameTimeAmountYi) : "null", true);
            Add(sb, "sameTimeAmountChangeYi", o.HasPreviousSameTimeAmount ? N(o.SameTimeAmountChangeYi) : "null", true);
            Add(sb, "sameTimeAmountChangePct", o.HasPreviousSameTimeAmount ? N(o.SameTimeAmountChangePct) : "null", true);
            Add(sb, "sameTimeComparisonLabel", Q("较前一日此时"), true);
            Add(sb, "amountScope", Q("沪深两市"), true);
            // The amount counts as projected only when the data is from the calculation day and
            // inside 9:30 up to but not including 15:00. A 10:15 reading gives true; a 15:00
            // reading gives false and the label "compared with the previous trading day".
            bool amountProjected = o.DataTime.Date == o.CalculatedAt.Date && o.DataTime.TimeOfDay >= new TimeSpan(9, 30, 0) && o.DataTime.TimeOfDay < new TimeSpan(15, 0, 0);
            Add(sb, "amountProjected", amountProjected ? "true" : "false", true);
            Add(sb, "amountComparisonLabel", Q(amountProjected ? "预计较上日全天" : "较上一交易日"), true);
            Add(sb, "amountDay", Q(o.DataTime == DateTime.MinValue ? "" : o.DataTime.ToString("yyyy-MM-dd")), true);
            Add(sb, "turnStrong", Q(o.TurnStrong), true);
            Add(sb, "turnWeak", Q(o.TurnWeak), true);
            Add(sb, "upCount", o.UpCount.ToString(CultureInfo.InvariantCulture), true);
            Add(sb, "downCount", o.DownCount.ToString(CultureInfo.InvariantCulture), true);
            Add(sb, "flatCount", o.FlatCount.ToString(CultureInfo.InvariantCulture), true);
            Add(sb, "medianPct", N(o.MedianPct), true);
            Add(sb, "sampleCount", o.SnapshotCount.ToString(CultureInfo.InvariantCulture), true);
            Add(sb, "scoreVersion", Q("desktop-five-factor-v1"), true);
            Add(sb, "scoreNote", Q("规则温度，非涨跌预测；当前为电脑可选同步数据"), true);
            var factors = new StringBuilder("[");
            // Weights are matched to factors by position and add up to 100. Any factor after the
            // fifth gets weight 0.
            int[] weights = new int[] { 25, 25, 20, 20, 10 };
            for (int i = 0; i < o.Factors.Count; i++)
            {
                if (i > 0) factors.Append(',');
                MarketWatchFactor f = o.Factors[i];
                factors.Append('{');
                Add(factors, "name", Q(f.Name), false);
                Add(factors, "score", f.Score.ToString(CultureInfo.InvariantCulture), true);
                Add(factors, "weight", (i < weights.Length ? weights[i] : 0).ToString(CultureInfo.InvariantCulture), true);
                Add(factors, "summary", Q(f.Summary), true);
                factors.Append('}');
            }
            factors.Append(']');
            Add(sb, "factors", factors.ToString(), true);
            // Falls back to CalculatedAt when DataTime was never set.
            Add(sb, "dataTime", Q((o.DataTime == DateTime.MinValue ? o.CalculatedAt : o.DataTime).ToString("yyyy-MM-dd HH:mm:ss")), true);
            sb.Append('}');
            return sb.ToString();
        }

        private static string SectorsJson(MarketWatchOverview o)
        {
            var sb = new StringBuilder("[");
            if (o != null && o.Sectors != null)
            {
                // At most the first 12 sectors, in the order the overview already holds them.
                int n = Math.Min(12, o.Sectors.Count);
                for (int i = 0; i < n; i++)
                {
                    SectorStrength s = o.Sectors[i];
                    if (i > 0) sb.Append(',');
                    sb.Append('{');
                    Add(sb, "rank", s.Rank.ToString(CultureInfo.InvariantCulture), false);
                    Add(sb, "name", Q(s.Name), true);
                    Add(sb, "score", N(s.Score), true);
                    Add(sb, "state", Q(s.State), true);
                    Add(sb, "structure", Q(s.Structure), true);
                    Add(sb, "canParticipate", s.CanParticipate ? "true" : "false", true);
                    // UpRatio is a fraction and is sent as a percent: 0.625 becomes 62.5.
                    Add(sb, "upRatio", N(s.UpRatio * 100), true);
                    Add(sb, "medianPct", N(s.MedianPct), true);
                    Add(sb, "consecutive", s.ConsecutiveStrong.ToString(CultureInfo.InvariantCulture), true);
                    Add(sb, "leader1", Q(s.Leader1 == null ? "-" : s.Leader1.Display), true);
                    Add(sb, "leader2", Q(s.Leader2 == null ? "-" : s.Leader2.Display), true);
                    Add(sb, "leader3", Q(s.Leader3 == null ? "-" : s.Leader3.Display), true);
                    sb.Append('}');
                }
            }
            sb.Append(']');
            return sb.ToString();
        }

        private static string HoldingsJson(List<BandPanel.HoldingSnapshot> rows)
        {
            var sb = new StringBuilder("[");
            // Null rows are skipped. The comma is decided by the buffer length instead of i, so a
            // skipped first row does not leave a leading comma.
            for (int i = 0; i < rows.Count; i++)
            {
                BandPanel.HoldingSnapshot r = rows[i];
                if (r == null) continue;
                if (sb.Length > 1) sb.Append(',');
                sb.Append('{');
                Add(sb, "code", Q(ShortCode(r.Code)), false);
                Add(sb, "name", Q(r.Name), true);
                Add(sb, "price", N(r.Price), true);
                Add(sb, "changePct", N(r.ChangePct), true);
                Add(sb, "cost", N(r.Cost), true);
                Add(sb, "quantity", N(r.Qty), true);
                Add(sb, "profitPct", N(r.ProfitPct), true);
                Add(sb, "hasQuote", r.HasQuote ? "true" : "false", true);
                Add(sb, "adviceLevel", r.AdviceLevel.ToString(CultureInfo.InvariantCulture), true);
                Add(sb, "advice", Q(r.AdviceTitle), true);
                Add(sb, "period", Q(r.AdvicePeriod), true);
                Add(sb, "support", N(r.Support), true);
                Add(sb, "resist", N(r.Resist), true);
                Add(sb, "stopPrice", N(r.StopPrice), true);
                Add(sb, "target1", N(r.Target1), true);
                Add(sb, "downsideAction", Q(r.DownsideAction), true);
                Add(sb, "strengthCondition", Q(r.StrengthCondition), true);
                Add(sb, "mainBasis", Q(r.MainBasis), true);
                Add(sb, "dataTime", Q(r.DataTime), true);
                Add(sb, "tradeState", Q(r.TradeState), true);
                Add(sb, "tradeNote", Q(r.TradeNote), true);
                Add(sb, "tradeHighPrice", N(r.TradeHighPrice), true);
                Add(sb, "tradeLowPrice", N(r.TradeLowPrice), true);
                Add(sb, "tradeConfirmed", r.TradeConfirmed ? "true" : "false", true);
                var logs = new StringBuilder("[");
                // Same skip-and-comma rule as the outer holdings loop.
                for (int j = 0; j < r.TradeLogs.Count; j++)
                {
                    BandPanel.HoldingSnapshot.TradeLogSnapshot log = r.TradeLogs[j];
                    if (log == null) continue;
                    if (logs.Length > 1) logs.Append(',');
                    logs.Append('{');
                    Add(logs, "time", Q(log.Time), false);
                    Add(logs, "state", Q(log.State), true);
                    Add(logs, "price", N(log.Price), true);
                    Add(logs, "note", Q(log.Note), true);
                    Add(logs, "manual", log.Manual ? "true" : "false", true);
                    logs.Append('}');
                }
                logs.Append(']');
                Add(sb, "tradeLogs", logs.ToString(), true);
                sb.Append('}');
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Keeps rows that are not suspicious, were signalled on today's date, and whose period and
        /// kind the config shows. It sends the newest 150 and adds each one's move since the
        /// signal, measured against the cached market price.
        /// </summary>
        private string SignalsJson(List<TapeRow> rows, Dictionary<string, Tdx7709.Snap> market)
        {
            var shown = new List<TapeRow>();
            for (int i = 0; i < rows.Count; i++)
            {
                TapeRow r = rows[i];
                if (r == null || r.Suspicious) continue;
                if (r.SignalTime.Date != DateTime.Now.Date || !_cfg.IsPeriodShown(r.P) || !_cfg.IsSignalShown(r.Kind)) continue;
                shown.Add(r);
            }
            // Descending by SignalTime, so the 150-row cap keeps the latest signals.
            shown.Sort(delegate(TapeRow a, TapeRow b) { return b.SignalTime.CompareTo(a.SignalTime); });
            var sb = new StringBuilder("[");
            int n = Math.Min(150, shown.Count);
            for (int i = 0; i < n; i++)
            {
                TapeRow r = shown[i];
                Tdx7709.Snap snap;
                // Market keys carry an exchange prefix, so bare six-digit codes are normalized
                // first. A missing key leaves snap null.
                market.TryGetValue(NormalizeCode(r.Code), out snap);
                // Percent move from the signal price to the current price, e.g. signal 10.00 and
                // current 10.50 give 5. It is 0 when either price is missing or non-positive.
                double performance = r.Price > 0 && snap != null && snap.Price > 0 ? (snap.Price / r.Price - 1) * 100 : 0;
                if (i > 0) sb.Append(',');
                sb.Append('{');
                Add(sb, "code", Q(ShortCode(r.Code)), false);
                Add(sb, "name", Q(r.Name), true);
                Add(sb, "period", Q(r.Period), true);
                Add(sb, "signal", Q(Signal.KindName(r.Kind)), true);
                Add(sb, "direction", Q(r.Direction), true);
                Add(sb, "price", N(r.Price), true);
                Add(sb, "performance", N(performance), true);
                Add(sb, "detail", Q(r.Detail), true);
                Add(sb, "signalTime", Q(r.SignalTime.ToString("yyyy-MM-dd HH:mm:ss")), true);
                Add(sb, "arrivedAt", Q(r.ArrivedAt.ToString("yyyy-MM-dd HH:mm:ss")), true);
                sb.Append('}');
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Collects chan and ma108 rows capped at 120 and quant rows capped at 40, each mapped
        /// through PickRows into one object.
        /// </summary>
        private string SelectJson()
        {
            List<string[]> chan = _scan == null ? new List<string[]>() : _scan.MobileChanRows(120);
            List<string[]> ma108 = _ma108 == null ? new List<string[]>() : _ma108.MobileRows(120);
            List<string[]> quant = _scan == null ? new List<string[]>() : _scan.MobileQuantRows(40);
            return "{\"chan\":" + PickRows(chan, "chan") + ",\"ma108\":" + PickRows(ma108, "ma108") + ",\"quant\":" + PickRows(quant, "quant") + "}";
        }
        /// <summary>
        /// Each kind has its own column layout; any kind other than chan or ma108 is read as the
        /// quant layout. Out-of-range columns read as empty through At, and rows without a code are
        /// skipped.
        /// </summary>
        private static string PickRows(List<string[]> rows, string kind)
        {
            var sb = new StringBuilder("[");
            for (int i = 0; i < rows.Count; i++)
            {
                string[] r = rows[i]; string code, name, industry, signal, priceText, changeText, time, detail;
                if (kind == "chan") { code = At(r, 1); name = At(r, 2); industry = At(r, 3); signal = At(r, 0); priceText = At(r, 4); changeText = At(r, 5); time = At(r, 6); detail = At(r, 10) + (At(r, 12).Length > 0 ? " · " + At(r, 12) : ""); }
                else if (kind == "ma108") { code = At(r, 0); name = At(r, 1); industry = At(r, 2); signal = At(r, 3); priceText = At(r, 6); changeText = At(r, 11); time = At(r, 4); detail = "距今 " + At(r, 5) + " 天 · 最深回踩 " + At(r, 12) + "% · 量能 " + At(r, 13); }
                else { code = At(r, 2); name = At(r, 3); industry = At(r, 4); signal = At(r, 0) + " 今日精选"; priceText = At(r, 6); changeText = At(r, 7); time = DateTime.Now.ToString("HH:mm"); detail = "得分 " + At(r, 1) + " · 竞价 " + At(r, 5) + " · " + At(r, 16); }
                if (string.IsNullOrEmpty(code)) continue;
                if (sb.Length > 1) sb.Append(',');
                // Trimming spaces and middle dots at both ends removes a separator left by an
                // empty part; for example, a chan row with an empty column 12 sends just column
                // 10.
                sb.Append('{'); Add(sb, "code", Q(ShortCode(code)), false); Add(sb, "name", Q(name), true); Add(sb, "industry", Q(industry), true); Add(sb, "signal", Q(signal), true); Add(sb, "priceText", Q(priceText), true); Add(sb, "changeText", Q(changeText), true); Add(sb, "time", Q(time), true); Add(sb, "detail", Q(detail.Trim(' ', '·')), true); sb.Append('}');
            }
            sb.Append(']');
            return sb.ToString();
        }
        private static string ReportJson()
        {
            // Only the file name of the saved report is sent, never its full local path.
            DailyCloseReportResult r = DailyCloseReport.LoadLatest();
            var sb = new StringBuilder("{");
            Add(sb, "text", Q(r.Text), false);
            Add(sb, "file", Q(string.IsNullOrEmpty(r.SavedPath) ? "" : Path.GetFileName(r.SavedPath)), true);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Null text is stored as empty. Handler exceptions are swallowed; otherwise, on the
        /// worker, a failing handler after a successful upload would fall into the catch and be
        /// reported as a sync failure.
        /// </summary>
        private void SetStatus(string text, bool ok)
        {
            LastStatus = text ?? "";
            try { if (StatusChanged != null) StatusChanged(LastStatus, ok); } catch { }
        }

        private static string Request(string method, string url, string json, string token)
        {
            // This is a process-wide setting, and failures to set it are ignored.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Accept = "application/json";
            req.ContentType = "application/json; charset=utf-8";
            // 15 s applies separately to getting the response and to each stream read or write.
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            // A null proxy sends the request directly, ignoring any system proxy.
            req.Proxy = null;
            req.UserAgent = "MelneVioQuant/2.5.100";
            // The header is sent only with a token; pairing sends none.
            if (!string.IsNullOrEmpty(token)) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            byte[] body = Encoding.UTF8.GetBytes(json ?? "{}");
            req.ContentLength = (long)body.Length;
            // The whole body is written before GetResponse, matching the ContentLength set above.
            using (Stream stream = req.GetRequestStream()) { stream.Write(body, 0, body.Length); }
            try
            {
                using (WebResponse response = req.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch (WebException ex)
            {
                // For an HTTP error status, the server's message field, or "server returned" plus
                // the status code, becomes a plain exception. Errors with no response, such as
                // timeouts or DNS failures, are rethrown unchanged for ShortError to shorten.
                var resp = ex.Response as HttpWebResponse;
                if (resp != null)
                    using (resp)
                    using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string raw = reader.ReadToEnd();
                        string msg = MessageOf(raw, "服务器返回 " + (int)resp.StatusCode);
                        throw new Exception(msg);
                    }
                throw;
            }
        }

        private static string TokenPath()
        {
            // A per-user local application data folder. A failed CreateDirectory is ignored, and
            // the later write then fails silently inside SaveToken.
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelneVioQuant");
            try { Directory.CreateDirectory(d); } catch { }
            return Path.Combine(d, "mobile-sync.dat");
        }
        /// <summary>
        /// An empty token deletes the file. All errors are swallowed, so a failed save still leaves
        /// the in-memory token usable for this session.
        /// </summary>
        private static void SaveToken(string token)
        {
            try
            {
                string p = TokenPath();
                if (string.IsNullOrEmpty(token)) { if (File.Exists(p)) File.Delete(p); return; }
                byte[] bytes = Encoding.UTF8.GetBytes(token);
                // Only the same Windows user can decrypt this. The extra entropy bytes must match
                // the ones in LoadToken exactly.
                byte[] protectedBytes = ProtectedData.Protect(bytes, Encoding.UTF8.GetBytes("MelneVio-Mobile-v1"), DataProtectionScope.CurrentUser);
                File.WriteAllBytes(p, protectedBytes);
            }
            catch { }
        }
        /// <summary>
        /// Any failure, such as a missing file, corrupt data or another user, returns empty, which
        /// means unpaired.
        /// </summary>
        private static string LoadToken()
        {
            try
            {
                string p = TokenPath();
                if (!File.Exists(p)) return "";
                byte[] protectedBytes = File.ReadAllBytes(p);
                byte[] bytes = ProtectedData.Unprotect(protectedBytes, Encoding.UTF8.GetBytes("MelneVio-Mobile-v1"), DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch { return ""; }
        }

        /// <summary>
        /// The value is appended raw, so it must already be valid JSON: quoted through Q, a number
        /// from N, or a literal such as true or null.
        /// </summary>
        private static void Add(StringBuilder sb, string name, string value, bool comma)
        {
            if (comma) sb.Append(',');
            sb.Append(Q(name)).Append(':').Append(value);
        }
        /// <summary>
        /// Uses invariant culture so the decimal mark is always a dot, with up to eight decimals
        /// and no trailing zeros: 12.50 gives "12.5" and 3.0 gives "3".
        /// </summary>
        private static string N(double value)
        {
            return value.ToString("0.########", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// A null row, an index out of range or a null cell all give an empty string.
        /// </summary>
        private static string At(string[] row, int index) { if (row == null || index < 0 || index >= row.Length) return ""; return row[index] ?? ""; }
        private static string Q(string value)
        {
            if (value == null) value = "";
            var sb = new StringBuilder(value.Length + 2);
            sb.Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
        /// <summary>
        /// Strips a lowercase exchange prefix only from eight-character codes, e.g. "sh600000"
        /// gives "600000". Other codes are only trimmed.
        /// </summary>
        private static string ShortCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            string c = code.Trim();
            if (c.Length == 8 && (c.StartsWith("sh") || c.StartsWith("sz") || c.StartsWith("bj"))) return c.Substring(2);
            return c;
        }
        /// <summary>
        /// Lowercases the code. Eight-character codes pass as they are. A six-character code
        /// starting with 6 or 9 gets "sh", one starting with 4 or 8 gets "bj", and any other gets
        /// "sz", so "000001" becomes "sz000001".
        /// </summary>
        private static string NormalizeCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            string c = code.Trim().ToLowerInvariant();
            if (c.Length == 8) return c;
            if (c.Length == 6) return (c[0] == '6' || c[0] == '9' ? "sh" : (c[0] == '4' || c[0] == '8' ? "bj" : "sz")) + c;
            return c;
        }
        /// <summary>
        /// Uses the reply's message field, or the fallback when that field is missing or empty.
        /// </summary>
        private static string MessageOf(string raw, string fallback)
        {
            string m = MiniJson.Str(raw, "message");
            return string.IsNullOrEmpty(m) ? fallback : m;
        }
        /// <summary>
        /// Timeout and DNS failures map to short phrases; other messages are cut to 160 characters
        /// for the status line.
        /// </summary>
        private static string ShortError(Exception e)
        {
            string m = e == null ? "未知错误" : e.Message;
            if (m.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0) return "连接超时";
            if (m.IndexOf("name could not be resolved", StringComparison.OrdinalIgnoreCase) >= 0) return "域名解析失败";
            return m.Length > 160 ? m.Substring(0, 160) : m;
        }
        /// <summary>
        /// Stops further ticks. A worker that has already passed its second disposed check still
        /// posts its snapshot.
        /// </summary>
        public void Dispose() { _disposed = true; if (_timer != null) { _timer.Stop(); _timer.Dispose(); } }
        /// <summary>
        /// Strings default to empty so callers can read them without null checks. Ok stays false
        /// unless pairing fully succeeded.
        /// </summary>
        public sealed class PairResult { public bool Ok; public bool MobileBound; public int ExpiresIn; public string Code = ""; public string BindUrl = ""; public string Message = ""; }
        /// <summary>
        /// Holds finished JSON fragments built on the UI thread, so the worker handles only
        /// strings.
        /// </summary>
        private sealed class SyncSnapshot { public string UpdatedAt; public string Today; public string Sectors; public string Holdings; public string Signals; }
    }
}
