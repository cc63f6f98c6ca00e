/*
 * Derives a per-record volume that prefers a direct trade volume and falls back to the change in
 * cumulative volume. It also keeps a running cumulative total on the shared summarizer from call
 * to call.
 */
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
		string cumulativeVolumeKey = "cummulativeVolume";
		string tradeVolumeKey = "tradeVolume";
		if (field[cumulativeVolumeKey] is JObject cumulativeVolumeRule && field[tradeVolumeKey] is JObject tradeVolumeRule)
		{
			CumulativeVolume = new FidValue(cumulativeVolumeRule);
			TradeVolume = new FidValue(tradeVolumeRule);
		}
		else
		{
			logger.Warn($"Failed to extract keys: '{cumulativeVolumeKey}' and/or '{tradeVolumeKey}' from rule: {field}");
		}
	}

	public JValue GenerateValue(ISummarizer summarizer, System.Action<int> qualifierCb = null)
	{
		JValue volume = null;
		JValue cumulativeVolume = CumulativeVolume.EvalulateValue(summarizer);
		JValue tradeVolume = TradeVolume.EvalulateValue(summarizer);
		// With no earlier cumulative value the baseline is 0, so the first cumulative reading is
		// returned in full as the volume.
		int prevCumulativeVolume = ((summarizer.PrevCumulativeVolume != null) ? summarizer.PrevCumulativeVolume.ToObject<int>() : 0);
		if (tradeVolume != null)
		{
			volume = tradeVolume;
		}
		else if (cumulativeVolume != null)
		{
			int volumeChange = cumulativeVolume.ToObject<int>() - prevCumulativeVolume;
			volume = new JValue(volumeChange);
		}
		// A reported cumulative value replaces the stored total. Otherwise the trade volume is
		// added to the total, so later differences stay consistent. For example, a stored 100 and
		// a trade of 20 with no cumulative value give a volume of 20 and a stored 120. When
		// neither value is present, null is returned and the state is unchanged.
		if (cumulativeVolume != null)
		{
			summarizer.PrevCumulativeVolume = cumulativeVolume;
		}
		else if (tradeVolume != null)
		{
			int runningTotal = tradeVolume.ToObject<int>() + prevCumulativeVolume;
			summarizer.PrevCumulativeVolume = new JValue(runningTotal);
		}
		return volume;
	}
}
