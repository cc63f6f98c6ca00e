using MELTANO.Data.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.SearchService
{
    /// <summary>
    /// Search definition.
    /// </summary>
    public interface ISearchDefinition
    {
        /// <summary>
        /// Sets the view used to filter results. The set of fields included in search result depends on the view specified.
        /// Specifying the required view is to apply on full search content.
        /// At least one of the view and the LightView are to be specified but not both.
        /// </summary>
        /// <param name="view">View used to filter full search content.</param>
        /// <returns>Search definition.</returns>
        ISearchDefinition View(Search.ExploreView view);

        /// <summary>
        /// Sets the view used to filter results. The set of fields included in search result depends on the view specified.
        /// Specifying the required view is to apply on full search content.
        /// At least one of the view and the LightView are to be specified but not both.
        /// </summary>
        /// <param name="view">View used to filter full search content.</param>
        /// <returns>Search definition.</returns>
        ISearchDefinition View(Search.View view);

        /// <summary>
        /// Sets the light view used to filter results. The set of fields included in search result depends on the light view specified.
        /// Specifying the required light view is to apply on light search content.
        /// At least one of the LightView and the view are to be specified but not both.
        /// </summary>
        /// <param name="view">View used to filter light search content.</param>
        /// <returns>Search definition.</returns>
        ISearchDefinition View(Search.LightView view);

        /// <summary>
        /// Sets the query for findings. It's possible to use Lucene syntax.
        /// </summary>
        /// <param name="query">Query.</param>
        /// <returns>Search definition.</returns>
        ISearchDefinition Query(string query);

        /// <summary>
        /// Specifies the criteria to be used to select result data.
        /// </summary>
        /// <param name="filter">Filter.</param>
        /// <returns>Search definition.</returns>
        ISearchDefinition Filter(string filter);

        /// <summary>
        /// Sets which fields of the data object are to be included in the response.
        /// </summary>
        /// <param name="select">Select.</param>
        /// <returns>Search definition.</returns>
        ISearchDefinition Select(string select);

        /// <summary>
        /// Sets the boost expression to be used in ordering the response in addition to any ordering configured on the View content or underlying the lightweight View graphs.
        /// </summary>
        /// <param name="boost">Boost expression.</param>
        /// <returns>Search definition.</returns>
        ISearchDefinition Boost(string boost);

        /// <summary>
        /// Specifies the way data are to ordered.
        /// </summary>
        /// <param name="order">Orded.</param>
        /// <returns>Search definition.</returns>
        ISearchDefinition OrderBy(string order);

        /// <summary>
        /// Specifies the properties later used for grouping the results.
        /// </summary>
        /// <param name="group">Grouping properties.</param>
        /// <returns>Search definition.</returns>
        ISearchDefinition GroupBy(string group);

        /// <summary>
        /// Specifies how many total documents should be consider while grouping. For example if 200 is specified, search engine will consider 200 most relevant review documents while grouping.
        /// </summary>
        /// <param name="count">Count.</param>
        /// <returns>Search definition.</returns>
        ISearchDefinition GroupCount(uint count);

        /// <summary>
        /// Sets the number of rows required in each page.
        /// </summary>
        /// <param name="top">Rows.</param>
        /// <returns>Search definition.</returns>
        ISearchDefinition Top(uint top);

        /// <summary>
        /// Specifies the page number that is required to allow pagination.
        /// </summary>
        /// <param name="skip">Page number.</param>
        /// <returns>Search definition.</returns>
        ISearchDefinition Skip(uint skip);

        /// <summary>
        /// Specifies a list of navigator fields to be included with the search response.
        /// </summary>
        /// <param name="navigators">Navigators.</param>
        /// <returns>Search definition.</returns>
        ISearchDefinition Navigators(string navigators);

        /// <summary>
        /// Optionally specifies feature flags to be evaluated by split-treatment process for views configured for such.
        /// </summary>
        /// <param name="features">Features flags.</param>
        /// <returns>Search definition.</returns>
        ISearchDefinition Features(string features);

        /// <summary>
        /// Sets closure.
        /// </summary>
        /// <remarks>
        /// Closure is not send to the server but can be used in a callback.
        /// </remarks>
        /// <param name="closure">Closure.</param>
        /// <returns>Search definition.</returns>
        ISearchDefinition Closure(object closure);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Search response.</returns>
        ISearchResponse GetData(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Search response.</returns>
        ISearchResponse GetData(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Search response.</returns>
        ISearchResponse GetData(Action<ISearchResponse, ISearchDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Search response.</returns>
        ISearchResponse GetData(ISession session, Action<ISearchResponse, ISearchDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Search response.</returns>
        Task<ISearchResponse> GetDataAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Search response.</returns>
        Task<ISearchResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Search response.</returns>
        Task<ISearchResponse> GetDataAsync(Action<ISearchResponse, ISearchDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Search response.</returns>
        Task<ISearchResponse> GetDataAsync(ISession session, Action<ISearchResponse, ISearchDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Definition parameters.
        /// </summary>
        ISearchDefinitionParams Properties { get; }
    }
}
