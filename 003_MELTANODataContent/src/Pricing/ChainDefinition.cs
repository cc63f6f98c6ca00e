/*
 * Builds and runs a pricing-chain request through a fluent interface: each setter writes one field
 * of a private Params object and returns the same instance, so calls can be chained before
 * fetching. Every GetData and GetDataAsync overload ends in the four-argument GetDataAsync, which
 * checks the session and hands off to GetDataInternalAsync. That method awaits
 * Params.GetDataAsync, wraps the endpoint reply in a ChainResponse and passes it to an optional
 * callback. GetStream instead passes the same Params object to a ChainStream.
 */
using System.Threading;
using System;
using System.Threading.Tasks;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;

namespace MELTANO.Data.Content.Pricing
{
    internal class ChainDefinition : IChainDefinition
    {
        /// <summary>
        /// Holds every request setting for the life of this definition, so setter calls made after
        /// construction change what the next fetch sends.
        /// </summary>
        private Params RequestParams { get; set; } = new Params();
        /// <summary>
        /// Chain.Definition() passes null here, leaving Name null until Name(...) is called;
        /// Params.GetDataAsync sends Name as the universe query parameter as it is.
        /// </summary>
        public ChainDefinition(string chain = null)
        {
            this.RequestParams.Name = chain;
        }

        /// <summary>
        /// Returns the live Params object, not a snapshot, so reading it after later setter calls
        /// shows the updated values.
        /// </summary>
        public IChainsDefinitionParams Properties { get => this.RequestParams; }

        /// <inheritdoc cref="IChainDefinition.Name(string)"/>
        public IChainDefinition Name(string name)
        {
            this.RequestParams.Name = name;
            return this;
        }

        /// <inheritdoc cref="IChainDefinition.SkipSummaryLinks(bool)"/>
        public IChainDefinition SkipSummaryLinks(bool skip)
        {
            // This setter, like SkipEmptyLinks, Service and Streaming, only records a value;
            // Params.ToString labels these settings streaming only.
            this.RequestParams.SkipSummaryLinks = skip;
            return this;
        }

        /// <inheritdoc cref="IChainDefinition.SkipEmptyLinks(bool)"/>
        public IChainDefinition SkipEmptyLinks(bool skip)
        {
            this.RequestParams.SkipEmptyLinks = skip;
            return this;
        }

        /// <inheritdoc cref="IChainDefinition.Service(string)"/>
        public IChainDefinition Service(string service)
        {
            this.RequestParams.Service = service;
            return this;
        }

        /// <inheritdoc cref="IChainDefinition.Streaming(bool)"/>
        public IChainDefinition Streaming(bool streaming)
        {
            this.RequestParams.RequestIsStreaming = streaming;
            return this;
        }

        /// <summary>
        /// The closure object is forwarded unchanged to the endpoint definition on each fetch.
        /// </summary>
        public IChainDefinition Closure(object closure)
        {
            this.RequestParams.Closure = closure;
            return this;
        }

        /// <inheritdoc cref="IChainDefinition.GetData(CancellationToken)"/>
        public IChainResponse GetData(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Blocks the calling thread until the request finishes; the ConfigureAwait(false) in
            // GetDataInternalAsync means its continuation does not need to resume on the caller's
            // synchronization context, which this thread is holding.
            return GetDataAsync(cancellationToken).GetAwaiter().GetResult();
        }

        /// <inheritdoc cref="IChainDefinition.GetData(Action{IChainResponse, IChainsDefinitionParams, ISession}, CancellationToken)"/>
        public IChainResponse GetData(Action<IChainResponse, IChainsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Uses Session.DefaultSession; if that is null, the null check in the four-argument
            // GetDataAsync throws ArgumentNullException.
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();
        }

        /// <inheritdoc cref="IChainDefinition.GetData(ISession, CancellationToken)"/>
        public IChainResponse GetData(ISession session, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();
        }

        /// <inheritdoc cref="IChainDefinition.GetData(ISession, Action{IChainResponse, IChainsDefinitionParams, ISession}, CancellationToken)"/>
        public IChainResponse GetData(ISession session, Action<IChainResponse, IChainsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();
        }

        /// <inheritdoc cref="IChainDefinition.GetDataAsync(CancellationToken)"/>
        public Task<IChainResponse> GetDataAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(Session.DefaultSession, null, cancellationToken);
        }

