#!/usr/bin/env python3
"""Shared reader of the stand-ins' data folder (used by tdx_server.py, http_server.py and gen_data.py).

Stands in for nothing by itself: it turns the data folder into bars, quotes, limit-up pools, ticks and
money flow, the same way for every stand-in, so the TDX and HTTP stand-ins always agree.

Data folder layout (see data/README.txt):
  stocks.csv            code,name,industry,kind,float_shares,total_shares   (kind: stock/index/etf/us/fut)
  day/<code>.csv        date,open,high,low,close,volume,amount              (volume in shares, amount in yuan)
  min1/<code>.csv       time,open,high,low,close,volume,amount              (1-minute bars, "YYYY-MM-DD HH:MM")
  seats.csv             name,youzi                                          (龙虎榜 营业部 and their nicknames)
  own/*.json            notice / update answers of the author's server
  hist/<date>.json      optional stored answers of /api/hist/day
Files are re-read when they change, so editing a bar changes the next answer.
Days without a minute file get 1-minute bars interpolated from that day's daily bar (deterministic path).

Clock (--clock): "live" (default) shifts the data's trading days so that its last day is today (or the
last weekday) and hides the minutes after the wall-clock time; "data" serves the dates as stored with
every day complete; "YYYY-MM-DDTHH:MM" pretends that moment is now.
"""
import csv
import datetime as _dt
import io
import json
import math
import os
import random
import threading
import time
import zlib

CN_MINUTES = [9 * 60 + 31 + i for i in range(120)] + [13 * 60 + 1 + i for i in range(120)]
US_MINUTES = [9 * 60 + 31 + i for i in range(390)]


