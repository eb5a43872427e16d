#!/usr/bin/env python3
"""Generator of the stand-ins' data folder (stubs/data): synthetic, deterministic market data.

Stands in for the market itself: writes a list of stocks with names and industries, daily bars for about
260 trading days per code (A shares, indices, ETFs, US stocks, futures), 1-minute bars for the last days of
the A shares and indices, the 龙虎榜 seat list and the author's server files (notice, update). Some limit-up,
broken-board and limit-down days are planted near the end so the limit-up scans have something to find.
About 1,100 more plain A shares ("breadth") with only the last few daily bars fill the whole-market snapshot
(market temperature, sectors), and tdx/T0002/hq_cache holds a 通达信 industry table (tdxhy.cfg + tdxzs3.cfg, GBK)
for every A share.
Usage: gen_data.py [out_dir] [--end YYYY-MM-DD] [--days N] [--min-days N] [--seed N]
"""
import argparse
import datetime as dt
import json
import math
import os
import random
import shutil
import sys

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import stubdata  # noqa: E402

# code, name, industry, start price, float shares (亿股), total shares (亿股), beta, daily idio vol
STOCKS = [
    ("sh600519", "贵州茅台", "白酒", 1700, 12.56, 12.56, 0.8, 0.012),
    ("sh600036", "招商银行", "银行", 35, 206.3, 252.2, 0.9, 0.011),
    ("sh601318", "中国平安", "保险", 45, 108.3, 182.1, 1.0, 0.013),
    ("sh600030", "中信证券", "证券", 22, 121.2, 148.2, 1.4, 0.016),
    ("sh601012", "隆基绿能", "光伏设备", 18, 75.8, 75.8, 1.3, 0.022),
    ("sh600900", "长江电力", "电力", 28, 227.4, 244.7, 0.5, 0.008),
    ("sh603259", "药明康德", "医疗服务", 55, 24.8, 29.5, 1.2, 0.020),
    ("sh600276", "恒瑞医药", "化学制药", 45, 63.8, 63.8, 0.9, 0.015),
    ("sh601899", "紫金矿业", "工业金属", 16, 206.1, 265.8, 1.2, 0.018),
    ("sh600584", "长电科技", "半导体", 32, 17.9, 17.9, 1.4, 0.024),
    ("sh603986", "兆易创新", "半导体", 95, 6.6, 6.7, 1.5, 0.026),
    ("sh688981", "中芯国际", "半导体", 85, 19.8, 79.5, 1.4, 0.024),
    ("sh688111", "金山办公", "软件开发", 280, 4.6, 4.6, 1.3, 0.025),
    ("sh688256", "寒武纪", "半导体", 600, 2.1, 4.2, 1.6, 0.035),
    ("sz000001", "平安银行", "银行", 11, 194.1, 194.1, 0.9, 0.011),
    ("sz000858", "五粮液", "白酒", 130, 38.8, 38.8, 0.9, 0.014),
    ("sz000333", "美的集团", "家电", 70, 68.6, 70.2, 0.9, 0.013),
    ("sz002594", "比亚迪", "汽车整车", 260, 11.6, 29.1, 1.2, 0.020),
    ("sz002415", "海康威视", "计算机设备", 30, 91.1, 92.3, 1.1, 0.017),
    ("sz000725", "京东方A", "光学光电子", 4.2, 369.0, 376.5, 1.1, 0.015),
    ("sz002230", "科大讯飞", "软件开发", 48, 21.6, 23.1, 1.5, 0.026),
    ("sz000063", "中兴通讯", "通信设备", 33, 40.3, 47.8, 1.3, 0.022),
    ("sz002466", "天齐锂业", "能源金属", 38, 14.8, 16.4, 1.5, 0.026),
    ("sz300750", "宁德时代", "电池", 220, 39.5, 44.0, 1.2, 0.020),
    ("sz300059", "东方财富", "证券", 22, 134.6, 157.9, 1.5, 0.024),
    ("sz300014", "亿纬锂能", "电池", 45, 17.6, 20.5, 1.4, 0.026),
    ("sz300308", "中际旭创", "通信设备", 150, 10.9, 11.1, 1.6, 0.032),
    ("bj430047", "诺思兰德", "生物制品", 12, 1.9, 2.7, 1.3, 0.035),
    ("bj830799", "艾融软件", "软件开发", 25, 1.3, 2.1, 1.4, 0.038),
    ("bj832735", "德源药业", "化学制药", 30, 0.5, 0.8, 1.2, 0.032),
    ("sz000656", "ST金科", "房地产", 1.5, 53.4, 53.4, 1.2, 0.022),
]
# code, name, start, beta, daily amount (yuan), shares per yuan-ish volume ratio
INDICES = [
    ("sh000001", "上证指数", 3300, 1.0, 4.6e11),
    ("sz399001", "深证成指", 10500, 1.2, 6.1e11),
    ("sz399006", "创业板指", 2100, 1.4, 2.9e11),
    ("sh000300", "沪深300", 3900, 1.0, 2.8e11),
]
ETFS = [
    ("sh512800", "银行ETF", "银行", 1.05, 0.9),
    ("sh512480", "半导体ETF", "半导体", 1.12, 1.5),
    ("sz159928", "消费ETF", "食品饮料", 0.86, 0.9),
    ("sh512880", "证券ETF", "证券", 1.02, 1.4),
    ("sh512010", "医药ETF", "医药生物", 0.42, 1.0),
    ("sh515880", "通信ETF", "通信", 1.35, 1.5),
]
US = [
    ("gb_aapl", "苹果", "Apple Inc.", 230, 15.0),
    ("gb_nvda", "英伟达", "NVIDIA Corp.", 135, 24.5),
    ("gb_tsla", "特斯拉", "Tesla Inc.", 340, 3.2),
    ("gb_msft", "微软", "Microsoft Corp.", 430, 7.4),
]
FUTURES = [
    ("nf_RB", "螺纹钢", "SHFE", 3500, 10),
    ("nf_CU", "沪铜", "SHFE", 75000, 5),
    ("nf_M", "豆粕", "DCE", 3000, 10),
]
SEATS = [
    ("国泰君安证券股份有限公司上海江苏路证券营业部", "江苏路"),
    ("华鑫证券有限责任公司上海宛平南路证券营业部", "宛平南路"),
    ("东方财富证券股份有限公司拉萨团结路第二证券营业部", "拉萨帮"),
    ("东方财富证券股份有限公司拉萨东环路第一证券营业部", "拉萨帮"),
    ("中信证券股份有限公司上海分公司", "章盟主"),
    ("华泰证券股份有限公司深圳益田路荣超商务中心证券营业部", "深圳荣超"),
    ("招商证券股份有限公司深圳蛇口工业七路证券营业部", "深圳蛇口"),
    ("国信证券股份有限公司深圳泰然九路证券营业部", "泰然九路"),
    ("中国银河证券股份有限公司绍兴证券营业部", "绍兴帮"),
    ("光大证券股份有限公司佛山绿景路证券营业部", "佛山帮"),
    ("方正证券股份有限公司杭州体育场路证券营业部", "杭州帮"),
    ("甬兴证券有限公司宁波桑田路证券营业部", "宁波桑田路"),
    ("机构专用", "机构"),
    ("深股通专用", ""),
    ("沪股通专用", ""),
    ("中国国际金融股份有限公司北京建国门外大街证券营业部", ""),
    ("申万宏源证券有限公司北京劲松九区证券营业部", ""),
    ("平安证券股份有限公司广州分公司", ""),
    ("长江证券股份有限公司武汉友谊路证券营业部", ""),
    ("海通证券股份有限公司南京广州路证券营业部", ""),
]

