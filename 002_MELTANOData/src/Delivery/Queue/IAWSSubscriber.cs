namespace MELTANO.Data.Delivery.Queue
{
    /// <summary>
    /// Provides methods for interfacing with the AWSSubscriber Features.
    /// The AWS subscriber acts as a client interface to the data store
    /// for AWS offerings.
    /// </summary>
    public interface IAWSSubscriber : IQueueSubscriber
    {
        /// <summary>
        /// Allows to create a queue instance configured by the IQueueNode interface
        /// </summary>
        /// <param name="queue">Queue as created by the QueueManager to subscribe to</param>
        IAWSSubscriber Queue(IQueueNode queue);

        /// <summary>
        /// To set the interval for polling the queue.
        /// </summary>
        /// <param name="pollingIntervalInSecs">Time interval in seconds to poll the queue. Defaults to 1 second and the minimum is 1 second.</param>
        IAWSSubscriber MessagePollingInterval(int pollingIntervalInSecs);

        /// <summary>
        /// Gets parameter instance for IAWSSubscriber API
        /// </summary>
        IAWSSubscriberParams Properties { get; }
    }
}
