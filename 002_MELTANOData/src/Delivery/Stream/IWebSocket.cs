using System;
using System.Threading;
using System.Threading.Tasks;

namespace MELTANO.Data.Delivery.Stream
{
    /// <summary>
    /// A WebSocket client implementation, registered through <see cref="RDPWebSocket.Register"/>.
    /// </summary>
    public interface IWebSocket : IDisposable
    {
        /// <summary>
        /// Sets the URL, sub-protocol and callbacks before the first connect.
        /// </summary>
        void Register(IWebSocketDefinitionParams wsParams);

        RDPWebSocket.State State { get; }

        /// <summary>
        /// Connects, calls the open callback and starts delivering messages. Returns true once
        /// connected.
        /// </summary>
        Task<bool> ConnectAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Sends one text message.
        /// </summary>
        Task SendAsync(string msg);

        Task CloseAsync();
    }

    /// <summary>
    /// Settings and callbacks of a WebSocket connection.
    /// </summary>
    public interface IWebSocketDefinitionParams
    {
        string Url { get; }

        /// <summary>
        /// The WebSocket sub-protocol to request.
        /// </summary>
        string Protocol { get; }

        bool SecureConnection { get; }

        Action<IWebSocket> OpenCb { get; }

        /// <summary>
        /// Called with each complete text message.
        /// </summary>
        Action<IWebSocket, string> MessageCb { get; }

        Action<IWebSocket, string> CloseCb { get; }

        Action<IWebSocket, string> ErrorCb { get; }
    }
}
