/*
 * Reads two value rules from a market rule JSON object and returns the average of their evaluated
 * values, rounded to five decimal places. If either key is missing or is not an object, the
 * constructor only logs a warning and leaves both values unset.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using NLog;


namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;


internal sealed class MarketRuleCalcMidField : MarketRuleField, IMarketRuleField
{
	private static readonly Logger logger = LogManager.GetCurrentClassLogger();

	public FidValue Value1 { get; }

	public FidValue Value2 { get; }

	MarketRuleField.DateTimeType IMarketRuleField.DateTimeType => MarketRuleField.DateTimeType.None;


	public MarketRuleCalcMidField(JObject field)
		: base(field)
	{
		string value1Key = "value1";
		string value2Key = "value2";
		if (field[value1Key] is JObject value1Rule && field[value2Key] is JObject value2Rule)
		{
			Value1 = new FidValue(value1Rule);
			Value2 = new FidValue(value2Rule);
		}
		else
		{
			logger.Warn($"Failed to extract keys: '{value1Key}' and/or '{value2Key}' from rule: {field}");
		}
	}

	public JValue GenerateValue(ISummarizer summarizer, Action<int> qualifierCb = null)
	{
		// The second value is evaluated only when the first is non-null, and a null from either
		// one yields null. For example, 101.25 and 101.30 give 101.275.
		JValue first = Value1.EvalulateValue(summarizer);
		if (first != null)
		{
			JValue second = Value2.EvalulateValue(summarizer);
			if (second != null)
			{
				double mid = Math.Round((first.ToObject<double>() + second.ToObject<double>()) / 2d, 5);
				return new JValue(mid);
			}
		}
		return null;
	}
        
	/// <summary>
	/// Produces a multi-line text dump of the field name, the qualifier flag and both value rules.
	/// </summary>
	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.AppendLine("{ MarketRuleCalcMidField");
		stringBuilder.AppendLine("\tField: " + base.Field);
		stringBuilder.AppendLine($"\tIsQualifier: {base.IsQualifier}");
		stringBuilder.AppendLine($"\tValue1: {Value1}");
		stringBuilder.AppendLine($"\tValue2: {Value2}");
		stringBuilder.AppendLine("}");
		return stringBuilder.ToString();
	}
}
