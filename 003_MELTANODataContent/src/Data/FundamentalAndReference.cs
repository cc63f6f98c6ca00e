/*
 * Builds fundamental and reference data-grid requests for a universe of instruments and fields,
 * sends them through the session's endpoint, and wraps the reply in a data-set response. The
 * builder methods on FundamentalAndReferenceDefinition fill one Params object. GetDataAsync reads
 * the UDF switch and retry delay from the session config, then hands that Params object to
 * ProcessResponseAsync as the accessor. Params sends either a standard body or a UDF envelope,
 * depending on the switch and the session type. WaitTicketAsync then keeps re-posting while the
 * reply carries a ticket, and the final reply is parsed and passed to the optional callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.Data
{
    public static class FundamentalAndReference
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Loaded from the first session's config the first time a response is processed, then
        /// reused for every later call in the process, whatever session that call uses.
        /// </summary>
        private static JToken _dataConfig = null;

        public static IFundamentalAndReferenceDefinition Definition(params string[] universe)
        {
            return new FundamentalAndReferenceDefinition(universe);
        }

        /// <summary>
        /// ToArray copies the sequence, so later changes to the caller's collection do not reach
        /// the request; a null sequence throws ArgumentNullException.
        /// </summary>
        public static IFundamentalAndReferenceDefinition Definition(IEnumerable<string> universe)
        {
            return new FundamentalAndReferenceDefinition(universe.ToArray());
        }

        /// <summary>
        /// Starts with an empty universe, so the universe must be set later through Universe(...)
        /// for the request to name any instruments.
        /// </summary>
        public static IFundamentalAndReferenceDefinition Definition()
        {
            return new FundamentalAndReferenceDefinition(Array.Empty<string>());
        }

        /// <summary>
        /// Fetches through the accessor first, resolves any ticket, and only then parses the reply.
        /// The callback runs after the response object is built, and the same object is returned.
        /// </summary>
        internal static async Task<IDataSetResponse> ProcessResponseAsync<T>(
            ISession session,
            IDataAccessor accessor,
            Action<IDataSetResponse, T, ISession> cb,
            bool useUdf,
            int asyncRetryInMillisecs,
            CancellationToken cancellationToken)
            where T : class
        {
            // Get Data
            var response = await WaitTicketAsync(session, await accessor.GetDataAsync(session, cancellationToken).ConfigureAwait(false), asyncRetryInMillisecs, cancellationToken).ConfigureAwait(false);

            // Process the data response
            if (_dataConfig is null)
                _dataConfig = session.ConfigDb.ApiParam("data.datagrid.data");

            // The UDF message parser is used only when both the config switch is on and the
            // session is a desktop session; every other case uses the standard parser.
            var responseMsg = useUdf && session is IDesktopSession
                ? (IDataSetResponseMsg)new HistoricalPricing.UdfDataGridMsg(response)
                : new DataSetResponseMsg(response);

            var dataResponse = new DataSetResponse(_dataConfig, responseMsg);

            // If the accessor is not a T, the `as` cast gives null and the callback receives null
            // in that argument.
            cb?.Invoke(dataResponse, accessor as T, session);
            return dataResponse;
        }

        /// <summary>
        /// While a successful reply contains responses[0].ticket, it waits and then re-posts the
        /// ticket to the udf endpoint, recursing on each new reply until no ticket is returned or
        /// the reply fails. Failed replies and replies without a ticket are returned unchanged.
        /// </summary>
        private static async Task<IEndpointResponse> WaitTicketAsync(ISession session, IEndpointResponse response, int retryInMillisecs, CancellationToken cancellationToken)
        {
            if (response.IsSuccess)
            {
                if (response.Data?.Raw.SelectToken("responses[0].ticket") is JValue ticketTokenValue)
                {
                    if (response.Data?.Raw.SelectToken("responses[0].estimatedDuration") is JValue timeToken)
                    {
                        // The wait is the smaller of the configured delay and the server estimate,
                        // for example 3000 and 1200 give 1200. That value is passed on to the next
                        // round, so later waits never exceed it.
                        retryInMillisecs = Math.Min(retryInMillisecs, timeToken.ToObject<int>());
                    }

                    var definition = EndpointRequest.Definition(session, "data.datagrid", "udf").Method(EndpointRequest.Method.POST);
                    definition.BodyParameters(UDFContents(ticketTokenValue.ToString()));

                    logger.Debug($"Received UDF DataGrid ticket in response.  Retrying ticket in: {retryInMillisecs} ms...");

                    // Cancelling the token during the wait ends the loop with a
                    // TaskCanceledException.
                    await Task.Delay(retryInMillisecs, cancellationToken).ConfigureAwait(false);
                    response = await WaitTicketAsync(session, await definition.GetDataAsync(session, cancellationToken), retryInMillisecs, cancellationToken).ConfigureAwait(false);
                }
            }

            return response;
        }

        /// <summary>
        /// Wraps only the ticket in the same Entity/E/W/requests envelope that DefineUDFBody uses
        /// for a full request.
        /// </summary>
        private static JObject UDFContents(string ticket)
        {
            return new JObject
            {
                { "Entity", new JObject
                {
                    { "E", "DataGrid_StandardAsync" },
                    { "W", new JObject
                    {
                        { "requests", new JArray
                        {
                            new JObject
                            {
                                { "ticket", ticket }
                            }
                        }}
                    }}
                }}
            };
        }
    }

    internal class FundamentalAndReferenceDefinition : IFundamentalAndReferenceDefinition
    {
        /// <summary>
        /// A single Params instance holds all builder state. Properties and the callback both see
        /// this same object, so builder calls made later change what they report.
        /// </summary>
        private Params RequestParams { get; set; } = new();

        public FundamentalAndReferenceDefinition(params string[] universe)
        {
            RequestParams.Universe = universe;
        }

        public IDataGridDefinitionParams Properties => RequestParams;

        public IFundamentalAndReferenceDefinition Closure(object closure)
        {
            RequestParams.Closure = closure;
            return this;
        }

        public IFundamentalAndReferenceDefinition Universe(params string[] universe)
        {
            RequestParams.Universe = universe;
            return this;
        }

        public IFundamentalAndReferenceDefinition Universe(IEnumerable<string> universe)
        {
            return this.Universe(universe.ToArray());
        }

        public IFundamentalAndReferenceDefinition Fields(params string[] fields)
        {
            // A null array leaves any previously set fields untouched. An empty array replaces
            // them with an empty list, which is then sent as an empty "fields" array.
            if (fields != null)
            {
                var frFields = new FRField[fields.Length];
                for (int i = 0; i < fields.Length; i++)
                {
                    frFields[i] = new FRField(fields[i]);
                }
                RequestParams.Fields = frFields;
            }
            return this;
        }

        public IFundamentalAndReferenceDefinition Fields(IEnumerable<string> fields)
        {
            return this.Fields(fields.ToArray());
        }

        public IFundamentalAndReferenceDefinition Fields(params FRField[] fields)
        {
            RequestParams.Fields = fields;
            return this;
        }

        public IFundamentalAndReferenceDefinition Fields(IEnumerable<FRField> fields)
        {
            return this.Fields(fields.ToArray());
        }

        public IFundamentalAndReferenceDefinition Output(string output)
        {
            RequestParams.Output = output;
            return this;
        }

        public IFundamentalAndReferenceDefinition Parameters(JObject parameters)
        {
            RequestParams.Parameters = parameters;
            return this;
        }

        public IDataSetResponse GetData(CancellationToken cancellationToken = default)
        {
            // Blocks the calling thread until the async request and every ticket retry have
            // finished.
            return GetDataAsync(cancellationToken).GetAwaiter().GetResult();
        }

        public IDataSetResponse GetData(ISession session, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();
        }

        public IDataSetResponse GetData(Action<IDataSetResponse, IDataGridDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            // Uses Session.DefaultSession; if that is null, the check in GetDataAsync throws.
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public IDataSetResponse GetData(ISession session, Action<IDataSetResponse, IDataGridDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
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

        public Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, IDataGridDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken);
        }

        public Task<IDataSetResponse> GetDataAsync(ISession session, Action<IDataSetResponse, IDataGridDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            if (session is null)
                throw new ArgumentNullException(nameof(session), "GetDataAsync invalid parameter.");

            // The UDF flag must be stored on RequestParams before the call, because
            // Params.GetDataAsync reads it when it builds the request body. It is re-read from
            // config on every call.
            RequestParams.UseUDF = session.ConfigDb.ApiParam("data.datagrid.use_udf", defaultVal: false);
            var retryInMillisecs = session.ConfigDb.ApiParam("data.datagrid.async_retry_time_in_ms", defaultVal: 3_000);
            // The retry delay defaults to 3000 ms when the config has no value.
            return FundamentalAndReference.ProcessResponseAsync(session, RequestParams, cb, RequestParams.UseUDF, retryInMillisecs, cancellationToken);
        }

        /// <summary>
        /// Serves both as the data accessor that sends the request and as the read-only parameter
        /// view handed to callers.
        /// </summary>
        internal class Params : IDataAccessor, IDataGridDefinitionParams
        {
            public string[] Universe { get; internal set; }
            public FRField[] Fields { get; internal set; }
            public JObject Parameters { get; internal set; }
            public string Output { get; internal set; }
            public object Closure { get; internal set; }

            internal bool UseUDF { get; set; }

            public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
            {
                // UDF is used only for desktop sessions. With the flag on and any other session
                // type, the request goes to the root endpoint with the standard body.
                var isUDF = UseUDF && session is IDesktopSession;
                var url = "root";

                if (isUDF)
                    url = "udf";

                // The endpoint definition is rebuilt and replaced on every call, and carries the
                // closure so that it flows with the request.
                EndpointDefinition = EndpointRequest.Definition(session, DefinitionApi, url).Method(EndpointRequest.Method.POST);
                var body = isUDF ? DefineUDFBody() : DefineRDPBody();
                EndpointDefinition.BodyParameters(body);
                EndpointDefinition.Closure(Closure);

                return EndpointDefinition.GetDataAsync(session, cancellationToken);
            }

            /// <summary>
            /// Sends only each field's name. For universe ["VOD.L"] and field TR.PriceClose, it
            /// produces {"universe":["VOD.L"],"fields":["TR.PriceClose"]}. Parameters and output
            /// are added only when set.
            /// </summary>
            private JObject DefineRDPBody()
            {
                var parameters = new JObject { { "universe", DefineUniverse() } };

                if (this.Fields != null)
                {
                    var fields = new JArray();
                    foreach (var field in Fields)
                    {
                        fields.Add(field.Field);
                    }
                    parameters.Add("fields", fields);
                }

                if (this.Parameters != null)
                {
                    parameters.Add("parameters", this.Parameters);
                }

                if (this.Output != null)
                {
                    parameters.Add("output", this.Output);
                }

                return parameters;
            }

            /// <summary>
            /// Each field becomes an object with its name and, when present, its parameters,
            /// lower-cased sort, and sortPriority. The single request object is then wrapped in the
            /// Entity envelope under W.requests.
            /// </summary>
            private JObject DefineUDFBody()
            {
                var requests = new JObject { { "instruments", DefineUniverse() } };

                if (Fields != null)
                {
                    var fields = new JArray();
                    foreach (var fr in Fields)
                    {
                        var field = new JObject { { "name", fr.Field } };
                        if (fr.Parameters != null)
                        {
                            field["parameters"] = JObject.FromObject(fr.Parameters);
                        }

                        if (fr.Sort != null)
                        {
                            field["sort"] = fr.Sort.ToString().ToLower();
                        }

                        if (fr.Priority != null)
                        {
                            field["sortPriority"] = fr.Priority;
                        }

                        fields.Add(field);
                    }

                    requests.Add("fields", fields);
                }

                if (this.Parameters != null)
                {
                    requests.Add("parameters", this.Parameters);
                }

                if (this.Output != null)
                {
                    requests.Add("output", this.Output);
                }

                return new JObject {
                    { "Entity", new JObject
                    {
                        { "E", "DataGrid_StandardAsync" },
                        { "W", new JObject
                        {
                            { "requests", new JArray
                            {
                                requests
                            }}
                        }}
                    }}
                };
            }

            /// <summary>
            /// A null universe produces an empty JSON array, so both request bodies always contain
            /// the universe key.
            /// </summary>
            private JArray DefineUniverse()
            {
                var universe = new JArray();
                foreach (var instrument in Universe ?? Enumerable.Empty<string>())
                {
                    universe.Add(instrument);
                }
                return universe;
            }

            private IEndpointDefinition EndpointDefinition { get; set; }

            /// <summary>
            /// An empty or null universe and null fields print as blank values. Field entries are
            /// joined with a tab before each comma.
            /// </summary>
            public override string ToString()
            {
                var str = new System.Text.StringBuilder();
                str.AppendLine("{");
                str.AppendLine($"\tUniverse: {(Universe is not null && Universe.Length > 0 ? string.Join(",", this.Universe) : null)}");
                str.AppendLine($"\tFields: {(Fields is not null ? string.Join("\t,", this.Fields.Select(x => x.ToString())) : null)}");
                str.AppendLine($"\tParameters: {this.Parameters}");
                str.AppendLine($"\tOutput: {this.Output}");
                str.AppendLine($"\tClosure: {this.Closure}");
                str.AppendLine("}");
                return str.ToString();
            }

            /// <summary>
            /// Used as the endpoint config key passed to EndpointRequest.Definition for every
            /// request this object sends.
            /// </summary>
            private string DefinitionApi { get; } = "data.datagrid";
        }
    }
}
