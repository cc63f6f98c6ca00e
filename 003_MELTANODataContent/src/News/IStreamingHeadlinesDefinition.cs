/*
 * Internal fluent contract for streaming headlines: Session and CloudProvider return the
 * definition for chaining, queues are listed or created, and a queue is passed to
 * SubscriberDefinition to get its subscriber request.
 */
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Queue;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using static MELTANO.Data.Delivery.Queue.Queue;

namespace MELTANO.Data.Content.News
{
    internal interface IStreamingHeadlinesDefinition
    {
        IStreamingHeadlinesDefinition Session(ISession session);

        IHeadlineAlertsDefinitionParams Properties { get; }

        List<IQueueNode> GetAllQueues();

        Task<List<IQueueNode>> GetAllQueuesAsync();

        /// <summary>
        /// The query defaults to null when omitted.
        /// </summary>
        IQueueNode CreateQueue(string query = null);

        Task<IQueueNode> CreateQueueAsync(string query = null);

        IStreamingHeadlinesDefinition CloudProvider(CloudType type);

        JObject Error { get; }

        StreamingHeadlines.IHeadlineSubscriberRequest SubscriberDefinition(IQueueNode queue);
    }
}
