namespace MELTANO.Data.Delivery.Queue
{
    /// <summary>
    /// This interface can be used to get the current parameter values configured for the AWSSubscriber
    /// </summary>
    public interface IAWSSubscriberParams
    {
        /// <summary>
        /// Null until a queue is assigned through IAWSSubscriber.Queue.
        /// </summary>
        IQueueNode? Queue { get; }

        /// <summary>
        /// Gets the interval for polling the queue.
        /// </summary>
        int MessagePollingInterval { get; }
    }
}
