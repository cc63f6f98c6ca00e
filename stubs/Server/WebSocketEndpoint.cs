// Stand-in for the data platform's streaming WebSocket entry (/WebSocket on both ports: wss:// on
// HTTPS for the cloud, ws:// on HTTP for a deployed host and the desktop proxy). The protocol is
// chosen by the WebSocket sub-protocol the client offers (tr_json2 = OMM, rdp_streaming = RDP).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    public static class WebSocketEndpoint
    {
        public const string Path = "/WebSocket";

        public static void Map(IEndpointRouteBuilder app)
        {
            app.Map(Path, async (HttpContext ctx, ServerState state) =>
            {
                if (!ctx.WebSockets.IsWebSocketRequest)
                {
                    return Reply.Error(StatusCodes.Status400BadRequest, "WebSocket upgrade expected");
                }
                var protocol = ctx.WebSockets.WebSocketRequestedProtocols.FirstOrDefault(p => state.WebSocketProtocols.ContainsKey(p));
                if (protocol == null)
                {
                    return Reply.Error(StatusCodes.Status400BadRequest,
                        $"Unsupported WebSocket sub-protocol: [{string.Join(",", ctx.WebSockets.WebSocketRequestedProtocols)}]");
                }
                using var socket = await ctx.WebSockets.AcceptWebSocketAsync(protocol);
                await state.WebSocketProtocols[protocol](ctx, socket);
                return Results.Empty;
            });
        }
    }

    /// <summary>
    /// The JSON side of one WebSocket connection, shared by the OMM and RDP sessions: text frames
    /// received until the client closes or goes away, messages sent as one frame (a JSON array).
    /// </summary>
    public sealed class JsonWebSocket
    {
        private readonly WebSocket _socket;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        public JsonWebSocket(WebSocket socket)
        {
            _socket = socket;
        }

        public WebSocketState State => _socket.State;

        /// <summary>Hands each whole text frame to onFrame; a Close from the client is answered "Bye".</summary>
        public async Task ReceiveAsync(Func<string, Task> onFrame, CancellationToken aborted)
        {
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            while (_socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result;
                try
                {
                    result = await _socket.ReceiveAsync(buffer, aborted).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException)
                {
                    break;
                }
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    try
                    {
                        await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Bye", CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is WebSocketException || ex is ObjectDisposedException)
                    {
                    }
                    break;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                {
                    continue;
                }
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                await onFrame(text).ConfigureAwait(false);
            }
        }

        public async Task SendAsync(JObject[] messages)
        {
            var bytes = Encoding.UTF8.GetBytes(new JArray(messages).ToString(Formatting.None));
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_socket.State == WebSocketState.Open)
                {
                    await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is WebSocketException || ex is ObjectDisposedException || ex is OperationCanceledException)
            {
                // The client went away; the receive loop ends the session.
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>The messages of a frame: the objects of an array, or the frame itself when an object.</summary>
        public static IEnumerable<JObject> Messages(JToken frame)
        {
            return frame is JArray array ? array.OfType<JObject>() : new[] { frame as JObject }.Where(m => m != null);
        }
    }
}
