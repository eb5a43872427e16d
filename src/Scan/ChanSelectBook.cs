/*
 * Computes daily Chan results with an engine built from current settings, and keeps a persistent
 * book of selection records. ChanSelectionAnalysis builds the engine for each call and attaches
 * the signal timeline and journal to the result. It also derives a cache key from the settings
 * that shape signals. ChanSelectBook holds filter flags and two record lists and saves them as
 * XML. It merges tail rows into Records and pre-market snapshots into both Records and
 * PreMarketRecords, using CopyAll and CopyOutcome to move field values between rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ChanAlert.App;
using ChanAlert.Core;

namespace ChanAlert.Scan {
	// The engine is created inside each computation rather than shared between call sites.
	internal static class ChanSelectionAnalysis {
		/// <summary>
		/// When this is null, Settings builds a default AppConfig, so each read of Settings either
		/// calls the provider again or makes a new default object; nothing is cached.
		/// </summary>
		internal static Func<AppConfig> ConfigProvider;

		internal static AppConfig Settings { get { return ConfigProvider == null ? new AppConfig() : ConfigProvider(); } }

		internal static ChanEngine Engine() {
			return new ChanEngine { Cfg = Settings.ToMonitorChartConfig() };
		}

		/// <summary>
		/// In preview the engine runs on every bar, otherwise only on the formal bars. The timeline
		/// always gets the formal bar count, even when the engine saw the full preview list.
		/// </summary>
		internal static ChanResult Compute(List<Bar> bars, string code, DateTime now, bool preview) {
			List<Bar> formal = ChanMonitor.BarsForFormalSignals(bars, Data.Period.Day, now, code);
			ChanEngine engine = Engine();
			ChanResult result = engine.Compute(preview ? bars : formal, code, "日线");
			// Passes this engine's own Cfg so the timeline uses the same configuration that
			// produced the result.
			ChanSignalTimeline.Attach(result, engine.Cfg, formal.Count);
			SignalJournal.Attach(Settings, Data.Period.Day, result);
			return result;
		}

		internal static string CacheKey() {
			ChanConfig c = Settings.ToMonitorChartConfig();
			// The key changes whenever any of these six config values changes. DivRatio is
			// formatted round-trip in the invariant culture, so the key neither loses precision
			// nor depends on the machine's locale.
			return "legacy2551-restored|" + c.MinFxGap + "|" + c.DivRatio.ToString("R", CultureInfo.InvariantCulture) + "|" +
				c.Buy1RequireTrend + "|" + c.StrictBiExtremes + "|" + c.AlignWickExtremes + "|" + c.ChartPostSell3Buy1;
		}
	}

	/// <summary>
	/// A flat row of public fields that the book serializes to XML. Clone is a memberwise copy,
	/// which gives an independent row because every field is a value type or an immutable string.
	/// </summary>
	public sealed class ChanSelectRecord {
		public string Code = "", Name = "", Kind = "", Reason = "";
		public DateTime Day, Anchor, Cutoff, FirstSeen;
		public double AnchorPrice, Reference, Entry, DayClose;
		public string EntryState = "";
		public DateTime NextDay;
		public double NextHigh, NextClose, NetClose;
		public string Outcome = "";
		public bool Sellable;
		public string DailySource = "";
		public DateTime SetupDay, ConfirmedAt, BigOrderAt, FundAt;
		public double Gap, VolumeRatio;
		public bool Technical;
		public bool HasFund, MainBuild, BottomCatch;
		public double MainNet, PowerRatio, AdjustFactor;
		public double BigBuy, BigSell, BigNet, BigThreshold, BigBuyRatio;
		public int KindId, Passed, BigBuyCount, BigSellCount;
		public bool Tail;
		public bool Complete;
		public bool SuspectedBuy1;
		public string SignalState = "";
		public bool CloseReviewed;
		public bool CloseConfirmed;
		public bool FormalConfirmed;
		public bool PreMarketCandidate;
		public bool FormulaConfirmed;
		public bool BigOrderConfirmed;
		public bool LiveConfirmed;
		public bool LiveNotified;
		public bool StructureLive;
		internal ChanSelectRecord Clone() { return (ChanSelectRecord)MemberwiseClone(); }
	}

	public sealed class ChanSelectBook {
		public bool AutoTail, OnlyBigOrderConfirmed, OnlyMainBuild, OnlyBottomCatch, OnlyFund, WatchOnly;
		public bool AutoPreMarket = true;
		public bool LiveBigOrderConfirm = true;
		public bool PushBigOrderConfirm = true;
		public bool OnlyTechnical = true;
		public bool ShowSuspected = true;
		// 买点筛选：买1/买2/买3均默认勾选，任一勾选即为买入点范围。
		public bool Buy1 = true, Buy2 = true, Buy3 = true;
		// Durable per-day pre-market candidates.  A snapshot replaces only its own trade day.
		public string PreMarketDay = "";
		public List<ChanSelectRecord> PreMarketRecords = new List<ChanSelectRecord>();
		public List<ChanSelectRecord> Records = new List<ChanSelectRecord>();

		/// <summary>
		/// A missing file gives a new book with the default flags; deserialization errors are not
		/// caught here.
		/// </summary>
		public static ChanSelectBook Load(string path) {
			if (!File.Exists(path)) return new ChanSelectBook();
			using (var stream = File.OpenRead(path))
				return (ChanSelectBook)new XmlSerializer(typeof(ChanSelectBook)).Deserialize(stream);
		}

		// Persist the complete book atomically.  The previous file is kept as .bak while the
		// temporary file replaces it, so a failure while writing never leaves a truncated book.
		public void Save(string path) {
			string fullPath = Path.GetFullPath(path);
			Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
			// The temporary file sits beside the target under a unique name, so parallel saves do
			// not collide and File.Replace works on the same volume.
			string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try {
				using (var stream = File.Create(tmp))
					new XmlSerializer(typeof(ChanSelectBook)).Serialize(stream, this);
				if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
				else File.Move(tmp, path);
			} finally {
				// The temporary file still exists only if serializing or replacing failed; after
				// success it has already been renamed onto the target.
				if (File.Exists(tmp)) File.Delete(tmp);
			}
		}

		/// <summary>
		/// Only Tail rows are merged, matched on Day and Code. An unmatched row is added by
		/// reference. A matched row with a different Anchor or KindId is ignored, and the stored
		/// row stays as it is.
		/// </summary>
		public void Merge(IEnumerable<ChanSelectRecord> rows) {
			foreach (var r in rows.Where(x => x.Tail)) {
				var old = Records.FirstOrDefault(x => x.Day == r.Day && x.Code == r.Code);
				if (old == null) Records.Add(r);
				else if (old.Anchor == r.Anchor && old.KindId == r.KindId) {
					// Entry is filled in only while the stored row has no entry and is still in
					// one of the two waiting states, so a confirmed entry is never overwritten.
					if (old.Entry <= 0 && (old.EntryState == "待14:55分钟确认" || old.EntryState == "缺成交分钟/昨收")) {
						old.Entry = r.Entry; old.EntryState = r.EntryState;
					}
					// Fund data can only be gained here, never cleared by a later row without
					// fund.
					if (!old.HasFund && r.HasFund) {
						old.HasFund = true; old.MainNet = r.MainNet; old.FundAt = r.FundAt;
					}
					old.MainBuild = r.MainBuild; old.BottomCatch = r.BottomCatch;
					CopyOutcome(old, r);
				}
			}
		}

		/// <summary>
		/// The target day comes from the first row, else from parsing day as yyyyMMdd, else today.
		/// A null rows argument changes nothing, but an empty list still clears that day's
		/// candidates.
		/// </summary>
		public void MergePreMarket(IEnumerable<ChanSelectRecord> rows, string day) {
			if (rows == null) return;
			List<ChanSelectRecord> incomingRows = rows.Where(x => x != null).ToList();
			PreMarketDay = day ?? "";
			DateTime targetDay;
			if (incomingRows.Count > 0) targetDay = incomingRows[0].Day.Date;
			else if (!DateTime.TryParseExact(day ?? "", "yyyyMMdd", CultureInfo.InvariantCulture,
					DateTimeStyles.None, out targetDay)) targetDay = DateTime.Today;
			// Only rows dated on the target day count here, and codes are compared ignoring case.
			// The matching loop below still requires an exact Day and Code match.
			var incomingCodes = new HashSet<string>(
				incomingRows.Where(x => x.Day.Date == targetDay).Select(x => x.Code),
				StringComparer.OrdinalIgnoreCase);
			// A new snapshot for the same trade day supersedes the earlier one; unconfirmed
			// candidates that are missing from it are dropped.
			PreMarketRecords.RemoveAll(x => x.Day.Date == targetDay && !incomingCodes.Contains(x.Code));
			// Only unconfirmed pre-market candidates are dropped; a live-confirmed row stays even
			// when the new snapshot no longer lists it.
			Records.RemoveAll(x => x.Day.Date == targetDay && x.PreMarketCandidate &&
				!x.LiveConfirmed && !incomingCodes.Contains(x.Code));
			foreach (var incoming in incomingRows) {
				ChanSelectRecord master = Records.FirstOrDefault(x =>
					x.Day == incoming.Day && x.Code == incoming.Code && x.PreMarketCandidate);
				// A live-confirmed master is left untouched, so a refreshed snapshot cannot
				// overwrite its confirmed state.
				if (master == null) Records.Add(incoming);
				else if (!master.LiveConfirmed) {
					bool notified = master.LiveNotified;
					// An earlier notification is never lost by the refresh.
					CopyAll(master, incoming);
					master.LiveNotified = master.LiveNotified || notified;
				}
				// PreMarketRecords always gets a clone or a field copy, never the same object that
				// is in Records, so later edits to one list do not reach the other.
				ChanSelectRecord source = master ?? incoming;
				ChanSelectRecord preMaster = PreMarketRecords.FirstOrDefault(x =>
					x.Day == incoming.Day && x.Code == incoming.Code);
				if (preMaster == null) PreMarketRecords.Add(source.Clone());
				else CopyAll(preMaster, source);
			}
		}

		// Full-state copy of one record's values onto another row for the same day and code.
		internal static void CopyAll(ChanSelectRecord to, ChanSelectRecord from) {
			// Code, Day, NextDay, NextHigh, NextClose, NetClose, DailySource and Tail are not
			// copied and keep the target's values.
			if (to == null || from == null) return;
			to.Name = from.Name; to.Kind = from.Kind; to.Reason = from.Reason;
			to.EntryState = from.EntryState; to.Outcome = from.Outcome;
			to.SignalState = from.SignalState; to.SetupDay = from.SetupDay;
			to.ConfirmedAt = from.ConfirmedAt; to.BigOrderAt = from.BigOrderAt;
			to.Cutoff = from.Cutoff; to.FirstSeen = from.FirstSeen; to.Anchor = from.Anchor;
			to.AnchorPrice = from.AnchorPrice; to.Reference = from.Reference; to.Entry = from.Entry;
			to.DayClose = from.DayClose; to.Gap = from.Gap; to.VolumeRatio = from.VolumeRatio;
			to.MainNet = from.MainNet; to.PowerRatio = from.PowerRatio; to.AdjustFactor = from.AdjustFactor;
			to.BigBuy = from.BigBuy; to.BigSell = from.BigSell; to.BigNet = from.BigNet;
			to.BigThreshold = from.BigThreshold; to.BigBuyRatio = from.BigBuyRatio;
			to.BigBuyCount = from.BigBuyCount; to.BigSellCount = from.BigSellCount;
			to.Passed = from.Passed; to.Technical = from.Technical; to.HasFund = from.HasFund;
			to.KindId = from.KindId; to.FundAt = from.FundAt;
			to.MainBuild = from.MainBuild; to.BottomCatch = from.BottomCatch;
			to.Complete = from.Complete; to.Sellable = from.Sellable;
			to.SuspectedBuy1 = from.SuspectedBuy1;
			to.CloseReviewed = from.CloseReviewed; to.CloseConfirmed = from.CloseConfirmed;
			to.FormalConfirmed = from.FormalConfirmed;
			to.PreMarketCandidate = from.PreMarketCandidate;
			to.FormulaConfirmed = from.FormulaConfirmed; to.BigOrderConfirmed = from.BigOrderConfirmed;
			to.LiveConfirmed = from.LiveConfirmed; to.LiveNotified = from.LiveNotified;
			to.StructureLive = from.StructureLive;
		}

		/// <summary>
		/// Signal state and the three review flags always follow the source. The next-day outcome
		/// fields are copied only while the target is incomplete, so once Complete is true the
		/// outcome is frozen.
		/// </summary>
		internal static void CopyOutcome(ChanSelectRecord to, ChanSelectRecord from) {
			to.SignalState = from.SignalState;
			to.CloseReviewed = from.CloseReviewed; to.CloseConfirmed = from.CloseConfirmed;
			to.FormalConfirmed = from.FormalConfirmed;
			if (to.Complete) return;
			to.DayClose = from.DayClose; to.NextDay = from.NextDay; to.NextHigh = from.NextHigh;
			to.NextClose = from.NextClose; to.NetClose = from.NetClose; to.Complete = from.Complete;
			to.Sellable = from.Sellable; to.Outcome = from.Outcome;
		}
	}
}
