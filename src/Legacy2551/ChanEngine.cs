using System;
using System.Collections.Generic;

namespace ChanAlert.Legacy2551 {
    public class ChanEngine {
        public ChanConfig Cfg = new ChanConfig();
        public ChanEngine() { }

        double _maxAwayPct;
        /// 按周期给出三买/三卖离中枢的距离上限：分钟级 8%，日线 20%，周线 30%，其余不限。
        static double AwayCapOf(string periodName) {
            if (string.IsNullOrEmpty(periodName)) return 0;
            if (periodName.EndsWith("分")) return 0.08;
            if (periodName == "日线") return 0.20;
            if (periodName == "周线") return 0.30;
            return 0;
        }

        public ChanResult Compute(List<Bar> bars, string code, string periodName) {
            var r = new ChanResult();
            r.Code = code; r.PeriodName = periodName;
            _maxAwayPct = AwayCapOf(periodName);
            if (bars == null || bars.Count < 15) return r;
            r.Bars = bars;
            BuildMerged(bars, r);
            BuildMacd(bars, r);
            FindFenXing(r);
            BuildBi(r);
            BuildZhongShu(r);
            FillMacdStrength(r);
            FindSignals(r);
            // 第二层：折线段、段级中枢、段级信号
            BuildDuan(r);
            BuildDuanZhongShu(r);
            FillDuanStrength(r);
            FindDuanSignals(r);
            return r;
        }

        // ---- 原始 K 线 → 包含处理后的 K 线（含方向，供分型终判/背驰用）----
        void BuildMerged(List<Bar> bars, ChanResult r) {
            var m = r.MBars;
            // 初始化第一根
            var first = new MBar { High = bars[0].High, Low = bars[0].Low,
                Time = bars[0].Time, SrcStart = 0, SrcEnd = 0, Dir = 0 };
            m.Add(first);
            for (int i = 1; i < bars.Count; i++) {
                var cur = bars[i];
                var last = m[m.Count - 1];
                bool inc = (last.High >= cur.High && last.Low <= cur.Low)
                    || (last.High <= cur.High && last.Low >= cur.Low);
                if (inc) {
                    // 方向由更早的非包含 K 线决定
                    int dir = last.Dir;
                    if (dir == 0) { // 首根与第二根即包含
                        if (m.Count >= 2) {
                            var prev = m[m.Count - 2];
                            dir = last.High > prev.High ? 1 : -1;
                        } else {
                            dir = cur.High > last.High ? 1 : -1;
                        }
                        last.Dir = dir;
                    }
                    if (dir > 0) { last.High = Math.Max(last.High, cur.High); last.Low = Math.Max(last.Low, cur.Low); }
                    else         { last.High = Math.Min(last.High, cur.High); last.Low = Math.Min(last.Low, cur.Low); }
                    last.SrcEnd = i; last.Time = cur.Time;
                } else {
                    var nb = new MBar { High = cur.High, Low = cur.Low, Time = cur.Time,
                        SrcStart = i, SrcEnd = i,
                        Dir = (cur.High > last.High) ? 1 : -1 };
                    m.Add(nb);
                }
            }
        }

        void BuildMacd(List<Bar> bars, ChanResult r) {
            var closes = new double[bars.Count];
            for (int i = 0; i < bars.Count; i++) closes[i] = bars[i].Close;
            double[] dif, dea, mac;
            ChanAlert.Core.Indicators.Macd(closes, Cfg.MacdFast, Cfg.MacdSlow, Cfg.MacdSignal, out dif, out dea, out mac);
            r.Dif = dif; r.Dea = dea; r.Macd = mac;
        }

