// Stand-in for the data platform's historical pricing REST service (bearer token required):
// GET /data/historical-pricing/v1/views/{interday-summaries|intraday-summaries|events}/{ric[,ric...]}
// and the time series metadata GET .../metadata/global and .../metadata/instrument?ric=. Answers are
// computed from data/historical.json (per instrument: completed days, the ticks of the last day) and
// data/historical-metadata.json:
// - interday bars: the days plus the tick day summarized from its trades, rolled up to the interval
//   (P1D, P7D/P1W, P1M, P3M, P12M/P1Y) under the label the library uses for live bars (week end day
//   Friday, month/quarter/year end; startPeriod: Friday - 6 days, first day of month/quarter/year);
// - intraday bars: the trades of the tick day in blocks of the interval's minutes since midnight,
//   stamped with the block start (startPeriod, default) or end (endPeriod);
// - bar fields: OPEN_PRC first, HIGH_1 max, LOW_1 min, TRDPRC_1 last price, NUM_MOVES trade count,
//   ACVOL_UNS volume; events: one row per tick (trade and/or quote, eventTypes) with its sequence
//   number as RTL.
// Rows in [start, end] (dates for interday, times otherwise), in the normal session (the only one of
// the rule set, so sessions without "normal" give none), then the newest `count` (default 20; the
// oldest with pinStart=true), newest first; `fields` keeps those columns after the key column.
// Each instrument answers {universe, interval, summaryTimestampLabel, adjustments, qos, headers,
// data, meta.blendingEntry}: the blending entry is the last tick the history holds (its sequence
// number as RTL, or its date for interday) with the newest row's values, which the library blends
// live data against. An unknown instrument answers {universe, status}.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    public static class Historical
    {
        public const string BasePath = "/data/historical-pricing/v1";
        public const int DefaultCount = 20;

        private static readonly string[] InterdayIntervals = { "P1D", "P7D", "P1W", "P1M", "P3M", "P12M", "P1Y" };
        private static readonly Dictionary<string, int> IntradayMinutes = new Dictionary<string, int>
        {
            ["PT1M"] = 1, ["PT5M"] = 5, ["PT10M"] = 10, ["PT30M"] = 30, ["PT60M"] = 60, ["PT1H"] = 60
        };
        private static readonly string[] BarFields = { "OPEN_PRC", "HIGH_1", "LOW_1", "TRDPRC_1", "NUM_MOVES", "ACVOL_UNS" };
        private static readonly string[] EventFields = { "EVENT_TYPE", "RTL", "TRDPRC_1", "TRDVOL_1", "BID", "ASK" };
        private static readonly string[] IntegerFields = { "NUM_MOVES", "ACVOL_UNS", "RTL", "TRDVOL_1" };

        public static void Map(IEndpointRouteBuilder app)
        {
            app.MapGet(BasePath + "/views/{view}/{universe}", (string view, string universe, HttpContext ctx, ServerState state) => View(view, universe, ctx.Request.Query, state)).RequireBearer();
            app.MapGet(BasePath + "/metadata/global", (ServerState state) => Reply.Json(state.Data("historical-metadata.json")?["global"] ?? new JObject())).RequireBearer();
            app.MapGet(BasePath + "/metadata/instrument", (HttpContext ctx, ServerState state) => InstrumentMetadata(ctx.Request.Query["ric"], state)).RequireBearer();
            HistoricalStreams.Register();
        }

        /// <summary>The instrument's entry in historical.json, or null.</summary>
        public static JObject Instrument(ServerState state, string ric)
        {
            return ric == null ? null : state.Data("historical.json")?["instruments"]?[ric] as JObject;
        }

        public static DateTime Time(JToken token) => DateTime.Parse((string)token, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

        public static IEnumerable<JObject> Trades(JObject instrument) => instrument["ticks"].OfType<JObject>().Where(t => (string)t["type"] == "trade");

        private static IResult InstrumentMetadata(string ric, ServerState state)
        {
            var metadata = state.Data("historical-metadata.json");
            if (Instrument(state, ric) == null || metadata?["instrument"] is not JObject rules)
            {
                return Reply.Error(StatusCodes.Status404NotFound, $"No metadata for instrument: {ric}");
            }
            var reply = (JObject)rules.DeepClone();
            reply["TimeZone"] = metadata["timeZones"]?[ric] ?? "GMT";
            return Reply.Json(reply);
        }

        private sealed class Query
        {
            public string Interval;
            public int Minutes;
            public bool StartLabel;
            public DateTime? Start;
            public DateTime? End;
            public int Count;
            public bool PinStart;
            public string[] Fields;
            public string[] EventTypes;
            public bool NormalSession = true;
        }

        private static IResult View(string view, string universe, IQueryCollection query, ServerState state)
        {
            var q = new Query();
            var interval = (string)query["interval"];
            switch (view)
            {
                case "interday-summaries":
                    q.Interval = interval ?? "P1D";
                    if (!InterdayIntervals.Contains(q.Interval))
                        return Reply.Error(StatusCodes.Status400BadRequest, $"Invalid interday interval: {q.Interval}");
                    break;
                case "intraday-summaries":
                    q.Interval = interval ?? "PT1M";
                    if (!IntradayMinutes.TryGetValue(q.Interval, out q.Minutes))
                        return Reply.Error(StatusCodes.Status400BadRequest, $"Invalid intraday interval: {q.Interval}");
                    break;
                case "events":
                    q.EventTypes = ((string)query["eventTypes"] ?? "trade").Split(',');
                    if (q.EventTypes.Any(t => t != "trade" && t != "quote"))
                        return Reply.Error(StatusCodes.Status400BadRequest, $"Invalid eventTypes: {query["eventTypes"]}");
                    break;
                default:
                    return Reply.Error(StatusCodes.Status404NotFound, $"Unknown view: {view}");
            }

            var label = (string)query["summaryTimestampLabel"] ?? (view == "interday-summaries" ? "endPeriod" : "startPeriod");
            q.StartLabel = label == "startPeriod";
            if (!TryDate(query["start"], out q.Start) || !TryDate(query["end"], out q.End))
                return Reply.Error(StatusCodes.Status400BadRequest, "Invalid start or end date");
            q.Count = DefaultCount;
            if (query["count"].Count > 0 && (!int.TryParse(query["count"], out q.Count) || q.Count <= 0))
                return Reply.Error(StatusCodes.Status400BadRequest, $"Invalid count: {query["count"]}");
            q.PinStart = (string)query["pinStart"] == "true";
            q.Fields = query["fields"].Count > 0 ? ((string)query["fields"]).Split(',') : null;
            q.NormalSession = query["sessions"].Count == 0 || ((string)query["sessions"]).Split(',').Contains("normal");

            var reply = new JArray();
            foreach (var ric in universe.Split(','))
            {
                var instrument = Instrument(state, ric);
                if (instrument == null)
                {
                    reply.Add(new JObject
                    {
                        ["universe"] = new JObject { ["ric"] = ric },
                        ["status"] = new JObject { ["code"] = "TS.Universe.NotFound", ["message"] = $"The universe {ric} is not found." }
                    });
                    continue;
                }

                var element = new JObject { ["universe"] = new JObject { ["ric"] = ric } };
                List<(DateTime Key, JObject Values)> rows;
                string keyField;
                string[] fields;
                if (view == "events")
                {
                    keyField = "DATE_TIME";
                    fields = EventFields;
                    rows = EventRows(instrument, q.EventTypes);
                }
                else
                {
                    element["interval"] = q.Interval;
                    element["summaryTimestampLabel"] = label;
                    keyField = view == "interday-summaries" ? "DATE" : "DATE_TIME";
                    fields = BarFields;
                    rows = view == "interday-summaries"
                        ? RollUp(DailyBars(instrument), date => LabelDate(date, q.Interval, q.StartLabel))
                        : RollUp(IntradayRows(instrument), time => LabelTime(time, q.Minutes, q.StartLabel));
                }
                bool byDate = keyField == "DATE";

                var selected = rows.Where(r => q.NormalSession && InWindow(r.Key, q, byDate)).ToList();
                selected = q.PinStart ? selected.Take(q.Count).ToList() : selected.Skip(Math.Max(0, selected.Count - q.Count)).ToList();
                selected.Reverse();

                var columns = new List<string> { keyField };
                columns.AddRange(q.Fields == null ? fields : fields.Where(q.Fields.Contains));
                element["adjustments"] = new JArray(((string)query["adjustments"] ?? "").Split(',').Where(a => a.Length > 0));
                element["qos"] = new JObject { ["timeliness"] = (string)query["qos"] == "delayed" ? "delayed" : "realtime" };
                element["headers"] = new JArray(columns.Select(Header));
                element["data"] = new JArray(selected.Select(r => new JArray(columns.Select(c => c == keyField ? Key(r.Key, byDate) : r.Values[c] ?? JValue.CreateNull()))));
                element["meta"] = new JObject { ["blendingEntry"] = BlendingEntry(instrument, q.End, byDate, columns, rows.LastOrDefault(r => q.End == null || r.Key <= (byDate ? q.End.Value.Date : q.End.Value)).Values) };
                reply.Add(element);
            }
            return Reply.Json(reply);
        }

        private static bool TryDate(string text, out DateTime? date)
        {
            date = null;
            if (string.IsNullOrEmpty(text))
                return true;
            if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value))
                return false;
            date = value;
            return true;
        }

        private static bool InWindow(DateTime key, Query q, bool byDate)
        {
            return byDate
                ? (q.Start == null || key >= q.Start.Value.Date) && (q.End == null || key <= q.End.Value.Date)
                : (q.Start == null || key >= q.Start.Value) && (q.End == null || key <= q.End.Value);
        }

        private static JObject Header(string name)
        {
            var type = name.StartsWith("DATE") || name == "COLLECT_DATETIME" || name == "EVENT_TYPE" ? "string" : IntegerFields.Contains(name) ? "integer" : "number";
            return new JObject { ["name"] = name, ["type"] = type };
        }

        private static JValue Key(DateTime key, bool byDate)
        {
            return new JValue(key.ToString(byDate ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
        }

        /// <summary>One bar per day: the completed days, then the tick day summarized from its trades.</summary>
        private static List<(DateTime Key, JObject Values)> DailyBars(JObject instrument)
        {
            var days = instrument["days"].OfType<JObject>().Select(d => (Time(d["date"]).Date, new JObject
            {
                ["OPEN_PRC"] = d["open"], ["HIGH_1"] = d["high"], ["LOW_1"] = d["low"], ["TRDPRC_1"] = d["close"],
                ["NUM_MOVES"] = d["trades"], ["ACVOL_UNS"] = d["volume"]
            })).ToList();
            days.AddRange(RollUp(IntradayRows(instrument), time => time.Date));
            return days;
        }

        /// <summary>Each trade of the tick day as a one-trade bar, to be rolled up.</summary>
        private static List<(DateTime Key, JObject Values)> IntradayRows(JObject instrument)
        {
            return Trades(instrument).Select(t => (Time(t["time"]), new JObject
            {
                ["OPEN_PRC"] = t["price"], ["HIGH_1"] = t["price"], ["LOW_1"] = t["price"], ["TRDPRC_1"] = t["price"],
                ["NUM_MOVES"] = 1, ["ACVOL_UNS"] = t["volume"]
            })).ToList();
        }

        /// <summary>Bars (in time order) grouped under their label: first open, max high, min low, last close, summed counts and volumes.</summary>
        private static List<(DateTime Key, JObject Values)> RollUp(List<(DateTime Key, JObject Values)> bars, Func<DateTime, DateTime> label)
        {
            return bars.OrderBy(b => b.Key).GroupBy(b => label(b.Key)).Select(g => (g.Key, new JObject
            {
                ["OPEN_PRC"] = g.First().Values["OPEN_PRC"],
                ["HIGH_1"] = g.Max(b => (decimal)b.Values["HIGH_1"]),
                ["LOW_1"] = g.Min(b => (decimal)b.Values["LOW_1"]),
                ["TRDPRC_1"] = g.Last().Values["TRDPRC_1"],
                ["NUM_MOVES"] = g.Sum(b => (long)b.Values["NUM_MOVES"]),
                ["ACVOL_UNS"] = g.Sum(b => (long)b.Values["ACVOL_UNS"])
            })).OrderBy(b => b.Key).ToList();
        }

        private static DateTime LabelDate(DateTime date, string interval, bool start)
        {
            switch (interval)
            {
                case "P7D":
                case "P1W":
                    // Friday ends the week ("MON-FRI"); a Saturday goes 6 days on, as the library does.
                    var days = (int)DayOfWeek.Friday - (int)date.DayOfWeek;
                    return date.AddDays((days < 0 ? 6 : days) - (start ? 6 : 0));
                case "P1M":
                    var month = new DateTime(date.Year, date.Month, 1);
                    return start ? month : month.AddMonths(1).AddDays(-1);
                case "P3M":
                    var quarter = new DateTime(date.Year, (date.Month - 1) / 3 * 3 + 1, 1);
                    return start ? quarter : quarter.AddMonths(3).AddDays(-1);
                case "P12M":
                case "P1Y":
                    return start ? new DateTime(date.Year, 1, 1) : new DateTime(date.Year, 12, 31);
                default:
                    return date;
            }
        }

        private static DateTime LabelTime(DateTime time, int minutes, bool start)
        {
            var minuteOfDay = time.Hour * 60 + time.Minute;
            return time.Date.AddMinutes(minuteOfDay - minuteOfDay % minutes + (start ? 0 : minutes));
        }

        private static List<(DateTime Key, JObject Values)> EventRows(JObject instrument, string[] eventTypes)
        {
            return instrument["ticks"].OfType<JObject>().Where(t => eventTypes.Contains((string)t["type"])).Select(t => (Time(t["time"]), new JObject
            {
                ["EVENT_TYPE"] = t["type"], ["RTL"] = t["seq"],
                ["TRDPRC_1"] = t["price"], ["TRDVOL_1"] = t["volume"], ["BID"] = t["bid"], ["ASK"] = t["ask"]
            })).ToList();
        }

        /// <summary>
        /// The last tick the history holds (up to end): its sequence number (RTL; for interday its
        /// date) and time, and the values of the last row, which already count that tick.
        /// </summary>
        private static JObject BlendingEntry(JObject instrument, DateTime? end, bool byDate, List<string> columns, JObject lastRow)
        {
            var last = instrument["ticks"].OfType<JObject>().LastOrDefault(t => end == null || Time(t["time"]) <= end.Value);
            if (last == null || lastRow == null)
            {
                return null;
            }
            var fields = columns.Skip(1).ToList();
            var headers = new JArray((byDate ? new[] { "DATE" } : new[] { "RTL" }).Concat(new[] { "COLLECT_DATETIME" }).Concat(fields).Select(Header));
            var row = new JArray(byDate ? Key(Time(last["time"]).Date, true) : last["seq"], Key(Time(last["time"]), false));
            foreach (var field in fields)
            {
                row.Add(lastRow[field] ?? JValue.CreateNull());
            }
            return new JObject { ["headers"] = headers, ["data"] = new JArray { row } };
        }
    }
}
