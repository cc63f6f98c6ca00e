/*
 * Opens a stream connection for an API, protocol and service; the nullable result can be null.
 */
using System.Threading;
using System.Threading.Tasks;

using MELTANO.Data.Delivery.Stream;

namespace MELTANO.Data.Core
{
    internal interface ISessionStream
    {
        Task<IConnection?> GetStreamConnectionAsync(string? api, Session.StreamingProtocol streamingService, string? service, CancellationToken cancellationToken);
    }
}
