/*
 * Thin HttpClient wrappers for talking to a proxy: a GET for status and a POST of the JSON
 * handshake request as UTF-8 "application/json". Responses are returned as-is for the caller to
 * read and dispose.
 */
using Newtonsoft.Json.Linq;

using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MELTANO.Data.Core
{
    internal class ProxyHandler : IProxyHandler
    {
        public Task<HttpResponseMessage> GetStatusAsync(HttpClient client, System.Uri endpoint, CancellationToken token = default)
        {
            return client.GetAsync(endpoint, token);
        }

        public Task<HttpResponseMessage> GetHandshakeAsync(HttpClient client, System.Uri endpoint, JObject request, CancellationToken token = default)
        {
            var content = new StringContent(request.ToString(), Encoding.UTF8, "application/json");

            return client.PostAsync(endpoint, content, token);
        }
    }
}
