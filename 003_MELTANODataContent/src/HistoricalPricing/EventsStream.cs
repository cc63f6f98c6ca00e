/*
 * Opening a stream first initializes the processor for event-level data and creates the
 * summarizer. It then opens an item stream on the chosen service and waits on _openTask. Its
 * refresh callback runs the history extraction, and update messages go straight to the summarizer.
 * User callbacks set through OnInsert, OnUpdate, OnStatus and OnError are read at the moment each
 * event arrives. History delivered before a callback is set is therefore skipped, so they belong
 * before Open. Close acts only on an opened stream, and Dispose releases the processor before
 * closing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Stream;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Content.HistoricalPricing.TSI;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Content.HistoricalPricing
{
    /// <summary>
    /// Events history followed by live ticks: on the solicited refresh the history is fetched and
    /// delivered as one insert, then each live event that blends after it becomes its own insert.
    /// Only Universe[0] is streamed.
    /// </summary>
    internal class EventsStream : IEventsStream
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds the instrument, record type, callbacks and the summarizer that OpenAsync creates.
        /// </summary>
        private readonly EventsContainer _container;
        private IHistoricalProcessor _processor;
        /// <summary>
        /// Stays null when neither the config nor the definition names a service.
        /// </summary>
        private readonly string _tsiServiceName;
        /// <summary>
        /// Null until OpenAsync passes its checks; OpenState reads Closed while it is null.
        /// </summary>
        private IOMMItemStream _stream;
        /// <summary>
        /// Created anew on each solicited refresh and handed to the processor. The processor or the
        /// refresh handler completes it, with Closed on failure.
        /// </summary>
        private TaskCompletionSource<Stream.State> _openTask;
        private bool disposedValue;

        /// <summary>
        /// Passes each callback the owning stream; an unset callback is skipped.
        /// </summary>
        private class StreamCallback : IStreamCallback
        {
            private readonly IEventsStream _stream;

            public StreamCallback(IEventsStream stream)
            {
                _stream = stream;
            }

            public Action<IDataSet, IEventsStream> InsertCallback { get; set; }
            public Action<IDataSet, IEventsStream> UpdateCallback { get; set; }
            public Action<JObject, IEventsStream> StatusCallback { get; set; }
            public Action<string, IEventsStream> ErrorCallback { get; set; }

            /// <summary>
            /// Each callback is read when the event arrives, so a callback set later applies only
            /// to later events.
            /// </summary>
            public void InsertCb(IDataSet insert) => InsertCallback?.Invoke(insert, _stream);
            public void UpdateCb(IDataSet update) => UpdateCallback?.Invoke(update, _stream);
            public void StatusCb(JObject status) => StatusCallback?.Invoke(status, _stream);
            public void ErrorCb(string error) => ErrorCallback?.Invoke(error, _stream);
        }

        public EventsStream(ISession session, IEventsDefinition definition)
        {
            // Rejected before the session is touched, so no service lookup or processor creation
            // happens.
            if (definition.Properties.Universe == null || definition.Properties.Universe.Length == 0)
                throw new ArgumentException($"{nameof(EventsStream)} expects 1 instrument for Universe.");

            // Only the first instrument is used; for example, ["A","B"] streams A.
            if (definition.Properties.Universe.Length != 1)
                logger.Warn($"{nameof(EventsStream)} expects a Universe of 1 instrument - found {definition.Properties.Universe.Length}. Ignoring additional items.");

            // The configured service is the default; a non-blank Service on the definition wins.
            if (session.ConfigDb.ApiParam("data.historical-pricing.default-service-name") is JValue value)
            {
                // A missing entry, or one that is not a plain value, leaves the name unset.
                _tsiServiceName = value.ToString();
            }
            if (!string.IsNullOrWhiteSpace(definition.Properties.Service))
            {
                _tsiServiceName = definition.Properties.Service;
            }

            Session = session;
            Definition = definition.Properties;
            _processor = new RtlHistoricalProcessor(session);
            // The record type is computed here from the event types. Later EventTypes calls on the
            // definition do not change it.
            _container = new EventsContainer(definition.Properties.Universe[0], definition, new StreamCallback(this));
        }

        public IEventsDefinitionParams Definition { get; }
        public ISession Session { get; }
        public JObject InstrumentMetadata { get; private set; }
        /// <summary>
        /// Stays 0 until OpenAsync has created the summarizer.
        /// </summary>
        public int LastMsgSeqNum => _container.Summarizer?.MsgSeqNumber ?? 0;
        public Stream.State OpenState => _stream?.OpenState ?? Stream.State.Closed;

        public Stream.State Open(CancellationToken cancellationToken = default)
        {
            return OpenAsync(cancellationToken).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Opens only a closed stream on a streaming session. The result is the state the history
        /// extraction ends in (Closed when it failed), not just the item stream's.
        /// </summary>
        public async Task<Stream.State> OpenAsync(CancellationToken cancellationToken = default)
        {
            // The checks short-circuit in order: InitAsync runs only for a closed stream on a
            // streaming session. Otherwise the current state is returned without contacting the
            // processor.
            if (OpenState == Stream.State.Closed && Session is ISessionStream
                && await _processor.InitAsync(_container, Summaries.Interval.Event).ConfigureAwait(false))
            {
                InstrumentMetadata = _processor.InstrumentMetadata.RawData;
                _container.DefineSummarizer(_processor);

                // With delayed Qos, instrument "X" is requested as "/X".
                var itemName = Definition.Qos == HistoricalPricing.Qos.delayed ? $"/{_container.Instrument}" : _container.Instrument;
                // Refreshes go through ItemRefreshCbAsync to fetch the history; updates go
                // straight to the summarizer.
                _stream = OMMStream.Definition(itemName)
                    .Service(_tsiServiceName)
                    .GetStream(Session)
                    .OnRefreshAsync((item, msg, s) => ItemRefreshCbAsync(item, msg))
                    .OnUpdateAsync((item, msg, s) => _container.Summarizer.ProcessMsgAsync(msg))
                    .OnStatusAsync((item, msg, s) => ItemStatusCbAsync(item, msg))
                    .OnErrorAsync((item, msg, s) => ItemErrorCbAsync(item, msg));

                await _stream.OpenAsync(cancellationToken).ConfigureAwait(false);
                // Only an Opened item stream waits for the history; any other state is returned as
                // is.
                if (OpenState == Stream.State.Opened)
                {
                    return await _openTask.Task.ConfigureAwait(false);
                }
            }

            return OpenState;
        }

        public void Close()
        {
            CloseAsync().GetAwaiter().GetResult();
        }

        public Task CloseAsync()
        {
            // Does nothing unless the stream is Opened, which includes the case where it was never
            // opened.
            return OpenState == Stream.State.Opened ? _stream.CloseAsync() : Task.CompletedTask;
        }

        private Task ItemStatusCbAsync(string item, JObject msg)
        {
            logger.Warn($"Status event for item: {item}. Seqnum: [{LastMsgSeqNum}]. {msg}");
            _container.StreamCb.StatusCb(msg);
            return Task.CompletedTask;
        }

        private Task ItemErrorCbAsync(string item, JObject msg)
        {
            logger.Warn($"Error event for item: {item}. Seqnum: [{LastMsgSeqNum}]. {msg}");
            _container.StreamCb.ErrorCb(msg.ToString());
            return Task.CompletedTask;
        }

        /// <summary>
        /// A solicited refresh (a missing "Solicited" counts as one) fetches and delivers the
        /// history, then summarizes the refresh itself; a recovery refresh is summarized like an
        /// update.
        /// </summary>
        private async Task ItemRefreshCbAsync(string item, JObject msg)
        {
            // Only an explicit false is treated as recovery. The refresh is summarized without
            // fetching or delivering the history again.
            if (msg["Solicited"]?.Value<bool>() == false)
            {
                logger.Info($"Recovery (unsolicited) Refresh for item: {item}. Seqnum: [{LastMsgSeqNum}]");
                await _container.Summarizer.ProcessMsgAsync(msg).ConfigureAwait(false);
                return;
            }

            _openTask = new TaskCompletionSource<Stream.State>();
            try
            {
                // A non-null string means the extraction failed.
                var extractError = await _processor.ExtractHistoricalDataAsync(_openTask).ConfigureAwait(false);
                if (extractError != null)
                {
                    _container.StreamCb.ErrorCb(extractError + ".  See logs for more details.");
                    // TrySetResult does not throw if the processor has already completed the task.
                    _openTask.TrySetResult(Stream.State.Closed);
                    await _stream.CloseAsync().ConfigureAwait(false);
                    return;
                }

                // History is delivered before the refresh is summarized, so the history insert
                // comes before any live event.
                _processor.DeliverHistoricalData();
                await _container.Summarizer.ProcessMsgAsync(msg).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // The exception is logged and the open ends as Closed; ErrorCb is not called on
                // this path.
                _openTask.TrySetResult(Stream.State.Closed);
                logger.Error(e, "Failed to initialize Events Summarize");
            }
        }

        public IEventsStream OnInsert(Action<IDataSet, IEventsStream> cb)
        {
            ((StreamCallback)_container.StreamCb).InsertCallback = cb;
            return this;
        }

        public IEventsStream OnUpdate(Action<IDataSet, IEventsStream> cb)
        {
            ((StreamCallback)_container.StreamCb).UpdateCallback = cb;
            return this;
        }

        public IEventsStream OnStatus(Action<JObject, IEventsStream> cb)
        {
            ((StreamCallback)_container.StreamCb).StatusCallback = cb;
            return this;
        }

        public IEventsStream OnError(Action<string, IEventsStream> cb)
        {
            ((StreamCallback)_container.StreamCb).ErrorCallback = cb;
            return this;
        }

        /// <summary>
        /// The processor is disposed only on an explicit Dispose, while Close runs on both paths,
        /// including from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _processor?.Dispose();
                    _processor = null;
                }

                Close();
                disposedValue = true;
            }
        }

        /// <summary>
        /// Leaves the processor alone and only closes the stream.
        /// </summary>
        ~EventsStream()
        {
            Dispose(false);
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
