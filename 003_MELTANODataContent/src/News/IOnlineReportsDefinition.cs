using MELTANO.Data.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// News online reports content definition.
    /// </summary>
    public interface IOnlineReportsDefinition
    {
        /// <summary>
        /// Sets report ID.
        /// </summary>
        /// <param name="reportID">Report ID.</param>
        /// <returns>Definition.</returns>
        IOnlineReportsDefinition ReportId(string reportID);

        /// <summary>
        /// Returns full report content.
        /// </summary>
        /// <param name="fullContent">If true returns full report content.</param>
        /// <returns>Definition.</returns>
        IOnlineReportsDefinition FullContent(bool fullContent);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News online reports response.</returns>
        IOnlineReportsResponse GetData(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News online reports response.</returns>
        IOnlineReportsResponse GetData(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News online reports response.</returns>
        IOnlineReportsResponse GetData(Action<IOnlineReportsResponse, IOnlineReportsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News online reports response.</returns>
        IOnlineReportsResponse GetData(ISession session, Action<IOnlineReportsResponse, IOnlineReportsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News online reports response.</returns>
        Task<IOnlineReportsResponse> GetDataAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News online reports response.</returns>
        Task<IOnlineReportsResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News online reports response.</returns>
        Task<IOnlineReportsResponse> GetDataAsync(Action<IOnlineReportsResponse, IOnlineReportsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News online reports response.</returns>
        Task<IOnlineReportsResponse> GetDataAsync(ISession session, Action<IOnlineReportsResponse, IOnlineReportsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Sets closure.
        /// </summary>
        /// <remarks>
        /// Closure is not send to the server but can be used in a callback.
        /// </remarks>
        /// <param name="closure">Closure.</param>
        /// <returns>News online reports definition.</returns>
        IOnlineReportsDefinition Closure(object closure);

        /// <summary>
        /// Definition parameters.
        /// </summary>
        IOnlineReportsDefinitionParams Properties { get; }
    }

}
