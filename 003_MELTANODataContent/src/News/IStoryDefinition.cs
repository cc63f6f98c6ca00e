using MELTANO.Data.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.News
{
    /// <summary>
    /// News story content definition.
    /// </summary>
    public interface IStoryDefinition
    {
        /// <summary>
        /// Sets story ID.
        /// </summary>
        /// <param name="storyId">News story.</param>
        /// <returns>Definition.</returns>
        IStoryDefinition StoryId(string storyId);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News story response.</returns>
        IStoryResponse GetData(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News story response.</returns>
        IStoryResponse GetData(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News story response.</returns>
        IStoryResponse GetData(Action<IStoryResponse, IStoryDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News story response.</returns>
        IStoryResponse GetData(ISession session, Action<IStoryResponse, IStoryDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News story response.</returns>
        Task<IStoryResponse> GetDataAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News story response.</returns>
        Task<IStoryResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News story response.</returns>
        Task<IStoryResponse> GetDataAsync(Action<IStoryResponse, IStoryDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>News story response.</returns>
        Task<IStoryResponse> GetDataAsync(ISession session, Action<IStoryResponse, IStoryDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Sets closure.
        /// </summary>
        /// <remarks>
        /// Closure is not send to the server but can be used in a callback.
        /// </remarks>
        /// <param name="closure">Closure.</param>
        /// <returns>News story definition.</returns>
        IStoryDefinition Closure(object closure);

        /// <summary>
        /// Definition parameters.
        /// </summary>
        IStoryDefinitionParams Properties { get; }
    }
}
