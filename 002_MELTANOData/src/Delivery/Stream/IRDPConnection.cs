using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Stream
{
    /// <summary>
    /// A streaming connection speaking the RDP JSON protocol.
    /// </summary>
    internal interface IRDPConnection : IConnection
    {
        /// <summary>
        /// Sends a stream request; the task completes when the stream reports its state.
        /// </summary>
        Task<Stream.State> RequestAsync(IRDPStreamParams request, IRDPStreamCallback cb);

        Task<Stream.State> CloseStreamAsync(IRDPItemStream itemStream);
    }

    /// <summary>
    /// Settings of an RDP streaming connection.
    /// </summary>
    internal interface IRDPConnectionConfig
    {
        string AppKey { get; }
        string AuthToken { get; set; }
        string Authorization { get; }
        string Host { get; }
        string Protocol { get; }
        bool RequiresSecureConnection { get; }
        bool RequiresTokenRefresh { get; }
        double RetryInSeconds { get; }
        string Url { get; }
    }

    /// <summary>
    /// One stream request of an RDP stream.
    /// </summary>
    internal interface IRDPStreamParams
    {
        /// <summary>
        /// Completed with the state of the stream once the server answers.
        /// </summary>
        TaskCompletionSource<Stream.State> CompletionTask { get; }

        /// <summary>
        /// Builds the request message with the given stream ID.
        /// </summary>
        string BuildRequestMsg(string id);
    }

    /// <summary>
    /// The callbacks an RDP connection invokes for one stream.
    /// </summary>
    internal interface IRDPStreamCallback
    {
        IRDPItemStream ItemStream { get; }

        Action<JObject, IRDPItemStream> ResponseCb { get; }
        Action<JObject, IRDPItemStream> UpdateCb { get; }
        Action<JObject, IRDPItemStream> AlarmCb { get; }

        /// <summary>
        /// Reports the state the stream reached.
        /// </summary>
        void StreamStateCb(RDPStreamNode streamNode, Stream.State state);
    }
}
