/*
 * Keeps live prices for a set of instruments. Open and each AddItems call create one OMM item
 * stream, and that stream's refresh, update and status messages pass through the Process methods
 * into a PriceData cache keyed by item before the user's callbacks run. _lockObj guards the cache,
 * the set of requested items and the list of item streams, and user callbacks are called outside
 * it. Callbacks are looked up at the moment each message arrives. The Streaming flag, the fields,
 * the service and the extended parameters are fixed when an item stream is built. Close ends all
 * item streams but leaves the cache in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json.Linq;
using NLog;

namespace MELTANO.Data.Content.Pricing
{
    /// <summary>
    /// Opens the definition's instruments over OMM and keeps the last message of each one in a
    /// cache: a refresh replaces (or, with ClearCache false, merges into) the cached fields, an
    /// update merges its fields, and a status replaces the item's state. Items added later get an
    /// OMM item stream of their own.
    /// </summary>
    internal class PricingStream : IPricingStream
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One lock covers _cache, _items and _streams. OpenState and _streaming are not under it.
        /// </summary>
        private readonly object _lockObj = new object();
        /// <summary>
        /// An entry is created only by a refresh or status for an item still in _items. Removing an
        /// item is the only thing that deletes its entry.
        /// </summary>
        private readonly Dictionary<string, PriceData> _cache = new Dictionary<string, PriceData>();
        /// <summary>
        /// Names currently requested. Used to skip duplicates in AddItems and to keep messages for
        /// removed items out of the cache.
        /// </summary>
        private readonly HashSet<string> _items = new HashSet<string>();
        /// <summary>
        /// Every item stream opened since the last Close. RemoveItems and Close reach the server
        /// through these.
        /// </summary>
        private readonly List<IOMMItemStream> _streams = new List<IOMMItemStream>();
        /// <summary>
        /// Read only when an item stream is built, so a change affects streams opened afterwards.
        /// </summary>
        private bool _streaming = true;

        public PricingStream(ISession session, IPricingDefinitionParams definition)
        {
            Session = session;
            Definition = definition;
        }

        public ISession Session { get; }

        public IPricingDefinitionParams Definition { get; }

        public Stream.State OpenState { get; private set; } = Stream.State.Closed;

        /// <summary>
        /// Read by the Process methods on each message, so a handler can be set or replaced after
        /// Open.
        /// </summary>
        private Action<string, JObject, IPricingStream> RefreshCb { get; set; }
        private Action<string, JObject, IPricingStream> UpdateCb { get; set; }
        private Action<string, JObject, IPricingStream> StatusCb { get; set; }
        private Action<string, JObject, IPricingStream> ErrorCb { get; set; }
        private Action<IPricingStream> CompleteCb { get; set; }

        public IPricingStream OnRefresh(Action<string, JObject, IPricingStream> cb)
        {
            RefreshCb = cb;
            return this;
        }

        public IPricingStream OnUpdate(Action<string, JObject, IPricingStream> cb)
        {
            UpdateCb = cb;
            return this;
        }

        public IPricingStream OnStatus(Action<string, JObject, IPricingStream> statusCb)
        {
            StatusCb = statusCb;
            return this;
        }

        public IPricingStream OnComplete(Action<IPricingStream> cb)
        {
            CompleteCb = cb;
            return this;
        }

        public IPricingStream OnError(Action<string, JObject, IPricingStream> errorCb)
        {
            ErrorCb = errorCb;
            return this;
        }

        public IPricingStream Streaming(bool streaming)
        {
            _streaming = streaming;
            return this;
        }

        public Stream.State Open(CancellationToken cancellationToken = default)
        {
            return OpenAsync(cancellationToken).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Only a closed stream is opened; otherwise the current state is returned.
        /// </summary>
        public async Task<Stream.State> OpenAsync(CancellationToken cancellationToken = default)
        {
            // A Pending or Opened stream returns at once without reopening anything.
            if (OpenState != Stream.State.Closed)
            {
                return OpenState;
            }

            OpenState = Stream.State.Pending;
            // A null universe opens an item stream with no items.
            var items = Definition.Universe ?? Array.Empty<string>();
            lock (_lockObj)
            {
                // Items are registered before opening, so a refresh that arrives while
                // OpenItemsAsync is still running is cached, because ProcessRefresh checks _items.
                _items.UnionWith(items);
            }
            OpenState = await OpenItemsAsync(items, Definition.View, cancellationToken).ConfigureAwait(false);
            return OpenState;
        }

        public void Close()
        {
            CloseAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Closes every item stream. The cache keeps the last values.
        /// </summary>
        public async Task CloseAsync()
        {
            List<IOMMItemStream> streams;
            lock (_lockObj)
            {
                // The list is copied and cleared under the lock, and the awaits happen after it is
                // released, since C# does not allow await inside a lock.
                streams = _streams.ToList();
                _streams.Clear();
                // With _items cleared, messages for items that have no cached entry are no longer
                // cached. Items that are already cached still get refreshed if messages arrive.
                _items.Clear();
            }
            foreach (var stream in streams)
            {
                await stream.CloseAsync().ConfigureAwait(false);
            }
            // Set only after every item stream has closed. A later Open reads the definition's
            // universe again.
            OpenState = Stream.State.Closed;
        }

        public IPriceData this[string item]
        {
            get
            {
                lock (_lockObj)
                {
                    // Returns null for an unknown item, and also for a requested item that has had
                    // no refresh or status yet.
                    return _cache.TryGetValue(item, out var data) ? data : null;
                }
            }
        }

        public IDictionary<string, IPriceData> GetCacheSnapshot(params string[] items)
        {
            return GetCacheSnapshot(items, null);
        }

        /// <summary>
        /// Copies of the cached items; no items means all of them, and fields limit each copy to
        /// the named fields.
        /// </summary>
        public IDictionary<string, IPriceData> GetCacheSnapshot(IEnumerable<string> items, IEnumerable<string> fields = null)
        {
            var names = items?.ToArray();
            var fieldNames = fields?.ToArray();
            var result = new Dictionary<string, IPriceData>();
            lock (_lockObj)
            {
                foreach (var pair in _cache)
                {
                    // A name that is not cached is simply absent from the result. Contains is a
                    // linear scan over the requested names.
                    if (names == null || names.Length == 0 || names.Contains(pair.Key))
                    {
                        // A null fieldNames is passed through to PriceData.
                        result[pair.Key] = new PriceData(pair.Value, fieldNames);
                    }
                }
            }
            return result;
        }

        public void AddItems(params string[] items)
        {
            AddItemsAsync(items, null).GetAwaiter().GetResult();
        }

        public void AddItems(IEnumerable<string> items)
        {
            AddItemsAsync(items, null).GetAwaiter().GetResult();
        }

        public void AddItems(IEnumerable<string> items, IEnumerable<string> fields)
        {
            AddItemsAsync(items, fields).GetAwaiter().GetResult();
        }

        public Task AddItemsAsync(params string[] items)
        {
            return AddItemsAsync(items, null);
        }

        /// <summary>
        /// Items already in the stream are skipped; the others are opened with the given fields,
        /// or with the definition's fields when none are given.
        /// </summary>
        public async Task AddItemsAsync(IEnumerable<string> items, IEnumerable<string> fields)
        {
            var added = new List<string>();
            lock (_lockObj)
            {
                foreach (var item in items)
                {
                    // HashSet.Add returns false for names already present, so repeats inside the
                    // same call also collapse to one.
                    if (_items.Add(item))
                    {
                        added.Add(item);
                    }
                }
            }
            if (added.Count == 0)
            {
                return;
            }

            // Only a null fields argument falls back to the definition's View. An empty sequence
            // is passed on as an empty field list. No cancellation token is used here.
            var state = await OpenItemsAsync(added.ToArray(), fields?.ToArray() ?? Definition.View, default).ConfigureAwait(false);
            // The state is only ever raised to Opened. A failed add leaves the previous state, and
            // a successful add on a closed stream marks it Opened without Open being called.
            if (state == Stream.State.Opened)
            {
                OpenState = state;
            }
        }

        public void RemoveItems(params string[] items)
        {
            RemoveItems((IEnumerable<string>)items);
        }

        /// <summary>
        /// Closes the items on the server and drops them from the cache.
        /// </summary>
        public void RemoveItems(IEnumerable<string> items)
        {
            // Materialized once because the names are used both under the lock and for the server
            // close.
            var names = items.ToArray();
            List<IOMMItemStream> streams;
            lock (_lockObj)
            {
                streams = _streams.ToList();
                foreach (var name in names)
                {
                    // Dropped from _items before the server close, so a late refresh or status for
                    // these names is not cached again.
                    _items.Remove(name);
                    _cache.Remove(name);
                }
            }
            foreach (var stream in streams)
            {
                // Every item stream receives the whole list, whether or not it opened those names.
                stream.Close(names);
            }
        }

        public int Count()
        {
            lock (_lockObj)
            {
                // Counts cached items only, so a requested item with no message yet is not
                // counted.
                return _cache.Count;
            }
        }

        public bool ItemExists(string item)
        {
            lock (_lockObj)
            {
                return _cache.ContainsKey(item);
            }
        }

        public IEnumerator<KeyValuePair<string, IPriceData>> GetEnumerator()
        {
            lock (_lockObj)
            {
                // The pairs are copied into a list under the lock, so enumeration does not
                // conflict with incoming messages. The PriceData values are the cached objects
                // themselves, so they can change while the caller reads them.
                return _cache.Select(x => new KeyValuePair<string, IPriceData>(x.Key, x.Value)).ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            // Dispose blocks until every item stream has closed.
            Close();
        }

        private Task<Stream.State> OpenItemsAsync(string[] items, string[] fields, CancellationToken cancellationToken)
        {
            logger.Debug($"Pricing stream opening {items.Length} item(s), streaming: {_streaming}");
            // The handlers wrap the Process methods and the current callback properties, and pass
            // this PricingStream rather than the OMM stream to the user.
            var stream = OMMStream.Definition(items)
                .Fields(fields)
                .Service(Definition.Service)
                .ExtendedParams(Definition.ExtendedParams)
                .GetStream(Session)
                .Streaming(_streaming)
                .OnRefresh((item, msg, s) => ProcessRefresh(item, msg))
                .OnUpdate((item, msg, s) => ProcessUpdate(item, msg))
                .OnStatus((item, msg, s) => ProcessStatus(item, msg))
                .OnError((item, msg, s) => ErrorCb?.Invoke(item, msg, this))
                .OnComplete(s => CompleteCb?.Invoke(this));
            lock (_lockObj)
            {
                // Added before opening, so a Close or RemoveItems that comes in while the open is
                // still pending reaches this stream too.
                _streams.Add(stream);
            }
            return stream.OpenAsync(cancellationToken);
        }

        private void ProcessRefresh(string item, JObject msg)
        {
            lock (_lockObj)
            {
                // An existing entry takes the refresh. Otherwise an entry is created only if the
                // item is still requested, but the user callback runs either way.
                if (_cache.TryGetValue(item, out var data))
                {
                    data.RefreshData(msg);
                }
                else if (_items.Contains(item))
                {
                    _cache[item] = new PriceData(msg);
                }
            }
            RefreshCb?.Invoke(item, msg, this);
        }

        private void ProcessUpdate(string item, JObject msg)
        {
            lock (_lockObj)
            {
                // An update for an item with no cached entry changes nothing. It is still passed
                // to the callback.
                if (_cache.TryGetValue(item, out var data))
                {
                    data.UpdateFields(msg);
                }
            }
            UpdateCb?.Invoke(item, msg, this);
        }

        private void ProcessStatus(string item, JObject msg)
        {
            lock (_lockObj)
            {
                if (_cache.TryGetValue(item, out var data))
                {
                    data.UpdateStatus(msg);
                }
                else if (_items.Contains(item))
                {
                    // A status for a requested item with no data yet creates the entry from that
                    // status message.
                    _cache[item] = new PriceData(msg);
                }
            }
            StatusCb?.Invoke(item, msg, this);
        }
    }
}