# 全市场广度股（"breadth"）：约 1100 只普通 A 股，只有最近 BREADTH_DAYS 根日线（昨收 + 前 5 日量比够用），
# 给全市场快照、市场温度和板块强弱凑够家数；不摆涨跌停（涨跌幅限在主板 ±6%、创业板 ±12%）。
# 代码段与只数、行业（名称后缀）；代码避开上面的票和 BREADTH_RESERVED（测试里当"查无此股"用的代码，以及这个种子
# 会抽到的、内置行业表 src/Data/Industry.json 里的真实大盘股）
BREADTH_DAYS = 6
BREADTH_BOARDS = [("sh", 600000, 605999, 550), ("sz", 0, 3999, 350), ("sz", 300000, 301999, 200)]
BREADTH_INDUSTRIES = [
    ("银行", ["银行", "农商行"]), ("证券", ["证券"]), ("保险", ["保险", "人寿"]), ("白酒", ["酒业"]),
    ("食品加工", ["食品", "粮油"]), ("家电", ["电器", "家电"]), ("汽车整车", ["汽车"]), ("汽车零部件", ["汽配", "精工"]),
    ("半导体", ["微电子", "半导体"]), ("元件", ["电子", "电路"]), ("消费电子", ["精密", "智能"]),
    ("光学光电子", ["光电", "显示"]), ("软件开发", ["软件", "信息"]), ("计算机设备", ["数码", "计算机"]),
    ("通信设备", ["通信", "网络"]), ("电池", ["锂电", "电源"]), ("光伏设备", ["光能", "光伏"]),
    ("电网设备", ["电气", "电工"]), ("电力", ["电力", "能源"]), ("工业金属", ["铜业", "铝业"]),
    ("能源金属", ["锂业", "钴业"]), ("化学制品", ["化学", "化工"]), ("化学制药", ["药业", "制药"]),
    ("中药", ["中药", "本草"]), ("医疗器械", ["医疗", "器械"]), ("医疗服务", ["医学", "健康"]),
    ("生物制品", ["生物"]), ("房地产", ["地产", "置业"]), ("专用设备", ["重工", "机械"]), ("通用设备", ["机电", "装备"]),
]
BREADTH_PREFIXES = ("华信 永安 金达 恒通 宏远 天成 瑞丰 嘉禾 鼎盛 中科 海正 东华 南方 北辰 西部 信达 新宇 博远 泰和 长盛 "
                    "华泰 汇通 兴业 明德 正元 中环 九鼎 万里 百川 联合 佳运 凯利 德润 诚达 宇通 广信 安泰 昌盛 同方 协和 "
                    "富春 锦江 龙盛 荣泰 鑫源 振华 晨光 星河 华光 远景").split()
