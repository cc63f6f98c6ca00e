using MELTANO.Data.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.SearchService
{
    /// <summary>
    /// Lookup definition.
    /// </summary>
    public interface ILookupDefinition
    {
        /// <summary>
        /// Sets the view used to filter results. The set of fields included in search result depends on the view specified.
        /// Specifying the required view is to apply on full search content.
        /// At least one of the view and the LightView are to be specified but not both.
        /// </summary>
        /// <param name="view">View used to filter full search content.</param>
        /// <returns>Lookup definition.</returns>
        ILookupDefinition View(Search.View view);

        /// <summary>
        /// Sets the light view used to filter results. The set of fields included in search result depends on the light view specified.
        /// Specifying the required light view is to apply on light search content.
        /// At least one of the LightView and the view are to be specified but not both.
        /// </summary>
        /// <param name="view">View used to filter light search content.</param>
        /// <returns>Lookup definition.</returns>
        ILookupDefinition View(Search.LightView view);

        /// <summary>
        /// Specifies the terms to be matched.
        /// </summary>
        /// <param name="terms">Terms.</param>
        /// <returns>Lookup definition.</returns>
        ILookupDefinition Terms(string terms);

        /// <summary>
        /// Specifies the attributes on which terms are to be matched.
        /// </summary>
        /// <param name="scope">Scope.</param>
        /// <returns>Lookup definition.</returns>
        ILookupDefinition Scope(string scope);

        /// <summary>
        /// Sets which fields of the data object are to be included in the response.
        /// </summary>
        /// <param name="select">Select.</param>
        /// <returns>Lookup definition.</returns>
        ILookupDefinition Select(string select);

        /// <summary>
        /// Specifies the criteria to be used to select result data.
        /// </summary>
        /// <param name="filter">Filter.</param>
        /// <returns>Lookup definition.</returns>
        ILookupDefinition Filter(string filter);

        /// <summary>
        /// Sets the boost expression to be used in ordering the response in addition to any ordering configured on the View content or underlying the lightweight View graphs.
        /// </summary>
        /// <param name="boost">Boost expression.</param>
        /// <returns>Lookup definition.</returns>
        ILookupDefinition Boost(string boost);

        /// <summary>
        /// Sets closure.
        /// </summary>
        /// <remarks>
        /// Closure is not send to the server but can be used in a callback.
        /// </remarks>
        /// <param name="closure">Closure.</param>
        /// <returns>Lookup definition.</returns>
        ILookupDefinition Closure(object closure);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Lookup response.</returns>
        ILookupResponse GetData(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Lookup response.</returns>
        ILookupResponse GetData(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Lookup response.</returns>
        ILookupResponse GetData(Action<ILookupResponse, ILookupDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Lookup response.</returns>
        ILookupResponse GetData(ISession session, Action<ILookupResponse, ILookupDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Lookup response.</returns>
        Task<ILookupResponse> GetDataAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Lookup response.</returns>
        Task<ILookupResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Lookup response.</returns>
        Task<ILookupResponse> GetDataAsync(Action<ILookupResponse, ILookupDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Lookup response.</returns>
        Task<ILookupResponse> GetDataAsync(ISession session, Action<ILookupResponse, ILookupDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Definition parameters.
        /// </summary>
        ILookupDefinitionParams Properties { get; }
    }
}
