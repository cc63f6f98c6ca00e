using Newtonsoft.Json.Linq;

using System.Collections.Generic;
using System.Threading.Tasks;

namespace MELTANO.Data.Core
{
    /// <summary>
    /// Represents an available Streaming endpoint.
    /// </summary>
    /// <seealso cref="IStreamingApiNode"/>
    internal class EndpointNode : IEndpointNode
    {
        /// <summary>
        /// The WebSocket endpoint.
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// The streaming endpoint path.
        /// </summary>
        public string Path { get; set; }


        /// <summary>
        /// The streaming connection.
        /// </summary>
        public Delivery.Stream.IConnection Connection { get; set; }

        /// <summary>
        /// <inheritdoc cref="IEndpointNode"/>
        /// </summary>
        public IDictionary<Session.StreamingProtocol, string> Protocol { get; } = new Dictionary<Session.StreamingProtocol, string>();

        /// <summary>
        /// <inheritdoc cref="IEndpointNode"/>
        /// </summary>
        public bool RequiresCloudCredentials { get; set; } = true;

        /// <inheritdoc cref="IEndpointNode"/>
        public bool RequiresSecureConnection { get; set; }

        /// <summary>
        /// <inheritdoc cref="IEndpointNode"/>
        /// </summary>
        public TaskCompletionSource<Delivery.Stream.IConnection> StreamConnectionTask { get; set; }
    }
}
