using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static MELTANO.Data.Delivery.Stream.Stream;

namespace MELTANO.Data.Content.IPA
{
    /// <summary>
    /// This interface defines functions to request and receive FinancialContracts data through the RDP's streaming.
    /// The interface is created from the <see cref="FinancialContractsDefinition.GetStream()"/> method.
    /// It involves operations like open, close, etc.
    /// </summary>
    public interface IFinancialContractsStream : IStream
    {
        /// <summary>
        /// Open the stream.
        /// The method allows to synchronously open the stream. 
        /// It returns the State of the Stream after the opening (ie Open Or Closed).
        /// </summary>
        /// <param name="cancellationToken">cancellationToken</param>
        State Open(CancellationToken cancellationToken = default);

        /// <summary>
        /// Open the stream.
        /// The method allows to asynchronously open the stream.
        /// It returns a Task containing the State of the Stream after the opening (ie Open Or Closed).
        /// </summary>
        /// <param name="cancellationToken">cancellationToken</param>
        Task<State> OpenAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Provides the duplicate response that are already received
        /// </summary>
        JArray GetCacheSnapshot { get; }

        /// <summary>
        /// Definition of the streaming.
        /// </summary>
        IFinancialContractsDefinitionParams Definition { get; }

        /// <summary>
        /// List of field names for the items requested.
        /// </summary>
        JArray Fields { get; }
        
        /// <summary>
        /// Close the stream.
        /// The method allows to synchronously close the stream.
        /// </summary>
        new void Close();
        
        /// <summary>
        /// Close the stream.
        /// The method allows to asynchronously close the stream.
        /// It returns a Task containing the State of the Stream after the closing (ie Open Or Closed).
        /// </summary>
        new Task CloseAsync();

        /// <summary>
        /// Triggered when a response to streamed request has been received.
        /// </summary>
        /// <param name="cb">User's callback</param>
        IFinancialContractsStream OnResponse(Action<JArray, IFinancialContractsStream> cb);

        /// <summary>
        /// Triggered when a new update on streamed request has been received.
        /// This method is called each time a new update is received.
        /// </summary>
        /// <param name="cb">User's callback</param>
        IFinancialContractsStream OnUpdate(Action<JArray, IFinancialContractsStream> cb);

        /// <summary>
        /// This method is called when new state of the financial-contracts stream is received.
        /// </summary>
        /// <param name="cb">User's callback</param>
        IFinancialContractsStream OnState(Action<JObject, IFinancialContractsStream> cb);

    }

    /// <summary>
    /// This wraps an item stream: it caches the "data" array from the last response and merges
    /// later updates into it.
    /// </summary>
    internal class FinancialContractsStream : IFinancialContractsStream
    {
        public FinancialContractsStream(ISession session, FinancialContractsDefinition.Params request)
        {
            RequestParams = request;
            Session = session;
            // If the session does not implement ISessionStream, this is null, and OpenAsync never
            // opens and returns Closed.
            StreamSession = session as ISessionStream;
        }

        private ISession Session { get; }

        private ISessionStream StreamSession { get; }

        internal FinancialContractsDefinition.Params RequestParams { get; }

        internal Action<JArray, IFinancialContractsStream> ResponseCb { get; set; }
        internal Action<JArray, IFinancialContractsStream> UpdateCb { get; set; }
        internal Action<JObject, IFinancialContractsStream> StateCb { get; set; }

        private IRDPItemStream _stream;

        private JArray _data;
        private IRDPStreamDefinition _itemParams;

        private JArray _fields;

        private IRDPStreamDefinition ItemParams
        {
            get
            {
                // The stream definition is created once and reused on every Open. Universe,
                // ExtendedParams and Fields are set again on each Open.
                if (_itemParams == null)
                    _itemParams = RDPStream.Definition();

                return _itemParams;
            }
        }

        /// <summary>
        /// The state reads Closed until the first Open has created an inner stream.
        /// </summary>
        public State OpenState => _stream != null ? _stream.OpenState : State.Closed;

        ISession IStream.Session => Session;

        /// <inheritdoc/>
        public State Open(CancellationToken cancellationToken = default)
        {
             return OpenAsync(cancellationToken).GetAwaiter().GetResult();
        }

