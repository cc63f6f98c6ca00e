/*
 * Turns an instrument's field assignment rules into time-series records. The constructor builds
 * one market rule per JSON assignment according to its _type and groups the rules under their
 * target field name, keeping input order. AssignFields then walks every group and picks one rule
 * per field. It appends that rule's value to a record created on the first value, gathers
 * qualifier texts and qualifier actions, and finally attaches these to the record. The record is
 * null when no rule yields a value.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using static MELTANO.Data.Content.HistoricalPricing.HistoricalPricing;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal class FieldAssignments : IFieldAssignments
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private readonly Rules.TsRecordType _recordType;
		private readonly Dictionary<string, IList<IMarketRuleField>> _rulesDict = new Dictionary<string, IList<IMarketRuleField>>();
		private readonly List<string> _qualifiers = new List<string>();
		/// <summary>
		/// Working lists for a single AssignFields call; they are cleared at its start and rebuilt
		/// on each call.
		/// </summary>
		private readonly List<int> _qualifierActions = new List<int>();

		public FieldAssignments(IInstrumentMeta metadata, JArray fieldAssignments, Rules.TsRecordType recordType)
		{
			_recordType = recordType;
			foreach (var assignment in fieldAssignments)
			{
				if (!(assignment is JObject field))
					continue;

				var marketRuleField = DefineField(metadata, field);
				if (marketRuleField != null)
				{
					if (_rulesDict.TryGetValue(marketRuleField.Field, out var marketRuleList))
					{
						marketRuleList.Add(marketRuleField);
					}
					else
					{
						marketRuleList = new List<IMarketRuleField> { marketRuleField };
						_rulesDict.Add(marketRuleField.Field, marketRuleList);
					}
				}
			}
		}

		/// <summary>
		/// Returns null for a missing or unrecognised _type, and the constructor then skips that
		/// assignment.
		/// </summary>
		private static IMarketRuleField DefineField(IInstrumentMeta metadata, JObject field)
		{
			IMarketRuleField marketRuleField = null;

			if (field["_type"] is JValue type)
			{
				switch (type.ToString())
				{
					case "value":
						marketRuleField = new MarketRuleValueField(metadata, field);
						break;
					case "map_by_meta_data":
						marketRuleField = new MarketRuleMetadataField(metadata, field);
						break;
					case "calculate_time":
						marketRuleField = new MarketRuleDateTimeField(field);
						break;
					case "calculate_date":
						marketRuleField = new MarketRuleDateField(field);
						break;
					case "calculate_mid":
						marketRuleField = new MarketRuleCalcMidField(field);
						break;
					case "calculate_multiple":
						marketRuleField = new MarketRuleCalcMultiField(field);
						break;
					case "calculate_volume_from_cummulative":
						marketRuleField = new MarketRuleCalcVolumeCumulativeField(field);
						break;
					case "calculate_volume_trade_then_cummulative":
						marketRuleField = new MarketRuleCalcVolumeTradeCumulativeField(field);
						break;
					default:
						logger.Warn($"Encountered unknown or not yet implemented 'fieldAssignment' rule: {type}.  Ignoring.");
						break;
				}
			}
			return marketRuleField;
		}

		public bool TryGetMarketRules(string field, out IList<IMarketRuleField> rules)
		{
			return _rulesDict.TryGetValue(field, out rules);
		}

		public ITSRecord AssignFields(ISummarizer summarizer, IList<string> qualifierFacts, string annotation)
		{
			ITSRecord record = null;
			_qualifiers.Clear();
			_qualifierActions.Clear();

			void processField(IList<IMarketRuleField> fieldList)
			{
				bool priceVolumeEmpty = true;
				// Walks the group from last to first and stops at the first rule whose source
				// field exists and yields a non-null value, so a later rule in the JSON takes
				// priority over earlier ones for the same field.
				for (int index = fieldList.Count - 1; index >= 0; index--)
				{
					var field = fieldList[index];
					if (summarizer.HistoricalFieldExists(field) || summarizer.DefinitionFieldExists(field))
					{
						var jValue = field.GenerateValue(summarizer);
						if (jValue != null)
						{
							if (record == null)
							{
								// The record is created lazily with the summarizer's current
								// timestamp and sequence number, so a call where no field has a
								// value produces no record.
								record = new TSRecord(this, annotation, summarizer.CurrentTimestamp, summarizer.MsgSeqNumber, _recordType);
							}
							ConcatenateQualifierFields(record, field, jValue);
							priceVolumeEmpty = false;
						}
					}

					// Runs for each rule visited, including the chosen one before the loop breaks,
					// so qualifier actions can come from rules whose own value was null.
					SetQualifierActions(summarizer, qualifierFacts, field);

					// Choose highest sorted MarketRuleField with valid source field.
					if (!priceVolumeEmpty)
					{
						break;
					}
				}
			}

			var fieldRules = _rulesDict.Select(rulefield => rulefield.Value);
			foreach (var fieldList in fieldRules)
			{
				processField(fieldList);
			}

			AppendQualifierActionsTo(record);
			return record;
		}

		private void ConcatenateQualifierFields(ITSRecord record, IMarketRuleField rule, JValue value)
		{
			if (rule.IsQualifier)
			{
				// Qualifier rules do not become record fields; their text is collected and later
				// joined, so qualifiers A and B become "A;B".
				_qualifiers.Add(value.ToString());
			}
			else
			{
				record.Append(rule, value);
			}
		}

		private static readonly List<int> NoPriceVolumeQualifierFilterAction = new List<int>
		{
			9,
			10,
			11
		};

		/// <summary>
		/// Only fields listed in qualifierFacts, and only when the processor applies qualifier
		/// filtering, report actions through the callback. Action 0 and duplicates are ignored.
		/// With exactly the normal session every action is kept. With no sessions, or with pre or
		/// post sessions, the actions in NoPriceVolumeQualifierFilterAction are dropped, and any
		/// other session set keeps none.
		/// </summary>
		private void SetQualifierActions(ISummarizer summarizer, IList<string> qualifierList, IMarketRuleField rule)
		{
			if (qualifierList.Contains(rule.Field) && summarizer.Processor.ApplyQualifierFiltering)
			{
				rule.GenerateValue(summarizer, (int action) =>
				{
					if (action == 0)
					{
						return;
					}

					if (_qualifierActions.Contains(action))
					{
						return;
					}

					if (SessionIsExactlyNormal(summarizer))
					{
						_qualifierActions.Add(action);
					}
					else if (SessionIsNotExactlyNormal(summarizer) && IsNotFiltered(action))
					{
						_qualifierActions.Add(action);
					}
				});
			}
		}

		private void AppendQualifierActionsTo(ITSRecord record)
		{
			// No record means no field produced a value, so the collected qualifiers and actions
			// are discarded.
			if (record == null)
				return;

			if (_qualifiers.Count > 0)
			{
				record.Append("QUALIFIERS", new JValue(string.Join(";", _qualifiers.ToList())));
			}

			if (_qualifierActions.Count > 0)
			{
				// The record takes a copy, so the next AssignFields call leaves its actions alone.
				record.QualifierActions = new List<int>(_qualifierActions);
			}
		}

		private static bool SessionIsExactlyNormal(ISummarizer summarizer)
		{
			return summarizer.Processor.Sessions != null
				&& summarizer.Processor.Sessions.Length == 1
				&& summarizer.Processor.Sessions.Contains(Sessions.normal);
		}
		private static bool SessionIsNotExactlyNormal(ISummarizer summarizer)
		{
			return summarizer.Processor.Sessions == null
				|| summarizer.Processor.Sessions.Contains(Sessions.pre)
				|| summarizer.Processor.Sessions.Contains(Sessions.post);
		}

		private static bool IsNotFiltered(int action)
		{
			return !NoPriceVolumeQualifierFilterAction.Contains(action);
		}

		internal int GetQualifierActionsCount() => _qualifierActions.Count;
	}
}
