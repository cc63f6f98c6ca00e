/*
 * Builds and runs a request for the dir-scores view of the environmental-social-governance API.
 * Each setter writes into a nested Params object and returns this, so calls can be chained before
 * fetching. The synchronous GetData overloads block on the asynchronous ones, and every overload
 * ends in the four-argument GetDataAsync, using Session.DefaultSession when no session is given.
 * That method looks up the data config on its first call, then hands the Params to
 * DataSetResponse.ProcessResponseAsync. The Params object is the IDataAccessor whose GetDataAsync,
 * inherited from EsgRequestParams, builds the endpoint request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using MELTANO.Data.Core;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Delivery.Request;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.ESG
{
    /// <summary>
    /// Class DirScoresDefinition implements <seealso cref="IDirScoresDefinition" />, as
    /// BasicDefinition does for the basic view.
    /// </summary>
    internal class DirScoresDefinition : IDirScoresDefinition
    {
        /// <summary>
        /// Resolved once, from the first session that is passed.
        /// </summary>
        private JToken? _dataConfig;

        /// <summary>
        /// Holds every value set on the definition. Properties returns this same instance, so a
        /// read through Properties sees later setter calls.
        /// </summary>
        private Params RequestParams { get; set; } = new Params();

        /// <summary>
        /// An empty call stores an empty array, and EsgRequestParams then sends "universe" as an
        /// empty string.
        /// </summary>
        public DirScoresDefinition(params string[] universe)
        {
            RequestParams.Universe = universe;
        }

        public IDirScoresDefinitionParams Properties => RequestParams;

        /// <summary>
        /// Stored on the Params and passed to the endpoint definition when the request is built.
        /// </summary>
        public IDirScoresDefinition Closure(object closure)
        {
            RequestParams.Closure = closure;
            return this;
        }

        /// <summary>
        /// Replaces the whole universe rather than adding to it; for example, Universe("A") after
        /// Universe("B","C") sends universe=A.
        /// </summary>
        public IDirScoresDefinition Universe(params string[] universe)
        {
            RequestParams.Universe = universe;
            return this;
        }

        /// <summary>
        /// The sequence is copied with ToArray, so later changes to the source do not reach the
        /// request.
        /// </summary>
        public IDirScoresDefinition Universe(IEnumerable<string> universe)
        {
            return Universe(universe.ToArray());
        }

        /// <summary>
        /// Blocks the calling thread until the asynchronous request finishes.
        /// </summary>
        public IDataSetResponse GetData(CancellationToken cancellationToken = default)
        {
            return GetDataAsync(cancellationToken).GetAwaiter().GetResult();
        }

        public IDataSetResponse GetData(ISession session, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();
        }

        public IDataSetResponse GetData(Action<IDataSetResponse, IDirScoresDefinitionParams, ISession>? cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public IDataSetResponse GetData(ISession session, Action<IDataSetResponse, IDirScoresDefinitionParams, ISession>? cb, CancellationToken cancellationToken = default)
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

        public Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, IDirScoresDefinitionParams, ISession>? cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken);
        }

        public Task<IDataSetResponse> GetDataAsync(ISession session, Action<IDataSetResponse, IDirScoresDefinitionParams, ISession>? cb, CancellationToken cancellationToken = default)
        {
            // The check comes before the config lookup, so a null session fails here rather than
            // on session.ConfigDb.
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session), "GetDataAsync invalid parameter.");
            }

            // The first non-null result is kept, and later calls with other sessions reuse it; a
            // null result is looked up again on the next call.
            _dataConfig ??= session.ConfigDb.ApiParam("data.environmental-social-governance.data");

            return DataSetResponse.ProcessResponseAsync(session, RequestParams, cb, _dataConfig, cancellationToken);
        }

        internal class Params : EsgRequestParams, IDirScoresDefinitionParams
        {
            /// <summary>
            /// The service type argument is ignored, so dir-scores always goes to the same
            /// endpoint.
            /// </summary>
            public override IEndpointDefinition SetEndpointDefinition(ISession session, ServiceType c)
            {
                return EndpointRequest.Definition(session, "data.environmental-social-governance", "dir-scores");
            }
        }
    }
}
