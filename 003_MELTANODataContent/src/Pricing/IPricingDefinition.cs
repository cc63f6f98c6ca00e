using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.Pricing
{
    /// <summary>
    /// Pricing definition interface.
    /// </summary>
    public interface IPricingDefinition
    {
        /// <summary>
        /// Sets instrument universe.
        /// </summary>
        /// <param name="universe">The instrument universe to retrive data.</param>
        /// <returns>Pricing definition.</returns>
        IPricingDefinition Universe(params string[] universe);

        /// <summary>
        /// Sets instrument universe.
        /// </summary>
        /// <param name="universe">Instrument universe to retrive data.</param>
        /// <returns>Pricing definition.</returns>
        IPricingDefinition Universe(IEnumerable<string> universe);

        /// <summary>
        /// Sets service name.
        /// </summary>
        /// <param name="service">Service name.</param>
        /// <returns>Pricing definition.</returns>
        IPricingDefinition Service(string service);

        /// <summary>
        /// Sets the list of field required to retrieve given instrument.
        /// </summary>
        /// <remarks>
        /// When the list is empty or not provided, the content manager will return all available fields for the given instrument.
        /// </remarks>
        /// <param name="fields">The fields to retrive data.</param>
        /// <returns>Pricing definition.</returns>
        IPricingDefinition Fields(params string[] fields);

        /// <summary>
        /// Sets the list of field required to retrieve given instrument.
        /// </summary>
        /// <remarks>
        /// When the list is empty or not provided, the content manager will return all available fields for the given instrument.
        /// </remarks>
        /// <param name="fields">Fields to retrive data.</param>
        /// <returns>Pricing definition.</returns>
        IPricingDefinition Fields(IEnumerable<string> fields);

        /// <summary>
        /// Sets The extended paramater passed with: key and object themselve.
        /// Since a key can be associated with various info, that's why the it uses a JSON object.
        /// </summary>
        /// <param name="extendedParams">The extended parameter.</param>
        /// <returns>Pricing definition.</returns>
        IPricingDefinition ExtendedParams(JObject extendedParams);

        /// <summary>
        /// Sets closure.
        /// </summary>
        /// <remarks>
        /// Closure is not send to the server but can be used in a callback.
        /// </remarks>
        /// <param name="closure">Closure.</param>
        /// <returns>Pricing definition.</returns>
        IPricingDefinition Closure(object closure);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Snapshot response.</returns>
        IPricingResponse GetData(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Snapshot response.</returns>
        IPricingResponse GetData(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Snapshot response.</returns>
        IPricingResponse GetData(Action<IPricingResponse, IPricingDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Snapshot response.</returns>
        IPricingResponse GetData(ISession session, Action<IPricingResponse, IPricingDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Snapshot response.</returns>
        Task<IPricingResponse> GetDataAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Snapshot response.</returns>
        Task<IPricingResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Snapshot response.</returns>
        Task<IPricingResponse> GetDataAsync(Action<IPricingResponse, IPricingDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets data.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <param name="cb">User callback. <see cref="EndpointRequest{TResponsePayload,TResult,TData}.UserCallback"/>.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Snapshot response.</returns>
        Task<IPricingResponse> GetDataAsync(ISession session, Action<IPricingResponse, IPricingDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets stream.
        /// </summary>
        /// <returns>Pricing stream.</returns>
        IPricingStream GetStream();

        /// <summary>
        /// Gets stream using specified session.
        /// </summary>
        /// <param name="session">Session.</param>
        /// <returns>Pricing stream.</returns>
        IPricingStream GetStream(ISession session);

        /// <summary>
        /// Definition parameters.
        /// </summary>
        IPricingDefinitionParams Properties { get; }
    }
}