        void FindFenXing(ChanResult r) {
            var m = r.MBars;
            for (int i = 1; i < m.Count - 1; i++) {
                var a = m[i - 1]; var b = m[i]; var c = m[i + 1];
                // 包含处理后：顶分型=中间高点严格高于两侧的高低点；底分型反之（教材与通达信 FENXINGBZ 口径）
                bool isTop = b.High > a.High && b.High > c.High &&
                             b.Low > a.Low && b.Low > c.Low;
                bool isBottom = b.Low < a.Low && b.Low < c.Low &&
                                b.High < a.High && b.High < c.High;
                if (isTop) {
                    var fx = new FenXing { Type = FxType.Top, MIndex = i, Price = b.High,
                        Time = b.Time, SrcIndex = b.SrcEnd };
                    r.Fxs.Add(fx);
                } else if (isBottom) {
                    var fx = new FenXing { Type = FxType.Bottom, MIndex = i, Price = b.Low,
                        Time = b.Time, SrcIndex = b.SrcEnd };
                    r.Fxs.Add(fx);
                }
            }
        }

        /// <summary>从分型序列构建笔：顶底交替，差距≥Cfg.MinFxGap 个合并K线。</summary>
        void BuildBi(ChanResult r) {
            var fxs = r.Fxs;
            if (fxs.Count < 2) return;
            // 先筛出一组"逻辑分型"序列（同类连续只留极值）
            var keep = new List<int>();
            keep.Add(0);
            for (int i = 1; i < fxs.Count; i++) {
                var last = fxs[keep[keep.Count - 1]];
                var cur = fxs[i];
                if (cur.Type == last.Type) {
                    // 同类：保留更极端的那个
                    if (cur.Type == FxType.Top ? cur.Price > last.Price : cur.Price < last.Price)
                        keep[keep.Count - 1] = i;
                    continue;
                }
                // 异类：检查间距
                if (cur.MIndex - last.MIndex < Cfg.MinFxGap) continue;
                if (cur.Type == FxType.Top ? cur.Price > last.Price : cur.Price < last.Price)
                    keep.Add(i);
            }
            if (keep.Count < 2) return;
            for (int k = 0; k + 1 < keep.Count; k++) {
                var a = fxs[keep[k]]; var b = fxs[keep[k + 1]];
                var bi = new Bi { Index = r.Bis.Count, StartFx = keep[k], EndFx = keep[k + 1],
                    StartM = a.MIndex, EndM = b.MIndex,
                    SrcStart = r.MBars[a.MIndex].SrcStart, SrcEnd = r.MBars[b.MIndex].SrcEnd,
                    StartTime = a.Time, EndTime = b.Time,
                    StartPrice = a.Price, EndPrice = b.Price,
                    Dir = b.Price > a.Price ? 1 : -1,   // 向上笔=底分型→顶分型
                    Finished = true };
                r.Bis.Add(bi);
            }
            // 最后一笔尚未被反向确认，记为未完成并记录实时极值
            if (r.Bis.Count > 0) {
                var sc = r.Bis[r.Bis.Count - 1];
                sc.Finished = false; // 其终点是最后一个（尚未被反向确认的）分型
                FillLiveExtreme(sc, r.Bars);
            }
        }

