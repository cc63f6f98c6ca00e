/*
 * Manages one WebSocket streaming connection: it opens the socket, sends a Login-domain request,
 * and routes incoming JSON message arrays to per-item callbacks kept in an OMMStreamCache.
 * Incoming text goes to the _admin buffer until a login response sets _loggedIn, and to the _queue
 * buffer afterwards, which an ActionBlock drains one message at a time. ProcessJsonMsgAsync
 * dispatches each array element by its Type to login, refresh, update, status or error handling. A
 * one-shot retry timer reconnects after a close that follows a login, a ping timer sends Pong
 * messages while logged in, and each successful login re-sends the requests of every open stream
 * id.
 */
using static MELTANO.Data.Core.Session;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Timers;
using Timer = System.Timers.Timer;

namespace MELTANO.Data.Delivery.Stream
{
    internal class OMMConnection : IOMMConnection
    {
        /// <summary>
        /// Read throughout for URL, host, credentials and timer settings; RefreshTokenAsync writes
        /// a new AuthToken into it before logging in again.
        /// </summary>
        public readonly IOMMConnectionConfig StreamConfig;

        /// <summary>
        /// Taken by both OnWebSocketOpened and OnWebSocketClosed, so an open event and a close
        /// event cannot change timers, State or the session delegate at the same time.
        /// </summary>
        private readonly object _lockObj = new object();
        private readonly OMMStreamCache _streamCache = new OMMStreamCache();
        /// <summary>
        /// Limit used by CloseStreamAsync to size batched close messages; it stays 10000 until a
        /// successful login response carries Elements.MaxMsgSize, which replaces it.
        /// </summary>
        private uint _maxMsgSize = 10000;
        private readonly Timer _retryTimer = new Timer();
        private readonly Timer _pingTimer = new Timer();
        private readonly IWebSocket _webSocket;
        /// <summary>
        /// Holds raw message text received after login; StartMessageProcessing links it to a
        /// single-threaded ActionBlock.
        /// </summary>
        private readonly BufferBlock<string> _queue = new BufferBlock<string>();
        /// <summary>
        /// Holds raw message text received before login; the loop started by StartAdminProcessing
        /// reads it until the block is completed in Dispose.
        /// </summary>
        private readonly BufferBlock<string> _admin = new BufferBlock<string>();
        /// <summary>
        /// Shared list of pending async callback tasks; the refresh, update and status handlers
        /// each clear it before filling it and passing it to Task.WhenAll.
        /// </summary>
        private readonly List<Task> _tasks = new List<Task>();

        /// <summary>
        /// Decides where OnWebSocketMessage routes text, whether pings are sent, and whether a
        /// close triggers a retry; only ProcessLoginResponse sets it true.
        /// </summary>
        private bool _loggedIn;
        private bool _disposed;
        private Action<EventCode, string> _sessionDelegate;
        private Action<bool> _loginDelegate;

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The initializer runs before the constructor body, so the constructor always sees true
        /// here and links the queue; setting this false later makes OnWebSocketMessage process
        /// messages inline on the socket's callback instead.
        /// </summary>
        public bool UseQueues { get; set; } = true;

        public bool SupportsBatchRequests { get; set; } = true;

        // if True, checks the MaxMsgLength value, otherwise sends each close request individually
        public bool SupportsBatchCloses { get; set; } = true;

