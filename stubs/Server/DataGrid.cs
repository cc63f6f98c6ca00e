// Stand-in for the data platform's data grid (fundamental and reference data) and for the desktop
// proxy's UDF data grid: POST /data/datagrid/beta1/ with the platform body, POST
// /data/datagrid/beta1/udf and /api/udf with the UDF envelope (E "DataGrid_StandardAsync"). Answers
// from data/datagrid.json. A request of more cells (instruments x fields) than "ticket.cells", or
// naming an instrument flagged "async", is first answered with a ticket; polling the UDF path with
// that ticket returns the data once the estimated duration has passed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    /// <summary>A grid column: header name, title and type.</summary>
    public sealed record GridColumn(string Name, string Title, string Type);

    /// <summary>A grid row: the instrument's universe entry, one value per column and one message code
    /// per column (-1 = no message).</summary>
    public sealed record GridRow(JObject Universe, JToken[] Values, int[] Codes);

    /// <summary>
    /// Answers grid requests from data/datagrid.json in two shapes. A platform body has a universe
    /// and a string array of fields; a UDF envelope holds several requests, each with instruments
    /// and field objects that may carry their own parameters. Both shapes go through
    /// TicketOrAnswer. A flagged or large request is stored under a new ticket, and the UDF paths
    /// give its data once the ticket's ready time has passed. The cell count is instruments times
    /// fields, and a request with no fields counts as one field. For example, 2 instruments and 3
    /// fields make 6 cells, so with ms-per-cell 50 the ticket is ready after 300 ms. Compute builds
    /// one row per instrument with one code per cell, and PlatformReply or UdfResponse gives the
    /// rows their shape.
    /// </summary>
    public static class DataGrid
    {
        public const string Url = "/data/datagrid/beta1";
        public const string UdfPath = "/api/udf";

        public const int UnknownInstrument = 1;
        public const int UnknownField = 2;
        public const int NoValue = 3;

        public static readonly IReadOnlyDictionary<int, string> Descriptions = new Dictionary<int, string>
        {
            [UnknownInstrument] = "Unknown instrument",
            [UnknownField] = "Unknown field",
            [NoValue] = "No value for this instrument and field"
        };

        /// <summary>Pending requests by ticket.</summary>
        private static readonly ConcurrentDictionary<string, Pending> Tickets = new ConcurrentDictionary<string, Pending>();

        private sealed record Pending(JObject Request, bool Udf, DateTime ReadyUtc);

        public static void Map(IEndpointRouteBuilder app)
        {
            // Routing ignores a trailing slash, so this serves ".../beta1/" as well.
            app.MapPost(Url, (HttpContext ctx, ServerState state) => HandleAsync(ctx, state, false)).RequireBearer();
            app.MapPost(Url + "/udf", (HttpContext ctx, ServerState state) => HandleAsync(ctx, state, true)).RequireBearer();
            app.MapPost(UdfPath, (HttpContext ctx, ServerState state) => HandleAsync(ctx, state, true)).RequireBearer();
        }

        private static async Task<IResult> HandleAsync(HttpContext ctx, ServerState state, bool udf)
        {
            var body = await Reply.ReadJsonAsync(ctx.Request).ConfigureAwait(false) as JObject;
            var file = state.Data("datagrid.json") as JObject ?? new JObject();
            if (!udf)
            {
                return body == null
                    ? Reply.Error(StatusCodes.Status400BadRequest, "The body must be a JSON object")
                    : Reply.Json(TicketOrAnswer(file, body, false));
            }

            if (body?.SelectToken("Entity.E")?.ToString() != "DataGrid_StandardAsync" || body.SelectToken("Entity.W.requests") is not JArray requests)
            {
                return Reply.Error(StatusCodes.Status400BadRequest, "Expected {\"Entity\":{\"E\":\"DataGrid_StandardAsync\",\"W\":{\"requests\":[...]}}}");
            }

            // A poll: the first request carries the ticket only.
            if (requests.FirstOrDefault()?["ticket"]?.ToString() is string ticket)
            {
                if (!Tickets.TryGetValue(ticket, out var pending))
                {
                    return Reply.Error(StatusCodes.Status400BadRequest, $"Unknown ticket: {ticket}");
                }
                var remaining = (int)Math.Ceiling((pending.ReadyUtc - DateTime.UtcNow).TotalMilliseconds);
                if (remaining > 0)
                {
                    return Reply.Json(TicketReply(ticket, remaining));
                }
                Tickets.TryRemove(ticket, out _);
                return Reply.Json(Answer(file, pending.Request, pending.Udf));
            }
            return Reply.Json(TicketOrAnswer(file, body, true));
        }

        private static JObject TicketOrAnswer(JObject file, JObject body, bool udf)
        {
            var requests = udf ? body.SelectToken("Entity.W.requests").OfType<JObject>().ToList() : new List<JObject> { body };
            var instruments = requests.SelectMany(r => Strings(r[udf ? "instruments" : "universe"])).ToList();
            var cells = requests.Sum(r => Strings(r[udf ? "instruments" : "universe"]).Count * Math.Max(1, (r["fields"] as JArray)?.Count ?? 0));
            var flagged = instruments.Any(i => (bool?)Instrument(file, i)?["async"] == true);
            if (flagged || cells > ((int?)file.SelectToken("ticket.cells") ?? int.MaxValue))
            {
                var duration = cells * ((int?)file.SelectToken("ticket.ms-per-cell") ?? 1);
                var ticket = Guid.NewGuid().ToString("N");
                Tickets[ticket] = new Pending(body, udf, DateTime.UtcNow.AddMilliseconds(duration));
                return TicketReply(ticket, duration);
            }
            return Answer(file, body, udf);
        }

        private static JObject TicketReply(string ticket, int estimatedDuration)
        {
            return new JObject { ["responses"] = new JArray(new JObject { ["ticket"] = ticket, ["estimatedDuration"] = estimatedDuration }) };
        }

        /// <summary>
        /// The platform reply for a platform body; the UDF reply, one response per request, for an
        /// envelope.
        /// </summary>
        private static JObject Answer(JObject file, JObject body, bool udf)
        {
            if (!udf)
            {
                var fields = Strings(body["fields"]).Select(f => (f, (JObject)null)).ToList();
                var (columns, rows) = Compute(file, Strings(body["universe"]), fields, body["parameters"] as JObject);
                return PlatformReply(columns, rows);
            }

            var responses = new JArray();
            foreach (var request in body.SelectToken("Entity.W.requests").OfType<JObject>())
            {
                var fields = (request["fields"] as JArray ?? new JArray()).OfType<JObject>()
                    .Select(f => (f["name"]?.ToString(), f["parameters"] as JObject)).ToList();
                var (columns, rows) = Compute(file, Strings(request["instruments"]), fields, request["parameters"] as JObject);
                responses.Add(UdfResponse(columns, rows));
            }
            return new JObject { ["responses"] = responses };
        }

        /// <summary>
        /// One row per requested instrument, in request order: the instrument, then each field's
        /// value. Numbers are divided by 10^Scale when the field's (or else the request's) parameters
        /// give a Scale. Unknown instruments and fields, and missing values, give null with a code.
        /// </summary>
        private static (List<GridColumn>, List<GridRow>) Compute(JObject file, IList<string> universe, IList<(string Name, JObject Parameters)> fields, JObject parameters)
        {
            var definitions = fields.Select(f => Property(file["fields"] as JObject, f.Name)).ToList();
            var columns = new List<GridColumn> { new GridColumn("instrument", "Instrument", "string") };
            columns.AddRange(fields.Select((f, i) => new GridColumn(definitions[i]?.Name ?? f.Name,
                (string)definitions[i]?.Value["title"] ?? f.Name, (string)definitions[i]?.Value["type"] ?? "string")));

            var rows = new List<GridRow>();
            foreach (var name in universe)
            {
                var instrument = Instrument(file, name);
                var values = new List<JToken> { name };
                var codes = new List<int> { -1 };
                for (int i = 0; i < fields.Count; i++)
                {
                    var value = definitions[i] == null ? null : Property(instrument?["values"] as JObject, definitions[i].Name)?.Value;
                    var scale = (int?)(fields[i].Parameters?["Scale"] ?? parameters?["Scale"]);
                    if (value?.Type is JTokenType.Float or JTokenType.Integer && scale is int s)
                    {
                        value = Math.Round((double)value / Math.Pow(10, s), 6);
                    }
                    values.Add(value?.DeepClone() ?? JValue.CreateNull());
                    codes.Add(instrument == null ? UnknownInstrument : definitions[i] == null ? UnknownField : value == null ? NoValue : -1);
                }
                var entry = new JObject { ["Instrument"] = name };
                foreach (var key in new[] { "CommonName", "PermID", "Currency" })
                {
                    if (instrument?[key] != null)
                    {
                        entry[key] = instrument[key];
                    }
                }
                rows.Add(new GridRow(entry, values.ToArray(), codes.ToArray()));
            }
            return (columns, rows);
        }

        /// <summary>
        /// {universe, headers, data, messages:{codes, descriptions}}: the platform's data set shape,
        /// also used by the ESG views.
        /// </summary>
        public static JObject PlatformReply(IList<GridColumn> columns, IList<GridRow> rows)
        {
            var used = rows.SelectMany(r => r.Codes).Where(c => c != -1).Distinct().OrderBy(c => c);
            return new JObject
            {
                ["links"] = new JObject { ["count"] = rows.Count },
                ["universe"] = new JArray(rows.Select(r => r.Universe)),
                ["headers"] = new JArray(columns.Select(c => new JObject { ["name"] = c.Name, ["title"] = c.Title, ["type"] = c.Type })),
                ["data"] = new JArray(rows.Select(r => new JArray(r.Values))),
                ["messages"] = new JObject
                {
                    ["codes"] = new JArray(rows.Select(r => new JArray(r.Codes))),
                    ["descriptions"] = new JArray(used.Select(c => new JObject { ["code"] = c, ["description"] = Descriptions[c] }))
                }
            };
        }

        private static JObject UdfResponse(IList<GridColumn> columns, IList<GridRow> rows)
        {
            var headers = new JArray(columns.Select((c, i) => i == 0
                ? new JObject { ["displayName"] = c.Title }
                : new JObject { ["displayName"] = c.Title, ["field"] = c.Name }));
            var errors = new JArray();
            for (int row = 0; row < rows.Count; row++)
            {
                for (int col = 0; col < columns.Count; col++)
                {
                    if (rows[row].Codes[col] != -1)
                    {
                        var code = rows[row].Codes[col];
                        errors.Add(new JObject { ["code"] = code, ["col"] = col, ["message"] = $"{Descriptions[code]}: {rows[row].Values[0]} / {columns[col].Name}", ["row"] = row });
                    }
                }
            }
            var response = new JObject
            {
                ["columnHeadersCount"] = 1,
                ["headerOrientation"] = "horizontal",
                ["headers"] = new JArray { headers },
                ["rowHeadersCount"] = 1,
                ["totalColumnsCount"] = columns.Count,
                ["totalRowsCount"] = rows.Count + 1,
                ["data"] = new JArray(rows.Select(r => new JArray(r.Values)))
            };
            if (errors.Count > 0)
            {
                response["error"] = errors;
            }
            return response;
        }

        public static List<string> Strings(JToken token)
        {
            return token is JArray array ? array.Select(t => t.ToString()).ToList() : new List<string>();
        }

        /// <summary>A property by name, ignoring case (fields are asked for in any case).</summary>
        public static JProperty Property(JObject obj, string name)
        {
            return obj?.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static JObject Instrument(JObject file, string name)
        {
            return (file["instruments"] as JObject)?[name] as JObject;
        }
    }
}
