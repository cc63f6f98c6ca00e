// Stand-in for the data platform's chain records and its chains service: the chains of
// data/chains.json laid out as linked page records ("0#X", "1#X", ... with LINK_1..14, REF_COUNT,
// PREV_LR/NEXT_LR, DSPLY_NAME and the display template PREF_DISP) served over OMM in the MarketPrice
// domain, and GET /data/pricing/chains/v1/?universe=<chain> giving the constituents (summary links
// left out). A chain with several versions moves to the next one every "ticksPerVersion" market
// ticks; open page streams then get Updates of the links that changed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    public static class ChainRecords
    {
        public const int LinksPerPage = 14;
        private static readonly Regex PageName = new Regex(@"^(\d+)#(.+)$");

        public static void Map(IEndpointRouteBuilder app)
        {
            app.MapGet("/data/pricing/chains/v1", (HttpContext ctx, ServerState state) => Constituents(ctx, state)).RequireBearer();

            // Chain pages are MarketPrice items: names that are pages go here, all others go on.
            OmmWebSocket.Domains.TryGetValue("MarketPrice", out var marketPrice);
            OmmWebSocket.Domains["MarketPrice"] = (session, req) =>
                Record(session.State, req.Name) != null ? RequestAsync(session, req) : marketPrice(session, req);
        }

        /// <summary>
        /// The chain's constituents at the current market tick, without its summary links; null
        /// for an unknown chain.
        /// </summary>
        public static List<string> Members(ServerState state, string chain)
        {
            if (!(state.Data("chains.json")?[chain] is JObject def) || !(def["versions"] is JArray versions) || versions.Count == 0)
            {
                return null;
            }
            var ticks = Math.Max(1, (int?)def["ticksPerVersion"] ?? 1);
            var version = (int)(state.Market.TickCount / ticks % versions.Count);
            return versions[version].Select(x => (string)x).ToList();
        }

        /// <summary>The fields of a page record such as "1#.DJI", or null when the name is no page.</summary>
        public static JObject Record(ServerState state, string name)
        {
            var match = name == null ? null : PageName.Match(name);
            if (match == null || !match.Success)
            {
                return null;
            }
            var chain = "0#" + match.Groups[2].Value;
            var members = Members(state, chain);
            if (members == null)
            {
                return null;
            }
            var def = (JObject)state.Data("chains.json")[chain];
            var links = (def["summaryLinks"] as JArray ?? new JArray()).Select(x => (string)x).Concat(members).ToList();
            var pages = Math.Max(1, (links.Count + LinksPerPage - 1) / LinksPerPage);
            var page = int.Parse(match.Groups[1].Value);
            if (page >= pages)
            {
                return null;
            }

            string Page(int n) => n < 0 || n >= pages ? "" : n + "#" + match.Groups[2].Value;
            var onPage = links.Skip(page * LinksPerPage).Take(LinksPerPage).ToList();
            var fields = new JObject
            {
                ["DSPLY_NAME"] = def["displayName"],
                ["REF_COUNT"] = onPage.Count
            };
            if (def["displayTemplate"] != null)
            {
                fields["PREF_DISP"] = def["displayTemplate"];
            }
            for (int i = 0; i < LinksPerPage; i++)
            {
                fields["LINK_" + (i + 1)] = i < onPage.Count ? onPage[i] : "";
            }
            fields["PREV_LR"] = Page(page - 1);
            fields["NEXT_LR"] = Page(page + 1);
            return fields;
        }

        private static IResult Constituents(HttpContext ctx, ServerState state)
        {
            string chain = ctx.Request.Query["universe"];
            if (string.IsNullOrEmpty(chain))
            {
                return Reply.Error(StatusCodes.Status400BadRequest, "Missing required parameter 'universe'");
            }
            var members = Members(state, chain);
            if (members == null)
            {
                return Reply.Error(StatusCodes.Status404NotFound, $"Chain {chain} not found");
            }
            return Reply.Json(new JObject
            {
                ["universe"] = new JObject
                {
                    ["ric"] = chain,
                    ["displayName"] = state.Data("chains.json")[chain]["displayName"]
                },
                ["data"] = new JObject { ["constituents"] = new JArray(members) }
            });
        }

        private static async Task RequestAsync(OmmSession session, OmmRequest req)
        {
            var fields = Record(session.State, req.Name);
            await session.SendAsync(new JObject
            {
                ["ID"] = req.Id,
                ["Type"] = "Refresh",
                ["Key"] = OmmWebSocket.Key(req),
                ["State"] = new JObject { ["Stream"] = req.Streaming ? "Open" : "NonStreaming", ["Data"] = "Ok", ["Text"] = "All is well" },
                ["Complete"] = true,
                ["Solicited"] = true,
                ["Fields"] = MarketPriceDomain.Filter(fields, req.View)
            }).ConfigureAwait(false);
            if (req.Streaming)
            {
                var last = fields;
                session.Open(new OmmStream
                {
                    Id = req.Id,
                    Request = req,
                    OnMarketTick = tick =>
                    {
                        var now = Record(session.State, req.Name) ?? last;
                        var changed = new JObject(now.Properties().Where(p => !JToken.DeepEquals(p.Value, last[p.Name])).Select(p => new JProperty(p.Name, p.Value)));
                        last = now;
                        changed = MarketPriceDomain.Filter(changed, req.View);
                        return changed.HasValues ? new JObject
                        {
                            ["ID"] = req.Id,
                            ["Type"] = "Update",
                            ["UpdateType"] = "Unspecified",
                            ["Key"] = OmmWebSocket.Key(req),
                            ["SeqNumber"] = tick.Number,
                            ["Fields"] = changed
                        } : null;
                    }
                });
            }
        }
    }
}