        public OMMConnection(IOMMConnectionConfig config)
        {
            StreamConfig = config;

            //Set up WebSocket
            _webSocket = RDPWebSocket.CreateWebSocket();
            // Each socket event is forwarded to one handler below; messages and closes arrive on
            // whatever thread the socket implementation raises them.
            _webSocket.Register(
                RDPWebSocket.Definition()
                    .Url(StreamConfig.Url)
                    .Protocol(StreamConfig.Protocol)
                    .SecureConnection(StreamConfig.RequiresSecureConnection)
                    .OnOpen(ws => OnWebSocketOpened())
                    .OnMessage((ws, msg) => OnWebSocketMessage(msg))
                    .OnClose((ws, msg) => OnWebSocketClosed(msg))
                    .OnError((ws, err) => OnWebSocketError(err))
                    .Properties);

            _retryTimer.Elapsed += HandleConnectionTimer;
            if (StreamConfig.RetryInSeconds > 0)
            {
                // RetryInSeconds is converted to milliseconds, e.g. 5 becomes 5000; when it is
                // zero or less the timer keeps its default interval, and OnWebSocketClosed never
                // starts it anyway.
                _retryTimer.Interval = StreamConfig.RetryInSeconds * 1000;
            }
            // One-shot: each elapsed event runs HandleConnectionTimer once, and only a failed
            // reconnect or the next close restarts it.
            _retryTimer.AutoReset = false;

            if (StreamConfig.KeepAlive)
            {
                _pingTimer.Elapsed += HandlePingTimer;
                // 27 seconds until a login response supplies PingTimeout; the timer is started
                // only after login succeeds.
                _pingTimer.Interval = 27000;
            }

            //process messages coming in from websocket
            if (UseQueues)
            {
                // Links _queue to its consumer before any socket callback can post to it.
                StartMessageProcessing();
            }

            //process login responses from websocket
            StartAdminProcessing();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                logger.Debug($"Disposing {nameof(OMMConnection)} {(disposing ? "directly" : "via garbage collection")}. Connection HashCode: {GetHashCode()}");

                // CloseAsync runs first, so the Login close message is sent while the socket is
                // still open; then the timers stop so no retry or ping fires against the disposed
                // socket.
                if (disposing)
                {
                    /* free managed resources */
                    CloseAsync().GetAwaiter().GetResult();
                    _retryTimer.Stop();
                    _retryTimer.Dispose();
                    _pingTimer.Stop();
                    _pingTimer.Dispose();
                    _webSocket?.Dispose();

                    //make sure queues are empty
                    _queue.Complete();
                    
                    // Completion alone would let buffered messages still be delivered;
                    // TryReceiveAll drops them so that waiting on Completion does not run more
                    // callbacks.
                    _queue.TryReceiveAll(out _);
                    _queue.Completion.GetAwaiter().GetResult();
                    
                    _admin.Complete();
                    _admin.TryReceiveAll(out _);
                    _admin.Completion.GetAwaiter().GetResult();
                }

                /* free native resources */
                _disposed = true;
            }
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizer path passes false, so only the disposed flag is set and no managed object is
        /// touched.
        /// </summary>
        ~OMMConnection()
        {
            Dispose(false);
        }

        public uint MaxMsgSize => _maxMsgSize;

        public Task<Stream.State> RequestAsync(IOMMStreamParams request, IOMMStreamCallback cb)
        {
            // The cache assigns the stream id that the request message is built with, so responses
            // carrying that ID are routed back to cb.
            int id = _streamCache.DefineStream(request, cb);
            SendMessage(request.BuildRequestMsg(id));

            return request.CompletionTask.Task;
        }

        //request for login and refresh
        public Task SendLoginAsync(bool isRefresh)
        {
            // ID 1 is the login stream; CloseAsync closes the same ID with a Login close message.
            JObject login = new JObject()
            {
                ["ID"] = 1,
                ["Domain"] = "Login",
                ["Key"] = new JObject()
                {
                    ["Elements"] = new JObject()
                    {
                        ["ApplicationId"] = StreamConfig.ApplicationId,
                        ["Position"] = StreamConfig.Position
                    }
                }
            };

            // Without a token the user name identifies the login; with one, the token is sent as
            // an AuthnToken element.
            if (StreamConfig.AuthToken == null)
            {
                login["Key"]["Name"] = StreamConfig.UserName;
            }
            else
            {
                login["Key"]["NameType"] = "AuthnToken";
                login["Key"]["Elements"]["AuthenticationToken"] = StreamConfig.AuthToken;

                // The application id is also sent as AppKey only when the connection does not
                // require a secure socket.
                if (!StreamConfig.RequiresSecureConnection)
                {
                    login["Key"]["Elements"]["AppKey"] = StreamConfig.ApplicationId;
                }
            }

            if (isRefresh)
            {
                // Re-logins from RefreshTokenAsync on a logged-in socket carry Refresh set to
                // false.
                login["Refresh"] = false;
            }

            string logMsg = null;
            if (StreamConfig.AuthToken != null)
            {
                // Logging uses a deep copy with the token replaced by asterisks, while the
                // unmasked JSON is what gets sent.
                JObject masked = (JObject)login.DeepClone();
                masked["Key"]["Elements"]["AuthenticationToken"] = "***";
                logMsg = masked.ToString();
            }

            return SendMessageAsync(login.ToString(), false, logMsg);
        }

