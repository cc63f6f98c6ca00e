/*
 * Fetches one user-generated online report through a fluent definition and parses its stories.
 * Session-less overloads use the default session. Every GetData or GetDataAsync overload ends in
 * the four-argument GetDataAsync, which rejects a null session and then awaits the request built
 * by the nested Params. OnlineReportsResponse copies the full-content flag from the definition
 * and, on success, turns each object in the reply's "data" array into an OnlineReportStory.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using MELTANO.Data.Content.Data;
using MELTANO.Data.Delivery.Request;
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Provided a static method to retrieve User generated Online Reports.
    /// </summary>
    public static class OnlineReports
    {
        /// <summary>
        /// Return an IOnlineReportsDefinition to allow configuring the strongly typed
        /// OnlineReports endpoint
        /// and fetching its response using its GetData method.
        /// </summary>
        /// <param name="reportId"></param>
        /// <returns></returns>
        public static IOnlineReportsDefinition Definition(string reportId) => new OnlineReportsDefinition(reportId);

        /// <summary>
        /// Return an IOnlineReportsDefinition to allow configuring the strongly typed
        /// OnlineReports endpoint
        /// and fetching its response using its GetData method.
        /// </summary>
        /// <returns></returns>
        public static IOnlineReportsDefinition Definition() => new OnlineReportsDefinition();
    }

    /// <summary>
    /// Holds the raw reply body; the stories list is set by OnlineReportsResponse after
    /// construction.
    /// </summary>
    internal class OnlineReportsData : IOnlineReportsData
    {
        public OnlineReportsData(JToken raw)
        {
            Raw = raw;
        }

        public JToken Raw { get; }
        public IList<IOnlineReportStory> OnlineReportStories { get; internal set; }
    }

    internal class OnlineReportsDefinition : IOnlineReportsDefinition
    {
        /// <summary>
        /// A single parameter object is shared by the fluent setters, by Properties and by every
        /// request made from this definition, so later setter calls change later requests.
        /// </summary>
        private Params RequestParams { get; set; } = new Params();

        /// <summary>
        /// The report id may be null here and set later with ReportId before fetching.
        /// </summary>
        public OnlineReportsDefinition(string reportId = null)
        {
            RequestParams.ReportId = reportId;
        }

        public IOnlineReportsDefinitionParams Properties => RequestParams;

        /// <summary>
        /// Each setter changes RequestParams and returns the same instance, so calls can be
        /// chained.
        /// </summary>
        public IOnlineReportsDefinition Closure(object closure)
        {
            RequestParams.Closure = closure;
            return this;
        }

        public IOnlineReportsDefinition ReportId(string reportID)
        {
            RequestParams.ReportId = reportID;
            return this;
        }

        public IOnlineReportsDefinition FullContent(bool fullContent)
        {
            RequestParams.FullContent = fullContent;
            return this;
        }
        /// <summary>
        /// Synchronous overloads block on the async path; GetAwaiter().GetResult() rethrows the
        /// original exception rather than an AggregateException.
        /// </summary>
        public IOnlineReportsResponse GetData(CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(cancellationToken).GetAwaiter().GetResult();
        }

        public IOnlineReportsResponse GetData(ISession session, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Uses Core.Session.DefaultSession; if that is null, the check in the four-argument
        /// GetDataAsync throws.
        /// </summary>
        public IOnlineReportsResponse GetData(Action<IOnlineReportsResponse, IOnlineReportsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(Core.Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public IOnlineReportsResponse GetData(ISession session, Action<IOnlineReportsResponse, IOnlineReportsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public Task<IOnlineReportsResponse> GetDataAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(Core.Session.DefaultSession, null, cancellationToken);
        }

        public Task<IOnlineReportsResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(session, null, cancellationToken);
        }

        public Task<IOnlineReportsResponse> GetDataAsync(Action<IOnlineReportsResponse, IOnlineReportsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            return GetDataAsync(Core.Session.DefaultSession, cb, cancellationToken);
        }

        public Task<IOnlineReportsResponse> GetDataAsync(ISession session, Action<IOnlineReportsResponse, IOnlineReportsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            // This method is not async, so a null session throws at the call rather than inside
            // the returned task.
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session), "GetDataAsync invalid parameter.");
            }

            return GetDataInternalAsync(session, cb, cancellationToken);
        }

        public async Task<IOnlineReportsResponse> GetDataInternalAsync(ISession session, Action<IOnlineReportsResponse, IOnlineReportsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The request is awaited first, the reply is parsed in the response constructor, and
            // only then does the callback receive the response, the parameters and the session.
            // ConfigureAwait(false) lets that continuation run without the caller's
            // synchronization context.
            OnlineReportsResponse response = new OnlineReportsResponse(await RequestParams.GetDataAsync(session, cancellationToken).ConfigureAwait(false), this);
            cb?.Invoke(response, RequestParams, session);
            return response;
        }

        internal class Params : IDataAccessor, IOnlineReportsDefinitionParams
        {
            public string ReportId { get; set; }
            public bool FullContent { get; set; }
            public object Closure { get; set; }

            /// <summary>
            /// Creates a new endpoint definition on each call for the "online-reports" endpoint of
            /// "data.news" and adds ReportId as a path parameter. It adds fullContent=true only
            /// when the flag is set; a false flag sends no query parameter.
            /// </summary>
            public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default(CancellationToken))
            {
                EndpointDefinition = EndpointRequest.Definition(session, "data.news", "online-reports");
                EndpointDefinition.PathParameter(ReportId);
                if (FullContent)
                {
                    EndpointDefinition.QueryParameter("fullContent", "true");
                }
                EndpointDefinition.Closure(Closure);
                return EndpointDefinition.GetDataAsync(session, cancellationToken);
            }

            /// <summary>
            /// Replaced on every GetDataAsync call, so it keeps only the most recent endpoint
            /// definition.
            /// </summary>
            private IEndpointDefinition EndpointDefinition { get; set; }

            /// <summary>
            /// Produces a brace-wrapped, multi-line text of the three parameters, one per
            /// tab-indented line.
            /// </summary>
            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendLine("{");
                builder.AppendLine("\tReportID: " + ReportId);
                builder.AppendLine($"\tFull Content: {FullContent}");
                builder.AppendLine($"\tClosure: {Closure}");
                builder.AppendLine("}");
                return builder.ToString();
            }
        }
    }

    internal class OnlineReportsResponse : IOnlineReportsResponse
    {
        private IEndpointResponse _response;
        private readonly bool _fullContent;

        public OnlineReportsResponse(IEndpointResponse response, IOnlineReportsDefinition definition)
        {
            // The flag is read from the definition at construction, so later changes to the
            // definition do not affect how this response is parsed.
            _fullContent = definition.Properties.FullContent;
            Response = response;
        }
        public IOnlineReportsData Data { get; internal set; }
        public JObject HttpStatus => Response.HttpStatus;
        public JToken HttpHeaders => Response.HttpHeaders;
        public bool IsSuccess => Response.IsSuccess;

        private IEndpointResponse Response
        {
            get => _response; set
            {
                _response = value;
                // On failure Data stays null, while HttpStatus, HttpHeaders and IsSuccess still
                // forward to the endpoint response.
                if (_response.IsSuccess)
                {
                    OnlineReportsData onlineReportsObject = new OnlineReportsData(_response.Data.Raw);
                    onlineReportsObject.OnlineReportStories = new List<IOnlineReportStory>();

                    // A missing or non-array "data" gives an empty story list. Non-object entries
                    // are skipped, so an array of three objects and one string yields three
                    // stories.
                    if (_response.Data.Raw["data"] is JArray jarray)
                    {
                        foreach (var story in jarray)
                        {
                            if (story is JObject storyToken)
                            {
                                onlineReportsObject.OnlineReportStories.Add(new OnlineReportStory(storyToken, _fullContent));
                            }
                        }
                    }
                    Data = onlineReportsObject;
                }
            }
        }
    }
}