BREADTH_RESERVED = {"sh600000", "sh609999", "sz000002", "sz300999", "sh600489", "sz002241"}

# 末段安排（相对最后一天的位置 → 形态）：保证涨停池、连板、炸板、弱转强、跌停都有票
PLAN = {
    "sz002230": {-3: "zt", -2: "zt", -1: "zt"},          # 最后一天 3 连板
    "sz000063": {-2: "zt", -1: "zt"},                    # 最后一天 2 连板（1进2 成功）
    "sh600584": {-1: "zt"},                              # 最后一天首板
    "sz300308": {-1: "zt"},                              # 创业板 20cm 首板
    "sh603986": {-2: "zb", -1: "gapup"},                 # 前一天炸板，最后一天高开（弱转强）
    "sz002466": {-1: "zb"},                              # 最后一天炸板
    "sz000725": {-2: "zt", -1: "gapup"},                 # 前一天首板，最后一天高开（1进2 候选）
    "sh601012": {-1: "dt"},                              # 最后一天跌停
    "bj830799": {-4: "zt"},                              # 北交所 30cm
    "sh600030": {-3: "zt", -2: "zt", -1: "gapup"},       # 2 板后次日高开（2进3 候选）
    # N字龙头二波（尾盘低吸）：2 连板后缩量回调 4 天、横住 4 天
    "sh600276": {-10: "zt", -9: "zt", -8: "pb", -7: "pb", -6: "pb", -5: "pb", -4: "flat", -3: "flat", -2: "flat", -1: "flat"},
}
# 回调 / 横盘日的固定收益
SHAPE_RET = {"pb": -0.025, "flat": 0.004}


def weekdays(end, n):
    out = []
    d = end
    while len(out) < n:
        if d.weekday() < 5:
            out.append(d)
        d -= dt.timedelta(days=1)
    return out[::-1]


def fmt(x, tick):
    if tick >= 1:
        return "%d" % round(x)
    return ("%.3f" if tick < 0.01 else "%.2f") % x


def write_days(path, rows, tick):
    with open(path, "w", encoding="utf-8", newline="\n") as f:
        f.write("date,open,high,low,close,volume,amount\n")
        for d, o, h, l, c, v, a in rows:
            f.write("%s,%s,%s,%s,%s,%d,%d\n" % (d.isoformat(), fmt(o, tick), fmt(h, tick), fmt(l, tick), fmt(c, tick), v, a))