        /// <inheritdoc cref="IChainDefinition.GetDataAsync(Action{IChainResponse, IChainsDefinitionParams, ISession}, CancellationToken)"/>
        public Task<IChainResponse> GetDataAsync(Action<IChainResponse, IChainsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken);
        }

        /// <inheritdoc cref="IChainDefinition.GetDataAsync(ISession, CancellationToken)"/>
        public Task<IChainResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(session, null, cancellationToken);
        }

        /// <inheritdoc cref="IChainDefinition.GetDataAsync(ISession, Action{IChainResponse, IChainsDefinitionParams, ISession}, CancellationToken)"/>
        public Task<IChainResponse> GetDataAsync(ISession session, Action<IChainResponse, IChainsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The check runs before any await, so a null session throws directly from this call
            // rather than through the returned task.
            if (session is null)
            {
                throw new ArgumentNullException(nameof(session), "GetDataAsync invalid parameter.");
            }
            return GetDataInternalAsync(session, cb, cancellationToken);
        }

        public async Task<IChainResponse> GetDataInternalAsync(ISession session, Action<IChainResponse, IChainsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Each call builds a fresh endpoint request from the current RequestParams values.
            IEndpointResponse response = await RequestParams.GetDataAsync(session, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // The ChainResponse is created even for a failed reply; its Data is filled only when
            // the endpoint reports success.
            var converted = new ChainResponse(response);
            // The callback runs after the reply is wrapped and before it is returned, and receives
            // the RequestParams object itself.
            cb?.Invoke(converted, RequestParams, session);
            return converted;
        }

        /// <inheritdoc cref="IChainDefinition.GetStream"/>>
        public IChainStream GetStream()
        {
            // Passes the same RequestParams instance the fetch methods use, so values set through
            // Service, Streaming and the skip setters are handed to the stream.
            return new ChainStream(Session.DefaultSession, RequestParams, null);
        }

        /// <inheritdoc cref="IChainDefinition.GetStream(ISession)"/>>
        public IChainStream GetStream(ISession session)
        {
            if (session is null)
            {
                throw new ArgumentNullException(nameof(session), "GetStream invalid parameter.");
            }
            return new ChainStream(session, RequestParams, null);
        }

        /// <summary>
        /// Serves both as the properties object exposed through Properties and as the data accessor
        /// that performs the fetch; both skip flags start as true.
        /// </summary>
        internal class Params : IDataAccessor, IChainsDefinitionParams
        {
            /// <summary>
            /// Chains the item.
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// RDP service is using.
            /// </summary>
            public string Service { get; set; }

            /// <summary>
            /// SkipSummaryLinks.
            /// </summary>
            public bool SkipSummaryLinks { get; set; } = true;

            /// <summary>
            /// SkipEmptyLinks.
            /// </summary>
            public bool SkipEmptyLinks { get; set; } = true;

            /// <summary>
            /// Determine the chain is retrieved via streaming.
            /// </summary>
            public bool RequestIsStreaming { get; set; }

            ///<inheritdoc />
            public object Closure { get; set; }

            ///<inheritdoc />
            public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default(CancellationToken))
            {
                // Targets the root of the data.pricing-chains endpoint; a new definition is built
                // on every call and kept in EndpointDefinition.
                EndpointDefinition = EndpointRequest.Definition(session, "data.pricing-chains", "root");
                // Only Name and Closure reach the request; Service, the skip flags and
                // RequestIsStreaming are not sent on this path.
                EndpointDefinition.QueryParameter("universe", this.Name);
                EndpointDefinition.Closure(this.Closure);
                return EndpointDefinition.GetDataAsync(session, cancellationToken);
            }

            private IEndpointDefinition EndpointDefinition { get; set; }

            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendLine("{");
                builder.AppendLine("\tName: " + this.Name);
                builder.AppendLine($"\tSkipSummaryLinks (streaming only): {this.SkipSummaryLinks}");
                builder.AppendLine($"\tSkipEmptyLinks (streaming only): {this.SkipEmptyLinks}");
                // A null Service prints a placeholder instead of an empty value.
                builder.AppendLine("\tService (streaming only): " + (this.Service ?? "<Default service defined within server>"));
                builder.AppendLine($"\tIsStreaming (streaming only): {this.RequestIsStreaming}");
                builder.AppendLine($"\tClosure: {this.Closure}");
                
                builder.AppendLine("}");

                return builder.ToString();
            }
        }
    }
}