        void BuildZhongShu(ChanResult r) {
            BuildZhongShuCore(r.Bis, r.Zss);
        }
        void BuildDuanZhongShu(ChanResult r) {
            if (r.Duans.Count < 3) return;
            BuildZhongShuCore(r.Duans, r.DuanZss);
        }
        void BuildZhongShuCore(List<Bi> bis, List<ZhongShu> outZs) {
            // 中枢 = 连续≥3笔的重叠区域
            // ZG = min(各笔高点), ZD = max(各笔低点)
            int i = 0;
            while (i + 2 < bis.Count) {
                var a = bis[i]; var b = bis[i + 1]; var c = bis[i + 2];
                double zg = Math.Min(Math.Min(a.High, b.High), c.High);
                double zd = Math.Max(Math.Max(a.Low, b.Low), c.Low);
                if (zg > zd) {
                    // 有重叠，构建中枢
                    var zs = new ZhongShu { Index = outZs.Count, StartBi = i, EndBi = i + 2,
                        ZG = zg, ZD = zd,
                        GG = Math.Max(Math.Max(a.High, b.High), c.High),
                        DD = Math.Min(Math.Min(a.Low, b.Low), c.Low),
                        StartTime = a.StartTime, EndTime = c.EndTime, Finished = true };
                    // 向后扩展
                    for (int k = i + 3; k < bis.Count; k++) {
                        var d = bis[k];
                        bool overlap = d.Low <= zs.ZG && d.High >= zs.ZD;
                        bool leave = (d.Dir > 0 && d.EndPrice > zs.ZG) || (d.Dir < 0 && d.EndPrice < zs.ZD);
                        if (leave) {
                            if (k + 1 >= bis.Count) break;
                            var e = bis[k + 1];
                            bool reenter = e.Low <= zs.ZG && e.High >= zs.ZD;
                            if (!reenter) break;          // 真三买/三卖分离，收口
                        }
                        if (!overlap) break;
                        zs.EndBi = k;
                        zs.GG = Math.Max(zs.GG, d.High);
                        zs.DD = Math.Min(zs.DD, d.Low);
                        zs.EndTime = d.EndTime;
                    }
                    outZs.Add(zs);
                    i = zs.EndBi + 1;
                } else {
                    i++;
                }
            }
            // 最后一个中枢可能未完成
            if (outZs.Count > 0) {
                var last = outZs[outZs.Count - 1];
                if (last.EndBi >= bis.Count - 1) {
                    // 中枢边界 = 最后一笔，检查后续完成情况
                    last.Finished = false;
                }
            }
        }

        void FillMacdStrength(ChanResult r) { FillStrength(r.Bis, r); }
        void FillDuanStrength(ChanResult r) { FillStrength(r.Duans, r); }
        void FillStrength(List<Bi> list, ChanResult r) {
            foreach (var b in list) {
                // 按笔方向累加同向 MACD 柱面积，并求平均力度
                int from = Math.Max(0, Math.Min(b.SrcStart, r.Macd.Length - 1));
                int to = Math.Max(0, Math.Min(b.SrcEnd, r.Macd.Length - 1));
                if (to < from) { int t = from; from = to; to = t; }
                double area = 0;
                for (int i = from; i <= to; i++) {
                    double m = r.Macd[i];
                    if (b.Dir > 0 && m > 0) area += m;
                    if (b.Dir < 0 && m < 0) area += -m;
                }
                b.MacdArea = area;
                int len = to - from + 1;
                b.MacdPower = len > 0 ? area / len : 0;
            }
        }

