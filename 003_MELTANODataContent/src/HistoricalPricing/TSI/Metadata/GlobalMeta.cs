/*
 * Downloads the global metadata through a request definition and keeps three parts of it:
 * derivation rules, a time zone table and per-field lists of filter actions. LoadMetaDataAsync
 * must complete before any lookup, and every failure there raises NotSupportedException after
 * logging. TryGetTimeZone deserializes a zone on each call. IsFieldFiltered tells whether any of a
 * record's qualifier actions appears in a field's filter list.
 */
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal sealed class GlobalMeta : IGlobalMeta
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private JObject GlobalRules { get; set; }
		private Newtonsoft.Json.Linq.JObject _timeZones;
		private readonly Dictionary<string, IList<JToken>> FilterActionRules = new Dictionary<string, IList<JToken>>();
		private readonly DerivationRules _derivationRules = new DerivationRules();
		private readonly IGlobalMetaRequestDefinition _globalMetaDefinition;

		public GlobalMeta(IGlobalMetaRequestDefinition globalMetaDefinition = null)
		{
			_globalMetaDefinition = globalMetaDefinition ?? new GlobalMetaRequestDefinition();
		}

		public async Task LoadMetaDataAsync(ISession session)
		{
			var response = await _globalMetaDefinition.GetDataAsync(session).ConfigureAwait(false);

			if (!response.IsSuccess)
			{
				var msg = $"Failed to load Global Metadata database. {response.HttpStatus}";
				logger.Error(msg);
				throw new NotSupportedException(msg);
			}

			if (response.Data.Raw is JObject rules)
			{
				logger.Info("Successfully loaded the Global Metadata database.");
				GlobalRules = rules;
			}
			else
			{
				var msg = "Failed to load Global Metadata database";
				logger.Error($"{msg}. Expected Global Metadata to be a JObject");
				throw new NotSupportedException(msg);
			}

			if (!ParseMetaData())
			{
				var msg = "Failed to parse Global Metadata";
				logger.Error($"{msg}. Issues processing data.");
				throw new NotSupportedException(msg);
			}
		}

		public bool TryGetTimeZone(string timeZoneCode, out ITimeZone timezone)
		{
			timezone = null;
			// A missing code gives null here, so the method logs a warning and returns false;
			// _timeZones itself is only set by a successful load.
			var tzJsonString = _timeZones[timeZoneCode]?.ToString();

			if (tzJsonString != null)
			{
				timezone = JsonConvert.DeserializeObject<TimeZone>(tzJsonString);
			}
			else
			{
				logger.Warn("Unable to find instrument timezone code: " + timeZoneCode + " in Global Metadata.");
			}

			return timezone != null;
		}

		public bool IsFieldFiltered(string field, IList<int> qualifierActions)
		{
			List<int> actionList = qualifierActions.ToList();
			// Each action is wrapped as a long JValue and compared with the field's JSON entries;
			// for example, actions [3, 10] against a rule list [9, 10] report the field as
			// filtered, while a field with no rules never is.
			if (FilterActionRules.TryGetValue(field, out var actionRules) && actionList.Exists(action => actionRules.Contains(new JValue((long)action))))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Derivation rules and the TimeZones object are required and fail the parse when absent;
		/// FilterActionRules is optional, and non-array values under it are skipped.
		/// </summary>
		private bool ParseMetaData()
		{
			if (!_derivationRules.ParseRules(GlobalRules))
			{
				return false;
			}

			if (GlobalRules["TimeZones"] is JObject timeZones)
			{
				_timeZones = timeZones;
			}
			else
			{
				logger.Error($"Failed to extract 'TimeZones' stanza\n{GlobalRules}");
				return false;
			}

			if (GlobalRules["FilterActionRules"] is JObject filterActionRules)
			{
				foreach (var item in filterActionRules)
				{
					if (item.Value is JArray actionRules)
					{
						FilterActionRules.Add(item.Key, actionRules.ToList());
					}
				}
			}
			else
			{
				logger.Warn($"Failed to extract 'FilterActionRules' stanza\n{GlobalRules}");
			}

			logger.Info("Completed global metadata parsing");
			return true;
		}

		public IDerivationRules DerivationRules => _derivationRules;
	}
}
