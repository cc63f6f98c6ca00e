/*
 * Discovers platform streaming endpoints from configuration and keeps them, grouped by API name,
 * for later connection lookups. Init first fills ProtocolTable from the delivery "streaming"
 * section. It then starts one parallel task for each API property under the api "streaming"
 * section that has "endpoints". Each task queries that API's discovery URL, turns the returned
 * services into endpoint nodes, picks a default connection and, on success, stores the node in
 * StreamTable. Callers then read the tables through TryGetValue, IsServiceMapped and
 * StreamingState, push new tokens through RefreshStreamTokenAsync, and end with Close or Dispose.
 * ProtocolTable must be filled before any services are processed, because a discovered service is
 * kept only when one of its data formats is a key in that table.
 */
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using NLog;
using System;

namespace MELTANO.Data.Core
{
    #region IStreamingApiNode

    /// <summary>
    /// Streaming API Node represents the API service defined within the configuration.
    /// </summary>
    internal interface IStreamingApiNode
    {
        /// <summary>
        /// Set of service endpoints discovered for this API.
        /// </summary>
        IList<IStreamingEndpoint>? DiscoveredEndpoints { get; }

        /// <summary>
        /// Set of service endpoints disclosed within the relay endpoint created for each service endpoint.
        /// </summary>
        IList<string>? ServiceEndpoints { get; set; }

        /// <summary>
        /// A set of platform streaming connections grouped by endpoint.
        /// </summary>
        IDictionary<string, IEndpointNode> EndpointTable { get; }

        /// <summary>
        /// Default streaming connection determined based on the consumer location.
        /// </summary>
        IEndpointNode? DefaultStreamingConnection { get; set; }
    }

    /// <summary>
    /// Streaming API Node
    /// </summary>
    internal class StreamingApiNode : IStreamingApiNode
    {
        /// <summary>
        /// Map of all RTO endpoints defined within the API node.
        /// </summary>
        public IDictionary<string, IEndpointNode> EndpointTable { get; } = new Dictionary<string, IEndpointNode>();

        /// <inheritdoc />
        public IList<IStreamingEndpoint>? DiscoveredEndpoints { get; } = new List<IStreamingEndpoint>();

        /// <inheritdoc />
        public IList<string>? ServiceEndpoints { get; set; }

        /// <inheritdoc />
        public IEndpointNode? DefaultStreamingConnection { get; set; }
    }

    #endregion

    /// <summary>
    /// Platform Api Discovery
    /// </summary>
    internal class PlatformStreamDiscovery : IStreamDiscovery
    {
        #region Properties

        /// <summary>
        /// Stream stateTable containing discovered API service nodes.
        /// </summary>
        internal IDictionary<string, IStreamingApiNode?> StreamTable { get; } = new Dictionary<string, IStreamingApiNode?>();

        /// <summary>
        /// Protocol mapping table to support identify data format required when connecting to the service.
        /// </summary>
        internal IDictionary<string, Session.StreamingProtocol> ProtocolTable { get; } = new Dictionary<string, Session.StreamingProtocol>();

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Sends each discovery request; see HttpDataRequestAsync.
        /// </summary>
        private readonly IStreamingEndpointProvider _streamingEndpointProvider;
        
        /// <summary>
        /// Lets Dispose run Close only once, whether it is called directly or from the finalizer.
        /// </summary>
        private bool _disposed;

        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// PlatformApiDiscovery constructor
        /// </summary>
        public PlatformStreamDiscovery(IStreamingEndpointProvider? provider = null) 
        {
            // A provider can be passed in to replace how requests are sent; without one, a
            // StreamingEndpointProvider is created.
            _streamingEndpointProvider = provider ?? new StreamingEndpointProvider();
        }
        #endregion

