/*
 * Streams time-series summaries for a single instrument. The constructor validates the universe,
 * resolves the service name and builds a history processor and a container whose callback relay
 * carries events to user delegates. OpenAsync initialises the processor, defines the summarizer on
 * the container and opens an item stream. It then waits for the first solicited refresh to extract
 * history and complete the open task. Later refresh and update messages go to the summarizer,
 * while status and error messages go to the registered callbacks. A session reconnect resets the
 * processor, and disposal cancels the shared token before releasing the processor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Stream;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Content.HistoricalPricing.TSI;
using static MELTANO.Data.Content.HistoricalPricing.TSI.Rules;
using static MELTANO.Data.Content.HistoricalPricing.HistoricalPricing;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Content.HistoricalPricing
{
    /// <summary>
    /// Each instance drives one item stream for the first instrument of the definition's universe.
    /// </summary>
    internal class SummariesStream : ISummariesStream
    {
        /// <summary>
        /// Holds the definition's Properties and is set once in the constructor.
        /// </summary>
        public ISummariesDefinitionParams Definition { get; private set; }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Cancelled in Dispose. A solicited refresh checks its token before summarising, so a
        /// refresh that is still running during disposal ends in the OperationCanceledException
        /// branch, which completes the open task with Closed.
        /// </summary>
        private readonly CancellationTokenSource _sharedCancellationSource = new CancellationTokenSource();

        /// <summary>
        /// Set by BlendRealtimeInSnapshot and read on each solicited refresh to choose how history
        /// is delivered.
        /// </summary>
        private bool _blendRealtimeInSnapshot;
        private SummariesContainer _container;
        private IHistoricalProcessor _processor;
        private string _tsiServiceName;
        private IOMMItemStream _stream;
        /// <summary>
        /// Replaced on every solicited refresh and handed to the processor. OpenAsync returns
        /// whatever state the extraction or a failure path sets on it.
        /// </summary>
        private TaskCompletionSource<Stream.State> _openTask;
        /// <summary>
        /// Built lazily by ItemParams on first use.
        /// </summary>
        private IOMMStreamDefinition _itemParams;

        #region Callback Triggers
        /// <summary>
        /// Forwards container events to the delegates set through OnInsert, OnUpdate, OnStatus and
        /// OnError, passing the owning stream as the second argument. A delegate left unset is
        /// skipped.
        /// </summary>
        private class StreamCallback : IStreamCallback
        {
            private readonly ISummariesStream _stream;

            public StreamCallback(ISummariesStream stream)
            {
                _stream = stream;
            }

            public Action<IDataSet, ISummariesStream> InsertCallback { get; set; }
            public Action<IDataSet, ISummariesStream> UpdateCallback { get; set; }
            public Action<JObject, ISummariesStream> StatusCallback { get; set; }
            public Action<string, ISummariesStream> ErrorCallback { get; set; }

            public void InsertCb(IDataSet insert)
            {
                InsertCallback?.Invoke(insert, _stream);
            }

            public void StatusCb(JObject status)
            {
                StatusCallback?.Invoke(status, _stream);
            }

            public void UpdateCb(IDataSet update)
            {
                UpdateCallback?.Invoke(update, _stream);
            }

            public void ErrorCb(string error)
            {
                ErrorCallback?.Invoke(error, _stream);
            }
        }
        #endregion Callback Triggers
        
        #region Construction

        /// <summary>
        /// A null or empty Universe throws. A longer one logs a warning and only element 0 is used,
        /// so a universe of 3 logs "found 3" and streams the first item.
        /// </summary>
        public SummariesStream(ISession session, ISummariesDefinition definition)
        {
            if (definition.Properties.Universe == null)
                throw new ArgumentException($"{nameof(SummariesStream)} expects Universe to exist");
            if (definition.Properties.Universe.Length == 0)
                throw new ArgumentException($"{nameof(SummariesStream)} expects 1 instrument for Universe.");

            if (definition.Properties.Universe.Length != 1)
                logger.Warn($"{nameof(SummariesStream)} expects a Universe of 1 instrument - found {definition.Properties.Universe.Length}. Ignoring additional items.");

            PopulateProperties(session, definition);

            Session = session;
            StreamSession = session as ISessionStream;
            Definition = definition.Properties;
        }

        /// <summary>
        /// The configured default service name is taken first and is replaced by Definition.Service
        /// when that is not blank. If neither is present, the name stays null.
        /// </summary>
        private void PopulateProperties(ISession session, ISummariesDefinition definition)
        {
            if (session.ConfigDb.ApiParam("data.historical-pricing.default-service-name") is JValue value)
            {
                _tsiServiceName = value.ToString();
            }

            if (!string.IsNullOrWhiteSpace(definition.Properties.Service))
            {
                _tsiServiceName = definition.Properties.Service;
            }

            // An interday definition gets DateHistoricalProcessor and TsRecordType.Intraday. Any
            // other definition gets RtlHistoricalProcessor and TsRecordType.NonDated.
            _processor = CreateProcessor(session, definition.Properties.IsInterday());
            
            var tsType = definition.Properties.IsInterday() ? TsRecordType.Intraday : TsRecordType.NonDated;
            _container = CreateContainer(definition.Properties.Universe[0], definition, new StreamCallback(this), tsType);
        }

        /// <summary>
        /// Virtual so that a subclass can substitute its own processor or container.
        /// </summary>
        protected virtual IHistoricalProcessor CreateProcessor(ISession session, bool isInterday)
        {
            return isInterday ? new DateHistoricalProcessor(session) : new RtlHistoricalProcessor(session);
        }

        protected virtual SummariesContainer CreateContainer(string item, ISummariesDefinition definition, IStreamCallback cb, TsRecordType type)
        {
            return new SummariesContainer(item, definition, cb, type);
        }

        #endregion Construction

        #region ISummariesStream Properties
        
        private JObject _instrumentMetadata
        {
            get; set;
        }

        private ISession Session { get; }
        private ISessionStream StreamSession { get; }
        
        /// <summary>
        /// Starts from Definition.Service. OpenAsync then applies Service(_tsiServiceName) on the
        /// chain when it builds the stream.
        /// </summary>
        private IOMMStreamDefinition ItemParams
        {
            get
            {
                _itemParams ??= OMMStream.Definition().Service(this.Definition.Service);
                return _itemParams;
            }
        }

        /// <summary>
        /// Reports Closed until an item stream has been created.
        /// </summary>
        public Stream.State OpenState
        {
            get
            {
                if (_stream != null)
                {
                    return _stream.OpenState;
                }

                return Stream.State.Closed;
            }
        }

        ISession IStream.Session => Session;

        public JObject InstrumentMetadata => _instrumentMetadata;
        #endregion ISummariesStream Properties

        #region ISummariesStream Implementation

        /// <inheritdoc />
        public virtual MELTANO.Data.Delivery.Stream.Stream.State Open(CancellationToken cancellationToken = default)
        {
            // Blocks the calling thread until the asynchronous open finishes.
            return OpenAsync(cancellationToken).GetAwaiter().GetResult();
        }

        /// <inheritdoc />
        public virtual async Task<MELTANO.Data.Delivery.Stream.Stream.State> OpenAsync(CancellationToken cancellationToken = default)
        {
            // Proceeds only while closed and only when the session supports streaming. Otherwise
            // the current state is returned unchanged. If InitAsync returns false, no item stream
            // is created and Closed is returned.
            if (OpenState == MELTANO.Data.Delivery.Stream.Stream.State.Closed && StreamSession != null)
            {
                    if (await _processor.InitAsync(_container, Definition.Interval.Value).ConfigureAwait(false))
                    {
                        _instrumentMetadata = _processor.InstrumentMetadata.RawData;
                        _container.DefineSummarizer(Definition.Interval.Value, _processor);
                        
                    // Delayed QoS prefixes the name with a slash, so "ABC" becomes "/ABC".
                    var itemName = Definition.Qos == Qos.delayed
                        ? $"/{_container.Instrument}"
                        : _container.Instrument;
                    // Each handler drops the third callback argument and passes on only the item
                    // name and message.
                    _stream = ItemParams.Name(itemName)
                            .Service(_tsiServiceName)
                            .GetStream(Session)
                            .OnRefreshAsync((item, msg, s) => ItemRefreshCbAsync(item, msg))
                            .OnUpdateAsync((item, msg, s) => ItemUpdateCbAsync(item, msg))
                            .OnStatusAsync((item, msg, s) => ItemStatusCbAsync(item, msg))
                            .OnErrorAsync((item, msg, s) => ItemErrorCbAsync(item, msg));

                    await _stream.OpenAsync(cancellationToken).ConfigureAwait(false);

                    // The reconnect handler is registered only after the item stream reports
                    // Opened. On SessionConnectionReestablished it resets the processor so that
                    // the extraction restarts.
                    if (OpenState == MELTANO.Data.Delivery.Stream.Stream.State.Opened)
                    {
                        // If there was a reset to our source, we need to reset this extraction
                        Session.OnEvent((code, obj, s) =>
                            {
                                if (code == MELTANO.Data.Core.Session.EventCode.SessionConnectionReestablished)
                                {
                                    _processor?.Reset();
                                }
                            }
                        );
                        
                        // Completes when the solicited refresh handler sets a result on _openTask.
                        return await _openTask.Task.ConfigureAwait(false);
                    }
                }
            }

            return OpenState;
        }

        public void Close()
        {
            CloseAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Asynchronously closes the stream and puts it in a non-ready state.
        /// </summary>
        public Task CloseAsync()
        {
            // Only an Opened stream is closed. In any other state a completed task is returned.
            if (OpenState == Stream.State.Opened)
            {
                return _stream?.CloseAsync();
            }

            return Task.CompletedTask;
        }

        #endregion ISummariesStream Implementation

        #region ISummariesStream Callback Registration
        /// <summary>
        /// Logs the item, the last sequence number and the interval, then passes the message text
        /// to the user error callback.
        /// </summary>
        protected Task ItemErrorCbAsync(string item, JObject msg)
        {
            logger.Warn($"Error event for item: {item}. Seqnum: [{LastMsgSeqNum}] - {Definition.Interval.Value}. {msg}");

            _container.StreamCb.ErrorCb(msg.ToString());
            return Task.CompletedTask;
        }

        /// <summary>
        /// Logs like the error path but passes the JObject itself to the status callback.
        /// </summary>
        protected Task ItemStatusCbAsync(string item, JObject msg)
        {
            logger.Warn($"Status event for item: {item}. Seqnum: [{LastMsgSeqNum}] - {Definition.Interval.Value}. {msg}");

            _container.StreamCb.StatusCb(msg);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Realtime updates bypass the processor and go straight to the summarizer.
        /// </summary>
        protected Task ItemUpdateCbAsync(string _, JObject msg)
        {
            return _container.Summarizer.ProcessMsgAsync(msg);
        }

        protected virtual async Task ItemRefreshCbAsync(string item, JObject msg)
        {
            // A missing Solicited field counts as solicited. Only an explicit false takes the
            // recovery path.
            var isSolicited = msg["Solicited"]?.Value<bool>() != false;
            if (isSolicited)
            {
                try
                {
                    _openTask = new TaskCompletionSource<Stream.State>();

                    // A non-null result is an error text. The user gets it with a log hint
                    // appended, the open task is set to Closed and the item stream is closed.
                    var extractError = await _processor.ExtractHistoricalDataAsync(_openTask).ConfigureAwait(false);
                    if (extractError != null)
                    {
                        _container.StreamCb.ErrorCb(extractError + ".  See logs for more details.");
                        _openTask.TrySetResult(MELTANO.Data.Delivery.Stream.Stream.State.Closed);
                        await _stream.CloseAsync().ConfigureAwait(false);
                    }
                    else
                    {
                        // Must republish cached updates after Snapshot if snapshot contains data we aren't signaling ourselves
                        Action<IDataSet, ISummariesStream> updateCb = ((StreamCallback)_container.StreamCb).UpdateCallback;
                        Action<IDataSet, ISummariesStream> insertCb = ((StreamCallback)_container.StreamCb).InsertCallback;

                        // When blending, inserts and updates produced while the refresh is
                        // summarised are applied into the extraction instead of reaching the user.
                        // Without blending, history is delivered first and realtime output follows
                        // through the user callbacks.
                        if (_blendRealtimeInSnapshot)
                        {
                            OnInsert((data, s) => _processor.ApplyInsertToExtraction(s.Definition.Universe[0], data))
                                .OnUpdate((data, s) => _processor.ApplyUpdateToExtraction(s.Definition.Universe[0], data));
                        }
                        else
                        {
                            _processor.DeliverHistoricalData();
                        }

                        // Calculate Indicators
                        _sharedCancellationSource.Token.ThrowIfCancellationRequested();
                        // Runs the refresh message itself through the summarizer to compute
                        // indicators.
                        await _container.Summarizer.ProcessMsgAsync(msg).ConfigureAwait(false);

                        // Reset callbacks if we are no longer blending
                        if (_blendRealtimeInSnapshot)
                        {
                            // Restores the user callbacks, then delivers the history with the
                            // realtime data already merged in.
                            OnInsert(insertCb).OnUpdate(updateCb);
                            _processor.DeliverHistoricalData();
                        }
                    }
                }
                catch (OperationCanceledException ex)
                {
                    //Open process has been terminated
                    _openTask.TrySetResult(MELTANO.Data.Delivery.Stream.Stream.State.Closed);
                    logger.Error(ex, "Stream has been disposed during Refresh processing or inside the Refresh callback");
                }
                catch (Exception e)
                {
                    _openTask.TrySetResult(MELTANO.Data.Delivery.Stream.Stream.State.Closed);
                    logger.Error(e, "Failed to initialize Events Summarize");
                }
            }
            else
            {
                // A recovery refresh repeats no extraction; it is only summarised like an update.
                logger.Info($"Recovery (unsolicited) Refresh for item: {item}. Seqnum: [{LastMsgSeqNum}] - {Definition.Interval.Value}");
                await _container.Summarizer.ProcessMsgAsync(msg).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// This setter and the three after it assign a delegate only when the container holds a
        /// StreamCallback, and each returns this for chaining.
        /// </summary>
        public ISummariesStream OnInsert(Action<IDataSet, ISummariesStream> cb)
        {
            if (_container.StreamCb is StreamCallback callback)
                callback.InsertCallback = cb;
            return this;
        }

        public ISummariesStream OnStatus(Action<JObject, ISummariesStream> cb)
        {
            if (_container.StreamCb is StreamCallback callback)
                callback.StatusCallback = cb;
            return this;
        }

        public ISummariesStream OnUpdate(Action<IDataSet, ISummariesStream> cb)
        {
            if (_container.StreamCb is StreamCallback callback)
                callback.UpdateCallback = cb;
            return this;
        }

        public ISummariesStream OnError(Action<string, ISummariesStream> cb)
        {
            if (_container.StreamCb is StreamCallback callback)
                callback.ErrorCallback = cb;
            return this;
        }

        /// <summary>
        /// Takes effect on the next solicited refresh, because the flag is read only there.
        /// </summary>
        public ISummariesStream BlendRealtimeInSnapshot(bool blendRealtimeInSnapshot)
        {
            _blendRealtimeInSnapshot = blendRealtimeInSnapshot;
            return this;
        }

        #endregion ISummariesStream Callback Registration

        #region Disposal
        /// <summary>
        /// Returns 0 before a summarizer has been defined.
        /// </summary>
        public int LastMsgSeqNum => _container.Summarizer?.MsgSeqNumber ?? 0;
        public Summaries.Interval Interval => Definition.Interval.Value;

        private bool disposedValue;

        /// <summary>
        /// disposedValue makes repeated calls do nothing. The managed path cancels the token and
        /// disposes the processor, and Close runs in both the managed and the finalizer path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _sharedCancellationSource.Cancel();
                    _sharedCancellationSource.Dispose();
                    _processor.Dispose();
                    _processor = null;
                    _container = null;
                }
                
                Close();

                disposedValue = true;
            }
        }
        ~SummariesStream()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(false);
        }

        void IDisposable.Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(true);
            // The finalizer is suppressed because cleanup has already run.
            GC.SuppressFinalize(this);
        }

        #endregion Disposal

    }

}
