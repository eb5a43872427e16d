namespace ChanAlert.Scan
{
    /// <summary>收盘小结用的小工具。</summary>
    public static class DailySummary
    {
        /// <summary>大级别周期：日线、周线（分钟级别不算）。</summary>
        public static bool IsBigPeriod(string periodName)
        {
            return periodName == "日线" || periodName == "周线";
        }
    }
}
