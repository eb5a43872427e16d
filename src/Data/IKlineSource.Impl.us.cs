/*
 * Supplies US-stock data under "gb_" plus lowercase-ticker codes. UsPool builds a volume-ranked
 * pool of ordinary stocks from a Sina list endpoint and keeps it in a dated TSV file for the rest
 * of the local day. UsQuote reads one Tencent quote by splitting a tilde-delimited payload.
 * UsSearch turns a keyword into a ticker through Sina suggestions, a fixed Chinese alias table and
 * a quote probe. UsSource serves bars through IKlineSource: it scrapes Sina daily or minute bars
 * with a regex, converts minute times to Beijing time, patches today's daily bar from the live
 * quote, and resamples daily bars into weekly ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ChanAlert.Core;

namespace ChanAlert.Data
{
	// ★ 美股日K / 扫描池的数据来源。
	// ---------------------------------------------------------------------------
	//   · 行情走腾讯 gtimg.cn（UsQuote）；
	//   · K线走新浪美股接口 US_MinKService（UsSource，gb_ 码）；
	//   · 扫描池走新浪美股列表 US_CategoryService（UsPool，gb_ 码）。
	// 扫描池按成交量排序逐页拉取，剔除 ETF / 杠杆 / 权证 / SPAC 等（见 UsPool.Keep）。
	// ---------------------------------------------------------------------------

	public static class UsPool
	{
		/// <summary>
		/// PageSize times MaxPages caps one live scan at 5500 rows. The scan can stop earlier when
		/// want is met or a page fails.
		/// </summary>
		private const int PageSize = 100;
		private const int MaxPages = 55;
		/// <summary>
		/// Keep drops any row priced below this, including rows whose price parsed as 0.
		/// </summary>
		private const double MinPrice = 2d;

		/// <summary>一只扫描池里的股票。</summary>
		public class Item
		{
			public double Price;
			public double Volume;
			public string Code = "";
			public string Symbol = "";
			public string Name = "";
		}

		/// <summary>缓存文件路径：优先 CHANALERT_HOME，否则程序目录。</summary>
		private static string PoolPath()
		{
			// An unset variable or any exception leaves home empty, which falls through to the
			// program's base directory.
			string home = "";
			try { home = Environment.GetEnvironmentVariable("CHANALERT_HOME"); }
			catch { }

			string dir = "";
			if (!string.IsNullOrEmpty(home) && Directory.Exists(home))
			{
				dir = home;
			}
			else
			{
				try { dir = AppDomain.CurrentDomain.BaseDirectory; }
				catch { }
			}
			// An empty path means there is no cache location. SaveCache and LoadCache both treat
			// it as "do nothing".
			if (string.IsNullOrEmpty(dir)) return "";
			try { return Path.Combine(dir, "us_pool.tsv"); }
			catch { return ""; }
		}

		/// <summary>
		/// 取扫描池。为了**盘中/盘后随时可见且不重复劳烦新浪**：
		/// 先读当天缓存，不够才拉；拉到则存。
		/// </summary>
		public static List<Item> Get(int want, Action<string> log)
		{
			// The cache is used only if it already holds at least want items. With want 300 and
			// 500 cached, the first 300 are returned; the file keeps fetch order, so these are the
			// highest-volume rows. With 200 cached, the code does a live fetch instead. A want of
			// 0 returns an empty list without touching the network.
			List<Item> cache = LoadCache();
			if (cache.Count >= want)
			{
				if (log != null) log("美股池: 用当天缓存 " + cache.Count + " 只（不用重拉）");
				if (cache.Count > want) cache = cache.GetRange(0, want);
				return cache;
			}

			List<Item> fresh = FetchLive(want, log);
			// The result is saved only when it is non-empty, so a failed fetch leaves the previous
			// file in place.
			if (fresh.Count > 0) SaveCache(fresh);
			return fresh;
		}

		/// <summary>按成交量降序逐页拉新浪美股列表，直到凑够 want 只合格的。</summary>
		public static List<Item> FetchLive(int want, Action<string> log)
		{
			List<Item> list = new List<Item>();
			HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			// Pages are requested in order of descending volume until want qualifying rows are
			// collected or MaxPages is reached.
			for (int page = 1; page <= MaxPages && list.Count < want; page++)
			{
				string url = "https://stock.finance.sina.com.cn/usstock/api/jsonp.php/x/US_CategoryService.getList?page="
					+ page + "&num=" + PageSize + "&sort=volume&asc=0&market=&id=";
				string body = null;
				try
				{
					body = MarketData.HttpGet(url, "https://finance.sina.com.cn");
				}
				catch (Exception ex) { ErrLog.Note("UsPool.page" + page, ex); }
				// A failed or empty page ends the whole scan and keeps what was gathered so far;
				// the page is not skipped.
				if (string.IsNullOrEmpty(body)) break;

				// The body is JSONP. The JSON is the text between the first '(' and the last ')'.
				int p0 = body.IndexOf('(');
				int p1 = body.LastIndexOf(')');
				if (p0 < 0 || p1 <= p0) break;
				string json = body.Substring(p0 + 1, p1 - p0 - 1);

				Js root = null;
				try
				{
					root = Js.Parse(json);
				}
				catch (Exception ex) { ErrLog.Note("UsPool.Parse", ex); }
				// A missing or non-array "data" node, or a parse failure, ends the scan just like
				// a network failure does.
				if (root == null || !root["data"].IsArr) break;

				Js data = root["data"];
				if (data.Count == 0) break;

				for (int i = 0; i < data.Count; i++)
				{
					Js row = data[i];
					string sym = row["symbol"].AsString().Trim();
					string name = row["cname"].AsString().Trim();
					// The cname field is preferred; if it is blank, the name field is used
					// instead.
					if (name.Length == 0) name = row["name"].AsString().Trim();
					double price = row["price"].AsDouble();
					double volume = row["volume"].AsDouble();
					if (!Keep(sym, name, price)) continue;

					// The seen set drops a symbol that appears again on a later page, compared
					// case-insensitively on the final code.
					string code = "gb_" + sym.ToLowerInvariant();
					if (seen.Contains(code)) continue;
					seen.Add(code);

					Item it = new Item();
					it.Code = code;
					it.Symbol = sym;
					it.Name = name;
					it.Price = price;
					it.Volume = volume;
					list.Add(it);
					// Breaking mid-page means the list never exceeds want; the outer loop
					// condition then stops paging.
					if (list.Count >= want) break;
				}

				if (log != null) log("美股池: 第 " + page + " 页 → 累计合格 " + list.Count + " 只");
			}

			if (log != null) log("美股池: 拉取完成, 合格 " + list.Count + " 只");
			return list;
		}

		/// <summary>只留普通股：剔除低价、带点的代码、权证/单位/权利，以及 ETF/杠杆/基金/SPAC 等。</summary>
		private static bool Keep(string sym, string name, double price)
		{
			// Examples of rejection: "BRK.B" fails on the dot, "ABCDW" fails on the trailing W, a
			// 1.5 price fails MinPrice, and a seven-letter symbol fails on length. The last-letter
			// rule applies to any symbol ending in W, U or R.
			if (sym.Length == 0 || sym.Length > 6) return false;
			if (price < MinPrice) return false;
			if (sym.IndexOf('.') >= 0) return false;

			char last = sym[sym.Length - 1];
			if (last == 'W' || last == 'U' || last == 'R') return false;

			// Each entry is a plain substring test on the uppercased name, so a match anywhere in
			// the name rejects the row.
			string upper = name.ToUpperInvariant();
			string[] bad = new string[] {
				"ETF", "ETN", " 2X", " 3X", "2X ", "3X ", "BULL", "BEAR", "PROSHARES", "DIREXION",
				"TRUST", "FUND", "DAILY TARGET", "LEVERAGE", "INVERSE", "WARRANT", "ACQUISITION", "SPAC"
			};
			for (int i = 0; i < bad.Length; i++)
			{
				if (upper.IndexOf(bad[i]) >= 0) return false;
			}
			return true;
		}

		/// <summary>存缓存：首行当天日期，之后每行一只（Tab 分隔）。</summary>
		public static void SaveCache(List<Item> list)
		{
			try
			{
				string path = PoolPath();
				if (string.IsNullOrEmpty(path) || list == null) return;

				List<string> lines = new List<string>();
				// The first line is the local date. LoadCache compares it with today's local date,
				// so the cache lapses at local midnight.
				lines.Add(DateTime.Now.ToString("yyyy-MM-dd"));
				for (int i = 0; i < list.Count; i++)
				{
					Item it = list[i];
					// Fields are separated by tabs. Price uses F4 and volume uses F0 in the
					// current culture, which is the same culture that LoadCache's TryParse reads
					// with.
					lines.Add(it.Code + "\t" + it.Symbol + "\t" + it.Name + "\t"
						+ it.Price.ToString("F4") + "\t" + it.Volume.ToString("F0"));
				}

				// Writing to a .tmp file first means a partly written file never takes the cache's
				// name.
				string tmp = path + ".tmp";
				File.WriteAllLines(tmp, lines.ToArray(), new UTF8Encoding(false));
				if (File.Exists(path)) File.Delete(path);
				File.Move(tmp, path);
			}
			catch (Exception ex) { ErrLog.Note("UsPool.SaveCache", ex); }
		}

		/// <summary>读缓存；不是今天的就当没有。</summary>
		public static List<Item> LoadCache()
		{
			List<Item> list = new List<Item>();
			try
			{
				string path = PoolPath();
				if (string.IsNullOrEmpty(path) || !File.Exists(path)) return list;

				string[] lines = File.ReadAllLines(path, Encoding.UTF8);
				// A file holding only the date line counts as no cache.
				if (lines.Length < 2) return list;
				if (lines[0].Trim() != DateTime.Now.ToString("yyyy-MM-dd")) return list;

				for (int i = 1; i < lines.Length; i++)
				{
					if (lines[i].Length == 0) continue;
					string[] f = lines[i].Split('\t');
					// Rows with fewer than three fields are skipped. A missing or unparsable price
					// or volume stays 0.
					if (f.Length < 3) continue;

					Item it = new Item();
					it.Code = f[0];
					it.Symbol = f[1];
					it.Name = f[2];
					if (f.Length > 3) double.TryParse(f[3], out it.Price);
					if (f.Length > 4) double.TryParse(f[4], out it.Volume);
					list.Add(it);
				}
			}
			catch (Exception ex) { ErrLog.Note("UsPool.LoadCache", ex); }
			return list;
		}
	}

	/// <summary>
	/// One Tencent quote snapshot. Get returns an instance only with Valid set and Price above 0;
	/// otherwise it returns null.
	/// </summary>
	public class UsQuote
	{
		public string Name = "";
		public string Symbol = "";
		public double Price;
		public double PrevClose;
		public double Open;
		public double High;
		public double Low;
		public double Change;
		public double ChangePct;
		public double Volume;
		public double Turnover;
		public string Currency = "";
		public string TimeText = "";
		public bool Valid;

		public static UsQuote Get(string code)
		{
			try
			{
				string sym = TickerOf(code);
				if (sym.Length == 0) return null;

				// Tencent addresses US stocks as "us" plus the bare ticker produced by TickerOf.
				string url = "https://qt.gtimg.cn/q=us" + sym;
				string body = MarketData.HttpGet(url, "https://gu.qq.com/");
				if (string.IsNullOrEmpty(body)) return null;

				// The payload is the text between the first and last double quotes, with fields
				// separated by '~'.
				int q0 = body.IndexOf('"');
				int q1 = body.LastIndexOf('"');
				if (q0 < 0 || q1 <= q0) return null;
				string payload = body.Substring(q0 + 1, q1 - q0 - 1);

				string[] f = payload.Split('~');
				// At least 33 fields are required, but indexes up to 37 are read. Field and Num
				// yield "" or 0 past the end, so with 34 fields High is read and Low, Currency and
				// Turnover stay empty or 0.
				if (f.Length < 33) return null;

				UsQuote q = new UsQuote();
				q.Name = Field(f, 1);
				q.Symbol = Field(f, 2);
				q.Price = Num(f, 3);
				q.PrevClose = Num(f, 4);
				q.Open = Num(f, 5);
				q.Volume = Num(f, 6);
				q.TimeText = Field(f, 30);
				q.Change = Num(f, 31);
				q.ChangePct = Num(f, 32);
				q.High = Num(f, 33);
				q.Low = Num(f, 34);
				q.Currency = Field(f, 35);
				q.Turnover = Num(f, 37);
				// A zero or unparsable price makes the quote count as absent, so callers get null.
				if (q.Price <= 0) return null;
				q.Valid = true;
				return q;
			}
			catch (Exception ex) { ErrLog.Note("UsQuote.Get", ex); return null; }
		}

		private static string Field(string[] f, int i)
		{
			return (i >= 0 && i < f.Length) ? f[i] : "";
		}

		private static double Num(string[] f, int i)
		{
			// Parsing uses the invariant culture. An unparsable field returns 0, which cannot be
			// told apart from a real zero.
			double v;
			if (i >= 0 && i < f.Length
				&& double.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
			{
				return v;
			}
			return 0;
		}

		/// <summary>把 "gb_aapl" / "AAPL" / "aapl.US" 归一成裸代码 AAPL。</summary>
		public static string TickerOf(string code)
		{
			// Traces: " gb_brk.b " becomes "BRK.B", "aapl.US" becomes "AAPL", and "US.TSLA"
			// becomes "TSLA". Any character other than A–Z, 0–9, '.' or '-' is dropped, so "AAPL!"
			// becomes "AAPL".
			if (string.IsNullOrEmpty(code)) return "";
			string s = code.Trim().ToUpperInvariant();
			if (s.StartsWith("GB_") || s.StartsWith("US_")) s = s.Substring(3);
			if (s.EndsWith(".US")) s = s.Substring(0, s.Length - 3);
			if (s.StartsWith("US.")) s = s.Substring(3);
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '-')
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}

		/// <summary>布局里保存的规范代码：gb_ + 小写代码。</summary>
		public static string ToMarketCode(string code)
		{
			string t = TickerOf(code);
			// An input with no usable characters maps to "" rather than a bare "gb_".
			return t.Length == 0 ? "" : ("gb_" + t.ToLowerInvariant());
		}
	}

	// ★ 美股搜索：新浪联想 + 常见中文名映射。
	public class UsSearch
	{
		/// <summary>
		/// The value is sent as the suggest type, and each returned row must also carry it in field
		/// 1 to be kept.
		/// </summary>
		public const string SuggestType = "41";

		/// <summary>一条搜索结果。</summary>
		public class Hit
		{
			public string Code = "";
			public string Name = "";
			public override string ToString() { return Name + " (" + Code + ")"; }
		}

		/// <summary>搜索美股（新浪联想）。</summary>
		public static List<Hit> Search(string keyword)
		{
			List<Hit> list = new List<Hit>();
			try
			{
				string kw = keyword == null ? "" : keyword.Trim();
				if (kw.Length == 0) return list;

				string url = "https://suggest3.sinajs.cn/suggest/type=" + SuggestType
					+ "&key=" + Uri.EscapeDataString(kw) + "&name=suggestdata";
				string body = MarketData.HttpGet(url, "https://finance.sina.com.cn/");
				if (string.IsNullOrEmpty(body)) return list;

				// Entries sit between the first and last quotes, separated by ';', with
				// comma-separated fields: field 0 is the name and field 2 is the code.
				int q0 = body.IndexOf('"');
				int q1 = body.LastIndexOf('"');
				if (q0 < 0 || q1 <= q0) return list;
				string inner = body.Substring(q0 + 1, q1 - q0 - 1);

				foreach (string item in inner.Split(';'))
				{
					string[] f = item.Split(',');
					if (f.Length < 4) continue;
					if (f[1].Trim() != SuggestType) continue;

					string code = f[2].Trim();
					if (code.Length == 0) continue;
					Hit h = new Hit();
					h.Code = code.ToUpperInvariant();
					h.Name = f[0].Trim();

					// The linear duplicate check keeps the first occurrence, so hits stay in the
					// service's order.
					bool dup = false;
					for (int i = 0; i < list.Count; i++)
					{
						if (list[i].Code == h.Code) { dup = true; break; }
					}
					if (!dup) list.Add(h);
				}
			}
			catch (Exception ex) { ErrLog.Note("UsSearch.Search", ex); }
			return list;
		}

		/// <summary>解析为可直接拉 K 线的代码（NVDA / TSLA）；解析不出返回 ""。</summary>
		public static string Resolve(string keyword)
		{
			string kw = keyword == null ? "" : keyword.Trim();
			if (kw.Length == 0) return "";

			// Resolution order: search the whole keyword first. Next, if the part after the last
			// dash is ASCII letters or digits, search the part before it. Then try the alias
			// table, then probe the longest Latin run. For "英伟达-NVDA" with no whole-keyword hits,
			// "英伟达" is searched.
			List<Hit> hits = Search(kw);
			if (hits.Count > 0)
			{
				return hits[0].Code;
			}

			int dash = kw.LastIndexOf('-');
			if (dash > 0 && dash < kw.Length - 1)
			{
				string suf = kw.Substring(dash + 1);
				if (IsAsciiToken(suf))
				{
					hits = Search(kw.Substring(0, dash));
					if (hits.Count > 0) return hits[0].Code;
				}
			}

			string alias = AliasOf(kw);
			if (alias.Length > 0) return alias;

			string tok = LatinTokenOf(kw);
			// A token of 2 to 6 letters that is not a stop word is accepted only if MarketData
			// reports a valid quote for it. It is returned in the case it was typed, so "买tsla"
			// yields "tsla".
			if (tok.Length >= 2 && tok.Length <= 6 && !IsStopWord(tok))
			{
				string mkt = "gb_" + tok.ToLowerInvariant();
				Quote q = MarketData.GetQuote(mkt);
				if (q != null && q.Valid) return tok;
			}
			return "";
		}

		/// <summary>
		/// Stop words are matched case-insensitively and keep common abbreviations and single
		/// letters from being probed as tickers.
		/// </summary>
		private static readonly string[] StopWords = new string[] {
			"ETF", "ETFS", "ADR", "ADS", "US", "USA", "HK", "CN", "ST", "STAR",
			"PE", "PB", "ROE", "IPO", "CEO", "CFO", "GDP", "CPI", "PPI", "PMI",
			"AI", "ESG", "MSCI", "QDII", "LOF", "REIT", "SPV", "USD", "CNY", "HKD",
			"A", "B", "H", "N", "S", "T", "K", "W", "X", "Y", "Z"
		};

		private static bool IsStopWord(string s)
		{
			for (int i = 0; i < StopWords.Length; i++)
			{
				if (string.Equals(StopWords[i], s, StringComparison.OrdinalIgnoreCase)) return true;
			}
			return false;
		}

		/// <summary>
		/// The loop runs one step past the end with a space sentinel so the final run gets flushed.
		/// Ties keep the earlier run, and digits split runs. "ab苹果AAPL" yields "AAPL"; "S&amp;P500"
		/// yields "S".
		/// </summary>
		private static string LatinTokenOf(string s)
		{
			string best = "";
			StringBuilder cur = new StringBuilder();
			for (int i = 0; i <= s.Length; i++)
			{
				char c = i < s.Length ? s[i] : ' ';
				bool isLatin = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
				if (isLatin) cur.Append(c);
				else
				{
					if (cur.Length > best.Length) best = cur.ToString();
					cur.Length = 0;
				}
			}
			return best;
		}

		/// <summary>
		/// Only ASCII letters and digits pass, and an empty string fails.
		/// </summary>
		private static bool IsAsciiToken(string s)
		{
			if (s.Length == 0) return false;
			for (int i = 0; i < s.Length; i++)
			{
				if (!((s[i] >= 'A' && s[i] <= 'Z') || (s[i] >= 'a' && s[i] <= 'z') || (s[i] >= '0' && s[i] <= '9')))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Keys must equal the whole trimmed keyword, compared case-insensitively; a key contained
		/// inside a longer phrase does not match.
		/// </summary>
		private static readonly string[,] Alias = new string[,] {
			{ "三倍做多纳指ETF", "TQQQ" },
			{ "三倍做多纳指", "TQQQ" },
			{ "纳指三倍做多", "TQQQ" },
			{ "三倍做多纳斯达克ETF", "TQQQ" },
			{ "纳指ETF", "QQQ" },
			{ "纳斯达克100ETF", "QQQ" },
			{ "三倍做多半导体ETF", "SOXL" },
			{ "三倍做多半导体", "SOXL" },
			{ "半导体三倍做多", "SOXL" },
			{ "半导体ETF", "SOXX" },
			{ "标普500ETF", "SPY" },
			{ "标普500", "SPY" },
			{ "三倍做多标普500", "UPRO" },
			{ "三倍做空纳指ETF", "SQQQ" },
			{ "三倍做空半导体ETF", "SOXS" },
			{ "罗素2000ETF", "IWM" },
			{ "黄金ETF", "GLD" },
			{ "原油ETF", "USO" },
			{ "中概互联ETF", "KWEB" },
			{ "中国互联网ETF", "KWEB" }
		};

		private static string AliasOf(string key)
		{
			for (int i = 0; i < Alias.GetLength(0); i++)
			{
				if (string.Equals(Alias[i, 0], key, StringComparison.OrdinalIgnoreCase))
				{
					return Alias[i, 1];
				}
			}
			return "";
		}

		/// <summary>
		/// 从解析出来的新浪码（如 TQQQ / BRK.B）得到规范行情代码 gb_*。
		/// 反算不出则返回 ""。
		/// </summary>
		public static string ToMarketCode(string sinaCode)
		{
			// This is stricter than UsQuote.ToMarketCode: it rejects instead of stripping. Only
			// uppercase letters, digits and '.' are allowed, with length 1 to 6 and no leading
			// dot. "BRK.B" becomes "gb_brk.b"; "aapl" and "BF-B" both return "".
			if (string.IsNullOrEmpty(sinaCode)) return "";
			string s = sinaCode.Trim();
			if (s.StartsWith(".")) return "";
			if (s.Length < 1 || s.Length > 6) return "";
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				bool ok = (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.';
				if (!ok) return "";
			}
			return "gb_" + s.ToLowerInvariant();
		}
	}

	// ★ 美股 K 线源：新浪。周/日 → getDailyK；1/5/15/30/60 分钟 → getMinK。
	public class UsSource : IKlineSource
	{
		public string Name { get { return "新浪美股"; } }
		public bool Available { get { return true; } }
		/// <summary>
		/// Every period is accepted here; Fetch reports an unsupported period through err with an
		/// empty list.
		/// </summary>
		public bool Supports(Period p) { return true; }

		public List<Bar> Fetch(string marketCode, Period p, int limit, out string err)
		{
			err = "";
			List<Bar> bars = new List<Bar>();

			// ① 代码
			if (!marketCode.StartsWith("gb_", StringComparison.OrdinalIgnoreCase))
			{
				err = "不是美股代码";
				return bars;
			}
			// The Sina URL takes the uppercased remainder, for example "gb_brk.b" becomes "BRK.B".
			string symUrl = marketCode.Substring(3).ToUpperInvariant();

			// ② 周线 = 拿日线再重采样
			if (p == Period.Week)
			{
				// The daily history is fetched without a limit so that the limit counts weeks
				// after resampling and keeps the latest ones.
				List<Bar> dayw = FetchBars(symUrl, "getDailyK", "", 0, out err);
				if (dayw.Count == 0) return bars;
				MergeRealtimeDaily(symUrl, dayw);
				List<Bar> week = ToWeek(dayw);
				if (limit > 0 && week.Count > limit) week.RemoveRange(0, week.Count - limit);
				return week;
			}

			if (p == Period.Day)
			{
				// FetchBars already keeps the last limit rows, but the merge can append today's
				// bar, so the list is trimmed again.
				List<Bar> dly = FetchBars(symUrl, "getDailyK", "", limit, out err);
				if (dly.Count == 0) return dly;
				MergeRealtimeDaily(symUrl, dly);
				if (limit > 0 && dly.Count > limit) dly.RemoveRange(0, dly.Count - limit);
				return dly;
			}

			// ③ 分钟周期 → getMinK + type 参数
			int typeArg = MinTypeOf(p);
			if (typeArg <= 0)
			{
				err = "美股不支持 " + PeriodName(p) + " 这个周期";
				return bars;
			}
			// Minute bars are returned as fetched and are not merged with the live quote.
			return FetchBars(symUrl, "getMinK", "&type=" + typeArg, limit, out err);
		}

		/// <summary>
		/// 把「当日实时成交」合并进日K尾部，让**刚开盘**的图就有当天的日线，
		/// 不必等收盘后美股日K补尾。
		/// </summary>
		private static void MergeRealtimeDaily(string sym, List<Bar> daily)
		{
			try
			{
				if (daily == null || daily.Count == 0) return;
				UsQuote rq = UsQuote.Get("gb_" + sym.ToLowerInvariant());
				if (rq == null || !rq.Valid || rq.Price <= 0) return;

				// 实时行情自带时间；解析不出就按今天。
				DateTime rdate;
				// TimeText is parsed with the invariant culture. If that fails, the local current
				// time is used, and only the date part matters.
				if (!DateTime.TryParse(rq.TimeText, CultureInfo.InvariantCulture,
					DateTimeStyles.AllowWhiteSpaces, out rdate)) rdate = DateTime.Now;
				DateTime rd = rdate.Date;

				int idx = -1;
				// The backward scan stops at the first earlier date. This relies on the ascending
				// order that FetchBars sorts into.
				for (int i = daily.Count - 1; i >= 0; i--)
				{
					if (daily[i].Time.Date == rd) { idx = i; break; }
					if (daily[i].Time.Date < rd) break;   // 已经回到更早的日子，说明没有当日数据
				}

				Bar last = idx >= 0 ? daily[idx] : null;
				// Open falls back from the quote's open to the matched bar's open and then to the
				// price. High and low are then widened to cover open and price. Trace: open 10,
				// price 10.5, high and low 0 gives high 10.5 and low 10.
				double open = rq.Open > 0 ? rq.Open : (last != null && last.Open > 0 ? last.Open : rq.Price);
				double high = rq.High > 0 ? rq.High : rq.Price;
				double low = rq.Low > 0 ? rq.Low : rq.Price;
				if (high < Math.Max(open, rq.Price)) high = Math.Max(open, rq.Price);
				if (low > Math.Min(open, rq.Price) || low <= 0) low = Math.Min(open, rq.Price);

				// Volume and turnover fall back to the matched bar's values, or to 0 when there is
				// no matched bar.
				Bar b = new Bar(rd, open, high, low, rq.Price,
					rq.Volume > 0 ? rq.Volume : (last == null ? 0 : last.Volume),
					rq.Turnover > 0 ? rq.Turnover : (last == null ? 0 : last.Amount));

				// If the quote's date is earlier than the last bar and has no matching bar,
				// nothing is added.
				if (idx >= 0)
				{
					// 今天已经有这根 K → 用实时价覆盖它。
					daily[idx] = b;
				}
				else if (rd >= daily[daily.Count - 1].Time.Date)
				{
					daily.Add(b);   // 当天的日K还没出来 → 直接追加“未完成日线”
				}

				// 按时间排序，防止上面追加把顺序弄乱
				daily.Sort(delegate(Bar a, Bar c) { return a.Time.CompareTo(c.Time); });
			}
			catch (Exception ex) { ErrLog.Note("UsSource.MergeRealtimeDaily", ex); }
		}

		/// <summary>
		/// A return of 0 tells Fetch the period has no minute type.
		/// </summary>
		private static int MinTypeOf(Period p)
		{
			switch (p)
			{
				case Period.M1:  return 1;
				case Period.M5:  return 5;
				case Period.M15: return 15;
				case Period.M30: return 30;
				case Period.M60: return 60;
				default:         return 0;
			}
		}

		private static string PeriodName(Period p)
		{
			switch (p)
			{
				case Period.M1:  return "1分";
				case Period.M5:  return "5分";
				case Period.M15: return "15分";
				case Period.M30: return "30分";
				case Period.M60: return "60分";
				case Period.Day: return "日线";
				case Period.Week: return "周线";
				default: return "?";
			}
		}

		/// <summary>
		/// 拉一次新浪美股接口，`method` = getMinK / getDailyK。
		/// 不剥 JSONP 外层括号，直接按
		/// {"d":"...","o":"...","h":"...","l":"...","c":"...","v":"...","a":"..."} 逐根扫描。
		/// </summary>
		private static List<Bar> FetchBars(string symUrl, string method, string extra,
			int limit, out string err)
		{
			err = "";
			List<Bar> bars = new List<Bar>();

			string url = "https://stock.finance.sina.com.cn/usstock/api/jsonp.php/x/US_MinKService." + method
				+ "?symbol=" + symUrl + extra;

			string body;
			try
			{
				body = MarketData.HttpGet(url, "https://finance.sina.com.cn");
			}
			catch (Exception ex) { err = ex.Message; return bars; }
			if (string.IsNullOrEmpty(body))
			{
				err = "美股数据取不到（接口无响应）";
				return bars;
			}

			// v / a 段可能缺，所以单独建个可选分组。
			MatchCollection mc = Regex.Matches(body,
				"\"d\":\"([0-9\\- :]+)\",\"o\":\"([0-9\\.\\-]+)\",\"h\":\"([0-9\\.\\-]+)\",\"l\":\"([0-9\\.\\-]+)\",\"c\":\"([0-9\\.\\-]+)\"(?:,\"v\":\"([0-9\\.\\-]+)\")?(?:,\"a\":\"([0-9\\.\\-]+)\")?");
			if (mc.Count == 0)
			{
				err = "美股数据解析为空（可能代码不存在）";
				return bars;
			}

			int start = 0;
			// The limit is applied to raw matches before row filtering, so fewer than limit bars
			// can come back.
			if (limit > 0 && mc.Count > limit) start = mc.Count - limit;

			for (int i = start; i < mc.Count; i++)
			{
				Match m = mc[i];
				double o, h, l, c, v = 0, a = 0;
				DateTime t;
				// The date is parsed with the current culture, unlike the invariant-culture number
				// parsing in TryD.
				if (!DateTime.TryParse(m.Groups[1].Value, out t)) continue;
				if (!TryD(m.Groups[2].Value, out o)) continue;
				if (!TryD(m.Groups[3].Value, out h)) continue;
				if (!TryD(m.Groups[4].Value, out l)) continue;
				if (!TryD(m.Groups[5].Value, out c)) continue;
				// Rows with a non-positive close are dropped.
				if (c <= 0) continue;
				if (m.Groups[6].Success) TryD(m.Groups[6].Value, out v);
				if (m.Groups[7].Success) TryD(m.Groups[7].Value, out a);

				Bar b = new Bar();
				// 分钟线把美东时间换成北京时间；日线（零点）不转。
				if (t.TimeOfDay != TimeSpan.Zero) t = UsToBeijing(t);   // 分钟线带时分秒
				b.Time = t;
				b.Open = o; b.High = h; b.Low = l; b.Close = c;
				b.Volume = v; b.Amount = a;
				bars.Add(b);
			}

			// err is set only when there were matches but every row was rejected.
			if (bars.Count == 0) { err = "美股数据为空"; return bars; }

			// 新浪返回可能乱序，统一按时间升序。
			bars.Sort(delegate(Bar x, Bar y) { return x.Time.CompareTo(y.Time); });
			return bars;
		}

		private static bool TryD(string s, out double v)
		{
			return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
		}

		/// <summary>美股时间 → 北京时间；拿不到系统时区时 DST 月按 12 小时，非 DST 月按 13 小时。</summary>
		private static DateTime UsToBeijing(DateTime usTime)
		{
			// Setting the Kind to Unspecified lets ConvertTime accept an explicit source zone. The
			// lookups use Windows zone ids; if either is missing, the catch below applies.
			DateTime raw = DateTime.SpecifyKind(usTime, DateTimeKind.Unspecified);
			try
			{
				TimeZoneInfo nyc = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
				TimeZoneInfo bj  = TimeZoneInfo.FindSystemTimeZoneById("China Standard Time");
				return TimeZoneInfo.ConvertTime(raw, nyc, bj);
			}
			catch
			{
				// 拿不到系统时区就退化成按月估算的固定偏移（美东夏令时 4~10 月 +12h）。
				return usTime.AddHours(usTime.Month >= 4 && usTime.Month <= 10 ? 12 : 13);
			}
		}

		/// <summary>把日K重采样为周K（按周一分组，时间取该周最后一根）。</summary>
		private static List<Bar> ToWeek(List<Bar> day)
		{
			// Input must be ascending. Each week takes the first open, highest high, lowest low,
			// last close, summed volume and amount, and the time of its last day, so a
			// Monday-to-Friday run becomes one bar dated Friday.
			List<Bar> week = new List<Bar>();
			if (day.Count == 0) return week;
			Bar cur = null;
			int curKey = -1;
			foreach (Bar b in day)
			{
				int k = WeekKey(b.Time);
				if (cur == null || k != curKey)
				{
					if (cur != null) week.Add(cur);
					cur = new Bar();
					cur.Time = b.Time; cur.Open = b.Open; cur.High = b.High; cur.Low = b.Low;
					cur.Close = b.Close; cur.Volume = b.Volume; cur.Amount = b.Amount;
					curKey = k;
				}
				else
				{
					if (b.High > cur.High) cur.High = b.High;
					if (b.Low < cur.Low) cur.Low = b.Low;
					cur.Close = b.Close;
					cur.Volume += b.Volume;
					cur.Amount += b.Amount;
					cur.Time = b.Time;
				}
			}
			if (cur != null) week.Add(cur);
			return week;
		}

		/// <summary>周一的公历日序号（用于判断是否同一周）。</summary>
		private static int WeekKey(DateTime t)
		{
			// For a Sunday, (0 + 6) % 7 is 6, so the date steps back six days to Monday. The key
			// is built from that Monday's year and day-of-year, so a week spanning New Year shares
			// one key.
			int dow = ((int)t.DayOfWeek + 6) % 7;     // 周一=0..周日=6
			DateTime mon = t.Date.AddDays(-dow);
			return mon.Year * 1000 + mon.DayOfYear;   // 年份 + 当年日序，唯一且可比较
		}
	}
}
