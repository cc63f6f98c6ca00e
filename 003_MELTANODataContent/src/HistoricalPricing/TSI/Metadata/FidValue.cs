/*
 * Describes one value operand of a market rule, built from a JSON object whose type picks the
 * source: a constant, a field looked up by fid, a capture timestamp, a sequence number or the
 * instrument. EvalulateValue reads the chosen source from the summarizer's current, previous or
 * cached data. It returns a JValue, or null when nothing is found.
 */
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata
{
	internal class FidValue : IFidValue
	{
		private readonly object _constantValue;

		public FidValue(JObject value)
		{
			// Without a type, the object keeps its default Type and has no constant or field
			// entry.
			if (!(value["type"] is JValue type))
			{
				return;
			}
			Type = type.ToObject<MarketRuleValueType>();

			if (Type == MarketRuleValueType.Constant)
			{
				if (value["value"] is JValue jValue)
				{
					_constantValue = jValue.Value;
				}
			}
			else
			{
				// Any non-constant type tries to resolve a fid here; a missing or unknown fid
				// leaves FidEntry null.
				if (value["fid"] is JValue fid && Rules.FidDictionary.TryGetValue(fid.ToObject<int>(), out IFidEntry fidEntry))
				{
					FidEntry = fidEntry;
				}
			}
		}

		public IFidEntry FidEntry { get; }
		public MarketRuleValueType Type { get; }

		public JValue EvalulateValue(ISummarizer summarizer, bool acceptNull = false)
		{
			JValue value = null;

			switch (Type)
			{
				case MarketRuleValueType.FidCurrent:
					value = ProcessFidCurrent(summarizer, value);
					break;

				case MarketRuleValueType.FidPrevious:
					value = ProcessFidPrevious(summarizer, value);
					break;

				case MarketRuleValueType.FidLatest:
					value = ProcessFidLatest(summarizer, value);
					break;

				case MarketRuleValueType.Constant:
					value = (dynamic)_constantValue == null ? JValue.CreateNull() : new JValue((dynamic)_constantValue);
					break;

				case MarketRuleValueType.CaptureTimestampMessage:
					if (summarizer.CurrentData != null && summarizer.CurrentData.TryGetValue("_CURRENT_DATETIME_", out object captureTime))
					{
						value = new JValue(captureTime);
					}
					break;

				case MarketRuleValueType.RTLMessage:
					value = summarizer.SeqNumber;
					break;

				case MarketRuleValueType.RICRecord:
					value = new JValue(summarizer.Processor.Instrument);
					break;
			}

			// A JSON null result becomes a C# null unless acceptNull is set, so callers see the
			// same outcome for a null field as for an absent one.
			if (value != null && value.Type == JTokenType.Null)
			{
				if (!acceptNull)
				{
					return null;
				}
			}
			return value;
		}

		private JValue ProcessFidCurrent(ISummarizer summarizer, JValue value)
		{
			if (summarizer.CurrentData != null)
			{
				if (summarizer.CurrentData.TryGetValue(FidEntry?.Name, out object fidValue))
				{
					value = new JValue(fidValue);
				}
			}
			return value;
		}

		private JValue ProcessFidPrevious(ISummarizer summarizer, JValue value)
		{
			if (summarizer.CurrentData != null)
			{
				// The previous value is returned only when the field is also present in the
				// current update; otherwise the result stays null.
				if (summarizer.CurrentData.TryGetValue(FidEntry?.Name, out object _) && summarizer.PrevData != null)
				{
					if (summarizer.PrevData.TryGetValue(FidEntry?.Name, out object fidValue))
					{
						value = new JValue(fidValue);
					}
				}
			}
			return value;
		}

		/// <summary>
		/// Falls back through current, previous and cached data and returns the first hit; for
		/// example, a field absent now but present in previous data yields the previous value.
		/// </summary>
		private JValue ProcessFidLatest(ISummarizer summarizer, JValue value)
		{
			if (summarizer.CurrentData != null)
			{
				if (summarizer.CurrentData.TryGetValue(FidEntry?.Name, out object fidValue))
				{
					value = new JValue(fidValue);
					return value;
				}
			}

			if (summarizer.PrevData != null)
			{
				if (summarizer.PrevData.TryGetValue(FidEntry?.Name, out object fidValue))
				{
					value = new JValue(fidValue);
					return value;
				}
			}

			if (summarizer.CachedData != null)
			{
				if (summarizer.CachedData.TryGetValue(FidEntry?.Name, out object fidValue))
				{
					value = new JValue(fidValue);
				}
			}

			return value;
		}

		public override string ToString() => $"{"FidValue"} (FidEntry: [{FidEntry}] Type: [{Type}] Constant: [{_constantValue}])";
	}
}