def hm(m):
    return "%02d:%02d" % (m // 60, m % 60)


def seed_of(*parts):
    return zlib.crc32("|".join(str(p) for p in parts).encode("utf-8"))


def round_px(x, tick):
    return round(round(x / tick) * tick, 4)


def limit_ratio(code, name=""):
    """涨跌停幅度：ST 5%、科创/创业 20%、北交所 30%、其余 10%；指数/ETF/美股/期货没有。"""
    if "ST" in (name or "").upper():
        return 0.05
    pure = code[2:]
    if code.startswith("bj"):
        return 0.30
    if pure.startswith("68") or pure.startswith("30"):
        return 0.20
    return 0.10


def limit_price(pre, ratio, up=True):
    # 交易所按四舍五入到分
    v = pre * (1 + ratio) if up else pre * (1 - ratio)
    return math.floor(v * 100 + 0.5 + 1e-9) / 100.0


def weekdays_back(day, n):
    """day 往前数 n 个工作日（n 可为负：往后）。"""
    step = -1 if n > 0 else 1
    k = abs(n)
    while k > 0:
        day += _dt.timedelta(days=step)
        if day.weekday() < 5:
            k -= 1
    return day


def weekday_count(a, b):
    """a→b 之间相差的工作日数（b 在后为正）；两端都应是工作日。"""
    if a == b:
        return 0
    sign = 1
    if b < a:
        a, b, sign = b, a, -1
    days = (b - a).days
    full, rest = divmod(days, 7)
    n = full * 5
    d = a
    for _ in range(rest):
        d += _dt.timedelta(days=1)
        if d.weekday() < 5:
            n += 1
    return n * sign


def last_weekday(d):
    while d.weekday() >= 5:
        d -= _dt.timedelta(days=1)
    return d


class Clock:
    def __init__(self, spec="live"):
        self.spec = (spec or "live").strip()

    def now(self, last_data_day):
        """(anchor 日期, 截止分钟数或 None=全天完整, 当前时刻)。"""
        if self.spec == "data":
            d = last_data_day
            return d, None, _dt.datetime(d.year, d.month, d.day, 15, 0, 0)
        if self.spec == "live":
            now = _dt.datetime.now()
        else:
            now = _dt.datetime.strptime(self.spec.replace("T", " "), "%Y-%m-%d %H:%M")
        today = now.date()
        anchor = last_weekday(today)
        if anchor != today:
            return anchor, None, now
        m = now.hour * 60 + now.minute
        if m >= 15 * 60:
            return anchor, None, now
        return anchor, m, now


class Series:
    def __init__(self, code, kind):
        self.code = code
        self.kind = kind
        self.days = []      # [(date, o, h, l, c, v, a)] data dates
        self.minutes = {}   # date -> [(minute, o, h, l, c, v, a)]


class Store:
    """Data folder with mtime-checked caches and the clock's view of it."""

    def __init__(self, folder, clock="live"):
        self.folder = os.path.abspath(folder)
        self.clock = Clock(clock)
        self._lock = threading.RLock()
        self._files = {}    # path -> (mtime, parsed)
        self._synth = {}    # (code, date, bar) -> minutes
        self.state_dir = ""

    # ------------------------------------------------------------ files
    def _read(self, rel, parser):
        path = os.path.join(self.folder, rel)
        try:
            st = os.stat(path)
        except OSError:
            return None
        key = (st.st_mtime_ns, st.st_size)
        with self._lock:
            hit = self._files.get(path)
            if hit and hit[0] == key:
                return hit[1]
        with open(path, "r", encoding="utf-8") as f:
            val = parser(f.read())
        with self._lock:
            self._files[path] = (key, val)
        return val

    def stocks(self):
        def parse(text):
            rows = {}
            for r in csv.DictReader(io.StringIO(text)):
                r = {k.strip(): (v or "").strip() for k, v in r.items()}
                if not r.get("code"):
                    continue
                r["float_shares"] = float(r.get("float_shares") or 0)
                r["total_shares"] = float(r.get("total_shares") or 0)
                rows[r["code"]] = r
            return rows
        return self._read("stocks.csv", parse) or {}

    def info(self, code):
        return self.stocks().get(code)

    def codes(self, kind=None):
        return [c for c, r in self.stocks().items() if kind is None or r["kind"] == kind]

    def seats(self):
        def parse(text):
            return [(r["name"], r.get("youzi") or "") for r in csv.DictReader(io.StringIO(text))]
        return self._read("seats.csv", parse) or []

    def own_json(self, name):
        return self._read(os.path.join("own", name), json.loads)

    @staticmethod
    def _parse_bars(text, minute):
        out = []
        for line in text.splitlines():
            if not line or line[0] in "#dt":   # header "date,..." / "time,..."
                continue
            f = line.split(",")
            if len(f) < 6:
                continue
            try:
                vals = [float(x) for x in f[1:7]] + ([0.0] if len(f) < 7 else [])
            except ValueError:
                continue
            out.append((f[0].strip(),) + tuple(vals[:6]))
        return out

    def day_rows(self, code):
        """日线 [(date, o, h, l, c, v, a)]，按日期排好；随文件缓存（调用方只读）。"""
        def parse(text):
            res = []
            for r in self._parse_bars(text, False):
                try:
                    d = _dt.date.fromisoformat(r[0][:10])
                except ValueError:
                    continue
                res.append((d,) + r[1:])
            res.sort(key=lambda x: x[0])
            return res
        return self._read(os.path.join("day", code + ".csv"), parse) or []

    def stored_minutes(self, code):
        def parse(text):
            by = {}
            for r in self._parse_bars(text, True):
                try:
                    t = _dt.datetime.strptime(r[0], "%Y-%m-%d %H:%M")
                except ValueError:
                    continue
                by.setdefault(t.date(), []).append((t.hour * 60 + t.minute,) + r[1:])
            for v in by.values():
                v.sort()
            return by
        return self._read(os.path.join("min1", code + ".csv"), parse) or {}

    def calendar(self):
        cal = [r[0] for r in self.day_rows("sh000001")]
        if not cal:
            s = set()
            for c in self.codes():
                s.update(r[0] for r in self.day_rows(c))
            cal = sorted(s)
        return cal

    # ------------------------------------------------------------ clock mapping
    def view(self):
        """(offset 工作日数, anchor, cutoff, now)：real = data 往后移 offset 个工作日。"""
        cal = self.calendar()
        last = cal[-1] if cal else last_weekday(_dt.date.today())
        anchor, cutoff, now = self.clock.now(last)
        return weekday_count(last, anchor), anchor, cutoff, now

    @staticmethod
    def to_real(d, offset):
        return weekdays_back(d, -offset) if offset else d

    @staticmethod
    def to_data(d, offset):
        return weekdays_back(last_weekday(d), offset) if offset else d

    # ------------------------------------------------------------ minutes
    def grid(self, code):
        return US_MINUTES if self.kind(code) == "us" else CN_MINUTES

    def kind(self, code):
        r = self.info(code)
        return r["kind"] if r else ("us" if code.startswith("gb_") else "stock")

    def tick(self, code):
        k = self.kind(code)
        if k == "etf":
            return 0.001
        if k == "fut":
            return 1.0
        return 0.01

    def minutes_of(self, code, bar):
        """该交易日（数据日期）的 1 分钟线：有文件用文件，否则按日线插值。"""
        d = bar[0]
        stored = self.stored_minutes(code).get(d)
        if stored:
            return stored
        key = (code, bar)
        with self._lock:
            hit = self._synth.get(key)
        if hit is not None:
            return hit
        info = self.info(code) or {}
        mins = synth_minutes(code, bar, self.grid(code), self.tick(code), info.get("name", ""))
        with self._lock:
            if len(self._synth) > 20000:
                self._synth.clear()
            self._synth[key] = mins
        return mins

    # ------------------------------------------------------------ visible bars (real dates)
    def days(self, code, view=None):
        """可见日线（真实日期）：[(date, o, h, l, c, v, a)]，anchor 日按截止时刻由分钟线合成。"""
        offset, anchor, cutoff, _ = view or self.view()
        out = []
        for r in self.day_rows(code):
            real = self.to_real(r[0], offset)
            if real > anchor:
                break
            if real == anchor and cutoff is not None:
                mins = [m for m in self.minutes_of(code, r) if m[0] <= cutoff]
                if not mins:
                    break
                out.append((real, mins[0][1], max(m[2] for m in mins), min(m[3] for m in mins),
                            mins[-1][4], sum(m[5] for m in mins), sum(m[6] for m in mins)))
                break
            out.append((real,) + r[1:])
        return out

    def minutes(self, code, ndays, view=None):
        """最近 ndays 个可见交易日的 1 分钟线：[(datetime, o, h, l, c, v, a)]。"""
        offset, anchor, cutoff, _ = view or self.view()
        rows = [r for r in self.day_rows(code) if self.to_real(r[0], offset) <= anchor]
        rows = rows[-ndays:] if ndays > 0 else rows
        out = []
        for r in rows:
            real = self.to_real(r[0], offset)
            for m in self.minutes_of(code, r):
                if real == anchor and cutoff is not None and m[0] > cutoff:
                    break
                out.append((_dt.datetime(real.year, real.month, real.day, m[0] // 60, m[0] % 60),) + m[1:])
        return out

    def day_minutes(self, code, real_day, view=None):
        """某个真实交易日的 1 分钟线 [(minute, o, h, l, c, v, a)]（截止时刻之后的不给）。"""
        offset, anchor, cutoff, _ = view or self.view()
        if real_day > anchor:
            return []
        dd = self.to_data(real_day, offset)
        for r in self.day_rows(code):
            if r[0] == dd:
                mins = self.minutes_of(code, r)
                if real_day == anchor and cutoff is not None:
                    mins = [m for m in mins if m[0] <= cutoff]
                return mins
        return []

    # ------------------------------------------------------------ quotes
    def quote(self, code, view=None):
        """最新一根可见日线的行情字典；没有返回 None。"""
        view = view or self.view()
        bars = self.days(code, view)
        if not bars:
            return None
        info = self.info(code) or {"name": code, "industry": "", "kind": "stock", "float_shares": 0, "total_shares": 0}
        b = bars[-1]
        pre = bars[-2][4] if len(bars) > 1 else b[1]
        offset, anchor, cutoff, now = view
        partial = b[0] == anchor and cutoff is not None
        t_min = cutoff if partial else 15 * 60
        mins = self.day_minutes(code, b[0], view)
        outside = inside = 0.0
        for m in mins:
            if m[4] > m[1]:
                outside += m[5]
            elif m[4] < m[1]:
                inside += m[5]
            else:
                outside += m[5] / 2
                inside += m[5] / 2
        last5 = [m for m in mins if m[0] > t_min - 5]
        rise = (b[4] / last5[0][1] - 1) * 100 if last5 and last5[0][1] > 0 else 0.0
        # 量比：今日每分钟量 ÷ 前 5 日每分钟均量
        n_min = max(1, len(mins))
        prev5 = bars[-6:-1]
        avg = sum(x[5] for x in prev5) / (len(prev5) * len(self.grid(code))) if prev5 else 0
        vol_ratio = (b[5] / n_min) / avg if avg > 0 else 1.0
        tick = self.tick(code)
        fl = info["float_shares"]
        ratio = limit_ratio(code, info["name"]) if info["kind"] == "stock" else 0
        return {
            "code": code, "name": info["name"], "industry": info.get("industry", ""), "kind": info["kind"],
            "date": b[0], "time": _dt.datetime(b[0].year, b[0].month, b[0].day, t_min // 60, t_min % 60),
            "open": b[1], "high": b[2], "low": b[3], "price": b[4], "pre": pre, "volume": b[5], "amount": b[6],
            "chg": b[4] - pre, "pct": (b[4] / pre - 1) * 100 if pre > 0 else 0.0,
            "bid1": round_px(b[4] - tick, tick), "ask1": round_px(b[4] + tick, tick),
            "outside": outside, "inside": inside, "turnover": b[5] / fl * 100 if fl > 0 else 0.0,
            "float_shares": fl, "total_shares": info["total_shares"], "rise_speed": rise, "vol_ratio": vol_ratio,
            "up_limit": limit_price(pre, ratio) if ratio else 0.0,
            "down_limit": limit_price(pre, ratio, False) if ratio else 0.0,
            "partial": partial,
        }

    # ------------------------------------------------------------ limit-up analysis
    def zt_info(self, code, bars, i):
        """第 i 根日线（可见日线列表）是否涨停/炸板/跌停，以及连板数。"""
        info = self.info(code) or {}
        if info.get("kind") != "stock" or i <= 0:
            return None
        ratio = limit_ratio(code, info.get("name", ""))
        pre = bars[i - 1][4]
        up = limit_price(pre, ratio)
        dn = limit_price(pre, ratio, False)
        b = bars[i]
        res = {"up": up, "down": dn, "sealed": abs(b[4] - up) < 0.005, "touched": b[2] >= up - 0.005,
               "down_sealed": abs(b[4] - dn) < 0.005, "boards": 0}
        if res["sealed"]:
            n, j = 0, i
            while j > 0:
                pj = bars[j - 1][4]
                if abs(bars[j][4] - limit_price(pj, ratio)) < 0.005:
                    n += 1
                    j -= 1
                else:
                    break
            res["boards"] = n
        return res

    def seal_times(self, code, real_day, up, view=None):
        """(首次封板分钟, 最后封板分钟, 开板次数)，没摸到涨停价返回 None。"""
        mins = self.day_minutes(code, real_day, view)
        first = last = None
        opens = 0
        at = False
        for m in mins:
            hit = m[4] >= up - 0.005
            if hit and not at:
                if first is None:
                    first = m[0]
                else:
                    opens += 1
                last = m[0]
            at = hit
            if m[2] >= up - 0.005 and first is None:
                first = last = m[0]
        if first is None:
            return None
        return first, last, opens

    def limit_board(self, real_day, view=None):
        """某真实交易日的涨停池/炸板池/跌停：返回 dict(zt=[...], zb=[...], dt=[...])。"""
        view = view or self.view()
        out = {"zt": [], "zb": [], "dt": []}
        for code in self.codes("stock"):
            bars = self.days(code, view)
            idx = next((k for k, b in enumerate(bars) if b[0] == real_day), -1)
            if idx <= 0:
                continue
            z = self.zt_info(code, bars, idx)
            if not z:
                continue
            info = self.info(code)
            b = bars[idx]
            pre = bars[idx - 1][4]
            row = {"code": code, "name": info["name"], "industry": info["industry"], "price": b[4], "pre": pre,
                   "pct": (b[4] / pre - 1) * 100, "amount": b[6], "volume": b[5],
                   "float_cap": info["float_shares"] * b[4], "total_cap": info["total_shares"] * b[4],
                   "turnover": b[5] / info["float_shares"] * 100 if info["float_shares"] else 0, "up": z["up"],
                   "boards": z["boards"], "high": b[2], "low": b[3], "open": b[1]}
            st = self.seal_times(code, real_day, z["up"], view) if z["touched"] else None
            row["first_seal"], row["last_seal"], row["opens"] = st if st else (None, None, 0)
            # 连板天数内的涨停次数（N 天 M 板）
            days_n, boards_m = 0, 0
            for k in range(idx, 0, -1):
                zk = self.zt_info(code, bars, k)
                days_n += 1
                if zk and zk["sealed"]:
                    boards_m += 1
                elif days_n > 1:
                    days_n -= 1
                    break
                if days_n >= 10:
                    break
            row["days_n"], row["boards_m"] = max(days_n, 1), max(boards_m, 1)
            if z["sealed"]:
                # 封单：按最后一分钟量的倍数估
                mins = self.day_minutes(code, real_day, view)
                last_v = mins[-1][5] if mins else b[5] * 0.01
                row["seal_volume"] = last_v * 8
                row["seal_amount"] = row["seal_volume"] * z["up"]
                out["zt"].append(row)
            elif z["touched"]:
                out["zb"].append(row)
            elif z["down_sealed"]:
                out["dt"].append(row)
        out["zt"].sort(key=lambda r: r["first_seal"] or 0)
        return out


# ---------------------------------------------------------------- minute path synthesis
def synth_minutes(code, bar, grid, tick, name=""):
    """按日线 (date,o,h,l,c,v,a) 生成确定性的 1 分钟线：开于 o、收于 c、恰好摸到 h 和 l，量额合计等于日线。"""
    d, o, h, l, c, v, a = bar
    n = len(grid)
    rng = random.Random(seed_of(code, d.isoformat()))
    if h < max(o, c):
        h = max(o, c)
    if l > min(o, c):
        l = min(o, c)
    rangep = max(h - l, tick)
    # 关键时刻：最高、最低；收在最高（含封涨停）时最高出现后一直停在那里
    sealed_hi = c >= h - tick / 2 and h > l
    sealed_lo = c <= l + tick / 2 and h > l and not sealed_hi
    if sealed_hi:
        ih = rng.randint(n // 20, n * 3 // 4) if h - o > tick else 0
        il = 0 if o <= l + tick / 2 else rng.randint(1, max(1, ih - 1)) if ih > 1 else 0
    elif sealed_lo:
        il = rng.randint(n // 10, n * 4 // 5)
        ih = 0 if o >= h - tick / 2 else rng.randint(1, max(1, il - 1)) if il > 1 else 0
    else:
        ih = 0 if o >= h - tick / 2 else rng.randint(1, n - 2)
        il = 0 if o <= l + tick / 2 else rng.randint(1, n - 2)
        if ih == il:
            il = min(n - 2, il + 1) if il < n - 2 else il - 1
    anchors = {0: o, n - 1: c}
    anchors[ih] = h
    anchors[il] = l
    if sealed_hi:
        anchors[n - 1] = h
    if sealed_lo:
        anchors[n - 1] = l
    pts = sorted(anchors.items())
    path = [0.0] * n
    for (t1, p1), (t2, p2) in zip(pts, pts[1:]):
        span = t2 - t1
        walk = [0.0]
        for _ in range(span):
            walk.append(walk[-1] + rng.gauss(0, 1))
        for k in range(span + 1):
            bridge = walk[k] - walk[span] * k / span if span else 0
            val = p1 + (p2 - p1) * k / span + bridge * rangep * 0.04 if span else p1
            path[t1 + k] = min(h, max(l, val))
    for t, p in anchors.items():
        path[t] = p
    flat_from = ih if sealed_hi else (il if sealed_lo else n)
    out = []
    prev = o
    weights = []
    for i in range(n):
        x = i / (n - 1)
        w = (1.0 + 1.6 * math.exp(-x * 12) + 0.7 * math.exp(-(1 - x) * 10)) * math.exp(rng.gauss(0, 0.35))
        if i > flat_from:
            w *= 0.25
        weights.append(w)
    sw = sum(weights)
    lot = 100 if v >= 100 * n else 1
    vols = [math.floor(v * w / sw / lot) * lot for w in weights]
    vols[max(range(n), key=lambda k: weights[k])] += v - sum(vols)
    mins = []
    for i in range(n):
        cl = round_px(path[i], tick)
        op = round_px(prev, tick) if i else o
        if i > flat_from:
            op = cl = h if sealed_hi else l
            hi = lo = cl
        else:
            wig = abs(rng.gauss(0, rangep * 0.01))
            hi = round_px(min(h, max(op, cl) + wig), tick)
            lo = round_px(max(l, min(op, cl) - abs(rng.gauss(0, rangep * 0.01))), tick)
        if i == ih:
            hi = h
        if i == il:
            lo = l
        hi = max(hi, op, cl)
        lo = min(lo, op, cl)
        mins.append([grid[i], op, hi, lo, cl, vols[i], 0.0])
        prev = cl
    mins[-1][4] = c
    mins[-1][2] = max(mins[-1][2], c)
    mins[-1][3] = min(mins[-1][3], c)
    typ = [(m[1] + m[2] + m[3] + m[4]) / 4 * m[5] for m in mins]
    st = sum(typ)
    for m, t in zip(mins, typ):
        m[6] = round(a * t / st, 2) if st > 0 else 0.0
    return [tuple(m) for m in mins]


# ---------------------------------------------------------------- aggregation
def aggregate_minutes(mins, step, grid):
    """[(datetime, o,h,l,c,v,a)] 1 分钟线 → step 分钟线；标签为该段的名义结束时刻。"""
    if step <= 1:
        return list(mins)
    pos = {m: i for i, m in enumerate(grid)}
    out = []
    cur = None
    key = None
    for t, o, h, l, c, v, a in mins:
        i = pos.get(t.hour * 60 + t.minute)
        if i is None:
            continue
        end = grid[min(len(grid) - 1, (i // step) * step + step - 1)]
        k = (t.date(), end)
        if k != key:
            if cur:
                out.append(tuple(cur))
            key = k
            cur = [_dt.datetime(t.year, t.month, t.day, end // 60, end % 60), o, h, l, c, v, a]
        else:
            cur[2] = max(cur[2], h)
            cur[3] = min(cur[3], l)
            cur[4] = c
            cur[5] += v
            cur[6] += a
    if cur:
        out.append(tuple(cur))
    return out


def aggregate_days(days, unit):
    """日线 → 周线（unit="week"）或月线（"month"），时间取该周期最后一个交易日。"""
    out = []
    cur = None
    key = None
    for d, o, h, l, c, v, a in days:
        k = d.isocalendar()[:2] if unit == "week" else (d.year, d.month)
        if k != key:
            if cur:
                out.append(tuple(cur))
            key = k
            cur = [d, o, h, l, c, v, a]
        else:
            cur[0] = d
            cur[2] = max(cur[2], h)
            cur[3] = min(cur[3], l)
            cur[4] = c
            cur[5] += v
            cur[6] += a
    if cur:
        out.append(tuple(cur))
    return out


def bars_for(store, code, period_min, count, view=None, skip=0):
    """通用取 K 线：period_min = 1/5/15/30/60 分钟，或 "day"/"week"/"month"。返回最新的 count 根（跳过最新 skip 根），时间正序。
    日期类 K 线时间为 date，分钟 K 线为 datetime。"""
    view = view or store.view()
    need = count + skip
    if period_min in ("day", "week", "month"):
        days = store.days(code, view)
        bars = days if period_min == "day" else aggregate_days(days, period_min)
    else:
        grid = store.grid(code)
        per_day = max(1, len(grid) // period_min)
        ndays = need // per_day + 2
        bars = aggregate_minutes(store.minutes(code, ndays, view), period_min, grid)
    if skip:
        bars = bars[:-skip] if skip < len(bars) else []
    return bars[-count:] if count > 0 else bars


# ---------------------------------------------------------------- ticks and money flow
def ticks_of(store, code, view=None):
    """最新可见交易日的逐笔：[(minute, price, vol_hands, buysell)]，时间正序；由 1 分钟线拆出。"""
    view = view or store.view()
    days = store.days(code, view)
    if not days:
        return [], None
    day = days[-1][0]
    mins = store.day_minutes(code, day, view)
    tick = store.tick(code)
    out = []
    if mins:
        out.append((9 * 60 + 25, mins[0][1], max(1, int(mins[0][5] * 0.08 / 100)), 2))
    for m, o, h, l, c, v, a in mins:
        rng = random.Random(seed_of(code, day.isoformat(), m))
        n = 3 + rng.randint(0, 5)
        path = [o, h, l, c] if c >= o else [o, l, h, c]
        hands = max(0, int(v / 100))
        if hands == 0:
            continue
        prices = [path[min(3, k * 4 // n)] if k in (0, n - 1) else
                  round_px(l + (h - l) * rng.random(), tick) for k in range(n)]
        prices[-1] = c
        share = [rng.random() + 0.2 for _ in range(n)]
        s = sum(share)
        vols = [max(1, int(hands * x / s)) for x in share]
        vols[-1] = max(1, hands - sum(vols[:-1]))
        last = o
        for p, vv in zip(prices, vols):
            bs = 0 if p > last or (p == last and c >= o) else 1
            out.append((m - 1, p, vv, bs))
            last = p
    return out, day


def money_rows(store, code, ndays=60, view=None):
    """按日的资金分档：[(date, amount, [super_b, super_s, big_b, big_s, mid_b, mid_s, small_b, small_s])]，金额单位元。
    由 1 分钟线推：上涨分钟算主动买、下跌分钟算主动卖，分钟额越大、越算大单。"""
    view = view or store.view()
    days = store.days(code, view)[-ndays:]
    out = []
    for d in days:
        mins = store.day_minutes(code, d[0], view)
        if not mins:
            continue
        amts = [m[6] for m in mins]
        mean = sum(amts) / len(amts) or 1
        tot = [0.0] * 8
        for m in mins:
            a = m[6]
            rel = a / mean
            fs = min(0.35, 0.06 * rel)
            fb = min(0.30, 0.10 * rel)
            fm = 0.25
            fsm = 1 - fs - fb - fm
            dirn = 1 if m[4] > m[1] else -1 if m[4] < m[1] else 0
            gs, gb = 0.45, 0.3
            gsm = -(fs * gs + fb * gb) / fsm
            for k, (f, g) in enumerate(((fs, gs), (fb, gb), (fm, 0.0), (fsm, gsm))):
                tot[2 * k] += a * f * (1 + dirn * g)
                tot[2 * k + 1] += a * f * (1 - dirn * g)
        total = sum(amts)
        if total <= 0:
            continue
        out.append((d[0], total, tot))
    return out


def load_store(argv_data, clock):
    return Store(argv_data, clock)
