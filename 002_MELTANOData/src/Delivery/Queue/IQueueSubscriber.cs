using System;
using System.Threading;
using System.Threading.Tasks;

namespace MELTANO.Data.Delivery.Queue
{
    /// <summary>
    /// Reads messages from a queue, one at a time or by polling.
    /// </summary>
    public interface IQueueSubscriber
    {
        /// <summary>
        /// Waits up to timeoutInSeconds for one message.
        /// </summary>
        IQueueResponse GetNextMessage(int timeoutInSeconds = 20, CancellationToken cancellationToken = default);

        IQueueResponse GetNextMessage(int timeoutInSeconds, Action<IQueueResponse, IQueueSubscriber> cb, CancellationToken cancellationToken = default);

        Task<IQueueResponse> GetNextMessageAsync(int timeoutInSeconds = 20, CancellationToken cancellationToken = default);

        Task<IQueueResponse> GetNextMessageAsync(int timeoutInSeconds, Action<IQueueResponse, IQueueSubscriber> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Polls the queue and passes each message to cb until polling is stopped.
        /// </summary>
        bool StartPolling(Action<IQueueResponse, IQueueSubscriber> cb);

        Task<bool> StartPollingAsync(Action<IQueueResponse, IQueueSubscriber> cb);

        Task<bool> StartPollingAsync(Func<IQueueResponse, IQueueSubscriber, Task> cb);

        bool StopPolling();

        Task<bool> StopPollingAsync();
    }

    /// <summary>
    /// Start and stop of a subscriber that keeps its own message callback.
    /// </summary>
    public interface ISubscriber
    {
        bool StartPolling();

        Task<bool> StartPollingAsync();

        bool StopPolling();

        Task<bool> StopPollingAsync();
    }
}
