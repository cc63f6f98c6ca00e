// Stand-in for the data platform server's shared state: the ports it listens on, its data files,
// the tokens it has issued, the live market, and the WebSocket sub-protocols it speaks.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    /// <summary>
    /// One per running server (a singleton in its DI container), so several servers can run in
    /// one test process.
    /// </summary>
    public sealed class ServerState
    {
        private readonly ConcurrentDictionary<string, JToken> _files = new ConcurrentDictionary<string, JToken>();

        public ServerState(string dataDir)
        {
            DataDir = Path.GetFullPath(dataDir);
            Market = new Market(this);
        }

        public string DataDir { get; }
        public int HttpPort { get; internal set; }
        /// <summary>-1 when HTTPS is off.</summary>
        public int HttpsPort { get; internal set; } = -1;
        public string PortFile { get; internal set; }

        public TokenStore Tokens { get; } = new TokenStore();
        public Market Market { get; }

        /// <summary>App keys that completed the desktop proxy handshake.</summary>
        public ConcurrentDictionary<string, DateTime> HandshakenAppKeys { get; } = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// WebSocket handlers by sub-protocol ("tr_json2", later "rdp_streaming"). /WebSocket picks the
        /// first sub-protocol the client offers that has a handler here.
        /// </summary>
        public ConcurrentDictionary<string, Func<HttpContext, WebSocket, Task>> WebSocketProtocols { get; } =
            new ConcurrentDictionary<string, Func<HttpContext, WebSocket, Task>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A data file under the data folder, parsed once (dates kept as strings) and shared by all
        /// callers: read it, do not modify it (DeepClone first). Returns null
        /// when the file does not exist.
        /// </summary>
        public JToken Data(string fileName)
        {
            return _files.GetOrAdd(fileName, name =>
            {
                var path = Path.Combine(DataDir, name);
                if (!File.Exists(path))
                {
                    return null;
                }
                using var reader = new JsonTextReader(new StreamReader(path)) { DateParseHandling = DateParseHandling.None };
                return JToken.ReadFrom(reader);
            });
        }
    }

    /// <summary>
    /// JSON replies through Newtonsoft, as the platform answers.
    /// </summary>
    public static class Reply
    {
        public static IResult Json(JToken body, int status = StatusCodes.Status200OK)
        {
            return Results.Text(body.ToString(Formatting.None), "application/json", System.Text.Encoding.UTF8, status);
        }

        /// <summary>
        /// The platform's REST error shape: {"error":{"id","code","message","status"}}.
        /// </summary>
        public static IResult Error(int status, string message)
        {
            return Json(new JObject
            {
                ["error"] = new JObject
                {
                    ["id"] = Guid.NewGuid().ToString(),
                    ["code"] = status.ToString(),
                    ["message"] = message,
                    ["status"] = ReasonPhrases(status)
                }
            }, status);
        }

        private static string ReasonPhrases(int status) => Microsoft.AspNetCore.WebUtilities.ReasonPhrases.GetReasonPhrase(status);

        /// <summary>Reads a request body as JSON; null when empty or not JSON.</summary>
        public static async Task<JToken> ReadJsonAsync(HttpRequest request)
        {
            using var reader = new StreamReader(request.Body);
            var text = await reader.ReadToEndAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            try
            {
                return JToken.Parse(text);
            }
            catch (JsonReaderException)
            {
                return null;
            }
        }
    }
}
