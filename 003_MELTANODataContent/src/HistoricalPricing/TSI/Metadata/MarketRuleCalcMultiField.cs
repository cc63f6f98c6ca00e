/*
 * Reads two value rules from a market rule JSON object and returns the product of their evaluated
 * values as a double, or null when either one evaluates to null. A missing or non-object key only
 * produces a logged warning.
 */
using Newtonsoft.Json.Linq;
using System;
using NLog;


namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;


internal sealed class MarketRuleCalcMultiField : MarketRuleField, IMarketRuleField
{
	private readonly FidValue _value1;

	private readonly FidValue _value2;

	private static readonly Logger logger = LogManager.GetCurrentClassLogger();

	MarketRuleField.DateTimeType IMarketRuleField.DateTimeType => MarketRuleField.DateTimeType.None;


	public MarketRuleCalcMultiField(JObject field)
		: base(field)
	{
		string value1Key = "value1";
		string value2Key = "value2";
		if (field[value1Key] is JObject value1Rule && field[value2Key] is JObject value2Rule)
		{
			_value1 = new FidValue(value1Rule);
			_value2 = new FidValue(value2Rule);
		}
		else
		{
			logger.Warn($"Failed to extract keys: '{value1Key}' and/or '{value2Key}' from rule: {field}");
		}
	}

	public JValue GenerateValue(ISummarizer summarizer, Action<int> qualifierCb = null)
	{
		JValue first = _value1.EvalulateValue(summarizer);
		if (first != null)
		{
			JValue second = _value2.EvalulateValue(summarizer);
			if (second != null)
			{
				// No rounding is applied here, unlike the mid calculation. For example, 2.5 and 4
				// give 10.0.
				return new JValue(first.ToObject<double>() * second.ToObject<double>());
			}
		}
		return null;
	}
}
