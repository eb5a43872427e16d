#!/usr/bin/env python3
"""Stand-in for the 通达信 quote servers: the 7709 main pool, the 7709 money pool (资金) and the 7727 extended
quotes (ExHq, futures) that src/Data/Tdx7709.cs and src/Data/ExHqOptionSource.cs talk to.

One TCP process on loopback; each connection is told apart by its first byte (0x0C = 7709 protocol, 0x01 = 7727
protocol), so every listening port serves both. Replies are uncompressed (zipLen == rawLen) and echo the
request's msgId. Implemented: 0x000D handshake, 0x0004 heartbeat, 0x052D K-lines (day/week/month, 1/5/15/30/60
minutes), 0x054B category snapshot, 4037 ticks, 0x0FFC money flow; on 7727: the setup packet, 9215 K-lines and
9210 futures quote. Every answer is computed from the data folder (see stubdata.py).

Point the program at it: Tdx7709.CustomHosts = "127.0.0.1:<port>" (also used by the money pool) and
ExHqOptionSource.CustomHosts = "127.0.0.1:<exhq port>", both written from AppConfig at start.
Usage: tdx_server.py [port] [--exhq-port P] [--data DIR] [--clock live|data|YYYY-MM-DDTHH:MM] [--host 127.0.0.1]
"""
import argparse
import datetime as dt
import math
import os
import socketserver
import struct
import sys
import threading

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import stubdata  # noqa: E402

STORE = None
SERVER_NAME = "ChanAlert 本地行情替身"


# ---------------------------------------------------------------- encoders
def varint(v):
    """通达信变长整数：首字节 bit7 续、bit6 负号、低 6 位；后续每字节 7 位。"""
    v = int(v)
    neg = v < 0
    a = -v if neg else v
    first = a & 0x3F
    a >>= 6
    if neg:
        first |= 0x40
    out = bytearray()
    if a:
        first |= 0x80
    out.append(first)
    while a:
        b = a & 0x7F
        a >>= 7
        if a:
            b |= 0x80
        out.append(b)
    return bytes(out)


def tdx_float(x):
    """Tdx7709.DecVolume 的反函数：4 字节压缩浮点。"""
    if x <= 0:
        return 0
    e = int(math.floor((math.log2(x) + 127) / 2))
    base = 2.0 ** (2 * e - 127)
    r = x / base
    while r >= 4:
        e += 1
        base *= 4
        r /= 4
    while r < 1:
        e -= 1
        base /= 4
        r *= 4
    if r < 2:
        m, hi_off = r - 1, 0
    else:
        m, hi_off = (r - 2) / 2, 128
    h = int(m * 128)
    rem = m - h / 128
    l1 = int(rem * 32768)
    rem -= l1 / 32768
    l0 = min(255, int(round(rem * 8388608)))
    return ((e & 0xFF) << 24) | ((h + hi_off) << 16) | (l1 << 8) | l0


def dec_volume(value):
    """与 Tdx7709.DecVolume 相同，自检用。"""
    if value == 0:
        return 0.0
    raw = value if value < 2 ** 31 else value - 2 ** 32
    logpoint = raw >> 24
    hleax = (raw >> 16) & 0xFF
    lheax = (raw >> 8) & 0xFF
    lleax = raw & 0xFF
    base = 2.0 ** (logpoint * 2 - 127)
    part1 = base * (64 + (hleax & 0x7F)) / 64 if hleax > 128 else base * hleax / 128
    scale = 2 if hleax & 0x80 else 1
    return base + part1 + base * lheax / 32768 * scale + base * lleax / 8388608 * scale


def frame(msg_id, typ, body):
    return struct.pack("<4sBIBHHH", b"\xB1\xCB\x74\x00", 0x0C, msg_id & 0xFFFFFFFF, 0, typ, len(body), len(body)) + body


# ---------------------------------------------------------------- code lookup
def key_of(market, pure):
    pre = {0: "sz", 1: "sh", 2: "bj"}.get(market, "sz")
    return pre + pure


def minute_time(t):
    ymd = ((t.year - 2004) << 11) + t.month * 100 + t.day
    return ymd | ((t.hour * 60 + t.minute) << 16)


def date_int(d):
    return d.year * 10000 + d.month * 100 + d.day


PERIOD_MAP = {0: 5, 1: 15, 2: 30, 3: 60, 4: "day", 5: "week", 6: "month", 7: 1, 9: "day", 10: "month", 11: "month"}


def period_of(period, param):
    if period == 8:
        return param if param in (1, 5, 15, 30, 60) else 1
    return PERIOD_MAP.get(period, "day")


# ---------------------------------------------------------------- 7709 handlers
def h_handshake(body):
    out = bytearray(200)
    name = SERVER_NAME.encode("gbk")[:84]
    out[68:68 + len(name)] = name
    return bytes(out)


