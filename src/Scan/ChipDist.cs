using System;
using System.Collections.Generic;
using ChanAlert.Core;

namespace ChanAlert.Scan
{
    /// <summary>
    /// 筹码分布（成本分布）：逐根K线按换手率衰减旧筹码，当根成交量均匀摊到 [最低,最高]。
    /// 换手率 = 成交量(股) ÷ 流通股；流通股未知时按平均换手 3% 估。
    /// </summary>
    public static class ChipDist
    {
        const int Buckets = 200;                 // 价格档数
        const double FallbackTurnover = 0.03;       // 不知道流通股时的平均日换手

        public class Result
        {
            public bool Valid;
            public double[] Chips;                  // 每档筹码占比，合计 1
            public double ChipLo, ChipStep;         // 第 i 档 = [ChipLo + i*ChipStep, +ChipStep)
            public double AsOfPrice, AvgCost, Lo90, Hi90;
            public double ProfitRatio;              // 获利盘 0..1（成本低于 AsOfPrice 的比例）
            public DateTime AsOfTime;
        }

        /// <summary>算到 bars[idx] 收盘为止的筹码分布。</summary>
        public static Result CalcAt(List<Bar> bars, double asOfPrice, double floatShares, int idx)
        {
            var r = new Result();
            if (bars == null || bars.Count == 0) return r;
            if (idx >= bars.Count) idx = bars.Count - 1;
            if (idx < 0) return r;
            r.AsOfTime = bars[idx].Time;
            r.AsOfPrice = asOfPrice;

            double lo = double.MaxValue, hi = 0, volSum = 0; int volN = 0;
            for (int i = 0; i <= idx; i++)
            {
                Bar b = bars[i];
                if (b.Low <= 0 || b.High < b.Low) continue;
                if (b.Low < lo) lo = b.Low;
                if (b.High > hi) hi = b.High;
                if (b.Volume > 0) { volSum += b.Volume; volN++; }
            }
            if (hi <= 0 || hi <= lo || volN == 0) return r;
            double avgVol = volSum / volN;
            double step = (hi - lo) / Buckets;
            var chips = new double[Buckets];

            for (int i = 0; i <= idx; i++)
            {
                Bar b = bars[i];
                if (b.Low <= 0 || b.High < b.Low || b.Volume <= 0) continue;
                double t = floatShares > 0 ? b.Volume / floatShares : FallbackTurnover * b.Volume / avgVol;
                if (t > 1) t = 1;
                for (int k = 0; k < Buckets; k++) chips[k] *= 1 - t;
                int a = Bucket(b.Low, lo, step), z = Bucket(b.High, lo, step);
                double each = t / (z - a + 1);
                for (int k = a; k <= z; k++) chips[k] += each;
            }

            double total = 0;
            for (int k = 0; k < Buckets; k++) total += chips[k];
            if (total <= 0) return r;
            double cost = 0;
            for (int k = 0; k < Buckets; k++) { chips[k] /= total; cost += chips[k] * (lo + (k + 0.5) * step); }

            r.Chips = chips; r.ChipLo = lo; r.ChipStep = step;
            r.AvgCost = cost;
            r.Lo90 = Quantile(r, 0.05);
            r.Hi90 = Quantile(r, 0.95);
            r.ProfitRatio = ProfitAt(r, asOfPrice);
            r.Valid = true;
            return r;
        }

        static int Bucket(double price, double lo, double step)
        {
            int k = (int)((price - lo) / step);
            return k < 0 ? 0 : (k >= Buckets ? Buckets - 1 : k);
        }

        /// <summary>成本低于 price 的筹码比例（所在档按线性插值）。</summary>
        static double ProfitAt(Result r, double price)
        {
            if (r == null || r.Chips == null) return 0;
            double s = 0;
            for (int k = 0; k < r.Chips.Length; k++)
            {
                double b0 = r.ChipLo + k * r.ChipStep, b1 = b0 + r.ChipStep;
                if (b1 <= price) s += r.Chips[k];
                else if (b0 < price) s += r.Chips[k] * (price - b0) / r.ChipStep;
            }
            return s < 0 ? 0 : (s > 1 ? 1 : s);
        }

        static double Quantile(Result r, double q)
        {
            double s = 0;
            for (int k = 0; k < r.Chips.Length; k++)
            {
                if (s + r.Chips[k] >= q && r.Chips[k] > 0)
                    return r.ChipLo + (k + (q - s) / r.Chips[k]) * r.ChipStep;
                s += r.Chips[k];
            }
            return r.ChipLo + r.Chips.Length * r.ChipStep;
        }

        /// <summary>筹码解读：位置 / 状态 两行是重点，其后是获利盘、主峰。</summary>
        public static string[] Diagnose(Result r, double price)
        {
            if (r == null || !r.Valid || price <= 0) return new string[0];
            var lines = new List<string>();
            double vsCost = r.AvgCost > 0 ? (price / r.AvgCost - 1) * 100 : 0;
            string pos;
            if (price > r.Hi90) pos = "位置 现价在90%筹码区上方，上方基本无套牢盘";
            else if (price < r.Lo90) pos = "位置 现价在90%筹码区下方，几乎全部被套";
            else if (vsCost >= 0) pos = "位置 现价高于平均成本 " + vsCost.ToString("F1") + "%";
            else pos = "位置 现价低于平均成本 " + (-vsCost).ToString("F1") + "%";
            lines.Add(pos);

            // 集中度 = 90%区间宽 ÷ 区间中值
            double conc = r.Hi90 + r.Lo90 > 0 ? (r.Hi90 - r.Lo90) / (r.Hi90 + r.Lo90) * 100 : 0;
            string st = conc < 10 ? "高度集中" : conc < 20 ? "较集中" : "发散";
            lines.Add("状态 筹码" + st + "（集中度 " + conc.ToString("F1") + "%）");

            double profit = ProfitAt(r, price);
            string pText = profit >= 0.9 ? "获利盘很多，留意兑现压力"
                : profit <= 0.1 ? "套牢盘很重，上方压力大"
                : profit >= 0.5 ? "多数筹码获利" : "多数筹码被套";
            lines.Add("获利 " + (profit * 100).ToString("F0") + "% · " + pText);

            int peak = 0;
            for (int k = 1; k < r.Chips.Length; k++) if (r.Chips[k] > r.Chips[peak]) peak = k;
            double peakPrice = r.ChipLo + (peak + 0.5) * r.ChipStep;
            lines.Add("主峰 " + FormatPrice(peakPrice) + (peakPrice <= price ? "（下方支撑）" : "（上方压力）"));
            return lines.ToArray();
        }

        public static string FormatPrice(double v)
        {
            return v > 0 ? v.ToString("F2") : "-";
        }
    }
}
