using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Queue
{
    /// <summary>
    /// Creates, finds and deletes queues at the endpoint of its <see cref="IQueueDefinition"/>.
    /// Without a session set, requests go through the default session.
    /// </summary>
    public interface IQueueManager
    {
        /// <summary>
        /// Creates a queue; criteria are merged into the request body. Returns null on failure.
        /// </summary>
        IQueueNode CreateQueue(JObject criteria = null, Queue.CloudType cloudType = Queue.CloudType.AWS, CancellationToken cancellationToken = default);

        Task<IQueueNode> CreateQueueAsync(JObject criteria = null, Queue.CloudType cloudType = Queue.CloudType.AWS, CancellationToken cancellationToken = default);

        bool DeleteAllQueues(CancellationToken cancellationToken = default);

        Task<bool> DeleteAllQueuesAsync(CancellationToken cancellationToken = default);

        bool DeleteQueue(string subscriptionID, CancellationToken cancellationToken = default);

        bool DeleteQueue(IQueueNode queue, CancellationToken cancellationToken = default);

        Task<bool> DeleteQueueAsync(string subscriptionID, CancellationToken cancellationToken = default);

        Task<bool> DeleteQueueAsync(IQueueNode queue, CancellationToken cancellationToken = default);

        List<IQueueNode> GetAllQueues(CancellationToken cancellationToken = default);

        Task<List<IQueueNode>> GetAllQueuesAsync(CancellationToken cancellationToken = default);

        IQueueNode GetQueue(string subscriptionID, CancellationToken cancellationToken = default);

        IQueueNode GetQueue(Queue.IParamsDefinition definition, CancellationToken cancellationToken = default);

        Task<IQueueNode> GetQueueAsync(string subscriptionID, CancellationToken cancellationToken = default);

        Task<IQueueNode> GetQueueAsync(Queue.IParamsDefinition definition, CancellationToken cancellationToken = default);

        /// <summary>
        /// Called with the error and the manager when a request fails.
        /// </summary>
        IQueueManager OnError(Action<JObject, IQueueManager> cb);

        IQueueManager Session(ISession session);

        IQueueManagerParams Properties { get; }
    }

    /// <summary>
    /// The values of an <see cref="IQueueManager"/>.
    /// </summary>
    public interface IQueueManagerParams
    {
        ISession Session { get; }

        IQueueDefinitionParams Definition { get; }
    }
}