def h_klines(body):
    market = body[0]
    pure = body[2:8].decode("ascii", "replace")
    period, param, start, count = struct.unpack_from("<HHHH", body, 8)
    per = period_of(period, param)
    code = key_of(market, pure)
    if STORE.info(code) is None and not os.path.exists(os.path.join(STORE.folder, "day", code + ".csv")):
        return struct.pack("<H", 0)
    bars = stubdata.bars_for(STORE, code, per, count, skip=start)
    out = bytearray(struct.pack("<H", len(bars)))
    prev = 0
    div = 100.0 if STORE.kind(code) in ("stock", "etf", "index") else 1.0
    for b in bars:
        t, o, h, l, c, v, a = b
        out += struct.pack("<I", date_int(t) if per in ("day", "week", "month") else minute_time(t))
        oi, hi, li, ci = (int(round(x * 1000)) for x in (o, h, l, c))
        out += varint(oi - prev) + varint(ci - oi) + varint(hi - oi) + varint(li - oi)
        prev = ci
        out += struct.pack("<II", tdx_float(v / div), tdx_float(a))
    return bytes(out)


BOARDS = {
    0: lambda c: c.startswith("sh6"),
    2: lambda c: c.startswith("sz0") or c.startswith("sz3"),
    6: lambda c: c.startswith("sh6") or c.startswith("sz0") or c.startswith("sz3"),
    8: lambda c: c.startswith("sh68"),
    12: lambda c: c.startswith("bj"),
    14: lambda c: c.startswith("sz30"),
}


def snap_record(q):
    code = q["code"]
    market = 1 if code.startswith("sh") else 2 if code.startswith("bj") else 0
    p = int(round(q["price"] * 100))
    rel = lambda x: int(round(x * 100)) - p  # noqa: E731
    t = q["time"]
    server_time = int(t.strftime("%Y%m%d%H%M%S"))
    out = bytearray(struct.pack("<B6sH", market, code[2:].encode("ascii"), 0))
    out += varint(p) + varint(rel(q["pre"])) + varint(rel(q["open"])) + varint(rel(q["high"])) + varint(rel(q["low"]))
    out += varint(server_time) + varint(-p) + varint(int(q["volume"] / 100)) + varint(0)
    out += struct.pack("<I", tdx_float(q["amount"]))
    out += varint(int(q["inside"] / 100)) + varint(int(q["outside"] / 100)) + varint(0) + varint(0)
    out += varint(rel(q["bid1"])) + varint(rel(q["ask1"])) + varint(0) + varint(0)
    tail = bytearray(56)
    struct.pack_into("<h", tail, 2, max(-32768, min(32767, int(round(q["rise_speed"] * 100)))))
    struct.pack_into("<h", tail, 4, max(-32768, min(32767, int(round(q["turnover"] * 100)))))
    struct.pack_into("<h", tail, 10, max(-32768, min(32767, int(round((q["open"] / q["pre"] - 1) * 10000)))) if q["pre"] else 0)
    struct.pack_into("<f", tail, 22, q["vol_ratio"])
    struct.pack_into("<f", tail, 26, 0.0)
    return bytes(out + tail)


def h_category(body):
    cat, _, start, count = struct.unpack_from("<HHHH", body, 0)
    if cat == 11:
        match = lambda c: STORE.kind(c) == "index"  # noqa: E731
    else:
        f = BOARDS.get(cat, BOARDS[6])
        match = lambda c: f(c) and STORE.kind(c) == "stock"  # noqa: E731
    codes = sorted(c for c in STORE.codes() if match(c))
    view = STORE.view()
    out = bytearray()
    n = 0
    for code in codes[start:start + count]:
        q = STORE.quote(code, view)
        if q is None:
            continue
        out += snap_record(q)
        n += 1
    return struct.pack("<HH", 0, n) + bytes(out)