        /// <inheritdoc/>
        public async Task<State> OpenAsync(CancellationToken cancellationToken = default)
        {


            // Opening happens only from Closed with a streaming session. In any other state the
            // current state is returned, and no second subscription is made.
            if (OpenState == State.Closed && StreamSession != null)
            {
                // The universe must be a JArray. Any other token type becomes null through the
                // as-cast.
                var universeToken = RequestParams.NativeRequestParams?.SelectToken("universe");
                var universe = universeToken as JArray;

                // Only these four top-level keys are forwarded as extended parameters, alongside
                // universe and fields. Other keys in the raw request are not sent on the stream.
                var parameters = new JObject();

                SetParameter(parameters, "outputs");
                SetParameter(parameters, "marketData");
                SetParameter(parameters, "marketDataAssignments");
                SetParameter(parameters, "pricingParameters");

                
                var fields = RequestParams.NativeRequestParams?.SelectToken("fields") as JArray;

                // Each open builds a new inner stream that replaces _stream. Handlers are attached
                // before OpenAsync so that a response arriving during the open reaches them.
                _stream = ItemParams.Universe(universe)
                .ExtendedParams(parameters)
                .Fields(fields)
                .GetStream(Session)
                .OnResponse((response, s) =>
                {
                    ItemResponse(response);
                })
                .OnUpdate((update, s) =>
                {
                    ItemUpdate(update);
                })
                .OnAlarm((alarm, s) =>
                {
                    ItemAlarm(alarm);
                });

                // ConfigureAwait(false) keeps the continuation off the caller's synchronization
                // context.
                return await _stream.OpenAsync(cancellationToken).ConfigureAwait(false);
            }

            return OpenState;
        }

        private void SetParameter(JObject parameters, string prop)
        {
            var token = RequestParams.NativeRequestParams?.SelectToken(prop);
            // Absent keys are skipped, so the extended parameters never carry null entries.
            if (token != null)
                parameters[prop] = token;
        }

        /// <inheritdoc/>
        public void Close()
        {
            CloseAsync().GetAwaiter().GetResult();
        }

        /// <inheritdoc/>
        public async Task CloseAsync()
        {
            // Close acts only in the Opened state. The cached data is kept after closing.
            if (OpenState == State.Opened && _stream != null)
            {
                await _stream.CloseAsync().ConfigureAwait(false);
            }
        }

        /// <inheritdoc/>
        public JArray GetCacheSnapshot
        {
            get
            {
                // This is null until the first response carrying a "data" array. After that it
                // holds the response with all updates merged in.
                return _data;
            }
        }

        /// <summary>
        /// List of field names for the items requested.
        /// </summary>
        public JArray Fields
        {
            get
            {
                // This requires NativeRequestParams to be set. A missing or non-array "fields"
                // yields null and is read again on the next access.
                if (_fields == null)
                    _fields = RequestParams.NativeRequestParams["fields"] as JArray;

                return _fields;
            }
        }

        /// <inheritdoc />
        public IFinancialContractsStream OnResponse(Action<JArray, IFinancialContractsStream> cb)
        {
            // Only one callback is held per event, and a later call replaces it. It is read when
            // the event fires, so it may be set after Open.
            ResponseCb = cb;
            
            return this;
        }

        /// <inheritdoc />
        public IFinancialContractsStream OnState(Action<JObject, IFinancialContractsStream> cb)
        {
            StateCb = cb;
            return this;
        }

        /// <inheritdoc />
        public IFinancialContractsStream OnUpdate(Action<JArray, IFinancialContractsStream> cb)
        {
            UpdateCb = cb;
            return this;
        }

        /// <summary>
        /// Definition.
        /// </summary>
        public IFinancialContractsDefinitionParams Definition => RequestParams;

        private void ItemResponse(JObject response)
        {
            // A response replaces the cache outright. If "data" is missing or is not an array,
            // _data becomes null and the next update is treated as a response.
            _data = response["data"] as JArray;

            ResponseCb?.Invoke(_data, this);
        }

        /// <summary>
        /// Arrays merge by index, and rows beyond the cached length are appended. For example,
        /// [[1,2],[3,4]] merged with [[1,9]] gives [[1,9],[3,4]]. Null object properties in an
        /// update overwrite cached ones.
        /// </summary>
        private static JsonMergeSettings MergeSettings { get; } = new JsonMergeSettings() { MergeNullValueHandling = MergeNullValueHandling.Merge, MergeArrayHandling = MergeArrayHandling.Merge };

        private void ItemUpdate(JObject update)
        {
            // An update that arrives before any response seeds the cache. It fires ResponseCb, not
            // UpdateCb.
            if (_data is null)
            {
                ItemResponse(update);
                return;
            }

            // Updates without a "data" array change nothing and fire no callback.
            if (update["data"] is JArray data)
            {
                _data.Merge(data, MergeSettings);

                // UpdateCb receives only the incoming delta. The merged result is available
                // through GetCacheSnapshot.
                UpdateCb?.Invoke(data, this);
            }
        }

        private void ItemAlarm(JObject alarm)
        {
            // Alarms from the inner stream are surfaced as state through OnState.
            StateCb?.Invoke(alarm, this);
        }

        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Close blocks on the async close in both the Dispose and finalizer paths.
                // disposedValue keeps it to one run.
                Close();

                disposedValue = true;
            }
        }

        ~FinancialContractsStream()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        void IDisposable.Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // This skips finalization after an explicit Dispose, so the finalizer does not run
            // Dispose(false) again.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
