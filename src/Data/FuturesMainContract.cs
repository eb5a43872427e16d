/*
 * Turns a futures main-continuous alias such as nf_CU0 into one concrete monthly contract. It
 * fetches quotes for a range of candidate months from Sina's quote endpoint and picks the one with
 * the highest open interest, with volume breaking ties. Resolve and ResolveMany share two static
 * dictionaries guarded by Sync: Cache holds the last chosen contract per product, and Expires
 * holds when that product may be queried again. ResolveMany builds the candidates, fetches them in
 * batches, passes each response through ParseBody, then writes Cache and Expires. Resolve reads
 * the cache first and calls ResolveMany only when the entry is missing or expired.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ChanAlert.Data
{
    /// <summary>
    /// 期货主力合约解析器。
    ///
    /// nf_CU0 这种“主连”代码只表达品种，不能直接订阅。
    /// 这里用公开行情做一次选择：同品种持仓量最高者为主力，持仓相同时取成交量高者。
    /// </summary>
    public static class FuturesMainContract
    {
        /// <summary>
        /// Guards Cache and Expires together; the HTTP request in ResolveMany runs outside this
        /// lock, so two callers can both fetch the same product at once.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Product to chosen contract without the nf_ prefix, e.g. CU to CU2605; an entry is only
        /// ever replaced by a later successful pick, never removed.
        /// </summary>
        private static readonly Dictionary<string, string> Cache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Product to the time it may be queried again: 30 minutes after a successful pick, 10
        /// minutes after a failed one. An unexpired entry makes ResolveMany skip the product even
        /// when Cache has nothing for it.
        /// </summary>
        private static readonly Dictionary<string, DateTime> Expires =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Best candidate so far for one product while responses are parsed; Contract is kept
        /// upper-case without the nf_ prefix.
        /// </summary>
        private sealed class Pick
        {
            public string Contract = "";
            public double OpenInterest;
            public double Volume;
        }

        /// <summary>返回 nf_RB2605 这种具体合约；本就是普通代码则原样返回。</summary>
        public static string Resolve(string nfCode)
        {
            string product;
            // Anything that is not letters followed by exactly 0 is treated as a concrete code.
            if (!SplitMain(nfCode, out product))
            {
                return NormalizeConcrete(nfCode);
            }

            lock (Sync)
            {
                string got;
                DateTime exp;
                // A fresh hit needs both a cached contract and an unexpired time; the stored
                // contract lacks the prefix, so it is added back.
                if (Cache.TryGetValue(product, out got)
                    && Expires.TryGetValue(product, out exp)
                    && exp > DateTime.Now)
                {
                    return "nf_" + got;
                }
            }
            // If a recent lookup for this product failed, its expiry is still in the future, so
            // this call fetches nothing.
            ResolveMany(new string[] { nfCode });
            lock (Sync)
            {
                string got;
                // Expiry is deliberately not checked here: when the fresh lookup found nothing but
                // an older pick is still cached, that older contract is returned.
                if (Cache.TryGetValue(product, out got))
                {
                    return "nf_" + got;
                }
            }
            // Reached only when no pick was ever cached, so e.g. nf_cu0 comes back as nf_CU0.
            return NormalizeConcrete(nfCode);
        }

        /// <summary>是不是 nf_CU0 这种主连标识（不再限定某几个品种白名单）。</summary>
        public static bool IsMainAlias(string nfCode)
        {
            string product;
            return SplitMain(nfCode, out product);
        }

        /// <summary>批量解析主连。分批查询新浪，选出的结果缓存 30 分钟，失败 10 分钟后再查。</summary>
        public static void ResolveMany(IEnumerable<string> nfCodes)
        {
            // The set merges duplicate aliases such as nf_CU0 and nf_cu0 into one product, and
            // leaves out products whose expiry has not passed.
            var need = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string code in nfCodes)
            {
                string product;
                if (!SplitMain(code, out product))
                {
                    continue;
                }
                lock (Sync)
                {
                    DateTime exp;
                    if (Expires.TryGetValue(product, out exp) && exp > DateTime.Now)
                    {
                        continue;
                    }
                }
                need.Add(product);
            }
            if (need.Count == 0)
            {
                return;
            }

            // 每个品种从上个月起连续查 17 个月的合约，覆盖近月/次月/远月。
            // 每个候选合约记下所属品种，品种之间互不影响。
            var owner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var candidates = new List<string>();
            int baseYear = DateTime.Now.Year;
            int baseMonth = new DateTime(baseYear, DateTime.Now.Month, 1).Month;
            // Candidates start one month before the current month. In March 2025, first is
            // February 2025, and k from 0 to 16 yields CU2502 through CU2606 as two-digit year
            // plus two-digit month.
            DateTime first = new DateTime(baseYear, baseMonth, 1).AddMonths(-1);
            foreach (string product in need)
            {
                for (int k = 0; k <= 16; k++)
                {
                    DateTime dt = first.AddMonths(k);
                    string concrete = product + (dt.Year % 100).ToString("00")
                        + dt.Month.ToString("00");
                    string nf = "nf_" + concrete;
                    candidates.Add(nf);
                    // Lets ParseBody group quotes by product; symbols in the response that are not
                    // in this map are ignored.
                    owner[nf] = product;
                }
            }

            var best = new Dictionary<string, Pick>(StringComparer.OrdinalIgnoreCase);
            // Each request carries at most 180 symbols. With 15 products there are 255 symbols,
            // sent as 180 then 75. A product's candidates may be split across two batches, which
            // works because best accumulates over all of them.
            for (int i = 0; i < candidates.Count; i += 180)
            {
                int n = Math.Min(180, candidates.Count - i);
                string[] batch = candidates.GetRange(i, n).ToArray();
                string body;
                try
                {
                    body = MarketData.HttpGet(
                        "https://hq.sinajs.cn/list=" + string.Join(",", batch),
                        "https://finance.sina.com.cn/",
                        System.Text.Encoding.GetEncoding("GBK"));
                }
                catch
                {
                    // A failed request only loses that batch; a product left with no pick gets the
                    // short retry expiry below.
                    continue;
                }
                ParseBody(body, owner, best);
            }
            lock (Sync)
            {
                DateTime good = DateTime.Now.AddMinutes(30), bad = DateTime.Now.AddMinutes(10);
                foreach (string product in need)
                {
                    Pick picked;
                    if (best.TryGetValue(product, out picked)
                        && picked.Contract.Length > product.Length)
                    {
                        Cache[product] = picked.Contract;
                        Expires[product] = good;
                    }
                    else
                    {
                        // A failure only moves the expiry; an earlier Cache entry survives and
                        // Resolve still returns it.
                        Expires[product] = bad;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the same parsing on a given response and owner map without touching the cache,
        /// returning product to chosen contract.
        /// </summary>
        internal static Dictionary<string, string> ParseForTest(
            string body, Dictionary<string, string> symbolOwners)
        {
            var best = new Dictionary<string, Pick>(StringComparer.OrdinalIgnoreCase);
            ParseBody(body, symbolOwners, best);
            var outMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, Pick> kv in best)
            {
                outMap[kv.Key] = kv.Value.Contract;
            }
            return outMap;
        }

        private static void ParseBody(
            string body,
            Dictionary<string, string> owner,
            Dictionary<string, Pick> best)
        {
            if (string.IsNullOrEmpty(body))
            {
                return;
            }
            // Each semicolon-separated statement is parsed as
            // hq_str_SYMBOL="comma,separated,fields"; the three positions locate the symbol and
            // the quoted data.
            foreach (string part in body.Split(';'))
            {
                int h = part.IndexOf("hq_str_",
                    StringComparison.OrdinalIgnoreCase);
                int quote = part.IndexOf("=\"", StringComparison.Ordinal);
                int end = part.LastIndexOf('"');
                // Skips fragments lacking the prefix, with the =" before it, with no closing
                // quote, or with empty quoted data.
                if (h < 0 || quote <= h || end <= quote + 2)
                {
                    continue;
                }
                // 7 is the length of hq_str_, so sym is e.g. nf_RB2605.
                string sym = part.Substring(h + 7, quote - h - 7).Trim();
                string product;
                if (!owner.TryGetValue(sym, out product))
                {
                    continue;
                }
                string data = part.Substring(quote + 2, end - quote - 2);
                if (data.Length == 0)
                {
                    continue;
                }
                string[] cols = data.Split(',');
                // At least 15 fields are needed, since column 13 is read as volume and column 14
                // as open interest; a value that does not parse counts as 0.
                if (cols.Length <= 14)
                {
                    continue;
                }
                double volume, oi;
                if (!double.TryParse(cols[13], NumberStyles.Any,
                        CultureInfo.InvariantCulture, out volume))
                {
                    volume = 0;
                }
                if (!double.TryParse(cols[14], NumberStyles.Any,
                        CultureInfo.InvariantCulture, out oi))
                {
                    oi = 0;
                }
                // A candidate with neither open interest nor volume cannot win.
                if (oi <= 0 && volume <= 0)
                {
                    continue;
                }
                Pick b;
                // Higher open interest wins; equal open interest (within 0.0001) falls back to
                // higher volume, and an exact tie keeps the earlier one. RB2605 at 100/50 followed
                // by RB2610 at 100/80 gives RB2610.
                if (!best.TryGetValue(product, out b) || oi > b.OpenInterest
                    || (Math.Abs(oi - b.OpenInterest) < 0.0001 && volume > b.Volume))
                {
                    best[product] = new Pick
                    {
                        Contract = sym.Substring(3).ToUpperInvariant(),
                        OpenInterest = oi,
                        Volume = volume
                    };
                }
            }
        }

        private static bool SplitMain(string code, out string product)
        {
            product = "";
            if (string.IsNullOrEmpty(code)
                || !code.StartsWith("nf_", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // nf_cu0 gives body CU0, letters stop at i=2, and suffix is 0, so product is CU.
            // nf_RB2605 fails on suffix 2605, and nf_CU fails because nothing follows the letters.
            string body = code.Substring(3).Trim().ToUpperInvariant();
            int i = 0;
            while (i < body.Length && body[i] >= 'A' && body[i] <= 'Z')
            {
                i++;
            }
            if (i == 0 || i >= body.Length)
            {
                return false;
            }
            string suffix = body.Substring(i);
            if (suffix != "0")
            {
                return false;
            }
            product = body.Substring(0, i);
            return true;
        }

        private static string NormalizeConcrete(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return "";
            }
            // Codes without the nf_ prefix come back untouched, with no trimming or upper-casing.
            if (!code.StartsWith("nf_", StringComparison.OrdinalIgnoreCase))
            {
                return code;
            }
            return "nf_" + code.Substring(3).Trim().ToUpperInvariant();
        }
    }
}
