using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

using MELTANO.Data.Delivery.Stream;

namespace MELTANO.Data.Core
{
    internal interface IStreamDiscovery : IDisposable
    {
        /// <summary>
        /// Must complete before any lookup. A port of 0 leaves port selection to the
        /// implementation.
        /// </summary>
        Task Init(ISessionCore session, IConfigDb config, HttpClient client, int port = 0);
        /// <summary>
        /// Looks up the endpoint node for an API service name. On false the node is null.
        /// </summary>
        bool TryGetValue(string apiServiceName, out IEndpointNode? node);
        /// <summary>
        /// Propagates a refreshed token to the discovered connections. Null may be passed when no
        /// token is held.
        /// </summary>
        Task RefreshStreamTokenAsync(string? token);
        bool IsServiceMapped(string apiServiceName, string service);
        int Count { get; }
        Connection.State StreamingState { get; }
        /// <summary>
        /// Closes all the streams
        /// </summary>
        void Close();
    }

    /// <summary>
    /// One resolvable streaming location. StreamConnectionTask lets concurrent requesters await a
    /// single connection attempt instead of opening several.
    /// </summary>
    internal interface IEndpointNode
    {
        string Host { get; }
        IConnection? Connection { get; set; }
        bool RequiresSecureConnection { get; }
        bool RequiresCloudCredentials { get; }
        /// <summary>
        /// Maps each supported protocol to its protocol-specific identifier.
        /// </summary>
        IDictionary<Session.StreamingProtocol, string> Protocol { get; }
        string Path { get; }
        System.Threading.Tasks.TaskCompletionSource<IConnection>? StreamConnectionTask { get; set; }
    }

    /// <summary>
    /// Defines message class for responses from the streaming endpoints service
    /// </summary>
    public interface IStreamingEndpoint
    {
        /// <summary>
        /// Port on the streaming endpoint
        /// </summary>
        string Port { get; }

        /// <summary>
        /// Transport type supported by the streaming endpoint
        /// </summary>
        string Transport { get; }

        /// <summary>
        /// Provides the live streaming endpoint
        /// </summary>
        string Endpoint { get; }

        /// <summary>
        /// Streaming endpoint service provider as defined by the service provider
        /// </summary>
        string Provider{ get; }

        /// <summary>
        /// Physical service geographic latitude and longitude location
        /// </summary>
        string[] Location { get; }

        /// <summary>
        /// Payload data format supported by the streaming endpoint
        /// </summary>
        string[] DataFormat { get; }
    }

    /// <summary>
    /// Sends the HTTP request that returns discovered streaming endpoints.
    /// </summary>
    internal interface IStreamingEndpointProvider
    {
        Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request);
    }
}
