/*
 * Turns a cumulative volume reading into a per-record volume by subtracting the previous
 * cumulative value held on the shared summarizer, then stores the new reading there. The result
 * therefore depends on call order, because each call changes the summarizer's state.
 */
using Newtonsoft.Json.Linq;
using NLog;


namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;


internal sealed class MarketRuleCalcVolumeCumulativeField : MarketRuleField, IMarketRuleField
{
	private readonly FidValue _value;

	private static readonly Logger logger = LogManager.GetCurrentClassLogger();

	MarketRuleField.DateTimeType IMarketRuleField.DateTimeType => MarketRuleField.DateTimeType.None;


	public MarketRuleCalcVolumeCumulativeField(JObject field)
		: base(field)
	{
		string cumulativeVolumeKey = "cummulativeVolume";
		if (!(field?[cumulativeVolumeKey] is JObject cumulativeVolumeRule))
		{
			logger.Warn($"Failed to extract '{cumulativeVolumeKey}' from rule: {field}");
		}
		else
		{
			_value = new FidValue(cumulativeVolumeRule);
		}
	}

	public JValue GenerateValue(ISummarizer summarizer, System.Action<int> qualifierCb = null)
	{
		JValue volume = null;
		JValue cumulativeVolume = _value.EvalulateValue(summarizer);
		if (cumulativeVolume != null)
		{
			// The first reading has no predecessor, so null is returned while PrevCumulativeVolume
			// is still seeded. For example, readings 100 then 130 give null, then 30.
			if (summarizer.PrevCumulativeVolume != null)
			{
				int volumeChange = cumulativeVolume.ToObject<int>() - summarizer.PrevCumulativeVolume.ToObject<int>();
				volume = new JValue(volumeChange);
			}
			summarizer.PrevCumulativeVolume = cumulativeVolume;
		}
		return volume;
	}
}
