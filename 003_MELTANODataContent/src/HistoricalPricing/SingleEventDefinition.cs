/*
 * Builds and runs a request for a single event of one instrument. The setters overwrite values in
 * the nested Params and return this. GetData and GetDataAsync come from
 * HistoricalPricingDefinition. Params.GetDataAsync builds an events request like
 * EventsDefinition's, with a fixed count of "1". It sends no pinStart, and there is no MaxCount or
 * Service to set. The universe is a single string, not an array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing
{
    /// <summary>
    /// Builder of a single event request: the events view asked for one event (count 1), which
    /// is the latest event of the window.
    /// </summary>
    internal class SingleEventDefinition : HistoricalPricingDefinition<ISingleEventDefinitionParams, SingleEventDefinition.Params>, ISingleEventDefinition
    {
        /// <summary>
        /// Takes exactly one instrument; there is no array form.
        /// </summary>
        public SingleEventDefinition(string universe)
        {
            RequestParams.Universe = universe;
        }

        /// <summary>
        /// Replaces the instrument.
        /// </summary>
        public ISingleEventDefinition Universe(string universe)
        {
            RequestParams.Universe = universe;
            return this;
        }

        /// <summary>
        /// Stored as View and sent as "fields", comma-joined.
        /// </summary>
        public ISingleEventDefinition Fields(params string[] fields)
        {
            RequestParams.View = fields;
            return this;
        }

        public ISingleEventDefinition Fields(IEnumerable<string> fields)
        {
            return Fields(fields.ToArray());
        }

        /// <summary>
        /// Sent lowercased, for example eventTypes=trade,quote. Null leaves the parameter out.
        /// </summary>
        public ISingleEventDefinition EventTypes(params Events.EventType[] eventTypes)
        {
            RequestParams.EventTypes = eventTypes;
            return this;
        }

        public ISingleEventDefinition EventTypes(IEnumerable<Events.EventType> eventTypes)
        {
            return EventTypes(eventTypes.ToArray());
        }

        /// <summary>
        /// Local times are converted to UTC before formatting.
        /// </summary>
        public ISingleEventDefinition Start(DateTime date)
        {
            return Start(HistoricalPricingRequest.Format(date));
        }

        /// <summary>
        /// The text is stored without checking.
        /// </summary>
        public ISingleEventDefinition Start(string date)
        {
            RequestParams.StartDate = date;
            return this;
        }

        public ISingleEventDefinition End(DateTime date)
        {
            return End(HistoricalPricingRequest.Format(date));
        }

        public ISingleEventDefinition End(string date)
        {
            RequestParams.EndDate = date;
            return this;
        }

        /// <summary>
        /// Sent comma-joined by enum name.
        /// </summary>
        public ISingleEventDefinition Adjustments(params Events.Adjustments[] adjustments)
        {
            RequestParams.Adjustments = adjustments;
            return this;
        }

        public ISingleEventDefinition Adjustments(IEnumerable<Events.Adjustments> adjustments)
        {
            return Adjustments(adjustments.ToArray());
        }

        /// <summary>
        /// Sent as the enum name in "qos".
        /// </summary>
        public ISingleEventDefinition Qos(HistoricalPricing.Qos qos)
        {
            RequestParams.Qos = qos;
            return this;
        }

        /// <summary>
        /// Sent comma-joined as "sessions".
        /// </summary>
        public ISingleEventDefinition Sessions(params HistoricalPricing.Sessions[] sessions)
        {
            RequestParams.Sessions = sessions;
            return this;
        }

        public ISingleEventDefinition Sessions(IEnumerable<HistoricalPricing.Sessions> sessions)
        {
            return Sessions(sessions.ToArray());
        }

        /// <summary>
        /// Passed to the endpoint definition when the request is built.
        /// </summary>
        public ISingleEventDefinition Closure(object closure)
        {
            RequestParams.Closure = closure;
            return this;
        }

        /// <summary>
        /// A key already set gets its value appended; for example, an extended "count" of 5 makes
        /// the query carry count=1,5.
        /// </summary>
        public ISingleEventDefinition ExtendedParams(JObject extendedParams)
        {
            RequestParams.ExtendedParams = extendedParams;
            return this;
        }

        internal class Params : HistoricalPricingParams, IDataAccessor, ISingleEventDefinitionParams
        {
            public string Universe { get; internal set; }
            public Events.EventType[] EventTypes { get; internal set; }

            public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
            {
                // The instrument is wrapped in a one-element array so it becomes the single path
                // segment. The window count is fixed at "1".
                var definition = Window(HistoricalPricingRequest.Definition(session, "events", new[] { Universe }, Closure)
                    .QueryParameter("eventTypes", HistoricalPricingRequest.Join(EventTypes?.Select(t => t.ToString().ToLowerInvariant()))), "1")
                    .QueryParameter("qos", Qos?.ToString());
                return HistoricalPricingRequest.GetDataAsync(definition, ExtendedParams, session, cancellationToken);
            }

            /// <summary>
            /// Used by the base ToString; Qos, Sessions and Adjustments are not shown.
            /// </summary>
            public override string ToString()
            {
                return $"{{Universe: {Universe}, EventTypes: {HistoricalPricingRequest.Join(EventTypes)}, Start: {StartDate}, End: {EndDate}, Fields: {HistoricalPricingRequest.Join(View)}}}";
            }
        }
    }
}
