// Stand-in for the data platform's RDP streaming server (WebSocket sub-protocol rdp_streaming), used
// by the quantitative analytics stream. Client messages are JSON objects with "method" and "streamID":
// - Auth {token}: the token must be one the token endpoint issued and not expired; the reply is
//   an Ack (state.code 200) or an Alarm (state.code 401) carrying the Auth streamID.
// - Close: ends the stream with that streamID.
// - anything else with a streamID (e.g. "Subscribe") and a universe (at top level or under "params"):
//   a Response {headers, data, statuses} computed by IpaPricing, then an Update whenever a market tick
//   changes a row: "data" holds, up to the last changed row, the new row where it changed and [] where
//   it did not, so the client merges it by index. A bad request gets an Alarm (state.code 400).
// Frames sent are JSON arrays of messages.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    public static class RdpWebSocket
    {
        public const string Protocol = "rdp_streaming";

        public static void Map(IEndpointRouteBuilder app)
        {
            var state = app.ServiceProvider.GetRequiredService<ServerState>();
            state.WebSocketProtocols[Protocol] = (ctx, socket) => new RdpSession(state, socket).RunAsync(ctx.RequestAborted);
        }
    }

    /// <summary>One RDP WebSocket connection.</summary>
    public sealed class RdpSession
    {
        private sealed class Subscription
        {
            public JObject Request;
            public List<string> Columns;
            public List<JArray> Rows;
        }

        private readonly ServerState _state;
        private readonly JsonWebSocket _socket;
        private readonly ConcurrentDictionary<string, Subscription> _streams = new ConcurrentDictionary<string, Subscription>();

        public RdpSession(ServerState state, WebSocket socket)
        {
            _state = state;
            _socket = new JsonWebSocket(socket);
        }

        public TokenInfo Token { get; private set; }

        public async Task RunAsync(CancellationToken aborted)
        {
            _state.Market.Ticked += OnMarketTick;
            try
            {
                await _socket.ReceiveAsync(ProcessFrameAsync, aborted).ConfigureAwait(false);
            }
            finally
            {
                _state.Market.Ticked -= OnMarketTick;
                _streams.Clear();
            }
        }

        private Task SendAsync(params JObject[] messages) => _socket.SendAsync(messages);

        private static JObject StateMsg(string type, JToken streamId, int code, string text)
        {
            return new JObject { ["type"] = type, ["streamID"] = streamId, ["state"] = new JObject { ["code"] = code, ["message"] = text } };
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
                await SendAsync(StateMsg("Alarm", null, 400, "JSON parsing error: " + ex.Message)).ConfigureAwait(false);
                return;
            }
            foreach (var msg in JsonWebSocket.Messages(frame))
            {
                await ProcessMessageAsync(msg).ConfigureAwait(false);
            }
        }

        private Task ProcessMessageAsync(JObject msg)
        {
            var streamId = msg["streamID"];
            switch ((string)msg["method"])
            {
                case "Auth":
                    Token = _state.Tokens.Validate((string)msg["token"]);
                    return SendAsync(Token != null
                        ? StateMsg("Ack", streamId, 200, "OK")
                        : StateMsg("Alarm", streamId, 401, _state.Tokens.IsKnown((string)msg["token"]) ? "Token expired" : "Invalid access token"));
                case "Close":
                    _streams.TryRemove(streamId?.ToString() ?? "", out _);
                    return Task.CompletedTask;
                default:
                    return SubscribeAsync(msg, streamId);
            }
        }

        private Task SubscribeAsync(JObject msg, JToken streamId)
        {
            if (streamId == null)
            {
                return SendAsync(StateMsg("Alarm", null, 400, "Request without a streamID"));
            }
            if (Token == null || Token.IsExpired)
            {
                return SendAsync(StateMsg("Alarm", streamId, 401, "Not authenticated"));
            }
            var request = (JObject)msg.DeepClone();
            if (msg["params"] is JObject nested)
            {
                request.Merge(nested);
            }
            var error = IpaPricing.Validate(request);
            if (error != null)
            {
                return SendAsync(StateMsg("Alarm", streamId, 400, error));
            }

            var rows = IpaPricing.Compute(_state, request);
            var response = StateMsg("Response", streamId, 200, "OK");
            response.Merge(IpaPricing.Reply(_state, request, rows));
            var columns = IpaPricing.Columns(request, rows);
            _streams[streamId.ToString()] = new Subscription { Request = request, Columns = columns, Rows = rows.Select(r => IpaPricing.Row(r, columns)).ToList() };
            return SendAsync(response);
        }

        private void OnMarketTick(MarketTick tick)
        {
            var updates = new List<JObject>();
            foreach (var entry in _streams)
            {
                var sub = entry.Value;
                var rows = IpaPricing.Compute(_state, sub.Request).Select(r => IpaPricing.Row(r, sub.Columns)).ToList();
                int last = -1;
                for (int i = 0; i < rows.Count; i++)
                {
                    if (!JToken.DeepEquals(rows[i], sub.Rows[i]))
                    {
                        last = i;
                    }
                }
                if (last < 0)
                {
                    continue;
                }
                var data = new JArray();
                for (int i = 0; i <= last; i++)
                {
                    data.Add(JToken.DeepEquals(rows[i], sub.Rows[i]) ? new JArray() : rows[i]);
                }
                sub.Rows = rows;
                updates.Add(new JObject { ["type"] = "Update", ["streamID"] = entry.Key, ["data"] = data });
            }
            if (updates.Count > 0)
            {
                _ = SendAsync(updates.ToArray());
            }
        }
    }
}
