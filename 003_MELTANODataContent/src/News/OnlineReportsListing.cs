/*
 * Fetches the list of user-generated online reports with the same fluent pattern as a single
 * report, but with no report id or query parameters. Every GetData and GetDataAsync overload ends
 * in the four-argument GetDataAsync, which rejects a null session, awaits the request built by the
 * nested Params and wraps the reply in OnlineReportsListingResponse. On success, that response
 * turns each object in the reply's "data" array into an OnlineReport.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using MELTANO.Data.Content.Data;
using MELTANO.Data.Delivery.Request;
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;
using System.Linq;
using System;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Provided a static method to retrieve User generated Online Reports.
    /// </summary>
    public static class OnlineReportsListing
    {
        /// <summary>
        /// Return an IOnlineReportsListingDefinition to allow configuring the strongly typed
        /// OnlineReports listing endpoint
        /// and fetching its response using its GetData method.
        /// </summary>
        /// <returns></returns>
        public static IOnlineReportsListingDefinition Definition() => new OnlineReportsListingDefinition();
    }

    /// <summary>
    /// Holds the raw reply body; OnlineReports is filled by OnlineReportsListingResponse after
    /// construction.
    /// </summary>
    internal class OnlineReportsListingData : IOnlineReportsListingData
    {
        public OnlineReportsListingData(JToken raw)
        {
            Raw = raw;
        }

        /// <summary>
        /// Set to a fresh list for every successful reply, even when no reports are found.
        /// </summary>
        public IList<IOnlineReport> OnlineReports { get; set; }

        public JToken Raw { get; }
    }

    internal class OnlineReportsListingDefinition : IOnlineReportsListingDefinition
    {
        /// <summary>
        /// One Params instance is shared by Closure, Properties and every request made from this
        /// definition.
        /// </summary>
        private Params RequestParams { get; set; } = new Params();

        public OnlineReportsListingDefinition()
        {
        }

        public IOnlineReportsListingDefinitionParams Properties => RequestParams;

        /// <summary>
        /// This is the only setting; it stores the closure and returns this instance for chaining.
        /// </summary>
        public IOnlineReportsListingDefinition Closure(object closure)
        {
            RequestParams.Closure = closure;
            return this;
        }

        /// <summary>
        /// Synchronous overloads block on the async path and rethrow its original exception.
        /// </summary>
        public IOnlineReportsListingResponse GetData(CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(cancellationToken).GetAwaiter().GetResult();
        }

        public IOnlineReportsListingResponse GetData(ISession session, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Uses Core.Session.DefaultSession, so a null default session fails in the null check of
        /// the four-argument GetDataAsync.
        /// </summary>
        public IOnlineReportsListingResponse GetData(Action<IOnlineReportsListingResponse, IOnlineReportsListingDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(Core.Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public IOnlineReportsListingResponse GetData(ISession session, Action<IOnlineReportsListingResponse, IOnlineReportsListingDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public Task<IOnlineReportsListingResponse> GetDataAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(Core.Session.DefaultSession, null, cancellationToken);
        }

        public Task<IOnlineReportsListingResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(session, null, cancellationToken);
        }

        public Task<IOnlineReportsListingResponse> GetDataAsync(Action<IOnlineReportsListingResponse, IOnlineReportsListingDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(Core.Session.DefaultSession, cb, cancellationToken);
        }

        public Task<IOnlineReportsListingResponse> GetDataAsync(ISession session, Action<IOnlineReportsListingResponse, IOnlineReportsListingDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Thrown directly, not through the returned task, because this method is not async.
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session), "GetDataAsync invalid parameter.");
            }

            return GetDataInternalAsync(session, cb, cancellationToken);
        }

        public async Task<IOnlineReportsListingResponse> GetDataInternalAsync(ISession session, Action<IOnlineReportsListingResponse, IOnlineReportsListingDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The reply is parsed in the response constructor before the callback, if any,
            // receives the response, the parameters and the session. ConfigureAwait(false) lets
            // that continuation run without the caller's synchronization context.
            OnlineReportsListingResponse response = new OnlineReportsListingResponse(await RequestParams.GetDataAsync(session, cancellationToken).ConfigureAwait(false));
            cb?.Invoke(response, RequestParams, session);
            return response;
        }

        internal class Params : IDataAccessor, IOnlineReportsListingDefinitionParams
        {
            public object Closure { get; set; }

            public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default(CancellationToken))
            {
                //takes only the endpoint and not the path parameters since there is no dependencies on these.
                EndpointDefinition = EndpointRequest.Definition(session, "data.news", "online-reports");
                EndpointDefinition.Closure(Closure);
                return EndpointDefinition.GetDataAsync(session, cancellationToken);
            }

            /// <summary>
            /// Overwritten on each GetDataAsync call, so it keeps only the latest endpoint
            /// definition.
            /// </summary>
            private IEndpointDefinition EndpointDefinition { get; set; }

            /// <summary>
            /// Writes only the closure, inside braces, one value per tab-indented line.
            /// </summary>
            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendLine("{");
                builder.AppendLine($"\tClosure: {Closure}");
                builder.AppendLine("}");
                return builder.ToString();
            }
        }
    }

    /// <summary>
    /// Unlike OnlineReportsResponse, it takes no definition, since the listing has no full-content
    /// flag to pass to parsing.
    /// </summary>
    internal class OnlineReportsListingResponse : IOnlineReportsListingResponse
    {
        private IEndpointResponse _response;

        /// <summary>
        /// Parsing happens in the Response setter assigned here, so Data is ready once the
        /// constructor returns.
        /// </summary>
        public OnlineReportsListingResponse(IEndpointResponse response)
        {
            Response = response;
        }
        public IOnlineReportsListingData Data { get; internal set; }
        public JObject HttpStatus => Response.HttpStatus;
        public JToken HttpHeaders => Response.HttpHeaders;
        public bool IsSuccess => Response.IsSuccess;

        private IEndpointResponse Response
        {
            get => _response; set
            {
                _response = value;
                // When the request failed, Data stays null; the status, headers and success flag
                // still forward to the endpoint response.
                if (_response.IsSuccess)
                {
                    OnlineReportsListingData onlineReportsListingObject = new OnlineReportsListingData(_response.Data.Raw);
                    onlineReportsListingObject.OnlineReports = new List<IOnlineReport>();

                    // A missing or non-array "data" leaves OnlineReports empty.
                    if (_response.Data.Raw["data"] is JArray jarray)
                    {
                        // Non-object entries are filtered out before the cast, so a "data" array
                        // with two objects and a number yields two reports.
                        foreach (JObject token in jarray.Where(x => x is JObject))
                        {
                            onlineReportsListingObject.OnlineReports.Add(new OnlineReport(token as JObject));
                        }
                    }
                    Data = onlineReportsListingObject;
                }
            }
        }
    }
}
