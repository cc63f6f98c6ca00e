// Stand-in for the data platform's time series streaming service and its field dictionary on the OMM
// stream:
// - MarketPrice items asked on the service named in data/historical.json ("service"): a Refresh with
//   the instrument's last tick (last trade price and volume, the day's volume ACVOL_UNS, last quote,
//   TRADE_DATE and TRDTIM_MS = milliseconds since midnight) and SeqNumber = the last tick's sequence
//   number, then (streaming) one Update per entry of its "live" trades, every liveIntervalMs, with
//   the sequence number going on by one and ACVOL_UNS adding up. A leading "/" (delayed service) is
//   ignored; unknown names get the NotFound Status. Other services go on to the MarketPrice domain.
// - Dictionary domain: RWFFld (fields: NAME, FID, RWFTYPE) and RWFEnum (tables: FIDS, VALUE, DISPLAY)
//   built from data/historical-dictionary.json, in one complete Refresh.
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    public static class HistoricalStreams
    {
        /// <summary>Adds the Dictionary domain and wraps the MarketPrice domain (call after OmmWebSocket.Map).</summary>
        public static void Register()
        {
            OmmWebSocket.Domains["Dictionary"] = DictionaryAsync;
            OmmWebSocket.Domains.TryGetValue("MarketPrice", out var marketPrice);
            OmmWebSocket.Domains["MarketPrice"] = (session, req) =>
                req.Service == (string)session.State.Data("historical.json")?["service"] ? ItemAsync(session, req) : marketPrice(session, req);
        }

        private static async Task ItemAsync(OmmSession session, OmmRequest req)
        {
            var data = session.State.Data("historical.json");
            var instrument = Historical.Instrument(session.State, req.Name?.TrimStart('/'));
            if (instrument == null)
            {
                await session.SendAsync(OmmWebSocket.ClosedStatus(req, "NotFound", MarketPriceDomain.NotFoundText)).ConfigureAwait(false);
                return;
            }

            var ticks = instrument["ticks"].OfType<JObject>().ToList();
            var lastTrade = ticks.Last(t => (string)t["type"] == "trade");
            var lastQuote = ticks.LastOrDefault(t => (string)t["type"] == "quote");
            long seq = (long)ticks.Last()["seq"];
            long volume = Historical.Trades(instrument).Sum(t => (long)t["volume"]);

            var fields = TradeFields(lastTrade, volume);
            fields["BID"] = lastQuote?["bid"];
            fields["ASK"] = lastQuote?["ask"];
            await session.SendAsync(new JObject
            {
                ["ID"] = req.Id,
                ["Type"] = "Refresh",
                ["Key"] = OmmWebSocket.Key(req),
                ["State"] = new JObject { ["Stream"] = req.Streaming ? "Open" : "NonStreaming", ["Data"] = "Ok", ["Text"] = "All is well" },
                ["Qos"] = new JObject { ["Timeliness"] = "Realtime", ["Rate"] = "TickByTick" },
                ["SeqNumber"] = seq,
                ["Complete"] = true,
                ["Solicited"] = true,
                ["Fields"] = MarketPriceDomain.Filter(fields, req.View)
            }).ConfigureAwait(false);
            if (!req.Streaming)
            {
                return;
            }

            session.Open(new OmmStream { Id = req.Id, Request = req });
            var interval = (int?)data["liveIntervalMs"] ?? 40;
            _ = Task.Run(async () =>
            {
                foreach (var trade in instrument["live"].OfType<JObject>())
                {
                    await Task.Delay(interval).ConfigureAwait(false);
                    if (!session.IsOpen(req.Id))
                    {
                        return;
                    }
                    volume += (long)trade["volume"];
                    await session.SendAsync(new JObject
                    {
                        ["ID"] = req.Id,
                        ["Type"] = "Update",
                        ["UpdateType"] = "Trade",
                        ["Key"] = OmmWebSocket.Key(req),
                        ["SeqNumber"] = ++seq,
                        ["Fields"] = MarketPriceDomain.Filter(TradeFields(trade, volume), req.View)
                    }).ConfigureAwait(false);
                }
            });
        }

        private static JObject TradeFields(JObject trade, long dayVolume)
        {
            var time = Historical.Time(trade["time"]);
            return new JObject
            {
                ["TRDPRC_1"] = trade["price"],
                ["TRDVOL_1"] = trade["volume"],
                ["ACVOL_UNS"] = dayVolume,
                ["TRADE_DATE"] = time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["TRDTIM_MS"] = (long)time.TimeOfDay.TotalMilliseconds
            };
        }

        private static Task DictionaryAsync(OmmSession session, OmmRequest req)
        {
            var dictionary = session.State.Data("historical-dictionary.json");
            JArray entries = null;
            if (req.Name == "RWFFld")
            {
                entries = new JArray(dictionary["fields"].Select(f => new JObject
                {
                    ["Elements"] = new JObject
                    {
                        ["NAME"] = f["name"],
                        ["FID"] = new JObject { ["Type"] = "Int", ["Data"] = f["fid"] },
                        ["RWFTYPE"] = f["rwftype"]
                    }
                }));
            }
            else if (req.Name == "RWFEnum")
            {
                JObject Array(string type, JToken values) => new JObject { ["Type"] = "Array", ["Data"] = new JObject { ["Type"] = type, ["Data"] = values } };
                entries = new JArray(dictionary["enums"].Select(e => new JObject
                {
                    ["Elements"] = new JObject
                    {
                        ["FIDS"] = Array("Int", e["fids"]),
                        ["VALUE"] = Array("Enum", e["values"]),
                        ["DISPLAY"] = Array("AsciiString", e["displays"])
                    }
                }));
            }
            if (entries == null)
            {
                return session.SendAsync(OmmWebSocket.ClosedStatus(req, "NotFound", $"Dictionary {req.Name} not found"));
            }

            return session.SendAsync(new JObject
            {
                ["ID"] = req.Id,
                ["Type"] = "Refresh",
                ["Domain"] = "Dictionary",
                ["Key"] = new JObject { ["Service"] = req.Service, ["Name"] = req.Name, ["Filter"] = req.Message["Key"]?["Filter"] ?? 3 },
                ["State"] = new JObject { ["Stream"] = req.Streaming ? "Open" : "NonStreaming", ["Data"] = "Ok", ["Text"] = "All is well" },
                ["Complete"] = true,
                ["Solicited"] = true,
                ["Series"] = new JObject
                {
                    ["Summary"] = new JObject { ["Elements"] = new JObject { ["Type"] = req.Name == "RWFFld" ? 1 : 2, ["Version"] = "1.0" } },
                    ["Entries"] = entries
                }
            });
        }
    }
}
