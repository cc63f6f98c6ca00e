using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using NLog;


namespace MELTANO.Data.Content.HistoricalPricing.TSI.Metadata;


internal sealed class MarketRuleDateTimeField : MarketRuleField, IMarketRuleField
{
	private static readonly Logger logger = LogManager.GetCurrentClassLogger();

	private readonly bool _isDateTime;

	private readonly IList<IFidValue> _dates = new List<IFidValue>();

	private readonly IList<IFidValue> _times = new List<IFidValue>();

	public bool IsDateTime => _isDateTime;

	MarketRuleField.DateTimeType IMarketRuleField.DateTimeType => _isDateTime ? MarketRuleField.DateTimeType.DateTime : MarketRuleField.DateTimeType.None;


	public MarketRuleDateTimeField(JObject field)
		: base(field)
	{
		string text = "dateGroup";
		string text2 = "timeGroup";
		if (field[text] is JToken token && field[text2] is JToken token2)
		{
			ParseField(token, _dates, text);
			ParseField(token2, _times, text2);
			// Only COLLECT_DATETIME and DATETIME are flagged as date-time; other names parse the
			// same way but report None.
			_isDateTime = base.Field == "COLLECT_DATETIME" || base.Field == "DATETIME";
		}
		else
		{
			logger.Warn($"Failed to extract keys: '{text}' and/or '{text2}' from rule: {field}");
		}
	}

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
	/// The date part comes from the first date candidate that resolves and the time part from the
	/// first time candidate; with no time the result is midnight UTC, and with no date the result
	/// is null.
	/// </summary>
	public JValue GenerateValue(ISummarizer summarizer, System.Action<int> qualifierCb = null)
	{
		System.DateTime? dateTime;
		if ((dateTime = GenerateFieldValue(summarizer, _dates)).HasValue)
		{
			System.DateTime valueOrDefault = dateTime.GetValueOrDefault();
			System.DateTime? dateTime2 = GenerateFieldValue(summarizer, _times);
			if (dateTime2.HasValue)
			{
				System.DateTime valueOrDefault2 = dateTime2.GetValueOrDefault();
				return new JValue(new System.DateTime(valueOrDefault.Year, valueOrDefault.Month, valueOrDefault.Day, valueOrDefault2.Hour, valueOrDefault2.Minute, valueOrDefault2.Second, valueOrDefault2.Millisecond, DateTimeKind.Utc));
			}
			return new JValue(new System.DateTime(valueOrDefault.Year, valueOrDefault.Month, valueOrDefault.Day, 0, 0, 0, DateTimeKind.Utc));
		}
		return null;
	}

	private static System.DateTime? GenerateFieldValue(ISummarizer summarizer, IList<IFidValue> values)
	{
		foreach (IFidValue value in values)
		{
			JValue jValue = value.EvalulateValue(summarizer);
			if (jValue != null)
			{
				// Strings and dates are converted to UTC; any other token is read as milliseconds
				// since midnight.
				return jValue.Type switch
				{
					JTokenType.String => ConvertToDateTime(jValue.ToObject<System.DateTime>()), 
					JTokenType.Date => ConvertToDateTime(jValue.ToObject<System.DateTime?>()), 
					_ => new System.DateTime?(NormalizeTimeInMillisec(jValue)), 
				};
			}
		}
		return null;
	}

	private static System.DateTime? ConvertToDateTime(System.DateTime? datetime)
	{
		if (datetime.HasValue)
		{
			System.DateTime valueOrDefault = datetime.GetValueOrDefault();
			// Unspecified kinds are treated as already UTC, not as local time.
			return valueOrDefault.Kind switch
			{
				DateTimeKind.Unspecified => System.DateTime.SpecifyKind(valueOrDefault, DateTimeKind.Utc), 
				DateTimeKind.Local => valueOrDefault.ToUniversalTime(), 
				_ => valueOrDefault, 
			};
		}
		return datetime;
	}

	/// <summary>
	/// Only the time of day matters; the date 2000-01-01 is a fixed carrier. For example, 45296789
	/// ms gives 12:34:56.789.
	/// </summary>
	private static System.DateTime NormalizeTimeInMillisec(JValue time)
	{
		int num = time.ToObject<int>();
		int num2 = num / 1000;
		int num3 = num2 / 60;
		int num4 = num3 / 60;
		// Hours wrap at 24, so a value past a full day keeps only its time-of-day part.
		int hour = num4 % 24;
		int minute = num3 % 60;
		int second = num2 % 60;
		int millisecond = num % 1000;
		return new System.DateTime(2000, 1, 1, hour, minute, second, millisecond, DateTimeKind.Utc);
	}
}
