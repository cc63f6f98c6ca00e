/*
 * Creates and runs a platform session that reaches a cloud service through an OAuth grant, a
 * deployed host over a WebSocket, or both. The constructor merges configuration into the caller's
 * request parameters and only fills values the caller left null, such as the app name, app key,
 * sign-on control, grant and deployed host or DACS identity. OpenAsync moves the state to Pending,
 * then authorizes the grant and runs stream discovery for the cloud side, then connects the
 * deployed OMM stream, and finally reports one resulting state. Every state change goes through
 * the OpenState setter under the shared lock, which notifies state callbacks and releases data
 * requests queued while Pending. Stream connections are created lazily per endpoint node under a
 * semaphore and cached on the node, while HTTP data requests go out through one shared HttpClient
 * with a bearer token and an application-id header.
 */
#region
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json.Linq;
using MELTANO.Data.Delivery.Request;
using MELTANO.Data.Delivery.Stream;
#endregion

namespace MELTANO.Data.Core
{
    using EventCb = System.Action<Session.EventCode, Newtonsoft.Json.Linq.JObject, ISession>;
    using StateCb = System.Action<Session.State, string, ISession>;
    using StreamingEndpointCb = System.Action<string, System.Collections.Generic.IList<IStreamingEndpoint>, ISession>;
    using DataDelegate = System.Action<string>;
    using Method = System.Net.Http.HttpMethod;

    internal class PlatformSessionCore : SessionCore,
        IPlatformSession, ISessionData, ISessionStream
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Callbacks notified by the OpenState setter on each real state change, in the order they
        /// were added; OnState only appends, so nothing is ever removed.
        /// </summary>
        private List<StateCb> StateCb { get; set; } = new List<StateCb>();

        /// <summary>
        /// Callbacks handed to every session event report, including stream connection events
        /// raised from OnStreamingConnectionEvent.
        /// </summary>
        private List<EventCb> EventCb { get; set; } = new List<EventCb>();

        /// <summary>
        /// Backing value for OpenState; it is read and written only inside that property, under the
        /// shared lock.
        /// </summary>
        private Session.State _state;

        /// <summary>
        /// Set by SetDeployedConnection when a Host is configured, and reset to null when
        /// connecting to it fails, so that later OMM stream requests fall back to discovered cloud
        /// endpoints.
        /// </summary>
        private EndpointNode DeployedConnection { get; set; }

        /// <summary>
        /// Obtained with an `as` cast, so the constructor needs a PlatformSessionDefinition.Params
        /// instance; other implementations of the interface leave this null.
        /// </summary>
        private PlatformSessionDefinition.Params SessionRequestParams { get; set; }

        /// <summary>
        /// Holds a single callback; OnStreamingEndpoint replaces it, and after discovery it is
        /// called once per stream table entry.
        /// </summary>
        private StreamingEndpointCb StreamingEndpointCb { get; set; }

        private PlatformStreamDiscovery Discovery { get; } = new PlatformStreamDiscovery();

        /// <summary>
        /// Once set by Dispose, OpenAsync returns Closed and CloseAsync returns true without doing
        /// any work.
        /// </summary>
        private bool Disposed;

        private IConfigDb Configuration { get; }

        /// <summary>
        /// Fallback for exclusive sign-on control, used when neither the caller nor the
        /// rdp-credentials config sets it, and again at authorization if the value is still unset.
        /// </summary>
        private readonly bool DefaultSignonControl = true;

        // Shared HTTP Client for discovery and data requests
        private readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Data delegates that arrived while the session was neither Opened nor Closed; only
        /// touched under the shared lock, flushed with a null argument when the state becomes
        /// Opened, and dropped uncalled on Dispose.
        /// </summary>
        private readonly List<DataDelegate> _pendingDataQueue = new List<DataDelegate>();

        /// <summary>
        /// Order matters: ApplyConfigParams must run before AppKey and AppName are copied because
        /// it fills those fields, and the grant is initialized last because it may have just been
        /// built from config.
        /// </summary>
        public PlatformSessionCore(IPlatformSessionDefinitionParams sessionParams, JObject sessionConfig)
        {
            SessionRequestParams = sessionParams as PlatformSessionDefinition.Params;
            Configuration = sessionParams.Config.GetConfig(sessionConfig, "sessions.platform");
            ApplyConfigParams();
            AppKey = SessionRequestParams.AppKey;
            AppName = SessionRequestParams.AppName;
            // Unless the config flag is true, this instance becomes Session.DefaultSession as soon
            // as it is constructed, before any Open call.
            if (!Configuration.SessionParam("supress-default-setup", false))
            {
                Session.DefaultSession = this;
            }

            // A session without a grant, which is deployed-only, skips grant initialization.
            SessionRequestParams.Grant?.Init(this);
        }

