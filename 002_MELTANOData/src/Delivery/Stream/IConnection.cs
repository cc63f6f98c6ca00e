using System;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;

namespace MELTANO.Data.Delivery.Stream
{
    /// <summary>
    /// A WebSocket streaming connection.
    /// </summary>
    internal interface IConnection : IDisposable
    {
        Connection.State State { get; }

        /// <summary>
        /// Connects and logs in; connection events are reported to the delegate.
        /// </summary>
        Task ConnectAndLoginAsync(Action<Session.EventCode, string> connectionDelegate, CancellationToken cancellationToken);

        /// <summary>
        /// Stores the new access token and, when the connection requires it, logs in again with it.
        /// </summary>
        Task RefreshTokenAsync(string accessToken);
    }
}
