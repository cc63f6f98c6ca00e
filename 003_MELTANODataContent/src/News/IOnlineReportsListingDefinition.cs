using MELTANO.Data.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// News online reports listing content definition.
    /// </summary>
    public interface IOnlineReportsListingDefinition
    {
        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News online reports listing response.</returns>
        IOnlineReportsListingResponse GetData(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News online reports listing response.</returns>
        IOnlineReportsListingResponse GetData(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News online reports listing response.</returns>
        IOnlineReportsListingResponse GetData(Action<IOnlineReportsListingResponse, IOnlineReportsListingDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News online reports listing response.</returns>
        IOnlineReportsListingResponse GetData(ISession session, Action<IOnlineReportsListingResponse, IOnlineReportsListingDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News online reports listing response.</returns>
        Task<IOnlineReportsListingResponse> GetDataAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News online reports listing response.</returns>
        Task<IOnlineReportsListingResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News online reports listing response.</returns>
        Task<IOnlineReportsListingResponse> GetDataAsync(Action<IOnlineReportsListingResponse, IOnlineReportsListingDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News online reports listing response.</returns>
        Task<IOnlineReportsListingResponse> GetDataAsync(ISession session, Action<IOnlineReportsListingResponse, IOnlineReportsListingDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Sets closure.
        /// </summary>
        /// <remarks>
        /// Closure is not send to the server but can be used in a callback.
        /// </remarks>
        /// <param name="closure">Closure.</param>
        /// <returns>News online reports listing definition.</returns>
        IOnlineReportsListingDefinition Closure(object closure);

        /// <summary>
        /// Definition parameters.
        /// </summary>
        IOnlineReportsListingDefinitionParams Properties { get; }
    }
}
