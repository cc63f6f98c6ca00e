using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Stream
{
    /// <summary>
    /// The callbacks an OMM connection invokes for the items of one stream.
    /// </summary>
    internal interface IOMMStreamCallback
    {
        IOMMItemStream ItemStream { get; }

        /// <summary>
        /// The other stream this callback was moved to when the server reported a duplicate item.
        /// </summary>
        IOMMItemStream DuplicateStream { get; set; }

        Action<string, JObject, IOMMItemStream> RefreshCb { get; }
        Action<string, JObject, IOMMItemStream> UpdateCb { get; }
        Action<string, JObject, IOMMItemStream> StatusCb { get; set; }
        Action<string, JObject, IOMMItemStream> ErrorCb { get; }

        Func<string, JObject, IOMMItemStream, Task> RefreshCbAsync { get; }
        Func<string, JObject, IOMMItemStream, Task> UpdateCbAsync { get; }
        Func<string, JObject, IOMMItemStream, Task> StatusCbAsync { get; }
        Func<string, JObject, IOMMItemStream, Task> ErrorCbAsync { get; }

        /// <summary>
        /// Reports the state an item of the stream reached.
        /// </summary>
        void StreamStateCb(OMMStreamNode streamNode, Stream.State state);

        /// <summary>
        /// True while an open request of the stream is waiting for its items.
        /// </summary>
        [Obsolete("Read only by the connection to report the state of pending open requests.")]
        bool IsOpening { get; }
    }
}
