/*
 * Interface for a fluent builder of an HTTP endpoint request that is sent through a session. Each
 * setter returns the definition itself so calls can be chained, and the collected values can be
 * read back through Properties. GetData blocks until the response arrives and GetDataAsync returns
 * it as a task. The callback overloads pass the response, the definition's collected values and
 * the session used.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Delivery.Request
{
    /// <summary>
    /// Fluent definition of an HTTP endpoint request made through a session.
    /// </summary>
    public interface IEndpointDefinition
    {
        /// <summary>
        /// Read-only view of everything set so far, including the query, header, path and body
        /// values.
        /// </summary>
        IEndpointDefinitionParams Properties { get; }

        IEndpointDefinition Url(string url);

        IEndpointDefinition Uri(Uri uri);

        IEndpointDefinition Method(EndpointRequest.Method method);

        /// <summary>
        /// Query values are kept in Properties as a list per key, so one key can carry several
        /// values.
        /// </summary>
        IEndpointDefinition QueryParameter(string key, string value);

        IEndpointDefinition BodyParameter(string key, string value);

        IEndpointDefinition BodyParameter(string key, int value);

        IEndpointDefinition BodyParameter(string key, double value);

        IEndpointDefinition BodyParameter(string key, bool value);

        /// <summary>
        /// Header values are also kept as a list per key in Properties.
        /// </summary>
        IEndpointDefinition HeaderParameter(string key, string value);

        /// <summary>
        /// Replaces the "{key}" placeholder of the URL with the value.
        /// </summary>
        IEndpointDefinition PathParameter(string key, string value);

        /// <summary>
        /// Appends the value as a trailing path segment.
        /// </summary>
        IEndpointDefinition PathParameter(string value);

        IEndpointDefinition BodyParameters(JObject parameters, bool merge = false);

        /// <summary>
        /// Any caller object can go here; it is exposed again as Properties.Closure, which reaches
        /// the callback through its params argument.
        /// </summary>
        IEndpointDefinition Closure(object closure);

        IEndpointResponse GetData(CancellationToken cancellationToken = default);

        IEndpointResponse GetData(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// The callback gets the response, this definition's Properties and the session the request
        /// went through.
        /// </summary>
        IEndpointResponse GetData(Action<IEndpointResponse, IEndpointDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        IEndpointResponse GetData(ISession session, Action<IEndpointResponse, IEndpointDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        Task<IEndpointResponse> GetDataAsync(CancellationToken cancellationToken = default);

        Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default);

        Task<IEndpointResponse> GetDataAsync(Action<IEndpointResponse, IEndpointDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        Task<IEndpointResponse> GetDataAsync(ISession session, Action<IEndpointResponse, IEndpointDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);
    }
}
