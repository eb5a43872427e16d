/*
 * Scans a bar series for percent-reversal swing lows and returns the bar index of each confirmed
 * low. It also fills a map from each such index to the bar whose rise confirmed it. One pass
 * tracks a direction flag (0 undecided, 1 rising, -1 falling), the highest and lowest closes, and
 * the lowest bar low (wick) since the last high; the wick position, not the close trough, is what
 * gets recorded. The private helpers keep that wick low current and filter what is recorded. A
 * null map is replaced by a local one, so confirmation bars are then computed but discarded.
 */
using System;
using System.Collections.Generic;

namespace ChanAlert.Core
{
    public static class PercentTroughs
    {
        /// <summary>
        /// Standard percent turn-low swings. Records, for each confirmed
        /// low, the bar index at which that low became knowable.
        /// </summary>
        public static List<int> Confirmed(List<Bar> bars, double reversal,
            Dictionary<int, int> confirmations, out double pendingLow)
        {
            // pendingLow stays 0 unless the series ends while undecided or falling, with the
            // trough late enough to count.
            pendingLow = 0;
            List<int> lows = new List<int>();
            // Fewer than two bars or a non-positive reversal yields an empty list.
            if (bars == null || bars.Count < 2 || reversal <= 0) return lows;
            if (confirmations == null)
                confirmations = new Dictionary<int, int>();

            int dir = 0;
            double run = bars[0].Close;
            double trough = bars[0].Close;
            int runAt = 0, troughAt = 0;
            double wickLow = BarLow(bars[0]);
            int wickLowAt = 0;

            for (int i = 1; i < bars.Count; i++)
            {
                double c = bars[i].Close;
                // Non-positive closes are skipped entirely, so they move no extreme and do not
                // update the wick low.
                if (c <= 0) continue;

                // Until the first reversal-sized move, both the high and the trough are tracked
                // from bar 0, and whichever threshold is crossed first sets the direction.
                if (dir == 0)
                {
                    UpdateWickLow(bars, i, ref wickLow, ref wickLowAt);
                    if (c > run) { run = c; runAt = i; }
                    if (c < trough) { trough = c; troughAt = i; }
                    // Example: with reversal 0.05 and a trough close of 100, a close of 105 or
                    // more records the lowest wick seen so far, with bar i as its confirmation
                    // bar.
                    if (trough > 0 && c >= trough * (1.0 + reversal))
                    {
                        AddConfirmed(lows, confirmations,
                            wickLowAt, i);
                        dir = 1;
                        run = c;
                        runAt = i;
                        wickLow = BarLow(bars[i]);
                        wickLowAt = i;
                    }
                    else if (run > 0 && c <= run * (1.0 - reversal))
                    {
                        dir = -1;
                        trough = c;
                        troughAt = i;
                        // On the first downturn the wick low is rescanned from the high bar up to
                        // now, so lows before that high cannot be recorded.
                        FindWickLow(bars, runAt, i, out wickLow, out wickLowAt);
                    }
                    continue;
                }

                if (dir > 0)
                {
                    // Merge consecutive up-swings into one rally.
                    if (c >= run)
                    {
                        run = c;
                        runAt = i;
                        // Each new high restarts the wick search at this bar, so the next recorded
                        // low lies after the rally's highest close.
                        wickLow = BarLow(bars[i]);
                        wickLowAt = i;
                        continue;
                    }
                    // Pullbacks smaller than reversal still lower the wick, and that wick carries
                    // into the falling phase once the close drops reversal below the high.
                    UpdateWickLow(bars, i, ref wickLow, ref wickLowAt);
                    if (run > 0 && c <= run * (1.0 - reversal))
                    {
                        dir = -1;
                        trough = c;
                        troughAt = i;
                        continue;
                    }
                    continue;
                }

                // Falling phase: a lower close only extends the trough, while the wick keeps
                // following the lowest bar low.
                UpdateWickLow(bars, i, ref wickLow, ref wickLowAt);
                if (c <= trough)
                {
                    trough = c;
                    troughAt = i;
                    continue;
                }
                if (trough > 0 && c >= trough * (1.0 + reversal))
                {
                    AddConfirmed(lows, confirmations,
                        wickLowAt, i);
                    dir = 1;
                    run = c;
                    runAt = i;
                    wickLow = BarLow(bars[i]);
                    wickLowAt = i;
                }
            }

            // The five-bar cutoff matches the one in AddConfirmed; what is reported is the trough
            // close, not the wick.
            if (dir <= 0 && troughAt >= 5)
                pendingLow = trough;

            return lows;
        }

        private static double BarLow(Bar bar)
        {
            // A non-positive low falls back to the close.
            return bar.Low > 0 ? bar.Low : bar.Close;
        }

        private static void UpdateWickLow(List<Bar> bars, int at,
            ref double wickLow, ref int wickLowAt)
        {
            double low = BarLow(bars[at]);
            if (low <= 0) return;
            // A non-positive wickLow counts as unset; the strict comparison keeps the earliest bar
            // on ties.
            if (wickLow <= 0 || low < wickLow)
            {
                wickLow = low;
                wickLowAt = at;
            }
        }

        private static void FindWickLow(List<Bar> bars, int begin, int end,
            out double wickLow, out int wickLowAt)
        {
            // Indices are clamped to the list; begin seeds the minimum and end is inclusive.
            begin = begin < 0 ? 0 : begin;
            end = end >= bars.Count ? bars.Count - 1 : end;
            wickLowAt = begin;
            wickLow = BarLow(bars[begin]);
            for (int i = begin + 1; i <= end; i++)
                UpdateWickLow(bars, i, ref wickLow, ref wickLowAt);
        }

        private static void AddConfirmed(List<int> lows,
            Dictionary<int, int> confirmations, int lowAt, int confirmedAt)
        {
            // lows within the first five bars and repeats of the last
            // recorded low are not recorded.
            if (lowAt < 5 || (lows.Count > 0 &&
                    lows[lows.Count - 1] == lowAt))
                return;
            lows.Add(lowAt);
            // The indexer overwrites any confirmation already stored under this index in a
            // caller-supplied map.
            confirmations[lowAt] = confirmedAt;
        }
    }
}
