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
    internal class SingleEventDefinition : ISingleEventDefinition
    {
        private Params RequestParams { get; } = new Params();

        public SingleEventDefinition(string universe)
        {
            RequestParams.Universe = universe;
        }

        public ISingleEventDefinitionParams Properties => RequestParams;

        public ISingleEventDefinition Universe(string universe)
        {
            RequestParams.Universe = universe;
            return this;
        }

        public ISingleEventDefinition Fields(params string[] fields)
        {
            RequestParams.View = fields;
            return this;
        }

        public ISingleEventDefinition Fields(IEnumerable<string> fields)
        {
            return Fields(fields.ToArray());
        }

        public ISingleEventDefinition EventTypes(params Events.EventType[] eventTypes)
        {
            RequestParams.EventTypes = eventTypes;
            return this;
        }

        public ISingleEventDefinition EventTypes(IEnumerable<Events.EventType> eventTypes)
        {
            return EventTypes(eventTypes.ToArray());
        }

        public ISingleEventDefinition Start(DateTime date)
        {
            return Start(HistoricalPricingRequest.Format(date));
        }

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

        public ISingleEventDefinition Adjustments(params Events.Adjustments[] adjustments)
        {
            RequestParams.Adjustments = adjustments;
            return this;
        }

        public ISingleEventDefinition Adjustments(IEnumerable<Events.Adjustments> adjustments)
        {
            return Adjustments(adjustments.ToArray());
        }

        public ISingleEventDefinition Qos(HistoricalPricing.Qos qos)
        {
            RequestParams.Qos = qos;
            return this;
        }

        public ISingleEventDefinition Sessions(params HistoricalPricing.Sessions[] sessions)
        {
            RequestParams.Sessions = sessions;
            return this;
        }

        public ISingleEventDefinition Sessions(IEnumerable<HistoricalPricing.Sessions> sessions)
        {
            return Sessions(sessions.ToArray());
        }

        public ISingleEventDefinition Closure(object closure)
        {
            RequestParams.Closure = closure;
            return this;
        }

        public ISingleEventDefinition ExtendedParams(JObject extendedParams)
        {
            RequestParams.ExtendedParams = extendedParams;
            return this;
        }

        public IDataSetResponse GetData(CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, null, cancellationToken).GetAwaiter().GetResult();
        }

        public IDataSetResponse GetData(ISession session, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();
        }

        public IDataSetResponse GetData(Action<IDataSetResponse, ISingleEventDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public IDataSetResponse GetData(ISession session, Action<IDataSetResponse, ISingleEventDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public Task<IDataSetResponse> GetDataAsync(CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, null, cancellationToken);
        }

        public Task<IDataSetResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, null, cancellationToken);
        }

        public Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, ISingleEventDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken);
        }

        public Task<IDataSetResponse> GetDataAsync(ISession session, Action<IDataSetResponse, ISingleEventDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            if (session is null)
                throw new ArgumentNullException(nameof(session), "GetDataAsync invalid parameter.");

            return HistoricalPricing.ProcessResponseAsync(session, RequestParams, cb, cancellationToken);
        }

        public override string ToString() => RequestParams.ToString();

        internal class Params : IDataAccessor, ISingleEventDefinitionParams
        {
            public string Universe { get; internal set; }
            public string[] View { get; internal set; }
            public Events.EventType[] EventTypes { get; internal set; }
            public string StartDate { get; internal set; }
            public string EndDate { get; internal set; }
            public Events.Adjustments[] Adjustments { get; internal set; }
            public HistoricalPricing.Qos? Qos { get; internal set; }
            public HistoricalPricing.Sessions[] Sessions { get; internal set; }
            public JObject ExtendedParams { get; internal set; }
            public object Closure { get; internal set; }

            public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
            {
                var definition = HistoricalPricingRequest.Definition(session, "events", new[] { Universe }, Closure)
                    .QueryParameter("eventTypes", HistoricalPricingRequest.Join(EventTypes?.Select(t => t.ToString().ToLowerInvariant())))
                    .QueryParameter("start", StartDate)
                    .QueryParameter("end", EndDate)
                    .QueryParameter("count", "1")
                    .QueryParameter("fields", HistoricalPricingRequest.Join(View))
                    .QueryParameter("adjustments", HistoricalPricingRequest.Join(Adjustments))
                    .QueryParameter("sessions", HistoricalPricingRequest.Join(Sessions))
                    .QueryParameter("qos", Qos?.ToString());
                return HistoricalPricingRequest.GetDataAsync(definition, ExtendedParams, session, cancellationToken);
            }

            public override string ToString()
            {
                return $"{{Universe: {Universe}, EventTypes: {HistoricalPricingRequest.Join(EventTypes)}, Start: {StartDate}, End: {EndDate}, Fields: {HistoricalPricingRequest.Join(View)}}}";
            }
        }
    }
}
