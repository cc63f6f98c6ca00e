using MELTANO.Data.Content.Data;
using static MELTANO.Data.Content.HistoricalPricing.Events;
using static MELTANO.Data.Content.HistoricalPricing.HistoricalPricing;

#nullable enable

namespace MELTANO.Data.Content.HistoricalPricing
{
	/// <summary>
	/// Result of IEventsDefinition Properties
	/// </summary>
	public interface IEventsDefinitionParams
	{
		/// <summary>
		/// <remarks>Required.</remarks>
		/// </summary>
		string[] Universe { get; }

		/// <summary>
		/// Field names set through Fields, or null when none were given; the definition docs say
		/// they are mapped to IDN codes before sending.
		/// </summary>
		string[]? View { get; }

		/// <summary>
		/// Null means no event types were set, which the definition docs say defaults to Trade.
		/// </summary>
		EventType[]? EventTypes { get; }

		string? StartDate { get; }

		string? EndDate { get; }

		Events.Adjustments[]? Adjustments { get; }

		/// <summary>
		/// Set through Count; null leaves the limit to the service.
		/// </summary>
		uint? MaxCount { get; }

		HistoricalPricing.Sessions[]? Sessions { get; }
		
		/// <summary>
		/// Null when PinStart was never called; false starts from latest events, true from first.
		/// </summary>
		bool? PinStart { get; }

		Newtonsoft.Json.Linq.JObject? ExtendedParams { get; }

		Qos? Qos { get; }

		/// <summary>
		/// Specifies the service to use for this request if the service's account has more than one service. The service specifies the quality of the return data.
		/// </summary>
		string? Service { get; }

		/// <summary>
		/// The closure to be passed back to the user's callback(s).
		/// </summary>
		object? Closure { get; }
	}
}