        void FindSignals(ChanResult r) {
            FindSignalsCore(r.Bis, r.Zss, r, r.Signals, isDuan: false);
        }
        void FindDuanSignals(ChanResult r) {
            if (r.Duans.Count < 3) return;
            FindSignalsCore(r.Duans, r.DuanZss, r, r.DuanSignals, isDuan: true);
        }
        void FindSignalsCore(List<Bi> bis, List<ZhongShu> zss, ChanResult r, List<Signal> sig, bool isDuan) {
            if (bis.Count < 3) return;
            var lastBuy1IdxByDir = new Dictionary<int, bool>();  // 记录一买/一卖位置
            var lastSell1IdxByDir = new Dictionary<int, bool>();
            int lastBuy1 = -999, lastSell1 = -999;
            // ---- 一买/一卖：反向脚①的背驰 ----
            for (int i = 2; i < bis.Count; i++) {
                var a = bis[i - 2]; var c = bis[i];
                if (a.Dir != c.Dir) continue;
                // 背驰判据：MACD 面积对比；面积不可用时退回斜率对比
                double pa = a.MacdArea;
                double pc = c.MacdArea;
                bool usePower = pa > 1e-9 && pc > 1e-9;
                bool divergence = usePower
                    ? (pc < pa * Cfg.DivRatio)
                    : (Slope(c) < Slope(a) * Cfg.DivRatio);
                if (!divergence) continue;
                if (usePower && (!ChanResult.PowerComparable(c, a) || !ChanResult.PowerRatioForDivergence(pc / pa))) continue;
                if (a.Dir < 0) {
                    // 向下笔背驰：当前下跌更弱，且 c.EndPrice 须低于 a.EndPrice（创新低）
                    if (c.EndPrice >= a.EndPrice) continue;
                    AddSignal(sig, r, isDuan, SignalKind.BottomDiv, c.EndTime, c.EndPrice,
                        usePower
                            ? "底背驰 力度" + pa.ToString("F1") + "→" + pc.ToString("F1") + "(" + (pc/pa).ToString("P1") + ")"
                            : "底背驰 斜率" + Slope(a).ToString("F2") + "→" + Slope(c).ToString("F2"), -1, usePower ? pc / pa : -1);
                    int zsCount = CountZsBefore(zss, i);
                    bool trend = zsCount >= 2;
                    if (zsCount >= 1 && (!Cfg.Buy1RequireTrend || trend)) {
                        // 一买确认：背驰笔本身应是该次级别"比前段更低的低点"（教材陷阱过滤）
                        bool ok1 = true;
                        if (lastBuy1 > lastSell1 && lastBuy1 >= 0) {
                            double ha, loPrev, hb, loCand; ExtremesOf(bis, r, c, out ha, out loCand); ExtremesOf(bis, r, bis[lastBuy1], out hb, out loPrev);
                            ok1 = loCand <= loPrev;
                        }
                        if (ok1 && i - lastBuy1 >= Cfg.Buy1MinGapBi) {
                            AddSignal(sig, r, isDuan, SignalKind.Buy1, c.EndTime, c.EndPrice,
                                trend ? "趋势背驰一买" : "盘整背驰一买");
                            lastBuy1IdxByDir[i] = true;
                            lastBuy1 = i;
                        }
                    }
                } else {
                    // 向上笔背驰：当前上涨更弱，且 c.EndPrice 须高于 a.EndPrice（创新高）
                    if (c.EndPrice <= a.EndPrice) continue;
                    AddSignal(sig, r, isDuan, SignalKind.TopDiv, c.EndTime, c.EndPrice,
                        usePower
                            ? "顶背驰 力度" + pa.ToString("F1") + "→" + pc.ToString("F1") + "(" + (pc/pa).ToString("P1") + ")"
                            : "顶背驰 斜率" + Slope(a).ToString("F2") + "→" + Slope(c).ToString("F2"), -1, usePower ? pc / pa : -1);
                    int zsCount = CountZsBefore(zss, i);
                    bool trend = zsCount >= 2;
                    if (zsCount >= 1) {
                        if (!Cfg.Buy1RequireTrend || trend) {
                            bool ok1 = true;
                            if (lastSell1 > lastBuy1 && lastSell1 >= 0) {
                                double hb, loPrev, ha, hiCand; ExtremesOf(bis, r, bis[lastSell1], out hb, out loPrev); ExtremesOf(bis, r, c, out hiCand, out ha);
                                ok1 = hiCand >= hb;
                            }
                            if (ok1 && i - lastSell1 >= Cfg.Buy1MinGapBi) {
                                AddSignal(sig, r, isDuan, SignalKind.Sell1, c.EndTime, c.EndPrice,
                                    trend ? "趋势背驰一卖" : "盘整背驰一卖");
                                lastSell1IdxByDir[i] = true;
                                lastSell1 = i;
                            }
                        }
                    }
                }
            }

            // ---- 二买/二卖：在已成对的一买/一卖之后 ----
            foreach (var kv in lastBuy1IdxByDir) {
                int i = kv.Key;
                // 一买之后的下一根同向（向下）笔
                int k = i + 2;
                if (k >= bis.Count) continue;
                if (bis[k].Dir != -1) continue;
                double lo1Lo, loPrev, lo2Lo;
                // 二买低点 > 一买低点
                ExtremesOf(bis, r, bis[k], out lo1Lo, out lo2Lo);
                ExtremesOf(bis, r, bis[i], out loPrev, out lo1Lo);
                double lo1 = lo1Lo, lo2 = lo2Lo;
                if (lo2 > lo1 && SecondNotTooLate(bis, i, k)) {
                    AddSignal(sig, r, isDuan, SignalKind.Buy2, bis[k].EndTime, bis[k].EndPrice, "二买 回调低点" + lo2.ToString("F2") + " > 一买低点" + lo1.ToString("F2"));
                }
            }
            foreach (var kv in lastSell1IdxByDir) {
                int i = kv.Key;
                int k = i + 2;
                if (k >= bis.Count) continue;
                if (bis[k].Dir != 1) continue;
                double hi1Hi, hiPrev, hi2Hi;
                ExtremesOf(bis, r, bis[k], out hi2Hi, out hi1Hi);
                ExtremesOf(bis, r, bis[i], out hi1Hi, out hiPrev);
                double hi1 = hi1Hi, hi2 = hi2Hi;
                if (hi2 < hi1 && SecondNotTooLate(bis, i, k)) {
                    AddSignal(sig, r, isDuan, SignalKind.Sell2, bis[k].EndTime, bis[k].EndPrice, "二卖 反弹高点" + hi2.ToString("F2") + " < 一卖高点" + hi1.ToString("F2"));
                }
            }

            // ---- 三买/三卖：中枢真脱离 + 回抽不破 + 回抽不过深 ----
            foreach (var zs in zss) {
                int leave = LeaveBiOf(bis, zs);
                if (leave < 0 || leave + 1 >= bis.Count) continue;
                var lv = bis[leave]; var ret = bis[leave + 1];
                if (zs.StartBi >= 0 && zs.EndBi >= zs.StartBi && zs.EndBi < bis.Count) {
                    // 中枢在"源 K 覆盖时间"的跨度
                    double zsSpanM = (bis[zs.EndBi].EndTime - bis[zs.StartBi].StartTime).TotalMinutes;
                    double zsSpanL = (ret.EndTime - lv.StartTime).TotalMinutes;
                    if (zsSpanM > 0 && zsSpanL > zsSpanM * 1.5) continue;   // 离开+回抽跨度远超中枢则不配对
                }
                double zmin, zmax, rmin, rmax;
                ExtremesOf(bis, r, lv, out zmin, out zmax);
                ExtremesOf(bis, r, ret, out rmin, out rmax);
                if (lv.Dir > 0 && lv.EndPrice > zs.ZG && ret.Dir < 0 && rmax > zs.ZG && rmax > zs.ZG * 1.01) {
                    // 三买价格区间限制：回抽低点离中枢上沿不得超过本周期上限，防止拉升几个浪后才出的远三买
                    if (_maxAwayPct > 0 && rmax > zs.ZG * (1.0 + _maxAwayPct)) continue;
                    if (!BackNotTooDeep(zmin - zs.ZG, zmin - rmax)) continue;
                    AddSignal(sig, r, isDuan, SignalKind.Buy3, ret.EndTime, ret.EndPrice, "三买 回抽低点" + rmax.ToString("F2") + " > 中枢上沿" + zs.ZG.ToString("F2") + "（贴 " + ((rmax / zs.ZG - 1) * 100).ToString("F1") + "%）", zs.Index);
                }
                if (lv.Dir < 0 && lv.EndPrice < zs.ZD && ret.Dir > 0 && rmin < zs.ZD && rmin < zs.ZD * 0.99) {
                    if (_maxAwayPct > 0 && rmin < zs.ZD * (1.0 - _maxAwayPct)) continue;
                    if (!BackNotTooDeep(zs.ZD - zmax, rmin - zmax)) continue;
                    AddSignal(sig, r, isDuan, SignalKind.Sell3, ret.EndTime, ret.EndPrice, "三卖 反抽高点" + rmin.ToString("F2") + " < 中枢下沿" + zs.ZD.ToString("F2") + "（贴 " + ((1 - rmin / zs.ZD) * 100).ToString("F1") + "%）", zs.Index);
                }
            }

            sig.Sort((x, y) => x.Time.CompareTo(y.Time));
        }

