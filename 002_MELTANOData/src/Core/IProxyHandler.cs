/*
 * Contract for a status request and a JSON handshake request to an endpoint. Both go through a
 * caller-supplied HttpClient and can be cancelled.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MELTANO.Data.Core
{
    internal interface IProxyHandler
    {
        Task<HttpResponseMessage> GetStatusAsync(HttpClient client, Uri endpoint, CancellationToken token = default);
        Task<HttpResponseMessage> GetHandshakeAsync(HttpClient client, Uri endpoint, JObject request, CancellationToken token = default);
    }
}