def market_factor(rng, n):
    out = []
    drift = 0.0
    for i in range(n):
        if i % 35 == 0:
            drift = rng.choice([-0.004, -0.002, 0.0, 0.002, 0.003, 0.004])
        out.append(drift + rng.gauss(0, 0.009))
    mean = sum(out) / n
    return [x - mean for x in out]  # 首尾水平相当，不让指数一路走偏


def gen_ohlc(rng, pre, r, tick, up=None, dn=None, shape=None):
    """一根日线：按收益 r 定收盘，随机开高低；up/dn 为涨跌停价（没有则 None）。"""
    if shape == "zt":
        c = up
        o = stubdata.round_px(min(up, pre * (1 + rng.uniform(0.0, 0.04))), tick)
        h = up
        l = stubdata.round_px(min(o, pre * (1 + rng.uniform(-0.015, 0.01))), tick)
        return o, h, max(l, dn or 0), c
    if shape == "zb":
        h = up
        c = stubdata.round_px(pre * (1 + rng.uniform(0.03, (up / pre - 1) * 0.7)), tick)
        o = stubdata.round_px(pre * (1 + rng.uniform(0.0, 0.03)), tick)
        l = stubdata.round_px(min(o, c) * (1 - rng.uniform(0.002, 0.015)), tick)
        return o, h, l, c
    if shape == "dt":
        c = dn
        o = stubdata.round_px(pre * (1 - rng.uniform(0.0, 0.04)), tick)
        h = stubdata.round_px(max(o, pre * (1 + rng.uniform(-0.01, 0.01))), tick)
        return o, min(h, up) if up else h, dn, c
    if shape == "gapup":
        o = stubdata.round_px(pre * (1 + rng.uniform(0.02, 0.045)), tick)
        c = stubdata.round_px(o * (1 + rng.uniform(-0.01, 0.03)), tick)
    else:
        c = stubdata.round_px(pre * (1 + r), tick)
        o = stubdata.round_px(pre * (1 + r * rng.uniform(-0.2, 0.5) + rng.gauss(0, 0.004)), tick)
    if up:
        c = min(c, stubdata.round_px(up - tick, tick) if shape != "zt" else up)
        o = min(o, up)
    if dn:
        c = max(c, stubdata.round_px(dn + tick, tick))
        o = max(o, dn)
    h = stubdata.round_px(max(o, c) * (1 + abs(rng.gauss(0, 0.006))), tick)
    l = stubdata.round_px(min(o, c) * (1 - abs(rng.gauss(0, 0.006))), tick)
    if up:
        h = min(h, stubdata.round_px(up - tick, tick)) if h >= up else h
        h = max(h, o, c)
    if dn:
        l = max(l, stubdata.round_px(dn + tick, tick)) if l <= dn else l
        l = min(l, o, c)
    return o, h, l, c


def gen_stock(rng, code, name, p0, float_sh, beta, sig, mkt, dates, plan):
    n = len(dates)
    ratio = stubdata.limit_ratio(code, name)
    rows = []
    pre = p0
    drift = 0.0
    prev_zt = False
    for i, d in enumerate(dates):
        if i % 25 == 0:
            drift = rng.gauss(0, 0.003)
        up = stubdata.limit_price(pre, ratio)
        dn = stubdata.limit_price(pre, ratio, False)
        shape = plan.get(i - n)
        # 向起始价回归的一项，免得一年下来涨跌几倍
        r = beta * mkt[i] + drift + rng.gauss(0, sig) - 0.02 * math.log(pre / p0)
        r = SHAPE_RET.get(shape, r)
        if shape is None and i < n - 6:
            # 历史上零星的涨停、连板
            p = 0.22 if prev_zt else 0.007
            if rng.random() < p:
                shape = "zt"
        if i == 0:
            o, h, l, c = gen_ohlc(rng, pre, r, 0.01, None, None)
        else:
            o, h, l, c = gen_ohlc(rng, pre, r, 0.01, up, dn, shape)
        turn = rng.uniform(0.004, 0.02) * (1 + 25 * abs(c / pre - 1)) * (3.0 if shape in ("zt", "zb") else 1.0)
        vol = int(float_sh * 1e8 * turn / 100) * 100
        amt = int(vol * (o + h + l + c) / 4 * rng.uniform(0.997, 1.003))
        rows.append((d, o, h, l, c, vol, amt))
        prev_zt = shape == "zt"
        pre = c
    return rows


