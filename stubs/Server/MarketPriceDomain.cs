// Stand-in for the data platform's MarketPrice domain on the OMM stream: Refresh with the
// instrument's current fields (View filters them), Updates as the market moves (streaming only),
// NonStreaming snapshots, and the NotFound Status for unknown names.
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MELTANO.StandIn.Server
{
    public static class MarketPriceDomain
    {
        public const string NotFoundText = "**The record could not be found";

        public static async Task RequestAsync(OmmSession session, OmmRequest req)
        {
            var fields = session.State.Market.Snapshot(req.Name);
            if (fields == null)
            {
                await session.SendAsync(OmmWebSocket.ClosedStatus(req, "NotFound", NotFoundText)).ConfigureAwait(false);
                return;
            }

            var refresh = new JObject
            {
                ["ID"] = req.Id,
                ["Type"] = "Refresh",
                ["Key"] = OmmWebSocket.Key(req),
                ["State"] = new JObject { ["Stream"] = req.Streaming ? "Open" : "NonStreaming", ["Data"] = "Ok", ["Text"] = "All is well" },
                ["Qos"] = new JObject { ["Timeliness"] = "Realtime", ["Rate"] = "TickByTick" },
                ["SeqNumber"] = session.State.Market.TickCount,
                ["Complete"] = true,
                ["Solicited"] = true,
                ["Fields"] = Filter(fields, req.View)
            };

            await session.SendAsync(refresh).ConfigureAwait(false);
            if (req.Streaming)
            {
                // Opened after the refresh went out, so no Update can overtake it.
                session.Open(new OmmStream { Id = req.Id, Request = req, OnMarketTick = tick => Update(req, tick) });
            }
        }

        private static JObject Update(OmmRequest req, MarketTick tick)
        {
            if (!tick.Changes.TryGetValue(req.Name, out var changed))
            {
                return null;
            }
            var fields = Filter(changed, req.View);
            if (!fields.HasValues)
            {
                return null;
            }
            return new JObject
            {
                ["ID"] = req.Id,
                ["Type"] = "Update",
                ["UpdateType"] = changed["TRDPRC_1"] != null ? "Trade" : "Quote",
                ["Key"] = OmmWebSocket.Key(req),
                ["SeqNumber"] = tick.Number,
                ["Fields"] = fields
            };
        }

        /// <summary>Only the View's fields, when a View is given.</summary>
        public static JObject Filter(JObject fields, string[] view)
        {
            if (view == null || view.Length == 0)
            {
                return fields;
            }
            return new JObject(fields.Properties().Where(p => view.Contains(p.Name)).Select(p => new JProperty(p.Name, p.Value)));
        }
    }
}
