/*
 * Fetches K-line bars, board-wide quote snapshots, intraday ticks and per-stock money-flow
 * summaries from quote servers on TCP port 7709, using a binary request/response protocol. Apart
 * from ProbeHosts, which opens its own short-lived connections, every request runs over a Slot.
 * The main ring of PoolSize slots is leased by Call, which holds the slot lock, connects and
 * handshakes or sends a heartbeat, does one Send and one ReadFrame, then releases. A separate
 * six-slot pool, with its own host list, 30-second host back-off and preferred host, serves
 * MoneyFlow and FundCall. The paging readers call single-page readers repeatedly and advance a
 * start offset by what each page returned. All state is static, so CustomHosts, TimeoutMs and
 * PoolSize are shared by every caller, and each call overwrites LastError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>
    /// 直连通达信行情主站（TCP 7709）读 K 线与实时快照。
    /// </summary>
    public static class Tdx7709
    {
        /// <summary>
        /// Built-in host list that Hosts falls back to when CustomHosts holds no usable entry;
        /// entries here carry no port, so Connect uses PORT for them.
        /// </summary>
        private static readonly string[] KNOWN_HOSTS = new string[]
        {
            "180.153.18.170", "115.238.90.165", "218.75.126.9",
            "110.41.147.114", "124.71.187.122"
        };

        // ====== 连接池：核心 7709 主站请求轮转 ======
        // 独占单一 socket 会把所有请求串成队列 —— 一次全市场快照（多页）长时间不释放，
        // 要看 K 线的那次调用就一直排队，等到超时。连接没死，只是被占着。
        // 改成 PoolSize 条独立握手、带请求 ID 的连接 + 空闲轮转。
        private static readonly object _ringLock = new object();
        /// <summary>连接池大小</summary>
        public static int PoolSize = 16;

        /// <summary>
        /// One pooled connection. Its fields are read and written only by a thread that holds Lock,
        /// which is how the send-then-read model keeps requests on one socket from interleaving.
        /// </summary>
        private sealed class Slot
        {
            public TcpClient Tcp;
            public NetworkStream Stream;
            public string Host;
            /// <summary>
            /// Per-connection request counter. Send increments it before each frame, and FundCall
            /// compares the reply's echoed id against it. Connect and ConnectMoney reset it to 0,
            /// so the handshake always goes out as id 1.
            /// </summary>
            public int MsgId;
            /// <summary>
            /// Held from Lease until Release on the main ring, or for the whole FetchMoney or
            /// FundCall run on the money pool. Monitor.TryEnter on it is how a caller tells whether
            /// a slot is busy.
            /// </summary>
            public readonly object Lock = new object();
            /// <summary>
            /// Set after a successful handshake or reply. Nothing in the connection logic reads it
            /// back.
            /// </summary>
            public DateTime LastOk = DateTime.MinValue;
            /// <summary>
            /// Time of the last handshake or heartbeat. Heartbeat compares against it so an idle
            /// connection is probed at most once every 20 seconds.
            /// </summary>
            public DateTime LastBeat = DateTime.MinValue;
        }

        /// <summary>可用主站。自定义优先。</summary>
        public static string[] Hosts()
        {
            // A null or whitespace-only CustomHosts counts as unset, so the built-in list is used.
            string c = (CustomHosts ?? "").Trim();
            if (c.Length > 0)
            {
                // Any mix of semicolons, commas and whitespace separates entries, and empty pieces
                // are dropped. A value made only of separators therefore yields zero parts and
                // also falls back to KNOWN_HOSTS. An entry may be "host:port".
                string[] parts = c.Split(new char[] { ';', ',', ' ', '\t', '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0) return parts;
            }
            return KNOWN_HOSTS;
        }

        /// <summary>
        /// Read on every Hosts call and by MoneyHosts, so a change applies to the next connection
        /// attempt. Slots that are already connected stay on their current host until they are
        /// closed.
        /// </summary>
        public static string CustomHosts = "";
        /// <summary>超时毫秒</summary>
        public static int TimeoutMs = 6000;
        /// <summary>
        /// Shared by all threads. Call clears it at the start and sets it on failure, and GetAllA
        /// sets it when nothing came back, so a concurrent call can overwrite another call's
        /// message.
        /// </summary>
        public static string LastError = "";
        /// <summary>最近成功的主站</summary>
        public static string LastServer = "";

        // ================================================================
        // 协议常量
        // req 帧 = 12 字节头 + Data
        //   [0] 前缀 0x0C
        //   [1..5) msgId（小端，正值，单调递增）
        //   [5]    控制 0x01
        //   [6..10) 正文长度 = len(Data)+2，声明两遍
        //   [10..12) 消息类型
        //   [12..) Data
        // rsp 帧 = 16 字节头 + Data
        //   [0..4)  固定 B1 CB 74 00
        //   [5..9)  msgId（服务器按请求回显）
        //   [10..12) 消息类型
        //   [12..14) 压缩后长度
        //   [14..16) 原始长度
        //   [16..)  Data（若压缩则为 zlib）
        // ================================================================
        private const byte REQ_PREFIX = 0x0C;
        private const byte CTRL = 0x01;
        /// <summary>
        /// Byte length of the request header that Send writes ahead of the payload. The declared
        /// body length counts the payload plus 2.
        /// </summary>
        private const int REQ_HDR = 12;
        private const int RSP_HDR = 16;

        /// <summary>
        /// The value 13 is both the handshake request type and the type the handshake reply must
        /// carry before Connect or ConnectMoney accepts the connection.
        /// </summary>
        private const ushort T_HANDSHAKE = 0x000D;  // 13
        private const ushort T_HEARTBEAT = 0x0004;
        private const ushort T_KLINES = 0x052D;  // 1325
        private const ushort T_CATEGORY = 0x054B;  // 1355 榜单

        /// <summary>
        /// Snapshot prices are integers in hundredths, so 1234 becomes 12.34.
        /// </summary>
        private const double PRICE_DIV_SNAP = 100d;
        /// <summary>
        /// K-line prices are integers in thousandths, so 12340 becomes 12.34. This is a different
        /// scale from snapshots and ticks.
        /// </summary>
        private const double PRICE_DIV_KLINE = 1000d;
        public const double PRICE_DIV = 100d;
        public const int PORT = 7709;
        /// <summary>
        /// Largest page GetKlinePage will request; larger counts are clamped to it, and GetKline
        /// splits big limits into pages of this size.
        /// </summary>
        private const int KLINE_PAGE = 800;
        /// <summary>
        /// Milliseconds used by the money pool as the connect wait, the write timeout and the total
        /// budget for finding a matching reply.
        /// </summary>
        private const int MoneyTimeout = 1800;

        /// <summary>
        /// Adjustment code placed in a K-line request whenever the caller passes a negative adjust.
        /// FundBars passes 0 explicitly, so this value does not affect it.
        /// </summary>
        public static ushort AdjustMode = 1;

        // ================================================================
        // 连接管理
        // ================================================================
        private static Slot[] _slots;
        /// <summary>轮转起点，让并发请求散到不同连接。</summary>
        private static int _nextSlot;

        /// <summary>
        /// 发一帧 req。调用方须持有该连接锁（一收一发的请求模型，同一连接不能并发）。
        /// </summary>
        private static void Send(Slot s, ushort type, byte[] data)
        {
            // unchecked lets the counter wrap from int.MaxValue to a negative value instead of
            // throwing in a checked build. The four id bytes below are written from its
            // two's-complement bits either way.
            unchecked { s.MsgId++; }
            // The declared length covers the payload plus 2. A one-byte handshake payload gives
            // len 3 and a 13-byte frame, which is the same frame ProbeHosts builds by hand.
            int len = data.Length + 2;
            byte[] req = new byte[REQ_HDR + data.Length];
            req[0] = REQ_PREFIX;
            req[1] = (byte)(s.MsgId & 0xFF);
            req[2] = (byte)((s.MsgId >> 8) & 0xFF);
            req[3] = (byte)((s.MsgId >> 16) & 0xFF);
            req[4] = (byte)((s.MsgId >> 24) & 0xFF);
            req[5] = CTRL;
            req[6] = (byte)(len & 0xFF);
            req[7] = (byte)((len >> 8) & 0xFF);
            // The length is sent twice, in bytes 6–7 and again in 8–9, and both copies are 16-bit
            // little-endian. A payload over 65533 bytes would wrap here.
            req[8] = req[6];
            req[9] = req[7];
            req[10] = (byte)(type & 0xFF);
            req[11] = (byte)((type >> 8) & 0xFF);
            // Heartbeats send an empty payload, so only the 12-byte header is written.
            if (data.Length > 0)
                Buffer.BlockCopy(data, 0, req, REQ_HDR, data.Length);
            // A single Write of the whole frame. The caller must still hold the slot lock until it
            // has read the reply, or another thread's reply could be consumed instead.
            s.Stream.Write(req, 0, req.Length);
        }

        /// <summary>
        /// A decoded reply: the type and the id echoed by the server, plus a body that ReadFrame
        /// has already inflated.
        /// </summary>
        internal sealed class Frame
        {
            public ushort Type;
            public uint MsgId;
            public byte[] Data;
        }

        /// <summary>读一帧 rsp，压缩则解压。</summary>
        private static Frame ReadFrame(Slot s, int timeoutMs)
        {
            // The fixed 16-byte header is read first because it carries the two body lengths
            // needed to know how many more bytes belong to this frame.
            byte[] hdr = new byte[RSP_HDR];
            ReadExact(s, hdr, RSP_HDR, timeoutMs);
            // A wrong prefix means the stream is out of step or the peer is not speaking this
            // protocol. The exception reaches Call or Lease, which close the slot so the next use
            // reconnects.
            if (hdr[0] != 0xB1 || hdr[1] != 0xCB || hdr[2] != 0x74 || hdr[3] != 0x00)
                throw new InvalidDataException(string.Format("响应头前缀不对: {0:X2} {1:X2} {2:X2} {3:X2}",
                    hdr[0], hdr[1], hdr[2], hdr[3]));
            // Both lengths are 16-bit little-endian, so a body is at most 65535 bytes on the wire
            // and after inflating.
            int zipLen = hdr[12] | (hdr[13] << 8);
            int rawLen = hdr[14] | (hdr[15] << 8);
            byte[] body = new byte[zipLen];
            if (zipLen > 0)
                ReadExact(s, body, zipLen, timeoutMs);
            // Equal lengths mean the body was sent uncompressed. Any difference is treated as zlib
            // data that must inflate to exactly rawLen bytes.
            if (zipLen != rawLen)
                body = Inflate(body, rawLen);
            return new Frame
            {
                Type = (ushort)(hdr[10] | (hdr[11] << 8)),
                MsgId = hdr[5] | ((uint)hdr[6] << 8) | ((uint)hdr[7] << 16) | ((uint)hdr[8] << 24),
                Data = body
            };
        }

        /// <summary>
        /// Loops because a network read may return fewer bytes than asked. It returns only once
        /// exactly need bytes are in buf, and otherwise it throws.
        /// </summary>
        private static void ReadExact(Slot s, byte[] buf, int need, int timeoutMs)
        {
            int got = 0;
            while (got < need)
            {
                // The timeout applies to each Read call, not to the whole loop. A peer that
                // trickles bytes can keep this method running well past timeoutMs in total.
                s.Stream.ReadTimeout = timeoutMs;
                int n = s.Stream.Read(buf, got, need - got);
                // A zero-byte read means the peer closed the connection; without this check the
                // loop would never end.
                if (n <= 0)
                    throw new EndOfStreamException("服务器提前关闭连接");
                got += n;
            }
        }

        /// <summary>zlib 解压：跳过 2 字节头（含字典时再跳 4 字节）与 4 字节 adler32 尾。</summary>
        private static byte[] Inflate(byte[] src, int expect)
        {
            // Six bytes is the minimum of a 2-byte zlib header plus a 4-byte checksum trailer, so
            // anything shorter cannot be zlib.
            if (src.Length < 6)
                throw new InvalidDataException("zlib 数据太短: " + src.Length);
            int start = 2;
            // Bit 0x20 of the second header byte is the zlib preset-dictionary flag; when it is
            // set, a 4-byte dictionary id follows the header and is skipped too.
            if ((src[1] & 0x20) != 0) start += 4;
            // DeflateStream reads raw deflate only, so the zlib header and the 4-byte adler32
            // trailer are cut off here, and the checksum is not verified.
            int bodyLen = src.Length - start - 4;
            if (bodyLen <= 0)
                throw new InvalidDataException("zlib 正文太短");
            // The output is sized from the header's declared raw length, so the read loop can
            // never write past it.
            byte[] output = new byte[expect];
            int got = 0;
            using (MemoryStream ms = new MemoryStream(src, start, bodyLen))
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
            {
                while (got < expect)
                {
                    int n = ds.Read(output, got, expect - got);
                    if (n <= 0) break;
                    got += n;
                }
            }
            // Short output, including a stream that ends early, is rejected rather than returned
            // with trailing zeros.
            if (got != expect)
                throw new InvalidDataException(string.Format("解压长度不符: 得到 {0}, 声明 {1}", got, expect));
            return output;
        }

        /// <summary>
        /// Builds the main ring lazily with double-checked locking. PoolSize is read only on the
        /// first call, so later changes to it have no effect on the ring.
        /// </summary>
        private static Slot[] Ring()
        {
            // Fast path without taking the lock; once _slots is published it is never replaced.
            if (_slots != null) return _slots;
            lock (_ringLock)
            {
                if (_slots == null)
                {
                    // A zero or negative PoolSize falls back to 4 slots.
                    int size = PoolSize > 0 ? PoolSize : 4;
                    Slot[] ring = new Slot[size];
                    for (int i = 0; i < size; i++)
                        ring[i] = new Slot();
                    _slots = ring;
                }
                return _slots;
            }
        }

        /// <summary>取一条空闲连接并持有其锁；必要时建连或心跳。用完须 Release。</summary>
        private static Slot Lease(out string err)
        {
            err = null;
            Slot[] ring = Ring();
            int first;
            lock (_ringLock)
            {
                // Incrementing the shared counter spreads concurrent callers across different
                // starting slots. Masking with int.MaxValue keeps the index non-negative after the
                // counter wraps.
                first = _nextSlot++ & int.MaxValue;
            }
            Exception last = null;
            for (int i = 0; i < ring.Length; i++)
            {
                Slot s = ring[(first + i) % ring.Length];
                // A slot that is still busy after 200 ms is skipped. In the worst case a caller
                // waits about 200 ms per slot, so 3.2 s with 16 busy slots, before reporting that
                // nothing is available.
                if (!Monitor.TryEnter(s.Lock, 200)) continue;
                bool leased = false;
                // A slot with no stream or a dropped socket needs a full connect and handshake; a
                // live one only gets the periodic heartbeat.
                bool fresh = s.Stream == null || s.Tcp == null || !s.Tcp.Connected;
                try
                {
                    if (fresh)
                        Connect(s);
                    else
                        Heartbeat(s);
                    // Setting leased before return stops the finally block from releasing the
                    // lock. The caller now owns it and must call Release.
                    leased = true;
                    return s;
                }
                catch (Exception ex)
                {
                    last = ex;
                    CloseSlot(s);
                    // Connect already tried every host in turn, so a failed fresh connect on
                    // another slot would repeat the same attempts; the loop stops. A heartbeat
                    // failure only affects this socket, so the next slot is tried.
                    if (fresh) break;
                }
                finally
                {
                    // Releases the lock on every exit path except a successful lease, including
                    // when Connect or Heartbeat throws.
                    if (!leased) Monitor.Exit(s.Lock);
                }
            }
            // Returns null when every slot was busy or failed. With all slots busy, last stays
            // null and the message has no detail.
            err = "7709 全部连接不可用" + (last != null ? ": " + last.Message : "");
            return null;
        }

        /// <summary>
        /// Null-tolerant, so Call can release unconditionally in its finally block.
        /// </summary>
        private static void Release(Slot s)
        {
            if (s == null) return;
            // Monitor.Exit throws SynchronizationLockException when the calling thread does not
            // hold the lock; that exception is swallowed so an extra or mismatched Release does no
            // harm.
            try { Monitor.Exit(s.Lock); }
            catch (SynchronizationLockException) { }
        }

        /// <summary>
        /// Closes and forgets both socket objects, ignoring close errors. Leaving Stream null is
        /// what Lease, FetchMoney and FundCall check to decide that a reconnect is needed.
        /// </summary>
        private static void CloseSlot(Slot s)
        {
            try { if (s.Stream != null) s.Stream.Close(); } catch { }
            try { if (s.Tcp != null) s.Tcp.Close(); } catch { }
            s.Stream = null;
            s.Tcp = null;
        }

        /// <summary>依次尝试各主站，连上并握手成功即返回。主站可写成 host:port。</summary>
        private static void Connect(Slot s)
        {
            // Any old socket is closed first so a half-dead connection is not leaked when the slot
            // is rebuilt.
            CloseSlot(s);
            string[] hosts = Hosts();
            Exception last = null;
            for (int i = 0; i < hosts.Length; i++)
            {
                string host = hosts[i];
                int colon = host.IndexOf(':');
                int port = PORT;
                if (colon > 0)
                {
                    int p;
                    if (int.TryParse(host.Substring(colon + 1), out p)) port = p;
                    host = host.Substring(0, colon);
                }
                TcpClient tcp = new TcpClient();
                try
                {
                    IAsyncResult ar = tcp.BeginConnect(host, port, null, null);
                    // BeginConnect plus a timed wait puts an upper bound of TimeoutMs on each
                    // host's connect. The timed-out client is closed and the next host is tried.
                    if (!ar.AsyncWaitHandle.WaitOne(TimeoutMs))
                    {
                        tcp.Close();
                        last = new TimeoutException("连接超时 " + host);
                        continue;
                    }
                    tcp.EndConnect(ar);
                    tcp.NoDelay = true;
                    s.Tcp = tcp;
                    s.Stream = tcp.GetStream();
                    s.Host = host;
                    // The counter restarts on every new connection, so Send numbers the handshake
                    // 1.
                    s.MsgId = 0;
                    // A new connection is usable only after the handshake reply comes back; a
                    // request sent without the handshake would not get a valid reply from this
                    // code's point of view.
                    Send(s, T_HANDSHAKE, new byte[] { 1 });
                    Frame f = ReadFrame(s, TimeoutMs);
                    // The reply must echo the handshake type and carry at least 189 bytes.
                    // Anything else raises, and the catch below moves on to the next host.
                    if (f.Type != T_HANDSHAKE || f.Data.Length < 189)
                        throw new InvalidDataException("握手响应异常: type=0x" + f.Type.ToString("X4")
                            + " len=" + (f.Data == null ? 0 : f.Data.Length));
                    // Both timestamps are set, so Heartbeat skips its probe for the next 20
                    // seconds on this fresh connection.
                    s.LastOk = DateTime.Now;
                    s.LastBeat = DateTime.Now;
                    LastServer = host;
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    try { tcp.Close(); } catch { }
                    s.Tcp = null;
                    s.Stream = null;
                }
            }
            throw new IOException("所有 7709 主站都连不上" + (last != null ? "（最后一次: " + last.Message + "）" : ""));
        }

        /// <summary>距上次心跳超过 20 秒才发一次。</summary>
        private static void Heartbeat(Slot s)
        {
            // A connection used within the last 20 seconds is assumed alive, and no extra round
            // trip is spent on it.
            if ((DateTime.Now - s.LastBeat).TotalSeconds < 20) return;
            try
            {
                // Any reply frame counts as a successful heartbeat; its type and body are not
                // checked.
                Send(s, T_HEARTBEAT, new byte[0]);
                ReadFrame(s, TimeoutMs);
                s.LastBeat = DateTime.Now;
            }
            catch (Exception ex)
            {
                ErrLog.Note("Tdx7709.Heartbeat", ex);
                CloseSlot(s);
                throw;
            }
        }

        /// <summary>
        /// Runs one request/response on a leased main-ring slot and returns the reply body, or null
        /// with err set. Every socket failure closes the slot, so the next Lease on it reconnects
        /// instead of reading a stream left in an unknown state.
        /// </summary>
        private static byte[] Call(ushort type, byte[] data, out string err)
        {
            err = null;
            // Cleared before each call, so a success leaves LastError empty. Other threads can
            // still overwrite it.
            LastError = "";
            Slot s = Lease(out err);
            if (s == null)
            {
                LastError = err;
                return null;
            }
            try
            {
                Send(s, type, data);
                Frame f = ReadFrame(s, TimeoutMs);
                s.LastOk = DateTime.Now;
                return f.Data;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                LastError = ex.Message;
                // After a timeout or partial read the stream position within a frame is unknown,
                // so the socket is dropped rather than reused.
                CloseSlot(s);
                ErrLog.Note("Tdx7709.Call", ex);
                return null;
            }
            finally
            {
                // Runs on success and on failure, and unlocks the slot that Lease left locked.
                Release(s);
            }
        }

        // ================================================================
        // 编码工具
        // ================================================================

        /// <summary>通达信变长整数：首字节低 6 位 + 符号位 0x40，后续字节各 7 位。</summary>
        internal static long Varint(byte[] p, ref int off)
        {
            // Decodes a signed variable-length integer and moves off past it. The first byte holds
            // 6 value bits, bit 0x40 as the sign and bit 0x80 as the continuation flag; each later
            // byte adds 7 bits and its own 0x80 continuation flag.
            if (off >= p.Length)
                throw new EndOfStreamException("varint 越界");
            // Example: 0x45 gives 5 with the sign bit set and no continuation, so the result is
            // −5. The pair 0x81 0x01 gives 1 + (1 << 6) = 65.
            int first = p[off];
            ulong value = (ulong)(first & 0x3F);
            int shift = 6;
            int pos = off;
            while (true)
            {
                byte b = p[pos];
                pos++;
                // The loop reads the current byte, steps past it, and continues only while that
                // byte's 0x80 flag is set.
                if ((b & 0x80) == 0) break;
                if (pos >= p.Length)
                    throw new EndOfStreamException("varint 未结束");
                // This adds the next byte's 7 bits, and the following pass re-reads that same byte
                // to check its continuation flag. Long runs of continuation bytes can push shift
                // past 63, and no limit on that is applied here.
                value += (ulong)(p[pos] & 0x7F) << shift;
                shift += 7;
            }
            off = pos;
            long v = (long)value;
            // The sign is applied after accumulating, so the magnitude is held unsigned and then
            // negated when bit 0x40 of the first byte is set.
            return (first & 0x40) == 0 ? v : -v;
        }

        /// <summary>成交量/成交额的 4 字节压缩浮点。</summary>
        internal static double DecVolume(uint value)
        {
            // Zero is handled separately because the formula below would otherwise return a small
            // positive power of two for it.
            if (value == 0) return 0;
            int raw = (int)value;
            int logpoint = raw >> 24;
            int hleax = (raw >> 16) & 0xFF;
            int lheax = (raw >> 8) & 0xFF;
            int lleax = raw & 0xFF;
            // The top byte is an exponent: a top byte of 74 gives 2^(74·2−127) = 2^21 = 2097152.
            double baseVal = Math.Pow(2, logpoint * 2 - 127);
            // Example: with the exponent above and a second byte of 64, part1 = 2097152·64/128 =
            // 1048576. With the lower bytes 0 the result is 3145728.
            double part1 = hleax > 128 ? baseVal * (64 + (hleax & 0x7F)) / 64 : baseVal * hleax / 128;
            double scale = (hleax & 0x80) != 0 ? 2 : 1;
            // When bit 0x80 of the second byte is set, the two lower bytes count double.
            double part2 = baseVal * lheax / 32768 * scale;
            double part3 = baseVal * lleax / 8388608 * scale;
            return baseVal + part1 + part2 + part3;
        }

        /// <summary>
        /// Little-endian 16-bit read with no bounds check. Callers must make sure off+1 lies within
        /// the array.
        /// </summary>
        internal static ushort U16(byte[] p, int off)
        {
            return (ushort)(p[off] | (p[off + 1] << 8));
        }

        /// <summary>
        /// Little-endian 32-bit read. The first byte needs no cast because the result is widened to
        /// uint by the later terms.
        /// </summary>
        internal static uint U32(byte[] p, int off)
        {
            return p[off] | ((uint)p[off + 1] << 8) | ((uint)p[off + 2] << 16) | ((uint)p[off + 3] << 24);
        }

        /// <summary>纯 6 位代码推市场：0 深 / 1 沪 / 2 北。</summary>
        internal static int MarketOf(string pure6)
        {
            // An empty code maps to 0 instead of throwing on pure6[0]. A null code is not handled
            // here.
            if (pure6.Length == 0) return 0;
            // These four prefixes are tested before the first-digit rule because otherwise a
            // leading 1 would fall through to 0.
            if (pure6.StartsWith("110") || pure6.StartsWith("111") || pure6.StartsWith("113") || pure6.StartsWith("118"))
                return 1;
            char c = pure6[0];
            // Example: "600519" starts with 6 and maps to 1; "430047" maps to 2; "000001" maps to
            // 0.
            if (c == '6' || c == '5' || c == '9') return 1;
            if (c == '4' || c == '8') return 2;
            return 0;
        }

        /// <summary>带 sh/sz/bj 前缀的代码推市场，无前缀时按纯代码推。</summary>
        internal static int MarketOfFull(string code)
        {
            // Null becomes an empty string, and the case is normalized so "SH600519" is read like
            // "sh600519".
            string c = (code ?? "").Trim().ToLowerInvariant();
            if (c.Length >= 8)
            {
                if (c.StartsWith("sh")) return 1;
                if (c.StartsWith("sz")) return 0;
                if (c.StartsWith("bj")) return 2;
            }
            // A prefix is trusted only when the code has at least 8 characters. A longer string
            // with an unknown prefix has its first two characters dropped and the rest goes to
            // MarketOf.
            return MarketOf(c.Length >= 8 ? c.Substring(2) : c);
        }

        /// <summary>
        /// Maps the period enum to the two 16-bit request fields. For the minute periods the second
        /// field equals the bar length in minutes; unknown periods fall back to the day mapping.
        /// </summary>
        internal static void PeriodCode(Period p, out ushort period, out ushort param)
        {
            switch (p)
            {
                case Period.Day: period = 4; param = 1; return;
                case Period.Week: period = 5; param = 1; return;
                case Period.M1: period = 7; param = 1; return;
                case Period.M5: period = 8; param = 5; return;
                case Period.M15: period = 8; param = 15; return;
                case Period.M30: period = 8; param = 30; return;
                case Period.M60: period = 8; param = 60; return;
                default: period = 4; param = 1; return;
            }
        }

        // ================================================================
        // K 线
        // ================================================================

        internal static byte[] KlineRequest(string pure6, ushort period, ushort param, ushort start, ushort count)
        {
            // Passing −1 for both makes the full overload take the market from the code and the
            // adjustment from AdjustMode.
            return KlineRequest(pure6, period, param, start, count, -1, -1);
        }

        /// <summary>market / adjust 为负时分别按代码推断、取 AdjustMode。</summary>
        internal static byte[] KlineRequest(string pure6, ushort period, ushort param, ushort start, ushort count, int market, int adjust)
        {
            // The request body is 42 bytes; only bytes 0–17 are filled and the rest stay zero.
            byte[] req = new byte[42];
            // Byte 0 is the market and byte 1 is zero; the six ASCII code digits follow at bytes
            // 2–7.
            req[0] = (byte)((market >= 0 ? market : MarketOf(pure6)) & 0xFF);
            req[1] = 0;
            // At most six code bytes are copied. A longer string is truncated and a shorter one
            // leaves zero bytes.
            byte[] code = Encoding.ASCII.GetBytes(pure6);
            Buffer.BlockCopy(code, 0, req, 2, Math.Min(6, code.Length));
            req[8] = (byte)(period & 0xFF);
            req[9] = (byte)((period >> 8) & 0xFF);
            req[10] = (byte)(param & 0xFF);
            req[11] = (byte)((param >> 8) & 0xFF);
            req[12] = (byte)(start & 0xFF);
            req[13] = (byte)((start >> 8) & 0xFF);
            req[14] = (byte)(count & 0xFF);
            req[15] = (byte)((count >> 8) & 0xFF);
            // Bytes 8–17 are period, param, start, count and adjustment, each 16-bit
            // little-endian; start counts back from the newest bar.
            ushort adj = (ushort)(adjust >= 0 ? adjust : AdjustMode);
            req[16] = (byte)(adj & 0xFF);
            req[17] = (byte)((adj >> 8) & 0xFF);
            return req;
        }

        /// <summary>
        /// Decodes a K-line reply: a 16-bit bar count, then per bar a 4-byte time, four price
        /// varints, and 4-byte volume and amount. Parsing stops at the first truncated or
        /// out-of-range record and keeps the bars decoded before it.
        /// </summary>
        internal static List<Bar> ParseBars(byte[] p, ushort period, ushort param)
        {
            List<Bar> bars = new List<Bar>();
            if (p == null || p.Length < 2) return bars;
            // The declared count only bounds the loop; the length checks below stop early when the
            // bytes run out.
            int count = U16(p, 0);
            int off = 2;
            long prevClose = 0;
            for (int i = 0; i < count; i++)
            {
                // These length checks cover the fixed-size fields only. A varint that runs past
                // the end throws from Varint, and GetKlinePage and FundBars catch that.
                if (off + 4 > p.Length) break;
                uint tRaw = U32(p, off);
                off += 4;
                DateTime time;
                // For these period codes the time is a plain yyyymmdd number: 20240315 becomes
                // 2024-03-15, and the time of day is fixed at 15:00.
                if (period == 4 || period == 5 || period == 6 || period == 9)
                {
                    int day = (int)(tRaw % 100);
                    int month = (int)(tRaw / 100 % 100);
                    int year = (int)(tRaw / 10000);
                    if (year < 1990 || year > 2100 || month < 1 || month > 12 || day < 1 || day > 31) break;
                    time = new DateTime(year, month, day, 15, 0, 0);
                }
                else
                {
                    // Minute-bar times pack the date into the low 16 bits and minutes after
                    // midnight into the high 16 bits.
                    int ymd = (int)tRaw & 0xFFFF;
                    int minutes = (int)(tRaw >> 16);
                    // Example: ymd 41275 gives year (41275 >> 11) + 2004 = 2024; 41275 % 2048 =
                    // 315, so month 3 and day 15. A minutes value of 570 gives 09:30.
                    int year = (ymd >> 11) + 2004;
                    int month = ymd % 2048 / 100;
                    int day = ymd % 2048 % 100;
                    // A minutes value outside one day means the rest of the page cannot be
                    // trusted, so it is logged and parsing stops. Bars parsed earlier are kept.
                    if (minutes < 0 || minutes > 1439)
                    {
                        ErrLog.Note(string.Format("Tdx7709.ParseBars 时间字段越界（畸形包，已丢弃本页剩余）: period={0} param={1} 第{2}根/共{3}根 tRaw=0x{4:X8} 解析出 y={5} m={6} d={7} 时={8} 分={9} —— 合法范围 时0~23 分0~59",
                            period, param, i, count, tRaw, year, month, day, minutes / 60, minutes % 60));
                        break;
                    }
                    // Month and day are not range-checked in this branch, so a bad value makes the
                    // DateTime constructor throw. The page caller catches that.
                    if (year < 1990 || year > 2100) break;
                    time = new DateTime(year, month, day, minutes / 60, minutes % 60, 0);
                }
                long openDiff = Varint(p, ref off);
                long closeDiff = Varint(p, ref off);
                long highDiff = Varint(p, ref off);
                long lowDiff = Varint(p, ref off);
                // Open is a delta from the previous bar's close, starting from 0 for the first
                // bar. Close, high and low are deltas from this bar's open, so an error in one bar
                // carries into every later bar.
                long open = prevClose + openDiff;
                long close = open + closeDiff;
                long high = open + highDiff;
                long low = open + lowDiff;
                prevClose = close;
                // Checked after the four varints because volume and amount come after them. The
                // prices are decoded but the bar is dropped when these 8 bytes are missing.
                if (off + 8 > p.Length) break;
                uint volRaw = U32(p, off);
                off += 4;
                uint amtRaw = U32(p, off);
                off += 4;
                Bar bar = new Bar();
                bar.Time = time;
                // Example: a close of 1725500 thousandths becomes 1725.5.
                bar.Open = open / PRICE_DIV_KLINE;
                bar.Close = close / PRICE_DIV_KLINE;
                bar.High = high / PRICE_DIV_KLINE;
                bar.Low = low / PRICE_DIV_KLINE;
                // Both use the packed-float format rather than plain integers.
                bar.Volume = DecVolume(volRaw);
                bar.Amount = DecVolume(amtRaw);
                bars.Add(bar);
            }
            return bars;
        }

        /// <summary>
        /// Convenience overload that infers the market from the code and uses AdjustMode.
        /// </summary>
        public static List<Bar> GetKline(string pure6, Period p, int limit, out string err)
        {
            return GetKline(pure6, p, limit, out err, -1, -1);
        }

        /// <summary>按页（每页最多 800 根）从最新往前取，最多 8 页，拼成时间正序。</summary>
        public static List<Bar> GetKline(string pure6, Period p, int limit, out string err, int market, int adjust)
        {
            err = null;
            // Only the length is checked. Characters beyond six are ignored when the request is
            // built.
            if (string.IsNullOrEmpty(pure6) || pure6.Length < 6)
            {
                err = "代码不合法";
                return null;
            }
            ushort period, param;
            PeriodCode(p, out period, out param);
            // A zero or negative limit is replaced by the per-period default from Periods.
            if (limit <= 0) limit = Periods.DefaultLimit(p);
            List<Bar> all = null;
            int got = 0;
            int pages = 0;
            int start = 0;
            // At most 8 pages of 800 bars, so at most 6400 bars, whatever the limit.
            while (got < limit && pages < 8)
            {
                pages++;
                int want = limit - got;
                // Example: a limit of 2000 asks for 800, then 800, then 400.
                if (want > KLINE_PAGE) want = KLINE_PAGE;
                string pageErr;
                List<Bar> page;
                try
                {
                    page = GetKlinePage(pure6, p, start, want, out pageErr, market, adjust);
                }
                catch (Exception ex)
                {
                    ErrLog.Note("Tdx7709.GetKline.Page", ex);
                    page = null;
                    pageErr = ex.Message;
                }
                // A failed or empty first page fails the whole call. A later failure keeps what
                // was already fetched, and err then holds that page's message even though bars are
                // returned.
                if (page == null || page.Count == 0)
                {
                    err = pageErr;
                    // This breaks with the partial result; err stays set.
                    if (all != null) break;
                    return null;
                }
                // Each page is older than the ones before it, so it goes in front, keeping the
                // list in time order.
                if (all == null) all = page;
                else all.InsertRange(0, page);
                got += page.Count;
                start += page.Count;
                // A short page means the server has no older bars, so paging stops.
                if (page.Count < want) break;
            }
            if (all == null || all.Count == 0)
            {
                if (err == null) err = "7709 返回空数据";
                return null;
            }
            // Pages never ask for more than remains, so this trims only if the server returned
            // extra. Dropping from the front discards the oldest bars.
            if (all.Count > limit)
                all.RemoveRange(0, all.Count - limit);
            return all;
        }

        // ================================================================
        // 榜单快照
        // ================================================================

        internal static byte[] CategoryRequest(int category, int start, int count)
        {
            // Nine 16-bit little-endian fields make an 18-byte body: board id, start offset and
            // page size in fields 0, 2 and 3, fixed values in fields 5 and 7, zeros elsewhere.
            byte[] req = new byte[18];
            ushort[] fields = new ushort[9];
            fields[0] = (ushort)category;
            fields[2] = (ushort)start;
            fields[3] = (ushort)count;
            fields[5] = 5;
            fields[7] = 1;
            // Writes each field low byte first.
            for (int i = 0; i < fields.Length; i++)
            {
                req[i * 2] = (byte)(fields[i] & 0xFF);
                req[i * 2 + 1] = (byte)((fields[i] >> 8) & 0xFF);
            }
            return req;
        }

        /// <summary>解析一条快照记录，返回下一条的偏移；数据不足返回 -1。</summary>
        internal static int ParseSnapRecord(byte[] p, int off, Snap r)
        {
            // Decodes one board record into r and returns the offset of the next record. It
            // returns −1 when the fixed-size parts do not fit. Varints that run past the end throw
            // instead.
            if (off + 9 > p.Length) return -1;
            int market = p[off];
            // The code is read as 6 ASCII characters after the market byte; the 2 bytes after it
            // are skipped by the off += 9 below.
            string pure = Encoding.ASCII.GetString(p, off + 1, 6);
            off += 9;
            // Current price is absolute; previous close, open, high, low and the best bid and ask
            // are deltas from it.
            long price = Varint(p, ref off);
            long preCloseDiff = Varint(p, ref off);
            long openDiff = Varint(p, ref off);
            long highDiff = Varint(p, ref off);
            long lowDiff = Varint(p, ref off);
            long serverTime = Varint(p, ref off);
            // Values read with no target are decoded only to advance the offset.
            Varint(p, ref off);
            long totalHand = Varint(p, ref off);
            Varint(p, ref off);
            uint amountRaw = U32(p, off);
            off += 4;
            long inside = Varint(p, ref off);
            long outside = Varint(p, ref off);
            Varint(p, ref off);
            Varint(p, ref off);
            long bid1Diff = Varint(p, ref off);
            long ask1Diff = Varint(p, ref off);
            Varint(p, ref off);
            Varint(p, ref off);
            // A 56-byte block of fixed fields follows the varints. A copy is kept in TailRaw, and
            // several values are read from it at fixed offsets.
            if (off + 56 > p.Length) return -1;
            int tail = off;
            off += 56;
            r.TailRaw = new byte[56];
            Buffer.BlockCopy(p, tail, r.TailRaw, 0, 56);

            // Market 2 gives "bj", 1 gives "sh", and any other value gives "sz", so "600519" with
            // market 1 becomes "sh600519".
            r.Code = (market == 2 ? "bj" : market == 1 ? "sh" : "sz") + pure;
            r.Pure = pure;
            r.Price = price / PRICE_DIV_SNAP;
            // Example: price 1234 and delta −34 give a previous close of 1200/100 = 12.00, and
            // ChangePct = (12.34 − 12.00)/12.00·100 ≈ 2.83.
            r.PreClose = (price + preCloseDiff) / PRICE_DIV_SNAP;
            r.Open = (price + openDiff) / PRICE_DIV_SNAP;
            r.High = (price + highDiff) / PRICE_DIV_SNAP;
            r.Low = (price + lowDiff) / PRICE_DIV_SNAP;
            r.Bid1 = (price + bid1Diff) / PRICE_DIV_SNAP;
            r.Ask1 = (price + ask1Diff) / PRICE_DIV_SNAP;
            r.TotalHand = totalHand;
            r.InsideCount = inside;
            r.OutsideCount = outside;
            r.Amount = DecVolume(amountRaw);
            // Total hands are converted to shares at 100 per hand.
            r.Volume = totalHand * 100.0;
            if (r.PreClose > 0)
                r.ChangePct = (r.Price - r.PreClose) / r.PreClose * 100;
            // These tail values are signed 16-bit little-endian integers in hundredths, so raw 250
            // becomes 2.50 and raw −250 becomes −2.50.
            r.RiseSpeed = (short)(p[tail + 2] | (p[tail + 3] << 8)) / 100.0;
            r.Turnover = (short)(p[tail + 4] | (p[tail + 5] << 8)) / 100.0;
            r.OpeningRush = (short)(p[tail + 10] | (p[tail + 11] << 8)) / 100.0;
            // These two are read as 4-byte floats in the machine's byte order; they come back
            // little-endian only on little-endian hosts.
            r.Depth = BitConverter.ToSingle(p, tail + 26);
            r.VolRatio = BitConverter.ToSingle(p, tail + 22);
            try
            {
                long t = serverTime;
                // Only values longer than 12 digits are treated as yyyyMMddHHmmss. Example:
                // 20240315093000 gives 2024-03-15 09:30:00. Shorter values leave Time at MinValue.
                if (t > 1000000000000L)
                {
                    r.Time = new DateTime((int)(t / 10000000000L), (int)(t / 100000000L % 100),
                        (int)(t / 1000000L % 100), (int)(t / 10000L % 100), (int)(t / 100L % 100), (int)(t % 100));
                }
            }
            catch { }
            // Returned even when the time failed to parse, because a bad time leaves the record
            // itself decodable.
            return off;
        }

        /// <summary>分页读取一个榜单，每页 80 条。</summary>
        public static List<Snap> GetBoard(Board board, int maxPages, out string err)
        {
            err = null;
            List<Snap> list = new List<Snap>();
            int start = 0;
            for (int page = 0; page < maxPages; page++)
            {
                string callErr;
                // Pages of 80 records. start advances by the number actually parsed, so a partly
                // decoded page is followed by a request from the first missing record.
                byte[] data = Call(T_CATEGORY, CategoryRequest((int)board, start, 80), out callErr);
                if (data == null)
                {
                    err = callErr;
                    // Only a failure on the very first page returns null. Later failures return
                    // what was collected, with err still set.
                    if (list.Count != 0) break;
                    return null;
                }
                // The record count sits at bytes 2–3 and records start at byte 4; a shorter reply
                // ends paging.
                if (data.Length < 4) break;
                int count = U16(data, 2);
                if (count == 0) break;
                int off = 4;
                int parsed = 0;
                for (int i = 0; i < count; i++)
                {
                    Snap snap = new Snap();
                    int next = ParseSnapRecord(data, off, snap);
                    // A truncated record ends this page. The records before it are kept and
                    // counted.
                    if (next < 0) break;
                    off = next;
                    parsed++;
                    list.Add(snap);
                }
                if (parsed == 0) break;
                // Paging goes on until maxPages, an empty page, a page with nothing parseable, or
                // a call failure.
                start += parsed;
            }
            return list;
        }

        /// <summary>沪 A + 深 A + 北交所全市场快照，按代码去重。</summary>
        public static Dictionary<string, Snap> GetAllA()
        {
            Dictionary<string, Snap> all = new Dictionary<string, Snap>();
            // Boards are read in this order, and when a code appears twice the copy from the
            // earlier board is kept.
            Board[] boards = new Board[] { Board.ShanghaiA, Board.ShenzhenA, Board.Beijing };
            string lastErr = "";
            for (int b = 0; b < boards.Length; b++)
            {
                List<Snap> list = null;
                string err;
                try
                {
                    // Up to 60 pages of 80, or 4800 records, per board. GetBoard's own error text
                    // is kept only when a board returns nothing.
                    list = GetBoard(boards[b], 60, out err);
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                }
                if (list == null)
                {
                    lastErr = err;
                    continue;
                }
                for (int i = 0; i < list.Count; i++)
                {
                    Snap s = list[i];
                    // Null records or records with an empty code are skipped.
                    if (s != null && !string.IsNullOrEmpty(s.Code) && !all.ContainsKey(s.Code))
                        all[s.Code] = s;
                }
            }
            // LastError is set only when all three boards gave nothing; partial results return
            // without an error.
            if (all.Count == 0)
            {
                LastError = lastErr;
                return null;
            }
            return all;
        }

        /// <summary>
        /// Sums the record counts of the same three boards without removing duplicates. A board
        /// that fails adds 0, and no error is reported.
        /// </summary>
        public static int CountAllA()
        {
            int total = 0;
            foreach (Board board in new Board[] { Board.ShanghaiA, Board.ShenzhenA, Board.Beijing })
            {
                string err;
                List<Snap> list = GetBoard(board, 60, out err);
                if (list != null) total += list.Count;
            }
            return total;
        }

        // ================================================================
        // 主站探测
        // ================================================================

        /// <summary>逐个主站连接+握手，返回 "主站\t耗时\t名称" 或失败原因。</summary>
        public static List<string> ProbeHosts()
        {
            List<string> result = new List<string>();
            foreach (string entry in Hosts())
            {
                string host = entry;
                int port = PORT;
                int colon = host.IndexOf(':');
                if (colon > 0)
                {
                    int p;
                    if (int.TryParse(host.Substring(colon + 1), out p)) port = p;
                    host = host.Substring(0, colon);
                }
                TcpClient tcp = new TcpClient();
                try
                {
                    DateTime t0 = DateTime.Now;
                    IAsyncResult ar = tcp.BeginConnect(host, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(1500))
                    {
                        result.Add(entry + "\t超时");
                        tcp.Close();
                        continue;
                    }
                    tcp.EndConnect(ar);
                    tcp.NoDelay = true;
                    NetworkStream ns = tcp.GetStream();
                    byte[] req = new byte[13];
                    // Builds by hand the 13-byte handshake frame that Send would produce for id 1:
                    // id 1, control byte, declared length 3 twice, handshake type and payload byte
                    // 1.
                    req[0] = REQ_PREFIX;
                    req[1] = 1;
                    req[2] = 0;
                    req[3] = 0;
                    req[4] = 0;
                    req[5] = CTRL;
                    req[6] = 3;
                    req[7] = 0;
                    req[8] = 3;
                    req[9] = 0;
                    // Only the low byte of the type is written; the high byte of 13 is zero
                    // anyway.
                    req[10] = (byte)T_HANDSHAKE;
                    req[11] = 0;
                    req[12] = 1;
                    ns.Write(req, 0, req.Length);

                    byte[] hdr = new byte[RSP_HDR];
                    int got = 0;
                    while (got < RSP_HDR)
                    {
                        ns.ReadTimeout = 2000;
                        int n = ns.Read(hdr, got, RSP_HDR - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    if (got < RSP_HDR)
                        throw new IOException("握手响应不完整");
                    // Uses the on-wire body length from bytes 12–13 and reads that many bytes. The
                    // body is not inflated and no total timeout bounds this loop beyond the 2000
                    // ms per-read timeout set on the header reads.
                    int bodyLen = hdr[12] | (hdr[13] << 8);
                    byte[] body = new byte[bodyLen];
                    got = 0;
                    while (got < bodyLen)
                    {
                        int n = ns.Read(body, got, bodyLen - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    int ms = (int)(DateTime.Now - t0).TotalMilliseconds;
                    // The display name is bytes 68–151 of the body decoded as GBK, with trailing
                    // NULs and spaces trimmed. A body shorter than 152 bytes gives an empty name.
                    string name = body.Length < 152
                        ? ""
                        : Encoding.GetEncoding("GBK").GetString(body, 68, 84).TrimEnd('\0', ' ');
                    result.Add(string.Format("{0}\t{1} ms\t{2}", entry, ms, name.Trim()));
                    ns.Close();
                    tcp.Close();
                }
                catch (Exception ex)
                {
                    result.Add(entry + "\t失败\t" + ex.Message);
                    try { tcp.Close(); } catch { }
                }
            }
            return result;
        }

        // ================================================================
        // 逐笔
        // ================================================================

        /// <summary>分页（每页最多 1800 笔）读当日逐笔，最多 20 页。</summary>
        public static List<Tick> GetTicks(string pure6, int count, out string err)
        {
            err = null;
            List<Tick> ticks = new List<Tick>();
            if (string.IsNullOrEmpty(pure6) || pure6.Length < 6)
            {
                err = "代码不合法";
                return null;
            }
            // A zero or negative count defaults to 500.
            if (count <= 0) count = 500;
            int start = 0;
            int pages = 0;
            // Up to 20 pages of 1800, so 36000 ticks at most.
            while (ticks.Count < count && pages < 20)
            {
                pages++;
                int want = count - ticks.Count;
                // Each request asks for no more than 1800 ticks.
                if (want > 1800) want = 1800;
                byte[] req = new byte[12];
                req[0] = (byte)(MarketOf(pure6) & 0xFF);
                req[1] = 0;
                byte[] code = Encoding.ASCII.GetBytes(pure6);
                Buffer.BlockCopy(code, 0, req, 2, Math.Min(6, code.Length));
                req[8] = (byte)(start & 0xFF);
                req[9] = (byte)((start >> 8) & 0xFF);
                req[10] = (byte)(want & 0xFF);
                req[11] = (byte)((want >> 8) & 0xFF);
                string callErr;
                // Request type 4037 with market, code, 16-bit start and 16-bit count in the same
                // layout that FundTrades uses.
                byte[] data = Call(4037, req, out callErr);
                if (data == null)
                {
                    err = callErr;
                    if (ticks.Count != 0) break;
                    return null;
                }
                List<Tick> pageTicks = new List<Tick>();
                int parsed = ParseTicks(data, pageTicks);
                if (parsed == 0) break;
                // Later pages hold earlier ticks, so each page goes in front to keep the list in
                // time order.
                ticks.InsertRange(0, pageTicks);
                start += parsed;
                if (parsed < want) break;
            }
            if (ticks.Count == 0)
            {
                if (err == null) err = "7709 逐笔返回空";
                return null;
            }
            // Surplus ticks are cut from the start of the list, keeping the newest.
            if (ticks.Count > count)
                ticks.RemoveRange(0, ticks.Count - count);
            return ticks;
        }

        /// <summary>
        /// Decodes a tick page into list and returns how many ticks were added. Each tick has a
        /// 16-bit minute of day, a price delta, volume, a value stored as N2, a buy/sell flag and
        /// one more skipped varint.
        /// </summary>
        internal static int ParseTicks(byte[] p, List<Tick> list)
        {
            if (p == null || p.Length < 4) return 0;
            int count = U16(p, 0);
            int off = 2;
            // Prices build up from 0 through the deltas, so the first tick's delta is its full
            // price in hundredths.
            long price = 0;
            int parsed = 0;
            for (int i = 0; i < count; i++)
            {
                if (off + 2 > p.Length) break;
                int minutes = U16(p, off);
                off += 2;
                long priceDiff = Varint(p, ref off);
                long vol = Varint(p, ref off);
                long n2 = Varint(p, ref off);
                long buySell = Varint(p, ref off);
                Varint(p, ref off);
                // Example: deltas 1725, then +2, then −1 give 17.25, 17.27, 17.26.
                price += priceDiff;
                Tick t = new Tick();
                t.Price = price / 100.0;
                t.Volume = vol;
                t.N2 = n2;
                t.BuySell = (int)buySell;
                int hour = minutes / 60;
                int minute = minutes % 60;
                // Each tick is dated today on the local clock, whatever day the data is from.
                // Out-of-range hours or minutes become 0 rather than throwing.
                t.Time = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
                    hour < 24 ? hour : 0, minute < 60 ? minute : 0, 0);
                list.Add(t);
                parsed++;
            }
            return parsed;
        }

        // ================================================================
        // K 线分页
        // ================================================================

        public static List<Bar> GetKlinePage(string pure6, Period p, int start, int count, out string err)
        {
            return GetKlinePage(pure6, p, start, count, out err, -1, -1);
        }

        /// <summary>读一页 K 线，start 为从最新一根往前数的偏移。</summary>
        public static List<Bar> GetKlinePage(string pure6, Period p, int start, int count, out string err, int market, int adjust)
        {
            err = null;
            if (string.IsNullOrEmpty(pure6) || pure6.Length < 6)
            {
                err = "代码不合法";
                return null;
            }
            ushort period, param;
            PeriodCode(p, out period, out param);
            if (count <= 0) count = KLINE_PAGE;
            if (start < 0) start = 0;
            // The request carries start as 16 bits, so offsets are clamped to 0–65535 before the
            // cast.
            if (start > 65535) start = 65535;
            if (count > KLINE_PAGE) count = KLINE_PAGE;
            string callErr;
            // The reply body goes straight to ParseBars with the same period code, since the time
            // encoding depends on it.
            byte[] data = Call(T_KLINES, KlineRequest(pure6, period, param, (ushort)start, (ushort)count, market, adjust), out callErr);
            if (data == null)
            {
                err = callErr;
                return null;
            }
            List<Bar> bars;
            try
            {
                // ParseBars can throw on a varint that runs past the end or an invalid minute-bar
                // date; that is turned into an error message instead of escaping.
                bars = ParseBars(data, period, param);
            }
            catch (Exception ex)
            {
                ErrLog.Note("Tdx7709.GetKlinePage.ParseBars", ex);
                err = "解析K线数据出错: " + ex.Message;
                return null;
            }
            // An empty page is reported as an error, so callers see null rather than an empty
            // list.
            if (bars.Count == 0)
            {
                err = "该页返回空";
                return null;
            }
            return bars;
        }

        /// <summary>取指定交易日的 1 分钟线，每页 150 根往前翻，按时分去重后正序返回。</summary>
        public static List<Bar> Get1MinOnDay(string pure6, DateTime day, int maxPages)
        {
            // A zero or negative maxPages defaults to 20 pages of 150 bars, or 3000 one-minute
            // bars back from the newest.
            if (maxPages <= 0) maxPages = 20;
            List<Bar> hits = new List<Bar>();
            for (int page = 0; page < maxPages; page++)
            {
                string err;
                // Uses the convenience overload, so the market is inferred from the code and the
                // adjustment comes from AdjustMode.
                List<Bar> bars = GetKlinePage(pure6, Period.M1, page * 150, 150, out err);
                if (bars == null || bars.Count == 0) break;
                // Within a page, bars run from oldest to newest. A requested day later than the
                // newest bar cannot appear, so paging stops.
                DateTime oldest = bars[0].Time.Date;
                DateTime newest = bars[bars.Count - 1].Time.Date;
                if (day.Date > newest) break;
                for (int i = 0; i < bars.Count; i++)
                {
                    if (bars[i].Time.Date == day.Date)
                        hits.Add(bars[i]);
                }
                // Once this page reaches back before the target day, older pages cannot hold it,
                // so paging stops.
                if (oldest < day.Date) break;
            }
            if (hits.Count == 0) return null;
            Dictionary<string, Bar> byMinute = new Dictionary<string, Bar>();
            for (int i = 0; i < hits.Count; i++)
                byMinute[hits[i].Time.ToString("HHmm")] = hits[i];
            List<Bar> result = new List<Bar>(byMinute.Values);
            result.Sort((a, b) => a.Time.CompareTo(b.Time));
            return result;
        }

        /// <summary>
        /// Runs a host probe, a 30-bar daily fetch, a full three-board count and a 200-tick fetch
        /// in sequence, and returns a multi-line report with each step's elapsed milliseconds. The
        /// steps use the shared pool and overwrite LastError like any other call.
        /// </summary>
        public static string SelfTest()
        {
            StringBuilder sb = new StringBuilder();
            List<string> probe = ProbeHosts();
            sb.AppendLine("---- 7709 主站探测 ----");
            for (int i = 0; i < probe.Count; i++)
                sb.AppendLine("  " + probe[i]);

            DateTime t0 = DateTime.Now;
            string err;
            // The daily line reports the count and the last bar's date and close; with a null
            // result, the error text is printed instead.
            List<Bar> bars = GetKline("600519", Period.Day, 30, out err);
            int ms = (int)(DateTime.Now - t0).TotalMilliseconds;
            sb.AppendLine("---- 日K 自检 (600519, 30 根) ----");
            if (bars == null)
                sb.AppendLine("  失败: " + err);
            else
                sb.AppendLine(string.Format("  {0} ms, {1} 根, 末根 {2:yyyy-MM-dd} C={3:F2}",
                    ms, bars.Count, bars[bars.Count - 1].Time, bars[bars.Count - 1].Close));

            t0 = DateTime.Now;
            int total = CountAllA();
            ms = (int)(DateTime.Now - t0).TotalMilliseconds;
            sb.AppendLine("---- 全市场自检 ----");
            sb.AppendLine(string.Format("  {0} ms, {1} 只", ms, total));

            t0 = DateTime.Now;
            List<Tick> ticks = GetTicks("600519", 200, out err);
            ms = (int)(DateTime.Now - t0).TotalMilliseconds;
            sb.AppendLine("---- 逐笔自检 (600519, 200 笔) ----");
            if (ticks == null)
            {
                sb.AppendLine("  失败: " + err);
            }
            else
            {
                int buys = 0;
                for (int i = 0; i < ticks.Count; i++)
                {
                    // A BuySell value of 0 is counted as a buy and every other value as a sell,
                    // the same split Tick.ToString uses.
                    if (ticks[i].BuySell == 0) buys++;
                }
                sb.AppendLine(string.Format("  {0} ms, {1} 笔, 主动买 {2} / 主卖 {3}, 末笔 {4}",
                    ms, ticks.Count, buys, ticks.Count - buys, ticks[ticks.Count - 1]));
            }
            return sb.ToString();
        }

        // ================================================================
        // 资金流：独立连接池与主站
        // ================================================================

        private static readonly string[] FixedMoneyHosts = new string[]
        {
            "180.153.18.170", "58.34.106.207", "116.128.207.164",
            "120.253.221.207", "202.108.254.67", "115.238.56.198"
        };
        /// <summary>设了 CustomHosts 时资金池也只连它，不再带内置站点。</summary>
        private static string[] MoneyHosts { get { return (CustomHosts ?? "").Trim().Length > 0 ? Hosts() : FixedMoneyHosts; } }
        /// <summary>
        /// Six slots kept apart from the main ring, so money-flow requests never wait behind long
        /// board or K-line calls.
        /// </summary>
        private static readonly Slot[] MoneySlots = new Slot[]
        {
            new Slot(), new Slot(), new Slot(), new Slot(), new Slot(), new Slot()
        };
        /// <summary>
        /// Guards MoneyRetry, MoneyPreferred and MoneyNext, which every money-pool caller shares.
        /// It is taken only briefly and never while waiting on a socket.
        /// </summary>
        private static readonly object MoneySync = new object();
        /// <summary>失败主站在此时刻之前不再尝试。</summary>
        private static readonly Dictionary<string, DateTime> MoneyRetry = new Dictionary<string, DateTime>();
        /// <summary>
        /// Host that last returned usable money data. Each fetch tries it right after the slot's
        /// current host.
        /// </summary>
        private static string MoneyPreferred = "";
        /// <summary>
        /// Round-robin counter shared by MoneyFlow and FundCall; masked non-negative before the
        /// modulo.
        /// </summary>
        private static int MoneyNext;

        /// <summary>
        /// Accepts only an 8-character code with a sh, sz or bj prefix and six digits. It picks the
        /// first money slot that can be locked within 50 ms and holds that lock for the whole
        /// fetch.
        /// </summary>
        internal static IntradayFundFlow.Snapshot MoneyFlow(string code)
        {
            // Anything else gets an error snapshot instead of a network request.
            if (code == null || code.Length != 8
                || (!code.StartsWith("sh") && !code.StartsWith("sz") && !code.StartsWith("bj"))
                || !MarketData.IsAllDigits(code.Substring(2)))
                return new IntradayFundFlow.Snapshot { Error = "此品种暂不支持" };
            int first;
            lock (MoneySync)
            {
                // Example: with MoneyNext at 7 and six slots, the search starts at slot 1 and
                // wraps around.
                first = (MoneyNext++ & int.MaxValue) % MoneySlots.Length;
            }
            for (int i = 0; i < MoneySlots.Length; i++)
            {
                Slot slot = MoneySlots[(first + i) % MoneySlots.Length];
                // Returns on the first slot it locks, whatever FetchMoney's result; it does not go
                // on to other slots after a failure.
                if (Monitor.TryEnter(slot.Lock, 50))
                {
                    try
                    {
                        return FetchMoney(slot, code);
                    }
                    finally
                    {
                        Monitor.Exit(slot.Lock);
                    }
                }
            }
            return new IntradayFundFlow.Snapshot { Error = "资金连接忙，稍后重试" };
        }

        /// <summary>
        /// Tries hosts in order: the slot's connected host, then the preferred host, then
        /// MoneyHosts. Hosts still in their 30-second back-off are skipped and at most three are
        /// tried. It keeps the reply with the latest data date and returns early once that date is
        /// today or the clock is outside the trading window.
        /// </summary>
        private static IntradayFundFlow.Snapshot FetchMoney(Slot slot, string code)
        {
            DateTime started = DateTime.Now;
            // Building the list with de-duplication keeps a reused connection first, so a healthy
            // socket is not dropped just to follow the list order.
            List<string> hosts = new List<string>();
            if (slot.Stream != null && slot.Tcp != null && slot.Tcp.Connected)
                hosts.Add(slot.Host);
            lock (MoneySync)
            {
                if (MoneyPreferred.Length > 0 && !hosts.Contains(MoneyPreferred))
                    hosts.Add(MoneyPreferred);
            }
            foreach (string h in MoneyHosts)
            {
                if (!hosts.Contains(h)) hosts.Add(h);
            }

            IntradayFundFlow.Snapshot best = null;
            int attempts = 0;
            bool answered = false;
            foreach (string host in hosts)
            {
                lock (MoneySync)
                {
                    DateTime until;
                    // The back-off is compared against the start time of this fetch, so a host
                    // marked during this run is not skipped later in the same run.
                    if (MoneyRetry.TryGetValue(host, out until) && until > started) continue;
                }
                // Counts only hosts actually tried, so skipped hosts don't use up the three
                // attempts.
                if (++attempts > 3) break;
                try
                {
                    if (slot.Stream == null || slot.Tcp == null || !slot.Tcp.Connected || slot.Host != host)
                        ConnectMoney(slot, host);
                    uint message;
                    // The slot counter is incremented here but only its low 8 bits go into the
                    // request id, which MoneyRequest also returns for matching.
                    byte[] req = MoneyRequest(code, ++slot.MsgId, out message);
                    slot.Stream.WriteTimeout = MoneyTimeout;
                    slot.Stream.Write(req, 0, req.Length);
                    Frame reply = null;
                    Stopwatch sw = Stopwatch.StartNew();
                    // Up to 8 frames are read within 1800 ms in total. Frames with another type or
                    // id are discarded, which clears stale replies left on a reused socket.
                    for (int i = 0; i < 8 && sw.ElapsedMilliseconds < MoneyTimeout; i++)
                    {
                        Frame f = ReadFrame(slot, Math.Max(1, MoneyTimeout - (int)sw.ElapsedMilliseconds));
                        // 4092 is the type byte pair MoneyRequest writes, and message is the id it
                        // wrote.
                        if (f.Type == 4092 && f.MsgId == message)
                        {
                            reply = f;
                            break;
                        }
                    }
                    if (reply == null)
                        throw new InvalidDataException("资金响应不匹配");
                    answered = true;
                    IntradayFundFlow.Snapshot snap = ParseMoneyFlow(reply.Data, code, DateTime.Now);
                    if (snap.Latest != null)
                    {
                        if (best == null || snap.Latest.At > best.Latest.At)
                            best = snap;
                        // Weekdays from 09:35 to before 15:05 local time count as trading time.
                        // During that window only data dated today ends the search; outside it any
                        // dated reply does.
                        bool trading = started.DayOfWeek != DayOfWeek.Saturday && started.DayOfWeek != DayOfWeek.Sunday
                            && started.TimeOfDay >= new TimeSpan(9, 35, 0) && started.TimeOfDay < new TimeSpan(15, 5, 0);
                        // Example: on a weekday at 10:00 a reply whose latest point is yesterday
                        // is kept as best, and the next host is asked.
                        if (!trading || snap.Latest.At.Date == started.Date)
                        {
                            lock (MoneySync)
                            {
                                MoneyPreferred = host;
                            }
                            return snap;
                        }
                    }
                }
                catch
                {
                    // Any failure, including a parse error or an unmatched reply, drops the socket
                    // and keeps this host out for 30 seconds for every caller.
                    CloseSlot(slot);
                    lock (MoneySync)
                    {
                        MoneyRetry[host] = DateTime.Now.AddSeconds(30);
                    }
                }
            }
            // With no dated data at all, the message tells whether some host replied with nothing
            // usable or no host gave a valid reply.
            if (best == null)
                return new IntradayFundFlow.Snapshot { Error = answered ? "通达信暂未提供此品种资金" : "通达信资金更新失败，自动重连" };
            return best;
        }

        /// <summary>
        /// Opens a money-pool connection to one given host and handshakes, using the 1800 ms money
        /// timeout for the connect, writes and the handshake reply. On any failure it leaves the
        /// slot closed and rethrows.
        /// </summary>
        private static void ConnectMoney(Slot slot, string host)
        {
            CloseSlot(slot);
            TcpClient tcp = new TcpClient();
            try
            {
                // 主站可写成 host:port，与 Connect 相同。
                string addr = host;
                // Same host:port parsing as Connect; slot.Host keeps the full entry, so it matches
                // MoneyHosts entries on later comparisons.
                int port = PORT, colon = host.IndexOf(':');
                if (colon > 0)
                {
                    int p;
                    if (int.TryParse(host.Substring(colon + 1), out p)) port = p;
                    addr = host.Substring(0, colon);
                }
                IAsyncResult ar = tcp.BeginConnect(addr, port, null, null);
                // The wait handle is disposed once the timed wait finishes.
                using (WaitHandle wait = ar.AsyncWaitHandle)
                {
                    if (!wait.WaitOne(MoneyTimeout))
                        throw new TimeoutException("资金主站连接超时");
                }
                tcp.EndConnect(ar);
                tcp.NoDelay = true;
                slot.Tcp = tcp;
                slot.Stream = tcp.GetStream();
                slot.Host = host;
                slot.MsgId = 0;
                // The write timeout is set on the stream, so the handshake write and later request
                // writes on this connection can't block beyond 1800 ms.
                slot.Stream.WriteTimeout = MoneyTimeout;
                Send(slot, T_HANDSHAKE, new byte[] { 1 });
                Frame f = ReadFrame(slot, MoneyTimeout);
                if (f.Type != T_HANDSHAKE || f.Data.Length < 189)
                    throw new InvalidDataException("资金主站握手异常");
            }
            catch
            {
                tcp.Close();
                CloseSlot(slot);
                throw;
            }
        }

        /// <summary>
        /// Builds the 50-byte money-flow request in place instead of through Send, and returns
        /// through message the id the reply must echo.
        /// </summary>
        internal static byte[] MoneyRequest(string code, int sequence, out uint message)
        {
            // Example: sequence 5 gives 0x05 | 0x2D00 | 0x7E0000 = 0x7E2D05. Only the low byte
            // changes between requests.
            message = (uint)((sequence & 0xFF) | 0x2D00 | 0x7E0000);
            byte[] req = new byte[50];
            req[0] = REQ_PREFIX;
            Buffer.BlockCopy(BitConverter.GetBytes(message), 0, req, 1, 4);
            req[5] = CTRL;
            // Declared length 40 in bytes 6 and 8 means a 38-byte payload after the 12-byte
            // header, which gives the 50-byte frame.
            req[6] = 40;
            req[8] = 40;
            req[10] = 0xFC;
            req[11] = 0x0F;
            // Byte 10–11 hold 0x0FFC, which is 4092, the type FetchMoney waits for. Byte 12 is the
            // market, 1 for sh, 2 for bj, 0 otherwise.
            req[12] = (byte)(code.StartsWith("sh") ? 1 : code.StartsWith("bj") ? 2 : 0);
            // The six digits after the prefix go at byte 14; the caller has already checked the
            // code has exactly eight characters.
            Encoding.ASCII.GetBytes(code.Substring(2)).CopyTo(req, 14);
            return req;
        }

        /// <summary>解析资金日汇总：每条记录 40 字节头 + N 行 88 字节。记录不合法时返回不含数据点的快照。</summary>
        internal static IntradayFundFlow.Snapshot ParseMoneyFlow(byte[] payload, string code, DateTime now)
        {
            IntradayFundFlow.Snapshot snap = new IntradayFundFlow.Snapshot
            {
                DailySummary = true,
                FetchedAt = now,
                Source = "通达信资金直连",
                Detail = "资金日期来自通达信主站；主力=大单+超大单净额，散户=小单净额。\r\n该接口返回当日累计和最近交易日汇总，不把当日累计当作近5分钟资金。"
            };
            // Every early return hands back this snapshot with no points, which FetchMoney treats
            // as no data.
            if (payload == null || payload.Length < 40) return snap;
            int market = code.StartsWith("sh") ? 1 : code.StartsWith("bj") ? 2 : 0;
            int off = 0;
            SortedDictionary<DateTime, IntradayFundFlow.Point> points = new SortedDictionary<DateTime, IntradayFundFlow.Point>();
            while (off < payload.Length)
            {
                // Records are 40-byte headers, each followed by rows of 88 bytes. Any malformed
                // record ends parsing with no points, even when earlier records were valid.
                if (payload.Length - off < 40) return snap;
                int recMarket = payload[off];
                string recCode = Encoding.ASCII.GetString(payload, off + 2, 6);
                // Each record must be for the requested market and code; one mismatch discards the
                // whole reply.
                if (recMarket != market || recCode != code.Substring(2)) return snap;
                int rows = BitConverter.ToUInt16(payload, off + 38);
                // A row count of 0 is replaced by how many full 88-byte rows remain. Example: 40 +
                // 3·88 = 304 bytes gives 3 rows.
                if (rows == 0) rows = (payload.Length - off - 40) / 88;
                // More than 250 rows, or fewer bytes than the rows need, rejects the reply.
                if (rows > 250 || payload.Length - off - 40 < rows * 88) return snap;
                off += 40;
                for (int row = 0; row < rows; row++, off += 88)
                {
                    uint dateRaw = BitConverter.ToUInt32(payload, off);
                    DateTime date;
                    // The row date is a yyyyMMdd number. Rows that don't parse, lie after today or
                    // fall on a weekend are skipped rather than failing the reply.
                    if (!DateTime.TryParseExact(dateRaw.ToString(CultureInfo.InvariantCulture), "yyyyMMdd",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                        || date > now.Date
                        || date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday)
                        continue;
                    double amount = BitConverter.ToSingle(payload, off + 8);
                    // The row's turnover is a 4-byte float at offset 8; non-finite or non-positive
                    // values skip the row.
                    if (double.IsNaN(amount) || double.IsInfinity(amount) || amount <= 0) continue;
                    int[] shares = new int[16];
                    bool valid = true;
                    for (int i = 0; i < 16; i++)
                    {
                        // Sixteen 16-bit shares start at row offset 44; any share above 50000
                        // marks the row invalid.
                        shares[i] = BitConverter.ToUInt16(payload, off + 44 + i * 2);
                        if (shares[i] > 50000) valid = false;
                    }
                    int sum = 0;
                    // Adds the first two shares of each group of four (0–1, 4–5, 8–9, 12–13).
                    // Together they must come to 100000 within ±16.
                    for (int i = 0; i < 16; i += 4)
                        sum += shares[i] + shares[i + 1];
                    // Example: shares[0]+[1]+[4]+[5]+[8]+[9]+[12]+[13] = 99990 passes; 99900 is
                    // skipped.
                    if (!valid || Math.Abs(sum - 100000) > 16) continue;
                    // Each share unit is amount/50000. With amount 1000000, unit is 20, and shares
                    // 10000 and 8000 give a super net of 2000·20 = 40000.
                    double unit = amount / 50000;
                    double superNet = (shares[0] - shares[1]) * unit;
                    double bigNet = (shares[4] - shares[5]) * unit;
                    // Points are keyed by date, so a date repeated across rows or records keeps
                    // the last one parsed. The SortedDictionary returns them oldest first.
                    points[date] = new IntradayFundFlow.Point
                    {
                        At = date,
                        SuperNet = superNet,
                        BigNet = bigNet,
                        MainNet = superNet + bigNet,
                        TotalAmount = amount,
                        MidNet = (shares[8] - shares[9]) * unit,
                        SmallNet = (shares[12] - shares[13]) * unit,
                        HasMid = true,
                        HasSmall = true
                    };
                }
            }
            // Points reach the snapshot only after the whole payload parsed without an early
            // return.
            snap.Points.AddRange(points.Values);
            return snap;
        }

        /// <summary>经资金连接池发一次请求，按类型与 msgId 匹配响应。</summary>
        private static byte[] FundCall(ushort command, byte[] request, out string error)
        {
            // This default message remains only when no money slot could be locked within 50 ms
            // each.
            error = "资金连接忙，稍后重试";
            int first;
            lock (MoneySync)
            {
                first = (MoneyNext++ & int.MaxValue) % MoneySlots.Length;
            }
            for (int s = 0; s < MoneySlots.Length; s++)
            {
                Slot slot = MoneySlots[(first + s) % MoneySlots.Length];
                // Unlike MoneyFlow, the lock is held while every allowed host is tried on this
                // slot; the method does not move to another slot after host failures.
                if (!Monitor.TryEnter(slot.Lock, 50)) continue;
                try
                {
                    List<string> hosts = new List<string>();
                    // Only a non-null stream is checked here, so a slot whose socket dropped still
                    // puts its old host first, and the connect check below rebuilds it.
                    if (slot.Stream != null) hosts.Add(slot.Host);
                    lock (MoneySync)
                    {
                        if (MoneyPreferred.Length > 0 && !hosts.Contains(MoneyPreferred))
                            hosts.Add(MoneyPreferred);
                    }
                    foreach (string h in MoneyHosts)
                    {
                        if (!hosts.Contains(h)) hosts.Add(h);
                    }
                    int attempts = 0;
                    foreach (string host in hosts)
                    {
                        lock (MoneySync)
                        {
                            DateTime until;
                            if (MoneyRetry.TryGetValue(host, out until) && until > DateTime.Now) continue;
                        }
                        // At most three hosts that are not in back-off are tried for each call.
                        if (++attempts > 3) break;
                        try
                        {
                            if (slot.Stream == null || slot.Tcp == null || !slot.Tcp.Connected || slot.Host != host)
                                ConnectMoney(slot, host);
                            Send(slot, command, request);
                            Stopwatch sw = Stopwatch.StartNew();
                            for (int i = 0; i < 8 && sw.ElapsedMilliseconds < MoneyTimeout; i++)
                            {
                                Frame f = ReadFrame(slot, Math.Max(1, MoneyTimeout - (int)sw.ElapsedMilliseconds));
                                // Send numbered this request with slot.MsgId, so the echoed id
                                // must equal it; frames with other ids or types are read and
                                // dropped.
                                if (f.Type == command && (int)f.MsgId == slot.MsgId)
                                {
                                    error = "";
                                    return f.Data;
                                }
                            }
                            // Eight unmatched frames or the 1800 ms budget running out are treated
                            // as a failure of this host, which the catch puts into back-off.
                            throw new InvalidDataException();
                        }
                        catch
                        {
                            CloseSlot(slot);
                            lock (MoneySync)
                            {
                                MoneyRetry[host] = DateTime.Now.AddSeconds(30);
                            }
                        }
                    }
                    // Reached when every allowed host failed or was skipped; the slot is left
                    // closed after the last failure.
                    error = "通达信成交数据暂未返回";
                    return null;
                }
                finally
                {
                    Monitor.Exit(slot.Lock);
                }
            }
            // Reached only when every slot stayed locked, leaving the busy message in error.
            return null;
        }

        /// <summary>资金参考用的不复权日线。</summary>
        internal static List<Bar> FundBars(string code, int count, out string error)
        {
            ushort period, param;
            PeriodCode(Period.Day, out period, out param);
            // Requests daily bars from start 0 with adjustment 0 and the market taken from the
            // code prefix. The count is cut to 16 bits, so values above 65535 wrap.
            byte[] data = FundCall(T_KLINES, KlineRequest(code.Substring(2), period, param, 0, (ushort)count, MarketOfFull(code), 0), out error);
            if (data == null) return null;
            try
            {
                return ParseBars(data, period, param);
            }
            catch
            {
                error = "资金参考价格解析失败";
                return null;
            }
        }

        /// <summary>分页读全天成交明细（每页最多 1800 笔，最多 38 页），按时间正序返回。</summary>
        internal static List<Tick> FundTrades(string code, DateTime date, double reference, out string error)
        {
            error = "";
            List<Tick> trades = new List<Tick>();
            // Pages go on while start fits the 16-bit request field; at most 38 pages.
            for (int start = 0, page = 0; page < 38 && start <= 65535; page++)
            {
                // The last page asks only for what fits below 65536: at start 64800 that is 736.
                int want = Math.Min(1800, 65536 - start);
                byte[] req = new byte[12];
                req[0] = (byte)MarketOfFull(code);
                Encoding.ASCII.GetBytes(code.Substring(2)).CopyTo(req, 2);
                BitConverter.GetBytes((ushort)start).CopyTo(req, 8);
                BitConverter.GetBytes((ushort)want).CopyTo(req, 10);
                string callErr;
                byte[] data = FundCall(4037, req, out callErr);
                if (data == null)
                {
                    error = callErr ?? "成交数据读取失败";
                    return null;
                }
                if (data.Length < 2)
                {
                    error = "成交数据不完整";
                    return null;
                }
                int count = BitConverter.ToUInt16(data, 0);
                // A page claiming more trades than were requested is treated as corrupt and fails
                // the whole read.
                if (count > want)
                {
                    error = "成交分页数量异常";
                    return null;
                }
                // An empty page marks the end of the day's data and is the only path that returns
                // trades.
                if (count == 0)
                {
                    if (trades.Count == 0)
                    {
                        error = "暂无成交明细";
                        return null;
                    }
                    trades.Sort((a, b) => a.Time.CompareTo(b.Time));
                    // A last trade more than a minute in the future means the date passed in does
                    // not match the data, so the result is rejected.
                    if (trades[trades.Count - 1].Time > DateTime.Now.AddMinutes(1))
                    {
                        error = "成交日期与当前时段不匹配";
                        return null;
                    }
                    return trades;
                }
                try
                {
                    trades.AddRange(ParseFundTrades(data, date, reference));
                }
                catch
                {
                    error = "成交数据解析不完整";
                    return null;
                }
                // Advances by the server's record count, not by the trades kept, because
                // ParseFundTrades drops trades outside 09:25–15:00.
                start += count;
            }
            // Reached when 38 pages or the 16-bit offset run out before an empty page arrives.
            error = "成交明细超过分页范围，暂不作为全天资金";
            return null;
        }

        /// <summary>
        /// 解析一页成交明细。价格精度按首笔与参考价比对，在 10^-3 ~ 10^3 间取最接近的倍数；
        /// 只保留 9:25~15:00 的成交。
        /// </summary>
        internal static List<Tick> ParseFundTrades(byte[] bytes, DateTime date, double reference)
        {
            // Unlike ParseTicks, any truncation, bad value or leftover byte throws
            // InvalidDataException, and FundTrades turns that into failing the whole read.
            int count = BitConverter.ToUInt16(bytes, 0);
            int off = 2;
            long price = 0;
            List<Tick> list = new List<Tick>();
            double scale = 0;
            for (int i = 0; i < count; i++)
            {
                if (off + 2 > bytes.Length)
                    throw new InvalidDataException();
                int minutes = BitConverter.ToUInt16(bytes, off);
                off += 2;
                price += FundVarint(bytes, ref off);
                long vol = FundVarint(bytes, ref off);
                long n2 = FundVarint(bytes, ref off);
                long buySell = FundVarint(bytes, ref off);
                FundVarint(bytes, ref off);
                double raw = price / 100.0;
                // The scale is fixed once, from the first positive price, and applied to every
                // later trade on the page.
                if (scale == 0 && raw > 0 && reference > 0)
                {
                    double bestDiff = double.MaxValue;
                    for (int e = -3; e <= 3; e++)
                    {
                        double factor = Math.Pow(10, e);
                        // Tries factors 0.001 to 1000. Example: reference 10.5 and raw 105.0 give
                        // a diff of 0 at 0.1, so that is the scale.
                        double diff = Math.Abs(raw * factor / reference - 1);
                        if (diff < bestDiff)
                        {
                            bestDiff = diff;
                            scale = factor;
                        }
                    }
                    // A best factor still more than 50% from the reference rejects the page.
                    if (bestDiff > 0.5)
                        throw new InvalidDataException("成交价格精度异常");
                }
                // Minutes above 930 (15:30), negative volume, a non-positive price or a scale
                // never set all reject the page.
                if (minutes < 0 || minutes > 930 || vol < 0 || raw <= 0 || scale <= 0)
                    throw new InvalidDataException();
                // Only flags 0, 1 and 2 within minutes 565–900 (09:25–15:00) become ticks; other
                // trades are still decoded so offsets stay correct.
                if ((buySell == 0 || buySell == 1 || buySell == 2) && minutes >= 565 && minutes <= 900)
                {
                    list.Add(new Tick
                    {
                        Time = date.Date.AddMinutes(minutes),
                        Price = raw * scale,
                        Volume = vol,
                        N2 = n2,
                        BuySell = (int)buySell
                    });
                }
            }
            // The page must be used up exactly; leftover bytes mean the layout was misread.
            if (off != bytes.Length)
                throw new InvalidDataException();
            return list;
        }

        /// <summary>严格版变长整数：越界或超长一律抛 InvalidDataException。</summary>
        private static long FundVarint(byte[] data, ref int at)
        {
            // Same encoding as Varint, but every overrun throws InvalidDataException so the money
            // parsers fail as a whole.
            if (at >= data.Length)
                throw new InvalidDataException();
            int b = data[at++];
            bool negative = (b & 0x40) != 0;
            long value = b & 0x3F;
            int shift = 6;
            while ((b & 0x80) != 0)
            {
                // Stops after shift passes 55, so at most 9 continuation bytes are read and the
                // value cannot be shifted out of a long.
                if (at >= data.Length || shift > 55)
                    throw new InvalidDataException();
                b = data[at++];
                // OR-ing is enough because each byte's bits go to a fresh position.
                value |= (long)(b & 0x7F) << shift;
                shift += 7;
            }
            // As in Varint, bit 0x40 of the first byte negates the whole value.
            return negative ? -value : value;
        }

        // ================================================================
        // 数据类型
        // ================================================================

        public class Snap
        {
            /// <summary>
            /// Market prefix plus six digits, such as "sh600519"; Pure holds only the six digits.
            /// </summary>
            public string Code = "";
            public string Pure = "";
            /// <summary>
            /// Stays MinValue when the server time was too short or not a valid date.
            /// </summary>
            public DateTime Time = DateTime.MinValue;
            public double Price;
            public double PreClose;
            public double Open;
            public double High;
            public double Low;
            public double Bid1;
            public double Ask1;
            public double Volume;
            public double Amount;
            public double ChangePct;
            public double Turnover;
            public double VolRatio;
            public double RiseSpeed;
            public double OpeningRush;
            public double Depth;
            public long TotalHand;
            public long InsideCount;
            public long OutsideCount;
            /// <summary>
            /// Copy of the 56-byte fixed block that several fields were read from, kept so other
            /// fields can be read from it later.
            /// </summary>
            public byte[] TailRaw;

            public override string ToString()
            {
                return string.Format("{0} 现{1:F2} 昨{2:F2} 涨{3:F2}% 额{4:F0}", Code, Price, PreClose, ChangePct, Amount);
            }
        }

        public class Tick
        {
            public DateTime Time;
            public double Price;
            public double Volume;
            public int BuySell;
            public long N2;

            public override string ToString()
            {
                // BuySell 0 prints as "B" and every other value as "S".
                return string.Format("{0:HH:mm} {1,10:F2} ×{2,-8} {3}", Time, Price, Volume, BuySell == 0 ? "B" : "S");
            }
        }

        /// <summary>
        /// Board ids passed as the first field of the category request; GetAllA and CountAllA use
        /// ShanghaiA, ShenzhenA and Beijing.
        /// </summary>
        public enum Board
        {
            ShanghaiA = 0,
            ShenzhenA = 2,
            ChiNext = 14,
            Star = 8,
            Beijing = 12,
            HsA = 6,
            Index = 11,
        }
    }
}