        /// 一笔的高低点：若为线段，用其包含的原始笔的高低点（避免只看线段端点）
        static void ExtremesOf(List<Bi> bis, ChanResult r, Bi b, out double hi, out double lo) {
            hi = b.High; lo = b.Low;
            if (b.BiSpan > 0 && r != null && b.BiFrom >= 0 && b.BiTo >= b.BiFrom && b.BiTo < r.Bis.Count) {
                double m = double.MinValue, n = double.MaxValue;
                for (int i = b.BiFrom; i <= b.BiTo; i++) {
                    var pb = r.Bis[i];
                    if (pb.StartPrice > m) m = pb.StartPrice; if (pb.EndPrice > m) m = pb.EndPrice;
                    if (pb.StartPrice < n) n = pb.StartPrice; if (pb.EndPrice < n) n = pb.EndPrice;
                }
                if (m != double.MinValue) hi = m; if (n != double.MaxValue) lo = n;
            }
        }

        /// 中枢的离开笔下标：末笔已脱离且下一笔不回中枢时为末笔本身，否则为末笔之后一笔
        static int LeaveBiOf(List<Bi> bis, ZhongShu zs) {
            int leave = zs.EndBi + 1;
            if (zs.EndBi < 0 || zs.EndBi >= bis.Count) return leave;
            var lv = bis[zs.EndBi];
            bool beyond = (lv.Dir > 0 && lv.EndPrice > zs.ZG) || (lv.Dir < 0 && lv.EndPrice < zs.ZD);
            if (!beyond) return leave;
            if (zs.EndBi + 1 >= bis.Count) return leave;
            var nxt = bis[zs.EndBi + 1];
            bool reenter = nxt.Low <= zs.ZG && nxt.High >= zs.ZD;      // 下一笔回到中枢区间 → 尚未脱离
            if (!reenter) leave = zs.EndBi;
            return leave;
        }

