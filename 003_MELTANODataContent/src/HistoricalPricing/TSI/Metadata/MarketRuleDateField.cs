using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using NLog;


namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;


internal sealed class MarketRuleDateField : MarketRuleField, IMarketRuleField
{
	private static readonly Logger logger = LogManager.GetCurrentClassLogger();

	private readonly IList<IFidValue> _dates = new List<IFidValue>();

	/// <summary>
	/// Only the "DATE" field reports a Date type; every other field name reports None.
	/// </summary>
	MarketRuleField.DateTimeType IMarketRuleField.DateTimeType => base.Field switch
	{
		"DATE" => MarketRuleField.DateTimeType.Date, 
		_ => MarketRuleField.DateTimeType.None, 
	};

	public MarketRuleDateField(JObject field)
		: base(field)
	{
		string text = "dateGroup";
		if (field[text] is JToken token)
		{
			ParseField(token, _dates, text);
		}
		else
		{
			logger.Warn($"Failed to extract key: '{text}' from rule: {field}");
		}
	}

	/// <summary>
	/// Accepts either one object or an array of objects, each holding a "value" object; entries
	/// without it are skipped without a warning.
	/// </summary>
	private static void ParseField(JToken token, IList<IFidValue> list, string key)
	{
		switch (token)
		{
			case JObject jObject:
				if (jObject["value"] is JObject value)
				{
					list.Add(new FidValue(value));
				}
				break;
			case JArray jArray:
			{
				foreach (JToken item in jArray)
				{
					if (item["value"] is JObject value2)
					{
						list.Add(new FidValue(value2));
					}
				}
				break;
			}
			default:
				logger.Warn($"Failed to extract key: '{key}'.  Unexpected type. {token}");
				break;
		}
	}

	/// <summary>
	/// Candidates are tried in rule order, and the first value that is not null wins.
	/// </summary>
	public JValue GenerateValue(ISummarizer summarizer, System.Action<int> qualifierCb = null)
	{
		foreach (IFidValue date in _dates)
		{
			JValue jValue = date.EvalulateValue(summarizer);
			if (jValue != null)
			{
				return jValue;
			}
		}
		return null;
	}
}
