using System;
using System.Collections.Generic;
using System.Linq;

namespace MELTANO.Data.Delivery.Queue
{
    /// <summary>
    /// Provides configuration and initialization methods for accessing queue data in the cloud.
    /// </summary>
    public interface IQueueDefinition
    {
        /// <summary>
        /// Provides explicit endpoint string value.
        /// </summary>
        /// <param name="endpoint">Override endpoint URL to an order based API endpoint not defined in configuration.</param>
        IQueueDefinition Endpoint(string endpoint);

        /// <summary>
        /// Provides explicit endpoint URL as a System.Uri object.
        /// </summary>
        /// <param name="endpoint">Override endpoint URL to an order based API endpoint not defined in configuration.</param>
        IQueueDefinition Endpoint(Uri endpoint);

        /// <summary>
        /// Creates a queue manager instance capable of creating subscribers to one or more queues in the list for any specific queue in the list
        /// </summary>
        /// <returns>IQueueManager interface instance that provides the CreateQueue API method to establish a queue</returns>
        IQueueManager CreateQueueManager();

        /// <summary>
        /// Creates an AWS subscriber for a given IQueueNode
        /// </summary>
        /// <param name="queue">IQueueNode created by IQueueManager.CreateQueue to create a subscriber</param>
        /// <returns>IAWSSubscriber to access messages from a queue</returns>
        IAWSSubscriber CreateAWSSubscriber(IQueueNode queue);

        /// <summary>
        /// Gets parameter instance for IQueueDefinition API
        /// </summary>
        IQueueDefinitionParams Properties { get; }
    }

    /// <summary>
    /// Provides methods for code wishing to access the configured values defined by the IQueueDefinition
    /// </summary>
    public interface IQueueDefinitionParams
    {
        /// <summary>
        /// Explicit endpoint value for the defined IQueueDefinition
        /// </summary>
        string Endpoint { get; }
    }
}