        /// <summary>二买/二卖不能离一买后过久（按笔的跨度判定）。</summary>
        static bool SecondNotTooLate(List<Bi> bis, int i, int k) {
            if (i < 0 || k >= bis.Count || i >= bis.Count) return false;
            double gapBar = (bis[i].EndTime - bis[i].StartTime).TotalMinutes;
            double gap = (bis[k].EndTime - bis[i].EndTime).TotalMinutes;     // 一买→二买 的时间距离
            if (gapBar <= 0) return true;
            // 上限 = 一买笔跨度的 8 倍，至少 1 天（1440 分钟）
            double ag = gapBar * 8;
            if (ag < 1440) ag = 1440;
            return gap <= ag;
        }

        /// 回抽的深度：不超过离开段振幅的 80%
        static bool BackNotTooDeep(double away, double backAmp) {
            if (away <= 0) return false;
            return backAmp <= away * 0.8;
        }

        /// 在指定笔之前已结束的中枢数（据此区分趋势背驰与盘整背驰）。
        int CountZsBefore(List<ZhongShu> zss, int biIndex) {
            int c = 0;
            foreach (var z in zss) if (z.EndBi < biIndex) c++;
            return c;
        }

        static double Slope(Bi b) {
            int len = b.SrcEnd - b.SrcStart + 1;
            if (len < 1) len = 1;
            return Math.Abs(b.Pct) / len;
        }

        void AddSignal(List<Signal> sig, ChanResult r, bool isDuan, SignalKind kind, DateTime t, double price, string detail) {
            AddSignal(sig, r, isDuan, kind, t, price, detail, -1);
        }
        void AddSignal(List<Signal> sig, ChanResult r, bool isDuan, SignalKind kind, DateTime t, double price, string detail, int zsIndex) {
            AddSignal(sig, r, isDuan, kind, t, price, detail, zsIndex, -1);
        }
        void AddSignal(List<Signal> sig, ChanResult r, bool isDuan, SignalKind kind, DateTime t, double price, string detail, int zsIndex, double powerRatio) {
            var s = new Signal { Code = r.Code, Period = r.PeriodName, Kind = kind,
                Time = t, Price = price, Detail = detail, ZsIndex = zsIndex };
            s.PowerRatio = powerRatio;
            s.IsDuan = isDuan;
            sig.Add(s);
        }

