using System;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;

namespace MELTANO.Data.Delivery.Stream
{
    /// <summary>
    /// A stream opened through a session.
    /// </summary>
    public interface IStream : IDisposable
    {
        /// <summary>
        /// The session the stream is opened on.
        /// </summary>
        ISession Session { get; }

        /// <summary>
        /// The current state of the stream.
        /// </summary>
        Stream.State OpenState { get; }

        /// <summary>
        /// Opens the stream and returns its state once the open completes.
        /// </summary>
        Stream.State Open(CancellationToken cancellationToken = default);

        /// <summary>
        /// Opens the stream; the task returns its state once the open completes.
        /// </summary>
        Task<Stream.State> OpenAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Closes the stream.
        /// </summary>
        void Close();

        /// <summary>
        /// Closes the stream.
        /// </summary>
        Task CloseAsync();
    }
}
