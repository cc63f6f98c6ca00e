// Stand-in for the Workspace desktop app's local API proxy: GET /api/status, POST /api/handshake
// (issues a token for an app key), and the data path /api/rdp/<api path>, which reaches the same
// endpoint handlers as the platform path /<api path> (REST, streaming discovery and /WebSocket).
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    public static class Proxy
    {
        public const string DataPath = "/api/rdp";
        private const string ItemKey = "standin.proxy";
        private const double DefaultHandshakeExpiresIn = 600;

        /// <summary>
        /// Rewrites /api/rdp/X to /X before routing and marks the request as coming through the
        /// proxy. Register before UseRouting.
        /// </summary>
        public static void UseDataPath(IApplicationBuilder app)
        {
            app.Use(next => ctx =>
            {
                if (ctx.Request.Path.StartsWithSegments(DataPath, StringComparison.OrdinalIgnoreCase, out var rest))
                {
                    ctx.Items[ItemKey] = true;
                    ctx.Request.PathBase = ctx.Request.PathBase.Add(DataPath);
                    ctx.Request.Path = rest.HasValue ? rest : "/";
                }
                return next(ctx);
            });
        }

        public static bool IsProxyRequest(HttpContext ctx) => ctx.Items.ContainsKey(ItemKey);

        /// <summary>
        /// A request through the proxy that names (x-tr-applicationid) an app key which completed the
        /// handshake is authorized as that app key.
        /// </summary>
        public static TokenInfo AppKeyInfo(HttpContext ctx, ServerState state)
        {
            string appKey = ctx.Request.Headers["x-tr-applicationid"];
            if (!string.IsNullOrEmpty(appKey) && state.HandshakenAppKeys.ContainsKey(appKey))
            {
                return new TokenInfo { Subject = appKey, Grant = "handshake", ExpiresUtc = DateTime.MaxValue };
            }
            return null;
        }

        public static void Map(IEndpointRouteBuilder app)
        {
            app.MapGet("/api/status", () => Reply.Json(new JObject
            {
                ["statusCode"] = "ST_PROXY_READY",
                ["version"] = typeof(Proxy).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            }));

            app.MapPost("/api/handshake", HandshakeAsync);
        }

        /// <summary>
        /// Body {"AppKey", "AppScope", "ApiVersion", "LibraryName", "LibraryVersion"} (names matched
        /// without case; the app key may also come in x-tr-applicationid). Answers
        /// {"access_token", "expires_in", "token_type"} for a registered app key.
        /// </summary>
        private static async Task<IResult> HandshakeAsync(HttpContext ctx, ServerState state)
        {
            var body = await Reply.ReadJsonAsync(ctx.Request).ConfigureAwait(false) as JObject;
            if (body == null)
            {
                return Reply.Error(StatusCodes.Status400BadRequest, "The handshake body must be a JSON object");
            }
            string Field(string name) => (string)body.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;

            var appKey = Field("AppKey") ?? (string)ctx.Request.Headers["x-tr-applicationid"];
            if (string.IsNullOrEmpty(appKey))
            {
                return Reply.Error(StatusCodes.Status400BadRequest, "AppKey is required");
            }
            var clients = state.Data("clients.json") as JObject ?? new JObject();
            if (!Auth.IsAppKey(clients, appKey))
            {
                return Reply.Error(StatusCodes.Status401Unauthorized, $"Invalid application key: {appKey}");
            }

            var expiresIn = (double?)clients["handshake"]?["expires_in"] ?? DefaultHandshakeExpiresIn;
            var token = state.Tokens.Issue(appKey, "handshake", Field("AppScope") ?? "trapi", expiresIn);
            state.HandshakenAppKeys[appKey] = DateTime.UtcNow;
            return Reply.Json(new JObject
            {
                ["access_token"] = token.Token,
                ["expires_in"] = (long)expiresIn,
                ["token_type"] = "bearer"
            });
        }
    }
}
