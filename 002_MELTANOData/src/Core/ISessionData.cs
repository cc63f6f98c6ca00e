/*
 * Data-request side of a session. It maps a URL string or Uri, optionally with a data path, onto
 * an endpoint Uri, then sends HTTP requests that yield an IEndpointResponse.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MELTANO.Data.Delivery.Request;

namespace MELTANO.Data.Core
{
    internal interface ISessionData
    {
        void DataSessionReady(Action<string> dataDelegate);

        Uri MapEndpoint(string url, string? dataPath = null);

        Uri MapEndpoint(Uri uri, string? dataPath = null);

        Task<IEndpointResponse> HttpRequestAsync(Uri uri, HttpMethod method, HttpContent? content, IDictionary<string, List<string>>? header, CancellationToken cancellationToken);
    }
}