def gen_plain(rng, p0, beta, sig, mkt, dates, tick, amount):
    rows = []
    pre = p0
    for i, d in enumerate(dates):
        r = beta * mkt[i] + rng.gauss(0, sig)
        o, h, l, c = gen_ohlc(rng, pre, r, tick)
        amt = amount * rng.uniform(0.75, 1.3) * (1 + 8 * abs(r))
        vol = int(amt / ((o + h + l + c) / 4) / 100) * 100
        rows.append((d, o, h, l, c, vol, int(amt)))
        pre = c
    return rows


def gen_breadth(rng, mkt, dates, taken, reserved):
    """广度股：[(code, name, industry, float, total, rows)]；行业各带一条板块因子，使板块间强弱有别。"""
    dates, mkt = dates[-BREADTH_DAYS:], mkt[-BREADTH_DAYS:]
    sector = {ind: [rng.gauss(0, 0.008) for _ in dates] for ind, _ in BREADTH_INDUSTRIES}
    names = set()
    out = []
    for pre, lo, hi, n in BREADTH_BOARDS:
        picked = set()
        while len(picked) < n:
            code = "%s%06d" % (pre, rng.randint(lo, hi))
            if code not in taken and code not in reserved:
                picked.add(code)
        for code in sorted(picked):
            ind, sufs = rng.choice([x for x in BREADTH_INDUSTRIES if code[2:4] != "30" or x[0] not in ("银行", "证券", "保险")])
            name = rng.choice(BREADTH_PREFIXES) + rng.choice(sufs)
            while name in names:
                name = rng.choice(BREADTH_PREFIXES) + rng.choice(sufs)
            names.add(name)
            p0 = round(math.exp(rng.uniform(math.log(3), math.log(60))), 2)
            fl = rng.uniform(1.5, 25.0)
            tot = fl * rng.uniform(1.0, 1.5)
            beta, sig = rng.uniform(0.7, 1.4), rng.uniform(0.008, 0.02)
            cap = 0.12 if code[2:4] == "30" else 0.06
            rows, pre_c = [], p0
            for i, d in enumerate(dates):
                r = max(-cap, min(cap, beta * mkt[i] + sector[ind][i] + rng.gauss(0, sig)))
                o, h, l, c = gen_ohlc(rng, pre_c, r, 0.01)
                turn = rng.uniform(0.005, 0.03) * (1 + 25 * abs(r))
                vol = int(fl * 1e8 * turn / 100) * 100
                rows.append((d, o, h, l, c, vol, int(vol * (o + h + l + c) / 4)))
                pre_c = c
            out.append((code, name, ind, int(fl * 1e8), int(tot * 1e8), rows))
    return out


def write_tdx_industries(out, meta):
    """通达信行业表（T0002/hq_cache 的 tdxhy.cfg + tdxzs3.cfg，GBK）：覆盖 stocks.csv 里每只 A 股。"""
    folder = os.path.join(out, "tdx", "T0002", "hq_cache")
    os.makedirs(folder, exist_ok=True)
    inds = []
    for m in meta:
        if m[3] == "stock" and m[2] not in inds:
            inds.append(m[2])
    tcode = {ind: "T%04d" % (101 + k) for k, ind in enumerate(inds)}
    with open(os.path.join(folder, "tdxzs3.cfg"), "w", encoding="gbk", newline="\r\n") as f:
        for k, ind in enumerate(inds):
            f.write("%s|%d|2|1|0|%s\n" % (ind, 880301 + k, tcode[ind]))
    with open(os.path.join(folder, "tdxhy.cfg"), "w", encoding="gbk", newline="\r\n") as f:
        for m in meta:
            if m[3] == "stock":
                f.write("%d|%s|%s|||\n" % ({"sz": 0, "sh": 1, "bj": 2}[m[0][:2]], m[0][2:], tcode[m[2]]))


