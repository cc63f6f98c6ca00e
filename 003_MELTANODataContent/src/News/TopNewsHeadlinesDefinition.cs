using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Builder for a top-news request; setters return this for chaining and nothing is sent until
    /// GetData is called.
    /// </summary>
    internal class TopNewsHeadlinesDefinition : ITopNewsHeadlinesDefinition
    {
        private Params RequestParams { get; set; } = new Params();

        public TopNewsHeadlinesDefinition(string newsID)
        {
            RequestParams.NewsId = newsID;
        }

        public ITopNewsHeadlinesDefinitionParams Properties => RequestParams;

        /// <inheritdoc cref="ITopNewsHeadlinesDefinitionParams.NewsId"/>
        /// <param name ="newsId"><inheritdoc cref="ITopNewsHeadlinesDefinitionParams.NewsId"/></param>
        /// <returns><inheritdoc cref="ITopNewsHeadlinesDefinitionParams.NewsId"/></returns>
        public ITopNewsHeadlinesDefinition NewsId(string newsId)
        {
            RequestParams.NewsId = newsId;
            return this;
        }

        /// <inheritdoc cref="ITopNewsHeadlinesDefinitionParams.Closure"/>
        /// <param name="closure"><inheritdoc cref="ITopNewsHeadlinesDefinitionParams.Closure"/></param>
        /// <returns><inheritdoc cref="ITopNewsHeadlinesDefinitionParams.Closure"/></returns>
        public ITopNewsHeadlinesDefinition Closure(object closure)
        {
            RequestParams.Closure = closure;
            return this;
        }

        /// <summary>
        /// Provides access to the requested Top News headlines cache or specified Headline news data using the default session.
        /// </summary>
        /// <param name="cancellationToken">The cancellation instructions</param>
        /// <exception cref="MELTANO.Data.Content.Data.DataError"> is raised in case of error.</exception>
        /// <exception cref="System.InvalidOperationException"> is raised in case of session issue.</exception>
        /// <returns><inheritdoc cref="ITopNewsHeadlinesResponse" /></returns>
        public ITopNewsHeadlinesResponse GetData(CancellationToken cancellationToken = default)
          => GetDataAsync(cancellationToken).GetAwaiter().GetResult();

        /// <summary>
        /// Provides access to the requested Top News headlines cache or specified Headline news data using specified session.
        /// </summary>
        /// <param name="session">session to retrieve the data.</param>
        /// <param name="cancellationToken">The cancellation instructions</param>
        /// <exception cref="MELTANO.Data.Content.Data.DataError"> is raised in case of error.</exception>
        /// <exception cref="System.InvalidOperationException"> is raised in case of session issue.</exception>
        /// <returns><inheritdoc cref="ITopNewsHeadlinesResponse" /></returns>
        public ITopNewsHeadlinesResponse GetData(ISession session, CancellationToken cancellationToken = default)
            => GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();

        /// <summary>
        /// Provides access to the requested Top News headlines cache or specified Headline news data using the default session with callback.
        /// </summary>
        /// <param name="cb">The callback function.</param>
        /// <param name="cancellationToken">The cancellation instructions</param>
        /// <exception cref="MELTANO.Data.Content.Data.DataError"> is raised in case of error.</exception>
        /// <exception cref="System.InvalidOperationException"> is raised in case of session issue.</exception>
        /// <returns><inheritdoc cref="ITopNewsHeadlinesResponse" /></returns>
        public ITopNewsHeadlinesResponse GetData(Action<ITopNewsHeadlinesResponse, ITopNewsHeadlinesDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
            => GetDataAsync(Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();

        /// <summary>
        /// Provides access to the requested Top News headlines cache or specified Headline news data using specified session with callback.
        /// </summary>
        /// <param name="session">session to retrieve the data.</param>
        /// <param name="cb">The callback function.</param>
        /// <param name="cancellationToken">The cancellation instructions</param>
        /// <exception cref="MELTANO.Data.Content.Data.DataError"> is raised in case of error.</exception>
        /// <exception cref="System.InvalidOperationException"> is raised in case of session issue.</exception>
        /// <returns><inheritdoc cref="ITopNewsHeadlinesResponse" /></returns>
        public ITopNewsHeadlinesResponse GetData(ISession session, Action<ITopNewsHeadlinesResponse, ITopNewsHeadlinesDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
            => GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();

        /// <summary>
        /// Asynchronously provides access to the requested Top News headlines cache or specified Headline news data using the default session.
        /// </summary>
        /// <param name="cancellationToken">The cancellation instructions</param>
        /// <exception cref="MELTANO.Data.Content.Data.DataError"> is raised in case of error.</exception>
        /// <exception cref="System.InvalidOperationException"> is raised in case of session issue.</exception>
        /// <returns><inheritdoc cref="ITopNewsHeadlinesResponse" /></returns>
        public Task<ITopNewsHeadlinesResponse> GetDataAsync(CancellationToken cancellationToken = default)
          => GetDataAsync(MELTANO.Data.Core.Session.DefaultSession, null, cancellationToken);

        /// <summary>
        /// Asynchronously provides access to the requested Top News headlines cache or specified Headline news data using specified session.
        /// </summary>
        /// <param name="session">session to retrieve the data.</param>
        /// <param name="cancellationToken">The cancellation instructions</param>
        /// <exception cref="MELTANO.Data.Content.Data.DataError"> is raised in case of error.</exception>
        /// <exception cref="System.InvalidOperationException"> is raised in case of session issue.</exception>
        /// <returns><inheritdoc cref="ITopNewsHeadlinesResponse" /></returns>
        public Task<ITopNewsHeadlinesResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
            => GetDataAsync(session, null, cancellationToken);

        /// <summary>
        /// Asynchronously provides access to the requested Top News headlines cache or specified Headline news data using the default session with callback.
        /// </summary>
        /// <param name="cb">The callback function.</param>
        /// <param name="cancellationToken">The cancellation instructions</param>
        /// <exception cref="MELTANO.Data.Content.Data.DataError"> is raised in case of error.</exception>
        /// <exception cref="System.InvalidOperationException"> is raised in case of session issue.</exception>
        /// <returns><inheritdoc cref="ITopNewsHeadlinesResponse" /></returns>
        public Task<ITopNewsHeadlinesResponse> GetDataAsync(Action<ITopNewsHeadlinesResponse, ITopNewsHeadlinesDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
            => GetDataAsync(Session.DefaultSession, cb, cancellationToken);

        /// <summary>
        /// Asynchronously provides access to the requested Top News headlines cache or specified Headline news data using specified session with callback.
        /// </summary>
        /// <param name="session">session to retrieve the data.</param>
        /// <param name="cb">The callback function.</param>
        /// <param name="cancellationToken">The cancellation instructions</param>
        /// <exception cref="MELTANO.Data.Content.Data.DataError"> is raised in case of error.</exception>
        /// <exception cref="System.InvalidOperationException"> is raised in case of session issue.</exception>
        /// <returns><inheritdoc cref="ITopNewsHeadlinesResponse" /></returns>
        public Task<ITopNewsHeadlinesResponse> GetDataAsync(ISession session, Action<ITopNewsHeadlinesResponse, ITopNewsHeadlinesDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            // Reject a null session at once, before the task is created.
            if (session == null)
                throw new ArgumentNullException(nameof(session), $"{nameof(GetDataAsync)} invalid parameter.");

            return GetDataInternalAsync(session, cb, cancellationToken);
        }

        /// <summary>
        /// The response is wrapped whether or not the call succeeded, and the callback runs before
        /// the wrapper is returned.
        /// </summary>
        public async Task<ITopNewsHeadlinesResponse> GetDataInternalAsync(ISession session, Action<ITopNewsHeadlinesResponse, ITopNewsHeadlinesDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            // ConfigureAwait(false) keeps the blocking GetData wrappers from deadlocking on a
            // single-threaded context.
            IEndpointResponse response = await RequestParams.GetDataAsync(session, cancellationToken).ConfigureAwait(false);

            var topNewsResponse = new TopNewsHeadlinesResponse(response);
            cb?.Invoke(topNewsResponse, RequestParams, session);

            return topNewsResponse;
        }

        internal class Params : Data.IDataAccessor, ITopNewsHeadlinesDefinitionParams
        {
            public string NewsId { get; set; }
            public object Closure { get; set; }

            public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
            {
                // A new endpoint definition is built per call from the session passed in.
                EndpointDefinition = EndpointRequest
                   .Definition(session, "data.news", "top-news");

                // The news id is appended after "top-news" as a path segment, and the closure is
                // forwarded unchanged.
                EndpointDefinition
                 .PathParameter(NewsId)
                 .Closure(Closure);

                return EndpointDefinition.GetDataAsync(session, cancellationToken);
            }

            private IEndpointDefinition EndpointDefinition { get; set; }
            public override string ToString()
            {
                var sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine($"\tNews ID: {NewsId}");
                // A null closure is shown as "<None>".
                sb.AppendLine($"\tClosure: {Closure ?? "<None>"}");
                sb.AppendLine("}");
                return sb.ToString();
            }
        }
    }
}
