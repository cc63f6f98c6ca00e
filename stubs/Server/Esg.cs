// Stand-in for the data platform's ESG views: GET
// /data/environmental-social-governance/v2/views/basic and .../views/dir-scores with
// ?universe=A,B, answered from the yearly scores in data/esg.json in the platform's data set shape.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    public static class Esg
    {
        public const string Url = "/data/environmental-social-governance/v2";

        private static readonly string[] Scores = { "ESGScore", "ESGCombinedScore", "EnvironmentPillarScore", "SocialPillarScore", "GovernancePillarScore" };

        public static void Map(IEndpointRouteBuilder app)
        {
            app.MapGet(Url + "/views/basic", (HttpContext ctx, ServerState state) => View(ctx, state, new[] { "periodenddate" }.Concat(Scores).ToArray(), Basic)).RequireBearer();
            app.MapGet(Url + "/views/dir-scores", (HttpContext ctx, ServerState state) => View(ctx, state, new[] { "periodenddate", "ESGScore", "ESGScoreChange", "ESGDirection", "ControversyFlag" }, DirScores)).RequireBearer();
        }

        private static IResult View(HttpContext ctx, ServerState state, string[] columnNames, Func<IList<JObject>, JToken[]> compute)
        {
            string universe = ctx.Request.Query["universe"];
            if (string.IsNullOrWhiteSpace(universe))
            {
                return Reply.Error(StatusCodes.Status400BadRequest, "universe is required");
            }
            var file = state.Data("esg.json") as JObject ?? new JObject();
            var headers = file["headers"] as JObject ?? new JObject();

            var rows = new List<GridRow>();
            foreach (var name in universe.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0))
            {
                var instrument = (file["instruments"] as JObject)?[name] as JObject;
                // Newest period first.
                var periods = (instrument?["periods"] as JArray ?? new JArray()).OfType<JObject>()
                    .OrderByDescending(p => (string)p["periodenddate"], StringComparer.Ordinal).ToList();
                var values = compute(periods);
                var entry = new JObject { ["Instrument"] = name };
                foreach (var key in new[] { "CommonName", "PermID", "Currency" })
                {
                    if (instrument?[key] != null)
                    {
                        entry[key] = instrument[key];
                    }
                }
                var code = instrument == null ? DataGrid.UnknownInstrument : periods.Count == 0 ? DataGrid.NoValue : -1;
                rows.Add(new GridRow(entry,
                    new JToken[] { name }.Concat(values.Select(v => v ?? JValue.CreateNull())).ToArray(),
                    new[] { -1 }.Concat(values.Select(_ => code)).ToArray()));
            }

            var columns = new List<GridColumn> { new GridColumn("instrument", "Instrument", "string") };
            columns.AddRange(columnNames.Select(n => new GridColumn(n, (string)headers[n]?["title"] ?? n, (string)headers[n]?["type"] ?? "string")));
            return Reply.Json(DataGrid.PlatformReply(columns, rows));
        }

        /// <summary>The latest period's scores.</summary>
        private static JToken[] Basic(IList<JObject> periods)
        {
            var latest = periods.FirstOrDefault();
            return new[] { latest?["periodenddate"] }.Concat(Scores.Select(s => latest?[s])).ToArray();
        }

        /// <summary>
        /// The latest ESG score, its change from the period before, the direction of that change
        /// (up, down, flat; null with no earlier period) and whether the latest period has controversies.
        /// </summary>
        private static JToken[] DirScores(IList<JObject> periods)
        {
            var latest = periods.ElementAtOrDefault(0);
            var previous = periods.ElementAtOrDefault(1);
            double? change = latest?["ESGScore"] != null && previous?["ESGScore"] != null
                ? Math.Round((double)latest["ESGScore"] - (double)previous["ESGScore"], 2)
                : null;
            var direction = change == null ? null : change > 0 ? "up" : change < 0 ? "down" : "flat";
            var flag = latest == null ? (bool?)null : ((int?)latest["Controversies"] ?? 0) > 0;
            return new JToken[] { latest?["periodenddate"], latest?["ESGScore"], change, direction, flag };
        }
    }
}
