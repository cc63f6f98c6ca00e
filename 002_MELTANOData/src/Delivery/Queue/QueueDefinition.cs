using System;
using System.Text;

namespace MELTANO.Data.Delivery.Queue
{
    /// <summary>
    /// Low-level class for composing and storing the definition/details for a queue.  Use Queue to 
    /// generate instances of QueueDefinition.
    /// </summary>
    internal class QueueDefinition : IQueueDefinition
    {
        /// <summary>
        /// The same instance is handed to every QueueManager this definition creates, so a later
        /// Endpoint call changes the endpoint those managers use.
        /// </summary>
        private Params RequestParams { get; set; } = new Params();

        /// <summary>
        /// Contains Queue definition.
        /// </summary>
        /// <param name="endpointUrl">Queue endpoint to use.</param>
        public QueueDefinition(string endpointUrl)
        {
            RequestParams.Endpoint = endpointUrl;
        }

        /// <summary>
        /// Members used to hold the definition.
        /// </summary>
        public IQueueDefinitionParams Properties => RequestParams;

        public IQueueDefinition Endpoint(string endpoint)
        {
            RequestParams.Endpoint = endpoint;
            return this;
        }

        public IQueueDefinition Endpoint(Uri endpoint)
        {
            // A null Uri throws here.
            RequestParams.Endpoint = endpoint.ToString();
            return this;
        }

        public IQueueManager CreateQueueManager()
        {
            return new QueueManager(RequestParams);
        }

        /// <summary>
        /// The subscriber is bound only to the given queue node. This definition's endpoint is not
        /// involved.
        /// </summary>
        public IAWSSubscriber CreateAWSSubscriber(IQueueNode queue)
        {
            return new AWSSubscriber(queue);
        }

        /// <summary>
        /// Holds only the endpoint. Managers keep a reference to it rather than a snapshot.
        /// </summary>
        internal class Params : IQueueDefinitionParams
        {
            public string Endpoint { get; set; }

            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();

                builder.AppendLine("{");
                builder.AppendLine("\tEndpoint URL: " + Endpoint);
                builder.AppendLine("}");

                return builder.ToString();
            }
        }
    }
}
