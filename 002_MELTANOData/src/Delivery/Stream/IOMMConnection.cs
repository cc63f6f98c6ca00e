using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Stream
{
    /// <summary>
    /// A streaming connection speaking the OMM JSON protocol.
    /// </summary>
    internal interface IOMMConnection : IConnection
    {
        /// <summary>
        /// Sends an item request; the task completes when the items have reported their state.
        /// </summary>
        Task<Stream.State> RequestAsync(IOMMStreamParams request, IOMMStreamCallback cb);

        /// <summary>
        /// Closes the given items of the stream, or all of them when items is null.
        /// </summary>
        Task CloseStreamAsync(IOMMItemStream itemStream, string[] items);

        uint MaxMsgSize { get; }

        bool SupportsBatchRequests { get; }
    }

    /// <summary>
    /// Settings of an OMM streaming connection.
    /// </summary>
    internal interface IOMMConnectionConfig
    {
        string ApplicationId { get; }
        string AuthToken { get; set; }
        string Host { get; }
        bool KeepAlive { get; }
        string Position { get; }
        string Protocol { get; }
        bool RequiresSecureConnection { get; }
        bool RequiresTokenRefresh { get; }
        double RetryInSeconds { get; }
        string Url { get; }
        string UserName { get; }
    }

    /// <summary>
    /// One item request of an OMM stream.
    /// </summary>
    internal interface IOMMStreamParams
    {
        IOMMItemStream Stream { get; }
        string[] Items { get; }
        string[] Fields { get; }
        string Service { get; }
        string Domain { get; }
        JObject ExtendedParams { get; }
        bool Streaming { get; }

        /// <summary>
        /// Completed with the state of the request once every item has reported.
        /// </summary>
        TaskCompletionSource<Stream.State> CompletionTask { get; }

        /// <summary>
        /// Builds the request message with the given stream ID, for all items or for the one item given.
        /// </summary>
        string BuildRequestMsg(int Id, string item = null);
    }
}
