/*
 * Builds and runs one subscribe request over an RDP streaming connection. RDPStream.Definition
 * starts the fluent definition, and an RDPItemStream is built from that definition's values and a
 * session that must also be an ISessionStream. OpenAsync gets an RDP connection for the configured
 * API and makes a fresh Params per open, each with its own completion task, then hands the request
 * and itself to the connection. The connection reports states back through StreamStateCb, which
 * updates OpenState and completes that task. CloseAsync asks the connection to close the stream
 * and keeps the state it returns. Open and Close block on the async versions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Delivery.Stream
{
    /// <summary>
    /// Entry point for building RDP stream definitions.
    /// </summary>
    public static class RDPStream
    {
        public static IRDPStreamDefinition Definition()
        {
            return new RDPStreamDefinition();
        }
    }

    /// <summary>
    /// One request over an RDP streaming connection. The stream is opened on the API named by the
    /// configuration "delivery.streaming.rdp.default".
    /// </summary>
    internal class RDPItemStream : IRDPItemStream, IRDPStreamCallback
    {
        /// <summary>
        /// Snapshot of the definition's values for a single open, so a later reopen gets a new,
        /// uncompleted completion task.
        /// </summary>
        internal class Params : IRDPStreamParams
        {
            public Params(RDPStreamDefinition.Params definition)
            {
                Universe = definition.Universe;
                Fields = definition.Fields;
                ExtendedParams = definition.ExtendedParams;
            }

            public JArray Universe { get; }

            public JArray Fields { get; }

            public JObject ExtendedParams { get; }

            /// <summary>
            /// Completed by StreamStateCb or CloseAsync, or canceled through the token passed to
            /// OpenAsync.
            /// </summary>
            public TaskCompletionSource<Stream.State> CompletionTask { get; } = new TaskCompletionSource<Stream.State>();

            /// <summary>
            /// Example: {"streamID":"3","method":"Subscribe","universe":[...],"fields":[...]}. Values
            /// built here replace same-named ExtendedParams values, as for OMM requests.
            /// </summary>
            public string BuildRequestMsg(string id)
            {
                // Universe and fields are left out when null.
                var obj = new JObject { ["streamID"] = id, ["method"] = "Subscribe" };

                if (Universe != null)
                {
                    obj["universe"] = Universe;
                }

                if (Fields != null)
                {
                    obj["fields"] = Fields;
                }

                if (ExtendedParams != null)
                {
                    // The clone keeps the definition's ExtendedParams unchanged. Merging obj into
                    // the clone makes the built values win: with ExtendedParams
                    // {"method":"X","view":"A"}, the message ends up with "method":"Subscribe" and
                    // keeps "view":"A". Under Merge's default settings, arrays present in both
                    // objects are concatenated.
                    var temp = (JObject)ExtendedParams.DeepClone();
                    temp.Merge(obj);
                    obj = temp;
                }

                return obj.ToString();
            }
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private Params _request;
        private bool disposed;

        public RDPItemStream(ISession session, RDPStreamDefinition.Params request)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session), $"{nameof(RDPItemStream)} missing required parameter.");
            }
            // Only a streaming-capable session can hand out the connection that OpenAsync and
            // CloseAsync need.
            if (!(session is ISessionStream))
            {
                throw new ArgumentException($"{nameof(RDPItemStream)} requires an RDP streaming {nameof(Session)} to be defined.");
            }

            RequestParams = request;
            Session = session;
            StreamSession = session as ISessionStream;
        }

        private ISessionStream StreamSession { get; }

        internal RDPStreamDefinition.Params RequestParams { get; }

        /// <summary>
        /// Read from configuration on each use; it is null when the setting is absent.
        /// </summary>
        private string Api => Session.ConfigDb.DeliveryParam("streaming.rdp.default")?.ToString();

        public ISession Session { get; }

        public Stream.State OpenState { get; private set; }

        public Action<JObject, IRDPItemStream> ResponseCb { get; private set; }
        public Action<JObject, IRDPItemStream> UpdateCb { get; private set; }
        public Action<JObject, IRDPItemStream> AlarmCb { get; private set; }
        public IRDPItemStream ItemStream => this;

        public IRDPItemStream OnResponse(Action<JObject, IRDPItemStream> cb)
        {
            ResponseCb = cb;
            return this;
        }

        public IRDPItemStream OnUpdate(Action<JObject, IRDPItemStream> cb)
        {
            UpdateCb = cb;
            return this;
        }

        public IRDPItemStream OnAlarm(Action<JObject, IRDPItemStream> cb)
        {
            AlarmCb = cb;
            return this;
        }

        /// <summary>
        /// A Response opens the stream, an Alarm or a lost connection closes it, and a connection
        /// waiting to reconnect leaves it Pending until the request is answered again.
        /// </summary>
        public void StreamStateCb(RDPStreamNode streamNode, Stream.State state)
        {
            OpenState = state;
            // TrySetResult is used because the task may already be completed or canceled when
            // later states arrive, and a second completion must not throw.
            streamNode.RequestParams.CompletionTask.TrySetResult(state);
        }

        public Stream.State Open(CancellationToken cancellationToken = default)
        {
            return OpenAsync(cancellationToken).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Sends the request only from Closed; otherwise returns the current state. The task ends
        /// once the server answers (or the connection is lost), with the state then reached.
        /// </summary>
        public async Task<Stream.State> OpenAsync(CancellationToken cancellationToken = default)
        {
            // A stream that is Opened or Pending is not requested again.
            if (OpenState != Stream.State.Closed)
            {
                return OpenState;
            }

            var connection = await StreamSession.GetStreamConnectionAsync(Api, Core.Session.StreamingProtocol.RDP, null, cancellationToken).ConfigureAwait(false) as IRDPConnection;
            // A missing connection, or one that is not logged in, leaves the stream Closed and
            // sends nothing.
            if (connection?.State != Connection.State.Opened)
            {
                logger.Warn("RDPItemStream: Failed to open RDP stream - streaming services are unavailable.  Verify log details and ensure you have permissions.");
                return OpenState;
            }

            // Set before sending, so another OpenAsync made while waiting returns Pending instead
            // of sending a second request.
            OpenState = Stream.State.Pending;
            _request = new Params(RequestParams);
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.Debug($"Request to Open RDP stream: {RequestParams}");
            }

            // Cancelling the token cancels this open's completion task. The registration is
            // removed once the request call returns.
            using (cancellationToken.Register(() => _request.CompletionTask.TrySetCanceled()))
            {
                await connection.RequestAsync(_request, this).ConfigureAwait(false);
            }
            // At this point this is the state that StreamStateCb stored.
            return OpenState;
        }

        public void Close()
        {
            CloseAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Only an Opened or Pending stream sends a close.
        /// </summary>
        public async Task CloseAsync()
        {
            switch (OpenState)
            {
                case Stream.State.Opened:
                case Stream.State.Pending:
                    // Uses no cancellation token, so a close cannot be cancelled.
                    var connection = await StreamSession.GetStreamConnectionAsync(Api, Core.Session.StreamingProtocol.RDP, null, default(CancellationToken)).ConfigureAwait(false) as IRDPConnection;
                    if (connection == null)
                    {
                        logger.Warn("RDPItemStream: Cannot close RDP stream.  Streaming service is unavailable.");
                        break;
                    }
                    OpenState = await connection.CloseStreamAsync(this).ConfigureAwait(false);
                    // If an open is still waiting, its task is completed with the closing state.
                    _request?.CompletionTask.TrySetResult(OpenState);
                    break;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Close runs only on an explicit Dispose. The finalizer path skips it, since Close
                // blocks on an async connection call.
                if (disposing)
                {
                    Close();
                }
                disposed = true;
            }
        }

        ~RDPItemStream()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