        static string Str(string fmt, params object[] args) { return string.Format(fmt, args); }

        // ================= 第二层：折线段 =================
        // 段终点：对起点之后的反向笔（特征序列）做包含处理，再找与段方向对应的分型。
        // 向上段取顶分型、向下段取底分型，终点为分型元素的前一笔；须在 skipFrom 之后且至少 minBars 笔。
        int FindDuanEnd(List<Bi> bis, int start, int dir, int skipFrom, int minBars) {
            var highs = new List<double>();
            var lows = new List<double>();
            var idx = new List<int>();
            for (int i = start + 1; i < bis.Count; i++) {
                if (bis[i].Dir != dir) { highs.Add(bis[i].High); lows.Add(bis[i].Low); idx.Add(i); }
            }
            if (highs.Count < 3) return -1;

            // 特征序列包含处理：向上包含取高高，向下包含取低低
            var hh = new List<double>(); var ll = new List<double>(); var ix = new List<int>();
            hh.Add(highs[0]); ll.Add(lows[0]); ix.Add(idx[0]);
            for (int i = 1; i < highs.Count; i++) {
                int last = hh.Count - 1;
                bool inc = (hh[last] >= highs[i] && ll[last] <= lows[i]) || (hh[last] <= highs[i] && ll[last] >= lows[i]);
                if (!inc) { hh.Add(highs[i]); ll.Add(lows[i]); ix.Add(idx[i]); continue; }
                int d2 = hh.Count >= 2 ? (hh[last] > hh[last - 1] ? 1 : -1) : (highs[i] > hh[last] ? 1 : -1);
                if (d2 > 0) { hh[last] = Math.Max(hh[last], highs[i]); ll[last] = Math.Max(ll[last], lows[i]);
                              if (highs[i] > bis[ix[last]].High) ix[last] = idx[i]; }
                else        { hh[last] = Math.Min(hh[last], highs[i]); ll[last] = Math.Min(ll[last], lows[i]);
                              if (lows[i] < bis[ix[last]].Low) ix[last] = idx[i]; }
            }
            if (hh.Count < 3) return -1;

            // 特征序列分型：第一个满足条件的分型即为段终点
            for (int k = 1; k + 1 < hh.Count; k++) {
                bool pk = hh[k] > hh[k - 1] && hh[k] > hh[k + 1] && ll[k] > ll[k - 1] && ll[k] > ll[k + 1];
                bool pd = ll[k] < ll[k - 1] && ll[k] < ll[k + 1] && hh[k] < hh[k - 1] && hh[k] < hh[k + 1];
                if (dir > 0 ? pk : pd) {
                    int endBi = ix[k] - 1;
                    if (endBi > skipFrom && endBi - start + 1 >= minBars) return endBi;
                }
            }
            return -1;
        }

