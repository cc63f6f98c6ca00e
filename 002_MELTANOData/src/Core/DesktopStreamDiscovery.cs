/*
 * Finds the streaming endpoints a desktop session can use by querying a discovery service through
 * a local proxy, once per configured API. Init first fills ProtocolTable from the delivery
 * "streaming" stanza, mapping each data format to a protocol. It then starts one concurrent
 * request per API that defines endpoints. Each response is filtered against that table and turned
 * into endpoint nodes keyed by endpoint string, and a default connection is picked: a
 * websocket-url override first, then a region match, then the first filtered endpoint. The
 * resulting API nodes go into StreamTable by API name, which TryGetValue, StreamingState,
 * RefreshStreamTokenAsync and Close read afterwards.
 */
using MELTANO.Data.Delivery;
using MELTANO.Data.Delivery.Stream;
using static MELTANO.Data.Delivery.Stream.Connection;

using Newtonsoft.Json.Linq;

using NLog;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Mime;
using System.Threading.Tasks;

namespace MELTANO.Data.Core
{
    internal class DesktopStreamDiscovery : IStreamDiscovery
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private bool _disposed;
        /// <summary>
        /// Keyed by the API property name from configuration. An entry is only added when retrieval
        /// produced a node. Additions happen under a lock on this dictionary because each API's
        /// retrieval task completes on its own thread pool thread.
        /// </summary>
        internal Dictionary<string, IStreamingApiNode> StreamTable { get; } = new Dictionary<string, IStreamingApiNode>();
        /// <summary>
        /// Maps a data-format string to the protocol it was listed under. For example, a protocol
        /// stanza "rdp" with data-formats ["a","b"] yields two entries, both RDP. The table decides
        /// which discovered services are kept and fills each EndpointNode's Protocol map.
        /// </summary>
        internal Dictionary<string, Session.StreamingProtocol> ProtocolTable { get; } = new Dictionary<string, Session.StreamingProtocol>();

        /// <summary>
        /// Contains additional behavior extensions which is only exposed and used within specific testing environments.
        /// </summary>
        private readonly IStreamingEndpointProvider _streamingEndpointProvider;

        public DesktopStreamDiscovery(IStreamingEndpointProvider provider = null)
        {
            // The provider performs the actual HTTP send of each discovery request, so a different
            // one can be supplied; without one the standard StreamingEndpointProvider is used.
            _streamingEndpointProvider = provider ?? new StreamingEndpointProvider();
        }

        /// <summary>
        /// Set on every Init call and used as the port of each discovery URI; Init's default leaves
        /// it at 0.
        /// </summary>
        private int ProxyPort { get; set; }

        /// <summary>
        /// Initiates the Session Streaming Discovery Query.  Desktop session EndPoint discovery is dependant upon a series of requests to the Platform AKA Core API Endpoint Discovery service.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="config">A factory constructed <see cref="IConfigDb"/>.</param>
        /// <param name="client">The given <see cref="HttpClient"/>.</param>
        /// <param name="port">The local proxy port.</param>
        public async Task Init(ISessionCore session, IConfigDb config, HttpClient client, int port = 0)
        {
            logger.Info("******************** Desktop streaming services -- Discovery Initiated *****************************");
            ProxyPort = port;
            // The protocol table must be filled before the stream table, because
            // AddStreamingEndpointsToApiNode keeps only services whose formats appear in it; with
            // an empty table every discovered service would be dropped.
            PopulateProtocolTableFrom(config);
            await PopulateStreamTable(session, config, client).ConfigureAwait(false);
            logger.Info("******************** Desktop streaming services -- Discovery Completed *****************************");
        }

