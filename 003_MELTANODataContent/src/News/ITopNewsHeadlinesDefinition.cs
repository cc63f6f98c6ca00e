using MELTANO.Data.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// Top News Headlines definition.
    /// </summary>
    public interface ITopNewsHeadlinesDefinition
    {
        /// <summary>
        /// Sets news ID.
        /// </summary>
        /// <param name="newsId">News ID.</param>
        /// <returns>Definition.</returns>
        ITopNewsHeadlinesDefinition NewsId(string newsId);

        /// <summary>
        /// Sets closure.
        /// </summary>
        /// <remarks>
        /// Closure is not send to the server but can be used in a callback.
        /// </remarks>
        /// <param name="closure">Closure.</param>
        /// <returns>Top News Headlines definition.</returns>
        ITopNewsHeadlinesDefinition Closure(object closure);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News top headlines response.</returns>
        ITopNewsHeadlinesResponse GetData(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News top headlines response.</returns>
        ITopNewsHeadlinesResponse GetData(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News top headlines response.</returns>
        ITopNewsHeadlinesResponse GetData(Action<ITopNewsHeadlinesResponse, ITopNewsHeadlinesDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News top headlines response.</returns>
        ITopNewsHeadlinesResponse GetData(ISession session, Action<ITopNewsHeadlinesResponse, ITopNewsHeadlinesDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News top headlines response.</returns>
        Task<ITopNewsHeadlinesResponse> GetDataAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News top headlines response.</returns>
        Task<ITopNewsHeadlinesResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News top headlines response.</returns>
        Task<ITopNewsHeadlinesResponse> GetDataAsync(Action<ITopNewsHeadlinesResponse, ITopNewsHeadlinesDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News top headlines response.</returns>
        Task<ITopNewsHeadlinesResponse> GetDataAsync(ISession session, Action<ITopNewsHeadlinesResponse, ITopNewsHeadlinesDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Definition parameters.
        /// </summary>
        ITopNewsHeadlinesDefinitionParams Properties { get; }
    }
}
