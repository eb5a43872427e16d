#!/usr/bin/env python3
"""Stand-in for every HTTP(S) server the program calls, on loopback, routing by Host header and path:

* the author's own servers under NetAuth.ApiBase (plain HTTP, e.g. http://127.0.0.1:18891):
  /Verifyfile/api.php (licence: ALWAYS refused, never code 200, like licence_server.py), /api/notice,
  /api/update/check + /api/update/download, /api/pushcfg, /api/hist/dates + /api/hist/day;
* the mobile sync API m.quant-sync.example/api/mobile/desktop/* and a tiny phone page m.mobile-quant.example;
* an OpenAI-compatible POST .../chat/completions (any host, incl. the AiClient presets' hosts) whose answer is
  built from the request and the data folder;
* push sinks: WxPusher simple-push, any POST to /webhook/... (and the WeCom/DingTalk robot paths); GET /push/log
  lists what arrived;
* the public market feeds (HTTPS, reached through /etc/hosts + a local CA, see setup_hosts.sh): qt.gtimg.cn,
  web.ifzq.gtimg.cn / proxy.finance.qq.com fqkline, hq.sinajs.cn, suggest3.sinajs.cn, money.finance.sina.com.cn
  getKLineData, vip.stock.finance.sina.com.cn getHQNodeData, stock.finance.sina.com.cn US JSONP, d.10jqka.com.cn
  line/time, data.10jqka.com.cn limit_up_pool, push2ex.eastmoney.com ZT/ZB/DT pools, push2his.eastmoney.com
  trends2 + kline, datacenter-web.eastmoney.com 龙虎榜, emdcspzhapi.dfcfs.cn 实盘组合 (EmComboFeed), q.stock.sohu.com
  hisHq, www.stockapi.com.cn 游资.
Every market answer is computed from the data folder (stubdata.py); posted data goes to the state folder.
Usage: http_server.py [--port 18891] [--https-port 443 --cert C --key K] [--data DIR] [--state DIR]
                      [--clock live|data|YYYY-MM-DDTHH:MM] [--host 127.0.0.1]
"""
import argparse
import datetime as dt
import hashlib
import json
import os
import random
import re
import ssl
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import stubdata  # noqa: E402

STORE = None
STATE = ""
_state_lock = threading.Lock()


def J(obj):
    """紧凑 JSON（WeakPushUp 认的是 "ok":true 这样不带空格的写法）。"""
    return json.dumps(obj, ensure_ascii=False, separators=(",", ":"))


def f2(x, nd=2):
    return ("%." + str(nd) + "f") % x


def norm(code):
    """sh600519 / 600519 / 1.600519 → 数据目录里的代码；认不出返回 ""。"""
    c = (code or "").strip().lower()
    if len(c) == 8 and c[:2] in ("sh", "sz", "bj"):
        return c
    if len(c) == 8 and c[:2] in ("1.", "0."):
        p = c[2:]
        return ("sh" if c[0] == "1" else "bj" if p[0] in "48" else "sz") + p
    if len(c) == 6 and c.isdigit():
        return ("sh" if c[0] in "659" else "bj" if c[0] in "48" else "sz") + c
    return ""


def px(code, x):
    return f2(x, 3 if STORE.kind(code) == "etf" else 2)


# ---------------------------------------------------------------- state (what was posted)
def state_path(*parts):
    p = os.path.join(STATE, *parts)
    os.makedirs(os.path.dirname(p), exist_ok=True)
    return p


