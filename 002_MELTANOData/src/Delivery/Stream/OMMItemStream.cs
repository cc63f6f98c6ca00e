/*
 * Opens and closes a set of market-data items on an OMM streaming connection obtained from the
 * session. OMMStream.Definition wraps item names into a definition. OMMItemStream.OpenAsync
 * resolves the connection for the configured API and service and turns the definition into a
 * deduplicated Params. It splits the items into batches sized from the connection's maximum
 * message size and records a CompletionNode per batch, keyed by that batch's completion source.
 * Each batch is sent with connection.RequestAsync, passing this stream as the IOMMStreamCallback,
 * and StreamStateCb tallies each item's reported state. _completionTasks (guarded by _lockObj),
 * _openCnt, WatchList and OpenState are shared between the open, callback and close paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Delivery.Stream
{
    public static class OMMStream
    {
        /// <summary>
        /// The OMM API to use.  Indicating the type and style of the data to be returned.
        /// </summary>
        public enum Api
        {
            Pricing,
            CustomInstruments
        }

        /// <summary>
        /// No args for the empty constructor.
        /// </summary>
        public static IOMMStreamDefinition Definition()
        {
            // Passes null rather than an empty array as the item list.
            return new OMMStreamDefinition(null);
        }

        public static IOMMStreamDefinition Definition(params string[] items)
        {
            return new OMMStreamDefinition(items);
        }

        /// <summary>
        /// Accepts items for opening the MarketData stream
        /// </summary>
        /// <param name="items">Items to request. Single item or IEnumerable&lt;string&gt;</param>
        public static IOMMStreamDefinition Definition(IEnumerable<string> items)
        {
            // ToArray throws ArgumentNullException when items is null.
            return new OMMStreamDefinition(items.ToArray());
        }
    }

    internal class OMMItemStream : IOMMItemStream, IStream, IDisposable, IOMMStreamCallback
    {
        /// <summary>
        /// An immutable snapshot of one request: item names, plus the fields, service, domain,
        /// streaming flag and extra JSON copied from a definition or from another Params.
        /// </summary>
        internal class Params : IOMMStreamParams
        {
            public Params(IOMMItemStream stream, IOMMStreamDefinitionParams definition, IEnumerable<string> items, bool streaming)
            {
                Stream = stream;
                // Null or empty input becomes a single empty name, and BuildRequestMsg then omits
                // Key.Name. Any other input is deduplicated and returned sorted. This constructor
                // leaves CompletionTask null.
                Items = items != null && items.Count() > 0 ? FilterDuplicates(items) : new[] { "" };
                Fields = definition.Fields;
                Service = definition.Service;
                Domain = definition.Domain;
                Streaming = streaming;
                ExtendedParams = definition.ExtendedParams;
            }

            public Params(IOMMItemStream stream, IOMMStreamParams properties, IEnumerable<string> items)
            {
                Stream = stream;
                // Only this constructor, used for each batch, creates a completion source, which
                // the stream uses as the key of that batch's CompletionNode.
                CompletionTask = new TaskCompletionSource<Stream.State>();
                Items = FilterDuplicates(items);
                Fields = properties.Fields;
                Service = properties.Service;
                Domain = properties.Domain;
                Streaming = properties.Streaming;
                ExtendedParams = properties.ExtendedParams;
            }

            public IOMMItemStream Stream
            {
                get;
            }

            public string[] Items
            {
                get;
            }

            public string[] Fields
            {
                get;
            }

            public string Service
            {
                get;
            }

            public string Domain
            {
                get;
            }

            public JObject ExtendedParams
            {
                get;
            }

            public TaskCompletionSource<Stream.State> CompletionTask
            {
                get;
            }

            public bool Streaming
            {
                get;
            }

            /// <summary>
            /// This will build request message suitable for the OMM streaming API.  Item can be null, in which case we will use the Items for Name.
            /// </summary>
            public string BuildRequestMsg(int Id, string item = null)
            {
                var obj = new JObject { ["ID"] = Id, ["Streaming"] = Streaming };

                var key = new JObject();
                // Without an explicit item, one stored name is sent as a string and several as an
                // array. A lone empty name, or a null Items, leaves Key without Name.
                if (item == null)
                {
                    if (Items?.Length == 1)
                    {
                        if (Items[0].Length > 0)
                        {
                            key["Name"] = Items[0];
                        }
                    }
                    else
                    {
                        if (Items?.Length > 1)
                        {
                            key["Name"] = new JArray(Items);
                        }
                    }
                }
                else
                {
                    key["Name"] = item;
                }
                // key has no parent when attached, so Json.NET stores that same instance; the
                // Service added below still appears in the output.
                obj["Key"] = key;

                if (Service != null)
                {
                    key["Service"] = Service;
                }

                if (Fields?.Length > 0)
                {
                    // Example: Id 5, Items ["A","B"], Service "S" and Fields ["BID"] give
                    // {"ID":5,"Streaming":true,"Key":{"Name":["A","B"],"Service":"S"},"View":["BID"]}.
                    obj["View"] = new JArray(Fields);
                }

                if (Domain != null)
                {
                    obj["Domain"] = Domain;
                }

                if (ExtendedParams != null)
                {
                    // The deep clone leaves the definition's ExtendedParams untouched across
                    // repeated builds. Merging obj into the clone lets the built values replace
                    // same-named scalars and merge nested objects such as Key. Under Json.NET's
                    // default merge settings, arrays such as View are concatenated.
                    var temp = (JObject)ExtendedParams.DeepClone();
                    temp.Merge(obj);
                    obj = temp;
                }

                return obj.ToString();
            }

            private static string[] FilterDuplicates(IEnumerable<string> items)
            {
                // The SortedSet both removes repeats and sorts the result. The dictionary only
                // counts extra occurrences so that each repeated name is logged once.
                var nameSet = new SortedSet<string>();
                var dupInstruments = new Dictionary<string, int>();
                foreach (var item in items)
                {
                    if (nameSet.Contains(item))
                    {
                        if (dupInstruments.ContainsKey(item))
                        {
                            dupInstruments[item] += 1;
                        }
                        else
                        {
                            dupInstruments.Add(item, 1);
                        }
                    }
                    else
                    {
                        nameSet.Add(item);
                    }
                }

                foreach (var kvp in dupInstruments)
                {
                    // Example: ["B","A","B","B"] returns ["A","B"] and logs one warning that B had
                    // 2 duplicates.
                    logger.Warn($"Encountered {kvp.Value} duplicate item: {kvp.Key} in stream request.  Ignoring.");
                }

                return nameSet.ToArray();
            }
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly object _lockObj = new object();

        /// <summary>
        /// Holds one entry per batch whose items have not all reported yet, keyed by the batch's
        /// completion source. IsOpening is true while it holds any entry. Access to the dictionary
        /// itself goes through _lockObj.
        /// </summary>
        private readonly IDictionary<TaskCompletionSource<Stream.State>, CompletionNode> _completionTasks =
            new Dictionary<TaskCompletionSource<Stream.State>, CompletionNode>();

        /// <summary>
        /// The constructor overwrites this default with the definition's Streaming flag.
        /// Streaming(bool) can change it again before OpenAsync builds the request.
        /// </summary>
        public bool StreamingUpdates { get; set; } = true;

        /// <param name="session">The session to go along with this stream.</param>
        /// <param name="request">An OMMStreamDefinition request.  Cannot be null.</param>
        public OMMItemStream(ISession session, IOMMStreamDefinitionParams request)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session), $"{nameof(OMMItemStream)} missing required parameter.");
            }
            // The ISessionStream cast is what provides GetStreamConnectionAsync for both the open
            // and close paths.
            if (!(session is ISessionStream))
            {
                throw new ArgumentException($"{nameof(OMMItemStream)} requires an OMM streaming {nameof(Session)} to be defined.");
            }

            // Copy definition info from OMMStreamDefinition
            RequestParams = request.Clone() as IOMMStreamDefinitionParams;
            // RequestParams is a clone of the request, so later edits to the caller's definition
            // do not reach this stream.
            StreamingUpdates = RequestParams.Streaming;

            Session = session;
            StreamSession = session as ISessionStream;
        }

        private ISessionStream StreamSession { get; }

        internal IOMMStreamDefinitionParams RequestParams { get; }

        private string _api;
        /// <summary>
        /// Resolved lazily: the definition's Api, otherwise the session's "streaming.omm.default"
        /// delivery parameter. A non-null result is cached. If both are null, the lookup repeats on
        /// every read.
        /// </summary>
        private string Api
        {
            get
            {
                if (_api == null)
                {
                    _api = RequestParams.Api;
                    if (_api == null)
                    {
                        var apiValue = Session.ConfigDb.DeliveryParam("streaming.omm.default");
                        if (apiValue != null)
                        {
                            _api = apiValue.ToString();
                        }
                    }
                }

                return _api;
            }
        }

        /// <summary>
        /// Counts deduplicated items sent in open requests, minus each Closed state reported
        /// through StreamStateCb. Outside an open operation, reaching zero or below marks the
        /// stream Closed.
        /// </summary>
        private int _openCnt;
        /// <summary>
        /// The item names of the most recent open. UnRegisterItem removes names from it, and
        /// CloseStreamAsync uses its emptiness to pick the state after closing.
        /// </summary>
        private HashSet<string> WatchList;
        private bool disposed;

        protected virtual void Dispose(bool disposing)
        {
            if (disposed == false)
            {
                // Close is called only on explicit Dispose. The finalizer passes false, so it
                // never sends close requests.
                if (disposing)
                {
                    Close();
                }
                disposed = true;
            }
        }

        ~OMMItemStream()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region stream callbacks

        /// <summary>
        /// Callback invoked to facilitate openAsync requiring multiple requests to be dispatched.
        /// </summary>
        public void StreamStateCb(OMMStreamNode streamNode, Stream.State state)
        {
            // A Closed report is counted whether or not an open is in progress.
            if (state == Stream.State.Closed)
            {
                _openCnt--;
            }

            if (IsOpening)
            {
                var taskCompletionSource = streamNode.RequestParams.CompletionTask;
                CompletionNode node;
                bool found;
                lock (_lockObj)
                {
                    found = _completionTasks.TryGetValue(taskCompletionSource, out node);
                }
                if (found)
                {
                    // Once any item in a batch reports Opened, later states cannot overwrite it.
                    // Example with three items: Closed, Opened, Closed leave the node Opened, and
                    // that becomes the batch result.
                    if (node.state != Stream.State.Opened)
                    {
                        node.state = state;
                    }

                    LogNodeStateInformation(streamNode, state);

                    // The batch finishes when its count reaches zero or below. A fallback node
                    // starts at 0, so its first report finishes it.
                    if (--node.outstandingItems <= 0)
                    {
                        bool allDone;
                        lock (_lockObj)
                        {
                            _completionTasks.Remove(taskCompletionSource);
                            // Removal and the emptiness check happen under one lock, so exactly
                            // one finishing batch sees the set become empty.
                            allDone = _completionTasks.Count == 0;
                        }

                        if (allDone)
                        {
                            // CompleteCb fires only when the last batch finishes, and before that
                            // batch's completion source is set.
                            CompleteCb?.Invoke(this);
                        }

                        taskCompletionSource.TrySetResult(node.state);
                    }
                }
            }
            else if (_openCnt <= 0)
            {
                // Outside an open operation, item closures that bring the open count to zero or
                // below switch the whole stream to Closed.
                OpenState = Stream.State.Closed;
            }
        }

        private static void LogNodeStateInformation(OMMStreamNode streamNode, Stream.State state)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.Debug($"Request to Open item: {streamNode.Item}, ID: {streamNode.Id} Completed.  Current state: {state}.");
            }
        }
        #endregion

        /// <summary>
        /// Returns true if open state is pending or if any pending tasks are still waiting to complete.
        /// </summary>
        public bool IsOpening => _completionTasks.Count > 0;

        public IOMMStreamDefinitionParams Definition => RequestParams;

        public Stream.State OpenState { get; set; }

        /// <summary>
        /// Closes the OMMStream and revokes the status.state and update subscriptions.
        /// </summary>
        public void Close()
        {
            // Blocks the caller until the asynchronous close finishes. Passing null leaves the
            // item choice to connection.CloseStreamAsync.
            CloseStreamAsync(null).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Closes the OMMStream and revokes all instruments associated with this stream in the
        /// status.state and update subscriptions.  Returns a Task.
        /// </summary>
        public Task CloseAsync()
        {
            return CloseStreamAsync(null);
        }

        /// <summary>
        /// Unsubscribes an array of items from this stream and sends a CLOSE request for them.
        /// </summary>
        /// <param name="items">the items to unsubscribe from the stream.  Cannot be null</param>
        public void Close(string[] items)
        {
            CloseStreamAsync(items).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Unsubscribes an array of items from this stream and sends a CLOSE request
        /// for them.  Returns a Task.
        /// </summary>
        /// <param name="items">the items to unsubscribe from the stream.  Cannot be null</param>
        public Task CloseAsync(string[] items)
        {
            return CloseStreamAsync(items);
        }

        /// <summary>
        /// Unsubscribes an array of items from this stream and sends a CLOSE request for them.
        /// </summary>
        /// <param name="items">the items to unsubscribe from the stream.  Cannot be null</param>
        public void Close(IEnumerable<string> items)
        {
            // ToArray throws ArgumentNullException when items is null, before any close is
            // attempted.
            Close(items.ToArray());
        }
        /// <summary>
        /// Unsubscribes an IEnumerable&lt;string&gt; of items from this stream and sends a CLOSE request
        /// for them.  Returns a Task.
        /// </summary>
        /// <param name="items">the items to unsubscribe from the stream.  Cannot be null</param>
        public Task CloseAsync(IEnumerable<string> items)
        {
            return CloseAsync(items.ToArray());
        }

        /// <summary>
        /// Add a completeCb call back.
        /// </summary>
        public IOMMItemStream OnComplete(Action<IOMMItemStream> cb)
        {
            // Each registration replaces the previous callback of the same kind, so only one
            // handler per kind is kept.
            CompleteCb = cb;
            return this;
        }

        /// <summary>
        /// Add a onError call back.
        /// </summary>
        public IOMMItemStream OnError(Action<string, JObject, IOMMItemStream> errorCb)
        {
            ErrorCb = errorCb;
            return this;
        }

        /// <summary>
        /// Add a refreshCb call back.
        /// </summary>
        public IOMMItemStream OnRefresh(Action<string, JObject, IOMMItemStream> cb)
        {
            RefreshCb = cb;
            return this;
        }

        /// <summary>
        /// Add a statusCb call back.
        /// </summary>
        public IOMMItemStream OnStatus(Action<string, JObject, IOMMItemStream> statusCb)
        {
            StatusCb = statusCb;
            return this;
        }

        /// <summary>
        /// Add a updateCb call back.
        /// </summary>
        public IOMMItemStream OnUpdate(Action<string, JObject, IOMMItemStream> cb)
        {
            UpdateCb = cb;
            return this;
        }

        #region Async Methods and Callbacks

        /// <summary>
        /// Add a async refreshCb call back.
        /// </summary>
        IOMMItemStream IOMMItemStream.OnRefreshAsync(Func<string, JObject, IOMMItemStream, System.Threading.Tasks.Task> refreshCb)
        {
            // The asynchronous registrations are explicit interface implementations, reachable
            // only through an IOMMItemStream reference.
            RefreshCbAsync = refreshCb;
            return this;
        }

        /// <summary>
        /// Add a async updateCb call back.
        /// </summary>
        IOMMItemStream IOMMItemStream.OnUpdateAsync(Func<string, JObject, IOMMItemStream, System.Threading.Tasks.Task> updateCb)
        {
            UpdateCbAsync = updateCb;
            return this;
        }

        /// <summary>
        /// Add a async statusCb asynchronous call back.
        /// </summary>
        IOMMItemStream IOMMItemStream.OnStatusAsync(Func<string, JObject, IOMMItemStream, System.Threading.Tasks.Task> statusCb)
        {
            StatusCbAsync = statusCb;
            return this;
        }

        /// <summary>
        /// Add a async errorCb asynchronous call back.
        /// </summary>
        IOMMItemStream IOMMItemStream.OnErrorAsync(Func<string, JObject, IOMMItemStream, System.Threading.Tasks.Task> errorCb)
        {
            ErrorCbAsync = errorCb;
            return this;
        }
        #endregion

        #region IProduce properties

        public Action<string, JObject, IOMMItemStream> ErrorCb { get; set; }
        public Action<string, JObject, IOMMItemStream> RefreshCb { get; set; }
        public Action<string, JObject, IOMMItemStream> StatusCb { get; set; }
        public Action<string, JObject, IOMMItemStream> UpdateCb { get; set; }
        public Action<IOMMItemStream> CompleteCb { get; set; }
        public IOMMItemStream ItemStream => this;
        public IOMMItemStream DuplicateStream { get; set; }
        public Func<string, JObject, IOMMItemStream, Task> ErrorCbAsync { get; set; }
        public Func<string, JObject, IOMMItemStream, Task> RefreshCbAsync { get; set; }
        public Func<string, JObject, IOMMItemStream, Task> StatusCbAsync { get; set; }
        public Func<string, JObject, IOMMItemStream, Task> UpdateCbAsync { get; set; }

        public ISession Session { get; set; }
        #endregion
        #region IStreamOptions

        public IOMMItemStream Streaming(bool streaming)
        {
            StreamingUpdates = streaming;
            return this;
        }

        /// <summary>
        /// Requests the current state of the stream.  Can be closed, blocking or nonblocking.
        /// </summary>
        public Stream.State Open(CancellationToken cancellationToken = default)
        {
            return OpenAsync(cancellationToken).GetAwaiter().GetResult();
        }

        /// <summary>
        /// This Task requests the current state of the stream.  Can be closed, blocking or nonblocking.
        /// </summary>
        public async Task<Stream.State> OpenAsync(CancellationToken cancellationToken = default)
        {
            // The cast yields null if the session returns a connection that is not IOMMConnection,
            // and the default case below then treats it as unavailable.
            var connection = await StreamSession.GetStreamConnectionAsync(Api, Core.Session.StreamingProtocol.OMM, RequestParams.Service, cancellationToken).ConfigureAwait(false) as IOMMConnection;
            switch (connection?.State)
            {
                case Connection.State.Closed:
                // A Closed connection proceeds, but the internal OpenAsync sends nothing and just
                // returns the current OpenState.
                case Connection.State.Opened:
                    break;
                case Connection.State.Pending:
                    // While the connection is still pending, no request is sent and OpenState is
                    // left as is.
                    return Stream.State.Pending;
                default:
                    OpenState = Stream.State.Closed;
                    // OpenState is set to Closed first, so ReportError also fires CompleteCb.
                    ReportError("Failed to open OMM stream - streaming services are unavailable.", " Verify log details and ensure you have permissions.");
                    return OpenState;
            }

            // The items come from the definition's Name, filtered through the first Params
            // constructor.
            return await OpenAsync(connection, new Params(this, RequestParams, RequestParams.Name, StreamingUpdates), cancellationToken)
                .ConfigureAwait(false);
        }

        #endregion

        void IOMMItemStream.UnRegisterItem(string item)
        {
            WatchList?.Remove(item);
        }

        internal Task<Stream.State> OpenAsync(IOMMConnection connection, IOMMStreamParams properties, CancellationToken cancellationToken)
        {
            // No request is sent without an opened connection; the caller gets the current
            // OpenState.
            if (connection == null || connection.State != Connection.State.Opened)
            {
                return Task.FromResult(OpenState);
            }

            if (properties.Items.Length == 0)
            {
                return Task.FromResult(OpenState);
            }

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.Debug($"Request to Open {properties.Items.Length} item(s).  Current state: {OpenState}.  Stream HashCode: {GetHashCode()}");
            }

            // The watch list is replaced before the state check, so a repeated open on a stream
            // that is not Closed still resets it.
            WatchList = new HashSet<string>(properties.Items);
            // Only a Closed stream sends requests. A Pending or Opened stream returns its current
            // state.
            if (OpenState != Stream.State.Closed)
            {
                return Task.FromResult(OpenState);
            }

            OpenState = Stream.State.Pending;
            var tasks = new List<Task<Stream.State>>();
            PrepareCompletionTaskList(connection, properties, tasks);

            // The continuation runs once every batch task has finished, whatever their outcome.
            // Cancelling the token cancels the returned continuation, not requests already sent.
            return Task.Factory.ContinueWhenAll(tasks.ToArray(), _ =>
            {
                DetermineOpenStateFrom(tasks);
                LogOpenStateInformation(properties);
                return OpenState;
            }, cancellationToken);
        }

        private void LogOpenStateInformation(IOMMStreamParams properties)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.Debug($"Request to Open {properties.Items.Length} item(s) Completed.  Current state: {OpenState}.  Stream HashCode: {GetHashCode()}");
            }
        }

        private void DetermineOpenStateFrom(List<Task<Stream.State>> tasks)
        {
            // The last completed result wins unless an Opened result appears, which stops the
            // scan. Example: [Closed, Opened, Closed] gives Opened; [Pending, Closed] gives
            // Closed.
            foreach (var task in tasks)
            {
                if (task.IsCompleted)
                {
                    OpenState = task.Result;
                    if (OpenState == Stream.State.Opened)
                        break;
                }
            }
        }

        private void PrepareCompletionTaskList(IOMMConnection connection, IOMMStreamParams properties, List<Task<Stream.State>> tasks)
        {
            // The batch size is the number of roughly 30-character names that fit in 80% of the
            // maximum message size. Example: MaxMsgSize 61440 gives 61440 * 0.8 / 30 = 1638.4,
            // truncated to 1638. Without batch support, each item gets its own request.
            int maxItems = connection.SupportsBatchRequests ? (int)(connection.MaxMsgSize * .8 / 30) : 1;  // magic 30 for approximate item length
            for (int c = 0; c < properties.Items.Length; c += maxItems)
            {
                // Example: 4000 items with 1638 per batch produce batches starting at 0, 1638 and
                // 3276, of sizes 1638, 1638 and 724.
                var items = properties.Items.Skip(c).Take(maxItems);
                var itemParams = new Params(this, properties, items);
                _openCnt += itemParams.Items.Length;
                lock (_lockObj)
                {
                    // The node must be registered before RequestAsync so that StreamStateCb can
                    // find it when an item reports.
                    _completionTasks.Add(itemParams.CompletionTask, new CompletionNode
                    {
                        outstandingItems = items.Count(),
                    });
                }

                tasks.Add(connection.RequestAsync(itemParams, this));
            }

            if (tasks.Count == 0)
            {
                var itemParams = new Params(this, properties, properties.Items);
                _openCnt += itemParams.Items.Length;
                lock (_lockObj)
                {
                    // A node built with the parameterless constructor starts at zero outstanding
                    // items and state Pending.
                    _completionTasks.Add(itemParams.CompletionTask, new CompletionNode());
                }

                tasks.Add(connection.RequestAsync(itemParams, this));
            }
        }

        private async Task CloseStreamAsync(string[] items)
        {
            // Only an Opened or Pending stream contacts the connection; a Closed stream returns
            // without doing anything.
            switch (OpenState)
            {
                case Stream.State.Opened:
                case Stream.State.Pending:
                    // Unlike open, the connection is looked up with a null service.
                    var connection = await StreamSession.GetStreamConnectionAsync(Api, Core.Session.StreamingProtocol.OMM, null, default(CancellationToken)).ConfigureAwait(false) as IOMMConnection;
                    if (connection == null || (connection.State == Connection.State.Closed))
                    {
                        // OpenState is left unchanged here. ReportError fires CompleteCb only if
                        // the stream is already Closed.
                        ReportError("Cannot close OMM stream.  Streaming service is unavailable.", null);
                    }
                    else
                    {
                        await connection.CloseStreamAsync(this, items)
                            .ConfigureAwait(false);
                        // The stream becomes Closed only when WatchList exists and is empty. A
                        // null WatchList makes the comparison false and leaves the stream Opened.
                        OpenState = WatchList?.Count == 0 ? Stream.State.Closed : Stream.State.Opened;
                    }
                    break;
            }
        }

        private void ReportError(string logErr, string eventErr)
        {
            logger.Warn("OMMItemStream: " + logErr);
            // The error goes to ErrorCb with an empty item name, wrapped in the session's standard
            // error JSON built from both messages.
            this.ErrorCb?.Invoke("", Core.Session.PrepareStdError(logErr + eventErr, null), this);

            // Invoke complete callback if we can never successfully complete the open operation.
            if (OpenState == Stream.State.Closed)
            {
                CompleteCb?.Invoke(this);
            }
        }
    }

    /// <summary>
    /// Per-batch bookkeeping: the number of items still to report and the aggregated state, which
    /// starts as Pending.
    /// </summary>
    internal class CompletionNode
    {
        public int outstandingItems;
        public Stream.State state = Stream.State.Pending;
    }
}
