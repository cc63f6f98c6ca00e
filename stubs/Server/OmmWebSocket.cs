// Stand-in for the data platform's OMM streaming server (WebSocket sub-protocol tr_json2): Login
// (token on the cloud path, user name/position on a deployed host), item requests routed by Domain
// (single or batch Key.Name, View), Close, Ping/Pong, and Updates from the market. Frames are JSON
// arrays of messages.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    /// <summary>An item request after batch expansion: one name, its own stream ID.</summary>
    public sealed class OmmRequest
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Domain { get; set; }
        public string Service { get; set; }
        public bool Streaming { get; set; }
        /// <summary>Field names of View, or null for all fields.</summary>
        public string[] View { get; set; }
        /// <summary>The request as received (for batch items, with the item's ID and single Name).</summary>
        public JObject Message { get; set; }
    }

    /// <summary>An open item stream. OnMarketTick returns the Update to send for a tick, or null.</summary>
    public sealed class OmmStream
    {
        public int Id { get; set; }
        public OmmRequest Request { get; set; }
        public Func<MarketTick, JObject> OnMarketTick { get; set; }
    }

    /// <summary>Handles one item request of a Domain: sends Refresh/Status and opens the stream if streaming.</summary>
    public delegate Task OmmDomainHandler(OmmSession session, OmmRequest request);

    public static class OmmWebSocket
    {
        public const string Protocol = "tr_json2";

        /// <summary>Item handlers by Domain (a missing Domain means MarketPrice). Later tasks add theirs.</summary>
        public static readonly ConcurrentDictionary<string, OmmDomainHandler> Domains =
            new ConcurrentDictionary<string, OmmDomainHandler>(StringComparer.Ordinal);

        public static void Map(IEndpointRouteBuilder app)
        {
            Domains["MarketPrice"] = MarketPriceDomain.RequestAsync;
            var state = app.ServiceProvider.GetRequiredService<ServerState>();
            state.WebSocketProtocols[Protocol] = (ctx, socket) => new OmmSession(state, socket, ctx.Request.IsHttps).RunAsync(ctx.RequestAborted);
        }

        /// <summary>The Status closing a request, e.g. NotFound: {"Stream":"Closed","Data":"Suspect",...}.</summary>
        public static JObject ClosedStatus(OmmRequest req, string code, string text)
        {
            var msg = new JObject { ["ID"] = req.Id, ["Type"] = "Status" };
            if (req.Domain != "MarketPrice")
            {
                msg["Domain"] = req.Domain;
            }
            if (req.Name != null)
            {
                msg["Key"] = Key(req);
            }
            msg["State"] = new JObject { ["Stream"] = "Closed", ["Data"] = "Suspect", ["Code"] = code, ["Text"] = text };
            return msg;
        }

        public static JObject Key(OmmRequest req) => new JObject { ["Service"] = req.Service, ["Name"] = req.Name };
    }

    /// <summary>One OMM WebSocket connection.</summary>
    public sealed class OmmSession
    {
        private readonly JsonWebSocket _socket;
        private readonly ConcurrentDictionary<int, OmmStream> _streams = new ConcurrentDictionary<int, OmmStream>();
        private int _loginId = 1;
        private CancellationTokenSource _pinger;

        public OmmSession(ServerState state, WebSocket socket, bool secure)
        {
            State = state;
            _socket = new JsonWebSocket(socket);
            Secure = secure;
            var settings = state.Data("omm.json");
            PingTimeout = (int?)settings?["PingTimeout"] ?? 30;
            MaxMsgSize = (int?)settings?["MaxMsgSize"] ?? 61426;
            DefaultService = (string)settings?["DefaultService"] ?? "DATA_FEED";
        }

        public ServerState State { get; }
        /// <summary>True on the HTTPS (cloud) port, where Login needs a token.</summary>
        public bool Secure { get; }
        public bool LoggedIn { get; private set; }
        public string UserName { get; private set; }
        public TokenInfo Token { get; private set; }
        public int PingTimeout { get; }
        public int MaxMsgSize { get; }
        public string DefaultService { get; }
        public DateTime LastPongUtc { get; private set; }

        public bool IsOpen(int id) => _streams.ContainsKey(id);

        /// <summary>Registers an open stream (replacing one with the same ID).</summary>
        public void Open(OmmStream stream) => _streams[stream.Id] = stream;

        public async Task RunAsync(CancellationToken aborted)
        {
            State.Market.Ticked += OnMarketTick;
            try
            {
                await _socket.ReceiveAsync(ProcessFrameAsync, aborted).ConfigureAwait(false);
            }
            finally
            {
                State.Market.Ticked -= OnMarketTick;
                _pinger?.Cancel();
                _streams.Clear();
            }
        }

        /// <summary>Sends the messages as one frame (a JSON array).</summary>
        public Task SendAsync(params JObject[] messages)
        {
            return messages.Length == 0 ? Task.CompletedTask : _socket.SendAsync(messages);
        }

        private async Task ProcessFrameAsync(string text)
        {
            JToken frame;
            try
            {
                frame = JToken.Parse(text);
            }
            catch (JsonReaderException ex)
            {
                await SendAsync(new JObject { ["Type"] = "Error", ["Text"] = "JSON parsing error: " + ex.Message, ["Debug"] = new JObject { ["Message"] = text } }).ConfigureAwait(false);
                return;
            }
            foreach (var msg in JsonWebSocket.Messages(frame))
            {
                await ProcessMessageAsync(msg).ConfigureAwait(false);
            }
        }

        private Task ProcessMessageAsync(JObject msg)
        {
            var type = (string)msg["Type"] ?? "Request";
            var domain = (string)msg["Domain"] ?? "MarketPrice";
            switch (type)
            {
                case "Pong":
                    LastPongUtc = DateTime.UtcNow;
                    return Task.CompletedTask;
                case "Ping":
                    return SendAsync(new JObject { ["Type"] = "Pong" });
                case "Close":
                    return CloseAsync(msg, domain);
                case "Request":
                    return domain == "Login" ? LoginAsync(msg) : RequestAsync(msg, domain);
                default:
                    return SendAsync(new JObject { ["ID"] = msg["ID"], ["Type"] = "Error", ["Text"] = $"Unsupported message Type: {type}", ["Debug"] = new JObject { ["Message"] = msg.ToString(Formatting.None) } });
            }
        }

        private Task CloseAsync(JObject msg, string domain)
        {
            var ids = msg["ID"] is JArray array ? array.Select(x => (int)x).ToArray() : msg["ID"] != null ? new[] { (int)msg["ID"] } : new int[0];
            foreach (var id in ids)
            {
                if (id == _loginId || domain == "Login")
                {
                    // Logout: the login stream and every item stream end; the client closes the socket.
                    LoggedIn = false;
                    _pinger?.Cancel();
                    _streams.Clear();
                }
                else
                {
                    _streams.TryRemove(id, out _);
                }
            }
            return Task.CompletedTask;
        }

        private async Task LoginAsync(JObject msg)
        {
            var id = (int?)msg["ID"] ?? 1;
            var key = msg["Key"] as JObject ?? new JObject();
            var elements = key["Elements"] as JObject ?? new JObject();
            var token = (string)elements["AuthenticationToken"];
            bool reLogin = LoggedIn && msg["Refresh"]?.Type == JTokenType.Boolean && !(bool)msg["Refresh"];

            string name;
            if ((string)key["NameType"] == "AuthnToken" || token != null)
            {
                var info = State.Tokens.Validate(token);
                if (info == null)
                {
                    await LoginRefusedAsync(id, key, State.Tokens.IsKnown(token) ? "Token expired" : "Invalid authentication token").ConfigureAwait(false);
                    return;
                }
                Token = info;
                name = info.Subject;
            }
            else if (Secure)
            {
                await LoginRefusedAsync(id, key, "An authentication token is required").ConfigureAwait(false);
                return;
            }
            else
            {
                name = (string)key["Name"];
                if (string.IsNullOrEmpty(name))
                {
                    await LoginRefusedAsync(id, key, "A user name is required").ConfigureAwait(false);
                    return;
                }
            }

            UserName = name;
            _loginId = id;
            if (reLogin)
            {
                // A token refresh on a live login is taken silently, as asked by "Refresh": false.
                return;
            }
            LoggedIn = true;
            StartPinging();

            var replyElements = new JObject
            {
                ["ApplicationId"] = elements["ApplicationId"] ?? "256",
                ["Position"] = elements["Position"] ?? "127.0.0.1/net",
                ["SingleOpen"] = 1,
                ["SupportBatchRequests"] = 7,
                ["SupportViewRequests"] = 1
            };
            await SendAsync(new JObject
            {
                ["ID"] = id,
                ["Type"] = "Refresh",
                ["Domain"] = "Login",
                ["Key"] = new JObject { ["Name"] = name, ["Elements"] = replyElements },
                ["Elements"] = new JObject { ["PingTimeout"] = PingTimeout, ["MaxMsgSize"] = MaxMsgSize },
                ["State"] = new JObject { ["Stream"] = "Open", ["Data"] = "Ok", ["Text"] = "Login accepted" }
            }).ConfigureAwait(false);
        }

        private Task LoginRefusedAsync(int id, JObject key, string text)
        {
            LoggedIn = false;
            _pinger?.Cancel();
            _streams.Clear();
            return SendAsync(new JObject
            {
                ["ID"] = id,
                ["Type"] = "Status",
                ["Domain"] = "Login",
                ["Key"] = new JObject { ["Name"] = key["Name"] ?? "" },
                ["State"] = new JObject { ["Stream"] = "Closed", ["Data"] = "Suspect", ["Code"] = "NotAuthorized", ["Text"] = text }
            });
        }

        private void StartPinging()
        {
            _pinger?.Cancel();
            var cts = _pinger = new CancellationTokenSource();
            var period = TimeSpan.FromSeconds(Math.Max(1, PingTimeout / 3.0));
            _ = Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(period);
                // Pings go out every PingTimeout/3 seconds (at least 1) whatever other traffic
                // there is, and LastPongUtc is only recorded. A client that stops answering is
                // therefore never disconnected here, unlike the platform server, which closes a
                // connection that sends nothing for PingTimeout seconds.
                while (await timer.WaitForNextTickAsync(cts.Token).ConfigureAwait(false) && _socket.State == WebSocketState.Open)
                {
                    await SendAsync(new JObject { ["Type"] = "Ping" }).ConfigureAwait(false);
                }
            }, cts.Token).ContinueWith(t => { _ = t.Exception; }, TaskScheduler.Default);
        }

        private async Task RequestAsync(JObject msg, string domain)
        {
            var id = (int?)msg["ID"];
            if (id == null)
            {
                await SendAsync(new JObject { ["Type"] = "Error", ["Text"] = "Request without an ID", ["Debug"] = new JObject { ["Message"] = msg.ToString(Formatting.None) } }).ConfigureAwait(false);
                return;
            }

            var key = msg["Key"] as JObject ?? new JObject();
            var names = key["Name"] is JArray batch ? batch.Select(x => (string)x).ToList() : null;
            var view = msg["View"] is JArray v ? v.Select(x => x.ToString()).ToArray() : null;
            bool streaming = msg["Streaming"]?.Type != JTokenType.Boolean || (bool)msg["Streaming"];
            var service = (string)key["Service"] ?? DefaultService;

            OmmRequest Make(int itemId, string name)
            {
                var single = (JObject)msg.DeepClone();
                single["ID"] = itemId;
                if (name != null)
                {
                    single["Key"]["Name"] = name;
                }
                return new OmmRequest { Id = itemId, Name = name, Domain = domain, Service = service, Streaming = streaming, View = view, Message = single };
            }

            var requests = names == null
                ? new List<OmmRequest> { Make(id.Value, (string)key["Name"]) }
                : names.Select((name, i) => Make(id.Value + 1 + i, name)).ToList();

            if (!LoggedIn)
            {
                await SendAsync(requests.Select(r => OmmWebSocket.ClosedStatus(r, "NotAuthorized", "Login has not been accepted")).ToArray()).ConfigureAwait(false);
                return;
            }

            if (names != null)
            {
                // A batch request with ID n and k names opens item streams n+1..n+k in the order given;
                // the batch ID itself is closed at once.
                await SendAsync(new JObject
                {
                    ["ID"] = id,
                    ["Type"] = "Status",
                    ["State"] = new JObject { ["Stream"] = "Closed", ["Data"] = "Ok", ["Text"] = $"Processed {names.Count} total items from Batch Request." }
                }).ConfigureAwait(false);
            }

            if (!OmmWebSocket.Domains.TryGetValue(domain, out var handler))
            {
                await SendAsync(requests.Select(r => OmmWebSocket.ClosedStatus(r, "UsageError", $"Domain {domain} is not supported")).ToArray()).ConfigureAwait(false);
                return;
            }
            foreach (var request in requests)
            {
                await handler(this, request).ConfigureAwait(false);
            }
        }

        private void OnMarketTick(MarketTick tick)
        {
            if (!LoggedIn)
            {
                return;
            }
            var updates = new List<JObject>();
            foreach (var stream in _streams.Values.OrderBy(s => s.Id))
            {
                if (stream.OnMarketTick?.Invoke(tick) is JObject update)
                {
                    updates.Add(update);
                }
            }
            if (updates.Count > 0)
            {
                _ = SendAsync(updates.ToArray());
            }
        }
    }
}
