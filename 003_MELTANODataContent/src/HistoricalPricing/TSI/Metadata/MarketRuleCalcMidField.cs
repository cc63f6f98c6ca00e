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
		string text = "value1";
		string text2 = "value2";
		// Both keys must be JSON objects; otherwise only a warning is logged and Value1 and Value2
		// stay null.
		if (field[text] is JObject jObject && field[text2] is JObject jObject2)
		{
			Value1 = new FidValue(jObject);
			Value2 = new FidValue(jObject2);
		}
		else
		{
			logger.Warn($"Failed to extract keys: '{text}' and/or '{text2}' from rule: {field}");
		}
	}

	/// <summary>
	/// Yields null when either operand evaluates to null, so a mid is produced only when both sides
	/// are present.
	/// </summary>
	public JValue GenerateValue(ISummarizer summarizer, Action<int> qualifierCb = null)
	{
		JValue jValue = Value1.EvalulateValue(summarizer);
		if (jValue != null)
		{
			JValue jValue2 = Value2.EvalulateValue(summarizer);
			if (jValue2 != null)
			{
				// Mean rounded to five decimals, e.g. bid 1.234561 and ask 1.234579 give 1.23457.
				double value = Math.Round((jValue.ToObject<double>() + jValue2.ToObject<double>()) / 2d, 5);
				return new JValue(value);
			}
		}
		return null;
	}
        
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
