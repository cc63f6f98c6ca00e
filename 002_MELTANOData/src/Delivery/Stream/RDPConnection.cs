/*
 * Keeps one WebSocket streaming connection: it connects, authenticates with an Auth message, sends
 * and closes stream requests, and passes server messages to the per-stream callbacks held in a
 * stream cache. Socket callbacks post raw text to the admin queue before login and to the main
 * queue after it. A background loop per queue parses each text as a JSON array and dispatches
 * every element under one shared lock. Login finishes through a stored one-shot delegate that a
 * login ack or alarm, a socket error or a close resolves, and a successful login resends every
 * cached open stream. When a logged-in connection closes and a retry interval is set, a one-shot
 * timer connects and logs in again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Timers;
using static MELTANO.Data.Core.Session;
using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Delivery.Stream
{
    internal class RDPConnection : IRDPConnection
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Serializes ProcessJsonMsg calls from both processing loops with the open and close
        /// callbacks, so login flags, State and the stream cache are changed by one of them at a
        /// time.
        /// </summary>
        private readonly object _lockObj = new object();
        /// <summary>
        /// Maps request IDs to stream nodes; DefineStream issues the ID for a request, and _openIds
        /// is the set that RefreshStreams resends and ReportCompletionToWaitingStreams notifies.
        /// </summary>
        private readonly RDPStreamCache _streamCache = new RDPStreamCache();

        /// <summary>
        /// One-shot reconnect timer, since AutoReset is set false in the constructor;
        /// OnWebSocketClosed starts it and OnWebSocketOpened stops it.
        /// </summary>
        private readonly System.Timers.Timer _retryTimer = new System.Timers.Timer();
        /// <summary>
        /// Main queue: takes messages that arrive after login; the loop from StartMessageProcessing
        /// drains it.
        /// </summary>
        private readonly BufferBlock<string> _queue = new BufferBlock<String>();
        /// <summary>
        /// Admin queue: takes messages that arrive before login, so the login ack is handled by the
        /// loop from StartAdminProcessing.
        /// </summary>
        private readonly BufferBlock<string> _admin = new BufferBlock<String>();
        private readonly IWebSocket _webSocket;

        /// <summary>
        /// Decides which queue incoming text goes to and whether a close schedules a retry; only a
        /// login ack sets it, and a login alarm or a close clears it.
        /// </summary>
        private bool _loggedIn = false;
        private bool _disposed = false;
        /// <summary>
        /// Receives connection and authentication events; it is set by the public
        /// ConnectAndLoginAsync overload and may stay null.
        /// </summary>
        private Action<EventCode, string> _sessionDelegate;
        /// <summary>
        /// One-shot login result: whichever comes first of a login ack or alarm, a socket error or
        /// a close invokes it and clears it, so the promise in LoginAsync resolves once.
        /// </summary>
        private Action<bool> _loginDelegate;
        public readonly IRDPConnectionConfig StreamConfig;

        /// <summary>
        /// Stream ID of the first Auth request; acks and alarms carrying it are routed to
        /// ProcessLoginResponse.
        /// </summary>
        public const string Login = "1.5";
        /// <summary>
        /// Stream ID of a refresh Auth request sent while logged in; acks and alarms carrying it
        /// only reach ProcessTokenRefreshResponse.
        /// </summary>
        public const string Token = "2.5";

        /// <summary>
        /// Tells login and token refresh handling whether the server accepted (Ack) or rejected
        /// (Alarm) the Auth request.
        /// </summary>
        public enum ResponseType
        {
            Ack,
            Alarm
        }

        /// <summary>
        /// Wires the socket callbacks to the handlers below and starts both processing loops at
        /// once, so queued text is consumed before any connect call. Example: RetryInSeconds 15
        /// gives a 15000 ms interval; with 0 or less the interval stays at the timer's default and
        /// the close handler never starts the timer.
        /// </summary>
        public RDPConnection(IRDPConnectionConfig config)
        {
            this.StreamConfig = config;
            this._webSocket = RDPWebSocket.CreateWebSocket();

            this._webSocket.Register(RDPWebSocket.Definition().Url(this.StreamConfig.Url).Protocol(this.StreamConfig.Protocol).SecureConnection(this.StreamConfig.RequiresSecureConnection)
                                                              .OnOpen(ws => this.OnWebSocketOpened())
                                                              .OnMessage((ws, msg) => this.OnWebSocketMessage(msg))
                                                              .OnClose((ws, msg) => this.OnWebSocketClosed(msg))
                                                              .OnError((ws, err) => this.OnWebSocketError(err))
                                                              .Properties);

            this._retryTimer.Elapsed += this.HandleConnectionTimer;
            if (this.StreamConfig.RetryInSeconds > 0)
            {
                this._retryTimer.Interval = this.StreamConfig.RetryInSeconds * 1000;
            }
            this._retryTimer.AutoReset = false;

            this.StartMessageProcessing();

            this.StartAdminProcessing();
        }

        /// <summary>
        /// Only the direct path frees anything: it stops the timer and the socket first, then
        /// completes each queue and blocks until its loop has drained what was already queued. The
        /// finalizer path only sets the flag, which OnWebSocketClosed reads before it schedules a
        /// retry.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                logger.Debug($"Disposing {nameof(RDPConnection)} {(disposing ? "directly" : "via garbage collection")}. Connection HashCode: {this.GetHashCode()}");

                // If disposing equals true, dispose all managed and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    this._retryTimer.Stop();
                    this._retryTimer.Dispose();
                    this._webSocket?.Dispose();
                    this._queue.Complete();
                    this._queue.Completion.GetAwaiter().GetResult();
                    this._admin.Complete();
                    this._admin.Completion.GetAwaiter().GetResult();
                }

                this._disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~RDPConnection()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Gets a request ID from the cache, builds the wire message with that ID and starts the
        /// send without awaiting it. The task handed back is the request's own CompletionTask, not
        /// the send task.
        /// </summary>
        public Task<Stream.State> RequestAsync(IRDPStreamParams request, IRDPStreamCallback cb)
        {
            string requestId = this._streamCache.DefineStream(request, cb);
            SendMessageAsync(request.BuildRequestMsg(requestId));
            return request.CompletionTask.Task;
        }

        /// <summary>
        /// Returns Closed in every case; a close message goes out only when RemoveStream yields a
        /// non-null ID, so a stream already removed sends nothing.
        /// </summary>
        public async Task<Stream.State> CloseStreamAsync(IRDPItemStream itemStream)
        {
            string requestId = this._streamCache.RemoveStream(itemStream);

            // streamIds can not be closed multiple times
            if (requestId != null)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.Debug("Request to Close request ID: " + requestId);
                }

                // Send close
                JObject closeReq = new JObject
                {
                    ["method"] = "Close",
                    ["streamID"] = requestId
                };

                await SendMessageAsync(closeReq.ToString()).ConfigureAwait(false);
            }

            return Stream.State.Closed;
        }

        /// <summary>
        /// Stores the session delegate before connecting, so the open, login and close events of
        /// this attempt reach it. The Task&lt;bool&gt; of the private overload is handed back as a
        /// plain Task: callers see faults but not a false result.
        /// </summary>
        public Task ConnectAndLoginAsync(Action<EventCode, string> connectionDelegate, CancellationToken cancellationToken)
        {
            this._sessionDelegate = connectionDelegate;
            return ConnectAndLoginAsync(cancellationToken);
        }

        /// <summary>
        /// The new token is stored in every case, so the next Auth message carries it. When refresh
        /// is enabled and the socket is open, it re-sends Auth on the open socket: with the refresh
        /// ID if logged in, else with the login ID. A socket that is not open gets a full connect
        /// and login. With refresh disabled nothing is sent.
        /// </summary>
        public Task RefreshTokenAsync(string accessToken)
        {
            this.StreamConfig.AuthToken = accessToken;
            if (this.StreamConfig.RequiresTokenRefresh)
            {
                // Use existing connections to refresh token
                if (this._webSocket.State == RDPWebSocket.State.Open)
                {
                    return SendLoginAsync(this._loggedIn);
                }

                return ConnectAndLoginAsync(default(CancellationToken));
            }

            return Task.CompletedTask;
        }

        #region Connection Interface Methods, Params (not used in RDPConnection)

        public Connection.State State { get; set; }

        public bool SupportsBatchRequests { get; set; }

        public bool SupportsBatchCloses { get; set; }

        #endregion

        #region WebSocket Callbacks

        /// <summary>
        /// Stops the retry timer so a pending retry does not fire on a connection that is already
        /// open again.
        /// </summary>
        private void OnWebSocketOpened()
        {
            lock (this._lockObj)
            {
                _retryTimer.Stop();
                string eventMsg = "Successfully connected into the WebSocket server: " + this.StreamConfig.Host;
                logger.Info($"{eventMsg}. Connection HashCode: {this.GetHashCode()}");
                this._sessionDelegate?.Invoke(EventCode.StreamConnected, eventMsg);
                logger.Info($"Session Event: {EventCode.StreamConnected}");
            }
        }

        /// <summary>
        /// Fails any pending login and marks the connection Closed; it does not clear _loggedIn or
        /// schedule a retry, which is left to the close handler.
        /// </summary>
        private void OnWebSocketError(string err)
        {
            logger.Error(err);
            this.State = Connection.State.Closed;
            this._loginDelegate?.Invoke(false);
            this._loginDelegate = null;
        }

        private void OnWebSocketClosed(string msg)
        {
            lock (this._lockObj)
            {
                string eventMsg = $"Connection to the WebSocket server [{this.StreamConfig.Host}] down. {msg}";
                logger.Warn(msg);
                // A retry needs a connection that was logged in, so a failure during the first
                // connect or login is reported as Closed and not retried.
                if (this._loggedIn && this.StreamConfig.RetryInSeconds > 0 && !this._disposed)
                {
                    this._sessionDelegate?.Invoke(EventCode.StreamDisconnected, $"{eventMsg}. Retrying in {this.StreamConfig.RetryInSeconds} seconds.");
                    logger.Warn($"Session Event: {EventCode.StreamDisconnected}");
                    this.State = Connection.State.Pending;
                    this._retryTimer.Start();

                    logger.Warn($"WebSocket connection down.  Retrying in {this.StreamConfig.RetryInSeconds} seconds");
                }
                else
                {
                    this.State = Connection.State.Closed;
                    this._sessionDelegate?.Invoke(EventCode.StreamDisconnected, eventMsg);
                    logger.Warn($"Session Event: {EventCode.StreamDisconnected}");
                }

                // Cleared after the branch above has read it; text arriving from now on goes to
                // the admin queue until the next login ack.
                this._loggedIn = false;

                // Every open stream learns the outcome: Pending when a retry is scheduled, else
                // Closed.
                ReportCompletionToWaitingStreams(this.State == Connection.State.Pending ? Stream.State.Pending : Stream.State.Closed);
                this._loginDelegate?.Invoke(false);
                this._loginDelegate = null;
            }
        }

        /// <summary>
        /// Blank or whitespace-only text is dropped; other text is routed by login state.
        /// </summary>
        private void OnWebSocketMessage(string msg)
        {
            if (!string.IsNullOrWhiteSpace(msg))
            {
                if (!this._loggedIn)
                {
                    this._admin.Post(msg);
                }
                else
                {
                    this._queue.Post(msg);
                }
            }
        }

        //Processing thread for messages from Websocket
        public void StartMessageProcessing()
        {
            Task.Run(
                async () =>
                {
                    // OutputAvailableAsync turns false only once the queue is completed and empty,
                    // which ends the loop and lets Dispose finish waiting.
                    while (await _queue.OutputAvailableAsync().ConfigureAwait(false))
                    {
                        string data = await _queue.ReceiveAsync().ConfigureAwait(false);
                        ProcessMessage(data);
                    }

                    logger.Info("StartMessageProcessing stopped.");
                });
        }

        public void StartAdminProcessing()
        {
            Task.Run(
                async () =>
                {
                    // Same drain pattern as the main loop; both loops call ProcessMessage, and the
                    // shared lock in ProcessJsonMsg keeps their dispatches from overlapping.
                    while (await _admin.OutputAvailableAsync().ConfigureAwait(false))
                    {
                        string data = await _admin.ReceiveAsync().ConfigureAwait(false);
                        ProcessMessage(data);
                    }

                    logger.Info("StartAdminProcessing stopped.");
                });
        }

        //Messages can come in busses of JSON messages.
        //This handles breaking them up and sending them to the right place.
        //A message that fails is logged, so both processing loops go on with the next one.
        private void ProcessMessage(string data)
        {
            try
            {
                // Each text must be a JSON array. Example: text holding two objects gives two
                // dispatches in order; text that is not an array throws here, and the exception is
                // logged.
                JArray jsonObjMsg = JArray.Parse(data);

                for (int i = 0; i < jsonObjMsg.Count; i++)
                {
                    // An element that is not an object becomes null and makes ProcessJsonMsg
                    // throw; any exception stops the rest of this array.
                    ProcessJsonMsg(jsonObjMsg[i] as JObject);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Application Exception while processing message: " + e.Message);
            }
        }

        /// <summary>
        /// Passing logContent false writes a placeholder to the debug log in place of the message,
        /// which keeps Auth tokens out of it.
        /// </summary>
        private Task SendMessageAsync(string jsonMsg, bool logContent = true)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.Debug("Stream request SendMessageAsync: " + (logContent ? jsonMsg : "[login request]"));
            }

            return this._webSocket.SendAsync(jsonMsg);
        }

        #endregion Queue Processing

        #region Connection and Login

        /// <summary>
        /// One retry attempt per timer tick, and only when the socket is not open. Only an
        /// exception re-arms the timer here; a false result from ConnectAndLoginAsync does not.
        /// </summary>
        private async void HandleConnectionTimer(object source, ElapsedEventArgs e)
        {
            try
            {
                if (this._webSocket.State != RDPWebSocket.State.Open)
                {
                    await ConnectAndLoginAsync(default(CancellationToken)).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                this._retryTimer.Start();
            }
        }

        private async Task<bool> ConnectAndLoginAsync(CancellationToken cancellationToken)
        {
            // An Opened connection counts as done: the call returns true with no connect or login.
            bool connectAndLogin = State == Connection.State.Opened;

            // Connect Websocket
            if (!connectAndLogin)
            {
                try
                {
                    // Disconnected state
                    connectAndLogin = await ConnectWebSocketAsync(cancellationToken).ConfigureAwait(false);

                    // A false connect result skips login and is returned as false.
                    if (connectAndLogin)
                    {
                        // Login only when websocket is connected
                        connectAndLogin = await LoginAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // Marks the connection Closed, adds the URL to the exception data and
                    // rethrows, so callers and the retry timer see the failure.
                    State = Connection.State.Closed;
                    ex.Data["Endpoint"] = StreamConfig.Url;
                    logger.Error(ex, "WebSocket Connection failed for: " + StreamConfig.Url);
                    throw;
                }
            }

            return connectAndLogin;
        }

        private Task<bool> ConnectWebSocketAsync(CancellationToken cancellationToken)
        {
            // Pending covers the time between the connect call and the login result, which sets
            // Opened or Closed.
            this.State = Connection.State.Pending;
            logger.Info($"Streaming Connection initiated using:{Environment.NewLine}{this.StreamConfig}");

            return this._webSocket.ConnectAsync(cancellationToken);
        }

        /// <summary>
        /// Turns the callback-based login into a task; TrySetResult tolerates a second result,
        /// though the delegate is cleared after its first use.
        /// </summary>
        private Task<bool> LoginAsync()
        {
            TaskCompletionSource<bool> promise = new TaskCompletionSource<bool>();

            LoginAsync(result => promise.TrySetResult(result));

            return promise.Task;
        }

        private void LoginAsync(Action<bool> loginDelegate)
        {
            // The delegate is stored before the Auth message goes out, so a fast reply or a socket
            // error always finds it.
            this._loginDelegate = loginDelegate;

            logger.Info("Sending login request to " + this.StreamConfig.Host);
            SendLoginAsync(false);
        }

        /// <summary>
        /// Builds the Auth message. Token, app key and authorization are added only when non-null,
        /// and authorization gets a "Bearer " prefix. The login or refresh stream ID tells the
        /// reply handlers which case this is.
        /// </summary>
        private Task SendLoginAsync(bool isRefresh)
        {
            // Login with token
            JObject jsonObjMsg = new JObject
            {
                ["streamID"] = isRefresh ? RDPConnection.Token : RDPConnection.Login,
                ["method"] = "Auth"
            };

            if (this.StreamConfig.AuthToken != null)
            {
                jsonObjMsg["token"] = this.StreamConfig.AuthToken;
            }

            if (this.StreamConfig.AppKey != null)
            {
                jsonObjMsg["appKey"] = this.StreamConfig.AppKey;
            }

            if (this.StreamConfig.Authorization != null)
            {
                jsonObjMsg["authorization"] = "Bearer " + this.StreamConfig.Authorization;
            }

            return SendMessageAsync(jsonObjMsg.ToString(), false);
        }
        #endregion

        /// <summary>
        /// Runs from a successful login inside ProcessJsonMsg, so it holds _lockObj while it
        /// resends each cached stream under its existing request ID.
        /// </summary>
        private void RefreshStreams()
        {
            // On re-connect, restore any previously requested/full streaming item streams.
            if (this._streamCache._openIds.Count > 0)
            {
                logger.Info($"Recovering {this._streamCache._openIds.Count} items within our streaming cache.");
            }

            foreach (KeyValuePair<string, RDPStreamNode> request in this._streamCache._openIds)
            {
                // Each send is waited on before the next, so streams are restored one at a time in
                // cache order.
                SendMessageAsync(request.Value.RequestParams.BuildRequestMsg(request.Key)).GetAwaiter().GetResult();
            }
        }

        #region Process Streaming Responses
        /// <summary>
        /// Dispatches one message by its "type" field under the shared lock; a missing or unknown
        /// type is only logged at debug level.
        /// </summary>
        private void ProcessJsonMsg(JObject msg)
        {
            lock (this._lockObj)
            {
                // Obtain type of message to process
                switch (msg["type"]?.ToString())
                {
                    case "Response":
                        this.ProcessResponse(msg);
                        break;
                    case "Update":
                        this.ProcessUpdate(msg);
                        break;
                    case "Ack":
                        this.ProcessAck(msg);
                        break;
                    case "Notification":
                        logger.Info($"Notification from streaming server: {this.StreamConfig.Host} [{msg}]");
                        break;
                    case "Alarm":
                        this.ProcessAlarm(msg);
                        break;
                    default:
                        logger.Debug($"Unknown response: {msg}");
                        break;
                }
            }
        }

        private void ProcessAck(JObject msg)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.Debug($"Ack response from streaming service: {this.StreamConfig.Host} [{msg}]");
            }

            // The stream ID is compared after lowercasing against the login and refresh IDs.
            switch (msg["streamID"]?.ToString().ToLower())
            {
                case RDPConnection.Login:
                    this.ProcessLoginResponse(msg, ResponseType.Ack);
                    break;
                case RDPConnection.Token:
                    this.ProcessTokenRefreshResponse(msg, ResponseType.Ack);
                    break;
                default:
                    // An ack with any other ID counts as the login reply while not logged in; once
                    // logged in such acks are ignored.
                    if (!this._loggedIn)
                    {
                        this.ProcessLoginResponse(msg, ResponseType.Ack);
                    }

                    break;
            }
        }

        private void ProcessAlarm(JObject msg)
        {
            logger.Warn("Alarm response from streaming service: {$server} [{$msg}]", this.StreamConfig.Host, msg);

            // Alarms on the login or refresh ID fail that Auth request; any other ID is a stream
            // alarm.
            switch (msg["streamID"]?.ToString().ToLower())
            {
                case RDPConnection.Login:
                    this.ProcessLoginResponse(msg, ResponseType.Alarm);
                    break;
                case RDPConnection.Token:
                    this.ProcessTokenRefreshResponse(msg, ResponseType.Alarm);
                    break;
                default:
                    this.ProcessAlarmResponse(msg);
                    break;
            }
        }

        private void ProcessResponse(JObject msg)
        {
            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.Trace($"Message response from streaming service: {this.StreamConfig.Host} [{msg}]");
            }

            // The cache maps the message to its stream node; a null result, such as an unknown
            // stream, means no callback runs.
            RDPStreamNode streamNode = this._streamCache.ProcessResponse(msg);

            if (streamNode != null)
            {
                try
                {
                    // The response callback runs before the stream is reported Opened; an
                    // exception from either is logged and stops this message only.
                    streamNode.ClientCb.ResponseCb?.Invoke(msg, streamNode.ClientCb.ItemStream);
                    streamNode.ClientCb.StreamStateCb(streamNode, Stream.State.Opened);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Application Exception in RDP Message Response: " + ex.Message);
                }
            }
        }

        private void ProcessUpdate(JObject msg)
        {
            if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.Trace($"Message response from streaming service: {this.StreamConfig.Host} [{msg}]");
            }

            // Updates use the same cache lookup as responses, but no stream state change follows.
            RDPStreamNode streamNode = this._streamCache.ProcessResponse(msg);

            if (streamNode != null)
            {
                try
                {
                    streamNode.ClientCb.UpdateCb?.Invoke(msg, streamNode.ClientCb.ItemStream);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Application Exception in RDP Message Update: " + ex.Message);
                }
            }
        }

        private void ProcessLoginResponse(JObject msg, ResponseType type)
        {
            // Any state code other than 200 is treated as a failed login.
            if (msg.SelectToken("state.code") is JValue jsonCode && (int)jsonCode != 200)
            {
                type = ResponseType.Alarm;
            }

            var jsonMessage = msg.SelectToken("state.message");

            switch (type)
            {
                case ResponseType.Ack:
                    // A duplicate ack returns before State and the login delegate are touched.
                    if (this._loggedIn)
                    {
                        logger.Warn($"Received a successful login message while already logged in.  Ignoring.\n{msg}");
                        return;
                    }

                    this._loggedIn = true;

                    // Inform delegate of connection state.
                    string loginEvent = $"Successfully logged into streaming server: {this.StreamConfig.Host} [{jsonMessage}]";
                    this._sessionDelegate?.Invoke(EventCode.StreamAuthenticationSuccess, loginEvent);
                    logger.Info(loginEvent);
                    logger.Info($"Session Event: {EventCode.StreamAuthenticationSuccess}");

                    // _loggedIn is already true here, so messages that arrive during the resend go
                    // to the main queue.
                    this.RefreshStreams();
                    break;
                case ResponseType.Alarm:
                    this._loggedIn = false;

                    var eventMsg = $"Login failed for streaming server: {this.StreamConfig.Host} [{jsonMessage}]";
                    this.ReportLoginFailed(eventMsg);
                    break;
            }

            // Inform streaming connection login result
            this.State = this._loggedIn ? Connection.State.Opened : Connection.State.Closed;
            this._loginDelegate?.Invoke(this._loggedIn);
            this._loginDelegate = null;
        }

        /// <summary>
        /// A refresh reply is only logged; it changes neither _loggedIn, State nor any stream.
        /// </summary>
        private void ProcessTokenRefreshResponse(JObject msg, ResponseType type)
        {
            var jsonMessage = msg.SelectToken("state.message");
            switch (type)
            {
                case ResponseType.Ack:
                    logger.Info($"Successfully refreshed streaming token for server: {this.StreamConfig.Host} [{jsonMessage}]");
                    break;
                case ResponseType.Alarm:
                    logger.Warn($"Token refresh failed for streaming server: {this.StreamConfig.Host} [{jsonMessage}]");
                    break;
            }
        }

        private void ReportLoginFailed(string eventMsg)
        {
            this._sessionDelegate?.Invoke(EventCode.StreamAuthenticationFailed, eventMsg);
            logger.Warn(eventMsg);
            logger.Warn($"Session Event: {EventCode.StreamAuthenticationFailed}");
        }

        private void ProcessAlarmResponse(JObject msg)
        {
            // A stream alarm runs the alarm callback and then reports that stream Closed;
            // exceptions are logged like those for responses.
            RDPStreamNode streamNode = this._streamCache.ProcessResponse(msg);

            if (streamNode != null)
            {
                try
                {
                    streamNode.ClientCb.AlarmCb?.Invoke(msg, streamNode.ClientCb.ItemStream);
                    streamNode.ClientCb.StreamStateCb(streamNode, Stream.State.Closed);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Application Exception in RDP Message Update: " + ex.Message);
                }
            }
        }
        
        /// <summary>
        /// Calls every cached stream's state callback with the given state; the cache is not
        /// emptied, so a later login resends these streams.
        /// </summary>
        private void ReportCompletionToWaitingStreams(Stream.State state)
        {
            // Report the given status to all streams awaiting server responses
            foreach (var request in this._streamCache._openIds.Select(x => x.Value))
            {
                request.ClientCb.StreamStateCb(request, state);
            }
        }

        #endregion
    }
}
