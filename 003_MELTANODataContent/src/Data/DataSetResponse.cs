using System;
using System.Threading;
using System.Threading.Tasks;

using MELTANO.Data.Core;

using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Content.Data
{
    /// <summary>
    /// The reply of a data set request: the HTTP outcome of the endpoint response and the data set
    /// parsed from it. Data is built even for a failed reply (then it has no records and Raw is the
    /// error body).
    /// </summary>
    internal class DataSetResponse : IDataSetResponse
    {
        public DataSetResponse(JToken dataConfig, IDataSetResponseMsg responseMsg)
        {
            IsSuccess = responseMsg.Response.IsSuccess;
            HttpStatus = responseMsg.Response.HttpStatus;
            HttpHeaders = responseMsg.Response.HttpHeaders;
            Data = new DataSet(dataConfig, responseMsg);
        }

        public IDataSet Data { get; }
        public JObject HttpStatus { get; }
        public JToken HttpHeaders { get; }
        public bool IsSuccess { get; }

        /// <summary>
        /// Sends the accessor's request, parses a platform data set reply and calls cb. The accessor
        /// is passed to cb as T, so cb gets null if the accessor is not a T.
        /// </summary>
        internal static async Task<IDataSetResponse> ProcessResponseAsync<T>(ISession session, IDataAccessor accessor,
            Action<IDataSetResponse, T, ISession> cb, JToken dataConfig, CancellationToken cancellationToken) where T : class
        {
            var response = await accessor.GetDataAsync(session, cancellationToken).ConfigureAwait(false);
            var dataSetResponse = new DataSetResponse(dataConfig, new DataSetResponseMsg(response));
            cb?.Invoke(dataSetResponse, accessor as T, session);
            return dataSetResponse;
        }
    }
}
