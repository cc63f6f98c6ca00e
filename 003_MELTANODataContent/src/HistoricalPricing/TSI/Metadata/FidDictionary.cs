/*
 * Builds two lookup tables from JSON supplied by a data provider: field ids mapped to
 * name-and-type entries, and field ids mapped to enum entries. LoadDictionaryAsync fills the field
 * table first and the enum table second. Each load hands a parse callback to the provider and must
 * finish before TryGetValue or TryGetEnum can find anything. A table that is already filled is not
 * reloaded, and a table still empty after its load raises InvalidOperationException.
 */
using MELTANO.Data.Content.HistoricalPricing.TSI.Metadata.Dictionaries;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal sealed class FidDictionary : IFidDictionary
	{
		private readonly Dictionary<int, IFidEntry> _fidEntries = new Dictionary<int, IFidEntry>();
		private readonly Dictionary<int, IEnumEntry> _enumEntries = new Dictionary<int, IEnumEntry>();
		private readonly IFidDefinition _dataProvider;
		/// <summary>
		/// Message for a malformed field dictionary, set by ParseFidData and used as the exception
		/// text when a load leaves a table empty.
		/// </summary>
		private string _err;

		public FidDictionary(IFidDefinition dataProvider = null)
		{
			_dataProvider = dataProvider ?? new FidDefinition();
		}

		public async Task LoadDictionaryAsync()
		{
			await LoadFidEntriesAsync().ConfigureAwait(false);
			await LoadEnumEntriesAsync().ConfigureAwait(false);
		}

		public bool TryGetValue(int fid, out IFidEntry entry)
		{
			return _fidEntries.TryGetValue(fid, out entry);
		}

		/// <summary>
		/// Two-step lookup: finds the enum entry registered for the field id, then asks it for the
		/// text of the numeric id; it returns false with null output when either step misses.
		/// </summary>
		public bool TryGetEnum(int fid, int id, out string value)
		{
			IEnumEntry entry;
			if (_enumEntries.TryGetValue(fid, out entry))
			{
				return entry.TryGetValue(id, out value);
			}
			value = null;
			return false;
		}

		private async Task LoadFidEntriesAsync()
		{
			if (_fidEntries.Count != 0)
				return;

			await _dataProvider.LoadFidEntriesAsync(ParseFidData).ConfigureAwait(false);

			if (_fidEntries.Count == 0)
				throw new InvalidOperationException(_err);
		}

		private async Task LoadEnumEntriesAsync()
		{
			if (_enumEntries.Count != 0)
				return;

			await _dataProvider.LoadEnumEntriesAsync(ParseEnumData).ConfigureAwait(false);

			if (_enumEntries.Count == 0)
				throw new InvalidOperationException(_err);
		}

		private void ParseFidData(JObject dict)
		{
			var path = "Series.Entries";
			var entries = dict.SelectToken(path) as JArray;
			if (entries != null)
			{
				foreach (var dictEntry in entries)
				{
					// Entries lacking FID data, NAME or RWFTYPE are skipped rather than failing
					// the load.
					var fid = dictEntry.SelectToken("Elements.FID.Data") as JValue;
					if (fid == null)
					{
						continue;
					}
					var name = dictEntry.SelectToken("Elements.NAME") as JValue;
					if (name == null)
					{
						continue;
					}

					var type = dictEntry.SelectToken("Elements.RWFTYPE") as JValue;
					if (type == null)
					{
						continue;
					}
					var val = fid.ToObject<int>();
					// Dictionary.Add throws on a repeated key, so a dictionary listing the same
					// FID twice fails the load.
					_fidEntries.Add(val, new FidEntry(val, name.ToString(), type.ToObject<int>()));
				}
				return;
			}

			_err = $"Failed to retrieve data dictionary for blended historical data - malformed dictionary. {path} not found.";
			logger.Error($"{_err}\n{dict}");
		}

		private void ParseEnumData(JObject json)
		{
			var entries = json.SelectToken("Series.Entries") as JArray;
			if (entries != null)
			{
				foreach (var entry in entries)
				{
					var fids = entry.SelectToken("Elements.FIDS.Data.Data") as JArray;
					if (fids != null)
					{
						// One EnumEntry is built per dictionary entry and shared by every fid in
						// its FIDS list; if a fid is already registered, the first entry wins.
						var enumEntry = new EnumEntry(entry);

						foreach (var fid in fids)
						{
							var val = fid.ToObject<int>();
							if (!_enumEntries.ContainsKey(val))
							{
								_enumEntries.Add(val, enumEntry);
							}
						}
					}
				}
			}
		}
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
	}
}