        //Note - every items in a stream will have its own unique Id and child callbacks.  When closing a stream the streaming cache will find its batch of ids
        //       associated with the target stream.  Each node in the cache contains a countdown reference that tracks how many callbacks, for a particular item,
        //       are active.  A close will only be sent out when the countdown reference reaches zero.
        public async Task CloseStreamAsync(IOMMItemStream itemStream, string[] items)
        {
            //This returns a batch of ids that need to be closed which could span more than a single node.
            IEnumerable<int> streamIds = _streamCache.RemoveStream(itemStream, items);

            if (streamIds.Any())
            {
                int count = streamIds.Count();
                logger.Debug($"Request to Close {count} item(s).  Stream HashCode: {itemStream.GetHashCode()}");

                if (count > 1 && SupportsBatchCloses)
                {
                    //example close string: {"Type": "Close","ID":[5,6]}
                    var max = (int)(MaxMsgSize * .8 / 30);

                    // Each batch holds at most 80% of MaxMsgSize divided by 30 ids: with the
                    // default 10000 that is 266, so 600 ids go out as three messages of 266, 266
                    // and 68 ids.
                    for (int i = 0; i < count; i += max)
                    {
                        var subIds = streamIds.Skip(i).Take(max);

                        var close = new JObject()
                        {
                            ["Type"] = "Close",
                            ["ID"] = new JArray(subIds.ToArray())
                        };

                        await SendMessageAsync(close.ToString()).ConfigureAwait(false);
                    }
                }
                else
                {
                    //example close string: {"Type": "Close","ID":5}
                    var close = new JObject()
                    {
                        ["Type"] = "Close",
                    };

                    // One JObject is reused and its ID overwritten for each id; the awaits keep
                    // the sends in sequence so each serialized string carries its own id.
                    foreach (int id in streamIds)
                    {
                        close["ID"] = id;
                        await SendMessageAsync(close.ToString()).ConfigureAwait(false);
                    }
                }
            }
        }

        public Task ConnectAndLoginAsync(Action<EventCode, string> connectionDelegate, CancellationToken cancellationToken)
        {
            // Stored so connection, disconnection and authentication events are reported to the
            // caller for the life of the connection, not just this attempt.
            _sessionDelegate = connectionDelegate;
            return this.ConnectAndLoginAsync(cancellationToken);
        }

        public Connection.State State { get; set; }

        public Task RefreshTokenAsync(string accessToken)
        {
            StreamConfig.AuthToken = accessToken;

            // When no token refresh is required, the stored token is used at the next login only.
            if (StreamConfig.RequiresTokenRefresh)
            {
                // An open socket needs just a new login message; isRefresh follows _loggedIn so a
                // first login is not marked as a refresh.
                if (_webSocket.State == RDPWebSocket.State.Open)
                {
                    return SendLoginAsync(_loggedIn);
                }

                // A closed socket is reconnected and logged in with the new token already in
                // StreamConfig.
                return ConnectAndLoginAsync();
            }

            return Task.CompletedTask;
        }

