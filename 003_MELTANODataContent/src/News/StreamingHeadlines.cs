using MELTANO.Data.Delivery.Queue;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Entry point and nested contracts for reading news headlines from a queue.
    /// </summary>
    internal static class StreamingHeadlines
    {
        /// <summary>
        /// Returns a <see cref="IStreamingHeadlinesDefinition"/> instance that can be used to retrieve news headline from Queue.
        /// </summary>
        /// <remarks>To create definition, the Session must be initialized. </remarks>
        public static IStreamingHeadlinesDefinition Definition() => new StreamingHeadlinesDefinition();

        /// <summary>
        /// Adds the polling interval and message retrieval to the basic subscriber start and stop
        /// operations.
        /// </summary>
        public interface IHeadlineSubscriberRequest : ISubscriber
        {
            /// <summary>
            /// Message Polling Interval in seconds.
            /// </summary>
            /// <returns>Returns <see cref="StreamingHeadlines.IHeadlineSubscriberRequest"/> for chaining.</returns>
            IHeadlineSubscriberRequest MessagePollingInterval(int interval);

            /// <summary>
            /// Get next available message from queue. Waits till timeout expires if no message is available.
            /// </summary>
            /// <param name="timeoutInSeconds">The time to wait for receiving a message.</param>
            /// <returns><inheritdoc cref="IStreamingHeadlinesResponse"/>.</returns>
            IStreamingHeadlinesResponse GetNextMessage(int timeoutInSeconds = 20);

            /// <summary>
            /// Get next available message from queue. Waits till timeout expires if no message is available.
            /// </summary>
            /// <param name="timeoutInSeconds">The time to wait for receiving a message.</param>
            /// <param name="cb">The callback function.</param>
            /// <returns><inheritdoc cref="IStreamingHeadlinesResponse"/>.</returns>
            IStreamingHeadlinesResponse GetNextMessage(int timeoutInSeconds, System.Action<IStreamingHeadlinesResponse, IHeadlineSubscriberRequestParams> cb);

            /// <summary>
            /// Asynchronously get next available message from queue. Waits till timeout expires if no message is available.
            /// </summary>
            /// <param name="timeoutInSeconds">The time to wait for receiving a message.</param>
            /// <returns><inheritdoc cref="IStreamingHeadlinesResponse"/>.</returns>
            System.Threading.Tasks.Task<IStreamingHeadlinesResponse> GetNextMessageAsync(int timeoutInSeconds = 20);

            /// <summary>
            /// Asynchronously get next available message from queue. Waits till timeout expires if no message is available.
            /// </summary>
            /// <param name="timeoutInSeconds">The time to wait for receiving a message.</param>
            /// <param name="cb">The callback function.</param>
            /// <returns><inheritdoc cref="IStreamingHeadlinesResponse"/>.</returns>
            System.Threading.Tasks.Task<IStreamingHeadlinesResponse> GetNextMessageAsync(int timeoutInSeconds, System.Action<IStreamingHeadlinesResponse, IHeadlineSubscriberRequestParams> cb);
        }

        /// <summary>
        /// Parameters given to subscriber callbacks; only the queue is exposed to callers.
        /// </summary>
        public interface IHeadlineSubscriberRequestParams
        {
            /// <summary>
            /// The queue on which messages will be retrieved.
            /// </summary>
            IQueueNode Queue { get; }
        }
    }
}
