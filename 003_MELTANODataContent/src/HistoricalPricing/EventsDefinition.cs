/*
 * Builds and runs tick-history requests. The DateTime overloads of Start and End go through
 * HistoricalPricingRequest.Format, and the string overloads store their text unchanged. GetData
 * and GetDataAsync come from HistoricalPricingDefinition, which passes the nested Params to
 * HistoricalPricing.ProcessResponseAsync. GetStream instead wraps this definition in an
 * EventsStream. Params.GetDataAsync turns the stored values into one GET on the events endpoint,
 * with the universe as path segments and each value that is set as a query parameter.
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
    /// Mutable builder of an events (tick history) request: each setter overwrites its value in
    /// Params and returns this.
    /// </summary>
    internal class EventsDefinition : HistoricalPricingDefinition<IEventsDefinitionParams, EventsDefinition.Params>, IEventsDefinition
    {
        /// <summary>
        /// An empty call leaves an empty universe, which GetStream rejects when the stream is
        /// constructed.
        /// </summary>
        public EventsDefinition(params string[] universe)
        {
            RequestParams.Universe = universe;
        }

        public IEventsDefinition Universe(params string[] universe)
        {
            RequestParams.Universe = universe;
            return this;
        }

        /// <summary>
        /// Copied with ToArray, so later changes to the source sequence do not reach the request.
        /// </summary>
        public IEventsDefinition Universe(IEnumerable<string> universe)
        {
            return Universe(universe.ToArray());
        }

        /// <summary>
        /// Stored as View and sent as "fields"; for example, Fields("BID","ASK") gives
        /// fields=BID,ASK.
        /// </summary>
        public IEventsDefinition Fields(params string[] fields)
        {
            RequestParams.View = fields;
            return this;
        }

        public IEventsDefinition Fields(IEnumerable<string> fields)
        {
            return Fields(fields.ToArray());
        }

        /// <summary>
        /// Sent lowercased, so Trade and Quote give eventTypes=trade,quote. Null leaves the
        /// parameter out, and an EventsContainer then treats the stream as trades.
        /// </summary>
        public IEventsDefinition EventTypes(params Events.EventType[] eventTypes)
        {
            RequestParams.EventTypes = eventTypes;
            return this;
        }

        public IEventsDefinition EventTypes(IEnumerable<Events.EventType> eventTypes)
        {
            return EventTypes(eventTypes.ToArray());
        }

        /// <summary>
        /// Local times are converted to UTC first; unspecified and UTC times are formatted as they
        /// are.
        /// </summary>
        public IEventsDefinition Start(DateTime date)
        {
            return Start(HistoricalPricingRequest.Format(date));
        }

        /// <summary>
        /// The text is stored without checking.
        /// </summary>
        public IEventsDefinition Start(string date)
        {
            RequestParams.StartDate = date;
            return this;
        }

        public IEventsDefinition End(DateTime date)
        {
            return End(HistoricalPricingRequest.Format(date));
        }

        public IEventsDefinition End(string date)
        {
            RequestParams.EndDate = date;
            return this;
        }

        public IEventsDefinition Adjustments(params Events.Adjustments[] adjustments)
        {
            RequestParams.Adjustments = adjustments;
            return this;
        }

        public IEventsDefinition Adjustments(IEnumerable<Events.Adjustments> adjustments)
        {
            return Adjustments(adjustments.ToArray());
        }

        /// <summary>
        /// Stored as MaxCount and sent as "count". It is never sent when unset.
        /// </summary>
        public IEventsDefinition Count(uint count)
        {
            RequestParams.MaxCount = count;
            return this;
        }

        /// <summary>
        /// Also read by EventsContainer for streaming.
        /// </summary>
        public IEventsDefinition Sessions(params HistoricalPricing.Sessions[] sessions)
        {
            RequestParams.Sessions = sessions;
            return this;
        }

        public IEventsDefinition Sessions(IEnumerable<HistoricalPricing.Sessions> sessions)
        {
            return Sessions(sessions.ToArray());
        }

        /// <summary>
        /// For a stream, delayed adds a "/" before the item name.
        /// </summary>
        public IEventsDefinition Qos(HistoricalPricing.Qos qos)
        {
            RequestParams.Qos = qos;
            return this;
        }

        /// <summary>
        /// Not sent by Params.GetDataAsync. EventsStream uses a non-blank value in place of the
        /// configured default service.
        /// </summary>
        public IEventsDefinition Service(string service)
        {
            RequestParams.Service = service;
            return this;
        }

        public IEventsDefinition Closure(object closure)
        {
            RequestParams.Closure = closure;
            return this;
        }

        /// <summary>
        /// Added after all other parameters; a key that is already set gets its value appended.
        /// </summary>
        public IEventsDefinition ExtendedParams(JObject extendedParams)
        {
            RequestParams.ExtendedParams = extendedParams;
            return this;
        }

        /// <summary>
        /// Sent as "true" or "false".
        /// </summary>
        public IEventsDefinition PinStart(bool pinStart)
        {
            RequestParams.PinStart = pinStart;
            return this;
        }

        /// <summary>
        /// Each call builds a new stream; its constructor throws when Universe is null or empty.
        /// </summary>
        public IEventsStream GetStream()
        {
            return GetStream(Session.DefaultSession);
        }

        public IEventsStream GetStream(ISession session)
        {
            return new EventsStream(session, this);
        }

        internal class Params : HistoricalPricingParams, IDataAccessor, IEventsDefinitionParams
        {
            public string[] Universe { get; internal set; }
            public Events.EventType[] EventTypes { get; internal set; }
            /// <summary>
            /// Nullable so that an unset value leaves its query parameter out.
            /// </summary>
            public uint? MaxCount { get; internal set; }
            public bool? PinStart { get; internal set; }
            public string Service { get; internal set; }

            public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
            {
                // Order of parameters: universe path segments, eventTypes, the shared window
                // (start, end, count from MaxCount, fields, adjustments, sessions), then qos and
                // pinStart.
                var definition = Window(HistoricalPricingRequest.Definition(session, "events", Universe, Closure)
                    .QueryParameter("eventTypes", HistoricalPricingRequest.Join(EventTypes?.Select(t => t.ToString().ToLowerInvariant()))), MaxCount?.ToString())
                    .QueryParameter("qos", Qos?.ToString())
                    .QueryParameter("pinStart", PinStart?.ToString().ToLowerInvariant());
                // Extended params are added last, just before the request is sent.
                return HistoricalPricingRequest.GetDataAsync(definition, ExtendedParams, session, cancellationToken);
            }

            /// <summary>
            /// Used by the base ToString; Qos, Sessions, Adjustments and Service are not shown.
            /// </summary>
            public override string ToString()
            {
                return $"{{Universe: {HistoricalPricingRequest.Join(Universe)}, EventTypes: {HistoricalPricingRequest.Join(EventTypes)}, Start: {StartDate}, End: {EndDate}, Count: {MaxCount}, Fields: {HistoricalPricingRequest.Join(View)}}}";
            }
        }
    }
}
