using MELTANO.Data.Content.Data;
using static MELTANO.Data.Content.HistoricalPricing.Summaries;
using static MELTANO.Data.Content.HistoricalPricing.Events;
using static MELTANO.Data.Content.HistoricalPricing.HistoricalPricing;

#nullable enable

namespace MELTANO.Data.Content.HistoricalPricing
{
	/// <summary>
	/// Result of ISummariesDefinition Properties
	/// </summary>
	public interface ISummariesDefinitionParams
	{
		/// <summary>
		/// <remarks>Required.</remarks>
		/// </summary>
		string[] Universe { get; }

		string[]? View { get; }

		/// <summary>
		/// Null until Interval is called, although the definition marks the interval as required.
		/// </summary>
		Interval? Interval { get; }

		string? StartDate { get; }

		string? EndDate { get; }

		Adjustments[]? Adjustments { get; }

		uint? MaxCount { get; }

		HistoricalPricing.Sessions[]? Sessions { get; }
		
		/// <summary>
		/// Chooses whether intraday bar timestamps mark the start or the end of the interval.
		/// </summary>
		TimestampLabel? TimestampLabel { get; }

		Qos? Qos { get; }

		/// <summary>
		/// Specifies the service to use for this request if the service's account has more than one service. The service specifies the quality of the return data.
		/// </summary>
		string? Service { get; }
		
		/// <summary>
		/// Null when PinStart was never called; false starts from latest summary, true from first.
		/// </summary>
		bool? PinStart { get; }

		Newtonsoft.Json.Linq.JObject? ExtendedParams { get; }

		/// <summary>
		/// The closure to be passed back to the user's callback(s).
		/// </summary>
		object? Closure { get; }

		/// <summary>
		/// Tells daily-or-longer intervals from intraday ones, which selects interday derivation
		/// rules and JSON output.
		/// </summary>
		bool IsInterday();
	}
}
