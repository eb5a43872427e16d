/*
 * Plans watchlist sync and guards against acting on an empty snapshot. Build trims codes and
 * compares them as case-insensitive sets. Current codes that are not watched go to Missing. Only
 * when sameSource is set do previously managed codes absent from current go to Removed.
 * TdxEmptySnapshotGuard accepts a non-empty read at once, but an empty one only on its second
 * sighting at the same path and stamp.
 */
using System;
using System.Collections.Generic;

namespace ChanAlert.App
{
    internal sealed class TdxSyncPlan
    {
        public readonly List<string> Missing = new List<string>();
        public readonly List<string> Removed = new List<string>();
    }

    internal static class TdxWatchlistSyncRules
    {
        public static TdxSyncPlan Build(IEnumerable<string> currentCodes, IEnumerable<string> managedCodes,
            IEnumerable<string> watchedCodes, bool sameSource)
        {
            var plan = new TdxSyncPlan();
            var current = ToSet(currentCodes);
            var watched = ToSet(watchedCodes);
            foreach (var code in current)
            {
                if (!watched.Contains(code))
                {
                    plan.Missing.Add(code);
                }
            }
            // 关键安全边界：默认口径不自动删除用户关注；只有显式选同名源且上次托管项消失，才视为源端移除。
            if (sameSource)
            {
                foreach (var code in ToSet(managedCodes))
                {
                    if (!current.Contains(code))
                    {
                        plan.Removed.Add(code);
                    }
                }
            }
            return plan;
        }

        private static HashSet<string> ToSet(IEnumerable<string> codes)
        {
            // A null input gives an empty set. Blank or null codes are skipped, and codes
            // differing only in case collapse to one.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (codes == null)
            {
                return set;
            }
            foreach (var code in codes)
            {
                var trimmedCode = (code ?? "").Trim();
                if (trimmedCode.Length > 0)
                {
                    set.Add(trimmedCode);
                }
            }
            return set;
        }
    }

    internal sealed class TdxEmptySnapshotGuard
    {
        private string _path = "";
        private long _stamp = -1;
        private int _seen;

        public bool Accept(string path, long stamp, int rawCount)
        {
            // A non-empty read clears the tracked path and stamp, so a later empty read starts
            // counting again from one.
            if (rawCount > 0)
            {
                _path = "";
                _stamp = -1;
                _seen = 0;
                return true;
            }
            // 空自选并非每次都是 TDX/Windows 交换中的瞬态——用户可能真的清空文件。
            // 但同一个文件 stamp 出现两次空白可视为稳定状态；这是最小误删防线，不等失败后再猜。
            if (string.Equals(path, _path, StringComparison.OrdinalIgnoreCase) && stamp == _stamp)
            {
                _seen++;
            }
            else
            {
                _path = path ?? "";
                _stamp = stamp;
                _seen = 1;
            }
            return _seen >= 2;
        }
    }
}
