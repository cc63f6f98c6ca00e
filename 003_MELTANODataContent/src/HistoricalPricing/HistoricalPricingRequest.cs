using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing
{
    /// <summary>
    /// The GET request of one historical pricing view: the universe joined into the last path
    /// segment (".../views/interday-summaries/A,B"), each parameter that is set as a query parameter.
    /// </summary>
    internal static class HistoricalPricingRequest
    {
        internal const string Api = "data.historical-pricing";

        internal static IEndpointDefinition Definition(ISession session, string endpoint, IEnumerable<string> universe, object closure)
        {
            var definition = EndpointRequest.Definition(session, Api, endpoint).Closure(closure);
            foreach (var item in universe ?? Array.Empty<string>())
            {
                definition.PathParameter(item);
            }
            return definition;
        }

        /// <summary>
        /// Extended params are added as further query parameters; a key already set gets the value
        /// appended (the query then carries both, comma-joined).
        /// </summary>
        internal static Task<IEndpointResponse> GetDataAsync(IEndpointDefinition definition, JObject extendedParams, ISession session, CancellationToken cancellationToken)
        {
            foreach (var property in extendedParams?.Properties() ?? new JProperty[0])
            {
                definition.QueryParameter(property.Name, property.Value.ToString());
            }
            return definition.GetDataAsync(session, cancellationToken);
        }

        /// <summary>
        /// Values joined with ',' for one query parameter; null (parameter left out) when none.
        /// </summary>
        internal static string Join<T>(IEnumerable<T> values)
        {
            return values == null ? null : string.Join(",", values);
        }

        /// <summary>
        /// A date as UTC ISO 8601 with a trailing Z; unspecified times are taken as UTC already.
        /// </summary>
        internal static string Format(DateTime date)
        {
            var utc = date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date;
            return utc.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture) + "Z";
        }
    }
}
