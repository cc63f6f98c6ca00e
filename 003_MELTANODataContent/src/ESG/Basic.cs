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
    /// Provides access to Basic data.
    /// </summary>
    public static class Basic
    {
        /// <summary>
        /// <param name="universe">
        /// The list of instruments to request..
        /// </param>
        /// <returns>
        /// <para><seealso cref="IBasicDefinition"/> definition of Data.Esg.Basic layer</para>
        /// </returns>
        /// </summary>
        public static IBasicDefinition Definition(params string[] universe)
        {
            return new BasicDefinition(universe);
        }

        /// <summary>
        /// <param name="universe">
        /// The list of instruments to request..
        /// </param>
        /// <returns>
        /// <para><seealso cref="IBasicDefinition"/> definition of Data.Esg.Basic layer</para>
        /// </returns>
        /// </summary>
        public static IBasicDefinition Definition(IEnumerable<string> universe)
        {
            // The sequence is copied into an array once, so changes to the source made later are
            // not seen.
            return new BasicDefinition(universe.ToArray());
        }

        /// <summary>
        /// <returns>
        /// <para><seealso cref="IBasicDefinition"/> definition of Data.Esg.Basic layer</para>
        /// </returns>
        /// <para>Sample:</para>
        /// <code>
        /// await Basic
        ///     .Definition()
        ///     .Universe("Universe")
        ///     .GetDataAsync();
        /// </code>
        /// </summary>
        public static IBasicDefinition Definition()
        {
            // Starts with an empty universe, which is meant to be set later through Universe().
            return new BasicDefinition(Array.Empty<string>());
        }
    }

    /// <summary>
    /// Class BasicDefinition implements <seealso cref="IBasicDefinition" />.
    /// Implements the <see cref="MELTANO.Data.Content.ESG.IBasicDefinition" />
    /// Implements the <see cref="MELTANO.Data.Content.Data.IDataSetDefinition" />
    /// </summary>
    /// <seealso cref="MELTANO.Data.Content.ESG.IBasicDefinition" />
    /// <seealso cref="MELTANO.Data.Content.Data.IDataSetDefinition" />
    internal class BasicDefinition : IBasicDefinition
    {
        /// <summary>
        /// The endpoint config is resolved once, from the first session that is passed, and reused
        /// for every later call, even when a different session is given.
        /// </summary>
        private JToken? _dataConfig;

        /// <summary>
        /// This object is shared through Properties, so changes made after a call carry into the
        /// next request.
        /// </summary>
        private Params RequestParams { get; set; } = new Params();

        /// <summary>
        /// Initializes a new instance of the <see cref="BasicDefinition"/> class.
        /// </summary>
        /// <param name="universe">The universe.</param>
        public BasicDefinition(params string[] universe)
        {
            RequestParams.Universe = universe;
        }

        /// <inheritdoc/>
        public IBasicDefinition Closure(object closure)
        {
            RequestParams.Closure = closure;

            return this;
        }

        /// <inheritdoc/>
        public IBasicDefinition Universe(params string[] universe)
        {
            // This replaces the earlier universe instead of adding to it.
            RequestParams.Universe = universe;

            return this;
        }

        /// <inheritdoc/>
        public IBasicDefinition Universe(IEnumerable<string> universe)
        {
            return Universe(universe.ToArray());
        }

        /// <inheritdoc />
        public IDataSetResponse GetData(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Blocks until the async call finishes, on the default session with no callback.
            return GetDataAsync(cancellationToken).GetAwaiter().GetResult();
        }

        /// <inheritdoc/>
        public IDataSetResponse GetData(Action<IDataSetResponse, IBasicDefinitionParams, ISession>? cb, CancellationToken cancellationToken = default (CancellationToken))
        {
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();
        }

        /// <inheritdoc/>
        public IDataSetResponse GetData(ISession session, CancellationToken cancellationToken = default (CancellationToken))
        {
            return GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();
        }

        /// <inheritdoc />
        public Task<IDataSetResponse> GetDataAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(Session.DefaultSession, null, cancellationToken);
        }

        /// <inheritdoc/>
        public Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, IBasicDefinitionParams, ISession>? cb, CancellationToken cancellationToken = default (CancellationToken))
        {
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken);
        }

        /// <inheritdoc/>
        public Task<IDataSetResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default (CancellationToken))
        {
            return GetDataAsync(session, null, cancellationToken);
        }

        /// <inheritdoc/>
        public IDataSetResponse GetData(ISession session, Action<IDataSetResponse, IBasicDefinitionParams, ISession>? cb, CancellationToken cancellationToken = default (CancellationToken))
        {
            return GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();
        }

        /// <inheritdoc/>
        public Task<IDataSetResponse> GetDataAsync(ISession session, Action<IDataSetResponse, IBasicDefinitionParams, ISession>? cb, CancellationToken cancellationToken = default (CancellationToken))
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session), "GetDataAsync invalid parameter.");
            }

#pragma warning disable CS0618
            // ApiParam is marked obsolete, and its warning is suppressed for this line only.
            _dataConfig ??= session.ConfigDb.ApiParam("data.environmental-social-governance.data");
#pragma warning restore CS0618

            return DataSetResponse.ProcessResponseAsync(session, RequestParams, cb, _dataConfig, cancellationToken);
        }

        /// <inheritdoc/>
        public IBasicDefinitionParams Properties => RequestParams;

        /// <summary>
        /// Class Params.
        /// Implements the <see cref="EsgRequestParams" />
        /// Implements the <see cref="MELTANO.Data.Content.ESG.IBasicDefinitionParams" />
        /// </summary>
        /// <seealso cref="EsgRequestParams" />
        /// <seealso cref="MELTANO.Data.Content.ESG.IBasicDefinitionParams" />
        internal class Params : EsgRequestParams, IBasicDefinitionParams
        {
            /// <inheritdoc/>
            public override IEndpointDefinition SetEndpointDefinition(ISession session, ServiceType c)
            {
                // The endpoint is the "basic" path under the ESG API, and the service type
                // argument is not used.
                return EndpointRequest.Definition(session, "data.environmental-social-governance", "basic");
            }
        }
    }
}