def minute_lines(code, rows, ndays, grid, tick, name):
    out = ["time,open,high,low,close,volume,amount"]
    for bar in rows[-ndays:]:
        for m, o, h, l, c, v, a in stubdata.synth_minutes(code, bar, grid, tick, name):
            out.append("%s %s,%s,%s,%s,%s,%d,%d" % (bar[0].isoformat(), stubdata.hm(m), fmt(o, tick), fmt(h, tick),
                                                    fmt(l, tick), fmt(c, tick), v, round(a)))
    return "\n".join(out) + "\n"


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("out", nargs="?", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "data"))
    ap.add_argument("--end", default="2026-12-11")
    ap.add_argument("--days", type=int, default=260)
    ap.add_argument("--min-days", type=int, default=1)
    ap.add_argument("--seed", type=int, default=20261211)
    a = ap.parse_args()
    end = dt.date.fromisoformat(a.end)
    dates = weekdays(end, a.days)
    rng = random.Random(a.seed)
    out = a.out
    for sub in ("day", "min1"):
        shutil.rmtree(os.path.join(out, sub), ignore_errors=True)
        os.makedirs(os.path.join(out, sub))
    os.makedirs(os.path.join(out, "own"), exist_ok=True)
    mkt = market_factor(rng, len(dates))

    meta = []
    for code, name, p0, beta, amount in INDICES:
        rows = gen_plain(random.Random(rng.random()), p0, beta, 0.002, mkt, dates, 0.01, amount)
        write_days(os.path.join(out, "day", code + ".csv"), rows, 0.01)
        with open(os.path.join(out, "min1", code + ".csv"), "w", encoding="utf-8", newline="\n") as f:
            f.write(minute_lines(code, rows, a.min_days, stubdata.CN_MINUTES, 0.01, name))
        meta.append((code, name, "指数", "index", 0, 0))
    for code, name, ind, p0, fl, tot, beta, sig in STOCKS:
        rows = gen_stock(random.Random(rng.random()), code, name, p0, fl, beta, sig, mkt, dates, PLAN.get(code, {}))
        write_days(os.path.join(out, "day", code + ".csv"), rows, 0.01)
        with open(os.path.join(out, "min1", code + ".csv"), "w", encoding="utf-8", newline="\n") as f:
            f.write(minute_lines(code, rows, a.min_days, stubdata.CN_MINUTES, 0.01, name))
        meta.append((code, name, ind, "stock", int(fl * 1e8), int(tot * 1e8)))
    for code, name, ind, p0, beta in ETFS:
        rows = gen_plain(random.Random(rng.random()), p0, beta, 0.004, mkt, dates, 0.001, 1.2e9)
        write_days(os.path.join(out, "day", code + ".csv"), rows, 0.001)
        meta.append((code, name, ind, "etf", 0, 0))
    umkt = market_factor(random.Random(rng.random()), len(dates))
    for code, name, en, p0, shares in US:
        rows = gen_plain(random.Random(rng.random()), p0, 1.2, 0.014, umkt, dates, 0.01, p0 * 6e7)
        write_days(os.path.join(out, "day", code + ".csv"), rows, 0.01)
        meta.append((code, name, en, "us", int(shares * 1e9), int(shares * 1e9)))
    for code, name, exch, p0, mult in FUTURES:
        fr = random.Random(rng.random())
        rows = gen_plain(fr, p0, 0.6, 0.011, mkt, dates, 1.0, p0 * mult * 4e5)
        write_days(os.path.join(out, "day", code + ".csv"), rows, 1.0)
        meta.append((code, name, exch, "fut", mult, 0))

    with open(os.path.join(out, "seats.csv"), "w", encoding="utf-8", newline="\n") as f:
        f.write("name,youzi\n")
        for s in SEATS:
            f.write("%s,%s\n" % s)
    with open(os.path.join(out, "own", "notice.json"), "w", encoding="utf-8") as f:
        json.dump({"id": "stub-" + end.strftime("%Y%m%d"), "title": "本地替身服务器公告",
                   "body": "这是本地替身服务器的公告（来自数据目录 own/notice.json）。\n行情数据是合成的，只供测试。",
                   "updated": end.isoformat() + " 09:00", "force": 0}, f, ensure_ascii=False, indent=1)
    with open(os.path.join(out, "own", "update.json"), "w", encoding="utf-8") as f:
        json.dump({"version": "2.5.100", "log": "当前已是最新版（本地替身服务器）", "force": 0,
                   "updated": end.isoformat(), "file": ""}, f, ensure_ascii=False, indent=1)
    # 东财实盘组合（大神）：几笔调仓，收益由日线回放算出
    crng = random.Random(rng.random())
    stock_codes = [m[0] for m in STOCKS]
    combos = []
    for k, (nm, nick) in enumerate([("龙头战法实盘", "游资小王"), ("稳健价值组合", "价投老李"), ("半导体轮动", "芯片猎手"),
                                    ("短线情绪流", "打板阿杰"), ("低吸反包", "尾盘侠")]):
        trades = []
        held = {}
        for _ in range(8 + k * 2):
            i = crng.randint(20, len(dates) - 2)
            code = crng.choice(stock_codes[:-1])
            level = 0 if (code in held and crng.random() < 0.4) else crng.choice([10, 20, 30])
            trades.append((i, code, level))
            held[code] = level
        trades.sort()
        combos.append({"zjzh": "8%07d" % crng.randint(0, 9999999), "name": nm, "nick": nick, "concern": crng.randint(200, 90000),
                       "start": dates[10].isoformat(),
                       "trades": [{"date": dates[i].isoformat(), "code": c, "level": lv} for i, c, lv in trades]})
    with open(os.path.join(out, "combos.json"), "w", encoding="utf-8") as f:
        json.dump(combos, f, ensure_ascii=False, indent=1)
    # 广度股：日线只留最近几天，追加在 stocks.csv 末尾；再写通达信行业表
    shutil.rmtree(os.path.join(out, "tdx"), ignore_errors=True)
    taken = {m[0] for m in meta}
    for code, name, ind, fl, tot, rows in gen_breadth(random.Random(rng.random()), mkt, dates, taken, BREADTH_RESERVED):
        write_days(os.path.join(out, "day", code + ".csv"), rows, 0.01)
        meta.append((code, name, ind, "stock", fl, tot))
    with open(os.path.join(out, "stocks.csv"), "w", encoding="utf-8", newline="\n") as f:
        f.write("code,name,industry,kind,float_shares,total_shares\n")
        for m in meta:
            f.write("%s,%s,%s,%s,%d,%d\n" % m)
    write_tdx_industries(out, meta)
    with open(os.path.join(out, "README.txt"), "w", encoding="utf-8") as f:
        f.write(README % {"end": end.isoformat(), "days": a.days, "min_days": a.min_days, "seed": a.seed,
                          "breadth": BREADTH_DAYS})
    print("wrote", out, "days", dates[0], "..", dates[-1])


