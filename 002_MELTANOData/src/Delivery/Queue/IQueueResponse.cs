using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Queue
{
    /// <summary>
    /// The result of reading a queue.
    /// </summary>
    public interface IQueueResponse
    {
        /// <summary>
        /// "RequestId" and "MetaData" of the receive request.
        /// </summary>
        JObject RequestMessage { get; }

        /// <summary>
        /// The decrypted message.
        /// </summary>
        IQueueMessage Data { get; }

        bool IsSuccess { get; }

        /// <summary>
        /// False when the wait ended without a message.
        /// </summary>
        bool IsMessageAvailable { get; }

        JObject Error { get; }
    }

    /// <summary>
    /// A queue message.
    /// </summary>
    public interface IQueueMessage
    {
        JToken Raw { get; }
    }
}
