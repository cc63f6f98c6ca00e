using MELTANO.Data.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.SearchService
{
    /// <summary>
    /// Metadata content definition.
    /// </summary>
    public interface IMetaDataDefinition
    {
        /// <summary>
        /// Sets the view used to filter results. The set of fields included in search result depends on the view specified.
        /// Specifying the required view is to apply on full search content.
        /// At least one of the view and the LightView are to be specified but not both.
        /// </summary>
        /// <param name="view">View used to filter full search content.</param>
        /// <returns>Metadata definition.</returns>
        IMetaDataDefinition View(Search.ExploreView view);

        /// <summary>
        /// Sets the view used to filter results. The set of fields included in search result depends on the view specified.
        /// Specifying the required view is to apply on full search content.
        /// At least one of the view and the LightView are to be specified but not both.
        /// </summary>
        /// <param name="view">View used to filter full search content.</param>
        /// <returns>Metadata definition.</returns>
        IMetaDataDefinition View(Search.View view);

        /// <summary>
        /// Sets the light view used to filter results. The set of fields included in search result depends on the light view specified.
        /// Specifying the required light view is to apply on light search content.
        /// At least one of the LightView and the view are to be specified but not both.
        /// </summary>
        /// <param name="view">View used to filter light search content.</param>
        /// <returns>Metadata definition.</returns>
        IMetaDataDefinition View(Search.LightView view);

        /// <summary>
        /// Sets closure.
        /// </summary>
        /// <remarks>
        /// Closure is not send to the server but can be used in a callback.
        /// </remarks>
        /// <param name="closure">Closure.</param>
        /// <returns>Metadata definition.</returns>
        IMetaDataDefinition Closure(object closure);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Metadata response.</returns>
        IMetaDataResponse GetData(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Metadata response.</returns>
        IMetaDataResponse GetData(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Metadata response.</returns>
        IMetaDataResponse GetData(Action<IMetaDataResponse, IMetaDataDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Metadata response.</returns>
        IMetaDataResponse GetData(ISession session, Action<IMetaDataResponse, IMetaDataDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Metadata response.</returns>
        Task<IMetaDataResponse> GetDataAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Metadata response.</returns>
        Task<IMetaDataResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Metadata response.</returns>
        Task<IMetaDataResponse> GetDataAsync(Action<IMetaDataResponse, IMetaDataDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Metadata response.</returns>
        Task<IMetaDataResponse> GetDataAsync(ISession session, Action<IMetaDataResponse, IMetaDataDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Definition parameters.
        /// </summary>
        IMetaDataDefinitionParams Properties { get; }
    }
}
