/*
 * Opens a desktop session through a local proxy, then serves data requests and streaming
 * connections for callers. OpenAsync moves the state from Closed to Pending, probes the ports,
 * runs the handshake, initialises stream discovery and reports Opened. HandshakeAsync stores the
 * token in the shared AccessToken and arms a one-shot timer whose RefreshAsync repeats the
 * handshake and passes the new token to discovery. HttpRequestAsync and ConnectAsync both read
 * AccessToken, so they need a successful open first. Every state change goes through
 * ReportStateChange under _lockObj, which also releases the data delegates that DataSessionReady
 * queued while the state was Pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Delivery.Request;
using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Core
{
    using EventCb = System.Action<Session.EventCode, JObject, ISession>;
    using StateCb = System.Action<Session.State, string, ISession>;
    using StreamingEndpointCb = System.Action<string, IList<IStreamingEndpoint>, ISession>;
    using DataDelegate = System.Action<string>;

    /// <summary>
    /// Desktop session through the local proxy. Open asks the proxy status on each port (the
    /// definition's Port list, else config "ports") and, on the first that answers, performs the
    /// handshake for the app key. The token it returns authorizes data requests sent through the
    /// proxy's data path and the streaming connections found by desktop stream discovery. The
    /// handshake is repeated at 90% of its expires_in so the token does not lapse.
    /// </summary>
    internal class DesktopSessionCore : SessionCore, IDesktopSession, ISessionData, ISessionStream
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// State callbacks, each invoked on every state change in registration order; OnState
        /// appends, so registering the same delegate twice calls it twice.
        /// </summary>
        private readonly List<StateCb> _stateCb = new List<StateCb>();
        /// <summary>
        /// Event callbacks appended by OnEvent; ReportEvent passes the whole list on each event.
        /// </summary>
        private readonly List<EventCb> _eventCb = new List<EventCb>();
        /// <summary>
        /// Delegates from DataSessionReady that arrived while the state was neither Closed nor
        /// Opened; ReportStateChange drains the queue on the next transition away from Pending.
        /// </summary>
        private readonly List<DataDelegate> _pendingDataQueue = new List<DataDelegate>();
        /// <summary>
        /// Performs the status and handshake calls; a default ProxyHandler is used when the
        /// constructor gets null.
        /// </summary>
        private readonly IProxyHandler _proxyHandler;
        /// <summary>
        /// One client for status probes, handshakes, data requests and stream discovery; it is
        /// disposed only in Dispose, so a closed session can open again with it.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Holds the stream table keyed by API name, the streaming state and the stream token
        /// refresh.
        /// </summary>
        private readonly DesktopStreamDiscovery _discovery;
        /// <summary>
        /// A single streaming-endpoint callback; OnStreamingEndpoint replaces it rather than adding
        /// another.
        /// </summary>
        private StreamingEndpointCb _streamingEndpointCb;
        /// <summary>
        /// One-shot timer for the next handshake; replaced on each successful handshake and
        /// disposed by CloseAsync.
        /// </summary>
        private Timer _refreshTimer;
        /// <summary>
        /// Current session state, read and written under _lockObj through OpenState and
        /// ReportStateChange.
        /// </summary>
        private Session.State _state;
        /// <summary>
        /// Set once by Dispose; after that OpenAsync returns Closed without contacting the proxy.
        /// </summary>
        private bool _disposed;

        public DesktopSessionCore(IDesktopSessionDefinitionParams sessionParams, JObject sessionConfig, IProxyHandler proxyHandler, IStreamingEndpointProvider provider)
        {
            Definition = sessionParams;
            Configuration = sessionParams.Config.GetConfig(sessionConfig, "sessions.desktop");
            _proxyHandler = proxyHandler ?? new ProxyHandler();
            _discovery = new DesktopStreamDiscovery(provider);
            // The definition's app key and name win; otherwise the config values are used after
            // passing through Session.ApplyEnvVar.
            AppKey = sessionParams.AppKey ?? Session.ApplyEnvVar(Configuration.SessionParam("app-key", (string)null));
            AppName = sessionParams.AppName ?? Session.ApplyEnvVar(Configuration.SessionParam("app-name", (string)null));
            // Unless the config key supress-default-setup is true, this instance becomes
            // Session.DefaultSession, replacing any earlier one.
            if (!Configuration.SessionParam("supress-default-setup", false))
            {
                Session.DefaultSession = this;
            }
        }

        private IConfigDb Configuration { get; }

        /// <summary>
        /// The proxy port found by the last successful Open.
        /// </summary>
        internal int ProxyPort { get; private set; }

        public IDesktopSessionDefinitionParams Definition { get; }

        IConfigDb ISession.ConfigDb => Configuration;

        public Session.State OpenState
        {
            get
            {
                lock (_lockObj)
                {
                    return _state;
                }
            }
        }

        /// <summary>
        /// Comes from discovery, so it reflects the streaming connection rather than the session's
        /// OpenState.
        /// </summary>
        public Connection.State StreamingState => _discovery.StreamingState;

        /// <summary>
        /// Updated by ReportEvent before the callbacks run, so a callback reading it sees the
        /// current event.
        /// </summary>
        public Session.EventCode LastEventCode { get; private set; }

        public object LastEventMessage { get; private set; }

        /// <summary>
        /// Data requests need the token issued by the proxy handshake.
        /// </summary>
        public bool SupportsDataRequests => AccessToken != null;

        /// <summary>
        /// Synchronous wrapper that blocks until OpenAsync completes and returns its state.
        /// </summary>
        public Session.State Open(CancellationToken cancellationToken = default)
        {
            return OpenAsync(cancellationToken).GetAwaiter().GetResult();
        }

        public async Task<Session.State> OpenAsync(CancellationToken cancellationToken = default)
        {
            if (_disposed)
                return Session.State.Closed;

            // The check and the move to Pending happen under one lock, so only one caller goes on
            // to probe; a concurrent caller gets Pending or Opened back at once.
            lock (_lockObj)
            {
                if (_state != Session.State.Closed)
                    return _state;
                ReportStateChange(Session.State.Pending);
            }

            // The definition's ports win; otherwise the configured list is tried in order.
            var ports = Definition.Ports ?? (Configuration.SessionParam("ports") as JArray)?.Values<int>().ToArray() ?? new int[0];
            var statusPath = Configuration.SessionParam("api-proxy-paths.status", (string)null);
            // With no ports at all the loop is skipped and the token check below reports failure
            // with an empty port list.
            foreach (var port in ports)
            {
                var statusUri = new Uri($"http://{Configuration.BaseUrl}:{port}{statusPath}");
                try
                {
                    // The status response is disposed before the handshake; only its success code
                    // matters, and a failure moves on to the next port.
                    using (var response = await _proxyHandler.GetStatusAsync(_httpClient, statusUri, cancellationToken).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            logger.Warn($"Desktop proxy status {statusUri} answered {(int)response.StatusCode} {response.ReasonPhrase}");
                            continue;
                        }
                    }
                    logger.Info($"Desktop proxy found at {statusUri}");
                    // Set before the handshake because HandshakeAsync builds its URI from
                    // ProxyPort.
                    ProxyPort = port;
                    // A proxy that answers the status but rejects the handshake ends the open at
                    // once, without trying later ports; HandshakeAsync has already reported the
                    // failure event.
                    if (!await HandshakeAsync(cancellationToken).ConfigureAwait(false))
                    {
                        ReportStateChange(Session.State.Closed);
                        return Session.State.Closed;
                    }
                    break;
                }
                catch (HttpRequestException ex)
                {
                    // Only HttpRequestException moves on to the next port; any other exception
                    // leaves OpenAsync.
                    logger.Warn($"Desktop proxy status {statusUri} unreachable: {ex.Message}");
                }
            }

            // Reached without a token only when every port failed the status probe or the list was
            // empty.
            if (AccessToken == null)
            {
                ReportEvent(Session.EventCode.SessionAuthenticationFailed,
                    Session.DefineContents($"Unable to reach the desktop proxy on port(s): [{string.Join(",", ports)}]"));
                ReportStateChange(Session.State.Closed);
                return Session.State.Closed;
            }

            try
            {
                // Discovery needs the token and the proxy port, so it runs only after a successful
                // handshake.
                await _discovery.Init(this, Configuration, _httpClient, ProxyPort).ConfigureAwait(false);
            }
            catch (Exception exp)
            {
                // Data requests need only the token, so the session still opens.
                ReportEvent(Session.EventCode.StreamDiscoveryFailed, Session.DefineEntriesObj(exp));
            }
            // Each discovered API is announced to the streaming-endpoint callback; a null node
            // passes a null endpoint list.
            foreach (var streamingEndpoint in _discovery.StreamTable)
            {
                _streamingEndpointCb?.Invoke(streamingEndpoint.Key, streamingEndpoint.Value?.DiscoveredEndpoints, this);
            }

            // Opened is reported last, and that transition also runs the queued data delegates
            // with null.
            ReportStateChange(Session.State.Opened);
            return Session.State.Opened;
        }

        /// <summary>
        /// Posts the handshake for the app key to the proxy on ProxyPort. On success it keeps the
        /// token, reports SessionAuthenticationSuccess and arms the next handshake; on failure it
        /// reports the given failure code (SessionAuthenticationFailed on open).
        /// </summary>
        private async Task<bool> HandshakeAsync(CancellationToken cancellationToken, Session.EventCode failure = Session.EventCode.SessionAuthenticationFailed)
        {
            var handshakeUri = new Uri($"http://{Configuration.BaseUrl}:{ProxyPort}{Configuration.SessionParam("api-proxy-paths.handshake", (string)null)}");
            var request = new JObject
            {
                ["AppKey"] = AppKey,
                ["AppScope"] = "trapi",
                ["LibraryName"] = typeof(DesktopSessionCore).Assembly.GetName().Name,
                ["LibraryVersion"] = typeof(DesktopSessionCore).Assembly.GetName().Version.ToString()
            };
            using (var httpResponse = await _proxyHandler.GetHandshakeAsync(_httpClient, handshakeUri, request, cancellationToken).ConfigureAwait(false))
            {
                var response = await ProcessResponseContentAsync(httpResponse).ConfigureAwait(false);
                // Fails when the status is not success or access_token is missing or not a scalar;
                // a JSON object or array there does not match JValue.
                if (!response.IsSuccess || !(response.Data?.Raw?["access_token"] is JValue token))
                {
                    logger.Warn($"Desktop proxy handshake {handshakeUri} failed: {response.HttpStatus}");
                    ReportEvent(failure, new JObject { ["HttpStatus"] = response.HttpStatus, [Session.Contents] = response.Data?.Raw });
                    return false;
                }

                AccessToken = token.ToString();
                // An absent or null expires_in gives null here.
                var expiresIn = (double?)response.Data.Raw["expires_in"];
                ReportEvent(Session.EventCode.SessionAuthenticationSuccess,
                    new JObject { ["TokenType"] = response.Data.Raw["token_type"], ["ExpiresIn"] = expiresIn });
                // With null or non-positive expiry no new timer is armed, so token refresh stops
                // after this handshake.
                if (expiresIn > 0)
                {
                    // Disposing the old timer first keeps at most one refresh pending.
                    _refreshTimer?.Dispose();
                    // One-shot, due at 90% of the expiry with an infinite period; expires_in 300
                    // gives a refresh after 270 s, and each successful refresh arms the next. The
                    // task is discarded, so RefreshAsync catches its own errors.
                    _refreshTimer = new Timer(_ => _ = RefreshAsync(), null, TimeSpan.FromSeconds(expiresIn.Value * 0.9), Timeout.InfiniteTimeSpan);
                }
                return true;
            }
        }

        /// <summary>
        /// Runs on a timer thread without cancellation and only while Opened; TokenRefreshFailed
        /// replaces SessionAuthenticationFailed as the failure code, and a failed handshake arms no
        /// further timer.
        /// </summary>
        private async Task RefreshAsync()
        {
            try
            {
                if (OpenState == Session.State.Opened && await HandshakeAsync(default, Session.EventCode.TokenRefreshFailed).ConfigureAwait(false))
                {
                    // Stream connections get the new token only after the handshake has succeeded.
                    await _discovery.RefreshStreamTokenAsync(AccessToken).ConfigureAwait(false);
                }
            }
            catch (Exception exp)
            {
                // Exceptions such as an unreachable proxy are reported as events because nothing
                // awaits this task.
                ReportEvent(Session.EventCode.TokenRefreshFailed, Session.DefineEntriesObj(exp));
            }
        }

        public bool Close()
        {
            return CloseAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Completes synchronously and always returns true. Clearing the token makes
        /// SupportsDataRequests false, and reporting Closed fails any queued data delegates with
        /// the closed message; a second call reports nothing new.
        /// </summary>
        public Task<bool> CloseAsync()
        {
            _refreshTimer?.Dispose();
            _refreshTimer = null;
            _discovery.Close();
            AccessToken = null;
            ReportStateChange(Session.State.Closed);
            return Task.FromResult(true);
        }

        public ISession OnState(StateCb cb)
        {
            _stateCb.Add(cb);
            return this;
        }

        public ISession OnEvent(EventCb cb)
        {
            _eventCb.Add(cb);
            return this;
        }

        public IDesktopSession OnStreamingEndpoint(StreamingEndpointCb cb)
        {
            _streamingEndpointCb = cb;
            return this;
        }

        /// <summary>
        /// Held under _lockObj, so a delegate cannot miss a state transition between the state
        /// check and the queueing.
        /// </summary>
        public void DataSessionReady(DataDelegate dataDelegate)
        {
            lock (_lockObj)
            {
                ProcessDataDelegate(dataDelegate);
            }
        }

        /// <summary>
        /// A relative URL goes to the proxy: http://{base-url}:{port}{data path}{url}, where the
        /// data path is the endpoint's own one or else api-proxy-paths.data-path.
        /// </summary>
        public Uri MapEndpoint(string url, string dataPath = null)
        {
            // Null in, null out.
            if (url is null)
                return null;
            // Only absolute http and https URLs pass through unchanged; any other scheme, such as
            // a file URI, is mapped like a relative path.
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            {
                return uri;
            }
            dataPath ??= Configuration.SessionParam("api-proxy-paths.data-path", "");
            return new Uri($"http://{Configuration.BaseUrl}:{ProxyPort}{dataPath}{(url.StartsWith("/") ? "" : "/")}{url}");
        }

        /// <summary>
        /// The Uri overload returns its argument unchanged, whatever its host.
        /// </summary>
        public Uri MapEndpoint(Uri uri, string dataPath = null)
        {
            return uri;
        }

        public async Task<IEndpointResponse> HttpRequestAsync(Uri uri, HttpMethod method, HttpContent content,
            IDictionary<string, List<string>> header, CancellationToken cancellationToken)
        {
            // Throws rather than returning an error response when no token is held, that is before
            // a successful open or after close.
            if (!SupportsDataRequests)
            {
                var errMsg = $"Failed to execute {nameof(HttpRequestAsync)} request.  The {this} does not support data requests [{uri}]";
                logger.Error(errMsg);
                throw new NotSupportedException(errMsg);
            }

            var request = new HttpRequestMessage(method, uri) { Content = content };
            // The caller's headers replace the default JSON Accept header.
            if (header == null || header.Count == 0)
            {
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            }
            else
            {
                foreach (var item in header)
                {
                    // These go into the request headers, so a content header name such as
                    // Content-Type makes HttpRequestHeaders.Add throw.
                    request.Headers.Add(item.Key, item.Value);
                }
            }
            // The app key is sent as the application id unless the caller supplied one.
            if (!request.Headers.Contains("x-tr-applicationid"))
            {
                request.Headers.Add("x-tr-applicationid", AppKey);
            }
            // Set after the caller's headers, so the current token always replaces any
            // Authorization header passed in.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);

            // The body is read fully into the result before the response is disposed; a failed
            // status is logged and returned, not thrown.
            using (var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                var result = await ProcessResponseContentAsync(response).ConfigureAwait(false);
                if (!result.IsSuccess)
                {
                    logger.Warn($"HTTP request through the {this} failed: {result}");
                }
                return result;
            }
        }

        public async Task<IConnection> GetStreamConnectionAsync(string api, Session.StreamingProtocol streamingService, string service, CancellationToken cancellationToken)
        {
            // Serialised, so two concurrent requests for the same node share one connection task.
            await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A null api is looked up as the empty key.
                if (!_discovery.TryGetValue(api ?? "", out IEndpointNode node))
                {
                    logger.Warn("Unable to retrieve Desktop streaming connection details. The API service reference: [" + api + "] not defined.");
                    return null;
                }

                // The first caller creates the completion source and connects while holding the
                // semaphore; later callers await the stored task, which has already completed.
                if (node.StreamConnectionTask is null)
                {
                    node.StreamConnectionTask = new TaskCompletionSource<IConnection>();
                    var connectionTask = node.StreamConnectionTask;
                    // ConnectAsync returns null when it cannot connect, and a stored null result
                    // is returned to later calls without another attempt.
                    connectionTask.TrySetResult(await ConnectAsync(node, streamingService, cancellationToken).ConfigureAwait(false));
                }

                return await node.StreamConnectionTask.Task.ConfigureAwait(false);
            }
            catch (Exception exp)
            {
                // Errors after the semaphore is taken are logged and give null.
                logger.Error(exp);
            }
            finally
            {
                // The wait sits outside the try, so the release runs only after WaitAsync has
                // succeeded.
                _semaphore.Release();
            }
            return null;
        }

        /// <summary>
        /// Connects the node when the session is open. Discovery strips "localhost" or the base
        /// URL from the endpoint, leaving ":port", so the base URL is put back in front of it.
        /// </summary>
        private async Task<IConnection> ConnectAsync(IEndpointNode node, Session.StreamingProtocol protocol, CancellationToken cancellationToken)
        {
            try
            {
                // Builds a connection only when the node has none, the session is Opened and the
                // node lists a sub-protocol for the requested protocol; an existing connection is
                // returned as it is.
                if (node.Connection == null && OpenState == Session.State.Opened && node.Protocol.TryGetValue(protocol, out string subProtocol))
                {
                    // Host :9000 with base URL localhost becomes localhost:9000; a host without a
                    // leading colon is used unchanged.
                    var host = node.Host.StartsWith(":") ? Configuration.BaseUrl + node.Host : node.Host;
                    switch (protocol)
                    {
                        case Session.StreamingProtocol.OMM:
                            node.Connection = new OMMConnection(new OMMConnectionConfig()
                                .Host(host)
                                .Path(node.Path)
                                .KeepAlive(true)
                                .Protocol(subProtocol)
                                .RequiresSecureConnection(node.RequiresSecureConnection)
                                .AuthToken(AccessToken));
                            break;
                        case Session.StreamingProtocol.RDP:
                            node.Connection = new RDPConnection(new RDPConnectionConfig()
                                .Host(host)
                                .Path(node.Path)
                                .Protocol(subProtocol)
                                .RequiresSecureConnection(node.RequiresSecureConnection)
                                .AuthToken(AccessToken)
                                .AppKey(AppKey));
                            break;
                        default:
                            // Protocols other than OMM and RDP yield null and leave
                            // node.Connection unset.
                            return null;
                    }
                    // Events from this connection reach the session event callbacks through
                    // OnStreamingConnectionEvent.
                    await node.Connection.ConnectAndLoginAsync(OnStreamingConnectionEvent, cancellationToken).ConfigureAwait(false);
                }
                else if (node.Connection == null)
                {
                    logger.Warn($"Unable to process streaming connection. {this} is {OpenState} or protocol {protocol} is not defined.");
                }
                return node.Connection;
            }
            catch (Exception exp)
            {
                // Any failure, including the login, is reported as StreamDisconnected; by then
                // node.Connection may already hold the new connection object.
                ReportEvent(Session.EventCode.StreamDisconnected, Session.DefineEntriesObj(exp));
                logger.Warn(exp, "Desktop stream connection failed");
                return null;
            }
        }

        /// <summary>
        /// Connection and authentication outcomes of the streaming connections are passed on to
        /// the event callbacks.
        /// </summary>
        private void OnStreamingConnectionEvent(Session.EventCode e, string eventMsg)
        {
            // Codes other than these four are dropped.
            switch (e)
            {
                case Session.EventCode.StreamDisconnected:
                case Session.EventCode.StreamAuthenticationFailed:
                case Session.EventCode.StreamConnected:
                case Session.EventCode.StreamAuthenticationSuccess:
                    ReportEvent(e, Session.DefineContents(eventMsg));
                    break;
            }
        }

        /// <summary>
        /// Callers hold _lockObj. The delegate gets null when data is available and a message when
        /// the session is closed; while Pending it waits for Opened.
        /// </summary>
        private void ProcessDataDelegate(DataDelegate dataDelegate)
        {
            switch (_state)
            {
                case Session.State.Closed:
                    dataDelegate("Data services unavailable.  Session is closed");
                    break;
                case Session.State.Opened:
                    dataDelegate(null);
                    break;
                default:
                    // Pending and any other state queue the delegate.
                    _pendingDataQueue.Add(dataDelegate);
                    break;
            }
        }

        public void Dispose()
        {
            // Close runs before discovery and the client are disposed because CloseAsync calls
            // discovery.Close; repeat calls do nothing.
            if (!_disposed)
            {
                Close();
                _discovery.Dispose();
                _httpClient.Dispose();
                _disposed = true;
            }
        }

        private void ReportStateChange(Session.State newState)
        {
            lock (_lockObj)
            {
                // A repeated state is ignored, so callbacks see each transition once.
                if (_state == newState)
                    return;
                logger.Info("{desktop} Session State transitioned from {orig} to {state}", this, _state, newState);
                _state = newState;
                // Callbacks run under _lockObj; one that blocks also holds up OpenState reads and
                // DataSessionReady.
                foreach (var cb in _stateCb)
                {
                    ReportSessionState(this, cb, newState, Session.StateMsg(newState, ToString()));
                }
                // Leaving Pending, for Opened or Closed, flushes the queue; _state already holds
                // the new value, so each delegate gets null or the closed message.
                if (newState != Session.State.Pending)
                {
                    foreach (var request in _pendingDataQueue)
                    {
                        ProcessDataDelegate(request);
                    }
                    _pendingDataQueue.Clear();
                }
            }
        }

        /// <summary>
        /// Not locked, so LastEventCode and LastEventMessage hold whichever event came last,
        /// including events from timer or streaming threads.
        /// </summary>
        private void ReportEvent(Session.EventCode code, JObject msg)
        {
            LastEventCode = code;
            LastEventMessage = msg;
            ReportSessionEvent(this, _eventCb, code, msg);
        }

        /// <summary>
        /// Used in log and error texts as DesktopSession.
        /// </summary>
        public override string ToString() => nameof(DesktopSession);
    }
}