        private void OnWebSocketOpened()
        {
            // The retry timer is stopped so it cannot start a second connect while this one
            // completes its login.
            lock (_lockObj) //same object as async method.
            {
                //stop reconnection attempts for now, hoping this reduces race conditions
                _retryTimer.Stop();

                string successMsg = "Successfully connected into the WebSocket server: " + StreamConfig.Host;
                logger.Info($"{successMsg}. Connection HashCode: {GetHashCode()}");

                _sessionDelegate?.Invoke(EventCode.StreamConnected, successMsg);
                logger.Info($"Session Event: {EventCode.StreamConnected}");
            }
        }
        private void OnWebSocketError(string err)
        {
            logger.Error(err);

            // Marks the connection closed and fails any pending login wait; the delegate is
            // cleared so it is invoked at most once.
            State = Connection.State.Closed;

            _loginDelegate?.Invoke(false);
            _loginDelegate = null;
        }
        private void OnWebSocketClosed(string msg)
        {
            lock (_lockObj) //same object as async method.
            {
                var userMsg = "Connection to the WebSocket server [" + StreamConfig.Host + "] down. " + msg;
                logger.Warn(msg);

                // Retrying needs a prior successful login, a positive retry interval and a live
                // object; any other close, including a login rejection, ends in Closed with no
                // retry.
                if (_loggedIn && StreamConfig.RetryInSeconds > 0 && !_disposed)
                {
                    _sessionDelegate?.Invoke(EventCode.StreamDisconnected,
                        $"{userMsg}. Retrying in {StreamConfig.RetryInSeconds} seconds.");
                    logger.Warn($"Session Event: {EventCode.StreamDisconnected}");

                    State = Connection.State.Pending;
                    if (StreamConfig.KeepAlive)
                    {
                        _pingTimer.Stop();
                    }
                    _retryTimer.Start();
                    logger.Warn($"WebSocket connection down.  Retrying in {StreamConfig.RetryInSeconds} seconds");
                }
                else
                {
                    State = Connection.State.Closed;

                    _sessionDelegate?.Invoke(EventCode.StreamDisconnected, userMsg);
                    logger.Warn($"Session Event: {EventCode.StreamDisconnected}");
                }

                _loggedIn = false;
                // Every stream callback in the cache hears Pending during a retry or Closed
                // otherwise, which lets waiting stream opens complete.
                ReportCompletionToWaitingStreams(State == Connection.State.Pending ? Stream.State.Pending : Stream.State.Closed);

                // A close during connect or login resolves the LoginAsync task with false.
                _loginDelegate?.Invoke(false);
                _loginDelegate = null;
            }
        }
        private void OnWebSocketMessage(string msg)
        {
            // Blank frames are dropped before JSON parsing.
            if (!string.IsNullOrWhiteSpace(msg))
            {
                if (_loggedIn)
                {
                    if (UseQueues)
                    {
                        // Post returns at once; ordering is kept by the single-threaded
                        // ActionBlock.
                        _queue.Post(msg);
                    }
                    else
                    {
                        // Blocks the socket's message callback until all callbacks for this
                        // message finish.
                        ProcessMessageAsync(msg).GetAwaiter().GetResult();
                    }
                }
                else
                {
                    //admin users will manage login flow which is independent of streaming requests
                    _admin.Post(msg);
                }
            }
        }

        //Although messages are processed in order, Callback flow is dependent of developer implementation.
        //For example, any slow operations in the callback flow can stall the processing chain preventing flow to continue.
        public void StartMessageProcessing()
        {
            // Exceptions from a message are logged and swallowed so one bad message or callback
            // does not fault the block and stop later messages.
            var messageProcessor = new ActionBlock<string>(async data =>
                {
                    try
                    {
                        await ProcessMessageAsync(data).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "Application Exception while processing message: " + e.Message);
                    }
                },
                new ExecutionDataflowBlockOptions()
                {
                    MaxDegreeOfParallelism = 1,
                });

            // Completion of _queue propagates to the ActionBlock, so completing _queue in Dispose
            // also ends this consumer.
            _queue.LinkTo(messageProcessor, new DataflowLinkOptions { PropagateCompletion = true });
        }

        public void StartAdminProcessing()
        {
            Task.Run(async () =>
            {
                // Loops until _admin is completed and empty; messages are awaited one at a time,
                // so login responses are handled in arrival order.
                while (await _admin.OutputAvailableAsync().ConfigureAwait(false))
                {
                    await ProcessMessageAsync(await _admin.ReceiveAsync()).ConfigureAwait(false);
                }

                logger.Info($"{nameof(StartAdminProcessing)} stopped.");
            });
        }

        private Task ProcessMessageAsync(string data)
        {
            // Each WebSocket frame is a JSON array of messages; a single-element array skips the
            // sequential loop.
            JArray batch = JArray.Parse(data);
            if (batch.Count == 1)
            {
                return ProcessJsonMsgAsync(batch[0] as JObject);
            }

            return ProcessMessagesAsync(batch);
        }

        private async Task ProcessMessagesAsync(JArray messages)
        {
            //iterate in order that we recieved messages
            for (int i = 0; i < messages.Count; i++)
            {
                await ProcessJsonMsgAsync(messages[i] as JObject).ConfigureAwait(false);
            }
        }

        private void RefreshStreams()
        {
            // _openIds holds every active stream id with its node; after a login each one is
            // re-requested under its existing id.
            if (_streamCache._openIds.Count > 0)
            {
                logger.Info($"Recovering {_streamCache._openIds.Count} items within our streaming cache.");
            }

            foreach (KeyValuePair<int, OMMStreamNode> node in _streamCache._openIds)
            {
                // Rebuilds the request for the node's own item, so a stream spanning several items
                // restores each id separately.
                SendMessage(node.Value.RequestParams.BuildRequestMsg(node.Key, node.Value.Item));
            }
        }