        /// <summary>
        /// Init platform streaming - platform api discovery and endpoint retrieval.
        /// </summary>
        /// <param name="session">Consumer session</param>
        /// <param name="config">Data library configuration</param>
        /// <param name="client">HttpClient for API endpoint discovery request</param>
        /// <param name="port">Streaming client port.  Default platform streaming port:443</param>
        /// <returns>Task</returns>
        public async Task Init(ISessionCore session, IConfigDb config, HttpClient client, int port = 0)
        {
            logger.Info("******************** Platform streaming services -- Discovery Initiated *****************************");

            // Must run before the discovery tasks start, because AddStreamingEndpointsToApiNode
            // filters services against ProtocolTable.
            PopulateProtocolTableFrom(config);

            // When there is no streaming API section, no tasks are created and Init finishes with
            // StreamTable empty, without throwing.
            var streamingConfig = config.ApiParam("streaming");
            if (streamingConfig != null)
            {
                var tasks = new List<Task>();
                foreach (var apiEndpoint in streamingConfig)
                {
                    PopulateEndpointsRetrievalTaskList(session, config, client, tasks, apiEndpoint);
                }

                // Discovery failures inside a task are caught and logged in
                // RetrieveStreamingEndpointsAsync, so WhenAll normally completes. APIs that failed
                // are simply absent from StreamTable.
                if (tasks.Count > 0)
                    await Task.WhenAll(tasks).ConfigureAwait(false);
                else
                {
                    logger.Warn($"No available streams defined within configuration. streaming: {streamingConfig}");
                    // This is thrown only when the section exists but no entry produced a task,
                    // either because no entry is a JProperty or because none has "endpoints".
                    throw new FormatException("No streams defined in configuration - See logs");
                }
            }

            logger.Info("******************** Platform streaming services -- Discovery Completed *****************************");
        }

        private void PopulateEndpointsRetrievalTaskList(ISessionCore session, IConfigDb config, HttpClient client, List<Task> tasks, JToken apiEndpoint)
        {
            // Entries that are not named properties are skipped silently, so they add no task.
            if (apiEndpoint is not JProperty api)
                return;

            var endpoints = api.Value["endpoints"];
            if (endpoints == null)
            {
                logger.Warn($"Streaming definition: {api.Name} has no endpoints defined.  Ignoring.");
                return;
            }

            // Each API is discovered on its own thread-pool task, so several discovery requests
            // can be in flight at once.
            tasks.Add(Task.Run(async () =>
            {
                var endpoint = await RetrieveStreamingEndpointsAsync(session, client, config, api, endpoints).ConfigureAwait(false);
                // The tasks can finish concurrently and Dictionary is not thread-safe, so every
                // write to StreamTable goes through this lock.
                lock (StreamTable)
                {
                    // A null result, meaning a failed or empty discovery, leaves no entry for the
                    // API. A null property name would be stored under the empty key.
                    if (endpoint != null)
                        StreamTable.Add(api.Name ?? "", endpoint);
                }
            }));
        }

        private void PopulateProtocolTableFrom(IConfigDb config)
        {
            // Each property in this section is a protocol name, such as "omm", holding a
            // "data-formats" array. Every format string becomes a key that maps to that protocol.
            var protocols = config.DeliveryParam("streaming");
            if (protocols == null)
                return;

            foreach (var protocol in protocols)
            {
                if (protocol is not JProperty prop) 
                    continue;
                
                if (prop.Value.SelectToken("data-formats") is JArray formats)
                {
                    // Dictionary.Add throws when the same format string is listed twice, whether
                    // under one protocol or under two. That exception leaves Init before any
                    // discovery starts.
                    foreach (var format in formats) 
                        ProtocolTable.Add(format.ToString(), Protocol(prop.Name));
                }
            }
        }

        /// <summary>
        /// Get streaming connection endpoint.
        /// </summary>
        /// <param name="apiServiceName">Streaming service definition name</param>
        /// <param name="node">Unique streaming endpoint stanza</param>
        /// <returns>True - if configuration exists</returns>
        public bool TryGetValue(string apiServiceName, out IEndpointNode? node)
        {
            node = null;
            // Returns false when the API was never discovered, when its stored node is null, or
            // when discovery chose no default connection.
            if (StreamTable.TryGetValue(apiServiceName, out var apiNode) && apiNode != null)
            {
                node = apiNode.DefaultStreamingConnection;
            }
            return node != null;
        }

        /// <summary>
        /// Test for service mapping within the named streaming client.
        /// </summary>
        /// <param name="apiServiceName">Streaming service definition name</param>
        /// <param name="service">Streaming client service name</param>
        public bool IsServiceMapped(string apiServiceName, string service)
        {
            // ServiceEndpoints is set only when the endpoint configuration has a
            // "service-endpoint-list". Without that list, the null checks below make the result
            // false.
            if (Count > 0 && service != null)
            {
                if (StreamTable.TryGetValue(apiServiceName, out var apiNode))
                    return apiNode?.ServiceEndpoints?.Contains(service) ?? false;
            }
            return false;
        }

