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
		string text = "value1";
		string text2 = "value2";
		// When either key is missing or not an object, the fields remain null and only a warning
		// is logged.
		if (field[text] is JObject jObject && field[text2] is JObject jObject2)
		{
			_value1 = new FidValue(jObject);
			_value2 = new FidValue(jObject2);
		}
		else
		{
			logger.Warn($"Failed to extract keys: '{text}' and/or '{text2}' from rule: {field}");
		}
	}

	/// <summary>
	/// Product of the two evaluated values as a double, or null when either evaluates to null.
	/// </summary>
	public JValue GenerateValue(ISummarizer summarizer, Action<int> qualifierCb = null)
	{
		JValue jValue = _value1.EvalulateValue(summarizer);
		if (jValue != null)
		{
			JValue jValue2 = _value2.EvalulateValue(summarizer);
			if (jValue2 != null)
			{
				return new JValue(jValue.ToObject<double>() * jValue2.ToObject<double>());
			}
		}
		return null;
	}
}