        /// <summary>
        /// Blocking wrapper used where callers are synchronous, such as RequestAsync,
        /// RefreshStreams and the ping timer.
        /// </summary>
        private void SendMessage(string jsonMsg, bool traceLevel = false)
        {
            SendMessageAsync(jsonMsg, traceLevel).GetAwaiter().GetResult();
        }

        private Task SendMessageAsync(string jsonMsg, bool traceLevel = false, string logMsg = null)
        {
            // traceLevel moves routine traffic like Pong to Trace; logMsg, when given, replaces
            // the text written to the log.
            if (traceLevel)
            {
                if (logger.IsEnabled(NLog.LogLevel.Trace))
                {
                    logger.Trace("Stream request SendMessageAsync: " + (logMsg ?? jsonMsg));
                }
            }
            else
            {
                if (logger.IsEnabled(NLog.LogLevel.Debug))
                {
                    logger.Debug("Stream request SendMessageAsync: " + (logMsg ?? jsonMsg));
                }
            }

            //Concurrent sends are resolved with a synchronous call.
            lock (_webSocket)
            {
                // The lock covers only starting the send; the returned task completes after the
                // lock is released.
                return _webSocket.SendAsync(jsonMsg);
            }
        }

        /// <summary>
        /// async void because it is a timer event handler; exceptions are caught here since none
        /// could reach a caller.
        /// </summary>
        private async void HandleConnectionTimer(Object source, ElapsedEventArgs e)
        {
            try
            {
                if (_webSocket.State != RDPWebSocket.State.Open)
                {
                    await ConnectAndLoginAsync().ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // A failed reconnect re-arms the one-shot timer, so attempts repeat every
                // RetryInSeconds until one succeeds.
                _retryTimer.Start();
            }
        }

        private void HandlePingTimer(Object source, ElapsedEventArgs e)
        {
            if (_loggedIn)
            {
                // Sent only while logged in; the server's Ping replies are ignored in
                // ProcessJsonMsgAsync.
                SendMessage("{\"Type\":\"Pong\"}", true);
            }
        }

        private async Task<bool> ConnectAndLoginAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // An already opened connection returns true without reconnecting.
            bool success = State == Connection.State.Opened;
            if (!success)
            {
                try
                {
                    string msg = "Streaming Connection/Login initiated";
                    if (cancellationToken != CancellationToken.None)
                    {
                        string status = cancellationToken.IsCancellationRequested ? "inactive" : "active";
                        msg += $" with Cancellation token in an {status} state";
                    }

                    logger.Info($"{msg} using:{Environment.NewLine}{StreamConfig}");
                    // Login is attempted only when the socket reports a successful connect;
                    // otherwise false is returned.
                    if (await ConnectWebSocketAsync(cancellationToken))
                    {
                        success = await LoginAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    // Connection failures mark the state Closed, attach the URL to the exception's
                    // Data and rethrow to the caller.
                    State = Connection.State.Closed;
                    e.Data["Endpoint"] = StreamConfig.Url;
                    logger.Error(e, "WebSocket Connection failed for: " + StreamConfig.Url);
                    throw;
                }
            }

            return success;
        }

        private Task<bool> ConnectWebSocketAsync(CancellationToken cancellationToken)
        {
            // Pending lasts until ProcessLoginResponse or an error or close handler sets Opened or
            // Closed.
            State = Connection.State.Pending;
            return _webSocket.ConnectAsync(cancellationToken);
        }

        private void LoginAsync(Action<bool> loginDelegate)
        {
            // The delegate is invoked once by the first of the login response, socket error,
            // socket close or error-response handlers, then cleared.
            _loginDelegate = loginDelegate;

            logger.Info("Sending login request to " + StreamConfig.Host);
            SendLoginAsync(false);
        }

        private Task<bool> LoginAsync()
        {
            var task = new TaskCompletionSource<bool>();

            // Bridges the delegate to a task; TrySetResult ignores any second result.
            LoginAsync(result => task.TrySetResult(result));

            return task.Task;
        }

        private void ReportCompletionToWaitingStreams(Stream.State state)
        {
            // Reports the given state to every callback of every open node, regardless of which
            // item a caller is waiting on.
            foreach (OMMStreamNode node in _streamCache._openIds.Select(x => x.Value))
            {
                foreach (IOMMStreamCallback cb in node.ClientCb)
                {
                    cb.StreamStateCb(node, state);
                }
            }
        }

        private async Task ReportErrorToStreams(JObject msg)
        {
            foreach (OMMStreamNode streamNode in _streamCache._openIds.Select(x => x.Value))
            {
                foreach (IOMMStreamCallback cb in streamNode.ClientCb)
                {
                    // A callback may supply a sync and an async error handler; both run, the async
                    // one awaited before the next callback.
                    cb.ErrorCb?.Invoke(streamNode.Item, msg, cb.ItemStream);

                    if (cb.ErrorCbAsync != null)
                    {
                        await cb.ErrorCbAsync(streamNode.Item, msg, cb.ItemStream).ConfigureAwait(false);
                    }
                }
            }
        }

        public async Task CloseAsync()
        {
            // Cleared first, so messages arriving during shutdown are routed to _admin and pings
            // stop.
            _loggedIn = false;

            if (_webSocket?.State == RDPWebSocket.State.Open)
            {
                logger.Debug("Closing WebSocket connection");
                State = Connection.State.Closed;

                // The login stream close is sent before the socket is closed; if the socket is not
                // open nothing is sent.
                await SendMessageAsync(new JObject() { ["ID"] = 1, ["Domain"] = "Login", ["Type"] = "Close" }.ToString()).ConfigureAwait(false);
                await _webSocket.CloseAsync().ConfigureAwait(false);
            }
        }

        private Task ProcessJsonMsgAsync(JObject msg)
        {
            // Messages without a Type, or with an unknown one, fall through to the default branch
            // and are only logged.
            switch ((string)msg["Type"])
            {
                case "Refresh":
                {
                    if (logger.IsEnabled(NLog.LogLevel.Trace))
                        logger.Trace($"Refresh response: {msg}");
                    //Resubscribe and recovery notifications
                    if ((string)msg["Domain"] == "Login")
                    {
                        // A Login-domain refresh is the login response; other refreshes carry item
                        // data.
                        ProcessLoginResponse(msg);
                        break;
                    }
                    return ProcessRefreshResponseAsync(msg);
                }
                case "Update":
                {
                    return ProcessUpdateResponseAsync(msg);
                }
                case "Status":
                {
                    if (logger.IsEnabled(NLog.LogLevel.Debug))
                        logger.Debug($"Status response: {msg}");
                    //Resubscribe and recovery notifications
                    if ((string)msg["Domain"] == "Login")
                    {
                        ProcessLoginResponse(msg);
                        break;
                    }
                    // Item status messages reach stream callbacks only after login; before that, a
                    // status message is treated as a login response.
                    if (_loggedIn)
                    {
                        return ProcessStatusResponseAsync(msg);
                    }
                    //Most likely, login status message was sent after an open message.  Process login status.
                    ProcessLoginResponse(msg);
                    break;
                }
                case "Error":
                {
                    return ProcessErrorResponseAsync(msg);
                }
                case "Ping":
                    break; //Server acknowledgement to our Pong method.
                default:
                    logger.Debug($"Unknown response: {msg}");
                    break;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Login success or failure is decided from State.Data, e.g. a response with no State, or
        /// with Data "Ok", logs in; anything else is a failure that closes the socket.
        /// </summary>
        private void ProcessLoginResponse(JObject msg)
        {
            //A missing state is treated as a successful login.
            bool isOkay = msg["State"] == null || (string)msg["State"]?["Data"] == "Ok";

            if (isOkay)
            {
                // A second success is ignored, so it does not restart timers, resend stream
                // requests or change State.
                if (_loggedIn)
                {
                    logger.Warn($"Received a successful login message while already logged in.  Ignoring.\n{msg}");
                    return;
                }

                _loggedIn = true;

                string successMsg = (msg["State"]?["Text"]?.ToString() ?? "Successfully logged into streaming server") + " " + StreamConfig.Host;

                _sessionDelegate?.Invoke(EventCode.StreamAuthenticationSuccess, successMsg);
                logger.Info(successMsg);
                logger.Info($"Session Event: {EventCode.StreamAuthenticationSuccess}");

                // A server-supplied MaxMsgSize replaces the default used for batching closes.
                if (msg["Elements"]?["MaxMsgSize"] is JValue maxMsgToken)
                {
                    _maxMsgSize = maxMsgToken.Value<uint>();
                }


                if (StreamConfig.KeepAlive)
                {
                    if (msg["Elements"]?["PingTimeout"] is JValue pingToken)
                    {
                        // Pings go out at 90% of the server timeout: a PingTimeout of 30 gives
                        // 27000 milliseconds.
                        _pingTimer.Interval = pingToken.Value<int>() * .9 * 1000;
                    }

                    _pingTimer.Start();
                }

                // Re-requests every cached stream, which restores subscriptions after a reconnect.
                RefreshStreams();
            }
            else
            {
                _loggedIn = false;
                string loginFailedMsg = msg["State"]?["Text"]?.ToString() ?? "Login Failed";
                ReportLoginFailed(loginFailedMsg);
            }

            // Completes the LoginAsync task with the login outcome and clears the delegate.
            State = _loggedIn ? Connection.State.Opened : Connection.State.Closed;
            _loginDelegate?.Invoke(_loggedIn);
            _loginDelegate = null;
        }

        private void ReportLoginFailed(string eventMsg)
        {
            _sessionDelegate?.Invoke(EventCode.StreamAuthenticationFailed, eventMsg);
            logger.Warn(eventMsg);
            logger.Warn($"Session Event: {EventCode.StreamAuthenticationFailed}");

            // Closing the socket triggers OnWebSocketClosed; since _loggedIn is false there, no
            // retry is started.
            _webSocket.CloseAsync(); // No reconnection attempts on login failure.
        }

        private Task ProcessRefreshResponseAsync(JObject msg)
        {
            // A missing Complete counts as complete; a missing or non-"open" State.Stream counts
            // as closed, compared case-insensitively.
            bool isComplete = msg["Complete"]?.Value<bool>() ?? true;
            bool isClosed = ((string)msg.SelectToken("State.Stream"))?.ToLower() != "open";
            // The cache gets Closed only for a complete, closed stream, e.g. Complete absent with
            // Stream "Closed"; Stream "Open", or a partial refresh, gives Pending.
            var state = isComplete && isClosed ? OMMStreamCache.State.Closed : OMMStreamCache.State.Pending;

            OMMStreamNode cacheNode = _streamCache.ProcessResponse(msg, state);
            if (cacheNode == null)
            {
                return Task.CompletedTask;
            }

            // A missing Solicited flag counts as solicited, so only the head callback receives it.
            bool isSolicited = msg["Solicited"]?.Value<bool>() ?? true;
            //Make a copy as a recieved closed message can modify the client callback list
            var clientCallbacks = cacheNode.ClientCb.ToList();
            // The finally runs as soon as InvokeRefreshCallbacks returns its task, so opening
            // streams are notified without waiting for async refresh callbacks to finish.
            try
            {
                return InvokeRefreshCallbacks(msg, cacheNode, isSolicited, clientCallbacks);
            }
            catch (Exception e)
            {
                logger.Error(e, "Application Exception in Refresh: " + e.Message);
                return Task.CompletedTask;
            }
            finally
            {
                //Only notify waiting streams when the refresh is complete
                if (isComplete)
                {
                    foreach (IOMMStreamCallback cb in clientCallbacks)
                    {
#pragma warning disable CS0618
                        if (cb.IsOpening)
                        {
                            // Only callbacks still opening are told Opened or Closed, once the
                            // refresh is complete.
                            cb.StreamStateCb(cacheNode, isClosed ? Stream.State.Closed : Stream.State.Opened);
                        }
#pragma warning restore CS0618
                    }
                }
            }
        }

        private Task InvokeRefreshCallbacks(JObject msg, OMMStreamNode cacheNode, bool isSolicited, List<IOMMStreamCallback> clients)
        {
            _tasks.Clear();

            if (isSolicited)
            {
                //Only client callback for solicited responses is the one at the head of the list
                if (clients.Count > 0)
                {
                    // The head callback is the one whose request produced this solicited response;
                    // its async handler's task is returned directly.
                    IOMMStreamCallback cb = clients[0];
                    cb.RefreshCb?.Invoke(cacheNode.Item, msg, cb.ItemStream);
                    if (cb.RefreshCbAsync != null)
                    {
                        return cb.RefreshCbAsync(cacheNode.Item, msg, cb.ItemStream);
                    }
                }
            }
            else
            {
                //All clients can recieve unsolicited msgs
                foreach (IOMMStreamCallback cb in clients)
                {
                    cb.RefreshCb?.Invoke(cacheNode.Item, msg, cb.ItemStream);
                    if (cb.RefreshCbAsync != null)
                    {
                        _tasks.Add(cb.RefreshCbAsync(cacheNode.Item, msg, cb.ItemStream));
                    }
                }
            }

            // Task.WhenAll over the shared list lets all async callbacks run concurrently while
            // the caller waits for them together.
            return _tasks.Count == 0
                ? Task.CompletedTask
                : Task.WhenAll(_tasks);
        }

        private Task ProcessUpdateResponseAsync(JObject msg)
        {
            if (logger.IsEnabled(NLog.LogLevel.Trace))
                logger.Trace($"Update response: {msg}");

            // Update messages mark the node Opened; ids the cache does not resolve return null and
            // the message is dropped.
            OMMStreamNode cacheNode = _streamCache.ProcessResponse(msg, OMMStreamCache.State.Opened);
            _tasks.Clear();
            if (cacheNode != null)
            {
                try
                {
                    // Iterates a copy, since a callback can close a stream and change ClientCb.
                    foreach (IOMMStreamCallback cb in cacheNode.ClientCb.ToList())
                    {
                        cb.UpdateCb?.Invoke(cacheNode.Item, msg, cb.ItemStream);
                        if (cb.UpdateCbAsync != null)
                        {
                            _tasks.Add(cb.UpdateCbAsync(cacheNode.Item, msg, cb.ItemStream));
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "Application Exception in Process Update: " + e.Message);
                }
            }

            return _tasks.Count == 0
                ? Task.CompletedTask
                : Task.WhenAll(_tasks);
        }

        private Task ProcessStatusResponseAsync(JObject msg)
        {
            // The cache state comes from the status code and stream state; see
            // UpdateStreamCacheNode.
            OMMStreamNode cacheNode = UpdateStreamCacheNode(msg);
            _tasks.Clear();
            if (cacheNode != null)
            {
                List<IOMMStreamCallback> clientCallbacks = cacheNode.ClientCb.ToList();
                try
                {
                    foreach (IOMMStreamCallback cb in clientCallbacks)
                    {
                        cb.StatusCb?.Invoke(cacheNode.Item, msg, cb.ItemStream);
                        if (cb.StatusCbAsync != null)
                        {
                            _tasks.Add(cb.StatusCbAsync(cacheNode.Item, msg, cb.ItemStream));
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "Application Exception in Status Update: " + e.Message);
                }
                finally
                {
                    //Ensure all waiting streams are notified.
#pragma warning disable CS0618
                    foreach (IOMMStreamCallback cb in clientCallbacks)
                    {
                        // Any callback still opening is told Closed after a status message, even
                        // when the callback threw.
                        if (cb.IsOpening)
                        {
                            cb.StreamStateCb(cacheNode, Stream.State.Closed);
                        }
                    }
#pragma warning restore CS0618
                }
            }

            return _tasks.Count == 0
                ? Task.CompletedTask
                : Task.WhenAll(_tasks);
        }

        /// <summary>
        /// Return the associated cacheNode for the msg.  Also, closes stream if last pending response was received.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private OMMStreamNode UpdateStreamCacheNode(JObject msg)
        {
            string code = ((string)msg.SelectToken("State.Code"));
            // Code "AlreadyOpen" keeps the node Opened; otherwise State.Stream "Closed" gives
            // Closed and any other value, or none, gives Pending.
            var state = code == "AlreadyOpen" ? OMMStreamCache.State.Opened : OMMStreamCache.State.Closed;

            if (state == OMMStreamCache.State.Closed)
                state = ((string)msg.SelectToken("State.Stream")) == "Closed" ? OMMStreamCache.State.Closed : OMMStreamCache.State.Pending;

            return _streamCache.ProcessResponse(msg, state, code);
        }

        private async Task ProcessErrorResponseAsync(JObject msg)
        {
            logger.Error($"Error response: {msg}");
            // Error messages go through refresh handling, so the matching node's callbacks receive
            // the error message as a refresh.
            await ProcessRefreshResponseAsync(msg).ConfigureAwait(false);

            //Hack! just being safe as this method ensures we always call callback
            ReportCompletionToWaitingStreams(Stream.State.Closed);

            // An error before login is treated as a failed login: the failure is reported, the
            // socket closed and the login wait resolved with false.
            if (!_loggedIn)
            {
                ReportLoginFailed("Login failed.  Refer to logs for more details.");
                State = Connection.State.Closed;
                _loginDelegate?.Invoke(_loggedIn);
                _loginDelegate = null;
            }
        }
    }
}
