using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace MELTANO.Data.Core
{
    /// <summary>
    /// One entry of the "services" array returned by streaming discovery.
    /// </summary>
    internal class StreamingEndpoint : IStreamingEndpoint
    {
        [JsonProperty("port")]
        public string Port { get; set; }

        [JsonProperty("transport")]
        public string Transport { get; set; }

        [JsonProperty("endpoint")]
        public string Endpoint { get; set; }

        [JsonProperty("provider")]
        public string Provider { get; set; }

        [JsonProperty("location")]
        public string[] Location { get; set; }

        [JsonProperty("dataFormat")]
        public string[] DataFormat { get; set; }
    }

    /// <summary>
    /// Sends discovery requests through the given client.
    /// </summary>
    internal class StreamingEndpointProvider : IStreamingEndpointProvider
    {
        public Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request)
        {
            return client.SendAsync(request);
        }
    }
}
