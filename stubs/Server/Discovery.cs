// Stand-in for the data platform's streaming service discovery: which WebSocket endpoints serve a
// streaming API (OMM pricing with tr_json2, quantitative analytics with rdp_streaming).
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    public static class Discovery
    {
        public static void Map(IEndpointRouteBuilder app)
        {
            foreach (var (path, format) in new[]
            {
                ("/streaming/pricing/v1", "tr_json2"),
                ("/streaming/quantitative-analytics/v1", "rdp_streaming")
            })
            {
                // Routing ignores a trailing slash, so this serves ".../v1/" as well.
                app.MapGet(path, (HttpContext ctx, ServerState state) => Services(ctx, state, format)).RequireBearer();
            }
        }

        /// <summary>
        /// Direct calls get the wss:// endpoint on the HTTPS port. Calls through the desktop proxy
        /// get the proxy's own (plain) port, as the desktop app relays the stream.
        /// </summary>
        private static IResult Services(HttpContext ctx, ServerState state, string format)
        {
            var services = new JArray();
            int port = Proxy.IsProxyRequest(ctx) ? state.HttpPort : state.HttpsPort;
            // Two zones, each its own host name for the same listener (the certificate covers both),
            // so a configured location picks one of them.
            // Through the proxy only "localhost" (the desktop client strips it to keep the port).
            var hosts = new[] { ("localhost", "us-east-1a"), ("127.0.0.1", "us-east-1b") };
            foreach (var (host, zone) in port <= 0 ? hosts.Take(0) : Proxy.IsProxyRequest(ctx) ? hosts.Take(1) : hosts)
            {
                services.Add(new JObject
                {
                    ["endpoint"] = $"{host}:{port}",
                    ["port"] = port,
                    ["transport"] = "websocket",
                    ["provider"] = "aws",
                    ["location"] = new JArray(zone),
                    ["dataFormat"] = new JArray(format)
                });
            }
            return Reply.Json(new JObject { ["services"] = services });
        }
    }
}
