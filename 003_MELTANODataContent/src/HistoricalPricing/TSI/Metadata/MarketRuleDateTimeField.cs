/*
 * Builds a UTC timestamp from separate date and time value rules, trying each group in order until
 * one evaluates to non-null. The date part is required. The time may come back as a date-like
 * value or as milliseconds since midnight, and only its clock fields are kept.
 */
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
		string dateGroupKey = "dateGroup";
		string timeGroupKey = "timeGroup";
		if (field[dateGroupKey] is JToken dateGroup && field[timeGroupKey] is JToken timeGroup)
		{
			ParseField(dateGroup, _dates, dateGroupKey);
			ParseField(timeGroup, _times, timeGroupKey);
			// Only COLLECT_DATETIME or DATETIME mark this as a date-time. When either group key is
			// missing, the flag stays false.
			_isDateTime = base.Field == "COLLECT_DATETIME" || base.Field == "DATETIME";
		}
		else
		{
			logger.Warn($"Failed to extract keys: '{dateGroupKey}' and/or '{timeGroupKey}' from rule: {field}");
		}
	}

	/// <summary>
	/// Accepts a single object or an array of objects holding value. Other token types are logged
	/// and add nothing.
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
		System.DateTime? date;
		if ((date = GenerateFieldValue(summarizer, _dates)).HasValue)
		{
			System.DateTime day = date.GetValueOrDefault();
			System.DateTime? time = GenerateFieldValue(summarizer, _times);
			// Without a time, the result is midnight UTC on the found date. A time of 34200000 ms
			// gives 09:30:00.000 on that day.
			if (time.HasValue)
			{
				System.DateTime timeOfDay = time.GetValueOrDefault();
				return new JValue(new System.DateTime(day.Year, day.Month, day.Day, timeOfDay.Hour, timeOfDay.Minute, timeOfDay.Second, timeOfDay.Millisecond, DateTimeKind.Utc));
			}
			return new JValue(new System.DateTime(day.Year, day.Month, day.Day, 0, 0, 0, DateTimeKind.Utc));
		}
		return null;
	}

	private static System.DateTime? GenerateFieldValue(ISummarizer summarizer, IList<IFidValue> values)
	{
		foreach (IFidValue value in values)
		{
			JValue evaluated = value.EvalulateValue(summarizer);
			if (evaluated != null)
			{
				// String values are parsed as DateTime and Date tokens are read directly. Any
				// other type is treated as a millisecond count.
				return evaluated.Type switch
				{
					JTokenType.String => ConvertToDateTime(evaluated.ToObject<System.DateTime>()), 
					JTokenType.Date => ConvertToDateTime(evaluated.ToObject<System.DateTime?>()), 
					_ => new System.DateTime?(NormalizeTimeInMillisec(evaluated)), 
				};
			}
		}
		return null;
	}

	private static System.DateTime? ConvertToDateTime(System.DateTime? datetime)
	{
		if (datetime.HasValue)
		{
			System.DateTime value = datetime.GetValueOrDefault();
			// An unspecified kind is taken as already UTC, a local kind is converted, and UTC is
			// left as is.
			return value.Kind switch
			{
				DateTimeKind.Unspecified => System.DateTime.SpecifyKind(value, DateTimeKind.Utc), 
				DateTimeKind.Local => value.ToUniversalTime(), 
				_ => value, 
			};
		}
		return datetime;
	}

	private static System.DateTime NormalizeTimeInMillisec(JValue time)
	{
		int totalMilliseconds = time.ToObject<int>();
		int totalSeconds = totalMilliseconds / 1000;
		int totalMinutes = totalSeconds / 60;
		int totalHours = totalMinutes / 60;
		// Only the clock fields reach GenerateValue, so the fixed date does not appear in the
		// result. Hours wrap at 24, so 90000000 ms gives 01:00:00.
		int hour = totalHours % 24;
		int minute = totalMinutes % 60;
		int second = totalSeconds % 60;
		int millisecond = totalMilliseconds % 1000;
		return new System.DateTime(2000, 1, 1, hour, minute, second, millisecond, DateTimeKind.Utc);
	}
}
