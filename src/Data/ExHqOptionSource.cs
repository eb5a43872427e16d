/*
 * Fetches futures and option K-lines, and single futures quotes, over a binary TCP protocol, and
 * reports any failure as null plus a message instead of throwing. Each public call checks a shared
 * cooldown and tries the hosts in order, with the last working host first. Connect performs the
 * handshake, SendReq sends framed requests, and ReadFrame and Inflate read framed, optionally
 * zlib-compressed replies. Fetch pages K-lines in batches of up to 500 and decodes each record's
 * date format according to the period category, while FetchFutQuote reads one price record and
 * blanks fields that lie far from the last price. The cooldown, last good host and diagnostic note
 * are static, so a failure seen by one call blocks later calls on any instance for two minutes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    // ================================================================
    // 扩展行情（TCP 7727）—— 期货报价 / 期货与期权 K 线
    // ================================================================
    // 协议细节：
    //   请求头  01 | 消息号(4) | 01 | 长度(2) | 长度(2) | cmd(2)（共 12 字节）
    //   响应头  b1 cb ...    cmd 落在偏移 10，压缩长度落在偏移 12，解压后长度落在偏移 14
    //   K 线请求(cmd=9215)：[0]=市场号 [1..9]=代码(ASCII 零填充,9 字节)
    //       [10..11]=K 线周期 [12]=1
    //       [14..17]=起始偏移 [18..19]=数量
    //   K 线响应 [18..19]=本次条数，每根 32 字节，价格都是 float
    //   周期：0=5分 1=15分 2=30分 3=60分 4=日 5=周 7=1分
    // 期权市场号：100 开头为 8，900 开头为 9。
    // 任何失败都只返回 null 和原因，不会抛出异常。
    public class ExHqOptionSource : IKlineSource
    {
        /// <summary>
        /// Default port, used when a host entry has no ":port" suffix.
        /// </summary>
        const int Port = 7727;
        /// <summary>
        /// Read timeout for K-line and quote replies; the connect and handshake waits are set
        /// separately in Connect.
        /// </summary>
        const int TimeoutMs = 6000;

        // 自定义站点（可写 host:port，分号/逗号分隔），非空时代替内置站点
        public static string CustomHosts = "";
        /// <summary>
        /// Recomputed on every access, so a change to CustomHosts takes effect on the next call;
        /// e.g. "a:1;b" gives two entries, and an empty or whitespace-only value falls back to
        /// FixedHosts.
        /// </summary>
        static string[] ExHosts
        {
            get
            {
                string[] c = (CustomHosts ?? "").Split(new char[] { ';', ',', ' ', '\t', '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries);
                return c.Length > 0 ? c : FixedHosts;
            }
        }

        // 扩展行情站点
        static readonly string[] FixedHosts = {
            "116.205.143.214",
            "150.158.9.199",
            "120.25.218.6",
            "49.235.119.116"
        };

        /// <summary>
        /// Guards the cooldown deadline and the writes of _lastGood, which are shared across
        /// threads and instances.
        /// </summary>
        static readonly object _lk = new object();
        /// <summary>
        /// Until this moment every fetch returns at once with a cooldown message; MinValue means no
        /// cooldown.
        /// </summary>
        static DateTime _coolUntil = DateTime.MinValue;
        /// <summary>
        /// Host of the last successful handshake, tried first on the next call; empty until one
        /// succeeds.
        /// </summary>
        static string _lastGood = "";

        // 最近一次拿到的条数和站点（诊断用）
        public static string LastNote = "";

        /// <summary>
        /// Display name, also inserted into Fetch's no-response error.
        /// </summary>
        public string Name { get { return "通达信直连"; } }

        /// <summary>
        /// False while the two-minute cooldown after a connect or fetch failure is running.
        /// </summary>
        public bool Available
        {
            get { lock (_lk) return DateTime.Now >= _coolUntil; }
        }

        /// <summary>
        /// Every period is accepted; PeriodCategory maps any period it does not list to the daily
        /// category.
        /// </summary>
        public bool Supports(Period p) { return true; }

        // 握手包
        static readonly byte[] SetupPkt = HexToBytes(
            "01 01 48 65 00 01 52 00 52 00 " +
            "54 24 1f 32 c6 e5 d5 3d fb 41 1f 32 c6 e5 d5 3d fb 41 1f 32 c6 e5 d5 3d fb 41 " +
            "1f 32 c6 e5 d5 3d fb 41 1f 32 c6 e5 d5 3d fb 41 1f 32 c6 e5 d5 3d fb 41 1f 32 " +
            "c6 e5 d5 3d fb 41 1f 32 c6 e5 d5 3d fb 41 1f 32 c6 e5 d5 3d fb 41 cc e1 6d ff " +
            "d5 ba 3f b8 cb c5 7a 05 4f 77 48 ea");

        /// <summary>
        /// Expects exactly one space between two-digit hex tokens, because each token from Split is
        /// parsed as one byte.
        /// </summary>
        static byte[] HexToBytes(string s)
        {
            string[] a = s.Split(' ');
            byte[] b = new byte[a.Length];
            for (int i = 0; i < a.Length; i++) b[i] = Convert.ToByte(a[i], 16);
            return b;
        }

        // ---------------- 连接管理 ----------------
        class Conn : IDisposable
        {
            public TcpClient Tcp;
            public NetworkStream Stream;
            /// <summary>
            /// Per-connection counter; SendReq increments it before writing, so the first request
            /// after the handshake carries 1.
            /// </summary>
            public int MsgId = 0;
            /// <summary>
            /// Close errors are swallowed and both fields are nulled, so calling Dispose twice is
            /// harmless.
            /// </summary>
            public void Dispose()
            {
                try { if (Stream != null) Stream.Close(); } catch { }
                try { if (Tcp != null) Tcp.Close(); } catch { }
                Stream = null; Tcp = null;
            }
        }

        /// <summary>
        /// Returns an open connection that has passed the handshake, or null with err set; every
        /// failure path disposes the half-built Conn. A host may carry ":port": "h:7000" connects
        /// to h on 7000, while a non-numeric suffix keeps the default port but is still stripped.
        /// </summary>
        Conn Connect(string host, out string err)
        {
            err = "";
            Conn c = new Conn();
            try
            {
                c.Tcp = new TcpClient();
                string addr = host;
                int port = Port, colon = host.IndexOf(':');
                // Requires colon > 0, so an entry that starts with ':' is used whole as the
                // address.
                if (colon > 0)
                {
                    int p;
                    if (int.TryParse(host.Substring(colon + 1), out p)) port = p;
                    addr = host.Substring(0, colon);
                }
                var ar = c.Tcp.BeginConnect(addr, port, null, null);
                // Waits at most 3 seconds; the Connected check catches an attempt that finished
                // without connecting.
                if (!ar.AsyncWaitHandle.WaitOne(3000) || !c.Tcp.Connected)
                {
                    err = host + " 连接超时"; c.Dispose(); return null;
                }
                // EndConnect completes the asynchronous call and lets any connect exception reach
                // the catch below.
                c.Tcp.EndConnect(ar);
                c.Tcp.NoDelay = true;                       // 小包，关 Nagle
                c.Stream = c.Tcp.GetStream();
                // 发握手
                c.Stream.Write(SetupPkt, 0, SetupPkt.Length);
                c.Stream.Flush();
                // 读应答
                ushort t;
                byte[] body = ReadFrame(c.Stream, 4000, out t);
                if (body == null) { err = host + " 握手无响应"; c.Dispose(); return null; }
                string rep = "";
                // If the GBK encoding cannot be obtained on this runtime, rep stays empty and the
                // login check below passes.
                try { rep = Encoding.GetEncoding("GBK").GetString(body); } catch { }
                // Only these two text markers count as a rejection; any other reply body is
                // accepted as a successful login.
                if (rep.IndexOf("版本不一致") >= 0 || rep.IndexOf("登录失败") >= 0)
                {
                    err = host + " 拒绝登录（版本不一致）"; c.Dispose(); return null;
                }
                return c;
            }
            catch (Exception ex) { err = host + " 异常: " + ex.Message; c.Dispose(); return null; }
        }

        /// <summary>
        /// Builds a 12-byte little-endian header in front of the body. The length field counts the
        /// body plus the 2 command bytes: a 20-byte body gives n = 22, bytes 6 to 9 hold 16 00 16
        /// 00, and 32 bytes are sent.
        /// </summary>
        void SendReq(Conn c, ushort cmd, byte[] data)
        {
            c.MsgId++;
            int n = data.Length + 2;
            byte[] p = new byte[12 + data.Length];
            p[0] = 0x01;
            p[1] = (byte)(c.MsgId & 0xFF);
            p[2] = (byte)((c.MsgId >> 8) & 0xFF);
            p[3] = (byte)((c.MsgId >> 16) & 0xFF);
            p[4] = (byte)((c.MsgId >> 24) & 0xFF);
            p[5] = 0x01;
            p[6] = (byte)(n & 0xFF);
            p[7] = (byte)((n >> 8) & 0xFF);
            // The same length is written twice, as the header layout requires.
            p[8] = p[6]; p[9] = p[7];
            p[10] = (byte)(cmd & 0xFF);
            p[11] = (byte)((cmd >> 8) & 0xFF);
            if (data.Length > 0) Buffer.BlockCopy(data, 0, p, 12, data.Length);
            c.Stream.Write(p, 0, p.Length);
            c.Stream.Flush();
        }

        // 读一个完整应答帧：16 字节头 + 包体。返回解压后的包体。
        static byte[] ReadFrame(NetworkStream st, int timeoutMs, out ushort type)
        {
            // type stays 0 when the header cannot be read.
            type = 0;
            try
            {
                // ReadTimeout applies to each Read; a timeout throws, and the catch turns it into
                // null.
                st.ReadTimeout = timeoutMs;
                byte[] head = new byte[16];
                int got = 0;
                while (got < 16)
                {
                    int n = st.Read(head, got, 16 - got);
                    // A connection that closes before all 16 header bytes arrive also yields null.
                    if (n <= 0) return null;
                    got += n;
                }
                // Any other leading pair means the stream is not at a frame start, so the frame is
                // abandoned.
                if (head[0] != 0xB1 || head[1] != 0xCB) return null;
                type = (ushort)(head[10] | (head[11] << 8));
                // Both lengths are 16-bit little-endian, so a frame body is at most 65535 bytes.
                int zipLen = head[12] | (head[13] << 8);
                int rawLen = head[14] | (head[15] << 8);
                byte[] body = new byte[zipLen];
                got = 0;
                while (got < zipLen)
                {
                    int n = st.Read(body, got, zipLen - got);
                    // If the stream ends early, the loop stops and the bytes after got stay zero.
                    if (n <= 0) break;
                    got += n;
                }
                // Equal lengths mean the body was sent uncompressed and is returned as read.
                if (zipLen == rawLen) return body;
                return Inflate(body, rawLen);
            }
            catch (Exception) { return null; }
        }

        // 2 字节 zlib 头 + 裸 deflate + 4 字节 adler32
        static byte[] Inflate(byte[] src, int expect)
        {
            // Six bytes is the 2-byte zlib header plus the 4-byte checksum, with no data left
            // between them.
            if (src.Length < 6) return null;
            int off = 2;                                   // zlib 头
            // Bit 5 of the zlib FLG byte signals a 4-byte dictionary id, which is skipped.
            if ((src[1] & 0x20) != 0) off += 4;            // FDICT
            // e.g. a 100-byte source without FDICT starts at offset 2 and passes 94 bytes of raw
            // deflate data.
            int n = src.Length - off - 4;                  // 去尾 adler32
            if (n <= 0) return null;
            try
            {
                using (var ms = new System.IO.MemoryStream(src, off, n))
                using (var ds = new System.IO.Compression.DeflateStream(ms,
                           System.IO.Compression.CompressionMode.Decompress))
                using (var mo = new System.IO.MemoryStream())
                {
                    // Reads in 8 KB chunks until the deflate stream ends; any decompression error
                    // returns null.
                    byte[] buf = new byte[8192];
                    int r;
                    while ((r = ds.Read(buf, 0, buf.Length)) > 0) mo.Write(buf, 0, r);
                    return mo.ToArray();
                }
            }
            catch { return null; }
        }

        // ---------------- 期货合约 / 期权代码 ----------------
        // 品种字母 + 3~4 位月份；"品种0" 先解析成主力合约。
        static bool FutContractOf(string pure, out int market, out string code)
        {
            // The out values default to 0 and the input, so callers see these even when false is
            // returned.
            market = 0;
            code = pure;
            if (string.IsNullOrEmpty(pure)) return false;
            int k = 0;
            while (k < pure.Length && pure[k] >= 'A' && pure[k] <= 'Z') k++;
            // Only letters followed by exactly "0" (e.g. "RB0") is an alias. It is replaced by the
            // resolved contract when that still starts with "nf_"; otherwise it stays as is and is
            // rejected below, because "0" is too short for a month.
            if (k > 0 && pure.Substring(k) == "0")
            {
                string main = FuturesMainContract.Resolve("nf_" + pure);
                if (main.StartsWith("nf_", StringComparison.OrdinalIgnoreCase))
                    pure = main.Substring(3).ToUpperInvariant();
            }
            int n = 0;
            while (n < pure.Length && pure[n] >= 'A' && pure[n] <= 'Z') n++;
            // Needs at least one letter followed by at least one other character; "RB" and "2405"
            // both fail.
            if (n == 0 || n >= pure.Length) return false;
            string product = pure.Substring(0, n);
            string month = pure.Substring(n);
            // e.g. "RB2410" splits into "RB" and "2410"; a 3-digit month such as "501" is also
            // accepted, and anything non-numeric is rejected.
            if (month.Length < 3 || month.Length > 4) return false;
            for (int i = 0; i < month.Length; i++)
                if (month[i] < '0' || month[i] > '9') return false;
            // Products for which IsGfexProduct is true are checked before the general table and
            // always get market 66.
            if (EmFuturesSource.IsGfexProduct(product))
            {
                market = 66;
                code = product + month;
                return true;
            }
            // Translates the market number used by EmFuturesSource into the one this protocol
            // expects; a product outside these five returns false.
            switch (EmFuturesSource.MarketOf(product))
            {
                case 113: market = 30; break;
                case 114: market = 29; break;
                case 115: market = 28; break;
                case 142: market = 31; break;
                case 8: market = 47; break;
                default: return false;
            }
            code = product + month;
            return true;
        }

        /// <summary>
        /// True only for "nf_" codes whose contract parses, including main-contract aliases that
        /// resolve; FetchFutQuote uses it as its gate.
        /// </summary>
        public static bool CanServe(string nfCode)
        {
            if (string.IsNullOrEmpty(nfCode)) return false;
            if (!nfCode.StartsWith("nf_", StringComparison.OrdinalIgnoreCase)) return false;
            int market; string code;
            return FutContractOf(nfCode.Substring(3).Trim().ToUpperInvariant(), out market, out code);
        }

        /// <summary>
        /// Values follow the period table in the class header; unlisted periods fall back to the
        /// daily category 4.
        /// </summary>
        static ushort PeriodCategory(Period p)
        {
            switch (p)
            {
                case Period.M5: return 0;
                case Period.M15: return 1;
                case Period.M30: return 2;
                case Period.M60: return 3;
                case Period.Day: return 4;
                case Period.Week: return 5;
                case Period.M1: return 7;
                default: return 4;
            }
        }

        // 夜盘（21 点以后）的 K 线归到上一个工作日
        static DateTime FuturesCalendarTime(DateTime t)
        {
            // Bars stamped 21:00 or later move to the previous weekday and keep their time of day:
            // Monday 21:30 becomes the preceding Friday 21:30, and Tuesday 22:00 becomes Monday
            // 22:00. Only weekends are skipped.
            if (t.Hour < 21) return t;
            t = t.AddDays(-1);
            while (t.DayOfWeek == DayOfWeek.Saturday || t.DayOfWeek == DayOfWeek.Sunday)
                t = t.AddDays(-1);
            return t;
        }

        /// <summary>
        /// Codes starting "100" give 8 and "900" give 9; every other code also falls back to 8.
        /// </summary>
        internal static int MarketOfOption(string pure8)
        {
            if (pure8.Length >= 3 && pure8.StartsWith("100")) return 8;
            if (pure8.Length >= 3 && pure8.StartsWith("900")) return 9;
            return 8;
        }

        /// <summary>
        /// Drops everything up to the first underscore and keeps the last 8 characters; e.g.
        /// "sh_1234567890" becomes "34567890", and null becomes "".
        /// </summary>
        internal static string PureOption(string marketCode)
        {
            string s = (marketCode ?? "").Trim();
            int k = s.IndexOf('_');
            if (k >= 0) s = s.Substring(k + 1);
            if (s.Length > 8) s = s.Substring(s.Length - 8);
            return s;
        }

        /// <summary>
        /// BitConverter uses the machine's byte order, so these match the little-endian wire format
        /// only on little-endian hosts.
        /// </summary>
        static float F(byte[] b, int off) { return BitConverter.ToSingle(b, off); }
        static ushort Us(byte[] b, int off) { return BitConverter.ToUInt16(b, off); }
        static uint U(byte[] b, int off) { return BitConverter.ToUInt32(b, off); }

        // 周期决定时间编码：
        //   0..3 / 7 / 8（分钟周期）日期 = (年-2004)*2048 + 月*100 + 日，时间 = 当日分钟数
        //   其余（日 / 周）是 10000*year+100*mon+day
        public List<Bar> Fetch(string marketCode, Period p, int limit, out string err)
        {
            // Validates the code, honours the cooldown, connects, then pages K-lines. A connect
            // failure or an exception starts a two-minute cooldown, and a non-empty result clears
            // it.
            err = "";
            // The "nf_" prefix selects the futures path; every other code is treated as an option.
            bool isFut = marketCode.StartsWith("nf_", StringComparison.OrdinalIgnoreCase);
            int futMarket = 0;
            string futCode = "";
            if (isFut)
            {
                string pure = marketCode.Substring(3).Trim().ToUpperInvariant();
                if (!FutContractOf(pure, out futMarket, out futCode))
                {
                    err = "主力合约暂时解析不到，已改用下一数据源";
                    return null;
                }
            }
            string code = isFut ? futCode : PureOption(marketCode);
            // Options must reduce to exactly 8 characters after PureOption.
            if (!isFut && code.Length != 8)
            {
                err = "该数据源只处理 8 位期权代码（现在是 " + marketCode + "）";
                return null;
            }
            // A zero or negative limit means 200 bars.
            if (limit <= 0) limit = 200;

            // 先看退避：连续失败过就先不重试，免得每刷新一次就等 N×6 秒。
            lock (_lk)
            {
                // Read under the lock so that a concurrent caller setting the deadline is seen
                // consistently.
                if (DateTime.Now < _coolUntil)
                {
                    err = "扩展行情正在冷却（" + (int)(_coolUntil - DateTime.Now).TotalSeconds
                          + " 秒后重试）";
                    return null;
                }
            }

            Conn c = null; string e;
            // 上次连通的站点排在最前
            string[] hosts = ExHosts;
            // Puts the last good host first and keeps the others in their configured order; with
            // hosts A, B, C and B last good, the order becomes B, A, C.
            if (_lastGood.Length > 0 && _lastGood != ExHosts[0])
            {
                List<string> order = new List<string>();
                order.Add(_lastGood);
                for (int i = 0; i < ExHosts.Length; i++)
                    if (ExHosts[i] != _lastGood) order.Add(ExHosts[i]);
                hosts = order.ToArray();
            }
            // Stops at the first host that passes the handshake; err keeps the message from the
            // last host that failed.
            for (int i = 0; i < hosts.Length && c == null; i++)
            {
                c = Connect(hosts[i], out e);
                if (c != null) lock (_lk) _lastGood = hosts[i];
                else if (e != null) err = e;
            }
            if (c == null)
            {
                // No host answered, so every call is refused for the next two minutes.
                lock (_lk) _coolUntil = DateTime.Now.AddMinutes(2);
                err = "扩展行情站点都连不上（" + err + "）";
                return null;
            }
            try
            {
                ushort category = PeriodCategory(p);
                byte[] codeAsc = Encoding.ASCII.GetBytes(code);
                List<Bar> list = new List<Bar>();
                // pos is the bar offset sent to the server and grows by the bars decoded so far;
                // guard caps paging at 60 requests.
                int pos = 0, guard = 0;
                while (list.Count < limit && guard++ < 60)
                {
                    int cnt = limit - list.Count;
                    // e.g. a limit of 1200 asks for 500, then 500, then 200.
                    if (cnt > 500) cnt = 500;              // 每次最多请求 500 根
                    byte[] body = new byte[20];
                    body[0] = (byte)(isFut ? futMarket : MarketOfOption(code));
                    // Codes longer than 9 bytes are cut, shorter ones leave zero padding; byte 13
                    // always stays zero.
                    Buffer.BlockCopy(codeAsc, 0, body, 1, Math.Min(9, codeAsc.Length));
                    body[10] = (byte)(category & 0xFF);
                    body[11] = (byte)((category >> 8) & 0xFF);
                    body[12] = 0x01;
                    body[14] = (byte)(pos & 0xFF); body[15] = (byte)((pos >> 8) & 0xFF);
                    body[16] = (byte)((pos >> 16) & 0xFF); body[17] = (byte)((pos >> 24) & 0xFF);
                    body[18] = (byte)(cnt & 0xFF); body[19] = (byte)((cnt >> 8) & 0xFF);

                    SendReq(c, 9215, body);
                    ushort t;
                    byte[] buf = ReadFrame(c.Stream, TimeoutMs, out t);
                    if (buf == null) { err = "扩展行情 K线无响应（" + Name + "）"; break; }
                    if (buf.Length < 20) { err = "扩展行情 K线响应太短"; break; }
                    int off = 18;
                    // Bar count sits at offset 18, and the records start right after it at offset
                    // 20.
                    int n = Us(buf, off); off += 2;
                    if (n <= 0) break;
                    int got = 0;
                    for (int i = 0; i < n; i++)
                    {
                        // Stops decoding once the buffer cannot hold the fields read below.
                        if (off + 28 > buf.Length) break;
                        int year, mon, day, hour, min;
                        // Categories 0 to 3, 7 and 8 use the packed minute format; the others use
                        // a yyyymmdd integer.
                        bool minutePeriod = category <= 3 || category == 7 || category == 8;
                        if (minutePeriod)
                        {
                            ushort dt = Us(buf, off), tm = Us(buf, off + 2);
                            // e.g. dt = 41975 and tm = 570: 41975 >> 11 = 20 gives 2024, 41975 %
                            // 2048 = 1015 gives October 15, and 570 minutes gives 09:30.
                            year = (dt >> 11) + 2004;
                            mon = (dt % 2048) / 100;
                            day = (dt % 2048) % 100;
                            hour = tm / 60;
                            min = tm % 60;
                        }
                        else
                        {
                            uint d = U(buf, off);
                            year = (int)(d / 10000);
                            mon = (int)((d % 10000) / 100);
                            day = (int)(d % 100);
                            // Daily and weekly bars get a fixed 15:00; e.g. 20241015 decodes to
                            // 2024-10-15 15:00.
                            hour = 15; min = 0;
                        }
                        float open = F(buf, off + 4), high = F(buf, off + 8),
                              low = F(buf, off + 12), close = F(buf, off + 16);
                        uint vol = U(buf, off + 20);
                        F(buf, off + 24);
                        // Each record takes 32 bytes: 8 for date and time, four price floats, the
                        // volume and one more 4-byte field.
                        off += 8 + 4 * 4 + 4 + 4;
                        Bar b = new Bar();
                        try
                        {
                            // A date that DateTime rejects skips the bar, and it is not counted in
                            // got.
                            b.Time = new DateTime(year, mon, day, hour, min, 0);
                            // Only futures minute bars are shifted for the night session; option
                            // bars and daily bars keep their stamp.
                            if (isFut && minutePeriod) b.Time = FuturesCalendarTime(b.Time);
                        }
                        catch { continue; }
                        b.Open = open; b.High = high; b.Low = low; b.Close = close;
                        b.Volume = vol;
                        list.Add(b); got++;
                    }
                    // A page with no usable bars ends paging.
                    if (got == 0) break;
                    pos += got;
                    // The server returned fewer bars than asked, so no further page is requested.
                    if (got < cnt) break;                  // 读到最新一根了
                    // 排序并去掉时间重复的 K 线
                    list.Sort((x, y) => x.Time.CompareTo(y.Time));
                    for (int i = list.Count - 1; i > 0; i--)
                        if (list[i].Time == list[i - 1].Time) list.RemoveAt(i);
                    list.Sort((x, y) => x.Time.CompareTo(y.Time));
                }
                if (list.Count == 0)
                {
                    if (err.Length == 0) err = "扩展行情没返回K线（" + code + " " + Periods.Name(p) + "）";
                    return null;
                }
                // Sorts ascending, then drops the oldest bars beyond limit; e.g. 520 bars with a
                // limit of 500 lose the first 20.
                list.Sort((x, y) => x.Time.CompareTo(y.Time));
                if (list.Count > limit) list.RemoveRange(0, list.Count - limit);

                // Records the code, period name, bar count and host for diagnostics.
                LastNote = code + " " + Periods.Name(p) + " " + list.Count
                           + " 根（" + _lastGood + "）";
                // Success clears the cooldown, so Available returns true again.
                lock (_lk) _coolUntil = DateTime.MinValue;
                return list;
            }
            catch (Exception ex)
            {
                err = "扩展行情异常: " + ex.Message;
                // An exception during paging also starts the cooldown; the finally disposes the
                // connection in every case.
                lock (_lk) _coolUntil = DateTime.Now.AddMinutes(2);
                return null;
            }
            finally { c.Dispose(); }
        }

        // ---------------- 对外 ----------------
        static readonly ExHqOptionSource _shared = new ExHqOptionSource();
        /// <summary>
        /// Static entry through one shared instance; all state the class keeps is static, so this
        /// behaves the same as any other instance.
        /// </summary>
        public static Quote FetchFutQuoteShared(string nfCode, out string err)
        { return _shared.FetchFutQuote(nfCode, out err); }

        // ---------------- 期货报价 ----------------
        public Quote FetchFutQuote(string nfCode, out string err)
        {
            // Uses the same gate, cooldown and host order as Fetch, then sends one request with
            // command 9210. Here only a failed connect starts the cooldown, while a bad reply or
            // exception does not.
            err = "";
            if (!CanServe(nfCode)) { err = "主力合约暂时解析不到"; return null; }
            int market; string code;
            // The return value is not checked because CanServe has just parsed the same string.
            FutContractOf(nfCode.Substring(3).Trim().ToUpperInvariant(), out market, out code);

            // 先看退避：和 Fetch 一样
            lock (_lk)
            {
                if (DateTime.Now < _coolUntil)
                {
                    err = "扩展行情正在冷却（" + (int)(_coolUntil - DateTime.Now).TotalSeconds
                          + " 秒后重试）";
                    return null;
                }
            }

            Conn c = null; string e;
            // 上次连通的站点排在最前
            string[] hosts = ExHosts;
            if (_lastGood.Length > 0 && _lastGood != ExHosts[0])
            {
                List<string> order = new List<string>();
                order.Add(_lastGood);
                for (int i = 0; i < ExHosts.Length; i++)
                    if (ExHosts[i] != _lastGood) order.Add(ExHosts[i]);
                hosts = order.ToArray();
            }
            for (int i = 0; i < hosts.Length && c == null; i++)
            {
                c = Connect(hosts[i], out e);
                if (c != null) lock (_lk) _lastGood = hosts[i];
                else if (e != null) err = e;
            }
            if (c == null)
            {
                lock (_lk) _coolUntil = DateTime.Now.AddMinutes(2);
                err = "扩展行情站点都连不上（" + err + "）";
                return null;
            }
            try
            {
                // The request body is 10 bytes: the market byte followed by the zero-padded code.
                byte[] body = new byte[10];
                body[0] = (byte)market;
                byte[] a = Encoding.ASCII.GetBytes(code);
                Buffer.BlockCopy(a, 0, body, 1, Math.Min(9, a.Length));

                SendReq(c, 9210, body);
                ushort typ;
                byte[] pb = ReadFrame(c.Stream, TimeoutMs, out typ);
                // Replies under 40 bytes are too short for the five price floats read at offsets
                // 14 to 33.
                if (pb == null || pb.Length < 40)
                { err = "扩展行情报价无响应"; return null; }

                // Previous close, open, high, low and last price are read at 4-byte steps from
                // offset 14.
                float pre = F(pb, 14), open = F(pb, 18), high = F(pb, 22),
                      low = F(pb, 26), close = F(pb, 30);
                if (close <= 0f) { err = "扩展行情报价为 0"; return null; }
                // 明显偏离现价的字段视为无效
                if (pre <= 0f || pre > close * 1.5f || pre < close * 0.67f) pre = 0f;
                if (open <= 0f || open > close * 1.5f || open < close * 0.67f) open = 0f;
                if (high <= 0f || high < close * 0.9f || high > close * 1.5f) high = 0f;
                if (low <= 0f || low > close * 1.1f || low < close * 0.67f) low = 0f;

                Quote q = new Quote();
                q.MarketCode = nfCode;
                q.Code = code;
                // The name is the product name plus the month part, e.g. "RB2410" gives the
                // product name followed by "2410"; if the product name is empty, the bare code is
                // used.
                int w = 0;
                while (w < code.Length && code[w] >= 'A' && code[w] <= 'Z') w++;
                string product = w > 0 ? code.Substring(0, w) : code;
                string productName = Instrument.FuturesProductName(product);
                q.Name = productName.Length > 0 ? productName + code.Substring(w) : code;
                q.Price = close;
                q.PreClose = pre;
                q.Open = open;
                q.High = high;
                q.Low = low;
                // The time is the local receive time, not a timestamp from the server.
                q.Time = DateTime.Now;
                // Change is set only when a pre-close survived the checks; e.g. close 105 and pre
                // 100 give 5 and 5.0 percent.
                if (pre > 0) { q.Change = close - pre; q.ChangePct = q.Change / pre * 100.0; }
                q.Valid = true;
                return q;
            }
            catch (Exception ex)
            {
                err = "扩展行情报价异常: " + ex.Message;
                return null;
            }
            finally { try { c.Dispose(); } catch { } }
        }
    }
}
