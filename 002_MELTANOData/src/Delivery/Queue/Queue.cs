using System.Collections.Generic;

namespace MELTANO.Data.Delivery.Queue
{
    /// <summary>
    /// Helper class to define your request
    /// </summary>
    public static class Queue
    {
        /// <summary>
        /// Fluent set of query parameters passed to queue lookups.
        /// </summary>
        public interface IParamsDefinition
        {
            IParamsDefinition QueryParameters(string key, string value);

            IDictionary<string, List<string>> Query { get; }
        }

        /// <summary>
        /// Specifies the API gateway to use when connected to RCS
        /// </summary>
        public enum CloudType
        {
            /// <summary>
            /// This is the only member and the default cloudType for queue creation.
            /// </summary>
            AWS = 0
        }

        /// <summary>
        /// Composes and holds parameters for a Queue Definition.
        /// </summary>
        /// <param name="endpointUrl">Currently only RCS is supported for queues.  End point to queue service</param>
        /// <returns>QueueDefinition params</returns>
        public static IQueueDefinition Definition(string endpointUrl)
        {
            return new QueueDefinition(endpointUrl);
        }

        /// <summary>
        /// Overloaded method that creates a QueueDefinition method.
        /// </summary>
        /// <returns>QueueDefinition params</returns>
        public static IQueueDefinition Definition()
        {
            // The endpoint stays null until it is set through Endpoint on the returned definition.
            // Managers read it each time a request is built.
            return new QueueDefinition(null);
        }

        /// <summary>
        /// Composes the parameters that you want to retieve from your request
        /// </summary>
        /// <returns>IParamsDefinition instance</returns>
        public static IParamsDefinition Params()
        {
            // Every call returns a new, empty parameter set.
            return new ParamsDefinition();
        }
    }
}
