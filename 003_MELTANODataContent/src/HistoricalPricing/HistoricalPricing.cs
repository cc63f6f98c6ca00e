using MELTANO.Data.Content.Data;
using MELTANO.Data.Content.HistoricalPricing.TSI;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using MELTANO.Data.Delivery.Stream;
using Newtonsoft.Json.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MELTANO.Data.Content.HistoricalPricing
{
    /// <summary>
    /// Historical Pricing allows users to retrieve historical end of day, summaries, intraday and tick history data for interday and intraday riverside instruments.
    /// </summary>
    public static class HistoricalPricing
    {
        /// <summary> Specifies the quality of the data </summary>
        public enum Qos
        {
            /// <summary> Response contains delayed data </summary>
            delayed
        }

        /// <summary> Specifies the trading session from which the data should be retrieved </summary>
        public enum Sessions
        {
            /// <summary> Pre Market session </summary>
            pre,
            /// <summary> Normal Market session </summary>
            normal,
            /// <summary> Post Market session </summary>
            post
        }
        /// <summary>
        /// Loaded from the session config on the first response and then reused for all sessions;
        /// concurrent first calls may each load it.
        /// </summary>
        private static JToken _dataConfig;

        internal static async Task<IDataSetResponse> ProcessResponseAsync<T>(ISession session, IDataAccessor accessor,
            Action<IDataSetResponse, T, ISession> cb, CancellationToken cancellationToken) where T : class
        {
            // The response is awaited before the config check, so GetDataConfig returns null until
            // a first reply has arrived.
            IEndpointResponse response = await accessor.GetDataAsync(session, cancellationToken).ConfigureAwait(false);
            if (_dataConfig == null)
            {
                _dataConfig = session.ConfigDb.ApiParam("data.historical-pricing.data");
            }
            var dataSetResponse = new DataSetResponse(_dataConfig, new HistoricalPricingResponseMsg(response));
            // The accessor is passed as T via "as", so the callback receives null when the
            // accessor is not a T.
            cb?.Invoke(dataSetResponse, accessor as T, session);
            return dataSetResponse;
        }

        /// <summary>
        /// Used by EventsSummarizer to build event data sets with the same config as request
        /// responses.
        /// </summary>
        internal static JToken GetDataConfig()
        {
            return _dataConfig;
        }
    }
}
