using MELTANO.Data.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Top news definition.
    /// </summary>
    public interface ITopNewsDefinition
    {
        /// <summary>
        /// Sets closure.
        /// </summary>
        /// <remarks>
        /// Closure is not send to the server but can be used in a callback.
        /// </remarks>
        /// <param name="closure">Closure.</param>
        /// <returns>Top news definition.</returns>
        ITopNewsDefinition Closure(object closure);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Top news response.</returns>
        ITopNewsResponse GetData(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Top news response.</returns>
        ITopNewsResponse GetData(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Top news response.</returns>
        ITopNewsResponse GetData(Action<ITopNewsResponse, ITopNewsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Top news response.</returns>
        ITopNewsResponse GetData(ISession session, Action<ITopNewsResponse, ITopNewsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Top news response.</returns>
        Task<ITopNewsResponse> GetDataAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Top news response.</returns>
        Task<ITopNewsResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Top news response.</returns>
        Task<ITopNewsResponse> GetDataAsync(Action<ITopNewsResponse, ITopNewsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Top news response.</returns>
        Task<ITopNewsResponse> GetDataAsync(ISession session, Action<ITopNewsResponse, ITopNewsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Definition parameters.
        /// </summary>
        ITopNewsDefinitionParams Properties { get; }
    }
}
