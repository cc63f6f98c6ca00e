using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Stream
{
    /// <summary>
    /// A stream of one or more OMM items, created by <see cref="IOMMStreamDefinition.GetStream()"/>.
    /// Each callback receives the item name, the message and the stream.
    /// </summary>
    public interface IOMMItemStream : IStream
    {
        IOMMItemStream OnRefresh(Action<string, JObject, IOMMItemStream> cb);

        IOMMItemStream OnUpdate(Action<string, JObject, IOMMItemStream> cb);

        IOMMItemStream OnStatus(Action<string, JObject, IOMMItemStream> cb);

        IOMMItemStream OnError(Action<string, JObject, IOMMItemStream> cb);

        /// <summary>
        /// Called once every item of an open request has reported its state.
        /// </summary>
        IOMMItemStream OnComplete(Action<IOMMItemStream> cb);

        IOMMItemStream OnRefreshAsync(Func<string, JObject, IOMMItemStream, Task> cb);

        IOMMItemStream OnUpdateAsync(Func<string, JObject, IOMMItemStream, Task> cb);

        IOMMItemStream OnStatusAsync(Func<string, JObject, IOMMItemStream, Task> cb);

        IOMMItemStream OnErrorAsync(Func<string, JObject, IOMMItemStream, Task> cb);

        /// <summary>
        /// When false, the items are requested as snapshots without updates.
        /// </summary>
        IOMMItemStream Streaming(bool streaming);

        IOMMStreamDefinitionParams Definition { get; }

        void Close(string[] items);

        Task CloseAsync(string[] items);

        void Close(IEnumerable<string> items);

        Task CloseAsync(IEnumerable<string> items);

        internal void UnRegisterItem(string item);
    }
}