        /// <summary>
        /// Close runs before the grant is disposed, so a grant revoke can still use it; the
        /// finalizer takes this same path with disposing false, so cleanup does not depend on that
        /// flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                    logger.Debug(string.Format("Disposing {0}", this));

                this.Close();

                SessionRequestParams.Grant?.Dispose();

                _pendingDataQueue.Clear();

                Disposed = true;
            }
        }

        ~PlatformSessionCore()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Cleanup already ran, so the finalizer is suppressed and does not call Close a second
            // time.
            GC.SuppressFinalize(this);
        }

        private void ApplyConfigParams()
        {
            // For example, AppName "Tool" and config app-name "desk" give "Tool_desk". Without a
            // config app-name, AppName stays as given.
            string appNameExtension = Session.ApplyEnvVar(Configuration.SessionParam("app-name", (string)null));
            if (SessionRequestParams.AppName is null)
            {
                SessionRequestParams.AppName = appNameExtension;
            }
            else if (appNameExtension != null)
            {
                SessionRequestParams.AppName = SessionRequestParams.AppName + "_" + appNameExtension;
            }

            // App key and sign-on control are resolved before the grant lookup, but neither one
            // influences which grant is picked.
            DefineRDPCredentials();
            // A caller-supplied grant always wins; otherwise the first complete config section is
            // used, in the order password, client credentials, client assertion. If none is
            // complete, the grant stays null and OpenAsync then needs a Host.
            if (SessionRequestParams.Grant is null)
            {
                if (TryGetPasswordGrant(out IGrant PwdGrant))
                {
                    SessionRequestParams.Grant = PwdGrant;
                }
                else if (TryGetClientCredentials(out IGrant CGrant))
                {
                    SessionRequestParams.Grant = CGrant;
                }
                else if (TryGetClientAssertion(out IGrant AGrant))
                {
                    SessionRequestParams.Grant = AGrant;
                }
            }
            // Deployed host and DACS values come last; a Host found here is what later enables the
            // deployed connection.
            ApplyADSConfig();
        }

        /// <summary>
        /// Each value is taken from the rdp-credentials config only when the caller left it unset;
        /// environment-variable expansion applies to the app key.
        /// </summary>
        private void DefineRDPCredentials()
        {
            var rdp = "rdp-credentials";
            if (SessionRequestParams.AppKey is null)
            {
                SessionRequestParams.AppKey = Session.ApplyEnvVar(Configuration.SessionParam($"{rdp}.app-key", (string)null));
            }

            if (!SessionRequestParams.TakeSignonControl.HasValue)
            {
                SessionRequestParams.TakeSignonControl = Configuration.SessionParam($"{rdp}.take-exclusive-signon-control", DefaultSignonControl);
            }
        }

        /// <summary>
        /// Both machine-id and password must be present under a JSON object; if either is missing,
        /// or the section is not an object, this returns false and leaves grant null. The
        /// client-credential and client-assertion lookups below follow the same pattern with their
        /// own keys.
        /// </summary>
        private bool TryGetPasswordGrant(out IGrant grant)
        {
            string tPath = $"rdp-credentials.password-grant";
            grant = null;
            if (Configuration.SessionParam(tPath) is JObject mObj
                && mObj.TryGetValue("machine-id", out JToken machineId)
                && mObj.TryGetValue("password", out JToken pw))
            {
                grant = new GrantPassword()
                    .UserName(Session.ApplyEnvVar(machineId.ToString()))
                    .Password(Session.ApplyEnvVar(pw.ToString()));
            }
            return (grant != null);
        }

        private bool TryGetClientCredentials(out IGrant grant)
        {
            string tPath = $"rdp-credentials.client-credentials";
            grant = null;
            if (Configuration.SessionParam(tPath) is JObject mObj
                && mObj.TryGetValue("client-id", out JToken clientId)
                && mObj.TryGetValue("client-secret", out JToken secret))
            {
                grant = new ClientCredentials()
                    .ClientID(Session.ApplyEnvVar(clientId.ToString()))
                    .ClientSecret(Session.ApplyEnvVar(secret.ToString()));
            }
            return (grant != null);
        }

        private bool TryGetClientAssertion(out IGrant grant)
        {
            string tPath = $"rdp-credentials.client-assertion";
            grant = null;
            if (Configuration.SessionParam(tPath) is JObject mObj
                && mObj.TryGetValue("client-id", out JToken clientId)
                && mObj.TryGetValue("jwk-filename", out JToken jwk))
            {
                grant = new ClientAssertion()
                    .ClientID(Session.ApplyEnvVar(clientId.ToString()))
                    .JWKFilename(Session.ApplyEnvVar(jwk.ToString()));
            }
            return (grant != null);
        }

        /// <summary>
        /// Each deployed-host or DACS field is filled from config on its own and only when null; a
        /// missing config entry leaves the field null, which passes null into the OMM connection
        /// settings.
        /// </summary>
        private void ApplyADSConfig()
        {
            var ads = "ads-credentials";
            if (SessionRequestParams.Host is null)
            {
                SessionRequestParams.Host = Session.ApplyEnvVar(Configuration.SessionParam($"{ads}.host", (string)null));
            }

            if (SessionRequestParams.DacsUser is null)
            {
                SessionRequestParams.DacsUser = Session.ApplyEnvVar(Configuration.SessionParam($"{ads}.dacs.username", (string)null));
            }

            if (SessionRequestParams.DacsPosition is null)
            {
                SessionRequestParams.DacsPosition = Session.ApplyEnvVar(Configuration.SessionParam($"{ads}.dacs.position", (string)null));
            }

            if (SessionRequestParams.DacsAppId is null)
            {
                SessionRequestParams.DacsAppId = Session.ApplyEnvVar(Configuration.SessionParam($"{ads}.dacs.application-id", (string)null));
            }
        }

        public Session.State Open(CancellationToken cancellationToken = default)
        {
            // Blocks the calling thread until the asynchronous open finishes, and rethrows any
            // authorization or connection exception raised by OpenAsync.
            return OpenAsync(cancellationToken).GetAwaiter().GetResult();
        }

        public async Task<Session.State> OpenAsync(CancellationToken cancellationToken = default)
        {
            if (Disposed)
                return Session.State.Closed;

            // This check runs before any state change, so a session without connection details
            // throws while still in its prior state.
            if (SessionRequestParams.Host is null && SessionRequestParams.Grant?.IsDefined != true)
            {
                throw new System.InvalidOperationException("Invalid Session state: No connection details specified.  Host or permissioned OAuth Grant must be defined.");
            }

            // Reading the state and setting Pending share one critical section, so a second
            // concurrent caller sees Pending and returns at once instead of starting a second
            // open; an already opened session also returns unchanged.
            lock (_lockObj)
            {
                var state = OpenState;
                if (state == Session.State.Opened ||
                    state == Session.State.Pending)
                    return OpenState;
                ReportSessionStateChange(Session.State.Pending);
            }

            // The precondition above guarantees that at least one branch below runs: a non-null
            // Host always produces a DeployedConnection, so NewState does not stay Pending.
            var NewState = Session.State.Pending;
            SetDeployedConnection();

            // Cloud
            if (SessionRequestParams.Grant?.IsDefined == true)
            {
                // Yields Opened or Closed from the authorization result; an authorization
                // exception is reported as Closed and rethrown, which skips the rest of this
                // method.
                NewState = await PerformOpenTasksAsync(cancellationToken).ConfigureAwait(false);
            }

            // Deployed
            if (DeployedConnection != null)
            {
                // The cloud result is passed in so that a cloud session that opened stays Opened
                // even if the deployed connect fails. For example, cloud Opened plus deployed
                // Closed gives Opened, while deployed-only with a failed connect gives Closed.
                NewState = await TryConnectToStreamingService(NewState, cancellationToken).ConfigureAwait(false);
            }

            // The final state is reported once here; the exception paths report their own state
            // before rethrowing.
            ReportSessionStateChange(NewState);
            return NewState;
        }

        private async Task<Session.State> TryConnectToStreamingService(Session.State state, CancellationToken cancellationToken)
        {
            var defaultState = Session.State.Closed;
            try
            {
                // The deployed node carries no cloud token, so this OMM connection logs in with
                // the DACS user, position and application id.
                var connState = await ConnectToStreamingService(DeployedConnection, Session.StreamingProtocol.OMM, cancellationToken)
                    .ConfigureAwait(false);
                defaultState = connState == Connection.State.Opened ? Session.State.Opened : Session.State.Closed;
            }
            catch (Exception exp)
            {
                // On an exception, defaultState is still Closed because the assignment above never
                // ran, so a session that was not already Opened is reported Closed before the
                // exception propagates.
                ReportSessionEvent(Session.EventCode.StreamDisconnected, Session.DefineEntriesObj(exp));
                ReportSessionStateChange(state == Session.State.Opened ? state : defaultState);
                throw;
            }
            finally
            {
                // Dropping the node on failure makes GetStreamConnectionAsync route OMM requests
                // to discovered endpoints instead of the dead deployed host.
                if (defaultState == Session.State.Closed) DeployedConnection = null;
                // This runs before the return below, so a session that was not yet Opened takes
                // the deployed outcome, while an Opened cloud state is kept.
                if (state != Session.State.Opened) state = defaultState;
            }

            return state;
        }

        private void SetDeployedConnection()
        {
            // With no Host this does nothing, so a DeployedConnection left from an earlier open is
            // not cleared here.
            if (SessionRequestParams.Host is string deployedHost)
            {
                DeployedConnection = new EndpointNode
                {
                    Host = deployedHost,
                    Path = "/WebSocket",
                    RequiresSecureConnection = false,
                    RequiresCloudCredentials = false,
                };
                // Only the OMM protocol is registered, with the tr_json2 subprotocol, so RDP
                // requests can never select this node.
                DeployedConnection.Protocol.Add(Session.StreamingProtocol.OMM, "tr_json2");
            }
        }

        /// <summary>
        /// The setter notifies callbacks only when the value actually changes, but it flushes the
        /// pending queue whenever Opened is assigned. Both the callbacks and the queued delegates
        /// run while the lock is held.
        /// </summary>
        public Session.State OpenState
        {
            get
            {
                lock (_lockObj)
                {
                    return _state;
                }
            }
            set
            {
                lock (_lockObj)
                {
                    var origState = _state;
                    _state = value;
                    if (origState != value)
                    {
                        foreach (var cb in StateCb)
                        {
                            ReportSessionState(this, cb, value, Session.StateMsg(value, this.ToString()));
                        }
                    }
                    if (_state == Session.State.Opened)
                    {
                        // The state is already Opened, so each queued delegate receives null and
                        // none of them is re-queued while this loop runs.
                        foreach (var request in _pendingDataQueue)
                        {
                            ProcessDataDelegate(request);
                        }
                        _pendingDataQueue.Clear();
                    }
                }
            }
        }

        public Connection.State StreamingState
        {
            get
            {
                // A deployed connection that is open takes precedence; otherwise the answer comes
                // from the cloud discovery streams, even when a deployed connection exists but is
                // not open.
                if (DeployedConnection?.Connection != null
                    && DeployedConnection.Connection.State == Connection.State.Opened)
                {
                    return MELTANO.Data.Delivery.Stream.Connection.State.Opened;
                }
                // Cloud
                return Discovery.StreamingState;
            }
        }

        public Session.EventCode LastEventCode { get; private set; }

        public object LastEventMessage { get; private set; }

        /// <summary>
        /// HTTP data requests need a grant access token, so a deployed-only session reports false
        /// and HttpRequestAsync rejects every request.
        /// </summary>
        public bool SupportsDataRequests => SessionRequestParams.Grant?.AccessToken != null;

        IConfigDb ISession.ConfigDb => Configuration;

        public bool Close()
        {
            // Blocks the calling thread on CloseAsync and returns its revoke result.
            return CloseAsync().GetAwaiter().GetResult();
        }

        public async Task<bool> CloseAsync()
        {
            if (Disposed)
                return true;

            // The grant is revoked only when the session is not already Closed and the grant is
            // defined; in every other case the result counts as success.
            var revoked = OpenState != Session.State.Closed && SessionRequestParams.Grant?.IsDefined == true
                    ? await SessionRequestParams.Grant.RevokeAsync().ConfigureAwait(false)
                    : true;

            // Only an OMM connection on the deployed node is disposed here; discovered cloud
            // streams are released through Discovery.Dispose.
            if (DeployedConnection?.Connection is IOMMConnection conn)
                conn.Dispose();

            Discovery.Dispose();
            // Closed is reported even when the revoke failed, so a false return value is the only
            // sign of that failure.
            ReportSessionStateChange(Session.State.Closed);

            return revoked;
        }

        public ISession OnState(StateCb cb)
        {
            // Appends without a duplicate check, so a callback added twice is called twice;
            // returning this allows chained registration.
            StateCb.Add(cb);
            return this;
        }

        public ISession OnEvent(EventCb cb)
        {
            EventCb.Add(cb);
            return this;
        }

        public IPlatformSession OnStreamingEndpoint(StreamingEndpointCb cb)
        {
            // Replaces any earlier endpoint callback instead of adding another one.
            StreamingEndpointCb = cb;
            return this;
        }

        public IPlatformSessionDefinitionParams Definition => SessionRequestParams;

        IConfigDb IPlatformSession.Configuration => Configuration;

        /// <summary>
        /// These explicit members forward to the private helpers, so those helpers are reachable
        /// from outside only through the IPlatformSession interface.
        /// </summary>
        void IPlatformSession.ReportSessionEvent(Session.EventCode code, JObject msg)
            => ReportSessionEvent(code, msg);

        void IPlatformSession.ReportSessionEvent(Session.EventCode code, string msg)
            => ReportSessionEvent(code, msg);

        void IPlatformSession.ReportSessionStateChange(Session.State newState)
            => ReportSessionStateChange(newState);

        Task<HttpResponseMessage> IPlatformSession.HttpDataRequestAsync(HttpClient client, Uri uri,
        Method method, HttpContent content, string accessToken,
        IDictionary<string, List<string>> header, CancellationToken cancellationToken)
            => HttpDataRequestAsync(client, uri, method, content, accessToken, header, cancellationToken);

        Task<IEndpointResponse> IPlatformSession.ProcessResponseContentAsync(HttpResponseMessage httpResponse)
            => ProcessResponseContentAsync(httpResponse);

        /// <summary>
        /// The current grant token is passed along, and it is null when no grant exists.
        /// </summary>
        Task IPlatformSession.RefreshStreamTokenAsync()
            => Discovery.RefreshStreamTokenAsync(SessionRequestParams.Grant?.AccessToken);

        public async Task<IConnection> GetStreamConnectionAsync(string api, Session.StreamingProtocol streamingService, string service, CancellationToken cancellationToken)
        {
            // The semaphore serializes callers, so for each node only the first caller creates and
            // runs the connection task while later callers reuse it.
            await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                IEndpointNode connInfo = null;
                switch (streamingService)
                {
                    case Session.StreamingProtocol.OMM:
                        // OMM uses the deployed node unless there is none or discovery maps this
                        // api and service to a cloud endpoint; RDP always comes from discovery. A
                        // null api is looked up as an empty key.
                        if (DeployedConnection == null || Discovery.IsServiceMapped(api, service))
                        {
                            if (Discovery.TryGetValue(api ?? "", out var node))
                                connInfo = node;
                        }
                        else connInfo = DeployedConnection;
                        break;

                    case Session.StreamingProtocol.RDP:
                        if (Discovery.TryGetValue(api ?? "", out var id))
                            connInfo = id;
                        break;
                }

                if (connInfo is null)
                {
                    logger.Warn("Unable to retrieve Platform streaming connection details. The API service reference: [" + api + "] not defined.");
                    return null;
                }

                // Initialize Stream Connection Task if it is null
                if (connInfo.StreamConnectionTask is null)
                {
                    // The completion source is stored on the node before connecting, and its
                    // result is set once, so every later call for this node returns the same
                    // result. A null result, for example one produced while the session was
                    // Pending, is stored in the same way.
                    connInfo.StreamConnectionTask = new TaskCompletionSource<IConnection>();
                    var connectionTask = connInfo.StreamConnectionTask;
                    var CheckOutResult = await ProcessStreamingDelegateAsync(connInfo, streamingService, cancellationToken).ConfigureAwait(false);
                    
                    // Processing is complete. Record result.
                    connectionTask.TrySetResult(CheckOutResult);
                }

                // The task was either just completed above or completed earlier, so this await
                // returns immediately while still holding the semaphore.
                return await connInfo.StreamConnectionTask.Task.ConfigureAwait(false);
            }
            catch (Exception exp)
            {
                // Any failure, including cancellation of the semaphore wait, is logged and turned
                // into a null return.
                logger.Error(exp);
            }
            finally
            {
                _semaphore.Release();
            }
            return null;
        }

        /// <summary>
        /// Records the last event for every code. Failure codes log a warning, notify callbacks and
        /// return false; success codes notify and return true; all other codes only update the last
        /// event and return false.
        /// </summary>
        public bool OnStreamingConnectionEvent(Session.EventCode e, string eventMsg)
        {
            LastEventCode = e;
            LastEventMessage = eventMsg;

            switch (e)
            {
                case Session.EventCode.StreamDisconnected:
                case Session.EventCode.StreamAuthenticationFailed:
                    logger.Warn("Failed to establish RTO stream. {eventMsg}", eventMsg);
                    ReportSessionEvent(this, EventCb, e, eventMsg);
                    break;

                case Session.EventCode.StreamConnected:
                case Session.EventCode.StreamAuthenticationSuccess:
                    ReportSessionEvent(this, EventCb, e, eventMsg);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Under the lock, a Closed session calls the delegate with an error message, an Opened one
        /// calls it with null, and any other state queues it until the state becomes Opened.
        /// </summary>
        public void DataSessionReady(DataDelegate dataDelegate)
        {
            lock (_lockObj)
            {
                ProcessDataDelegate(dataDelegate);
            }
        }

        public Uri MapEndpoint(string url, string dataPath = null)
        {
            if (url is null)
                return null;
            // Only absolute http or https URLs pass through unchanged. Other parsed schemes, such
            // as a file URI that a leading-slash path can produce on some platforms, go to the
            // base-URL branch.
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                if (uri.Scheme == Uri.UriSchemeHttps
                    || uri.Scheme == Uri.UriSchemeHttp)
                {
                    return uri;
                }
            }
            // The two cases join with exactly one slash; for example, "/data/x" and "data/x" both
            // become BaseUrl + "/data/x".
            string path = url.StartsWith("/")
                ? $"{Configuration.BaseUrl}{url}"
                : $"{Configuration.BaseUrl}/{url}";
            return new Uri(path);
        }

        /// <summary>
        /// A Uri argument is returned as given, with no base-URL mapping.
        /// </summary>
        public Uri MapEndpoint(Uri uri, string dataPath = null)
        {
            return uri;
        }

        public async Task<IEndpointResponse> HttpRequestAsync(Uri uri, Method method, HttpContent content,
            IDictionary<string, List<string>> header,
            CancellationToken cancellationToken)
        {
            // Throws instead of sending an unauthenticated request when no access token is
            // available.
            if (!SupportsDataRequests)
            {
                var errMsg = string.Format("Failed to execute {0} request.  The {1} does not support data requests [{2}]",
                    nameof(HttpRequestAsync), nameof(PlatformSession), uri);
                logger.Error(errMsg);
                throw new NotSupportedException(errMsg);
            }
            // The response is disposed once its content has been processed into the result, so
            // callers receive only the processed IEndpointResponse.
            using (var response = await HttpDataRequestAsync(_httpClient, uri, method, content, SessionRequestParams.Grant.AccessToken, header,
                cancellationToken).ConfigureAwait(false))
            {
                var result = await ProcessResponseContentAsync(response).ConfigureAwait(false);
                if (!result.IsSuccess)
                {
                    // A failed result is logged but still returned; only the missing-token case
                    // throws.
                    logger.Warn($"HTTP request through the {this} failed: {result}");
                }
                return result;
            }
        }

        private async Task<Session.State> PerformOpenTasksAsync(CancellationToken cancellationToken)
        {
            // Starts as Opened and drops to Closed only when authorization returns false.
            var state = Session.State.Opened;
            try
            { 
                if (await SessionRequestParams.Grant
                    .AuthorizeAsync(SessionRequestParams.TakeSignonControl ?? DefaultSignonControl, cancellationToken)
                    .ConfigureAwait(false))
                {
                    try
                    {
                        // The token is copied before discovery, which receives this session and
                        // may use it.
                        AccessToken = SessionRequestParams.Grant.AccessToken;
                        await Discovery.Init(this, Configuration, _httpClient).ConfigureAwait(false);
                    }
                    catch (Exception exp)
                    {
                        // A discovery failure is reported as an event but does not change the
                        // state, so the session can still open for data requests with no streams
                        // discovered.
                        ReportSessionEvent(Session.EventCode.StreamDiscoveryFailed, Session.DefineEntriesObj(exp));
                    }
                    // Endpoint callbacks run after discovery whether or not it succeeded, once for
                    // each stream table entry; an entry without a value passes null endpoints.
                    if (StreamingEndpointCb != null && Discovery is { } disc)
                    {
                        foreach (var streamingEndpoint in disc.StreamTable)
                        {
                            StreamingEndpointCb(streamingEndpoint.Key, streamingEndpoint.Value?.DiscoveredEndpoints, this);
                        }
                    }
                }
                else
                {
                    state = Session.State.Closed;
                }
            }
            catch (Exception exp)
            {
                // Reached by authorization errors and by exceptions thrown from endpoint
                // callbacks, because discovery errors are caught above; both report Closed and
                // rethrow.
                ReportSessionEvent(Session.EventCode.SessionAuthenticationFailed, Session.DefineEntriesObj(exp));
                ReportSessionStateChange(Session.State.Closed);
                logger.Warn(exp, "RDP Authentication failed");
                throw;
            }
            return state;
        }

        internal Task<HttpResponseMessage> HttpDataRequestAsync(HttpClient client, Uri uri, Method method, HttpContent content,
            string accessToken, IDictionary<string, List<string>> header, CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(method, uri);
            if (content != null)
            {
                request.Content = content;
            }
            try
            {
                // The JSON Accept header is added only when the caller passes no headers, so any
                // caller headers replace that default.
                if (header == null || header.Count == 0)
                {
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                }
                else
                {
                    foreach (var item in header)
                    {
                        request.Headers.Add(item.Key, item.Value);
                    }
                }
                // The application id header is added unless the caller already supplied one;
                // AppName may be null when neither the caller nor the config set it.
                if (!request.Headers.Contains("x-tr-applicationid"))
                {
                    request.Headers.Add("x-tr-applicationid", AppName);
                }
                if (accessToken != null)
                {
                    // A null token sends the request without an Authorization header.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }
                if (logger.IsEnabled(LogLevel.Trace))
                    logger.Trace($"Sending HTTP request:\n{request.Method} {request.RequestUri}");
            }
            catch (FormatException ftExp)
            {
                // An invalid header value stops the remaining header setup, but the request is
                // still sent with the headers added so far.
                logger.Warn(ftExp, "Unable to set HTTP request header");
            }
            return client.SendAsync(request, cancellationToken);
        }

        private async Task<IConnection> ProcessStreamingDelegateAsync(IEndpointNode node, Session.StreamingProtocol protocol, CancellationToken cancellationToken)
        {
            try
            {
                // An existing connection on the node is returned as-is without reconnecting; a new
                // one is created only while the session is Opened.
                if (node.Connection == null) // Establish new connection
                {
                    switch (OpenState)
                    {
                        // While Pending, no connection is attempted and the null connection is
                        // returned.
                        case Session.State.Pending:
                            break;
                        case Session.State.Opened:
                            await ConnectToStreamingService(node, protocol, cancellationToken).ConfigureAwait(false);
                            break;
                        default:
                            logger.Warn($"Streaming services unavailable.  {this} is closed");
                            break;
                    }
                }
                return node.Connection;
            }
            catch (Exception exp)
            {
                // Connection failures are reported as StreamDisconnected and turned into a null
                // connection instead of an exception.
                ReportSessionEvent(Session.EventCode.StreamDisconnected, Session.DefineEntriesObj(exp));
                logger.Warn(exp, "RDP Stream connection failed");
                return null;
            }
        }

        /// <summary>
        /// A null argument tells the delegate that data services are ready, while a string carries
        /// the reason they are not. Callers hold the shared lock, and the lock taken again inside
        /// OpenState is re-entered by the same thread.
        /// </summary>
        private void ProcessDataDelegate(DataDelegate dataDelegate)
        {
            switch (OpenState)
            {
                case Session.State.Closed:
                    dataDelegate("Data services unavailable.  Session is closed");
                    break;
                case Session.State.Opened:
                    dataDelegate(null);
                    break;
                default:
                    _pendingDataQueue.Add(dataDelegate);
                    break;
            }
            return;
        }

        private async Task<Connection.State> ConnectToStreamingService(IEndpointNode connectionNode,
            Session.StreamingProtocol protocol, CancellationToken cancellationToken)
        {
            if (connectionNode.Connection == null)
            {
                // A node without a subprotocol for the requested protocol gets no connection
                // object and reports Closed.
                if (connectionNode.Protocol.TryGetValue(protocol, out string subProtocol))
                {
                    switch (protocol)
                    {
                        case Session.StreamingProtocol.OMM:
                            // Only cloud nodes send the grant token over OMM; the deployed node
                            // relies on the DACS identity instead.
                            string token = connectionNode.RequiresCloudCredentials
                                ? SessionRequestParams.Grant?.AccessToken
                                : null;
                            connectionNode.Connection = new OMMConnection(new OMMConnectionConfig()
                                .Host(connectionNode.Host)
                                .Path(connectionNode.Path)
                                .KeepAlive(true)
                                .Protocol(subProtocol)
                                .RequiresSecureConnection(connectionNode.RequiresSecureConnection)
                                .RequiresTokenRefresh((SessionRequestParams.Grant?.StreamRequiresRefresh ?? false))
                                .AuthToken(token)
                                .UserName(SessionRequestParams.DacsUser)
                                .Position(SessionRequestParams.DacsPosition)
                                .ApplicationId(SessionRequestParams.DacsAppId));
                            break;

                        case Session.StreamingProtocol.RDP:
                            // RDP connections always carry the grant token, because RDP nodes come
                            // only from discovery.
                            connectionNode.Connection = new RDPConnection(new RDPConnectionConfig()
                                .Host(connectionNode.Host)
                                .Path(connectionNode.Path)
                                .Protocol(subProtocol)
                                .RequiresSecureConnection(connectionNode.RequiresSecureConnection)
                                .RequiresTokenRefresh((SessionRequestParams.Grant?.StreamRequiresRefresh ?? false))
                                .AuthToken(SessionRequestParams.Grant?.AccessToken));
                            break;
                        default:
                            // Any other protocol value returns Closed without creating a
                            // connection object.
                            return Connection.State.Closed;
                    }
                    // The connection is stored on the node before login, so events raised during
                    // login reach OnStreamingConnectionEvent through ConnectStreamAsync.
                    await ConnectStreamAsync(connectionNode, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    logger.Warn($"Unable to process streaming connection. Protocol: {protocol} not defined.");
                    return Connection.State.Closed;
                }
            }
            // The node's current connection state is returned, including the state of a connection
            // that existed before this call.
            return connectionNode.Connection.State;
        }

        // PlatformStreamDiscovery Real-Time Optimized connection routine 
        private Task ConnectStreamAsync(IEndpointNode endpoint, CancellationToken cancellationToken)
        {
            return endpoint.Connection.ConnectAndLoginAsync((e, msg) => OnStreamingConnectionEvent(e, msg), cancellationToken);
        }

        private void ReportSessionStateChange(Session.State newState)
        {
            // Only real transitions are logged and assigned, so repeated reports of the same state
            // neither log nor flush the pending queue again.
            if (OpenState != newState)
            {
                logger.Info("{platform} Session State transitioned from {orig} to {state}", this, OpenState, newState);
                OpenState = newState;
            }
        }

        /// <summary>
        /// Stores the code and message as the last event before notifying the event callbacks; the
        /// string overload below follows the same steps.
        /// </summary>
        private void ReportSessionEvent(Session.EventCode code, JObject msg)
        {
            LastEventCode = code;
            LastEventMessage = msg;
            ReportSessionEvent(this, EventCb, LastEventCode, msg);
        }

        private void ReportSessionEvent(Session.EventCode code, string msg)
        {
            LastEventCode = code;
            LastEventMessage = msg;
            ReportSessionEvent(this, EventCb, LastEventCode, msg);
        }

        public override string ToString()
        {
            // The label reflects configuration, not live connections; for example, a defined grant
            // together with a Host gives "PlatformSession (Cloud and Deployed)", and this text
            // appears in log and state messages.
            string platformType = "";
            if (SessionRequestParams.Grant?.IsDefined == true && SessionRequestParams.Host != null)
            {
                platformType = " (Cloud and Deployed)";
            }
            else if (SessionRequestParams.Grant?.IsDefined == true)
            {
                platformType = " (Cloud)";
            }
            else if (SessionRequestParams.Host != null)
            {
                platformType = " (Deployed)";
            }
            return string.Format("{0}{1}", nameof(PlatformSession), platformType);
        }
    }
}
