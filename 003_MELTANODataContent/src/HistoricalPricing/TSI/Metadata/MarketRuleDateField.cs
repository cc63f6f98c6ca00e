/*
 * Collects one or more date value rules from the dateGroup entry of a market rule. It returns the
 * first one that evaluates to non-null for the current summarizer, trying them in the order they
 * were parsed.
 */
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
	/// Only a field named DATE reports the Date type. Any other name reports None, even though the
	/// class still yields dates.
	/// </summary>
	MarketRuleField.DateTimeType IMarketRuleField.DateTimeType => base.Field switch
	{
		"DATE" => MarketRuleField.DateTimeType.Date, 
		_ => MarketRuleField.DateTimeType.None, 
	};

	public MarketRuleDateField(JObject field)
		: base(field)
	{
		string dateGroupKey = "dateGroup";
		if (field[dateGroupKey] is JToken dateGroup)
		{
			ParseField(dateGroup, _dates, dateGroupKey);
		}
		else
		{
			logger.Warn($"Failed to extract key: '{dateGroupKey}' from rule: {field}");
		}
	}

	/// <summary>
	/// Accepts a single object or an array of objects, each holding a value object. Entries without
	/// one are skipped without a warning, and any other token type is logged.
	/// </summary>
	private static void ParseField(JToken token, IList<IFidValue> list, string key)
	{
		switch (token)
		{
			case JObject jObject:
				if (jObject["value"] is JObject valueRule)
				{
					list.Add(new FidValue(valueRule));
				}
				break;
			case JArray jArray:
			{
				foreach (JToken item in jArray)
				{
					if (item["value"] is JObject itemValueRule)
					{
						list.Add(new FidValue(itemValueRule));
					}
				}
				break;
			}
			default:
				logger.Warn($"Failed to extract key: '{key}'.  Unexpected type. {token}");
				break;
		}
	}

	public JValue GenerateValue(ISummarizer summarizer, System.Action<int> qualifierCb = null)
	{
		foreach (IFidValue date in _dates)
		{
			JValue evaluated = date.EvalulateValue(summarizer);
			if (evaluated != null)
			{
				return evaluated;
			}
		}
		return null;
	}
}
