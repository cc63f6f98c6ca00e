/*
 * Creates, lists, looks up and deletes queue subscriptions by sending POST, GET and DELETE
 * requests to the endpoint held in the queue definition, and wraps each returned subscription JSON
 * in a QueueNode. Each blocking method calls its async twin and waits on the result. Every request
 * uses the session set through Session or, when none was set, the default session. A failed HTTP
 * response goes to the OnError callback if one is registered, while a successful body with the
 * wrong shape goes through ReportError, which also logs it. All settings live in the nested Params
 * object that Properties exposes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using NLog;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Queue
{
    internal class QueueManager : IQueueManager
    {
        private const string SUBSCRIPTION_ID = "subscriptionID";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds the session, definition and error callback. The response handlers read ErrorCb
        /// only when they run, so a callback set while a request is in flight is the one that gets
        /// used.
        /// </summary>
        private Params RequestParams { get; } = new Params();

        public QueueManager(IQueueDefinitionParams definition)
        {
            RequestParams.Definition = definition;
        }

        public IQueueNode CreateQueue(JObject criteria = null, Queue.CloudType cloudType = Queue.CloudType.AWS,
            CancellationToken cancellationToken = default)
        {
            // Blocks the calling thread until the async request finishes. Every synchronous method
            // in this class uses the same pattern.
            return CreateQueueAsync(criteria, cloudType, cancellationToken).GetAwaiter().GetResult();
        }

        public async Task<IQueueNode> CreateQueueAsync(JObject criteria = null,
            Queue.CloudType cloudType = Queue.CloudType.AWS, CancellationToken cancellationToken = default)
        {
            //AWS-SQS default payloadVersion
            var body = new JObject
            {
                ["transport"] = new JObject
                {
                    ["transportType"] = "AWS-SQS",
                },
                ["payloadVersion"] = "2.0"
            };
            
            // Merge the default body with any supplied filtering criteria
            if (criteria != null)
            {
                // Keys in criteria are merged into the default body, so a caller can add filters
                // or replace the transportType or payloadVersion values.
                body.Merge(criteria);
            }
            
            var response = await EndpointRequest.Definition(RequestParams.Definition.Endpoint)
                .Method(EndpointRequest.Method.POST)
                .BodyParameters(body, false)
                .GetDataAsync(RequestParams.Session ?? Core.Session.DefaultSession, 
                    (res, p, s) =>
                    {
                        if (!res.IsSuccess)
                        {
                            // The callback receives the error JObject and this manager. The
                            // request itself still completes, and the method then returns null.
                            RequestParams.ErrorCb?.Invoke(Core.Session.PrepareStdError("Error creatating queue", res.HttpStatus), this);
                        }
                    }, cancellationToken)
                .ConfigureAwait(false);

            // A successful body becomes the node. QueueNode throws InvalidOperationException when
            // the body has no transportInfo.endpoint, so a successful response without one
            // surfaces as an exception rather than as null.
            return response.IsSuccess ? new QueueNode(response.Data?.Raw as JObject, RequestParams.Session ?? Core.Session.DefaultSession) : null;
        }

        public bool DeleteAllQueues(CancellationToken cancellationToken = default)
        {
            return DeleteAllQueuesAsync(cancellationToken).GetAwaiter().GetResult();
        }

        public async Task<bool> DeleteAllQueuesAsync(CancellationToken cancellationToken = default)
        {
            // Sends DELETE to the bare endpoint with no subscription ID, which removes all queues
            // at once. The result is only the HTTP success flag.
            var response = await EndpointRequest.Definition(RequestParams.Definition.Endpoint)
                .Method(EndpointRequest.Method.DELETE)
                .GetDataAsync(RequestParams.Session ?? Core.Session.DefaultSession,
                    (res, p, s) =>
                    {
                        if (!res.IsSuccess)
                        {
                            RequestParams.ErrorCb?.Invoke(Core.Session.PrepareStdError("Error deleting all active queues", res.HttpStatus), this);
                        }
                    }, cancellationToken).ConfigureAwait(false);

            return response.IsSuccess;
        }

        public bool DeleteQueue(string subscriptionID, CancellationToken cancellationToken = default)
        {
            return DeleteQueueAsync(subscriptionID, cancellationToken).GetAwaiter().GetResult();
        }

        public bool DeleteQueue(IQueueNode queue, CancellationToken cancellationToken = default)
        {
            return DeleteQueueAsync(queue, cancellationToken).GetAwaiter().GetResult();
        }

        /// <summary>
        /// This method is not async, so a null ID throws at the call itself rather than inside the
        /// returned task.
        /// </summary>
        public Task<bool> DeleteQueueAsync(string subscriptionID, CancellationToken cancellationToken = default)
        {
            if (subscriptionID == null)
            {
                throw new ArgumentNullException(SUBSCRIPTION_ID);
            }
            return DeleteQueueInternalAsync(subscriptionID, cancellationToken);
        }

        public Task<bool> DeleteQueueAsync(IQueueNode queue, CancellationToken cancellationToken = default)
        {
            if (queue == null)
            {
                throw new ArgumentNullException("queue");
            }
            // A node whose details lack subscriptionID yields null here, which makes the string
            // overload throw ArgumentNullException.
            return DeleteQueueAsync(queue.SubscriptionDetails?[SUBSCRIPTION_ID]?.ToString(), cancellationToken);
        }

        /// <summary>
        /// Sends the ID as the subscriptionID query parameter on a DELETE. A false result means the
        /// server refused, and the error callback has already been told.
        /// </summary>
        public async Task<bool> DeleteQueueInternalAsync(string subscriptionID, CancellationToken cancellationToken = default)
        {
            var session = RequestParams.Session ?? Core.Session.DefaultSession;
            var response = await EndpointRequest.Definition(RequestParams.Definition.Endpoint)
                .Method(EndpointRequest.Method.DELETE)
                .QueryParameter(SUBSCRIPTION_ID, subscriptionID)
                .GetDataAsync(session,
                    (res, p, s) =>
                    {
                        if (!res.IsSuccess)
                        {
                            RequestParams.ErrorCb?.Invoke(Core.Session.PrepareStdError("Error deleting queue with ID: " + subscriptionID, res.HttpStatus), this);
                        }
                    }, cancellationToken).ConfigureAwait(false);

            return response.IsSuccess;
        }

        public List<IQueueNode> GetAllQueues(CancellationToken cancellationToken = default)
        {
            return GetAllQueuesAsync(cancellationToken).GetAwaiter().GetResult();
        }

        public async Task<List<IQueueNode>> GetAllQueuesAsync(CancellationToken cancellationToken = default)
        {
            // The list stays empty on HTTP failure, so an empty result alone cannot tell an error
            // from having no queues; only the OnError callback separates them.
            List<IQueueNode> result = new List<IQueueNode>();
            var response = await EndpointRequest.Definition(RequestParams.Definition.Endpoint)
                .GetDataAsync(RequestParams.Session ?? Core.Session.DefaultSession,
                    (res, p, s) =>
                    {
                        if (!res.IsSuccess)
                        {
                            RequestParams.ErrorCb?.Invoke(Core.Session.PrepareStdError("Error retrieving all active queues", res.HttpStatus), this);
                        }
                    }, cancellationToken).ConfigureAwait(false);

            if (response.IsSuccess)
            {
                // Subscriptions are read from the subscriptions array of the response body. A
                // missing or non-array value takes the else branch and is reported.
                JArray collection = response.Data?.Raw["subscriptions"] as JArray;
                if (collection != null)
                {
                    foreach (var item in collection)
                    {
                        JObject obj = item as JObject;
                        if (obj != null)
                        {
                            result.Add(new QueueNode(obj, RequestParams.Session ?? Core.Session.DefaultSession));
                        }
                        else
                        {
                            // A non-object element stops the scan, but the nodes built before it
                            // are still returned.
                            ReportError($"Error retrieving all active queues.  Collection contains an invalid/expected element. {response}");
                            break;
                        }
                    }
                }
                else
                {
                    ReportError($"Error retrieving all active queues.  Failed to find the collection details. {response.HttpStatus}");
                }
            }

            return result;
        }

        public IQueueNode GetQueue(string subscriptionID, CancellationToken cancellationToken = default)
        {
            return GetQueueAsync(subscriptionID, cancellationToken).GetAwaiter().GetResult();
        }

        public IQueueNode GetQueue(Queue.IParamsDefinition definition, CancellationToken cancellationToken = default)
        {
            return GetQueueAsync(definition, cancellationToken).GetAwaiter().GetResult();
        }

        public Task<IQueueNode> GetQueueAsync(string subscriptionID, CancellationToken cancellationToken = default)
        {
            if (subscriptionID == null)
            {
                throw new ArgumentNullException(SUBSCRIPTION_ID);
            }
            // Wraps the ID in a one-entry parameter set so that both lookups share the same
            // request code.
            return GetQueueAsync(Queue.Params()
                    .QueryParameters(SUBSCRIPTION_ID, subscriptionID), cancellationToken);
        }
        public async Task<IQueueNode> GetQueueAsync(Queue.IParamsDefinition definition, CancellationToken cancellationToken = default)
        {

            var url = EndpointRequest.Definition(RequestParams.Definition.Endpoint);

            // Every value of every key becomes its own query parameter; for example, key a with
            // values 1 and 2 adds two a parameters.
            foreach (KeyValuePair<string, List<string>> entry in definition.Query)
            {
                foreach (string val in entry.Value)
                {
                    url.QueryParameter(entry.Key, val);
                }
            }

            var response = await url.GetDataAsync(RequestParams.Session ?? Core.Session.DefaultSession,
                    (res, p, s) =>
                    {
                        if (!res.IsSuccess)
                        {
                            RequestParams.ErrorCb?.Invoke(Core.Session.PrepareStdError($"Error retrieving queue with request: {definition}", res.HttpStatus), this);
                        }
                    }, cancellationToken)
                .ConfigureAwait(false);

            if (response.IsSuccess)
            {
                JArray collection = response.Data?.Raw["subscriptions"] as JArray;
                if (collection != null)
                {
                    // Only the first match is used. An empty array gives a null First, so the
                    // method returns null without reporting any error.
                    JObject details = collection.First as JObject;
                    return details != null ? new QueueNode(details, RequestParams.Session ?? Core.Session.DefaultSession) : null;
                }
                else
                {
                    ReportError($"Error retrieving queue with request {definition}.  Failed to find the collection details. {response.HttpStatus}");
                }
            }

            return null;
        }

        /// <summary>
        /// Replaces any earlier callback, because only one is kept.
        /// </summary>
        public IQueueManager OnError(Action<JObject, IQueueManager> cb)
        {
            RequestParams.ErrorCb = cb;
            return this;
        }

        /// <summary>
        /// Passing null here makes every later request fall back to the default session.
        /// </summary>
        public IQueueManager Session(ISession session)
        {
            RequestParams.Session = session;
            return this;
        }

        public IQueueManagerParams Properties => RequestParams;

        /// <summary>
        /// Used for successful responses whose body lacks the expected shape. Unlike the
        /// response-callback errors, the error object carries no HTTP status.
        /// </summary>
        private void ReportError(string err)
        {
            RequestParams.ErrorCb?.Invoke(Core.Session.PrepareStdError(err, null), this);
            logger.Error(err);
        }

        internal class Params : IQueueManagerParams
        {
            public ISession Session { get; set; }
            public IQueueDefinitionParams Definition { get; set; }
            public Action<JObject, IQueueManager> ErrorCb { get; set; }

            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendLine("{");
                // Shows the default session when none has been set.
                builder.AppendLine($"\tSession: {Session ?? Core.Session.DefaultSession}");
                builder.AppendLine($"\tDefinition: {Definition}");
                builder.AppendLine("}");

                return builder.ToString();
            }
        }
    }

}