def state_load(name, default):
    try:
        with open(state_path(name), "r", encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return default


def state_save(name, obj):
    p = state_path(name)
    with open(p + ".tmp", "w", encoding="utf-8") as f:
        json.dump(obj, f, ensure_ascii=False, indent=1)
    os.replace(p + ".tmp", p)


def push_log(kind, payload):
    with _state_lock:
        log = state_load("push_log.json", [])
        log.append({"at": dt.datetime.now().strftime("%Y-%m-%d %H:%M:%S"), "kind": kind, "payload": payload})
        state_save("push_log.json", log[-500:])


# ---------------------------------------------------------------- the author's servers
def licence(req):
    # 永远拒绝：授权检查留在原处，替身不给 200、不给任何密钥
    body = req.json()
    if body.get("action") == "unbind":
        return J({"code": 403, "msg": "卡密无效，无法解绑"})
    return J({"code": 403, "msg": "卡密无效"})


def notice(req):
    n = STORE.own_json("notice.json")
    if not n:
        return J({"ok": 1, "has": 0})
    return J({"ok": 1, "has": 1, "id": n.get("id", ""), "title": n.get("title", ""), "body": n.get("body", ""),
              "updated": n.get("updated", ""), "force": n.get("force", 0)})


def update_check(req):
    u = STORE.own_json("update.json")
    if not u or not u.get("version"):
        return J({"ok": 1, "has": 0})
    out = {"ok": 1, "has": 1, "version": u["version"], "force": u.get("force", 0), "updated": u.get("updated", ""),
           "log": u.get("log", ""), "url": "", "sha1": "", "size": 0}
    fn = os.path.basename(u.get("file") or "")
    path = os.path.join(STORE.folder, "own", fn) if fn else ""
    if path and os.path.isfile(path):
        with open(path, "rb") as f:
            data = f.read()
        out.update(url="/api/update/download?file=" + fn, sha1=hashlib.sha1(data).hexdigest(), size=len(data))
    return J(out)


def update_download(req):
    fn = os.path.basename(req.q("file"))
    path = os.path.join(STORE.folder, "own", fn)
    if not fn or not os.path.isfile(path):
        return 404, J({"ok": 0, "msg": "没有这个文件"}), "application/json; charset=utf-8"
    with open(path, "rb") as f:
        return 200, f.read(), "application/octet-stream"


def pushcfg(req):
    b = req.json()
    card = (b.get("key") or "").strip()
    if not card:
        return J({"ok": False, "msg": "缺少卡号"})
    with _state_lock:
        cfg = state_load("pushcfg.json", {})
        cfg[card] = {"channel": b.get("channel", ""), "token": b.get("token", ""), "webhook": b.get("webhook", ""),
                     "on": b.get("on", "0"), "at": dt.datetime.now().strftime("%Y-%m-%d %H:%M:%S")}
        state_save("pushcfg.json", cfg)
    return J({"ok": True, "on": b.get("on", "0"), "msg": "推送配置已保存"})


# ---------------------------------------------------------------- cloud history (复盘云端历史)
def hist_rows(real_day, view):
    """按日线算某天的 弱转强 / 1进2 / 2进3 / 精选（昨日的涨停/炸板，今天的表现）。"""
    ws, l12, l23 = [], [], []
    offset, anchor, cutoff, now = view
    for code in STORE.codes("stock"):
        bars = STORE.days(code, view)
        k = next((i for i, b in enumerate(bars) if b[0] == real_day), -1)
        if k < 3:
            continue
        info = STORE.info(code)
        z1 = STORE.zt_info(code, bars, k - 1)
        if not z1:
            continue
        y, t = bars[k - 1], bars[k]
        nxt = bars[k + 1] if k + 1 < len(bars) else None
        gap = (t[1] / y[4] - 1) * 100
        turn = y[5] / info["float_shares"] * 100 if info["float_shares"] else 0
        row = {"sym": code, "name": info["name"], "gapPct": round(gap, 2), "auctionGapPct": round(gap, 2),
               "closePx": round(t[4], 2), "nowPct": round((t[4] / y[4] - 1) * 100, 2),
               "highPct": round((t[2] / y[4] - 1) * 100, 2),
               "nextHighPct": round((nxt[2] / t[4] - 1) * 100, 2) if nxt else None, "sector": info["industry"]}
        zt = STORE.zt_info(code, bars, k)
        if zt and zt["sealed"]:
            st = STORE.seal_times(code, real_day, zt["up"], view)
            if st:
                row["firstSeal"] = stubdata.hm(st[0])
        score = 60 + min(15, max(-15, gap * 3)) + min(10, turn) + (10 if zt and zt["sealed"] else 0)
        row["scoreRaw"] = str(int(round(score)))
        if z1["sealed"] and z1["boards"] == 1:
            row.update(kind="1进2", grp="1", reasonsText="昨日首板 · 换手%.1f%% · %s" % (turn, info["industry"]))
            l12.append(row)
        elif z1["sealed"] and z1["boards"] == 2:
            row.update(kind="2进3", grp="2", reasonsText="昨日2连板 · 换手%.1f%% · %s" % (turn, info["industry"]))
            l23.append(row)
        elif z1["touched"] and not z1["sealed"] and gap > 0:
            row.update(kind="炸板弱转强", reasonsText="昨日炸板 · 今日高开%.1f%%" % gap)
            ws.append(row)
    featured = sorted([r for r in l12 + l23 if 0 <= r["auctionGapPct"] <= 7],
                      key=lambda r: -int(r["scoreRaw"]))[:3]
    return ws, l12, l23, featured


def hist_dates(req):
    view = STORE.view()
    bars = STORE.days("sh000001", view)
    dates = [b[0].isoformat() for b in bars[3:]][-60:]
    hd = os.path.join(STORE.folder, "hist")
    if os.path.isdir(hd):
        dates = sorted(set(dates) | {f[:10] for f in os.listdir(hd) if f.endswith(".json")})
    return J({"ok": 1, "dates": dates})


def hist_day(req):
    ds = req.q("date")
    for f in (ds, ):
        p = os.path.join(STORE.folder, "hist", f + ".json")
        if f and os.path.isfile(p):
            with open(p, "r", encoding="utf-8") as fh:
                return fh.read()
    try:
        day = dt.date.fromisoformat(ds)
    except ValueError:
        return J({"ok": 0, "msg": "日期不对"})
    view = STORE.view()
    offset, anchor, cutoff, now = view
    idx = [b[0] for b in STORE.days("sh000001", view)]
    if day not in idx or idx.index(day) < 3:
        return J({"ok": 1, "has": 0})
    ws, l12, l23, ft = hist_rows(day, view)
    at = stubdata.hm(cutoff) + ":00" if (day == anchor and cutoff is not None) else "15:05:00"
    return J({"ok": 1, "has": 1, "date": ds, "judgedAt": ds + " " + at, "weakStrong": ws, "lian12": l12,
              "lian23": l23, "featured": ft})


# ---------------------------------------------------------------- mobile sync
def mobile(req, action):
    with _state_lock:
        st = state_load("mobile.json", {"tokens": {}, "codes": {}})
        if action == "pair":
            b = req.json()
            token = "dt_" + hashlib.sha1(("%s|%s|%f" % (b.get("card"), b.get("machine"), time.time())).encode()).hexdigest()[:24]
            code = "%06d" % random.Random(token).randint(0, 999999)
            st["tokens"][token] = {"card": b.get("card", ""), "machine": b.get("machine", ""), "bound": False,
                                   "appVersion": b.get("appVersion", ""), "code": code}
            st["codes"][code] = token
            state_save("mobile.json", st)
            return J({"ok": True, "desktopToken": token, "code": code,
                      "bindUrl": "https://m.mobile-quant.example/bind?code=" + code, "expiresIn": 600,
                      "mobileBound": False, "message": "已连接，请用手机打开绑定页输入配对码"})
        auth = req.headers.get("Authorization", "")
        token = auth[7:].strip() if auth.startswith("Bearer ") else ""
        ent = st["tokens"].get(token)
        if ent is None:
            return 401, J({"ok": False, "message": "电脑凭证已失效，请重新连接电脑数据同步"}), "application/json; charset=utf-8"
        if action == "heartbeat":
            ent["lastBeat"] = dt.datetime.now().strftime("%Y-%m-%d %H:%M:%S")
            state_save("mobile.json", st)
            return J({"ok": True, "mobileBound": ent["bound"]})
        if action == "snapshot":
            snap = req.json().get("snapshot")
            if not isinstance(snap, dict):
                return 400, J({"ok": False, "message": "快照格式不对"}), "application/json; charset=utf-8"
            state_save(os.path.join("mobile", token + ".json"), snap)
            return J({"ok": True, "mobileBound": ent["bound"]})
        if action == "unbind":
            ent["bound"] = False
            state_save("mobile.json", st)
            return J({"ok": True, "mobileBound": False})
    return 404, J({"ok": False, "message": "没有这个接口"}), "application/json; charset=utf-8"


def mobile_page(req):
    with _state_lock:
        st = state_load("mobile.json", {"tokens": {}, "codes": {}})
        code = req.q("code")
        msg = ""
        if req.path.startswith("/bind"):
            tok = st["codes"].get(code)
            if tok and tok in st["tokens"]:
                st["tokens"][tok]["bound"] = True
                state_save("mobile.json", st)
                msg = "绑定成功"
            else:
                msg = "配对码无效"
    parts = ["<html><head><meta charset='utf-8'><title>手机看盘（本地替身）</title></head><body>", "<h3>%s</h3>" % msg]
    for tok, ent in st["tokens"].items():
        snap = state_load(os.path.join("mobile", tok + ".json"), None)
        parts.append("<p>电脑 %s · 已绑定 %s · 快照 %s · 信号 %d 条</p>" % (
            ent.get("machine", "")[:12], "是" if ent.get("bound") else "否", (snap or {}).get("updatedAt", "无"),
            len((snap or {}).get("signals") or [])))
    parts.append("</body></html>")
    return 200, "".join(parts).encode("utf-8"), "text/html; charset=utf-8"


# ---------------------------------------------------------------- AI chat
def chat(req):
    auth = req.headers.get("Authorization", "")
    if not auth.startswith("Bearer ") or len(auth) <= 7:
        return 401, J({"error": {"message": "缺少 API Key", "type": "invalid_request_error"}}), "application/json; charset=utf-8"
    b = req.json()
    model = b.get("model") or "stub-model"
    msgs = b.get("messages") or []
    user = "\n".join(m.get("content", "") for m in msgs if m.get("role") == "user")
    system = "\n".join(m.get("content", "") for m in msgs if m.get("role") == "system")
    found = []
    stocks = STORE.stocks()
    for m in re.finditer(r"(?:(sh|sz|bj))?(\d{6})", user, re.I):
        c = ((m.group(1) or "").lower() + m.group(2)) if m.group(1) else norm(m.group(2))
        if c in stocks and c not in found:
            found.append(c)
    for c, r in stocks.items():
        if r["name"] and r["name"] in user and c not in found:
            found.append(c)
    lines = ["【本地替身模型 %s】收到 %d 字的提问%s。" % (model, len(user), "（带 %d 字的设定）" % len(system) if system else "")]
    first = user.strip().splitlines()[0][:60] if user.strip() else ""
    if first:
        lines.append("问题开头：「%s」" % first)
    view = STORE.view()
    for c in found[:5]:
        bars = STORE.days(c, view)
        if len(bars) < 21:
            continue
        last = bars[-1]
        ma5 = sum(b[4] for b in bars[-5:]) / 5
        ma20 = sum(b[4] for b in bars[-20:]) / 20
        chg5 = (last[4] / bars[-6][4] - 1) * 100
        chg20 = (last[4] / bars[-21][4] - 1) * 100
        zts = sum(1 for i in range(len(bars) - 20, len(bars)) if (STORE.zt_info(c, bars, i) or {}).get("sealed"))
        trend = "多头排列" if last[4] > ma5 > ma20 else "空头排列" if last[4] < ma5 < ma20 else "震荡"
        lines.append("%s %s：%s 收 %s，5 日 %+.2f%%，20 日 %+.2f%%，MA5 %.2f / MA20 %.2f，%s；近 20 日涨停 %d 次。" % (
            stocks[c]["name"], c, last[0].isoformat(), px(c, last[4]), chg5, chg20, ma5, ma20, trend, zts))
    if not found:
        lines.append("提问里没认出数据目录中的股票代码或名称，只能就字面作答。")
    lines.append("（以上由本地替身按提问和数据目录算出，不是真实模型的分析。）")
    content = "\n".join(lines)
    return J({"id": "chatcmpl-stub-%d" % int(time.time() * 1000), "object": "chat.completion",
              "created": int(time.time()), "model": model,
              "choices": [{"index": 0, "message": {"role": "assistant", "content": content}, "finish_reason": "stop"}],
              "usage": {"prompt_tokens": len(user) + len(system), "completion_tokens": len(content),
                        "total_tokens": len(user) + len(system) + len(content)}})


# ---------------------------------------------------------------- push sinks
def wxpusher(req):
    b = req.json()
    if not (b.get("spt") or "").strip():
        return J({"code": 1001, "msg": "spt不能为空", "data": None, "success": False})
    push_log("wxpusher", b)
    return J({"code": 1000, "msg": "处理成功", "data": [{"code": 1000, "status": "创建发送任务成功"}], "success": True})


def webhook(req):
    b = req.json()
    if not b:
        return J({"errcode": 40008, "errmsg": "invalid message type"})
    push_log("webhook " + req.host + req.path, b)
    return J({"errcode": 0, "errmsg": "ok"})


def pushlog(req):
    return J(state_load("push_log.json", []))


# ---------------------------------------------------------------- Tencent
def gtimg_fields(c, q):
    """腾讯 v_ 行情串的各字段（A 股/指数/ETF）。"""
    info = STORE.info(c)
    mk = {"sh": "1", "sz": "51", "bj": "62"}[c[:2]]
    hands = q["volume"] / 100
    f = [""] * 50
    f[0], f[1], f[2] = mk, info["name"], c[2:]
    f[3], f[4], f[5] = px(c, q["price"]), px(c, q["pre"]), px(c, q["open"])
    f[6], f[7], f[8] = "%d" % hands, "%d" % (q["outside"] / 100), "%d" % (q["inside"] / 100)
    tick = STORE.tick(c)
    for i in range(5):
        f[9 + 2 * i] = px(c, q["price"] - tick * (i + 1))
        f[10 + 2 * i] = "%d" % (50 + 37 * i)
        f[19 + 2 * i] = px(c, q["price"] + tick * (i + 1))
        f[20 + 2 * i] = "%d" % (40 + 29 * i)
    f[30] = q["time"].strftime("%Y%m%d%H%M%S")
    f[31], f[32] = px(c, q["chg"]), f2(q["pct"])
    f[33], f[34] = px(c, q["high"]), px(c, q["low"])
    f[35] = "%s/%d/%d" % (px(c, q["price"]), hands, q["amount"])
    f[36], f[37], f[38] = "%d" % hands, "%d" % (q["amount"] / 10000), f2(q["turnover"])
    f[39] = "25.00"
    f[41], f[42] = f[33], f[34]
    f[43] = f2((q["high"] - q["low"]) / q["pre"] * 100 if q["pre"] else 0)
    f[44] = f2(q["float_shares"] * q["price"] / 1e8)
    f[45] = f2(q["total_shares"] * q["price"] / 1e8)
    f[46] = "3.00"
    f[47], f[48] = px(c, q["up_limit"]), px(c, q["down_limit"])
    f[49] = f2(q["vol_ratio"])
    return f


def us_fields(c, q):
    info = STORE.info(c)
    sym = c[3:].upper()
    f = [""] * 50
    f[0], f[1], f[2] = "200", info["name"], sym + ".OQ"
    f[3], f[4], f[5], f[6] = f2(q["price"]), f2(q["pre"]), f2(q["open"]), "%d" % q["volume"]
    f[30] = q["date"].isoformat() + " 16:00:00"
    f[31], f[32], f[33], f[34], f[35] = f2(q["chg"]), f2(q["pct"]), f2(q["high"]), f2(q["low"]), "USD"
    f[36], f[37] = "%d" % q["volume"], "%d" % q["amount"]
    f[46] = info["industry"]
    return f


def qt_gtimg(req):
    codes = unquote(req.path[3:] if req.path.startswith("/q=") else req.q("q")).split(",")
    view = STORE.view()
    out = []
    for raw in codes:
        raw = raw.strip()
        if not raw:
            continue
        if raw.lower().startswith("us"):
            c = "gb_" + raw[2:].split(".")[0].lower()
            q = STORE.quote(c, view) if STORE.info(c) else None
            out.append('v_%s="%s";' % (raw, "~".join(us_fields(c, q))) if q else 'v_pv_none_match="1";')
            continue
        c = norm(raw)
        q = STORE.quote(c, view) if c and STORE.info(c) else None
        out.append('v_%s="%s";' % (raw.lower(), "~".join(gtimg_fields(c, q))) if q else 'v_pv_none_match="1";')
    return 200, ("\n".join(out) + "\n").encode("gbk", "replace"), "text/html; charset=GBK"


def fqkline(req):
    parts = req.q("param").split(",")
    c = norm(parts[0]) if parts else ""
    period = parts[1] if len(parts) > 1 else "day"
    n = int(parts[4]) if len(parts) > 4 and parts[4].isdigit() else 320
    adj = parts[5] if len(parts) > 5 else ""
    if not c or not STORE.info(c):
        return J({"code": 1, "msg": "param error", "data": []})
    view = STORE.view()
    unit = {"week": "week", "month": "month"}.get(period, "day")
    bars = stubdata.bars_for(STORE, c, unit, n, view)
    rows = [[b[0].isoformat(), px(c, b[1]), px(c, b[4]), px(c, b[2]), px(c, b[3]), "%.3f" % (b[5] / 100)] for b in bars]
    key = (adj + unit) if adj and STORE.kind(c) == "stock" else unit
    q = STORE.quote(c, view)
    data = {key: rows, "qt": {c: gtimg_fields(c, q) if q else []}, "version": "stub"}
    return J({"code": 0, "msg": "", "data": {parts[0]: data}})


# ---------------------------------------------------------------- Sina
def sina_hq(req):
    syms = unquote(req.path[len("/list="):] if req.path.startswith("/list=") else req.q("list")).split(",")
    view = STORE.view()
    out = []
    for s in syms:
        s = s.strip()
        if not s:
            continue
        body = ""
        if s.lower().startswith("nf_"):
            body = sina_future(s, view)
        else:
            c = norm(s)
            q = STORE.quote(c, view) if c and STORE.info(c) else None
            if q:
                f = [q["name"], px(c, q["open"]), px(c, q["pre"]), px(c, q["price"]), px(c, q["high"]), px(c, q["low"]),
                     px(c, q["bid1"]), px(c, q["ask1"]), "%d" % q["volume"], "%.3f" % q["amount"]]
                for i in range(5):
                    f += ["%d" % (5000 + 3700 * i), px(c, q["price"] - STORE.tick(c) * (i + 1))]
                for i in range(5):
                    f += ["%d" % (4000 + 2900 * i), px(c, q["price"] + STORE.tick(c) * (i + 1))]
                f += [q["date"].isoformat(), q["time"].strftime("%H:%M:%S"), "00"]
                body = ",".join(f)
        out.append('var hq_str_%s="%s";' % (s, body))
    return 200, ("\n".join(out) + "\n").encode("gbk", "replace"), "application/javascript; charset=GBK"


def future_month_weight(contract, now):
    """合约月份相对当前月份的成交/持仓权重：两个月后的合约最大（主力），过期月份为 0。"""
    m = re.match(r"^([A-Z]+)(\d{3,4})$", contract)
    if not m:
        return None, 0
    prod, ym = m.group(1), m.group(2)
    if len(ym) == 3:
        ym = str(now.year)[2] + ym
    y, mo = 2000 + int(ym[:2]), int(ym[2:])
    if not 1 <= mo <= 12:
        return prod, 0
    k = (y - now.year) * 12 + (mo - now.month)
    if k < 0 or k > 12:
        return prod, 0
    return prod, 2.718 ** (-abs(k - 2) * 0.7)


def sina_future(sym, view):
    contract = sym[3:].upper()
    prod, w = future_month_weight(contract, view[3])
    series = "nf_" + (prod or "")
    if not prod or w <= 0 or not STORE.info(series):
        return ""
    q = STORE.quote(series, view)
    if not q:
        return ""
    name = STORE.info(series)["name"] + contract[len(prod):]
    vol = int(q["volume"] * w)
    oi = int(q["volume"] * 2.5 * w)
    f = [name, q["time"].strftime("%H%M%S"), "%d" % q["open"], "%d" % q["high"], "%d" % q["low"], "%d" % q["pre"],
         "%d" % q["bid1"], "%d" % q["ask1"], "%d" % q["price"], "%d" % q["price"], "%d" % q["pre"], "12", "9",
         "%d" % vol, "%d" % oi, STORE.info(series)["industry"], STORE.info(series)["name"], q["date"].isoformat()]
    return ",".join(f)


def sina_kline(req):
    c = norm(req.q("symbol"))
    scale = int(req.q("scale") or 240)
    n = int(req.q("datalen") or 240)
    if not c or not STORE.info(c):
        return "null"
    unit = "day" if scale == 240 else "week" if scale == 1200 else scale
    bars = stubdata.bars_for(STORE, c, unit, n)
    rows = []
    for b in bars:
        t = b[0].isoformat() if unit in ("day", "week") else b[0].strftime("%Y-%m-%d %H:%M:00")
        rows.append({"day": t, "open": px(c, b[1]), "high": px(c, b[2]), "low": px(c, b[3]), "close": px(c, b[4]),
                     "volume": "%d" % b[5]})
    return J(rows)


NODES = {"hs_a": lambda c: True, "sh_a": lambda c: c.startswith("sh"), "sz_a": lambda c: c.startswith("sz"),
         "cyb": lambda c: c.startswith("sz30"), "kcb": lambda c: c.startswith("sh68"), "hs_bjs": lambda c: c.startswith("bj")}


def hq_node(req):
    node = NODES.get(req.q("node") or "hs_a", NODES["hs_a"])
    page = max(1, int(req.q("page") or 1))
    num = max(1, int(req.q("num") or 40))
    sort = req.q("sort") or "changepercent"
    asc = req.q("asc") == "1"
    view = STORE.view()
    rows = []
    for c in STORE.codes("stock"):
        if not node(c):
            continue
        q = STORE.quote(c, view)
        if not q:
            continue
        rows.append({"symbol": c, "code": c[2:], "name": q["name"], "trade": px(c, q["price"]),
                     "pricechange": round(q["chg"], 3), "changepercent": round(q["pct"], 3), "buy": px(c, q["bid1"]),
                     "sell": px(c, q["ask1"]), "settlement": px(c, q["pre"]), "open": px(c, q["open"]),
                     "high": px(c, q["high"]), "low": px(c, q["low"]), "volume": int(q["volume"]),
                     "amount": int(q["amount"]), "ticktime": q["time"].strftime("%H:%M:%S"), "per": 25.0, "pb": 3.0,
                     "mktcap": round(q["total_shares"] * q["price"] / 1e4, 4),
                     "nmc": round(q["float_shares"] * q["price"] / 1e4, 4), "turnoverratio": round(q["turnover"], 5)})

    def key(r):
        v = r.get(sort, r["changepercent"])
        try:
            return float(v)
        except (TypeError, ValueError):
            return str(v)
    rows.sort(key=key, reverse=not asc)
    return J(rows[(page - 1) * num: page * num])


def us_jsonp(req):
    m = re.search(r"US_(\w+)Service\.(\w+)", req.path)
    if not m:
        return "x(null);"
    method = m.group(2)
    view = STORE.view()
    if method == "getList":
        page = max(1, int(req.q("page") or 1))
        num = max(1, int(req.q("num") or 20))
        rows = []
        for c in STORE.codes("us"):
            q = STORE.quote(c, view)
            if not q:
                continue
            info = STORE.info(c)
            rows.append({"name": info["industry"], "cname": info["name"], "category": "", "symbol": c[3:].upper(),
                         "price": f2(q["price"]), "diff": f2(q["chg"]), "chg": f2(q["pct"]), "preclose": f2(q["pre"]),
                         "open": f2(q["open"]), "high": f2(q["high"]), "low": f2(q["low"]),
                         "amplitude": f2((q["high"] - q["low"]) / q["pre"] * 100) + "%", "volume": "%d" % q["volume"],
                         "mktcap": "%d" % (q["total_shares"] * q["price"]), "pe": "30.00", "market": "NASDAQ"})
        rows.sort(key=lambda r: -float(r["volume"]))
        return "x(%s);" % J({"count": str(len(rows)), "data": rows[(page - 1) * num: page * num]})
    c = "gb_" + req.q("symbol").lower()
    if not STORE.info(c):
        return "x(null);"
    if method == "getDailyK":
        bars = stubdata.bars_for(STORE, c, "day", 0, view)
        items = ['{"d":"%s","o":"%s","h":"%s","l":"%s","c":"%s","v":"%d"}' % (
            b[0].isoformat(), f2(b[1]), f2(b[2]), f2(b[3]), f2(b[4]), b[5]) for b in bars]
    else:
        step = int(req.q("type") or 5)
        bars = stubdata.bars_for(STORE, c, step if step in (1, 5, 15, 30, 60) else 5, 1000, view)
        items = ['{"d":"%s","o":"%s","h":"%s","l":"%s","c":"%s","v":"%d"}' % (
            b[0].strftime("%Y-%m-%d %H:%M:00"), f2(b[1]), f2(b[2]), f2(b[3]), f2(b[4]), b[5]) for b in bars]
    return "x([%s]);" % ",".join(items)


def suggest(req):
    m = re.search(r"key=([^&]*)", req.path)
    key = unquote(m.group(1)).strip().lower() if m else ""
    hits = []
    if key:
        for c, r in STORE.stocks().items():
            if r["kind"] == "us":
                sym = c[3:]
                if key in sym or key in r["name"].lower() or key in r["industry"].lower():
                    hits.append("%s,41,%s,%s,%s,,%s,99,1,,," % (r["name"], sym, sym, r["name"], r["name"]))
            elif r["kind"] in ("stock", "etf", "index"):
                if key in c or key in r["name"].lower():
                    hits.append("%s,11,%s,%s,%s,,%s,99,1,,," % (r["name"], c[2:], c, r["name"], r["name"]))
    return 200, ('var suggestdata="%s";' % ";".join(hits)).encode("gbk", "replace"), "application/javascript; charset=GBK"


# ---------------------------------------------------------------- 10jqka
def ths_code(s):
    m = re.search(r"hs_(\d{6})", s)
    return norm(m.group(1)) if m else ""


def ths_line(req):
    m = re.search(r"/v6/line/hs_(\d{6})/(\d+)/(\w+)\.js", req.path)
    if not m:
        return 404, b"", "text/plain"
    c = norm(m.group(1))
    which = m.group(3)
    cb = "quotebridge_v6_line_hs_%s_%s_%s" % (m.group(1), m.group(2), which)
    if not STORE.info(c):
        return 404, b"", "text/plain"
    bars = STORE.days(c)

    def ser(bs):
        return ";".join("%s,%s,%s,%s,%s,%d,%.2f,%.2f,,,0" % (
            b[0].strftime("%Y%m%d"), px(c, b[1]), px(c, b[2]), px(c, b[3]), px(c, b[4]), b[5], b[6],
            b[5] / STORE.info(c)["float_shares"] * 100 if STORE.info(c)["float_shares"] else 0) for b in bs)
    if which == "last":
        years = {}
        for b in bars:
            years[str(b[0].year)] = years.get(str(b[0].year), 0) + 1
        body = {"rt": "0930-1130,1300-1500", "num": min(140, len(bars)), "total": str(len(bars)),
                "start": bars[0][0].strftime("%Y%m%d") if bars else "", "year": years, "name": STORE.info(c)["name"],
                "data": ser(bars[-140:]), "marketType": "HS_stock_" + c[:2], "issuePrice": ""}
    else:
        body = {"data": ser([b for b in bars if str(b[0].year) == which])}
    return 200, (cb + "(" + J(body) + ")").encode("utf-8"), "application/x-javascript; charset=utf-8"


def ths_time(req):
    c = ths_code(req.path)
    if not c or not STORE.info(c):
        return 404, b"", "text/plain"
    view = STORE.view()
    bars = STORE.days(c, view)
    if not bars:
        return 404, b"", "text/plain"
    day = bars[-1][0]
    mins = STORE.day_minutes(c, day, view)
    cum_v = cum_a = 0.0
    items = []
    for m in mins:
        cum_v += m[5]
        cum_a += m[6]
        items.append("%s,%s,%d,%s,%.2f" % (stubdata.hm(m[0]).replace(":", ""), px(c, m[4]), m[5],
                                           px(c, cum_a / cum_v if cum_v else m[4]), m[6]))
    pure = c[2:]
    body = {"hs_" + pure: {"name": STORE.info(c)["name"], "open": 1, "stop": 0, "isTrading": 0,
                           "pre": px(c, bars[-2][4] if len(bars) > 1 else bars[-1][1]), "date": day.strftime("%Y%m%d"),
                           "data": ";".join(items), "dotsCount": len(items)}}
    return 200, ("quotebridge_v6_time_hs_%s_last(%s)" % (pure, J(body))).encode("utf-8"), "application/x-javascript; charset=utf-8"


def pool_day(req, view):
    ds = req.q("date")
    days = [b[0] for b in STORE.days("sh000001", view)]
    if ds:
        try:
            d = dt.datetime.strptime(ds.replace("-", ""), "%Y%m%d").date()
        except ValueError:
            return None
        return d if d in days else None
    return days[-1] if days else None


def unix_bj(day, minute):
    if minute is None:
        return ""
    t = dt.datetime(day.year, day.month, day.day, minute // 60, minute % 60)
    return "%d" % (t - dt.datetime(1970, 1, 1, 8, 0)).total_seconds()


def ths_zt_pool(req):
    view = STORE.view()
    day = pool_day(req, view)
    info = []
    if day:
        for r in STORE.limit_board(day, view)["zt"]:
            one = r["open"] == r["high"] == r["low"] == r["price"]
            typ = "一字板" if one else "T字板" if r["open"] == r["high"] else "换手板"
            info.append({"code": r["code"][2:], "name": r["name"], "latest": round(r["price"], 2),
                         "change_rate": round(r["pct"], 4), "reason_type": r["industry"] + "+业绩预增",
                         "limit_up_type": typ, "high_days": "首板" if r["boards"] <= 1 else "%d天%d板" % (r["days_n"], r["boards_m"]),
                         "first_limit_up_time": unix_bj(day, r["first_seal"]), "last_limit_up_time": unix_bj(day, r["last_seal"]),
                         "open_num": r["opens"], "order_amount": round(r["seal_amount"], 2), "order_volume": int(r["seal_volume"]),
                         "turnover_rate": round(r["turnover"], 4), "currency_value": round(r["float_cap"], 2),
                         "is_new": 0, "is_again_limit": 0, "market_type": "HS"})
    return J({"status_code": 0, "status_msg": "success", "data": {
        "page": {"limit": 200, "total": len(info), "count": 1, "page": 1}, "info": info,
        "date": day.strftime("%Y%m%d") if day else "", "limit_up_count": {"today": {"num": len(info)}}}})


# ---------------------------------------------------------------- Eastmoney
def em_pool(req, which):
    view = STORE.view()
    day = pool_day(req, view)
    if not day:
        return J({"rc": 0, "rt": 11, "data": None})
    board = STORE.limit_board(day, view)
    pool = []
    for r in board[which]:
        hhmmss = lambda m: int(stubdata.hm(m).replace(":", "")) * 100 if m is not None else 0  # noqa: E731
        row = {"c": r["code"][2:], "m": 1 if r["code"].startswith("sh") else 0, "n": r["name"],
               "p": int(round(r["price"] * 1000)), "zdp": round(r["pct"], 4), "amount": int(r["amount"]),
               "ltsz": round(r["float_cap"], 1), "tshare": round(r["total_cap"], 1), "hs": round(r["turnover"], 4),
               "hybk": r["industry"]}
        if which == "zt":
            row.update(lbc=max(1, r["boards"]), fbt=hhmmss(r["first_seal"]), lbt=hhmmss(r["last_seal"]),
                       fund=int(r["seal_amount"]), zbc=r["opens"], zttj={"days": r["days_n"], "ct": r["boards_m"]})
        elif which == "zb":
            row.update(ztp=int(round(r["up"] * 1000)), fbt=hhmmss(r["first_seal"]), zbc=max(1, r["opens"] + 1),
                       zs=round((r["high"] - r["low"]) / r["pre"] * 100, 2))
        else:
            row.update(fund=int(r["amount"] * 0.05), lbt=150000, days=1, oc=0)
        pool.append(row)
    return J({"rc": 0, "rt": 11, "svr": 0, "lt": 1, "full": 1,
              "data": {"tc": len(pool), "qdate": int(day.strftime("%Y%m%d")), "pool": pool}})


def secid_code(secid):
    m = re.match(r"^(\d+)\.([A-Za-z0-9]+)$", secid or "")
    if not m:
        return ""
    mk, code = int(m.group(1)), m.group(2)
    if mk in (0, 1) and code.isdigit() and len(code) == 6:
        return ("sh" if mk == 1 else "bj" if code[0] in "48" else "sz") + code
    prod = re.match(r"^([A-Za-z]+)", code)
    return "nf_" + prod.group(1).upper() if prod else ""


def em_trends(req):
    c = secid_code(req.q("secid"))
    if not c or not STORE.info(c):
        return J({"rc": 0, "data": None})
    view = STORE.view()
    nd = max(1, min(5, int(req.q("ndays") or 1)))
    bars = STORE.days(c, view)
    trends = []
    for b in bars[-nd:]:
        cum_v = cum_a = 0.0
        for m in STORE.day_minutes(c, b[0], view):
            cum_v += m[5]
            cum_a += m[6]
            avg = cum_a / cum_v if cum_v else m[4]
            if STORE.kind(c) == "index":
                avg = m[4]
            trends.append("%s %s,%s,%s,%s,%s,%d,%.1f,%s" % (b[0].isoformat(), stubdata.hm(m[0]), px(c, m[1]), px(c, m[4]),
                                                           px(c, m[2]), px(c, m[3]), m[5] / 100, m[6], px(c, avg)))
    pre = bars[-nd - 1][4] if len(bars) > nd else (bars[0][1] if bars else 0)
    return J({"rc": 0, "rt": 10, "data": {"code": c[2:], "market": 1 if c.startswith("sh") else 0, "type": 0,
                                          "name": STORE.info(c)["name"], "decimal": 2, "preClose": float(px(c, pre)),
                                          "prePrice": float(px(c, pre)), "trendsTotal": len(trends), "trends": trends}})


def em_kline(req):
    c = secid_code(req.q("secid"))
    if not c or not STORE.info(c):
        return J({"rc": 0, "data": None})
    klt = int(req.q("klt") or 101)
    lmt = int(req.q("lmt") or 120)
    unit = {101: "day", 102: "week", 103: "month"}.get(klt, klt if klt in (1, 5, 15, 30, 60) else "day")
    bars = stubdata.bars_for(STORE, c, unit, lmt)
    div = 100 if STORE.kind(c) in ("stock", "etf", "index") else 1
    lines = []
    prev = None
    for b in bars:
        t = b[0].isoformat() if unit in ("day", "week", "month") else b[0].strftime("%Y-%m-%d %H:%M")
        pc = prev if prev else b[1]
        lines.append("%s,%s,%s,%s,%s,%d,%.1f,%.2f,%.2f,%s,%.2f" % (
            t, px(c, b[1]), px(c, b[4]), px(c, b[2]), px(c, b[3]), b[5] / div, b[6], (b[2] - b[3]) / pc * 100,
            (b[4] / pc - 1) * 100, px(c, b[4] - pc), 0.0))
        prev = b[4]
    name = STORE.info(c)["name"]
    return J({"rc": 0, "rt": 17, "data": {"code": c[2:] if c[:2] in ("sh", "sz", "bj") else req.q("secid").split(".")[-1],
                                          "market": int(req.q("secid").split(".")[0]), "name": name, "decimal": 2,
                                          "dktotal": len(lines), "klines": lines}})


def lhb_list(day, view):
    """某日上龙虎榜的票及席位（按日线规则推出）：[(row, explanation, buy seats, sell seats)]。"""
    seats = STORE.seats()
    out = []
    if not seats:
        return out
    for c in STORE.codes("stock"):
        bars = STORE.days(c, view)
        k = next((i for i, b in enumerate(bars) if b[0] == day), -1)
        if k < 1:
            continue
        b, pre = bars[k], bars[k - 1][4]
        info = STORE.info(c)
        pct = (b[4] / pre - 1) * 100
        amp = (b[2] - b[3]) / pre * 100
        turn = b[5] / info["float_shares"] * 100 if info["float_shares"] else 0
        if pct >= 7:
            why = "日涨幅偏离值达到7%的前5只证券"
        elif pct <= -7:
            why = "日跌幅偏离值达到7%的前5只证券"
        elif amp >= 15:
            why = "日振幅值达到15%的前5只证券"
        elif turn >= 20:
            why = "日换手率达到20%的前5只证券"
        else:
            continue
        rng = random.Random(stubdata.seed_of("lhb", c, day.isoformat()))
        buys = rng.sample(seats, min(5, len(seats)))
        rest = [s for s in seats if s not in buys] or seats
        sells = rng.sample(rest, min(5, len(rest)))
        buy_rows = [(s, b[6] * rng.uniform(0.006, 0.04), 0.0) for s in buys]
        buy_rows = [(s, by, by * rng.uniform(0, 0.25)) for s, by, _ in buy_rows]
        sell_rows = [(s, 0.0, b[6] * rng.uniform(0.005, 0.03)) for s in sells]
        sell_rows = [(s, sl * rng.uniform(0, 0.25), sl) for s, _, sl in sell_rows]
        out.append(({"code": c, "name": info["name"], "industry": info["industry"], "pct": pct, "close": b[4],
                     "amount": b[6]}, why, buy_rows, sell_rows))
    return out


def lhb_day_ok(day, view):
    offset, anchor, cutoff, now = view
    return day is not None and not (day == anchor and cutoff is not None)


def datacenter(req):
    rep = req.q("reportName")
    m = re.search(r"TRADE_DATE\s*=\s*'(\d{4}-\d{2}-\d{2})'", req.q("filter"))
    view = STORE.view()
    day = dt.date.fromisoformat(m.group(1)) if m else None
    side = {"RPT_BILLBOARD_DAILYDETAILSBUY": 2, "RPT_BILLBOARD_DAILYDETAILSSELL": 3}.get(rep)
    if side is None or not lhb_day_ok(day, view):
        return J({"version": None, "result": None, "success": False, "message": "返回数据为空", "code": 9201})
    data = []
    for row, why, buys, sells in lhb_list(day, view):
        c = row["code"]
        for (name, youzi), by, sl in (buys if side == 2 else sells):
            data.append({"TRADE_DATE": day.isoformat() + " 00:00:00", "SECURITY_CODE": c[2:],
                         "SECUCODE": c[2:] + "." + c[:2].upper(), "SECURITY_NAME_ABBR": row["name"],
                         "OPERATEDEPT_CODE": "10%06d" % (stubdata.seed_of(name) % 1000000), "OPERATEDEPT_NAME": name,
                         "EXPLANATION": why, "CHANGE_RATE": round(row["pct"], 4), "CLOSE_PRICE": round(row["close"], 2),
                         "BUY": round(by, 2), "SELL": round(sl, 2), "NET": round(by - sl, 2),
                         "ACCUM_AMOUNT": round(row["amount"], 2),
                         "TOTAL_BUYRIO": round(by / row["amount"] * 100, 4) if row["amount"] else 0})
    if not data:
        return J({"version": None, "result": None, "success": False, "message": "返回数据为空", "code": 9201})
    data.sort(key=lambda r: -r["NET"])
    size = int(req.q("pageSize") or 500)
    return J({"version": "stub", "result": {"pages": 1, "data": data[:size], "count": len(data)},
              "success": True, "message": "ok", "code": 0})


def stockapi_youzi(req):
    view = STORE.view()
    try:
        day = dt.date.fromisoformat(req.q("date"))
    except ValueError:
        return J({"code": 40001, "msg": "日期格式不对", "data": None})
    data = []
    if lhb_day_ok(day, view):
        for row, why, buys, sells in lhb_list(day, view):
            for (name, youzi), by, sl in buys + sells:
                if youzi and youzi != "机构":
                    data.append({"yzmc": youzi, "yyb": name, "gpdm": row["code"][2:], "gpmc": row["name"],
                                 "gl": row["industry"], "mrje": round(by, 2), "mcje": round(sl, 2), "jlrje": round(by - sl, 2)})
    return J({"code": 20000, "msg": "success", "data": data})


# ---------------------------------------------------------------- Eastmoney 实盘组合（大神）
def combo_replay(combo, view):
    """按调仓记录在日线上回放：初始 100 万，调仓在当天收盘价成交。返回 (曲线, 持仓, 调仓流水, 权益)。"""
    offset = view[0]
    cal = [b[0] for b in STORE.days("sh000001", view)]
    closes = {}

    def close(code, d):
        if code not in closes:
            closes[code] = {b[0]: b[4] for b in STORE.days(code, view)}
        ser = closes[code]
        while d not in ser and d > cal[0]:
            d -= dt.timedelta(days=1)
        return ser.get(d, 0.0)
    start = STORE.to_real(dt.date.fromisoformat(combo["start"]), offset)
    trades = {}
    for t in combo.get("trades", []):
        trades.setdefault(STORE.to_real(dt.date.fromisoformat(t["date"]), offset), []).append(t)
    cash, shares, cost, curve, changes = 1e6, {}, {}, [], []
    equity = cash
    for d in cal:
        if d < start:
            continue
        equity = cash + sum(n * close(c, d) for c, n in shares.items())
        for t in trades.get(d, []):
            c, p = t["code"], close(t["code"], d)
            if p <= 0:
                continue
            before = shares.get(c, 0) * p / equity * 100 if equity else 0
            target = int(equity * t["level"] / 100 / p / 100) * 100
            delta = target - shares.get(c, 0)
            if delta > 0:
                cost[c] = (cost.get(c, 0) * shares.get(c, 0) + delta * p) / target
            cash -= delta * p
            if target:
                shares[c] = target
            else:
                shares.pop(c, None)
                cost.pop(c, None)
            lv = "%d成" % (t["level"] // 10) if t["level"] % 10 == 0 else "%.1f%%" % t["level"]
            changes.append({"stkMktCode": c[2:], "stkName": STORE.info(c)["name"], "tzrq": d.strftime("%Y%m%d"),
                            "cwhj_mr": lv if delta > 0 else "-", "cwhj_mc": lv if delta <= 0 else "-",
                            "cjjg_mr": px(c, p) if delta > 0 else "", "cjjg_mc": px(c, p) if delta <= 0 else "",
                            "before": round(before, 2)})
        equity = cash + sum(n * close(c, d) for c, n in shares.items())
        curve.append((d, (equity / 1e6 - 1) * 100))
    last = cal[-1] if cal else None
    pos = []
    for c, n in shares.items():
        p = close(c, last)
        pos.append({"__code": c[2:], "__name": STORE.info(c)["name"], "positionRateDetail": round(n * p / equity * 100, 2),
                    "__zxjg": px(c, p), "cbj": px(c, cost.get(c, p)), "webYkRate": round((p / cost[c] - 1) * 100, 2) if cost.get(c) else 0,
                    "holdNum": n})
    pos.sort(key=lambda x: -x["positionRateDetail"])
    return curve, pos, changes[::-1], equity


def em_combo(req):
    combos = STORE._read("combos.json", json.loads) or []
    typ = req.q("type")
    view = STORE.view()
    ok = lambda data: J({"result": "0", "message": "", "data": data})  # noqa: E731
    if typ == "rt_get_rank":
        rank = int(req.q("rankType") or 10004)
        back, title = {10001: (21, "月收益"), 10003: (250, "年收益")}.get(rank, (0, "总收益"))
        rows = []
        for cb in combos:
            curve = combo_replay(cb, view)[0]
            if not curve:
                continue
            base = curve[-back - 1][1] if back and len(curve) > back else 0.0
            rate = ((1 + curve[-1][1] / 100) / (1 + base / 100) - 1) * 100
            rows.append({"zjzh": cb["zjzh"], "zhuheName": cb["name"], "uidNick": cb["nick"], "rateForApp": round(rate, 2),
                         "rateTitle": title, "concernCnt": cb.get("concern", 0)})
        rows.sort(key=lambda r: -r["rateForApp"])
        i, n = int(req.q("recIdx") or 0), int(req.q("recCnt") or 20)
        return ok(rows[i:i + n])
    cb = next((c for c in combos if c["zjzh"] == req.q("zh")), None)
    if cb is None:
        return J({"result": "-1", "message": "组合不存在", "data": None})
    curve, pos, changes, equity = combo_replay(cb, view)
    if typ == "rt_zhuhe_detail72":
        return ok({"detail": {"zuheName": cb["name"], "uidNick": cb["nick"], "rate": round(curve[-1][1], 2) if curve else 0},
                   "position": pos})
    if typ == "rt_zhuhe_yk_new":
        return ok([{"rq": d.strftime("%Y%m%d"), "rate": round(r, 4)} for d, r in curve])
    if typ == "rt_hold_change72":
        if not req.q("reqUserId"):
            return J({"result": "-2", "message": "请先登录", "data": None})
        i = max(0, int(req.q("recIdx") or 1) - 1)
        n = int(req.q("recCnt") or 20)
        return ok(changes[i * n:(i + 1) * n])
    return J({"result": "-1", "message": "未知接口 " + typ, "data": None})


# ---------------------------------------------------------------- Sohu
def sohu_hishq(req):
    codes = req.q("code").split(",")
    view = STORE.view()
    try:
        start = dt.datetime.strptime(req.q("start"), "%Y%m%d").date()
        end = dt.datetime.strptime(req.q("end"), "%Y%m%d").date()
    except ValueError:
        start, end = dt.date(1990, 1, 1), dt.date(2100, 1, 1)
    out = []
    for raw in codes:
        m = re.match(r"^(zs|cn)_(\d{6})$", raw.strip())
        if not m:
            out.append({"status": 2, "code": raw})
            continue
        c = ("sh" + m.group(2) if m.group(2).startswith("000") else "sz" + m.group(2)) if m.group(1) == "zs" else norm(m.group(2))
        bars = STORE.days(c, view) if STORE.info(c) else []
        rows = []
        for i, b in enumerate(bars):
            if not start <= b[0] <= end:
                continue
            pre = bars[i - 1][4] if i else b[1]
            fl = (STORE.info(c) or {}).get("float_shares") or 0
            rows.append([b[0].isoformat(), px(c, b[1]), px(c, b[4]), px(c, b[4] - pre), f2((b[4] / pre - 1) * 100) + "%",
                         px(c, b[3]), px(c, b[2]), "%d" % (b[5] / 100), f2(b[6] / 10000), f2(b[5] / fl * 100) + "%" if fl else "-"])
        if req.q("order") != "A":
            rows.reverse()
        if not rows:
            out.append({"status": 2, "code": raw})
            continue
        out.append({"status": 0, "hq": rows, "code": raw, "stat": ["累计:", "%s至%s" % (rows[-1][0], rows[0][0])]})
    return J(out)


# ---------------------------------------------------------------- routing
ROUTES = [
    # (host or None, path regex, method or None, handler)
    ("qt.gtimg.cn", r"^/", None, qt_gtimg),
    ("web.ifzq.gtimg.cn", r"/fqkline/get", None, fqkline),
    ("proxy.finance.qq.com", r"/fqkline/get", None, fqkline),
    ("hq.sinajs.cn", r"^/", None, sina_hq),
    ("suggest3.sinajs.cn", r"^/suggest", None, suggest),
    ("money.finance.sina.com.cn", r"getKLineData", None, sina_kline),
    ("vip.stock.finance.sina.com.cn", r"getHQNodeData", None, hq_node),
    ("stock.finance.sina.com.cn", r"^/usstock/api/jsonp", None, us_jsonp),
    ("d.10jqka.com.cn", r"^/v6/line/", None, ths_line),
    ("d.10jqka.com.cn", r"^/v6/time/", None, ths_time),
    ("data.10jqka.com.cn", r"limit_up_pool", None, ths_zt_pool),
    ("push2ex.eastmoney.com", r"getTopicZTPool", None, lambda r: em_pool(r, "zt")),
    ("push2ex.eastmoney.com", r"getTopicZBPool", None, lambda r: em_pool(r, "zb")),
    ("push2ex.eastmoney.com", r"getTopicDTPool", None, lambda r: em_pool(r, "dt")),
    ("push2his.eastmoney.com", r"/trends2/get", None, em_trends),
    ("push2his.eastmoney.com", r"/kline/get", None, em_kline),
    ("push2.eastmoney.com", r"/kline/get", None, em_kline),
    ("datacenter-web.eastmoney.com", r"^/api/data/v1/get", None, datacenter),
    ("q.stock.sohu.com", r"^/hisHq", None, sohu_hishq),
    ("emdcspzhapi.dfcfs.cn", r"^/rtV1", None, em_combo),
    ("www.stockapi.com.cn", r"^/v1/youzi/all", None, stockapi_youzi),
    ("wxpusher.zjiecode.com", r"^/api/send/message", "POST", wxpusher),
    ("m.quant-sync.example", r"^/api/mobile/desktop/pair", "POST", lambda r: mobile(r, "pair")),
    ("m.quant-sync.example", r"^/api/mobile/desktop/heartbeat", "POST", lambda r: mobile(r, "heartbeat")),
    ("m.quant-sync.example", r"^/api/mobile/desktop/snapshot", "POST", lambda r: mobile(r, "snapshot")),
    ("m.quant-sync.example", r"^/api/mobile/desktop/unbind", "POST", lambda r: mobile(r, "unbind")),
    ("m.mobile-quant.example", r"^/", "GET", mobile_page),
    ("qyapi.weixin.qq.com", r"^/cgi-bin/webhook/send", "POST", webhook),
    ("oapi.dingtalk.com", r"^/robot/send", "POST", webhook),
    # any host (the author's ApiBase, the AI presets, the webhook sink)
    (None, r"/chat/completions$", "POST", chat),
    (None, r"^/webhook(/|$)", "POST", webhook),
    (None, r"^/push/log$", None, pushlog),
    (None, r"^/Verifyfile/api\.php$", None, licence),
    (None, r"^/api/notice$", None, notice),
    (None, r"^/api/update/check$", None, update_check),
    (None, r"^/api/update/download$", None, update_download),
    (None, r"^/api/pushcfg$", "POST", pushcfg),
    (None, r"^/api/hist/dates$", None, hist_dates),
    (None, r"^/api/hist/day$", None, hist_day),
]


class Req:
    def __init__(self, handler, method, body):
        self.method = method
        self.headers = handler.headers
        self.host = (handler.headers.get("Host") or "").split(":")[0].lower()
        u = urlsplit(handler.path)
        self.path = u.path
        self.query = parse_qs(u.query, keep_blank_values=True)
        self.body = body

    def q(self, name):
        v = self.query.get(name)
        return v[0] if v else ""

    def json(self):
        try:
            v = json.loads(self.body.decode("utf-8") or "{}")
            return v if isinstance(v, dict) else {}
        except ValueError:
            return {}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "nginx"

    def setup(self):
        super().setup()
        if isinstance(self.request, ssl.SSLSocket):
            self.request.settimeout(30)
            self.request.do_handshake()   # 在处理线程里握手，慢客户端不挡 accept

    def _do(self, method):
        n = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(n) if n else b""
        req = Req(self, method, body)
        status, data, ctype = 404, J({"message": "no route for %s%s" % (req.host, req.path)}).encode(), "application/json; charset=utf-8"
        for host, pat, meth, fn in ROUTES:
            if host is not None and host != req.host:
                continue
            if meth is not None and meth != method:
                continue
            if not re.search(pat, req.path):
                continue
            try:
                res = fn(req)
            except Exception as ex:  # one bad request must not stop the stand-in
                sys.stderr.write("http_server %s%s: %r\n" % (req.host, req.path, ex))
                res = (500, J({"message": "stub error: %s" % ex}).encode(), "application/json; charset=utf-8")
            if isinstance(res, tuple):
                status, data, ctype = res
                if isinstance(data, str):
                    data = data.encode("utf-8")
            else:
                status, data = 200, res.encode("utf-8")
                ctype = "application/json; charset=utf-8" if res[:1] in "{[n" else "application/javascript; charset=utf-8"
            break
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if method != "HEAD":
            self.wfile.write(data)

    def do_GET(self):
        self._do("GET")

    def do_POST(self):
        self._do("POST")

    def do_HEAD(self):
        self._do("HEAD")

    def log_message(self, fmt, *args):
        if os.environ.get("STUB_HTTP_LOG"):
            sys.stderr.write("http_server: " + (fmt % args) + "\n")


def main():
    global STORE, STATE
    here = os.path.dirname(os.path.abspath(__file__))
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=18891)
    ap.add_argument("--https-port", type=int, default=0)
    ap.add_argument("--cert", default="/etc/chanalert-stubs/server.crt")
    ap.add_argument("--key", default="/etc/chanalert-stubs/server.key")
    ap.add_argument("--data", default=os.path.join(here, "data"))
    ap.add_argument("--state", default=os.environ.get("STUB_STATE", "/tmp/chanalert-stubs-state"))
    ap.add_argument("--clock", default=os.environ.get("STUB_CLOCK", "live"))
    ap.add_argument("--host", default="127.0.0.1")
    a = ap.parse_args()
    STORE = stubdata.Store(a.data, a.clock)
    STATE = os.path.abspath(a.state)
    os.makedirs(STATE, exist_ok=True)
    servers = [ThreadingHTTPServer((a.host, a.port), Handler)]
    if a.https_port:
        s = ThreadingHTTPServer((a.host, a.https_port), Handler)
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(a.cert, a.key)
        s.socket = ctx.wrap_socket(s.socket, server_side=True, do_handshake_on_connect=False)
        servers.append(s)
    for s in servers:
        s.daemon_threads = True
    for s in servers[1:]:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    sys.stderr.write("http_server on %s:%d%s, data %s, state %s, clock %s\n" % (
        a.host, a.port, (" and https :%d" % a.https_port) if a.https_port else "", a.data, STATE, a.clock))
    servers[0].serve_forever()


if __name__ == "__main__":
    main()