        void BuildDuan(ChanResult r) {
            var bis = r.Bis;
            if (bis.Count < 3) return;
            int start = 0;
            int dir = bis[0].Dir;
            int skipFrom = -1;
            int guard = 0;
            while (start + 2 < bis.Count && guard++ <= bis.Count * 2) {
                // 先要求至少 3 笔，找不到再放宽到 1 笔
                int endBi = FindDuanEnd(bis, start, dir, skipFrom, minBars: 3);
                if (endBi < 0) endBi = FindDuanEnd(bis, start, dir, skipFrom, minBars: 1);
                if (endBi < 0) break;
                // 终点取区间内方向上的极端笔
                endBi = ExtremeBi(bis, start, endBi, dir);
                bool ok = dir > 0 ? bis[endBi].EndPrice > bis[start].StartPrice : bis[endBi].EndPrice < bis[start].StartPrice;
                if (!ok) {
                    // 终点未越过起点：撤回上一段并让其继续延伸；无上一段则起点后移
                    if (r.Duans.Count > 0) {
                        var last = r.Duans[r.Duans.Count - 1];
                        r.Duans.RemoveAt(r.Duans.Count - 1);
                        start = last.BiFrom; dir = last.Dir; skipFrom = last.BiTo;
                        if (endBi > skipFrom) skipFrom = endBi;
                    } else {
                        start++;
                        if (start >= bis.Count) break;
                        dir = bis[start].Dir; skipFrom = -1;
                    }
                } else {
                    AddDuan(r, bis, start, endBi, dir, finished: true);
                    start = endBi + 1;
                    skipFrom = -1;
                    if (start >= bis.Count) break;
                    dir = bis[start].Dir;
                }
            }
            // 尾段未完成
            int guard2 = 0;
            while (start + 2 < bis.Count && guard2++ <= r.Duans.Count + 2) {
                double curPx = r.Bars != null && r.Bars.Count > 0 ? r.Bars[r.Bars.Count-1].Close : bis[bis.Count-1].EndPrice;
                int curDir = curPx >= bis[start].StartPrice ? 1 : -1;
                if (r.Duans.Count > 0 && r.Duans[r.Duans.Count - 1].Dir == curDir) {
                    var last = r.Duans[r.Duans.Count - 1];
                    r.Duans.RemoveAt(r.Duans.Count - 1);
                    start = last.BiFrom;
                } else {
                    AddDuan(r, bis, start, bis.Count - 1, curDir, finished: false);
                    return;
                }
            }
        }

        /// <summary>
        /// 笔区间 [start, endBi] 内方向上的极端笔：向上取最高，向下取最低。
        /// </summary>
        static int ExtremeBi(List<Bi> bis, int start, int endBi, int dir) {
            int best = start;
            for (int i = start; i <= endBi; i++) {
                if (dir > 0) { if (bis[i].High > bis[best].High) best = i; }
                else          { if (bis[i].Low < bis[best].Low) best = i; }
            }
            return best;
        }

        void AddDuan(ChanResult r, List<Bi> bis, int start, int endBi, int dir, bool finished) {
            var a = bis[start]; var b = bis[endBi];
            var d = new Bi { Index = r.Duans.Count, BiFrom = start, BiTo = endBi,
                BiSpan = endBi - start + 1,
                StartFx = a.StartFx, EndFx = b.EndFx, StartM = a.StartM, EndM = b.EndM,
                SrcStart = a.SrcStart, SrcEnd = b.SrcEnd,
                StartTime = a.StartTime, EndTime = b.EndTime,
                StartPrice = a.StartPrice, EndPrice = b.EndPrice, Dir = dir,
                Finished = finished && endBi < bis.Count - 1 };
            // 未完成段记录实时极值
            if (!d.Finished) FillLiveExtreme(d, r.Bars);
            r.Duans.Add(d);
        }

        /// <summary>
        /// 自起点起在原始 K 线上寻找本方向的极值（不弱于端点），并记录最新一根 K 线的收盘。
        /// </summary>
        static void FillLiveExtreme(Bi d, List<Bar> bars) {
            if (d == null || bars == null || bars.Count == 0) return;
            int from = d.SrcStart;
            if (from < 0) from = 0;
            if (from >= bars.Count) from = bars.Count - 1;
            double best = d.EndPrice; DateTime bt = d.EndTime; int bi = d.SrcEnd;
            for (int i = from; i < bars.Count; i++) {
                var kb = bars[i];
                if (d.Dir > 0) { if (kb.High > best) { best = kb.High; bt = kb.Time; bi = i; } }
                else         { if (kb.Low < best) { best = kb.Low; bt = kb.Time; bi = i; } }
            }
            d.LivePrice = best; d.LiveTime = bt; d.LiveSrcIndex = bi;
            var last = bars[bars.Count - 1];
            d.LastPrice = last.Close; d.LastTime = last.Time; d.HasLive = true;
        }
    }
}
