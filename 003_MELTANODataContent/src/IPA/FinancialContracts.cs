using System;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;



namespace MELTANO.Data.Content.IPA
{
    /// <summary>
    /// FinancialContracts namespace contains all related object to request FinancialContracts data from LDP.
    /// </summary>
    public static class FinancialContracts
    {
        /// <summary>
        /// Create the definition of the request.
        /// </summary>
        /// <param name="request">(Optionally) A complete raw request can be provided into the definition</param>
        /// <returns><see cref="IFinancialContractsDefinition"/></returns>
        public static IFinancialContractsDefinition Definition(JObject request = null) => new FinancialContractsDefinition(request);

        /// <summary>
        /// output field type.
        /// </summary>
        public enum Output
        {
            /// <summary>
            /// Friendly names are:
            /// requested outputs
            /// </summary>
            Headers,

            /// <summary>
            /// Combined with respective universe
            /// </summary>
            Data,

            /// <summary>
            /// OK/Error
            /// </summary>
            Statuses
        }
        /// <summary>
        /// Buy Sell
        /// </summary>
        public enum BuySell
        {
            /// <summary>
            /// Option Buy position with a long payoff
            /// </summary>
            Buy,

            /// <summary>
            /// Option Sell position with a short payoff
            /// </summary>
            Sell
        }

        /// <summary>
        /// Call Put
        /// </summary>
        public enum CallPut
        {
            /// <summary>
            /// Option Call Strategy
            /// </summary>
            Call,

            /// <summary>
            /// Option Put Strategy
            /// </summary>
            Put
        }
    }

    /// <summary>
    /// This defines parameters of FinancialContracts Request
    /// </summary>
    public interface IFinancialContractsDefinitionParams
    {
        /// <summary>
        /// Complete Native request
        /// </summary>
        JObject NativeRequestParams { get; }

        /// <summary>
        /// Closure
        /// </summary>
        object Closure { get; }
    }

    /// <summary>
    /// IFinancialContractsDefinition defines operations to request data.
    /// </summary>
    public interface IFinancialContractsDefinition
    {
        /// <summary>
        /// Define FinancialContracts parameters.
        /// See <see cref="IFinancialContractsDefinitionParams" /> for more information.
        /// </summary>
        IFinancialContractsDefinitionParams Properties { get; }

        /// <summary>
        /// Complete native request passed in constructor
        /// </summary>
        /// <param name="request"></param>
        /// <returns><see cref="IFinancialContractsDefinition"/></returns>
        IFinancialContractsDefinition NativeRequestParams(JObject request);

        /// <summary>
        /// Custom information object returned to the response.
        /// </summary>
        /// <param name="closure">
        /// Custom information object returned to the response.
        /// </param>
        /// <returns><see cref="IFinancialContractsDefinition"/></returns>
        IFinancialContractsDefinition Closure(object closure);

        /// <summary>
        /// Get data.
        /// </summary>
        /// <param name="cancellationToken">The CancellationToken to cancel the request.</param>
        /// <returns><see cref="IDataSetResponse"/></returns>
        IDataSetResponse GetData(CancellationToken cancellationToken = default);

