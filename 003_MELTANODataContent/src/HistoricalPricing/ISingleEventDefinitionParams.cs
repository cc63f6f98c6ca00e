using MELTANO.Data.Content.Data;
using static MELTANO.Data.Content.HistoricalPricing.Events;
using static MELTANO.Data.Content.HistoricalPricing.HistoricalPricing;

#nullable enable

namespace MELTANO.Data.Content.HistoricalPricing
{
	/// <summary>
	/// Result of ISingleEventDefinition Properties
	/// </summary>
	public interface ISingleEventDefinitionParams
	{
		/// <summary>
		/// <remarks>Required.</remarks>
		/// </summary>
		string Universe { get; }

		/// <summary>
		/// Field names set through Fields, or null when none were given.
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
		/// Null when Qos was never called; the definition docs give Realtime as the default.
		/// </summary>
		Qos? Qos { get; }

		HistoricalPricing.Sessions[]? Sessions { get; }

		Newtonsoft.Json.Linq.JObject? ExtendedParams { get; }

		/// <summary>
		/// The closure to be passed back to the user's callback(s).
		/// </summary>
		object? Closure { get; }
	}
}