def h_ticks(body):
    market = body[0]
    pure = body[2:8].decode("ascii", "replace")
    start, count = struct.unpack_from("<HH", body, 8)
    ticks, _ = stubdata.ticks_of(STORE, key_of(market, pure))
    end = len(ticks) - start
    page = ticks[max(0, end - count):end] if end > 0 else []
    out = bytearray(struct.pack("<H", len(page)))
    prev = 0
    for minute, price, vol, bs in page:
        pi = int(round(price * 100))
        out += struct.pack("<H", minute) + varint(pi - prev) + varint(vol) + varint(max(1, vol // 8)) + varint(bs) + varint(0)
        prev = pi
    return bytes(out)


def h_money(body):
    market = body[0]
    pure = body[2:8].decode("ascii", "replace")
    rows = stubdata.money_rows(STORE, key_of(market, pure), 60)
    head = bytearray(40)
    head[0] = market
    head[2:8] = pure.encode("ascii")
    struct.pack_into("<H", head, 38, len(rows))
    out = bytearray(head)
    for d, amount, tot in rows:
        row = bytearray(88)
        struct.pack_into("<I", row, 0, date_int(d))
        struct.pack_into("<f", row, 8, amount)
        shares = [int(round(x / amount * 50000)) for x in tot]
        shares[6] += 100000 - sum(shares)
        for k, s in enumerate(shares):
            struct.pack_into("<H", row, 44 + (k // 2) * 8 + (k % 2) * 2, max(0, min(50000, s)))
        out += row
    return bytes(out)


HANDLERS = {0x000D: h_handshake, 0x0004: lambda b: b"\x00\x00\x00\x00", 0x052D: h_klines, 0x054B: h_category,
            4037: h_ticks, 0x0FFC: h_money}


# ---------------------------------------------------------------- 7727 handlers
def fut_code(body):
    code = body[1:10].split(b"\x00")[0].decode("ascii", "replace").upper()
    k = 0
    while k < len(code) and code[k].isalpha():
        k += 1
    return "nf_" + code[:k], code


EX_CATEGORY = {0: 5, 1: 15, 2: 30, 3: 60, 4: "day", 5: "week", 6: "month", 7: 1, 8: 1, 9: "day"}


def ex_klines(body):
    series, _ = fut_code(body)
    cat, = struct.unpack_from("<H", body, 10)
    pos, count = struct.unpack_from("<IH", body, 14)
    per = EX_CATEGORY.get(cat, "day")
    head = bytearray(body[:18].ljust(18, b"\x00"))
    if STORE.info(series) is None:
        return bytes(head) + struct.pack("<H", 0)
    bars = stubdata.bars_for(STORE, series, per, count, skip=pos)
    out = bytearray(head) + struct.pack("<H", len(bars))
    for t, o, h, l, c, v, a in bars:
        if per in ("day", "week", "month"):
            out += struct.pack("<I", date_int(t))
        else:
            out += struct.pack("<HH", ((t.year - 2004) << 11) + t.month * 100 + t.day, t.hour * 60 + t.minute)
        out += struct.pack("<ffffIfI", o, h, l, c, int(v), a, 0)
    return bytes(out)


def ex_quote(body):
    series, code = fut_code(body)
    out = bytearray(64)
    out[0] = body[0]
    out[1:1 + len(code)] = code.encode("ascii")
    q = STORE.quote(series) if STORE.info(series) else None
    if q:
        struct.pack_into("<fffff", out, 14, q["pre"], q["open"], q["high"], q["low"], q["price"])
        struct.pack_into("<II", out, 34, int(q["volume"]), int(q["volume"] * 2.5))
    return bytes(out)


EX_HANDLERS = {9215: ex_klines, 9210: ex_quote}


# ---------------------------------------------------------------- server
class Handler(socketserver.BaseRequestHandler):
    def read(self, n):
        buf = bytearray()
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                raise EOFError
            buf += chunk
        return bytes(buf)

    def handle(self):
        self.request.settimeout(300)
        try:
            while True:
                hdr = self.read(12)
                prefix, msg_id, _, ln, _, typ = struct.unpack("<BIBHHH", hdr)
                extra = 88 if (prefix == 0x01 and typ == 0x2454) else max(0, ln - 2)
                body = self.read(extra) if extra else b""
                if prefix == 0x01:
                    if typ == 0x2454:
                        reply = "ChanAlert 扩展行情替身 登录成功".encode("gbk")
                    else:
                        fn = EX_HANDLERS.get(typ)
                        reply = fn(body) if fn else b"\x00" * 20
                else:
                    fn = HANDLERS.get(typ)
                    reply = fn(body) if fn else b"\x00\x00"
                self.request.sendall(frame(msg_id, typ, reply))
        except (EOFError, ConnectionError, OSError):
            pass
        except Exception as ex:  # a bad request closes only this connection
            sys.stderr.write("tdx_server: %r\n" % (ex,))


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    global STORE
    here = os.path.dirname(os.path.abspath(__file__))
    ap = argparse.ArgumentParser()
    ap.add_argument("port", nargs="?", type=int, default=17709)
    ap.add_argument("--exhq-port", type=int, default=0)
    ap.add_argument("--data", default=os.path.join(here, "data"))
    ap.add_argument("--clock", default=os.environ.get("STUB_CLOCK", "live"))
    ap.add_argument("--host", default="127.0.0.1")
    a = ap.parse_args()
    STORE = stubdata.Store(a.data, a.clock)
    servers = [Server((a.host, a.port), Handler)]
    if a.exhq_port:
        servers.append(Server((a.host, a.exhq_port), Handler))
    for s in servers[1:]:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    sys.stderr.write("tdx_server on %s:%d%s, data %s, clock %s\n" % (
        a.host, a.port, (" and :%d" % a.exhq_port) if a.exhq_port else "", a.data, a.clock))
    servers[0].serve_forever()


if __name__ == "__main__":
    main()
