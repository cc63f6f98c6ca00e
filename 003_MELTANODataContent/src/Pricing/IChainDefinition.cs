using MELTANO.Data.Core;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.Pricing
{
    /// <summary>
    /// Chain definition interface.
    /// </summary>
    public interface IChainDefinition
    {
        /// <summary>
        /// Sets chain name.
        /// </summary>
        /// <param name="name">Chain name.</param>
        /// <returns>Chain definition.</returns>
        IChainDefinition Name(string name);

        /// <summary>
        /// Sets skipSummaryLinks.
        /// </summary>
        /// <param name="skip">Skip.</param>
        /// <returns>Chain definition.</returns>
        IChainDefinition SkipSummaryLinks(bool skip);

        /// <summary>
        /// Sets skipEmptyLinks.
        /// </summary>
        /// <param name="skip">Skip.</param>
        /// <returns>Chain definition.</returns>
        IChainDefinition SkipEmptyLinks(bool skip);

        /// <summary>
        /// Sets service name.
        /// </summary>
        /// <param name="service">Service name.</param>
        /// <returns>Chain definition.</returns>
        IChainDefinition Service(string service);

        /// <summary>
        /// Sets closure.
        /// </summary>
        /// <remarks>
        /// The closure is not sent to the server but can be used in a callback.
        /// </remarks>
        /// <param name="closure">Closure.</param>
        /// <returns>Chain definition.</returns>
        IChainDefinition Closure(object closure);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Chains response.</returns>
        IChainResponse GetData(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Chains response.</returns>
        IChainResponse GetData(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Chains response.</returns>
        IChainResponse GetData(Action<IChainResponse, IChainsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Chains response.</returns>
        IChainResponse GetData(ISession session, Action<IChainResponse, IChainsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Chains response.</returns>
        Task<IChainResponse> GetDataAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Chains response.</returns>
        Task<IChainResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Chains response.</returns>
        Task<IChainResponse> GetDataAsync(Action<IChainResponse, IChainsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Chains response.</returns>
        Task<IChainResponse> GetDataAsync(ISession session, Action<IChainResponse, IChainsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets stream.
        /// </summary>
        /// <returns>Chains stream.</returns>
        IChainStream GetStream();

        /// <summary>
        /// Gets stream using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <returns>Chains stream.</returns>
        IChainStream GetStream(ISession session);

        /// <summary>
        /// Definition parameters.
        /// </summary>
        IChainsDefinitionParams Properties { get; }
    }
}
