using System.Collections.Generic;
using ChanAlert.Core;

namespace ChanAlert.Data
{
    /// <summary>一个 K 线数据源：MarketData 按顺序问过去，失败或为空就换下一个。</summary>
    public interface IKlineSource
    {
        string Name { get; }
        bool Available { get; }
        bool Supports(Period p);
        /// <summary>旧→新；失败时返回 null 或空表并给出 err。</summary>
        List<Bar> Fetch(string marketCode, Period p, int limit, out string err);
    }
}