        /// <summary>
        /// Total number of streaming endpoints cached within the streaming discovery.
        /// </summary>
        public int Count => StreamTable.Count;

        /// <summary>
        /// Streaming session State of the user session.
        /// </summary>
        public Delivery.Stream.Connection.State StreamingState
        {
            get
            {
                // With no connections at all, the state stays Closed.
                var state = Delivery.Stream.Connection.State.Closed;
                // Scans every connection and stops at the first one that is Opened. Otherwise the
                // result is the state of the last connection visited. For example, connections in
                // the states Closed, Opened and Closed give Opened, while connections in the
                // states Opened-less Closed then Pending give Pending.
                foreach (var node in StreamTable.Where(x => x.Value != null))
                {
                    foreach (var endpointNode in node.Value!.EndpointTable.Where(x => x.Value.Connection != null))
                    {
                        state = endpointNode.Value.Connection!.State;
                        if (state == Delivery.Stream.Connection.State.Opened)
                            break;
                    }
                    if (state == Delivery.Stream.Connection.State.Opened)
                        break;
                }
                return state;
            }
        }

        /// <summary>
        /// Close streaming endpoints. Including streaming connections. 
        /// </summary>
        public void Close()
        {
            // Disposes every connection of every API node and empties that node's collections.
            // Both tables are then cleared, so TryGetValue and Count report nothing until Init
            // runs again.
            foreach (var endpoint in StreamTable
                                     .Where(x => x.Value != null)
                                     .Where(x => x.Value!.EndpointTable != null)
                                     .Select(x => x.Value!))
            {
                foreach (var nodes in endpoint.EndpointTable)
                {
                    nodes.Value.Connection?.Dispose();
                }
                endpoint.EndpointTable.Clear();
                endpoint.DiscoveredEndpoints?.Clear();
                endpoint.ServiceEndpoints?.Clear();
            }
            StreamTable.Clear();
            ProtocolTable.Clear();
        }

        /// <summary>
        /// Refresh streaming endpoint token.
        /// </summary>
        /// <param name="token">Next refresh token. Ignore if the parameter is invalid.</param>
        /// <returns>Task</returns>
        public async Task RefreshStreamTokenAsync(string token)
        {
            // A null token is ignored, and no connection is touched.
            if (token == null)
                return;
            
            foreach (var node in StreamTable.Where(x => x.Value != null))
            {
                // Only connections that exist and are marked as needing cloud credentials are
                // refreshed. They are refreshed one after another, each awaited in turn.
                foreach (var nodes in node.Value!.EndpointTable.Where(x => x.Value.Connection != null && x.Value.RequiresCloudCredentials))
                {
                    await nodes.Value.Connection!.RefreshTokenAsync(token).ConfigureAwait(false);
                }
            }
        }
        
