// Stand-in for the data platform's streaming WebSocket entry (/WebSocket on both ports: wss:// on
// HTTPS for the cloud, ws:// on HTTP for a deployed host and the desktop proxy). The protocol is
// chosen by the WebSocket sub-protocol the client offers (tr_json2 = OMM, rdp_streaming = RDP).
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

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
}
