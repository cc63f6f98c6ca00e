using Newtonsoft.Json.Linq;
using NLog;


namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;


internal sealed class MarketRuleCalcVolumeTradeCumulativeField : MarketRuleField, IMarketRuleField
{
	private static readonly Logger logger = LogManager.GetCurrentClassLogger();

	public IFidValue CumulativeVolume { get; }

	public IFidValue TradeVolume { get; }

	MarketRuleField.DateTimeType IMarketRuleField.DateTimeType => MarketRuleField.DateTimeType.None;


	public MarketRuleCalcVolumeTradeCumulativeField(JObject field)
		: base(field)
	{
		string text = "cummulativeVolume";
		string text2 = "tradeVolume";
		if (field[text] is JObject jObject && field[text2] is JObject jObject2)
		{
			CumulativeVolume = new FidValue(jObject);
			TradeVolume = new FidValue(jObject2);
		}
		else
		{
			logger.Warn($"Failed to extract keys: '{text}' and/or '{text2}' from rule: {field}");
		}
	}

	public JValue GenerateValue(ISummarizer summarizer, System.Action<int> qualifierCb = null)
	{
		JValue jValue = null;
		// Both operands are evaluated before branching because each one also feeds the running
		// total below.
		JValue jValue2 = CumulativeVolume.EvalulateValue(summarizer);
		JValue jValue3 = TradeVolume.EvalulateValue(summarizer);
		int num = ((summarizer.PrevCumulativeVolume != null) ? summarizer.PrevCumulativeVolume.ToObject<int>() : 0);
		// An explicit trade volume takes precedence; otherwise the change in the cumulative total
		// is used, counting from zero when no prior total exists.
		if (jValue3 != null)
		{
			jValue = jValue3;
		}
		else if (jValue2 != null)
		{
			int value = jValue2.ToObject<int>() - num;
			jValue = new JValue(value);
		}
		if (jValue2 != null)
		{
			summarizer.PrevCumulativeVolume = jValue2;
		}
		else if (jValue3 != null)
		{
			// Without a cumulative value, the running total advances by the trade volume so that
			// later differences stay consistent, e.g. previous 1000 plus trade 200 gives 1200.
			int value2 = jValue3.ToObject<int>() + num;
			summarizer.PrevCumulativeVolume = new JValue(value2);
		}
		return jValue;
	}
}
