using System;

namespace ChanAlert.Core {
    /// <summary>技术指标（通达信口径）。</summary>
    public static class Indicators {
        /// <summary>
        /// MACD：DIF = EMA(close,fast) − EMA(close,slow)，DEA = EMA(DIF,signal)，MACD 柱 = 2×(DIF−DEA)。
        /// EMA 以第一根收盘价为种子；三个输出数组与输入等长。
        /// </summary>
        public static void Macd(double[] close, int fast, int slow, int signal, out double[] dif, out double[] dea, out double[] macd) {
            int n = close == null ? 0 : close.Length;
            dif = new double[n]; dea = new double[n]; macd = new double[n];
            if (n == 0) return;
            double ef = close[0], es = close[0], d = 0;
            double af = 2.0 / (fast + 1), aS = 2.0 / (slow + 1), ag = 2.0 / (signal + 1);
            for (int i = 0; i < n; i++) {
                if (i > 0) {
                    ef += af * (close[i] - ef);
                    es += aS * (close[i] - es);
                }
                dif[i] = ef - es;
                d = i == 0 ? dif[i] : d + ag * (dif[i] - d);
                dea[i] = d;
                macd[i] = 2 * (dif[i] - dea[i]);
            }
        }
    }
}