        /// <summary>
        /// Get data.
        /// </summary>
        /// <param name="session">The custom session.</param>
        /// <param name="cancellationToken">The CancellationToken to cancel the request.</param>
        /// <returns><see cref="IDataSetResponse"/></returns>
        IDataSetResponse GetData(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get data.
        /// </summary>
        /// <param name="cb">The asynchronous callback delegate.</param>
        /// <param name="cancellationToken">The CancellationToken to cancel the request.</param>
        /// <exception cref="MELTANO.Data.Core.Exceptions.AttributeException">AttributeException</exception>
        /// <exception cref="MELTANO.Data.Core.Exceptions.AttributeException">AttributeNoSessionException</exception>
        IDataSetResponse GetData(Action<IDataSetResponse, IFinancialContractsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get data.
        /// </summary>
        /// <param name="session">The custom session.</param>
        /// <param name="cb">The asynchronous callback delegate.</param>
        /// <param name="cancellationToken">The CancellationToken to cancel the request.</param>
        /// <exception cref="MELTANO.Data.Core.Exceptions.AttributeException">AttributeException</exception>
        /// <exception cref="MELTANO.Data.Core.Exceptions.AttributeException">AttributeNoSessionException</exception>
        IDataSetResponse GetData(ISession session, Action<IDataSetResponse, IFinancialContractsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get data async.
        /// </summary>
        /// <param name="cancellationToken">The CancellationToken to cancel the request.</param>
        /// <exception cref="MELTANO.Data.Core.Exceptions.AttributeException">AttributeException</exception>
        /// <exception cref="MELTANO.Data.Core.Exceptions.AttributeException">AttributeNoSessionException</exception>
        Task<IDataSetResponse> GetDataAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Get data async.
        /// </summary>
        /// <param name="session">The custom session.</param>
        /// <param name="cancellationToken">The CancellationToken to cancel the request.</param>
        /// <exception cref="MELTANO.Data.Core.Exceptions.AttributeException">AttributeException</exception>
        /// <exception cref="MELTANO.Data.Core.Exceptions.AttributeException">AttributeNoSessionException</exception>
        Task<IDataSetResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get data async. You can provide a Microsoft.Extensions.Logging.ILogger to log information from the request.
        /// </summary>
        /// <param name="cb">The asynchronous callback delegate.</param>
        /// <param name="cancellationToken">The CancellationToken to cancel the request.</param>
        /// <exception cref="MELTANO.Data.Core.Exceptions.AttributeException">AttributeException</exception>
        Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, IFinancialContractsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get data async. You can provide a Microsoft.Extensions.Logging.ILogger to log information from the request.
        /// </summary>
        /// <param name="session">The custom session.</param>
        /// <param name="cb">The asynchronous callback delegate.</param>
        /// <param name="cancellationToken">The CancellationToken to cancel the request.</param>
        /// <exception cref="MELTANO.Data.Core.Exceptions.AttributeException">AttributeException</exception>
        /// <exception cref="MELTANO.Data.Core.Exceptions.AttributeException">AttributeNoSessionException</exception>
        Task<IDataSetResponse> GetDataAsync(ISession session, Action<IDataSetResponse, IFinancialContractsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get streaming.
        /// </summary>
        IFinancialContractsStream GetStream();

        /// <summary>
        /// Get streaming.
        /// </summary>
        /// <param name="session">The custom session.</param>
        IFinancialContractsStream GetStream(ISession session);
    }

    /// <summary>
    /// The Params instance is shared by every GetData call and every stream created from this
    /// definition.
    /// </summary>
    internal class FinancialContractsDefinition : IFinancialContractsDefinition
    {
        /// <summary>
        /// Params is a class and is handed out by reference, both to Properties and to
        /// FinancialContractsStream. Later changes to this definition are seen by those holders.
        /// </summary>
        private Params RequestParams { get; set; } = new Params();

        /// <summary>
        /// This is filled from the first session that requests data and then cached. Later calls
        /// with a different session reuse that first session's config.
        /// </summary>
        JToken _dataConfig;

        public FinancialContractsDefinition(JObject request)
        {
            // A null request is accepted and is not checked here. The stream reads it through
            // null-conditional lookups, except in Fields.
            RequestParams.NativeRequestParams = request;
        }

        public IFinancialContractsDefinitionParams Properties => RequestParams;

        /// <inheritdoc/>
        public IFinancialContractsDefinition NativeRequestParams(JObject request)
        {
            // This replaces the whole request and does not merge it. The caller's JObject is kept
            // by reference, so editing it afterwards changes what is sent.
            RequestParams.NativeRequestParams = request;
            return this;
        }

        /// <inheritdoc/>
        public IFinancialContractsDefinition Closure(object closure)
        {
            // The closure is attached to the endpoint definition on each request.
            RequestParams.Closure = closure;
            return this;
        }

        /// <inheritdoc/>
            public IDataSetResponse GetData(CancellationToken cancellationToken = default)

        {
            // The synchronous overloads block on the async path. GetAwaiter().GetResult() rethrows
            // the original exception rather than an AggregateException.
            return GetDataAsync(cancellationToken).GetAwaiter().GetResult();
        }

        /// <inheritdoc/>
        public IDataSetResponse GetData(ISession session, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();
        }

        /// <inheritdoc/>
        public IDataSetResponse GetData(Action<IDataSetResponse, IFinancialContractsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            // Session.DefaultSession goes through the same null check in GetDataAsync as an
            // explicit session does.
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();
        }

        /// <inheritdoc/>
        public IDataSetResponse GetData(ISession session, Action<IDataSetResponse, IFinancialContractsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();
        }

        /// <inheritdoc/>
        public Task<IDataSetResponse> GetDataAsync(CancellationToken cancellationToken = default) => GetDataAsync(Session.DefaultSession, null, cancellationToken);

        /// <inheritdoc/>
        public Task<IDataSetResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default) => GetDataAsync(session, null, cancellationToken);

        /// <inheritdoc/>
        public Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, IFinancialContractsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default) => GetDataAsync(Session.DefaultSession, cb, cancellationToken);

        /// <inheritdoc/>
        public Task<IDataSetResponse> GetDataAsync(ISession session, Action<IDataSetResponse, IFinancialContractsDefinitionParams, ISession> cb, CancellationToken cancellationToken = default)
        {

            // The session is checked before the config lookup, because that lookup goes through
            // session.ConfigDb.
            if (session == null)
                throw new ArgumentNullException(nameof(session), "GetDataAsync invalid parameter.");

            // The config is looked up lazily, once per definition, and then cached.
            if (_dataConfig == null)
                _dataConfig = session.ConfigDb.ApiParam("data.quantitative-analytics-financial-contracts.data");

            return DataSetResponse.ProcessResponseAsync(session, RequestParams, cb, _dataConfig, cancellationToken);
        }

        /// <inheritdoc/>
        public IFinancialContractsStream GetStream()
        {
            return GetStream(Session.DefaultSession);
        }

        /// <inheritdoc/>
        public IFinancialContractsStream GetStream(ISession session)
        {
            // The same null check applies here, including when the session comes from GetStream().
            if (session == null)
                throw new ArgumentNullException(nameof(session), "GetStream invalid parameter.");


            // The stream receives the live Params, not a snapshot. A request replaced before Open
            // is what the stream subscribes with.
            return new FinancialContractsStream(session, RequestParams);
        }

        /// <summary>
        /// Params implements IDataAccessor next to the public params interface, so the object
        /// holding the request can also issue it.
        /// </summary>
        internal class Params : IDataAccessor, IFinancialContractsDefinitionParams
        {
            /// <inheritdoc/>
            public JObject NativeRequestParams { get; set; }

            /// <inheritdoc/>
            public object Closure { get; set; }

            /// <summary>
            /// This is overwritten on every call and only keeps the most recently built endpoint
            /// definition.
            /// </summary>
            private IEndpointDefinition EndpointDefinition { get; set; }

            /// <inheritdoc/>
            public Task<IEndpointResponse> GetDataAsync(ISession session, CancellationToken cancellationToken= default)
            {
                // A fresh POST definition is built per call against the given session, so nothing
                // carries over from an earlier call.
                EndpointDefinition = EndpointRequest.Definition(session, "data.quantitative-analytics-financial-contracts", "financial-contracts.sync")
                .Method(EndpointRequest.Method.POST);

                // The raw NativeRequestParams is the whole body. Nothing from the typed option or
                // bond builders is added here.
                EndpointDefinition.BodyParameters(NativeRequestParams, false);
                EndpointDefinition.Closure(Closure);

                return EndpointDefinition.GetDataAsync(session, cancellationToken);
            }

        }
    }
}