        private async Task PopulateStreamTable(ISessionCore session, IConfigDb config, HttpClient client)
        {
            // Each child of this token is expected to be a property per API, carrying "url" and
            // "endpoints". When the stanza is absent, the method returns before StreamTable is
            // cleared, so entries from an earlier Init remain.
            JToken services = config.ApiParam("streaming");
            if (services == null)
            {
                return;
            }

            // Reset the streaming endpoints
            StreamTable.Clear();

            // One task per API with endpoints; each task catches its own retrieval failures and
            // returns null, so WhenAll normally completes even when some APIs fail.
            List<Task> tasks = new List<Task>();
            foreach (JToken api in services)
            {
                PopulateEndpointsRetrievalTaskList(session, config, client, tasks, api);
            }

            if (tasks.Count > 0)
            {
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            else
            {
                logger.Warn($"No available streams defined within configuration. streaming: {services}");
                // Raised when no API produced a task, for example when every API lacks
                // "endpoints". It propagates out of Init to the caller.
                throw new FormatException("No streams defined in configuration - See logs");
            }
        }

        private void PopulateEndpointsRetrievalTaskList(ISessionCore session, IConfigDb config, HttpClient client, List<Task> tasks, JToken api)
        {
            // Non-property children, such as the elements of a "streaming" value written as an
            // array, are skipped and so add no task.
            if (!(api is JProperty prop))
            {
                return;
            }

            JToken endpoints = prop.Value["endpoints"];
            if (endpoints == null)
            {
                logger.Warn("Streaming definition: " + prop.Name + " has no endpoints defined.  Ignoring.");
                return;
            }

            // Task.Run lets every API's discovery request proceed concurrently. The captured prop
            // and endpoints tokens are only read inside the task.
            tasks.Add(Task.Run(async () =>
            {
                IStreamingApiNode node = await RetrieveStreamingEndpointsAsync(session, client, config, prop, endpoints)
                    .ConfigureAwait(false);
                // Dictionary is not thread-safe and these tasks finish concurrently, so additions
                // are serialized on the table itself.
                lock (StreamTable)
                {
                    if (node != null)
                    {
                        StreamTable.Add(prop.Name ?? "", node);
                    }
                }

                return;
            }));
        }

        private void PopulateProtocolTableFrom(IConfigDb config)
        {
            // Each property name here is a protocol name, with "omm" and "rdp" recognized by
            // Protocol and any other name becoming UNKNOWN. Each property is expected to have a
            // "data-formats" array.
            JToken protocols = config.DeliveryParam("streaming");

            if (protocols == null)
            {
                return;
            }
            // Reset data format protocol list
            ProtocolTable.Clear();

            foreach (JToken tokenStreamingProtocol in protocols)
            {
                // Protocols whose "data-formats" is missing or not an array contribute nothing to
                // the table.
                if (tokenStreamingProtocol is JProperty protocol &&
                    protocol.Value.SelectToken("data-formats") is JArray)
                {
                    foreach (JToken format in protocol.Value.SelectToken("data-formats"))
                    {
                        // Dictionary.Add throws ArgumentException if the same format string is
                        // listed twice, whether under one protocol or two, and that exception
                        // leaves Init.
                        ProtocolTable.Add(format.ToString(), Protocol(protocol.Name));
                    }
                }
            }
        }

        /// <summary>
        /// The number of streaming endpoints based upon the number of discovered APIs.
        /// </summary>
        public int Count => StreamTable.Count;

        /// <summary>
        /// Gets the <see cref="State"/> of the streaming endpoints, <see cref="State.Opened"/> if any are available.
        /// <p>
        /// The state of the connection.
        /// </p>
        /// </summary>
        public State StreamingState
        {
            // Returns Opened as soon as any connection is Opened. Otherwise it returns the state
            // of the last connection inspected, or Closed when no endpoint has a connection. For
            // example, with two connections, neither Opened, the second one's state is returned.
            get
            {
                State state = State.Closed;

                foreach (var namedStreamingApiNode in StreamTable.Where((KeyValuePair<string, IStreamingApiNode> x) => x.Value != null))
                {
                    foreach (var namedEndpointNode in namedStreamingApiNode.Value.EndpointTable.Where((KeyValuePair<string, IEndpointNode> x) => x.Value.Connection != null))
                    {
                        state = namedEndpointNode.Value.Connection.State;
                        if (state == State.Opened)
                        {
                            return state;
                        }
                    }
                }

                return state;
            }
        }

        /// <summary>
        /// Closes all streaming discovery connections.
        /// <p>
        /// Performs application-defined tasks associated with freeing, releasing or resetting unmanaged resources.
        /// </p>
        /// </summary>
        public void Close()
        {
            // Every endpoint connection is disposed and each endpoint table emptied, then both
            // lookup tables are cleared. Lookups find nothing until Init runs again.
            foreach (var endpointTable in StreamTable.Where((KeyValuePair<string, IStreamingApiNode> x) => x.Value?.EndpointTable != null).Select((KeyValuePair<string, IStreamingApiNode> x) => x.Value.EndpointTable))
            {
                foreach (var namedEndpointNode in endpointTable)
                {
                    namedEndpointNode.Value.Connection?.Dispose();
                }

                endpointTable.Clear();
            }

            StreamTable.Clear();
            ProtocolTable.Clear();
        }

        /// <inheritdoc cref="IStreamDiscovery "/>
        public bool IsServiceMapped(string apiServiceName, string service)
        {
            return false;
        }

        /// <inheritdoc />
        public async Task RefreshStreamTokenAsync(string token)
        {
            // A null token is a no-op rather than being passed to the connections.
            if (token == null)
            {
                return;
            }

            foreach (var streamingApiNode in StreamTable.Where((KeyValuePair<string, IStreamingApiNode> x) => x.Value != null))
            {
                // Only endpoints that have a connection and RequiresCloudCredentials (true by
                // default on EndpointNode) are refreshed. The refreshes are awaited one after
                // another, not concurrently.
                foreach (var streamingEndpoint in streamingApiNode.Value.EndpointTable.Where((KeyValuePair<string, IEndpointNode> x) => x.Value.Connection != null && x.Value.RequiresCloudCredentials))
                {
                    await streamingEndpoint.Value.Connection.RefreshTokenAsync(token).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Attempts to select a <see cref="MELTANO.Data.Delivery.Stream.IConnection"/> for the API service name specified.
        /// </summary>
        /// <param name="apiServiceName">The API service name within configuration; i.e. hpcs, rdpnp, etc.</param>
        /// <param name="node">A streaming api node.</param>
        /// <returns>True if successfully found and set, False otherwise.</returns>
        public bool TryGetValue(string apiServiceName, out IEndpointNode node)
        {
            node = null;
            // The result is the API's default connection node, not the whole API node. An API that
            // was discovered but got no default still yields false.
            if (StreamTable.TryGetValue(apiServiceName, out IStreamingApiNode apiNode) && apiNode != null)
            {
                node = apiNode.DefaultStreamingConnection;
            }

            return node != null;
        }

        #region Dispose Pattern

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">Denotes if this function is called from <see cref="Dispose()"/> or from the Garbage Collector.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls are harmless because the flag stops a second Close.
            if (_disposed) return;

            if (disposing)
            {
                // Close runs only on the explicit Dispose path; from the finalizer, disposing is
                // false and the managed tables are left untouched.
                Close();
            }

            _disposed = true;
        }

        /// <summary>
        /// Conducts a final cleanup.
        /// </summary>
        ~DesktopStreamDiscovery()
        {
            Dispose(false);
        }

        #endregion

        /// <summary>
        /// Maps a configured streaming protocol name to its <see cref="Session.StreamingProtocol"/>.
        /// </summary>
        /// <param name="format">The protocol name within configuration.</param>
        /// <returns>The matching streaming protocol.</returns>
        private static Session.StreamingProtocol Protocol(string format)
        {
            // Unrecognized names map to UNKNOWN, but their formats are still recorded in
            // ProtocolTable and so still admit discovered services.
            switch (format)
            {
                case "omm": return Session.StreamingProtocol.OMM;
                case "rdp": return Session.StreamingProtocol.RDP;
                default: return Session.StreamingProtocol.UNKNOWN;
            }
        }

        /// <summary>
        /// Retrieves streaming endpoint(s) from the specified API service.
        /// </summary>
        /// <param name="session">The given session</param>
        /// <param name="httpClient">The given HTTP client message invoker.</param>
        /// <param name="config">The given configuration</param>
        /// <param name="api">The specific API service.</param>
        /// <param name="endpoint">The given endpoint path information.</param>
        /// <returns></returns>
        private async Task<IStreamingApiNode> RetrieveStreamingEndpointsAsync(ISessionCore session, HttpClient httpClient, IConfigDb config, JProperty api, JToken endpoint)
        {
            Uri discoveryEndpoint = null;
            try
            {
                UriBuilder builder = new UriBuilder
                {
                    Scheme = Uri.UriSchemeHttp,
                    Host = config.BaseUrl,
                    Port = ProxyPort,
                    Path = $"{config.SessionParam("api-proxy-paths.data-path", "")}{api.Value["url"]}{endpoint["path"]}",
                };
                discoveryEndpoint = builder.Uri;

                // The response is disposed once the session has processed its content, and that
                // happens before any endpoint processing.
                using (HttpResponseMessage httpResponse = await HttpDataRequestAsync(httpClient, discoveryEndpoint, session.AppKey).ConfigureAwait(false))
                {
                    var response = await session.ProcessResponseContentAsync(httpResponse).ConfigureAwait(false);
                    if (!response.IsSuccess)
                    {
                        // With debug logging on, every failure is logged as a warning with the
                        // full status. Otherwise a 403 is reported at Info level as missing
                        // permissions, and other numeric statuses as warnings.
                        if (logger.IsDebugEnabled)
                        {
                            logger.Warn($"Failed to query streaming discovery endpoint: {discoveryEndpoint} for service: {api.Name}.\n{response.HttpStatus}");
                        }
                        else
                        {
                            if (response.HttpStatus["HTTPStatusCode"] is JValue u)
                            {
                                if ((int)u == 403)
                                {
                                    logger.Info($"Streaming service: [{api.Name}] unavailable. Insufficient permissions for endpoint: [{discoveryEndpoint}]");
                                }
                                else
                                {
                                    logger.Warn($"Failed to query streaming discovery endpoint: {discoveryEndpoint} for service: {api.Name}.\n{response.HttpStatus}");
                                }
                            }
                        }


                        // A null result means this API gets no StreamTable entry.
                        return null;
                    }

                    // The discovery response must carry a "services" array; each element describes
                    // one candidate endpoint.
                    if (response.Data?.Raw["services"] is JArray services)
                    {
                        logger.Info($"Discovered {services.Count} streaming endpoint(s) from service: {api.Name} [{discoveryEndpoint}]");
                        return ProcessStreamingServices(services, api, endpoint, config.BaseUrl);
                    }
                    else
                    {
                        logger.Warn($"[SERVICE] stanza does not exist within the response: {response.Data.Raw}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from building the URI or sending the request, is
                // logged here. The method then returns null, so one failing API does not fault the
                // other discovery tasks.
                logger.Warn(ex, "Failed to process streaming discovery endpoint: " + (discoveryEndpoint?.ToString() ?? "<Undefined>") + " for service: " + api.Name);
            }

            return null;
        }

        /// <summary>
        /// Processes the streaming services by building and filtering the list based upon the data format as well as setting the default connection based upon regionality.
        /// </summary>
        /// <param name="services"></param>
        /// <param name="api"></param>
        /// <param name="endpoint"></param>
        /// <param name="baseUrl"></param>
        /// <returns></returns>
        private StreamingApiNode ProcessStreamingServices(JArray services, JProperty api, JToken endpoint, string baseUrl)
        {
            StreamingApiNode apiNode = new StreamingApiNode();
            // Nodes are built from every accepted service before the data-format filter runs.
            // EndpointTable therefore includes endpoints the filter later excludes; the filtered
            // list only limits the default choice.
            AddStreamingEndpointsToApiNode(services, api, apiNode);
            BuildEndpointNodes(apiNode, api, endpoint, baseUrl);
            IList<IStreamingEndpoint> filtered = FilterStreamingEndpoints(apiNode.DiscoveredEndpoints, api, endpoint);
            OverrideWebsocketUrl(api, endpoint, apiNode);
            ServiceMapping(apiNode, endpoint);
            // The region step runs only when neither the websocket-url override nor anything
            // earlier set a default.
            if (apiNode.DefaultStreamingConnection == null)
            {
                string region = null;

                if (endpoint["locations"] is JArray locationsArray)
                {
                    // Only the first entry of "locations" is used as the region to match.
                    region = locationsArray.First?.ToString();
                }

                if (region != null)
                {
                    logger.Info("API [" + api.Name + "]: Locating default streaming endpoint based on location: " + region);
                    SetDefaultStreamingConnectionByRegion(apiNode, filtered, region);
                }
            }

            // This is the final fallback and does nothing when a default is already set.
            SetFirstEndpointConnectionAsDefault(api, apiNode, filtered);
            return apiNode;
        }

        /// <summary>
        /// Sets the first endpoint as the <see cref="StreamingApiNode.DefaultStreamingConnection"/>.
        /// </summary>
        /// <param name="api">The API service request/query parameters.</param>
        /// <param name="apiNode">The API node.</param>
        /// <param name="endpoints">The discovered endpoints.</param>
        private static void SetFirstEndpointConnectionAsDefault(JProperty api, StreamingApiNode apiNode, IList<IStreamingEndpoint> endpoints)
        {
            if (apiNode.DefaultStreamingConnection == null)
            {
                // An empty filtered list leaves the default null, which makes TryGetValue return
                // false for this API.
                if (endpoints.Count > 0 && apiNode.EndpointTable.TryGetValue(endpoints[0].Endpoint, out IEndpointNode node))
                {
                    apiNode.DefaultStreamingConnection = node;
                }
            }

            if (apiNode.DefaultStreamingConnection != null)
            {
                logger.Info("Set default [" + api.Name + "] Desktop streaming endpoint: [" + apiNode.DefaultStreamingConnection.Host + "]");
            }
        }

        private static void SetDefaultStreamingConnectionByRegion(StreamingApiNode apiNode, IList<IStreamingEndpoint> endpoints, string location)
        {
            // Walks the endpoints in order. A case-insensitive exact region match sets the
            // default, and scanning stops only if that endpoint lists exactly one location. A
            // substring match sets the default when the endpoint lists more locations than the
            // previous substring match did. Trace with "us-east": A ["us-east-1a","us-east-1b"]
            // matches by substring (0<2), so A becomes default and currentMatch becomes 2. B
            // ["us-east"] then matches exactly, so B replaces A, and because B has one location
            // the loop ends.
            bool found = false;
            int currentMatch = 0;
            foreach (IStreamingEndpoint endpoint in endpoints)
            {
                if (found)
                {
                    break;
                }

                foreach (var region in endpoint.Location)
                {
                    if (region.Equals(location, StringComparison.OrdinalIgnoreCase))
                    {
                        SetDefaultStreamingConnection(apiNode, endpoint);
                        found = endpoint.Location.Length == 1;
                        break;
                    }
                    else if (currentMatch < endpoint.Location.Length && region.IndexOf(location, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        SetDefaultStreamingConnection(apiNode, endpoint);
                        currentMatch = endpoint.Location.Length;
                    }
                }
            }
        }

        /// <summary>
        /// Overrides the <see cref="StreamingApiNode.DefaultStreamingConnection"/> based upon the data expression of 'websocket-url'.
        /// </summary>
        /// <param name="api">The API service request/query parameters.</param>
        /// <param name="endpoint">The endpoint request/query parameters.</param>
        /// <param name="apiNode">The API service node.</param>
        private static void OverrideWebsocketUrl(JProperty api, JToken endpoint, StreamingApiNode apiNode)
        {
            // The URL must equal a discovered endpoint key exactly, meaning the endpoint string as
            // returned by the service and not the stripped Host. When it matches, it wins and the
            // region step is skipped.
            if (endpoint["websocket-url"] is JToken url)
            {
                logger.Info($"API [{api.Name}]: WebSocket URL overide: {url}");
                if (apiNode.EndpointTable.TryGetValue(url.ToString(), out IEndpointNode node))
                {
                    apiNode.DefaultStreamingConnection = node;
                    return;
                }

                logger.Warn($"Unable to override default Platform streaming endpoint: [{url}]. Endpoint not discovered within API service: [{api.Name}]");
            }
        }

        private void AddStreamingEndpointsToApiNode(JArray services, JProperty api, StreamingApiNode apiNode)
        {
            try
            {
                foreach (JToken jsonAsset in services)
                {
                    // A service is kept when at least one of its dataFormat entries is a key of
                    // ProtocolTable. Services without a dataFormat array are dropped.
                    if (jsonAsset["dataFormat"] is JArray dataFormats && dataFormats.FirstOrDefault(format => ProtocolTable.ContainsKey(format.ToString())) != null)
                    {
                        apiNode.DiscoveredEndpoints.Add(jsonAsset.ToObject<StreamingEndpoint>());
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure on one service stops the loop, but services already added stay in the
                // node.
                logger.Warn(ex, "Failed to discover endpoints for the API service: " + api.Name + ".  Ignoring.");
            }
        }

        /// <summary>
        /// Sets the <see cref="IStreamingApiNode.DefaultStreamingConnection"/> based upon the default endpoint from within the streaming definitions endpoint.
        /// </summary>
        /// <param name="apiNode">The API Node.</param>
        /// <param name="filteredEndpoint">A <see cref="IStreamingEndpoint"/>.</param>
        private static void SetDefaultStreamingConnection(StreamingApiNode apiNode, IStreamingEndpoint filteredEndpoint)
        {
            if (apiNode.EndpointTable.TryGetValue(filteredEndpoint.Endpoint, out IEndpointNode node))
            {
                apiNode.DefaultStreamingConnection = node;
            }
        }

        private void BuildEndpointNodes(StreamingApiNode apiNode, JProperty api, JToken endpoint, string baseUrl)
        {
            foreach (IStreamingEndpoint discoveredEndpoint in apiNode.DiscoveredEndpoints)
            {
                // Log Endpoint Information
                LogEndpointInformation(api, discoveredEndpoint);

                string endpointUrl;
                // The stored Host drops a leading BaseUrl or "localhost" prefix. For example, with
                // BaseUrl "localhost", "localhost:15000/ws" becomes ":15000/ws". Any other
                // endpoint string is kept whole.
                if (discoveredEndpoint.Endpoint.StartsWith(baseUrl))
                {
                    endpointUrl = discoveredEndpoint.Endpoint.Substring(baseUrl.Length);
                }
                else if (discoveredEndpoint.Endpoint.StartsWith("localhost"))
                {
                    endpointUrl = discoveredEndpoint.Endpoint.Substring("localhost".Length);
                }
                else
                {
                    endpointUrl = discoveredEndpoint.Endpoint;
                }

                EndpointNode endpointNode = new EndpointNode { Host = endpointUrl };

                foreach (string format in discoveredEndpoint.DataFormat)
                {
                    // Only the first format seen for each protocol is recorded, and formats
                    // missing from ProtocolTable are ignored.
                    if (ProtocolTable.TryGetValue(format, out Session.StreamingProtocol protocol) && !endpointNode.Protocol.ContainsKey(protocol))
                    {
                        endpointNode.Protocol[protocol] = format;
                    }
                }

                JToken path = endpoint["endpoint-path"];
                if (path != null)
                {
                    endpointNode.Path = path.ToString();
                }

                // The key is the original endpoint string, which is also what the override, region
                // and fallback lookups use. A repeated endpoint keeps its first node.
                if (apiNode.EndpointTable.ContainsKey(discoveredEndpoint.Endpoint))
                {
                    logger.Warn("Discovered duplicate endpoint: " + discoveredEndpoint.Endpoint + " for service: " + api.Name + ". Ignoring.");
                }
                else
                {
                    apiNode.EndpointTable.Add(discoveredEndpoint.Endpoint, endpointNode);
                }
            }
        }

        private static void LogEndpointInformation(JProperty api, IStreamingEndpoint discoveredEndpoint)
        {
            // The guard skips building the join strings unless debug logging is enabled.
            if (logger.IsEnabled(LogLevel.Debug))
            {
                var additionalInformation = "DataFormat(s): [" + string.Join(",", discoveredEndpoint.DataFormat) + "] Region(s): [" + string.Join(",", discoveredEndpoint.Location) + "]";
                logger.Debug("Discovered streaming endpoint: " + discoveredEndpoint.Endpoint + " Port:" + discoveredEndpoint.Port + " for service: [" + api.Name + "]\n\t" + additionalInformation);
            }
        }

        private static IList<IStreamingEndpoint> FilterStreamingEndpoints(IList<IStreamingEndpoint> serviceCollection, JProperty api, JToken endpoint)
        {
            // Matching against "data-format" is case-insensitive. When nothing matches, an empty
            // list comes back, so only the websocket-url override can still set a default. When
            // "data-format" is absent, the same unfiltered list instance is returned.
            var dataFormat = endpoint["data-format"]?.ToString();
            if (dataFormat != null)
            {
                var endpoints = new List<IStreamingEndpoint>();
                foreach (var streamingEndpoint in serviceCollection)
                {
                    if (streamingEndpoint.DataFormat.FirstOrDefault((string x) => x.Equals(dataFormat, StringComparison.OrdinalIgnoreCase)) != null)
                    {
                        endpoints.Add(streamingEndpoint);
                    }
                }

                if (endpoints.Count == 0)
                {
                    logger.Warn("Streaming discovery failed for API service: " + api.Name + ". Unable to find matches for the specified data format: " + dataFormat);
                }

                return endpoints;
            }

            return serviceCollection;
        }

        private static void ServiceMapping(StreamingApiNode apiNode, JToken endpoint)
        {
            // The names are copied as strings; when "service-endpoint-list" is absent or not an
            // array, ServiceEndpoints is left unchanged.
            if (endpoint["service-endpoint-list"] is JArray names)
            {
                apiNode.ServiceEndpoints = new List<string>();
                foreach (var name in names)
                {
                    apiNode.ServiceEndpoints.Add(name.ToString());
                }
            }
        }

        private Task<HttpResponseMessage> HttpDataRequestAsync(HttpClient client, Uri uri, string appKey)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);
            // The session's app key is sent in this header on every discovery GET.
            request.Headers.Add("x-tr-applicationid", appKey);
            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.Trace($"Sending HTTP request:\n{request}");
            }

            // The provider sends the request, and the returned response is disposed by the using
            // block in RetrieveStreamingEndpointsAsync.
            return _streamingEndpointProvider.SendAsync(client, request);
        }
    }
}