        /// <summary>
        /// Implementation of the Dispose IDisposable. 
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                // The flag is set before Close runs, so a second Dispose, including the one from
                // the finalizer, does nothing more.
                _disposed = true;
                Close();
            }
            GC.SuppressFinalize(this);
        }

        ~PlatformStreamDiscovery()
        {
            // The finalizer goes through Dispose, so it also disposes any connections still held
            // in StreamTable.
            Dispose();
        }

        /// <summary>
        /// Matching is case-sensitive, so any protocol name other than exactly "omm" or "rdp" maps
        /// to UNKNOWN.
        /// </summary>
        private static Session.StreamingProtocol Protocol(string format) =>
            format switch
            {
                "omm" => Session.StreamingProtocol.OMM,
                "rdp" => Session.StreamingProtocol.RDP,
                _ => Session.StreamingProtocol.UNKNOWN,
            };
        
        /// <summary>
        /// Request service endpoints.
        /// </summary>
        /// <param name="session">Consumer session</param>
        /// <param name="httpClient">Http client used to request endpoint service</param>
        /// <param name="config">Service configuration</param>
        /// <param name="api">Service API node <see cref="JProperty"/></param>
        /// <param name="endpoint">endpoint node to process</param>
        /// <returns><see cref="IStreamingApiNode"/></returns>
        private async Task<IStreamingApiNode?> RetrieveStreamingEndpointsAsync(ISessionCore session, HttpClient httpClient, IConfigDb config, JProperty api, JToken endpoint)
        {
            Uri? discoveryEndpoint = null;
            try
            {
                // The discovery URL is the configured base URL, the API's "url" value and the
                // endpoint's "path" value joined as plain text. A malformed result throws here and
                // is handled by the catch below.
                discoveryEndpoint = new Uri($"{config.BaseUrl}{api.Value["url"]}{endpoint["path"]}");

                // When the session has no access token yet, the request is sent with a bare Basic
                // scheme instead of a Bearer token.
                using var httpResponse = await HttpDataRequestAsync(httpClient, discoveryEndpoint, session.AccessToken).ConfigureAwait(false);
                var endpointResponse = await session.ProcessResponseContentAsync(httpResponse).ConfigureAwait(false);
                if (!endpointResponse.IsSuccess)
                {
                    // With debug logging on, every failure is logged as a warning with the full
                    // HTTP status. Otherwise a 403 is logged only at Info level, because it means
                    // the user lacks permission for that service.
                    if (logger.IsDebugEnabled)
                        logger.Warn($"Failed to query streaming discovery endpoint: {discoveryEndpoint} for service: {api.Name}.\n{endpointResponse.HttpStatus}");
                    else if (endpointResponse.HttpStatus["HTTPStatusCode"] is JValue statusCode)
                    {
                        if ((int)statusCode == 403) // 403 - Forbidden
                        {
                            logger.Info($"Streaming service: [{api.Name}] unavailable. Insufficient permissions for endpoint: [{discoveryEndpoint}]");
                        }
                        else
                        {
                            logger.Warn($"Failed to query streaming discovery endpoint: {discoveryEndpoint} for service: {api.Name}.\n{endpointResponse.HttpStatus}");
                        }

                    }
                    // Returning null keeps this API out of StreamTable.
                    return null;
                }

                // Only a "services" array in the response body counts as a result. Any other
                // response shape falls through to the warning and returns null.
                if (endpointResponse.Data?.Raw["services"] is JArray services)
                {
                    logger.Info($"Discovered {services.Count} streaming endpoint(s) from the service: {api.Name} [{discoveryEndpoint}]");

                    return ProcessStreamingServices(services, api, endpoint);
                }

                logger.Warn($"[SERVICE] stanza does not exist within the response: {endpointResponse.Data.Raw}");
            }
            catch (Exception ex)
            {
                // Any exception during the request or while processing is logged here and turned
                // into a null result, so it does not fail Init.
                logger.Warn(ex, $"Failed to process streaming discovery endpoint: {discoveryEndpoint?.ToString() ?? "<Undefined>"} for service: {api.Name}");
            }
            return null;
        }

        private StreamingApiNode ProcessStreamingServices(JArray services, JProperty api, JToken endpoint)
        {
            StreamingApiNode apiNode = new StreamingApiNode();
            
            // The order of these steps matters. The endpoint table is built from every kept
            // service, filtering affects only which endpoint becomes the default, and the
            // websocket-url override is applied before any region or first-endpoint choice.
            AddStreamingEndpointsToApiNode(services, api, apiNode);

            BuildEndpointNodes(apiNode, api, endpoint);

            var filteredEndpoints = FilterStreamingEndpoints(apiNode.DiscoveredEndpoints!, api, endpoint);

            OverrideWebsocketUrl(api, endpoint, apiNode);

            ServiceMapping(apiNode, endpoint);
            
            // A websocket-url override that succeeded skips region selection. Region selection in
            // turn runs only when a "locations" array has a first entry; later entries are not
            // used.
            if (apiNode.DefaultStreamingConnection == null)
            {
                string? location = null;
                if (endpoint["locations"] is JArray { } locations)
                {
                    location = locations.First?.ToString();
                }

                if (location != null)
                {
                    logger.Info($"API [{api.Name}]: Locating default streaming endpoint based on location: {location}");
                    SetDefaultStreamingConnectionByRegion(apiNode, filteredEndpoints, location);
                }
            }

            // This runs last, so the first filtered endpoint becomes the default only when neither
            // the override nor the region search set one. When all three leave it null, the API is
            // still stored but TryGetValue returns false for it.
            SetFirstEndpointConnectionAsDefault(api, apiNode, filteredEndpoints);

            return apiNode;
        }

        private static void SetFirstEndpointConnectionAsDefault(JProperty api, StreamingApiNode apiNode, IList<IStreamingEndpoint> endpoints)
        {
            if (apiNode.DefaultStreamingConnection == null && 
                endpoints.Count > 0 && 
                apiNode.EndpointTable.TryGetValue(endpoints[0].Endpoint, out var endpointNode))
            {
                apiNode.DefaultStreamingConnection = endpointNode;
            }

            if (apiNode.DefaultStreamingConnection != null)
                logger.Info($"Set default [{api.Name}] Platform streaming endpoint: [{apiNode.DefaultStreamingConnection.Host}]");
        }

        private static void SetDefaultStreamingConnectionByRegion(StreamingApiNode apiNode, IList<IStreamingEndpoint> endpoints, string location)
        {
            // An exact, case-insensitive match on a location sets the default. The search ends
            // only when that endpoint lists a single location; otherwise later endpoints may still
            // replace the choice. Failing an exact match, a location that contains the wanted text
            // is accepted when its endpoint lists more locations than the best one so far. For
            // example, with the wanted location "east", an endpoint listing ["a-east"] sets
            // longestLocation to 1, and a later endpoint listing ["b-east", "c-east"] replaces it
            // and raises it to 2.
            var stop = false;
            var longestLocation = 0;
            foreach (var endpoint in endpoints)
            {
                if (stop)
                    break;
                foreach (var loc in endpoint.Location)
                {
                    if (loc.Equals(location, StringComparison.OrdinalIgnoreCase))
                    {
                        SetDefaultStreamingConnection(apiNode, endpoint);
                        stop = endpoint.Location.Length == 1;
                        break; // location match - stop search
                    }
                    // Find the longest matching location.
                    if (longestLocation < endpoint.Location.Length && loc.IndexOf(location, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        SetDefaultStreamingConnection(apiNode, endpoint);
                        longestLocation = endpoint.Location.Length;
                    }
                }
            }
        }

        private static void OverrideWebsocketUrl(JProperty api, JToken endpoint, StreamingApiNode apiNode)
        {
            var websocketUrl = endpoint["websocket-url"];
            if (websocketUrl == null)
                return;

            logger.Info($"API [{api.Name}]: WebSocket URL overide: {websocketUrl}");
            // The override is looked up among all discovered endpoints, not only the filtered
            // ones, by its exact host string.
            if (apiNode.EndpointTable.TryGetValue(websocketUrl.ToString(), out var overrideEndpointNode))
            {
                apiNode.DefaultStreamingConnection = overrideEndpointNode;
            }
            else
            {
                logger.Warn($"Unable to override default Platform streaming endpoint: [{websocketUrl}]. Endpoint not discovered within API service: [{api.Name}]");
            }
        }
        
        private void AddStreamingEndpointsToApiNode(JArray services, JProperty api, StreamingApiNode apiNode)
        {
            try
            {
                // Get list of available data format protocols
                foreach (var service in services)
                {
                    // Give some leeway by allowing the data-format tree to be missing
                    if (service["dataFormat"] is JArray formats)
                    {
                        // A service is kept when at least one of its formats is a known protocol
                        // format. Services with no "dataFormat" array are skipped.
                        if (formats.FirstOrDefault(format => ProtocolTable.ContainsKey(format.ToString())) != null)
                        {
                            apiNode.DiscoveredEndpoints!.Add(service.ToObject<StreamingEndpoint>()!);
                        }
                    }
                }
            }
            catch (Exception ex) 
            { 
                // A service that fails to deserialize stops the loop. Endpoints added before it
                // are kept, and the services after it are dropped.
                logger.Warn(ex,$"Failed to discover endpoints for the API service: {api.Name}.  Ignoring.");
            }
        }

        private static void SetDefaultStreamingConnection(StreamingApiNode apiNode, IStreamingEndpoint filteredEndpoint)
        {
            // Endpoints missing from the table leave the current default unchanged.
            if (apiNode.EndpointTable.TryGetValue(filteredEndpoint.Endpoint, out var endpointNode))
            {
                apiNode.DefaultStreamingConnection = endpointNode;
            }
        }

        private void BuildEndpointNodes(StreamingApiNode apiNode, JProperty api, JToken endpoint)
        {
            foreach (var subEndpoint in apiNode.DiscoveredEndpoints!)
            {
                // One node is created per discovered endpoint host, and every node is marked as
                // requiring a secure connection.
                EndpointNode endpointNode = new EndpointNode
                {
                    Host = subEndpoint.Endpoint,
                    RequiresSecureConnection = true
                };

                // Process list of available data format protocols
                foreach (var df in subEndpoint.DataFormat)
                {
                    // Formats that are not in ProtocolTable are ignored. When two formats map to
                    // the same protocol, the first is kept, so ["x", "y"] both mapping to OMM give
                    // Protocol[OMM] = "x".
                    if (ProtocolTable.TryGetValue(df, out var dfp))
                    {
                        // Keep first/default definition. Ignore duplicate protocol
                        if (!endpointNode.Protocol.ContainsKey(dfp))
                        {
                            endpointNode.Protocol[dfp] = df;
                        }
                    }
                }

                // Merge the endpoint specified endpoint path if specified.  It will be used post connection establish, Login request
                if (endpoint["endpoint-path"] is JToken path)
                {
                    endpointNode.Path = path.ToString();
                }

                // Duplicates are detected by host string alone, so a second entry for the same
                // host with a different port or region is dropped and the first one is kept.
                if (apiNode.EndpointTable.ContainsKey(subEndpoint.Endpoint))
                {
                    var ids = $"DataFormat(s): [{String.Join(",", subEndpoint.DataFormat)}] Region(s): [{String.Join(",", subEndpoint.Location)}]";
                    logger.Warn($"Discovered duplicate endpoint: {subEndpoint.Endpoint} Port: {subEndpoint.Port} for service: {api.Name}\n\t{ids}. Ignoring.");
                }
                else
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        var ids = $"DataFormat(s): [{String.Join(",", subEndpoint.DataFormat)}] Region(s): [{String.Join(",", subEndpoint.Location)}]";
                        logger.Debug($"Discovered streaming endpoint: {subEndpoint.Endpoint} Port:{subEndpoint.Port} for service: [{api.Name}]\n\t{ids}");
                    }
                    apiNode.EndpointTable.Add(subEndpoint.Endpoint, endpointNode);
                }
            }
        }

        private static IList<IStreamingEndpoint> FilterStreamingEndpoints(IList<IStreamingEndpoint> serviceCollection, JProperty api, JToken endpoint)
        {
            // With no "data-format" configured, the full list is returned unchanged. Otherwise
            // only endpoints listing that format, compared case-insensitively, are kept. An empty
            // result means region and first-endpoint selection cannot choose a default.
            var dataFormat = endpoint["data-format"]?.ToString();
            if (dataFormat == null)
                return serviceCollection;

            // Find all matching endpoints with selected data format.
            List<IStreamingEndpoint> subServices = new List<IStreamingEndpoint>();
            foreach (var subEndpoint in serviceCollection)
            {
                if (subEndpoint.DataFormat.FirstOrDefault(x => x.Equals(dataFormat, StringComparison.OrdinalIgnoreCase)) != null)
                    subServices.Add(subEndpoint);
            }

            if (subServices.Count == 0)
                logger.Warn($"Streaming discovery failed for API service: {api.Name}. Unable to find matches for the specified data format: {dataFormat}");

            return subServices;
        }

        /// <summary>
        /// Streaming service mapping - Mapping is a list of all possible service endpoints that can be retrieved via the streaming channel.
        /// </summary>
        /// <param name="apiNode">Node object that contains all streaming endpoints discovered</param>
        /// <param name="endpoint">Endpoint node holding the service endpoint list</param>
        private static void ServiceMapping(StreamingApiNode apiNode, JToken endpoint)
        {
            // ServiceEndpoints stays null when the configuration has no list. IsServiceMapped then
            // reports every service as unmapped.
            if (endpoint["service-endpoint-list"] is JArray services)
            {
                apiNode.ServiceEndpoints = new List<string>();
                foreach (var service in services)
                {
                    apiNode.ServiceEndpoints.Add(service.ToString());
                }
            }
        }

        /// <summary>
        /// Create HttpClient request message
        /// </summary>
        /// <param name="client"><see cref="HttpClient"/></param>
        /// <param name="uri">Http message uri</param>
        /// <param name="accessToken">Current access token</param>
        /// <returns>Http task message asynchronously</returns>
        private Task<HttpResponseMessage> HttpDataRequestAsync(HttpClient client, Uri uri, string? accessToken)
        {
            HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Get, uri);
            httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Adds the Accept header for JSON and the authorization header before the request is
            // handed to the provider.
            httpRequest.Headers.Authorization = accessToken == null ? 
                new AuthenticationHeaderValue("Basic") :
                new AuthenticationHeaderValue("Bearer", accessToken); 

            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.Trace($"Sending HTTP request:\n{httpRequest.Method} {httpRequest.RequestUri}");
            }

            // The provider does the sending, and the caller disposes the response it returns.
            return _streamingEndpointProvider.SendAsync(client, httpRequest);
        }
    }
}
