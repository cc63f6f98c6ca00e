// Stand-in for the data platform's pricing snapshot service:
// GET /data/pricing/snapshots/v1/?universe=A,B[&fields=F1,F2] answers one message per instrument, in
// the order asked: a Refresh with the instrument's current market fields (or a chain page record),
// only the named fields when fields are given, or the NotFound Status for an unknown name. At most
// MaxUniverse instruments per request, as the platform allows.
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    public static class PricingSnapshots
    {
        public const int MaxUniverse = 100;

        public static void Map(IEndpointRouteBuilder app)
        {
            app.MapGet("/data/pricing/snapshots/v1", (HttpContext ctx, ServerState state) => Snapshots(ctx, state)).RequireBearer();
        }

        private static string[] List(HttpContext ctx, string name)
        {
            return string.Join(",", ctx.Request.Query[name].ToArray())
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        private static IResult Snapshots(HttpContext ctx, ServerState state)
        {
            var universe = List(ctx, "universe");
            var fields = List(ctx, "fields");
            if (universe.Length == 0)
            {
                return Reply.Error(StatusCodes.Status400BadRequest, "Missing required parameter 'universe'");
            }
            if (universe.Length > MaxUniverse)
            {
                return Reply.Error(StatusCodes.Status400BadRequest, $"Too many instruments: {universe.Length} requested, at most {MaxUniverse} allowed");
            }

            var service = (string)state.Data("omm.json")?["DefaultService"] ?? "DATA_FEED";
            var reply = new JArray();
            foreach (var name in universe)
            {
                var key = new JObject { ["Service"] = service, ["Name"] = name };
                var values = state.Market.Snapshot(name) ?? ChainRecords.Record(state, name);
                reply.Add(values == null
                    ? new JObject
                    {
                        ["Type"] = "Status",
                        ["Key"] = key,
                        ["State"] = new JObject { ["Stream"] = "Closed", ["Data"] = "Suspect", ["Code"] = "NotFound", ["Text"] = MarketPriceDomain.NotFoundText }
                    }
                    : new JObject
                    {
                        ["Type"] = "Refresh",
                        ["Key"] = key,
                        ["State"] = new JObject { ["Stream"] = "NonStreaming", ["Data"] = "Ok", ["Text"] = "All is well" },
                        ["Fields"] = MarketPriceDomain.Filter(values, fields)
                    });
            }
            return Reply.Json(reply);
        }
    }
}
