/*
 * Builds a news query-analysis request and sends it. The query and an optional closure live in a
 * Params instance. Every GetData and GetDataAsync overload funnels into GetDataAsync(session, cb,
 * token), which rejects a null session, and then into GetDataInternalAsync. That method has Params
 * build a new endpoint request, awaits it, wraps the reply in AnalyzeResponse and only then runs
 * the callback. The synchronous overloads block on that same async path.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Builder for a query-analysis request; the query goes out as the "query" parameter of the
    /// data.news "analyze" endpoint.
    /// </summary>
    internal class AnalyzeDefinition : IAnalyzeDefinition
    {
        /// <summary>
        /// The one parameter object that Properties exposes and that is handed to the callback.
        /// </summary>
        private Params RequestParams { get; set; } = new Params();

        public AnalyzeDefinition(string query)
        {
            // Not validated. A null query is passed on as the "query" parameter value.
            RequestParams.Query = query;
        }

        public IAnalyzeDefinitionParams Properties => RequestParams;

        public IAnalyzeDefinition Query(string query)
        {
            RequestParams.Query = query;
            return this;
        }

        public IAnalyzeDefinition Closure(object closure)
        {
            RequestParams.Closure = closure;
            return this;
        }

        public IAnalyzeResponse GetData(CancellationToken cancellationToken = default)
        {
            // GetAwaiter().GetResult() blocks the caller and rethrows the original exception
            // rather than wrapping it in an AggregateException.
            return GetDataAsync(cancellationToken).GetAwaiter().GetResult();
        }

        public IAnalyzeResponse GetData(ISession session, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();
        }

        public IAnalyzeResponse GetData(Action<IAnalyzeResponse, IAnalyzeDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public IAnalyzeResponse GetData(ISession session, Action<IAnalyzeResponse, IAnalyzeDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public Task<IAnalyzeResponse> GetDataAsync(CancellationToken cancellationToken = default)
        {
            // Uses Session.DefaultSession. If that is null, the check in the overload below throws
            // ArgumentNullException.
            return GetDataAsync(Session.DefaultSession, null, cancellationToken);
        }

        public Task<IAnalyzeResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, null, cancellationToken);
        }

        public Task<IAnalyzeResponse> GetDataAsync(Action<IAnalyzeResponse, IAnalyzeDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken);
        }

        public Task<IAnalyzeResponse> GetDataAsync(ISession session, Action<IAnalyzeResponse, IAnalyzeDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            // The method is not async, so this check throws at the call itself rather than through
            // the returned task.
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session), "GetDataAsync invalid parameter.");
            }

            return GetDataInternalAsync(session, cb, cancellationToken);
        }

        public async Task<IAnalyzeResponse> GetDataInternalAsync(ISession session, Action<IAnalyzeResponse, IAnalyzeDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            // The response is built first, so the callback always receives the wrapped result.
            // With ConfigureAwait(false), the callback runs on whatever thread completes the
            // request.
            AnalyzeResponse response = new AnalyzeResponse(await RequestParams.GetDataAsync(session, cancellationToken).ConfigureAwait(false));
            // An exception thrown by the callback faults the returned task, and the caller does
            // not get the response.
            cb?.Invoke(response, RequestParams, session);
            return response;
        }

        internal class Params : IDataAccessor, IAnalyzeDefinitionParams
        {
            public string Query { get; set; }
            public object Closure { get; set; }

            public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
            {
                // A new endpoint definition is built on every call and replaces the stored one, so
                // Query and Closure are read at send time, not at construction.
                EndpointDefinition = EndpointRequest.Definition(session, "data.news", "analyze");
                EndpointDefinition.QueryParameter("query", Query);
                // The closure travels with the endpoint request. It is not a query parameter.
                EndpointDefinition.Closure(Closure);
                return EndpointDefinition.GetDataAsync(session, cancellationToken);
            }

            private IEndpointDefinition EndpointDefinition { get; set; }

            /// <summary>
            /// Debug text only. A null query prints as an empty value after the label.
            /// </summary>
            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendLine("{");
                builder.AppendLine("\tQuery: " + Query);
                builder.AppendLine($"\tClosure: {Closure}");
                builder.AppendLine("}");
                return builder.ToString();
            }
        }
    }
}
