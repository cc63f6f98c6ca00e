/*
 * Manages headline queues: it creates, lists and deletes them through a queue manager bound to the
 * headlines message-services endpoint, and hands out subscriber requests for a given queue.
 * Session and CloudProvider are fluent setters stored in RequestParams. The chosen session, or the
 * default session when none is set, is read once, on first QueueManager access, to resolve the
 * endpoint URL. CreateQueueAsync can first turn a query into a JSON rule through Analyze, and
 * reports a failed analysis through Error and a null result instead of throwing.
 */
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Queue;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.News
{
    internal class StreamingHeadlinesDefinition : IStreamingHeadlinesDefinition
    {
        private IQueueManager _queueManager;
        /// <summary>
        /// Built on first use and then reused; a Session(...) call made after any queue operation
        /// does not rebuild it, so set the session before creating or listing queues.
        /// </summary>
        private IQueueManager QueueManager
        {
            get
            {
                if (_queueManager == null)
                {
                    // The URL comes from the session's configuration for the message-services API
                    // and its headlines endpoint.
                    string endpoint = (Properties.Session ?? MELTANO.Data.Core.Session.DefaultSession)
                        .ConfigDb
                        .ApiUrl("message-services", "headlines");

                    _queueManager = Delivery.Queue.Queue.Definition(endpoint)
                    .CreateQueueManager();
                }

                return _queueManager;
            }
        }

        private StreamingHeadlinesDefinition.Params RequestParams { get; set; } = new StreamingHeadlinesDefinition.Params();

        /// <inheritdoc cref="IStreamingHeadlinesDefinition.Properties"/>
        public IHeadlineAlertsDefinitionParams Properties => RequestParams;

        /// <inheritdoc cref="IStreamingHeadlinesDefinition.Error"/>
        public JObject Error { get; set; }

        /// <inheritdoc cref="IStreamingHeadlinesDefinition.SubscriberDefinition"/>
        public StreamingHeadlines.IHeadlineSubscriberRequest SubscriberDefinition(IQueueNode queue)
        {
            // The subscriber request is given only the queue node and the cloud provider; it does
            // not carry this definition's session.
            return new HeadlineSubscriberRequest(queue, RequestParams.CloudProvider);
        }

        /// <inheritdoc cref="IStreamingHeadlinesDefinition.CreateQueue"/>
        public IQueueNode CreateQueue(string query = null)
        {
            return CreateQueueAsync(query).GetAwaiter().GetResult();
        }

        /// <inheritdoc cref="IQueueManager.CreateQueue(JObject, Queue.CloudType)"/>
        public async Task<IQueueNode> CreateQueueAsync(string query = null)
        {
            // Stays null when no query is given, and the manager then receives a null rule.
            JObject jsonRule = null;

            if (query != null)
            {
                // The analysis runs on the configured session, or on the default session when none
                // was set, the same fallback QueueManager uses.
                var analyzeCall = await Analyze.Definition(query)
                     .GetDataAsync(Properties.Session ?? MELTANO.Data.Core.Session.DefaultSession)
                     .ConfigureAwait(false);

                if (analyzeCall.IsSuccess)
                {
                    jsonRule = analyzeCall.Data;
                }
                else
                {
                    // Error keeps the HTTP status of the failed analysis, and null is returned
                    // without contacting the queue manager; a later successful call does not clear
                    // Error.
                    Error = analyzeCall.HttpStatus;
                    return null;
                }
            }

            // Uses the provider set through CloudProvider(...), or the enum's default value if it
            // was never set.
            return await QueueManager.CreateQueueAsync(jsonRule, RequestParams.CloudProvider)
                .ConfigureAwait(false);
        }

        /// <inheritdoc cref="IQueueManager.GetAllQueues"/>
        public List<IQueueNode> GetAllQueues()
        {
            // Blocks the calling thread until the async listing completes.
            return GetAllQueuesAsync().GetAwaiter().GetResult();
        }

        /// <inheritdoc cref="IQueueManager.GetAllQueuesAsync"/>
        public Task<List<IQueueNode>> GetAllQueuesAsync()
        {
            return QueueManager.GetAllQueuesAsync();
        }

        /// <inheritdoc cref="IStreamingHeadlinesDefinition.Session"/>
        public IStreamingHeadlinesDefinition Session(ISession session)
        {
            RequestParams.Session = session;
            return this;
        }

        /// <inheritdoc cref="IStreamingHeadlinesDefinition.CloudProvider(Queue.CloudType)"/>
        public IStreamingHeadlinesDefinition CloudProvider(Queue.CloudType type)
        {
            RequestParams.CloudProvider = type;
            return this;
        }

        ///<inheritdoc cref="IQueueManager.DeleteAllQueues"/>
        public bool DeleteAllQueues()
        {
            // Unlike the other operations, this one calls the manager synchronously and has no
            // async counterpart in this class.
            return QueueManager.DeleteAllQueues();
        }

        internal class Params : IHeadlineAlertsDefinitionParams
        {
            public ISession Session { get; set; }
            public object Closure { get; set; }
            public Queue.CloudType CloudProvider { get; set; }

            /// <summary>
            /// Only Closure is printed; Session and CloudProvider are left out.
            /// </summary>
            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine($"\tClosure: {Closure}");
                sb.AppendLine("}");
                return sb.ToString();
            }
        }
    }
}
