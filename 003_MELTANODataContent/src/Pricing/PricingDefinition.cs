/*
 * Gathers universe, fields, service, extended parameters and closure into one Params instance,
 * then either fetches a snapshot or opens a stream. Every GetData and GetDataAsync overload
 * converges on GetDataAsync(session, cb, token) and then GetDataInternalAsync. That method cuts
 * the universe into chunks of Pricing.SnapshotLimit, sends the chunks one after another through
 * Params.GetDataAsync, and merges all replies into a single PricingResponse before calling the
 * callback. GetStream hands the same Params to a PricingStream, which reads these settings when it
 * opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Content.Pricing
{
    /// <summary>
    /// Fluent builder for pricing requests. GetData takes a snapshot over HTTP, in requests of at
    /// most Pricing.SnapshotLimit instruments; GetStream opens the instruments over OMM.
    /// </summary>
    internal class PricingDefinition : IPricingDefinition
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared with Properties, with the callback and with every PricingStream created here, so
        /// later builder calls are seen by all of them.
        /// </summary>
        private Params RequestParams { get; } = new Params();

        public PricingDefinition(string[] universe)
        {
            // The caller's array is kept by reference, not copied. Changing its elements later
            // changes what is requested.
            RequestParams.Universe = universe;
        }

        public IPricingDefinitionParams Properties => RequestParams;

        public IPricingDefinition Universe(params string[] universe)
        {
            RequestParams.Universe = universe;
            return this;
        }

        public IPricingDefinition Universe(IEnumerable<string> universe)
        {
            // A null sequence becomes a null array through ?. and is then treated as an empty
            // universe when sending.
            return Universe(universe?.ToArray());
        }

        public IPricingDefinition Service(string service)
        {
            RequestParams.Service = service;
            return this;
        }

        public IPricingDefinition Fields(params string[] fields)
        {
            // Stored as View. A null or empty array means no fields parameter is sent, so the
            // service returns all fields.
            RequestParams.View = fields;
            return this;
        }

        public IPricingDefinition Fields(IEnumerable<string> fields)
        {
            return Fields(fields?.ToArray());
        }

        public IPricingDefinition ExtendedParams(JObject extendedParams)
        {
            RequestParams.ExtendedParams = extendedParams;
            return this;
        }

        public IPricingDefinition Closure(object closure)
        {
            RequestParams.Closure = closure;
            return this;
        }

        public IPricingResponse GetData(CancellationToken cancellationToken = default)
        {
            return GetDataAsync(cancellationToken).GetAwaiter().GetResult();
        }

        public IPricingResponse GetData(ISession session, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();
        }

        public IPricingResponse GetData(Action<IPricingResponse, IPricingDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public IPricingResponse GetData(ISession session, Action<IPricingResponse, IPricingDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public Task<IPricingResponse> GetDataAsync(CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, null, cancellationToken);
        }

        public Task<IPricingResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, null, cancellationToken);
        }

        public Task<IPricingResponse> GetDataAsync(Action<IPricingResponse, IPricingDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken);
        }

        public Task<IPricingResponse> GetDataAsync(ISession session, Action<IPricingResponse, IPricingDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            // Thrown at the call rather than through the task, because this method is not async.
            if (session is null)
            {
                throw new ArgumentNullException(nameof(session), "GetDataAsync invalid parameter.");
            }
            return GetDataInternalAsync(session, cb, cancellationToken);
        }

        private async Task<IPricingResponse> GetDataInternalAsync(ISession session, Action<IPricingResponse, IPricingDefinitionParams, ISession> cb, CancellationToken cancellationToken)
        {
            // The universe goes out in requests of at most SnapshotLimit instruments each; an empty
            // one still goes out once, so the reply tells what is wrong.
            var universe = RequestParams.Universe ?? Array.Empty<string>();
            var responses = new List<IEndpointResponse>();
            // The i == 0 term forces one pass for an empty universe. If SnapshotLimit were 100,
            // 250 instruments would go as chunks of 100, 100 and 50, at i = 0, 100 and 200.
            for (int i = 0; i == 0 || i < universe.Length; i += Pricing.SnapshotLimit)
            {
                var chunk = universe.Skip(i).Take(Pricing.SnapshotLimit).ToArray();
                logger.Debug($"Pricing snapshot request for {chunk.Length} instrument(s)");
                // Chunks are awaited one at a time, in order. A failed reply is still collected
                // and does not stop later chunks, but an exception or a cancellation ends the
                // loop.
                responses.Add(await RequestParams.GetDataAsync(session, chunk, cancellationToken).ConfigureAwait(false));
            }

            var response = new PricingResponse(responses);
            // The callback gets the merged response, not the individual chunk replies.
            cb?.Invoke(response, RequestParams, session);
            return response;
        }

        public IPricingStream GetStream()
        {
            // Uses the default session. The stream reads RequestParams when it opens, so builder
            // changes made before Open still apply.
            return new PricingStream(Session.DefaultSession, RequestParams);
        }

        public IPricingStream GetStream(ISession session)
        {
            if (session is null)
            {
                throw new ArgumentNullException(nameof(session), "GetStream invalid parameter.");
            }
            return new PricingStream(session, RequestParams);
        }

        internal class Params : IPricingDefinitionParams
        {
            public string[] Universe { get; set; }

            public string[] View { get; set; }

            public string Service { get; set; }

            public JObject ExtendedParams { get; set; }

            public object Closure { get; set; }

            public Task<IEndpointResponse> GetDataAsync(ISession session, string[] universe, CancellationToken cancellationToken)
            {
                var endpoint = EndpointRequest.Definition(session, "data.pricing", "snapshots");
                // An empty chunk joins to "", so the request still carries an empty universe
                // parameter.
                endpoint.QueryParameter("universe", string.Join(",", universe));
                // For a null View, View?.Length is null and the comparison is false, so the
                // parameter is omitted.
                if (View?.Length > 0)
                {
                    endpoint.QueryParameter("fields", string.Join(",", View));
                }
                endpoint.Closure(Closure);
                return endpoint.GetDataAsync(session, cancellationToken);
            }

            public override string ToString()
            {
                var sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine("\tUniverse: " + (Universe is null ? null : string.Join(",", Universe)));
                // A null View is shown as "<All fields>", which matches the request leaving the
                // fields parameter out.
                sb.AppendLine("\tFields: " + (View is null ? "<All fields>" : string.Join(",", View)));
                sb.AppendLine("\tService: " + Service);
                sb.AppendLine($"\tExtendedParams: {ExtendedParams}");
                sb.AppendLine($"\tClosure: {Closure}");
                sb.AppendLine("}");
                return sb.ToString();
            }
        }
    }
}
