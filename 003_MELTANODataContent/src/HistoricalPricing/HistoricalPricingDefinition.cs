/*
 * Provides the shared base for the historical pricing builders. TRequest is both the IDataAccessor
 * that sends the request and the TParams view callers read. Its new() constraint lets the base
 * create the one instance each definition uses. Every GetData and GetDataAsync overload ends in
 * the four-argument GetDataAsync. That overload checks the session and passes the instance to
 * HistoricalPricing.ProcessResponseAsync. HistoricalPricingParams holds the values all views take,
 * and its Window method adds them as query parameters for the subclasses.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Content.Data;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.HistoricalPricing
{
    /// <summary>
    /// What the historical pricing definitions share: their Params and the GetData/GetDataAsync
    /// overloads, all ending in HistoricalPricing.ProcessResponseAsync (default session when none given).
    /// </summary>
    internal abstract class HistoricalPricingDefinition<TParams, TRequest>
        where TParams : class
        where TRequest : IDataAccessor, TParams, new()
    {
        /// <summary>
        /// Created once per definition; Properties returns the same object typed as TParams, so
        /// reads see later setter calls.
        /// </summary>
        protected TRequest RequestParams { get; } = new TRequest();

        public TParams Properties => RequestParams;

        /// <summary>
        /// The synchronous overloads block the calling thread on the asynchronous path.
        /// </summary>
        public IDataSetResponse GetData(CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, null, cancellationToken).GetAwaiter().GetResult();
        }

        public IDataSetResponse GetData(ISession session, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, null, cancellationToken).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The callback may be null; the overloads without one pass null.
        /// </summary>
        public IDataSetResponse GetData(Action<IDataSetResponse, TParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public IDataSetResponse GetData(ISession session, Action<IDataSetResponse, TParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, cb, cancellationToken).GetAwaiter().GetResult();
        }

        public Task<IDataSetResponse> GetDataAsync(CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, null, cancellationToken);
        }

        public Task<IDataSetResponse> GetDataAsync(ISession session, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(session, null, cancellationToken);
        }

        public Task<IDataSetResponse> GetDataAsync(Action<IDataSetResponse, TParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            return GetDataAsync(Session.DefaultSession, cb, cancellationToken);
        }

        public Task<IDataSetResponse> GetDataAsync(ISession session, Action<IDataSetResponse, TParams, ISession> cb, CancellationToken cancellationToken = default)
        {
            // Checked before any request is built, so a null session throws ArgumentNullException.
            if (session is null)
                throw new ArgumentNullException(nameof(session), "GetDataAsync invalid parameter.");

            return HistoricalPricing.ProcessResponseAsync(session, RequestParams, cb, cancellationToken);
        }

        /// <summary>
        /// The text comes from each Params class's own ToString.
        /// </summary>
        public override string ToString() => RequestParams.ToString();
    }

    /// <summary>
    /// The parameters every historical pricing view takes, and the query parameters of its window.
    /// </summary>
    internal abstract class HistoricalPricingParams
    {
        /// <summary>
        /// Sent as the "fields" query parameter.
        /// </summary>
        public string[] View { get; internal set; }
        public string StartDate { get; internal set; }
        public string EndDate { get; internal set; }
        public Events.Adjustments[] Adjustments { get; internal set; }
        public HistoricalPricing.Sessions[] Sessions { get; internal set; }
        /// <summary>
        /// Window does not add this value; each Params class adds "qos" itself.
        /// </summary>
        public HistoricalPricing.Qos? Qos { get; internal set; }
        /// <summary>
        /// Added by HistoricalPricingRequest.GetDataAsync after all other parameters.
        /// </summary>
        public JObject ExtendedParams { get; internal set; }
        public object Closure { get; internal set; }

        /// <summary>
        /// The caller supplies count as text: MaxCount for events, "1" for a single event. Array
        /// values are comma-joined by name, so Adjustments exchangeCorrection and CCH give
        /// adjustments=exchangeCorrection,CCH. A null array leaves its parameter out.
        /// </summary>
        protected IEndpointDefinition Window(IEndpointDefinition definition, string count)
        {
            return definition
                .QueryParameter("start", StartDate)
                .QueryParameter("end", EndDate)
                .QueryParameter("count", count)
                .QueryParameter("fields", HistoricalPricingRequest.Join(View))
                .QueryParameter("adjustments", HistoricalPricingRequest.Join(Adjustments))
                .QueryParameter("sessions", HistoricalPricingRequest.Join(Sessions));
        }
    }
}