README = """Stand-ins' data folder (generated by ../gen_data.py --end %(end)s --days %(days)s --min-days %(min_days)s --seed %(seed)s;
synthetic prices, for tests only). Every market answer of tdx_server.py and http_server.py is computed from here.

stocks.csv       code,name,industry,kind,float_shares,total_shares
                 kind: stock (A share) / index / etf / us (gb_ code) / fut (nf_<product>; float_shares = contract size)
day/<code>.csv   date,open,high,low,close,volume,amount   one row per trading day (volume in shares, amount in yuan)
min1/<code>.csv  time,open,high,low,close,volume,amount   1-minute bars "YYYY-MM-DD HH:MM" (bar end time, 09:31..11:30,
                 13:01..15:00); days without rows here are interpolated from the daily bar
seats.csv        name,youzi   龙虎榜 营业部 and the 游资 nickname (empty = none)
combos.json      东财实盘组合 ("大神"): id, name, author and trades (date, code, position %% after the trade; 0 = sold out);
                 holdings, returns and curves are replayed from the daily bars
own/notice.json  answer of /api/notice (delete the file for "no notice")
own/update.json  answer of /api/update/check: version, log, force, updated, file (a file in own/ served as the download)
hist/<date>.json optional stored answers of /api/hist/day (otherwise computed from the bars)
tdx/T0002/hq_cache/tdxhy.cfg, tdxzs3.cfg   通达信 industry table (GBK) of every A share in stocks.csv: point the
                 program's 通达信 folder (AppConfig TdxDir, set by start.sh) at data/tdx

The A shares listed after the futures in stocks.csv are the "breadth" set: plain stocks with only the last %(breadth)d daily bars (previous
close and the 5-day volume ratio), no limit moves; they fill the whole-market snapshot (market temperature, sectors).

Edit any file while the stand-ins run: they re-read changed files on the next request.
Futures contracts (nf_RB2701 ...) are all served from the product's series; the main contract is the one
two months ahead. Indices, ETFs, US stocks and futures have no price limits.
"""

if __name__ == "__main__":
    main()
